/*
 * Draws the visuals and sounds for one sickness event on one platform, reading the event's time,
 * step, count, chunks and drops each frame and rebuilding its sprites from pooled parts. Create
 * adds the component to a new object, then Setup records the platform's sprite renderers, their
 * colours and its sorting layer and top order before Begin plays the kind's opening sound or
 * splash. Each LateUpdate resets the sprite and label pools, hands off to the draw code for the
 * event's kind, hides whatever was not claimed and stores the step, count, victim and platform
 * position so the next frame can spot transitions. Finish starts a 0.35 s fade that ends in
 * destruction, and OnDestroy puts the platform's colours and look back.
 */
using System;
using System.Collections.Generic;
using BoplFixedMath;
using MiraVia.Abilities.FreezeRay;
using UnityEngine;

namespace MiraVia.Abilities.CancerBeam
{
    // Renders one sick effect on a platform. Purely visual.
    internal sealed class SickEventLook : MonoBehaviour
    {
        /// <summary>
        /// The event being drawn. Its fields are only read here; their changes from frame to frame
        /// drive what gets spawned.
        /// </summary>
        private SickEvents.Ev e;
        /// <summary>
        /// end stays at -1 until Finish sets it to 0; from then on LateUpdate adds frame time to
        /// it, and it drives the fade-out until it reaches 0.35 s.
        /// </summary>
        private float t, end = -1f;
        /// <summary>
        /// General-purpose countdowns whose meaning depends on the kind: a spawn interval in Melt
        /// and Magnet, a sound cooldown in Spikes, Legs and Wings, a pop kick in Boil, and -1 as a
        /// played-once marker in Clone.
        /// </summary>
        private float timer, timer2;
        /// <summary>
        /// The platform's own renderers, captured once in Setup, with pcol holding each one's
        /// original colour at the same index.
        /// </summary>
        private SpriteRenderer[] pren;
        /// <summary>
        /// Original colours, kept so PlatformAlpha scales from the true alpha rather than
        /// compounding each frame, and so RestorePlatform can put them back.
        /// </summary>
        private Color[] pcol;
        private SpriteRenderer mainRen;
        /// <summary>
        /// layer is the main renderer's sorting layer; hi is the highest sortingOrder on that
        /// layer, and parts drawn on the platform are placed relative to it.
        /// </summary>
        private int layer, hi;
        private SickPlatformLook plook;
        /// <summary>
        /// Number of pooled renderers claimed this frame. LateUpdate resets it to 0 and disables
        /// every pool entry past it once drawing is done.
        /// </summary>
        private int used;
        private int labelsUsed;
        /// <summary>
        /// Grows on demand and never shrinks; each entry is a child of this object, so it is
        /// destroyed along with it.
        /// </summary>
        private readonly List<SpriteRenderer> pool = new List<SpriteRenderer>();
        private readonly List<TextMesh> labels = new List<TextMesh>();
        /// <summary>
        /// Created lazily by EnsureStrips; only Legs and Roots use them.
        /// </summary>
        private TentacleStrip[] strips;
        /// <summary>
        /// Looping audio started in Begin for Magnet and Spin; its object is destroyed in
        /// OnDestroy.
        /// </summary>
        private AudioSource loop;

        // scratch buffers for tentacle builds
        private readonly Vector2[] pts = new Vector2[16];
        /// <summary>
        /// Scratch widths parallel to pts. Legs fills 9 entries and Roots 12, both within the 16
        /// slots.
        /// </summary>
        private readonly float[] widths = new float[16];

        /// <summary>
        /// Values of e.Count, e.Step, e.Victim and the platform position as of the end of the
        /// previous LateUpdate; a difference from the live event marks a one-frame transition.
        /// lastStep starts at 0 and lastVictim at -1, so a first frame already at step 1 or with a
        /// victim counts as a transition.
        /// </summary>
        private int lastCount;
        private int lastStep;
        private int lastVictim = -1;
        private Vector2 lastPos;
        /// <summary>
        /// Last known position of each drop, indexed in e.Drops order. An x of 1e9 marks a drop
        /// whose death splash has already played.
        /// </summary>
        private readonly List<Vector2> dropPos = new List<Vector2>();
        private Vector2 cloneFrom;
        /// <summary>
        /// Shared by every instance; loaded on the first Label call.
        /// </summary>
        private static Font font;

        /// <summary>
        /// Number of instances alive, raised in Create and lowered in OnDestroy, where it is kept
        /// from going below zero.
        /// </summary>
        internal static int Live;
        /// <summary>
        /// Number of instances ever created per kind; it is never decremented.
        /// </summary>
        internal static readonly int[] DebugShown = new int[SickEvents.KindCount];

        /// <summary>
        /// Looked up by name on every access. Off-platform sprites, labels and debris all draw on
        /// this layer.
        /// </summary>
        private static int Fx { get { return SortingLayer.NameToID("explosion"); } }

        /// <summary>
        /// The event has to be assigned before Setup runs, because Setup and Begin read e.P and
        /// e.Kind straight away.
        /// </summary>
        public static SickEventLook Create(SickEvents.Ev e)
        {
            var g = new GameObject("MitarelMod_SickEvent_" + e.Kind);
            var l = g.AddComponent<SickEventLook>();
            l.e = e;
            l.Setup();
            Live++;
            // The array is indexed by the kind's numeric value, so every Kind value must stay
            // below SickEvents.KindCount.
            DebugShown[(int)e.Kind]++;
            return l;
        }

        /// <summary>
        /// Runs once, from Create. It fills the colour snapshot and sorting values that every later
        /// draw depends on, then calls Begin.
        /// </summary>
        private void Setup()
        {
            var list = new List<SpriteRenderer>();
            // Renderers whose names carry the same prefix as the objects this class creates are
            // skipped, so those objects are never recorded or faded as platform graphics.
            foreach (var r in e.P.GetComponentsInChildren<SpriteRenderer>())
                if (r != null && !r.name.StartsWith("MitarelMod_")) list.Add(r);
            pren = list.ToArray();
            pcol = new Color[pren.Length];
            for (int i = 0; i < pren.Length; i++) pcol[i] = pren[i].color;
            mainRen = e.P.GetComponent<SpriteRenderer>();
            // Without a main renderer, drawing falls back to the Default layer with order 0.
            layer = mainRen != null ? mainRen.sortingLayerID : SortingLayer.NameToID("Default");
            hi = mainRen != null ? mainRen.sortingOrder : 0;
            // Example: the main renderer is at order 2 and a child on the same layer is at order
            // 5, so hi becomes 5 and Put draws on-platform parts from order 11 up.
            foreach (var r in pren) if (r.sortingLayerID == layer) hi = Mathf.Max(hi, r.sortingOrder);
            plook = e.P.GetComponentInChildren<SickPlatformLook>();
            // Seeded here so the first frame's Legs speed and Teleport's old spot are measured
            // from the platform, not from the origin.
            lastPos = e.P.transform.position;
            Begin();
        }

        /// <summary>
        /// Only the first call takes effect, because end is no longer negative after it. The this
        /// != null test uses Unity's overloaded equality, so a call on a destroyed component does
        /// nothing.
        /// </summary>
        public void Finish()
        {
            if (this != null && end < 0f) end = 0f;
        }

        /// <summary>
        /// Hands out the next pooled renderer, creating one under this object when the pool runs
        /// out. It resets sprite, sorting, flip, colour and rotation so the previous frame's use of
        /// that slot does not carry over.
        /// </summary>
        private SpriteRenderer Use(Sprite s, int sortLayer, int order)
        {
            SpriteRenderer r;
            // Slots are claimed in call order, so the same slot can hold a different part from
            // frame to frame.
            if (used < pool.Count) r = pool[used];
            else
            {
                r = new GameObject("MitarelMod_SickPart").AddComponent<SpriteRenderer>();
                r.transform.SetParent(transform, false);
                r.sharedMaterial = IceArt.DefaultSpriteMaterial;
                pool.Add(r);
            }
            used++;
            r.enabled = true;
            r.sprite = s;
            r.sortingLayerID = sortLayer;
            r.sortingOrder = order;
            r.flipX = false;
            r.color = Color.white;
            r.transform.rotation = Quaternion.identity;
            return r;
        }

        /// <summary>
        /// Scales the sprite so its world width equals size. Example: a sprite 0.5 units wide with
        /// size 2 gets a scale of 4 on both axes. On-platform parts sit on the platform layer at hi
        /// + 6 + order; other parts sit on the effect layer at 30 + order.
        /// </summary>
        private SpriteRenderer Put(Sprite s, Vector2 at, float size, Color c, float angle = 0f, int order = 0, bool onPlatform = true)
        {
            var r = Use(s, onPlatform ? layer : Fx, onPlatform ? hi + 6 + order : 30 + order);
            r.transform.position = at;
            r.transform.rotation = Quaternion.Euler(0f, 0f, angle);
            // The floor keeps the scale finite for a sprite with zero width.
            float baseSize = Mathf.Max(0.001f, s.bounds.size.x);
            r.transform.localScale = new Vector3(size / baseSize, size / baseSize, 1f);
            r.color = c;
            return r;
        }

        /// <summary>
        /// Claims a pooled 3D text label in the same way Use claims sprites. It returns null when
        /// the built-in font cannot be loaded; no caller here uses the result.
        /// </summary>
        private TextMesh Label(string text, Vector2 at, float size, Color c)
        {
            // If loading throws, font stays null and the next call tries again.
            if (font == null)
            {
                try { font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); }
                catch { return null; }
            }
            // New labels are set up once with the font, layout and sorting; reuse changes only
            // text, size, colour and position.
            TextMesh tm;
            if (labelsUsed < labels.Count) tm = labels[labelsUsed];
            else
            {
                var go = new GameObject("MitarelMod_SickText");
                go.transform.SetParent(transform, false);
                tm = go.AddComponent<TextMesh>();
                tm.font = font;
                tm.fontSize = 64;
                tm.anchor = TextAnchor.MiddleCenter;
                tm.alignment = TextAlignment.Center;
                tm.fontStyle = FontStyle.Bold;
                var mr = go.GetComponent<MeshRenderer>();
                mr.sharedMaterial = font.material;
                mr.sortingLayerID = Fx;
                mr.sortingOrder = 48;
                labels.Add(tm);
            }
            labelsUsed++;
            tm.gameObject.SetActive(true);
            tm.text = text;
            // With font size 64, a size of 1 gives a character size of 0.07.
            tm.characterSize = 0.07f * size;
            tm.color = c;
            tm.transform.position = at;
            return tm;
        }

        /// <summary>
        /// frac is the position along the platform surface as passed to SickEvents; the callers
        /// here use -0.48 to 0.48, with 0 at the middle.
        /// </summary>
        private Vector2 Top(float frac = 0f) { return (Vector2)SickEvents.Top(e.P, (Fix)frac); }
        private Vector2 Bottom(float frac)
        {
            return (Vector2)SickEvents.Bottom(e.P, (Fix)frac);
        }
        private Vector2 Normal() { return ((Vector2)SickEvents.Normal(e.P)).normalized; }
        /// <summary>
        /// Half-size on each axis, taken as e.P.rr's extents plus its radius.
        /// </summary>
        private float HalfWidth { get { return (float)(e.P.rr.CalcExtents().x + e.P.rr.radius); } }
        private float HalfHeight { get { return (float)(e.P.rr.CalcExtents().y + e.P.rr.radius); } }
        private Vector2 Center { get { return (Vector2)e.P.rr.position; } }

        // fade the PLATFORM graphics only; the sick effect is drawn on top of it
        private void PlatformAlpha(float a)
        {
            // Multiplies each original alpha, so a = 1 restores full opacity and a = 0 hides the
            // platform. The platform look's Visible value is set to match.
            for (int i = 0; i < pren.Length; i++)
                if (pren[i] != null)
                    pren[i].color = new Color(pcol[i].r, pcol[i].g, pcol[i].b, pcol[i].a * a);
            if (plook != null) plook.Visible = a;
        }

        /// <summary>
        /// Undoes every change the kinds make: colours from PlatformAlpha, Morph's scaling and
        /// Sleep's Asleep flag.
        /// </summary>
        private void RestorePlatform()
        {
            if (pren != null)
                for (int i = 0; i < pren.Length; i++)
                    if (pren[i] != null) pren[i].color = pcol[i];
            // Visible, Morph and Asleep go back to their neutral values: fully visible, unit
            // scale, awake.
            if (plook != null) { plook.Visible = 1f; plook.Morph = Vector2.one; plook.Asleep = false; }
        }

        /// <summary>
        /// Does nothing when the platform has no look component or the look has no face.
        /// </summary>
        private void Face(float eyeOpen, float mouthOpen, Vector2 look, bool wide = false, float mood = 0f)
        {
            if (plook != null && plook.Face != null) plook.Face.Express(eyeOpen, mouthOpen, look, wide, mood);
        }

        /// <summary>
        /// Returns the unit direction to the nearest living player other than the event's owner, or
        /// zero when there is none. Players 999 or more units away are never picked, because best
        /// starts at 999.
        /// </summary>
        private Vector2 LookAtNearest(Vector2 from)
        {
            var ph = PlayerHandler.Get();
            if (ph == null) return Vector2.zero;
            // Stays zero if no player qualifies, so the face then looks straight ahead.
            float best = 999f;
            Vector2 d = Vector2.zero;
            foreach (var pl in ph.PlayerList())
            {
                if (pl == null || !pl.IsAlive || pl.Id == e.Owner) continue;
                Vector2 to = (Vector2)pl.Position - from;
                if (to.magnitude < best) { best = to.magnitude; d = to.normalized; }
            }
            return d;
        }

        // visible break-up splash
        private void Splash(Vector2 at, Color c, int count, float speed)
        {
            // Each piece gets a random direction scaled by speed plus an upward push of 0.4 ×
            // speed, so the splash arcs up before gravity pulls it down.
            for (int i = 0; i < count; i++)
            {
                var d = Debris.Spawn(CancerArt.Dot, at, VisualRandom.Range(0.15f, 0.32f), c, Fx, 26);
                d.Velocity = VisualRandom.InsideUnitCircle() * speed + Vector2.up * speed * 0.4f;
                d.Gravity = 18f;
                d.MaxLife = VisualRandom.Range(0.4f, 0.8f);
            }
        }

        /// <summary>
        /// One-shot start cue for each kind. Kinds with no case here start silently. Only Magnet
        /// and Spin keep a looping sound.
        /// </summary>
        private void Begin()
        {
            var top = Top();
            switch (e.Kind)
            {
                case SickEvents.Kind.Tentacles:
                    Splash(top, CancerArt.Toxic, 14, 7f);
                    CancerSounds.Squelch(1f);
                    break;
                case SickEvents.Kind.Hiccup:
                    CancerSounds.Hiccup();
                    break;
                case SickEvents.Kind.Clone:
                    CancerSounds.Squelch(1f);
                    CancerSounds.Bubble(1f);
                    break;
                case SickEvents.Kind.Eye:
                    CancerSounds.Creak();
                    break;
                case SickEvents.Kind.Sneeze:
                    CancerSounds.Sneeze();
                    break;
                case SickEvents.Kind.Vomit:
                    CancerSounds.Retch();
                    break;
                case SickEvents.Kind.Flip:
                    CancerSounds.Creak();
                    break;
                case SickEvents.Kind.Morph:
                    CancerSounds.Grow();
                    break;
                case SickEvents.Kind.Sleep:
                    if (plook != null) plook.Asleep = true;
                    CancerSounds.Snore();
                    break;
                case SickEvents.Kind.Burst:
                    Splash(Center, CancerArt.Toxic, 24, 10f);
                    IceVisuals.ShakeCamera(0.5f);
                    CancerSounds.Squelch(1f);
                    CancerSounds.Death();
                    break;
                case SickEvents.Kind.Spikes:
                    CancerSounds.Shing();
                    break;
                case SickEvents.Kind.Magnet:
                    // When Inhale returns false, Magnet falls back to the whirr loop at half
                    // pitch.
                    if (!CancerSounds.Inhale()) { loop = CancerSounds.StartWhirr(); if (loop != null) loop.pitch = 0.5f; }
                    break;
                case SickEvents.Kind.Spin:
                    loop = CancerSounds.StartWhirr();
                    break;
                case SickEvents.Kind.Balloon:
                    CancerSounds.Grow();
                    break;
                case SickEvents.Kind.Melt:
                    CancerSounds.Shrink();
                    break;
                case SickEvents.Kind.Ghost:
                    CancerSounds.Ghost();
                    break;
                case SickEvents.Kind.Invisible:
                    CancerSounds.Teleport();
                    break;
                case SickEvents.Kind.Sticky:
                    CancerSounds.Squelch(0.8f);
                    break;
                case SickEvents.Kind.Quake:
                    CancerSounds.Quake();
                    break;
                case SickEvents.Kind.Legs:
                case SickEvents.Kind.Wings:
                case SickEvents.Kind.Roots:
                    CancerSounds.Creak();
                    break;
            }
        }

        /// <summary>
        /// Step 1 means the platform is hidden and its chunks are drawn as blobs, each tied to the
        /// centre by a stretched glow. On the frame Step moves from 1 back to another value, a
        /// squelch and splash play once.
        /// </summary>
        private void DrawBurst(float T, float fade)
        {
            bool shattered = e.Step == 1;
            PlatformAlpha(shattered ? 0f : 1f);
            if (!shattered)
            {
                // lastStep still holds last frame's value here, so this is true only on the first
                // frame after leaving step 1.
                if (lastStep == 1)
                {
                    CancerSounds.Squelch(1f);
                    Splash(Center, CancerArt.Toxic, 16, 6f);
                }
                return;
            }
            var c = Center;
            foreach (var ch in e.Chunks)
            {
                if (!ch.Alive) continue;
                var pos = (Vector2)ch.Pos;
                float wobble = 1f + 0.08f * Mathf.Sin(T * 8f + pos.x);
                // Blobs sit at order 23, above the strings at 22.
                var r = Put(CancerArt.Tumor, pos, 2f * wobble, new Color(0.75f, 1f, 0.55f, fade), T * 30f, 0, false);
                r.sortingOrder = 23;
                // toxic string from the blob back to the middle
                float dist = Vector2.Distance(pos, c);
                var mid = (pos + c) * 0.5f;
                var s = Put(IceArt.Glow, mid, 1f, new Color(0.5f, 0.85f, 0.25f, 0.45f * fade),
                    Mathf.Atan2(pos.y - c.y, pos.x - c.x) * Mathf.Rad2Deg, 0, false);
                float gw = IceArt.Glow.bounds.size.x;
                // The glow is stretched to 1.1 × the centre-to-chunk distance and rotated along
                // that line, so it reaches from the middle out to the blob.
                s.transform.localScale = new Vector3(dist * 1.1f / gw, 0.45f / gw, 1f);
                s.sortingOrder = 22;
            }
            // The sound fires on every frame whose T falls in this 0.1 s window.
            if (T > 3.4f && T < 3.5f) CancerSounds.Squelch(0.8f);
        }

        /// <summary>
        /// Fixed-rate spawning: one drip for every 0.04 s of elapsed time, whatever the frame rate.
        /// Starting from 0 with a 0.1 s frame, timer goes -0.1, -0.06, -0.02, 0.02, so three drips
        /// spawn.
        /// </summary>
        private void DrawMelt(float dt)
        {
            timer -= dt;
            // A long frame spawns several drips at once, which keeps the rate steady.
            while (timer <= 0f)
            {
                timer += 0.04f;
                var at = Bottom(VisualRandom.Range(-0.48f, 0.48f));
                var d = Debris.Spawn(CancerArt.Dot, at, VisualRandom.Range(0.2f, 0.42f),
                    new Color(0.55f, 0.85f, 0.2f, 1f), Fx, 24);
                d.Velocity = Vector2.down * VisualRandom.Range(0.5f, 2f);
                d.Gravity = 14f;
                d.MaxLife = 1.2f;
                d.Stretch = true;
            }
            timer2 -= dt;
            if (timer2 <= 0f) { timer2 = 0.7f; CancerSounds.Gurgle(0.6f); }
            Face(0.6f, 0.4f, Vector2.down, false, -1f);
        }

        /// <summary>
        /// Cones point out along the surface normal all the way around the platform, drawn just
        /// behind the platform at hi - 1.
        /// </summary>
        private void DrawSpikes(float T, float fade)
        {
            // grow rises from 0 to 1 between T = 0.15 and 0.3 s, and falls back to 0 between T =
            // 2.75 and 2.95 s; outside that span nothing is drawn.
            float grow = Mathf.Clamp01((T - 0.15f) / 0.15f) * Mathf.Clamp01((2.95f - T) / 0.2f);
            if (grow <= 0f) return;
            float circ = (float)e.P.Circumference();
            // One spike per 1.1 units of perimeter, clamped to 10–26. A perimeter of 15 gives 14
            // spikes.
            int spikes = Mathf.Clamp(Mathf.RoundToInt(circ / 1.1f), 10, 26);
            for (int i = 0; i < spikes; i++)
            {
                float start = i * circ / spikes;
                var pos = (Vector2)e.P.PositionFromLocalPlayerPos((Fix)start, Fix.Zero);
                Vector2 n = ((Vector2)e.P.currentNormal((Vec2)pos)).normalized;
                // (i × 37) mod 5 runs through 0–4, so spike length varies in a fixed pattern
                // between 1.1 and 1.45 units at full growth.
                float len = (1.1f + 0.35f * ((i * 37) % 5) / 4f) * grow;
                var r = Put(SickArt.Cone, pos - n * 0.15f, 1f, new Color(1f, 1f, 1f, fade),
                    Mathf.Atan2(n.y, n.x) * Mathf.Rad2Deg - 90f, -1, true);
                var sz = SickArt.Cone.bounds.size;
                r.transform.localScale = new Vector3(0.45f / sz.x, len / sz.y, 1f);
                r.sortingOrder = hi - 1;
            }
            // While e.Done holds any entries, the shing repeats at most every 0.4 s.
            if (e.Done.Count > 0 && timer <= 0f) { timer = 0.4f; CancerSounds.Shing(); }
            timer -= Time.deltaTime;
        }

        /// <summary>
        /// Dots spawn every 0.02 s on a ring 8–12 units out and fly inward with a sideways swirl.
        /// Every 0.35 s, a shrinking ring also spawns at the centre.
        /// </summary>
        private void DrawMagnet(float dt, float fade)
        {
            var c = Center;
            timer -= dt;
            while (timer <= 0f)
            {
                timer += 0.02f;
                float a = VisualRandom.Range(0f, Mathf.PI * 2f);
                var from = c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * VisualRandom.Range(8f, 12f);
                var d = Debris.Spawn(CancerArt.Dot, from, VisualRandom.Range(0.15f, 0.3f),
                    new Color(0.7f, 1f, 0.5f, 0.85f), Fx, 22);
                var inward = c - from;
                // An inward speed of 18 plus a tangential speed of 6.
                d.Velocity = inward.normalized * 18f + new Vector2(-inward.y, inward.x).normalized * 6f;
                // A life of distance / 19 makes each dot expire about when it reaches the centre;
                // a dot 9.5 units out lives 0.5 s.
                d.MaxLife = inward.magnitude / 19f;
                d.FadeIn = 0.1f;
                d.Stretch = true;
            }
            // a shrinking ring of "sucked"
            timer2 -= dt;
            if (timer2 <= 0f)
            {
                timer2 = 0.35f;
                var d = Debris.Spawn(CancerArt.BoldRing, c, 22f,
                    new Color(0.6f, 1f, 0.4f, 0.35f), Fx, 21);
                // Negative growth makes the 22-unit ring shrink over its 0.38 s life.
                d.Growth = -2.4f;
                d.MaxLife = 0.38f;
            }
            if (loop != null) loop.volume = 0.35f * fade;
            Face(1f, 0.8f, Vector2.zero, true);
        }

        /// <summary>
        /// Each rise in e.Count plays one cough puff. The face also holds a burst expression for
        /// 0.3 s, starting at a time derived from the count.
        /// </summary>
        private void DrawCough(float T)
        {
            // Expected time of the latest cough: 0.3 s, then 0.8 s more per cough. With Count = 3,
            // the burst face shows from T = 1.9 to 2.2 s.
            float burstAt = 0.3f + 0.8f * Mathf.Max(0, e.Count - 1);
            float sinceBurst = T - burstAt;
            bool burst = e.Count > 0 && sinceBurst >= 0f && sinceBurst < 0.3f;
            Face(burst ? 0.15f : 0.7f, burst ? 1f : 0.2f, Vector2.zero, burst, -1f);
            // Eight expanding glow puffs head out along the normal with random spread, and the
            // camera shakes.
            if (e.Count != lastCount)
            {
                CancerSounds.Cough();
                var at = Top() + Normal() * 0.5f;
                for (int i = 0; i < 8; i++)
                {
                    var d = Debris.Spawn(IceArt.Glow, at, VisualRandom.Range(1f, 1.8f),
                        new Color(0.5f, 0.85f, 0.3f, 0.55f), Fx, 24);
                    d.Velocity = (Normal() + VisualRandom.InsideUnitCircle() * 0.8f) * VisualRandom.Range(5f, 10f);
                    d.Drag = 3f;
                    d.Growth = 1.3f;
                    d.MaxLife = 0.8f;
                    d.FadeStart = 0.3f;
                }
                IceVisuals.ShakeCamera(0.25f);
            }
        }

        /// <summary>
        /// Three faint rings turn around the centre at 1200°/s in the direction of e.Sign, while
        /// the whirr's pitch and volume follow the same envelope.
        /// </summary>
        private void DrawSpin(float T, float fade)
        {
            // The envelope rises from 0 to 1 over the first 0.3 s, holds, then falls to 0 between
            // T = 2.2 and 3.0 s.
            float up = T < 2.2f ? Mathf.Clamp01(T / 0.3f) : Mathf.Clamp01(1f - (T - 2.2f) / 0.8f);
            for (int i = 0; i < 3; i++)
            {
                // The 120° offsets spread the three rings evenly.
                float deg = T * 1200f * (float)e.Sign + i * 120f;
                var r = Put(CancerArt.BoldRing, Center, 1f, new Color(0.85f, 1f, 0.7f, 0.25f * up * fade), deg, 0, false);
                // This overwrites Put's scale, so each ring is sized directly from the platform
                // width, and each inner ring is slightly flatter.
                r.transform.localScale = new Vector3(HalfWidth * 2.3f, HalfWidth * (2.1f - i * 0.15f), 1f);
                r.sortingOrder = 20;
            }
            // Pitch runs from 0.6 at rest to 1.5 at full spin.
            if (loop != null) { loop.pitch = 0.6f + 0.9f * up; loop.volume = 0.45f * up * fade; }
            Face(0.35f, 0.6f, new Vector2(Mathf.Cos(T * 20f), Mathf.Sin(T * 20f)), false, -1f);
        }

        /// <summary>
        /// A glow highlight is drawn on the platform every frame. On the frame Step goes from 0 to
        /// 1, air bursts out of one end.
        /// </summary>
        private void DrawBalloon(float T, float fade)
        {
            var n = Normal();
            var tanDir = new Vector2(n.y, -n.x);
            // The highlight sits toward the upper side, offset back from the tangent direction,
            // and is sized from the half-height.
            Put(IceArt.Glow, Center + n * HalfHeight * 0.4f - tanDir * HalfWidth * 0.4f,
                HalfHeight * 1.2f, new Color(1f, 1f, 1f, 0.35f * fade), 0f, 2);
            // The nose is the end of the platform in the tangent direction, and the puffs shoot
            // out along that same direction.
            if (e.Step == 1 && lastStep == 0)
            {
                CancerSounds.Pfft();
                CancerSounds.Shrink();
                var nose = Center + tanDir * HalfWidth;
                for (int i = 0; i < 20; i++)
                {
                    var d = Debris.Spawn(IceArt.Glow, nose, VisualRandom.Range(0.6f, 1.2f),
                        new Color(0.8f, 1f, 0.75f, 0.45f), Fx, 23);
                    d.Velocity = tanDir * VisualRandom.Range(6f, 14f) + VisualRandom.InsideUnitCircle() * 3f;
                    d.Drag = 2.5f;
                    d.Growth = 1f;
                    d.MaxLife = 0.6f;
                }
            }
            Face(1f, e.Step == 0 ? 0.15f : 0.9f, Vector2.zero, e.Step > 0, e.Step > 0 ? -1f : 0f);
        }

        /// <summary>
        /// Below step 2, the drops are drawn as eggs. At step 2 and above, they are drawn as
        /// hatched critters, with a one-time shell burst on the first such frame.
        /// </summary>
        private void DrawEggs(float T)
        {
            // Eggs only start wobbling after 1.6 s; the amplitude grows by 12° for each second
            // past that.
            if (e.Step < 2)
            {
                // cradled: little pulses until they pop
                foreach (var d in e.Drops)
                {
                    float wob = T > 1.6f ? Mathf.Sin(T * 30f) * 12f * (T - 1.6f) : 0f;
                    var r = Put(SickArt.Egg, (Vector2)d.Pos, 0.85f, Color.white, wob, 0, false);
                    r.sortingOrder = 24;
                    r.transform.localScale = new Vector3(r.transform.localScale.x,
                        r.transform.localScale.y * 1.25f, 1f);
                }
                return;
            }
            // lastStep below 2 means this is the first hatched frame, so every egg sheds five
            // shell pieces once.
            if (lastStep < 2)
            {
                CancerSounds.CrackEgg();
                foreach (var d in e.Drops)
                    for (int i = 0; i < 5; i++)
                    {
                        var sh = Debris.Spawn(SickArt.Shell, (Vector2)d.Pos, 0.35f, Color.white, Fx, 25);
                        sh.Velocity = VisualRandom.InsideUnitCircle() * 5f + Vector2.up * 4f;
                        sh.Gravity = 22f;
                        sh.Spin = VisualRandom.Range(-500f, 500f);
                        sh.MaxLife = 0.7f;
                    }
            }
            foreach (var d in e.Drops)
            {
                if (d.Dead) continue;
                // squash and stretch by speed
                float sq = Mathf.Clamp((float)d.Vel.y * 0.04f, -0.25f, 0.3f);
                // Squash and stretch follow vertical speed. A Vel.y of 5 gives sq = 0.2, so width
                // × 0.9 and height × 1.2; sq is clamped to −0.25…0.3.
                var r = Put(SickArt.Critter, (Vector2)d.Pos, 0.95f, Color.white, 0f, 0, false);
                r.sortingOrder = 24;
                r.flipX = (float)d.Vel.x < 0;
                r.transform.localScale = new Vector3(r.transform.localScale.x * (1f - sq * 0.5f),
                    r.transform.localScale.y * (1f + sq), 1f);
            }
            // Called with critters = true, this only tracks positions and plays death splashes;
            // the critter sprites are drawn above.
            DrawDrops(true);
            // On average about two squeaks per second, whatever the frame rate.
            if (VisualRandom.Range(0f, 1f) < Time.deltaTime * 2f) CancerSounds.Squeak();
        }

        private void DrawTeleport()
        {
            // flash when the swap happens (step transitions 0→1→2→3…), in at the old spot, out at the new
            if (e.Step != lastStep && e.Step >= 1)
            {
                // lastPos is the platform position from the end of the previous frame, so the two
                // spots are the new and the old location.
                foreach (var spot in new[] { Center, lastPos })
                {
                    for (int i = 0; i < 3; i++)
                    {
                        var d = Debris.Spawn(CancerArt.BoldRing, spot, HalfWidth * (1.2f + i * 0.6f),
                            new Color(0.7f, 1f, 0.6f, 0.9f), Fx, 26);
                        // Rings 0 and 2 expand while ring 1 shrinks, so the flash both bursts out
                        // and pulls in.
                        d.Growth = i % 2 == 0 ? 2.5f : -1.5f;
                        d.MaxLife = 0.45f;
                    }
                    var flash = Debris.Spawn(IceArt.Glow, spot, HalfWidth * 4f,
                        new Color(0.8f, 1f, 0.75f, 0.8f), Fx, 25);
                    flash.Growth = 1.2f;
                    flash.MaxLife = 0.3f;
                }
                CancerSounds.Teleport();
            }
        }

        /// <summary>
        /// Six blobs sit along the top at fractions −0.45 to 0.45, 0.18 apart. Each stretches out
        /// along the normal by a drip amount between 0.3 and 0.8, so they ooze out of step.
        /// </summary>
        private void DrawSticky(float T, float dt, float fade)
        {
            var n = Normal();
            for (int i = 0; i < 6; i++)
            {
                // With i from 0 to 5, along runs −0.45, −0.27, −0.09, 0.09, 0.27, 0.45.
                float along = -0.45f + i * 0.18f;
                // The phase offset of 1.7 per blob keeps the drips from pulsing together.
                float drip = 0.3f + 0.5f * Mathf.Abs(Mathf.Sin(T * 2.3f + i * 1.7f));
                var at = Top(along) + n * drip * 0.5f;
                var r = Put(CancerArt.Dot, at, 0.22f, new Color(0.8f, 1f, 0.55f, 0.75f * fade),
                    Mathf.Atan2(n.y, n.x) * Mathf.Rad2Deg, 3);
                r.transform.localScale = new Vector3(r.transform.localScale.x * drip * 4f,
                    r.transform.localScale.y * 0.6f, 1f);
            }
            if (VisualRandom.Range(0f, 1f) < dt * 6f) CancerSounds.Squelch(0.35f);
        }

        /// <summary>
        /// The mouth opens fully once T passes 0.35 s. The scream, shake and flash fire once on the
        /// Step 0→1 transition, but only if that comes after 0.35 s.
        /// </summary>
        private void DrawScream(float T)
        {
            // While shaking, a fast-growing ring leaves the top every 0.12 s.
            bool shaking = T > 0.35f;
            Face(1f, shaking ? 1f : 0.3f, Vector2.zero, true, 1f);
            if (shaking && lastStep == 0 && e.Step == 1)
            {
                CancerSounds.Scream();
                IceVisuals.ShakeCamera(0.9f);
                ScreenFx.Flash(new Color(1f, 0.95f, 0.85f, 1f), 0.25f, 0.3f);
            }
            if (shaking)
            {
                timer -= Time.deltaTime;
                if (timer <= 0f)
                {
                    timer = 0.12f;
                    var d = Debris.Spawn(CancerArt.BoldRing, Top() + Normal() * 0.5f, 1.5f,
                        new Color(1f, 1f, 0.9f, 0.7f), Fx, 27);
                    d.Growth = 6f;
                    d.MaxLife = 0.5f;
                }
            }
        }

        /// <summary>
        /// Three root strands run from e.RootA toward e.RootB, lengthening with grow. A thick
        /// centre strand runs between two thinner side strands.
        /// </summary>
        private void DrawRoots(float T, float fade)
        {
            // Strips must exist before the early return, which hides them, since the common hide
            // pass at the end of LateUpdate skips Roots.
            EnsureStrips(3);
            if (e.Other == null) { foreach (var s in strips) s.Hide(); return; }
            var a = (Vector2)e.RootA;
            var b = (Vector2)e.RootB;
            // grow rises over T = 0.3–1.1 s and falls to 0 over the last 0.6 s of e.Dur.
            float grow = Mathf.Clamp01((T - 0.3f) / 0.8f) * Mathf.Clamp01(((float)e.Dur - T) / 0.6f);
            if (T < 0.3f || grow <= 0f)
            {
                foreach (var s in strips) s.Hide();
                return;
            }
            var d = b - a;
            var side = new Vector2(-d.y, d.x).normalized;
            for (int k = 0; k < 3; k++)
            {
                // Offsets for the three strands: 0 for the centre, +0.45 and −0.4 for the sides.
                float off = k == 0 ? 0f : k == 1 ? 0.45f : -0.4f;
                float thick = k == 0 ? 0.85f : 0.35f;
                var p1 = a + side * off * 0.4f;
                var p2 = Vector2.Lerp(a, b + side * off * 0.6f, grow);
                // Each strand is 12 points: a straight lerp bowed by a half-sine toward its side,
                // plus a small wiggle.
                for (int i = 0; i < 12; i++)
                {
                    float f = i / 11f;
                    var p = Vector2.Lerp(p1, p2, f);
                    p += side * Mathf.Sin(f * Mathf.PI) * (k == 0 ? -0.25f : off);
                    p += side * Mathf.Sin(f * 9f + k) * 0.06f;
                    pts[i] = p;
                    // Widths peak mid-strand and fall to 65% of thick at the ends. The 0.05 floor
                    // keeps a strand visible while grow is small.
                    widths[i] = thick * (1f - 0.35f * Mathf.Abs(f - 0.5f) * 2f) * Mathf.Min(1f, grow * 2f) + 0.05f;
                }
                // Fresh copies are passed so the shared scratch buffers can be refilled for the
                // next strand.
                strips[k].Build(Copy(12), CopyW(12), 0, 11, StripPalette.Root);
            }
            if (e.Step == 2 && lastStep < 2) { CancerSounds.CrackEgg(); CancerSounds.Creak(); }
        }

        /// <summary>
        /// Creates the strips once; the count from the first call is kept. Strip i draws on the
        /// platform layer at hi + 3 + 2i, so the strips stack under the parts placed by Put.
        /// </summary>
        private void EnsureStrips(int n)
        {
            if (strips != null) return;
            strips = new TentacleStrip[n];
            for (int i = 0; i < n; i++)
                strips[i] = new TentacleStrip(transform, layer, hi + 3 + i * 2);
        }

        /// <summary>
        /// Returns a new array of the first n scratch points, as Build is given its own arrays each
        /// call.
        /// </summary>
        private Vector2[] Copy(int n)
        {
            var r = new Vector2[n];
            Array.Copy(pts, r, n);
            return r;
        }

        private float[] CopyW(int n)
        {
            var r = new float[n];
            Array.Copy(widths, r, n);
            return r;
        }

        /// <summary>
        /// Quadratic Bézier point. For u = 0.5 it gives 0.25a + 0.5b + 0.25c.
        /// </summary>
        private static Vector2 Bez2(Vector2 a, Vector2 b, Vector2 c, float u)
        {
            float m = 1f - u;
            return m * m * a + 2f * m * u * b + u * u * c;
        }

        /// <summary>
        /// Runs both when the fade finishes and when the object is destroyed from elsewhere, so the
        /// platform is restored either way.
        /// </summary>
        private void OnDestroy()
        {
            RestorePlatform();
            if (loop != null) Destroy(loop.gameObject);
            Live = Mathf.Max(0, Live - 1);
        }

        /// <summary>
        /// LateUpdate is the only per-frame entry point. Order matters: pool counters reset first,
        /// then the kind draws, then the transition values are stored and the unused parts hidden.
        /// </summary>
        private void LateUpdate()
        {
            float dt = Time.deltaTime;
            t += dt;
            // Resetting here lets each draw call claim slots from the start of the pools again.
            used = 0;
            labelsUsed = 0;
            float fade = 1f;
            // During the fade, fade falls from 1 to 0 over 0.35 s; at 0.175 s it is 0.5. The
            // object is destroyed once the fade completes or the platform is gone.
            if (end >= 0f)
            {
                end += dt;
                fade = 1f - Mathf.Clamp01(end / 0.35f);
                if (end >= 0.35f || e.P == null || e.P.IsDestroyed)
                {
                    Destroy(gameObject);
                    return;
                }
            }
            // Without a live platform there is nothing to draw on, so the effect removes itself.
            if (e.P == null || e.P.IsDestroyed || e.P.rr == null) { Destroy(gameObject); return; }
            // The event's fixed-point time is read as a float once here, for use by every branch.
            float T = (float)e.T;

            switch (e.Kind)
            {
                case SickEvents.Kind.Hiccup:
                {
                    // a little "hık!" each spasm
                    float f = Mathf.Min(1f, T * 4f);
                    // The label rises 2 units per second from 1.2 above the top. Its alpha, 1.2 −
                    // 1.4T, is fully opaque until about 0.14 s and gone by about 0.86 s.
                    Label("hık!", Top() + Normal() * (1.2f + T * 2f),
                        1.4f + Mathf.Sin(f * Mathf.PI) * 0.5f,
                        new Color(1f, 1f, 0.7f, fade * Mathf.Clamp01(1.2f - T * 1.4f)));
                    Face(T < 0.15f ? 1f : 0.3f, T < 0.3f ? 0.5f : 0.2f, Vector2.zero, false, -1f);
                    break;
                }
                case SickEvents.Kind.Clone:
                    DrawClone(fade);
                    break;
                case SickEvents.Kind.Eye:
                    DrawBoil(T, fade);
                    break;
                case SickEvents.Kind.Mouth:
                    DrawMouth(T, fade);
                    break;
                case SickEvents.Kind.Sneeze:
                    DrawSneeze(T);
                    break;
                case SickEvents.Kind.Vomit:
                    DrawVomit(T, dt, fade);
                    break;
                case SickEvents.Kind.Flip:
                {
                    // flecks flying off as it wobbles
                    if (VisualRandom.Range(0f, 1f) < dt * 20f)
                        Splash(Center + VisualRandom.InsideUnitCircle() * HalfWidth, CancerArt.Core, 1, 3f);
                    break;
                }
                case SickEvents.Kind.Heartbeat:
                    DrawHeart(T, fade);
                    break;
                case SickEvents.Kind.Sweat:
                {
                    Face(0.8f, 0.25f, LookAtNearest(Top()), false, -1f);
                    DrawDrops(false);
                    break;
                }
                case SickEvents.Kind.Legs:
                    DrawLegs(T, fade);
                    break;
                case SickEvents.Kind.Wings:
                    DrawWings(T, fade);
                    break;
                case SickEvents.Kind.Sleep:
                    DrawSleep(T, dt, fade);
                    break;
                case SickEvents.Kind.Burst:
                    DrawBurst(T, fade);
                    break;
                case SickEvents.Kind.Melt:
                    DrawMelt(dt);
                    break;
                case SickEvents.Kind.Spikes:
                    DrawSpikes(T, fade);
                    break;
                case SickEvents.Kind.Magnet:
                    DrawMagnet(dt, fade);
                    break;
                case SickEvents.Kind.Cough:
                    DrawCough(T);
                    break;
                case SickEvents.Kind.Spin:
                    DrawSpin(T, fade);
                    break;
                case SickEvents.Kind.Balloon:
                    DrawBalloon(T, fade);
                    break;
                case SickEvents.Kind.Morph:
                    if (plook != null)
                    {
                        var ext = e.P.rr.CalcExtents();
                        float pr = (float)e.P.rr.radius;
                        // Morph is the ratio of current to base half-size on each axis, radius
                        // included. Example: extents x 2, base 1, radius 0.5 gives 2.5 / 1.5 ≈
                        // 1.67.
                        plook.Morph = new Vector2(((float)ext.x + pr) / Mathf.Max(0.01f, (float)e.BaseExtents.x + pr),
                            ((float)ext.y + pr) / Mathf.Max(0.01f, (float)e.BaseExtents.y + pr));
                    }
                    break;
                case SickEvents.Kind.Eggs:
                    DrawEggs(T);
                    break;
                case SickEvents.Kind.Teleport:
                    DrawTeleport();
                    break;
                case SickEvents.Kind.Invisible:
                {
                    // Alpha falls from 1 to 0.06 over the first 0.4 s, holds, then returns to 1
                    // over the last 0.4 s of e.Dur. Lerping with fade brings it back to 1 during
                    // the finish fade.
                    float a = T < 0.4f ? 1f - (T / 0.4f) * 0.94f
                        : (T > (float)e.Dur - 0.4f) ? 0.06f + 0.94f * ((T - ((float)e.Dur - 0.4f)) / 0.4f) : 0.06f;
                    PlatformAlpha(Mathf.Lerp(1f, a, fade));
                    // just a few drifting motes for the ignored players to follow
                    if (VisualRandom.Range(0f, 1f) < dt * 25f)
                    {
                        var at = Center + new Vector2(VisualRandom.Range(-HalfWidth, HalfWidth),
                            VisualRandom.Range(-HalfHeight, HalfHeight));
                        var d = Debris.Spawn(IceArt.Glow, at, 0.5f, new Color(0.8f, 1f, 0.9f, 0.5f), Fx, 22);
                        d.MaxLife = 0.4f;
                        d.Growth = -1f;
                    }
                    break;
                }
                case SickEvents.Kind.Ghost:
                {
                    bool rising = e.Step >= 1;
                    // Once Step reaches 1, the platform flickers around 30% alpha and pale wisps
                    // drift up from its middle.
                    PlatformAlpha(Mathf.Lerp(1f, rising ? 0.3f + 0.08f * Mathf.Sin(T * 9f) : 1f, fade));
                    if (rising && VisualRandom.Range(0f, 1f) < dt * 14f)
                    {
                        var d = Debris.Spawn(IceArt.Glow, Center + new Vector2(VisualRandom.Range(-HalfWidth, HalfWidth), 0f),
                            1.4f, new Color(0.85f, 1f, 0.95f, 0.3f), Fx, 22);
                        d.Velocity = Vector2.up * VisualRandom.Range(1.5f, 3f);
                        d.Growth = 0.8f;
                        d.MaxLife = 1f;
                        d.FadeStart = 0.3f;
                    }
                    break;
                }
                case SickEvents.Kind.Sticky:
                    DrawSticky(T, dt, fade);
                    break;
                case SickEvents.Kind.Jump:
                    if (e.Step == 1 && lastStep == 0)
                    {
                        CancerSounds.Boing();
                        // a pad that squashes flat as it pushes
                        var at = Bottom(0f);
                        var r = Debris.Spawn(CancerArt.BoldRing, at, HalfWidth * 1.5f,
                            new Color(1f, 1f, 1f, 0.8f), Fx, 24);
                        r.Growth = 2.5f;
                        r.MaxLife = 0.35f;
                        // The ring is squashed to 30% height, so it reads as a flat pad under the
                        // platform.
                        r.transform.localScale = new Vector3(r.transform.localScale.x,
                            r.transform.localScale.y * 0.3f, 1f);
                        Splash(at, new Color(0.6f, 0.75f, 0.4f, 1f), 12, 6f);
                    }
                    Face(1f, e.Step == 0 ? 0.2f : 0.7f, Vector2.up, e.Step > 0);
                    break;
                case SickEvents.Kind.Quake:
                    // On average about 18 dust-and-rock bursts per second along the top.
                    if (VisualRandom.Range(0f, 1f) < dt * 18f)
                    {
                        var at = Top(VisualRandom.Range(-0.45f, 0.45f));
                        var d = Debris.Spawn(IceArt.Glow, at, VisualRandom.Range(0.6f, 1.1f),
                            new Color(0.55f, 0.5f, 0.35f, 0.5f), Fx, 22);
                        d.Velocity = Vector2.up * VisualRandom.Range(1f, 2.5f) + VisualRandom.InsideUnitCircle();
                        d.Growth = 1f;
                        d.MaxLife = 0.8f;
                        d.FadeStart = 0.3f;
                        var k = Debris.Spawn(IceArt.RandomChunk(), at, VisualRandom.Range(0.15f, 0.3f),
                            new Color(0.45f, 0.4f, 0.3f, 1f), Fx, 23);
                        k.Velocity = new Vector2(VisualRandom.Range(-3f, 3f), VisualRandom.Range(4f, 8f));
                        k.Gravity = 22f;
                        k.MaxLife = 0.6f;
                    }
                    // The face's look direction swings left and right quickly to suggest shaking.
                    Face(1f, 0.5f, new Vector2(Mathf.Sin(T * 40f), 0f) * 0.6f, false, 1f);
                    break;
                case SickEvents.Kind.Scream:
                    DrawScream(T);
                    break;
                case SickEvents.Kind.Roots:
                    DrawRoots(T, fade);
                    break;
            }

            // Stored after drawing so this frame's transition checks compared against the previous
            // frame.
            lastStep = e.Step;
            lastCount = e.Count;
            lastVictim = e.Victim;
            // Anything not claimed this frame is disabled rather than destroyed, so the pools can
            // reuse it.
            for (int i = used; i < pool.Count; i++) pool[i].enabled = false;
            for (int i = labelsUsed; i < labels.Count; i++) labels[i].gameObject.SetActive(false);
            // Legs and Roots manage their own strips; every other kind hides any strips that
            // exist.
            if (strips != null && e.Kind != SickEvents.Kind.Legs && e.Kind != SickEvents.Kind.Roots)
                foreach (var s in strips) s.Hide();
            // Updated last, because Legs' speed and Teleport's old spot read the previous position
            // during the draw.
            lastPos = e.P.transform.position;
        }

        // the copy shakes loose and runs off
        private void DrawClone(float fade)
        {
            // The first chunk is the clone's position; nothing is drawn once it is gone or the
            // platform has no main renderer.
            if (e.Chunks.Count == 0 || !e.Chunks[0].Alive || mainRen == null) return;
            var pos = (Vector2)e.Chunks[0].Pos;
            // a sick-looking copy of the platform (tiled if the original is)
            var cr = Use(mainRen.sprite, mainRen.sortingLayerID, mainRen.sortingOrder);
            cr.sharedMaterial = mainRen.sharedMaterial;
            cr.drawMode = mainRen.drawMode;
            if (mainRen.drawMode != SpriteDrawMode.Simple) cr.size = mainRen.size;
            cr.flipX = mainRen.flipX;
            cr.flipY = mainRen.flipY;
            cr.transform.position = pos;
            cr.transform.rotation = e.P.transform.rotation;
            // The copy takes the platform's rotation and world scale, and its colour dims red and
            // blue, so it reads as a greenish twin.
            cr.transform.localScale = e.P.transform.lossyScale; // keep platform proportions
            cr.color = new Color(mainRen.color.r * 0.8f, mainRen.color.g, mainRen.color.b * 0.7f, mainRen.color.a * fade);
            // a green rind around it while it lasts
            var rim = Use(mainRen.sprite, mainRen.sortingLayerID, mainRen.sortingOrder + 1);
            // A second copy one order above, tinted translucent green, forms the rind.
            rim.drawMode = mainRen.drawMode;
            if (mainRen.drawMode != SpriteDrawMode.Simple) rim.size = mainRen.size;
            rim.transform.position = pos;
            rim.transform.rotation = e.P.transform.rotation;
            rim.transform.localScale = e.P.transform.lossyScale;
            rim.color = new Color(0.5f, 0.9f, 0.2f, 0.45f * fade);
            // a green string from you to it, which fades as it pulls away
            float dist = Vector2.Distance(pos, Center);
            // The cord is fully visible while the clone is within HalfWidth of the centre and gone
            // beyond 2.5 × HalfWidth. With HalfWidth 2 and a distance of 3.5, f = 0.5.
            float f = Mathf.Clamp01(1f - (dist - HalfWidth) / (HalfWidth * 1.5f));
            if (f > 0f)
            {
                var mid = (pos + Center) * 0.5f;
                var cord = Put(IceArt.Glow, mid, 1f, new Color(0.55f, 0.95f, 0.3f, 0.6f * f * fade),
                    Mathf.Atan2(pos.y - Center.y, pos.x - Center.x) * Mathf.Rad2Deg, 0, false);
                float gw = IceArt.Glow.bounds.size.x;
                cord.transform.localScale = new Vector3(dist * 1.2f / gw, HalfHeight * 1.5f * f / gw, 1f);
            }
            // it tears free when the string is taut
            if (e.T > (Fix)3.9 && timer >= 0f)
            {
                // timer starts at 0, so this fires on the first frame after 3.9 s; setting it to
                // −1 blocks any repeat.
                timer = -1f; // play once
                CancerSounds.Squelch(1f);
                CancerSounds.Gulp();
            }
        }

        /// <summary>
        /// A tumour swells under the top and pops on each rise in e.Count, up to four times. A
        /// short kick after each pop shrinks the body and flashes a glow.
        /// </summary>
        private void DrawBoil(float T, float fade)
        {
            var n = Normal();
            // Height scales with the platform but is clamped to 1.8–3.2 units.
            float len = Mathf.Clamp(HalfHeight * 2.6f, 1.8f, 3.2f);
            var at = Top() - n * len * 0.15f;
            float angle = Mathf.Atan2(n.y, n.x) * Mathf.Rad2Deg - 90f; // points out, away from the surface
            // Fades in over 0.45 s and out over the last 0.4 s of e.Dur.
            float life = Mathf.Clamp01(T / 0.45f) * Mathf.Clamp01(((float)e.Dur - T) / 0.4f);
            // a pocket forms under the surface, swells, then pushes the skin outward and pops; then the next
            float pop = e.Count == 0 ? 0f : 0.6f + 1.25f * (e.Count - 1);
            // Pop n is expected at 0.6 + 1.25(n − 1) s. swell is how far T has moved from the last
            // pop toward the next: with Count 1, pop 0.6 and next 1.85, so T = 1.225 gives swell
            // 0.5.
            float next = 0.6f + 1.25f * e.Count;
            // After the fourth pop, swell stays at 0.
            float swell = e.Count >= 4 ? 0f : Mathf.Clamp01((T - pop) / Mathf.Max(0.1f, next - pop));
            bool justPopped = e.Count != lastCount;
            // timer is overwritten every frame here: it is set to 0.25 on a pop and then counts
            // down, so kick falls from 1 to 0 over 0.25 s.
            timer = justPopped ? 0.25f : Mathf.Max(0f, timer - Time.deltaTime);
            float kick = timer / 0.25f; // pops overshoot outward then settle
            // The body grows from 55% to 100% of len as swell goes from 0 to 1, trembles while
            // swollen, and drops to 65% at the moment of a pop.
            float h = len * life * (0.55f + 0.45f * swell * swell) * (1f + 0.06f * Mathf.Sin(T * 30f) * swell)
                * (1f - 0.35f * kick);
            // a sack swelling under the skin, then breaking through when it peaks
            if (h > 0.01f)
            {
                // The body is squashed to 80% height; two glows over it brighten with swell.
                var body = Put(CancerArt.Tumor, at, h, new Color(1f, 1f, 1f, fade), angle, 1);
                body.transform.localScale = new Vector3(body.transform.localScale.x, body.transform.localScale.y * 0.8f, 1f);
                Put(IceArt.Glow, at + n * h * 0.1f, h * (0.9f + 1.4f * swell), new Color(0.6f, 1f, 0.35f, (0.25f + 0.6f * swell) * fade * life), 0f, 2);
                Put(IceArt.Glow, at + n * h * 0.12f, h * 0.45f * (0.5f + swell), new Color(0.95f, 1f, 0.75f, 0.8f * swell * fade * life), 0f, 3);
            }
            // the popped tissue flies out and dies — visible pop each time
            if (kick > 0f)
                Put(IceArt.Glow, at + n * len * 0.3f, len * 2.4f * kick,
                    new Color(0.7f, 1f, 0.45f, 0.8f * fade), 0f, 3, false);
            if (justPopped)
            {
                CancerSounds.Zap(0.6f);
                CancerSounds.Squelch(0.7f);
                Splash(at + n * len * 0.3f, CancerArt.Toxic, 12, 7f);
                var gp = Debris.Spawn(CancerArt.BoldRing, at + n * len * 0.3f, len * 0.8f,
                    new Color(0.8f, 1f, 0.6f, 0.9f), Fx, 27);
                gp.Growth = 4f;
                gp.MaxLife = 0.3f;
            }
            Face(1f, 0.6f, Vector2.zero, swell > 0.7f, -1f);
        }

        /// <summary>
        /// The platform's usual face is hidden and replaced by a lipped mouth with two rows of
        /// teeth. The mouth opens and closes with the event, or chews while it holds a victim.
        /// </summary>
        private void DrawMouth(float T, float fade)
        {
            // Null-conditional calls, so a missing look or face is skipped.
            plook?.Face?.Hide();
            var n = Normal();
            var tanDir = new Vector2(n.y, -n.x);
            // Mouth width follows the platform but is clamped to 1.4–3.2 units.
            float width = Mathf.Clamp(HalfWidth * 0.9f, 1.4f, 3.2f);
            var center = Top() - n * 0.15f; // opens out through the skin
            float angle = Mathf.Atan2(n.y, n.x) * Mathf.Rad2Deg - 90f;
            bool biting = e.Victim >= 0;
            float open = Mathf.Clamp01(T / 0.45f) * Mathf.Clamp01(((float)e.Dur - T) / 0.4f);
            // While biting, open swings between 0.25 and 0.45 at a fast rate.
            if (biting) open = 0.25f + 0.2f * Mathf.Abs(Mathf.Sin(T * 9f));
            var lips = Put(SickArt.Mouth, center, width, new Color(1f, 1f, 1f, fade), angle, 1);
            lips.transform.localScale = new Vector3(lips.transform.localScale.x,
                lips.transform.localScale.y * Mathf.Max(0.05f, open) * 0.8f, 1f);
            // teeth, rooted in alternating rows top and bottom of the opening (they stay where
            // they are while the lips open around them)
            float gap = width * 0.28f * open;
            // Seven tooth pairs, spaced across 82% of the width. Upper teeth point inward, and
            // lower teeth are offset slightly sideways and are 10% shorter.
            for (int i = 0; i < 7; i++)
            {
                float along = (i / 6f - 0.5f) * width * 0.82f;
                // across follows an ellipse, so teeth near the corners sit closer together. The
                // end tooth, at along = −0.41 × width, gets across ≈ 0.57.
                float across = Mathf.Sqrt(Mathf.Max(0f, 1f - (along / (width * 0.5f)) * ((along / (width * 0.5f)))));
                float len = width * 0.13f * (0.8f + 0.3f * ((i * 7) % 3) / 2f);
                Put(SickArt.Tooth, center + tanDir * along + n * gap * across, len, new Color(1f, 1f, 1f, fade), angle + 180f, 2);
                Put(SickArt.Tooth, center + tanDir * (along + width * 0.06f) - n * gap * across, len * 0.9f, new Color(1f, 1f, 1f, fade), angle, 2);
            }
            // it stays as a pucker; biting and spitting are audible moments
            if (e.Victim >= 0 && lastVictim < 0) { CancerSounds.Gulp(); Splash(center, CancerArt.Toxic, 10, 5f); }
            // Each rise in e.Count plays a spit with a larger splash just off the mouth.
            if (e.Count != lastCount)
            {
                CancerSounds.Spit();
                Splash(center + n * 0.5f, new Color(0.6f, 0.95f, 0.3f, 1f), 18, 9f);
            }
        }

        /// <summary>
        /// Before the sneeze, the face squints and the mouth winds open over 0.85 s. On Step 0→1, a
        /// single burst of 40 particles fires along e.Dir.
        /// </summary>
        private void DrawSneeze(float T)
        {
            bool puffed = e.Step >= 1;
            // wind reaches 1 at T = 0.85 s.
            float wind = Mathf.Clamp01(T / 0.85f);
            Face(puffed ? 1f : 1f - 0.85f * wind, puffed ? 1f : 0.3f + 0.5f * wind, Vector2.zero, puffed,
                puffed ? 0f : -1f);
            if (puffed && lastStep == 0)
            {
                // the cloud that blows you along
                var dir = (Vector2)e.Dir;
                var at = Top() + dir * 0.6f;
                // Every third particle is a large, drifting glow cloud with no gravity; the rest
                // are falling toxic dots.
                for (int i = 0; i < 40; i++)
                {
                    var d = Debris.Spawn((i % 3) == 0 ? IceArt.Glow : CancerArt.Dot,
                        at, (i % 3) == 0 ? VisualRandom.Range(0.8f, 1.6f) : VisualRandom.Range(0.15f, 0.35f),
                        (i % 3) == 0 ? new Color(0.5f, 0.9f, 0.3f, 0.5f) : CancerArt.Toxic, Fx, 26);
                    d.Velocity = (dir + VisualRandom.InsideUnitCircle() * 0.45f) * VisualRandom.Range(10f, 24f);
                    d.Drag = 2f;
                    d.Gravity = (i % 3) != 0 ? 12f : 0f;
                    d.Growth = (i % 3) == 0 ? 1.2f : 0f;
                    d.MaxLife = VisualRandom.Range(0.5f, 1f);
                    d.FadeStart = 0.3f;
                }
                IceVisuals.ShakeCamera(0.45f);
            }
        }

        /// <summary>
        /// Spray flies up during the heave between 0.4 and 2 s. Four puddles then spread along the
        /// top in the direction of e.Sign as life grows over T = 0.5–2 s.
        /// </summary>
        private void DrawVomit(float T, float dt, float fade)
        {
            // On average about 60 spray dots per second while heaving.
            bool heaving = T > 0.4f && T < 2f;
            Face(0.5f, heaving ? 0.9f : 0.3f, Vector2.down, heaving, -1f);
            var n = Normal();
            var tanDir = new Vector2(n.y, -n.x);
            // splashing out from the middle
            if (heaving && VisualRandom.Range(0f, 1f) < dt * 60f)
            {
                var d = Debris.Spawn(CancerArt.Dot, Top() + n * 0.2f, VisualRandom.Range(0.2f, 0.4f),
                    new Color(0.6f, 0.85f, 0.2f, 1f), Fx, 25);
                d.Velocity = n * VisualRandom.Range(3f, 6f) + tanDir * VisualRandom.Range(-3f, 3f);
                d.Gravity = 20f;
                d.MaxLife = 0.5f;
            }
            // the trail spreads out along the surface behind it
            float life = Mathf.Clamp01((T - 0.5f) / 1.5f);
            // The sign of the event picks which way the puddles spread.
            float dir = (float)e.Sign;
            int puddles = 4;
            for (int i = 0; i < puddles; i++)
            {
                // Puddles start 0.12 apart around the middle and slide by up to 0.18 × (1 + 0.2i),
                // clamped to ±0.48. With i = 0, life 1 and dir 1, frac = −0.18 + 0.18 = 0.
                float frac = Mathf.Clamp((i - 1.5f) * 0.12f + dir * life * 0.18f * (1f + i * 0.2f), -0.48f, 0.48f);
                var at = Top(frac) - n * 0.05f;
                // 0.4f * i % 2f evaluates as (0.4i) mod 2, so the size factors for i = 0…3 are
                // 0.9, 1.3, 1.7 and 2.1.
                var r = Put(CancerArt.Splat, at, (0.9f + 0.4f * i % 2f) * life * HalfHeight * 1.2f + 0.2f,
                    new Color(0.65f, 0.9f, 0.25f, 0.9f * fade), Mathf.Atan2(n.y, n.x) * Mathf.Rad2Deg - 90f, 4);
                r.transform.localScale = new Vector3(r.transform.localScale.x * 1.6f, r.transform.localScale.y * 0.45f, 1f);
            }
        }

        /// <summary>
        /// Each rise in e.Count plays a beat and a red ring, with the pitch going up 0.1 per beat.
        /// </summary>
        private void DrawHeart(float T, float fade)
        {
            // keep the platform's animation racing while the heart beats
            if (plook != null) plook.RaceUntil = Time.time + 0.25f;
            // a beat and a ring on each hit, quicker as the hits stack
            var c = Center;
            // RaceUntil is pushed 0.25 s ahead every frame, so it runs out soon after this stops
            // being drawn.
            if (e.Count != lastCount)
            {
                CancerSounds.Heartbeat(1f + 0.1f * e.Count);
                var d = Debris.Spawn(CancerArt.BoldRing, c, 1.6f, new Color(1f, 0.35f, 0.4f, 0.9f), Fx, 29);
                d.Growth = 4f;
                d.MaxLife = 0.45f;
            }
            Face(1f, 1f, Vector2.up, true);
        }

        /// <summary>
        /// Keeps dropPos in step with e.Drops by index, which assumes drops keep their order. Each
        /// dead drop splashes exactly once, at its last seen position.
        /// </summary>
        private void DrawDrops(bool critters)
        {
            int n = 0;
            foreach (var d in e.Drops)
            {
                // A drop seen for the first time gets a slot here, so dropPos is never shorter
                // than the number of drops visited.
                if (n >= dropPos.Count) dropPos.Add((Vector2)d.Pos);
                if (d.Dead)
                {
                    // Positions below 1e8 mean the splash has not played yet; afterwards the slot
                    // is set to 1e9 so it never plays again.
                    if (dropPos[n].x < 1e8f)
                    {
                        Splash(dropPos[n], critters ? CancerArt.Toxic : new Color(0.6f, 0.95f, 0.35f, 1f),
                            critters ? 12 : 4, critters ? 7f : 3f);
                        if (critters) { CancerSounds.Squelch(0.6f); CancerSounds.Squeak(); }
                        dropPos[n] = new Vector2(1e9f, 0f);
                    }
                    n++;
                    continue;
                }
                // Only live drops update their slot, so a dead one keeps the spot where it was
                // last seen.
                var pos = (Vector2)d.Pos;
                dropPos[n] = pos;
                if (!critters)
                {
                    var drop = Put(CancerArt.Dot, pos, 0.28f, new Color(0.65f, 1f, 0.4f, 0.95f), 0f, 0, false);
                    // a little stretch along the way down
                    drop.transform.localScale = new Vector3(drop.transform.localScale.x * 0.8f, drop.transform.localScale.y * 1.5f, 1f);
                }
                n++;
            }
        }

        /// <summary>
        /// Four legs hang from the bottom, each a 9-point strip along a bent Bézier. The kicking
        /// swing scales with how fast the platform is moving.
        /// </summary>
        private void DrawLegs(float T, float fade)
        {
            EnsureStrips(4);
            var surface = Normal();
            var tanDir = new Vector2(surface.y, -surface.x);
            // Platform speed in units per second divided by 3, clamped to 0–1: moving 1.5 units
            // per second gives 0.5.
            float speed = Mathf.Clamp01(((Vector2)e.P.transform.position - lastPos).magnitude / Mathf.Max(0.001f, Time.deltaTime) / 3f);
            float visible = Mathf.Clamp01(T / 0.4f) * Mathf.Clamp01(((float)e.Dur - T) / 0.4f);
            // Legs sit at bottom fractions −0.36, −0.12, 0.12 and 0.36.
            for (int li = 0; li < 4; li++)
            {
                float x = -0.36f + li * 0.24f; // spread across THIS platform's width
                var anchor = Bottom(x) + surface * 0.15f;
                // they kick back and forth out from under the body
                float k = T * 9f + li % 2 * Mathf.PI;
                // The foot hangs 2.3 units below when fully visible. It swings 0.7 × speed
                // sideways and lifts while the cosine is positive; odd legs run half a cycle
                // behind even ones.
                var foot = anchor - surface * (2.3f * visible) + tanDir * Mathf.Sin(k) * 0.7f * speed
                    + surface * Mathf.Max(0f, Mathf.Cos(k)) * 0.5f * speed;
                // The knee bends outward: legs on the left bend toward −tanDir and legs on the
                // right toward +tanDir.
                var knee = Vector2.Lerp(anchor, foot, 0.5f) + tanDir * (x < 0 ? -0.5f : 0.5f) * visible;
                for (int i = 0; i < 8; i++)
                {
                    float f = i / 7f;
                    pts[i] = Bez2(anchor, knee, foot, f);
                    widths[i] = Mathf.Lerp(0.55f, 0.3f, f) * visible + 0.02f;
                }
                // An extra point just past the last adds a wider foot pad at the strip's end.
                pts[8] = pts[7] + tanDir * 0.02f;
                widths[8] = 0.42f * visible;
                strips[li].Build(Copy(9), CopyW(9), 0, 8, StripPalette.Flesh);
            }
            // Footsteps repeat every 0.17 s, but only while speed is above 0.3.
            if (speed > 0.3f) { timer -= Time.deltaTime; if (timer <= 0f) { timer = 0.17f; CancerSounds.Step(); } }
            Face(1f, 0.25f, tanDir * (float)e.Sign * 0.8f);
        }

        /// <summary>
        /// Two wings flap at the sides, mirrored on the left, and grow in and out over 0.35 s. Each
        /// flap cycle plays a sound and sends a puff of downdraft.
        /// </summary>
        private void DrawWings(float T, float fade)
        {
            var c = Center;
            float beat = Mathf.Sin(T * 14f);
            float grow = Mathf.Clamp01(T / 0.35f) * Mathf.Clamp01(((float)e.Dur - T) / 0.35f);
            // side takes −1 for the left wing and 1 for the right.
            for (int side = -1; side <= 1; side += 2)
            {
                var at = c + Vector2.right * side * (HalfWidth * 0.85f) + Vector2.up * HalfHeight * 0.3f;
                var w = Put(SickArt.Wing, at, 3.2f * grow, new Color(1f, 1f, 1f, fade), side * (25f * beat + 10f), 0, false);
                w.flipX = side < 0;
                w.sortingOrder = 21;
            }
            timer -= Time.deltaTime;
            // Flaps only sound once the wings are past half size.
            if (timer <= 0f && grow > 0.5f)
            {
                timer = 0.44879895f;
                CancerSounds.Flap();
                // a downdraft puff under it on each flap
                var d = Debris.Spawn(IceArt.Glow, c - Vector2.up * HalfHeight, 1.2f,
                    new Color(0.9f, 1f, 0.9f, 0.3f), Fx, 20);
                d.Velocity = Vector2.down * 3f;
                d.Growth = 1.5f;
                d.MaxLife = 0.4f;
            }
            Face(1f, 0.4f, Vector2.up);
        }

        /// <summary>
        /// Before Step 1, the platform sleeps, with drifting Z labels and a snore each loop. From
        /// Step 1 it is awake, with a one-time jolt and a "!" label held above it.
        /// </summary>
        private void DrawSleep(float T, float dt, float fade)
        {
            // eyes shut and a breathing mouth while it's out
            bool awake = e.Step >= 1;
            // Set every frame, so the look follows the step both ways.
            if (plook != null) plook.Asleep = !awake;
            Face(awake ? 1f : 0.05f, awake ? 0.9f : 0.2f + 0.1f * Mathf.Sin(T * 2f),
                awake ? Vector2.zero : Vector2.down, awake);
            // z, z, z floating off it
            if (!awake)
            {
                // a z every so often, drifting up and off to the side
                timer -= dt;
                if (timer <= 0f) { timer = 0.8f; timer2 = 0f; }
                timer2 += dt;
                const float zLoop = 2.4f;
                const float zRest = 0.25f;
                const float sway = 0.8f;
                const float wobble = 0.2f;
                const float rise = 1.3f;
                const float grow = 0.5f;
                const float fadeTime = 1.4f;
                for (int i = 0; i < 3; i++)
                {
                    // Three Zs, offset 0.8 s apart in a 2.4 s loop. Each drifts up and sideways,
                    // grows and fades with age; at age 1, a Z is 2.1 above and about 0.83 to the
                    // side of the top point.
                    float age = Mathf.Repeat(T + i * 0.8f, zLoop);
                    var at = Top(zRest) + new Vector2(age * sway + Mathf.Sin(age * 3f) * wobble, age * rise + 0.8f);
                    Label("Z", at, 0.9f + age * grow, new Color(0.85f, 1f, 0.75f, Mathf.Clamp01(fadeTime - age * 0.6f) * fade));
                }
                // True on about one frame per loop, so the snore plays once every 2.4 s.
                if (Mathf.Repeat(T, zLoop) < dt) CancerSounds.Snore();
            }
            else
            {
                // and awake: a jolt, then a "!" while it stays up
                if (lastStep == 0)
                {
                    // lastStep of 0 marks the first awake frame, so the scream and shake happen
                    // once.
                    CancerSounds.Scream();
                    IceVisuals.ShakeCamera(0.3f);
                }
                // The "!" is re-claimed every frame, so it stays for as long as the platform is
                // awake.
                Label("!", Top() + Normal() * 2f, 2.2f, new Color(1f, 0.9f, 0.4f, fade));
            }
        }
    }
}
