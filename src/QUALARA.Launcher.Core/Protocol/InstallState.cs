using System;
using System.Collections.Generic;

namespace QUALARA.Launcher.Core.Protocol;

/// <summary>The installer's local record of what's on disk — the installed
/// version and the size, timestamp and hash of each file.</summary>
public sealed class InstallState
{
    public int Schema { get; set; } = 1;
    public string? Version { get; set; }
    /// <summary>
    /// Keys ignore case, so paths differing only in case share one entry; assigning a new
    /// dictionary through the setter drops this comparer.
    /// </summary>
    public Dictionary<string, FileStamp> Files { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>SHA-256 of the last applied manifest.</summary>
    public string? ManifestSha256 { get; set; }
    /// <summary>
    /// Zero until a channel pointer has been recorded.
    /// </summary>
    public long LastSeq { get; set; }
}

public sealed class FileStamp
{
    public long Size { get; set; }
    /// <summary>The file's <c>LastWriteTimeUtc.Ticks</c> at the time its
    /// sha256 was recorded.</summary>
    public long MtimeTicks { get; set; }
    public string Sha256 { get; set; } = "";
}

/// <summary>The resume journal of an update being applied: the moves and
/// deletes still to perform.</summary>
public sealed class ApplyJournal
{
    public string Version { get; set; } = "";
    public string ManifestSha256 { get; set; } = "";
    public List<JournalMove> Moves { get; set; } = new();
    public List<string> Deletes { get; set; } = new();
}

/// <summary>
/// Names only the content hash and destination path; the source is found by hash.
/// </summary>
public sealed class JournalMove
{
    public string Sha256 { get; set; } = "";
    public string Path { get; set; } = "";
}
