// Stand-in for the game engine's textures, render textures, Graphics, GL and ImageConversion (UnityEngine): pixels kept in memory, PNG read/written, nothing drawn; see README.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Unity.Collections;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, RHalf = 15, RGBAHalf = 17, RGBAFloat = 20 }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7, ARGBFloat = 11 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }

    public class Texture : Object
    {
        internal int m_Width, m_Height;
        public virtual int width { get => m_Width; set => m_Width = value; }
        public virtual int height { get => m_Height; set => m_Height = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public TextureWrapMode wrapMode { get => wrapModeU; set { wrapModeU = value; wrapModeV = value; } }
    }

    /// <summary>A texture whose pixels live in memory as linear floats, row 0 at the bottom as in the engine.</summary>
    public class Texture2D : Texture
    {
        internal Color[] m_Pixels;
        public TextureFormat format { get; private set; }
        /// <summary>
        /// Always true here, while in Unity a texture is not readable after Apply with
        /// makeNoLongerReadable set or when imported without read/write access.
        /// </summary>
        public bool isReadable => true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture dimensions must be positive");
            m_Width = width; m_Height = height; format = textureFormat;
            m_Pixels = new Color[width * height];
        }

        static Texture2D s_White, s_Black;
        public static Texture2D whiteTexture => s_White ??= Solid("UnityWhite", Color.white);
        public static Texture2D blackTexture => s_Black ??= Solid("UnityBlack", Color.black);
        static Texture2D Solid(string name, Color color)
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name, hideFlags = HideFlags.HideAndDontSave };
            Array.Fill(t.m_Pixels, color); return t;
        }

        internal void Resize(int width, int height) { m_Width = width; m_Height = height; m_Pixels = new Color[width * height]; }

        /// <summary>
        /// In this stub the Apply overloads do nothing, and makeNoLongerReadable is ignored. In
        /// Unity, Apply uploads the pixels to the GPU, and makeNoLongerReadable drops the CPU copy.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        public Color GetPixel(int x, int y) => m_Pixels[Wrap(y, m_Height, wrapModeV) * m_Width + Wrap(x, m_Width, wrapModeU)];
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < m_Width && y < m_Height) m_Pixels[y * m_Width + x] = Quantize(color); }
        public Color[] GetPixels() => (Color[])m_Pixels.Clone();
        /// <summary>
        /// The mip level is ignored in this stub and mip 0 is always returned, unlike Unity, which
        /// returns the smaller pixel array of the requested mip.
        /// </summary>
        public Color[] GetPixels(int miplevel) => GetPixels();
        public Color32[] GetPixels32() { var r = new Color32[m_Pixels.Length]; for (int i = 0; i < r.Length; i++) r[i] = m_Pixels[i]; return r; }
        public Color32[] GetPixels32(int miplevel) => GetPixels32();
        public void SetPixels(Color[] colors) { Check(colors.Length); for (int i = 0; i < colors.Length; i++) m_Pixels[i] = Quantize(colors[i]); }
        /// <summary>
        /// The mip level is ignored and mip 0 is written, unlike Unity, which writes the requested
        /// mip.
        /// </summary>
        public void SetPixels(Color[] colors, int miplevel) => SetPixels(colors);
        public void SetPixels32(Color32[] colors) { Check(colors.Length); for (int i = 0; i < colors.Length; i++) m_Pixels[i] = colors[i]; }
        public void SetPixels32(Color32[] colors, int miplevel) => SetPixels32(colors);
        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors)
        {
            if (colors.Length < blockWidth * blockHeight || x < 0 || y < 0 || x + blockWidth > m_Width || y + blockHeight > m_Height) throw new ArgumentException("SetPixels32 block is outside the texture or the array is too small");
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++) m_Pixels[(y + j) * m_Width + x + i] = colors[j * blockWidth + i];
        }
        /// <summary>Raw data in the texture's format for mip 0 (other mips are not kept).</summary>
        public void SetPixelData<T>(T[] data, int mipLevel, int sourceDataStartIndex = 0) where T : struct
        {
            // A call for any mip other than 0 is silently dropped here, while Unity writes that
            // mip's data.
            if (mipLevel != 0) return;
            var bytes = System.Runtime.InteropServices.MemoryMarshal.AsBytes(data.AsSpan(sourceDataStartIndex)).ToArray();
            LoadRawTextureData(bytes);
        }
        void Check(int length) { if (length != m_Pixels.Length) throw new ArgumentException("Array size must match the texture size"); }

        static int Wrap(int i, int n, TextureWrapMode mode) => mode == TextureWrapMode.Repeat ? ((i % n) + n) % n : Math.Clamp(i, 0, n - 1);

        public Color GetPixelBilinear(float u, float v)
        {
            float x = u * m_Width - 0.5f, y = v * m_Height - 0.5f;
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y); float fx = x - x0, fy = y - y0;
            Color a = GetPixel(x0, y0), b = GetPixel(x0 + 1, y0), c = GetPixel(x0, y0 + 1), d = GetPixel(x0 + 1, y0 + 1);
            return Color.LerpUnclamped(Color.LerpUnclamped(a, b, fx), Color.LerpUnclamped(c, d, fx), fy);
        }

        /// <summary>Stores a colour as the format would hold it (8-bit formats round, half formats round to half).</summary>
        internal Color Quantize(Color c)
        {
            switch (format)
            {
                case TextureFormat.RGB24: case TextureFormat.RGBA32:
                    return (Color)(Color32)c;
                case TextureFormat.RHalf: case TextureFormat.RGBAHalf:
                    return new Color((float)(Half)c.r, (float)(Half)c.g, (float)(Half)c.b, (float)(Half)c.a);
                default: return c;
            }
        }

        internal int BytesPerPixel => format switch
        {
            TextureFormat.RHalf => 2,
            TextureFormat.RGB24 => 3,
            TextureFormat.RGBAHalf => 8,
            TextureFormat.RGBAFloat => 16,
            _ => 4,
        };

        public byte[] GetRawTextureData()
        {
            int bpp = BytesPerPixel; var bytes = new byte[m_Pixels.Length * bpp];
            for (int i = 0; i < m_Pixels.Length; i++) WritePixel(bytes.AsSpan(i * bpp, bpp), m_Pixels[i]);
            return bytes;
        }
        /// <summary>
        /// Returns a Temp copy in this stub. In Unity the returned array points straight at the
        /// texture's memory, so writes to it change the texture.
        /// </summary>
        public NativeArray<T> GetRawTextureData<T>() where T : struct
            => new NativeArray<T>(System.Runtime.InteropServices.MemoryMarshal.Cast<byte, T>(GetRawTextureData()).ToArray(), Allocator.Temp);

        public void LoadRawTextureData(byte[] data)
        {
            int bpp = BytesPerPixel;
            if (data == null || data.Length < m_Pixels.Length * bpp) throw new UnityException("LoadRawTextureData: not enough data provided (will result in overread).");
            for (int i = 0; i < m_Pixels.Length; i++) m_Pixels[i] = ReadPixel(data.AsSpan(i * bpp, bpp));
        }

        void WritePixel(Span<byte> o, Color c)
        {
            Color32 b = c;
            switch (format)
            {
                case TextureFormat.RGB24: o[0] = b.r; o[1] = b.g; o[2] = b.b; break;
                case TextureFormat.RGBA32: o[0] = b.r; o[1] = b.g; o[2] = b.b; o[3] = b.a; break;
                case TextureFormat.RHalf: BitConverter.TryWriteBytes(o, (Half)c.r); break;
                case TextureFormat.RGBAHalf: for (int k = 0; k < 4; k++) BitConverter.TryWriteBytes(o[(k * 2)..], (Half)c[k]); break;
                case TextureFormat.RGBAFloat: for (int k = 0; k < 4; k++) BitConverter.TryWriteBytes(o[(k * 4)..], c[k]); break;
            }
        }

        Color ReadPixel(ReadOnlySpan<byte> i)
        {
            switch (format)
            {
                case TextureFormat.RGB24: return new Color32(i[0], i[1], i[2], 255);
                case TextureFormat.RGBA32: return new Color32(i[0], i[1], i[2], i[3]);
                case TextureFormat.RHalf: return new Color((float)BitConverter.ToHalf(i), 0, 0, 1);
                case TextureFormat.RGBAHalf: return new Color((float)BitConverter.ToHalf(i), (float)BitConverter.ToHalf(i[2..]), (float)BitConverter.ToHalf(i[4..]), (float)BitConverter.ToHalf(i[6..]));
                case TextureFormat.RGBAFloat: return new Color(BitConverter.ToSingle(i), BitConverter.ToSingle(i[4..]), BitConverter.ToSingle(i[8..]), BitConverter.ToSingle(i[12..]));
            }
            return default;
        }

        /// <summary>Copies from the active render texture (ReadPixels reads what RenderTexture.active holds).</summary>
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            // With no active render texture, Unity reads from the screen. In this stub every
            // copied pixel is then default, which is transparent black.
            var rt = RenderTexture.active;
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int dx = destX + x, dy = destY + y;
                    if (dx < 0 || dy < 0 || dx >= m_Width || dy >= m_Height) continue;
                    m_Pixels[dy * m_Width + dx] = Quantize(rt != null ? rt.Pixel(sx + x, sy + y) : default);
                }
        }

        public bool LoadImage(byte[] data) => ImageConversion.LoadImage(this, data, false);
        /// <summary>
        /// markNonReadable is ignored here, while Unity frees the CPU copy when it is true.
        /// </summary>
        public bool LoadImage(byte[] data, bool markNonReadable) => ImageConversion.LoadImage(this, data, markNonReadable);
        public byte[] EncodeToPNG() => ImageConversion.EncodeToPNG(this);
    }

    public enum CubemapFace { Unknown = -1, PositiveX = 0, NegativeX = 1, PositiveY = 2, NegativeY = 3, PositiveZ = 4, NegativeZ = 5 }

    public sealed class Cubemap : Texture
    {
        readonly Color[][] _faces = new Color[6][];
        /// <summary>
        /// The format argument is ignored in this stub, so face pixels are kept as given, with no
        /// rounding to the format.
        /// </summary>
        public Cubemap(int width, TextureFormat format, bool mipChain) { m_Width = m_Height = width; for (int f = 0; f < 6; f++) _faces[f] = new Color[width * width]; }
        public void SetPixels(Color[] colors, CubemapFace face)
        {
            if (face == CubemapFace.Unknown || colors.Length != m_Width * m_Width) throw new ArgumentException("Cubemap face size mismatch");
            Array.Copy(colors, _faces[(int)face], colors.Length);
        }
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public struct RenderTextureDescriptor
    {
        public int width { get; set; }
        public int height { get; set; }
    }

    /// <summary>A render target that keeps a pixel buffer: cleared by GL.Clear, written by Graphics.Blit, read by Texture2D.ReadPixels. Cameras draw nothing into it.</summary>
    public class RenderTexture : Texture
    {
        internal Color[] m_Pixels;
        static readonly List<RenderTexture> Pool = new();

        internal RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        { m_Width = width; m_Height = height; Depth = depth; Format = format; m_Pixels = new Color[width * height]; }

        public static RenderTexture active { get; set; }
        internal readonly int Depth;
        internal readonly RenderTextureFormat Format;

        internal Color Pixel(int x, int y) => x < 0 || y < 0 || x >= m_Width || y >= m_Height ? default : m_Pixels[y * m_Width + x];

        /// <summary>
        /// readWrite is ignored in this stub. A reused buffer is cleared to zero, while Unity gives
        /// no guarantee about the contents of a reused temporary.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            for (int i = 0; i < Pool.Count; i++)
            {
                var rt = Pool[i];
                if (rt == null) { Pool.RemoveAt(i--); continue; }
                if (rt.m_Width == width && rt.m_Height == height && rt.Depth == depthBuffer && rt.Format == format)
                { Pool.RemoveAt(i); Array.Clear(rt.m_Pixels); return rt; }
            }
            return new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer" };
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp == null || Pool.Contains(temp)) return;
            if (active == temp) active = null;
            // Released textures stay in this pool forever, while Unity frees temporaries that go
            // unused for a few frames.
            Pool.Add(temp);
        }
    }

    public static class Graphics
    {
        /// <summary>Copies the source's pixels into the destination (materials are not run).</summary>
        public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, null, -1);
        public static void Blit(Texture source, RenderTexture dest, Material mat) => Blit(source, dest, mat, -1);
        /// <summary>
        /// mat and pass are ignored in this stub, so no shader runs. A null dest writes into
        /// RenderTexture.active, while Unity blits to the screen. Unlike Unity,
        /// RenderTexture.active is not changed afterwards.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass)
        {
            var target = dest ?? RenderTexture.active;
            if (target == null || source == null) return;
            for (int y = 0; y < target.m_Height; y++)
                for (int x = 0; x < target.m_Width; x++)
                {
                    float u = (x + 0.5f) / target.m_Width, v = (y + 0.5f) / target.m_Height;
                    target.m_Pixels[y * target.m_Width + x] = source switch
                    {
                        Texture2D t => t.GetPixelBilinear(u, v),
                        RenderTexture r => r.Pixel((int)(u * r.m_Width), (int)(v * r.m_Height)),
                        _ => default,
                    };
                }
        }
    }

    public static class GL
    {
        /// <summary>Clears the active render texture's colour (depth is not kept).</summary>
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor)
        {
            var rt = RenderTexture.active;
            if (clearColor && rt != null) Array.Fill(rt.m_Pixels, backgroundColor);
        }
    }

    /// <summary>PNG reading and writing for Texture2D (8/16-bit greyscale, RGB, palette, with or without alpha; non-interlaced).</summary>
    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        /// <summary>
        /// Only PNG is decoded in this stub, so JPEG data makes this return false, while Unity
        /// loads both. The texture keeps its own format here, and markNonReadable is ignored.
        /// </summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || data == null) return false;
            try
            {
                if (!DecodePng(data, out int w, out int h, out Color32[] pixels)) return false;
                tex.Resize(w, h);
                for (int i = 0; i < pixels.Length; i++) tex.m_Pixels[i] = tex.Quantize(pixels[i]);
                return true;
            }
            catch (Exception) { return false; }
        }

        public static byte[] EncodeToPNG(Texture2D tex)
        {
            int w = tex.width, h = tex.height;
            var raw = new MemoryStream();
            for (int y = h - 1; y >= 0; y--)
            {
                raw.WriteByte(0);
                for (int x = 0; x < w; x++) { Color32 c = tex.m_Pixels[y * w + x]; raw.WriteByte(c.r); raw.WriteByte(c.g); raw.WriteByte(c.b); raw.WriteByte(c.a); }
            }
            var z = new MemoryStream();
            using (var zs = new ZLibStream(z, CompressionLevel.Fastest, true)) raw.WriteTo(zs);
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var ihdr = new byte[13];
            WriteBE(ihdr, 0, w); WriteBE(ihdr, 4, h); ihdr[8] = 8; ihdr[9] = 6;
            Chunk(png, "IHDR", ihdr); Chunk(png, "IDAT", z.ToArray()); Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        static void WriteBE(byte[] b, int o, int v) { b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v; }
        static int ReadBE(byte[] b, int o) => b[o] << 24 | b[o + 1] << 16 | b[o + 2] << 8 | b[o + 3];

        static void Chunk(Stream s, string type, byte[] data)
        {
            var head = new byte[8]; WriteBE(head, 0, data.Length);
            for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
            s.Write(head); s.Write(data);
            uint crc = Crc(Crc(0xFFFFFFFFu, head, 4, 4), data, 0, data.Length) ^ 0xFFFFFFFFu;
            var tail = new byte[4]; WriteBE(tail, 0, (int)crc); s.Write(tail);
        }

        static uint[] s_Crc;
        static uint Crc(uint crc, byte[] data, int start, int length)
        {
            if (s_Crc == null)
            {
                var table = new uint[256];
                for (uint n = 0; n < 256; n++) { uint c = n; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1; table[n] = c; }
                s_Crc = table;
            }
            for (int i = start; i < start + length; i++) crc = s_Crc[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
            return crc;
        }

        static bool DecodePng(byte[] data, out int width, out int height, out Color32[] pixels)
        {
            width = height = 0; pixels = null;
            byte[] sig = { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (data.Length < 8) return false;
            for (int i = 0; i < 8; i++) if (data[i] != sig[i]) return false;
            int depth = 0, type = 0, interlace = 0; byte[] palette = null, trns = null; var idat = new MemoryStream();
            for (int p = 8; p + 8 <= data.Length;)
            {
                int len = ReadBE(data, p); string kind = System.Text.Encoding.ASCII.GetString(data, p + 4, 4); int body = p + 8;
                if (len < 0 || body + len > data.Length) return false;
                switch (kind)
                {
                    case "IHDR": width = ReadBE(data, body); height = ReadBE(data, body + 4); depth = data[body + 8]; type = data[body + 9]; interlace = data[body + 12]; break;
                    case "PLTE": palette = data.AsSpan(body, len).ToArray(); break;
                    case "tRNS": trns = data.AsSpan(body, len).ToArray(); break;
                    case "IDAT": idat.Write(data, body, len); break;
                }
                if (kind == "IEND") break;
                p = body + len + 4;
            }
            if (width <= 0 || height <= 0 || interlace != 0) return false;
            int channels = type switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
            if (channels == 0 || (depth != 8 && depth != 16 && !(depth < 8 && (type == 0 || type == 3)))) return false;
            idat.Position = 0;
            var raw = new MemoryStream();
            using (var zs = new ZLibStream(idat, CompressionMode.Decompress)) zs.CopyTo(raw);
            var bytes = raw.ToArray();
            int bitsPerPixel = channels * depth, stride = (width * bitsPerPixel + 7) / 8, bpp = Math.Max(1, bitsPerPixel / 8);
            if (bytes.Length < (stride + 1) * height) return false;
            var prev = new byte[stride]; var cur = new byte[stride];
            pixels = new Color32[width * height];
            for (int y = 0; y < height; y++)
            {
                int filter = bytes[y * (stride + 1)];
                Buffer.BlockCopy(bytes, y * (stride + 1) + 1, cur, 0, stride);
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= bpp ? cur[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
                    cur[i] = filter switch
                    {
                        0 => cur[i],
                        1 => (byte)(cur[i] + a),
                        2 => (byte)(cur[i] + b),
                        3 => (byte)(cur[i] + ((a + b) >> 1)),
                        4 => (byte)(cur[i] + Paeth(a, b, c)),
                        _ => throw new InvalidDataException("PNG filter"),
                    };
                }
                int row = height - 1 - y;
                for (int x = 0; x < width; x++) pixels[row * width + x] = Sample(cur, x, channels, depth, type, palette, trns);
                (prev, cur) = (cur, prev);
            }
            return true;
        }

        static int Paeth(int a, int b, int c) { int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c); return pa <= pb && pa <= pc ? a : pb <= pc ? b : c; }

        static Color32 Sample(byte[] row, int x, int channels, int depth, int type, byte[] palette, byte[] trns)
        {
            int V(int ch)
            {
                if (depth == 8) return row[x * channels + ch];
                if (depth == 16) return row[(x * channels + ch) * 2];
                int bit = x * depth, v = (row[bit >> 3] >> (8 - depth - (bit & 7))) & ((1 << depth) - 1);
                return type == 3 ? v : v * 255 / ((1 << depth) - 1);
            }
            switch (type)
            {
                case 0: { byte g = (byte)V(0); return new Color32(g, g, g, 255); }
                case 2: return new Color32((byte)V(0), (byte)V(1), (byte)V(2), 255);
                case 3:
                {
                    int i = V(0);
                    byte alpha = trns != null && i < trns.Length ? trns[i] : (byte)255;
                    return palette != null && i * 3 + 2 < palette.Length ? new Color32(palette[i * 3], palette[i * 3 + 1], palette[i * 3 + 2], alpha) : new Color32(0, 0, 0, alpha);
                }
                case 4: { byte g = (byte)V(0); return new Color32(g, g, g, (byte)V(1)); }
                default: return new Color32((byte)V(0), (byte)V(1), (byte)V(2), (byte)V(3));
            }
        }
    }

    /// <summary>GPU buffer stand-in: keeps the bytes it was filled with.</summary>
    public sealed class GraphicsBuffer : IDisposable
    {
        internal byte[] Data = Array.Empty<byte>();
        internal GraphicsBuffer() { }
        public void Dispose() { Data = Array.Empty<byte>(); }
    }
}

namespace UnityEngine.Rendering
{
    public static class AsyncGPUReadback
    {
        /// <summary>
        /// The request completes at once, with a copy of the buffer bytes, while Unity's readback
        /// finishes asynchronously some frames later.
        /// </summary>
        public static AsyncGPUReadbackRequest Request(GraphicsBuffer src) => new AsyncGPUReadbackRequest((byte[])src.Data.Clone());
    }

    public struct AsyncGPUReadbackRequest
    {
        readonly byte[] _data;
        internal AsyncGPUReadbackRequest(byte[] data) { _data = data; }
        /// <summary>
        /// Always true here, while in Unity done stays false until the GPU data arrives.
        /// </summary>
        public bool done => true;
        public bool hasError => _data == null;
        /// <summary>
        /// Does nothing in this stub, because the data is already present. In Unity this call
        /// blocks until the readback finishes.
        /// </summary>
        public void WaitForCompletion() { }
        public NativeArray<T> GetData<T>(int layer = 0) where T : struct
            => new NativeArray<T>(System.Runtime.InteropServices.MemoryMarshal.Cast<byte, T>(_data).ToArray(), Allocator.Temp);
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { None = 0, R32_SFloat = 49 }
}
