using System;
using System.Collections;
using System.Collections.Generic;
using Cyvibex.Utils;
using DG.Tweening;
using UnityEngine;
using static CyvibexController;

namespace Cyvibex.TaskScripts.Common
{
	/// <summary>
	/// Helpers that build the screens in code: anchored quads and sprites, overlays, panels, screen areas
	/// and grids of items, plus small random and colour helpers.
	/// </summary>
	public static class TaskUtils
	{
		public enum Anchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

		/// <summary>Fully transparent black, the "no colour given" value of task data.</summary>
		public static readonly Color colorZero = new Color(0f, 0f, 0f, 0f);

		static readonly System.Random rnd = new System.Random();

		/// <summary>Center of a rectangle of this size whose anchor point is at the origin.</summary>
		public static Vector2 AnchorCenter(Anchor anchor, Vector2 size)
		{
			int col = (int)anchor % 3, row = (int)anchor / 3;   // col: 0 left .. 2 right; row: 0 upper .. 2 lower
			return new Vector2((1 - col) * size.x / 2f, (row - 1) * size.y / 2f);
		}

		/// <summary>
		/// Destroys the object; with a duration its sprites fade out first. Immediate destroys at once, else at
		/// the end of the frame. The callback gets the transform before it goes.
		/// </summary>
		public static void DestroyTrf(Transform trf, bool immediate = true, float duration = 0f, Action<Transform> callback = null)
		{
			if (trf == null) { callback?.Invoke(null); return; }
			if (duration > 0f)
			{
				foreach (var spr in trf.GetComponentsInChildren<SunSprite>()) spr.DoFade(0f, duration);
				DOTween.To(() => 0f, v => { }, 1f, duration).OnComplete(() => DestroyTrf(trf, immediate, 0f, callback));
				return;
			}
			callback?.Invoke(trf);
			if (immediate) UnityEngine.Object.DestroyImmediate(trf.gameObject);
			else UnityEngine.Object.Destroy(trf.gameObject);
		}

		public static Texture2D CreateTexture2x2(Color color)
		{
			var tex = new Texture2D(2, 2);
			tex.SetPixels(new[] { color, color, color, color });
			tex.Apply();
			return tex;
		}

		/// <summary>A width x height quad in the xy plane, its anchor point at the origin, uv 0..1.</summary>
		public static Mesh BuildQuad(float width, float height, Anchor anchor)
		{
			Vector2 c = AnchorCenter(anchor, new Vector2(width, height));
			float l = c.x - width / 2, r = c.x + width / 2, b = c.y - height / 2, t = c.y + height / 2;
			var mesh = new Mesh { name = "Quad" };
			mesh.vertices = new[] { new Vector3(l, b, 0), new Vector3(l, t, 0), new Vector3(r, t, 0), new Vector3(r, b, 0) };
			mesh.uv = new[] { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0) };
			mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
			return mesh;
		}

		/// <summary>A disc of the radius as a fan of segments starting at the angle (degrees); uv around 0 (offset by 0.5).</summary>
		public static Mesh BuildCircle(int segments, float startAngle, float radius)
		{
			var verts = new Vector3[segments + 1];
			var uv = new Vector2[segments + 1];
			var tris = new int[segments * 3];
			for (int i = 0; i < segments; i++)
			{
				float a = (startAngle + 360f * i / segments) * Mathf.Deg2Rad;
				verts[i + 1] = new Vector3(Mathf.Cos(a) * radius, Mathf.Sin(a) * radius, 0);
				uv[i + 1] = new Vector2(Mathf.Cos(a) * 0.5f, Mathf.Sin(a) * 0.5f);
				tris[i * 3] = 0; tris[i * 3 + 1] = (i + 1) % segments + 1; tris[i * 3 + 2] = i + 1;
			}
			var mesh = new Mesh { name = "Circle" };
			mesh.vertices = verts;
			mesh.uv = uv;
			mesh.triangles = tris;
			return mesh;
		}

		/// <summary>Scales the mesh's vertices so that it becomes width x height around its center.</summary>
		public static void ResizeMesh(Mesh mesh, float width, float height)
		{
			Bounds b = mesh.bounds;
			var v = mesh.vertices;
			for (int i = 0; i < v.Length; i++)
				v[i] = new Vector3(b.center.x + (v[i].x - b.center.x) * (b.size.x > 0 ? width / b.size.x : 1f),
					b.center.y + (v[i].y - b.center.y) * (b.size.y > 0 ? height / b.size.y : 1f), v[i].z);
			mesh.vertices = v;
		}

		/// <summary>A textured quad on the given object (a new one when null), drawn with the shader (an unlit transparent one by default).</summary>
		public static GameObject CreateSpriteQuad(Texture2D texture, Vector2 size, GameObject go = null, string shaderName = "")
		{
			return CreateSpriteQuadRounded(texture, size, go, shaderName, 0f, Anchor.MiddleCenter);
		}

		/// <summary>As CreateSpriteQuad, with the corner radius (a part of the shorter side) handed to the shader.</summary>
		public static GameObject CreateSpriteQuadRounded(Texture2D texture, Vector2 size, GameObject go, string shaderName, float radius, Anchor anchor = Anchor.MiddleCenter)
		{
			if (go == null) go = new GameObject("SpriteQuad");
			var mf = go.GetComponent<MeshFilter>();
			if (mf == null) mf = go.AddComponent<MeshFilter>();
			var mr = go.GetComponent<MeshRenderer>();
			if (mr == null) mr = go.AddComponent<MeshRenderer>();
			mf.mesh = BuildQuad(size.x, size.y, anchor);
			mr.material = new Material(Shader.Find(string.IsNullOrEmpty(shaderName) ? "Unlit/Transparent" : shaderName));
			mr.material.mainTexture = texture;
			mr.material.SetFloat("_Radius", radius);
			return go;
		}

		/// <summary>Puts the texture on the object's mesh; grey draws it with the given (grey-scale) shader.</summary>
		public static GameObject SetTextureInMeshRenderer(Texture2D texture, Vector2 size, GameObject go, string shaderName, bool grey)
		{
			return CreateSpriteQuad(texture, size, go, grey ? shaderName : "");
		}

		/// <summary>Takes the texture off the renderer and frees it.</summary>
		public static void RemoveTexture(Renderer renderer)
		{
			if (renderer == null || renderer.material == null) return;
			var tex = renderer.material.mainTexture;
			renderer.material.mainTexture = null;
			if (tex != null) UnityEngine.Object.Destroy(tex);
		}

		/// <summary>A coloured rectangle of the size, catching clicks through its colliders.</summary>
		public static SunSprite CreateOverlay(Transform parent, Vector2 size, Color color, string name, bool isCollider3d = true, bool isCollider2d = true)
		{
			var spr = SunSprite.CreateSpriteFromTexture(name, parent, size, CreateTexture2x2(Color.white), isCollider3d, isCollider2d);
			spr.Color = color;
			return spr;
		}

		/// <summary>A screen-wide black overlay at depth z that fades in to the alpha overlayTo.</summary>
		public static SunSprite OverlayFadeIn(Transform parent, float z = 0f, float overlayTo = 0.4f, float duration = 0.5f)
		{
			var overlay = CreateOverlay(parent, new Vector2(ScreenWidth, ScreenHeight) * 1.2f, new Color(0f, 0f, 0f, 0f), "Overlay", true, false);
			overlay.transform.localPosition = new Vector3(0f, 0f, z);
			overlay.DoFade(overlayTo, duration);
			return overlay;
		}

		/// <summary>Fades the overlay out, destroys it and calls back.</summary>
		public static void OverlayFadeOut(SunSprite overlay, float duration = 0.3f, Action callback = null)
		{
			if (overlay == null) { callback?.Invoke(); return; }
			overlay.DoFade(0f, duration, () =>
			{
				DestroyTrf(overlay.transform, false);
				callback?.Invoke();
			});
		}

		/// <summary>
		/// A rounded panel in one of the app's colours at the position; a border width draws a second panel of
		/// the border colour that much larger behind it.
		/// </summary>
		public static SunSprite CreatePanel(Transform parent, Vector3 pos, Vector2 size, float radiusScale, CyvibexColors color,
			int borderWidth, CyvibexColors borderColor, Anchor anchor = Anchor.MiddleCenter, float border = 0.5f, string spriteName = null)
		{
			if (string.IsNullOrEmpty(spriteName)) spriteName = radiusScale > 0 ? "panelCircle" : "primitiv_9s";
			var panel = CreateCustomPanel(parent, pos, size, spriteName, radiusScale, anchor, border);
			panel.Color = ColorUtils.cyvibexColors[color];
			if (borderWidth > 0)
			{
				var frame = CreateCustomPanel(panel.transform, new Vector3(0f, 0f, 0.1f), size + 2f * borderWidth * Vector2.one, spriteName, radiusScale, anchor, border);
				frame.Color = ColorUtils.cyvibexColors[borderColor];
				if (anchor != Anchor.MiddleCenter) frame.transform.localPosition += (Vector3)(AnchorCenter(anchor, Vector2.one * 2f * borderWidth) * -1f);
			}
			return panel;
		}

		/// <summary>A white panel of a frame-collection sprite; radiusScale scales the slice border (the corner radius).</summary>
		public static SunSprite CreateCustomPanel(Transform parent, Vector3 pos, Vector2 size, string spriteName, float radiusScale = 1f,
			Anchor anchor = Anchor.MiddleCenter, float border = 0.5f)
		{
			var panel = SunSprite.CreateSpriteFromCollection("Panel", parent, size, "FrameCollection", spriteName, false, false,
				border * radiusScale, 1f, anchor);
			panel.transform.localPosition = pos;
			return panel;
		}

		/// <summary>A 2D Toolkit mask of the size at the position; a visible colour also shows the masked rectangle.</summary>
		public static tk2dUIMask CreateTK2DMask(string name, Transform parent, Vector2 size, Vector3 pos, float depth = 1f,
			tk2dBaseSprite.Anchor maskAnchor = tk2dBaseSprite.Anchor.MiddleCenter, bool createBoxCollider = false, Color color = default(Color),
			Anchor anchor = Anchor.MiddleCenter)
		{
			var go = new GameObject(name);
			go.transform.SetParent(parent, false);
			go.transform.localPosition = pos;
			var mask = go.AddComponent<tk2dUIMask>();
			mask.size = size;
			mask.depth = depth;
			mask.anchor = maskAnchor;
			mask.createBoxCollider = createBoxCollider;
			mask.Build();
			if (color.a > 0f)
			{
				var spr = CreateOverlay(go.transform, size, color, name + "Color", false, false);
				spr.SetAnchor(anchor);
			}
			return mask;
		}

		/// <summary>
		/// A screen area: relHeight percent of the screen's height and relWidth percent of its width, its top at
		/// posY; rect gets its left, top, width and height.
		/// </summary>
		public static GameObject CreateAreaUI(string name, GameObject parent, float posY, float relHeight, float relWidth, out Rect rect,
			float depth = 0f, bool withBg = false)
		{
			float w = ScreenWidth * relWidth / 100f, h = ScreenHeight * relHeight / 100f;
			rect = new Rect(-w / 2f, posY, w, h);
			var area = NewArea(name, parent, new Vector2(w, h), withBg);
			area.transform.localPosition = new Vector3(0f, posY - h / 2f, depth);
			return area;
		}

		/// <summary>An area relHeight x relWidth percent of the screen, shown at position and moved to targetPosition.</summary>
		public static GameObject CreateAreaUI(string name, GameObject parent, float relHeight, float relWidth, out Rect rect,
			Vector3 position, Vector3 targetPosition, float duration = 0.3f)
		{
			float w = ScreenWidth * relWidth / 100f, h = ScreenHeight * relHeight / 100f;
			rect = new Rect(targetPosition.x - w / 2f, targetPosition.y, w, h);
			var area = NewArea(name, parent, new Vector2(w, h), false);
			area.transform.localPosition = position;
			if (position != targetPosition) area.transform.DOLocalMove(targetPosition, duration);
			return area;
		}

		static GameObject NewArea(string name, GameObject parent, Vector2 size, bool withBg)
		{
			var area = new GameObject(name);
			if (parent != null) area.transform.SetParent(parent.transform, false);
			var box = area.AddComponent<BoxCollider>();
			box.size = new Vector3(size.x, size.y, 0f);
			box.enabled = false;
			if (withBg) CreateOverlay(area.transform, size, new Color(1f, 1f, 1f, 0.2f), name + "Bg", false, false).transform.localPosition = new Vector3(0, 0, 1f);
			return area;
		}

		/// <summary>A bubble (see BubbleUI_Script.Create) on a new object; returns the object.</summary>
		public static GameObject CreateBubble(string text, Vector2 size, string name, Transform parent, float z, bool cacheAnimHelpers,
			float minFontSize, float maxFontSize, Vector4 padding, string bgTexturePath, Color bgColor, Color textColor, Color subTitleColor,
			bool useTypeWriting, Anchor anchor = Anchor.MiddleCenter)
		{
			return BubbleUI_Script.Create(text, size, name, parent, z, cacheAnimHelpers, minFontSize, maxFontSize, padding, bgTexturePath,
				bgColor, textColor, subTitleColor, useTypeWriting, anchor).gameObject;
		}

		/// <summary>A bubble of the background shape in bgColor with a shadow of the shadow colour behind it.</summary>
		public static GameObject CreateBubble(string text, Vector2 size, string name, Transform parent, float z, bool cacheAnimHelpers,
			float minFontSize, float maxFontSize, Vector4 padding, Color textColor, Color subTitleColor, string bgShape, Color bgColor,
			Color shadowColor, bool useTypeWriting, Anchor anchor = Anchor.MiddleCenter)
		{
			var go = CreateBubble(text, size, name, parent, z, cacheAnimHelpers, minFontSize, maxFontSize, padding, bgShape, bgColor, textColor,
				subTitleColor, useTypeWriting, anchor);
			if (shadowColor.a > 0f)
			{
				var shadow = CreateOverlay(go.transform, size, shadowColor, "Shadow", false, false);
				shadow.SetAnchor(anchor);
				shadow.transform.localPosition = new Vector3(padding.x * 0.2f, -padding.x * 0.2f, 0.6f);
			}
			return go;
		}

		/// <summary>The size of an item or area object: its sprite, else its box collider, else its renderer's bounds.</summary>
		public static Vector2 GetObjSize(GameObject go)
		{
			var spr = go.GetComponent<SunSprite>();
			if (spr != null) return spr.Size;
			var box = go.GetComponent<BoxCollider>();
			if (box != null) return box.size;
			var r = go.GetComponent<Renderer>();
			return r != null ? (Vector2)r.bounds.size : Vector2.zero;
		}

		/// <summary>
		/// The texture over the whole screen on the parent: covering it (cut at the anchor side), or fitted inside it.
		/// </summary>
		public static GameObject CreateSpriteInScreen(GameObject parent, Texture2D texture, Anchor anchor = Anchor.MiddleCenter, bool fitInside = false)
		{
			var screen = new Vector2(ScreenWidth, ScreenHeight);
			Vector2 size = screen;
			if (texture != null && texture.width > 0 && texture.height > 0)
			{
				float sx = screen.x / texture.width, sy = screen.y / texture.height;
				float s = fitInside ? Mathf.Min(sx, sy) : Mathf.Max(sx, sy);
				size = new Vector2(texture.width * s, texture.height * s);
			}
			var go = CreateSpriteQuad(texture, size);
			go.name = "ScreenSprite";
			go.transform.SetParent(parent.transform, false);
			// The picture's anchor side lines up with the screen's same side.
			Vector2 off = AnchorCenter(anchor, screen) * -1f + AnchorCenter(anchor, size);
			go.transform.localPosition = new Vector3(off.x, off.y, 10f);
			return go;
		}

		/// <summary>Where an image's center goes for it to sit at the anchor (a name like "UpperLeft") of the area.</summary>
		public static Vector2 PositionFromAnchor(string anchor, Vector2 areaSize, Vector2 imageSize)
		{
			if (!Enum.TryParse(anchor, true, out Anchor a)) a = Anchor.MiddleCenter;
			return AnchorCenter(a, imageSize) - AnchorCenter(a, areaSize);
		}

		public static TextAnchor AnchorToTextAlignment(Anchor anchor)
		{
			return (TextAnchor)Enum.Parse(typeof(TextAnchor), anchor.ToString());
		}

		/// <summary>
		/// Columns (x) and rows (y) for count items of itemSize's proportion in the area that give the items
		/// the largest size; preferRows takes more rows on a tie, squareGrid keeps rows and columns within one.
		/// </summary>
		public static Vector2 GetOptimalColRowCount(Vector2 areaSize, Vector2 itemSize, int count, bool preferRows = false, bool squareGrid = false)
		{
			if (count <= 0) return Vector2.zero;
			if (itemSize.x <= 0 || itemSize.y <= 0) itemSize = Vector2.one;
			int bestCols = 1; float bestScale = -1f;
			for (int cols = 1; cols <= count; cols++)
			{
				int rows = (count + cols - 1) / cols;
				if (squareGrid && Mathf.Abs(rows - cols) > 1 && count > 2) continue;
				float scale = Mathf.Min(areaSize.x / (cols * itemSize.x), areaSize.y / (rows * itemSize.y));
				if (scale > bestScale + 1e-5f || (preferRows && Mathf.Abs(scale - bestScale) <= 1e-5f && cols < bestCols))
				{
					bestScale = scale;
					bestCols = cols;
				}
			}
			return new Vector2(bestCols, (count + bestCols - 1) / bestCols);
		}

		/// <summary>Columns and rows for count square items keeping the area's proportion.</summary>
		public static Vector2 GetSimpleOptColRowCount(Vector2 areaSize, int count)
		{
			if (count <= 0) return Vector2.zero;
			int cols = Mathf.Clamp(Mathf.CeilToInt((float)Math.Sqrt(count * areaSize.x / Mathf.Max(areaSize.y, 1f))), 1, count);
			return new Vector2(cols, (count + cols - 1) / cols);
		}

		/// <summary>
		/// Copies of the prefab in a rows x cols grid (worked out when zero) filling the area with the padding between;
		/// each is scaled to its cell (unless keepSize) and placed at depth z.
		/// </summary>
		public static GameObject[] CreatePrefabsInArea(GameObject prefab, string[] names, GameObject area, int count, int rows = 0, int cols = 0,
			Vector2 paddW = default(Vector2), float posFromBottom = 0f, bool keepSize = false, Vector3 offset = default(Vector3),
			Anchor anchor = Anchor.MiddleCenter, bool fillRowsFirst = true, bool activate = true)
		{
			Vector2 areaSize = GetObjSize(area), prefSize = GetObjSize(prefab);
			if (rows <= 0 || cols <= 0)
			{
				var cr = GetOptimalColRowCount(areaSize, prefSize, count);
				cols = (int)cr.x; rows = (int)cr.y;
			}
			var cell = new Vector2((areaSize.x - paddW.x * (cols + 1)) / cols, (areaSize.y - paddW.y * (rows + 1)) / rows);
			var objs = new GameObject[count];
			for (int i = 0; i < count; i++)
			{
				int c = fillRowsFirst ? i % cols : i / rows, r = fillRowsFirst ? i / cols : i % rows;
				var go = UnityEngine.Object.Instantiate(prefab);
				go.name = names != null && i < names.Length ? names[i] : prefab.name + i;
				go.transform.SetParent(area.transform, false);
				if (!keepSize && prefSize.x > 0 && prefSize.y > 0)
					go.transform.localScale = Vector3.one * Mathf.Min(cell.x / prefSize.x, cell.y / prefSize.y);
				Vector2 p = new Vector2(-areaSize.x / 2 + paddW.x + cell.x / 2 + c * (cell.x + paddW.x),
					areaSize.y / 2 - paddW.y - cell.y / 2 - r * (cell.y + paddW.y)) - AnchorCenter(anchor, areaSize);
				go.transform.localPosition = new Vector3(p.x, p.y, posFromBottom) + offset;
				go.SetActive(activate);
				objs[i] = go;
			}
			return objs;
		}

		public static Texture2D GetLangFlagTexture(string lang)
		{
			return Resources.Load<Texture2D>("Textures/Flags/" + lang);
		}

		/// <summary>The numbers 0..count-1 in random order.</summary>
		public static int[] RandomInt(int count)
		{
			var a = new int[count];
			for (int i = 0; i < count; i++) a[i] = i;
			ShuffleArray(a);
			return a;
		}

		public static string RandomString(string s)
		{
			var chars = s.ToCharArray();
			ShuffleArray(chars);
			return new string(chars);
		}

		public static string[] RandomString(string[] words)
		{
			var copy = (string[])words.Clone();
			ShuffleArray(copy);
			return copy;
		}

		public static void ShuffleArray<T>(T[] array)
		{
			for (int i = array.Length - 1; i > 0; i--)
			{
				int j = rnd.Next(i + 1);
				T t = array[i]; array[i] = array[j]; array[j] = t;
			}
		}

		/// <summary>Moves the element at from to the index to, shifting those between.</summary>
		public static void ShiftElement<T>(T[] array, int from, int to)
		{
			T item = array[from];
			if (from < to) Array.Copy(array, from + 1, array, from, to - from);
			else Array.Copy(array, to, array, to + 1, from - to);
			array[to] = item;
		}

		/// <summary>Tweens the sprite's alpha after the delay.</summary>
		public static Tweener DoFade(tk2dBaseSprite sprite, float alpha, float duration, float delay = 0f)
		{
			return DOTween.To(() => sprite.color, c => sprite.color = c, new Color(sprite.color.r, sprite.color.g, sprite.color.b, alpha), duration)
				.SetDelay(delay).SetTarget(sprite);
		}

		/// <summary>The same as a coroutine that ends when the fade has, then calls back.</summary>
		public static IEnumerator DoFadeIe(tk2dBaseSprite sprite, float alpha, float duration, float delay, Action callback = null)
		{
			if (delay > 0f) yield return new WaitForSeconds(delay);
			float start = sprite.color.a, t = 0f;
			while (t < duration)
			{
				t += Time.deltaTime;
				var c = sprite.color;
				c.a = Mathf.Lerp(start, alpha, t / duration);
				sprite.color = c;
				yield return null;
			}
			var e = sprite.color;
			e.a = alpha;
			sprite.color = e;
			callback?.Invoke();
		}

		/// <summary>A picture with every visible pixel black: the silhouette of the shape.</summary>
		public static Texture2D GenerateSilhouette(Texture2D source)
		{
			var px = source.GetPixels(0, 0, source.width, source.height);
			for (int i = 0; i < px.Length; i++) px[i] = new Color(0f, 0f, 0f, px[i].a);
			var tex = new Texture2D(source.width, source.height);
			tex.SetPixels(px);
			tex.Apply();
			return tex;
		}

		/// <summary>Shows or hides the waiting indicator while a dialog's request runs.</summary>
		public static void ShowDialogWithLoadingInd(bool show)
		{
			if (show) DBUtils.ShowWaitingSprite();
			else DBUtils.HideWaitingSprite();
		}

		/// <summary>Frees the assets no object uses any more, and collects the garbage.</summary>
		public static void SpecUnloadUnusedAssets()
		{
			Resources.UnloadUnusedAssets();
			GC.Collect();
		}

		/// <summary>A small drag handle (a bar) at the position: where the panel is swiped from.</summary>
		public static GameObject CreateSwipeHandlerObj(Transform parent, Vector3 pos)
		{
			var handle = CreatePanel(parent, pos, new Vector2(padding * 5f, padding * 0.5f), 1f, CyvibexColors.DragHandle, 0, CyvibexColors.Red);
			handle.name = "SwipeHandler";
			return handle.gameObject;
		}
	}
}
