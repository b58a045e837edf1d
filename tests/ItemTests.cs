/*
 * Fires the ability's bolt at each kind of item and checks the radioactive variant that item
 * becomes, using the registries and debug counters the effects expose. Shot builds every level:
 * the items text is dropped into a fixed platform scene, and the aim and end time vary. The time
 * is written with the invariant culture so a comma decimal separator cannot break the script.
 * Several tests pass a callback to Run that records values during the run, then assert on the
 * extremes or last values it kept.
 */
using System.Linq;
using BoplFixedMath;
using MiraVia.Abilities.CancerBeam;
using UnityEngine;
using Xunit;
using static MiraVia.Tests.Play;

namespace MiraVia.Tests
{
    /// <summary>What the bolt or its ring touches turns radioactive, each item in its own way.</summary>
    public class ItemTests
    {
        /// <summary>Player 1 fires a half-charged bolt along the platform at 0.6 s; the items stand in its way.</summary>
        private static string Shot(string items, float time, string aim = "1 0") => $@"water -6
            platform 0 -2 14 1
            player 1 -8 0 Cancerous_Beam
            {items}
            at 0.1 1 press 0 {aim}
            at 0.6 1 release 0
            time {time.ToString(System.Globalization.CultureInfo.InvariantCulture)}";

        /// <summary>
        /// Returns the first mark on an object with exactly this name, or null when no object has
        /// that name.
        /// </summary>
        private static RadioactiveMark MarkOn(string name)
            => Object.FindObjectsOfType<RadioactiveMark>().FirstOrDefault(m => m.gameObject.name == name);

        [Fact]
        public void GrenadeBecomesADirtyBomb()
        {
            // Both counters are read before the run, so each must rise by exactly one for a single
            // dirty bomb and crater.
            int blasts = CancerItems.DebugBlasts, craters = ChernobylCraters.DebugCraters;
            Run(Shot("item grenade 0 0.5 1", 2.2f));
            Assert.Equal(blasts + 1, CancerItems.DebugBlasts);
            Assert.Equal(craters + 1, ChernobylCraters.DebugCraters);
            Assert.Equal(1, RadZones.CountOf(RadZones.Kind.Stain));
            Assert.Equal(1, RadZones.CountOf(RadZones.Kind.Cloud));
            // What falls on the crater goes down its tunnel, through the platform.
            Fix x = ToxicTunnels.DebugNewest.Entry.x;
            GameObject mine = Match.Spawn("Mine", new Vec2(x, (Fix)1), -1, Vec2.zero);
            GameObject missile = Match.Spawn("Missile", new Vec2(x, (Fix)3), -1, new Vec2(Fix.Zero, (Fix)(-8)));
            Steps(90);
            Assert.True(mine.GetComponent<FixTransform>().position.y < (Fix)(-3.2), "the mine fell through the crater");
            Assert.True(missile.GetComponent<FixTransform>().position.y < (Fix)(-3.2), "the missile flew through it");
        }

        [Fact]
        public void SmokeTurnsToxicAndSlowsAndExposes()
        {
            Fix inSmoke = Fix.Zero, outside = Fix.Zero;
            // Player 2 stands inside the smoke and player 3 far off, and at 0.75 s both push their
            // sticks outward, away from each other. The aim 1 0.32 tilts the bolt upward toward
            // the smoke at height 1.5.
            Run(Shot("item smoke 0 1.5 1\n player 2 1.5 0 Grow\n player 3 8 0 Grow\n at 0.75 2 stick -1 0\n at 0.75 3 stick 1 0", 1f, "1 0.32"), t =>
            {
                // Speeds are only sampled in a narrow window around 0.96 s, once both players are
                // walking, so one pair of comparable speeds is kept.
                if (t < 0.95f || t > 0.97f) return;
                Assert.True(RadZones.InSmoke(2));
                inSmoke = Vec2.Magnitude(MiraVia.Shared.PlayerKill.SlimeOf(P(2)).body.selfImposedVelocity);
                outside = Vec2.Magnitude(MiraVia.Shared.PlayerKill.SlimeOf(P(3)).body.selfImposedVelocity);
            });
            Assert.Equal(RadioactiveMark.Kind.Smoke, MarkOn("Smoke").What);
            Assert.True(Exposure.Of(2) > 0f);
            // The speed in smoke must be under 70 percent of the speed outside. For example, 3
            // against 5 passes and 4 against 5 fails.
            Assert.True(inSmoke < outside * (Fix)0.7, $"in the smoke {inSmoke}, outside {outside}");
            // Once its circle is gone, the smoke keeps its size and only spreads with age.
            RadZones.Zone zone = RadZones.All.Single(z => z.Kind == RadZones.Kind.Smoke);
            // Destroying the circle the zone follows leaves the zone on its own. Two steps let
            // that take effect before the radius is read, and 60 more steps must grow it by less
            // than 20 percent.
            Object.Destroy(zone.FollowCircle);
            Steps(2);
            Fix radius = zone.Radius;
            Steps(60);
            Assert.True(zone.Radius < radius * FixOf(1.2), $"{radius} grew to {zone.Radius}");
        }

        [Fact]
        public void SmokeGrenadeLeavesToxicSmoke()
        {
            Run(Shot("item smokegrenade 0 0.5 1", 2.2f));
            // The null-conditional makes smoke without a mark count as non-matching. All five
            // smokes must carry the smoke kind, with five smoke zones beside them.
            Assert.Equal(5, Object.FindObjectsOfType<FlammableSmoke>().Count(s => s.GetComponent<RadioactiveMark>()?.What == RadioactiveMark.Kind.Smoke));
            Assert.Equal(5, RadZones.CountOf(RadZones.Kind.Smoke));
        }

        [Fact]
        public void MineLeaksAndSplitsIntoTwoWhenItGoesOff()
        {
            int mitosis = RadSpecials.DebugMitosis;
            // Player 2 starts walking left toward the mine at 1.5 s. By 2.6 s the mitosis counter
            // must have risen by one and two mines of generation 1 must exist, each with its own
            // leak zone.
            Run(Shot("item mine 0 0.5 1\n player 2 3 0 Grow\n at 1.5 2 stick -1 0", 2.6f));
            Assert.Equal(mitosis + 1, RadSpecials.DebugMitosis);
            Mine[] daughters = Object.FindObjectsOfType<Mine>();
            Assert.Equal(2, daughters.Length);
            Assert.All(daughters, m => Assert.Equal(1, m.GetComponent<RadioactiveMark>().Generation));
            Assert.Equal(2, RadZones.CountOf(RadZones.Kind.Leak));
        }

        // The reactor's blast shocks player 2 away from where the missile went off.
        [Fact]
        public void MissileBecomesANukeReactor()
        {
            int nukes = CancerItems.DebugNukes, blasts = CancerItems.DebugBlasts;
            Vec2 blast = default;
            Run(Shot("item missile 0 1.5 1 0 -1\n player 2 6 0 Grow", 2.5f), t =>
            {
                // blast is overwritten on every call while the missile exists, so after the run it
                // holds the last place the missile was seen.
                Missile m = Object.FindObjectsOfType<Missile>().SingleOrDefault();
                if (m != null) blast = m.GetComponent<FixTransform>().position;
            });
            Assert.Equal(nukes + 1, CancerItems.DebugNukes);
            Assert.Equal(blasts + 1, CancerItems.DebugBlasts);
            // Player 2 started at x 6, so ending more than 9 beyond the blast's x means it was
            // thrown well past where it stood.
            Assert.True(P(2).Position.x - blast.x > (Fix)9, $"pushed from 6 to {P(2).Position.x}, the blast at {blast}");
            Assert.True(RadSpecials.DebugDrops > 0, "toxic rain falls");
        }

        [Fact]
        public void TeslaLightningExposesInsteadOfKillingAndItsBallLightningStuns()
        {
            int saves = CancerItems.DebugTeslaSaves, stuns = PlayerLocks.DebugStuns;
            // Player 2 walks left from 0.9 s toward the tesla. It must survive, with at least one
            // tesla save counted, exactly one ball lightning and at least one new stun.
            Run(Shot("tesla -2 0.5 6 0.5 1\n player 2 10 0 Grow\n at 0.9 2 stick -1 0", 2.5f));
            Assert.True(P(2).IsAlive);
            Assert.True(CancerItems.DebugTeslaSaves > saves);
            Assert.True(BallLightnings.Count == 1);
            Assert.True(PlayerLocks.DebugStuns > stuns);
        }

        // The arrow falls through the bolt's ring, drills the ledge and sticks in the thick block
        // below, where it leaves a stain though nobody is infected.
        [Fact]
        public void FlyingArrowDrillsThroughPlatformsAndStains()
        {
            // The water line is moved from -6 down to -25, below the added thick block at -12.
            // With nobody infected, the one stain can only come from the arrow.
            Run(Shot("item arrow -2 9.3 1\n platform -1 -12 3 8", 2.5f).Replace("water -6", "water -25"));
            Assert.False(Radiation.Any);
            Vec2 arrow = Object.FindObjectsOfType<Arrow>().Single().GetComponent<FixTransform>().position;
            // The arrow must end below -3.4, and the single stain must lie within 2 units of it.
            Assert.True(arrow.y < FixOf(-3.4), $"the arrow is below the ledge's bottom: {arrow}");
            RadZones.Zone stain = RadZones.All.Single(z => z.Kind == RadZones.Kind.Stain);
            Assert.True(Vec2.Magnitude(stain.Center - arrow) < (Fix)2, $"the stain is where the arrow stuck: {stain.Center}");
        }

        // A tentacle lifts player 2 off the ground and holds it, then throws it far away.
        [Fact]
        public void SpikeGrowsTentaclesThatGrabAndThrow()
        {
            // lifted starts at Fix.MinValue so any held height replaces it. letGo stays negative
            // until player 2 is first held, which keeps the flight check idle until then.
            Fix lifted = Fix.MinValue, flown = Fix.Zero, letGo = (Fix)(-1);
            Vec2 released = default;
            Run(Shot("item spike 0 -0.2 1\n player 2 3 0 Grow", 4.5f), t =>
            {
                // While player 2 is held, each step updates the highest y, the held position and
                // the time, so letGo ends as the last held moment. For half a second after it, the
                // farthest distance from that release point is tracked.
                if (SpikeTentacles.Held(2)) { lifted = Fix.Max(lifted, P(2).Position.y); released = P(2).Position; letGo = (Fix)t; }
                else if (letGo >= Fix.Zero && (Fix)t < letGo + FixOf(0.5)) flown = Fix.Max(flown, Vec2.Magnitude(P(2).Position - released));
            });
            Assert.True(lifted > (Fix)2, $"held up to {lifted}");
            Assert.True(flown > (Fix)4, $"thrown {flown} in half a second");
        }

        [Fact]
        public void RocketEngineSpinsItsPlatformAndFlingsRiders()
        {
            int flings = RocketSpinners.DebugFlings;
            Run(Shot("item rocket -3 -1.5 1\n player 2 4 0 Grow", 3f));
            // The fling counter must have risen and the peak spin must have passed one. After 180
            // more steps no spinner may remain.
            Assert.True(RocketSpinners.DebugFlings > flings);
            Assert.True(RocketSpinners.DebugPeakSpin > Fix.One);
            Steps(180);
            Assert.False(RocketSpinners.Any);
            // Single by the name Platform relies on Shot's scene having one platform. Its
            // rotationMu must be back at one and its spin below one.
            AnimateVelocity home = Object.FindObjectsOfType<AnimateVelocity>().Single(a => a.name == "Platform");
            Assert.Equal(Fix.One, home.rotationMu);
            Assert.True(Fix.Abs(home.GetComponent<BoplBody>().angularVelocity) < Fix.One, "the spin is damped again");
        }
    }
}
