/*
 * Pins players in place for either a stun or a hidden hold, keyed by player id. Hold makes a
 * short, refreshable lock, and Stun makes a timed lock that also starts StunLook. Tick counts
 * locks down in id order and snaps each body back to its point. The Harmony prefix skips
 * SlimeController.UpdateSim for any locked player, and HiddenLook reads Hidden to hide the sprite.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using BoplFixedMath;

namespace MiraVia.Abilities.CancerBeam
{
    /// <summary>
    /// Oyuncuları yerinde sabitler (sersemletme ya da gizli tutma). Kilitli
    /// oyuncunun gövdesi her adımda aynı noktaya çekilir.
    /// </summary>
    internal static class PlayerLocks
    {
        /// <summary>
        /// Left is the remaining time. Stun and Hidden choose which visuals apply.
        /// </summary>
        private sealed class Lock
        {
            public SlimeController Slime;
            public Vec2 At;
            public Fix Left;
            public bool Stun;
            public bool Hidden;
        }

        private static readonly Dictionary<int, Lock> locks = new Dictionary<int, Lock>();
        private static readonly List<int> keys = new List<int>();
        internal static int DebugStuns;

        public static bool Any => locks.Count > 0;

        public static bool Locked(int playerId)
        {
            return locks.ContainsKey(playerId);
        }

        public static bool Stunned(int playerId)
        {
            return locks.TryGetValue(playerId, out var l) && l.Stun;
        }

        public static bool Hidden(int playerId)
        {
            return locks.TryGetValue(playerId, out var l) && l.Hidden;
        }

        public static void Hold(int playerId, SlimeController slime, Vec2 at, bool hidden = false)
        {
            if (slime == null || slime.IsDestroyed) return;
            if (!locks.TryGetValue(playerId, out var l))
                locks[playerId] = l = new Lock();
            l.Slime = slime;
            l.At = at;
            // Gives at least two fixed steps while keeping any longer time left. A caller has to
            // repeat Hold about every step to keep the player held. Hold also clears any stun
            // flag.
            l.Left = Fix.Max(l.Left, (Fix)2L * GameTime.FixedTimeStep);
            l.Stun = false;
            l.Hidden = hidden;
            Pin(l);
        }

        public static bool Stun(int playerId, Fix time)
        {
            // Any existing lock, held or stunned, blocks a new stun rather than extending it.
            if (locks.ContainsKey(playerId)) return false;
            var player = PlayerHandler.Get().GetPlayer(playerId);
            var sc = player != null ? MiraVia.Shared.PlayerKill.SlimeOf(player) : null;
            if (sc == null || sc.IsDestroyed || !sc.gameObject.activeInHierarchy || sc.body == null)
                return false;
            var pcs = sc.GetPlayerCollision();
            if (pcs != null && pcs.IsInvulnerable) return false;
            // Pins the player at the body's current position for the given time.
            locks[playerId] = new Lock { Slime = sc, At = sc.body.position, Left = time, Stun = true };
            DebugStuns++;
            StunLook.Attach(playerId);
            return true;
        }

        public static void Release(int playerId)
        {
            locks.Remove(playerId);
        }

        /// <summary>
        /// Sets the body, transform and player position to the same point and zeroes both
        /// velocities, so nothing drifts before the next pin.
        /// </summary>
        private static void Pin(Lock l)
        {
            var sc = l.Slime;
            if (sc == null || sc.IsDestroyed || sc.body == null) return;
            sc.body.position = l.At;
            sc.body.selfImposedVelocity = Vec2.zero;
            sc.body.externalVelocity = Vec2.zero;
            sc.transform.position = (Vector2)l.At;
            var player = PlayerHandler.Get()?.GetPlayer(sc.playerNumber);
            if (player != null) player.Position = l.At;
        }

        public static void Tick(Fix dt)
        {
            if (locks.Count == 0) return;
            bool stopped = GameTime.IsTimeStopped();
            keys.Clear();
            // Keys are copied because locks are removed while the loop runs. Sorting gives a fixed
            // processing order.
            keys.AddRange(locks.Keys);
            keys.Sort();
            foreach (int id in keys)
            {
                var l = locks[id];
                var player = PlayerHandler.Get().GetPlayer(id);
                if (player == null || !player.IsAlive || l.Slime == null || l.Slime.IsDestroyed)
                {
                    locks.Remove(id);
                    continue;
                }
                // When time is stopped the lock does not expire, but Pin still runs.
                if (!stopped) l.Left -= dt;
                if (l.Left <= Fix.Zero) locks.Remove(id);
                else Pin(l);
            }
        }

        public static void ResetAll()
        {
            locks.Clear();
        }
    }

    [HarmonyPatch(typeof(SlimeController), "UpdateSim")]
    internal static class Patch_Slime_Locked
    {
        [HarmonyPriority(Priority.High)]
        private static bool Prefix(SlimeController __instance)
        {
            // Returning false skips the original UpdateSim for locked players.
            return !PlayerLocks.Any || !PlayerLocks.Locked(__instance.playerNumber);
        }
    }
}
