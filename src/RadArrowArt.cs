using UnityEngine;
using MiraVia.Abilities.FreezeRay;

namespace MiraVia.Abilities.CancerBeam
{
    // the radioactive arrow brick: a green arrowhead, small glowing green crystal tumors,
    // a green shaft with glowing seams, and a fletching pair at the tail
    // - C# SDF-to-Texture2D like the rest
    internal static class RadArrowArt
    {
        /// <summary>
        /// The texture is 72x288 pixels, a 1:4 ratio matching Aspect, so x is in the same units as
        /// y.
        /// </summary>
        private const int W = 72, H = 288;
        private const float Aspect = 0.25f;
        private static readonly Color Ink = new(0.04f, 0.08f, 0.03f);
        private static readonly Vector3[] Tumors =
        {
            new(0.06f, -0.27f, 0.055f), new(-0.062f, 0.02f, 0.05f), new(0.055f, 0.32f, 0.042f), new(-0.055f, -0.52f, 0.042f),
        };

        // -- body: green arrowhead, glowing green tumors, green shaft with a bright centre line --

        private static float Box(float x, float y, float hx, float y0, float y1)
        {
            float dx = Mathf.Abs(x) - hx;
            // Box is a signed distance, negative inside; an x half-width and a y span from y0 to
            // y1.
            float dy = Mathf.Max(y0 - y, y - y1);
            return Mathf.Max(dx, dy);
        }

        private static float Tri(float x, float y, Vector2 a, Vector2 b, Vector2 c)
        {
            // same inside convention for either winding: make (a,b,c) counter-clockwise (positive shoelace area)
            if ((b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x) < 0f) (b, c) = (c, b);
            // Each Edge is positive on the outer side of a counter-clockwise edge, so the largest
            // of the three is at or below zero only inside the triangle.
            float d1 = Edge(x, y, a, b), d2 = Edge(x, y, b, c), d3 = Edge(x, y, c, a);
            return Mathf.Max(d1, Mathf.Max(d2, d3));
        }

        private static float Edge(float x, float y, Vector2 a, Vector2 b)
        {
            var n = (b - a).normalized;
            // The normal (n.y, -n.x) points right of a->b, which is outward for a
            // counter-clockwise triangle.
            var normal = new Vector2(n.y, -n.x);
            return (x - a.x) * normal.x + (y - a.y) * normal.y;
        }

        private static float Head(float x, float y)
        {
            // a slim diamond point plus two barbs flaring down beside the shaft, the tip edge rippled
            float flare = Mathf.Max(Mathf.Max(Edge(x, y, new Vector2(0f, 0.985f), new Vector2(-0.19f, 0.7f)), Edge(x, y, new Vector2(-0.19f, 0.7f), new Vector2(0f, 0.55f))), Mathf.Max(Edge(x, y, new Vector2(0f, 0.55f), new Vector2(0.19f, 0.7f)), Edge(x, y, new Vector2(0.19f, 0.7f), new Vector2(0f, 0.985f))));
            float rightH = Tri(x, y, new Vector2(0.17f, 0.7f), new Vector2(0.08f, 0.66f), new Vector2(0.235f, 0.5f));
            float leftH = Tri(x, y, new Vector2(-0.17f, 0.7f), new Vector2(-0.235f, 0.5f), new Vector2(-0.08f, 0.66f));
            float d = Mathf.Min(flare, Mathf.Min(rightH, leftH));
            // The ripple is clamped to zero at and below y = 0.7 and reaches full strength by 0.8,
            // so only the tip edge wavers.
            return d + 0.005f * Mathf.Sin(y * 75f) * Mathf.Clamp01((y - 0.7f) * 10f);
        }

        private static float Shaft(float x, float y) => Box(x, y, 0.045f, -0.84f, 0.62f);

        private static float TumorD(float x, float y, out int index)
        {
            // 10 starts far outside every tumor; index stays -1 only if the tumor list is empty.
            float d = 10f; index = -1;
            for (int i = 0; i < Tumors.Length; i++)
            {
                float td = SickArt.Circle(x - Tumors[i].x, y - Tumors[i].y, Tumors[i].z);
                if (td < d) { (d, index) = (td, i); }
            }
            return d;
        }

        private static Sprite body;
        public static Sprite Body => body != null ? body : body = SickArt.Shape(W, H,
            (u, v) =>
            {
                // u is stretched by Aspect to the same units as v, so shapes defined in y units
                // keep their proportions.
                float x = u * Aspect, y = v;
                return Mathf.Min(Mathf.Min(Head(x, y), Shaft(x, y)), TumorD(x, y, out _));
            },
            (u, v, _) =>
            {
                float x = u * Aspect, y = v;
                // The colour checks run in order head, tumor, shaft, so a tumor overlapping the
                // head takes the head colour.
                if (Head(x, y) <= 0f)
                {
                    float rim = Mathf.Clamp01(1f + Head(x, y) * 9f);
                    var c = Color.Lerp(new Color(0.9f, 1f, 0.62f, 1f), new Color(0.22f, 0.7f, 0.08f, 1f), rim);
                    // a bright centre line up the tip
                    if (Mathf.Abs(x) < 0.012f && y > 0.58f) c = Color.Lerp(c, Color.white, 0.6f);
                    // darken the right flank
                    if (x > 0.010f) c *= 0.82f;
                    c.a = 1f;
                    return c;
                }
                // When this branch runs, ti is a valid index, since a distance of 0 or less can
                // only come from a real tumor.
                if (TumorD(x, y, out int ti) <= 0f)
                {
                    // glowing green crystal tumor - bright toward its upper-left
                    var tz = Tumors[ti];
                    float r = Mathf.Sqrt((x - tz.x) * (x - tz.x) + (y - tz.y) * (y - tz.y)) / tz.z;
                    var gc = Color.Lerp(new Color(0.7f, 1f, 0.35f, 1f), new Color(0.3f, 0.62f, 0.1f, 1f), SickArt.Smooth(0.2f, 1f, r));
                    if (SickArt.Circle(x - tz.x + tz.z * 0.3f, y - tz.y - tz.z * 0.3f, tz.z * 0.28f) < 0f) gc = Color.Lerp(gc, Color.white, 0.7f);
                    return gc;
                }
                // green shaft: lit toward the left, with a bright centre line
                var c2 = Color.Lerp(new Color(0.25f, 0.55f, 0.12f, 1f), new Color(0.1f, 0.25f, 0.06f, 1f), (x + 0.045f) / 0.09f);
                if (Mathf.Abs(x) < 0.018f)
                    c2 = Color.Lerp(new Color(0.55f, 1f, 0.3f, 1f), new Color(0.9f, 1f, 0.65f, 1f), 1f - Mathf.Abs(x) / 0.018f);
                // glowing seams at regular steps below the head
                float seam = Mathf.Repeat(y + 0.84f, 0.24f);
                if (seam < 0.035f && y < 0.5f) c2 = new Color(0.75f, 1f, 0.45f, 1f);
                return c2;
            },
            0.016f, new Vector2(0.5f, 0.5f));

        private static float Vane(float x, float y, float side)
        {
            // one vane: a swept blade off the side of the shaft with two notches cut from its edge
            float fx = x * side;
            float outer = Tri(fx, y, new Vector2(0.035f, -0.58f), new Vector2(0.22f, -0.8f), new Vector2(0.035f, -0.86f));
            float inner = Tri(fx, y, new Vector2(0.035f, -0.86f), new Vector2(0.22f, -0.8f), new Vector2(0.20f, -0.99f));
            float d = Mathf.Min(outer, inner);
            // Subtracting a circle (the maximum with its negative) cuts a notch out of the vane
            // edge.
            d = Mathf.Max(d, -SickArt.Circle(fx - 0.215f, y + 0.86f, 0.03f));
            d = Mathf.Max(d, -SickArt.Circle(fx - 0.17f, y + 0.95f, 0.022f));
            return d;
        }
        private static Sprite fletch;
        public static Sprite Fletch => fletch != null ? fletch : fletch = SickArt.Shape(W, H,
            (u, v) =>
            {
                float x = u * Aspect, y = v;
                return Mathf.Min(Vane(x, y, 1f), Vane(x, y, -1f));
            },
            (u, v, _) =>
            {
                float x = u * Aspect;
                var c = Color.Lerp(Color.white, new Color(0.62f, 0.62f, 0.62f, 1f), SickArt.Smooth(0.16f, 0.03f, Mathf.Abs(x)));
                if (Mathf.Repeat(v * 22f + Mathf.Abs(x) * 30f, 1f) < 0.12f) c *= 0.8f; // airflow stripes
                c.a = 1f;
                return c;
            },
            0.016f, new Vector2(0.5f, 0.5f));

        /// <summary>
        /// Touching both properties builds and caches the textures ahead of time, so the first
        /// arrow does not pay for them.
        /// </summary>
        public static void Warmup() { _ = Body; _ = Fletch; }
    }
}
