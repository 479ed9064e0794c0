/*
 * Drives a bottom-of-screen progress overlay for an animated story: a bar whose fill follows a
 * percentage, diamond markers and grey pause-point strips placed at percentages along it, a star
 * at the end, a closed-caption toggle, and a speaker button shown when audio is muted or too
 * quiet. CreateInstance builds the overlay from a prefab and parks it at hidePos. Show then picks
 * one of three positions and calls Init, which sizes the bar, recomputes onePercentWidth and lets
 * AddStarsAndDimonds place the markers. Marker percentages are either spaced evenly or taken from
 * timestamps by InitCrystallCountAndPosition. Update turns presses and drags on the border
 * collider into a percentage through SetProgressPct, which redraws the fill and forwards it to the
 * OnProgress subscriber; marker clicks take the same route. ccBtn is static, so every instance
 * reads and writes the button set by the latest InitInstance.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using Cyvibex.Common;
using Cyvibex.L10n;
using Cyvibex.TaskScripts;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Utils;
using UnityEngine;

namespace Cyvibex.Handlers
{
	/// <summary>
	/// Animation story progress.
	/// </summary>
	public class AnimStoryProgress : CyvibexController
	{
		/// <summary>
		/// World-unit size of the overlay background; the height is fixed at 15.3% of the screen
		/// height in InitInstance.
		/// </summary>
		float overlayWidth;
		float overlayHeight;
		tk2dSlicedSprite overlaySprite;
		static ButtonS ccBtn;
		public ButtonS buttonSpeaker;
		Transform ccBtnUnderline;

		public ButtonS CCButton
		{
			get { return ccBtn; }
		}

		/// <summary>
		/// Each mode maps to a stored position: def to showPos, up to upPos (raised by the
		/// navigation bar height), hidden to hidePos.
		/// </summary>
		public enum ShowMode
		{
			def,
            up,
            hidden
		}

		/// <summary>
		/// The returned instance starts at hidePos, which matches the initial hidden state.
		/// </summary>
		public static AnimStoryProgress CreateInstance(Transform parentTrf, bool disableCCBtn = false)
		{
			AnimStoryProgress progressInstance = new GameObject("AnimStoryProgressInst").AddComponent<AnimStoryProgress>();
			progressInstance.transform.SetParent(parentTrf);
			progressInstance.InitInstance(disableCCBtn);
			return progressInstance;
		}

		void InitInstance(bool disableCCBtn)
		{
			overlayHeight = ScreenHeight * 0.153f;
			overlayWidth = ScreenWidth;
            animStoryProgressPref = (GameObject)Instantiate(Resources.Load("Prefabs/tk2d_1/AnimStoryProgress"));
            animStoryProgressPref.transform.SetParent(transform);
			// Offsets the prefab half the overlay height below this object's origin; Show moves
			// this object, not the prefab.
			animStoryProgressPref.transform.localPosition = new Vector3(0, -overlayHeight / 2f, 0);
			crystalScoreAll = 0;

			indBorderSpr = animStoryProgressPref.transform.Find("IndBorder").GetComponent<tk2dSlicedSprite>();
			sprIndicator = indBorderSpr.transform.Find("Indicator").GetComponent<tk2dSlicedSprite>();

			starTrf = indBorderSpr.transform.Find("StarTL");
			starTrf.GetComponent<tk2dSlicedSprite>().SetSprite(AppConfig.flavor == AppConfig.Flavor.ElriRa ? "diamond_final": "star64px");

			// Read before any Init runs, because Init doubles the border height in landscape and
			// needs the original value as its base.
			indBorderDefHeight = indBorderSpr.dimensions.y;
			// A 3D collider, so that the Physics.Raycast in Update can hit it by the name
			// "IndBorder"; Init sets its size.
			indBorderCollider = indBorderSpr.gameObject.AddComponent<BoxCollider>();

			overlaySprite = animStoryProgressPref.GetComponent<tk2dSlicedSprite>();
			SetOverlaySize();

			// showPos leaves overlayVisibleHeight above the screen's bottom edge, upPos adds the
			// navigation bar height minus 4, and hidePos drops below the edge by 0.4 visible
			// heights plus padding.
			showPos = new Vector3(0, -ScreenHeight / 2f + overlayVisibleHeight, -padding * 5);
			upPos = new Vector3(0, -ScreenHeight / 2f + overlayVisibleHeight + GetNaviBarHeight() - 4f, -padding * 5);
			hidePos = new Vector3(0, -ScreenHeight / 2f - overlayVisibleHeight * 0.4f - padding, -padding * 5);
			gameObject.transform.localPosition = hidePos;

			ccBtn = animStoryProgressPref.transform.Find("CCButton").GetComponent<ButtonS>();
			// With the button disabled, ccBtn becomes null and ccBtnSize stays zero, so Init
			// reserves no width for it and CCBtnBright reads as true.
			if (disableCCBtn)
			{
				ccBtn.gameObject.SetActive(false);
				ccBtn = null;
			}
			else
			{
				ccBtnSize = ccBtn.GetComponent<BoxCollider>().size;
				ccBtn.transform.localPosition = new Vector3((ScreenWidth / 2f) - ccBtnSize.x / 2f, overlayHeight / 2f - overlayVisibleHeight / 2f, -3);
				ccBtnUnderline = ccBtn.transform.Find("CCButtonUnderline");
				ccBtn.SubscribeOnButtonClick(OnCCBtnClick);
				// The setter syncs the underline, the callback and the inverted hideHeaderText
				// flag from the stored setting.
				CCBtnBright = !Settings.HasFlag("hideHeaderText");
			}

			// A speaker button is created only when none was assigned; it is parented to the
			// border so it moves with the bar.
			if (buttonSpeaker == null)
			{
				GameObject speakerGameObject = Instantiate(Resources.Load("Prefabs/tk2d_1/buttonSpeaker"),
					indBorderSpr.transform) as GameObject;
				buttonSpeaker = speakerGameObject.GetComponent<ButtonS>();

				buttonSpeaker.SubscribeOnButtonClick((int idx) => { MessageBox.Show(Localization.Translate("VolumeTooLow")); });
			}

			buttonSpeaker.transform.localPosition = new Vector3(GetBtnSpeakerPosX(), 0, -padding * 0.83f);
			var speakerVisual = buttonSpeaker.GetComponent<ButtonAudioVisual>();

			if (speakerVisual != null)
			{
				speakerVisual.InitVisual(true);
				speakerVisual.SoundOnVisual = true;
			}

			// Passing true realigns the button and hides it until Show decides it is needed.
			SetStorySpeakerButtonPos(true);
		}

		/// <summary>
		/// The background is one padding wider than the screen, and its 2D collider gets the same
		/// size so it catches touches over the whole strip; an existing collider is reused.
		/// </summary>
		void SetOverlaySize()
		{
			overlayWidth = ScreenWidth;
			Vector2 sprDim = overlaySprite.dimensions;
			BoxCollider2D collider = overlaySprite.gameObject.GetComponent<BoxCollider2D>();
			if (collider == null)
			{
				collider = overlaySprite.gameObject.AddComponent<BoxCollider2D>();
			}

			sprDim.x = overlayWidth + padding;
			sprDim.y = overlayHeight;
			overlaySprite.dimensions = sprDim;
			collider.size = sprDim;
		}

		/// <summary>
		/// True means default: realign X and deactivate, and only when the button is currently
		/// active. False activates it at (x, lposY); any positive delay selects a 0.2 s DOTween
		/// move, while zero snaps the button into place.
		/// </summary>
		public void SetStorySpeakerButtonPos(bool isDefaultPos, float lposY = 0, float delay = 0)
		{
			if (isDefaultPos)
			{
				if (buttonSpeaker != null && buttonSpeaker.gameObject.activeSelf)
				{
					Vector3 lpos = buttonSpeaker.transform.localPosition;
					lpos.x = GetBtnSpeakerPosX();
					buttonSpeaker.transform.localPosition = lpos;
					buttonSpeaker.gameObject.SetActive(false);
				}
				return;
			}

			buttonSpeaker.gameObject.SetActive(true);
			Vector3 lpos1 = buttonSpeaker.transform.localPosition;
			lpos1.x = GetBtnSpeakerPosX();
			lpos1.y = lposY;
			if (delay > 0)
			{
				buttonSpeaker.transform.DOLocalMove(lpos1, 0.2f);
			}
			else
			{
				buttonSpeaker.transform.localPosition = lpos1;
			}
		}

		/// <summary>
		/// Puts the button's centre half a padding plus half its collider width right of the star;
		/// e.g. star x 100, padding 10, width 40 gives 125.
		/// </summary>
		float GetBtnSpeakerPosX()
		{
			return starTrf.localPosition.x + padding * 0.5f + buttonSpeaker.GetComponent<BoxCollider>().size.x * 0.5f;
		}

		/// <summary>
		/// Replaces any earlier callback and calls it at once with the current state so the
		/// subscriber starts in sync.
		/// </summary>
		public void SubscribeOnOnCCBtnUnderline(Action<bool> callback)
		{
			OnCCBtnUnderline = callback;
			OnCCBtnUnderline(CCBtnBright);
		}

		/// <summary>
		/// Lays out the bar for the current orientation and speaker state, then repositions the
		/// markers.
		/// </summary>
		void Init(bool isSpeakerButton, int crystalScore = 10)
		{
			if (indBorderSpr != null)
			{
				// Portrait, non-pointer mode on a 1000-unit screen gives 950; pointer-icon mode
				// scales by the config coefficient and landscape by another 0.95.
				float width = ScreenWidth * 0.95f * (isTimeStampPointerIcon ? AppConfig.animProgressWidthCoef : 1) *
					(isLandscape ? 0.95f : 1);
				if (ccBtn != null)
				{
					ccBtn.transform.localPosition = new Vector3(width / 2f - ccBtnSize.x / 2f, overlayHeight / 2f - overlayVisibleHeight / 2f, -padding * 0.1f);
				}

				if (isSpeakerButton)
				{
					// The border gets what remains after three paddings, the speaker and the CC
					// button; e.g. 950 - 30 - 50 - 60 = 810 with padding 10 and scale 1. The
					// division converts to sprite units.
					indBorderSpr.dimensions = new Vector2((width - padding * 3f - speakerButtonWidth - ccBtnSize.x) / indBorderSpr.scale.x, indBorderDefHeight * (isLandscape? 2:1));
				} else
				{
					indBorderSpr.dimensions = new Vector2((width - padding * 3f - ccBtnSize.x) / indBorderSpr.scale.x, indBorderDefHeight * (isLandscape ? 2 : 1));
				}
				// Left-aligns the border one padding from the left edge of that width, so its
				// local origin is where 0% lies.
				indBorderSpr.transform.localPosition = new Vector3(-width / 2f + padding, overlayHeight / 2f - overlayVisibleHeight / 2f, -padding * 0.2f);

				Vector2 szIndicator = sprIndicator.dimensions;
				szIndicator.y = indBorderSpr.dimensions.y;
				sprIndicator.dimensions = szIndicator;
				Vector2 collsize = indBorderSpr.dimensions * indBorderSpr.scale.x;

				// The hit area is four times taller than the bar for easier touch, and centred at
				// half its width so it spans from the border origin rightwards.
				collsize.y *= 4f;
				if (indBorderCollider != null)
				{
					indBorderCollider.size = collsize;
					indBorderCollider.center = new Vector3(collsize.x * 0.5f, 0, 0);
				}

				sprIndicatorMaxWidth = indBorderSpr.dimensions.x;
				// One percent of the bar in sprite units; 810 gives 8.1. SetProgress and every
				// marker position depend on it.
				onePercentWidth = sprIndicatorMaxWidth / 100f;
			}
			AddStarsAndDimonds(null);
		}

		/// <summary>
		/// Stops Update's raycast from hitting the bar; SetProgressPct still reads this collider's
		/// size.
		/// </summary>
		public void DisableClickOnIndicator()
		{
			indBorderCollider.enabled = false;
		}

		void OnCCBtnClick(string name)
		{
			CCBtnBright = !CCBtnBright;
		}

		/// <summary>
		/// Returns true when no CC button exists. The setter writes hideHeaderText as the inverse
		/// of the value, and only when it differs.
		/// </summary>
		public bool CCBtnBright
		{
			get
			{
				return ccBtn == null || ccBtnUnderline.gameObject.activeSelf;
			}
			set
			{
				if (ccBtn != null)
				{
					ccBtnUnderline.gameObject.SetActive(value);
				}

				if (OnCCBtnUnderline != null) OnCCBtnUnderline(value);
				if (Settings.HasFlag("hideHeaderText") == value) Settings.SetFlag("hideHeaderText", !value);
			}
		}

		/// <summary>
		/// Sets the marker count to the texture count; in pointer-icon mode AddStarsAndDimonds then
		/// builds one image marker per texture.
		/// </summary>
		public void SetDiamondCustomTextures(Texture2D[] textures)
		{
			diamondCustomTextures = textures;
			DiamondCount = diamondCustomTextures.Length;
		}

		/// <summary>
		/// Turns timestamps into percentages of timeLength and rebuilds the markers. With
		/// timeLength 20 and [5, 10, 15], normal mode gives 25, 50, 75 and pointer-icon mode gives
		/// 0, 25, 50.
		/// </summary>
		public void InitCrystallCountAndPosition(List<float> timestamps, float timeLength, List<int> framesWithClickAmim = null)
		{
			if (timestamps.Count == 0) { return; } //не правильные данные

			DiamondCount = timestamps.Count;
			diamondPositionsPc = new float[_diamondCount];
			if (timestamps != null && timestamps.Count > 0)
			{
				for (int crystall = 0; crystall < _diamondCount; crystall++)
				{
					if (isTimeStampPointerIcon)
					{
						// У этих данных последний таймстэмп не в свойстве, таймсампы, а в свойстве timeLength.
						diamondPositionsPc[crystall] = crystall == 0 ? 0 : timestamps[crystall - 1] / (timeLength / 100f);
					}
					else
					{
						diamondPositionsPc[crystall] = timestamps[crystall] / (timeLength / 100f);
					}
				}
			}

			// Old markers and strips are destroyed and nulled so AddStarsAndDimonds creates them
			// again at the new count.
			if (diamondScrts != null)
			{
				foreach (var dScrt in diamondScrts)
				{
					if (dScrt != null)
					{
						Destroy(dScrt.gameObject);
					}
				}

				diamondScrts = null;
			}
			if (pausePointsSprs != null)
			{
				foreach (var pScrt in pausePointsSprs)
				{
					if (pScrt != null)
					{
						Destroy(pScrt.gameObject);
					}
				}

				pausePointsSprs = null;
			}
			AddStarsAndDimonds(framesWithClickAmim);
		}

		/// <summary>
		/// Places the star at 100% of the bar, and creates markers only while diamondScrts is null;
		/// later calls only reposition them for the current bar width.
		/// </summary>
		void AddStarsAndDimonds(List<int> framesWithClickAmim)
		{
			if (starTrf != null)
			{
				if (isStarShow)
				{
					starPos = onePercentWidth * sprIndicator.scale.x * 100f;
					starTrf.localPosition = new Vector3(starPos, 0, -2f);
				} else
				{
					starTrf.gameObject.SetActive(false);
				}
			}

			if (_diamondCount == 0 || !isDimondsShow) { return; }

			#region init diamon positions in % of timeline
			if (diamondPositionsPc == null)
			{
				// Even spacing: three markers give a step of 25, so normal mode gets 25, 50, 75
				// and pointer-icon mode gets 0, 25, 50.
				float onediamondPosPc = 100.0f/(_diamondCount + 1);
				diamondPositionsPc = new float[_diamondCount];
                for (int crystall = 0; crystall < _diamondCount; crystall++)
                {
                    diamondPositionsPc[crystall] = onediamondPosPc * (crystall + (isTimeStampPointerIcon ? 0 : 1));
				}
			}
			#endregion init diamon positions in % of timeline

			if (diamondScrts == null && indBorderSpr != null)
			{
				diamondScrts = new CrystalScrt[_diamondCount];

				if (!isTimeStampPointerIcon || diamondCustomTextures == null)
				{
					// Pause-point strips exist unless custom textures are used in pointer-icon
					// mode. The position loop below relies on this array matching
					// diamondPositionsPc in length.
					pausePointsSprs = new SunSprite[_diamondCount];
				}
				for (int crystall = 0; crystall < _diamondCount; crystall++)
				{
					// Pointer-icon mode with custom textures shows an image on a circular
					// background. Otherwise a grey strip marks the point, plus a pulsing cyan
					// button that is visible only if its index is listed in framesWithClickAmim.
					if (isTimeStampPointerIcon && diamondCustomTextures != null)
					{
						Vector2 posDanger = Vector2.one * padding * 3f;

						var img = SunSprite.CreateSpriteFromTexture("pr_almaz", starTrf.parent, posDanger, diamondCustomTextures[crystall], false, true);
						var bgrd = SunSprite.CreateSpriteFromCollection("bgrd", img.transform, posDanger * 1.07f, "FrameCollection", "circleR40", false, false, 0.5f, 0.025f);
						bgrd.transform.localPosition = new Vector3(0, 0, padding * 0.05f);
						diamondScrts[crystall] = img.gameObject.AddComponent<CrystalScrt>();
					}
					else
					{
						Texture2D tex = TaskUtils.CreateTexture2x2(Color.white);
						Vector2 pausePointsSize = new Vector2(sprIndicator.dimensions.y * sprIndicator.scale.y * 0.3f, sprIndicator.dimensions.y * sprIndicator.scale.y);
						pausePointsSprs[crystall] = SunSprite.CreateSpriteFromTexture("pointTst_" + diamondPositionsPc[crystall], starTrf.parent, pausePointsSize, tex, false, false);
						pausePointsSprs[crystall].Color = new Color(0.4f, 0.4f, 0.4f);

						Vector2 pointButtonSize = Vector2.one * sprIndicator.dimensions.y * sprIndicator.scale.y * 1.7f;

						var pointBtnSpr = SunSprite.CreateSpriteFromTexture("point_btn", starTrf.parent, pointButtonSize, Resources.Load<Texture2D>("Textures/point_btnA"), false, false);
						pointBtnSpr.Color = Color.cyan;

						// Fades to 0.6 and back forever, with a random start offset of up to 0.3 s
						// so the buttons do not pulse in step.
						pointBtnSpr.SprRenderer.material.DOFade(0.6f, 0.3f).SetEase(Ease.InOutQuad).SetLoops(-1, LoopType.Yoyo).SetDelay(UnityEngine.Random.Range(0f, 0.3f));
						diamondScrts[crystall] = pointBtnSpr.gameObject.AddComponent<CrystalScrt>();
						diamondScrts[crystall].blinking_delay = 0;
						diamondScrts[crystall].blinking_time = 777;
						diamondScrts[crystall].isBlinkingStep = false;
						diamondScrts[crystall].isVisible = framesWithClickAmim != null && framesWithClickAmim.Count > 0
							? framesWithClickAmim.Contains(crystall)
							: false;
					}

					if (diamondScrts[crystall] != null)
					{
						diamondScrts[crystall].DisableParticleEffect = true;
						diamondScrts[crystall].isDefEffectOnClick = false;
						diamondScrts[crystall].SubscribeOnCristalClick(OnCrystalClick);
						diamondScrts[crystall].idx = crystall;
						diamondScrts[crystall].SetVisibleDarkened(false);
						diamondScrts[crystall].isSetEvent = true;
						diamondScrts[crystall].isShowScoreOnClick = isShowScoreOnClick;
					}
				}
			}

			if (starTrf != null)
			{
				tk2dSlicedSprite star = starTrf.GetComponent<tk2dSlicedSprite>();
				if (star != null)
				{
					// The star stays dimmed to brightItem grey until SetProgress turns it white.
					star.color = new Color(brightItem, brightItem, brightItem, 0.95f);
				}
			}

			if (sprIndicator != null)
			{
				// Image markers sit at their percentage. Button markers sit midway to the next
				// point, and the last one sits midway to 100%. For 25, 50, 75 that gives 37.5,
				// 62.5 and 87.5, while the strips below stay at 25, 50 and 75.
				for (int crystall = 0; diamondScrts != null && crystall < diamondScrts.Length; crystall++)
				{
					if (diamondScrts[crystall] != null)
					{
						float posDiamondX;
						float onePercent = onePercentWidth * sprIndicator.scale.x;
						if (isTimeStampPointerIcon && diamondCustomTextures != null)
						{
							posDiamondX = onePercent * diamondPositionsPc[crystall];
						}
						else if (crystall < _diamondCount - 1)
						{
							posDiamondX = onePercent *
                            (diamondPositionsPc[crystall] + (diamondPositionsPc[crystall + 1] - diamondPositionsPc[crystall]) / 2f);
						}
						else
						{
							posDiamondX = onePercent *
                            (diamondPositionsPc[crystall] + (100f - diamondPositionsPc[crystall]) / 2f);
						}

						diamondScrts[crystall].transform.localPosition = new Vector3(posDiamondX, 0, -2f);
					}
				}

				for (int crystall = 0; pausePointsSprs != null && crystall < pausePointsSprs.Length; crystall++)
				{
					float posDiamondX = onePercentWidth * sprIndicator.scale.x * diamondPositionsPc[crystall];
					pausePointsSprs[crystall].transform.localPosition  = new Vector3(posDiamondX, 0, -2f);
				}
			}
		}

		/// <summary>
		/// Seeks to the clicked marker with isClick set, then adds a positive crystalScore to the
		/// current task.
		/// </summary>
		void OnCrystalClick(int crystalScore, float locXpos, int idx)
		{
			SetProgressPct(locXpos, idx, false, true);
			if (crystalScore > 0 && _LessonScene != null)
			{
				TaskScript task = _LessonScene.GetCurrentTaskScript();
				if (task != null)
				{
					task.AddTaskAdditionalScore(crystalScore);
				}
			}
		}

		/// <summary>
		/// Seeks to the marker's X, which is in the border's local space like a bar press;
		/// out-of-range indices are ignored.
		/// </summary>
		public void SetProgressByCrystal(int idx)
		{
			if (diamondScrts != null && idx < diamondScrts.Length && idx >= 0)
			{
				SetProgressPct(diamondScrts[idx].transform.localPosition.x, idx);
			}
		}

		public AnimStoryProgress.ShowMode State {
			get { return state; }
		}

		float brightItem = 0.6f;

		/// <summary>
		/// Write-only; the count takes effect when positions or markers are next rebuilt.
		/// </summary>
		public int DiamondCount {
			set { _diamondCount = value; }
		}

		public bool IsDimondsShow {
			get { return isDimondsShow; }
			set { isDimondsShow = value; }
		}
		
		public bool IsStarShow {
			get { return isStarShow; }
			set { isStarShow = value; }
		}
		
		public bool isShowScoreOnClick = true;

		int _diamondCount = 3;
		bool isDimondsShow = true;
		bool isStarShow = true;

		float overlayVisibleHeight = AppConfig.animProgressVisibleHeight;
		float speakerButtonWidth = 50;

		ShowMode state = ShowMode.hidden;

		/// <summary>
		/// The first check catches an already-destroyed Unity object through Unity's overloaded
		/// equality. The speaker is needed when all audio is muted, the OS volume is too low, or
		/// the test flag is set.
		/// </summary>
		public void Show(ShowMode showM)
		{

			if (this == null || transform == null)
				return;

			state = showM;
			bool isSpeakerBtn = voiceOverAudio.isMuteAll || PlatformAPIs.isOutputVolumeTooLow() || isVolumeTooLowTest;

			if (showM == ShowMode.def)
			{
				// Remembered so Update can notice when muting ends.
				isMuteAllPrev = voiceOverAudio.isMuteAll;
				Init(isSpeakerBtn);
				transform.localPosition = showPos;
				SetStorySpeakerButtonPos(!isSpeakerBtn);
			}
			else if (showM == ShowMode.up)
			{
				Init(isSpeakerBtn);
                transform.localPosition = upPos;
                SetStorySpeakerButtonPos(!isSpeakerBtn);
			}
			else
			{
				// When hidden, the bar is laid out without the speaker gap; a needed speaker is
				// tweened up 1.8 visible heights.
				Init(false);
				transform.localPosition = hidePos;
				SetStorySpeakerButtonPos(!isSpeakerBtn, overlayVisibleHeight * 1.8f, 0.2f);
			}
		}

		/// <summary>
		/// Рекурсивно на все элементы
		/// </summary>
		public void DestroyGO()
		{
			// Hides the speaker first, while the object still exists.
			SetStorySpeakerButtonPos(true);
			Destroy(gameObject);
		}

		/// <summary>
		/// Percentages over 100 are clamped, and the fill never gets narrower than it is tall. With
		/// height 12 and onePercentWidth 8.1, 1% becomes 12; negative input also lands on 12.
		/// </summary>
		public void SetProgress(float iPercent)
		{
			if (sprIndicator == null) { return; }
			if (iPercent > 100) { iPercent = 100; }

			Vector2 szIndicator = sprIndicator.dimensions;
			float posX = iPercent * onePercentWidth;
			szIndicator.x = posX < szIndicator.y ? szIndicator.y : posX;
			sprIndicator.dimensions = szIndicator;

			if (diamondScrts == null || diamondPositionsPc == null) { return; }

			for (int crystall = 0; crystall < diamondScrts.Length; crystall++)
			{
				if (diamondScrts[crystall] == null) { continue; }

				float posDiamondX = onePercentWidth * sprIndicator.scale.x * diamondPositionsPc[crystall];

				// A marker counts as passed when the fill reaches its percentage point; passed
				// markers that are not done and not pure white are brightened.
				bool fInThePast = szIndicator.x * sprIndicator.scale.x >= posDiamondX;
				if (fInThePast)
				{
					tk2dSlicedSprite img = diamondScrts[crystall].GetComponent<tk2dSlicedSprite>();
					if (img != null && img.color != new Color(1, 1, 1, 1) && !diamondScrts[crystall].isDone)
					{
						diamondScrts[crystall].SetVisibleDarkened(false);
					}
				}
			}

			// The star turns white once the fill is within one padding of it.
			bool isStarInThePast = szIndicator.x * sprIndicator.scale.x >= starPos - padding;
			if (isStarInThePast)
			{
				starTrf.GetComponent<tk2dSlicedSprite>().color = new Color(1, 1, 1, 1);
			}
		}

		public void SetCrystalsPause(bool value)
		{
			if (diamondScrts != null)
			{
				for (int i = 0; i < diamondScrts.Length; i++)
				{
					if (diamondScrts[i] != null)
						diamondScrts[i].SetPause(value);
				}
			}
		}

		public void SetCrystalsDone()
		{
			if (diamondScrts == null) { return; }
			// Marking markers as done keeps SetProgress from brightening them again.
			for (int crystall = 0; crystall < diamondScrts.Length; crystall++)
			{
				if (diamondScrts[crystall] != null)
					diamondScrts[crystall].isDone = true;
			}
		}

		/// <summary>
		/// Pausing stops input handling in Update, but not the unmute check.
		/// </summary>
		public bool Pause
		{
			get { return _pause; }
			set { _pause = value; }
		}

		Vector3 showPos;
		Vector3 upPos;
		Vector3 hidePos;

		public ShowMode showMode = ShowMode.hidden;

		public tk2dSlicedSprite sprIndicator;
		public tk2dSlicedSprite indBorderSpr;
		BoxCollider indBorderCollider;
		
		float sprIndicatorMaxWidth;
		GameObject animStoryProgressPref;

		Vector2 ccBtnSize;
		float indBorderDefHeight;
		Vector3 distButtonAudioPos = Vector3.zero;
		bool isMuteAllPrev;

		private Action<bool> OnCCBtnUnderline;

		float onePercentWidth;

		CrystalScrt[] diamondScrts = null;
		SunSprite[] pausePointsSprs;
		Transform starTrf;
		float[] diamondPositionsPc;
		Texture2D[] diamondCustomTextures;
		float starPos;

		public bool isTimeStampPointerIcon = false;
		public int crystalScoreAll;
		
        bool _pause;

		#region Mouse offset
		/// <summary>
		/// Set only when a press starts on the border; drags are followed only then.
		/// </summary>
		bool isClickDown;
		Vector2 mousePosLast;
		#endregion Mouse offset

		/// <summary>
		/// Each holds one subscriber; subscribing replaces the previous one.
		/// </summary>
		Action<bool> OnSeekModeSet;
        Action<float, int, bool, bool> OnProgress;

		void Update()
		{
			// Once muting ends after a def Show, the speaker is hidden and the bar is re-laid out
			// at full width.
			if (!voiceOverAudio.isMuteAll && isMuteAllPrev)
			{
				isMuteAllPrev = false;
				SetStorySpeakerButtonPos(true);
				Init(false);
			}

			if (_pause) { return; }
			#region Click Check

			Vector2 mousePos = InputS.mousePosition;

			if (InputS.GetMouseButtonDown(0))
			{
				isClickDown = false;
				RaycastHit hit;
				// When nothing is hit, hit keeps its default and its collider is null.
				Physics.Raycast(mainCamera.ScreenPointToRay(mousePos), out hit, RayDistance);

				if (hit.collider != null && hit.collider.name == "IndBorder")
				{
					Vector2 posCam = mainCamera.ScreenToWorldPoint(mousePos);
					// Converts the press to the border's local X, the space that SetProgressPct
					// divides by the collider width.
					Vector2 posevent = indBorderSpr.transform.InverseTransformPoint(posCam);

					SetProgressPct(posevent.x);
					if (OnSeekModeSet != null) OnSeekModeSet(true);
					mousePosLast = mousePos;
					isClickDown = true;
				}
			}
			else if (InputS.GetMouseButtonUp(0))
			{
				isClickDown = false;
				if (OnSeekModeSet != null) OnSeekModeSet(false);
			}
			else
			{
				if (InputS.GetMouseButton(0) && isClickDown)
				{
					// A drag is reported only after the pointer has moved more than 0.1 pixels
					// horizontally.
					if (Mathf.Abs(mousePos.x - mousePosLast.x) > 0.1f)
					{
						Vector2 posCam = mainCamera.ScreenToWorldPoint(mousePos);
						Vector2 posevent = indBorderSpr.transform.InverseTransformPoint(posCam);
						Dbg.Log("MouseButtonDown!!!  posX = " + posevent.x, Color.magenta);

						SetProgressPct(posevent.x, -1, isDrag: true);
						mousePosLast = mousePos;
					}
				}
			}
			#endregion Click Check
		}

		/// <summary>
		/// Does nothing, not even redraw the bar, without a subscriber or on the web platform. With
		/// collider width 810, lposX 405 gives 50%; idx is -1 for bar presses.
		/// </summary>
		void SetProgressPct(float lposX, int idx = -1, bool isDrag = false, bool isClick = false)
		{
			if (OnProgress != null && !CommonUtils.IsWebPlatform())
			{
				float percent = lposX / (indBorderCollider.size.x / 100);
				SetProgress(percent);

				if (OnProgress != null) OnProgress(percent, idx, isDrag, isClick);
			}
		}

		public void SubscribeOnSeekSet(Action<bool> callback)
		{
			OnSeekModeSet = callback;
		}

		public void SubscribeOnProgress(Action<float, int, bool, bool> callback)
		{
			OnProgress = callback;
		}
	}
}
