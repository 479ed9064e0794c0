using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Cyvibex.Common;
using Cyvibex.Handlers;
using Cyvibex.IO;
using Cyvibex.L10n;
using Cyvibex.Models.LessonParts;
using Cyvibex.Models.Results;
using Cyvibex.Models.Tasks;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Utils;
using UnityEngine;
using DG.Tweening;
using Cyvibex.TaskBehaviours;
using Cyvibex.Models;

namespace Cyvibex.TaskScripts {
	public class TaskScript : CyvibexController {

		protected const int DELAY_TILL_FWD_WO_TIMER = -1;
		protected const int DELAY_TILL_FWD_IMMEDIATE = 0;
		protected const int DELAY_TILL_FWD_AFTER_TOUCH = 5;
		protected const int DELAY_TILL_FWD_SHORT = 15;
		protected const int DELAY_TILL_FWD_MEDIUM = 30;
		protected const int DELAY_TILL_FWD_LONG = 60;
		protected const int DELAY_TILL_FWD_XL = 120;
		protected const int DELAY_TILL_FWD_XXL = 1200;

		protected const float PERCENT_WIDTH_TO_MOVE_IN = 0.3f;
		protected const float PERCENT_HEIGHT_TO_MOVE_IN = 0.075f;

		protected bool _pause = false;
		private bool isTaskVoiceoverPausing = false;
		protected int DELAY_TILL_DEFAULT_TASK = DELAY_TILL_FWD_SHORT;
		protected bool _loaded = false;
		protected bool isStatusDone = false;
		private Task currentTask;
		private GameObject currentTaskObj;
		private TaskBehaviour currentTaskBehaviour;
		protected bool bActivateHelper = false;
		protected bool isHelperAnimated = false;
		protected string sTitle = "";
		protected string hintText = "";
		private string bibleHintText = "";
		protected Vector2 bubleAreaSize;
		public int answerGotoTaskId = -1;
		private bool _bShowStarScoreOnExit = false;
		protected bool _bShowCrystallScoreOnExit = false;

		protected GameObject diamondParticles = null;

		protected Vector3 posMouse = new Vector3(0, 0, 0);             // mouse position
		protected Vector3 posDrag = new Vector3(0, 0, 0);
		protected TaskResult.Status currStatus = TaskResult.Status.Opened;
		protected TaskResult.Status currStatusFromResult = TaskResult.Status.Opened;
		private int taskAdditionalScore;
		private int taskAdditionalScoreForGlobal;
		public float completionInPercent = 100;  // 100%
		public int minAnswerCount = -1;
		public MessageBox taskMessageBox;

		protected Vector3 hangHelperFinishPosition;
		private float timeToHintPingPong;
		private float _timerHintPingPong;
		private bool isHintButtonPingPong;

		private bool isSetCorrectAswr = false;
		private float timeForHintHelper;
		private float _timerForHintHelper;
		public bool isCorrectAllAnswers = false;
		protected Transform hintButtonTrf;

		private bool isShownHintsPanel;
		protected bool isTaskSet;
		public bool isRewardWasShown;

		private int selectedAnswCount = 0;
		public bool enableSpeakAnim;

		public bool isResultScreen = false;
		private TaskResult result;
		protected bool isAutoPlayEnabled;
		public bool autoShowBiblePanel;

		protected BubbleUI_Script titleBubbleScript;

		public enum ScreenType {
			task,
			LessonInfo,
			ResultInfo
		}

		public ScreenType screenType;

		protected GameObject oHeaderArea;
		protected GameObject oWorkArea;
		protected GameObject oWorkArea2;
		protected Lesson _lesson;
		protected static GameObject prefAreaScroll;

		public bool isAnswerAnimationPlaying;
		public bool isSomethingWrong;
		protected bool isHandHint;
		private Touch pastTouch;
		protected bool isTouchScreenLogs;
		public BestResult quizTimer;
		private int logTimeoutsIdx;
		private bool isAnswerGiven;
		protected bool forceHideDonePanelForOldNav;
		protected bool showDonePanelDelayedForOldNav;
		private bool isLeavingTask;
		public AnswerItems answerItemsAreaScrt;
		private bool wasSelectAnswerItemPoints;
		private int itemSelectedCount;
		private float _workAreaTopYpos;
		public float answerAreaHeight;
		protected bool isHideLoadingIndicatorOnSetTask = true;
		public bool isShowDonePanelOnDone = true;
		protected bool isVisibleNavigationBar = true;
		protected bool isCanAnimHelper = true;

		protected static float[] logTimeouts = AppConfig.flavor == AppConfig.Flavor.ElriRa ? new float[] { 2f, 15f, 30f } :
			new float[] { 2f, 5f, 7f, 14f, 28f, 60f, 120f };

		private Coroutine CheckForTaskSetCo;

		private IEnumerator CheckForTaskSet() {
			bool isVideoType = currentTask != null && currentTask.type == "video";

			float checkPeriod = Settings.LoadAllFromWeb ? 35 : isVideoType ? DELAY_TILL_FWD_MEDIUM : 12;
			if (ScenesCtrl.LastActiveScene == ScenesCtrl.SceneEnum.WelcomeScene) {
				checkPeriod = Settings.LoadAllFromWeb ? 45 : isVideoType ? 35 : 20;
			}
			yield return new WaitForSeconds (checkPeriod);

			if (!IsLoaded) {
				Quit ("");
			}

			CheckForTaskSetCo = null;
		}

		protected void StopCheckForTaskSetCo() {
			if(CheckForTaskSetCo != null) {
				StopCoroutine (CheckForTaskSetCo);
				CheckForTaskSetCo = null;
			}
		}

		private void OnEnable() {
			Application.lowMemory += OnLowMemory;
		}

		private void OnDisable() {
			Application.lowMemory -= OnLowMemory;
		}

		protected virtual void OnLowMemory() {
			#if UNITY_ANDROID && !UNITY_EDITOR_WIN
			if(currentTask != null) {
				LogLowMemoryEvent (currentTask.type.ToString ());
			}
			#endif
		}

		private void Awake() {

			if(_LessonScene == null) {
				return;
			}

			_lesson = _LessonScene.lesson;
			_lesson.CurrentTaskScript = this;

			InitOnAwake ();

			if(screenType == ScreenType.task && !_lesson.isSystem && Settings.AutoTest && AutoTest.IsInstance) {
				AutoTest.Instance.InitAutoTestInTask (this);
			}
		}

		protected virtual void InitOnAwake () {
			screenType = ScreenType.task;
		}

		public MessageBox TaskMessageBox {
			get {
				return taskMessageBox;
			}
			set {
				taskMessageBox = value;
			}
		}

		protected void InitTaskHints() {

			if (!String.IsNullOrEmpty (currentTask.title)) {
				sTitle = currentTask.title;
			}

			if (currentTask.isBibleHintPanel || !String.IsNullOrEmpty(currentTask.bibleHintText)) {
				bibleHintText = currentTask.bibleHintText;
			}

			if (!String.IsNullOrEmpty(currentTask.simpleTextHint)) {
				hintText = currentTask.simpleTextHint;
			}

			ResetTimers ();
			hintButtonTrf = _NavigationBar.HintButtonScrt.transform;
			SetHintHelperProperties ();
		}

		public Task CurrentTask {
			get {
				return currentTask;
			}
			set {
				currentTask = value;
			}
		}

		protected Task InitCurrentTask()
		{
			bool isPreview = PreviewMode;
			CurrentTask currentTaskHandler = transform.parent != null ? transform.parent.GetComponent<CurrentTask>() : null;
			if(transform.parent != null && currentTaskHandler != null) {
				currentTask = currentTaskHandler.task;
				currentTask.initBeginTime = Time.realtimeSinceStartup;
				currentTaskObj = currentTaskHandler.gameObject;
				currentTaskBehaviour = currentTaskObj.GetComponent<TaskBehaviour>();
				result = LessonResult.GetTaskResult (currentTask);
				_LessonScene.infoStr = " L:" + _lesson.number.ToString () + " T:" + currentTask.taskId.ToString();
				currentTask.SetVisibilityAnswerItems ();
				CheckForTaskSetCo = StartCoroutine (CheckForTaskSet ());
			} else {
				Debug.LogWarning ("No current task found.");
				Quit ("No current task found.");
				return null;
			}

			InitTaskHints();
			SetScorePanels ();

			// bottom bar behind navigation bar 
			answerAreaHeight = padding * 1.3f;

			// DoneButton
			if(_DoneButton != null) {
				_DoneButton.SubscribeToDoneButtonEvent(OnDoneButtonEvent);
				_DoneButton.SubscribeOnChangeStatePanelEvent (OnChangeStateOfDoneButton);
			}

			if(currentTask != null && currentTask.Mode.HasFlag (Task.ModeFlag.Quiz)) {
				ShowTimer ();
			}

			return currentTask;
		}

		protected void SetScorePanels(bool isForceHide = false) {

			DiamondScorePanel.Instance.SetVisibilityMode(IsMovieMode ? DiamondScorePanel.NEVER_VISIBLE :
				DiamondScorePanel.VISIBLE_ON_NEW_SCORE);

			StarScorePanel.Instance.SetVisibilityMode(IsMovieMode ? StarScorePanel.NEVER_VISIBLE :
				StarScorePanel.VISIBLE_ON_NEW_SCORE);

			if(!IsMovieMode) {
				float midPoint = ScreenHeight / 2f;
				StarScorePanel.Instance.SetBarShownPosition (midPoint, false);
				DiamondScorePanel.Instance.SetBarShownPosition (midPoint, false);
			}

			bool isHiddenStarsPanel = _lesson.isSystem || currentTask != null && currentTask.isAnswerItemsHidden | isForceHide;
			StarScorePanel.Instance.SetFullHiddenMode (isHiddenStarsPanel);

			StarScorePanel.Instance.SetBgFill(currentTask != null ? !currentTask.isAnswerItemsHidden : false);
			StarScorePanel.Instance.ForceHidePanel ();
		}

		public void SetHandHelperDefPos(Vector3 pos) {
			hangHelperFinishPosition = pos;
		}

		protected bool PreviewMode {
			get {
				if (this == null || gameObject == null || gameObject.transform.parent == null) {
					return false;
				}

				return gameObject.transform.parent.name == "PreviewTask";
			}
		}

		public void SetViewed() {
			if(CurrStatus < TaskResult.Status.FullyViewed) {
				currStatus = TaskResult.Status.FullyViewed;
			}
		}

		public int GetTaskPoints() {
			if(currentTask == null) {
				return 0;
			}
			return currentTask.points;
		}

		#region ------------------------------------ Task Run --  -----------------------------------------------

		public virtual void StopTask(bool isStopHelperAutoTest = true) {

			StopCheckForTaskSetCo ();

			if(RunTaskSafeCo != null) {
				StopCoroutine(RunTaskSafeCo);
				RunTaskSafeCo = null;
			}
				
			StopForwardNextTask();
			StopAllCoroutines();
			if(PlayResultVoiceOverCo != null) {
				StopCoroutine (PlayResultVoiceOverCo);
			}

			voiceOverAudio.StopAudio();
			voiceOver4Answers.StopAudio();

			if(CheckAnswerVoiceoverPlayCo != null) {
				StopCoroutine (CheckAnswerVoiceoverPlayCo);
			}
			isAnswerVoiceoverPlaying = false;

			if(isStopHelperAutoTest) {
				EndAutoTestByHelper ();
			}
		}

		public void SetTask () {

			InputS.SubscribeOnInterruptEvent (OnSimulationInterrupt);

			if(backgroundAudio == null) {
				Dbg.LogWarning ("####!=> backgroundAudio == null");
			}

			if(CurrentTask == null ) {
				Dbg.LogWarning ("####!=> CurrentTask == null");
				return;
			}

			if(voiceoOver4Encouragement != null && voiceoOver4Encouragement.audioSource != null && voiceoOver4Encouragement.audioSource.isPlaying && _LessonNavigation.isCheckDone) {
				voiceoOver4Encouragement.audioSource.Stop();
			}
			if(voiceOver4Answers != null && voiceOver4Answers.audioSource != null && voiceOver4Answers.audioSource.isPlaying && _LessonNavigation.isCheckDone) {
				voiceOver4Answers.audioSource.Stop();
			}

			_LessonNavigation.isCheckDone = false;
			if(!_lesson.isSystem) {
				if(!IsMovieMode || !CurrentTask.isAnimatedStory) {
					if(isVisibleNavigationBar) {
						_NavigationBar.ShowPanel ();
					}
				}
			}
			currentTask.isScoreAdded = false;
			if(result != null) {
				currStatusFromResult = result.status;
				currStatus = currStatusFromResult;
				taskAdditionalScore = result.a_score;
				if(currStatus == TaskResult.Status.Done) {
					isRewardWasShown = true;
					currentTask.isScoreAdded = true;
					Dbg.LogDebug (" === SetTask() task.isScoreAdded = " + currentTask.isScoreAdded.ToString (), Color.yellow);
				}
			}

			minAnswerCount = currentTask.minAnswerCount;

			if(_DoneButton != null) {
				_DoneButton.SetAnswerCount (currentTask.AnswerStarsCount, SelectedAnswCount, minAnswerCount);
			}

			if(NaviPanel.IsInstance) {
				NaviPanel.Instance.SubscribeOnHiddenPanelEvent (OnNaviPanelHidden);
			}

			CreateAnswerItem();

			if(BibleHintPanel.IsInstance) {
				BibleHintPanel.DestroyInstance ();
			}

			if(currentTask.isBibleHintPanel && !currentTask.forceDisableBiblePanel && !IsDisableBiblePanel) {
				AddBibleHintPanel ();

				if(sTitle.Trim () != string.Empty) {
					TitleBubbleWidthUpdate (sTitle);
				}
			}

			SetBgMusic ();

			if(CurrentTask.voiceoverTsDatas != null) {
				for(int i = 0; i < CurrentTask.voiceoverTsDatas.Length; ++i) {
					CurrentTask.voiceoverTsDatas[i].curCharIdx = -1;
				}
				enableSpeakAnim = AppConfig.flavor != default(AppConfig.Flavor) ||
					(!new LessonVersion (Settings.APP_VERSION, "").EqualsOrLessThan (new LessonVersion ("2.0.570", "")) && !Cyvibex.Common.Features.HasFlag ("DisableSpeakAnim"));
			}

			if(isHideLoadingIndicatorOnSetTask) {
				StopLoadingProcess ();
			}

			isTaskSet = true;

			if(screenType == ScreenType.task && !CurrentTask.lesson.isSystem 
				&& Settings.AutoTest && AutoTest.IsInstance) {
				AutoTest.Instance.InitAutoTestInTask (this);

			};

			currentTask.timeOnInit = Time.realtimeSinceStartup  - currentTask.initBeginTime;

			Dictionary<string, object> details = new Dictionary<string, object>();
			details.Add("taskID", currentTask.taskId.ToString());
			details.Add("taskType", currentTask.type);
			details.Add("lessonID", currentTask.lesson.number.ToString());
			details.Add("language", currentTask.lesson.language);
			details.Add("taskStatus", currStatus.ToString());
			details.Add("timeOnInit", currentTask.timeOnInit.ToString("F1"));
			details.Add ("teamTag", currentTask.lesson.CurrentTag);
			if(!String.IsNullOrEmpty (CurrentTask.lesson.GetBTIdString)) {
				details.Add ("btLessonID", currentTask.lesson.GetBTIdString);
			}
			int replayCount = currentTask.lesson.TaskReplaysGetCount (currentTask.taskId);
			if(replayCount > 0) {
				details.Add("replays", replayCount);
			}
			Main.SendEvent("taskStart", details);

			if(PreviewMode) {
				SetPause (true);
			} else {
				StopLoadingProcess ();
			}
		}

		protected void SetBgMusic() {
			if(currentTask != null && backgroundAudio.audioSource != null) {
				if(!currentTask.isAllowBgMusic && backgroundAudio.IsPlaying() && !CurrentTask.lesson.isSystem) {
					backgroundAudio.audioSource.DoFade (0f, 0.5f, null);
				} else if(CurrentTask.isAllowBgMusic && !CurrentTask.lesson.isSystem) {
					backgroundAudio.audioSource.volume = 0f;
					backgroundAudio.audioSource.DoFade (backgroundAudio.musicVolume_, 0.5f, null);
				}
			}
		}

		protected void TitleBubbleWidthUpdate(string text) {
			Vector2 newSize = FixBubbleWidthByBibleIcon (bubleAreaSize);
			if(newSize != bubleAreaSize && titleBubbleScript != null) {
				bubleAreaSize = newSize;
				titleBubbleScript.BubbleAllUpdate(text, "", newSize);
			}
		}

		protected Vector2 FixBubbleWidthByBibleIcon(Vector2 size) {
			if(!CurrentTask.isBibleHintPanel || titleBubbleScript == null) {
				return size;
			}

			bool overlapsBiblePanelIcon = false;
			Rect biblePanelIconArea = BibleHintPanel.IsInstance ? BibleHintPanel.Instance.GetBibleIconLeftEdgePos () :
				new Rect(new Vector2(ScreenWidth * 0.5f, oHeaderArea.transform.position.y), Vector2.one);

			for (int i = titleBubbleScript.TitleTextMesh.text.Length > 10 ? 8 : 0; i < titleBubbleScript.TitleTextMesh.text.Length; i++) {
				Vector3 charLocPos = titleBubbleScript.TitleTextMesh.GetCharPosition (i); // local
				Vector3 charGloblPos = oHeaderArea.transform.TransformPoint (charLocPos);
				if(charGloblPos.x > biblePanelIconArea.position.x && charGloblPos.y < biblePanelIconArea.position.y + biblePanelIconArea.size.y * 0.5f
					&& charGloblPos.y > biblePanelIconArea.position.y - biblePanelIconArea.size.y * 0.5f) {

					overlapsBiblePanelIcon = true;
					break;
				}
			}

			if(overlapsBiblePanelIcon) {
				size = new Vector2 (biblePanelIconArea.x * 2.15f, size.y);
			}

			return size;
		}

		private void ShowHasChangesDialog () {
			string[] dialogButtons = { Localization.Translate ("Cancel"), Localization.Translate ("OK") };
			DialogM.Show ("warning", Localization.Translate ("TaskHasChanged"), Localization.Translate ("DoYouWantToPlay"), dialogButtons);
			DialogM.SubscribeToButtonClick (HasChangesDialog);
			if(Settings.AutoTest) {
				StartCoroutine (HasChangesDialogAutoTest ());
			}
		}

		private IEnumerator HasChangesDialogAutoTest () {
			yield return new WaitForSeconds (Settings.AccelerateTest ? 1f : 2.5f);
			DialogM.DestroyObj (false);
			HasChangesDialog (1);
		}

		private void HasChangesDialog (int btnId) {
			int curIdx = _lesson.GetCurrentTaskIndex ();
			if(btnId == 1) {
				_LessonNavigation.GoReplayTask (curIdx);
			}
			if(btnId == 0) {
				bShowStarScoreOnExit = false;
				if(_LessonScene.taskIdxPrev <= 0) {
					_LessonScene.ShowLessonInfo (TransitionMode.Norm);
				} else if(_LessonScene.taskIdxPrev >= _lesson.TaskCount) {
					_LessonScene.ShowResult (TransitionMode.Norm);
				} else if(_LessonScene.taskIdxPrev < curIdx) {
					_LessonNavigation.GoForward (false);
				} else {
					_LessonNavigation.GoBack ();
				}
			}
			DialogM.UnSubscribeToButtonClick ();
		}

		private Coroutine CheckAnswerVoiceoverPlayCo;
		public bool isAnswerVoiceoverPlaying;
		private IEnumerator CheckAnswerVoiceoverPlayIe(float delay) {
			if(!float.IsNaN (delay) && delay > 0) {
				yield return new WaitForSeconds (delay);
			}
			isAnswerVoiceoverPlaying = false;
		}

		public void playVoiceover4Answer(string audioPath) {

			audioPath = CurrentTask.lesson.audiosPath + audioPath;  // local path
			isAnswerVoiceoverPlaying = true;
			Storage.GetAudioSource (audioPath, (audioSource) => {

				if(voiceOverAudio.IsPlaying()) {
					voiceOverAudio.audioSource.DoFade (0.01f, 0.2f, null);
				}

				if(voiceOver4Answers.audioSource != null) {
					voiceOver4Answers.audioSource.Destroy ();
				}
				voiceOver4Answers.audioSource = audioSource;
				if(audioSource != null && this != null && gameObject != null) {
					voiceOver4Answers.audioSource.outputGroup = soundControl.voiceGroup2;   // voice answer only
					voiceOver4Answers.PlayAudio ();

					// set protection
					if(CheckAnswerVoiceoverPlayCo != null) {
						StopCoroutine (CheckAnswerVoiceoverPlayCo);
					}
					float delay = !float.IsNaN (audioSource.duration) ? audioSource.duration : 1f;
					CheckAnswerVoiceoverPlayCo = StartCoroutine(CheckAnswerVoiceoverPlayIe(delay));
				} else {
					isAnswerVoiceoverPlaying = false;
				}
			});
		}

		protected bool isTaskRun() {
			if(runCount > 0) {
				Debug.LogWarning ("================== RunTask() " + currentTask.type + "   Count = " + runCount.ToString () + "  TaskIndex = " + _lesson.GetCurrentTaskIndex().ToString());
				if(Settings.DeveloperMode && !Settings.AutoTest) {
					Consolation.Console.ShowConsole (false, false);
				}
				return true;
			} else {
				runCount++;
			}
			return false;
		}

		private int runCount = 0;
		public bool forceHintHide;
		public bool forceNotToPlayVoiceover;
		public virtual void RunTask(bool isNavigationEnable = true) {

			if(currentTask != null) {
				if(isTaskRun()) {
					return;
				}

				isNavigationEnable &= isVisibleNavigationBar;

				if(isNavigationEnable) {
					_NavigationBar.SetVisible(true);
				}
				bool isShowHintOnHasResult = false;
				if(result != null)
				{
					currStatus = result.status;
					bool isSavedFromTest = !string.IsNullOrEmpty (result.taskJsonHash);
					bool taskJsonHashChanged = isSavedFromTest && currentTask.jsonHash != result.taskJsonHash;
					bool viewTypeChanged = !string.IsNullOrEmpty (result.taskViewType) && result.taskViewType != currentTask.viewStr;
					bool versionChanged = result.taskVersion != null && (!currentTask.version.EqualsOrLessThan(result.taskVersion));

					if(viewTypeChanged || versionChanged || taskJsonHashChanged) {
						if(isTaskSet) {
							_loaded = true;
							StopCheckForTaskSetCo ();
						}

						ShowHasChangesDialog();
						Dbg.Log ("ShowHasChangesDialog: " + (taskJsonHashChanged ? "new taskJsonHash" : "") +
							(viewTypeChanged ? " new taskViewType" : "") + (versionChanged ? " new taskVersion" : ""));
						return;
					}

					// navigation panel TASK mode - just info (progress and so on....) 
					//DoneButton TASK mode - no button visible, just progress
					if(isNavigationEnable && _NavigationBar != null && frwButtonTScript != null && result.status != TaskResult.Status.Done) {
						_NavigationBar.SetTaskMode ();
					}

					if(result.status == TaskResult.Status.FullyViewed) {
						frwButtonTScript.SetCircleTimer(DELAY_TILL_FWD_SHORT, false, ButtonTypes.NoIcon);
					} else if(result.status == TaskResult.Status.Done) {
						if(isShowDonePanelOnDone) {
							if(IsMovieMode) {
								frwButtonTScript.SetCircleTimer(DELAY_TILL_FWD_IMMEDIATE, true, ButtonTypes.NoIcon);

								_LessonNavigation.AnimHelperToFwd (1);
							} else {
								ShowDonePanel ();
							}
						} else {
							if(isNavigationEnable) {
								_NavigationBar.SetTaskMode();
							}
						}
					} else {
						if(frwButtonTScript != null) {
							frwButtonTScript.SetCircleTimer(DELAY_TILL_FWD_SHORT, false, ButtonTypes.NoIcon).OnEndTimer(() => {
								SetViewed();
							});
						}
						isShowHintOnHasResult = true;
					}
				} else {
					if(isNavigationEnable && _NavigationBar != null) {
						_NavigationBar.SetTaskMode();
					}

					if(frwButtonTScript != null) {
						frwButtonTScript.SetCircleTimer(DELAY_TILL_FWD_SHORT, false, ButtonTypes.NoIcon).OnEndTimer(() => {
							SetViewed();
						});
					}

					isShowHintOnHasResult = true;
				}

				forceHintHide |= AppConfig.forceNotShowHintOnStart;
				if(Settings.AutoTest || forceHintHide) {
					isShowHintOnHasResult = false;
				}

				if(!string.IsNullOrEmpty(hintText) && isShowHintOnHasResult) {
					if (!isNeedShowHandOrHintOnStart(false, false) && isNeedShowHandOrHintOnStart(true, true)) {
						//  auto hiddin after some time after starting the task
							ShowHint(new Vector2(0, -ScreenHeight / 2 - padding), new Vector2(0, -ScreenHeight / 2 + GetNaviBarHeight() +  padding), 1f, 2.5f);
					}
				}

				// set loaded state and stop loading indicator
				if(isTaskSet) {
					_loaded = true;
					StopCheckForTaskSetCo ();
				} else {
					StopLoadingProcess ();
				}

				if(!forceHintHide) {
					HintsPanel.Instance.SubscribeOnChangeStatePanelEvent (OnChangeStateOfHintsPanel);
				}
				// remeber task Id to correct resume after restart
				SaveLastTaskId();

				if((User.IsUserVELVATIX && !currentTask.lesson.isSystem)) {
					int lessonProgress = (int) LessonResult.GetProgress(currentTask.lesson.number);
					User.AddActivity(User.ActivityType.Lesson, currentTask.lesson.number,
						lessonProgress, currentTask.taskId, CurrStatus == TaskResult.Status.Done);
				}
			}

			// start voice, after isTaskSet and LessonNavigation state
			if((result == null || result.status != TaskResult.Status.Done || currentTask.type == "slideshow") && !forceNotToPlayVoiceover) {
				StartCoroutine (PlayTaskVoiceoverIe ());
			} else {
				if(autoShowBiblePanel && forceNotToPlayVoiceover && !isBiblePanelWasShownOnStart) {
					ShowBiblePanel (true);
				}
			}

			RunAnimOnStart();

			// free memmory 
			if(unloadUnusedAssetsNewMode) {
				Resources.UnloadUnusedAssets ();
			}
		}

		protected IEnumerator ShowBiblePanelIe(float delay) {
			yield return new WaitForSeconds (delay);
			ShowBiblePanel (true);
		}

		public void ShowBiblePanel(bool extend = false) {
			if(BibleHintPanel.instance != null) {

				if(extend && !BibleHintPanel.instance.Extended && !BibleHintPanel.instance.IsPanelShown) {
					BibleHintPanel.instance.ResizePanel (BibleHintPanel.SizeState.Extend);
				}

				BibleHintPanel.instance.ShowPanel (0.5f);
			}
		}

		public void RunTaskSafe(bool isNavigationEnable = true) {
			if(this != null && gameObject != null && !isLeavingTask && RunTaskSafeCo == null) {  
				RunTaskSafeCo = StartCoroutine (RunTaskSafeIe (isNavigationEnable));
			}
		}

		private bool isEncouragePlaying {
			get {
				return voiceoOver4Encouragement != null && voiceoOver4Encouragement.audioSource != null && voiceoOver4Encouragement.audioSource.isPlaying;
			}
		}

		private bool isAnswerPlaying {
			get {
				return voiceOver4Answers != null && voiceOver4Answers.audioSource != null && voiceOver4Answers.audioSource.isPlaying;
			}
		}

		private Coroutine RunTaskSafeCo;
		private IEnumerator RunTaskSafeIe(bool isNavigationEnable = true) {

			float elapsedTime = 0;

			while(!isTaskSet || isEncouragePlaying || isAnswerPlaying) {
				elapsedTime += Time.deltaTime;
				if(elapsedTime >= 10) {
					if(isTaskSet) {
						break;
					}

					StopLoadingProcess();
					RunTaskSafeCo = null;
					yield break;
				}
				yield return null;
			}

			RunTask (isNavigationEnable);
			RunTaskSafeCo = null;
		}

		protected void SaveLastTaskId() {
			if (CurrentTask == null || !CurrentTask.lesson.isSystem) {
				Settings.LastTaskId = CurrentTask != null ? CurrentTask.taskId : 0;
				Main.lastActiveTask = CurrentTask != null ? CurrentTask.taskId : 0;
				Main.lastActiveTaskType = CurrentTask != null ? CurrentTask.type : string.Empty;
			}
		}

		protected virtual void RunAnimOnStart () {
			OnEndAnimOfStart ();
		}

		protected void OnEndAnimOfStart () {
			if(CurrentTask != null && !CurrentTask.lesson.isSystem) {
				if(Settings.AutoTest) {
					StartAutoTestByHelper ();
				} else {
					if(isNeedShowHandOrHintOnStart (false, true)) {
						ShowHelper ();
					}
				}
			}
		}

		protected bool isNeedShowHandOrHintOnStart (bool isHint, bool isSaveResult) {
			if(isHint) {
				return (currentTask.isForceShowHintOnStart || Task.isShowHandOrHintByTaskView (CurrentTask.TaskTypeView, true, isSaveResult)) && currStatus == TaskResult.Status.Opened;
			}
			return currentTask.isShowHandHelper && currStatus == TaskResult.Status.Opened && Task.isShowHandOrHintByTaskView(CurrentTask.TaskTypeView, false, isSaveResult)  &&
				(Settings.LevelOfDifficulty + 1 < currentTask.autoHandHintOffForLevel || currentTask.autoHandHintOffForLevel == -1);
		}

		private Coroutine forwardCoroutine;
		protected float forwardEffectDelay;

		protected void PreloadNextTask() {
		}
		#endregion

		#region ---------------------------------  Forward ---------------------------------------

		protected CircleTimerScript frwButtonTScript {
			get {
				if(_NavigationBar != null) {
					return _NavigationBar.ForwardCircletimer;
				}
				else {
					return null;
				}
			}
		}


		#endregion


		#region ------------------  Quit see TaskFactory CreateTaskObj  ------------------------
		protected void Quit(string message = "") {

			int taskId = 0;

			// make results
			if(result == null) {
				result = new TaskResult();
			}
			if(currentTask != null ) {
				result.taskId = taskId = currentTask.taskId;
				if(currentTask.lesson != null ) {
					_ = currentTask.lesson.number;
				}
			}

			if(NaviPanel.IsInstance && NaviPanel.Instance.IsPanelShown) {
				NaviPanel.Instance.HidePanel(0.5f);
			}

			if(!Settings.AutoTest) {
				result.status = currStatus = TaskResult.Status.FullyViewed;
			}
			SetResultStatus();
			SaveCurrentResult(result);
			Debug.Log ("QUIT - set status='" + result.status.ToString() + "' for task Id='" + result.taskId.ToString() + "'");

			if(mainScript != null) {
				mainScript.ResetLastLessonId ();
			}

			// clear objects
			HandHelper.AnimHelperStop ();
			StopTask (false);

			isSomethingWrong = true;
			if(TransitionScreen.isGameObject != null) {
				TransitionScreen.Instance.transform.DOComplete (false);
				Destroy (TransitionScreen.isGameObject);
			}

			StopLoadingProcess ();

			if (_lesson.isSystem && _LessonNavigation != null) {
				_LessonNavigation.GoHome ();
			}

			DialogM.Show("warning", Localization.Translate("Oops"), Localization.Translate("SomethingWrong"),
						new string[]{ "OK" }, true);
			DialogM.SubscribeToButtonClick (OnErrorDialogClick);
			Dbg.LogDevWarning ("TaskScript loaded with errors! " + message, "TaskScript error", "SomethingWrong", true);
		}

		private void OnErrorDialogClick (int id) {
			DialogM.UnSubscribeToButtonClick ();
			if(_LessonNavigation != null) {
				_LessonNavigation.GoForward ();
			}
		}
			
		private void OnDestroy() {
			OnDestroyTask ();
			HideTimer ();
		}

		protected virtual void OnDestroyTask() {
		}

		#endregion


		#region ------------------ Destroy / Exit  OnDestroyObj()  / OnExitTask() ----------------------
		public void BeforeDestroyTaskObj() {
			if(!PreviewMode) {
				
				if(DialogM.isShown()) {
					DialogM.DestroyObj (false);
				}
				DoStopEffects();

				if(playVoiceCoroutine != null) {
					StopCoroutine(playVoiceCoroutine);
				}

				if(forwardCoroutine != null) {
					StopCoroutine(forwardCoroutine);
				}

				voiceOverAudio.UnsubscribeOnEndPlay ();

				if(answerItemsAreaScrt != null) {
					Destroy (answerItemsAreaScrt.gameObject);
				}
				isTaskVoiceoverPausing = false;

				_NavigationBar.HintButtonScrt.transform.DOComplete ();
				_NavigationBar.HintButtonScrt.StopPingPong (false);
				NaviPanel.SubscribeOnChangeStateEvent (null);
				DonePanel.SubscribeOnChangeStateEvent (null);

				if(_DoneButton != null) {
					_DoneButton.UnSubscribeToDoneButtonEvent ();
				}

				HandHelper.UnsubscribeOnAnimFinishEvent ();

				HandHelper.DestroyGO();
				InputS.UnsubscribeOnInterruptEvent ();
			}
		}

		public virtual void OnExitTask() {
		}

		public virtual void ShowShareDialogForPicture(Bounds scrShotBounds = default(Bounds), bool isAfterGoFwd = false) {
			// hide scorePanel if forwaid was pressed
			if(DiamondScorePanel.Instance != null) {
				DiamondScorePanel.Instance.HidePanel ();
			}
			SharingDialog.titleTextForSend = currentTask != null ? CurrentTask.title : "Screenshot";
			if(AppConfig.flavor == AppConfig.Flavor.ElriRa) {
				SharingDialog.CreateTakeScreenshootAndSave ();
			} else {
				SharingDialog.CreateAndShow (null, false, scrShotBounds);
			}
		}
		#endregion

		#region------------------------- Help  -----------------------------------------------------------

		protected virtual bool AnimHelper() {
			if(CurrStatus == TaskResult.Status.Done || isCorrectAllAnswers || DevPanel.IsShown) {
				HandHelper.AnimHelperStop ();
				return false;
			}

			if(HandHelper.isGameObject) {
				HandHelper.Instance.isHintHelper = false;
			}

			HandHelper.IsTaskHelper = true;
			return true;
		}

		#endregion
		#region -------------------- Effects  -----------------------------------------------------------

		public void EffectStarsFly(Transform parentTransf = null) {
			DoStopEffects ();
			EffectTaskCoroutine = StartCoroutine(EffectStarsFlyCo (parentTransf));
		}


		/// <summary>
		/// Tries the forward next task.
		/// </summary>
		/// <param name="value">If set to <c>true</c> value.</param>
		public void OnTaskFinishEffect(bool value) {
			if(value && CurrentTask.noCongrats) {
				TryForwardNextTask ();
			}
		}

		public void TryForwardNextTask () {
			// шоб не глючило после SkipLesson()
			bool fwdIfLastTaskDone = currentTask != null ? _LessonScene.isPrevResultScene && 
				LessonResult.IsDoneOrEmpty (currentTask.lesson.number) : false;
			if(currentTask != null ) {
				if(currentTask.isAllCorrect || currStatus == TaskResult.Status.Done) {
					if(currentTask.AutoForwardWhenDone) {

						if(forwardEffectDelay == 0) {
							forwardEffectDelay = CurrentTask.autoForwardDelay > 0 ? CurrentTask.autoForwardDelay : 2;
						}
						forwardCoroutine = StartCoroutine (ForwardNextTaskIe (fwdIfLastTaskDone));
					} else {
						if(AppConfig.isForceAutoForwardWhenDone) {
							forwardEffectDelay = forwardEffectDelay < 7 ? 7 : forwardEffectDelay;
							forwardCoroutine = StartCoroutine (ForwardNextTaskIe (fwdIfLastTaskDone));
						}
					}
				}
			}
		}

		public void StopForwardNextTask () {
			if(forwardCoroutine != null) {
				StopCoroutine (forwardCoroutine);
				forwardCoroutine = null;
			}
		}

		private IEnumerator ForwardNextTaskIe (bool fwdIfLastTaskDone) {
			bool isWasPause = false;
			float elapsedTime = 0;
			while(elapsedTime < forwardEffectDelay) {
				elapsedTime += Time.deltaTime;
				if(_pause) {
					isWasPause = true;
				}
				yield return null;
			}
			if(!isWasPause) {
				if(fwdIfLastTaskDone) {
					_LessonNavigation.GoToResults ();
				} else {
					_LessonNavigation.GoForward ();
				}
			}
		}

		protected void AddBibleHintPanel (bool withLessonTitle = false, bool scrollToPart = false, bool autoShow = false) {
			float panelHeight = ScreenHeight / 2 - _workAreaTopYpos + padding * 0.8f;
			if(CurrentTask != null && CurrentTask.type == "crossword") {
				panelHeight = bubleAreaSize.y - padding;
			}
			if(panelHeight < panelHeightMin) {
				panelHeight = panelHeightMin;
			}

			float posY = ScreenHeight / 2 - (answerAreaSize.y > 0 ? answerAreaSize.y + padding * 0.1f : padding * 0.5f) - panelHeight / 2;


			if((_lesson.bibleTexts != null && _lesson.bibleTexts.Length > 0) || (_lesson.keyVerses != null && _lesson.keyVerses.Length > 0)) {
				BibleHintPanel.Flag flags = BibleHintPanel.Flag.None;
				if(withLessonTitle) {
					flags |= BibleHintPanel.Flag.LessonTitle | BibleHintPanel.Flag.PlayAllParts;
				}
				if(scrollToPart) {
					flags |= BibleHintPanel.Flag.ScrollToPart;
				}
				if(AppConfig.flavor == AppConfig.Flavor.ElriRa) {
					flags |= BibleHintPanel.Flag.HideBibleLabel;
				}
				BibleHintPanel.Instance.CreateObj (transform, posY, panelHeight, Color.white, flags);
				BibleHintPanel.Instance.EnableBibleIcon (currentTask == null || !currentTask.hidenBiblePanelIcon);
				BibleHintPanel.Instance.currTask = currentTask;
				BibleHintPanel.Instance.SetBibleTexts (_lesson.bibleTexts);
				BibleHintPanel.Instance.openReasonTag = autoShow ? "auto" : "";
			}
		}

		private Coroutine playVoiceCoroutine;
		protected float voiceoverStartedTime;
		protected bool isBiblePanelWasShownOnStart;

		public IEnumerator PlayTaskVoiceoverIe() {

			if(this == null || gameObject == null) {
				yield break;
			}

			if(playVoiceCoroutine != null) {
				StopCoroutine(playVoiceCoroutine);
			}
			playVoiceCoroutine = StartCoroutine(_PlayTaskVoiceover());

			yield return playVoiceCoroutine;
		}

		private static string voiceoverUrlLast = "";

		private IEnumerator _PlayTaskVoiceover() {

			bool isLoadFromWeb = Settings.LoadAllFromWeb;

			Lesson l = this._lesson;
			if ((currentTask == null && l != null && !string.IsNullOrEmpty(l.voiceoverAudioPath)) ||
				(currentTask != null && !string.IsNullOrEmpty(currentTask.voiceoverAudioPath))) 
			{
				float elapsedTime = 0f;
				while(voiceOverAudio.audioSource == null || float.IsNaN (voiceOverAudio.audioSource.duration)) {

					elapsedTime += Time.deltaTime;
					if(elapsedTime >= (isLoadFromWeb ? 15 : 5)) {
						break;
					}
					yield return null;
				}

				if(Settings.LoadAllFromWeb) {
					yield return null;
				}

				if ((voiceOverAudio.audioSource != null) && 
					(voiceOverAudio.audioSource.clip != null && voiceOverAudio.audioSource.clip.frequency > 0 || Settings.LoadAllFromWeb) ) {
					voiceOverAudio.audioSource.outputGroup = soundControl.voiceGroup;

					float timerStart = Time.realtimeSinceStartup;
					if(voiceoverStartedTime > 0f && (timerStart - voiceoverStartedTime) < 4f && voiceOverAudio.audioSource.Url == voiceoverUrlLast) {
						Dbg.LogWarning ("Requesting voiceover restart after " + (timerStart - voiceoverStartedTime).ToString ("F3") + "s !");
						voiceoverUrlLast = voiceOverAudio.audioSource.Url;
					}
					voiceoverStartedTime = timerStart;
					voiceOverAudio.PlayAudio ();

					if(!autoShowBiblePanel) {
						yield break;
					}

					// subscribe to show Bible Panel
					voiceOverAudio.SubscribeOnEndPlay ((string s) => {
						if(!isBiblePanelWasShownOnStart) {
							ShowBiblePanel (true);
						}
					});
				} else {
					if(currentTask != null) {
						if(voiceOverAudio.audioSource == null) {
							Dbg.LogWarning ("PlayTaskVoiceOver  audioSource is NULL!");
						} else if(voiceOverAudio.audioSource.clip == null) {
							Dbg.LogWarning ("PlayTaskVoiceOver clip is NULL!");
						} else if(voiceOverAudio.audioSource.clip.frequency == 0) {
							Dbg.LogWarning ("PlayTaskVoiceOver  frequency = 0");
						}

						if(voiceOverAudio.audioSource != null) {
							voiceOverAudio.audioSource.Destroy ();
							voiceOverAudio.audioSource = null;
						}
					}
				}
			} else if(autoShowBiblePanel) {
				yield return new WaitForSeconds (0.8f);
				if(!isBiblePanelWasShownOnStart) {
					ShowBiblePanel (true);
				}
			}
		}
		#endregion

		protected virtual void BeforeUpdate () {}

		protected bool PausedByLessonState {
			get {
				if(currentTask != null && currentTask.isAnimatedStory) {
					return false; // fix story immediately after send lesson for verification
				}
				return _lesson != null && !_lesson.isSystem && User.IsUserVELVATIX && (_lesson.isSubmitted || _lesson.isVerified);
			}
		}

		protected bool updateForceIfDone = false;

        protected bool InitBaseTaskUpdate(bool isInitOnDone = false, bool isUpdateHelper = true) {
			
			posMouse = InputS.mousePosition;             // mouse position
			posDrag = mainCamera.ScreenToWorldPoint(posMouse);
			BeforeUpdate ();

			if(!_loaded || IsPaused || PreviewMode || PausedByLessonState) {
				return false;
			}

			if(!updateForceIfDone) {
				if ((!isInitOnDone && CurrStatus == TaskResult.Status.Done) || currStatusFromResult == TaskResult.Status.Done) {
					return false;
				}
			}



			if(isUpdateHelper) {
		        UpdateHelper ();
			}

			if(currentTask != null && currentTask.IsNeedToResolve) {
				Lesson.timeOnSolveLesson += Time.deltaTime;
			}

			// quiz timer
			if(_lesson != null) {
				if(quizTimer != null && Lesson.timer > 0) {
					Lesson.timer -= Time.deltaTime;
					if(Lesson.timer <= 0) {
						Lesson.timer = 0;
						_LessonNavigation.GoToResults ();
					} else {
						TimeSpan t = TimeSpan.FromSeconds ((int) Lesson.timer);
						quizTimer.CounterText = t.ToString (@"m\:ss");

						if(Lesson.timer < Mathf.Max (_lesson.timerDefault * 0.15f, 15)) {
							quizTimer.CounterColor = ColorUtils.cyvibexColors [CyvibexColors.Red];
						}
					}
				} else if(_lesson.quizMode && Lesson.timer <= 0) {
					SetPause (true);
					return false;
				}
			}

			return true;
		}

		private void UpdateHelper() {
			if(ShowHintWithDelayCo != null && InputS.GetMouseButton(0)) {
				bActivateHelper = false;
				StopShowHintWithDelay ();
			}
			if(currentTask != null && !IsMovieMode && !currentTask.isAnimatedStory && !HandHelper.isInAutoTest && _NavigationBar.HintButtonScrt.Enabled && currStatus != TaskResult.Status.Done
				&& !isCorrectAllAnswers
				&& !IsShownHintsPanel && !HandHelper.isAnimation
				&& !isDoneButtonShown) {
				
				if(!NaviPanel.IsInstance || NaviPanel.Instance.IsPanelHidden) {
					if(!DonePanel.IsInstance || DonePanel.Instance.IsPanelHidden) {
						if(!isAutoPlayEnabled) {
							if(!BibleHintPanel.IsInstance || BibleHintPanel.Instance.IsPanelHidden) {
								hintPingPongTimerUpdate();
								hintHelperTimerUpdate();
							}
						}
					}
				}
			}

			if(bActivateHelper && !isHelperAnimated && isCanAnimHelper) {
				HandHelper.Instance.Show (new Vector3 (hangHelperFinishPosition.x, hangHelperFinishPosition.y, handPosZ), Quaternion.identity);
				HandHelper.Instance.isHintHelper = false;	
				AnimHelper ();
				isHelperAnimated = true;
			}

			// touch position logs
			if(isTouchScreenLogs && Settings.DeveloperMode) {
				int touchCount = Input.touchCount;

				if(touchCount > 0) {

					for(int tIdx = 0; tIdx < touchCount; ++tIdx) {
						Touch curTouch = Input.GetTouch (tIdx);
						if(!curTouch.Equals (pastTouch) && curTouch.phase != TouchPhase.Moved && curTouch.phase != TouchPhase.Stationary) {
							Vector2 realTouchPos = mainCamera.ScreenToWorldPoint (curTouch.position);
							Dbg.Log ("tId=" + tIdx.ToString () + " pos=" + realTouchPos + " ph:" + curTouch.phase.ToString () + 
								" scr:" + Mathf.Round (ScreenWidth).ToString () + "*" + ScreenHeight.ToString ());
							pastTouch = curTouch;
						}
					}

				}
			}
		}

		private void OnSimulationInterrupt() {
			if(HandHelper.IsTaskHelper) {
				HandHelper.AnimHelperStop ();
				OnInterruptHelper ();
				AutoTest.isInterupt = true;
			} else if(HandHelper.isAnimation && timeForHintHelper == logTimeouts[0]) {
				ResetTimers ();
			}
		}

		protected virtual void OnInterruptHelper () {}

		// isBibleHintPanel show hint move "down"
		private bool HandHelperHelps(Vector3 pos, bool isBibleHintPanel = false) {
			HandHelper.IsTaskHelper = false;
			if(IsDisableHandHelper) {
				return false;
			}

			isHelperAnimated = true;
			Vector3 handStartPos = pos;

			HandHelper.Instance.Show (isBibleHintPanel ? new Vector3(0,0,-300f) : handStartPos, Quaternion.identity);
			Vector3 fromStartPos = isBibleHintPanel ? handStartPos : new Vector3 (handStartPos.x - HandHelper.size.y, 
				                                             handStartPos.y + HandHelper.size.y * 2.1f, 0);
			if(isBibleHintPanel) {
				fromStartPos.x -= HandHelper.size.y; // cause handHelper image center != tip top left touch point
			}

			Vector3 toFinishPos = isBibleHintPanel ? new Vector3(fromStartPos.x, fromStartPos.y - HandHelper.size.y * 0.5f, 0) : handStartPos;
			if(!isBibleHintPanel) {
				toFinishPos.x -= HandHelper.size.y * 0.85f;
				toFinishPos.y += HandHelper.size.y * 1.3f;
				toFinishPos.z = 0;
			}

			HandHelper.Instance.isHintHelper = true;
			string animString = isBibleHintPanel ? "move1(0.5);clreal(0.1);move2(0.5);call(end);" :
				"move1(0.9);move2(0.9)";
			HandHelper.Instance.AnimHelper (fromStartPos, toFinishPos, Vector3.zero, animString, false, s => {
				if(s == "end") {
					HandHelper.AnimHelperStop ();
				}
			});
			HandHelper.Instance.transform.DORotate (new Vector3 (0, 0, isBibleHintPanel ? -90 : -180), Settings.AccelerateTest ? 0.1f : 1);
			return true;
		}
		#region ------ Additional Points for Diamond Panel
		public void AddAdditionalPointsScore(int score, bool isAnimEffect = false) {
			StartCoroutine (AddAdditionalPointsScoreIe (score, isAnimEffect));
		}

		private IEnumerator AddAdditionalPointsScoreIe(int score, bool isAnimEffect = false) {
			AddTaskAdditionalScore (score);
			if(isAnimEffect) {
				yield return null;
				Vector2 questScoreSize = new Vector2 (ScreenHeight / 4, ScreenHeight / 4) * 0.7f;

				// diamond quest text
				ISunText scoreText = UTextCreate.CreateUiTextGO (gameObject, "scoreText" , true);
				scoreText.transf.transform.localPosition = new Vector3(0,0,-padding * 50);
				scoreText.TextContainerSize = questScoreSize;
				scoreText.FontSize (25);

				// set diamond
				GameObject diamondGO = (GameObject) Instantiate (Resources.Load("Prefabs/Collections/FrameCollection"), transform);
				diamondGO.AddComponent<BoxCollider>();
				diamondGO.transform.localPosition = new Vector3(0,0,-padding * 49);
				tk2dSlicedSprite diamondSpr = diamondGO.GetComponent<tk2dSlicedSprite>();

				diamondSpr.borderRight = 0;
				diamondSpr.borderTop = 0;
				diamondSpr.borderLeft = 0;
				diamondSpr.borderBottom = 0;
				diamondSpr.SetSprite ("diamond_final");
				diamondSpr.dimensions = questScoreSize;
				diamondSpr.anchor = tk2dBaseSprite.Anchor.MiddleCenter;

				//animate diamond
				scoreText.text = score.ToString();
				scoreText.color = Color.white;
				scoreText.transf.DOScale (new Vector3 (3, 3, 1), 0.9f);
				yield return new WaitForSeconds (0.3f);
				scoreText.DoColor (new Color (1, 1, 1, 0), 0.55f);
				yield return new WaitForSeconds (0.6f);
				StartCoroutine (FlyDiamondsIe(10, new Vector3(0,0,-padding*51)));
				yield return new WaitForSeconds (0.2f);

				TaskUtils.DoFade (diamondSpr,0, 0.7f);
				yield return new WaitForSeconds (0.5f);
				if(score != 0) {
					DiamondScorePanel.Instance.UpdateScore ();	
				}
			}
		}

		private GameObject[] diamondsObj;
		public IEnumerator FlyDiamondsIe(int maxDiamondsCount, Vector3 locPos) {

			if(diamondsObj == null) {
				diamondsObj = new GameObject[maxDiamondsCount];
				for (int i = 0; i < diamondsObj.Length; ++i) {
					diamondsObj[i] = (GameObject) Instantiate (Resources.Load("Prefabs/Collections/FrameCollection"));
					diamondsObj[i].AddComponent<BoxCollider>();
					diamondsObj[i].GetComponent<tk2dSlicedSprite> ().SetSprite ("diamond_final");
					diamondsObj[i].GetComponent<tk2dSlicedSprite>().anchor = tk2dBaseSprite.Anchor.MiddleCenter;
					diamondsObj[i].name = "Diamond_fly";
					diamondsObj[i].transform.SetParent (transform);
					diamondsObj[i].transform.localPosition = new Vector3(-4 + 30 * UnityEngine.Random.value  + locPos.x,  locPos.y, locPos.z);
					diamondsObj[i].transform.rotation = Quaternion.Euler (new Vector3 (0, 0, diamondsObj[i].transform.rotation.eulerAngles.z -
						(10 + 400 * UnityEngine.Random.value)));
					diamondsObj[i].transform.localScale *= 0.45f;
					diamondsObj[i].SetActive (false);
				}
			}

			int idx = maxDiamondsCount;
			tk2dSlicedSprite[] diamondSprites = new tk2dSlicedSprite[maxDiamondsCount];
			Vector3 finishPoint = new Vector3(ScreenWidth  / 2 - DiamondScorePanel.Instance.Size.x  / 2, ScreenHeight  / 2 - 1.1f * DiamondScorePanel.Instance.Size.y, -20);
			float distance = Vector3.Distance (diamondsObj [0].transform.localPosition, finishPoint);
			while(idx > 0) {
				GameObject dd = diamondsObj [--idx];
				diamondSprites [idx] = diamondsObj [idx].GetComponent<tk2dSlicedSprite> ();
				yield return new WaitForSeconds (0.12f);
				dd.SetActive (true);
				dd.transform.DOLocalMove (finishPoint, 1f, true).OnComplete (() => {
					dd.SetActive (false);
				});
			}

			do
			{
				for (int i = 0; i < maxDiamondsCount; ++i) {
					if(Vector3.Distance (diamondsObj [i].transform.localPosition, finishPoint) < PERCENT_WIDTH_TO_MOVE_IN * distance) {
						diamondSprites[i].color = new Color (1, 1, 1, Vector3.Distance (diamondsObj [i].transform.localPosition, finishPoint) / (PERCENT_WIDTH_TO_MOVE_IN * distance));
					}
				}
				yield return null;
			} while (diamondsObj[0].transform.localPosition != finishPoint);

			yield return null;
		}

		#endregion

		private IEnumerator OnAutoTestFinish() {

			yield return new WaitForSeconds (0.1f);
			HandHelper.speedUpInTest = false;
			HandHelper.AnimHelperStop ();

			if(OnHandHelperAnimFinishCo != null) {
				StopCoroutine (OnHandHelperAnimFinishCo);
				OnHandHelperAnimFinishCo = null;
			}

			// send screenshot
			if(Settings.SendAllTaskScreens && AutoTest.IsInstance) {
				AutoTest.Instance.DoTaskScreenshot ("end", CurrentTask);
			}

			EndAutoTestByHelper ();

			if (currentTask.isShowCheckMarkButton) {
				HandHelper.AnimHelperStop ();
				_LessonNavigation.AnimHelperToFwd (0.5f);
			}

			yield return new WaitForSeconds (2f);

			if(forceHideDonePanelForOldNav) {
				_LessonNavigation.GoForward ();
			}
		}

		private Coroutine OnHandHelperAnimFinishCo;
		private void OnHandHelperAnimFinish () {
			OnHandHelperAnimFinishCo = StartCoroutine (OnHandHelperAnimFinishIe());
		}

		private IEnumerator OnHandHelperAnimFinishIe() {
			if(Utils.HandHelper.isInAutoTest) {
				for(int i = 0; i < 200 && !isAnswerGiven; ++i) {
					yield return null; // give some time to otherAnswers Items to give an answer
				}
				ShowHelper ();
			}
			OnHandHelperAnimFinishCo = null;
		}

		/// <summary>
		/// Init autotest from task to HandHelper components
		/// </summary>
		public bool isAutoTestingByHelper;
		public void StartAutoTestByHelper() {
			if(AutoTest.IsInstance) {
				AutoTest.Instance.isCheckOnNotDone = true;
			}
			isAutoTestingByHelper = true;
			HandHelper.SubscribeOnAnimFinishEvent (OnHandHelperAnimFinish);
	        HandHelper.speedUpInTest = true;
			HandHelper.isInAutoTest = true;
			ShowHelper ();
		}

		protected void EndAutoTestByHelper() {
			HandHelper.speedUpInTest = false;
			StopHintHelper ();
			HandHelper.UnsubscribeOnAnimFinishEvent ();
			isAutoTestingByHelper = false;
		}

		// for tk2dTileSprite result always correct
		protected float UnitsPerPixel {
			get {
				return ScreenHeightUnSafe / Screen.height; // 1.875f/120 = 0.015625f; 
			}
		}
		#region ---- Score
		public bool bShowStarScoreOnExit {
			get {
				return _bShowStarScoreOnExit;
			}
			set {
				_bShowStarScoreOnExit = value;
			}
		}
		public bool bShowCrystallScoreOnExit {
			get {
				return _bShowCrystallScoreOnExit;
			}
			set {
				_bShowCrystallScoreOnExit = value;
			}
		}

		public void AddTaskAdditionalScore(int value) {
			taskAdditionalScore += value;
			TaskAdditionalScoreForGlobal += value;
		}

		public int TaskAdditionalScore {
			get {
				return taskAdditionalScore;
			}
		}

		public int TaskAdditionalScoreForGlobal {
			get {
				return taskAdditionalScoreForGlobal;
			}
			set {
				taskAdditionalScoreForGlobal = value;
			}
		}

		public TaskResult.Status CurrStatus {
			get {
				return currStatus;
			}
			set {
				currStatus = value;
			}
		}

		#endregion

		#region ----------------------- QuizTimer -----------------------
		public void ShowTimer() {
			if(quizTimer == null) {
				TimeSpan t = TimeSpan.FromSeconds((int) Lesson.timer);
				quizTimer = BestResult.Init (t.ToString(@"m\:ss"), "", BestResult.Flag.ShowCounter, null); // show timer
			}
		}

		public void HideTimer() {
			if(quizTimer != null) {
				Destroy (quizTimer.gameObject);
			}
		}
		#endregion

		#region ----------------------- Hints Panel -----------------------

		private bool isHintsPanelHiddenLast = true;

		public bool IsShownHintsPanel {
			get {
				return isShownHintsPanel;
			}
		}

		private void OnChangeStateOfHintsPanel (DraggingHandler.StateOfShow state) {
			if(state == DraggingHandler.StateOfShow.Shown || state == DraggingHandler.StateOfShow.ChildShown) {
				isShownHintsPanel = true;
				ResetTimers ();
				if(HandHelper.isGameObject) {
					HandHelper.AnimHelperStop ();
				}
				if(isHintsPanelHiddenLast && state == DraggingHandler.StateOfShow.Shown) {
					currentTaskBehaviour.HintPanelShown();
				}
				isHintsPanelHiddenLast = false;
			} else {
				isShownHintsPanel = false;
				isHintsPanelHiddenLast = true;
			}

			if(currentTask.pauseOnHintsPanel) {
				SetPause (!isHintsPanelHiddenLast);
			}
		}

		public void HintRequested(string hintType) {
			currentTaskBehaviour.HintRequested (hintType);
		}

		public string HintText {
			get {
				return hintText;
			}
		}
		public string BibleHintText {
			get {
				return bibleHintText;
			}
		}

		public bool IsLoaded {
			get {
				return _loaded;
			}
		}

		public virtual void ShowHint(Vector2 startPos, Vector2 endPos, float delay = 1, float hiddeDelay = 2.5f, bool hideIfShown = false) {
			if(String.IsNullOrEmpty (hintText)) {
				return;
			}

			if(taskMessageBox != null && taskMessageBox.IsShown && hideIfShown) {
				if(ShowHintWithDelayCo != null) {
					StopCoroutine (ShowHintWithDelayCo);
				}
				taskMessageBox.HideInstance ();
				return;
			}

			if(taskMessageBox != null ) {
				Destroy (taskMessageBox);
			}

			ShowHintWithDelayCo = StartCoroutine (ShowHintWithDelay(delay, startPos, endPos, hiddeDelay));
		}

		protected Coroutine ShowHintWithDelayCo;
		private IEnumerator ShowHintWithDelay(float delay,Vector2 startPos, Vector2 endPos, float hiddeDelay) {
			taskMessageBox = MessageBox.ShowAsPanel(hintText, startPos, endPos, "", "FirstHelp");
			taskMessageBox.SubscribeOnClickOkEvent(OnClickOkTaskMessageBox);
			taskMessageBox.SubscribeOnCloseEvent(OnCloseTaskMessageBox);

			yield return new WaitForSeconds(delay);
			if((DonePanel.IsInstance && DonePanel.Instance.IsPanelShown) || (NaviPanel.IsInstance && NaviPanel.Instance.IsPanelShown)) {
				if(taskMessageBox != null ) {
					Destroy (taskMessageBox.gameObject);
				}
				ShowHintWithDelayCo = null;
				yield break;
			}
			taskMessageBox.ShowInstance(iNumEff);

			if(hiddeDelay > 0) {
				yield return new WaitForSeconds (hiddeDelay);
				if(taskMessageBox != null ) {
					taskMessageBox.HideInstance ();
				}
			}
			ShowHintWithDelayCo = null;
		}

		private void StopShowHintWithDelay() {
			if(ShowHintWithDelayCo != null) {
				StopCoroutine (ShowHintWithDelayCo);
				ShowHintWithDelayCo = null;
			}
			if(taskMessageBox != null) {
				taskMessageBox.HideInstance ();
			}
		}

		public void OnClickOkTaskMessageBox (string _modeStr) {
			if(_modeStr == "PlayMusic") {
				ShowFirstHelpEffect ();
			} else if(_modeStr == "HintText" || _modeStr == "BibleText") {
				return;
			} else if(_modeStr == "FriendHelp") {
				Debug.Log ("FriendHelp");
			}
		}

		public void OnCloseTaskMessageBox (string _modeStr) {
			if(_modeStr == "FirstHelp") {
				ShowFirstHelpEffect ();
			}
		}

		public virtual void StartTaskHintsEffect(float delay = 0f) {}

		public virtual void ShowFirstHelpEffect(float delay = 0f) {}

		#endregion

		#region  ----------------------- Pinpoing Hint Show ----------------------

		private static Dictionary<string, int> hintCountForTaskTypeDict = new Dictionary<string, int>();

		private static void SetHintCountForTaskType (string taskType, int count) {
			string key = "h_count_" + taskType;
			hintCountForTaskTypeDict[key] = count;
			Storage.SaveDictAsJson<string, int> (hintCountForTaskTypeDict, Storage.GetResultPathByLanguage (Settings.Language) + "/hintCountForTaskTypeDict.json");
		}

		private static int GetHintCountForTaskType (string taskType) {
			string key = "h_count_" + taskType;
			hintCountForTaskTypeDict = Storage.LoadDictAsJson<string, int> (Storage.GetResultPathByLanguage (Settings.Language) + "/hintCountForTaskTypeDict.json");
			int result;
			if(!hintCountForTaskTypeDict.TryGetValue (key, out result)) {
				return 0;
			}
			return result;
		}

		public static void ClearHintCountForTaskType () {
			hintCountForTaskTypeDict.Clear ();
		}

		protected void ResetTimers() {
			timeForHintHelper = logTimeouts [logTimeoutsIdx];
			timeToHintPingPong = currentTask != null && currentTask.isBibleHintPanel && bibleHintHelpsCount < 1 ? timeForHintHelper + 2 : timeForHintHelper - 1;
			_timerHintPingPong = timeToHintPingPong;
			_timerForHintHelper = timeForHintHelper;
		}

		protected void SetCorrectnessTimer() {
			isSetCorrectAswr = true;
			_timerForHintHelper = timeForHintHelper;
		}

		private void SetHintHelperProperties() {
			if(AppConfig.hintHelperBtnAnimOnly) {
				hintHelpsCountMax = 2;
			}
		}

		public int bibleHintHelpsCount;
		private int hintHelpsCountMax;
		private void hintHelperTimerUpdate() {
			if(currStatus == TaskResult.Status.Done || MessageBox.isInstances() > 0 ||
				HandHelper.isAnimation || (HintsPanel.IsInstance && !HintsPanel.Instance.IsPanelHidden) || DoneBar.isShowing) {
				_timerForHintHelper = timeForHintHelper;
			}
			if(_timerForHintHelper <= 0) {
				bool isHintShowCountValid = AppConfig.hintHelperBtnAnimOnly && Settings.HintHelperShownCount < hintHelpsCountMax || timeForHintHelper == logTimeouts [logTimeoutsIdx];
				int hCount = GetHintCountForTaskType (currentTask.type);

				if(isHintShowCountValid) {
					if((logTimeoutsIdx >= logTimeouts.Length / 3 || hCount < 3)) {
						Dbg.LogDebug ("Hint h_count = " + hCount.ToString() + "  logTimeout = " + logTimeouts [logTimeoutsIdx].ToString (), Color.magenta);
						if(BibleHintPanel.IsInstance && !AppConfig.hintHelperBtnAnimOnly &&  bibleHintHelpsCount % 2 == 0) {
							HandHelperHelps (BibleHintPanel.Instance.BibleIconPos, true);
						} else {
							HandHelperHelps (_NavigationBar.HintButtonPos);
						}

						bibleHintHelpsCount++;
						if(AppConfig.hintHelperBtnAnimOnly) {
							Settings.HintHelperShownCount++;
						}
						if(logTimeoutsIdx == 0 && logTimeouts[0] < 5) {
							SetHintCountForTaskType (currentTask.type, ++hCount);
						}
					}
				}

				if(logTimeoutsIdx < logTimeouts.Length - 1) { // increment logTimeouts idx
					++logTimeoutsIdx;
					timeForHintHelper = logTimeouts [logTimeoutsIdx];

					_timerHintPingPong = timeForHintHelper; // show pingpong
				}
				_timerForHintHelper = timeForHintHelper;
			} else {
				_timerForHintHelper -= Time.deltaTime;
			}
		}

		private void hintPingPongTimerUpdate() {
			if(currStatus == TaskResult.Status.Done || taskMessageBox != null || MessageBox.isInstances() > 0 ||
				isSetCorrectAswr || DoneBar.isShowing) {
				if(isHintButtonPingPong) {
					_NavigationBar.HintButtonScrt.StopPingPong (false);
				}
				isHintButtonPingPong = false;
				_timerHintPingPong = timeToHintPingPong;
				isSetCorrectAswr = false;

				if(HandHelper.isAnimation) {
					HandHelper.AnimHelperStop ();
				}
			}
			if(_timerHintPingPong <= 0) {
					bool isHintShowCountValid = AppConfig.hintHelperBtnAnimOnly && Settings.HintHelperShownCount < hintHelpsCountMax || timeForHintHelper == logTimeouts [logTimeoutsIdx];
				if(!String.IsNullOrEmpty(hintText) && !isHintButtonPingPong && !HandHelper.isAnimation && isHintShowCountValid) {
					_NavigationBar.HintButtonScrt.DoPingPong (0.8f, 21);
					isHintButtonPingPong = true;
				}
			} else {
				_timerHintPingPong -= Time.deltaTime;
			}
		}
		#endregion
		#region ------------------- TaskScore management  -------------------

		protected void NotifyOnNewAnswerGiven(bool isAllAnswerFinish, bool isResultLoading = false) {
			SetCorrectState(isAllAnswerFinish, isResultLoading);


			if(isAutoTestingByHelper) {
				if(Utils.HandHelper.isInAutoTest) {
					if(!isAllAnswerFinish) {
						isAnswerGiven = true;
					} else {
						StartCoroutine (OnAutoTestFinish ());
					}
				} else {
					HandHelper.speedUpInTest = false;
					isAutoTestingByHelper = false;
				}
			}
		}

		private void SetCorrectState(bool isAllAnswerFinish, bool isResultLoading = false) {
			if(answerItemsAreaScrt != null) {
				answerItemsAreaScrt.SetAnswerSelected (SelectedAnswCount, minAnswerCount, currentTask.isAnswersItemAlwaysCorrect || (isResultLoading && isCorrectAllAnswers));
			}
			isCorrectAllAnswers = isAllAnswerFinish;
			currentTask.isAllCorrect = isCorrectAllAnswers;

			if(!isResultLoading) {
				if(currentTask.isShowCheckMarkButton) {

					if(AppConfig.forceFinalizingTask ? SelectedAnswCount >= 0 : SelectedAnswCount >= minAnswerCount) {
						_NavigationBar.SetCheckMarkMode ();
	                    if (AppConfig.additionalAttentionToCheckMark && _NavigationBar.IsVisible) {
	                        _NavigationBar.ExtraAnimDoneQ();
	                        _NavigationBar.HighlightDoneQ();
	                    }
					} else {
						_NavigationBar.SetTaskMode ();
					}
				}
			}

			// also set doneButton
			if(_DoneButton != null) {
				_DoneButton.SetAnswerSelected (SelectedAnswCount, minAnswerCount, currentTask.isAnswersItemAlwaysCorrect);
			}

			if(isCorrectAllAnswers) {

				HintsPanel.DestroyInstance ();
				StopHintHelper ();
				if(currStatus < TaskResult.Status.Done && currentTask.points > 0) {
					bShowStarScoreOnExit = true;
				}

				if(!isResultLoading) {
					frwButtonTScript.SetCircleTimer (DELAY_TILL_FWD_IMMEDIATE, false, ButtonTypes.NoIcon);
					frwButtonTScript.timStop();
				}
				currStatus = TaskResult.Status.Done;

				if(!isResultLoading && currentTask.isAnswersItemAlwaysCorrect && !currentTask.isShowCheckMarkButton
					&& (!DonePanel.IsInstance || !DonePanel.Instance.IsPanelShown)) {
					// special case - in this scenario DonePanel is shown immideately after CheckDone()
					CheckDoneWithDelay (isResultLoading, false, true);
				} else {
					if(isResultLoading) {
						DoEffectsOnDoneTask (isResultLoading);
					} else {
						CheckDoneWithDelay (isResultLoading, false, false);
					}
				}

			} else {
				frwButtonTScript.SetCircleTimer (DELAY_TILL_FWD_IMMEDIATE, false, ButtonTypes.NoIcon);
				frwButtonTScript.timStop ();
				currStatus = TaskResult.Status.FullyViewed;
				bShowStarScoreOnExit = false;
				StopCheckDoneWithDelayCo ();
			}

			_NavigationBar.EnableReplayBtn ();
		}

		public virtual void DoEffectsOnDoneTask (bool isResultLoading) { // virtual to be overrided in TaskGuess
			if(!isResultLoading && !string.IsNullOrEmpty (CurrentTask.resultVoiceOverPath)) {
				PlayResultVoiceOverCo = StartCoroutine (PlayResultVoiceOverIe());
			}
		}

		private Coroutine PlayResultVoiceOverCo;
		private IEnumerator PlayResultVoiceOverIe() {
			while(voiceOver4Answers.IsPlaying()) {
				yield return null;
			}
			playVoiceover4Answer (CurrentTask.resultVoiceOverPath);
			PlayResultVoiceOverCo = null;
		}

		private Coroutine checkDoneWithDelayCo;
		public void CheckDoneWithDelay (bool isResultLoading, bool isClickBtn = false, bool isShowIfNotDone = true) {
			StopCheckDoneWithDelayCo ();
			OnClickCheckMarkBtn ();
			if(checkDoneWithDelayCo == null) {
				checkDoneWithDelayCo = StartCoroutine (CheckDoneWithDelayIe(isResultLoading, isClickBtn, isShowIfNotDone));
			}
		}
		private float donePanelShowShortDelay = 0.1f;
		private IEnumerator CheckDoneWithDelayIe (bool isResultLoading, bool isClickBtn, bool isShowIfNotDone) {
			if(currentTask == null){
				yield break;
			}

			float delay = currentTask.donePanelShowDelay > 0 ? currentTask.donePanelShowDelay : currentTask.donePanelShowDelayDef;
			if(isClickBtn) {
				delay = donePanelShowShortDelay;
			}

			bool isCorrectAnswCountValid = true;
			if(currentTask.type == "choose_answers") {
				int ansCount = ((TaskChooseAnswers)currentTask).maxCorrectAnswers;
				isCorrectAnswCountValid = currentTask.answType != Task.AnswType.MultyLimitCorrect || SelectedAnswCount == ansCount;
			}

			if(CurrStatus == TaskResult.Status.Done && isCorrectAnswCountValid) {
				DoEffectsOnDoneTask (isResultLoading);
			}

			yield return new WaitForSeconds (isResultLoading ? 0.5f : delay);

			// stop timer after voiceover is ready and auto forward
			float timerForDisableB4timer = Time.realtimeSinceStartup;
			int waitFrames = 0;
			while((isAnswerVoiceoverPlaying || isAnswerAnimationPlaying) && waitFrames++ < 5000) {
				yield return null;
				if((Time.realtimeSinceStartup - timerForDisableB4timer) > 0.4f) {
					_NavigationBar.StopFwdButtonTimer ();
				}
			}

			// bStarScoreOnExit is set in SetCorrectState
			if(currStatus == TaskResult.Status.Done | isShowIfNotDone) {
				// show diamond panel before DonePanel
				if(AppConfig.forceFinalizingTask || !CurrentTask.noCongrats || isResultLoading) {
					_LessonNavigation.CheckDone (isResultLoading, this);
				}

				if(!isResultLoading) {
					yield return new WaitForSeconds (2f);
				}
			}

			checkDoneWithDelayCo = null;
		}

		public void StopCheckDoneWithDelayCo() {
			if(checkDoneWithDelayCo != null) {
				StopCoroutine (checkDoneWithDelayCo);
				checkDoneWithDelayCo = null;
			}
		}

		public void SetResultStatus() {
			currStatusFromResult = currStatus;
		}

		public void ShowDonePanel (bool isShowStarAnim = false, bool isFail = false, bool isShowReward = false) {
			if(_lesson.isSystem) {
				return;
			}

			DonePanel.Instance.InitPanelObj (_LessonScene.transform, this, Vector2.zero, Color.clear, isFail);

			if(isShowReward) {
				DonePanel.Instance.ShowReward (!isFail);
			}

			DonePanel.Instance.SubscribeOnShownPanelEvent (OnDonePanelShown);
			DonePanel.Instance.SubscribeOnHiddenPanelEvent (() => {
				OnDonePanelHidden ();
				if(TransitionScreen.isGameObject && NaviPanel.IsInstance && NaviPanel.Instance.IsPanelHidden) {
					TransitionScreen.Instance.Hide (0.1f);
				}
				frwButtonTScript.SetCircleTimer (DELAY_TILL_FWD_IMMEDIATE, !isFail, ButtonTypes.NoIcon);
			});

			DonePanel.Instance.ShowPanel (0.5f);

			// hide bible hint panel if it shown
			if(BibleHintPanel.IsInstance && !BibleHintPanel.Instance.IsPanelHidden) {
				BibleHintPanel.Instance.HidePanel (0.5f);
			}

			// fail case delay more time
			int timerDiamondDelay = isFail ? DELAY_TILL_FWD_SHORT : DELAY_TILL_FWD_IMMEDIATE;
			frwButtonTScript.SetCircleTimer (timerDiamondDelay, !isFail, ButtonTypes.NoIcon);

			if(taskMessageBox != null && taskMessageBox.IsShown) {
				taskMessageBox.HideInstance ();
			}
		}

		protected void OnDonePanelShown () {
			float autoHandHelperHintDelay = handShownOnDoneCount == 0 ? 1f : (handShownOnDoneCount == 1 ? 4f : 9f);
			handShownOnDoneCount++;

			if(Settings.AutoTest || IsMovieMode) {
				autoHandHelperHintDelay = Settings.AutoTest ? 0.5f : 0f;
			}
			_LessonNavigation.AnimHelperToFwd (autoHandHelperHintDelay);

			if(DoneBar.IsInstance) {
				DoneBar.Instance.Hide ();
			}
		}

		protected virtual void OnDonePanelHidden() {}

		protected void OnNaviPanelHidden() {
			if(CurrStatus == TaskResult.Status.Done) {
				if(!(DonePanel.IsInstance && DonePanel.Instance.IsPanelShown)) {
					if(!CurrentTask.notShowDonePanelIfDone) {
						ShowDonePanel ();
					}
				}
			}

			if(currentTask != null && currentTask.hidenBiblePanelIcon && BibleHintPanel.IsInstance) {
				BibleHintPanel.Instance.EnableBibleIcon (false);
				if(!BibleHintPanel.Instance.IsPanelHidden) {
					BibleHintPanel.Instance.HidePanel (0.2f);
				}
			}
		}

		public int SelectedAnswCount {
			get {
				return selectedAnswCount;
			}
			set {
				selectedAnswCount = Mathf.CeilToInt (value / currentTask.AnswCountCoef);
				// can't overflow
				if(selectedAnswCount > currentTask.AnswerStarsCount) {
					selectedAnswCount = currentTask.AnswerStarsCount;
				}
			}
		}

		private bool isDoneButtonShown;
		private void OnChangeStateOfDoneButton(DraggingHandler.StateOfShow state) {
			if(state == DraggingHandler.StateOfShow.Shown || state == DraggingHandler.StateOfShow.Showing) {
				StopHintHelper ();
				if(state == DraggingHandler.StateOfShow.Showing && !isDoneButtonShown && _DoneButton != null) {
					_DoneButton.SetAnswerCount (currentTask.AnswerStarsCount, SelectedAnswCount, minAnswerCount);
				}
				isDoneButtonShown = true;
			} else {
				isDoneButtonShown = false;
			}
		}

		private void OnDoneButtonEvent(bool isDone) {
			OnDoneButtonClick (isDone);
			if(_DoneButton != null) {
				_DoneButton.SetAnswerSelected (SelectedAnswCount, minAnswerCount, isCorrectAllAnswers || currentTask.isAnswersItemAlwaysCorrect);
			}
		}

		protected virtual void OnDoneButtonClick(bool isDone) {}

		public virtual void OnClickCheckMarkBtn() {}

		protected void StopHintHelper() {
			if(hintButtonTrf != null) {
				hintButtonTrf.transform.DOComplete (false);
			}
			if(HandHelper.Instance.isHintHelper) {
				HandHelper.AnimHelperStop ();
				HandHelper.Instance.isHintHelper = false;
			}
			ResetTimers ();
			isHintButtonPingPong = false;
		}

		public virtual void ShowHelper(bool isHint = false) {
			if(IsDisableHandHelper) {
				return;
			}

			if(HandHelper.isGameObject != null) {
				HandHelper.Instance.Init (new Vector3 (hangHelperFinishPosition.x, hangHelperFinishPosition.y, handPosZ), Quaternion.identity);
			}

			ResetTimers();
			bActivateHelper = true;
			isHelperAnimated = false;
			isAnswerGiven = false;
			isHandHint = isHint;
			StopShowHintWithDelay ();
		}

		public virtual void SaveResult() {}

		public virtual void BeforeLeavingTask () {
			isLeavingTask = true;
		}

		public void SaveCurrentResult(TaskResult newResult) {

			if(newResult == null || _LessonScene == null || currentTask == null) {
				return;
			}

			if(CurrStatus == TaskResult.Status.Done) {
				_LessonScene.SaveTaskScoreToTotal(currentTask);
			}

			if(TaskAdditionalScoreForGlobal != 0) {
				Dbg.LogDebug (" === SaveCurrentResult()  totalAdditionalScore + TaskAdditionalScoreForGlobal = " + Scores.TotalAdditionalScores.ToString () + " + " + TaskAdditionalScoreForGlobal.ToString () + " = " + (Scores.TotalAdditionalScores + TaskAdditionalScoreForGlobal).ToString (), Color.cyan);
				Scores.currLangScores.CurrentLangTotalAdditionalScore += TaskAdditionalScoreForGlobal;
				TaskAdditionalScoreForGlobal = 0;
			}

			newResult.lesson = _lesson;
			newResult.a_score = TaskAdditionalScore;
			newResult.status = CurrStatus;
			newResult.selectedAnswCount = SelectedAnswCount;

			if(newResult.taskProgressPc == 0) {
				if (currentTask.AnswerStarsCount > 0) {
					newResult.taskProgressPc = (int)((float)SelectedAnswCount / (float)currentTask.AnswerStarsCount * 100);
					if(newResult.taskProgressPc > 100) { // QuestionReform can have point more then 10
						newResult.taskProgressPc = 100;
					}
				} else {
					newResult.taskProgressPc = CurrStatus == TaskResult.Status.Done ? 100 : 0;
				}
			}

	        // avoid overflov and override
	        TaskResult prevResult = LessonResult.GetTaskResult(currentTask);
	        if(prevResult != null) {
	            newResult.selectedThumbStarsCount = prevResult.selectedThumbStarsCount;
	        }

	        if(prevResult == null || string.IsNullOrEmpty (prevResult.taskJsonHash)) {
				newResult.taskJsonHash = currentTask.jsonHash;
			} else if(!string.IsNullOrEmpty (prevResult.taskJsonHash)) {
				newResult.taskJsonHash = prevResult.taskJsonHash;
			}

	        if(prevResult == null || prevResult.ToJson() != newResult.ToJson()) {
	            LessonResult.AddTaskResult(currentTask, newResult);             // in memmory only
	        }
		}

		#endregion

		protected void OnPause (Action<bool> callback) {
			onPause = callback;
		}

		private Action<bool> onPause;

		#region  ------------ Pause methods -------------
		public virtual void SetPause(bool value) {
			_pause = value;
			DoPauseEffects (value);

			if(!PreviewMode) {
				if (value) {
				// timers
					if(voiceOverAudio != null && voiceOverAudio.IsPlaying()) {
						voiceOverAudio.PauseAudio ();
						isTaskVoiceoverPausing = true;
					}

					if(frwButtonTScript != null) {
						frwButtonTScript.timPaused = true;
					}
				} else {

					if(voiceOverAudio != null && isTaskVoiceoverPausing && voiceOverAudio.IsPausing()) {
						voiceOverAudio.UnPauseAudio ();
						isTaskVoiceoverPausing = false;
					}

					if(frwButtonTScript != null) {
						frwButtonTScript.timPaused = false;
					}
				}
			}

			if(onPause != null) {
				onPause (_pause);
			}
		}

		#endregion
		#region  ------------ Sliding task methods -------------
		public virtual bool NextSlide() { return false; }
		public virtual bool PrevSlide() { return false; }

		#endregion
		#region  ------------ Other methods ------------------

		public int GetDefTimeTask() { 
			return DELAY_TILL_DEFAULT_TASK; 
		}

		protected void LoadTaskAreas(TaskAreas callback) {
			StartCoroutine (CoLoadTaskAreas (callback));
		}

		public delegate void TaskAreas(Task.Area[] areas, BoxCollider backgrCollider);

		private IEnumerator CoLoadTaskAreas(TaskAreas callback) {

			// stop if background not loaded
			BoxCollider bgdCollider = null;
			if(currentTask.backgroundImage != null) {

				if(_pause) {
					yield return null;
				}

				if(BackgroundImageScript.isGameObject != null) {
					float elapsedTime = 0;
					while(!BackgroundImageScript.Instance.isBgTextureLoaded) {
						elapsedTime += Time.deltaTime;
						if(elapsedTime >= 30) {
							break;
						}
						yield return null;
					}
				}
			}

			if(currentTask.areas == null || currentTask.areas.Length == 0) {

				//костыль для блоков и опроса
				currentTask.areas = new Task.Area[!CurrentTask.isAnimatedStory ? 3 : 2];
				int curArIdx = 0;
				currentTask.areas[curArIdx].name = "bubble";
				currentTask.areas[curArIdx].areaType = Task.AreaType.Title;                        // bubble on top
				currentTask.areas[curArIdx].rect.height = (float) (!CurrentTask.isAnimatedStory ? 14 : (1 / safeAspect > 1.5f ? 16 : 8));
				currentTask.areas[curArIdx].bgColor = !CurrentTask.isAnimatedStory ? new Color (1f, 1f, 1f, 0.85f) : new Color (0.2f, 0.2f, 0.2f, 0.3f); 

				curArIdx = 1;
				currentTask.areas[curArIdx].name = "work";
				currentTask.areas[curArIdx].areaType = Task.AreaType.Work;                         // movable work area
				currentTask.areas[curArIdx].rect.height = 30;
				currentTask.areas[curArIdx].bgColor = new Color(1f, 1f, 1f, 0.0f);

				if(!CurrentTask.isAnimatedStory){
					curArIdx = 2;
					currentTask.areas[curArIdx].name = "work2";
					currentTask.areas[curArIdx].areaType = Task.AreaType.Work;                         // movable work area
					currentTask.areas[curArIdx].rect.height = 30;
					currentTask.areas[curArIdx].bgColor = new Color(1f, 1f, 1f, 0.1f);
				}

			} else if(currentTask.areas.Length == 1 && currentTask.areas[0].name == "bubble") {	// in slideshow
				Task.Area oldArea = currentTask.areas[0];
				currentTask.areas = new Task.Area[2];
				currentTask.areas[0] = oldArea;
				currentTask.areas[0].areaType = Task.AreaType.Title;
				currentTask.areas[1].name = "work";
				currentTask.areas[1].areaType = Task.AreaType.Work;                         // movable work area
				currentTask.areas[1].rect.height =  (float)(90 - currentTask.areas[0].rect.height);
				currentTask.areas[1].bgColor = new Color(1f, 1f, 1f, 0f);
			}

			Task.Area[] areasData = new Task.Area[currentTask.areas.Length];
			string[] areaBgPath = new string[currentTask.areas.Length]; 
			for(int i = 0; i < areasData.Length; ++i) {
				areasData[i] = currentTask.areas[i];
				areasData[i].rect.height = currentTask.areas[i].rect.height * ScreenHeight / 100f;

				if(areasData[i].itemsFontEffectType != "normal" && areasData[i].itemsFontEffectColor == Color.clear && areasData[i].fontColor != Color.clear) {
					areasData[i].itemsFontEffectColor = new Color(1 - areasData[i].fontColor.r, 1 - areasData[i].fontColor.g, 1- areasData[i].fontColor.b, 1);
				}

				// if image exist, collect and create after sprite texture loading
				if(!string.IsNullOrEmpty(areasData[i].areaImagePath)) {
					areaBgPath[i] = areasData[i].areaImagePath;
				}
			}

			Storage.GetTextures (areaBgPath, (Texture2D[] textures) => {
				CreateTaskAreas(areasData, textures);
				callback(areasData, bgdCollider);
			});

		}

		public Vector2 AnswerAreaSize {
			get {
				return answerAreaSize;
			}
		}

		private Vector2 answerAreaSize;
		public AnswerItems AnswerItems {
			get {
				return answerItemsAreaScrt;
			}
		}

		/// <summary>
		/// Creates the answer item GO.
		/// </summary>
		protected void CreateAnswerItem() {
			if(currentTask.lesson.isSystem || (currentTask != null && currentTask.isAnimatedStory)) {
				return;
			}
			answerAreaSize = new Vector2 (ScreenWidth * 0.98f, ScreenHeight * 0.03f);

			if(answerItemsAreaScrt == null) {
				Vector3 localPos = new Vector3 (0, answerAreaSize.y - padding * 0.7f, -1);
				answerItemsAreaScrt = AnswerItems.Init(ScorePanel.topbarObj.transform, answerAreaSize, localPos, true);

				minAnswerCount = currentTask !=null ? currentTask.minAnswerCount : 0;
				int AnswerStarsCount = currentTask != null ? currentTask.AnswerStarsCount : 0;
				answerItemsAreaScrt.SetAnswerCount (AnswerStarsCount, minAnswerCount, currentTask.isAnswerItemsHidden);
				answerItemsAreaScrt.SetAnswerSelected (SelectedAnswCount, minAnswerCount, currentTask.isAnswersItemAlwaysCorrect || CurrStatus == TaskResult.Status.Done);
				wasSelectAnswerItemPoints = true;

				SetProgressOnStart ();
			}

			if(!wasSelectAnswerItemPoints && answerItemsAreaScrt != null && currentTask != null) {
				answerItemsAreaScrt.SetAnswerSelected (SelectedAnswCount, minAnswerCount, currentTask.isAnswersItemAlwaysCorrect || CurrStatus == TaskResult.Status.Done);
			}
		}

		protected void SetProgressOnStart() {
	        if(_LessonNavigation != null) {
	            int[] tasksList = _LessonNavigation.GetTasksListForThumnails();

	            if(ScorePanel.lessonProgressInd != null) {
	                ScorePanel.lessonProgressInd.SetPartsCount = tasksList.Length;
	            }

	            if(ScorePanel.lessonProgressInd != null) {
	                int doneTasks;
	                ScorePanel.lessonProgressInd.SetProgressInPart(_LessonScene.DoneTasksCount (out doneTasks), true);
	            }
	        }
		}

		private int itemSelectedCountPrev = -1;
		public void RefreshAnwrItemsSelected(bool isDone) {
			itemSelectedCount = 0;
			TaskResult result = null;
			if(currentTask != null) {
				result = LessonResult.GetTaskResult (currentTask);
				if(currentTask.AnswerStarsCount > 0 && result != null) {
					itemSelectedCount = result.selectedThumbStarsCount;
				}
			}

			if(itemSelectedCount != itemSelectedCountPrev || isDone) {
				itemSelectedCountPrev = itemSelectedCount;
				if(answerItemsAreaScrt != null) {
					answerItemsAreaScrt.SetAnswerSelected (itemSelectedCount, currentTask.minAnswerCount, isDone);
				}
			}
		}

		public void SetAnswerCorrect (int correctAnswerCount) {
			if(AnswerItems != null) {
				answerItemsAreaScrt.SetAnswerSelected (correctAnswerCount, -1, true);
			}
		}

		protected void CreateTaskAreas(Task.Area[] areasData, Texture2D[] areaBgTextures) {
			Texture2D[] texture = new Texture2D[1];
			string[] names = new string[1];
			texture[0] = new Texture2D(4, 4, TextureFormat.ARGB32, false);
			Color[] colors = new Color[16];
			for (int i = 0; i < colors.Length; ++i) {
				colors[i] = Color.white;
			}
			texture[0].SetPixels(colors);
			names[0] = "dummy";
 
			GameObject spriteCollectionBlankContainer = SpriteCollectionUtils.CreateCollection(texture, names);

			//create for container
			SpriteCollectionUtils.SetCreatedCollection(gameObject, "areaImageCollection");
			spriteCollectionBlankContainer.GetComponent<tk2dSlicedSprite>().CreateBoxCollider = true;
			spriteCollectionBlankContainer.AddComponent<BoxCollider>();
			spriteCollectionBlankContainer.transform.position = new Vector3(0, 0, 1000);

			int areaCount = 0;
			float areasSummHeight = 0;
			for (int i = 0; i < areasData.Length; ++i) {
				areasSummHeight += areasData[i].rect.height;
				if(areasData[i].areaType == Task.AreaType.Blank) {
					areaCount++;
				}
			}

			bool isCheckTaskFitYScreen = areasSummHeight + answerAreaHeight + GetNaviBarHeight() + padding / 4 > ScreenHeight;
			float posY = ScreenHeight / 2 - answerAreaHeight;
			int workAreaIdx = 0;

			float areaHeightChange = 0, migrateToAnotherArea = 0;
			GameObject areaContainerImg = null;
			if((answerAreaHeight > 0 && areasData.Length > 1) && isCheckTaskFitYScreen) {
				if(areaCount > 0 && areasData[0].areaType == Task.AreaType.Blank) {
					migrateToAnotherArea = areasData[0].rect.height - answerAreaHeight;
					if(migrateToAnotherArea >= 0) {
						areasData[0].rect.height -= answerAreaHeight;
					} else {
						areasData[0].rect.height = 0;
						areaHeightChange = migrateToAnotherArea / (areasData.Length - 1);
					}
				} else {
					areaHeightChange = answerAreaHeight / areasData.Length;
				}
			}

		    for (int i = 0; i < areasData.Length; ++i) {
				bool isImage = !string.IsNullOrEmpty (areasData [i].areaImagePath) && areaBgTextures[i] != null;
				if(isImage) {
					areaContainerImg = new GameObject ("AreaImagesContainer");
				}

				// old bg color set only if no alt image 
				Color bgColor = !isImage ? areasData [i].bgColor : new Color (0, 0, 0, 0);

				switch(areasData[i].areaType) {
				case Task.AreaType.Title:
						areasData[i].rect.height -= areaHeightChange;
						float relWidth = areasData[i].rect.height / (ScreenHeight / 100);
						areasData[i].rect.width = areasData[i].areaWidth > 0 ? areasData[i].areaWidth * (ScreenWidth / 100) : ScreenWidth;
						float areaWidth = (areasData[i].rect.width - 2 * areasData[i].itemsSpacing.x) / (ScreenWidth / 100);

						Color sldColor = areasData[i].selectedItemsFontColor == default(Color) ? ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.Yellow] : areasData[i].selectedItemsFontColor;
						string bgShape = areasData [i].bgShape == "round" ? "Textures/white_bubble" : "Textures/primitiv_9s_white";

						Color bubbleShadowColor = new Color (0f, 0f, 0f, 0.15f);
						if(CurrentTask.isAnimatedStory && !_lesson.isSystem) {
							bgShape = "Textures/primitiv_9s_white";
							if(areasData [i].fontColor == default(Color)) {
								areasData [i].fontColor = Color.white;
							}
							bubbleShadowColor = defaultBlackColor;
						}

						if(AppConfig.flavor == AppConfig.Flavor.BibleTime) {
							areaWidth = 100;
							bgColor = ColorUtils.LevelColor();
							bubbleShadowColor = Color.clear;
							areasData [i].fontColor = sldColor = ColorUtils.cyvibexColors [CyvibexController.CyvibexColors.White];
							bgShape = "Textures/primitiv_9s_white";
						}

						Rect bubbleRect;
						oHeaderArea = TaskUtils.CreateAreaUI ("bubbleArea ", gameObject, posY, relWidth, areaWidth, out bubbleRect, -50, false);
						if(String.IsNullOrEmpty(sTitle)) {
							sTitle = " ";
						}
						bubleAreaSize = new Vector2 (bubbleRect.width, bubbleRect.height);
						GameObject bubbleGO = TaskUtils.CreateBubble(sTitle, bubleAreaSize, "BubbleUI", oHeaderArea.transform, -10, false, 0f, 0f,
							new Vector4(GetPadding(), GetPadding(), GetPadding(), GetPadding() / 3), areasData[i].fontColor, sldColor, bgShape,
							bgColor, bubbleShadowColor, false, TaskUtils.Anchor.UpperCenter);
						bubbleGO.GetComponent<Canvas> ().overrideSorting = true;
						areasData[i].rect.y = posY;
						posY -= bubbleRect.height;
						areasData[i].oArea = oHeaderArea;

						titleBubbleScript = bubbleGO.GetComponent<BubbleUI_Script> ();
						if(AppConfig.flavor == AppConfig.Flavor.BibleTime) {
							titleBubbleScript.TitleTextMesh.alignment = TextAnchor.MiddleLeft;
						}
						break;
				case Task.AreaType.Blank:
						if(areasData[i].rect.height > 0 ) {
							areasData[i].rect.height -= areaHeightChange;
							float relHeight = areasData[i].rect.height / (ScreenHeight / 100);

							Rect blankRect;
							GameObject blankArea = TaskUtils.CreateAreaUI("blankArea ", gameObject, posY, relHeight, 100, out blankRect, 0, false);
							areasData[i].rect.y = posY;
							posY -= blankRect.height;
							areasData[i].oArea = blankArea;
						}
						break;
				case Task.AreaType.Work:
						if(workAreaIdx >= 0) {
							string addIdx = workAreaIdx > 0 ? (1 + workAreaIdx).ToString () : "";
							areasData[i].rect.height -= areaHeightChange;
							float relativeHeight = areasData[i].rect.height / (ScreenHeight / 100);
							areasData[i].rect.width = areasData[i].areaWidth > 0 ? areasData[i].areaWidth * (ScreenWidth / 100) : ScreenWidth;


							GameObject workArea;

							if(isImage) {
								Rect workRect;
								workArea = TaskUtils.CreateAreaUI("workArea" + addIdx, gameObject, posY, relativeHeight, 100, out workRect, 0, false);
							} else {
								workArea = CreateSunSpriteArea ("workArea" + addIdx, areasData [i], posY, bgColor);
							}

							Vector3 localPos = workArea.transform.localPosition;
							localPos.z = -10;
							workArea.transform.localPosition = localPos;
							areasData[i].oArea = workArea;
							areasData[i].name = "work" + addIdx;

							if(oWorkArea == null) {
								_workAreaTopYpos = posY;
								oWorkArea = workArea;
							} else if(oWorkArea != null && oWorkArea2 == null) {
								oWorkArea2 = workArea;
							}
						} else {
							areasData[i].rect.height -= areaHeightChange;
							float relHeight = areasData[i].rect.height / (ScreenHeight / 100);

							Rect emptyRect;
							GameObject emptyArea = TaskUtils.CreateAreaUI("blankArea ", gameObject, posY, relHeight, 100, out emptyRect, 0, false);
							areasData[i].oArea = emptyArea;
						}

						areasData[i].rect.y = posY;
						posY -= areasData[i].rect.height;
						workAreaIdx++;
						break;
				}

				if(!string.IsNullOrEmpty (areasData [i].areaImagePath) && areaBgTextures[i] != null) {
					areaContainerImg.transform.SetParent (areasData [i].oArea.transform);
					areaContainerImg.transform.localPosition = new Vector3 (0,0,0);
				
					Vector3 areaSize = areasData [i].oArea.GetComponent<BoxCollider>().size;
					Vector2 imageSize = Vector2.zero;
					switch(GetFitFromString(areasData [i].areaImageFit)) {
						case Fit.Stretch:
							imageSize = new Vector2 (areaSize.x, areaSize.y);
							break;
						case Fit.Height:
							float coefH = areaSize.y / areaBgTextures [i].height;
							imageSize = new Vector2 (areaBgTextures [i].width, areaBgTextures [i].height) * coefH;
							break;
						case Fit.Width:
							float coefW = areaSize.x / areaBgTextures [i].width;
							imageSize = new Vector2 (areaBgTextures [i].width, areaBgTextures [i].height) * coefW;
							break;
					default: // .Fit
							float coef = 1; // image sourse size
							if(areaBgTextures[i].height > areaSize.y) {
								coef = areaSize.y / areaBgTextures [i].height;
							}
							if(areaBgTextures[i].width * coef > areaSize.x) {
								coef = areaSize.x / areaBgTextures [i].width;
							}
							imageSize = new Vector2 (areaBgTextures [i].width, areaBgTextures [i].height) * coef;
							break;
					}

					areasData [i].areaImage = Cyvibex.Utils.SunSprite.CreateSpriteFromTexture ("Area" + i.ToString () + "_BgImage", areasData [i].oArea.transform, imageSize, 
						areaBgTextures [i],false, false, 0, 0, TaskUtils.Anchor.MiddleCenter);
					areasData [i].areaImage.Color = areasData [i].bgColor == default(Color) ? Color.white : areasData [i].bgColor;
	
					Vector2 areaImagePos = TaskUtils.PositionFromAnchor(areasData [i].areaImageAnchor, areaSize, imageSize);
					areasData [i].areaImage.transform.localPosition = new Vector3 (areaImagePos.x, areaImagePos.y, 0);
					areasData [i].areaImage.transform.SetParent (areaContainerImg.transform);

					//correcting position depends of order:
					Vector3 localPos = areasData [i].areaImage.transform.position;
					localPos.z = -1 - i * 0.1f;
					areasData [i].areaImage.transform.position = localPos;
				}
			}

			Destroy(spriteCollectionBlankContainer);

			if(oWorkArea == null) {
				Dbg.LogDevWarning ("Need set work area on backend !!!", "missing work area", "TaskScript.CreateTaskAreas", false);
			}
		}

	    private GameObject CreateSunSpriteArea(string areaName, Task.Area areaData, float yOffset = 0, Color spriteColor = default(Color)) {

	        SunSprite spr = SunSprite.CreateSpriteFromCollection(areaName, transform, areaData.rect.size, "FrameCollection",
	            "primitiv_9s", true, false, 0,1, TaskUtils.Anchor.MiddleCenter, false);
	        spr.Color = spriteColor;

	        GameObject go = spr.gameObject;
	        float yAreaCenter = yOffset - areaData.rect.size.y / 2;

	        go.transform.localPosition = new Vector3 (0, yAreaCenter, -1);

			go.AddComponent<ItemAnim> ();
	        return go;
	    }

		protected void StopLoadingProcess(bool isPause = false) {
			CyvibexController.StopLoadingProcess ();
			SetPause (isPause);
		}

		public string GetVoiceOverWordsAnim(float time) {
			for(int i = 0; i < CurrentTask.voiceoverTsDatas.Length; ++i) {
				Task.VoiceoverData voiceoverTsData = CurrentTask.voiceoverTsDatas[i];
				if(time >= voiceoverTsData.startTime && time <= voiceoverTsData.endTime) {
					float timeLenItem = (voiceoverTsData.endTime  - voiceoverTsData.startTime) / voiceoverTsData.word.Length;
					for(int k = 0; k < voiceoverTsData.word.Length; ++k) {
						float endTimeItem = voiceoverTsData.startTime + timeLenItem * ( k + 1);
						float startTimeItem = voiceoverTsData.startTime + timeLenItem * k;
						if(time >= startTimeItem && time < endTimeItem) {
							CurrentTask.voiceoverTsDatas[i].curCharIdx = k;
							string currAnimName = GetSpeakAnim(voiceoverTsData.word[k]);
							if(!String.IsNullOrEmpty(currAnimName) && currAnimName != animNamePrev) {
								animNamePrev = currAnimName;
								if(currAnimName != "-") {
									return currAnimName;
								}
							}
						}
					}
				}
			}
			animNamePrev = "";
			return "";
		}

		private string animNamePrev = "";
		private string GetSpeakAnim(Char speakCh) {
			string result = "-";
			if(Localization.Translate ("speak_a_str").IndexOf(speakCh) > -1) {
				result = "speakA";
			} else if(Localization.Translate ("speak_o_str").IndexOf(speakCh) > -1) {
				result = "speakO";
			} else if(Localization.Translate ("speak_z_str").IndexOf(speakCh) > -1) {
				result = "speakZ";
			}
			return result;
		}

		#region  ------------- Custom screens here --------------

		protected void CreateBgMusicCheckBox(bool isMusicScene = false) {
			Vector2 checkBoxSize = new Vector2 (ScreenWidth * 0.95f, 45f);
			CheckBoxWithLabel checkBox = CheckBoxWithLabel.CreateObj ("CheckBoxWithLabel", transform, checkBoxSize,
				Localization.Translate ("PlaySelectedMusic"), default(Color));
			checkBox.SubscribeToToggleCheck (OnToggleSomeCheckBox, ForceBgMusicFlag);
			checkBox.transform.localPosition = new Vector3 (0, -padding * (isMusicScene ? 31.5f : 30f), -padding * 10f);
			if(Settings.HasFlag (ForceBgMusicFlag)) {
				checkBox.Check ();
			} else {
				checkBox.Uncheck ();
			}
		}

		protected void OnToggleSomeCheckBox(bool isCheck, string flag) {
			if(flag == ForceBgMusicFlag) {
				Settings.SetFlag (flag, isCheck);
			}
		}

		public static GameObject CreateAreaScrollPrefab() {
			if(prefAreaScroll == null) {
				prefAreaScroll = SunSprite.CreateSpriteFromCollection ("BlankBackground", null, Vector2.one * 64f, "FrameCollection",
					"score_frame", false, false, 0.5f, 1f, TaskUtils.Anchor.MiddleCenter, false).gameObject;
				prefAreaScroll.transform.localPosition = new Vector3 (-ScreenHeight, ScreenHeight * 2f, 0);
			}
			return prefAreaScroll;
		}
		#endregion
	       
	    private readonly float panelHeightMin = padding * 11;
		#endregion

		#region ----------------------- PROPERTIES ----------------------------
	        
		public bool IsPaused {
			get {
				return _pause;
			}
		}

		public bool IsShowBiblePanelImmediately {
			get {
				return !string.IsNullOrEmpty (_lesson.btCourse) && User.IsShowBiblePanel && !Cyvibex.Common.Features.HasFlag ("firstTaskIsBibleText");
			}
		}
		#endregion
	}


}
