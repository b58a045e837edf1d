using System.Collections.Generic;
using BoplFixedMath;
using MiraVia.Abilities.SelfStab;
using MiraVia.Core;
using UnityEngine;

namespace MiraVia.Abilities.CancerBeam;

/// <summary>
/// The bolt set, in deterministic fixed-point. Walls, platforms and players come
/// from <see cref="DetPhysics"/> raycasts, other things from its circle and box
/// lists. Bolts made while ticking wait in a pending list.
/// </summary>
internal static class CancerBolts
{
    internal sealed class Bolt
    {
        public int Id, Family, Generation;
        public Vec2 Pos, Dir;
        public int Owner;
        public int Bounces, MaxBounces;
        public Fix Travel;
        public Fix Power, Speed, HitRadius, BaseHitRadius;
        public Fix Boost = Fix.One;
        public bool Full;
        public bool Dead;
        public FixTransform IgnoreHole;
        public bool Special;
        public readonly HashSet<int> Touched = new();
        public readonly List<Vector2> Corners = new();
        public BoltVisual Visual;
    }

    private static readonly List<Bolt> bolts = new();
    private static readonly List<Bolt> spawned = new();
    private static readonly Dictionary<int, int> familySize = new();
    private static int nextId;
    private static int nextFamily;

    internal static int DebugFired, DebugWaterBounces, DebugIceBounces, DebugFrozenBounces;
    internal static int DebugAbsorbed, DebugPlayerHits, DebugSplits, DebugSwallowed, DebugCollisions,
                        DebugStains, DebugMeltdowns, DebugStarbursts, DebugBoosts, DebugRockSplits;
    internal static Fix DebugLastBoost = Fix.One;
    internal static int Count => bolts.Count;
    internal static Bolt DebugNewest => bolts.Count > 0 ? bolts[^1] : null;
    internal static int FamilyCount(int family)
        => familySize.TryGetValue(family, out int n) ? n : 0;

    private static int mask = -1, playerMask = -1, item = -1, projectile = -1, smoke = -1, lethal = -1, explosion = -1, affector = -1, nonLethal = -1;
    private static void InitLayers()
    {
        // The mask keeps -1 as an "uninitialised" marker. Layers are looked up once and cached.
        if (mask != -1) return;
        GameLayers.Init();
        mask = 0;
        foreach (string name in new[] { "wall", "LethalTerrain", "NonLethalTerrain" })
        { int l = LayerMask.NameToLayer(name); if (l >= 0) mask |= 1 << l; }
        playerMask = 1 << LayerMask.NameToLayer("Player");
        item = LayerMask.NameToLayer("item");
        projectile = LayerMask.NameToLayer("Projectile");
        smoke = LayerMask.NameToLayer("Smoke");
        lethal = LayerMask.NameToLayer("LethalTerrain");
        explosion = LayerMask.NameToLayer("Explosion");
        nonLethal = LayerMask.NameToLayer("NonLethalTerrain");
        affector = LayerMask.NameToLayer("RigidBodyAffector");
    }

    public static void Fire(Vec2 origin, Vec2 dir, int owner)
        => Fire(origin, dir, owner, Fix.One);

    public static Bolt Fire(Vec2 origin, Vec2 dir, int owner, Fix power, int family = -1,
        bool muzzle = true)
    {
        InitLayers();
        power = Fix.Clamp01(power);
        dir = Vec2.NormalizedSafe(dir);
        // A zero direction falls back to the right so the bolt always moves.
        if (dir == Vec2.zero) dir = Vec2.right;
        if (HasWater && origin.y < Constants.WATER_HEIGHT)
        {
            // A bolt fired underwater starts just above the waterline and never heads down into
            // it.
            origin = new Vec2(origin.x, Constants.WATER_HEIGHT + (Fix)0.05);
            if (dir.y < Fix.Zero) dir = new Vec2(dir.x, -dir.y);
        }

        bool full = power >= Fix.One;
        var b = new Bolt
        {
            Id = nextId++,
            Family = family >= 0 ? family : nextFamily++,
            Pos = origin,
            Dir = dir,
            Owner = owner,
            Power = power,
            Full = full,
            Speed = CancerTuning.ThinSpeed + (CancerTuning.FullSpeed - CancerTuning.ThinSpeed) * power,
            HitRadius = full ? CancerTuning.HitRadius : CancerTuning.ThinHitRadius + (CancerTuning.HitRadius - CancerTuning.ThinHitRadius) * power * (Fix)0.6,
            MaxBounces = full ? 6 : 3
        };
        // The base radius is kept so ice boosts scale from it.
        b.BaseHitRadius = b.HitRadius;
        // Family size feeds the split cap in Bounced.
        familySize[b.Family] = FamilyCount(b.Family) + 1;
        b.Corners.Add((Vector2)origin);
        // TickBolts walks the list by index, so a bolt fired mid-tick is parked in the pending
        // list instead. It does not move until the next step.
        if (ticking) spawned.Add(b); else bolts.Add(b);
        DebugFired++;
        b.Visual = BoltVisual.Create(b, muzzle);
        if (muzzle) CancerSounds.Fire((float)power);
        return b;
    }

    public static int NewFamily() => nextFamily++;

    public static void Starburst(Vec2 at, int count, int owner, Fix startAngle,
        FixTransform ignoreHole = null)
    {
        int family = NewFamily();
        // Evenly spaced bolts, so a count of 8 gives a step of 45°.
        Fix step = Fix.PiTimes2 / (Fix)count;
        for (int i = 0; i < count; i++)
        {
            var d = new Vec2(startAngle + step * (Fix)i);
            // Starburst bolts start 0.6 out from the center and play no muzzle effect.
            var b = Fire(at + d * (Fix)0.6, d, owner,
                CancerTuning.SpecialBoltPower, family, false);
            b.IgnoreHole = ignoreHole;
            b.Special = true;
        }
        DebugStarbursts++;
        CancerSounds.SmallFire();
    }

    private static bool HasWater => Constants.leveltype != LevelType.Space;

    private static bool ticking;

    /// <summary>Advance every bolt one physics step. All positions, directions and
    /// casts are fixed-point, so every client computes the same hits.</summary>
    public static void Tick(Fix dt)
    {
        // While time is stopped nothing advances, and bolts fired meanwhile go straight into the
        // main list because ticking is false.
        if (bolts.Count == 0 || GameTime.IsTimeStopped()) return;
        InitLayers();
        ticking = true;
        try { TickBolts(dt); }
        finally { ticking = false; }
        // Pending bolts join only after the pass, so new bolts and split halves start moving on
        // the following step.
        if (spawned.Count > 0) { bolts.AddRange(spawned); spawned.Clear(); }
    }

    private static void TickBolts(Fix dt)
    {
        for (int bi = 0; bi < bolts.Count; bi++)
        {
            var b = bolts[bi];
            if (b.Dead) continue;
            var from = b.Pos;
            Advance(b, b.Speed * dt, dt);
            RingSweep(b, DetPhysics.Get(), from);
        }
        // Two ordinary bolts of different families meeting detonate together.
        for (int bi = 0; bi < bolts.Count; bi++)
        {
            var a = bolts[bi];
            if (a.Dead) continue;
            for (int bj = bi + 1; bj < bolts.Count; bj++)
            {
                var c = bolts[bj];
                // Starburst bolts never collide, so a collision's own burst cannot chain.
                if (c.Dead || c.Family == a.Family || a.Special || c.Special) continue;
                if (Vec2.SqrMagnitude(a.Pos - c.Pos) > CancerTuning.CollideRadius * CancerTuning.CollideRadius) continue;
                a.Dead = c.Dead = true;
                Vec2 mid = (a.Pos + c.Pos) * (Fix)0.5;
                DebugCollisions++;
                CancerItems.Explode(mid, CancerTuning.CollideScale, a.Owner);
                RadZones.Cloud(mid, CancerTuning.CollideCloudRadius,
                    CancerTuning.CollideCloudLife, a.Owner);
                // The burst angle is random, but it comes from CancerRandom inside the
                // deterministic tick.
                Starburst(mid, 8, a.Owner, CancerRandom.Range(Fix.Zero, Fix.PiTimes2));
                RadioactiveLook.Burst((Vector2)mid, (float)CancerTuning.CollideCloudRadius,
                    RadioactiveLook.Style.Collide);
                // a is spent, so it stops pairing and each bolt detonates at most once.
                break;
            }
        }
        // Dead bolts are removed backwards so indices stay valid.
        for (int i = bolts.Count - 1; i >= 0; i--)
            if (bolts[i].Dead)
            {
                bolts[i].Visual?.Finish();
                bolts.RemoveAt(i);
            }
    }

    private static void Advance(Bolt b, Fix dist, Fix dt)
    {
        var det = DetPhysics.Get();
        Bend(b, det, dt);
        if (b.Dead) return;
        // At most six segments per step. Each wall, water, ice or thing contact ends one segment,
        // and any distance left after the sixth is dropped.
        for (int guard = 0; guard < 6 && dist > Fix.Zero && !b.Dead; guard++)
        {
            // Distance along the ray to the waterline. For example, 2 units above it with Dir.y =
            // -0.5 gives 4. It only applies when moving downward.
            Fix toWater = HasWater && b.Dir.y < Fix.Zero
                ? (b.Pos.y - Constants.WATER_HEIGHT) / -b.Dir.y
                : Fix.MaxValue;
            // A bolt already below the waterline reflects at once instead of at a negative
            // distance.
            if (toWater < Fix.Zero) toWater = Fix.Zero;
            var g = det.RaycastToClosest(b.Pos, b.Dir, dist, mask);
            // Players are cast with the bolt's thickness; the nearer hit wins.
            var p = det.RaycastToClosestTriple(b.Pos, b.Dir, dist, playerMask, b.HitRadius);
            // Terrain and players are cast separately. The player hit replaces the terrain hit
            // only when it is strictly nearer or there was no terrain hit.
            if ((bool)p && (!(bool)g || p.nearDist < g.nearDist)) g = p;
            Fix wallDist = (bool)g && g.nearDist <= dist ? g.nearDist : Fix.MaxValue;
            Fix limit = Fix.Min(dist, Fix.Min(wallDist, toWater));

            // Non-terrain things come from the snapshot's shapes, by slab distance.
            Fix thingDist; Vec2 shapeCenter; Fix shapeRadius;
            var thing = FirstThing(b, det, limit, out thingDist, out shapeCenter, out shapeRadius);
            // Ice cubes win ties with things and are only taken within this segment's limit.
            if (MiraVia.Abilities.SelfStab.FreezeBridge.FindIceCube(
                b.Pos, b.Dir, limit, out Fix iceDist, out Vec2 iceNormal, out int iceLayers) &&
                iceDist <= limit && (thing == null || iceDist <= thingDist))
            {
                Move(b, iceDist);
                dist -= iceDist;
                // If the normal is missing or faces along the flight, the bolt is sent straight
                // back.
                if (iceNormal == Vec2.zero || Vec2.Dot(iceNormal, b.Dir) > Fix.Zero) iceNormal = -b.Dir;
                Reflect(b, iceNormal);
                // This pushes the bolt off the cube so the next cast in this loop does not meet
                // the same face at distance zero.
                b.Pos += iceNormal * (Fix)0.12;
                DebugFrozenBounces++;
                IceBoost(b, iceLayers, iceNormal);
                if (!Bounced(b)) return;
                continue;
            }

            if (thing != null)
            {
                Move(b, thingDist);
                dist -= thingDist;
                // The thing is marked before Touch so neither the cast nor the ring sweep picks it
                // again.
                b.Touched.Add(thing.GetInstanceID());
                if (CancerItems.Touch(thing, b.Owner) == CancerItems.Result.Bounce)
                {
                    // Bounce off the shape, pushed out past its radius.
                    Vec2 face = Vec2.NormalizedSafe(b.Pos - shapeCenter);
                    if (face == Vec2.zero || Vec2.Dot(face, b.Dir) > Fix.Zero) face = -b.Dir;
                    Reflect(b, face);
                    // The bolt is placed 0.15 past the shape's radius, outside the widened test,
                    // so it cannot hit it again at once.
                    b.Pos = shapeCenter + face * (shapeRadius + (Fix)0.15);
                    DebugFrozenBounces++;
                    IceBoost(b, Mathf.Max(1, MiraVia.Abilities.SelfStab.FreezeBridge.IceLayers(thing)), face);
                    if (!Bounced(b)) return;
                }
            }
            else if (toWater <= dist && toWater <= wallDist)
            {
                Move(b, toWater);
                dist -= toWater;
                // The bolt sits 0.02 above the waterline so the next toWater is positive, and only
                // the vertical direction flips.
                b.Pos = new Vec2(b.Pos.x, Constants.WATER_HEIGHT + (Fix)0.02);
                b.Dir = new Vec2(b.Dir.x, -b.Dir.y);
                DebugWaterBounces++;
                BoltVisual.WaterBounce((Vector2)b.Pos);
                if (!Bounced(b)) return;
            }
            else if (wallDist <= dist)
            {
                Move(b, wallDist);
                dist -= wallDist;
                // Hit may move the bolt on and cut dist when it passes through. It returns false
                // once the bolt is spent.
                if (!Hit(b, g, ref dist)) return;
            }
            else
            {
                Move(b, dist);
                break;
            }
        }
        // Bolts die past MaxTravel, or 30 below the waterline, beyond |x| 400, or above y 300.
        if (b.Travel > CancerTuning.MaxTravel || b.Pos.y < Constants.WATER_HEIGHT - (Fix)30 ||
            Fix.Abs(b.Pos.x) > (Fix)400 || b.Pos.y > (Fix)300)
            b.Dead = true;
    }

    /// <summary>Black holes pull the bolt towards them and swallow it up close;
    /// white holes are set off by a bolt that comes near.</summary>
    private static void Bend(Bolt b, DetPhysics det, Fix dt)
    {
        var all = det.circles;
        for (int i = 0; i < all.Length; i++)
        {
            if (all.colliders[i].layer != affector) continue;
            FixTransform ft = all.physicsParents[i].fixTrans;
            if (ft == null || ft.IsDestroyed || !ft.gameObject.activeInHierarchy) continue;
            if (ft == b.IgnoreHole) continue;
            BlackHole hole = ft.GetComponent<BlackHole>();
            if (hole == null) continue;
            Vec2 center = all.colliders[i].center;
            // Holes smaller than 0.3 are treated as 0.3, so tiny holes still have a catch zone.
            Fix r = Fix.Max(all.colliders[i].radius, (Fix)0.3);
            Vec2 toHole = center - b.Pos;
            Fix d2 = Vec2.SqrMagnitude(toHole);
            // The pull range is 20 radii because 400 = 20². With r = 1, anything farther than 20
            // is ignored.
            if (d2 > r * r * (Fix)400) continue;   // nothing in range

            if (WhiteHoles.IsWhite(hole))
            {
                // Square factor 2.6 means about 1.61 radii. Inside that, the bolt is spent and
                // sets off the white hole.
                if (d2 < r * r * (Fix)2.6)
                {
                    b.Dead = true;
                    WhiteHoles.Awaken(center, b.Owner, ft);
                    return;
                }
                continue;   // a white hole doesn't pull
            }

            // Square factor 0.64 means 0.8 radii. Inside that, the black hole swallows the bolt.
            if (d2 < r * r * (Fix)0.64)
            {
                b.Dead = true;
                DebugSwallowed++;
                // The swallowed bolt's owner gets the hole's zone and supernova.
                if (!RadZones.IsFollowing(ft))
                    RadZones.Follow(RadZones.Kind.BlackHole, ft, Fix.Zero, Fix.Zero,
                        b.Owner, hole.dCircle, CancerTuning.BlackHoleZoneScale);
                Supernovas.Start(hole, b.Owner);
                RadioactiveLook.Burst((Vector2)center, (float)r * 2f,
                    RadioactiveLook.Style.Swallow);
                return;
            }
            // The pull falls off as r / d². d² is floored at 1, so within one unit of the center
            // the turn stays bounded.
            Fix pull = CancerTuning.BlackHolePull * r / Fix.Max(d2, Fix.One) * dt;
            // Only the direction bends. Speed is unchanged, and several holes bend it in list
            // order.
            b.Dir = Vec2.NormalizedSafe(b.Dir + Vec2.NormalizedSafe(toHole) * pull);
        }
    }

    /// <summary>Nearest non-terrain thing along the bolt within <c>limit</c>, with the
    /// shapes widened by half the bolt's hit radius. Circles are tested exactly,
    /// boxes by their slabs (<see cref="Slab"/>).</summary>
    private static UnityEngine.GameObject FirstThing(Bolt b, DetPhysics det, Fix limit, out Fix bestDist, out Vec2 bestCenter, out Fix bestRadius)
    {
        UnityEngine.GameObject best = null;
        bestDist = Fix.MaxValue; bestCenter = Vec2.zero; bestRadius = Fix.Zero;
        // Things are widened by half the hit radius, so they are caught a little before the bolt's
        // edge reaches them.
        Fix r = b.HitRadius * (Fix)0.5;    // half the hit radius
        var cs = det.circles;
        for (int i = 0; i < cs.Length; i++)
        {
            if (!Candidate(cs.colliders[i].layer)) continue;
            Vec2 c = cs.colliders[i].center;
            Fix rad = cs.colliders[i].radius + r;
            Fix t = Vec2.Dot(c - b.Pos, b.Dir);
            // Cheap reject along the ray before the perpendicular test.
            if (t < -rad || t > limit + rad) continue;
            Fix perp = Vec2.SqrMagnitude(c - (b.Pos + b.Dir * t));
            if (perp > rad * rad) continue;
            // Entry distance is t minus the half-chord. It is clamped to 0 when the bolt starts
            // inside the circle.
            Fix d = Fix.Max(Fix.Zero, t - Fix.Sqrt(Fix.Max(Fix.Zero, rad * rad - perp)));
            if (d > limit || d >= bestDist) continue;
            UnityEngine.GameObject ct = Usable(cs.physicsParents[i].fixTrans, b);
            if (ct == null) continue;
            best = ct; bestDist = d; bestCenter = c; bestRadius = cs.colliders[i].radius;
        }
        var bx = det.boxes;
        for (int i = 0; i < bx.Length; i++)
        {
            if (!Candidate(bx.colliders[i].layer)) continue;
            var box = bx.colliders[i];
            // The lengths of right and up act as the half extents in the slab test. A zero-sized
            // box is skipped.
            Fix sx = Vec2.Magnitude(box.right), sy = Vec2.Magnitude(box.up);
            if (sx <= Fix.Zero || sy <= Fix.Zero) continue;
            Vec2 ax = box.right / sx, ay = box.up / sy;
            sx += r; sy += r;
            Vec2 o = b.Pos - box.center;
            Fix ox = Vec2.Dot(o, ax), oy = Vec2.Dot(o, ay);
            Fix dx = Vec2.Dot(b.Dir, ax), dy = Vec2.Dot(b.Dir, ay);
            Fix t0 = Fix.Zero, t1 = limit;
            // t0 is the entry distance, and it stays 0 when the bolt starts inside the box.
            if (!Slab(ox, dx, sx, ref t0, ref t1) || !Slab(oy, dy, sy, ref t0, ref t1) || t0 >= bestDist) continue;
            UnityEngine.GameObject ct = Usable(bx.physicsParents[i].fixTrans, b);
            if (ct == null) continue;
            // The bounce uses the smaller widened half extent as the box's radius.
            best = ct; bestDist = t0; bestCenter = box.center; bestRadius = Fix.Min(sx, sy);
        }
        return best;
    }

    private static bool Slab(Fix o, Fix d, Fix e, ref Fix t0, ref Fix t1)
    {
        // When the ray runs parallel to the slab, the result depends only on whether the origin
        // lies between its faces.
        if (Fix.Abs(d) < (Fix)0.0001) return Fix.Abs(o) <= e;
        Fix a = (-e - o) / d, c = (e - o) / d;
        // With negative d the two crossings swap, so a is always the near one.
        if (a > c) { Fix s = a; a = c; c = s; }
        t0 = Fix.Max(t0, a); t1 = Fix.Min(t1, c);
        return t0 <= t1;
    }

    /// <summary>Layers of the non-terrain things a bolt can touch.</summary>
    private static bool Candidate(int layer)
    {
        return layer == item || layer == projectile || layer == smoke ||
               layer == lethal || layer == explosion || layer == nonLethal;
    }

    private static UnityEngine.GameObject Usable(FixTransform ft, Bolt b)
    {
        if (ft == null || ft.IsDestroyed || !ft.gameObject.activeInHierarchy) return null;
        UnityEngine.GameObject go = ft.gameObject;
        if (b.Touched.Contains(go.GetInstanceID())) return null;
        if (go.GetComponent<Grenade>() != null || go.GetComponent<Mine>() != null ||
            go.GetComponent<Missile>() != null || go.GetComponent<FlammableSmoke>() != null ||
            go.GetComponent<SimpleSparkNode>() != null || go.GetComponent<StretchableLightning>() != null ||
            go.GetComponent<Arrow>() != null || go.GetComponent<RocketEngine>() != null ||
            FreezeBridge.IsFrozen(go))
            return go;
        return null;
    }

    /// <summary>Touches every usable thing within the ring's reach of the segment
    /// the bolt covered this step. The ring grows with power and ice boost.</summary>
    private static void RingSweep(Bolt b, DetPhysics det, Vec2 from)
    {
        // Reach runs from thin to full with power. Boost adds half its excess, so Boost 2 gives
        // 1.5 times the reach.
        Fix reach = (CancerTuning.RingReachThin +
            (CancerTuning.RingReachFull - CancerTuning.RingReachThin) * b.Power) *
            (Fix.One + (b.Boost - Fix.One) * (Fix)0.5);
        Vec2 seg = b.Pos - from;
        Fix len = Vec2.Magnitude(seg);
        // A step that barely moved falls back to the bolt's heading so the division stays sane.
        Vec2 dir = len > (Fix)0.001 ? seg / len : b.Dir;
        var cs = det.circles;
        for (int i = 0; i < cs.Length; i++)
            if (Candidate(cs.colliders[i].layer))
                RingTouch(b, from, dir, len, reach,
                    cs.colliders[i].center, cs.colliders[i].radius, cs.physicsParents[i].fixTrans);
        var bx = det.boxes;
        for (int i = 0; i < bx.Length; i++)
        {
            if (!Candidate(bx.colliders[i].layer)) continue;
            var box = bx.colliders[i];
            RingTouch(b, from, dir, len, reach, box.center,
                Fix.Max(Vec2.Magnitude(box.right), Vec2.Magnitude(box.up)), bx.physicsParents[i].fixTrans);
        }
    }

    /// <summary>One candidate against this step's sweep: if it is in reach and not
    /// frozen, the bolt touches it, and a newly marked thing shows a ring hit.</summary>
    private static void RingTouch(Bolt b, Vec2 from, Vec2 dir, Fix len, Fix reach,
        Vec2 c, Fix radius, FixTransform ft)
    {
        // Closest point on this step's segment, clamped to its ends.
        Fix t = Fix.Clamp(Vec2.Dot(c - from, dir), Fix.Zero, len);
        Vec2 p = from + dir * t;
        Fix give = reach + radius;
        if (Vec2.SqrMagnitude(c - p) > give * give) return;
        UnityEngine.GameObject go = Usable(ft, b);
        // Frozen things are bounced by the ray path, never infected by the ring.
        if (go == null || FreezeBridge.IsFrozen(go)) return;
        b.Touched.Add(go.GetInstanceID());
        // A thing that was already marked is touched again but not counted.
        bool repel = go.GetComponent<RadioactiveMark>() != null;
        CancerItems.Touch(go, b.Owner);
        if (repel || go.GetComponent<RadioactiveMark>() == null) return;
        DebugRingHits++;
        BoltVisual.RingInfect((Vector2)p, (Vector2)c);
    }

    internal static int DebugRingHits;

    private static void Move(Bolt b, Fix d) { b.Pos += b.Dir * d; b.Travel += d; }
    private static void Reflect(Bolt b, Vec2 n)
    { b.Dir = Vec2.NormalizedSafe(b.Dir - n * ((Fix)2 * Vec2.Dot(b.Dir, n))); }

    /// <summary>Ice boosts the bolt: more layers give a bigger factor, capped at
    /// the maximum boost, and the hit radius grows with it.</summary>
    private static void IceBoost(Bolt b, int layers, Vec2 n)
    {
        // One layer gives 1.5, two give 1.8, and each further layer adds 0.2, up to 3.8 at twelve
        // or more. Factors multiply across bounces up to IceMaxBoost.
        Fix factor = layers <= 1 ? (Fix)1.5 : (Fix)1.8 + (Fix)0.2 * (Fix)(Mathf.Min(layers, 12) - 2);
        b.Boost = Fix.Min(b.Boost * factor, CancerTuning.IceMaxBoost);
        // Radius is recomputed from the base, so it scales with total boost instead of
        // compounding.
        b.HitRadius = b.BaseHitRadius * b.Boost;
        DebugBoosts++;
        DebugLastBoost = b.Boost;
        BoltVisual.IceBounce((Vector2)b.Pos, (Vector2)n, (Vector2)b.Dir, (float)b.Boost);
    }

    private static bool Bounced(Bolt b)
    {
        b.Bounces++;
        b.Corners.Add((Vector2)b.Pos);
        // A bounce past MaxBounces kills the bolt. A full bolt survives six bounces and dies on
        // the seventh.
        if (b.Bounces > b.MaxBounces) { b.Dead = true; return false; }
        CancerSounds.Bounce();
        // Splitting stops after three generations or once the family holds eight bolts. Dead bolts
        // still count toward the eight.
        if (b.Full && b.Generation < 3 && FamilyCount(b.Family) < 8)
        {
            // A full bolt splits in two, turned either way by the split angle.
            Vec2 d = b.Dir;
            // The parent turns one way and the child turns the other, by the same angle.
            b.Dir = Vec2.NormalizedSafe(Vec2.ComplexMul(d, new Vec2(-CancerTuning.SplitAngle)));
            var s = new Bolt
            {
                Id = nextId++, Family = b.Family, Generation = b.Generation + 1,
                Pos = b.Pos, Dir = Vec2.NormalizedSafe(Vec2.ComplexMul(d, new Vec2(CancerTuning.SplitAngle))),
                Owner = b.Owner, Bounces = b.Bounces, MaxBounces = b.MaxBounces,
                Travel = b.Travel, Power = b.Power, Full = true, Speed = b.Speed,
                HitRadius = b.HitRadius, BaseHitRadius = b.BaseHitRadius, Boost = b.Boost,
                IgnoreHole = b.IgnoreHole, Special = b.Special
            };
            // The child inherits the touched set so it skips what the parent already hit.
            foreach (int id in b.Touched) s.Touched.Add(id);
            // Both halves move up a generation, which keeps the split depth limit shared.
            b.Generation++;
            s.Corners.Add((Vector2)b.Pos);
            familySize[b.Family] = FamilyCount(b.Family) + 1;
            spawned.Add(s);
            DebugSplits++;
            s.Visual = BoltVisual.Create(s, false);
            BoltVisual.Split((Vector2)b.Pos);
        }
        return true;
    }

    /// <summary>Terrain or a player was struck. The owner's bolt passes through its
    /// owner before its first bounce. Returns false once the bolt is spent.</summary>
    private static bool Hit(Bolt b, RaycastInformation hit, ref Fix dist)
    {
        FixTransform ft = hit.pp.fixTrans;
        // For a destroyed hit, a small nudge lets the next cast look past it.
        if (ft == null || ft.IsDestroyed) { Move(b, (Fix)0.05); return true; }

        if (hit.layer == GameLayers.Player || ft.gameObject.layer == GameLayers.Player)
        {
            var idh = ft.GetComponent<IPlayerIdHolder>() ?? ft.GetComponentInParent<IPlayerIdHolder>();
            int victim = idh != null ? idh.GetPlayerId() : -1;
            // Owners are shielded only until the first bounce. A bounced bolt hits its owner like
            // anyone else.
            if (victim == b.Owner && b.Bounces == 0)
            {
                // The whole remaining distance is spent, ending this step's travel.
                Move(b, dist); dist = Fix.Zero; return true;   // pass through unscathed
            }
            if (victim >= 0 && FreezeBridge.IsPlayerFrozen(victim))
            {
                Vec2 pn = Vec2.NormalizedSafe(b.Pos - ft.position);
                if (pn == Vec2.zero || Vec2.Dot(pn, b.Dir) > Fix.Zero) pn = -b.Dir;
                Reflect(b, pn);
                b.Pos = hit.nearPos + pn * (Fix)0.12;
                DebugFrozenBounces++;
                IceBoost(b, Mathf.Max(1, MiraVia.Abilities.SelfStab.FreezeBridge.IceLayers(ft.gameObject)), pn);
                return Bounced(b);
            }
            // A player's bounce ball is split instead of being hurt.
            var ball = ft.GetComponent<BounceBall>();
            if (victim >= 0 && ball != null && ball.gameObject.activeInHierarchy)
            {
                b.Dead = true;
                if (RockMitosis.Split(ball, victim, b.Owner, b.Dir)) DebugRockSplits++;
                BoltVisual.Absorb((Vector2)b.Pos, (Vector2)b.Dir);
                return false;
            }
            var pc = ft.GetComponent<PlayerCollision>() ?? ft.GetComponentInParent<PlayerCollision>();
            b.Dead = true;
            if (victim >= 0 && (pc == null || !pc.IsInvulnerable))
            {
                DebugPlayerHits++;
                // Starburst bolts add a small exposure; ordinary bolts irradiate.
                if (b.Special)
                    Exposure.Add(victim, b.Owner, CancerTuning.SmallBoltExposure,
                        Exposure.Source.Bolt);
                else Radiation.Hit(victim, b.Owner, b.Pos);
                BoltVisual.PlayerHit((Vector2)b.Pos, (Vector2)b.Dir);
            }
            else BoltVisual.Absorb((Vector2)b.Pos, (Vector2)b.Dir);
            return false;
        }

        var go = ft.gameObject;
        var sbox = (hit.layer == GameLayers.Wall || go.layer == GameLayers.Wall) ? ft.GetComponent<StickyRoundedRectangle>() : null;
        int ice = FreezeBridge.IceLayers(go);
        if (ice == 0 && sbox != null && FreezeBridge.IsIceMade(sbox)) ice = 1;
        if (ice > 0)
        {
            var wcollider = hit.pp.monobehaviourCollider;
            Vec2 normal = wcollider != null
                ? Vec2.NormalizedSafe(PhysTools.NormalAtPoint(wcollider, hit.nearPos))
                : -b.Dir;
            // The normal is made to face the bolt, whichever side the collider reported.
            if (Vec2.Dot(normal, b.Dir) > Fix.Zero) normal = -normal;
            if (normal == Vec2.zero) normal = -b.Dir;
            Reflect(b, normal);
            b.Pos = hit.nearPos + normal * (Fix)0.08;
            DebugIceBounces++;
            IceBoost(b, ice, normal);
            return Bounced(b);
        }
        if (PassesThrough(b, go))
        {
            if (b.Touched.Add(go.GetInstanceID())) CancerItems.Touch(go, b.Owner);
            var circle = go.GetComponent<DPhysicsCircle>();
            // The skip is the circle's diameter plus 0.1, or 1.3 for non-circles, capped at what
            // remains of this step.
            Fix skip = Fix.Min(dist, (circle != null ? circle.radius * (Fix)2 : (Fix)1.2) + (Fix)0.1);
            Move(b, skip);
            dist -= skip;
            return true;
        }
        if (sbox != null && SickEvents.IsChunk(go))
        {
            // A fallen chunk just absorbs the bolt.
            b.Dead = true;
            BoltVisual.Absorb((Vector2)b.Pos, (Vector2)b.Dir);
            return false;
        }
        if (sbox != null && sbox.GetComponent<Boulder>() != null)
        {
            b.Dead = true;
            CometBoulders.Make(sbox.GetComponent<Boulder>(), b.Owner);
            BoltVisual.Absorb((Vector2)b.Pos, (Vector2)b.Dir);
            return false;
        }
        if (sbox != null)
        {
            if (MiraVia.Shared.SpaceTrash.Is(sbox))
            {
                b.Dead = true;
                DebugMeltdowns++;
                MiraVia.Shared.SpaceTrash.Meltdown(sbox, b.Owner);
                BoltVisual.Absorb((Vector2)b.Pos, (Vector2)b.Dir);
                return false;
            }
            b.Dead = true;
            DebugAbsorbed++;
            DebugStains++;
            SickPlatforms.Infect(sbox, hit.nearPos, b.Owner);
            BoltVisual.Absorb((Vector2)b.Pos, (Vector2)b.Dir);
            return false;
        }
        b.Dead = true;
        DebugAbsorbed++;
        BoltVisual.Absorb((Vector2)b.Pos, (Vector2)b.Dir);
        return false;
    }

    /// <summary>Already-touched things and marked things are passed through.</summary>
    private static bool PassesThrough(Bolt b, UnityEngine.GameObject go)
    {
        if (b.Touched.Contains(go.GetInstanceID()) || go.GetComponent<RadioactiveMark>() != null) return true;
        // Sparks, lightning, spikes and rockets are passed through as well.
        return go.GetComponent<SimpleSparkNode>() != null ||
               go.GetComponent<StretchableLightning>() != null ||
               go.GetComponent<SpikeAttack>() != null ||
               go.GetComponentInParent<SpikeAttack>() != null ||
               go.GetComponent<RocketEngine>() != null ||
               go.GetComponentInParent<RocketEngine>() != null;
    }

    public static void ResetAll()
    {
        // Pending bolts are cleared without Finish, because only main-list visuals are finished
        // here.
        foreach (var b in bolts) b.Visual?.Finish();
        bolts.Clear();
        spawned.Clear();
        familySize.Clear();
    }
}
