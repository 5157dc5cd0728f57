using QUALARA.Launcher.Core;
using QUALARA.Launcher.Core.Update;
using QUALARA.Launcher.Services;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;

namespace QUALARA.Launcher;

internal static partial class Program
{
    internal const string WindowTitle = "MU International";

    [STAThread]
    public static int Main(string[] args)
    {
        // --version answers before the single-instance lock, so it also works while a launcher is
        // running.
        if (args.Contains("--version")) { Console.WriteLine(LauncherConfig.LauncherVersion.ToString(3)); return 0; }

        var path = LegacyHost.LauncherPath(args);
        SelfUpdater.CleanupAfterUpdate(args, path);

        // Uninstall checks the lock only to refuse while another launcher runs. It never waits for
        // it.
        if (args.Contains(AppsAndFeatures.UninstallArg))
        {
            using var held = new SingleInstance();
            return Installer.Uninstall(path, !held.Acquired);
        }

        bool preview = args.Contains("--render-preview");
        using var single = new SingleInstance();
        // An update relaunch (or a self-only update that exits without repainting)
        // must be RELIABLE, not hopeful: never focus-away-and-exit — that strands the
        // new child with nothing on screen if the parent has not released the lock.
        // Wait out the parent's exit, then take over the single instance ourselves.
        if (!single.Acquired && !preview && !args.Contains(SelfUpdater.RelaunchArg)) { Shell.FocusExisting(WindowTitle); return 0; }
        // The preview never takes the lock. A relaunch child waits for it in the background while
        // it starts up.
        if (!preview) single.AcquireWhenFree();

        AppDomain.CurrentDomain.UnhandledException += (_, e) => Log.Error("unhandled", e.ExceptionObject as Exception);
        // Faulted tasks nobody awaited are logged and marked observed.
        TaskScheduler.UnobservedTaskException += (_, e) => { Log.Error("unobserved task", e.Exception); e.SetObserved(); };

        App.Args = args;
        // Old runtimes are pruned only on a normal start, not straight after a self-update.
        if (SelfUpdater.UpdatedFrom(args) == null) LegacyHost.PruneOldRuntimes();
        NativeBootstrap.Run();
        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }
}
