using System.Linq;
using Cyvibex.Handlers;
using Cyvibex.Models.Results;
using Cyvibex.TaskScripts;
using UnityEngine;
using Xunit;
using static Cyvibex.Tests.AppHarness;

namespace Cyvibex.Tests
{
    // The match, reveal-text and memorize-the-verse exercises, each played on a small task through the
    // TaskBehaviour that LessonScene picks for its type: tiles tapped as the child taps them, the result
    // saved as on leaving the task and read back from LessonResult.
    public class ExerciseTests2
    {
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
            var ts = PlayTask<TaskScript>("{\"id\":1,\"type\":\"match\",\"points\":2,\"data\":{\"view\":\"letters\"," + MatchItems + "}}");
            Assert.IsType<TaskMatchLettersScript>(ts);
            Assert.Equal("b", TextOf(ts, "Part2_0"));

            Tap(ts, "Part1_0"); Tap(ts, "Part2_0");   // A - b: wrong, dropped
            var r = SavedResult<TaskMatchResult>(ts);
            AssertDone(ts, r, false);
            Assert.Empty(r.matches);

            Tap(ts, "Part2_1"); Tap(ts, "Part1_0");   // either column first
            Tap(ts, "Part1_1"); Tap(ts, "Part2_0");
            r = SavedResult<TaskMatchResult>(ts);
            AssertDone(ts, r, true);
            Assert.Equal(2, r.matches.Count);
            Assert.All(r.matches, m => Assert.Equal(m.part1Id, m.part2Id));
        }

        [Fact]
        public void MatchStickersKeepsWrongPairsUntilRemade()
        {
            var ts = PlayTask<TaskScript>("{\"id\":1,\"type\":\"match\",\"points\":2,\"data\":{\"view\":\"stickers\"," + MatchItems + "}}");
            Assert.IsType<TaskMatchStickersScript>(ts);

            Tap(ts, "Part1_0"); Tap(ts, "Part2_0");   // b on A's slot
            var r = SavedResult<TaskMatchResult>(ts);
            AssertDone(ts, r, false);
            var m = Assert.Single(r.matches);
            Assert.Equal(1, m.part1Id);
            Assert.Equal(2, m.part2Id);

            Tap(ts, "Part1_0"); Tap(ts, "Part2_1");   // a on A's slot pushes b off
            Assert.Single(SavedResult<TaskMatchResult>(ts).matches);
            Tap(ts, "Part1_1"); Tap(ts, "Part2_0");
            r = SavedResult<TaskMatchResult>(ts);
            AssertDone(ts, r, true);
            Assert.Equal(2, r.matches.Count);
        }

        [Fact]
        public void RevealTextDoneWhenWordsOpenAndNoEmptyBoxOn()
        {
            // 2 x 3 cells, "AB" in the top row from the left.
            var ts = PlayTask<TaskScript>("{\"id\":1,\"type\":\"find_words\",\"points\":2,\"data\":{\"view\":\"reveal_text\"," +
                "\"geometry\":{\"width\":3,\"height\":2},\"letters\":\"AB____\"," +
                "\"words\":[{\"id\":1,\"word\":\"AB\",\"position\":{\"row\":0,\"col\":0},\"direction\":\"e\"}]}}");
            Assert.IsType<Cyvibex.TaskScripts.RevealText.TaskRevealTextScript>(ts);

            Tap(ts, "Box_2"); Tap(ts, "Box_0"); Tap(ts, "Box_1");   // an empty box, then the word
            var r = SavedResult<TaskFindWordsResult>(ts);
            AssertDone(ts, r, false);
            Assert.Equal("0,1,2", r.selections);

            Tap(ts, "Box_2");                                       // the empty box back off
            r = SavedResult<TaskFindWordsResult>(ts);
            AssertDone(ts, r, true);
            Assert.Equal("0,1", r.selections);
        }

        [Fact]
        public void FindWordsOpensWhenAWordIsNotAtItsGivenPosition()
        {
            // "CAT" in the top row; "DOG" is said to start at row 3, column 1, where it is not.
            var ts = PlayTask<TaskScript>("{\"id\":1,\"type\":\"find_words\",\"points\":2,\"data\":{" +
                "\"geometry\":{\"width\":3,\"height\":3},\"letters\":\"CATXYZDQG\",\"words_description\":\"[CAT]\\n[DOG]\"," +
                "\"words\":[{\"id\":1,\"word\":\"CAT\",\"position\":{\"row\":1,\"col\":1},\"direction\":\"e\"}," +
                "{\"id\":2,\"word\":\"DOG\",\"position\":{\"row\":3,\"col\":1},\"direction\":\"e\"}]}}");
            Assert.IsType<TaskFindWordsScript>(ts);
            Assert.True(ts.IsLoaded);
        }

        [Fact]
        public void RevealTextDotLeavesATapToItsBox()
        {
            var ts = PlayTask<TaskScript>("{\"id\":1,\"type\":\"find_words\",\"points\":2,\"data\":{\"view\":\"reveal_text\"," +
                "\"geometry\":{\"width\":1,\"height\":1},\"letters\":\"A\",\"words\":[{\"id\":1,\"word\":\"A\",\"position\":{\"row\":0,\"col\":0},\"direction\":\"e\"}]}}");
            Transform box = ts.transform.Find("Box_0");
            Assert.True(box.Find("mark").gameObject.activeSelf);
            // A tap on the box's centre, where its dot is shown.
            Assert.True(Physics.Raycast(new Ray(box.position - Vector3.forward * 100f, Vector3.forward), out RaycastHit hit, 1000f));
            Assert.Equal(box, hit.collider.transform);
        }

        // "Go" is typed, "[home]" is shown; X is a remaining letter that never fits.
        const string VerseData = "\"verse\":\"Go [home]\",\"remaining_letters\":\"X\"";

        [Fact]
        public void MemorizeKeyVerseTypesHiddenLettersInOrder()
        {
            var ts = PlayTask<TaskScript>("{\"id\":1,\"type\":\"memorize_key_verse\",\"points\":2,\"data\":{" + VerseData + "}}");
            Assert.IsType<TaskMemorizeKeyVerseScript>(ts);

            Tap(ts, TileWithText(ts, "Key_", "O"));   // not the next letter
            Tap(ts, TileWithText(ts, "Key_", "X"));
            var r = SavedResult<TaskMemorizeKeyVerseResult>(ts);
            AssertDone(ts, r, false);
            Assert.True(string.IsNullOrEmpty(r.text));

            Tap(ts, TileWithText(ts, "Key_", "G"));
            Assert.Equal("G", SavedResult<TaskMemorizeKeyVerseResult>(ts).text);
            Tap(ts, TileWithText(ts, "Key_", "O"));
            r = SavedResult<TaskMemorizeKeyVerseResult>(ts);
            AssertDone(ts, r, true);
            Assert.Equal("Go", r.text);
            Assert.Equal("Gohome", TextOf(ts, "Verse").Replace(" ", ""));
        }

        [Fact]
        public void SeaBattleHitsKeepTheirLetterAndMissesHideIt()
        {
            var ts = PlayTask<TaskScript>("{\"id\":1,\"type\":\"memorize_key_verse\",\"points\":2,\"data\":{\"view\":\"sea_battle\"," + VerseData + "}}");
            Assert.IsType<TaskSeaBattleScript>(ts);
            string g = TileWithText(ts, "Key_", "G"), o = TileWithText(ts, "Key_", "O"), x = TileWithText(ts, "Key_", "X");
            Assert.False(ts.transform.Find(g).GetComponentInChildren<ISunText>().Visible);

            Tap(ts, x);                                 // miss
            var r = SavedResult<TaskMemorizeKeyVerseResult>(ts);
            AssertDone(ts, r, false);
            Assert.True(string.IsNullOrEmpty(r.text));
            EngineLoop.RunUntil(() => !ts.transform.Find(x).GetComponentInChildren<ISunText>().Visible, 600);
            Assert.False(ts.transform.Find(x).GetComponentInChildren<ISunText>().Visible);

            Tap(ts, g); Tap(ts, o);                     // hits
            r = SavedResult<TaskMemorizeKeyVerseResult>(ts);
            AssertDone(ts, r, true);
            Assert.Equal("Go", r.text);
            Assert.True(ts.transform.Find(g).GetComponentInChildren<ISunText>().Visible);
        }

        const string Phrase = "\"verse\":\"God is love.\"";

        [Fact]
        public void MemorizePhraseBuildsTheVerseWordByWord()
        {
            var ts = PlayTask<TaskScript>("{\"id\":1,\"type\":\"memorize_key_verse\",\"points\":2,\"data\":{\"view\":\"gems\"," + Phrase + "}}");
            Assert.IsType<TaskMemorizeKeyVersePhraseScript>(ts);

            Tap(ts, TileWithText(ts, "Word_", "love"));   // not the next word
            var r = SavedResult<TaskMemorizeKeyVerseResult>(ts);
            AssertDone(ts, r, false);
            Assert.True(string.IsNullOrEmpty(r.text));

            Tap(ts, TileWithText(ts, "Word_", "God"));
            Tap(ts, TileWithText(ts, "Word_", "is"));
            Assert.Equal("God is", SavedResult<TaskMemorizeKeyVerseResult>(ts).text);
            Tap(ts, TileWithText(ts, "Word_", "love"));
            r = SavedResult<TaskMemorizeKeyVerseResult>(ts);
            AssertDone(ts, r, true);
            Assert.Equal("God is love", r.text);
        }

        [Fact]
        public void MemorizeArrowsOffersTheNextWordAndAnother()
        {
            var ts = PlayTask<TaskScript>("{\"id\":1,\"type\":\"memorize_key_verse\",\"points\":2,\"data\":{\"view\":\"arrows\"," + Phrase + "}}");
            Assert.IsType<TaskMemorizeKeyVerseArrowScript>(ts);
            string right = TileWithText(ts, "Word_", "God");
            Assert.NotNull(right);
            string wrong = right == "Word_0" ? "Word_1" : "Word_0";
            Assert.Contains(TextOf(ts, wrong), new[] { "is", "love" });

            Tap(ts, wrong);
            var r = SavedResult<TaskMemorizeKeyVerseResult>(ts);
            AssertDone(ts, r, false);
            Assert.True(string.IsNullOrEmpty(r.text));

            foreach (string w in new[] { "God", "is", "love" })
                Tap(ts, TileWithText(ts, "Word_", w));
            r = SavedResult<TaskMemorizeKeyVerseResult>(ts);
            AssertDone(ts, r, true);
            Assert.Equal("God is love", r.text);
        }

        // The sort view (choose answers): items shown Three, One, Two from the top (a saved order) don't count as
        // sorted; moved to One, Two, Three they do, and that order is saved.
        [Fact]
        public void SortCountsTheShownOrder()
        {
            var saved = new TaskChooseAnswersResult(1) { answerIds = new[] { 2, 0, 1 } };
            var ts = PlayTask<TaskSortScript>("{\"id\":1,\"type\":\"choose_answers\",\"points\":2,\"data\":{\"view\":\"sort\",\"choice\":\"single\"," +
                "\"answers\":[{\"id\":11,\"text\":\"One\"},{\"id\":12,\"text\":\"Two\"},{\"id\":13,\"text\":\"Three\"}]}}", saved: saved);
            var slots = new[] { 0, 1, 2 }.Select(i => ts.transform.Find("workArea/Area_" + i)).ToArray();   // from the top
            Assert.Equal(new[] { "Three", "One", "Two" }, slots.Select(t => t.GetComponentInChildren<ISunText>().text));
            Assert.False(ts.CheckAllCorrect());

            var tops = slots.Select(t => t.localPosition).ToArray();
            string[] order = { "One", "Two", "Three" };
            for (int i = 0; i < 3; i++) slots.First(t => t.GetComponentInChildren<ISunText>().text == order[i]).localPosition = tops[i];
            Assert.True(ts.CheckAllCorrect());
            var r = SavedResult<TaskChooseAnswersResult>(ts);
            Assert.Equal(TaskResult.Status.Done, r.status);
            Assert.Equal(new[] { 0, 1, 2 }, r.answerIds);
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
                var ts = PlayTask<TaskScript>(json);
                foreach (string t in c.first) TapTile(ts, t);
                var saved = SavedResult<TaskResult>(ts);
                Assert.Equal(TaskResult.Status.FullyViewed, saved.status);

                ts = PlayTask<TaskScript>(json, saved: saved);
                foreach (string t in c.rest) TapTile(ts, t);
                AssertDone(ts, SavedResult<TaskResult>(ts), true);
            }
        }

        // The served lessons 6 and 7 (on no Home group) played with the player: after the first start, a deep link
        // opens the task (the first link only fetches the lesson's JSON, the app's dialog comes with the second).
        static string PlayServed(int lesson, int task, params string[] then)
        {
            string link = "#/en/level1/" + lesson + "/" + task;
            return StartTests.Run(StartTests.FirstStart.Concat(new[] { "tap:Button_closeIcon", "60", link, "300", link, "300", "tap:Go to", "600" })
                .Concat(then).ToArray());
        }

        // The task's result as leaving it reports it (the taskEnd event in the log).
        static string TaskEnd(string output, int lesson, int task)
        {
            string start = "taskEnd {\"taskID\":\"" + task + "\"";
            var line = output.Split('\n').FirstOrDefault(l => l.Contains(start) && l.Contains("\"lessonID\":\"" + lesson + "\""));
            Assert.NotNull(line);
            return line;
        }

        [Fact]
        public void ImagesViewWithThreeAnswersTakesAWrongThenTheRightAnswer()
        {
            // Lesson 7 task 1: Dog (right), Cup and Chair in a 2 x 2 grid, in that order.
            string end = TaskEnd(PlayServed(7, 1, "tap:Area_1", "120", "tap:Button_arrowIcon1", "300", "tap:Button_closeIcon", "120",
                "tap:Area_0", "300", "tap:Button_arrowIcon1", "600", "tap:Button_arrowIcon1", "600"), 7, 1);
            Assert.Contains("\"taskStatus\":\"Done\"", end);
            Assert.Contains("answer_ids\\\":[1]", end);
        }

        [Fact]
        public void FirstLetterPlacesEachLetterAndRefusesAWrongOne()
        {
            // Lesson 6 task 8: CAT DOG. A letter tile is the second thing showing its letter (its square's is first).
            var drags = new[] { "drag:T#2:A" }.Concat("CATDOG".Select(c => "drag:" + c + "#2:" + c)).SelectMany(d => new[] { d, "120" });
            string end = TaskEnd(PlayServed(6, 8, drags.Concat(new[] { "tap:Button_arrowIcon1", "600" }).ToArray()), 6, 8);
            Assert.Contains("\"taskStatus\":\"Done\"", end);
            Assert.Contains("CATDOG", end);
        }

        [Fact]
        public void ColorizeIsDoneWhenPaintedWithColoursFromThePalette()
        {
            string screen = StartTests.Screen(PlayServed(6, 3, "tap:paint_3", "60", "tap:goPic_0", "60", "tap:paint_5", "60", "tap:goPic_0", "60",
                "tap:Button_arrowIcon1", "300"));
            Assert.Contains("phrTextObj: \"Done\"", screen);
        }

        [Fact]
        public void TextReaderIsSavedOnceItsVoiceoverHasPlayed()
        {
            // Lesson 7 task 2 reads its text with a 2 s voiceover.
            string end = TaskEnd(PlayServed(7, 2, "600", "tap:Button_arrowIcon1", "600"), 7, 2);
            Assert.Contains("\"taskStatus\":\"Done\"", end);
        }

        [Fact]
        public void AutoTestAnswersATaskByItself()
        {
            // A start after the first one, with auto-test (and its accelerate option) switched on in the developer panel's flags.
            const string prefs = "{\"app_version\":{\"t\":\"s\",\"v\":\"1.0\"},\"wizard_shown\":{\"t\":\"i\",\"v\":1},\"IsLanguageConfirmed\":{\"t\":\"i\",\"v\":1}," +
                "\"age\":{\"t\":\"s\",\"v\":\"12\"},\"developer-mode\":{\"t\":\"i\",\"v\":1},\"Enable AutoTest(AT)\":{\"t\":\"i\",\"v\":1},\"AT_Accelerate option\":{\"t\":\"i\",\"v\":1}}";
            string screen = StartTests.Screen(StartTests.RunWithPrefs(prefs, "300", "tap:Animals", "300", "tap:Button_arrowIcon1", "600"));
            Assert.Contains("\"Which one is an animal?\"", screen);
            Assert.Contains("phrTextObj: \"Done\"", screen);
        }
    }
}
