/*
 * Checks the key-binding table that ModKeyBindings builds over a ModPreferenceStore. The tests
 * cover which chords Assign refuses and with what message, how a chord duplicated in the
 * preference file is settled on load, and how a Ctrl chord outranks the bare Ctrl stop. Each test
 * passes _log.Add as the logger so logged lines can be asserted. The class shares the Host
 * fixture, so the engine it steps is the one the add-on runs on.
 */
using BelbeMex.ModInterface;
using UnityEngine;

namespace BelbeMex.Tests;

/// <summary>
/// Tests in the "host" collection share one Host and, as xUnit runs a collection serially, never
/// step the engine at the same time.
/// </summary>
[Collection("host")]
public sealed class KeyBindingTests
{
    // The stand-in game's key config (the start's): Return and Space confirm, Escape cancels.
    private readonly string _path = Path.Combine(Support.TempDir(), "prefs.json");
    private readonly List<string> _log = new();

    /// <summary>
    /// The switch is static and shared by the whole run, so each test sets it again before it
    /// starts.
    /// </summary>
    public KeyBindingTests() => ModRuntime.DebugEnabled = false;

    [Fact]
    public void AssignRefusesEscAltF4AndALoneCtrlAndKeepsOneHelpEntry()
    {
        var keys = new ModKeyBindings(new ModPreferenceStore(_path, true, 0, _log.Add), _log.Add);
        Assert.StartsWith("不支持该按键", keys.Assign("repeat", "Escape"));
        Assert.StartsWith("不支持该按键", keys.Assign("repeat", "Alt+F4"));
        Assert.StartsWith("单独的Ctrl键保留给停止朗读", keys.Assign("repeat", "LeftControl"));
        // Assign returns null when it accepts a change, and a null chord unbinds the command.
        Assert.Null(keys.Assign("guide", null));
        // Unbinding help is refused with a message rather than null.
        Assert.StartsWith("至少保留一个帮助入口", keys.Assign("help", null));
        // None of the refused calls changed repeat, so it still maps to R.
        Assert.Equal(KeyCode.R, keys.Physical("repeat"));
    }

    [Fact]
    public void ADuplicateChordInTheFileIsLoggedAndTheEarlierCommandKeepsIt()
    {
        var store = new ModPreferenceStore(_path, true, 0, _log.Add);
        // Gives health the R that repeat already holds, so the file now has a duplicate before the
        // table is built from it.
        store.Update(v => v.Bindings["health"] = "R");
        var keys = new ModKeyBindings(store, _log.Add);
        Assert.Contains("MOD_KEY_INVALID_OR_DUPLICATE id=health", _log);
        Assert.Equal(KeyCode.R, keys.Physical("repeat"));
        // The chord stays with the earlier command, and the later one is left with no key at all.
        Assert.Null(keys.Physical("health"));
    }

    [Fact]
    public void AFullerChordPressedWithCtrlWinsOverThePlainCtrlStop()
    {
        var keys = new ModKeyBindings(new ModPreferenceStore(_path, true, 0, _log.Add), _log.Add);
        // An empty frame first, so the keys in the next frame count as newly pressed.
        StandIn.Engine.Step();
        StandIn.Engine.Step(KeyCode.LeftControl, KeyCode.Semicolon);
        // Snapshot captures this frame's keys; Pressed then answers from that capture.
        keys.Snapshot();
        Assert.True(keys.Pressed("speechPrevious10"));
        Assert.False(keys.Pressed("stop"));
        // The fuller Ctrl+Semicolon chord wins, so neither the bare Ctrl stop nor the plain
        // Semicolon command fires.
        Assert.False(keys.Pressed("speechPrevious"));
        StandIn.Engine.Step();
        StandIn.Engine.Step(KeyCode.RightControl);
        keys.Snapshot();
        Assert.True(keys.Pressed("stop"));
        // Releases the keys so later tests start with nothing held.
        StandIn.Engine.Step();
    }
}
