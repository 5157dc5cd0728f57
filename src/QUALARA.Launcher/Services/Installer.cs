using QUALARA.Launcher.Core;
using QUALARA.Launcher.Core.IO;
using QUALARA.Launcher.Core.Update;
using QUALARA.Launcher.ViewModels;

namespace QUALARA.Launcher.Services;

/// <summary>Where the install is, and making, recording and removing one.</summary>
public static class Installer
{
    /// <summary>
    /// A new registry object is built on each access, chosen by platform.
    /// </summary>
    private static IInstallRegistry Registry => Platform.IsLinux ? new LinuxInstallRegistry() : new WindowsInstallRegistry();

    public static InstallLocation Locate(string exeDir) =>
        InstallLocator.Resolve(Registry, exeDir, InstallLayout.DefaultRoot);

    public static void EnsureRegistered(string root, string exe, bool relocated)
    {
        if (relocated) Log.Info("install relocated to " + root);
        Registry.InstallDir = root;
        AppsAndFeatures.Write(root, exe, LauncherConfig.LauncherVersion.ToString(3));
    }

    public static void RecordGame(string version, long bytes) => AppsAndFeatures.SetGame(version, bytes);

    /// <summary>
    /// Makes <paramref name="folder"/> an install, copies the running launcher into it and starts that
    /// copy, which waits for this process to exit and then downloads the game. Throws when the folder
    /// cannot be written.
    /// </summary>
    public static void Install(string folder, string exe)
    {
        var layout = new InstallLayout(folder);
        // Creating the folder fails here, before anything is copied, when the folder cannot be
        // written.
        Directory.CreateDirectory(layout.Meta);
        var copy = Path.Combine(layout.Root, Platform.LauncherFile);
        SafeFs.CopyReplace(exe, copy);
        // The copy must be executable before it can be started.
        Platform.MakeExecutable(copy);
        EnsureRegistered(layout.Root, copy, false);
        Log.Info($"installed the launcher at {copy}; starting it");
        // Only this process's handle is disposed. The started copy keeps running.
        SelfUpdater.Relaunch(copy).Dispose();
    }

    /// <summary>The same for a folder that already holds the game: the new launcher then verifies it.</summary>
    public static void Adopt(string root, string exe) => Install(root, exe);

    /// <summary><c>--uninstall</c>: removes the located install and forgets it. Returns the exit code.</summary>
    public static int Uninstall(string exePath, bool anotherRunning)
    {
        // Exit code 1 and no files touched while another launcher holds the lock.
        if (anotherRunning)
        {
            Console.Error.WriteLine("The launcher is running. Close it, then uninstall again.");
            return 1;
        }

        var loc = Locate(Path.GetDirectoryName(exePath)!);
        Uninstaller.Result result;
        try
        {
            // An InvalidOperationException here returns before the registration is removed, so the
            // install stays recorded.
            result = Uninstaller.RemoveFiles(new InstallLayout(loc.Root), exePath);
        }
        catch (InvalidOperationException e)
        {
            Console.Error.WriteLine(e.Message);
            return 1;
        }

        // The registration is dropped even when some files could not be removed. Those are listed
        // and the exit code becomes 1.
        AppsAndFeatures.Remove();
        Registry.InstallDir = null;
        Console.WriteLine($"Removed MU International from {loc.Root}: {MainViewModel.Size(result.BytesFreed)} freed.");
        foreach (var f in result.Failed) Console.Error.WriteLine("Could not remove " + f);
        return result.Failed.Count == 0 ? 0 : 1;
    }
}
