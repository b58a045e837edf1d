using HarmonyLib;
using UnityEngine;
using BoplFixedMath;
using static MiraVia.Abilities.CancerBeam.SickEvents;

namespace MiraVia.Abilities.CancerBeam
{
    /// Riding a sick platform through one of its events: walking is pulled the way it slides,
    /// and some events take the jump away.
    [HarmonyPatch]
    internal static class Patch_PlayerPhysics_SickEvents
    {
        /// Scales ground movement. While it's on it pulls you toward the side it's sliding you
        /// in.
        [HarmonyPatch(typeof(PlayerPhysics), nameof(PlayerPhysics.Move))]
        [HarmonyPrefix]
        static void Move(PlayerPhysics __instance, ref Vec2 inputVector)
        {
            // Cheap early out, skipping the field read on every Move call while no rider effect is
            // active.
            if (!AnyRiderEffect) return;

            var id = idRef(__instance);
            if (id == null) return;

            Fix slide = Slide(id.GetPlayerId());
            if (slide == Fix.Zero || !__instance.IsGrounded()) return;

            var ground = __instance.getAttachedGround();
            // The ground's right axis, so the pull follows a tilted platform; world right when no
            // ground is attached.
            Vec2 across = ground != null ? ground.rr.right : Vec2.right;
            // Half the player's own input plus a push along the platform's right axis; with slide
            // 1 and no input the push has length 0.8 times the axis.
            inputVector = inputVector * (Fix)0.5 + across * slide * (Fix)0.8;
        }

        /// No jumping off while an event says so.
        [HarmonyPatch(typeof(PlayerPhysics), nameof(PlayerPhysics.Jump))]
        [HarmonyPrefix]
        static bool Jump(PlayerPhysics __instance)
        {
            if (!AnyRiderEffect) return true;
            var id = idRef(__instance);
            // Returning false skips the game's Jump; a missing id never blocks the jump.
            return id == null || !NoJump(id.GetPlayerId());
        }

        static readonly AccessTools.FieldRef<PlayerPhysics, IPlayerIdHolder> idRef =
            AccessTools.FieldRefAccess<PlayerPhysics, IPlayerIdHolder>("playerIdHolder");
    }
}
