// Stand-in-only driving members for the story pages: a run or a test places a root object in a
// named scene, as the game loads its objects into scenes, and picks the game's display language.
// Nothing here exists in the real engine or game.
using UnityEngine;

namespace StandIn
{
    public static class Scenes
    {
        /// <summary>Puts a root object, with everything under it, in the named scene.</summary>
        public static void Place(GameObject root, string scene) => root.SceneName = scene;
    }

    public static class GameLanguage
    {
        /// <summary>Sets the language the game reports as its current one.</summary>
        public static void Set(OMAdapter.LanguageType language) => OMAdapter.Language.Current = language;
    }
}
