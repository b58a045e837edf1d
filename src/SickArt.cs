/*
 * Paints eight small sprites at runtime from signed distance functions and caches each in a static
 * field the first time its property is read. Shape samples an Sdf at every pixel center mapped to
 * -1..1, makes pixels outside the shape transparent, paints a band just inside the boundary in Ink
 * and the rest with the Fill delegate, then Make wraps the pixels in a texture and sprite. Warmup
 * reads all eight properties so the cost is paid at once.
 */
using UnityEngine;

namespace MiraVia.Abilities.CancerBeam;

// The physiology bag: sucker disc, mouth lining, tooth spike, egg pod, shell, the little weed-critter,
// cone and wing. Every piece is drawn from a distance function and carries a dark outline.
internal static class SickArt
{
    private static readonly Color Ink = new(0.05f, 0.10f, 0.04f);

    /// <summary>
    /// Negative inside, zero on the boundary, positive outside, in the normalized -1..1 coordinates
    /// Shape passes in.
    /// </summary>
    internal delegate float Sdf(float u, float v);
    internal delegate Color Fill(float u, float v, float d);

    private static Sprite sucker, mouth, tooth, egg, critter, cone, wing, shell;

    /// <summary>
    /// Pixels per unit is the longer side, so a 128x72 sprite is one world unit wide and 0.5625
    /// tall; DontUnloadUnusedAsset keeps the cached sprites alive through
    /// Resources.UnloadUnusedAssets.
    /// </summary>
    private static Sprite Make(Color[] px, int w, int h, Vector2 pivot)
    {
        var t = new Texture2D(w, h, TextureFormat.RGBA32, false);
        t.SetPixels(px);
        t.Apply();
        t.wrapMode = TextureWrapMode.Clamp;
        t.filterMode = FilterMode.Bilinear;
        t.hideFlags = HideFlags.DontUnloadUnusedAsset;
        var s = Sprite.Create(t, new Rect(0, 0, w, h), pivot, Mathf.Max(w, h));
        s.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return s;
    }

    /// <summary>
    /// Hermite smoothstep: with a=0, b=1, x=0.5, t is 0.5 and the result is 0.25*(3-1)=0.5.
    /// </summary>
    internal static float Smooth(float a, float b, float x)
    {
        var t = Mathf.Clamp01((x - a) / (b - a));
        return t * t * (3f - 2f * t);
    }

    internal static Sprite Shape(int w, int h, Sdf sdf, Fill fill, float edge, Vector2 pivot)
    {
        var px = new Color[w * h];
        // One pixel spans 2/max(w,h) normalized units, so aa is three quarters of a pixel; for 48
        // pixels it is 0.03125.
        float aa = 1.5f / Mathf.Max(w, h);
        for (int j = 0; j < h; j++)
            for (int i = 0; i < w; i++)
            {
                // u and v are scaled separately, so on a non-square texture a circle comes out as
                // an ellipse.
                float u = ((i + 0.5f) / w) * 2f - 1f, v = ((j + 0.5f) / h) * 2f - 1f;
                float d = sdf(u, v);
                if (d > aa) { px[j * w + i] = Color.clear; continue; }
                // Coverage fades from 1 at d=-aa to 0 at d=aa, antialiasing the outer edge.
                float alpha = 1f - Smooth(-aa, aa, d);
                var col = d > -edge ? Ink : fill(u, v, d);
                // Blends fill into Ink over one aa width just inside the outline so its inner edge
                // is also smooth; for Sucker that is d from about -0.171 to -0.14.
                if (d > -edge - aa && d <= -edge)
                    col = Color.Lerp(fill(u, v, d), Ink, Smooth(-edge - aa, -edge, d));
                // Multiplied rather than set, so any alpha the fill color carries is kept.
                col.a *= alpha;
                px[j * w + i] = col;
            }
        return Make(px, w, h, pivot);
    }

    internal static float Circle(float u, float v, float r) => Mathf.Sqrt(u * u + v * v) - r;

    public static Sprite Sucker
    {
        get
        {
            // Unity's bool conversion is false for null or destroyed objects, so a destroyed
            // sprite is rebuilt.
            if (sucker) return sucker;
            return sucker = Shape(48, 48, (u, v) => Circle(u, v, 0.92f), (u, v, d) =>
            {
                float r = Mathf.Sqrt(u * u + v * v);
                var flesh = new Color(0.93f, 0.8f, 0.78f);
                var hole = new Color(0.45f, 0.22f, 0.3f);
                if (r < 0.38f) return Color.Lerp(hole, new Color(0.3f, 0.1f, 0.18f), 1f - r / 0.38f);
                return Color.Lerp(flesh, new Color(0.75f, 0.55f, 0.58f), Mathf.Clamp01((r - 0.38f) / 0.5f) * 0.6f);
            }, 0.14f, new Vector2(0.5f, 0.5f));
        }
    }

    public static Sprite Mouth
    {
        get
        {
            if (mouth) return mouth;
            // Squared radius rather than a true distance; near the boundary d changes about 1.92
            // times faster, so the 0.09 outline is thinner than it looks.
            return mouth = Shape(128, 72, (u, v) => u * u + v * v - 0.92f, (u, v, d) =>
            {
                var inside = Color.Lerp(new Color(0.42f, 0.06f, 0.12f), new Color(0.12f, 0.02f, 0.05f),
                    Smooth(-0.9f, 0f, d) * 0.9f + 0.1f);
                // A pink elliptical patch centered at (0, -0.7) overrides the dark interior.
                float g = u * u * 1.4f + (v + 0.7f) * (v + 0.7f) * 2.2f;
                return g < 0.35f ? Color.Lerp(new Color(0.95f, 0.45f, 0.5f), new Color(0.75f, 0.3f, 0.35f), g / 0.35f) : inside;
            }, 0.09f, new Vector2(0.5f, 0.5f));
        }
    }

    public static Sprite Tooth
    {
        get
        {
            if (tooth) return tooth;
            return tooth = Shape(32, 48, (u, v) =>
            {
                float w = 1f - v;
                // A wedge whose half-width 0.5*(1-v) shrinks to zero at v=1, capped at |v|<=0.95;
                // the bottom pivot makes it grow up from its base.
                return Mathf.Max(Mathf.Abs(u) - w * 0.5f, Mathf.Abs(v) - 0.95f);
            }, (u, v, d) => Color.Lerp(new Color(1f, 0.98f, 0.85f), new Color(0.82f, 0.78f, 0.55f), (1f - v) * 0.4f),
            0.16f, new Vector2(0.5f, 0.02f));
        }
    }

    public static Sprite Egg
    {
        get
        {
            if (egg) return egg;
            return egg = Shape(64, 80, (u, v) =>
            {
                // The horizontal radius 0.82-0.12v narrows the top: about 0.93 at v=-0.95 and 0.71
                // at v=0.95.
                float r = Mathf.Sqrt(u * u / Mathf.Pow(0.82f - 0.12f * v, 2f) + v * v);
                return r - 0.95f;
            }, (u, v, d) =>
            {
                float n = Mathf.Sin(u * 11f + 1.3f) * Mathf.Sin(v * 9f + 0.4f) + Mathf.Sin(u * 5f - v * 7f);
                var pod = Color.Lerp(new Color(0.85f, 1f, 0.62f), new Color(0.55f, 0.8f, 0.3f), Smooth(-0.6f, 0.9f, u - v));
                if (n > 1.1f) pod = Color.Lerp(pod, new Color(0.25f, 0.45f, 0.1f), 0.75f);
                // White highlight of radius about 0.14 at (-0.3, 0.45).
                if ((u + 0.3f) * (u + 0.3f) + (v - 0.45f) * (v - 0.45f) < 0.02f) pod = Color.white;
                return pod;
            }, 0.1f, new Vector2(0.5f, 0.5f));
        }
    }

    public static Sprite Shell
    {
        get
        {
            if (shell) return shell;
            return shell = Shape(48, 48, (u, v) =>
            {
                float bowl = Circle(u, v, 0.9f);
                // Non-positive where v >= 0.25|sin(9u)|-0.1, so the max keeps only the disc above
                // a scalloped line.
                float slice = -v + 0.25f * Mathf.Abs(Mathf.Sin(u * 9f)) - 0.1f;
                return Mathf.Max(bowl, slice);
            }, (u, v, d) => new Color(0.8f, 0.96f, 0.6f),
            0.14f, new Vector2(0.5f, 0.5f));
        }
    }

    public static Sprite Critter
    {
        get
        {
            if (critter) return critter;
            return critter = Shape(80, 80, (u, v) =>
            {
                // Ellipse value scaled by 0.6 below and unioned by min with two leg boxes at
                // u=±0.45, v=-0.8, half-size 0.1 by 0.15.
                float body = Mathf.Sqrt(u * u / 0.8f + (v + 0.1f) * (v + 0.1f) / 0.55f) - 1f;
                // two legs hang off the bottom
                float legs = 10f;
                for (int k = -1; k <= 1; k += 2)
                    legs = Mathf.Min(legs, Mathf.Max(Mathf.Abs(u - k * 0.45f) - 0.1f, Mathf.Abs(v + 0.8f) - 0.15f));
                return Mathf.Min(body * 0.6f, legs);
            }, (u, v, d) =>
            {
                var a = Color.Lerp(new Color(0.65f, 1f, 0.35f), new Color(0.3f, 0.65f, 0.12f), Smooth(-0.4f, 0.8f, -v + u * 0.3f));
                float pit = Circle(u + 0.1f, v - 0.2f, 0.22f);
                if (pit < 0f) a = Color.Lerp(new Color(0.95f, 1f, 0.7f), a, Smooth(-0.22f, 0f, pit));
                float eyes = Mathf.Min(Circle(u - 0.35f, v + 0.05f, 0.08f), Circle(u - 0.15f, v + 0.3f, 0.06f));
                if (eyes < 0f) a = Color.Lerp(a, new Color(0.15f, 0.35f, 0.05f), 0.7f);
                return a;
            }, 0.09f, new Vector2(0.5f, 0.5f));
        }
    }

    public static Sprite Cone
    {
        get
        {
            if (cone) return cone;
            // Same wedge as Tooth on a taller texture, shading from dark green at the base to pale
            // at the tip.
            return cone = Shape(40, 96, (u, v) => Mathf.Max(Mathf.Abs(u) - (1f - v) * 0.5f, Mathf.Abs(v) - 0.98f),
                (u, v, d) => Color.Lerp(new Color(0.3f, 0.55f, 0.15f), new Color(0.95f, 0.95f, 0.82f), Smooth(-0.3f, 0.7f, v)),
                0.12f, new Vector2(0.5f, 0.02f));
        }
    }

    public static Sprite Wing
    {
        get
        {
            if (wing) return wing;
            return wing = Shape(128, 96, (u, v) =>
            {
                // Top edge falls from 0.75 at the root to 0.2 at the tip; the bottom edge gets
                // three scallops from |sin| over 3π.
                float top = v - (0.75f - 0.55f * ((u + 1f) * 0.5f) * ((u + 1f) * 0.5f));
                float bottom = -v - 0.2f - 0.45f * Mathf.Abs(Mathf.Sin((u + 1f) * 0.5f * Mathf.PI * 3f)) + 0.35f * (u + 1f) * 0.5f;
                float mount = -u - 0.98f;
                float tip = u - 0.98f;
                return Mathf.Max(Mathf.Max(top, bottom), Mathf.Max(mount, tip)) * 0.8f;
            }, (u, v, d) =>
            {
                // Veins radiate from (-1, 0.6) by angle, drawn where |sin(5θ)| exceeds 0.97.
                float vein = Mathf.Abs(Mathf.Sin(Mathf.Atan2(v - 0.6f, u + 1f) * 5f));
                var a = Color.Lerp(new Color(0.5f, 0.75f, 0.3f), new Color(0.32f, 0.5f, 0.18f), Smooth(-0.5f, 0.6f, -v));
                return vein > 0.97f ? new Color(0.2f, 0.32f, 0.1f) : a;
            }, 0.06f, new Vector2(0.02f, 0.8f));
        }
    }

    // Builds every sprite up front.
    public static void Warmup()
    {
        _ = Sucker; _ = Mouth; _ = Tooth; _ = Egg; _ = Shell; _ = Critter; _ = Cone; _ = Wing;
    }
}
