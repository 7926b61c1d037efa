using UnityEngine;

namespace Innovation.Tests.Physics
{
    /// <summary>The construction scene of a freshly started program, driven as the build screen and the play button do.</summary>
    internal static class PhysicsWorld
    {
        internal static LevelManager Level => WPFMonoBehaviour.levelManager;

        internal static BasePart Place(BasePart.PartType type, int x, int y, int custom = 0)
            => Level.ConstructionUI.PlacePart(type, x, y, custom);

        /// <summary>Presses play and returns the running copy of each given part.</summary>
        internal static BasePart[] Play(params BasePart[] parts)
        {
            Level.SetGameState(LevelManager.GameState.Running);
            var running = new BasePart[parts.Length];
            for (int i = 0; i < parts.Length; i++)
                running[i] = Level.ContraptionRunning.Parts[Level.ContraptionProto.Parts.IndexOf(parts[i])];
            return running;
        }

        internal static Collider ColliderOf(BasePart part) => part.GetComponent<Collider>();

        internal static bool Ignored(BasePart a, BasePart b) => UnityEngine.Physics.GetIgnoreCollision(ColliderOf(a), ColliderOf(b));
    }
}
