using QUALARA.Launcher.Core.IO;

namespace QUALARA.Launcher.Core;

/// <summary>
/// Everything Settings &rarr; Uninstall does, minus the window: removes the game and meta folders
/// and the launcher executables, then the install folder itself if nothing is left in it.
/// </summary>
public static class Uninstaller
{
    public sealed record Result(long BytesFreed, List<string> Failed);

    /// <summary>
    /// Deletes the game and meta directories and the launcher exes beside them, including any
    /// staging siblings that match the same pattern, but never the exe that's running right now.
    /// Returns what couldn't be removed; the caller decides whether that's worth saying.
    /// </summary>
    public static Result RemoveFiles(InstallLayout layout, string? runningExe)
    {
        // Refuses to delete anything in a folder that does not look like an install.
        if (!InstallLayout.LooksInstalled(layout.Root))
            throw new InvalidOperationException(layout.Root + " is not a MU International install.");

        long freed = 0;
        var failed = new List<string>();

        foreach (var dir in new[] { layout.Game, layout.Meta })
        {
            if (!Directory.Exists(dir))
                continue;
            // The size is measured before deleting. If deletion fails, whatever remains is
            // subtracted again; for example, 10 GB with 2 GB left counts as 8 GB freed.
            freed += SizeOf(dir);
            try
            {
                // Retried: files may still be held open for a moment.
                SafeFs.Retry(() => Directory.Delete(dir, recursive: true));
            }
            catch (Exception e)
            {
                failed.Add(dir + ": " + e.Message);
                freed -= SizeOf(dir); // what is still there was not freed
            }
        }

        // On Windows only the `.exe` launchers (and their siblings named after them); on Linux
        // every file that starts with the launcher's name.
        var leftOvers = Directory.EnumerateFiles(
            layout.Root,
            Platform.IsLinux ? "TalleDexLauncher*" : "TalleDexLauncher*.exe*");
        foreach (var exe in leftOvers)
        {
            // Full paths, compared case-insensitively, so the running exe is recognised however
            // it was named.
            if (runningExe != null && string.Equals(Path.GetFullPath(exe), Path.GetFullPath(runningExe),
                    StringComparison.OrdinalIgnoreCase))
                continue;
            try
            {
                File.Delete(exe);
            }
            catch (Exception e)
            {
                failed.Add(exe + ": " + e.Message);
            }
        }

        // The root goes only if nothing else is left in it, and failure here is silent and not
        // listed.
        TryRemoveIfEmpty(layout.Root);
        return new Result(freed, failed);
    }

    /// <summary>
    /// Removes <paramref name="dir" /> only if it exists and is empty. Not recursive, so it never
    /// takes anything the user left in the folder. Any failure is swallowed.
    /// </summary>
    public static void TryRemoveIfEmpty(string dir)
    {
        try
        {
            if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any())
                Directory.Delete(dir);
        }
        catch
        {
            // Raced something, or the folder is held open. Not worth telling anyone.
        }
    }

    private static long SizeOf(string dir)
    {
        try
        {
            return new DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
        }
        catch
        {
            // An unreadable tree counts as 0 bytes, so BytesFreed can under-count.
            return 0;
        }
    }
}
