namespace QUALARA.Launcher.Services;

/// <summary>Native start-up before Avalonia.</summary>
public static class NativeBootstrap
{
    /// <summary>
    /// Nothing to do on Linux: the single-file launcher extracts and loads its own Skia and HarfBuzz
    /// libraries (IncludeNativeLibrariesForSelfExtract).
    /// </summary>
    public static void Run()
    {
    }
}
