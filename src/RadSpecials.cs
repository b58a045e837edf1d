/*
 * Runs the deterministic, fixed-point radioactive effects on shared static state. Fallout and Nuke
 * queue particles and rain emitters, and ScheduleMitosis queues delayed mine splits. Tick must run
 * every simulation step: it advances the shared clock, moves particles (hits on players first,
 * then walls, then water, then a lifetime check), emits rain drops, and divides any mitosis that
 * has come due. ResetAll empties every queue and rewinds the clock.
 */
using System.Collections.Generic;
using UnityEngine;
using BoplFixedMath;
using MiraVia.Shared;
using Fix = BoplFixedMath.Fix;

namespace MiraVia.Abilities.CancerBeam
{
    // the deterministic radioactive specials: fallout lumps thrown from a hit, toxic rain after a nuke
    // (with a shock push), and delayed mitosis that splits into two smaller mines
    internal static class RadSpecials
    {
        /// <summary>
        /// Simulation time summed by Tick. It only advances while game time runs, and mitosis due
        /// times are compared against it.
        /// </summary>
        private static Fix clock;
        /// <summary>
        /// Cached once found; a failed lookup leaves it null, so the search runs again on the next
        /// division.
        /// </summary>
        private static BoplBody minePrefab;
        internal static int DebugLumps;
        internal static int DebugLumpStains;
        internal static int DebugLumpHits;
        internal static int DebugDrops;
        internal static int DebugRainHits;
        internal static int DebugMitosis;
        internal static int DebugTeslaZaps;
        internal static int DebugShockPushes;

        /// <summary>
        /// Holds both fallout lumps and rain drops. Add gives each one a visual, and it is finished
        /// when the particle is removed.
        /// </summary>
        private static readonly List<Particle> particles = new();
        private static readonly List<Rain> rains = new();
        private static readonly List<Mitosis> pending = new();
        /// <summary>
        /// -1 means the layers are not yet resolved; InitLayers fills them on the first Tick.
        /// </summary>
        private static int wallMask = -1;
        private static int lethal = -1;

        internal static int ParticleCount { get { return particles.Count; } }

        // space levels have no water to land in
        private static bool HasWater { get { return Constants.leveltype != LevelType.space; } }

        /// <summary>
        /// Lump particles fall under gravity, have a larger hit reach and can stain ground.
        /// Non-lumps are rain drops that fly straight. Dead marks a particle for removal at the end
        /// of TickParticles.
        /// </summary>
        internal sealed class Particle
        {
            public Vec2 Pos;
            public Vec2 Vel;
            public int Owner;
            public bool Lump;
            public bool Dead;
            public Fix Life;
            public FalloutVisual Visual;
        }

        /// <summary>
        /// Left is the remaining emit time. Acc holds the fractional count of drops owed, so uneven
        /// dt still gives the set drop rate.
        /// </summary>
        private sealed class Rain
        {
            public Vec2 Center;
            public Fix Left;
            public Fix Acc;
            public int Owner;
        }

        /// <summary>
        /// At is the clock time when the mine divides. Owner is passed to the mine marking, and
        /// ItemOwner sets item ownership and mine colour.
        /// </summary>
        private sealed class Mitosis
        {
            public Fix At;
            public Fix Scale;
            public Vec2 Pos;
            public int Owner;
            public int ItemOwner;
        }

        private static void InitLayers()
        {
            if (wallMask != -1) return;
            wallMask = 1 << LayerMask.NameToLayer("wall");
            lethal = LayerMask.NameToLayer("LethalTerrain");
        }

        // a fan of lumps thrown upward from the hit point
        public static void Fallout(Vec2 at, int owner)
        {
            for (int i = 0; i < CancerTuning.FalloutLumps; i++)
            {
                // Spreads the lumps evenly from 0.12π to 0.88π, an upward fan, with ±0.12 rad of
                // jitter. With 5 lumps, i = 2 gives 0.12π + 0.76π·2/4 = 0.5π, which is straight
                // up. Each lump starts 0.4 out along its own direction.
                Fix angle = Fix.Pi * (Fix)0.12 + Fix.Pi * (Fix)0.76 * (Fix)i / (Fix)(CancerTuning.FalloutLumps - 1) + CancerRandom.Range(-(Fix)0.12, (Fix)0.12);
                Fix speed = CancerRandom.Range(CancerTuning.FalloutSpeedMin, CancerTuning.FalloutSpeedMax);
                Add(new Particle { Pos = at + new Vec2(angle) * (Fix)0.4, Vel = new Vec2(angle) * speed, Owner = owner, Lump = true });
                DebugLumps++;
            }
        }

        private static void Add(Particle p)
        {
            particles.Add(p);
            // The visual is created after the particle is listed, and it receives the particle
            // itself.
            p.Visual = FalloutVisual.Create(p);
        }

        // shock push on every slime in range, then a rain of drops over the spot
        public static void Nuke(Vec2 at, int owner)
        {
            Fix radius = CancerTuning.NukeShockRadius;
            foreach (Player player in PlayerHandler.Get().PlayerList())
            {
                if (player == null || !player.IsAlive) continue;
                Vec2 offset = player.Position - at;
                Fix dist = Vec2.Magnitude(offset);
                if (dist >= radius) continue;
                SlimeController slime = PlayerKill.SlimeOf(player);
                if (slime == null || slime.IsDestroyed || !slime.gameObject.activeInHierarchy || slime.playerPhysics == null || slime.body == null) continue;
                // Adds a 0.4 upward bias before normalizing. Within 0.05 of the blast the offset
                // is too short to divide by, so the push goes straight up.
                Vec2 dir = Vec2.NormalizedSafe(dist > (Fix)0.05 ? offset / dist + new Vec2(Fix.Zero, (Fix)0.4) : Vec2.up);
                // Falls off linearly to zero at the radius. At half the radius, the slime gets
                // half of NukeShockPower.
                Fix power = CancerTuning.NukeShockPower * (Fix.One - dist / radius);
                // A grounded slime is ungrounded before the velocity is added.
                if (slime.playerPhysics.IsGrounded()) slime.playerPhysics.UnGround(true, true);
                slime.body.selfImposedVelocity += dir * power;
                DebugShockPushes++;
            }
            // Drops start on the next Tick; NukeRainTime sets how long this spot emits.
            rains.Add(new Rain { Center = at, Left = CancerTuning.NukeRainTime, Owner = owner });
        }

        public static void ScheduleMitosis(Vec2 at, int owner, int itemOwner, Fix scale)
        {
            // The due time is measured from the current clock, so time that stands still also
            // delays the split.
            pending.Add(new Mitosis { At = clock + CancerTuning.MitosisDelay, Pos = at, Owner = owner, ItemOwner = itemOwner, Scale = scale });
        }

        // the stock mine prefab, found through the ability icon list and cached
        private static BoplBody MinePrefab()
        {
            if (minePrefab != null) return minePrefab;
            NamedSpriteList icons = SteamManager.instance != null ? SteamManager.instance.abilityIcons : null;
            if (icons == null) return null;
            // Takes the first icon whose ThrowItem or ThrowItem2 prefab carries a Mine component.
            foreach (NamedSprite sprite in icons.sprites)
            {
                GameObject go = sprite.associatedGameObject;
                if (go == null) continue;
                ThrowItem thrower = go.GetComponent<ThrowItem>();
                if (thrower != null && thrower.GrenadePrefab != null && thrower.GrenadePrefab.GetComponent<Mine>() != null)
                    return minePrefab = thrower.GrenadePrefab;
                ThrowItem2 thrower2 = go.GetComponent<ThrowItem2>();
                if (thrower2 != null && thrower2.ItemPrefab != null && thrower2.ItemPrefab.GetComponent<Mine>() != null)
                    return minePrefab = thrower2.ItemPrefab;
            }
            return null;
        }

        private static void Divide(Mitosis m)
        {
            BoplBody prefab = MinePrefab();
            // With no prefab, the entry is already out of pending, so this division is dropped.
            if (prefab == null) return;
            Player itemOwner = PlayerHandler.Get().GetPlayer(m.ItemOwner);
            for (int i = 0; i < 2; i++)
            {
                // One child goes left and one right, each angled upward by 0.7 ± 0.15 before
                // normalizing. Each spawns 0.6 out from the parent.
                Vec2 dir = Vec2.NormalizedSafe(new Vec2(i == 0 ? -Fix.One : Fix.One, (Fix)0.7 + CancerRandom.Range(-(Fix)0.15, (Fix)0.15)));
                BoplBody mine = FixTransform.InstantiateFixed<BoplBody>(prefab, m.Pos + dir * (Fix)0.6);
                // Scales relative to the parent's scale, so each generation is MitosisScale times
                // the size of the one before.
                mine.Scale = m.Scale * CancerTuning.MitosisScale;
                mine.StartVelocity = dir * CancerTuning.MitosisSpeed;
                Item item = mine.GetComponent<Item>();
                if (item != null) item.OwnerId = m.ItemOwner;
                Mine mineComp = mine.GetComponent<Mine>();
                if (mineComp != null && itemOwner != null && itemOwner.Color != null) mineComp.SetMaterial(itemOwner.Color);
                CancerItems.MarkMine(mine.gameObject, m.Owner, 1);
            }
            DebugMitosis++;
            RadioactiveLook.Burst((Vector2)m.Pos, 2f, RadioactiveLook.Style.Mitosis);
        }

        public static void Tick(Fix dt)
        {
            // While time is stopped, nothing here advances: not the clock, not rain timers, not
            // particles.
            if (GameTime.IsTimeStopped()) return;
            InitLayers();
            clock += dt;
            DetPhysics det = DetPhysics.Get();
            if (particles.Count > 0) TickParticles(det, dt);

            // Walks backward so that RemoveAt does not skip the next emitter.
            for (int i = rains.Count - 1; i >= 0; i--)
            {
                Rain rain = rains[i];
                rain.Left -= dt;
                rain.Acc += dt * CancerTuning.NukeRainRate;
                // Example: with a rate of 30 and dt 0.02, Acc gains 0.6 per tick. The second tick
                // reaches 1.2, which emits one drop and leaves 0.2.
                while (rain.Acc >= Fix.One)
                {
                    rain.Acc -= Fix.One;
                    Vec2 pos = rain.Center + new Vec2(CancerRandom.Range(-CancerTuning.NukeRainWidth, CancerTuning.NukeRainWidth), CancerTuning.NukeRainHeight);
                    Add(new Particle { Pos = pos, Vel = new Vec2(CancerRandom.Range(-(Fix)2L, (Fix)2L), -CancerTuning.RainSpeed), Owner = rain.Owner });
                    DebugDrops++;
                }
                // The emitter still spawns on its final tick before it is removed.
                if (rain.Left <= Fix.Zero) rains.RemoveAt(i);
            }

            for (int i = 0; i < pending.Count; i++)
            {
                // Removing an entry shifts the list down, so i is stepped back to check the entry
                // that moved into this slot.
                if (pending[i].At > clock) continue;
                Mitosis due = pending[i];
                pending.RemoveAt(i);
                i--;
                Divide(due);
            }
        }

        private static void TickParticles(DetPhysics det, Fix dt)
        {
            List<Player> players = PlayerHandler.Get().PlayerList();
            foreach (Particle p in particles)
            {
                if (p.Dead) continue;
                p.Life += dt;
                if (p.Lump) p.Vel += new Vec2(Fix.Zero, -CancerTuning.FalloutGravity * dt);
                Vec2 step = p.Vel * dt;
                Fix len = Vec2.Magnitude(step);
                // A zero-length step skips all hit tests for this tick.
                if (len <= Fix.Zero) continue;
                Vec2 dir = step / len;

                // swept hit against every live, vulnerable player
                foreach (Player player in players)
                {
                    if (player == null || !player.IsAlive) continue;
                    // The reach is 0.45 for lumps and 0.3 for drops, plus 0.75 × player scale. A
                    // scale-1 player is therefore hit by a lump within 1.2.
                    Fix reach = (p.Lump ? (Fix)0.45 : (Fix)0.3) + (Fix)0.75 * player.Scale;
                    Vec2 toPlayer = player.Position - p.Pos;
                    // Projects the player onto this tick's path, clamped to the segment, and tests
                    // the squared distance to that closest point.
                    Fix along = Fix.Clamp(Vec2.Dot(toPlayer, dir), Fix.Zero, len);
                    if (Vec2.SqrMagnitude(toPlayer - dir * along) > reach * reach) continue;
                    SlimeController slime = PlayerKill.SlimeOf(player);
                    PlayerCollision collision = slime != null ? slime.GetComponent<PlayerCollision>() : null;
                    // Invulnerable players are passed over, and the particle may still hit another
                    // player.
                    if (collision != null && collision.IsInvulnerable) continue;
                    if (p.Lump) Exposure.Add(player.Id, p.Owner, CancerTuning.FalloutExposure, Exposure.Source.Fallout);
                    else Exposure.Add(player.Id, p.Owner, CancerTuning.RainExposure, Exposure.Source.Rain);
                    p.Dead = true;
                    if (p.Lump) DebugLumpHits++;
                    else DebugRainHits++;
                    p.Visual?.Splash(false);
                    // A particle can hit at most one player, and a player hit stops it before any
                    // wall test.
                    break;
                }
                if (p.Dead) continue;

                // Casts against walls only, along the same step.
                RaycastInformation hit = det.RaycastToClosest(p.Pos, dir, len, wallMask);
                if (hit && hit.nearDist <= len)
                {
                    p.Pos = hit.nearPos;
                    p.Dead = true;
                    StickyRoundedRectangle ground = hit.pp.fixTrans != null ? hit.pp.fixTrans.GetComponent<StickyRoundedRectangle>() : null;
                    // Only lumps that land on undestroyed sticky ground leave a stain; rain drops
                    // just splash.
                    if (p.Lump && ground != null && !ground.IsDestroyed)
                    {
                        RadZones.Stain(ground, hit.nearPos, p.Owner, CancerTuning.FalloutStainRadius, CancerTuning.FalloutStainLife);
                        DebugLumpStains++;
                    }
                    p.Visual?.Splash(true);
                }
                else if (HasWater && p.Pos.y + step.y < Constants.WATER_HEIGHT)
                {
                    // A particle that would cross the water surface is pinned at water height and
                    // dies there.
                    p.Pos = new Vec2(p.Pos.x + step.x, Constants.WATER_HEIGHT);
                    p.Dead = true;
                    p.Visual?.Splash(false);
                }
                else
                {
                    p.Pos += step;
                    // Particles that hit nothing expire after 4 seconds of Life.
                    if (p.Life > (Fix)4L) p.Dead = true;
                }
            }

            // Removal happens after the foreach, because the list cannot change while it is being
            // enumerated.
            for (int i = particles.Count - 1; i >= 0; i--)
            {
                if (!particles[i].Dead) continue;
                particles[i].Visual?.Finish();
                particles.RemoveAt(i);
            }
        }

        public static void ResetAll()
        {
            // Visuals are finished before the lists are cleared. The cached prefab, the layers and
            // the debug counters are kept.
            foreach (Particle p in particles) p.Visual?.Finish();
            particles.Clear();
            rains.Clear();
            pending.Clear();
            clock = Fix.Zero;
        }
    }
}
