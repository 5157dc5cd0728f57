using System.Buffers;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using QUALARA.Launcher.Core.IO;
using QUALARA.Launcher.Core.Protocol;

namespace QUALARA.Launcher.Core.Net;

public class UpdateException : Exception
{
    public UpdateException(string message, Exception? inner = null) : base(message, inner) { }
}

public sealed class ServerUnreachableException : UpdateException
{
    public ServerUnreachableException(Exception inner)
        : base("Cannot reach the update server. Check your internet connection.", inner) { }
}

/// <summary>
/// An ordered set of content base URLs, tried in rotation. Which member is tried
/// first rotates by attempt (Start + attempt), and Start follows whichever mirror
/// last worked, so later objects lead with a proven one.
/// </summary>
public sealed class MirrorSet
{
    private readonly IReadOnlyList<string> urls;
    /// <summary>
    /// An index into urls. Parallel fetches share one set, hence the Volatile reads and writes.
    /// </summary>
    private int _preferred;

    public MirrorSet(IReadOnlyList<string> urls)
    {
        // urls must be non-empty: For and RoundComplete take a modulo by Count.
        this.urls = urls;
    }

    public int Count => urls.Count;

    /// <summary>The member the next object should lead with. Read once at the start
    /// of a fetch so every attempt for it rotates from the same place.</summary>
    public int Start => Volatile.Read(ref _preferred);

    /// <summary>Which mirror attempt <paramref name="attempt"/> is on, counting from
    /// <paramref name="start"/>.</summary>
    public string For(int start, int attempt) => urls[(start + attempt) % urls.Count];

    /// <summary>True when the next attempt leads with a different mirror than this one
    /// did, ie. this one was the last of the round. Always true for a 1-member pool.</summary>
    public bool RoundComplete(int attempt) => (attempt + 1) % urls.Count == 0;

    /// <summary>A successful fetch from here sets the lead for everything after it.</summary>
    public void Worked(string mirror)
    {
        // Matches by string equality, with the first duplicate winning. An unknown mirror leaves
        // the lead unchanged.
        for (var i = 0; i < urls.Count; i++)
            if (urls[i] == mirror) { Volatile.Write(ref _preferred, i); return; }
    }
}

/// <summary>
/// A staged file is named by its plaintext SHA-256. Within this class, a file reaches that name
/// only after its hash matched.
/// </summary>
public sealed class ObjectDownloader
{
    private readonly HttpClient http;
    private readonly MirrorSet mirrors;
    private readonly string stagingDir;

    /// <summary>
    /// 256 KiB per read, rented per copy.
    /// </summary>
    private const int BufSize = 262144;

    public ObjectDownloader(HttpClient http, MirrorSet mirrors, string stagingDir)
    {
        this.http = http;
        this.mirrors = mirrors;
        this.stagingDir = stagingDir;
    }

    /// <summary>
    /// Per-body no-progress deadline, reset by every received chunk -- NOT a
    /// total-body time. A slow-but-moving server is legitimate on a big object.
    /// </summary>
    public TimeSpan StallTimeout { get; init; } = TimeSpan.FromSeconds(30);

    public int MaxAttempts { get; init; } = 6;
    public int Parallelism { get; init; } = 4;
    public TimeSpan BaseBackoff { get; init; } = TimeSpan.FromSeconds(1);

    public string StagedPath(string sha256) => Path.Combine(stagingDir, sha256);
    public bool IsStaged(string sha256) => File.Exists(StagedPath(sha256));

    /// <summary>How much of this object is already sitting in the staging dir as a
    /// .part file, i.e. was downloaded by a run that didn't finish. Zero when nothing
    /// was left partway through.</summary>
    public long PartialBytes(string sha256)
    {
        try
        {
            var p = new FileInfo(StagedPath(sha256) + ".part");
            return p.Exists ? p.Length : 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Parallel download + inline Brotli-decode + inline SHA-256, all staged into
    /// the staging directory. onBytes reports stored (wire) bytes as they arrive.
    /// </summary>
    public async Task FetchAllAsync(
        IReadOnlyCollection<ObjectRef> objects,
        Action<long> onBytes,
        Action<ObjectRef>? onDone = null,
        CancellationToken ct = default)
    {
        // Staged objects are filtered out before sorting, so they cost no request.
        Directory.CreateDirectory(stagingDir);
        // largest first, so the biggest object isn't the last one still downloading
        var pending = objects
            .Where(o => !IsStaged(o.Sha256))
            .OrderByDescending(o => o.Stored)
            .ToList();
        // Up to Parallelism objects run at once. The first failure cancels the others and is
        // rethrown from ForEachAsync.
        await Parallel.ForEachAsync(pending,
            new ParallelOptions { MaxDegreeOfParallelism = Parallelism, CancellationToken = ct },
            async (o, token) =>
            {
                await FetchAsync(o, onBytes, token).ConfigureAwait(false);
                // Called only for objects fetched in this call, possibly from several threads at
                // once.
                onDone?.Invoke(o);
            }).ConfigureAwait(false);
    }

    public async Task<string> FetchAsync(ObjectRef o, Action<long> onBytes, CancellationToken ct)
    {
        var final = StagedPath(o.Sha256);
        // Already staged by an earlier run: nothing to download.
        if (File.Exists(final)) return final;
        Directory.CreateDirectory(stagingDir);

        Exception? last = null;
        // Drawn once per object, not per attempt, so the attempts rotate through
        // the pool instead of retrying the same member.
        var start = mirrors.Start;
        // Worked example with two mirrors, six attempts and a 1 s base. Rounds end after the 2nd
        // and 4th attempts, waiting about 1 s and 2 s (±25%); nothing waits after the 6th.
        for (var attempt = 0; attempt < MaxAttempts; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            var mirror = mirrors.For(start, attempt);
            // The key depends only on the hash and encoding, so it is the same path on every
            // mirror.
            var key = ObjectKeys.For(o.Sha256, o.Enc);
            try
            {
                await DownloadOnceAsync(mirror + key, o, onBytes, ct).ConfigureAwait(false);
                // Only a fully verified download moves the lead.
                mirrors.Worked(mirror);
                return final;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (IOException ioe) when (SafeFs.IsDiskFull(ioe))
            {
                // not a mirror problem; retrying won't help
                throw new UpdateException("Not enough disk space.", ioe);
            }
            catch (Exception ex)
            {
                last = ex;
                Log.Warn($"object {o.Sha256[..12]} attempt {attempt + 1} via {new Uri(mirror).Host}: {ex.Message}");
            }
            // Back off once per round of the pool rather than once per attempt.
            if (attempt + 1 < MaxAttempts && mirrors.RoundComplete(attempt))
                await Task.Delay(Backoff(attempt / mirrors.Count), ct).ConfigureAwait(false);
        }
        // `last` is the most recent attempt's failure.
        throw new UpdateException($"Could not download a game file after {MaxAttempts} attempts.", last);
    }

    /// <summary>
    /// Doubling per round, capped at 30 s before a 75–125% jitter, so a delay can reach 37.5 s. For
    /// example, round 2 on a 1 s base is 4 s, landing between 3 and 5 s.
    /// </summary>
    private TimeSpan Backoff(int attempt)
        => TimeSpan.FromMilliseconds(Math.Min(30_000, BaseBackoff.TotalMilliseconds * (1 << attempt))
                                     * (0.75 + Random.Shared.NextDouble() * 0.5));

    private async Task<string> DownloadOnceAsync(string url, ObjectRef o, Action<long> onBytes, CancellationToken ct)
    {
        var part = StagedPath(o.Sha256) + ".part";
        // A .part left by an earlier attempt or run is where resuming starts.
        var have = File.Exists(part) ? new FileInfo(part).Length : 0L;
        // oversized only: right length but wrong bytes fails the post-hash and
        // is deleted whole -- the staged file's contract is "hashes clean".
        if (have > o.Stored) { File.Delete(part); onBytes(-have); have = 0; }

        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Any encoding other than "br" is taken as stored bytes equal to the plaintext.
        var raw = o.Enc != "br";

        // a zero-byte object needs no request; an empty .part is created and
        // finalised below like any other
        if (o.Stored == 0)
        {
            // File.Create truncates, so the .part is empty whatever was there.
            await using var _ = File.Create(part);
        }
        else if (have < o.Stored)
        {
            // a .part that already reached Stored skips the request and goes
            // straight to the checks below
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            // An open-ended range, e.g. have 1000 sends "bytes=1000-".
            if (have > 0) req.Headers.Range = new RangeHeaderValue(have, null);

            // The headers get their own deadline, separate from the body's stall
            // timeout. A cancellation of the caller's token still comes out as the
            // OperationCanceledException it was.
            HttpResponseMessage resp;
            using (var headers = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                headers.CancelAfter(StallTimeout);
                try
                {
                    resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, headers.Token)
                        .ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    // Becomes an IOException with a readable message, which the attempt loop
                    // retries like any other failure.
                    throw new IOException($"no answer for {StallTimeout.TotalSeconds:0}s");
                }
            }
            using (resp)
            {
                if (resp.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                {
                    // A 416 means the .part no longer lines up with the object. It is dropped with
                    // its progress, and the next attempt starts from zero.
                    File.Delete(part);
                    onBytes(-have);
                    throw new IOException("range not satisfiable; restarting");
                }
                resp.EnsureSuccessStatusCode();
                // A 200 to a ranged request carries the whole body, so progress is rolled back and
                // the file is recreated instead of appended.
                if (have > 0 && resp.StatusCode != HttpStatusCode.PartialContent)
                { onBytes(-have); have = 0; }   // server ignored Range, rewrite from 0

                await using var fs = new FileStream(part, have > 0 ? FileMode.Append : FileMode.Create,
                    FileAccess.Write, FileShare.None, 1, FileOptions.Asynchronous);
                await using var body = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                // The limit is the bytes still missing. A short body leaves the .part for the next
                // attempt to resume, and the size check below rejects it.
                await CopyWithStallAsync(body, fs, o.Stored - have, onBytes, ct).ConfigureAwait(false);
                await fs.FlushAsync(ct).ConfigureAwait(false);
                // The flush to disk makes the .part length after a crash match bytes actually
                // written.
                fs.Flush(flushToDisk: true);
            }
        }

        // check the bytes as fetched against the manifest's stored size
        if (new FileInfo(part).Length != o.Stored)
            throw new IOException($"size mismatch: got {new FileInfo(part).Length}, expected {o.Stored}");

        var final = StagedPath(o.Sha256);
        // Raw objects are hashed from disk and finalised by rename; Brotli objects
        // are hashed inline while they are decoded.
        if (raw)
        {
            // A hash mismatch deletes the .part outright. Its bytes are wrong, so resuming would
            // not help.
            if (await FileHash.Sha256Async(part, null, ct).ConfigureAwait(false) != o.Sha256)
            { Discard(part, onBytes); throw new IOException("hash mismatch"); }
            SafeFs.MoveReplace(part, final);
        }
        else
        {
            var tmp = final + ".tmp";
            // Disk full keeps the .part, which already passed the size check and can be decoded
            // once space is freed. Other IO or decode failures discard both files.
            try
            {
                await using (var fs = FileHash.OpenSequential(part))
                await using (var br = new BrotliStream(fs, CompressionMode.Decompress))
                await using (var dst = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1, FileOptions.Asynchronous))
                {
                    var buf = ArrayPool<byte>.Shared.Rent(BufSize);
                    try
                    {
                        long total = 0;
                        int n;
                        while ((n = await br.ReadAsync(buf.AsMemory(0, BufSize), ct).ConfigureAwait(false)) > 0)
                        {
                            hash.AppendData(buf, 0, n);
                            await dst.WriteAsync(buf.AsMemory(0, n), ct).ConfigureAwait(false);
                            total += n;
                            // Decoding stops once output passes Size, which bounds what a bad
                            // stream can write.
                            if (total > o.Size) throw new IOException("decoded size exceeds manifest");
                        }
                        if (total != o.Size) throw new IOException($"decoded size {total} != {o.Size}");
                        await dst.FlushAsync(ct).ConfigureAwait(false);
                        dst.Flush(flushToDisk: true);
                    }
                    finally { ArrayPool<byte>.Shared.Return(buf); }
                }
                // The hash covers the decoded bytes and is compared to the plaintext Sha256.
                if (FileHash.Hex(hash.GetHashAndReset()) != o.Sha256)
                    throw new IOException("hash mismatch");
            }
            catch (IOException ioe) when (SafeFs.IsDiskFull(ioe))
            { SafeFs.DeleteIfExists(tmp); throw; }
            catch (Exception ex) when (ex is IOException or InvalidDataException)
            { SafeFs.DeleteIfExists(tmp); Discard(part, onBytes); throw; }
            SafeFs.MoveReplace(tmp, final);
            // The .part is removed only after the final file is in place.
            SafeFs.DeleteIfExists(part);
        }
        return final;
    }

    private static void Discard(string part, Action<long> onBytes)
    {
        // Subtracting the bytes on disk keeps the reported progress total correct after a discard.
        var n = File.Exists(part) ? new FileInfo(part).Length : 0L;
        SafeFs.DeleteIfExists(part);
        onBytes(-n);
    }

    /// <summary>
    /// Copy with two ceilings on what the body is allowed to do. `limit` bounds it
    /// by length -- more bytes than the caller expected is the server's mistake
    /// and becomes a retry. StallTimeout bounds it by time, reset by every chunk
    /// that arrives (stall cut, not total cut).
    /// </summary>
    private async Task CopyWithStallAsync(Stream src, Stream dst, long limit, Action<long> onBytes, CancellationToken ct)
    {
        var buf = ArrayPool<byte>.Shared.Rent(BufSize);
        try
        {
            long copied = 0;
            while (true)
            {
                int n;
                // A new per-chunk linked CTS so each read gets its own stall deadline.
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    // The deadline applies per read. A body may take hours if every read returns
                    // within StallTimeout.
                    timeout.CancelAfter(StallTimeout);
                    try { n = await src.ReadAsync(buf.AsMemory(0, BufSize), timeout.Token).ConfigureAwait(false); }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                    { throw new IOException($"no data for {StallTimeout.TotalSeconds:0}s"); }
                }
                // End of the body. A short body is caught by the size check after the copy.
                if (n == 0) break;
                await dst.WriteAsync(buf.AsMemory(0, n), ct).ConfigureAwait(false);
                copied += n;
                onBytes(n);
                // Checked after the write, so up to one buffer beyond the limit can land in the
                // .part. The next attempt sees it oversized and deletes it.
                if (copied > limit) throw new IOException("server sent more than expected");
            }
        }
        finally { ArrayPool<byte>.Shared.Return(buf); }
    }
}
