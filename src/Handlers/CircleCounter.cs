/*
 * Builds a badge from code: a red circle sprite, an optional larger border sprite and white
 * centred text, kept in step by the Size and Count setters, which can hide the badge at its
 * minimum.
 */
using System;
using Cyvibex.Utils;
using UnityEngine;

namespace Handlers
{
	/// <summary>A number in a coloured circle (a badge), optionally with a border, hidden at its minimum value.</summary>
	public class CircleCounter : MonoBehaviour
	{
		[Flags]
		public enum Flag { Default = 0, Border = 1, HideOnMinValue = 2, WithAnimation = 4 }

		const float defaultSize = 30f;
		SunSprite _circle, _border;
		ISunText _text;
		int _count, _minValue;
		Flag _flags;

		public static CircleCounter Create(int count, int minValue = 0, int sizeScale = 1, Flag flags = Flag.Default)
		{
			var counter = new GameObject("CircleCounter").AddComponent<CircleCounter>();
			counter._minValue = minValue;
			counter._flags = flags;
			// With a sizeScale of 1 the circle is 30 by 30 units and any border is 34.5 by 34.5.
			var size = Vector2.one * defaultSize * sizeScale;
			if ((flags & Flag.Border) != 0)
			{
				counter._border = SunSprite.CreateSpriteFromCollection("Border", counter.transform, size * 1.15f, "FrameCollection", "circleR40");
				counter._border.transform.localPosition = new Vector3(0, 0, 0.1f);
			}
			counter._circle = SunSprite.CreateSpriteFromCollection("Circle", counter.transform, size, "FrameCollection", "circleR40");
			counter._circle.Color = Color.red;
			counter._text = UTextCreate.CreateUiTextGO(counter.gameObject, "Count", true);
			counter._text.alignment = TextAnchor.MiddleCenter;
			counter._text.color = Color.white;
			counter.Size = size;
			counter.Count = count;
			return counter;
		}

		public int Count
		{
			get { return _count; }
			set
			{
				bool changed = _count != value;
				_count = value;
				_text.text = value.ToString();
				// With HideOnMinValue and a minimum of 0, a count of 0 hides the badge and a count
				// of 1 shows it; without that flag the badge stays active.
				gameObject.SetActive((_flags & Flag.HideOnMinValue) == 0 || value > _minValue);
				// The punch plays only when the value really changed and the badge is active, so
				// setting the same count again gives no animation.
				if (changed && (_flags & Flag.WithAnimation) != 0 && gameObject.activeSelf)
					DG.Tweening.ShortcutExtensions.DOPunchScale(transform, Vector3.one * 0.3f, 0.3f);
			}
		}

		public Vector2 Size
		{
			get { return _circle.Size; }
			set
			{
				_circle.Size = value;
				if (_border != null) _border.Size = value * 1.15f;
				// A 30-unit size gives a 24 by 24 text box and a font size of 18.
				_text.TextContainerSize = value * 0.8f;
				_text.FontSize((int)(value.y * 0.6f));
			}
		}

		public Color CounterColor { set { _circle.Color = value; } }

		public Color BorderColor { set { if (_border != null) _border.Color = value; } }

		public MeshRenderer MeshRend => _circle.GetComponent<MeshRenderer>();
	}
}
