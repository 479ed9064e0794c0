using System;
using System.Collections.Generic;
using Cyvibex.TaskScripts.Common;
using DG.Tweening;
using UnityEngine;
using UnityEngine.U2D;

namespace Cyvibex.Utils
{
	/// <summary>
	/// The app's basic sprite: a child object of a given size whose anchor point sits at its origin. It shows
	/// a 2D Toolkit sprite of a collection, a sprite of an atlas, or a texture, and may carry 3D/2D box colliders
	/// of the same rectangle.
	/// </summary>
	public class SunSprite : MonoBehaviour
	{
		/// <summary>Atlases loaded from Resources/Atlases, by name.</summary>
		public static Dictionary<string, SpriteAtlas> sprAtlases = new Dictionary<string, SpriteAtlas>();
		static readonly Dictionary<string, tk2dSpriteCollectionData> collections = new Dictionary<string, tk2dSpriteCollectionData>();

		[SerializeField] protected Renderer sprRenderer;
		// What a copy (Instantiate) keeps, as Unity serializes it; the pivot (a nullable) and the tween are not kept.
		[SerializeField] protected tk2dSlicedSprite tkSprite;
		[SerializeField] MeshFilter meshFilter;
		[SerializeField] BoxCollider collider3d;
		[SerializeField] BoxCollider2D collider2d;
		[SerializeField] ClickProtection2d clickProtection;
		[SerializeField] Vector2 size;
		[SerializeField] Color color = Color.white;
		[SerializeField] TaskUtils.Anchor anchor = TaskUtils.Anchor.MiddleCenter;
		[SerializeField] Texture2D texture;
		[SerializeField] string spriteName;
		[SerializeField] string atlasName;
		[SerializeField] bool flipX, flipY;
		[SerializeField] bool originalProportion;
		Vector2? pivot;
		[SerializeField] CyvibexController.UV_Mapping uvType;
		Tweener fadeOutTween;

		public SpriteRenderer SprRenderer => sprRenderer as SpriteRenderer;
		public BoxCollider Collider3d => collider3d;
		public string SpriteName => spriteName;
		public int ItemId { get; set; }
		/// <summary>Called back when a fade-out has ended.</summary>
		public TweenInfo tweenInfo { get; } = new TweenInfo();

		public Texture2D Texture
		{
			get { return texture; }
			set { SetTexture(value); UvType = uvType; }
		}

		/// <summary>Tile repeats the texture across in its own proportion (once down); Stretch draws it once over the size.</summary>
		public CyvibexController.UV_Mapping UvType
		{
			get { return uvType; }
			set
			{
				uvType = value;
				if (texture == null || sprRenderer == null) return;
				if (value == CyvibexController.UV_Mapping.Tile) SetTilingTexture(texture, new Vector2(0f, 1f));
				else sprRenderer.material.SetTextureScale("_MainTex", Vector2.one);
			}
		}

		public Vector2 Size
		{
			get { return size; }
			set
			{
				size = value;
				// A box collider the object was given (a ButtonS_UI's required one) is fitted too, flat.
				if (collider3d == null && (collider3d = GetComponent<BoxCollider>()) != null) collider3d.size = Vector3.zero;
				Rebuild();
			}
		}

		public Color Color
		{
			get { return color; }
			set { color = value; ApplyColor(); }
		}

		public float Alpha
		{
			get { return color.a; }
			set { color.a = value; ApplyColor(); }
		}

		public bool FlipX
		{
			get { return flipX; }
			set { flipX = value; ApplyFlip(); }
		}

		public bool FlipY
		{
			get { return flipY; }
			set { flipY = value; ApplyFlip(); }
		}

		public static SunSprite CreateSpriteFromCollection(string name, Transform parentTrf, Vector2 size, string collectionName, string spriteName,
			bool isCollider3d = true, bool isCollider2d = false, float border = 0f, float colorBrightness = 1f,
			TaskUtils.Anchor anchor = TaskUtils.Anchor.MiddleCenter, bool originalProportion = false)
		{
			return CreateSpriteFromCollection(name, parentTrf, size, collectionName, spriteName, isCollider3d, isCollider2d,
				Vector4.one * border, colorBrightness, anchor, originalProportion);
		}

		/// <summary>The border gives the nine-slice margins (left, bottom, right, top) as parts of the sprite's size.</summary>
		public static SunSprite CreateSpriteFromCollection(string name, Transform parentTrf, Vector2 size, string collectionName, string spriteName,
			bool isCollider3d, bool isCollider2d, Vector4 border, float colorBrightness = 1f,
			TaskUtils.Anchor anchor = TaskUtils.Anchor.MiddleCenter, bool originalProportion = false)
		{
			var spr = NewSprite<SunSprite>(name, parentTrf);
			if (!collections.TryGetValue(collectionName ?? "", out var data))
				collections[collectionName ?? ""] = data = new tk2dSpriteCollectionData();
			spr.tkSprite = spr.gameObject.AddComponent<tk2dSlicedSprite>();
			spr.tkSprite.Collection = data;
			spr.tkSprite.SetBorder(border.x, border.y, border.z, border.w);
			spr.atlasName = collectionName;
			spr.sprRenderer = spr.gameObject.AddComponent<MeshRenderer>(); // 2D Toolkit draws its sprites as meshes
			spr.meshFilter = spr.gameObject.AddComponent<MeshFilter>();
			spr.Init(size, spriteName, isCollider3d, isCollider2d, colorBrightness, anchor, originalProportion);
			return spr;
		}

		/// <summary>
		/// The factory as one part of the app calls it: useCollider gives a 3D collider. markAsStatic and
		/// createCanvas (a static-batching mark and an own UI canvas) and the sortingOrder have no part here.
		/// sortingOrder is a double only to keep this overload apart from the float-border one.
		/// </summary>
		public static SunSprite CreateSpriteFromCollection(string name, Transform parentTrf, Vector2 size, string collectionName, string spriteName,
			bool markAsStatic, bool createCanvas, double sortingOrder, float colorBrightness = 1f,
			TaskUtils.Anchor anchor = TaskUtils.Anchor.MiddleCenter, bool useCollider = true)
		{
			return CreateSpriteFromCollection(name, parentTrf, size, collectionName, spriteName, useCollider, false, 0f, colorBrightness, anchor);
		}

		/// <summary>A sprite without colliders whose anchor point o sits at its origin.</summary>
		public static SunSprite CreateSpriteFromCollection(string name, Transform parentTrf, Vector2 size, string collectionName, string spriteName,
			TaskUtils.Anchor o)
		{
			return CreateSpriteFromCollection(name, parentTrf, size, collectionName, spriteName, false, anchor: o);
		}

		/// <summary>
		/// A sprite without colliders: isUseFramePad adds the app's frame padding round the size, isFitToWdh makes the
		/// height follow the width in the sprite's own proportion. The border is a double only to keep this overload
		/// apart from the float-border one.
		/// </summary>
		public static SunSprite CreateSpriteFromCollection(string name, Transform parentTrf, Vector2 size, string collectionName, string spriteName,
			bool isUseFramePad, bool isFitToWdh, double border, float colorBrightness, TaskUtils.Anchor anchor)
		{
			if (isUseFramePad) size += Vector2.one * 2f * CyvibexController.padding;
			var spr = CreateSpriteFromCollection(name, parentTrf, size, collectionName, spriteName, false, false, (float)border, colorBrightness, anchor);
			Vector2 own = spr.PictureSize();
			if (isFitToWdh && own.x > 0) spr.Size = new Vector2(size.x, size.x * own.y / own.x);
			return spr;
		}

		/// <summary>
		/// A sprite under transform (useParent) or beside it at its place; useSize false lets the sprite keep its own
		/// proportion within the size.
		/// </summary>
		public static SunSprite CreateSpriteFromCollection(string name, Vector2 size, Transform transform, string atlasName, string spriteName,
			bool useSize, bool useParent, TaskUtils.Anchor anchor)
		{
			var spr = CreateSpriteFromCollection(name, useParent ? transform : transform.parent, size, atlasName, spriteName,
				anchor: anchor, originalProportion: !useSize);
			if (!useParent) spr.transform.localPosition = transform.localPosition;
			return spr;
		}

		/// <summary>A sprite whose point center (parts 0..1 of its size from the lower left corner) sits at its origin.</summary>
		public static SunSprite CreateSpriteFromCollection(string name, Transform parentTrf, Vector2 size, string collectionName, string spriteName, Vector2 center)
		{
			var spr = CreateSpriteFromCollection(name, parentTrf, size, collectionName, spriteName);
			spr.pivot = center;
			spr.Rebuild();
			return spr;
		}

		/// <summary>
		/// isCentralSize: the size is laid out round the sprite's centre, whatever the anchor.
		/// tk and imageWidthAdaptation give the anchor (the point kept in place when the size changes); pivot, the part
		/// (0..1) of the width at the origin, the anchor keeping the height's. orientationFixOff false keeps the sprite
		/// upright on screen however its parent is turned.
		/// </summary>
		public static SunSprite CreateSpriteFromAtlas(string name, Transform parentTrf, Vector2 size, string atlasName, string spriteName,
			bool isCollider3d = false, bool isCollider2d = false, float border = 0f, float colorBrightness = 1f,
			TaskUtils.Anchor anchor = TaskUtils.Anchor.MiddleCenter, bool originalProportion = false, bool isCentralSize = false,
			TaskUtils.Anchor? tk = null, TaskUtils.Anchor? imageWidthAdaptation = null, float? pivot = null, bool orientationFixOff = true)
		{
			var spr = CreateSpriteFromAtlas(name, parentTrf, size, atlasName, spriteName, isCollider3d, isCollider2d,
				Vector4.one * border, colorBrightness, isCentralSize ? TaskUtils.Anchor.MiddleCenter : tk ?? imageWidthAdaptation ?? anchor, originalProportion);
			if (pivot.HasValue)
			{
				spr.pivot = new Vector2(pivot.Value, 0.5f - TaskUtils.AnchorCenter(spr.anchor, Vector2.one).y);
				spr.Rebuild();
			}
			if (!orientationFixOff) spr.transform.rotation = Quaternion.identity;
			return spr;
		}

		/// <summary>An atlas sprite drawn sliced to the size; the border is kept by the atlas' sprite itself.</summary>
		public static SunSprite CreateSpriteFromAtlas(string name, Transform parentTrf, Vector2 size, string atlasName, string spriteName,
			bool isCollider3d, bool isCollider2d, Vector4 border, float colorBrightness = 1f,
			TaskUtils.Anchor anchor = TaskUtils.Anchor.MiddleCenter, bool originalProportion = false)
		{
			var spr = NewSprite<SunSprite>(name, parentTrf);
			var sr = spr.gameObject.AddComponent<SpriteRenderer>();
			sr.drawMode = SpriteDrawMode.Sliced;
			spr.sprRenderer = sr;
			spr.atlasName = atlasName;
			spr.Init(size, spriteName, isCollider3d, isCollider2d, colorBrightness, anchor, originalProportion);
			return spr;
		}

		public static SunSprite CreateSpriteFromTexture(string name, Transform parentTrf, Vector2 size, Texture2D texture,
			bool isCollider3d = false, bool isCollider2d = false, float border = 0, float roundEdges = 0,
			TaskUtils.Anchor anchor = TaskUtils.Anchor.MiddleCenter, bool originalProportion = false)
		{
			var spr = NewSprite<SunSprite>(name, parentTrf);
			spr.originalProportion = originalProportion;
			spr.CreateSprite(texture, parentTrf, size, isCollider3d, isCollider2d, roundEdges, null, anchor);
			return spr;
		}

		/// <summary>A texture drawn with the named shader (an empty name keeps the default one).</summary>
		public static SunSprite CreateSpriteFromTexture(string name, Transform parentTrf, Vector2 size, Texture2D texture,
			bool isCollider3d, bool isCollider2d, float border, float roundEdges, TaskUtils.Anchor anchor, string shaderName)
		{
			var spr = NewSprite<SunSprite>(name, parentTrf);
			spr.CreateSprite(texture, parentTrf, size, isCollider3d, isCollider2d, roundEdges, shaderName, anchor);
			return spr;
		}

		/// <summary>A texture from Resources by its path.</summary>
		public static SunSprite CreateSpriteFromTexture(string name, Transform parentTrf, Vector2 size, string textureResourcePath,
			bool isCollider3d = true, bool isCollider2d = false, float border = 0, float roundEdges = 0,
			TaskUtils.Anchor anchor = TaskUtils.Anchor.MiddleCenter, bool originalProportion = false)
		{
			return CreateSpriteFromTexture(name, parentTrf, size, Resources.Load<Texture2D>(textureResourcePath), isCollider3d, isCollider2d,
				border, roundEdges, anchor, originalProportion);
		}

		static T NewSprite<T>(string name, Transform parentTrf) where T : SunSprite
		{
			var go = new GameObject(string.IsNullOrEmpty(name) ? "SunSpriteObj" : name);
			go.transform.SetParent(parentTrf, false);
			return go.AddComponent<T>();
		}

		/// <summary>
		/// Shows the texture on this object: through the renderer it already has (a mesh quad for a
		/// MeshRenderer), else through a sliced sprite renderer.
		/// </summary>
		protected void CreateSprite(Texture2D texture, Transform parentTrf, Vector2 size, bool isCollider3d, bool isCollider2d,
			float roundEdges, string shaderName, TaskUtils.Anchor anchor)
		{
			if (transform.parent != parentTrf) transform.SetParent(parentTrf, false);
			sprRenderer = GetComponent<Renderer>();
			if (sprRenderer is MeshRenderer)
				meshFilter = GetComponent<MeshFilter>() ?? gameObject.AddComponent<MeshFilter>();
			else if (sprRenderer == null)
				sprRenderer = gameObject.AddComponent<SpriteRenderer>();
			var mat = new Material(Shader.Find(string.IsNullOrEmpty(shaderName) ? "Unlit/Transparent" : shaderName));
			// A rounded shader takes the corner radius as a part of the shorter side.
			mat.SetFloat("_Radius", roundEdges);
			sprRenderer.material = mat;
			this.texture = texture;
			Init(size, texture != null ? texture.name : null, isCollider3d, isCollider2d, 1f, anchor, originalProportion);
		}

		/// <summary>Replaces the material by the one at the Resources path, keeping the texture and colour.</summary>
		protected void SetMaterial(string materialPath)
		{
			var mat = Resources.Load<Material>(materialPath);
			if (mat == null) return;
			sprRenderer.material = new Material(mat);
			ApplyTexture();
			ApplyColor();
		}

		void Init(Vector2 size, string spriteName, bool isCollider3d, bool isCollider2d, float colorBrightness, TaskUtils.Anchor anchor, bool originalProportion)
		{
			this.originalProportion = originalProportion;
			this.anchor = anchor;
			color = new Color(colorBrightness, colorBrightness, colorBrightness, 1f);
			if (isCollider3d)
			{
				// Flat, as a box collider fitted to the sprite's quad: what lies in front of the sprite is hit first.
				collider3d = gameObject.AddComponent<BoxCollider>();
				collider3d.size = Vector3.zero;
			}
			if (isCollider2d)
			{
				// The 2D collider, and a click guard of the same rectangle on a child that stops 2D raycasts.
				collider2d = gameObject.AddComponent<BoxCollider2D>();
				clickProtection = new GameObject("ClickProtection2d").AddComponent<ClickProtection2d>();
				clickProtection.transform.SetParent(transform, false);
			}
			if (texture != null) ApplyTexture();
			else SetSprite(spriteName);
			this.size = size;
			Rebuild();
			ApplyColor();
		}

		/// <summary>Shows another sprite of the same collection or atlas.</summary>
		public void SetSprite(string name)
		{
			spriteName = name;
			if (tkSprite != null)
			{
				tkSprite.SetSprite(name ?? "");
				return;
			}
			var sr = SprRenderer;
			if (sr == null || texture != null || string.IsNullOrEmpty(atlasName)) return;
			if (!sprAtlases.TryGetValue(atlasName, out var atlas) || atlas == null)
				sprAtlases[atlasName] = atlas = Resources.Load<SpriteAtlas>("Atlases/" + atlasName);
			sr.sprite = atlas != null ? atlas.GetSprite(name) : null;
			Rebuild();
		}

		public void SetTexture(Texture2D tex)
		{
			texture = tex;
			spriteName = tex != null ? tex.name : null;
			ApplyTexture();
			Rebuild();
		}

		public void SetTexture(string textureResourcePath)
		{
			SetTexture(Resources.Load<Texture2D>(textureResourcePath));
		}

		/// <summary>Repeats the texture: tiling.x/.y times across; a zero part repeats it in proportion to the other.</summary>
		public void SetTilingTexture(Texture2D tex, Vector2 tiling)
		{
			SetTexture(tex);
			if (tex == null || sprRenderer == null) return;
			tex.wrapMode = TextureWrapMode.Repeat;
			float aspect = size.y > 0 && tex.height > 0 ? size.x / size.y * tex.height / tex.width : 1f;
			if (tiling.y == 0) tiling.y = tiling.x / aspect;
			if (tiling.x == 0) tiling.x = tiling.y * aspect;
			sprRenderer.material.SetTextureScale("_MainTex", tiling);
		}

		public void SetAnchor(TaskUtils.Anchor newAnchor)
		{
			anchor = newAnchor;
			Rebuild();
		}

		/// <summary>Tweens the alpha to the value, then calls back.</summary>
		public Tweener DoFade(float alpha, float duration, Action callback = null)
		{
			DOTween.Kill(this);
			var t = DOTween.To(() => Alpha, a => Alpha = a, alpha, duration).SetTarget(this);
			if (callback != null) t.OnComplete(() => callback());
			return t;
		}

		/// <summary>Fades out after the delay, then hides the object and calls tweenInfo's callback.</summary>
		public void FadeOut(float delay = 0f, float duration = 0.3f)
		{
			StopFadeOutTween();
			fadeOutTween = DOTween.To(() => Alpha, a => Alpha = a, 0f, duration).SetDelay(delay).SetTarget(this);
			fadeOutTween.OnComplete(() =>
			{
				fadeOutTween = null;
				HideObject();
				tweenInfo.Complete();
			});
		}

		public void StopFadeOutTween()
		{
			fadeOutTween.Kill();
			fadeOutTween = null;
		}

		public void HideObject()
		{
			gameObject.SetActive(false);
		}

		void ApplyTexture()
		{
			if (sprRenderer == null) return;
			sprRenderer.material.mainTexture = texture;
			var sr = SprRenderer;
			if (sr != null)
				sr.sprite = texture == null ? null : Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), Vector2.one * 0.5f, 1f);
		}

		/// <summary>The size of the picture itself: the texture's, or the collection sprite's; zero when unknown.</summary>
		Vector2 PictureSize()
		{
			if (texture != null) return new Vector2(texture.width, texture.height);
			if (tkSprite != null && tkSprite.CurrentSprite != null) return tkSprite.CurrentSprite.untrimmedBoundsData[1];
			return Vector2.zero;
		}

		/// <summary>The drawn size: the given one, or the largest of the picture's proportion that fits it.</summary>
		Vector2 DrawnSize()
		{
			Vector2 own = PictureSize();
			if (!originalProportion || own.x == 0 || own.y == 0) return size;
			float scale = Mathf.Min(size.x / own.x, size.y / own.y);
			return new Vector2(own.x * scale, own.y * scale);
		}

		void Rebuild()
		{
			Vector2 drawn = DrawnSize();
			Vector2 center = pivot.HasValue ? new Vector2((0.5f - pivot.Value.x) * drawn.x, (0.5f - pivot.Value.y) * drawn.y)
				: TaskUtils.AnchorCenter(anchor, drawn);
			if (tkSprite != null)
			{
				tkSprite.anchor = (tk2dBaseSprite.Anchor)Enum.Parse(typeof(tk2dBaseSprite.Anchor), anchor.ToString());
				tkSprite.dimensions = drawn;
			}
			if (meshFilter != null) meshFilter.mesh = TaskUtils.BuildQuad(drawn.x, drawn.y, anchor);
			var sr = SprRenderer;
			if (sr != null)
			{
				sr.drawMode = SpriteDrawMode.Sliced;
				sr.size = drawn;
				if (sr.sprite != null && sr.sprite.texture != null)
				{
					// The pivot puts the anchor point of the picture at the origin.
					var tex = sr.sprite.texture;
					var pivot = new Vector2(0.5f - center.x / Mathf.Max(drawn.x, 1e-6f), 0.5f - center.y / Mathf.Max(drawn.y, 1e-6f));
					sr.sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), pivot, 1f);
				}
			}
			if (collider3d != null)
			{
				collider3d.center = new Vector3(center.x, center.y, collider3d.center.z);
				collider3d.size = new Vector3(drawn.x, drawn.y, collider3d.size.z);
			}
			if (collider2d != null)
			{
				collider2d.offset = center;
				collider2d.size = drawn;
			}
			if (clickProtection != null)
			{
				clickProtection.SetSize(drawn);
				clickProtection.transform.localPosition = new Vector3(center.x, center.y, 0.2f);
			}
			ApplyFlip();
		}

		void ApplyColor()
		{
			if (tkSprite != null) tkSprite.color = color;
			var sr = SprRenderer;
			if (sr != null) sr.color = color;
			else if (sprRenderer != null) sprRenderer.material.color = color;
		}

		void ApplyFlip()
		{
			if (tkSprite != null)
			{
				tkSprite.FlipX = flipX;
				tkSprite.FlipY = flipY;
				return;
			}
			var s = transform.localScale;
			transform.localScale = new Vector3(flipX ? -Mathf.Abs(s.x) : Mathf.Abs(s.x), flipY ? -Mathf.Abs(s.y) : Mathf.Abs(s.y), s.z);
		}

		public class TweenInfo
		{
			Action onComplete;

			public void SetOnComplete(Action callback) { onComplete = callback; }

			internal void Complete()
			{
				var cb = onComplete;
				onComplete = null;
				cb?.Invoke();
			}
		}
	}
}
