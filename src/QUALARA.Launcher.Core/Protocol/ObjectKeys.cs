namespace QUALARA.Launcher.Core.Protocol;

/// <summary>Object keys are the content hash prefixed by its first two hex chars.
/// Compressed objects carry the .br suffix; raw objects are the bare key.</summary>
public static class ObjectKeys
{
    /// <summary>
    /// Hash "ab12…" with "br" gives objects/ab/ab12….br; shorter hashes throw.
    /// </summary>
    public static string For(string sha256, string enc) =>
        $"objects/{sha256[..2]}/{sha256}{(enc == "br" ? ".br" : "")}";
}
