/*
 * Builds lessons from inline JSON through AppHarness and checks the parsed tasks, the results that
 * are saved and read back, and the per-language score records. Every test starts with
 * AppHarness.Reset and InitApp, because LessonResult.currentLessonResult and Scores.currLangScores
 * are static and would otherwise carry over between tests. Results follow a fixed order:
 * CreateNewLessonResult, then AddTaskResult for each task, then SaveToLocal, then clearing
 * currentLessonResult so that ReadFromLocalByLesson has to rebuild it from storage.
 */
using Cyvibex.Common;
using Cyvibex.Models.Results;
using Cyvibex.Models.Tasks;
using Xunit;
using Task = Cyvibex.Models.Tasks.Task;

namespace Cyvibex.Tests
{
	// A lesson's JSON becomes its Task models; results of its tasks give the lesson's score,
	// progress and done state, which Scores keeps per language.
	public class LessonModelTests
	{
		/// <summary>
		/// Three images cover the parsed cases: image 7 has a raster, a data string, a spine and
		/// two anim_ts entries, image 8 is text only, and image 9 has only a spine; the one frame
		/// carries the tag string "a; b;".
		/// </summary>
		const string StoryTask = @"{""id"":2,""type"":""animated_story"",""points"":3,
			""additional_data"":{""spine"":{""skeletons"":[{""skeleton_inx"":0,""crystal"":{""name"":""c1"",""do_pause"":true}}]}},
			""data"":{""background"":{""size"":{""width"":1000,""height"":500}},
				""images"":[
					{""id"":""7"",""image"":{""raster"":""a.png""},""position"":{""x"":10,""y"":20,""z"":1},""data"":""answ_c; insert_ltrs1_2"",
					 ""spine"":{""json"":""s.json"",""data"":""s.atlas"",""textures"":[""s.png""]},
					 ""anim_ts"":[{""anim_name"":""walk"",""track_idx"":1,""start_ts"":0.5,""end_ts"":2,""type"":""fit""},{""anim_name"":""idle""}]},
					{""id"":""8"",""text"":{""content"":""Hi"",""color"":""#112233""}},
					{""id"":""9"",""spine"":{""json"":""t.json""}}],
				""frames"":[{""start"":{""timestamp"":0,""viewport"":{""size"":{""width"":100,""height"":50},""position"":{""x"":0,""y"":0}}},
					""end"":{""timestamp"":2,""viewport"":{""size"":{""width"":200,""height"":100},""position"":{""x"":5,""y"":5}}},""tag"":""a; b;""}]}}";

		/// <summary>
		/// Worth 4 points, with one vertical and one horizontal word, so its result can later be
		/// completed with words 1 and 2.
		/// </summary>
		const string CrosswordTask = @"{""id"":3,""type"":""crossword"",""points"":4,""data"":{""words"":{
			""vertical"":[{""id"":1,""word"":""AB""}],""horizontal"":[{""id"":2,""word"":""BC""}]}}}";

		/// <summary>
		/// Joins the task objects with commas inside the tasks array, so each argument must be one
		/// complete task JSON object.
		/// </summary>
		static string LessonJson(params string[] tasks)
		{
			return "{\"title\":\"Five\",\"tasks\":[" + string.Join(",", tasks) + "]}";
		}

		[Fact]
		public void LessonJsonBecomesTaskModelsOfEachType()
		{
			AppHarness.Reset();
			AppHarness.InitApp();
			Lesson lesson = AppHarness.ParseLesson(5, LessonJson(
				@"{""id"":1,""type"":""bubble"",""points"":2,""data"":{""text"":""Hello"",""image"":{""raster"":""b.png""}}}",
				StoryTask,
				@"{""id"":4,""type"":""classify"",""points"":1,""additional_data"":{""spine"":{
					""animation_onclick"":[{""skeleton_name"":""any"",""b_box_name"":""box"",""b_box_text"":""Tap"",""anim_names"":[""jump"",""spin""]}],
					""animation_binding"":[{""anim_caller"":""jump"",""caller_delay"":0.5,""anim_called"":""wave"",""called_delay"":1}]}},""data"":{}}"));

			Assert.Equal(3, lesson.TaskCount);
			var bubble = Assert.IsType<TaskBubble>(lesson.GetTaskByIndex(0));
			Assert.Equal("Hello", bubble.text);
			// Raster file names are prefixed with the lesson's rasterImagesPath, and the story's
			// spine json below gets the same prefix.
			Assert.Equal(lesson.rasterImagesPath + "b.png", bubble.imagePath);
			Assert.Equal(2, bubble.points);

			var story = Assert.IsType<TaskAnimatedStory>(lesson.GetTaskById(2));
			Assert.True(story.isAnimatedStory);
			Assert.Equal(3, story.storyImages.Length);
			var img = story.storyImages[0];
			Assert.Equal(lesson.rasterImagesPath + "a.png", img.imagePath);
			Assert.Equal(new UnityEngine.Vector3(10, 20, 1), img.position);
			// "answ_c; insert_ltrs1_2" is split at the semicolon, and the parts lose the space
			// that follows it.
			Assert.Equal(new[] { "answ_c", "insert_ltrs1_2" }, img.dataArr);
			Assert.Equal(lesson.rasterImagesPath + "s.json", img.storySpine.jsonPath);
			Assert.Equal("walk", img.storySpine.animTS[0].animName);
			Assert.Equal(0.5f, img.storySpine.animTS[0].startTS);
			// The first anim_ts entry has start_ts and end_ts, so isNoTs is false; the second
			// entry names only its animation, so isNoTs is true.
			Assert.False(img.storySpine.animTS[0].isNoTs);
			Assert.True(img.storySpine.animTS[1].isNoTs);
			Assert.Equal("Hi", story.storyImages[1].textContent);
			Assert.Equal("#112233", story.storyImages[1].textColorHex);
			// Skeletons are numbered in the order of the images that have one.
			Assert.Equal(0, story.animationsIdMap["7"]);
			Assert.Equal(1, story.animationsIdMap["9"]);
			Assert.False(story.animationsIdMap.ContainsKey("8"));
			// "a; b;" gives two tags, and the empty piece after the last semicolon is dropped.
			Assert.Equal(new[] { "a", "b" }, story.FramesData[0].frTags);
			Assert.Equal(2f, story.FramesData[0].end_timestamp);
			// The crystal comes from the additional_data skeleton entry with skeleton_inx 0.
			Assert.Equal("c1", story.animFrames[0].oCrystal.name);
			Assert.True(story.animFrames[0].oCrystal.do_pause);
			// Passes " insert_ltrs1_2" with the leading space kept and expects its
			// underscore-separated parts back as type, value and story id.
			story.GetSubTaskData(img.data.Substring(img.data.IndexOf(';') + 1), out string type, out string val, out string storyId);
			Assert.Equal(("insert", "ltrs1", "2"), (type, val, storyId));

			var classify = Assert.IsType<TaskClassify>(lesson.GetTaskById(4));
			Assert.Equal(new[] { "jump", "spin" }, classify.animGroups[0].anim_names);
			Assert.Equal("Tap", classify.animGroups[0].bboxText);
			Assert.Equal("wave", classify.animBindings[0].anim_called);
			Assert.Equal(1f, classify.animBindings[0].called_delay);
		}

		[Fact]
		public void BrokenTaskBecomesTaskErrorAndTheOthersStay()
		{
			AppHarness.Reset();
			AppHarness.InitApp();
			Lesson lesson = AppHarness.ParseLesson(5, LessonJson(
				@"{""id"":1,""type"":""no_such_task"",""points"":1,""data"":{}}",
				@"{""id"":2,""type"":""crossword"",""points"":1,""data"":{}}",
				CrosswordTask));

			Assert.Equal(3, lesson.TaskCount);
			var unknown = Assert.IsType<TaskError>(lesson.GetTaskByIndex(0));
			Assert.Equal(1, unknown.taskId);
			// The task's id is kept, and the snake_case type shows up in the title as
			// "NoSuchTask".
			Assert.Contains("NoSuchTask", unknown.title);
			// A crossword without its words fails while parsing its data.
			var broken = Assert.IsType<TaskError>(lesson.GetTaskByIndex(1));
			Assert.Equal(2, broken.taskId);
			Assert.Equal("error", broken.type);
			// The valid crossword after the two broken tasks still parses, so a bad task leaves
			// the rest of the lesson usable.
			Assert.IsType<TaskCrossword>(lesson.GetTaskByIndex(2));
		}

		[Fact]
		public void TaskResultsGiveLessonScoreProgressAndDoneSavedAndLoadedBack()
		{
			AppHarness.Reset();
			AppHarness.InitApp("en", 0);
			Lesson lesson = AppHarness.ParseLesson(5, LessonJson(
				@"{""id"":1,""type"":""bubble"",""points"":2,""data"":{""text"":""Hi""}}",
				CrosswordTask,
				// No points: counts neither for the score nor for completion.
				@"{""id"":6,""type"":""bubble"",""points"":0,""data"":{""text"":""Bye""}}"));
			// Must run before AddTaskResult, which adds to LessonResult.currentLessonResult.
			LessonResult.CreateNewLessonResult(5);

			LessonResult.AddTaskResult(lesson.GetTaskById(1), new TaskResult { taskId = 1, status = TaskResult.Status.Done, lesson = lesson });
			var cw = new TaskCrosswordResult(3) { status = TaskResult.Status.Opened, lesson = lesson };
			// A partial word on an Opened crossword scores nothing, so only the bubble's 2 points
			// count; one of the two tasks with points is done, which gives progress 50.
			cw.AddWord(1, "A ");
			LessonResult.AddTaskResult(lesson.GetTaskById(3), cw);
			LessonResult lr = LessonResult.currentLessonResult;
			lr.SaveToLocal();
			Assert.Equal((2, false, 50f), (lr.score, lr.isDone, lr.progress));
			Assert.Equal(50f, LessonResult.GetProgress(5));

			cw = new TaskCrosswordResult(3) { status = TaskResult.Status.Done, lesson = lesson };
			cw.AddWord(1, "AB");
			cw.AddWord(2, "BC");
			// Word 1 is added a second time; the count of 2 checked after the read-back shows that
			// the repeat does not add a third word.
			cw.AddWord(1, "AB");
			LessonResult.AddTaskResult(lesson.GetTaskById(3), cw);
			lr.SaveToLocal();
			// Both tasks with points are now done, giving 2 + 4 = 6 points and progress 100; the
			// zero-point bubble is still left out.
			Assert.Equal((6, true, 100f), (lr.score, lr.isDone, lr.progress));

			// Clearing the static result makes ReadFromLocalByLesson rebuild it from what
			// SaveToLocal wrote, so the checks below test the stored copy.
			LessonResult.currentLessonResult = null;
			Assert.True(LessonResult.ReadFromLocalByLesson(5));
			lr = LessonResult.currentLessonResult;
			Assert.Equal((6, true, 100f), (lr.score, lr.isDone, lr.progress));
			var back = Assert.IsType<TaskCrosswordResult>(LessonResult.GetTaskResult(lesson.GetTaskById(3)));
			Assert.True(back.IsDone());
			Assert.Equal(2, back.words.Count);
			Assert.Equal("BC", back.GetWord(2).word);
			Scores.ScoreAndIsDone s = Scores.currLangScores.GetLessonScoresAndIsDoneForCurrLevel(5);
			// The task counts of 2 leave out the zero-point bubble, which matches the progress
			// values of 50 and 100 above.
			Assert.Equal((6, true, 100, 2, 2), (s.score, s.isDone, s.progress, s.doneTaskCount, s.taskCount));
		}

		[Fact]
		public void MiniGameResultKeepsThePlayersPositionWhenReadBack()
		{
			AppHarness.Reset();
			AppHarness.InitApp("en", 0);
			Lesson lesson = AppHarness.ParseLesson(5, LessonJson(
				@"{""id"":1,""type"":""mini_game"",""points"":2,""data"":{""files"":[]},""additional_data"":{""game_name"":""TestLevel""}}"));
			LessonResult.CreateNewLessonResult(5);
			// A fractional and a negative coordinate check that both positions come back unchanged
			// after the save and read-back.
			var game = new TaskMiniGameResult(1) { status = TaskResult.Status.Opened, lesson = lesson, resultPlayerXpos = 2.5f, resultPlayerYpos = -1.25f };
			LessonResult.AddTaskResult(lesson.GetTaskById(1), game);
			LessonResult.currentLessonResult.SaveToLocal();

			LessonResult.currentLessonResult = null;
			Assert.True(LessonResult.ReadFromLocalByLesson(5));
			var back = Assert.IsType<TaskMiniGameResult>(LessonResult.GetTaskResult(lesson.GetTaskById(1)));
			Assert.Equal((2.5f, -1.25f), (back.resultPlayerXpos, back.resultPlayerYpos));
		}

		[Fact]
		public void ScoresKeepLevelsAndTotalsPerLanguage()
		{
			AppHarness.Reset();
			AppHarness.InitApp("en", 0, "ru");
			// Each lesson's record is saved as a raw comma-separated string; the assertions read
			// back score 3, done and progress 100 for lesson 5, and progress 50 for lesson 6.
			Scores.currLangScores.SaveCurrentLangScoreByLessonNum(5, "3+,0,0,0,3,0,100,0,0,0,0");
			Scores.currLangScores.SaveCurrentLangScoreByLessonNum(6, "1,0,0,0,1,0,50,0,0,0,0");
			Scores.currLangScores.CurrentLangTotalScore += 4;
			Scores.currLangScores.CurrentLangTotalAdditionalScore += 10;
			Assert.Equal((3, true, 100), (Scores.currLangScores.GetScoreByLessonNum(5), Scores.currLangScores.GetLessonScoresAndIsDoneForCurrLevel(5).isDone, (int)LessonResult.GetProgress(5)));
			Assert.False(LessonResult.IsDoneOrEmpty(6));
			// Lesson 5 is done and lesson 6 is not, so the count at index 0 is 1.
			Assert.Equal(1, Scores.lessonsDoneCountByLevel[0]);

			// Another level of the same lesson: nothing scored there yet.
			Settings.LevelOfDifficulty = 1;
			Assert.Equal((0, false), (Scores.currLangScores.GetScoreByLessonNum(5), LessonResult.IsDoneOrEmpty(5)));
			// The universal score still returns the 3 that was recorded at the first level.
			Assert.Equal(3, Scores.currLangScores.GetUniversalScoreByLessonNum(5));
			Settings.LevelOfDifficulty = 0;

			// Another language keeps its own totals; the app's totals add up all languages.
			Settings.Language = "ru";
			// Re-initialises the totals after the language switch, so currLangScores now holds the
			// "ru" record, which starts empty.
			Scores.InitTotalScores();
			Assert.Equal(0, Scores.currLangScores.GetScoreByLessonNum(5));
			Scores.currLangScores.CurrentLangTotalScore = 7;
			// The "en" score of 4 plus the "ru" score of 7 gives 11, and the additional 10 was set
			// only for "en".
			Assert.Equal((11, 10), (Scores.TotalScores, Scores.TotalAdditionalScores));

			// Back to the first language: its levels and totals are read back from its scores.json.
			Settings.Language = "en";
			Scores.RefreshScoreForUsersAndLessonsJson();
			Assert.Equal((4, 10), (Scores.currLangScores.CurrentLangTotalScore, Scores.currLangScores.CurrentLangTotalAdditionalScore));
			Assert.True(LessonResult.IsDoneOrEmpty(5));
			Assert.Equal(50f, LessonResult.GetProgress(6));
			Assert.Equal((11, 10), (Scores.TotalScores, Scores.TotalAdditionalScores));
		}
	}
}
