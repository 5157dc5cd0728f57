using System;

namespace QUALARA.Launcher.Core.Protocol;

/// <summary>A signed channel pointer: the pointer JSON and its signature.</summary>
public sealed class ChannelEnvelope
{
    public string Pointer { get; set; } = "";
    public string Sig { get; set; } = "";
}

/// <summary>
/// Wire format of a channel pointer — the JSON object the channel publishes.
/// <c>Schema</c> defaults to 1.
/// </summary>
public sealed class ChannelPointer
{
    public int Schema { get; set; } = 1;
    public string Channel { get; set; } = "";
    public long Seq { get; set; }
    /// <summary>
    /// Left at DateTimeOffset.MinValue when the JSON omits it.
    /// </summary>
    public DateTimeOffset IssuedAt { get; set; }
    /// <summary>
    /// Defaults to an empty GameRef, so a pointer without a game entry reads as empty strings and
    /// zero size, never null.
    /// </summary>
    public GameRef Game { get; set; } = new();
    public LauncherRef? Launcher { get; set; }
    /// <summary>The older launcher download asset.</summary>
    public LauncherRef? LauncherLegacy { get; set; }
    /// <summary>
    /// Unlike Game, this has no default and stays null when the channel publishes no Linux game
    /// build.
    /// </summary>
    public GameRef? GameLinux { get; set; }
    /// <summary>The Linux launcher's update package.</summary>
    public LauncherRef? LauncherLinux { get; set; }
    public string? MinLauncher { get; set; } // minimum launcher version
    public string? Notice { get; set; }
    public bool Maintenance { get; set; }
}

/// <summary>A game package the channel points at.</summary>
public sealed class GameRef
{
    public string Version { get; set; } = "";
    public string Manifest { get; set; } = "";
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
}

/// <summary>A launcher package the channel points at.</summary>
public sealed class LauncherRef
{
    public string Version { get; set; } = "";
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
    /// <summary>"raw" | "br".</summary>
    public string Enc { get; set; } = "raw";
    /// <summary>Compressed size when stored as <c>br</c>.</summary>
    public long Stored { get; set; }
}
