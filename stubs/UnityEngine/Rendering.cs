// Stand-in for the Unity engine (assembly UnityEngine): sprites, textures that keep their pixels,
// materials, renderers, line renderers, meshes and text meshes that keep what is set on them,
// sorting layers and the camera. No rendering: nothing is drawn, but what is set reads back.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum SpriteMeshType { FullRect, Tight }
    public enum SpriteDrawMode { Simple, Sliced, Tiled }
    public enum SpriteMaskInteraction { None, VisibleInsideMask, VisibleOutsideMask }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextAlignment { Left, Center, Right }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { Default, Linear }

    public class Texture : Object { }

    /// <summary>A render target that keeps its pixels; Graphics.Blit copies into it.</summary>
    public sealed class RenderTexture : Texture
    {
        internal Color32[] pixels;
        /// <summary>
        /// A new texture is made on every call, and depth, format and read-write mode are ignored;
        /// Unity hands out pooled textures that ReleaseTemporary returns, while here that method
        /// does nothing.
        /// </summary>
        public static RenderTexture active { get; set; }

        public static RenderTexture GetTemporary(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
            => new RenderTexture { pixels = new Color32[width * height] };

        public static void ReleaseTemporary(RenderTexture rt) { }
    }

    public static class Graphics
    {
        /// <summary>
        /// Copies the source's pixels as they are, replacing the target's array, with no resizing
        /// to the target's size as Unity does.
        /// </summary>
        public static void Blit(Texture2D source, RenderTexture dest) => dest.pixels = source.GetPixels32();
    }

    public class Texture2D : Texture
    {
        private Color32[] pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height, format, mipChain, false) { }

        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear)
        {
            this.width = width; this.height = height;
            pixels = new Color32[width * height];
        }

        public int width { get; private set; }
        public int height { get; private set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        /// <summary>
        /// Always true here; in Unity it depends on the texture's read/write setting.
        /// </summary>
        public bool isReadable => true;

        public void SetPixels(Color[] colors) { for (int i = 0; i < pixels.Length; i++) pixels[i] = colors[i]; }
        public void SetPixels32(Color32[] colors) => Array.Copy(colors, pixels, pixels.Length);
        /// <summary>
        /// Coordinates out of range are always clamped here; Unity clamps or repeats them according
        /// to wrapMode.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();

        /// <summary>Copies from the active render texture, which has this texture's size.</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
            => Array.Copy(RenderTexture.active.pixels, pixels, pixels.Length);
        /// <summary>Takes the size and pixels of a decoded image; PNG rows run top down, a texture's bottom up.</summary>
        internal void Load(int w, int h, byte[] rgba)
        {
            width = w; height = h;
            pixels = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int i = ((h - 1 - y) * w + x) * 4;
                    pixels[y * w + x] = new Color32(rgba[i], rgba[i + 1], rgba[i + 2], rgba[i + 3]);
                }
        }

        /// <summary>
        /// Does nothing here; Unity uploads the pixels to the graphics card.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
    }

    public static class ImageConversion
    {
        /// <summary>Decodes a PNG or JPG into the texture, which takes the image's size; the decoding is StbImageSharp's.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            try
            {
                StbImageSharp.ImageResult img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
                tex.Load(img.Width, img.Height, img.Data);
                return true;
            }
            catch (Exception) { return false; }
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector2 textureRectOffset => Vector2.zero;

        /// <summary>The sprite's quad, in local units around its pivot.</summary>
        public Vector2[] vertices => new[]
        {
            new Vector2(-pivot.x, -pivot.y) / pixelsPerUnit, new Vector2(rect.width - pivot.x, -pivot.y) / pixelsPerUnit,
            new Vector2(-pivot.x, rect.height - pivot.y) / pixelsPerUnit, new Vector2(rect.width - pivot.x, rect.height - pivot.y) / pixelsPerUnit
        };

        /// <summary>The texture coordinates of the quad's corners.</summary>
        public Vector2[] uv
        {
            get
            {
                float w = texture.width, h = texture.height;
                return new[]
                {
                    new Vector2(rect.xMin / w, rect.yMin / h), new Vector2(rect.xMax / w, rect.yMin / h),
                    new Vector2(rect.xMin / w, rect.yMax / h), new Vector2(rect.xMax / w, rect.yMax / h)
                };
            }
        }

        public Bounds bounds => new Bounds(
            new Vector3((rect.width / 2f - pivot.x) / pixelsPerUnit, (rect.height / 2f - pivot.y) / pixelsPerUnit, 0f),
            new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f));

        /// <summary>
        /// extrude and meshType are ignored, so vertices is always the rect's quad; in Unity a
        /// Tight sprite gets a mesh fitted to its opaque pixels.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
            => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight);

        /// <summary>pivot is given as a fraction of the rect, and kept in pixels as Unity does.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType)
            => new Sprite
            {
                texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), name = texture?.name
            };
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        /// <summary>
        /// An unknown name makes a new shader here; Unity's Find returns null for a shader it
        /// cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            if (!shaders.TryGetValue(name, out Shader s)) shaders[name] = s = new Shader { name = name };
            return s;
        }


        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
            return id;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<int, Color> colors;
        private readonly Dictionary<int, float> floats;
        private readonly Dictionary<int, Vector4> vectors = new Dictionary<int, Vector4>();

        public Material(Shader shader) { this.shader = shader; colors = new Dictionary<int, Color>(); floats = new Dictionary<int, float>(); }

        /// <summary>
        /// Vectors are not copied here, unlike Unity, which copies every property.
        /// </summary>
        public Material(Material source)
        {
            shader = source.shader; name = source.name;
            colors = new Dictionary<int, Color>(source.colors);
            floats = new Dictionary<int, float>(source.floats);
        }

        public Shader shader { get; set; }
        /// <summary>
        /// True only once a color or float has been set; Unity asks the shader whether it declares
        /// the property.
        /// </summary>
        public bool HasProperty(int id) => colors.ContainsKey(id) || floats.ContainsKey(id);
        public void SetColor(int id, Color c) => colors[id] = c;
        public Color GetColor(int id) => colors.TryGetValue(id, out Color c) ? c : default;
        public void SetFloat(int id, float f) => floats[id] = f;
        public void SetVector(int id, Vector4 v) => vectors[id] = v;
    }

    public class Renderer : Component
    {
        private Material shared;
        private bool ownMaterial;
        public bool enabled { get; set; } = true;
        public int sortingLayerID { get; set; }
        public int sortingOrder { get; set; }

        public Material sharedMaterial { get => shared; set { shared = value; ownMaterial = false; } }

        /// <summary>Reading it gives this renderer its own copy of the shared material.</summary>
        public Material material
        {
            get
            {
                if (!ownMaterial && shared != null) { shared = new Material(shared); ownMaterial = true; }
                return shared;
            }
            set => sharedMaterial = value;
        }

        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        protected Bounds WorldBounds(Bounds local)
        {
            Vector2 min = new Vector2(float.MaxValue, float.MaxValue), max = new Vector2(float.MinValue, float.MinValue);
            for (int i = 0; i < 4; i++)
            {
                var corner = new Vector3(i % 2 == 0 ? local.min.x : local.max.x, i < 2 ? local.min.y : local.max.y, 0f);
                Vector3 w = transform.TransformPoint(corner);
                min = Vector2.Min(min, w);
                max = Vector2.Max(max, w);
            }
            return new Bounds((min + max) * 0.5f, max - min);
        }
    }

    public class SpriteRenderer : Renderer
    {
        private Vector2 drawSize;
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
        public SpriteDrawMode drawMode { get; set; }
        public SpriteMaskInteraction maskInteraction { get; set; }

        /// <summary>The drawn size in a sliced or tiled mode; the sprite's own size otherwise.</summary>
        public Vector2 size
        {
            get => drawMode != SpriteDrawMode.Simple || sprite == null ? drawSize : (Vector2)sprite.bounds.size;
            set => drawSize = value;
        }

        public override Bounds bounds
        {
            get
            {
                if (sprite == null) return new Bounds(transform.position, Vector3.zero);
                Bounds local = sprite.bounds;
                if (drawMode != SpriteDrawMode.Simple) local = new Bounds(Vector3.zero, drawSize);
                return WorldBounds(local);
            }
        }
    }

    public class SpriteMask : Renderer
    {
        public Sprite sprite { get; set; }
        public bool isCustomRangeActive { get; set; }
        public int frontSortingLayerID { get; set; }
        public int frontSortingOrder { get; set; }
        public int backSortingLayerID { get; set; }
        public int backSortingOrder { get; set; }
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] points = new Vector3[0];
        public bool useWorldSpace { get; set; } = true;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; }
        public bool loop { get; set; }

        public int positionCount
        {
            get => points.Length;
            set => Array.Resize(ref points, value);
        }

        public void SetPosition(int index, Vector3 p) => points[index] = p;
        public void SetPositions(Vector3[] positions) => Array.Copy(positions, points, Math.Min(points.Length, positions.Length));
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color color, float time) { this.color = color; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; private set; } = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys { get; private set; } = new GradientAlphaKey[0];
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
    }

    public class Mesh : Object
    {
        public readonly List<Vector3> vertices = new List<Vector3>();
        public readonly List<Color> colors = new List<Color>();
        public readonly List<int> triangles = new List<int>();

        public void MarkDynamic() { }
        public void Clear() { vertices.Clear(); colors.Clear(); triangles.Clear(); }
        public void SetVertices(List<Vector3> v) { vertices.Clear(); vertices.AddRange(v); }
        public void SetColors(List<Color> c) { colors.Clear(); colors.AddRange(c); }
        public void SetTriangles(List<int> t, int submesh, bool calculateBounds = true) { triangles.Clear(); triangles.AddRange(t); }
        public void RecalculateBounds() { }
    }

    public class MeshFilter : Component
    {
        public Mesh mesh { get; set; }
        public Mesh sharedMesh { get => mesh; set => mesh = value; }
    }

    public class MeshRenderer : Renderer { }

    public class Font : Object
    {
        public Material material { get; set; } = new Material((Shader)null);
    }

    [RequireComponent(typeof(MeshRenderer))]
    public class TextMesh : Component
    {
        public string text { get; set; }
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public float characterSize { get; set; } = 1f;
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Object> builtin = new Dictionary<string, Object>();

        public static T GetBuiltinResource<T>(string path) where T : Object, new()
        {
            // Any path makes a new object named after it, where Unity returns only resources it
            // ships.
            if (!builtin.TryGetValue(path, out Object o)) builtin[path] = o = new T { name = path };
            return (T)o;
        }
    }

    /// <summary>The sorting layers the game declares; an unknown name gives 0, the default layer.</summary>
    public static class SortingLayer
    {
        private static readonly List<string> names = new List<string> { "Default" };

        /// <summary>Not Unity's API: the game's set-up declares its layers here.</summary>
        public static void Declare(params string[] layers) { foreach (string l in layers) if (!names.Contains(l)) names.Add(l); }

        /// <summary>
        /// IDs here are indexes in declared order, which GetLayerValueFromID returns as the layer's
        /// value; Unity's IDs are separate unique numbers.
        /// </summary>
        public static int NameToID(string name) { int i = names.IndexOf(name); return i < 0 ? 0 : i; }
        public static string IDToName(int id) => id >= 0 && id < names.Count ? names[id] : "<unknown layer>";
        public static int GetLayerValueFromID(int id) => id;
    }

    public static class LayerMask
    {
        private static readonly List<string> names = new List<string>();

        /// <summary>Not Unity's API: the game's set-up declares its physics layers here, in order.</summary>
        public static void Declare(params string[] layers) { foreach (string l in layers) if (!names.Contains(l)) names.Add(l); }

        /// <summary>
        /// Layers here are numbered from 0 in declared order, unlike Unity, whose built-in layers
        /// take the first numbers.
        /// </summary>
        public static int NameToLayer(string name) => names.IndexOf(name);

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames) { int l = NameToLayer(n); if (l >= 0) mask |= 1 << l; }
            return mask;
        }
    }

    public class Camera : Behaviour
    {
        public static Camera main { get; set; }
        /// <summary>
        /// Starts orthographic with size 10, where a new Unity camera is a perspective one of size
        /// 5, and aspect stays as set rather than following the screen.
        /// </summary>
        public float orthographicSize { get; set; } = 10f;
        public bool orthographic { get; set; } = true;
        public float aspect { get; set; } = 16f / 9f;
    }
}
