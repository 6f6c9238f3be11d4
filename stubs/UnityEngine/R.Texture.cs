// Stand-in for UnityEngine's textures, sprites and ImageConversion: pixels are kept in memory; images decode through StbImageSharp.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, ARGB32 = 5, RGB24 = 3, RGBA32 = 4, RGBAHalf = 17, RGBAFloat = 20 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, ARGBFloat = 11 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public partial class Texture : Object
    {
        public Texture() { }
        public Texture(IntPtr p) : base(p) { }
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    /// <summary>Pixels are held row by row from the bottom, as in Unity; Apply has nothing to upload.</summary>
    public partial class Texture2D : Texture
    {
        internal Color[] m_pixels = new Color[0];

        public Texture2D(IntPtr p) : base(p) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException($"Texture2D: invalid size {width}x{height}");
            Resize(width, height); format = textureFormat;
        }

        public TextureFormat format { get; private set; }

        internal void Resize(int w, int h) { width = w; height = h; m_pixels = new Color[w * h]; }

        public void SetPixel(int x, int y, Color c) { if (m_pixels.Length > 0) m_pixels[Index(y, height) * width + Index(x, width)] = c; }
        public Color GetPixel(int x, int y) => m_pixels.Length == 0 ? default : m_pixels[Index(y, height) * width + Index(x, width)];
        private int Index(int v, int size) => wrapMode == TextureWrapMode.Repeat ? ((v % size) + size) % size : Math.Clamp(v, 0, size - 1);

        public void SetPixels32(Il2CppStructArray<Color32> colors)
        {
            if (colors == null || colors.Length != m_pixels.Length) throw new ArgumentException($"Texture2D.SetPixels32: {colors?.Length ?? 0} colors for {m_pixels.Length} pixels");
            for (int i = 0; i < m_pixels.Length; i++) m_pixels[i] = colors[i];
        }

        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        /// <summary>
        /// makeNoLongerReadable is ignored, so GetPixel keeps working; Unity drops the CPU copy of
        /// the pixels.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        /// <summary>Copies from the active RenderTexture; render output is not rebuilt, so the copied pixels are clear.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            // Only the size of source is used, and its x and y are ignored; Unity reads from that
            // position on the active target.
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    if (destX + x >= 0 && destX + x < width && destY + y >= 0 && destY + y < height) m_pixels[(destY + y) * width + destX + x] = Color.clear;
        }

        /// <summary>Decodes PNG/JPG/BMP/TGA/GIF data into this texture; false (texture unchanged) when the data is not an image.</summary>
        internal bool Decode(byte[] data)
        {
            StbImageSharp.ImageResult img;
            try { img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (img == null || img.Width <= 0 || img.Height <= 0) return false;
            Resize(img.Width, img.Height);
            // The format here is always RGBA32, whatever the image type; Unity's LoadImage gives a
            // JPG texture RGB24.
            format = TextureFormat.RGBA32;
            // Image rows run top-down; Unity's run bottom-up.
            for (int y = 0; y < img.Height; y++)
                for (int x = 0; x < img.Width; x++)
                {
                    int s = ((img.Height - 1 - y) * img.Width + x) * 4;
                    m_pixels[y * img.Width + x] = new Color32(img.Data[s], img.Data[s + 1], img.Data[s + 2], img.Data[s + 3]);
                }
            return true;
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, Il2CppStructArray<byte> data) => LoadImage(tex, data, false);
        public static bool LoadImage(Texture2D tex, Il2CppStructArray<byte> data, bool markNonReadable)
        {
            if (tex == null) throw new NullReferenceException("ImageConversion.LoadImage: texture is null");
            // markNonReadable is ignored here. Besides PNG and JPG, which Unity's LoadImage reads,
            // data such as BMP, TGA or GIF also decodes here and would fail in Unity.
            return data != null && data.Length > 0 && tex.Decode(data.ToArray());
        }
    }

    /// <summary>A render target: it keeps its size and format; what would be drawn into it is not rebuilt.</summary>
    public partial class RenderTexture : Texture
    {
        /// <summary>
        /// Released temporaries stay in this pool for good; Unity frees pooled temporaries that go
        /// unused for a few frames.
        /// </summary>
        private static readonly List<RenderTexture> s_pool = new();

        public RenderTexture(IntPtr p) : base(p) { }
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { this.width = width; this.height = height; this.depth = depth; this.format = format; }

        internal int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public static RenderTexture active { get; set; }

        /// <summary>Reuses a released temporary of the same size and format, else makes one.</summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            var rt = s_pool.FirstOrDefault(r => r && r.width == width && r.height == height && r.depth == depthBuffer && r.format == format);
            if (rt != null) { s_pool.Remove(rt); return rt; }
            return new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer" };
        }
        public static void ReleaseTemporary(RenderTexture temp) { if (temp && !s_pool.Contains(temp)) s_pool.Add(temp); }
    }

    public partial class Sprite : Object
    {
        public Sprite(IntPtr p) : base(p) { }
        internal Texture2D texture { get; private set; }
        internal Rect rect { get; private set; }
        internal Vector2 pivot { get; private set; }
        internal float pixelsPerUnit { get; private set; }

        /// <summary>pivot is normalised (0..1) over the rect, as in Unity's Create; the sprite's pivot property is in pixels.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => new(IntPtr.Zero) { texture = texture, rect = rect, pivot = new(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };

        /// <summary>Local box in world units, around the pivot.</summary>
        public Bounds bounds
        {
            get
            {
                var size = new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f);
                var center = new Vector3((rect.width * 0.5f - pivot.x) / pixelsPerUnit, (rect.height * 0.5f - pivot.y) / pixelsPerUnit, 0f);
                return new Bounds(center, size);
            }
        }
    }
}
