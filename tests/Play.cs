using System;
using BoplFixedMath;

namespace MiraVia.Tests
{
    /// <summary>Plays a level through the example host, as a user's level file would be played.</summary>
    internal static class Play
    {
        private static readonly System.Collections.Generic.List<string> errors = new System.Collections.Generic.List<string>();

        static Play()
        {
            UnityEngine.Application.logMessageReceived += (message, stack, type) =>
            {
                if (type == UnityEngine.LogType.Exception || type == UnityEngine.LogType.Error) errors.Add(message + "\n" + stack);
            };
        }

        public static Level Load(string level) => Level.Load(level.Split('\n'));

        /// <summary>Plays the level; a script that threw on the way fails the test.</summary>
        public static void Run(string level, Action<float> onStep = null)
        {
            errors.Clear();
            Load(level).Play(onStep);
            Xunit.Assert.Empty(errors);
        }

        public static Player P(int id) => PlayerHandler.Get().GetPlayer(id);

        public static void Steps(int n) { for (int i = 0; i < n; i++) Match.Step(); }

        public static Fix FixOf(double v) => (Fix)v;
    }
}
