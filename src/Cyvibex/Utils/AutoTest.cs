/*
 * Runs an automated pass through lessons: a singleton component on the main script's GameObject
 * watches the current task every frame, has the helper hand solve it, and on timeout counts a
 * failure and moves on. Per-language static tables hold try counts and not-done tasks per lesson,
 * while cross-language lists collect failed tasks, lessons and languages until ResetTest.
 * SwitchAutoTest(true) resets state and calls InitAutoTestInTask; Update calls SetWrong on
 * timeout, which records the failure, may send a screenshot or report, and leaves via
 * ExitFromTaskOnFail. СheckToChangeLanguage decides at the end of a language pass whether to
 * report, stop, wait or start a new test. Reports are dictionaries built by CreateReportData and
 * sent through Account.Current.
 */
#pragma warning disable CS0162 // Unreachable code detected.

namespace Cyvibex.Utils
{
	using System.Collections;
	using System.Collections.Generic;
	using UnityEngine;
	using DG.Tweening;
	using Cyvibex;
	using Cyvibex.Common;
	using Cyvibex.L10n;
	using Cyvibex.IO;
    using Cyvibex.Models;
    using Cyvibex.Models.Results;
	using Cyvibex.TaskScripts;
	using Cyvibex.TaskScripts.Common;
	using Cyvibex.Models.Tasks;
	using Cyvibex.Handlers;

	public class AutoTest : CyvibexController
	{
		/// <summary>
		/// Each field is a ';'-joined string or a count as text; all are empty strings when nothing
		/// in the current language failed.
		/// </summary>
		struct FailedTestData
        {
			public string LessonsSeq;
			public string TasksSeq;
			public string TaskTypesSeq;
			public string LessonsTotal;
			public string TasksTotal;
		}
		/// <summary>
		/// When true, it shortens the tries, the force-skip, show-answer and restart waits, and
		/// lets СheckToChangeLanguage finish after one language.
		/// </summary>
		private static bool isDebug = false;
		public enum TestReportType
        {
			final = 0,
			screenshot = 1,
			part = 2
        }
		/// <summary>
		/// Maps a lesson number to that lesson scene's Hashtable of taskId → task type; it is
		/// cleared for each language.
		/// </summary>
		public static Hashtable notDoneLessonAutoTestList = new Hashtable();
		/// <summary>
		/// Maps a lesson number to its timed-out attempts in the current language; reaching
		/// tryCount marks the lesson failed.
		/// </summary>
		public static Hashtable tryCountListOfAutoTest = new  Hashtable();
		public static Hashtable languagesTested = new Hashtable();
		public static List<int> lessonsList = new List<int>();
		public static List<int> tasksList = new List<int>();
		/// <summary>
		/// Languages visited in the current test; isAllLangTested compares only its count with the
		/// available language codes.
		/// </summary>
		public static List<string> langugesList = new List<string>();
		/// <summary>
		/// These failure lists span all languages and are cleared only by ResetTest.
		/// </summary>
		public static List<int> failedLessonsList = new List<int>();
		public static List<int> failedTasksList = new List<int>();
		public static List<string> failedLanguagesList = new List<string>();
		/// <summary>
		/// Measured with Main.AppTimeActive; 0 means no test has started, which makes TestDuration
		/// 0 and suppresses reports.
		/// </summary>
		public static float testStartTime;
		public static float testEndTime;
		public static long testStartTimeUnix;
		public static int testNumber = 0;
		/// <summary>
		/// Starts at -1 because CreateReportData pre-increments it, so the first report of a test
		/// is event 0.
		/// </summary>
		public static int testEventNumber = -1;
		public static bool isInterupt = false;
		/// <summary>
		/// Attempts per lesson before its task counts as failed: 2 normally, 1 in debug.
		/// </summary>
		public static int tryCount = isDebug ? 1 : 2;
		public static AutoTest instance;
		public bool isCheckOnNotDone;
		private float timeOnTaskRun;
		/// <summary>
		/// Accumulates only while the helper hand is idle in autotest mode; Update compares it with
		/// the show-answer timeout.
		/// </summary>
		private float timeFromStartOfAutoTest;
		public TaskScript currentTaskScrpt;
		private Coroutine WaitSomeBeforeRestartAutoTestCo;
		private LogConsoleLocal logConsoleLocal;
		public static bool IsInstance
		{
			get { return instance != null; }
		}
		public void ResetTimeFromStart()
		{
			timeFromStartOfAutoTest = 0;
		}
		/// <summary>
		/// Adds the component to the main script's GameObject on first access; use IsInstance to
		/// check without creating it.
		/// </summary>
		public static AutoTest Instance
		{
			get
            {
				if (instance == null)
					instance = CyvibexController.mainScript.gameObject.AddComponent<AutoTest>();

				return instance;
			}
		}

		public float timeSinceTaskStarted;
		/// <summary>
		/// Enabling starts a new numbered test for the current language and kicks off the open
		/// task. Disabling destroys the console box, stops any pending restart wait, removes the
		/// component and freezes TestDuration by recording testEndTime.
		/// </summary>
		public static void SwitchAutoTest(bool enable)
		{
			if (enable)
			{
				Instance.enabled = true;
				Settings.AutoTest = true;
				isInterupt = false;
				ClearOnCurrLang();
				ResetTest();
				// This sits one second short of the 15-second show-answer timeout, so the helper
				// is forced almost at once. InitAutoTestInTask below sets it back to 0 when a
				// lesson is open.
				Instance.timeFromStartOfAutoTest = 14f; 
				if (Instance.logConsoleLocal == null)
					Instance.logConsoleLocal = LogConsoleLocal.CreateNewInstance("AutotestBox");

				NeverSleep.SetNeverSleep();
				// ResetTest has just emptied the list, so the current language becomes its first
				// entry.
				langugesList.Add(Settings.Language);
				var lesson = _LessonScene != null ? _LessonScene.lesson : null;
				if (lesson != null)
                {
					var taskScript = lesson.CurrentTaskScript;
					Instance.InitAutoTestInTask(taskScript);
					if(taskScript != null)
						taskScript.StartAutoTestByHelper();
				}
			}
			else
			{
				if (instance != null)
				{
					Destroy(instance.logConsoleLocal.gameObject);
					if(instance.WaitSomeBeforeRestartAutoTestCo != null)
						instance.StopCoroutine(instance.WaitSomeBeforeRestartAutoTestCo);

					Destroy(instance);
				}

				instance = null;
				Settings.AutoTest = false;
				testEndTime = Main.AppTimeActive();
			}

			soundControl.PlayNewAudioOnce(soundControl.bubbleApear);
			ScoreFly.Show(objectsTrf, "AUTO-TEST " + (enable ? "ON" : "OFF"), new Vector3(0, 0, scoreFlyPosZ), -1, (enable ? Color.green : Color.red), true);
		}

		public static bool isAllLangTested()
		{
			return (langugesList.Count >= Localization.GetAvailableLangShortCodes().Length);
		}

		/// <summary>
		/// Clears only the per-language tables; failures recorded in earlier languages stay. The
		/// language is added once.
		/// </summary>
		public static void OnChangeLanguage()
		{
			ClearOnCurrLang();
			if(!langugesList.Contains(Settings.Language))
				langugesList.Add(Settings.Language);
		}

		/// <summary>
		/// While running, this is the time since start; after switching off, it is fixed at end
		/// minus start (for example, start 100 and end 400 give 300).
		/// </summary>
		static float TestDuration
        {
			get
            {
				if (testStartTime == 0)
					return 0;

				float testDuration;
				if (!Settings.AutoTest)
					testDuration = testEndTime - testStartTime;
				else
					testDuration = Main.AppTimeActive() - testStartTime;
				return testDuration;
			}
        }
		/// <summary>
		/// True when some lesson has fewer than tryCount timed-out attempts, so a retry still makes
		/// sense; with tryCount 2, a lesson with one attempt returns true.
		/// </summary>
		public bool CheckNotDoneLessons()
		{
			if (!Settings.AutoTest)
				return false;

			if (notDoneLessonAutoTestList.Count > 0)
			{
				foreach (DictionaryEntry tryCoutTask in tryCountListOfAutoTest)
				{
					if ((int)tryCoutTask.Value < tryCount)
						return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Flattens the per-language not-done table. Task types are de-duplicated, but task ids are
		/// not, and the lesson order follows Hashtable enumeration. For {3:{10:"a",11:"a"},
		/// 5:{20:"b"}} it gives lessons "3;5" in some order, tasks "10;11;20", types "a;b", and
		/// totals "2" and "3".
		/// </summary>
		static FailedTestData GetFailedData()
        {
			var data = new FailedTestData();
			if (notDoneLessonAutoTestList.Count > 0)
			{
				var lessonList = new List<int>();
				var taskList = new List<int>();
				var tasTypeList = new List<string>();
				foreach (DictionaryEntry lesson in notDoneLessonAutoTestList)
				{
					lessonList.Add((int)lesson.Key);
					Hashtable hastableTask = (Hashtable)lesson.Value;
					foreach (DictionaryEntry task in hastableTask)
					{
						taskList.Add((int)task.Key);
						string type = (string)task.Value;
						if (!tasTypeList.Contains(type))
							tasTypeList.Add(type);
					}
				}
				data.LessonsSeq = notDoneLessonAutoTestList.Count > 0 ? string.Join(";", lessonList) : "";
				data.TasksSeq = taskList.Count > 0 ? string.Join(";", taskList) : "";
				data.TaskTypesSeq = tasTypeList.Count > 0 ? string.Join(";", tasTypeList.ToArray()) : "";
				data.LessonsTotal = notDoneLessonAutoTestList.Count.ToString();
				data.TasksTotal = taskList.Count.ToString();
			}
			else
            {
				data.LessonsSeq = "";
				data.TasksSeq = "";
				data.TaskTypesSeq = "";
				data.LessonsTotal = "";
				data.TasksTotal = "";
			}

			return data;
		}
		/// <summary>
		/// Returns true when the caller may go on to another language, with the per-language tables
		/// cleared. Once all languages are done (or in debug), it sends one final report unless a
		/// restart wait is pending. It then stops (returns false) when restart is off, or starts a
		/// single wait coroutine and returns false when failures exist. Otherwise it begins a new
		/// test via ResetTest.
		/// </summary>
		public static bool СheckToChangeLanguage()
		{
			if (isAllLangTested() || isDebug)
			{
				if (Instance.WaitSomeBeforeRestartAutoTestCo == null)
                {
					SendCurrentAutoTestReport(true);
					Dbg.LogDebug("AutoTest cycle end, test number = " + testNumber, Color.green);
				}

				if (!Settings.RestartAutotest)
				{
					SwitchAutoTest(false);
					return false;
				}
				else if (failedLessonsList.Count > 0 && IsInstance)
                {
					if (Instance.WaitSomeBeforeRestartAutoTestCo == null)
						Instance.WaitSomeBeforeRestartAutoTestCo = Instance.StartCoroutine(Instance.WaitSomeBeforeRestartAutoTestIe());

					return false;
				}

				ResetTest();
			}

			ClearOnCurrLang();
			return true;
		}

		/// <summary>
		/// Waits 2592000 s (30 days), or 15 s in debug, then starts a new test only if restart is
		/// still enabled. Clearing the handle lets a later pass start another wait and send its
		/// final report.
		/// </summary>
		IEnumerator WaitSomeBeforeRestartAutoTestIe()
		{
			int waitInterval = isDebug ? 15 : 2592000; 
			yield return new WaitForSeconds(waitInterval);
			if (Settings.RestartAutotest)
				ResetTest();

			WaitSomeBeforeRestartAutoTestCo = null;
		}

		/// <summary>
		/// Nothing is sent before a test start has been recorded.
		/// </summary>
		public static void SendCurrentAutoTestReport(bool isFinal = false)
        {
			if (TestDuration == 0)
				return;

			var reportData = CreateReportData(isFinal ? TestReportType.final : TestReportType.part);
			Account.Current.SendAutoTestReport(reportData);
		}

		/// <summary>
		/// Builds success or fail status from the current language's not-done table. The event and
		/// extended log go out only when the tested lesson count equals Lesson.PublishedCount.
		/// </summary>
		public static void SendAnalytics()
		{
			int numTestedLessons = lessonsList.Count;
			string lenghtTestStr = System.TimeSpan.FromSeconds(TestDuration).ToString(@"hh\:mm\:ss");
			bool isTestSuccess = true;
			var eventParam = new Dictionary<string, object>();
			eventParam.Add("testDuration", TestDuration.ToString());
			eventParam.Add("testedLessonsTotal", numTestedLessons.ToString());
			eventParam.Add("testedTasksTotal", tasksList.Count.ToString());

			var logStr = "  testDuration: " + lenghtTestStr + "  level = " + Settings.LevelOfDifficulty + "  testedLessonsTotal: " + numTestedLessons + "/" + Lesson.PublishedCount + "  testedTasksTotal: " + tasksList.Count;
			var data = GetFailedData();
			if (!string.IsNullOrEmpty(data.LessonsTotal))
			{
				isTestSuccess = false;
				eventParam.Add("failedLessonsSeq", data.LessonsSeq);
				eventParam.Add("failedTasksSeq", data.TasksSeq);
				eventParam.Add("failedTaskTypesSeq", data.TaskTypesSeq);
				eventParam.Add("failedLessonsTotal", data.LessonsTotal);
				eventParam.Add("failedTasksTotal", data.TasksTotal);
				logStr += "  failedLessonsTotal: " + data.LessonsTotal +
						"  failedLessonsSeq: " + data.LessonsSeq +
						"  failedTasksTotal: " + data.TasksTotal +
						"  failedTasksSeq: " + data.TasksSeq +
						"  failedTaskTypesSeq: " + data.TaskTypesSeq;
			}

			string status = (isTestSuccess ? "success" : "fail");
			eventParam.Add("status", status);
			logStr = "Status: " + status + logStr;
			if (numTestedLessons == 	Lesson.PublishedCount)
			{
				Main.SendEvent("AutoTestStat", eventParam);
				Logs.SendExtendedLog(isTestSuccess ? "TestSuccess" : "TestFailure", logStr);
			}
		}
		/// <summary>
		/// Each call advances testEventNumber, so screenshot and partial reports also use up event
		/// numbers. Lesson and task fields are added only while the instance has a current task
		/// script, and then _LessonScene is read directly.
		/// </summary>
		static Dictionary<string, object> CreateReportData(TestReportType reportType)
		{
			string consoleStr = Consolation.Console.getInstance().GetSystemInfoStr();
			var reportData = new Dictionary<string, object>();
			reportData.Add("device_uid", SystemInfo.deviceUniqueIdentifier);
			reportData.Add("platform", PlatformAPIs.PlatformName());
			reportData.Add("device_os", SystemInfo.operatingSystem);
			reportData.Add("device_name", SystemInfo.deviceName);
			reportData.Add("system_info", consoleStr);

			reportData.Add("app_version", Settings.APP_VERSION);
			reportData.Add("bundle_version", Settings.BUILD_VERSION);
			reportData.Add("bundle_id", Application.identifier);
			reportData.Add("local_time", TimeUtils.EpochSeconds);
			reportData.Add("level", Settings.LevelOfDifficulty);
			reportData.Add("user_age", Settings.UserAge);
			reportData.Add("language", Settings.Language);
			reportData.Add("assets_resolution", Settings.BestResolution);

			
			reportData.Add("test_start_time", testStartTimeUnix.ToString());
			reportData.Add("sec_since_test_start", TestDuration);
			reportData.Add("test_no", testNumber);


			testEventNumber++;
			reportData.Add("test_event_no", testEventNumber);

			var fields = GetFailedData();

			var currentTask = instance != null ? instance.currentTaskScrpt : null;
			if (currentTask != null)
            {
				reportData.Add("lesson_id", _LessonScene.lesson.number);
				reportData.Add("lesson_name", _LessonScene.lesson.title);
				reportData.Add("lesson_tag", _LessonScene.lesson.CurrentTag);
				var task = currentTask.CurrentTask;
				if (task != null)
				{
					reportData.Add("task_id", task.taskId);
					reportData.Add("task_type", task.type);
					var taskResult = LessonResult.GetTaskResult(task);
					if (taskResult != null)
						reportData.Add("task_result", taskResult.originalJsonString);

					reportData.Add("task_status", currentTask.CurrStatus);
				}

				// Lesson success is a text search for the lesson number inside the ';'-joined
				// not-done sequence.
				bool isLessonDone = !fields.LessonsSeq.Contains(_LessonScene.lesson.number.ToString());
				reportData.Add("lesson_successful", isLessonDone);
				reportData.Add("task_successful", (currentTask.CurrStatus == TaskResult.Status.Done));
				reportData.Add("user_interrupted", isInterupt);
				
				reportData.Add("task_test_duration", Main.AppTimeActive() - instance.timeSinceTaskStarted);
			}

			reportData.Add("message", "");

			// Only screenshot reports carry the last warning-level log lines.
			if (reportType == TestReportType.screenshot)
			{
				string logStr = Consolation.Console.getInstance().GetLastLogLines(LogType.Warning);

				reportData.Add("log", logStr);
			}

			reportData.Add("failed_tasks_total", failedTasksList.Count);
			reportData.Add("failed_lessons_total", failedLessonsList.Count);
			reportData.Add("failed_languages_total", failedLanguagesList.Count);
			reportData.Add("test_successful", (failedLessonsList.Count == 0));

			// Unlike the other flags, final is sent as the text "True" or "False".
			reportData.Add("final", (reportType == TestReportType.final ? true.ToString() : false.ToString()));
			reportData.Add("send_email_for_this_event", false);

			reportData.Add("send_email_for_this_test", true);

			Dbg.LogDebug("failedLessonsTotal = " + failedLessonsList.Count + "  failedTasksTotal = " + failedTasksList.Count + " reportType = " + reportType, Color.green);

			return reportData;
		}
		/// <summary>
		/// The file name joins device model, lesson number, task index, task id and prefix, for
		/// example "Model_L4_T2-57_fail.png". The report is built now, before the delay.
		/// </summary>
		public void DoTaskScreenshot(string prefix, Task currentTask, float delay = 0, System.Action<bool> callback = null)
		{
			if (currentTask == null)
				return;

			string fileName = SystemInfo.deviceModel + "_L" + currentTask.lesson.number + "_T" + currentTask.lesson.GetCurrentTaskIndex() + "-" + currentTask.taskId + "_" + prefix + ".png";
			var reportData = CreateReportData(TestReportType.screenshot);

			StartCoroutine(DoScreenshot(fileName, reportData, delay, callback));
		}

		/// <summary>
		/// Waits for the delay and then for end of frame so the capture shows a fully rendered
		/// frame. Without a session key nothing is sent and the callback gets false; the texture is
		/// destroyed either way.
		/// </summary>
		public static IEnumerator DoScreenshot(string fileName, Dictionary<string, object> reportData, float delay, System.Action<bool> callback = null)
		{
			yield return new WaitForSeconds(delay);
			yield return new WaitForEndOfFrame();
			var screenShot = TextureUtils.GetScreenshot(new Rect());
			var bytes = screenShot.EncodeToPNG();
			var account = Account.Current;
			if (!string.IsNullOrEmpty(account.SessionKey))
			{
				reportData.Add("screenshot", bytes);
				account.SendAutoTestReport(reportData, fileName, callback);
			}
			else
				callback(false);
			if (screenShot != null)
				Destroy(screenShot);
		}
		static void ClearOnCurrLang()
        {
			notDoneLessonAutoTestList.Clear();
			tryCountListOfAutoTest.Clear();
			lessonsList.Clear();
			tasksList.Clear();
		}
		/// <summary>
		/// Starts a new numbered test: it clears the cross-language failures and visited languages
		/// and restarts both clocks and the event counter.
		/// </summary>
		public static void ResetTest()
        {
			failedLessonsList.Clear();
			failedTasksList.Clear();
			failedLanguagesList.Clear();
			langugesList.Clear();
			testStartTimeUnix = TimeUtils.EpochSeconds;
			testStartTime = Main.AppTimeActive();

			testEventNumber = -1;
			testNumber++;
		}
		/// <summary>
		/// Starts the per-task clocks and re-enables Update's checks, which SetWrong switches off.
		/// </summary>
		public void InitAutoTestInTask(TaskScript taskScript)
		{
			timeOnTaskRun = Time.realtimeSinceStartup;
			currentTaskScrpt = taskScript;
			isCheckOnNotDone = true;
			timeSinceTaskStarted = Main.AppTimeActive();
			timeFromStartOfAutoTest = 0;
		}
		/// <summary>
		/// Two timers run here. forceTimeOut (180 s, 120 s accelerated, 40 s debug) counts from
		/// task start and forces SetWrong. The show-answer timer (15 s, or 120 s for animated
		/// stories) runs only while the helper is idle, then advances a finished task, fails a task
		/// flagged as wrong, or restarts the helper.
		/// </summary>
		void Update()
		{
			if (!isCheckOnNotDone || !Settings.AutoTest || currentTaskScrpt == null || IsMovieMode || DevPanel.IsShown)
				return;

			bool isTaskDone = (currentTaskScrpt.CurrStatus == Cyvibex.Models.Results.TaskResult.Status.Done);
			float timeSinceTaskStart = Main.AppTimeActive() - timeSinceTaskStarted;
			float forceTimeOut = isDebug ? 40 : (Settings.AccelerateTest) ? 120 : 180;

			bool checkingLongTaskResult = currentTaskScrpt.CurrentTask == null ? false : currentTaskScrpt.CurrentTask.isAnimatedStory;
			float timeOutForceShowAnswer = isDebug || checkingLongTaskResult ? 120f : 15f;
			// Any open dialog is closed first so navigation after SetWrong is not blocked by it.
			if (timeSinceTaskStart > forceTimeOut)
            {
				timeOnTaskRun = UnityEngine.Time.realtimeSinceStartup;
				if (DialogM.isShown())
					DialogM.DestroyObj(false);
				
				SetWrong(isTaskDone);
			}
			var autoTestInfo = "force answ: " + (timeOutForceShowAnswer - timeFromStartOfAutoTest).ToString("f1") + "  force skip: " + (forceTimeOut - timeSinceTaskStart).ToString("f1");
			logConsoleLocal?.SetBoxText(autoTestInfo);
			if (!HandHelper.isAnimation && HandHelper.isInAutoTest)
			{
				timeFromStartOfAutoTest += Time.deltaTime;
				if (timeFromStartOfAutoTest > timeOutForceShowAnswer)
                {
					timeFromStartOfAutoTest = 0;
					if (DialogM.isShown())
						DialogM.DestroyObj(false);
					if (isTaskDone)
					{
						_LessonNavigation.AnimHelperToFwd(0, false);
					}
					else
					{
						if (currentTaskScrpt.isSomethingWrong)
                        {
							SetWrong(isTaskDone);
							return;
						}

						currentTaskScrpt.StartAutoTestByHelper();
					}
				}
			}
		}
		/// <summary>
		/// Only unfinished tasks raise the lesson's try count and enter the lesson scene's not-done
		/// table, which is stored by reference under the lesson number. Once tries reach tryCount,
		/// the task, lesson and language join the failure lists and a report or screenshot is sent
		/// before leaving; below that it just leaves. With tryCount 2, the first timeout gives
		/// count 1 and exits, and the second gives 2 and records the failure.
		/// </summary>
		void SetWrong(bool isTaskDone)
        {
			if (_LessonNavigation != null)
			{
				isCheckOnNotDone = false;

				int currTask = _LessonScene.lesson.GetCurrentTaskIndex();
				Task task = _LessonScene.lesson.GetTaskByIndex(currTask);
				if (task != null)
				{
					int taskId = task.taskId;
					if (!isTaskDone)
					{
						if (tryCountListOfAutoTest.Contains(_LessonScene.lesson.number))
						{
							int tryCont = (int)tryCountListOfAutoTest[_LessonScene.lesson.number];
							tryCountListOfAutoTest[_LessonScene.lesson.number] = tryCont + 1;
						}
						else
							tryCountListOfAutoTest.Add(_LessonScene.lesson.number, 1);
						
						string type = task.type;
						if (!_LessonScene.notDoneTasksAutoTestList.Contains(taskId))
							_LessonScene.notDoneTasksAutoTestList.Add(taskId, type);

						if (!notDoneLessonAutoTestList.Contains(_LessonScene.lesson.number))
							notDoneLessonAutoTestList.Add(_LessonScene.lesson.number, _LessonScene.notDoneTasksAutoTestList);
						else
							notDoneLessonAutoTestList[_LessonScene.lesson.number] = _LessonScene.notDoneTasksAutoTestList;
					}
					HandHelper.AnimHelperStop();

					int lessonNum = _LessonScene.lesson.number;
					// This also runs for a finished task if the lesson already reached the limit,
					// so that task id joins the failures too.
					if (tryCountListOfAutoTest.Contains(lessonNum) && (int)tryCountListOfAutoTest[lessonNum] >= tryCount)
                    {
						if (!failedTasksList.Contains(taskId))
							failedTasksList.Add(taskId);

						if (!failedLessonsList.Contains(lessonNum))
							failedLessonsList.Add(lessonNum);

						if (!failedLanguagesList.Contains(Settings.Language))
							failedLanguagesList.Add(Settings.Language);
						
						if (Settings.SendFailedTasksScreens)
						{
							// If the screenshot is not sent, the try count drops by one so the
							// lesson falls below the limit again before exiting.
							DoTaskScreenshot("fail", task, 0, (bool isSend) => {
								if (!isSend) 
								{
									int tryCont = (int)tryCountListOfAutoTest[lessonNum];
									tryCountListOfAutoTest[lessonNum] = tryCont - 1;}

								ExitFromTaskOnFail();
								});
						}
						else
                        {
							SendCurrentAutoTestReport();
							ExitFromTaskOnFail();
						}
					}
					else
						ExitFromTaskOnFail();
				}
			}
		}
		/// <summary>
		/// While loading is in progress it goes home. On a result screen it advances through the
		/// helper; otherwise it moves to the next task.
		/// </summary>
		void ExitFromTaskOnFail()
		{
			if (mainScript.IsLoadingProcessActive())
			{
				_LessonNavigation.GoHome();
				return;
			}

			if (_LessonScene.ShowingResult())
				_LessonNavigation.AnimHelperToFwd(0, false);
			else
				_LessonNavigation.GoForward(false);
		}
    }
}
