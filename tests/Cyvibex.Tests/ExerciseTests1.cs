/*
 * Drives each exercise task script through the test harness: PlayTask builds the script from an
 * inline task JSON, optionally with a multimedia fragment and a prepare callback that writes files
 * to storage first. Each test then acts on the script in one of two ways: through the script's own
 * methods, or by setting Input mouse positions and button states and stepping EngineLoop frames.
 * After an action, SavedResult reads back the stored result, so the status and answer fields are
 * checked step by step. Tests share no state; each builds its own task.
 */
using System;
using Cyvibex.Models.Results;
using Cyvibex.TaskScripts;
using Cyvibex.TaskScripts.Common;
using UnityEngine;
using Xunit;
using static Cyvibex.Tests.AppHarness;

namespace Cyvibex.Tests
{
    // The exercise task scripts (mark words, drop, fill blanks, the error screen...), each played on a small task
    // through its TaskBehaviour, with the saved result checked for a wrong and a right answer.
    public class ExerciseTests1
    {
        [Fact]
        public void MarkWordsIsDoneWhenOnlyTheBracketedWordsAreMarked()
        {
            // The text has four words, and only "good" (index 1) is bracketed; tapping index 2
            // marks a wrong word, so the task is only fully viewed, not done.
            var ts = PlayTask<TaskMarkWordsScript>("{\"id\":1,\"type\":\"mark_words\",\"points\":2,\"data\":{\"text\":\"The [good] dog runs\"}}");
            ts.TapWord(2);
            var r = SavedResult<TaskMarkWordsResult>(ts);
            Assert.Equal(TaskResult.Status.FullyViewed, r.status);
            // Tapping word 2 a second time unmarks it, as the final selects array shows, leaving
            // just word 1 marked and selCount at 1.
            ts.TapWord(2);
            ts.TapWord(1);
            r = SavedResult<TaskMarkWordsResult>(ts);
            Assert.Equal(TaskResult.Status.Done, r.status);
            Assert.Equal(new[] { false, true, false, false }, r.selects);
            Assert.Equal(1, r.selCount);
        }

        [Fact]
        public void MarkWordsColorizeWantsEachBracketKindInItsColour()
        {
            // Three words: "Sun" in square brackets, "and" plain, "moon" in braces. Colour 0 is
            // right for word 0 but not for word 2, so after both taps the status stays fully
            // viewed.
            var ts = PlayTask<TaskMarkWordsColorizeScript>("{\"id\":1,\"type\":\"mark_words\",\"points\":2,\"data\":{\"view\":\"colorize\",\"text\":\"[Sun] and {moon}\"}}");
            ts.SelectColor(0);
            ts.TapWord(0);
            ts.TapWord(2);
            Assert.Equal(TaskResult.Status.FullyViewed, SavedResult<TaskResult>(ts).status);
            // Retapping word 2 with colour 1 recolours it rather than unmarking it: selects still
            // holds true at index 2, and the two marked words now carry different colours.
            ts.SelectColor(1);
            ts.TapWord(2);
            var r = SavedResult<TaskMarkWordsResult>(ts);
            Assert.Equal(TaskResult.Status.Done, r.status);
            Assert.Equal(new[] { true, false, true }, r.selects);
            Assert.NotEqual(r.selectsColors[0], r.selectsColors[2]);
        }

        [Fact]
        public void ClassifyPlacesAnItemOnlyInItsOwnGroup()
        {
            // Items are numbered across all groups in order (apple 0, pear 1, dog 2); groups are
            // Fruit 0 and Animals 1.
            var ts = PlayTask<TaskClassifyScript>("{\"id\":1,\"type\":\"classify\",\"points\":2,\"data\":{\"layout\":\"2we\",\"groups\":[" +
                "{\"title\":\"Fruit\",\"items\":[{\"text\":\"apple\"},{\"text\":\"pear\"}]},{\"title\":\"Animals\",\"items\":[{\"text\":\"dog\"}]}]}}");
            // DropItem returns false when an item is put in another group's box, and nothing is
            // recorded for it.
            Assert.False(ts.DropItem(0, 1));
            Assert.True(ts.DropItem(2, 1));
            var r = SavedResult<TaskClassifyResult>(ts);
            Assert.Equal(TaskResult.Status.FullyViewed, r.status);
            // answers holds one string per group listing placed items by their index within that
            // group, each followed by "|"; dog is item 0 of Animals, while Fruit is still empty.
            Assert.Equal(new[] { "", "0|" }, r.answers);
            // Pear is dropped before apple, yet Fruit reads "0|1|", so entries follow item index
            // rather than drop order.
            Assert.True(ts.DropItem(1, 0));
            Assert.True(ts.DropItem(0, 0));
            r = SavedResult<TaskClassifyResult>(ts);
            Assert.Equal(TaskResult.Status.Done, r.status);
            Assert.Equal(new[] { "0|1|", "0|" }, r.answers);
        }

        [Fact]
        public void DrawByDotsJoinsTheDotsOnlyInTheirFileOrder()
        {
            // Three circles, the second nested in a g element; the test expects them as dots 0, 1,
            // 2 in document order regardless of nesting.
            const string svg = "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 100 100\"><circle cx=\"10\" cy=\"90\" r=\"2\"/><g><circle cx=\"50\" cy=\"10\" r=\"2\"/></g><circle cx=\"90\" cy=\"90\" r=\"2\"/></svg>";
            // The multimedia fragment gives the vector path that the image name is resolved
            // against, and prepare writes tri.svg there before the script loads it.
            var ts = PlayTask<TaskDrawByDotsScript>("{\"id\":1,\"type\":\"colorize_image\",\"points\":2,\"data\":{\"view\":\"draw_by_dots\",\"images\":[{\"id\":7,\"image\":{\"vector\":\"tri.svg\"}}]}}",
                "\"multimedia\":{\"images\":{\"vector\":{\"path\":\"/lessons/vector/5/\"}}},", prepare: () => Cyvibex.IO.Storage.WriteString("/lessons/vector/5/tri.svg", svg));
            // Tapping dot 1 before dot 0 is refused and paints nothing, so the percentage stays
            // "0".
            Assert.False(ts.TapDot(1));
            var r = SavedResult<TaskColorizeImageResult>(ts);
            Assert.Equal("0", r.paintedPercent);
            Assert.False(r.colorizedImageData[0].isPainted);
            // Dots tapped in order are each accepted; after the last one, the entry is painted at
            // "100" and carries image id 7 from the task.
            Assert.True(ts.TapDot(0));
            Assert.True(ts.TapDot(1));
            Assert.True(ts.TapDot(2));
            r = SavedResult<TaskColorizeImageResult>(ts);
            Assert.Equal(TaskResult.Status.Done, r.status);
            Assert.Equal("100", r.paintedPercent);
            Assert.Equal(7, r.colorizedImageData[0].imageId);
            Assert.True(r.colorizedImageData[0].isPainted);
        }

        [Fact]
        public void SnakeFindsACorrectWordTracedCellByCell()
        {
            // A 6 x 6 grid holds two three-letter words, and only "cat" is correct.
            var ts = PlayTask<TaskSnakeScript>("{\"id\":1,\"type\":\"choose_answers\",\"points\":2,\"data\":{\"view\":\"snake\",\"geometry_width\":6,\"geometry_height\":6,\"choice\":\"multiple\"," +
                "\"answers\":[{\"id\":11,\"text\":\"cat\",\"is_correct\":true},{\"id\":12,\"text\":\"dog\",\"is_correct\":false}]}}");
            // The test takes each cell's idMark as the answer id its word belongs to and tag1 as
            // the letter position, so trace taps a word's cells in order 0, 1, 2 by itemId.
            var cells = ts.GetComponentsInChildren<ItemAnim>();
            Action<int> trace = id => {
                for (int k = 0; k < 3; k++)
                    ts.TapCell(Array.Find(cells, c => c.idMark == id && c.tag1 == k.ToString()).itemId);
            };
            trace(12);
            // After the wrong word is traced, no cell is left selected and no answer id is saved.
            Assert.DoesNotContain(cells, c => c.isSelected);
            Assert.Empty(SavedResult<TaskChooseAnswersResult>(ts).answerIds);
            trace(11);
            var r = SavedResult<TaskChooseAnswersResult>(ts);
            Assert.Equal(TaskResult.Status.Done, r.status);
            Assert.Equal(new[] { 11 }, r.answerIds);
        }

        [Fact]
        public void PositionedButtonPressedOnItsRadioAndReleasedOffScreenDoesNotFollowTheNextMove()
        {
            // Both buttons sit on the left of the only area, which is 100 high.
            var ts = PlayTask<TaskChooseAnswersPositionedButtonsScript>("{\"id\":1,\"type\":\"choose_answers\",\"points\":2,\"data\":{\"view\":\"positioned_buttons\",\"choice\":\"single\",\"areas\":[{\"name\":\"work\",\"height\":100}]," +
                "\"answers\":[{\"id\":21,\"text\":\"milk\",\"is_correct\":true,\"button\":{\"position\":\"left\"}},{\"id\":22,\"text\":\"stone\",\"is_correct\":false,\"button\":{\"position\":\"left\"}}]}}");
            // The first button's Radio child; its screen point is where the press starts.
            var radio = ts.transform.Find("AwButtons").GetChild(0).Find("Radio");
            Vector3 at = CyvibexController.mainCamera.WorldToScreenPoint(radio.position);
            Input.mousePosition = at;
            Input.SetMouseButton(0, true);
            EngineLoop.Frame();
            Input.mousePosition = new Vector3(at.x, Screen.height * 2, 0); // straight up and off the screen, where nothing is hit
            EngineLoop.Frame();
            // The press is released while the pointer is off screen; the two later moves with no
            // button held must not carry the radio along, so its x is recorded now.
            Input.SetMouseButton(0, false);
            EngineLoop.Frame();
            float x = radio.position.x;
            Input.mousePosition = new Vector3(at.x + 30, Screen.height * 2, 0); // no button held
            EngineLoop.Frame();
            Input.mousePosition = new Vector3(at.x + 90, Screen.height * 2, 0);
            EngineLoop.Frame();
            Assert.Equal(x, radio.position.x);
        }

        [Fact]
        public void DropTakesOnlyACorrectAnswerReleasedOverThePicture()
        {
            // Minimum and maximum correct answers are both 1, so one correct drop finishes the
            // task.
            var ts = PlayTask<TaskChooseAnswersDropScript>("{\"id\":1,\"type\":\"choose_answers\",\"points\":2,\"data\":{\"view\":\"drop\",\"choice\":\"multiple\",\"choice_options\":{\"min_correct_answers\":1,\"max_correct_answers\":1},\"image\":{\"raster\":\"bowl.png\"}," +
                "\"answers\":[{\"id\":21,\"text\":\"milk\",\"is_correct\":true},{\"id\":22,\"text\":\"stone\",\"is_correct\":false}]}}");
            // The picture's drop target; its isStay flag is set by hand during each drag.
            var drop = ts.GetComponentInChildren<Cyvibex.TaskScripts.ChooseAnswerDrop.DropScript>();
            Action<string> dragToPicture = name => {
                var answer = ts.GetComponentsInChildren<ItemAnim>();
                // Fails the test with a message if no answer with that text exists.
                var item = Array.Find(answer, a => a.text == name) ?? throw new Exception("no answer " + name);
                Input.mousePosition = CyvibexController.mainCamera.WorldToScreenPoint(item.transform.position);
                Input.SetMouseButton(0, true);
                EngineLoop.Frame();
                Input.mousePosition = CyvibexController.mainCamera.WorldToScreenPoint(drop.transform.position);
                EngineLoop.Frame();
                drop.isStay = true; // the picture's trigger: the answer overlaps it
                Input.SetMouseButton(0, false);
                // Two more frames after release let the drop be handled before the result is read.
                EngineLoop.Run(2);
            };
            // The wrong answer released over the picture is not taken.
            dragToPicture("stone");
            Assert.Empty(SavedResult<TaskChooseAnswersResult>(ts).answerIds);
            dragToPicture("milk");
            var r = SavedResult<TaskChooseAnswersResult>(ts);
            Assert.Equal(TaskResult.Status.Done, r.status);
            Assert.Equal(new[] { 21 }, r.answerIds);
        }

        [Fact]
        public void FillBlanksTakesAWrongTileAndTheRightOnesDraggedOntoTheBlanks()
        {
            var ts = PlayTask<TaskFillBlanksScript>("{\"id\":1,\"type\":\"fill_blanks\",\"points\":2,\"data\":{\"text\":\"The sky is [blue]. Snow is [white].\"," +
                "\"images\":[{\"id\":1,\"word\":\"blue\"},{\"id\":2,\"word\":\"white\"}]}}");
            // Blank boxes in text order: index 0 for "blue", index 1 for "white".
            var boxes = ts.GetComponentsInChildren<Cyvibex.TaskScripts.FillBlanksWithImages.HideTextScript>();
            Func<string, Transform> tile = word => Array.Find(ts.GetComponentsInChildren<ItemAnim>(), a => a.text == word).transform;
            Action<Transform, Transform> drag = (from, to) => {
                Vector3 a = CyvibexController.mainCamera.WorldToScreenPoint(from.position), b = CyvibexController.mainCamera.WorldToScreenPoint(to.position);
                Input.mousePosition = a;
                Input.SetMouseButton(0, true);
                // Twenty-one frames move the pointer from a to b in steps of 1/20 while held, then
                // sixty frames after release let the tile settle before checking.
                for (int i = 0; i <= 20; i++) { EngineLoop.Frame(); Input.mousePosition = Vector3.Lerp(a, b, i / 20f); }
                Input.SetMouseButton(0, false);
                EngineLoop.Run(60);
            };
            drag(tile("white"), boxes[0].transform); // into the blue blank: wrong
            // The wrong tile is still placed in the blank: fills keeps one entry per blank, with
            // null for a blank still empty.
            Assert.Equal(new[] { "white", null }, SavedResult<TaskFillBlanksResult>(ts).fills);
            // Dragging out of a filled box moves its tile on to the other blank, freeing the first
            // one.
            drag(boxes[0].transform, boxes[1].transform); // taken out into its own blank
            drag(tile("blue"), boxes[0].transform);
            var r = SavedResult<TaskFillBlanksResult>(ts);
            Assert.Equal(new[] { "blue", "white" }, r.fills);
            Assert.Equal(TaskResult.Status.Done, r.status);
        }

        [Fact]
        public void ColorizeInTheOldMaskModeStoresAnUntouchedPictureAsNotPainted()
        {
            // A 64 x 64 picture: a black outline 4 pixels wide round a transparent inside, coloured in the old mode
            // (the outline is the picture's opaque pixels).
            var pic = new Texture2D(64, 64);
            // Index i maps to column i % 64 and row i / 64; pixels in the first or last 4 columns
            // or rows are opaque black, the rest transparent white.
            var px = new Color32[64 * 64];
            for (int i = 0; i < px.Length; i++)
                px[i] = (i % 64 < 4 || i % 64 >= 60 || i / 64 < 4 || i / 64 >= 60) ? new Color32(0, 0, 0, 255) : new Color32(255, 255, 255, 0);
            pic.SetPixels32(px);
            pic.Apply();
            // new_mask_mode false selects the old mode; every listed width points to the same
            // raster folder, so whichever width is picked finds pic.png.
            var ts = PlayTask<TaskColorizeImageScript>("{\"id\":1,\"type\":\"colorize_image\",\"points\":2,\"additional_data\":{\"new_mask_mode\":false}," +
                "\"data\":{\"images\":[{\"id\":3,\"image\":{\"raster\":\"pic.png\"}}]}}",
                "\"multimedia\":{\"images\":{\"raster\":{\"paths\":{\"320\":\"/lessons/images/raster/5/\",\"480\":\"/lessons/images/raster/5/\",\"640\":\"/lessons/images/raster/5/\"," +
                "\"768\":\"/lessons/images/raster/5/\",\"1024\":\"/lessons/images/raster/5/\",\"1536\":\"/lessons/images/raster/5/\"}}}},",
                prepare: () => Cyvibex.IO.Storage.WriteBinaryBytes("/lessons/images/raster/5/pic.png", pic.EncodeToPNG()));
            // Sixty frames let the image load before the result is read.
            EngineLoop.Run(60);
            var r = SavedResult<TaskColorizeImageResult>(ts);
            // Only the outline counts: (64 * 64 - 56 * 56) / (64 * 64) = 23.4 %, far from the 75 % that pays the full reward.
            Assert.True(float.Parse(r.paintedPercent, System.Globalization.CultureInfo.InvariantCulture) < 75f, "painted " + r.paintedPercent);
        }

        [Fact]
        public void FillBlanksDoesNotTakeAWrongTileWhoseFormsListItsOwnWord()
        {
            // The dog image's word_forms list "dog" itself and "dogs"; dropping it on the cow
            // blank must still be rejected.
            var ts = PlayTask<TaskFillBlanksScript>("{\"id\":1,\"type\":\"fill_blanks\",\"points\":2,\"data\":{\"text\":\"A [dog] can bark. A [cow] can moo.\"," +
                "\"images\":[{\"id\":1,\"word\":\"dog\",\"word_forms\":\"dog,dogs\"},{\"id\":2,\"word\":\"cow\"}]}}");
            var boxes = ts.GetComponentsInChildren<Cyvibex.TaskScripts.FillBlanksWithImages.HideTextScript>();
            var dog = Array.Find(ts.GetComponentsInChildren<ItemAnim>(), a => a.text == "dog").transform;
            Vector3 a = CyvibexController.mainCamera.WorldToScreenPoint(dog.position), b = CyvibexController.mainCamera.WorldToScreenPoint(boxes[1].transform.position);
            Input.mousePosition = a;
            Input.SetMouseButton(0, true);
            for (int i = 0; i <= 20; i++) { EngineLoop.Frame(); Input.mousePosition = Vector3.Lerp(a, b, i / 20f); }
            Input.SetMouseButton(0, false);
            EngineLoop.Run(60);
            // "dog" dropped into the cow blank is wrong: the blank stays open and no point is given for it
            Assert.False(boxes[1].isDone);
            // No blank was filled correctly, so the additional score stays 0.
            Assert.Equal(0, ts.TaskAdditionalScoreForGlobal);
        }

        [Fact]
        public void AnUnknownTaskTypeShowsTheErrorScreenAndSavesNothing()
        {
            // An unknown type yields a TaskErrorScript, which reports fully viewed straight away.
            var ts = PlayTask<TaskErrorScript>("{\"id\":1,\"type\":\"no_such_type\",\"points\":2,\"data\":{}}");
            Assert.Equal(TaskResult.Status.FullyViewed, ts.CurrStatus);
            // The title is found by object name among all child transforms, and its ISunText holds
            // the shown message.
            var title = Array.Find(ts.GetComponentsInChildren<Transform>(), t => t.name == "errorTitle");
            Assert.Contains("cannot be displayed", title.GetComponent<ISunText>().text);
            // SavedResult returns null here because nothing is stored for the error screen.
            Assert.Null(SavedResult<TaskResult>(ts));
        }
    }
}
