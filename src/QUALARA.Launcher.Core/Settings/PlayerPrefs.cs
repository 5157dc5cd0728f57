using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Win32;

namespace QUALARA.Launcher.Core.Settings;

/// <summary>
/// The game settings the UI sets (resolution, fullscreen, etc.) — persisted EXACTLY
/// where Unity puts <c>PlayerPrefs</c>, because this IS the settings store the game
/// itself reads. This is also why the launcher and the game can't disagree about
/// settings: there is only ever one.
///
/// Windows: a key under HKCU (see <see cref="MigrateLegacy"/> for the carry-over
/// from the older key). Linux: Unity writes this as plain XML at
/// <c>$XDG_CONFIG_HOME/unity3d/&lt;CompanyName&gt;/&lt;ProductName&gt;/prefs</c>;
/// the registry value name is <c>&lt;Name&gt;_h&lt;DJBHash&gt;</c>.
/// </summary>
public sealed class PlayerPrefs
{
    private readonly string subKey;

    /// <summary>
    /// The Linux prefs file path — null on Windows, where HKCU owns this store.
    /// </summary>
    public string? LinuxFile { get; init; }

    public PlayerPrefs(string subKey)
    {
        this.subKey = subKey;
        // Every non-Windows OS uses the XML file. Resolving it may copy an existing prefs file as
        // a side effect.
        LinuxFile = OperatingSystem.IsWindows() ? null : LinuxFileFor(subKey);
    }

    /// <summary>
    /// Whatever Unity's <c>PlayerPrefs.SetString/SetInt</c> wrote under a legacy
    /// key is carried over, so no hardcoded list of settings is needed. Runs once:
    /// a HKCU marker value in the new key makes every later launch a no-op. Values
    /// already present in the new key (the user's current choice) are never
    /// overwritten.
    /// </summary>
    public const string MigratedMarker = "MUO.MigratedFrom.MUO-Reconstruction";

    public static bool MigrateLegacy(string subKey, IReadOnlyList<string>? legacyKeys = null)
    {
        if (!OperatingSystem.IsWindows())
            return false;
        try
        {
            // The new key is created even when there turns out to be nothing to carry over.
            using var dst = Registry.CurrentUser.CreateSubKey(subKey, true)!;
            if (dst.GetValue(MigratedMarker) != null)
                return false;

            var from = 0;
            foreach (var legacyKey in legacyKeys ?? LegacySubKeys)
            {
                using var src = Registry.CurrentUser.OpenSubKey(legacyKey);
                if (src == null)
                    continue;
                foreach (var name in src.GetValueNames())
                {
                    if (dst.GetValue(name) != null)
                        continue; // the user already chose a value under the new key
                    // Values are read unexpanded and written with their original kind, so Unity's
                    // binary strings and DWORD ints keep their format.
                    dst.SetValue(name,
                        src.GetValue(name, null,
                            RegistryValueOptions.DoNotExpandEnvironmentNames)!,
                        src.GetValueKind(name));
                    from++;
                }
                // Only the first legacy key that exists is copied; the return skips any later
                // ones. If none exists, no marker is written and the whole check repeats on the
                // next launch.
                dst.SetValue(MigratedMarker, 1, RegistryValueKind.DWord);
                Log.Info($"prefs: carried {from} value(s) from HKCU\\{legacyKey} "
                         + $"to HKCU\\{subKey}");
                return true;
            }
        }
        catch (Exception e)
        {
            Log.Warn("prefs: legacy carry-over failed: " + e.Message);
        }
        return false;
    }

    /// <summary>Keys an older layout wrote its settings under.</summary>
    public static readonly string[] LegacySubKeys =
    {
        @"Software\MUO-Reconstruction\MU International",
    };

    /// <summary>Unity's prefs path layout:
    /// <c>XDG_CONFIG_HOME/unity3d/&lt;CompanyName&gt;/&lt;ProductName&gt;/prefs</c>.
    /// Company and product are taken from the last two components of the subKey;
    /// too short a subKey falls back to <c>DefaultCompany</c> and the subKey
    /// itself.</summary>
    public static string LinuxPathFor(string subKey)
    {
        // For example, "Software\MUO-Reconstruction\MU International" gives company
        // "MUO-Reconstruction" and product "MU International". Two parts give DefaultCompany plus
        // the last part, and one part uses the whole subKey as the product.
        var parts = subKey.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        var company = parts.Length >= 3 ? parts[^2] : "DefaultCompany";
        var product = parts.Length >= 2 ? parts[^1] : subKey;
        return Path.Combine(Platform.XdgConfigHome, "unity3d", company, product,
            "prefs");
    }

    /// <summary>The prefs file used when company and product are unknown.</summary>
    public static string LinuxUnresolvedPath =>
        Path.Combine(Platform.XdgConfigHome, "unity3d", "unknown", "unknown",
            "prefs");

    /// <summary>LinuxPathFor, except when that exact path doesn't exist yet: then
    /// the newest existing legacy or unresolved prefs file that holds one of our
    /// own <c>MUO.</c> prefs is copied to it first.</summary>
    public static string LinuxFileFor(string subKey)
    {
        var path = LinuxPathFor(subKey);
        try
        {
            if (File.Exists(path))
                return path;
            // Only candidates containing name="MUO. qualify, and the most recently written one
            // wins. Any read or copy error lands in the catch, and the path is still returned.
            var ours =
                LegacySubKeys.Select(LinuxPathFor)
                    .Append(LinuxUnresolvedPath)
                    .Where(f => File.Exists(f)
                        && File.ReadAllText(f).Contains("name=\"MUO."))
                    .OrderByDescending(File.GetLastWriteTimeUtc)
                    .FirstOrDefault();
            if (ours != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.Copy(ours, path);
                Log.Info($"prefs: adopted {ours} as {path}");
            }
        }
        catch (Exception e)
        {
            // Adoption is best-effort: the key path stays the truth.
            Log.Warn("prefs: could not adopt a legacy prefs file: " + e.Message);
        }
        return path;
    }

    /// <summary>DJB2 (<c>hash = hash * 33 ^ byte</c>, seed 5381) over the key's
    /// UTF-8 bytes — Unity's PlayerPrefs hash.</summary>
    public static uint Hash(string key)
    {
        uint h = 5381;
        foreach (var b in Encoding.UTF8.GetBytes(key))
            unchecked
            {
                // XOR, not addition, with 32-bit wraparound. For example, "a" gives 5381*33 =
                // 177573, and 177573 ^ 97 = 177604, so ValueName("a") is "a_h177604".
                h = (h * 33) ^ b;
            }
        return h;
    }

    /// <summary>The registry value name Unity uses for a PlayerPrefs key.</summary>
    public static string ValueName(string key) => $"{key}_h{Hash(key)}";

    public string? GetString(string key)
    {
        if (LinuxFile != null)
        {
            var e = XmlGet(key);
            // An entry stored with another type, such as "int", reads as null here.
            return e is { Type: "string" } ? DecodeString(e.Value) : null;
        }
        using var k = Registry.CurrentUser.OpenSubKey(subKey);
        // Registry string = bytes + ONE extra trailing 0 byte; read
        // up to the first zero.
        if (k?.GetValue(ValueName(key)) is not byte[] b)
            return null;
        // Reads up to the first zero byte, or the whole buffer if there is none.
        var end = Array.IndexOf(b, (byte)0);
        return Encoding.UTF8.GetString(b, 0, end < 0 ? b.Length : end);
    }

    public void SetString(string key, string value)
    {
        if (LinuxFile != null)
        {
            XmlSet(key, "string",
                   Convert.ToBase64String(Encoding.UTF8.GetBytes(value)));
            return;
        }
        using var k = Registry.CurrentUser.CreateSubKey(subKey, true)!;
        var b = Encoding.UTF8.GetBytes(value);
        var buf = new byte[b.Length + 1];
        b.CopyTo(buf, 0); // + the trailing 0, as Unity writes it on Windows
        k.SetValue(ValueName(key), buf, RegistryValueKind.Binary);
    }

    public int? GetInt(string key)
    {
        if (LinuxFile != null)
        {
            var e = XmlGet(key);
            return e is { Type: "int" } && int.TryParse(e.Value,
                       NumberStyles.Integer, CultureInfo.InvariantCulture, out var v)
                ? v
                : null;
        }
        using var k = Registry.CurrentUser.OpenSubKey(subKey);
        // Only a DWORD value, which the registry returns as int, is accepted; anything else reads
        // as null.
        return k?.GetValue(ValueName(key)) is int i ? i : null;
    }

    public void SetInt(string key, int value)
    {
        if (LinuxFile != null)
        {
            XmlSet(key, "int", value.ToString(CultureInfo.InvariantCulture));
            return;
        }
        using var k = Registry.CurrentUser.CreateSubKey(subKey, true)!;
        k.SetValue(ValueName(key), value, RegistryValueKind.DWord);
    }

    /// <summary>Text-typed pref: Unity writes strings as base64 of their UTF-8
    /// bytes. A value that does NOT decode as base64 is used as-is, so a
    /// plain-text prefs file never reads as empty.</summary>
    internal static string DecodeString(string v)
    {
        // Trimmed because the file is loaded with whitespace preserved.
        v = v.Trim();
        if (v.Length == 0)
            return "";
        try
        {
            var b = Convert.FromBase64String(v);
            // Strict UTF-8 decoding throws on invalid bytes. That exception is an
            // ArgumentException, so such values also fall back to the raw text.
            return new UTF8Encoding(false, true).GetString(b).TrimEnd('\0');
        }
        catch (FormatException)
        {
            return v; // plain text, not base64
        }
        catch (ArgumentException)
        {
            return v; // malformed base64 — treat as the literal it is
        }
    }

    // ---- the game's own prefs file (Unity Linux) ----
    // Plain XML, LF + tab, no XML declaration:
    // <unity_prefs version_major="1" version_minor="1">\n\t<pref name="k" type="string">b64</pref>\n</unity_prefs>
    private XDocument? Load()
    {
        try
        {
            return Read();
        }
        catch (Exception e)
        {
            // Corrupt/locked prefs: log and treat as empty rather than crash read paths.
            Log.Warn("prefs " + LinuxFile! + ": " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Throws on malformed XML or an I/O error, and returns null only when the file is absent.
    /// </summary>
    private XDocument? Read() =>
        File.Exists(LinuxFile!) ? XDocument.Load(LinuxFile!, LoadOptions.PreserveWhitespace) : null;

    private Entry? XmlGet(string key)
    {
        // LAST match: if a key appears more than once, the latest entry wins.
        var el = Load()?.Root?.Elements("pref")
                           .LastOrDefault(e => (string?)e.Attribute("name") == key);
        return el == null ? null : new Entry((string?)el.Attribute("type") ?? "", el.Value);
    }

    private void XmlSet(string key, string type, string value)
    {
        // Read(), not Load(): a file that exists but cannot be read must not be replaced by this one key.
        var doc = Read() ?? new XDocument(new XElement("unity_prefs",
            new XAttribute("version_major", "1"), new XAttribute("version_minor", "1")));
        var root = doc.Root!;
        // Updates the last duplicate, the same entry XmlGet reads.
        var el = root.Elements("pref").LastOrDefault(e => (string?)e.Attribute("name") == key);
        if (el == null)
        {
            el = new XElement("pref", new XAttribute("name", key), new XAttribute("type", type));
            // The tab and newline keep Unity's layout, since the document is loaded with
            // whitespace preserved.
            root.Add(new XText("\t"), el, new XText("\n"));
        }
        // The type is overwritten too, so writing an int over a string key changes its type.
        el.SetAttributeValue("type", type);
        el.Value = value;
        Directory.CreateDirectory(Path.GetDirectoryName(LinuxFile!)!);
        // The full document goes to a temp file first, and the prefs file is only replaced once
        // the write has finished.
        var tmp = LinuxFile! + ".qualara-tmp";
        // omitXmlDeclaration: '<?xml version="1.0"?>' is NOT what Unity writes.
        using (var w = XmlWriter.Create(tmp, new XmlWriterSettings { OmitXmlDeclaration = true, Encoding = new UTF8Encoding(false) }))
            doc.Save(w);
        File.Move(tmp, LinuxFile!, true);
    }

    private sealed record Entry(string Type, string Value);
}
