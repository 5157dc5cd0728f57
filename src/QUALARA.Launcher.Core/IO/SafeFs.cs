using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace QUALARA.Launcher.Core.IO;

public static class SafeFs
{
    // Winlator's FUSE layer (service/core/FileService.cpp) translates Wine opens into host opens
    // one-to-one — an A/V scanner's short-lived read lock on our TEMP file turns Wine's open into a
    // sharing violation, and the win is a retry, not rearchitecting the write path.
    static readonly int[] RetryDelaysMs = [50, 100, 250, 500, 1000, 2000, 3000, 5000];

    /// <summary>
    /// After the first try, up to eight retries sleep 11.9 s in all (50+100+…+5000 ms). The ninth
    /// failure, or any non-transient one, propagates.
    /// </summary>
    public static void Retry(Action op)
    {
        for (int attempt = 0; ; attempt++)
        {
            try { op(); return; }
            catch (Exception e) when (attempt < RetryDelaysMs.Length && IsTransient(e))
            {
                // Thread.Sleep blocks the calling thread, including when it is reached from async
                // code.
                Thread.Sleep(RetryDelaysMs[attempt]);
            }
        }
    }

    // A scanner's lock can surface as access denied as well as a sharing violation, so both are retried.
    static bool IsTransient(Exception e) => e switch
    {
        UnauthorizedAccessException => true,
        IOException io => e is not (FileNotFoundException or DirectoryNotFoundException or PathTooLongException) && !IsDiskFull(io),
        _ => false
    };

    /// <summary>Disk full. It is permanent, so it is never retried.</summary>
    public static bool IsDiskFull(IOException e)
    {
        // Only the low 16 bits of HResult hold the Win32 code, so the facility bits are masked off
        // first.
        int code = e.HResult & 0xFFFF;  // ERROR_DISK_FULL = 112, ERROR_HANDLE_DISK_FULL = 39
        return code == 112 || code == 39;
    }

    /// <summary>Same-filesystem rename over the target, clearing a read-only attribute on the
    /// displaced file first.</summary>
    public static void MoveReplace(string from, string to)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(to)!);
        Retry(() =>
        {
            // Runs inside the retry, so the attribute is cleared again on every attempt.
            if (File.Exists(to)) File.SetAttributes(to, FileAttributes.Normal);
            File.Move(from, to, overwrite: true);
        });
    }

    public static void CopyReplace(string from, string to)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(to)!);
        string tmp = to + ".qualara-tmp";
        // Copying to a sibling temp name and renaming means `to` is never seen half-written. The
        // flush comes before the rename so the renamed file is already on disk.
        Retry(() => File.Copy(from, tmp, overwrite: true));
        FlushToDisk(tmp);
        MoveReplace(tmp, to);
    }

    public static void FlushToDisk(string path)
    {
        // Flushing to disk needs a writable handle. A buffer size of 1 disables FileStream
        // buffering.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read, 1);
        fs.Flush(true);
    }

    public static void DeleteIfExists(string path)
    {
        if (!File.Exists(path)) return;
        Retry(() =>
        {
            File.SetAttributes(path, FileAttributes.Normal);
            File.Delete(path);
        });
    }

    public static void WriteJsonAtomic<T>(string path, T value, JsonTypeInfo<T> info)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string tmp = path + ".tmp";
        // WriteThrough plus the rename: a reader sees either the old file or the complete new one.
        using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            JsonSerializer.Serialize(fs, value, info);
        MoveReplace(tmp, path);
    }

    public static T? ReadJson<T>(string path, JsonTypeInfo<T> info) where T : class
    {
        try
        {
            // A missing file and a malformed or unreadable one both return null. Exceptions
            // outside JsonException and IOException, such as UnauthorizedAccessException,
            // propagate.
            if (!File.Exists(path)) return null;
            using var fs = File.OpenRead(path);
            return JsonSerializer.Deserialize(fs, info);
        }
        catch (Exception e) when (e is JsonException or IOException)
        {
            Log.Warn($"unreadable {Path.GetFileName(path)}: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// <para><b>Path containment is security, not tidiness.</b> A server-supplied path like
    /// <c>../../../AppData/Roaming/Microsoft/Windows/Start Menu/Programs/Startup/x.exe</c> would make a
    /// valid launcher into a persistence dropper. Manifest paths are untrusted.</para>
    /// <para>Every component is rejected on substance — empty, dot segments, colon (ADS and
    /// drive), and the two components Windows silently strips — and the resolved path is checked against
    /// the root separately, so a form this list missed still cannot escape.</para>
    /// </summary>
    public static string ResolveUnder(string root, string relative)
    {
        // The colon check rejects drive-qualified and alternate-stream forms; a leading separator
        // means a rooted path.
        if (string.IsNullOrWhiteSpace(relative) || relative.Contains(':') || relative.StartsWith('/') || relative.StartsWith('\\'))
            throw new InvalidDataException($"illegal path '{relative}'");
        foreach (string c in relative.Split('/', '\\'))
        {
            // Empty components also reject doubled separators such as "a//b" and a trailing
            // separator.
            if (c.Length == 0 || c == "." || c == ".." || c.EndsWith(' ') || c.EndsWith('.'))
                throw new InvalidDataException($"illegal path '{relative}'");
        }
        string full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        // Exactly one trailing separator is put on the root, so root "C:\game" does not accept
        // "C:\gamefiles\x".
        string rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // The comparison ignores case on every platform.
        if (!full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"path escapes root '{relative}'");
        return full;
    }

    public static long FreeBytes(string path)
    {
        // If free space cannot be read, it reports long.MaxValue, so a space check passes rather
        // than blocking.
        try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))!).AvailableFreeSpace; }
        catch { return long.MaxValue; }
    }
}
