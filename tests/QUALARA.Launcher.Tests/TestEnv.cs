using System.Diagnostics;
using Avalonia;
using Avalonia.Headless;
using QUALARA.Launcher.Core;

[assembly: AvaloniaTestApplication(typeof(QUALARA.Launcher.Tests.TestApp))]
// The launcher reads HOME and XDG_* per call; tests set them, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QUALARA.Launcher.Tests;

public static class TestApp
{
    /// <summary>
    /// Headless, but drawn through Skia rather than headless drawing.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}

/// <summary>A fresh home for one test: HOME, XDG_* and a PATH whose xdg-open records what it was given.</summary>
public sealed class TestHome : IDisposable
{
    /// <summary>
    /// Read once, before any TestHome puts its bin in front, so Dispose puts the real PATH back.
    /// </summary>
    private static readonly string OriginalPath = Environment.GetEnvironmentVariable("PATH") ?? "";
    public string Dir { get; } = Directory.CreateTempSubdirectory("talledex-test-").FullName;

    public TestHome()
    {
        // HOME is Dir itself, because Path.Combine with "" leaves Dir unchanged.
        foreach (var (k, v) in new[] { ("HOME", ""), ("XDG_CONFIG_HOME", "config"), ("XDG_DATA_HOME", "data"), ("XDG_CACHE_HOME", "cache") })
            Environment.SetEnvironmentVariable(k, Path.Combine(Dir, v));
        var bin = Directory.CreateDirectory(Path.Combine(Dir, "bin")).FullName;
        // Appends its first argument, one line per call.
        Script(Path.Combine(bin, "xdg-open"), $"echo \"$1\" >> '{Opened}'");
        Environment.SetEnvironmentVariable("PATH", bin + ":" + OriginalPath);
    }

    /// <summary>What the desktop was asked to open, one per line.</summary>
    public string Opened => Path.Combine(Dir, "opened.txt");

    public string[] WaitOpened(int count)
    {
        // Waits at most 100 × 50 ms = 5 s, then returns whatever was recorded. The caller asserts
        // the count.
        for (var i = 0; i < 100 && (!File.Exists(Opened) || File.ReadAllLines(Opened).Length < count); i++) Thread.Sleep(50);
        return File.Exists(Opened) ? File.ReadAllLines(Opened) : [];
    }

    /// <summary>A config that only ever reaches this machine (nothing listens on port 9).</summary>
    public static LauncherConfig Config(string mirror = "http://127.0.0.1:9/", string site = "http://127.0.0.1:9", string? key = null) => new()
    {
        Mirrors = [mirror], Channel = "live", SiteUrl = site,
        PublicKeyPem = key ?? LauncherConfig.Production.PublicKeyPem,
    };

    public static string Script(string path, string body)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        Platform.MakeExecutable(path);
        return path;
    }

    public static void WaitFor(Func<bool> done, int seconds = 10)
    {
        var sw = Stopwatch.StartNew();
        while (!done() && sw.Elapsed.TotalSeconds < seconds) Thread.Sleep(50);
        // done is checked once more, so a success that lands just at the deadline still passes.
        Assert.True(done(), "timed out");
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PATH", OriginalPath);
        try { Directory.Delete(Dir, true); } catch { }
    }
}
