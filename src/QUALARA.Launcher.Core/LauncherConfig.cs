using System.Reflection;

namespace QUALARA.Launcher.Core;

/// <summary>
///     Where the launcher points itself: mirrors, channel, signing key and site.
/// </summary>
public sealed class LauncherConfig
{
    /// <summary>
    ///     The branded product name.
    /// </summary>
    public string ProductName { get; init; } = "TalleDex";

    /// <summary>
    /// Evaluated per instance at construction, taking Platform.Current unless init overrides it.
    /// </summary>
    public GamePlatform Platform { get; init; } = QUALARA.Launcher.Core.Platform.Current;

    /// <summary>
    ///     Where the channel file lives.
    /// </summary>
    public required IReadOnlyList<string> Mirrors { get; init; }

    /// <summary>
    ///     Which channel this launcher follows.
    /// </summary>
    public required string Channel { get; init; }

    /// <summary>
    ///     SPKI PEM public key. Public, so it may be committed.
    /// </summary>
    public required string PublicKeyPem { get; init; }

    /// <summary>
    ///     The server's own site. No trailing slash.
    /// </summary>
    public required string SiteUrl { get; init; }

    /// <summary>
    ///     The side window's status feed and news.
    /// </summary>
    public string FeedUrl => SiteUrl + "/api/launcher/feed";

    /// <summary>The character rankings page.</summary>
    public string RankingsUrl => SiteUrl + "/rankings";

    /// <summary>The launcher's own version, from its informational version.</summary>
    public static Version LauncherVersion { get; } =
        Version.TryParse((Assembly.GetExecutingAssembly()
                              .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                          ?? "0.0.0").Split('+')[0], out var v)
            ? v
            : new Version(0, 0, 0);

    /// <summary>
    /// An informational version "1.4.2+abc" gives "TalleDexLauncher/1.4.2". One that fails to
    /// parse, e.g. with a "-beta" suffix, gives 0.0.0.
    /// </summary>
    public static string UserAgent => $"TalleDexLauncher/{LauncherVersion}";

    public string GameFolder { get; init; } = "Game";
    /// <summary>
    /// A registry key path under the current user, separate from WindowsInstallRegistry.Key.
    /// </summary>
    public string PlayerPrefsKey { get; init; } = @"Software\SOLRIVIA\TalleDex";

    /// <summary>
    /// Built once on first access to the static property, with the environment overrides applied
    /// then; later changes to the variables are not seen.
    /// </summary>
    public static LauncherConfig Production { get; } = Debuggable(new LauncherConfig
    {
        Mirrors =
        [
            "https://cdn.launcher-site.example/",
            "https://f000.backblazeb2.com/file/launcher-content/"
        ],
        Channel = "live",
        SiteUrl = "https://launcher-site.example",
        PublicKeyPem = """
                       -----BEGIN PUBLIC KEY-----
                       MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEQBNYhbFKJaQBPlllFa75v+6Oq0wS
                       uYVUB8pQ7srFfdOKdIH5zQU0eLX38kxfqAxbjMuP+Peb0bP5LAliU8fuRA==
                       -----END PUBLIC KEY-----
                       """
    });

    /// <summary>
    ///     The one place a setting points the launcher elsewhere, at the local stand-ins:
    ///     TALLEDEX_MIRRORS (base URLs separated by ';', each ending in '/'), TALLEDEX_SITE (no
    ///     trailing slash) and TALLEDEX_PUBLIC_KEY (the path of a PEM public key).
    /// </summary>
    internal static LauncherConfig Debuggable(LauncherConfig c)
    {
        var mirrors = Environment.GetEnvironmentVariable("TALLEDEX_MIRRORS");
        var site = Environment.GetEnvironmentVariable("TALLEDEX_SITE");
        var key = Environment.GetEnvironmentVariable("TALLEDEX_PUBLIC_KEY");
        // If all three are unset or empty, the same instance is returned.
        if (string.IsNullOrEmpty(mirrors) && string.IsNullOrEmpty(site) && string.IsNullOrEmpty(key)) return c;
        // Each override is independent; the remaining properties are copied as they are. Mirrors
        // are not checked for the trailing '/', and "a/;;b/" yields two mirrors. A missing key
        // file throws from File.ReadAllText.
        return new LauncherConfig
        {
            ProductName = c.ProductName,
            Platform = c.Platform,
            GameFolder = c.GameFolder,
            PlayerPrefsKey = c.PlayerPrefsKey,
            Channel = c.Channel,
            Mirrors = string.IsNullOrEmpty(mirrors) ? c.Mirrors : mirrors.Split(';', StringSplitOptions.RemoveEmptyEntries),
            SiteUrl = string.IsNullOrEmpty(site) ? c.SiteUrl : site,
            PublicKeyPem = string.IsNullOrEmpty(key) ? c.PublicKeyPem : File.ReadAllText(key)
        };
    }
}
