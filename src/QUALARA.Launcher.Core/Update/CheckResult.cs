/*
 * Holds one update check's outcome and derives whether anything must change and how many bytes
 * must be downloaded.
 */
using QUALARA.Launcher.Core.IO;
using QUALARA.Launcher.Core.Net;
using QUALARA.Launcher.Core.Protocol;

namespace QUALARA.Launcher.Core.Update;

public sealed record CheckResult(
    ChannelPointer Pointer, Manifest Manifest, string ManifestSha256,
    VerifyResult Verify, List<string> Obsolete)
{
    public bool UpToDate => Verify.Missing.Count == 0 && Obsolete.Count == 0;
    /// <summary>
    /// Missing files with the same Sha256 count once, at the first one's Stored size, since one
    /// download covers them all.
    /// </summary>
    public long DownloadBytes => Verify.Missing.GroupBy(f => f.Sha256).Sum(g => g.First().Stored);
}
