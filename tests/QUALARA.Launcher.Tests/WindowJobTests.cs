/*
 * Runs the launcher executable under a virtual X server and checks the size in its preview PNG,
 * then drives a headless main window through stage changes, minimising, a corner click and
 * closing. Each test works inside a TestHome that its using statement disposes at the end.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using QUALARA.Launcher.Core;
using QUALARA.Launcher.ViewModels;

namespace QUALARA.Launcher.Tests;

/// <summary>Jobs 18 and 19: the render preview and the window.</summary>
public class WindowJobTests
{
    /// <summary>
    /// Each row renders one state, and any extra flags are passed after the --state value.
    /// </summary>
    [Theory]
    [InlineData("Install", "--missing")]
    [InlineData("Downloading")]
    [InlineData("Ready", "--settings", "--tab", "3")]
    public void RenderPreview_WritesA1536x1024Png(string state, params string[] more)
    {
        using var home = new TestHome();
        var png = Path.Combine(home.Dir, "out.png");
        var psi = new ProcessStartInfo("xvfb-run") { RedirectStandardOutput = true, RedirectStandardError = true };
        // xvfb-run's -a option picks a free display number, so parallel runs do not clash.
        foreach (var a in new[] { "-a", Path.Combine(AppContext.BaseDirectory, "DrasaVex"), "--render-preview", png, "--state", state }.Concat(more))
            psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // A hung render fails after 90 seconds instead of blocking the test run.
        Assert.True(p.WaitForExit(90_000));
        Assert.Equal(0, p.ExitCode);
        // The first 24 bytes hold the PNG signature and the IHDR width and height, with "PNG" at
        // bytes 1 to 3.
        var header = File.ReadAllBytes(png)[..24];
        Assert.Equal("PNG", System.Text.Encoding.ASCII.GetString(header, 1, 3));
        Assert.Equal((1536, 1024), (BigEndian(header, 16), BigEndian(header, 20)));
    }

    /// <summary>
    /// Reads four bytes most significant first, so 00 00 06 00 gives 1536.
    /// </summary>
    private static int BigEndian(byte[] b, int at) => b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3];

    [AvaloniaFact]
    public void Window_EmbersStopWhenMinimisedOrPlaying_OrbSpinsWhileBusy_ClickOutsideClosesSettings()
    {
        using var home = new TestHome();
        var unobserved = new List<Exception>();
        // Collects exceptions from faulted tasks that nobody observed, so the forced collection
        // below can expose them.
        TaskScheduler.UnobservedTaskException += (_, e) => unobserved.AddRange(e.Exception.InnerExceptions);
        var layout = new InstallLayout(Path.Combine(home.Dir, "mu"));
        var vm = new MainViewModel(TestHome.Config(), layout, Path.Combine(layout.Root, "TalleDexLauncher"), false) { Stage = Stage.Ready };
        var win = new MainWindow { DataContext = vm };
        win.Show();
        var embers = win.FindControl<Embers>("Embers")!;
        Assert.False(embers.Paused);
        vm.Stage = Stage.Playing;
        Assert.True(embers.Paused);
        vm.Stage = Stage.Ready;
        Assert.False(embers.Paused);
        win.FindControl<Button>("Minimize")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Equal(WindowState.Minimized, win.WindowState);
        Assert.True(embers.Paused);
        GC.Collect(); GC.WaitForPendingFinalizers();   // the stopped orb loops leave no failed task behind
        Assert.DoesNotContain(unobserved, e => e.Message.StartsWith("Looping animations"));
        win.WindowState = WindowState.Normal;

        vm.Stage = Stage.Downloading;
        var spin = (RotateTransform)win.FindControl<Avalonia.Controls.Shapes.Path>("OrbGlyphPath")!.RenderTransform!;
        var sw = Stopwatch.StartNew();
        while (spin.Angle == 0 && sw.ElapsedMilliseconds < 3000) Dispatcher.UIThread.RunJobs();
        Assert.NotEqual(0, spin.Angle);
        vm.Stage = Stage.Ready;
        Assert.Equal(0, spin.Angle);

        vm.SettingsOpen = true;
        // A left press at the top-left corner counts as a click outside the settings panel.
        win.MouseDown(new Point(4, 4), MouseButton.Left);
        Assert.False(vm.SettingsOpen);

        win.FindControl<Button>("CloseButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.False(win.IsVisible);
    }
}
