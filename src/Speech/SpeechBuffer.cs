/*
 * Keeps the last 50 spoken lines for review, dropping the oldest when full, with a cursor that
 * stays at -1 until review starts.
 */
using System;
using System.Collections.Generic;

namespace BelbeMex.Speech;

internal sealed class SpeechBuffer
{
    private const int Capacity = 50;
    private readonly List<string> _entries = new(Capacity);
    private int _position = -1;

    internal void Add(string text)
    {
        if (_entries.Count == Capacity)
        {
            _entries.RemoveAt(0);
            if (_position >= 0) _position = Math.Max(0, _position - 1);
        }

        _entries.Add(text);
    }

    // Negative amounts review toward older speech.
    internal (string? Text, bool Limited) Move(int amount)
    {
        if (_entries.Count == 0) return (null, false);
        // With no cursor, counting starts one past the newest entry, so with 3 entries Move(-1)
        // gives index 2; a further Move(1) asks for 3, clamps to 2 and reports Limited.
        long requested = (_position < 0 ? _entries.Count : _position) + amount;
        _position = (int)Math.Clamp(requested, 0L, _entries.Count - 1);
        return (_entries[_position], requested != _position);
    }

    internal void Clear()
    {
        _entries.Clear();
        _position = -1;
    }
}
