namespace QUALARA.Launcher.Core.Settings
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(global::System.Text.Json.JsonSerializerDefaults.General, WriteIndented = true, UseStringEnumConverter = true)]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::QUALARA.Launcher.Core.Settings.LaunchOptions))]
    public partial class LaunchJson : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
