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
		/// Destroys the object at once, or with childrenOnly only its children (the object stays); with a duration
		/// its sprites fade out first. The callback gets the transform before it goes.
		/// </summary>
		public static void DestroyTrf(Transform trf, bool childrenOnly = false, float duration = 0f, Action<Transform> callback = null)
		{
			if (trf == null) { callback?.Invoke(null); return; }
			if (duration > 0f)
			{
				foreach (var spr in trf.GetComponentsInChildren<SunSprite>()) spr.DoFade(0f, duration);
				DOTween.To(() => 0f, v => { }, 1f, duration).OnComplete(() => DestroyTrf(trf, childrenOnly, 0f, callback));
				return;
			}
			callback?.Invoke(trf);
			if (!childrenOnly) { UnityEngine.Object.DestroyImmediate(trf.gameObject); return; }
			for (int i = trf.childCount - 1; i >= 0; i--) UnityEngine.Object.DestroyImmediate(trf.GetChild(i).gameObject);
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

		/// <summary>The same panel, given with its anchor and no more, as its 3D collider (a text panel sizes and hides it).</summary>
		public static BoxCollider CreatePanel(Transform parent, Vector3 pos, Vector2 size, float radiusScale, CyvibexColors color,
			int borderWidth, CyvibexColors borderColor, Anchor anchor)
		{
			return CreatePanel(parent, pos, size, radiusScale, color, borderWidth, borderColor, anchor, 0.5f).Collider3d;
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
			var panel = SunSprite.CreateSpriteFromCollection("Panel", parent, size, "FrameCollection", spriteName, true, false,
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
		/// the largest size; preferRows takes more rows on a tie, squareGrid keeps rows and columns within one where
		/// such a grid holds the items at their size (a column of wide items stays a column).
		/// </summary>
		public static Vector2 GetOptimalColRowCount(Vector2 areaSize, Vector2 itemSize, int count, bool preferRows = false, bool squareGrid = false)
		{
			if (count <= 0) return Vector2.zero;
			if (itemSize.x <= 0 || itemSize.y <= 0) itemSize = Vector2.one;
			bool keepSquare = false;
			for (int cols = 1; squareGrid && count > 2 && cols <= count; cols++)
			{
				int rows = (count + cols - 1) / cols;
				if (Mathf.Abs(rows - cols) <= 1 && cols * itemSize.x <= areaSize.x && rows * itemSize.y <= areaSize.y) keepSquare = true;
			}
			int bestCols = 1; float bestScale = -1f;
			for (int cols = 1; cols <= count; cols++)
			{
				int rows = (count + cols - 1) / cols;
				if (keepSquare && Mathf.Abs(rows - cols) > 1) continue;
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
		/// Copies of the prefab in a grid of cols to a row and rows (worked out when zero) filling the area with the padding
		/// between, at depth z; each is an item (a box collider and an ItemAnim) fitted to its cell unless keepSize: a sprite
		/// resized, anything else scaled.
		/// </summary>
		public static GameObject[] CreatePrefabsInArea(GameObject prefab, string[] names, GameObject area, int count, int cols = 0, int rows = 0,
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
				{
					float fit = Mathf.Min(cell.x / prefSize.x, cell.y / prefSize.y);
					var spr = go.GetComponent<SunSprite>();
					if (spr != null) spr.Size = prefSize * fit;
					else go.transform.localScale = Vector3.one * fit;
				}
				if (go.GetComponent<BoxCollider>() == null) go.AddComponent<BoxCollider>().size = GetObjSize(go);
				if (go.GetComponent<ItemAnim>() == null) go.AddComponent<ItemAnim>();
				Vector2 p = new Vector2(-areaSize.x / 2 + paddW.x + cell.x / 2 + c * (cell.x + paddW.x),
					areaSize.y / 2 - paddW.y - cell.y / 2 - r * (cell.y + paddW.y)) - AnchorCenter(anchor, areaSize);
				go.transform.localPosition = go.GetComponent<ItemAnim>().startPosition = new Vector3(p.x, p.y, posFromBottom) + offset; // an item sent back returns here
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

		static GameObject itemAreaPref;

		/// <summary>
		/// The template of an answer item: a rounded white frame sprite with a box collider, an ItemAnim and a hidden
		/// "highlightSprite" of the same shape behind it. One shared template, parked off screen; callers copy it.
		/// </summary>
		public static GameObject CreateItemAreaPref()
		{
			if (itemAreaPref != null) return itemAreaPref;
			var spr = SunSprite.CreateSpriteFromCollection("ItemArea", null, Vector2.one * 128f, "FrameCollection", "primitiv_9s", true, false, 0.45f);
			itemAreaPref = spr.gameObject;
			itemAreaPref.AddComponent<ItemAnim>();
			itemAreaPref.transform.localPosition = new Vector3(-ScreenHeight, ScreenHeight * 2f, 0f);
			var hl = SunSprite.CreateSpriteFromCollection("highlightSprite", itemAreaPref.transform, Vector2.one * 136f, "FrameCollection", "primitiv_9s", false, false, 0.45f);
			hl.transform.localPosition = new Vector3(0f, 0f, 0.1f);
			hl.Color = new Color(1f, 0.85f, 0.2f, 1f);
			hl.gameObject.SetActive(false);
			return itemAreaPref;
		}

		/// <summary>Gives an item (a copy of a frame template) its size in scene units: sliced sprite(s), collider, colour.</summary>
		static void SetItemSize(GameObject go, Vector2 size, Color color)
		{
			var ss = go.GetComponent<tk2dSlicedSprite>();
			if (ss != null)
			{
				ss.dimensions = new Vector2(size.x / ss.scale.x, size.y / ss.scale.y);
				ss.color = color;
				var hl = go.transform.Find("highlightSprite");
				var hs = hl != null ? hl.GetComponent<tk2dSlicedSprite>() : null;
				// The highlight stays the same few units larger than the item.
				if (hs != null) hs.dimensions = ss.dimensions + Vector2.one * padding * 0.25f / ss.scale.x;
			}
			var box = go.GetComponent<BoxCollider>();
			if (box == null) box = go.AddComponent<BoxCollider>();
			box.center = Vector3.zero;
			box.size = new Vector3(size.x, size.y, 0.2f);
			if (go.GetComponent<ItemAnim>() == null) go.AddComponent<ItemAnim>();
		}

		static GameObject CopyItem(GameObject pref, Transform parent, string name, Vector3 pos)
		{
			var go = UnityEngine.Object.Instantiate(pref);
			go.name = name;
			go.SetActive(true);
			go.transform.SetParent(parent, false);
			go.transform.localPosition = pos;
			return go;
		}

		/// <summary>
		/// Copies of the background as a rows x cols grid of cells filling the area inside the padding, with the spacing
		/// between. Circles and squares get square cells. imageMask clips each cell's picture with a mask (over the
		/// upper three quarters when the cells also carry a text).
		/// </summary>
		public static GameObject[] CreateAreasGrid(int rows, int cols, GameObject parentArea, Vector2 padding, Vector2 spacing, bool imageMask,
			Models.Tasks.TaskChooseAnswers.ItemType itemType, Color color, GameObject background, string[] names = null, bool isAreaText = false)
		{
			Vector2 area = GetObjSize(parentArea);
			var cell = new Vector2((area.x - 2f * padding.x - (cols - 1) * spacing.x) / cols, (area.y - 2f * padding.y - (rows - 1) * spacing.y) / rows);
			if (itemType != Models.Tasks.TaskChooseAnswers.ItemType.Rect) cell = Vector2.one * Mathf.Min(cell.x, cell.y);
			var objs = new GameObject[rows * cols];
			for (int i = 0; i < objs.Length; i++)
			{
				int r = i / cols, c = i % cols;
				var pos = new Vector3((c - (cols - 1) / 2f) * (cell.x + spacing.x), ((rows - 1) / 2f - r) * (cell.y + spacing.y), -1f);
				objs[i] = CopyItem(background, parentArea.transform, names != null && i < names.Length ? names[i] : "Area_" + i, pos);
				SetItemSize(objs[i], cell, color);
				if (imageMask)
				{
					var maskSize = isAreaText ? new Vector2(cell.x, cell.y * 0.75f) : cell;
					CreateTK2DMask("ImageMask", objs[i].transform, maskSize, new Vector3(0f, (cell.y - maskSize.y) / 2f, -0.5f));
				}
			}
			return objs;
		}

		/// <summary>
		/// count copies of the background of itemSize in rows from the top of the parent's area, as many in a row as the
		/// width takes, the rows centred.
		/// </summary>
		public static GameObject[] CreateSquarePlaceholders(GameObject background, int count, Vector2 itemSize, Transform parent, Vector2 parentSize,
			Vector2 padding, Vector2 spacing, Color color, Models.Tasks.TaskChooseAnswers.ItemType itemType)
		{
			if (itemType == Models.Tasks.TaskChooseAnswers.ItemType.Circle) itemSize = Vector2.one * Mathf.Min(itemSize.x, itemSize.y);
			int cols = Mathf.Clamp((int)((parentSize.x - 2f * padding.x + spacing.x) / (itemSize.x + spacing.x)), 1, Mathf.Max(count, 1));
			var objs = new GameObject[count];
			for (int i = 0; i < count; i++)
			{
				int r = i / cols, c = i % cols, inRow = Mathf.Min(cols, count - r * cols);
				var pos = new Vector3((c - (inRow - 1) / 2f) * (itemSize.x + spacing.x),
					parentSize.y / 2f - padding.y - itemSize.y / 2f - r * (itemSize.y + spacing.y), -1f);
				objs[i] = CopyItem(background, parent, "Item_" + i, pos);
				SetItemSize(objs[i], itemSize, color);
			}
			return objs;
		}

		/// <summary>
		/// A column of full-width panels (copies of the background) from the top of the parent's area, one per text,
		/// each as high as its text needs, up to linesMax lines, with the text aligned inside.
		/// </summary>
		public static GameObject[] CreateTextPanels(GameObject background, Transform parent, Vector2 parentSize, Vector2 padding, string[] texts,
			Color color, Anchor alignment, int linesMax)
		{
			float lineH = padding.y > 0 ? Mathf.Max(padding.y, CyvibexController.padding * 1.5f) : CyvibexController.padding * 1.5f;
			float w = parentSize.x - 2f * padding.x, y = parentSize.y / 2f - padding.y;
			int charsPerLine = Mathf.Max(1, (int)((w - 2f * padding.x) / (lineH * 0.5f)));
			var objs = new GameObject[texts.Length];
			for (int i = 0; i < texts.Length; i++)
			{
				string text = texts[i] ?? "";
				int lines = Mathf.Clamp(Mathf.CeilToInt(text.Length / (float)charsPerLine), 1, Mathf.Max(linesMax, 1));
				var size = new Vector2(w, lines * lineH + padding.y);
				objs[i] = CopyItem(background, parent, "TextPanel_" + i, new Vector3(0f, y - size.y / 2f, -1f));
				SetItemSize(objs[i], size, color);
				var t = UTextCreate.CreateUiTextGO(objs[i], "Text", true);
				t.Init(new Vector2(w - 2f * padding.x, lines * lineH), lineH * 0.4f, lineH * 0.8f, CyvibexController.defaultBlackColor, text,
					AnchorToTextAlignment(alignment));
				t.transf.localPosition = new Vector3(0f, 0f, -1f);
				y -= size.y + padding.y;
			}
			return objs;
		}

		/// <summary>
		/// Fills the item objects (in the order of idxs when given) with their picture and text: a background picture
		/// fills the item, another picture keeps its proportion (or fills the shape) above a text strip. Text anchors
		/// (parts 0..1 of the item) put the text over the picture there; square items show their text on a panel above
		/// them when selected; isTextBubble writes it in a bubble under the picture. isCheckMark adds the "Checkbox":
		/// a tint over filled squares, else a check box at the upper right corner. With idxs, an item's id is its answer's index.
		/// </summary>
		public static void CreateImageTextPlholder(GameObject[] objs, Texture2D[] textures, string[] texts, Color[] colors, Color textColor, float padding,
			int[] idxs, bool isBgTextures, bool isCheckMark = false, Vector2[] textAnchors = null, bool isTextBubble = false,
			Models.Tasks.TaskChooseAnswers.ItemType itemType = Models.Tasks.TaskChooseAnswers.ItemType.Rect, bool sharedBackground = false, bool isFillShape = false)
		{
			bool square = itemType == Models.Tasks.TaskChooseAnswers.ItemType.Square;
			for (int i = 0; i < objs.Length; i++)
			{
				int k = idxs != null && i < idxs.Length ? idxs[i] : i;
				var obj = objs[i];
				if (idxs != null) obj.GetComponent<ItemAnim>().itemId = k;
				Vector2 size = GetObjSize(obj);
				var ss = obj.GetComponent<tk2dSlicedSprite>();
				if (ss != null && colors != null && colors.Length > 0) ss.color = colors[sharedBackground ? 0 : Mathf.Min(k, colors.Length - 1)];
				string text = texts != null && k < texts.Length ? texts[k] : null;
				bool textStrip = !string.IsNullOrEmpty(text) && textAnchors == null && !square && !isBgTextures;
				float textH = textStrip ? padding * 2f : 0f;
				Texture2D tex = textures != null && k < textures.Length ? textures[k] : null;
				if (tex != null)
				{
					var imgSize = isBgTextures ? size : new Vector2(size.x - padding, size.y - padding - textH);
					var img = SunSprite.CreateSpriteFromTexture("Image", obj.transform, imgSize, tex, false, false, 0f,
						itemType == Models.Tasks.TaskChooseAnswers.ItemType.Circle ? 0.5f : 0f, Anchor.MiddleCenter, !isBgTextures && !isFillShape);
					img.transform.localPosition = new Vector3(0f, textH / 2f, -1f);
				}
				if (!string.IsNullOrEmpty(text))
				{
					if (square) TextPanel.CreatePanel(obj.transform, size, text, textColor).DoFade(0f, 0f);
					else if (isTextBubble)
						CreateBubble(text, new Vector2(size.x - padding, padding * 2f), "Caption", obj.transform, -2f, false, padding * 0.5f, padding,
							Vector4.one * padding * 0.25f, "", Color.white, textColor, textColor, false, Anchor.UpperCenter)
							.transform.localPosition = new Vector3(0f, -size.y / 2f, -2f);
					else
					{
						var t = UTextCreate.CreateUiTextGO(obj, "Text", true);
						var tSize = textStrip ? new Vector2(size.x - padding, textH) : new Vector2(size.x - padding, size.y / 3f);
						t.Init(tSize, padding * 0.5f, padding, textColor, text);
						// An anchor (0,0) .. (1,1) is a point of the item from its lower left corner.
						Vector2 p = textAnchors != null && k < textAnchors.Length ? new Vector2((textAnchors[k].x - 0.5f) * size.x, (textAnchors[k].y - 0.5f) * size.y)
							: new Vector2(0f, -size.y / 2f + textH / 2f + padding * 0.25f);
						t.transf.localPosition = new Vector3(p.x, p.y, -2f);
					}
				}
				if (isCheckMark)
				{
					bool tint = square && isFillShape;
					var check = SunSprite.CreateSpriteFromCollection("Checkbox", obj.transform, tint ? size : Vector2.one * padding * 2f,
						tint ? "FrameCollection" : "OptionCollection", tint ? "primitiv_9s" : "checkbox-off", false, false, tint ? 0.45f : 0f);
					if (tint) check.Color = Color.clear;
					check.transform.localPosition = tint ? new Vector3(0f, 0f, -3f) : new Vector3(size.x / 2f - padding, size.y / 2f - padding, -3f);
				}
			}
		}

		/// <summary>Into each area that has a picture (all when there are none) a copy of the circle prefab scaled to the area, showing the picture on its disc.</summary>
		public static GameObject[] CreateCircleSprites(GameObject[] areas, GameObject prefab, Texture2D[] textures)
		{
			var objs = new GameObject[textures != null ? Mathf.Min(areas.Length, textures.Length) : areas.Length];
			Vector2 prefSize = GetObjSize(prefab);
			for (int i = 0; i < objs.Length; i++)
			{
				var go = CopyItem(prefab, areas[i].transform, "Circle_" + i, new Vector3(0f, 0f, -1f));
				foreach (var col in go.GetComponentsInChildren<Collider>()) col.enabled = false;
				Vector2 area = GetObjSize(areas[i]);
				if (prefSize.x > 0 && prefSize.y > 0) go.transform.localScale = Vector3.one * Mathf.Min(area.x / prefSize.x, area.y / prefSize.y);
				AddCirclePicture(go, textures != null && i < textures.Length ? textures[i] : null, Vector3.zero);
				objs[i] = go;
			}
			return objs;
		}

		/// <summary>The picture on the disc of a circle item (the radius of its "circlebg"), facing the given way.</summary>
		static void AddCirclePicture(GameObject item, Texture2D tex, Vector3 rotation)
		{
			var cs = item.GetComponent<CircleSprite>();
			if (cs == null || tex == null) return;
			if (cs.conturSel == null) cs.conturSel = item;
			var bg = item.transform.Find("circlebg");
			var bgSpr = bg != null ? bg.GetComponent<SunSprite>() : null;
			float radius = (bgSpr != null ? bgSpr.Size.x : GetObjSize(item).x * 0.9f) / 2f;
			cs.CreateTexture(radius, tex, Vector2.zero, rotation);
		}

		/// <summary>
		/// Copies of the two-sided circle prefab (prefSize large) in a cols x rows grid of the area with the padding between, each with
		/// its picture on the front and the opposite picture on the back, at depth z.
		/// </summary>
		public static GameObject[] CreateCircleSpriteInArea(GameObject prefab, Vector2 prefSize, Texture2D[] textures, Texture2D[] texturesOpp,
			GameObject area, int cols, int rows, Vector2 paddW, float z)
		{
			int count = textures.Length;
			Vector2 areaSize = GetObjSize(area), itemSize = prefSize;
			if (cols <= 0 || rows <= 0) { var cr = GetOptimalColRowCount(areaSize, itemSize, count); cols = (int)cr.x; rows = (int)cr.y; }
			var cell = new Vector2((areaSize.x - paddW.x * (cols + 1)) / cols, (areaSize.y - paddW.y * (rows + 1)) / rows);
			float scale = itemSize.x > 0 && itemSize.y > 0 ? Mathf.Min(cell.x / itemSize.x, cell.y / itemSize.y) : 1f;
			var objs = new GameObject[count];
			for (int i = 0; i < count; i++)
			{
				int c = i % cols, r = i / cols;
				var pos = new Vector3((c - (cols - 1) / 2f) * (cell.x + paddW.x), ((rows - 1) / 2f - r) * (cell.y + paddW.y), z);
				var go = CopyItem(prefab, area.transform, "Circle_" + i, pos);
				go.transform.localScale = Vector3.one * scale;
				AddCirclePicture(go, textures[i], Vector3.zero);
				if (texturesOpp != null && i < texturesOpp.Length) AddCirclePicture(go, texturesOpp[i], new Vector3(0f, 180f, 0f));
				objs[i] = go;
			}
			return objs;
		}

		/// <summary>
		/// The answer clouds of a carousel: one item per answer under the parent at depth z, each a cloud sprite (a sliced
		/// sprite) of the alpha with the picture in front (or the highlight picture in front of that, hidden), the short
		/// name and a circle sprite's select effect, as SunItemBase items. A flat carousel gives no itemHeight (-1): its
		/// items are then a seventh of the screen's width high.
		/// </summary>
		public static SunItemBase[] CreateCloudsObjs(Transform parent, string[] shortNames, string[] texts, Texture2D[] textures, float alpha, float z,
			bool is3d, float itemHeight, Texture2D[] hlTextures)
		{
			if (itemHeight <= 0f) itemHeight = ScreenWidth / 7f;
			var items = new SunItemBase[textures.Length];
			for (int i = 0; i < textures.Length; i++)
			{
				var tex = textures[i];
				float w = tex != null && tex.height > 0 ? itemHeight * tex.width / tex.height : itemHeight;
				var cloud = SunSprite.CreateSpriteFromCollection("Cloud_" + i, parent, new Vector2(w, itemHeight) * 1.15f, "TaskCollection", "cloud", false, false, 0f);
				cloud.Alpha = alpha;
				var go = cloud.gameObject;
				go.AddComponent<ItemAnim>();
				go.AddComponent<CircleSprite>();
				go.transform.localPosition = new Vector3(0f, 0f, z);
				var item = go.AddComponent<CloudItem>();
				item.Size = new Vector2(w, itemHeight);
				item.ItemId = i;
				item.Text = go.GetComponent<ItemAnim>().text = texts != null && i < texts.Length ? texts[i] : "";
				go.AddComponent<BoxCollider>().size = new Vector3(w, itemHeight, is3d ? w : 0.2f);
				SunSprite.CreateSpriteFromTexture("Image", go.transform, new Vector2(w, itemHeight), tex, false, false, 0f, 0f, Anchor.MiddleCenter, true)
					.transform.localPosition = new Vector3(0f, 0f, -0.5f);
				if (hlTextures != null && i < hlTextures.Length && hlTextures[i] != null)
				{
					var hl = SunSprite.CreateSpriteFromTexture("Highlight", go.transform, new Vector2(w, itemHeight), hlTextures[i], false, false, 0f, 0f, Anchor.MiddleCenter, true);
					hl.transform.localPosition = new Vector3(0f, 0f, -1f);
					hl.gameObject.SetActive(false);
				}
				string shortName = shortNames != null && i < shortNames.Length ? shortNames[i] : null;
				if (!string.IsNullOrEmpty(shortName))
				{
					var t = UTextCreate.CreateUiTextGO(go, "ShortName", true);
					t.Init(new Vector2(w, CyvibexController.padding * 2f), CyvibexController.padding * 0.5f, CyvibexController.padding, CyvibexController.defaultBlackColor, shortName);
					t.transf.localPosition = new Vector3(0f, -itemHeight / 2f - CyvibexController.padding, -1f);
				}
				items[i] = item;
			}
			return items;
		}

		/// <summary>A cloud of a carousel: its selection (set through its carousel point) is its ItemAnim's, which the carousel reads.</summary>
		class CloudItem : SunItemBase
		{
			public override bool IsSelected
			{
				get { return base.IsSelected; }
				set { base.IsSelected = GetComponent<ItemAnim>().isSelected = value; }
			}
		}

		/// <summary>
		/// The strip the slides are dragged by: a coloured quad of the slides' height spanning all of them (offsetX apart),
		/// on the slides' parent, the slides moved under it; rect gets its left, top, width and height.
		/// </summary>
		public static GameObject CreateDragArea(GameObject prefArea, string name, float offsetX, out Rect rect, Color color, GameObject[] slides)
		{
			Vector2 slide = GetObjSize(slides[0]);
			float w = slides.Length * slide.x + (slides.Length - 1) * offsetX;
			var go = CreateSpriteQuad(CreateTexture2x2(color), new Vector2(w, slide.y));
			go.name = name;
			go.AddComponent<ItemAnim>();
			go.AddComponent<BoxCollider>().size = new Vector3(w, slide.y, 0f);
			Transform first = slides[0].transform;
			go.transform.SetParent(first.parent, false);
			// The first slide keeps its place: the strip's left part is under it.
			go.transform.localPosition = first.localPosition + new Vector3((w - slide.x) / 2f, 0f, 0f);
			foreach (var s in slides) s.transform.SetParent(go.transform, true);
			rect = new Rect(go.transform.localPosition.x - w / 2f, go.transform.localPosition.y + slide.y / 2f, w, slide.y);
			if (prefArea != null && prefArea.GetComponent<tk2dSlicedSprite>() != null)
				go.AddComponent<tk2dSlicedSprite>().Collection = prefArea.GetComponent<tk2dSlicedSprite>().Collection;
			return go;
		}

		/// <summary>A sliced area sprite of the collection (the prefab's name) of the size and colour, its center at posY.</summary>
		public static GameObject CreateArea(GameObject collectionPrefab, string name, GameObject parent, float posY, Vector2 size, Color color)
		{
			var spr = SunSprite.CreateSpriteFromCollection(name, parent.transform, size, collectionPrefab != null ? collectionPrefab.name : "FrameCollection", "primitiv_9s");
			spr.Color = color;
			spr.transform.localPosition = new Vector3(0f, posY, 0f);
			return spr.gameObject;
		}

		/// <summary>A copy of the prefab in the area, scaled to sizePercent (width %, height %) of the area, at the depth.</summary>
		public static GameObject CreatePrefabInArea(GameObject prefab, GameObject area, Vector2 sizePercent, float depth = 0f)
		{
			Vector2 areaSize = GetObjSize(area), prefSize = GetObjSize(prefab);
			var go = CopyItem(prefab, area.transform, prefab.name, new Vector3(0f, 0f, depth));
			if (prefSize.x > 0 && prefSize.y > 0)
				go.transform.localScale = Vector3.one * Mathf.Min(areaSize.x * sizePercent.x / 100f / prefSize.x, areaSize.y * sizePercent.y / 100f / prefSize.y);
			return go;
		}

		/// <summary>
		/// Lays count items of the sizes out as a grid centred on the origin: rectType columns (0: the column count that
		/// fits the area best, lineCount rows when given), the spacing between and the padding round. Returns the scale
		/// that makes the grid fit the area (1 when it fits or scrolls), positions get the items' centres.
		/// </summary>
		public static float SetGridFitInArea(Vector2[] sizes, Vector2 areaSize, int count, int rectType, int lineCount, out Vector3[] positions,
			Vector2 spacing, Vector2 paddingIn)
		{
			positions = new Vector3[count];
			if (count <= 0) return 1f;
			Vector2 cellSize = sizes[0];
			int cols = rectType > 0 ? rectType : lineCount > 0 ? Mathf.CeilToInt(count / (float)lineCount)
				: (int)GetOptimalColRowCount(areaSize - 2f * paddingIn, cellSize + spacing, count).x;
			cols = Mathf.Clamp(cols, 1, count);
			int rows = (count + cols - 1) / cols;
			var grid = new Vector2(cols * cellSize.x + (cols - 1) * spacing.x + 2f * paddingIn.x, rows * cellSize.y + (rows - 1) * spacing.y + 2f * paddingIn.y);
			float scale = Mathf.Min(Mathf.Min(1f, areaSize.x / grid.x), rectType > 0 ? 1f : areaSize.y / grid.y);
			for (int i = 0; i < count; i++)
			{
				int r = i / cols, c = i % cols, inRow = Mathf.Min(cols, count - r * cols);
				positions[i] = new Vector3((c - (inRow - 1) / 2f) * (cellSize.x + spacing.x), ((rows - 1) / 2f - r) * (cellSize.y + spacing.y), 0f) * scale;
			}
			return scale;
		}

		/// <summary>A crystal (CrystalScrt) on a new object under the parent, shown or hidden.</summary>
		public static CrystalScrt CreateCrystalObj(Transform parent, bool visibility)
		{
			var go = new GameObject("Crystal");
			go.transform.SetParent(parent, false);
			var crystal = go.AddComponent<CrystalScrt>();
			crystal.isVisible = visibility;
			return crystal;
		}

		/// <summary>
		/// The template of a letter tile: a 128 x 128 sprite of the frame collection with a box collider, an ItemAnim and
		/// its letter text "letterMesh" padding inside the edges; faceIndex is the slice border of the face picture (0
		/// stretches the whole picture). An unset colour keeps the picture white and the letter brown. Parked off screen.
		/// </summary>
		public static SunSprite CreateCustomLetterPrefab(string spriteName, int padding = 45, float faceIndex = 0f, Color bgColor = default(Color),
			Color textColor = default(Color))
		{
			var spr = SunSprite.CreateSpriteFromCollection("prefLetter", null, Vector2.one * 128f, "FrameCollection", spriteName, true, false, faceIndex);
			if (bgColor != default(Color)) spr.Color = bgColor;
			spr.gameObject.AddComponent<ItemAnim>();
			spr.transform.localPosition = new Vector3(-ScreenHeight, 0f, ScreenHeight * 2f);
			var letter = UTextCreate.CreateUiTextGO(spr.gameObject, "letterMesh", true);
			letter.Init(Vector2.one * (128f - padding), 30f, 70f, textColor != default(Color) ? textColor : ColorUtils.HexToColor("#853900FF"), "");
			letter.transf.localPosition = new Vector3(0f, 0f, -padding * 0.5f);
			return spr;
		}

		/// <summary>
		/// The template of a crossword letter block that turns over: the LetterScript root (with the block's collider)
		/// holds the front "faceSpr" with its "letterMesh", the block's top "topSpr" (turned up 90 degrees) with
		/// "letterMeshC", and a hidden "check" mark. Parked off screen.
		/// </summary>
		public static GameObject CreateRotatingLetterPrefab()
		{
			var root = new GameObject("prefRotLetter", typeof(LetterScript));
			root.transform.localPosition = new Vector3(-ScreenHeight, 0f, ScreenHeight * 2f);
			root.AddComponent<BoxCollider>().size = new Vector3(63f, 65f, 0.2f);
			var face = SunSprite.CreateSpriteFromCollection("faceSpr", root.transform, new Vector2(63f, 65f), "FrameCollection", "block-1", true, false, 0f);
			face.Collider3d.enabled = false; // its size is read; taps go through it to the block
			face.transform.localPosition = new Vector3(-0.52f, -0.31f, -33f);
			var faceText = UTextCreate.CreateUiTextGO(face.gameObject, "letterMesh", true);
			faceText.Init(new Vector2(50f, 50f), 20f, 48f, Color.black, " ");
			faceText.transf.localPosition = new Vector3(0f, 0f, -1f);
			var top = SunSprite.CreateSpriteFromCollection("topSpr", face.transform, new Vector2(62f, 66f), "FrameCollection", "block-2", false, false, 0f);
			top.transform.eulerAngles = new Vector3(90f, 0f, 0f);
			top.transform.localPosition = new Vector3(-0.22f, 33.8f, 36.3f);
			var topText = UTextCreate.CreateUiTextGO(top.gameObject, "letterMeshC", true);
			topText.Init(new Vector2(50f, 50f), 20f, 48f, Color.black, " ");
			topText.transf.localPosition = new Vector3(0f, 0f, -1f);
			var check = SunSprite.CreateSpriteFromCollection("check", root.transform, Vector2.one * 24f, "OptionCollection", "checkbox-on", false, false, 0f);
			check.transform.localPosition = new Vector3(24f, 24f, -40f);
			check.gameObject.SetActive(false);
			return root;
		}

		/// <summary>
		/// Keys for the letters: copies of the prefab named colliderName in rows of cols with the paddings between, scaled
		/// to fit the area (unless keepPrefabSize), centred across and from the top (topAlignment) or centred down, at
		/// depth z. withText writes each letter on its key (a space is an inactive gap); isColorIndexing colours the keys
		/// of the type: all in colorIdx when given, else each its own colour colorStep further on (randomly for random
		/// letters). addCollider2d gives the keys 2D colliders as well.
		/// </summary>
		public static GameObject[] CreateLettersToArea(GameObject prefab, string colliderName, GameObject parent, Rect area, char[] letters, bool isRandom,
			int cols, Vector2 paddings, float z, bool isColorIndexing, bool addCollider2d, int colorStep, bool keepPrefabSize, int colorIdx,
			ItemAnim.ScoreObjType type, bool withText, bool topAlignment)
		{
			int count = letters.Length;
			cols = Mathf.Clamp(cols, 1, Mathf.Max(count, 1));
			int rows = (count + cols - 1) / cols;
			Vector2 key = GetObjSize(prefab);
			var pitch = key + paddings;
			float scale = keepPrefabSize ? 1f : Mathf.Min(area.width / (cols * pitch.x), area.height / (rows * pitch.y));
			float top = topAlignment ? area.height / 2f - paddings.y * scale : rows * pitch.y * scale / 2f;
			var objs = new GameObject[count];
			for (int i = 0; i < count; i++)
			{
				int r = i / cols, c = i % cols;
				var go = CopyItem(prefab, parent.transform, colliderName,
					new Vector3((c - (cols - 1) / 2f) * pitch.x * scale, top - (r + 0.5f) * pitch.y * scale, z));
				go.transform.localScale = Vector3.one * scale;
				var anim = go.GetComponent<ItemAnim>() ?? go.AddComponent<ItemAnim>();
				anim.text = letters[i].ToString();
				anim.itemId = i;
				if (withText)
				{
					var txt = go.GetComponentInChildren<ISunText>() ?? UTextCreate.CreateUiTextGO(go, "letterMesh", true);
					txt.text = letters[i].ToString();
				}
				if (letters[i] == ' ')
				{
					var box = go.GetComponent<BoxCollider>();
					if (box != null) box.enabled = false;
				}
				if (addCollider2d) go.AddComponent<BoxCollider2D>().size = key;
				if (isColorIndexing) anim.SetColorScore_8(colorIdx >= 0 ? colorIdx : isRandom ? rnd.Next(8) : i * colorStep, type);
				objs[i] = go;
			}
			return objs;
		}

		/// <summary>
		/// Lays the objects (renamed colliderName) of the sizes out in rows in the area: a row breaks where the next one
		/// would pass the width or after an object marked in rowEnds. The spacing is between, the padding round; the
		/// rows are aligned across and the block down by the anchor, all scaled alike to fit, one unit in front of the area.
		/// A colour index gives every object that colour of the 8-colour bubble set.
		/// </summary>
		public static void SetObjsInArea(GameObject[] objs, string colliderName, Vector2[] sizes, GameObject area, Vector2 spacing, Vector2 padding,
			Anchor anchor, bool[] rowEnds = null, int colorIdx = -1)
		{
			Vector2 areaSize = GetObjSize(area), inner = areaSize - 2f * padding;
			var rows = new List<List<int>> { new List<int>() };
			var rowW = new List<float> { 0f };
			for (int i = 0; i < objs.Length; i++)
			{
				int last = rows.Count - 1;
				float add = sizes[i].x + (rows[last].Count > 0 ? spacing.x : 0f);
				if (rows[last].Count > 0 && rowW[last] + add > inner.x) { rows.Add(new List<int>()); rowW.Add(0f); last++; add = sizes[i].x; }
				rows[last].Add(i);
				rowW[last] += add;
				if (rowEnds != null && i < rowEnds.Length && rowEnds[i] && i < objs.Length - 1) { rows.Add(new List<int>()); rowW.Add(0f); }
			}
			var rowH = new float[rows.Count];
			float totalH = spacing.y * (rows.Count - 1), maxW = 0f;
			for (int r = 0; r < rows.Count; r++)
			{
				foreach (int i in rows[r]) rowH[r] = Mathf.Max(rowH[r], sizes[i].y);
				totalH += rowH[r];
				maxW = Mathf.Max(maxW, rowW[r]);
			}
			float scale = Mathf.Min(Mathf.Min(1f, inner.x / Mathf.Max(maxW, 1e-3f)), inner.y / Mathf.Max(totalH, 1e-3f));
			int col = (int)anchor % 3, row = (int)anchor / 3;
			float y = (row == 0 ? inner.y / 2f : row == 1 ? totalH * scale / 2f : -inner.y / 2f + totalH * scale);
			for (int r = 0; r < rows.Count; r++)
			{
				float w = rowW[r] * scale;
				float x = col == 0 ? -inner.x / 2f : col == 1 ? -w / 2f : inner.x / 2f - w;
				foreach (int i in rows[r])
				{
					var go = objs[i];
					go.name = colliderName;
					go.transform.SetParent(area.transform, false);
					go.transform.localScale = Vector3.one * scale;
					go.transform.localPosition = new Vector3(x + sizes[i].x * scale / 2f, y - rowH[r] * scale / 2f, -1f);
					var anim = go.GetComponent<ItemAnim>();
					if (anim != null) { anim.itemId = i; anim.startPosition = go.transform.localPosition; }
					x += (sizes[i].x + spacing.x) * scale;
					if (colorIdx >= 0 && go.GetComponent<ItemAnim>() != null) go.GetComponent<ItemAnim>().SetColorScore_8(colorIdx, ItemAnim.ScoreObjType.Bubble);
				}
				y -= (rowH[r] + spacing.y) * scale;
			}
		}

		/// <summary>
		/// A "GridArea" of rows x cols square cells (empty objects with colliders fill times the cell) in the part
		/// areaPart of the area, its anchor point at the area's same point.
		/// </summary>
		public static GameObject[] CreateObjsGrid(int rows, int cols, GameObject parentArea, Vector2 areaPart, Anchor anchor, float fill)
		{
			Vector2 area = GetObjSize(parentArea), fit = new Vector2(area.x * areaPart.x, area.y * areaPart.y);
			float side = Mathf.Min(fit.x / cols, fit.y / rows);
			var grid = new Vector2(cols * side, rows * side);
			var gridGo = new GameObject("GridArea");
			gridGo.transform.SetParent(parentArea.transform, false);
			gridGo.AddComponent<BoxCollider>().size = new Vector3(grid.x, grid.y, 0f);
			Vector2 pos = AnchorCenter(anchor, grid) - AnchorCenter(anchor, area);
			gridGo.transform.localPosition = new Vector3(pos.x, pos.y, -1f);
			var cells = new GameObject[rows * cols];
			for (int i = 0; i < cells.Length; i++)
			{
				cells[i] = new GameObject("Cell_" + i);
				cells[i].transform.SetParent(gridGo.transform, false);
				cells[i].AddComponent<BoxCollider>().size = new Vector3(side * fill, side * fill, 0.2f);
			}
			ArrangeObjsGridInRect(cells, cols);
			return cells;
		}

		/// <summary>Places the cells row by row, cols to a row, evenly over their parent's collider rectangle.</summary>
		public static void ArrangeObjsGridInRect(GameObject[] cells, int cols)
		{
			if (cells.Length == 0 || cols <= 0) return;
			int rows = (cells.Length + cols - 1) / cols;
			var box = cells[0].transform.parent != null ? cells[0].transform.parent.GetComponent<BoxCollider>() : null;
			Vector2 rect = box != null ? (Vector2)box.size : GetObjSize(cells[0]) * new Vector2(cols, rows);
			var pitch = new Vector2(rect.x / cols, rect.y / rows);
			for (int i = 0; i < cells.Length; i++)
				cells[i].transform.localPosition = new Vector3((i % cols - (cols - 1) / 2f) * pitch.x, ((rows - 1) / 2f - i / cols) * pitch.y, 0f);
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
