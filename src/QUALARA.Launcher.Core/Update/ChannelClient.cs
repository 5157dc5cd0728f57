using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using QUALARA.Launcher.Core.IO;
using QUALARA.Launcher.Core.Net;
using QUALARA.Launcher.Core.Protocol;

namespace QUALARA.Launcher.Core.Update;

/// <summary>
/// Fetches release metadata from the mirrors. A pointer is signed and checked against the configured
/// public key, and a manifest is only accepted if its SHA-256 matches the one the pointer names. A
/// manipulated download changes either the signed bytes (signature check fails) or the manifest (its
/// hash no longer matches the pointer).
///
/// Downgrades are refused at the same layer: a pointer with a lower <c>seq</c> than one seen before
/// is rejected, no matter how validly signed.
/// </summary>
public sealed class ChannelClient
{
    private readonly HttpClient _http;
    private readonly LauncherConfig _cfg;
    private readonly MirrorSet _mirrors;

    public ChannelClient(HttpClient http, LauncherConfig cfg, MirrorSet mirrors)
    {
        _http = http;
        _cfg = cfg;
        _mirrors = mirrors;
    }

    /// <summary>
    /// The current pointer for the configured channel, signature-, replay- and channel-checked.
    /// The <c>?t=</c> query busts any cache between us and the mirror.
    /// </summary>
    public async Task<ChannelPointer> GetPointerAsync(long lastSeq, CancellationToken ct)
    {
        var path = "channels/" + _cfg.Channel + ".json";
        // Cache-buster, in seconds.
        var query = "?t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var pointer = await GetValidatedAsync(path + query, 65536, raw =>
        {
            ChannelEnvelope env;
            try
            {
                env = JsonSerializer.Deserialize(raw, ProtocolJson.Default.ChannelEnvelope)
                      ?? throw new JsonException("empty");
            }
            catch (JsonException e)
            {
                throw new BadAnswerException("unreadable pointer", e);
            }

            var payload = Encoding.UTF8.GetBytes(env.Pointer ?? "");
            if (!Signing.Verify(payload, env.Sig ?? "", _cfg.PublicKeyPem))
                throw new BadAnswerException("pointer signature check failed");

            ChannelPointer ptr;
            try
            {
                ptr = JsonSerializer.Deserialize(payload, ProtocolJson.Default.ChannelPointer)
                      ?? throw new JsonException("empty");
            }
            catch (JsonException e)
            {
                throw new BadAnswerException("unreadable signed pointer", e);
            }

            // `ptr.Seq < lastSeq` refuses an older release, even a validly signed one, per the
            // class doc.
            if (ptr.Seq < lastSeq)
                throw new BadAnswerException(
                    $"older release served (seq {ptr.Seq} < {lastSeq}); refusing to downgrade");
            if (!string.Equals(ptr.Channel, _cfg.Channel, StringComparison.Ordinal))
                throw new BadAnswerException("pointer is for channel '" + ptr.Channel + "'");
            return ptr;
        }, ct).ConfigureAwait(false);

        // A pointer schema this launcher doesn't understand.
        if (pointer.Schema != 1)
            throw new UpdateException(
                "This launcher is too old for the update server. Please reinstall it from the website.");
        return pointer;
    }

    /// <summary>
    /// The release's file manifest. Its hash is pinned by the signed pointer, so no second signature
    /// is needed; the downloaded bytes are hashed here and compared with <c>game.Sha256</c>. Every
    /// file hash in the manifest must be 64 hex digits and is normalised to lower case. Returns the
    /// manifest together with the hash of its bytes.
    /// </summary>
    public async Task<(Manifest manifest, string sha)> GetManifestAsync(GameRef game, CancellationToken ct)
    {
        return await GetValidatedAsync(game.Manifest, Math.Max(game.Size, 1) + 1, body =>
        {
            var sha = FileHash.Sha256(body);
            if (!string.Equals(sha, game.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new BadAnswerException("manifest failed its hash check");

            Manifest manifest;
            try
            {
                manifest = JsonSerializer.Deserialize(body, ProtocolJson.Default.Manifest)
                           ?? throw new JsonException("empty");
            }
            catch (JsonException e)
            {
                throw new BadAnswerException("unreadable manifest", e);
            }

            if (manifest.Version != game.Version)
                throw new UpdateException("Manifest version does not match the pointer.");
            foreach (var file in manifest.Files)
            {
                if (file.Sha256 is not { Length: 64 } || file.Sha256.Any(c => !Uri.IsHexDigit(c)))
                    throw new UpdateException("Bad hash in manifest for " + file.Path + ".");
                file.Sha256 = file.Sha256.ToLowerInvariant();
            }
            return (manifest, sha);
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Pull <paramref name="key" /> from the mirrors. <paramref name="validate" /> must return or
    /// <c>throw</c>; it decides whether the bytes are trustworthy. <paramref name="maxBytes" /> is the
    /// abort-early cap both <c>Content-Length</c> and the body are checked against. An
    /// <see cref="UpdateException" /> from validation ends the search at once; any other failure
    /// moves on to the next mirror, pausing a second after each full round.
    /// </summary>
    private async Task<T> GetValidatedAsync<T>(string key, long maxBytes, Func<byte[], T> validate,
        CancellationToken ct)
    {
        Exception? last = null;
        int start = _mirrors.Start;
        int attempt = 0;
        for (; attempt < _mirrors.Count * 2; attempt++)
        {
            var mirror = _mirrors.For(start, attempt);
            var url = mirror + key;

            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(TimeSpan.FromSeconds(20));
                using var req = new HttpRequestMessage(HttpMethod.Get, url)
                {
                    // no-cache asks any cache in between to revalidate rather than serve a stored copy.
                    Headers = { CacheControl = new CacheControlHeaderValue { NoCache = true } },
                };
                using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token)
                    .ConfigureAwait(false);
                resp.EnsureSuccessStatusCode();
                if (resp.Content.Headers.ContentLength is { } announced && announced > maxBytes)
                    throw new BadAnswerException("unexpectedly large");

                // No stream copy may happen before Content-Length is checked.
                var body = await resp.Content.ReadAsByteArrayAsync(cts.Token).ConfigureAwait(false);
                if (body.Length > maxBytes)
                    throw new BadAnswerException("unexpectedly large");
                var value = validate(body);
                _mirrors.Worked(mirror);
                return value;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (UpdateException)
            {
                // A trust failure, not a reachability one: another mirror won't say otherwise.
                throw;
            }
            catch (Exception e)
            {
                last = e;
                Log.Warn($"GET {key} via {new Uri(url).Host}: {e.Message}");
                if (_mirrors.RoundComplete(attempt))
                    await Task.Delay(1000, ct).ConfigureAwait(false);
            }
        }

        throw new ServerUnreachableException(last);
    }

    /// <summary>
    /// Content that doesn't parse, fails its check, or arrives too large is treated the same as a
    /// network error: the next mirror is tried.
    /// </summary>
    private sealed class BadAnswerException : Exception
    {
        public BadAnswerException(string message, Exception? inner = null) : base(message, inner)
        {
        }
    }
}
