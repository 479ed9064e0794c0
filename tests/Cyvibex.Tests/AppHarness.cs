using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Cyvibex.Common;
using Cyvibex.Handlers;
using Cyvibex.L10n;
using Cyvibex.Models.Results;
using Cyvibex.Models.Tasks;
using Cyvibex.Scenes;
using Cyvibex.TaskBehaviours;
using Cyvibex.TaskScripts;
using Cyvibex.Utils;
using UnityEngine;

namespace Cyvibex.Tests
{
	/// <summary>
	/// Shared set-up for tests that run the app's own code: a clean engine and data folder, the app
	/// state a lesson needs, and a lesson parsed from inline JSON and registered as the app does.
	/// </summary>
	public static class AppHarness
	{
		/// <summary>
		/// The app's data folder, one per test process. Storage keeps persistentDataPath from its
		/// first use (a static readonly field), so it is set before any test runs and emptied for
		/// each test rather than replaced.
		/// </summary>
		public static readonly string DataDir = Path.Combine(Path.GetTempPath(), "cyvibex-tests-" + Environment.ProcessId);

		[ModuleInitializer]
		internal static void SetDataDir()
		{
			Application.SetPersistentDataPath(DataDir);
			AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { Directory.Delete(DataDir, true); } catch (IOException) { } };
		}

		/// <summary>
		/// (1) A reset engine, an empty data folder and PlayerPrefs, none of the app's lessons or
		/// lesson result left from an earlier test (InitApp reloads the scores), and the screen metrics
		/// of a fresh start (a test that sets its own would otherwise lay out the next test's top bar).
		/// </summary>
		public static void Reset()
		{
			EngineLoop.Reset();
			Application.SetPersistentDataPath(DataDir);
			if (Directory.Exists(DataDir))
				Directory.Delete(DataDir, true);
			Directory.CreateDirectory(DataDir);
			PlayerPrefs.DeleteAll();
			Lesson.Clear();
			LessonResult.currentLessonResult = null;
			LessonResult.currUserScoresJsonStr = null;
			CyvibexController.ScreenHeight = CyvibexController.ScreenWidth = CyvibexController.safeAspect = CyvibexController.padding = 0;
		}

		/// <summary>
		/// (2) What Main.Awake and the start set before lessons and results are used: the app's
		/// config and default language (AppConfig.Init), the language list from the server
		/// (Localization.UpdateLangugesJson), the chosen language and difficulty level, and the
		/// scores of that language read from the (empty) data folder.
		/// </summary>
		public static void InitApp(string language = "en", int level = 0, params string[] otherLanguages)
		{
			AppConfig.Init();
			string langs = "";
			foreach (string l in new[] { language }.Concat(otherLanguages))
				langs += (langs.Length > 0 ? "," : "") + "{\"name\":\"" + l + "\",\"full_name\":\"" + l + "\",\"client_name\":\"" + l +
					"\",\"locales\":[{\"name\":\"" + l + "\",\"client_short_name\":\"" + l + "\"}]}";
			Localization.UpdateLangugesJson("{\"languages\":[" + langs + "]}");
			Settings.Language = language;
			Settings.LevelOfDifficulty = level;
			Scores.RefreshScoreForUsersAndLessonsJson();
		}

		/// <summary>
		/// (3) The lesson as the app makes it: listed in the lessons JSON (Lesson.InitializeLessonsFromJson
		/// registers it by number), then its own JSON read with all tasks (Lesson.UpdateFromJson).
		/// </summary>
		public static Lesson ParseLesson(int number, string lessonJson)
		{
			Lesson.InitializeLessonsFromJson("{\"lessons\":[{\"number\":" + number + ",\"url\":\"/lessons/" + number +
				".json\",\"published\":true}]}");
			Lesson lesson = Lesson.GetLessonByNumber(number);
			if (!lesson.UpdateFromJson(lessonJson, Lesson.TaskParsing.FullTaskParsing))
				throw new ArgumentException("lesson JSON does not parse");
			return lesson;
		}

		/// <summary>
		/// An orthographic camera, one unit a pixel, in front of the screen (taps are rays of up to RayDistance).
		/// CameraS takes Camera.main once per process, so each test's camera is put in its place; the app's
		/// CameraS is made as Main's start makes it.
		/// </summary>
		public static void MainCamera()
		{
			var cam = new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
			cam.orthographic = true;
			cam.orthographicSize = Screen.height / 2f;
			cam.transform.position = new Vector3(0, 0, -1000);
			typeof(CameraS).GetField("_camera", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, cam);
			CyvibexController.mainCamera = new CameraS();
		}

		/// <summary>
		/// (4) A one-task lesson's task screen as LessonScene opens it: after (1), (2) and prepare, the
		/// camera, Main.Awake (its start kept from running), CyvibexController.Init, the lesson with the
		/// task's saved result if any; then InitSceneObjects and DoLoadingTask (the "Task" holder with CurrentTask, the behaviour named by the
		/// task type, else TaskErrorBehaviour, and InitTb), the frames that run Start and SetTask, and
		/// HideTransitionScreen's RunTaskSafe run until the screen is loaded.
		/// </summary>
		public static T PlayTask<T>(string taskJson, string lessonFields = "", TaskResult saved = null, Action prepare = null) where T : TaskScript
		{
			Reset();
			InitApp();
			prepare?.Invoke();
			MainCamera();
			var main = new GameObject("Main").AddComponent<Main>(); // Main.Awake: the base objects and screen metrics
			main.enabled = false; // Main's start would fetch the app's data from the server
			CyvibexController.Init(main);

			Lesson lesson = ParseLesson(5, "{" + lessonFields + "\"title\":\"T\",\"tasks\":[" + taskJson + "]}");
			LessonResult.CreateNewLessonResult(lesson.number);
			if (saved != null)
				LessonResult.AddTaskResult(lesson.GetTaskByIndex(0), saved);
			var scene = new GameObject("LessonScene").AddComponent<LessonScene>();
			scene.lesson = lesson;
			CyvibexController._LessonScene = scene;
			CyvibexController._NavigationBar = NaviBar.Instance;
			CyvibexController._NavigationBar.lesson = lesson;
			CyvibexController._LessonNavigation = scene.gameObject.AddComponent<LessonNavigation>();
			CyvibexController._LessonNavigation.Init(lesson, scene.transform);
			var taskObj = new GameObject("Task");
			taskObj.transform.SetParent(scene.transform);
			lesson.SetTaskByInxAsCurrent(0);
			Task.CurrentTask = lesson.GetTaskByIndex(0);
			taskObj.AddComponent<CurrentTask>().task = Task.CurrentTask;
			var tbType = typeof(TaskBehaviour).Assembly.GetType("Cyvibex.TaskBehaviours.Task" + Task.CurrentTask.type.ToCamelCase() + "Behaviour")
				?? typeof(TaskErrorBehaviour);
			((TaskBehaviour)taskObj.AddComponent(tbType)).InitTb();
			EngineLoop.Run(3); // Start and SetTask
			var ts = (T)scene.GetCurrentTaskScript();
			ts.RunTaskSafe(true);
			if (!EngineLoop.RunUntil(() => ts.IsLoaded, 600))
				throw new TimeoutException("the task screen did not load");
			return ts;
		}

		/// <summary>(5) The task's result as leaving the task saves it, read back from LessonResult.</summary>
		public static TR SavedResult<TR>(TaskScript ts) where TR : TaskResult
		{
			ts.SaveResult();
			return (TR)LessonResult.GetTaskResult(ts.CurrentTask);
		}
	}
}
