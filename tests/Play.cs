using System;
using BoplFixedMath;

namespace MiraVia.Tests
{
    /// <summary>Plays a level through the example host, as a user's level file would be played.</summary>
    internal static class Play
    {
        public static Level Load(string level) => Level.Load(level.Split('\n'));

        public static void Run(string level, Action<float> onStep = null) => Load(level).Play(onStep);

        public static Player P(int id) => PlayerHandler.Get().GetPlayer(id);

        public static void Steps(int n) { for (int i = 0; i < n; i++) Match.Step(); }

        public static Fix X(double v) => (Fix)v;
    }
}
