/*
 * Keeps a diseased look on a platform until it is destroyed. It adds a tint and a glow, an
 * optional sprite mask, veins from wounds, and a stream of pustule and drip debris. Attach reuses
 * the look already under the platform or builds a new one through Setup. Each LateUpdate derives a
 * breath level and a heartbeat, rescales the platform from a remembered base scale and recolours
 * every overlay. Heal starts a 1.2 second fade that ends in RestoreScale and self-destruction, and
 * OnDestroy also frees the generated shape sprite and decrements the static Breathing count.
 */
using System.Collections.Generic;
using BoplFixedMath;
using MiraVia.Abilities.FreezeRay;
using UnityEngine;

namespace MiraVia.Abilities.CancerBeam;

// Ayaktaki her platform bir hasta şeyin üstünde duruyor: tabanından sızan
// zehrin ışığı, damar işlemeleri, kabarcıklar, iki zamanlı nabız, solunum
// ve kalp atışı. Geçici bir modifier değil, yok edilene kadar orada kalan
// ayrı bir nesne.
internal sealed class SickPlatformLook : MonoBehaviour
{
    /// <summary>
    /// Length in seconds of one fallback breath; Breath maps t modulo this into a rise and then a
    /// fall.
    /// </summary>
    private const float Cycle = 2.8f;

    private StickyRoundedRectangle platform;
    private SpriteRenderer ren;
    private SpriteRenderer tint;
    private SpriteRenderer glow;

    private readonly List<SpriteRenderer> veins = new();
    private readonly List<float> veinAge = new();
    private SpriteMask mask;

    /// <summary>
    /// Negative means the look is active; zero or more counts seconds since Heal. Attach and Wound
    /// set it back to -1, which cancels a fade already under way.
    /// </summary>
    private float end = -1f;
    private float t;
    private float pustuleTimer;
    private float dripTimer;
    private float gurgleTimer;
    /// <summary>
    /// Starting at 0.6 makes the first lub come after 0.4 of a beat, about 0.33 s at 72 bpm.
    /// </summary>
    private float heartPhase = 0.6f;
    /// <summary>
    /// Ages start large so Exp(-9*9) is near zero and Beat begins at rest rather than mid-thump.
    /// </summary>
    private float lubAge = 9f, dubAge = 9f;
    private bool dubDone = true;

    /// <summary>
    /// True when the platform has a ResizablePlatform; the tint and mask then use a generated
    /// rounded rectangle instead of the platform sprite.
    /// </summary>
    private bool shaped;
    private Sprite shapeSprite;
    private Vector3 shapeKey;
    private float shapeSize;

    private AudioSource breath;
    private float breathVolume;

    public SickFace Face;
    public Color TintColor;
    public float Convulse;
    public float Beat;
    public float RaceUntil;
    internal int DebugBeats;
    public Vector2 Morph = Vector2.one;
    public float Visible = 1f;

    public float BreathLevel;
    private int layer;
    /// <summary>
    /// Highest sorting order on the platform's layer. Overlays stack above it: tint at hi+1,
    /// pustules at hi+2, veins at hi+3, and the mask range runs from hi+2 to hi+4.
    /// </summary>
    private int hi;
    public bool Asleep;
    internal Vector2 DebugTintSize => tint != null && tint.sprite != null ? (Vector2)tint.bounds.size : Vector2.zero;

    /// <summary>
    /// Number of looks whose breath was started in Setup, decremented in OnDestroy and held at zero
    /// or above.
    /// </summary>
    internal static int Breathing;
    /// <summary>
    /// baseScale is the platform scale without this effect, applied is the last scale written, and
    /// scaled says whether applied is currently in force.
    /// </summary>
    private Vector3 baseScale;
    private Vector3 applied;
    private bool scaled;

    public static SickPlatformLook Attach(StickyRoundedRectangle p)
    {
        var existing = p.GetComponentInChildren<SickPlatformLook>();
        if (existing != null)
        {
            existing.end = -1f;
            if (existing.Face != null) existing.Face.Revive();
            return existing;
        }
        var go = new GameObject("MitarelMod_SickPlatform");
        go.transform.SetParent(p.transform, false);
        var look = go.AddComponent<SickPlatformLook>();
        look.platform = p;
        look.Setup();
        return look;
    }

    private void Setup()
    {
        ren = platform.GetComponent<SpriteRenderer>();
        // Without a SpriteRenderer nothing is built, and the first LateUpdate destroys this object
        // because ren is null.
        if (ren == null) return;
        layer = ren.sortingLayerID;
        hi = ren.sortingOrder;
        // Aynı katmandaki çocuklar da parçanın yüzeyi: örtü hepsinin üstüne çıkıyor.
        foreach (var r in platform.GetComponentsInChildren<SpriteRenderer>())
        {
            if (r == null || r.sortingLayerID != layer) continue;
            // Skipping this mod's own renderers stops repeated setups from pushing hi ever upward.
            if (r.name.StartsWith("MitarelMod_")) continue;
            hi = Mathf.Max(hi, r.sortingOrder);
        }
        shaped = platform.GetComponent<ResizablePlatform>() != null;
        // One order below the platform, so the glow is drawn behind it.
        glow = Make("Glow", IceArt.Glow, ren.sortingOrder - 1);
        tint = Make("Tint", ren.sprite, hi + 1);
        // Flips are copied only for the platform sprite; the generated rounded rectangle is
        // symmetric.
        tint.flipX = ren.flipX && !shaped;
        tint.flipY = ren.flipY && !shaped;
        // A SpriteMask draws its sprite plainly, so it is made only when the platform sprite is
        // not sliced or tiled.
        if (ren.drawMode == SpriteDrawMode.Simple)
        {
            var mo = new GameObject("MitarelMod_SickMask");
            mo.layer = platform.gameObject.layer;
            mo.transform.SetParent(transform, false);
            mask = mo.AddComponent<SpriteMask>();
            mask.sprite = ren.sprite;
            // With a custom range the mask affects only renderers ordered from hi+2 to hi+4, such
            // as the veins; the tint at hi+1 is outside it.
            mask.isCustomRangeActive = true;
            mask.frontSortingLayerID = layer;
            mask.backSortingLayerID = layer;
            mask.frontSortingOrder = hi + 4;
            mask.backSortingOrder = hi + 2;
            mask.transform.localScale = new Vector3(ren.flipX ? -1f : 1f, ren.flipY ? -1f : 1f, 1f);
        }
        Face = SickFace.Create(this, platform, ren, layer, hi);
        breath = CancerSounds.StartBreath();
        if (breath != null) breathVolume = breath.volume;
        Breathing++;
    }

    // Şekil platformun yuvarlatılmış dikdörtgenidir.
    // Yalnızca boyut her seferinde değiştiğinde sprite yenilenir.
    private void UpdateShape()
    {
        // Extents plus radius give the full size; extents (2, 0.5) with radius 0.5 give w = 5 and
        // h = 2.
        Vec2 rect = platform.rr.CalcExtents();
        float radius = (float)platform.rr.radius;
        float w = 2f * ((float)rect.x + radius), h = 2f * ((float)rect.y + radius);
        Vector3 key = new Vector3(w, h, radius);
        // Rebuilds only when width, height or radius moved by more than 0.05 units in total.
        if (shapeSprite == null || (key - shapeKey).sqrMagnitude > 0.0025f)
        {
            // Textures and sprites made at runtime are not released with their users, so the old
            // pair is destroyed by hand.
            if (shapeSprite != null) { Object.Destroy(shapeSprite.texture); Object.Destroy(shapeSprite); }
            shapeSprite = RoundedRect(w, h, radius);
            shapeKey = key;
        }
        shapeSize = Mathf.Max(w, h);
        tint.sprite = shapeSprite;
        // Compensating for the base scale alone makes the tint match the platform's world size
        // while still swelling with the breath scale written on top.
        var ps = baseScale == Vector3.zero ? platform.transform.localScale : baseScale;
        var comp = new Vector3(1f / Mathf.Max(0.001f, Mathf.Abs(ps.x)), 1f / Mathf.Max(0.001f, Mathf.Abs(ps.y)), 1f);
        tint.transform.localScale = comp;
        if (mask != null)
        {
            mask.sprite = shapeSprite;
            mask.transform.localScale = comp;
        }
    }

    // Köşeleri r yarıçaplı, kenarları yumuşak bir dikdörtgen.
    internal static Sprite RoundedRect(float w, float h, float r)
    {
        const float ppu = 24f;
        // 24 pixels per unit plus a two-pixel border, clamped to 4..512; w = 5 gives 122 pixels.
        int tw = Mathf.Clamp(Mathf.CeilToInt(w * ppu) + 2, 4, 512);
        int th = Mathf.Clamp(Mathf.CeilToInt(h * ppu) + 2, 4, 512);
        var tex = new Texture2D(tw, th, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear,
        };
        var px = new Color32[tw * th];
        float hw = w * 0.5f, hh = h * 0.5f;
        float corner = Mathf.Min(r, Mathf.Min(hw, hh));
        for (int y = 0; y < th; y++)
            for (int x = 0; x < tw; x++)
            {
                float dx = (x + 0.5f - tw * 0.5f) / ppu;
                float dy = (y + 0.5f - th * 0.5f) / ppu;
                // q is how far the pixel lies past the rectangle shrunk by the corner radius; d is
                // then the signed distance to the rounded edge.
                float qx = Mathf.Abs(dx) - (hw - corner), qy = Mathf.Abs(dy) - (hh - corner);
                float d = new Vector2(Mathf.Max(qx, 0f), Mathf.Max(qy, 0f)).magnitude
                    + Mathf.Min(Mathf.Max(qx, qy), 0f) - corner;
                // Alpha is 1 inside and 0 outside, blending over about one pixel; d = 0 gives 0.5.
                float alpha = Mathf.Clamp01(0.5f - d * ppu);
                px[y * tw + x] = new Color32(255, 255, 255, (byte)(alpha * 255f));
            }
        tex.SetPixels32(px);
        tex.Apply();
        // A centre pivot and the same 24 pixels per unit make the sprite w by h units in size.
        return Sprite.Create(tex, new Rect(0f, 0f, tw, th), new Vector2(0.5f, 0.5f), ppu);
    }

    private SpriteRenderer Make(string name, Sprite sprite, int order)
    {
        var go = new GameObject("MitarelMod_Sick" + name);
        go.transform.SetParent(transform, false);
        var sr = go.AddComponent<SpriteRenderer>();
        sr.sprite = sprite;
        sr.sharedMaterial = IceArt.DefaultSpriteMaterial;
        sr.sortingLayerID = layer;
        sr.sortingOrder = order;
        // Starts invisible; LateUpdate sets the real colour.
        sr.color = Color.clear;
        return sr;
    }

    public void Wound(Vector2 at)
    {
        // Unity reports a destroyed component as equal to null, so wounds on a removed look are
        // ignored.
        if (this == null || ren == null) return;
        end = -1f;

        int exLayer = SortingLayer.NameToID("explosion");
        for (int i = 0; i < 3; i++)
        {
            // Each wound adds three veins near the hit point; inside a mask they show only over
            // the platform's shape.
            var vein = Make("Vein", CancerArt.Veins, hi + 3);
            if (mask != null) vein.maskInteraction = SpriteMaskInteraction.VisibleInsideMask;
            vein.transform.position = at + VisualRandom.InsideUnitCircle() * 0.6f;
            vein.transform.rotation = Quaternion.Euler(0f, 0f, VisualRandom.Range(0f, 360f));
            veins.Add(vein);
            veinAge.Add(0f);
        }
        for (int i = 0; i < 14; i++)
        {
            var d = Debris.Spawn(CancerArt.Tumor, at, VisualRandom.Range(0.2f, 0.45f), Color.white, exLayer, 26);
            d.Velocity = VisualRandom.InsideUnitCircle() * 7f + Vector2.up * 4f;
            d.Gravity = 22f;
            d.Spin = VisualRandom.Range(-500f, 500f);
            d.MaxLife = VisualRandom.Range(0.5f, 0.9f);
        }
        var ring = Debris.Spawn(CancerArt.BoldRing, at, 1.2f, Color.white, exLayer, 27);
        ring.Growth = 3f;
        ring.MaxLife = 0.4f;
        CancerSounds.Squelch(1f);
        CancerSounds.Gurgle(0.8f);
    }

    public void Heal()
    {
        // Starts the fade only if none is running, so repeated heals do not restart it.
        if (this != null && end < 0f) end = 0f;
        if (this != null && Face != null) Face.Heal();
    }

    private float Breath()
    {
        // p = t mod Cycle over Cycle; t = 0.7 gives p = 0.25 and a level of SmoothStep(0, 1, 0.5)
        // = 0.5.
        float p = Mathf.Repeat(t, Cycle) / Cycle;
        if (p < 0.5f) return Mathf.SmoothStep(0f, 1f, p / 0.5f);
        return 1f - Mathf.SmoothStep(0f, 1f, (p - 0.5f) / 0.5f);
    }

    private void LateUpdate()
    {
        // When the platform goes away, the look removes itself, and OnDestroy restores the scale.
        if (platform == null || platform.IsDestroyed || ren == null)
        {
            Object.Destroy(gameObject);
            return;
        }

        float dt = Time.deltaTime;
        t += dt;
        float fade = 1f;
        if (end >= 0f)
        {
            end += dt;
            // Fade drops from 1 to 0 over 1.2 s; at end = 0.6 it is 0.5 and the breath volume is
            // halved.
            fade = 1f - Mathf.Clamp01(end / 1.2f);
            if (breath != null) breath.volume = breathVolume * fade;
            if (end >= 1.2f)
            {
                RestoreScale();
                if (breath != null) Object.Destroy(breath.gameObject);
                Object.Destroy(gameObject);
                return;
            }
        }
        else
        {
            // While active, overlays fade in over the first 0.6 s.
            fade = Mathf.Clamp01(t / 0.6f);
            if (breath != null) breath.volume = breathVolume;
        }

        // Uykuda yavaş ve sığ bir nefes; uyanıkken nefes sesinin zarfı izleniyor.
        float b = Asleep
            ? 0.3f + 0.15f * Mathf.Sin(t * 1.1f)
            : breath != null && breath.clip != null && breath.isPlaying
                ? CancerSounds.EnvelopeAt(breath.clip, breath.time) : Breath();
        BreathLevel = b;

        HeartBeat(dt);
        // Visible scales every overlay alpha and also the amount of swelling.
        fade *= Visible;

        var ps = platform.transform.localScale;
        // If something else changed the scale since the last write, that value becomes the new
        // base, so outside resizes are kept.
        if (!scaled || ps != applied) baseScale = ps;
        // Nefes alınca şişiyor, kalp darbesinde bir kez daha kasılıyor;
        // kasılma yatayda daralıp dikeyde uzuyor.
        float swell = 1f + ((b - 0.35f) * 0.10f + Beat * 0.075f) * fade;
        // Convulse sets a fast wobble at 27 rad/s that narrows x while stretching y 1.4 times as
        // much.
        float con = Convulse * 0.08f * Mathf.Sin(t * 27f) * fade;
        applied = new Vector3(
            baseScale.x * (1f + (swell - 1f) * 0.6f) * Morph.x * (1f - con),
            baseScale.y * swell * Morph.y * (1f + con * 1.4f),
            baseScale.z);
        platform.transform.localScale = applied;
        scaled = true;

        var col = Color.Lerp(new Color(0.45f, 0.80f, 0.12f, 1f), new Color(0.70f, 0.90f, 0.25f, 1f), b);
        col.a = (0.40f + 0.18f * b) * fade;
        // Shaped platforms may be resized, so their shape is checked every frame.
        if (shaped) UpdateShape();
        else tint.sprite = ren.sprite;
        tint.color = col;
        TintColor = col;

        Bounds bound = ren.bounds;
        float wid = shaped ? shapeSize : Mathf.Max(bound.size.x, bound.size.y);
        glow.transform.position = shaped ? platform.transform.position : bound.center;
        // The glow spans 1.3 times the platform and 0.6 of that in height, divided by the lossy
        // scale so its world size ignores the parent's scale.
        float gs = wid * 1.3f / IceArt.Glow.bounds.size.x / Mathf.Max(0.001f, Mathf.Abs(transform.lossyScale.x));
        glow.transform.localScale = new Vector3(gs, gs * 0.6f, 1f);
        glow.color = new Color(0.4f, 1f, 0.15f, (0.25f + 0.25f * b) * fade);

        // Damarlar büyüyor ve her kalp atışında kızarıyor.
        for (int i = 0; i < veins.Count; i++)
        {
            if (veins[i] == null) continue;
            veinAge[i] += dt;
            // Veins reach full size after 1.5 s, growing from 1.2 to 3.6 in world units.
            float grow = Mathf.Clamp01(veinAge[i] / 1.5f);
            float s = (1.2f + 2.4f * grow) / Mathf.Max(0.001f, Mathf.Abs(transform.lossyScale.x));
            veins[i].transform.localScale = new Vector3(s, s, 1f);
            // Beat reddens a vein by lowering green and blue together and also raises its opacity.
            veins[i].color = new Color(1f, 1f - 0.45f * Beat, 1f - 0.45f * Beat, Mathf.Min(1f, 0.55f + 0.25f * b + 0.35f * Beat) * fade);
        }

        // A fading look still animates but spawns no new pustules, drips or gurgles.
        if (end >= 0f) return;
        int exLayer = SortingLayer.NameToID("explosion");

        // Patlaklar her zaman platformun üstünde doğuyor.
        pustuleTimer -= dt * (0.6f + b);
        if (pustuleTimer <= 0f)
        {
            pustuleTimer = VisualRandom.Range(0.15f, 0.4f);
            var p = TopPoint(VisualRandom.Range(-0.45f, 0.45f));
            // On the default layer, id 0, pustules go to the explosion layer instead.
            var pus = Debris.Spawn(CancerArt.Tumor, p, VisualRandom.Range(0.25f, 0.55f), Color.white, layer == 0 ? exLayer : layer, hi + 2);
            pus.PopIn = 0.35f;
            pus.MaxLife = VisualRandom.Range(0.5f, 0.9f);
            pus.FadeStart = 0.85f;
            if (VisualRandom.Range(0f, 1f) < 0.4f)
            {
                var drip = Debris.Spawn(CancerArt.Dot, p, 0.2f, CancerArt.Toxic, exLayer, 25);
                drip.Velocity = new Vector2(VisualRandom.Range(-2f, 2f), VisualRandom.Range(3f, 6f));
                drip.Gravity = 18f;
                drip.MaxLife = 0.5f;
            }
        }
        dripTimer -= dt;
        if (dripTimer <= 0f)
        {
            dripTimer = VisualRandom.Range(0.12f, 0.35f);
            var p = BottomPoint(VisualRandom.Range(-0.45f, 0.45f));
            var d = Debris.Spawn(CancerArt.Dot, p, VisualRandom.Range(0.15f, 0.28f), new Color(0.55f, 0.95f, 0.2f, 1f), exLayer, 24);
            d.Velocity = Vector2.down * 0.5f;
            d.Gravity = 16f;
            d.MaxLife = 1.2f;
            d.Stretch = true;
        }
        gurgleTimer -= dt;
        if (gurgleTimer <= 0f)
        {
            gurgleTimer = VisualRandom.Range(1.2f, 2.6f);
            CancerSounds.Gurgle(0.45f);
        }
    }

    private void HeartBeat(float dt)
    {
        // Bir atım çarpıyor, kısa duraklama sonra ikincisi: lub-dub.
        float bpm = Asleep ? 48f : Time.time < RaceUntil ? 150f : 72f;
        // Phase advances bpm/60 per second; at 72 bpm that is 1.2 beats per second.
        heartPhase += dt * bpm / 60f;
        lubAge += dt;
        dubAge += dt;
        if (heartPhase >= 1f)
        {
            // Keeps only the fractional part, so a long frame never carries a phase of 1 or more.
            heartPhase -= Mathf.Floor(heartPhase);
            lubAge = 0f;
            dubDone = false;
            DebugBeats++;
            // During a fade beats are still counted and drawn, but the face and sound stay quiet.
            if (end < 0f)
            {
                Face?.Pulse();
                CancerSounds.HeartbeatSoft(bpm > 100f ? 1.15f : 1f);
            }
        }
        // The second beat comes at phase 0.28, about 0.23 s after the first at 72 bpm.
        if (!dubDone && heartPhase >= 0.28f)
        {
            dubDone = true;
            dubAge = 0f;
        }
        // Lub decays as e^-9t and dub as 0.65·e^-11t; the clamp caps their sum when both are
        // fresh.
        Beat = Mathf.Clamp01(Mathf.Exp(-lubAge * 9f) + 0.65f * Mathf.Exp(-dubAge * 11f));
    }

    // Platformun üstü / altı, biçimi ne olursa olsun.
    private Vector2 TopPoint(float frac) => SurfacePoint(frac, true);
    private Vector2 BottomPoint(float frac) => SurfacePoint(frac, false);

    private Vector2 SurfacePoint(float frac, bool top)
    {
        // Falls back to the look's own position when the rounded rectangle is gone.
        if (platform.rr == null || platform.rr.IsDestroyed) return transform.position;
        return (Vector2)(top ? SickEvents.Top(platform, (Fix)frac) : SickEvents.Bottom(platform, (Fix)frac));
    }

    private void RestoreScale()
    {
        // Restores only if the scale is still the one written here, so an outside change is not
        // overwritten.
        if (scaled && platform != null && platform.transform.localScale == applied)
            platform.transform.localScale = baseScale;
        scaled = false;
    }

    private void OnDestroy()
    {
        RestoreScale();
        // Also covers destruction without a fade, where LateUpdate never removed the breath
        // source.
        if (breath != null) Object.Destroy(breath.gameObject);
        if (shapeSprite != null) { Object.Destroy(shapeSprite.texture); Object.Destroy(shapeSprite); }
        Breathing = Mathf.Max(0, Breathing - 1);
    }
}
