namespace QUALARA.Launcher.Core;

/// <summary>How the install was found: Direct is the preview's given folder; OrphanRelocated a
///     recorded install the launcher was moved away from.</summary>
public enum InstallFind { Found, Adopted, Fresh, Missing, Direct, OrphanRelocated }

public sealed record InstallLocation(
    InstallFind Kind,
    string Root,
    string? MissingDir = null)
{
    /// <summary>
    /// Missing still needs an install: Root then points at the default root, and the vanished one
    /// is in MissingDir.
    /// </summary>
    public bool NeedsInstall => Kind is InstallFind.Missing or InstallFind.Fresh;
}

/// <summary>
///     Which install the launcher works on: the recorded root while it still looks
///     installed; otherwise a game found in the launcher's folder or the default root
///     is adopted; otherwise a fresh install, or a missing one when a recorded root
///     has vanished.
/// </summary>
public static class InstallLocator
{
    public static InstallLocation Resolve(IInstallRegistry reg, string? exeDir, string defaultRoot)
    {
        var remembered = reg.InstallDir;
        // The recorded root wins only while it still looks installed. Otherwise the candidates
        // below get a chance.
        if (remembered is not null && InstallLayout.LooksInstalled(remembered))
            return new InstallLocation(InstallFind.Found, Full(remembered));

        // the installer's own folder is safe to count now: adopting only STORES a
        // pointer, it never writes there
        foreach (var candidate in new[] { exeDir, defaultRoot })
            if (candidate is not null && InstallLayout.HoldsGame(candidate))
            {
                // The first match wins, with exeDir checked before defaultRoot.
                var adopted = Full(candidate);
                try
                {
                    // The setter may throw, e.g. on a registry or file failure.
                    reg.InstallDir = adopted;
                }
                catch (Exception e)
                {
                    // failing to record the root must not lose the game
                    Log.Warn($"remember install: {e.Message}");
                }

                return new InstallLocation(InstallFind.Adopted, adopted);
            }

        return remembered is null
            ? new InstallLocation(InstallFind.Fresh, Full(defaultRoot))
            : new InstallLocation(InstallFind.Missing, Full(defaultRoot), Full(remembered));
    }

    /// <summary>
    ///     Picking a game folder instead of the install root must not become a nested
    ///     install under a "Game" folder.
    /// </summary>
    public static string? AsInstallRoot(string picked, string gameFolder, string gameExe)
    {
        var chosen = Full(picked);
        if (InstallLayout.LooksInstalled(chosen)) return chosen;
        // Picked is the root when Game/<exe> sits directly under it.
        if (File.Exists(Path.Combine(chosen, gameFolder, gameExe))) return chosen;
        // The picked folder is named like gameFolder, in any case. Its parent is the root if the
        // parent looks installed or the exe is right inside.
        if (Path.GetFileName(chosen).Equals(gameFolder, StringComparison.OrdinalIgnoreCase)
            && Path.GetDirectoryName(chosen) is { } parent
            && (InstallLayout.LooksInstalled(parent) || File.Exists(Path.Combine(chosen, gameExe))))
            return parent;
        return null;
    }

    private static string Full(string p)
    {
        // The trailing separator is trimmed so roots picked with or without one compare equal.
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(p));
    }
}
