using System.Net;
using System.Net.Http.Headers;

namespace QUALARA.Launcher.Core.Net;

public static class Http
{
    /// <summary>
    /// Each call builds a new handler with its own connection pool, up to 8 connections per server,
    /// so requests share connections only through the same client.
    /// </summary>
    public static HttpClient Create(string userAgent)
    {
        // DecompressionMethods.None is deliberate: Brotli objects are decoded
        // in ObjectDownloader, and letting the framework also auto-decompress
        // would double-handle them.
        var handler = new SocketsHttpHandler
        {
            AutomaticDecompression = DecompressionMethods.None,
            ConnectTimeout = TimeSpan.FromSeconds(15),
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            MaxConnectionsPerServer = 8,
            EnableMultipleHttp2Connections = true,
        };
        // This has to run before the first request, because SocketsHttpHandler refuses property
        // changes once it has sent one.
        LegacyTls.Apply(handler);

        // No default timeout: object downloads can legitimately take many
        // minutes on a slow link. Per-request CancellationToken is still
        // honoured, which is what actually stops a cancel.
        var client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        // ParseAdd throws FormatException if the user agent is not valid header syntax.
        client.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent);
        // An object's bytes are checked against its hash, so a middlebox must
        // not re-encode the body.
        client.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoTransform = true };
        return client;
    }
}
