using System.Collections.Generic;
using BoplFixedMath;
using UnityEngine;
using MiraVia.Core;
using MiraVia.Shared;
using MiraVia.Abilities.SelfStab;

namespace MiraVia.Abilities.CancerBeam
{
    internal static class CancerBolts
    {
        /// <summary>
        /// Live bolts. Every one is ticked, and dead ones are removed at the end of each tick.
        /// </summary>
        private static readonly List<Bolt> bolts = new List<Bolt>();
        private static readonly List<Bolt> spawned = new List<Bolt>();
        /// <summary>
        /// Counts every bolt ever made in a family, by Fire or by a split. It never drops when a
        /// bolt dies and is only cleared by ResetAll, so it is a lifetime budget, not a live count.
        /// </summary>
        private static readonly Dictionary<int, int> familySize = new Dictionary<int, int>();
        private static int nextId;
        private static int nextFamily;
        private static bool ticking;

        private static int mask = -1, playerMask = -1, item = -1, projectile = -1, smoke = -1;
        private static int lethal = -1, explosion = -1, affector = -1, nonLethal = -1;

        internal static int DebugPierced, DebugPierceHits, DebugFired, DebugWaterBounces;
        internal static int DebugIceBounces, DebugFrozenBounces, DebugAbsorbed, DebugPlayerHits;
        internal static int DebugSplits, DebugSwallowed, DebugCollisions, DebugStains, DebugMeltdowns;
        internal static int DebugStarbursts, DebugBoosts;
        internal static int DebugRockSplits;
        internal static int DebugRingHits;
        internal static int Count => bolts.Count;
        internal static Bolt DebugNewest => bolts.Count > 0 ? bolts[bolts.Count - 1] : null;
        internal static int FamilyCount(int family) => familySize.TryGetValue(family, out int n) ? n : 0;

        internal sealed class Bolt
        {
            public int Id;
            public int Family;
            public int Generation;
            public Vec2 Pos;
            public Vec2 Dir;
            public int Owner;
            public int Bounces;
            public int MaxBounces;
            public Fix Travel;
            public Fix Power;
            public Fix Speed;
            public Fix HitRadius;
            public Fix BaseHitRadius;
            public bool Full;
            public bool Pierce;
            public bool Dead;
            public FixTransform IgnoreHole;
            public bool Special;
            public BoltVisual Visual;
            /// <summary>
            /// Starts at 1 and only grows through IceBoost, up to IceMaxBoost.
            /// </summary>
            public Fix Boost = Fix.One;
            /// <summary>
            /// Instance IDs of what this bolt has already handled. They pass through and are not
            /// handled twice.
            /// </summary>
            public readonly HashSet<int> Touched = new HashSet<int>();
            public readonly List<Vector2> Corners = new List<Vector2>();
        }

        private static void InitLayers()
        {
            // -1 marks not yet set. A missing layer stays -1 and matches no real collider layer,
            // and missing names are left out of the wall mask.
            if (mask != -1) return;
            GameLayers.Init();
            mask = 0;
            foreach (string n in new[] { "wall", "LethalTerrain", "NonLethalTerrain" })
            {
                int l = LayerMask.NameToLayer(n);
                if (l >= 0) mask |= 1 << l;
            }
            playerMask = 1 << LayerMask.NameToLayer("Player");
            item = LayerMask.NameToLayer("item"); projectile = LayerMask.NameToLayer("Projectile");
            smoke = LayerMask.NameToLayer("Smoke"); lethal = LayerMask.NameToLayer("LethalTerrain");
            explosion = LayerMask.NameToLayer("Explosion"); nonLethal = LayerMask.NameToLayer("NonLethalTerrain");
            affector = LayerMask.NameToLayer("RigidBodyAffector");
        }

        public static void Fire(Vec2 origin, Vec2 dir, int owner)
        {
            Fire(origin, dir, owner, Fix.One, -1, true);
        }

        /// <summary>
        /// Fires a bolt. power is the charge fraction (clamped 0..1); family is the starburst family the
        /// split chain reaction counts (-1 = a fresh one). muzzle plays the shot's sound and burst -- the
        /// starburst's own shots are silent, it is ONE sound.
        /// </summary>
        public static Bolt Fire(Vec2 origin, Vec2 dir, int owner, Fix power, int family = -1, bool muzzle = true)
        {
            InitLayers();
            // Charge outside 0..1 is clamped, and a zero direction falls back to pointing right.
            power = Fix.Clamp01(power);
            dir = Vec2.NormalizedSafe(dir);
            if (dir == Vec2.zero) dir = Vec2.right;
            // Levels other than space have water. A bolt fired from below the surface starts just
            // above it and never heads down into it.
            if (HasWater && origin.y < Constants.WATER_HEIGHT) // on a lake, the beam does not start inside the drowning water
            {
                origin = new Vec2(origin.x, Constants.WATER_HEIGHT + (Fix)0.05);
                if (dir.y < Fix.Zero) dir = new Vec2(dir.x, -dir.y);
            }
            bool full = power >= Fix.One;
            Bolt b = new Bolt
            {
                Id = nextId++, Family = family < 0 ? nextFamily++ : family, Pos = origin, Dir = dir, Owner = owner,
                Power = power, Full = full,
                // Thin bolts are slower AND thinner -- the charge shows from the first shot.
                Speed = CancerTuning.ThinSpeed + (CancerTuning.FullSpeed - CancerTuning.ThinSpeed) * power,
                HitRadius = full ? CancerTuning.HitRadius
                    : CancerTuning.ThinHitRadius + (CancerTuning.HitRadius - CancerTuning.ThinHitRadius) * power * (Fix)0.6,
                MaxBounces = full ? CancerTuning.MaxBounces : CancerTuning.ThinBounces
            };
            // Kept unboosted so IceBoost can scale the radius from it.
            b.BaseHitRadius = b.HitRadius;
            familySize[b.Family] = FamilyCount(b.Family) + 1;
            b.Corners.Add((Vector2)origin);
            // Bolts made while Tick walks the list wait in spawned, so the loop in TickBolts never
            // sees the list change under it; Tick merges them once the pass ends.
            if (ticking) spawned.Add(b); else bolts.Add(b);
            DebugFired++;
            b.Visual = BoltVisual.Create(b, muzzle);
            if (muzzle) CancerSounds.Fire((float)power);
            return b;
        }

        /// <summary>A fresh starburst family (one cast = one family = one chain reaction budget).</summary>
        public static int NewFamily() => nextFamily++;

        /// <summary>
        /// Fires <paramref name="count"/> small special bolts outward from <paramref name="at"/>, with ONE sound
        /// for the lot. <paramref name="ignoreHole"/> is a black hole they do not treat as one: they start on its
        /// rim, and a small hole is much smaller than the blast that leaves it.
        /// </summary>
        public static void Starburst(Vec2 at, int count, int owner, Fix startAngle, FixTransform ignoreHole = null)
        {
            int family = NewFamily(); // one cast = one family = one chain reaction budget
            // Angles are evenly spaced: 8 shots give a step of a quarter pi. Each starts 0.6 out
            // from the centre.
            Fix step = Fix.PiTimes2 / (Fix)count;
            for (int i = 0; i < count; i++)
            {
                Vec2 dir = new Vec2(startAngle + step * (Fix)i);
                Bolt b = Fire(at + dir * (Fix)0.6, dir, owner, CancerTuning.SpecialBoltPower, family, false);
                b.IgnoreHole = ignoreHole;
                b.Special = true;
            }
            DebugStarbursts++; CancerSounds.SmallFire();
        }

        private static bool HasWater => Constants.leveltype != LevelType.space;

        public static void Tick(Fix dt)
        {
            if (bolts.Count == 0 || GameTime.IsTimeStopped()) return;
            InitLayers();
            ticking = true;
            try       { TickBolts(dt); }
            finally   { ticking = false; }
            if (spawned.Count > 0) { bolts.AddRange(spawned); spawned.Clear(); }
        }

        private static void TickBolts(Fix dt)
        {
            for (int i = 0; i < bolts.Count; i++)
            {
                Bolt b = bolts[i]; if (b.Dead) continue;
                Vec2 from = b.Pos;
                Advance(b, b.Speed * dt, dt);
                RingSweep(b, DetPhysics.Get(), from); // the bolt is ALSO a ring on the move
            }
            for (int i = 0; i < bolts.Count; i++)
            {
                Bolt a = bolts[i]; if (a.Dead) continue;
                for (int j = i + 1; j < bolts.Count; j++)
                {
                    // Bolts of one family, split children or starburst shots of one cast, never
                    // collide with each other.
                    Bolt c = bolts[j]; if (c.Dead || c.Family == a.Family) continue;
                    if (a.Special || c.Special) continue; // starburst shots never cancel each other
                    if (Vec2.SqrMagnitude(a.Pos - c.Pos) > CancerTuning.CollideRadius * CancerTuning.CollideRadius) continue;
                    // Two chained bolts meet -> small yellow blast + radiation cloud that lingers
                    // (it keeps ensnaring players after the bolts are gone). Once per pair.
                    a.Dead = c.Dead = true;
                    Vec2 mid = (a.Pos + c.Pos) * (Fix)0.5;
                    DebugCollisions++;
                    CancerItems.Explode(mid, CancerTuning.CollideScale, a.Owner);
                    RadZones.Cloud(mid, CancerTuning.CollideCloudRadius, CancerTuning.CollideCloudLife, a.Owner);
                    Starburst(mid, CancerTuning.StarburstBolts, a.Owner, CancerRandom.Range(Fix.Zero, Fix.PiTimes2));
                    RadioactiveLook.Burst((Vector2)mid, (float)CancerTuning.CollideCloudRadius, RadioactiveLook.Style.Collide);
                    // Bolt a is dead now, so nothing more is checked for it. Each bolt takes part
                    // in at most one collision per tick, and the new starburst waits in spawned
                    // until the tick ends.
                    break;
                }
            }
            // Walking backwards keeps RemoveAt from skipping the element that slides into the
            // freed slot.
            for (int i = bolts.Count - 1; i >= 0; i--)
                if (bolts[i].Dead) { bolts[i].Visual?.Finish(); bolts.RemoveAt(i); }
        }

        private static void Advance(Bolt b, Fix dist, Fix dt)
        {
            DetPhysics det = DetPhysics.Get();
            Bend(b, det, dt);
            if (b.Dead) return;
            // At most six events are handled per tick. Any distance left after the sixth is
            // dropped for this tick.
            for (int iter = 0; iter < 6 && dist > Fix.Zero && !b.Dead; iter++)
            {
                // Water only matters while heading down and not piercing. The distance is the step
                // along Dir to the surface, e.g. 2 above water heading (0.6,-0.8) gives 2.5.
                Fix waterDist = HasWater && b.Dir.y < Fix.Zero && !b.Pierce ? (b.Pos.y - Constants.WATER_HEIGHT) / -b.Dir.y : Fix.MaxValue;
                // A bolt already below the surface gets 0 here and bounces at once.
                if (waterDist < Fix.Zero) waterDist = Fix.Zero;
                RaycastInformation thing = det.RaycastToClosest(b.Pos, b.Dir, dist, mask);
                // The player is checked through a triple raycast as wide as the bolt.
                RaycastInformation pl = det.RaycastToClosestTriple(b.Pos, b.Dir, dist, playerMask, b.HitRadius);
                // The nearer of wall and player wins. A player checked with the bolt's width can
                // be hit before a wall the thin centre ray reaches first.
                if ((bool)pl && (!(bool)thing || pl.nearDist < thing.nearDist)) thing = pl;
                Fix thingDist = (bool)thing && thing.nearDist <= dist ? thing.nearDist : Fix.MaxValue;
                // First of the world, a BOX, and the cube of ice ahead: whichever comes first is what the beam
                // meets. An ice stop always bounces -- it does not care what it would have done to a bolt.
                Fix march = Fix.Min(dist, Fix.Min(thingDist, waterDist));
                GameObject hurtObj = FirstThing(b, det, march, out Fix hurtDist, out Vec2 hurtC, out Fix hurtR);
                if (!b.Pierce && FreezeBridge.FindIceCube(b.Pos, b.Dir, march, out Fix cubeDist, out Vec2 cubeNormal, out int cubeLayers)
                    && cubeDist <= march && (hurtObj == null || cubeDist <= hurtDist))
                {
                    Move(b, cubeDist);
                    dist -= cubeDist;
                    // A missing normal, or one facing along the heading, turns into a straight
                    // reversal.
                    if (cubeNormal == Vec2.zero || Vec2.Dot(cubeNormal, b.Dir) > Fix.Zero) cubeNormal = -b.Dir;
                    Reflect(b, cubeNormal);
                    // Pushing the bolt off the face keeps the next raycast from meeting the same
                    // cube again at distance zero.
                    b.Pos += cubeNormal * (Fix)0.12;
                    DebugFrozenBounces++;
                    IceBoost(b, cubeLayers, cubeNormal);
                    if (!Bounced(b)) return;
                    continue;
                }
                if (hurtObj != null) // a BOX -- a bomb, a piece of ice, a flaming bit of smoke -- first
                {
                    Move(b, hurtDist);
                    dist -= hurtDist;
                    // Marked before Touch is called, so Usable skips this box from now on and the
                    // next pass looks beyond it.
                    b.Touched.Add(hurtObj.GetInstanceID()); // so the beam is not stopped by the very box it meets
                    CancerItems.Result touched = CancerItems.Touch(hurtObj, b.Owner);
                    if (touched == CancerItems.Result.Bounce && !b.Pierce)
                    {
                        Vec2 normal = Vec2.NormalizedSafe(b.Pos - hurtC);
                        if (normal == Vec2.zero || Vec2.Dot(normal, b.Dir) > Fix.Zero) normal = -b.Dir;
                        Reflect(b, normal);
                        // Puts the bolt just outside the radius around the box centre, so the same
                        // box is not met again on the rebound.
                        b.Pos = hurtC + normal * (hurtR + (Fix)0.15);
                        DebugFrozenBounces++;
                        // One boost a layer: a thick block throws it much further off than a thin cube.
                        IceBoost(b, Mathf.Max(1, FreezeBridge.IceLayers(hurtObj)), normal);
                        if (!Bounced(b)) return;
                    }
                    // A box that does not bounce the bolt is passed through. The loop goes on with
                    // what is left of the step.
                    continue;
                }
                // Water wins a tie with a wall or player at the same distance.
                if (waterDist <= dist && waterDist <= thingDist) // the lake, per the game's Constants
                {
                    Move(b, waterDist); dist -= waterDist;
                    b.Pos = new Vec2(b.Pos.x, Constants.WATER_HEIGHT + (Fix)0.02);
                    b.Dir = new Vec2(b.Dir.x, -b.Dir.y);
                    DebugWaterBounces++; BoltVisual.WaterBounce((Vector2)b.Pos);
                    if (!Bounced(b)) return;
                }
                else if (thingDist > dist) { Move(b, dist); break; }
                else
                {
                    Move(b, thingDist);
                    dist -= thingDist;
                    if (!Hit(b, thing, ref dist)) return;
                }
            }
            // A bolt dies past its travel budget, more than 30 below the water line, beyond 400 to
            // either side or above 300.
            if (b.Travel > CancerTuning.MaxTravel || b.Pos.y < Constants.WATER_HEIGHT - (Fix)30 ||
                Fix.Abs(b.Pos.x) > (Fix)400 || b.Pos.y > (Fix)300) b.Dead = true;
        }

        /// <summary>
        /// Black holes pull every bolt and swallow the ones that reach them, starting a supernova; a piercing
        /// bolt marks a hole once and keeps going. White holes are awakened by the bolts that reach them.
        /// </summary>
        private static void Bend(Bolt b, DetPhysics det, Fix dt)
        {
            // Only colliders on the affector layer that carry a BlackHole count. A radius under
            // 0.3 is raised to 0.3 so tiny holes still catch and pull.
            var cs = det.circles;
            for (int i = 0; i < cs.Length; i++)
            {
                if (cs.colliders[i].layer != affector) continue;
                FixTransform ft = cs.physicsParents[i].fixTrans;
                if (ft == null || ft.IsDestroyed || !ft.gameObject.activeInHierarchy || ft == b.IgnoreHole) continue;
                BlackHole bh = ft.GetComponent<BlackHole>(); if (bh == null) continue;
                Vec2 c = cs.colliders[i].center;
                Fix r = Fix.Max(cs.colliders[i].radius, (Fix)0.3);
                Vec2 d = c - b.Pos;
                Fix d2 = Vec2.SqrMagnitude(d);
                // Holes more than 20 radii away (400 r squared) have no effect.
                if (d2 > r * r * (Fix)400) continue;
                if (WhiteHoles.IsWhite(bh))
                {
                    // 2.6 r squared is about 1.61 radii from the centre.
                    if (d2 < r * r * (Fix)2.6) // its mouth, and the bolt's useful skin of it
                    {
                        if (b.Pierce) // beside a white hole the piercing bolt goes on
                        { if (b.Touched.Add(ft.GetInstanceID())) { DebugPierced++; WhiteHoles.Awaken(c, b.Owner, ft); } }
                        else { b.Dead = true; WhiteHoles.Awaken(c, b.Owner, ft); return; }
                    }
                    continue;
                }
                if (b.Pierce) // beside a black hole the piercing bolt keeps going: inside, a mark and the supernova
                {
                    // About 1.22 radii. Touched makes it one mark and one supernova per bolt and
                    // hole.
                    if (d2 < r * r * (Fix)1.5 && b.Touched.Add(ft.GetInstanceID()))
                    {
                        DebugPierced++;
                        // Following only when not yet followed keeps repeated hits from stacking
                        // zones on one hole.
                        if (!RadZones.IsFollowing(ft)) RadZones.Follow(RadZones.Kind.BlackHole, ft, Fix.Zero, Fix.Zero, b.Owner, bh.dCircle, CancerTuning.BlackHoleZoneScale);
                        Supernovas.Start(bh, b.Owner);
                        RadioactiveLook.Burst((Vector2)c, (float)r * 2f, RadioactiveLook.Style.Swallow);
                    }
                    continue;
                }
                if (d2 < r * r * (Fix)0.64) // the eating radius (0.8 of the visible one)
                {
                    b.Dead = true; DebugSwallowed++;
                    if (!RadZones.IsFollowing(ft)) RadZones.Follow(RadZones.Kind.BlackHole, ft, Fix.Zero, Fix.Zero, b.Owner, bh.dCircle, CancerTuning.BlackHoleZoneScale);
                    Supernovas.Start(bh, b.Owner);
                    RadioactiveLook.Burst((Vector2)c, (float)r * 2f, RadioactiveLook.Style.Swallow);
                    return;
                }
                // Inverse-square pull scaled by hole size. The squared distance is held to at
                // least 1 so the pull cannot blow up near the centre. Only the heading bends;
                // Speed stays the same.
                Fix pull = CancerTuning.BlackHolePull * r / Fix.Max(d2, Fix.One) * dt;
                b.Dir = Vec2.NormalizedSafe(b.Dir + Vec2.NormalizedSafe(d) * pull);
            }
        }

        // ------------------------ the moving box ------------------------

        /// <summary>Is this collider one of the things the game lets the beam touch?</summary>
        private static bool Candidate(int layer) => layer == item || layer == projectile || layer == smoke
            || layer == lethal || layer == explosion || layer == nonLethal;

        /// <summary>
        /// The box the beam meets first, within `limit`: circles and boxes alike, widened by half the bolt's
        /// hit radius, and only those the beam can use.
        /// </summary>
        private static GameObject FirstThing(Bolt b, DetPhysics det, Fix limit, out Fix bestDist, out Vec2 bestCenter, out Fix bestRadius)
        {
            GameObject best = null; bestDist = Fix.MaxValue; bestCenter = Vec2.zero; bestRadius = Fix.Zero;
            Fix pad = b.HitRadius * (Fix)0.5;
            var cs = det.circles;
            for (int i = 0; i < cs.Length; i++)
            {
                if (!Candidate(cs.colliders[i].layer)) continue;
                Vec2 c = cs.colliders[i].center;
                Fix r = cs.colliders[i].radius + pad;
                Fix along = Vec2.Dot(c - b.Pos, b.Dir);
                if (along < -r || along > limit + r) continue;
                Fix side = Vec2.SqrMagnitude(c - (b.Pos + b.Dir * along));
                if (side > r * r) continue;
                // Ray-circle entry along Dir. Starting inside the padded circle gives 0, not a
                // negative distance.
                Fix hit = Fix.Max(Fix.Zero, along - Fix.Sqrt(Fix.Max(Fix.Zero, r * r - side)));
                // Usable, with its GetComponent calls, is only asked about things nearer than the
                // best so far.
                if (hit > limit || hit >= bestDist) continue;
                GameObject usable = Usable(cs.physicsParents[i].fixTrans, b);
                if (usable == null) continue;
                best = usable; bestDist = hit; bestCenter = c; bestRadius = cs.colliders[i].radius;
            }
            var bs = det.boxes;
            for (int i = 0; i < bs.Length; i++)
            {
                if (!Candidate(bs.colliders[i].layer)) continue;
                Box box = bs.colliders[i];
                // box.right and box.up are used as half-extent vectors. Their lengths are the half
                // width and half height.
                Fix hx = Vec2.Magnitude(box.right), hy = Vec2.Magnitude(box.up);
                if (hx <= Fix.Zero || hy <= Fix.Zero) continue;
                Vec2 rx = box.right / hx, ry = box.up / hy;
                hx += pad; hy += pad; // the beam is a disc, not a ray
                Vec2 o = b.Pos - box.center;
                Fix ox = Vec2.Dot(o, rx), oy = Vec2.Dot(o, ry);
                Fix dx = Vec2.Dot(b.Dir, rx), dy = Vec2.Dot(b.Dir, ry);
                // t0 starts at 0, so a bolt already inside a padded box meets it at distance 0.
                Fix t0 = Fix.Zero, t1 = limit;
                if (!Slab(ox, dx, hx, ref t0, ref t1) || !Slab(oy, dy, hy, ref t0, ref t1)) continue;
                if (t0 >= bestDist) continue;
                GameObject usable = Usable(bs.physicsParents[i].fixTrans, b);
                if (usable == null) continue;
                best = usable; bestDist = t0; bestCenter = box.center; bestRadius = Fix.Min(hx, hy);
            }
            return best;
        }

        private static bool Slab(Fix o, Fix d, Fix e, ref Fix t0, ref Fix t1)
        {
            // A ray parallel to a slab hits only if it already lies between its faces.
            if (Fix.Abs(d) < (Fix)0.0001) return Fix.Abs(o) <= e;
            Fix a = (-e - o) / d, c = (e - o) / d;
            // With a negative direction the exit plane comes first, so the two are swapped.
            if (a > c) { Fix s = a; a = c; c = s; }
            t0 = Fix.Max(t0, a); t1 = Fix.Min(t1, c);
            return t0 <= t1;
        }

        /// <summary>
        /// What the beam can touch of a detector box: grenades, mines, missiles, smoke, glow wires, lightning,
        /// arrows, rocket engines and anything frozen -- never what this bolt already touched.
        /// </summary>
        private static GameObject Usable(FixTransform ft, Bolt b)
        {
            if (ft == null || ft.IsDestroyed || !ft.gameObject.activeInHierarchy) return null;
            GameObject go = ft.gameObject;
            if (b.Touched.Contains(go.GetInstanceID())) return null; // already touched by us: pass through it
            if (go.GetComponent<Grenade>() != null || go.GetComponent<Mine>() != null || go.GetComponent<Missile>() != null
                || go.GetComponent<FlammableSmoke>() != null || go.GetComponent<SimpleSparkNode>() != null
                || go.GetComponent<StretchableLightning>() != null || go.GetComponent<Arrow>() != null
                || go.GetComponent<RocketEngine>() != null || FreezeBridge.IsFrozen(go)) return go;
            return null;
        }

        // ------------------------ the bolt's own rings ------------------------

        /// <summary>
        /// The bolt is a ring with a handle: every box within the ring's reach of the SHAFT between where it
        /// was and where it is now is touched, once (true sweep -- the bolt does not have to be sitting on
        /// the thing).
        /// </summary>
        private static void RingSweep(Bolt b, DetPhysics det, Vec2 from)
        {
            Fix reach = (CancerTuning.RingReachThin + (CancerTuning.RingReachFull - CancerTuning.RingReachThin) * b.Power)
                * (Fix.One + (b.Boost - Fix.One) * (Fix)0.5); // a boosted bolt draws its rings a little further out
            Vec2 leg = b.Pos - from;
            Fix len = Vec2.Magnitude(leg);
            // A bolt that barely moved falls back to its heading, so there is no division by a
            // near-zero length.
            Vec2 dir = len > (Fix)0.001 ? leg / len : b.Dir;
            var cs = det.circles;
            for (int i = 0; i < cs.Length; i++)
            {
                if (!Candidate(cs.colliders[i].layer)) continue;
                RingTouch(b, from, dir, len, reach, cs.colliders[i].center, cs.colliders[i].radius, cs.physicsParents[i].fixTrans);
            }
            var bs = det.boxes;
            for (int i = 0; i < bs.Length; i++)
            {
                if (!Candidate(bs.colliders[i].layer)) continue;
                Box box = bs.colliders[i];
                // A box is treated as a circle of its larger half extent.
                RingTouch(b, from, dir, len, reach, box.center, Fix.Max(Vec2.Magnitude(box.right), Vec2.Magnitude(box.up)),
                    bs.physicsParents[i].fixTrans);
            }
        }

        private static void RingTouch(Bolt b, Vec2 from, Vec2 dir, Fix len, Fix reach, Vec2 c, Fix radius, FixTransform ft)
        {
            // Clamping to the segment finds the nearest point on the shaft between from and the
            // current position.
            Fix at = Fix.Clamp(Vec2.Dot(c - from, dir), Fix.Zero, len);
            Vec2 onShaft = from + dir * at;
            Fix touchDist = reach + radius;
            if (Vec2.SqrMagnitude(c - onShaft) > touchDist * touchDist) return;
            GameObject go = Usable(ft, b);
            // Frozen things are left out before Touched is updated, so they are tested again every
            // tick.
            if (go == null || FreezeBridge.IsFrozen(go)) return; // a frozen box keeps what it already is
            b.Touched.Add(go.GetInstanceID());
            bool wasMarked = go.GetComponent<RadioactiveMark>() != null;
            CancerItems.Touch(go, b.Owner); // blow whatever can be blown, infect whatever is safe to infect
            // Only something that gained its mark from this touch gets the infection visual.
            if (wasMarked || go.GetComponent<RadioactiveMark>() == null) return; // only a freshly marked thing shows it
            DebugRingHits++;
            // the infection flies from the shaft to the thing's centre
            BoltVisual.RingInfect((Vector2)onShaft, (Vector2)c);
        }

        // ------------------------ the wall ------------------------

        /// <summary>Moves along the path and draws the distance into travel.</summary>
        private static void Move(Bolt b, Fix d) { b.Pos += b.Dir * d; b.Travel += d; }

        /// <summary>
        /// Mirrors the heading about n with d - 2(d·n)n; n must be unit length.
        /// </summary>
        private static void Reflect(Bolt b, Vec2 n) => b.Dir = Vec2.NormalizedSafe(b.Dir - n * ((Fix)2 * Vec2.Dot(b.Dir, n)));

        /// <summary>One boost a LAYER: a thick block throws the beam further off than a thin cube, up to
        /// CancerTuning.IceMaxBoost. The boost widens the bolt's hit radius with it.</summary>
        private static void IceBoost(Bolt b, int layers, Vec2 n)
        {
            // Factor per bounce: 1 layer gives 1.5, 2 layers 1.8, 3 layers 2.0, up to 3.8 at 12
            // layers or more. It multiplies the boost already held.
            Fix per = layers <= 1 ? (Fix)1.5 : (Fix)1.8 + (Fix)0.2 * (Fix)(Mathf.Min(layers, 12) - 2);
            b.Boost = Fix.Min(b.Boost * per, CancerTuning.IceMaxBoost);
            // Scaling from BaseHitRadius keeps the radius from compounding. Base 0.3 with boost
            // 1.5 gives 0.45.
            b.HitRadius = b.BaseHitRadius * b.Boost;
            DebugBoosts++; DebugLastBoost = b.Boost;
            BoltVisual.IceBounce((Vector2)b.Pos, (Vector2)n, (Vector2)b.Dir, (float)b.Boost);
        }

        /// <summary>Counts the bounce and dies if they ran out. False = the bolt is spent.</summary>
        private static bool Bounced(Bolt b)
        {
            b.Bounces++; b.Corners.Add((Vector2)b.Pos);
            // Bounces is raised before the test, so MaxBounces 6 lets six bounces through and the
            // seventh kills. The corner is still recorded for the fatal bounce.
            if (b.Bounces > b.MaxBounces) { b.Dead = true; return false; } // the beam runs out of bounces
            CancerSounds.Bounce();
            // A split needs a full bolt, a generation under 3 and a family with fewer than 8 bolts
            // made so far. A starburst of 8 fills its family at birth, so its shots never split.
            // Parent and child both step up a generation, which limits any line to three splits.
            if (b.Full && b.Generation < CancerTuning.MaxGeneration && FamilyCount(b.Family) < CancerTuning.MaxFamily)
            {
                Vec2 inDir = b.Dir;
                // Rotating by the unit vector at -SplitAngle and +SplitAngle turns parent and
                // child symmetrically off the incoming heading, making a V.
                b.Dir = Vec2.NormalizedSafe(Vec2.ComplexMul(inDir, new Vec2(-CancerTuning.SplitAngle))); // twist continues
                Bolt child = new Bolt
                {
                    Id = nextId++, Family = b.Family, Generation = b.Generation + 1,
                    Pos = b.Pos, Dir = Vec2.NormalizedSafe(Vec2.ComplexMul(inDir, new Vec2(CancerTuning.SplitAngle))),
                    Owner = b.Owner, Bounces = b.Bounces, MaxBounces = b.MaxBounces, Travel = b.Travel,
                    Power = b.Power, Full = b.Full, Speed = b.Speed, HitRadius = b.HitRadius, BaseHitRadius = b.BaseHitRadius,
                    Boost = b.Boost, IgnoreHole = b.IgnoreHole, Special = b.Special // a starburst shot keeps its rules when it splits
                };
                foreach (int id in b.Touched) child.Touched.Add(id); // the split does not touch again what was already touched
                b.Generation++; child.Corners.Add((Vector2)b.Pos);
                familySize[b.Family] = FamilyCount(b.Family) + 1;
                spawned.Add(child); DebugSplits++;
                child.Visual = BoltVisual.Create(child, false);
                BoltVisual.Split((Vector2)b.Pos);
            }
            return true;
        }

        // ------------------------ what the beam meets ------------------------

        /// <summary>Piercing bolt: crosses the hit and keeps its heading; hurts players, marks what it crosses.</summary>
        private static bool Pierce(Bolt b, RaycastInformation hit, ref Fix dist)
        {
            PhysicsParent pp = hit.pp;
            FixTransform ft = pp.fixTrans;
            if (ft == null || ft.IsDestroyed) { Move(b, Fix.Min(dist, (Fix)0.1)); dist -= Fix.Min(dist, (Fix)0.1); return true; }
            GameObject go = ft.gameObject;
            // True only on the first crossing, so a player or platform is hit or infected once per
            // bolt.
            bool marked = b.Touched.Add(go.GetInstanceID());
            Fix clearDist = (Fix)0.35;
            if (hit.layer == GameLayers.Player || go.layer == GameLayers.Player)
            {
                IPlayerIdHolder h = ft.GetComponent<IPlayerIdHolder>() ?? ft.GetComponentInParent<IPlayerIdHolder>();
                int pid = h != null ? h.GetPlayerId() : -1;
                if (marked && pid >= 0 && pid != b.Owner)
                {
                    BounceBall ball = ft.GetComponent<BounceBall>();
                    PlayerCollision pc = ft.GetComponent<PlayerCollision>() ?? ft.GetComponentInParent<PlayerCollision>();
                    if (ball != null && ball.gameObject.activeInHierarchy)
                    { if (RockMitosis.Split(ball, pid, b.Owner, b.Dir)) DebugRockSplits++; }
                    else if (pc == null || !pc.IsInvulnerable) { DebugPlayerHits++; Radiation.Hit(pid, b.Owner, b.Pos); }
                    DebugPierceHits++; BoltVisual.PlayerHit((Vector2)b.Pos, (Vector2)b.Dir);
                }
                DPhysicsCircle body = go.GetComponent<DPhysicsCircle>();
                // The clear distance carries the bolt past the body's diameter plus 0.1, or 1.7
                // without a body, so the next raycast does not meet the same player.
                clearDist = (body != null ? body.radius * (Fix)2 : (Fix)1.6) + (Fix)0.1;
            }
            else
            {
                StickyRoundedRectangle platform = ft.GetComponent<StickyRoundedRectangle>();
                if (platform != null)
                {
                    if (marked)
                    {
                        DebugPierced++;
                        // A store mid-meltdown curdles; a sawed piece becomes a comet; any other platform is infected.
                        if (SpaceTrash.Is(platform))
                        {
                            DebugMeltdowns++; SpaceTrash.Meltdown(platform, b.Owner);
                        }
                        else if (platform.GetComponent<Boulder>() != null)
                        {
                            CometBoulders.Make(platform.GetComponent<Boulder>(), b.Owner);
                        }
                        else if (!SickEvents.IsChunk(go))
                        { DebugStains++; SickPlatforms.Infect(platform, hit.nearPos, b.Owner); }
                        BoltVisual.Absorb((Vector2)b.Pos, (Vector2)b.Dir);
                    }
                    DetPhysics det = DetPhysics.Get();
                    int index = det.roundedRects.ColliderIndex(pp.instanceId);
                    Fix nearDist = default, farDist = default;
                    if (index >= 0 && Raycast.RayCastRoundedRect(b.Pos, b.Dir, det.roundedRects.colliders[index], ref nearDist, ref farDist)
                        && farDist > Fix.Zero)
                        clearDist = farDist + (Fix)0.1;
                }
                else if (marked)
                {
                    DebugPierced++;
                    CancerItems.Touch(go, b.Owner);
                }
            }
            // At least 0.1 so it always moves on, but never past what is left of this tick's step.
            clearDist = Fix.Min(dist, Fix.Max((Fix)0.1, clearDist));
            Move(b, clearDist); dist -= clearDist;
            return true;
        }

        /// <summary>True = keep going along the bolt's heading; false = spent.</summary>
        private static bool Hit(Bolt b, RaycastInformation hit, ref Fix dist)
        {
            if (b.Pierce) return Pierce(b, hit, ref dist); // a piercing bolt goes straight through
            FixTransform ft = hit.pp.fixTrans;
            if (ft == null || ft.IsDestroyed) { Move(b, (Fix)0.05); return true; }

            if (hit.layer == GameLayers.Player || ft.gameObject.layer == GameLayers.Player)
            {
                IPlayerIdHolder h = ft.GetComponent<IPlayerIdHolder>() ?? ft.GetComponentInParent<IPlayerIdHolder>();
                int pid = h != null ? h.GetPlayerId() : -1;
                // The owner is passed only before the first bounce. The rest of this tick's step
                // is used up without further checks.
                if (pid == b.Owner && b.Bounces == 0) { Move(b, dist); dist = Fix.Zero; return true; } // own beam start passes (only unbounced)
                // Frozen bodies are ice: the beam bounces off them too -- boosted, like any ice.
                if (pid >= 0 && FreezeBridge.IsPlayerFrozen(pid))
                {
                    Vec2 n = Vec2.NormalizedSafe(b.Pos - ft.position);
                    if (n == Vec2.zero || Vec2.Dot(n, b.Dir) > Fix.Zero) n = -b.Dir;
                    Reflect(b, n);
                    b.Pos = hit.nearPos + n * (Fix)0.12;
                    DebugFrozenBounces++;
                    IceBoost(b, Mathf.Max(1, FreezeBridge.IceLayers(ft.gameObject)), n);
                    return Bounced(b);
                }
                BounceBall ball = ft.GetComponent<BounceBall>();
                if (pid >= 0 && ball != null && ball.gameObject.activeInHierarchy) // a Breaky is ROCK, not flesh
                {
                    b.Dead = true;
                    if (RockMitosis.Split(ball, pid, b.Owner, b.Dir)) DebugRockSplits++;
                    BoltVisual.Absorb((Vector2)b.Pos, (Vector2)b.Dir);
                    return false;
                }
                PlayerCollision pc = ft.GetComponent<PlayerCollision>() ?? ft.GetComponentInParent<PlayerCollision>();
                b.Dead = true;
                // A special bolt adds a fixed exposure instead of a full radiation hit.
                if (pid >= 0 && (pc == null || !pc.IsInvulnerable)) { DebugPlayerHits++; if (b.Special) Exposure.Add(pid, b.Owner, CancerTuning.SmallBoltExposure, Exposure.Source.Bolt); else Radiation.Hit(pid, b.Owner, b.Pos); BoltVisual.PlayerHit((Vector2)b.Pos, (Vector2)b.Dir); }
                else BoltVisual.Absorb((Vector2)b.Pos, (Vector2)b.Dir);
                return false;
            }

            GameObject go = ft.gameObject;
            StickyRoundedRectangle platform = hit.layer == GameLayers.Wall || go.layer == GameLayers.Wall
                ? ft.GetComponent<StickyRoundedRectangle>() : null;
            // Frozen objects: the beam bounces off ice, with an ice boost.
            int iceN = FreezeBridge.IceLayers(go);
            // An ice platform with no layers of its own counts as one layer.
            if (iceN == 0 && platform != null && FreezeBridge.IsIceMade(platform)) iceN = 1; // a platform made of ice
            if (iceN > 0)
            {
                IPhysicsCollider col = hit.pp.monobehaviourCollider;
                Vec2 n = col != null ? Vec2.NormalizedSafe(PhysTools.NormalAtPoint(col, hit.nearPos)) : -b.Dir;
                // The normal is turned to face against the heading so the reflection sends the
                // bolt back off the surface.
                if (Vec2.Dot(n, b.Dir) > Fix.Zero) n = -n;
                if (n == Vec2.zero) n = -b.Dir;
                Reflect(b, n);
                b.Pos = hit.nearPos + n * (Fix)0.08;
                DebugIceBounces++;
                IceBoost(b, iceN, n);
                return Bounced(b);
            }
            if (PassesThrough(b, go))
            {
                if (b.Touched.Add(go.GetInstanceID())) CancerItems.Touch(go, b.Owner); // touched once on the way through
                DPhysicsCircle body = go.GetComponent<DPhysicsCircle>();
                // Clears the body diameter plus 0.1, or 1.3 without a body, capped by what is left
                // of the step.
                Fix clear = Fix.Min(dist, (body != null ? body.radius * (Fix)2 : (Fix)1.2) + (Fix)0.1);
                Move(b, clear); dist -= clear;
                return true;
            }
            // Order matters: event chunks, then boulders, then stores in meltdown, and only then a
            // plain infection.
            if (platform != null && SickEvents.IsChunk(go)) // a SICK event's own platform: nothing of its rubble burns
            { b.Dead = true; BoltVisual.Absorb((Vector2)b.Pos, (Vector2)b.Dir); return false; }
            if (platform != null && platform.GetComponent<Boulder>() != null) // sawed pieces turn into comets
            { b.Dead = true; CometBoulders.Make(platform.GetComponent<Boulder>(), b.Owner); BoltVisual.Absorb((Vector2)b.Pos, (Vector2)b.Dir); return false; }
            if (platform != null)
            {
                if (SpaceTrash.Is(platform)) // a store mid-meltdown: it just curdles
                { b.Dead = true; DebugMeltdowns++; SpaceTrash.Meltdown(platform, b.Owner); BoltVisual.Absorb((Vector2)b.Pos, (Vector2)b.Dir); return false; }
                b.Dead = true; DebugAbsorbed++; DebugStains++;
                SickPlatforms.Infect(platform, hit.nearPos, b.Owner);
                BoltVisual.Absorb((Vector2)b.Pos, (Vector2)b.Dir);
                return false;
            }
            b.Dead = true; DebugAbsorbed++; BoltVisual.Absorb((Vector2)b.Pos, (Vector2)b.Dir);
            return false;
        }

        /// <summary>What the beam passes through: what it already touched, marked things, wires, lightning, spikes and rocket engines.</summary>
        private static bool PassesThrough(Bolt b, GameObject go)
        {
            return b.Touched.Contains(go.GetInstanceID())
                || go.GetComponent<RadioactiveMark>() != null          // already radioactive
                || go.GetComponent<SimpleSparkNode>() != null           // glow wire
                || go.GetComponent<StretchableLightning>() != null      // lightning
                || go.GetComponent<SpikeAttack>() != null || go.GetComponentInParent<SpikeAttack>() != null
                || go.GetComponent<RocketEngine>() != null || go.GetComponentInParent<RocketEngine>() != null;
        }

        public static void ResetAll()
        {
            foreach (Bolt x in bolts) x.Visual?.Finish();
            // nextId and nextFamily carry on past a reset, so ids stay unique. The debug counters
            // are kept too.
            bolts.Clear(); spawned.Clear(); familySize.Clear();
        }

        internal static Fix DebugLastBoost = Fix.One;
    }
}
