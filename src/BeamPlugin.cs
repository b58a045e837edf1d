/*
 * Advances a group of ability systems on every simulation tick, clears their state before each
 * level loads, and draws a short-lived pseudo-3D ring effect. Harmony postfixes on Updater's
 * TickSimulation and PreLevelLoad call each system's Tick and ResetAll in a fixed order. Most
 * systems get the fixed-point step, a few take no argument, and SpaceTrash also gets whether game
 * time is stopped. Ring3D is created through Spawn, which builds four line renderers and a glint
 * sprite. It then redraws itself each frame from Unity's frame time until its life runs out and it
 * destroys itself.
 */
using HarmonyLib;
using MiraVia.Abilities.FreezeRay;
using UnityEngine;

namespace MiraVia.Abilities.CancerBeam
{
    [HarmonyPatch(typeof(Updater), "TickSimulation")]
    internal static class Patch_Updater_TickSimulation_Cancer
    {
        /// <summary>
        /// Runs after the original TickSimulation; Harmony fills deltaTime from the original
        /// method's parameter of the same name.
        /// </summary>
        private static void Postfix(BoplFixedMath.Fix deltaTime)
        {
            CancerItems.Tick();
            CancerBolts.Tick(deltaTime);
            RadSpecials.Tick(deltaTime);
            BallLightnings.Tick(deltaTime);
            RocketSpinners.Tick();
            ReactorModules.Tick(deltaTime);
            PiercingArrows.Tick(deltaTime);
            ToxicTunnels.Tick(deltaTime);
            CometBoulders.Tick(deltaTime);
            RockMitosis.Tick(deltaTime);
            SpikeTentacles.Tick(deltaTime);
            Supernovas.Tick(deltaTime);
            SickPlatforms.Tick(deltaTime);
            SickEvents.Tick(deltaTime);
            RadZones.Tick(deltaTime);
            Radiation.Tick(deltaTime);
            Exposure.Tick(deltaTime);
            PlayerLocks.Tick(deltaTime);
            ChargeAura.Tick();
            // Passes the time-stop flag alongside the step.
            MiraVia.Shared.SpaceTrash.Tick(deltaTime, GameTime.IsTimeStopped());
        }
    }

    [HarmonyPatch(typeof(Updater), "PreLevelLoad")]
    internal static class Patch_Updater_PreLevelLoad_Cancer
    {
        /// <summary>
        /// Runs after PreLevelLoad, so each listed system starts the new level from its reset
        /// state.
        /// </summary>
        private static void Postfix()
        {
            CancerBolts.ResetAll();
            RadSpecials.ResetAll();
            BallLightnings.ResetAll();
            RocketSpinners.ResetAll();
            ReactorModules.ResetAll();
            ToxicTunnels.ResetAll();
            CometBoulders.ResetAll();
            RockMitosis.ResetAll();
            SpikeTentacles.ResetAll();
            Supernovas.ResetAll();
            SickPlatforms.ResetAll();
            RadZones.ResetAll();
            Radiation.ResetAll();
            Exposure.ResetAll();
            PlayerLocks.ResetAll();
            CancerItems.ResetAll();
            ChargeAura.ResetAll();
            MiraVia.Shared.SpaceTrash.ResetAll();
        }
    }
    internal sealed class Ring3D : MonoBehaviour
    {
        /// <summary>
        /// Incremented on each Spawn; nothing shown here decrements it.
        /// </summary>
        internal static int Spawned;
        /// <summary>
        /// Segments per half-ellipse, so each renderer and the shared buffer hold Seg + 1 = 19
        /// points.
        /// </summary>
        private const int Seg = 18;

        private LineRenderer backGlow;
        private LineRenderer backCore;
        private LineRenderer frontGlow;
        private LineRenderer frontCore;
        private SpriteRenderer glint;
        private Vector2 center;
        private Vector2 dir;
        private float r0;
        private float growth;
        private float life;
        private float t;
        private float phase;
        private float spin;

        public static void Spawn(Vector2 at, Vector2 dir, float size, float life, float growth)
        {
            var go = new GameObject("MitarelMod_Ring3D");
            var r = go.AddComponent<Ring3D>();
            r.center = at;
            // A near-zero direction falls back to +x so the ring always has an axis to orient
            // along.
            r.dir = dir.sqrMagnitude > 1e-4f ? dir.normalized : Vector2.right;
            r.r0 = size * 0.5f;
            r.life = life;
            r.growth = growth;
            r.phase = VisualRandom.Range(0f, 6.28f);
            r.spin = VisualRandom.Range(0f, 6.28f);
            // Back halves sit at orders 16–17 and front halves at 25–26, so the glint at 15 or 27
            // can pass behind or in front of the whole ring.
            int layer = SortingLayer.NameToID("effect");
            r.backGlow = r.Line(layer, 16);    // far half
            r.backCore = r.Line(layer, 17);
            r.frontGlow = r.Line(layer, 25);   // near half
            r.frontCore = r.Line(layer, 26);
            var g = new GameObject("Glint").AddComponent<SpriteRenderer>();
            g.transform.SetParent(go.transform, false);
            g.sprite = IceArt.Glow;
            g.sharedMaterial = IceArt.DefaultSpriteMaterial;
            g.sortingLayerID = layer;
            g.sortingOrder = 27;
            r.glint = g;
            Spawned++;
            // Drawing once here gives the renderers valid positions before their first render.
            r.LateUpdate();                    // same-frame first image
        }

        private LineRenderer Line(int layer, int order)
        {
            var go = new GameObject("Half");
            go.transform.SetParent(transform, false);
            var lr = go.AddComponent<LineRenderer>();
            lr.sharedMaterial = IceArt.DefaultSpriteMaterial;
            lr.useWorldSpace = true;
            lr.numCapVertices = 3;
            lr.sortingLayerID = layer;
            lr.sortingOrder = order;
            lr.positionCount = Seg + 1;
            // thick in the middle, tapered at both ends
            lr.widthCurve = new AnimationCurve(
                new Keyframe(0f, 0.35f), new Keyframe(0.5f, 1f), new Keyframe(1f, 0.35f));
            return lr;
        }

        private void LateUpdate()
        {
            float dt = Time.deltaTime;
            t += dt;
            // ph is the fraction of life elapsed; a life of zero makes it infinite on any positive
            // step, so the ring is destroyed at once.
            float ph = t / life;
            if (ph >= 1f) { Destroy(gameObject); return; }

            center += dir * 1.5f * dt;                       // near-stationary, tiny forward pull
            // Example: growth 2 at ph 0.5 gives R = r0 × (1 + 2 × 0.5 × 0.55) = 1.55 × r0.
            float R = r0 * (1f + growth * ph * 0.55f);
            // tilt wobbles between 0.20 and 0.48 rad, so the minor axis swings between about 0.2R
            // and 0.46R, flattening the circle into a nodding ellipse.
            float tilt = 0.34f + 0.14f * Mathf.Sin(t * 10f + phase);
            float minor = R * Mathf.Sin(tilt);
            Vector2 across = new Vector2(-dir.y, dir.x);

            // Alpha holds at 1 for the first quarter of life, then falls linearly to 0; at ph
            // 0.625 it is 0.5.
            float alpha = ph < 0.25f ? 1f : 1f - (ph - 0.25f) / 0.75f;
            // flash drops from 1 to 0 over the first 0.08 s, briefly whitening and thickening the
            // front core.
            float flash = Mathf.Clamp01(1f - t / 0.08f);
            // k is the growth ratio of the current radius; the Max guards against a zero starting
            // size.
            float k = R / Mathf.Max(0.01f, r0);              // width tracks the size
            SetHalf(frontGlow, center, across, R, minor, 0f, 0.55f * k, new Color(0.45f, 1f, 0.3f, 0.35f * alpha));
            SetHalf(frontCore, center, across, R, minor, 0f, (0.2f + 0.12f * flash) * k,
                Color.Lerp(new Color(0.85f, 1f, 0.6f, alpha), new Color(1f, 1f, 1f, alpha), flash));
            // Back halves start at PI, covering the other side of the same ellipse.
            SetHalf(backGlow, center, across, R, minor, Mathf.PI, 0.35f * k, new Color(0.25f, 0.7f, 0.15f, 0.18f * alpha));
            SetHalf(backCore, center, across, R, minor, Mathf.PI, 0.1f * k, new Color(0.3f, 0.8f, 0.22f, 0.55f * alpha));

            // glint racing around the outline; drawn in front or behind depending on its half
            float a = spin + t * 16f;
            // Same parametrisation as SetHalf, whose second axis equals dir, so the glint rides
            // the drawn outline; sin(a) > 0 is the front half's angle range.
            Vector2 glintPos = center + across * (Mathf.Cos(a) * R) + dir * (Mathf.Sin(a) * minor);
            bool front = Mathf.Sin(a) > 0f;
            glint.transform.position = glintPos;
            // Dividing by the sprite's width makes the glint about 0.9·k world units wide in front
            // and 0.5·k behind.
            float gs = (front ? 0.9f : 0.5f) * k / Mathf.Max(0.001f, IceArt.Glow.bounds.size.x);
            glint.transform.localScale = new Vector3(gs, gs, 1f);
            glint.sortingOrder = front ? 27 : 15;
            glint.color = new Color(0.95f, 1f, 0.85f, (front ? 0.9f : 0.35f) * alpha);
        }

        /// <summary>
        /// One static buffer shared by every ring and half, overwritten on each SetHalf call.
        /// </summary>
        private static readonly Vector3[] buf = new Vector3[Seg + 1];

        // start is an angle; each half spans PI from there
        private static void SetHalf(LineRenderer lr, Vector2 c, Vector2 across, float R, float minor,
                                    float start, float width, Color col)
        {
            for (int i = 0; i <= Seg; i++)
            {
                // th sweeps from start to start + PI; with Seg 18 each step is 10 degrees.
                float th = start + Mathf.PI * i / Seg;
                buf[i] = c + across * (Mathf.Cos(th) * R)
                       + new Vector2(across.y, -across.x) * (Mathf.Sin(th) * minor);
            }
            lr.SetPositions(buf);
            lr.widthMultiplier = width;
            // Start and end colours match, so each half is one flat colour and only its width
            // varies along it.
            lr.startColor = col;
            lr.endColor = col;
        }
    }
}
