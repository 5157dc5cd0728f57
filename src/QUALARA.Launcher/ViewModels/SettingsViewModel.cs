/*
 * View model behind the launcher's settings screen. Reload copies two sources into bindable
 * properties: the game's stored preferences, only when the store reports them editable, and the
 * launcher's own launch options. The Save command writes them back in the same two parts. Launcher
 * options are written first every time. Game values are written only if they were readable and the
 * game process is not running. The _loading flag keeps the quality handler from applying a preset
 * while values are being copied in, and closing the screen goes through the main view model's
 * SettingsOpen flag.
 */
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QUALARA.Launcher.Core;
using QUALARA.Launcher.Core.Settings;
using QUALARA.Launcher.Services;

namespace QUALARA.Launcher.ViewModels;

/// <summary>
/// The launcher's own settings plus the game's, which live in the game's
/// <c>PlayerPrefs</c>.
/// </summary>
public sealed partial class SettingsViewModel : ObservableObject
{
    private readonly LauncherConfig _cfg;
    private readonly InstallLayout _layout;
    private readonly LaunchOptions _opts;
    private readonly MainViewModel _main;
    private readonly GameSettingsStore _store;

    /// <summary>
    /// Index into Tabs, set by SelectTab from a string command parameter.
    /// </summary>
    [ObservableProperty] private int _tab;
    [ObservableProperty] private bool _gameSettingsAvailable;
    [ObservableProperty] private string _message = "";

    [ObservableProperty] private int _quality;
    [ObservableProperty] private int _lighting;
    [ObservableProperty] private int _grass;
    [ObservableProperty] private double _viewDistance;
    [ObservableProperty] private int _frameRate;
    [ObservableProperty] private int _antiAliasing;
    /// <summary>
    /// These toggles are overwritten from the store whenever a new quality tier is picked.
    /// </summary>
    [ObservableProperty] private bool _fxaa, _bloom, _ambientOcclusion, _sunshine, _colorLut;

    [ObservableProperty] private double _music, _effects, _ambient, _events;
    [ObservableProperty] private double _interfaceScale;
    [ObservableProperty] private bool _showFps, _liteMode, _showNames, _showWings, _showPets;
    [ObservableProperty] private int _damageView;

    [ObservableProperty] private bool _overrideDisplay;
    /// <summary>
    /// An index into Resolutions, not a pixel count.
    /// </summary>
    [ObservableProperty] private int _resolution;
    [ObservableProperty] private int _windowMode;
    [ObservableProperty] private bool _closeOnPlay;
    /// <summary>
    /// Zero-based: it holds the window count minus one so it can index GameWindowOptions, which
    /// starts at "1".
    /// </summary>
    [ObservableProperty] private int _gameWindows;

    /// <summary>
    /// True while properties are filled from stored values. OnQualityChanged checks it so that
    /// loading a saved tier does not re-apply that tier's preset over the individually saved
    /// values.
    /// </summary>
    private bool _loading;

    public string[] QualityOptions => GameSettingsStore.QualityOptions;
    public string[] FrameRateOptions => GameSettingsStore.FrameRateOptions;
    public string[] AntiAliasingOptions => GameSettingsStore.AntiAliasingOptions;
    public string[] LightingOptions => GameSettingsStore.LightingOptions;
    public string[] GrassOptions => GameSettingsStore.GrassOptions;
    public string[] DamageViewOptions => GameSettingsStore.DamageViewOptions;

    public string[] Resolutions { get; }
    public string[] WindowModeOptions { get; } = { "Fullscreen", "Borderless", "Windowed" };
    public string[] Tabs { get; } = { "Graphics", "Display", "Audio", "Game", "Launcher" };
    /// <summary>
    /// Produces "1" up to MaxGameWindows, so position i stands for i + 1 windows.
    /// </summary>
    public string[] GameWindowOptions { get; } = Enumerable.Range(1, LaunchOptions.MaxGameWindows).Select(n => n.ToString()).ToArray();

    public string InstallPath => _layout.Root;
    public string LauncherVersion => LauncherConfig.LauncherVersion.ToString(3);

    public SettingsViewModel(LauncherConfig cfg, InstallLayout layout, LaunchOptions opts, MainViewModel main)
    {
        _cfg = cfg;
        _layout = layout;
        _opts = opts;
        _main = main;
        // Nothing is read here; the store is only filled by Load in Reload.
        _store = new GameSettingsStore(new PlayerPrefs(cfg.PlayerPrefsKey));

        // Computed once; Reload and SaveCore both rely on this fixed order to map indices to
        // sizes.
        Resolutions = DisplayModes();
    }

    /// <summary>
    /// Re-read both settings stores from disk.
    /// </summary>
    public void Reload()
    {
        // Raised before any assignment and cleared in finally, so a throw while reading cannot
        // leave the quality handler disabled.
        _loading = true;
        try
        {
            _store.Load();
            GameSettingsAvailable = _store.CanEdit;
            Message = GameSettingsAvailable
                ? ""
                : "Start the game once to unlock its graphics, audio and game settings here.";

            if (GameSettingsAvailable)
            {
                // QualityLevel may be absent, in which case tier index 3 is shown.
                Quality = _store.QualityLevel ?? 3;
                Lighting = _store.LightingMode;
                Grass = _store.GrassLevel;
                ViewDistance = _store.ViewDistance;
                FrameRate = _store.MaxFrameRate;
                AntiAliasing = _store.AntiAliasing;
                Fxaa = _store.GetBool("FXAA", false);
                Bloom = _store.GetBool("Bloom", false);
                AmbientOcclusion = _store.GetBool("AmbientOcclusion", false);
                Sunshine = _store.GetBool("Sunshine", false);
                ColorLut = _store.GetBool("ColorLut", false);

                Music = _store.Volume("MusicVolume");
                Effects = _store.Volume("SFXVolume");
                Ambient = _store.Volume("AmbientVolume");
                Events = _store.Volume("EventsVolume");
                InterfaceScale = _store.InterfaceScale;

                ShowFps = _store.GetBool("ShowFramerate", true);
                LiteMode = _store.LiteMode;
                ShowNames = _store.GetBool("EntitiesNameDisplay", true);
                ShowWings = _store.GetBool("ShowWings", true);
                ShowPets = _store.GetBool("ShowPets", true);
                DamageView = _store.DamageViewMode;
            }
        }
        catch (Exception e)
        {
            // Marking the game settings unavailable stops SaveCore from writing back values that
            // may be only partly loaded.
            Log.Error("settings load", e);
            GameSettingsAvailable = false;
            Message = "The game's settings could not be read.";
        }
        finally
        {
            // Launcher-side options are always available from our own store.
            OverrideDisplay = _opts.OverrideDisplay;
            // Uses the same "W x H" format as DisplayModes. For 1920 x 1080 this gives index 3. A
            // size not in the list makes IndexOf return -1, which is clamped to 0, the smallest
            // entry.
            Resolution = Math.Max(0, Array.IndexOf(Resolutions, $"{_opts.Width} x {_opts.Height}"));
            WindowMode = (int)_opts.Mode;
            CloseOnPlay = _opts.CloseLauncherOnPlay;
            // For example, a stored count of 2 selects index 1.
            GameWindows = _opts.GameWindowCount - 1;
            _loading = false;
        }
    }

    [RelayCommand]
    private void Save()
    {
        try
        {
            // Failures are reported in Message rather than thrown. The screen stays open because
            // SettingsOpen is cleared only at the end of SaveCore.
            SaveCore();
        }
        catch (Exception e)
        {
            Log.Error("settings save", e);
            Message = "The settings could not be saved: " + e.Message;
        }
    }

    private void SaveCore()
    {
        _opts.OverrideDisplay = OverrideDisplay;
        if (Resolutions.Length > 0 && Resolution >= 0)
        {
            // Reverses the DisplayModes format: "2560 x 1440" splits into "2560" and "1440".
            var parts = Resolutions[Resolution].Split(" x ");
            _opts.Width = int.Parse(parts[0]);
            _opts.Height = int.Parse(parts[1]);
        }
        // The combo index is cast straight to the enum, so WindowModeOptions must stay in the
        // enum's order.
        _opts.Mode = (WindowMode)WindowMode;
        _opts.CloseLauncherOnPlay = CloseOnPlay;
        _opts.GameWindowCount = GameWindows + 1;
        // Launcher options are persisted before the running-game check, so they are kept even when
        // the game part is skipped below.
        _opts.Save(_layout.Prefs);

        if (GameSettingsAvailable)
        {
            // The game writes these values back when it shuts down, so a
            // save while it is still running would simply be overwritten
            // a moment later.
            if (GameProcess.IsRunning(_layout.Game))
            {
                Message = "Close the game first: it saves its own settings on exit and would undo these.";
                // Returns before "Saved." and before closing, leaving the screen open with only
                // the launcher options written.
                return;
            }

            // Quality itself is not written here. A tier only reaches the store through
            // ApplyPreset, and the individual values below are written over it.
            _store.LightingMode = Lighting;
            _store.GrassLevel = Grass;
            // The view's double values are narrowed to float for the store.
            _store.ViewDistance = (float)ViewDistance;
            _store.MaxFrameRate = FrameRate;
            _store.AntiAliasing = AntiAliasing;
            _store.SetBool("FXAA", Fxaa);
            _store.SetBool("Bloom", Bloom);
            _store.SetBool("AmbientOcclusion", AmbientOcclusion);
            _store.SetBool("Sunshine", Sunshine);
            _store.SetBool("ColorLut", ColorLut);

            _store.SetVolume("MusicVolume", (float)Music);
            _store.SetVolume("SFXVolume", (float)Effects);
            _store.SetVolume("AmbientVolume", (float)Ambient);
            _store.SetVolume("EventsVolume", (float)Events);
            _store.InterfaceScale = (float)InterfaceScale;

            _store.SetBool("ShowFramerate", ShowFps);
            _store.LiteMode = LiteMode;
            _store.SetBool("EntitiesNameDisplay", ShowNames);
            _store.SetBool("ShowWings", ShowWings);
            _store.SetBool("ShowPets", ShowPets);
            _store.DamageViewMode = DamageView;
            // A single Save persists every setter above at once.
            _store.Save();
        }

        Message = "Saved.";
        // Reached only after a complete save, so the screen closes only on success.
        _main.SettingsOpen = false;
    }

    [RelayCommand]
    private void Close() => _main.SettingsOpen = false;

    [RelayCommand]
    private void SelectTab(string index) => Tab = int.Parse(index);

    [RelayCommand]
    private async Task Repair() => await _main.RepairAsync();

    [RelayCommand]
    private void OpenLogs() => Shell.OpenFolder(_layout.Logs);

    [RelayCommand]
    private void OpenInstallFolder() => Shell.OpenFolder(_layout.Root);

    /// <summary>
    /// The game's resolutions, smallest first.
    /// </summary>
    private static string[] DisplayModes()
    {
        // Sorted by pixel area. 3440 x 1440 (4,953,600) falls between 2560 x 1440 (3,686,400) and
        // 3840 x 2160 (8,294,400).
        var modes = new List<(int w, int h)>
        {
            (1280, 720), (1366, 768), (1600, 900), (1920, 1080),
            (2560, 1440), (3440, 1440), (3840, 2160),
        }.Distinct().OrderBy(r => r.w * r.h);
        return modes.Select(r => $"{r.w} x {r.h}").ToArray();
    }

    /// <summary>
    /// A quality preset moves lighting, grass, view distance and the
    /// post-processing toggles together, so a chosen tier pulls those
    /// controls along with it.
    /// </summary>
    partial void OnQualityChanged(int value)
    {
        // Skips changes made while loading, including the ones this handler triggers itself, and
        // does nothing when the store is not editable.
        if (_loading || !GameSettingsAvailable) return;

        _store.ApplyPreset(value);

        // The dependent controls are refreshed from the store under the loading flag, as in
        // Reload. FrameRate and AntiAliasing are not refreshed.
        _loading = true;
        Lighting = _store.LightingMode;
        Grass = _store.GrassLevel;
        ViewDistance = _store.ViewDistance;
        Bloom = _store.GetBool("Bloom", false);
        AmbientOcclusion = _store.GetBool("AmbientOcclusion", false);
        Sunshine = _store.GetBool("Sunshine", false);
        ColorLut = _store.GetBool("ColorLut", false);
        Fxaa = _store.GetBool("FXAA", false);
        _loading = false;
    }
}
