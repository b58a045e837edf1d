/*
 * Keeps a list of infected platforms, each with an owner, a remaining life and a countdown to its
 * next event. Infect adds or refreshes an entry and attaches its look. Tick runs the countdowns
 * unless time is stopped, drops entries whose platform is gone or whose life ran out, and starts a
 * random event when one is due. It then rebuilds the set of grounded players standing on an
 * infected platform; Slow and OnSick read that set, so they reflect the last Tick.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using BoplFixedMath;
using MiraVia.Shared;
using static MiraVia.Abilities.CancerBeam.SickEvents;

namespace MiraVia.Abilities.CancerBeam
{
    /// Infected platforms. They don't live long, and every few seconds something happens to
    /// them — and to whoever's standing on them.
    internal static class SickPlatforms
    {
        /// Counts every platform that got infected.
        internal static int DebugSick;

        /// <summary>
        /// One entry per infected platform; Tick subtracts its dt from Life and NextEvent.
        /// </summary>
        internal sealed class Sick
        {
            public StickyRoundedRectangle Platform;
            public int Owner;
            public Fix Life;
            public Fix NextEvent;
            /// Its look.
            public SickPlatformLook Look;
        }

        private static readonly List<Sick> list = new List<Sick>();
        /// <summary>
        /// Player ids rebuilt by every Tick: living, grounded players whose attached ground is an
        /// infected platform.
        /// </summary>
        private static readonly HashSet<int> onSick = new HashSet<int>();

        public static int Count => list.Count;

        /// Someone is standing on one of these.
        public static bool AnySlow => onSick.Count > 0;

        /// <summary>
        /// Movement multiplier: CancerTuning.SickSlow for a player found on an infected platform in
        /// the last Tick, one otherwise.
        /// </summary>
        public static Fix Slow(int playerId) => onSick.Contains(playerId) ? CancerTuning.SickSlow : Fix.One;

        /// Whether this player is standing on one of these.
        public static bool OnSick(int playerId) => onSick.Contains(playerId);

        public static bool IsSick(StickyRoundedRectangle p) => Find(p) != null;

        /// <summary>
        /// Linear search by reference; Infect looks here first, so each platform has at most one
        /// entry.
        /// </summary>
        private static Sick Find(StickyRoundedRectangle p)
        {
            foreach (var s in list)
                if (s.Platform == p) return s;
            return null;
        }

        public static void Infect(StickyRoundedRectangle platform, Vec2 at, int owner)
        {
            if (platform == null || platform.IsDestroyed) return;

            var s = Find(platform);
            if (s == null)
            {
                s = new Sick {Platform = platform, Owner = owner};
                list.Add(s);
                ++DebugSick;
                s.Look = SickPlatformLook.Attach(platform);
            }
            // Re-infecting hands the platform to the newest owner, restores full life and pulls
            // the next event to within half a unit: a countdown of 3 drops to 0.5, while 0.2 stays
            // 0.2.
            s.Owner = owner;
            s.Life = CancerTuning.SickLife;
            s.NextEvent = Fix.Min(s.NextEvent, Fix.Half);
            s.Look?.Wound((Vector2)at);
        }

        public static void Tick(Fix dt)
        {
            // Cleared before the early return, so an empty list leaves no stale riders.
            onSick.Clear();
            if (list.Count == 0) return;

            bool timeStopped = GameTime.IsTimeStopped();

            // Walks backwards so RemoveAt doesn't skip the entry after a removed one.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                var sick = list[i];
                var p = sick.Platform;

                if (p == null || p.IsDestroyed || !p.gameObject.activeInHierarchy)
                {
                    EndFor(p);
                    sick.Look?.Heal();
                    list.RemoveAt(i);
                    continue;
                }

                // Nothing counts down while time is stopped.
                if (!timeStopped)
                {
                    sick.Life -= dt;
                    sick.NextEvent -= dt;
                }

                if (sick.Life <= Fix.Zero)
                {
                    EndFor(p);
                    sick.Look?.Heal();
                    list.RemoveAt(i);
                    continue;
                }

                // Events wait while time is stopped, the countdown is pending, the platform is
                // busy or the debug switch is on.
                if (timeStopped || sick.NextEvent > Fix.Zero || Busy(p) || DebugNoEvents)
                    continue;

                // With an event of length 2, the next one is due 2 plus a random gap later, and
                // Life grows to at least 2.5, so the platform outlasts its event.
                Fix len = StartRandom(sick);
                sick.NextEvent = len + CancerRandom.Range(
                    CancerTuning.SickEventGapMin, CancerTuning.SickEventGapMax);
                sick.Life = Fix.Max(sick.Life, len + Fix.Half);
            }

            // Runs after the list is updated, so a platform dropped this tick marks no riders.
            foreach (var q in PlayerHandler.Get().PlayerList())
            {
                if (q == null || !q.IsAlive) continue;
                var sc = PlayerKill.SlimeOf(q);
                if (sc == null || sc.IsDestroyed || !sc.gameObject.activeInHierarchy
                    || sc.playerPhysics == null || !sc.playerPhysics.IsGrounded())
                    continue;

                var ground = sc.playerPhysics.getAttachedGround();
                var sick = ground != null ? Find(ground) : null;
                if (sick == null) continue;

                onSick.Add(q.Id);
                // A sleeping platform doesn't expose whoever is on it.
                if (!Sleeping(ground))
                    Exposure.Expose(q.Id, sick.Owner, CancerTuning.SickExposureRate,
                        Exposure.Source.Sick);
            }
        }

        internal static Sick DebugFind(StickyRoundedRectangle p) => Find(p);

        /// <summary>
        /// Clears the events and the entries together, healing every look so none is left behind.
        /// </summary>
        public static void ResetAll()
        {
            SickEvents.ResetAll();
            foreach (var s in list) s.Look?.Heal();
            list.Clear();
            onSick.Clear();
        }
    }
}
