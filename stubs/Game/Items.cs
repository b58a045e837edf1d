// Stand-in for the game's own assembly: items and hazards. Grenades burn a fuse and detonate into a
// blast or into smoke; mines arm and go off when a player comes near; missiles fly and blow up on
// what they hit; arrows fly and stick; a tesla's lightning, spikes and black holes kill whom they
// reach; rocket engines push the platform they sit on; boulders are loose platform pieces.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BoplFixedMath;
using UnityEngine;

public class Item : SimBehaviour
{
    public int OwnerId = -1;
}

public class Projectile : MonoBehaviour
{
    public int PlayerOwnerId = -1;
}

/// <summary>A short blast that kills the players it reaches and throws bodies away from it.</summary>
public class Explosion : SimBehaviour
{
    private static readonly Fix Life = (Fix)0.3, Push = (Fix)25;
    public int PlayerOwnerId = -1;
    private Fix age;

    public override void UpdateSim(Fix simDeltaTime)
    {
        if (age == Fix.Zero) Blast();
        age += simDeltaTime;
        if (age >= Life) Updater.DestroyFix(gameObject);
    }

    private void Blast()
    {
        DPhysicsCircle shape = GetComponent<DPhysicsCircle>();
        Vec2 at = GetComponent<FixTransform>().position;
        Fix reach = shape.radius * shape.Scale;
        foreach (SimBehaviour s in SimBehaviour.all.ToArray())
        {
            if (!s.IsEnabled()) continue;
            if (s is PlayerCollision pc && pc.GetComponent<DPhysicsCircle>() is DPhysicsCircle body
                && Vec2.Magnitude(body.GetComponent<FixTransform>().position - at) <= reach + body.radius * body.Scale)
                pc.killPlayer(PlayerOwnerId, true, false, CauseOfDeath.UNKNOWN);
            else if (s is BoplBody b && !b.isKinematic)
            {
                Vec2 d = b.position - at;
                Fix dist = Vec2.Magnitude(d);
                if (dist <= reach && dist > Fix.Zero) b.velocity += d / dist * Push * (Fix.One - dist / reach);
            }
        }
    }

    /// <summary>An item goes off: a blast of its size where it is, credited to its owner, and the item is gone.</summary>
    internal static void Blow(Component item, Explosion prefab)
    {
        FixTransform ft = item.GetComponent<FixTransform>();
        if (ft.IsDestroyed) return;
        Spawn(prefab, ft.position, item.GetComponent<IPhysicsCollider>().Scale, item.GetComponent<Item>().OwnerId);
        Updater.DestroyFix(item.gameObject);
    }

    /// <summary>A blast from this prefab at a point, credited to a player.</summary>
    internal static void Spawn(Explosion prefab, Vec2 at, Fix scale, int owner)
    {
        Explosion e = FixTransform.InstantiateFixed(prefab, at);
        e.GetComponent<IPhysicsCollider>().Scale = scale;
        e.PlayerOwnerId = owner;
    }
}

/// <summary>A grenade's fuse: when it has burnt, the grenade detonates as its kind does.</summary>
public class Grenade : SimBehaviour
{
    public Fix fuse = (Fix)2;

    public override void UpdateSim(Fix simDeltaTime)
    {
        if (GameTime.IsTimeStopped()) return;
        fuse -= simDeltaTime;
        if (fuse > Fix.Zero) return;
        GrenadeExplode ge = GetComponent<GrenadeExplode>();
        if (ge != null) ge.Detonate();
        else GetComponent<SmokeGrenadeExplode2>()?.Detonate();
    }
}

public class GrenadeExplode : MonoBehaviour
{
    public Explosion explosion;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Detonate() => Explosion.Blow(this, explosion);
}

public class SmokeGrenadeExplode2 : MonoBehaviour
{
    private const int Puffs = 5;
    public FlammableSmoke smokePrefab;

    /// <summary>A ring of smoke around the grenade, each puff owned by the thrower.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Detonate()
    {
        FixTransform ft = GetComponent<FixTransform>();
        if (ft.IsDestroyed) return;
        int owner = GetComponent<Item>().OwnerId;
        for (int i = 0; i < Puffs; i++)
        {
            Vec2 at = i == 0 ? ft.position : ft.position + new Vec2(Fix.PiTimes2 * (Fix)i / (Fix)(Puffs - 1)) * (Fix)1.5;
            FixTransform.InstantiateFixed(smokePrefab, at).SetPlayerOwnerId(owner);
        }
        Updater.DestroyFix(gameObject);
    }
}

/// <summary>A puff of smoke that drifts up and thins away.</summary>
public class FlammableSmoke : SimBehaviour
{
    private static readonly Fix Life = (Fix)6;
    private int ownerId = -1;
    private Fix age;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPlayerOwnerId(int id) => ownerId = id;

    public override void UpdateSim(Fix simDeltaTime)
    {
        age += simDeltaTime;
        FixTransform ft = GetComponent<FixTransform>();
        ft.position += new Vec2(Fix.Zero, (Fix)0.3 * simDeltaTime);
        if (age >= Life) Updater.DestroyFix(gameObject);
    }
}

/// <summary>Arms a moment after it is thrown, then goes off when a player comes close.</summary>
public class Mine : SimBehaviour
{
    private static readonly Fix ArmTime = Fix.One, Trigger = (Fix)1.5;
    public Explosion explosion;
    private Fix age;

    public void SetMaterial(Material m) => GetComponent<SpriteRenderer>().sharedMaterial = m;

    public override void UpdateSim(Fix simDeltaTime)
    {
        age += simDeltaTime;
        if (age < ArmTime) return;
        Vec2 at = GetComponent<FixTransform>().position;
        foreach (Player p in PlayerHandler.Get().PlayerList())
            if (p.IsAlive && Vec2.Magnitude(p.Position - at) <= Trigger) { Detonate(); return; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Detonate() => Explosion.Blow(this, explosion);
}

/// <summary>Flies along its heading and blows up on whatever it meets.</summary>
public class Missile : SimBehaviour
{
    public Explosion explosion;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollide(CollisionInformation collision)
    {
        if (IsDestroyed || collision.layer == LayerMask.NameToLayer("RigidBodyAffector") || collision.layer == LayerMask.NameToLayer("Rope")
            || GetComponent<BoplBody>().IsBeingHeld()) return;
        Explosion.Spawn(explosion, GetComponent<FixTransform>().position, GetComponent<FixTransform>().Scale, GetComponent<Projectile>().PlayerOwnerId);
        Updater.DestroyFix(gameObject);
    }
}

/// <summary>Flies point first, kills a player it strikes, and sticks into the ground it meets.</summary>
public class Arrow : SimBehaviour
{
    private bool hasLanded;

    public override bool IsEnabled() => base.IsEnabled() && !hasLanded;

    public override void UpdateSim(Fix simDeltaTime)
    {
        BoplBody body = GetComponent<BoplBody>();
        if (Vec2.SqrMagnitude(body.velocity) > (Fix)0.01) body.up = Vec2.NormalizedSafe(body.velocity);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollide(CollisionInformation collision)
    {
        if (hasLanded) return;
        FixTransform other = collision.colliderPP.fixTrans;
        if (collision.layer == LayerMask.NameToLayer("Player"))
        {
            PlayerCollision pc = other.GetComponent<PlayerCollision>() ?? other.GetComponentInParent<PlayerCollision>();
            pc?.KillPlayerOnCollision(new CollisionInformation { layer = gameObject.layer, colliderPP = GetComponent<DPhysicsCollider>().GetPhysicsParent(), contactPoint = collision.contactPoint });
            return;
        }
        if (other.GetComponent<StickyRoundedRectangle>() == null) return;
        hasLanded = true;
        BoplBody body = GetComponent<BoplBody>();
        body.velocity = Vec2.zero;
        body.isKinematic = true;
    }
}

/// <summary>A node of a tesla; lightning runs between a player's nodes.</summary>
public class SimpleSparkNode : SimBehaviour, IPlayerIdHolder
{
    public int ownerId = -1;
    public int GetPlayerId() => ownerId;
}

/// <summary>Lightning stretched between two spark nodes; it dies with them.</summary>
public class StretchableLightning : SimBehaviour, IPlayerIdHolder
{
    public SimpleSparkNode from, to;

    public int GetPlayerId() => from != null ? from.ownerId : -1;

    public override void UpdateSim(Fix simDeltaTime)
    {
        if (from == null || to == null || from.IsDestroyed || to.IsDestroyed) { Updater.DestroyFix(gameObject); return; }
        Span(from.GetComponent<FixTransform>().position, to.GetComponent<FixTransform>().position);
    }

    internal void Span(Vec2 a, Vec2 b)
    {
        FixTransform ft = GetComponent<FixTransform>();
        Vec2 d = b - a;
        ft.position = (a + b) * Fix.Half;
        ft.rotation = Fix.Atan2(d.y, d.x);
        DPhysicsBox box = GetComponent<DPhysicsBox>();
        box.extents = new Vec2(Vec2.Magnitude(d) * Fix.Half, box.extents.y);
    }
}

/// <summary>A spike thrust out of the ground: its head points along -up. It withdraws after a while.</summary>
public class SpikeAttack : SimBehaviour, IPlayerIdHolder
{
    private static readonly Fix Life = (Fix)5;
    public int ownerId = -1;
    private Fix age;

    public int GetPlayerId() => ownerId;
    public DPhysicsBox GetHitbox() => GetComponent<DPhysicsBox>();

    public override void UpdateSim(Fix simDeltaTime)
    {
        age += simDeltaTime;
        if (age >= Life) Updater.DestroyFix(gameObject);
    }
}

/// <summary>A piecewise-linear curve over fixed-point time.</summary>
public class FixCurve
{
    private readonly Fix[] times, values;

    public FixCurve(Fix[] times, Fix[] values) { this.times = times; this.values = values; }

    public Fix Evaluate(Fix t)
    {
        if (t <= times[0]) return values[0];
        for (int i = 1; i < times.Length; i++)
            if (t <= times[i]) return values[i - 1] + (values[i] - values[i - 1]) * (t - times[i - 1]) / (times[i] - times[i - 1]);
        return values[values.Length - 1];
    }
}

/// <summary>An engine stuck to a platform's outline: it pushes the platform away from the surface while it burns.</summary>
public class RocketEngine : SimBehaviour
{
    private static readonly Fix BurnTime = (Fix)3, StopTime = Fix.Half;
    public int ownerId = -1;
    public Fix LocalPlatformPosition;
    public FixCurve ForceAnim = new FixCurve(new[] { Fix.Zero, (Fix)0.3 }, new[] { Fix.Zero, (Fix)60 });
    private Fix timeSinceEngineStarted;
    private bool inStoppingAnimation;
    private StickyRoundedRectangle srr;
    private BoplBody groundBody;
    private AnimateVelocity groundVel;
    private DPhysicsBox hitbox;

    public bool IsEngineOn() => !inStoppingAnimation;

    /// <summary>Sticks the engine to the platform at this arc length.</summary>
    internal void Attach(StickyRoundedRectangle platform, Fix localPos)
    {
        srr = platform;
        groundBody = platform.GetComponent<BoplBody>();
        groundVel = platform.GetComponent<AnimateVelocity>();
        hitbox = GetComponent<DPhysicsBox>();
        LocalPlatformPosition = localPos;
        Place();
    }

    private Vec2 Place()
    {
        Vec2 tip = srr.PositionFromLocalPlayerPos(LocalPlatformPosition, Fix.Zero);
        Vec2 n = srr.currentNormal(tip);
        FixTransform ft = GetComponent<FixTransform>();
        ft.position = tip + n * hitbox.CalcExtents().y;
        ft.rotation = Fix.Atan2(n.y, n.x) - Fix.Pi / (Fix)2;
        return tip;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateSim(Fix simDeltaTime)
    {
        if (srr == null || srr.IsDestroyed) { Updater.DestroyFix(gameObject); return; }
        timeSinceEngineStarted += simDeltaTime;
        Vec2 tip = Place();
        if (IsEngineOn())
            groundBody.AddForceAtPosition(ForceAnim.Evaluate(timeSinceEngineStarted) * -srr.currentNormal(tip) * hitbox.Scale, tip);
        if (timeSinceEngineStarted >= BurnTime) inStoppingAnimation = true;
        if (timeSinceEngineStarted >= BurnTime + StopTime) Updater.DestroyFix(gameObject);
    }
}

/// <summary>Pulls bodies and players in with its mass (a negative mass pushes: a white hole) and kills players at its core.</summary>
public class BlackHole : SimBehaviour
{
    private static readonly Fix Pull = (Fix)4;
    public DPhysicsCircle dCircle;
    public int OwnerId = -1;
    private Fix mass = Fix.One;

    public Fix GetMass() => mass;

    public void SetMass(Fix m)
    {
        mass = m;
        // The hole's size follows its mass.
        dCircle.radius = Fix.Max((Fix)0.3, Fix.Sqrt(Fix.Abs(m)) * Fix.Half);
    }

    public void GrowIncrementally(Fix amount) => SetMass(mass + amount);

    public override void UpdateSim(Fix simDeltaTime)
    {
        Vec2 c = GetComponent<FixTransform>().position;
        Fix core = dCircle.radius * Fix.Half;
        foreach (SimBehaviour s in SimBehaviour.all.ToArray())
        {
            if (!s.IsEnabled()) continue;
            if (s is BoplBody b && !b.isKinematic)
                b.velocity += Toward(c, b.position) * simDeltaTime;
            else if (s is SlimeController slime)
            {
                slime.body.externalVelocity += Toward(c, slime.body.position) * simDeltaTime;
                if (mass > Fix.Zero && Vec2.Magnitude(slime.body.position - c) < core + slime.playerPhysics.radius * Fix.Half)
                    slime.GetPlayerCollision().killPlayer(OwnerId, true, false, CauseOfDeath.UNKNOWN);
            }
        }
    }

    private Vec2 Toward(Vec2 c, Vec2 p)
    {
        Vec2 d = c - p;
        Fix d2 = Fix.Max(Vec2.SqrMagnitude(d), Fix.One);
        return Vec2.NormalizedSafe(d) * (Pull * mass / d2);
    }
}

/// <summary>A loose piece of platform: dropped, it falls and tumbles with its body.</summary>
public class Boulder : SimBehaviour
{
    public DPhysicsRoundedRect hitbox;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Drop()
    {
        hitbox.enabled = true;
        hitbox.SetGravityScale(Fix.One);
    }
}
