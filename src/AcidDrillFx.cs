using MiraVia.Abilities.FreezeRay;
using UnityEngine;

namespace MiraVia.Abilities.CancerBeam;

/// <summary>
/// Effects for a tunnel that is being drilled: a pulsing glow at the acid front, vapour rising off the
/// entry, specks thrown from the front, the odd drip of acid, and the sizzle.
/// </summary>
internal sealed class AcidDrillFx : MonoBehaviour
{
    private static AcidDrillFx instance;

    private float fxTimer, soundTimer;
    private SpriteRenderer front;

    public static void Ensure()
    {
        if (instance != null) return;
        GameObject go = new GameObject("MitarelMod_AcidDrill");
        instance = go.AddComponent<AcidDrillFx>();
        instance.front = new GameObject("MitarelMod_AcidFront").AddComponent<SpriteRenderer>();
        instance.front.transform.SetParent(go.transform, false);
        instance.front.sprite = IceArt.Glow;
        instance.front.sharedMaterial = IceArt.DefaultSpriteMaterial;
        instance.front.sortingLayerID = SortingLayer.NameToID("explosion");
        instance.front.sortingOrder = 24;
    }

    private void LateUpdate()
    {
        ToxicTunnels.Tunnel t = null;
        // Only the first tunnel that is drilling and alive gets effects; others drilling at the
        // same time get none.
        foreach (var tt in ToxicTunnels.All) if (tt.Drilling && tt.Alive) { t = tt; break; }
        if (t == null) { front.enabled = false; return; }

        int layer = SortingLayer.NameToID("explosion");
        Vector2 d = t.Dir, entry = t.Entry, exit = t.Exit;
        float rad = (float)t.Radius;

        front.enabled = true;
        front.transform.position = exit;
        // Pulses between 1.2 and 2.0 times the tunnel diameter at about 4.8 Hz; dividing by the
        // glow's width turns the world size into a scale.
        float fs = (1.6f + 0.4f * Mathf.Sin(Time.time * 30f)) * rad * 2f / IceArt.Glow.bounds.size.x;
        front.transform.localScale = new Vector3(fs, fs, 1f);
        front.color = new Color(0.6f, 1f, 0.25f, 0.75f);

        fxTimer -= Time.deltaTime;
        if (fxTimer <= 0f)
        {
            // One burst every 0.05 s, so the spawn rate does not depend on frame rate.
            fxTimer = 0.05f;
            // Vapour off the entry: drifts backwards along the beam and up, growing as it fades.
            var vapour = Debris.Spawn(IceArt.Glow, entry - d * 0.2f + VisualRandom.InsideUnitCircle() * rad * 0.5f,
                                      VisualRandom.Range(0.6f, 1.1f), new Color(0.55f, 0.85f, 0.35f, 0.45f), layer, 23);
            vapour.Velocity = (-d) * VisualRandom.Range(1f, 2.5f) + Vector2.up * VisualRandom.Range(1.5f, 3f);
            vapour.Growth = 1.4f;
            vapour.MaxLife = 0.8f;
            vapour.FadeStart = 0.2f;

            // Fizzing specks thrown up in a spray against the direction of drilling.
            var speck = Debris.Spawn(CancerArt.Dot, exit + VisualRandom.InsideUnitCircle() * rad * 0.6f,
                                     VisualRandom.Range(0.12f, 0.26f),
                                     VisualRandom.Range(0f, 1f) < 0.6f ? CancerArt.Toxic : new Color(0.95f, 1f, 0.6f, 1f),
                                     layer, 25);
            speck.Velocity = (-d + VisualRandom.InsideUnitCircle()) * VisualRandom.Range(2f, 5f);
            speck.Gravity = 14f;
            speck.MaxLife = VisualRandom.Range(0.3f, 0.6f);
            speck.PopIn = 0.1f;

            // Now and then a drip of acid falling from the entry.
            if (VisualRandom.Range(0f, 1f) < 0.3f)
            {
                var drip = Debris.Spawn(CancerArt.Dot, entry + VisualRandom.InsideUnitCircle() * rad * 0.4f,
                                        VisualRandom.Range(0.14f, 0.22f), new Color(0.55f, 0.95f, 0.2f, 1f),
                                        layer, 24);
                drip.Velocity = Vector2.down * 0.6f;
                drip.Gravity = 16f;
                drip.MaxLife = 1f;
                drip.Stretch = true;
            }
        }

        soundTimer -= Time.deltaTime;
        if (soundTimer <= 0f)
        {
            // The sizzle repeats a few times a second while drilling, now and then with a bubble.
            soundTimer = VisualRandom.Range(0.18f, 0.3f);
            CancerSounds.Sizzle();
            if (VisualRandom.Range(0f, 1f) < 0.5f) CancerSounds.Bubble(0.5f);
        }
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}
