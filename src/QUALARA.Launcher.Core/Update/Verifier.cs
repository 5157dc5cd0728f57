using System.Collections.Concurrent;
using QUALARA.Launcher.Core.IO;
using QUALARA.Launcher.Core.Protocol;

namespace QUALARA.Launcher.Core.Update;

/// <summary>Stamps trusts an unchanged size + mtime; Full rehashes everything. The view model
/// names them by what they are for: Normal, the check on every start, and Repair.</summary>
public enum VerifyMode { Stamps, Full, Normal = Stamps, Repair = Full }

/// <summary>What's wrong with the install, and which files are known-good.</summary>
public sealed record VerifyResult(List<ManifestFile> Missing, Dictionary<string, FileStamp> Good, long BytesHashed);

public static class Verifier {
    /// <summary><see cref="VerifyMode.Stamps"/> decides from size + mtime and trusts any recorded sha.
    /// Right for a check that runs every launch; <see cref="VerifyMode.Full"/> rehashes every
    /// listed file, e.g. after resuming an interrupted apply.</summary>
    public static async Task<VerifyResult> RunAsync(string gameDir, Manifest manifest, InstallState state, VerifyMode mode, Action<long, long>? progress, CancellationToken ct) {
        long done = 0, total = 0;
        var missing = new ConcurrentBag<ManifestFile>();
        var good = new ConcurrentDictionary<string, FileStamp>(StringComparer.OrdinalIgnoreCase);
        // Resolve paths up-front and serially: ResolveUnder throws for a manifest entry
        // that escapes the install root, and doing that here means the error surfaces
        // as a normal corrupt-manifest failure rather than inside a parallel task.
        var work = new List<(ManifestFile f, string path)>();
        foreach (var f in manifest.Files) {
            var path = SafeFs.ResolveUnder(gameDir, f.Path);
            var fi = new FileInfo(path);
            if (!fi.Exists || fi.Length != f.Size) { missing.Add(f); continue; }
            if (mode == VerifyMode.Stamps && state.Files.TryGetValue(f.Path, out var s) && s.Size == fi.Length
                && s.MtimeTicks == fi.LastWriteTimeUtc.Ticks
                && string.Equals(s.Sha256, f.Sha256, StringComparison.OrdinalIgnoreCase)) { good[f.Path] = s; continue; }
            work.Add((f, path));
        }
        total = work.Sum(t => t.f.Size);
        done = 0;
        progress?.Invoke(0, total);
        int dop = Math.Clamp(Environment.ProcessorCount / 2, 1, 4);
        await Parallel.ForEachAsync(work, new ParallelOptions { MaxDegreeOfParallelism = dop, CancellationToken = ct }, async (t, token) => {
            var before = new FileInfo(t.path);
            before.Refresh(); // size and mtime as they were before the hash, not read lazily after it
            string sha;
            try { sha = await FileHash.Sha256Async(t.path, n => progress?.Invoke(Interlocked.Add(ref done, n), total), token).ConfigureAwait(false); }
            catch (IOException ex) { Log.Warn("verify: cannot read " + t.f.Path + ": " + ex.Message); missing.Add(t.f); return; }
            if (sha == t.f.Sha256) good[t.f.Path] = new FileStamp { Size = before.Length, MtimeTicks = before.LastWriteTimeUtc.Ticks, Sha256 = sha };
            else missing.Add(t.f);
        }).ConfigureAwait(false);
        return new VerifyResult(missing.OrderBy(f => f.Path, StringComparer.Ordinal).ToList(), new(good, StringComparer.OrdinalIgnoreCase), total);
    }
}
