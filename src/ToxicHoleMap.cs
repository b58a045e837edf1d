using BoplFixedMath;
using MiraVia.Abilities.FreezeRay;
using UnityEngine;

namespace MiraVia.Abilities.CancerBeam;

/// <summary>
/// Paints the acid-eaten tunnels of one platform onto a texture drawn just above the platform's own
/// sprites. The interior of a hole is dark substrate that brightens toward the wall, and a rim of burn
/// fades out around it. Changed areas are marked dirty and repainted in row chunks under a per-frame
/// texel budget.
/// </summary>
internal sealed class ToxicHoleMap : MonoBehaviour
{
    /// <summary>
    /// Hole map resolution before scaling; multiplied by the platform's larger absolute scale so
    /// texels stay roughly square in world space.
    /// </summary>
    private const float TexelsPerUnit = 10f;
    /// <summary>
    /// Upper bound on either texture side; a larger platform lowers the texels per unit instead of
    /// growing the texture.
    /// </summary>
    private const int MaxSize = 512;
    /// <summary>
    /// Width in world units of the burn rim outside a hole; texels farther out than this stay
    /// transparent.
    /// </summary>
    private const float BurnWidth = 0.55f;
    // Texels repainted per frame; the rows per frame follow from the dirty rect's width.
    private const int PixelBudget = 2500;

    /// <summary>
    /// One map per platform. Entries whose component was destroyed are treated as absent by For and
    /// Find.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<StickyRoundedRectangle, ToxicHoleMap> all =
        new();

    private readonly System.Collections.Generic.List<ToxicTunnels.Tunnel> tunnels = new();

    private StickyRoundedRectangle platform;
    private SpriteRenderer platformRen;
    private SpriteRenderer overlay;
    private Texture2D tex;
    private Sprite sprite;
    private Color32[] px;
    private int w, h;
    private float ppu;
    private Vector2 bmin;
    private Vector3 builtScale;
    private RectInt dirty, pending;
    private bool anyDirty, working;
    private int row;
    private float rebuildTimer;

    /// <summary>The layer this hole overlay is drawn on, for renderers that must stay above it.</summary>
    public int OverlayLayer => overlay != null ? overlay.sortingLayerID : 0;

    /// <summary>For diagnostics: the texel under a world point and how the overlay and the platform are sorted.</summary>
    internal string DebugAt(Vector2 world)
    {
        if (px == null) return "-";
        Vector2 lp = platform.transform.InverseTransformPoint(world);
        int sx = Mathf.FloorToInt((lp.x - bmin.x) * ppu), sy = Mathf.FloorToInt((lp.y - bmin.y) * ppu);
        string at = sx < 0 || sy < 0 || sx >= w || sy >= h ? "disarida" : px[sy * w + sx].ToString();
        return $"renk {at}, harita {w}x{h}, cizim {SortingLayer.IDToName(overlay.sortingLayerID)}" +
               $"/{overlay.sortingOrder} acik {overlay.enabled}, platform {SortingLayer.IDToName(platformRen.sortingLayerID)}" +
               $"/{platformRen.sortingOrder} {platformRen.maskInteraction}";
    }
    public int OverlayOrder => overlay != null ? overlay.sortingOrder : 0;

    /// <summary>
    /// Returns the platform's existing map or builds one; null for a missing or destroyed platform,
    /// or when the platform has no sprite to size the map from.
    /// </summary>
    public static ToxicHoleMap For(StickyRoundedRectangle platform)
    {
        if (platform == null || platform.IsDestroyed) return null;
        if (all.TryGetValue(platform, out ToxicHoleMap m) && m != null) return m;

        GameObject go = new GameObject("MitarelMod_ToxicHoles");
        go.transform.SetParent(platform.transform, false);
        m = go.AddComponent<ToxicHoleMap>();
        m.platform = platform;
        // A failed setup leaves no half-built object behind and nothing in the registry.
        if (!m.Setup()) { Destroy(go); return null; }
        all[platform] = m;
        return m;
    }

    public static ToxicHoleMap Find(StickyRoundedRectangle platform)
        => platform != null && all.TryGetValue(platform, out ToxicHoleMap m) && m != null ? m : null;

    public void Add(ToxicTunnels.Tunnel t)
    {
        // Adding the same tunnel twice keeps one entry but still marks its area dirty.
        if (!tunnels.Contains(t)) tunnels.Add(t);
        MarkDirty(t);
    }

    // Marks the tunnel's current area for repainting.
    public void Touch(ToxicTunnels.Tunnel t)
    {
        // Unity's overloaded null check: callers may hold a reference to a map whose object was
        // destroyed.
        if (this != null) MarkDirty(t);
    }

    // A removed tunnel's area is repainted without it.
    public void Remove(ToxicTunnels.Tunnel t)
    {
        if (this == null) return;
        // Marked before removal so the area the tunnel covered is repainted clear.
        MarkDirty(t);
        tunnels.Remove(t);
    }

    private bool Setup()
    {
        platformRen = platform.GetComponent<SpriteRenderer>();
        if (platformRen == null || platformRen.sprite == null) return false;

        Bounds b = platformRen.sprite.bounds;
        Vector3 s = platform.transform.lossyScale;
        // Floor of 0.001 keeps ppu positive for a zero or near-zero scale.
        float es = Mathf.Max(0.001f, Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y)));
        ppu = TexelsPerUnit * es;
        // Example: a sprite 80 units wide at 10 texels per unit would need 800 texels, so ppu
        // drops to 512 / 80 = 6.4.
        if (b.size.x * ppu > MaxSize || b.size.y * ppu > MaxSize) ppu = MaxSize / Mathf.Max(b.size.x, b.size.y);

        // At least 8 texels per side, so a tiny sprite still gets a usable texture.
        w = Mathf.Max(8, Mathf.CeilToInt(b.size.x * ppu));
        h = Mathf.Max(8, Mathf.CeilToInt(b.size.y * ppu));
        bmin = b.min;
        builtScale = s;
        px = new Color32[w * h];

        tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Bilinear;
        // The fresh array is all zero, so the overlay starts fully transparent.
        tex.SetPixels32(px);
        tex.Apply();

        // Pivot placed so that local = bmin + (sx, sy) / ppu exactly.
        Vector2 pivot = new Vector2(-bmin.x * ppu / w, -bmin.y * ppu / h);
        sprite = Sprite.Create(tex, new Rect(0f, 0f, w, h), pivot, ppu, 0, SpriteMeshType.FullRect);

        int layer = platformRen.sortingLayerID;
        int order = platformRen.sortingOrder;
        // Finds the highest order among the platform's own renderers on its layer, skipping this
        // mod's objects so the overlay never stacks on itself.
        foreach (var r in platform.GetComponentsInChildren<SpriteRenderer>())
            if (r != null && r.sortingLayerID == layer && !r.name.StartsWith("MitarelMod_"))
                order = Mathf.Max(order, r.sortingOrder);

        GameObject og = new GameObject("MitarelMod_ToxicHoleMelt");
        og.transform.SetParent(transform, false);
        overlay = og.AddComponent<SpriteRenderer>();
        overlay.sprite = sprite;
        overlay.sharedMaterial = IceArt.DefaultSpriteMaterial;
        overlay.sortingLayerID = layer;
        // One above the highest platform sprite, so the holes draw over it.
        overlay.sortingOrder = order + 1;
        // Follows the platform's own sprite mask.
        overlay.maskInteraction = platformRen.maskInteraction;
        return true;
    }

    private void MarkDirty(ToxicTunnels.Tunnel t)
    {
        if (t == null || t.Platform == null || t.Platform.IsDestroyed || px == null) return;
        // Padded so the segment's overshoot and the burn rim are covered.
        Vector2 e = t.Entry, d = t.Dir;
        // The rect is grown by the radius, the burn width and a further 0.8 units of margin.
        float len = (float)t.Drilled, rad = (float)t.Radius + BurnWidth + 0.8f;
        // Reaches 0.6 units behind the entry and 0.6 past the drilled depth, which covers the 0.3
        // and 0.6 overshoot used in Rebuild.
        Vector2 start = e - d * 0.6f, end = e + d * (len + 0.6f);
        Vector2 a = Vector2.Min(start, end) - Vector2.one * rad, b = Vector2.Max(start, end) + Vector2.one * rad;
        int x0 = int.MaxValue, y0 = int.MaxValue, x1 = int.MinValue, y1 = int.MinValue;
        Transform tr = platform.transform;
        // All four corners are projected because the platform may be rotated, so a world box maps
        // to a tilted local area.
        foreach (Vector2 c in new[] { a, new Vector2(a.x, b.y), b, new Vector2(b.x, a.y) })
        {
            Vector2 l = tr.InverseTransformPoint(c);
            int sx = Mathf.FloorToInt((l.x - bmin.x) * ppu), sy = Mathf.FloorToInt((l.y - bmin.y) * ppu);
            x0 = Mathf.Min(x0, sx); y0 = Mathf.Min(y0, sy);
            x1 = Mathf.Max(x1, sx + 1); y1 = Mathf.Max(y1, sy + 1);
        }
        x0 = Mathf.Clamp(x0, 0, w); y0 = Mathf.Clamp(y0, 0, h);
        x1 = Mathf.Clamp(x1, 0, w); y1 = Mathf.Clamp(y1, 0, h);
        // Areas entirely off the texture are ignored.
        if (x1 <= x0 || y1 <= y0) return;
        // The first dirty area is taken as is; later ones widen the rect to the union, so one
        // repaint covers everything marked.
        if (!anyDirty) { dirty = new RectInt(x0, y0, x1 - x0, y1 - y0); anyDirty = true; return; }
        int nx0 = Mathf.Min(dirty.xMin, x0), ny0 = Mathf.Min(dirty.yMin, y0);
        int nx1 = Mathf.Max(dirty.xMax, x1), ny1 = Mathf.Max(dirty.yMax, y1);
        dirty = new RectInt(nx0, ny0, nx1 - nx0, ny1 - ny0);
    }

    private void LateUpdate()
    {
        if (platform == null || platform.IsDestroyed) { Destroy(gameObject); return; }
        if (px == null) return;

        // A rescaled platform gets a full repaint.
        Vector3 s = platform.transform.lossyScale;
        // Relative check: a squared change above 0.0004 of the squared scale, about 2% in length,
        // triggers the repaint.
        if ((s - builtScale).sqrMagnitude > 0.0004f * builtScale.sqrMagnitude)
        {
            builtScale = s;
            dirty = new RectInt(0, 0, w, h);
            anyDirty = true;
        }

        rebuildTimer -= Time.deltaTime;
        // A new pass starts only after the previous one finishes, at most every 0.05 s; marks made
        // meanwhile collect in dirty for the next pass.
        if (!working && anyDirty && rebuildTimer <= 0f)
        {
            rebuildTimer = 0.05f;
            anyDirty = false;
            pending = dirty;
            row = pending.yMin;
            working = true;
        }
        if (working)
        {
            // Example: a 500-texel wide rect gives 2500 / 500 = 5 rows per frame; a rect wider
            // than the budget still gets one row.
            int rows = Mathf.Max(1, PixelBudget / Mathf.Max(1, pending.width));
            int to = Mathf.Min(pending.yMax, row + rows);
            Rebuild(new RectInt(pending.xMin, row, pending.width, to - row));
            row = to;
            if (row >= pending.yMax) working = false;
        }

        // The map removes itself once no tunnels are left and the final clearing repaint is done.
        if (tunnels.Count == 0 && !anyDirty && !working)
        {
            all.Remove(platform);
            Destroy(gameObject);
        }
    }

    /// <summary>
    /// Signed distance from p to a rounded rectangle centred at c with unit axes rn and un,
    /// half-extents ex and ey, and corner radius rad; it is negative inside.
    /// </summary>
    private static float SdRoundedRect(Vector2 p, Vector2 c, Vector2 rn, Vector2 un, float ex, float ey, float rad)
    {
        Vector2 d = p - c;
        float qx = Mathf.Abs(Vector2.Dot(d, rn)) - ex, qy = Mathf.Abs(Vector2.Dot(d, un)) - ey;
        return new Vector2(Mathf.Max(qx, 0f), Mathf.Max(qy, 0f)).magnitude + Mathf.Min(Mathf.Max(qx, qy), 0f) - rad;
    }

    /// <summary>
    /// Distance from p to the segment from a to a + ab, where invL2 is 1 / |ab|²; a zero invL2
    /// collapses the segment to point a.
    /// </summary>
    private static float DistSeg(Vector2 p, Vector2 a, Vector2 ab, float invL2)
    {
        float t = Mathf.Clamp01((((p.x - a.x) * ab.x) + ((p.y - a.y) * ab.y)) * invL2);
        float dx = p.x - (a.x + ab.x * t), dy = p.y - (a.y + ab.y * t);
        return Mathf.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>Deterministic per-texel value in [0, 1], so a repaint of the rim glows the same way.</summary>
    private static float Hash(int x, int y)
    {
        unchecked
        {
            // unchecked lets the multiplications wrap instead of throwing, so every texel gets a
            // fixed value.
            int h = x * 374761393 + y * 668265263;
            h = (h ^ (h >> 13)) * 1274126177;
            return ((h ^ (h >> 16)) & 0xFFFF) / 65535f;
        }
    }

    private void Rebuild(RectInt r)
    {
        if (r.width <= 0 || r.height <= 0) return;

        // Texel centres in world space: an origin plus one step along each texture axis.
        Matrix4x4 l2w = platform.transform.localToWorldMatrix;
        // Example: with ppu 10 the first texel centre lies 0.05 units inside bmin on each axis.
        Vector2 origin = l2w.MultiplyPoint3x4(new Vector3(bmin.x + 0.5f / ppu, bmin.y + 0.5f / ppu, 0f));
        Vector2 axisX = (Vector2)l2w.MultiplyVector(new Vector3(1f / ppu, 0f, 0f));
        Vector2 axisY = (Vector2)l2w.MultiplyVector(new Vector3(0f, 1f / ppu, 0f));
        // When box is true, texels outside the platform's rounded shape are cleared so the burn
        // never spills past the edge.
        bool box = ToxicTunnels.Shape(platform, out Vector2 center, out Vector2 right, out Vector2 up,
                                      out float ex, out float ey, out float corner);

        // Each live tunnel as a segment: its start, its vector, the inverse of its squared length and its radius.
        int n = tunnels.Count;
        var segStart = new Vector2[n];
        var segVec = new Vector2[n];
        var segInvLenSq = new float[n];
        var radius = new float[n];
        for (int ti = 0; ti < n; ti++)
        {
            ToxicTunnels.Tunnel t = tunnels[ti];
            // A radius of -1 marks a dead or undrilled tunnel, which the texel loop skips.
            if (!t.Alive || t.Drilled <= Fix.Zero) { radius[ti] = -1f; continue; }
            Vector2 d = t.Dir;
            // The segment start, set 0.3 units before the entry.
            segStart[ti] = t.Entry - d * 0.3f;
            // The segment vector; it runs 0.3 past the depth while drilling and 0.6 once finished.
            segVec[ti] = d * ((float)t.Drilled + (t.Drilling ? 0.3f : 0.6f));
            float pq = segVec[ti].sqrMagnitude;
            segInvLenSq[ti] = pq > 1e-6f ? 1f / pq : 0f;
            radius[ti] = (float)t.Radius;
        }

        Color amb = new Color(0.04f, 0.08f, 0.03f, 1f);
        Color rim = new Color(0.55f, 1f, 0.25f, 1f);
        Color dep = new Color(0.12f, 0.16f, 0.06f, 1f);

        for (int y = r.yMin; y < r.yMax; y++)
        {
            Vector2 base0 = origin + axisY * y;
            for (int x = r.xMin; x < r.xMax; x++)
            {
                Vector2 p = base0 + axisX * x;
                int idx = y * w + x;

                // Nearest hole wins, as the map is their union and not a sum.
                float d = float.MaxValue, edge = 0f;
                for (int ti = 0; ti < n; ti++)
                {
                    if (radius[ti] < 0f) continue;
                    float s = DistSeg(p, segStart[ti], segVec[ti], segInvLenSq[ti]);
                    float sd = s - radius[ti];
                    // edge is 1 on the tunnel axis and 0 at the wall.
                    if (sd < d) { d = sd; edge = 1f - Mathf.Clamp01(s / Mathf.Max(0.01f, radius[ti])); }
                }

                if (d >= BurnWidth || (box && SdRoundedRect(p, center, right, up, ex, ey, corner) > 0f))
                { px[idx] = default; continue; }

                float noise = Hash(x, y);
                Color c;
                if (d < 0f)
                {
                    // Inside the hole: dark substrate, brighter toward the wall.
                    c = Color.Lerp(rim, amb, Mathf.Clamp01(edge * 1.6f));
                    c = Color.Lerp(c, amb, 0.15f * noise);   // per-texel speckle
                    c.a = 0.92f;
                }
                else
                {
                    // The rim: the burn, fading into a deposit so the boundary stays readable.
                    float f = d / BurnWidth;
                    // The 1.8 factor means the rim reaches the full deposit colour by about 55% of
                    // the burn width.
                    c = Color.Lerp(rim, dep, Mathf.Clamp01(f * 1.8f));
                    c.a = Mathf.Clamp01((1f - f) * (0.85f + 0.15f * noise));
                }
                px[idx] = c;
            }
        }
        // The whole array is uploaded even when only a few rows changed.
        tex.SetPixels32(px);
        tex.Apply(false);
    }

    private void OnDestroy()
    {
        // Clears the registry entry only when it still points at this instance, so a newer map for
        // the same platform is left alone.
        if (platform != null && all.TryGetValue(platform, out ToxicHoleMap m) && m == this) all.Remove(platform);
        // The sprite and texture were made at runtime, so they are destroyed here explicitly.
        Destroy(sprite);
        Destroy(tex);
    }
}
