// Stand-in for Unity's Vector Graphics package (Unity.VectorGraphics: SVGParser, VectorUtils): no
// SVG renderer here, so importing gives an empty scene, tessellating it gives no geometry and the
// built sprite is a blank one.
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Unity.VectorGraphics
{
	public class Scene
	{
	}

	public static class SVGParser
	{
		public struct SceneInfo
		{
			public Scene Scene { get; internal set; }
		}

		public static SceneInfo ImportSVG(TextReader textReader, float dpi, float pixelsPerUnit,
			int windowWidth, int windowHeight, bool clipViewport)
		{
			return new SceneInfo { Scene = new Scene() };
		}
	}

	public static class VectorUtils
	{
		public struct TessellationOptions
		{
			public float StepDistance { get; set; }
			public float MaxCordDeviation { get; set; }
			public float MaxTanAngleDeviation { get; set; }
			public float SamplingStepSize { get; set; }
		}

		public class Geometry
		{
			public Vector2[] Vertices;
		}

		public enum Alignment { Center = 0 }

		public static List<Geometry> TessellateScene(Scene scene, TessellationOptions options)
		{
			return new List<Geometry>();
		}

		public static Sprite BuildSprite(List<Geometry> geoms, float svgPixelsPerUnit, Alignment alignment,
			Vector2 customPivot, ushort gradientResolution, bool flipYAxis = false)
		{
			var tex = new Texture2D(1, 1);
			return Sprite.Create(tex, new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f), svgPixelsPerUnit);
		}
	}
}
