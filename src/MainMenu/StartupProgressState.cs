/*
 * Decides when a startup progress message should be announced. A new stage always is, and within a
 * stage only each new tens-of-percent bucket is, until Stop silences the stage; a manual request
 * bypasses both rules.
 */
using System;
using System.Text.RegularExpressions;

namespace BelbeMex.MainMenu;

internal sealed class StartupProgressState
{
    private string _stage = string.Empty;
    private int _bucket = -1;
    private bool _stopped;

    internal bool Accept(string stage, string displayedPercent, bool manual = false)
    {
        if (stage.Length == 0)
        {
            return false;
        }

        // A trailing download counter such as "12.5MB/40MB" is stripped, so changing byte counts
        // stay within one stage.
        string normalized = Regex.Replace(stage, @"\d+(?:[.,]\d+)?MB/\d+(?:[.,]\d+)?MB$", string.Empty, RegexOptions.CultureInvariant);
        bool stageChanged = normalized != _stage;
        if (stageChanged)
        {
            _stage = normalized;
            _bucket = -1;
            _stopped = false;
        }
        // Stop silences only the current stage: a stage change above has already cleared the flag.
        if (_stopped && !manual)
        {
            return false;
        }
        int bucket = -1;
        if (displayedPercent.EndsWith("%", StringComparison.Ordinal) &&
            decimal.TryParse(displayedPercent[..^1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out decimal percent) &&
            percent >= 0 && percent <= 100)
        {
            // Truncates to tens, so "37.5%" gives bucket 3 and "100%" gives 10. Text that is not a
            // percentage from 0 to 100 leaves -1, which never crosses on its own.
            bucket = (int)(percent / 10m);
        }
        bool crossed = stageChanged || manual || bucket > _bucket;
        if (bucket >= 0)
        {
            _bucket = Math.Max(_bucket, bucket);
        }

        return crossed;
    }

    internal void Stop() => _stopped = true;

    internal void Reset()
    {
        _stage = string.Empty;
        _bucket = -1;
        _stopped = false;
    }
}
