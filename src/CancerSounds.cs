/*
 * Builds, caches and plays the sound effects for the cancer abilities, always at a 44100 Hz sample
 * rate. Clips come in three groups: Load, LoadExtra and LoadExtra2. Each group is built on first
 * use by synthesising clips from code, and a wav file found on disk then replaces each synthesised
 * clip. Every public play method first makes sure its group exists, then checks a time gate (a
 * timestamp field, or the per-clip lastPlayed dictionary) before handing the clip to
 * ModAudio.Play. The Start* methods instead return their own AudioSource, which is destroyed after
 * a fixed lifetime. EnvelopeAt turns any clip into a cached loudness curve.
 */
using System;
using System.Collections.Generic;
using MiraVia.Abilities.FreezeRay;
using MiraVia.Shared;
using UnityEngine;

namespace MiraVia.Abilities.CancerBeam
{
    /// <summary>
    /// Static, so every clip, timestamp and cache is shared by all callers for the life of the
    /// process.
    /// </summary>
    internal static class CancerSounds
    {
        /// <summary>
        /// First clip group. Load fills it, and the public methods above LoadExtra read it.
        /// </summary>
        private static AudioClip fire, hit, charge, hum, click, ping, fizzle, bubble;
        /// <summary>
        /// Set at the start of Load, so the group is built at most once, even if a later step in
        /// Load throws.
        /// </summary>
        private static bool loaded;
        /// <summary>
        /// Last play times, in unscaled seconds, used to throttle Click, Bounce, Fizzle and Bubble.
        /// They start at 0, so any call made later than the gap after startup goes through.
        /// </summary>
        private static float lastClick, lastPing, lastFizzle, lastBubble;

        /// <summary>
        /// Second clip group, filled by LoadExtra. Its guard is whether breath is set, not a
        /// separate flag.
        /// </summary>
        private static AudioClip breath, squelch, boom, tinnitus, whoosh, alarm, creak, sizzle,
            gurgle, siren, suck, swell, thruster;
        /// <summary>
        /// Throttle timestamps for the LoadExtra sounds. Like the ones above, they are compared
        /// against Time.unscaledTime.
        /// </summary>
        private static float lastSquelch, lastAlarm, lastCreak, lastSizzle, lastGurgle;

        /// <summary>
        /// Builds the first clip group. The three wav-backed clips fall back to generated tones
        /// when LoadWav yields null. The other five are synthesised first and then replaced by a
        /// wav if one exists.
        /// </summary>
        private static void Load()
        {
            if (loaded) { return; }
            loaded = true;
            // The fallback uses a 600 Hz ping lasting 0.4 s. Seeds 9 to 12 keep each generated
            // clip identical from run to run.
            fire = ModAudio.LoadWav("kanser_isin_ates.wav") ?? MakePing(9, 600f, 0.4f);
            hit = ModAudio.LoadWav("kanser_isin_vurus.wav") ?? MakePing(10, 300f, 0.6f);
            // Without the wav file, charge becomes the 3 s rising tone, so ChargeLength reports 3.
            charge = ModAudio.LoadWav("kanser_isin_sarj.wav") ?? MakeRise(11, 3f);
            hum = MakeHum(12);
            click = MakeClick(1);
            ping = MakePing(2, 1400f, 0.25f);
            fizzle = MakeFizzle(3);
            bubble = MakeBubble(4);
            // Or is called after synthesis, so the generated clip is always built, even when the
            // wav later replaces it.
            hum = Or("kanser_isin_ugultu.wav", hum);
            click = Or("kanser_geiger.wav", click);
            ping = Or("kanser_sekme.wav", ping);
            fizzle = Or("kanser_sonme.wav", fizzle);
            bubble = Or("kanser_kabarcik.wav", bubble);
        }

        // a wav on disk wins over the synthesised fallback
        private static AudioClip Or(string file, AudioClip made)
        {
            // LoadWavIfExists is used here, while Load's first three clips call LoadWav directly.
            return ModAudio.LoadWavIfExists(file) ?? made;
        }

        /// <summary>
        /// Cache of envelopes keyed by clip. It is filled on first request and never cleared, so
        /// each clip is analysed once.
        /// </summary>
        private static readonly Dictionary<AudioClip, float[]> envelopes = new Dictionary<AudioClip, float[]>();
        /// <summary>
        /// Envelope resolution in seconds. Each array entry covers 40 ms of audio.
        /// </summary>
        private const float EnvStep = 0.04f;

        /// <summary>Normalised loudness envelope in 40 ms steps, computed once per clip.</summary>
        public static float EnvelopeAt(AudioClip clip, float time)
        {
            // A null clip reads as silence and never touches the cache.
            if (clip == null) { return 0f; }
            float[] env;
            if (!envelopes.TryGetValue(clip, out env))
            {
                // Starts as an empty array, so an analysis failure caches "no envelope" and every
                // later call for this clip returns 0 without retrying.
                env = new float[0];
                try
                {
                    // Samples are interleaved across channels, so the buffer length is frames
                    // times channels.
                    float[] s = new float[clip.samples * clip.channels];
                    clip.GetData(s, 0);
                    // Hop in interleaved samples. For a 44100 Hz stereo clip:
                    // (int)(44100×0.04)=1764 frames, ×2 = 3528 samples, so each step's RMS mixes
                    // both channels. Max(1, ...) stops a zero hop at very low sample rates.
                    int hop = Mathf.Max(1, (int)(clip.frequency * EnvStep) * clip.channels);
                    // Integer division drops a trailing partial step, so every step spans a full
                    // hop.
                    int n = s.Length / hop;
                    env = new float[n];
                    float lp = 0f, peak = 0.0001f;
                    for (int i = 0; i < n; i++)
                    {
                        double acc = 0;
                        // Sum of squares is accumulated in double precision to limit rounding
                        // error over thousands of samples.
                        for (int j = i * hop; j < (i + 1) * hop && j < s.Length; j++) { acc += s[j] * s[j]; }
                        float rms = Mathf.Sqrt((float)(acc / hop));
                        // Asymmetric smoothing: the curve rises with 0.25 of the gap per step and
                        // falls with only 0.08. Onsets show quickly while decays trail off. For
                        // example, from lp=0 with rms=1, one step gives 0.25.
                        lp += (rms - lp) * (rms > lp ? 0.25f : 0.08f);
                        // Records the peak of the smoothed curve, not of the raw RMS. It starts at
                        // 0.0001, so a silent clip divides by a tiny value instead of zero.
                        env[i] = lp;
                        peak = Mathf.Max(peak, lp);
                    }
                    // Scales the curve so its loudest step is 1, making the envelope independent
                    // of the clip's recorded level.
                    for (int i = 0; i < n; i++) { env[i] = Mathf.Clamp01(env[i] / peak); }
                }
                catch { }
                envelopes[clip] = env;
            }
            // Empty means the clip was too short for a single step, or analysis failed.
            if (env.Length == 0) { return 0f; }
            // Fractional step index. For time 0.1 s, f=2.5, a=2 and b=3, and the result is halfway
            // between env[2] and env[3]. Times past the end clamp to the last entry, and negative
            // times clamp to the first.
            float f = time / EnvStep;
            int a = Mathf.Clamp((int)f, 0, env.Length - 1);
            int b = Mathf.Min(a + 1, env.Length - 1);
            return Mathf.Lerp(env[a], env[b], f - a);
        }

        /// <summary>
        /// Lets callers build the first two groups ahead of the first play. It does not touch
        /// LoadExtra2.
        /// </summary>
        public static void Warmup()
        {
            Load();
            LoadExtra();
        }

        public static void Fire() { Fire(1f); }
        /// <summary>
        /// Stronger shots sound louder and lower. power 0 gives volume 0.55 at pitch 1.35, and
        /// power 1 gives volume 0.85 at pitch 1.0. power is not clamped, so values above 1 keep
        /// raising volume and lowering pitch.
        /// </summary>
        public static void Fire(float power)
        {
            Load();
            ModAudio.Play(fire, 0.55f + 0.3f * power, Mathf.Lerp(1.35f, 1.0f, power));
        }
        public static void SmallFire()
        {
            Load();
            // Time.unscaledTime keeps these gates working when the game's time scale is slowed or
            // paused. Small shots closer than 60 ms apart are dropped.
            if (Time.unscaledTime - lastSmall < 0.06f) { return; }
            lastSmall = Time.unscaledTime;
            // Quieter and pitched 1.5 to 1.8 times up, so repeated small shots reuse the fire clip
            // but sound distinct from Fire.
            ModAudio.Play(fire, 0.35f, VisualRandom.Range(1.5f, 1.8f));
        }
        /// <summary>
        /// Timestamp for SmallFire's 60 ms gate.
        /// </summary>
        private static float lastSmall;

        /// <summary>Charge-up sound; not looped, the source is destroyed once the clip has played.</summary>
        public static AudioSource StartCharge()
        {
            Load();
            // No source is created when there is no charge clip, so callers must handle null.
            if (charge == null) { return null; }
            try
            {
                // Each call creates a fresh GameObject. Overlapping charges therefore play on
                // separate sources.
                GameObject go = new GameObject("MitarelMod_CancerChargeSound");
                AudioSource source = go.AddComponent<AudioSource>();
                source.playOnAwake = false;
                // spatialBlend 0 makes the source fully 2D, so the listener's position has no
                // effect on its volume.
                source.spatialBlend = 0f;
                source.clip = charge;
                // The volume is scaled by the game's volume setting and clamped into 0 to 1, as
                // the AudioSource range requires.
                source.volume = Mathf.Clamp01(0.9f * ModAudio.GameVolume());
                source.Play();
                // Scheduled destruction removes the object shortly after the clip ends. A caller
                // holding the returned source must not use it past that point.
                UnityEngine.Object.Destroy(go, charge.length + 0.5f);
                return source;
            }
            catch (Exception e)
            {
                // Any failure while creating or starting the source is logged at debug level and
                // reported as null, instead of propagating.
                Plugin.Log.LogDebug("Sarj sesi calinamadi: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Looping hum on its own source. The caller is expected to stop it, and it is removed
        /// after 60 s regardless.
        /// </summary>
        public static AudioSource StartHum()
        {
            Load();
            try
            {
                GameObject go = new GameObject("MitarelMod_CancerHum");
                AudioSource source = go.AddComponent<AudioSource>();
                source.playOnAwake = false;
                source.spatialBlend = 0f;
                source.clip = hum;
                source.loop = true;
                source.volume = Mathf.Clamp01(0.55f * ModAudio.GameVolume());
                source.Play();
                // Even while still looping, the object is destroyed at 60 s. Longer hums need a
                // new call.
                UnityEngine.Object.Destroy(go, 60f);
                return source;
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Uguldama calinamadi: " + e.Message);
                return null;
            }
        }

        internal static float ChargeLength
        {
            // Reading the length forces Load, so it is valid before any charge sound has played.
            // It is 0 only when charge is null.
            get { Load(); return charge != null ? charge.length : 0f; }
        }
        public static void Hit() { Load(); ModAudio.Play(hit, 1f, 1f); }
        /// <summary>
        /// Layers the hit clip at a lower pitch (0.55) with the bubble clip at 0.7. Neither call is
        /// throttled.
        /// </summary>
        public static void Death()
        {
            Load();
            ModAudio.Play(hit, 1f, 0.55f);
            ModAudio.Play(bubble, 0.9f, 0.7f);
        }
        // throttled so it stays a tick, not a buzz
        public static void Click(float volume)
        {
            Load();
            float now = Time.unscaledTime;
            // Calls within 30 ms of the last played click are dropped. Dropped calls do not update
            // lastClick, so steady calls every 20 ms play roughly every other one.
            if (now - lastClick < 0.03f) { return; }
            lastClick = now;
            ModAudio.Play(click, volume, VisualRandom.Range(0.85f, 1.2f));
        }

        public static void Bounce()
        {
            Load();
            // 50 ms gate, with a pitch varied between 0.9 and 1.15 so rapid bounces don't sound
            // identical.
            if (Time.unscaledTime - lastPing < 0.05f) { return; }
            lastPing = Time.unscaledTime;
            ModAudio.Play(ping, 0.5f, VisualRandom.Range(0.9f, 1.15f));
        }

        public static void Fizzle()
        {
            Load();
            if (Time.unscaledTime - lastFizzle < 0.05f) { return; }
            lastFizzle = Time.unscaledTime;
            ModAudio.Play(fizzle, 0.55f, 1f);
        }

        public static void Bubble(float volume)
        {
            Load();
            // 150 ms gate. This is the longest of the first group, as the bubble clip lasts 0.18
            // s.
            if (Time.unscaledTime - lastBubble < 0.15f) { return; }
            lastBubble = Time.unscaledTime;
            ModAudio.Play(bubble, volume, VisualRandom.Range(0.8f, 1.3f));
        }

        private static AudioClip MakeClick(int seed)
        {
            // short noise tick plus a fast-decaying 3.2 kHz tone
            System.Random r = new System.Random(seed);
            // 12 ms of audio: 44100×12/1000 = 529 samples.
            int n = 44100 * 12 / 1000;
            float[] s = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = i / 44100f;
                // The noise decays with time constant 1/900 s. The 3.2 kHz tone decays faster
                // (1/1400 s) at 0.6 of the level, so the tick is mostly gone within a few
                // milliseconds.
                s[i] = (((float)r.NextDouble() * 2f - 1f) * Mathf.Exp(-t * 900f))
                    + (Mathf.Sin(t * 2f * Mathf.PI * 3200f) * Mathf.Exp(-t * 1400f) * 0.6f);
            }
            return ModAudio.FromSamples("Cancer_Click", s);
        }

        private static AudioClip MakePing(int seed, float freq, float length)
        {
            // Length is in seconds. For example, 0.25 s gives 11025 samples.
            int n = (int)(44100f * length);
            float[] s = new float[n];
            float phase = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / 44100f;
                // Pitch glides down from 1.6 times freq toward freq. For the 1400 Hz ping it
                // starts at 2240 Hz and settles within roughly 0.2 s.
                float f = freq * (1f + 0.6f * Mathf.Exp(-t * 18f));
                // Phase is accumulated sample by sample, so the gliding frequency stays continuous
                // instead of jumping, as sin(2π·f·t) would.
                phase += 2f * Mathf.PI * f / 44100f;
                s[i] = (Mathf.Sin(phase) + 0.35f * Mathf.Sin(phase * 2.01f))
                    * Mathf.Exp(-t * 9f / length) * Mathf.Clamp01(t * 400f);
            }
            // The seed is appended to the clip name, so the three pings built in Load get distinct
            // names.
            return ModAudio.FromSamples("Cancer_Ping" + seed.ToString(), s);
        }

        private static AudioClip MakeFizzle(int seed)
        {
            System.Random r = new System.Random(seed);
            // 0.35 s: 44100×35/100 = 15435 samples.
            int n = 44100 * 35 / 100;
            float[] s = new float[n];
            float lp = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / 44100f;
                float raw = (float)r.NextDouble() * 2f - 1f;
                // lp is a one-pole low-pass of the noise, so raw minus lp keeps only the high
                // frequencies: a hiss.
                lp = lp + (raw - lp) * 0.35f;
                // Decays at e^(-9t) after a 1/300 s fade-in.
                s[i] = (raw - lp) * Mathf.Exp(-t * 9f) * Mathf.Clamp01(t * 300f);
            }
            return ModAudio.FromSamples("Cancer_Fizzle", s);
        }

        private static void LoadExtra()
        {
            // The breath clip doubles as the "already loaded" marker for this group.
            if (breath != null)
            {
                return;
            }
            breath = MakeBreath(21);
            squelch = MakeSquelch(22);
            boom = MakeBoom(24);
            tinnitus = MakeTinnitus();
            whoosh = MakeWhoosh(25);
            alarm = MakeAlarm();
            creak = MakeCreak(26);
            sizzle = MakeSizzle(27);
            gurgle = MakeGurgle(28);
            siren = MakeSiren();
            // The lengths of suck and swell come from CancerTuning, so these clips match the
            // supernova timings set there.
            suck = MakeSuck(29, CancerTuning.SupernovaImplode);
            swell = MakeSwell(30, CancerTuning.SupernovaSwell);
            thruster = MakeThruster(31);
            // Each wav found on disk replaces its synthesised clip. Synthesis still runs first for
            // all thirteen.
            breath = Or("kanser_platform_nefes.wav", breath);
            squelch = Or("kanser_vicik.wav", squelch);
            boom = Or("kanser_supernova_patlama.wav", boom);
            tinnitus = Or("kanser_kulak_cinlamasi.wav", tinnitus);
            whoosh = Or("kanser_savurma.wav", whoosh);
            alarm = Or("kanser_alarm.wav", alarm);
            creak = Or("kanser_gicirti.wav", creak);
            sizzle = Or("kanser_cizirti.wav", sizzle);
            gurgle = Or("kanser_guruldama.wav", gurgle);
            siren = Or("kanser_supernova_siren.wav", siren);
            suck = Or("kanser_supernova_cokme.wav", suck);
            swell = Or("kanser_supernova_sisme.wav", swell);
            thruster = Or("kanser_kaya_motoru.wav", thruster);
        }

        /// <summary>Looping engine sound on its own source.</summary>
        public static AudioSource StartThruster()
        {
            LoadExtra();
            // Loops on a 30 s lifetime. The thruster clip is built with a crossfaded seam so the
            // loop plays without a click.
            return Source(thruster, 0.5f, "CometThruster", true, 30f);
        }

        /// <summary>Urgency raises the pitch.</summary>
        public static void Siren(float urgency)
        {
            LoadExtra();
            // urgency maps linearly to pitch. 0 gives 1.0, and 1 gives 1.35. Nothing clamps it.
            ModAudio.Play(siren, 0.5f, 1f + urgency * 0.35f);
        }

        public static AudioSource StartSwell()
        {
            LoadExtra();
            // Lifetime is the clip length plus 0.3 s. Swell does not loop, so the object outlives
            // the sound slightly and is then removed.
            return Source(swell, 0.85f, "SupernovaSwell", false, swell.length + 0.3f);
        }

        public static void Suck()
        {
            LoadExtra();
            ModAudio.Play(suck, 0.9f, 1f);
        }

        /// <summary>
        /// Shared by every Start* method in the second and third groups. It builds a 2D source for
        /// clip with the given loop flag and volume, and schedules its destruction after life
        /// seconds.
        /// </summary>
        private static AudioSource Source(AudioClip clip, float volume, string name, bool loop, float life)
        {
            try
            {
                // The name prefix keeps these objects recognisable among scene objects. It has no
                // effect on playback.
                GameObject go = new GameObject("MitarelMod_" + name);
                AudioSource source = go.AddComponent<AudioSource>();
                source.playOnAwake = false;
                source.spatialBlend = 0f;
                source.clip = clip;
                source.loop = loop;
                source.volume = Mathf.Clamp01(volume * ModAudio.GameVolume());
                source.Play();
                UnityEngine.Object.Destroy(go, life);
                return source;
            }
            catch (Exception e)
            {
                // Failure is logged and returns null, so callers of the Start* methods must expect
                // null.
                Plugin.Log.LogDebug("Ses calinamadi: " + e.Message);
                return null;
            }
        }


        /// <summary>Looping breath on its own source so the caller can silence it.</summary>
        public static AudioSource StartBreath()
        {
            LoadExtra();
            // Loops for up to 15 s. The caller can stop the returned source sooner.
            return Source(breath, 0.55f, "SickBreath", true, 15f);
        }

        public static void Squelch(float volume)
        {
            LoadExtra();
            if (Time.unscaledTime - lastSquelch < 0.08f) { return; }
            lastSquelch = Time.unscaledTime;
            ModAudio.Play(squelch, volume, VisualRandom.Range(0.85f, 1.15f));
        }

        public static void Boom()
        {
            LoadExtra();
            ModAudio.Play(boom, 1f, 1f);
            // A second, quieter copy at 0.6 pitch thickens the blast. RadBlast then adds a third
            // layer, and it also forces LoadExtra2 to build its group if it hasn't already.
            ModAudio.Play(boom, 0.7f, 0.6f);
            RadBlast();
        }

        public static void Tinnitus()
        {
            LoadExtra();
            ModAudio.Play(tinnitus, 0.6f, 1f);
        }

        public static void Whoosh()
        {
            LoadExtra();
            ModAudio.Play(whoosh, 0.8f, VisualRandom.Range(0.9f, 1.1f));
        }

        public static void Alarm(float heat)
        {
            LoadExtra();
            // The gate is 90% of the alarm clip's length, capped at 1.4 s. The generated 0.12 s
            // beep gives a 0.108 s gate, so beeps nearly butt together. A long wav is held to at
            // most one beep per 1.4 s. If alarm is null, the gate is 50 ms.
            if (Time.unscaledTime - lastAlarm < Mathf.Min(1.4f, alarm != null ? alarm.length * 0.9f : 0.05f)) { return; }
            lastAlarm = Time.unscaledTime;
            // Higher heat raises the pitch. heat 1 gives 1.25.
            ModAudio.Play(alarm, 0.45f, 1f + heat * 0.25f);
        }

        public static void Creak()
        {
            LoadExtra();
            if (Time.unscaledTime - lastCreak < 0.25f) { return; }
            lastCreak = Time.unscaledTime;
            ModAudio.Play(creak, 0.7f, VisualRandom.Range(0.8f, 1.2f));
        }

        public static void Sizzle()
        {
            LoadExtra();
            if (Time.unscaledTime - lastSizzle < 0.1f) { return; }
            lastSizzle = Time.unscaledTime;
            ModAudio.Play(sizzle, 0.7f, VisualRandom.Range(0.9f, 1.1f));
        }

        public static void Gurgle(float volume)
        {
            LoadExtra();
            if (Time.unscaledTime - lastGurgle < 0.2f) { return; }
            lastGurgle = Time.unscaledTime;
            ModAudio.Play(gurgle, volume, VisualRandom.Range(0.8f, 1.2f));
        }

        /// <summary>
        /// 2.8 s = 123480 samples. The two halves use separate filters, so the inhale's filter
        /// state doesn't leak into the exhale.
        /// </summary>
        private static AudioClip MakeBreath(int seed)
        {
            // 1.4 s bubbling inhale, then a 1.4 s low rattling exhale
            System.Random r = new System.Random(seed);
            int n = (int)(44100f * 2.8f);
            float[] s = new float[n];
            Filt low = new Filt(), exhale = new Filt();
            float phase = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / 44100f;
                float raw = (float)r.NextDouble() * 2f - 1f;
                float y;
                if (t < 1.4f)
                {
                    float k = t / 1.4f;
                    // Half-sine swell over the inhale, weighted toward its end: 0.6 at the start
                    // of the curve, rising to 1.0.
                    float env = Mathf.Sin(k * Mathf.PI) * (0.6f + 0.4f * k);
                    // Noise minus its low-pass gives a high-passed hiss. The cutoff coefficient
                    // rises from 0.25 to 0.5, so the hiss thins as the inhale goes on.
                    float noisy = raw - low.Low(raw, 0.25f + 0.25f * k);
                    // Gates the hiss 38 times per second, full for 30% of each cycle and at 0.35
                    // otherwise, which makes it bubble.
                    float bub = Mathf.Repeat(t * 38f, 1f) < 0.3f ? 1f : 0.35f;
                    y = noisy * env * bub * 0.9f;
                }
                else
                {
                    float k = (t - 1.4f) / 1.4f;
                    float env = Mathf.Sin(k * Mathf.PI) * (1f - 0.3f * k);
                    // A 62 Hz drone wobbling ±10 Hz at about 1.4 Hz gives the low rattle under the
                    // exhale.
                    phase += 2f * Mathf.PI * (62f + 10f * Mathf.Sin(t * 9f)) / 44100f;
                    float air = exhale.Low(raw, 0.06f);
                    // About 0.08% of samples, roughly 35 per second, get an added spike of 1.5 for
                    // crackle.
                    float crackle = r.NextDouble() < 0.0008 ? 1.5f : 0f;
                    y = (air * 2.2f + Mathf.Sin(phase) * 0.35f * (0.5f + 0.5f * Mathf.Sin(phase * 0.13f)) + crackle) * env;
                }
                // Clamped because the summed layers plus crackle spikes can exceed full scale.
                s[i] = Mathf.Clamp(y, -1f, 1f);
            }
            return ModAudio.FromSamples("Cancer_Breath", s);
        }

        private static AudioClip MakeSquelch(int seed)
        {
            System.Random r = new System.Random(seed);
            // 0.45 s = 19845 samples.
            int n = 44100 * 45 / 100;
            float[] s = new float[n];
            Filt low = new Filt();
            float phase = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / 44100f;
                float raw = (float)r.NextDouble() * 2f - 1f;
                float wet = low.Low(raw, 0.12f);
                // Pitch falls 260 Hz per second from 180 Hz, down to 63 Hz at the clip's end. Max
                // keeps it from dropping below 40 Hz.
                phase += 2f * Mathf.PI * Mathf.Max(40f, 180f - 260f * t) / 44100f;
                // Muffled noise (low-pass k 0.12) decays slower than the falling tone.
                // Clamp01(t×300) is a 3.3 ms fade-in.
                s[i] = (wet * 2.5f * Mathf.Exp(-t * 9f) + Mathf.Sin(phase) * 0.6f * Mathf.Exp(-t * 14f)) * Mathf.Clamp01(t * 300f);
            }
            return ModAudio.FromSamples("Cancer_Squelch", s);
        }

        private static AudioClip MakeBoom(int seed)
        {
            // supernova: 77 -> 22 hz boom with low rumble and noise fizz
            System.Random r = new System.Random(seed);
            // 3 s = 132300 samples.
            int n = 44100 * 3;
            float[] s = new float[n];
            Filt low = new Filt(), hi = new Filt();
            float ph1 = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / 44100f;
                float raw = (float)r.NextDouble() * 2f - 1f;
                // Heavy low-pass (k 0.05) turns the noise into the rumble. The second filter is
                // subtracted to leave the high-frequency fizz.
                float wet = low.Low(raw, 0.05f);
                float fizz = raw - hi.Low(raw, 0.3f);
                ph1 += 2f * Mathf.PI * (55f * Mathf.Exp(-t * 1.2f) + 22f) / 44100f;
                float y = wet * 5f * Mathf.Exp(-t * 1.6f)
                    + Mathf.Sin(ph1) * 0.9f * Mathf.Exp(-t * 1.1f)
                    + fizz * 0.25f * Mathf.Exp(-t * 4f) * (r.NextDouble() < 0.02 ? 3f : 1f);
                // 5 ms fade-in, then clamping, since the rumble's ×5 gain can exceed full scale.
                s[i] = Mathf.Clamp(y * Mathf.Clamp01(t * 200f), -1f, 1f);
            }
            return ModAudio.FromSamples("Cancer_Boom", s);
        }

        private static AudioClip MakeTinnitus()
        {
            int n = 44100 * 3;
            float[] s = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = i / 44100f;
                float ph = 2f * Mathf.PI * t;
                // Two tones 7 Hz apart beat against each other 7 times per second. They fade in
                // over 20 ms and decay slowly, about 60% lower by 1 s.
                s[i] = (Mathf.Sin(ph * 4200f) * 0.5f + Mathf.Sin(ph * 4207f) * 0.3f) * Mathf.Exp(-t * 0.9f) * Mathf.Clamp01(t * 50f);
            }
            return ModAudio.FromSamples("Cancer_Tinnitus", s);
        }

        private static AudioClip MakeWhoosh(int seed)
        {
            System.Random r = new System.Random(seed);
            int n = (int)(44100f * 0.7f);
            float[] s = new float[n];
            Filt air = new Filt();
            float phase = 0f;
            for (int i = 0; i < n; i++)
            {
                // t is normalised to 0 to 1 over the 0.7 s clip, so the shaping below is expressed
                // in clip fractions.
                float t = i / 44100f / 0.7f;
                float raw = (float)r.NextDouble() * 2f - 1f;
                // High-passed noise whose cutoff coefficient rises from 0.05 to 0.45, so the rush
                // thins as it builds.
                float wet = raw - air.Low(raw, 0.05f + 0.4f * t);
                phase += 2f * Mathf.PI * (900f - 700f * t) / 44100f;
                // Grows as t^2.2 toward the end, then drops linearly to 0 over the last 5%, so the
                // clip ends silent.
                float env = Mathf.Pow(t, 2.2f) * (t > 0.95f ? (1f - t) / 0.05f : 1f);
                s[i] = (wet * 0.8f + Mathf.Sin(phase) * 0.3f) * env;
            }
            return ModAudio.FromSamples("Cancer_Whoosh", s);
        }

        private static AudioClip MakeAlarm()
        {
            // 0.12 s = 5292 samples.
            int n = 44100 * 12 / 100;
            float[] s = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = i / 44100f;
                // Sign of a sine gives an 880 Hz square wave.
                float sq = Mathf.Sign(Mathf.Sin(2f * Mathf.PI * 880f * t));
                // 2.5 ms fade-in and a 5 ms fade-out at the end, so the hard square edges don't
                // click at either boundary.
                s[i] = sq * 0.35f * Mathf.Clamp01(t * 400f) * Mathf.Clamp01((0.12f - t) * 200f);
            }
            return ModAudio.FromSamples("Cancer_Alarm", s);
        }

        private static AudioClip MakeSiren()
        {
            // 1.3 s rising and falling wail
            int n = (int)(44100f * 1.3f);
            float[] s = new float[n];
            float phase = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / 44100f;
                float k = t / 1.3f;
                // Pitch arcs from 380 Hz up to 800 Hz, at k^0.7 = 0.5 (k≈0.37, about 0.48 s), and
                // back to 380 Hz at the end. A 7 Hz vibrato of ±8 Hz rides on top.
                float f = 380f + 420f * Mathf.Sin(Mathf.PI * Mathf.Pow(k, 0.7f)) + 8f * Mathf.Sin(2f * Mathf.PI * 7f * t);
                phase += 2f * Mathf.PI * f / 44100f;
                float y = Mathf.Sin(phase) * 0.6f + Mathf.Sin(phase * 2f) * 0.25f + Mathf.Sin(phase * 3f) * 0.15f;
                // 33 ms fade-in and a 1/6 s fade-out.
                s[i] = y * 0.55f * Mathf.Clamp01(t * 30f) * Mathf.Clamp01((1.3f - t) * 6f);
            }
            return ModAudio.FromSamples("Cancer_Siren", s);
        }

        private static AudioClip MakeSuck(int seed, float len)
        {
            // rising inward suck
            System.Random r = new System.Random(seed);
            // Lengths below 0.3 s are raised to 0.3 s.
            len = Mathf.Max(0.3f, len);
            int n = (int)(44100f * len);
            float[] s = new float[n];
            Filt air = new Filt();
            float phase = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / 44100f / len;
                float raw = (float)r.NextDouble() * 2f - 1f;
                // The low-pass coefficient rises from 0.01 to 0.51 with t², so the noise opens
                // from a dull rumble to a bright hiss.
                float wet = air.Low(raw, 0.01f + 0.5f * t * t);
                // Pitch climbs from 70 Hz to 1370 Hz along t³, so most of the rise is packed into
                // the final third.
                phase += 2f * Mathf.PI * (70f + 1300f * t * t * t) / 44100f;
                // Loudness grows as t^1.3, then fades linearly to zero over the last 3%.
                float env = Mathf.Pow(t, 1.3f) * (t > 0.97f ? (1f - t) / 0.03f : 1f);
                s[i] = Mathf.Clamp((wet * 3f + Mathf.Sin(phase) * 0.45f) * env, -1f, 1f);
            }
            return ModAudio.FromSamples("Cancer_Suck", s);
        }

        private static AudioClip MakeSwell(int seed, float len)
        {
            // rising sub rumble with pulsing bursts that speed up towards the end
            System.Random r = new System.Random(seed);
            // Lengths below 1 s are raised to 1 s.
            len = Mathf.Max(1f, len);
            int n = (int)(44100f * len);
            float[] s = new float[n];
            Filt air = new Filt(), hi = new Filt();
            float ph1 = 0f, burst = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / 44100f;
                float k = t / len;
                float raw = (float)r.NextDouble() * 2f - 1f;
                float sub = air.Low(raw, 0.015f + 0.05f * k);
                float fizz = raw - hi.Low(raw, 0.2f);
                ph1 += 2f * Mathf.PI * (30f + 90f * k * k) / 44100f;
                // Burst rate grows from 0.8 Hz to 5.3 Hz with k², so the pulses quicken toward the
                // end.
                burst += 2f * Mathf.PI * (0.8f + 4.5f * k * k) / 44100f;
                // Raising the positive half of the sine to the 6th power makes short, peaked
                // bursts on a floor of 0.55.
                float rush = 0.55f + 0.45f * Mathf.Pow(Mathf.Max(0f, Mathf.Sin(burst)), 6f);
                // Loudness rises from 0.25 to 1 over the clip after a 0.5 s fade-in, and fades to
                // zero over the last 1.5%.
                float env = (0.25f + 0.75f * k) * Mathf.Clamp01(t * 2f) * (k > 0.985f ? (1f - k) / 0.015f : 1f);
                float y = (sub * 6f + Mathf.Sin(ph1) * 0.55f + Mathf.Sin(ph1 * 1.5f) * 0.2f * k) * rush
                    + fizz * 0.05f * k * k;
                s[i] = Mathf.Clamp(y * env, -1f, 1f);
            }
            return ModAudio.FromSamples("Cancer_Swell", s);
        }

        private static AudioClip MakeThruster(int seed)
        {
            // low filtered roar with gusts; the tail is crossfaded into the head
            // so the loop has no seam
            System.Random r = new System.Random(seed);
            // 1.2 s = 52920 samples before the loop trim.
            int n = 44100 * 12 / 10;
            float[] s = new float[n];
            Filt sub = new Filt(), air = new Filt();
            for (int i = 0; i < n; i++)
            {
                float t = i / 44100f;
                float raw = (float)r.NextDouble() * 2f - 1f;
                float deep = sub.Low(raw, 0.06f);
                float turb = raw - air.Low(raw, 0.5f);
                // A 25 Hz amplitude wobble between 0.5 and 1.0.
                float gust = 0.75f + 0.25f * Mathf.Sin(2f * Mathf.PI * 25f * t);
                s[i] = Mathf.Clamp((deep * 3.2f * gust + turb * 0.12f * (r.NextDouble() < 0.05 ? 2.5f : 1f)) * 0.8f, -1f, 1f);
            }
            // 2205 samples = 50 ms of crossfade.
            int fade = 2205;
            for (int i = 0; i < fade; i++)
            {
                float w = i / (float)fade;
                // The first 50 ms blends from the tail (w=0) to the head (w=1). At i=0 the sample
                // equals s[n-fade]. After the trim, the last kept sample s[n-fade-1] is followed
                // on loop by that same continuation, so the waveform is continuous.
                s[i] = s[i] * w + s[n - fade + i] * (1f - w);
            }
            // Drops the tail that was mixed into the head. The loop is 50715 samples long.
            System.Array.Resize(ref s, n - fade);
            return ModAudio.FromSamples("Cancer_Thruster", s);
        }

        private static AudioClip MakeCreak(int seed)
        {
            System.Random r = new System.Random(seed);
            int n = 44100 * 7 / 10;
            float[] s = new float[n];
            Filt air = new Filt();
            float phase = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / 44100f;
                // Pitch wanders between 70 and 135 Hz with a slow sine plus per-sample jitter,
                // which makes the creak irregular.
                float f = 70f + 40f * Mathf.Sin(t * 13f) + 25f * (float)r.NextDouble();
                // Phase here counts cycles, not radians. Repeat then wraps it into a sawtooth
                // tooth from -1 to 1.
                phase += f / 44100f;
                float tooth = (Mathf.Repeat(phase, 1f) * 2f - 1f);
                float raw = (float)r.NextDouble() * 2f - 1f;
                float wet = air.Low(raw, 0.1f);
                // The saw is modulated at about 9.5 Hz and mixed with muffled noise. The result is
                // shaped by one half-sine over the 0.7 s clip.
                s[i] = (tooth * 0.45f * (0.5f + 0.5f * Mathf.Sin(t * 60f)) + wet * 1.2f) * Mathf.Sin(Mathf.PI * t / 0.7f);
            }
            return ModAudio.FromSamples("Cancer_Creak", s);
        }

        private static AudioClip MakeSizzle(int seed)
        {
            System.Random r = new System.Random(seed);
            int n = (int)(44100f * 0.9f);
            float[] s = new float[n];
            Filt high = new Filt();
            for (int i = 0; i < n; i++)
            {
                float t = i / 44100f;
                float raw = (float)r.NextDouble() * 2f - 1f;
                float hs = raw - high.Low(raw, 0.5f);
                // Each sample has a 0.3% chance of a pop, about 132 pops per second on average.
                float pop = r.NextDouble() < 0.003 ? 1f : 0f;
                // Decays at e^(-3t) after a 5 ms fade-in.
                s[i] = (hs * 0.7f + pop) * Mathf.Exp(-t * 3f) * Mathf.Clamp01(t * 200f);
            }
            return ModAudio.FromSamples("Cancer_Sizzle", s);
        }

        private static AudioClip MakeGurgle(int seed)
        {
            System.Random r = new System.Random(seed);
            int n = (int)(44100f * 0.6f);
            float[] s = new float[n];
            float phase = 0f, f = 200f;
            for (int i = 0; i < n; i++)
            {
                float t = i / 44100f;
                // Picks a new base pitch between 150 and 500 Hz every 2000 samples (about 45 ms).
                if (i % 2000 == 0) { f = 150f + 350f * (float)r.NextDouble(); }
                // Within each 1/22 s cycle, pitch sweeps from 1× to 3× the base, giving one rising
                // blip per bubble.
                phase += 2f * Mathf.PI * f * (1f + 2f * Mathf.Repeat(t * 22f, 1f)) / 44100f;
                // Each blip is shaped by a half-sine over its own cycle, and the whole clip by a
                // half-sine over 0.6 s.
                s[i] = Mathf.Sin(phase) * 0.5f * Mathf.Sin(Mathf.PI * Mathf.Repeat(t * 22f, 1f)) * Mathf.Sin(Mathf.PI * t / 0.6f);
            }
            return ModAudio.FromSamples("Cancer_Gurgle", s);
        }

        private static AudioClip MakeHum(int seed)
        {
            System.Random r = new System.Random(seed);
            // Exactly 1 s. The 110, 220 and 331 Hz partials and the 6 and 7 Hz modulations all
            // complete whole cycles in that time, so the tonal part lines up when the clip loops.
            int n = 44100;
            float[] s = new float[n];
            float lp = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / 44100f;
                float ph = 2f * Mathf.PI * t;
                float tone = Mathf.Sin(ph * 110f) * 0.5f + Mathf.Sin(ph * 220f) * 0.25f
                    + Mathf.Sin(ph * 331f) * 0.12f * (0.5f + 0.5f * Mathf.Sin(ph * 7f));
                float raw = (float)r.NextDouble() * 2f - 1f;
                // A slow low-pass of noise (k 0.08) adds a soft rumble under the tone.
                lp = lp + (raw - lp) * 0.08f;
                s[i] = (tone * (0.75f + 0.25f * Mathf.Sin(ph * 6f)) + lp * 0.35f) * 0.8f;
            }
            return ModAudio.FromSamples("Cancer_Hum", s);
        }

        private static AudioClip MakeRise(int seed, float length)
        {
            // rising tone with a quickening tremble, louder towards the end
            int n = (int)(44100f * length);
            float[] s = new float[n];
            float phase = 0f, tremble = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / 44100f;
                float k = t / length;
                // Pitch rises from 90 Hz to 790 Hz along k², with a fifth (×1.5) layered on top.
                float f = 90f + 700f * k * k;
                phase += 2f * Mathf.PI * f / 44100f;
                // The tremble rate speeds from 4 Hz to 30 Hz across the clip.
                tremble += 2f * Mathf.PI * (4f + 26f * k) / 44100f;
                s[i] = (Mathf.Sin(phase) + 0.4f * Mathf.Sin(phase * 1.5f))
                    * (0.55f + 0.45f * Mathf.Sin(tremble))
                    * Mathf.Clamp01(t * 20f)
                    * (0.4f + 0.6f * k);
            }
            return ModAudio.FromSamples("Cancer_Charge", s);
        }

        private static AudioClip MakeBubble(int seed)
        {
            // 0.18 s = 7938 samples.
            int n = (int)(44100f * 0.18f);
            float[] s = new float[n];
            float phase = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / 44100f;
                // Pitch sweeps linearly from 180 Hz to 1080 Hz under a single half-sine envelope,
                // so it rises and fades out like a popping bubble.
                float f = 180f + 900f * (t / 0.18f);
                phase += 2f * Mathf.PI * f / 44100f;
                s[i] = Mathf.Sin(phase) * Mathf.Sin(Mathf.PI * t / 0.18f);
            }
            return ModAudio.FromSamples("Cancer_Bubble", s);
        }

        /// <summary>
        /// Callback for Synth. It receives time in seconds, progress k from 0 to 1, and one uniform
        /// noise sample in -1 to 1.
        /// </summary>
        private delegate float Wave(float t, float k, float noise);

        /// <summary>
        /// Generic clip builder used by LoadExtra2. Samples are produced strictly in order, which
        /// matters because the lambdas carry Osc and Filt state from one sample to the next. Every
        /// output is clamped to ±1.
        /// </summary>
        private static AudioClip Synth(string name, float len, int seed, Wave f)
        {
            System.Random r = new System.Random(seed);
            int n = (int)(44100f * len);
            float[] s = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = i / 44100f;
                // k = t/len starts at 0 and stays just under 1. The noise comes from a seeded
                // Random, so each clip is reproducible.
                s[i] = Mathf.Clamp(f(t, t / len, (float)r.NextDouble() * 2f - 1f), -1f, 1f);
            }
            return ModAudio.FromSamples(name, s);
        }

        /// <summary>
        /// Attack ramp over attack seconds, and release over the last 30% of len. For len 1.2 and
        /// attack 0.05, at t=1.0 the release factor is 0.2/0.36 ≈ 0.56.
        /// </summary>
        private static float Env(float t, float attack, float len)
        {
            return Mathf.Clamp01(t / attack) * Mathf.Clamp01((len - t) / Mathf.Max(0.001f, len * 0.3f));
        }

        /// <summary>
        /// One-pole low-pass filter with its own state. k=1 passes the input unchanged, and smaller
        /// k smooths more. Subtracting Low(x) from x gives a high-pass. Each clip needs its own
        /// instance, or its state would carry over between signals.
        /// </summary>
        private sealed class Filt
        {
            private float lp;
            public float Low(float x, float k) { return lp += (x - lp) * k; }
        }

        private sealed class Osc
        {
            private float ph;
            /// <summary>
            /// Sin accumulates phase in radians, while Saw accumulates it in cycles and wraps it
            /// with Floor. One Osc should drive only one waveform type, since both share ph.
            /// </summary>
            public float Sin(float freq) { ph += 2f * Mathf.PI * freq / 44100f; return Mathf.Sin(ph); }
            public float Saw(float freq) { ph += freq / 44100f; return (ph - Mathf.Floor(ph)) * 2f - 1f; }
        }

        /// <summary>
        /// Guard for the third group, set before building so it runs at most once.
        /// </summary>
        private static bool extra2Loaded;
        private static AudioClip zap, crackle, hiccup, sneeze, cough, thump, scream, snore,
            boing, gulp, spit, shing, whirr, crackEgg, squeak, step, flap, teleport,
            ghost, retch, inflate, pfft, quake;
        /// <summary>
        /// deathCough, tentScreech, tentSlime and suction have no synthesised version and stay null
        /// without their wav files. stretch borrows inflate's clip when its own wav is missing.
        /// </summary>
        private static AudioClip stretch, suction, powerUp, deathCough, tentScreech, tentSlime;

        private static void LoadExtra2()
        {
            if (extra2Loaded) { return; }
            extra2Loaded = true;
            Osc o1 = new Osc();
            // Sign of a wobbling 110 Hz sine gives a buzzy square wave, and noise is boosted while
            // sin(400t) is above 0.7.
            zap = Synth("Cancer_Zap", 0.35f, 41, (t, k, noise) =>
            {
                float bolt = Mathf.Sign(o1.Sin(110f + 40f * Mathf.Sin(t * 90f)));
                float arc = noise * (Mathf.Sin(t * 400f) > 0.7f ? 1f : 0.2f);
                return (bolt * 0.35f + arc * 0.5f) * Mathf.Exp(-t * 7f);
            });

            Osc o2 = new Osc();
            crackle = Synth("Cancer_Crackle", 1.0f, 42, (t, k, noise) =>
            {
                float hum = o2.Saw(60f) * 0.18f;
                // Uniform noise exceeds 0.985 in magnitude on about 1.5% of samples. Those become
                // loud sparks, and the rest stays a faint hiss over a 60 Hz saw.
                float spark = Mathf.Abs(noise) > 0.985f ? noise * 2.5f : noise * 0.06f;
                return (hum + spark) * (0.85f + 0.15f * Mathf.Sin(t * 2f * Mathf.PI));
            });

            Osc o3 = new Osc();
            hiccup = Synth("Cancer_Hiccup", 0.2f, 43, (t, k, noise) =>
            {
                // Pitch rises from 360 to 620 Hz by k=0.625 and then holds. A noise burst marks
                // the first 15%.
                float f = 360f + 260f * Mathf.Sin(Mathf.Min(1f, k * 1.6f) * Mathf.PI * 0.5f);
                return (o3.Sin(f) * 0.6f + Mathf.Sin(2f * Mathf.PI * f * 2f * t) * 0.25f
                    + noise * (k < 0.15f ? 0.5f : 0.05f)) * Mathf.Clamp01(t * 200f) * Mathf.Exp(-k * 3f);
            });

            Osc o4 = new Osc();
            Filt f4 = new Filt();
            sneeze = Synth("Cancer_Sneeze", 1.3f, 44, (t, k, noise) =>
            {
                if (t < 0.85f)
                {
                    // Two inhales: 0 to 0.35 s and 0.4 to 0.85 s, with 50 ms of silence between
                    // them. Then a noise burst from 0.85 s. phase runs 0 to 1 within each inhale.
                    float phase = t < 0.35f ? t / 0.35f : (t - 0.4f) / 0.45f;
                    if (t >= 0.35f && t < 0.4f) { return 0f; }
                    float air = f4.Low(noise, 0.15f) * 1.6f;
                    float tone = o4.Sin(220f + 120f * phase + (t > 0.4f ? 60f : 0f)) * 0.3f;
                    return (air + tone) * Mathf.Sin(Mathf.Clamp01(phase) * Mathf.PI) * 0.8f;
                }
                float tf = t - 0.85f;
                // The burst's noise decays at e^(-6t) and its falling tone faster at e^(-9t),
                // after a 3.3 ms fade-in.
                return (noise * 0.9f * Mathf.Exp(-tf * 6f) + o4.Sin(180f - tf * 120f) * 0.4f * Mathf.Exp(-tf * 9f))
                    * Mathf.Clamp01(tf * 300f);
            });

            Filt f5 = new Filt();
            Osc o5 = new Osc();
            cough = Synth("Cancer_Cough", 0.3f, 45, (t, k, noise) =>
            {
                // Muffled noise burst with a tone falling from 150 to 90 Hz, decaying at e^(-12t).
                return (f5.Low(noise, 0.25f) * 2.2f + o5.Sin(150f - 60f * k) * 0.4f)
                    * Mathf.Clamp01(t * 150f) * Mathf.Exp(-t * 12f);
            });

            Osc o6 = new Osc();
            thump = Synth("Cancer_Heartbeat", 0.6f, 46, (t, k, noise) =>
            {
                // The "lub" is a 55 Hz thud that starts 30 Hz higher. The "dub" is a 70 Hz thud
                // that begins at 0.2 s.
                float lub = Mathf.Exp(-t * 18f) * o6.Sin(55f + 30f * Mathf.Exp(-t * 20f));
                float dub = t > 0.2f ? Mathf.Exp(-(t - 0.2f) * 20f) * Mathf.Sin(2f * Mathf.PI * 70f * (t - 0.2f)) * 0.7f : 0f;
                return (lub + dub) * 1.1f;
            });

            Osc o7 = new Osc();
            Filt f7 = new Filt();
            scream = Synth("Cancer_Scream", 1.2f, 47, (t, k, noise) =>
            {
                float f = 520f + 380f * Mathf.Sin(k * Mathf.PI * 0.7f) + 25f * Mathf.Sin(t * 38f);
                // A clipped saw sweeping around 520 to 900 Hz with an 6 Hz wobble, limited to ±0.8
                // before the envelope.
                return Mathf.Clamp((o7.Saw(f) * 0.6f + f7.Low(noise, 0.4f) * 0.5f) * 2.2f, -0.8f, 0.8f) * Env(t, 0.05f, 1.2f);
            });

            Filt f8 = new Filt();
            Osc o8 = new Osc();
            snore = Synth("Cancer_Snore", 2.4f, 48, (t, k, noise) =>
            {
                if (t < 1.3f)
                {
                    // The first 1.3 s is muffled noise gated at 32 Hz, a snoring rattle. The
                    // remaining 1.1 s is a whistle falling from 900 to 700 Hz. Both segments share
                    // filter f8.
                    float ins = 0.5f + 0.5f * Mathf.Sin(2f * Mathf.PI * 32f * t);
                    return f8.Low(noise, 0.08f) * 3f * ins * Mathf.Sin(t / 1.3f * Mathf.PI) * 0.8f;
                }
                float o = (t - 1.3f) / 1.1f;
                return (f8.Low(noise, 0.3f) * 0.5f + o8.Sin(900f - 200f * o) * 0.12f) * Mathf.Sin(o * Mathf.PI);
            });

            Osc o9 = new Osc();
            boing = Synth("Cancer_Boing", 0.55f, 49, (t, k, noise) =>
            {
                // A bouncing pitch that decays at e^(-5t) and drifts up 120 Hz over the clip.
                float f = 180f + 140f * Mathf.Sin(t * 45f) * Mathf.Exp(-t * 5f) + 120f * k;
                return o9.Sin(f) * Mathf.Exp(-t * 5f) * Mathf.Clamp01(t * 200f);
            });

            Osc o10 = new Osc();
            gulp = Synth("Cancer_Gulp", 0.35f, 50, (t, k, noise) =>
            {
                // Pitch drops from 410 Hz toward 90 Hz, with a 20 ms noise click at the start.
                float f = 320f * Mathf.Exp(-t * 6f) + 90f;
                return (o10.Sin(f) * 0.8f + (t < 0.02f ? noise : 0f)) * Mathf.Exp(-t * 7f) * Mathf.Clamp01(t * 150f);
            });

            Filt f11 = new Filt();
            spit = Synth("Cancer_Spit", 0.3f, 51, (t, k, noise) =>
            {
                // A 15 ms full-scale click, then decaying high-passed noise.
                return ((t < 0.015f ? 1f : 0f) + (noise - f11.Low(noise, 0.3f)) * 0.9f * Mathf.Exp(-t * 10f)) * Mathf.Clamp01(t * 400f);
            });

            shing = Synth("Cancer_Shing", 0.7f, 52, (t, k, noise) =>
            {
                // Three fixed partials (1850, 2730 and 4110 Hz) ring out with a 25 ms noise strike
                // on top.
                float ring = (Mathf.Sin(2f * Mathf.PI * 1850f * t) * 0.4f + Mathf.Sin(2f * Mathf.PI * 2730f * t) * 0.25f
                    + Mathf.Sin(2f * Mathf.PI * 4110f * t) * 0.15f) * Mathf.Exp(-t * 5f);
                return (ring + noise * Mathf.Exp(-t * 40f) * 0.6f) * Mathf.Clamp01(t * 300f);
            });

            Osc o13 = new Osc();
            Filt f13 = new Filt();
            whirr = Synth("Cancer_Whirr", 1.0f, 53, (t, k, noise) =>
            {
                return o13.Saw(95f + 6f * Mathf.Sin(t * 2f * Mathf.PI * 4f)) * 0.35f + f13.Low(noise, 0.2f) * 0.6f;
            });

            crackEgg = Synth("Cancer_CrackEgg", 0.35f, 54, (t, k, noise) =>
            {
                // Cracks occur only in the windows 0 to 0.05 s and 0.12 to 0.18 s, where the 10%
                // of samples with magnitude above 0.9 are boosted.
                return (Mathf.Abs(noise) > 0.9f && (t < 0.05f || (t > 0.12f && t < 0.18f)) ? noise * 1.5f : noise * 0.1f) * Mathf.Exp(-t * 6f);
            });

            Osc o15 = new Osc();
            squeak = Synth("Cancer_Squeak", 0.16f, 55, (t, k, noise) =>
            {
                float f = 1300f + 900f * Mathf.Sin(k * Mathf.PI);
                return o15.Sin(f) * Mathf.Sin(k * Mathf.PI) * 0.6f;
            });

            Filt f16 = new Filt();
            step = Synth("Cancer_Step", 0.14f, 56, (t, k, noise) =>
            {
                return (f16.Low(noise, 0.12f) * 2.5f + Mathf.Sin(2f * Mathf.PI * 80f * t) * 0.5f) * Mathf.Exp(-t * 30f) * Mathf.Clamp01(t * 300f);
            });

            Filt f17 = new Filt();
            flap = Synth("Cancer_Flap", 0.22f, 57, (t, k, noise) =>
            {
                return (noise - f17.Low(noise, 0.05f)) * Mathf.Sin(k * Mathf.PI) * 0.8f;
            });

            Osc o18 = new Osc();
            teleport = Synth("Cancer_Teleport", 0.7f, 58, (t, k, noise) =>
            {
                // Pitch rises from 300 to 1900 Hz along k², with a 13 Hz warble, under a half-sine
                // envelope.
                float f = 300f + 1600f * k * k;
                float warble = Mathf.Sin(2f * Mathf.PI * 13f * t);
                return o18.Sin(f) * 0.4f * (0.6f + 0.4f * warble) * Mathf.Sin(k * Mathf.PI);
            });

            Osc o19 = new Osc();
            Filt f19 = new Filt();
            ghost = Synth("Cancer_Ghost", 1.1f, 59, (t, k, noise) =>
            {
                float f = 260f + 60f * Mathf.Sin(t * 9f) - 40f * k;
                return (o19.Sin(f) * 0.35f + f19.Low(noise, 0.06f) * 0.8f) * Mathf.Sin(k * Mathf.PI);
            });

            Osc o20 = new Osc();
            Filt f20 = new Filt();
            retch = Synth("Cancer_Retch", 0.8f, 60, (t, k, noise) =>
            {
                float f = 110f + 40f * Mathf.Sin(t * 30f);
                float tone = o20.Saw(f) * 0.4f * (t < 0.45f ? 1f : 0.3f);
                // The tone dominates before 0.45 s and the gagging noise after it. Each drops to
                // 0.3 where the other leads.
                float gag = f20.Low(noise, 0.1f) * 2f * (t > 0.45f ? 1f : 0.3f);
                return (tone + gag) * Env(t, 0.03f, 0.8f);
            });

            Osc o21 = new Osc();
            inflate = Synth("Cancer_Inflate", 1.2f, 61, (t, k, noise) =>
            {
                float f = 200f + 500f * k;
                return (o21.Saw(f) * 0.25f * (0.6f + 0.4f * Mathf.Sin(t * 60f)) + noise * 0.05f) * Env(t, 0.1f, 1.2f);
            });

            Osc o22 = new Osc();
            Filt f22 = new Filt();
            pfft = Synth("Cancer_Pfft", 0.7f, 62, (t, k, noise) =>
            {
                float f = 140f - 80f * k;
                return (o22.Saw(f) * 0.35f + f22.Low(noise, 0.5f) * 0.6f) * (1f - k) * Mathf.Clamp01(t * 200f);
            });

            Filt f23 = new Filt();
            quake = Synth("Cancer_Quake", 2.6f, 63, (t, k, noise) =>
            {
                // A very heavy low-pass (k 0.01) leaves only deep rumble, so it needs ×9 gain,
                // with a slow sine wobble.
                return f23.Low(noise, 0.01f) * 9f * (0.6f + 0.4f * Mathf.Sin(t * 23f)) * Env(t, 0.15f, 2.6f);
            });

            Osc o24 = new Osc(), o25 = new Osc();
            powerUp = Synth("Cancer_PowerUp", 0.75f, 64, (t, k, noise) =>
            {
                // Pitch climbs two octaves, 260 to 1040 Hz, reaching the top at k≈0.59 (about 0.44
                // s), with a fifth above it.
                float f = 260f * Mathf.Pow(4f, Mathf.Min(1f, k * 1.7f));
                float arp = o24.Sin(f) * 0.32f + o25.Sin(f * 1.5f) * 0.16f;
                float shimmer = 0.75f + 0.25f * Mathf.Sin(t * 2f * Mathf.PI * 22f);
                // The 3.5% of samples with noise magnitude above 0.965 become radiation-like
                // ticks.
                float rad = Mathf.Abs(noise) > 0.965f ? noise * 0.7f : 0f;
                return (arp * shimmer + rad) * Env(t, 0.015f, 0.75f);
            });

            powerUp = Or("kanser_guclenme.wav", powerUp);
            zap = Or("kanser_elektrik.wav", zap);
            crackle = Or("kanser_top_yildirim.wav", crackle);
            hiccup = Or("kanser_hickirik.wav", hiccup);
            sneeze = Or("kanser_hapsirik.wav", sneeze);
            cough = Or("kanser_oksuruk.wav", cough);
            thump = Or("kanser_kalp.wav", thump);
            scream = Or("kanser_ciglik.wav", scream);
            snore = Or("kanser_horlama.wav", snore);
            boing = Or("kanser_boing.wav", boing);
            gulp = Or("kanser_yutma.wav", gulp);
            spit = Or("kanser_tukurme.wav", spit);
            shing = Or("kanser_diken.wav", shing);
            whirr = Or("kanser_donme.wav", whirr);
            crackEgg = Or("kanser_yumurta.wav", crackEgg);
            squeak = Or("kanser_yaratik.wav", squeak);
            step = Or("kanser_adim.wav", step);
            flap = Or("kanser_kanat.wav", flap);
            teleport = Or("kanser_isinlanma.wav", teleport);
            ghost = Or("kanser_hayalet.wav", ghost);
            retch = Or("kanser_kusma.wav", retch);
            inflate = Or("kanser_sisme.wav", inflate);
            pfft = Or("kanser_hava_kacma.wav", pfft);
            quake = Or("kanser_deprem.wav", quake);
            deathCough = ModAudio.LoadWavIfExists("kanser_olum_oksuruk.wav");
            tentScreech = ModAudio.LoadWavIfExists("kanser_dokunac_ciglik.wav");
            tentSlime = ModAudio.LoadWavIfExists("kanser_dokunac_slime.wav");
            // When the stretch wav is absent, stretch becomes the same object as inflate. Grow,
            // Shrink and Inflate then share one lastPlayed entry and block each other.
            stretch = Or("kanser_buyume.wav", inflate);
            suction = ModAudio.LoadWavIfExists("kanser_cekme.wav");
        }

        public static void PowerUp(float boost)
        {
            LoadExtra2();
            // Pitch rises with boost from 0.85 and is capped at 1.6. boost 2 gives 1.15, and boost
            // 5 and above give 1.6.
            PlayLimited(powerUp, 0.55f, Mathf.Min(1.6f, 0.85f + 0.15f * boost), 0.10f);
        }

        /// <summary>Grow and Shrink share one clip at different pitches, both rate-limited.</summary>
        public static void Grow()
        {
            LoadExtra2();
            PlayLimited(stretch, 0.7f, VisualRandom.Range(0.97f, 1.08f), 0.40f);
        }

        public static void Shrink()
        {
            LoadExtra2();
            PlayLimited(stretch, 0.7f, VisualRandom.Range(0.72f, 0.8f), 0.40f);
        }

        /// <summary>False when the wav is not present.</summary>
        public static bool Inhale()
        {
            LoadExtra2();
            // Reports whether the sound exists, so the caller can respond when it is missing. A
            // call dropped by the 1 s gate still returns true.
            if (suction == null) { return false; }
            PlayLimited(suction, 0.9f, 1f, 1f);
            return true;
        }

        public static void DeathCough()
        {
            LoadExtra2();
            // 4 s gate. Missing wav means no sound, as PlayLimited ignores null clips.
            PlayLimited(deathCough, 0.8f, 1f, 4f);
        }

        public static void TentacleScreech()
        {
            LoadExtra2();
            PlayLimited(tentScreech, 0.45f, VisualRandom.Range(0.9f, 1.1f), 1f);
        }

        public static void TentacleSlime()
        {
            LoadExtra2();
            PlayLimited(tentSlime, 0.7f, VisualRandom.Range(0.92f, 1.08f), 1.2f);
        }

        public static void RadBlast()
        {
            LoadExtra2();
            // Uses the teleport clip pitched down, so RadBlast and Teleport share one gate entry.
            PlayLimited(teleport, 0.75f, VisualRandom.Range(0.72f, 0.85f), 0.15f);
        }

        /// <summary>
        /// Gates by clip, not by method. Any two callers that pass the same clip share the timer,
        /// and each uses its own gap. A play recorded by one caller can block the other.
        /// </summary>
        private static void PlayLimited(AudioClip clip, float volume, float pitch, float gap)
        {
            if (clip == null) { return; }
            float now = Time.unscaledTime;
            float last;
            // The timestamp updates only when the sound actually plays, so blocked calls don't
            // extend the wait.
            if (lastPlayed.TryGetValue(clip, out last) && now - last < gap) { return; }
            lastPlayed[clip] = now;
            ModAudio.Play(clip, volume, pitch);
        }

        /// <summary>
        /// Last play time per clip, in unscaled seconds. It gains one entry per clip and is never
        /// cleared.
        /// </summary>
        private static readonly Dictionary<AudioClip, float> lastPlayed = new Dictionary<AudioClip, float>();

        /// <summary>
        /// Lets callers build the third group ahead of the first play.
        /// </summary>
        public static void Warmup2() { LoadExtra2(); }

        public static void Zap(float volume)
        {
            LoadExtra2();
            // volume scales the base 0.5. The 60 ms gate keeps rapid zaps from stacking.
            PlayLimited(zap, 0.5f * volume, VisualRandom.Range(0.9f, 1.15f), 0.06f);
        }

        public static AudioSource StartCrackle()
        {
            LoadExtra2();
            // Both looping sources live up to 600 s. The caller is expected to stop them sooner.
            return Source(crackle, 0.35f, "BallLightning", true, 600f);
        }

        public static AudioSource StartWhirr()
        {
            LoadExtra2();
            return Source(whirr, 0.45f, "Whirr", true, 600f);
        }

        public static void Hiccup() { LoadExtra2(); PlayLimited(hiccup, 0.7f, VisualRandom.Range(0.9f, 1.1f), 0.1f); }
        public static void Sneeze() { LoadExtra2(); PlayLimited(sneeze, 0.8f, 1f, 0.5f); }
        public static void Cough() { LoadExtra2(); PlayLimited(cough, 0.75f, VisualRandom.Range(0.92f, 1.05f), 1.6f); }
        /// <summary>
        /// Heartbeat and HeartbeatSoft share the thump clip and its gate. A soft beat within 0.3 s
        /// of any beat is dropped, and a full beat within 0.15 s of one is dropped.
        /// </summary>
        public static void Heartbeat(float pitch) { LoadExtra2(); PlayLimited(thump, 0.9f, pitch, 0.15f); }
        public static void HeartbeatSoft(float pitch) { LoadExtra2(); PlayLimited(thump, 0.32f, pitch, 0.3f); }
        public static void Scream() { LoadExtra2(); PlayLimited(scream, 0.65f, 1f, 0.5f); }
        public static void Snore() { LoadExtra2(); PlayLimited(snore, 0.55f, 1f, 1f); }
        public static void Boing() { LoadExtra2(); PlayLimited(boing, 0.7f, VisualRandom.Range(0.9f, 1.1f), 0.08f); }
        public static void Gulp() { LoadExtra2(); PlayLimited(gulp, 0.85f, 1f, 0.1f); }
        public static void Spit() { LoadExtra2(); PlayLimited(spit, 0.85f, 1f, 0.1f); }
        public static void Shing() { LoadExtra2(); PlayLimited(shing, 0.45f, VisualRandom.Range(0.9f, 1.15f), 0.05f); }
        public static void CrackEgg() { LoadExtra2(); PlayLimited(crackEgg, 0.7f, VisualRandom.Range(0.9f, 1.1f), 0.05f); }
        public static void Squeak() { LoadExtra2(); PlayLimited(squeak, 0.35f, VisualRandom.Range(0.85f, 1.25f), 0.06f); }
        public static void Step() { LoadExtra2(); PlayLimited(step, 0.5f, VisualRandom.Range(0.85f, 1.15f), 0.05f); }
        public static void Flap() { LoadExtra2(); PlayLimited(flap, 0.5f, VisualRandom.Range(0.9f, 1.1f), 0.08f); }
        public static void Teleport() { LoadExtra2(); PlayLimited(teleport, 0.6f, 1f, 0.2f); }
        public static void Ghost() { LoadExtra2(); PlayLimited(ghost, 0.55f, 1f, 0.5f); }
        public static void Retch() { LoadExtra2(); PlayLimited(retch, 0.7f, 1f, 0.4f); }
        public static void Inflate() { LoadExtra2(); PlayLimited(inflate, 0.55f, 1f, 0.5f); }
        public static void Pfft() { LoadExtra2(); PlayLimited(pfft, 0.7f, 1f, 0.3f); }
        public static void Quake() { LoadExtra2(); PlayLimited(quake, 0.8f, 1f, 1f); }
    }
}
