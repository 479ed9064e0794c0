/*
 * Builds and runs one lesson screen, either the info view shown before a lesson (info mode) or the
 * result view shown after it. CreateInstance makes a GameObject, adds this component and calls
 * Init. Init draws the dimmed star background, the optional particle effects, the score-star strip
 * and the title bubble, then branches into InitInfo or InitResultScreen, which share fields such
 * as isDone, starTrf and starsAreaTopYpos. RunTask sets the navigation-bar mode and, in result
 * mode, starts the chain StartEffects, IeStartEffects, FadeInOutStar, StarFillingEffect and
 * StarAnimHelper. The rating, volunteer, submit, feedback, sticker and bonus-task flows are driven
 * by button and dialog callbacks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Cyvibex.Common;
using Cyvibex.Controllers;
using Cyvibex.IO;
using Cyvibex.L10n;
using Cyvibex.Models.Results;
using Cyvibex.Models.TaskParts;
using Cyvibex.Models.Tasks;
using Cyvibex.Scenes;
using Cyvibex.TaskScripts;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Utils;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace Cyvibex.Handlers
{
	/// <summary>
	/// The mode is fixed by the isResultScreen flag passed to Init and is kept both in the base
	/// isResultScreen field and in the private _isResultScreen copy.
	/// </summary>
	public class DisplayLessonScreen : TaskScript
	{
		public GameObject itemButtonPref;
		/// <summary>
		/// Read once, when the class is first used, from the "askRatingThreshold" feature with a
		/// default of 75. Lesson progress must be strictly greater, so progress 75 gives no rating
		/// button and 76 does.
		/// </summary>
		static int askRatingPercentage = Features.GetInt("askRatingThreshold", 75);

		// Visuals.
		GameObject pLightBoom; // An aggregate of all visual effects used to accentuate/spoil the lesson's success.
		/// <summary>
		/// Created only when lessonResultScreenClean is off and null otherwise, so every use of it
		/// sits behind that flag.
		/// </summary>
		CustomParticles pEmitter;
		/// <summary>
		/// The particle system on the root of the LightBoom prefab. IeStartEffects switches its
		/// emission off, and FadeInOutEffect re-enables it and fades its trail colour.
		/// </summary>
		ParticleSystem pGlow;
		/// <summary>
		/// Base scale of the star sprite before filling. StarFillingEffect grows it from here
		/// towards 1 in one equal step per scored star.
		/// </summary>
		float starScaleDef = 0.4f;
		public Ease easeTest = Ease.InOutSine;

		BubbleUI_Script oBubble; // Reference to the bubble UI used to display lesson title in lesson screen.
		/// <summary>
		/// Working copy of pGlow's trail colour, captured by IeStartEffects. FadeInOutEffect
		/// changes only its alpha and writes it back each step.
		/// </summary>
		Color color1;

		// Animation.
		float stepFillingTime = 0.36f;

		// Star score panels.
		Transform starBgTrf;
		tk2dSlicedSprite starSprite;
		tk2dSlicedSprite starBgSprite;
		/// <summary>
		/// The *Def colours are the fade targets. starColor, starBgColor and textColor are working
		/// copies whose alpha FadeInOutStar steps up or down and writes to the sprites and text.
		/// </summary>
		Color starColorDef;
		Color starBgColorDef;
		Color textColorDef;
		Color starColor;
		Color starBgColor;
		Color textColor;
		LessonScoreStars lessonScoreStars;

		ISunText starText;

		/// <summary>
		/// True when LessonResult.IsDoneOrEmpty holds for the lesson. It is set only in
		/// InitResultScreen and OnRateDialogBtn, so it stays false in info mode and picks the "not
		/// finished" header there.
		/// </summary>
		bool isDone;
		/// <summary>
		/// Number of strip items with done status. Both the fill fractions and the step counts of
		/// the star animations are based on it.
		/// </summary>
		int countStarsWithScore;

		List<TaskNaviStar> lessonScoreStarsItems;

		/// <summary>
		/// Mirrors the base isResultScreen. Update and RunTask read this private copy.
		/// </summary>
		private bool _isResultScreen;
		/// <summary>
		/// Set in InitResultScreen. It is true unless AppConfig.askRatingOnlyOnce is on and the
		/// current result was already asked once, and it gates the result-mode rating button.
		/// </summary>
		private bool askRaring = false;
		private float headerAreaPosY;
		/// <summary>
		/// The value returned by DragController in the last Update. It stops the icon-click
		/// handling on the next frame so that a drag is not taken as a click.
		/// </summary>
		private bool isDragging = false;
		private AdditionalLessonPanel additionalLessonPanel;
		private GameObject titleArea;
		private Transform starTrf;

		/// <summary>
		/// The strip belongs to the TransitionScreen singleton, not to this object, so it outlives
		/// this screen. The property gives null when TransitionScreen has no GameObject, and
		/// callers check for that.
		/// </summary>
		public LessonScoreStars LessonScoreStars
		{
			get
			{
				if (!TransitionScreen.isGameObject)
					return null;

				return TransitionScreen.Instance.lessonScoreStars;
			}
		}

		/// <summary>
		/// Created by StartEffects when AppConfig.showResultStar is on and the lesson is not a
		/// quiz. When it is set, IeStartEffects animates it instead of starSprite.
		/// </summary>
		ResultStar rs;
		/// <summary>
		/// Top edge of the score-star strip, as returned by ShowLessonScoreStars. InitInfo falls
		/// back to it when placing the optional-lesson panel.
		/// </summary>
		private float starsAreaTopYpos = 0f;
		/// <summary>
		/// Set when a press lands on the collider named "background". Only a later release on the
		/// same collider moves forward.
		/// </summary>
		private bool isDown;
		public SunSprite submitDialogPanel;
		/// <summary>
		/// Root of the bonus task buttons, created by AddBonusTasksButtons and destroyed explicitly
		/// in OnDestroy.
		/// </summary>
		private Transform bonusButtons;
		private ButtonS_UI rateButton;
		/// <summary>
		/// Parallel to ratings: r[i] is the widget for the category ratings[i]. OnRateButton builds
		/// both arrays and OnRateDialogBtn reads them.
		/// </summary>
		private Rating[] r;
		private string[] ratings;
		/// <summary>
		/// Once the user opens feedback through the dialog button, a low rating no longer opens it
		/// a second time automatically.
		/// </summary>
		private bool feedbackBtnWasPressed;
		private List<int> bonusTasksIds;
		/// <summary>
		/// Gradient shading object, created once by ShowLessonScoreStars and skipped for the flavor
		/// it tests.
		/// </summary>
		private GameObject prefTitleSpr;

		/// <summary>
		/// Init runs before this returns, so the caller gets a screen that is already built for the
		/// current lesson, with its progress and analytics already handled.
		/// </summary>
		public static DisplayLessonScreen CreateInstance(Transform parentTrf, bool isResultScreen)
		{
			GameObject oGameObject = new GameObject("LessonScreen");
			oGameObject.transform.SetParent(parentTrf);
			oGameObject.transform.localPosition = Vector3.zero;

			var script = oGameObject.AddComponent<DisplayLessonScreen>();
			script.Init(isResultScreen);
			return script;
		}


		/// <summary>
		/// Does nothing until the base update check passes. The drag result is stored at the end,
		/// so the click check at the top uses the previous frame's drag state.
		/// </summary>
		void Update()
		{
			if (!InitBaseTaskUpdate (false, true))
				return;

			if (additionalLessonPanel != null && !isDragging)
			{
				additionalLessonPanel.ProcessAdditionalLessonIconClick();
			}

			// Only the info screen reacts to taps. Both the press and the release must hit the
			// "background" collider, so a press or release on a button or panel does not navigate
			// forward.
			if (!_isResultScreen)
			{
				if (InputS.GetMouseButtonDown(0))
				{
					RaycastHit hit;
					// Casts from the main camera through posMouse up to RayDistance. When nothing
					// is hit, hit keeps a null collider, which the next check handles.
					Physics.Raycast(CyvibexController.mainCamera.ScreenPointToRay(posMouse), out hit, CyvibexController.RayDistance);
					if (hit.collider != null && hit.collider.name == "background")
					{
						isDown = true;
					}
				}
				else if (InputS.GetMouseButtonUp(0) && isDown)
				{
					RaycastHit hit;
					Physics.Raycast(CyvibexController.mainCamera.ScreenPointToRay(posMouse), out hit, CyvibexController.RayDistance);
					if (hit.collider != null && hit.collider.name == "background")
					{
						CyvibexController._LessonNavigation.GoForward(false);
					}
				}
			}

			if (additionalLessonPanel != null)
			{
				isDragging = additionalLessonPanel.DragController(posDrag, "", "");
			}
		}


		/// <summary>
		/// The removal here pairs with the lowMemory subscription in Init. Without it, the static
		/// Application event would keep calling into a destroyed component.
		/// </summary>
		void OnDestroy()
		{
			if (bonusButtons != null)
				Destroy(bonusButtons.gameObject);

			Application.lowMemory -= OnLowMemory;
		}

		/// <summary>
		/// Logs the event under "LessonScene" and then asks Unity to unload assets that no longer
		/// have references.
		/// </summary>
		protected override void OnLowMemory()
		{
			CyvibexController.LogLowMemoryEvent("LessonScene");
			Resources.UnloadUnusedAssets();
		}

		/// <summary>
		/// Steps run in order: set the mode and screenType, save the last task id, subscribe to
		/// lowMemory, and only then return when there is no lesson. The subscription sits before
		/// that return, so OnDestroy's removal has a match in both cases.
		/// </summary>
		private void Init(bool isResultScreen)
		{
			_isResultScreen = this.isResultScreen = isResultScreen;
			screenType = isResultScreen?ScreenType.ResultInfo : ScreenType.LessonInfo;

			// The null-conditional lets this line run before the null check. With no lesson it
			// leaves only " L:".
			CyvibexController._LessonScene.infoStr = " L:" + _lesson?.number;

			SaveLastTaskId();

			Application.lowMemory += OnLowMemory;

			if (_lesson == null)
			{
				Debug.LogWarning("No current lesson found, quitting.");
				return;
			}
			if (string.IsNullOrEmpty(_lesson.title))
				Utils.Dbg.LogDevWarning("No lesson title found!", "noTitle", _lesson.number.ToString(), false);

			// A 1000×1024 black panel at 60% alpha and z -270 that dims the scene behind the star,
			// with a ResultStar component attached. It stays hidden until shown elsewhere.
			SunSprite bgrSun = Utils.SunSprite.CreateSpriteFromCollection("StarBg", transform, new Vector2(1000, 1024), "FrameCollection", "primitiv_9s", false, false,
				0.5f, 1f, TaskUtils.Anchor.MiddleCenter, false);
			bgrSun.transform.localPosition = new Vector3(0, 0, -270);
			bgrSun.Color = new Color(0, 0, 0, 0.6f);
			bgrSun.gameObject.AddComponent<ResultStar> ();
			starBgTrf = bgrSun.transform;

			// Draw star.
			SunSprite oStarSR = Utils.SunSprite.CreateSpriteFromCollection("Star", transform, new Vector2(300f, 300f), "TaskCollection", "star_yellow_256", false, false, 
				0, 1, TaskUtils.Anchor.MiddleCenter, false);

			// Kept in starTrf because StartEffects may later swap it for a ResultStar's transform.
			starTrf = oStarSR.transform;
			starTrf.localPosition = new Vector3(-10, 35, -530);

			// In clean mode pLightBoom becomes a bare GameObject so that later SetActive calls
			// find an object, while pGlow and pEmitter stay null.
			if (!AppConfig.lessonResultScreenClean)
			{
				// Instantiate visual effects.
				pLightBoom = Instantiate(Resources.Load<GameObject>("Prefabs/Particles/LightBoom"));
				pLightBoom.transform.SetParent(transform);
				pLightBoom.name = "LightBoom";
				pLightBoom.transform.localPosition = new Vector3(-5, 35, -350);

				// Get particle systems.
				pGlow = pLightBoom.GetComponent<ParticleSystem>();

				pEmitter = Common.CustomParticles.CreateInstance(transform, "Textures/star");
				// Stars burst for 2.5 s with at least 30 particles. The speed range is given as 50
				// to -70.
				pEmitter.SetProperties(duration: 2.5f, minParticles: 30, minSpeed: 50, maxSpeed: -70, rateOverTime: 15);
				pEmitter.SetColors(ColorUtils.HexToColor("F8D494"), new Color(1, 1, 1, 0));
				// Places the emitter above the centre by 0.613 of the screen height; for example,
				// a height of 1000 gives y 613.
				pEmitter.transform.localPosition = new Vector3(0, 0.613f * CyvibexController.ScreenHeight, -300);
				pEmitter.transform.localScale = new Vector3(3, 3, 3);

				pLightBoom.SetActive(false);
			}
			else
			{
				pLightBoom = new GameObject ("LightBoom");
			}

			// Star and dim panel start hidden. The result effects or RunTask flows decide what
			// becomes visible.
			starTrf.gameObject.SetActive(false);
			starBgTrf.gameObject.SetActive(false);

			// Silences any sound and voice-over still playing from the previous task before this
			// screen starts its own audio.
			if (CyvibexController.soundControl != null)
			{
				CyvibexController.soundControl.StopAudio();
			}

			if (CyvibexController.voiceOverAudio != null)
			{
				CyvibexController.voiceOverAudio.StopAudio();
			}

			// Must run before InitInfo, which uses starsAreaTopYpos to place the optional-lesson
			// panel.
			starsAreaTopYpos = ShowLessonScoreStars ();

			SetScorePanels(true);

			// A clean result screen pushes the strip back to z 500 and covers the view with a
			// full-screen background panel at z -2. When there is no strip it returns at once, and
			// everything below is skipped, including InitResultScreen and StopLoadingProcess.
			if (isResultScreen && AppConfig.lessonResultScreenClean) 
			{
				if (LessonScoreStars == null) {
					return;
				}
				var obj1 = LessonScoreStars as Component;
				obj1.transform.localPosition = new Vector3 (obj1.transform.localPosition.x, obj1.transform.localPosition.y, 500);

				var dummyPanel = SunSprite.CreateSpriteFromCollection("backgroundDummy", transform, 
					new Vector2(CyvibexController.ScreenWidth, CyvibexController.ScreenHeight), 
					"FrameCollection", "primitiv_9s", false, false, 
					0f, 1f, TaskUtils.Anchor.MiddleCenter, false);
				dummyPanel.Color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.DefaultBackground];
				dummyPanel.transform.localPosition = new Vector3(0,0,-2);
			}

			#region SET PROGRESS		
			SetProgressOnStart();

			// Progress of this lesson as a percentage, compared with 67 and with
			// askRatingPercentage elsewhere. It is cast to int for the activity record.
			float lessonProgress = LessonResult.GetProgress(_lesson.number);
			if (User.IsUserVELVATIX) 
				User.AddActivity(_lesson.isSystem || _lesson.isSynthetic ? User.ActivityType.SysScene : User.ActivityType.Lesson, _lesson.number, (int)lessonProgress);
			if (isResultScreen) InitResultScreen(lessonProgress);
			else InitInfo(lessonProgress);

			// Both panels are set to the totals without animation first. Only result mode then
			// calls UpdateScore on them.
			StarScorePanel.Instance.SetScoreText(Scores.TotalScores, false);
			DiamondScorePanel.Instance.SetScoreText(Scores.TotalAdditionalScores, false);
			if (isResultScreen)
			{
				DiamondScorePanel.Instance.UpdateScore();
				StarScorePanel.Instance.UpdateScore();
			}
			#endregion

			string additionalStr = (isDone ? Localization.Translate("LessonFinished") : Localization.Translate("LessonNotFinished"));

			string subTitleHeader = (!String.IsNullOrEmpty(_lesson.subtitle) ? " " + _lesson.subtitle : "");
			// Result mode shows the finished or not-finished text. Info mode shows the title
			// followed by the space-prefixed subtitle in brackets, so title "A" with subtitle "B"
			// gives "A [ B]" and no subtitle gives "A []".
			string headerString = (isResultScreen ? additionalStr :  _lesson.title + " [" + subTitleHeader + "]");

			// Result mode uses 14. Info mode uses 25 with no subtitle and 20 with one, from (15 or
			// 10) + 10.
			float titleAreaH = (isResultScreen ? 14 : (String.IsNullOrEmpty(subTitleHeader) ? 15 : 10) + 10);
						
			// Top of the screen, moved down in result mode by lessonScreenTitleShiftYpc percent of
			// the height. With height 1000 and a shift of 10, that gives 500 - 10·10 = 400.
			headerAreaPosY = CyvibexController.ScreenHeight / 2 - CyvibexController.ScreenHeight / 100 * (isResultScreen ? AppConfig.lessonScreenTitleShiftYpc : 0);

			// Filled only by CreateAreaUI in the first branch below. The update branch receives
			// this zero rect.
			Rect titleRect = new Rect(0, 0, 0, 0);

			// A clean result screen shows "WhatToDoNow" only when bonus tasks exist and is
			// otherwise blank. An unfinished quiz whose timer has run down to 1 or less also gets
			// a blank header.
			if (isResultScreen && AppConfig.lessonResultScreenClean) {
				headerString =  AppConfig.isBonusTasks ? Localization.Translate("WhatToDoNow") : "";
			} else if (isResultScreen && _lesson.quizMode && !isDone && Lesson.timer <= 1) {
				headerString = "";
			}

			if (titleArea == null) {
				// An explicit title hex colour wins. Otherwise a Dark text style gives black and
				// any other style gives white.
				var titleTextColor = !string.IsNullOrEmpty (_lesson.titleColorHex) ? ColorUtils.HexToColor (_lesson.titleColorHex) :
					_lesson.textStyle == Lesson.InfoStyle.Dark ? Color.black : Color.white;
				var subTitleTextColor = _lesson.textStyle == Lesson.InfoStyle.Dark ? Color.white : Color.grey;

				titleArea = TaskUtils.CreateAreaUI ("TitleArea", this.gameObject, headerAreaPosY, titleAreaH, AppConfig.lessonScreenTitleWidthPc, out titleRect, -300);
				oBubble = BubbleUI_Script.Create (headerString, new Vector2 (titleRect.width, titleRect.height), "BubbleObjUI", titleArea.transform, -10, false, 0, 0,
					new Vector4 (CyvibexController.padding, CyvibexController.padding, CyvibexController.padding, 0), String.Empty,
					_lesson.titleBgdColor, titleTextColor, subTitleTextColor, false, TaskUtils.Anchor.UpperCenter, _lesson.subtitleColorHex);
			} else {
				oBubble.BubbleAllUpdate (headerString, "", new Vector2 (titleRect.width, titleRect.height), false);
			}

			// Loading ends, the task is marked as set, the start animation ends and _loaded is
			// set, after which the task-set watcher is stopped.
			StopLoadingProcess(false);

			isTaskSet = true;

			OnEndAnimOfStart();

			_loaded = true;
			StopCheckForTaskSetCo();

			// The handler first clears its own subscription, so going home or interrupting
			// triggers the sticker dialog only once.
			if (AppConfig.isAdventureMode)
			{
				CyvibexController._LessonNavigation.SubscribeOnGoHomeAndInterrupt (() => {
					CyvibexController._LessonNavigation.SubscribeOnGoHomeAndInterrupt (null);
					ShowStickersDialog();
				});
			}
		}

		/// <summary>
		/// Hides the result star and dim panel, fades the music back to its volume, applies the
		/// one-time lesson-open bonus, then adds the optional panels, notes and buttons of the info
		/// screen.
		/// </summary>
		private void InitInfo(float lessonProgress)
		{
			if (starTrf != null) 
			{
				starTrf.gameObject.SetActive(false);
			}

			if (starBgTrf != null) 
			{
				starBgTrf.gameObject.SetActive(false);
			}

			if (CyvibexController.backgroundAudio != null && CyvibexController.backgroundAudio.audioSource!=null)
			{
				CyvibexController.backgroundAudio.audioSource.DoFade(CyvibexController.backgroundAudio.musicVolume_, 0.5f);
			}

			// Without a LessonScene nothing below runs: no optional panel, Bible panel, rating
			// button or hidden-task note.
			if (CyvibexController._LessonScene == null)
				return;

			// The flag is cleared at once, so the on-open bonus is applied a single time per new
			// result. On replay the bonus is still recorded in the result, but it is not added to
			// the total.
			if (CyvibexController._LessonScene.isCreateNewResult)
			{
				CyvibexController._LessonScene.isCreateNewResult = false;

				// Add additional points got by opening lesson.
				int additionalScoreOnOpenLesson = CyvibexController.additionalScoreOnOpenLesson;
				if (!CyvibexController._LessonNavigation.isReplay)
				{
					Scores.currLangScores.CurrentLangTotalAdditionalScore += additionalScoreOnOpenLesson;
					DiamondScorePanel.Instance.UpdateScore();
				}

				LessonResult.currentLessonResult.additionalScoreOnStart = additionalScoreOnOpenLesson;
				LessonResult.currentLessonResult.additionalScoreOnReplay = CyvibexController._LessonScene.lastAllAdditionalScore;

				// A result with no time left restarts the lesson timer from the lesson default.
				if(LessonResult.currentLessonResult.timer <= 0)
				{
					Lesson.timer = _lesson.timerDefault;
				}
			}

			//Optional Task Panel
			for (int i = 0; i < Lesson.Count; i++) 
			{
				// Picks the first lesson that names this one as its updatedLessonId, is downloaded
				// (or developer mode is on) and already has a score above 0. The loop stops at the
				// first match, so at most one panel is created.
				Lesson lsn = Lesson.GetLessonByIndex (i);
				if (lsn != null && lsn.updatedLessonId == _lesson.number && (lsn.WasDownloaded || Common.Settings.DeveloperMode) && Scores.currLangScores.GetScoreByLessonNum (lsn.number) > 0) 
				{
					additionalLessonPanel = AdditionalLessonPanel.CreateObj (transform, lsn);
					break;
				}
			}

			if (CyvibexController._NavigationBar != null)
				CyvibexController._NavigationBar.SetVisible(true);
			else
				Utils.Dbg.LogWarning ("_NavigationBar = null!!");

			StartCoroutine (SetImage ());

			if (Settings.DeveloperMode) 
			{
				ISunText lessonIdTxt1 = UTextCreate.CreateUiTextGO(gameObject, "lessonNum", true);
				Vector2 lessonIdTxt1Size = new Vector2 (CyvibexController.ScreenWidth * 0.5f, CyvibexController.ScreenHeight * 0.025f);
				Color mainTextColor = Color.white;
				lessonIdTxt1.Init(lessonIdTxt1Size, 10, 40, mainTextColor,
					"L# " + _lesson.number, TextAnchor.MiddleLeft, new Vector2(0.5f, 0.5f));
				lessonIdTxt1.SetShadow(Color.black);
				// Puts the developer label in the lower-left corner, just above the navigation
				// bar.
				lessonIdTxt1.transf.localPosition = new Vector3(-CyvibexController.ScreenWidth / 2f + lessonIdTxt1Size.x / 2f + CyvibexController.padding * 0.2f,
					-CyvibexController.ScreenHeight / 2f + CyvibexController.NaviBarHeight + lessonIdTxt1Size.y / 2f - CyvibexController.padding * PERCENT_WIDTH_TO_MOVE_IN,
					- CyvibexController.padding * 0.2f);
			}	

			// Shown only while the controller's flag is unset, and the flag is set right after, so
			// the warning does not repeat.
			if (PlatformAPIs.isOutputVolumeTooLow () && !CyvibexController.isVolumeTooLowWasShown)
			{
				MessageBox.Show (Localization.Translate("VolumeTooLow"), "", 0, "", false);
				CyvibexController.isVolumeTooLowWasShown = true;
			}

			if (additionalLessonPanel != null)
			{
				// The panel goes above the optional-tasks panel when that panel exists and has
				// height. Otherwise it goes above the top of the score strip, plus half its own
				// height and one padding.
				Transform optionalTasksPanelTrf = transform.Find ("oScoreStars/optionalTasksPanel");
				float optionalTasksPanelH = optionalTasksPanelTrf != null ? optionalTasksPanelTrf.GetComponent<BoxCollider> ().size.y : 0f;
				float yPos = (optionalTasksPanelH > 0f ? -CyvibexController.ScreenHeight / 2f + CyvibexController.GetNaviBarHeight () + optionalTasksPanelH : starsAreaTopYpos) + additionalLessonPanel.Height / 2f + CyvibexController.padding;
				additionalLessonPanel.transform.localPosition = new Vector3 (additionalLessonPanel.
					transform.localPosition.x, yPos, -20f);
				additionalLessonPanel.AnimPositionUpdate ();
				additionalLessonPanel.AnimToShowPanel (2f, false);
			}

			if (_lesson.ForceShowBibleTextId >= 0)
				autoShowBiblePanel = true;

			// Any existing Bible hint panel is destroyed first, so only the new one remains.
			if (BibleHintPanel.IsInstance)
				BibleHintPanel.DestroyInstance ();

			if (!CyvibexController.IsDisableBiblePanel)
				AddBibleHintPanel (true, autoShowBiblePanel, autoShowBiblePanel);

			if (HandHelper.isInAutoTest && LessonResult.IsDoneOrEmpty(_lesson.number) && CyvibexController._LessonNavigation != null) 
			{
				CyvibexController._LessonNavigation.AnimHelperToHome (PERCENT_WIDTH_TO_MOVE_IN);
			}

			// The button needs progress above the threshold and an existing current result,
			// because the rating code later writes to that result.
			if (!CyvibexController.disableRateLesson && lessonProgress > askRatingPercentage
				&& LessonResult.currentLessonResult != null)
				AddRatingButton();

			// Compares the tasks with stars that are shown against all tasks with stars. A note
			// panel appears only when some are hidden and the lesson is not already set to show
			// them.
			int[] taskHasStars = Task.GetTaskHasStarIdxs (false);
			int countHasStars = taskHasStars != null ? taskHasStars.Length : 0;
			int countHasStars_all = Task.GetTaskHasStarIdxs (true).Length;
			if (countHasStars < countHasStars_all && !_lesson.showCantReadHiddenTasks) 
			{
				SunSprite noteSun = SunSprite.CreateSpriteFromAtlas ("notePanel", gameObject.transform, new Vector2(CyvibexController.ScreenWidth * 0.85f, 60), "ButtonIconsAtlas", "button2", 
					false, false, 0.5f, 0.6f, TaskUtils.Anchor.UpperCenter);
				noteSun.Color = ColorUtils.cyvibexColors [CyvibexController.CyvibexColors.ShadeWhite];

				ISunText noteText = UTextCreate.CreateUiTextGO (noteSun.gameObject, "note", true);
				noteText.TextContainerSize = new Vector2 (CyvibexController.ScreenWidth * 0.8f, 60);

				// Starts just above the strip. With no visible tasks it adds one more padding; for
				// example, strip y -400 and padding 20 give -360.
				float yPosShift = (LessonScoreStars == null ? 0 : LessonScoreStars.transform.localPosition.y) + CyvibexController.padding + (countHasStars > 0 ? 0 : CyvibexController.padding);
				// Inside this block countHasStars is always below the full count, so any nonzero
				// count takes the "SomeTasksHidden" branch and raises the note by the strip
				// height.
				if (countHasStars == 0)
				{
					noteText.text = Localization.Translate ("NoTasks");
				}
				else if(countHasStars < countHasStars_all)
				{
					noteText.text = Localization.Translate ("SomeTasksHidden");
					yPosShift += LessonScoreStars == null ? 0 : LessonScoreStars.Size.y;
				}

				noteText.FontSize (28, 24);
				noteText.color = ColorUtils.cyvibexColors [CyvibexController.CyvibexColors.TextDefault];
				noteText.transf.localPosition = new Vector3 (0, -noteText.preferredHeight / 2f - CyvibexController.padding, -1);

				// Panel height follows the text height plus one padding above and below, and the
				// button space is added further down.
				noteSun.Size = new Vector2 (noteSun.Size.x, noteText.preferredHeight + CyvibexController.padding * 2);

				if (countHasStars < countHasStars_all) 
				{
					Vector2 buttonSize = new Vector2 (270, 40);
					ButtonS_UI showHiddenBtn = ButtonS_UI.CreateButtonS (noteSun.transform, 
						new Vector3 (0, -noteSun.Size.y - buttonSize.y / 2f, -1), CyvibexController.ButtonTypes.NoIcon, buttonSize, CyvibexController.ButtonColors.Yellow, Localization.Translate ("ShowHiddenTasks"), 0, false, "");
					
					// Showing hidden tasks sets the lesson flag, destroys the strip and rebuilds
					// the LessonScene for the same lesson number. With the strip destroyed,
					// Unity's null comparison makes ShowLessonScoreStars create a fresh strip.
					showHiddenBtn.SubscribeOnButtonClick (id => {
						_lesson.showCantReadHiddenTasks = true;
						if (LessonScoreStars != null)
							Destroy((LessonScoreStars as Component).gameObject);

						LessonScene.DestroyInstance();
						LessonScene.CreateInstance(CyvibexController.oObjects.transform, _lesson.number);
					});

					noteSun.Size += new Vector2 (0, buttonSize.y + CyvibexController.padding);
				}

				noteSun.transform.localPosition = new Vector3(0, yPosShift + noteSun.Size.y / 2f, -5);
			}
		}

		/// <summary>
		/// Marks the lesson as finished, sends the end-of-lesson analytics and, for quizzes, shows
		/// the quiz result dialog. It then starts the image and email coroutines, adds bonus
		/// buttons and may add the rating button.
		/// </summary>
		private void InitResultScreen(float lessonProgress, bool preview = false)
		{
			#region SHOW DIALOGS
			// Reads ratingAskedCount from the current result without a null check, so a current
			// result must exist here.
			askRaring = !AppConfig.askRatingOnlyOnce || LessonResult.currentLessonResult.ratingAskedCount == 0;
			_lesson.SetTaskByInxAsCurrent (LessonNavigation.resultScreenTaskIdx);
			isRewardWasShown = true;
			#endregion

			if (string.IsNullOrEmpty(_lesson.title))
				Utils.Dbg.LogDevWarning("No Lesson title text!", "not exist title", "DisplayLesson", true);

			#region SET PROGRESS
			// Set result info if any.

			LessonResult lessonResult = LessonResult.currentLessonResult;
			var score = 0;
			var additionalScore = 0;
			// Set here, before the Main notifications, so the header text and StartEffects see the
			// final done state.
			isDone = LessonResult.IsDoneOrEmpty(_lesson.number);
			if (lessonResult != null)
			{
				score = lessonResult.score;
				additionalScore = lessonResult.additionalScore;
			}
			Main.lastFinishedLesson = _lesson.number;
			Main.LessonFinished(_lesson);

			float progress = LessonResult.GetProgress(_lesson.number);
			float allLessonsProgress = LessonResult.GetProgressTotalLessons ();
			Utils.Dbg.LogDebug ("Overall progress = " + allLessonsProgress, Color.cyan);

			// LessonDoneMost is called only at 67% progress or more, and LessonDone only for done
			// lessons. Their results are sent as "finishedNow" and "doneNow".
			bool lessonDoneMost = progress >= 67 ? Main.LessonDoneMost (_lesson) : false;
			bool lessonDone = isDone ? Main.LessonDone (_lesson) : false;

			// Seconds since the lesson started, taken from Unity's Time.time.
			_lesson.timeOnLesson = Time.time - _lesson.lessonStartTime;

			// Keys added with Add must be unique, and each key here is added once per call.
			Dictionary<string, object> dic = new Dictionary<string, object>();
			dic.Add ("lessonID", _lesson.number.ToString());
			dic.Add("language", _lesson.language);
			dic.Add ("totalTimeOnLesson", _lesson.timeOnLesson.ToString ("f1"));
			dic.Add ("lessonScore", score);
			dic.Add("lessonIsDone", isDone ? "true" : "false");
			dic.Add("finishedNow", lessonDoneMost ? "true" : "false");
			dic.Add("doneNow", lessonDone ? "true" : "false");
			dic.Add ("progress", progress.ToString("f0"));
			dic.Add ("additionalScore", additionalScore);
			dic.Add("teamTag", _lesson.CurrentTag);
			if (!string.IsNullOrEmpty(_lesson.GetBTIdString))
				dic.Add ("btLessonID", _lesson.GetBTIdString);

			if (Lesson.timeOnSolveLesson > 0)
				dic.Add ("timeOnSolveLesson", Lesson.timeOnSolveLesson.ToString("f1"));

			Main.SendEvent("endLesson", dic);

			LessonResult.ReportResultsToAnalytics (_lesson);
			if (CyvibexController._NavigationBar != null)
				CyvibexController._NavigationBar.SetVisible(true);

			#endregion

			if (_lesson.quizMode && !Common.Settings.AutoTest)
			{
				string rStr = string.Empty;
				int tCnt = 0;
				// Counts the tasks tagged with the current difficulty level, or every task when
				// the universal level is on.
				for (int i = 0; i < _lesson.TaskCount; i++)
				{
					if ((_lesson.GetTaskByIndex (i)?.taskLvls?.IndexOf (Common.Settings.LevelOfDifficulty.ToString()) ?? -1) >= 0 || Common.Settings.IsUniversalLevel)
						tCnt++;
				}

				// Answered count = tCnt × progress / 100, truncated. For 12 tasks at 58% progress,
				// 6.96 becomes 6, giving "6/12".
				rStr = Localization.Translate ("qr_questions") + ": " + ((int)(tCnt * _lesson.LessonProgress () / 100f)).ToString () + "/" + tCnt.ToString ();
				rStr += "\n" + Localization.Translate ("lr_mistakes") + ": " + _lesson.mistakesCurrent.ToString ();

				// Elapsed time = default timer minus time left, truncated to whole seconds. For
				// example, 125 s is shown as "2:05".
				TimeSpan ts = TimeSpan.FromSeconds ((int)(_lesson.timerDefault - Lesson.timer));
				rStr += "\n" + Localization.Translate ("lr_elapsed_time") + ": " + ts.ToString (@"m\:ss");

				string icon = LessonIconController.GetIconPathForLesson (_lesson);
				var btns = new List<string> ();
				// Continue is added first only for an unfinished quiz with time left, which makes
				// it button 0 as LessonStatsDialogRoutine expects.
				if (!isDone && Lesson.timer > 0)
					btns.Add (Localization.Translate ("Continue"));
				btns.Add (Localization.Translate ("OK"));

				if (!string.IsNullOrEmpty (icon)) 
				{
					// The dialog is shown only once the icon texture arrives, and the click
					// handler is subscribed straight after showing it.
					Storage.GetTexture(icon, texture => 
					{
						Utils.DialogM.Show (texture, Localization.Translate ("quiz_results"), rStr, btns.ToArray (), true, true);
						LessonStatsDialogRoutine ();
					});
				} 
				else 
				{
					Utils.DialogM.Show ("info", Localization.Translate("quiz_results"), rStr, btns.ToArray (), true, true);
					LessonStatsDialogRoutine ();
				}
			}

			StartCoroutine(SetImageResult());
			StartCoroutine(SendLessonResult());

			if (User.IsDnldValid)
				LessonResult.TryDnldScoresResultAndUplIfNeed (User.UserID, null, _lesson.number);

			if (AppConfig.isBonusTasks)
			{
				ShowBonusTaskScreen ();
			}

			// Needs askRaring plus progress above the threshold, or the flavor named here, which
			// skips the progress check.
			if (!CyvibexController.disableRateLesson && askRaring && (lessonProgress > askRatingPercentage || AppConfig.flavor == AppConfig.Flavor.ElriRa))
			{
				AddRatingButton(true);
			}
		}


		/// <summary>
		/// Rebuilds the panel from scratch each time, replacing any old one. System and synthetic
		/// lessons get no panel.
		/// </summary>
		public void ShowSubmitDialog(bool submitted = false)
		{
			if (submitDialogPanel != null)
				Destroy (submitDialogPanel.gameObject);

			if (_lesson.isSystem || _lesson.isSynthetic)
				return;

			submitDialogPanel = SunSprite.CreateSpriteFromCollection ("submitPanel", transform, new Vector2 (CyvibexController.ScreenWidth - CyvibexController.padding * 3f, 200), 
				"FrameCollection", "panelCircle", false, false, 0.5f, 0.5f, TaskUtils.Anchor.MiddleCenter, false);
			submitDialogPanel.transform.localPosition = new Vector3(0, 0, -10);

			ISunText submitFrameText = UTextCreate.CreateUiTextGO(submitDialogPanel.gameObject, "SubmitNote", true);
			submitFrameText.TextContainerSize = new Vector2 (submitDialogPanel.Size.x - CyvibexController.padding * 2f, 100);
			submitFrameText.color = ColorUtils.cyvibexColors [CyvibexController.CyvibexColors.TextDefault];
			submitFrameText.FontSize(40, 30);
			submitFrameText.transf.localPosition = new Vector3 (0, submitDialogPanel.Size.y / 2f - submitFrameText.TextContainerSize.y / 2f - CyvibexController.padding, -0.1f);
			submitFrameText.text = Localization.Translate (submitted ? "WaitVerify" : "SubmitQuestion");

			Vector2 btnSize = new Vector2 (300, 60);

			ButtonS_UI sbmtBtn = ButtonS_UI.CreateButtonS (submitDialogPanel.transform, 
				new Vector3 (0, btnSize.y / 2f - submitDialogPanel.Size.y / 2f + CyvibexController.padding, -0.1f), 
				submitted ? CyvibexController.ButtonTypes.Close : CyvibexController.ButtonTypes.CheckMark,
				btnSize, submitted ? CyvibexController.ButtonColors.Red : CyvibexController.ButtonColors.Blue, 
				Localization.Translate(submitted ? "Cancel" : "Submit"), 0, false, "");

			// Each click flips isSubmitted, saves the flags and an activity entry, then redraws
			// the dialog in the new state. For example, "Submit" in blue becomes "WaitVerify" with
			// a red Cancel.
			sbmtBtn.SubscribeOnButtonClick (delegate(int n) {
				int lessonProgress = (int)LessonResult.GetProgress (_lesson.number);
				_lesson.isSubmitted = !submitted;

				DBUtils.UpdateStudentLessonFlags (DBUtils.ChatRoomId (_lesson.number), null, _lesson.isSubmitted, false);
				User.AddActivity (_lesson.isSubmitted ? User.ActivityType.SubmitLesson : User.ActivityType.CancelSubmit, _lesson.number, lessonProgress);

				Destroy (submitDialogPanel.gameObject);
				submitDialogPanel = null;
				ShowSubmitDialog (_lesson.isSubmitted);
			});
		}

		private void ShowStickersDialog()
		{
			// Mode is read from the scene's current task script rather than from this object's
			// field.
			bool isResultScreen = CyvibexController._LessonScene.GetCurrentTaskScript().isResultScreen;
			int lessonNum = _lesson.number;

			bool handleStickers = false;
			LessonResult lr = LessonResult.currentLessonResult;

			// Stickers are handled only once per lesson result and only at
			// StickersScene.lessonComletedPc progress or more. The DebugStickers flag forces it
			// and also marks the sticker as got.
			if (!lr.isStickersViewed)
			{
				handleStickers = lr.progress >= StickersScene.lessonComletedPc;

				if (Common.Settings.HasFlag (Common.Settings.DebugStickers))
				{
					lr.isStickerGot = true;
					handleStickers = true;
				}
					
				if (handleStickers)
				{
					// On success the result is marked viewed and got and saved, and no GoHome is
					// called here. On failure the user goes home, with a possible shop advert on
					// result screens.
					StickersScene.GetStickerImageFromStickersScene (_lesson, s => {
						if (s)
						{
							lr.isStickersViewed = true;
							lr.isStickerGot = true;
							lr.SaveToLocal();
						}
						else
						{
							if (CyvibexController._LessonNavigation != null) 
							{
								CyvibexController._LessonNavigation.GoHome ();
								if (isResultScreen) 
									ShowShopAdvertIfNeed (lessonNum);
							}
						}
					});
				}
			}

			// Covers viewed stickers and too-low progress. In both cases the user goes straight
			// home.
			if (!handleStickers)
			{
				CyvibexController._LessonNavigation.GoHome ();
				if (isResultScreen) 
					ShowShopAdvertIfNeed (lessonNum);
			}
		}

		/// <summary>
		/// Four fixed lesson numbers get their own advert text. The advert shows for those, or for
		/// the first lesson of the lesson's tag, but only with more than 100 additional scores and
		/// while the per-tag "ShAd" value still reads -1.
		/// </summary>
		private void ShowShopAdvertIfNeed (int lessonNum)
		{
			string advertText = string.Empty;
			if (lessonNum == 793) {
				advertText = "Is God Very Strong?";
			} else if (lessonNum == 791) {
				advertText = "God is Forever";
			} else if (lessonNum == 797) {
				advertText = "God is Everywhere";
			} else if (lessonNum == 779) {
				advertText = "God is Invisible";
			}
				
			var prop = _lesson.GetTagProp ();
			int isShopAdvertViewed = Common.Settings.UserIntValueForKey ("ShAd", prop.id.ToString (), -1);
			if (prop.lessonIds [0] == _lesson.number || !String.IsNullOrEmpty(advertText)) {
				if (Scores.TotalAdditionalScores > 100 && isShopAdvertViewed == -1) {
					StickersScene.ShowShopAdvertDialog (advertText);
					Common.Settings.UserIntValueForKey ("ShAd", prop.id.ToString (), 1);
				}
			}
		}

		/// <summary>
		/// Button 0 jumps to the first unfinished task while time remains. The timer check keeps
		/// OK, which is button 0 when Continue was not added, from navigating. Any click
		/// unsubscribes, so the handler runs once.
		/// </summary>
		void LessonStatsDialogRoutine()
		{
			if (!isDone)
			{
				Utils.DialogM.SubscribeToButtonClick (n => {
					if (n == 0 && Lesson.timer > 0 && LessonScoreStars.FirstNotDoneTaskIdx >= 0)
					{							
						CyvibexController._LessonNavigation.GoToTask (LessonScoreStars.FirstNotDoneTaskIdx);
					}
					Utils.DialogM.UnSubscribeToButtonClick ();
				});
			}
		}

		public void StartEffects()
		{
			// Any earlier ResultStar is destroyed first. The new one takes the star's position,
			// and starTrf now points at it for later moves.
			if (AppConfig.showResultStar && !_lesson.quizMode) 
			{
				if (rs != null)
				{
					Destroy (rs.gameObject);
					rs = null;
				}

				rs = ResultStar.Create (transform, 0, 0);
				rs.transform.localPosition = starTrf.localPosition;
				starTrf = rs.transform;
			}

			// A done lesson plays the success loop at 0.4 volume and fades background music to
			// 0.01. Particle effects run only outside clean mode.
			if(isDone)
			{
				if (!AppConfig.lessonResultScreenClean) 
				{
					pLightBoom.SetActive (true);
					pEmitter.Play ();
				}

				// Play sound.
				CyvibexController.soundControl.PlayNewAudio(CyvibexController.soundControl.lessonSuccessLoop, 0.4f, false, gameObject);

				if (CyvibexController.backgroundAudio != null && CyvibexController.backgroundAudio.audioSource!=null)
				{
					CyvibexController.backgroundAudio.audioSource.DoFade(0.01f, 0.5f);
				}
			}

			if (!AppConfig.lessonResultScreenClean) 
			{
				// Start visual effects.
				StartCoroutine (IeStartEffects (isDone));
			}
		}

		/// <summary>
		/// Switches glow emission off and saves the trail colour, then animates either the
		/// ResultStar or the star sprite according to the done strip items. With no strip it stops
		/// at once.
		/// </summary>
		private IEnumerator IeStartEffects(bool isDone)
		{
			var emitColor = pGlow.emission;
			var trailsColor = pGlow.trails.colorOverLifetime;
			color1 = trailsColor.color; 
			emitColor.enabled = false;

			if (LessonScoreStars == null)
				yield break;

			lessonScoreStarsItems = LessonScoreStars.GetItemsWthDoneStatus();
			if (lessonScoreStarsItems.Count == 0) 
				yield return null;
			countStarsWithScore = lessonScoreStarsItems.Count;

			if (countStarsWithScore > 0)
			{
				// Total filling time. For example, 5 stars × 0.36 gives 1.8 s.
				float storyLength = countStarsWithScore * stepFillingTime;

				if (rs != null)
				{
					// In an accelerated auto test with every star scored, the next-lesson helper
					// starts at once instead of after the animation.
					if (countStarsWithScore == LessonScoreStars.scoreStarsCount && 
						Common.Settings.AutoTest && Common.Settings.AccelerateTest)
					{
						yield return null;
						StartCoroutine (StarAnimHelper ());
					}

					int points = 0;
					yield return new WaitForSeconds (0.35f);
					for (int i = 0; i < countStarsWithScore; i++) 
					{
						points += lessonScoreStarsItems [i].Points;
						rs.Score = points;
						// Fill is the share of all strip stars counted so far. For 3 scored of 4
						// it goes 0.25, 0.5, 0.75, and only a full star reaches 1.
						rs.Fill = (float)(i + 1) / (float)LessonScoreStars.scoreStarsCount;
						yield return new WaitForSeconds (0.35f);
					}

					yield return new WaitForSeconds (1.5f);

					// A full star shoots off to the right and stops the emitter when the move
					// finishes. Any other star shrinks to near zero.
					if (rs.Fill == 1) 
					{
						var sequence = DOTween.Sequence ();
						sequence.Append (rs.transform.DOMoveX (-100, 0.2f).SetEase (Ease.OutSine));
						sequence.Insert (0.2f, rs.transform.DOMoveX (CyvibexController.ScreenWidth, 0.4f).SetEase (Ease.InSine));
						sequence.OnComplete (() => {
							pEmitter.Stop(); });

						if (Common.Settings.AutoTest)
						{
							yield return null;
							StartCoroutine (StarAnimHelper ());
						}
					} 
					else 
					{
						DOTween.Sequence().Append(rs.transform.DOScale(CyvibexController.nearZeroVector, 0.35f).SetEase(Ease.InSine));
					}
				} 
				else if (starSprite != null)
				{
					starScaleDef = 0.4f;
					starSprite.transform.localScale = new Vector3 (starScaleDef, starScaleDef, starScaleDef);
					StartCoroutine (FadeInOutStar (0.5f));

					if (isDone) 
					{
						StartCoroutine (FadeInOutEffect (0.5f));
					}

					// A done lesson holds the stage for at least 6 s, and an unfinished one for
					// storyLength + 0.5 s. For example, 1.8 s becomes 6 s when done and 2.3 s when
					// not.
					float stageLength = isDone ? storyLength < 6f ? 6f : storyLength : storyLength + 0.5f;

					yield return new WaitForSeconds (stageLength);

					if (isDone) 
					{
						StartCoroutine (FadeInOutEffect (1f, false));
					}

					yield return new WaitForSeconds (2);
					StartCoroutine (FadeInOutStar (1f, false));
				}
			}
			else
			{
				yield return null;
				if (Common.Settings.AutoTest)
				{
					yield return new WaitForSeconds (2);
					StartCoroutine (StarAnimHelper ());
				}
			}
		}

		/// <summary>
		/// Works in 0.04 s steps: 0.5 s gives int(12.5) = 12 steps, each moving the alpha by one
		/// twelfth of the default. The final assignment snaps the alpha to its exact target. A
		/// finished fade-in starts StarFillingEffect.
		/// </summary>
		private IEnumerator FadeInOutStar(float ftime, bool isFadeIn = true)
		{
			if (isFadeIn) 
			{
				starColor.a = 0f;
				starBgColor.a = 0f;
				textColor.a = 0f;
			}
			else
			{
				// Fade-out starts from the default colours and stops the particle emitter.
				starColor = starColorDef;
				starBgColor = starBgColorDef;
				textColor = textColorDef;
				pEmitter.Stop();
			}

			int countStep = (int)(ftime / 0.04f);
			for(int i = 0; i < countStep; i++)
			{
				starColor.a = isFadeIn ? starColor.a + starColorDef.a/(float)countStep : starColor.a - starColorDef.a/(float)countStep;

				starBgColor.a = isFadeIn ? starBgColor.a + starBgColorDef.a/(float)countStep : starBgColor.a - starBgColorDef.a/(float)countStep;

				textColor.a = isFadeIn ? textColor.a + textColorDef.a/(float)countStep : textColor.a - textColorDef.a/(float)countStep;

				starSprite.color = starColor;
				starBgSprite.color = starBgColor;
				starText.color = textColor;

				yield return new WaitForSeconds (0.04f);
			}

			if (!isFadeIn) 
			{
				starColor.a = 0;
				starBgColor.a = 0;
				textColor.a = 0;
			}
			else
			{
				starColor.a = starColorDef.a;
				starBgColor.a = starBgColorDef.a;
				textColor.a = textColorDef.a;

				StartCoroutine (StarFillingEffect ());
			}

			starSprite.color = starColor;
			starBgSprite.color = starBgColor;
			starText.color = textColor;
		}

		private IEnumerator StarFillingEffect()
		{
			float newPosX = PERCENT_WIDTH_TO_MOVE_IN;
			float newScale = starScaleDef + newPosX;
			float newColor = 0f;
			// For 3 scored stars: scaleStep (1-0.4)/3 = 0.2, so the star scales to 0.6, 0.8 and
			// 1.0, each time settling back by scaleR 0.05. colorStep is about 0.233.
			float scaleStep = (1f - starScaleDef) / countStarsWithScore;
			float colorStep = 0.7f / countStarsWithScore;
			float scaleR = scaleStep / 4;
			int scoreStr = 0;

			for(int i = 0; i<countStarsWithScore; i++)
			{
				// A copy of the strip star is placed at its world position with z -400, flies to
				// the star and is destroyed when it arrives.
				GameObject starFly = Instantiate (lessonScoreStarsItems[i].Obj);
				Vector3 posFlyStar = lessonScoreStarsItems[i].Obj.transform.position;
				posFlyStar.z = -400;
				starFly.transform.position = posFlyStar;
				starFly.transform.SetParent (this.transform);

				starFly.transform.DOMove(starSprite.transform.localPosition, stepFillingTime * 0.43f).SetEase(Ease.Linear).OnComplete(()=>{ 
					Destroy (starFly);
				});

				newScale = starScaleDef + scaleStep * (i+1);
				starSprite.transform.DOScale(newScale, stepFillingTime * 0.57f).SetEase(Ease.InQuart).OnComplete(()=>{
					starSprite.transform.DOScale(newScale - scaleR, 0.1f); });

				// Each star step takes 0.71 + 0.28 of stepFillingTime. The score text and the
				// colour update in the gap between the two waits.
				yield return new WaitForSeconds (stepFillingTime * 0.71f);

				scoreStr += lessonScoreStarsItems [i].Points;
				starText.text = scoreStr.ToString ();
				newColor += colorStep;

				// An unfinished lesson's star gains saturation up to 0.7 at fixed hue and value. A
				// done lesson gets its default colour back after the loop.
				if (!isDone)
				{
					starSprite.color = Color.HSVToRGB (0.13333334f, newColor, 1);
				}
				yield return new WaitForSeconds (stepFillingTime * 0.28f);
			}

			if (isDone) 
			{
				starSprite.color = starColorDef;
			}

			StartCoroutine (StarAnimHelper ());
		}

		/// <summary>
		/// Fades in 0.05 s steps, so 1 s gives 20 steps of 0.05 alpha. The trail module writes into
		/// the particle system on each assignment, and emission switches off once a fade-out drops
		/// below 0.01.
		/// </summary>
		private IEnumerator FadeInOutEffect(float ftime, bool isFadeIn = true)
		{
			if (isFadeIn) {
				color1.a = 0;
			} 
			else 
			{
				color1.a = 1f;
			}

			if (!AppConfig.lessonResultScreenClean) 
			{
				var trailsColor = pGlow.trails.colorOverLifetime;
				trailsColor.color = color1;

				ParticleSystem.EmissionModule emittor = pGlow.emission;
				emittor.enabled = true;

				int countStep = (int)(ftime / 0.05f);
				for (int i = 0; i < countStep; i++) {
					color1.a = isFadeIn ? color1.a + 1f / (float)countStep : color1.a - 1f / (float)countStep;
					trailsColor.color = color1;
					if (!isFadeIn && color1.a < 0.01f) {
						emittor.enabled = false;
					}
					yield return new WaitForSeconds (0.05f);
				}
			}
		}

		/// <summary>
		/// Runs only when PlayerPrefs holds "email-results-to". It posts JSON with email, language
		/// and the parsed result to the API host's email endpoint, and only logs a failed request.
		/// Both paths end by unloading unused assets.
		/// </summary>
		private IEnumerator SendLessonResult()
		{
			string  email = PlayerPrefs.GetString("email-results-to");
			if (!string.IsNullOrEmpty(email))
			{
				Debug.Log("Sending lesson result to <" + email + ">.");
				string url = "http://" + Storage.ApiHost + "/api/email/send";

				LessonResult lrs = LessonResult.currentLessonResult;

				SimpleJSON.JSONNode data = new SimpleJSON.JSONObject ();
				data ["email"] = email;
				data ["language"] = Common.Settings.Language;
				string jsonError;
				data ["result"] = SimpleJSON.JSONNode.Parse (lrs.ToJson (out jsonError));

				System.Text.UTF8Encoding encoding = new System.Text.UTF8Encoding ();
				Dictionary<string, string> headers = new Dictionary<string, string> ();
				headers.Add ("Content-type", "text/json");
				var www = new WWW (url, encoding.GetBytes(data.ToString ()), headers);
				yield return www;
				if (!string.IsNullOrEmpty (www.error)) 
				{
					Debug.LogWarning ("Error while sending result: " + www.error);
				}
				www?.Dispose ();
			}
			else 
			{
				yield return new WaitForSeconds (0.1f);
			}

			Resources.UnloadUnusedAssets ();
		}

		/// <summary>
		/// Waits at most 200 frames for the background texture. The home background is unloaded
		/// whether or not the texture has loaded.
		/// </summary>
		private IEnumerator SetImageResult()
		{
			// Set result picture.
			Vector3 pos = new Vector3 (0, 0, -1);
			BackgroundImage backgroundImage = new BackgroundImage ();
			backgroundImage.bgPath = _lesson.imagePath;
			backgroundImage.fit = "best";
			BackgroundImageScript.Instance.InitWithTask (backgroundImage, pos, null);

			int countChecking = 0;
			while (!BackgroundImageScript.Instance.isBgTextureLoaded && countChecking++ < 200)
			{
				yield return null;
			}

			CyvibexController.UnloadHomeBackground ();
		}

		private IEnumerator SetImage()
		{
			// Either path counts as having an image, but only imagePath is passed to the loader.
			// With no image the forward circle timer is set to 0.
			if (!String.IsNullOrEmpty (_lesson.imagePath) || !String.IsNullOrEmpty (_lesson.sharedBgImagePath))
			{
				// Set result picture.
				Vector3 pos = new Vector3 (0, 0, -1);
				BackgroundImage backgroundImage = new BackgroundImage ();
				backgroundImage.bgPath = _lesson.imagePath;
				backgroundImage.fit = "best";
				BackgroundImageScript.Instance.InitWithTask (backgroundImage, pos, null);

				int countChecking = 0;
				while (!BackgroundImageScript.Instance.isBgTextureLoaded && countChecking++ < 200)
				{
					yield return null;
				}
			}
			else 
			{
				if (CyvibexController._NavigationBar != null)
				{
					CircleTimerScript fwdCircletimer = CyvibexController._NavigationBar.ForwardCircletimer;
					if (fwdCircletimer != null)
					{
						fwdCircletimer.SetCircleTimer (0);
					}
				}
			}

			// Get voiceover audio.
			if (_lesson.voiceoverAudioPath != null)
			{
				// Any existing voice-over source is destroyed before the new one takes its place,
				// and a non-null source is routed to the voice mixer group.
				Storage.GetAudioSource(_lesson.voiceoverAudioPath, source =>
					{
						if (CyvibexController.voiceOverAudio.audioSource != null)
						{
							CyvibexController.voiceOverAudio.audioSource.Destroy();
						}

						CyvibexController.voiceOverAudio.audioSource = source;

						if (source != null)
						{
							CyvibexController.voiceOverAudio.audioSource.outputGroup = CyvibexController.soundControl.voiceGroup;
						}
					});
			}
		}

		/// <summary>
		/// The texture from disk is passed on unchanged, null included.
		/// </summary>
		public void GetIconTexture(Lesson l, Action<Texture2D> callback)
		{
			Storage.GetTextureFromDisk (LessonIconController.GetIconPathForLesson (l), tex =>
			{
				callback?.Invoke (tex);
			});
		}

		/// <summary>
		/// Waits up to 200 frames for the thumbnails widget. With no lesson icon it crops a centred
		/// square from the background texture. For example, 1024×1536 is cut from y 256 at 1024²,
		/// then scaled to 256². The strip is unpaused in every case.
		/// </summary>
		private IEnumerator SetThumbnail()
		{
			int countChecking = 0;
			while (CyvibexController._LessonScene.thumbnailsWidget == null && countChecking++ < 200)
			{
				yield return null;
			}

			if (CyvibexController._LessonScene.thumbnailsWidget != null)
			{
				GetIconTexture (_lesson, delegate(Texture2D tex)
				{
					if (tex == null)
					{
						Texture2D bgTextureFull = Cyvibex.TaskScripts.Common.BackgroundImageScript.Instance.BgTexture;
						if (bgTextureFull != null)
						{
							int texSize = bgTextureFull.width;
							Color[] c = new Color[texSize * texSize];

							int y = (bgTextureFull.height - texSize) / 2;
							c = bgTextureFull.GetPixels(0, y, texSize, texSize);

							tex = new Texture2D(texSize, texSize);
							tex.SetPixels(c);
							tex.Apply();

							// The full background texture is destroyed once its pixels are copied
							// into the square.
							Destroy(bgTextureFull);

							TextureScale.Bilinear (tex, texSize / 4, texSize / 4);
						}
					}

					if (tex != null)
					{
						CyvibexController._LessonScene.thumbnailsWidget.SetFirstThumbIcon(tex);
					}

					LessonScoreStars.SetPause (false);
				});
			}
		}
			
		void AddBonusTasksButtons(int[] taskIdxs)
		{
			var cnt = taskIdxs.Length;
			bonusButtons = new GameObject ("Bonus Menu").transform;
			bonusButtons.SetParent (transform);
			Vector3 pos = new Vector3 (0, 0, 0);
			// The side splits the free height across cnt buttons, clamped to 120..220. For
			// example, height 1600, navigation bar 100, padding 20 and 3 buttons give 413, which
			// is clamped to 220.
			float buttonSide = Mathf.Clamp ((CyvibexController.ScreenHeight - CyvibexController.NaviBarHeight - 10 * CyvibexController.padding - cnt * CyvibexController.padding) / cnt, 120, 220);
			Vector2 buttonSize = new Vector2 (buttonSide, buttonSide);

			var btns = new ButtonS[cnt];
			var icons = new string[cnt];
			for (int i = 0; i < cnt; i++)
			{
				var t = _lesson.GetTaskByIndex (taskIdxs [i]);
				icons [i] = (t!=null && !String.IsNullOrEmpty (t.thumbnailPath) ? t.thumbnailPath : string.Empty);
			}

			// All icon textures load in one request. The buttons are built in the callback, each
			// stacked above the previous one with a 1.5×padding gap and carrying its task index as
			// Id.
			Storage.GetTextures(icons, textures => 
			{
				for (int i = 0; i < cnt; i++) 
				{
					if(_lesson.GetTaskByIndex(taskIdxs[i]) != null)
					{
						if (textures != null)
						{
							btns [i] = SunSprite.CreateSpriteFromTexture("Button_"+i, bonusButtons, 
								buttonSize, textures [i], true, false, 
								0, 0, TaskUtils.Anchor.MiddleCenter).gameObject.AddComponent<ButtonS> ();
						}
						else
						{
							btns [i] = SunSprite.CreateSpriteFromCollection("Button_"+i, bonusButtons, 
								buttonSize, "FrameCollection", "primitiv_9s", 
								true, false, 0, 1, TaskUtils.Anchor.MiddleCenter, false).gameObject.AddComponent<ButtonS> ();
						}
						
						btns [i].transform.localPosition = pos;
						btns [i].Id = taskIdxs [i];
						btns [i].SubscribeOnButtonClick (taskIdx => 
						{
							CyvibexController._LessonNavigation.GoToTask (taskIdx);
						});

						pos.y += buttonSize.y + CyvibexController.padding * 1.5f;
					}
				}
				// cnt / 2 is integer division, so 3 buttons shift down by one button step and 1
				// button by none.
				bonusButtons.localPosition = new Vector3 (0, -cnt / 2 * (buttonSize.y + CyvibexController.padding) + CyvibexController.NaviBarHeight + buttonSize.y / 4f, -10);
			});
		}

		/// <summary>
		/// The button is 240×70 for the result screen of the g4k flavor and 70×70 otherwise. When
		/// volunteers are needed it is pushed right to share the row with a half-screen-wide
		/// volunteers button.
		/// </summary>
		private void AddRatingButton(bool isResultScreen = false)
		{
			bool needVolunteers = (int)Localization.NeedVolunteers != 0;

			bool g4k = AppConfig.flavor == AppConfig.Flavor.ElriRa;
			var buttonSize = new Vector2 (g4k && isResultScreen ? 240 : 70, 70);
			if (LessonScoreStars == null && rateButton != null)
				return;
			var ls = LessonScoreStars;

			float pH = ls.Size.y;

			float needVolunteersBtnWidth = CyvibexController.ScreenWidth / 2;
			float totalBtnsWidth = buttonSize.x + needVolunteersBtnWidth + 3 * CyvibexController.padding;
			// For width 1000, padding 20 and a 70-wide button, total 630 puts the rate button at x
			// 280 and the volunteers button later at x -65, leaving a 60 gap between them.
			float posX = needVolunteers ? (totalBtnsWidth - buttonSize.x) / 2f : 0;
			float posY = ls.transform.localPosition.y;

			rateButton = ButtonS_UI.CreateButtonS (transform, 
				new Vector3 (posX, posY, -10), CyvibexController.ButtonTypes.Heart,
				buttonSize, g4k ? CyvibexController.ButtonColors.Red : CyvibexController.ButtonColors.Blue, g4k ? Localization.Translate ("RateLessonBtn") : "", 12, false, "");

			rateButton.ButtonCaptionTextColor = g4k ? CyvibexController.CyvibexColors.BlueLight : CyvibexController.CyvibexColors.Orange;
			rateButton.BorderColor = ColorUtils.cyvibexColors [g4k ? CyvibexController.CyvibexColors.BlueLight : CyvibexController.CyvibexColors.Orange];
			rateButton.IconSprite.Color = ColorUtils.cyvibexColors [g4k || needVolunteers ? CyvibexController.CyvibexColors.BlueLight : CyvibexController.CyvibexColors.Orange];
			rateButton.IconSprite.transform.eulerAngles = new Vector3(0, 0, 6);
			rateButton.ButtonColor = ColorUtils.cyvibexColors [g4k ? CyvibexController.CyvibexColors.Transparent : CyvibexController.CyvibexColors.DefaultBackground];
			// The heart shakes and pulses endlessly only when the feature flag is on and rating
			// has not been asked yet for this result.
			if (Features.HasFlag("shakeRateButton") && LessonResult.currentLessonResult != null && LessonResult.currentLessonResult.ratingAskedCount == 0)
			{
				rateButton.IconSprite.transform.DOShakeRotation(1.8f, 30f, 5, 60f, true).SetLoops(-1, LoopType.Yoyo);
				rateButton.IconSprite.transform.DOScale(0.8f, PERCENT_WIDTH_TO_MOVE_IN).SetLoops(-1, LoopType.Yoyo);
			}

			// The button starts disabled at near-zero scale. The strip slides up by 0.9 of its
			// height, then the button bounces in and only then is enabled and subscribed, so it
			// cannot be clicked before it is visible.
			rateButton.Enabled = false;
			rateButton.transform.localScale = CyvibexController.nearZeroVector;
			ls.transform.DOLocalMoveY (posY + 0.9f * pH, PERCENT_WIDTH_TO_MOVE_IN).SetEase (Ease.OutSine).OnComplete (() => 
			{
				rateButton.transform.DOScale (Vector3.one, 0.4f).SetEase (Ease.OutBounce).OnComplete (() => 
				{
					rateButton.Enabled = true;
					rateButton.SubscribeOnButtonClick ((Action<int>)OnRateButton);

					// The volunteers button appears only after the rate button and uses the same
					// bounce, disabled until the bounce finishes.
					if (needVolunteers)
					{
						buttonSize.x = needVolunteersBtnWidth;
						posX = (-totalBtnsWidth + needVolunteersBtnWidth) / 2f;
						string caption = Localization.Translate ("need_volunteers" + (Localization.NeedVolunteers == Language.NeedVolunteers.Translation ? "_text" : Localization.NeedVolunteers == 
							Language.NeedVolunteers.Voiceover ? "_voice" : "_voice"));
						ButtonS_UI needVolunteersBtn = ButtonS_UI.CreateButtonS (transform, 
							new Vector3 (posX, posY, -10), CyvibexController.ButtonTypes.Voiceover, buttonSize, 
							CyvibexController.ButtonColors.Red, caption, 12, false, "");

						if (!g4k)
						{
							needVolunteersBtn.BorderColor = ColorUtils.cyvibexColors [CyvibexController.CyvibexColors.Brown];
							needVolunteersBtn.IconSprite.Color = ColorUtils.cyvibexColors [CyvibexController.CyvibexColors.White];
						}

						needVolunteersBtn.Enabled = false;
						needVolunteersBtn.transform.localScale = CyvibexController.nearZeroVector;
						needVolunteersBtn.transform.DOScale (Vector3.one, 0.4f).SetEase (Ease.OutBounce).OnComplete (() => 
						{
							needVolunteersBtn.Enabled = true;
							needVolunteersBtn.SubscribeOnButtonClick (n => 
							{
								string vStr = string.Empty;
								// The description is split on spaces and non-breaking spaces.
								// Words containing "@" are wrapped in a yellow colour tag, and
								// every word gets a trailing space.
								string[] w = Localization.Translate ("volunteers_" + (Localization.NeedVolunteers == Language.NeedVolunteers.Translation ? "text_" :
									"voice_") + "description").Split (new char[] { ' ', TextUtils.noBreakSpace });
								foreach (string str in w) 
								{
									if (str.IndexOf ("@") >= 0) 
									{
										vStr += "<color=" + "#" + ColorUtils.ColorToHex (ColorUtils.cyvibexColors [CyvibexController.CyvibexColors.Yellow]) + ">" + str + "</color> ";
									}
									else
									{
										vStr += str + " ";
									}
								}

								Utils.DialogM.Show ("info", caption, vStr, new string[]{ Localization.Translate ("Im_volunteer_subject"), 
									Localization.Translate ("Cancel") }, true, true);
								Utils.DialogM.SubscribeToButtonClick (OnVolunteerDialogBtn);
							});
						});
					}
				});
			});
		}

		/// <summary>
		/// Button 0 volunteers: users under 18, or anyone when the captcha feature flag is set,
		/// must pass a captcha before the email opens. Any button unsubscribes the handler.
		/// </summary>
		void OnVolunteerDialogBtn (int n)
		{
			if (n == 0)
			{
				if (Common.Settings.UserAge < 18 || Features.HasFlag ("showVolunteersCaptchaAnyway"))
				{
					string captchaTitle = Localization.Translate ("captcha_share_title");
					string captchaNote = Localization.Translate ("captcha_share_note");
					Utils.Captcha.CreateCaptcha ("Captcha", transform, new Vector3 (0, 0, CyvibexController.dialogPosZ),
						new Vector3 (0, -1.1f * CyvibexController.ScreenHeight, CyvibexController.dialogPosZ), captchaTitle, captchaNote, "OK", "123456789.0<")
						.SubscribeToOkButtonClick (passed =>
						{
							if (passed)
								CreateVolunteerEmail ();
						});
				}
				else
				{
					CreateVolunteerEmail ();
				}
			}
			Utils.DialogM.UnSubscribeToButtonClick ();
		}

		/// <summary>
		/// The address comes from the "volunteersEmail" feature. Spaces in the subject and body
		/// become non-breaking, and the backend token with the language is appended when present.
		/// </summary>
		void CreateVolunteerEmail()
		{
			string mailTo = Features.GetString("volunteersEmail", "app@org.example");

			string subjStr = Localization.Translate ("Im_volunteer_subject").Replace(TextUtils.spaceChar, TextUtils.noBreakSpace);
			string bodyStr = "";
			string lessonTag = "";
			if (!string.IsNullOrEmpty (lessonTag)) 
			{
				bodyStr += "<< " + lessonTag + " >>\n\n";
			}
			bodyStr += Localization.Translate ("Im_volunteer_text").Replace(TextUtils.spaceChar, TextUtils.noBreakSpace) + "\n\n";
			if (!string.IsNullOrEmpty (Common.Settings.BackendEmailToken)) 
			{
				bodyStr += "\n\nCyviBex\n" + Common.Settings.BackendEmailToken + "_" + Common.Settings.Language + "\n---------\n";
			}

			PlatformAPIs.ShareFile (bodyStr, subjStr, "", mailTo, PlatformAPIs.ShareFileType.Text);
		}

		private void OnRateButton(int num)
		{
			// The detailed mode reads the category list from a feature, split on commas, bars and
			// spaces with empty entries dropped. Otherwise there is the single "Overall" category.
			ratings = AppConfig.detailedLessonRating ? 
				Features.GetString("lessonRatings", "Graphics,Voiceover,Interesting").Split (new string[] {",", "|", " "}, StringSplitOptions.RemoveEmptyEntries) :
				new string[] {"Overall"};
				
			var strs = new string[ratings.Length];
			r = new Rating[ratings.Length];
			for (int i = 0; i < r.Length; i++)
			{
				r [i] = Rating.Create (transform, new Vector2 (270, 49), AppConfig.flavor == AppConfig.Flavor.ElriRa ? ColorUtils.HexToColor ("#8d192e") : ColorUtils.cyvibexColors [CyvibexController.CyvibexColors.Brown], 5);
				ratings [i] = ratings [i].Trim ();
				strs [i] = Localization.Translate (ratings [i]);
				// Each widget starts from the rating already stored for its category.
				r [i].RatingValue = LessonResult.GetRating (LessonResult.GetRatingType (ratings [i])).value;
			}

			// When the dialog cannot be created, the widgets are destroyed, so none stay on
			// screen.
			if (Utils.DialogM.CreateRating (transform, r, strs, Localization.Translate("RateLesson"),
				Features.HasFlag("lessonRatingWithoutFeedbackBtn"), CyvibexController.inputDialogPosZ + CyvibexController.padding * 2)) 
			{
				Utils.DialogM.SubscribeToButtonClick (OnRateDialogBtn);
			}
			else
			{
				foreach (Rating rt in r)
				{
					Destroy (rt.gameObject);
				}
			}

			// Counted whether or not the dialog opened. The count feeds askRaring and the shake
			// check next time.
			LessonResult.currentLessonResult.ratingAskedCount++;
		}

		void OnRateDialogBtn (int num)
		{
			// Button 2 saves the ratings, button 1 opens feedback, and every button except 1
			// closes the dialog.
			if (num == 2 && r != null) 
			{
				float avg = 0;

				int lowRaitingValue = Features.GetInt ("lowRatingValue", 80);
				// The "lowRatingValue" percentage becomes a fraction, so the default 80 gives 0.8.
				// Any rating below it, including an unset 0, counts as low.
				float lowRaitingBorder = (float)lowRaitingValue / 100;
				bool isRaitingLow = false;

				int ratingsCount = 0;

				for (int i = 0; i < r.Length; i++) 
				{
					float value = r [i].RatingValue;

					if (value < lowRaitingBorder) 
					{
						isRaitingLow = true;
					}

					if (value > 0) 
					{
						ratingsCount++;
					}

					avg += value;

					LessonResult.SetRating (LessonResult.GetRatingType (ratings [i]), value);
				}

				if (ratingsCount > 0) 
				{
					// The average counts only nonzero ratings. For example, 0.8, 0 and 0.6 give
					// 1.4 / 2 = 0.7.
					avg /= (float)ratingsCount;
				}

				LessonResult.SetRating (LessonResult.Ratings.Overall, avg);
				LessonResult.SaveTaskResultToLocal ();

				if (avg > 0) 
				{
					LessonResult lessonResult = LessonResult.currentLessonResult;
					var score = 0;
					var additionalScore = 0;
					float progress = 0f;
					isDone = LessonResult.IsDoneOrEmpty(_lesson.number);
					if (lessonResult != null)
					{
						score = lessonResult.score;
						additionalScore = lessonResult.additionalScore;
						progress = lessonResult.progress;
					}

					Dictionary<string, object> dic = new Dictionary<string, object> ();
					dic.Add ("lessonID", _lesson.number.ToString ());
					dic.Add ("language", _lesson.language);
					dic.Add ("totalTimeOnLesson", _lesson.timeOnLesson.ToString ("f1"));
					dic.Add ("progress", progress.ToString ("f0"));
					dic.Add ("lessonScore", score);
					dic.Add ("additionalScore", additionalScore);
					if (!string.IsNullOrEmpty (_lesson.GetBTIdString))
						dic.Add ("btLessonID", _lesson.GetBTIdString);

					// Hand-built JSON of the nonzero ratings, such as
					// {"lessonRating_Graphics":0.8}. Commas in numbers become dots for
					// decimal-comma locales, and a trailing comma is removed before the closing
					// brace.
					string rat = "{";
					for (int i = 0; i < r.Length; i++) 
					{
						if (r [i].RatingValue > 0) 
						{
							dic.Add ("lessonRating_" + ratings [i], r [i].RatingValue);
							rat += "\"lessonRating_" + ratings [i] + "\":" + r [i].RatingValue.ToString ().Replace (",", ".") + ",";
						}
					}

					if (!AppConfig.detailedLessonRating && !dic.ContainsKey ("lessonRating_Overall")) 
					{
						dic.Add ("lessonRating_Overall", avg);
						rat += "\"lessonRating_Overall\":" + avg.ToString ().Replace (",", ".");
					}

					int idx = rat.LastIndexOf(",");
					if (idx == rat.Length - 1)
						rat = rat.Remove (idx, 1);

					rat += "}";

					if (Common.Settings.HasFlag ("cant_read"))
						dic.Add ("cantReadMode", true);
						
					Feedback.Instance.SendFeedback (LessonResult.Feedback, _lesson.number, -1, rat, false);
					Main.SendEvent ("lessonRatings", dic);

					// A low rating opens the feedback dialog unless it was already opened through
					// its own button.
					if (isRaitingLow && !feedbackBtnWasPressed) 
					{
						ShowFeedbackDialog ();
					}
				}
			}
			else if (num == 1) 
			{
				feedbackBtnWasPressed = true;
				ShowFeedbackDialog ();
			}

			if (num != 1)
				DialogM.DestroyObj ();
		}

		/// <summary>
		/// Scans from the last task to the first, so the bottom button, placed at y 0, belongs to
		/// the last bonus task.
		/// </summary>
		void ShowBonusTaskScreen()
		{
			bonusTasksIds = new List<int> ();
			var l = _lesson;
			for (int i = l.TaskCount - 1; i >= 0; i--) 
			{
				var t = l.GetTaskByIndex (i);
				if (t != null && t.isBouns)
					bonusTasksIds.Add (l.GetIndexByTaskNum (t.taskId));
			}

			AddBonusTasksButtons (bonusTasksIds.ToArray ());
		}

		/// <summary>
		/// Opens only when no CustomDialog instance exists. The report starts from the stored
		/// feedback, and OK saves the edited text to the local result.
		/// </summary>
		private void ShowFeedbackDialog()
		{
			if (!CustomDialog.isInstance) 
			{
				ReportDialog.Instance.CreateObj (null, new Vector2 ( CyvibexController.ScreenWidth * 0.9f, CyvibexController.ScreenHeight * 0.7f),
					new Vector3(0, 0, CyvibexController.inputDialogPosZ), Localization.Translate("LessonFeedback"), Localization.Translate("Send"), Localization.Translate("Cancel"),
					"Lesson #" + _lesson.number.ToString() + " feedback:");
				ReportDialog.Instance.Text = LessonResult.Feedback;
				ReportDialog.Instance.SubscribeToOkButtonClick(()=>
					{
						LessonResult.Feedback = ReportDialog.Instance.Text;
						LessonResult.SaveTaskResultToLocal ();
						ReportDialog.Instance.HideAndDestroy(PERCENT_WIDTH_TO_MOVE_IN);
					});
			}
		}

		/// <summary>
		/// Starts the Bible panel when needed, runs the base task, then sets the navigation bar for
		/// the mode. Result mode gets either the submit dialog or the star effects, never both.
		/// </summary>
		public override void RunTask (bool isNavigationEnable = true)
		{
			if (IsShowBiblePanelImmediately)
			{
				StartCoroutine (ShowBiblePanelIe (0.5f));
				isBiblePanelWasShownOnStart = true;
			}

			base.RunTask (isNavigationEnable);
		
			if (CyvibexController._NavigationBar == null)
				return;
			
			if (_isResultScreen)
			{
				CyvibexController._NavigationBar.SetResultMode();

				if (_lesson != null && _lesson.TaskCount > 0)
				{
					int lastTaskInx = _lesson.TaskCount - 1;
					Task lastTask = _lesson.GetTaskByIndex (lastTaskInx);
					TaskResult result = lastTask != null ? LessonResult.GetTaskResult (lastTask) : null;

					// Back is disabled when the last task has no result or its status is no better
					// than FullyViewed.
					if (result == null || result.status <= TaskResult.Status.FullyViewed)
						CyvibexController._NavigationBar.DisableBackButton ();
				}

				// A VELVATIX user on a submittable lesson gets the submit dialog only as an
				// unverified non-teacher. That user gets no effects either way, while all other
				// users get StartEffects.
				if (User.IsUserVELVATIX && _lesson.AllowSubmit)
				{
					if (!User.IsTeacher && !_lesson.isVerified)
					{
						ShowSubmitDialog (_lesson.isSubmitted);
					}
				}
				else
				{
					StartEffects ();
				}
			}
			else
			{
				// An info screen whose strip has no stars uses the no-tasks navigation mode.
				if (LessonScoreStars != null && LessonScoreStars.scoreStarsCount == 0)
					CyvibexController._NavigationBar.SetMode(CyvibexController.NaviMode.LInfo_NoTasks);
				else
					CyvibexController._NavigationBar.SetLessonInfoMode();

				if (User.IsUserVELVATIX && User.isNeedShowSubmitDialog(_lesson.AllowSubmit, _lesson.isSubmitted, _lesson.isVerified))
					ShowSubmitDialog (_lesson.isSubmitted);
			}

			CyvibexController._NavigationBar.SetPause (false);
		}

		protected override void RunAnimOnStart ()
		{
			base.RunAnimOnStart ();
			if (LessonScoreStars != null)
				LessonScoreStars.SetPause (false);
		}


		/// <summary>
		/// Returns the top edge of the strip. With height 1000, navigation bar 100 and padding 20,
		/// the strip is 110 high, centred at -335, with its top at -280.
		/// </summary>
		public float ShowLessonScoreStars ()
		{
			if (CyvibexController._LessonScene == null)
				return 0f;

			float yPos;
			Vector3 myPos;
			Vector2 myRctSize;

			bool isResultWoStars = _isResultScreen && AppConfig.lessonResultScreenClean;

			myRctSize = new Vector2(CyvibexController.ScreenWidth * 0.98f, CyvibexController.ScreenHeight * 0.11f);

			// Calculate ypos of LessonScorePanel.
			yPos = -CyvibexController.ScreenHeight / 2f + CyvibexController.GetNaviBarHeight() +
				CyvibexController.padding * 0.5f + myRctSize.y / 2f;

			if (AppConfig.flavor == AppConfig.Flavor.ElriRa)
				yPos += CyvibexController.padding * 4;

			// A clean result screen puts the strip at z 500, behind the other content.
			myPos = new Vector3 (0f, yPos, isResultWoStars ? 500 : -6);

			if (prefTitleSpr == null && AppConfig.flavor != AppConfig.Flavor.ElriRa)
			{
				prefTitleSpr = new GameObject ("GradientShading");
				prefTitleSpr.transform.SetParent (transform);

				var points = new List<Vector3> ();
				// The gradient runs from 0.25 of the height below the centre down to 3 paddings
				// above the bottom, from transparent to nearly opaque black, across the full
				// width.
				points.Add (new Vector3 (0f, -0.25f * CyvibexController.ScreenHeight, -1f));
				points.Add (new Vector3 (0f, -0.5f * CyvibexController.ScreenHeight + 3f * CyvibexController.padding, -1f));

				var colors = new List<Color> ();
				colors.Add (ColorUtils.HexToColor ("00000000"));
				colors.Add (ColorUtils.HexToColor ("000000ED"));

				var spr = Utils.DrawingUtils.DrawLine (prefTitleSpr, points, colors, CyvibexController.ScreenWidth, -1f);
				spr.numCapVertices = 0;
			}

			// Create LessonScoreStars.
			if (TransitionScreen.Instance.lessonScoreStars == null)
				TransitionScreen.Instance.lessonScoreStars = LessonScoreStars.CreateInstance (transform, false, false,
					false, myRctSize, myPos);
			else
			{
				// When a strip is reused and the rating button will show, it is placed 0.9 of its
				// height higher, the same offset AddRatingButton slides it by.
				if (!isResultWoStars)
				{
					if (LessonResult.GetProgress (_lesson.number) > askRatingPercentage && !CyvibexController.disableRateLesson)
					{
						myPos.y += 0.9f * myRctSize.y;
					}
				}

				TransitionScreen.Instance.lessonScoreStars.RefreshStars (transform, myPos, false);
			}
				
			TransitionScreen.Instance.lessonScoreStars.CheckChatNewMessages ();

			if (isResultWoStars)
			{
				TransitionScreen.Instance.lessonScoreStars.enabled = false;
			}

			return myPos.y + myRctSize.y / 2f;
		}
			
		/// <summary>
		/// Dev panel or single-lesson auto test stops the hand helper. Otherwise it points at the
		/// forward button.
		/// </summary>
		protected override bool AnimHelper()
		{
			if (DevPanel.IsShown || Common.Settings.AutoTest && Common.Settings.AutoTestOnlyOneLesson)
			{
				HandHelper.AnimHelperStop ();
				return false;
			}

			CyvibexController._LessonNavigation.AnimHelperToFwd (0, false);
			return true;
		}

		private IEnumerator StarAnimHelper()
		{
			// With no next lesson, or a disabled forward button and no download in progress, the
			// helper points home.
			var nextLesson = Lesson.GetNextAvailableLesson (_lesson.Index, false);
			if (nextLesson == null || (!CyvibexController._NavigationBar.IsFwdButtonEnabled () && !nextLesson.IsDownloadingNow))
			{
				CyvibexController._LessonNavigation.AnimHelperToHome (1f);
				yield break;
			}
			yield return new WaitForSeconds (0.1f);

			int countChecking = 0;
			// Polls every 0.5 s and gives up, pointing home, after about 250 checks, roughly two
			// minutes.
			while (!nextLesson.WasDownloaded)
			{
				yield return new WaitForSeconds (0.5f);
				if (countChecking++ > 250)
				{
					CyvibexController._LessonNavigation.AnimHelperToHome (1f);
					yield break;
				}
			}

			if (CyvibexController._NavigationBar != null)
				CyvibexController._NavigationBar.EnableFwdButton (true);
			yield return new WaitForSeconds (0.1f);

			// Forward ping-pong is used for part lessons outside auto tests, or in auto tests that
			// cover more than one lesson.
			if (_lesson.isPart && !Common.Settings.AutoTest || Common.Settings.AutoTest && !Common.Settings.AutoTestOnlyOneLesson)
			{
				if (CyvibexController._NavigationBar != null)
					CyvibexController._NavigationBar.SetFwdButtonPingPong ();
				if (!HandHelper.isInAutoTest || LessonResult.IsDoneOrEmpty (_lesson.number) || CyvibexController._LessonScene.notDoneTasksAutoTestList.Count > 0)
					CyvibexController._LessonNavigation.AnimHelperToFwd (0, false);
			}
		}
	}
}
