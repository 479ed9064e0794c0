/*
 * Builds and runs one lesson inside the scene graph. CreateInstance registers the component as
 * CyvibexController._LessonScene and calls CreateObj, which resolves the lesson, loads or creates
 * its result and gets submit/verify flags. InitializeScene then loads the lesson JSON, builds
 * navigation and a hidden "Task" container, and either opens the info screen or jumps straight to
 * a task. Each task is shown through StartTask, DoStartTask and DoLoadingTask, which first tear
 * down the previous task with CleanupTask; CleanupTask saves that task's result through
 * BeforeLeavingTask. Shared state lives in statics such as LessonResult.currentLessonResult,
 * Scores.currLangScores and CyvibexController fields, and DestroyInstance clears them when the
 * lesson ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Cyvibex.Common;
using Cyvibex.Handlers;
using Cyvibex.IO;
using Cyvibex.L10n;
using Cyvibex.Models;
using Cyvibex.Models.Results;
using Cyvibex.Models.Tasks;
using Cyvibex.TaskBehaviours;
using Cyvibex.TaskScripts;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Utils;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Cyvibex.Scenes
{
	/// <summary>
	/// A scene that is loaded when a Lesson is started. Lesson objects and data are stored here.
	/// </summary>
	public class LessonScene : GenericScene
	{
		/// <summary>
		/// Lesson being played, assigned in CreateObj from the lesson number; most methods use it
		/// without a null check once the scene exists.
		/// </summary>
		public Lesson lesson;

		/// <summary>
		/// Info or result screen shown in place of a task. DoShow creates it after CleanupTask has
		/// destroyed any earlier one, so at most one exists at a time.
		/// </summary>
		private DisplayLessonScreen lessonScreen;

		/// <summary>
		/// Container for the active task: InitSceneObjects gives it a CurrentTask component, and
		/// DoLoadingTask adds a TaskBehaviour for each task. ShowingTask reports its activeSelf
		/// flag.
		/// </summary>
		private GameObject taskObj;
		/// <summary>
		/// Container holding a prepared preview of a task. When the next task is the previewed one,
		/// DoLoadingTask swaps names and positions with taskObj instead of building a new
		/// behaviour.
		/// </summary>
		private GameObject previewTaskObj;

		public ThumbnailsWidgetBase thumbnailsWidget;

		public GameObject systemSceneBackGrdObj;
		public bool isRegularLessonCreated;

		public int lastAllAdditionalScore;
		/// <summary>
		/// Set to true whenever a fresh LessonResult is started, either directly in
		/// CheckLessonResult or after the user picks replay in ResultDialogClick.
		/// </summary>
		public bool isCreateNewResult;
		/// <summary>
		/// Universal score already stored for the lesson, read only when no local result file
		/// exists; a value above zero leads to the replay dialog.
		/// </summary>
		public int lastCurrLessonScore;
		/// <summary>
		/// Rotated banner shown while the lesson is submitted but not yet verified; only
		/// ShowSubmittedLabel creates or removes it.
		/// </summary>
		private SunSprite submittedLabel;

		[HideInInspector]
		public string nameBaseTumbN = "";
		public Hashtable notDoneTasksAutoTestList = new Hashtable();

		/// <summary>
		/// History of shown task IDs, pushed each time DoLoadingTask loads a task and read back
		/// through TasksStackPop.
		/// </summary>
		private Stack<int> tasksStack = new Stack<int>();

		public string infoStr = "";

		public DisplayLessonScreen LessonScreen
		{
			get { return lessonScreen; }
			set { lessonScreen = value; }
		}

		/// <summary>
		/// Keeps task loads from overlapping: set when StartTask begins a load, cleared when
		/// DoLoadingTask ends or StopTaskStarting aborts it.
		/// </summary>
		private bool isLoadingTask = false;
		/// <summary>
		/// Screenshot quad and texture that cover the screen during a Norm transition; freed once
		/// the new task exists or the load is stopped.
		/// </summary>
		private GameObject scrShotSprite = null;
		/// <summary>
		/// Coroutine handles are kept so StopTaskStarting can stop a load at either stage.
		/// </summary>
		private Coroutine doStartTaskCo = null;
		private Texture2D scrShotTex = null;
		/// <summary>
		/// Voice-over download started by the last task load; StopTaskStarting stops its audio
		/// download.
		/// </summary>
		private DownloadScript downloadScript = null;

		private Coroutine doLoadingTaskCo = null;


		/// <summary>
		/// Index of the task that was current when BeforeLeavingTask last ran.
		/// </summary>
		public int taskIdxPrev = -1;

		/// <summary>
		/// When true, BeforeLeavingTask saves the task result; when false it only moves the
		/// additional score to the global total. CleanupTask passes the inverse to the behaviour's
		/// CleanUp and then sets it back to true, so false lasts for one teardown.
		/// </summary>
		public bool isSaveResult = true;

		/// <summary>
		/// Consecutive duplicates are not stored: pushing 5, 5, 7 leaves 5 and 7 on the stack, so
		/// reloading the same task does not grow the history.
		/// </summary>
		public void TasksStackPush(int taskId)
		{
			if (tasksStack.Count == 0 || tasksStack.Peek() != taskId)
			{
				tasksStack.Push(taskId);
			}
		}

		/// <summary>
		/// Steps back one task: the first Pop drops the entry for the task being shown, and the
		/// second removes and returns the one before it. With 3, 5, 7 on the stack it returns 5 and
		/// leaves 3; with only 7 it returns -1. It reaches the stack through
		/// CyvibexController._LessonScene, not through this instance.
		/// </summary>
		public int TasksStackPop
		{
			get
			{
				CyvibexController._LessonScene.tasksStack.Pop();
				if (CyvibexController._LessonScene.tasksStack.Count <= 0)
				{
					return -1;
				}
				else
				{
					return CyvibexController._LessonScene.tasksStack.Pop();
				}
			}
		}

		/// <summary>
		/// Creates the scene object at the local origin under parentTrf and builds the lesson.
		/// FinalizeCreateObj can run later from a flag-fetch callback, so the returned scene may
		/// not be fully set up yet.
		/// </summary>
		public static LessonScene CreateInstance(Transform parentTrf, int lessonNumber)
		{
			GameObject goLessonScene = new GameObject("LessonScene");
			goLessonScene.transform.SetParent(parentTrf);
			goLessonScene.transform.localPosition = Vector3.zero;

			LessonScene lessonScene = goLessonScene.AddComponent<LessonScene>();

			// The static reference is assigned before CreateObj runs because the lesson setup and
			// its callbacks reach this scene through CyvibexController._LessonScene.
			CyvibexController._LessonScene = lessonScene;
			lessonScene.CreateObj(lessonNumber);
			return lessonScene;
		}

		/// <summary>
		/// Does nothing when no scene is registered. Otherwise it cleans up the current task, which
		/// saves its result, clears the chat room for chat lessons, drops the static current result
		/// and nulls the controller references. cleanFlags=false leaves
		/// lesson.showCantReadHiddenTasks as it was.
		/// </summary>
		public static void DestroyInstance(bool cleanFlags = true)
		{
			if (CyvibexController._LessonScene != null && CyvibexController._LessonScene.gameObject != null)
			{
				if (cleanFlags)
				{
					CyvibexController._LessonScene.lesson.showCantReadHiddenTasks = false;
				}
				CyvibexController._LessonScene.CleanupTask();

				if (CyvibexController._LessonScene.lesson.HasChat)
				{
					DBUtils.ClearChatRoom();
				}

				LessonResult.currentLessonResult = null;
				TaskUtils.DestroyTrf(CyvibexController._LessonScene.transform);
				CyvibexController._LessonScene = null;
				CyvibexController._LessonNavigation = null;
			}
		}

		void OnDestroy()
		{
		}

		void OnEnable()
		{
			// Subscribed only while enabled; OnDisable removes the handler so a disabled or
			// destroyed scene is not called.
			AppStateController.OnAppStateChangeEvent += OnApplicationStateChange;
		}

		void OnDisable()
		{
			AppStateController.OnAppStateChangeEvent -= OnApplicationStateChange;
		}

		private void OnApplicationStateChange(bool isBackground, string flavor)
		{
			// Going to background with a task container present saves the task result locally and
			// marks auto-testing as interrupted.
			if (isBackground && taskObj != null)
			{
				if (User.IsUserVELVATIX)
				{
					LessonResult.SaveTaskResultToLocal();
				}
				else
				{
					LessonResult.SaveTaskResultToLocal();
				}
				AutoTest.isInterupt = true;
			}
		}

		/// <summary>
		/// Handles the replay dialog opened by CheckLessonResult: button 0 starts a fresh
		/// LessonResult for the lesson, button 1 returns home, and the dialog is closed for any
		/// button.
		/// </summary>
		private void ResultDialogClick(int btnId)
		{
			if (btnId == 0)
			{
				Dbg.LogDebug("ResultDialogClick  CurrentLangTotalScore = " + Scores.currLangScores.CurrentLangTotalScore. ToString() + " - "+lastCurrLessonScore.ToString()+" = "+(Scores.currLangScores.CurrentLangTotalScore - lastCurrLessonScore).ToString(), Color.green);
					LessonResult.CreateNewLessonResult(lesson.number);
				isCreateNewResult = true;
			}
			if (btnId == 1)
			{
				CyvibexController._LessonNavigation.GoHome();
			}

			DialogM.DestroyObj(false);
		}

		/// <summary>
		/// Acts only when no result is loaded yet. Returns true when a local result is read;
		/// otherwise it creates a new result or asks first. For example, a stored score of 40 with
		/// LoadAllFromWeb off opens the replay dialog, while a score of 0 creates the result at
		/// once; both return false.
		/// </summary>
		private bool CheckLessonResult()
		{
			bool res = false;

			if (lesson != null && LessonResult.currentLessonResult == null)
			{
				if (LessonResult.ReadFromLocalByLesson(lesson.number))
				{
					res = true;
				}
				else
				{
					lastCurrLessonScore = Scores.currLangScores.GetUniversalScoreByLessonNum(lesson.number);
					Dbg.LogDebug("Lesson CreateObj  currLessonScore = " + lastCurrLessonScore.ToString(), Color.green);
					if (lastCurrLessonScore > 0 && !Settings.LoadAllFromWeb)
					{
						string[] dialogButonTitles = {L10n.Localization.Translate("ReplayLesson"), L10n.Localization.Translate("Cancel")};
						if (DialogM.Show("info", L10n.Localization.Translate("NoLessonResult"),
							L10n.Localization.Translate("NoLessonResultDescription"),
							dialogButonTitles, false, false, false))
						{
							DialogM.SubscribeToButtonClick(ResultDialogClick);
						}
					}
					else
					{
						isCreateNewResult = true;
						LessonResult.CreateNewLessonResult(lesson.number);
					}
				}
			}
			return res;
		}

		/// <summary>
		/// Resets the current task, checks the result and, for regular lessons, shows the progress
		/// indicator and sets the music state. A VELVATIX student fetches flags from DBUtils only
		/// when the activity listener is not running, cannot be started, and the lesson is not yet
		/// verified; otherwise the flags come from User. Teachers and system lessons get false for
		/// both.
		/// </summary>
		private void CreateObj(int lessonNumber)
		{
			lesson = Lesson.GetLessonByNumber(lessonNumber);
			lesson.ResetCurrentTask();
			
			bool isLessonResultReaded = CheckLessonResult();
			
			if (!lesson.isSystem)
			{
				isRegularLessonCreated = true;
				ScorePanel.ShowLessonProgressInd(true);
				CyvibexController.backgrdMusicController.FixMusicOnState();
			}
			if (User.IsUserVELVATIX && !User.IsTeacher && !lesson.isSystem )
			{
				if (!User.IsRunStudentActivityListener && !User.RunStudentActivityListener() && !lesson.isVerified)
				{
					DBUtils.GetStudentLessonFlags(lesson.number,
						(submit, verify) =>
						FinalizeCreateObj(isLessonResultReaded, submit, verify));
				}
				else
				{
					FinalizeCreateObj(isLessonResultReaded, User.IsSubmittedLesson(lesson.number), User.IsVerifiedLesson(lesson.number));
				}
			}
			else
			{
				FinalizeCreateObj(isLessonResultReaded, false, false);
			}
		}

		/// <summary>
		/// Applies the flags and reads the stored score and result JSON into LessonResult before
		/// InitializeScene starts loading. When a local result was read but the level score for
		/// this lesson is 0, the result is saved and its score added to the language total and star
		/// panel.
		/// </summary>
		private void FinalizeCreateObj(bool isLessonResultReaded, bool isSubmitted = false, bool isVerified = false)
		{
			if (User.IsDnldValid)
			{
				lesson.isSubmitted = isSubmitted;
				lesson.isVerified = isVerified;

				ShowSubmittedLabel(lesson.isSubmitted && !lesson.isVerified);

				LessonResult.currUserScoresJsonStrNew = Storage.ReadString(LessonResult.UserScoresPath);
				LessonResult.lessonResultJsonLast = Storage.ReadString(LessonResult.GetStorageResultPath(lesson.number));
			}
			InitializeScene();

			if (isLessonResultReaded)
			{
				if (Scores.currLangScores.GetLessonScoresAndIsDoneForCurrLevel(lesson.number).score == 0)
				{
					LessonResult.currentLessonResult.SaveToLocal();
					Scores.currLangScores.CurrentLangTotalScore += LessonResult.currentLessonResult.score;
					if (StarScorePanel.Instance!= null)
						StarScorePanel.Instance.SetScoreText(Scores.TotalScores, false);
				}
			}
			LessonResult.CheckTasksVersion(lesson);

		}

		/// <summary>
		/// Creates the banner once, only for non-system lessons, and destroys it when show is
		/// false. A true call while it exists, or a false call when none exists, does nothing.
		/// </summary>
		private void ShowSubmittedLabel(bool show)
		{
			if (submittedLabel == null && show && !lesson.isSystem)
			{
				float hght = 80f;
				// Yellow strip twice the screen width, 80 units high, turned 45° and placed 120
				// units in from the top-left corner, one z step in front of the top bar.
				submittedLabel = SunSprite.CreateSpriteFromCollection("Submitted Label", transform,
					new Vector2(2*CyvibexController.ScreenWidth, hght),
					"FrameCollection", "primitiv_9s", false, false, anchor : TaskUtils.Anchor.MiddleCenter);
				submittedLabel.Color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.Yellow];
				var note = UTextCreate.CreateUiTextGO(submittedLabel.gameObject, "Note");
				note.TextContainerSize = new Vector2(180, hght);
				note.color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.Red];
				note.FontSize(20, 30);
				note.text = Localization.Translate("verificationLabel");
				submittedLabel.transform.localEulerAngles = new Vector3(0, 0, 45);
				submittedLabel.transform.localPosition = new Vector3(-CyvibexController.ScreenWidth / 2 + 120,
					CyvibexController.ScreenHeight / 2 - 120,
					CyvibexController.topBarPosZ+1);
			}
			else if (!show && submittedLabel != null)
			{
				Destroy(submittedLabel.gameObject);
				submittedLabel = null;
			}
		}

		/// <summary>
		/// Shows the loading indicator, then takes one of two paths. A pending jump (jumpToLessonNo
		/// non-zero and jumpToTaskId at least 0) loads the JSON and hands it to JumpToTask;
		/// otherwise the JSON is applied, scene objects are built and StartLesson opens the info
		/// screen. Both paths clear the jump fields.
		/// </summary>
		private void InitializeScene()
		{
			CyvibexController.ActivateLoadingProcess();
			CyvibexController.ShowLoadingIndicatorSimple();

			if (CyvibexController.mainScript.jumpToLessonNo != 0 && CyvibexController.mainScript.jumpToTaskId >= 0)
			{
				// The lesson number is cleared before the load, but jumpToTaskId is read inside
				// the callback and cleared only after JumpToTask has used it.
				CyvibexController.mainScript.jumpToLessonNo = 0;

				lesson.GetLessonJson(delegate(string jsonStr)
				{
					JumpToTask(jsonStr, CyvibexController.mainScript.jumpToTaskId);
					CyvibexController.mainScript.jumpToTaskId = 0;
				});
			}
			else
			{
				// The requested task ID is handed to LessonScoreStars before the jump fields are
				// cleared.
				LessonScoreStars.jumpToTaskId = CyvibexController.mainScript.jumpToTaskId;
				CyvibexController.mainScript.jumpToLessonNo = 0;
				CyvibexController.mainScript.jumpToTaskId = 0;
				if (lesson == null)
				{
					Debug.LogWarning("No current lesson found, loading lesson list.");
					CyvibexController.LoadHome(false, true);
				}
				else
				{
					lesson.isPart = false;
					// isPart is reset before the JSON is requested, so this path always loads the
					// whole lesson.
					lesson.GetLessonJson(delegate (string jsonStr)
					{
						if (string.IsNullOrEmpty(jsonStr))
						{
							DownloadScript.DownloadFailedCheckNetworkMessage("empty json");
						}
						else if (!lesson.UpdateFromJson(jsonStr))
						{
							Debug.LogWarning("Damaged lesson JSON!!");
							CyvibexController.LoadHome(false, true);
						}
						else if (this.gameObject != null)
						{
							InitSceneObjects();
							StartLesson();
						}
					});
				}
			}
			if (lesson != null && !lesson.isSystem)
			{
				// 0 in HomeScene.lessonNumberLast means it has not been read from Settings yet;
				// Settings is written only when the lesson number differs.
				if (HomeScene.lessonNumberLast == 0)
				{
					HomeScene.lessonNumberLast = Settings.LessonNumScrollLast;
				}
				if (lesson.number != HomeScene.lessonNumberLast)
				{
					Settings.LessonNumScrollLast = HomeScene.lessonNumberLast = lesson.number;
				}
			}

			if (User.IsUserVELVATIX && lesson.HasChat && !User.IsTeacher)
			{
				DBUtils.GetChatRoomForLesson(lesson);
			}
		}

		/// <summary>
		/// Runs only after the lesson JSON has been applied. It marks the result's tasks verified
		/// for a verified lesson, binds the navigation bar and a new LessonNavigation to the
		/// lesson, and creates the container that DoLoadingTask fills.
		/// </summary>
		private void InitSceneObjects()
		{
			if (User.IsDnldValid && lesson.isVerified)
			{
				var currentLessonResult = LessonResult.currentLessonResult;
				if (currentLessonResult != null) 
					currentLessonResult.SetTasksVerified();
			}

			CyvibexController._NavigationBar = NaviBar.Instance;
			CyvibexController._NavigationBar.lesson = lesson;

			CyvibexController._LessonNavigation = gameObject.AddComponent<LessonNavigation>();
			CyvibexController._LessonNavigation.Init(lesson, transform);

			taskObj = new GameObject("Task");
			taskObj.transform.SetParent(transform);
			taskObj.transform.localPosition = new Vector3(0f, 0f, 0f);
			taskObj.AddComponent<CurrentTask>();
			// Stays inactive until a task load or cleanup turns it on.
			taskObj.SetActive(false);

			Task.LoadTasksViews();
			// Starting with no preview makes the first DoLoadingTask always build a new behaviour.
			previewTaskObj = null;

		}

		private void StartLesson(bool bForce = false)
		{
			// In the new unload mode the lesson starts at once; otherwise a coroutine starts it
			// and then unloads unused assets.
			if (CyvibexController.unloadUnusedAssetsNewMode)
			{
				DoStartLesson();
			}
			else
			{
				
				StartCoroutine(DoStartLessonIe(bForce));
			}
		}

		/// <summary>
		/// Starts the lesson, waits briefly, polls the unload operation every frame until it ends,
		/// and then issues one more unload.
		/// </summary>
		private IEnumerator DoStartLessonIe(bool bForce)
		{
			DoStartLesson();

			var op = Resources.UnloadUnusedAssets();
			yield return new WaitForSeconds(0.01f);

			while (!op.isDone)
			{
				yield return 0;
			}
			Resources.UnloadUnusedAssets();

			yield return null;
		}

		/// <summary>
		/// Clears the lesson's new flags and records the start time. For regular lessons it resets
		/// last-task tracking and sends a startLesson event with score data from the current
		/// result, or 0 when there is none. Sticker-scene lessons go straight to task 0 and skip
		/// the score refresh; other lessons open the info screen and then refresh the star and
		/// diamond panels.
		/// </summary>
		private void DoStartLesson()
		{
			lesson.IsNew = false;
			lesson.IsNewlyPublished = false;
			Lesson.SavePreviouslyPublishedList();

			lesson.lessonStartTime = Time.time;
			var res = LessonResult.currentLessonResult;
			int score = 0;
			int additionalScore = 0;
			bool lessonIsDone = LessonResult.IsDoneOrEmpty(lesson.number);
			if (res != null)
			{
				score = res.score;
				additionalScore = res.additionalScore;
			}

			if (!lesson.isSystem)
			{
				Settings.LastTaskId = 0;
				Settings.LastLessonId = lesson.number;
				Main.lastActiveTask = 0;
				Main.lastActiveTaskType = "";
				Main.lastActiveLesson = lesson.number;
				Main.LessonStarted(lesson);
				var comparams = new Dictionary<string, object>
				{
					{"lessonID", lesson.number.ToString()},
					{"language", lesson.language},
					{"level", Settings.LevelOfDifficulty},
					{"lessonScore", score},
					{"lessonIsDone", lessonIsDone ? "true" : "false"},
					{"additionalScore", additionalScore},
					{"teamTag", lesson.CurrentTag},
				};
				// Optional keys: btLessonID is added only when the lesson has one, and replays
				// only when it is above 0.
				if (!string.IsNullOrEmpty(lesson.GetBTIdString))
				{
					comparams.Add("btLessonID", lesson.GetBTIdString);
				}

				var replays = lesson.replays;
				if (replays > 0)
				{
					comparams.Add("replays", replays);
				}

				Main.SendEvent("startLesson", comparams);
			}

			nameBaseTumbN = "L" + lesson.Index.ToString() + "_Task_";

			PlayLessonBackgrdMusic(lesson.backgroundMusicName);

			// Sticker scenes have no info screen and start at task index 0 with no transition.
			if (lesson.isStickersScene)
			{
				CyvibexController._LessonNavigation.GoToTask(0, false, false, CyvibexController.TransitionMode.Empty, false);
				return;
			}
			else
			{
				ShowLessonInfo(CyvibexController.TransitionMode.Norm);
			}
			lesson.ResetCurrentTask();

			if (res != null)
			{
				res.UpdateScoreAndIsDone(false, false);
					StarScorePanel.Instance.SetScoreText(Scores.TotalScores, false);
				StarScorePanel.Instance.UpdateScore();
			}
			DiamondScorePanel.Instance.UpdateScore();

		}

		/// <summary>
		/// Плей фоновой музыки урока (если не запрещено). Используется lesson.backgroundMusicName.
		/// </summary>
		/// <param name="lessonMusicName">lesson.backgroundMusicName</param>
		private void PlayLessonBackgrdMusic(string lessonMusicName)
		{
			// With the force flag set, the method returns without changing the music.
			if (Settings.HasFlag(CyvibexController.ForceBgMusicFlag))
			{
				return;
			}

			var tagBgMusicPath = lesson.GetTagProp().bgMusicPath;
			
			// The lesson's own file comes first and is joined to its audio path, so "x.mp3" with
			// audiosPath "a/" gives "a/x.mp3". Without one, the tag's bgMusicPath is used, and
			// with neither an empty path is passed on.
			string lessonMusic = string.IsNullOrEmpty(lessonMusicName) ? 
				(string.IsNullOrEmpty(tagBgMusicPath) ? string.Empty : tagBgMusicPath) :
				lesson.audiosPath + lessonMusicName;

			CyvibexController.backgrdMusicController.PlayBackgrdMusicByPath(lessonMusic);
		}

		/// <summary>
		/// Aborts a task load in progress: stops both coroutines, removes the screenshot quad and
		/// stops any voice-over download, then clears isLoadingTask so the next StartTask can run.
		/// </summary>
		public void StopTaskStarting()
		{
			if (doStartTaskCo != null)
			{
				StopCoroutine(doStartTaskCo);
				doStartTaskCo = null;
			}

			if (doLoadingTaskCo != null)
			{
				StopCoroutine(doLoadingTaskCo);
				doLoadingTaskCo = null;
			}

			if (scrShotSprite != null)
			{
				Destroy(scrShotSprite);
			}

			if (downloadScript != null)
			{
				downloadScript.StopDownloadingAudio();
			}

			isLoadingTask = false;
			CyvibexController.StopLoadingProcess();
		}

		/// <summary>
		/// Audio is unpaused first. While a load is running the call returns without loading
		/// anything, so requests made during a load are dropped, not queued.
		/// </summary>
		public IEnumerator StartTask(int taskIdx, CyvibexController.TransitionMode transMode, bool isShowDonePanel)
		{
			CyvibexController.soundControl.UnPauseAudio();
			if (!isLoadingTask)
			{
				isLoadingTask = true;
				doStartTaskCo = StartCoroutine(DoStartTask(taskIdx, transMode, isShowDonePanel));
				yield return doStartTaskCo;
			}
			doStartTaskCo = null;
		}

		/// <summary>
		/// start task with index as current
		/// </summary>
		/// <param name="taskIdx"></param>
		/// <returns></returns>
		public IEnumerator DoStartTask(int taskIdx, CyvibexController.TransitionMode transMode, bool isShowDonePanel)
		{
			// Audio from the previous task is stopped before any transition starts.
			if (CyvibexController.soundControl)
			{
				CyvibexController.soundControl.StopAudio();
			}
			if (CyvibexController.voiceOverAudio)
			{
				CyvibexController.voiceOverAudio.StopAudio();
			}

			// Movie mode forces no transition, which also skips the screenshot.
			if (CyvibexController.IsMovieMode)
			{
				transMode = CyvibexController.TransitionMode.None;
			}
			CyvibexController.ActivateLoadingProcess();
			if (transMode == CyvibexController.TransitionMode.Norm)
			{
				// Waiting for the end of the frame lets the capture include the fully rendered
				// previous screen. The quad is placed at z -350 under this scene.
				yield return new WaitForEndOfFrame();
				scrShotTex = TextureUtils.GetScreenshot();
				if (scrShotTex != null)
				{
					scrShotSprite = scrShotSprite = TaskUtils.CreateSpriteQuad(scrShotTex, new Vector2(CyvibexController.ScreenWidth, CyvibexController.ScreenHeightUnSafe), null, "");
					scrShotSprite.transform.SetParent(transform);
					Vector3 pos = scrShotSprite.transform.position;
					pos.x = -1f;
					pos.y = 1f;
					pos.z = -350.0f;
					scrShotSprite.transform.position = pos;
				}
			}

			GetCurrentTaskScript();

			// Empty mode shows no transition screen; every other mode shows it before the load
			// starts.
			if (transMode != CyvibexController.TransitionMode.Empty)
			{
				TransitionScreen.Instance.Show(false);
				yield return null;
			}

			doLoadingTaskCo = StartCoroutine(DoLoadingTask(taskIdx, 0.0f, isShowDonePanel));
			yield return doLoadingTaskCo;
			if (TransitionScreen.isGameObject)
			{
				TransitionScreen.Instance.Hide(0.4f);
			}
			doStartTaskCo = null;
		}

		/// <summary>
		/// Performs the switch: removes the info/result screen and the old task, makes taskIdx
		/// current and pushes its ID. Without a matching preview it attaches a new TaskBehaviour,
		/// waits for loading to end, binds the script and starts it; with a matching preview it
		/// swaps the two containers. It then fetches the voice-over, releases memory and clears the
		/// loading flags.
		/// </summary>
		private IEnumerator DoLoadingTask(int taskIdx, float delay = 0.0f, bool isShowDonePanel = true)
		{
			bool isLoadingFail = false;

			lesson.GetCurrentTaskIndex();

			// The old task is cleaned up before SetTaskByInxAsCurrent because CleanupTask saves
			// the result of whichever task is still current.
			CleanupResultInfo();
			CleanupTask();

			if (delay > 0.0f)
			{
				yield return new WaitForSeconds(delay);
			}

			lesson.SetTaskByInxAsCurrent(taskIdx);
			Task task = lesson.GetTaskByIndex(taskIdx);
			Task.CurrentTask = task;

			// An index with no task ends here. Every loading flag is reset by hand because yield
			// break skips the reset at the end.
			if (task == null)
			{
				Debug.LogWarning("!!! no current task  -> LoadHome");
				isLoadingFail = true;
				CyvibexController.LoadHome(false, true);
				isLoadingTask = false;
				CyvibexController.StopLoadingProcess();
				CyvibexController.HideLoadingIndicatorSimple();
				doLoadingTaskCo = null;
				yield break;
			}
			// This runs only when a task was found. Other failures are acted on after loading ends.
			CurrentTask taskObjComp = taskObj.GetComponent<CurrentTask>();
			taskObjComp.task = task;
			TasksStackPush(taskObjComp.task.taskId);

			TaskBehaviour previewTaskBh = null;
			if (previewTaskObj != null)
			{
				previewTaskBh = previewTaskObj.GetComponent<TaskBehaviour>();
			}

			Task previewTask = previewTaskObj != null ? previewTaskObj.GetComponent<CurrentTask>().task : null;

			//If this is not the first lesson, which means this is the scene enter, or preview will lead this to recreate.
			if (previewTaskObj == null || task != previewTask)
			{
				CleanupPreviewTask();

				float elapsedTime = 0.0f;

				// The behaviour type comes from the task type by naming convention. For example, a
				// type written as "drag-drop" in camel case maps to a name like
				// Cyvibex.TaskBehaviours.TaskDragDropBehaviour. Unknown types fall back to
				// TaskErrorBehaviour.
				Type tbType = Type.GetType("Cyvibex.TaskBehaviours.Task" + task.type.ToCamelCase() + "Behaviour");

				if (tbType == null)
				{
					tbType = Type.GetType("Cyvibex.TaskBehaviours.TaskErrorBehaviour");
				}

				(taskObj.gameObject.AddComponent(tbType) as TaskBehaviour).InitTb();

				CyvibexController._NavigationBar.ResetButtonsMode();

				// Polls once per frame while loading is active. More than 120 seconds counts as a
				// failure, which sends the user home after the swap code below.
				while (CyvibexController.mainScript.IsLoadingProcessActive())
				{
					yield return null;
					elapsedTime += Time.deltaTime;
					if (elapsedTime > 120.0f)
					{
						break;
					}
				}

				if (elapsedTime > 120.0f)
				{
					Debug.LogWarning("!!! Can't load task object! -> LoadHome");
					isLoadingFail = true;
				}

				if (elapsedTime > 2.0f)
				{
					elapsedTime = 2.0f;
				}

				// The script is read only after the wait, handed to navigation and told whether to
				// show the done panel when finished.
				TaskScript taskScript = CyvibexController._LessonScene.GetCurrentTaskScript();
				CyvibexController._LessonNavigation.currentTaskScrpt = taskScript;
				taskScript.isShowDonePanelOnDone = isShowDonePanel;

				// The transition screenshot is freed once the new task's behaviour exists.
				if (scrShotTex != null)
				{
					Destroy(scrShotTex);
				}
				if (scrShotSprite != null)
				{
					Destroy(scrShotSprite);
				}

				StarScorePanel.Instance.SetScoreText(Scores.TotalScores, false);
				DiamondScorePanel.Instance.SetScoreText(Scores.TotalAdditionalScores, false);

				// Waits until the done panel is hidden and the task has been started by
				// HideTransitionScreen.
				yield return StartCoroutine(HideTransitionScreen());

			}
			//If the next task is the same with the task that has been previewed, show the task directly
			else
			{
				// The containers trade roles: the one named "PreviewTask" becomes "Task" at z 0,
				// and the other is renamed and moved to z 1000. The preview's Canvas is removed,
				// and its script is unpaused and set as the task, with no new behaviour built.
				if (previewTaskObj.name == "PreviewTask")
				{
					taskObj.name = "PreviewTask";
					taskObj.transform.localPosition = new Vector3(0, 0, 1000.0f);
					previewTaskObj.name = "Task";
					previewTaskObj.transform.localPosition = new Vector3(0, 0, 0);

					TaskScript taskScript;
					UnityEngine.Object.Destroy(previewTaskObj.GetComponent<Canvas>());

					taskScript = previewTaskObj.GetComponentInChildren<TaskScript>();

					if (taskScript != null)
					{
						taskScript.SetPause(false);
						taskScript.SetTask();
					}
				}
				else
				{
					taskObj.name = "Task";
					taskObj.transform.localPosition = new Vector3(0, 0, 0);

					previewTaskObj.name = "PreviewTask";
					previewTaskObj.transform.localPosition = new Vector3(0, 0, 1000.0f);

					TaskScript taskScript = CyvibexController._LessonScene.GetCurrentTaskScript();
					if (taskScript != null)
					{
						taskScript.SetPause(false);
						taskScript.SetTask();
					}
				}

			}

			// A failed load sends the user home. Otherwise a voice-over path starts an audio
			// download; its callback destroys the previous voice-over source, installs the new one
			// and routes it to the voice mixer group.
			if (isLoadingFail)
			{
				CyvibexController.LoadHome(false, true);
			}
			else if (task.voiceoverAudioPath != null)
			{
				downloadScript = Storage.GetAudioSource(task.voiceoverAudioPath,
					source =>
					{
						if (CyvibexController.voiceOverAudio.audioSource != null)
						{
							CyvibexController.voiceOverAudio.audioSource.Destroy();
						}
						CyvibexController.voiceOverAudio.audioSource = source;
						if (CyvibexController.voiceOverAudio.audioSource == null)
						{
							Debug.LogWarning("Storage.GetAudioSource return NULL!");
							return;
						}
						CyvibexController.voiceOverAudio.audioSource.outputGroup =
							CyvibexController.soundControl.voiceGroup;
				});
			}

			// Assets and managed memory are released after every task switch, before the loading
			// flags are cleared.
			Resources.UnloadUnusedAssets();
			System.GC.Collect();
			System.GC.WaitForPendingFinalizers();

			isLoadingTask = false;
			CyvibexController.HideLoadingIndicatorSimple();
			doLoadingTaskCo = null;
		}

		/// <summary>
		/// Waits for the transition screen's reward and done panel to hide, starts the current task
		/// with RunTaskSafe(true), hides the transition screen over 0.4 seconds and ends the
		/// loading process.
		/// </summary>
		private IEnumerator HideTransitionScreen()
		{
			TaskScript taskScript = GetCurrentTaskScript();

			if (TransitionScreen.isGameObject != null)
				yield return StartCoroutine(TransitionScreen.Instance.HideRewardAndDonePanel());
			else
				yield return null;

			if (taskScript != null)
			{
				taskScript.RunTaskSafe(true);
			}
			if (TransitionScreen.isGameObject != null)
				TransitionScreen.Instance.Hide(0.4f);

			CyvibexController.StopLoadingProcess();
		}

		/// <summary>
		/// Pauses or resumes the task and the transition screen together.
		/// </summary>
		public void SetPauseTaskAndNavi(bool value)
		{
			SetPauseTask(value);
			if (TransitionScreen.isGameObject != null)
				TransitionScreen.Instance.SetPause(value);
		}

		/// <summary>
		/// Removes the info or result screen and turns the task container back on after DoShow
		/// turned it off.
		/// </summary>
		private void CleanupResultInfo()
		{
			if (lessonScreen != null)
			{
				TaskUtils.DestroyTrf(lessonScreen.transform);
				lessonScreen = null;
			}

			if (!taskObj.activeSelf)
			{
				taskObj.SetActive(true);
			}
		}

		/// <summary>
		/// Opens the info screen through DoShow, which first tears down any task.
		/// </summary>
		public void ShowLessonInfo(CyvibexController.TransitionMode transitionMode = CyvibexController.TransitionMode.Norm)
		{
			StartCoroutine(DoShow("LessonInfo", transitionMode));
		}

		/// <summary>
		/// Copied from the leaving task's isResultScreen in BeforeLeavingTask.
		/// </summary>
		public bool isPrevResultScene = false;

		/// <summary>
		/// For a regular lesson with no current task (index -1), recomputes the result's score and
		/// saves it locally only if the lesson's universal score changed: 30 before and 45 after
		/// saves, 30 and 30 does not. When IsDnldValid, it then asks LessonResult to sync this
		/// lesson's scores for the user.
		/// </summary>
		public void BeforeLeavingLesson()
		{
			if (!lesson.isSystem)
			{
				CyvibexController.mainScript.ResetLastLessonId();
				int currTaskInd = lesson.GetCurrentTaskIndex();
				if (currTaskInd == -1)
				{
					var lessonResult = LessonResult.currentLessonResult;
					if (lessonResult != null && Scores.currLangScores != null)
					{
						int oldScore = Scores.currLangScores.GetUniversalScoreByLessonNum(lesson.number);
						lessonResult.UpdateScoreAndIsDone(false, true);
						if (Scores.currLangScores.GetUniversalScoreByLessonNum(lesson.number) != oldScore)
						{
							lessonResult.SaveToLocal();
						}
					}
				}
			}

			if (User.IsDnldValid)
			{
				LessonResult.TryDnldScoresResultAndUplIfNeed(User.UserID, null, lesson.number, true);
			}
		}

		/// <summary>
		/// Adds a task's points to the language total at most once, with isScoreAdded as the guard;
		/// a null task or one with 0 points is ignored.
		/// </summary>
		public void SaveTaskScoreToTotal(Task task)
		{
			if (task != null && task.points > 0 && !task.isScoreAdded)
			{
				task.isScoreAdded = true;
				Scores.currLangScores.CurrentLangTotalScore += task.points;
			}
		}

		/// <summary>
		/// Copies the member task's status to its group task's result, with Error mapped to
		/// FullyViewed. When that status is Done, the group's points go to the total, and the
		/// result is stored. Returns the group task's points, or 0 when the group ID matches no
		/// task; if the group has no stored result, only the points are returned.
		/// </summary>
		public int SaveTaskGroupResult(Task task, TaskScript taskScript)
		{
			int grpPts = 0;
			Task groupTask = task.lesson.GetTaskById(task.belongsToGroupId);
			if (groupTask != null)
			{
				grpPts = groupTask.points;

				TaskResult taskGrpResult = LessonResult.GetTaskResult(groupTask);
				if (taskGrpResult != null)
				{
					taskGrpResult.status = taskScript.CurrStatus == TaskResult.Status.Error
						? TaskResult.Status.FullyViewed
						: taskScript.CurrStatus;
					if (taskGrpResult.status == TaskResult.Status.Done)
					{
						SaveTaskScoreToTotal(groupTask);
					}
					LessonResult.AddTaskResult(groupTask, taskGrpResult);
				}
			}
			else
			{
				Dbg.Log("SaveTaskGroupResult()   groupTask = null!  task.belongsToGroupId = "+task.belongsToGroupId.ToString(), Color.yellow);
			}
			return grpPts;
		}


		/// <summary>
		/// Called by CleanupTask whenever the shown task is left. It records the index in
		/// taskIdxPrev, lets the script finish, and either saves the result or, with isSaveResult
		/// false, moves only the additional score to the global total. It then detaches the script
		/// from navigation and writes the lesson result locally; with no current task it returns
		/// early.
		/// </summary>
		public void BeforeLeavingTask(bool isShowScore = false)
		{
			if (lesson == null)
			{
				return;
			}

			taskIdxPrev = lesson.GetCurrentTaskIndex();

			if (lesson == null || taskIdxPrev == -1)
			{
				return;
			}

			CyvibexController._LessonNavigation.AnimHelperToFwdStop();

			TaskScript taskScript = GetCurrentTaskScript();
			if (taskScript != null)
			{

				taskScript.BeforeLeavingTask();

				isPrevResultScene = taskScript.isResultScreen;
			}

			Task task = taskScript != null ? taskScript.CurrentTask : null;

			if (isSaveResult && taskScript != null)
			{
				// A VELVATIX student leaving a task in a verified lesson that allows submitting
				// has the task forced to Done, both on the script and in the stored result, before
				// saving.
				if (User.IsUserVELVATIX && !User.IsTeacher && lesson.AllowSubmit && lesson.isVerified && task != null &&
				    LessonResult.currentLessonResult != null)
				{
					taskScript.CurrStatus = TaskResult.Status.Done;
					var taskResult = LessonResult.currentLessonResult.GetTaskResult_(task.taskId);
					if (taskResult != null && taskResult.status != TaskResult.Status.Done)
						taskResult.status = TaskResult.Status.Done;
				}
				taskScript.SaveResult();

			}
			else if (taskScript != null)
			{
				Scores.currLangScores.CurrentLangTotalAdditionalScore += taskScript.TaskAdditionalScoreForGlobal;
				taskScript.TaskAdditionalScoreForGlobal = 0;
			}

			if (NaviPanel.IsInstance)
			{
				NaviPanel.Instance.SubscribeOnHiddenPanelEvent(null);
			}
			CyvibexController._LessonNavigation.currentTaskScrpt = null;
			
			var lessonResult = LessonResult.currentLessonResult;
			if (task != null && lessonResult != null)
			{
				lessonResult.SaveToLocal();
			}

			// Auto-test mode records each visited task and lesson once, with no duplicates.
			if (Settings.AutoTest && task != null)
			{
				if (!AutoTest.tasksList.Contains(task.taskId))
					AutoTest.tasksList.Add(task.taskId);
				if (!AutoTest.lessonsList.Contains(lesson.number))
					AutoTest.lessonsList.Add(lesson.number);
			}
		}

		/// <summary>
		/// A grouped task with no gotoTaskId (-1) first passes its status to the group result, and
		/// the lesson score is then recomputed. The star panel opens when the script asks for the
		/// star score on exit (again only without gotoTaskId) or the crystal score, unless
		/// forceNotShow. The panels update directly only when the script has no answer items.
		/// </summary>
		public void UpdateScoreAndPanels(TaskScript taskScript, bool isAmimate = true, bool forceNotShow = false)
		{
		    var task = taskScript != null ? taskScript.CurrentTask : null;
		    
			if (taskScript != null && task != null &&
				task.belongsToGroupId > -1 && task.gotoTaskId == -1)
			{
				SaveTaskGroupResult(task, taskScript);
			}

			bool showPtsBtn = false;
			var lessonResult = LessonResult.currentLessonResult;
			if (lessonResult != null)
			{
				lessonResult.UpdateScoreAndIsDone(false, false);
			}

			if (taskScript != null)
			{
				if (taskScript.CurrentTask != null && taskScript.bShowStarScoreOnExit &&
				    taskScript.CurrentTask.gotoTaskId == -1)
				{
					showPtsBtn = true;
				}
				else if (taskScript.bShowCrystallScoreOnExit)
				{
					showPtsBtn = true;
				}
			}

			if (showPtsBtn && lessonResult != null && !forceNotShow)
			{
				StarScorePanel.Instance.ShowPanel();
				if (taskScript.AnswerItems == null || taskScript.AnswerItems.answerItemObjs == null)
				{
					StarScorePanel.Instance.UpdateScore();
					DiamondScorePanel.Instance.UpdateScore();
				}
			}
		}

		/// <summary>
		/// Opens the result screen through DoShow.
		/// </summary>
		public void ShowResult(CyvibexController.TransitionMode transitionMode = CyvibexController.TransitionMode.Norm)
		{
			StartCoroutine(DoShow("Result", transitionMode));
		}

		/// <summary>
		/// Shared by the info and result screens. It turns to portrait if needed, removes old score
		/// stars, cleans up the task and empties and hides its container, then creates
		/// DisplayLessonScreen with true for the result screen. The script is read before
		/// CleanupTask so NaviPanel can be built from it for the info screen.
		/// </summary>
		public IEnumerator DoShow(string prefName, CyvibexController.TransitionMode transitionMode)
		{
			if (!CyvibexController.isAutoRotationAllowedForAll && VideoScreen.IsInstance && !VideoScreen.Instance.isPortrait())
			{
				yield return StartCoroutine(CyvibexController._LessonNavigation.SetOrientPortraitIe());
			}

			DoStopEffects();

			int taskIndexPrev = lesson.GetCurrentTaskIndex();

			if (TransitionScreen.Instance.lessonScoreStars != null)
			{
				TaskUtils.DestroyTrf(TransitionScreen.Instance.lessonScoreStars.transform);
				TransitionScreen.Instance.lessonScoreStars = null;
			}
			TaskScript taskScript = CyvibexController._LessonScene.GetCurrentTaskScript();

			CleanupTask();

			// The current task is reset only when one was set.
			if (taskIndexPrev > -1)
			{
				lesson.ResetCurrentTask();
			}

			foreach (Transform trf in taskObj.transform)
			{
				Destroy(trf.gameObject);
			}

			taskObj.SetActive(false);

			lessonScreen =
				DisplayLessonScreen.CreateInstance(transform,
					prefName == "Result");

			if (prefName == "LessonInfo" && !NaviPanel.IsInstance)
			{
				NaviPanel.Instance.InitPanelObj(CyvibexController.objectsTrf, taskScript, new Vector2(), new Color());
				NaviPanel.Instance.HidePanel(0.0f);
			}

			yield return StartCoroutine(HideTransitionScreen());

			yield return null;
		}

		/// <summary>
		/// Cleans up the task view.
		/// </summary>
		public void CleanupTask()
		{
			// The result is saved first, while the script is still current, before StopTask runs
			// and the panels are destroyed.
			BeforeLeavingTask(true);

			TaskScript taskScript = GetCurrentTaskScript();
			if (taskScript != null)
			{
				taskScript.StopTask(true);
			}

			BibleHintPanel.DestroyInstance();
			MessageBox.DestroyAll(false);
			HintsPanel.DestroyInstance();
			DonePanel.DestroyInstance();

			if (lesson != null && lesson.CurrentTaskScript != null)
			{
				lesson.CurrentTaskScript.BeforeDestroyTaskObj();
			}

			if (lessonScreen != null)
			{
				TaskUtils.DestroyTrf(lessonScreen.transform);
				lessonScreen = null;
			}

			if (taskObj != null)
			{
				// Turned back on because DoShow can leave it inactive.
				if (!taskObj.activeSelf)
				{
					taskObj.SetActive(true);
				}


				TaskBehaviour taskBh = taskObj.GetComponent<TaskBehaviour>();

				if (null != taskBh)
				{
					// The behaviour discards changes when isSaveResult was cleared and is then
					// removed, and any WebViewDisabledMessage object is removed with it.
					taskBh.CleanUp(!isSaveResult);
					Destroy(taskBh);

					GameObject webViewDiableMessageTip = GameObject.Find("WebViewDisabledMessage");

					if (null != webViewDiableMessageTip)
					{
						Destroy(webViewDiableMessageTip);
					}
				}
			}
			// Reset so the next task saves by default; Task.CurrentTask is cleared last.
			isSaveResult = true;
			Task.CurrentTask = null;
		}

		/// <summary>
		/// Cleans up and removes the preview container's behaviour without discarding results; the
		/// container itself stays.
		/// </summary>
		public void CleanupPreviewTask()
		{
			if (previewTaskObj != null)
			{
				TaskBehaviour taskBh = previewTaskObj.GetComponent<TaskBehaviour>();
				if (null != taskBh)
				{
					taskBh.CleanUp(false);
					Destroy(taskBh);
				}
			}
		}

		/// <summary>
		/// Counts the thumbnail tasks that have a result, use results and are done, and puts the
		/// list length in allCount. With 6 thumbnails and 4 done it returns 4 and sets allCount to
		/// 6.
		/// </summary>
		public int DoneTasksCount(out int allCount)
		{
			int doneTasksCount = 0;
			int[] tasksList = CyvibexController._LessonNavigation.GetTasksListForThumnails();
			for (int i = 0; i < tasksList.Length; i++)
			{
				Task task = lesson.GetTaskByIndex(tasksList[i]);
				TaskResult taskResult = LessonResult.GetTaskResult(task);
				if (taskResult != null && task.HasResult && taskResult.IsDone())
					doneTasksCount++;
			}
			allCount = tasksList.Length;
			return doneTasksCount;
		}

		public bool ShowingTask()
		{
			return taskObj != null && taskObj.activeSelf;
		}


		/// <summary>
		/// Gets the current task script.
		/// </summary>
		/// <returns>The current task script.</returns>
		public TaskScript GetCurrentTaskScript()
		{
			if (lesson == null)
			{
				return null;
			}
			return lesson.CurrentTaskScript;
		}

		/// <summary>
		/// True only while a current script exists and is not loaded; with no script it returns
		/// false.
		/// </summary>
		public bool LoadingTask()
		{
			TaskScript taskScript = GetCurrentTaskScript();
			if (taskScript == null)
			{
				return false;
			}
			return !taskScript.IsLoaded;
		}

		/// <summary>
		/// Tells the result screen apart from the info screen by the screen type of the open
		/// DisplayLessonScreen.
		/// </summary>
		public bool ShowingResult()
		{
			if (LessonScreen == null)
				return false;
			return LessonScreen.screenType == TaskScript.ScreenType.ResultInfo;
		}

		public bool ShowingLessonInfo()
		{
			if (LessonScreen == null)
				return false;
			return LessonScreen.screenType == TaskScript.ScreenType.LessonInfo;
		}

		/// <summary>
		/// Does nothing before InitSceneObjects has created the container or while no script is
		/// current.
		/// </summary>
		public void SetPauseTask(bool value)
		{
			if (taskObj != null)
			{
				TaskScript taskScript = GetCurrentTaskScript();
				if (taskScript != null)
				{
					taskScript.SetPause(value);
				}
			}
		}

		/// <summary>
		/// Callback for a pending jump. It applies the JSON and builds scene objects as the normal
		/// path does, hides the navigation bar for regular lessons or swaps in its own background
		/// for system ones, and plays music. A task ID of 0, or one not in the lesson, opens the
		/// info screen; a message is shown only for a non-zero ID, such as 57 not found. Otherwise
		/// it goes straight to the task with no transition.
		/// </summary>
		private void JumpToTask(string json, int taskId)
		{
			CyvibexController.StopLoadingProcess();
			DialogM.DestroyObj(false);

			if (string.IsNullOrEmpty(json) || !lesson.UpdateFromJson(json))
			{
				// This message is shown and the method stops here. The check below stops it if
				// the scene has already been destroyed.
				MessageBox.Show("Lesson " + lesson.number + " JSON was not found on the server. Make sure it's published: " + lesson.jsonPath);
				CyvibexController.LoadHome(false, true);
				return;
			}

			if (this == null || transform == null)
			{
				Dbg.LogWarning("For some reason the scene was prematurely destroyed!");
				return;
			}

			InitSceneObjects();

			lesson.IsNew = false;
			lesson.IsNewlyPublished = false;
			Lesson.SavePreviouslyPublishedList();

			int taskIdx = lesson.GetTaskIdxByTaskId(taskId);

			nameBaseTumbN = "L" + lesson.Index.ToString() + "_Task_";

			if (!lesson.isSystem)
			{
				CyvibexController._NavigationBar.HidePanel(0.5f);
			}
			else
			{
				CyvibexController.UnloadHomeBackground();

				systemSceneBackGrdObj = TaskUtils.CreateSpriteInScreen(gameObject, Resources.Load<Texture2D>("Textures/someSceneBgd"));
			}

			PlayLessonBackgrdMusic(lesson.backgroundMusicName);

			if (taskId <= 0 || taskIdx < 0)
			{
				if (taskId != 0)
				{
					Dbg.LogDevWarning("Task with ID " + taskId + " not found in lesson #" + lesson.number +
									  ", going to home screen.\n json =" + json.Truncate4Log(200), "taskNotFound", taskId.ToString());
					MessageBox.Show("Task " + taskId + " was not found in lesson " + lesson.number +
									". Make sure it's published: " + lesson.jsonPath);
				}
				ShowLessonInfo();
			}
			else
			{
				CyvibexController._LessonNavigation.GoToTask(taskIdx, true, true, CyvibexController.TransitionMode.None, true);
			}
		}

		/// <summary>
		/// Sets the verified flag; a false value changes nothing else. When true, it marks the
		/// result's tasks verified, removes the submit dialog, refreshes the score stars and
		/// effects on an open screen, and hides the submitted banner.
		/// </summary>
		public void OnVerifyLesson(bool value)
		{
			if (lesson != null)
			{
				lesson.isVerified = value;
			}
			if (value)
			{
				if (LessonResult.currentLessonResult != null)
					LessonResult.currentLessonResult.SetTasksVerified();
				if (lessonScreen != null)
				{
					if (lessonScreen.submitDialogPanel != null)
					{
						Destroy(lessonScreen.submitDialogPanel.gameObject);
						lessonScreen.submitDialogPanel = null;
					}
					lessonScreen.LessonScoreStars.SetStatuses();
					lessonScreen.StartEffects();
				}

				ShowSubmittedLabel(false);
			}
		}

		/// <summary>
		/// For regular lessons it stores the submitted flag and shows the banner when User reports
		/// submitted and not verified; the banner uses User's cached state, not the value passed
		/// in. The submit dialog appears on an open screen only when User.isNeedShowSubmitDialog
		/// approves.
		/// </summary>
		public void OnSubmitLesson(bool value)
		{
			if (lesson != null && !lesson.isSystem)
			{
				lesson.isSubmitted = value;
				ShowSubmittedLabel(User.IsSubmittedLesson(lesson.number) && !User.IsVerifiedLesson(lesson.number));
				if (lessonScreen != null && User.isNeedShowSubmitDialog(
					    CyvibexController._LessonScene.lesson.AllowSubmit,
					    CyvibexController._LessonScene.lesson.isSubmitted,
					    CyvibexController._LessonScene.lesson.isVerified))
				{
					LessonScreen.ShowSubmitDialog(value);
				}
			}
		}
	}
}
