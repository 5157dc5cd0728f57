using System.Linq;

namespace QUALARA.Launcher.Core;

/// <summary>
///     Support for running the launcher through a host process with a private runtime.
/// </summary>
public static class LegacyHost
{
    public const string HostArg = "--host";

    public static bool PretendOldWindows => false;

    /// <summary>
    ///     The private per-user runtime folder.
    /// </summary>
    public static string RuntimeDir => Path.Combine(InstallLayout.SharedData, "runtime-w7");

    /// <summary>
    ///     The launcher executable: the existing path after --host, else this process's own.
    /// </summary>
    public static string LauncherPath(string[] args)
    {
        var i = Array.IndexOf(args, HostArg);
        // The argument after --host wins only when it names an existing file; otherwise the
        // running executable is used.
        if (i >= 0 && i + 1 < args.Length && File.Exists(args[i + 1]))
            return Path.GetFullPath(args[i + 1]);
        return Environment.ProcessPath!;
    }

    /// <summary>
    ///     Deletes every folder under the runtime root except "dotnet" and this
    ///     process's own, then every folder but the newest under the launcher's
    ///     dotnet folder.
    /// </summary>
    public static void PruneOldRuntimes()
    {
        try
        {
            var self = Path.GetDirectoryName(Environment.ProcessPath!)!;
            if (!Directory.Exists(RuntimeDir)) return;
            foreach (var d in Directory.EnumerateDirectories(RuntimeDir))
            {
                if (Path.GetFileName(d).Equals("dotnet", StringComparison.OrdinalIgnoreCase)) continue;
                // The folder holding the running executable is kept; only backslashes are trimmed,
                // and case is ignored.
                if (Path.GetFullPath(d).TrimEnd('\\')
                    .Equals(self.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                    continue;
                try
                {
                    // A folder that cannot be deleted is skipped so the rest are still pruned.
                    Directory.Delete(d, true);
                }
                catch
                {
                }
            }

            // keep only the most recently written folder
            var dotnet = Path.Combine(RuntimeDir, "dotnet", "TalleDexLauncher");
            if (!Directory.Exists(dotnet)) return;
            // The newest folder by last write time survives, and with one folder nothing is
            // deleted.
            foreach (var d in new DirectoryInfo(dotnet).GetDirectories()
                         .OrderByDescending(d => d.LastWriteTimeUtc).Skip(1))
                try
                {
                    d.Delete(true);
                }
                catch
                {
                }
        }
        catch (Exception e)
        {
            // Pruning never throws to the caller.
            Log.Warn($"runtime-w7 prune: {e.Message}");
        }
    }
}
