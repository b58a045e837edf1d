/*
 * Shows an exposure warning above a player's head until they become radioactive. Ensure keeps at
 * most one live indicator per player id. Each LateUpdate reads Exposure.Of and Exposure.Inside and
 * destroys the indicator once the player is gone, dead, at zero exposure or already found by
 * Radiation.Find. The exposure value drives a 12-dot ring, icon scale and glow, and while inside
 * it also drives Geiger clicks and cough particles. Infected removes the indicator with a ring
 * burst, and ResetAll destroys all of them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using MiraVia.Abilities.FreezeRay;
using MiraVia.Shared;

namespace MiraVia.Abilities.CancerBeam
{
    /// <summary>
    /// Uyarı: zerre aldı, henüz radyoaktif değil. Geiger sayacı benzeri bir dairenin üstünde, 12 noktalık
    /// bir daire dolarak birikimi anlatır; birikim arttıkça tıkırtı hızlanır. Tam doldu mu radyoaktifleşir.
    /// </summary>
    internal sealed class SmokeWarning : MonoBehaviour
    {
        /// <summary>
        /// Number of dots in the ring; it also sets their 30-degree spacing.
        /// </summary>
        private const int Dots = 12;

        private int playerId;
        private SpriteRenderer sign;
        private SpriteRenderer glow;
        private float t;
        private float clickTimer;
        private float coughTimer;

        internal static int Shown;

        /// <summary>
        /// One indicator per player id; a destroyed entry compares equal to null and is replaced by
        /// Ensure.
        /// </summary>
        private static readonly Dictionary<int, SmokeWarning> live = new Dictionary<int, SmokeWarning>();

        private static int Layer => SortingLayer.NameToID("explosion");

        public static void Ensure(int playerId)
        {
            if (live.TryGetValue(playerId, out var w) && w != null) return;
            var go = new GameObject("MitarelMod_SmokeWarning");
            w = go.AddComponent<SmokeWarning>();
            w.playerId = playerId;
            w.glow = w.Sprite(IceArt.Glow, 38);
            // signUnit is written by the sprite factory here and scales the icon in LateUpdate.
            w.sign = w.Sprite(CancerArt.RadiationIconUnit(out w.signUnit), 40);
            for (int i = 0; i < Dots; i++) w.dots[i] = w.Sprite(CancerArt.Dot, 39);
            live[playerId] = w;
            Shown++;
        }

        public static void Infected(int playerId)
        {
            if (live.TryGetValue(playerId, out var w) && w != null)
            {
                var pos = w.transform.position;
                var boom = Debris.Spawn(CancerArt.BoldRing, pos, 1.5f, Color.white, Layer, 41);
                boom.Growth = 3.5f;
                boom.MaxLife = 0.35f;
                UnityEngine.Object.Destroy(w.gameObject);
            }
            // Removed even when no live indicator was found.
            live.Remove(playerId);
        }

        public static void ResetAll()
        {
            foreach (var w in live.Values) if (w != null) UnityEngine.Object.Destroy(w.gameObject);
            live.Clear();
        }

        private SpriteRenderer Sprite(Sprite sprite, int order)
        {
            var r = new GameObject("Part").AddComponent<SpriteRenderer>();
            // Parts are children, so they follow the indicator and go when it is destroyed.
            r.transform.SetParent(transform, false);
            r.sprite = sprite;
            r.sharedMaterial = IceArt.DefaultSpriteMaterial;
            r.sortingLayerID = Layer;
            r.sortingOrder = order;
            return r;
        }

        private void LateUpdate()
        {
            var player = PlayerHandler.Get()?.GetPlayer(playerId);
            float e = Exposure.Of(playerId);
            // Drops its dictionary entry before self-destructing, so a later Ensure builds a fresh
            // indicator.
            if (player == null || !player.IsAlive || e <= 0f || Radiation.Find(playerId) != null)
            {
                live.Remove(playerId);
                Destroy(gameObject);
                return;
            }
            float dt = Time.deltaTime;
            t += dt;
            Vector2 pos = (Vector2)player.Position;

            // Uyarı tepenin üstünde: sayaç ile ikon, tepeye sabit. Tavandaysa baş aşağı dönmesin, taban da
            // yukarı bakıyorken (geride eğildi) o kalsın diye kendi yukarı vektörü kullanılmıyor.
            float radius = 1.9f * Mathf.Max(1f, (float)player.Scale);
            transform.position = pos + new Vector2(0f, radius);

            bool inside = Exposure.Inside(playerId);
            float blink = 0.5f + 0.5f * Mathf.Sin(t * Mathf.Lerp(6f, 30f, e));

            // Sayaç: 12 nokta, yanan sayısı e·12.
            int lit = Mathf.FloorToInt(e * Dots + 1e-4f);
            // Lit count is the floor of e times 12, with a tiny bias against rounding error. An e
            // of 0.5 lights 6 dots, and 1 lights all 12.
            for (int i = 0; i < Dots; i++)
            {
                // Dot 0 sits at the top, and later dots go clockwise 30 degrees apart on a radius
                // of 0.75.
                float ang = Mathf.PI * 0.5f - i * (2f * Mathf.PI / Dots);
                dots[i].transform.localPosition = new Vector3(Mathf.Cos(ang), Mathf.Sin(ang), 0f) * 0.75f;
                bool on = i < lit;
                dots[i].transform.localScale = Vector3.one * (on ? 0.32f : 0.22f);
                dots[i].color = on
                    ? Color.Lerp(new Color(0.6f, 1f, 0.3f, 1f), new Color(1f, 0.3f, 0.2f, 1f), e)
                    : new Color(0.08f, 0.2f, 0.06f, 0.75f);
            }

            // Grows from 0.75 to 1.05 of signUnit with exposure; above 0.6 it adds up to 0.1 more
            // with the blink.
            float signScale = signUnit * (0.75f + 0.3f * e + (e > 0.6f ? 0.1f * blink : 0f));
            sign.transform.localScale = new Vector3(signScale, signScale, 1f);
            sign.color = new Color(1f, 1f, 1f, inside ? 0.6f + 0.4f * blink : 0.45f);

            float ga = (1.6f + 1.2f * e) / IceArt.Glow.bounds.size.x;
            glow.transform.localScale = new Vector3(ga, ga, 1f);
            glow.color = new Color(0.4f, 1f, 0.2f, (0.25f + 0.4f * e) * (inside ? 1f : 0.5f));

            // Outside the area the indicator stays visible but makes no clicks or particles.
            if (!inside) return;

            // Geiger tıkırtısı birikimle hızlanır — benzetme değil, tıkırtı hızının gerçeği budur.
            clickTimer -= dt;
            if (clickTimer <= 0f)
            {
                // The gap shrinks from 0.35 to 0.04 with exposure and is jittered by 0.6 to 1.4.
                // At e 0.5 the base gap is 0.195.
                clickTimer = Mathf.Lerp(0.35f, 0.04f, e) * VisualRandom.Range(0.6f, 1.4f);
                CancerSounds.Click(0.25f + 0.4f * e);
            }

            // Öksürük: oyuncudan yukarı savrulan görsel duman parçacıkları.
            coughTimer -= dt;
            if (coughTimer <= 0f)
            {
                // Three particles per cough, every 0.3 to 0.7.
                coughTimer = VisualRandom.Range(0.3f, 0.7f);
                for (int i = 0; i < 3; i++)
                {
                    var d = Debris.Spawn(IceArt.Glow, pos + VisualRandom.InsideUnitCircle() * 0.4f,
                        VisualRandom.Range(0.5f, 0.9f), new Color(0.35f, 0.85f, 0.15f, 0.5f), Layer, 37);
                    d.Velocity = new Vector2(VisualRandom.Range(-2f, 2f), VisualRandom.Range(0.5f, 2f));
                    d.Growth = 1f;
                    d.MaxLife = 0.5f;
                    d.FadeStart = 0.3f;
                }
            }
        }

        /// <summary>
        /// Filled by Ensure right after AddComponent, before the first LateUpdate reads it.
        /// </summary>
        private readonly SpriteRenderer[] dots = new SpriteRenderer[Dots];
        private float signUnit = 1f;
    }
}
