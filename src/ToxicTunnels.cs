using HarmonyLib;
using MiraVia.Abilities.FreezeRay;
using BoplFixedMath;
using System.Collections.Generic;
using UnityEngine;

namespace MiraVia.Abilities.CancerBeam
{
    /// <summary>Cancer pierce tunnels: a hole drilled through a <see cref="StickyRoundedRectangle"/>
    /// platform, stored in the platform's OWN local frame so it tracks the body exactly (rotation,
    /// scale, movement). Enforcement is a Harmony patch on the game's own
    /// <c>PhysTools.CollisionTest</c> for boxes and circles against rounded rects: a projectile or item
    /// whose centre is inside a hole resolves no contact with the wall.</summary>
    internal static class ToxicTunnels
    {
        /// <summary>
        /// Reads the game's private instance-id → collider index map so a platform's compiled
        /// collider can be found each frame.
        /// </summary>
        private static readonly AccessTools.FieldRef<PhysicsBodyList<RoundedRect>, Dictionary<int, int>> rrIndexRef =
            AccessTools.FieldRefAccess<PhysicsBodyList<RoundedRect>, Dictionary<int, int>>("instanceIdToColliderIndex");

        private static readonly Fix Step = (Fix)0.15;       // thickness probe step
        private static readonly Fix Margin = (Fix)0.6;      // overlap with the real surfaces so no gap
        /// <summary>
        /// 400 steps × 0.15 m = 60 m of probe before Thickness gives up.
        /// </summary>
        private const int MaxSteps = 400;                   // 60 m platform diagonal at 0.15 m steps
        /// <summary>
        /// Order matters: ThroughHoleAt returns the first match, so an older overlapping tunnel
        /// wins.
        /// </summary>
        private static readonly List<Tunnel> tunnels = new List<Tunnel>(); // oldest first, opening order

        internal static bool AnyThrough;
        internal static int DebugCarves;
        internal static int DebugPasses;
        internal static int DebugHeals;
        internal static int DebugDrilled;

        public static int Count { get { return tunnels.Count; } }

        internal static Tunnel DebugNewest
        {
            get { return tunnels.Count > 0 ? tunnels[tunnels.Count - 1] : null; }
        }

        /// <summary>Platform frame: the collider box's centre and unit right axis, falling back to the
        /// platform body's own position and rotation when the collider is not found or its axis is
        /// degenerate.</summary>
        private static void Frame(StickyRoundedRectangle p, out Vec2 center, out Vec2 rot)
        {
            DetPhysics det = DetPhysics.Get();
            int ci;
            // The fallback below dereferences p.rr, so callers must pass a platform whose rr is
            // set.
            if (det != null && p.rr != null && !p.rr.IsDestroyed &&
                rrIndexRef(det.roundedRects).TryGetValue(p.rr.GetPhysicsParent().instanceId, out ci))
            {
                Box box = det.roundedRects.colliders[ci].box;
                rot = Vec2.NormalizedSafe(box.right);
                // A zero right axis would make every local transform collapse, so that box is not
                // used.
                if (Vec2.SqrMagnitude(rot) > Fix.Zero)
                {
                    center = box.center;
                    return;
                }
            }
            center = p.rr.position;
            rot = new Vec2(p.rr.rotation);
        }

        private static Vec2 Conj(Vec2 v) { return new Vec2(v.x, -v.y); }
        private static Vec2 ToLocal(StickyRoundedRectangle p, Vec2 world)
        {
            Frame(p, out Vec2 c, out Vec2 rot);
            // Scale is clamped to 0.01 so a zero-scale platform never divides by zero; conjugating
            // a unit rotation undoes it.
            return Vec2.ComplexMul(world - c, Conj(rot)) / Fix.Max(p.rr.Scale, (Fix)0.01);
        }
        private static Vec2 ToLocalDir(StickyRoundedRectangle p, Vec2 dir)
        {
            Frame(p, out _, out Vec2 rot);
            // Directions ignore scale and centre: only the rotation is removed, so a unit
            // direction stays unit.
            return Vec2.ComplexMul(dir, Conj(rot));
        }
        internal static Vec2 ToWorld(StickyRoundedRectangle p, Vec2 local)
        {
            Frame(p, out Vec2 c, out Vec2 rot);
            // Inverse of ToLocal: scale first, then rotate, then offset, so a platform that grows
            // also grows its holes.
            return c + Vec2.ComplexMul(local * p.rr.Scale, rot);
        }
        internal static Vec2 ToWorldDir(StickyRoundedRectangle p, Vec2 local)
        {
            Frame(p, out _, out Vec2 rot);
            return Vec2.ComplexMul(local, rot);
        }

        /// <summary>Current world shape of a platform: centre, the two NORMALIZED compiled half-extent
        /// axes (<c>shapeBox.right/up</c>), full extents, and the compiled radius — exactly what the
        /// game's own <c>RoundedRect.OverlapPoint</c> uses, so the ring matches the real collider.</summary>
        internal static bool Shape(StickyRoundedRectangle platform, out Vector2 center,
            out Vector2 right, out Vector2 up, out float ex, out float ey, out float radius)
        {
            center = right = up = Vector2.zero;
            ex = ey = radius = 0f;
            DetPhysics det = DetPhysics.Get();
            if (det == null || platform == null || platform.IsDestroyed || platform.rr == null || platform.rr.IsDestroyed)
                return false;
            if (!rrIndexRef(det.roundedRects).TryGetValue(platform.rr.GetPhysicsParent().instanceId, out int ci))
                return false;
            RoundedRect col = det.roundedRects.colliders[ci];
            center = (Vector2)col.box.center;
            Vector2 r = (Vector2)col.box.right, u = (Vector2)col.box.up;
            ex = r.magnitude; ey = u.magnitude;
            // A zero-length axis falls back to the world axis so callers never divide by zero.
            right = ex > 1e-5f ? r / ex : Vector2.right;
            up = ey > 1e-5f ? u / ey : Vector2.up;
            radius = (float)col.radius;
            return true;
        }

        /// <summary>Entry → exit distance through the platform along a world direction: first find the
        /// rounded rect within a few steps around entry, then step on until the point is outside it. A
        /// repeat hit on the same platform measures the same thickness. One step when entry is not near
        /// the surface, 3 when the platform's collider is unknown.</summary>
        internal static Fix Thickness(DetPhysics det, StickyRoundedRectangle platform, Vec2 entry, Vec2 dir)
        {
            if (!rrIndexRef(det.roundedRects).TryGetValue(platform.rr.GetPhysicsParent().instanceId, out int ci))
                return (Fix)3;
            RoundedRect col = det.roundedRects.colliders[ci];
            // Starts three steps before entry so a contact point slightly outside the surface
            // still finds it.
            Fix t = -(Step * (Fix)3);
            int guard = 0;
            // Probe sits at most ten steps (−0.45 to +1.05) around entry looking for solid.
            while (guard < 10 && !col.OverlapPoint(entry + dir * t)) { t += Step; guard++; }
            if (guard >= 10) return Step; // entry is not on the surface: behave like a pin-hole
            while (guard < MaxSteps)
            {
                // Returns at least one Step, so a hole always has some length.
                if (!col.OverlapPoint(entry + dir * t)) return Fix.Max(Step, t);
                t += Step;
                guard++;
            }
            // Reaching MaxSteps returns the probed distance, about 60 m, which the MaxThickness
            // check of 14 rejects for arrows.
            return t;
        }

        /// <summary>Squared distance from point to segment — the corridor test in
        /// <see cref="ThroughHoleAt"/>.</summary>
        private static Fix SqrDistToSegment(Vec2 p, Vec2 a, Vec2 b)
        {
            Vec2 ab = b - a;
            Fix len2 = Vec2.SqrMagnitude(ab);
            // A zero-length segment clamps t to 0, testing distance to point a.
            Fix t = len2 > Fix.Zero ? Fix.Clamp01(Vec2.Dot(p - a, ab) / len2) : Fix.Zero;
            return Vec2.SqrMagnitude(p - (a + ab * t));
        }

        /// <summary>First live tunnel (on <paramref name="platform"/>, or on any platform when null, and
        /// through the <paramref name="wall"/> collider when given) whose corridor passes within its
        /// radius of <paramref name="p"/>. Null when none.</summary>
        internal static Tunnel ThroughHoleAt(StickyRoundedRectangle platform, Vec2 p, RoundedRect? wall = null)
        {
            // Cheap gate so the collision patches skip the scan when no live tunnel exists.
            if (!AnyThrough) return null;
            for (int i = 0; i < tunnels.Count; i++)
            {
                Tunnel t = tunnels[i];
                if (!t.Alive) continue;
                if (platform != null && t.Platform != platform) continue;
                if (wall.HasValue) { Frame(t.Platform, out Vec2 c, out _); if (c != wall.Value.box.center) continue; }
                // A drill that has not advanced yet opens no passage.
                if (t.Drilled <= Fix.Zero) continue;
                Vec2 d = t.Dir;
                // The corridor begins Margin before the entry so bodies meet the hole before the
                // real surface.
                Vec2 start = t.Entry - d * Margin;
                // Finished holes extend past the exit by Margin; a hole still drilling ends at its front.
                Vec2 end = t.Exit + d * (t.Drilling ? Fix.Zero : Margin);
                Fix radius = t.Radius;
                if (SqrDistToSegment(p, start, end) <= radius * radius) return t;
            }
            return null;
        }

        public static Tunnel Carve(StickyRoundedRectangle platform, Vec2 entryWorld, Vec2 dirWorld, Fix radius)
        {
            DetPhysics det = DetPhysics.Get();
            // A zero direction stays zero after NormalizedSafe, giving a degenerate corridor of
            // length zero.
            dirWorld = Vec2.NormalizedSafe(dirWorld);
            Tunnel t = new Tunnel
            {
                Platform = platform,
                LocalEntry = ToLocal(platform, entryWorld),
                LocalDir = ToLocalDir(platform, dirWorld),
                LocalRadius = radius / Fix.Max(platform.rr.Scale, (Fix)0.01)
            };
            // Stored unscaled so Thickness re-applies the current scale as the platform changes
            // size.
            t.LocalThickness = Thickness(det, platform, entryWorld, dirWorld) / Fix.Max(platform.rr.Scale, (Fix)0.01);
            // Carve opens the whole hole at once; no arrow is attached, so it never drills.
            t.LocalDrilled = t.LocalThickness;
            tunnels.Add(t);
            AnyThrough = true;
            DebugCarves++;
            t.Map = ToxicHoleMap.For(platform);
            t.Map?.Add(t);

            ToxicHolePassVisuals.Ensure();
            MeltFx.Carve((Vector2)entryWorld, (Vector2)(entryWorld + dirWorld * t.Thickness),
                (Vector2)dirWorld, (float)radius);
            return t;
        }

        public static Tunnel StartDrill(StickyRoundedRectangle platform, Vec2 entryWorld, Vec2 dirWorld,
            Fix radius, BoplBody arrow, RadioactiveMark mark, Fix speed)
        {
            DetPhysics det = DetPhysics.Get();
            dirWorld = Vec2.NormalizedSafe(dirWorld);
            Tunnel t = new Tunnel
            {
                Platform = platform,
                LocalEntry = ToLocal(platform, entryWorld),
                LocalDir = ToLocalDir(platform, dirWorld),
                LocalRadius = radius / Fix.Max(platform.rr.Scale, (Fix)0.01),
                Arrow = arrow,
                Mark = mark,
                ArrowSpeed = speed,
                DrillSpeed = Fix.Clamp(CancerTuning.PierceDrillSpeed * speed / CancerTuning.PierceDrillRefSpeed,
                    CancerTuning.PierceDrillMin, CancerTuning.PierceDrillMax)
            };
            t.LocalThickness = Thickness(det, platform, entryWorld, dirWorld) / Fix.Max(platform.rr.Scale, (Fix)0.01);
            t.ArrowReach = PiercingArrows.Reach(arrow);
            // The arrow's physics colliders are disabled while it drills and restored on release.
            foreach (IPhysicsCollider col in arrow.GetComponentsInChildren<IPhysicsCollider>())
            {
                MonoBehaviour mb = col as MonoBehaviour;
                // Only colliders that were enabled are recorded, so release does not turn on ones
                // that were already off.
                if (mb != null && mb.enabled) { mb.enabled = false; t.ArrowColliders.Add(mb); }
            }
            tunnels.Add(t);
            AnyThrough = true;
            DebugCarves++;
            t.Map = ToxicHoleMap.For(platform);
            t.Map?.Add(t);

            ToxicHolePassVisuals.Ensure();
            AcidDrillFx.Ensure();
            return t;
        }

        public static bool IsDrilling(BoplBody arrow)
        {
            foreach (Tunnel t in tunnels) if (t.Arrow == arrow) return true;
            return false;
        }

        /// <summary>Every tunnel, ordered oldest → newest (opening order). Read-only view — iterate,
        /// don't mutate.</summary>
        internal static IReadOnlyList<Tunnel> All { get { return tunnels; } }

        private static void Drill(Tunnel t, Fix dt)
        {
            BoplBody a = t.Arrow;
            // A lost arrow or dead platform ends the drill without passing through.
            if (a == null || a.IsDestroyed || !a.gameObject.activeInHierarchy || !t.Alive)
            {
                ReleaseArrow(t, false); return;
            }
            Fix s = Fix.Max(t.Platform.rr.Scale, (Fix)0.01);
            // Speed is in world metres; dividing by scale keeps the local progress right on a
            // scaled platform.
            t.LocalDrilled = Fix.Min(t.LocalThickness, t.LocalDrilled + t.DrillSpeed * dt / s);
            t.Map?.Touch(t);
            Vec2 d = t.Dir;
            // The arrow rides 0.35 behind the drilled front, never behind the entry.
            a.position = t.Entry + d * Fix.Max(Fix.Zero, t.Drilled - (Fix)0.35);
            a.velocity = Vec2.zero;
            // Held each frame so game physics does not move it while drilling.
            a.Hold(2, null, true);
            if (t.LocalDrilled >= t.LocalThickness)
            {
                // Pop out at the exit, flying on.
                a.position = t.Entry + d * (t.Thickness + (Fix)0.4 + t.ArrowReach);
                // Release comes before setting velocity; the colliders are restored first, then
                // the arrow flies on.
                ReleaseArrow(t, true);
                // Exit speed is 75% of the arrow's speed but at least 18.
                a.velocity = d * Fix.Max((Fix)18, t.ArrowSpeed * (Fix)0.75);
                DebugDrilled++;
            }
        }

        private static void ReleaseArrow(Tunnel t, bool through)
        {
            foreach (MonoBehaviour mb in t.ArrowColliders)
                if (mb != null) mb.enabled = true;
            // Only a full pass-through advances the mark's generation; aborted drills leave it
            // unchanged.
            if (through && t.Mark != null) t.Mark.Generation++;
            t.ArrowColliders.Clear();
            t.Arrow = null;
            t.Mark = null;
        }

        /// <summary>Drills and ages every tunnel unless time is stopped, then removes tunnels whose
        /// platform is gone or whose age reached <c>PierceHoleLife</c>.</summary>
        public static void Tick(Fix dt)
        {
            if (tunnels.Count == 0) return;
            bool stopped = GameTime.IsTimeStopped();
            // Walks backwards so RemoveAt keeps earlier indices valid.
            for (int i = tunnels.Count - 1; i >= 0; i--)
            {
                Tunnel t = tunnels[i];
                if (t.Drilling && !stopped) Drill(t, dt);
                // While time is stopped, tunnels neither drill nor age.
                if (!stopped) t.Age += dt;
                if (!t.Alive || t.Age >= CancerTuning.PierceHoleLife)
                { if (t.Alive) DebugHeals++; ReleaseArrow(t, false); t.Map?.Remove(t); tunnels.RemoveAt(i); }
            }
            bool any = false;
            foreach (Tunnel t in tunnels) if (t.Alive) { any = true; break; }
            AnyThrough = any;
        }

        public static void ResetAll()
        {
            foreach (Tunnel t in tunnels) { ReleaseArrow(t, false); t.Map?.Remove(t); }
            tunnels.Clear();
            AnyThrough = false;
            PiercingArrows.ResetAll();
        }

        internal sealed class Tunnel
        {
            public StickyRoundedRectangle Platform;
            public Vec2 LocalEntry, LocalDir;       // platform-local; dir unit in local frame
            public Fix LocalThickness, LocalDrilled, LocalRadius;
            public Fix Age;
            public ToxicHoleMap Map;            // back-pointer for incremental map maintenance
            public BoplBody Arrow;              // non-null while drilling
            public RadioactiveMark Mark;        // the flight to advance on pass-through
            public Fix ArrowSpeed, DrillSpeed, ArrowReach;
            public bool Drilling { get { return Arrow != null; } }
            public Fix Radius => LocalRadius * Platform.rr.Scale;
            public Fix Thickness => LocalThickness * Platform.rr.Scale;
            public Fix Drilled => LocalDrilled * Platform.rr.Scale;
            public bool Alive => Platform != null && !Platform.IsDestroyed &&
                Platform.gameObject.activeInHierarchy && Platform.rr != null && !Platform.rr.IsDestroyed;
            public Vec2 Entry => ToxicTunnels.ToWorld(Platform, LocalEntry);
            public Vec2 Dir => ToxicTunnels.ToWorldDir(Platform, LocalDir);
            public Vec2 Exit => Entry + Dir * Drilled;
            public List<MonoBehaviour> ArrowColliders = new List<MonoBehaviour>();
        }
    }

    /// <summary>Fired but not yet landed Cancer arrows, so their flight can begin drilling where
    /// they meet a platform. Entries drop out when they are gone, have landed, lost their body or
    /// reached generation 4.</summary>
    internal static class PiercingArrows
    {
        public static void Add(RadioactiveMark m)
        {
            if (m != null && !arrows.Contains(m)) arrows.Add(m);
        }

        public static void Tick(Fix dt)
        {
            if (arrows.Count == 0) return;
            // Layer mask is resolved lazily once, the first time an arrow is tracked.
            if (wallMask == -1) wallMask = 1 << LayerMask.NameToLayer("wall");
            DetPhysics det = DetPhysics.Get();
            for (int i = arrows.Count - 1; i >= 0; i--)
            {
                RadioactiveMark m = arrows[i];
                if (m == null || !m.gameObject.activeInHierarchy) { arrows.RemoveAt(i); continue; }
                Arrow arrow = m.GetComponent<Arrow>();
                BoplBody body = m.GetComponent<BoplBody>();
                // Generation 4 is the limit; each pass-through raises it by one.
                if (arrow == null || body == null || landedRef(arrow) || m.Generation >= 4) { arrows.RemoveAt(i); continue; }
                // A drilling arrow drops any queued collision drill so it is not started twice.
                if (ToxicTunnels.IsDrilling(body)) { m.DrillPending = false; continue; }
                if (m.DrillPending)
                {
                    m.DrillPending = false;
                    if (m.DrillPlatform != null && !m.DrillPlatform.IsDestroyed && m.DrillPlatform.gameObject.activeInHierarchy)
                    {
                        ToxicTunnels.StartDrill(m.DrillPlatform, m.DrillEntry, m.DrillDir,
                            HoleRadius(body), body, m, m.DrillSpeed);
                        DebugCollideDrills++;
                        continue;
                    }
                }

                Vec2 v = body.velocity;
                Fix speed = Vec2.Magnitude(v);
                // Below 3 m/s no look-ahead raycast is made.
                if (speed < (Fix)3) continue;
                Vec2 dir = v / speed;
                Vec2 pos = body.position;
                // Already passing through an existing hole: nothing left to drill.
                if (ToxicTunnels.ThroughHoleAt(null, pos) != null) continue;
                RaycastInformation hit = det.RaycastToClosest(pos, dir,
                    speed * dt * (Fix)3 + (Fix)1 + Reach(body), wallMask);
                if (!hit || hit.pp.fixTrans == null || hit.pp.fixTrans.IsDestroyed) continue;
                StickyRoundedRectangle platform = hit.pp.fixTrans.GetComponent<StickyRoundedRectangle>();
                if (platform == null) continue;
                // The 0.2 step inward tests the hole just inside the hit surface rather than its
                // edge.
                if (ToxicTunnels.ThroughHoleAt(platform, hit.nearPos + dir * (Fix)0.2) != null) continue;
                // A platform thicker than MaxThickness stays a wall.
                if (ToxicTunnels.Thickness(det, platform, hit.nearPos, dir) > MaxThickness) continue;
                ToxicTunnels.StartDrill(platform, hit.nearPos, dir, HoleRadius(body), body, m, speed);
            }
        }

        private static Fix HoleRadius(BoplBody body)
        {
            return CancerTuning.PierceHoleRadius *
                Fix.Max(Fix.One, body.Scale / CancerTuning.PierceArrowScale);
        }

        /// <summary>The arrow's circle collider radius times its scale, so an upsized arrow exits
        /// further past the far surface. Returns 0 for an arrow without a circle collider.</summary>
        internal static Fix Reach(BoplBody arrow)
        {
            DPhysicsCircle circle = arrow != null ? arrow.GetComponent<DPhysicsCircle>() : null;
            if (circle == null || circle.IsDestroyed) return Fix.Zero;
            return circle.radius * circle.Scale;
        }

        /// <summary>Collision-time trigger: when a tracked Cancer arrow hits a wall platform, queue a
        /// drill from the collision's contact point along the arrow's flight direction; the next
        /// <see cref="Tick"/> starts it. Returns true when the hit is taken over for drilling.</summary>
        public static bool TryDrillOnCollide(Arrow arrow, CollisionInformation collision)
        {
            RadioactiveMark m = arrow.GetComponent<RadioactiveMark>();
            if (m == null || m.What != RadioactiveMark.Kind.Arrow || m.Generation >= 4 || !arrows.Contains(m))
                return false;
            if (wallMask == -1) wallMask = 1 << LayerMask.NameToLayer("wall");
            if ((wallMask & (1 << collision.layer)) == 0) return false;   // only walls drill
            BoplBody body = arrow.GetComponent<BoplBody>();
            FixTransform ft = collision.colliderPP.fixTrans;
            StickyRoundedRectangle platform = ft != null && !ft.IsDestroyed
                ? ft.GetComponent<StickyRoundedRectangle>() : null;
            if (body == null || body.IsDestroyed || platform == null) return false;
            // Returns true so the second hit is also suppressed, without overwriting the queued
            // entry.
            if (m.DrillPending) return true;   // already queued (multi-collider double hit)
            Vec2 v = body.velocity;
            Fix speed = Vec2.Magnitude(v);
            // A near-still arrow uses its facing instead of its tiny velocity.
            Vec2 dir = speed > (Fix)0.5 ? v / speed : Vec2.NormalizedSafe(body.up);
            if (dir == Vec2.zero) return false;
            Vec2 contact = collision.contactPoint;
            // Already passing through an existing hole.
            if (ToxicTunnels.ThroughHoleAt(platform, contact + dir * (Fix)0.2) != null) return false;
            if (ToxicTunnels.Thickness(DetPhysics.Get(), platform, contact, dir) > MaxThickness) return false;
            // Defer, don't drill mid-collision: Tick starts the queued drill.
            m.DrillPending = true;
            m.DrillPlatform = platform;
            m.DrillEntry = contact;
            m.DrillDir = dir;
            // At least 3, matching the minimum speed Tick uses for ray-found drills.
            m.DrillSpeed = Fix.Max(speed, (Fix)3);
            return true;
        }

        public static void ResetAll() { arrows.Clear(); }

        private static readonly AccessTools.FieldRef<Arrow, bool> landedRef =
            AccessTools.FieldRefAccess<Arrow, bool>("hasLanded");
        private static readonly List<RadioactiveMark> arrows = new List<RadioactiveMark>();
        private static int wallMask = -1;
        private static readonly Fix MaxThickness = (Fix)14; // thickest platform an arrow drills through
        internal static int DebugCollideDrills;
    }

    /// <summary>A projectile or item box whose centre is inside a tunnel makes no contact with the
    /// wall it runs through.</summary>
    [HarmonyPatch(typeof(PhysTools), "CollisionTest",
        new[] { typeof(Box), typeof(RoundedRect), typeof(CollisionManifold) },
        new[] { ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Ref })]
    internal static class Patch_Collision_BoxToxicHole
    {
        private static int item;
        private static int wall;
        private static int projectile = -2;

        /// <summary>True for a projectile or item body against a wall.</summary>
        internal static bool IsProjectileOrItemOnWall(int body, int other)
        {
            // -2 marks the layers as not yet looked up, since NameToLayer returns -1 for a missing
            // name.
            if (projectile == -2)
            {
                projectile = LayerMask.NameToLayer("Projectile");
                item = LayerMask.NameToLayer("item");
                wall = LayerMask.NameToLayer("wall");
            }
            return other == wall && (body == projectile || body == item);
        }

        private static void Postfix(Box b1, RoundedRect r2, ref bool __result)
        {
            // Runs only on a real contact, so the hole test costs nothing when the boxes did not
            // touch.
            if (!__result || !ToxicTunnels.AnyThrough || !IsProjectileOrItemOnWall(b1.layer, r2.layer)) return;
            // Only the box centre is tested, so a box larger than the hole passes once its centre
            // is inside.
            if (ToxicTunnels.ThroughHoleAt(null, b1.center, r2) != null)
            {
                // Clearing the result makes the game treat this pair as not touching.
                __result = false;
                ToxicTunnels.DebugPasses++;
            }
        }
    }

    /// <summary>The circle counterpart of <see cref="Patch_Collision_BoxToxicHole"/>.</summary>
    [HarmonyPatch(typeof(PhysTools), "CollisionTest",
        new[] { typeof(Circle), typeof(RoundedRect), typeof(CollisionManifold) },
        new[] { ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Ref })]
    internal static class Patch_Collision_CircleToxicHole
    {
        private static void Postfix(Circle c, RoundedRect rb, ref bool __result)
        {
            if (!__result || !ToxicTunnels.AnyThrough || !Patch_Collision_BoxToxicHole.IsProjectileOrItemOnWall(c.layer, rb.layer)) return;
            // Only the circle's centre is tested, so a circle wider than the hole still passes
            // once its centre is inside.
            if (ToxicTunnels.ThroughHoleAt(null, c.center, rb) != null)
            {
                __result = false;
                ToxicTunnels.DebugPasses++;
            }
        }
    }
}
