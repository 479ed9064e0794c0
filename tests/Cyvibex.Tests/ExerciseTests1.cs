using System;
using Cyvibex.Handlers;
using Cyvibex.Models.Results;
using Cyvibex.Models.Tasks;
using Cyvibex.Scenes;
using Cyvibex.TaskBehaviours;
using Cyvibex.TaskScripts;
using Cyvibex.TaskScripts.Common;
using UnityEngine;
using Xunit;

namespace Cyvibex.Tests
{
    // Each exercise written this session, played on a small task through its TaskBehaviour, with the
    // saved result checked for a wrong and a right answer.
    public class ExerciseTests1
    {
        /// <summary>
        /// Starts the lesson's only task as LessonScene does (InitSceneObjects, then DoLoadingTask): the
        /// navigation, the "Task" object with its CurrentTask, the behaviour named by the task's type (else
        /// TaskErrorBehaviour) and InitTb; then frames until the screen is built, and RunTask.
        /// </summary>
        T Play<T>(string taskJson, string lessonFields = "", Action prepare = null) where T : TaskScript
        {
            AppHarness.Reset();
            AppHarness.InitApp();
            prepare?.Invoke();
            // The scene's camera: orthographic, one unit a pixel, in front of the screen (taps are rays of up to
            // RayDistance). CameraS takes Camera.main once per process, as at an app start; each test is one.
            var cameraGo = new GameObject("Main Camera");
            cameraGo.tag = "MainCamera";
            var cam = cameraGo.AddComponent<Camera>();
            cam.orthographic = true;
            cam.orthographicSize = Screen.height / 2f;
            cam.transform.position = new Vector3(0, 0, -1000);
            typeof(CameraS).GetField("_camera", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, cam);
            var main = new GameObject("Main").AddComponent<Main>();
            main.enabled = false;
            CyvibexController.Init(main);
            // The AudioControl prefab carries the app's AudioSoundControl with its mixer; the prefab stand-in is empty.
            var soundGo = new GameObject("AudioSoundControl");
            soundGo.SetActive(false);
            var sound = soundGo.AddComponent<AudioSoundControl>();
            sound.masterMixer = new UnityEngine.Audio.AudioMixer("Master", "Master/Music", "Master/Voiceover", "Master/Voiceover2");
            soundGo.SetActive(true);
            CyvibexController.soundControl = sound;
            var l = AppHarness.ParseLesson(5, "{" + lessonFields + "\"title\":\"T\",\"tasks\":[" + taskJson + "]}");
            LessonResult.CreateNewLessonResult(l.number);
            var scene = new GameObject("LessonScene").AddComponent<LessonScene>();
            scene.lesson = l;
            CyvibexController._LessonScene = scene;
            CyvibexController._NavigationBar = NaviBar.Instance;
            CyvibexController._NavigationBar.lesson = l;
            CyvibexController._LessonNavigation = scene.gameObject.AddComponent<LessonNavigation>();
            CyvibexController._LessonNavigation.Init(l, scene.transform);
            var taskObj = new GameObject("Task");
            taskObj.transform.SetParent(scene.transform);
            taskObj.AddComponent<CurrentTask>();
            l.SetTaskByInxAsCurrent(0);
            var task = l.GetTaskByIndex(0);
            Task.CurrentTask = task;
            taskObj.GetComponent<CurrentTask>().task = task;
            var tbType = typeof(TaskBehaviour).Assembly.GetType("Cyvibex.TaskBehaviours.Task" + Cyvibex.Utils.TextUtils.ToCamelCase(task.type) + "Behaviour")
                ?? typeof(TaskErrorBehaviour);
            (taskObj.AddComponent(tbType) as TaskBehaviour).InitTb();
            EngineLoop.Run(3);
            var ts = scene.GetCurrentTaskScript();
            ts.RunTask();
            return (T)ts;
        }

        static TaskResult Saved(TaskScript ts)
        {
            ts.SaveResult();
            return LessonResult.GetTaskResult(ts.CurrentTask);
        }

        [Fact]
        public void MarkWordsIsDoneWhenOnlyTheBracketedWordsAreMarked()
        {
            var ts = Play<TaskMarkWordsScript>("{\"id\":1,\"type\":\"mark_words\",\"points\":2,\"data\":{\"text\":\"The [good] dog runs\"}}");
            ts.TapWord(2);
            var r = (TaskMarkWordsResult)Saved(ts);
            Assert.Equal(TaskResult.Status.FullyViewed, r.status);
            ts.TapWord(2);
            ts.TapWord(1);
            r = (TaskMarkWordsResult)Saved(ts);
            Assert.Equal(TaskResult.Status.Done, r.status);
            Assert.Equal(new[] { false, true, false, false }, r.selects);
            Assert.Equal(1, r.selCount);
        }

        [Fact]
        public void MarkWordsColorizeWantsEachBracketKindInItsColour()
        {
            var ts = Play<TaskMarkWordsColorizeScript>("{\"id\":1,\"type\":\"mark_words\",\"points\":2,\"data\":{\"view\":\"colorize\",\"text\":\"[Sun] and {moon}\"}}");
            ts.SelectColor(0);
            ts.TapWord(0);
            ts.TapWord(2);
            Assert.Equal(TaskResult.Status.FullyViewed, Saved(ts).status);
            ts.SelectColor(1);
            ts.TapWord(2);
            var r = (TaskMarkWordsResult)Saved(ts);
            Assert.Equal(TaskResult.Status.Done, r.status);
            Assert.Equal(new[] { true, false, true }, r.selects);
            Assert.NotEqual(r.selectsColors[0], r.selectsColors[2]);
        }

        [Fact]
        public void ClassifyPlacesAnItemOnlyInItsOwnGroup()
        {
            var ts = Play<TaskClassifyScript>("{\"id\":1,\"type\":\"classify\",\"points\":2,\"data\":{\"layout\":\"2we\",\"groups\":[" +
                "{\"title\":\"Fruit\",\"items\":[{\"text\":\"apple\"},{\"text\":\"pear\"}]},{\"title\":\"Animals\",\"items\":[{\"text\":\"dog\"}]}]}}");
            Assert.False(ts.DropItem(0, 1));
            Assert.True(ts.DropItem(2, 1));
            var r = (TaskClassifyResult)Saved(ts);
            Assert.Equal(TaskResult.Status.FullyViewed, r.status);
            Assert.Equal(new[] { "", "0|" }, r.answers);
            Assert.True(ts.DropItem(1, 0));
            Assert.True(ts.DropItem(0, 0));
            r = (TaskClassifyResult)Saved(ts);
            Assert.Equal(TaskResult.Status.Done, r.status);
            Assert.Equal(new[] { "0|1|", "0|" }, r.answers);
        }

        [Fact]
        public void DrawByDotsJoinsTheDotsOnlyInTheirFileOrder()
        {
            const string svg = "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 100 100\"><circle cx=\"10\" cy=\"90\" r=\"2\"/><g><circle cx=\"50\" cy=\"10\" r=\"2\"/></g><circle cx=\"90\" cy=\"90\" r=\"2\"/></svg>";
            var ts = Play<TaskDrawByDotsScript>("{\"id\":1,\"type\":\"colorize_image\",\"points\":2,\"data\":{\"view\":\"draw_by_dots\",\"images\":[{\"id\":7,\"image\":{\"vector\":\"tri.svg\"}}]}}",
                "\"multimedia\":{\"images\":{\"vector\":{\"path\":\"/lessons/vector/5/\"}}},", () => Cyvibex.IO.Storage.WriteString("/lessons/vector/5/tri.svg", svg));
            Assert.False(ts.TapDot(1));
            var r = (TaskColorizeImageResult)Saved(ts);
            Assert.Equal("0", r.paintedPercent);
            Assert.False(r.colorizedImageData[0].isPainted);
            Assert.True(ts.TapDot(0));
            Assert.True(ts.TapDot(1));
            Assert.True(ts.TapDot(2));
            r = (TaskColorizeImageResult)Saved(ts);
            Assert.Equal(TaskResult.Status.Done, r.status);
            Assert.Equal("100", r.paintedPercent);
            Assert.Equal(7, r.colorizedImageData[0].imageId);
            Assert.True(r.colorizedImageData[0].isPainted);
        }

        [Fact]
        public void SnakeFindsACorrectWordTracedCellByCell()
        {
            var ts = Play<TaskSnakeScript>("{\"id\":1,\"type\":\"choose_answers\",\"points\":2,\"data\":{\"view\":\"snake\",\"geometry_width\":6,\"geometry_height\":6,\"choice\":\"multiple\"," +
                "\"answers\":[{\"id\":11,\"text\":\"cat\",\"is_correct\":true},{\"id\":12,\"text\":\"dog\",\"is_correct\":false}]}}");
            var cells = ts.GetComponentsInChildren<ItemAnim>();
            Action<int> trace = id => {
                for (int k = 0; k < 3; k++)
                    ts.TapCell(Array.Find(cells, c => c.idMark == id && c.tag1 == k.ToString()).itemId);
            };
            trace(12);
            Assert.DoesNotContain(cells, c => c.isSelected);
            Assert.Empty(((TaskChooseAnswersResult)Saved(ts)).answerIds);
            trace(11);
            var r = (TaskChooseAnswersResult)Saved(ts);
            Assert.Equal(TaskResult.Status.Done, r.status);
            Assert.Equal(new[] { 11 }, r.answerIds);
        }

        [Fact]
        public void DropTakesOnlyACorrectAnswerReleasedOverThePicture()
        {
            var ts = Play<TaskChooseAnswersDropScript>("{\"id\":1,\"type\":\"choose_answers\",\"points\":2,\"data\":{\"view\":\"drop\",\"choice\":\"multiple\",\"choice_options\":{\"min_correct_answers\":1,\"max_correct_answers\":1},\"image\":{\"raster\":\"bowl.png\"}," +
                "\"answers\":[{\"id\":21,\"text\":\"milk\",\"is_correct\":true},{\"id\":22,\"text\":\"stone\",\"is_correct\":false}]}}");
            var drop = ts.GetComponentInChildren<Cyvibex.TaskScripts.ChooseAnswerDrop.DropScript>();
            Action<string> dragToPicture = name => {
                var answer = ts.GetComponentsInChildren<ItemAnim>();
                var item = Array.Find(answer, a => a.text == name) ?? throw new Exception("no answer " + name);
                Input.mousePosition = CyvibexController.mainCamera.WorldToScreenPoint(item.transform.position);
                Input.SetMouseButton(0, true);
                EngineLoop.Frame();
                Input.mousePosition = CyvibexController.mainCamera.WorldToScreenPoint(drop.transform.position);
                EngineLoop.Frame();
                drop.isStay = true; // the picture's trigger: the answer overlaps it
                Input.SetMouseButton(0, false);
                EngineLoop.Run(2);
            };
            dragToPicture("stone");
            Assert.Empty(((TaskChooseAnswersResult)Saved(ts)).answerIds);
            dragToPicture("milk");
            var r = (TaskChooseAnswersResult)Saved(ts);
            Assert.Equal(TaskResult.Status.Done, r.status);
            Assert.Equal(new[] { 21 }, r.answerIds);
        }

        [Fact]
        public void AnUnknownTaskTypeShowsTheErrorScreenAndSavesNothing()
        {
            var ts = Play<TaskErrorScript>("{\"id\":1,\"type\":\"no_such_type\",\"points\":2,\"data\":{}}");
            Assert.Equal(TaskResult.Status.FullyViewed, ts.CurrStatus);
            var title = Array.Find(ts.GetComponentsInChildren<Transform>(), t => t.name == "errorTitle");
            Assert.Contains("cannot be displayed", title.GetComponent<ISunText>().text);
            Assert.Null(Saved(ts));
        }
    }
}
