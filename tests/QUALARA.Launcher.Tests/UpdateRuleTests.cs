/*
 * Tests update building blocks directly, without a view model: channel pointer and manifest
 * checks, object downloads, file verification, journal replay, launcher swap and mirror rotation.
 * The network tests publish to loopback servers from StandIns and share one HttpClient built with
 * the launcher's user agent. Channel wraps that client in a ChannelClient over a given mirror
 * list. Put writes an object into a server root under its ObjectKeys key, Brotli-compressed or
 * raw, and returns the ObjectRef a manifest would name for it. The remaining tests work on files
 * in a TestHome with no server.
 */
using System.IO.Compression;
using QUALARA.Launcher.Core;
using QUALARA.Launcher.Core.IO;
using QUALARA.Launcher.Core.Net;
using QUALARA.Launcher.Core.Protocol;
using QUALARA.Launcher.Core.Update;

namespace QUALARA.Launcher.Tests;

/// <summary>The rules the update jobs rest on, against the stand-in server on loopback.</summary>
public class UpdateRuleTests
{
    /// <summary>
    /// One client is shared by every test in the class.
    /// </summary>
    private static readonly HttpClient Http = QUALARA.Launcher.Core.Net.Http.Create(LauncherConfig.UserAgent);

    private static ChannelClient Channel(LauncherConfig cfg, params string[] mirrors) => new(Http, cfg, new MirrorSet(mirrors));

    [Fact]
    public async Task ChannelClient_ABadSignatureMovesOnToTheNextMirror_AndEndsUnreachable()
    {
        using var home = new TestHome();
        using var good = new StandIns(home, "good");
        // Its own KeyGen makes its signatures invalid under good's config.
        using var forged = new StandIns(home, "forged");   // signed with another key
        good.Publish("1.0.0", 3);
        forged.Publish("6.6.6", 9);
        // The config trusts only good's public key.
        var cfg = good.Config();

        // forged comes first, so the client must reject it and fall through to good.
        var mirrors = new MirrorSet([forged.Url, good.Url]);
        var ptr = await new ChannelClient(Http, cfg, mirrors).GetPointerAsync(0, default);
        // Start at 1 shows the set now begins at good, the mirror that worked.
        Assert.Equal(("1.0.0", 1), (ptr.GameLinux!.Version, mirrors.Start));

        // With only the forged mirror, every try fails the signature check, which surfaces as
        // ServerUnreachableException.
        await Assert.ThrowsAsync<ServerUnreachableException>(() => Channel(cfg, forged.Url).GetPointerAsync(0, default));
    }

    [Fact]
    public async Task ChannelClient_RefusesALowerSeq_AnotherChannel_AndAManifestThatFailsItsHash()
    {
        using var home = new TestHome();
        using var cdn = new StandIns(home);
        var published = cdn.Publish("1.0.0", 3);
        var cfg = cdn.Config();
        // A pointer whose seq equals the argument is accepted. Asking for at least 4 refuses the
        // seq-3 pointer.
        Assert.Equal(3, (await Channel(cfg, cdn.Url).GetPointerAsync(3, default)).Seq);
        await Assert.ThrowsAsync<ServerUnreachableException>(() => Channel(cfg, cdn.Url).GetPointerAsync(4, default));

        // Serves a copy of the live pointer as beta.json. The beta config rejects it, since the
        // signed pointer is for another channel.
        File.Copy(Path.Combine(cdn.Root, "channels", "live.json"), Path.Combine(cdn.Root, "channels", "beta.json"));
        var beta = new LauncherConfig { Mirrors = cfg.Mirrors, Channel = "beta", SiteUrl = cfg.SiteUrl, PublicKeyPem = cfg.PublicKeyPem };
        await Assert.ThrowsAsync<ServerUnreachableException>(() => Channel(beta, cdn.Url).GetPointerAsync(0, default));

        var game = published.GameLinux!;
        // Returns the manifest together with the hash the client computed, which matches the
        // pointer's Sha256.
        var (manifest, sha) = await Channel(cfg, cdn.Url).GetManifestAsync(game, default);
        Assert.Equal((game.Sha256, "1.0.0"), (sha, manifest.Version));
        // Changing the expected hash makes the served manifest fail its check.
        game.Sha256 = new string('0', 64);
        await Assert.ThrowsAsync<ServerUnreachableException>(() => Channel(cfg, cdn.Url).GetManifestAsync(game, default));
    }

    private static (ObjectRef Ref, byte[] Bytes) Put(string root, byte[] bytes, bool brotli)
    {
        // The hash is of the plain bytes, so the object key and ObjectRef name the content, not
        // the encoding.
        var sha = FileHash.Sha256(bytes);
        var body = bytes;
        if (brotli)
        {
            using var ms = new MemoryStream();
            // The inner using closes the Brotli stream, which flushes its final block before
            // ToArray. The leaveOpen argument keeps ms usable after that.
            using (var br = new BrotliStream(ms, CompressionLevel.Optimal, true)) br.Write(bytes);
            body = ms.ToArray();
        }
        var path = Path.Combine(root, ObjectKeys.For(sha, brotli ? "br" : "raw"));
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, body);
        // Size is the plain length and Stored is the served length; the returned bytes are what
        // was written.
        return (new ObjectRef(sha, brotli ? "br" : "raw", bytes.Length, body.Length), body);
    }

    [Fact]
    public async Task ObjectDownloader_DecodesBrotli_ResumesFromAPart_AndDiscardsAHashMismatch()
    {
        using var home = new TestHome();
        using var cdn = new StandIns(home);
        var staging = Path.Combine(home.Dir, "staging");
        // MaxAttempts 1 makes the hash-mismatch case fail at once instead of retrying.
        var dl = new ObjectDownloader(Http, new MirrorSet([cdn.Url]), staging) { MaxAttempts = 1 };
        // Repeated text compresses well, so the Brotli object is smaller than its content, as
        // asserted next.
        var text = System.Text.Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("MU International ", 5000)));

        var (br, _) = Put(cdn.Root, text, brotli: true);
        Assert.True(br.Stored < br.Size);
        Assert.Equal(text, File.ReadAllBytes(await dl.FetchAsync(br, _ => { }, default)));

        // Half of a raw object left by an earlier run: only the rest is asked for.
        var noise = Random.Shared.GetItems<byte>(Enumerable.Range(0, 256).Select(i => (byte)i).ToArray(), 50_000);
        var (raw, body) = Put(cdn.Root, noise, brotli: false);
        // Writes the first 20,000 of 50,000 bytes as the part file where the downloader stages.
        // The progress callback then totals 30,000, the bytes needed to finish.
        File.WriteAllBytes(dl.StagedPath(raw.Sha256) + ".part", body[..20_000]);
        long fetched = 0;
        Assert.Equal(noise, File.ReadAllBytes(await dl.FetchAsync(raw, n => fetched += n, default)));
        Assert.Equal(30_000, fetched);

        // Served bytes that are not what the manifest names.
        var (liar, _) = Put(cdn.Root, "abc"u8.ToArray(), brotli: false);
        // Overwrites the served object under the same key, so the downloaded bytes hash to
        // something else.
        File.WriteAllText(Path.Combine(cdn.Root, ObjectKeys.For(liar.Sha256, "raw")), "xyz");
        var ex = await Assert.ThrowsAsync<UpdateException>(() => dl.FetchAsync(liar, _ => { }, default));
        Assert.Equal("hash mismatch", ex.InnerException!.Message);
        // On a mismatch the part file is removed and nothing is left staged.
        Assert.False(File.Exists(dl.StagedPath(liar.Sha256) + ".part"));
        Assert.False(dl.IsStaged(liar.Sha256));
    }

    [Fact]
    public async Task Verifier_StampsTrustsAnUnchangedStamp_FullRehashes()
    {
        using var home = new TestHome();
        var game = Directory.CreateDirectory(Path.Combine(home.Dir, "Game")).FullName;
        var file = Path.Combine(game, "a.bin");
        File.WriteAllText(file, "good");
        var sha = FileHash.Sha256("good"u8);
        var manifest = new Manifest { Files = [new ManifestFile { Path = "a.bin", Size = 4, Sha256 = sha }] };

        // The first Stamps pass hashes the file and returns it as Good; that list becomes the
        // install state for later passes.
        var first = await Verifier.RunAsync(game, manifest, new InstallState(), VerifyMode.Stamps, null, default);
        Assert.Empty(first.Missing);
        var state = new InstallState { Files = first.Good };

        var mtime = File.GetLastWriteTimeUtc(file);
        // Same length and restored write time, so the stored stamp still matches.
        File.WriteAllText(file, "evil");
        File.SetLastWriteTimeUtc(file, mtime);
        var stamps = await Verifier.RunAsync(game, manifest, state, VerifyMode.Stamps, null, default);
        // Stamps trusts the unchanged stamp: nothing is missing and zero bytes are hashed.
        Assert.Equal((0, 0L), (stamps.Missing.Count, stamps.BytesHashed));
        // Full ignores the stamps, rehashes, and reports a.bin missing.
        var full = await Verifier.RunAsync(game, manifest, state, VerifyMode.Full, null, default);
        Assert.Equal("a.bin", Assert.Single(full.Missing).Path);

        File.SetLastWriteTimeUtc(file, mtime.AddSeconds(1));   // a touched file is rehashed even by Stamps
        Assert.Single((await Verifier.RunAsync(game, manifest, state, VerifyMode.Stamps, null, default)).Missing);
    }

    [Fact]
    public void Applier_ReplayOfAnInterruptedJournal_FinishesEveryMoveAndDelete()
    {
        using var home = new TestHome();
        var layout = new InstallLayout(Path.Combine(home.Dir, "mu"));
        var staging = Directory.CreateDirectory(layout.Staging).FullName;
        // Staged files are named by hash inside the staging folder.
        string Staged(string sha) => Path.Combine(staging, sha);
        var (a, b) = (FileHash.Sha256("A"u8), FileHash.Sha256("B"u8));
        File.WriteAllText(Staged(b), "B");
        // Before the crash: A reached its first path and left staging; old/x.txt still waits to go.
        Directory.CreateDirectory(Path.Combine(layout.Game, "old"));
        File.WriteAllText(Path.Combine(layout.Game, "old", "x.txt"), "old");
        Directory.CreateDirectory(Path.Combine(layout.Game, "one"));
        File.WriteAllText(Path.Combine(layout.Game, "one", "a.txt"), "A");
        // A's staged copy is gone, so two/a.txt can only be filled from the copy at one/a.txt,
        // while B is still staged.
        var journal = new ApplyJournal
        {
            Moves = [new() { Sha256 = a, Path = "one/a.txt" }, new() { Sha256 = a, Path = "two/a.txt" }, new() { Sha256 = b, Path = "b.txt" }],
            Deletes = ["old/x.txt"],
        };

        var ticks = new List<(int, int)>();
        // The callback receives done and total counts.
        Applier.Replay(layout, journal, Staged, (d, t) => ticks.Add((d, t)));
        Assert.Equal("A", File.ReadAllText(Path.Combine(layout.Game, "two", "a.txt")));
        Assert.Equal("B", File.ReadAllText(Path.Combine(layout.Game, "b.txt")));
        Assert.False(File.Exists(Staged(b)));
        // Deleting old/x.txt also removes the emptied old folder.
        Assert.False(Directory.Exists(Path.Combine(layout.Game, "old")));
        // Three moves and one delete make four steps, and the last tick reports all four done.
        Assert.Equal((4, 4), ticks[^1]);
    }

    [Fact]
    public void SelfUpdater_SwapKeepsTheOldBesideTheNew_UndoPutsItBack()
    {
        using var home = new TestHome();
        var exe = Path.Combine(home.Dir, "TalleDexLauncher");
        File.WriteAllText(exe, "old");
        var staged = Path.Combine(home.Dir, "staged");
        File.WriteAllText(staged, "new");

        // Moves staged over exe, keeps the previous exe at exe + ".old", marks the new one
        // executable and returns what Undo needs.
        var swap = SelfUpdater.Swap(staged, exe);
        Assert.Equal(("new", "old"), (File.ReadAllText(exe), File.ReadAllText(exe + ".old")));
        Assert.True(File.GetUnixFileMode(exe).HasFlag(UnixFileMode.UserExecute));
        Assert.False(File.Exists(staged));

        SelfUpdater.Undo(swap);
        // Undo restores the old launcher and keeps the new one as exe + ".failed".
        Assert.Equal(("old", "new"), (File.ReadAllText(exe), File.ReadAllText(exe + ".failed")));
        Assert.False(File.Exists(exe + ".old"));
    }

    [Fact]
    public void MirrorSet_RotatesFromTheMirrorThatLastWorked()
    {
        var m = new MirrorSet(["a/", "b/", "c/"]);
        // For(start, i) is index start + i wrapped around, so from start 0, i = 3 comes back to
        // a/.
        Assert.Equal(["a/", "b/", "c/", "a/"], Enumerable.Range(0, 4).Select(i => m.For(m.Start, i)));
        // RoundComplete(i) is true only at the last mirror of a round, here at i = 2 of three.
        Assert.Equal([false, false, true], Enumerable.Range(0, 3).Select(m.RoundComplete));
        // Worked moves the start to c/, so later rotations begin there and wrap.
        m.Worked("c/");
        Assert.Equal(["c/", "a/", "b/"], Enumerable.Range(0, 3).Select(i => m.For(m.Start, i)));
    }
}
