/*
 * Shows four orbiting sparkles above each stunned player, plus occasional sparks. Stun calls
 * Attach, and the `live` map stops a second instance for the same player. Each LateUpdate moves
 * the sparkles with the player, and the object destroys itself once the player is gone, dead or no
 * longer stunned according to PlayerLocks.
 */
using System.Collections.Generic;
using UnityEngine;
using MiraVia.Abilities.FreezeRay;

namespace MiraVia.Abilities.CancerBeam
{
    /// <summary>
    /// Sersemlemiş oyuncunun başının üstünde dönen dört ışıltı.
    /// explosion katmanında çizilir.
    /// </summary>
    internal sealed class StunLook : MonoBehaviour
    {
        private static readonly Dictionary<int, StunLook> live =
            new Dictionary<int, StunLook>();

        private int playerId;
        private float t;

        public static void Attach(int playerId)
        {
            // Unity's null check lets a destroyed instance be replaced.
            if (live.TryGetValue(playerId, out var l) && l != null) return;
            var go = new GameObject("MitarelMod_Stun");
            l = go.AddComponent<StunLook>();
            l.playerId = playerId;
            int layer = SortingLayer.NameToID("explosion");
            for (int i = 0; i < l.stars.Length; i++)
            {
                var star = new GameObject("Star").AddComponent<SpriteRenderer>();
                star.transform.SetParent(go.transform, false);
                star.sprite = IceArt.Glow;
                star.sharedMaterial = IceArt.DefaultSpriteMaterial;
                star.sortingLayerID = layer;
                star.sortingOrder = 50;
                l.stars[i] = star;
            }
            live[playerId] = l;
            CancerSounds.Zap(0.8f);
        }

        /// <summary>
        /// Created with the component, so Attach can fill it right after AddComponent.
        /// </summary>
        private readonly SpriteRenderer[] stars = new SpriteRenderer[4];

        private void LateUpdate()
        {
            var player = PlayerHandler.Get()?.GetPlayer(playerId);
            if (player == null || !player.IsAlive || !PlayerLocks.Stunned(playerId))
            {
                live.Remove(playerId);
                Object.Destroy(gameObject);
                return;
            }
            t += Time.deltaTime;
            // Sits 1.5 units above the centre and rises for players larger than scale 1.
            float lift = 1.5f * Mathf.Max(1f, (float)player.Scale);
            transform.position = (Vector2)player.Position + new Vector2(0f, lift);

            float spriteWidth = IceArt.Glow.bounds.size.x;
            for (int i = 0; i < stars.Length; i++)
            {
                // Spins at 7 rad/s, with the four stars a quarter turn apart on an ellipse 0.9
                // wide and 0.3 tall.
                float ang = t * 7f + i * Mathf.PI * 2f / stars.Length;
                stars[i].transform.localPosition =
                    new Vector3(Mathf.Cos(ang) * 0.9f, Mathf.Sin(ang) * 0.3f, 0);
                // Dividing by the sprite width makes each star 0.35–0.75 world units wide whatever
                // the size of the sprite.
                float scale = (0.55f + 0.2f * Mathf.Sin(t * 15f + i)) / spriteWidth;
                stars[i].transform.localScale = new Vector3(scale, scale, 1);
                stars[i].color = i % 2 == 0
                    ? new Color(0.75f, 1f, 0.45f, 0.95f)
                    : new Color(1f, 1f, 0.75f, 0.95f);
                // arkadakiler başın gerisinden geçiyormuş gibi
                stars[i].sortingOrder = Mathf.Sin(ang) > 0 ? 48 : 52;
            }

            // On average about 12 sparks per second at small frame times.
            if (VisualRandom.Range(0f, 1f) < Time.deltaTime * 12f)
            {
                Debris d = Debris.Spawn(CancerArt.Dot,
                    (Vector2)player.Position + VisualRandom.InsideUnitCircle() * 0.9f,
                    0.18f, CancerArt.Core, SortingLayer.NameToID("explosion"), 49);
                d.Velocity = VisualRandom.InsideUnitCircle() * 4f;
                d.MaxLife = 0.25f; d.Stretch = true;
            }
        }
    }
}
