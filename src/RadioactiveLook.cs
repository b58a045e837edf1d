/*
 * Gives a marked object a pulsing green look and plays radioactive explosion effects. Attach adds
 * the component at most once per object. Start caches the child sprite renderers with their
 * original colors and adds a glow child behind them. Each LateUpdate then re-tints those renderers
 * from the cached colors, resizes the glow to the first renderer's bounds and emits motes on a
 * timer that depends on the kind. The static Burst overloads need no instance: each spawns a
 * flash, shared debris for all styles but Swallow, a style-specific set, and the death sound.
 */
using BoplFixedMath;
using MiraVia.Abilities.FreezeRay;
using UnityEngine;

namespace MiraVia.Abilities.CancerBeam;

internal sealed class RadioactiveLook : MonoBehaviour
{
    /// <summary>
    /// Burst reads this. Meltdown shares Nuke's branch but skips its blue flash and shrapnel.
    /// Swallow skips the shared rings, clouds, smoke, chunks and tumors.
    /// </summary>
    internal enum Style
    {
        Dirty,
        Mitosis,
        Nuke,
        Smoke,
        Collide,
        Meltdown,
        Swallow,
    }

    private RadioactiveMark.Kind kind;
    private SpriteRenderer[] rens;
    /// <summary>
    /// Original colors from Start, index-aligned with rens. Every frame lerps from these, so the
    /// tint never compounds across frames.
    /// </summary>
    private Color[] colors;
    private SpriteRenderer glow;
    /// <summary>
    /// Seconds since the first LateUpdate; only drives the sine pulse.
    /// </summary>
    private float t;
    /// <summary>
    /// Starts at zero, so the first LateUpdate already emits a mote.
    /// </summary>
    private float moteTimer;

    /// <summary>
    /// If the object already has the component, this returns early, so a later call with another
    /// kind leaves the first kind in place.
    /// </summary>
    public static void Attach(GameObject go, RadioactiveMark.Kind kind)
    {
        if (go.GetComponent<RadioactiveLook>() != null)
            return;
        go.AddComponent<RadioactiveLook>().kind = kind;
    }

    private void Start()
    {
        // Inactive children are included. The glow is created after this call, so its color is
        // never cached.
        rens = GetComponentsInChildren<SpriteRenderer>(true);
        colors = new Color[rens.Length];
        for (int i = 0; i < rens.Length; i++)
            colors[i] = rens[i].color;

        // The glow uses the first renderer's sorting layer, one order below it, so it draws behind
        // the sprite. With no renderers it falls back to the "effect" layer at order 0.
        SpriteRenderer origin = rens.Length > 0 ? rens[0] : null;
        var gameObj = new GameObject("MitarelMod_RadGlow");
        gameObj.transform.SetParent(transform, false);
        glow = gameObj.AddComponent<SpriteRenderer>();
        glow.sprite = IceArt.Glow;
        glow.sharedMaterial = IceArt.DefaultSpriteMaterial;
        glow.sortingLayerID = origin != null ? origin.sortingLayerID : SortingLayer.NameToID("effect");
        glow.sortingOrder = origin != null ? origin.sortingOrder - 1 : 0;

        // A one-time ring pop and bubble sound mark the moment of attachment.
        var ring = Debris.Spawn(CancerArt.BoldRing, transform.position, 1.5f, Color.white,
            SortingLayer.NameToID("explosion"), 20);
        ring.Growth = 3f;
        ring.MaxLife = 0.3f;
        CancerSounds.Bubble(0.6f);
    }

    private void LateUpdate()
    {
        // Nothing to do until Start has cached the renderers.
        if (rens == null)
            return;
        // If the glow child has been destroyed, the component switches itself off for good instead
        // of failing every frame.
        if (glow == null)
        {
            enabled = false;
            return;
        }

        float dt = Time.deltaTime;
        t += dt;
        // Pulse swings between 0 and 1 at 8 radians per second, so one cycle lasts about 0.79 s.
        float pulse = 0.5f + 0.5f * Mathf.Sin(t * 8f);
        Color tint = new Color(0.55f, 1f, 0.3f, 1f);

        for (int i = 0; i < rens.Length; i++)
        {
            if (rens[i] == null || rens[i] == glow)
                continue;
            Color o = colors[i];
            // Only RGB moves toward the green tint; alpha stays original. Smoke uses a fixed 0.7
            // blend. Other kinds blend 0.45 to 0.65, e.g. pulse 0.5 gives 0.55.
            rens[i].color = Color.Lerp(o, new Color(tint.r, tint.g, tint.b, o.a),
                kind == RadioactiveMark.Kind.Smoke ? 0.7f : 0.45f + 0.2f * pulse);
        }

        // Bounds come from the first renderer, or a 1-unit box at the transform if it is missing.
        Bounds b = rens.Length > 0 && rens[0] != null ? rens[0].bounds : new Bounds(transform.position, Vector3.one);
        // Radius is the larger full side of the bounds, floored at 0.8.
        float radius = Mathf.Max(0.8f, Mathf.Max(b.size.x, b.size.y));
        glow.transform.position = b.center;
        // Aims for a glow 2.2×radius wide in world units. Because the glow is a child, the sprite
        // width and the parent's absolute x lossy scale both divide it; the 0.001 floor avoids
        // dividing by zero. Example: radius 1, sprite width 2, scale 1 gives 1.1.
        float scale = radius * 2.2f / IceArt.Glow.bounds.size.x
                     / Mathf.Max(0.001f, Mathf.Abs(transform.lossyScale.x));
        glow.transform.localScale = new Vector3(scale, scale, 1f);
        // Smoke's glow stays faint at alpha 0.15 to 0.23; other kinds range from 0.45 to 0.75.
        glow.color = new Color(0.4f, 1f, 0.25f,
            kind == RadioactiveMark.Kind.Smoke ? 0.15f + 0.08f * pulse : 0.45f + 0.3f * pulse);

        int effect = SortingLayer.NameToID("effect");
        moteTimer -= dt;
        // The timer is reset to a full interval rather than carrying the overshoot, so at most one
        // mote spawns per frame. Nuke fires every 0.015 s, Arrow every 0.03 s, the rest every 0.12
        // s.
        if (moteTimer <= 0f)
        {
            bool mover = kind == RadioactiveMark.Kind.Nuke || kind == RadioactiveMark.Kind.Arrow;
            moteTimer = kind == RadioactiveMark.Kind.Nuke ? 0.015f
                : kind == RadioactiveMark.Kind.Arrow ? 0.03f : 0.12f;

            // Nuke and Arrow leave glow blobs at the bounds center, growing and fading behind the
            // moving object. Other kinds emit spores instead.
            if (mover)
            {
                var blob = Debris.Spawn(IceArt.Glow, b.center,
                    kind == RadioactiveMark.Kind.Nuke ? VisualRandom.Range(0.6f, 1.0f) : 0.45f,
                    new Color(0.45f, 1f, 0.25f, 0.6f), effect, 6);
                blob.Growth = 0.8f;
                blob.MaxLife = 0.5f;
                blob.FadeStart = 0.2f;
            }
            else
            {
                // Spores start at a random point within half the radius of the center.
                Vector3 at = b.center + (Vector3)(VisualRandom.InsideUnitCircle() * radius * 0.5f);
                var spore = Debris.Spawn(CancerArt.Dot, at, VisualRandom.Range(0.12f, 0.25f),
                    new Color(0.65f, 1f, 0.35f, 0.9f), effect, 25);
                // Upward speed of 1 to 2, plus a random sideways jitter of up to 1.
                spore.Velocity = Vector2.up * VisualRandom.Range(1f, 2f) + VisualRandom.InsideUnitCircle();
                spore.MaxLife = 0.7f;
                spore.FadeStart = 0.4f;
            }
        }
    }

    /// <summary>
    /// True maps to Nuke and false to Dirty.
    /// </summary>
    public static void Burst(Vector2 at, float radius, bool mushroom) =>
        Burst(at, radius, mushroom ? Style.Nuke : Style.Dirty);

    public static void Burst(Vector2 at, float radius, Style style)
    {
        int layer = SortingLayer.NameToID("explosion");
        // Size is floored at 1, so any radius below 1 gives the same burst as radius 1.
        float size = Mathf.Max(1f, radius);

        // Every style starts with this flash, Swallow included.
        var flash = Debris.Spawn(IceArt.Glow, at, size * 1.6f, new Color(0.75f, 1f, 0.5f, 1f), layer, 28);
        flash.Growth = 1.5f;
        flash.MaxLife = 0.3f;

         if (style != Style.Swallow)
         {
        for (int i = 0; i < 3; i++)
        {
            // Three rings with growing start sizes and growth rates: 0.4, 0.65 and 0.9 times size.
            var ring = Debris.Spawn(CancerArt.BoldRing, at, size * (0.4f + 0.25f * i), Color.white, layer, 29);
            ring.Growth = 2.5f + i * 0.6f;
            ring.MaxLife = 0.45f;
            ring.FadeStart = 0.3f;
        }

        for (int i = 0; i < 9; i++)
        {
            Vector2 arrangedPos = at + VisualRandom.InsideUnitCircle() * size * 0.35f;
            var cloud = Debris.Spawn(IceArt.Glow, arrangedPos,
                VisualRandom.Range(1.2f, 2.4f) * Mathf.Sqrt(size / 3f),
                Color.Lerp(new Color(0.25f, 0.9f, 0.1f, 0.9f), new Color(0.9f, 1f, 0.45f, 0.9f), VisualRandom.Range(0f, 1f)),
                layer, 26);
            cloud.Velocity = VisualRandom.InsideUnitCircle() * size * 1.4f + Vector2.up * 1.5f;
            cloud.Drag = 2f;
            cloud.Growth = 1.4f;
            cloud.MaxLife = VisualRandom.Range(0.35f, 0.6f);
            cloud.FadeStart = 0.3f;
        }

        for (int i = 0; i < 6; i++)
        {
            Vector2 at2 = at + VisualRandom.InsideUnitCircle() * size * 0.4f;
            var smoke = Debris.Spawn(IceArt.Glow, at2, VisualRandom.Range(1.6f, 2.8f) * Mathf.Sqrt(size / 3f),
                new Color(0.12f, 0.2f, 0.08f, 0.55f), layer, 24);
            smoke.Velocity = VisualRandom.InsideUnitCircle() * 2f + Vector2.up * 2.2f;
            smoke.Drag = 1f;
            smoke.Growth = 1.1f;
            smoke.MaxLife = VisualRandom.Range(1f, 1.6f);
            smoke.FadeIn = 0.1f;
            smoke.FadeStart = 0.3f;
        }

        for (int i = 0; i < 16; i++)
        {
            // Even indices use the core color and odd indices the glow color, so the 16 chunks
            // split 8 and 8.
            var chunk = Debris.Spawn(CancerArt.Dot, at, VisualRandom.Range(0.15f, 0.3f),
                i % 2 == 0 ? CancerArt.Core : CancerArt.Glow, layer, 30);
            chunk.Velocity = VisualRandom.InsideUnitCircle().normalized * VisualRandom.Range(10f, 22f)
                + Vector2.up * 3f;
            chunk.Gravity = 14f;
            chunk.MaxLife = VisualRandom.Range(0.35f, 0.7f);
            chunk.Stretch = true;
        }

        for (int i = 0; i < 8; i++)
        {
            var tumor = Debris.Spawn(CancerArt.Tumor, at, VisualRandom.Range(0.25f, 0.5f), Color.white,
                layer, 27);
            tumor.Velocity = VisualRandom.InsideUnitCircle().normalized * VisualRandom.Range(6f, 14f)
                + Vector2.up * 5f;
            tumor.Gravity = 22f;
            tumor.Spin = VisualRandom.Range(-700f, 700f);
            tumor.MaxLife = VisualRandom.Range(0.7f, 1.2f);
            tumor.FadeStart = 0.6f;
        }

         }
         switch (style)
        {
            case Style.Dirty:
                // The sprite comes back with an out factor, which is folded into the spawn size.
                Sprite dirtyRad = CancerArt.RadiationIconUnit(out float dirtyK);
                var rad = Debris.Spawn(dirtyRad, at, size * 0.9f * dirtyK, new Color(1f, 1f, 1f, 0.95f),
                    layer, 31);
                rad.Growth = 1.2f;
                rad.Spin = 120f;
                rad.MaxLife = 0.5f;
                rad.FadeStart = 0.3f;
                var dirtyRing = Debris.Spawn(CancerArt.BoldRing, at, size * 0.8f, new Color(1f, 1f, 1f, 0.8f), layer, 29);
                dirtyRing.Growth = 4.5f;
                dirtyRing.MaxLife = 0.5f;
                IceVisuals.ShakeCamera(0.55f);
                break;
            case Style.Mitosis:
                // i takes only -1 and 1, giving two tumors thrown left and right at 6 units per
                // second. Negative growth shrinks them while drag slows them.
                for (int i = -1; i <= 1; i += 2)
                {
                    var tumor = Debris.Spawn(CancerArt.Tumor, at, 1.8f, new Color(0.7f, 1f, 0.45f, 1f), layer, 31);
                    tumor.Velocity = new Vector2(i * 6f, 1.5f);
                    tumor.Drag = 3f;
                    tumor.Growth = -0.6f;
                    tumor.MaxLife = 0.6f;
                    tumor.FadeStart = 0.4f;
                }

                var split = Debris.Spawn(IceArt.Glow, at, 1.6f, new Color(0.6f, 1f, 0.35f, 0.7f), layer, 30);
                split.GrowX = 3f;
                split.MaxLife = 0.35f;
                split.FadeStart = 0.2f;
                IceVisuals.ShakeCamera(0.45f);
                CancerSounds.Bubble(1f);
                break;
                
            case Style.Nuke:
            // Meltdown falls through into Nuke's shockwave, rings, column and cap. The block at
            // the end of this case adds Nuke's extras.
            case Style.Meltdown:
                var wave = Debris.Spawn(IceArt.Glow, at, size * 5f, new Color(1f, 1f, 0.9f, 0.85f),
                    layer, 32);
                wave.Growth = 1f;
                wave.MaxLife = 0.25f;
                for (int i = 0; i < 2; i++)
                {
                    var ring = Debris.Spawn(CancerArt.BoldRing, at, size * (0.6f + 0.4f * i),
                        new Color(1f, 1f, 1f, 0.9f), layer, 31);
                    ring.Growth = 5f + 2f * i;
                    ring.MaxLife = 0.7f;
                    ring.FadeStart = 0.35f;
                }

                for (int i = 0; i < 14; i++)
                {
                    // The column puffs jitter ±0.6 sideways and sit from ground level up to half
                    // the size, forming a rising stem.
                    Vector2 at2 = at + new Vector2(VisualRandom.Range(-0.6f, 0.6f),
                        VisualRandom.Range(0f, size * 0.5f));
                    var column = Debris.Spawn(IceArt.Glow, at2, VisualRandom.Range(1.4f, 2.2f),
                        new Color(0.4f, 0.9f, 0.2f, 0.55f), layer, 27);
                    column.Velocity = Vector2.up * VisualRandom.Range(4f, 7f);
                    column.Drag = 1.2f;
                    column.MaxLife = 1.6f;
                    column.FadeStart = 0.5f;
                }

                for (int i = 0; i < 18; i++)
                {
                    // The cap puffs sit about 0.7×size above the center and spread ±half the size
                    // sideways, forming the mushroom top.
                    Vector2 at2 = at + new Vector2(VisualRandom.Range(-size * 0.5f, size * 0.5f), size * 0.7f
                        + VisualRandom.Range(-0.5f, 0.8f));
                    var cap = Debris.Spawn(IceArt.Glow, at2, VisualRandom.Range(2f, 3.4f),
                        new Color(0.5f, 1f, 0.25f, 0.5f), layer, 27);
                    cap.Velocity = new Vector2(VisualRandom.Range(-2f, 2f), VisualRandom.Range(1f, 3f));
                    cap.Growth = 0.6f;
                    cap.Drag = 1f;
                    cap.MaxLife = 2f;
                    cap.FadeStart = 0.5f;
                }

                if (style == Style.Nuke)
                {
                    var bluef = Debris.Spawn(IceArt.Glow, at, size * 3.5f, new Color(0.35f, 0.75f, 1f, 0.9f),
                        layer, 33);
                    bluef.Growth = 1.4f;
                    bluef.MaxLife = 0.5f;
                    for (int i = 0; i < 14; i++)
                    {
                        var b = Debris.Spawn(IceArt.RandomChunk(), at, VisualRandom.Range(0.3f, 0.7f),
                            new Color(0.5f, 0.55f, 0.6f, 1f), layer, 28);
                        b.Velocity = VisualRandom.InsideUnitCircle().normalized * VisualRandom.Range(10f, 22f)
                            + Vector2.up * 6f;
                        b.Gravity = 22f;
                        b.Spin = VisualRandom.Range(-800f, 800f);
                        b.MaxLife = VisualRandom.Range(0.8f, 1.4f);
                    }

                    for (int i = 0; i < 8; i++)
                    {
                        var fire = Debris.Spawn(CancerArt.Dot, at, 0.45f, new Color(0.55f, 1f, 0.4f, 1f),
                            layer, 29);
                        fire.Velocity = VisualRandom.InsideUnitCircle().normalized * VisualRandom.Range(12f, 20f)
                            + Vector2.up * 8f;
                        fire.Gravity = 18f;
                        fire.MaxLife = 1.2f;
                        fire.Stretch = true;
                    }
                }

                IceVisuals.ShakeCamera(1.1f);
                break;
            case Style.Collide:
                for (int i = 0; i < 16; i++)
                {
                    // Sixteen evenly spaced angles, 22.5° apart, give a uniform ring of streaks at
                    // speed 30.
                    float rad2 = i * (Mathf.PI * 2f) / 16f;
                    var p = Debris.Spawn(CancerArt.Dot, at, 0.5f, CancerArt.Core, layer, 31);
                    p.Velocity = new Vector2(Mathf.Cos(rad2), Mathf.Sin(rad2)) * 30f;
                    p.Drag = 3f;
                    p.MaxLife = 0.35f;
                    p.Stretch = true;
                }
                var midf = Debris.Spawn(IceArt.Glow, at, size * 3f, new Color(0.9f, 1f, 0.8f, 0.9f), layer, 32);
                midf.Growth = 1.5f;
                midf.MaxLife = 0.2f;
                IceVisuals.ShakeCamera(0.8f);
                break;
            case Style.Smoke:
                for (int i = 0; i < 10; i++)
                {
                    var cloud = Debris.Spawn(IceArt.Glow, at + VisualRandom.InsideUnitCircle() * size * 0.5f,
                        VisualRandom.Range(1.5f, 2.5f), new Color(0.35f, 0.9f, 0.15f, 0.5f), layer, 25);
                    cloud.Velocity = VisualRandom.InsideUnitCircle() * 4f;
                    cloud.Drag = 2f;
                    cloud.Growth = 1.2f;
                    cloud.MaxLife = 0.8f;
                    cloud.FadeStart = 0.4f;
                }
                IceVisuals.ShakeCamera(0.3f);
                break;
            case Style.Swallow:
                for (int i = 0; i < 18; i++)
                {
                    float angle = VisualRandom.Range(0f, Mathf.PI * 2f);
                    var outward = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                    // Each chunk starts on a circle 1.4×size out. It moves inward at 3×size with a
                    // 2×size tangential part, so the chunks spiral toward the center.
                    var chunk = Debris.Spawn(CancerArt.Dot, at + outward * size * 1.4f,
                        VisualRandom.Range(0.2f, 0.4f), CancerArt.Glow, layer, 30);
                    chunk.Velocity = -outward * size * 3f + new Vector2(-outward.y, outward.x) * size * 2f;
                    chunk.MaxLife = 0.4f;
                }
                var rip = Debris.Spawn(CancerArt.BoldRing, at, size * 3f, Color.white, layer, 29);
                // Negative growth makes this ring shrink inward instead of expanding.
                rip.Growth = -2.5f;
                rip.MaxLife = 0.35f;
                IceVisuals.ShakeCamera(0.4f);
                break;
        }

        // Plays for every style after its effects have been spawned.
        CancerSounds.Death();
    }
}
