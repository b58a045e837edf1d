/*
 * Keeps one orb for each live Tesla lightning line and moves it back and forth between the line's
 * ends, shocking players it touches. Each Tick first runs down the per-player cooldowns, then
 * scans the physics boxes for Tesla lines, creating an orb for any new line and dropping orbs
 * whose line is gone. Survivors advance along their line, push their position to their
 * BallLightningLook, and stun and charge players in reach. All state is static and shared by every
 * orb, and ResetAll clears it.
 */
using System.Collections.Generic;
using BoplFixedMath;
using MiraVia.Shared;
using UnityEngine;

namespace MiraVia.Abilities.CancerBeam
{
    // The tesla sphere: a little orb that rides a Tesla lightning line, bouncing
    // between its ends, and stuns and charges anyone it touches.
    internal static class BallLightnings
    {
        public static int Count { get { return orbs.Count; } }

        /// <summary>
        /// Counters only ever grow: orbs created, shocks dealt, and bounces off a line's end.
        /// </summary>
        internal static int DebugOrbs, DebugShocks, DebugBounces;
        internal static Vector2 DebugFirstPos
        {
            get { return orbs.Count > 0 ? (Vector2)orbs[0].Pos : Vector2.zero; }
        }
        internal static Vec2 DebugLineCenter
        {
            get { return orbs.Count > 0 && orbs[0].Ft != null ? orbs[0].Ft.position : Vec2.zero; }
        }
        internal static string DebugLine
        {
            get
            {
                // Returns "-" when there is no orb or the first orb has no physics box.
                if (orbs.Count <= 0 || orbs[0].Box == null) return "-";
                return string.Format("orta {0} yon {1} yari boy {2:0.00}",
                    (Vector2)orbs[0].Ft.position, (Vector2)orbs[0].Ft.right,
                    (float)orbs[0].Box.CalcExtents().x);
            }
        }

        private sealed class Orb
        {
            public StretchableLightning Line;
            public FixTransform Ft;
            public DPhysicsBox Box;  // read every tick
            public int Owner;
            /// <summary>
            /// Position is Ft.position + Ft.right * half * S, so -1 and 1 are the line's two ends
            /// and 0 its centre.
            /// </summary>
            public Fix S;                // position along the line, -1 .. 1
            public Fix Dir = Fix.One;
            public Vec2 Pos;
            public BallLightningLook Look;
            /// <summary>
            /// Cleared at the start of each Tick and set again only if the orb's line is still
            /// found among the physics boxes.
            /// </summary>
            public bool Seen;
        }

        private static readonly List<Orb> orbs = new List<Orb>();
        /// <summary>
        /// Parallel lists sharing one index: cdIds[i] is a player who was shocked and cdTimes[i] is
        /// the time left before that player can be shocked again.
        /// </summary>
        private static readonly List<int> cdIds = new List<int>();
        private static readonly List<Fix> cdTimes = new List<Fix>();

        public static void Tick(Fix dt)
        {
            // Runs backwards so RemoveAt does not skip the next entry, and removes from both lists
            // at the same index so they stay in step.
            for (int i = cdTimes.Count - 1; i >= 0; i--)
            {
                cdTimes[i] -= dt;
                if (cdTimes[i] <= Fix.Zero) { cdTimes.RemoveAt(i); cdIds.RemoveAt(i); }
            }

            // The orbs ride the live Tesla marks; with no mark and no orb
            // there is nothing to do.
            if (RadioactiveMark.TeslaLive <= 0 && orbs.Count == 0) return;
            foreach (Orb o in orbs) o.Seen = false;

            if (RadioactiveMark.TeslaLive > 0)
            {
                PhysicsBodyList<Box> boxes = DetPhysics.Get().boxes;
                for (int i = 0; i < boxes.Length; i++)
                {
                    FixTransform ft = boxes.physicsParents[i].fixTrans;
                    if (ft == null || ft.IsDestroyed || !ft.gameObject.activeInHierarchy) continue;
                    StretchableLightning line = ft.GetComponent<StretchableLightning>();
                    if (line == null) continue;
                    RadioactiveMark rm = ft.GetComponent<RadioactiveMark>();
                    if (rm == null || rm.What != RadioactiveMark.Kind.Tesla) continue;

                    // Matched by line reference, so a line keeps the same orb from tick to tick.
                    Orb o = Find(line);
                    if (o == null)
                    {
                        // Starts at S = -0.9, just inside one end, moving towards the other.
                        o = new Orb { Line = line, Ft = ft, Box = ft.GetComponent<DPhysicsBox>(), Owner = rm.Owner, S = -(Fix)0.9 };
                        orbs.Add(o); DebugOrbs++;
                        o.Look = BallLightningLook.Create();
                    }
                    o.Seen = true;
                }
            }

            bool stopped = GameTime.IsTimeStopped();
            List<Player> players = PlayerHandler.Get().PlayerList();

            for (int i = orbs.Count - 1; i >= 0; i--)
            {
                Orb o = orbs[i];
                // An orb whose line was not found this tick, or whose box is gone, fades its
                // visual out and is dropped.
                if (!o.Seen || o.Box == null || o.Box.IsDestroyed)
                {
                    if (o.Look != null) o.Look.Finish();
                    orbs.RemoveAt(i);
                    continue;
                }

                // Half the line's length, floored at 0.3 so the division below stays bounded.
                Fix half = Fix.Max((Fix)0.3, o.Box.CalcExtents().x);
                Vec2 axis = o.Ft.right;

                if (!stopped)
                {
                    // Dividing by half keeps the world speed at BallLightningSpeed whatever the
                    // line's length. Example: S = 0.95 and a step of 0.1 gives 1.05, which is
                    // clamped to 1 and Dir flips to -1.
                    o.S += o.Dir * CancerTuning.BallLightningSpeed * dt / half;
                    if (o.S > Fix.One || o.S < -Fix.One) { o.S = o.S > Fix.One ? Fix.One : -Fix.One; o.Dir = -o.Dir; DebugBounces++; }
                }
                o.Pos = o.Ft.position + axis * half * o.S;
                // The line's two ends, for the arc that ties the orb to it.
                Vec2 lineA = o.Ft.position - axis * half;
                Vec2 lineB = o.Ft.position + axis * half;

                if (o.Look != null) o.Look.Set((Vector2)o.Pos, (Vector2)lineA, (Vector2)lineB);
                // While time is stopped the orb is still placed and drawn, but it neither moves
                // nor shocks anyone.
                if (stopped) continue;

                foreach (Player pl in players)
                {
                    // The cooldown is per player, not per orb, so one shock protects that player
                    // from every orb until the cooldown expires.
                    if (pl == null || !pl.IsAlive || cdIds.Contains(pl.Id)) continue;
                    // Sized to the player.
                    Fix r = CancerTuning.BallLightningRadius + (Fix)0.6 * pl.Scale;
                    // Squared distances are compared, so no square root is taken.
                    if (Vec2.SqrMagnitude(pl.Position - o.Pos) > r * r) continue;

                    SlimeController slime = PlayerKill.SlimeOf(pl);
                    PlayerCollision col = slime != null ? slime.GetPlayerCollision() : null;
                    if (col != null && col.IsInvulnerable) continue;

                    // The player is put on cooldown before the effects are applied, so a later orb
                    // in this same tick skips them.
                    cdIds.Add(pl.Id);
                    cdTimes.Add(CancerTuning.BallLightningCooldown);
                    PlayerLocks.Stun(pl.Id, CancerTuning.BallLightningStun);
                    // Charged as a Tesla source.
                    Exposure.Add(pl.Id, o.Owner, CancerTuning.BallLightningExposure, Exposure.Source.Tesla);
                    DebugShocks++;
                    if (o.Look != null) o.Look.Shock((Vector2)pl.Position);
                }
            }
        }

        private static Orb Find(StretchableLightning line)
        {
            foreach (Orb o in orbs) if (o.Line == line) return o;
            return null;
        }

        /// <summary>
        /// Fades out every orb's visual and forgets all orbs and cooldowns.
        /// </summary>
        public static void ResetAll()
        {
            foreach (Orb o in orbs) if (o.Look != null) o.Look.Finish();
            orbs.Clear(); cdIds.Clear(); cdTimes.Clear();
        }
    }
}
