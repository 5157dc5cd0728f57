using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;
using System.Text;

namespace QUALARA.Launcher.Core.Net;

/// <summary>
/// TLS on Windows versions older than 10. When the platform cannot chain the server
/// certificate to a root it trusts, the chain is built again against a bundled copy of
/// ISRG Root X1 and accepted if that succeeds. Any other policy error is refused.
/// </summary>
public static class LegacyTls
{
    /// <summary>
    /// Bundled copy of the ISRG Root X1 certificate.
    /// </summary>
    internal static readonly X509Certificate2 IsrgRootX1 = new(
        Encoding.ASCII.GetBytes(IsrgRootX1Pem));

    private const string IsrgRootX1Pem =
        "-----BEGIN CERTIFICATE-----\r\n" +
        "MIIFazCCA1OgAwIBAgIRAIIQz7DSQONZRGPgu2OCiwAwDQYJKoZIhvcNAQELBQAwTzELMAkGA1UE\r\n" +
        "BhMCVVMxKTAnBgNVBAoTIEludGVybmV0IFNlY3VyaXR5IFJlc2VhcmNoIEdyb3VwMRUwEwYDVQQD\r\n" +
        "EwxJU1JHIFJvb3QgWDEwHhcNMTUwNjA0MTEwNDM4WhcNMzUwNjA0MTEwNDM4WjBPMQswCQYDVQQG\r\n" +
        "EwJVUzEpMCcGA1UEChMgSW50ZXJuZXQgU2VjdXJpdHkgUmVzZWFyY2ggR3JvdXAxFTATBgNVBAMT\r\n" +
        "DElTUkcgUm9vdCBYMTCCAiIwDQYJKoZIhvcNAQEBBQADggIPADCCAgoCggIBAK3oJHP0FDfzm54r\r\n" +
        "Vygch77ct984kIxuPOZXoHj3dcKi/vVqbvYATyjb3miGbESTtrFj/RQSa78f0uoxmyF+0TM8ukj1\r\n" +
        "3Xnfs7j/EvEhmkvBioZxaUpmZmyPfjxwv60pIgbz5MDmgK7iS4+3mX6UA5/TR5d8mUgjU+g4rk8K\r\n" +
        "b4Mu0UlXjIB0ttov0DiNewNwIRt18jA8+o+u3dpjq+sWT8KOEUt+zwvo/7V3LvSye0rgTBIlDHCN\r\n" +
        "Aymg4VMk7BPZ7hm/ELNKjD+Jo2FR3qyHB5T0Y3HsLuJvW5iB4YlcNHlsdu87kGJ55tukmi8mxdAQ\r\n" +
        "4Q7e2RCOFvu396j3x+UCB5iPNgiV5+I3lg02dZ77DnKxHZu8A/lJBdiB3QW0KtZB6awBdpUKD9jf\r\n" +
        "1b0SHzUvKBds0pjBqAlkd25HN7rOrFleaJ1/ctaJxQZBKT5ZPt0m9STJEadao0xAH0ahmbWnOlFu\r\n" +
        "hjuefXKnEgV4We0+UXgVCwOPjdAvBbI+e0ocS3MFEvzG6uBQE3xDk3SzynTnjh8BCNAw1FtxNrQH\r\n" +
        "usEwMFxIt4I7mKZ9YIqioymCzLq9gwQbooMDQaHWBfEbwrbwqHyGO0aoSCqI3Haadr8faqU9GY/r\r\n" +
        "OPNk3sgrDQoo//fb4hVC1CLQJ13hef4Y53CIrU7m2Ys6xt0nUW7/vGT1M0NPAgMBAAGjQjBAMA4G\r\n" +
        "A1UdDwEB/wQEAwIBBjAPBgNVHRMBAf8EBTADAQH/MB0GA1UdDgQWBBR5tFnme7bl5AFzgAiIyBpY\r\n" +
        "9umbbjANBgkqhkiG9w0BAQsFAAOCAgEAVR9YqbyyqFDQDLHYGmkgJykIrGF1XIpu+ILlaS/V9lZL\r\n" +
        "ubhzEFnTIZd+50xx+7LSYK05qAvqFyFWhfFQDlnrzuBZ6brJFe+GnY+EgPbk6ZGQ3BebYhtF8GaV\r\n" +
        "0nxvwuo77x/Py9auJ/GpsMiu/X1+mvoiBOv/2X/qkSsisRcOj/KKNFtY2PwByVS5uCbMiogziUwt\r\n" +
        "hDyC3+6WVwW6LLv3xLfHTjuCvjHIInNzktHCgKQ5ORAzI4JMPJ+GslWYHb4phowim57iaztXOoJw\r\n" +
        "TdwJx4nLCgdNbOhdjsnvzqvHu7UrTkXWStAmzOVyyghqpZXjFaH3pO3JLF+l+/+sKAIuvtd7u+Nx\r\n" +
        "e5AW0wdeRlN8NwdCjNPElpzVmbUq4JUagEiuTDkHzsxHpFKVK7q4+63SM1N95R1NbdWhscdCb+ZA\r\n" +
        "JzVcoyi3B43njTOQ5yOf+1CceWxG1bQVs5ZufpsMljq4Ui0/1lvh+wjChP4kqKOJ2qxq4RgqsahD\r\n" +
        "YVvTH9w7jXbyLeiNdd8XM2w9U/t7y0Ff/9yi0GE44Za4rF2LN9d11TPAmRGunUHBcnWEvgJBQl9n\r\n" +
        "JEiU0Zsnvgc/ubhPgXRR4Xq37Z0j4r7g1SgEEzwxA57demyPxgcYxn/eR44/KJ4EBs+lVDR3veyJ\r\n" +
        "m+kXQ99b21/+jh5Xos1AnX5iItreGCc=\r\n" +
        "-----END CERTIFICATE-----";

    /// <summary>
    /// Windows 10 and later keep the platform's TLS defaults and validation. Older Windows, or
    /// LegacyHost.PretendOldWindows, gets TLS 1.2 and the bundled-root check.
    /// </summary>
    public static void Apply(SocketsHttpHandler h)
    {
        if (OperatingSystem.IsWindowsVersionAtLeast(10)
            && !LegacyHost.PretendOldWindows)
        {
            return;
        }

        // Only TLS 1.2 is offered, with no fallback to older or newer versions.
        h.SslOptions.EnabledSslProtocols = SslProtocols.Tls12;
        h.SslOptions.RemoteCertificateValidationCallback = Validate;
    }

    /// <summary>
    /// 0 until the first warning. Interlocked keeps it to a single warning even when handshakes run
    /// concurrently.
    /// </summary>
    private static int _warned;

    /// <summary>
    /// A handshake with no policy errors is accepted. A chain error alone gets a rebuild against
    /// the bundled root. A name mismatch or a missing certificate is refused.
    /// </summary>
    internal static bool Validate(
        object sender,
        X509Certificate? cert,
        X509Chain? chain,
        SslPolicyErrors errors)
    {
        if (errors == SslPolicyErrors.None) return true;
        // The flags are compared exactly, so a chain error together with a name mismatch is
        // refused here.
        if (errors != SslPolicyErrors.RemoteCertificateChainErrors || cert is null) return false;

        try
        {
            // X509Chain.Build takes an X509Certificate2. Both objects are disposed when this
            // method returns.
            using var leaf = new X509Certificate2(cert);
            using var policy = new X509Chain();

            // CustomRootTrust ignores the machine's root store, so only IsrgRootX1 can anchor the
            // rebuilt chain.
            policy.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            policy.ChainPolicy.CustomTrustStore.Add(IsrgRootX1);
            // The rebuild does not check revocation status.
            policy.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;

            // anything the server gave us (intermediates, cross-signs) is offered
            // to the rebuilt chain as extra material
            if (chain is not null)
            {
                policy.ChainPolicy.ExtraStore.AddRange(chain.ChainPolicy.ExtraStore);
                foreach (var e in chain.ChainElements)
                    policy.ChainPolicy.ExtraStore.Add(e.Certificate);
            }

            // Build still enforces validity dates. An expired certificate in the chain gives
            // false, and the connection is refused.
            var ok = policy.Build(leaf);

            // warn once per process
            if (Interlocked.Exchange(ref _warned, 1) == 0)
                Log.Warn($"Windows does not trust the root of {leaf.Subject}; " +
                         (ok ? "accepted against the bundled ISRG Root X1"
                             : "not a chain to a bundled root either: refused") +
                         ". Windows Update's root certificate updates are probably off on this PC.");

            return ok;
        }
        catch (Exception ex)
        {
            // policy.Build() doesn't throw on a chain problem -- it returns false and
            // sets ChainStatus. What lands here is a certificate that can't be parsed
            // or a handle failure; refuse it.
            Log.Warn($"certificate re-check failed: {ex.Message}");
            return false;
        }
    }
}
