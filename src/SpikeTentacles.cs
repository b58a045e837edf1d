/*
 * Turns spikes, negative-mass black holes and points on platforms into clusters of grabbing arms,
 * which Tick drives once per step. Make, MakeHole and MakePlatform each register a Grabber with a
 * fixed number of arms. Tick then recomputes every arm root from its host and moves each arm
 * through Idle, Reach, Hold, Act, Retract and Rest. It drops a grabber once its host is gone, or
 * once it is retiring and all of its arms rest. Players are lifted, slammed against the nearest
 * rounded rectangle and then either thrown toward the nearest blast zone or killed by chance.
 * Bombs are detonated or thrown, and other bodies are thrown at the nearest eligible player.
 * Static collections shared by every grabber keep two main arms off the same player or body, and
 * keep thrown bodies from being grabbed again for one second.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BoplFixedMath;
using HarmonyLib;
using MiraVia.Shared;
using UnityEngine;

namespace MiraVia.Abilities.CancerBeam
{
    internal static class SpikeTentacles
    {
        /// <summary>
        /// Every live grabber. Tick walks this list from the end so that RemoveAt does not skip the
        /// next entry.
        /// </summary>
        private static readonly List<Grabber> grabbers = new List<Grabber>();
        /// <summary>
        /// Maps a player id to the main arm that took it, from the moment FindPrey picks that
        /// player until Free. FindPrey skips ids found here, so only one main arm can chase a
        /// player. Assist arms from JoinHold are never entered.
        /// </summary>
        private static readonly Dictionary<int, Arm> heldPlayers = new Dictionary<int, Arm>();
        /// <summary>
        /// Bodies some arm has picked, from FindPrey until Free removes them. Consider skips them,
        /// so two arms never chase one body.
        /// </summary>
        private static readonly HashSet<BoplBody> claimed = new HashSet<BoplBody>();
        /// <summary>
        /// Parallel to cooldownTimes, index for index. ThrowBody adds a body with one second, and
        /// TickCooldowns counts down and removes both entries together.
        /// </summary>
        private static readonly List<BoplBody> cooldownBodies = new List<BoplBody>();
        private static readonly List<Fix> cooldownTimes = new List<Fix>();
        /// <summary>
        /// Harmony field reference to the private hasLanded flag of Arrow. Consider reads it so
        /// that arrows already stuck in place are not grabbed.
        /// </summary>
        private static readonly AccessTools.FieldRef<Arrow, bool> landedRef =
            AccessTools.FieldRefAccess<Arrow, bool>("hasLanded");
        /// <summary>
        /// The value -1 marks the layer ids as unresolved. InitLayers fills all three on the first
        /// Tick that has grabbers.
        /// </summary>
        private static int item = -1;
        private static int projectile, spell;

        /// <summary>
        /// Counters that are only incremented at points in the arm lifecycle. Nothing in this class
        /// reads them.
        /// </summary>
        internal static int DebugGrabs, DebugReleases;
        internal static int DebugHoleGrabs, DebugObjectGrabs, DebugBombsPopped, DebugThrows;
        internal static int DebugPlayerThrows, DebugKills, DebugKillAttempts, DebugMisses;
        internal static int DebugSlams, DebugEscapes, DebugLashes, DebugBombThrows;
        internal static Vec2 DebugLastThrowDir;
        internal static bool DebugIgnorePlayers, DebugNoAim;
        internal static int DebugSeen;
        /// <summary>
        /// Compared against CancerRandom.Unit() on each slam impact; a lower draw tries a kill.
        /// LashChance is compared the same way when a player is picked.
        /// </summary>
        internal static Fix KillChance = CancerTuning.TentacleKillChance;
        internal static Fix LashChance = CancerTuning.TentacleLashChance;

        public static int Count { get { return grabbers.Count; } }
        /// <summary>
        /// Counts arms that are still reaching as well as those holding.
        /// </summary>
        public static bool AnyHeld { get { return heldPlayers.Count > 0; } }
        /// <summary>
        /// True only while the player's main arm is in Hold or Act. A player still being reached is
        /// in heldPlayers but returns false here.
        /// </summary>
        public static bool Held(int playerId)
        {
            Arm a;
            return heldPlayers.TryGetValue(playerId, out a)
                && (a.State == State.Hold || a.State == State.Act);
        }

        internal static IReadOnlyList<Grabber> All { get { return grabbers; } }

        /// <summary>
        /// Describes only the first grabber in the list, with each arm's index, state, prey, player
        /// and tip.
        /// </summary>
        internal static string DebugInfo()
        {
            if (grabbers.Count == 0) return "dokunac yok";
            Grabber g = grabbers[0];
            if (!g.Alive) return "dokunac sahibi yok oldu";
            var sb = new StringBuilder(string.Format("{0} sahip {1}/{2}:", g.Kind, g.SpikeOwner, g.Owner));
            foreach (Arm a in g.Arms)
                sb.Append(string.Format(" [{0} {1} {2} oyuncu {3} uc {4}]",
                    a.Index, a.State, a.Prey, a.Player, (Vector2)a.Tip));
            return sb.ToString();
        }

        internal enum Kind { Spike, Hole, Platform }
        /// <summary>
        /// Idle searches, Reach moves to the prey, Hold pins it, and Act slams, squeezes or throws.
        /// Retract pulls the tip in for 0.35 seconds, and Rest waits TentacleRest before going back
        /// to Idle.
        /// </summary>
        internal enum State { Idle, Reach, Hold, Act, Retract, Rest }
        internal enum Prey { None, Player, Bomb, Throwable }

        // Kabzamal kanca. Oyuncu = koparmaya çalış, bomba = patlat, diğeri = fırlat.
        internal sealed class Arm
        {
            public int Index;
            public State State;
            /// <summary>
            /// Set resets this to zero on every state change, so each state's timing starts from
            /// entry.
            /// </summary>
            public Fix T;                 // durumdaki geçen süre
            public Prey Prey;
            /// <summary>
            /// Set to -1 whenever the arm has no player.
            /// </summary>
            public int Player = -1;
            public SlimeController Slime;
            public BoplBody Body;         // kilitli nesne
            public MonoBehaviour BodyCollider;
            /// <summary>
            /// Recomputed every tick by UpdateRoots from the host's current position.
            /// </summary>
            public Vec2 Root;             // kasılın ucu
            public Vec2 Out;              // dışarı bakan yön
            public Vec2 IdleDir;
            public Vec2 Tip;              // kancanın ucu
            public Vec2 Aim;              // fırlatılmadan önce baktığı hedef
            /// <summary>
            /// Cleared in Free, but nothing in this class sets it.
            /// </summary>
            public bool Kill;
            public bool Thrown;
            public bool Lash;
            /// <summary>
            /// Number of finished slams on the current player. Act throws the player once it
            /// reaches TentacleSlams.
            /// </summary>
            public int Slams;
            /// <summary>
            /// Always +1 or -1. It chooses which side the slam swings to and flips after each slam.
            /// </summary>
            public int SlamSide = 1;
            public Vec2 SlamAt;
            /// <summary>
            /// Jump presses counted by Struggling. The player escapes when it reaches
            /// TentacleEscapePresses.
            /// </summary>
            public int Struggle;
            /// <summary>
            /// The main arm this one helps, set by JoinHold. An assist only follows the main arm's
            /// tip and never owns a lock.
            /// </summary>
            public Arm AssistOf;
        }

        // Dokunaç destesi.
        internal sealed class Grabber
        {
            public Kind Kind;
            public SpikeAttack Spike;
            public BlackHole Hole;
            public StickyRoundedRectangle Platform;
            /// <summary>
            /// Position in the platform's local player coordinates, so the roots follow the
            /// platform as it moves.
            /// </summary>
            public Fix PlatformPos;
            public FixTransform Ft;
            public RadioactiveMark Mark;
            public int Owner, SpikeOwner;
            public Arm[] Arms;
            public Fix Age;
            public bool Retiring;
            public TentacleVisual Visual;
            /// <summary>
            /// Remaining lifetime in seconds. Values at or below zero mean no limit, because Tick
            /// only counts down positive values.
            /// </summary>
            public Fix Life = -Fix.One;

            /// <summary>
            /// A hole counts only while its mass stays negative. A platform needs its rr shape, and
            /// a spike needs both its transform and the spike object.
            /// </summary>
            public bool Alive
            {
                get
                {
                    if (Kind == Kind.Hole)
                        return Hole != null && !Hole.IsDestroyed && Hole.gameObject.activeInHierarchy
                            && Hole.GetMass() < Fix.Zero;
                    if (Kind == Kind.Platform)
                        return Platform != null && !Platform.IsDestroyed
                            && Platform.gameObject.activeInHierarchy && Platform.rr != null;
                    return Ft != null && !Ft.IsDestroyed && Spike != null
                        && !Spike.IsDestroyed && Spike.gameObject.activeInHierarchy;
                }
            }
        }

        /// <summary>
        /// The RadioactiveMark doubles as a "has tentacles" flag, so a spike already marked is
        /// never given a second grabber. SpikeOwner is -1 when the spike has no IPlayerIdHolder.
        /// </summary>
        public static void Make(SpikeAttack spike, int owner)
        {
            if (spike == null || spike.IsDestroyed || spike.GetComponent<RadioactiveMark>() != null)
                return;
            var mark = spike.gameObject.AddComponent<RadioactiveMark>();
            mark.Set(RadioactiveMark.Kind.Spike, owner);
            var holder = spike.GetComponent<IPlayerIdHolder>();
            Add(new Grabber
            {
                Kind = Kind.Spike, Spike = spike, Ft = spike.GetComponent<FixTransform>(),
                Mark = mark, Owner = owner,
                SpikeOwner = holder != null ? holder.GetPlayerId() : -1,
            }, CancerTuning.SpikeTentacleArms);
        }

        /// <summary>
        /// Returns false for a hole whose mass is zero or positive, a hole already in the list, or
        /// one without a FixTransform. An existing mark is kept rather than replaced.
        /// </summary>
        public static bool MakeHole(BlackHole hole, int owner)
        {
            if (hole == null || hole.IsDestroyed || hole.GetMass() >= Fix.Zero)
                return false;
            foreach (Grabber x in grabbers)
                if (x.Hole == hole) return false;

            RadioactiveMark mark = hole.GetComponent<RadioactiveMark>();
            if (mark == null)
            {
                mark = hole.gameObject.AddComponent<RadioactiveMark>();
                mark.Set(RadioactiveMark.Kind.BlackHole, owner);
            }
            FixTransform ft = hole.GetComponent<FixTransform>();
            if (ft == null) return false;
            Add(new Grabber
            {
                Kind = Kind.Hole, Hole = hole, Ft = ft, Mark = mark,
                Owner = owner, SpikeOwner = hole.OwnerId,
            }, CancerTuning.HoleTentacleArms);
            return true;
        }

        /// <summary>
        /// Unlike the other two factories there is no duplicate check and no mark. Returns the
        /// grabber, or null when the platform is unusable.
        /// </summary>
        public static Grabber MakePlatform(StickyRoundedRectangle platform, Vec2 at,
            int owner, Fix life)
        {
            if (platform == null || platform.IsDestroyed || platform.rr == null) return null;
            var g = new Grabber
            {
                Kind = Kind.Platform, Platform = platform,
                PlatformPos = platform.LocalPlayerPosFromPos(at, Fix.Zero),
                Ft = platform.GetComponent<FixTransform>(),
                Owner = owner, SpikeOwner = -1, Life = life,
            };
            Add(g, CancerTuning.PlatformTentacleArms);
            return g;
        }

        /// <summary>
        /// UpdateRoots must run before the tips are set, so that each arm starts at its own root
        /// rather than at the origin.
        /// </summary>
        private static void Add(Grabber g, int arms)
        {
            g.Arms = new Arm[arms];
            for (int i = 0; i < arms; i++)
                g.Arms[i] = new Arm { Index = i, State = State.Idle };
            UpdateRoots(g);
            foreach (Arm a in g.Arms) a.Tip = a.Root;
            grabbers.Add(g);
            g.Visual = TentacleVisual.Attach(g);
        }

        /// <summary>
        /// The radius is the hole circle's radius but at least 0.5, or 1 when the hole has no
        /// circle. The centre is the transform position.
        /// </summary>
        internal static Vec2 HoleCenter(Grabber g, out Fix radius)
        {
            radius = g.Hole.dCircle != null ? Fix.Max((Fix)0.5, g.Hole.dCircle.radius) : Fix.One;
            return g.Ft.position;
        }

        /// <summary>
        /// The arms are numbered around a middle index: n = 3 gives mid 1 and offsets -1, 0, 1,
        /// while n = 4 gives mid 1.5 and offsets -1.5, -0.5, 0.5, 1.5.
        /// </summary>
        private static void UpdateRoots(Grabber g)
        {
            int n = g.Arms.Length;
            Fix mid = (Fix)(n - 1) / (Fix)2;

            switch (g.Kind)
            {
                case Kind.Spike:
                    DPhysicsBox box = g.Spike.GetHitbox();
                    // The transform offset is rotated by the right vector through complex
                    // multiplication, which puts the spike's true position in world space.
                    Vec2 place = g.Ft.position + Vec2.ComplexMul(g.Ft.right, g.Ft.offset);
                    // Arms point opposite the transform's up. Their base sits 0.7 of the hitbox's
                    // y extent out along that line, or 0.7 when there is no hitbox.
                    Vec2 headUp = -g.Ft.up;
                    Fix length = box != null ? box.CalcExtents().y : Fix.One;
                    Vec2 baseAt = place + headUp * length * (Fix)0.7;
                    // headUp rotated a quarter turn counterclockwise. Roots are spread 0.35 apart
                    // along it.
                    Vec2 sideward = new Vec2(-headUp.y, headUp.x);
                    for (int i = 0; i < n; i++)
                    {
                        Arm a = g.Arms[i];
                        Fix offset = i - mid;
                        a.Root = baseAt + sideward * offset * (Fix)0.35;
                        a.Out = headUp;
                        // Fans each idle direction by rotating headUp by offset*0.6 radians; the
                        // middle arm points straight out.
                        a.IdleDir = Vec2.ComplexMul(headUp, new Vec2(offset * (Fix)0.6));
                    }
                    break;

                case Kind.Hole:
                    Vec2 center = HoleCenter(g, out Fix r);
                    for (int i = 0; i < n; i++)
                    {
                        Arm a = g.Arms[i];
                        // Angles are spaced evenly around the circle; n = 4 gives 0, π/2, π and
                        // 3π/2. Roots sit at 0.85 of the radius and point straight outward.
                        Vec2 dir = new Vec2(Fix.PiTimes2 * i / n);
                        a.Root = center + dir * r * (Fix)0.85;
                        a.Out = dir;
                        a.IdleDir = dir;
                    }
                    break;

                default:
                    // The world point is rebuilt from the stored local position, and the surface
                    // normal is read there. Roots are spread 0.55 apart along the tangent and sunk
                    // 0.15 below the surface.
                    Vec2 p = g.Platform.PositionFromLocalPlayerPos(g.PlatformPos, Fix.Zero);
                    Vec2 normal = g.Platform.currentNormal(p);
                    Vec2 tangent = new Vec2(-normal.y, normal.x);
                    for (int i = 0; i < n; i++)
                    {
                        Arm a = g.Arms[i];
                        Fix offset = i - mid;
                        a.Root = p + tangent * offset * (Fix)0.55 - normal * (Fix)0.15;
                        a.Out = normal;
                        a.IdleDir = Vec2.ComplexMul(normal, new Vec2(offset * (Fix)0.45));
                    }
                    break;
            }
        }

        /// <summary>
        /// For holes, reach grows with size: radius 1 gives 1 + WhiteTentacleRange.
        /// </summary>
        private static Fix Range(Grabber g)
        {
            if (g.Kind == Kind.Hole) { HoleCenter(g, out Fix r); return r + CancerTuning.WhiteTentacleRange; }
            if (g.Kind == Kind.Platform) return CancerTuning.PlatformTentacleRange;
            return CancerTuning.TentacleRange;
        }
        /// <summary>
        /// A hole of radius 1 idles at 0.5 + 2.2 = 2.7. Platforms use 2.1 and spikes 1.8.
        /// </summary>
        private static Fix IdleLength(Grabber g)
        {
            if (g.Kind == Kind.Hole) { HoleCenter(g, out Fix r); return r * (Fix)0.5 + (Fix)2.2; }
            if (g.Kind == Kind.Platform) return (Fix)2.1;
            return (Fix)1.8;
        }

        /// <summary>
        /// Cooldowns advance even when there are no grabbers. While game time is stopped, roots
        /// still follow their hosts and held prey stay pinned, but no timer or state advances.
        /// </summary>
        public static void Tick(Fix dt)
        {
            TickCooldowns(dt);
            if (grabbers.Count == 0) return;
            InitLayers();
            bool paused = GameTime.IsTimeStopped();

            for (int gi = grabbers.Count - 1; gi >= 0; gi--)
            {
                Grabber g = grabbers[gi];
                if (!g.Alive)
                {
                    // Free releases any locks, claims and collider changes before the grabber is
                    // dropped.
                    foreach (Arm a in g.Arms) Free(a);
                    g.Visual?.Remove();
                    grabbers.RemoveAt(gi);
                    continue;
                }
                UpdateRoots(g);

                if (paused)
                {
                    foreach (Arm a in g.Arms) PinPrey(a);
                    continue;
                }

                g.Age += dt;
                // Only a positive Life counts down. Life 0.05 with dt 0.1 becomes -0.05, and the
                // grabber starts retiring once. Idle and reaching arms retract at once, while
                // holding and acting arms finish their work.
                if (g.Life > Fix.Zero && (g.Life -= dt) <= Fix.Zero && !g.Retiring)
                {
                    g.Retiring = true;
                    foreach (Arm a in g.Arms)
                        if (a.State == State.Idle || a.State == State.Reach)
                            Retract(a);
                }

                bool allResting = true;
                foreach (Arm a in g.Arms)
                {
                    a.T += dt;
                    TickArm(g, a, dt);
                    if (a.State != State.Rest) allResting = false;
                }
                // A retiring grabber leaves the list only when every arm has reached Rest. Rest
                // never returns to Idle while retiring, so the grabber settles.
                if (g.Retiring && allResting)
                {
                    g.Visual?.Remove();
                    grabbers.RemoveAt(gi);
                }
            }
        }

        private static void TickArm(Grabber g, Arm a, Fix dt)
        {
            switch (a.State)
            {
                case State.Rest:
                    MoveTip(a, a.Root + a.IdleDir * (Fix)0.4, (Fix)6, dt);
                    // Struggling sets T to -1, which makes this wait one second longer than
                    // TentacleRest.
                    if (a.T >= CancerTuning.TentacleRest && !g.Retiring) Set(a, State.Idle);
                    break;

                case State.Idle:
                    MoveTip(a, a.Root + a.IdleDir * IdleLength(g), (Fix)8, dt);
                    if (!g.Retiring)
                    {
                        // Helping an arm that already holds a player takes priority over starting
                        // a new search.
                        if (!JoinHold(g, a)) FindPrey(g, a);
                    }
                    break;

                case State.Reach: Reach(g, a, dt); break;
                case State.Hold: Hold(g, a, dt); break;
                case State.Act: Act(g, a, dt); break;

                case State.Retract:
                    MoveTip(a, a.Root + a.IdleDir * (Fix)0.4, (Fix)14, dt);
                    // Retract lasts a fixed 0.35 seconds, whether or not the tip has reached its
                    // target.
                    if (a.T >= (Fix)0.35) Set(a, State.Rest);
                    break;
            }
        }

        /// <summary>
        /// Only main arms that hold or act on a player qualify, and only if their tip is within
        /// this grabber's range of this arm's root. The assist copies the player id but is not
        /// entered in heldPlayers.
        /// </summary>
        private static bool JoinHold(Grabber g, Arm a)
        {
            foreach (Arm other in g.Arms)
            {
                if (other == a || other.AssistOf != null || other.Prey != Prey.Player) continue;
                if (other.State != State.Hold && other.State != State.Act) continue;
                if (Vec2.SqrMagnitude(other.Tip - a.Root) > Range(g) * Range(g)) continue;
                a.AssistOf = other;
                a.Prey = Prey.Player;
                a.Player = other.Player;
                Set(a, State.Hold);
                return true;
            }
            return false;
        }

        private static void Set(Arm a, State s) { a.State = s; a.T = Fix.Zero; }
        private static void Retract(Arm a) { Free(a); Set(a, State.Retract); }

        /// <summary>
        /// The tip moves at most speed × dt per call and snaps to the target once within one step.
        /// Distance 1, speed 8 and dt 0.05 give a 0.4 step.
        /// </summary>
        private static void MoveTip(Arm a, Vec2 to, Fix speed, Fix dt)
        {
            Vec2 d = to - a.Tip;
            Fix dist = Vec2.Magnitude(d);
            Fix step = speed * dt;
            a.Tip = dist <= step || dist < (Fix)0.0001 ? to : a.Tip + d / dist * step;
        }

        private static void InitLayers()
        {
            if (item != -1) return;
            item = LayerMask.NameToLayer("item");
            projectile = LayerMask.NameToLayer("Projectile");
            spell = LayerMask.NameToLayer("spell");
        }

        /// <summary>
        /// Players are searched first, strictly nearer than the range. Finding any player ends the
        /// search, so bodies are considered only when no player is in range.
        /// </summary>
        private static void FindPrey(Grabber g, Arm a)
        {
            Fix bestSqr = Range(g) * Range(g);
            Player bestPlayer = null;
            BoplBody bestBody = null;

            foreach (Player p in PlayerHandler.Get().PlayerList())
            {
                if (p == null || !p.IsAlive || heldPlayers.ContainsKey(p.Id)
                    || PlayerLocks.Locked(p.Id)) continue;
                if (DebugIgnorePlayers) continue;
                // For the first TentacleOwnerGrace seconds of a grabber's life, its owner and
                // spike owner cannot be grabbed.
                if ((p.Id == g.Owner || p.Id == g.SpikeOwner) && g.Age < CancerTuning.TentacleOwnerGrace)
                    continue;
                SlimeController s = MiraVia.Shared.PlayerKill.SlimeOf(p);
                if (s == null || s.IsDestroyed || !s.gameObject.activeInHierarchy) continue;
                Fix sq = Vec2.SqrMagnitude(p.Position - a.Root);
                if (sq < bestSqr) { bestSqr = sq; bestPlayer = p; }
            }
            if (bestPlayer != null)
            {
                a.Player = bestPlayer.Id;
                a.Prey = Prey.Player;
                // Whether this grab becomes a lash is decided now, when the player is picked.
                a.Lash = CancerRandom.Unit() < LashChance;
                // The player is registered here at the start of Reach, so other arms skip them
                // while this one is still on its way.
                heldPlayers[bestPlayer.Id] = a;
                Set(a, State.Reach);
                return;
            }

            // Circles and boxes share bestSqr, so the nearest body of either kind wins. Only the
            // item, projectile and spell layers count.
            DetPhysics det = DetPhysics.Get();
            for (int i = 0; i < det.circles.Length; i++)
                Consider(det.circles.colliders[i].layer,
                    det.circles.physicsParents[i].fixTrans, a, ref bestSqr, ref bestBody, ref bestPlayer);
            for (int i = 0; i < det.boxes.Length; i++)
                Consider(det.boxes.colliders[i].layer,
                    det.boxes.physicsParents[i].fixTrans, a, ref bestSqr, ref bestBody, ref bestPlayer);

            if (bestBody != null)
            {
                a.Body = bestBody;
                // A grenade, mine or smoke grenade becomes a bomb, and anything else becomes a
                // throwable.
                a.Prey = IsBomb(bestBody.gameObject) ? Prey.Bomb : Prey.Throwable;
                claimed.Add(bestBody);
                Set(a, State.Reach);
                return;
            }
            if (bestPlayer != null)
            {
                a.Player = bestPlayer.Id;
                a.Prey = Prey.Player;
                heldPlayers[bestPlayer.Id] = a;
                Set(a, State.Reach);
            }
        }

        /// <summary>
        /// The cheap layer and distance checks run before any component lookup. Bodies are rejected
        /// if destroyed, not yet initialized, claimed, cooling down, held by a magnet gun, or a
        /// landed arrow.
        /// </summary>
        private static void Consider(int layer, FixTransform ft, Arm a, ref Fix best,
            ref BoplBody bestBody, ref Player bestPlayer)
        {
            if (layer != item && layer != projectile && layer != spell) return;
            if (ft == null || ft.IsDestroyed || !ft.gameObject.activeInHierarchy) return;
            DebugSeen++;
            Fix sq = Vec2.SqrMagnitude(ft.position - a.Root);
            if (sq >= best) return;

            BoplBody body = ft.GetComponent<BoplBody>();
            if (body == null || body.IsDestroyed || !body.HasBeenInitialized
                || claimed.Contains(body) || cooldownBodies.Contains(body)) return;
            if (body.IsBeingHeld() && body.magnetGunHolder != null) return;
            Arrow arrow = ft.GetComponent<Arrow>();
            if (arrow != null && landedRef(arrow)) return;

            best = sq;
            bestBody = body;
            bestPlayer = null;
        }

        private static bool IsBomb(GameObject go)
            => go.GetComponent<GrenadeExplode>() != null || go.GetComponent<Mine>() != null
            || go.GetComponent<SmokeGrenadeExplode2>() != null;

        /// <summary>
        /// Once the arm has locked a slime, the position comes from that slime's body; before that
        /// it comes from the player. ok is false when the prey is gone, and the returned zero
        /// vector must then be ignored.
        /// </summary>
        private static Vec2 PreyPos(Arm a, out bool ok)
        {
            ok = false;
            if (a.Prey == Prey.Player)
            {
                Player p = PlayerHandler.Get().GetPlayer(a.Player);
                SlimeController s = a.Slime != null && !a.Slime.IsDestroyed
                    ? a.Slime : (p != null ? MiraVia.Shared.PlayerKill.SlimeOf(p) : null);
                if (p == null || !p.IsAlive || s == null || s.IsDestroyed
                    || !s.gameObject.activeInHierarchy && a.Slime == null) return Vec2.zero;
                ok = true;
                return a.Slime != null ? s.body.position : p.Position;
            }
            if (a.Body == null || a.Body.IsDestroyed || !a.Body.gameObject.activeInHierarchy)
                return Vec2.zero;
            ok = true;
            return a.Body.position;
        }

        /// <summary>
        /// Reach gives up and retracts in several cases. It does so when the prey is gone or after
        /// TentacleReachMax seconds. It does so when the prey is more than 1.3 times the range from
        /// the root (range 5 allows 6.5). It does so when a targeted player is locked through
        /// PlayerLocks.
        /// </summary>
        private static void Reach(Grabber g, Arm a, Fix dt)
        {
            Vec2 target = PreyPos(a, out bool ok);
            Fix maxRange = Range(g) * (Fix)1.3;
            if (!ok || a.T > CancerTuning.TentacleReachMax
                || Vec2.SqrMagnitude(target - a.Root) > maxRange * maxRange
                || (a.Prey == Prey.Player && PlayerLocks.Locked(a.Player)))
            {
                DebugMisses++;
                Retract(a);
                return;
            }

            MoveTip(a, target, CancerTuning.TentacleReachSpeed, dt);
            // Players count as reached within 1.1 and bodies within 0.8. The tip then snaps onto
            // the target.
            Fix arrive = a.Prey == Prey.Player ? (Fix)1.1 : (Fix)0.8;
            if (Vec2.SqrMagnitude(target - a.Tip) > arrive * arrive) return;

            a.Tip = target;
            // A lash strikes and retracts without taking hold of the player.
            if (a.Prey == Prey.Player && a.Lash) { LashPlayer(g, a, target); return; }
            if (a.Prey == Prey.Player)
            {
                Player p = PlayerHandler.Get().GetPlayer(a.Player);
                a.Slime = MiraVia.Shared.PlayerKill.SlimeOf(p);
                a.Slams = 0;
                a.Struggle = 0;
                // The first slam side is random. Act flips it after each slam.
                a.SlamSide = CancerRandom.Unit() < (Fix)0.5 ? 1 : -1;
                PlayerLocks.Hold(a.Player, a.Slime, a.Tip, false);
                DebugGrabs++;
                if (g.Kind == Kind.Hole) DebugHoleGrabs++;
            }
            else
            {
                DebugObjectGrabs++;
                // The held body's collider is switched off while held. Free switches it back on.
                a.BodyCollider = a.Body.GetComponent<IPhysicsCollider>() as MonoBehaviour;
                if (a.BodyCollider != null) a.BodyCollider.enabled = false;
            }
            Set(a, State.Hold);
            g.Visual?.Grabbed(a);
        }

        /// <summary>
        /// An assist arm follows its main arm's tip at speed 20. It retracts once the main arm
        /// stops holding, or moves to another player.
        /// </summary>
        private static void Hold(Grabber g, Arm a, Fix dt)
        {
            if (a.AssistOf != null)
            {
                Arm main = a.AssistOf;
                if ((main.State != State.Hold && main.State != State.Act)
                    || main.Player != a.Player) { Retract(a); return; }
                MoveTip(a, main.Tip, (Fix)20, dt);
                return;
            }
            PreyPos(a, out bool ok);
            if (!ok) { Retract(a); return; }

            if (a.Prey == Prey.Player)
            {
                if (Struggling(g, a)) return;
                // The player is lifted to 2.6 along Out and exposed every tick. After TentacleLift
                // seconds the first slam starts.
                MoveTip(a, LiftPoint(g, a), (Fix)14, dt);
                PinPrey(a);
                Exposure.Expose(a.Player, g.Owner, CancerTuning.TentacleExposureRate, Exposure.Source.Tentacle);
                if (a.T >= CancerTuning.TentacleLift) StartSlam(g, a);
                return;
            }

            Vec2 side = new Vec2(-a.Out.y, a.Out.x);
            // A held object waits 1.7 along IdleDir and sways sideways by sin(7T) × 0.45, while
            // its rotation grows by 7 per second.
            Vec2 waitAt = a.Root + a.IdleDir * (Fix)1.7 + side * Fix.Sin(a.T * (Fix)7) * (Fix)0.45;
            MoveTip(a, waitAt, (Fix)10, dt);
            PinPrey(a);
            a.Body.rotation += (Fix)7 * dt;
            if (a.T >= CancerTuning.TentacleExamine)
            {
                // A bomb becomes a throwable when a target player is within
                // TentacleBombThrowRange, so it is thrown instead of popped. With no target,
                // toPlayer stays at Fix.MaxValue and nothing changes.
                a.Aim = AimAtBopl(g, a, out Fix toPlayer);
                if (a.Prey == Prey.Bomb && toPlayer <= CancerTuning.TentacleBombThrowRange)
                {
                    a.Prey = Prey.Throwable;
                    DebugBombThrows++;
                }
                Set(a, State.Act);
            }
        }

        /// <summary>
        /// In each slam cycle the tip first swings to 3.2 out and 0.8 away from the slam side for
        /// TentacleSlamUp seconds. It then drives at speed 70 to SlamAt during TentacleSlamDown,
        /// and after that the impact resolves. A struggle can end the cycle at any phase.
        /// </summary>
        private static void Act(Grabber g, Arm a, Fix dt)
        {
            if (a.AssistOf != null)
            {
                Hold(g, a, dt);
                return;
            }
            PreyPos(a, out bool ok);
            if (!ok) { Retract(a); return; }

            switch (a.Prey)
            {
                case Prey.Player:
                    if (Struggling(g, a)) return;
                    Exposure.Expose(a.Player, g.Owner, CancerTuning.TentacleExposureRate, Exposure.Source.Tentacle);
                    Fix up = CancerTuning.TentacleSlamUp, down = CancerTuning.TentacleSlamDown;
                    // T is reset by StartSlam at the start of each cycle, so these windows repeat
                    // for every slam.
                    if (a.T < up)
                    {
                        Vec2 side = new Vec2(-a.Out.y, a.Out.x) * a.SlamSide;
                        MoveTip(a, a.Root + a.Out * (Fix)3.2 - side * (Fix)0.8, (Fix)22, dt);
                        PinPrey(a);
                    }
                    else if (a.T < up + down)
                    {
                        MoveTip(a, a.SlamAt, (Fix)70, dt);
                        PinPrey(a);
                    }
                    else
                    {
                        a.Tip = a.SlamAt;
                        PinPrey(a);
                        if (SlamImpact(g, a)) return;
                        a.Slams++;
                        // Sides alternate between slams until TentacleSlams is reached. The player
                        // is then thrown instead.
                        if (a.Slams < CancerTuning.TentacleSlams)
                        {
                            a.SlamSide = -a.SlamSide;
                            StartSlam(g, a);
                        }
                        else
                        {
                            g.Visual?.Thrown(a);
                            ThrowPlayer(g, a);
                            Set(a, State.Retract);
                        }
                    }
                    break;

                case Prey.Bomb:
                    PinPrey(a);
                    // The bomb is squeezed for TentacleSqueeze seconds. The body is kept first,
                    // because Free clears a.Body and turns its collider back on before it
                    // detonates.
                    if (a.T < CancerTuning.TentacleSqueeze) break;
                    {
                        BoplBody body = a.Body;
                        Free(a);
                        DebugBombsPopped++;
                        g.Visual?.Popped(a, false);
                        Detonate(body.gameObject);
                    }
                    Set(a, State.Retract);
                    break;

                default:
                    // During the windup the tip is drawn back, opposite the aim stored at the end
                    // of Hold.
                    if (a.T < CancerTuning.TentacleWindup)
                    {
                        MoveTip(a, a.Root - a.Aim * (Fix)1.1 + a.IdleDir * (Fix)0.8, (Fix)9, dt);
                        PinPrey(a);
                        break;
                    }
                    g.Visual?.Thrown(a);
                    ThrowBody(g, a);
                    Set(a, State.Retract);
                    break;
            }
        }

        private static Vec2 AimAtBopl(Grabber g, Arm a) => AimAtBopl(g, a, out _);
        /// <summary>
        /// Targets the nearest living player other than the owner or spike owner, and falls back to
        /// IdleDir when there is none. dist stays at Fix.MaxValue then, and a zero direction
        /// becomes Vec2.up.
        /// </summary>
        private static Vec2 AimAtBopl(Grabber g, Arm a, out Fix dist)
        {
            Fix best = Fix.MaxValue;
            Vec2 dir = a.IdleDir;
            dist = Fix.MaxValue;
            foreach (Player p in PlayerHandler.Get().PlayerList())
            {
                if (p == null || !p.IsAlive || p.Id == g.Owner || p.Id == g.SpikeOwner || DebugNoAim)
                    continue;
                Fix sq = Vec2.SqrMagnitude(p.Position - a.Tip);
                if (sq < best) { best = sq; dir = Vec2.NormalizedSafe(p.Position - a.Tip); }
            }
            if (best < Fix.MaxValue) dist = Fix.Sqrt(best);
            return dir == Vec2.zero ? Vec2.up : dir;
        }

        /// <summary>
        /// The aim is taken again at release, not from a.Aim. The body starts 0.6 ahead of the tip,
        /// missiles are turned to face the aim, and projectiles are credited to the owner when it
        /// is 0 or more.
        /// </summary>
        private static void ThrowBody(Grabber g, Arm a)
        {
            BoplBody body = a.Body;
            Free(a);
            if (body == null || body.IsDestroyed) return;
            Vec2 dir = AimAtBopl(g, a);
            body.position = a.Tip + dir * (Fix)0.6;
            if (body.GetComponent<Missile>() != null) body.up = dir;
            body.velocity = dir * CancerTuning.TentacleThrowObjectSpeed;

            Projectile p = body.GetComponent<Projectile>();
            if (p != null && g.Owner >= 0) p.PlayerOwnerId = g.Owner;
            cooldownBodies.Add(body);
            // One second of cooldown before any arm may grab this body again.
            cooldownTimes.Add(Fix.One);
            DebugThrows++;
        }

        private static void ThrowPlayer(Grabber g, Arm a)
        {
            // The slime and player id are copied before Free clears them from the arm.
            SlimeController s = a.Slime;
            int playerId = a.Player;
            a.Thrown = true;
            Free(a);
            PlayerLocks.Release(playerId);
            a.Thrown = false;
            if (s == null || s.IsDestroyed || !s.gameObject.activeInHierarchy) return;

            Vec2 dir = DangerDir(s.body.position);
            DebugLastThrowDir = dir;
            s.ApplyRagDoll((Fix)0.7, dir * CancerTuning.TentacleThrowSpeed, true, true, null);
            DebugPlayerThrows++;
        }

        /// <summary>
        /// Picks the side with the nearer blast zone. With XMin -50, XMax 50 and x = 30, the
        /// distances are 80 and 20, so the side is +1 and near is 20. If the floor is nearer than
        /// that, the throw goes mostly downward (0.45, -1); otherwise it goes sideways and slightly
        /// up (1, 0.3).
        /// </summary>
        private static Vec2 DangerDir(Vec2 pos)
        {
            Fix awayLeft = pos.x - SceneBounds.BlastZone_XMin;
            Fix awayRight = SceneBounds.BlastZone_XMax - pos.x;
            Fix side = awayLeft < awayRight ? -Fix.One : Fix.One;
            Fix near = Fix.Min(awayLeft, awayRight);
            // Space levels use the camera bottom as the floor, and other levels use the water
            // height.
            Fix floor = Constants.isSpaceLevel ? SceneBounds.Camera_YMin : SceneBounds.WaterHeight;
            Fix distToFloor = pos.y - floor;
            if (distToFloor < near)
                return Vec2.NormalizedSafe(new Vec2(side * (Fix)0.45, -Fix.One));
            return Vec2.NormalizedSafe(new Vec2(side, (Fix)0.3));
        }

        private static Vec2 LiftPoint(Grabber g, Arm a) => a.Root + a.Out * (Fix)2.6;

        /// <summary>
        /// The ray starts 2.4 to the slam side and 1 out from the root, and runs up to 9 along
        /// -Out. On a hit, SlamAt sits above the surface by the slime radius plus 0.1. Otherwise it
        /// is 1.5 behind the root on that side. Set resets T for the new cycle.
        /// </summary>
        private static void StartSlam(Grabber g, Arm a)
        {
            Vec2 side = new Vec2(-a.Out.y, a.Out.x) * a.SlamSide;
            Vec2 start = a.Root + side * (Fix)2.4 + a.Out * Fix.One;
            Fix slimeRadius = a.Slime != null && !a.Slime.IsDestroyed && a.Slime.playerPhysics != null
                ? a.Slime.playerPhysics.radius : (Fix)0.8;
            RaycastInformation hit = DetPhysics.Get().RaycastToClosestRoundedRect(start, -a.Out, (Fix)9);
            a.SlamAt = hit.pp.fixTrans != null
                ? hit.nearPos + a.Out * (slimeRadius + (Fix)0.1)
                : a.Root + side * (Fix)2.4 - a.Out * (Fix)1.5;
            Set(a, State.Act);
        }

        /// <summary>
        /// Every impact adds 0.5 exposure. A kill is tried only when the random draw is below
        /// KillChance and the collision is not invulnerable. The lock is released before
        /// killPlayer, and true tells Act that the cycle has ended.
        /// </summary>
        private static bool SlamImpact(Grabber g, Arm a)
        {
            DebugSlams++;
            Exposure.Add(a.Player, g.Owner, (Fix)0.5, Exposure.Source.Tentacle);
            g.Visual?.Slammed(a);

            if (CancerRandom.Unit() >= KillChance) return false;
            DebugKillAttempts++;
            PlayerCollision col = a.Slime != null && !a.Slime.IsDestroyed
                ? a.Slime.GetPlayerCollision() : null;
            if (col == null || col.IsInvulnerable) return false;

            int dying = a.Player;
            Free(a);
            PlayerLocks.Release(dying);
            if (col.killPlayer(g.Owner, true, false, default(CauseOfDeath))) DebugKills++;
            g.Visual?.Popped(a, true);
            Set(a, State.Retract);
            return true;
        }

        /// <summary>
        /// Counts jump presses made this frame. At TentacleEscapePresses the lock is released, the
        /// slime is ungrounded and pushed at speed 14 along (slime - root + Out). The arm then
        /// rests one extra second.
        /// </summary>
        private static bool Struggling(Grabber g, Arm a)
        {
            Player p = PlayerHandler.Get().GetPlayer(a.Player);
            if (p == null || !p.jumpButton_PressedThisFrame()) return false;

            a.Struggle++;
            g.Visual?.Struggled(a);
            if (a.Struggle < CancerTuning.TentacleEscapePresses) return false;

            SlimeController s = a.Slime;
            int playerId = a.Player;
            Free(a);
            PlayerLocks.Release(playerId);
            if (s != null && !s.IsDestroyed && s.body != null)
            {
                if (s.playerPhysics != null && s.playerPhysics.IsGrounded()) s.playerPhysics.UnGround(true, true);
                s.body.selfImposedVelocity = Vec2.NormalizedSafe(s.body.position - a.Root + a.Out)
                    * (Fix)14;
            }
            DebugEscapes++;
            g.Visual?.Escaped(a);
            Set(a, State.Rest);
            a.T = -Fix.One;
            return true;
        }

        /// <summary>
        /// Ragdolls the player for 0.35 along the reach direction, tilted by 0.35 of Out, then
        /// retracts. No lock is ever taken.
        /// </summary>
        private static void LashPlayer(Grabber g, Arm a, Vec2 at)
        {
            Player p = PlayerHandler.Get().GetPlayer(a.Player);
            SlimeController s = p != null ? MiraVia.Shared.PlayerKill.SlimeOf(p) : null;
            int hitPlayer = a.Player;
            if (s != null && !s.IsDestroyed && s.gameObject.activeInHierarchy)
            {
                Vec2 dir = Vec2.NormalizedSafe(Vec2.NormalizedSafe(at - a.Root) + a.Out * (Fix)0.35);
                s.ApplyRagDoll((Fix)0.35, dir * CancerTuning.TentacleLashSpeed, true, true, null);
                Exposure.Add(hitPlayer, g.Owner, (Fix)0.4, Exposure.Source.Tentacle);
                DebugLashes++;
            }
            g.Visual?.Lashed(a);
            a.Lash = false;
            Retract(a);
        }

        /// <summary>
        /// Only the first matching component, in grenade, mine, smoke order, is detonated.
        /// </summary>
        private static void Detonate(GameObject go)
        {
            if (go == null) return;
            GrenadeExplode grenade = go.GetComponent<GrenadeExplode>();
            if (grenade != null) { grenade.Detonate(); return; }
            Mine mine = go.GetComponent<Mine>();
            if (mine != null) { mine.Detonate(); return; }
            SmokeGrenadeExplode2 smoke = go.GetComponent<SmokeGrenadeExplode2>();
            if (smoke != null) smoke.Detonate();
        }

        /// <summary>
        /// Only arms in Hold or Act pin their prey. Players are re-locked at the tip on every call.
        /// Bodies are moved to the tip, stopped and held again, so they stay put tick after tick.
        /// </summary>
        private static void PinPrey(Arm a)
        {
            if (a.State != State.Hold && a.State != State.Act) return;
            if (a.Prey == Prey.Player)
            {
                if (a.Slime != null && !a.Slime.IsDestroyed)
                    PlayerLocks.Hold(a.Player, a.Slime, a.Tip, false);
                return;
            }
            if (a.Body == null || a.Body.IsDestroyed) return;
            a.Body.position = a.Tip;
            a.Body.velocity = Vec2.zero;
            a.Body.Hold(2, null, true);
        }

        private static void Free(Arm a)
        {
            // An assist only drops its link. It never held a lock or a heldPlayers entry.
            if (a.AssistOf != null)
            {
                a.AssistOf = null;
                a.Prey = Prey.None;
                a.Player = -1;
                return;
            }
            if (a.Prey == Prey.Player && a.Player >= 0)
            {
                // The entry is removed only if it still belongs to this arm.
                if (heldPlayers.TryGetValue(a.Player, out Arm other) && other == a)
                    heldPlayers.Remove(a.Player);
                // A lock exists only after Reach succeeds, so arms still reaching release nothing.
                if (a.State == State.Hold || a.State == State.Act)
                {
                    PlayerLocks.Release(a.Player);
                    DebugReleases++;
                }
            }
            if (a.Body != null) claimed.Remove(a.Body);
            // The second check uses Unity's destroyed-object test, so a collider on a destroyed
            // object is skipped.
            if (a.BodyCollider != null && a.BodyCollider) a.BodyCollider.enabled = true;
            a.BodyCollider = null;
            a.Prey = Prey.None;
            a.Player = -1;
            a.Slime = null;
            a.Body = null;
            a.Kill = false;
            a.Lash = false;
            a.Slams = 0;
            a.Struggle = 0;
        }

        /// <summary>
        /// Runs backwards so RemoveAt keeps the two parallel lists in step. Destroyed bodies are
        /// dropped early.
        /// </summary>
        private static void TickCooldowns(Fix dt)
        {
            for (int i = cooldownTimes.Count - 1; i >= 0; i--)
            {
                cooldownTimes[i] -= dt;
                if (cooldownTimes[i] <= Fix.Zero || cooldownBodies[i] == null || cooldownBodies[i].IsDestroyed)
                {
                    cooldownTimes.RemoveAt(i);
                    cooldownBodies.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Removes every visual, then empties the grabber list and all shared lookup and cooldown
        /// collections together.
        /// </summary>
        public static void ResetAll()
        {
            foreach (Grabber g in grabbers) g.Visual?.Remove();
            grabbers.Clear();
            heldPlayers.Clear();
            claimed.Clear();
            cooldownBodies.Clear();
            cooldownTimes.Clear();
        }
    }
}
