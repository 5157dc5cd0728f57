using System.Security.Cryptography;

namespace QUALARA.Launcher.Core.Protocol;

/// <summary>
/// ECDSA signature over a manifest file's raw bytes.
/// </summary>
public static class Signing
{
    /// <summary>Verify a detached signature against a PEM-encoded public key.</summary>
    public static bool Verify(ReadOnlySpan<byte> data, string signatureBase64, string publicKeyPem)
    {
        byte[] sig;
        // Trim lets a signature read from a file carry a trailing newline. Malformed base64 gives
        // false instead of an exception.
        try { sig = Convert.FromBase64String(signatureBase64.Trim()); }
        catch (FormatException) { return false; }

        using var ecdsa = ECDsa.Create();
        // An unreadable key throws here instead of returning false.
        ecdsa.ImportFromPem(publicKeyPem.AsSpan());
        // The signature must use the fixed r-then-s layout; for a P-256 key that is 64 bytes, 32
        // each. A DER-encoded signature fails.
        return ecdsa.VerifyData(
            data,
            sig,
            HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    }

    /// <summary>Sign bytes with a PEM private key.</summary>
    public static string Sign(ReadOnlySpan<byte> data, string privateKeyPem)
    {
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(privateKeyPem.AsSpan());
        // The hash and signature format must match Verify, or every signature fails.
        var sig = ecdsa.SignData(data.ToArray(), HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return Convert.ToBase64String(sig);
    }

    /// <summary>
    /// Generate a fresh P-256 keypair, returning (privatePem, publicPem).
    /// </summary>
    public static (string PrivatePem, string PublicPem) CreateKeyPair()
    {
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // These PKCS#8 and SubjectPublicKeyInfo PEM labels are read by ImportFromPem, so the pair
        // works directly with Sign and Verify.
        var priv = new string(PemEncoding.Write("PRIVATE KEY", ecdsa.ExportPkcs8PrivateKey()));
        var pub = new string(PemEncoding.Write("PUBLIC KEY", ecdsa.ExportSubjectPublicKeyInfo()));
        return (priv, pub);
    }
}
