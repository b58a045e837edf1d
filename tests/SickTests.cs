using System.Collections.Generic;
using System.Linq;
using BoplFixedMath;
using MiraVia.Abilities.CancerBeam;
using UnityEngine;
using Xunit;
using static MiraVia.Tests.Play;

namespace MiraVia.Tests
{
    /// <summary>
    /// J4: player 1 shoots the side of the wide platform that players 2 and 3 stand on; player 4
    /// stands on a platform below it, and player 2 jumps once the first event has begun.
    /// </summary>
    public class SickTests
    {
        private const string Level = @"water -12
            platform 0 -2 8 1
            platform -14 -2 3 1
            platform 0 -8 6 0.5
            player 1 -14 0 Cancerous_Beam
            player 2 -2 0 Grow
            player 3 1 0 Grow
            player 4 2 -7 Grow
            at 0.1 1 press 0 1 -0.2
            at 0.6 1 release 0
            at 1.8 2 jump";

        private static StickyRoundedRectangle Sick()
            => Object.FindObjectsOfType<StickyRoundedRectangle>().Single(p => p.rr.CalcExtents().x > (Fix)7);

        /// <summary>What an event must give back when it ends.</summary>
        private static string Shape(StickyRoundedRectangle p)
        {
            var home = p.GetComponent<AnimateVelocity>();
            return $"{p.rr.Scale} {p.rr.CalcExtents()} {p.rr.radius} {p.rr.enabled} {home.HomePosition} {home.homeRotation} {home.rotationMu}";
        }

        // A shot platform turns sick: riders are slowed and exposed, its events run, and it heals.
        [Fact]
        public void ShotPlatformTurnsSickAndHeals()
        {
            string before = null;
            bool slowed = false, exposed = false;
            int started = SickEvents.DebugStarted.Sum();
            Run(Level + "\n time 1.5", t =>
            {
                before ??= Shape(Sick());
                slowed |= SickPlatforms.Slow(2) == CancerTuning.SickSlow;
                exposed |= Exposure.Of(3) > 0f;
            });
            Assert.True(SickPlatforms.IsSick(Sick()));
            Assert.NotNull(Sick().GetComponentInChildren<SickPlatformLook>());
            Assert.Single(Object.FindObjectsOfType<SickFace>());
            Assert.True(slowed && exposed);
            Assert.True(SickEvents.DebugStarted.Sum() > started);
            SickEvents.DebugNoEvents = true;
            try { Steps(60 * 20); }
            finally { SickEvents.DebugNoEvents = false; }
            Assert.Equal(0, SickPlatforms.Count);
            Assert.Equal(before, Shape(Sick()));
        }

        public static IEnumerable<object[]> Kinds() => Enumerable.Range(0, SickEvents.KindCount).Select(k => new object[] { k });

        // Each of the thirty events runs with its effect, and puts the platform back when it ends.
        [Theory]
        [MemberData(nameof(Kinds))]
        public void EachSickEventRunsAndPutsThePlatformBack(int index)
        {
            var kind = (SickEvents.Kind)index;
            int effects = SickEvents.DebugEffect[(int)kind];
            string before = null, after = null;
            bool seen = false;
            SickEvents.DebugForceNext = (int)kind;
            Run(Level + "\n time 11", t =>
            {
                before ??= Shape(Sick());
                bool running = SickEvents.All.Any(e => e.Kind == kind);
                if (running) seen = true;
                else if (seen && after == null) after = Shape(Sick());
            });
            Assert.True(seen, "the event started");
            Assert.True(SickEvents.DebugEffect[(int)kind] > effects, "the event did what it does");
            Assert.Equal(before, after);
        }

        // The vomit event slides the riders along the platform; the quake keeps them from jumping.
        [Fact]
        public void VomitSlidesRidersAndQuakeStopsTheirJumps()
        {
            SickEvents.DebugForceNext = (int)SickEvents.Kind.Vomit;
            Vec2 at = default;
            Run(Level + "\n time 3", t => { if (t > 1.99f && t < 2.01f) at = P(3).Position; });
            Assert.True(SickEvents.Slide(3) != Fix.Zero);
            Assert.True(Vec2.Magnitude(P(3).Position - at) > (Fix)0.5, "slid with no input");

            SickEvents.DebugForceNext = (int)SickEvents.Kind.Quake;
            Run(Level + "\n at 2 3 jump\n time 2.2");
            Assert.True(SickEvents.NoJump(3));
            Assert.True(MiraVia.Shared.PlayerKill.SlimeOf(P(3)).playerPhysics.IsGrounded(), "the jump was held down");
        }
    }
}
