/*
 * Runs the supernova sequence for black holes. Start registers a hole, then each Tick advances
 * every nova with fixed-point time. During SupernovaSwell the hole grows faster and faster; next
 * its mass collapses once; after SupernovaImplode more seconds it explodes. The explosion removes
 * the hole and kills every living player except those protected by a shield or a bounce-ball
 * ability. It also detonates items, starts an expanding shock ring and leaves a nebula zone. Shock
 * rings grow on the same Tick, pushing each player they reach once. All state lives in static
 * lists that ResetAll empties.
 */
using BoplFixedMath;
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace MiraVia.Abilities.CancerBeam
{
    /// <summary>
    /// Supernova: kara delik kisa sure SISER, ice coker, sonra patlar. Patlama oyunculari
    /// olduruyor (kalkan ve ziplayan top koruyor), cevresindeki itemlari patlatiyor,
    /// sok dalgasiyla oyunculari itiyor ve yerinde bir bulut birakiyor.
    /// </summary>
    internal static class Supernovas
    {
        private sealed class Nova
        {
            /// <summary>
            /// Per-hole progress; T is the time since Start.
            /// </summary>
            public BlackHole Hole;
            public FixTransform Ft;
            public int Owner;
            public Fix T;
            public bool Imploded;
            public SupernovaVisual Visual;
        }
        /// <summary>
        /// An expanding ring from an explosion. Hit stores player ids already pushed, so each
        /// player is pushed at most once per ring.
        /// </summary>
        private sealed class Shock
        {
            public Vec2 Center;
            public Fix R;
            public int Owner;
            public readonly HashSet<int> Hit = new HashSet<int>();
        }
        private static readonly List<Nova> novas = new List<Nova>();
        private static readonly List<Shock> shocks = new List<Shock>();
        /// <summary>
        /// Reads SlimeController's private abilities list through Harmony; Survives and SurvivorPos
        /// use it.
        /// </summary>
        private static readonly AccessTools.FieldRef<SlimeController, List<AbilityMonoBehaviour>> abilitiesRef =
            AccessTools.FieldRefAccess<SlimeController, List<AbilityMonoBehaviour>>("abilities");

        public static int Count { get { return novas.Count; } }
        internal static int DebugStarted, DebugExploded, DebugShockHits, DebugTargets, DebugKilled, DebugSurvived;
        internal static string DebugSurvivors = "";
        internal static Fix DebugStartMass, DebugPeakMass, DebugLastSwellTime;

        /// <summary>
        /// A linear search by reference, used to stop one transform from running two novas.
        /// </summary>
        public static bool Has(FixTransform ft)
        {
            foreach (var n in novas) if (n.Ft == ft) return true;
            return false;
        }

        public static void Start(BlackHole hole, int owner)
        {
            // Ignores null, destroyed or massless holes.
            if (hole == null || hole.IsDestroyed || hole.GetMass() <= Fix.Zero) return;
            var ft = hole.GetComponent<FixTransform>();
            if (ft == null || Has(ft)) return;
            var n = new Nova { Hole = hole, Ft = ft, Owner = owner };
            novas.Add(n);
            DebugStarted++;
            // Start and peak mass describe only the most recently started nova.
            DebugStartMass = DebugPeakMass = hole.GetMass();
            n.Visual = SupernovaVisual.Begin(hole);
        }

        public static void Tick(Fix dt)
        {
            // While time is stopped, novas and shock rings both freeze.
            if (novas.Count == 0 && shocks.Count == 0) return;
            if (GameTime.IsTimeStopped()) return;
            // Runs backwards so RemoveAt does not skip the next entry.
            for (int i = novas.Count - 1; i >= 0; i--)
            {
                var n = novas[i];
                // A hole that vanished or was deactivated cancels its nova with no explosion.
                if (n.Hole == null || n.Hole.IsDestroyed || n.Ft == null || n.Ft.IsDestroyed || !n.Hole.gameObject.activeInHierarchy)
                {
                    n.Visual?.Stop();
                    novas.RemoveAt(i);
                    continue;
                }
                n.T += dt;
                n.Visual?.SetTime((float)n.T);
                if (n.T < CancerTuning.SupernovaSwell)
                {
                    // Sisme: delik giderek hizlanarak buyuyor
                    Fix p = n.T / CancerTuning.SupernovaSwell;
                    // Growth scales with p from 0.35 to 1.65 times SupernovaSwellGrowth per
                    // second; at p 0.5 the factor is exactly 1.
                    n.Hole.GrowIncrementally(CancerTuning.SupernovaSwellGrowth * ((Fix)0.35 + (Fix)1.3 * p) * dt);
                    DebugPeakMass = Fix.Max(DebugPeakMass, n.Hole.GetMass());
                }
                else
                {
                    // Implozyon: kutle %5'ine iniyor (en az 0.5), sure dolunca patliyor
                    if (!n.Imploded)
                    {
                        // The flag makes the collapse happen only once, on the first tick past the
                        // swell.
                        n.Imploded = true;
                        DebugLastSwellTime = n.T;
                        // For example, mass 40 drops to 2, while mass 6 would give 0.3 and is
                        // raised to 0.5.
                        n.Hole.SetMass(Fix.Max((Fix)0.5, n.Hole.GetMass() * (Fix)0.05));
                        n.Visual?.Implode();
                    }
                    if (n.T >= CancerTuning.SupernovaSwell + CancerTuning.SupernovaImplode)
                    {
                        Explode(n);
                        novas.RemoveAt(i);
                    }
                }
            }
            // Runs after the novas, so a ring created by this tick's explosion already grows this
            // tick.
            Shocks(dt);
        }

        private static void Explode(Nova n)
        {
            // The centre is read before the hole is destroyed.
            Vec2 c = n.Ft.position;
            DebugExploded++;
            n.Visual?.Explode();
            // Delik, oldurme ve item patlamalarindan once siliniyor
            Updater.DestroyFix(n.Hole.gameObject);
            // The nova's owner is credited with every kill.
            KillEveryone(n.Owner);
            CancerItems.Explode(c, CancerTuning.SupernovaBlastScale, n.Owner);
            // The ring starts at the default radius of zero.
            shocks.Add(new Shock { Center = c, Owner = n.Owner });
            RadZones.Nebula(c, CancerTuning.NebulaRadius, CancerTuning.NebulaLife, n.Owner);
        }

        static void KillEveryone(int owner)
        {
            // The static list is reused and cleared before and after use.
            slimes.Clear();
            // Includes inactive objects; those are kept only when they are active or
            // PlayerKill.CanKillNow accepts them.
            foreach (var s in UnityEngine.Object.FindObjectsOfType<SlimeController>(true))
                if (s != null && !s.IsDestroyed && s.body != null
                    && (s.gameObject.activeInHierarchy || MiraVia.Shared.PlayerKill.CanKillNow(s))) slimes.Add(s);
            // Sabit sira: oyuncu numarasi, sonra konum
            slimes.Sort((a, b) =>
            {
                if (a.playerNumber != b.playerNumber) return a.playerNumber < b.playerNumber ? -1 : 1;
                Vec2 pa = a.body.position, pb = b.body.position;
                if (pa.x != pb.x) return pa.x < pb.x ? -1 : 1;
                return pa.y == pb.y ? 0 : (pa.y < pb.y ? -1 : 1);
            });
            // The survivor text is rebuilt for each explosion, while the counters keep
            // accumulating.
            DebugSurvivors = "";
            var players = PlayerHandler.Get();
            foreach (var s in slimes)
            {
                if (s == null || s.IsDestroyed) continue;
                Player p = players.GetPlayer(s.playerNumber);
                if (p == null || !p.IsAlive) continue;
                DebugTargets++;
                // Survives gives a reason text, or null when the player is not protected.
                if (Survives(s) is string survived)
                {
                    DebugSurvived++;
                    DebugSurvivors += s.playerNumber + ":" + survived + " ";
                    SupernovaVisual.Survived(SurvivorPos(s), survived);
                    continue;
                }
                // Visible slimes die through their collision component and count only if
                // killPlayer reports success. Hidden ones go through PlayerKill.Kill and always
                // count.
                if (s.gameObject.activeInHierarchy)
                {
                    PlayerCollision pc = s.GetActivePlayerCollision();
                    if (pc != null && !pc.IsDestroyed && pc.killPlayer(owner, true, false, CauseOfDeath.UNKNOWN)) DebugKilled++;
                }
                else
                {
                    MiraVia.Shared.PlayerKill.Kill(s, p, owner, true);
                    DebugKilled++;
                }
            }
            slimes.Clear();
        }

        private static string Survives(SlimeController s)
        {
            // A visible slime is protected only by invulnerability. A hidden one is protected when
            // an active ability object on its list carries a BounceBall.
            if (s.gameObject.activeInHierarchy)
            {
                PlayerCollision pc = s.GetActivePlayerCollision();
                if (pc != null && pc.IsInvulnerable) return "kalkan";
                return null;
            }
            // Karakter gorunmezken aktif bir ziplayan top korur
            List<AbilityMonoBehaviour> list = abilitiesRef(s);
            if (list != null)
            {
                foreach (var a in list)
                {
                    if (a != null && !a.IsDestroyed && a.gameObject.activeInHierarchy && a.GetComponent<BounceBall>() != null) return "kaya";
                }
            }
            return null;
        }

        private static readonly List<SlimeController> slimes = new List<SlimeController>();
        /// <summary>
        /// Where the survival marker appears: the body when visible, else the first active ability
        /// object, else the body anyway.
        /// </summary>
        private static Vector2 SurvivorPos(SlimeController s)
        {
            if (s.gameObject.activeInHierarchy) return (Vector2)s.body.position;
            List<AbilityMonoBehaviour> list = abilitiesRef(s);
            if (list != null)
            {
                foreach (var a in list)
                    if (a != null && !a.IsDestroyed && a.gameObject.activeInHierarchy) return a.transform.position;
            }
            return (Vector2)s.body.position;
        }

        private static void Shocks(Fix dt)
        {
            // The player list is fetched once per tick and shared by all rings.
            var players = PlayerHandler.Get().PlayerList();
            for (int i = shocks.Count - 1; i >= 0; i--)
            {
                var sh = shocks[i];
                // The radius grows by SupernovaShockSpeed per second.
                sh.R += CancerTuning.SupernovaShockSpeed * dt;
                foreach (var p in players)
                {
                    if (p == null || !p.IsAlive || sh.Hit.Contains(p.Id)) continue;
                    Vec2 d = p.Position - sh.Center;
                    Fix dist = Vec2.Magnitude(d);
                    if (dist > sh.R) continue;
                    // The id is recorded before the slime checks below, so a player whose slime
                    // cannot be pushed still counts as hit and is not retried.
                    sh.Hit.Add(p.Id);
                    DebugShockHits++;
                    SlimeController s = MiraVia.Shared.PlayerKill.SlimeOf(p);
                    if (s == null || s.IsDestroyed || !s.gameObject.activeInHierarchy || s.playerPhysics == null || s.body == null) continue;
                    // Strength falls off linearly with distance down to a 25% floor. Half of
                    // SupernovaShockMax gives 50%, and anything past 75% gives 25%.
                    Fix str = CancerTuning.SupernovaPush * Fix.Max((Fix)0.25, Fix.One - dist / CancerTuning.SupernovaShockMax);
                    // Outward direction with a 0.35 upward lift, then normalised; players within
                    // 0.05 of the centre are pushed straight up.
                    Vec2 dir = Vec2.NormalizedSafe(dist > (Fix)0.05 ? d / dist + new Vec2(Fix.Zero, (Fix)0.35) : Vec2.up);
                    // Ungrounds the player first so the push can lift them off the ground.
                    if (s.playerPhysics.IsGrounded()) s.playerPhysics.UnGround(true, true);
                    // The push is added to the current self-imposed velocity rather than replacing
                    // it.
                    s.body.selfImposedVelocity = s.body.selfImposedVelocity + dir * str;
                }
                // Removed only after the push loop, so the final tick past SupernovaShockMax still
                // pushes.
                if (sh.R > CancerTuning.SupernovaShockMax) shocks.RemoveAt(i);
            }
        }

        /// <summary>
        /// Stops the visuals of running novas and drops shock rings at once; the debug counters are
        /// kept.
        /// </summary>
        public static void ResetAll() { foreach (var n in novas) n.Visual?.Stop(); novas.Clear(); shocks.Clear(); }
    }
}
