using System;
using MiraVia.Abilities.FreezeRay;
using UnityEngine;

namespace MiraVia.Abilities.CancerBeam
{
    // The ball lightning: a green core wrapped in writhing arcs, with a halo and
    // crackling that stops the moment it is gone.
    internal sealed class BallLightningLook : MonoBehaviour
    {
        private SpriteRenderer core, glow, halo;
        private LineRenderer[] arcs = new LineRenderer[Arcs];
        private float[] arcTimer = new float[Arcs];
        private const int Arcs = 5;
        private Vector2 pos, a, b, last;
        private float t;
        private AudioSource crackle;
        private float crackleVolume;

        /// <summary>
        /// Looked up by name each time it is read.
        /// </summary>
        private static int Layer { get { return SortingLayer.NameToID("explosion"); } }

        public static BallLightningLook Create()
        {
            GameObject go = new GameObject("MitarelMod_BallLightning");
            BallLightningLook b = go.AddComponent<BallLightningLook>();
            b.halo = b.Sprite(IceArt.Glow, 30);
            b.glow = b.Sprite(IceArt.Glow, 31);
            b.core = b.Sprite(CancerArt.Dot, 33);
            for (int i = 0; i < Arcs; i++)
            {
                var child = new GameObject("Arc");
                child.transform.SetParent(go.transform, false);
                var lr = child.AddComponent<LineRenderer>();
                lr.sharedMaterial = IceArt.DefaultSpriteMaterial;
                lr.useWorldSpace = true;
                lr.sortingLayerID = Layer;
                lr.sortingOrder = 32;
                lr.positionCount = 6;
                lr.widthMultiplier = 0.12f;
                b.arcs[i] = lr;
            }
            b.crackle = CancerSounds.StartCrackle();
            if (b.crackle != null) b.crackleVolume = b.crackle.volume;
            return b;
        }

        private SpriteRenderer Sprite(Sprite sprite, int order)
        {
            var sr = new GameObject("Part").AddComponent<SpriteRenderer>();
            sr.transform.SetParent(transform, false);
            sr.sprite = sprite;
            sr.sharedMaterial = IceArt.DefaultSpriteMaterial;
            sr.sortingLayerID = Layer;
            sr.sortingOrder = order;
            return sr;
        }

        // The orb every frame: its position, and the two ends of the
        // lightning it sits on.
        public void Set(Vector2 at, Vector2 lineA, Vector2 lineB)
        {
            pos = at; a = lineA; b = lineB;
            // The first position seeds the trail start, so the orb does not leave a line of trail
            // from the origin to where it first shows.
            if (!placed) { last = at; placed = true; }
        }
        private bool placed;

        // A bolt struck to a player.
        public void Shock(Vector2 target)
        {
            // Unity's overloaded null check: true once the object is destroyed, though the
            // reference is still held.
            if (this == null) return;
            GameObject go = new GameObject("MitarelMod_Bolt");
            var lr = go.AddComponent<LineRenderer>();
            lr.sharedMaterial = IceArt.DefaultSpriteMaterial;
            lr.useWorldSpace = true;
            lr.sortingLayerID = Layer;
            lr.sortingOrder = 34;
            lr.widthMultiplier = 0.3f;
            Jagged(lr, pos, target, 10, 0.5f);
            Color c = new Color(0.9f, 1f, 0.75f, 1f);
            lr.endColor = c; lr.startColor = c;
            // The bolt is gone after 0.15 seconds, on its own timer.
            Destroy(go, 0.15f);

            Debris flash = Debris.Spawn(IceArt.Glow, target, 4f, new Color(0.7f, 1f, 0.5f, 0.9f), Layer, 33);
            flash.Growth = 2f;
            flash.MaxLife = 0.25f;
            IceVisuals.ShakeCamera(0.35f);
            CancerSounds.Zap(1f);
        }

        // Winds the orb down: the light and the crackling fade before it
        // goes, so it does not simply vanish.
        public void Finish()
        {
            // Only the first call starts the fade, so calling again does not restart it.
            if (this != null && end < 0f) end = 0f;
        }
        private float end = -1f;

        // A lightning strike with character: a few corners, not a kink.
        private static void Jagged(LineRenderer lr, Vector2 from, Vector2 to, int n, float amp)
        {
            // n must be at least 2, or the spacing below divides by zero.
            lr.positionCount = n;
            Vector2 along = to - from;
            Vector2 normal = new Vector2(-along.y, along.x).normalized;
            for (int i = 0; i < n; i++)
            {
                float s = (float)i / (n - 1);
                // The ends stay put; the corners between are pushed sideways.
                float k = i == 0 || i == n - 1 ? 0f : VisualRandom.Range(-amp, amp);
                Vector2 p = from + along * s + normal * k;
                lr.SetPosition(i, p);
            }
        }

        private void LateUpdate()
        {
            float dt = Time.deltaTime;
            t += dt;
            float fade = 1f;
            if (end >= 0f)
            {
                end += dt;
                // Fade runs from 1 to 0 over 0.3 seconds after Finish, then the object is
                // destroyed.
                fade = 1f - Mathf.Clamp01(end / 0.3f);
                // The crackling goes with the light — it must not keep buzzing
                // after the orb has gone out.
                if (crackle != null) crackle.volume = crackleVolume * fade;
                if (end >= 0.3f) { Destroy(gameObject); return; }
            }

            // A small living flicker, not a steady sphere.
            float pulse = 0.8f + 0.2f * Mathf.Sin(t * 53f) + 0.1f * Mathf.Sin(t * 91f);
            // Sprite sizes are divided by the glow sprite's width, so halo and glow come out 5 and
            // 2.2 world units across whatever the art size.
            float baseSize = IceArt.Glow.bounds.size.x;
            halo.transform.position = pos;
            halo.transform.localScale = Vector3.one * (5f * pulse / baseSize);
            halo.color = new Color(0.35f, 1f, 0.3f, 0.3f * fade);
            glow.transform.position = pos;
            glow.transform.localScale = Vector3.one * (2.2f * pulse / baseSize);
            glow.color = new Color(0.6f, 1f, 0.45f, 0.85f * fade);
            core.transform.position = pos;
            core.transform.localScale = Vector3.one * (0.9f + 0.15f * Mathf.Sin(t * 70f));
            core.color = new Color(0.95f, 1f, 0.9f, 1f * fade);

            for (int i = 0; i < Arcs; i++)
            {
                arcTimer[i] -= dt;
                if (arcTimer[i] <= 0f)
                {
                    // Each arc is redrawn on its own random 0.04 to 0.12 second timer, so they do
                    // not all jump on the same frame.
                    arcTimer[i] = VisualRandom.Range(0.04f, 0.12f);
                    // One arc always runs down the line, to show how it is
                    // attached; the rest fan out in all directions.
                    Vector2 target = i == 0
                        ? (VisualRandom.Range(0f, 1f) < 0.5f ? a : b)
                        : pos + VisualRandom.InsideUnitCircle().normalized * VisualRandom.Range(0.8f, 1.8f);
                    if (i == 0)
                    {
                        // Kept short, at most 2.5 from the orb.
                        target = Vector2.Lerp(pos, target, Mathf.Min(1f, 2.5f / Mathf.Max(0.1f, Vector2.Distance(pos, target))));
                    }
                    Jagged(arcs[i], pos, target, 6, 0.25f);
                }
                // A flickering width, fading out toward the tip.
                arcs[i].widthMultiplier = VisualRandom.Range(0.06f, 0.16f);
                Color c = i % 2 == 0
                    ? new Color(0.85f, 1f, 0.7f, 0.9f * fade)
                    : new Color(0.5f, 1f, 0.35f, 0.8f * fade);
                arcs[i].startColor = c;
                arcs[i].endColor = new Color(c.r, c.g, c.b, 0f);
            }

            // A fading trail behind it.
            trail += Vector2.Distance(pos, last);
            last = pos;
            // One trail spark for every 0.35 units moved, so a fast frame leaves several and a
            // still orb leaves none.
            while (trail > 0.35f)
            {
                trail -= 0.35f;
                Debris d = Debris.Spawn(CancerArt.Dot, pos + VisualRandom.InsideUnitCircle() * 0.3f,
                                        VisualRandom.Range(0.15f, 0.3f),
                                        CancerArt.Core, Layer, 29);
                d.Velocity = VisualRandom.InsideUnitCircle() * 3f;
                d.MaxLife = 0.3f;
                d.Growth = -1.5f;
            }
        }
        private float trail;

        private void OnDestroy()
        {
            // The crackle source lives on its own object, so it is removed here along with the
            // orb.
            if (crackle != null) UnityEngine.Object.Destroy(crackle.gameObject);
        }
    }
}
