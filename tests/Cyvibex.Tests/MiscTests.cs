using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.IO.Compression;
using System.Threading;
using Cyvibex.Common;
using Cyvibex.Scenes;
using Cyvibex.Utils;
using UnityEngine;
using Xunit;
using static Cyvibex.Player.Program;
using static Cyvibex.Tests.AppHarness;

namespace Cyvibex.Tests
{
	// The lab scene, the notification permission and the web help panel: each answers the user and lets him go on.
	public class MiscTests
	{
		const string LabTask = "{\"id\":1,\"type\":\"animated_story\",\"additional_data\":{\"type\":\"lab_scene\"}," +
			"\"data\":{\"view\":\"\",\"images\":[{\"key\":\"TITLE\",\"text\":{\"content\":\"Our lab\"}}]}}";

		// The lab scene as a system lesson's task screen, with the app's texts that ship with it.
		static LabScene PlayLab() => PlayTask<LabScene>(LabTask, prepare: () => Cyvibex.L10n.Localization.Init(Cyvibex.Common.Settings.Language));

		// The lab scene shows its title, and its close button goes home: the lesson scene is left.
		[Fact]
		public void LabSceneShowsItsTitleAndItsCloseButtonLeavesIt()
		{
			var lab = PlayLab();
			Assert.Contains("Our lab", lab.GetComponentInChildren<TaskScripts.BubbleUI_Script>().GetComponentInChildren<ISunText>().text);
			Assert.True(Tap("Button_closeIcon", 10));
			EngineLoop.Run(120);
			Assert.True(CyvibexController._LessonScene == null);
		}

		// A system scene whose task has objects but no skeleton (here an audio only) is set up all the same.
		[Fact]
		public void LabSceneWithAnAudioObjectAndNoSkeletonShowsItsTitle()
		{
			var lab = PlayTask<LabScene>(LabTask.Substring(0, LabTask.Length - 1) + ",\"objects\":[{\"id\":\"1\",\"type\":\"audio\",\"audio\":{\"mp3\":\"music.mp3\"}}]}",
				prepare: () => Cyvibex.L10n.Localization.Init(Cyvibex.Common.Settings.Language));
			Assert.Contains("Our lab", lab.GetComponentInChildren<TaskScripts.BubbleUI_Script>().GetComponentInChildren<ISunText>().text);
		}

		// The notify scene's answer as the user gives it on the device's prompt: allowed, Main schedules the reminders.
		[Fact]
		public void AllowedNotificationsScheduleTheReminders()
		{
			PlayLab(); // the app as a system scene has it
			var main = CyvibexController.mainScript;
			main.didMainStartCompleted = true;
			var log = new List<string>();
			Application.LogCallback keep = (c, s, t) => log.Add(c);
			Application.logMessageReceived += keep;
			main.RequestNotificationInitAndPermission(granted => main.OnSystemSceneEnd("notify", granted, granted ? "allowed" : "denied"));
			Assert.True(Tap("Allow", 10));
			EngineLoop.Run(60);
			Application.logMessageReceived -= keep;
			Assert.True(PlatformAPIs.isNotificationsPermissionGiven());
			Assert.Contains(log, l => l.StartsWith("Notifications: reminder 1 scheduled"));
		}

		// The web help panel's page (a served zip) loads, so its OK button closes the panel.
		[Fact]
		public void WebHelpPanelClosesOnceItsPageLoaded()
		{
			PlayLab();
			using (var zip = ZipFile.Open(Path.Combine(DataDir, "help.zip"), ZipArchiveMode.Create))
				using (var w = new StreamWriter(zip.CreateEntry("index.html").Open())) w.Write("<html>How to play</html>");
			new Thread(() => Cyvibex.Server.Program.Main(new[] { "3001", DataDir })) { IsBackground = true }.Start();
			Thread.Sleep(300);
			WebHelpScreen.CreateInstance("http://localhost:3001/help.zip");
			// taps OK until the panel closes, well before the app's 17 s load timeout (which enables OK as well)
			Assert.True(EngineLoop.RunUntil(() => { Thread.Sleep(5); Tap("OK", 1); return !WebHelpScreen.IsInstance; }, 120));
		}

		// The player in a data folder kept from run to run, as the app starts again on the same device.
		static string RunIn(string dataDir, params string[] args)
		{
			var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
			psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Player.dll"));
			foreach (var a in args) psi.ArgumentList.Add(a);
			psi.Environment["UNITY_PERSISTENT_DATA_PATH"] = dataDir;
			using var player = Process.Start(psi);
			string output = player.StandardOutput.ReadToEnd();
			player.WaitForExit();
			Assert.DoesNotContain("[Exception]", output);
			return output;
		}

		// The first start keeps the system lesson (its zips) and its music: the next start counts it downloaded and plays the music.
		[Fact]
		public void SystemLessonAndItsMusicAreKeptForTheNextStart()
		{
			var dir = Directory.CreateTempSubdirectory("restart").FullName;
			try
			{
				RunIn(dir, StartTests.FirstStart);
				string log = RunIn(dir, "300");
				Assert.DoesNotContain("Will dnld sys less 5: wasDnld=False", log);
				Assert.DoesNotContain("isImportantJsonDownloaded = false", log);
				Assert.Contains("\"isMusicPlaying\":true", log);
			}
			finally { Directory.Delete(dir, true); }
		}

		// The share scene from the info screen: the icon dragged up and the grown-ups' question (17+92) answered, it adds 20 diamonds and says thanks.
		[Fact]
		public void ShareSceneAnsweredAddsItsPointsAndSaysThanks()
		{
			string screen = StartTests.Screen(StartTests.Run(StartTests.FirstStart.Concat(new[] { "tap:Button_closeIcon", "60", "tap:Button_groupIcon", "60",
				"tap:Button_infoIcon", "120", "tap:ShareAndroid", "300", "drag:Phone_App_Icon:text_field", "400",
				"tap:KeyBtn#1", "10", "tap:KeyBtn#11", "10", "tap:KeyBtn#9", "10", "tap:OK", "200" }).ToArray()));
			Assert.Contains("Title: \"Thank you!\"", screen);
			Assert.Contains("diamond_score\n      Text: \"20\"", screen);
		}

		// The achievements table shows the achievements' names from the served texts.
		[Fact]
		public void AchievementsTableShowsTheNames()
		{
			string screen = StartTests.Screen(StartTests.Run(StartTests.FirstStart.Concat(new[] { "tap:Button_closeIcon", "60", "tap:Button_groupIcon", "60",
				"tap:Button_achievementIcon", "120" }).ToArray()));
			Assert.Contains("MusicLover: \"\u2713 Music lover 100%\"", screen);
			Assert.Contains("WeekInRow: \"  A week in a row 0%\"", screen);
		}

		// A session key and served A/B experiments: the assigned group goes to the user properties (logged by the analytics stand-in).
		[Fact]
		public void ABGroupOfTheSessionKeyIsInTheUserProperties()
		{
			PlayLab();
			Features.Init("{\"data\":{\"ab_experiments\":{\"newNav\":\"control.8,test.8\"}}}");
			Settings.SessionKey = "0123456789abcdef0123456789abcdef"; // its hex digits sum to 240: bucket 0 of 16
			ABTesting.SetABtestingExperiments();
			EngineLoop.Run(2);
			var log = new List<string>();
			Application.LogCallback keep = (c, s, t) => log.Add(c);
			Application.logMessageReceived += keep;
			Main.UpdateUserProps();
			Application.logMessageReceived -= keep;
			Assert.Contains(log, l => l.StartsWith("Amplitude: user properties") && l.Contains("\"abExp_exposure\":\"newNav_control\""));
		}
	}
}
