/*
 * A single bottom navigation bar, built on a draggable panel, holds five buttons in fixed slots 0
 * to 4. The type, enabled state, visibility and position of each slot are rebuilt for each
 * navigation mode. The Instance getter creates the bar on demand and calls InitObjs, which builds
 * the panel sprite, works out the shown and hidden positions, creates the buttons once and lays
 * them out. Each assignment to the private ButtonsMode property resets the slots to defaults and
 * applies per-mode changes based on the current task script and lesson, then shows or hides the
 * Done panel. All clicks go through OnClickAnyBtns, which notifies an optional subscriber and then
 * acts on the clicked slot's current button type.
 */
using System.Linq;
namespace Cyvibex.Handlers {
	using UnityEngine;
	using UnityEngine.Events;
	using UnityEngine.EventSystems;

	using System;
	using System.Collections;
	using System.Collections.Generic;

	using DG.Tweening;
	
	using Cyvibex.Common;
	
	using Cyvibex.Models.Tasks;

	using Cyvibex.TaskScripts;
	using Cyvibex.TaskScripts.Common;

	using Cyvibex.Utils;
	
	using static CyvibexController;
		
	//#################################################################################################################
	//#################################################################################################################
	//
	//................................	Navigation bar   ...........................
	//#################################################################################################################
	//#################################################################################################################

	public class NaviBar : DraggablePanel {


		/// <summary>
		/// Z depth for the background media player while the bar is shown; it depends on the flavor
		/// and is reapplied by InitObjs and ShowPanel, while HidePanel pushes the player to z 100.
		/// </summary>
		static float mediaPlayerZPos = AppConfig.flavor == AppConfig.Flavor.ElriRa ? 
				borderFramePosZ + 90 : naviBarPosZ + 12;

		/// <summary>
		/// The single live bar; Awake destroys any later copy, and DestroyInstance clears this so
		/// the next Instance access builds a fresh bar.
		/// </summary>
		static NaviBar		instance				= null;

		public ButtonS		buttonSpeaker;
	
		/// <summary>
		/// Slots keep a fixed index: 0 is back and 4 is forward, while 1 to 3 change type by flavor
		/// and mode; the array and buttons are created only once, in InitObjs.
		/// </summary>
		ButtonS_UI[]		buttonScripts;
		/// <summary>
		/// Refilled by FillButtonsPosArrayByDefValues on each mode change; some modes then
		/// overwrite entries.
		/// </summary>
		Vector3[]			lPos;						// Local buttons position
		/// <summary>
		/// Horizontal distance between adjacent slots, set in FillButtonsPosArrayByDefValues; it is
		/// also the width budget used when slot 4 widens over slot 3.
		/// </summary>
		float				btnStep;
		Vector2				buttonSize;
		/// <summary>
		/// Equals the gap between the button and the bar edge, (Size.y - button height) / 2; the
		/// same value is used as the horizontal inset of the outer slots.
		/// </summary>
		float				paddingB;					// padding for button positioning

		Lesson				_lesson					= null;

		/// <summary>
		/// World position of slot 4 with the bar at its shown height; ExtraAnimDoneQ flies the
		/// forward button back to it.
		/// </summary>
		Vector3				fwdButtonDefPos			= Vector3.zero;
		/// <summary>
		/// Captured at the same time as fwdButtonDefPos, from slot 1's world position.
		/// </summary>
		Vector3				homeButtonDefPosInFirstAndResult	= Vector3.zero;
		/// <summary>
		/// Taken from slot 3 for the ElriRa flavor and slot 1 otherwise, matching HintButtonScrt.
		/// </summary>
		Vector3				hintButtonDefPos		= Vector3.zero;

		/// <summary>
		/// Only created for flavors other than ElriRa, so every use is null-checked; isFirst true
		/// means the Up arrow is in its starting orientation.
		/// </summary>
		RotateHandler		buttonUpRotateHandler	= null;
		/// <summary>
		/// Circular timer on the forward button; SetCircleTimer(-1, false) is the call used
		/// throughout to stop it.
		/// </summary>
		CircleTimerScript 	b4timer					= null;

		public CircleTimerScript ForwardCircletimer => b4timer;

		/// <summary>
		/// Kept in step by the ShowPanel and HidePanel overrides, so SetVisible(null) can toggle.
		/// </summary>
		bool				isVisible = false;

		/// <summary>
		/// Recomputed each time Task mode is entered.
		/// </summary>
		public bool			isHintButtonEnable = true;

		/// <summary>
		/// Refreshed at every mode change; click handlers and SetPauseMode use this cached value,
		/// not a fresh lookup.
		/// </summary>
		TaskScript			taskScript				= null;
		/// <summary>
		/// Derived from the forward button's default position in InitObjs: shifted left by
		/// paddingB, half a button and half the padding, and down by half the padding.
		/// </summary>
		Vector3				distButtonAudioPos;

		SunSprite			panelSpr				= null;
		/// <summary>
		/// The type given to the hint slot whenever the slots are reset in ButtonsMode.
		/// </summary>
		private	ButtonTypes DefaultHintBtn          = ButtonTypes.Question;

		/// <summary>
		/// Width and move tweens of the widened forward button, kept so a new change can complete
		/// or kill them before starting another.
		/// </summary>
		Tweener bigBluWidthTw = null;
		Tweener bigBluMoveTw = null;

		bool				shouldForwardButtonDoPingPong;


		/// <summary>
		/// If an instance already exists, the new component's GameObject is destroyed; otherwise
		/// this becomes the instance. Awake runs inside AddComponent, so the Instance getter finds
		/// instance set even before its own assignment.
		/// </summary>
		private void Awake() {
			if (instance) {
				Destroy(this.gameObject);
			} else {
				instance = this;
			}
		}

		/// <summary>
		/// Destroys the whole bar hierarchy through TaskUtils and clears the reference; calling it
		/// with no live bar does nothing.
		/// </summary>
		public static void DestroyInstance() {
			if (instance != null) {
				TaskUtils.DestroyTrf(instance.gameObject.transform);
				instance = null;
			}
		}


		public static bool IsInstance => instance != null;
		/// <summary>
		/// Lazily creates a new GameObject with this component and initializes it; InitObjs runs
		/// only on that creation path, not on later reads.
		/// </summary>
		public static NaviBar Instance {
			get {
				if (instance == null) {
					GameObject child		= new GameObject("NaviBar");

					instance				= child.AddComponent<NaviBar>();

					instance.InitObjs();
				}

				return instance;
			}
		}
		
		public void CreateObj(Lesson lesson, Transform parent, Vector3 lpos) {}

		//************************ Инициализация кнопок внизу ************************
		public void InitObjs() {
			// Buttons are square at 80% of the bar height; for example, a height of 100 gives 80
			// by 80 buttons.
			const float sizeDiv = 0.8f;

			// Read before the positions are recomputed, so the last step can put the bar back in
			// the same shown or hidden state.
			bool prevShown = IsPanelShown;
			float height = CyvibexController.GetNaviBarHeight();
			// The bar is extended by the bottom unsafe area so its background reaches the screen
			// edge.
			_size = new Vector2(ScreenWidth, height + CyvibexController.unsafeAreaBotHeight);
			fwdButtonDefPos = Vector3.zero;
			
			Color barColor;
			if (AppConfig.naviBarTransparent)
				barColor = Color.clear;
			else
				barColor = Color.white;

			// Инициализация спрайта панели
			if (panelSpr == null)
				panelSpr = CreateBaseObj(Size, barColor, CyvibexController.oObjects.transform,
					"", "ButtonIconsAtlas", "64naviBar", true, true, TaskUtils.Anchor.UpperCenter);

			float zPos = CyvibexController.naviBarPosZ;
			// The sprite is anchored at its upper center, so these y values place its top edge.
			// For example, with ScreenHeight 1000 and height 100, the shown y is -400, which is
			// 100 above the bottom; the hidden y also drops the bar by its full size and the
			// padding.
			hiddenPos = new Vector3(0, -CyvibexController.ScreenHeight / 2 - this.Size.y - height - padding, zPos);
			shownPos = new Vector3(0, -CyvibexController.ScreenHeight / 2 + height - padding * 0, zPos);
			// Dragging and the show and hide animations move only vertically between these two
			// points, over 0.5 s with OutQuart easing.
			SetDragProperties(shownPos, hiddenPos, CyvibexController.DirectionMode.Vertical);
			SetAnimProp(0.5f, Ease.OutQuart);

			SubscribeOnChangeStatePanelEvent(OnNaviBarState);

			// Инициализация кнопок
			if (buttonScripts == null)
				buttonScripts = new ButtonS_UI[5];

			buttonSize = new Vector2(height * sizeDiv, height * sizeDiv);
			if (buttonScripts[0] == null) {
				buttonScripts[0] = ButtonS_UI.CreateButtonS(panelSpr.transform, new Vector3(00, 0, -1), ButtonTypes.Backward, buttonSize);
				buttonScripts[0].Id = 0;
				buttonScripts[0].SubscribeOnButtonClick(OnClickAnyBtns);
			
				buttonScripts[1] = ButtonS_UI.CreateButtonS(panelSpr.transform, new Vector3(00, 0, -1), ButtonTypes.Home,     buttonSize);
				buttonScripts[1].Id = 1;
				buttonScripts[1].SubscribeOnButtonClick(OnClickAnyBtns);
			
				// Slot 2 starts as Replay for ElriRa and as Up otherwise; only the Up button gets
				// a rotate handler turning it 180 degrees.
				buttonScripts[2] = ButtonS_UI.CreateButtonS(panelSpr.transform, new Vector3(00, 0, -1), 
					AppConfig.flavor == AppConfig.Flavor.ElriRa ? ButtonTypes.Replay : ButtonTypes.Up, buttonSize);
				buttonScripts[2].Id = 2;
				buttonScripts[2].SubscribeOnButtonClick(OnClickAnyBtns);
				
				if (AppConfig.flavor != AppConfig.Flavor.ElriRa)
					// Button Up animation to down
					buttonUpRotateHandler = buttonScripts[2].SetRotateble(new Vector3(0, 0, 0), 
						new Vector3(0, 0, 180), Ease.InOutSine);

				buttonScripts[3] = ButtonS_UI.CreateButtonS(panelSpr.transform, new Vector3(00, 0, -1), 
					ButtonTypes.Music, buttonSize);
				buttonScripts[3].Id = 3;
				buttonScripts[3].SubscribeOnButtonClick(OnClickAnyBtns);

				buttonScripts[4] = ButtonS_UI.CreateButtonS(panelSpr.transform, new Vector3(00, 0, -1), 
					ButtonTypes.Forward, buttonSize, ButtonColors.Red, "", 0, false, "1");
				buttonScripts[4].Id = 4;
				buttonScripts[4].SubscribeOnButtonClick(OnClickAnyBtns);

				// The timer is attached and then stopped at once, so the forward button starts
				// with no countdown.
				b4timer = buttonScripts[4].AttachTimer(1, 16, CyvibexColors.Red, 35);
				b4timer.SetCircleTimer(-1, false);
				buttonScripts[4].EnabledInDeveloperMode = true;
			}

			// fwdButtonDefPos was zeroed above, so this block runs on every call. The bar is first
			// moved to its shown height so the captured world positions match the shown layout.
			if (fwdButtonDefPos == Vector3.zero) {
				transform.localPosition = new Vector3(0, shownPos.y, zPos);
				FillButtonsPosArrayByDefValues(); // Button positions
				for (int i = 0; i < buttonScripts.Length; i++)
					buttonScripts[i].transform.localPosition = lPos[i];

				fwdButtonDefPos = buttonScripts[4].transform.position;
				homeButtonDefPosInFirstAndResult = buttonScripts[1].transform.position;
				hintButtonDefPos = buttonScripts[AppConfig.flavor == AppConfig.Flavor.ElriRa ? 3 : 1].transform.position;
				distButtonAudioPos = fwdButtonDefPos;
				// For example, with paddingB 20, a button width of 80 and padding 10, the point
				// sits 65 units left of the forward button and 5 below it.
				distButtonAudioPos.x -= paddingB + buttonSize.x / 2 + padding * 0.5f;
				distButtonAudioPos.y -= padding / 2;
			}

			// A widened forward button stays centered halfway between slots 3 and 4, matching the
			// target used by SetButtonForwardBigBlu.
			if (buttonScripts[4].ButtonType == ButtonTypes.ForwardBigBlu) {
				Vector3 lPos = buttonScripts[4].transform.localPosition;
				lPos.x = buttonScripts[3].transform.localPosition.x + btnStep / 2;
				buttonScripts[4].transform.localPosition = lPos;
			}

			transform.localPosition = new Vector3(0, prevShown ? shownPos.y : hiddenPos.y, zPos);
			
			// The media player is switched to its full view and parked below the screen bottom by
			// its own height plus padding, where the Music button logic treats it as hidden.
			if (CyvibexController.backgrdMusicController.mediaPlayer != null) {
				CyvibexController.backgrdMusicController.mediaPlayer.SetMode(global::Handlers.MediaPlayer.ViewMode.Full);
				CyvibexController.backgrdMusicController.mediaPlayer.transform.localPosition = new 
					Vector3(0, -ScreenHeight / 2 - CyvibexController.backgrdMusicController.mediaPlayer.Size.y - padding, mediaPlayerZPos);
			}
		}
		/// <summary>
		/// Turns slot 4 into the red Rewind button. A widened button is animated back to normal
		/// size, while any other type snaps to slot 3's width and its default slot; the color fade
		/// and type change are skipped when it is already Rewind.
		/// </summary>
		private void SetButtonForwardRewind() {
			switch (buttonScripts[4].ButtonType) {
				case ButtonTypes.ForwardBigBlu:
					AnimateFromBigBluToDefaultSize();
					break;
				default:
					buttonScripts[4].ButtonWidth = buttonScripts[3].ButtonWidth;
					buttonScripts[4].transform.localPosition = lPos[4];
					break;
			}

			if (buttonScripts[4].ButtonType != ButtonTypes.Rewind) {
				buttonScripts[4].FadeButtonColor(ButtonColors.Red, 0.3f);
				buttonScripts[4].ButtonType = ButtonTypes.Rewind;
			}
		}

		/// <summary>
		/// Turns slot 4 back into Forward. The type change waits for the 0.3 s fade to finish and
		/// is skipped entirely while the forward timer runs; the null check covers the button being
		/// destroyed during the fade.
		/// </summary>
		private void SetButtonForwardDefault() {
			if (buttonScripts[4].ButtonType == ButtonTypes.ForwardBigBlu)
				AnimateFromBigBluToDefaultSize();

			HighlightButton(4, false);

			if (!buttonScripts[4].IsTimerRun)
				buttonScripts[4].FadeButtonColor(ButtonColors.Red, 0.3f, delegate() {
					if (buttonScripts[4] != null)
						buttonScripts[4].ButtonType = ButtonTypes.Forward;
				});
		}

		/// <summary>
		/// Stops the timer and, unless slot 4 is already a CheckMark, animates its width and slot
		/// 3's scale back to normal before turning it into a yellow CheckMark.
		/// </summary>
		private void SetButtonCheckMarkBlue() {
			b4timer.SetCircleTimer(-1, false);
			if (buttonScripts[4].ButtonType != ButtonTypes.CheckMark)
				AnimateFromBigBluToDefaultSize();
			buttonScripts[4].FadeButtonColor(ButtonColors.Yellow, 0.3f);
			buttonScripts[4].ButtonType = ButtonTypes.CheckMark;
		}


		/// <summary>
		/// Widens slot 4 over slot 3. For example, with btnStep 200, slot 3 width 80 and slot 3 at
		/// x 200, the width becomes 280, centered at 300, spanning 160 to 440: from slot 3's left
		/// edge to slot 4's right edge. z -3 draws it in front, and slot 3 is shrunk to near zero.
		/// </summary>
		private void SetButtonForwardBigBlu() {
			b4timer.SetCircleTimer(-1, false);
			float targetBigBluBtnWidth = btnStep;
			float targetForwardBtnOffset = targetBigBluBtnWidth + buttonScripts[3].ButtonWidth;
			Vector3 targetForwardBtnPos = buttonScripts[4].transform.localPosition;
			targetForwardBtnPos.x = buttonScripts[3].transform.localPosition.x + targetBigBluBtnWidth / 2;
			targetForwardBtnPos.z = -3;
			if (buttonScripts[4].ButtonType != ButtonTypes.ForwardBigBlu) {
				// Any earlier widen tweens are jumped to their end first so two width or move
				// tweens never run at once.
				if (bigBluWidthTw != null)
					bigBluWidthTw.Complete();
				if (bigBluMoveTw != null)
					bigBluMoveTw.Complete();
				bigBluWidthTw = DOTween.To(() => buttonScripts[4].ButtonWidth, w => buttonScripts[4].ButtonWidth = w, 
					targetForwardBtnOffset, 0.4f);
				buttonScripts[3].transform.DOScale(nearZeroVector, 0.2f);
				bigBluMoveTw = buttonScripts[4].transform.DOLocalMove(
					targetForwardBtnPos, 0.4f);
				buttonScripts[4].FadeButtonColor(ButtonColors.Blue, 0.4f);
				buttonScripts[4].ButtonType = ButtonTypes.ForwardBigBlu;
			}
			else {
				buttonScripts[3].transform.localScale = nearZeroVector;
				buttonScripts[4].transform.localPosition = targetForwardBtnPos;
			}
			HighlightButton(4, false);
		}

		/// <summary>
		/// Kills the width tween without completing it, then animates the width to slot 3's width,
		/// x back to lPos[4].x and slot 3's scale back to one.
		/// </summary>
		private void AnimateFromBigBluToDefaultSize() {
			bigBluWidthTw.Kill(false);
			bigBluWidthTw = DOTween.To(() => buttonScripts[4].ButtonWidth, w => buttonScripts[4].ButtonWidth = w, 
				buttonScripts[3].ButtonWidth, 0.4f);
			bigBluMoveTw = buttonScripts[4].transform.DOLocalMoveX(lPos[4].x, 0.4f);
			buttonScripts[3].transform.DOScale(Vector3.one, 0.2f);
		}

		public Lesson lesson {
			set {
				_lesson = value;
			}
		}

		/// <summary>
		/// Guarded on the array because the buttons may not exist yet.
		/// </summary>
		public void SetPause(bool enable) {
			if (buttonScripts != null)
				for (int i = 0; i < buttonScripts.Length; i++)
					buttonScripts[i].IsPaused = enable;
		}

		/// <summary>
		/// Slots are spaced btnStep apart around the center. For example, with Size 1000 by 120 and
		/// 80-unit buttons, paddingB is 20 and btnStep is (500 - 20 - 40) / 2 = 220, so x is -440,
		/// -220, 0, 220 and 440, and slot 4's right edge sits paddingB inside the bar.
		/// </summary>
		void FillButtonsPosArrayByDefValues() {
			float yPos = (-buttonSize.y / 2) - padding * 0.8f;
			paddingB = (Size.y - buttonSize.x) / 2;
			btnStep = (Size.x / 2 - paddingB - buttonSize.x/2) / 2;

			if (lPos == null)
				lPos = new Vector3[buttonScripts.Length];

			lPos[0] = new Vector3(-btnStep * 2, yPos, -1);
			lPos[1] = new Vector3(-btnStep * 1, yPos, -1);
			lPos[2] = new Vector3(0,			yPos, -1);
			lPos[3] = new Vector3(btnStep * 1,	yPos, -1);
			lPos[4] = new Vector3(btnStep * 2,	yPos, -1);
		}

		public Vector3 FwdButtonDefPos => fwdButtonDefPos;
		public Vector3 HomeButtonDefPos => homeButtonDefPosInFirstAndResult;
		public Vector3 HintButtonPos => hintButtonDefPos;

		public ButtonS_UI FwdButtonScrt  => buttonScripts[4];
		public ButtonS_UI HintButtonScrt {
			get {
				return buttonScripts[AppConfig.flavor == AppConfig.Flavor.ElriRa ? 3 : 1];
			}
		}

		public Vector2 Size => _size;

		
		/// <summary>
		/// ResetButtonsMode sets this to None without reconfiguring anything, so callers that
		/// compare before assigning, such as SetDonePanelMode, will apply their mode again.
		/// </summary>
		NaviMode currentMode = NaviMode.None;
		/// <summary>
		/// Each assignment rebuilds from defaults: types, positions, visibility, and the enabled
		/// state of slots 1 to 3. Slots 0 and 4 keep their previous enabled state unless the chosen
		/// mode sets it. The getter returns the old mode until the end of the setter.
		/// </summary>
		private NaviMode ButtonsMode
		{
			get { return currentMode; }
			set
			{
				NaviMode mode = value;
				// The task script is fetched fresh; with no lesson scene, both it and task are
				// null, and the branches below check task before using it.
				taskScript = CyvibexController._LessonScene != null ? CyvibexController._LessonScene.GetCurrentTaskScript() : null;
				Task	 task = taskScript != null ? taskScript.CurrentTask : null;
			
				FillButtonsPosArrayByDefValues();

				buttonScripts[0].ButtonType = ButtonTypes.Backward;
				if (AppConfig.flavor == AppConfig.Flavor.ElriRa) {
					buttonScripts[1].ButtonType = ButtonTypes.Replay;
					buttonScripts[2].ButtonType = ButtonTypes.Home;
					buttonScripts[3].ButtonType = DefaultHintBtn;
				} else {
					buttonScripts[1].ButtonType = DefaultHintBtn;
					buttonScripts[2].ButtonType = ButtonTypes.Up;
					buttonScripts[3].ButtonType = ButtonTypes.Music;
				}

				// Enabled all buttons
				buttonScripts[0].isVisible = true;
				buttonScripts[1].isVisible = true;
				buttonScripts[2].isVisible = true;
				buttonScripts[3].isVisible = true;
				buttonScripts[4].isVisible = true;
				
				buttonScripts[1].EnableButtonUI();
				buttonScripts[2].EnableButtonUI();
				buttonScripts[3].EnableButtonUI();
				
				SetScaleOnDone(mode == NaviMode.Done);

				// Buttons move to lPos here, before the switch. The None and DoneQ cases rewrite
				// lPos afterward, so they change only the stored targets later read by
				// SetButtonForwardRewind and AnimateFromBigBluToDefaultSize, not where the buttons
				// stand now.
				for (int i = 0; i < buttonScripts.Length; i++)
					buttonScripts[i].transform.localPosition = lPos[i];

				// Set only by DoneQ; it decides below whether the Done panel is shown or hidden.
				bool doneQ = false;

				switch (mode) {
					case NaviMode.None:
						if (AppConfig.flavor == AppConfig.Flavor.ElriRa)
							buttonScripts[2].ButtonType = ButtonTypes.Home;
						else {
							buttonScripts[2].ButtonType = ButtonTypes.Group;
						}

						buttonScripts[4].ButtonType = ButtonTypes.Forward;
						lPos[0] = new Vector3(0, 0, 2);
						lPos[1] = new Vector3(0, 0, 2);
						lPos[2] = new Vector3(0, 0, -1);
						lPos[3] = new Vector3(0, 0, 4);
						lPos[4] = new Vector3(0, 0, 2);
						break;

					case NaviMode.Play:
						buttonScripts[1].ButtonType = ButtonTypes.Pause;
						break;

					// Таска
					case NaviMode.Pause:
					case NaviMode.Task:
						if (mode == NaviMode.Task) {
							// Button Back
							buttonScripts[0].EnableButtonUI();

							// Task mode reads _lesson here, so the lesson property must be set
							// before entering it.
							var LessonMode = User.IsUserVELVATIX && (_lesson.isSubmitted || _lesson.isVerified);
							var isBibleText = task?.tags != null && task.tags.Contains("bible_text");

							// Hints are enabled only when a task exists, it is not tagged
							// bible_text, the lesson is not locked for this user, and the task has
							// a non-empty text hint or at least one hint prop. For example, an
							// empty simpleTextHint with two hint props still enables the button.
							isHintButtonEnable = (task != null) ?
								!(isBibleText | LessonMode) &&
								(string.IsNullOrEmpty(task.simpleTextHint) == false || (task.hintsProp != null && task.hintsProp.Count > 0))
								: false;
							var hintBtnIdx = AppConfig.flavor == AppConfig.Flavor.ElriRa ? 3 : 1;
							buttonScripts[hintBtnIdx].EnableButtonUI(isHintButtonEnable);

							SetButtonsTaskSync();

							// Puts the Up arrow back in its first orientation, which the Up click
							// handler reads as "not paused".
							if (buttonUpRotateHandler != null) {
								buttonUpRotateHandler.AnimToFirst(0.5f);
								buttonUpRotateHandler.isFirst = true;
							}

							// For non-ElriRa flavors, the music slot follows the task's
							// background-music permission and shows as off when music is disabled;
							// animated stories and jigsaw unjumble tasks turn the hint slot into
							// Settings. For ElriRa, those stories and slideshows get Pause, and
							// otherwise slot 1 is enabled only once the task status is above zero.
							if (task != null) {
								if (AppConfig.flavor != AppConfig.Flavor.ElriRa) {
									buttonScripts[3].EnableButtonUI(task.isAllowBgMusic);
									if (!Settings.MusicOn && task.isAllowBgMusic)
										buttonScripts[3].SetButtonOff();
									
									if (task.isAnimatedStory || 
										(task.type == "unjumble" && task.viewStr == "jigsaw")) {
										buttonScripts[1].EnableButtonUI();
										
										buttonScripts[1].ButtonType = ButtonTypes.Settings;
									}
								}
								else {
									if (task.isAnimatedStory || task.type == "slideshow")
										buttonScripts[1].ButtonType = ButtonTypes.Pause;
									else
										buttonScripts[1].EnableButtonUI(taskScript.CurrStatus > 0);
								}
							}

							// Forward stays disabled while its countdown timer is running.
							buttonScripts[4].EnableButtonUI(!b4timer.IsTimerRun);
							SetButtonForwardDefault();
						}
						else if (AppConfig.flavor != AppConfig.Flavor.ElriRa) {
							buttonScripts[0].EnableButtonUI(CyvibexController._LessonScene.thumbnailsWidget.CurrentSelectedIdx > 0);
							buttonScripts[1].ButtonType = ButtonTypes.Home;
							buttonScripts[3].ButtonType = ButtonTypes.Replay;
							buttonScripts[3].EnableButtonUI(_lesson.isThereViewedTask());
							if (task != null && task.Mode.HasFlag(Task.ModeFlag.Quiz))
								buttonScripts[3].EnableButtonUI(false);

							SetButtonForwardDefault();
							buttonScripts[4].DoCompleteIconAnim();
							buttonScripts[4].SetPauseTimer(true);
							buttonScripts[4].EnableButtonUI(CyvibexController._LessonScene.thumbnailsWidget.CurrentSelectedIdx <
								CyvibexController._LessonScene.thumbnailsWidget.ThumbnailsCount - 1);
							buttonScripts[4].StopPingPong(true);

							if (buttonUpRotateHandler != null) {
								buttonUpRotateHandler.AnimToSecond(0.5f);
								buttonUpRotateHandler.isFirst = false;
							}
						}
						else {
							buttonScripts[1].ButtonType = ButtonTypes.Play;
						}

						break;

					// Question state: slot 2 becomes Group, which returns to Task mode when
					// clicked in this mode. The done button's click flag is cleared so it can fire
					// again.
					case NaviMode.DoneQ:
						buttonScripts[0].EnableButtonUI();
						buttonScripts[1].ButtonType = DefaultHintBtn;
						buttonScripts[2].ButtonType = ButtonTypes.Group;

						if (buttonUpRotateHandler != null) {
							buttonUpRotateHandler.AnimToFirst(0.5f);
							buttonUpRotateHandler.isFirst = true;
						}

						// Using the example from FillButtonsPosArrayByDefValues, the first two x
						// values are -500 + 20 + 40 = -440 and the last two are half of that,
						// -220.
						lPos[0] = new Vector3(-Size.x / 2 + paddingB + buttonSize.x / 2, 0, 2);
						lPos[1] = new Vector3(-Size.x / 2 + paddingB + buttonSize.x / 2, 0, -1);
						lPos[2] = new Vector3((-Size.x / 2 + paddingB + buttonSize.x / 2) / 2, 0, -1);
						lPos[3] = new Vector3((-Size.x / 2 + paddingB + buttonSize.x / 2) / 2, 0, 4);

						doneQ = true;
						if (_DoneButton != null) {
							_DoneButton.isDoneButtonClick = false;
						}

						buttonScripts[4].EnableButtonUI();
						break;

					// Slot 1 becomes Replay for ElriRa and the platform share type otherwise;
					// forward widens into the big blue button.
					case NaviMode.Done:
						buttonScripts[0].EnableButtonUI();
						if (AppConfig.flavor == AppConfig.Flavor.ElriRa) {
							buttonScripts[1].ButtonType = ButtonTypes.Replay;
							buttonScripts[1].EnableButtonUI();
						} else {
							buttonScripts[1].EnableButtonUI();
							buttonScripts[1].ButtonType = PlatformAPIs.ShareButtonType;
						}
							
						if (buttonUpRotateHandler != null) {
							buttonUpRotateHandler.AnimToFirst(0.5f);
							buttonUpRotateHandler.isFirst = true;
						}

						SetButtonForwardBigBlu();
						buttonScripts[4].EnableButtonUI();

						break;

					// Result screen: the timer stops and Replay is enabled only if any task was
					// viewed. When the rewind button is hidden, slots 3 and 4 disappear, slot 2
					// takes slot 4's place and slot 1 is centered. Otherwise forward becomes
					// Rewind, enabled only if the next lesson is available and downloaded.
					case NaviMode.LResult:
						b4timer.SetCircleTimer(-1, false);
						buttonScripts[0].EnableButtonUI();
						if (AppConfig.flavor == AppConfig.Flavor.ElriRa) {
							buttonScripts[1].ButtonType = ButtonTypes.Home;
							buttonScripts[2].ButtonType = ButtonTypes.Replay;
							buttonScripts[2].EnableButtonUI(CyvibexController._LessonNavigation.IsAnyViewedTask());
						}
						else {
							buttonScripts[1].ButtonType = ButtonTypes.Home;
							buttonScripts[3].ButtonType = ButtonTypes.Replay;
							buttonScripts[3].EnableButtonUI(CyvibexController._LessonNavigation.IsAnyViewedTask());
						}

						if (AppConfig.hideRewindButton) {
							buttonScripts[3].isVisible = false;
							buttonScripts[4].isVisible = false;
							buttonScripts[2].transform.localPosition = buttonScripts[4].transform.localPosition;

							Vector3 lPos = buttonScripts[1].transform.localPosition;
							lPos.x = 0;
							buttonScripts[1].transform.localPosition = lPos;
						}
						else {
							buttonScripts[4].EnableButtonUI(Lesson.IsNextAvailableAndDownloaded(_lesson.index));
							SetButtonForwardRewind();
						}

						if (buttonUpRotateHandler != null) {
							buttonUpRotateHandler.AnimToFirst(0.5f);
							buttonUpRotateHandler.isFirst = true;
						}

						break;

					// Lesson info: back is disabled, and Replay is enabled only when lesson
					// navigation exists and reports a viewed task.
					case NaviMode.LInfo:
						DisableBackButton();
						if (AppConfig.flavor == AppConfig.Flavor.ElriRa) {
							buttonScripts[1].ButtonType = ButtonTypes.Replay;
							buttonScripts[1].EnableButtonUI(CyvibexController._LessonNavigation != null ? CyvibexController._LessonNavigation.IsAnyViewedTask() : false);
							buttonScripts[3].ButtonType = ButtonTypes.Music;
						} else {
							buttonScripts[1].ButtonType = ButtonTypes.Home;
							buttonScripts[3].ButtonType = ButtonTypes.Replay;
							buttonScripts[3].EnableButtonUI(CyvibexController._LessonNavigation != null ? CyvibexController._LessonNavigation.IsAnyViewedTask() : false);
						}

						SetButtonForwardDefault();
						buttonScripts[4].EnableButtonUI();
						if (buttonUpRotateHandler != null) {
							buttonUpRotateHandler.AnimToFirst(0.5f);
							buttonUpRotateHandler.isFirst = true;
						}
						break;

					// when lesson done and no tasks remain
					case NaviMode.LInfo_NoTasks:
						buttonScripts[0].EnableButtonUI();
						buttonScripts[0].ButtonType = ButtonTypes.Home;
						buttonScripts[1].isVisible = false;
						buttonScripts[2].isVisible = false;
						buttonScripts[3].isVisible = false;
						buttonScripts[4].ButtonType = ButtonTypes.Rewind;
						buttonScripts[4].EnableButtonUI();
						break;

					// Video mode
					case NaviMode.Video:
						buttonScripts[0].EnableButtonUI();
						buttonScripts[0].isVisible = true;

						buttonScripts[1].isVisible = false;

						buttonScripts[2].ButtonType = ButtonTypes.Home;
						buttonScripts[2].isVisible = true;

						buttonScripts[3].isVisible = false;

						buttonScripts[4].EnableButtonUI();
						buttonScripts[4].ButtonType = ButtonTypes.Info;
						buttonScripts[4].isVisible = true;
						buttonScripts[4].SetStopTimer();
						buttonScripts[4].FadeButtonColor(ButtonColors.Red, 0.3f);


						break;
				}

				currentMode = mode;

				// Done button animation
				if (CyvibexController._DoneButton != null) {
 					// The Done panel slides in only for DoneQ and is skipped while it is already
 					// hiding; in every other mode it is hidden unless already hidden.
 					if (doneQ) {		// done button shows on window
 						if (CyvibexController._DoneButton.State != DraggingHandler.StateOfShow.Hiding)
 							CyvibexController._DoneButton.AnimToShowPanel();
 					}
 					else {				// done button hides
						if (CyvibexController._DoneButton.State != DraggingHandler.StateOfShow.Hidden)
                            CyvibexController._DoneButton.HidePanel();
                    }
	            }
			}
		}

		public void SetCheckMarkMode()
		{
			SetButtonCheckMarkBlue();
		}
		
		/// <summary>
		/// ElriRa only: uses the cached task script and the same rule as Task mode, enabling slot 1
		/// once the status is above zero, except for animated stories and slideshows.
		/// </summary>
		public void EnableReplayBtn() {
			if (AppConfig.flavor == AppConfig.Flavor.ElriRa) {
				var task = taskScript ? taskScript.CurrentTask : null;
				if (task != null && task.isAnimatedStory == false && task.type != "slideshow") {
					var val = taskScript.CurrStatus > 0;
					buttonScripts[1].EnableButtonUI(val);
				}
			}
		}

		void HighlightButton(int btnIdx, bool highlight)
		{
			buttonScripts[btnIdx].Highlight(highlight);
		}

		public void HighlightDoneQ()
		{
			HighlightButton(4, true);
		}

		/// <summary>
		/// Unless slot 4 is already a CheckMark, it jumps to the screen center in front of the bar
		/// at four times its scale. It then flies back to fwdButtonDefPos and scales to 1 after
		/// short delays, and the task-ready sound plays.
		/// </summary>
		public void ExtraAnimDoneQ()
		{
			if (buttonScripts[4].ButtonType != ButtonTypes.CheckMark) {
				buttonScripts[4].transform.position = new Vector3(0, 0, naviBarPosZ - 10);
				buttonScripts[4].transform.localScale *= 4;
				buttonScripts[4].transform.DOMove(fwdButtonDefPos, 0.3f).SetDelay(0.3f);
				buttonScripts[4].transform.DOScale(1, 0.3f).SetDelay(0.2f);
				soundControl.PlayNewAudioOnce(soundControl.taskReady);
			}
		}

		/// <summary>
		/// Assigns only when the mode differs, so repeated calls do not replay the mode's
		/// animations.
		/// </summary>
		public void SetDonePanelMode(bool value = true) {
			if (value) {
				if (ButtonsMode != NaviMode.Done) {
					ButtonsMode = NaviMode.Done;
				}
			}
			else {
				if (ButtonsMode != NaviMode.Task) {
					ButtonsMode = NaviMode.Task;
				}
			}
		}

		/// <summary>
		/// Pauses or resumes the cached task script first, so it must already be set by an earlier
		/// mode change.
		/// </summary>
		public void SetPauseMode(bool value) {
			taskScript.SetPause(value);
			ButtonsMode = value ? NaviMode.Pause : NaviMode.Task;
		}

		public bool IsDoneMode => ButtonsMode == NaviMode.Done;

		/// <summary>
		/// Leaves only back and forward enabled, without changing the current mode.
		/// </summary>
		public void SetOnErrorMode() {
			buttonScripts[0].EnableButtonUI();
			buttonScripts[1].EnableButtonUI(false);
			buttonScripts[2].EnableButtonUI(false);
			buttonScripts[3].EnableButtonUI(false);


			buttonScripts[4].EnableButtonUI();

		}

		/// <summary>
		/// Writes sc into both the transform scale and ScaleDef of slots 0, 2 and 4, and calls
		/// SetFwdButtonPingPong when value is true.
		/// </summary>
		public void SetScaleOnDone(bool value) 
		{
			float sc = value ? 1 : 1;
			buttonScripts[0].transform.localScale = new Vector3(sc, sc, 1);
			buttonScripts[0].ScaleDef = sc;
			buttonScripts[2].transform.localScale = new Vector3(sc, sc, 1);
			buttonScripts[2].ScaleDef = sc;
			buttonScripts[4].transform.localScale = new Vector3(sc, sc, 1);
			buttonScripts[4].ScaleDef = sc;

			if (value)
				SetFwdButtonPingPong();
		}

		/// <summary>
		/// A negative task index means lesson info, the result-screen sentinel index means results,
		/// and anything else returns to Task mode unless it is already active.
		/// </summary>
		public void SetModeOnHideDonePanel() {
			var taskIdx = CyvibexController._LessonScene.lesson.GetCurrentTaskIndex();

			if (taskIdx < 0)
				ButtonsMode = NaviMode.LInfo;
			else if (taskIdx == LessonNavigation.resultScreenTaskIdx)
				ButtonsMode = NaviMode.LResult;
			else if (ButtonsMode != NaviMode.Task)
				ButtonsMode = NaviMode.Task;
		}
		
		public void SetLessonInfoMode() {
			ButtonsMode = NaviMode.LInfo;
		}
		
		public void SetResultMode() {
			ButtonsMode = NaviMode.LResult;
		}

		public void SetTaskMode() {
			ButtonsMode = NaviMode.Task;
		}

		public void SetMode(NaviMode mode)
		{
			ButtonsMode = mode;
		}

		public bool IsFwdButtonEnabled() {
			return buttonScripts[4].Enabled;
		}

		/// <summary>
		/// Null-guarded for the array and the slot, but num must still be 0 to 4.
		/// </summary>
		public void EnableButton(int num, bool value) {
			if (buttonScripts != null)
				if (buttonScripts[num] != null)
					buttonScripts[num].EnableButtonUI(value);
		}
			
		public void EnableFwdButton(bool value = true) => EnableButton(4, value);
			
		public void DisableBackButton() => EnableButton(0, false);
		
		/// <summary>
		/// Also turns slot 4 back toward Forward before enabling it and the back button.
		/// </summary>
		public void EnableFwdBackButtons() {
			SetButtonForwardDefault();
			buttonScripts[4].EnableButtonUI();
			buttonScripts[0].EnableButtonUI();
		}

		public void DisableFwdButtonTimer() {
            b4timer.timDisable();
		}

		public void StopFwdButtonTimer() {
			b4timer.SetCircleTimer(-1, false);
        }

		/// <summary>
		/// Enables or disables the first slot whose current type is Replay; since Replay moves
		/// between slots 1 to 3 by flavor and mode, the slot is found by type, and nothing happens
		/// if none matches.
		/// </summary>
		public void EnableReplayButton(bool value) {
			if (buttonScripts == null) return;

			for (int i = 0; i < buttonScripts.Length; i++)
				if (buttonScripts[i].ButtonType == ButtonTypes.Replay) {
					buttonScripts[i].EnableButtonUI(value);
					return;
				}
		}

		public void DisableAllButtons() {
			buttonScripts[0].EnableButtonUI(false);
			buttonScripts[1].EnableButtonUI(false);
			buttonScripts[2].EnableButtonUI(false);
			buttonScripts[3].EnableButtonUI(false);
			buttonScripts[4].EnableButtonUI(false);
		}

		/// <summary>
		/// Disables all five buttons and sets the shared flag; a coroutine on mainScript clears the
		/// flag after one second. The buttons' own enabled states stay off until a mode change or
		/// an Enable call turns them back on.
		/// </summary>
		public void DisableButtonsUntilStable() {
			DisableAllButtons();
			ButtonS.allButtonsDisabled = true;
			mainScript.StartCoroutine(ReEnableAllButtonsAsync());
		}

		IEnumerator ReEnableAllButtonsAsync() {
			yield return new WaitForSeconds(1);
			ButtonS.allButtonsDisabled = false;
		}

		public bool IsVisible => isVisible;

		/// <summary>
		/// With no argument it toggles; either way it shows or hides instantly with zero duration.
		/// </summary>
		public void SetVisible(bool? value = null) {
			if (value ?? !isVisible) {
				isVisible = true;
				ShowPanel(0);
			}
			else {
				isVisible = false;
				HidePanel(0);
			}
		}

		/// <summary>
		/// Besides the base animation, it restores the media player's shown depth, while HidePanel
		/// pushes the player to z 100.
		/// </summary>
		public override void ShowPanel(float duration = 0.5f)
		{
			base.ShowPanel(duration);
			isVisible = true;
			if (CyvibexController.backgrdMusicController.mediaPlayer != null) {
				Vector3 lpos = CyvibexController.backgrdMusicController.mediaPlayer.transform.localPosition;
				lpos.z = mediaPlayerZPos;
				CyvibexController.backgrdMusicController.mediaPlayer.transform.localPosition = lpos;
			}
		}

		public override void HidePanel(float duration = 0.5f)
		{
			base.HidePanel(duration);
			isVisible = false;
			if (CyvibexController.backgrdMusicController.mediaPlayer != null)
			{
				Vector3 lpos = CyvibexController.backgrdMusicController.mediaPlayer.transform.localPosition;
				lpos.z = 100;
				CyvibexController.backgrdMusicController.mediaPlayer.transform.localPosition = lpos;
			}
		}

		public void SetFwdButtonPingPong() {

		}

		public void ResetButtonsMode() {
			currentMode = NaviMode.None;
		}


		/// <summary>
		/// idx is the button Id, which equals its slot. The subscriber is always told the clicked
		/// type first; if it asked to replace default navigation, nothing else happens. Otherwise
		/// the action follows the button's current type, not its slot.
		/// </summary>
		void OnClickAnyBtns(int idx) {
			if (onAnyButton != null)
				onAnyButton(buttonScripts[idx].ButtonType);

			if (isInsteadDefNavi)
				return;
			
			switch (buttonScripts[idx].ButtonType) {
				case ButtonTypes.Backward:
					CyvibexController._LessonNavigation.GoBack();
					// After stepping back, a CheckMark forward button reverts to Forward.
					if (buttonScripts[4].ButtonType == ButtonTypes.CheckMark)
						SetButtonForwardDefault();
					break;

				case ButtonTypes.Bible:
					// Toggles the Bible hint panel when it exists: it is shown through the task
					// script if hidden, and hidden otherwise.
					if (BibleHintPanel.instance != null) {
						if (BibleHintPanel.instance.IsPanelHidden)
							taskScript.ShowBiblePanel(false);
						else
							BibleHintPanel.instance.HidePanel();
					}

					break;

				// The revert to Forward runs before the 5-second timer starts, since
				// SetButtonForwardDefault skips the type change while a timer runs; the task's
				// done check then runs with a delay.
				case ButtonTypes.CheckMark:
					SetButtonForwardDefault();
					b4timer.SetCircleTimer(5, false);
					taskScript.CheckDoneWithDelay(false, true, true);
					break;

				case ButtonTypes.Group:
					if (currentMode == NaviMode.DoneQ)
						ButtonsMode = NaviMode.Task;
					break;

				case ButtonTypes.Forward:
				case ButtonTypes.ForwardBigBlu:
					CyvibexController._LessonNavigation.GoForward();
					break;

				case ButtonTypes.Rewind:
					CyvibexController._LessonNavigation.GoNextLesson();
					break;

				case ButtonTypes.Home:
					if (mainScript.IsLoadingProcessActive())
						return;
					CyvibexController._LessonNavigation.GoHome();
					break;

				case ButtonTypes.Question:
					CyvibexController._LessonNavigation.ShowHintsPanel();
					break;

				case ButtonTypes.Ru:
					CyvibexController._LessonNavigation.ShowTextHint();
					break;

				case ButtonTypes.Settings:
					CyvibexController._LessonNavigation.ShowTaskSettings();
					break;

				// isFirst true means play is running: the pause request goes to navigation, then
				// the bar enters Pause mode and closes an open Bible panel. When the arrow is
				// already in its second orientation, only the navigation call is made.
				case ButtonTypes.Up:
					CyvibexController._LessonNavigation.OnClickPauseButton(buttonUpRotateHandler.isFirst, taskScript);
					if (!buttonUpRotateHandler.isFirst)
                        break;

					ButtonsMode = NaviMode.Pause;

					if (BibleHintPanel.instance != null &&
						!BibleHintPanel.instance.IsPanelHidden)
						BibleHintPanel.instance.HidePanel();

					break;

				// With a media player, this slides it up or down. Without one, it toggles the
				// music setting, the button's on and off look, and playback.
				case ButtonTypes.Music:
					// Music on/off
					if (CyvibexController.backgrdMusicController.mediaPlayer != null)
					{
						// A running slide is killed first so the position test below sees where
						// the player is now.
						if (DOTween.IsTweening(CyvibexController.backgrdMusicController.mediaPlayer.transform))
							DOTween.Kill(CyvibexController.backgrdMusicController.mediaPlayer.transform); 							// stop animation
						
						// A y below the screen bottom means the player is parked off-screen, so
						// this click should bring it up.
						if (CyvibexController.backgrdMusicController.mediaPlayer.transform.localPosition.y <
							-CyvibexController.ScreenHeight / 2)
						{
							// Player appearance
							Vector3 pos = CyvibexController.backgrdMusicController.mediaPlayer.transform.localPosition;
							// The player rises to just above the bar, and higher by the drawing
							// panel's height plus half the padding when that panel exists.
							pos.y = -CyvibexController.ScreenHeight / 2 + CyvibexController.NaviBarHeight - padding / 2;
							
							if (DrawPanel.Initialized)
								pos.y += DrawPanel.PanelHeight + CyvibexController.padding / 2;
							
							if (AppConfig.flavor != AppConfig.Flavor.ElriRa)
								CyvibexController.backgrdMusicController.mediaPlayer.transform.localPosition += 
									new Vector3(0, 0, -590);
							// In ElriRa, the score stars are raised by 80 right below, and this
							// callback lowers them by the same 80 once the player moves back.
							CyvibexController.backgrdMusicController.mediaPlayer.MoveWithAutoBack(pos, delegate {
								// Move words lower
								if (AppConfig.flavor == AppConfig.Flavor.ElriRa && 
									CyvibexController._LessonScene.LessonScreen != null && 
									CyvibexController._LessonScene.LessonScreen.LessonScoreStars != null) {
									pos = CyvibexController._LessonScene.LessonScreen.LessonScoreStars.transform.localPosition;
									CyvibexController._LessonScene.LessonScreen.LessonScoreStars.transform.DOLocalMoveY(pos.y - 80, 0.3f).SetEase(Ease.OutSine);
								}
							});

							if (AppConfig.flavor == AppConfig.Flavor.ElriRa && 
								CyvibexController._LessonScene.LessonScreen != null && 
								CyvibexController._LessonScene.LessonScreen.LessonScoreStars != null) {
								pos = CyvibexController._LessonScene.LessonScreen.LessonScoreStars.transform.localPosition;
								CyvibexController._LessonScene.LessonScreen.LessonScoreStars.transform.DOLocalMoveY(pos.y + 80, 0.3f).SetEase(Ease.OutSine);
							}
						}
						else
						{
							/*
							*								Player hiding
							*/
							CyvibexController.backgrdMusicController.mediaPlayer.transform.DOLocalMoveY(-CyvibexController.ScreenHeight / 2 - CyvibexController.backgrdMusicController.mediaPlayer.Size.y - CyvibexController.padding, 0.3f).SetEase(Ease.OutSine);

							if (AppConfig.flavor == AppConfig.Flavor.ElriRa && 
								CyvibexController._LessonScene.LessonScreen != null && 
								CyvibexController._LessonScene.LessonScreen.LessonScoreStars != null) {
								var pos = CyvibexController._LessonScene.LessonScreen.LessonScoreStars.transform.localPosition;
								CyvibexController._LessonScene.LessonScreen.LessonScoreStars.transform.DOLocalMoveY(pos.y - 80, 0.3f).SetEase(Ease.OutSine);
							}
						}
					}
					else
					{
						if (!Settings.MusicOn) {
							Settings.MusicOn = true;
							buttonScripts[3].SetButtonOn();
							CyvibexController.SwitchMusicPlayback(true);
						} else {
							buttonScripts[3].SetButtonOff(false);
							CyvibexController.SwitchMusicPlayback(false);
							Settings.MusicOn = false;
						}
					}

					break;

				case ButtonTypes.Pause:
					SetPauseMode(true);
					break;

				case ButtonTypes.Play:
					SetPauseMode(false);
					break;

				// Photo and both share types all open the task's picture share dialog.
				case ButtonTypes.Photo:
				case ButtonTypes.ShareAndroid:
				case ButtonTypes.ShareiOS:
					taskScript.ShowShareDialogForPicture();
					break;

				// Replay
				case ButtonTypes.Replay:
					// Uses the index of the lesson's current task.
					CyvibexController._LessonNavigation.ShowReplayDialog(_lesson.GetCurrentTaskIndex());
					break;
			}
		}

		/// <summary>
		/// Resumes the forward timer and either starts its ping-pong or stops it, depending on
		/// shouldForwardButtonDoPingPong.
		/// </summary>
		void SetButtonsTaskSync() {
			buttonScripts[4].SetPauseTimer(false);
			buttonScripts[4].EnabledInDeveloperMode = true;
			if (shouldForwardButtonDoPingPong)
				SetFwdButtonPingPong();
			else
				buttonScripts[4].StopPingPong();
		}
		void OnNaviBarState(DraggingHandler.StateOfShow state) {
		}

		/// <summary>
		/// Only one subscriber is kept; a new subscription replaces the old one.
		/// </summary>
		Action<ButtonTypes> onAnyButton;
		bool isInsteadDefNavi = false;
		
		/// <summary>
		/// With isInsteadDefNavi true, the callback fully replaces the built-in click handling
		/// until UnsubscribeOnNaviButtons is called.
		/// </summary>
		public void SubscribeOnNaviButtons(Action<ButtonTypes> callback, bool isInsteadDefNavi = false) {
			this.onAnyButton = callback;
			this.isInsteadDefNavi = isInsteadDefNavi;
		}
		
		public void UnsubscribeOnNaviButtons() {
			this.onAnyButton = null;
			isInsteadDefNavi = false;
		}
	}
}
