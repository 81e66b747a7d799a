// Stand-in-only driving member for the puzzle mini-games: raises one of the game's named events,
// as the game does when a mode changes, a portrait starts or ends, or the game pauses. Nothing here
// exists in the real game.
namespace StandIn
{
    public static class GameEvents
    {
        public static void Raise(string name, EventParam? param = null) => EventManager.Ins?.Raise(name, param);
    }
}
