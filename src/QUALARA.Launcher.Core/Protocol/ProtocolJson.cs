using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
namespace QUALARA.Launcher.Core.Protocol;
[JsonSourceGenerationOptions(WriteIndented = false, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(ChannelEnvelope))]
[JsonSerializable(typeof(ChannelPointer))]
[JsonSerializable(typeof(Manifest))]
[JsonSerializable(typeof(InstallState))]
[JsonSerializable(typeof(ApplyJournal))]
public partial class ProtocolJson : JsonSerializerContext
{
}
