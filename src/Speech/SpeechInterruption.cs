/*
 * Decides whether a new utterance should cut off the current one, under three modes: Backend never
 * interrupts, Legacy follows the caller's request, and Input interrupts only after fresh user
 * input. In Input mode each new press, or the start of a hold, earns one credit that the next
 * utterance spends.
 */
namespace BelbeMex.Speech;

internal readonly record struct SpeechInputSample(
    long Frame,
    double Seconds,
    bool Down,
    bool Held,
    bool Focused = true);

internal sealed class SpeechInterruption
{
    internal const double GraceSeconds = 0.7;
    private long _frame = long.MinValue;
    private double _lastInput = double.NegativeInfinity;
    private double _lastSample = double.NegativeInfinity;
    private SpeechInterruptMode? _mode;
    private bool _credit, _held;
    internal void Observe(SpeechInterruptMode mode, SpeechInputSample sample)
    {
        SetMode(mode);
        if (mode != SpeechInterruptMode.Input) return;
        if (!sample.Focused || !double.IsFinite(sample.Seconds)) { Reset(sample); return; }
        // Several observations in one frame count once, so a frame whose press was already spent
        // cannot grant the credit again.
        if (sample.Frame == _frame) return;
        if (sample.Seconds < _lastSample) _credit = _held = false;
        _frame = sample.Frame;
        _lastSample = sample.Seconds;
        if (sample.Down || (sample.Held && !_held)) { _credit = true; _lastInput = sample.Seconds; }
        _held = sample.Held;
    }

    internal bool Decide(SpeechInterruptMode mode, bool legacyRequested, bool manualAllowed, bool panel, bool progress, SpeechInputSample sample)
    {
        Observe(mode, sample);
        if (mode == SpeechInterruptMode.Backend) return false;
        if (mode == SpeechInterruptMode.Legacy) return legacyRequested && (panel || manualAllowed);
        if (!sample.Focused) return false;
        if (progress) return true;
        // Credit expires 0.7 s after the input unless the key is still held: a press at 10.0
        // followed by speech at 10.5 interrupts, but speech at 10.8 does not.
        if (!_credit || (!sample.Held && sample.Seconds - _lastInput > GraceSeconds)) return false;
        _credit = false;
        return true;
    }

    private void SetMode(SpeechInterruptMode mode)
    {
        if (_mode == mode) return;
        _mode = mode;
        _credit = _held = false;
        _frame = long.MinValue;
        _lastInput = _lastSample = double.NegativeInfinity;
    }

    internal void Reset(SpeechInputSample sample = default)
    {
        _credit = false;
        _held = sample.Held;
        _frame = sample.Frame;
        _lastSample = sample.Seconds;
        _lastInput = double.NegativeInfinity;
    }
}
