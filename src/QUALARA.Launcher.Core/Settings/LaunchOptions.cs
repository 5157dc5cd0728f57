using System;
using System.Collections.Generic;
using QUALARA.Launcher.Core.IO;

namespace QUALARA.Launcher.Core.Settings;

public enum WindowMode { Exclusive, Fullscreen, Windowed }

/// <summary>
/// What the launch form configures: Unity resolution/window-mode arguments, the Unity fullscreen
/// PlayerPref, and how many game windows to start.
/// </summary>
public sealed class LaunchOptions
{
    public const int MaxGameWindows = 5;

    /// <summary>Unity's legacy fullscreen PlayerPref key.</summary>
    public const string FullScreenModePref = "Screenmanager Fullscreen mode";

    /// <summary>Whether to pass -screen-width/-screen-height/-window-mode/-monitor at all (off = game defaults).</summary>
    public bool OverrideDisplay { get; set; }

    public int Width { get; set; } = 1920;
    public int Height { get; set; } = 1080;
    public WindowMode Mode { get; set; }

    /// <summary>1-based monitor.</summary>
    public int Monitor { get; set; } = 1;

    public bool CloseLauncherOnPlay { get; set; } = true;

    private int _gameWindows = 1;

    /// <summary>
    /// The setter clamps to 1..MaxGameWindows, including values deserialized by Load.
    /// </summary>
    public int GameWindowCount { get => _gameWindows; set => _gameWindows = Math.Clamp(value, 1, MaxGameWindows); }

    /// <summary>Extra args for the game process on the current platform.</summary>
    public IEnumerable<string> GameArgs() => GameArgs(Platform.IsLinux);

    /// <summary>
    /// Extra args for the game process; on Linux the -screen-fullscreen flag is left out.
    /// </summary>
    public IEnumerable<string> GameArgs(bool linux)
    {
        // With the override off, no display arguments are passed at all, -monitor included.
        if (!OverrideDisplay) yield break;
        yield return "-screen-width"; yield return Width.ToString();
        yield return "-screen-height"; yield return Height.ToString();
        // Fullscreen is passed as "borderless".
        yield return "-window-mode"; yield return Mode switch
        {
            WindowMode.Exclusive => "exclusive",
            WindowMode.Windowed => "windowed",
            _ => "borderless",
        };
        // Only Windowed passes 0; Exclusive and Fullscreen both pass 1.
        if (!linux) { yield return "-screen-fullscreen"; yield return Mode == WindowMode.Windowed ? "0" : "1"; }
        yield return "-monitor"; yield return Monitor.ToString();
    }

    /// <summary>Unity's fullscreen-type PlayerPref value for this mode.</summary>
    public int UnityFullScreenMode => Mode switch
    {
        WindowMode.Exclusive => 0,
        WindowMode.Windowed => 3,
        _ => 1,                 // FullscreenWindow
    };

    /// <summary>Writes the fullscreen PlayerPref (only when overriding, so default installs keep their settings).</summary>
    public void ApplyToPrefs(PlayerPrefs prefs)
    {
        if (!OverrideDisplay) return;
        prefs.SetInt(FullScreenModePref, UnityFullScreenMode);
    }

    /// <summary>Download connections per file.</summary>
    public int MaxDownloadParallelism { get; set; } = 4;

    /// <summary>
    /// When ReadJson yields null, every option takes its default.
    /// </summary>
    public static LaunchOptions Load(string path) => SafeFs.ReadJson(path, LaunchJson.Default.LaunchOptions) ?? new LaunchOptions();
    public void Save(string path) => SafeFs.WriteJsonAtomic(path, this, LaunchJson.Default.LaunchOptions);
}
