using System;
using System.Collections.Generic;

namespace QUALARA.Launcher.Core.Protocol;

/// <summary>
/// Wire format of a manifest — the list of files a game version consists of.
/// </summary>
public sealed class Manifest
{
    public int Schema { get; set; } = 1;
    public string Version { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; }
    public List<ManifestFile> Files { get; set; } = new();
    /// <summary>
    /// Used whenever a manifest omits the executable name.
    /// </summary>
    public string Exe { get; set; } = "MUOClient.exe";
}

public sealed class ManifestFile
{
    public string Path { get; set; } = "";
    public long Size { get; set; }
    /// <summary>
    /// Also forms the object key through ObjectKeys.For, so it needs at least two characters.
    /// </summary>
    public string Sha256 { get; set; } = "";
    /// <summary>"raw" | "br"; the stored object sits at
    /// <c>objects/&lt;sha&gt;[.br]</c>.</summary>
    public string Enc { get; set; } = "raw";
    /// <summary>Compressed size when stored as <c>br</c>.</summary>
    public long Stored { get; set; }
    /// <summary>Unix-mode +x flag.</summary>
    public bool? Exec { get; set; }
}
