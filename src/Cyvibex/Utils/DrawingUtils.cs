/*
 * Draws lines and circles by adding a LineRenderer to a given GameObject and returning it. Every
 * public draw method funnels into _DrawLine, which sets widths, local-space positions and a
 * material: a plain white one for colored lines, or a tiled one for textured lines. The
 * multi-color overloads then replace the flat color with a Gradient built by _CreateGradient.
 * Unity allows only one renderer per GameObject, so each call needs an object that has none yet.
 */
using System.Collections.Generic;
using UnityEngine;
using Cyvibex.TaskScripts.Common;

namespace Cyvibex.Utils
{
    public class DrawingUtils : MonoBehaviour
    {
        /// <summary>
        /// Solid-color line; the default endWidth of -1 means the end width copies startWidth.
        /// </summary>
        public static LineRenderer DrawLine(GameObject instance, List<Vector3> linePosList, Color lineColor,
            float startWidth = 10.0f, float endWidth = -1.0f)
        {
            return _DrawLine(instance, linePosList, null, 0.0f, lineColor, startWidth, endWidth);
        }

        /// <summary>
        /// Textured line; the color stays white so the texture shows unchanged, and tileAmount sets
        /// how often it repeats along the line.
        /// </summary>
        public static LineRenderer DrawLine(GameObject instance, List<Vector3> linePosList, Texture2D tex,
            float tileAmount, float width = 10.0f)
        {
            return _DrawLine(instance, linePosList, tex, tileAmount, Color.white, width, width);
        }

        public static LineRenderer DrawLine(GameObject instance, List<Vector3> linePosList, List<Color> colList,
            float startWidth = 10.0f, float endWidth = -1.0f)
        {
            // colList must hold at least one color, because colList[0] is the base color; with two
            // or more colors the gradient set below overrides it.
            LineRenderer lineRenderer = _DrawLine(instance, linePosList, null, 0.0f, colList[0], startWidth, endWidth);
            if (colList.Count >= 2)
            {
                SetLineColors(lineRenderer, colList);
            }

            return lineRenderer;
        }

        public static LineRenderer DrawLine(GameObject instance, List<Vector3> linePosList, List<Color> colList,
            List<float> colPosList, float startWidth = 10.0f, float endWidth = -1.0f)
        {
            LineRenderer lineRenderer = _DrawLine(instance, linePosList, null, 0.0f, colList[0], startWidth, endWidth);
            if (colList.Count >= 2)
            {
                // colPosList only takes effect when it holds as many entries as colList; otherwise
                // the colors are spread evenly.
                SetLineColors(lineRenderer, colList, colPosList);
            }

            return lineRenderer;
        }

        public static LineRenderer DrawCircle(GameObject instance, float radius, Color color, float width,
            float rotationDeg = 0.0f)
        {
            List<Vector3> circlePositions = new List<Vector3>();
            // The number of points grows with the radius but stays within 6..42: radius 10 gives
            // 14 points, radius 1 gives 5 raised to 6, and radius 100 gives 42.
            int count = Mathf.Clamp((int)radius + 4, 6, 42);
            const float DEG2RAD = 0.017453292f;
            for (int i = 0; i < count; i++)
            {
                // Dividing by count-1 puts the last point at 360°, on top of the first, so the
                // outline closes without looping. With count 6 the angles are 0, 72, 144, 216, 288
                // and 360 degrees, plus rotationDeg.
                float angle = DEG2RAD * (i * 360f / ((float)count - 1)) + DEG2RAD * rotationDeg;
                // Using sin for x and cos for y starts the circle at (0, radius) and runs
                // clockwise. Every point sits at z = -0.1 in local space.
                float x = Mathf.Sin(angle) * radius;
                float y = Mathf.Cos(angle) * radius;
                circlePositions.Add(new Vector3(x, y, -0.1f));
            }
            return _DrawLine(instance, circlePositions, null, 0.0f, color, width, width);
        }

        public static void SetLineColors(LineRenderer line, Color lineColor)
        {
            List<Color> gradientColors = new List<Color> { lineColor, lineColor };
            line.colorGradient = _CreateGradient(gradientColors);
        }

        public static void SetLineColors(LineRenderer line, List<Color> colList, List<float> colPosList = null)
        {
            line.colorGradient = _CreateGradient(colList, colPosList);
        }

        static LineRenderer _DrawLine(GameObject instance, List<Vector3> linePosList, Texture2D tex, float tileAmount, Color color,
            float startWidth = 10.0f, float endWidth = -1.0f)
        {
            LineRenderer line = instance.AddComponent<LineRenderer>();
            line.startWidth = startWidth;
            // A negative endWidth falls back to startWidth: (4, -1) gives widths 4 and 4, while
            // (4, 0) gives 4 and 0.
            line.endWidth = (endWidth >= 0.0f) ? endWidth : startWidth;
            line.numCapVertices = 5;
            // Corner vertices only matter where segments meet, which needs more than two points.
            if (linePosList.Count > 2)
                line.numCornerVertices = 1;
            line.positionCount = linePosList.Count;
            line.SetPositions(linePosList.ToArray());
            // Positions are local to the instance's transform, so the line moves and scales with
            // it.
            line.useWorldSpace = false;

            Material mat = null;

            if (tex == null)
            {
                // With no texture, a 2x2 white texture and a white tint leave the line's start and
                // end colors as the only source of color.
                mat = new Material(Shader.Find("Sprites/Default"));
                tex = TaskUtils.CreateTexture2x2(Color.white);
                mat.SetTexture("_MainTex", tex);
                mat.SetColor("_Color", Color.white);
            }
            else
            {
                mat = new Material(Shader.Find("Unlit/Transparent"));
                // The horizontal texture scale is tileAmount times 0.0416 and the vertical scale
                // stays 1. Repeat wrapping is required so that UVs beyond 1 tile the texture
                // instead of smearing its edge.
                Vector2 texSc = new Vector2 (tileAmount * 0.0416f, 1.0f);
                tex.wrapMode = TextureWrapMode.Repeat;
                mat.mainTexture = tex;
                var texProportion = ((float)tex.height / (float)tex.width);
                var width3 = 1.0f * startWidth / startWidth;
                var amount31 = texSc.x / texProportion;
                mat.SetTextureScale("_MainTex", texSc);
                line.textureMode = LineTextureMode.Tile;
            }

            line.material = mat;
            // These flat colors apply until a SetLineColors call replaces them with a gradient.
            line.startColor = color;
            line.endColor = color;

            // Lines neither cast nor receive shadows and produce no motion vectors.
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.motionVectorGenerationMode = UnityEngine.MotionVectorGenerationMode.ForceNoMotion;

            return line;
        }

        static Gradient _CreateGradient(List<Color> gradientColors, List<float> gradientColorsPos = null)
        {
            var gradient = new Gradient();

            var gradientColorKeys = new List<GradientColorKey>();
            var gradientAplhaKeys = new List<GradientAlphaKey>();

            // Explicit positions are used only when their count matches the colors; otherwise key
            // i sits at i/(count-1), so three colors land at 0, 0.5 and 1.
            var isColorsPosExist = ((gradientColorsPos != null) && (gradientColorsPos.Count == gradientColors.Count));

            var colorsLength = gradientColors.Count;
            var colorsCount = 8;
            // A Unity Gradient holds at most 8 keys, so extra colors are cut. RemoveRange trims
            // the caller's own list, and the even spacing below is then computed over 8 colors.
            if (gradientColors.Count > colorsCount)
            {
                Debug.Log("Warning! _CreateGradient: number of colors=" + colorsLength.ToString() + " reduced to 8");
                gradientColors.RemoveRange(colorsCount, colorsLength - colorsCount);
                colorsLength = colorsCount;

            }

            for (int i = 0; i < colorsLength; ++i)
            {
                // The one-color SetLineColors passes the color twice, which yields keys at 0 and
                // 1.
                gradientColorKeys.Add(new GradientColorKey(gradientColors[i], isColorsPosExist ? gradientColorsPos[i] : (float)i / ((float)gradientColors.Count - 1)));
                // Alpha keys reuse each color's alpha at the same positions, so transparency
                // follows the colors.
                gradientAplhaKeys.Add(new GradientAlphaKey(gradientColors[i].a, isColorsPosExist ? gradientColorsPos[i] : (float)i / ((float)gradientColors.Count - 1)));
            }

            gradient.SetKeys(
            gradientColorKeys.ToArray(),
            gradientAplhaKeys.ToArray()
            );

            return gradient;
        }
    }
}
