// Stand-in helper for Unity's audio decoders (no decoding here): reads only the headers of an Ogg
// Vorbis, WAV or MP3 file to learn its sample rate, channels and length. Not a Unity API.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Picks the format from the leading bytes and ignores the type argument: "OggS" is read as Ogg
    /// Vorbis, RIFF/WAVE as WAV, and anything else is scanned as MP3. Ogg takes its channels and
    /// rate from the identification header and its length from the last page's granule position.
    /// WAV walks the chunks, taking the format from "fmt " and dividing the "data" length by
    /// channels times bytes per sample. MP3 stops at the first valid layer III frame header and
    /// uses a Xing/Info frame count, or else estimates the length from the bitrate and the bytes
    /// left. Null input or fewer than 12 bytes gives false.
    /// </summary>
    internal static class AudioFileInfo
    {
        public static bool TryRead(byte[] b, AudioType type, out int rate, out int channels, out long samples)
        {
            rate = 0; channels = 0; samples = 0;
            if (b == null || b.Length < 12) return false;
            if (Is(b, 0, "OggS")) return ReadOgg(b, out rate, out channels, out samples);
            if (Is(b, 0, "RIFF") && Is(b, 8, "WAVE")) return ReadWav(b, out rate, out channels, out samples);
            return ReadMp3(b, out rate, out channels, out samples);
        }

        static bool Is(byte[] b, int at, string magic)
        {
            if (at + magic.Length > b.Length) return false;
            for (int i = 0; i < magic.Length; i++) if (b[at + i] != magic[i]) return false;
            return true;
        }

        static uint U32(byte[] b, int at) => (uint)(b[at] | b[at + 1] << 8 | b[at + 2] << 16 | b[at + 3] << 24);

        static bool ReadOgg(byte[] b, out int rate, out int channels, out long samples)
        {
            rate = 0; channels = 0; samples = 0;
            if (b.Length < 28) return false;
            int id = 27 + b[26];                      // first packet: the Vorbis identification header
            if (id + 16 > b.Length || b[id] != 1 || !Is(b, id + 1, "vorbis")) return false;
            channels = b[id + 11];
            rate = (int)U32(b, id + 12);
            for (int p = b.Length - 27; p >= 0; p--)  // the last page's granule position = samples per channel
                if (Is(b, p, "OggS"))
                {
                    samples = (long)(U32(b, p + 6) | (ulong)U32(b, p + 10) << 32);
                    break;
                }
            return rate > 0 && channels > 0;
        }

        static bool ReadWav(byte[] b, out int rate, out int channels, out long samples)
        {
            rate = 0; channels = 0; samples = 0;
            int bits = 16;
            for (int p = 12; p + 8 <= b.Length;)
            {
                uint size = U32(b, p + 4);
                if (Is(b, p, "fmt ") && p + 24 <= b.Length)
                {
                    channels = b[p + 10] | b[p + 11] << 8;
                    rate = (int)U32(b, p + 12);
                    bits = b[p + 22] | b[p + 23] << 8;
                }
                else if (Is(b, p, "data") && channels > 0 && bits > 0)
                {
                    long dataLen = Math.Min(size, (uint)(b.Length - p - 8));
                    samples = dataLen / (channels * Math.Max(1, bits / 8));
                }
                p += 8 + (int)size + (int)(size & 1);
                if (size > int.MaxValue) break;
            }
            return rate > 0 && channels > 0;
        }

        static readonly int[] bitratesV1L3 = { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 0 };
        static readonly int[] bitratesV2L3 = { 0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160, 0 };
        static readonly int[] ratesV1 = { 44100, 48000, 32000, 0 };

        static bool ReadMp3(byte[] b, out int rate, out int channels, out long samples)
        {
            rate = 0; channels = 0; samples = 0;
            int p = 0;
            if (Is(b, 0, "ID3") && b.Length > 10)     // skip an ID3v2 tag (sync-safe size)
                p = 10 + (b[6] << 21 | b[7] << 14 | b[8] << 7 | b[9]);
            for (; p + 4 <= b.Length; p++)
            {
                if (b[p] != 0xFF || (b[p + 1] & 0xE0) != 0xE0) continue;
                int ver = (b[p + 1] >> 3) & 3;        // 3: MPEG1, 2: MPEG2, 0: MPEG2.5
                int layer = (b[p + 1] >> 1) & 3;      // 1: layer III
                int brIdx = b[p + 2] >> 4, srIdx = (b[p + 2] >> 2) & 3;
                if (ver == 1 || layer != 1 || brIdx == 0 || brIdx == 15 || srIdx == 3) continue;
                rate = ratesV1[srIdx] / (ver == 3 ? 1 : ver == 2 ? 2 : 4);
                int kbps = (ver == 3 ? bitratesV1L3 : bitratesV2L3)[brIdx];
                channels = (b[p + 3] >> 6) == 3 ? 1 : 2;
                int perFrame = ver == 3 ? 1152 : 576;
                // A Xing/Info header in the first frame gives the frame count (VBR files).
                int side = ver == 3 ? (channels == 1 ? 17 : 32) : (channels == 1 ? 9 : 17);
                int x = p + 4 + side;
                if ((Is(b, x, "Xing") || Is(b, x, "Info")) && x + 12 <= b.Length && (b[x + 7] & 1) != 0)
                {
                    uint frames = (uint)(b[x + 8] << 24 | b[x + 9] << 16 | b[x + 10] << 8 | b[x + 11]);
                    samples = (long)frames * perFrame;
                }
                else
                    samples = (long)((b.Length - p) * 8.0 / (kbps * 1000.0) * rate);
                return true;
            }
            return false;
        }
    }
}
