/*
 * Draws one projectile and its one-shot impact effects. Create builds a child hierarchy of four
 * stacked LineRenderers and two head sprites for a bolt. Each LateUpdate reads the bolt's Pos,
 * Dir, Corners and Boost, rebuilds the trail, scales and tints it by boost, and spawns Debris at
 * intervals of distance travelled. Finish starts a 0.2 s fade that ends in Destroy, and no new
 * particles are spawned during it. The public static methods spawn one-off bursts at a point from
 * the shared Circle, Ring and Sparks helpers, plus sounds and camera shake.
 */
using System.Collections.Generic;
using MiraVia.Abilities.FreezeRay;
using UnityEngine;

namespace MiraVia.Abilities.CancerBeam
{
    /// <summary>
    /// Radiation: charged bolts are acid comets; boosted bolts are plasma — hotter, whiter, shaking the
    /// world, leaving molten fire and an alpha stamp where they've been. Ring infections arc between
    /// targets; player hits are a radioactive explosion.
    /// </summary>
    internal sealed class BoltVisual : MonoBehaviour
    {
        /// <summary>
        /// Looked up by name on every access. Every renderer and Debris here shares the "effect"
        /// sorting layer, so the sortingOrder values alone decide what draws over what.
        /// </summary>
        static int Layer => SortingLayer.NameToID("effect");

        public static BoltVisual Create(CancerBolts.Bolt b, bool muzzle)
        {
            GameObject go = new GameObject("MitarelMod_CancerBolt");
            BoltVisual v = go.AddComponent<BoltVisual>();
            v.bolt = b;
            // Later generations shrink by 13% each, but never below 60%, and uncharged bolts scale
            // with Power. Example: Generation 2, not Full, Power 0.5 gives max(0.6, 0.74) × (0.3 +
            // 0.225) ≈ 0.39. Generation 0 and Full gives 1.
            v.size = Mathf.Max(0.6f, 1f - 0.13f * b.Generation) * (b.Full ? 1f : 0.3f + 0.45f * (float)b.Power);
            // Three blooms behind a white-hot core — a live radioactive jet.
            v.haloLine = v.NewLine("Halo", 4.2f * v.size, 18);
            v.glowLine = v.NewLine("Glow", 2.2f * v.size, 20);
            v.coreLine = v.NewLine("Core", 1.05f * v.size, 21);
            v.hotLine = v.NewLine("Hot", 0.42f * v.size, 22);
            // The head sprites use sorting orders 23 and 24, so they draw over all four trail
            // lines (18–22).
            v.head = v.NewSprite("Head", IceArt.Glow, 23);
            v.headCore = v.NewSprite("HeadCore", CancerArt.Dot, 24);
            // Seeding lastHead with the spawn point makes the first frame's `moved` equal real
            // travel, not the distance from the world origin.
            v.lastHead = b.Pos;
            if (muzzle)
            {
                // The muzzle rings grow outward in steps. i = 0 gives size 1.2, life 0.3 and
                // growth 3.5. i = 2 gives size 3.0, life 0.46 and growth 5.5.
                for (int i = 0; i < 3; i++) Circle(b.Pos, 1.2f + i * 0.9f, 0.3f + i * 0.08f, 3.5f + i, 0.9f);
                Debris flash = Debris.Spawn(IceArt.Glow, b.Pos, 3.5f, new Color(0.7f, 1f, 0.45f, 0.95f), Layer, 25);
                flash.Growth = 2f;
                flash.MaxLife = 0.2f;
            }
            return v;
        }

        /// <summary>
        /// Reused every frame to hold the trail points, so no new list is allocated per frame.
        /// </summary>
        private readonly List<Vector3> pts = new List<Vector3>();
        /// <summary>
        /// fade is −1 while the bolt is live, and after Finish it counts seconds since the call.
        /// vis is the smoothed width scale. lastBoost holds the previous frame's boost so that a
        /// rise can be detected.
        /// </summary>
        private float fade = -1f, size = 1f, vis = 1f, lastBoost = 1f;

        private SpriteRenderer NewSprite(string name, Sprite sprite, int order)
        {
            SpriteRenderer r = new GameObject(name).AddComponent<SpriteRenderer>();
            r.transform.SetParent(transform, false);
            r.sprite = sprite;
            r.sharedMaterial = IceArt.DefaultSpriteMaterial;
            r.sortingLayerID = Layer;
            r.sortingOrder = order;
            return r;
        }

        private LineRenderer NewLine(string name, float width, int order)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(transform, false);
            LineRenderer lr = go.AddComponent<LineRenderer>();
            lr.sharedMaterial = IceArt.DefaultSpriteMaterial;
            lr.useWorldSpace = true;
            lr.numCapVertices = 6;
            lr.numCornerVertices = 4;
            lr.sortingLayerID = Layer;
            lr.sortingOrder = order;
            // The points run tail to head, so the line tapers from 20% width at the tail to full
            // width at the head. It reaches 85% at 60% of the length.
            lr.widthCurve = new AnimationCurve(new Keyframe(0f, width * 0.2f), new Keyframe(0.6f, width * 0.85f),
                new Keyframe(1f, width));
            return lr;
        }

        public void Finish()
        {
            // Unity's overloaded null check makes a call on a destroyed visual do nothing. The
            // fade < 0 test keeps repeated calls from restarting a fade already under way.
            if (this != null && fade < 0f) fade = 0f;
        }

        private CancerBolts.Bolt bolt;
        private LineRenderer haloLine, glowLine, coreLine, hotLine;
        private SpriteRenderer head, headCore;
        private Vector2 lastHead;
        /// <summary>
        /// ringAcc, circleAcc and waveAcc collect distance travelled and spawn an effect each time
        /// they pass their threshold. t is seconds since spawn, and helix is the spiral phase in
        /// radians.
        /// </summary>
        private float ringAcc, circleAcc, waveAcc, t, helix;
        private int ringIndex;
        private float pop;
        private float emberAcc, signAcc;

        private void LateUpdate()
        {
            float dt = Time.deltaTime;
            t += dt;
            Vector2 pos = bolt.Pos;
            Vector2 dir = bolt.Dir;

            float trailLen = CancerTuning.TrailLength;
            // The trail shrinks linearly to zero over 0.18 s, and the object is destroyed at 0.2
            // s. At fade = 0.09, trailLen is halved.
            if (fade >= 0f)
            {
                fade += dt;
                trailLen *= 1f - Mathf.Clamp01(fade / 0.18f);
                if (fade >= 0.2f) { Destroy(gameObject); return; }
            }

            // The trail is rebuilt every frame by walking back from the head through the bolt's
            // bounce corners until TrailLength is used up, cutting the last segment part-way.
            pts.Clear();
            pts.Add(pos);
            float remaining = trailLen;
            Vector2 prev = pos;
            // Example: with 5 units of length, and corners 3 and then 4 units back, the loop adds
            // the first corner with 2 units left. It then adds a point 2 units toward the second
            // corner. With no corners, or with a fully faded length, only the head point remains.
            for (int i = bolt.Corners.Count - 1; i >= 0 && remaining > 0f; i--)
            {
                Vector2 c = bolt.Corners[i];
                float d = Vector2.Distance(prev, c);
                // The last segment is cut so that the total drawn length never exceeds trailLen.
                if (d >= remaining) { pts.Add(prev + (c - prev).normalized * remaining); remaining = 0f; break; }
                pts.Add(c);
                remaining -= d;
                prev = c;
            }
            // The reverse puts the tail at index 0 and the head last, which the width curve and
            // the alpha gradient in SetLine rely on.
            pts.Reverse();

            float k = Mathf.Max(1f, (float)bolt.Boost);
            // A rise in boost of more than 0.01 triggers a pop. The pop decays at 3.5 per second,
            // so it lasts about 0.29 s.
            if (k > lastBoost + 0.01f) pop = 1f;
            lastBoost = k;
            // vis eases toward boost^0.85 at 2.5 per second. Boost 2 gives a target of about 1.80,
            // which vis reaches from 1 in about 0.32 s.
            vis = Mathf.MoveTowards(vis, Mathf.Pow(k, 0.85f), dt * 2.5f);
            pop = Mathf.Max(0f, pop - dt * 3.5f);
            // Right after a boost rises from 1 to 2, vis is still about 1 and pop is 1, so the
            // width jumps to 1.7 and then settles near 1.8.
            float w = vis * (1f + 0.7f * pop);
            haloLine.widthMultiplier = glowLine.widthMultiplier = coreLine.widthMultiplier = hotLine.widthMultiplier = w;

            // heat is 0 at normal boost and is clamped to 1. vis = 1.8 alone gives 0.44, and a
            // fresh pop alone gives 0.6. It moves every colour toward the brighter, whiter end.
            float heat = Mathf.Clamp01((vis - 1f) * 0.55f + pop * 0.6f);
            // Alpha flicker between 0.7 and 1.0 at about 6.4 Hz.
            float flick = 0.85f + 0.15f * Mathf.Sin(t * 40f);
            SetLine(haloLine, Color.Lerp(new Color(0.3f, 1f, 0.15f, 0.22f * flick),
                new Color(0.55f, 1f, 0.35f, 0.42f * flick), heat));
            SetLine(glowLine, Color.Lerp(new Color(0.35f, 1f, 0.2f, 0.6f * flick),
                new Color(0.65f, 1f, 0.45f, 0.85f * flick), heat));
            SetLine(coreLine, Color.Lerp(new Color(0.62f, 1f, 0.35f, 1f), new Color(0.85f, 1f, 0.65f, 1f), heat));
            SetLine(hotLine, Color.Lerp(new Color(0.95f, 1f, 0.85f), Color.white, heat));

            head.transform.position = pos;
            // Dividing by the sprite's own world width makes the head's diameter (3.6 ± 0.6) ×
            // size × w world units whatever the texture size is. Max guards against dividing by
            // zero.
            float hs = (3.6f + 0.6f * Mathf.Sin(t * 30f)) * size * w / Mathf.Max(0.001f, IceArt.Glow.bounds.size.x);
            head.transform.localScale = new Vector3(hs, hs, 1f);
            // The alpha multiplier of 0 hides the head as soon as fading starts, while the trail
            // keeps shrinking.
            head.color = Color.Lerp(new Color(0.55f, 1f, 0.3f, 0.85f), new Color(0.75f, 1f, 0.55f, 1f), heat)
                         * new Color(1, 1, 1, fade >= 0f ? 0f : 1f);
            headCore.transform.position = pos;
            headCore.transform.localScale = Vector3.one * (1.3f + 0.2f * Mathf.Sin(t * 50f)) * size * w;
            headCore.color = new Color(0.95f, 1f, 0.85f, fade >= 0f ? 0f : 1f);

            // During the fade no particles spawn, and lastHead is no longer updated.
            if (fade >= 0f) return;

            // Effect spacing is driven by distance moved, not by frame count, so density stays the
            // same at any frame rate or bolt speed.
            float moved = Vector2.Distance(pos, lastHead);
            lastHead = pos;

            // Molten afterglow in a white-hot burst.
            if (vis > 1.05f) Afterglow(pos, dir, moved, w);

            // Trail rings.
            circleAcc += moved;
            // A while loop lets one long frame emit several rings, one for each 1.3 units covered.
            while (circleAcc >= 1.3f)
            {
                circleAcc -= 1.3f;
                Circle(pos - dir * 0.3f, 1.6f * size, 0.7f, 2.4f, 1f);
            }

            waveAcc += moved;
            // This uses if, not while, so at most one wave appears per frame. Any excess stays in
            // waveAcc and is worked off on later frames.
            if (waveAcc >= 4.5f)
            {
                waveAcc -= 4.5f;
                Circle(pos, 2.4f * size, 0.5f, 5f, 0.5f);
                Debris wave = Debris.Spawn(IceArt.Glow, pos, 3f * size, new Color(0.55f, 1f, 0.3f, 0.5f), Layer, 19);
                wave.Growth = 2.5f;
                wave.MaxLife = 0.3f;
            }

            ringAcc += moved;
            while (ringAcc >= 1f)
            {
                ringAcc -= 1f;
                ringIndex++;
                // One ring is spawned per unit travelled. Every third ring is larger (3 instead of
                // 2.2), and even-numbered rings grow faster (1.8 instead of 1.2). Example:
                // ringIndex 6 gives size 3 and growth 1.8.
                Ring(pos + dir * 0.25f, dir, (ringIndex % 3 == 0 ? 3f : 2.2f) * size, 0.45f,
                    ringIndex % 2 == 0 ? 1.8f : 1.2f);
            }

            // Radioactive helix: two leader sparks spiralling around the core.
            helix += dt * 22f;
            // side is dir turned 90° anticlockwise.
            Vector2 side = new Vector2(-dir.y, dir.x);
            for (int side2 = 0; side2 < 2; side2++)
            {
                // The two sparks are half a turn apart and advance 22 radians per second.
                float phase = helix + side2 * Mathf.PI;
                // When cos(phase) > 0, a spark is larger and sorts at 24, above the core.
                // Otherwise it is smaller and sorts at 17, behind the halo. This makes the flat
                // pair read as a spiral passing in front of and behind the bolt.
                Debris h = Debris.Spawn(CancerArt.Dot, pos + side * Mathf.Sin(phase) * 1.1f,
                    0.35f + 0.12f * Mathf.Cos(phase), new Color(0.85f, 1f, 0.6f, 0.95f),
                    Layer, Mathf.Cos(phase) > 0f ? 24 : 17);
                h.MaxLife = 0.35f; h.FadeStart = 0.1f; h.Growth = -1.5f;
            }

            // This gives roughly 40 sparks per second, but never more than one per frame. At 60
            // fps the chance is about 0.67 per frame.
            if (VisualRandom.Range(0f, 1f) < dt * 40f)
            {
                Debris spark = Debris.Spawn(CancerArt.Dot, pos + VisualRandom.InsideUnitCircle() * 0.8f,
                    VisualRandom.Range(0.2f, 0.4f), new Color(0.75f, 1f, 0.4f, 1f), Layer, 23);
                spark.Velocity = -dir * VisualRandom.Range(1f, 4f) + VisualRandom.InsideUnitCircle() * 3f;
                spark.MaxLife = VisualRandom.Range(0.3f, 0.6f);
            }
        }

        /// <summary>
        /// Runs only while vis &gt; 1.05, that is, while the bolt is boosted. Its accumulators keep
        /// their leftover between frames, just as LateUpdate's do.
        /// </summary>
        private void Afterglow(Vector2 headPos, Vector2 dir, float moved, float wk)
        {
            Vector2 side = new Vector2(-dir.y, dir.x);
            emberAcc += moved;
            // For every 0.4 units travelled it spawns a glow blob, a falling ember and, 45% of the
            // time, a spinning sparkle. All three start at the same point behind the head.
            while (emberAcc >= 0.4f)
            {
                emberAcc -= 0.4f;
                // The point lies 0.3–1.2 units behind the head, and its sideways spread widens
                // with the width factor wk.
                Vector2 at = headPos - dir * VisualRandom.Range(0.3f, 1.2f)
                                      + side * VisualRandom.Range(-0.6f, 0.6f) * wk;
                Debris glow = Debris.Spawn(IceArt.Glow, at, VisualRandom.Range(1f, 1.6f) * wk,
                    new Color(0.4f, 1f, 0.22f, 0.35f), Layer, 14);
                glow.Velocity = side * VisualRandom.Range(-0.8f, 0.8f) + Vector2.up * VisualRandom.Range(0.3f, 1f);
                glow.Growth = 0.7f;
                glow.MaxLife = VisualRandom.Range(0.9f, 1.4f);
                glow.FadeIn = 0.06f; glow.FadeStart = 0.2f;

                Debris ember = Debris.Spawn(CancerArt.Dot, at + VisualRandom.InsideUnitCircle() * 0.4f,
                    VisualRandom.Range(0.18f, 0.32f),
                    VisualRandom.Range(0f, 1f) < 0.5f ? CancerArt.Core : new Color(0.9f, 1f, 0.55f, 1f), Layer, 22);
                ember.Velocity = VisualRandom.InsideUnitCircle() * 1.2f + Vector2.down * 0.4f;
                ember.Gravity = 1.5f;
                ember.MaxLife = VisualRandom.Range(0.9f, 1.5f);
                ember.FadeStart = 0.5f;
                ember.Pulse = true;

                if (VisualRandom.Range(0f, 1f) < 0.45f)
                {
                    Debris sp = Debris.Spawn(IceArt.Sparkle, at, VisualRandom.Range(0.3f, 0.5f),
                        new Color(0.6f, 1f, 0.45f, 0.9f), Layer, 21);
                    sp.Velocity = VisualRandom.InsideUnitCircle() * 1.5f;
                    sp.Spin = VisualRandom.Range(-300f, 300f);
                    sp.MaxLife = VisualRandom.Range(0.6f, 1f);
                    sp.FadeStart = 0.4f;
                }
            }

            signAcc += moved;
            // A radiation icon is dropped every 3.2 units, at most once per call. Its size stops
            // growing once wk reaches 1.8.
            if (signAcc >= 3.2f)
            {
                signAcc -= 3.2f;
                // The out scale from RadiationIconUnit multiplies the requested size.
                Debris sign = Debris.Spawn(CancerArt.RadiationIconUnit(out float iScale),
                    headPos - dir * 1.2f + side * VisualRandom.Range(-0.5f, 0.5f),
                    0.75f * iScale * Mathf.Min(wk, 1.8f), new Color(1f, 1f, 1f, 0.8f), Layer, 23);
                sign.Spin = VisualRandom.Range(0f, 1f) < 0.5f ? 160f : -160f;
                sign.Velocity = Vector2.up * 0.6f;
                sign.PopIn = 0.1f;
                sign.MaxLife = 1f;
                sign.FadeStart = 0.4f;
            }
        }

        /// <summary>
        /// Called four times per frame with the same points. Only the colour differs between calls.
        /// The alpha runs from 0 at the tail through 70% at 35% of the length to full at the head.
        /// </summary>
        private void SetLine(LineRenderer lr, Color c)
        {
            lr.positionCount = pts.Count;
            for (int i = 0; i < pts.Count; i++) lr.SetPosition(i, pts[i]);
            Gradient g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(c, 0f), new GradientColorKey(c, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(c.a * 0.7f, 0.35f), new GradientAlphaKey(c.a, 1f) });
            lr.colorGradient = g;
        }

        private static void Ring(Vector2 at, Vector2 dir, float size, float life, float growth)
        {
            Ring3D.Spawn(at, dir, size, life, growth);
        }

        private static void Circle(Vector2 at, float size, float life, float growth, float alpha)
        {
            // Sorting order 26 draws these rings over the bolt itself. The alpha argument is
            // applied as a white tint.
            Debris d = Debris.Spawn(CancerArt.BoldRing, at, size, new Color(1f, 1f, 1f, alpha), Layer, 26);
            d.Growth = growth;
            d.MaxLife = life;
            d.FadeStart = 0.35f;
        }

        /// <summary>Water: it laughs and scatters the energy.</summary>
        public static void WaterBounce(Vector2 at)
        {
            for (int i = 0; i < 3; i++) Circle(at, 1.5f + i * 1f, 0.4f, 3f, 0.9f);
            Sparks(at, Vector2.up, 10);
        }

        /// <summary>Ice: the bolt redirects and travels faster — a proper celebration of the find.</summary>
        public static void IceBounce(Vector2 at, Vector2 normal, Vector2 outDir, float boost)
        {
            // Effects scale with the square root of boost, and boost values below 1 count as 1.
            // Boost 4 gives k = 2, which doubles every size.
            float k = Mathf.Sqrt(Mathf.Max(1f, boost));
            for (int i = 0; i < 3; i++) Circle(at, (1.5f + i * 1f) * k, 0.4f, 3f, 0.9f);
            Sparks(at, normal, 14);
            IceVisuals.Twinkle(at, 1.4f * k, Layer, 24);

            Debris burst = Debris.Spawn(IceArt.Glow, at, 5f * k, new Color(0.75f, 1f, 0.55f, 1f), Layer, 27);
            burst.Growth = 2f;
            burst.MaxLife = 0.3f;
            Debris flash = Debris.Spawn(IceArt.Glow, at, 2.2f * k, Color.white, Layer, 28);
            flash.Growth = 1.5f;
            flash.MaxLife = 0.15f;
            Debris wave = Debris.Spawn(CancerArt.BoldRing, at, 1.2f * k, new Color(0.8f, 1f, 0.6f, 1f), Layer, 27);
            wave.Growth = 6f;
            wave.MaxLife = 0.4f;
            wave.FadeStart = 0.3f;
            // A proper radiation icon welcomes the boost.
            Debris icon = Debris.Spawn(CancerArt.RadiationIconUnit(out float iScale), at + normal * 0.6f,
                1.5f * iScale * k, Color.white, Layer, 29);
            icon.Spin = 260f;
            icon.PopIn = 0.08f;
            icon.Growth = 0.6f;
            icon.MaxLife = 0.6f;
            icon.FadeStart = 0.35f;

            // The "new direction" burst: crystals and stars along the exit path.
            for (int i = 0; i < 9; i++)
            {
                // Each direction is outDir nudged by a random offset of length up to 0.55 and then
                // renormalized, so the burst fans around the exit path.
                Vector2 dv = (outDir + VisualRandom.InsideUnitCircle() * 0.55f).normalized;
                // Items i = 0, 3 and 6 are ice chunks, and the other six are sparkles.
                Debris d = Debris.Spawn(i % 3 == 0 ? IceArt.RandomChunk() : IceArt.Sparkle,
                    at + dv * 0.2f, VisualRandom.Range(0.3f, 0.55f) * k, new Color(0.6f, 1f, 0.45f, 1f), Layer, 26);
                d.Velocity = dv * VisualRandom.Range(8f, 16f);
                d.Drag = 3f;
                d.Spin = VisualRandom.Range(-500f, 500f);
                d.MaxLife = VisualRandom.Range(0.35f, 0.6f);
                d.FadeStart = 0.4f;
            }
            for (int i = 0; i < 5; i++)
            {
                Vector2 dv = (outDir + VisualRandom.InsideUnitCircle() * 0.25f).normalized;
                // Fast, stretched streaks that alternate between white and the core colour.
                Debris spark = Debris.Spawn(CancerArt.Dot, at, 0.4f * k, i % 2 == 0 ? Color.white : CancerArt.Core, Layer, 28);
                spark.Velocity = dv * VisualRandom.Range(26f, 38f);
                spark.Drag = 4f;
                spark.MaxLife = 0.3f;
                spark.Stretch = true;
            }
            // Shake grows linearly with boost: boost 2 gives 0.36.
            IceVisuals.ShakeCamera(0.2f + 0.08f * boost);
            CancerSounds.PowerUp(boost);
        }

        /// <summary>Duplicate: the bolt forks into two tumors.</summary>
        public static void Split(Vector2 at)
        {
            for (int i = 0; i < 2; i++) Circle(at, 1.2f + i * 1.2f, 0.45f, 3.5f, 0.95f);
            // i takes only the values −1 and 1, so two tumors fly apart left and right at 4 units
            // per second.
            for (int i = -1; i <= 1; i += 2)
            {
                Debris tumor = Debris.Spawn(CancerArt.Tumor, at, 1.1f, new Color(0.6f, 1f, 0.35f, 0.95f), Layer, 24);
                tumor.Velocity = new Vector2(i * 4f, VisualRandom.Range(-1f, 1f));
                tumor.Drag = 4f;
                tumor.Growth = -0.8f;
                tumor.MaxLife = 0.5f;
                tumor.FadeStart = 0.2f;
            }
            Debris flash = Debris.Spawn(IceArt.Glow, at, 3f, new Color(0.7f, 1f, 0.45f, 0.9f), Layer, 23);
            flash.Growth = 1.8f;
            flash.MaxLife = 0.25f;
            CancerSounds.Bubble(1f);
        }

        /// <summary>Absorb: the bolt is dissolved — a quick acid vapour.</summary>
        public static void Absorb(Vector2 at, Vector2 dir)
        {
            // The sparks are thrown back against the travel direction.
            Sparks(at, -dir, 14);
            Debris flash = Debris.Spawn(IceArt.Glow, at, 2.2f, new Color(0.5f, 1f, 0.3f, 0.8f), Layer, 24);
            flash.Growth = 1.5f;
            flash.MaxLife = 0.25f;
            CancerSounds.Fizzle();
        }

        /// <summary>Infection hopping target to target: a zigzag electric arc — zip, zip — that leaves a
        /// glowing brand and a radiation flick on the new host.</summary>
        public static void RingInfect(Vector2 from, Vector2 to)
        {
            Vector2 d = to - from;
            // n is the unit normal to the hop, and zigzag offsets are applied along it. If from
            // equals to, n is zero and every dot stacks on one point.
            Vector2 n = new Vector2(-d.y, d.x).normalized;
            // Uses about three segments per unit of distance, clamped between 3 and 12. A distance
            // of 2 gives 6 segments, which means 7 dots.
            int segs = Mathf.Clamp(Mathf.CeilToInt(d.magnitude * 3f), 3, 12);
            for (int i = 0; i <= segs; i++)
            {
                float f = (float)i / segs;
                // Dots alternate sides of the line by 0.25 × sin(f·π), which is zero at both ends
                // and widest in the middle. Example: with 6 segments, i = 3 gives f = 0.5 and an
                // offset of −0.25.
                Vector2 p = from + d * f + n * ((i % 2 == 0 ? 1f : -1f) * 0.25f * Mathf.Sin(f * Mathf.PI));
                Debris seg = Debris.Spawn(CancerArt.Dot, p, 0.38f, i % 2 == 0 ? CancerArt.Core : CancerArt.Glow,
                    Layer, 27);
                seg.MaxLife = 0.25f;
                seg.Growth = -2f;
            }
            Debris foot = Debris.Spawn(CancerArt.BoldRing, to, 3f, Color.white, Layer, 27);
            // Negative growth makes this ring shrink inward onto the target.
            foot.Growth = -2.8f;
            foot.MaxLife = 0.35f;
            foot.FadeIn = 0.05f;
            Debris glow = Debris.Spawn(IceArt.Glow, to, 2.2f, new Color(0.6f, 1f, 0.35f, 0.95f), Layer, 26);
            glow.Growth = 1.5f;
            glow.MaxLife = 0.3f;
            // A white radiation icon pops up on the new host — the infection has a mark now.
            Debris icon = Debris.Spawn(CancerArt.RadiationIconUnit(out float iScale), to + Vector2.up * 0.9f,
                0.9f * iScale, Color.white, Layer, 28);
            icon.Velocity = Vector2.up * 2f;
            icon.PopIn = 0.12f;
            icon.MaxLife = 0.6f;
            icon.FadeStart = 0.5f;
            CancerSounds.Bubble(0.8f);
        }

        /// <summary>Hurting someone: the killing spark — a radioactive eruption that sells the "INSTANT KILL".</summary>
        public static void PlayerHit(Vector2 at, Vector2 dir)
        {
            // Four 3D rings from 1.2 to 3.3 in size, all aligned to the hit direction.
            for (int i = 0; i < 4; i++) Ring(at, dir, 1.2f + i * 0.7f, 0.45f, 3f);
            Sparks(at, -dir, 24);
            Debris flash = Debris.Spawn(IceArt.Glow, at, 4f, new Color(0.6f, 1f, 0.35f, 0.95f), Layer, 25);
            flash.Growth = 2f;
            flash.MaxLife = 0.35f;
            IceVisuals.ShakeCamera(0.35f);
            CancerSounds.Hit();
        }

        /// <summary>
        /// Spawns `count` dots scattered around dir at speeds of 4–11, with gravity 8 so they arc
        /// downward. Each dot takes the core or glow colour at random.
        /// </summary>
        private static void Sparks(Vector2 at, Vector2 dir, int count)
        {
            for (int i = 0; i < count; i++)
            {
                Debris spark = Debris.Spawn(CancerArt.Dot, at, VisualRandom.Range(0.12f, 0.3f),
                    VisualRandom.Range(0f, 1f) < 0.5f ? CancerArt.Core : CancerArt.Glow, Layer, 23);
                spark.Velocity = (dir + VisualRandom.InsideUnitCircle() * 0.9f) * VisualRandom.Range(4f, 11f);
                spark.Gravity = 8f;
                spark.MaxLife = VisualRandom.Range(0.3f, 0.6f);
            }
        }
    }
}
