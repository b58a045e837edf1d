using System;
using System.Collections.Generic;
using BoplFixedMath;

namespace MiraVia.Shared
{
    /// <summary>
    /// Space-trash stores in meltdown. The stores and the start of their meltdown come from the
    /// space-trash feature, which is not part of this program; here each one's clock runs while game
    /// time runs, and its end raises the radioactive blast.
    /// </summary>
    internal static class SpaceTrash
    {
        private sealed class Store
        {
            public StickyRoundedRectangle Platform;
            public int Owner;
            public Fix Left;
        }

        private static readonly List<Store> meltdowns = new List<Store>();

        /// <summary>Where a meltdown ended, and who is credited with it.</summary>
        public static event Action<Vec2, int> OnRadioactiveBlast;

        /// <summary>True while this platform is a store in meltdown.</summary>
        public static bool Is(StickyRoundedRectangle platform) => meltdowns.Exists(s => s.Platform == platform);

        /// <summary>A store struck in meltdown curdles: the blast will be credited to the striker.</summary>
        public static void Meltdown(StickyRoundedRectangle platform, int owner)
        {
            Store s = meltdowns.Find(m => m.Platform == platform);
            if (s != null) s.Owner = owner;
        }

        public static void Tick(Fix dt, bool timeStopped)
        {
            if (timeStopped) return;
            for (int i = meltdowns.Count - 1; i >= 0; i--)
            {
                Store s = meltdowns[i];
                if (s.Platform == null) { meltdowns.RemoveAt(i); continue; }
                s.Left -= dt;
                if (s.Left > Fix.Zero) continue;
                meltdowns.RemoveAt(i);
                OnRadioactiveBlast?.Invoke(s.Platform.GetComponent<FixTransform>().position, s.Owner);
            }
        }

        public static void ResetAll() => meltdowns.Clear();
    }
}
