// Stand-in for Unity's UnityEngine.Texture, Texture2D and RenderTexture (no GPU here): a real pixel array
// in memory; LoadImage decodes PNG (and reads a JPEG's size), EncodeToPNG writes a real PNG.
using System;

namespace UnityEngine
{
    public enum FilterMode { Point = 0, Bilinear = 1 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum TextureFormat
    {
        RGB24 = 3, RGBA32 = 4, ARGB32 = 5, PVRTC_RGBA2 = 31, PVRTC_RGBA4 = 33,
        ETC2_RGB = 45, ETC2_RGBA8 = 47,
    }
    public enum RenderTextureFormat { ARGB32 = 0 }

    public class Texture : Object
    {
        protected int widthField, heightField;
        public int width => widthField;
        public int height => heightField;
        public bool isReadable { get; internal set; } = true;
        public Vector2 texelSize => new Vector2(widthField > 0 ? 1f / widthField : 0f, heightField > 0 ? 1f / heightField : 0f);
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    public class Texture2D : Texture
    {
        Color32[] pixels;                 // row by row from the bottom (y = 0), as Unity stores them
        TextureFormat formatField;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            if (width <= 0 || height <= 0) throw new UnityException("Failed to create texture because of invalid parameters.");
            widthField = width;
            heightField = height;
            formatField = textureFormat;
            pixels = new Color32[width * height];
        }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
            : this(width, height, textureFormat, mipChain) { }

        public TextureFormat format => formatField;

        int Index(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Repeat)
            {
                x = ((x % widthField) + widthField) % widthField;
                y = ((y % heightField) + heightField) % heightField;
            }
            else
            {
                x = Mathf.Clamp(x, 0, widthField - 1);
                y = Mathf.Clamp(y, 0, heightField - 1);
            }
            return y * widthField + x;
        }

        public Color GetPixel(int x, int y) => pixels[Index(x, y)];
        // u, v in [0, 1]: the four nearest pixels blended, as sampled at pixel centres.
        public Color GetPixelBilinear(float u, float v)
        {
            float fx = u * widthField - 0.5f, fy = v * heightField - 0.5f;
            int x0 = (int)System.Math.Floor(fx), y0 = (int)System.Math.Floor(fy);
            float tx = fx - x0, ty = fy - y0;
            Color bottom = Color.Lerp(GetPixel(x0, y0), GetPixel(x0 + 1, y0), tx);
            Color top = Color.Lerp(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), tx);
            return Color.Lerp(bottom, top, ty);
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= widthField || y >= heightField) return;
            pixels[y * widthField + x] = color;
        }

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            if (x < 0 || y < 0 || x + blockWidth > widthField || y + blockHeight > heightField)
                throw new ArgumentException("Texture rectangle is out of bounds");
            var result = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                    result[j * blockWidth + i] = pixels[(y + j) * widthField + x + i];
            return result;
        }

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != pixels.Length)
                throw new ArgumentException("Array size must be width * height");
            for (int i = 0; i < colors.Length; i++) pixels[i] = colors[i];
        }

        public Color32[] GetPixels32() => (Color32[])pixels.Clone();

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length != pixels.Length)
                throw new ArgumentException("Array size must be width * height");
            Array.Copy(colors, pixels, colors.Length);
        }

        // No GPU upload here: the pixel array is the texture.
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) isReadable = false; }

        // New size; the old pixels are dropped (blank until set).
        public bool Resize(int width, int height)
        {
            if (width <= 0 || height <= 0) return false;
            widthField = width;
            heightField = height;
            pixels = new Color32[width * height];
            return true;
        }

        // Reads from the screen / active render target. Nothing is drawn here, so the area reads as black.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            int w = (int)source.width, h = (int)source.height;
            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++)
                    SetPixel(destX + i, destY + j, Color.black);
        }

        public void LoadRawTextureData(byte[] data) => SetPixelData(data, 0, 0);

        // Raw pixel bytes in the texture's format, from sourceDataStartIndex (mip level 0 only: no mipmaps here).
        public void SetPixelData(byte[] data, int mipLevel, int sourceDataStartIndex = 0)
        {
            int bpp = formatField == TextureFormat.RGB24 ? 3 : formatField == TextureFormat.RGBA32 || formatField == TextureFormat.ARGB32 ? 4 : 0;
            if (bpp == 0) return;          // a GPU-compressed format: nothing to decode without a GPU
            if (data == null || data.Length - sourceDataStartIndex < pixels.Length * bpp)
                throw new UnityException("LoadRawTextureData: not enough data provided (will result in overread).");
            for (int i = 0, o = sourceDataStartIndex; i < pixels.Length; i++, o += bpp)
            {
                if (formatField == TextureFormat.ARGB32) pixels[i] = new Color32(data[o + 1], data[o + 2], data[o + 3], data[o]);
                else if (formatField == TextureFormat.RGBA32) pixels[i] = new Color32(data[o], data[o + 1], data[o + 2], data[o + 3]);
                else pixels[i] = new Color32(data[o], data[o + 1], data[o + 2], 255);
            }
        }

        // Replaces size and pixels from PNG or JPEG bytes. A PNG is decoded; a JPEG only gives its size
        // (blank pixels). Anything else: false, texture unchanged.
        public bool LoadImage(byte[] data) => LoadImage(data, false);
        public bool LoadImage(byte[] data, bool markNonReadable)
        {
            if (PngCodec.TryDecode(data, out int w, out int h, out Color32[] px) || PngCodec.TryJpegSize(data, out w, out h, out px))
            {
                widthField = w;
                heightField = h;
                pixels = px;
                isReadable = !markNonReadable;
                return true;
            }
            return false;
        }

        public byte[] EncodeToPNG() => PngCodec.Encode(widthField, heightField, pixels);
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            widthField = width;
            heightField = height;
        }

        // No GPU memory to allocate or free here.
        public bool Create() => true;
        public void Release() { }
    }
}
