/*
 * Checks sick platforms: the wide middle platform that player 1 shoots turns sick, slows and
 * exposes its riders, runs timed events and heals back to its exact shape.
 * SickEvents.DebugForceNext is set before each Run to choose the first event's kind. Shape turns
 * the platform's geometry and home settings into one string so the states before and after can be
 * compared exactly. The theory runs once per kind: its callback records the platform and players
 * as the event starts, then asks Shows on every step whether that event's own effect has appeared.
 */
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
    /// Player 1 shoots the side of the wide platform that players 2 and 3 stand on; player 4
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

        /// <summary>
        /// The sick platform is the only one whose x extent exceeds 7. Single throws if none or
        /// several match.
        /// </summary>
        private static StickyRoundedRectangle Sick()
            => Object.FindObjectsOfType<StickyRoundedRectangle>().Single(p => p.rr.CalcExtents().x > (Fix)7);

        /// <summary>What an event must give back when it ends.</summary>
        private static string Shape(StickyRoundedRectangle p)
        {
            var home = p.GetComponent<AnimateVelocity>();
            // Any field an event leaves changed, whether scale, extents, radius, the shape's
            // enabled flag, home position, home rotation or rotationMu, makes the two strings
            // differ.
            return $"{p.rr.Scale} {p.rr.CalcExtents()} {p.rr.radius} {p.rr.enabled} {home.HomePosition} {home.homeRotation} {home.rotationMu}";
        }

        // A shot platform turns sick: riders are slowed and exposed, its events run, and it heals.
        // Player 3 walks on the sick platform while player 4 walks on the healthy one below; the
        // first event only fades the platform, so that nothing else holds player 3 back.
        [Fact]
        public void ShotPlatformTurnsSickAndHeals()
        {
            string before = null;
            bool exposed = false;
            Fix sick = Fix.Zero, healthy = Fix.Zero;
            int started = SickEvents.DebugStarted.Sum();
            SickEvents.DebugForceNext = (int)SickEvents.Kind.Invisible;
            Run(Level + "\n at 1 3 stick 1 0\n at 1 4 stick -1 0\n time 1.5", t =>
            {
                // ??= captures the shape only on the first call, before the shot has landed.
                before ??= Shape(Sick());
                exposed |= Exposure.Of(3) > 0f;
                // Positions up to 0.99 s are kept as start points. Player 3 walks right and player
                // 4 walks left from 1 s, so each distance below is taken as a positive move in its
                // own direction.
                if (t < 0.99f) { sick = P(3).Position.x; healthy = P(4).Position.x; }
            });
            sick = P(3).Position.x - sick;
            healthy = healthy - P(4).Position.x;
            Assert.True(SickPlatforms.IsSick(Sick()));
            Assert.NotNull(Sick().GetComponentInChildren<SickPlatformLook>());
            Assert.Single(Object.FindObjectsOfType<SickFace>());
            // Player 3 on the sick platform must cover under 70 percent of player 4's distance on
            // the healthy one.
            Assert.True(sick < healthy * FixOf(0.7), $"on the sick platform {sick}, on the healthy one {healthy}");
            Assert.True(exposed);
            Assert.True(SickEvents.DebugStarted.Sum() > started);
            // Events are switched off for 1200 more steps so the platform can heal without a new
            // event starting. The finally block restores the flag even if stepping throws.
            SickEvents.DebugNoEvents = true;
            try { Steps(60 * 20); }
            finally { SickEvents.DebugNoEvents = false; }
            Assert.Equal(0, SickPlatforms.Count);
            Assert.Equal(before, Shape(Sick()));
        }

        public static IEnumerable<object[]> Kinds() => Enumerable.Range(0, SickEvents.KindCount).Select(k => new object[] { k });

        /// <summary>The sick platform and its players as an event begins.</summary>
        private sealed class Start
        {
            public Vec2 Pos, Player3;
            public Fix Rot, Scale, Height;
            /// <summary>
            /// Indexed by player id, so only slots 2 to 4 are used.
            /// </summary>
            public readonly float[] Exposure = new float[5];
        }

        /// <summary>Whether the event's own effect shows at this step of it (at its time T), against how things stood as it began.</summary>
        private static bool Shows(SickEvents.Kind kind, StickyRoundedRectangle p, Start s, Fix T, float t)
        {
            BoplBody body = p.GetComponent<BoplBody>();
            Vec2 moved = body.position - s.Pos;
            SlimeController three = MiraVia.Shared.PlayerKill.SlimeOf(P(3)), two = MiraVia.Shared.PlayerKill.SlimeOf(P(2));
            // pushed means player 3's self-imposed speed is above 8. Several kinds of event count
            // this as their shove.
            bool pushed = three != null && Vec2.Magnitude(three.body.selfImposedVelocity) > (Fix)8;
            // Player 2 is told to jump at 1.8 s. If it is still below y 0 between 1.95 and 2 s,
            // the jump was held down.
            bool jumpHeld = t > 1.95f && t < 2f && P(2).Position.y < Fix.Zero;
            // The callback copies every exposure into Start after each call. This compares against
            // the previous step and looks for a rise of more than 0.3 within one step.
            bool exposureJumps = new[] { 2, 3, 4 }.Any(id => Exposure.Of(id) - s.Exposure[id] > 0.3f);
            // Chunks are the boulders that carry a SickChunkMark.
            Boulder[] chunks = Object.FindObjectsOfType<SickChunkMark>().Select(c => c.GetComponent<Boulder>()).ToArray();
            switch (kind)
            {
                case SickEvents.Kind.Tentacles: return new[] { 2, 3, 4 }.Any(id => SpikeTentacles.Held(id) && P(id).Position.y > Fix.One);
                case SickEvents.Kind.Hiccup: return p.rr.Scale < s.Scale * FixOf(0.7);
                case SickEvents.Kind.Clone: return chunks.Any(c => c.hitbox.enabled && Vec2.Magnitude(c.hitbox.position - body.position) > (Fix)10);
                case SickEvents.Kind.Eye: return exposureJumps;
                case SickEvents.Kind.Mouth: return P(3).Position.y < s.Pos.y + Fix.Half;
                case SickEvents.Kind.Sneeze: return pushed;
                case SickEvents.Kind.Vomit: return Fix.Abs(P(3).Position.x - s.Player3.x) > Fix.One;
                case SickEvents.Kind.Flip: return Fix.Abs(body.rotation - s.Rot) > (Fix)2;
                case SickEvents.Kind.Heartbeat: return pushed && p.rr.Scale > s.Scale * FixOf(1.05);
                case SickEvents.Kind.Sweat: return Exposure.Of(4) > 0.05f;
                case SickEvents.Kind.Legs: return Fix.Abs(moved.x) > (Fix)3;
                case SickEvents.Kind.Wings: return moved.y > (Fix)3;
                case SickEvents.Kind.Sleep: return pushed && T > (Fix)3.5;
                // Burst needs the platform's own shape switched off and exactly four live chunks.
                case SickEvents.Kind.Burst: return !p.rr.enabled && chunks.Count(c => c.hitbox.enabled) == 4;
                case SickEvents.Kind.Melt: return p.rr.Scale < s.Scale * FixOf(0.8) && moved.y < -Fix.One;
                case SickEvents.Kind.Spikes: return pushed;
                case SickEvents.Kind.Magnet: return two != null && Vec2.Dot(two.body.externalVelocity, Vec2.NormalizedSafe(body.position - P(2).Position)) > (Fix)2;
                case SickEvents.Kind.Cough: return pushed;
                case SickEvents.Kind.Spin: return Fix.Abs(body.rotation - s.Rot) > Fix.One;
                case SickEvents.Kind.Balloon: return p.rr.Scale > s.Scale * FixOf(1.4);
                // Morph needs the y extent to more than double the height recorded at the start.
                case SickEvents.Kind.Morph: return p.rr.CalcExtents().y > s.Height * (Fix)2;
                case SickEvents.Kind.Eggs: return exposureJumps;
                case SickEvents.Kind.Teleport: return Vec2.Magnitude(moved) > (Fix)4;
                case SickEvents.Kind.Invisible: return p.GetComponent<SpriteRenderer>().color.a < 0.2f;
                case SickEvents.Kind.Ghost: return !p.rr.enabled && p.GetComponent<SpriteRenderer>().color.a < 0.5f;
                // Player 3 walks from the event's start: half a second on, it has hardly moved.
                case SickEvents.Kind.Sticky: return T > FixOf(0.5) && T < FixOf(0.52) && Fix.Abs(P(3).Position.x - s.Player3.x) < FixOf(1.5);
                case SickEvents.Kind.Jump: return pushed && moved.y > Fix.One;
                case SickEvents.Kind.Quake: return jumpHeld;
                case SickEvents.Kind.Scream: return jumpHeld;
                case SickEvents.Kind.Roots: return chunks.Any(c => c.hitbox.enabled && c.hitbox.position.x < (Fix)(-8));
            }
            // A kind with no case never counts as shown.
            return false;
        }

        // Each of the thirty events runs with its own effect on the platform or its players, and
        // puts the platform back when it ends.
        [Theory]
        [MemberData(nameof(Kinds))]
        public void EachSickEventRunsAndPutsThePlatformBack(int index)
        {
            var kind = (SickEvents.Kind)index;
            string before = null, after = null;
            bool effect = false;
            Start start = null;
            SickEvents.DebugForceNext = (int)kind;
            // Running to 11 s gives the forced event time to start and finish.
            Run(Level + "\n time 11", t =>
            {
                before ??= Shape(Sick());
                SickEvents.Ev e = SickEvents.All.FirstOrDefault(x => x.Kind == kind);
                // Start is taken on the first step the event exists. For Sticky, player 3 starts
                // walking right at that moment, so the half-second check measures from the event's
                // start.
                if (e != null && start == null)
                {
                    BoplBody body = e.P.GetComponent<BoplBody>();
                    start = new Start { Pos = body.position, Rot = body.rotation, Scale = e.P.rr.Scale, Height = e.P.rr.CalcExtents().y, Player3 = P(3).Position };
                    if (kind == SickEvents.Kind.Sticky) P(3).stick = new Vec2(Fix.One, Fix.Zero);
                }
                if (e != null) effect |= Shows(kind, e.P, start, e.T, t);
                else if (start != null && after == null) after = Shape(Sick());
                if (start != null) for (int id = 2; id <= 4; id++) start.Exposure[id] = Exposure.Of(id);
            });
            Assert.NotNull(start);
            Assert.True(effect, "the event did what it does");
            Assert.Equal(before, after);
        }

        // A spin cut short gives the platform back its home rotation.
        [Fact]
        public void SpinCutShortPutsThePlatformBack()
        {
            string before = null, after = null;
            SickEvents.DebugForceNext = (int)SickEvents.Kind.Spin;
            Run(Level + "\n time 4", t =>
            {
                before ??= Shape(Sick());
                SickEvents.Ev e = SickEvents.All.FirstOrDefault(x => x.Kind == SickEvents.Kind.Spin);
                // The spin is ended by hand once its time passes one, and the shape is read at
                // once, so the rotation must be restored immediately rather than eased back later.
                if (e != null && after == null && e.T > Fix.One) { SickEvents.EndFor(e.P); after = Shape(Sick()); }
            });
            Assert.Equal(before, after);
        }

        // The vomit event slides the riders along the platform; the quake keeps them from jumping.
        [Fact]
        public void VomitSlidesRidersAndQuakeStopsTheirJumps()
        {
            SickEvents.DebugForceNext = (int)SickEvents.Kind.Vomit;
            Vec2 at = default;
            // Player 3's position is kept near 2 s. With no stick input, it must move more than
            // 0.5 by 3 s, and its slide value must be nonzero.
            Run(Level + "\n time 3", t => { if (t > 1.99f && t < 2.01f) at = P(3).Position; });
            Assert.True(SickEvents.Slide(3) != Fix.Zero);
            Assert.True(Vec2.Magnitude(P(3).Position - at) > (Fix)0.5, "slid with no input");

            SickEvents.DebugForceNext = (int)SickEvents.Kind.Quake;
            // A second run in the same test forces the quake. Player 3 tries to jump at 2 s, and
            // at 2.2 s NoJump must hold and player 3 must still be grounded.
            Run(Level + "\n at 2 3 jump\n time 2.2");
            Assert.True(SickEvents.NoJump(3));
            Assert.True(MiraVia.Shared.PlayerKill.SlimeOf(P(3)).playerPhysics.IsGrounded(), "the jump was held down");
        }
    }
}
