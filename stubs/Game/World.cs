// Stand-in for the game's own assembly: the simulation's base class, the fixed step (Updater), game
// time, the level's constants and bounds. Plain, but it runs the game's fixed step for real: players,
// abilities, items and physics, in that order, once per TickSimulation.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BoplFixedMath;
using UnityEngine;

/// <summary>Base of every simulated object: it is stepped by Updater.TickSimulation while active.</summary>
public class SimBehaviour : MonoBehaviour
{
    internal static readonly List<SimBehaviour> all = new List<SimBehaviour>();
    public bool IsDestroyed;

    protected virtual void Awake() => all.Add(this);
    protected virtual void OnDestroy() { IsDestroyed = true; all.Remove(this); }

    /// <summary>True while the object takes part in the simulation.</summary>
    public virtual bool IsEnabled() => !IsDestroyed && enabled && gameObject.activeInHierarchy;

    public virtual void UpdateSim(Fix simDeltaTime) { }
}

public class Updater : MonoBehaviour
{
    public static int SimulationTicks;
    private const ulong Seed = 0x9E3779B97F4A7C15UL;
    private static ulong seed = Seed;

    /// <summary>One fixed step of the game: players, then everything else that is simulated, then physics.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void TickSimulation(Fix deltaTime)
    {
        SimulationTicks++;
        DetPhysics physics = DetPhysics.Get();
        physics?.Compile();
        var step = new List<SimBehaviour>(SimBehaviour.all);
        step.Sort((a, b) => (a is SlimeController ? 0 : 1).CompareTo(b is SlimeController ? 0 : 1));
        foreach (SimBehaviour s in step)
            if (s.IsEnabled()) s.UpdateSim(deltaTime);
        physics?.Step(deltaTime);
        physics?.Compile();
    }

    /// <summary>Called before a level loads: the last level's objects go.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void PreLevelLoad()
    {
        foreach (SimBehaviour s in SimBehaviour.all.ToArray())
            if (s is not DetPhysics && !s.IsDestroyed) DestroyFix(s.gameObject);
        PlayerHandler.Get()?.PlayerList().Clear();
        SimulationTicks = 0;
        // Every machine starts the level's random sequence from the same seed.
        seed = Seed;
    }

    /// <summary>Takes a simulated object out of the game at once; its GameObject goes at the frame's end.</summary>
    public static void DestroyFix(GameObject go)
    {
        if (go == null) return;
        foreach (SimBehaviour s in go.GetComponentsInChildren<SimBehaviour>(true)) s.IsDestroyed = true;
        Object.Destroy(go);
    }

    /// <summary>The game-synchronised random: the same sequence on every machine.</summary>
    public static Fix RandomFix(Fix min, Fix max)
    {
        seed ^= seed << 13; seed ^= seed >> 7; seed ^= seed << 17;
        return min + (max - min) * Fix.FromRaw((long)(seed >> 32));
    }

    public static int RandomInt(int min, int max) => max <= min ? min : min + (int)(long)((Fix)(max - min) * RandomFix(Fix.Zero, Fix.One)) % (max - min);
}

public static class GameTime
{
    public static readonly Fix FixedTimeStep = Fix.One / (Fix)60;
    /// <summary>Set by a time stop; nothing in this program stops time.</summary>
    public static bool timeStopped;

    public static bool IsTimeStopped() => timeStopped;

    /// <summary>The step as that player feels it; every player runs at game speed here.</summary>
    public static Fix FixedDeltaTime(int playerId, Fix dt) => dt;
}

public enum LevelType { grass, space }

public enum PlatformType { Normal }

public static class Constants
{
    public const int ENVIRONMENTAL_PLAYER_ID = -1;
    public static Fix WATER_HEIGHT = (Fix)(-10);
    public static LevelType leveltype = LevelType.grass;
    public static bool isSpaceLevel => leveltype == LevelType.space;
}

public static class SceneBounds
{
    public static Fix BlastZone_XMin = (Fix)(-60);
    public static Fix BlastZone_XMax = (Fix)60;
    public static Fix Camera_YMin = (Fix)(-20);
    public static Fix WaterHeight => Constants.WATER_HEIGHT;
}
