using System.Collections.Generic;
using MiraVia.Abilities.FreezeRay;
using UnityEngine;

namespace MiraVia.Abilities.CancerBeam
{
    /// <summary>A tentacle laid along a sampled path, built as TWO separate <see cref="Mesh"/>es: a
    /// flat dark outline and a gradient body.
    /// <para>WHY TWO MESHES, NOT ONE: the outline must sit BEHIND the body, so the body renderer
    /// sorts one order above it and the outline only shows as a rim.</para>
    /// <para>Both meshes are <c>MarkDynamic</c> and refilled with <c>SetVertices/SetColors/SetTriangles</c>
    /// on every rebuild.</para></summary>
    internal sealed class TentacleStrip
    {
        private readonly Mesh outline, body;
        private readonly MeshRenderer outlineRen, bodyRen;
        private const float OutlineWidth = 0.09f;   // rim width the outline adds on each side of the body

        public int Layer { get; }
        public int Order { get; }

        public TentacleStrip(Transform parent, int layer, int order)
        {
            Layer = layer;
            Order = order;
            outline = NewMesh(parent, "MitarelMod_TentacleOutline", layer, order, out outlineRen);
            // Body sorts ABOVE the outline.
            body = NewMesh(parent, "MitarelMod_TentacleBody", layer, order + 1, out bodyRen);
        }

        private static Mesh NewMesh(Transform parent, string name, int layer, int order, out MeshRenderer ren)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            MeshFilter mf = go.AddComponent<MeshFilter>();
            ren = go.AddComponent<MeshRenderer>();
            ren.sharedMaterial = IceArt.DefaultSpriteMaterial;
            ren.sortingLayerID = layer;
            ren.sortingOrder = order;
            Mesh m = new Mesh();
            m.MarkDynamic();
            mf.sharedMesh = m;
            return m;
        }

        private readonly List<Vector3> v = new List<Vector3>();
        private readonly List<Color> c = new List<Color>();
        private readonly List<int> tri = new List<int>();

        public void Hide() { outlineRen.enabled = false; bodyRen.enabled = false; }

        /// <summary>Ranged build: draws only <c>pos[from..to]</c> with <c>width[i]</c> metres across at
        /// each point. Two ribbons, back to front: a dark outline <see cref="OutlineWidth"/> wider than the
        /// body on each side, ending in a pointed cap when the range reaches the path's last point; then
        /// the body, three rows per point (top edge, a line just off the centre, belly edge) coloured by
        /// the palette's lerps along the whole path. A range of fewer than two points hides the strip.</summary>
        public void Build(Vector2[] pos, float[] width, int from, int to, StripPalette pal)
        {
            // Inclusive range: from=2, to=5 gives n=4 points; n below 2 leaves no segment to span,
            // so both renderers are disabled instead of keeping the previous shape.
            int n = to - from + 1;
            if (n < 2) { Hide(); return; }
            outlineRen.enabled = true;
            bodyRen.enabled = true;
            // N is the full path length, not the range length; the cap test and the colour
            // position both measure against the whole path.
            int N = pos.Length;
            // Outline: two vertices per point, the body's half width plus the rim.
            v.Clear(); c.Clear(); tri.Clear();
            Color rim = new Color(0.05f, 0.10f, 0.04f, 1f);
            for (int i = from; i <= to; i++)
            {
                Vector2 nrm = Normal(pos, i);
                float half = width[i] * 0.5f + OutlineWidth;
                v.Add(pos[i] + nrm * half);
                v.Add(pos[i] - nrm * half);
                c.Add(rim); c.Add(rim);
            }
            // Vertices are numbered from zero within the range, so segment i joins rows 2i..2i+1
            // to 2i+2..2i+3.
            for (int i = 0; i < n - 1; i++)
                Quad(i * 2, i * 2 + 1, i * 2 + 2, i * 2 + 3);
            // The cap is only added when the range ends on the path's final point; a range
            // stopping earlier ends square.
            if (to == N - 1)
            {
                // Pointed cap past the end of the path.
                Vector2 dir = (pos[to] - pos[to - 1]).normalized;
                int last = (n - 1) * 2;
                int tip = v.Count;
                // The tip sits half the width plus 0.117 past the last point, slightly beyond the
                // outline's own 0.09 rim, so it reaches past the body's end.
                v.Add(pos[to] + dir * (width[to] * 0.5f + 0.117f));
                c.Add(rim);
                tri.Add(last); tri.Add(tip); tri.Add(last + 1);
            }
            Apply(outline);
            // Body: top edge, near-centre line, belly edge per point.
            v.Clear(); c.Clear(); tri.Clear();
            for (int i = from; i <= to; i++)
            {
                // Colour position runs 0..1 over the whole path, so a partial range keeps the
                // colours it would have in the full strip.
                float along = (float)i / (float)(N - 1);
                Vector2 nrm = Normal(pos, i);
                float half = width[i] * 0.5f;
                Color top = Color.Lerp(pal.Top0, pal.Top1, along);
                Color mid = Color.Lerp(pal.Mid0, pal.Mid1, along);
                Color belly = Color.Lerp(pal.Belly0, pal.Belly1, along);
                v.Add(pos[i] + nrm * half);
                // The middle row sits at 0.15 of the half width toward the top edge, so the top
                // band is narrower than the belly band.
                v.Add(pos[i] + nrm * half * 0.15f);
                v.Add(pos[i] - nrm * half);
                c.Add(top); c.Add(mid); c.Add(belly);
            }
            for (int i = 0; i < n - 1; i++)
            {
                int row = i * 3;
                int next = row + 3;
                // Each point has three rows; the upper band joins rows 0-1 and the lower band rows
                // 1-2 to the next point's matching rows.
                Quad(row, row + 1, next, next + 1);
                Quad(row + 1, row + 2, next + 1, next + 2);
            }
            Apply(body);
        }

        /// <summary>Picks the pale or the tentacle palette for the ranged build.</summary>
        public void Build(Vector2[] pos, float[] width, int from, int to, bool pale)
        {
            Build(pos, width, from, to, pale ? StripPalette.Pale : StripPalette.Tentacle);
        }

        private static Vector2 Normal(Vector2[] pos, int i)
        {
            // End points use a one-sided difference; interior points use the central difference of
            // their neighbours.
            int i0 = Mathf.Max(0, i - 1), i1 = Mathf.Min(pos.Length - 1, i + 1);
            Vector2 t = pos[i1] - pos[i0];
            // Coincident neighbours would give a zero tangent; falling back to up keeps Normalize
            // from yielding NaN.
            if (t.sqrMagnitude < 1e-8f) t = Vector2.up;
            t.Normalize();
            // Rotates the tangent 90° counter-clockwise, so +normal is the left side of the
            // direction of travel.
            return new Vector2(-t.y, t.x);
        }

        private void Quad(int a, int b, int c2, int d)
        {
            // Both triangles share the a→c2 / b→d winding, so every quad faces the same way.
            tri.Add(a); tri.Add(c2); tri.Add(b);
            tri.Add(b); tri.Add(c2); tri.Add(d);
        }

        private void Apply(Mesh m)
        {
            // Clear first so SetVertices never runs against triangle indices from a larger
            // previous build.
            m.Clear();
            m.SetVertices(v);
            m.SetColors(c);
            // Bounds are recalculated explicitly afterwards, so SetTriangles skips its own
            // calculation.
            m.SetTriangles(tri, 0, false);
            m.RecalculateBounds();
        }
    }
}
