using UnityEngine;

namespace Cyvibex.Utils
{
    /// <summary>Screenshots and crops of textures.</summary>
    public static class TextureUtils
    {
        /// <summary>The whole screen.</summary>
        public static Texture2D GetScreenshot()
        {
            return GetScreenshot(new Rect());
        }

        /// <summary>The part of the screen inside world bounds (as the main camera shows them); empty bounds give the whole screen.</summary>
        public static Texture2D GetScreenshot(Bounds bounds)
        {
            if (bounds.size == Vector3.zero) return GetScreenshot();
            Vector3 min = CyvibexController.mainCamera.WorldToScreenPoint(bounds.min);
            Vector3 max = CyvibexController.mainCamera.WorldToScreenPoint(bounds.max);
            return GetScreenshot(new Rect(min.x, min.y, max.x - min.x, max.y - min.y));
        }

        /// <summary>The pixels of a screen rectangle, clipped to the screen; an empty rectangle gives the whole screen.</summary>
        public static Texture2D GetScreenshot(Rect rect)
        {
            if (rect.width <= 0 || rect.height <= 0) rect = new Rect(0, 0, Screen.width, Screen.height);
            float x0 = Mathf.Max(0, rect.xMin), y0 = Mathf.Max(0, rect.yMin);
            rect = new Rect(x0, y0, Mathf.Min(Screen.width, rect.xMax) - x0, Mathf.Min(Screen.height, rect.yMax) - y0);
            int w = Mathf.Max(1, Mathf.RoundToInt(rect.width)), h = Mathf.Max(1, Mathf.RoundToInt(rect.height));
            var tex = new Texture2D(w, h, TextureFormat.RGB24, false);
            tex.ReadPixels(new Rect(rect.x, rect.y, w, h), 0, 0);
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// A new texture of the size's proportions cut from the middle of the texture, as large as fits
        /// (e.g. a 400x200 size from a 300x300 texture takes 300x150 from y = 75).
        /// </summary>
        public static Texture2D CropTexture(Texture2D texture, Vector2 size)
        {
            if (texture == null || size.x <= 0 || size.y <= 0) return texture;
            float aspect = size.x / size.y;
            int w = texture.width, h = texture.height;
            if ((float)w / h > aspect) w = Mathf.Max(1, Mathf.RoundToInt(h * aspect));
            else h = Mathf.Max(1, Mathf.RoundToInt(w / aspect));
            var tex = new Texture2D(w, h, TextureFormat.ARGB32, false);
            tex.SetPixels(texture.GetPixels((texture.width - w) / 2, (texture.height - h) / 2, w, h));
            tex.Apply();
            tex.name = texture.name;
            return tex;
        }
    }
}
