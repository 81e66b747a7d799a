/*
 * Drives a screen reader through the native Tolk library loaded by Initialize. Each utterance is
 * gated by enabled, suppressed and blank-text checks, and SpeechInterruption chooses whether it
 * cuts off current speech. Non-interrupting lines are kept in a SpeechBuffer that ReviewBuffer
 * steps through. The SpeakProgress, SpeakInterface and SpeakSetup wrappers set flags for the
 * length of one Speak call that loosen those checks. Most entry points throw unless called on the
 * thread that called Initialize.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using BelbeMex.Localization;
using BelbeMex.Story;

namespace BelbeMex.Speech;

internal sealed class TolkSpeech : IDisposable
{
    private readonly Action<string> _log;
    private readonly SpeechBuffer _buffer = new();
    private IntPtr _library;
    private int _ownerThread;
    private VoidCall? _unload;
    private BoolCall? _silence;
    private OutputCall? _output;
    private bool _loaded;
    private bool _enabled = true;
    private bool _interfaceOutput, _progressOutput, _setupOutput;
    private readonly SpeechInterruption _interruption = new();

    internal bool IsSuppressed { get; set; }
    /// <summary>
    /// Hooks supplied from outside; when unset, mode falls back to Legacy, manual interrupt counts
    /// as allowed, and the input sample reads as unfocused at time zero.
    /// </summary>
    internal static Func<bool>? ManualInterrupt { get; set; }
    internal static Func<SpeechInterruptMode>? InterruptionMode { get; set; }
    internal static Func<SpeechInputSample>? InputSample { get; set; }
    private static SpeechInterruptMode Mode => InterruptionMode?.Invoke() ?? SpeechInterruptMode.Legacy;
    private static SpeechInputSample Sample() => InputSample?.Invoke() ?? new SpeechInputSample(0, 0, false, false, false);
    internal void ObserveInput() { RequireOwner(); _interruption.Observe(Mode, Sample()); }
    internal void SetEnabled(bool enabled)
    {
        RequireOwner();
        if (_enabled == enabled) return;
        _enabled = enabled;
        if (!enabled) StopExplicit();
    }

    internal bool Enabled => _enabled;
    internal bool SpeakProgress(string text, bool interrupt = false)
    {
        RequireOwner();
        _progressOutput = true;
        try { return Speak(text, interrupt); }
        finally { _progressOutput = false; }
    }

    internal bool SpeakInterface(string text)
    {
        RequireOwner();
        _interfaceOutput = true;
        try { return Speak(text, true); }
        finally { _interfaceOutput = false; }
    }

    internal bool SpeakSetup(string text)
    {
        RequireOwner();
        var old = _interfaceOutput;
        // Setup speech counts as interface speech so it passes suppression, and it speaks even
        // when output is disabled; the previous interface flag is restored afterwards.
        _interfaceOutput = _setupOutput = true;
        try { return Speak(text, true); }
        finally { _interfaceOutput = old; _setupOutput = false; }
    }

    internal TolkSpeech(Action<string> log) => _log = log;

    internal void Initialize(string directory)
    {
        _ownerThread = Environment.CurrentManagedThreadId;
        try
        {
            _library = NativeLibrary.Load(Path.Combine(directory, "Tolk.dll"));
            // All exports are bound before Tolk_Load runs, so a missing DLL or export throws here
            // and falls to the catch. The catch logs and disposes, leaving _loaded false so Speak
            // returns false.
            var load = Bind<VoidCall>("Tolk_Load");
            _unload = Bind<VoidCall>("Tolk_Unload");
            _silence = Bind<BoolCall>("Tolk_Silence");
            _output = Bind<OutputCall>("Tolk_Output");
            load();
            _loaded = Bind<BoolCall>("Tolk_IsLoaded")();
            var available = _loaded && Bind<BoolCall>("Tolk_HasSpeech")();
            var reader = Bind<PointerCall>("Tolk_DetectScreenReader")();
            _log($"TOLK_INIT available={available} reader={Marshal.PtrToStringUni(reader) ?? "none"} owner_thread={_ownerThread}");
        }
        catch (Exception exception)
        {
            _log($"TOLK_INIT_FAILED {exception}");
            Dispose();
        }
    }

    internal bool Speak(string text, bool interrupt = false)
    {
        RequireOwner();
        if (!_loaded || (!_enabled && !_setupOutput) || (IsSuppressed && !_interfaceOutput) || string.IsNullOrWhiteSpace(text))
            return false;
        try
        {
            text = StoryText.ForSpeech(text);
            if (text.Length == 0) return false;
            // Only lines the caller did not ask to interrupt go into the review buffer;
            // ReviewBuffer speaks with interrupt true, so its own output is never re-recorded.
            var buffered = !interrupt;
            // Setup speech always interrupts; otherwise the caller's flag is only a request that
            // the interruption policy may overrule.
            interrupt = _setupOutput ||
                _interruption.Decide(Mode, interrupt, ManualInterrupt?.Invoke() ?? true,
                    _interfaceOutput, _progressOutput, Sample());
            var spoken = _output!(text, interrupt);
            if (!spoken) _log("TOLK_OUTPUT_FAILED");
            else if (buffered) _buffer.Add(text);
            return spoken;
        }
        catch (Exception exception)
        {
            _log($"TOLK_OUTPUT_EXCEPTION {exception}");
            return false;
        }
    }

    /// <summary>
    /// Whether speech the caller started may still be sounding. The screen reader gives no
    /// reliable answer, so it is taken to be sounding while output is loaded and on and the caller
    /// says it spoke (hasSpeech) since it last stopped.
    /// </summary>
    internal bool IsSpeaking(bool hasSpeech) => hasSpeech && _loaded && _enabled;

    internal bool ReviewBuffer(int amount)
    {
        RequireOwner();
        var (text, limited) = _buffer.Move(amount);
        var empty = text is null;
        // With no entries only the empty cue is spoken; at either end the oldest or newest cue,
        // chosen by the sign of amount, precedes the entry.
        var cue = empty ? Loc.Get("SpeechBufferEmpty") : limited ? Loc.Get(amount < 0 ? "SpeechBufferOldest" : "SpeechBufferNewest") : string.Empty;
        return Speak(StoryText.Join(new[] { cue, text ?? string.Empty }, "\n"), true);
    }

    internal void Stop()
    {
        RequireOwner();
        // Plain Stop only silences in Legacy mode; other modes rely on the interruption policy,
        // and StopExplicit silences regardless.
        if (!_enabled || Mode != SpeechInterruptMode.Legacy) return;
        StopExplicit();
    }

    internal void StopExplicit()
    {
        RequireOwner();
        // Dropping any pending credit first means input seen before the stop cannot cut off the
        // next line.
        _interruption.Reset(Sample());
        if (!_loaded) return;
        try
        {
            _silence!();
        }
        catch (Exception exception)
        {
            _log($"TOLK_STOP_FAILED {exception}");
        }
    }

    private T Bind<T>(string name) where T : Delegate =>
        Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(_library, name));

    private void RequireOwner()
    {
        if (_ownerThread != Environment.CurrentManagedThreadId)
            throw new InvalidOperationException("Speech called outside its owner thread");
    }

    public void Dispose()
    {
        RequireOwner();
        // Clearing _loaded first makes later Speak calls return false; Free runs even if silencing
        // or unloading throws, and the zeroed handle makes a second Dispose return early.
        _loaded = false;
        _buffer.Clear();
        if (_library == IntPtr.Zero) return;
        try { _silence?.Invoke(); _unload?.Invoke(); }
        finally { NativeLibrary.Free(_library); _library = IntPtr.Zero; }
    }

    /// <summary>
    /// Native bool returns and arguments are marshalled as one byte, and text goes as a UTF-16
    /// string.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private delegate bool BoolCall();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.I1)]
    private delegate bool OutputCall(
        [MarshalAs(UnmanagedType.LPWStr)] string text,
        [MarshalAs(UnmanagedType.I1)] bool interrupt);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr PointerCall();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void VoidCall();
}
