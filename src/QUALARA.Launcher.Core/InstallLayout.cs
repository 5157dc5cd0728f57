namespace QUALARA.Launcher.Core;

/// <summary>
///     Where things live. The install root holds the GAME and the launcher's own
///     metadata.
/// </summary>
public sealed class InstallLayout(string root, string gameFolder = "Game")
{
    /// <summary>
    /// Resolved once, against the working directory at construction; every other path derives from
    /// it.
    /// </summary>
    public string Root { get; } = Path.GetFullPath(root);

    public string Game => Path.Combine(Root, gameFolder);
    public string Meta => Path.Combine(Root, ".qualara");
    public string State => Path.Combine(Meta, "state.json");
    public string Journal => Path.Combine(Meta, "journal.json");
    public string Staging => Path.Combine(Meta, "staging");
    public string Cache => Path.Combine(Meta, "cache");
    public string Logs => Path.Combine(Meta, "logs");
    public string Prefs => Path.Combine(Meta, "launcher-prefs.json");

    public static string DefaultRoot => Platform.IsLinux
        ? Path.Combine(Platform.XdgDataHome, "talledex")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs", "TalleDex");

    /// <summary>
    ///     A folder holds a game when it carries the launcher's metadata and either a
    ///     Game folder or a state file.
    /// </summary>
    public static bool HoldsGame(string dir)
    {
        // This checks the literal Game folder, not gameFolder, so a layout with another game
        // folder counts only through its state file.
        return LooksInstalled(dir) &&
               (Directory.Exists(Path.Combine(dir, "Game")) ||
                File.Exists(Path.Combine(dir, ".qualara", "state.json")));
    }

    public static bool LooksInstalled(string dir)
    {
        return Directory.Exists(Path.Combine(dir, ".qualara"));
    }

    /// <summary>
    ///     The launcher's OWN per-user data, independent of the install root.
    /// </summary>
    public static string SharedData => Platform.IsLinux
        ? Path.Combine(Platform.XdgCacheHome, "talledex-launcher")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TalleDex");

    /// <summary>
    ///     Cache kept in the launcher's own data folder.
    /// </summary>
    public static string SharedCache => Path.Combine(SharedData, "cache");
}
