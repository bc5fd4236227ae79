// Stand-in for Unity's Texture, Texture2D, RenderTexture, ImageConversion (real PNG encoding and
// decoding: 8-bit RGB/RGBA, zlib through System.IO.Compression), ScreenCapture (the stand-in
// renderer's frame) and SystemInfo (which names that renderer). Pixels are kept as Unity keeps them:
// row 0 is the bottom row.
using System;
using System.IO;
using System.IO.Compression;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Texture2D keeps its pixels as a Color32 array with the bottom row first. EncodePng writes
    /// them as one unfiltered 8-bit RGBA PNG: the signature, IHDR, a single zlib IDAT and IEND,
    /// each chunk followed by its CRC-32. DecodePng walks the chunks, inflates the joined IDAT
    /// data, undoes each row's filter and flips the rows back to bottom first. ScreenCapture builds
    /// its texture from StandInRenderer.Render at the screen size.
    /// </summary>
    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp
    }

    public enum RenderTextureFormat
    {
        ARGBHalf = 2
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        static Texture2D s_white;
        Color32[] _pixels;

        /// <summary>
        /// The texture format and mipChain are ignored in this stub, where pixels are always
        /// Color32 with no mip levels; Unity allocates in the given format and builds a mip chain
        /// when asked.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Resize(width, height);
        }

        public static Texture2D whiteTexture => s_white != null ? s_white : (s_white = Solid(Color.white));

        internal static Texture2D Solid(Color color)
        {
            var texture = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            Array.Fill(texture._pixels, (Color32)color);
            return texture;
        }

        internal static Texture2D FromPixels(int width, int height, Color32[] pixels)
        {
            var texture = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            texture.width = width;
            texture.height = height;
            texture._pixels = pixels;
            return texture;
        }

        void Resize(int w, int h)
        {
            width = Math.Max(1, w);
            height = Math.Max(1, h);
            _pixels = new Color32[width * height];
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height) _pixels[y * width + x] = color;
        }

        public void SetPixels(Color[] colors)
        {
            for (int i = 0; i < colors.Length && i < _pixels.Length; i++)
            {
                _pixels[i] = colors[i];
            }
        }

        public Color32[] GetPixels32() => (Color32[])_pixels.Clone();

        // Nothing is uploaded anywhere.
        public void Apply()
        {
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }

        // The colour at a UV point (0..1, origin bottom left).
        internal Color SampleColor(float u, float v)
        {
            int x = Mathf.Clamp((int)(u * width), 0, width - 1);
            int y = Mathf.Clamp((int)(v * height), 0, height - 1);
            return _pixels[y * width + x];
        }

        internal byte[] EncodePng()
        {
            var raw = new byte[(width * 4 + 1) * height];
            for (int row = 0; row < height; row++)
            {
                // PNG rows run top down; filter type 0 (none) leads each row.
                int o = row * (width * 4 + 1) + 1;
                int source = (height - 1 - row) * width;
                for (int x = 0; x < width; x++)
                {
                    var p = _pixels[source + x];
                    raw[o++] = p.r;
                    raw[o++] = p.g;
                    raw[o++] = p.b;
                    raw[o++] = p.a;
                }
            }
            var output = new MemoryStream();
            output.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var header = new byte[13];
            WriteBigEndian(header, 0, (uint)width);
            WriteBigEndian(header, 4, (uint)height);
            header[8] = 8;
            header[9] = 6;
            WriteChunk(output, "IHDR", header);
            var compressed = new MemoryStream();
            using (var z = new ZLibStream(compressed, CompressionLevel.Fastest, true))
            {
                z.Write(raw);
            }
            WriteChunk(output, "IDAT", compressed.ToArray());
            WriteChunk(output, "IEND", Array.Empty<byte>());
            return output.ToArray();
        }

        // 8-bit greyscale, RGB, grey+alpha or RGBA, not interlaced; anything else is refused.
        internal bool DecodePng(byte[] data)
        {
            if (data == null || data.Length < 8 || data[0] != 137 || data[1] != 80 || data[2] != 78 || data[3] != 71) return false;
            int w = 0, h = 0, colorType = 0;
            var idat = new MemoryStream();
            int pos = 8;
            while (pos + 8 <= data.Length)
            {
                int length = (int)ReadBigEndian(data, pos);
                string type = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
                int body = pos + 8;
                if (length < 0 || body + length > data.Length) return false;
                if (type == "IHDR")
                {
                    w = (int)ReadBigEndian(data, body);
                    h = (int)ReadBigEndian(data, body + 4);
                    colorType = data[body + 9];
                    if (data[body + 8] != 8 || data[body + 12] != 0) return false;
                }
                else if (type == "IDAT") idat.Write(data, body, length);
                else if (type == "IEND") break;
                pos = body + length + 4;
            }
            int channels = colorType switch { 0 => 1, 2 => 3, 4 => 2, 6 => 4, _ => 0 };
            if (w <= 0 || h <= 0 || channels == 0) return false;
            int stride = w * channels;
            var raw = new byte[(stride + 1) * h];
            try
            {
                idat.Position = 0;
                using var z = new ZLibStream(idat, CompressionMode.Decompress);
                int read = 0;
                while (read < raw.Length)
                {
                    int n = z.Read(raw, read, raw.Length - read);
                    if (n == 0) return false;
                    read += n;
                }
            }
            catch (InvalidDataException)
            {
                return false;
            }
            var pixels = new Color32[w * h];
            var previous = new byte[stride];
            var line = new byte[stride];
            for (int row = 0; row < h; row++)
            {
                int o = row * (stride + 1);
                Unfilter(raw[o], raw, o + 1, line, previous, channels);
                int target = (h - 1 - row) * w;
                for (int x = 0; x < w; x++)
                {
                    int i = x * channels;
                    pixels[target + x] = channels switch
                    {
                        1 => new Color32(line[i], line[i], line[i], 255),
                        2 => new Color32(line[i], line[i], line[i], line[i + 1]),
                        3 => new Color32(line[i], line[i + 1], line[i + 2], 255),
                        _ => new Color32(line[i], line[i + 1], line[i + 2], line[i + 3])
                    };
                }
                (previous, line) = (line, previous);
            }
            width = w;
            height = h;
            _pixels = pixels;
            return true;
        }

        static void Unfilter(byte filter, byte[] raw, int start, byte[] line, byte[] previous, int bpp)
        {
            for (int i = 0; i < line.Length; i++)
            {
                int a = i >= bpp ? line[i - bpp] : 0;
                int b = previous[i];
                int c = i >= bpp ? previous[i - bpp] : 0;
                int predictor = filter switch
                {
                    1 => a,
                    2 => b,
                    3 => (a + b) / 2,
                    4 => Paeth(a, b, c),
                    _ => 0
                };
                line[i] = (byte)(raw[start + i] + predictor);
            }
        }

        static int Paeth(int a, int b, int c)
        {
            int p = a + b - c;
            int pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }

        static uint[] s_crcTable;

        static void WriteChunk(Stream output, string type, byte[] body)
        {
            var head = new byte[8];
            WriteBigEndian(head, 0, (uint)body.Length);
            System.Text.Encoding.ASCII.GetBytes(type, 0, 4, head, 4);
            output.Write(head);
            output.Write(body);
            uint crc = Crc(Crc(0xFFFFFFFFu, head, 4, 4), body, 0, body.Length) ^ 0xFFFFFFFFu;
            var tail = new byte[4];
            WriteBigEndian(tail, 0, crc);
            output.Write(tail);
        }

        static uint Crc(uint crc, byte[] bytes, int start, int count)
        {
            if (s_crcTable == null)
            {
                var table = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++)
                    {
                        c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    }
                    table[n] = c;
                }
                s_crcTable = table;
            }
            for (int i = start; i < start + count; i++)
            {
                crc = s_crcTable[(crc ^ bytes[i]) & 0xFF] ^ (crc >> 8);
            }
            return crc;
        }

        static void WriteBigEndian(byte[] b, int o, uint v)
        {
            b[o] = (byte)(v >> 24);
            b[o + 1] = (byte)(v >> 16);
            b[o + 2] = (byte)(v >> 8);
            b[o + 3] = (byte)v;
        }

        static uint ReadBigEndian(byte[] b, int o) => (uint)(b[o] << 24 | b[o + 1] << 16 | b[o + 2] << 8 | b[o + 3]);
    }

    public class RenderTexture : Texture
    {
        /// <summary>
        /// Depth and format are ignored in this stub and no pixels are held, while Unity's
        /// RenderTexture uses both.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
        }

        // Nothing is allocated; the stand-in renders only the screen.
        public bool Create() => true;

        public void Release()
        {
        }
    }

    public static class ImageConversion
    {
        public static byte[] EncodeToPNG(this Texture2D tex) => tex.EncodePng();

        /// <summary>
        /// Only PNG is read here; JPG data, which Unity's LoadImage also accepts, gives false and
        /// leaves the texture as it was.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data) => tex.DecodePng(data);
    }

    public class ScreenCapture
    {
        // Written at once (Unity writes later in the frame); a relative path is from the working
        // folder.
        public static void CaptureScreenshot(string filename)
        {
            var frame = CaptureScreenshotAsTexture();
            File.WriteAllBytes(filename, frame.EncodePng());
        }

        public static Texture2D CaptureScreenshotAsTexture()
        {
            int w = Math.Max(1, Screen.width), h = Math.Max(1, Screen.height);
            return Texture2D.FromPixels(w, h, StandInRenderer.Render(w, h));
        }
    }

    public sealed class SystemInfo
    {
        /// <summary>
        /// A fixed name in this stub; Unity reports the name of the actual graphics device.
        /// </summary>
        public static string graphicsDeviceName => "Sytedex stand-in flat renderer";

        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.StandInFlatRenderer;
    }
}
