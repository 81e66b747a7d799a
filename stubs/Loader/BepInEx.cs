// Stand-in for the mod loader (BepInEx for IL2CPP games): the plug-in attribute, the game and
// config paths (set by the start), the plug-in base class with its log, its config file and
// AddComponent, and a config file that really reads and writes its .cfg text.
using System.Globalization;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        public static string GameRootPath { get; set; } = Directory.GetCurrentDirectory();
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
        public static string PluginPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "plugins");
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        /// <summary>Every line written to any log source, for whoever prints or records them.</summary>
        public static event Action<string>? LineWritten;
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }
        private void Write(string level, object data)
        {
            var line = $"[{level,-7}:{SourceName}] {data}";
            if (LineWritten is { } listeners) listeners(line); else Console.WriteLine(line);
        }
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        public void LogDebug(object data) => Write("Debug", data);
        public void LogMessage(object data) => Write("Message", data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string section, string key, string description) { Section = section; Key = key; Description = description; }
        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        public abstract string Serialized { get; }
        public abstract void Parse(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;
        internal ConfigEntry(ConfigFile file, string section, string key, T value, string description) : base(section, key, description)
        {
            _file = file;
            _value = value;
        }
        public T Value
        {
            get => _value;
            // Setting a value saves the file every time, even when it is unchanged, and raises no
            // change event. BepInEx saves and notifies only on an actual change.
            set { _value = value; if (_file.SaveOnConfigSet) _file.Save(); }
        }
        public override string Serialized => Convert.ToString(_value, CultureInfo.InvariantCulture) ?? string.Empty;
        public override void Parse(string text)
        {
            var type = typeof(T);
            _value = type.IsEnum ? (T)Enum.Parse(type, text, true) : (T)Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>A .cfg file of [Section] headers and Key = Value lines, read on creation.</summary>
    public sealed class ConfigFile
    {
        private readonly Dictionary<(string, string), string> _stored = new();
        private readonly List<ConfigEntryBase> _entries = new();
        public ConfigFile(string path, bool saveOnInit)
        {
            ConfigFilePath = path;
            if (File.Exists(path))
            {
                var section = string.Empty;
                foreach (var raw in File.ReadAllLines(path))
                {
                    var line = raw.Trim();
                    if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
                    else if (line.Length > 0 && !line.StartsWith('#') && line.IndexOf('=') is > 0 and var split)
                        _stored[(section, line[..split].Trim())] = line[(split + 1)..].Trim();
                }
            }
            if (saveOnInit) Save();
        }
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            if (_entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Section == section && e.Key == key) is { } existing) return existing;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (_stored.TryGetValue((section, key), out var text))
            {
                try { entry.Parse(text); }
                catch (Exception e) when (e is FormatException or ArgumentException or InvalidCastException or OverflowException) { }
            }
            _entries.Add(entry);
            Save();
            return entry;
        }
        public void Save()
        {
            foreach (var entry in _entries) _stored[(entry.Section, entry.Key)] = entry.Serialized;
            var text = new StringBuilder();
            foreach (var section in _stored.Keys.Select(k => k.Item1).Distinct().OrderBy(s => s, StringComparer.Ordinal))
            {
                text.Append('[').Append(section).AppendLine("]");
                foreach (var pair in _stored.Where(p => p.Key.Item1 == section))
                {
                    if (_entries.FirstOrDefault(e => e.Section == section && e.Key == pair.Key.Item2) is { } entry)
                        text.Append("# ").AppendLine(entry.Description.Replace('\n', ' '));
                    text.Append(pair.Key.Item2).Append(" = ").AppendLine(pair.Value);
                }
                text.AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath))!);
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException("Plug-in without BepInPlugin");
            Log = new Logging.ManualLogSource(info.Name);
            Config = new Configuration.ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), false);
        }
        public Logging.ManualLogSource Log { get; }
        public Configuration.ConfigFile Config { get; }
        public abstract void Load();
        public virtual bool Unload() => false;

        /// <summary>Adds the component to the loader's own persistent host object.</summary>
        public T AddComponent<T>() where T : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
        {
            var host = GameObject.Find("BepInEx_Manager") ?? new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(host);
            // No type registration happens here. In BepInEx, AddComponent first injects the
            // managed type into IL2CPP.
            return (T)(object)host.AddComponent(typeof(T));
        }
    }
}

namespace BepInEx.Unity.IL2CPP.Utils { internal static class UtilsNamespace { } }

namespace HarmonyLib
{
    /// <summary>The loader's Harmony build can remove the patches of one id on its own.</summary>
    public static class HarmonyUnpatchSelf
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
