/*
 * A component that tags an object with its radioactive kind, the radiated player owning it, a
 * once-only Used flag, a mine generation and drill state. TeslaLive counts live Tesla marks; it is
 * raised where marks are added and lowered on destroy, never below zero.
 */
using BoplFixedMath;
using UnityEngine;

namespace MiraVia.Abilities.CancerBeam
{
    internal sealed class RadioactiveMark : MonoBehaviour
    {
        internal enum Kind { DirtyBomb, SmokeBomb, Mine, Nuke, Smoke, Tesla, BlackHole, Arrow, Comet, Spike, Rocket }

        public Kind What;
        public int Owner;
        public bool Used;
        public int Generation;
        public Fix Timer;

        public bool DrillPending;
        public StickyRoundedRectangle DrillPlatform;
        public Vec2 DrillEntry;
        public Vec2 DrillDir;
        public Fix DrillSpeed;

        internal static int TeslaLive;
        public void Set(Kind kind, int owner) { What = kind; Owner = owner; }
        private void OnDestroy()
        {
            if (What == Kind.Tesla) TeslaLive = Mathf.Max(0, TeslaLive - 1);
        }
    }
}
