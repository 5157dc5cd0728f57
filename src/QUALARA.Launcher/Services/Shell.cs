using System.Diagnostics;
using System.IO.Pipes;
using QUALARA.Launcher.Core;

namespace QUALARA.Launcher.Services;

/// <summary>What the launcher hands to the desktop: links, folders, and the running launcher.</summary>
public static class Shell
{
    // Per user, so two people on one machine each keep their own launcher.
    private static string PipeName(string title) => $"{title}.{Environment.UserName}";

    /// <summary>Asks the launcher that is already running to bring its window forward.</summary>
    public static void FocusExisting(string title)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName(title), PipeDirection.Out);
            // Waits at most 2 s for the running launcher. A failure is only logged, and Main still
            // exits with 0.
            pipe.Connect(2000);
            // The listener acts on a byte of 1 only.
            pipe.WriteByte(1);
        }
        catch (Exception e)
        {
            Log.Warn("focus the running launcher: " + e.Message);
        }
    }

    /// <summary>Answers <see cref="FocusExisting"/> for as long as this process runs.</summary>
    public static void ListenForFocusRequests(Action focus)
    {
        var name = PipeName(Program.WindowTitle);
        new Thread(() =>
        {
            while (true)
            {
                try
                {
                    // With maxInstances 1, creating the server throws while another process owns
                    // the name. The loop then sleeps and tries again.
                    using var pipe = new NamedPipeServerStream(name, PipeDirection.In, 1);
                    pipe.WaitForConnection();
                    // focus is called on this background thread, not the UI thread. Any other byte
                    // is ignored.
                    if (pipe.ReadByte() == 1) focus();
                }
                catch (Exception e)
                {
                    // Usually the previous launcher still owns the name during an update hand-over.
                    Log.Warn("focus requests: " + e.Message);
                    // This keeps a name that stays taken from turning the loop into a busy spin.
                    Thread.Sleep(1000);
                }
            }
        }) { IsBackground = true, Name = "focus-requests" }.Start();
    }

    public static void OpenUrl(string? url)
    {
        // A null or blank URL (a feed link not set, a card without one) opens nothing.
        if (string.IsNullOrWhiteSpace(url)) return;
        Open(url);
    }

    public static void OpenFolder(string path) => Open(path);

    private static void Open(string target)
    {
        try
        {
            // Shell execution opens a URL or a folder in its default handler. The process handle
            // is disposed at once.
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception e)
        {
            Log.Warn($"open {target}: {e.Message}");
        }
    }
}
