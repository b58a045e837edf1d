using System.IO;
using StbImageSharp;
using UnityEngine;

namespace MiraVia.Core
{
    internal static class IconLoader
    {
        /// <summary>
        /// The PNG of that name beside the plug-in, else a blank placeholder in the given colour. Either
        /// is made the size of the reference sprite, so it sits where the reference would.
        /// </summary>
        public static Sprite LoadOrPlaceholder(string file, Color placeholder, Sprite reference)
        {
            string path = Path.Combine(Path.GetDirectoryName(typeof(IconLoader).Assembly.Location), file);
            Texture2D tex;
            if (File.Exists(path))
            {
                ImageResult img = ImageResult.FromMemory(File.ReadAllBytes(path), ColorComponents.RedGreenBlueAlpha);
                tex = new Texture2D(img.Width, img.Height, TextureFormat.RGBA32, false);
                var px = new Color32[img.Width * img.Height];
                // PNG rows run top down; a texture's rows run bottom up.
                for (int y = 0; y < img.Height; y++)
                    for (int x = 0; x < img.Width; x++)
                    {
                        int i = ((img.Height - 1 - y) * img.Width + x) * 4;
                        px[y * img.Width + x] = new Color32(img.Data[i], img.Data[i + 1], img.Data[i + 2], img.Data[i + 3]);
                    }
                tex.SetPixels32(px);
            }
            else
            {
                int w = reference != null ? (int)reference.rect.width : 64, h = reference != null ? (int)reference.rect.height : 64;
                tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
                var px = new Color[w * h];
                for (int i = 0; i < px.Length; i++) px[i] = placeholder;
                tex.SetPixels(px);
            }
            tex.Apply();
            // Pixels per unit scaled so the icon spans the reference's width in world units.
            float ppu = reference != null ? tex.width * reference.pixelsPerUnit / reference.rect.width : tex.width;
            Sprite s = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f), ppu);
            s.name = Path.GetFileNameWithoutExtension(file);
            return s;
        }
    }
}
