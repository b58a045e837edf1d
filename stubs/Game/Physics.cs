// Stand-in for the game's own assembly: the deterministic physics. FixTransform holds an object's
// pose; colliders (circle, box, rounded rect) are compiled each step into DetPhysics' lists of
// world-space shapes, with real ray casts, point checks and collision tests against them; BoplBody
// integrates velocity, gravity and forces and is pushed out of the platforms it meets.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BoplFixedMath;
using UnityEngine;

public struct Circle
{
    public Vec2 center;
    public Fix radius;
    public int layer;
}

/// <summary>An oriented box: right and up are the half-extent vectors along its axes.</summary>
public struct Box
{
    public Vec2 center, right, up;
    public int layer;
}

/// <summary>A box grown by a corner radius.</summary>
public struct RoundedRect
{
    public Box box;
    public Fix radius;
    public int layer;

    public bool OverlapPoint(Vec2 p) => Vec2.SqrMagnitude(p - Geo.ClosestOnBox(box, p)) <= radius * radius;
}

public struct PhysicsParent
{
    public FixTransform fixTrans;
    public int instanceId;
    public IPhysicsCollider monobehaviourCollider;
}

public struct RaycastInformation
{
    public Fix nearDist;
    public Vec2 nearPos;
    public PhysicsParent pp;
    public int layer;

    public static implicit operator bool(RaycastInformation r) => r.pp.fixTrans != null;
}

/// <summary>What a collision callback is told about the other collider.</summary>
public struct CollisionInformation
{
    public int layer;
    public PhysicsParent colliderPP;
    public Vec2 contactPoint;
}

/// <summary>A contact: the normal points from the other shape out to the first, depth is the overlap.</summary>
public struct CollisionManifold
{
    public Vec2 normal, point;
    public Fix depth;
}

/// <summary>The compiled colliders of one shape, with the parents they belong to.</summary>
public class PhysicsBodyList<T>
{
    public T[] colliders = new T[0];
    public PhysicsParent[] physicsParents = new PhysicsParent[0];
    public int Length;
    private readonly Dictionary<int, int> instanceIdToColliderIndex = new Dictionary<int, int>();

    public int ColliderIndex(int instanceId) => instanceIdToColliderIndex.TryGetValue(instanceId, out int i) ? i : -1;

    internal void Set(List<(T shape, PhysicsParent parent)> items)
    {
        Length = items.Count;
        colliders = new T[Length];
        physicsParents = new PhysicsParent[Length];
        instanceIdToColliderIndex.Clear();
        for (int i = 0; i < Length; i++)
        {
            colliders[i] = items[i].shape;
            physicsParents[i] = items[i].parent;
            instanceIdToColliderIndex[items[i].parent.instanceId] = i;
        }
    }
}

public interface IPhysicsCollider
{
    Fix Scale { get; set; }
}

/// <summary>A collider component: it takes part in the lists while enabled on an active object.</summary>
public abstract class DPhysicsCollider : SimBehaviour, IPhysicsCollider
{
    public Fix Scale { get; set; } = Fix.One;
    internal FixTransform Ft => GetComponent<FixTransform>();
    internal bool Live => !IsDestroyed && isActiveAndEnabled;

    public PhysicsParent GetPhysicsParent()
        => new PhysicsParent { fixTrans = Ft, instanceId = GetInstanceID(), monobehaviourCollider = this };
}

public class DPhysicsCircle : DPhysicsCollider
{
    /// <summary>Unscaled: the world radius is radius * Scale.</summary>
    public Fix radius = Fix.Half;

    internal Circle Compile() => new Circle { center = Ft.position, radius = radius * Scale, layer = gameObject.layer };
}

public class DPhysicsBox : DPhysicsCollider
{
    public Vec2 extents = new Vec2(Fix.Half, Fix.Half);

    /// <summary>The half extents, unscaled.</summary>
    public Vec2 CalcExtents() => extents;

    internal Box Compile() => new Box
    {
        center = Ft.position + Vec2.ComplexMul(Ft.right, Ft.offset),
        right = Ft.right * extents.x * Scale, up = Ft.up * extents.y * Scale, layer = gameObject.layer
    };
}

/// <summary>A platform's collider: an inner box of half extents grown by a corner radius, both unscaled.</summary>
public class DPhysicsRoundedRect : DPhysicsCollider
{
    private Vec2 extents = new Vec2(Fix.One, Fix.Half);
    public Fix radius = Fix.Half;

    public Vec2 CalcExtents() => extents;
    public void SetExtents(Vec2 halfExtents) => extents = halfExtents;
    public void ManualInit() { }

    public Vec2 position { get => Ft.position; set => Ft.position = value; }
    public Fix rotation { get => Ft.rotation; set => Ft.rotation = value; }
    public Vec2 right => Ft.right;
    public Vec2 up => Ft.up;

    private BoplBody Body => GetComponent<BoplBody>();
    public Vec2 velocity { get => Body.velocity; set => Body.velocity = value; }
    public Fix angularVelocity { get => Body.angularVelocity; set => Body.angularVelocity = value; }
    public Fix inverseMass { get => Body.inverseMass; set => Body.inverseMass = value; }
    public Fix inverseMomentOfInertia { get => Body.inverseMomentOfInertia; set => Body.inverseMomentOfInertia = value; }
    public void SetGravityScale(Fix g) => Body.gravityScale = g;

    internal RoundedRect Compile() => new RoundedRect
    {
        box = new Box { center = Ft.position, right = Ft.right * extents.x * Scale, up = Ft.up * extents.y * Scale, layer = gameObject.layer },
        radius = radius * Scale, layer = gameObject.layer
    };
}

/// <summary>An object's pose in the fixed-point world; the engine transform follows it.</summary>
public class FixTransform : SimBehaviour
{
    private Vec2 pos;
    private Fix rot;
    private Fix scale = Fix.One;
    public Vec2 offset;

    public Vec2 position { get => pos; set { pos = value; Sync(); } }
    /// <summary>In radians.</summary>
    public Fix rotation { get => rot; set { rot = value; Sync(); } }
    public Fix Scale { get => scale; set { scale = value; Sync(); } }
    public Vec2 right => new Vec2(rot);
    public Vec2 up => new Vec2(-Fix.Sin(rot), Fix.Cos(rot));

    private void Sync()
    {
        transform.position = new Vector3((float)pos.x, (float)pos.y, transform.position.z);
        transform.rotation = Quaternion.Euler(0f, 0f, (float)rot * Mathf.Rad2Deg);
        transform.localScale = new Vector3((float)scale, (float)scale, 1f);
    }

    public static T InstantiateFixed<T>(T prefab, Vec2 position) where T : Component => InstantiateFixed(prefab, position, Fix.Zero);

    /// <summary>A live copy of a prefab, placed in the world before it wakes.</summary>
    public static T InstantiateFixed<T>(T prefab, Vec2 position, Fix rotation) where T : Component
    {
        GameObject go = Object.Instantiate(prefab.gameObject);
        go.name = prefab.gameObject.name;
        FixTransform ft = go.GetComponent<FixTransform>();
        ft.position = position;
        ft.rotation = rotation;
        go.SetActive(true);
        return go.GetComponent<T>();
    }
}

public class BoplBody : SimBehaviour
{
    public Vec2 velocity;
    public Fix angularVelocity;
    public Fix gravityScale = Fix.One;
    public Fix inverseMass = Fix.One;
    public Fix inverseMomentOfInertia = Fix.One;
    /// <summary>How much of the speed into a surface comes back out of it.</summary>
    public Fix bounciness = (Fix)0.3;
    public Vec2 StartVelocity;
    public bool HasBeenInitialized;
    /// <summary>A body that the game does not move: a platform's home pull or a stuck arrow moves it.</summary>
    public bool isKinematic;
    public MonoBehaviour magnetGunHolder;
    private int heldFor;
    private Vec2 force;
    private Fix torque;

    public FixTransform GetFixTransform() => GetComponent<FixTransform>();
    public Vec2 position { get => GetFixTransform().position; set => GetFixTransform().position = value; }
    public Fix rotation { get => GetFixTransform().rotation; set => GetFixTransform().rotation = value; }

    /// <summary>The body's heading; setting it turns the body.</summary>
    public Vec2 up
    {
        get => GetFixTransform().up;
        set => rotation = Fix.Atan2(value.y, value.x) - Fix.Pi / (Fix)2;
    }

    public Fix Scale
    {
        get => GetFixTransform().Scale;
        set
        {
            GetFixTransform().Scale = value;
            foreach (IPhysicsCollider c in GetComponentsInChildren<IPhysicsCollider>(true)) c.Scale = value;
        }
    }

    /// <summary>Holds the body where it is for a number of steps.</summary>
    public void Hold(int frames, MonoBehaviour holder, bool stopMotion)
    {
        heldFor = Mathf.Max(heldFor, frames);
        magnetGunHolder = holder;
        if (stopMotion) { velocity = Vec2.zero; angularVelocity = Fix.Zero; }
    }

    public bool IsBeingHeld() => heldFor > 0;

    public void AddForce(Vec2 f) => force += f;

    public void AddForceAtPosition(Vec2 f, Vec2 worldPoint)
    {
        force += f;
        Vec2 r = worldPoint - position;
        torque += r.x * f.y - r.y * f.x;
    }

    /// <summary>One physics step of this body: forces, gravity, motion.</summary>
    internal void Integrate(Fix dt)
    {
        if (!HasBeenInitialized) { HasBeenInitialized = true; if (StartVelocity != Vec2.zero) velocity = StartVelocity; }
        if (heldFor > 0) { heldFor--; if (heldFor == 0) magnetGunHolder = null; force = Vec2.zero; torque = Fix.Zero; return; }
        velocity += force * inverseMass * dt;
        angularVelocity += torque * inverseMomentOfInertia * dt;
        force = Vec2.zero; torque = Fix.Zero;
        if (!isKinematic) velocity += new Vec2(Fix.Zero, -DetPhysics.Gravity * gravityScale * dt);
        position += velocity * dt;
        if (angularVelocity != Fix.Zero) rotation += angularVelocity * dt;
    }
}

/// <summary>The physics world: the collider lists, ray casts and the bodies' step.</summary>
public class DetPhysics : SimBehaviour
{
    public static readonly Fix Gravity = (Fix)30;
    private static DetPhysics instance;
    public PhysicsBodyList<Circle> circles = new PhysicsBodyList<Circle>();
    public PhysicsBodyList<Box> boxes = new PhysicsBodyList<Box>();
    public PhysicsBodyList<RoundedRect> roundedRects = new PhysicsBodyList<RoundedRect>();
    private readonly List<(FixTransform ft, int ticks)> deleteList = new List<(FixTransform, int)>();

    public static DetPhysics Get() => instance != null ? instance : null;

    protected override void Awake() { base.Awake(); instance = this; }

    /// <summary>Rebuilds the lists from the live colliders, in the order they woke.</summary>
    internal void Compile()
    {
        var c = new List<(Circle, PhysicsParent)>();
        var b = new List<(Box, PhysicsParent)>();
        var r = new List<(RoundedRect, PhysicsParent)>();
        foreach (SimBehaviour s in all)
        {
            if (s is not DPhysicsCollider col || !col.Live || col.Ft == null) continue;
            if (col is DPhysicsCircle ci) c.Add((ci.Compile(), col.GetPhysicsParent()));
            else if (col is DPhysicsBox bx) b.Add((bx.Compile(), col.GetPhysicsParent()));
            else if (col is DPhysicsRoundedRect rr) r.Add((rr.Compile(), col.GetPhysicsParent()));
        }
        circles.Set(c); boxes.Set(b); roundedRects.Set(r);
    }

    public RaycastInformation RaycastToClosest(Vec2 origin, Vec2 dir, Fix maxDist, int layerMask) => Cast(origin, dir, maxDist, layerMask, true);

    public RaycastInformation RaycastToClosestRoundedRect(Vec2 origin, Vec2 dir, Fix maxDist) => Cast(origin, dir, maxDist, ~0, false);

    /// <summary>The nearest shape the ray enters, or starts inside of; one that it is only leaving is not met.</summary>
    private RaycastInformation Cast(Vec2 origin, Vec2 dir, Fix maxDist, int layerMask, bool allShapes)
    {
        var best = new RaycastInformation { nearDist = Fix.MaxValue };
        Fix near, far;
        for (int i = 0; allShapes && i < circles.Length; i++)
            if (InMask(circles.colliders[i].layer, layerMask) && Geo.RayCircle(origin, dir, circles.colliders[i].center, circles.colliders[i].radius, out near, out far))
                Keep(ref best, near, far, origin, dir, maxDist, circles.physicsParents[i], circles.colliders[i].layer);
        for (int i = 0; allShapes && i < boxes.Length; i++)
            if (InMask(boxes.colliders[i].layer, layerMask) && Geo.RayBox(origin, dir, boxes.colliders[i], Fix.Zero, Fix.Zero, out near, out far))
                Keep(ref best, near, far, origin, dir, maxDist, boxes.physicsParents[i], boxes.colliders[i].layer);
        for (int i = 0; i < roundedRects.Length; i++)
        {
            near = far = default;
            if (InMask(roundedRects.colliders[i].layer, layerMask) && Raycast.RayCastRoundedRect(origin, dir, roundedRects.colliders[i], ref near, ref far))
                Keep(ref best, near, far, origin, dir, maxDist, roundedRects.physicsParents[i], roundedRects.colliders[i].layer);
        }
        return best.pp.fixTrans != null ? best : default;
    }

    /// <summary>Three parallel rays, the centre one and one each side at halfWidth: the closest hit of a wide ray.</summary>
    public RaycastInformation RaycastToClosestTriple(Vec2 origin, Vec2 dir, Fix maxDist, int layerMask, Fix halfWidth)
    {
        Vec2 side = new Vec2(-dir.y, dir.x) * halfWidth;
        RaycastInformation best = RaycastToClosest(origin, dir, maxDist, layerMask);
        foreach (Vec2 o in new[] { side, -side })
        {
            RaycastInformation hit = RaycastToClosest(origin + o, dir, maxDist, layerMask);
            if (hit && (!best || hit.nearDist < best.nearDist)) best = hit;
        }
        return best;
    }

    /// <summary>The first rounded rect that holds the point, or a miss.</summary>
    public RaycastInformation PointCheckAllRoundedRects(Vec2 p)
    {
        for (int i = 0; i < roundedRects.Length; i++)
            if (roundedRects.colliders[i].OverlapPoint(p))
                return new RaycastInformation { nearPos = p, pp = roundedRects.physicsParents[i], layer = roundedRects.colliders[i].layer };
        return default;
    }

    public void AddObjectToDeleteList(FixTransform ft, int ticks) => deleteList.Add((ft, ticks));

    private static bool InMask(int layer, int mask) => layer >= 0 && (mask & (1 << layer)) != 0;

    private static readonly Fix Leaving = (Fix)0.001;

    private static void Keep(ref RaycastInformation best, Fix near, Fix far, Vec2 origin, Vec2 dir, Fix maxDist, PhysicsParent pp, int layer)
    {
        if (far <= Leaving) return;
        if (near < Fix.Zero) near = Fix.Zero;
        if (near > maxDist || near >= best.nearDist) return;
        best = new RaycastInformation { nearDist = near, nearPos = origin + dir * near, pp = pp, layer = layer };
    }

    /// <summary>Moves every free body and settles its contacts with the platforms, the players and the hazards.</summary>
    internal void Step(Fix dt)
    {
        for (int i = deleteList.Count - 1; i >= 0; i--)
        {
            var (ft, ticks) = deleteList[i];
            if (ft == null || ft.IsDestroyed) { deleteList.RemoveAt(i); continue; }
            if (ticks <= 1) { deleteList.RemoveAt(i); Updater.DestroyFix(ft.gameObject); }
            else deleteList[i] = (ft, ticks - 1);
        }
        var bodies = new List<BoplBody>();
        foreach (SimBehaviour s in all)
            if (s is BoplBody body && body.IsEnabled()) bodies.Add(body);
        foreach (BoplBody body in bodies) body.Integrate(dt);
        Compile();
        foreach (BoplBody body in bodies)
            if (!body.IsDestroyed && !body.isKinematic && !body.IsBeingHeld()) Contacts(body);
        Hazards();
    }

    /// <summary>A player touching a lethal collider is told so; what it touched decides the rest.</summary>
    private void Hazards()
    {
        int player = LayerMask.NameToLayer("Player"), lethal = LayerMask.NameToLayer("LethalTerrain");
        for (int i = 0; i < circles.Length; i++)
        {
            if (circles.colliders[i].layer != player) continue;
            PlayerCollision pc = circles.physicsParents[i].fixTrans.GetComponent<PlayerCollision>();
            Circle c = circles.colliders[i];
            if (pc == null || pc.IsDestroyed) continue;
            for (int j = 0; j < circles.Length; j++)
                if (circles.colliders[j].layer == lethal && Vec2.Magnitude(circles.colliders[j].center - c.center) <= circles.colliders[j].radius + c.radius)
                    pc.KillPlayerOnCollision(new CollisionInformation { layer = lethal, colliderPP = circles.physicsParents[j], contactPoint = c.center });
            for (int j = 0; j < boxes.Length; j++)
            {
                if (boxes.colliders[j].layer != lethal) continue;
                Vec2 q = Geo.ClosestOnBox(boxes.colliders[j], c.center);
                if (Vec2.Magnitude(q - c.center) <= c.radius)
                    pc.KillPlayerOnCollision(new CollisionInformation { layer = lethal, colliderPP = boxes.physicsParents[j], contactPoint = q });
            }
        }
    }

    /// <summary>Pushes a body out of the platforms it overlaps and tells it what it met.</summary>
    private void Contacts(BoplBody body)
    {
        DPhysicsRoundedRect own = body.GetComponent<DPhysicsRoundedRect>();
        DPhysicsCircle circle = body.GetComponent<DPhysicsCircle>();
        DPhysicsBox box = body.GetComponent<DPhysicsBox>();
        if (circle == null && box == null && own == null) return;
        int wall = LayerMask.NameToLayer("wall");
        for (int i = 0; i < roundedRects.Length && !body.IsDestroyed; i++)
        {
            RoundedRect rr = roundedRects.colliders[i];
            if (rr.layer != wall || (own != null && roundedRects.physicsParents[i].instanceId == own.GetInstanceID())) continue;
            var m = new CollisionManifold();
            bool touching;
            if (circle != null && circle.Live) touching = PhysTools.CollisionTest(circle.Compile(), rr, ref m);
            else if (box != null && box.Live) touching = PhysTools.CollisionTest(box.Compile(), rr, ref m);
            else if (own != null && own.Live)
            {
                // A loose platform piece meets others as the disc inside its shape.
                RoundedRect me = own.Compile();
                Fix inner = Fix.Min(Vec2.Magnitude(me.box.right), Vec2.Magnitude(me.box.up)) + me.radius;
                touching = PhysTools.CollisionTest(new Circle { center = me.box.center, radius = inner, layer = me.layer }, rr, ref m);
            }
            else return;
            if (!touching) continue;
            // What it met is told first, with the speed it came in at; then it is pushed out.
            var info = new CollisionInformation { layer = rr.layer, colliderPP = roundedRects.physicsParents[i], contactPoint = m.point };
            body.GetComponent<Arrow>()?.OnCollide(info);
            if (!body.IsDestroyed) body.GetComponent<Missile>()?.OnCollide(info);
            if (body.IsDestroyed || body.isKinematic) return;
            body.position += m.normal * m.depth;
            Fix into = Vec2.Dot(body.velocity, m.normal);
            if (into < Fix.Zero)
            {
                body.velocity -= m.normal * into * (Fix.One + body.bounciness);
                body.velocity *= (Fix)0.9;
            }
        }
        if (body.IsDestroyed || circle == null && box == null) return;
        // Flying projectiles meet players too.
        Projectile projectile = body.GetComponent<Projectile>();
        if (projectile == null) return;
        Vec2 at = body.position;
        Fix reach = circle != null ? circle.radius * circle.Scale : Vec2.Magnitude(box.CalcExtents()) * box.Scale;
        int player = LayerMask.NameToLayer("Player");
        for (int i = 0; i < circles.Length && !body.IsDestroyed; i++)
        {
            Circle c = circles.colliders[i];
            if (c.layer != player || Vec2.Magnitude(c.center - at) > c.radius + reach) continue;
            var info = new CollisionInformation { layer = player, colliderPP = circles.physicsParents[i], contactPoint = at };
            body.GetComponent<Arrow>()?.OnCollide(info);
            if (!body.IsDestroyed) body.GetComponent<Missile>()?.OnCollide(info);
        }
    }
}

public static class PhysTools
{
    /// <summary>Does the box touch the rounded rect? The deepest of the box's corners and centre gives the contact.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool CollisionTest(Box b1, RoundedRect r2, ref CollisionManifold manifold)
    {
        bool hit = false;
        Fix deepest = Fix.Zero;
        foreach (Vec2 p in new[] { b1.center, b1.center + b1.right + b1.up, b1.center + b1.right - b1.up, b1.center - b1.right + b1.up, b1.center - b1.right - b1.up })
        {
            Vec2 q = Geo.Surface(r2.box, p, out Vec2 n, out Fix d);
            Fix depth = r2.radius - d;
            if (depth <= Fix.Zero || depth <= deepest) continue;
            hit = true; deepest = depth;
            manifold = new CollisionManifold { normal = n, point = q + n * r2.radius, depth = depth };
        }
        return hit;
    }

    /// <summary>Does the circle touch the rounded rect? The normal points out of the rect toward the circle.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool CollisionTest(Circle c, RoundedRect rb, ref CollisionManifold manifold)
    {
        Vec2 q = Geo.Surface(rb.box, c.center, out Vec2 n, out Fix d);
        Fix depth = rb.radius + c.radius - d;
        if (depth <= Fix.Zero) return false;
        manifold = new CollisionManifold { normal = n, point = q + n * rb.radius, depth = depth };
        return true;
    }

    /// <summary>The outward normal of the collider's shape at the point nearest to p.</summary>
    public static Vec2 NormalAtPoint(IPhysicsCollider col, Vec2 p)
    {
        switch (col)
        {
            case DPhysicsCircle c: return Vec2.NormalizedSafe(p - c.Ft.position);
            case DPhysicsBox b: Geo.Surface(b.Compile(), p, out Vec2 nb, out _); return nb;
            case DPhysicsRoundedRect r: Geo.Surface(r.Compile().box, p, out Vec2 nr, out _); return nr;
            default: return Vec2.zero;
        }
    }
}

public static class Raycast
{
    /// <summary>Entry and exit of a ray through a rounded rect: the union of two crossed boxes and four corner discs.</summary>
    public static bool RayCastRoundedRect(Vec2 origin, Vec2 dir, RoundedRect rr, ref Fix nearDist, ref Fix farDist)
    {
        bool hit = false;
        Fix near = Fix.MaxValue, far = Fix.MinValue;
        void Take(bool h, Fix n, Fix f) { if (!h) return; hit = true; near = Fix.Min(near, n); far = Fix.Max(far, f); }
        Box b = rr.box;
        Take(Geo.RayBox(origin, dir, b, rr.radius, Fix.Zero, out Fix n1, out Fix f1), n1, f1);
        Take(Geo.RayBox(origin, dir, b, Fix.Zero, rr.radius, out Fix n2, out Fix f2), n2, f2);
        foreach (Vec2 corner in new[] { b.right + b.up, b.right - b.up, -b.right + b.up, -b.right - b.up })
            Take(Geo.RayCircle(origin, dir, b.center + corner, rr.radius, out Fix n3, out Fix f3), n3, f3);
        if (!hit || far < Fix.Zero) return false;
        nearDist = near; farDist = far;
        return true;
    }
}

/// <summary>Fixed-point geometry shared by the physics.</summary>
internal static class Geo
{
    private static void Axes(Box b, out Vec2 ax, out Fix hx, out Vec2 ay, out Fix hy)
    {
        hx = Vec2.Magnitude(b.right); hy = Vec2.Magnitude(b.up);
        ax = hx > Fix.Zero ? b.right / hx : Vec2.right;
        ay = hy > Fix.Zero ? b.up / hy : Vec2.up;
    }

    public static Vec2 ClosestOnBox(Box b, Vec2 p)
    {
        Axes(b, out Vec2 ax, out Fix hx, out Vec2 ay, out Fix hy);
        Vec2 d = p - b.center;
        return b.center + ax * Fix.Clamp(Vec2.Dot(d, ax), -hx, hx) + ay * Fix.Clamp(Vec2.Dot(d, ay), -hy, hy);
    }

    /// <summary>The nearest point of the box's outline to p, the outward normal there, and p's distance from it (negative inside).</summary>
    public static Vec2 Surface(Box b, Vec2 p, out Vec2 normal, out Fix dist)
    {
        Vec2 q = ClosestOnBox(b, p);
        normal = Vec2.NormalizedSafe(p - q);
        if (normal != Vec2.zero) { dist = Vec2.Magnitude(p - q); return q; }
        // Inside: out through the nearest face.
        Axes(b, out Vec2 ax, out Fix hx, out Vec2 ay, out Fix hy);
        Vec2 d = p - b.center;
        Fix lx = Vec2.Dot(d, ax), ly = Vec2.Dot(d, ay);
        Fix sx = lx < Fix.Zero ? -Fix.One : Fix.One, sy = ly < Fix.Zero ? -Fix.One : Fix.One;
        if (hx - Fix.Abs(lx) < hy - Fix.Abs(ly)) { normal = ax * sx; dist = Fix.Abs(lx) - hx; return b.center + ax * (hx * sx) + ay * ly; }
        normal = ay * sy; dist = Fix.Abs(ly) - hy;
        return b.center + ax * lx + ay * (hy * sy);
    }

    public static bool RayCircle(Vec2 o, Vec2 dir, Vec2 c, Fix r, out Fix near, out Fix far)
    {
        near = far = Fix.Zero;
        Vec2 oc = o - c;
        Fix bq = Vec2.Dot(oc, dir), cq = Vec2.SqrMagnitude(oc) - r * r;
        Fix disc = bq * bq - cq;
        if (disc < Fix.Zero) return false;
        Fix s = Fix.Sqrt(disc);
        near = -bq - s; far = -bq + s;
        return far >= Fix.Zero;
    }

    /// <summary>A ray through the box grown by gx along its x axis and gy along its y axis (slabs).</summary>
    public static bool RayBox(Vec2 o, Vec2 dir, Box b, Fix gx, Fix gy, out Fix near, out Fix far)
    {
        Axes(b, out Vec2 ax, out Fix hx, out Vec2 ay, out Fix hy);
        near = Fix.MinValue; far = Fix.MaxValue;
        Vec2 d = o - b.center;
        return Slab(Vec2.Dot(d, ax), Vec2.Dot(dir, ax), hx + gx, ref near, ref far)
            && Slab(Vec2.Dot(d, ay), Vec2.Dot(dir, ay), hy + gy, ref near, ref far) && far >= Fix.Zero;
    }

    private static bool Slab(Fix o, Fix d, Fix e, ref Fix near, ref Fix far)
    {
        if (Fix.Abs(d) < Fix.FromRaw(1 << 12)) return Fix.Abs(o) <= e;
        Fix a = (-e - o) / d, c = (e - o) / d;
        if (a > c) { Fix s = a; a = c; c = s; }
        near = Fix.Max(near, a); far = Fix.Min(far, c);
        return near <= far;
    }
}
