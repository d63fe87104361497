// Stand-in for the Unity engine's textures, sprites and PNG conversion: textures hold real pixel arrays;
// nothing is drawn, so what is read back from a render target is blank.
using System;
using System.IO;
using System.IO.Compression;
namespace UnityEngine
{
    /// <summary>
    /// Texture2D keeps its pixels in a single array: LoadImage resizes it through Reinitialize and
    /// fills it through Load, and EncodeToPNG reads it back through GetPixels32, so a PNG that is
    /// loaded and then encoded comes back out as 8-bit RGBA. Sprite.Create only records its
    /// texture, rectangle, pivot and scale.
    /// </summary>
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        internal int m_Width, m_Height;
        public int width => m_Width;
        public int height => m_Height;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    // Pixels are stored row by row from the bottom left, as in the engine.
    public sealed class Texture2D : Texture
    {
        Color32[] _pixels;
        static Texture2D s_white;
        readonly TextureFormat format;
        /// <summary>
        /// The mipChain argument is ignored and no mipmaps are kept, whereas the engine builds a
        /// mip chain when it is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            format = textureFormat;
            Reinitialize(width, height);
        }
        // A 4 x 4 opaque white texture.
        public static Texture2D whiteTexture
        {
            get
            {
                if (s_white) return s_white;
                s_white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                for (int i = 0; i < s_white._pixels.Length; i++) s_white._pixels[i] = new Color32(255, 255, 255, 255);
                return s_white;
            }
        }
        internal void Reinitialize(int width, int height)
        {
            m_Width = Math.Max(1, width); m_Height = Math.Max(1, height);
            _pixels = new Color32[m_Width * m_Height];
            for (int i = 0; i < _pixels.Length; i++) _pixels[i] = Store(default);
        }
        // Formats without an alpha channel read back opaque.
        Color32 Store(Color32 c) { if (format == TextureFormat.RGB24) c.a = 255; return c; }
        Color32[] Pixels => _pixels ?? throw new InvalidOperationException("Texture '" + name + "' is not readable.");
        public Color32[] GetPixels32() => (Color32[])Pixels.Clone();
        internal void Load(Color32[] pixels) => _pixels = pixels;
        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < m_Width && y < m_Height) Pixels[y * m_Width + x] = Store(color);
        }
        // Nothing is uploaded; with makeNoLongerReadable the CPU copy of the pixels is dropped.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            if (makeNoLongerReadable) _pixels = null;
        }
        // Copies the active render target's pixels, which the stand-in never draws: the area reads as blank.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            Color32[] p = Pixels;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int tx = destX + x, ty = destY + y;
                    if (tx >= 0 && ty >= 0 && tx < m_Width && ty < m_Height) p[ty * m_Width + tx] = Store(default);
                }
        }
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        /// <summary>
        /// The depth argument is dropped and this stub has no depth property, whereas the engine's
        /// RenderTexture keeps the depth buffer size it was given.
        /// </summary>
        public RenderTexture(int width, int height, int depth) { m_Width = width; m_Height = height; }
        // The stand-in holds no GPU memory to free.
        public void Release() { }
    }

    public sealed class Sprite : Object
    {
        internal Texture2D texture;
        internal Vector2 pivot;
        internal float pixelsPerUnit;
        public Rect rect { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            if (!texture) throw new ArgumentNullException(nameof(texture));
            if (rect.x < 0 || rect.y < 0 || rect.width <= 0 || rect.height <= 0 || rect.xMax > texture.width || rect.yMax > texture.height)
                throw new ArgumentException("Could not create sprite: the rectangle lies outside the texture.");
            // The pivot is given as a fraction of the rectangle and kept in pixels, as the engine does.
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };
        }
    }

    public static class ImageConversion
    {
        static readonly byte[] s_signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        // Takes the image size from the PNG header and resizes the texture to it; 8-bit, non-interlaced RGB and
        // RGBA images are decoded (rows from the top in the file, from the bottom in the texture), other kinds
        // stay blank. False for anything that is not a PNG.
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            // Only PNG is read here. The engine's LoadImage also decodes JPG data, which this stub
            // rejects by returning false.
            if (tex == null || data == null || data.Length < 33) return false;
            for (int i = 0; i < 8; i++) if (data[i] != s_signature[i]) return false;
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            int width = BigEndian(data, 16), height = BigEndian(data, 20);
            if (width <= 0 || height <= 0) return false;
            tex.Reinitialize(width, height);
            int channels = data[25] == 6 ? 4 : data[25] == 2 ? 3 : 0;
            if (data[24] != 8 || channels == 0 || data[28] != 0) return true;
            var idat = new MemoryStream();
            for (int at = 8; at + 12 <= data.Length;)
            {
                int length = BigEndian(data, at);
                if (data[at + 4] == 'I' && data[at + 5] == 'D' && data[at + 6] == 'A' && data[at + 7] == 'T') idat.Write(data, at + 8, length);
                at += 12 + length;
            }
            idat.Position = 0;
            var raw = new MemoryStream();
            using (var z = new ZLibStream(idat, CompressionMode.Decompress)) z.CopyTo(raw);
            byte[] b = raw.ToArray();
            int stride = width * channels;
            if (b.Length < height * (stride + 1)) return true;
            var pixels = new Color32[width * height];
            var previous = new byte[stride];
            for (int row = 0; row < height; row++)
            {
                int o = row * (stride + 1), filter = b[o++];
                var line = new byte[stride];
                for (int i = 0; i < stride; i++)
                {
                    int left = i >= channels ? line[i - channels] : 0, up = previous[i], corner = i >= channels ? previous[i - channels] : 0;
                    int p = left + up - corner, pa = Math.Abs(p - left), pb = Math.Abs(p - up), pc = Math.Abs(p - corner);
                    int predictor = filter switch { 1 => left, 2 => up, 3 => (left + up) / 2, 4 => pa <= pb && pa <= pc ? left : pb <= pc ? up : corner, _ => 0 };
                    line[i] = (byte)(b[o + i] + predictor);
                }
                for (int x = 0; x < width; x++)
                {
                    int c = x * channels;
                    pixels[(height - 1 - row) * width + x] = new Color32(line[c], line[c + 1], line[c + 2], channels == 4 ? line[c + 3] : (byte)255);
                }
                previous = line;
            }
            tex.Load(pixels);
            return true;
        }

        // A PNG of the texture's pixels (8-bit RGBA, rows from the top).
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            Color32[] pixels = tex.GetPixels32();
            int w = tex.width, h = tex.height;
            var raw = new byte[h * (w * 4 + 1)];
            for (int row = 0; row < h; row++)
            {
                int o = row * (w * 4 + 1) + 1, src = (h - 1 - row) * w;
                for (int x = 0; x < w; x++, o += 4)
                {
                    Color32 c = pixels[src + x];
                    raw[o] = c.r; raw[o + 1] = c.g; raw[o + 2] = c.b; raw[o + 3] = c.a;
                }
            }
            var compressed = new MemoryStream();
            using (var z = new ZLibStream(compressed, CompressionLevel.Optimal, true)) z.Write(raw, 0, raw.Length);
            var png = new MemoryStream();
            png.Write(s_signature);
            var header = new byte[13];
            WriteBigEndian(header, 0, w); WriteBigEndian(header, 4, h);
            header[8] = 8; header[9] = 6; // 8 bits per channel, RGBA
            Chunk(png, "IHDR", header);
            Chunk(png, "IDAT", compressed.ToArray());
            Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        static void Chunk(Stream s, string type, byte[] data)
        {
            var b = new byte[12 + data.Length];
            WriteBigEndian(b, 0, data.Length);
            for (int i = 0; i < 4; i++) b[4 + i] = (byte)type[i];
            Array.Copy(data, 0, b, 8, data.Length);
            WriteBigEndian(b, 8 + data.Length, (int)Crc32(b, 4, 4 + data.Length));
            s.Write(b);
        }
        static uint Crc32(byte[] b, int start, int count)
        {
            uint crc = 0xFFFFFFFF;
            for (int i = start; i < start + count; i++)
            {
                crc ^= b[i];
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            return ~crc;
        }
        static int BigEndian(byte[] b, int i) => b[i] << 24 | b[i + 1] << 16 | b[i + 2] << 8 | b[i + 3];
        static void WriteBigEndian(byte[] b, int i, int v) { b[i] = (byte)(v >> 24); b[i + 1] = (byte)(v >> 16); b[i + 2] = (byte)(v >> 8); b[i + 3] = (byte)v; }
    }
}
