using System.Text;

namespace QUALARA.Launcher.Core;

/// <summary>Plain file log + a sink the UI panel reads. Daily files are kept for
///     two weeks.</summary>
public static class Log
{
    private static string? _dir;

    /// <summary>UI-thread marshalling is the platform shim's concern.</summary>
    public static event Action<string>? Line;

    public static void Init(string dir)
    {
        // _dir is set even if creating the folder fails, so later writes still try the file and
        // fail quietly.
        _dir = dir;
        try
        {
            // Pruning happens only here, using last-write time: files untouched for 14 days are
            // deleted.
            Directory.CreateDirectory(dir);
            // forensic value only for a week or two
            foreach (var f in new DirectoryInfo(dir).GetFiles("launcher-*.log"))
                if (f.LastWriteTimeUtc < DateTime.UtcNow.AddDays(-14)) f.Delete();
        }
        catch
        {
        }
    }

    /// <summary>The folder shown in the panel's toolbar.</summary>
    public static string? Folder => _dir;

    public static void Info(string m)
    {
        Write("INFO", m);
    }

    public static void Warn(string m)
    {
        Write("WARN", m);
    }

    public static void Error(string m, Exception? e = null)
    {
        Write("ERROR", e is null ? m : $"{m}: {e}");
    }

    private static void Write(string level, string m)
    {
        var line = $"{DateTime.Now:HH:mm:ss.fff} {level,-5} {m}";
        // Subscribers get every line on the logging thread, before the file write and even before
        // Init.
        Line?.Invoke(line);
        if (_dir is null) return;
        try
        {
            // The lock serialises appends from parallel downloads into one file.
            using (Gate.EnterScope())
            {
                // The file name uses the local date, so lines after midnight go to the next day's
                // file.
                File.AppendAllText(Path.Combine(_dir, $"launcher-{DateTime.Now:yyyyMMdd}.log"),
                    line + Environment.NewLine, Encoding.UTF8);
            }
        }
        catch
        {
            // logging must never take the launcher down
        }
    }

    private static readonly Lock Gate = new();
}
