using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;
using Cyvibex.Scenes;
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
	}
}
