/*
 * Draws the beam's sprites pixel by pixel and caches them, and forwards each shot of the gun to
 * CancerBolts. CancerArt builds each sprite on the first read of its property, using New for the
 * texture and Make for the sprite, and stores it in a static field. Both are flagged
 * DontUnloadUnusedAsset, so Unity's unused-asset cleanup keeps them. Warmup reads every property
 * ahead of time. CancerBeamGun passes the charge power to CancerBolts.Fire, or Fix.One when there
 * is no ChargeState.
 */
using BoplFixedMath;
using MiraVia.Shared;
using UnityEngine;

namespace MiraVia.Abilities.CancerBeam
{
    internal static class CancerArt
    {
        /// <summary>
        /// Each field stays null until its property is first read, and from then on that property
        /// returns the same instance.
        /// </summary>
        private static Sprite ring, tumor, trefoil, splat, dot, boldRing, bruise, radiationIcon, lump, veins;

        /// <summary>
        /// The pivot is at the centre and the rect spans the whole texture. With ppu equal to the
        /// width, a sprite is one world unit wide: Ring is 128 px at 128 ppu, and Splat is 128x48
        /// at 128 ppu, giving 1 by 0.375 units.
        /// </summary>
        private static Sprite Make(Texture2D tex, float ppu)
        {
            Sprite s = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f), ppu);
            s.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return s;
        }

        /// <summary>
        /// px must hold exactly w*h colours, row by row from the bottom. No mipmaps are made, and
        /// Clamp wrapping keeps the edge pixels from bleeding across when filtered.
        /// </summary>
        private static Texture2D New(int w, int h, Color[] px)
        {
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false);
            t.SetPixels(px);
            t.Apply();
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            t.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return t;
        }

        /// <summary>
        /// This is smoothstep: 0 at x=a, 1 at x=b, and a Hermite curve in between. With a &gt; b it
        /// falls instead: Smooth(0.09f, 0.02f, d) is 1 for d ≤ 0.02 and 0 for d ≥ 0.09.
        /// </summary>
        private static float Smooth(float a, float b, float x)
        {
            float v = Mathf.Clamp01((x - a) / (b - a));
            return v * v * (3f - 2f * v);
        }

        public static Sprite Ring
        {
            get
            {
                if (ring != null) return ring;
                const int n = 128;
                var px = new Color[n * n];
                for (int y = 0; y < n; y++)
                    for (int x = 0; x < n; x++)
                    {
                        // Maps the pixel centre into the range -1 to 1. For example, x=0 with
                        // n=128 gives -0.992.
                        float cx = (x + 0.5f) / n * 2f - 1f;
                        float cy = (y + 0.5f) / n * 2f - 1f;
                        float r = Mathf.Sqrt(cx * cx + cy * cy);
                        // A sharp Gaussian at radius 0.82 plus a wider glow at 0.35 strength. At
                        // r=0.82 the sum is 1.35, which the clamp cuts to full alpha.
                        float band = Mathf.Exp(-Mathf.Pow((r - 0.82f) / 0.07f, 2f)) + 0.35f * Mathf.Exp(-Mathf.Pow((r - 0.82f) / 0.16f, 2f));
                        px[y * n + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(band));
                    }
                return ring = Make(New(n, n, px), 128f);
            }
        }

        public static Sprite BoldRing
        {
            get
            {
                if (boldRing != null) return boldRing;
                const int n = 160;
                var px = new Color[n * n];
                var rim = new Color(0.08f, 0.35f, 0.04f, 1f);
                var hi = new Color(0.82f, 1f, 0.6f, 1f);
                for (int y = 0; y < n; y++)
                    for (int x = 0; x < n; x++)
                    {
                        float cx = (x + 0.5f) / n * 2f - 1f;
                        float cy = (y + 0.5f) / n * 2f - 1f;
                        float r = Mathf.Sqrt(cx * cx + cy * cy);
                        float thick = Mathf.Abs(r - 0.84f);
                        // core is 1 within 0.10 of radius 0.84 and drops to 0 at 0.12. For
                        // example, thick=0.11 gives 0.5.
                        float core = Mathf.Clamp01((0.12f - thick) / 0.02f);
                        // The colour is bright on the ring's centre line and darkens to the rim
                        // colour as the distance goes from 0.03 to 0.09.
                        Color band = Color.Lerp(hi, rim, Smooth(0.03f, 0.09f, thick));
                        // The last factor takes the glow to zero at r=0.99, so it never reaches
                        // the texture edge.
                        float glow = Mathf.Exp(-Mathf.Pow((r - 0.84f) / 0.22f, 2f)) * 0.35f * Mathf.Clamp01((0.99f - r) / 0.09f);
                        // Outside the core, the colour blends toward a fixed green so the glow is
                        // coloured too.
                        px[y * n + x] = new Color(
                            Mathf.Lerp(0.5f, band.r, core),
                            Mathf.Lerp(1f, band.g, core),
                            Mathf.Lerp(0.3f, band.b, core),
                            Mathf.Max(core, glow));
                    }
                return boldRing = Make(New(n, n, px), 160f);
            }
        }

        public static Sprite Dot
        {
            get
            {
                if (dot != null) return dot;
                const int n = 32;
                var px = new Color[n * n];
                for (int y = 0; y < n; y++)
                    for (int x = 0; x < n; x++)
                    {
                        float cx = (x + 0.5f) / n * 2f - 1f;
                        float cy = (y + 0.5f) / n * 2f - 1f;
                        float r = Mathf.Sqrt(cx * cx + cy * cy);
                        // Fully opaque out to r=0.35, then fades to nothing at r=1.
                        px[y * n + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(1f - Smooth(0.35f, 1f, r)));
                    }
                return dot = Make(New(n, n, px), 32f);
            }
        }

        public static Sprite Tumor
        {
            get
            {
                if (tumor != null) return tumor;
                const int n = 96;
                var px = new Color[n * n];
                var rim = new Color(0.06f, 0.16f, 0.02f, 1f);
                for (int y = 0; y < n; y++)
                    for (int x = 0; x < n; x++)
                    {
                        float cx = (x + 0.5f) / n * 2f - 1f;
                        float cy = (y + 0.5f) / n * 2f - 1f;
                        float ang = Mathf.Atan2(cy, cx);
                        float r = Mathf.Sqrt(cx * cx + cy * cy);
                        // The outline radius changes with angle, about 0.80 ± 0.11, which gives a
                        // lumpy edge.
                        float bump = 0.80f + 0.07f * Mathf.Sin(ang * 3f + 0.7f) + 0.04f * Mathf.Sin(ang * 7f);
                        float dOut = bump - r;
                        // Pixels more than 0.03 outside the outline are transparent.
                        if (dOut < -0.03f) { px[y * n + x] = Color.clear; continue; }

                        float tshade = Smooth(0f, bump, r);
                        Color c = Color.Lerp(new Color(0.72f, 1f, 0.3f, 1f), new Color(0.25f, 0.62f, 0.08f, 1f), tshade);
                        // A Gaussian highlight centred at (-0.28, 0.3) lightens the upper left.
                        float hl = Mathf.Exp(-((cx + 0.28f) * (cx + 0.28f) + (cy - 0.3f) * (cy - 0.3f)) / 0.02f);
                        c = Color.Lerp(c, new Color(0.95f, 1f, 0.85f, 1f), hl * 0.8f);
                        // Four darker spots sit at angles 0.4 + 2.1k radians on an ellipse with
                        // radii 0.38 and 0.34.
                        for (int k = 0; k < 4; k++)
                        {
                            float a = Mathf.Cos(k * 2.1f + 0.4f) * 0.38f;
                            float b = Mathf.Sin(k * 2.1f + 0.4f) * 0.34f;
                            float d = Mathf.Sqrt((cx - a) * (cx - a) + (cy - b) * (cy - b));
                            c = Color.Lerp(c, new Color(0.3f, 0.5f, 0.05f, 1f), (1f - Smooth(0.06f, 0.12f, d)) * 0.7f);
                        }
                        // The last 0.09 inside the outline darkens toward the rim colour.
                        c = Color.Lerp(c, rim, Smooth(0.09f, 0.02f, dOut));
                        // Alpha goes from 0 at 0.03 outside the outline to 1 on it, which softens
                        // the edge.
                        c.a = Mathf.Clamp01((dOut + 0.03f) / 0.03f);
                        px[y * n + x] = c;
                    }
                return tumor = Make(New(n, n, px), 96f);
            }
        }

        public static Sprite Trefoil
        {
            get
            {
                if (trefoil != null) return trefoil;
                const int n = 128;
                var px = new Color[n * n];
                var yellow = new Color(1f, 0.86f, 0.1f, 1f);
                var dark = new Color(0.05f, 0.05f, 0.03f, 1f);
                for (int y = 0; y < n; y++)
                    for (int x = 0; x < n; x++)
                    {
                        float cx = (x + 0.5f) / n * 2f - 1f;
                        float cy = (y + 0.5f) / n * 2f - 1f;
                        float r = Mathf.Sqrt(cx * cx + cy * cy);
                        if (r > 1f) { px[y * n + x] = Color.clear; continue; }

                        Color c = yellow;
                        // The angle in degrees is shifted by 90 and taken modulo 120, so the
                        // pattern repeats three times around. The first 60 degrees of each repeat
                        // form the dark blades between radius 0.26 and 0.74.
                        float sector = Mathf.Repeat(Mathf.Atan2(cy, cx) * Mathf.Rad2Deg + 90f, 120f);
                        if ((r > 0.26f && r < 0.74f && sector < 60f) || r < 0.17f) c = dark;
                        if (r > 0.88f) c = dark;
                        // (1 - r) * 64 makes the disk opaque just inside its edge. For example,
                        // r=0.99 gives alpha 0.64.
                        c.a = Mathf.Clamp01((1f - r) * n * 0.5f);
                        px[y * n + x] = c;
                    }
                return trefoil = Make(New(n, n, px), 128f);
            }
        }

        public static Sprite Splat
        {
            get
            {
                if (splat != null) return splat;
                const int w = 128, h = 48;
                var px = new Color[w * h];
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        float cx = (x + 0.5f) / w * 2f - 1f;
                        // Both axes are normalised to -1 to 1 even though the texture is 128x48,
                        // so the blob fills a wide, flat shape.
                        float cy = (y + 0.5f) / h * 2f - 1f;
                        // The sine terms make the edge wobble along x.
                        float wob = 1f - 0.12f * Mathf.Abs(Mathf.Sin(cx * 9f)) - 0.08f * Mathf.Abs(Mathf.Sin(cx * 17f + 1f));
                        float d = Mathf.Sqrt(cx * cx + cy * cy * 0.9f);
                        float dOut = wob * 0.95f - d;
                        if (dOut < -0.03f) { px[y * w + x] = Color.clear; continue; }

                        Color c = Color.Lerp(new Color(0.55f, 1f, 0.2f, 1f), new Color(0.2f, 0.5f, 0.05f, 1f), Smooth(0f, 1f, d));
                        float hl = Mathf.Exp(-((cx + 0.3f) * (cx + 0.3f) * 0.6f + (cy - 0.35f) * (cy - 0.35f)) / 0.03f);
                        c = Color.Lerp(c, Color.white, hl * 0.6f);
                        c = Color.Lerp(c, new Color(0.08f, 0.2f, 0.02f, 1f), Smooth(0.08f, 0.02f, dOut));
                        // Alpha is capped at 0.95 so the splat is never fully opaque.
                        c.a = Mathf.Clamp01((dOut + 0.03f) / 0.03f) * 0.95f;
                        px[y * w + x] = c;
                    }
                return splat = Make(New(w, h, px), 128f);
            }
        }

        public static Sprite Bruise
        {
            get
            {
                if (bruise != null) return bruise;
                const int n = 64;
                var px = new Color[n * n];
                for (int y = 0; y < n; y++)
                    for (int x = 0; x < n; x++)
                    {
                        float cx = (x + 0.5f) / n * 2f - 1f;
                        float cy = (y + 0.5f) / n * 2f - 1f;
                        float ang = Mathf.Atan2(cy, cx);
                        // Dividing by an angle-dependent radius makes r=1 trace an irregular
                        // outline rather than a circle.
                        float r = Mathf.Sqrt(cx * cx + cy * cy)
                            / (0.85f + 0.10f * Mathf.Sin(ang * 3f + 1f) + 0.06f * Mathf.Sin(ang * 5f + 2.3f));
                        Color c = Color.Lerp(
                            new Color(0.28f, 0.06f, 0.34f, 1f),
                            new Color(0.62f, 0.16f, 0.42f, 1f),
                            Smooth(0.10f, 0.75f, r));
                        c = Color.Lerp(c, new Color(0.62f, 0.66f, 0.25f, 1f), Smooth(0.7f, 0.98f, r) * 0.6f);
                        // Alpha fades out between r 0.6 and 1. The second factor dims it from 1 at
                        // the centre to 0.75 at the edge.
                        float a = (1f - Smooth(0.6f, 1f, r)) * (0.75f + 0.25f * (1f - r));
                        px[y * n + x] = new Color(c.r, c.g, c.b, Mathf.Clamp01(a));
                    }
                return bruise = Make(New(n, n, px), 64f);
            }
        }

        /// <summary>
        /// The first result is cached, including the fallback, so reference only matters on the
        /// first call. Load errors are logged at debug level and Trefoil is used instead.
        /// </summary>
        public static Sprite RadiationIcon(Sprite reference)
        {
            if (radiationIcon != null) return radiationIcon;
            try { radiationIcon = MiraVia.Core.IconLoader.LoadOrPlaceholder("RadiationSign.png", new Color(0.4f, 1f, 0.2f), reference); }
            catch (System.Exception e) { Plugin.Log.LogDebug("Radyasyon ikonu yuklenemedi: " + e.Message); }
            if (radiationIcon == null) radiationIcon = Trefoil;
            return radiationIcon;
        }

        public static Sprite Lump
        {
            get
            {
                if (lump != null) return lump;
                const int n = 96;
                var px = new Color[n * n];
                for (int y = 0; y < n; y++)
                    for (int x = 0; x < n; x++)
                    {
                        float cx = (x + 0.5f) / n * 2f - 1f;
                        float cy = (y + 0.5f) / n * 2f - 1f;
                        float ang = Mathf.Atan2(cy, cx);
                        float r = Mathf.Sqrt(cx * cx + cy * cy)
                            / (0.88f + 0.05f * Mathf.Sin(ang * 3f + 0.7f) + 0.03f * Mathf.Sin(ang * 7f + 2f));
                        float l = 1f - r;
                        // neck follows cos(ang): it is about 1 on the +x side where cos > 0.15,
                        // and 0 where cos < -0.35.
                        float neck = Smooth(-0.35f, 0.15f, Mathf.Cos(ang));
                        float tagH = 0.13f * neck;
                        // On the +x side the green body is inset by up to 0.13, and the gap is
                        // drawn as a black outline. Where neck ≤ 0.05 the edge stays green with a
                        // soft fade.
                        if (l > tagH)
                            px[y * n + x] = new Color(0f, 0.88f, 0f, 1f);
                        else if (l > -0.02f)
                            px[y * n + x] = neck > 0.05f
                                ? new Color(0f, 0f, 0f, Smooth(-0.02f, 0.01f, l))
                                : new Color(0f, 0.88f, 0f, Smooth(-0.02f, 0.01f, l));
                        else
                            px[y * n + x] = Color.clear;
                    }
                return lump = Make(New(n, n, px), 96f);
            }
        }

        public static Sprite Veins
        {
            get
            {
                if (veins != null) return veins;
                const int n = 128;
                var field = new float[n * n];
                // The fixed seed of 7 makes the vein pattern the same every time it is built.
                var rnd = new System.Random(7);
                var branches = new System.Collections.Generic.Stack<float[]>();
                // Five branches start at the centre, 72 degrees apart plus up to 0.6 radians of
                // jitter, each 3.2 px thick.
                for (int k = 0; k < 5; k++)
                    branches.Push(new[] { n / 2f, n / 2f, (float)(k * Mathf.PI * 2f / 5f + rnd.NextDouble() * 0.6f), 3.2f, 0f });
                // The branches are kept on a stack, so side branches pushed during a walk are
                // drawn after that walk ends.
                while (branches.Count > 0)
                {
                    var s = branches.Pop();
                    float px = s[0], py = s[1], dir = s[2], rad = s[3];
                    const int steps = 60;
                    // Each walk takes at most 60 steps of 1.2 px and thins by 0.045 per step.
                    // Starting at 3.2, it reaches 0.5 after 60 steps.
                    for (int i = 0; i < steps && rad > 0.5f; i++)
                    {
                        dir += (float)(rnd.NextDouble() - 0.5) * 0.7f;
                        px += Mathf.Cos(dir) * 1.2f;
                        py += Mathf.Sin(dir) * 1.2f;
                        rad -= 0.045f;
                        float outR = Mathf.Sqrt((px - n / 2f) * (px - n / 2f) + (py - n / 2f) * (py - n / 2f)) / (n / 2f);
                        // A walk stops once it passes 95% of the half-width from the centre.
                        if (outR > 0.95f) break;
                        for (int yy = (int)(py - rad - 1f); yy <= (int)(py + rad + 1f); yy++)
                            for (int xx = (int)(px - rad - 1f); xx <= (int)(px + rad + 1f); xx++)
                            {
                                if (xx < 0 || yy < 0 || xx >= n || yy >= n) continue;
                                float d = Mathf.Sqrt((xx - px) * (xx - px) + (yy - py) * (yy - py));
                                // The stamped disk is opaque inside rad - 0.5 and clear beyond rad
                                // + 0.5, dimmed by 1 - 0.8 * outR toward the edge. Max keeps
                                // overlapping stamps from adding up.
                                float a = Mathf.Clamp01(rad - d + 0.5f) * (1f - outR * 0.8f);
                                field[yy * n + xx] = Mathf.Max(field[yy * n + xx], a);
                            }
                        // At each step there is a 6% chance, while thicker than 1.2, of a side
                        // branch turned ±0.7 radians at 75% thickness.
                        if (rnd.NextDouble() < 0.06f && rad > 1.2f)
                            branches.Push(new[] { px, py, dir + (rnd.NextDouble() < 0.5 ? 0.7f : -0.7f), rad * 0.75f, 0f });
                    }
                }
                var c = new Color[n * n];
                for (int i = 0; i < c.Length; i++)
                    c[i] = new Color(0.30f, 0.08f, 0.32f, field[i]);
                return veins = Make(New(n, n, c), 128f);
            }
        }

        public static Sprite RadiationIconUnit(out float unit)
        {
            var icon = RadiationIcon(null);
            // unit scales the icon to one world unit tall. For example, a height of 0.5 gives 2;
            // the 0.01 floor caps unit at 100 for a zero-height icon.
            unit = 1f / Mathf.Max(0.01f, icon.bounds.size.y);
            return icon;
        }

        public static void Warmup()
        {
            // Reading each property forces its sprite to be built and cached; the locals
            // themselves are thrown away.
            var _l = Lump; var _v = Veins; var _ba = Bruise;
            var _r = Ring; var _b = BoldRing; var _d = Dot; var _t = Tumor; var _tr = Trefoil; var _s = Splat;
        }

        public static readonly Color Core = new Color(0.75f, 1f, 0.4f, 1f);
        public static readonly Color Glow = new Color(0.35f, 1f, 0.2f, 1f);
        public static readonly Color Toxic = new Color(0.45f, 0.95f, 0.15f, 1f);
        public static readonly Color DeepToxic = new Color(0.16f, 0.45f, 0.05f, 1f);
    }
    public class CancerBeamGun : MonoBehaviour, IGun
    {
        public void Shoot(Vec2 firepoint, Vec2 direction, ref bool hasFired, int playerId, bool alreadyHitWater = false)
        {
            var charge = GetComponent<ChargeState>();
            // ReleasedPower is used when a ChargeState is present, otherwise Fix.One.
            CancerBolts.Fire(firepoint, direction, playerId,
                charge != null ? charge.ReleasedPower : Fix.One, -1, true);
            // hasFired is set after CancerBolts.Fire returns, on every call.
            hasFired = true;
        }
    }
}
