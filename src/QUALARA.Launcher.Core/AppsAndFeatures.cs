/*
 * Registers the launcher in the current user's uninstall list on Windows and keeps that entry in
 * step with the installed game. Write creates or refreshes the key, SetGame then updates version
 * and size only on a key that already exists, and Remove deletes it; on other systems all three
 * return at once.
 */
using Microsoft.Win32;

namespace QUALARA.Launcher.Core;

/// <summary>
///     Writes the launcher's uninstall entry (HKCU\...\Uninstall).
/// </summary>
public static class AppsAndFeatures
{
    public const string Key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\TalleDex";

    public const string UninstallArg = "--uninstall";

    public static void Write(string root, string launcherExe, string launcherVersion)
    {
        if (!OperatingSystem.IsWindows()) return;
        using var k = Registry.CurrentUser.CreateSubKey(Key, true);
        k.SetValue("DisplayName", "TalleDex");
        k.SetValue("Publisher", "TalleDex");
        k.SetValue("DisplayIcon", $"\"{launcherExe}\",0");
        k.SetValue("InstallLocation", root);
        k.SetValue("UninstallString", $"\"{launcherExe}\" {UninstallArg}");
        k.SetValue("QuietUninstallString", $"\"{launcherExe}\" {UninstallArg}");
        k.SetValue("NoModify", 1, RegistryValueKind.DWord);
        k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        k.SetValue("URLInfoAbout", "https://launcher-site.example");
        // Set only when absent, so a later Write does not replace a game version stored by SetGame
        // with the launcher's version.
        if (k.GetValue("DisplayVersion") is null) k.SetValue("DisplayVersion", launcherVersion);
        if (k.GetValue("InstallDate") is null) k.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
    }

    /// <summary>
    ///     The game version + size — what Windows shows for the entry.
    /// </summary>
    public static void SetGame(string gameVersion, long bytes)
    {
        if (!OperatingSystem.IsWindows()) return;
        using var k = Registry.CurrentUser.OpenSubKey(Key, true);
        if (k is null) return;
        k.SetValue("DisplayVersion", gameVersion);
        // Windows reads this as kilobytes, e.g. 5368709120 bytes becomes 5242880; the clamp keeps
        // huge sizes within a DWord.
        k.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, bytes / 1024), RegistryValueKind.DWord);
    }

    /// <summary>
    ///     Forget that the launcher is installed.
    /// </summary>
    public static void Remove()
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            // Passing false makes a missing key a no-op rather than an error.
            Registry.CurrentUser.DeleteSubKeyTree(Key, false);
        }
        catch
        {
        }
    }
}
