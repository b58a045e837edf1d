using System.Collections.Generic;
using BoplFixedMath;
using UnityEngine;

namespace MiraVia.Abilities.CancerBeam;

/// <summary>
/// Radiation zones: clouds, puddles, leaks, the smoke that bubbles out of a rusted
/// machine, the black hole and the nebula. A zone may sit on a platform or follow
/// a moving object through Follow.
/// </summary>
internal static class RadZones
{
    internal enum Kind { Cloud, Stain, Leak, Smoke, BlackHole, Nebula }
    internal sealed class Zone
    {
        public Kind Kind;
        public Vec2 Center;
        public Fix Radius, BaseRadius, Life, MaxLife;
        public bool Endless;
        /// <summary>Who dumped it.</summary>
        public int Owner;
        /// <summary>A leaking machine owns one of these; its centre follows the machine until it's destroyed.</summary>
        public FixTransform Follow;
        public DPhysicsCircle FollowCircle;
        public Fix CircleScale;
        public StickyRoundedRectangle Platform;
        public Vec2 Local;
        public bool Dead;
        public ZoneVisual Visual;
        public Fix Timer, Angle, Age;
        /// <summary>
        /// Goes from 1 to 0 as life runs out; endless zones stay at 1. MaxLife is set from Life in
        /// Add, so a zero life gives a zero divide here.
        /// </summary>
        public float LifeLeft => Endless ? 1f : Mathf.Clamp01((float)(Life / MaxLife));
    }

    private static readonly List<Zone> zones = new();
    /// <summary>
    /// Rebuilt on every Tick, so it only holds players who stood in smoke during the latest tick.
    /// </summary>
    private static readonly HashSet<int> inSmoke = new();
    internal static List<Zone> All => zones;
    public static bool AnySlow => inSmoke.Count > 0;

    /// <summary>
    /// Players outside smoke get Fix.One, which leaves a multiplied speed as it is.
    /// </summary>
    public static Fix SmokeSlow(int playerId) => inSmoke.Contains(playerId) ? CancerTuning.SmokeSlow : Fix.One;
    public static bool InSmoke(int playerId) => inSmoke.Contains(playerId);

    internal static int Count => zones.Count;
    internal static int CountOf(Kind k)
    {
        int n = 0;
        foreach (var z in zones) if (z.Kind == k && !z.Dead) n++;
        return n;
    }

    /// <summary>
    /// One counter for each Kind, indexed by its number, so it has to stay as long as the enum.
    /// </summary>
    internal static readonly int[] DebugAdded = new int[6];
    /// <summary>Counts exposures here after which the player still has no radiation entry.</summary>
    internal static int DebugExposures;

    private static Zone Add(Zone z)
    {
        // Life is copied into MaxLife here, so every factory must set Life before calling Add.
        z.MaxLife = z.Life;
        zones.Add(z);
        DebugAdded[(int)z.Kind]++;
        z.Visual = ZoneVisual.Create(z);
        return z;
    }

    public static Zone Nebula(Vec2 at, Fix radius, Fix life, int owner)
        => Add(new Zone { Kind = Kind.Nebula, Center = at, Radius = radius, Life = life, Owner = owner });

    public static Zone Cloud(Vec2 at, Fix radius, Fix life, int owner) =>
        Add(new Zone { Kind = Kind.Cloud, Center = at, Radius = radius, Life = life, Owner = owner });

    /// <summary>Stains and dried leaks live on a platform, so they keep their offset from its centre.</summary>
    public static Zone Stain(StickyRoundedRectangle platform, Vec2 at, int owner)
        => Stain(platform, at, owner, CancerTuning.StainRadius, CancerTuning.StainLife);

    /// <summary>A stain with its own radius and life.</summary>
    public static Zone Stain(StickyRoundedRectangle platform, Vec2 at, int owner, Fix radius, Fix life)
        => Add(new Zone { Kind = Kind.Stain, Center = at, Radius = radius, Life = life, Owner = owner,
            Platform = platform, Local = ToLocal(platform, at) });

    /// <summary>A zone that stays on something's tail: a machine that is leaking, or one full of smoke.</summary>
    public static Zone Follow(Kind kind, FixTransform target, Fix radius, Fix life, int owner,
        DPhysicsCircle circle = null, Fix circleScale = default)
    {
        var z = new Zone { Kind = kind, Center = target.position, Radius = radius, BaseRadius = radius, Life = life,
            Endless = life <= Fix.Zero, Owner = owner, Follow = target, FollowCircle = circle, CircleScale = circleScale };
        // With a circle the radius comes from it, and the radius argument is overwritten.
        if (circle != null) z.Radius = z.BaseRadius = circle.radius * circleScale;
        return Add(z);
    }

    /// <summary>Is there already one of these sitting on this unit? One smoke screen is enough, never several on top of each other.</summary>
    public static bool IsFollowing(FixTransform target)
    {
        foreach (var z in zones)
            if (!z.Dead && z.Follow == target) return true;
        return false;
    }

    /// <summary>
    /// Turns by minus the platform rotation and divides out its scale, so the stain keeps its spot
    /// when the platform moves, turns or grows. The scale is floored at 0.01 to avoid a divide by
    /// zero.
    /// </summary>
    private static Vec2 ToLocal(StickyRoundedRectangle p, Vec2 world) =>
        Vec2.ComplexMul(world - p.rr.position, new Vec2(Fix.PiTimes2 - p.rr.rotation)) / Fix.Max(p.rr.Scale, (Fix)0.01);
    private static Vec2 ToWorld(StickyRoundedRectangle p, Vec2 local) =>
        p.rr.position + Vec2.ComplexMul(local * p.rr.Scale, new Vec2(p.rr.rotation));

    public static void Tick(Fix dt)
    {
        // Cleared before the empty check, so slowdowns end once the last zone is gone.
        inSmoke.Clear();
        if (zones.Count == 0) return;
        bool stopped = GameTime.IsTimeStopped();

        var players = PlayerHandler.Get().PlayerList();
        foreach (var z in zones)
        {
            if (z.Dead) continue;
            if (z.Platform != null)
            {
                // A platform that is gone, disabled or has no shape ends its stain right away,
                // before the stain can use a stale position.
                if (z.Platform.IsDestroyed || !z.Platform.gameObject.activeInHierarchy || z.Platform.rr == null)
                { z.Dead = true; continue; }
                z.Center = ToWorld(z.Platform, z.Local);
            }
            if (z.Follow != null || z.FollowCircle != null)
            {
                // A zone that lost its Follow but kept its circle still counts as following, so it
                // dies here too.
                if (z.Follow == null || z.Follow.IsDestroyed || !z.Follow.gameObject.activeInHierarchy)
                { z.Dead = true; continue; }
                z.Center = z.Follow.position;
                // The radius is taken fresh each tick before growth is applied, so the spread
                // never builds up from one tick to the next; with no live circle the last base is kept.
                if (z.FollowCircle != null && !z.FollowCircle.IsDestroyed) z.BaseRadius = z.FollowCircle.radius * z.CircleScale;
                z.Radius = z.BaseRadius;
                // Smoke grows with age up to a cap: radius times 1 plus the smaller of
                // SmokeSpreadMax and Age times SmokeSpreadRate.
                if (z.Kind == Kind.Smoke) z.Radius *= Fix.One + Fix.Min(CancerTuning.SmokeSpreadMax, z.Age * CancerTuning.SmokeSpreadRate);
            }

            // While time is stopped, age and life hold, but players inside are still exposed.
            if (!stopped) z.Age += dt;
            if (!z.Endless && !stopped)
            {
                z.Life -= dt;
                if (z.Life <= Fix.Zero) { z.Dead = true; continue; }
            }

            foreach (var pl in players)
            {
                if (pl == null || !pl.IsAlive) continue;
                // The reach adds 0.8 times the player's scale, so a body touching the rim counts.
                // A radius of 2 and scale 1 give a reach of 2.8.
                var reach = z.Radius + (Fix)0.8 * pl.Scale;
                if (Vec2.SqrMagnitude(pl.Position - z.Center) > reach * reach) continue;
                if (z.Kind == Kind.Smoke) inSmoke.Add(pl.Id);
                if (z.Kind == Kind.Smoke) Exposure.Expose(pl.Id, z.Owner, CancerTuning.SmokeExposureRate, Exposure.Source.Smoke);
                else if (z.Kind == Kind.Nebula) Exposure.Expose(pl.Id, z.Owner, CancerTuning.NebulaExposureRate, Exposure.Source.Nebula);
                else Exposure.Expose(pl.Id, z.Owner, CancerTuning.ZoneExposureRate, Exposure.Source.Zone);
                if (Radiation.Find(pl.Id) == null) DebugExposures++;
            }
        }
        // Removal runs backwards after the loop, because removing inside the foreach would break
        // the enumerator.
        for (int i = zones.Count - 1; i >= 0; i--)
            if (zones[i].Dead) { zones[i].Visual?.Finish(); zones.RemoveAt(i); }
    }

    public static void ResetAll()
    {
        // Visuals fade out on their own; the list is cleared without waiting for them.
        foreach (var z in zones) z.Visual?.Finish();
        zones.Clear();
        inSmoke.Clear();
    }
}
