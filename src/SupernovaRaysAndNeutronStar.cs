/*
 * Two short-lived effects, each created at a point by a static Spawn and destroyed by its own
 * LateUpdate once its time runs out. SupernovaRays builds 18 ray sprites that shoot outward
 * quickly, turn, thin and fade over 1.6 seconds. NeutronStar builds a pulsing core, a glow and two
 * opposite beams that sweep round the core and fade in and out over a caller-given lifetime. Both
 * compute every frame's look from elapsed time alone.
 */
using System;
using BepInEx;
using HarmonyLib;
using MiraVia.Abilities;
using MiraVia.Abilities.FreezeRay;
using UnityEngine;

namespace MiraVia.Abilities.CancerBeam
{
    // Detonation visuals: a burst of coloured rays that spin slowly and fade out.
    internal sealed class SupernovaRays : MonoBehaviour
    {
        private const int Count = 18;
        private readonly SpriteRenderer[] rays = new SpriteRenderer[Count];
        /// <summary>
        /// Base direction of each ray in degrees, spread evenly around the circle.
        /// </summary>
        private readonly float[] angle = new float[Count];
        private readonly float[] len = new float[Count];
        private float t;

        public static void Spawn(Vector2 at)
        {
            GameObject go = new GameObject("MitarelMod_SupernovaRays");
            go.transform.position = at;
            SupernovaRays s = go.AddComponent<SupernovaRays>();
            int layer = SortingLayer.NameToID("explosion");
            Sprite glow = IceArt.Glow;
            for (int i = 0; i < Count; i++)
            {
                var r = new GameObject("Ray").AddComponent<SpriteRenderer>();
                r.transform.SetParent(go.transform, false);
                r.sprite = glow;
                r.sharedMaterial = IceArt.DefaultSpriteMaterial;
                r.sortingLayerID = layer;
                r.sortingOrder = 35;
                s.rays[i] = r;
                // 18 rays sit 20 degrees apart, each shifted by up to ±6 degrees of jitter.
                s.angle[i] = i * 360f / Count + VisualRandom.Range(-6f, 6f);
                s.len[i] = VisualRandom.Range(35f, 70f);
            }
        }

        private void LateUpdate()
        {
            t += Time.deltaTime;
            float life = 1.6f;
            // p runs from 0 to 1 over the 1.6 second life and drives the thinning and fading.
            float p = Mathf.Clamp01(t / life);
            // Fast launch, easing out.
            float burst = 1f - Mathf.Pow(1f - Mathf.Clamp01(t / 0.35f), 3f);
            float glowWidth = IceArt.Glow.bounds.size.x;
            for (int i = 0; i < Count; i++)
            {
                // Every ray turns 12 degrees per second; the angle is converted to radians for
                // Cos/Sin, while Quaternion.Euler below takes degrees.
                float a = (angle[i] + t * 12f) * Mathf.Deg2Rad;
                Vector2 dir = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                float L = len[i] * burst;
                // The ray's centre sits halfway along its current length, on its direction.
                rays[i].transform.localPosition = dir * L * 0.5f;
                rays[i].transform.rotation = Quaternion.Euler(0f, 0f, angle[i] + t * 12f);
                // The glow width turns L into world length; rays are 1.2, 2.7 or 4.2 thick by i %
                // 3 and thin to half by the end.
                rays[i].transform.localScale = new Vector3(
                    L / glowWidth,
                    (1.2f + 1.5f * (i % 3)) * (1f - p * 0.5f) / glowWidth, 1f);
                Color c = i % 3 == 0 ? new Color(1f, 1f, 1f, 1f)
                    : i % 3 == 1 ? new Color(0.5f, 1f, 0.5f, 1f)
                    : new Color(0.4f, 0.9f, 1f, 1f);
                // Alpha falls linearly from 0.55 to 0 over the life.
                c.a = 0.55f * (1f - p);
                rays[i].color = c;
            }
            if (t >= life) Destroy(gameObject);
        }
    }

    internal sealed class NeutronStar : MonoBehaviour
    {
        private float t;
        /// <summary>
        /// Seconds until the object destroys itself; the fade-out uses its last 3 seconds.
        /// </summary>
        private float life;
        private SpriteRenderer core;
        private SpriteRenderer glow;
        private SpriteRenderer beam1;
        private SpriteRenderer beam2;

        public static void Spawn(Vector2 at, float life)
        {
            GameObject go = new GameObject("MitarelMod_NeutronStar");
            go.transform.position = at;
            NeutronStar n = go.AddComponent<NeutronStar>();
            n.life = life;
            int layer = SortingLayer.NameToID("background");
            n.glow = n.Sprite(IceArt.Glow, layer, -98);
            n.beam1 = n.Sprite(IceArt.Glow, layer, -97);
            n.beam2 = n.Sprite(IceArt.Glow, layer, -97);
            // Created last, with the highest sorting order, so the core draws over the glow and
            // beams.
            n.core = n.Sprite(CancerArt.Dot, layer, -96);
        }

        private SpriteRenderer Sprite(Sprite sprite, int layer, int order)
        {
            var r = new GameObject("Part").AddComponent<SpriteRenderer>();
            r.transform.SetParent(transform, false);
            r.sprite = sprite;
            r.sharedMaterial = IceArt.DefaultSpriteMaterial;
            r.sortingLayerID = layer;
            r.sortingOrder = order;
            return r;
        }

        private void LateUpdate()
        {
            t += Time.deltaTime;
            // Fades in over 0.5 s and out over the final 3 s; with life 10 at t = 8.5, a = 1 ×
            // 0.5. A life under 3.5 seconds never reaches full alpha.
            float a = Mathf.Clamp01(t / 0.5f) * Mathf.Clamp01((life - t) / 3f);
            float pulse = 0.5f + 0.5f * Mathf.Sin(t * 9f);
            float glowWidth = IceArt.Glow.bounds.size.x;
            core.transform.localScale = Vector3.one * (0.9f + 0.3f * pulse);
            core.color = new Color(0.9f, 1f, 1f, a);
            glow.transform.localScale = Vector3.one * (5f + 1.5f * pulse) / glowWidth;
            glow.color = new Color(0.4f, 1f, 0.9f, 0.5f * a);
            // Beams sweep 140 degrees per second, and the 180-degree offset keeps them on opposite
            // sides.
            float spin = t * 140f;
            SpriteRenderer[] beams = { beam1, beam2 };
            float[] offset = { 0f, 180f };
            for (int i = 0; i < 2; i++)
            {
                SpriteRenderer b = beams[i];
                float armAngle = spin + offset[i];
                b.transform.rotation = Quaternion.Euler(0f, 0f, armAngle);
                // Each beam is moved 4 units out along its own angle, so the pair reaches away
                // from the core in a line.
                b.transform.localPosition =
                    Quaternion.Euler(0f, 0f, armAngle) * new Vector3(4f, 0f, 0f);
                b.transform.localScale = new Vector3(8f / glowWidth, 0.7f / glowWidth, 1f);
                b.color = new Color(0.6f, 1f, 0.9f, 0.35f * a);
            }
            if (t >= life) Destroy(gameObject);
        }
    }
}
