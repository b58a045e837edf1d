using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MiraVia.Shared
{
    /// <summary>
    /// Kills a player through the game's own kill, crediting the killer; it also reaches a player
    /// hidden inside an ability (a rock, say), whose body is then inactive.
    /// </summary>
    internal static class PlayerKill
    {
        private static readonly AccessTools.FieldRef<SlimeController, List<AbilityMonoBehaviour>> abilitiesRef =
            AccessTools.FieldRefAccess<SlimeController, List<AbilityMonoBehaviour>>("abilities");

        public static SlimeController SlimeOf(Player player)
        {
            if (player == null) return null;
            foreach (SlimeController s in Object.FindObjectsOfType<SlimeController>(true))
                if (s.playerNumber == player.Id && !s.IsDestroyed) return s;
            return null;
        }

        /// <summary>True when the game can kill this player now: its body is out, or an ability it hides in is.</summary>
        public static bool CanKillNow(SlimeController slime)
            => slime != null && !slime.IsDestroyed && CollisionOf(slime) != null;

        public static void Kill(SlimeController slime, Player player, int killerId, bool effects)
        {
            PlayerCollision pc = slime != null && player != null && player.IsAlive ? CollisionOf(slime) : null;
            pc?.killPlayer(killerId, effects, false, CauseOfDeath.UNKNOWN);
        }

        private static PlayerCollision CollisionOf(SlimeController slime)
        {
            if (slime.gameObject.activeInHierarchy) return slime.GetActivePlayerCollision();
            List<AbilityMonoBehaviour> hidden = abilitiesRef(slime);
            if (hidden == null) return null;
            foreach (AbilityMonoBehaviour a in hidden)
            {
                if (a == null || a.IsDestroyed || !a.gameObject.activeInHierarchy) continue;
                PlayerCollision pc = a.GetComponent<PlayerCollision>() ?? a.GetComponentInParent<PlayerCollision>();
                if (pc != null) return pc;
            }
            return null;
        }
    }
}
