/*
 * Builds and animates a swelling supernova around a black hole, then collapses it into a burst or
 * removes it quietly. Begin creates one object with child sprites and a separate countdown sign,
 * starts the sound and screen effects, and returns the component. The caller feeds elapsed swell
 * time through SetTime. Implode switches the frame update into a collapse, Explode spawns the
 * final burst, and Stop removes everything without one. Each LateUpdate reads the hole's position
 * and radius and drives every part from the swell fraction e and the collapse fraction p. It also
 * records the last center so Explode can still place the burst after the hole is gone.
 */
using System;
using MiraVia.Abilities.FreezeRay;
using UnityEngine;

namespace MiraVia.Abilities.CancerBeam
{
    // Süpernova gösterisi: şişen kara delik, korona tacı, dönen diskler ve nabız gibi
    // atan ekran çerçevesi.
    sealed class SupernovaVisual : MonoBehaviour
    {
        /// <summary>
        /// These sizes fix the lengths of the sprite and per-flare arrays below, and the loops in
        /// Begin and LateUpdate index them the same way.
        /// </summary>
        const int CoronaCount = 34;
        const int FlareCount = 9;

        readonly SpriteRenderer[] corona = new SpriteRenderer[CoronaCount];
        readonly SpriteRenderer[] flares = new SpriteRenderer[FlareCount];
        /// <summary>
        /// Per-flare values are rolled once in Begin and kept for the object's life: base angle in
        /// degrees, pulse period in seconds, and pulse phase in radians.
        /// </summary>
        readonly float[] flareAngle = new float[FlareCount];
        readonly float[] flarePeriod = new float[FlareCount];
        readonly float[] flarePhase = new float[FlareCount];

        /// <summary>
        /// LateUpdate does nothing while this is null or reports IsDestroyed, so the effect freezes
        /// in place until Explode or Stop runs.
        /// </summary>
        BlackHole hole;
        SpriteRenderer core, disk1, disk2, halo, pinpoint;

        // Geri sayım tabelası: başlık, rakam ve iki yanında dönen üçlü yapraklar.
        GameObject sign;
        TextMesh count, countShadow, title, titleShadow;
        SpriteRenderer trefoilL, trefoilR;
        AudioSource swellSound;
        float implodeT = -1f; // -1: henüz içeri çekilmiyor. 0'a geçince merkeze büzülüyor

        /// <summary>
        /// Seconds of animation, advanced only by LateUpdate; every oscillation reads it, so it
        /// stops advancing while the hole is gone.
        /// </summary>
        float t;
        float simT;             // şişmenin başından beri geçen süre
        /// <summary>
        /// Countdown timers; each is decremented by the frame time and reset to a new interval when
        /// it reaches zero.
        /// </summary>
        float shakeTimer;
        float streakTimer;
        float beatTimer;        // bir sonraki nabız atışına kalan süre
        /// <summary>
        /// Set to 1 on each beat and decayed by 4 per second, so a beat's swell fades out in 0.25
        /// s.
        /// </summary>
        float beatFlash;
        float sirenTimer;
        bool exploded;
        /// <summary>
        /// Seeded in Begin and refreshed every update, so Explode has a position even if no frame
        /// ran or the hole has since vanished.
        /// </summary>
        Vector2 lastCenter;

        /// <summary>
        /// These static counters are only incremented or assigned here and persist across
        /// instances.
        /// </summary>
        internal static int DebugWarnings;
        internal static int DebugBeats;
        internal static int DebugSurvivorMarks;
        internal static string DebugCountdown = "";

        /// <summary>
        /// The sorting layer is looked up by name on every access.
        /// </summary>
        static int Layer => SortingLayer.NameToID("explosion");

        /// <summary>
        /// Sorting orders set the draw stack: halo 30, disks and flares 31, corona 32, core 33,
        /// pinpoint 34. Every part starts fully transparent, so nothing shows until the first
        /// LateUpdate colors it.
        /// </summary>
        public static SupernovaVisual Begin(BlackHole hole)
        {
            var go = new GameObject("MitarelMod_Supernova");
            var v = go.AddComponent<SupernovaVisual>();
            v.hole = hole;
            v.halo = v.Sprite(IceArt.Glow, 30);
            v.disk1 = v.Sprite(CancerArt.BoldRing, 31);
            v.disk2 = v.Sprite(CancerArt.BoldRing, 31);
            for (int i = 0; i < CoronaCount; i++) v.corona[i] = v.Sprite(IceArt.Glow, 32);
            for (int i = 0; i < FlareCount; i++)
            {
                v.flares[i] = v.Sprite(IceArt.Glow, 31);
                // The flares are spread evenly with a random jitter; for example, flare 3 lands at
                // 120° ± 15°, anywhere from 105° to 135°.
                v.flareAngle[i] = i * 360f / FlareCount + VisualRandom.Range(-15f, 15f);
                v.flarePeriod[i] = VisualRandom.Range(0.9f, 2.2f);
                // 6.28 is about 2π, so the phases cover a whole sine cycle and the flares pulse
                // out of step.
                v.flarePhase[i] = VisualRandom.Range(0f, 6.28f);
            }
            v.core = v.Sprite(IceArt.Glow, 33);
            v.pinpoint = v.Sprite(CancerArt.Dot, 34); // en üstte: ardından beyaza patlayacak nokta
            v.MakeSign();
            v.swellSound = CancerSounds.StartSwell();
            v.lastCenter = hole.transform.position;
            // The opening siren plays here at zero swell, which is why LateUpdate holds its own
            // siren back for the first half second.
            CancerSounds.Siren(0f);
            ScreenFx.Tint(new Color(1f, 0.15f, 0.1f, 1f), 0.8f);
            IceVisuals.ShakeCamera(0.3f);
            DebugWarnings++;
            return v;
        }

        /// <summary>
        /// Each part is parented with its local transform kept, so it follows this object when
        /// LateUpdate moves it onto the hole's center.
        /// </summary>
        SpriteRenderer Sprite(Sprite sprite, int order)
        {
            var sr = new GameObject("Part").AddComponent<SpriteRenderer>();
            sr.transform.SetParent(transform, false);
            sr.sprite = sprite;
            sr.sharedMaterial = IceArt.DefaultSpriteMaterial;
            sr.sortingLayerID = Layer;
            sr.sortingOrder = order;
            sr.color = Color.clear;
            return sr;
        }

        /// <summary>
        /// The sign is a separate root object rather than a child, so it can be placed apart from
        /// the effect, and it must be destroyed explicitly in Stop, Explode and OnDestroy. Text is
        /// built only if the built-in font loads; the trefoils are built either way.
        /// </summary>
        void MakeSign()
        {
            sign = new GameObject("MitarelMod_SupernovaSign");
            try
            {
                var font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
                if (font != null)
                {
                    // Each shadow sits one sorting order below its text, and UpdateSign offsets it
                    // slightly down and right to form a drop shadow.
                    titleShadow = Text(font, 48, 0.16f, new Color(0.05f, 0f, 0f, 0.85f));
                    title = Text(font, 49, 0.16f, Color.white);
                    countShadow = Text(font, 48, 0.3f, new Color(0.05f, 0f, 0f, 0.85f));
                    count = Text(font, 49, 0.3f, Color.white);
                    title.text = titleShadow.text = "SÜPERNOVA";
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("Supernova yazisi olusturulamadi: " + ex.Message);
                // All four text references are cleared together, so UpdateSign can test title
                // alone to decide whether any text exists.
                countShadow = null;
                title = titleShadow = count = null;
            }
            trefoilL = SignSprite(); trefoilR = SignSprite();
        }

        /// <summary>
        /// A large base font size scaled down by characterSize gives sharp glyphs at the requested
        /// world size. Using the font's own material is needed for the glyphs to render.
        /// </summary>
        TextMesh Text(Font font, int order, float size, Color color)
        {
            var go = new GameObject("Text");
            go.transform.SetParent(sign.transform, false);
            var tm = go.AddComponent<TextMesh>();
            tm.font = font;
            tm.fontSize = 64;
            tm.characterSize = size;
            tm.anchor = TextAnchor.MiddleCenter;
            tm.alignment = TextAlignment.Center;
            tm.fontStyle = FontStyle.Bold;
            tm.color = color;
            var mr = go.GetComponent<MeshRenderer>();
            mr.sharedMaterial = font.material;
            mr.sortingLayerID = Layer;
            mr.sortingOrder = order;
            return tm;
        }

        /// <summary>
        /// The color is left at its default here because UpdateSign sets it every frame.
        /// </summary>
        SpriteRenderer SignSprite()
        {
            var sr = new GameObject("Trefoil").AddComponent<SpriteRenderer>();
            sr.transform.SetParent(sign.transform, false);
            sr.sprite = CancerArt.Trefoil;
            sr.sharedMaterial = IceArt.DefaultSpriteMaterial;
            sr.sortingLayerID = Layer;
            sr.sortingOrder = 49;
            return sr;
        }

        // Şişmenin başından beri geçen süreyi alır; tabela ve şişme buna göre ilerler.
        public void SetTime(float time) { if (this != null) simT = time; }

        /// <summary>
        /// Moving implodeT to zero is what makes LateUpdate start counting p and stop the beat,
        /// siren and countdown.
        /// </summary>
        public void Implode()
        {
            if (this == null) return;
            implodeT = 0f;
            if (swellSound != null) Destroy(swellSound.gameObject);
            CancerSounds.Suck();
        }

        public void Stop()
        {
            if (this == null) return;
            if (swellSound != null) Destroy(swellSound.gameObject);
            if (sign != null) Destroy(sign);
            Destroy(gameObject);
        }

        // Yıldız patlamadan söndüğünde açık mavi bir halka ve dağılan noktalarla iz bırakır.
        public static void Survived(Vector2 at, string why)
        {
            DebugSurvivorMarks++;
            int layer = Layer;
            var a = Debris.Spawn(CancerArt.BoldRing, at, 2.4f, new Color(0.85f, 1f, 1f, 1f), layer, 45);
            a.Growth = 2.2f; a.MaxLife = 0.7f; a.FadeStart = 0.2f;
            var glow = Debris.Spawn(IceArt.Glow, at, 5f, new Color(0.7f, 1f, 1f, 0.8f), layer, 44);
            glow.Growth = -0.8f; glow.MaxLife = 0.8f;
            for (int i = 0; i < 12; i++)
            {
                // The 12 dots are spaced at 2π/12 intervals, that is 30° apart, and fly out at
                // speed 9 with drag 3.
                float ang = i * Mathf.PI * 2f / 12;
                var d = Debris.Spawn(CancerArt.Dot, at, 0.35f, Color.white, layer, 46);
                d.Velocity = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * 9f;
                d.Drag = 3f; d.MaxLife = 0.6f; d.Stretch = true;
            }
        }

        public void Explode()
        {
            // The exploded flag makes repeated calls do nothing and also halts LateUpdate, so the
            // parts stop animating during the short delay before removal.
            if (this == null || exploded) return;
            exploded = true;
            Vector2 at = lastCenter;
            if (swellSound != null) Destroy(swellSound.gameObject);
            if (sign != null) Destroy(sign);

            ScreenFx.Flash(new Color(0.95f, 1f, 0.97f, 1f), 1f, 2f);
            ScreenFx.Tint(new Color(0.3f, 1f, 0.5f, 1f), 1f);

            Color[] shells = { Color.white, new Color(.5f, 1f, .4f, .9f), new Color(.3f, .9f, 1f, .8f), new Color(1f, .4f, .9f, .7f), new Color(1f, .85f, .3f, .6f) };
            for (int i = 0; i < shells.Length; i++)
            {
                // The shells step outward by index: shell 0 is size 3 with growth 3.4, life 1.7
                // and order 40, while shell 4 is size 5.4 with growth 2.4, life 2.5 and order 36.
                // Inner shells therefore draw over outer ones.
                var d = Debris.Spawn(CancerArt.BoldRing, at, 3f + i * 0.6f, shells[i], Layer, 40 - i);
                d.Growth = 3.4f - i * 0.25f; d.MaxLife = 1.7f + i * 0.2f; d.FadeStart = 0.45f;
            }
            SupernovaRays.Spawn(at);
            for (int i = 0; i < 110; i++)
            {
                float ang = VisualRandom.Range(0f, Mathf.PI * 2);
                Vector2 dir = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang));
                // i % 4 cycles through four colors, so of the 110 dots, colors 0 and 1 get 28 each
                // and colors 2 and 3 get 27 each.
                Color c = i % 4 == 0 ? Color.white : i % 4 == 1 ? new Color(.5f, 1f, .4f, 1f) : i % 4 == 2 ? new Color(.3f, .9f, 1f, 1f) : new Color(1f, .45f, .95f, 1f);
                var d = Debris.Spawn(CancerArt.Dot, at + dir * 0.5f, VisualRandom.Range(0.3f, 0.8f), c, Layer, 38);
                d.Velocity = dir * VisualRandom.Range(25f, 75f);
                d.Drag = 1.1f; d.MaxLife = VisualRandom.Range(0.9f, 1.9f); d.FadeStart = 0.5f;
                d.Stretch = true;
            }
            var flash = Debris.Spawn(IceArt.Glow, at, 34f, new Color(0.95f, 1f, 0.95f, 1f), Layer, 36);
            flash.Growth = 1.4f; flash.MaxLife = 0.7f;

            NeutronStar.Spawn(at, (float)CancerTuning.NebulaLife);
            IceVisuals.ShakeCamera(2.6f);
            CancerSounds.Boom();
            CancerSounds.Tinnitus();
            // The empty catch swallows any error from this extra sound, so the rest of the burst
            // is unaffected.
            try { AudioManager.Get()?.Play("explosion"); } catch { }

            // The short delay lets this frame finish before the object and its parts disappear.
            Destroy(gameObject, 0.05f);
        }

        void LateUpdate()
        {
            if (exploded) return;
            if (hole == null || hole.IsDestroyed) return;
            float dt = Time.deltaTime;
            t += dt;
            Vector2 c = hole.transform.position;
            lastCenter = c;
            // The radius is floored at 0.5 so that every size derived from r stays visible for
            // very small holes.
            float r = Mathf.Max(0.5f, (float)hole.dCircle.radius);
            float swellDur = (float)CancerTuning.SupernovaSwell;
            // e is the swell fraction, from 0 to 1. For example, if the swell lasts 10 s and simT
            // is 5, e is 0.5; it stays at 1 past the end.
            float e = Mathf.Clamp01(simT / swellDur);
            bool imploding = implodeT >= 0f;
            if (imploding) implodeT += dt;
            // p rises from 0 to 1 over the implode time and then holds at 1. Because grow is 1 −
            // p², it is 0.75 at p = 0.5 and 0 at p = 1, so the collapse speeds up toward the end.
            float p = imploding ? Mathf.Clamp01(implodeT / (float)CancerTuning.SupernovaImplode) : 0f;
            // Patlamadan hemen önce her şey merkeze doğru hızlanarak içeri çekiliyor.
            float grow = imploding ? 1f - p * p : 1f;
            transform.position = c; // görsel her karede kara deliğin merkezine taşınır

            beatFlash = Mathf.Max(0f, beatFlash - dt * 4f);

            if (!imploding)
            {
                // Nabız: şişme ilerledikçe atışlar sıklaşır.
                beatTimer -= dt;
                if (beatTimer <= 0f)
                {
                    // The beat interval shrinks with swell: 1.3 s at e = 0, 0.2 s at e = 1, and
                    // about 0.88 s at e = 0.5, since 0.5^1.4 ≈ 0.38.
                    beatTimer = Mathf.Lerp(1.3f, 0.2f, Mathf.Pow(e, 1.4f));
                    beatFlash = 1f;
                    DebugBeats++;
                    // The counter is incremented first, so its parity alternates the ring's green
                    // channel (0.35 or 0.95) and the tint (green on odd beats, red on even). Since
                    // the counter is static, the parity carries over from earlier instances.
                    var ring = Debris.Spawn(CancerArt.BoldRing, c, r * 2.4f, new Color(1f, 0.35f + 0.6f * (DebugBeats % 2), 0.3f, 0.7f), Layer, 29);
                    ring.Growth = 2.5f + 2f * e; ring.MaxLife = 0.5f;
                    ScreenFx.Tint(DebugBeats % 2 == 0 ? new Color(1f, .1f, .05f, 1f) : new Color(.3f, 1f, .2f, 1f), 0.35f + 0.4f * e);
                    if (e > 0.6f) CancerSounds.Alarm(e);
                }
                sirenTimer -= dt;
                if (sirenTimer <= 0f)
                {
                    // Siren de şişme ilerledikçe sıklaşır.
                    sirenTimer = Mathf.Lerp(2.6f, 1.2f, e);
                    // The first half second is skipped because Begin already played the opening
                    // siren.
                    if (t > 0.5f) CancerSounds.Siren(e);
                }
            }

            // At most, with a fresh beat and e = 1, this scales the core and corona by 1 + 0.18 ×
            // 1.5 = 1.27.
            float beat = 1f + 0.18f * beatFlash * (0.5f + e);
            float jitter = 0.85f + 0.15f * Mathf.Sin(t * (20f + 60f * e));
            // Before the collapse, the core diameter grows from about 1.3 r to 6 r with e²; during
            // it, it shrinks linearly from 6 r to 0.3. Dividing by the glow sprite's width turns a
            // world diameter into a scale.
            float coreD = imploding ? Mathf.Lerp(r * 6f, 0.3f, p) : r * (1.3f + 4.7f * e * e) * jitter * beat;
            core.transform.localScale = Vector3.one * coreD / IceArt.Glow.bounds.size.x;
            core.color = imploding ? new Color(1f, 1f, 1f, 1f) : Color.Lerp(new Color(.4f, 1f, .3f, 0.7f), new Color(0.97f, 1f, 0.95f, 1f), e);
            halo.transform.localScale = Vector3.one * coreD * 3.2f / IceArt.Glow.bounds.size.x;
            halo.color = new Color(0.35f, 1f, 0.5f, imploding ? 0.2f * (1f - p) : 0.15f + 0.4f * e);

            // Korona: dış kenarı titreyen, dönen taraklı halka.
            float flicker = 0.25f + 1.6f * e * e;
            float ds = IceArt.Glow.bounds.size.x;
            for (int i = 0; i < CoronaCount; i++)
            {
                float a = i * Mathf.PI * 2f / CoronaCount + t * (0.3f + 1.2f * e);
                // The three sine weights add up to 1, so tooth stays within [−1, 1], and the
                // radial factor 0.55 + 0.45 × tooth stays within [0.1, 1].
                float tooth = 0.5f * Mathf.Sin(3f * a + t * 1.7f) + 0.3f * Mathf.Sin(5f * a - t * 2.6f) + 0.2f * Mathf.Sin(11f * a + t * 5.3f);
                float dist = r * (1.05f + flicker * (0.55f + 0.45f * tooth)) * beat * grow;
                corona[i].transform.localPosition = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f) * dist;
                float size = r * (0.9f + 1.1f * e) * (0.75f + 0.5f * (0.5f + 0.5f * tooth)) * grow;
                corona[i].transform.localScale = new Vector3(size * 1.5f / ds, size / ds, 1f);
                corona[i].transform.localRotation = Quaternion.Euler(0f, 0f, a * Mathf.Rad2Deg);
                Color tint = Color.Lerp(new Color(.35f, 1f, .25f, 1f), new Color(1f, 1f, .9f, 1f), Mathf.Clamp01(e * 1.2f + 0.3f * tooth));
                // Only the most outward-pushed teeth are blended toward pink, and only after half
                // the swell.
                if (tooth > 0.6f && e > 0.5f) tint = Color.Lerp(tint, new Color(1f, 0.4f, .9f, 1f), 0.4f);
                tint.a = (0.35f + 0.45f * e) * (imploding ? 1f - p : 1f);
                corona[i].color = tint;
            }

            // Işınlar: şişme ilerledikçe daha çok ışın açılır ve uzar.
            for (int i = 0; i < FlareCount; i++)
            {
                float flarePulse = Mathf.Max(0f, Mathf.Sin(t * Mathf.PI * 2f / flarePeriod[i] + flarePhase[i]));
                // The number of active flares is 2 + round(7e): 2 at e = 0, 6 at e = 0.5 (3.5
                // rounds to 4), and all 9 at e = 1.
                bool active = i < 2 + Mathf.RoundToInt(e * 7f);
                float flareLen = active ? r * (0.6f + 4.5f * e) * flarePulse * grow : 0f;
                float a = flareAngle[i] + t * 8f; // ışıklar da kendi eksenlerinde dönüyor
                Vector3 dir = Quaternion.Euler(0, 0, a) * Vector3.right;
                // Each flare sprite is centered halfway along its length, so it starts just
                // outside the hole's rim and extends outward.
                flares[i].transform.localPosition = dir * (r * 1.1f * grow + flareLen * 0.5f);
                flares[i].transform.localRotation = Quaternion.Euler(0f, 0f, a);
                // The length is floored at 0.01 so the scale never reaches zero for inactive or
                // unpulsed flares.
                flares[i].transform.localScale = new Vector3(Mathf.Max(0.01f, flareLen) * 1.6f / ds, r * (0.35f + 0.4f * e) / ds, 1f);
                flares[i].color = new Color(0.8f, 1f, 0.7f, (0.25f + 0.5f * e) * flarePulse);
            }

            // Diskler: biri salınıp titreşir, diğeri şişme ilerledikçe hızlanarak döner.
            float diskSpeed = Mathf.Lerp(60f, 1100f, e * e);
            float shimmer = 1f + 0.35f * Mathf.Sin(t * 2.3f) * e;
            disk1.transform.rotation = Quaternion.Euler(0, 0, 15f + 25f * Mathf.Sin(t * 0.7f) * e);
            disk1.transform.localScale = new Vector3(r * (5f + 5f * e) * shimmer * grow, r * 1.4f / shimmer * grow, 1f);
            disk1.color = new Color(1f, 1f, 1f, 0.5f + 0.5f * e);
            disk2.transform.rotation = Quaternion.Euler(0, 0, t * diskSpeed * 0.2f);
            disk2.transform.localScale = new Vector3(r * (3.6f + 3f * e) * grow, r * (3.6f - 1.5f * e * Mathf.Sin(t * 1.3f)) * grow, 1f);
            disk2.color = new Color(1f, 1f, 1f, 0.35f + 0.4f * e);

            // İçeri çekilmenin ikinci yarısında merkezde titreyen bir ışık noktası belirir.
            float pinpointFade = imploding ? Mathf.Clamp01((p - 0.5f) * 2f) : 0f;
            pinpoint.transform.localScale = Vector3.one * (0.4f + 0.5f * pinpointFade * (0.6f + 0.4f * Mathf.Sin(t * 70f)));
            pinpoint.color = new Color(1f, 1f, 1f, pinpointFade);

            UpdateSign(c, r, e, imploding);

            // Ekran çerçevesi şişmeyle koyulaşıyor.
            ScreenFx.Vignette(imploding ? 0.95f : 0.15f + 0.6f * e);
            ScreenFx.Tint(imploding ? new Color(0f, .05f, .02f, 1f) : new Color(.2f, 1f, .4f, 1f), imploding ? 0.9f : 0.12f + 0.25f * e);

            // Kuvvet izleri: ekranın dört kenarından rastgele çıkıp merkeze akan çizgiler;
            // şişme ilerledikçe sıklaşıyorlar.
            streakTimer -= dt;
            // Because the timer can fall several intervals behind in one frame, the while loop
            // catches up. For example, at a 0.016 s frame with a 0.003 s interval, it spawns about
            // five streaks.
            float every = imploding ? 0.003f : Mathf.Lerp(0.06f, 0.008f, e);
            var cam = Camera.main;
            while (streakTimer <= 0f)
            {
                streakTimer += every;
                Vector2 from;
                if (cam != null)
                {
                    float cy = cam.orthographicSize, cx = cy * cam.aspect;
                    Vector2 cp = cam.transform.position;
                    float edge = VisualRandom.Range(0f, 4f);
                    // A uniform value from 0 to 4 picks the left, right, top or bottom screen edge
                    // with equal chance, then a random point along that edge.
                    from = edge < 1f ? cp + new Vector2(-cx, VisualRandom.Range(-cy, cy))
                         : edge < 2f ? cp + new Vector2(cx, VisualRandom.Range(-cy, cy))
                         : edge < 3f ? cp + new Vector2(VisualRandom.Range(-cx, cx), cy)
                         : cp + new Vector2(VisualRandom.Range(-cx, cx), -cy);
                }
                else from = c + VisualRandom.InsideUnitCircle().normalized * 25f;
                Vector2 dir = (c - from).normalized;
                float speed = Mathf.Lerp(25f, 70f, e) * (imploding ? 2f : 1f);
                // İki renkten biri: yeşil ya da açık mavi.
                Color c2 = VisualRandom.Range(0f, 1f) < 0.5f ? new Color(0.6f, 1f, 0.6f, 0.9f) : new Color(0.85f, 0.9f, 1f, 0.9f);
                var streak = Debris.Spawn(CancerArt.Dot, from, VisualRandom.Range(0.2f, 0.45f), c2, Layer, 29);
                streak.Velocity = dir * speed;
                // The lifetime is travel distance divided by speed, so each streak expires just as
                // it reaches the center.
                streak.MaxLife = Vector2.Distance(from, c) / speed;
                streak.FadeIn = 0.1f;
                streak.Stretch = true;
            }

            shakeTimer -= dt;
            if (shakeTimer <= 0f)
            {
                // The camera is shaken in pulses every 0.15 s rather than every frame.
                shakeTimer = 0.15f;
                IceVisuals.ShakeCamera(imploding ? 0.6f : 0.04f + 0.4f * e * e);
            }
        }

        // Tabela kara deliğin üstünde durur ve ekran içinde kalacak şekilde sıkıştırılır.
        void UpdateSign(Vector2 c, float r, float swell, bool imploding)
        {
            if (sign == null) return;
            // CeilToInt rounds up, so 2.1 seconds left shows "3", and the display reaches "0" only
            // when no time remains.
            float left = Mathf.Max(0f, (float)CancerTuning.SupernovaSwell - simT);
            Vector2 anchor = c + new Vector2(0f, r * 1.6f + 3.2f + 2f * swell);
            var cam = Camera.main;
            if (cam != null)
            {
                float hh = cam.orthographicSize, hw = hh * cam.aspect;
                Vector2 cp = cam.transform.position;
                // The margins keep the sign 5 units from the sides, 3 from the bottom and 2.5 from
                // the top of the orthographic view.
                anchor.x = Mathf.Clamp(anchor.x, cp.x - hw + 5f, cp.x + hw - 5f);
                anchor.y = Mathf.Clamp(anchor.y, cp.y - hh + 3f, cp.y + hh - 2.5f);
            }
            sign.transform.position = anchor;
            // Hem rakamlar hem trefoiller aynı frekansta yanıp sönüyor.
            bool lit = Mathf.Repeat(t * (2f + 6f * swell), 1f) < 0.65f;
            Color litColor = Color.Lerp(new Color(1f, 0.95f, 0.3f, 1f), new Color(1f, 0.15f, 0.1f, 1f), swell);
            float beat = 1f + 0.12f * beatFlash;
            sign.transform.localScale = Vector3.one * beat;
            string num = imploding ? "!" : Mathf.CeilToInt(left).ToString();
            // Checking title alone is enough, because MakeSign always sets or clears all four text
            // meshes together.
            if (title != null) { title.color = (lit || imploding) ? litColor : new Color(1f, 1f, 1f, 0.85f); title.transform.localPosition = new Vector3(0f, 0.9f, 0f); titleShadow.transform.localPosition = new Vector3(0.08f, 0.82f, 0f); count.text = countShadow.text = num; count.color = imploding ? Color.white : litColor; count.transform.localPosition = new Vector3(0f, -0.8f, 0f); countShadow.transform.localPosition = new Vector3(0.1f, -0.9f, 0f); }
            DebugCountdown = num;
            // İki yaprak tabelanın iki yanında ters yönlerde döner.
            float dist = 4.6f;
            for (int i = 0; i < 2; i++)
            {
                var sr = i == 0 ? trefoilL : trefoilR;
                float side = i == 0 ? -1f : 1f;
                sr.transform.localPosition = new Vector3(side * dist, 0.9f, 0f);
                sr.transform.localRotation = Quaternion.Euler(0f, 0f, side * t * (60f + 400f * swell));
                // This scale makes each trefoil 1.3 units tall whatever the sprite's native size;
                // the 0.01 floor avoids dividing by zero.
                float k = 1.3f / Mathf.Max(0.01f, sr.sprite.bounds.size.y);
                sr.transform.localScale = new Vector3(k, k, 1f);
                sr.color = lit ? litColor : new Color(1f, 1f, 1f, 0.6f);
            }
        }

        /// <summary>
        /// The sign is a separate root and the swell sound lives on its own object, so both are
        /// cleaned up here whenever the component is destroyed by any path.
        /// </summary>
        void OnDestroy()
        {
            if (swellSound != null) Destroy(swellSound.gameObject);
            if (sign != null) Destroy(sign);
        }
    }
}
