using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace QUALARA.Launcher.Core;

/// <summary>
///     The game EXE is named MUOClient, so "is it running" is matched against the
///     install's own folder.
/// </summary>
public static class GameProcess
{
    public const string ExeName = "MUOClient";

    public static bool IsRunning(string gameDir)
    {
        if (OperatingSystem.IsLinux()) return IsRunningLinux(gameDir);

        // NOT Process.MainModule: a 32-bit process cannot read the modules of a
        // 64-bit one. QueryFullProcessImageName is visible across the bitness split.
        var gameRoot = Path.GetFullPath(gameDir).TrimEnd('\\') + '\\';
        // The root ends in a separator so that a sibling folder such as Game2 cannot match by
        // prefix.
        foreach (var p in Process.GetProcessesByName(ExeName))
            using (p)
            {
                var path = ImagePath(p);
                // a denied read (elevated/protected) still means it is running —
                // erring the other way would let an update rewrite its files
                if (path is null || path.StartsWith(gameRoot, StringComparison.OrdinalIgnoreCase)) return true;
            }

        return false;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool AllowSetForegroundWindow(int processId);

    public static Process Start(string gameDir, string exe, IEnumerable<string> args)
    {
        var path = Path.Combine(gameDir, exe);
        Platform.MakeExecutable(path);
        var psi = new ProcessStartInfo(path) { WorkingDirectory = gameDir, UseShellExecute = false };
        foreach (var a in args) psi.ArgumentList.Add(a);
        Log.Info($"start game: {exe} {string.Join(' ', psi.ArgumentList)}");
        var p = Process.Start(psi) ?? throw new InvalidOperationException("game failed to start");
        // hand foreground rights to the game so its window may come to the front;
        // this only applies on Windows
        if (!OperatingSystem.IsWindows()) return p;
        // A refusal is only logged; the started process is returned either way.
        if (!AllowSetForegroundWindow(p.Id))
            Log.Info($"AllowSetForegroundWindow({p.Id}) refused: {Marshal.GetLastWin32Error()}");
        return p;
    }

    /// The full image path of a process, or null when it cannot be read.
    private static string? ImagePath(Process p)
    {
        // Limited query rights are enough to read the image path, and they are granted for more
        // processes than full query rights.
        var h = OpenProcess(ProcessQueryLimitedInformation, false, p.Id);
        if (h == IntPtr.Zero) return null;
        try
        {
            // MAX_PATH stops being true exactly where a long name matters
            var sb = new StringBuilder(1024);
            // size goes in as the buffer length in characters and comes back as the length
            // written.
            var size = sb.Capacity;
            return QueryFullProcessImageName(h, 0, sb, ref size) ? sb.ToString(0, size) : null;
        }
        finally
        {
            CloseHandle(h);
        }
    }

    /// <summary>
    ///     /proc/&lt;pid&gt;/exe is the real image path and resolves to a "(deleted)"
    ///     target once a patch swapped the binary underneath a running client — which
    ///     a straight path compare would miss, so the suffix is stripped.
    /// </summary>
    private static bool IsRunningLinux(string gameDir)
    {
        // The trailing slash stops sibling folders from matching by prefix, as on Windows;
        // compares are ordinal because Linux paths are case-sensitive.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(gameDir)) + '/';
        try
        {
            // Only numeric /proc entries are processes.
            foreach (var proc in Directory.EnumerateDirectories("/proc"))
                if (int.TryParse(Path.GetFileName(proc), out _))
                {
                    string? exe;
                    // The exe link itself is read, without following any further links.
                    try
                    {
                        // unreadable or already exited processes are skipped
                        exe = File.ResolveLinkTarget(Path.Combine(proc, "exe"), false)?.FullName;
                    }
                    catch
                    {
                        continue;
                    }

                    if (exe is null) continue; // kernel thread, no exe link

                    const string deleted = " (deleted)";
                    if (exe.EndsWith(deleted, StringComparison.Ordinal))
                        exe = exe[..^deleted.Length];

                    // The file name only has to start with ExeName, so a name with a suffix or
                    // extension still counts.
                    if (exe.StartsWith(root, StringComparison.Ordinal)
                        && Path.GetFileName(exe).StartsWith(ExeName, StringComparison.Ordinal))
                        return true;
                }
        }
        catch (Exception e)
        {
            // A failed scan reports the game as not running.
            Log.Warn($"process scan: {e.Message}");
        }

        return false;
    }

    private const uint ProcessQueryLimitedInformation = 0x1000;
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(IntPtr h, int flags, StringBuilder name, ref int size);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr h);
}
