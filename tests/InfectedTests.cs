using System.Linq;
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

        // J6: an infected player's own items turn radioactive by themselves, and their smoke is toxic.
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

        // J7: an infected player's macho throw makes a comet that thrusts, and leaves a cloud where it hits.
        [Fact]
        public void InfectedMachoThrowMakesAComet()
        {
            int comets = CometBoulders.DebugComets, launches = CometBoulders.DebugLaunches, impacts = CometBoulders.DebugImpacts;
            Run(Infected("Macho", "platform 2 3 0.5 4\n at 1.2 2 press 0 -1 -0.2\n at 1.3 2 release 0", 2f));
            Assert.Equal(comets + 1, CometBoulders.DebugComets);
            Assert.Equal(launches + 1, CometBoulders.DebugLaunches);
            Assert.True(CometBoulders.DebugImpacts > impacts);
            Assert.Equal(2, RadZones.All.Single(z => z.Kind == RadZones.Kind.Cloud).Owner);
        }

        // J7: a bolt on a flying boulder makes it a comet too, credited to the shooter.
        [Fact]
        public void BoltOnABoulderMakesAComet()
        {
            int comets = CometBoulders.DebugComets, launches = CometBoulders.DebugLaunches;
            Run(Infected("Grow", "item boulder 0 2 -1 0 18", 1f).Replace("press 0 -1 0", "press 0 -1 0.625"));
            Assert.Equal(comets + 1, CometBoulders.DebugComets);
            Assert.Equal(launches + 1, CometBoulders.DebugLaunches);
            Assert.Single(Object.FindObjectsOfType<CometLook>());
        }
    }
}
