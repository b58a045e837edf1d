using System.IO;
using System.Linq;
using BoplFixedMath;
using MiraVia.Abilities.CancerBeam;
using Xunit;
using static MiraVia.Tests.Play;

namespace MiraVia.Tests
{
    public class ShotTests
    {
        // While the button is held the charge runs (3 s to full) and slows other players inside the aura.
        [Fact]
        public void ChargingSlowsOthersInsideTheAura()
        {
            Fix near0 = default, far0 = default;
            Run(@"water -6
                platform 0 -2 30 1
                player 1 -2 0 Cancerous_Beam
                player 2 1 0 Grow
                player 3 14 0 Grow
                at 0.1 1 press 0 1 0
                at 0.3 2 stick -1 0
                at 0.3 3 stick 1 0
                time 1.3", t =>
            {
                if (t > 0.49f && t < 0.51f) { near0 = P(2).Position.x; far0 = P(3).Position.x; }
            });
            Fix near = near0 - P(2).Position.x, far = P(3).Position.x - far0;
            Assert.True(near < far * FixOf(0.85), $"inside the aura {near}, outside {far}");
            ChargeState charge = UnityEngine.Object.FindObjectsOfType<ChargeState>().Single();
            Assert.True(charge.Active);
            Assert.InRange((float)charge.Power, 0.35f, 0.42f);
        }

        // The charge holds still while time is stopped, unless the player is protected from the stop.
        [Fact]
        public void ChargeHoldsWhileTimeIsStopped()
        {
            Run(@"space
                platform 0 -2 8 1
                player 1 -6 0 Cancerous_Beam
                at 0.1 1 press 0 1 0
                time 0.6");
            ChargeState charge = UnityEngine.Object.FindObjectsOfType<ChargeState>().Single();
            Fix before = charge.Time;
            GameTime.timeStopped = true;
            try
            {
                Steps(30);
                Assert.Equal(before, charge.Time);
                P(1).isProtectedFromTimeStop = true;
                Steps(30);
                Assert.Equal(before + GameTime.FixedTimeStep * (Fix)30, charge.Time);
            }
            finally { GameTime.timeStopped = false; }
        }

        // Letting go fires a bolt whose speed, width and bounces follow the charge.
        [Fact]
        public void ReleaseFiresABoltOfTheChargedPower()
        {
            int fired = CancerBolts.DebugFired;
            Run(@"space
                platform 0 -2 8 1
                player 1 -6 0 Cancerous_Beam
                at 0.1 1 press 0 0 1
                at 1.6 1 release 0
                time 1.7");
            Assert.Equal(fired + 1, CancerBolts.DebugFired);
            CancerBolts.Bolt b = CancerBolts.DebugNewest;
            Assert.InRange((float)b.Power, 0.45f, 0.55f);
            Assert.True(b.Dir.y > FixOf(0.99), "fired where the stick aimed");
            Assert.False(ChargeAura.Any, "the aura went with the shot");
            // Nothing is in its way: it dies once it has flown its whole travel.
            Steps(60 * 5);
            Assert.True(b.Dead && b.Travel > CancerTuning.MaxTravel);
            Assert.Equal(0, CancerBolts.Count);
        }

        // Water bounces a bolt up, a full bolt splits on the bounce, a wall absorbs what reaches it.
        [Fact]
        public void WaterBouncesAndSplitsAFullBoltAndWallsAbsorbIt()
        {
            int water = CancerBolts.DebugWaterBounces, splits = CancerBolts.DebugSplits, family = -1;
            Run(@"water -6
                platform -10 -2 4 1
                platform 16 0 1 8
                player 1 -6.5 0 Cancerous_Beam
                at 0.1 1 press 0 1 -0.3
                at 3.3 1 release 0
                time 4", t => { if (family < 0 && CancerBolts.DebugNewest != null) family = CancerBolts.DebugNewest.Family; });
            Assert.True(CancerBolts.DebugWaterBounces > water);
            Assert.True(CancerBolts.DebugSplits > splits);
            Assert.Equal(1 + CancerBolts.DebugSplits - splits, CancerBolts.FamilyCount(family));
            Assert.Equal(0, CancerBolts.Count);
            Assert.True(SickPlatforms.Count >= 1, "the wall the bolts reached turned sick");
        }

        // A black hole bends the path of a bolt that passes it.
        [Fact]
        public void BlackHoleBendsABoltPassingIt()
        {
            Run(@"space
                platform 0 -2 8 1
                player 1 -6 0 Cancerous_Beam
                item blackhole 4 4
                at 0.1 1 press 0 1 0
                at 0.5 1 release 0
                time 0.6");
            CancerBolts.Bolt b = CancerBolts.DebugNewest;
            Steps(6);
            Assert.True(b.Dir.y > FixOf(0.05), $"the bolt turned toward the hole: {b.Dir}");
        }

        // The shipped level: the bolt hits player 2, who grows, and the radiation kills them,
        // credited to player 1. In its last second player 2 walks toward the middle, slowly.
        [Fact]
        public void HitPlayerGrowsAndDiesCreditedToTheShooter()
        {
            Level level = Level.Load(File.ReadAllLines(Path.Combine(Root(), "example", "levels", "beam.txt")));
            Fix grown = Fix.Zero, walked = Fix.Zero;
            Vec2 from = default;
            int spasms = Radiation.DebugSpasms;
            level.Play(t =>
            {
                Radiation.Case c = Radiation.Find(2);
                if (c == null) return;
                grown = P(2).Scale;
                if (c.Remaining > Fix.One) return;
                if (P(2).stick == Vec2.zero) { from = P(2).Position; P(2).stick = new Vec2(-Fix.Sign(from.x), Fix.Zero); }
                walked = Fix.Abs(P(2).Position.x - from.x);
            });
            Assert.False(P(2).IsAlive);
            Assert.Equal(1, P(2).KilledBy);
            Assert.True(grown > FixOf(1.3), $"grew to {grown}");
            Assert.True(Radiation.DebugSpasms > spasms, "the case threw spasms");
            Assert.InRange((float)walked, 1f, 7f);
        }

        // A second hit shortens the case and moves the kill to the last shooter.
        [Fact]
        public void SecondHitShortensTheCase()
        {
            Run(@"water -6
                platform 0 -2 14 1
                player 1 -8 0 Cancerous_Beam
                player 3 -8 4 Cancerous_Beam
                player 2 8 0 Grow
                platform -8 3 2 0.5
                at 0.1 1 press 0 1 0
                at 0.6 1 release 0
                at 2 3 press 0 1 -0.27
                at 2.5 3 release 0
                time 3");
            Radiation.Case c = Radiation.Find(2);
            Assert.Equal(2, c.Hits);
            Assert.Equal(3, c.Killer);
            Assert.True(c.Remaining < CancerTuning.InfectTime - CancerTuning.ReHitPenalty - FixOf(2));
        }

        // A sick player infects a player who stays near.
        [Fact]
        public void SickPlayerInfectsThoseWhoStayNear()
        {
            int contagions = Radiation.DebugContagions;
            Run(@"water -6
                platform 0 -2 14 1
                player 1 -8 0 Cancerous_Beam
                player 2 8 0 Grow
                player 3 9.5 0 Grow
                at 0.1 1 press 0 1 0
                at 0.6 1 release 0
                time 12");
            Assert.NotNull(Radiation.Find(3));
            Assert.Equal(contagions + 1, Radiation.DebugContagions);
        }

        // Two bolts of different shots meet halfway: both die, and a blast, a cloud and a
        // starburst of small bolts flying out follow.
        [Fact]
        public void BoltsOfTwoShotsMeetInABlast()
        {
            int collisions = CancerBolts.DebugCollisions;
            var boltOf = HarmonyLib.AccessTools.FieldRefAccess<BoltVisual, CancerBolts.Bolt>("bolt");
            Run(@"space
                platform 0 -2 14 1
                player 1 -8 0 Cancerous_Beam
                player 2 8 0 Cancerous_Beam
                at 0.1 1 press 0 1 0
                at 0.1 2 press 0 -1 0
                at 0.6 1 release 0
                at 0.6 2 release 0
                time 0.9");
            Assert.Equal(collisions + 1, CancerBolts.DebugCollisions);
            Vec2 met = RadZones.All.Single(z => z.Kind == RadZones.Kind.Cloud).Center;
            Assert.True(Fix.Abs(met.x) < FixOf(0.5) && Fix.Abs(met.y - P(1).Position.y) < FixOf(0.5), $"the cloud is at {met}");
            CancerBolts.Bolt[] small = UnityEngine.Object.FindObjectsOfType<BoltVisual>().Select(v => boltOf(v)).Where(b => !b.Dead).ToArray();
            Assert.True(small.Length >= 5, $"{small.Length} small bolts fly on");
            Assert.All(small, b => Assert.True(b.Special && Vec2.Magnitude(b.Pos - met) > (Fix)5, $"a small bolt at {b.Pos}"));
        }

        // A player in rock form is hit: the rock splits into a twin beside it, which merges
        // with it again; the player comes out where the rock is.
        [Fact]
        public void RockFormSplitsIntoTwinsThatMerge()
        {
            Fix apart = Fix.Zero;
            Vec2 rock = default;
            Run(@"water -6
                platform 0 -2 14 1
                player 1 -8 0 Cancerous_Beam
                player 2 4 0 Rock
                at 0.3 2 press 0 -1 0
                at 0.4 2 release 0
                at 0.1 1 press 0 1 0
                at 0.6 1 release 0
                time 6", t =>
            {
                BounceBall ball = UnityEngine.Object.FindObjectsOfType<BounceBall>().SingleOrDefault();
                if (ball == null) return;
                rock = ball.GetComponent<FixTransform>().position;
                foreach (BoplBody b in UnityEngine.Object.FindObjectsOfType<BoplBody>().Where(b => b.name == "RockClone"))
                    apart = Fix.Max(apart, Vec2.Magnitude(b.position - rock));
            });
            Assert.True(apart > (Fix)2, $"the twin flew {apart} from the rock");
            Assert.Empty(UnityEngine.Object.FindObjectsOfType<BoplBody>().Where(b => b.name == "RockClone"));
            Assert.True(Vec2.Magnitude(P(2).Position - rock) < FixOf(0.01), $"came out at {P(2).Position}, the rock at {rock}");
            Assert.Null(Radiation.Find(2));
        }

        internal static string Root()
        {
            string dir = System.AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "MiraVia.sln"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }
    }
}
