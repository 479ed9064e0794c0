using System.Collections.Generic;
using Cyvibex.Utils;
using UnityEngine;

namespace Cyvibex.TaskScripts
{
    /// <summary>
    /// The finger-painting engine of the colouring task. It paints into the picture's pixels (four bytes a pixel:
    /// A, R, G, B, rows from the bottom) and shows them on the picture's texture. Outline pixels (of a
    /// non-colourable colour) are never painted; a stroke stays inside the region (region mask) it started in
    /// unless the task is drawing only. Fill modes fill the region under the tap; erase paints white back.
    /// </summary>
    public class mobilePainter : MonoBehaviour
    {
        const int undoDepth = 10;

        public Color32 paintColor = new Color32(255, 0, 0, 255);
        /// <summary>Each dab takes the next hue, so a stroke paints a rainbow.</summary>
        public bool paintColorMagic;
        public ColorUtils.DrawMode drawMode = ColorUtils.DrawMode.Paint;
        /// <summary>Strokes go over region borders (free drawing).</summary>
        public bool isDrawingOnly;
        /// <summary>The layer of the picture objects the painter takes input on.</summary>
        public int paintLayerMask;

        int brushSize = 16;
        Texture2D tex;
        byte[] pixels, mask;
        Color32[] outline;
        int width, height, strokeRegion = -1;
        float hue;
        Renderer picRenderer;
        bool painting, painted;
        Vector2Int lastPos;
        readonly Stack<byte[]> undo = new Stack<byte[]>();

        /// <summary>Binds the painter to a picture: its object's name, texture, pixels, region mask and outline colours.</summary>
        public void InitializePixels(string picName, Texture2D texture, byte[] pixelsArgb, byte[] regionMask, Color32[] nonColorableColors,
            pngAlfaSr alfa, int slideIdx)
        {
            tex = texture;
            pixels = pixelsArgb;
            mask = regionMask != null && texture != null && regionMask.Length == texture.width * texture.height ? regionMask : null;
            outline = nonColorableColors ?? new Color32[0];
            width = texture != null ? texture.width : 0;
            height = texture != null ? texture.height : 0;
            var pic = GameObject.Find(picName);
            picRenderer = pic != null ? pic.GetComponent<Renderer>() : null;
            undo.Clear();
            // A picture painted before gets its colours back.
            if (alfa.isWasPaint && alfa.colors != null && pixels != null && alfa.colors.Length * 4 == pixels.Length)
                for (int i = 0; i < alfa.colors.Length; i++) SetPixel(i, alfa.colors[i]);
            painted = false;
            Apply();
        }

        public void SetBrushSize(int size) { brushSize = Mathf.Max(1, size); }

        public void DoUndo()
        {
            if (undo.Count == 0 || pixels == null) return;
            var prev = undo.Pop();
            if (prev.Length == pixels.Length) System.Array.Copy(prev, pixels, prev.Length);
            Apply();
        }

        /// <summary>Frees the undo steps.</summary>
        public void OnLowMemory() { undo.Clear(); }

        void Update()
        {
            if (pixels == null || picRenderer == null || drawMode == ColorUtils.DrawMode.None) return;
            if (Input.GetMouseButtonDown(0) && ToPixel(Input.mousePosition, out var p))
            {
                if (undo.Count >= undoDepth) TrimUndo();
                undo.Push((byte[])pixels.Clone());
                painting = true;
                strokeRegion = mask != null && !isDrawingOnly ? mask[p.y * width + p.x] : -1;
                if (drawMode == ColorUtils.DrawMode.Fill || drawMode == ColorUtils.DrawMode.FloodFill) { Fill(p); painting = false; }
                else Dab(p);
                lastPos = p;
                ApplyPainted();
            }
            else if (painting && Input.GetMouseButton(0) && ToPixel(Input.mousePosition, out p) && p != lastPos)
            {
                // Dabs every half brush along the way, so a fast stroke stays a line.
                int dx = p.x - lastPos.x, dy = p.y - lastPos.y;
                int steps = Mathf.Max(1, Mathf.CeilToInt((float)System.Math.Sqrt(dx * dx + dy * dy) / Mathf.Max(1f, brushSize / 2f)));
                for (int s = 1; s <= steps; s++)
                    Dab(new Vector2Int(lastPos.x + Mathf.RoundToInt(dx * (float)s / steps), lastPos.y + Mathf.RoundToInt(dy * (float)s / steps)));
                lastPos = p;
                ApplyPainted();
            }
            else if (!Input.GetMouseButton(0)) painting = false;
        }

        void TrimUndo()
        {
            var keep = undo.ToArray();
            undo.Clear();
            for (int i = undoDepth - 2; i >= 0; i--) undo.Push(keep[i]);
        }

        /// <summary>The picture's pixel under the screen point, through the picture's bounds.</summary>
        bool ToPixel(Vector3 screen, out Vector2Int p)
        {
            p = new Vector2Int(0, 0);
            var cam = CyvibexController.mainCamera;
            if (cam == null || width == 0) return false;
            Vector3 w = cam.ScreenToWorldPoint(screen);
            Bounds b = picRenderer.bounds;
            if (b.size.x <= 0f || b.size.y <= 0f) return false;
            float u = (w.x - b.min.x) / b.size.x, v = (w.y - b.min.y) / b.size.y;
            if (u < 0f || u >= 1f || v < 0f || v >= 1f) return false;
            p = new Vector2Int((int)(u * width), (int)(v * height));
            return true;
        }

        Color32 StrokeColor()
        {
            if (drawMode == ColorUtils.DrawMode.Erase) return new Color32(255, 255, 255, 255);
            if (!paintColorMagic) return paintColor;
            hue = (hue + 0.01f) % 1f;
            return Color.HSVToRGB(hue, 0.8f, 1f);
        }

        bool Paintable(int i)
        {
            if (strokeRegion >= 0 && mask[i] != strokeRegion) return false;
            if (pixels[i * 4] == 0) return false;
            foreach (var c in outline)
                if (pixels[i * 4 + 1] == c.r && pixels[i * 4 + 2] == c.g && pixels[i * 4 + 3] == c.b) return false;
            return true;
        }

        void Dab(Vector2Int c)
        {
            Color32 col = StrokeColor();
            int r = brushSize / 2;
            for (int y = Mathf.Max(0, c.y - r); y <= Mathf.Min(height - 1, c.y + r); y++)
                for (int x = Mathf.Max(0, c.x - r); x <= Mathf.Min(width - 1, c.x + r); x++)
                {
                    int i = y * width + x;
                    if ((x - c.x) * (x - c.x) + (y - c.y) * (y - c.y) <= r * r && Paintable(i)) SetPixel(i, col);
                }
        }

        /// <summary>The region under the tap: its mask id when there is a mask, else the connected pixels of the tapped colour.</summary>
        void Fill(Vector2Int p)
        {
            Color32 col = StrokeColor();
            int start = p.y * width + p.x;
            if (!Paintable(start)) return;
            if (mask != null)
            {
                int id = mask[start];
                for (int i = 0; i < mask.Length; i++)
                    if (mask[i] == id && Paintable(i)) SetPixel(i, col);
                return;
            }
            int r = pixels[start * 4 + 1], g = pixels[start * 4 + 2], bl = pixels[start * 4 + 3];
            if (r == col.r && g == col.g && bl == col.b) return;
            var todo = new Stack<int>();
            todo.Push(start);
            while (todo.Count > 0)
            {
                int i = todo.Pop();
                if (pixels[i * 4 + 1] != r || pixels[i * 4 + 2] != g || pixels[i * 4 + 3] != bl || !Paintable(i)) continue;
                SetPixel(i, col);
                int x = i % width, y = i / width;
                if (x > 0) todo.Push(i - 1);
                if (x < width - 1) todo.Push(i + 1);
                if (y > 0) todo.Push(i - width);
                if (y < height - 1) todo.Push(i + width);
            }
        }

        void SetPixel(int i, Color32 c)
        {
            pixels[i * 4 + 1] = c.r;
            pixels[i * 4 + 2] = c.g;
            pixels[i * 4 + 3] = c.b;
            painted = true;
        }

        /// <summary>Shows a stroke's pixels and, when it painted any, tells the task its picture is painted.</summary>
        void ApplyPainted()
        {
            Apply();
            if (!painted) return;
            painted = false;
            var task = GetComponent<TaskColorizeImageScript>();
            if (task != null) task.MarkImageAsPainted(true);
        }

        /// <summary>Shows the pixels on the texture.</summary>
        void Apply()
        {
            if (tex == null || pixels == null || pixels.Length != width * height * 4) return;
            var cols = new Color32[width * height];
            for (int i = 0; i < cols.Length; i++)
                cols[i] = new Color32(pixels[i * 4 + 1], pixels[i * 4 + 2], pixels[i * 4 + 3], pixels[i * 4]);
            tex.SetPixels32(cols);
            tex.Apply();
        }
    }
}
