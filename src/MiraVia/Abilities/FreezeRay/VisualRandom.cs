using UnityEngine;

namespace MiraVia.Abilities.FreezeRay
{
    /// <summary>
    /// Randomness for looks only. It draws on the engine's random, never the game's synchronised
    /// one, so what it picks can differ between players without changing the match.
    /// </summary>
    internal static class VisualRandom
    {
        public static float Range(float min, float max) => Random.Range(min, max);

        public static Vector2 InsideUnitCircle() => Random.insideUnitCircle;
    }
}
