// The example host: it does the plug-in loader's part and the game's part. It starts the game,
// loads the plug-in as BepInEx would, plays a level file (platforms, players, items, and a timeline
// of the players' inputs) through the game loop, and prints what happens.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BoplFixedMath;
using MiraVia.Abilities.CancerBeam;
using UnityEngine;

public static class Program
{
    /// <summary>
    /// Main returns 2 unless exactly one argument is given, and otherwise returns 0 after the whole
    /// run. It reads the level file, plays it, prints each watched counter whenever it changes, and
    /// ends with every player's final state and a count of the top-level objects still alive.
    /// </summary>
    public static int Main(string[] args)
    {
        if (args.Length != 1) { Console.WriteLine("usage: Example <level file>"); return 2; }
        Level level = Level.Load(File.ReadAllLines(args[0]));
        // The starting values are taken after Load has built the level. Counters already raised by
        // setup, such as spawned items, count as the baseline and are not printed.
        var watch = Watch();
        var seen = watch.ToDictionary(w => w.Key, w => w.Value());
        level.Play(t =>
        {
            foreach (var w in watch)
            {
                // Each counter is polled after every step. A counter that rises and falls back
                // prints two lines, and t is the step's start time, i/60.
                int now = w.Value();
                if (now != seen[w.Key]) Console.WriteLine($"t={t:0.00}  {w.Key}: {now}");
                seen[w.Key] = now;
            }
        });
        Console.WriteLine("-- players");
        foreach (Player p in PlayerHandler.Get().PlayerList())
            Console.WriteLine($"player {p.Id}: {(p.IsAlive ? "alive" : "dead, killed by " + p.KilledBy)} at {p.Position}, scale {p.Scale}, "
                + $"infected {Radiation.Find(p.Id) != null}, exposure {Exposure.Of(p.Id):0.00}");
        Console.WriteLine("-- live objects");
        // Only objects without a parent are counted, so parts hung under a player are not listed.
        // Grouping by name and sorting gives lines such as "Platform x3" in name order.
        foreach (var g in UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => t.parent == null).GroupBy(t => t.name).OrderBy(g => g.Key))
            Console.WriteLine($"{g.Key} x{g.Count()}");
        return 0;
    }

    /// <summary>What the mod has done so far, by name: a line is printed whenever one of these changes.</summary>
    private static Dictionary<string, Func<int>> Watch() => new Dictionary<string, Func<int>>
    {
        ["bolts fired"] = () => CancerBolts.DebugFired,
        ["bolts live"] = () => CancerBolts.Count,
        ["players hit"] = () => CancerBolts.DebugPlayerHits,
        ["radiation cases"] = () => Radiation.DebugInfections,
        ["radiation re-hits"] = () => Radiation.DebugReHits,
        ["radiation deaths"] = () => Radiation.DebugDeaths,
        ["contagions"] = () => Radiation.DebugContagions,
        ["sick platforms"] = () => SickPlatforms.Count,
        ["sick events"] = () => SickEvents.DebugStarted.Sum(),
        ["zones"] = () => RadZones.Count,
        ["dirty bombs"] = () => CancerItems.DebugDirtyBombs,
        ["radioactive blasts"] = () => CancerItems.DebugBlasts,
        ["toxic smokes"] = () => CancerItems.DebugSmokes,
        ["radioactive mines"] = () => CancerItems.DebugMines,
        ["nuke reactors"] = () => CancerItems.DebugNukes,
        ["radioactive teslas"] = () => CancerItems.DebugTeslas,
        ["ball lightnings"] = () => BallLightnings.DebugOrbs,
        ["arrows drilled through"] = () => ToxicTunnels.DebugDrilled,
        ["tentacle grabbers"] = () => SpikeTentacles.Count,
        ["rocket spinners"] = () => RocketSpinners.DebugSpinners,
        ["comets"] = () => CometBoulders.DebugComets,
        ["supernovas"] = () => Supernovas.DebugStarted,
        ["white holes awakened"] = () => WhiteHoles.DebugAwakened,
        ["bolt collisions"] = () => CancerBolts.DebugCollisions,
        ["rock splits"] = () => CancerBolts.DebugRockSplits,
        ["stuns"] = () => PlayerLocks.DebugStuns,
    };
}

/// <summary>A level file: its commands are listed in README.md.</summary>
public sealed class Level
{
    private readonly List<string[]> setup = new List<string[]>();
    /// <summary>
    /// Each entry holds an "at" line's time and the words after it, which Input reads as player id,
    /// verb and arguments.
    /// </summary>
    private readonly List<(float t, string[] cmd)> timeline = new List<(float, string[])>();
    /// <summary>
    /// The run length defaults to 5 seconds, which is 300 steps. A "time" line replaces it, and the
    /// last such line wins.
    /// </summary>
    private float seconds = 5f;

    public static Level Load(IEnumerable<string> lines)
    {
        // Game.Start runs before any parsing so that Build finds a booted world. On later loads it
        // does nothing.
        Game.Start();
        var level = new Level();
        foreach (string raw in lines)
        {
            // Everything from the first '#' on is dropped, and the rest is split on whitespace
            // with empty words removed. "platform 0 0 4 1  # floor" gives five words, and a blank
            // or comment-only line gives none and is skipped.
            string[] w = raw.Split('#')[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) continue;
            // "at 1.5 0 press 1" adds (1.5, [0, press, 1]). An "at" or "time" line without a
            // number throws.
            if (w[0] == "at") level.timeline.Add((F(w[1]), w.Skip(2).ToArray()));
            else if (w[0] == "time") level.seconds = F(w[1]);
            else level.setup.Add(w);
        }
        level.Build();
        return level;
    }

    private void Build()
    {
        bool space = setup.Any(w => w[0] == "space");
        string[] water = setup.FirstOrDefault(w => w[0] == "water");
        // Only the first "water" line counts, and a level without one gets water at -10. One
        // "space" line anywhere makes the whole level a space level.
        Match.BeginLevel(space ? LevelType.space : LevelType.grass, water != null ? X(water[1]) : (Fix)(-10));
        foreach (string[] w in setup)
        {
            // Lines are applied in file order. Words the switch does not know, including "space"
            // and "water", are passed over here.
            switch (w[0])
            {
                case "platform":
                    // The corner radius defaults to 0.4 when the sixth word is missing.
                    Match.AddPlatform(V(w[1], w[2]), V(w[3], w[4]), w.Length > 5 ? X(w[5]) : (Fix)0.4);
                    break;
                case "player":
                    // Underscores become spaces, so one word can name an ability whose name has a
                    // space.
                    Match.AddPlayer(int.Parse(w[1]), V(w[2], w[3]), w.Skip(4).Select(a => a.Replace('_', ' ')).ToArray());
                    break;
                case "item":
                    // Any name other than "whitehole" must be a key of Prefabs, or the lookup
                    // throws.
                    string kind = w[1] == "whitehole" ? "BlackHole" : Prefabs[w[1]];
                    // The owner defaults to -1. A velocity needs both the sixth and seventh words,
                    // so a lone sixth word is ignored and the item starts still.
                    GameObject go = Match.Spawn(kind, V(w[2], w[3]), w.Length > 4 ? int.Parse(w[4]) : -1, w.Length > 6 ? V(w[5], w[6]) : Vec2.zero);
                    // A white hole is the black-hole prefab given a mass of minus one after it
                    // spawns.
                    if (w[1] == "whitehole") go.GetComponent<BlackHole>().SetMass(-Fix.One);
                    break;
                case "tesla":
                    Match.AddTesla(V(w[1], w[2]), V(w[3], w[4]), int.Parse(w[5]));
                    break;
            }
        }
    }

    /// <summary>
    /// These map level-file item names to the prefab names that Match.Boot registers. "whitehole"
    /// is handled separately above.
    /// </summary>
    private static readonly Dictionary<string, string> Prefabs = new Dictionary<string, string>
    {
        ["grenade"] = "Grenade", ["smokegrenade"] = "SmokeGrenade", ["smoke"] = "Smoke", ["mine"] = "Mine",
        ["missile"] = "Missile", ["arrow"] = "Arrow", ["spike"] = "Spike", ["rocket"] = "RocketEngine",
        ["blackhole"] = "BlackHole", ["boulder"] = "Boulder",
    };

    /// <summary>Runs the level for its time, playing the timeline; after each step, onStep is told the time.</summary>
    public void Play(Action<float> onStep = null)
    {
        // The cast truncates, so 2.5 seconds gives 150 steps and 1.01 seconds gives 60.
        int steps = (int)(seconds * 60f);
        // The events are sorted into a copy, and the sort is stable, so events at the same time
        // keep their file order. The timeline itself stays untouched, so Play can run again.
        var pending = timeline.OrderBy(e => e.t).ToList();
        for (int i = 0; i < steps; i++)
        {
            float t = i / 60f;
            // Events fire before the step that first reaches their time, so the input counts in
            // that step. The 1e-4 slack keeps float rounding of i/60 from delaying an event by a
            // step. Negative times fire at step 0, and times past the end never fire.
            while (pending.Count > 0 && pending[0].t <= t + 1e-4f) { Input(pending[0].cmd); pending.RemoveAt(0); }
            Match.Step();
            onStep?.Invoke(t);
        }
    }

    private static void Input(string[] w)
    {
        // An unknown player id yields null here, so the verb then throws.
        Player p = PlayerHandler.Get().GetPlayer(int.Parse(w[0]));
        switch (w[1])
        {
            case "press":
                // "press 0 1 0" sets the stick to (1, 0) and then holds slot 0. Slots run 0 to 2.
                if (w.Length > 3) p.stick = V(w[3], w[4]);
                p.abilityButtons[int.Parse(w[2])] = true;
                break;
            case "release":
                p.abilityButtons[int.Parse(w[2])] = false;
                // Any release also centres the stick, so a direction held through it is lost.
                p.stick = Vec2.zero;
                break;
            case "stick": p.stick = V(w[2], w[3]); break;
            case "jump": p.PressJump(); break;
        }
    }

    private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    /// <summary>
    /// Invariant culture makes "0.5" parse the same under any locale. The double then rounds to the
    /// nearest fixed-point step.
    /// </summary>
    private static Fix X(string s) => (Fix)double.Parse(s, CultureInfo.InvariantCulture);
    private static Vec2 V(string x, string y) => new Vec2(X(x), X(y));
}

/// <summary>The loader's part: the game starts, then BepInEx loads the plug-in into it, once.</summary>
public static class Game
{
    public static void Start()
    {
        // Match.Boot sets SteamManager.instance, so the plug-in is loaded only by the first call.
        // It loads after Boot, so the stock abilities and prefabs already exist.
        if (SteamManager.instance != null) return;
        Match.Boot();
        Chainloader.LoadPlugin(typeof(MiraVia.Plugin));
    }
}
