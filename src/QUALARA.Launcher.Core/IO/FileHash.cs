using System.Buffers;
using System.Security.Cryptography;

namespace QUALARA.Launcher.Core.IO;

public static class FileHash
{
    /// <summary>
    /// 1 MiB per read. The array is rented from the shared pool for each hash and returned
    /// afterwards.
    /// </summary>
    const int Buffer = 1024 * 1024;

    /// <summary>Streaming because game files reach 60MB and fallback filters can reach 100MB.</summary>
    public static async Task<string> Sha256Async(string path, Action<long>? progress = null, CancellationToken ct = default)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using var fs = OpenSequential(path);
        await HashStreamAsync(fs, hash, progress, ct).ConfigureAwait(false);
        return Hex(hash.GetHashAndReset());
    }

    /// <summary>The one hashing loop. Every path that hashes reads a real file — the receipt,
    /// a download, a startup audit — sequentially, so the kernel serves it from its read-ahead rather
    /// than racing the scanner for the platter.</summary>
    internal static async Task HashStreamAsync(Stream s, IncrementalHash hash, Action<long>? progress, CancellationToken ct)
    {
        var buf = ArrayPool<byte>.Shared.Rent(Buffer);
        try
        {
            int got;
            // Reads are capped at Buffer because Rent may hand back a larger array.
            while ((got = await s.ReadAsync(buf.AsMemory(0, Buffer), ct).ConfigureAwait(false)) > 0)
            {
                hash.AppendData(buf, 0, got);
                // progress gets each chunk's byte count, not a running total.
                progress?.Invoke(got);
            }
        }
        finally { ArrayPool<byte>.Shared.Return(buf); }
    }

    /// <summary>Sequential reading of files others are writing right now. On Windows,
    /// FileOptions.SequentialScan applies FILE_FLAG_SEQUENTIAL_SCAN (propagated across Wine's
    /// kernel32) and FileShare gets read+delete; on Linux CreateOpenHandle never calls
    /// posix_fadvise at all (SequentialScan is unmapped) and its DeleteOnClose branch is
    /// Windows-gated anyway, so every flag here is advisory.</summary>
    public static FileStream OpenSequential(string path) => new(path, new FileStreamOptions
    {
        Mode = FileMode.Open, Access = FileAccess.Read,
        Share = FileShare.Read | FileShare.Delete,
        Options = FileOptions.SequentialScan | FileOptions.Asynchronous,
        BufferSize = 0
    });

    /// <summary>Buffered one-shot for bytes already in memory (the V1->V2 migration hashes an
    /// in-memory array).</summary>
    public static string Sha256(ReadOnlySpan<byte> data) => Hex(SHA256.HashData(data));
    /// <summary>
    /// Hashes from the stream's current position to its end. The stream is neither rewound nor
    /// disposed.
    /// </summary>
    public static string Sha256(Stream s)
    {
        using var sha = SHA256.Create();
        return Hex(sha.ComputeHash(s));
    }
    /// <summary>
    /// Lowercase hex: 64 characters for SHA-256. Callers compare these strings ordinally, so the
    /// casing must stay fixed.
    /// </summary>
    public static string Hex(ReadOnlySpan<byte> bytes) => Convert.ToHexString(bytes).ToLowerInvariant();
}
