using UnityEngine;

namespace MiraVia.Abilities.FreezeRay
{
    /// <summary>Procedural sprites shared by the effects, each built once and cached.</summary>
    internal static class IceArt
    {
        private static Sprite glow, sparkle;
        private static Sprite[] chunks;
        private static Material spriteMaterial;

        /// <summary>The engine's default sprite material.</summary>
        public static Material DefaultSpriteMaterial
            => spriteMaterial != null ? spriteMaterial : spriteMaterial = new Material(Shader.Find("Sprites/Default"));

        /// <summary>A white soft round glow, one world unit wide.</summary>
        public static Sprite Glow => glow != null ? glow : glow = Make(64, (x, y) => Mathf.Pow(Mathf.Clamp01(1f - Mathf.Sqrt(x * x + y * y)), 2f));

        /// <summary>A white four-pointed star.</summary>
        public static Sprite Sparkle => sparkle != null ? sparkle
            : sparkle = Make(32, (x, y) => Mathf.Clamp01(1f - Mathf.Sqrt(Mathf.Abs(x * y)) * 6f - Mathf.Sqrt(x * x + y * y) * 0.6f));

        /// <summary>One of a few jagged chunks, picked at random.</summary>
        public static Sprite RandomChunk()
        {
            if (chunks == null)
            {
                chunks = new Sprite[3];
                for (int k = 0; k < chunks.Length; k++)
                {
                    int corners = 5 + k;
                    float twist = k * 0.7f;
                    chunks[k] = Make(24, (x, y) =>
                    {
                        float a = Mathf.Atan2(y, x) + twist;
                        // A polygon's edge in polar form, with every other corner pulled in.
                        float sector = Mathf.PI * 2f / corners;
                        float edge = Mathf.Cos(sector / 2f) / Mathf.Cos(Mathf.Repeat(a, sector) - sector / 2f);
                        return Mathf.Sqrt(x * x + y * y) <= edge * 0.9f ? 1f : 0f;
                    });
                }
            }
            return chunks[Mathf.Min(chunks.Length - 1, (int)VisualRandom.Range(0f, chunks.Length))];
        }

        /// <summary>A white square sprite of n pixels, one world unit wide, whose alpha the shape gives from -1..1 coordinates.</summary>
        private static Sprite Make(int n, System.Func<float, float, float> alpha)
        {
            var px = new Color[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                    px[y * n + x] = new Color(1f, 1f, 1f, alpha((x + 0.5f) / n * 2f - 1f, (y + 0.5f) / n * 2f - 1f));
            var t = new Texture2D(n, n, TextureFormat.RGBA32, false);
            t.SetPixels(px);
            t.Apply();
            Sprite s = Sprite.Create(t, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), n);
            s.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return s;
        }
    }
}
