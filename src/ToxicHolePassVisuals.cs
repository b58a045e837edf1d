using BoplFixedMath;
using UnityEngine;

namespace MiraVia.Abilities.CancerBeam;

/// <summary>
/// Projectiles and items inside an acid hole are drawn above that hole's overlay while they are in it,
/// and their sorting is put back once they leave. Runs in LateUpdate, after the transforms have moved
/// and before the renderers draw.
/// </summary>
internal sealed class ToxicHolePassVisuals : MonoBehaviour
{
    private static ToxicHolePassVisuals instance;

    private readonly System.Collections.Generic.Dictionary<SpriteRenderer, Saved> raised = new();
    private readonly System.Collections.Generic.HashSet<SpriteRenderer> seen = new();
    private readonly System.Collections.Generic.List<SpriteRenderer> drop = new();
    /// <summary>
    /// -2 marks layer ids not yet looked up; NameToLayer returns -1 for an unknown name, so -2
    /// cannot come from it.
    /// </summary>
    private int projectile = -2, item;

    // Count of renderers raised so far, for diagnostics.
    internal static int RaisedTotal;

    private struct Saved { public int Layer, Order; }

    public static void Ensure()
    {
        if (instance != null) return;
        instance = new GameObject("MitarelMod_ToxicHolePass").AddComponent<ToxicHolePassVisuals>();
    }

    private static long SortKey(int layerId, int order)
        => SortingLayer.GetLayerValueFromID(layerId) * 100000L + order;

    private void LateUpdate()
    {
        // With no hole open, anything still raised is put back and nothing else is done.
        if (!ToxicTunnels.AnyThrough)
        {
            // Restore removes entries from raised, so the keys are copied into drop first instead
            // of changing the dictionary while iterating it.
            if (raised.Count > 0) { drop.Clear(); drop.AddRange(raised.Keys); foreach (var k in drop) Restore(k); }
            return;
        }

        var dp = DetPhysics.Get();
        if (dp == null) return;
        if (projectile == -2)
        {
            projectile = LayerMask.NameToLayer("Projectile");
            item = LayerMask.NameToLayer("item");
        }

        seen.Clear();
        var bx = dp.boxes;
        for (int i = 0; i < bx.Length; i++)
        {
            int lay = bx.colliders[i].layer;
            if (lay != projectile && lay != item) continue;
            Check(bx.colliders[i].center, bx.physicsParents[i].fixTrans);
        }
        var ci = dp.circles;
        for (int i = 0; i < ci.Length; i++)
        {
            int lay = ci.colliders[i].layer;
            if (lay != projectile && lay != item) continue;
            Check(ci.colliders[i].center, ci.physicsParents[i].fixTrans);
        }

        // Anything raised but not seen in a hole this frame is put back.
        drop.Clear();
        foreach (var kv in raised) if (!seen.Contains(kv.Key)) drop.Add(kv.Key);
        foreach (var k in drop) Restore(k);
    }

    private void Check(Vec2 center, FixTransform ft)
    {
        if (ft == null || ft.IsDestroyed) return;
        var t = ToxicTunnels.ThroughHoleAt(null, center);
        if (t == null) return;
        var map = ToxicHoleMap.Find(t.Platform);
        if (map == null) return;

        // Only renderers sorted at or below the overlay are raised.
        long here = SortKey(map.OverlayLayer, map.OverlayOrder);
        foreach (var r in ft.GetComponentsInChildren<SpriteRenderer>())
        {
            if (r == null) continue;
            // Recorded even when not raised, so a renderer raised earlier stays raised while it is
            // still inside a hole.
            seen.Add(r);
            // Saved values are taken once only, so restoring returns the sorting the renderer had
            // before it entered.
            if (raised.ContainsKey(r)) continue;
            if (SortKey(r.sortingLayerID, r.sortingOrder) > here) continue;   // already above it
            raised[r] = new Saved { Layer = r.sortingLayerID, Order = r.sortingOrder };
            r.sortingLayerID = map.OverlayLayer;
            // Two above the overlay, so it also clears anything sorted at overlay + 1.
            r.sortingOrder = map.OverlayOrder + 2;
            RaisedTotal++;
        }
    }

    private void Restore(SpriteRenderer r)
    {
        // A destroyed renderer is skipped, but its entry is still removed.
        if (raised.TryGetValue(r, out Saved s) && r != null)
        {
            r.sortingLayerID = s.Layer;
            r.sortingOrder = s.Order;
        }
        raised.Remove(r);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}
