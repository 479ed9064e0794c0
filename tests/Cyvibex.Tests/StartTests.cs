using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Cyvibex.Tests
{
	/// <summary>
	/// The start as the README runs it: the player (Main through Awake and Start, the first-launch taps,
	/// Home), each run in a process of its own with an empty data folder, as a first start is: the app
	/// keeps its state in statics that no in-process reset brings back to a fresh start.
	/// </summary>
	public class StartTests
	{
		// A child's first start: confirm the language, tap age 12 on the wheel (it turns to the front), tap it again.
		internal static readonly string[] FirstStart = { "300", "tap:ButtonOk", "120", "tap:12", "60", "tap:12", "300" };

		/// <summary>The player's log and, after "--- screen ---", what the screen shows.</summary>
		internal static string Run(params string[] args) => RunWithPrefs(null, args);

		/// <summary>Run, with the data folder's PlayerPrefs file (playerprefs.json) holding prefsJson when given.</summary>
		internal static string RunWithPrefs(string prefsJson, params string[] args)
		{
			var dataDir = Directory.CreateTempSubdirectory("start");
			try
			{
				if (prefsJson != null) File.WriteAllText(Path.Combine(dataDir.FullName, "playerprefs.json"), prefsJson);
				var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
				psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Player.dll"));
				foreach (var a in args) psi.ArgumentList.Add(a);
				psi.Environment["UNITY_PERSISTENT_DATA_PATH"] = dataDir.FullName;
				using var player = Process.Start(psi);
				var err = player.StandardError.ReadToEndAsync();
				string output = player.StandardOutput.ReadToEnd() + err.Result;
				Assert.True(player.WaitForExit(120000), "the player did not finish");
				Assert.Equal(0, player.ExitCode);
				Assert.DoesNotContain("[Exception]", output);
				return output;
			}
			finally { dataDir.Delete(true); }
		}

		/// <summary>Run, against a copy of the served data that change has altered, served on 127.0.0.1:3000 before the
		/// player would start its own backend there.</summary>
		internal static string RunOnChangedData(Action<string> change, params string[] args)
		{
			string src = Path.Combine(AppContext.BaseDirectory, "data"), data = Directory.CreateTempSubdirectory("data").FullName;
			foreach (var f in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
			{
				Directory.CreateDirectory(Path.GetDirectoryName(data + f.Substring(src.Length)));
				File.Copy(f, data + f.Substring(src.Length));
			}
			change(data);
			var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
			foreach (var a in new[] { Path.Combine(AppContext.BaseDirectory, "Server.dll"), "3000", data }) psi.ArgumentList.Add(a);
			using var server = Process.Start(psi);
			try
			{
				Assert.StartsWith("Serving", server.StandardOutput.ReadLine());
				return Run(args);
			}
			finally { server.Kill(); server.WaitForExit(); Directory.Delete(data, true); }
		}

		internal static string Screen(string output) => output.Substring(output.IndexOf("--- screen ---", StringComparison.Ordinal));

		[Fact]
		public void FirstStartReachesHomeShowingTheServedLessons()
		{
			string screen = Screen(Run(FirstStart));
			Assert.DoesNotContain("AgeSelectionScene", screen);
			foreach (var title in new[] { "First words", "Animals", "Colours", "Find the words", "Crossword" })
				Assert.Contains("\"" + title + "\"", screen);
		}

		[Fact]
		public void DeepLinkOpensTheTaskScreen()
		{
			// The link names lesson 1's task 1 (a choose_answers task); the app asks before it follows it.
			string screen = Screen(Run(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Concat(FirstStart, new[] { "#/en/level1/1/1", "tap:Go to", "600" }))));
			Assert.Contains("TaskChooseAnswers", screen);
			foreach (var text in new[] { "Which one is an animal?", "Cat", "Chair", "Cup" })
				Assert.Contains("\"" + text + "\"", screen);
		}

		[Fact]
		public void DeepLinkToLessonsOfWhichTheFirstIsUnknownLeavesLaterLinksWorking()
		{
			// Lessons 99 (served nowhere) and 1: the app asks about lesson 1's theme; cancelled, a later link is still followed.
			string screen = Screen(Run(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Concat(FirstStart, new[] {
				"#/en/level1/99,1", "300", "tap:Cancel", "60", "#/en/level1/1/1", "tap:Go to", "600" }))));
			Assert.Contains("TaskChooseAnswers", screen);
			Assert.Contains("\"Which one is an animal?\"", screen);
		}

		[Fact]
		public void LevelBubbleOpenedWhileTheLastOneFadesClosesOnATapOutside()
		{
			// Close the first-run bubble, open level 2's within the 0.3 s fade of its dimmed overlay, tap beside it.
			string screen = Screen(Run(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Concat(FirstStart, new[] {
				"tap:Button_closeIcon", "5", "tap:LevelLabel_1", "60", "tap:DifficultySelectorOverlay", "60" }))));
			Assert.DoesNotContain("Bubble", screen);
			Assert.DoesNotContain("DifficultySelectorOverlay", screen);
		}

		// A data copy whose lesson list has, after "First words", a tag with no lesson_ids: it gets no lessons, so Home
		// shows no group for it and each lesson tile once.
		[Fact]
		public void TagWithoutLessonIdsGetsNoLessonsOnHome()
		{
			string screen = Screen(RunOnChangedData(data =>
			{
				string list = Path.Combine(data, "api/v6/lessons/en-us/level1.json"), json = File.ReadAllText(list);
				int end = json.LastIndexOf(']', json.IndexOf("\"lessons\"", StringComparison.Ordinal));
				File.WriteAllText(list, json.Substring(0, end) + ",{\"id\":2,\"name\":\"coming-soon\",\"title_key\":\"regular_coming_soon\","
					+ "\"subtitle_key\":\"regular_coming_soon_subtitle\",\"title\":\"Coming soon\"}" + json.Substring(end));
			}, FirstStart));
			Assert.Contains("GroupObj_0", screen);
			Assert.DoesNotContain("GroupObj_1", screen);
			Assert.Single(System.Text.RegularExpressions.Regex.Matches(screen, "LessonName: \"Animals\""));
		}
	}
}
