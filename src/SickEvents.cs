/*
 * Runs timed "sick" symptoms on a platform. StartRandom picks a kind by weight and calls Start,
 * which records the platform's base scale, extents, radius, home position and rotation in an Ev
 * and adds it to the active list. Each frame, Tick advances every active Ev through Run's per-kind
 * switch, then calls End when its time is up. End puts the saved shape, collider, home and
 * rotation back, and removes spawned boulder chunks and any held player. The rider sets (slide,
 * sticky, noJump, slideDir) are emptied at the start of every Tick and refilled by running kinds,
 * so Slow, NoJump and Slide only report what the latest Tick set.
 */
using BoplFixedMath;
using MiraVia.Core;
using MiraVia.Shared;
using System.Collections.Generic;
using UnityEngine;

namespace MiraVia.Abilities.CancerBeam
{
    // The platform's own sick symptoms, picked by weight. Each keeps the platform's own shape, changes it
    // only while it's running, and puts it back when it ends.
    //
    // Rotation is the one that needs care. The AnimateVelocity holds the platform at its homeRotation, so
    // simply spinning the body would slow down and snap back. Spin drives the home rotation too, and
    // restores it afterwards.
    internal static class SickEvents
    {
        /// <summary>
        /// The order of these values is the index into Weights, Durations, DebugStarted and
        /// DebugEffect, so the kinds and those arrays must stay in step.
        /// </summary>
        internal enum Kind
        {
            Tentacles, Hiccup, Clone, Eye, Mouth, Sneeze, Vomit, Flip, Heartbeat, Sweat, Legs, Wings,
            Sleep, Burst, Melt, Spikes, Magnet, Cough, Spin, Balloon, Morph, Eggs, Teleport,
            Invisible, Ghost, Sticky, Jump, Quake, Scream, Roots
        }

        /// <summary>
        /// These are the kinds that rescale, reshape, move, rotate or disable the platform. Pick's
        /// calm mode leaves all of them out, so a second symptom started beside the first is never
        /// one of these.
        /// </summary>
        private static bool Moves(Kind k)
            => k == Kind.Hiccup || k == Kind.Clone || k == Kind.Flip || k == Kind.Heartbeat || k == Kind.Legs
            || k == Kind.Wings || k == Kind.Burst || k == Kind.Melt || k == Kind.Spin || k == Kind.Balloon
            || k == Kind.Morph || k == Kind.Teleport || k == Kind.Ghost || k == Kind.Jump || k == Kind.Roots;

        /// <summary>
        /// This must equal the number of Kind values and the length of Weights and Durations, since
        /// Pick and the debug arrays loop and index by it.
        /// </summary>
        internal const int KindCount = 30;

        /// <summary>
        /// Relative pick weights, indexed by Kind. With every kind allowed they sum to 28.7, so
        /// Hiccup (1.6) comes up about 5.6% of the time and Teleport (0.7) about 2.4%.
        /// </summary>
        private static readonly Fix[] Weights =
        {
            (Fix)1.2,
            (Fix)1.6,
            (Fix)1.5,
            (Fix)1,
            (Fix)1,
            (Fix)1.1,
            (Fix)0.9,
            (Fix)0.9,
            (Fix)1.2,
            (Fix)1.1,
            (Fix)0.9,
            (Fix)0.8,
            (Fix)0.9,
            (Fix)0.7,
            (Fix)0.8,
            (Fix)0.9,
            (Fix)0.9,
            (Fix)1.1,
            (Fix)0.9,
            (Fix)0.9,
            (Fix)0.8,
            (Fix)0.9,
            (Fix)0.7,
            (Fix)0.8,
            (Fix)0.7,
            (Fix)1,
            (Fix)1,
            (Fix)1,
            (Fix)0.8,
            (Fix)0.7
        };

        /// <summary>
        /// Lifetime in seconds per kind, indexed by Kind; Tick ends the event once T reaches it.
        /// Some kinds set Ended sooner, such as Clone at 4.4 s against its 4.6.
        /// </summary>
        private static readonly Fix[] Durations =
        {
            (Fix)7, (Fix)0.7, (Fix)4.6, (Fix)5, (Fix)4.5,
            (Fix)1.4, (Fix)5, (Fix)5, (Fix)3.2, (Fix)4, (Fix)6.2,
            (Fix)5, (Fix)4, (Fix)4.5, (Fix)5, (Fix)3, (Fix)3.5,
            (Fix)2, (Fix)3.2, (Fix)4, (Fix)4.5,
            (Fix)8, (Fix)5, (Fix)3, (Fix)2.4, (Fix)4, (Fix)2,
            (Fix)2.6, (Fix)1.6, (Fix)7.5
        };

        /// <summary>
        /// Holds the state of one running symptom: the platform and its components, elapsed time,
        /// the base values End restores, and per-kind scratch such as chunks, drops, a held victim
        /// or a root target.
        /// </summary>
        internal sealed class Ev
        {
            public Kind Kind;
            public SickPlatforms.Sick Sick;
            public StickyRoundedRectangle P;
            public BoplBody Body;
            public AnimateVelocity Av;
            public int Owner;
            public Fix T;
            public Fix Dur;
            /// <summary>
            /// A zero or negative duration reads as already complete rather than dividing by zero.
            /// </summary>
            public Fix Progress => Dur > Fix.Zero ? Fix.Clamp01(T / Dur) : Fix.One;
            /// <summary>
            /// A per-kind phase counter; 0 means the one-time action hasn't happened yet. Run reads
            /// it to fire one-shot steps and to count DebugEffect only once.
            /// </summary>
            public int Step;
            public int Count;
            /// <summary>
            /// Either plus or minus one, from CancerRandom.Sign; it picks the side for sliding,
            /// walking, sneezing, spinning and cloning.
            /// </summary>
            public Fix Sign = Fix.One;
            public Fix BaseScale;
            public Fix BaseRot;
            public Fix BaseRadius;
            public Vec2 BaseHome;
            public Vec2 BaseExtents;
            /// <summary>
            /// A value of -1 means no rotationMu is stored; Spin saves the real value here and sets
            /// it back to -1 once restored, so End doesn't restore it twice.
            /// </summary>
            public Fix BaseMu = -Fix.One;
            /// <summary>
            /// Two kinds use this differently: Sweat keeps elapsed time in x to pace its drops, and
            /// Teleport keeps the offset it has applied so it can move back.
            /// </summary>
            public Vec2 Offset;
            public Vec2 Dir;
            /// <summary>
            /// The offset MoveHome has currently added to the AnimateVelocity home position; End
            /// undoes it through MoveHome(e, zero).
            /// </summary>
            public Vec2 HomeShift;
            public bool Saved;
            public bool Ended;
            public readonly List<Chunk> Chunks = new List<Chunk>();
            public readonly List<Drop> Drops = new List<Drop>();
            /// <summary>
            /// Done and Cooldown are parallel in Spikes (same index, added and removed together);
            /// Mouth uses Done alone to eat each player only once.
            /// </summary>
            public readonly List<int> Done = new List<int>();
            public readonly List<Fix> Cooldown = new List<Fix>();
            public SpikeTentacles.Grabber Grabber;
            public SlimeController VictimSlime;
            /// <summary>
            /// A value of -1 means no player is held in the mouth.
            /// </summary>
            public int Victim = -1;
            public Fix VictimT;
            public StickyRoundedRectangle Other;
            public Vec2 RootA;
            public Vec2 RootB;
            public SickEventLook Look;
        }

        /// <summary>
        /// A temporary boulder made by MakeChunk and pinned in place each tick by Place, with Pos
        /// and Rot as its last placed pose.
        /// </summary>
        internal sealed class Chunk
        {
            public Boulder B;
            public BoplBody Body;
            public Vec2 Pos;
            public Fix Rot;
            /// <summary>
            /// This is false once the boulder is null or destroyed; Place, SetSolid and KillChunk
            /// then do nothing.
            /// </summary>
            public bool Alive => B != null && !B.IsDestroyed;
            /// <summary>
            /// Tracks hitbox.enabled, which SetSolid keeps in step with it.
            /// </summary>
            public bool Solid = true;
        }

        /// <summary>
        /// A point simulated by hand (not a physics object), used for sweat drops and for eggs that
        /// hatch into critters.
        /// </summary>
        internal sealed class Drop
        {
            public Vec2 Pos;
            public Vec2 Vel;
            public bool Dead;
            public bool Critter;
            public bool Egg;
            public Fix Timer;
        }

        /// <summary>
        /// The events now running; Tick walks it backwards so RemoveAt doesn't skip any.
        /// </summary>
        private static readonly List<Ev> active = new List<Ev>();
        /// <summary>
        /// The player ids under each rider effect; every Tick empties them, and only the kinds
        /// still running refill them.
        /// </summary>
        private static readonly HashSet<int> slide = new HashSet<int>();
        private static readonly HashSet<int> sticky = new HashSet<int>();
        private static readonly HashSet<int> noJump = new HashSet<int>();
        private static readonly Dictionary<int, Fix> slideDir = new Dictionary<int, Fix>();

        // Drops and critters only collide with walls.
        private static int wallMask = -1;
        /// <summary>
        /// Layers whose objects Magnet's Pull may move; InitLayers fills them on first use.
        /// </summary>
        private static int item = -1;
        private static int projectile = -1;
        /// <summary>
        /// Looks the layers up only once, using the -1 in wallMask as the not-yet-done mark. Start
        /// calls this before any drop or pull can need the values.
        /// </summary>
        private static void InitLayers()
        {
            if (wallMask != -1) return;
            wallMask = LayerMask.GetMask("wall");
            item = LayerMask.NameToLayer("item");
            projectile = LayerMask.NameToLayer("Projectile");
        }

        /// <summary>
        /// The number of running events, doubles included.
        /// </summary>
        public static int Count => active.Count;
        /// <summary>
        /// A read-only view of the live list, so it changes as events start and end.
        /// </summary>
        internal static IReadOnlyList<Ev> All => active;

        // Counted per kind: how often each started, and how often it actually did something.
        internal static readonly int[] DebugStarted = new int[KindCount];
        /// <summary>
        /// Counts how often each kind made a visible change. Most kinds count this once per event,
        /// guarded by Step, but Eye, Sneeze, Heartbeat, Spikes, Cough, Sweat and Scream count every
        /// hit.
        /// </summary>
        internal static readonly int[] DebugEffect = new int[KindCount];

        // Dev-only: how often a second symptom was started alongside the first.
        internal static int DebugDoubles;

        internal static bool DebugNoEvents;

        // Forced through StartRandom once, whatever the weight says; -1 once used.
        internal static int DebugForceNext = -1;

        /// <summary>
        /// True when the latest Tick put at least one player under slide, sticky or no-jump.
        /// </summary>
        public static bool AnyRiderEffect => slide.Count > 0 || sticky.Count > 0 || noJump.Count > 0;
        /// <summary>
        /// A linear scan, true if any running event of any kind uses this platform.
        /// </summary>
        public static bool Busy(StickyRoundedRectangle p) { foreach (var e in active) if (e.P == p) return true; return false; }

        // A platform in its Sleep symptom, before it wakes up.
        public static bool Sleeping(StickyRoundedRectangle p)
        {
            // The 3.6 s here is the moment Run's Sleep case wakes the platform; after that it
            // reports false, even though the event runs until 4 s.
            foreach (var e in active)
                if (e.P == p && e.Kind == Kind.Sleep && e.T < (Fix)3.6) return true;
            return false;
        }

        /// <summary>
        /// A speed multiplier: SickStickySlow for players held by a sticky platform this tick, and
        /// One otherwise.
        /// </summary>
        public static Fix Slow(int playerId) => sticky.Contains(playerId) ? CancerTuning.SickStickySlow : Fix.One;
        public static bool NoJump(int playerId) => noJump.Contains(playerId);
        /// <summary>
        /// Returns the sliding event's Sign (plus or minus one) as a direction, or zero for a
        /// player who isn't sliding.
        /// </summary>
        public static Fix Slide(int playerId) => slideDir.TryGetValue(playerId, out var d) ? d : Fix.Zero;

        /// <summary>
        /// One list shared by Players, Riders and Nearest. Each call clears it, and Riders filters
        /// it in place, so a result must be used before the next such call.
        /// </summary>
        private static readonly List<(Player, SlimeController)> buf = new List<(Player, SlimeController)>();

        /// <summary>
        /// Returns how long the sickness should last: the longer of the two events' durations when
        /// a double starts, the first one's alone otherwise, and One when the first can't start
        /// because the platform is gone.
        /// </summary>
        public static Fix StartRandom(SickPlatforms.Sick s)
        {
            Kind first;
            // A forced kind is used once and then cleared, and it skips the weighted draw
            // entirely.
            if (DebugForceNext >= 0) { first = (Kind)DebugForceNext; DebugForceNext = -1; }
            else first = Pick(false, Kind.Hiccup);
            var e = Start(s, first);
            Fix dur = e != null ? e.Dur : Fix.One;
            // A second symptom is only tried when the first started; calm mode keeps it from being
            // a moving kind or the same kind.
            if (e != null && CancerRandom.Unit() < CancerTuning.SickDoubleChance)
            {
                var two = Pick(true, first);
                var e2 = Start(s, two);
                if (e2 != null) { DebugDoubles++; dur = Fix.Max(dur, e2.Dur); }
            }
            return dur;
        }

        /// <summary>
        /// A weighted roulette. It sums the allowed weights, scales a unit random number by that
        /// total, and subtracts weights in Kind order until the result is zero or below. For
        /// example, with all allowed the total is 28.7, and a draw of 0.05 gives 1.435. Tentacles
        /// leaves 0.235 and Hiccup takes it to -1.365, so Hiccup is picked. Hiccup is also the
        /// answer if rounding leaves a remainder.
        /// </summary>
        private static Kind Pick(bool calm, Kind not)
        {
            var total = Fix.Zero;
            for (int i = 0; i < KindCount; i++) if (Allowed(i, calm, not)) total = total + Weights[i];
            var r = CancerRandom.Unit() * total;
            for (int i = 0; i < KindCount; i++)
            {
                if (!Allowed(i, calm, not)) continue;
                r = r - Weights[i];
                if (r <= Fix.Zero) return (Kind)i;
            }
            return Kind.Hiccup;
        }

        /// <summary>
        /// Outside calm mode every kind is allowed and 'not' is ignored; in calm mode the named
        /// kind and every kind Moves lists are left out.
        /// </summary>
        private static bool Allowed(int i, bool calm, Kind not) => !calm || (i != (int)not && !Moves((Kind)i));

        // What the newest pick would be, for the lab to surface. Never started.
        internal static Kind DebugPick(bool calm) => Pick(calm, Kind.Hiccup);

        /// <summary>
        /// Returns null, and adds nothing, when the platform is gone or has no rr. Save runs before
        /// Begin, so the base values are read before anything changes, and the look is made last
        /// from the filled-in event.
        /// </summary>
        internal static Ev Start(SickPlatforms.Sick s, Kind kind)
        {
            var p = s.Platform;
            if (p == null || p.IsDestroyed || p.rr == null) return null;
            InitLayers();
            var e = new Ev
            {
                Kind = kind, Sick = s, P = p,
                Body = p.GetComponent<BoplBody>(),
                Av = p.GetComponent<AnimateVelocity>(),
                Owner = s.Owner,
                Dur = Durations[(int)kind],
                Sign = CancerRandom.Sign()
            };
            Save(e);
            active.Add(e);
            DebugStarted[(int)kind]++;
            Begin(e);
            e.Look = SickEventLook.Create(e);
            return e;
        }

        /// <summary>
        /// When an AnimateVelocity is present, its home position and rotation are what hold the
        /// platform, so those are saved; otherwise the body pose is. With neither, BaseHome and
        /// BaseRot stay at their defaults.
        /// </summary>
        private static void Save(Ev e)
        {
            e.BaseScale = e.P.rr.Scale;
            e.BaseExtents = e.P.rr.CalcExtents();
            e.BaseRadius = e.P.rr.radius;
            if (e.Av != null) { e.BaseHome = e.Av.HomePosition; e.BaseRot = e.Av.homeRotation; }
            else if (e.Body != null) { e.BaseHome = e.Body.position; e.BaseRot = e.Body.rotation; }
            e.Saved = true;
        }

        /// <summary>
        /// The only work done at start time: Tentacles gets a grabber and Quake gets a shake. Every
        /// other kind acts from Run.
        /// </summary>
        private static void Begin(Ev e)
        {
            switch (e.Kind)
            {
                case Kind.Tentacles:
                    // The grabber lives 0.5 s less than the event, so 6.5 s of the 7 s Tentacles
                    // time.
                    e.Grabber = SpikeTentacles.MakePlatform(e.P, Top(e.P), e.Owner, e.Dur - (Fix)0.5);
                    if (e.Grabber != null) DebugEffect[(int)e.Kind]++;
                    break;
                case Kind.Quake:
                {
                    var shaker = e.P.GetComponent<ShakablePlatform>();
                    // The shake lasts the whole Quake duration of 2.6 s, while Run keeps riders
                    // from jumping.
                    if (shaker != null) shaker.AddShake(e.Dur, (Fix)0.35, 5, null, null);
                    break;
                }
            }
        }

        /// <summary>
        /// Must be called once per simulation step. The rider sets are emptied first, even when
        /// nothing is active or time is stopped, so no effect outlives its event.
        /// </summary>
        public static void Tick(Fix dt)
        {
            slide.Clear(); sticky.Clear(); noJump.Clear(); slideDir.Clear();
            if (active.Count == 0) return;

            // While time is stopped, each event's chunks are held where they are and nothing advances.
            if (GameTime.IsTimeStopped())
            {
                foreach (var e in active)
                    foreach (var c in e.Chunks) Place(c, c.Pos, c.Rot);
                return;
            }

            for (int i = active.Count - 1; i >= 0; i--)
            {
                var e = active[i];
                // A platform that went or was switched off mid-effect still gets its event ended:
                // its chunks are removed rather than left on the level.
                if (e.P == null || e.P.IsDestroyed || !e.P.gameObject.activeInHierarchy) { End(e); active.RemoveAt(i); continue; }
                // The timer advances before Run, so every phase check below sees time that already
                // includes this step.
                e.T = e.T + dt;
                Run(e, dt);
                // Run may set Ended to finish early (a failed chunk, no clear spot, no root
                // target), and End then restores and cleans up as usual.
                if (e.T >= e.Dur || e.Ended) { End(e); active.RemoveAt(i); }
            }
        }

        /// <summary>
        /// Acts on one event for one step by its kind. Tentacles has no case here because Begin
        /// handled it.
        /// </summary>
        private static void Run(Ev e, Fix dt)
        {
            var t = e.T;
            switch (e.Kind)
            {
                case Kind.Hiccup:
                {
                    // Squashes to 0.62 by 0.12 s, overshoots linearly to 1.12 by 0.35 s, and eases
                    // back to 1.0 by 0.65 s, inside the 0.7 s duration.
                    Fix k = t < (Fix)0.12 ? Fix.One - (Fix)0.38 * t / (Fix)0.12
                          : t < (Fix)0.35 ? (Fix)0.62 + (Fix)0.5 * (t - (Fix)0.12) / (Fix)0.23
                          : (Fix)1.12 - (Fix)0.12 * Fix.Clamp01((t - (Fix)0.35) / (Fix)0.3);
                    SetScale(e, k);
                    if (e.Step == 0) { e.Step = 1; DebugEffect[(int)e.Kind]++; }
                    break;
                }

                case Kind.Clone:
                    Clone(e);
                    break;

                case Kind.Eye:
                    // Shots fall due at 0.6, 1.85, 3.1 and 4.35 s, four in all. Count goes up even
                    // with no target in 20 units, so that shot is simply spent.
                    if (t >= (Fix)0.6 + (Fix)1.25 * (Fix)e.Count && e.Count < 4)
                    {
                        e.Count++;
                        var at = Top(e.P);
                        var target = Nearest(at, e.Owner, (Fix)20);
                        if (target != null)
                        {
                            // The bolt starts 0.6 units out along the surface normal, above the
                            // top point.
                            var from = at + Normal(e.P) * (Fix)0.6;
                            CancerBolts.Fire(from, Vec2.NormalizedSafe(target.Position - from), e.Owner, CancerTuning.SpecialBoltPower, -1, false).Special = true;
                            DebugEffect[(int)e.Kind]++;
                        }
                    }
                    break;

                case Kind.Mouth:
                    Mouth(e, dt);
                    break;

                case Kind.Sneeze:
                    if (t >= (Fix)0.85 && e.Step == 0)
                    {
                        e.Step = 1;
                        var at = Top(e.P);
                        // The sneeze points along the platform's right axis times Sign, tilted up
                        // by 0.25 before it is normalized.
                        var dir = Vec2.NormalizedSafe(e.P.rr.right * e.Sign + Vec2.up * (Fix)0.25);
                        e.Dir = dir;
                        foreach (var (pl, s) in Players())
                        {
                            var d = pl.Position - at;
                            Fix m = Vec2.Magnitude(d);
                            if (m > (Fix)9) continue;
                            // Only players within 9 units and inside the cone (a dot product of at
                            // least 0.3) are blown. A player within 0.5 units has no clear
                            // direction and is blown anyway.
                            if (m > (Fix)0.5 && Vec2.Dot(d / m, dir) < (Fix)0.3) continue;
                            Push(s, dir * (Fix)22 + Vec2.up * (Fix)6);
                            DebugEffect[(int)e.Kind]++;
                        }
                        RadZones.Cloud(at + dir * (Fix)3, (Fix)2.2, (Fix)3, e.Owner);
                    }
                    break;

                case Kind.Vomit:
                    // From 0.6 s, riders are marked sliding toward Sign; the mark is set again on
                    // every tick while they stay on the platform.
                    if (t >= (Fix)0.6)
                        foreach (var (pl, _) in Riders(e.P))
                        {
                            slide.Add(pl.Id); slideDir[pl.Id] = e.Sign;
                            if (e.Step == 0) { e.Step = 1; DebugEffect[(int)e.Kind]++; }
                        }
                    break;

                case Kind.Flip:
                    // Adding Pi to the home rotation makes AnimateVelocity turn the platform over,
                    // and at 4.2 s it is taken off again. End takes it off if the event stops
                    // while Step is still 1.
                    if (e.Av == null) break;
                    if (e.Step == 0) { e.Step = 1; e.Av.homeRotation = e.Av.homeRotation + Fix.Pi; DebugEffect[(int)e.Kind]++; }
                    else if (e.Step == 1 && t >= (Fix)4.2) { e.Step = 2; e.Av.homeRotation = e.Av.homeRotation - Fix.Pi; }
                    break;

                case Kind.Heartbeat:
                {
                    // Beats fall due at 0.4, 1.4 and 2.4 s, and each pushes riders out along the
                    // surface normal at speed 22.
                    Fix at = (Fix)0.4 + (Fix)e.Count;
                    if (e.Count < 3 && t >= at)
                    {
                        e.Count++;
                        foreach (var (pl, s) in Riders(e.P)) { Push(s, e.P.currentNormal(s.body.position) * (Fix)22); DebugEffect[(int)e.Kind]++; }
                    }
                    // r is the time since the latest beat; the scale then drops from 1.12 to 1.0
                    // over 0.3 s (1.12 - 0.4 * 0.3). Before the first beat r is negative, so the
                    // scale stays at One.
                    Fix r = t - ((Fix)0.4 + (Fix)(e.Count - 1));
                    SetScale(e, e.Count > 0 && r >= Fix.Zero && r < (Fix)0.3 ? (Fix)1.12 - (Fix)0.4 * r : Fix.One);
                    break;
                }

                case Kind.Sweat:
                    // Offset.x gathers time, and one drop falls per 0.12 s. With dt 0.3, for
                    // example, two drops spawn and 0.06 carries over. No drops spawn in the last
                    // second, but the existing ones are still moved.
                    if (t < e.Dur - Fix.One)
                    {
                        e.Offset = e.Offset + new Vec2(dt, Fix.Zero);
                        while (e.Offset.x >= (Fix)0.12)
                        {
                            e.Offset = e.Offset - new Vec2((Fix)0.12, Fix.Zero);
                            // Drops start at random points across 90% of the underside, measured
                            // from the centre.
                            var pos = Bottom(e.P, CancerRandom.Range(-(Fix)0.45, (Fix)0.45));
                            e.Drops.Add(new Drop { Pos = pos, Vel = new Vec2(Fix.Zero, -(Fix)3) });
                        }
                    }
                    TickDrops(e, dt);
                    break;

                case Kind.Legs:
                {
                    // The ramp eases up to 1 over 2.6 s, holds until 3.4 s and eases back to 0 by
                    // 6.0 s, within the 6.2 s duration. The home walks up to 6 units sideways.
                    Fix ramp = t < (Fix)2.6 ? Ease(t / (Fix)2.6) : t < (Fix)3.4 ? Fix.One : Fix.One - Ease((t - (Fix)3.4) / (Fix)2.6);
                    MoveHome(e, e.P.rr.right * e.Sign * (Fix)6 * ramp);
                    if (e.Step == 0 && t > (Fix)0.5) { e.Step = 1; DebugEffect[(int)e.Kind]++; }
                    break;
                }

                case Kind.Wings:
                {
                    // Rises up to 7 units: up over 1.4 s, held until 3.6 s, and back down by 5.0
                    // s, which is the duration.
                    Fix ramp = t < (Fix)1.4 ? Ease(t / (Fix)1.4) : t < (Fix)3.6 ? Fix.One : Fix.One - Ease((t - (Fix)3.6) / (Fix)1.4);
                    MoveHome(e, Vec2.up * (Fix)7 * ramp);
                    if (e.Step == 0 && t > (Fix)0.5) { e.Step = 1; DebugEffect[(int)e.Kind]++; }
                    break;
                }

                case Kind.Sleep:
                    // Wakes once at 3.6 s (the point Sleeping uses), with a short shake and a push
                    // of speed 11 along the normal for each rider.
                    if (t >= (Fix)3.6 && e.Step == 0)
                    {
                        e.Step = 1;
                        e.P.GetComponent<ShakablePlatform>()?.AddShake((Fix)0.4, (Fix)0.3, 5, null, null);
                        foreach (var (pl, s) in Riders(e.P)) Push(s, e.P.currentNormal(s.body.position) * (Fix)11);
                        DebugEffect[(int)e.Kind]++;
                    }
                    break;

                case Kind.Burst:
                    Burst(e);
                    break;

                case Kind.Melt:
                {
                    // Squashes by up to 30% and sinks up to 2.5 units: in over 1.2 s, held until
                    // 3.6 s, and back by 5.0 s.
                    Fix sink = t < (Fix)1.2 ? Ease(t / (Fix)1.2) : t < (Fix)3.6 ? Fix.One : Fix.One - Ease((t - (Fix)3.6) / (Fix)1.4);
                    SetScale(e, Fix.One - (Fix)0.3 * sink);
                    MoveHome(e, -Vec2.up * (Fix)2.5 * sink);
                    if (e.Step == 0 && t > (Fix)0.5) { e.Step = 1; DebugEffect[(int)e.Kind]++; }
                    break;
                }

                case Kind.Spikes:
                    // Cooldowns run down first, so a player whose 0.8 s is up can be struck again
                    // on this same tick.
                    TickCooldowns(e, dt);
                    // Each player can be hit once per 0.8 s cooldown, and only while t is between
                    // 0.3 and 2.8 s.
                    if (t >= (Fix)0.3 && t <= (Fix)2.8)
                        foreach (var (pl, s) in Players())
                        {
                            if (e.Done.Contains(pl.Id)) continue;
                            var closest = e.P.GetClosestPoint(pl.Position);
                            var diff = pl.Position - closest;
                            Fix m = Vec2.Magnitude(diff);
                            // The reach grows with the player's size: 1.1 + 0.76 * Scale, so 1.86
                            // units at scale 1.
                            if (m > (Fix)1.1 + (Fix)0.76 * pl.Scale) continue;
                            // A player closer than 0.05 to the surface gives no usable direction,
                            // so the surface normal is used instead.
                            var d = m > (Fix)0.05 ? diff / m : e.P.currentNormal(closest);
                            Push(s, d * (Fix)20 + Vec2.up * (Fix)4);
                            Exposure.Add(pl.Id, e.Owner, CancerTuning.SickSpikeExposure, Exposure.Source.Sick);
                            e.Done.Add(pl.Id); e.Cooldown.Add((Fix)0.8);
                            DebugEffect[(int)e.Kind]++;
                        }
                    break;

                case Kind.Magnet:
                    // The pull works between 0.3 s and 3.3 s of the 3.5 s duration.
                    if (t >= (Fix)0.3 && t <= (Fix)3.3) Magnet(e, dt);
                    break;

                case Kind.Cough:
                    // Two coughs, at 0.3 s and 1.1 s. Each blows every player within 7 units away
                    // from the top, straight up when one is right on it, and leaves a small cloud.
                    if (e.Count < 2 && t >= (Fix)0.3 + (Fix)0.8 * (Fix)e.Count)
                    {
                        e.Count++;
                        var at = Top(e.P);
                        foreach (var (pl, s) in Players())
                        {
                            var d = pl.Position - at;
                            Fix m = Vec2.Magnitude(d);
                            if (m > (Fix)7) continue;
                            Push(s, (m > (Fix)0.1 ? d / m : Vec2.up) * (Fix)16 + Vec2.up * (Fix)4);
                            DebugEffect[(int)e.Kind]++;
                        }
                        RadZones.Cloud(at + Vec2.up, (Fix)1.6, (Fix)2, e.Owner);
                    }
                    break;

                case Kind.Spin:
                    // There is nothing to spin without a body; the AnimateVelocity steps are each
                    // skipped when it is missing.
                    if (e.Body == null) break;
                    if (t < (Fix)2.2)
                    {
                        // rotationMu is saved and zeroed only once, on the first tick, because
                        // BaseMu is below zero only until then.
                        if (e.Av != null && e.BaseMu < Fix.Zero) { e.BaseMu = e.Av.rotationMu; e.Av.rotationMu = Fix.Zero; }
                        e.Body.angularVelocity = e.Sign * (Fix)10;
                        if (e.Av != null) e.Av.homeRotation = e.Body.rotation;
                        if (t >= (Fix)1.2 && e.Step == 0)
                        {
                            e.Step = 1;
                            foreach (var (pl, s) in Riders(e.P))
                            {
                                var side = s.body.position - e.Body.position;
                                // (-side.y, side.x) is the rider's offset turned a quarter turn,
                                // so riders are flung along the spin's tangent, in the direction
                                // Sign gives, plus a lift of 6.
                                Push(s, Vec2.NormalizedSafe(new Vec2(-side.y, side.x)) * e.Sign * (Fix)18 + Vec2.up * (Fix)6);
                            }
                            DebugEffect[(int)e.Kind]++;
                        }
                    }
                    else if (e.Step < 2)
                    {
                        e.Step = 2;
                        // Setting BaseMu back to -1 after restoring keeps End from restoring it
                        // again.
                        if (e.Av != null && e.BaseMu >= Fix.Zero) { e.Av.rotationMu = e.BaseMu; e.BaseMu = -Fix.One; }
                        // The home goes back to the saved angle, so AnimateVelocity turns the
                        // platform back to its starting orientation.
                        if (e.Av != null) e.Av.homeRotation = e.BaseRot;
                    }
                    break;

                case Kind.Balloon:
                {
                    // Inflates to 1.55 over 1.4 s, holds until 2.6 s, deflates linearly to 1 by
                    // 3.2 s, and stays there until the 4 s end.
                    Fix k = t < (Fix)1.4 ? Fix.One + (Fix)0.55 * Ease(t / (Fix)1.4)
                          : t < (Fix)2.6 ? (Fix)1.55
                          : t < (Fix)3.2 ? (Fix)1.55 - (Fix)0.55 * (t - (Fix)2.6) / (Fix)0.6
                          : Fix.One;
                    SetScale(e, k);
                    // At the moment it deflates, the body gets one kick: spin of 7 times Sign and
                    // upward speed 6.
                    if (t >= (Fix)2.6 && e.Step == 0 && e.Body != null)
                    {
                        e.Step = 1;
                        e.Body.angularVelocity = e.Body.angularVelocity + e.Sign * (Fix)7;
                        e.Body.velocity = e.Body.velocity + Vec2.up * (Fix)6;
                        DebugEffect[(int)e.Kind]++;
                    }
                    break;
                }

                case Kind.Morph:
                {
                    // Narrows the platform to 45% of its width and heightens it by 2.2 times plus
                    // 1.2 radii. For example, extents (2, 0.5) with radius 0.5 become (0.9, 1.7)
                    // at full growth. It eases in over 0.6 s and back out from 3.9 s to 4.5 s.
                    Fix grow = t < (Fix)0.6 ? Ease(t / (Fix)0.6) : t < (Fix)3.9 ? Fix.One : Fix.One - Ease((t - (Fix)3.9) / (Fix)0.6);
                    var ext = new Vec2(e.BaseExtents.x * (Fix.One - (Fix)0.55 * grow), e.BaseExtents.y * (Fix.One + (Fix)1.2 * grow) + e.BaseRadius * (Fix)1.2 * grow);
                    e.P.rr.SetExtents(ext);
                    // The bounds are refreshed after every extents change; End does the same after
                    // putting the base extents back.
                    e.P.UpdateBounds();
                    if (e.Step == 0 && t > (Fix)0.3) { e.Step = 1; DebugEffect[(int)e.Kind]++; }
                    break;
                }

                case Kind.Eggs:
                    Eggs(e, dt);
                    break;

                case Kind.Teleport:
                    Teleport(e);
                    break;

                case Kind.Invisible:
                    // Run changes nothing on the platform for this kind; it only counts the effect
                    // once.
                    if (e.Step == 0) { e.Step = 1; DebugEffect[(int)e.Kind]++; }
                    break;

                case Kind.Ghost:
                    if (t >= (Fix)0.4 && e.Step == 0)
                    {
                        e.Step = 1;
                        // Riders are ungrounded before the collider goes off, so none is left
                        // attached to a platform it can fall through; End turns the collider back
                        // on.
                        foreach (var (pl, s) in Riders(e.P)) s.playerPhysics.UnGround(true, true);
                        e.P.rr.enabled = false;
                        DebugEffect[(int)e.Kind]++;
                    }
                    break;

                case Kind.Sticky:
                    // The sticky mark is set again on every tick for whoever stands on the
                    // platform now.
                    foreach (var (pl, _) in Riders(e.P)) { sticky.Add(pl.Id); if (e.Step == 0) { e.Step = 1; DebugEffect[(int)e.Kind]++; } }
                    break;

                case Kind.Jump:
                    if (t >= (Fix)0.25 && e.Step == 0)
                    {
                        e.Step = 1;
                        // The body and its riders are kicked upward once, at 0.25 s.
                        if (e.Body != null) e.Body.velocity = e.Body.velocity + Vec2.up * (Fix)24;
                        foreach (var (pl, s) in Riders(e.P)) Push(s, Vec2.up * (Fix)21);
                        DebugEffect[(int)e.Kind]++;
                    }
                    break;

                case Kind.Quake:
                    // No-jump, like sticky, only holds for players who are on the platform on this
                    // tick.
                    foreach (var (pl, _) in Riders(e.P)) { noJump.Add(pl.Id); if (e.Step == 0) { e.Step = 1; DebugEffect[(int)e.Kind]++; } }
                    break;

                case Kind.Scream:
                    if (t >= (Fix)0.4 && e.Step == 0)
                    {
                        e.Step = 1;
                        var at = e.P.rr.position;
                        foreach (var (pl, _) in Players())
                            if (Vec2.SqrMagnitude(pl.Position - at) < (Fix)169 && PlayerLocks.Stun(pl.Id, CancerTuning.SickScreamStun))
                                DebugEffect[(int)e.Kind]++;
                    }
                    break;

                case Kind.Roots:
                    Roots(e);
                    break;
            }
        }

        /// <summary>
        /// Makes a copy of the platform out of one chunk. It starts non-solid at the centre, slides
        /// out over 0.45 s, is solid until 3.9 s, and then goes non-solid and slides back. The
        /// event ends at 4.4 s, before its 4.6 s duration.
        /// </summary>
        private static void Clone(Ev e)
        {
            var t = e.T;
            var right = e.P.rr.right;
            var extents = e.P.rr.CalcExtents();
            var radius = e.P.rr.radius;
            var center = e.P.rr.position;
            // The copy sits one full width (twice the half-width plus radius) plus a 0.8 gap to
            // the Sign side.
            var beside = center + right * e.Sign * ((extents.x + radius) * (Fix)2 + (Fix)0.8);
            if (e.Chunks.Count == 0 && e.Step == 0)
            {
                e.Step = 1;
                // halfW includes the radius, so once MakeChunk takes off the corner the chunk's
                // extents match the platform's, as long as the 90% corner limit doesn't apply.
                var c = MakeChunk(center, e.P.rr.rotation, extents.x + radius, extents.y + radius, radius);
                // If the boulder prefab is missing, no chunk can exist, so the event stops rather
                // than running on empty.
                if (c == null) { e.Ended = true; return; }
                SetSolid(c, false);
                e.Chunks.Add(c);
                DebugEffect[(int)e.Kind]++;
            }
            if (e.Chunks.Count == 0) return;
            var ghost = e.Chunks[0];
            Fix ease = t < (Fix)0.45 ? Ease(t / (Fix)0.45) : t < (Fix)3.9 ? Fix.One : Fix.One - Ease((t - (Fix)3.9) / (Fix)0.5);
            if (t >= (Fix)0.45 && t < (Fix)3.9 && !ghost.Solid) SetSolid(ghost, true);
            if (t >= (Fix)3.9 && ghost.Solid) SetSolid(ghost, false);
            // The copy is placed again on every tick from the platform's current centre and
            // rotation, so it follows a moving platform.
            Place(ghost, center + (beside - center) * ease, e.P.rr.rotation);
            if (t >= (Fix)4.4) { e.Ended = true; }
        }

        /// <summary>
        /// Holds one player at a time. Between 0.5 s and 3.5 s it grabs a player within about 2.1
        /// units of the top (4.4 squared distance) who isn't locked, invulnerable or already eaten.
        /// It holds them just under the top for SickSwallowTime, or until 0.2 s before the end,
        /// then throws them out with a ragdoll and adds exposure.
        /// </summary>
        private static void Mouth(Ev e, Fix dt)
        {
            var t = e.T;
            var at = Top(e.P);
            if (e.Victim >= 0)
            {
                e.VictimT = e.VictimT + dt;
                var who = PlayerHandler.Get().GetPlayer(e.Victim);
                // A victim who died or lost their slime is let go without being thrown out.
                if (who == null || !who.IsAlive || e.VictimSlime == null || e.VictimSlime.IsDestroyed) { e.Victim = -1; return; }
                if (e.VictimT < CancerTuning.SickSwallowTime && t < e.Dur - (Fix)0.2)
                {
                    PlayerLocks.Hold(e.Victim, e.VictimSlime, at - Normal(e.P) * (Fix)0.6, true);
                    HiddenLook.Ensure();
                }
                else
                {
                    PlayerLocks.Release(e.Victim);
                    e.VictimSlime.body.position = at + Normal(e.P) * (Fix)1.2;
                    // A random value in the range -0.6 to 0.6 varies the direction the victim is
                    // thrown along the normal.
                    Fix spin = CancerRandom.Range(-(Fix)0.6, (Fix)0.6);
                    var d = Vec2.ComplexMul(Normal(e.P), new Vec2(spin));
                    e.VictimSlime.ApplyRagDoll((Fix)0.5, d * (Fix)24, true, true);
                    Exposure.Add(e.Victim, e.Owner, CancerTuning.SickSwallowExposure, Exposure.Source.Sick);
                    e.Count++; e.Victim = -1;
                    DebugEffect[(int)e.Kind]++;
                }
            }
            else if (t >= (Fix)0.5 && t <= (Fix)3.5)
                foreach (var (pl, s) in Players())
                {
                    if (e.Done.Contains(pl.Id) || PlayerLocks.Locked(pl.Id)) continue;
                    if (Vec2.SqrMagnitude(pl.Position - at) > (Fix)4.4) continue;
                    var pc = s.GetPlayerCollision();
                    if (pc != null && pc.IsInvulnerable) continue;
                    e.Victim = pl.Id; e.VictimSlime = s; e.VictimT = Fix.Zero;
                    e.Done.Add(pl.Id);
                    s.playerPhysics.UnGround(true, true);
                    PlayerLocks.Hold(e.Victim, e.VictimSlime, at - Normal(e.P) * (Fix)0.6, true);
                    HiddenLook.Ensure();
                    // Only the first player who qualifies is taken on a tick.
                    break;
                }
        }

        /// <summary>
        /// On its first tick it ungrounds riders, turns the platform's collider off and spawns four
        /// small chunks at the centre. They spread to the four corners over 0.35 s, go non-solid at
        /// 3.5 s and draw back in. At 4.1 s they are destroyed and the collider comes back on,
        /// within the 4.5 s duration.
        /// </summary>
        private static void Burst(Ev e)
        {
            var t = e.T;
            var center = e.P.rr.position;
            var right = e.P.rr.right;
            var up = e.P.rr.up;
            var radius = e.P.rr.CalcExtents().x + e.P.rr.radius;
            if (e.Step == 0)
            {
                e.Step = 1;
                foreach (var (pl, s) in Riders(e.P)) s.playerPhysics.UnGround(true, true);
                e.P.rr.enabled = false;
                for (int i = 0; i < 4; i++)
                {
                    var c = MakeChunk(center, Fix.Zero, (Fix)0.65, (Fix)0.65, (Fix)0.45);
                    if (c != null) e.Chunks.Add(c);
                }
                DebugEffect[(int)e.Kind]++;
            }
            Fix ease = t < (Fix)0.35 ? Ease(t / (Fix)0.35) : t < (Fix)3.5 ? Fix.One : Fix.One - Ease((t - (Fix)3.5) / (Fix)0.6);
            for (int i = 0; i < e.Chunks.Count; i++)
            {
                // Even indexes go left and odd ones right; indexes 0 and 1 go up and 2 and 3 go
                // down. If a chunk failed to spawn, the rest shift down an index.
                var sx = i % 2 == 0 ? -Fix.One : Fix.One;
                var sy = i < 2 ? Fix.One : -Fix.One;
                // Each spot is 0.9 of the half-width plus 0.8 to the side and 1.6 up or down;
                // radius here holds the half-width including the corner.
                var spot = center + right * sx * (radius * (Fix)0.9 + (Fix)0.8) + up * sy * (Fix)1.6;
                var c = e.Chunks[i];
                if (t >= (Fix)3.5 && c.Solid) SetSolid(c, false);
                Place(c, center + (spot - center) * ease, Fix.Zero);
            }
            if (t >= (Fix)4.1 && e.Step == 1)
            {
                e.Step = 2;
                foreach (var c in e.Chunks) KillChunk(c);
                e.Chunks.Clear();
                e.P.rr.enabled = true;
            }
        }

        /// <summary>
        /// Pulls airborne players whose distance is between 0.5 and 12 toward the centre, adding 35
        /// * dt to their external velocity. Grounded players are left alone. Items and projectiles
        /// are then pulled through Pull.
        /// </summary>
        private static void Magnet(Ev e, Fix dt)
        {
            var center = e.P.rr.position;
            foreach (var (pl, s) in Players())
            {
                if (s.playerPhysics.IsGrounded()) continue;
                var d = center - pl.Position;
                Fix m = Vec2.Magnitude(d);
                if (m > (Fix)12 || m < (Fix)0.5) continue;
                s.body.externalVelocity = s.body.externalVelocity + d / m * (Fix)35 * dt;
                if (e.Step == 0) { e.Step = 1; DebugEffect[(int)e.Kind]++; }
            }
            var ents = DetPhysics.Get();
            for (int i = 0; i < ents.circles.Length; i++) Pull(ents.circles.colliders[i].layer, ents.circles.physicsParents[i].fixTrans, center, dt);
            for (int i = 0; i < ents.boxes.Length; i++) Pull(ents.boxes.colliders[i].layer, ents.boxes.physicsParents[i].fixTrans, center, dt);
        }

        /// <summary>
        /// Adds 30 * dt toward the centre to items and projectiles between 0.5 and 12 units away
        /// (0.25 and 144 squared). It skips bodies that are held, destroyed or not yet initialised.
        /// </summary>
        private static void Pull(int layer, FixTransform ft, Vec2 c, Fix dt)
        {
            if (layer != item && layer != projectile) return;
            if (ft == null || ft.IsDestroyed || !ft.gameObject.activeInHierarchy) return;
            var d = c - ft.position;
            Fix m2 = Vec2.SqrMagnitude(d);
            if (m2 > (Fix)144 || m2 < (Fix)0.25) return;
            var body = ft.GetComponent<BoplBody>();
            if (body == null || body.IsDestroyed || !body.HasBeenInitialized || body.IsBeingHeld()) return;
            body.velocity = body.velocity + d / Fix.Sqrt(m2) * (Fix)30 * dt;
        }

        /// <summary>
        /// At 0.3 s it lays two eggs, a quarter of the half-width either side of the top and 0.45
        /// out along the normal. They sit still until 2.3 s, when they hatch into critters. Each
        /// critter then hops every 0.55 s and infects the first non-owner it touches.
        /// </summary>
        private static void Eggs(Ev e, Fix dt)
        {
            var t = e.T;
            if (e.Step == 0 && t >= (Fix)0.3)
            {
                e.Step = 1;
                for (int i = 0; i < 2; i++)
                {
                    var at = Top(e.P, i == 0 ? -(Fix)0.25 : (Fix)0.25);
                    e.Drops.Add(new Drop { Pos = at + Normal(e.P) * (Fix)0.45, Egg = true });
                }
            }
            // The 0.2 s timer makes the first hop come soon after hatching, and the effect is
            // counted once, at the hatch.
            if (e.Step == 1 && t >= (Fix)2.3) { e.Step = 2; foreach (var d in e.Drops) { d.Egg = false; d.Critter = true; d.Timer = (Fix)0.2; } DebugEffect[(int)e.Kind]++; }
            if (e.Step < 2) return;
            foreach (var d in e.Drops)
            {
                if (d.Dead) continue;
                d.Timer = d.Timer - dt;
                if (d.Timer <= Fix.Zero)
                {
                    d.Timer = (Fix)0.55;
                    var nearest = Nearest(d.Pos, e.Owner, (Fix)25);
                    // A critter hops toward the nearest non-owner within 25 units at horizontal
                    // speed 7, or toward Sign when there is none. It hops higher (13 instead of 9)
                    // when the target is more than 1.5 above it.
                    var fx = nearest != null ? Fix.Sign(nearest.Position.x - d.Pos.x) : e.Sign;
                    var fy = nearest != null && nearest.Position.y > d.Pos.y + (Fix)1.5 ? (Fix)13 : (Fix)9;
                    d.Vel = new Vec2(fx * (Fix)7, fy);
                }
                d.Vel = d.Vel + new Vec2(Fix.Zero, -(Fix)25 * dt);
                Step(d, dt);
                foreach (var (pl, _) in Players())
                {
                    if (pl.Id == e.Owner) continue;
                    Fix r = (Fix)0.55 + (Fix)0.76 * pl.Scale;
                    if (Vec2.SqrMagnitude(pl.Position - d.Pos) <= r * r)
                    {
                        Exposure.Add(pl.Id, e.Owner, CancerTuning.SickCritterExposure, Exposure.Source.Sick);
                        d.Dead = true; e.Count++;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Moves a drop by one step with a wall-only raycast that looks 0.3 past the move. On a hit
        /// the drop is parked 0.3 short of the wall; critters stop and live on, but sweat drops and
        /// eggs die. Drops more than one unit below the water line die.
        /// </summary>
        private static void Step(Drop d, Fix dt)
        {
            var move = d.Vel * dt;
            Fix dist = Vec2.Magnitude(move);
            if (dist > Fix.Zero)
            {
                var hit = DetPhysics.Get().RaycastToClosest(d.Pos, move / dist, dist + (Fix)0.3, wallMask);
                if (hit && hit.nearDist <= dist + (Fix)0.3)
                {
                    d.Pos = hit.nearPos - move / dist * (Fix)0.3;
                    if (d.Critter) d.Vel = Vec2.zero; else d.Dead = true;
                    return;
                }
            }
            d.Pos = d.Pos + move;
            if (d.Pos.y < Constants.WATER_HEIGHT - Fix.One) d.Dead = true;
        }

        /// <summary>
        /// Sweat drops fall with gravity 30, and each checks every living player, owner included,
        /// within 0.3 + 0.76 * Scale. A hit adds exposure, kills the drop and counts the effect.
        /// </summary>
        private static void TickDrops(Ev e, Fix dt)
        {
            foreach (var d in e.Drops)
            {
                if (d.Dead) continue;
                d.Vel = d.Vel + new Vec2(Fix.Zero, -(Fix)30 * dt);
                Step(d, dt);
                if (d.Dead) continue;
                foreach (var (pl, _) in Players())
                {
                    Fix r = (Fix)0.3 + (Fix)0.76 * pl.Scale;
                    if (Vec2.SqrMagnitude(pl.Position - d.Pos) <= r * r)
                    {
                        Exposure.Add(pl.Id, e.Owner, CancerTuning.SickSweatExposure, Exposure.Source.Sick);
                        d.Dead = true; DebugEffect[(int)e.Kind]++;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// At 0.3 s it tries four offsets (up, right, left, higher up), starting at a random one
        /// and wrapping around, and takes the first whose area is clear. With none clear, Offset
        /// stays zero and the event ends. At 4.4 s it moves back; End moves it back if the event
        /// stops sooner.
        /// </summary>
        private static void Teleport(Ev e)
        {
            var t = e.T;
            if (e.Step == 0 && t >= (Fix)0.3)
            {
                e.Step = 1;
                var extents = e.P.rr.CalcExtents();
                var w = extents.x + e.P.rr.radius;
                var h = extents.y + e.P.rr.radius;
                var spots = new[] { Vec2.up * (h * (Fix)2 + (Fix)5), Vec2.right * (w * (Fix)2 + (Fix)4), Vec2.left * (w * (Fix)2 + (Fix)4), Vec2.up * (h * (Fix)2 + (Fix)9) };
                int start = Updater.RandomInt(0, spots.Length);
                for (int k = 0; k < spots.Length; k++)
                {
                    var off = spots[(start + k) % spots.Length];
                    if (!IsClear(e.P, e.P.rr.position + off, w, h)) continue;
                    e.Offset = off;
                    ShiftBy(e, off);
                    DebugEffect[(int)e.Kind]++;
                    break;
                }
                if (e.Offset == Vec2.zero) e.Ended = true;
            }
            if (e.Step == 1 && t >= (Fix)4.4) { e.Step = 2; ShiftBy(e, -e.Offset); e.Offset = Vec2.zero; }
        }

        /// <summary>
        /// The home moves with the platform when it can; otherwise AnimateVelocity would pull the
        /// platform back to its old spot. The body's velocity is zeroed so it doesn't carry motion
        /// into the new place.
        /// </summary>
        private static void ShiftBy(Ev e, Vec2 off)
        {
            if (e.Body != null) { e.Body.position = e.Body.position + off; e.Body.velocity = Vec2.zero; }
            else e.P.rr.position = e.P.rr.position + off;
            if (e.Av != null && e.Av.HomeIsMovable) e.Av.HomePosition = e.Av.HomePosition + off;
        }

        /// <summary>
        /// Tests a 3 by 3 grid of points (corners, edge midpoints and centre) over the platform's
        /// box placed at c. It fails if any point lies in another rounded rectangle or less than 2
        /// units above the water.
        /// </summary>
        private static bool IsClear(StickyRoundedRectangle self, Vec2 c, Fix w, Fix h)
        {
            var ents = DetPhysics.Get();
            for (int dx = -1; dx <= 1; dx++)
                for (int dy = -1; dy <= 1; dy++)
                {
                    var p = c + new Vec2(w * (Fix)dx, h * (Fix)dy);
                    var hit = ents.PointCheckAllRoundedRects(p);
                    if (hit.pp.fixTrans != null && hit.pp.fixTrans != self.GetComponent<FixTransform>()) return false;
                    if (p.y < Constants.WATER_HEIGHT + (Fix)2) return false;
                }
            return true;
        }

        /// <summary>
        /// On its first tick it finds the nearest other platform whose gap is more than 1 and less
        /// than 18 units (squared 1 to 324), and ends if there is none. At 1.1 s it spawns a bar
        /// chunk between the two closest points, which goes non-solid 0.6 s before the end. The
        /// event ends early if the other platform is destroyed.
        /// </summary>
        private static void Roots(Ev e)
        {
            var t = e.T;
            if (e.Step == 0)
            {
                e.Step = 1;
                Fix best = (Fix)324;
                var rects = DetPhysics.Get().roundedRects;
                for (int i = 0; i < rects.Length; i++)
                {
                    var ft = rects.physicsParents[i].fixTrans;
                    if (ft == null || ft.IsDestroyed || !ft.gameObject.activeInHierarchy) continue;
                    var o = ft.GetComponent<StickyRoundedRectangle>();
                    // Chunks are Boulder instances, so skipping boulders also keeps roots from
                    // reaching other events' chunks.
                    if (o == null || o == e.P || o.GetComponent<Boulder>() != null) continue;
                    var a = e.P.GetClosestPoint(o.rr.position);
                    var b = o.GetClosestPoint(a);
                    Fix gap = Vec2.SqrMagnitude(b - a);
                    if (gap >= best || gap <= Fix.One) continue;
                    best = gap; e.Other = o; e.RootA = a; e.RootB = b;
                }
                if (e.Other == null) e.Ended = true;
                return;
            }
            if (e.Other == null || e.Other.IsDestroyed) { e.Ended = true; return; }
            if (e.Step == 1 && t >= (Fix)1.1)
            {
                e.Step = 2;
                var d = e.RootB - e.RootA;
                Fix len = Vec2.Magnitude(d);
                // The bar's half-length reaches 0.4 past each end point, so it overlaps both
                // platforms. With a half-height of 0.32, MakeChunk limits its 0.3 corner to 0.288.
                var c = MakeChunk((e.RootA + e.RootB) * (Fix)0.5, Angle(d), len * (Fix)0.5 + (Fix)0.4, (Fix)0.32, (Fix)0.3);
                if (c != null) { e.Chunks.Add(c); DebugEffect[(int)e.Kind]++; }
            }
            if (e.Chunks.Count > 0)
            {
                var c = e.Chunks[0];
                if (t >= e.Dur - (Fix)0.6 && c.Solid) SetSolid(c, false);
                Place(c, c.Pos, c.Rot);
            }
        }

        /// <summary>
        /// The shape and home are only restored while the platform and its rr still exist, but
        /// chunks, a held victim and the look are cleaned up in every case. Tick, EndFor and
        /// ResetAll all remove the event from the list after this.
        /// </summary>
        private static void End(Ev e)
        {
            if (e.Saved && e.P != null && !e.P.IsDestroyed && e.P.rr != null)
            {
                switch (e.Kind)
                {
                    case Kind.Hiccup:
                    case Kind.Heartbeat:
                    case Kind.Melt:
                    case Kind.Balloon:
                        e.P.rr.Scale = e.BaseScale;
                        break;
                    case Kind.Morph:
                        e.P.rr.SetExtents(e.BaseExtents);
                        e.P.UpdateBounds();
                        break;
                    case Kind.Burst:
                    case Kind.Ghost:
                        e.P.rr.enabled = true;
                        break;
                    case Kind.Teleport:
                        if (e.Offset != Vec2.zero) ShiftBy(e, -e.Offset);
                        break;
                }
                // MoveHome with a zero offset takes away whatever HomeShift Legs, Wings or Melt
                // still added.
                if (e.HomeShift != Vec2.zero) MoveHome(e, Vec2.zero);
                if (e.Av != null && e.Kind == Kind.Flip && e.Step == 1) { e.Av.homeRotation = e.Av.homeRotation - Fix.Pi; e.Step = 2; }
                // A spin ended early still holds home at its spun angle.
                if (e.Av != null && e.Kind == Kind.Spin && e.Step < 2) e.Av.homeRotation = e.BaseRot;
                // BaseMu is only zero or more while a Spin that never reached its restore step
                // still holds a saved value.
                if (e.Av != null && e.BaseMu >= Fix.Zero) e.Av.rotationMu = e.BaseMu;
            }
            // KillChunk makes each chunk non-solid first, which ungrounds anyone standing on it,
            // and then destroys it.
            foreach (var c in e.Chunks) KillChunk(c);
            e.Chunks.Clear();
            if (e.Victim >= 0) { PlayerLocks.Release(e.Victim); e.Victim = -1; }
            e.Look?.Finish();
            e.Ended = true;
        }

        /// <summary>
        /// Ends every event on this platform, walking backwards so RemoveAt doesn't skip any.
        /// </summary>
        public static void EndFor(StickyRoundedRectangle p)
        {
            for (int i = active.Count - 1; i >= 0; i--)
                if (active[i].P == p) { End(active[i]); active.RemoveAt(i); }
        }

        /// <summary>
        /// End doesn't touch the rider sets, so they are emptied here too.
        /// </summary>
        public static void ResetAll()
        {
            foreach (var e in active) End(e);
            active.Clear();
            slide.Clear(); sticky.Clear(); noJump.Clear(); slideDir.Clear();
        }

        /// <summary>
        /// Smoothstep (3x² - 2x³) on a clamped input: 0.25 gives 0.15625, 0.5 gives 0.5 and 1 gives
        /// 1, with a flat start and end.
        /// </summary>
        private static Fix Ease(Fix x)
        {
            x = Fix.Clamp01(x);
            return x * x * ((Fix)3 - (Fix)2 * x);
        }

        /// <summary>
        /// Returns the direction's angle in radians, from Atan2.
        /// </summary>
        private static Fix Angle(Vec2 d) => Fix.Atan2(d.y, d.x);

        /// <summary>
        /// The scale is always set relative to BaseScale, so setting it on each tick never
        /// compounds.
        /// </summary>
        private static void SetScale(Ev e, Fix k) => e.P.rr.Scale = e.BaseScale * k;

        /// <summary>
        /// Applies only the change since the last call; for example, offset 2 and then 3 moves the
        /// home by 2 and then by 1. It does nothing when the home can't move.
        /// </summary>
        private static void MoveHome(Ev e, Vec2 offset)
        {
            if (e.Av == null || !e.Av.HomeIsMovable) return;
            e.Av.HomePosition = e.Av.HomePosition + (offset - e.HomeShift);
            e.HomeShift = offset;
        }

        /// <summary>
        /// Finds the upper surface by taking the closest point to a spot 50 units above along the
        /// platform's up. frac slides across the half-width: 0 is the middle and 0.5 is the right
        /// edge.
        /// </summary>
        internal static Vec2 Top(StickyRoundedRectangle p, Fix frac = default)
        {
            var at = p.rr.position + p.rr.right * (p.rr.CalcExtents().x + p.rr.radius) * frac * (Fix)2;
            return p.GetClosestPoint(at + p.rr.up * (Fix)50);
        }

        /// <summary>
        /// The same as Top, but from 50 units below, giving the underside.
        /// </summary>
        internal static Vec2 Bottom(StickyRoundedRectangle p, Fix frac)
        {
            var at = p.rr.position + p.rr.right * (p.rr.CalcExtents().x + p.rr.radius) * frac * (Fix)2;
            return p.GetClosestPoint(at - p.rr.up * (Fix)50);
        }

        /// <summary>
        /// The surface normal at the middle of the top.
        /// </summary>
        internal static Vec2 Normal(StickyRoundedRectangle p) => p.currentNormal(Top(p));

        /// <summary>
        /// Lists living players whose slime exists, is active and has both a body and
        /// playerPhysics, so callers can use s.body and s.playerPhysics without null checks.
        /// </summary>
        private static List<(Player, SlimeController)> Players()
        {
            buf.Clear();
            foreach (var pl in PlayerHandler.Get().PlayerList())
            {
                if (pl == null || !pl.IsAlive) continue;
                var s = PlayerKill.SlimeOf(pl);
                if (s == null || s.IsDestroyed || !s.gameObject.activeInHierarchy || s.body == null || s.playerPhysics == null) continue;
                buf.Add((pl, s));
            }
            return buf;
        }

        /// <summary>
        /// Keeps only players grounded on this exact platform, removing the rest from the shared
        /// buffer in place.
        /// </summary>
        private static List<(Player, SlimeController)> Riders(StickyRoundedRectangle platform)
        {
            var all = Players();
            for (int i = all.Count - 1; i >= 0; i--)
            {
                var s = all[i].Item2;
                if (!s.playerPhysics.IsGrounded() || s.playerPhysics.getAttachedGround() != platform) all.RemoveAt(i);
            }
            return all;
        }

        /// <summary>
        /// Finds the closest non-owner strictly within range. On equal distances the first one
        /// found is kept.
        /// </summary>
        private static Player Nearest(Vec2 at, int owner, Fix range)
        {
            Player best = null;
            Fix bd = range * range;
            foreach (var (pl, _) in Players())
            {
                if (pl.Id == owner) continue;
                Fix d = Vec2.SqrMagnitude(pl.Position - at);
                if (d >= bd) continue;
                bd = d; best = pl;
            }
            return best;
        }

        /// <summary>
        /// A grounded player is ungrounded first, and then their self-imposed velocity is replaced,
        /// not added to.
        /// </summary>
        private static void Push(SlimeController s, Vec2 vel)
        {
            if (s.playerPhysics.IsGrounded()) s.playerPhysics.UnGround(true, true);
            s.body.selfImposedVelocity = vel;
        }

        /// <summary>
        /// Counts each cooldown down and removes the entry from Cooldown and Done at the same
        /// index, freeing that player to be hit again.
        /// </summary>
        private static void TickCooldowns(Ev e, Fix dt)
        {
            for (int i = e.Cooldown.Count - 1; i >= 0; i--)
            {
                e.Cooldown[i] = e.Cooldown[i] - dt;
                if (e.Cooldown[i] <= Fix.Zero) { e.Cooldown.RemoveAt(i); e.Done.RemoveAt(i); }
            }
        }

        /// <summary>
        /// Builds a hidden, pinned boulder of the given half size, corner and pose, marked with
        /// SickChunkMark so IsChunk can find it. It returns null only when the prefab is missing.
        /// </summary>
        private static Chunk MakeChunk(Vec2 pos, Fix rot, Fix halfW, Fix halfH, Fix corner)
        {
            var prefab = GamePrefabs.Boulder;
            if (prefab == null) return null;
            var boulder = FixTransform.InstantiateFixed(prefab, pos);

            var sr = boulder.GetComponent<SpriteRenderer>();
            if (sr != null) sr.enabled = false;
            var rock = boulder.GetComponent<StickyRoundedRectangle>();
            rock.platformType = PlatformType.Normal;
            rock.pickupPlayerFrames = 0;

            boulder.hitbox.ManualInit();
            // The corner is capped at 90% of the smaller half size, so the extents left after
            // taking it off never drop below zero.
            corner = Fix.Min(corner, Fix.Min(halfW, halfH) * (Fix)0.9);
            boulder.hitbox.radius = corner;
            boulder.hitbox.SetExtents(new Vec2(halfW - corner, halfH - corner));
            boulder.hitbox.inverseMass = PhysicsUtil.PinnedInverseMass;
            boulder.hitbox.inverseMomentOfInertia = PhysicsUtil.PinnedInverseMass;

            boulder.gameObject.AddComponent<SickChunkMark>();
            var c = new Chunk { B = boulder, Body = boulder.GetComponent<BoplBody>() };
            Place(c, pos, rot);
            return c;
        }

        /// <summary>
        /// Pins the chunk on every call: it sets the pose, zeroes linear and angular velocity and
        /// turns gravity off, so physics can't carry it off between ticks.
        /// </summary>
        private static void Place(Chunk c, Vec2 pos, Fix rot)
        {
            if (!c.Alive) return;
            c.Pos = pos; c.Rot = rot;
            c.B.hitbox.position = pos;
            c.B.hitbox.rotation = rot;
            c.B.hitbox.velocity = Vec2.zero;
            c.B.hitbox.angularVelocity = Fix.Zero;
            c.B.hitbox.SetGravityScale(Fix.Zero);
        }

        private static void SetSolid(Chunk c, bool on)
        {
            if (!c.Alive) return;
            // Riders are ungrounded before the hitbox goes off, so nobody stays attached to a
            // chunk they can fall through.
            if (!on) foreach (var (pl, s) in Riders(c.B.GetComponent<StickyRoundedRectangle>())) s.playerPhysics.UnGround(true, true);
            c.B.hitbox.enabled = on;
            c.Solid = on;
        }

        /// <summary>
        /// Goes through SetSolid first so riders are let go, then destroys the object; a chunk
        /// already gone is skipped.
        /// </summary>
        private static void KillChunk(Chunk c)
        {
            if (!c.Alive) return;
            SetSolid(c, false);
            Updater.DestroyFix(c.B.gameObject);
        }

        /// <summary>
        /// True for objects spawned by MakeChunk, found by their SickChunkMark component.
        /// </summary>
        public static bool IsChunk(GameObject go) => go != null && go.GetComponent<SickChunkMark>() != null;
    }
}
