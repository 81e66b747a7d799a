namespace BelbeMex.RedBook;

/// <summary>
/// Where the red-book timeline stands, as RedBookStatus.Phase works it out: ready for the player,
/// blocked from operating, playing its timeline, finishing, or completed.
/// </summary>
internal enum RedBookPhase
{
    Ready,
    Blocked,
    Playing,
    Finishing,
    Completed
}
