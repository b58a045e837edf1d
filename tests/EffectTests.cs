/*
 * Covers the ability's lasting effects: radiation zones and exposure, stuns, hidden holds and the
 * reset when a level loads. Each test builds a small level with Run, advances the match with Steps
 * and then reads the effect registries. TwoPlayers is the shared scene, with a shooter and two
 * targets on one platform, run briefly before each test goes on. Global debug counters carry over
 * between tests, so a test snapshots a counter first and checks the difference.
 */
using System.Linq;
using BoplFixedMath;
using HarmonyLib;
using MiraVia.Abilities.CancerBeam;
using UnityEngine;
using Xunit;
using static MiraVia.Tests.Play;

namespace MiraVia.Tests
{
    public class EffectTests
    {
        private const string TwoPlayers = @"water -6
            platform 0 -2 14 1
            player 1 -8 0 Cancerous_Beam
            player 2 0 0 Grow
            player 3 8 0 Grow
            time 0.1";

        // Inside a zone a player gathers exposure and is infected at the threshold; outside it fades.
        [Fact]
        public void ZonesExposeUntilInfectedAndExposureFades()
        {
            Run(TwoPlayers);
            int fromZones = Exposure.DebugFrom(Exposure.Source.Zone);
            // The two clouds differ only in their third argument, 10 against one. After 150 steps
            // player 2 is infected and player 3 is not, while player 3 sits partway, between 0.35
            // and 0.45, at step 60.
            RadZones.Cloud(P(2).Position, (Fix)2, (Fix)10, 1);
            RadZones.Cloud(P(3).Position, (Fix)2, Fix.One, 1);
            Steps(60);
            Assert.InRange(Exposure.Of(3), 0.35f, 0.45f);
            Steps(90);
            // Player 2's infection is credited to player 1, the clouds' last argument. The zone
            // source counter rose by exactly one, and player 3's exposure has faded to zero.
            Assert.Equal(1, Radiation.Find(2)?.Killer);
            Assert.Equal(fromZones + 1, Exposure.DebugFrom(Exposure.Source.Zone));
            Assert.Equal(0f, Exposure.Of(3));
            Assert.Null(Radiation.Find(3));
        }

        // A stunned player skips its own step and stays pinned, shown by the stun look, until the stun ends.
        [Fact]
        public void StunPinsAPlayerUntilItEnds()
        {
            Run(TwoPlayers);
            Vec2 at = P(2).Position;
            // The stick is pushed right before the stun so that, once the stun ends, the player
            // walks off and the change in position shows the pin had held.
            P(2).stick = new Vec2(Fix.One, Fix.Zero);
            Assert.True(PlayerLocks.Stun(2, Fix.One));
            Steps(30);
            Assert.Equal(at, P(2).Position);
            Assert.Single(Object.FindObjectsOfType<StunLook>());
            // 30 plus 45 steps carries past the stun of Fix.One. By then the player must be more
            // than one unit to the right and the stun look gone.
            Steps(45);
            Assert.True(P(2).Position.x > at.x + Fix.One, "walks again once the stun is over");
            Assert.Empty(Object.FindObjectsOfType<StunLook>());
        }

        // A hidden hold pins the player where it is held and hides its body until it is let go.
        [Fact]
        public void HiddenHoldHidesThePlayer()
        {
            Run(TwoPlayers);
            SlimeController slime = MiraVia.Shared.PlayerKill.SlimeOf(P(2));
            // The body renderer is a private field, read through Harmony's field accessor to see
            // whether it is drawn.
            SpriteRenderer body = AccessTools.FieldRefAccess<SlimeController, SpriteRenderer>("spriteRen")(slime);
            var spot = new Vec2((Fix)2, (Fix)3);
            // The hold is renewed on every step for 20 steps, with HiddenLook.Ensure called each
            // time. Once renewal stops, five steps are enough for the lock to lapse and the body
            // to show again.
            for (int i = 0; i < 20; i++) { PlayerLocks.Hold(2, slime, spot, true); HiddenLook.Ensure(); Steps(1); }
            Assert.Equal(spot, P(2).Position);
            Assert.False(body.enabled);
            Steps(5);
            Assert.False(PlayerLocks.Locked(2));
            Assert.True(body.enabled);
        }

        // Loading a level clears every effect of the last one.
        [Fact]
        public void LevelLoadClearsEveryEffect()
        {
            Run(@"water -6
                platform 0 -2 14 1
                player 1 -8 0 Cancerous_Beam
                player 2 8 0 Grow
                item smoke 0 3 2
                at 0.1 1 press 0 1 0
                at 0.6 1 release 0
                at 0.9 1 press 0 1 -1
                time 1");
            // A stun, a cloud and a bolt are added by hand on top of what the scripted shot left,
            // so every registry holds something before the reload.
            PlayerLocks.Stun(2, (Fix)5);
            RadZones.Cloud(Vec2.zero, (Fix)2, (Fix)10, 1);
            CancerBolts.Fire(new Vec2(Fix.Zero, (Fix)5), Vec2.up, 1);
            // Player 2 must be infected here, or the later check of Radiation.Any would show
            // nothing.
            Assert.NotNull(Radiation.Find(2));
            Run(TwoPlayers);
            Assert.False(Radiation.Any);
            Assert.Equal(0, CancerBolts.Count);
            Assert.Equal(0, RadZones.Count);
            Assert.Equal(0, SickPlatforms.Count);
            Assert.False(PlayerLocks.Any);
            Assert.False(ChargeAura.Any);
            Assert.Equal(0f, Exposure.Of(2));
        }
    }
}
