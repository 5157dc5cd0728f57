using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace QUALARA.Launcher.Core.Settings;

/// <summary>
/// The game's graphics/audio preferences, which it stores as a single JSON blob under the "Settings"
/// PlayerPrefs key. Known fields are read and written directly; unknown fields are carried through
/// unchanged in the parsed document.
/// </summary>
public sealed class GameSettingsStore
{
    public const int BlobVersion = 7;
    private const string Key = "Settings";
    private const string QualityKey = "UnityGraphicsQuality";
    private readonly PlayerPrefs _prefs;
    private JsonObject _doc = new();

    /// <summary>True once the game has written its settings blob; editing a store without one would write defaults the game rejects.</summary>
    public bool Existed { get; private set; }

    public GameSettingsStore(PlayerPrefs prefs) => _prefs = prefs;

    public void Load()
    {
        var json = _prefs.GetString(Key);
        Existed = false;
        _doc = new();
        if (json == null) return;
        try
        {
            // Only a JSON object whose Version equals BlobVersion is adopted. A missing or
            // different Version, a non-object, or invalid JSON leaves an empty document with
            // Existed false.
            if (JsonNode.Parse(json) is JsonObject o && (o["Version"]?.GetValue<int>() ?? -1) == BlobVersion) { _doc = o; Existed = true; }
        }
        catch (JsonException) { }
    }

    /// <summary>False when there is no blob to edit or its Version doesn't match what this build wrote.</summary>
    public bool CanEdit => Existed;

    public void Save()
    {
        if (!Existed) throw new InvalidOperationException("No game settings yet; start the game once first.");
        // The version is stamped on every save, so a loaded blob always goes back out as
        // BlobVersion.
        _doc["Version"] = BlobVersion;
        _prefs.SetString(Key, _doc.ToJsonString());
    }

    // Field access. Defaults apply when a key is missing.
    public bool GetBool(string f, bool def = false) => _doc[f] is JsonValue v && v.TryGetValue<bool>(out var b) ? b : def;
    public void SetBool(string f, bool v) => _doc[f] = v;
    public int GetInt(string f, int def = 0) =>
        _doc[f] is JsonValue v ? (v.TryGetValue<int>(out var i) ? i : v.TryGetValue<double>(out var d) ? (int)d : def) : def;
    public void SetInt(string f, int v) => _doc[f] = v;
    public float GetFloat(string f, float def = 0f)
    {
        if (_doc[f] is not JsonValue v) return def;
        if (v.TryGetValue<double>(out var d)) return (float)d;
        return def;
    }
    public void SetFloat(string f, float v) =>
        _doc[f] = JsonValue.Create(double.Parse(((double)v).ToString("R", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture));

    /// <summary>PlayerPrefs int (what Unity's QualitySettings writes), or null when never set.</summary>
    public int? QualityLevel
    {
        get => _prefs.GetInt(QualityKey);
        // Assigning null does nothing, so this never removes the key. Other values are clamped to
        // 0..5.
        set { if (value is { } v) _prefs.SetInt(QualityKey, Math.Clamp(v, 0, 5)); }
    }

    // -- typed conveniences over the raw ints the game serializes --
    public int MaxFrameRate { get => Math.Clamp(GetInt("MaxFrameRate", 1), 0, 8); set => SetInt("MaxFrameRate", Math.Clamp(value, 0, 8)); }
    public int AntiAliasing { get => Math.Clamp(GetInt("AntiAliasing", 0), 0, 4); set => SetInt("AntiAliasing", Math.Clamp(value, 0, 4)); }
    public int LightingMode { get => Math.Clamp(GetInt("LightingMode", 3), 0, 3); set => SetInt("LightingMode", Math.Clamp(value, 0, 3)); }
    public int GrassLevel { get => Math.Clamp(GetInt("GrassLevel", 3), 0, 5); set => SetInt("GrassLevel", Math.Clamp(value, 0, 5)); }
    public float ViewDistance { get => Math.Clamp(GetFloat("ViewDistance", 0.6f), 0f, 1f); set => SetFloat("ViewDistance", Math.Clamp(value, 0f, 1f)); }
    public int DamageViewMode { get => Math.Clamp(GetInt("DamageViewMode", 0), 0, 7); set => SetInt("DamageViewMode", Math.Clamp(value, 0, 7)); }
    public float InterfaceScale { get => Math.Clamp(GetFloat("InterfaceScale", 1f), 0.5f, 1.5f); set => SetFloat("InterfaceScale", Math.Clamp(value, 0.5f, 1.5f)); }
    public float Volume(string field) => Math.Clamp(GetFloat(field, 1f), 0f, 1f);
    public void SetVolume(string field, float v) => SetFloat(field, Math.Clamp(v, 0f, 1f));

    public bool LiteMode
    {
        get => GetBool("LiteMode");
        // Setting LiteMode also records that it was explicitly chosen.
        set { SetBool("LiteMode", value); SetBool("LiteModeSetted", true); }
    }

    /// <summary>One slider drives every quality field (levels 0..5).</summary>
    public void ApplyPreset(int level)
    {
        level = Math.Clamp(level, 0, 5);
        // This goes straight to a separate PlayerPrefs int and is written now. The other fields
        // only reach disk on Save, which needs Existed.
        QualityLevel = level;
        // Levels map as 0→0, 1–2→1, 3→2 and 4–5→3.
        LightingMode = level < 1 ? 0 : level < 3 ? 1 : level > 3 ? 3 : 2;
        GrassLevel = level;
        // Level 0 gives 0.3, level 3 gives 0.55, and level 5 gives about 0.717.
        ViewDistance = level / 6f * 0.5f + 0.3f;
        SetBool("ColorLut", level >= 4); SetBool("ColorSharpen", level >= 4); SetBool("Sunshine", level >= 5);
        SetBool("AmbientOcclusion", level >= 3);
        SetBool("Bloom", level >= 3);
        SetBool("SkillBloom", false); SetBool("FXAA", false); SetInt("CameraResolutionRate", 100);
    }

    // Option label lists, indexed by the int the field stores.
    public static readonly string[] FrameRateOptions = { "Unlimited", "VSync", "30", "40", "50", "60", "90", "120", "140" };
    public static readonly string[] AntiAliasingOptions = { "Auto", "Off", "2x", "4x", "8x" };
    public static readonly string[] LightingOptions = { "Lite", "Classic", "Classic HD", "Modern" };
    public static readonly string[] GrassOptions = { "None", "Very Low", "Low", "Medium", "High", "Very High" };
    public static readonly string[] QualityOptions = { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };
    public static readonly string[] DamageViewOptions = { "Show All", "Combine 1", "Combine 2", "Combine 3", "Limit 15", "Limit 10", "Limit 5", "Hide All" };
}
