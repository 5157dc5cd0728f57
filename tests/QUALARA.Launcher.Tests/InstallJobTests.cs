using Avalonia.Headless.XUnit;
using QUALARA.Launcher.Core;
using QUALARA.Launcher.Services;
using QUALARA.Launcher.ViewModels;

namespace QUALARA.Launcher.Tests;

/// <summary>Jobs 1–4 and 16–17: what Program and the install panel do.</summary>
public class InstallJobTests
{
    // A launcher stand-in that records the arguments it was started with.
    private static string FakeLauncher(string dir) =>
        TestHome.Script(Path.Combine(dir, "DrasaVex"), "echo \"$@\" > \"$(dirname \"$0\")/started.txt\"");

    /// <summary>
    /// Builds the view model the same way Main does for an executable in that folder.
    /// </summary>
    private static MainViewModel Open(string exe)
    {
        var loc = Installer.Locate(Path.GetDirectoryName(exe)!);
        return new MainViewModel(TestHome.Config(), new InstallLayout(loc.Root), exe, loc.NeedsInstall, loc.MissingDir);
    }

    [Fact]
    public void Version_PrintsTheLauncherVersion()
    {
        var out_ = new StringWriter();
        var was = Console.Out;
        Console.SetOut(out_);
        try { Assert.Equal(0, Program.Main(["--version"])); }
        finally { Console.SetOut(was); }
        // Only the version is printed, followed by a newline.
        Assert.Equal("1.0.0", out_.ToString().Trim());
    }

    [AvaloniaFact]
    public void FirstInstall_CopiesTheLauncherThereRecordsItAndStartsTheCopy()
    {
        using var home = new TestHome();
        var vm = Open(FakeLauncher(Path.Combine(home.Dir, "Downloads")));
        Assert.Equal(Stage.Install, vm.Stage);
        Assert.Equal(InstallLayout.DefaultRoot, vm.InstallFolder);

        // Picking a folder appends mu-international. Picking a folder that already ends in
        // mu-international does not append it again.
        vm.SetInstallFolder(Path.Combine(home.Dir, "Games"));
        var root = Path.Combine(home.Dir, "Games", "mu-international");
        Assert.Equal(root, vm.InstallFolder);
        vm.SetInstallFolder(root);
        Assert.Equal(root, vm.InstallFolder);

        vm.OrbCommand.Execute(null);
        TestHome.WaitFor(() => File.Exists(Path.Combine(root, "started.txt")));
        // The copy is started with --updated-from and this process's id.
        Assert.Equal($"--updated-from {Environment.ProcessId}", File.ReadAllText(Path.Combine(root, "started.txt")).Trim());
        Assert.True(File.GetUnixFileMode(Path.Combine(root, "TalleDexLauncher")).HasFlag(UnixFileMode.UserExecute));
        Assert.Equal(root, new LinuxInstallRegistry().InstallDir);
        Assert.Equal(InstallFind.Found, Installer.Locate(root).Kind);

        // A folder that cannot be made.
        var blocker = Path.Combine(home.Dir, "a-file");
        // A file stands where a folder is needed, so the folder cannot be created and the error
        // shows in Status.
        File.WriteAllText(blocker, "");
        vm.SetInstallFolder(Path.Combine(blocker, "mu-international"));
        vm.OrbCommand.Execute(null);
        Assert.StartsWith("Cannot install there: ", vm.Status);
    }

    [AvaloniaFact]
    public void LocateExisting_AdoptsAGameFolderOrSaysThereIsNone()
    {
        using var home = new TestHome();
        var vm = Open(FakeLauncher(Path.Combine(home.Dir, "Downloads")));

        vm.LocateExisting(Directory.CreateDirectory(Path.Combine(home.Dir, "empty")).FullName);
        Assert.Equal("No MU International game in that folder", vm.Status);

        var root = Path.Combine(home.Dir, "MU");
        TestHome.Script(Path.Combine(root, "Game", "MUOClient.x86_64"), "exit 0");
        vm.LocateExisting(Path.Combine(root, "Game"));   // the Game folder itself names its parent
        TestHome.WaitFor(() => File.Exists(Path.Combine(root, "started.txt")));
        Assert.True(File.Exists(Path.Combine(root, "TalleDexLauncher")));
        Assert.Equal(new InstallLocation(InstallFind.Found, root), Installer.Locate(root));
    }

    [AvaloniaFact]
    public async Task MovedInstall_ShowsTheInstallStageWithTheMovedFolderText()
    {
        using var home = new TestHome();
        var gone = Path.Combine(home.Dir, "moved-away");
        // The recorded folder does not exist.
        new LinuxInstallRegistry().InstallDir = gone;
        var vm = Open(FakeLauncher(Path.Combine(home.Dir, "Downloads")));
        await vm.StartAsync();
        Assert.Equal(Stage.Install, vm.Stage);
        Assert.Equal("Game folder not found", vm.Status);
        Assert.Contains(gone, vm.MissingText);
    }

    [Fact]
    public void Uninstall_RemovesTheInstallButNotTheRunningLauncher_AndIsRefusedWhileOneRuns()
    {
        using var home = new TestHome();
        var root = Path.Combine(home.Dir, "mu-international");
        var exe = TestHome.Script(Path.Combine(root, "TalleDexLauncher"), "exit 0");
        File.WriteAllText(Path.Combine(root, "TalleDexLauncher-1.0.0"), "");
        File.WriteAllText(Path.Combine(root, "notes.txt"), "mine");
        Directory.CreateDirectory(Path.Combine(root, "Game"));
        File.WriteAllText(Path.Combine(root, "Game", "data.bin"), "12345");
        Directory.CreateDirectory(Path.Combine(root, ".qualara"));
        new LinuxInstallRegistry().InstallDir = root;

        // While a SingleInstance is held, another launcher counts as running. Uninstall then
        // returns 1 and leaves Game in place.
        using (new SingleInstance())
            Assert.Equal(1, Program.Main(["--uninstall", "--host", exe]));
        Assert.True(Directory.Exists(Path.Combine(root, "Game")));

        Assert.Equal(0, Program.Main(["--uninstall", "--host", exe]));
        Assert.False(Directory.Exists(Path.Combine(root, "Game")));
        Assert.False(Directory.Exists(Path.Combine(root, ".qualara")));
        Assert.False(File.Exists(Path.Combine(root, "TalleDexLauncher-1.0.0")));
        // The running host executable and the player's own files stay. The versioned launcher copy
        // and the record are removed.
        Assert.True(File.Exists(exe));
        Assert.True(File.Exists(Path.Combine(root, "notes.txt")));
        Assert.Null(new LinuxInstallRegistry().InstallDir);
    }

    [Fact]
    public void SecondStart_BringsTheFirstForwardAndExits()
    {
        using var home = new TestHome();
        using var first = new SingleInstance();
        Assert.True(first.Acquired);
        using var focused = new ManualResetEventSlim();
        Shell.ListenForFocusRequests(focused.Set);

        var exe = TestHome.Script(Path.Combine(home.Dir, "TalleDexLauncher"), "exit 0");
        // The second start signals the first and exits with 0.
        Assert.Equal(0, Program.Main(["--host", exe]));
        Assert.True(focused.Wait(5000));

        // Once the first has gone, a waiting launcher takes over.
        using var second = new SingleInstance();
        // The lock stays with the first instance until it is disposed.
        Assert.False(second.Acquired);
        second.AcquireWhenFree();
        first.Dispose();
        TestHome.WaitFor(() => second.Acquired);
    }
}
