using BepInEx.Logging;
using UnityEngine;

namespace BelbeMex.Tests;

[CollectionDefinition("host")]
public sealed class HostCollection : ICollectionFixture<Host> { }

/// <summary>
/// Starts the add-on once per run exactly as the example does, behind the fingerprint check, on a
/// stand-in game folder, and steps the stand-in engine. Spoken lines and log lines are recorded.
/// </summary>
public sealed class Host : IDisposable
{
    private readonly List<string> _log = new();
    public string Root { get; } = Support.TempDir();
    public string SpeechLog { get; } = Support.SpeechLog();
    internal static Plugin? Plugin => Plugin.Instance;

    public Host()
    {
        ManualLogSource.LineWritten += line => { lock (_log) _log.Add(line); };
        StandInGame.Lay(Root);
        Start();
        StandInGame.Start();
        Frame();
    }

    private static void Start()
    {
        var plugin = new Plugin();
        plugin.Load();
        StandInGame.Begin(plugin);
    }

    /// <summary>Quits, lets the test edit files, and starts again as a new launch would.</summary>
    public void Restart(Action? between = null)
    {
        StandIn.Engine.Quit();
        UnityEngine.Object.Destroy(UnityEngine.Object.FindObjectOfType<ModHost>());
        between?.Invoke();
        Start();
        Frame();
    }

    public string ConfigFile => Path.Combine(BepInEx.Paths.ConfigPath, BelbeMex.Plugin.Id + ".cfg");
    public string ModFolder => Path.Combine(BepInEx.Paths.ConfigPath, "BelbeMex");

    /// <summary>Sets a value in the loader's config file, as a user editing it would.</summary>
    public void Configure(string section, string key, string value)
    {
        var lines = File.ReadAllLines(ConfigFile).ToList();
        var header = lines.IndexOf("[" + section + "]");
        var at = lines.FindIndex(header + 1, l => l.StartsWith(key + " ="));
        lines[at] = key + " = " + value;
        File.WriteAllLines(ConfigFile, lines);
    }

    /// <summary>
    /// Writes picture and video descriptions into the description file as a user would, and starts
    /// again to take them up; call it before laying out the screen.
    /// </summary>
    public void Describe(params (string Key, string Text)[] texts)
    {
        var path = Path.Combine(ModFolder, "图片与动画描述.zh-CN.json");
        var file = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path))!;
        foreach (var (key, text) in texts) file[key] = text;
        File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(file));
        Restart();
    }

    public void Frame(params KeyCode[] keys) => StandIn.Engine.Step(keys);

    /// <summary>Holds the keys for one frame, then releases them for one.</summary>
    public void Press(params KeyCode[] keys)
    {
        Frame(keys);
        Frame();
    }

    public string[] Spoken => Support.Lines(SpeechLog);
    public int Mark() => Spoken.Length;
    public string[] SpokenSince(int mark) => Spoken[mark..];
    public string[] LogSince(int mark) { lock (_log) return _log.Skip(mark).ToArray(); }
    public int LogMark() { lock (_log) return _log.Count; }

    public void Dispose() => StandIn.Engine.Quit();
}
