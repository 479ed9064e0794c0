using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Cyvibex.Common;
using Cyvibex.L10n;
using Cyvibex.Models.Results;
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
		/// (1) A reset engine, an empty data folder and PlayerPrefs, and none of the app's lessons or
		/// lesson result left from an earlier test (InitApp reloads the scores).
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
	}
}
