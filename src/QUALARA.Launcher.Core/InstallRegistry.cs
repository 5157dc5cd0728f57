using Microsoft.Win32;

namespace QUALARA.Launcher.Core;

/// <summary>Where the launcher records its install root, per user.</summary>
public interface IInstallRegistry
{
    string? InstallDir { get; set; }
}

public sealed class WindowsInstallRegistry : IInstallRegistry
{
    /// <summary>One registry location for every copy of the launcher: a per-executable
    ///     key would diverge as soon as the user has both installed and portable.</summary>
    public const string Key = @"Software\TalleDex";

    private const string Value = "InstallDir";

    public string? InstallDir
    {
        get
        {
            try
            {
                using var k = Registry.CurrentUser.OpenSubKey(Key);
                // An empty or non-string value reads as unset.
                return k?.GetValue(Value) as string is { Length: > 0 } v ? v : null;
            }
            catch
            {
                // Any read failure reads as unset. Resolve then treats the install as fresh or
                // falls back to adoption.
                return null;
            }
        }
        set
        {
            if (value is null)
            {
                using var k0 = Registry.CurrentUser.OpenSubKey(Key, true);
                // A missing key or value is a no-op here.
                k0?.DeleteValue(Value, false);
                return;
            }

            // Write failures propagate to the caller; Resolve catches them.
            using var k = Registry.CurrentUser.CreateSubKey(Key, true);
            k.SetValue(Value, value, RegistryValueKind.String);
        }
    }
}

public sealed class LinuxInstallRegistry : IInstallRegistry
{
    /// <summary>(XdgConfigHome, not SharedData's cache, because the latter is
    ///     machine-local and can be wiped independently of it)</summary>
    public static string Dir => Path.Combine(Platform.XdgConfigHome, "talledex");

    private static string FilePath => Path.Combine(Dir, "install-dir");

    public string? InstallDir
    {
        get
        {
            try
            {
                // Trim drops the newline the setter appends.
                return File.Exists(FilePath) && File.ReadAllText(FilePath).Trim() is { Length: > 0 } t ? t : null;
            }
            catch
            {
                return null;
            }
        }
        set
        {
            if (value is null)
            {
                try
                {
                    // A missing file or a failed delete is ignored.
                    File.Delete(FilePath);
                }
                catch
                {
                }

                return;
            }

            Directory.CreateDirectory(Dir);
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, value + "\n");
            // Writing to .tmp and renaming means a reader never sees a partial path.
            File.Move(tmp, FilePath, true);
        }
    }

    /// <summary>
    ///     Removes the whole config folder.
    /// </summary>
    public static void Forget()
    {
        try
        {
            // Deletes everything under Dir, not just the install-dir file.
            if (Directory.Exists(Dir)) Directory.Delete(Dir, true);
        }
        catch
        {
        }
    }
}
