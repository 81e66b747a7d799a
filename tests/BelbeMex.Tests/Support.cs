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
