using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using QUALARA.Launcher.Core.IO;
using QUALARA.Launcher.Core.Net;
using QUALARA.Launcher.Core.Protocol;

namespace QUALARA.Launcher.Core.Update;

public sealed class UpdateEngine {
    private LauncherConfig _config;
    private InstallLayout _layout;
    private HttpClient _http;
    private readonly MirrorSet _mirrors;
    private ChannelClient? _channelClient;
    private ChannelClient Channel => _channelClient ??= new ChannelClient(_http, _config, _mirrors);
    private static readonly long ReportInterval = Stopwatch.Frequency / 10; // 100ms
    private long _lastReportTicks;
    private UpdatePhase _lastPhase;
    public UpdateEngine(LauncherConfig cfg, InstallLayout layout, HttpClient http) { _config = cfg; _layout = layout; _http = http; _mirrors = new MirrorSet(_config.Mirrors); }
    /// <summary>Throttled at the source so callers — and anything they forward to, like IPC
    /// pipe writes or render loops — see at most 10 events/second regardless of hashing
    /// speed. Phase transitions and completion always pass through.</summary>
    public event Action<UpdateProgress>? Progress;
    public InstallState LoadState() => SafeFs.ReadJson(_layout.State, ProtocolJson.Default.InstallState) ?? new InstallState();
    public ObjectDownloader Downloader() => new(_http, _mirrors, _layout.Staging);
    public bool HasPendingApply => File.Exists(_layout.Journal);
    public async Task<ChannelPointer> FetchPointerAsync(CancellationToken ct) {
        Report(UpdatePhase.Checking);
        var state = LoadState();
        var c = await Channel.GetPointerAsync(state.LastSeq, ct).ConfigureAwait(false);
        if (c.Seq > state.LastSeq) { state.LastSeq = c.Seq; SafeFs.WriteJsonAtomic(_layout.State, state, ProtocolJson.Default.InstallState); }
        return c;
    }
    public async Task<CheckResult> CheckAsync(ChannelPointer p, VerifyMode mode, CancellationToken ct) {
        var game = Platform.Game(p, _config.Platform) ?? throw new UpdateException($"MU International for {_config.Platform} is not available yet. Please check the website for news.");
        var (manifest, msha) = await Channel.GetManifestAsync(game, ct).ConfigureAwait(false);
        var state = LoadState();
        // A leftover journal means a previous run stopped mid-swap. Replaying needs
        // the staged files intact, so finish that before deciding what's missing.
        var journal = SafeFs.ReadJson(_layout.Journal, ProtocolJson.Default.ApplyJournal);
        if (journal is not null) {
            Log.Warn($"resuming interrupted apply of {journal.Version}");
            EnsureGameClosed();
            Applier.Replay(_layout, journal, Downloader().StagedPath);
            SafeFs.DeleteIfExists(_layout.Journal);
            mode = VerifyMode.Full;
        }
        Report(UpdatePhase.Verifying, 0, 0);
        var sw = Stopwatch.StartNew();
        var verify = await Verifier.RunAsync(_layout.Game, manifest, state, mode, (d, t) => Report(UpdatePhase.Verifying, d, t), ct).ConfigureAwait(false);
        Log.Info($"verify {mode}: {manifest.Files.Count} files, {verify.Missing.Count} to fetch, hashed {verify.BytesHashed / 1048576} MB in {sw.Elapsed.TotalSeconds:0.0}s");
        // Carry forward stamps for files the manifest doesn't list (user savefiles) so
        // the next Stamps-mode check costs nothing for them.
        var listed = new HashSet<string>(manifest.Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
        var unlisted = state.Files.Where(kv => !listed.Contains(kv.Key)).ToList();
        state.Files = verify.Good;
        foreach (var kv in unlisted) state.Files[kv.Key] = kv.Value;
        var result = new CheckResult(p, manifest, msha, verify, unlisted.Select(kv => kv.Key).ToList());
        if (result.UpToDate) { state.Version = manifest.Version; state.ManifestSha256 = msha; Platform.EnsureExecutable(_layout.Game, manifest); }
        SafeFs.WriteJsonAtomic(_layout.State, state, ProtocolJson.Default.InstallState);
        return result;
    }
    public async Task UpdateAsync(CheckResult check, CancellationToken ct) {
        var state = LoadState();
        // One download per distinct object, not per listed file: the same object can
        // back many paths, and fetching it once per path would waste bandwidth.
        var needed = check.Verify.Missing.GroupBy(f => f.Sha256).Select(g => ObjectRef.Of(g.First())).ToList();
        var dl = Downloader();
        long total = needed.Sum(o => o.Stored);
        var pending = needed.Where(o => !dl.IsStaged(o.Sha256)).ToList();
        long required = pending.Sum(o => o.Size)
            + pending.OrderByDescending(o => o.Stored).Take(dl.Parallelism).Sum(o => o.Stored)   // in-flight .part files
            + (512L << 20);                                                                      // headroom: journal + move renames
        long free = SafeFs.FreeBytes(_layout.Root);
        if (free < required) throw new UpdateException($"Not enough disk space: {Gb(required)} needed, {Gb(free)} free on {Path.GetPathRoot(_layout.Root)}.");
        // The starting point counts verified partials (adopted, not refetched) so a
        // resumed download opens at its real position instead of sitting at 0 until
        // the staging pre-scan finishes hashing.
        long done = needed.Sum(o => dl.IsStaged(o.Sha256) ? o.Stored : Math.Min(o.Stored, dl.PartialBytes(o.Sha256)));
        var meter = new RateMeter();
        Report(UpdatePhase.Downloading, done, total);
        await dl.FetchAllAsync(needed, n => { var now = Interlocked.Add(ref done, n); meter.Add(n); Report(UpdatePhase.Downloading, now, total, meter.BytesPerSecond); }, ct: ct).ConfigureAwait(false);
        EnsureGameClosed();     // minutes may have passed; don't start the swap under a live game
        Report(UpdatePhase.Applying, 0, 1);
        var newPaths = new HashSet<string>(check.Manifest.Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
        var journal = new ApplyJournal {
            Version = check.Manifest.Version,
            ManifestSha256 = check.ManifestSha256,
            Moves = check.Verify.Missing.Select(f => new JournalMove { Sha256 = f.Sha256, Path = f.Path }).ToList(),
            Deletes = check.Obsolete.Where(p => !newPaths.Contains(p)).ToList(),
        };
        Applier.Apply(_layout, journal, dl.StagedPath, (s, t) => Report(UpdatePhase.Applying, s, t));
        // Record what we just wrote; everything else verified good in CheckAsync.
        foreach (var f in check.Verify.Missing) {
            var fi = new FileInfo(SafeFs.ResolveUnder(_layout.Game, f.Path));
            state.Files[f.Path] = new FileStamp { Size = fi.Length, MtimeTicks = fi.LastWriteTimeUtc.Ticks, Sha256 = f.Sha256 };
        }
        foreach (var path in journal.Deletes) state.Files.Remove(path);
        state.Version = check.Manifest.Version;
        state.ManifestSha256 = check.ManifestSha256;
        Applier.Finish(_layout, state);
        Platform.EnsureExecutable(_layout.Game, check.Manifest);
        CleanStaging();
        Log.Info($"updated to {check.Manifest.Version}: {journal.Moves.Count} files, {journal.Deletes.Count} removed");
        Report(UpdatePhase.Ready, 1, 1);
    }
    private void CleanStaging() { try { if (Directory.Exists(_layout.Staging)) Directory.Delete(_layout.Staging, recursive: true); } catch (Exception ex) { Log.Warn("staging cleanup: " + ex.Message); } }
    void EnsureGameClosed() { if (GameProcess.IsRunning(_layout.Game)) throw new UpdateException("Close the game before updating."); }
    void Report(UpdatePhase ph, long d = 0, long t = 0, double bps = 0) {
        var now = Stopwatch.GetTimestamp();
        bool transition = ph != _lastPhase || (t > 0 && d >= t);
        long last = Interlocked.Read(ref _lastReportTicks);
        if (!transition && now - last < ReportInterval) return;
        // Only the winner of a concurrent race fires; losers' samples are dropped.
        if (!transition && Interlocked.CompareExchange(ref _lastReportTicks, now, last) != last) return;
        Interlocked.Exchange(ref _lastReportTicks, now);
        _lastPhase = ph;
        Progress?.Invoke(new UpdateProgress(ph, d, t, bps));
    }
    static string Gb(long b) => $"{b / 1073741824.0:0.0} GB";
}
