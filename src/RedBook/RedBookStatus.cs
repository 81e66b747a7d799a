/*
 * Reduces several status flags to a completion check and a single phase.
 */
namespace BelbeMex.RedBook;

internal static class RedBookStatus
{
    /// <summary>
    /// Native success alone is enough. Otherwise, with no director, a pending direct step and flow
    /// state "25", the result is true; state null gives false.
    /// </summary>
    internal static bool Completed(
        bool nativeSuccess,
        bool hasDirector,
        bool directPending,
        string? confirmedFlowState) =>
        nativeSuccess || (!hasDirector && directPending &&
            (confirmedFlowState == "6" || confirmedFlowState == "25"));

    internal static RedBookPhase Phase(
        bool success,
        bool directPending,
        bool hasDirector,
        bool playing,
        bool animationFinished,
        bool canOperate)
    {
        // Checks run in priority order. With a director both playing and finished, the result is
        // Finishing, not Playing. Without a director, the playing and finished flags are ignored.
        if (success)
            return RedBookPhase.Completed;
        if (directPending || (hasDirector && animationFinished))
            return RedBookPhase.Finishing;
        if (hasDirector && playing)
            return RedBookPhase.Playing;
        return canOperate ? RedBookPhase.Ready : RedBookPhase.Blocked;
    }
}
