using QUALARA.Launcher.Core.Protocol;

namespace QUALARA.Launcher.Core.Net;

/// <summary>A file as referenced by the object store. All of its hash/size fields come from
/// the same <c>ManifestFile</c> (hash the plaintext, compress, then encrypt), but they
/// travel together often enough — every diff/verify/extract — to be worth a value of their own.</summary>
public sealed record ObjectRef(string Sha256, string Enc, long Size, long Stored)
{
    /// <summary>
    /// Sha256 and Size describe the plaintext; Stored is the byte count on the wire.
    /// </summary>
    public static ObjectRef Of(ManifestFile f) => new(f.Sha256, f.Enc, f.Size, f.Stored);
}
