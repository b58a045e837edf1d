/*
 * A self-driving sprite effect: Spawn creates it with a size, colour and sorting, then the caller
 * sets public fields to choose its motion, scaling, fading and landing. Each frame Update moves it
 * after HangTime, scales it, sets its alpha from how much of MaxLife has passed, checks whether it
 * fell through SplashY, and destroys it once MaxLife is reached.
 */
using System;
using UnityEngine;

namespace MiraVia.Abilities.FreezeRay
{
    // A short-lived sprite that can hang, fall, grow, fade and splash where it lands.
    internal sealed class Debris : MonoBehaviour
    {
        public Vector2 Velocity;
        public float Gravity;
        public float Spin;
        public float Growth;
        public float GrowX;
        public float Drag;
        public float FadeStart;
        public float FadeIn;          // seconds to fade up from clear; 0 = off
        public float PopIn;           // bounce up from nothing; 0 = off
        public float HangTime;
        public bool Pulse;
        public bool Stretch;          // lengthen along the travel direction
        /// <summary>
        /// NaN turns landing off.
        /// </summary>
        public float SplashY = float.NaN;
        public float MaxLife = 0.5f;
        /// <summary>
        /// Called at the landing point. Returning true destroys the piece; returning false lets it
        /// carry on and turns landing off.
        /// </summary>
        public Func<Vector3, bool> OnLand;

        private float life;
        private SpriteRenderer ren;
        private Color baseColor;
        private Vector3 baseScale;

        public static Debris Spawn(Sprite sprite, Vector3 position, float scale, Color color, int sortingLayerId, int sortingOrder)
        {
            GameObject go = new GameObject("MitarelMod_Debris");
            go.transform.position = new Vector3(position.x, position.y, 0f);
            go.transform.localScale = new Vector3(scale, scale, 1f);
            Debris d = go.AddComponent<Debris>();
            d.ren = go.AddComponent<SpriteRenderer>();
            d.ren.sprite = sprite;
            d.ren.color = color;
            d.ren.sortingLayerID = sortingLayerId;
            d.ren.sortingOrder = sortingOrder;
            d.baseColor = color;
            // Kept so the scaling and fading below are worked out from the spawn values rather
            // than from the values of the previous frame.
            d.baseScale = go.transform.localScale;
            return d;
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            // Taken before the move so that landing can tell the piece crossed SplashY during this
            // frame.
            float startY = transform.position.y;
            life += dt;

            if (life >= HangTime)
            {
                Velocity.y -= Gravity * dt;
                if (Drag > 0f)
                {
                    // The factor is floored at 0, so a large Drag * dt stops the piece instead of
                    // reversing it.
                    Velocity *= Mathf.Max(0f, 1f - Drag * dt);
                }
                transform.position += (Vector3)(Velocity * dt);
            }

            if (Spin != 0f)
            {
                transform.Rotate(0f, 0f, Spin * dt);
            }

            float t = Mathf.Clamp01(life / MaxLife);
            if (Pulse)
            {
                // Rises from zero to full size at mid-life and shrinks back to zero at the end.
                transform.localScale = baseScale * Mathf.Sin(Mathf.PI * t);
            }
            else if (PopIn > 0f && life < PopIn)
            {
                transform.localScale = baseScale * EaseOutBack(Mathf.Clamp01(life / PopIn));
            }
            else
            {
                // On the first frame after PopIn ends, the scale snaps back to baseScale, since
                // the last eased frame can end above or below it.
                if (PopIn > 0f && life - dt < PopIn)
                {
                    transform.localScale = baseScale;
                }
                // Compounds every frame. Example: Growth 2 at dt 0.016 multiplies the scale by
                // 1.032 per frame, and a negative value shrinks it.
                if (Growth != 0f) transform.localScale *= (1f + Growth * dt);
                if (GrowX != 0f)
                {
                    Vector3 s = transform.localScale;
                    s.x *= 1f + GrowX * dt;
                    transform.localScale = s;
                }
            }

            if (Stretch && life >= HangTime)
            {
                // Moving pieces stretch along travel and slim a little as they speed up.
                float speed = Velocity.magnitude;
                if (speed > 0.3f)
                {
                    // Example: speed 10 gives amt 0.5, so x becomes 1.5 times baseScale and y 0.89
                    // times. This replaces any Growth scaling set above.
                    float amt = Mathf.Min(speed * 0.05f, 1.6f);
                    float p = PopIn > 0f && life < PopIn ? EaseOutBack(Mathf.Clamp01(life / PopIn)) : 1f;
                    transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(Velocity.y, Velocity.x) * Mathf.Rad2Deg);
                    transform.localScale = new Vector3(baseScale.x * (1f + amt) * p,
                                                       baseScale.y * (1f - amt * 0.22f) * p, 1f);
                }
            }

            // Opaque until t reaches FadeStart, then fades in a straight line to zero at t = 1.
            // Example: FadeStart 0.5 at t 0.75 gives 0.5. The 0.0001 floor avoids dividing by zero
            // when FadeStart is 1.
            float a = t <= FadeStart ? 1f : 1f - (t - FadeStart) / Mathf.Max(0.0001f, 1f - FadeStart);
            if (FadeIn > 0f) a *= Mathf.Clamp01(life / FadeIn);
            Color c = baseColor;
            c.a *= Mathf.Clamp01(a);
            ren.color = c;

            if (!float.IsNaN(SplashY) && startY > SplashY && transform.position.y <= SplashY && Velocity.y < 0f)
            {
                if (OnLand != null)
                {
                    if (OnLand(new Vector3(transform.position.x, SplashY, 0f)))
                    {
                        Destroy(gameObject);
                        return;
                    }
                    // Clearing SplashY makes landing fire once only.
                    SplashY = float.NaN;
                }
                else
                {
                    IceVisuals.Splash(new Vector3(transform.position.x, SplashY, 0f), ren.sortingLayerID, ren.sortingOrder);
                    Destroy(gameObject);
                    return;
                }
            }

            if (life >= MaxLife)
            {
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// Eases from 0 to 1, overshooting past 1 partway through before settling, so a piece
        /// popping in swells slightly above full size.
        /// </summary>
        private static float EaseOutBack(float t)
        {
            const float s = 1.70158f;
            float u = t - 1f;
            return 1f + (s + 1f) * u * u * u + s * u * u;
        }
    }
}
