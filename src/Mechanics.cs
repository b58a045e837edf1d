/*
 * Runs the radiation sickness caused by the beam on the fixed-step simulation. Radiation keeps one
 * Case per infected player: Infect opens a case or shortens it, and Tick counts it down, grows the
 * player with progress, throws spasms and kills the player once time runs out and killing is
 * allowed. Advanced cases then spread exposure to nearby healthy players. End undoes the growth on
 * every exit except death. The Harmony patch multiplies movement values by the combined slow
 * factors of several systems around four PlayerPhysics methods and restores them afterwards.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using HarmonyLib;
using BoplFixedMath;
using MiraVia.Abilities.FreezeRay;
using MiraVia.Abilities.SelfStab;

namespace MiraVia.Abilities.CancerBeam
{
    /// <summary>
    /// Işın hasarının mekaniği. Hepsi sabit adımlı simülasyonda çalışır;
    /// zaman durduğunda pencere sayılmaz.
    /// </summary>
    internal static class Radiation
    {
        /// <summary>
        /// State for one infected player. Remaining counts down from Total, and progress is how
        /// much of Total has passed.
        /// </summary>
        internal sealed class Case
        {
            public int PlayerId;
            public int Killer;
            public int Hits;              // kaç kez vuruldu
            public Fix Remaining;           // ölmeden önce kalan saniye
            public Fix Total;               // toplam pencere (ilerleme oranı için)
            public Fix NextSpasm;           // kas kasılmasına kalan
            public Fix Grown;               // büyütmeden verilmiş miktar (geri alınır)
            public SlimeController Slime;
            public MutationLook Look;
            /// <summary>
            /// For example, Total 10 and Remaining 4 give 0.6. A zero Total counts as fully
            /// progressed.
            /// </summary>
            public float Progress => Total > Fix.Zero
                ? Mathf.Clamp01(1f - (float)(Remaining / Total)) : 1f;
        }

        /// <summary>
        /// Holds at most one case per player id, because Infect looks up an existing case before
        /// adding one.
        /// </summary>
        private static readonly List<Case> cases = new List<Case>();
        internal static int DebugInfections, DebugReHits, DebugDeaths,
                            DebugContagions, DebugSpasms;
        /// <summary>
        /// Goes up by one for each new case, but not on re-hits.
        /// </summary>
        internal static int Epoch;
        internal static string DebugLastInfect = "";

        public static bool Any => cases.Count > 0;
        public static Case Find(int playerId)
        {
            foreach (var c in cases) if (c.PlayerId == playerId) return c;
            return null;
        }

        // ---------------- hasar -------------------------------------------

        public static void Hit(int playerId, int shooter, Vec2 at)
        {
            Infect(playerId, shooter, CancerTuning.InfectTime);
        }

        /// <summary>
        /// Oyuncuyu enfekte eder; zaten enfekteyse kalan süresini kısaltır.
        /// </summary>
        public static Case Infect(int playerId, int shooter, Fix time)
        {
            // A missing or dead player gets no case and returns null.
            var player = PlayerHandler.Get().GetPlayer(playerId);
            if (player == null || !player.IsAlive) return null;

            // Only on a first infection, records the shooter, the time, the tick and up to four
            // calling methods. The stack trace skips Infect itself.
            if (Find(playerId) == null)
            {
                var st = new System.Diagnostics.StackTrace(1, false);
                var sb = new System.Text.StringBuilder(
                    $"oyuncu {playerId} atan {shooter} sure {(float)time:0} adim {Updater.SimulationTicks}:");
                for (int i = 0; i < st.FrameCount && i < 4; i++)
                {
                    var fr = st.GetFrame(i).GetMethod();
                    sb.Append(' ').Append(fr != null ? fr.DeclaringType?.Name + "." + fr.Name : "?");
                }
                DebugLastInfect = sb.ToString();
            }

            var existing = Find(playerId);
            if (existing != null)
            {
                // tekrar vuruş: kalan süre kısalır, ölüm son vurana yazılır
                existing.Remaining = Fix.Max(CancerTuning.MinRemaining,
                                             existing.Remaining - CancerTuning.ReHitPenalty);
                existing.Killer = shooter;
                existing.Hits++;
                DebugReHits++;
                existing.Look?.OnReHit();
                return existing;
            }

            var sc = MiraVia.Shared.PlayerKill.SlimeOf(player);
            // Without a slime controller no case is created.
            if (sc == null) return null;
            var c = new Case { PlayerId = playerId, Killer = shooter, Hits = 1,
                               Remaining = time, Total = time, Slime = sc,
                               NextSpasm = SpasmGap() };
            cases.Add(c);
            DebugInfections++;
            Epoch++;
            c.Look = MutationLook.Attach(c);
            return c;
        }

        private static Fix SpasmGap()
        {
            return CancerRandom.Range(CancerTuning.SpasmMinGap, CancerTuning.SpasmMaxGap);
        }

        /// <summary>
        /// The fixed-point copy of Case.Progress, used by all simulation decisions so they stay in
        /// Fix arithmetic.
        /// </summary>
        private static Fix ProgressOf(Case c)
        {
            if (!(c.Total > Fix.Zero)) return Fix.One;
            return Fix.Clamp01(Fix.One - c.Remaining / c.Total);
        }

        // ---------------- her adımda --------------------------------------

        public static void Tick(Fix dt)
        {
            if (cases.Count == 0) return;
            bool stopped = GameTime.IsTimeStopped();

            // Runs backwards because cases are removed inside the loop.
            for (int i = cases.Count - 1; i >= 0; i--)
            {
                var c = cases[i];
                var player = PlayerHandler.Get().GetPlayer(c.PlayerId);
                if (player == null || !player.IsAlive
                    || c.Slime == null || c.Slime.IsDestroyed) { c.Look?.Remove(true); cases.RemoveAt(i); continue; }

                bool frozen = FreezeBridge.IsPlayerFrozen(c.PlayerId);
                // The countdown stops while time is stopped or the player is frozen.
                if (!stopped && !frozen) c.Remaining -= dt;

                Fix prog = ProgressOf(c);

                // büyüme - ilerlemeyle çizgisel
                Fix wantGrow = CancerTuning.GrowthTotal * prog;
                if (wantGrow > c.Grown)
                {
                    player.Scale += wantGrow - c.Grown;
                    c.Grown = wantGrow;
                }

                if (!stopped && !frozen && prog >= CancerTuning.SpasmMinProgress)
                {
                    c.NextSpasm -= dt;
                    if (c.NextSpasm <= Fix.Zero)
                    {
                        // A refused spasm (airborne, dashing) leaves NextSpasm at or below zero,
                        // so it is tried again on the next tick.
                        if (Spasm(c, prog)) c.NextSpasm = SpasmGap();
                    }
                }

                // süre doldu; öldürmek mümkün olduğu anda ölür
                if (c.Remaining <= Fix.Zero && MiraVia.Shared.PlayerKill.CanKillNow(c.Slime))
                {
                    cases.RemoveAt(i);
                    DebugDeaths++;
                    c.Look?.Burst();
                    MiraVia.Shared.PlayerKill.Kill(c.Slime, player, c.Killer, true);
                }
            }

            // Contagion does not spread while time is stopped.
            if (cases.Count > 0 && !stopped)
                Contagion();
        }

        /// <summary>
        /// Kas kasılması: yerdeki oyuncuyu rastgele yana ve yukarı fırlatır.
        /// Bazı hareket durumlarında atlanır.
        /// </summary>
        private static bool Spasm(Case c, Fix prog)
        {
            var sc = c.Slime;
            PlayerPhysics pp = sc.playerPhysics;
            // Refuses a spasm without physics or a body, on an inactive object, in the air, or
            // during a run, dash or tackle state.
            if (pp == null || sc.body == null || !sc.gameObject.activeInHierarchy) return false;
            if (!pp.IsGrounded()) return false;
            switch (sc.getCurrentState())
            {
                case SlimeController.State.RUN:
                case SlimeController.State.BLINK_DASH:
                case SlimeController.State.RAM_TACKLE:
                case SlimeController.State.DASH_ATTACK:
                    return false;
            }

            Fix side = CancerRandom.Range((Fix)(-6L), (Fix)6L);
            pp.UnGround(true, true);
            // Sideways speed is random in -6..6. Upward speed is SpasmSpeed times 1 +
            // 0.3·progress, so full progress gives 1.3 times the speed.
            sc.body.selfImposedVelocity = new Vec2(side, CancerTuning.SpasmSpeed * (Fix.One + prog * (Fix)0.3));
            DebugSpasms++;
            c.Look?.OnSpasm();
            return true;
        }

        /// <summary>
        /// Bulaşma: yeterince ilerlemiş vakalar yakındaki sağlıklı oyuncuları
        /// maruz bırakır.
        /// </summary>
        private static void Contagion()
        {
            var handler = PlayerHandler.Get();
            var all = handler.PlayerList();
            foreach (var c in cases)
            {
                // Only cases past ContagionMinProgress whose source is alive can spread.
                if (ProgressOf(c) < CancerTuning.ContagionMinProgress) continue;
                var src = handler.GetPlayer(c.PlayerId);
                if (src == null || !src.IsAlive) continue;

                foreach (var p in all)
                {
                    if (p == null || !p.IsAlive || p.Id == c.PlayerId) continue;
                    // Players who are already infected are not exposed again.
                    if (Find(p.Id) != null) continue;
                    // The radius widens with both players' sizes. For example, a radius of 3 with
                    // scales 1 and 1.5 gives a reach of 4, compared as a square to avoid a square
                    // root.
                    Fix reach = CancerTuning.ContagionRadius + (Fix)0.4 * (src.Scale + p.Scale);
                    if (Vec2.SqrMagnitude(src.Position - p.Position) > reach * reach) continue;

                    var sc = MiraVia.Shared.PlayerKill.SlimeOf(p);
                    var pcs = sc != null ? sc.GetComponent<PlayerCollision>() : null;
                    if (pcs != null && pcs.IsInvulnerable) continue;

                    // Exposure is credited to the case's Killer, not to the spreading player.
                    Exposure.Expose(p.Id, c.Killer, CancerTuning.ContagionExposureRate,
                                    Exposure.Source.Contagion, CancerTuning.ContagionTime,
                                    c.PlayerId);
                    // Runs on every tick for every pair in range, and ContagionFx throttles it.
                    ContagionFx.Link(c.PlayerId, p.Id,
                        (Vector2)src.Position, (Vector2)p.Position);
                }
            }
        }

        /// <summary>
        /// Bulaşma gerçekleştiğinde sayacı artırır ve görseli oynatır.
        /// </summary>
        internal static void OnContagion(int fromId, int toId)
        {
            DebugContagions++;
            var handler = PlayerHandler.Get();
            // A negative fromId means there is no source player, and the effect then starts at the
            // target.
            var from = fromId >= 0 ? handler.GetPlayer(fromId) : null;
            var to = handler.GetPlayer(toId);
            if (to != null)
                MutationLook.Contagion(from != null ? (Vector2)from.Position : (Vector2)to.Position, (Vector2)to.Position);
        }

        // ---------------- yavaşlık ----------------------------------------

        /// <summary>
        /// Ölüme son DyingTime kala hız çarpanı; süre bitince DyingEndSpeed'e iner.
        /// </summary>
        public static Fix SpeedFactor(int playerId)
        {
            var c = Find(playerId);
            // The factor stays 1 until Remaining falls below DyingTime.
            if (c == null || c.Remaining >= CancerTuning.DyingTime) return Fix.One;
            Fix t = Fix.Clamp01(Fix.One - c.Remaining / CancerTuning.DyingTime);
            // For example, DyingTime 3, Remaining 1.5 and DyingEndSpeed 0.4 give t 0.5 and a
            // factor of 0.7. Negative Remaining is clamped to t 1.
            return Fix.One + (CancerTuning.DyingEndSpeed - Fix.One) * t;
        }

        public static void ResetAll()
        {
            // Every case goes through End before the list is emptied, so all growth is given back.
            foreach (var c in cases) End(c);
            cases.Clear();
        }

        /// <summary>Büyüme geri verilir, görünüm ve kayıt kapatılır.
        /// Ölüm dışındaki tüm yollar bundan geçer.</summary>
        private static void End(Case c)
        {
            c.Look?.Remove(false);
            var player = PlayerHandler.Get()?.GetPlayer(c.PlayerId);
            // Only the amount this case added is subtracted, so other changes to Scale survive.
            if (player != null && c.Grown > Fix.Zero) player.Scale -= c.Grown;
            c.Grown = Fix.Zero;
        }

        // ---------------- debug yardımcıları ------------------------------

        internal static void DebugClear(int playerId)
        {
            var c = Find(playerId);
            if (c == null) return;
            End(c);
            cases.Remove(c);
        }

        internal static bool DebugSpasmNow(int playerId)
        {
            var c = Find(playerId);
            // Uses the same checks as a natural spasm, so it can return false.
            return c != null && Spasm(c, ProgressOf(c));
        }

        internal static void DebugSetRemaining(int playerId, Fix remaining)
        {
            var c = Find(playerId);
            if (c != null) c.Remaining = remaining;
        }
    }

    /// <summary>
    /// Targets are given by TargetMethods rather than by attribute arguments.
    /// </summary>
    [HarmonyPatch]
    internal static class Patch_PlayerPhysics_Radiation
    {
        private static readonly AccessTools.FieldRef<PlayerPhysics, IPlayerIdHolder> idRef =
            AccessTools.FieldRefAccess<PlayerPhysics, IPlayerIdHolder>("playerIdHolder");

        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(PlayerPhysics), "Move");
            yield return AccessTools.Method(typeof(PlayerPhysics), "MachoMove");
            yield return AccessTools.Method(typeof(PlayerPhysics), "AirealMovement");
            yield return AccessTools.Method(typeof(PlayerPhysics), "Jump");
        }

        private struct Saved
        {
            public bool Active;
            public Fix Speed, Accel, AirAccel, Jump;
        }

        /// <summary>
        /// Runs before normal-priority prefixes on the same methods.
        /// </summary>
        [HarmonyPriority(Priority.HigherThanNormal)]
        private static void Prefix(PlayerPhysics __instance, out Saved __state)
        {
            __state = default;
            // A cheap exit when no slowing system has anything active.
            if (!Radiation.Any && !ChargeAura.Any && !RadZones.AnySlow && !SickPlatforms.AnySlow && !SickEvents.AnyRiderEffect) return;
            var idHolder = idRef(__instance);
            if (idHolder == null) return;
            int id = idHolder.GetPlayerId();
            // The factors multiply together. For example, 0.7 and 0.5 give 0.35.
            Fix f = Radiation.SpeedFactor(id) * ChargeAura.Slow(id) * RadZones.SmokeSlow(id) * SickPlatforms.Slow(id) * SickEvents.Slow(id);
            if (f == Fix.One) return;
            // All four values are saved, but accel is restored without ever being scaled.
            __state = new Saved { Active = true, Speed = __instance.Speed,
                                  Accel = __instance.accel, AirAccel = __instance.airAccel,
                                  Jump = __instance.jumpStrength };
            __instance.Speed = __instance.Speed * f;
            __instance.airAccel = __instance.airAccel * f;
            // Jump loses only half the slowdown, so f 0.6 gives a jump of 0.8 times normal.
            __instance.jumpStrength = __instance.jumpStrength * (Fix.One + (f - Fix.One) * (Fix)(0.5));
        }

        [HarmonyPriority(Priority.LowerThanNormal)]
        private static Exception Finalizer(PlayerPhysics __instance, Saved __state, Exception __exception)
        {
            // As a finalizer, this restores the original values even if the patched method throws.
            // It returns the exception unchanged so it is still raised.
            if (__state.Active)
            {
                __instance.Speed = __state.Speed;
                __instance.accel = __state.Accel;
                __instance.airAccel = __state.AirAccel;
                __instance.jumpStrength = __state.Jump;
            }
            return __exception;
        }
    }
}
