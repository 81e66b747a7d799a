using System.Runtime.InteropServices;

// One engine and one set of hooks: every test runs in turn on the one engine thread.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true, MaxParallelThreads = 1)]

namespace BelbeMex.Tests;

/// <summary>Temporary folders and what the screen-reader stand-in wrote.</summary>
internal static class Support
{
    [DllImport("libc", EntryPoint = "setenv")]
    private static extern int SetNative(string name, string value, int overwrite);

    internal static string TempDir()
    {
        var path = Path.Combine(Path.GetTempPath(), "belbemex-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>Points the native screen-reader stand-in at a fresh log file and returns its path.</summary>
    internal static string SpeechLog()
    {
        var path = Path.Combine(TempDir(), "tolk.log");
        SetNative("TOLK_LOG", path, 1);
        return path;
    }

    internal static string[] Lines(string path) => File.Exists(path) ? File.ReadAllLines(path) : [];
}

/// <summary>
/// A test's own pass of an asset fingerprint check, so that the job behind it runs as the start
/// begins behind Plugin.Load's check. Nothing outside the tests passes a check; each pass is
/// undone when disposed.
/// </summary>
internal static class Checks
{
    private static readonly HarmonyLib.Harmony Patcher = new("BelbeMex.Tests.Checks");

    /// <summary>Makes the check method answer true (a Harmony prefix) until disposed.</summary>
    internal static IDisposable Pass(Type type, string method, Type[]? parameters = null)
    {
        var target = HarmonyLib.AccessTools.Method(type, method, parameters);
        Patcher.Patch(target, prefix: new HarmonyLib.HarmonyMethod(typeof(Checks), nameof(Passed)));
        return new Undo(() => Patcher.Unpatch(target, HarmonyLib.HarmonyPatchType.Prefix, Patcher.Id));
    }

    private static bool Passed(ref bool __result) { __result = true; return false; }

    /// <summary>Sets a check's cached result, on an instance or (given a Type) a static field, until disposed.</summary>
    internal static IDisposable Cache(object owner, string field, object? value)
    {
        var target = owner is Type ? null : owner;
        var info = HarmonyLib.AccessTools.Field(owner as Type ?? owner.GetType(), field);
        var before = info.GetValue(target);
        info.SetValue(target, value);
        return new Undo(() => info.SetValue(target, before));
    }

    private sealed class Undo(Action undo) : IDisposable
    {
        public void Dispose() => undo();
    }
}
