using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using QUALARA.Launcher.Core;
using QUALARA.Launcher.Core.Settings;
using QUALARA.Launcher.Core.Update;
using QUALARA.Launcher.Services;
using QUALARA.Launcher.ViewModels;

namespace QUALARA.Launcher;

public class App : Application
{
    /// <summary>Command-line args, handed to us at platform init.</summary>
    public static string[] Args { get; set; } = Array.Empty<string>();

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // The .exe location is how we find the install now. Anchor everything off it.
            var exe = LegacyHost.LauncherPath(Args);
            var dir = Path.GetDirectoryName(exe)!;

            // Interactive preview never touches disk.
            var previewPath = Arg("--render-preview");
            var loc = previewPath == null ? Installer.Locate(dir)
              : new InstallLocation(InstallFind.Direct, dir, Args.Contains("--missing") ? @"D:\Games\MU International" : null);
            var layout = new InstallLayout(loc.Root, LauncherConfig.Production.GameFolder);

            if (!loc.NeedsInstall)
            {
                // Wire logging at the final root before touching anything.
                Log.Init(layout.Logs);

                // Register here too, not just after an install.
                if (previewPath == null)
                    Installer.EnsureRegistered(layout.Root, exe, loc.Kind == InstallFind.OrphanRelocated);
            }
            Log.Info($"launcher {LauncherConfig.LauncherVersion} at {exe}: install {loc.Kind} {loc.Root}{(loc.MissingDir == null ? "" : $" (missing: {loc.MissingDir})")}");

            if (previewPath == null)
                PlayerPrefs.MigrateLegacy(LauncherConfig.Production.PlayerPrefsKey);

            var vm = new MainViewModel(LauncherConfig.Production, layout, exe, loc.NeedsInstall, loc.MissingDir);
            var win = new MainWindow { DataContext = vm };
            desktop.MainWindow = win;

            if (previewPath is { } png)
            {
                vm.FillPreview(Enum.TryParse<Stage>(Arg("--state") ?? "Downloading", true, out var stage) ? stage : Stage.Downloading);
                vm.SettingsOpen = Args.Contains("--settings");
                if (vm.SettingsOpen) vm.Settings.Reload();
                // --tab opens the settings modal on that pane.
                if (Arg("--tab") is { } tabArg) vm.Settings.SelectTabCommand.Execute(tabArg);
                win.RenderPreviewAndExit(png);
            }
            else
            {
                // Wire the cross-process focus request. A second launch of the launcher asks THIS
                // process, which is the one holding the window, to come forward.
                Shell.ListenForFocusRequests(() => Avalonia.Threading.Dispatcher.UIThread.Post(
                    () =>
                    {
                        if (!win.IsVisible) return; // hidden while running

                        if (win.WindowState == WindowState.Minimized) win.WindowState = WindowState.Normal;
                        win.Activate();
                    }));

                // The heavy stuff waits until the window is actually up, so there's nothing slow before the first frame.
                bool started = false;
                win.Opened += async (_, _) =>
                {
                    if (started) return;
                    started = true;
                    SelfUpdater.ReportStarted(Args);
                    _ = SelfUpdater.FinishAfterUpdateAsync(Args, exe);
                    await vm.StartAsync();
                };
            }
        }
        base.OnFrameworkInitializationCompleted();
    }

    private static string? Arg(string name)
    {
        var i = Array.IndexOf(Args, name);
        return i >= 0 && i + 1 < Args.Length ? Args[i + 1] : null;
    }

    public static void Shutdown()
    {
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime d)
            d.Shutdown();
    }

    public static void SetMainWindowVisible(bool visible)
    {
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime d && d.MainWindow is { } w)
        {
            if (visible) { w.Show(); w.Activate(); }
            else w.Hide();
        }
    }
}
