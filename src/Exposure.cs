/*
 * Tracks per-player radiation buildup from outside sources until it reaches Need, then infects the
 * player through Radiation and notifies the contagion chain. Expose sets a per-tick rate and the
 * strongest call wins; Add adds a one-off amount. Tick, run once per step after the calls, applies
 * the rate or decays the value, resets the rate, and removes records for dead, infected or fully
 * faded players. Of and Inside read the result for display.
 */
using System.Collections.Generic;
using BoplFixedMath;
using UnityEngine;

namespace MiraVia.Abilities.CancerBeam
{
    // Dış kaynaklardan gelen radyasyon birikir; eşiğe ulaşınca bulaşır,
    // maruziyet bitince birikim yavaşça söner.
    internal static class Exposure
    {
        /// <summary>
        /// DebugInfections holds one counter per source, indexed by the enum value.
        /// </summary>
        internal enum Source { Smoke, Nebula, Zone, Sick, Contagion, Tentacle, Fallout, Rain, Tesla, Bolt }

        public static int DebugFrom(Source s) { return DebugInfections[(int)s]; }
        internal static readonly int[] DebugInfections = new int[10];

        public static readonly Fix Need = (Fix)3;
        /// <summary>
        /// Decays at 1.5 per second when not exposed, so a full Need fades in 2 s.
        /// </summary>
        private static readonly Fix Decay = Need / (Fix)2;

        /// <summary>
        /// Rate is gathered during a tick and cleared by Tick; LastRate keeps the last tick's rate
        /// for Inside and the fade-out check.
        /// </summary>
        private sealed class Rec
        {
            public Fix Value;
            public Fix Rate, LastRate;
            public Fix InfectTime;
            public int Owner;
            public Source Source;
            public int From = -1; // bulaştıranın kimliği
        }

        private static readonly Dictionary<int, Rec> recs = new Dictionary<int, Rec>();
        private static readonly List<int> keys = new List<int>();

        private static Rec Get(int id)
        {
            Rec r;
            if (!recs.TryGetValue(id, out r))
                recs[id] = r = new Rec();
            return r;
        }

        // Sürekli maruziyet: bu tick içinde en güçlü kaynak kazanır.
        // infectTime 0 ise varsayılan bulaşma süresi kullanılır.
        public static void Expose(int playerId, int owner, Fix rate, Source source, Fix infectTime = default(Fix), int from = -1)
        {
            // Players who already have a Radiation record gain no further exposure.
            if (Radiation.Find(playerId) != null)
                return;
            var r = Get(playerId);
            // Only a strictly higher rate replaces the current one, so on a tie the first caller's
            // owner and source win.
            if (rate > r.Rate)
            {
                r.Rate = rate;
                r.Owner = owner;
                r.Source = source;
                r.InfectTime = infectTime;
                r.From = from;
            }
        }

        // Bir olaydan tek seferlik birikim ekler.
        public static void Add(int playerId, int owner, Fix amount, Source source)
        {
            if (Radiation.Find(playerId) != null)
                return;
            var r = Get(playerId);
            r.Value += amount;
            r.Owner = owner;
            r.Source = source;
            r.InfectTime = default(Fix);
            // Keeps Inside true until the next Tick overwrites LastRate.
            r.LastRate = Fix.One; // birikim devam ediyor
            SmokeWarning.Ensure(playerId);
        }

        public static float Of(int playerId)
        {
            Rec r;
            if (!recs.TryGetValue(playerId, out r))
                return 0f;
            // Buildup as a fraction of Need; e.g. Value 1.5 gives 0.5, and values above Need read
            // 1.
            return Mathf.Clamp01((float)(r.Value / Need));
        }

        public static bool Inside(int playerId)
        {
            Rec r;
            // True when the player had a positive rate on the last Tick or received an Add since
            // then.
            return recs.TryGetValue(playerId, out r) && r.LastRate > Fix.Zero;
        }

        public static void Tick(Fix dt)
        {
            if (recs.Count == 0)
                return;
            var freeze = GameTime.IsTimeStopped();
            keys.Clear();
            // Keys are copied into a list so records can be removed from the dictionary while
            // iterating.
            keys.AddRange(recs.Keys);
            keys.Sort(); // deterministik
            foreach (var id in keys)
            {
                var r = recs[id];
                var p = PlayerHandler.Get().GetPlayer(id);
                if (p == null || !p.IsAlive || Radiation.Find(id) != null)
                {
                    recs.Remove(id);
                    continue;
                }
                if (!freeze)
                {
                    if (r.Rate > Fix.Zero)
                    {
                        // E.g. rate 1.5 reaches Need 3 in two seconds.
                        r.Value += dt * r.Rate;
                        SmokeWarning.Ensure(id);
                    }
                    else
                    {
                        r.Value = Fix.Max(Fix.Zero, r.Value - dt * Decay);
                    }
                }
                // Resetting Rate each tick means exposure stops unless Expose is called again
                // before the next Tick.
                r.LastRate = r.Rate;
                r.Rate = Fix.Zero;
                if (r.Value >= Need)
                {
                    recs.Remove(id);
                    DebugInfections[(int)r.Source]++;
                    // A zero InfectTime, as Add always sets, falls back to
                    // CancerTuning.InfectTime.
                    var c = r.InfectTime > Fix.Zero
                        ? Radiation.Infect(id, r.Owner, r.InfectTime)
                        : Radiation.Infect(id, r.Owner, CancerTuning.InfectTime);
                    SmokeWarning.Infected(id);
                    // bulaşıcı kaynaktan gelen bulaşma zincire bildirilir
                    if (c != null && r.Source == Source.Contagion)
                        Radiation.OnContagion(r.From, id);
                }
                else if (r.Value <= Fix.Zero && r.LastRate <= Fix.Zero)
                {
                    // tamamen söndü
                    recs.Remove(id);
                }
            }
        }

        public static void ResetAll()
        {
            recs.Clear();
            SmokeWarning.ResetAll();
            ContagionFx.ResetAll();
        }

        internal static void DebugClear(int playerId) { recs.Remove(playerId); }
    }
}
