using System.IO;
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
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!File.Exists(path) || !tex.LoadImage(File.ReadAllBytes(path)))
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
