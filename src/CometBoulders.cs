/*
 * Turns boulders dropped during a Macho throw by a player who has a Radiation record into comets
 * that thrust forward, then leave a radiation cloud when they hit something and lose speed
 * sharply. The Fire prefix records the thrower, the Drop postfix registers the boulder in a static
 * list and remembers it, and the Fire postfix launches it; the finalizer then clears that shared
 * state. Tick runs thrust and impact detection in fixed-point math each step. Each comet's
 * CometLook component reads Thrust and ThrustDir every frame to draw its aura, leading glow, trail
 * and flame.
 */
using System.Collections.Generic;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;

namespace MiraVia.Abilities.CancerBeam
{
    internal static class CometBoulders
    {
        /// <summary>
        /// Per-comet state kept between ticks: PrevSpeed is last tick's speed for impact detection,
        /// Cooldown blocks repeat impacts, Thrust is the remaining thrust time, and Dir is the
        /// steered thrust direction.
        /// </summary>
        private sealed class Comet
        {
            public Boulder Boulder;
            public RadioactiveMark Mark;
            public Fix PrevSpeed;
            public Fix Cooldown;
            public Fix Thrust;
            public Vec2 Dir;
            public CometLook Look;
        }

        /// <summary>
        /// Registry walked by Tick; entries are dropped there once their boulder is destroyed,
        /// inactive or without a hitbox.
        /// </summary>
        private static readonly List<Comet> comets = new List<Comet>();

        internal static int DebugComets;
        internal static int DebugImpacts;
        internal static int DebugLaunches;
        internal static Fix DebugLaunchSpeed;
        internal static Fix DebugTopSpeed;

        public static int Count
        {
            get { return comets.Count; }
        }

        /// <summary>
        /// Detects comets by the CometLook component on the object, not by membership in the list.
        /// </summary>
        public static bool Is(GameObject go)
        {
            return go != null && go.GetComponent<CometLook>() != null;
        }

        /// <summary>
        /// Registers a boulder at most once, since any existing RadioactiveMark, of any kind, makes
        /// it return early; the mark carries the owner passed on to the impact cloud.
        /// </summary>
        public static void Make(Boulder boulder, int owner)
        {
            if (boulder == null || boulder.IsDestroyed)
                return;
            if (boulder.GetComponent<RadioactiveMark>() != null)
                return;
            var mark = boulder.gameObject.AddComponent<RadioactiveMark>();
            mark.Set(RadioactiveMark.Kind.Comet, owner);
            var c = new Comet { Boulder = boulder, Mark = mark };
            c.Look = CometLook.Attach(boulder);
            comets.Add(c);
            DebugComets++;
            // With slowLaunch false the current velocity is kept unscaled; e.g. velocity (3, 0)
            // gives 9 > 4 and starts thrust, while (1, 1) gives 2 and leaves the boulder under
            // gravity.
            if (boulder.hitbox != null && Vec2.SqrMagnitude(boulder.hitbox.velocity) > (Fix)4) // > 2 — uyku hızı değil
                StartThrust(c, false); // BOŞ/atıldığında (Drop)
        }

        /// <summary>
        /// Linear search by reference; returns null for boulders that were never registered or were
        /// already removed by Tick.
        /// </summary>
        private static Comet Find(Boulder b)
        {
            for (var i = 0; i < comets.Count; i++) { var c = comets[i]; if (c.Boulder == b) return c; }
            return null;
        }

        /// <summary>
        /// Called after Make has run inside the same Fire call, so this restarts the thrust timer
        /// and rescales speed even when Make already began thrusting.
        /// </summary>
        public static void Launch(Boulder boulder)
        {
            var c = Find(boulder);
            if (c != null)
                StartThrust(c, true);
        }

        // slowLaunch: Macho fırlatışında mevcut hızı ölçekle ve sınırla; yerdeyken dokunma.
        private static void StartThrust(Comet c, bool slowLaunch)
        {
            // Gravity is switched off for the thrust time and restored by Thrust once the timer
            // runs out.
            var hb = c.Boulder.hitbox;
            if (hb == null || hb.IsDestroyed)
                return;
            var v = hb.velocity;
            // A resting boulder has no direction, so it thrusts straight up.
            c.Dir = Vec2.NormalizedSafe(v);
            if (c.Dir == Vec2.zero)
                c.Dir = Vec2.up;
            if (slowLaunch)
                hb.velocity = c.Dir * Fix.Min(Vec2.Magnitude(v) * CancerTuning.CometLaunchScale, CancerTuning.CometLaunchMax);
            c.Thrust = CancerTuning.CometThrustTime;
            hb.SetGravityScale(Fix.Zero);
            DebugLaunches++;
            DebugLaunchSpeed = Vec2.Magnitude(hb.velocity);
            DebugTopSpeed = DebugLaunchSpeed;
        }

        public static void Tick(Fix dt)
        {
            // While time is stopped nothing runs, so PrevSpeed and the timers resume unchanged
            // afterwards.
            if (comets.Count == 0 || GameTime.IsTimeStopped())
                return;
            // Iterates backwards so RemoveAt does not skip the next entry.
            for (var i = comets.Count - 1; i >= 0; i--)
            {
                var c = comets[i];
                if (c.Boulder == null || c.Boulder.IsDestroyed || !c.Boulder.gameObject.activeInHierarchy
                    || c.Boulder.hitbox == null)
                {
                    comets.RemoveAt(i);
                    continue;
                }
                if (c.Thrust > Fix.Zero)
                    Thrust(c, dt);
                // Measured after thrust is applied, so this tick's acceleration counts toward the
                // speed compared below.
                var speed = Vec2.Magnitude(c.Boulder.hitbox.velocity);
                if (c.Cooldown > Fix.Zero)
                    c.Cooldown -= dt;
                // An impact is a sudden drop from at least CometMinSpeed to under 45% of the
                // previous tick's speed; e.g. 20 to 8 qualifies because 8 < 9, while 20 to 10 does
                // not.
                if (c.Cooldown <= Fix.Zero && c.PrevSpeed >= CancerTuning.CometMinSpeed && speed < c.PrevSpeed * (Fix)0.45)
                {
                    // For 0.6 time units after an impact no second impact can fire, so bouncing
                    // does not spawn several clouds.
                    c.Cooldown = (Fix)0.6;
                    DebugImpacts++;
                    var at = c.Boulder.hitbox.position;
                    RadZones.Cloud(at, CancerTuning.CometImpactCloud, (Fix)3, c.Mark.Owner); // zemin vurarak düştü
                    if (c.Look != null)
                        c.Look.Impact((Vector2)at, (float)c.PrevSpeed);
                }
                // Updated every tick, including during cooldown, so the next comparison always
                // uses the latest speed.
                c.PrevSpeed = speed;
            }
        }

        /// <summary>
        /// Adds acceleration along Dir for one step, caps speed at CometMaxSpeed, and feeds the
        /// remaining-thrust fraction and direction to the visuals.
        /// </summary>
        private static void Thrust(Comet c, Fix dt)
        {
            var hb = c.Boulder.hitbox;
            c.Thrust -= dt;
            var v = hb.velocity;
            var mag = Vec2.Magnitude(v);
            // Above speed 2, Dir turns toward the actual velocity so thrust follows deflections;
            // e.g. dt 0.02 gives blend 0.1, mixing 90% old direction with 10% current heading.
            if (mag > (Fix)2)
            {
                var blend = Fix.Min(Fix.One, (Fix)5 * dt);
                c.Dir = Vec2.NormalizedSafe(c.Dir * (Fix.One - blend) + v / mag * blend);
            }
            v += c.Dir * CancerTuning.CometThrustAccel * dt;
            mag = Vec2.Magnitude(v);
            // Scales the vector back to CometMaxSpeed without changing its direction.
            if (mag > CancerTuning.CometMaxSpeed)
                v = v / mag * CancerTuning.CometMaxSpeed;
            hb.velocity = v;
            DebugTopSpeed = Fix.Max(DebugTopSpeed, Vec2.Magnitude(v));
            if (c.Look != null)
            {
                c.Look.Thrust = (float)(c.Thrust / CancerTuning.CometThrustTime);
                c.Look.ThrustDir = (Vector2)c.Dir;
            }
            // Clamps the timer to zero and sets gravity scale to exactly one, not to whatever it
            // was before StartThrust.
            if (c.Thrust <= Fix.Zero)
            {
                c.Thrust = Fix.Zero;
                hb.SetGravityScale(Fix.One);
                if (c.Look != null)
                    c.Look.Thrust = 0f;
            }
        }

        internal static bool DebugThrusting(Boulder b)
        {
            var c = Find(b);
            return c != null && c.Thrust > Fix.Zero;
        }

        /// <summary>
        /// Only empties the registry; marks and CometLook components already added stay on their
        /// boulders.
        /// </summary>
        public static void ResetAll()
        {
            comets.Clear();
        }
    }

    // Macho fırlatışı sırasında fırlatanı ve bırakılan kayayı izler; sonunda kometi fırlatır.
    [HarmonyPatch(typeof(MachoThrow2), "Fire")]
    internal static class Patch_Macho_Comet
    {
        /// <summary>
        /// Reads the private playerInfo field of MachoThrow2 to learn who is throwing.
        /// </summary>
        private static readonly AccessTools.FieldRef<MachoThrow2, PlayerInfo> infoRef =
            AccessTools.FieldRefAccess<MachoThrow2, PlayerInfo>("playerInfo");

        /// <summary>
        /// Stays -1 outside a Fire call, so a Drop postfix seeing -1 knows the drop is not part of
        /// a throw.
        /// </summary>
        internal static int Thrower = -1;
        /// <summary>
        /// Set by the Drop postfix when a boulder becomes a comet during this Fire call.
        /// </summary>
        internal static Boulder Made;

        private static void Prefix(MachoThrow2 __instance)
        {
            Thrower = infoRef(__instance).playerId;
            Made = null;
        }

        /// <summary>
        /// Runs after the original Fire has finished, so the boulder's throw velocity is in place
        /// before Launch rescales it.
        /// </summary>
        private static void Postfix()
        {
            if (Made != null)
                CometBoulders.Launch(Made);
        }

        /// <summary>
        /// Harmony runs this after Fire whether or not it threw; it clears the shared state either
        /// way and returns the exception unchanged so it still propagates.
        /// </summary>
        private static System.Exception Finalizer(System.Exception __exception)
        {
            Thrower = -1;
            Made = null;
            return __exception;
        }
    }

    // Yoz bir oyuncunun fırlatışında bırakılan kaya komete dönüşür.
    [HarmonyPatch(typeof(Boulder), "Drop")]
    internal static class Patch_Boulder_Comet
    {
        private static void Postfix(Boulder __instance)
        {
            var owner = Patch_Macho_Comet.Thrower;
            // Drops outside a throw, throws while no radiation is active at all, and throwers
            // without a Radiation record all leave the boulder unchanged.
            if (owner < 0 || !Radiation.Any || __instance == null)
                return;
            if (Radiation.Find(owner) == null)
                return;
            CometBoulders.Make(__instance, owner);
            // Set even when Make returned early; Launch then finds no record and does nothing.
            Patch_Macho_Comet.Made = __instance;
        }
    }

    // Görünüm: nabız atan yeşil ton, gövde üstünde aura, parlak ön uç, iz ve roket ateşi.
    internal sealed class CometLook : MonoBehaviour
    {
        /// <summary>
        /// Owning boulder; once it is destroyed LateUpdate stops updating.
        /// </summary>
        private Boulder boulder;
        private SpriteRenderer[] rens;
        /// <summary>
        /// Original tints of the child renderers, so each frame's pulse blends from them instead of
        /// compounding on last frame's color.
        /// </summary>
        private Color[] colors;
        private SpriteRenderer head;   // parlak ön uç
        private SpriteRenderer aura, flame, flameCore;  // aura + iki katmanlı roket ateşi
        private AudioSource roar;                        // itki döngü sesi
        private float t;
        private float trailTimer;
        private float puffTimer;
        /// <summary>
        /// Previous frame position, used to derive on-screen velocity without reading physics.
        /// </summary>
        private Vector3 last;
        /// <summary>
        /// Written by CometBoulders.Thrust each tick as remaining time divided by CometThrustTime.
        /// </summary>
        public float Thrust;                  // 1 → 0 kalan itki oranı
        /// <summary>
        /// Thrust direction copied from the comet's Dir; the flame is drawn opposite it.
        /// </summary>
        public Vector2 ThrustDir = Vector2.right;

        /// <summary>
        /// Looked up by name on every access.
        /// </summary>
        private static int Layer { get { return SortingLayer.NameToID("explosion"); } } // entity üstü

        public static CometLook Attach(Boulder b)
        {
            var l = b.gameObject.AddComponent<CometLook>();
            l.boulder = b;
            return l;
        }

        private void Start()
        {
            // Includes inactive children, so colors lines up index by index with rens.
            rens = GetComponentsInChildren<SpriteRenderer>(true);
            colors = new Color[rens.Length];
            for (var i = 0; i < rens.Length; i++)
                colors[i] = rens[i].color;
            // The glow sprites are separate root objects, not children, so LateUpdate repositions
            // them every frame and OnDestroy removes them.
            aura = Make(MiraVia.Abilities.FreezeRay.IceArt.Glow, 3);
            head = Make(MiraVia.Abilities.FreezeRay.IceArt.Glow, 6);
            flame = Make(MiraVia.Abilities.FreezeRay.IceArt.Glow, 4);
            flameCore = Make(MiraVia.Abilities.FreezeRay.IceArt.Glow, 5);
            last = transform.position;

            var ring = MiraVia.Abilities.FreezeRay.Debris.Spawn(CancerArt.BoldRing,
                transform.position, 3f, Color.white, Layer, 20);
            ring.Growth = 3f;
            ring.MaxLife = 0.35f;
            CancerSounds.Bubble(0.8f);
        }

        /// <summary>
        /// Each helper renderer uses the shared glow material and the explosion sorting layer;
        /// order decides which of them draws on top.
        /// </summary>
        private SpriteRenderer Make(Sprite sprite, int order)
        {
            var sr = new GameObject("MitarelMod_Comet").AddComponent<SpriteRenderer>();
            sr.sprite = sprite;
            sr.sharedMaterial = MiraVia.Abilities.FreezeRay.IceArt.DefaultSpriteMaterial;
            sr.sortingLayerID = Layer;
            sr.sortingOrder = order;
            return sr;
        }

        public void Impact(Vector2 at, float speed)
        {
            // Unity's overloaded equality returns true once this component is destroyed, even
            // though the comet record still holds the reference.
            if (this == null)
                return;
            // Impact speed maps to 0..1; e.g. speed 15 gives 0.5, making the blast size 6 and the
            // camera shake 0.7.
            var power = Mathf.Clamp01(speed / 30f);
            // parlak yeşil patlama
            var blast = MiraVia.Abilities.FreezeRay.Debris.Spawn(MiraVia.Abilities.FreezeRay.IceArt.Glow,
                at, 4f + 4f * power, new Color(0.7f, 1f, 0.5f, 1f), Layer, 25);
            blast.Growth = 1.8f;
            blast.MaxLife = 0.35f;
            for (var i = 0; i < 2; i++)
            {
                var ring = MiraVia.Abilities.FreezeRay.Debris.Spawn(CancerArt.BoldRing,
                    at, 2f + i, Color.white, Layer, 26);
                ring.Growth = 3.5f + i;
                ring.MaxLife = 0.5f;
            }
            for (var i = 0; i < 18; i++) // taş parçaları
            {
                var chip = MiraVia.Abilities.FreezeRay.Debris.Spawn(
                    MiraVia.Abilities.FreezeRay.IceArt.RandomChunk(), at,
                    MiraVia.Abilities.FreezeRay.VisualRandom.Range(0.25f, 0.6f),
                    new Color(0.45f, 0.75f, 0.3f, 1f), Layer, 24);
                chip.Velocity = MiraVia.Abilities.FreezeRay.VisualRandom.InsideUnitCircle().normalized
                    * MiraVia.Abilities.FreezeRay.VisualRandom.Range(6f, 16f)
                    + Vector2.up * 5f;
                chip.Gravity = 24f;
                chip.Spin = MiraVia.Abilities.FreezeRay.VisualRandom.Range(-700f, 700f);
                chip.MaxLife = MiraVia.Abilities.FreezeRay.VisualRandom.Range(0.6f, 1.1f);
            }
            for (var i = 0; i < 8; i++) // yeşil toz
            {
                var d = MiraVia.Abilities.FreezeRay.Debris.Spawn(MiraVia.Abilities.FreezeRay.IceArt.Glow,
                    (Vector3)(at + MiraVia.Abilities.FreezeRay.VisualRandom.InsideUnitCircle()),
                    MiraVia.Abilities.FreezeRay.VisualRandom.Range(1.5f, 2.5f),
                    new Color(0.3f, 0.6f, 0.2f, 0.5f), Layer, 22);
                d.Velocity = MiraVia.Abilities.FreezeRay.VisualRandom.InsideUnitCircle() * 3f + Vector2.up * 2f;
                d.Growth = 1.2f;
                d.MaxLife = 1.2f;
                d.FadeStart = 0.3f;
            }
            MiraVia.Abilities.FreezeRay.IceVisuals.ShakeCamera(0.4f + 0.6f * power);
            CancerSounds.Squelch(0.6f);
            CancerSounds.Death();
        }

        private void LateUpdate()
        {
            if (rens == null || boulder == null || boulder.IsDestroyed)
                return;
            var dt = Time.deltaTime;
            if (dt <= 0f)
                return;
            t += dt;
            var pos = transform.position;
            // Velocity comes from frame-to-frame movement; the first frame measures from the
            // position stored in Start.
            var vel = (Vector2)(pos - last) / dt;
            last = pos;
            var speed = vel.magnitude;
            // Below CometMinSpeed power is zero, which hides the leading glow and stops the trail;
            // 15 above it reaches full power.
            var power = Mathf.Clamp01((speed - (float)CancerTuning.CometMinSpeed) / 15f);

            // siluet hafif yeşil nabız atar
            var pulse = 0.5f + 0.5f * Mathf.Sin(t * 10f);
            for (var i = 0; i < rens.Length; i++)
            {
                if (rens[i] == null)
                    continue;
                var baseC = colors[i];
                // The blend toward green swings between 40% and 60% as the pulse runs from 0 to 1.
                rens[i].color = Color.Lerp(baseC, new Color(0.6f, 1f, 0.45f, baseC.a), 0.4f + 0.2f * pulse);
            }

            // gövde üstü aura
            var b = rens.Length > 0 && rens[0] != null ? rens[0].bounds : new Bounds(pos, Vector3.one * 2f);
            // Falls back to a 2-unit box when there is no first renderer, and is never below 1, so
            // tiny bounds still get visible effects.
            var size = Mathf.Max(1f, Mathf.Max(b.size.x, b.size.y));
            var c = (Vector2)b.center;
            // World width of the glow sprite; dividing a desired world size by it gives the local
            // scale.
            var unit = MiraVia.Abilities.FreezeRay.IceArt.Glow.bounds.size.x;
            aura.transform.position = c;
            aura.transform.localScale = Vector3.one * size * (1.6f + 0.6f * power) / unit;
            aura.color = new Color(0.4f, 1f, 0.25f, 0.3f + 0.3f * power);

            // parlak ön uç: hareket yönüne bakar
            var dir = speed > 0.01f ? vel / speed : (Vector2.right);
            head.transform.position = c + dir * size * 0.35f;
            head.transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg); // +X önde

            head.transform.localScale = new Vector3(size * (1.2f + 1.2f * power) / unit, size * 0.9f / unit, 1f);
            head.color = new Color(0.9f, 1f, 0.85f, 0.85f * power);

            // Called before the power check so the flame and thruster sound are still updated or
            // shut off when the comet is slow.
            UpdateFlame(c, size, unit, dt);

            if (power <= 0f)
                return;

            trailTimer -= dt;
            // Accumulator loop: one trail particle per 0.012 s, so a long frame spawns several;
            // e.g. dt 0.05 gives four or five.
            while (trailTimer <= 0f)
            {
                trailTimer += 0.012f;
                var at = c - dir * size * 0.4f + MiraVia.Abilities.FreezeRay.VisualRandom.InsideUnitCircle() * size * 0.25f;
                var roll = MiraVia.Abilities.FreezeRay.VisualRandom.Range(0f, 1f);
                // About 30% white, 45% green and 25% purple particles.
                var col = roll < 0.3f ? new Color(0.95f, 1f, 0.9f, 0.7f)
                    : roll < 0.75f ? new Color(0.4f, 1f, 0.3f, 0.6f)
                    : new Color(0.7f, 0.35f, 1f, 0.5f);
                var d = MiraVia.Abilities.FreezeRay.Debris.Spawn(MiraVia.Abilities.FreezeRay.IceArt.Glow,
                    at, size * MiraVia.Abilities.FreezeRay.VisualRandom.Range(0.6f, 1.1f), col, Layer, 2);
                d.Velocity = -dir * speed * 0.25f + MiraVia.Abilities.FreezeRay.VisualRandom.InsideUnitCircle(); // taş önde, iz arkada: HER ZAMAN kuyruk
                d.Growth = 0.9f;
                d.MaxLife = MiraVia.Abilities.FreezeRay.VisualRandom.Range(0.4f, 0.8f) * (0.6f + power);
                d.FadeStart = 0.15f;
            }
            // iz parıltısı
            if (MiraVia.Abilities.FreezeRay.VisualRandom.Range(0f, 1f) < dt * 25f)
            {
                var glint = MiraVia.Abilities.FreezeRay.Debris.Spawn(CancerArt.Dot, c, 0.35f,
                    new Color(0.6f, 0.9f, 1f, 0.9f), Layer, 1);
                glint.Velocity = -dir * speed * 0.9f;
                glint.MaxLife = 0.35f;
                glint.Stretch = true;
            }
            // kıvılcımlar
            if (MiraVia.Abilities.FreezeRay.VisualRandom.Range(0f, 1f) < dt * 30f)
            {
                var s = MiraVia.Abilities.FreezeRay.Debris.Spawn(CancerArt.Dot,
                    c + MiraVia.Abilities.FreezeRay.VisualRandom.InsideUnitCircle() * size * 0.4f,
                    0.2f, CancerArt.Core, Layer, 7);
                s.Velocity = -dir * speed * 0.4f + MiraVia.Abilities.FreezeRay.VisualRandom.InsideUnitCircle() * 5f;
                s.Gravity = 8f;
                s.MaxLife = 0.4f;
                s.Stretch = true;
            }
        }

        // iki katmanlı roket ateşi, duman ve kıvılcımlar
        private void UpdateFlame(Vector2 c, float size, float unit, float dt)
        {
            // Thrust above zero is the only thing that shows the flame; when it ends, the looping
            // sound is destroyed and Fizzle plays once on that change.
            var burning = Thrust > 0f;
            flame.enabled = flameCore.enabled = burning;
            if (!burning)
            {
                if (roar != null) { Object.Destroy(roar.gameObject); roar = null; CancerSounds.Fizzle(); }
                return;
            }
            // The sound starts and the camera shakes only on the first burning frame, while roar
            // is still null.
            if (roar == null)
            {
                roar = CancerSounds.StartThruster();
                MiraVia.Abilities.FreezeRay.IceVisuals.ShakeCamera(0.25f);
            }
            // Pitch runs from 0.85 at full thrust to 1.2 as Thrust reaches zero, plus a small
            // wobble.
            if (roar != null) roar.pitch = 0.85f + 0.35f * (1f - Thrust) + 0.05f * Mathf.Sin(t * 30f); // itki azaldıkça ses incelir
            var d = ThrustDir.sqrMagnitude > 0.01f ? ThrustDir.normalized : Vector2.right;
            var flicker = 0.8f + 0.2f * Mathf.Sin(t * 47f) + 0.1f * Mathf.Sin(t * 83f);
            // The flame is longest while at least half the thrust remains; e.g. Thrust 0.25 gives
            // 2.2 times size before flicker, and flicker alone ranges 0.5 to 1.1.
            var len = size * (1.6f + 1.2f * Mathf.Min(1f, Thrust * 2f)) * flicker;
            var ang = Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg;
            // dış katman: yeşil roket ateşi
            flame.transform.position = c - d * (size * 0.45f + len * 0.45f);
            flame.transform.rotation = Quaternion.Euler(0f, 0f, ang);
            flame.transform.localScale = new Vector3(len / unit, size * 0.75f / unit, 1f);
            flame.color = new Color(0.4f, 1f, 0.25f, 0.85f);
            // iç çekirdek: beyaz-sıcak
            flameCore.transform.position = c - d * (size * 0.45f + len * 0.25f);
            flameCore.transform.rotation = Quaternion.Euler(0f, 0f, ang);
            flameCore.transform.localScale = new Vector3(len * 0.55f / unit, size * 0.35f / unit, 1f);
            flameCore.color = new Color(0.95f, 1f, 0.9f, 0.95f);

            puffTimer -= dt;
            // Same accumulator pattern as the trail, one ember per 0.025 s, each with a 50% chance
            // of an added spark.
            while (puffTimer <= 0f)
            {
                puffTimer += 0.025f;
                var c2 = c - d * (size * 0.5f + len) + MiraVia.Abilities.FreezeRay.VisualRandom.InsideUnitCircle() * (size * 0.2f);
                var ember = MiraVia.Abilities.FreezeRay.Debris.Spawn(MiraVia.Abilities.FreezeRay.IceArt.Glow, c2,
                    size * MiraVia.Abilities.FreezeRay.VisualRandom.Range(0.5f, 0.9f),
                    new Color(0.35f, 0.5f, 0.3f, 0.35f), Layer, 1);
                ember.Velocity = -d * MiraVia.Abilities.FreezeRay.VisualRandom.Range(3f, 7f)
                    + MiraVia.Abilities.FreezeRay.VisualRandom.InsideUnitCircle() * 1.5f;
                ember.Growth = 1.4f;
                ember.MaxLife = MiraVia.Abilities.FreezeRay.VisualRandom.Range(0.5f, 0.9f);
                ember.FadeStart = 0.1f;
                if (MiraVia.Abilities.FreezeRay.VisualRandom.Range(0f, 1f) < 0.5f)
                {
                    var spark = MiraVia.Abilities.FreezeRay.Debris.Spawn(CancerArt.Dot, c2, 0.18f,
                        CancerArt.Core, Layer, 7);
                    spark.Velocity = -d * MiraVia.Abilities.FreezeRay.VisualRandom.Range(12f, 22f)
                        + MiraVia.Abilities.FreezeRay.VisualRandom.InsideUnitCircle() * 5f;
                    spark.Gravity = 10f;
                    spark.MaxLife = 0.35f;
                    spark.Stretch = true;
                }
            }
        }

        /// <summary>
        /// The helper renderers and sound live outside this object's hierarchy, so they would
        /// outlast it without these explicit destroys.
        /// </summary>
        private void OnDestroy()
        {
            if (head != null) Object.Destroy(head.gameObject);
            if (aura != null) Object.Destroy(aura.gameObject);
            if (flame != null) Object.Destroy(flame.gameObject);
            if (flameCore != null) Object.Destroy(flameCore.gameObject);
            if (roar != null) Object.Destroy(roar.gameObject);
        }
    }
}
