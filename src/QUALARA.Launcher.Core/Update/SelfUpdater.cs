using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices;
using QUALARA.Launcher.Core.IO;
using QUALARA.Launcher.Core.Net;
using QUALARA.Launcher.Core.Protocol;

namespace QUALARA.Launcher.Core.Update;

/// <summary>
/// Replaces this executable with the launcher the server ships.  The running
/// image is renamed aside, the new one moved into its place, and the launcher
/// is restarted.
/// </summary>
public static class SelfUpdater
{
    public const string RelaunchArg = "--updated-from";
    private const string RejectedFile = "launcher-rejected.txt";

    /// <summary>A legacy single-file publish of exactly this assembly.</summary>
    public static bool IsLegacyBuild => true;

    /// <summary>
    /// On Linux the channel's linux launcher; elsewhere <see cref="TargetFor"/>
    /// picks the current or the legacy build.
    /// </summary>
    public static LauncherRef? Target(ChannelPointer p) => Platform.IsLinux
        ? p.LauncherLinux
        : TargetFor(p, IsLegacyBuild, OperatingSystem.IsWindowsVersionAtLeast(10) && !LegacyHost.PretendOldWindows);

    /// <summary>
    /// A non-legacy build always gets Launcher; the legacy build gets it only on Windows 10 or
    /// later, otherwise LauncherLegacy.
    /// </summary>
    public static LauncherRef? TargetFor(
        ChannelPointer p, bool legacyBuild, bool windows10OrLater)
        => !legacyBuild || windows10OrLater ? p.Launcher : p.LauncherLegacy;


    /// <summary>Only when it is strictly newer than this build (not equal, not older).</summary>
    public static bool IsNewer(LauncherRef? r, Version current) =>
        r != null && Version.TryParse(r.Version, out var v) && v > current;

    /// <summary>The manifest's floor says the installed launcher cannot run this server any more.</summary>
    public static bool MustUpdate(ChannelPointer p, Version current)
        => p.MinLauncher is { } min && Version.TryParse(min, out var v) && current < v;

    /// <summary>
    /// The exe in place already is what the server ships — re-running the
    /// downloaded copy would otherwise update-loop forever.
    /// </summary>
    public static bool AlreadyRunning(LauncherRef r, string exePath)
    {
        // A missing or unreadable file counts as different, so the update goes ahead rather than
        // being skipped.
        try
        {
            // A size mismatch settles it without hashing the whole file.
            if (new FileInfo(exePath).Length != r.Size) return false;
            using var s = FileHash.OpenSequential(exePath);
            // The comparison is ordinal, so the manifest hash is lowercased first.
            return FileHash.Sha256(s) == r.Sha256.ToLowerInvariant();
        }
        catch { return false; }
    }

    /// <summary>
    /// Can the running dir take a file today? Probed before any download so a
    /// read-only install is reported up front instead of after the download.
    /// </summary>
    public static bool CanReplace(string exePath)
    {
        string probe = Path.Combine(Path.GetDirectoryName(exePath)!,
            $".qualara-write-test-{Environment.ProcessId}");
        // DeleteOnClose removes the probe on dispose, so a successful probe leaves nothing behind.
        try { using var _ = File.Create(probe, 1, FileOptions.DeleteOnClose); return true; }
        catch { return false; }
    }

    /// <summary>
    /// Downloads the launcher the server ships and swaps it in.  Throws on any
    /// failure, leaving exePath untouched.
    /// </summary>
    public static async Task<SwapResult> StageAndSwapAsync(
        ObjectDownloader dl, LauncherRef r, string exePath,
        Action<long> onBytes, CancellationToken ct)
    {
        string staged = await dl.FetchAsync(
            new ObjectRef(r.Sha256, r.Enc, r.Size, r.Stored), onBytes, ct).ConfigureAwait(false);
        return Swap(staged, exePath);
    }

    /// <summary>Puts the staged bytes where exePath is; the running copy survives as exePath.old.</summary>
    /// <remarks>
    /// The ordering is what keeps this recoverable: <b>rename the running image
    /// aside first</b> (you can always rename a running exe), then move the
    /// download in.  A failure at any later point puts the preserved original back.
    /// </remarks>
    internal static SwapResult Swap(string stagedExe, string exePath)
    {
        // Everything that can fail happens BEFORE the original is moved: the
        // download is copied beside it, and an existing .old is cleared so a
        // second update does not fail on a leftover from the first.  If that
        // .old cannot be removed, a pid-suffixed name is used instead.
        string incoming = exePath + ".new";
        // Copied, not moved, so a failed copy leaves the download intact; .new sits in the exe's
        // directory, so the later move is a rename there.
        SafeFs.CopyReplace(stagedExe, incoming);
        string old = exePath + ".old";
        if (File.Exists(old))
        {
            // A pid-suffixed .old still ends in ".old", so DeleteLeftovers removes it later.
            try { SafeFs.DeleteIfExists(old); }
            catch { old = exePath + $".{Environment.ProcessId}.old"; }
        }
        Platform.MakeExecutable(incoming);   // a Linux download without execute bits would swap a launcher that cannot start
        // The original stays in its directory (.old), not in TEMP; the
        // leftover is removed on the next start.
        SafeFs.Retry(() =>
        {
            // If this rename fails for good, nothing has been moved yet and exePath is untouched.
            File.Move(exePath, old);
        });
        // From here until the move succeeds, exePath does not exist, so a failure must put the
        // original back.
        try { SafeFs.MoveReplace(incoming, exePath); }
        catch
        {
            // Undo the move: the new image is in the way and the .old holds the launcher.
            try { File.Move(old, exePath); }
            catch (Exception e) { Log.Error("self-update rollback failed", e); }
            // .new is removed only after the rollback attempt, and the original exception is
            // rethrown.
            try { File.Delete(incoming); } catch { }
            throw;
        }
        // The staged download is deleted only on success; a failed swap keeps it.
        try { File.Delete(stagedExe); } catch { }
        Log.Info("launcher swapped; old image kept at " + Path.GetFileName(old) + " until exit");
        return new(exePath, old);
    }

    /// <summary>Restores the kept original when the new launcher cannot be run at all.</summary>
    public static void Undo(SwapResult s)
    {
        try
        {
            // The new image is moved aside as .failed rather than deleted; DeleteLeftovers removes
            // it later.
            if (File.Exists(s.Exe)) SafeFs.MoveReplace(s.Exe, s.Exe + ".failed");
            File.Move(s.Old, s.Exe);
            Log.Warn("self-update undone: the previous launcher is back in place");
        }
        catch (Exception e) { Log.Error("self-update undo failed", e); }
    }

    /// <summary>
    /// Starts the (already swapped) launcher and returns without waiting.
    /// <paramref name="extraArgs"/> are passed through so the successor is the
    /// same program the user asked to start.
    /// </summary>
    public static Process Relaunch(string exePath, IEnumerable<string>? extraArgs = null)
    {
        var psi = new ProcessStartInfo(exePath) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exePath)! };
        // The flag and this pid let the successor find the started signal and wait for this
        // process to exit.
        psi.ArgumentList.Add(RelaunchArg);
        psi.ArgumentList.Add(Environment.ProcessId.ToString());
        foreach (string a in extraArgs ?? Array.Empty<string>()) psi.ArgumentList.Add(a);
        return Process.Start(psi) ?? throw new InvalidOperationException(exePath + " did not start");
    }

    // The named event the successor sets once it has started (Windows).
    private static string StartedEventName(int pid) => $@"Local\MUInternationalLauncher-started-{pid}";

    /// <summary>The non-Windows analogue: a file the successor writes "1" into.</summary>
    private static string StartedFile(int pid) => Path.Combine(Platform.RuntimeDir, $"qualara-launcher-started-{pid}");

    public static StartedSignal CreateStartedEvent() => new(Environment.ProcessId);

    public sealed class StartedSignal : IDisposable
    {
        private readonly EventWaitHandle? _event;
        private readonly string? _file;
        internal StartedSignal(int pid)
        {
            if (OperatingSystem.IsWindows())
            {
                // ManualReset keeps the event set once signalled, so every later poll sees it.
                _event = new EventWaitHandle(false, EventResetMode.ManualReset, StartedEventName(pid));
                return;
            }
            _file = StartedFile(pid);
            // Starting at "0" means the file's existence tells the successor someone is watching;
            // only "1" counts as started.
            File.WriteAllText(_file, "0");
        }

        /// <summary>Polled, not waited on.</summary>
        public bool IsSet
        {
            get
            {
                // A zero timeout checks the state without blocking.
                if (_event is not null) return _event.WaitOne(0);
                try { return File.ReadAllText(_file!).Trim() == "1"; }
                catch { return false; }
            }
        }

        public void Dispose()
        {
            _event?.Dispose();
            // Deleting the file stops a late successor from writing into it, since ReportStarted
            // checks that it exists.
            if (_file is not null) { try { File.Delete(_file); } catch { } }
        }
    }

    public static async Task<bool> AwaitStartedAsync(
        StartedSignal started, Func<bool> successorExited, TimeSpan timeout,
        CancellationToken ct = default)
    {
        var sw = Stopwatch.StartNew();
        while (sw.Elapsed < timeout)
        {
            if (started.IsSet) return true;
            // A successor that exits without signalling ends the wait early instead of running out
            // the timeout.
            if (successorExited()) break;
            // Cancellation surfaces as an exception from the delay, not as a false result.
            await Task.Delay(100, ct).ConfigureAwait(false);
        }
        // A final check catches a signal set during the last delay or just before the successor
        // exited.
        return started.IsSet;
    }

    /// <summary>
    /// Called by the launcher once it is running after an update.
    /// No-op when it was launched by a user.
    /// </summary>
    public static void ReportStarted(string[] args)
    {
        int? prev = UpdatedFrom(args);
        if (prev is not { } pid) return;
        try
        {
            if (!OperatingSystem.IsWindows())
            {
                // Only written when the parent created it and is still watching.
                string f = StartedFile(pid);
                if (File.Exists(f)) File.WriteAllText(f, "1");
                return;
            }
            // If the parent has closed its handle, the event no longer exists and nothing is set.
            if (EventWaitHandle.TryOpenExisting(StartedEventName(pid), out var e)) using (e) e.Set();
        }
        catch (Exception e) { Log.Warn("report started: " + e.Message); }
    }

    public static readonly TimeSpan ProbationTimeout = TimeSpan.FromSeconds(90);

    /// <param name="Exe">The launcher to run now.</param>
    /// <param name="Old">The image to put back if it cannot start — always next to Exe, never a temp path.</param>
    public sealed record SwapResult(string Exe, string Old);

    /// <summary>The pid this process was relaunched by, or null on a user start.</summary>
    public static int? UpdatedFrom(string[] args)
    {
        int i = Array.IndexOf(args, RelaunchArg);
        // The flag must be followed by a numeric pid; a trailing or non-numeric value reads as a
        // user start.
        return i >= 0 && i + 1 < args.Length && int.TryParse(args[i + 1], out int p) ? p : null;
    }

    /// <summary>
    /// A server that keeps sending this build must not put the user back through a
    /// download and a restart on every launch: the launcher is offered once.
    /// </summary>
    public static void Reject(string metaDir, string sha256)
    {
        // Only one rejected hash is kept; a new rejection overwrites the previous one.
        try { Directory.CreateDirectory(metaDir); File.WriteAllText(Path.Combine(metaDir, RejectedFile), sha256.ToLowerInvariant()); }
        catch (Exception e) { Log.Warn("reject launcher: " + e.Message); }
    }

    public static bool WasRejected(string metaDir, string sha256)
    {
        try { return File.ReadAllText(Path.Combine(metaDir, RejectedFile)).Trim() == sha256.ToLowerInvariant(); }
        catch { return false; }
    }

    /// <summary>
    /// Removes the leftovers a previous run left next to the exe.  Called where
    /// Relaunch is NOT used.  Files a live instance is holding are skipped.
    /// </summary>
    public static void CleanupAfterUpdate(string[] args, string exePath)
    {
        // After a relaunch the previous process may still hold .old, so FinishAfterUpdateAsync
        // does the cleanup instead.
        if (UpdatedFrom(args) is null) DeleteLeftovers(exePath);
    }

    public static async Task FinishAfterUpdateAsync(string[] args, string exePath)
    {
        if (UpdatedFrom(args) is not { } pid) return;
        // The wait is capped at two minutes.
        try { using var p = Process.GetProcessById(pid); using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(2)); await p.WaitForExitAsync(cts.Token).ConfigureAwait(false); }
        catch (ArgumentException) { }                                // already gone
        catch (OperationCanceledException) { return; }               // still alive after 2 min: keep the leftover
        catch (Exception e) { Log.Warn("wait for previous launcher: " + e.Message); }
        DeleteLeftovers(exePath);
    }

    /// <summary>
    /// Removes the leftovers next to the exe.  Any handle still open keeps its
    /// file; it goes on the next run.
    /// </summary>
    private static void DeleteLeftovers(string exePath)
    {
        // The "name.*" pattern is broad; the suffix checks below limit which matches are deleted.
        string dir = Path.GetDirectoryName(exePath)!, name = Path.GetFileName(exePath);
        // Leftovers only, spelled in full: .old, .new, .failed and the download staging suffix.
        try { foreach (var f in Directory.EnumerateFiles(dir, name + ".*"))
            if (f.EndsWith(".old", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".new", StringComparison.OrdinalIgnoreCase)
                || f.EndsWith(".failed", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".qualara-tmp", StringComparison.OrdinalIgnoreCase))
                { try { File.Delete(f); } catch { /* locked: the next run */ } } }
        catch (Exception e) { Log.Warn("launcher leftovers: " + e.Message); }
    }
}
