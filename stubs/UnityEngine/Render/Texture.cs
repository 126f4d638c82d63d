// Stand-in for UnityEngine's Texture, Texture2D, Sprite and ImageConversion (engine not available here):
// real pixel storage (RGBA32, row 0 at the bottom) and a small PNG decoder (8-bit grey/RGB/RGBA, palette and grey at 1-8 bits).
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point = 0, Bilinear = 1 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }

    public class Texture : Object
    {
        public virtual int width { get; }
        public virtual int height { get; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
    }

    public sealed class Texture2D : Texture
    {
        static Texture2D _white;
        int _w, _h;
        Color32[] _pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture dimensions must be positive");
            format = textureFormat;
            Resize(width, height);
            name = "";
        }

        public TextureFormat format { get; private set; }
        public override int width { get => _w; }
        public override int height { get => _h; }

        public static Texture2D whiteTexture => _white != null ? _white : (_white = Solid(new Color32(255, 255, 255, 255), "UnityWhite"));

        static Texture2D Solid(Color32 c, string n)
        {
            var t = new Texture2D(4, 4) { name = n };
            for (int i = 0; i < t._pixels.Length; i++) t._pixels[i] = c;
            return t;
        }

        internal override void OnCloned() => _pixels = (Color32[])_pixels.Clone();
        internal void Resize(int w, int h) { _w = w; _h = h; _pixels = new Color32[w * h]; }
        internal void SetRaw(int w, int h, Color32[] px, TextureFormat fmt) { _w = w; _h = h; _pixels = px; format = fmt; }

        static Color ToColor(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
        static byte B(float f) => (byte)Math.Round((f < 0f ? 0f : f > 1f ? 1f : f) * 255f);
        static Color32 ToColor32(Color c) => new Color32(B(c.r), B(c.g), B(c.b), B(c.a));

        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < _w && y < _h) _pixels[y * _w + x] = ToColor32(color); }

        /// <summary>
        /// miplevel is ignored here, as in SetPixels and GetPixels32. There are no mipmaps, so any
        /// level returns the full-size pixels, where Unity returns the smaller level.
        /// </summary>
        public Color[] GetPixels(int miplevel = 0)
        {
            var r = new Color[_pixels.Length];
            for (int i = 0; i < r.Length; i++) r[i] = ToColor(_pixels[i]);
            return r;
        }

        public Color32[] GetPixels32(int miplevel = 0) => (Color32[])_pixels.Clone();

        public void SetPixels(Color[] colors, int miplevel = 0)
        {
            if (colors == null || colors.Length < _pixels.Length) throw new ArgumentException("Texture2D.SetPixels: size of data to be filled was larger than the array");
            for (int i = 0; i < _pixels.Length; i++) _pixels[i] = ToColor32(colors[i]);
        }

        public void SetPixels32(Color32[] colors, int miplevel = 0)
        {
            if (colors == null || colors.Length < _pixels.Length) throw new ArgumentException("Texture2D.SetPixels32: size of data to be filled was larger than the array");
            Array.Copy(colors, _pixels, _pixels.Length);
        }

        /// <summary>
        /// Empty: pixel writes already land in storage, so nothing needs uploading.
        /// makeNoLongerReadable is ignored, unlike Unity, where later reads of such a texture
        /// throw.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public sealed class Sprite : Object
    {
        Sprite() { }
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            if (texture == null) return null;
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, name = "" };
        }
    }

    public static class ImageConversion
    {
        /// <summary>
        /// Decodes PNG only, so JPEG data returns false where Unity loads it. markNonReadable is
        /// ignored.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            if (tex == null || data == null) return false;
            try
            {
                Color32[] px = DecodePng(data, out int w, out int h, out bool alpha);
                if (px == null) return false;
                tex.SetRaw(w, h, px, alpha ? TextureFormat.RGBA32 : TextureFormat.RGB24);
                return true;
            }
            catch (Exception) { return false; }
        }

        static int BE(byte[] b, int o) => (b[o] << 24) | (b[o + 1] << 16) | (b[o + 2] << 8) | b[o + 3];

        static Color32[] DecodePng(byte[] d, out int w, out int h, out bool alpha)
        {
            w = h = 0; alpha = false;
            byte[] sig = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (d.Length < 33) return null;
            for (int i = 0; i < 8; i++) if (d[i] != sig[i]) return null;
            int depth = 0, type = 0, interlace = 0;
            byte[] pal = null, trns = null;
            var idat = new MemoryStream();
            int p = 8;
            while (p + 8 <= d.Length)
            {
                int len = BE(d, p);
                string kind = System.Text.Encoding.ASCII.GetString(d, p + 4, 4);
                int o = p + 8;
                if (len < 0 || o + len > d.Length) return null;
                if (kind == "IHDR") { w = BE(d, o); h = BE(d, o + 4); depth = d[o + 8]; type = d[o + 9]; interlace = d[o + 12]; }
                else if (kind == "PLTE") { pal = new byte[len]; Array.Copy(d, o, pal, 0, len); }
                else if (kind == "tRNS") { trns = new byte[len]; Array.Copy(d, o, trns, 0, len); }
                else if (kind == "IDAT") idat.Write(d, o, len);
                else if (kind == "IEND") break;
                p = o + len + 4;
            }
            // Interlaced images give null here, and so do 16-bit samples at the depth check below,
            // so LoadImage returns false for PNGs that Unity loads.
            if (w <= 0 || h <= 0 || interlace != 0) return null;
            int channels = type == 0 ? 1 : type == 2 ? 3 : type == 3 ? 1 : type == 4 ? 2 : type == 6 ? 4 : 0;
            if (channels == 0) return null;
            bool low = depth == 1 || depth == 2 || depth == 4;
            if (!(depth == 8 || (low && (type == 0 || type == 3)))) return null;
            if (type == 3 && pal == null) return null;
            int bpp = Math.Max(1, channels * depth / 8);
            int stride = (w * channels * depth + 7) / 8;
            byte[] raw = new byte[(stride + 1) * h];
            idat.Position = 0;
            using (var z = new ZLibStream(idat, CompressionMode.Decompress))
            {
                int got = 0, n;
                while (got < raw.Length && (n = z.Read(raw, got, raw.Length - got)) > 0) got += n;
                if (got < raw.Length) return null;
            }
            byte[] prev = new byte[stride], cur = new byte[stride];
            var px = new Color32[w * h];
            alpha = type == 4 || type == 6 || trns != null;
            for (int y = 0; y < h; y++)
            {
                int f = raw[y * (stride + 1)];
                Array.Copy(raw, y * (stride + 1) + 1, cur, 0, stride);
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= bpp ? cur[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
                    int add;
                    switch (f)
                    {
                        case 0: add = 0; break;
                        case 1: add = a; break;
                        case 2: add = b; break;
                        case 3: add = (a + b) >> 1; break;
                        case 4: { int pp = a + b - c, pa = Math.Abs(pp - a), pb = Math.Abs(pp - b), pc = Math.Abs(pp - c); add = pa <= pb && pa <= pc ? a : pb <= pc ? b : c; break; }
                        default: return null;
                    }
                    cur[i] = (byte)(cur[i] + add);
                }
                int row = (h - 1 - y) * w;
                for (int x = 0; x < w; x++)
                {
                    Color32 col;
                    if (low)
                    {
                        int bit = x * depth, v = (cur[bit >> 3] >> (8 - depth - (bit & 7))) & ((1 << depth) - 1);
                        col = type == 3 ? Pal(pal, trns, v) : Grey(v * 255 / ((1 << depth) - 1), trns, v);
                    }
                    else
                    {
                        int i = x * channels;
                        switch (type)
                        {
                            case 0: col = Grey(cur[i], trns, cur[i]); break;
                            case 2:
                                byte ta = 255;
                                if (trns != null && trns.Length >= 6 && trns[1] == cur[i] && trns[3] == cur[i + 1] && trns[5] == cur[i + 2]) ta = 0;
                                col = new Color32(cur[i], cur[i + 1], cur[i + 2], ta); break;
                            case 3: col = Pal(pal, trns, cur[i]); break;
                            case 4: col = new Color32(cur[i], cur[i], cur[i], cur[i + 1]); break;
                            default: col = new Color32(cur[i], cur[i + 1], cur[i + 2], cur[i + 3]); break;
                        }
                    }
                    px[row + x] = col;
                }
                var t = prev; prev = cur; cur = t;
            }
            return px;
        }

        static Color32 Grey(int g, byte[] trns, int sample)
        {
            byte a = trns != null && trns.Length >= 2 && ((trns[0] << 8) | trns[1]) == sample ? (byte)0 : (byte)255;
            return new Color32((byte)g, (byte)g, (byte)g, a);
        }

        static Color32 Pal(byte[] pal, byte[] trns, int i)
        {
            if (i * 3 + 2 >= pal.Length) return new Color32(0, 0, 0, 255);
            byte a = trns != null && i < trns.Length ? trns[i] : (byte)255;
            return new Color32(pal[i * 3], pal[i * 3 + 1], pal[i * 3 + 2], a);
        }
    }
}
