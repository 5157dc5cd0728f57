/*
 * Fetches the launcher feed over HTTP, caches the parsed result as feed.json, and downloads HTTPS
 * news images into a cache named by a hash of their URL. Cached reads back the last saved feed for
 * use when no fresh copy exists. Caller cancellation is rethrown; timeouts and network, parse or
 * disk errors become null. The remaining classes are the JSON shape of the feed.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using QUALARA.Launcher.Core.IO;

namespace QUALARA.Launcher.Core.Feed;

/// <summary>feed.json is <em>testimony</em> and images are decoration — neither is input to the
/// download pipeline. Everything here is best-effort.</summary>
public sealed class FeedClient(HttpClient http, LauncherConfig cfg, string cacheDir)
{
    string CachePath => Path.Combine(cacheDir, "feed.json");
    string ImageDir => Path.Combine(cacheDir, "images");

    public LauncherFeed? Cached() => SafeFs.ReadJson(CachePath, FeedJson.Default.LauncherFeed);

    public async Task<LauncherFeed?> FetchAsync(CancellationToken ct)
    {
        try
        {
            // Linking means either the caller's token or the 10-second timer cancels the request.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(10));
            await using var s = await http.GetStreamAsync(cfg.FeedUrl, cts.Token).ConfigureAwait(false);
            var f = await JsonSerializer.DeserializeAsync(s, FeedJson.Default.LauncherFeed, cts.Token).ConfigureAwait(false);
            // A body of JSON null yields null here, so it never overwrites a good cached copy.
            if (f != null) SafeFs.WriteJsonAtomic(CachePath, f, FeedJson.Default.LauncherFeed);
            return f;
        }
        catch (Exception e) when (e is HttpRequestException or JsonException or OperationCanceledException or IOException)
        {
            // A timeout cancels only the linked source, leaving ct untouched, so timeouts are
            // logged and return null.
            if (ct.IsCancellationRequested) throw;   // a supersede is not "the feed is unreachable"
            Log.Warn($"feed: {e.Message}");
            return null;
        }
    }

    /// <summary>Cache images by URL hash. Returns the local path or null.</summary>
    public async Task<string?> ImageAsync(string url, CancellationToken ct)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttps) return null;
        // Extensions of one to five characters including the dot, such as ".png", are kept; a
        // missing or longer one becomes ".img".
        string ext = Path.GetExtension(u.AbsolutePath) is { Length: > 0 and <= 5 } x ? x : ".img";
        // The first 24 hex digits of the URL's SHA-256 name the file, so the same URL always maps
        // to the same cache entry.
        string path = Path.Combine(ImageDir, FileHash.Hex(SHA256.HashData(Encoding.UTF8.GetBytes(url))).Substring(0, 24) + ext);
        if (File.Exists(path)) return path;
        try
        {
            Directory.CreateDirectory(ImageDir);
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(15));
            var bytes = await http.GetByteArrayAsync(u, cts.Token).ConfigureAwait(false);
            // The 8 MiB cap is checked only after the whole body is in memory; oversize images are
            // never written.
            if (bytes.Length > 8 * 1024 * 1024) return null;
            // The rename makes the final path appear only once the bytes are fully written, which
            // keeps the File.Exists check above meaningful.
            await File.WriteAllBytesAsync(path + ".tmp", bytes, ct).ConfigureAwait(false);
            SafeFs.MoveReplace(path + ".tmp", path);
            return path;
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException or IOException)
        {
            if (ct.IsCancellationRequested) throw;   // a supersede caches nothing (see FetchAsync)
            return null;
        }
    }

}

public sealed class LauncherFeed
{
    public ServerStatus? Server { get; set; }
    public List<NewsItem> News { get; set; } = [];
    public FeedLinks Links { get; set; } = new();
}

public sealed class NewsItem
{
    public string Title { get; set; } = "";
    public string Date { get; set; } = "";
    public string Tag { get; set; } = "";
    public string Summary { get; set; } = "";
    public string Url { get; set; } = "";
    public string? Image { get; set; }   // HTTPS only, downloaded, hash-cached client-side
}

public sealed class FeedLinks
{
    public string? Website { get; set; }
    public string? Rankings { get; set; }
    public string? Register { get; set; }
    public string? Discord { get; set; }
}

public sealed class ServerStatus
{
    public bool Online { get; set; }
    public int? Players { get; set; }
}
