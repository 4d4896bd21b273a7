// Stand-in for UnityEngine: textures, render textures, CPU Graphics.Blit/ReadPixels, GL/QualitySettings/SystemInfo.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror }
    public enum ColorSpace { Linear = 1 }

    // Texels kept on the CPU; 'gpu' is what sampling (Blit) sees, row by row from the bottom.
    public class Texture : Object
    {
        internal Color[] gpu;
        internal bool eightBit, noAlpha;
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public int anisoLevel { get; set; } = 1;

        internal Color Q(Color c)
        {
            if (eightBit) c = new Color(B(c.r), B(c.g), B(c.b), B(c.a));
            if (noAlpha) c.a = 1f;
            return c;
        }
        static float B(float v) => (float)Math.Round(Math.Clamp(v, 0f, 1f) * 255f) / 255f;
        internal int Wrap(int i, int n) => wrapMode switch
        {
            TextureWrapMode.Repeat => (i % n + n) % n,
            TextureWrapMode.Mirror => Mirror((i % (2 * n) + 2 * n) % (2 * n), n),
            _ => Math.Clamp(i, 0, n - 1)
        };
        static int Mirror(int m, int n) => m >= n ? 2 * n - 1 - m : m;
        internal Color Texel(int x, int y) => gpu == null ? default : gpu[Wrap(y, height) * width + Wrap(x, width)];
        // Point or bilinear sample of the uploaded texels at uv, with this texture's wrap mode.
        internal Color Sample(float u, float v)
        {
            float x = u * width, y = v * height;
            // Trilinear falls through to the bilinear path below because this stub keeps no mip
            // levels, whereas Unity also blends between mip levels.
            if (filterMode == FilterMode.Point) return Texel((int)Math.Floor(x), (int)Math.Floor(y));
            x -= .5f; y -= .5f;
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            float fx = x - x0, fy = y - y0;
            Color a = Color.Lerp(Texel(x0, y0), Texel(x0 + 1, y0), fx), b = Color.Lerp(Texel(x0, y0 + 1), Texel(x0 + 1, y0 + 1), fx);
            return Color.Lerp(a, b, fy);
        }
    }

    public sealed class Texture2D : Texture
    {
        Color[] cpu;
        static Texture2D white;
        public TextureFormat format { get; }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        /// <summary>
        /// mipChain and linear are ignored here: no mip levels are made and texels are never
        /// treated as sRGB, whereas Unity allocates mips and samples sRGB textures with conversion
        /// when linear is false.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width; this.height = height; format = textureFormat;
            eightBit = true;
            noAlpha = textureFormat == TextureFormat.RGB24;
            cpu = new Color[width * height];
            for (int i = 0; i < cpu.Length; i++) cpu[i] = Q(default);
            gpu = (Color[])cpu.Clone();
        }
        protected internal override Object StubClone()
        {
            var t = new Texture2D(width, height, format, false) { name = name, filterMode = filterMode, wrapMode = wrapMode, anisoLevel = anisoLevel };
            t.cpu = (Color[])cpu?.Clone(); t.gpu = (Color[])gpu.Clone();
            return t;
        }
        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    var px = new Color[16]; Array.Fill(px, Color.white);
                    white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    white.SetPixels(px); white.Apply();
                }
                return white;
            }
        }

        void Readable()
        {
            if (cpu == null) throw new UnityException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts. You can make the texture readable in the Texture Import Settings.");
        }
        public Color[] GetPixels() { Readable(); return (Color[])cpu.Clone(); }
        public void SetPixels(Color[] colors)
        {
            Readable();
            if (colors == null || colors.Length != cpu.Length) throw new ArgumentException("Texture2D.SetPixels: size of data to be filled was larger than the size of data available in the source array.");
            for (int i = 0; i < cpu.Length; i++) cpu[i] = Q(colors[i]);
        }
        // Uploads the CPU texels; makeNoLongerReadable frees the CPU copy.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            // updateMipmaps is ignored in this stub, whereas Unity regenerates the mip chain on
            // Apply when it is true.
            Readable();
            gpu = (Color[])cpu.Clone();
            if (makeNoLongerReadable) cpu = null;
        }
        // Copies a pixel rectangle of RenderTexture.active into the CPU texels at (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY)
        {
            Readable();
            RenderTexture rt = RenderTexture.active;
            if (rt == null || rt.gpu == null) throw new UnityException("ReadPixels was called without an active, created render target.");
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            if (sx < 0 || sy < 0 || sx + w > rt.width || sy + h > rt.height)
                Debug.LogError("Trying to read pixels out of bounds");
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int rx = sx + x, ry = sy + y, dx = destX + x, dy = destY + y;
                    if (rx >= 0 && ry >= 0 && rx < rt.width && ry < rt.height && dx >= 0 && dy >= 0 && dx < width && dy < height)
                        cpu[dy * width + dx] = Q(rt.gpu[ry * rt.width + rx]);
                }
        }
    }

    public sealed class RenderTexture : Texture
    {
        static readonly List<RenderTexture> free = new();
        bool temporary;
        public static RenderTexture active { get; set; }
        public RenderTextureFormat format { get; }
        public int depth { get; }
        internal RenderTextureReadWrite readWrite;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            this.width = width; this.height = height; this.depth = depth; this.format = format; this.readWrite = readWrite;
            eightBit = format is RenderTextureFormat.ARGB32 or RenderTextureFormat.Default;
            filterMode = FilterMode.Bilinear; wrapMode = TextureWrapMode.Clamp;
        }
        public bool Create() { gpu ??= new Color[width * height]; return true; }

        // Released temporaries with the same description are handed out again, old content included.
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default,
            RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            free.RemoveAll(r => r == null);
            RenderTexture rt = free.Find(r => r.width == width && r.height == height && r.depth == depthBuffer && r.format == format && r.readWrite == readWrite);
            if (rt != null) free.Remove(rt);
            else rt = new RenderTexture(width, height, depthBuffer, format, readWrite) { temporary = true, name = "TempBuffer " + width + "x" + height };
            rt.Create();
            return rt;
        }
        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp == null) return;
            if (!temp.temporary) { Debug.LogError("Attempting to release RenderTexture that was not gotten as a temp buffer"); return; }
            if (!free.Contains(temp)) free.Add(temp);
        }
        internal void Write(int x, int y, Color c) => gpu[y * width + x] = Q(c);
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, Vector2.one, Vector2.zero);
        // Each destination texel samples the source at its centre's uv * scale + offset; dest becomes active.
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null || dest == null) return;
            dest.Create();
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.Write(x, y, source == null ? default : source.Sample((x + .5f) / dest.width * scale.x + offset.x, (y + .5f) / dest.height * scale.y + offset.y));
            RenderTexture.active = dest;
        }
    }

    // Colour conversions are the identity here: sRGB encode on write and decode on read cancel out.
    public static class GL { public static bool sRGBWrite { get; set; } = true; }
    /// <summary>
    /// This stub always reports Linear, whereas Unity reports the project's colour space, which can
    /// also be Gamma.
    /// </summary>
    public static class QualitySettings { public static ColorSpace activeColorSpace => ColorSpace.Linear; }

    public static class SystemInfo
    {
        // Host setting: a real device by default, GraphicsDeviceType.Null for a dedicated server.
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Vulkan;
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4, Vulkan = 21 }
}
