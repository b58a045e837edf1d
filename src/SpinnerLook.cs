/*
 * Draws a spinning rocket engine and splits a rock into a twin that later flies back and merges.
 * SpinnerLook is a free-standing effect made by Attach; the caller sets its Spin value, and each
 * frame draws copies, flames and blurs around the engine's ring. Once Finish is called, or the
 * engine or ring is destroyed, it fades for 0.6 s and then destroys itself. RockMitosis keeps a
 * static list of Pair records: Split adds a pair and creates its RockMitosisLook, and Tick
 * advances each pair on fixed-point time, calling the look's Return and then Finish. The look
 * reads the pair every frame and changes nothing in it, though it does tint the twin's sprite.
 */
using System.Collections.Generic;
using BoplFixedMath;
using HarmonyLib;
using MiraVia.Abilities.FreezeRay;
using MiraVia.Core;
using UnityEngine;

namespace MiraVia.Abilities.CancerBeam
{
    /// <summary>A rocket engine visually spins on its platform ring: two copies of the engine
    /// ride the ring while a green flame trails each, and a green blur spins around the ring.
    /// The engine can die under you, so it is all guarded on alive.</summary>
    internal sealed class SpinnerLook : MonoBehaviour
    {
        /// <summary>
        /// Reflection accessor for RocketEngine's private "srr" ring; Attach reads it once.
        /// </summary>
        private static readonly AccessTools.FieldRef<RocketEngine, StickyRoundedRectangle> srrRef
            = AccessTools.FieldRefAccess<RocketEngine, StickyRoundedRectangle>("srr");

        private RocketEngine engine;
        private StickyRoundedRectangle srr;
        /// <summary>
        /// Two engine copies for ring points 1 and 2; point 0 is the real engine.
        /// </summary>
        private readonly SpriteRenderer[] ghosts = new SpriteRenderer[2];
        /// <summary>
        /// One flame and one blur for each of the three ring points.
        /// </summary>
        private readonly SpriteRenderer[] flames = new SpriteRenderer[3];
        private readonly SpriteRenderer[] blurs = new SpriteRenderer[3];
        private SpriteRenderer engineRen;
        /// <summary>
        /// Engine colour at attach time, used as the tint base and restored in OnDestroy.
        /// </summary>
        private Color engineColor;
        private AudioSource whirr;
        /// <summary>
        /// t drives the flame flicker; turn adds up the blur rotation in degrees, 900 per second at
        /// Spin 1.
        /// </summary>
        private float t, turn;
        private float sparkTimer;
        /// <summary>
        /// -1 while running; once finishing it counts seconds up to 0.6.
        /// </summary>
        private float end = -1f;

        /// <summary>
        /// The sign picks the trail direction. Lerp clamps Spin to 0..1 for volume, but pitch,
        /// flame length, blur turn and spark speed use the raw value.
        /// </summary>
        public float Spin;

        /// <summary>
        /// The root is not parented to the engine, so it outlives the engine and can fade on its
        /// own. If the engine has no SpriteRenderer, the copies stay blank.
        /// </summary>
        public static SpinnerLook Attach(RocketEngine e)
        {
            var go = new GameObject("MitarelMod_Spinner");
            var l = go.AddComponent<SpinnerLook>();
            l.engine = e;
            l.srr = srrRef(e);
            l.engineRen = e.GetComponentInChildren<SpriteRenderer>();
            if (l.engineRen != null) l.engineColor = l.engineRen.color;

            // Flames, blurs and the pop ring all sort on the "explosion" layer, with flames (20)
            // above blurs (19).
            var fx = SortingLayer.NameToID("explosion");
            for (int i = 0; i < 2; i++)
            {
                var g = new GameObject("EngineCopy").AddComponent<SpriteRenderer>();
                g.transform.SetParent(go.transform, false);
                if (l.engineRen != null)
                {
                    g.sprite = l.engineRen.sprite;
                    g.sharedMaterial = l.engineRen.sharedMaterial;
                    g.sortingLayerID = l.engineRen.sortingLayerID;
                    g.sortingOrder = l.engineRen.sortingOrder;
                }
                l.ghosts[i] = g;
            }
            for (int i = 0; i < 3; i++)
            {
                l.flames[i] = l.Sprite(IceArt.Glow, fx, 20);
                l.blurs[i] = l.Sprite(CancerArt.BoldRing, fx, 19);
            }
            l.whirr = CancerSounds.StartWhirr();
            // one clean popping ring at the engine
            var ring = Debris.Spawn(CancerArt.BoldRing, e.transform.position, 3f, Color.white, fx, 22);
            ring.Growth = 3f;
            ring.MaxLife = 0.35f;
            return l;
        }

        /// <summary>
        /// Parts are parented to this object, so destroying it removes every part.
        /// </summary>
        private SpriteRenderer Sprite(Sprite sprite, int layer, int order)
        {
            var r = new GameObject("Part").AddComponent<SpriteRenderer>();
            r.transform.SetParent(transform, false);
            r.sprite = sprite;
            r.sharedMaterial = IceArt.DefaultSpriteMaterial;
            r.sortingLayerID = layer;
            r.sortingOrder = order;
            return r;
        }

        public void Finish()
        {
            // Unity's overloaded null check lets this be called on an already destroyed look, and
            // the end check stops a repeat call from restarting the fade.
            if (this != null && end < 0) end = 0f;
        }

        private void LateUpdate()
        {
            float dt = Time.deltaTime;
            t += dt;
            turn += dt * 900f * Spin;

            float fade = 1f;
            // The fade runs linearly over 0.6 s; for example end 0.3 gives fade 0.5, and at 0.6
            // the object is destroyed.
            if (end >= 0f)
            {
                end += dt;
                fade = 1f - Mathf.Clamp01(end / 0.6f);
                if (end >= 0.6f) { Destroy(gameObject); return; }
            }
            // Once the engine or ring is gone, nothing below runs, so the parts keep their last
            // pose and colour until the 0.6 s timer destroys them.
            if (engine == null || engine.IsDestroyed || srr == null || srr.IsDestroyed)
            {
                Finish();
                return;
            }
            if (whirr != null)
            {
                // Spin 0.5 gives pitch 1.25 and volume 0.35.
                whirr.pitch = 0.7f + 1.1f * Spin;
                whirr.volume = Mathf.Lerp(0.15f, 0.55f, Spin) * fade;
            }
            // At full fade the engine is tinted 60% of the way to green, keeping its own alpha.
            if (engineRen != null)
                engineRen.color = Color.Lerp(engineColor, new Color(0.55f, 1f, 0.35f, engineColor.a), 0.6f * fade);

            // circ is the ring's perimeter and ePos is the engine's distance along it, both in the
            // ring's own path units.
            float circ = (float)srr.Circumference();
            float ePos = (float)engine.LocalPlatformPosition;
            Vector2 ringCenter = srr.transform.position;
            // Width of the glow sprite, used to turn world lengths into scale.
            float gw = IceArt.Glow.bounds.size.x;

            // The three points sit a third of the perimeter apart, starting at the engine. With
            // circ 12 and ePos 10, the edges are 10, 2 (14 wrapped) and 6.
            for (int i = 0; i < 3; i++)
            {
                // points 1 and 2 carry the two engine copies; every point trails a flame
                float edge = Mathf.Repeat(ePos + i * circ / 3f, circ);
                Vector2 p = (Vector2)srr.PositionFromLocalPlayerPos((Fix)edge, Fix.Zero);
                Vector2 n = ((Vector2)srr.currentNormal((Vec2)p)).normalized;
                // The tangent is the normal turned 90° counter-clockwise, flipped when Spin is
                // negative.
                Vector2 tangent = new Vector2(-n.y, n.x) * (Spin >= 0 ? 1f : -1f);

                if (i > 0)
                {
                    var g = ghosts[i - 1];
                    // Each copy sits 0.6 out along the normal, and the -90° turns the sprite's up
                    // axis to face outward.
                    g.transform.position = p + n * 0.6f;
                    g.transform.rotation = Quaternion.Euler(0, 0, Mathf.Atan2(n.y, n.x) * Mathf.Rad2Deg - 90f);
                    if (engineRen != null) g.transform.localScale = engineRen.transform.lossyScale;
                    g.color = new Color(0.6f, 1f, 0.4f, fade);
                }

                // the flame trails behind the point, flickering green
                float flick = 0.8f + 0.2f * Mathf.Sin(t * 41f + i);
                float len = (1.6f + 2.4f * Spin) * flick;
                // The flame is centred half its length behind the point, so its tail ends len
                // behind.
                flames[i].transform.position = p + n * 0.6f - tangent * len * 0.5f;
                flames[i].transform.rotation = Quaternion.Euler(0, 0,
                    Mathf.Atan2(tangent.y, tangent.x) * Mathf.Rad2Deg);
                // Stretches the glow to len world units long and 0.7 thick.
                flames[i].transform.localScale = new Vector3(len / gw, 0.7f / gw, 1f);
                flames[i].color = new Color(0.55f, 1f, 0.35f, 0.85f * fade);

                // a green blur spins around the ring's centre
                float d = Vector2.Distance(ringCenter, p) * 2.1f;
                blurs[i].transform.position = ringCenter;
                blurs[i].transform.rotation = Quaternion.Euler(0, 0, turn + i * 120f);
                blurs[i].transform.localScale = new Vector3(d, d * (0.95f - 0.05f * i), 1f);
                blurs[i].color = new Color(0.8f, 1f, 0.7f, 0.25f * Spin * fade);
            }

            // Above Spin 0.3, a spark spawns about every 0.03 s at a random perimeter point. It
            // flies counter-clockwise, at right angles to the radius, at 14 × Spin.
            sparkTimer -= dt;
            if (Spin > 0.3f && sparkTimer <= 0f)
            {
                sparkTimer = 0.03f;
                float edge = VisualRandom.Range(0f, circ);
                Vector2 p = (Vector2)srr.PositionFromLocalPlayerPos((Fix)edge, Fix.Zero);
                Vector2 radial = p - ringCenter;
                Vector2 spark = new Vector2(-radial.y, radial.x).normalized; // along the spin
                var s = Debris.Spawn(CancerArt.Dot, p, 0.2f, CancerArt.Core,
                    SortingLayer.NameToID("explosion"), 21);
                s.Velocity = spark * 14f * Spin;
                s.MaxLife = 0.3f;
                s.Stretch = true;
            }
        }

        /// <summary>
        /// Removes the whirr source and restores the engine's own colour.
        /// </summary>
        private void OnDestroy()
        {
            if (whirr != null) Destroy(whirr.gameObject);
            if (engineRen != null) engineRen.color = engineColor;
        }
    }

    /// <summary>Splits a rock into itself and a twin that flies off sideways; once the rock is
    /// gone, exiting or enough time has passed, the twin flies back and merges.</summary>
    internal static class RockMitosis
    {
        /// <summary>
        /// Per-split record shared by Tick and the look. Age counts fixed time since the split and
        /// ReturnAge counts time since the return began. MergeAt is set before Finish(true) reads
        /// it.
        /// </summary>
        internal sealed class Pair
        {
            public BounceBall Rock;
            public BoplBody RockBody;
            public BoplBody Twin;
            public int PlayerId;
            public int Owner;
            public Fix Age;
            public Fix ReturnAge;
            public bool Returning;
            public bool Merged;
            public Vec2 MergeAt;
            public RockMitosisLook Look;
            /// <summary>
            /// Twin colliders disabled by StartReturn, collected as they are turned off.
            /// </summary>
            public readonly List<MonoBehaviour> TwinColliders = new List<MonoBehaviour>();
        }

        private static readonly AccessTools.FieldRef<BounceBall, bool> exitingRef
            = AccessTools.FieldRefAccess<BounceBall, bool>("IsExiting");

        /// <summary>Counts how many twins have merged back.</summary>
        internal static int DebugMerges;

        /// <summary>
        /// Pairs for every rock. Tick walks it backwards, so RemoveAt does not skip entries.
        /// </summary>
        private static readonly List<Pair> pairs = new List<Pair>();

        private static readonly Fix TwinSpeed = (Fix)14L;  // kicked out sideways to the bolt
        private static readonly Fix RockKick  = (Fix)8L;   // and the rock recoils
        /// <summary>
        /// The twin gets 90% of the rock's scale.
        /// </summary>
        private static readonly Fix TwinScale = (Fix)0.9;
        /// <summary>
        /// Cap on the twin's speed on its way back.
        /// </summary>
        private static readonly Fix ReturnSpeed = (Fix)38L;
        private static readonly Fix MaxReturn = (Fix)0.8;  // longest the way back may take
        private static readonly Fix MaxSplit  = (Fix)12L;  // after this long it comes back anyway

        internal static IReadOnlyList<Pair> All => pairs;

        /// <summary>
        /// A returning pair no longer counts, so a rock can be split again while its old twin is
        /// still flying home.
        /// </summary>
        public static bool IsSplit(BounceBall rock)
        {
            foreach (var p in pairs) if (p.Rock == rock && !p.Returning) return true;
            return false;
        }

        /// <summary>Splits a live rock: a twin is kicked out sideways to the bolt and a look
        /// draws the pair. Only a rock that is not already split and not exiting.</summary>
        public static bool Split(BounceBall rock, int playerId, int owner, Vec2 boltDir)
        {
            // The null check must come first, because IsSplit and the reflected IsExiting read the
            // rock.
            if (rock == null || IsSplit(rock) || exitingRef(rock)) return false;
            var prefab = GamePrefabs.RockClone;
            var body = rock.GetComponent<BoplBody>();
            if (prefab == null || body == null || body.IsDestroyed) return false;

            // A zero bolt direction falls back to right.
            var dir = Vec2.NormalizedSafe(boltDir);
            if (dir == Vec2.zero) dir = Vec2.right;
            // side is the bolt turned counter-clockwise and flipped so it never points down. A
            // bolt going right or left both give (0,1); a bolt going up gives (-1,0), which is
            // kept.
            var side = new Vec2(-dir.y, dir.x);
            if (side.y < Fix.Zero) side = -side;

            Fix scale = body.Scale;
            var circle = rock.GetComponent<DPhysicsCircle>();
            var twin = FixTransform.InstantiateFixed(prefab, body.position, body.rotation);
            // The twin spawns 1.1 world radii away along side; without a circle the body scale
            // stands in for the radius. For example, radius 1 at scale 2 puts it 2.2 away.
            twin.position = body.position + side * (circle != null ? circle.radius * circle.Scale : scale) * (Fix)1.1;
            // The twin is pushed +14 along side and the rock recoils -8, each on top of the rock's
            // current velocity.
            twin.velocity = body.velocity + side * TwinSpeed;
            twin.Scale = scale * TwinScale;
            body.velocity = body.velocity - side * RockKick;
            DetPhysics.Get().AddObjectToDeleteList(twin.GetFixTransform(), 1800);

            var twinRen = twin.GetComponent<SpriteRenderer>();
            var rockRen = rock.GetComponent<SpriteRenderer>();
            if (twinRen != null && rockRen != null) twinRen.material = rockRen.material;
            var boom = twin.GetComponent<Explosion>();
            // The twin's explosion is credited to the splitting player.
            if (boom != null) boom.PlayerOwnerId = playerId;

            var pair = new Pair { Rock = rock, RockBody = body, Twin = twin, PlayerId = playerId, Owner = owner };
            pairs.Add(pair);
            // The look is created after the pair is listed and filled in, since it reads the
            // pair's bodies at once.
            pair.Look = RockMitosisLook.Create(pair);
            return true;
        }

        public static void Tick(Fix dt)
        {
            // While time is stopped, nothing advances and the ages stay frozen.
            if (pairs.Count == 0 || GameTime.IsTimeStopped()) return;
            for (int i = pairs.Count - 1; i >= 0; i--)
            {
                var p = pairs[i];
                // A twin destroyed by any means drops its pair with no merge effect.
                if (p.Twin == null || p.Twin.IsDestroyed)
                {
                    p.Look?.Finish(false);
                    pairs.RemoveAt(i);
                    continue;
                }
                p.Age += dt;
                // The rock counts as alive only when its object is active and its body is not
                // destroyed.
                bool rockAlive = p.Rock != null && p.Rock.gameObject.activeInHierarchy &&
                    p.RockBody != null && !p.RockBody.IsDestroyed;

                // The return starts once the rock is gone, is exiting, or the split is older than
                // MaxSplit.
                if (!p.Returning &&
                    (!rockAlive || exitingRef(p.Rock) || p.Age > MaxSplit))
                    StartReturn(p);

                if (p.Returning)
                {
                    p.ReturnAge += dt;
                    // If both the rock and the owner are gone, the target is the twin's own
                    // position, so dist is 0 and it merges at once.
                    var target = Target(p, rockAlive);
                    var delta = target - p.Twin.position;
                    Fix dist = Vec2.Magnitude(delta);
                    // A return lasting longer than MaxReturn forces a merge. MergeAt is the
                    // target, not where the twin is, so the pop is drawn at the target.
                    if (dist < (Fix)0.8 || p.ReturnAge > MaxReturn)
                    {
                        p.MergeAt = target;
                        p.Merged = true;
                        DebugMerges++;
                        p.Look?.Finish(true);
                        Updater.DestroyFix(p.Twin.gameObject);
                        pairs.RemoveAt(i);
                        continue;
                    }
                    // Speed is capped at dist/dt so one step cannot overshoot. For example, dist
                    // 0.9 at dt 1/60 allows 54, so the 38 cap applies.
                    p.Twin.velocity = delta / dist * Fix.Min(ReturnSpeed, dist / dt);
                }
            }
        }

        /// <summary>
        /// Only colliders that were enabled are turned off and recorded.
        /// </summary>
        private static void StartReturn(Pair p)
        {
            p.Returning = true;
            // it phases back: the twin stops being in anyone's way on the way home
            foreach (var c in p.Twin.GetComponentsInChildren<IPhysicsCollider>())
            {
                var mb = c as MonoBehaviour;
                if (mb != null && mb.enabled) { mb.enabled = false; p.TwinColliders.Add(mb); }
            }
            p.Look?.Return();
        }

        private static Vec2 Target(Pair p, bool rockAlive)
        {
            if (rockAlive) return p.RockBody.position; // meets the rock itself
            var owner = PlayerHandler.Get()?.GetPlayer(p.PlayerId);
            return (owner != null && owner.IsAlive) ? owner.Position : p.Twin.position;
        }

        /// <summary>
        /// Ends every look with no merge effect and empties the list; the twins themselves are left
        /// as they are.
        /// </summary>
        public static void ResetAll()
        {
            foreach (var p in pairs) p.Look?.Finish(false);
            pairs.Clear();
        }
    }

    /// <summary>The split drawn: a green glow on the rock and its half, a membrane between them
    /// while they are close, and when they meet a pop, rings and a green splat.
    /// On the effect sorting layer.</summary>
    internal sealed class RockMitosisLook : MonoBehaviour
    {
        /// <summary>
        /// Shared with RockMitosis and read every frame.
        /// </summary>
        private RockMitosis.Pair pair;
        private SpriteRenderer rockGlow;
        private SpriteRenderer twinGlow;
        private SpriteRenderer membrane;
        private SpriteRenderer membraneCore;
        private float t;
        private float moteTimer;
        /// <summary>
        /// Last drawn positions, reused when a body is gone.
        /// </summary>
        private Vector2 lastTwin;
        private Vector2 lastRock;
        private float end = -1f;

        /// <summary>
        /// The layer is looked up by name on each use.
        /// </summary>
        private static int Fx => SortingLayer.NameToID("effect");

        public static RockMitosisLook Create(RockMitosis.Pair p)
        {
            var go = new GameObject("MitarelMod_RockMitosis");
            var l = go.AddComponent<RockMitosisLook>();
            l.pair = p;
            // Make starts all four parts clear, so nothing shows until the first LateUpdate places
            // them.
            l.rockGlow = l.Make(IceArt.Glow, 5);
            l.twinGlow = l.Make(IceArt.Glow, 5);
            l.membrane = l.Make(IceArt.Glow, 6);
            l.membraneCore = l.Make(IceArt.Glow, 7);
            l.lastRock = p.RockBody != null ? (Vector2)p.RockBody.position : Vector2.zero;
            l.lastTwin = p.Twin != null ? (Vector2)p.Twin.position : l.lastRock;
            // the split itself
            RadioactiveLook.Burst(l.lastRock, 2.2f, RadioactiveLook.Style.Mitosis);
            CancerSounds.Grow();
            CancerSounds.Squelch(1f);
            return l;
        }

        private SpriteRenderer Make(Sprite s, int order)
        {
            var r = new GameObject("Part").AddComponent<SpriteRenderer>();
            r.transform.SetParent(transform, false);
            r.sprite = s;
            r.sharedMaterial = IceArt.DefaultSpriteMaterial;
            r.sortingLayerID = Fx;
            r.sortingOrder = order;
            r.color = Color.clear;
            return r;
        }

        /// <summary>
        /// Returns quietly if the look has already been destroyed.
        /// </summary>
        public void Return()
        {
            if (this == null) return;
            CancerSounds.TentacleSlime(); // they come back together
        }

        public void Finish(bool merged)
        {
            // The first call wins. A plain finish only fades over 0.25 s; a merge also pops at
            // MergeAt.
            if (this == null || end >= 0f) return;
            end = 0f;
            if (!merged) return;
            Vector2 at = (Vector2)pair.MergeAt;
            // the pop
            for (int i = 0; i < 3; i++)
            {
                var ring = Debris.Spawn(CancerArt.BoldRing, at, 3.2f + i * 0.8f,
                    new Color(0.75f, 1f, 0.55f, 0.9f), Fx, 28);
                ring.Growth = -2.6f;
                ring.MaxLife = 0.3f + i * 0.06f;
                ring.FadeIn = 0.05f;
            }
            var core = Debris.Spawn(IceArt.Glow, at, 3.5f, new Color(0.7f, 1f, 0.45f, 0.9f), Fx, 27);
            core.Growth = 1.2f;
            core.MaxLife = 0.3f;
            // green splat
            for (int i = 0; i < 14; i++)
            {
                // 14 drops scatter within 0.5 of the merge point and are thrown out with an upward
                // bias before gravity pulls them down.
                var d = Debris.Spawn(CancerArt.Dot, at + VisualRandom.InsideUnitCircle() * 0.5f,
                    VisualRandom.Range(0.15f, 0.32f), CancerArt.Toxic, Fx, 26);
                d.Velocity = VisualRandom.InsideUnitCircle() * 7f + Vector2.up * 3f;
                d.Gravity = 18f;
                d.MaxLife = VisualRandom.Range(0.4f, 0.8f);
            }
            IceVisuals.ShakeCamera(0.3f);
            CancerSounds.Gulp(); // it landed
            CancerSounds.Squelch(0.9f);
        }

        private void LateUpdate()
        {
            float dt = Time.deltaTime;
            t += dt;
            float fade = 1f;
            if (end >= 0f)
            {
                end += dt;
                // The fade runs over 0.25 s, for example 0.5 at end 0.125.
                fade = 1f - Mathf.Clamp01(end / 0.25f);
                if (end >= 0.25f) { Destroy(gameObject); return; }
            }
            bool twinAlive = pair.Twin != null && !pair.Twin.IsDestroyed;
            // Unlike Tick, the body is not checked here, only whether the rock object is active.
            bool rockAlive = pair.Rock != null && pair.Rock.gameObject.activeInHierarchy;
            Vector2 a = twinAlive ? (Vector2)pair.Twin.transform.position : lastTwin;
            // Without the rock, the rock end of the membrane follows the living owner, else the
            // last known point.
            Vector2 b = rockAlive ? (Vector2)pair.Rock.transform.position
                : (PlayerHandler.Get()?.GetPlayer(pair.PlayerId) is var pl && pl != null && pl.IsAlive
                    ? (Vector2)pl.Position : lastRock);
            // remember them: the look keeps drawing if a body is torn away
            lastTwin = a;
            lastRock = b;

            // Glow size is 1.3 times the world scale, at least 0.6, and 1 when the body is gone.
            // For example, scale 2 gives 2.6, and the glow is drawn 8.32 across.
            float ta = twinAlive ? Mathf.Max(0.6f, Mathf.Abs(pair.Twin.transform.lossyScale.x) * 1.3f) : 1f;
            float tb = rockAlive ? Mathf.Max(0.6f, Mathf.Abs(pair.Rock.transform.lossyScale.x) * 1.3f) : 1f;
            float breath = 0.75f + 0.25f * Mathf.Sin(t * 9f);
            float gw = Mathf.Max(0.001f, IceArt.Glow.bounds.size.x);

            // living haze: the rock and its copy breathe toxic
            Place(rockGlow, b, tb * 3.2f, new Color(0.45f, 1f, 0.25f, 0.45f * breath * fade * (rockAlive ? 1f : 0.4f)));
            Place(twinGlow, a, ta * 3.2f, new Color(0.45f, 1f, 0.25f, (pair.Returning ? 0.7f : 0.5f) * breath * fade));
            if (twinAlive && pair.Returning)
            {
                var tr = pair.Twin.GetComponent<SpriteRenderer>();
                // Each frame of the return, the twin's sprite is set to pale, partly see-through
                // green.
                if (tr != null) tr.color = new Color(0.75f, 1f, 0.6f, 0.65f);
            }

            // the membrane between them, stretched over the centres
            Vector2 d = a - b;
            float onDist = d.magnitude;
            // gap is the centre distance minus 0.45 of the two sizes. At distance 5 with both
            // sizes 1.3, gap is 3.83, so near is 0.23 while split and 0.77 while returning.
            float gap = Mathf.Max(0f, onDist - (tb + ta) * 0.45f);
            float near = pair.Returning ? Mathf.Clamp01(1.2f - gap / 9f)
                : Mathf.Clamp01(1f - gap / 5f); // only while they are close enough to meet
            if (onDist > 0.01f && near > 0f)
            {
                float ang = Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg;
                Vector2 mid = (b + a) * 0.5f;
                // Width grows with near squared, from 0.25 up to 1.6 times the smaller size.
                float ww = Mathf.Lerp(0.25f, Mathf.Min(tb, ta) * 1.6f, near * near);
                membrane.transform.position = mid;
                membrane.transform.rotation = Quaternion.Euler(0, 0, ang);
                // The membrane is 1.25 times the centre distance, so it overlaps past both
                // centres.
                membrane.transform.localScale = new Vector3(onDist * 1.25f / gw, ww * 1.6f / gw, 1f);
                membrane.color = new Color(0.5f, 0.95f, 0.3f, 0.55f * near * fade);
                membraneCore.transform.position = mid;
                membraneCore.transform.rotation = membrane.transform.rotation;
                membraneCore.transform.localScale = new Vector3(onDist * 1.05f / gw, ww * 0.5f / gw, 1f);
                membraneCore.color = new Color(0.85f, 1f, 0.7f, 0.6f * near * fade);
            }
            else
            {
                membrane.color = Color.clear;
                membraneCore.color = Color.clear;
            }

            // Motes stop once finishing or once the twin is gone.
            if (end >= 0f || !twinAlive) return;
            // spray off the half, mostly upward
            moteTimer -= dt;
            if (moteTimer <= 0f)
            {
                // One mote every 0.06 s, with a 35% chance of a falling drip as well.
                moteTimer = 0.06f;
                var m = Debris.Spawn(CancerArt.Dot, a + VisualRandom.InsideUnitCircle() * ta * 0.8f,
                    VisualRandom.Range(0.12f, 0.26f), CancerArt.Core, Fx, 9);
                m.Velocity = Vector2.up * VisualRandom.Range(0.8f, 2f) + VisualRandom.InsideUnitCircle();
                m.MaxLife = 0.6f;
                m.FadeStart = 0.4f;
                if (VisualRandom.Range(0f, 1f) < 0.35f)
                {
                    var drip = Debris.Spawn(CancerArt.Dot, a + Vector2.down * ta * 0.5f, 0.2f,
                        CancerArt.Toxic, Fx, 9);
                    drip.Velocity = Vector2.down;
                    drip.Gravity = 16f;
                    drip.MaxLife = 0.7f;
                    drip.Stretch = true;
                }
            }
        }

        /// <summary>
        /// Scales the glow so its world width equals size; the 0.001 floor avoids dividing by zero.
        /// </summary>
        private static void Place(SpriteRenderer r, Vector2 at, float size, Color c)
        {
            float gw = Mathf.Max(0.001f, IceArt.Glow.bounds.size.x);
            r.transform.position = at;
            r.transform.localScale = new Vector3(size / gw, size / gw, 1f);
            r.color = c;
        }
    }
}
