using UnityEngine;

namespace MiraVia.Abilities.FreezeRay
{
    /// <summary>Small shared effects: a camera shake, a twinkle and a splash.</summary>
    internal static class IceVisuals
    {
        /// <summary>Shakes the main camera; a stronger shake takes over a weaker one.</summary>
        public static void ShakeCamera(float amount)
        {
            Camera cam = Camera.main;
            if (cam == null) return;
            Shake shake = cam.GetComponent<Shake>() ?? cam.gameObject.AddComponent<Shake>();
            shake.Amount = Mathf.Max(shake.Amount, amount);
        }

        /// <summary>A star that pops up and shrinks away.</summary>
        public static void Twinkle(Vector2 at, float size, int layer, int order)
        {
            Debris d = Debris.Spawn(IceArt.Sparkle, at, size, Color.white, layer, order);
            d.Pulse = true;
            d.Spin = VisualRandom.Range(-180f, 180f);
            d.MaxLife = 0.35f;
        }

        /// <summary>A few droplets thrown up where something lands.</summary>
        public static void Splash(Vector3 at, int layer, int order)
        {
            for (int i = 0; i < 4; i++)
            {
                Debris d = Debris.Spawn(IceArt.Glow, at, VisualRandom.Range(0.08f, 0.15f), new Color(0.85f, 0.95f, 1f, 0.8f), layer, order);
                d.Velocity = new Vector2(VisualRandom.Range(-2f, 2f), VisualRandom.Range(2f, 4f));
                d.Gravity = 20f;
                d.FadeStart = 0.5f;
                d.MaxLife = 0.4f;
            }
        }

        /// <summary>Offsets the camera around where it rests, dying away at 2 a second (a shake of 1 lasts half a second).</summary>
        private sealed class Shake : MonoBehaviour
        {
            public float Amount;
            private Vector3 offset;

            private void LateUpdate()
            {
                transform.localPosition -= offset;
                Amount = Mathf.MoveTowards(Amount, 0f, Time.deltaTime * 2f);
                offset = (Vector3)(VisualRandom.InsideUnitCircle() * Amount * 0.3f);
                transform.localPosition += offset;
            }
        }
    }
}
