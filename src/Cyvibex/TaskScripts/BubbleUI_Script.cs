using System;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Utils;
using DG.Tweening;
using UnityEngine;

namespace Cyvibex.TaskScripts
{
	/// <summary>
	/// A speech or title bubble: an optional background of a texture (or plain colour) of the bubble's size,
	/// centred on its origin, and a title text inside it within the padding, with an optional subtitle and tail.
	/// The anchor the callers give aligns the title in the bubble.
	/// </summary>
	public class BubbleUI_Script : MonoBehaviour
	{
		public ISunText TitleTextMesh { get; private set; }
		public ISunText scptTextUI => TitleTextMesh;
		public SunTextBase.TextFitMode fitMode;
		/// <summary>The colour of the title's links ("#rrggbbaa"; empty keeps the text's own).</summary>
		public string linkColorStr { set { if (!string.IsNullOrEmpty(value)) TitleTextMesh.TextLinkColor = value; } }
		public bool NotBoxColliderForAllTextOnTextLink { set { TitleTextMesh.NotBoxColliderForAllTextOnTextLink = value; } }
		/// <summary>The bubble draws as a canvas of its own, sorted over what lies under it (the slide's pictures).</summary>
		public bool IsCanvas { get { return GetComponent<Canvas>().overrideSorting; } set { GetComponent<Canvas>().overrideSorting = value; } }

		SunSprite _bg, _tail;
		BoxCollider _collider;
		ISunText _subTitle;
		Vector2 _size;
		Vector4 _padding;
		int _maxFontSize;
		bool _typeWriting;
		Tweener _typeTween;
		string _typedTitle;

		public string GetTitleText => _typeTween.IsActive() ? _typedTitle : TitleTextMesh.text;
		public string SubTitleText => _subTitle != null ? _subTitle.text : string.Empty;
		public Color TextColor { set { TitleTextMesh.color = value; } }

		/// <summary>A text-only bubble: z is its depth under the parent; no background unless withBg.</summary>
		public static BubbleUI_Script Create(string text, Vector2 size, string name, Transform parent, float padding, bool cacheAnimHelpers = false,
			TaskUtils.Anchor anchor = TaskUtils.Anchor.UpperCenter, bool withBg = true, Color color = default(Color))
		{
			return Create(text, size, name, parent, padding, cacheAnimHelpers, 0f, 0f, Vector4.zero, string.Empty,
				withBg ? Color.white : Color.clear, color == default(Color) ? CyvibexController.defaultBlackColor : color, Color.clear, false, anchor);
		}

		/// <summary>
		/// A bubble of the size at depth z under the parent: the background texture (a plain one when empty) in bgColor,
		/// the text in textColor with the padding (left, top, right, bottom) and at most the max font size (0: any);
		/// with useTypeWriting each new title is written out letter by letter.
		/// </summary>
		public static BubbleUI_Script Create(string text, Vector2 size, string name, Transform parent, float z, bool cacheAnimHelpers = false,
			float minFontSize = 0f, float maxFontSize = 0f, Vector4 padding = default(Vector4), string bgTexturePath = "", Color bgColor = default(Color),
			Color textColor = default(Color), Color subTitleColor = default(Color), bool useTypeWriting = false,
			TaskUtils.Anchor anchor = TaskUtils.Anchor.UpperCenter, string subtitleColorHex = "")
		{
			var go = new GameObject(name);
			go.transform.SetParent(parent, false);
			go.transform.localPosition = new Vector3(0f, 0f, z);
			go.AddComponent<Canvas>(); // a UI bubble: the task screen sets its sorting
			var b = go.AddComponent<BubbleUI_Script>();
			// The bubble's rectangle, as callers read it; off, as the task areas' are, so taps reach what lies behind.
			b._collider = go.AddComponent<BoxCollider>();
			b._collider.enabled = false;
			b._padding = padding;
			b._maxFontSize = (int)maxFontSize;
			b._typeWriting = useTypeWriting;
			if (bgColor.a > 0f)
			{
				var tex = string.IsNullOrEmpty(bgTexturePath) ? null : Resources.Load<Texture2D>(bgTexturePath);
				b._bg = SunSprite.CreateSpriteFromTexture("Bg", go.transform, size, tex != null ? tex : TaskUtils.CreateTexture2x2(Color.white), false, false, 0f, 0f);
				b._bg.Color = bgColor;
				b._bg.transform.localPosition = new Vector3(0f, 0f, 0.5f);
			}
			b.TitleTextMesh = UTextCreate.CreateUiTextGO(go, "Title", true);
			b.TitleTextMesh.color = textColor == default(Color) ? CyvibexController.defaultBlackColor : textColor;
			b.TitleTextMesh.alignment = TaskUtils.AnchorToTextAlignment(anchor);
			if (subTitleColor.a > 0f || !string.IsNullOrEmpty(subtitleColorHex))
			{
				b._subTitle = UTextCreate.CreateUiTextGO(go, "SubTitle", true);
				b._subTitle.color = !string.IsNullOrEmpty(subtitleColorHex) ? ColorUtils.HexToColor(subtitleColorHex) : subTitleColor;
			}
			b.Layout(size, TaskUtils.Anchor.MiddleCenter);
			b.BubbleAllUpdate(text);
			return b;
		}

		void Layout(Vector2 size, TaskUtils.Anchor anchor)
		{
			_size = size;
			if (_bg != null) _bg.Size = size;
			Vector2 center = TaskUtils.AnchorCenter(anchor, size);
			_collider.size = new Vector3(size.x, size.y, 0f);
			_collider.center = center;
			var inner = new Vector2(size.x - _padding.x - _padding.z, size.y - _padding.y - _padding.w);
			float subH = _subTitle != null ? inner.y * 0.3f : 0f;
			TitleTextMesh.TextContainerSize = new Vector2(inner.x, inner.y - subH);
			TitleTextMesh.transf.localPosition = new Vector3(center.x + (_padding.x - _padding.z) / 2f, center.y + (_padding.w - _padding.y) / 2f + subH / 2f, -0.1f);
			if (_subTitle != null)
			{
				_subTitle.TextContainerSize = new Vector2(inner.x, subH);
				_subTitle.transf.localPosition = TitleTextMesh.transf.localPosition - new Vector3(0f, (inner.y - subH) / 2f + subH / 2f, 0f);
			}
		}

		/// <summary>New title (and subtitle) texts; a size resizes the bubble, and fit shrinks the font until the text fits.</summary>
		public void BubbleAllUpdate(string text, string subTitle = null, Vector2 size = default(Vector2), bool fit = false)
		{
			if (size != default(Vector2)) Layout(size, TaskUtils.Anchor.MiddleCenter);
			TitleTextMesh.text = text ?? string.Empty;
			if (subTitle != null && _subTitle != null) _subTitle.text = subTitle;
			if (fit) FitText();
			if (_typeWriting) TypeTitle();
		}

		/// <summary>Shows the title growing by 30 letters a second, never cut inside a rich-text tag.</summary>
		void TypeTitle()
		{
			string full = _typedTitle = TitleTextMesh.text;
			_typeTween?.Kill();
			_typeTween = DOTween.To(() => 0f, n =>
			{
				string part = full.Substring(0, (int)n);
				int lt = part.LastIndexOf('<');
				TitleTextMesh.text = lt > part.LastIndexOf('>') ? part.Substring(0, lt) : part;
			}, full.Length, full.Length / 30f).SetEase(Ease.Linear);
		}

		/// <summary>The text (kept when null) fitted into the new size.</summary>
		public void BubbleUpdateFitText(string text, Vector2 size)
		{
			BubbleAllUpdate(text ?? GetTitleText, null, size, true);
		}

		void FitText()
		{
			int fs = _maxFontSize > 0 ? _maxFontSize : Mathf.Max(1, (int)TitleTextMesh.TextContainerSize.y);
			TitleTextMesh.FontSize(fs);
			while (fs > 8 && TitleTextMesh.preferredHeight > TitleTextMesh.TextContainerSize.y) TitleTextMesh.FontSize(--fs);
		}

		/// <summary>A fixed font size, or a size between min and max when max is given.</summary>
		public void ForceSetFontSize(int size, int maxSize = 0)
		{
			if (maxSize > 0) TitleTextMesh.FontSize(size, maxSize);
			else TitleTextMesh.FontSize(size);
		}

		public int GetFontSize() => (int)TitleTextMesh.fontSize;

		public void SetTextAligement(TextAnchor alignment) { TitleTextMesh.alignment = alignment; }

		public void SetTextToCenter()
		{
			TitleTextMesh.alignment = TextAnchor.MiddleCenter;
			var p = TitleTextMesh.transf.localPosition;
			TitleTextMesh.transf.localPosition = new Vector3(0f, 0f, p.z);
		}

		/// <summary>A tail pointing right or left, top units below the bubble's top edge and offset along it, in the colour.</summary>
		public void SetTail(bool rightOrient, float top, float offset, Color color)
		{
			if (_tail == null)
				_tail = SunSprite.CreateSpriteFromTexture("Tail", transform, Vector2.one * CyvibexController.padding * 2f, "Textures/bubble_tail");
			_tail.Color = color;
			_tail.FlipX = !rightOrient;
			_tail.transform.localPosition = new Vector3(offset, _size.y / 2f - top, 0.4f);
		}

		/// <summary>Fades the background and the texts to the alpha, then calls back.</summary>
		public void DoFade(float alpha, float duration, Action callback = null)
		{
			if (_bg != null) _bg.DoFade(alpha, duration);
			if (_tail != null) _tail.DoFade(alpha, duration);
			var c = TitleTextMesh.color;
			DG.Tweening.DOTween.To(() => TitleTextMesh.color, v => TitleTextMesh.color = v, new Color(c.r, c.g, c.b, alpha), duration)
				.SetTarget(this).OnComplete(() => callback?.Invoke());
		}

		public void StopFadeEffect()
		{
			DG.Tweening.DOTween.Kill(this);
			if (_bg != null) DG.Tweening.DOTween.Kill(_bg);
			if (_tail != null) DG.Tweening.DOTween.Kill(_tail);
		}
	}
}
