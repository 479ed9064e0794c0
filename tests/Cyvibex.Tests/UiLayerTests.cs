/*
 * Tests of the UI layer that build widgets on a fixed portrait screen and check their layout and
 * what they do on a tap. Each test first calls Screen, which resets the harness, adds the main
 * camera and writes the CyvibexController statics (screen size, aspect, padding, the objects root)
 * that the widgets read when they lay themselves out. The widgets are then created under that
 * root, and the tests read their positions, sizes and colliders, or send taps through the
 * auto-test hand or a physics ray. Several tests change other shared statics (Settings flags,
 * HandHelper.isInAutoTest, ButtonS.allButtonsDisabled), so those are put back in a finally block.
 */
using System;
using System.Linq;
using Cyvibex.Common;
using Cyvibex.Handlers;
using Cyvibex.Models.Tasks;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Utils;
using UnityEngine;
using Xunit;

namespace Cyvibex.Tests
{
    // The UI layer (sprites, texts, layout helpers, buttons) through the widgets and models that use it.
    public class UiLayerTests
    {
        // A 9:16 portrait screen, as CyvibexController.InitSafeArea leaves the metrics, and the main camera.
        static void Screen()
        {
            // Reset comes first so that no widget or static left by an earlier test changes these
            // metrics or the scene.
            AppHarness.Reset();
            AppHarness.MainCamera();
            CyvibexController.ScreenHeight = 1000f;
            CyvibexController.ScreenWidth = 562.5f;
            // The width divided by the height: 562.5 / 1000 = 0.5625, which is the 9:16 aspect.
            CyvibexController.safeAspect = 0.5625f;
            CyvibexController.padding = 12.5f;
            // Every widget in these tests is parented under this fresh root.
            CyvibexController.objectsTrf = new GameObject("Objects").transform;
        }

        [Fact]
        public void AnswerStarsOfATaskLieInOneRowAcrossTheirArea()
        {
            Screen();
            CyvibexController._LessonScene = new GameObject("LessonScene").AddComponent<Cyvibex.Scenes.LessonScene>();
            // A 400 by 60 area centred on the origin, so every star must lie within x = ±200.
            var items = AnswerItems.Init(CyvibexController.objectsTrf, new Vector2(400f, 60f), Vector3.zero, true);
            items.SetAnswerCount(5);

            var stars = items.answerItemObjs;
            Assert.Equal(5, stars.Length);
            // The pitch is taken from the first two stars, and the loop checks that the whole row
            // keeps it: with five stars, star 4 must sit at x0 + 4 × pitch.
            float pitch = stars[1].transform.localPosition.x - stars[0].transform.localPosition.x;
            for (int i = 0; i < stars.Length; i++)
            {
                var pos = stars[i].transform.localPosition;
                var size = stars[i].GetComponent<SunSprite>().Size;
                Assert.Equal(0f, pos.y, 3);
                Assert.Equal(stars[0].transform.localPosition.x + i * pitch, pos.x, 3);
                // A star narrower than the pitch cannot touch its neighbour, and its outer edge
                // must stay within the 200 half-width.
                Assert.True(size.x > 0 && size.x < pitch && Mathf.Abs(pos.x) + size.x / 2f <= 200f);
                // The stars are only shown here, so their colliders stay off and take no taps.
                Assert.False(stars[i].GetComponent<BoxCollider>().enabled);
                Assert.Equal(pos, stars[i].GetComponent<ItemAnim>().startPosition);
            }
        }

        [Fact]
        public void LongUserNameIsCutWithAnEllipsisInsideTheNamePanel()
        {
            Screen();
            const string name = "Maximilian Alexander Fitzgerald-Worthington the Third";
            User.SetUserNameAndId(name, 7);
            var panel = User.NamePanel;
            var label = panel.GetComponentInChildren<ISunText>();

            // The label must be a leading part of the name with a horizontal ellipsis added, and
            // shorter than the full name.
            Assert.EndsWith(TextUtils.ellipsisHorizontal.ToString(), label.text);
            Assert.StartsWith(label.text.TrimEnd(TextUtils.ellipsisHorizontal), name);
            Assert.True(label.text.Length < name.Length);
            // With a padding of 12.5, the text may be at most panel width − 25.
            Assert.True(label.preferredWidth <= panel.Size.x - 2f * CyvibexController.padding);
            // The panel grows up from its lower-centre anchor; the name sits along its top edge.
            var box = panel.GetComponent<BoxCollider>();
            // A collider centred at half the height means the panel reaches from y = 0 upward.
            Assert.Equal(panel.Size.y / 2f, box.center.y, 3);
            // The label's centre plus half its container height lands on the panel's top edge.
            Assert.Equal(panel.Size.y, label.transf.localPosition.y + label.TextContainerSize.y / 2f, 3);

            User.SetUserNameAndId("Ann", 8);
            // Once the old panel is destroyed, NamePanel must give a panel that shows the newest
            // name, "Ann".
            UnityEngine.Object.DestroyImmediate(panel.gameObject);
            Assert.Equal("Ann", User.NamePanel.GetComponentInChildren<ISunText>().text);
        }

        [Fact]
        public void TappingASettingsCheckBoxTogglesItsStoredFlag()
        {
            Screen();
            var lpos = Vector3.zero;
            // lpos is passed by ref, so the helper can move the position on for a following check
            // box.
            var cb = CheckBoxWithLabel.AddSomeCheckBox("UiTestFlag", CyvibexController.objectsTrf.gameObject, ref lpos);
            Assert.False(cb.IsChecked);

            HandHelper.isInAutoTest = true;
            try
            {
                Vector3 centre = cb.Transform.position;
                // The auto-test hand presses whatever collider lies under its fingertip.
                Action<float> tapAt = x =>
                {
                    HandHelper.Instance.Show(new Vector3(x, centre.y, CyvibexController.handPosZ));
                    HandHelper.Instance.AnimHelper(new Vector3(x, centre.y, 0f), Vector3.zero, Vector3.zero, "move1(0.1);clreal(0.2)");
                    // Waits up to 300 frames for the hand's animation to end, which completes the
                    // tap.
                    Assert.True(EngineLoop.RunUntil(() => !HandHelper.isAnimation, 300));
                };
                // Five units inside the right edge still counts as the check box, so it turns
                // checked and the flag is stored.
                tapAt(centre.x + cb.Size.x / 2f - 5f);          // the label's far end, still on the panel
                Assert.True(cb.IsChecked);
                Assert.True(Settings.HasFlag("UiTestFlag"));

                // Five units beyond the edge hits nothing, so the box stays checked.
                tapAt(centre.x + cb.Size.x / 2f + 5f);          // just beside the panel
                Assert.True(cb.IsChecked);

                // With every button disabled, even a tap on the centre changes nothing.
                ButtonS.allButtonsDisabled = true;
                tapAt(centre.x);
                Assert.True(cb.IsChecked);
                ButtonS.allButtonsDisabled = false;

                // With buttons enabled again, a tap on the centre unchecks the box and clears the
                // stored flag.
                tapAt(centre.x);
                Assert.False(cb.IsChecked);
                Assert.False(Settings.HasFlag("UiTestFlag"));
            }
            finally { HandHelper.isInAutoTest = false; ButtonS.allButtonsDisabled = false; }
        }

        [Fact]
        public void VerseKeyboardHasAKeyForEveryLetterWithinItsArea()
        {
            Screen();
            var area = new GameObject("KbArea");
            area.transform.SetParent(CyvibexController.objectsTrf, false);
            // The 500 by 300 area gives the bounds of ±250 and ±150 checked below.
            var kb = CustomKeyboard.CreateInstance(area.transform, CustomKeyboard.KeybType.ColoredCircle, "Jesus wept", true, new Vector2(500f, 300f));

            var keys = kb.GetButtonsObjs();
            var letters = keys.Select(k => k.GetComponent<ItemAnim>().text).ToList();
            // "Jesuswpt" holds each distinct letter of "Jesus wept", without the space and the
            // repeated letters.
            foreach (char c in "Jesuswpt") Assert.Contains(c.ToString(), letters);
            // Each key's rectangle comes from its local position and its sliced-sprite dimensions
            // scaled by the x scale.
            var rects = keys.Select(k => new Rect((Vector2)k.transform.localPosition - k.GetComponent<tk2dSlicedSprite>().dimensions * k.transform.localScale.x / 2f,
                k.GetComponent<tk2dSlicedSprite>().dimensions * k.transform.localScale.x)).ToList();
            foreach (var r in rects)
                Assert.True(r.xMin >= -250f && r.xMax <= 250f && r.yMin >= -150f && r.yMax <= 150f, r.ToString());
            for (int i = 0; i < rects.Count; i++)
                for (int j = i + 1; j < rects.Count; j++)
                    Assert.False(rects[i].xMin < rects[j].xMax && rects[j].xMin < rects[i].xMax && rects[i].yMin < rects[j].yMax && rects[j].yMin < rects[i].yMax, i + " overlaps " + j);
            // A blank cell is a gap, not a key that can be pressed.
            Assert.All(keys.Where(k => k.GetComponent<ItemAnim>().text == " "), k => Assert.False(k.GetComponent<BoxCollider>().enabled));
        }

        [Fact]
        public void LessonTileWithTheNewBadgeTakesATapOnItsCentre()
        {
            Screen();
            AppHarness.InitApp();
            Assert.True(Lesson.InitializeLessonsFromJson("{\"lessons\":[{\"number\":1,\"url\":\"/l/1.json\",\"published\":true,\"title\":\"One\",\"new_badge\":true}]}"));
            var tile = Cyvibex.Controllers.LessonIconController.CreateInstance(CyvibexController.objectsTrf, Lesson.GetLessonByNumber(1), 0, Vector3.zero, lazyLoad: true);
            // Without this call the tile would stay lazily unloaded and have no button to hit.
            tile.SetPrefab(); // the tile without its icon picture, which would be downloaded
            var button = tile.GetComponentInChildren<ButtonS>().GetComponent<BoxCollider>();
            Assert.True(tile.transform.Find("prefIns/NewBadge").gameObject.activeInHierarchy);

            // A tap is a ray from the camera (in front of everything) to the centre of the tile's collider.
            Vector3 centre = button.transform.TransformPoint(button.center);
            // The ray starts at z = −1000 and runs 2000 units, so it crosses everything from there
            // to z = +1000.
            Assert.True(Physics.Raycast(new Ray(new Vector3(centre.x, centre.y, -1000f), Vector3.forward), out RaycastHit hit, 2000f));
            // The first thing the ray hits is the button itself, so the new badge does not catch
            // the tap.
            Assert.Same(button, hit.collider);
        }

        [Fact]
        public void MessageBoxShowsWithItsClickGuardOverTheBox()
        {
            Screen();
            CyvibexController.oObjects = CyvibexController.objectsTrf.gameObject;
            var box = MessageBox.Show("Download failed", "info");
            var guard = box.GetComponentInChildren<ClickProtection2d>();
            // The guard's 2D collider must be exactly as large as the box's sprite.
            Assert.Equal(box.GetComponent<SunSprite>().Size, guard.GetComponent<BoxCollider2D>().size);
        }

        [Fact]
        public void CrosswordWordsLoseStressMarksAndKeepTheirPresetLetters()
        {
            Screen();
            // Clears the lessons from earlier tests, so that lesson 5 is the only one.
            Lesson.Clear();
            Assert.True(Lesson.InitializeLessonsFromJson("{\"lessons\":[{\"number\":5,\"url\":\"/l/5.json\",\"published\":true,\"title\":\"Five\"}]}"));
            var lesson = Lesson.GetLessonByNumber(5);
            const string json = @"{""title"":""T"",""tasks"":[{""id"":3,""type"":""crossword"",""points"":1,""additional_data"":{},""data"":{
                ""geometry"":{""width"":6,""height"":6},""words"":{""horizontal"":[],""vertical"":[
                {""id"":1,""number"":1,""word_v2"":""мо\u0301{л}око"",""description"":""Белое\\nпитьё"",""position"":{""col"":0,""row"":0}}]}}}]}";
            Assert.True(lesson.UpdateFromJson(json, Lesson.TaskParsing.FullTaskParsing));

            var word = ((TaskCrossword)lesson.GetTaskByIndex(0)).vcwData[0];
            // The stress mark and the braces are dropped from "мо́{л}око", which leaves "молоко".
            Assert.Equal("молоко", word.word);
            // The braced л sits at index 2 of the plain word, which gives {2, 2}.
            Assert.Equal(new[] { 2, 2 }, word.presetLettersIdxs);
            // The backslash-n text becomes a real line break.
            Assert.Equal("Белое\nпитьё", word.description);
        }
    }
}
