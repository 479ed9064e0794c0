using UnityEngine;

/// <summary>
/// Resizes a texture in place by bilinear or nearest-point sampling. The longer forms also correct
/// the colours on the way: a tint (its alpha is the strength), a box blur of blurMode pixels and a
/// red-cast correction.
/// </summary>
public static class TextureScale
{
	public static void Bilinear(Texture2D tex, int newWidth, int newHeight)
	{
		Scale(tex, newWidth, newHeight, true, new Color(), 0, false);
	}

	public static void Bilinear(Texture2D tex, int newWidth, int newHeight, Color multColor, int blurMode, bool redCorrect)
	{
		Scale(tex, newWidth, newHeight, true, multColor, blurMode, redCorrect);
	}

	public static void Point(Texture2D tex, int newWidth, int newHeight, Color multColor, int blurMode, bool redCorrect)
	{
		Scale(tex, newWidth, newHeight, false, multColor, blurMode, redCorrect);
	}

	static void Scale(Texture2D tex, int newWidth, int newHeight, bool bilinear, Color multColor, int blurMode, bool redCorrect)
	{
		if (tex == null || newWidth <= 0 || newHeight <= 0) return;
		int w = tex.width, h = tex.height;
		Color[] src = tex.GetPixels(0, 0, w, h);
		var dst = new Color[newWidth * newHeight];
		float ratioX = newWidth > 1 ? (w - 1f) / (newWidth - 1) : 0, ratioY = newHeight > 1 ? (h - 1f) / (newHeight - 1) : 0;
		for (int y = 0; y < newHeight; y++)
		{
			float fy = y * ratioY;
			int y0 = (int)fy, y1 = Mathf.Min(y0 + 1, h - 1);
			for (int x = 0; x < newWidth; x++)
			{
				float fx = x * ratioX;
				int x0 = (int)fx, x1 = Mathf.Min(x0 + 1, w - 1);
				Color c;
				if (bilinear)
				{
					float tx = fx - x0, ty = fy - y0;
					c = Color.Lerp(Color.Lerp(src[y0 * w + x0], src[y0 * w + x1], tx), Color.Lerp(src[y1 * w + x0], src[y1 * w + x1], tx), ty);
				}
				else
					c = src[Mathf.RoundToInt(fy) * w + Mathf.RoundToInt(fx)];
				dst[y * newWidth + x] = CorrectColor(c, multColor, redCorrect);
			}
		}
		if (blurMode > 0) dst = BoxBlur(dst, newWidth, newHeight, blurMode);
		tex.Resize(newWidth, newHeight);
		tex.SetPixels(dst);
		tex.Apply();
	}

	/// <summary>The tint multiplies the colour by its alpha's share; the red correction pulls red that is above green and blue back halfway to their mean.</summary>
	static Color CorrectColor(Color c, Color multColor, bool redCorrect)
	{
		if (multColor.a > 0)
		{
			Color tinted = new Color(c.r * multColor.r, c.g * multColor.g, c.b * multColor.b, c.a);
			c = Color.Lerp(c, tinted, multColor.a);
		}
		if (redCorrect)
		{
			float gb = (c.g + c.b) / 2f;
			if (c.r > gb) c.r = (c.r + gb) / 2f;
		}
		return c;
	}

	static Color[] BoxBlur(Color[] px, int w, int h, int radius)
	{
		var res = new Color[px.Length];
		for (int y = 0; y < h; y++)
			for (int x = 0; x < w; x++)
			{
				Color sum = Color.clear;
				int n = 0;
				for (int j = Mathf.Max(0, y - radius); j <= Mathf.Min(h - 1, y + radius); j++)
					for (int i = Mathf.Max(0, x - radius); i <= Mathf.Min(w - 1, x + radius); i++)
					{
						sum += px[j * w + i];
						n++;
					}
				res[y * w + x] = sum / n;
			}
		return res;
	}
}
