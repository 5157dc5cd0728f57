/*
 * Runs whole launcher flows through MainViewModel against a loopback server from StandIns and
 * asserts the resulting stages, status text and files. Launcher builds an update-mode view model
 * over a layout. Stages subscribes to PropertyChanged and records each distinct Stage in
 * first-seen order. Until polls a condition asynchronously. Installed publishes 1.0.0 and starts a
 * launcher over a new install. Later steps publish releases with higher sequence numbers and build
 * new view models over the same layout to see how an existing install is handled.
 */
using System.Reflection;
using Avalonia.Headless.XUnit;
using QUALARA.Launcher.Core;
using QUALARA.Launcher.Core.IO;
using QUALARA.Launcher.Core.Protocol;
using QUALARA.Launcher.Core.Update;
using QUALARA.Launcher.ViewModels;

namespace QUALARA.Launcher.Tests;

/// <summary>Jobs 5–10 and 13, through MainViewModel against the stand-in server and game.</summary>
public class UpdateJobTests
{
    /// <summary>
    /// Update mode, with the launcher path set to the script NewInstall wrote at the root.
    /// </summary>
    private static MainViewModel Launcher(LauncherConfig cfg, InstallLayout layout) =>
        new(cfg, layout, Path.Combine(layout.Root, "TalleDexLauncher"), installMode: false);

    private static List<Stage> Stages(MainViewModel vm)
    {
        var seen = new List<Stage>();
        // Only the first time each Stage is seen is recorded, so later returns to a stage do not
        // show. The stage the view model already holds is not recorded unless it is set again
        // after subscribing.
        vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(MainViewModel.Stage) && !seen.Contains(vm.Stage)) seen.Add(vm.Stage); };
        return seen;
    }

    private static async Task Until(Func<bool> done, int seconds = 20)
    {
        // Allows seconds * 20 rounds of 50 ms; the default 20 seconds allows 400 checks. Unlike
        // TestHome.WaitFor's Thread.Sleep, awaiting yields the thread between checks.
        for (var i = 0; i < seconds * 20 && !done(); i++) await Task.Delay(50);
        // Checks once more after the loop so that a timeout fails the test.
        Assert.True(done(), "timed out");
    }

    /// <summary>1.0.0 published and installed through the launcher.</summary>
    private static async Task<(InstallLayout, MainViewModel)> Installed(StandIns cdn, LauncherConfig cfg)
    {
        cdn.Publish("1.0.0", 1);
        var layout = cdn.NewInstall();
        var vm = Launcher(cfg, layout);
        await vm.StartAsync();
        return (layout, vm);
    }

    /// <summary>
    /// A file in the game folder with one line per game launch; the Play test reads the arguments
    /// from it.
    /// </summary>
    private static string Launches(InstallLayout layout) => Path.Combine(layout.Game, "launches.txt");

    [AvaloniaFact]
    public async Task InstallThenUpdate_DownloadsBrotliAndRawObjects_AppliesAndEndsReady()
    {
        using var home = new TestHome();
        using var cdn = new StandIns(home);
        // The returned pointer holds the manifest key used below to read the published manifest
        // from the server root.
        var manifest = cdn.Publish("1.0.0", 1);
        var layout = cdn.NewInstall();
        var vm = Launcher(cdn.Config(), layout);
        var seen = Stages(vm);
        await vm.StartAsync();

        Assert.Equal(Stage.Ready, vm.Stage);
        Assert.Equal("Game 1.0.0  ·  Launcher 1.0.0", vm.VersionText);
        Assert.Equal([Stage.Verifying, Stage.Downloading, Stage.Applying, Stage.Ready], seen);   // from Checking
        var files = Json<Manifest>(cdn.Root, manifest.GameLinux!.Manifest).Files;
        // The release is expected to hold both Brotli-encoded and raw objects, so one install
        // exercises both download paths.
        Assert.Contains(files, f => f.Enc == "br");
        Assert.Contains(files, f => f.Enc == "raw");
        // Every installed file must hash to its manifest entry.
        foreach (var f in files)
            Assert.Equal(f.Sha256, FileHash.Sha256(File.ReadAllBytes(Path.Combine(layout.Game, f.Path))));
        // The executable bit must survive the install.
        Assert.True(File.GetUnixFileMode(Path.Combine(layout.Game, "MUOClient.x86_64")).HasFlag(UnixFileMode.UserExecute));

        // 1.0.1 changes one file and drops another.
        File.WriteAllText(Path.Combine(cdn.GameSrc, "Data", "new.txt"), "new");
        // Between 1.0.0 and 1.0.1 the source gains new.txt and loses noise.bin, and seq 2 makes
        // this release newer.
        File.Delete(Path.Combine(cdn.GameSrc, "Data", "noise.bin"));
        cdn.Publish("1.0.1", 2);
        // A new view model over the same layout acts as the next launcher run.
        vm = Launcher(cdn.Config(), layout);
        await vm.StartAsync();
        Assert.Equal(("Game 1.0.1  ·  Launcher 1.0.0", Stage.Ready), (vm.VersionText, vm.Stage));
        Assert.Equal("new", File.ReadAllText(Path.Combine(layout.Game, "Data", "new.txt")));
        // The dropped file is deleted from Game, and the staging folder is gone once applying
        // finishes.
        Assert.False(File.Exists(Path.Combine(layout.Game, "Data", "noise.bin")));
        Assert.False(Directory.Exists(layout.Staging));
    }

    [AvaloniaFact]
    public async Task LocatedGame_IsVerifiedNotDownloaded()
    {
        using var home = new TestHome();
        using var cdn = new StandIns(home);
        cdn.Publish("1.0.0", 1);
        var layout = cdn.NewInstall();   // what Locate existing leaves: .qualara beside the player's Game
        // Copies the whole published tree into Game under the same relative paths, so the files
        // already match the 1.0.0 manifest.
        foreach (var f in Directory.EnumerateFiles(cdn.GameSrc, "*", SearchOption.AllDirectories))
        {
            var to = Path.Combine(layout.Game, Path.GetRelativePath(cdn.GameSrc, f));
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Copy(f, to);
        }
        var vm = Launcher(cdn.Config(), layout);
        var seen = Stages(vm);
        await vm.StartAsync();
        // Verification finds nothing to fetch, so no Downloading or Applying stage appears.
        Assert.Equal([Stage.Verifying, Stage.Ready], seen);
        // A separate engine with a new HttpClient reads the install state from disk, showing that
        // the verified version was recorded.
        Assert.Equal("1.0.0", new UpdateEngine(cdn.Config(), layout, new HttpClient()).LoadState().Version);
    }

    /// <summary>
    /// Reads a JSON file under the server root using the type info from the ProtocolJson context.
    /// The cast and the null-forgiving marks assume the type is registered there and that the file
    /// parses.
    /// </summary>
    private static T Json<T>(string root, string key) where T : class =>
        SafeFs.ReadJson(Path.Combine(root, key), (System.Text.Json.Serialization.Metadata.JsonTypeInfo<T>)ProtocolJson.Default.GetTypeInfo(typeof(T))!)!;

    [AvaloniaFact]
    public async Task Play_StartsTheGameWithTheDisplayOptionsAndWindows_ThenReadyAgainWithItsSettingsUnlocked()
    {
        using var home = new TestHome();
        using var cdn = new StandIns(home);
        var (layout, vm) = await Installed(cdn, cdn.Config());
        vm.Settings.Reload();
        // Before the game has ever run, its settings are locked.
        Assert.False(vm.Settings.GameSettingsAvailable);
        vm.Settings.OverrideDisplay = true;
        vm.Settings.Resolution = Array.IndexOf(vm.Settings.Resolutions, "1280 x 720");
        // WindowMode 2 is expected to produce "-window-mode windowed" in the recorded arguments.
        vm.Settings.WindowMode = 2;
        // GameWindows 1 means two windows, matching the status text below.
        vm.Settings.GameWindows = 1;
        vm.Settings.CloseOnPlay = false;
        vm.Settings.SaveCommand.Execute(null);

        await vm.OrbCommand.ExecuteAsync(null);
        // With CloseOnPlay off, the stage is Playing right after the orb command returns.
        Assert.Equal(Stage.Playing, vm.Stage);
        Assert.Equal("2 game windows opened", vm.Status);
        // Waits up to 30 seconds for the stage to return to Ready.
        await Until(() => vm.Stage == Stage.Ready, 30);
        // Two identical lines, one per window, each carrying the saved display arguments.
        Assert.Equal(Enumerable.Repeat("-screen-width 1280 -screen-height 720 -window-mode windowed -monitor 1", 2), File.ReadAllLines(Launches(layout)));
        // Once the game has run, its settings become available.
        Assert.True(vm.Settings.GameSettingsAvailable);
    }

    [AvaloniaFact]
    public async Task ServerGone_WithAGameInstalled_OffersOfflinePlay()
    {
        using var home = new TestHome();
        using var cdn = new StandIns(home);
        var cfg = cdn.Config();
        // The same cfg is reused after Stop, so the next launcher points at the stopped server.
        var (layout, _) = await Installed(cdn, cfg);

        cdn.Stop();
        var vm = Launcher(cfg, layout);
        await vm.StartAsync();
        // With 1.0.0 installed and no server, the launcher lands in Offline and keeps the orb
        // enabled. Pressing the orb launches the installed game.
        Assert.Equal(Stage.Offline, vm.Stage);
        Assert.True(vm.OrbEnabled);
        await vm.OrbCommand.ExecuteAsync(null);
        await Until(() => File.Exists(Launches(layout)));
    }

    [AvaloniaFact]
    public async Task BadSignatureOrNoServer_WithNothingInstalled_EndsInError()
    {
        using var home = new TestHome();
        using var cdn = new StandIns(home);
        cdn.Publish("1.0.0", 1);
        var otherKey = Path.Combine(home.Dir, "other");
        // A second key pair. The config trusts only its public key, so the channel signed with the
        // server's own key is refused.
        TalleDex.Stubs.UpdateServer.Publisher.KeyGen(otherKey);
        var vm = Launcher(cdn.Config(Path.Combine(otherKey, "public.pem")), cdn.NewInstall());
        await vm.StartAsync();
        Assert.Equal(Stage.Error, vm.Stage);
        // A refused signature is reported with the same unreachable-server message as no server at
        // all, and the orb turns to retry.
        Assert.Equal("Cannot reach the update server. Check your internet connection.", vm.Status);
        Assert.Equal(OrbGlyph.Retry, vm.Glyph);
    }

    [AvaloniaFact]
    public async Task Maintenance_ShowsTheNotice_AndTheOrbChecksAgain()
    {
        using var home = new TestHome();
        using var cdn = new StandIns(home);
        cdn.Publish("1.0.0", 1, notice: "Back at 08:00", maintenance: true);
        var vm = Launcher(cdn.Config(), cdn.NewInstall());
        await vm.StartAsync();
        // The notice fills both the status line and Notice.
        Assert.Equal((Stage.Maintenance, "Back at 08:00", "Back at 08:00"), (vm.Stage, vm.Status, vm.Notice));

        // Seq 2 drops maintenance, and pressing the orb in Maintenance runs the check again.
        cdn.Publish("1.0.0", 2);
        await vm.OrbCommand.ExecuteAsync(null);
        Assert.Equal(Stage.Ready, vm.Stage);
        // On a display the check's last tick can arrive after Ready: it must not put the orb back to busy.
        var engine = typeof(MainViewModel).GetField("_engine", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(vm)!;
        ((Action<UpdateProgress>)typeof(UpdateEngine).GetField("Progress", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(engine)!)
            (new UpdateProgress(UpdatePhase.Verifying, 0, 0));
        // Reflection reaches the engine's private Progress callback to fire a late Verifying tick.
        // Running the dispatcher's queued jobs delivers that tick before the asserts.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.Equal(Stage.Ready, vm.Stage);
        // The maintenance notice is cleared once the check finds the channel open.
        Assert.Null(vm.Notice);
    }

    [AvaloniaFact]
    public async Task Repair_RehashesEveryFileAndFetchesADamagedOneAgain()
    {
        using var home = new TestHome();
        using var cdn = new StandIns(home);
        var (layout, vm) = await Installed(cdn, cdn.Config());

        // Same size, same time: only a rehash can tell.
        var noise = Path.Combine(layout.Game, "Data", "noise.bin");
        // Keeps the original bytes to compare against later, and the write time to restore after
        // corrupting the file.
        var (good, mtime) = (File.ReadAllBytes(noise), File.GetLastWriteTimeUtc(noise));
        var bad = (byte[])good.Clone();
        // Flipping all bits of one byte keeps the length. With the timestamp reset, stamp checks
        // cannot see the change.
        bad[100] ^= 0xFF;
        File.WriteAllBytes(noise, bad);
        File.SetLastWriteTimeUtc(noise, mtime);

        vm.SettingsOpen = true;
        // Repair is expected to rehash everything, fetch the damaged object again, end Ready and
        // close the settings modal.
        await vm.Settings.RepairCommand.ExecuteAsync(null);
        Assert.Equal(Stage.Ready, vm.Stage);
        Assert.False(vm.SettingsOpen);
        Assert.Equal(good, File.ReadAllBytes(noise));
    }

    [AvaloniaFact]
    public async Task SelfUpdate_SwapsInTheNewerLauncherAndHandsOver_ARefusedOneIsRolledBackAndNotOfferedAgain()
    {
        using var home = new TestHome();
        using var cdn = new StandIns(home);
        // A launcher that reports in, as Main's --updated-from path does.
        var good = TestHome.Script(Path.Combine(home.Dir, "good"), """
            d="$XDG_RUNTIME_DIR"; [ -d "$d" ] || d="${TMPDIR:-/tmp}"; echo 1 > "$d/qualara-launcher-started-$2"
            """);
        // The broken script exits with status 3 without reporting in.
        var broken = TestHome.Script(Path.Combine(home.Dir, "broken"), "exit 3");
        // The installed launcher is a script holding just a comment, read back to compare after
        // each swap.
        var layout = cdn.NewInstall("# 1.0.0");
        var exe = Path.Combine(layout.Root, "TalleDexLauncher");
        var original = File.ReadAllText(exe);

        // Publishes the broken launcher as 9.0.0, newer than the running 1.0.0.
        cdn.Publish("1.0.0", 1, launcher: broken, launcherVersion: "9.0.0");
        var vm = Launcher(cdn.Config(), layout);
        var carriedOn = Stages(vm);
        await vm.StartAsync();
        Assert.Equal(Stage.Ready, vm.Stage);
        // The rejected self-update is followed by the normal game check, and the launcher file on
        // disk is unchanged.
        Assert.Equal([Stage.SelfUpdate, Stage.Checking, Stage.Verifying, Stage.Downloading, Stage.Applying, Stage.Ready], carriedOn);   // the game's progress shows
        Assert.Equal(original, File.ReadAllText(exe));
        // The broken launcher's hash is recorded under Meta as rejected.
        Assert.True(SelfUpdater.WasRejected(layout.Meta, FileHash.Sha256(File.ReadAllBytes(broken))));
        var seen = Stages(vm);
        // A later run against the same pointer skips SelfUpdate because that hash was rejected.
        await Launcher(cdn.Config(), layout).StartAsync();
        Assert.DoesNotContain(Stage.SelfUpdate, seen);

        // A different launcher, as 9.0.1 with seq 2, is a new candidate.
        cdn.Publish("1.0.0", 2, launcher: good, launcherVersion: "9.0.1");
        vm = Launcher(cdn.Config(), layout);
        await vm.StartAsync();
        // This time the run stops in SelfUpdate after handing over. The new script has replaced
        // the executable, and the previous one is kept at exe + ".old".
        Assert.Equal(Stage.SelfUpdate, vm.Stage);
        Assert.Equal(File.ReadAllText(good), File.ReadAllText(exe));
        Assert.Equal(original, File.ReadAllText(exe + ".old"));
    }

    [AvaloniaFact]
    public async Task News_FromTheFeed_FourCardsThePlayerCountAndCachedForNextTime()
    {
        using var home = new TestHome();
        using var cdn = new StandIns(home);
        var cfg = cdn.Config();
        // Install mode over a folder that is never created, with an empty launcher path, so only
        // the feed is involved.
        var vm = new MainViewModel(cfg, new InstallLayout(Path.Combine(home.Dir, "none")), "", installMode: true);
        await vm.StartAsync();
        // News can arrive after StartAsync returns, so the test polls for the sample feed's four
        // cards.
        await Until(() => vm.News.Count == 4);
        Assert.Equal(("ANNOUNCEMENT", "Season 21 Episode 3 is live", "16 Nov 2026"), (vm.News[0].Tag, vm.News[0].Title, vm.News[0].Date));
        // The player count and online flag come from the same feed.
        Assert.Equal(("128 online", true), (vm.PlayersText, vm.ServerOnline));

        cdn.Stop();
        // With the server stopped, a new view model still shows four cards, read from the cache
        // the first run wrote.
        var offline = new MainViewModel(cfg, new InstallLayout(Path.Combine(home.Dir, "none")), "", installMode: true);
        await offline.StartAsync();
        Assert.Equal(4, offline.News.Count);
    }
}
