using BoplFixedMath;
using UnityEngine;

namespace MiraVia.Abilities.SelfStab
{
    /// <summary>
    /// What other abilities ask of the freeze ray's ice. The freeze ray is not part of this program,
    /// so nothing is ever frozen or made of ice: every answer here says so.
    /// </summary>
    internal static class FreezeBridge
    {
        public static bool IsFrozen(GameObject go) => false;

        public static bool IsPlayerFrozen(int playerId) => false;

        public static bool IsIceMade(StickyRoundedRectangle platform) => false;

        /// <summary>How many layers of ice encase the object.</summary>
        public static int IceLayers(GameObject go) => 0;

        /// <summary>The first ice cube along the ray within maxDist, with its face normal and layers.</summary>
        public static bool FindIceCube(Vec2 from, Vec2 dir, Fix maxDist, out Fix dist, out Vec2 normal, out int layers)
        {
            dist = Fix.Zero; normal = Vec2.zero; layers = 0;
            return false;
        }
    }
}
