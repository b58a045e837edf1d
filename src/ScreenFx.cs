/*
 * Draws three full-screen overlay sprites in front of the main camera: a dark vignette, a colour
 * tint and a flash. They are children of one lazily created GameObject, and the camera itself is
 * never changed. The static Flash, Vignette and Tint calls only record requests. LateUpdate then
 * moves that object onto the camera, sizes the overlays to the view and eases each effect with
 * unscaled time. A vignette lasts only for frames in which it is requested again, because each
 * LateUpdate clears its target. The flash fades on its own timer, and the tint drains at a fixed
 * rate.
 */
using MiraVia.Abilities.FreezeRay;
using UnityEngine;

namespace MiraVia.Abilities.CancerBeam
{
    /// <summary>Ekran cakmasi, kenar karartmasi ve renk tonu — kameranin onunde kendi
    /// renderer'larina cizilir, oyunun kamerasina dokunmaz.</summary>
    internal sealed class ScreenFx : MonoBehaviour
    {
        /// <summary>
        /// Shared overlay object, built on first use by Get and cleared by OnDestroy.
        /// </summary>
        private static ScreenFx instance;
        private SpriteRenderer flash, vignette, tint;
        /// <summary>
        /// flashT is progress through the current flash, where 1 means finished. It starts at 1 so
        /// no flash shows before the first Flash call.
        /// </summary>
        private float flashT = 1f, flashDur = 1f, flashPeak;
        private Color flashColor = Color.white;
        /// <summary>
        /// vigTarget is this frame's strongest request, and vig is the smoothed value actually
        /// drawn.
        /// </summary>
        private float vigTarget, vig;
        private Color tintColor = Color.green;
        private float tintAmount;
        private static Sprite square, radial;
        /// <summary>
        /// Holds the peak passed to the latest Flash call, not the merged peak that is displayed.
        /// </summary>
        internal static float LastFlash;

        private static ScreenFx Get()
        {
            if (instance != null) return instance;
            var go = new GameObject("MitarelMod_ScreenFx");
            instance = go.AddComponent<ScreenFx>();
            // Sorting orders 995 to 997 stack the flash above the tint, and the tint above the
            // vignette, on the same layer.
            int layer = SortingLayer.NameToID("explosion");
            instance.vignette = instance.Make("Vignette", Radial, layer, 995);
            instance.tint = instance.Make("Tint", Square, layer, 996);
            instance.flash = instance.Make("Flash", Square, layer, 997);
            return instance;
        }

        private SpriteRenderer Make(string name, Sprite sprite, int layer, int order)
        {
            var r = new GameObject(name).AddComponent<SpriteRenderer>();
            // With worldPositionStays false, each overlay sits at the parent's origin, which
            // LateUpdate keeps on the camera.
            r.transform.SetParent(transform, false);
            r.sprite = sprite;
            r.sharedMaterial = IceArt.DefaultSpriteMaterial;
            r.sortingLayerID = layer;
            r.sortingOrder = order;
            r.color = Color.clear;
            return r;
        }

        public static void Flash(Color color, float peak, float duration)
        {
            var fx = Get();
            fx.flashColor = color;
            // The running flash's remaining strength is estimated linearly. A 0.8 peak at flashT
            // 0.5 leaves 0.4, so a new 0.3 request keeps 0.4 and a 0.6 request raises it. Once
            // flashT passes 1 the product drops to zero or below, so the new peak wins.
            fx.flashPeak = Mathf.Max(fx.flashPeak * (1f - fx.flashT), peak);
            // The 0.05 s floor keeps the division in LateUpdate away from zero.
            fx.flashDur = Mathf.Max(0.05f, duration);
            fx.flashT = 0f;
            LastFlash = peak;
        }

        public static void Vignette(float amount)
        {
            var fx = Get();
            // The strongest request this frame wins. LateUpdate resets the target to 0, so callers
            // must repeat the request every frame to hold it.
            fx.vigTarget = Mathf.Max(fx.vigTarget, Mathf.Clamp01(amount));
        }

        public static void Tint(Color color, float amount)
        {
            var fx = Get();
            fx.tintColor = color;
            // Amount keeps the maximum, but the colour always switches to the latest caller's.
            fx.tintAmount = Mathf.Max(fx.tintAmount, Mathf.Clamp01(amount));
        }

        private void LateUpdate()
        {
            var cam = Camera.main;
            // With no main camera the method returns early, so every effect freezes in place.
            if (cam == null) return;
            float dt = Time.unscaledDeltaTime;
            var cp = cam.transform.position;
            transform.position = new Vector3(cp.x, cp.y, 0f);
            // Perspective cameras have no orthographic size, so a fixed height of 30 units is used
            // instead.
            float h = cam.orthographic ? cam.orthographicSize * 2f : 30f;
            float w = h * cam.aspect;
            // The overlays are 10% larger than the view so their edges stay off screen; the soft
            // vignette gets 15%.
            foreach (var r in new[] { flash, tint }) r.transform.localScale = new Vector3(w * 1.1f, h * 1.1f, 1f);
            vignette.transform.localScale = new Vector3(w * 1.15f, h * 1.15f, 1f);

            // For example, a 0.5 s flash at 60 fps advances about 0.033 each frame and ends after
            // about 30 frames.
            flashT += dt / flashDur;
            // Cakma zirveden baslayip yumusakca sonumlenir
            float a = flashT < 1f ? flashPeak * Mathf.Pow(1f - flashT, 1.6f) : 0f;
            flash.color = new Color(flashColor.r, flashColor.g, flashColor.b, a);
            // Moves at 2.5 units per second, so a jump from 0 to 1 takes 0.4 s.
            vig = Mathf.MoveTowards(vig, vigTarget, dt * 2.5f);
            vignette.color = new Color(0f, 0.02f, 0.01f, vig);
            // Even at full amount the tint is capped at 35% opacity.
            tint.color = new Color(tintColor.r, tintColor.g, tintColor.b, tintAmount * 0.35f);
            vigTarget = 0f;
            // After the last request the tint drains at 2 units per second, so 1 reaches 0 in 0.5
            // s.
            tintAmount = Mathf.MoveTowards(tintAmount, 0f, dt * 2f);
        }

        private static Sprite Square
        {
            get
            {
                if (square != null) return square;
                var t = new Texture2D(4, 4, TextureFormat.RGBA32, false);
                var px = new Color[16];
                for (int i = 0; i < 16; i++) px[i] = Color.white;
                t.SetPixels(px);
                t.Apply();
                // 4 pixels at 4 pixels per unit make a 1-unit square, so localScale equals size in
                // world units.
                square = Sprite.Create(t, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f), 4f);
                square.hideFlags = HideFlags.DontUnloadUnusedAsset;
                return square;
            }
        }

        private static Sprite Radial
        {
            get
            {
                if (radial != null) return radial;
                const int n = 128;
                var px = new Color[n * n];
                for (int y = 0; y < n; y++)
                    for (int x = 0; x < n; x++)
                    {
                        // Maps the pixel centre to the range -1..1, then divides the distance by
                        // 1.2 so the corners reach about 1.18. Alpha is 0 inside r 0.35 and rises
                        // to 1 at r 1. At the middle of an edge, r is about 0.83 and alpha about
                        // 0.62.
                        float u = (x + 0.5f) / n * 2f - 1f, v = (y + 0.5f) / n * 2f - 1f;
                        float r = Mathf.Sqrt(u * u + v * v) / 1.2f;
                        float alpha = Mathf.Clamp01(Mathf.Pow(Mathf.Clamp01((r - 0.35f) / 0.65f), 1.6f));
                        px[y * n + x] = new Color(1f, 1f, 1f, alpha);
                    }
                var t = new Texture2D(n, n, TextureFormat.RGBA32, false);
                t.SetPixels(px);
                t.Apply();
                t.wrapMode = TextureWrapMode.Clamp;
                // With pixels-per-unit equal to 128, the sprite also spans 1 world unit.
                radial = Sprite.Create(t, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), n);
                radial.hideFlags = HideFlags.DontUnloadUnusedAsset;
                return radial;
            }
        }

        /// <summary>
        /// Clears the shared reference only when this object is the registered one.
        /// </summary>
        private void OnDestroy() { if (instance == this) instance = null; }
    }
}
