using System.Linq;
using BoplFixedMath;
using MiraVia.Abilities.CancerBeam;
using UnityEngine;
using Xunit;
using static MiraVia.Tests.Play;

namespace MiraVia.Tests
{
    /// <summary>Player 1 hits player 2 at about 0.7 s; what player 2 does after that is radioactive.</summary>
    public class InfectedTests
    {
        private static string Infected(string abilities, string timeline, float time) => $@"water -6
            platform 0 -2 14 1
            player 1 12 0 Cancerous_Beam
            player 2 8 0 {abilities}
            at 0.1 1 press 0 -1 0
            at 0.6 1 release 0
            {timeline}
            time {time.ToString(System.Globalization.CultureInfo.InvariantCulture)}";

        // An infected player's own items turn radioactive by themselves, and their smoke is toxic.
        [Fact]
        public void InfectedPlayersItemsTurnRadioactive()
        {
            int auto = CancerItems.DebugAutoMarked;
            Run(Infected("Grenade Smoke", "at 1.2 2 press 0 -1 0.6\n at 1.3 2 release 0\n at 1.5 2 press 1 1 1\n at 1.6 2 release 1", 4.2f));
            Assert.NotNull(Radiation.Find(2));
            Assert.True(CancerItems.DebugAutoMarked >= auto + 2);
            FlammableSmoke[] smoke = Object.FindObjectsOfType<FlammableSmoke>();
            Assert.Equal(5, smoke.Length);
            Assert.All(smoke, s => Assert.Equal(RadioactiveMark.Kind.Smoke, s.GetComponent<RadioactiveMark>().What));
            Assert.Equal(2, RadZones.All.First(z => z.Kind == RadZones.Kind.Smoke).Owner);
        }

        /// <summary>
        /// Plays the level and follows the comet until it strikes: it flies straight, with no
        /// gravity bending it, and speeds up; the cloud it leaves is where it struck. Returns the cloud.
        /// </summary>
        private static RadZones.Zone Comet(string level)
        {
            Vec2 first = default, last = default, at = default;
            int steps = 0;
            Run(level, t =>
            {
                Boulder comet = Object.FindObjectsOfType<Boulder>().SingleOrDefault(b => b.GetComponent<CometLook>() != null);
                if (comet == null || RadZones.CountOf(RadZones.Kind.Cloud) > 0) return;
                // Its speed is read as it sets off and a tenth of a second later, still in flight.
                if (steps == 0) first = comet.hitbox.velocity;
                if (steps++ == 6) last = comet.hitbox.velocity;
                at = comet.hitbox.position;
            });
            Fix bend = Vec2.Dot(Vec2.NormalizedSafe(first), Vec2.NormalizedSafe(new Vec2(-last.y, last.x)));
            Assert.True(Fix.Abs(bend) < FixOf(0.02), $"flew at {first}, then at {last}");
            Assert.True(Vec2.Magnitude(last) > Vec2.Magnitude(first) + (Fix)2, $"flew at {first}, then at {last}");
            RadZones.Zone cloud = RadZones.All.Single(z => z.Kind == RadZones.Kind.Cloud);
            Assert.True(Vec2.Magnitude(cloud.Center - at) < Fix.One, $"the cloud is at {cloud.Center}, the comet struck at {at}");
            return cloud;
        }

        // An infected player's macho throw makes a comet that thrusts, and leaves a cloud where it hits.
        [Fact]
        public void InfectedMachoThrowMakesAComet()
        {
            RadZones.Zone cloud = Comet(Infected("Macho", "platform 2 3 0.5 4\n at 1.2 2 press 0 -1 -0.2\n at 1.3 2 release 0", 2f));
            Assert.Equal(2, cloud.Owner);
        }

        // A bolt on a flying boulder makes it a comet too, credited to the shooter.
        [Fact]
        public void BoltOnABoulderMakesAComet()
        {
            RadZones.Zone cloud = Comet(Infected("Grow", "item boulder 2.6 2 -1 -3 18", 1.6f).Replace("press 0 -1 0", "press 0 -1 0.625"));
            Assert.Equal(1, cloud.Owner);
        }
    }
}
