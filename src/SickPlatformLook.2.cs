using System;
using System.Collections.Generic;
using BoplFixedMath;
using MiraVia.Abilities.FreezeRay;
using UnityEngine;

namespace MiraVia.Abilities.CancerBeam;

// Dresses a platform as sick flesh: a sickly glow under it, a live tint of its sprite, the veins
// that crawl out once it has been struck, and a breath and heartbeat that swell it.
internal sealed class SickPlatformLook : MonoBehaviour
{
    private const float Cycle = 2.8f;

    private StickyRoundedRectangle platform;
    private SpriteRenderer ren, tint, glow;
    private SpriteMask mask;
    private AudioSource breath;
    private float breathVolume;
    private float t, pustuleTimer, dripTimer, gurgleTimer;
    private Vector3 baseScale, applied;
    private bool scaled;
    public SickFace Face;
    public Color TintColor;
    public float Convulse;
    public float Beat;
    // Until this time the heart races at 150 bpm.
    public float RaceUntil;
    internal int DebugBeats;
    // How deep the breath is, 0..1.
    public float BreathLevel;
    private readonly List<SpriteRenderer> veins = new List<SpriteRenderer>();
    private readonly List<float> veinAge = new List<float>();
    // Time since healing began; negative while the sickness is still on.
    private float end = -1f;
    // The pulse: ~72 bpm, a lub and a diminished dubb after it.
    private float heartPhase = 0.6f;
    private float lubAge = 9f, dubAge = 9f;
    private bool dubDone = true;
    // A sleeping platform breathes slowly and its heart drops to 48 bpm.
    public bool Asleep;
    // How many platforms are breathing at all.
    internal static int Breathing;
    // Extra per-axis scale applied on top of the breath.
    public Vector2 Morph = Vector2.one;
    // How much of the look shows, 0..1.
    public float Visible = 1f;
    private int layer, hi;

    public static SickPlatformLook Attach(StickyRoundedRectangle p)
    {
        // A platform keeps a single look. Striking it again reuses that look, calls off any
        // healing and revives the face.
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
        if (ren == null) return;
        layer = ren.sortingLayerID;
        hi = ren.sortingOrder;
        foreach (var r in platform.GetComponentsInChildren<SpriteRenderer>())
            if (r != null && r.sortingLayerID == layer && !r.name.StartsWith("MitarelMod_")) hi = Mathf.Max(hi, r.sortingOrder);
        glow = Make("Glow", IceArt.Glow, ren.sortingOrder - 1);
        tint = Make("Tint", ren.sprite, hi + 1);
        tint.flipX = ren.flipX; tint.flipY = ren.flipY;
        // Simple sprites get a mask of their own shape, so the veins stay on the platform.
        if (ren.drawMode == SpriteDrawMode.Simple)
        {
            var maskGo = new GameObject("MitarelMod_SickMask");
            maskGo.layer = platform.gameObject.layer;
            maskGo.transform.SetParent(transform, false);
            mask = maskGo.AddComponent<SpriteMask>();
            mask.sprite = ren.sprite;
            mask.isCustomRangeActive = true;
            mask.frontSortingLayerID = layer;
            mask.backSortingLayerID = layer;
            // The mask range hi+2..hi+4 takes in the veins drawn at hi+3.
            mask.frontSortingOrder = hi + 4;
            mask.backSortingOrder = hi + 2;
            maskGo.transform.localScale = new Vector3(ren.flipX ? -1 : 1, ren.flipY ? -1 : 1, 1f);
        }
        Face = SickFace.Create(this, platform, ren, layer, hi);
        // The starting volume counts as full, and the healing fade scales down from it.
        breath = CancerSounds.StartBreath(); breathVolume = breath != null ? breath.volume : 0f;
        Breathing++;
    }

    private SpriteRenderer Make(string name, Sprite s, int order)
    {
        var go = new GameObject("MitarelMod_Sick" + name);
        go.transform.SetParent(transform, false);
        var r = go.AddComponent<SpriteRenderer>();
        r.sprite = s;
        r.sharedMaterial = IceArt.DefaultSpriteMaterial;
        r.sortingLayerID = layer;
        r.sortingOrder = order;
        // Each sprite starts invisible until the first LateUpdate gives it a color.
        r.color = Color.clear;
        return r;
    }

    // First contact is a wound: the thing breaks open and roots into the surface.
    public void Wound(Vector2 at)
    {
        // A destroyed Unity object compares equal to null, so calls on a look already gone do
        // nothing.
        if (this == null || ren == null) return;
        end = -1f; // a fresh wound calls off any healing
        int flesh = SortingLayer.NameToID("explosion");
        for (int i = 0; i < 3; i++)
        {
            var v = Make("Vein", CancerArt.Veins, hi + 3);
            if (mask != null) v.maskInteraction = SpriteMaskInteraction.VisibleInsideMask;
            v.transform.position = at + VisualRandom.InsideUnitCircle() * 0.6f;
            v.transform.rotation = Quaternion.Euler(0, 0, VisualRandom.Range(0f, 360f));
            veins.Add(v); veinAge.Add(0f);
        }
        for (int i = 0; i < 14; i++)
        {
            var b = Debris.Spawn(CancerArt.Tumor, at, VisualRandom.Range(0.2f, 0.45f), Color.white, flesh, 26);
            b.Velocity = VisualRandom.InsideUnitCircle() * 7f + Vector2.up * 4f;
            b.Gravity = 22f;
            b.Spin = VisualRandom.Range(-500f, 500f);
            b.MaxLife = VisualRandom.Range(0.5f, 0.9f);
        }
        var ring = Debris.Spawn(CancerArt.BoldRing, at, 1.2f, Color.white, flesh, 27);
        ring.Growth = 3f; ring.MaxLife = 0.4f;
        CancerSounds.Squelch(1f);
        CancerSounds.Gurgle(0.8f);
    }

    // Fades the look out and lets the face heal.
    public void Heal()
    {
        // Healing already under way is not restarted by a second call.
        if (this != null && end < 0f) end = 0f;
        if (this != null && Face != null) Face.Heal();
    }

    // Inhale, then exhale.
    private float Breath()
    {
        // This is the position in a 2.8 s cycle. At t = 4.2, p = 1.4 / 2.8 = 0.5, the top of the
        // inhale.
        float p = (t % Cycle) / Cycle;
        if (p < 0.5f) return Mathf.SmoothStep(0f, 1f, p / 0.5f);
        return 1f - Mathf.SmoothStep(0f, 1f, (p - 0.5f) / 0.5f);
    }

    private void LateUpdate()
    {
        if (platform == null || platform.IsDestroyed || ren == null)
        {
            Destroy(gameObject);
            return;
        }
        float dt = Time.deltaTime;
        t += dt;
        float seen = 1f;
        if (end >= 0f)
        {
            end += dt;
            // The fade runs over 1.2 s of healing, so end = 0.6 gives seen = 0.5.
            seen = 1f - Mathf.Clamp01(end / 1.2f);
            if (breath != null) breath.volume = breathVolume * seen;
            if (end >= 1.2f)
            {
                RestoreScale();
                if (breath != null) Destroy(breath.gameObject);
                Destroy(gameObject);
                return;
            }
        }
        else
        {
            // Fades in over the first moments.
            seen = Mathf.Clamp01(t / 0.6f);
            if (breath != null) breath.volume = breathVolume;
        }
        float level = Asleep ? 0.3f + 0.15f * Mathf.Sin(t * 1.1f)
            : breath != null && breath.clip != null && breath.isPlaying
            ? CancerSounds.EnvelopeAt(breath.clip, breath.time) : Breath();
        BreathLevel = level;
        HeartBeat(dt);

        seen *= Visible;
        // The platform's own scale is the base unless it is still the one set here last frame.
        Vector3 current = platform.transform.localScale;
        // Another component may have rescaled the platform since last frame. If so, its new scale
        // becomes the base. Otherwise the base stays put, so the swell never compounds on itself.
        if (!scaled || current != applied) baseScale = current;
        // Breath and heartbeat swell it, more in height than in width.
        float swell = 1f + ((level - 0.35f) * 0.1f + Beat * 0.075f) * seen;
        // A convulsion trades width for height back and forth quickly.
        float tremble = Convulse * 0.08f * Mathf.Sin(t * 27f) * seen;
        applied = new Vector3(
            baseScale.x * (1f + (swell - 1f) * 0.6f) * Morph.x * (1f - tremble),
            baseScale.y * swell * Morph.y * (1f + tremble * 1.4f),
            baseScale.z);
        platform.transform.localScale = applied;
        scaled = true;

        // Sickly yellow-green, brighter on the inhale.
        Color tc = Color.Lerp(new Color(0.45f, 0.8f, 0.12f, 1f), new Color(0.7f, 0.9f, 0.25f, 1f), level);
        tc.a = (0.4f + 0.18f * level) * seen;
        tint.sprite = ren.sprite;
        tint.color = tc;
        TintColor = tc;

        var b = ren.bounds;
        float span = Mathf.Max(b.size.x, b.size.y);
        glow.transform.position = b.center;
        // Behind the platform, a bit wider than it.
        float gs = span * 1.3f / IceArt.Glow.bounds.size.x / Mathf.Max(0.001f, Mathf.Abs(transform.lossyScale.x));
        glow.transform.localScale = new Vector3(gs, gs * 0.6f, 1f);
        glow.color = new Color(0.4f, 1f, 0.15f, (0.25f + 0.25f * level) * seen);

        for (int i = 0; i < veins.Count; i++)
        {
            if (veins[i] == null) continue;
            veinAge[i] += dt;
            // They creep outward over a second and a half.
            float grow = Mathf.Clamp01(veinAge[i] / 1.5f);
            // The vein size is compensated the same way, growing from 1.2 to 3.6 world units over
            // 1.5 s.
            float ls = (1.2f + 2.4f * grow) / Mathf.Max(0.001f, Mathf.Abs(transform.lossyScale.x));
            veins[i].transform.localScale = new Vector3(ls, ls, 1f);
            veins[i].color = new Color(1f, 1f - 0.45f * Beat, 1f - 0.45f * Beat,
                Mathf.Min(1f, 0.55f + 0.25f * level + 0.35f * Beat) * seen);
        }

        // Once healing begins, no new pustules, drips or gurgles spawn. The existing ones just
        // fade.
        if (end >= 0f) return;
        int flesh = SortingLayer.NameToID("explosion");
        // The timer runs 0.6 to 1.6 times real time, so pustules come faster on the inhale.
        pustuleTimer -= dt * (0.6f + level);
        if (pustuleTimer <= 0f)
        {
            pustuleTimer = VisualRandom.Range(0.15f, 0.4f);
            var spot = TopPoint(VisualRandom.Range(-0.45f, 0.45f));
            var bump = Debris.Spawn(CancerArt.Tumor, spot, VisualRandom.Range(0.25f, 0.55f), Color.white,
                layer == 0 ? flesh : layer, hi + 2);
            bump.PopIn = 0.35f;            // rises out of the tissue rather than appearing
            bump.MaxLife = VisualRandom.Range(0.5f, 0.9f);
            bump.FadeStart = 0.85f;        // and settles back in on itself
            if (VisualRandom.Range(0f, 1f) < 0.4f)
            {
                var fume = Debris.Spawn(CancerArt.Dot, spot, 0.2f, CancerArt.Toxic, flesh, 25);
                fume.Velocity = new Vector2(VisualRandom.Range(-2f, 2f), VisualRandom.Range(3f, 6f));
                fume.Gravity = 18f;
                fume.MaxLife = 0.5f;
            }
        }
        dripTimer -= dt;
        if (dripTimer <= 0f)
        {
            dripTimer = VisualRandom.Range(0.12f, 0.35f);
            var spot = BottomPoint(VisualRandom.Range(-0.45f, 0.45f));
            // A drop falls under its own weight.
            var drop = Debris.Spawn(CancerArt.Dot, spot, VisualRandom.Range(0.15f, 0.28f),
                new Color(0.55f, 0.95f, 0.2f, 1f), flesh, 24);
            drop.Velocity = Vector2.down * 0.5f;
            drop.Gravity = 16f;
            drop.MaxLife = 1.2f;
            drop.Stretch = true;           // drawn as a streak
        }
        // A quiet, irregular murmur under the breath.
        gurgleTimer -= dt;
        if (gurgleTimer <= 0f)
        {
            gurgleTimer = VisualRandom.Range(1.2f, 2.6f);
            CancerSounds.Gurgle(0.45f);
        }
    }

    // The pulse: two beats, 72 bpm normally, 150 while racing and 48 while asleep.
    private void HeartBeat(float dt)
    {
        // Racing lasts while the game clock is before RaceUntil, and sleep overrides it.
        float bpm = Asleep ? 48f : Time.time < RaceUntil ? 150f : 72f;
        heartPhase += dt * bpm / 60f;
        lubAge += dt; dubAge += dt;
        if (heartPhase >= 1f)
        {
            // Only the fractional overshoot is kept. A frame long enough to cover several cycles
            // still fires a single lub.
            heartPhase -= Mathf.Floor(heartPhase);
            lubAge = 0f; dubDone = false;
            DebugBeats++;
            // While healing, the pulse still drives Beat, but the face no longer pulses and the
            // heart is silent.
            if (end < 0f) { Face?.Pulse(); CancerSounds.HeartbeatSoft(bpm > 100f ? 1.15f : 1f); }
        }
        // The dubb follows at 0.28 of the cycle. At 72 bpm that is 0.28 * 60 / 72, about 0.23 s
        // after the lub.
        if (!dubDone && heartPhase >= 0.28f) { dubDone = true; dubAge = 0f; }
        // Both thumps decay exponentially, and the clamp caps them where they overlap. Right on a
        // lub with an old dubb, Beat is about 1. Right on the dubb, 0.23 s after the lub, it is
        // exp(-2.1) + 0.65, about 0.77.
        Beat = Mathf.Clamp01(Mathf.Exp(-lubAge * 9f) + 0.65f * Mathf.Exp(-dubAge * 11f));
    }

    // A point on the platform's own face, anywhere along its span.
    private Vector2 TopPoint(float frac) => SurfacePoint(frac, true);
    private Vector2 BottomPoint(float frac) => SurfacePoint(frac, false);

    private Vector2 SurfacePoint(float frac, bool top)
    {
        // Follows the platform's real surface rather than its sprite's flat quad.
        if (platform.rr == null || platform.rr.IsDestroyed) return transform.position;
        // The fraction is converted to the game's fixed-point type for the surface lookup.
        return (Vector2)(top ? SickEvents.Top(platform, (Fix)frac) : SickEvents.Bottom(platform, (Fix)frac));
    }

    private void RestoreScale()
    {
        // The scale is put back only if it is still what this component set, so a scale changed
        // elsewhere is left alone.
        if (scaled && platform != null && platform.transform.localScale == applied) platform.transform.localScale = baseScale;
        scaled = false;
    }

    private void OnDestroy()
    {
        RestoreScale();
        if (breath != null) Destroy(breath.gameObject);
        // The count is clamped at zero.
        Breathing = Mathf.Max(0, Breathing - 1);
    }
}
