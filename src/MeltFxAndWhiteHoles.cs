using System.Collections.Generic;
using BoplFixedMath;
using MiraVia.Abilities.FreezeRay;
using UnityEngine;

namespace MiraVia.Abilities.CancerBeam;

/// <summary>
/// Hit-point melt effect: a green glow stretched along the beam, blobs and smoke where the
/// beam enters and exits, and a sizzle.
/// </summary>
internal static class MeltFx
{
    public static void Carve(Vector2 entry, Vector2 exit, Vector2 dir, float radius)
    {
        int layer = SortingLayer.NameToID("explosion");
        Vector2 middle = (entry + exit) * 0.5f;
        // The glow spans the entry-to-exit distance plus one radius on each side, so it covers the
        // full width of the hole.
        float size = Vector2.Distance(entry, exit) + radius * 2f;

        Debris halo = Debris.Spawn(IceArt.Glow, middle, 1f,
            new Color(0.75f, 1f, 0.55f, 0.95f), layer, 24);
        halo.transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg);
        // The x scale stretches the glow to 1.3 times the span along the beam; the y scale makes
        // it four radii thick.
        halo.transform.localScale = new Vector3(
            size * 1.3f / IceArt.Glow.bounds.size.x,
            radius * 4f / IceArt.Glow.bounds.size.x, 1f);
        halo.MaxLife = 0.9f;
        halo.FadeStart = 0.2f;

        // Each object leaves two bites, one where the beam got in and one where it got out.
        (Vector2 point, Vector2 pushed)[] bites =
        {
            (entry, -dir),
            (exit, dir)
        };

        foreach (var (point, pushed) in bites)
        {
            // Blobs: yellow and green drops bursting out of the wound.
            for (int i = 0; i < 10; i++)
            {
                Debris blob = Debris.Spawn(CancerArt.Dot, point, VisualRandom.Range(0.15f, 0.3f),
                    VisualRandom.Range(0f, 1f) < 0.5f
                        ? new Color(1f, 0.95f, 0.5f, 1f)
                        : new Color(0.55f, 1f, 0.3f, 1f), layer, 25);
                // The push direction is mixed with random jitter of up to 0.9, so blobs spread in
                // a cone around it rather than in a straight line.
                blob.Velocity = (pushed + VisualRandom.InsideUnitCircle() * 0.9f)
                    * VisualRandom.Range(4f, 10f);
                blob.Gravity = 22f;
                blob.MaxLife = VisualRandom.Range(0.4f, 0.8f);
                blob.Stretch = true;
            }

            // A puff of pale smoke rising from the bite.
            for (int i = 0; i < 3; i++)
            {
                Debris smoke = Debris.Spawn(IceArt.Glow, point,
                    VisualRandom.Range(0.8f, 1.4f), new Color(0.75f, 0.85f, 0.75f, 0.4f), layer, 23);
                smoke.Velocity = Vector2.up * VisualRandom.Range(1.5f, 3f) + VisualRandom.InsideUnitCircle();
                smoke.Growth = 1.2f;
                smoke.MaxLife = 0.9f;
                smoke.FadeStart = 0.3f;
            }
        }

        CancerSounds.Sizzle();
    }
}

/// <summary>
/// White holes: black holes that have been flipped to a negative mass.
/// </summary>
internal static class WhiteHoles
{
    /// <summary>Number of holes awakened.</summary>
    internal static int DebugAwakened;

    /// <summary>Has this black hole been flipped?</summary>
    public static bool IsWhite(BlackHole hole)
    {
        // A negative mass marks a flipped hole; destroyed or null holes never count.
        return hole != null && !hole.IsDestroyed && hole.GetMass() < Fix.Zero;
    }

    /// <summary>
    /// Awaken one black hole and, if it flipped, show the white flash where it is.
    /// </summary>
    public static void Awaken(Vec2 at, int owner, FixTransform ft)
    {
        // A flash is shown only when MakeHole reports success; a null transform passes a null
        // hole.
        if (!SpikeTentacles.MakeHole(ft != null ? ft.GetComponent<BlackHole>() : null, owner))
        {
            return;
        }

        DebugAwakened++;
        WhiteFlashVisual.Burst((Vector2)at);
    }
}

/// <summary>
/// The white hole's flash: rays, a crossed star and a pulsing core that burst outward and
/// fade, with lens flares, colored rings and sparks.
/// </summary>
internal sealed class WhiteFlashVisual : MonoBehaviour
{
    private const int Rays = 24;
    private readonly SpriteRenderer[] rays = new SpriteRenderer[Rays];
    private readonly float[] rayLen = new float[Rays];
    private readonly List<SpriteRenderer> flares = new List<SpriteRenderer>();
    private readonly List<float> flareK = new List<float>();
    private SpriteRenderer star1, star2, core;
    private float t;
    private Vector2 at;

    /// <summary>Number of flashes made.</summary>
    internal static int Bursts;

    private static int Layer => SortingLayer.NameToID("explosion");

    public static void Burst(Vector2 at)
    {
        WhiteFlashVisual flash = new GameObject("MitarelMod_WhiteFlash")
        {
            transform = { position = at }
        }.AddComponent<WhiteFlashVisual>();
        flash.at = at;
        flash.Build();
        Bursts++;
    }

    private SpriteRenderer Make(Sprite sprite, int order)
    {
        SpriteRenderer part = new GameObject("Part").AddComponent<SpriteRenderer>();
        // Passing false keeps the local transform unchanged, so each part sits at the flash centre
        // until LateUpdate positions it.
        part.transform.SetParent(transform, false);
        part.sprite = sprite;
        part.sharedMaterial = IceArt.DefaultSpriteMaterial;
        part.sortingLayerID = Layer;
        part.sortingOrder = order;
        return part;
    }

    private void Build()
    {
        for (int i = 0; i < Rays; i++)
        {
            rays[i] = Make(IceArt.Glow, 60);
            // Odd-indexed rays are 0.6 as long, between 7.2 and 18 units.
            rayLen[i] = VisualRandom.Range(12f, 30f) * (i % 2 == 0 ? 1f : 0.6f);
        }

        star1 = Make(IceArt.Glow, 63);
        star2 = Make(IceArt.Glow, 63);
        core = Make(IceArt.Glow, 64);

        // Six lens flares of different colors, smallest to largest along the camera line:
        // green, blue, pink, yellow, teal and violet.
        Color[] lensColors =
        {
            new Color(0.6f, 1f, 0.6f, 1f),
            new Color(0.5f, 0.8f, 1f, 1f),
            new Color(1f, 0.6f, 0.9f, 1f),
            new Color(1f, 1f, 0.7f, 1f),
            new Color(0.6f, 1f, 1f, 1f),
            new Color(0.8f, 0.6f, 1f, 1f)
        };
        float[] lensK = { 0.35f, 0.7f, 1.05f, 1.3f, 1.6f, 1.95f };
        for (int i = 0; i < lensK.Length; i++)
        {
            // Flares alternate ring and glow sprites; LateUpdate relies on the sprite type to pick
            // the scale rule.
            SpriteRenderer flare = Make(i % 2 == 0 ? CancerArt.BoldRing : IceArt.Glow, 61);
            flare.color = lensColors[i];
            flares.Add(flare);
            flareK.Add(lensK[i]);
        }

        // Chromatic rings: each one a different hue, expanding at its own pace.
        Color[] ringColors =
        {
            new Color(1f, 0.25f, 0.25f, 0.9f),
            new Color(0.3f, 1f, 0.3f, 0.9f),
            new Color(0.3f, 0.5f, 1f, 0.9f)
        };
        for (int i = 0; i < 3; i++)
        {
            // The three rings are offset by -0.25, 0 and 0.25 along x and grow slightly slower in
            // turn, so their colours separate as they expand.
            Debris ring = Debris.Spawn(CancerArt.BoldRing, at + new Vector2((i - 1) * 0.25f, 0f),
                2f, ringColors[i], Layer, 62);
            ring.Growth = 3.2f - i * 0.2f;
            ring.MaxLife = 0.9f;
            ring.FadeStart = 0.4f;
        }

        // A spray of bright sparks flying outward.
        for (int i = 0; i < 40; i++)
        {
            Debris spark = Debris.Spawn(CancerArt.Dot, at + VisualRandom.InsideUnitCircle() * 2f,
                VisualRandom.Range(0.15f, 0.35f),
                Color.Lerp(Color.white, new Color(0.6f, 1f, 0.8f, 1f), VisualRandom.Range(0f, 1f)),
                Layer, 63);
            spark.Velocity = VisualRandom.InsideUnitCircle() * VisualRandom.Range(4f, 18f);
            spark.Drag = 1.5f;
            spark.Gravity = 2f;
            spark.MaxLife = VisualRandom.Range(0.6f, 1.4f);
            spark.FadeStart = 0.3f;
        }

        // Screen-wide flash, tint and camera shake.
        ScreenFx.Flash(new Color(0.95f, 1f, 0.95f, 1f), 0.45f, 0.6f);
        ScreenFx.Tint(new Color(0.5f, 1f, 0.7f, 1f), 0.4f);
        IceVisuals.ShakeCamera(0.5f);

        CancerSounds.Squelch(1f);
        CancerSounds.Gurgle(0.9f);
    }

    private void LateUpdate()
    {
        t += Time.deltaTime;
        // Every part of the flash is driven by this single clock: progress runs 0 to 1 over 1.1
        // seconds, so fade goes from 1 to 0 and everything is transparent by the time the object
        // is destroyed below.
        float progress = Mathf.Clamp01(t / 1.1f);
        float fade = 1f - progress;

        // Grows quickly over the first 0.2 seconds, easing out.
        float grow = 1f - Mathf.Pow(1f - Mathf.Clamp01(t / 0.2f), 3f);
        // Sprites are scaled by world size divided by the glow sprite's width, so a scale of len /
        // unit makes a ray len world units long.
        float unit = IceArt.Glow.bounds.size.x;

        // Long, thin rays in every direction, slowly turning.
        for (int i = 0; i < Rays; i++)
        {
            float angle = i * 360f / Rays + t * 40f;
            float len = rayLen[i] * grow * (1f + 0.3f * progress);
            Vector2 dir = new Vector2(Mathf.Cos(angle * Mathf.Deg2Rad), Mathf.Sin(angle * Mathf.Deg2Rad));
            // The ray sprite is centred on its pivot, so it is moved half its length out along its
            // direction so that it starts at the centre of the flash.
            rays[i].transform.localPosition = dir * len * 0.5f;
            rays[i].transform.rotation = Quaternion.Euler(0f, 0f, angle);
            // Even rays are thicker, and at build time they also got full length instead of 0.6 of
            // it, so long and short rays alternate.
            rays[i].transform.localScale = new Vector3(len / unit, (i % 2 == 0 ? 0.9f : 0.45f) / unit, 1f);
            rays[i].color = (i % 3 == 0 ? new Color(1f, 1f, 1f, 1f)
                : i % 3 == 1 ? new Color(0.6f, 1f, 0.7f, 1f)
                : new Color(0.6f, 0.9f, 1f, 1f)) * new Color(1f, 1f, 1f, 0.7f * fade);
        }

        // The star bars reach 30 units at full growth and shrink to 60 percent of that by the end,
        // while the rays grow by 30 percent.
        float size = 30f * grow * (1f - 0.4f * progress);
        star1.transform.rotation = Quaternion.Euler(0f, 0f, 45f + t * 20f);
        star1.transform.localScale = new Vector3(size / unit, 0.6f / unit, 1f);
        star2.transform.rotation = Quaternion.Euler(0f, 0f, -45f + t * 20f);
        star2.transform.localScale = new Vector3(size / unit, 0.6f / unit, 1f);
        star1.color = star2.color = new Color(1f, 1f, 1f, fade);

        core.transform.localScale = Vector3.one * (6f + 4f * Mathf.Sin(t * 30f) * fade) * grow / unit;
        core.color = new Color(1f, 1f, 1f, fade);

        // Lens flares along the line from the star to the camera.
        Camera cam = Camera.main;
        // Without a main camera the flares are laid along a line 5 units to the right, so they
        // still have somewhere to be drawn.
        Vector2 camPos = cam != null ? (Vector2)cam.transform.position : at + Vector2.right * 5f;
        for (int i = 0; i < flares.Count; i++)
        {
            // flareK is a fraction of the way from the flash to the camera; values above 1, such
            // as 1.3 and 1.95, place the flare beyond the camera position on the same line.
            Vector2 spot = at + (camPos - at) * flareK[i];
            flares[i].transform.position = spot;
            // Glow flares are normalised to 2 world units times their size factor, while ring
            // flares use the factor as a raw scale.
            float fs = (1.2f + i * 0.5f) * (flares[i].sprite == IceArt.Glow ? 2f / unit : 1f);
            flares[i].transform.localScale = Vector3.one * fs;
            Color fc = flares[i].color;
            fc.a = 0.45f * fade;
            flares[i].color = fc;
        }

        // Destroying the root also removes every part, because Make parents each renderer under
        // this object.
        if (t >= 1.1f)
        {
            Destroy(gameObject);
        }
    }
}
