/*
 * Drives the launcher's settings modal and link commands through MainViewModel in a headless
 * Avalonia app. Each test runs inside a fresh TestHome, so prefs, logs and xdg-open calls land in
 * a temporary directory. Installed builds a view model over a layout whose Game folder exists.
 * Stored re-reads the game's PlayerPrefs, so assertions see what was persisted rather than the
 * view model's copy. Link and folder tests read back what the recording xdg-open wrote, one target
 * per line, and wait for each open before the next, so the lines come out in command order.
 */
using System.Diagnostics;
using Avalonia.Headless.XUnit;
using QUALARA.Launcher.Core;
using QUALARA.Launcher.Core.Feed;
using QUALARA.Launcher.Core.IO;
using QUALARA.Launcher.Core.Settings;
using QUALARA.Launcher.ViewModels;

namespace QUALARA.Launcher.Tests;

/// <summary>Jobs 11, 12, 14 and 15: the settings modal and the links.</summary>
public class SettingsJobTests
{
    /// <summary>
    /// Builds a view model over "&lt;home&gt;/mu-international", passing the launcher path under
    /// the root and the install-mode flag. It returns the layout too, so tests can reach Game,
    /// Root, Prefs and Logs.
    /// </summary>
    private static (MainViewModel vm, InstallLayout layout) Installed(TestHome home, bool installMode = false)
    {
        var layout = new InstallLayout(Path.Combine(home.Dir, "mu-international"));
        // Only the Game folder is made, with no files in it.
        Directory.CreateDirectory(layout.Game);
        return (new MainViewModel(TestHome.Config(), layout, Path.Combine(layout.Root, "TalleDexLauncher"), installMode), layout);
    }

    private static GameSettingsStore Stored()
    {
        // Loads a new store from the production PlayerPrefs key on every call, so each assertion
        // reads persisted values and not an object shared with the view model.
        var store = new GameSettingsStore(new PlayerPrefs(LauncherConfig.Production.PlayerPrefsKey));
        store.Load();
        return store;
    }

    [AvaloniaFact]
    public void GameSettings_LockedUntilTheGameWroteThem_PresetMovesTheControls_SavedUnlessTheGameRuns()
    {
        using var home = new TestHome();
        var (vm, layout) = Installed(home);
        var s = vm.Settings;
        // With no "Settings" entry in PlayerPrefs yet, Reload is expected to keep the
        // game-settings controls locked and show the "Start the game once" message.
        s.Reload();
        Assert.False(s.GameSettingsAvailable);
        Assert.StartsWith("Start the game once", s.Message);

        // What the game writes on its first run.
        new PlayerPrefs(LauncherConfig.Production.PlayerPrefsKey).SetString("Settings", """{"Version":7,"MusicVolume":0.5,"Bloom":false}""");
        // The JSON written above carries MusicVolume 0.5, so after this reload Music reads 0.5,
        // compared to three decimal places.
        s.Reload();
        Assert.True(s.GameSettingsAvailable);
        Assert.Equal(0.5, s.Music, 3);

        // Quality acts as a preset. Setting it to 5 is expected to move Lighting to 3, Grass to 5
        // and turn Bloom and Sunshine on, overriding the false Bloom the game wrote.
        s.Quality = 5;
        Assert.Equal((3, 5, true, true), (s.Lighting, s.Grass, s.Bloom, s.Sunshine));
        s.Music = 0.25;
        s.SaveCommand.Execute(null);
        // Each Stored() call reloads from PlayerPrefs, so this checks that the save persisted the
        // 0.25 volume, quality level 5 and Bloom on.
        Assert.Equal((0.25f, 5, true), (Stored().Volume("MusicVolume"), Stored().QualityLevel, Stored().GetBool("Bloom")));

        // The game saves its own settings on exit, so a save while it runs is refused.
        File.Copy("/bin/sleep", Path.Combine(layout.Game, "MUOClient.x86_64"));
        // The copied sleep binary runs under the game's executable name inside layout.Game, so
        // GameProcess.IsRunning finds it. The argument keeps it alive for 30 seconds, and the
        // finally block kills it.
        using var game = Process.Start(Path.Combine(layout.Game, "MUOClient.x86_64"), "30");
        try
        {
            // Waits up to ten seconds for the process check to see the game before trying to save.
            TestHome.WaitFor(() => GameProcess.IsRunning(layout.Game));
            s.Music = 0.75;
            s.SaveCommand.Execute(null);
            Assert.StartsWith("Close the game first", s.Message);
            // The refused save leaves the stored volume at the earlier 0.25, not the 0.75 just
            // set.
            Assert.Equal(0.25f, Stored().Volume("MusicVolume"));
        }
        finally { game.Kill(); }
    }

    [AvaloniaFact]
    public void LauncherSettings_AreSavedToTheLauncherPrefsAndBecomeTheGameArguments()
    {
        using var home = new TestHome();
        var (vm, layout) = Installed(home);
        var s = vm.Settings;
        s.Reload();
        // OverrideDisplay is turned on so that the resolution and window mode chosen below become
        // game arguments.
        s.OverrideDisplay = true;
        s.Resolution = Array.IndexOf(s.Resolutions, "2560 x 1440");
        s.WindowMode = Array.IndexOf(s.WindowModeOptions, "Borderless");
        s.CloseOnPlay = false;
        // GameWindows is saved one higher: 2 here is expected on disk as a GameWindowCount of 3.
        s.GameWindows = 2;
        s.SaveCommand.Execute(null);
        // Saving also closes the settings modal.
        Assert.False(vm.SettingsOpen);

        Assert.Equal(Path.Combine(layout.Root, ".qualara", "launcher-prefs.json"), layout.Prefs);
        var saved = LaunchOptions.Load(layout.Prefs);
        // The "Borderless" option is stored as WindowMode.Fullscreen, while the argument list
        // below still names it "borderless".
        Assert.Equal((2560, 1440, WindowMode.Fullscreen, false, 3), (saved.Width, saved.Height, saved.Mode, saved.CloseLauncherOnPlay, saved.GameWindowCount));
        // A second view model over the same home loads the prefs file back, so these arguments
        // come from disk and not from vm. "-monitor 1" appears though no monitor was set here.
        Assert.Equal(["-screen-width", "2560", "-screen-height", "1440", "-window-mode", "borderless", "-monitor", "1"], Installed(home).vm.Options.GameArgs());
    }

    [AvaloniaFact]
    public async Task Links_OpenTheFeedsLinkElseTheConfiguredSite()
    {
        using var home = new TestHome();
        // Install mode with no cached feed, so the website and rankings links are expected to fall
        // back to the configured site on port 9.
        var (vm, _) = Installed(home, installMode: true);
        // Each open is awaited before the next: the recording xdg-open processes would otherwise race.
        vm.OpenWebsiteCommand.Execute(null); home.WaitOpened(1);
        vm.OpenRankingsCommand.Execute(null);
        // With no feed, rankings becomes the site URL plus "/rankings".
        Assert.Equal(["http://127.0.0.1:9", "http://127.0.0.1:9/rankings"], home.WaitOpened(2));

        // A feed seen before: its links, and its cards' links.
        SafeFs.WriteJsonAtomic(Path.Combine(InstallLayout.SharedCache, "feed.json"), new LauncherFeed
        {
            Links = new FeedLinks { Discord = "https://discord.example/mu", Rankings = "https://site.example/top" },
            News = [new NewsItem { Title = "Siege", Tag = "event", Date = "2026-11-14", Url = "https://site.example/siege" }],
        }, FeedJson.Default.LauncherFeed);
        // Clears the record of earlier opens so WaitOpened counts from one again for the second
        // view model.
        File.Delete(home.Opened);
        (vm, _) = Installed(home, installMode: true);
        // Starting makes the view model pick up the feed file written to the shared cache, turning
        // its single news item into one card.
        await vm.StartAsync();
        var card = Assert.Single(vm.News);
        // The card shows the tag upper-cased and the date reformatted as day, short month and
        // year.
        Assert.Equal(("EVENT", "14 Nov 2026"), (card.Tag, card.Date));
        vm.OpenDiscordCommand.Execute(null); home.WaitOpened(1);
        vm.OpenRankingsCommand.Execute(null); home.WaitOpened(2);
        vm.OpenWebsiteCommand.Execute(null); home.WaitOpened(3);
        vm.OpenNewsCommand.Execute(card);
        // Discord and rankings come from the feed's links, and the news card opens its own URL.
        // The feed names no website, so that link stays on the configured site.
        Assert.Equal(["https://discord.example/mu", "https://site.example/top", "http://127.0.0.1:9", "https://site.example/siege"], home.WaitOpened(4));
    }

    [AvaloniaFact]
    public void LogsAndInstallFolder_OpenInTheDesktop_AndTheLogIsDaily()
    {
        using var home = new TestHome();
        var (vm, layout) = Installed(home);
        // Log.Init points logging at layout.Logs. The file for the current local day is named
        // launcher-yyyyMMdd.log under .qualara/logs in the install root.
        Log.Init(layout.Logs);
        Log.Info("hello");
        Assert.Contains("hello", File.ReadAllText(Path.Combine(layout.Root, ".qualara", "logs", $"launcher-{DateTime.Now:yyyyMMdd}.log")));
        vm.Settings.OpenLogsCommand.Execute(null);
        Assert.Single(home.WaitOpened(1));
        vm.Settings.OpenInstallFolderCommand.Execute(null);
        // The logs command opens the logs folder and the install-folder command opens the root, in
        // that order.
        Assert.Equal([layout.Logs, layout.Root], home.WaitOpened(2));
    }
}
