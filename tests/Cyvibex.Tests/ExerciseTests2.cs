using System.Collections.Generic;
using Cyvibex.Handlers;
using Cyvibex.Models.Results;
using Cyvibex.Scenes;
using Cyvibex.TaskBehaviours;
using Cyvibex.TaskScripts;
using Cyvibex.Utils;
using UnityEngine;
using Xunit;

namespace Cyvibex.Tests
{
    // The match, reveal-text and memorize-the-verse exercises, each played on a small task through the
    // TaskBehaviour that LessonScene picks for its type: tiles tapped as the child taps them, the result
    // saved as on leaving the task and read back from LessonResult.
    public class ExerciseTests2
    {
        // What LessonScene.InitSceneObjects and DoLoadingTask do for task 0 of a one-task lesson (a
        // "Task" holder with CurrentTask, the behaviour named after the task type, InitTb), then the
        // frames that run Start and SetTask, and RunTask as HideTransitionScreen calls it.
        static TaskScript Play(string taskJson, TaskResult saved = null)
        {
            AppHarness.Reset();
            AppHarness.InitApp();
            var cameraGo = new GameObject("Main Camera");
            cameraGo.tag = "MainCamera";
            cameraGo.AddComponent<Camera>().orthographic = true;
            CyvibexController.InitBaseObjs();
            ScenesCtrl.scenesStack = new Stack<ScenesCtrl.SceneEnum>();
            ScenesCtrl.scenesStack.Push(ScenesCtrl.SceneEnum.None);
            var mainGo = new GameObject("Main");
            mainGo.SetActive(false); // Main's own start would fetch the app's data from the server
            CyvibexController.mainScript = mainGo.AddComponent<Main>();
            CyvibexController.Init(CyvibexController.mainScript);

            Lesson lesson = AppHarness.ParseLesson(5, "{\"title\":\"T\",\"tasks\":[" + taskJson + "]}");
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
            taskObj.AddComponent<CurrentTask>();

            lesson.SetTaskByInxAsCurrent(0);
            var task = lesson.GetTaskByIndex(0);
            Cyvibex.Models.Tasks.Task.CurrentTask = task;
            taskObj.GetComponent<CurrentTask>().task = task;
            var tbType = typeof(TaskBehaviour).Assembly.GetType("Cyvibex.TaskBehaviours.Task" + TextUtils.ToCamelCase(task.type) + "Behaviour");
            (taskObj.AddComponent(tbType) as TaskBehaviour).InitTb();
            EngineLoop.Run(3);
            TaskScript ts = scene.GetCurrentTaskScript();
            ts.RunTask();
            Assert.True(ts.IsLoaded);
            return ts;
        }

        static void Tap(TaskScript ts, string tile)
        {
            ts.transform.Find(tile).GetComponent<ButtonS>().SetMouseUpAsButton();
        }

        /// <summary>A tile by name, or "prefix:text" for the tile showing that text.</summary>
        static void TapTile(TaskScript ts, string spec)
        {
            int colon = spec.IndexOf(':');
            Tap(ts, colon < 0 ? spec : TileWithText(ts, spec.Substring(0, colon), spec.Substring(colon + 1)));
        }

        static string TextOf(TaskScript ts, string tile)
        {
            return ts.transform.Find(tile).GetComponentInChildren<ISunText>().text;
        }

        /// <summary>The first active tile named prefix + i whose text is the given one.</summary>
        static string TileWithText(TaskScript ts, string prefix, string text)
        {
            for (int i = 0; ts.transform.Find(prefix + i) != null; i++)
                if (ts.transform.Find(prefix + i).gameObject.activeSelf && TextOf(ts, prefix + i) == text)
                    return prefix + i;
            return null;
        }

        static T Saved<T>(TaskScript ts) where T : TaskResult
        {
            ts.SaveResult();
            return (T)LessonResult.GetTaskResult(ts.CurrentTask);
        }

        static void AssertDone(TaskScript ts, TaskResult r, bool done)
        {
            Assert.Equal(done ? TaskResult.Status.Done : TaskResult.Status.FullyViewed, r.status);
            Assert.Equal(done, ts.isCorrectAllAnswers);
        }

        // A and B on the left; the right column is ordered by position: b then a.
        const string MatchItems = "\"items\":[" +
            "{\"id\":1,\"part1\":{\"type\":\"text\",\"text\":\"A\"},\"part2\":{\"type\":\"text\",\"text\":\"a\",\"position\":2}}," +
            "{\"id\":2,\"part1\":{\"type\":\"text\",\"text\":\"B\"},\"part2\":{\"type\":\"text\",\"text\":\"b\",\"position\":1}}]";

        [Fact]
        public void MatchLettersKeepsOnlyRightPairs()
        {
            var ts = Play("{\"id\":1,\"type\":\"match\",\"points\":2,\"data\":{\"view\":\"letters\"," + MatchItems + "}}");
            Assert.IsType<TaskMatchLettersScript>(ts);
            Assert.Equal("b", TextOf(ts, "Part2_0"));

            Tap(ts, "Part1_0"); Tap(ts, "Part2_0");   // A - b: wrong, dropped
            var r = Saved<TaskMatchResult>(ts);
            AssertDone(ts, r, false);
            Assert.Empty(r.matches);

            Tap(ts, "Part2_1"); Tap(ts, "Part1_0");   // either column first
            Tap(ts, "Part1_1"); Tap(ts, "Part2_0");
            r = Saved<TaskMatchResult>(ts);
            AssertDone(ts, r, true);
            Assert.Equal(2, r.matches.Count);
            Assert.All(r.matches, m => Assert.Equal(m.part1Id, m.part2Id));
        }

        [Fact]
        public void MatchStickersKeepsWrongPairsUntilRemade()
        {
            var ts = Play("{\"id\":1,\"type\":\"match\",\"points\":2,\"data\":{\"view\":\"stickers\"," + MatchItems + "}}");
            Assert.IsType<TaskMatchStickersScript>(ts);

            Tap(ts, "Part1_0"); Tap(ts, "Part2_0");   // b on A's slot
            var r = Saved<TaskMatchResult>(ts);
            AssertDone(ts, r, false);
            var m = Assert.Single(r.matches);
            Assert.Equal(1, m.part1Id);
            Assert.Equal(2, m.part2Id);

            Tap(ts, "Part1_0"); Tap(ts, "Part2_1");   // a on A's slot pushes b off
            Assert.Single(Saved<TaskMatchResult>(ts).matches);
            Tap(ts, "Part1_1"); Tap(ts, "Part2_0");
            r = Saved<TaskMatchResult>(ts);
            AssertDone(ts, r, true);
            Assert.Equal(2, r.matches.Count);
        }

        [Fact]
        public void RevealTextDoneWhenWordsOpenAndNoEmptyBoxOn()
        {
            // 2 x 3 cells, "AB" in the top row from the left.
            var ts = Play("{\"id\":1,\"type\":\"find_words\",\"points\":2,\"data\":{\"view\":\"reveal_text\"," +
                "\"geometry\":{\"width\":3,\"height\":2},\"letters\":\"AB____\"," +
                "\"words\":[{\"id\":1,\"word\":\"AB\",\"position\":{\"row\":0,\"col\":0},\"direction\":\"e\"}]}}");
            Assert.IsType<Cyvibex.TaskScripts.RevealText.TaskRevealTextScript>(ts);

            Tap(ts, "Box_2"); Tap(ts, "Box_0"); Tap(ts, "Box_1");   // an empty box, then the word
            var r = Saved<TaskFindWordsResult>(ts);
            AssertDone(ts, r, false);
            Assert.Equal("0,1,2", r.selections);

            Tap(ts, "Box_2");                                       // the empty box back off
            r = Saved<TaskFindWordsResult>(ts);
            AssertDone(ts, r, true);
            Assert.Equal("0,1", r.selections);
        }

        // "Go" is typed, "[home]" is shown; X is a remaining letter that never fits.
        const string VerseData = "\"verse\":\"Go [home]\",\"remaining_letters\":\"X\"";

        [Fact]
        public void MemorizeKeyVerseTypesHiddenLettersInOrder()
        {
            var ts = Play("{\"id\":1,\"type\":\"memorize_key_verse\",\"points\":2,\"data\":{" + VerseData + "}}");
            Assert.IsType<TaskMemorizeKeyVerseScript>(ts);

            Tap(ts, TileWithText(ts, "Key_", "O"));   // not the next letter
            Tap(ts, TileWithText(ts, "Key_", "X"));
            var r = Saved<TaskMemorizeKeyVerseResult>(ts);
            AssertDone(ts, r, false);
            Assert.True(string.IsNullOrEmpty(r.text));

            Tap(ts, TileWithText(ts, "Key_", "G"));
            Assert.Equal("G", Saved<TaskMemorizeKeyVerseResult>(ts).text);
            Tap(ts, TileWithText(ts, "Key_", "O"));
            r = Saved<TaskMemorizeKeyVerseResult>(ts);
            AssertDone(ts, r, true);
            Assert.Equal("Go", r.text);
            Assert.Equal("Gohome", TextOf(ts, "Verse").Replace(" ", ""));
        }

        [Fact]
        public void SeaBattleHitsKeepTheirLetterAndMissesHideIt()
        {
            var ts = Play("{\"id\":1,\"type\":\"memorize_key_verse\",\"points\":2,\"data\":{\"view\":\"sea_battle\"," + VerseData + "}}");
            Assert.IsType<TaskSeaBattleScript>(ts);
            string g = TileWithText(ts, "Key_", "G"), o = TileWithText(ts, "Key_", "O"), x = TileWithText(ts, "Key_", "X");
            Assert.False(ts.transform.Find(g).GetComponentInChildren<ISunText>().Visible);

            Tap(ts, x);                                 // miss
            var r = Saved<TaskMemorizeKeyVerseResult>(ts);
            AssertDone(ts, r, false);
            Assert.True(string.IsNullOrEmpty(r.text));
            EngineLoop.RunUntil(() => !ts.transform.Find(x).GetComponentInChildren<ISunText>().Visible, 600);
            Assert.False(ts.transform.Find(x).GetComponentInChildren<ISunText>().Visible);

            Tap(ts, g); Tap(ts, o);                     // hits
            r = Saved<TaskMemorizeKeyVerseResult>(ts);
            AssertDone(ts, r, true);
            Assert.Equal("Go", r.text);
            Assert.True(ts.transform.Find(g).GetComponentInChildren<ISunText>().Visible);
        }

        const string Phrase = "\"verse\":\"God is love.\"";

        [Fact]
        public void MemorizePhraseBuildsTheVerseWordByWord()
        {
            var ts = Play("{\"id\":1,\"type\":\"memorize_key_verse\",\"points\":2,\"data\":{\"view\":\"gems\"," + Phrase + "}}");
            Assert.IsType<TaskMemorizeKeyVersePhraseScript>(ts);

            Tap(ts, TileWithText(ts, "Word_", "love"));   // not the next word
            var r = Saved<TaskMemorizeKeyVerseResult>(ts);
            AssertDone(ts, r, false);
            Assert.True(string.IsNullOrEmpty(r.text));

            Tap(ts, TileWithText(ts, "Word_", "God"));
            Tap(ts, TileWithText(ts, "Word_", "is"));
            Assert.Equal("God is", Saved<TaskMemorizeKeyVerseResult>(ts).text);
            Tap(ts, TileWithText(ts, "Word_", "love"));
            r = Saved<TaskMemorizeKeyVerseResult>(ts);
            AssertDone(ts, r, true);
            Assert.Equal("God is love", r.text);
        }

        [Fact]
        public void MemorizeArrowsOffersTheNextWordAndAnother()
        {
            var ts = Play("{\"id\":1,\"type\":\"memorize_key_verse\",\"points\":2,\"data\":{\"view\":\"arrows\"," + Phrase + "}}");
            Assert.IsType<TaskMemorizeKeyVerseArrowScript>(ts);
            string right = TileWithText(ts, "Word_", "God");
            Assert.NotNull(right);
            string wrong = right == "Word_0" ? "Word_1" : "Word_0";
            Assert.Contains(TextOf(ts, wrong), new[] { "is", "love" });

            Tap(ts, wrong);
            var r = Saved<TaskMemorizeKeyVerseResult>(ts);
            AssertDone(ts, r, false);
            Assert.True(string.IsNullOrEmpty(r.text));

            foreach (string w in new[] { "God", "is", "love" })
                Tap(ts, TileWithText(ts, "Word_", w));
            r = Saved<TaskMemorizeKeyVerseResult>(ts);
            AssertDone(ts, r, true);
            Assert.Equal("God is love", r.text);
        }
    
        // Leaving a task half done and opening it again (its result read back from LessonResult) goes
        // on from the saved answers: finishing it needs only the rest.
        [Fact]
        public void ReopenedTaskGoesOnFromItsSavedAnswers()
        {
            string verse = "\"data\":{" + VerseData + ",\"view\":";
            string phrase = "\"data\":{" + Phrase + ",\"view\":";
            var cases = new[]
            {
                new { data = "\"data\":{\"view\":\"letters\"," + MatchItems + "}", type = "match", first = new[] { "Part1_0", "Part2_1" }, rest = new[] { "Part1_1", "Part2_0" } },
                new { data = "\"data\":{\"view\":\"stickers\"," + MatchItems + "}", type = "match", first = new[] { "Part1_0", "Part2_1" }, rest = new[] { "Part1_1", "Part2_0" } },
                new { data = "\"data\":{\"view\":\"reveal_text\",\"geometry\":{\"width\":3,\"height\":2},\"letters\":\"AB____\"," +
                    "\"words\":[{\"id\":1,\"word\":\"AB\",\"position\":{\"row\":0,\"col\":0},\"direction\":\"e\"}]}", type = "find_words", first = new[] { "Box_0" }, rest = new[] { "Box_1" } },
                new { data = verse + "\"default\"}", type = "memorize_key_verse", first = new[] { "Key_:G" }, rest = new[] { "Key_:O" } },
                new { data = verse + "\"sea_battle\"}", type = "memorize_key_verse", first = new[] { "Key_:G" }, rest = new[] { "Key_:O" } },
                new { data = phrase + "\"gems\"}", type = "memorize_key_verse", first = new[] { "Word_:God" }, rest = new[] { "Word_:is", "Word_:love" } },
                new { data = phrase + "\"arrows\"}", type = "memorize_key_verse", first = new[] { "Word_:God" }, rest = new[] { "Word_:is", "Word_:love" } },
            };
            foreach (var c in cases)
            {
                string json = "{\"id\":1,\"type\":\"" + c.type + "\",\"points\":2," + c.data + "}";
                var ts = Play(json);
                foreach (string t in c.first) TapTile(ts, t);
                var saved = Saved<TaskResult>(ts);
                Assert.Equal(TaskResult.Status.FullyViewed, saved.status);

                ts = Play(json, saved);
                foreach (string t in c.rest) TapTile(ts, t);
                AssertDone(ts, Saved<TaskResult>(ts), true);
            }
        }
    }
}
