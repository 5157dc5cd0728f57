// Stand-in for the MU International game client (MUOClient.x86_64): it records the arguments it was
// started with in launches.txt beside it, writes its settings blob to Unity's PlayerPrefs file the
// way the game does on its first run, stays up a few seconds and exits.
using System.Text;
using System.Xml.Linq;

File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "launches.txt"), string.Join(' ', args) + "\n");

// Unity on Linux: $XDG_CONFIG_HOME/unity3d/<company>/<product>/prefs, strings as base64 of UTF-8.
var config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") is { Length: > 0 } x && Path.IsPathRooted(x)
    ? x : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
var prefsFile = Path.Combine(config, "unity3d", "SOLRIVIA", "TalleDex", "prefs");
var doc = File.Exists(prefsFile)
    ? XDocument.Load(prefsFile, LoadOptions.PreserveWhitespace)
    : new XDocument(new XElement("unity_prefs", new XAttribute("version_major", "1"), new XAttribute("version_minor", "1"), new XText("\n")));
if (!doc.Root!.Elements("pref").Any(e => (string?)e.Attribute("name") == "Settings"))
{
    const string blob = """{"Version":7,"MaxFrameRate":1,"AntiAliasing":0,"LightingMode":3,"GrassLevel":3,"ViewDistance":0.6,"DamageViewMode":0,"InterfaceScale":1.0,"MusicVolume":0.8,"SFXVolume":0.8,"AmbientVolume":0.8,"EventsVolume":0.8,"ShowFramerate":true,"EntitiesNameDisplay":true,"ShowWings":true,"ShowPets":true}""";
    doc.Root.Add(new XText("\t"), new XElement("pref", new XAttribute("name", "Settings"), new XAttribute("type", "string"),
        Convert.ToBase64String(Encoding.UTF8.GetBytes(blob))), new XText("\n"));
    Directory.CreateDirectory(Path.GetDirectoryName(prefsFile)!);
    File.WriteAllText(prefsFile, doc.Root.ToString(SaveOptions.DisableFormatting) + "\n");
}

Thread.Sleep(TimeSpan.FromSeconds(4));
