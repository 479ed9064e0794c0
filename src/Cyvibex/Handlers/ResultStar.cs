/*
 * Builds a star badge from an outline sprite, a gold and a gray inner star stacked at different
 * depths, a mask anchored at the star's bottom edge, and a score label. The fill level is the
 * mask's height: _Fill sets it at once, Fill tweens toward it, and Create uses _Fill so a new star
 * shows its level without animating. Size scales the object the star was built under, and both
 * fill properties read that scaled size.
 */
using DG.Tweening;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Utils;
using UnityEngine;

namespace Cyvibex.Handlers
{
	public class ResultStar : CyvibexController
	{
		private static readonly float borderWidth = 1.5f * CyvibexController.padding;
		private static readonly Vector2 size = new Vector2(270f, 270f);
		private SunSprite goldStar;
		private SunSprite grayStar;
		private SunSprite borderStar;
		private tk2dUIMask mask;
		private ISunText points;
		private Tween fillTw;

		public static ResultStar Create(Transform pTrfm, float fillValue = 0.5f, int score = 0)
		{
			var result = new GameObject("ResultStar").AddComponent<ResultStar>();
			result.transform.SetParent(pTrfm);
			result._Create(result.transform);
			result._Fill = fillValue;
			result.Score = score;
			return result;
		}

		private SunSprite _Create(Transform pTrfm)
		{
			borderStar = SunSprite.CreateSpriteFromTexture("BorderStar", pTrfm, size, "Textures/CyvibexStar_Outer");
			goldStar = SunSprite.CreateSpriteFromTexture("GoldStar", borderStar.transform, size, "Textures/CyvibexStar_Inner");
			grayStar = SunSprite.CreateSpriteFromTexture("GrayStar", borderStar.transform, size, "Textures/CyvibexStar_Inner");

			borderStar.Color = ColorUtils.cyvibexColors[CyvibexColors.ResultStarBorder];
			goldStar.Color = ColorUtils.cyvibexColors[CyvibexColors.Yellow];
			grayStar.Color = ColorUtils.cyvibexColors[CyvibexColors.WarmGray];
			goldStar.transform.localPosition = new Vector3(0f, 0f, -0.1f);
			grayStar.transform.localPosition = new Vector3(0f, 0f, -0.3f);


			// The mask's lower edge sits at the star's bottom, and its depth of -0.2 lies between
			// the gold star (-0.1) and the gray star (-0.3), so changing its height works upward
			// from the bottom.
			mask = TaskUtils.CreateTK2DMask("Mask", borderStar.transform, size, new Vector3(0f, -size.y / 2f, -0.2f), 0.2f, tk2dBaseSprite.Anchor.LowerCenter);
			points = UTextCreate.CreateUiTextGO(borderStar.gameObject, "Points");
			points.alignment = TextAnchor.MiddleCenter;
			points.FontSize(90f);

			points.color = ColorUtils.cyvibexColors[CyvibexColors.TextDark];
			points.transf.localPosition = new Vector3(0f, -5f, -0.5f);
			points.transf.localEulerAngles = new Vector3(0f, 0f, 6f);
			return borderStar;
		}

		private float _Fill
		{
			// Maps mask height to 0..1 with the border left out at both ends: with a star height
			// of 270 and border b, a value of 0.5 gives b + (270 - 2b) * 0.5 = 135.
			get { return (mask.size.y - borderWidth) / (Size.y - 2f * borderWidth); }
			set
			{
				mask.size = new Vector2(Size.x, borderWidth + (Size.y - 2f * borderWidth) * value);
				mask.Build();
			}
		}

		public float Fill
		{
			get { return (mask.size.y - borderWidth) / (Size.y - 2f * borderWidth); }
			set
			{
				value = Mathf.Clamp01(value);
				if (mask != null)
				{
					float delta = (borderWidth + (Size.y - 2f * borderWidth) * value) - mask.size.y;
					// The duration is the height change divided by 150, so a rise of 150 units
					// takes one second.
					fillTw = DOTween.To(() => _Fill, (f) => { _Fill = f; }, value, delta / 150f);
				}
			}
		}

		public int Score
		{
			set
			{
				if (points != null)
				{
					points.text = value.ToString();
				}
				// A score of zero or less hides the label.
				points.gameObj.SetActive(value > 0);
			}
		}

		public Vector2 Size
		{
			get
			{
				return size * borderStar.transform.parent.localScale.x;
			}
			set
			{
				borderStar.transform.parent.localScale = Vector3.one * value.x / size.x;
			}
		}

		void OnDestroy()
		{
			// Kills a running fill tween so it stops driving the mask once this object is
			// destroyed.
			if (fillTw != null && fillTw.IsPlaying())
				fillTw.Kill();
		}
	}
}
