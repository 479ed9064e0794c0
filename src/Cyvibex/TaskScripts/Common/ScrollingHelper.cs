using System;
using Cyvibex.Handlers;
using Cyvibex.Utils;
using DG.Tweening;
using UnityEngine;
using static CyvibexController;

namespace Cyvibex.TaskScripts.Common
{
	/// <summary>
	/// A scroll view on this object: a content object that scrolls vertically or horizontally inside the
	/// view size, masks at the view's two ends, optional lines there and a slider showing the position.
	/// </summary>
	public class ScrollingHelper : MonoBehaviour
	{
		ScrollingHandler _handler;
		DirectionMode _mode = DirectionMode.Vertical;
		Vector2 _viewSize, _contentSize;
		SunSprite _slider, _topLine, _bottomLine, _content;
		bool _showSlider;
		float _contentPadding;

		public GameObject ContentObject { get; private set; }
		public Vector2 ContentSize => _contentSize;
		public tk2dUIMask TopMask { get; private set; }
		public tk2dUIMask BottomMask { get; private set; }
		public BoxCollider ScrollerCollider { get; private set; }
		public ScrollingHandler Handler => _handler;
		public float SliderBtnOffset;
		public float SliderBtnZPos = -1f;
		/// <summary>The slider's travel (from, to) along the axis; zero uses the whole view.</summary>
		public Vector2 SliderConstraints;
		public bool isSliding { get; private set; }

		public bool IsScrolling => _handler != null && _handler.didScrolling;
		public bool IsAnimating => _handler != null && _handler.isAnimating;
		bool Vertical => _mode != DirectionMode.Horizontal;

		public Vector2 Position
		{
			get { return _handler != null ? _handler.Position : Vector2.zero; }
			set { if (_handler != null) _handler.Position = value; UpdateSlider(); }
		}

		/// <summary>The content's lowest point, in this object's space.</summary>
		public float GetBottomPosY => Position.y - _contentSize.y;

		public bool ShowSlider
		{
			get { return _showSlider; }
			set { _showSlider = value; UpdateSlider(); }
		}

		/// <summary>
		/// Builds the view: content, masks, the slider (grip) and the scroller that moves the content (returned).
		/// The content padding adds room after the content; a spacing makes the scroll stop at its multiples; the
		/// protect flags put click-catching strips of the colour above/below the view (under protectArea if given).
		/// </summary>
		public ScrollingHandler SetScrollController(DirectionMode mode, Vector2 viewSize, bool showGrip = false, bool allowDrag = true,
			float contentPadding = 0f, float spacing = 0f, Transform protectArea = null, bool isBotProtect = false, bool isTopProtect = false,
			Color protectColor = default(Color))
		{
			_mode = mode;
			_viewSize = viewSize;
			_contentPadding = contentPadding;
			if (SliderBtnOffset == 0f) SliderBtnOffset = viewSize.x / 2f - padding;
			if (ContentObject == null)
			{
				_content = SunSprite.CreateSpriteFromTexture("Content", transform, viewSize, TaskUtils.CreateTexture2x2(Color.clear), false, false,
					0f, 0f, Vertical ? TaskUtils.Anchor.UpperCenter : TaskUtils.Anchor.MiddleLeft);
				ContentObject = _content.gameObject;
				_handler = gameObject.AddComponent<ScrollingHandler>();
				_handler.InitScroll(Vertical, ContentObject.transform);
				ScrollerCollider = gameObject.AddComponent<BoxCollider>();
				_slider = SunSprite.CreateSpriteFromCollection("Slider", transform, new Vector2(padding * 0.5f, padding * 3f), "FrameCollection", "circleR16");
				_slider.Color = new Color(0f, 0f, 0f, 0.3f);
				TopMask = TaskUtils.CreateTK2DMask("TopMask", transform, Vector2.zero, Vector3.zero, 10f, tk2dBaseSprite.Anchor.LowerCenter);
				BottomMask = TaskUtils.CreateTK2DMask("BottomMask", transform, Vector2.zero, Vector3.zero, 10f, tk2dBaseSprite.Anchor.UpperCenter);
			}
			_handler.enabled = allowDrag;
			_handler.snapStep = spacing;
			if (isTopProtect) Protect(protectArea, protectColor, true);
			if (isBotProtect) Protect(protectArea, protectColor, false);
			UpdateViewSize(viewSize);
			_showSlider = showGrip;
			UpdateSlider();
			return _handler;
		}

		void Protect(Transform area, Color color, bool top)
		{
			var strip = TaskUtils.CreateOverlay(transform, new Vector2(_viewSize.x, ScreenHeight), color, top ? "TopProtect" : "BottomProtect", true, false);
			strip.SetAnchor(top ? TaskUtils.Anchor.LowerCenter : TaskUtils.Anchor.UpperCenter);
			strip.transform.localPosition = new Vector3(0f, (top ? 1f : -1f) * _viewSize.y / 2f, -3f);
			if (area != null) strip.transform.SetParent(area, true);
		}

		public void UpdateViewSize(Vector2 viewSize)
		{
			_viewSize = viewSize;
			ScrollerCollider.size = new Vector3(viewSize.x, viewSize.y, 0f);
			_handler.UpdateScroll(viewSize, viewSize, Vector2.zero);
			ContentObject.transform.localPosition = Vertical ? new Vector3(0f, viewSize.y / 2f, -1f) : new Vector3(-viewSize.x / 2f, 0f, -1f);
			UpdateMask(viewSize);
			UpdateContentSize(_contentSize == Vector2.zero ? viewSize : _contentSize);
		}

		/// <summary>
		/// Sets the content's size; keepPosition leaves it where it is (else it goes back to its start), and the
		/// offsets add room before and after the content.
		/// </summary>
		public void UpdateContentSize(Vector2 size, bool keepPosition = true, float topOffset = 0f, float bottomOffset = 0f)
		{
			_contentSize = size;
			_content.Size = size;
			_handler.contentHeight = Vertical ? size.y : size.x;
			_handler.SetContentLength((Vertical ? size.y : size.x) + topOffset + bottomOffset + _contentPadding);
			if (!keepPosition) ContentObject.transform.localPosition = Vertical ? new Vector3(0f, _viewSize.y / 2f + topOffset, -1f) : new Vector3(-_viewSize.x / 2f + topOffset, 0f, -1f);
			UpdateSlider();
		}

		/// <summary>Masks cover what lies beyond the view's two ends.</summary>
		public void UpdateMask(Vector2 viewSize)
		{
			if (TopMask == null) return;
			TopMask.size = BottomMask.size = Vertical ? new Vector2(viewSize.x, ScreenHeight) : new Vector2(ScreenWidth, viewSize.y);
			TopMask.transform.localPosition = new Vector3(0f, viewSize.y / 2f, 0f);
			BottomMask.transform.localPosition = new Vector3(0f, -viewSize.y / 2f, 0f);
			TopMask.Build();
			BottomMask.Build();
		}

		/// <summary>Runs a frame of scrolling; true while the content moves.</summary>
		public bool UpdateScrolling()
		{
			if (_handler == null) return false;
			var before = _handler.Position;
			_handler.ScrollController();
			isSliding = before != _handler.Position;
			if (isSliding) UpdateSlider();
			return isSliding;
		}

		public void AnimToPos(Vector3 pos, float duration, bool snapping = false, Ease ease = Ease.OutQuad, Action callback = null)
		{
			_handler.AnimToPos(pos, duration, snapping, ease, () => { UpdateSlider(); callback?.Invoke(); });
		}

		/// <summary>Thin lines at the view's top and bottom ends, in the colour.</summary>
		public void ShowLines(bool top, bool bottom, Color color)
		{
			_topLine = SetLine(_topLine, top, color, _viewSize.y / 2f);
			_bottomLine = SetLine(_bottomLine, bottom, color, -_viewSize.y / 2f);
		}

		SunSprite SetLine(SunSprite line, bool show, Color color, float y)
		{
			if (!show) { if (line != null) line.gameObject.SetActive(false); return line; }
			if (line == null) line = TaskUtils.CreateOverlay(transform, Vector2.one, color, "Line", false, false);
			line.gameObject.SetActive(true);
			line.Color = color;
			line.Size = new Vector2(_viewSize.x, Mathf.Max(1f, padding * 0.1f));
			line.transform.localPosition = new Vector3(0f, y, -2f);
			return line;
		}

		void UpdateSlider()
		{
			if (_slider == null) return;
			float view = Vertical ? _viewSize.y : _viewSize.x, content = Vertical ? _contentSize.y : _contentSize.x;
			_slider.gameObject.SetActive(_showSlider && content > view);
			if (!_slider.gameObject.activeSelf) return;
			float from = SliderConstraints != Vector2.zero ? SliderConstraints.x : view / 2f, to = SliderConstraints != Vector2.zero ? SliderConstraints.y : -view / 2f;
			float start = Vertical ? _viewSize.y / 2f : -_viewSize.x / 2f;
			float along = Vertical ? ContentObject.transform.localPosition.y - start : start - ContentObject.transform.localPosition.x;
			float t = Mathf.Clamp01(along / (content - view));
			float pos = Mathf.Lerp(from, to, t);
			_slider.transform.localPosition = Vertical ? new Vector3(SliderBtnOffset, pos, SliderBtnZPos) : new Vector3(-pos, -_viewSize.y / 2f + SliderBtnOffset, SliderBtnZPos);
		}
	}
}
