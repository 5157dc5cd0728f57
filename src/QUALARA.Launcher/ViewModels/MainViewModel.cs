using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QUALARA.Launcher.Core;
using QUALARA.Launcher.Core.Feed;
using QUALARA.Launcher.Core.Net;
using QUALARA.Launcher.Core.Protocol;
using QUALARA.Launcher.Core.Settings;
using QUALARA.Launcher.Core.Update;
using QUALARA.Launcher.Services;

namespace QUALARA.Launcher.ViewModels;

/// <summary>Where the launcher is; App parses <c>--state</c> by these names.</summary>
public enum Stage { Install, Checking, Verifying, Downloading, Applying, SelfUpdate, Ready, Offline, Playing, Maintenance, Error }

/// <summary>What the orb shows.</summary>
public enum OrbGlyph { Play, Download, Retry, Wait, Busy }

/// <summary>
/// The whole launcher.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    public LaunchOptions Options { get; }
    public SettingsViewModel Settings { get; }

    /// <summary>
    /// Shown on the install panel when a launcher that used to manage the game
    /// has noticed it is no longer in its install folder.
    /// Otherwise the player would land on a generic install screen and never learn
    /// their install folder is gone. <c>null</c> for a normal first run.
    /// </summary>
    public string? MissingText { get; }

    public ObservableCollection<NewsCard> News { get; } = [];

    /// <summary>
    /// Glyph, OrbEnabled, OrbTip, IsBusy and IsInstall all derive from Stage, so each change to
    /// Stage raises them too.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Glyph), nameof(OrbEnabled), nameof(OrbTip), nameof(IsBusy), nameof(IsInstall))]
    private Stage _stage;
    [ObservableProperty] private double _phaseProgress;
    [ObservableProperty] private double _totalProgress;
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private string _detail = "";
    [ObservableProperty] private string _versionText = "";
    /// <summary>A notice the update server wants the player to see, e.g. a maintenance warning.</summary>
    [ObservableProperty] private string? _notice;
    [ObservableProperty] private string _playersText = "";
    [ObservableProperty] private bool _serverOnline;
    [ObservableProperty] private bool _settingsOpen;
    [ObservableProperty] private string _installFolder;
    /// <summary>Which news card is shown in the wide layout.</summary>
    [ObservableProperty] private int _newsIndex;

    private static readonly TimeSpan GameWindowStagger = TimeSpan.FromSeconds(2);

    private readonly LauncherConfig _cfg;
    private readonly InstallLayout _layout;
    private readonly HttpClient _http;
    private readonly UpdateEngine _engine;
    private readonly FeedClient _feed;
    private readonly string _exePath;
    /// <summary>
    /// Replaced at the start of every run. Cancel only reaches the latest run.
    /// </summary>
    private CancellationTokenSource _cts = new();

    /// <summary>The most recent check, reused for play/repair so we do not download the manifest twice.</summary>
    private CheckResult? _check;
    /// <summary>The update server's pointer from the most recent check.</summary>
    private ChannelPointer? _pointer;
    /// <summary>Set by <see cref="RepairAsync"/> so the next run only verifies and re-downloads what is wrong.</summary>
    private VerifyMode _nextMode = VerifyMode.Normal;

    /// <remarks>
    /// <paramref name="missingDir"/> is set only when this launcher used to manage the game
    /// but its InstallRoot path has no game in it any more — a moved or removed folder.
    /// </remarks>
    public MainViewModel(LauncherConfig cfg, InstallLayout layout,
        string exePath, bool installMode, string? missingDir = null)
    {
        MissingText = missingDir is null
            ? null
            : "Your game was installed in " + missingDir +
              ", but it is not there anymore. If you moved it, press Locate existing. " +
              "Otherwise choose a folder and press the orb to install again.";

        _cfg = cfg;
        _layout = layout;
        _exePath = exePath;
        _http = Http.Create(LauncherConfig.UserAgent);
        // Progress arrives on a worker thread; everything that touches it marshals.
        _engine = new UpdateEngine(cfg, layout, _http);
        // UpdateEngine raises Progress off the UI thread. Every tick is posted to it.
        _engine.Progress += p => Dispatcher.UIThread.Post(() => OnProgress(p));
        // In install mode the feed caches under the shared folder instead of the layout's cache.
        _feed = new FeedClient(_http, cfg, installMode ? InstallLayout.SharedCache : layout.Cache);

        Options = LaunchOptions.Load(layout.Prefs);
        Settings = new SettingsViewModel(cfg, layout, Options, this);

        InstallFolder = InstallLayout.DefaultRoot;

        // Install mode waits for the player. Otherwise StartAsync goes straight into an update
        // run.
        Stage = installMode ? Stage.Install : Stage.Checking;
        VersionText = "Launcher " + LauncherConfig.LauncherVersion.ToString(3);
    }

    public bool IsBusy => Stage is Stage.Checking or Stage.Verifying or Stage.Downloading
        or Stage.Applying or Stage.SelfUpdate or Stage.Playing;
    public bool IsInstall => Stage == Stage.Install;

    public OrbGlyph Glyph => Stage switch
    {
        Stage.Ready or Stage.Offline => OrbGlyph.Play,
        Stage.Install => OrbGlyph.Download,
        Stage.Error   => OrbGlyph.Retry,
        Stage.Playing or Stage.Maintenance => OrbGlyph.Wait,
        _ => OrbGlyph.Busy
    };

    public bool OrbEnabled => Stage is Stage.Install or Stage.Ready or Stage.Error
        or Stage.Maintenance or Stage.Offline;

    public string OrbTip => Stage switch
    {
        Stage.Ready   => "Play",
        Stage.Offline => "Play (update server unreachable)",
        Stage.Install => "Install",
        Stage.Error   => "Try again",
        Stage.Playing => "The game is running",
        Stage.Maintenance => "Server maintenance: press to check again",
        _             => "Updating…"
    };

    // ---- startup ------------------------------------------------------------

    public async Task StartAsync()
    {
        // Not awaited. LoadFeedSafeAsync catches and logs every failure itself.
        _ = LoadFeedSafeAsync(); // never blocks the update

        if (Stage == Stage.Install)
        {
            // Surface the moved-folder notice, rather than overwrite it with a generic
            // "choose where to install". From here the player browses to their game
            // folder, or chooses an empty one, and presses the orb.
            Status = MissingText is null
                ? "Choose where to install MU International"
                : "Game folder not found";
            return;
        }

        await RunUpdateAsync();
    }

    /// <summary>
    /// Ignores a second call while one is running. The orb can be clicked again and
    /// the maintenance timer can fire while a click's update is still downloading.
    /// </summary>
    private bool _updateRunning;
    /// <summary>Set when nothing has been applied yet, so the download is labelled as an install.</summary>
    private bool _installing;

    private async Task RunUpdateAsync()
    {
        // Returns at once while a run is in progress, so a second trigger does not start another.
        if (_updateRunning) return;
        _updateRunning = true;
        try { await RunUpdateCoreAsync(); }
        finally { _updateRunning = false; }
    }

    private async Task RunUpdateCoreAsync()
    {
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;

        try
        {
            Stage = Stage.Checking;
            Status = "Contacting the update server";
            PhaseProgress = TotalProgress = 0;

            // Passing ct to Task.Run means a run cancelled before it starts never fetches.
            _pointer = await Task.Run(() => _engine.FetchPointerAsync(ct), ct);
            Notice = _pointer.Notice;

            // The launcher updates before the game.
            // If it fails, carry on with this build: the game comes first.
            var self = SelfUpdater.Target(_pointer);
            var selfNewer = SelfUpdater.IsNewer(self, LauncherConfig.LauncherVersion);
            // TrySelfUpdateAsync is only reached when the published launcher is newer than this
            // one.
            if (selfNewer && await TrySelfUpdateAsync(_pointer, self, ct))
                return; // the new one is running
            // TrySelfUpdateAsync may have switched to SelfUpdate and then returned false.
            if (Stage == Stage.SelfUpdate)
            {
                // This build carries on: back to an update stage, or the game's progress would not show.
                Stage = Stage.Checking;
                Status = "Checking game files";
                PhaseProgress = TotalProgress = 0;
            }

            var mode = _nextMode;
            // Repair mode is used for one run only. It is cleared before the check, so a failed
            // repair is not repeated on the next try.
            _nextMode = VerifyMode.Normal;
            _check = await Task.Run(() => _engine.CheckAsync(_pointer, mode, ct), ct);

            if (!_check.UpToDate)
            {
                // Checked before UpdateAsync applies anything. No recorded version means this
                // download is a first install.
                _installing = _engine.LoadState().Version is null; // nothing applied yet
                await Task.Run(() => _engine.UpdateAsync(_check, ct), ct);
            }

            // The recorded size is the sum of all manifest file sizes, not the bytes just
            // downloaded.
            Installer.RecordGame(_check.Manifest.Version, _check.Manifest.Files.Sum(f => f.Size));
            VersionText = "Game " + _check.Manifest.Version + "  ·  Launcher " +
                          LauncherConfig.LauncherVersion.ToString(3);

            TotalProgress = 1;
            PhaseProgress = 1;

            // Maintenance is checked only after the files are up to date, so the game is already
            // current when the server comes back.
            if (_pointer.Maintenance)
            {
                Stage = Stage.Maintenance;
                Status = _pointer.Notice ?? "The server is under maintenance";
                ScheduleMaintenanceRecheck();
            }
            else if (GameProcess.IsRunning(_layout.Game))
            {
                // The player closed the launcher while the game was still open.
                // Coming back should show the running game, not a Play button that
                // would update files the game may be writing to.
                Stage = Stage.Playing;
                Status = "The game is running";
                WatchGame();
            }
            else
            {
                Stage = Stage.Ready;
                Status = "Ready";
                Detail = "";
            }
        }
        catch (OperationCanceledException)
        {
            // The player left; whatever was committed stays.
        }
        catch (ServerUnreachableException ex) when (CanPlayOffline())
        {
            // Only the update server. A game that cannot be checked is still a game,
            // and the player who is there to play is not there to read an error.
            Log.Warn("offline: " + ex.Message);
            // Reached only when CanPlayOffline holds. Otherwise the exception falls through to the
            // generic handler below and ends in Error.
            Stage = Stage.Offline;
            Status = "Update server unreachable — you can still play";
            Detail = "";
        }
        catch (Exception ex)
        {
            Log.Error("update failed", ex);
            Stage = Stage.Error;
            // Only UpdateException messages are shown to the player. Anything else gets a generic
            // line.
            Status = ex is UpdateException ? ex.Message : "Something went wrong while updating.";
            Detail = "Press the orb to try again. If it keeps failing, use Repair in settings.";
        }
    }

    /// <summary>
    /// There is a known answer for what the game is, and nothing is mid-way through changing it.
    /// </summary>
    private bool CanPlayOffline() =>
        !_engine.HasPendingApply &&
        _engine.LoadState().Version is not null &&
        File.Exists(Path.Combine(_layout.Game, Platform.GameExe(_cfg.Platform)));

    /// <summary>
    /// Replaces this executable with a newer launcher and hands over to it.
    /// </summary>
    /// <remarks>
    /// Returns <c>true</c> when the caller must stop: the new launcher has been started.
    /// <para>
    /// Returns <c>false</c> when this build should carry on. That covers the newer build
    /// being refused, or one the server recommends but not require, and the new launcher
    /// failing to come up. The window is shown again if it was hidden, since this build may
    /// go on to play.
    /// </para>
    /// </remarks>
    private async Task<bool> TrySelfUpdateAsync(ChannelPointer p, LauncherRef r, CancellationToken ct)
    {
        var must = SelfUpdater.MustUpdate(p, LauncherConfig.LauncherVersion);

        var justInstalled = App.Args.Contains(SelfUpdater.RelaunchArg);
        var exeWritable = true;
        // The first matching reason wins. exeWritable is only assigned when the earlier checks
        // pass, so it stays true for every other refusal.
        var refused =
            justInstalled         ? "this launcher was just installed by a self-update" :
            SelfUpdater.WasRejected(_layout.Meta, r.Sha256)
                                  ? "that build already failed to start on this PC"
            : SelfUpdater.AlreadyRunning(r, _exePath)
                                  ? "this exe already is the published launcher (its version label differs)"
            : !(exeWritable = SelfUpdater.CanReplace(_exePath))
                                  ? "its folder is not writable (" + Path.GetDirectoryName(_exePath) + ")"
            : null;
        if (refused is not null)
        {
            Log.Warn("launcher " + r.Version + " not taken: " + refused);
            // Only a required update into a read-only folder becomes an error. A refused required
            // update is otherwise skipped.
            if (must && !exeWritable)
                throw new UpdateException("This launcher must be updated but its folder is read-only. Download it again from the website.");
            return false;
        }

        Stage = Stage.SelfUpdate;
        Status = "Updating the launcher to " + r.Version;
        // done is added to with Interlocked because the progress callback can run on any thread.
        long done = 0;
        var dl = _engine.Downloader();

        SelfUpdater.SwapResult swap;
        try
        {
            swap = await Task.Run(
                () => SelfUpdater.StageAndSwapAsync(dl, r, _exePath, n =>
                {
                    var d = Interlocked.Add(ref done, n);
                    // Stored 0 gives 0 rather than dividing by zero. Example: 12 MB done of 48 MB
                    // gives 0.25.
                    var f = r.Stored == 0 ? 0.0 : (double)d / r.Stored;
                    Dispatcher.UIThread.Post(() => PhaseProgress = TotalProgress = f);
                }, ct), ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException && !must)
        {
            // The download or staging failed before anything was moved: this launcher is
            // still whole, so do not let it take the game down with it.
            Log.Error("self-update failed; carrying on with this launcher", ex);
            // A required update, or a cancellation, is not caught here. It reaches
            // RunUpdateCoreAsync, where a failure ends the run in Error.
            return false;
        }

        Status = "Starting launcher " + r.Version;

        // The successor reports in once it has started.
        using var started = SelfUpdater.CreateStartedEvent();

        Process? successor = null;
        try
        {
            successor = SelfUpdater.Relaunch(swap.Exe, null);
            // The window is hidden only after the successor has started, and it is shown again on
            // rollback.
            App.SetMainWindowVisible(false);

            // Stops waiting early if the successor exits. A false result means no report arrived
            // within ProbationTimeout.
            if (await SelfUpdater.AwaitStartedAsync(started,
                    () => successor.HasExited, SelfUpdater.ProbationTimeout))
            {
                Log.Info("launcher " + r.Version + " reported in; handing over");
                App.Shutdown();
                return true;
            }

            Log.Error($"launcher {r.Version} did not start properly " +
                      $"({(successor.HasExited ? $"exited with {successor.ExitCode}" : "no answer in time")}); rolling back");
        }
        catch (Exception ex)
        {
            Log.Error("new launcher would not start", ex);
        }

        try
        {
            // Killed only while still alive. The wait of up to 5 s lets Undo move the files back
            // once the process has gone.
            if (successor is { HasExited: false })
            {
                successor.Kill(entireProcessTree: true);
                successor.WaitForExit(5000);
            }
        }
        catch (Exception ex) { Log.Warn("stop failed launcher: " + ex.Message); }
        finally { successor?.Dispose(); }

        SelfUpdater.Undo(swap);
        // The build's hash is recorded so WasRejected refuses this same build next time.
        SelfUpdater.Reject(_layout.Meta, r.Sha256);
        App.SetMainWindowVisible(true);

        if (must)
            throw new UpdateException("The new launcher could not be started. Your antivirus may have blocked it.");

        return false;
    }

    // ---- maintenance --------------------------------------------------------

    private bool _maintenanceRecheck;

    /// <summary>Checks again a minute later, so the launcher opens up once the
    /// server is back instead of staying stuck on a stale result.</summary>
    private void ScheduleMaintenanceRecheck()
    {
        // Only one recheck is pending at a time, however often maintenance is reported.
        if (_maintenanceRecheck) return;
        _maintenanceRecheck = true;
        DispatcherTimer.RunOnce(async () =>
        {
            _maintenanceRecheck = false;
            // Skipped when something else has already moved the launcher out of Maintenance.
            if (Stage == Stage.Maintenance) await RunUpdateAsync();
        }, TimeSpan.FromMinutes(1));
    }

    // ---- progress -----------------------------------------------------------

    private void OnProgress(UpdateProgress p)
    {
        // A tick posted as a run ended can arrive after it: it must not undo the run's outcome.
        if (Stage is not (Stage.Checking or Stage.Verifying or Stage.Downloading or Stage.Applying)) return;
        // Overall progress is weighted as verify 0–10%, download 10–95% and apply 95–100%.
        // Example: a download half done gives 0.10 + 0.85 × 0.5 = 0.525.
        switch (p.Phase)
        {
            case UpdatePhase.Verifying:
                Stage = Stage.Verifying;
                Status = "Checking game files";
                PhaseProgress = p.Fraction;
                TotalProgress = 0.10 * p.Fraction;
                // A Total of 0 leaves the detail blank instead of showing "0 KB / 0 KB".
                Detail = p.Total > 0 ? Size(p.Done) + " / " + Size(p.Total) : "";
                break;

            case UpdatePhase.Downloading:
                Stage = Stage.Downloading;
                Status = _installing
                    ? "Installing MU International"
                    : "Downloading update " + _check?.Manifest.Version;
                PhaseProgress = p.Fraction;
                TotalProgress = 0.10 + 0.85 * p.Fraction;
                // Speed and time left are appended only once a rate is known.
                Detail = Size(p.Done) + " / " + Size(p.Total) +
                         (p.BytesPerSecond > 0
                             ? "   ·   " + Size((long)p.BytesPerSecond) + "/s   ·   " + Eta(p.Total - p.Done, p.BytesPerSecond)
                             : "");
                break;

            case UpdatePhase.Applying:
                Stage = Stage.Applying;
                Status = "Applying update";
                PhaseProgress = p.Fraction;
                TotalProgress = 0.95 + 0.05 * p.Fraction;
                Detail = "";
                break;
        }
    }

    // ---- orb ----------------------------------------------------------------

    [RelayCommand]
    private async Task Orb()
    {
        switch (Stage)
        {
            case Stage.Install:
                try
                {
                    // On success the installed copy takes over and this process exits. On failure
                    // the player stays on the install screen with the reason shown.
                    Installer.Install(InstallFolder, _exePath);
                    App.Shutdown();
                }
                catch (Exception ex) { Log.Error("install", ex); Status = "Cannot install there: " + ex.Message; }
                break;
            case Stage.Error:
            case Stage.Maintenance:
                await RunUpdateAsync();
                break;
            case Stage.Offline:
            case Stage.Ready:
                await PlayAsync();
                break;
            case Stage.Playing:
            default:
                break;
        }
    }

    private async Task PlayAsync()
    {
        // The window count is read once, so changing the setting mid-launch has no effect.
        var toLaunch = Options.GameWindowCount;
        // The checked manifest names the exe; without a check the platform default is used.
        var exe = _check?.Manifest.Exe ?? Platform.GameExe(_cfg.Platform);

        // Playing is set before any process starts. That disables the orb and freezes the motion.
        Stage = Stage.Playing;

        if (Platform.IsLinux)
        {
            // On Linux the display prefs are written before launch. A failure is only logged and
            // the game still starts.
            try { Options.ApplyToPrefs(new PlayerPrefs(_cfg.PlayerPrefsKey)); }
            catch (Exception ex) { Log.Warn("display prefs: " + ex.Message); }
        }

        var started = 0;
        try
        {
            while (started < toLaunch)
            {
                // The stagger comes between windows only, never before the first.
                if (started > 0)
                    await Task.Delay(GameWindowStagger);

                Status = toLaunch == 1
                    ? "Good luck, warrior"
                    : $"Opening game window {started + 1} of {toLaunch}";

                GameProcess.Start(_layout.Game, exe, Options.GameArgs()).Dispose();
                started++;
            }

            Status = toLaunch == 1
                ? "Good luck, warrior"
                : $"{toLaunch} game windows opened";

            // When the launcher closes on play, the game is not watched.
            if (Options.CloseLauncherOnPlay)
            {
                App.Shutdown();
                return;
            }

            WatchGame();
        }
        catch (Exception ex) when (started > 0)
        {
            // Some windows did open, so the launcher stays in Playing and watches them instead of
            // reporting an error.
            Log.Error($"start game window {started + 1}", ex);
            Status = $"{started} of {toLaunch} game windows opened";
            Detail = "The others could not be started.";
            WatchGame();
        }
        catch (Exception ex)
        {
            Log.Error("start game", ex);
            // Reached only when no window started at all.
            Stage = Stage.Error;
            Status = "The game could not be started.";
            Detail = "Use Repair in settings to restore the game files.";
        }
    }

    /// <summary>Polls the game process and returns to Ready once the game has closed.</summary>
    private void WatchGame()
    {
        _ = Task.Run(async () =>
        {
            // The first poll comes after 3 s, later ones every 2 s.
            await Task.Delay(3000);
            while (GameProcess.IsRunning(_layout.Game))
                await Task.Delay(2000);

            Dispatcher.UIThread.Post(() =>
            {
                // Only from our own Playing state.
                if (Stage != Stage.Playing) return;
                // Settings.Reload runs after the game closes, since the game may have changed
                // them.
                Stage = Stage.Ready;
                Status = "Ready";
                Settings.Reload();
            });
        });
    }

    // ---- repair -------------------------------------------------------------

    /// <summary>
    /// Re-reads everything on disk and fixes what is wrong, without re-downloading good files.
    /// </summary>
    public async Task RepairAsync()
    {
        // Ignored while an update or the game is running.
        if (IsBusy || Stage == Stage.Playing)
            return;

        SettingsOpen = false;
        // RunUpdateCoreAsync reads this mode once and clears it.
        _nextMode = VerifyMode.Repair;
        await RunUpdateAsync();
    }

    /// <summary>
    /// Adopts a game folder that already exists, so it is verified instead of downloaded
    /// over.
    /// </summary>
    public void LocateExisting(string picked)
    {
        var root = InstallLocator.AsInstallRoot(
            picked,
            _cfg.GameFolder, Platform.GameExe(_cfg.Platform));

        // null means the picked folder is not recognised as holding the game.
        if (root is null)
        {
            Status = "No MU International game in that folder";
            Detail = "Pick the folder that contains the Game folder.";
            return;
        }

        try
        {
            // Adopt installs this launcher into the found root. This process then exits so that
            // copy can verify the game.
            Installer.Adopt(root, _exePath);
            App.Shutdown();
        }
        catch (Exception ex) { Log.Error("adopt", ex); Status = "Cannot use that folder: " + ex.Message; }
    }

    // ---- install folder -----------------------------------------------------

    /// <summary>Appends the game's own folder name unless the picked folder
    /// already is it.</summary>
    public void SetInstallFolder(string folder)
    {
        // Trimming the trailing separator keeps "…/MU International/" from yielding an empty name.
        var last = Path.GetFileName(Path.TrimEndingDirectorySeparator(folder));
        // The Windows name matches in any case. The Linux name matches exactly.
        var chosen = last.Equals("MU International", StringComparison.OrdinalIgnoreCase) ||
                     last.Equals("mu-international", StringComparison.Ordinal);
        // Example on Linux: "/home/p/games" becomes "/home/p/games/mu-international".
        InstallFolder = chosen
            ? folder
            : Path.Combine(folder, Platform.IsLinux ? "mu-international" : "MU International");
    }

    // ---- services -----------------------------------------------------------

    /// <summary>Null until the feed answers; the commands fall back to the configured pages.</summary>
    private FeedLinks? _links;

    [RelayCommand] private void OpenWebsite()  => Shell.OpenUrl(_links?.Website ?? _cfg.SiteUrl);
    [RelayCommand] private void OpenRankings() => Shell.OpenUrl(_links?.Rankings ?? _cfg.RankingsUrl);
    /// <summary>
    /// Discord falls back to the site URL when the feed gives no link.
    /// </summary>
    [RelayCommand] private void OpenDiscord()  => Shell.OpenUrl(_links?.Discord ?? _cfg.SiteUrl);

    [RelayCommand]
    private void ToggleSettings()
    {
        SettingsOpen = !SettingsOpen;
        if (SettingsOpen) Settings.Reload();
    }

    [RelayCommand]
    private void OpenNews(NewsCard?  c) => Shell.OpenUrl(c?.Url);

    private async Task LoadFeedSafeAsync()
    {
        try { await LoadFeedAsync(); }
        catch (Exception ex) { Log.Warn("news: " + ex.Message); }
    }

    private async Task LoadFeedAsync()
    {
        // The cached copy first, so an offline launcher is not empty.
        var cached = _feed.Cached();
        // The cached feed is shown first, then replaced by the fresh one when it arrives.
        if (cached is not null) await ShowFeed(cached);

        // The fetch is not cancellable and can still finish after the window closes.
        var fresh = await Task.Run(() => _feed.FetchAsync(CancellationToken.None));
        if (fresh is not null) await ShowFeed(fresh);
    }

    private async Task ShowFeed(LauncherFeed f)
    {
        _links = f.Links;

        // No server block means offline with empty player text.
        ServerOnline = f.Server?.Online ?? false;
        PlayersText = f.Server is { Online: true, Players: { } n }
            ? $"{n} online"
            : f.Server is not null ? "Server offline" : "";

        // The list is cleared so the fresh feed replaces the cached cards instead of adding to
        // them.
        News.Clear();
        // Null items are skipped and at most four cards are shown.
        foreach (var item in (f.News ?? []).Where(n => n is not null).Take(4))
        {
            var card = new NewsCard(item.Title, FormatDate(item.Date), item.Tag,
                item.Summary, item.Url);
            News.Add(card);
            // Not awaited. The card appears first and gets its image once it is decoded.
            _ = LoadImage(card, item.Image);
        }
        await Task.CompletedTask;
    }

    private async Task LoadImage(NewsCard card, string? url)
    {
        var path = await Task.Run(() => _feed.ImageAsync(url, CancellationToken.None));
        if (path is null) return;
        try
        {
            var bmp = await Task.Run(() =>
            {
                using var s = File.OpenRead(path);
                // Decoded to 480 px wide on a worker thread, so large images neither block the UI
                // nor stay full size in memory.
                return Bitmap.DecodeToWidth(s, 480);
            });
            card.Image = bmp;
        }
        catch (Exception ex) { Log.Warn("news image: " + ex.Message); }
    }

    /// <summary>"2026-11-16" → "16 Nov 2026", the way a launcher page reads dates.</summary>
    private static string? FormatDate(string? iso)
        => DateTime.TryParse(iso, System.Globalization.CultureInfo.InvariantCulture,
               System.Globalization.DateTimeStyles.None, out var d)
            ? d.ToString("d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture)
            : iso;

    // ---- helpers ------------------------------------------------------------

    public static string Size(long b) => b switch
    {
        >= 1L << 30 => $"{b / (double)(1L << 30):0.00} GB",
        >= 1L << 20 => $"{b / (double)(1L << 20):0.0} MB",
        _           => $"{b / 1024.0:0} KB"
    };

    private static string Eta(long left, double bps)
    {
        // At 1 B/s or slower no estimate is shown. Example: 3 GB left at 10 MB/s is about 307 s,
        // shown as "5 min left".
        if (bps <= 1) return "";
        var t = TimeSpan.FromSeconds(left / bps);
        return t.TotalHours >= 1 ? $"{(int)t.TotalHours} h {t.Minutes} min left"
             : t.TotalMinutes >= 1 ? $"{(int)t.TotalMinutes} min left"
             : "less than a minute";
    }

    /// <summary>
    /// Cancels the current or last run's token only. A later run uses a new one.
    /// </summary>
    public void Cancel() => _cts.Cancel();

    /// <summary>
    /// A canned state for the design review build: no network, no disk,
    /// just the known versions and four news items, so every stage and
    /// the populated news column can be screenshotted against the mocks.
    /// </summary>
    public void FillPreview(Stage s)
    {
        Stage = s;
        Status = s == Stage.Downloading ? "Downloading update 1.0.3" : "Ready";
        Detail = s == Stage.Downloading ? "1.24 GB / 3.80 GB   ·   18.4 MB/s   ·   2 min left" : "";
        PhaseProgress = s == Stage.Downloading ? 0.33 : 1;
        TotalProgress = s == Stage.Downloading ? 0.41 : 1;
        VersionText = "Game 1.0.3  ·  Launcher 1.0.0";
        ServerOnline = true;
        PlayersText = "128 online";
        // Cards are added without clearing, so this is meant for a model whose news list is still
        // empty.
        News.Add(new NewsCard("Season 21 Episode 3 is live",
            "16 Nov 2026", "Announcement", "New maps, new wings and the Infernal Seal launcher.", ""));
        News.Add(new NewsCard("Castle Siege this Saturday",
            "14 Nov 2026", "Event", "Register your guild before Friday midnight.", ""));
        News.Add(new NewsCard("Maintenance: Tuesday 06:00",
            "12 Nov 2026", "Maintenance", "About one hour.", ""));
        News.Add(new NewsCard("What already works in game",
            "10 Nov 2026", "Development", "A fourth card, so the preview shows a full news column.", ""));
    }
}
