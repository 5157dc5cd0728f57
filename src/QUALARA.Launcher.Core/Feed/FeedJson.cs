using System.Text.Json.Serialization;

namespace QUALARA.Launcher.Core.Feed;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(LauncherFeed))]
public partial class FeedJson : JsonSerializerContext
{
}
