/*
 * Draws an animated nebula over a circular zone, centred on the zone and sized from its radius.
 * Create places the object at the zone's centre, Build adds 46 cloud sprites in three spiral arms,
 * 50 twinkling star sprites and an edge ring as children, and LateUpdate moves, scales and fades
 * them every frame. Brightness fades in over two seconds and is scaled by the zone's LifeLeft.
 * Finish starts a 1.5 second fade-out, after which the object destroys itself. Live goes up once
 * per Create and down once per destroyed instance, never below zero.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using MiraVia.Abilities;
using MiraVia.Abilities.FreezeRay;
using UnityEngine;

namespace MiraVia.Abilities.CancerBeam
{
    internal sealed class NebulaVisual : MonoBehaviour
    {
        /// <summary>
        /// Zone this nebula follows; its Radius sets the layout and ring size, and LifeLeft dims
        /// the whole effect.
        /// </summary>
        private RadZones.Zone z;
        private readonly List<SpriteRenderer> clouds = new List<SpriteRenderer>();
        /// <summary>
        /// Base offset of each cloud before rotation, kept in step by index with clouds and
        /// cloudSize.
        /// </summary>
        private readonly List<Vector2> cloudPos = new List<Vector2>();
        private readonly List<float> cloudSize = new List<float>();
        private readonly List<SpriteRenderer> stars = new List<SpriteRenderer>();
        private readonly List<float> starPhase = new List<float>();
        private SpriteRenderer edge;
        private float t;
        /// <summary>
        /// Negative means still running; Finish sets it to 0, and LateUpdate then counts the
        /// fade-out time in it.
        /// </summary>
        private float end = -1f;
        internal static int Live;

        public static NebulaVisual Create(RadZones.Zone z)
        {
            GameObject go = new GameObject("MitarelMod_Nebula");
            go.transform.position = (Vector2)z.Center;
            NebulaVisual v = go.AddComponent<NebulaVisual>();
            v.z = z;
            v.Build();
            Live++;
            return v;
        }

        private void Build()
        {
            float r = (float)z.Radius;
            int layer = SortingLayer.NameToID("background");
            Color[] palette =
            {
                new Color(0.25f, 1f, 0.45f, 1f),
                new Color(0.2f, 0.85f, 0.85f, 1f),
                new Color(0.85f, 0.3f, 0.85f, 1f),
                new Color(0.5f, 0.35f, 1f, 1f),
                new Color(0.3f, 0.55f, 1f, 1f),
                new Color(1f, 0.45f, 0.6f, 1f),
            };
            // Three-armed galaxy distribution with radial falloff.
            for (int i = 0; i < 46; i++)
            {
                int arm = i % 3;
                float radFrac = VisualRandom.Range(0.05f, 1f);
                // Each arm starts arm × 2.094 radians round, and outer clouds wind further round
                // (radFrac 1 adds 3.6 radians), which forms the spiral, plus ±0.35 jitter.
                float ang = arm * 2.094f
                            + radFrac * 3.6f + VisualRandom.Range(-0.35f, 0.35f);
                // Reaches out to 1.4 × radius plus up to 2 units of scatter, so some clouds spill
                // past the zone edge.
                Vector2 pos = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang))
                              * r * 1.4f * radFrac + VisualRandom.InsideUnitCircle() * 2f;
                // Sorting orders cycle from -120 to -111, so clouds overlap in a fixed layered
                // order.
                var s = Make(IceArt.Glow, layer, -120 + i % 10);
                s.color = palette[(i + arm) % palette.Length];
                clouds.Add(s);
                cloudPos.Add(pos);
                // Inner clouds are larger: radFrac 0.05 scales by 1.175, radFrac 1 by 0.7.
                cloudSize.Add(VisualRandom.Range(5f, 13f) * (1.2f - 0.5f * radFrac));
            }
            for (int i = 0; i < 50; i++)
            {
                var s = Make(CancerArt.Dot, layer, -99);
                s.transform.localPosition = VisualRandom.InsideUnitCircle() * r * 1.5f;
                stars.Add(s);
                starPhase.Add(VisualRandom.Range(0f, 6.28f));
            }
            edge = Make(CancerArt.BoldRing, SortingLayer.NameToID("effect"), 2);
        }

        private SpriteRenderer Make(Sprite sprite, int layer, int order)
        {
            var go = new GameObject("Part");
            go.transform.SetParent(transform, false);
            var s = go.AddComponent<SpriteRenderer>();
            s.sprite = sprite;
            s.sharedMaterial = IceArt.DefaultSpriteMaterial;
            s.sortingLayerID = layer;
            s.sortingOrder = order;
            // Starts fully transparent, so nothing shows until LateUpdate sets an alpha.
            s.color = Color.clear;
            return s;
        }

        public void Finish()
        {
            // The end < 0 check keeps repeated calls from restarting the fade-out.
            if (this != null && end < 0f) end = 0f;
        }

        private void LateUpdate()
        {
            float dt = Time.deltaTime;
            t += dt;
            // Example: at t = 1 with LifeLeft 0.8, master = 0.5 × 0.8 = 0.4.
            float master = Mathf.Clamp01(t / 2f) * z.LifeLeft;
            if (end >= 0f)
            {
                end += dt;
                // Halfway through the fade-out (end = 0.75) master is halved; at 1.5 the object is
                // destroyed before any sprite is updated.
                master *= 1f - Mathf.Clamp01(end / 1.5f);
                if (end >= 1.5f) { Destroy(gameObject); return; }
            }
            // Galaxy rotation + breathing.
            float spin = t * 1.2f;
            float glowWidth = IceArt.Glow.bounds.size.x;
            for (int i = 0; i < clouds.Count; i++)
            {
                // The stored base positions turn 1.2 degrees per second as a whole, and each cloud
                // also drifts up to about 0.6 units around its own spot.
                Vector2 p = (Vector2)(Quaternion.Euler(0f, 0f, spin) * cloudPos[i]);
                p += new Vector2(Mathf.Sin(t * 0.3f + i), Mathf.Cos(t * 0.25f + i * 1.3f)) * 0.6f;
                clouds[i].transform.localPosition = p;
                // Breathes ±10% and grows from 40% to full size over the first 2.5 seconds.
                float sz = cloudSize[i] * (0.9f + 0.1f * Mathf.Sin(t * 0.5f + i))
                           * Mathf.Lerp(0.4f, 1f, Mathf.Clamp01(t / 2.5f));
                // Dividing by the glow sprite's width makes sz a world-space width; the height is
                // 0.75 of it, which gives flattened clouds.
                clouds[i].transform.localScale = new Vector3(sz / glowWidth, sz * 0.75f / glowWidth, 1f);
                Color c = clouds[i].color;
                c.a = 0.55f * master;
                clouds[i].color = c;
            }
            for (int i = 0; i < stars.Count; i++)
            {
                float tw = 0.5f + 0.5f * Mathf.Sin(t * 3f + starPhase[i]);
                stars[i].transform.localScale = Vector3.one * (0.2f + 0.3f * tw);
                stars[i].color = new Color(0.9f, 1f, 1f, (0.4f + 0.6f * tw) * master);
            }
            // The ring's scale tracks the zone diameter and pulses between 96% and 100% of it.
            float diameter = (float)z.Radius * 2f * (0.98f + 0.02f * Mathf.Sin(t * 2f));
            edge.transform.localScale = new Vector3(diameter, diameter, 1f);
            edge.color = new Color(1f, 1f, 1f, 0.3f * master);
        }

        private void OnDestroy() => Live = Mathf.Max(0, Live - 1);
    }
}
