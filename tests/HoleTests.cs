/*
 * Checks what the beam's bolts do to black and white holes in a space level. A swallowed bolt sets
 * off a supernova, a hole owned by an infected player turns by itself, and a white hole wakes with
 * tentacles that grab. Each test snapshots the global debug counters before Run and asserts only
 * on how they changed, so earlier tests cannot shift the outcome.
 */
using System.Linq;
using BoplFixedMath;
using MiraVia.Abilities.CancerBeam;
using UnityEngine;
using Xunit;
using static MiraVia.Tests.Play;

namespace MiraVia.Tests
{
    public class HoleTests
    {
        private const string Space = @"space
            platform 0 -2 20 1
            player 1 -8 0 Cancerous_Beam
            player 2 8 0 Grow
            player 3 14 0 Grow";

        // A black hole that swallows a bolt swells, implodes and explodes: it kills whom it
        // can reach, pushes a shielded player away, and leaves a nebula.
        [Fact]
        public void SwallowedBoltMakesASupernova()
        {
            int started = Supernovas.DebugStarted, exploded = Supernovas.DebugExploded;
            Fix peak = Fix.Zero;
            bool visuals = false;
            Run(Space + @"
                item blackhole 0 4 2
                at 0.1 1 press 0 1 0.5
                at 0.6 1 release 0
                time 1");
            // Player 3 is made invulnerable so the test can show that the shock moves a player it
            // cannot kill. Its position is saved for comparison afterwards.
            MiraVia.Shared.PlayerKill.SlimeOf(P(3)).GetPlayerCollision().IsInvulnerable = true;
            Vec2 shielded = P(3).Position;
            // The match is stepped singly, 660 times, so the hole's mass can be sampled on every
            // step. The peak must pass 50.
            for (int i = 0; i < 60 * 11; i++)
            {
                Steps(1);
                BlackHole hole = Object.FindObjectsOfType<BlackHole>().SingleOrDefault();
                if (hole != null) peak = Fix.Max(peak, hole.GetMass());
                // visuals latches true on the first step where exactly one SupernovaVisual and one
                // ScreenFx exist together.
                visuals |= Object.FindObjectsOfType<SupernovaVisual>().Length == 1 && Object.FindObjectsOfType<ScreenFx>().Length == 1;
            }
            Assert.Equal(started + 1, Supernovas.DebugStarted);
            Assert.Equal(exploded + 1, Supernovas.DebugExploded);
            Assert.True(peak > (Fix)50, $"swelled to {peak}");
            Assert.True(visuals);
            // By the end the hole is gone, player 2 is killed by player 1, the shielded player is
            // alive but moved, and one nebula zone remains.
            Assert.Empty(Object.FindObjectsOfType<BlackHole>());
            Assert.Equal(1, P(2).KilledBy);
            Assert.True(P(3).IsAlive);
            Assert.True(P(3).Position != shielded, "the shock pushed the shielded player");
            Assert.Equal(1, RadZones.CountOf(RadZones.Kind.Nebula));
        }

        // A black hole that an infected player owns turns supernova by itself.
        [Fact]
        public void InfectedPlayersBlackHoleGoesSupernova()
        {
            int started = Supernovas.DebugStarted;
            // The aim is flat along the platform toward player 2, with the hole higher up at y 8.
            // The checks then need player 2 infected, one supernova started and the single hole
            // marked with player 2 as its owner.
            Run(Space + @"
                item blackhole 0 8 2
                at 0.1 1 press 0 1 0
                at 0.6 1 release 0
                time 1.2");
            Assert.NotNull(Radiation.Find(2));
            Assert.Equal(started + 1, Supernovas.DebugStarted);
            Assert.Equal(2, Object.FindObjectsOfType<BlackHole>().Single().GetComponent<RadioactiveMark>().Owner);
        }

        // A white hole that a bolt reaches wakes, and its tentacles grab.
        [Fact]
        public void WhiteHoleWakesWithTentaclesThatGrab()
        {
            int awakened = WhiteHoles.DebugAwakened, grabs = SpikeTentacles.DebugGrabs;
            // Player 2 stands at x 3, close to the white hole at 0 4, so it is within reach when
            // the tentacles grab.
            Run(@"space
                platform 0 -2 20 1
                player 1 -8 0 Cancerous_Beam
                player 2 3 0 Grow
                item whitehole 0 4 2
                at 0.1 1 press 0 1 0.5
                at 0.6 1 release 0
                time 3");
            Assert.Equal(awakened + 1, WhiteHoles.DebugAwakened);
            // At least one tentacle must be of the hole kind, and the grab counter must have risen
            // since the snapshot.
            Assert.Contains(SpikeTentacles.All, g => g.Kind == SpikeTentacles.Kind.Hole);
            Assert.True(SpikeTentacles.DebugGrabs > grabs);
        }
    }
}
