using System.Text.Json;
using System.Text.Json.Serialization;

namespace QUALARA.Launcher.Core.Settings;

[JsonSourceGenerationOptions(JsonSerializerDefaults.General, WriteIndented = true, UseStringEnumConverter = true)]
[JsonSerializable(typeof(LaunchOptions))]
public partial class LaunchJson : JsonSerializerContext
{
}
