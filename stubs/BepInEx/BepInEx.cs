// Stand-in for BepInEx: the plugin attributes, BaseUnityPlugin, a ConfigFile in BepInEx's text form,
// ManualLogSource printing each line, and a Chainloader that loads plugins onto one GameObject.
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx {
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute {
        public string GUID { get; } public string Name { get; } public string Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute { public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) { } }
    public static class Paths {
        /// <summary>BepInEx/config under the working directory unless the host points it elsewhere.</summary>
        public static string ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }
    /// <summary>Each plugin gets its own config file, named by its GUID, and a log source, named by its name.</summary>
    public abstract class BaseUnityPlugin : MonoBehaviour {
        protected BaseUnityPlugin() {
            var info = GetType().GetCustomAttribute<BepInPlugin>()!;
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg")); Logger = new ManualLogSource(info.Name);
        }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap {
    public static class Chainloader {
        /// <summary>Adds every plugin class of the assembly to one manager object, which then runs them.</summary>
        public static GameObject Start(Assembly plugins) {
            var manager = new GameObject("BepInEx_Manager");
            foreach (var type in plugins.GetTypes().Where(type => type.GetCustomAttribute<BepInPlugin>() is not null)) manager.AddComponent(type);
            return manager;
        }
    }
}

namespace BepInEx.Logging {
    public sealed class ManualLogSource {
        readonly string source;
        public ManualLogSource(string sourceName) => source = sourceName;
        public void LogInfo(object data) => EngineLoop.Print("[Info   :" + source + "] " + data);
        public void LogError(object data) => EngineLoop.Print("[Error  :" + source + "] " + data);
    }
}

namespace BepInEx.Configuration {
    /// <summary>
    /// Reads and writes "[Section]" headers and "Key = value" lines, with each setting's description
    /// and default as comments. Values are kept as text, so lines the plugin never binds survive a save.
    /// </summary>
    public sealed class ConfigFile {
        readonly string path;
        readonly Dictionary<(string Section, string Key), string> values = new();
        readonly Dictionary<(string Section, string Key), string> comments = new();
        public ConfigFile(string path) {
            this.path = path; var section = "";
            if (!File.Exists(path)) return;
            foreach (var raw in File.ReadAllLines(path)) {
                var line = raw.Trim(); var equals = line.IndexOf('=');
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1].Trim();
                else if (!line.StartsWith('#') && equals > 0) values[(section, line[..equals].Trim())] = line[(equals + 1)..].Trim();
            }
        }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) {
            var entry = new ConfigEntry<T>(this, (section, key), defaultValue);
            comments[(section, key)] = "## " + description + "\n# Setting type: " + typeof(T).Name + "\n# Default value: " + Text(defaultValue);
            // A value that does not parse falls back to the default.
            if (values.TryGetValue((section, key), out var text)) try { entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); } catch (FormatException) { entry.Value = defaultValue; }
            else entry.Value = defaultValue;
            return entry;
        }
        internal void Set((string, string) key, object? value) { values[key] = Text(value); Save(); }
        static string Text(object? value) => value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        public void Save() {
            var text = new System.Text.StringBuilder();
            foreach (var section in values.GroupBy(pair => pair.Key.Section).OrderBy(group => group.Key, StringComparer.Ordinal)) {
                text.Append('[').Append(section.Key).Append("]\n\n");
                foreach (var (key, value) in section.OrderBy(pair => pair.Key.Key, StringComparer.Ordinal))
                    text.Append(comments.TryGetValue(key, out var comment) ? comment + "\n" : "").Append(key.Key).Append(" = ").Append(value).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path)!); File.WriteAllText(path, text.ToString());
        }
    }
    public sealed class ConfigEntry<T> {
        readonly ConfigFile file; readonly (string, string) key; T value;
        internal ConfigEntry(ConfigFile file, (string, string) key, T value) { this.file = file; this.key = key; this.value = value; }
        /// <summary>Setting a value saves the file at once.</summary>
        public T Value { get => value; set { this.value = value; file.Set(key, value); } }
    }
}
