/*
 * Runs a charge phase for the cancer beam gun. A Harmony postfix on entering the ability attaches
 * or reuses a ChargeState, registers it in a static list of slowing fields and starts a visual. A
 * Harmony prefix on each sim update advances the charge clock, and ends the charge when the button
 * is released or the gun has fired. ChargeAura.Slow scans the registered fields to give a player's
 * speed multiplier, and ChargeAura.Tick prunes fields that are no longer live. ChargeVisual is a
 * separate GameObject that reads the gun's ChargeState every frame to draw, spawn particles and
 * play sounds, then fades out over 0.2 seconds once the charge ends.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BoplFixedMath;
using HarmonyLib;
using MiraVia.Abilities.FreezeRay;
using UnityEngine;

namespace MiraVia.Abilities.CancerBeam
{
    /// <summary>
    /// The cancerous beam's slowing aura: while a beam charges, players other than its
    /// owner who stand inside its field are slowed. The range and strength scale with
    /// the charge power.
    /// </summary>
    internal static class ChargeAura
    {
        /// <summary>
        /// Shared by all guns and holds each ChargeState at most once. An entry stays listed after
        /// it stops being live until Tick or ResetAll removes it, so Slow must re-check liveness
        /// itself.
        /// </summary>
        static readonly System.Collections.Generic.List<ChargeState> active = new();

        public static bool Any => active.Count > 0;

        public static void Add(ChargeState cs)
        {
            // A gun that enters its ability again reuses its ChargeState, and this check keeps it
            // from being listed twice.
            if (!active.Contains(cs)) active.Add(cs);
        }

        /// <summary>
        /// Linear interpolation from the minimum to the maximum radius: power 0 gives the minimum,
        /// 1 the maximum, and 0.5 the midpoint. Power is not clamped here, so values outside 0..1
        /// extrapolate.
        /// </summary>
        public static Fix RadiusFor(Fix power) =>
            CancerTuning.AuraMinRadius + (CancerTuning.AuraMaxRadius - CancerTuning.AuraMinRadius) * power;

        /// <summary>
        /// Returns a speed multiplier rather than a slow amount, so the interpolated slow fraction
        /// is subtracted from one. A slow fraction of 0.4 yields a multiplier of 0.6.
        /// </summary>
        public static Fix SlowFor(Fix power) =>
            Fix.One - (CancerTuning.AuraMinSlow +
                       (CancerTuning.AuraMaxSlow - CancerTuning.AuraMinSlow) * power);
        /// <summary>
        /// The null test comes first because ChargeState is a Unity component, and the overloaded
        /// == also treats a destroyed component as null before its fields are read.
        /// </summary>
        internal static bool Live(ChargeState cs) => cs != null && cs.Active && cs.Body != null && !cs.Body.IsDestroyed && cs.gameObject.activeInHierarchy;

        /// <summary>
        /// The result is the smallest multiplier, meaning the strongest slow, among live fields
        /// owned by other players that reach the target. Fix.One means unslowed and is also
        /// returned when there are no fields or the player id is unknown.
        /// </summary>
        public static Fix Slow(int playerId)
        {
            if (active.Count == 0) return Fix.One;
            Player target = PlayerHandler.Get().GetPlayer(playerId);
            if (target == null) return Fix.One;

            Fix best = Fix.One;
            foreach (var cs in active)
            {
                if (!Live(cs) || cs.Owner == playerId) continue;
                Fix power = cs.Power;
                // the field reaches a little further for larger players
                Fix range = RadiusFor(power) + (Fix)0.8 * target.Scale;
                // Compares squared distance with squared range to avoid a square root. With a
                // range of 3.8, a player 3.5 away gives 12.25 ≤ 14.44 and is inside.
                if (Vec2.SqrMagnitude(target.Position - cs.Body.position) <= range * range)
                    best = Fix.Min(best, SlowFor(power));
            }
            return best;
        }

        /// <summary>Drop fields that are no longer live — released, fired, or whose gun
        /// went away.</summary>
        public static void Tick()
        {
            // Iterates backwards so that RemoveAt does not shift the next unchecked entry into the
            // current index and skip it.
            for (int i = active.Count - 1; i >= 0; i--)
                if (!Live(active[i])) active.RemoveAt(i);
        }

        /// <summary>
        /// Clears every field whether it is live or not; the ChargeState components themselves are
        /// left on their guns.
        /// </summary>
        public static void ResetAll() => active.Clear();
    }

    [HarmonyPatch]
    internal static class Patch_GunTransform_CancerCharge
    {
        /// <summary>
        /// Diagnostics updated only on a button release: the number of releases, those at power ≥
        /// one, and the last released power.
        /// </summary>
        internal static int DebugShots;
        internal static int DebugFullShots;
        internal static Fix DebugLastPower;

        /// <summary>
        /// These accessors read private GunTransform fields by name through Harmony, so they depend
        /// on those field names and types existing.
        /// </summary>
        static readonly AccessTools.FieldRef<GunTransform, bool> hasFiredRef =
            AccessTools.FieldRefAccess<GunTransform, bool>("hasFired");
        static readonly AccessTools.FieldRef<GunTransform, Player> playerRef =
            AccessTools.FieldRefAccess<GunTransform, Player>("player");
        static readonly AccessTools.FieldRef<GunTransform, PlayerInfo> infoRef =
            AccessTools.FieldRefAccess<GunTransform, PlayerInfo>("playerInfo");

        // The charge starts when a beam gun enters its ability.
        [HarmonyPatch(typeof(GunTransform), nameof(GunTransform.OnEnterAbility))]
        [HarmonyPostfix]
        static void Enter(GunTransform __instance)
        {
            // Only guns that also carry a CancerBeamGun component charge; every other gun passes
            // through untouched.
            if (__instance.GetComponent<CancerBeamGun>() == null) return;
            // Reusing the existing component means re-entering the ability restarts the charge
            // instead of stacking states on the gun.
            var cs = __instance.GetComponent<ChargeState>() ?? __instance.gameObject.AddComponent<ChargeState>();
            cs.Time = Fix.Zero;
            cs.Active = true;
            cs.Owner = infoRef(__instance).playerId;
            cs.Body = __instance.GetComponent<FixTransform>();
            ChargeAura.Add(cs);
            // Stops any previous visual so each gun has one charge display. The ?. only checks C#
            // null, so a destroyed visual still gets the call and returns through its own this ==
            // null test.
            cs.Visual?.Stop();
            cs.Visual = ChargeVisual.Begin(__instance, cs);
        }

        // The charge clock runs while the button is held; on release the power is captured.
        [HarmonyPatch(typeof(GunTransform), nameof(GunTransform.UpdateSim))]
        [HarmonyPrefix]
        static void Tick(GunTransform __instance, Fix simDeltaTime)
        {
            // Runs before the gun's own update on every sim step, so the charge is settled before
            // the gun acts.
            var cs = __instance.GetComponent<ChargeState>();
            if (cs == null || !cs.Active) return;
            // If the gun has already fired, the charge ends here without recording ReleasedPower
            // or touching the counters. The visual then notices the inactive state and fades by
            // itself.
            if (hasFiredRef(__instance)) { cs.Active = false; return; }

            var player = playerRef(__instance);
            var info = infoRef(__instance);
            // With no player, the charge stays active but its clock does not advance.
            if (player == null) return;

            // During a time stop the clock runs only for players protected from it, so a frozen
            // player's charge does not grow.
            if (!GameTime.IsTimeStopped() || player.isProtectedFromTimeStop)
                cs.Time += simDeltaTime;

            // Holding the button keeps charging; everything below runs only on the first step
            // after release.
            if (player.AbilityButtonIsDown(info.AbilityButtonUsedIndex012))
                return;

            // Clearing Active makes the state not live, so the aura stops applying it and Tick
            // later drops it. ReleasedPower snapshots the power at the moment of release.
            cs.Active = false;
            cs.ReleasedPower = cs.Power;
            DebugShots++;
            DebugLastPower = cs.ReleasedPower;
            if (cs.ReleasedPower >= Fix.One) DebugFullShots++;
            // The visual takes the power as a float; at ≥ 1 it adds the full-charge ring burst.
            cs.Visual?.Fired((float)cs.ReleasedPower);
        }
    }

    /// <summary>
    /// The visuals and sounds of a charging Cancerous Beam. It lives on a GameObject of
    /// its own and follows the gun's position each frame.
    /// </summary>
    internal sealed class ChargeVisual : MonoBehaviour
    {
        /// <summary>
        /// Dots sit evenly on a circle, so 18 of them are spaced 20 degrees apart.
        /// </summary>
        const int MeterDots = 18;
        static int Layer => SortingLayer.NameToID("explosion");
        GunTransform gun;
        ChargeState cs;
        SpriteRenderer orb, orbCore, sign, aura, halo, spin;
        SpriteRenderer field, fieldEdge;
        readonly SpriteRenderer[] dots = new SpriteRenderer[MeterDots];
        AudioSource audio, hum;
        float t, ringTimer, moteTimer, riseTimer, slowTimer;
        float end = -1f;  // -1 while charging; >= 0: fading out
        float signUnit = 1f;  // unit-size radiation sign, whatever the icon's import size
        /// <summary>
        /// Latches once progress reaches one, so the full-charge burst and camera shake happen once
        /// and the hum may start.
        /// </summary>
        bool full;

        // Diagnostics: the sources the last visual started, and how many visuals began.
        internal static AudioSource DebugLastAudio, DebugLastHum;
        internal static int DebugBegun;

        /// <summary>
        /// The host is not parented to the gun; LateUpdate repositions every part each frame.
        /// Sorting orders run from 2 for the field to 16 for the sign, so higher numbers draw on
        /// top.
        /// </summary>
        public static ChargeVisual Begin(GunTransform gun, ChargeState cs)
        {
            var host = new GameObject("MitarelMod_CancerCharge");
            var v = host.AddComponent<ChargeVisual>();
            v.gun = gun;
            v.cs = cs;
            v.field = v.Sprite("Field", IceArt.Glow, 2);
            v.fieldEdge = v.Sprite("FieldEdge", CancerArt.BoldRing, 3);
            v.aura = v.Sprite("Aura", IceArt.Glow, 10);
            v.halo = v.Sprite("Halo", IceArt.Glow, 11);
            v.spin = v.Sprite("Spin", CancerArt.BoldRing, 12);
            v.orb = v.Sprite("Orb", IceArt.Glow, 14);
            v.orbCore = v.Sprite("OrbCore", CancerArt.Dot, 15);
            v.sign = v.Sprite("Sign", CancerArt.RadiationIconUnit(out v.signUnit), 16);
            for (int i = 0; i < MeterDots; i++)
                v.dots[i] = v.Sprite("Meter", CancerArt.Dot, 13);

            v.audio = CancerSounds.StartCharge();
            DebugLastAudio = v.audio;
            // Cleared because the hum only starts later, after full charge.
            DebugLastHum = null;
            DebugBegun++;
            return v;
        }

        /// <summary>
        /// Each sprite is a child of the visual's host, keeping its local transform. It starts
        /// fully transparent, so nothing shows until LateUpdate first sets its colour.
        /// </summary>
        SpriteRenderer Sprite(string name, Sprite sprite, int order)
        {
            var host = new GameObject(name);
            var r = host.AddComponent<SpriteRenderer>();
            host.transform.SetParent(transform, false);
            r.sprite = sprite;
            r.sharedMaterial = IceArt.DefaultSpriteMaterial;
            r.sortingLayerID = Layer;
            r.sortingOrder = order;
            r.color = Color.clear;
            return r;
        }

        /// <summary>
        /// Can run several times, from Fired, Stop and OnDestroy. The hum's object is destroyed and
        /// the reference cleared so a later call skips it.
        /// </summary>
        void StopSounds()
        {
            if (audio != null) audio.Stop();
            if (hum != null)
            {
                hum.Stop();
                Destroy(hum.gameObject);
                hum = null;
            }
        }

        /// <summary>The shot has left: a flash at the muzzle, rings at full charge, and a fade
        /// for the charge display.</summary>
        public void Fired(float power)
        {
            // Unity's overloaded == reports a destroyed component as null, which catches callers
            // that reached this through a ?. on a stale reference.
            if (this == null) return;
            StopSounds();
            // Setting end to zero switches LateUpdate into its fade-out branch.
            end = 0f;

            if (gun != null)
            {
                Vector3 muzzle = Firepoint();
                // The flash size grows with power: 3.5 at power 0.5 and 5 at full power.
                var flash = Debris.Spawn(IceArt.Glow, muzzle, 2f + 3f * power,
                    new Color(0.7f, 1f, 0.45f, 1f), Layer, 20);
                flash.Growth = 2.5f;
                flash.MaxLife = 0.25f;

                // At full power, three rings of sizes 1.5, 2.5 and 3.5 expand outward.
                if (power >= 1f)
                    for (int i = 0; i < 3; i++)
                    {
                        var ring = Debris.Spawn(CancerArt.BoldRing, muzzle, 1.5f + i,
                            Color.white, Layer, 21);
                        ring.Growth = 4f;
                        ring.MaxLife = 0.3f;
                    }
            }
        }

        public void Stop()
        {
            if (this == null) return;
            StopSounds();
            Destroy(gameObject);
        }

        /// <summary>
        /// Converts the gun's local firepoint offset to world space: x along the gun's right axis,
        /// y along its up axis.
        /// </summary>
        Vector3 Firepoint()
        {
            var t = gun.transform;
            var o = gun.FirepointOffset;
            return t.position + t.up * (float)o.y + t.right * (float)o.x;
        }

        void LateUpdate()
        {
            float dt = Time.deltaTime;
            t += dt;

            // fading out: dim everything, then remove the visual
            if (end >= 0f)
            {
                end += dt;
                // The alpha is multiplied by k every frame, so it compounds and falls faster than
                // linearly. At end = 0.1, k is 0.5; the object is destroyed once end reaches 0.2.
                float k = 1f - Mathf.Clamp01(end / 0.2f);
                foreach (var r in new[] { orb, orbCore, sign, aura, halo, spin, field, fieldEdge })
                    r.color = new Color(r.color.r, r.color.g, r.color.b, r.color.a * k);
                foreach (var r in dots)
                    r.color = new Color(r.color.r, r.color.g, r.color.b, r.color.a * k);
                if (end >= 0.2f) Destroy(gameObject);
                return;
            }

            // Covers a charge that ended without Fired, such as the hasFired path in the prefix or
            // a disabled or destroyed gun, and starts the same fade.
            if (gun == null || !gun.gameObject.activeInHierarchy || cs == null || !cs.Active)
            {
                StopSounds();
                end = 0f;
                return;
            }

            float p = cs.Progress;

            if (p >= 1f && !full)
            {
                full = true;
                // ring burst at full charge
                for (int i = 0; i < 3; i++)
                {
                    var ring = Debris.Spawn(CancerArt.BoldRing, Firepoint(), 1f + i * 0.8f,
                        Color.white, Layer, 17);
                    ring.Growth = 3.5f;
                    ring.MaxLife = 0.35f;
                }
                IceVisuals.ShakeCamera(0.25f);
            }
            // The hum waits until the charge sound has finished so the two do not overlap. Once
            // hum is set, this does not run again.
            if (full && hum == null && (audio == null || !audio.isPlaying))
            {
                hum = CancerSounds.StartHum();
                DebugLastHum = hum;
            }

            Vector3 muzzle = Firepoint();
            Vector3 c = gun.transform.position;
            // Throb oscillates between 0 and 1 at 6 rad/s when uncharged, rising to 30 rad/s at
            // full charge.
            float throb = 0.5f + 0.5f * Mathf.Sin(t * Mathf.Lerp(6f, 30f, p));

            // the field's visual edge follows the aura's real radius
            float radius = (float)ChargeAura.RadiusFor(cs.Power);

            // the whole field: a scaled round glow around the player
            field.transform.position = c;
            // Dividing by the glow sprite's width makes the result independent of the sprite's
            // import size. A radius of 3 gives a glow 7.8 units wide.
            float fieldScale = radius * 2.6f / IceArt.Glow.bounds.size.x;
            field.transform.localScale = new Vector3(fieldScale, fieldScale, 1f);
            field.color = new Color(0.3f, 1f, 0.15f, 0.12f + 0.10f * p);

            // the bold edge line — rotating, breathing with the throb
            fieldEdge.transform.position = c;
            fieldEdge.transform.rotation = Quaternion.Euler(0f, 0f, -t * 40f);
            // The edge breathes between 97% and 100% of the field's diameter.
            float edge = radius * 2f * (0.97f + 0.03f * throb);
            fieldEdge.transform.localScale = new Vector3(edge, edge, 1f);
            fieldEdge.color = new Color(1f, 1f, 1f, 0.35f + 0.25f * p);

            // the sphere at the muzzle, jittering at full charge
            Vector3 jitter = full
                ? (Vector3)(VisualRandom.InsideUnitCircle() * 0.08f) : Vector3.zero;
            orb.transform.position = muzzle + jitter;
            // The orb's diameter runs from 1.2 at no charge to 5.8 at full charge, then is scaled
            // by 0.9 to 1.05 with the throb.
            float orbScale = (1.2f + 4.6f * p) * (0.9f + 0.15f * throb) / IceArt.Glow.bounds.size.x;
            orb.transform.localScale = new Vector3(orbScale, orbScale, 1f);
            orb.color = new Color(0.45f, 1f, 0.25f, 0.65f + 0.35f * p);
            // the bright core inside the sphere, growing with charge
            orbCore.transform.position = muzzle + jitter;
            orbCore.transform.localScale = Vector3.one * (0.5f + 1.9f * p) * (0.9f + 0.2f * throb);
            orbCore.color = new Color(0.95f, 1f, 0.85f, 1f);

            // radioactive aura breathing behind it
            aura.transform.position = c;
            float auraScale = (4f + 3.5f * p) / IceArt.Glow.bounds.size.x;
            aura.transform.localScale = new Vector3(auraScale, auraScale, 1f);
            aura.color = new Color(0.35f, 1f, 0.2f, 0.25f + 0.4f * p * (0.6f + 0.4f * throb));

            // halo
            halo.transform.position = c;
            float haloScale = (7f + 4f * p) / IceArt.Glow.bounds.size.x;
            halo.transform.localScale = new Vector3(haloScale, haloScale, 1f);
            halo.color = new Color(0.3f, 0.9f, 0.15f, 0.12f + 0.18f * p);

            // spinning ring, faster as the charge grows
            spin.transform.position = c;
            spin.transform.rotation = Quaternion.Euler(0f, 0f, t * Mathf.Lerp(90f, 540f, p));
            // The spin ring shrinks by up to 12% as the charge fills.
            float spinScale = (3.6f + 0.25f * throb) * (1f - 0.12f * p);
            spin.transform.localScale = new Vector3(spinScale, spinScale, 1f);
            spin.color = new Color(1f, 1f, 1f, 0.45f + 0.5f * p);

            // the radiation meter, clock face, filling clockwise from the top
            int lit = Mathf.FloorToInt(p * MeterDots + 0.0001f);
            for (int i = 0; i < MeterDots; i++)
            {
                // Angles start at π/2, the top, and decrease, which places the dots clockwise at
                // radius 2.5.
                float a = Mathf.PI / 2f - i * Mathf.PI * 2f / MeterDots;
                var dot = dots[i];
                dot.transform.position = c + new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f) * 2.5f;
                bool on = i < lit;
                dot.transform.localScale = Vector3.one * (on ? 0.6f + (full ? 0.18f * throb : 0f) : 0.36f);
                dot.color = on
                    ? new Color(0.7f, 1f, 0.4f, 1f)
                    : new Color(0.08f, 0.22f, 0.06f, 0.8f);
            }

            // radiation warning sign above the head, kept upright
            sign.transform.position = c + new Vector3(0f, 3.4f, 0f);
            float signScale = signUnit * 1.6f
                * (0.55f + 0.45f * p)
                * (full ? 1f + 0.15f * throb : 1f);
            sign.transform.localScale = new Vector3(signScale, signScale, 1f);
            sign.color = new Color(1f, 1f, 1f, Mathf.Clamp01(0.2f + p));

            // shrinking rings at the muzzle
            ringTimer -= dt;
            // Spawns one ring per interval, every 0.22 s at no charge and every 0.08 s at full
            // charge. The negative Growth makes each ring shrink toward the muzzle.
            if (ringTimer <= 0f)
            {
                ringTimer = Mathf.Lerp(0.22f, 0.08f, p);
                var ring = Debris.Spawn(CancerArt.BoldRing, muzzle, 5f - 1.5f * p,
                    new Color(1f, 1f, 1f, 0.9f), Layer, 12);
                ring.Growth = -2.6f;
                ring.MaxLife = 0.35f;
                ring.FadeIn = 0.1f;
                ring.FadeStart = 0.6f;
            }

            // motes swirling in toward the muzzle
            moteTimer -= dt;
            // A while loop rather than an if lets a long frame spawn several motes, so the mote
            // rate does not depend on frame rate. Motes start 2.6 to 4 units out, moving inward at
            // 8 to 12 with a sideways component of 4 that makes them swirl.
            while (moteTimer <= 0f)
            {
                moteTimer += Mathf.Lerp(0.05f, 0.012f, p);
                float a = VisualRandom.Range(0f, Mathf.PI * 2f);
                Vector2 dir = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                Vector2 from = (Vector2)muzzle + dir * VisualRandom.Range(2.6f, 4f);
                var m = Debris.Spawn(CancerArt.Dot, from,
                    VisualRandom.Range(0.25f, 0.45f),
                    new Color(0.75f, 1f, 0.45f, 1f), Layer, 13);
                m.Velocity = -dir * VisualRandom.Range(8f, 12f)
                    + new Vector2(-dir.y, dir.x) * 4f;
                m.MaxLife = 0.3f;
                m.FadeIn = 0.06f;
            }

            // particles rising from the field
            riseTimer -= dt;
            while (riseTimer <= 0f)
            {
                riseTimer += Mathf.Lerp(0.08f, 0.025f, p);
                // Particles start within 90% of the field's radius; about 30% use the tumor sprite
                // instead of a dot.
                Vector2 at = (Vector2)c + VisualRandom.InsideUnitCircle() * radius * 0.9f;
                var r = Debris.Spawn(VisualRandom.Range(0f, 1f) < 0.3f ? CancerArt.Tumor : CancerArt.Dot,
                    at, VisualRandom.Range(0.2f, 0.4f),
                    new Color(0.6f, 1f, 0.3f, 0.95f), Layer, 9);
                r.Velocity = Vector2.up * VisualRandom.Range(2f, 4.5f) * (0.6f + p);
                r.MaxLife = VisualRandom.Range(0.5f, 0.9f);
                r.FadeIn = 0.1f;
                r.FadeStart = 0.4f;
            }

            // SLOWED: falling drops around other players standing in the field
            slowTimer -= dt;
            if (slowTimer <= 0f)
            {
                // The field is checked at a fixed 0.06 s cadence. It uses float math and a fixed
                // 0.8 margin, and only spawns drops; the actual slowing comes from
                // ChargeAura.Slow.
                slowTimer = 0.06f;
                var handler = PlayerHandler.Get();
                if (handler != null)
                    foreach (var pl in handler.PlayerList())
                    {
                        if (pl == null || !pl.IsAlive || pl.Id == cs.Owner) continue;
                        Vector2 feet = (Vector2)pl.Position;
                        if ((feet - (Vector2)c).sqrMagnitude > (radius + 0.8f) * (radius + 0.8f))
                            continue;
                        var drop = Debris.Spawn(CancerArt.Dot,
                            feet + VisualRandom.InsideUnitCircle() * 0.9f,
                            VisualRandom.Range(0.2f, 0.35f),
                            new Color(0.4f, 0.9f, 0.2f, 0.9f), Layer, 30);
                        drop.Velocity = Vector2.down * VisualRandom.Range(1.5f, 3f);
                        drop.MaxLife = 0.5f;
                        drop.FadeStart = 0.3f;
                    }
            }
        }

        /// <summary>
        /// Also stops the sounds, and removes the hum's object, when the host is destroyed by any
        /// other route.
        /// </summary>
        void OnDestroy() => StopSounds();
    }
}
