/*
 * Draws one falling particle owned by RadSpecials and moves it each frame to the particle's
 * fixed-point position, so the simulation decides where it goes and this class only follows.
 * Create builds a root with two child sprites, glow under body. LateUpdate restyles them each
 * frame: a lump pulses, spins and leaves a trail, and a mote is drawn as a thin streak along its
 * velocity. Splash adds a one-off burst, and Finish only flags the object so the next LateUpdate
 * destroys it.
 */
using BoplFixedMath;
using MiraVia.Abilities.FreezeRay;
using UnityEngine;

namespace MiraVia.Abilities.CancerBeam;

/// <summary>
/// One piece of fallout: a drifting mote (RadRain) that seeps, or a lump of
/// fission product (Fallout) that falls. Only the position is read from the
/// particle; the dribble trail and the splat are just looks.
/// </summary>
internal sealed class FalloutVisual : MonoBehaviour
{
    private RadSpecials.Particle p;
    private SpriteRenderer body, glow;
    private float t, trailTimer, spin;
    private bool done;

    private static int Layer => SortingLayer.NameToID("explosion");
    public static FalloutVisual Create(RadSpecials.Particle p)
    {
        var go = new GameObject(p.Lump ? "MitarelMod_FalloutLump" : "MitarelMod_RadRain");
        var v = go.AddComponent<FalloutVisual>();
        v.p = p;
        v.glow = v.Sprite(IceArt.Glow, 20);
        v.body = v.Sprite(p.Lump ? CancerArt.Tumor : CancerArt.Dot, 22);
        // Spin is in degrees per second. LateUpdate multiplies it by the frame time.
        v.spin = VisualRandom.Range(-600, 600);
        go.transform.position = (Vector2)p.Pos;
        return v;
    }

    private SpriteRenderer Sprite(Sprite sprite, int order)
    {
        var sr = new GameObject("Part").AddComponent<SpriteRenderer>();
        sr.transform.SetParent(transform, false);
        sr.sprite = sprite;
        sr.sharedMaterial = IceArt.DefaultSpriteMaterial;
        sr.sortingLayerID = Layer;
        sr.sortingOrder = order;
        return sr;
    }

    /// <summary>The lump hits something: a small flat burst and the splat.</summary>
    public void Splash(bool onGround)
    {
        // Unity's overloaded equality makes a destroyed component compare equal to null, so a call
        // after destruction returns early.
        if (this == null) return;
        Vector2 at = (Vector2)p.Pos;
        for (int i = 0; i < (p.Lump ? 10 : 3); i++)
        {
            var d = Debris.Spawn(CancerArt.Dot, at, VisualRandom.Range(0.12f, 0.28f),
                i % 2 == 0 ? CancerArt.Core : CancerArt.Glow, Layer, 23);
            // Landing on ground throws drops up to 6 units per second upward, against 3 for other
            // hits.
            d.Velocity = new Vector2(VisualRandom.Range(-4, 4), VisualRandom.Range(1f, onGround ? 6f : 3f));
            d.Gravity = 18;
            d.MaxLife = VisualRandom.Range(0.25f, 0.5f);
        }
        if (p.Lump)
        {
            var pool = Debris.Spawn(IceArt.Glow, at, 2.4f, new Color(0.55f, 1f, 0.3f, 0.8f), Layer, 21);
            pool.Growth = 1.8f;
            pool.MaxLife = 0.25f;
            CancerSounds.Bubble(0.7f);
        }
    }

    public void Finish()
    {
        // Destruction is left to LateUpdate, so the object lasts until the end of that frame.
        if (this != null) done = true;
    }

    private void LateUpdate()
    {
        if (done) { Destroy(gameObject); return; }
        float dt = Time.deltaTime;
        t += dt;
        Vector2 pos = (Vector2)p.Pos, vel = (Vector2)p.Vel;
        transform.position = pos;
        if (p.Lump)
        {
            // The lump's scale swings between 0.67 and 0.83.
            body.transform.localScale = Vector3.one * (0.75f + 0.08f * Mathf.Sin(t * 20));
            body.transform.Rotate(0, 0, spin * dt);
            body.color = Color.Lerp(Color.white, new Color(0.8f, 1f, 0.5f, 1), 0.5f + 0.5f * Mathf.Sin(t * 12));
            // Dividing by the sprite's width sizes the glow in world units, so it is 1.8 units
            // wide whatever size the texture is.
            float g = 1.8f / IceArt.Glow.bounds.size.x;
            glow.transform.localScale = new Vector3(g, g, 1);
            glow.color = new Color(0.45f, 1f, 0.25f, 0.6f);

            trailTimer -= dt;
            if (trailTimer <= 0)
            {
                // The timer is reset rather than added to, so each frame spawns at most one trail
                // blob.
                trailTimer = 0.02f;
                var d = Debris.Spawn(IceArt.Glow, pos, 0.8f, new Color(0.45f, 1f, 0.25f, 0.45f), Layer, 19);
                d.Growth = -1f;
                d.MaxLife = 0.3f;
            }
        }
        else
        {
            // The long axis follows the velocity. At zero velocity Atan2 returns 0, so the streak
            // points right.
            body.transform.rotation = Quaternion.Euler(0, 0, Mathf.Atan2(vel.y, vel.x) * Mathf.Rad2Deg);
            body.transform.localScale = new Vector3(1.1f, 0.22f, 1);
            body.color = new Color(0.7f, 1f, 0.45f, 0.95f);
            float g = 0.9f / IceArt.Glow.bounds.size.x;
            glow.transform.localScale = new Vector3(g, g, 1);
            glow.color = new Color(0.45f, 1f, 0.25f, 0.35f);
        }
    }
}
