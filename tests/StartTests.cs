/*
 * Starts the game with the plug-in and checks that the Cancerous Beam entry carries the gun, has
 * no ShootScaleChange and uses CancerTuning's cooldown.
 */
using System.Linq;
using BoplFixedMath;
using MiraVia.Abilities.CancerBeam;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MiraVia.Tests
{
    public class StartTests
    {
        // The plug-in loads into the game and the ability is there to pick.
        [Fact]
        public void PluginPutsCancerousBeamIntoTheAbilityList()
        {
            Game.Start();
            var entry = SteamManager.instance.abilityIcons.sprites.Single(s => s.name == "Cancerous Beam");
            Assert.NotNull(entry.associatedGameObject.GetComponent<CancerBeamGun>());
            Assert.Null(entry.associatedGameObject.GetComponent<ShootScaleChange>());
            Assert.Equal(CancerTuning.Cooldown, entry.associatedGameObject.GetComponent<Ability>().Cooldown);
        }
    }
}
