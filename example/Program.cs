// The start: does what the mod loader and the engine would do for the add-on, on the stand-in game.
// 1. Lays out a stand-in game folder (the first argument, or a temporary folder).
// 2. Creates Plugin and calls Load(): the game-build fingerprint check refuses the stand-in's files.
// 3. Begins behind the check as after a passing Load(): publishes the instance, reads the plug-in's
//    config entries into it, and adds ModHost.
// 4. Runs the engine's frame loop: each line of standard input is one frame naming the keys held in
//    it ("F1", "LeftControl F1", an empty line for none); at the end of input the application quits.
using System.Reflection;
using BelbeMex;
using BepInEx;
using BepInEx.Logging;

var root = args.Length > 0 ? Path.GetFullPath(args[0]) : Path.Combine(Path.GetTempPath(), "belbemex-standin-game");
StandInGame.Lay(root);
ManualLogSource.LineWritten += Console.WriteLine;

var plugin = new Plugin();
plugin.Load();
StandInGame.Begin(plugin);
StandInGame.Start();

string? line;
while ((line = Console.ReadLine()) is not null) StandIn.Engine.Step(line);
StandIn.Engine.Quit();

/// <summary>The stand-in game: its folder on disk and the objects its own start creates.</summary>
public static class StandInGame
{
    public static void Lay(string root)
    {
        var metadata = Path.Combine(root, "shanhelvtan_Data", "il2cpp_data", "Metadata");
        Directory.CreateDirectory(metadata);
        // Stand-in build files: not the game's, so the fingerprint check refuses them.
        File.WriteAllText(Path.Combine(root, "GameAssembly.dll"), "stand-in game assembly");
        File.WriteAllText(Path.Combine(metadata, "global-metadata.dat"), "stand-in metadata");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Tolk.dll"), Path.Combine(root, "Tolk.dll"), true);
        Paths.GameRootPath = root;
        Paths.ConfigPath = Path.Combine(root, "BepInEx", "config");
        Paths.PluginPath = Path.Combine(root, "BepInEx", "plugins");
        var assets = Path.Combine(Paths.PluginPath, "BelbeMex", "assets");
        Directory.CreateDirectory(assets);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Assets", "prompt.wav"), Path.Combine(assets, "prompt.wav"), true);
        Directory.CreateDirectory(Paths.ConfigPath);
    }

    /// <summary>
    /// What a passing Load() does behind the check: the instance is published (its setter is
    /// private, so by reflection), the config entries Load binds there are read into the plug-in,
    /// and ModHost is added.
    /// </summary>
    public static void Begin(Plugin plugin)
    {
        const BindingFlags field = BindingFlags.Instance | BindingFlags.NonPublic;
        typeof(Plugin).GetProperty("Instance", BindingFlags.Static | BindingFlags.NonPublic)!.SetValue(null, plugin);
        typeof(Plugin).GetField("_diagnostics", field)!.SetValue(plugin, plugin.Config.Bind("Diagnostics", "Enabled", false, "").Value);
        typeof(Plugin).GetField("_runningInvincible", field)!.SetValue(plugin, plugin.Config.Bind("Diagnostics", "RunningInvincible", false, ""));
        typeof(Plugin).GetField("_promptLanguage", field)!.SetValue(plugin, plugin.Config.Bind("Speech", "PromptLanguage", "auto", "").Value);
        plugin.AddComponent<ModHost>();
    }

    /// <summary>The game's entry object, its event system and its virtual controller with a key config.</summary>
    public static void Start()
    {
        new UnityEngine.GameObject("MainEnter").AddComponent<MainEnter>();
        new UnityEngine.GameObject("EventSystem").AddComponent<UnityEngine.EventSystems.EventSystem>();
        var controller = new UnityEngine.GameObject("VirtualController").AddComponent<BasicFunction.VirtualControllerManager>();
        controller.KeyConfig = new BasicFunction.VCKeyData
        {
            Params = new BasicFunction.KeyParam[]
            {
                new() { Operate = "Confirm", BKey = new[] { UnityEngine.KeyCode.Return, UnityEngine.KeyCode.Space } },
                new() { Operate = "Cancel", BKey = new[] { UnityEngine.KeyCode.Escape } },
            },
            BLeft = new[] { UnityEngine.KeyCode.LeftArrow }, BRight = new[] { UnityEngine.KeyCode.RightArrow },
            BRunWalk = new[] { UnityEngine.KeyCode.LeftShift },
        };
    }
}
