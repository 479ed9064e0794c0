// Stand-in for Unity's UnityEngine.Sprite (no renderer here): a texture region with pivot and pixels-per-unit,
// and the bounds they give.
namespace UnityEngine
{
    public class Sprite : Object
    {
        Texture2D textureField;
        Rect rectField;
        Vector2 pivotPixels;
        float ppu;

        // A blank 4x4 sprite (what a missing art asset loads as).
        internal Sprite() : this(new Texture2D(4, 4), new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f), 100f) { }

        Sprite(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            textureField = texture;
            rectField = rect;
            pivotPixels = new Vector2(pivot.x * rect.width, pivot.y * rect.height);
            ppu = pixelsPerUnit;
            name = "";
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (texture == null) return null;
            if (rect.xMin < 0 || rect.yMin < 0 || rect.xMax > texture.width || rect.yMax > texture.height)
            {
                Debug.LogError("Could not create sprite: the rect lies outside the texture.");
                return null;
            }
            return new Sprite(texture, rect, pivot, pixelsPerUnit <= 0 ? 100f : pixelsPerUnit);
        }

        public Texture2D texture => textureField;

        // Local-space bounds: the rect in world units, shifted so the pivot is at the origin.
        public Bounds bounds
        {
            get
            {
                var size = new Vector3(rectField.width / ppu, rectField.height / ppu, 0f);
                var center = new Vector3((rectField.width / 2f - pivotPixels.x) / ppu, (rectField.height / 2f - pivotPixels.y) / ppu, 0f);
                return new Bounds(center, size);
            }
        }
    }
}
