using System;
using System.Linq;
using Cyvibex.Models.Results;
using Cyvibex.TaskScripts;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;
using static Cyvibex.Tests.AppHarness;

namespace Cyvibex.Tests
{
    // The unjumble task's views, each played as LessonScene plays it: the task from the lesson's JSON, its
    // TaskUnjumbleBehaviour picking the view's script, then the script's moves, and the result it saves.
    public class UnjumbleTests : IDisposable
    {
        readonly ITestOutputHelper o;
        public UnjumbleTests(ITestOutputHelper o) { this.o = o; Application.logMessageReceived += Log; }
        public void Dispose() { Application.logMessageReceived -= Log; }
        void Log(string c, string s, LogType t) { o.WriteLine(t + ": " + c + (t == LogType.Exception ? s : "")); }

        /// <summary>The unjumble task with this data, played through <see cref="PlayTask"/>.</summary>
        static T Play<T>(string data, string additional = "{}") where T : TaskScript =>
            PlayTask<T>("{\"id\":1,\"type\":\"unjumble\",\"points\":2,\"data\":" + data + ",\"additional_data\":" + additional + "}");

        /// <summary>Drops the row's blocks one by one into the slots of the word (letters distinct).</summary>
        static void Order(TaskUnjumbleLettersScript ts, int row, string shown, string word)
        {
            for (int k = 0; k < word.Length; k++)
            {
                int from = shown.IndexOf(word[k], k);
                ts.MoveLetter(row, from, k);
                shown = shown.Remove(from, 1).Insert(k, word[k].ToString());
            }
        }

        // Letters: each word a row; a block dropped into another slot pushes the ones between along. A row
        // in order is saved as "", one out of order as its letters as they stand; all rows in order is done.
        [Fact]
        public void LettersRowsAreSavedAsTheyStandUntilInOrder()
        {
            var ts = Play<TaskUnjumbleLettersScript>("{\"unjumble\":\"letters\",\"text\":\"CAT DOG\"}");
            var shown = SavedResult<TaskUnjumbleResult>(ts).words;
            Assert.True(shown[0] != "CAT" && shown[0].OrderBy(c => c).SequenceEqual("ACT"));
            Assert.True(shown[1] != "DOG" && shown[1].OrderBy(c => c).SequenceEqual("DGO"));

            Order(ts, 0, shown[0], "CAT");
            int to = shown[1] == "GDO" ? 1 : 2; // a move that leaves the shuffled row out of order
            ts.MoveLetter(1, 0, to);
            EngineLoop.Run(60 * 16); // the forward button's timer marks the task viewed
            var result = SavedResult<TaskUnjumbleResult>(ts);
            Assert.Equal(new[] { "", shown[1].Remove(0, 1).Insert(to, shown[1][0].ToString()) }, result.words);
            Assert.Equal(TaskResult.Status.FullyViewed, result.status);

            Order(ts, 1, result.words[1], "DOG");
            result = SavedResult<TaskUnjumbleResult>(ts);
            Assert.Equal(new[] { "", "" }, result.words);
            Assert.Equal(TaskResult.Status.Done, result.status);
        }

        // Letters with no text: the rows are the words of the "words" list.
        [Fact]
        public void LettersRowsComeFromTheWordsListWithoutText()
        {
            var ts = Play<TaskUnjumbleLettersScript>("{\"unjumble\":\"letters\",\"words\":[\"CAT\",\"DOG\"]}");
            var shown = SavedResult<TaskUnjumbleResult>(ts).words;
            Assert.True(shown[1] != "DOG" && shown[1].OrderBy(c => c).SequenceEqual("DGO"));
            Order(ts, 0, shown[0], "CAT");
            Order(ts, 1, shown[1], "DOG");
            var result = SavedResult<TaskUnjumbleResult>(ts);
            Assert.Equal(new[] { "", "" }, result.words);
            Assert.Equal(TaskResult.Status.Done, result.status);
        }

        // Images: a row for each image's word, played as the letters view.
        [Fact]
        public void ImagesRowsAreTheImagesWords()
        {
            var ts = Play<TaskUnjumbleLettersScript>("{\"unjumble\":\"images\",\"images\":[{\"id\":1,\"word\":\"SUN\",\"image\":{\"raster\":\"sun.png\"}}," +
                "{\"id\":2,\"word\":\"BOX\",\"image\":{\"raster\":\"box.png\"}}]}");
            var shown = SavedResult<TaskUnjumbleResult>(ts).words;
            Assert.True(shown[1] != "BOX" && shown[1].OrderBy(c => c).SequenceEqual("BOX"));
            Order(ts, 1, shown[1], "BOX");
            var result = SavedResult<TaskUnjumbleResult>(ts);
            Assert.Equal(new[] { shown[0], "" }, result.words);
            Assert.NotEqual(TaskResult.Status.Done, result.status);

            Order(ts, 0, shown[0], "SUN");
            Assert.Equal(TaskResult.Status.Done, SavedResult<TaskUnjumbleResult>(ts).status);
        }

        // Traffic: a line is a word group; the bracketed words are jumbled ([word|jumbled]), the others stand
        // solved. Each group saves all its words as they stand.
        [Fact]
        public void TrafficGroupsSaveTheirWordsAsTheyStand()
        {
            var ts = Play<TaskUnjumbleLettersTrafficScript>("{\"unjumble\":\"letters\",\"text\":\"[cat|tca] runs\\n[dog|ogd]\"}",
                "{\"type\":\"traffic\",\"word_groups\":[{},{}]}");
            ts.MoveLetter(0, 0, 2);
            var result = SavedResult<TaskUnjumbleResult>(ts);
            Assert.Equal(new[] { "CAT", "runs" }, result.wordGroups[0].wordsResult);
            Assert.Equal(new[] { "OGD" }, result.wordGroups[1].wordsResult);
            Assert.NotEqual(TaskResult.Status.Done, result.status);

            ts.MoveLetter(2, 2, 0);
            result = SavedResult<TaskUnjumbleResult>(ts);
            Assert.Equal(new[] { "DOG" }, result.wordGroups[1].wordsResult);
            Assert.Equal(TaskResult.Status.Done, result.status);
        }

        // Codelock: a key's letter goes into the first empty slot (a space in the text is a gap, saved as "");
        // a full lock in the text's order opens it, another order does not; a tapped slot gives its letter back.
        [Fact]
        public void CodelockOpensOnlyForTheTextsOrder()
        {
            var ts = Play<TaskUnjumbleCodelockScript>("{\"unjumble\":\"codelock\",\"text\":\"AB C\",\"jumbled_text\":\"CBA\",\"keep_answers_order\":true}");
            ts.PressKey(1); ts.PressKey(2); ts.PressKey(0);
            EngineLoop.Run(60 * 16);
            var result = SavedResult<TaskUnjumbleResult>(ts);
            Assert.Equal(new[] { "B", "A", "", "C" }, result.words);
            Assert.Equal(0, result.selectedAnswCount);
            Assert.Equal(TaskResult.Status.FullyViewed, result.status);

            ts.ClearSlot(0); ts.ClearSlot(1);
            Assert.Equal(new[] { "", "", "", "C" }, SavedResult<TaskUnjumbleResult>(ts).words);
            ts.PressKey(2); ts.PressKey(1);
            result = SavedResult<TaskUnjumbleResult>(ts);
            Assert.Equal(new[] { "A", "B", "", "C" }, result.words);
            Assert.Equal(1, result.selectedAnswCount);
            Assert.Equal(TaskResult.Status.Done, result.status);
        }

        // Jigsaw: the picture cut into the task's grid, jumbled; two cells swap their pieces; the result is the
        // piece in each cell, done when every piece is in its own cell.
        [Fact]
        public void JigsawIsDoneWhenEveryPieceIsHome()
        {
            var ts = Play<TaskUnjumbleJigsawScript>("{\"unjumble\":\"jigsaw\",\"geometry_cols\":3,\"geometry_rows\":1,\"jigsaw_image\":\"pic.png\"}");
            var cells = SavedResult<TaskUnjumbleResult>(ts).words.Select(int.Parse).ToArray();
            Assert.Equal(new[] { 0, 1, 2 }, cells.OrderBy(p => p));
            Assert.NotEqual(new[] { 0, 1, 2 }, cells);

            int home = Array.IndexOf(cells, 0);
            ts.SwapPieces(0, home);
            (cells[0], cells[home]) = (cells[home], cells[0]);
            EngineLoop.Run(60 * 16);
            var result = SavedResult<TaskUnjumbleResult>(ts);
            Assert.Equal(cells.Select(p => p.ToString()), result.words);
            if (cells[1] != 1)
            {
                Assert.Equal(TaskResult.Status.FullyViewed, result.status);
                ts.SwapPieces(1, 2);
            }
            result = SavedResult<TaskUnjumbleResult>(ts);
            Assert.Equal(new[] { "0", "1", "2" }, result.words);
            Assert.Equal(TaskResult.Status.Done, result.status);
        }
    }
}
