using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Cyvibex.Tests
{
	/// <summary>The app's network probe (DownloadScript.DetectReachableHostIe) after a failed lesson download, with the player.</summary>
	public class NetworkTests
	{
		static string[] HomeThen(params string[] taps) => StartTests.FirstStart.Concat(new[] { "tap:Button_closeIcon", "60" }).Concat(taps).ToArray();

		// No network (the player in a network namespace of its own, its loopback down: not even its own server answers):
		// a lesson to download says there is no connection.
		[Fact]
		public void NoNetworkSaysThereIsNoInternetConnection()
		{
			var psi = new ProcessStartInfo("unshare") { RedirectStandardOutput = true };
			foreach (var a in new[] { "-rn", "dotnet", Path.Combine(AppContext.BaseDirectory, "Player.dll") }.Concat(HomeThen("tap:Animals", "900"))) psi.ArgumentList.Add(a);
			var dataDir = Directory.CreateTempSubdirectory("net").FullName;
			psi.Environment["UNITY_PERSISTENT_DATA_PATH"] = dataDir;
			using var player = Process.Start(psi);
			string output = player.StandardOutput.ReadToEnd();
			Directory.Delete(dataDir, true);
			Assert.DoesNotContain("[Exception]", output);
			Assert.Contains("Hint: \"There is no internet connection.", StartTests.Screen(output));
		}

		// Lesson 4's JSON missing: its download fails, the probe finds the backend (the API hosts are this machine's), and Colours downloads and opens.
		[Fact]
		public void AfterAFailedDownloadAnotherLessonDownloadsAndOpens()
		{
			string screen = StartTests.Screen(StartTests.RunOnChangedData(data => File.Delete(Path.Combine(data, "api/v6/lessons/en-us/level1/4.json")),
				HomeThen("tap:Crossword", "900", "tap:Colours", "900", "tap:Colours", "900")));
			Assert.Contains("Title: \"Colours []\"", screen);
		}
	}
}
