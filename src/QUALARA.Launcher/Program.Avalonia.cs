using Avalonia;

namespace QUALARA.Launcher;

internal static partial class Program
{
    // Also what the Avalonia previewer and the headless tests build on.
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}
