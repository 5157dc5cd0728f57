using QUALARA.Launcher.Core.Protocol;

namespace QUALARA.Launcher.Core;

public enum GamePlatform { Windows, Linux }

/// <summary>
///     The three places the launcher's behaviour is allowed to differ by OS: which
///     build of the game it installs, whether the file may be executed, and where
///     per-user directories live.
/// </summary>
public static class Platform
{
    /// <summary>
    /// Any OS that is not Linux, macOS included, counts as Windows here.
    /// </summary>
    public static GamePlatform Current =>
        OperatingSystem.IsLinux() ? GamePlatform.Linux : GamePlatform.Windows;

    public static bool IsLinux => OperatingSystem.IsLinux();

    /// <summary>
    ///     The game binary's file name for a platform.
    /// </summary>
    public static string GameExe(GamePlatform p)
    {
        return p == GamePlatform.Linux ? "MUOClient.x86_64" : "MUOClient.exe";
    }

    /// <summary>
    ///     The launcher executable's file name on this OS.
    /// </summary>
    public static string LauncherFile =>
        IsLinux ? "TalleDexLauncher" : "TalleDexLauncher.exe";

    /// <summary>
    ///     Which game build a channel pointer names for the running platform, or null
    ///     when the file does not exist there.
    /// </summary>
    public static GameRef? Game(ChannelPointer p, GamePlatform platform)
    {
        return platform == GamePlatform.Linux ? p.GameLinux : p.Game;
    }

    /// <summary>
    ///     Where a platform's manifests live inside the channel root.
    /// </summary>
    public static string ManifestFolder(GamePlatform p)
    {
        return p == GamePlatform.Linux ? "manifests/game-linux" : "manifests/game";
    }

    /// <summary>
    ///     Which files must carry the exec bit on this platform.
    /// </summary>
    public static bool ShouldBeExecutable(string path, string exe)
    {
        // Ordinal and case-sensitive. ".so." also matches versioned libraries such as
        // "libfoo.so.1", which EndsWith(".so") alone would miss.
        return string.Equals(path, exe, StringComparison.Ordinal)
               || path.EndsWith(".so", StringComparison.Ordinal)
               || path.Contains(".so.", StringComparison.Ordinal)
               || path.EndsWith(".x86_64", StringComparison.Ordinal);
    }

    /// <summary>
    ///     Run once the install is verified and before the game is ever launched.
    /// </summary>
    public static void EnsureExecutable(string gameDir, Manifest m)
    {
        // A no-op off Linux. Only entries with Exec set to true, or the manifest's own Exe path,
        // get the bit; a null Exec counts as false.
        if (!IsLinux) return;
        foreach (var f in m.Files)
            if (f.Exec == true || string.Equals(f.Path, m.Exe, StringComparison.Ordinal))
                MakeExecutable(Path.Combine(gameDir, f.Path));
    }

    public static void MakeExecutable(string path)
    {
        if (OperatingSystem.IsWindows()) return;
        const UnixFileMode exec = UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute;
        // ORs the execute bits into the current mode, so existing read/write bits are kept. For
        // example, 0644 becomes 0755.
        File.SetUnixFileMode(path, File.GetUnixFileMode(path) | exec);
    }

    /// <summary>
    ///     The XDG answers.
    /// </summary>
    public static string XdgConfigHome => Xdg("XDG_CONFIG_HOME", ".config");

    public static string XdgDataHome => Xdg("XDG_DATA_HOME", Path.Combine(".local", "share"));

    public static string XdgCacheHome => Xdg("XDG_CACHE_HOME", ".cache");

    public static string RuntimeDir
    {
        get
        {
            var d = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
            // An unset, empty or non-existent runtime directory falls back to the temp path.
            return string.IsNullOrEmpty(d) || !Directory.Exists(d) ? Path.GetTempPath() : d;
        }
    }

    /// <summary>
    ///     The XDG variable when it holds an absolute path, else the fallback under
    ///     the user's home folder.
    /// </summary>
    private static string Xdg(string var, string fallback)
    {
        var v = Environment.GetEnvironmentVariable(var);
        // A relative value is treated as unset. For example, XDG_CONFIG_HOME="conf" gives
        // "~/.config".
        return string.IsNullOrWhiteSpace(v) || !Path.IsPathRooted(v)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), fallback)
            : v;
    }
}
