// Stand-in for the CDN mirrors: lays out a channel as the launcher fetches it, with the core's own
// Signing, ObjectKeys, Platform and Protocol types.
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using QUALARA.Launcher.Core;
using QUALARA.Launcher.Core.IO;
using QUALARA.Launcher.Core.Protocol;

namespace TalleDex.Stubs.UpdateServer;

/// <summary>What one publish puts on the channel.</summary>
public sealed record Release(string GameDir, string Version, long Seq)
{
    public string? Launcher { get; init; }
    public string? LauncherVersion { get; init; }
    public string? MinLauncher { get; init; }
    public string? Notice { get; init; }
    public bool Maintenance { get; init; }
}

public static class Publisher
{
    public const string Channel = "live";

    public static void KeyGen(string dir)
    {
        var (priv, pub) = Signing.CreateKeyPair();
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "private.pem"), priv);
        File.WriteAllText(Path.Combine(dir, "public.pem"), pub);
    }

    /// <summary>
    /// Every file of the game folder becomes an object, the manifest lists them, and a signed pointer
    /// at channels/live.json names the manifest (and the launcher, when one is given).
    /// </summary>
    public static ChannelPointer Publish(Release r, string privateKeyPem, string root)
    {
        var gameDir = Path.GetFullPath(r.GameDir);
        var manifest = new Manifest { Version = r.Version, CreatedAt = DateTimeOffset.UtcNow, Exe = Platform.GameExe(GamePlatform.Linux) };
        foreach (var path in Directory.EnumerateFiles(gameDir, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            var (sha, size, enc, stored) = Store(path, root);
            var rel = Path.GetRelativePath(gameDir, path).Replace('\\', '/');
            var exec = !OperatingSystem.IsWindows() && File.GetUnixFileMode(path).HasFlag(UnixFileMode.UserExecute);
            manifest.Files.Add(new ManifestFile { Path = rel, Size = size, Sha256 = sha, Enc = enc, Stored = stored, Exec = exec ? true : null });
        }

        var manifestKey = $"{Platform.ManifestFolder(GamePlatform.Linux)}/{r.Version}.json";
        var manifestBytes = JsonSerializer.SerializeToUtf8Bytes(manifest, ProtocolJson.Default.Manifest);
        Write(root, manifestKey, manifestBytes);
        var game = new GameRef { Version = r.Version, Manifest = manifestKey, Size = manifestBytes.Length, Sha256 = FileHash.Sha256(manifestBytes) };

        LauncherRef? launcher = null;
        if (r.Launcher is { } file)
        {
            var (sha, size, enc, stored) = Store(file, root);
            launcher = new LauncherRef { Version = r.LauncherVersion!, Size = size, Sha256 = sha, Enc = enc, Stored = stored };
        }

        var pointer = new ChannelPointer
        {
            Channel = Channel, Seq = r.Seq, IssuedAt = DateTimeOffset.UtcNow,
            Game = game, GameLinux = game, LauncherLinux = launcher,
            MinLauncher = r.MinLauncher, Notice = r.Notice, Maintenance = r.Maintenance,
        };
        var pointerJson = JsonSerializer.Serialize(pointer, ProtocolJson.Default.ChannelPointer);
        var envelope = new ChannelEnvelope { Pointer = pointerJson, Sig = Signing.Sign(Encoding.UTF8.GetBytes(pointerJson), privateKeyPem) };
        Write(root, $"channels/{Channel}.json", JsonSerializer.SerializeToUtf8Bytes(envelope, ProtocolJson.Default.ChannelEnvelope));
        return pointer;
    }

    /// <summary>One object: Brotli where that makes it smaller, else the raw bytes.</summary>
    private static (string Sha, long Size, string Enc, long Stored) Store(string path, string root)
    {
        var bytes = File.ReadAllBytes(path);
        var sha = FileHash.Sha256(bytes);
        using var packed = new MemoryStream();
        using (var br = new BrotliStream(packed, CompressionLevel.Optimal, leaveOpen: true)) br.Write(bytes);
        var (enc, body) = packed.Length < bytes.Length ? ("br", packed.ToArray()) : ("raw", bytes);
        Write(root, ObjectKeys.For(sha, enc), body);
        return (sha, bytes.Length, enc, body.Length);
    }

    private static void Write(string root, string key, byte[] bytes)
    {
        var path = Path.Combine(root, key);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
    }
}
