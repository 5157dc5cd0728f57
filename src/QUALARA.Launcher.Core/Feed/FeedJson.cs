#nullable enable

namespace QUALARA.Launcher.Core.Feed
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptions(
        PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase,
        DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::QUALARA.Launcher.Core.Feed.LauncherFeed))]
    public partial class FeedJson : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
#nullable restore
