/*
 * Draws the particle stream that links a contagious player to a player they are exposing.
 * Radiation.Contagion calls Link for each nearby pair on every simulation tick, and a per-pair
 * timestamp in `next` throttles the effect. The gap between bursts, the dot size and the ring
 * chance all grow with the target's Exposure.Of value. ResetAll forgets every timestamp.
 */
using UnityEngine;
using MiraVia.Abilities.FreezeRay;

namespace MiraVia.Abilities.CancerBeam
{
    /// <summary>
    /// Bulaşma görseli. Kaynaktan hedefe doğru küçük parçacıklar akar, hedefte
    /// ara sıra daralan bir halka belirir. Partiküller explosion katmanında.
    /// </summary>
    internal static class ContagionFx
    {
        private static readonly System.Collections.Generic.Dictionary<long, float> next =
            new System.Collections.Generic.Dictionary<long, float>();

        public static void Link(int fromId, int toId, Vector2 from, Vector2 to)
        {
            // The source id fills the high 32 bits and the target id the low 32 bits. Casting the
            // target to uint stops a negative id from sign-extending over the source half. For
            // example, ids 1 and 2 give 0x0000000100000002.
            long key = ((long)fromId << 32) | (uint)toId;
            float now = Time.unscaledTime;
            if (next.TryGetValue(key, out float t) && now < t) return;
            float prog = Exposure.Of(toId);
            // With an exposure of 0 the next burst comes 0.16 s later, and with 1 it comes 0.07 s
            // later. Unity's Lerp clamps values outside 0..1.
            next[key] = now + Mathf.Lerp(0.16f, 0.07f, prog);

            int layer = SortingLayer.NameToID("explosion");
            Vector2 span = to - from;
            // The 0.5 floor keeps the division below bounded when the two players overlap. `side`
            // is then the perpendicular of the span, used for sideways jitter.
            float dist = Mathf.Max(0.5f, span.magnitude);
            Vector2 side = new Vector2(-span.y, span.x) / dist;

            for (int i = 0; i < 2; i++)
            {
                Vector2 start = from + span * VisualRandom.Range(0f, 0.25f)
                                + VisualRandom.InsideUnitCircle() * 0.5f;
                // Lifetime scales with distance, so a distance of 4.5 gives 0.5 s. The velocity on
                // the next statement is distance over life, so the dot heads for the target within
                // its lifetime.
                float life = Mathf.Clamp(dist / 9f, 0.25f, 0.6f);
                Debris d = Debris.Spawn(CancerArt.Dot, start,
                    VisualRandom.Range(0.16f, 0.28f) * (1f + prog * 0.5f),
                    i == 0 ? CancerArt.Glow : CancerArt.Core,
                    layer, 31);
                d.Velocity = (to - start) / life
                             + side * VisualRandom.Range(-2.5f, 2.5f);
                d.Drag = 0.4f;
                d.MaxLife = life;
                d.FadeIn = 0.06f; d.Growth = -0.25f;
            }
            // The ring appears 25% of the time at exposure 0 and 60% of the time at full exposure.
            if (VisualRandom.Range(0f, 1f) < 0.25f + 0.35f * prog)
            {
                var ring = Debris.Spawn(CancerArt.Ring, to, Mathf.Lerp(2.8f, 1.6f, prog),
                    new Color(0.55f, 1f, 0.30f, 0.35f + 0.45f * prog), layer, 30);
                ring.Growth = -1.6f; ring.MaxLife = 0.35f; ring.FadeIn = 0.10f;
            }
            if (VisualRandom.Range(0f, 1f) < 0.05f) CancerSounds.Bubble(0.25f + 0.35f * prog);
        }

        public static void ResetAll() { next.Clear(); }
    }
}
