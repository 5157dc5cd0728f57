/*
 * Sets up a loopback update server for tests. The constructor builds a small game tree, generates
 * a signing key pair, seeds the feed file and starts the server over Root. Publish signs and
 * publishes that tree under a version and sequence number. Config sets the TALLEDEX_* variables
 * just long enough to build a LauncherConfig aimed at this server. Tests usually construct, then
 * Publish, then call NewInstall and Config before driving the launcher. Url is only readable while
 * the server runs, so it must not be used after Stop or Dispose.
 */
using QUALARA.Launcher.Core;
using QUALARA.Launcher.Core.Protocol;
using TalleDex.Stubs.UpdateServer;

namespace QUALARA.Launcher.Tests;

/// <summary>
/// The stand-in game published to the stand-in update server on loopback, and the launcher's
/// config pointed at it the way a user does it: the TALLEDEX_* variables.
/// </summary>
public sealed class StandIns : IDisposable
{
    private readonly TestHome _home;
    private Server? _server;

    public string GameSrc { get; }
    public string Root { get; }
    public string Keys { get; }
    public string Url => _server!.Url;

    public StandIns(TestHome home, string name = "cdn")
    {
        _home = home;
        // The name prefixes every folder, so two instances in one TestHome, such as "good" and
        // "forged", keep separate trees, keys and server roots.
        GameSrc = Path.Combine(home.Dir, name + "-game");
        Root = Path.Combine(home.Dir, name);
        Keys = Path.Combine(home.Dir, name + "-keys");
        Directory.CreateDirectory(Path.Combine(GameSrc, "Data"));
        // Copies the test client's four build files from the test output folder, so the published
        // game has an executable under the name the launcher runs.
        foreach (var f in new[] { "MUOClient.x86_64", "MUOClient.x86_64.dll", "MUOClient.x86_64.runtimeconfig.json", "MUOClient.x86_64.deps.json" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, f), Path.Combine(GameSrc, f));
        // Fills the file with 40,000 bytes drawn at random from all 256 values. Random bytes
        // barely compress, and the install test expects at least one raw object in the manifest.
        File.WriteAllBytes(Path.Combine(GameSrc, "Data", "noise.bin"), Random.Shared.GetItems<byte>(Enumerable.Range(0, 256).Select(i => (byte)i).ToArray(), 40_000));
        Publisher.KeyGen(Keys);
        Directory.CreateDirectory(Path.Combine(Root, "api", "launcher"));
        // The sample feed is served at api/launcher/feed under the server root.
        File.Copy(Path.Combine(SourceDir, "stubs", "UpdateServer", "sample-feed.json"), Path.Combine(Root, "api", "launcher", "feed"));
        _server = Server.Start(Root, 0);
    }

    /// <summary>
    /// Five levels above the test output folder, taken as the source root that holds
    /// stubs/UpdateServer.
    /// </summary>
    private static string SourceDir => Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));

    /// <summary>
    /// Signs with the private key that KeyGen wrote into Keys, publishes into Root and returns the
    /// pointer Publisher produced.
    /// </summary>
    public ChannelPointer Publish(string version, long seq, string? notice = null, bool maintenance = false,
        string? launcher = null, string? launcherVersion = null) =>
        Publisher.Publish(new Release(GameSrc, version, seq)
        {
            Notice = notice, Maintenance = maintenance, Launcher = launcher, LauncherVersion = launcherVersion,
        }, File.ReadAllText(Path.Combine(Keys, "private.pem")), Root);

    /// <summary>What the launcher runs with once TALLEDEX_* name this server.</summary>
    public LauncherConfig Config(string? publicKey = null)
    {
        // Mirrors get the URL as the server gives it, and the site gets the same URL without a
        // trailing slash.
        Environment.SetEnvironmentVariable("TALLEDEX_MIRRORS", Url);
        Environment.SetEnvironmentVariable("TALLEDEX_SITE", Url.TrimEnd('/'));
        // Without an argument, the key pair generated here is trusted. Passing another public key
        // lets tests check that signatures are refused.
        Environment.SetEnvironmentVariable("TALLEDEX_PUBLIC_KEY", publicKey ?? Path.Combine(Keys, "public.pem"));
        // Debuggable reads the variables while they are set. The finally block clears all three,
        // whether or not it throws, so later tests start without them.
        try { return LauncherConfig.Debuggable(LauncherConfig.Production); }
        finally
        {
            foreach (var v in new[] { "TALLEDEX_MIRRORS", "TALLEDEX_SITE", "TALLEDEX_PUBLIC_KEY" }) Environment.SetEnvironmentVariable(v, null);
        }
    }

    /// <summary>A folder Install has made: its .qualara and the launcher it copied.</summary>
    public InstallLayout NewInstall(string launcherBody = "exit 0")
    {
        // Uses the same install folder name as the settings tests. It creates Meta and writes a
        // shell script at the launcher path, whose body defaults to exit 0.
        var layout = new InstallLayout(Path.Combine(_home.Dir, "mu-international"));
        Directory.CreateDirectory(layout.Meta);
        TestHome.Script(Path.Combine(layout.Root, "TalleDexLauncher"), launcherBody);
        return layout;
    }

    public void Stop()
    {
        // Clearing the field after disposing means Stop and Dispose can both run without disposing
        // the server twice.
        _server?.Dispose();
        _server = null;
    }

    public void Dispose() => Stop();
}
