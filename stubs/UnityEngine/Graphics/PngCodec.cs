// Part of the stand-in for Unity's Texture2D (no image library here): a small PNG reader/writer
// (8-bit grey, grey+alpha, RGB, RGBA, palette; not interlaced) and a JPEG size reader.
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace UnityEngine
{
    internal static class PngCodec
    {
        static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        public static byte[] Encode(int width, int height, Color32[] pixels)
        {
            var raw = new byte[height * (width * 4 + 1)];
            int o = 0;
            for (int row = height - 1; row >= 0; row--)      // PNG rows go top to bottom
            {
                raw[o++] = 0;                                // filter: none
                for (int x = 0; x < width; x++)
                {
                    var c = pixels[row * width + x];
                    raw[o++] = c.r; raw[o++] = c.g; raw[o++] = c.b; raw[o++] = c.a;
                }
            }
            byte[] idat;
            using (var ms = new MemoryStream())
            {
                using (var z = new ZLibStream(ms, CompressionLevel.Optimal, true)) z.Write(raw, 0, raw.Length);
                idat = ms.ToArray();
            }
            using (var outMs = new MemoryStream())
            {
                outMs.Write(Signature, 0, Signature.Length);
                var ihdr = new byte[13];
                WriteBE(ihdr, 0, (uint)width);
                WriteBE(ihdr, 4, (uint)height);
                ihdr[8] = 8;  // bit depth
                ihdr[9] = 6;  // RGBA
                WriteChunk(outMs, "IHDR", ihdr);
                WriteChunk(outMs, "IDAT", idat);
                WriteChunk(outMs, "IEND", new byte[0]);
                return outMs.ToArray();
            }
        }

        public static bool TryDecode(byte[] data, out int width, out int height, out Color32[] pixels)
        {
            width = height = 0;
            pixels = null;
            if (data == null || data.Length < 33) return false;
            for (int i = 0; i < 8; i++) if (data[i] != Signature[i]) return false;
            int pos = 8, bitDepth = 0, colorType = 0, interlace = 0;
            byte[] palette = null, paletteAlpha = null;
            var idat = new MemoryStream();
            try
            {
                while (pos + 8 <= data.Length)
                {
                    int len = (int)ReadBE(data, pos);
                    string type = Encoding.ASCII.GetString(data, pos + 4, 4);
                    int body = pos + 8;
                    if (len < 0 || body + len > data.Length) break;
                    if (type == "IHDR")
                    {
                        width = (int)ReadBE(data, body);
                        height = (int)ReadBE(data, body + 4);
                        bitDepth = data[body + 8];
                        colorType = data[body + 9];
                        interlace = data[body + 12];
                    }
                    else if (type == "PLTE") { palette = new byte[len]; Array.Copy(data, body, palette, 0, len); }
                    else if (type == "tRNS") { paletteAlpha = new byte[len]; Array.Copy(data, body, paletteAlpha, 0, len); }
                    else if (type == "IDAT") idat.Write(data, body, len);
                    else if (type == "IEND") break;
                    pos = body + len + 4;
                }
                if (width <= 0 || height <= 0) return false;
                int channels = colorType switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
                pixels = new Color32[width * height];
                // Unity's LoadImage decodes 16-bit, sub-8-bit and interlaced PNGs. Here those
                // files still return true with the right size, but every pixel stays zero.
                if (channels == 0 || bitDepth != 8 || interlace != 0 || (colorType == 3 && palette == null))
                    return true;                             // size known; pixels left blank
                int stride = width * channels;
                var raw = new byte[height * (stride + 1)];
                idat.Position = 0;
                using (var z = new ZLibStream(idat, CompressionMode.Decompress))
                {
                    int read = 0, n;
                    while (read < raw.Length && (n = z.Read(raw, read, raw.Length - read)) > 0) read += n;
                }
                var prev = new byte[stride];
                var cur = new byte[stride];
                for (int row = 0; row < height; row++)
                {
                    int f = raw[row * (stride + 1)];
                    Array.Copy(raw, row * (stride + 1) + 1, cur, 0, stride);
                    Unfilter(f, cur, prev, channels);
                    int y = height - 1 - row;
                    for (int x = 0; x < width; x++)
                    {
                        int i = x * channels;
                        Color32 c;
                        switch (colorType)
                        {
                            case 0: c = new Color32(cur[i], cur[i], cur[i], 255); break;
                            case 2: c = new Color32(cur[i], cur[i + 1], cur[i + 2], 255); break;
                            case 3:
                                int p = cur[i];
                                c = 3 * p + 2 < palette.Length
                                    ? new Color32(palette[3 * p], palette[3 * p + 1], palette[3 * p + 2],
                                        paletteAlpha != null && p < paletteAlpha.Length ? paletteAlpha[p] : (byte)255)
                                    : new Color32(0, 0, 0, 255);
                                break;
                            case 4: c = new Color32(cur[i], cur[i], cur[i], cur[i + 1]); break;
                            default: c = new Color32(cur[i], cur[i + 1], cur[i + 2], cur[i + 3]); break;
                        }
                        pixels[y * width + x] = c;
                    }
                    var t = prev; prev = cur; cur = t;
                }
                return true;
            }
            catch (Exception)
            {
                return width > 0 && height > 0 && pixels != null;
            }
        }

        static void Unfilter(int filter, byte[] cur, byte[] prev, int bpp)
        {
            for (int i = 0; i < cur.Length; i++)
            {
                int a = i >= bpp ? cur[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
                int add;
                switch (filter)
                {
                    case 1: add = a; break;
                    case 2: add = b; break;
                    case 3: add = (a + b) >> 1; break;
                    case 4:
                        int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                        add = pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
                        break;
                    default: add = 0; break;
                }
                cur[i] = (byte)(cur[i] + add);
            }
        }

        // JPEG: finds the frame header (SOFn) for the size; the pixels stay blank.
        public static bool TryJpegSize(byte[] data, out int width, out int height, out Color32[] pixels)
        {
            // Unity's LoadImage also decodes JPEG pixels. This stub reads only the frame size and
            // leaves every pixel zero.
            width = height = 0;
            pixels = null;
            if (data == null || data.Length < 4 || data[0] != 0xFF || data[1] != 0xD8) return false;
            int pos = 2;
            while (pos + 4 <= data.Length)
            {
                if (data[pos] != 0xFF) { pos++; continue; }
                int marker = data[pos + 1];
                if (marker == 0xFF) { pos++; continue; }
                if (marker == 0xD8 || marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7)) { pos += 2; continue; }
                int len = (data[pos + 2] << 8) | data[pos + 3];
                bool sof = marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC;
                if (sof && pos + 9 <= data.Length)
                {
                    height = (data[pos + 5] << 8) | data[pos + 6];
                    width = (data[pos + 7] << 8) | data[pos + 8];
                    if (width <= 0 || height <= 0) return false;
                    pixels = new Color32[width * height];
                    return true;
                }
                if (marker == 0xD9 || marker == 0xDA) break;
                pos += 2 + len;
            }
            return false;
        }

        static void WriteChunk(Stream s, string type, byte[] body)
        {
            var head = new byte[8];
            WriteBE(head, 0, (uint)body.Length);
            Encoding.ASCII.GetBytes(type, 0, 4, head, 4);
            s.Write(head, 0, 8);
            s.Write(body, 0, body.Length);
            uint crc = Crc(head, 4, 4, 0xFFFFFFFFu);
            crc = Crc(body, 0, body.Length, crc) ^ 0xFFFFFFFFu;
            var tail = new byte[4];
            WriteBE(tail, 0, crc);
            s.Write(tail, 0, 4);
        }

        static uint[] crcTable;
        static uint Crc(byte[] buf, int off, int len, uint crc)
        {
            if (crcTable == null)
            {
                var t = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    t[n] = c;
                }
                crcTable = t;
            }
            for (int i = off; i < off + len; i++) crc = crcTable[(crc ^ buf[i]) & 0xFF] ^ (crc >> 8);
            return crc;
        }

        static void WriteBE(byte[] b, int o, uint v)
        {
            b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v;
        }

        static uint ReadBE(byte[] b, int o) => (uint)(b[o] << 24 | b[o + 1] << 16 | b[o + 2] << 8 | b[o + 3]);
    }
}
