using QUALARA.Launcher.Core;
using QUALARA.Launcher.Core.IO;
using QUALARA.Launcher.Core.Settings;

namespace QUALARA.Launcher.Tests;

/// <summary>The rules the install and settings jobs rest on.</summary>
public class CoreRuleTests
{
    /// <summary>
    /// An in-memory registry, so a test can see whether Resolve wrote an adopted folder back
    /// without touching the user's own record.
    /// </summary>
    private sealed class MemoryRegistry : IInstallRegistry
    {
        public string? InstallDir { get; set; }
    }

    [Fact]
    public void InstallLocator_Resolve_PrefersTheRecordedRoot_ThenAdopts_ElseFreshOrMissing()
    {
        using var home = new TestHome();
        string Dir(string name) => Directory.CreateDirectory(Path.Combine(home.Dir, name)).FullName;
        var (recorded, beside, fallback) = (Dir("recorded"), Dir("beside"), Path.Combine(home.Dir, "default"));
        // With .qualara in it, the recorded folder counts as an install and comes back as Found.
        Directory.CreateDirectory(Path.Combine(recorded, ".qualara"));

        var reg = new MemoryRegistry { InstallDir = recorded };
        Assert.Equal(new InstallLocation(InstallFind.Found, recorded), InstallLocator.Resolve(reg, beside, fallback));

        // Gone: a game beside the launcher is adopted and recorded; .qualara alone is no game.
        reg.InstallDir = Path.Combine(home.Dir, "gone");
        Directory.CreateDirectory(Path.Combine(beside, ".qualara"));
        Assert.Equal(InstallFind.Missing, InstallLocator.Resolve(reg, beside, fallback).Kind);
        Directory.CreateDirectory(Path.Combine(beside, "Game"));
        Assert.Equal(new InstallLocation(InstallFind.Adopted, beside), InstallLocator.Resolve(reg, beside, fallback));
        // Adopting a folder also records it in the registry.
        Assert.Equal(beside, reg.InstallDir);

        var missing = InstallLocator.Resolve(new MemoryRegistry { InstallDir = "/nowhere/mu" }, Dir("empty"), fallback);
        // Missing offers the fallback as its root and keeps the recorded folder as the third
        // value, for the message.
        Assert.Equal(new InstallLocation(InstallFind.Missing, fallback, "/nowhere/mu"), missing);
        Assert.True(missing.NeedsInstall);
        // Nothing is recorded and there is no folder beside the launcher, so this is a fresh
        // install.
        Assert.Equal(InstallFind.Fresh, InstallLocator.Resolve(new MemoryRegistry(), null, fallback).Kind);
    }

    [Fact]
    public void InstallLocator_AsInstallRoot_NeverNestsUnderTheGameFolder()
    {
        using var home = new TestHome();
        var withExe = Path.Combine(home.Dir, "a");
        TestHome.Script(Path.Combine(withExe, "Game", "MUOClient.x86_64"), "exit 0");
        var installed = Directory.CreateDirectory(Path.Combine(home.Dir, "b", ".qualara")).Parent!.FullName;
        Directory.CreateDirectory(Path.Combine(installed, "Game"));

        // A trailing separator is dropped. A folder whose Game subfolder holds the executable is
        // itself the root.
        Assert.Equal(withExe, InstallLocator.AsInstallRoot(withExe + "/", "Game", "MUOClient.x86_64"));
        // Naming the Game folder itself gives its parent, so an install is never nested inside
        // Game.
        Assert.Equal(withExe, InstallLocator.AsInstallRoot(Path.Combine(withExe, "Game"), "Game", "MUOClient.x86_64"));
        // Here Game has no executable, but its parent holds .qualara, so the parent is still the
        // root.
        Assert.Equal(installed, InstallLocator.AsInstallRoot(Path.Combine(installed, "Game"), "Game", "MUOClient.x86_64"));
        // Neither the executable nor .qualara is found, so there is no root.
        Assert.Null(InstallLocator.AsInstallRoot(home.Dir, "Game", "MUOClient.x86_64"));
    }

    [Fact]
    public void Uninstaller_RefusesAFolderThatIsNoInstall_AndLeavesAnEmptiedRootGone()
    {
        using var home = new TestHome();
        var plain = Directory.CreateDirectory(Path.Combine(home.Dir, "plain")).FullName;
        File.WriteAllText(Path.Combine(plain, "TalleDexLauncher"), "");
        // A launcher file alone does not make an install: the folder is refused and nothing in it
        // is deleted.
        Assert.Throws<InvalidOperationException>(() => Uninstaller.RemoveFiles(new InstallLayout(plain), null));
        Assert.True(File.Exists(Path.Combine(plain, "TalleDexLauncher")));

        var root = Path.Combine(home.Dir, "mu");
        File.WriteAllText(Directory.CreateDirectory(Path.Combine(root, "Game")).FullName + "/a.bin", "1234");
        Directory.CreateDirectory(Path.Combine(root, ".qualara"));
        File.WriteAllText(Path.Combine(root, "TalleDexLauncher"), "");
        // The empty launcher file goes too. Only a.bin's four bytes count, and the emptied root
        // itself is removed.
        var result = Uninstaller.RemoveFiles(new InstallLayout(root), null);
        Assert.Equal(4, result.BytesFreed);
        Assert.Empty(result.Failed);
        Assert.False(Directory.Exists(root));
    }

    [Fact]
    public void PlayerPrefs_WritesUnitysPrefsFile_Base64Strings_LastEntryWins()
    {
        using var home = new TestHome();
        var prefs = new PlayerPrefs(@"Software\SOLRIVIA\TalleDex");
        // The path is XDG_CONFIG_HOME/unity3d/ followed by the last two parts of the key. TestHome
        // points XDG_CONFIG_HOME at Dir/config.
        Assert.Equal(Path.Combine(home.Dir, "config", "unity3d", "SOLRIVIA", "TalleDex", "prefs"), prefs.LinuxFile);
        prefs.SetString("Settings", "{\"Version\":7}");
        prefs.SetInt("UnityGraphicsQuality", 4);
        var text = File.ReadAllText(prefs.LinuxFile!);
        Assert.StartsWith("<unity_prefs version_major=\"1\" version_minor=\"1\">", text);
        // Strings are stored as base64 of their UTF-8 bytes.
        Assert.Contains($"<pref name=\"Settings\" type=\"string\">{Convert.ToBase64String("{\"Version\":7}"u8.ToArray())}</pref>", text);
        Assert.Equal(("{\"Version\":7}", 4), (prefs.GetString("Settings"), prefs.GetInt("UnityGraphicsQuality")));

        // A hand-written file: plain text reads as itself, a repeated key reads its last value.
        File.WriteAllText(prefs.LinuxFile!, "<unity_prefs><pref name=\"k\" type=\"string\">first</pref><pref name=\"k\" type=\"string\">plain text</pref><pref name=\"n\" type=\"string\">7</pref></unity_prefs>");
        Assert.Equal("plain text", prefs.GetString("k"));
        Assert.Null(prefs.GetInt("n"));   // a string is no int
        // A value name is the key, then "_h", then the key's hash.
        Assert.Equal("Settings_h" + PlayerPrefs.Hash("Settings"), PlayerPrefs.ValueName("Settings"));
        // 5381 * 33 = 177573. XOR with 'a' (97) gives 177604, because * binds tighter than ^.
        Assert.Equal(5381u * 33 ^ 'a', PlayerPrefs.Hash("a"));
    }

    [Theory]
    [InlineData(0, 0, false, false)]
    [InlineData(2, 1, false, false)]
    [InlineData(3, 2, true, false)]
    [InlineData(5, 3, true, true)]
    public void GameSettingsStore_PresetSetsEveryQualityField(int level, int lighting, bool bloom, bool sunshine)
    {
        using var home = new TestHome();
        var prefs = new PlayerPrefs(@"Software\SOLRIVIA\TalleDex");
        prefs.SetString("Settings", "{\"Version\":7,\"Custom\":\"kept\"}");
        var store = new GameSettingsStore(prefs);
        store.Load();
        store.ApplyPreset(level);
        store.Save();
        // The store is loaded again, so the asserts see what was written rather than what is held
        // in memory.
        store.Load();
        Assert.Equal((level, lighting, level, bloom, sunshine),
            (store.QualityLevel, store.LightingMode, store.GrassLevel, store.GetBool("Bloom"), store.GetBool("Sunshine")));
        Assert.Contains("\"Custom\":\"kept\"", prefs.GetString("Settings"));   // unknown fields carried through
        // View distance is level / 6 * 0.5 + 0.3. For level 3 that is 0.55.
        Assert.Equal(level / 6f * 0.5f + 0.3f, store.ViewDistance, 4);
    }

    [Fact]
    public void GameSettingsStore_ABlobOfAnotherVersionIsNotEditable()
    {
        using var home = new TestHome();
        var prefs = new PlayerPrefs(@"Software\SOLRIVIA\TalleDex");
        prefs.SetString("Settings", "{\"Version\":6}");
        var store = new GameSettingsStore(prefs);
        store.Load();
        // Only a Version 7 blob can be edited. Saving any other version throws instead of
        // overwriting it.
        Assert.False(store.CanEdit);
        Assert.Throws<InvalidOperationException>(store.Save);
    }

    [Fact]
    public void LaunchOptions_GameArgs_OnlyWhenOverriding_FullscreenFlagOnlyOnWindows()
    {
        var o = new LaunchOptions { Width = 1280, Height = 720, Mode = WindowMode.Windowed, Monitor = 2, GameWindowCount = 9 };
        // Without OverrideDisplay no display arguments are passed at all.
        Assert.Empty(o.GameArgs(linux: true));
        o.OverrideDisplay = true;
        Assert.Equal(["-screen-width", "1280", "-screen-height", "720", "-window-mode", "windowed", "-monitor", "2"], o.GameArgs(linux: true));
        o.Mode = WindowMode.Exclusive;
        // -screen-fullscreen 1 is added only when linux is false and the mode is Exclusive.
        Assert.Equal(["-screen-width", "1280", "-screen-height", "720", "-window-mode", "exclusive", "-screen-fullscreen", "1", "-monitor", "2"], o.GameArgs(linux: false));
        // A count of 9 is over the limit and reads back as MaxGameWindows.
        Assert.Equal(LaunchOptions.MaxGameWindows, o.GameWindowCount);
    }

    /// <summary>
    /// Besides escapes (.., absolute, drive-relative), a path is refused if a segment ends in a dot
    /// or a space, or if a segment is empty.
    /// </summary>
    [Theory]
    [InlineData("../escape")]
    [InlineData("/etc/passwd")]
    [InlineData("C:evil")]
    [InlineData("dir./file")]
    [InlineData("file ")]
    [InlineData("a//b")]
    public void SafeFs_ResolveUnder_RefusesPathsThatLeaveOrTrickTheRoot(string relative) =>
        Assert.Throws<InvalidDataException>(() => SafeFs.ResolveUnder("/srv/game", relative));

    /// <summary>
    /// A trailing separator on the root does not double the separator in the result.
    /// </summary>
    [Fact]
    public void SafeFs_ResolveUnder_KeepsANestedPathUnderTheRoot() =>
        Assert.Equal("/srv/game/Data/x/y.bin", SafeFs.ResolveUnder("/srv/game/", "Data/x/y.bin"));
}
