/*
 * Drives radioactive reactor modules on the fixed-point simulation and draws their heat display in
 * Unity. ReactorModules keeps a static list of RadioactiveMark components. Each Tick advances
 * every free mark's Timer and pushes its body along its own up vector with a force that grows with
 * heat. Once Timer passes heat time plus overheat time, Tick blows the object up and destroys it.
 * ReactorLook is attached per object, reads the same mark through Heat and Timer every LateUpdate,
 * animates overlays and spawns debris. Marks leave the list when Tick finds them unusable, or all
 * at once through ResetAll.
 */
using System;
using System.Collections.Generic;
using BoplFixedMath;
using UnityEngine;
using MiraVia.Abilities.FreezeRay;

namespace MiraVia.Abilities.CancerBeam
{
    /// <summary>
    /// Radyoaktif nesnelerin ısınma/patlama zamanlaması: her sim adımında nesneyi kendi yukarı yönüne
    /// iter, ısınma süresi ile aşırı ısınma süresi dolunca patlatıp yok eder.
    /// </summary>
    internal static class ReactorModules
    {
        /// <summary>
        /// Counts meltdowns since load; ResetAll does not clear it.
        /// </summary>
        internal static int DebugMeltdowns;

        public static int Count => reactors.Count;

        /// <summary>
        /// Shared registry walked by Tick; entries are pruned inside Tick, so a destroyed mark
        /// stays listed until the next unstopped tick reaches it.
        /// </summary>
        private static readonly List<RadioactiveMark> reactors = new List<RadioactiveMark>();

        public static void Add(RadioactiveMark m)
        {
            // Null and duplicates are ignored, so repeated Add calls for one mark are harmless and
            // each mark is ticked at most once per step.
            if (m != null && !reactors.Contains(m)) reactors.Add(m);
        }

        /// <summary>Isınma oranı, 0 ile 1 arasında.</summary>
        public static Fix Heat(RadioactiveMark m)
        {
            if (m == null) return Fix.Zero;
            // Timer divided by ReactorHeatTime, clamped. If heat time were 4 and Timer 2, this
            // gives 0.5, and it stays 1 through the whole overheat phase after Timer reaches 4.
            return Fix.Clamp01(m.Timer / CancerTuning.ReactorHeatTime);
        }

        public static void Tick(Fix dt)
        {
            if (reactors.Count == 0) return;
            // While time is stopped no timer advances and no force is applied, so reactors neither
            // heat nor move.
            if (GameTime.IsTimeStopped()) return;
            // Walks backwards so RemoveAt(i) does not skip the entry after a removed one.
            for (int i = reactors.Count - 1; i >= 0; i--)
            {
                var m = reactors[i];
                // Used marks and inactive objects leave the list; only another Add brings them
                // back.
                if (m == null || m.Used || !m.gameObject.activeInHierarchy) { reactors.RemoveAt(i); continue; }
                var body = m.GetComponent<BoplBody>();
                var fix = m.GetComponent<FixTransform>();
                if (body == null || fix == null || fix.IsDestroyed) { reactors.RemoveAt(i); continue; }
                // A held reactor stays listed but neither heats nor pushes, so its countdown
                // pauses while carried.
                if (body.IsBeingHeld()) continue;
                m.Timer += dt;
                Fix heat = Heat(m);
                // The force factor is 0.4 + heat, so thrust rises from 0.4 to 1.4 times
                // ReactorAccel and then holds there while overheating.
                body.AddForce(fix.up * CancerTuning.ReactorAccel * ((Fix)0.4 + heat));
                // The threshold is the sum of both phases, so a reactor spends ReactorOverheat
                // units of dt at heat 1 before it blows.
                if (m.Timer >= CancerTuning.ReactorHeatTime + CancerTuning.ReactorOverheat)
                {
                    DebugMeltdowns++;
                    // Removed before Blow and DestroyFix, so the list no longer refers to an
                    // object being torn down.
                    reactors.RemoveAt(i);
                    CancerItems.Blow(m.gameObject, fix.position, fix.Scale);
                    Updater.DestroyFix(m.gameObject);
                }
            }
        }

        public static void ResetAll()
        {
            // Only empties the list; marks and their objects are left as they are.
            reactors.Clear();
        }
    }

    /// <summary>
    /// Nükleer reaktör modülünün üstüne ısınma göstergesi: gövdeyi ısıya göre yeşilden sarıya boyar,
    /// çekirdek radyasyon simgesiyle dolar, üstten dönen halkalarla alarm.
    /// </summary>
    internal sealed class ReactorLook : MonoBehaviour
    {
        /// <summary>
        /// Shared with ReactorModules; LateUpdate reads its Timer each frame and does nothing while
        /// it is null.
        /// </summary>
        private RadioactiveMark mark;
        private SpriteRenderer[] rens;
        /// <summary>
        /// Original tint of each child renderer, captured once in Start, so the heat colour is
        /// blended from the base each frame instead of compounding.
        /// </summary>
        private Color[] colors;
        /// <summary>
        /// Overlays made by Make are not parented, so LateUpdate positions them by hand and
        /// OnDestroy must remove them.
        /// </summary>
        private readonly SpriteRenderer[] rings = new SpriteRenderer[3];
        private SpriteRenderer core, glow, beacon, icon;
        /// <summary>
        /// t drives every sine pulse; the other three count down to the next alarm sound, steam
        /// puff and trail particle.
        /// </summary>
        private float t, alarmTimer, steamTimer, trailTimer;
        private float iconUnit;

        private static int Layer => SortingLayer.NameToID("effect");

        public static void Attach(GameObject go, RadioactiveMark m)
        {
            // One look per object; a second Attach keeps the first look and its mark.
            if (go.GetComponent<ReactorLook>() != null) return;
            var look = go.AddComponent<ReactorLook>();
            look.mark = m;
        }

        private void Start()
        {
            // Collected before the overlays exist, and the overlays are not children, so only the
            // body's own renderers get recoloured.
            rens = GetComponentsInChildren<SpriteRenderer>(true);
            colors = new Color[rens.Length];
            for (int i = 0; i < rens.Length; i++) colors[i] = rens[i].color;
            glow = Make(IceArt.Glow, 4);
            for (int i = 0; i < 3; i++) rings[i] = Make(CancerArt.BoldRing, 7);
            core = Make(CancerArt.Dot, 8);
            beacon = Make(CancerArt.Dot, 9);
            // iconUnit comes back from the sprite factory and serves as the icon's base scale in
            // LateUpdate.
            icon = Make(CancerArt.RadiationIconUnit(out iconUnit), 9);
            // A one-off white ring burst and a first alarm at heat 0 mark the moment the look
            // starts.
            var boom = Debris.Spawn(CancerArt.BoldRing, transform.position, 2f, Color.white,
                SortingLayer.NameToID("explosion"), 20);
            boom.Growth = 3f;
            boom.MaxLife = 0.3f;
            CancerSounds.Alarm(0f);
        }

        private SpriteRenderer Make(Sprite sprite, int order)
        {
            var r = new GameObject("MitarelMod_Reactor").AddComponent<SpriteRenderer>();
            r.sprite = sprite;
            r.sharedMaterial = IceArt.DefaultSpriteMaterial;
            r.sortingLayerID = Layer;
            r.sortingOrder = order;
            return r;
        }

        private void LateUpdate()
        {
            // rens is set in Start, so this skips frames before Start and any look attached with a
            // null mark.
            if (rens == null || mark == null) return;
            float dt = Time.deltaTime;
            t += dt;

            float heat = Mathf.Clamp01((float)ReactorModules.Heat(mark));
            // Judged on the raw Timer, so overheat only begins after heat has reached 1; it drives
            // shaking, faster flashing and sparks.
            bool overheat = (float)mark.Timer > (float)CancerTuning.ReactorHeatTime;
            // The first child renderer's bounds stand in for the body's box, with a unit box at
            // the transform as fallback.
            var bounds = rens.Length > 0 && rens[0] != null ? rens[0].bounds : new Bounds(transform.position, Vector3.one);
            var center = (Vector2)bounds.center;
            var up = (Vector2)transform.up;
            // At least 0.8, so tiny bodies still get readable overlays.
            var bodySize = Mathf.Max(0.8f, Mathf.Max(bounds.size.x, bounds.size.y)); // gövde büyüklüğü

            // Titreşim sadece aşırı ısınmada
            var shake = overheat ? VisualRandom.InsideUnitCircle() * 0.12f : Vector2.zero;

            // Rengini ısıyla yeşilden sarıya çevir
            var col = Color.Lerp(new Color(0.55f, 0.9f, 0.45f, 1f), new Color(1f, 0.95f, 0.6f, 1f), heat * heat);
            for (int i = 0; i < rens.Length; i++)
            {
                if (rens[i] == null) continue;
                var b = colors[i];
                // Blend weight runs from 0.35 to 0.7 with heat, and each renderer keeps its own
                // alpha. At heat 0.5 the target colour sits at 0.25 of the gradient and the weight
                // is 0.525.
                rens[i].color = Color.Lerp(b, new Color(col.r, col.g, col.b, b.a), 0.35f + 0.35f * heat);
            }

            // Çekirdek + parlama: ısıyla dolar
            float corePulse = 0.5f + 0.5f * Mathf.Sin(t * Mathf.Lerp(6f, 40f, heat));
            // Two-segment gradient: green to yellow over heat 0 to 0.5, then yellow to white. Heat
            // 0.75 lands half-way between yellow and white.
            var glowCol = heat < 0.5f
                ? Color.Lerp(new Color(0.4f, 1f, 0.3f, 1f), new Color(1f, 1f, 0.3f, 1f), heat * 2f)
                : Color.Lerp(new Color(1f, 1f, 0.3f, 1f), Color.white, (heat - 0.5f) * 2f);
            core.transform.position = center + shake;
            core.transform.localScale = Vector3.one * bodySize * (0.35f + 0.2f * corePulse + 0.2f * heat);
            core.color = glowCol;
            glow.transform.position = center + shake;
            // Dividing by the glow sprite's width makes the glow span about 2.4 to 4.4 body sizes
            // whatever the sprite's pixel size.
            float gs = bodySize * (2.4f + 1.6f * heat + 0.4f * corePulse) / IceArt.Glow.bounds.size.x;
            glow.transform.localScale = new Vector3(gs, gs, 1f);
            glow.color = new Color(glowCol.r * 0.6f, 1f, glowCol.b * 0.6f + 0.2f, 0.4f + 0.4f * heat);

            // Dönen halkalar — hızları ısıyla artıyor
            for (int i = 0; i < 3; i++)
            {
                // Rings start 60 degrees apart and follow the body's facing through the angle of
                // up.
                float baseAngle = i * 60f + Mathf.Atan2(up.y, up.x) * Mathf.Rad2Deg;
                rings[i].transform.position = center + shake;
                // Even rings turn one way and odd rings the other. At heat 0 a ring turns 13.5
                // degrees per second; at heat 1 it turns 49.5.
                rings[i].transform.rotation = Quaternion.Euler(0f, 0f, baseAngle + t * (90f + 240f * heat) * (i % 2 == 0 ? 1f : -1f) * 0.15f);
                float pulse = Mathf.Abs(Mathf.Sin(t * (5f + 10f * heat) + i * 2.1f));
                // Height squashes between 0.25 and 0.5 of the width, so the rings read as tilted
                // ellipses.
                rings[i].transform.localScale = new Vector3(bodySize * 1.7f, bodySize * 1.7f * (0.25f + 0.25f * pulse), 1f);
                rings[i].color = new Color(1f, 1f, 1f, 0.75f);
            }

            // Radyasyon simgesi, gövdenin üst yanında
            icon.transform.position = center + shake + up * bodySize * 0.15f;
            icon.transform.localScale = Vector3.one * iconUnit * bodySize * 0.5f;
            icon.color = new Color(1f, 1f, 1f, 0.9f);

            // Alarm lambası: ısıyla 2 Hz'ten 14 Hz'e hızlanır, aşırı ısınmada daha da hızlı yanıp söner.
            float flashRate = Mathf.Lerp(2f, 14f, heat) * (overheat ? 1.6f : 1f);
            // The lamp is on for the first half of each flash period. At heat 0.5 the rate is 8
            // Hz, or 12.8 Hz when overheating.
            bool lampOn = Mathf.Repeat(t * flashRate, 1f) < 0.5f;
            beacon.transform.position = center + shake + up * bodySize * 0.45f;
            beacon.transform.localScale = Vector3.one * bodySize * (lampOn ? 0.3f : 0.18f);
            beacon.color = lampOn ? new Color(1f, 0.25f, 0.1f, 1f) : new Color(0.5f, 0.15f, 0.05f, 0.6f);
            alarmTimer -= dt;
            if (alarmTimer <= 0f)
            {
                // Sound is tied to the flash rate, so the alarm plays once per flash period at the
                // current heat.
                alarmTimer = 1f / flashRate;
                CancerSounds.Alarm(heat);
            }

            // Buhar: gövde yanlarından dışarı, ısıyla sıklaşıyor.
            steamTimer -= dt;
            if (steamTimer <= 0f)
            {
                // Puffs come every 0.18 at heat 0, down to 0.04 at heat 1, on a randomly chosen
                // side perpendicular to up.
                steamTimer = Mathf.Lerp(0.18f, 0.04f, heat);
                var side = new Vector2(-up.y, up.x) * (VisualRandom.Range(0f, 1f) < 0.5f ? 1f : -1f);
                var d = Debris.Spawn(IceArt.Glow, center + side * bodySize * 0.3f,
                    VisualRandom.Range(0.5f, 0.9f), new Color(0.85f, 1f, 0.9f, 0.5f), Layer, 5);
                d.Velocity = side * VisualRandom.Range(3f, 6f);
                d.Growth = 1.5f;
                d.MaxLife = 0.35f;
                d.FadeStart = 0.2f;
            }
            // Kuyruk kıvılcım/duman izi
            trailTimer -= dt;
            // A while loop lets a long frame emit several particles. Starting from 0, a 0.05 frame
            // spawns five, keeping roughly one particle per 0.012.
            while (trailTimer <= 0f)
            {
                trailTimer += 0.012f;
                var pos = center - up * bodySize * 0.5f;
                var d = Debris.Spawn(IceArt.Glow, pos + VisualRandom.InsideUnitCircle() * 0.15f,
                    VisualRandom.Range(0.6f, 1f) * (1f + heat), Color.Lerp(new Color(0.3f, 0.8f, 1f, 0.7f), new Color(0.5f, 1f, 0.6f, 0.7f), VisualRandom.Range(0f, 1f)), Layer, 3);
                d.Velocity = -up * VisualRandom.Range(2f, 5f);
                d.Growth = 0.8f;
                d.MaxLife = 0.45f;
                d.FadeStart = 0.2f;
            }
            // Aşırı ısınmada kıvılcımlar
            if (overheat && VisualRandom.Range(0f, 1f) < dt * 40f)
            {
                // Sparks appear with chance dt times 40 per frame, about 40 per second while
                // overheating, and never more than one per frame.
                var d = Debris.Spawn(CancerArt.Dot, center, 0.2f, new Color(1f, 0.9f, 0.5f, 1f),
                    SortingLayer.NameToID("explosion"), 22);
                d.Velocity = VisualRandom.InsideUnitCircle() * 12f;
                d.Gravity = 10f;
                d.MaxLife = 0.35f;
                d.Stretch = true;
            }
        }

        private void OnDestroy()
        {
            // Overlays are not children of this object, so without this they would outlive the
            // reactor.
            foreach (var r in new[] { core, glow, beacon, icon })
                if (r != null) Destroy(r.gameObject);
            foreach (var r in rings)
                if (r != null) Destroy(r.gameObject);
        }
    }
}
