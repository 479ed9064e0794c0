using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Cyvibex.Handlers;
using Cyvibex.TaskScripts;
using UnityEngine;
using Xunit;

namespace Cyvibex.Tests
{
	/// <summary>A lesson played through the player, as a child plays it after the first start.</summary>
	public class LessonPlayTests
	{
		[Fact]
		public void RightAnswerOnTheFirstTaskOpensTheNextWithTheScoreInTheTopBar()
		{
			// Close the level bubble, open lesson 1 and its task 1, answer right, go forward.
			string screen = StartTests.Screen(StartTests.Run(StartTests.FirstStart.Concat(new[] {
				"tap:Button_closeIcon", "60", "tap:Animals", "600", "tap:Button_arrowIcon1", "300",
				"tap:Cat", "900", "tap:Button_arrowIcon1", "300" }).ToArray()));
			Assert.Contains("\"Which animals can fly?\"", screen);
			Assert.Matches(new Regex("star_score\\s+Text: \"10\""), screen);
		}

		[Fact]
		public void TheStandardDiamondRewardIsAddedOnce()
		{
			// A data copy whose flags switch to the standard reward (disableImprovedRewardDiamond): task 1 right adds its 3
			// diamonds to the 50 of the start once, also when the task's stars are gone on the way to task 2.
			string screen = StartTests.Screen(StartTests.RunOnChangedData(data =>
			{
				string json = Path.Combine(data, "api/v6/additional_data.json");
				File.WriteAllText(json, File.ReadAllText(json).Replace("\"flags\": []", "\"flags\": [\"disableImprovedRewardDiamond\"]"));
				File.Delete(json + ".zip");
				using (var zip = System.IO.Compression.ZipFile.Open(json + ".zip", System.IO.Compression.ZipArchiveMode.Create))
					System.IO.Compression.ZipFileExtensions.CreateEntryFromFile(zip, json, "additional_data.json");
			}, StartTests.FirstStart.Concat(new[] { "tap:Button_closeIcon", "60", "tap:Animals", "600", "tap:Button_arrowIcon1", "300",
				"tap:Cat", "900", "tap:Button_arrowIcon1", "300" }).ToArray()));
			Assert.Contains("\"Which animals can fly?\"", screen);
			Assert.Matches(new Regex("diamond_score\\s+Text: \"53\""), screen);
		}

		[Fact]
		public void DragsPutTheUnjumbledWordsInOrder()
		{
			// Lesson 1's task 3 by its link: each word dropped before the one it goes before, whatever the shuffle.
			string screen = StartTests.Screen(StartTests.Run(StartTests.FirstStart.Concat(new[] { "#/en/level1/1/3", "tap:Go to", "600",
				"drag:The:cat", "60", "drag:jump:faceSpr#4", "60", "drag:cat:jump", "60", "drag:can:jump", "300" }).ToArray()));
			Assert.Contains("phrTextObj: \"Done\"", screen);
		}

		[Fact]
		public void AnImageTaskCanBeLeftOnceItsViewTimerEnds()
		{
			// The picture is on disk in the lesson's raster folder; the forward button waits 15 s on it.
			AppHarness.PlayTask<TaskImageScript>("{\"id\":1,\"type\":\"image\",\"points\":0,\"data\":{\"image\":{\"raster\":\"a.png\"}}}", prepare: () => {
				Directory.CreateDirectory(Path.Combine(AppHarness.DataDir, "lessons/images/raster/5/320"));
				File.WriteAllBytes(Path.Combine(AppHarness.DataDir, "lessons/images/raster/5/320/a.png"), Convert.FromBase64String(
					"iVBORw0KGgoAAAANSUhEUgAAAAIAAAACCAIAAAD91JpzAAAAEElEQVR4nGN41qMBRAwQCgAv3gZpwiXDgAAAAABJRU5ErkJggg=="));
			});
			EngineLoop.Run(60 * 16);
			Assert.True(NaviBar.Instance.IsFwdButtonEnabled());
		}

		[Fact]
		public void LessonSixsVideoPlaysToItsEndAndLeavesTheTask()
		{
			// Lesson 6's task 5 by its link (sent twice: the first fetches the lesson): the served 2 s clip plays to
			// its end, which makes the task done and goes on to task 6, the map story (played through its frame, no error dialog).
			string output = StartTests.Run(StartTests.FirstStart.Concat(new[] { "tap:Button_closeIcon", "60",
				"#/en/level1/6/5", "300", "#/en/level1/6/5", "300", "tap:Go to", "600" }).ToArray());
			Assert.Matches(new Regex("taskEnd \\{\"taskID\":\"5\",\"taskType\":\"video\".*\"taskStatus\":\"Done\""), output);
			Assert.Contains("TaskMap", StartTests.Screen(output));
			Assert.DoesNotContain("\"Oops!\"", StartTests.Screen(output));
		}

		[Fact]
		public void LessonSixsStoryPlaysToItsEndAndIsLeftDone()
		{
			// Task 7 by its link: its one frame plays to the end (over silence, as it has no voiceover) and the Done panel
			// shows; its close and the forward button leave the task done for task 8.
			string output = StartTests.Run(StartTests.FirstStart.Concat(new[] { "tap:Button_closeIcon", "60", "#/en/level1/6/7", "300",
				"#/en/level1/6/7", "300", "tap:Go to", "600", "tap:Button_closeIcon", "120", "tap:Button_arrowIcon1", "300" }).ToArray());
			Assert.Matches(new Regex("taskEnd \\{\"taskID\":\"7\",\"taskType\":\"animated_story\".*\"taskStatus\":\"Done\""), output);
			Assert.Contains("TaskFirstLetter", StartTests.Screen(output));
		}

		[Fact]
		public void TheSmileysTaskTakesTheAnswerBoxNotTheQuestionBox()
		{
			// Lesson 6's task 15: the skeleton's question box only switches its animation; its "easy" box answers.
			string screen = StartTests.Screen(StartTests.Run(StartTests.FirstStart.Concat(new[] { "tap:Button_closeIcon", "60",
				"#/en/level1/6/15", "300", "#/en/level1/6/15", "300", "tap:Go to", "600",
				"tap:question1_box", "120", "tap:easy1_box", "600" }).ToArray()));
			Assert.Matches(new Regex("star_score\\s+Text: \"10\""), screen);
		}
	}
}
