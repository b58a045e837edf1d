/*
 * Turns a radioactive rocket and the ground body it sticks to into a spinner. Make registers an
 * engine, tags it with a RadioactiveMark and picks a spin direction. After each
 * RocketEngine.UpdateSim, the Harmony postfix calls AfterEngine, which pushes against the rocket's
 * thrust and raises the body's angular velocity up to a cap. The first time a threshold is passed,
 * it flings grounded players on that body. Tick drops spinners whose engine is gone or stopping
 * and restores the rotation damping saved on first use; ResetAll does the same for every spinner.
 */
using System.Collections.Generic;
using BoplFixedMath;
using HarmonyLib;
using MiraVia.Shared;
using UnityEngine;

namespace MiraVia.Abilities.CancerBeam
{
    /// <summary>
    /// Radyoaktif roketler, bağlı oldukları zemin gövdesiyle birlikte döndürülür: roketin itişi gövdeye
    /// karşı kuvvetle dengelenir, açısal hız her adımda artar. Dönüş yeterince hızlanınca gövdenin
    /// üstünde duran oyuncular savrulur.
    /// </summary>
    internal static class RocketSpinners
    {
        private sealed class Spin
        {
            public RocketEngine Engine;
            public int Owner;
            /// <summary>
            /// Plus or minus one, chosen in Make.
            /// </summary>
            public Fix Sign = Fix.Zero;
            public AnimateVelocity Av;
            /// <summary>
            /// Minus one means nothing saved yet; Restore only writes back a non-negative value.
            /// </summary>
            public Fix SavedMu = -Fix.One;
            /// <summary>
            /// Latches, so players are flung once per spinner rather than every step above the
            /// threshold.
            /// </summary>
            public bool Flung;
            public SpinnerLook Look;
        }

        private static readonly List<Spin> list = new List<Spin>();

        /// <summary>
        /// Resolved once, by field name, into private RocketEngine state that AfterEngine and Tick
        /// read each step.
        /// </summary>
        private static readonly AccessTools.FieldRef<RocketEngine, Fix> timeRef =
            AccessTools.FieldRefAccess<RocketEngine, Fix>("timeSinceEngineStarted");
        private static readonly AccessTools.FieldRef<RocketEngine, bool> stoppingRef =
            AccessTools.FieldRefAccess<RocketEngine, bool>("inStoppingAnimation");
        private static readonly AccessTools.FieldRef<RocketEngine, StickyRoundedRectangle> srrRef =
            AccessTools.FieldRefAccess<RocketEngine, StickyRoundedRectangle>("srr");
        private static readonly AccessTools.FieldRef<RocketEngine, BoplBody> bodyRef =
            AccessTools.FieldRefAccess<RocketEngine, BoplBody>("groundBody");
        private static readonly AccessTools.FieldRef<RocketEngine, AnimateVelocity> velRef =
            AccessTools.FieldRefAccess<RocketEngine, AnimateVelocity>("groundVel");
        private static readonly AccessTools.FieldRef<RocketEngine, DPhysicsBox> hitboxRef =
            AccessTools.FieldRefAccess<RocketEngine, DPhysicsBox>("hitbox");

        internal static int DebugSpinners;
        internal static int DebugFlings;
        /// <summary>
        /// Largest absolute angular velocity seen; ResetAll does not clear it.
        /// </summary>
        internal static Fix DebugPeakSpin = Fix.Zero;

        public static bool Any => list.Count > 0;
        public static bool Is(RocketEngine e) => Find(e) != null;

        private static Spin Find(RocketEngine e)
        {
            // Linear search; Make refuses duplicates, so each engine has at most one entry.
            foreach (var s in list) if (s.Engine == e) return s;
            return null;
        }

        public static void Make(RocketEngine engine, int owner)
        {
            if (engine == null || engine.IsDestroyed || Find(engine) != null) return;
            if (engine.GetComponent<RadioactiveMark>() == null)
                engine.gameObject.AddComponent<RadioactiveMark>().Set(RadioactiveMark.Kind.Rocket, owner);
            // Dönüş yönü: roket platform çevresinin ikinci yarısındaysa ters yöne döner.
            var srr = srrRef(engine);
            // Compares twice the rocket's position along the platform with the circumference. A
            // rocket at 60 on an outline of 100 gives 120 > 100 and spins with sign -1; without a
            // platform the sign is +1.
            Fix side = srr != null && engine.LocalPlatformPosition * (Fix)2 > srr.Circumference() ? -Fix.One : Fix.One;
            var s = new Spin { Engine = engine, Owner = owner, Sign = side };
            list.Add(s);
            DebugSpinners++;
            s.Look = SpinnerLook.Attach(engine);
        }

        internal static void AfterEngine(RocketEngine e, Fix dt)
        {
            var s = Find(e);
            if (s == null || e == null || e.IsDestroyed) return;
            // No spin while the engine is off, winding down, or time is stopped.
            if (!e.IsEngineOn() || stoppingRef(e) || GameTime.IsTimeStopped()) return;
            var srr = srrRef(e);
            var body = bodyRef(e);
            var hb = hitboxRef(e);
            if (srr == null || srr.IsDestroyed || body == null || body.IsDestroyed || hb == null) return;

            Vec2 tip = srr.PositionFromLocalPlayerPos(e.LocalPlatformPosition, Fix.Zero);
            Vec2 nrm = srr.currentNormal(tip);
            // Rebuilds the engine's force curve at its current run time along the inward normal,
            // scaled by the hitbox, then applies the opposite vector to the body at the rocket's
            // tip.
            Vec2 mirror = e.ForceAnim.Evaluate(timeRef(e)) * (-nrm) * hb.Scale;
            body.AddForceAtPosition(-mirror, tip);

            // Angular velocity grows by SpinnerAngularAccel times the fixed step in the direction
            // of Sign, then is clamped to plus or minus SpinnerMaxAngular.
            Fix w = body.angularVelocity + s.Sign * CancerTuning.SpinnerAngularAccel * GameTime.FixedDeltaTime(Constants.ENVIRONMENTAL_PLAYER_ID, dt);
            w = Fix.Clamp(w, -CancerTuning.SpinnerMaxAngular, CancerTuning.SpinnerMaxAngular);
            body.angularVelocity = w;
            DebugPeakSpin = Fix.Max(DebugPeakSpin, Fix.Abs(w));

            var av = velRef(e);
            // On the first step, the ground animation's rotationMu is saved and zeroed; Restore
            // puts it back when the spinner ends.
            if (av != null && s.Av == null)
            {
                s.Av = av;
                s.SavedMu = av.rotationMu;
                av.rotationMu = Fix.Zero;
            }
            // A movable home is moved to the body's current position, and outside rotation mode
            // its home rotation is matched to the body's rotation too.
            if (av != null && av.HomeIsMovable)
            {
                av.HomePosition = body.position;
                if (!av.isInRotationMode()) av.homeRotation = body.rotation;
            }
            // Spin fraction from 0 to 1 for the visual.
            if (s.Look != null) s.Look.Spin = (float)(Fix.Abs(w) / CancerTuning.SpinnerMaxAngular);

            if (!s.Flung && Fix.Abs(w) > CancerTuning.SpinnerFlingAngular)
            {
                s.Flung = true;
                Fling(srr, body, w);
            }
        }

        /// <summary>Dönüş eşiği aşılınca, gövdenin üstünde duran oyuncuları dönüş yönünde savurur.</summary>
        private static void Fling(StickyRoundedRectangle srr, BoplBody body, Fix w)
        {
            // Only living, active, grounded players whose attached ground is this platform are
            // flung.
            foreach (var p in PlayerHandler.Get().PlayerList())
            {
                if (p is null || !p.IsAlive) continue;
                var slime = Shared.PlayerKill.SlimeOf(p);
                if (slime == null || slime.IsDestroyed) continue;
                if (!slime.gameObject.activeInHierarchy) continue;
                if (slime.playerPhysics == null || !slime.playerPhysics.IsGrounded()) continue;
                if (slime.playerPhysics.getAttachedGround() != srr) continue;
                Vec2 rel = slime.body.position - body.position;
                // Tangent around the body centre, pointing along the spin: rel rotated 90 degrees,
                // times the sign of w.
                Vec2 dir = Vec2.NormalizedSafe(new Vec2(-rel.y, rel.x)) * Fix.Sign(w);
                slime.playerPhysics.UnGround(true, true);
                // Ungrounds first, then sets the velocity outright along the tangent plus an
                // upward 8.
                slime.body.selfImposedVelocity = dir * CancerTuning.SpinnerFlingSpeed + Vec2.up * (Fix)8;
                DebugFlings++;
            }
        }

        /// <summary>Roket yok olunca ya da motoru durma animasyonuna girince dönüşü bitirir ve
        /// gövdenin eski ayarını geri yükler.</summary>
        public static void Tick()
        {
            for (int i = list.Count - 1; i >= 0; i--)
            {
                var s = list[i];
                bool alive = s.Engine != null && !s.Engine.IsDestroyed && s.Engine.gameObject.activeInHierarchy;
                // && binds tighter than ||, so a spinner ends when its engine is dead, or when the
                // engine is both off and in its stopping animation.
                if (!alive || !s.Engine.IsEngineOn() && stoppingRef(s.Engine))
                {
                    Restore(s);
                    s.Look?.Finish();
                    list.RemoveAt(i);
                }
            }
        }

        private static void Restore(Spin s)
        {
            // Skips the write-back if nothing was saved or the animation is destroyed, then
            // forgets the animation either way.
            if (s.Av != null && !s.Av.IsDestroyed && s.SavedMu >= Fix.Zero) s.Av.rotationMu = s.SavedMu;
            s.Av = null;
        }

        /// <summary>Sahne bitti / harita sıfırlandı — tüm dönüşler bırakılır.</summary>
        public static void ResetAll()
        {
            foreach (var s in list) { Restore(s); s.Look?.Finish(); }
            list.Clear();
        }
    }

    /// <summary>RocketEngine.UpdateSim sonrasında dönen roketleri sürer.</summary>
    [HarmonyPatch(typeof(RocketEngine), nameof(RocketEngine.UpdateSim))]
    internal static class Patch_RocketEngine_Spinner
    {
        private static void Postfix(RocketEngine __instance, Fix simDeltaTime)
        {
            // Checks Any first, so the per-engine search runs only while spinners exist.
            if (RocketSpinners.Any) RocketSpinners.AfterEngine(__instance, simDeltaTime);
        }
    }
}
