/*
 * Draws a grabber's tentacles and plays their effects. Attach builds one ArmView per grabber arm,
 * bursts debris and sounds at the first arm's root, and bumps a live count. After that, LateUpdate
 * reads each arm's root, tip, state and prey every frame and reshapes its view. The event methods
 * (Grabbed, Thrown, Popped and the rest) spawn debris and sounds and kick one arm's view so that
 * it waves harder and glows brighter for a moment. While an arm holds a player's slime, Squeeze
 * makes that slime's sprite throb and restores its scale afterwards; the component destroys itself
 * once the grabber is gone or no longer alive.
 */
using HarmonyLib;
using UnityEngine;
using MiraVia.Abilities.FreezeRay;

namespace MiraVia.Abilities.CancerBeam
{
    // =====================================================================
    //  The tentacles' look: one soft-body strip per arm, with suckers and a
    //  glowing tip. An arm that holds something wraps round it in a coil
    //  and squeezes it.
    // =====================================================================
    internal sealed class TentacleVisual : MonoBehaviour
    {
        /// <summary>
        /// Harmony field accessor that reads SlimeController's private "spriteRen" field. It is
        /// built once and shared by every instance, and Squeeze uses it to reach the held slime's
        /// sprite renderer.
        /// </summary>
        private static readonly AccessTools.FieldRef<SlimeController, SpriteRenderer> slimeRenRef =
            AccessTools.FieldRefAccess<SlimeController, SpriteRenderer>("spriteRen");

        /// <summary>
        /// Raised by one in each Attach and lowered in OnDestroy, clamped so it never goes below
        /// zero.
        /// </summary>
        internal static int Live;

        private SpikeTentacles.Grabber grabber;
        private ArmView[] views;
        /// <summary>
        /// Running time built from unclamped deltaTime; it drives every sine wave, sway and throb
        /// in this class.
        /// </summary>
        private float t;
        /// <summary>
        /// Counts down only while a player is held, so a hold that ends early leaves its leftover
        /// time for the next hold.
        /// </summary>
        private float creakTimer;
        private float dripTimer;

        /// <summary>
        /// Squeeze state: the renderer being squeezed, its scale before the throb, the last scale
        /// written to it, and whether a throb is active.
        /// </summary>
        private SpriteRenderer squeezed;
        private Vector3 squeezeBase;
        private Vector3 squeezeApplied;
        private bool squeezeOn;

        public static TentacleVisual Attach(SpikeTentacles.Grabber grabber)
        {
            GameObject go = new GameObject("MitarelMod_Tentacles");
            TentacleVisual v = go.AddComponent<TentacleVisual>();
            v.grabber = grabber;
            // Hole arms are the widest (0.9), Platform arms 0.76, and every other kind 0.7. Only
            // Hole arms are drawn with the pale palette.
            float baseWidth = grabber.Kind == SpikeTentacles.Kind.Hole ? 0.9f
                            : grabber.Kind == SpikeTentacles.Kind.Platform ? 0.76f : 0.7f;
            v.views = new ArmView[grabber.Arms.Length];
            for (int i = 0; i < grabber.Arms.Length; i++)
            {
                v.views[i] = new ArmView(go.transform, i, baseWidth,
                    grabber.Kind == SpikeTentacles.Kind.Hole);
            }
            Live++;

            // the ground bursts where they come out
            Vector2 root = (Vector2)grabber.Arms[0].Root;
            // The burst ring is larger for a Hole (6 against 2.5), grows at 3 and fades after 0.35
            // seconds.
            Debris ring = Debris.Spawn(CancerArt.BoldRing, root,
                grabber.Kind == SpikeTentacles.Kind.Hole ? 6f : 2.5f, Color.white,
                SortingLayer.NameToID("explosion"), 20);
            ring.Growth = 3f;
            ring.MaxLife = 0.35f;
            for (int i = 0; i < 12; i++)
            {
                Debris d = Debris.Spawn(CancerArt.Dot,
                    root + VisualRandom.InsideUnitCircle() * 0.5f,
                    VisualRandom.Range(0.15f, 0.3f), CancerArt.Toxic,
                    SortingLayer.NameToID("explosion"), 22);
                // Each droplet gets a random spread of up to 6 plus a fixed push of 3 along the
                // first arm's outward direction, so the spray leans the way the arms emerge.
                d.Velocity = VisualRandom.InsideUnitCircle() * 6f + (Vector2)grabber.Arms[0].Out * 3f;
                d.Gravity = 14f;
                d.MaxLife = 0.6f;
            }
            CancerSounds.Squelch(0.9f);
            CancerSounds.TentacleScreech();
            return v;
        }

        public void Grabbed(SpikeTentacles.Arm arm)
        {
            // Unity's overloaded equality makes a destroyed component compare equal to null, so
            // events that arrive after Remove do nothing.
            if (this == null) return;
            CancerSounds.Squelch(1f);
            CancerSounds.TentacleSlime();
            // The creak plays only when the grabbed prey is a player.
            if (arm.Prey == SpikeTentacles.Prey.Player)
                CancerSounds.Creak();
            Vector2 tip = (Vector2)arm.Tip;
            for (int i = 0; i < 8; i++)
            {
                Debris d = Debris.Spawn(CancerArt.Dot, tip, VisualRandom.Range(0.15f, 0.3f),
                    CancerArt.Toxic, SortingLayer.NameToID("explosion"), 45);
                d.Velocity = VisualRandom.InsideUnitCircle() * 5f;
                d.Gravity = 12f;
                d.MaxLife = 0.45f;
            }
            // Kick strengths differ per event (a grab 1, a lash 3). KickView keeps only the
            // strongest pending value.
            KickView(arm, 1f);
        }

        public void Thrown(SpikeTentacles.Arm arm)
        {
            if (this == null) return;
            CancerSounds.Whoosh();
            KickView(arm, 2f);
        }

        public void Popped(SpikeTentacles.Arm arm, bool player)
        {
            if (this == null) return;
            Vector2 tip = (Vector2)arm.Tip;
            int layer = SortingLayer.NameToID("explosion");
            CancerSounds.Squelch(1f);
            if (player)
            {
                for (int i = 0; i < 24; i++)
                {
                    // Every third piece is a tumor sprite and the others are dots; even-numbered
                    // pieces are toxic green and odd ones purple.
                    Debris d = Debris.Spawn(i % 3 == 0 ? CancerArt.Tumor : CancerArt.Dot, tip,
                        VisualRandom.Range(0.25f, 0.6f),
                        i % 2 == 0 ? CancerArt.Toxic : new Color(0.55f, 0.2f, 0.55f, 1f),
                        layer, 46);
                    // A normalized random direction times a speed of 6 to 16, plus an upward push
                    // of 4, so the gore fountains up before gravity 22 pulls it down.
                    d.Velocity = VisualRandom.InsideUnitCircle().normalized * VisualRandom.Range(6f, 16f)
                               + Vector2.up * 4f;
                    d.Gravity = 22f;
                    d.Spin = VisualRandom.Range(-600f, 600f);
                    d.MaxLife = VisualRandom.Range(0.6f, 1.1f);
                }
                Debris ring = Debris.Spawn(CancerArt.BoldRing, tip, 2f, Color.white, layer, 47);
                ring.Growth = 4f;
                ring.MaxLife = 0.35f;
                IceVisuals.ShakeCamera(0.5f);
                CancerSounds.Death();
            }
            KickView(arm, 1.5f);
        }

        public void Slammed(SpikeTentacles.Arm arm)
        {
            if (this == null) return;
            Vector2 at = (Vector2)arm.SlamAt;
            int layer = SortingLayer.NameToID("explosion");
            // The impact point sits 0.6 back from SlamAt, against the arm's outward direction.
            Vector2 impact = at - (Vector2)arm.Out * 0.6f;
            Debris ring = Debris.Spawn(CancerArt.BoldRing, impact, 1.6f, Color.white, layer, 47);
            ring.Growth = 5f;
            ring.MaxLife = 0.3f;
            for (int i = 0; i < 16; i++)
            {
                bool dirt = i % 2 == 0;
                Debris d = Debris.Spawn(CancerArt.Dot, impact, VisualRandom.Range(0.2f, 0.45f),
                    dirt ? new Color(0.55f, 0.5f, 0.42f, 1f) : CancerArt.Toxic, layer, 46);
                // The side vector is Out turned a quarter turn. Debris spreads up to 9 either way
                // sideways and 2 to 7 along Out, which makes a flat splash along the struck
                // surface.
                Vector2 side = new Vector2(-arm.Out.y, arm.Out.x);
                d.Velocity = side * VisualRandom.Range(-9f, 9f)
                           + (Vector2)arm.Out * VisualRandom.Range(2f, 7f);
                d.Gravity = 18f;
                d.MaxLife = VisualRandom.Range(0.35f, 0.7f);
            }
            IceVisuals.ShakeCamera(0.45f);
            CancerSounds.Hit();
            CancerSounds.Squelch(0.8f);
            KickView(arm, 2.5f);
        }

        public void Lashed(SpikeTentacles.Arm arm)
        {
            if (this == null) return;
            Debris ring = Debris.Spawn(CancerArt.BoldRing, (Vector2)arm.Tip, 1.2f, Color.white,
                SortingLayer.NameToID("explosion"), 47);
            ring.Growth = 4f;
            ring.MaxLife = 0.25f;
            CancerSounds.Whoosh();
            CancerSounds.Hit();
            KickView(arm, 3f);
        }

        public void Struggled(SpikeTentacles.Arm arm)
        {
            if (this == null) return;
            CancerSounds.Squeak();
            KickView(arm, 0.8f);
        }

        public void Escaped(SpikeTentacles.Arm arm)
        {
            if (this == null) return;
            CancerSounds.Squelch(1f);
            CancerSounds.Pfft();
            Vector2 tip = (Vector2)arm.Tip;
            for (int i = 0; i < 10; i++)
            {
                Debris d = Debris.Spawn(CancerArt.Dot, tip, VisualRandom.Range(0.15f, 0.3f),
                    CancerArt.Toxic, SortingLayer.NameToID("explosion"), 45);
                d.Velocity = VisualRandom.InsideUnitCircle() * 7f;
                d.Gravity = 12f;
                d.MaxLife = 0.5f;
            }
            KickView(arm, 3f);
        }

        public void Remove()
        {
            if (this == null) return;
            // Destroying the GameObject also tears down every strip, glow and sucker parented to
            // it, and it triggers OnDestroy.
            Destroy(gameObject);
        }

        private void KickView(SpikeTentacles.Arm arm, float k)
        {
            // Guards against events that come before views exist or name an arm index beyond the
            // views array.
            if (views != null && arm.Index < views.Length)
                views[arm.Index].Kick(k);
        }

        private void LateUpdate()
        {
            // The visual follows the grabber's life, so a missing or dead grabber removes it on
            // the next frame.
            if (grabber == null || !grabber.Alive)
            {
                Remove();
                return;
            }
            // The step is capped at 1/30 s so the arm springs do not overshoot after a long frame,
            // while t still advances by the full frame time.
            float dt = Mathf.Min(Time.deltaTime, 1f / 30f);
            t += Time.deltaTime;
            PlayerHandler handler = PlayerHandler.Get();
            bool holdingPlayer = false;
            for (int i = 0; i < views.Length; i++)
            {
                SpikeTentacles.Arm arm = grabber.Arms[i];
                Vector2 prey = Vector2.zero;
                float preyR = 0.5f;
                bool hasPrey = false;
                // A held player is looked up through the handler by arm.Player. The coil radius is
                // 0.85 × max(0.8, scale): scale 1 gives 0.85, and scale 0.5 is raised to 0.8,
                // giving 0.68.
                if (arm.Prey == SpikeTentacles.Prey.Player && handler != null)
                {
                    Player p = handler.GetPlayer(arm.Player);
                    if (p != null)
                    {
                        prey = (Vector2)p.Position;
                        preyR = 0.85f * Mathf.Max(0.8f, (float)p.Scale);
                        hasPrey = true;
                    }
                }
                else if (arm.Body != null && !arm.Body.IsDestroyed)
                {
                    // Reached for any non-player prey, and also for player prey when no handler
                    // exists. Only a live Body counts, and it always gets radius 0.5.
                    prey = (Vector2)arm.Body.position;
                    preyR = 0.5f;
                    hasPrey = true;
                }
                // An arm coils only when it has resolved prey and is in the Hold or Act state; in
                // every other state it stays an open curve.
                bool holding = hasPrey
                    && (arm.State == SpikeTentacles.State.Hold || arm.State == SpikeTentacles.State.Act);
                if (holding && arm.Prey == SpikeTentacles.Prey.Player)
                    holdingPlayer = true;
                views[i].Update(arm, (Vector2)arm.Root, (Vector2)arm.Out, (Vector2)arm.Tip,
                    holding, prey, preyR, t, dt);
            }

            // slime drips off the arms
            dripTimer -= Time.deltaTime;
            // The next drip is due after 0.12 to 0.3 s. The length check stops an empty arm list
            // from being indexed.
            if (dripTimer <= 0f && views.Length != 0)
            {
                dripTimer = VisualRandom.Range(0.12f, 0.3f);
                // Min keeps the index inside the array even if the random range returns its upper
                // bound.
                Vector2 at = views[Mathf.Min(views.Length - 1, (int)VisualRandom.Range(0f, views.Length))]
                    .RandomPoint();
                Debris drop = Debris.Spawn(CancerArt.Dot, at, VisualRandom.Range(0.14f, 0.24f),
                    new Color(0.55f, 0.95f, 0.2f, 1f), SortingLayer.NameToID("explosion"), 24);
                drop.Velocity = Vector2.down * 0.4f;
                drop.Gravity = 16f;
                drop.MaxLife = 0.9f;
                drop.Stretch = true;
            }

            // While any arm holds a player, a creak plays every 0.35 to 0.6 seconds.
            if (holdingPlayer)
            {
                creakTimer -= Time.deltaTime;
                if (creakTimer <= 0f)
                {
                    creakTimer = VisualRandom.Range(0.35f, 0.6f);
                    CancerSounds.Creak();
                }
            }
            Squeeze();
        }

        // the held player's sprite throbs in the coil
        private void Squeeze()
        {
            // Picks the first arm, in array order, that holds a live player slime in Hold or Act;
            // only that one slime is squeezed.
            SpriteRenderer ren = null;
            foreach (SpikeTentacles.Arm arm in grabber.Arms)
            {
                if (arm.Prey == SpikeTentacles.Prey.Player && arm.Slime != null && !arm.Slime.IsDestroyed
                    && (arm.State == SpikeTentacles.State.Hold || arm.State == SpikeTentacles.State.Act))
                {
                    ren = slimeRenRef(arm.Slime);
                    break;
                }
            }
            // A change of target, or no target at all, first gives the old sprite back its base
            // scale.
            if (ren != squeezed)
                StopSqueeze();
            if (ren == null)
                return;
            squeezed = ren;
            Vector3 scale = ren.transform.localScale;
            // The base is taken again when no throb is running, or when something else changed the
            // scale since the last write, so outside changes are adopted. With base (1,1,1), s = 1
            // gives (0.82, 1.22, 1) and s = −1 gives (1.18, 0.78, 1).
            if (!squeezeOn || scale != squeezeApplied)
                squeezeBase = scale;
            float s = Mathf.Sin(t * 9f);
            squeezeApplied = new Vector3(squeezeBase.x * (1f - 0.18f * s),
                                         squeezeBase.y * (1f + 0.22f * s),
                                         squeezeBase.z);
            ren.transform.localScale = squeezeApplied;
            squeezeOn = true;
        }

        private void StopSqueeze()
        {
            // The base is restored only if the scale is still exactly what Squeeze last wrote, so
            // a scale set by other code in the meantime is left alone.
            if (squeezeOn && squeezed != null && squeezed.transform.localScale == squeezeApplied)
                squeezed.transform.localScale = squeezeBase;
            squeezeOn = false;
            squeezed = null;
        }

        private void OnDestroy()
        {
            StopSqueeze();
            // Also runs when the scene destroys the object, so a squeezed sprite gets its scale
            // back in that case too.
            Live = Mathf.Max(0, Live - 1);
        }

        // =================================================================
        //  One arm: a chain of springy points chasing a bezier from the root
        //  to the tip, drawn as a strip behind (and, while coiling, in front
        //  of) what it holds.
        // =================================================================
        private sealed class ArmView
        {
            /// <summary>
            /// Number of simulated points along each arm, root first (index 0) and tip last (index
            /// 27).
            /// </summary>
            private const int N = 28;

            private readonly TentacleStrip back;
            private readonly TentacleStrip front;
            private readonly SpriteRenderer tipGlow;
            private readonly float baseWidth;
            /// <summary>
            /// Per-arm offset added to every sine, so arms do not wave in step.
            /// </summary>
            private readonly float phase;
            private readonly bool pale;
            private bool started;
            /// <summary>
            /// Smoothed tip that chases the simulated tip, so sudden tip jumps show as quick
            /// slides.
            /// </summary>
            private Vector2 visTip;
            /// <summary>
            /// Extra agitation from events; it decays at 3 per second and raises the wave size,
            /// glow size and glow alpha.
            /// </summary>
            private float kick;

            private readonly Vector2[] pos = new Vector2[N];
            private readonly Vector2[] vel = new Vector2[N];
            private readonly Vector2[] want = new Vector2[N];
            private readonly float[] width = new float[N];
            /// <summary>
            /// Eleven suckers, which matches the sampled points 4, 6, … 24 in Update.
            /// </summary>
            private readonly SpriteRenderer[] suckers = new SpriteRenderer[11];

            public ArmView(Transform parent, int index, float baseWidth, bool pale)
            {
                this.baseWidth = baseWidth;
                this.pale = pale;
                // Arms are spaced 1.7 radians apart in phase, plus a random offset of up to about
                // one full turn.
                phase = index * 1.7f + VisualRandom.Range(0f, 6.28f);
                int effect = SortingLayer.NameToID("effect");
                int explosion = SortingLayer.NameToID("explosion");
                // The back strip sits on the "effect" layer and the front strip, which is used
                // only for the coil, on "explosion". Each arm takes three orders (glow, strip,
                // suckers two above) so that arms stack without overlapping.
                back = new TentacleStrip(parent, effect, 56 + index * 3);
                front = new TentacleStrip(parent, explosion, 38 + index * 3);

                // The tip glow shares the back strip's layer, one order below it.
                tipGlow = new GameObject("MitarelMod_TentacleGlow").AddComponent<SpriteRenderer>();
                tipGlow.transform.SetParent(parent, false);
                tipGlow.sprite = IceArt.Glow;
                tipGlow.sharedMaterial = IceArt.DefaultSpriteMaterial;
                tipGlow.sortingLayerID = effect;
                tipGlow.sortingOrder = 55 + index * 3;

                for (int i = 0; i < suckers.Length; i++)
                {
                    SpriteRenderer sucker = new GameObject("MitarelMod_Sucker").AddComponent<SpriteRenderer>();
                    sucker.transform.SetParent(parent, false);
                    sucker.sprite = SickArt.Sucker;
                    sucker.sharedMaterial = IceArt.DefaultSpriteMaterial;
                    suckers[i] = sucker;
                }
            }

            public void Kick(float k)
            {
                // Kicks do not add up; a weaker kick during a stronger one changes nothing.
                kick = Mathf.Max(kick, k);
            }

            public Vector2 RandomPoint()
            {
                // Picks a point from the middle of the arm, roughly indices 4 to 25, and the clamp
                // keeps the index inside the point array.
                return pos[Mathf.Clamp((int)VisualRandom.Range(4f, 26f), 0, N - 1)];
            }

            public void Update(SpikeTentacles.Arm arm, Vector2 root, Vector2 outDir, Vector2 simTip,
                bool holding, Vector2 prey, float preyR, float t, float dt)
            {
                // On the first update every point and the smoothed tip start at the root, so the
                // arm visibly grows out.
                if (!started)
                {
                    visTip = root;
                    for (int i = 0; i < N; i++)
                        pos[i] = root;
                    started = true;
                }
                // Frame-rate independent smoothing: at 60 fps the tip closes about 31% of the gap
                // each frame.
                visTip = Vector2.Lerp(visTip, simTip, 1f - Mathf.Exp(-22f * dt));
                kick = Mathf.Max(0f, kick - dt * 3f);

                SpikeTentacles.State state = arm.State;
                // Length has a floor of 0.2 to avoid dividing by zero. Below 0.3 the direction
                // from root to tip is unreliable, so the arm's outward direction is used instead.
                float len = Mathf.Max(0.2f, Vector2.Distance(root, visTip));
                Vector2 dir = (visTip - root) / len;
                if (len < 0.3f)
                    dir = outDir;
                Vector2 side = new Vector2(-dir.y, dir.x);

                // while holding, the last stretch of the arm coils round the prey
                int wrapStart = N;
                Vector2 end = visTip;
                float wrapR = preyR;
                float wrapAngle = 0f;
                if (holding)
                {
                    // round(28 × 0.6) = 17. Points 0 to 17 follow the curve to the prey and points
                    // 17 to 27 form the coil.
                    wrapStart = Mathf.RoundToInt(N * 0.6f);
                    // The coil starts on the side of the prey that faces the root, at the prey's
                    // radius; that point becomes the curve's end.
                    Vector2 fromPrey = root - prey;
                    wrapAngle = Mathf.Atan2(fromPrey.y, fromPrey.x);
                    end = prey + new Vector2(Mathf.Cos(wrapAngle), Mathf.Sin(wrapAngle)) * wrapR;
                    len = Mathf.Max(0.2f, Vector2.Distance(root, end));
                }

                Vector2 endDir = (end - root).normalized;
                // At rest, idle or retracting, the end direction swings ±40° around the outward
                // direction instead of pointing at the tip.
                if (state == SpikeTentacles.State.Idle || state == SpikeTentacles.State.Rest
                    || state == SpikeTentacles.State.Retract)
                    endDir = Rotate(outDir, 40f * Mathf.Sin(t * 1.3f + phase));

                // The first control point goes out from the root along its facing and the second
                // leans back from the end, so the curve leaves the ground straight and curls into
                // its end.
                Vector2 c1 = root + outDir * len * 0.45f;
                Vector2 c2 = end - endDir * len * 0.35f;

                // Idle arms wave most, at 0.32; resting arms wave least, at 0.12.
                float wave;
                switch (state)
                {
                    case SpikeTentacles.State.Rest:
                        wave = 0.12f;
                        break;
                    case SpikeTentacles.State.Reach:
                        wave = 0.18f;
                        break;
                    case SpikeTentacles.State.Idle:
                        wave = 0.32f;
                        break;
                    default:
                        wave = 0.14f;
                        break;
                }
                wave += kick * 0.25f;

                int last = holding ? wrapStart : N - 1;
                for (int i = 0; i <= last; i++)
                {
                    // u covers 0 to 1 over the curve part only, so when holding, point 17 lands
                    // exactly on the coil's start.
                    float u = (float)i / Mathf.Max(1, last);
                    Vector2 w = Bezier(root, c1, c2, end, u);
                    // A wave travels along the arm, near zero at the root and growing with u,
                    // eased by (1 − 0.3u). It runs almost three times faster while reaching (14
                    // against 5).
                    float s = Mathf.Sin(u * 8.5f - t * (state == SpikeTentacles.State.Reach ? 14f : 5f) + phase)
                            * Mathf.Pow(u, 0.9f) * (1f - 0.3f * u);
                    // The wave's size follows the arm's length, capped at 4 so long arms do not
                    // flail too widely.
                    w += side * s * wave * Mathf.Min(len, 4f);
                    if (!holding && (state == SpikeTentacles.State.Idle || state == SpikeTentacles.State.Rest))
                    {
                        // The sway affects only the outer 35% of a free idle or resting arm; at
                        // the tip (u = 1) it reaches 0.6.
                        float sway = Mathf.Pow(Mathf.Max(0f, u - 0.65f) / 0.35f, 2f) * 0.6f
                                   * Mathf.Sin(t * 1.1f + phase);
                        w += side * sway;
                    }
                    want[i] = w;
                }

                if (holding)
                {
                    // The squeeze factor pulses between 0.92 and 1 at the same rate as the
                    // player's sprite throb.
                    float squeeze = 1f - 0.08f * (0.5f + 0.5f * Mathf.Sin(t * 9f));
                    // count is 11, so points 18 to 27 wind 1.15 turns clockwise from the start
                    // angle while the radius shrinks to 82%.
                    int count = N - wrapStart;
                    for (int i = 1; i < count; i++)
                    {
                        float u = (float)i / (count - 1);
                        float ang = wrapAngle - u * Mathf.PI * 2f * 1.15f;
                        float r = wrapR * (1f - 0.18f * u) * squeeze;
                        want[wrapStart + i] = prey + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * r;
                    }
                }

                // springs: stiff at the root, loose at the tip, tight in the coil
                pos[0] = root;
                // The root is pinned each frame, and each other point is pulled toward its target.
                vel[0] = Vector2.zero;
                for (int i = 1; i < N; i++)
                {
                    float u = i / (float)(N - 1);
                    // Stiffness blends from 520 at the root to 110 at the tip, or toward 900 for
                    // coil points. For example, point 17 (u ≈ 0.63) gets about 759 while holding.
                    float stiff = Mathf.Lerp(520f, holding && i >= wrapStart ? 900f : 110f, u);
                    vel[i] += (want[i] - pos[i]) * stiff * dt;
                    // Velocity is damped by exp(−16·dt) and then integrated into position, so the
                    // arm settles instead of ringing.
                    vel[i] *= Mathf.Exp(-16f * dt);
                    pos[i] += vel[i] * dt;
                }

                // A reaching arm thins as it stretches: length 2 keeps full width, while length
                // 5.2 would give 0.5 but is clamped to 0.62.
                float thin = state == SpikeTentacles.State.Reach ? Mathf.Clamp(2.6f / len, 0.62f, 1f) : 1f;
                for (int i = 0; i < N; i++)
                {
                    float u = i / (float)(N - 1);
                    // The arm tapers from baseWidth + 0.04 at the root to about 0.16 × baseWidth +
                    // 0.04 at the tip.
                    float wd = baseWidth * Mathf.Pow(1f - 0.9f * u, 0.8f) * thin + 0.04f;
                    // Held prey makes bulges run along the arm; a free arm only ripples faintly.
                    if (holding)
                        wd *= 1f + 0.14f * Mathf.Sin(u * 14f - t * 9f);
                    else
                        wd *= 1f + 0.05f * Mathf.Sin(u * 10f - t * 3f + phase);
                    width[i] = wd;
                }

                // Both strips share point wrapStart, so the curve behind the prey and the coil in
                // front of it join without a gap. The front strip is hidden whenever nothing is
                // held.
                back.Build(pos, width, 0, holding ? wrapStart : N - 1, pale);
                if (holding)
                    front.Build(pos, width, wrapStart, N - 1, pale);
                else
                    front.Hide();

                int suckerIndex = 0;
                for (int i = 4; i < 25 && suckerIndex < suckers.Length; i += 2, suckerIndex++)
                {
                    // The tangent comes from the neighbouring points, so each sucker lines up with
                    // the local bend.
                    Vector2 along = (pos[Mathf.Min(N - 1, i + 1)] - pos[Mathf.Max(0, i - 1)]).normalized;
                    Vector2 normal = new Vector2(-along.y, along.x);
                    SpriteRenderer sucker = suckers[suckerIndex];
                    // Suckers on the coil move to the front strip's layer so they are drawn over
                    // the prey along with it; all suckers sit two orders above their strip.
                    bool inFront = holding && i >= wrapStart;
                    sucker.sortingLayerID = inFront ? front.Layer : back.Layer;
                    sucker.sortingOrder = (inFront ? front.Order : back.Order) + 2;
                    // Each sucker sits on the same side of the strip, offset by a quarter of the
                    // local width.
                    sucker.transform.position = pos[i] - normal * width[i] * 0.24f;
                    sucker.transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(along.y, along.x) * Mathf.Rad2Deg);
                    float size = width[i] * 0.42f;
                    sucker.transform.localScale = new Vector3(size, size * 0.8f, 1f);
                    sucker.color = new Color(1f, 1f, 1f, 0.95f);
                    sucker.enabled = true;
                }
                for (; suckerIndex < suckers.Length; suckerIndex++)
                    suckers[suckerIndex].enabled = false;

                // Glow alpha swings between 0.15 and 0.55, plus up to 0.25 while kicked.
                float alpha = 0.35f + 0.2f * Mathf.Sin(t * 6f + phase) + 0.25f * Mathf.Min(1f, kick);
                // Dividing by the glow sprite's width makes its world size baseWidth × (2.2 +
                // kick); the 0.001 floor guards against a zero-width sprite.
                float glowScale = baseWidth * (2.2f + kick) / Mathf.Max(0.001f, IceArt.Glow.bounds.size.x);
                tipGlow.transform.position = pos[N - 1];
                tipGlow.transform.localScale = new Vector3(glowScale, glowScale, 1f);
                tipGlow.color = new Color(0.55f, 1f, 0.2f, alpha);
            }

            /// <summary>
            /// Rotates counterclockwise by the given degrees.
            /// </summary>
            private static Vector2 Rotate(Vector2 v, float deg)
            {
                float rad = deg * Mathf.Deg2Rad;
                float cos = Mathf.Cos(rad);
                float sin = Mathf.Sin(rad);
                return new Vector2(v.x * cos - v.y * sin, v.x * sin + v.y * cos);
            }

            /// <summary>
            /// Cubic Bezier in Bernstein form: the result is a at u = 0 and d at u = 1.
            /// </summary>
            private static Vector2 Bezier(Vector2 a, Vector2 b, Vector2 c, Vector2 d, float u)
            {
                float v = 1f - u;
                return v * v * v * a + 3f * v * v * u * b + 3f * v * u * u * c + u * u * u * d;
            }
        }
    }

    // =====================================================================
    //  Colours for a flesh strip: top, middle and belly bands, each as a
    //  dark/light pair.
    // =====================================================================
    internal struct StripPalette
    {
        /// <summary>
        /// Every preset below is fully opaque. Each band has a dark (0) and a light (1) colour.
        /// </summary>
        public Color Top0;
        public Color Top1;
        public Color Mid0;
        public Color Mid1;
        public Color Belly0;
        public Color Belly1;

        /// <summary>
        /// The standard green tentacle with a pinkish belly.
        /// </summary>
        public static readonly StripPalette Tentacle = new StripPalette
        {
            Top0 = new Color(0.16f, 0.28f, 0.1f, 1f),
            Top1 = new Color(0.3f, 0.6f, 0.14f, 1f),
            Mid0 = new Color(0.42f, 0.66f, 0.22f, 1f),
            Mid1 = new Color(0.75f, 1f, 0.42f, 1f),
            Belly0 = new Color(0.78f, 0.62f, 0.62f, 1f),
            Belly1 = new Color(0.95f, 0.9f, 0.78f, 1f)
        };

        /// <summary>
        /// A lighter, greyer take on the tentacle colours, picked for Hole arms through the pale
        /// flag.
        /// </summary>
        public static readonly StripPalette Pale = new StripPalette
        {
            Top0 = new Color(0.32f, 0.47f, 0.33f, 1f),
            Top1 = new Color(0.4f, 0.65f, 0.36f, 1f),
            Mid0 = new Color(0.56f, 0.76f, 0.44f, 1f),
            Mid1 = new Color(0.8f, 1f, 0.58f, 1f),
            Belly0 = new Color(0.82f, 0.68f, 0.68f, 1f),
            Belly1 = new Color(0.96f, 0.92f, 0.82f, 1f)
        };

        /// <summary>
        /// Green top over brown middle and belly bands.
        /// </summary>
        public static readonly StripPalette Root = new StripPalette
        {
            Top0 = new Color(0.22f, 0.4f, 0.12f, 1f),
            Top1 = new Color(0.32f, 0.55f, 0.16f, 1f),
            Mid0 = new Color(0.45f, 0.3f, 0.16f, 1f),
            Mid1 = new Color(0.55f, 0.38f, 0.2f, 1f),
            Belly0 = new Color(0.3f, 0.2f, 0.1f, 1f),
            Belly1 = new Color(0.38f, 0.26f, 0.14f, 1f)
        };

        /// <summary>
        /// Each band's two shades are close together, so this preset shows less contrast than the
        /// others.
        /// </summary>
        public static readonly StripPalette Flesh = new StripPalette
        {
            Top0 = new Color(0.35f, 0.5f, 0.15f, 1f),
            Top1 = new Color(0.42f, 0.6f, 0.18f, 1f),
            Mid0 = new Color(0.62f, 0.82f, 0.3f, 1f),
            Mid1 = new Color(0.7f, 0.88f, 0.36f, 1f),
            Belly0 = new Color(0.85f, 0.65f, 0.6f, 1f),
            Belly1 = new Color(0.9f, 0.72f, 0.66f, 1f)
        };
    }
}
