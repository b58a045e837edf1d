using UnityEngine;

namespace MiraVia.Core
{
    /// <summary>The game's physics layer numbers, looked up by name once.</summary>
    internal static class GameLayers
    {
        public static int Player = -1;
        public static int Wall = -1;

        public static void Init()
        {
            Player = LayerMask.NameToLayer("Player");
            Wall = LayerMask.NameToLayer("wall");
        }
    }
}
