using System;
using DG.Tweening;
using UnityEngine;

namespace Cyvibex.Handlers
{
	/// <summary>
	/// Drags a content transform along one axis inside the touch area, with inertia after release,
	/// keeping it within the content limits; called every frame through ScrollController.
	/// </summary>
	public class ScrollingHandler : MonoBehaviour
	{
		public bool didScrolling;
		public bool isAnimating;
		public float contentAreaY_top;
		public float contentHeight;
		/// <summary>The last drag's direction along the axis: 1, -1, or 0 before any.</summary>
		public int lastDirection;
		public bool beginFromTop;
		public float lockZPosition = float.NaN;
		/// <summary>Slows the inertia down at the limits instead of stopping at once.</summary>
		public bool LimitDecel = true;
		/// <summary>A step the scroll settles on (0: anywhere).</summary>
		public float snapStep;

		bool _vertical = true;
		Transform _content;
		Rect _touchArea;
		float _visibleLength, _min, _max;
		bool _dragging;
		float _lastPointer, _velocity;
		Action _onBottom;
		Action<bool> _onEdges;
		const float deceleration = 0.92f;

		public void InitScroll(bool vertical, Transform content)
		{
			_vertical = vertical;
			_content = content != null ? content : transform;
		}

		/// <summary>Touch area and visible area (sizes and centers) as numbers: the content scrolls inside the visible length.</summary>
		public void UpdateScroll(float touchHeight, float touchWidth, float touchPosY, float visHeight, float touchPosX, float visWidth, float contentPosX, float contentPosY)
		{
			UpdateScroll(new Vector2(touchWidth, touchHeight), new Vector2(visWidth, visHeight), new Vector2(touchPosX, touchPosY));
			if (contentPosX != 0 || contentPosY != 0) Position = new Vector2(contentPosX, contentPosY);
		}

		public void UpdateScroll(Vector2 touchArea, Vector2 visArea, Vector2 visPos)
		{
			_touchArea = new Rect(visPos - touchArea / 2f, touchArea);
			_visibleLength = _vertical ? visArea.y : visArea.x;
			contentAreaY_top = visPos.y + visArea.y / 2f;
			UpdateLimits();
		}

		/// <summary>Sets the content's length along the axis.</summary>
		public void SetContentLength(float length)
		{
			contentHeight = length;
			UpdateLimits();
		}

		void UpdateLimits()
		{
			_min = 0f;
			_max = Mathf.Max(0f, contentHeight - _visibleLength);
			if (beginFromTop && _content != null) Position = Vector2.zero;
		}

		public Vector2 Position
		{
			get { return _content != null ? (Vector2)_content.localPosition : Vector2.zero; }
			set
			{
				if (_content == null) return;
				var p = _content.localPosition;
				_content.localPosition = new Vector3(value.x, value.y, float.IsNaN(lockZPosition) ? p.z : lockZPosition);
			}
		}

		float Along { get { return _vertical ? Position.y : -Position.x; } set { Position = _vertical ? new Vector2(Position.x, value) : new Vector2(-value, Position.y); } }

		public void SubscribeOnScrollToBottom(Action callback) { _onBottom += callback; }

		/// <summary>The callback gets true at the top edge, false at the bottom one.</summary>
		public void SubscribeOnScrollToEdges(Action<bool> callback) { _onEdges += callback; }

		public void AnimToPos(Vector2 pos, float duration, bool snapping, Ease ease, Action callback = null)
		{
			if (_content == null) return;
			isAnimating = true;
			_velocity = 0f;
			_content.DOLocalMove(new Vector3(pos.x, pos.y, _content.localPosition.z), duration, snapping).SetEase(ease).OnComplete(() =>
			{
				isAnimating = false;
				callback?.Invoke();
			});
		}

		/// <summary>One frame of scrolling: follows a drag that began in the touch area, then glides and settles in the limits.</summary>
		public void ScrollController()
		{
			if (_content == null || isAnimating || !enabled) return;
			Vector2 pointer = Input.mousePosition;
			float p = _vertical ? pointer.y : -pointer.x;
			if (Input.GetMouseButtonDown(0) && (_touchArea.width == 0 || _touchArea.Contains(ToLocal(pointer))))
			{
				_dragging = true;
				didScrolling = false;
				_lastPointer = p;
				_velocity = 0f;
			}
			else if (_dragging && Input.GetMouseButton(0))
			{
				float delta = p - _lastPointer;
				_lastPointer = p;
				if (delta != 0f)
				{
					didScrolling = true;
					lastDirection = delta > 0 ? 1 : -1;
					_velocity = delta;
					Along += delta;
				}
			}
			else
			{
				_dragging = false;
				if (Mathf.Abs(_velocity) > 0.1f)
				{
					Along += _velocity;
					_velocity *= deceleration;
				}
				else if (_velocity != 0f)
				{
					_velocity = 0f;
					didScrolling = false;
					if (snapStep > 0f) Along = Mathf.Round(Along / snapStep) * snapStep;
				}
				Clamp();
			}
		}

		Vector2 ToLocal(Vector2 screen)
		{
			return new Vector2(screen.x - Screen.width / 2f, screen.y - Screen.height / 2f);
		}

		void Clamp()
		{
			float a = Along;
			if (a < _min || a > _max)
			{
				bool top = a < _min;
				if (LimitDecel) Along = Mathf.Lerp(a, top ? _min : _max, 0.3f); else Along = top ? _min : _max;
				if (Mathf.Abs(Along - (top ? _min : _max)) < 0.5f)
				{
					Along = top ? _min : _max;
					_velocity = 0f;
					_onEdges?.Invoke(top);
					if (!top) _onBottom?.Invoke();
				}
			}
		}
	}
}
