using BoplFixedMath;
using MiraVia.Abilities.FreezeRay;
using UnityEngine;

namespace MiraVia.Abilities.CancerBeam;

/// <summary>
/// One radiation zone as it looks: a ground puddle, a leak off a cannon,
/// the smoke that bubbles out of a rusted machine, or the black hole. Visual
/// only -- the damage belongs to RadZones.
/// </summary>
internal sealed class ZoneVisual : MonoBehaviour
{
    private RadZones.Zone z;
    private NebulaVisual nebula;
    private SpriteRenderer edge, fill, stain;
    private float t, moteTimer, puffTimer, sparkTimer, end = -1;

    // The toxic-spill look: a wide green wash, a hard white edge, shrinking out.
    private static int Layer => SortingLayer.NameToID("effect");
    public static ZoneVisual Create(RadZones.Zone z)
    {
        var go = new GameObject("MitarelMod_RadZone");
        var v = go.AddComponent<ZoneVisual>();
        v.z = z;
        if (z.Kind == RadZones.Kind.Nebula)
        {
            // A nebula draws only through NebulaVisual; fill, edge and the rest are never made,
            // and LateUpdate returns early for it.
            v.nebula = NebulaVisual.Create(z);
            go.transform.position = (Vector2)z.Center;
            return v;
        }
        // Fill and edge sit below the motes and the black hole's parts.
        v.fill = v.Sprite("Fill", IceArt.Glow, 3);
        v.edge = v.Sprite("Edge", CancerArt.BoldRing, 4);
        if (z.Kind == RadZones.Kind.Stain && z.Platform != null)
        {
            // The splat is stuck to the platform under it.
            v.stain = v.Sprite("Stain", CancerArt.Splat, 2);
            // Keeps its world placement when reparented, so it moves with the platform and
            // outlives this object until the fade deletes it.
            v.stain.transform.SetParent(z.Platform.transform, true);
        }
        if (z.Kind == RadZones.Kind.BlackHole)
        {
            v.corona = v.Sprite("Corona", IceArt.Glow, 1);
            v.disk1 = v.Sprite("Disk1", CancerArt.BoldRing, 6);
            v.disk2 = v.Sprite("Disk2", CancerArt.BoldRing, 6);
            // The hole parts are made only for BlackHole; LateUpdate uses disk1 being non-null to
            // tell a hole apart.
            v.lumps = new SpriteRenderer[HoleLumps];
            v.lumpPhase = new float[HoleLumps];
            for (int i = 0; i < HoleLumps; i++)
            {
                v.lumps[i] = v.Sprite("Lump", CancerArt.Tumor, 7);
                v.lumpPhase[i] = VisualRandom.Range(0, 6.28f);
            }
            // Counts holes created and never goes down.
            MutatedHoles++;
        }
        go.transform.position = (Vector2)z.Center;
        return v;
    }
    private SpriteRenderer Sprite(string name, Sprite sprite, int order)
    {
        var s = new GameObject(name).AddComponent<SpriteRenderer>();
        s.transform.SetParent(transform, false);
        s.sprite = sprite;
        s.sharedMaterial = IceArt.DefaultSpriteMaterial;
        s.sortingLayerID = Layer;
        s.sortingOrder = order;
        return s;
    }

    // ------- the black hole: a collapsing, mutated cannon --------------
    //
    // A glowing core with a rotating nucleus of its own deposits. Everything
    // is flat and round like every other zone; the rotation and the pulse are
    // in the flat sprites, not in shading.

    private const int HoleLumps = 7;
    private SpriteRenderer disk1, disk2, corona;
    private SpriteRenderer[] lumps;
    private float[] lumpPhase;
    internal static int MutatedHoles;

    private void MutatedHole(Vector2 c, float zoneR, float fade, float pulse, float dt)
    {
        // The zone radius is the core times BlackHoleZoneScale, so dividing it back gives the
        // drawn core. The scale is floored at 0.1.
        float core = zoneR / Mathf.Max(0.1f, (float)CancerTuning.BlackHoleZoneScale);
        float coronaScale = core * (5 + 1.2f * pulse) / IceArt.Glow.bounds.size.x;
        corona.transform.position = c;
        corona.transform.localScale = new Vector3(coronaScale, coronaScale, 1);
        corona.color = new Color(0.35f, 1f, 0.15f, 0.35f * fade);

        // Two rings tilted off each other, one swaying and one turning.
        disk1.transform.position = c;
        disk1.transform.rotation = Quaternion.Euler(0, 0, 20 + 8 * Mathf.Sin(t * 0.7f));
        disk1.transform.localScale = new Vector3(core * 4.2f * (0.95f + 0.05f * pulse), core * 1.3f, 1);
        disk1.color = new Color(1f, 1f, 1f, 0.8f * fade);
        disk2.transform.position = c;
        disk2.transform.rotation = Quaternion.Euler(0, 0, -35 + t * 25);
        disk2.transform.localScale = new Vector3(core * 3.2f, core * 1.1f * (0.9f + 0.1f * pulse), 1);
        disk2.color = new Color(1f, 1f, 1f, 0.55f * fade);

        // The nucleus: deposits rolling around the core.
        for (int i = 0; i < lumps.Length; i++)
        {
            float a = lumpPhase[i] + t * (0.6f + 0.15f * (i % 3));
            float lumpPulse = 0.75f + 0.35f * Mathf.Sin(t * (2.5f + i * 0.4f) + lumpPhase[i]);
            var p = c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * core * (0.95f + 0.12f * Mathf.Sin(t * 3 + i));
            lumps[i].transform.position = p;
            lumps[i].transform.localScale = Vector3.one * core * 0.75f * lumpPulse;
            lumps[i].transform.rotation = Quaternion.Euler(0, 0, a * Mathf.Rad2Deg);
            lumps[i].color = new Color(1f, 1f, 1f, fade);
        }
        // During the fade-out the hole keeps moving but spawns nothing new.
        if (end >= 0) return;

        // What it drinks in is eaten, the glow running into the middle.
        if (VisualRandom.Range(0f, 1f) < dt * 30)
        {
            float a = VisualRandom.Range(0f, 6.2831855f);
            var dir = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
            var d = Debris.Spawn(CancerArt.Dot, c + dir * core * 3.5f, VisualRandom.Range(0.2f, 0.4f),
                CancerArt.Glow, Layer, 8);
            // Inward plus sideways speed makes each mote spiral into the core.
            d.Velocity = -dir * core * 5 + new Vector2(-dir.y, dir.x) * core * 4;
            d.MaxLife = 0.6f;
            d.Growth = -1f;
        }
        sparkTimer -= dt;
        if (sparkTimer <= 0)
        {
            sparkTimer = VisualRandom.Range(0.15f, 0.45f);
            float a = VisualRandom.Range(0f, 6.2831855f);
            var dir = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
            for (int i = 0; i < 4; i++)
            {
                var d = Debris.Spawn(CancerArt.Dot, c + dir * core * 1.1f, 0.25f, CancerArt.Core, Layer, 9);
                d.Velocity = (dir + VisualRandom.InsideUnitCircle() * 0.5f) * VisualRandom.Range(6f, 12f);
                d.MaxLife = 0.2f;
                d.Stretch = true;
            }
        }
    }

    /// <summary>A player ran into it: a bright flat flash at the edge, like a pickup.</summary>
    public void Touched(Vec2 at)
    {
        if (this == null) return;
        var d = Debris.Spawn(IceArt.Glow, (Vector2)at, 2.5f, new Color(0.6f, 1f, 0.3f, 0.9f), Layer, 30);
        d.Growth = 1.5f;
        d.MaxLife = 0.3f;
        CancerSounds.Bubble(0.7f);
    }

    public void Finish()
    {
        // Starts the half-second fade only once; calling it again does not restart it.
        if (this != null && end < 0) end = 0f;
        if (nebula != null) nebula.Finish();
    }

    private void LateUpdate()
    {
        if (z.Kind == RadZones.Kind.Nebula)
        {
            // A nebula visual has no fade of its own and is destroyed on the frame after Finish.
            if (end >= 0) Destroy(gameObject);
            return;
        }
        float dt = Time.deltaTime;
        t += dt;
        float fade = 1f;
        if (end >= 0)
        {
            end += dt;
            // The fade goes from 1 to 0 over 0.5 s, and then the stain decal is destroyed with it,
            // since it sits under the platform.
            fade = 1 - Mathf.Clamp01(end / 0.5f);
            if (end >= 0.5f) { if (stain != null) Destroy(stain.gameObject); Destroy(gameObject); return; }
        }
        Vector2 c = (Vector2)z.Center;
        transform.position = c;

        // Floored at 0.2 so tiny zones stay visible and the spawn rates stay bounded.
        float r = Mathf.Max(0.2f, (float)z.Radius);
        float life = z.LifeLeft;
        // The zone starts fading in its last quarter of life: with 10 % left, fade is 0.4.
        fade *= Mathf.Clamp01(life * 4);
        float pulse = 0.5f + 0.5f * Mathf.Sin(t * 5);

        bool stained = z.Kind == RadZones.Kind.Stain;
        float rw = r * (stained ? 1.7f : 2.6f) / IceArt.Glow.bounds.size.x;
        fill.transform.localScale = new Vector3(rw, stained ? rw * 0.6f : rw, 1);
        fill.color = new Color(0.35f, 1f, 0.2f, (stained ? 0.35f : 0.28f) * fade * (0.8f + 0.2f * pulse));

        // The seam that says where it stops.
        float em = r * 2 * (0.95f + 0.05f * pulse);
        edge.transform.localScale = new Vector3(em, stained ? em * 0.35f : em, 1);
        edge.color = new Color(1f, 1f, 1f, 0.75f * fade);

        // The stain is a decal stuck to the ground under it, so it lives in the
        // platform's own scale and angle rather than on its own.
        if (stain != null)
        {
            stain.transform.position = c;
            if (z.Platform != null && !z.Platform.IsDestroyed) stain.transform.rotation = z.Platform.transform.rotation;
            var ls = stain.transform.parent != null ? stain.transform.parent.lossyScale : Vector3.one;
            // Divides out the platform's world scale so the decal stays 2r across in world units;
            // the 0.001 floor avoids a divide by zero on a flattened parent.
            stain.transform.localScale = new Vector3(r * 2 / Mathf.Max(0.001f, Mathf.Abs(ls.x)), r * 2 / Mathf.Max(0.001f, Mathf.Abs(ls.y)), 1);
            stain.color = new Color(1f, 1f, 1f, fade * (0.85f + 0.15f * pulse));
        }
        if (disk1 != null) MutatedHole(c, r, fade, pulse, dt);
        if (end >= 0) return;

        // A green wisp or two drifting off the surface.
        moteTimer -= dt;
        while (moteTimer <= 0)
        {
            // A while loop, so a long frame makes up the missed motes. One every 0.6 s at r ≤ 1,
            // and with r = 3 one every 0.067 s.
            moteTimer += 0.6f / Mathf.Max(1f, r * r);
            var p = c + VisualRandom.InsideUnitCircle() * r * (stained ? 0.8f : 0.9f);
            var m = Debris.Spawn(CancerArt.Dot, p, VisualRandom.Range(0.15f, 0.3f),
                new Color(0.65f, 1f, 0.35f, 0.9f), Layer, 5);
            m.Velocity = Vector2.up * VisualRandom.Range(1f, 2.5f) + VisualRandom.InsideUnitCircle() * 0.5f;
            m.MaxLife = VisualRandom.Range(0.6f, 1.2f);
            m.FadeStart = 0.4f;
        }
        if (z.Kind == RadZones.Kind.Cloud || z.Kind == RadZones.Kind.Smoke || z.Kind == RadZones.Kind.BlackHole)
        {
            // Soft round: a puff that swells and clears, the way gas looks.
            puffTimer -= dt;
            if (puffTimer <= 0)
            {
                // Larger gas zones puff more often: r = 5 gives one every 0.125 s, and r ≤ 2.5 one
                // every 0.25 s.
                puffTimer = 0.25f / Mathf.Max(1f, r * 0.4f);
                var p = c + VisualRandom.InsideUnitCircle() * r * 0.75f;
                var d = Debris.Spawn(IceArt.Glow, p, r * VisualRandom.Range(0.5f, 0.9f),
                    new Color(0.3f, 0.85f, 0.15f, 0.22f), Layer, 3);
                d.Velocity = VisualRandom.InsideUnitCircle() * 0.8f + Vector2.up * 0.3f;
                d.Growth = 0.4f;
                d.MaxLife = VisualRandom.Range(1f, 1.6f);
                d.FadeIn = 0.3f;
                d.FadeStart = 0.5f;
            }
        }
    }
}
