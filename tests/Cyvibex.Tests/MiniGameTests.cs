using System;
using System.IO;
using System.Linq;
using Cyvibex.Handlers;
using Cyvibex.Models.Results;
using Cyvibex.TaskScripts;
using Friends2d;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;
using static Cyvibex.Tests.AppHarness;

namespace Cyvibex.Tests
{
    // The mini-game task (Friends2d): what the game reports as it is played reaches the task's result.
    public class MiniGameTests : IDisposable
    {
        readonly ITestOutputHelper o;
        public MiniGameTests(ITestOutputHelper o) { this.o = o; Application.logMessageReceived += Log; }
        public void Dispose() { Application.logMessageReceived -= Log; }
        void Log(string c, string s, LogType t) { o.WriteLine(t + ": " + c + (t == LogType.Exception ? s : "")); }

        static GameObject Child(GameObject parent, string name, params Type[] components)
        {
            var go = new GameObject(name, components);
            go.transform.SetParent(parent.transform, false);
            return go;
        }

        /// <summary>
        /// The level prefab, as small as the game needs: its camera with the game menu, a ground, the player at
        /// x 0, a friend at x 2 and the one angel (the finish) at x 4.
        /// </summary>
        static void BuildLevel(string name)
        {
            var level = Resources.Load<GameObject>(name);
            level.AddComponent<GameAudio>();
            var cam = Child(level, "Camera", typeof(Camera), typeof(FollowCamera));
            cam.GetComponent<Camera>().orthographic = true;
            var menu = Child(cam, "GameMenu");
            Child(menu, "BackGrd", typeof(BoxCollider));
            Child(menu, "SkyStar", typeof(SpriteRenderer));
            Child(menu, "Inventory", typeof(tk2dSlicedSprite), typeof(BoxCollider), typeof(MeshRenderer));
            Child(Child(menu, "ScorePanel"), "Score", typeof(ScoreHandler), typeof(TextMesh));
            Child(Child(menu, "HeartPanel"), "Hearts", typeof(HealthHandler), typeof(TextMesh));
            Child(cam, "MobileJoystick", typeof(MobileJoystick));
            var ground = Child(level, "Ground", typeof(BoxCollider2D));
            ground.GetComponent<BoxCollider2D>().size = new Vector2(40, 1);
            ground.transform.localPosition = new Vector3(0, -0.5f, 0);
            Child(level, "AnimatedPlayer", typeof(CharacterSettings), typeof(tk2dSprite));
            var friends = Child(level, "Friends");
            Child(friends, "lamb", typeof(CharacterSettings), typeof(FriendsCharacterController)).transform.localPosition = new Vector3(2, 0, 0);
            Child(friends, "Animated_Angel0", typeof(CharacterSettings)).transform.localPosition = new Vector3(4, 0, 0);
        }

        // The task's start button starts the game and subscribes to it; the game here is the level prefab (a
        // downloaded bundle can't be opened here, so the test puts the level in its place). Meeting the friend
        // and reaching the last angel is reported to the task: its result keeps the game's progress, and the
        // win makes the task done with the game's score as its best.
        [Fact]
        public void TheGamesReportReachesTheTaskResult()
        {
            var ts = PlayTask<TaskScript>("{\"id\":1,\"type\":\"mini_game\",\"points\":2,\"data\":{\"files\":[" +
                "{\"type\":\"text\",\"key\":\"game_text\",\"text\":\"Bring the lamb to the angel, then come back to the lesson.\"}," +
                "{\"type\":\"binary\",\"key\":\"" + LoadGameController.PlatformOSPrefix + "\",\"binary_file_url\":\"/media/testlevel.bundle\"}]}," +
                "\"additional_data\":{\"game_name\":\"TestLevel\"}}",
                // the level in the place of the downloaded game, and the app's texts from the ones that ship with it
                prepare: () => { BuildLevel("TestLevel"); Cyvibex.L10n.Localization.Init(Cyvibex.Common.Settings.Language); });
            MCtrl.miniGameName = "TestLevel";
            Directory.CreateDirectory(Path.GetDirectoryName(LoadGameController.assetBundleLocalPath));
            File.WriteAllText(LoadGameController.assetBundleLocalPath, "not a bundle");

            ts.GetComponentsInChildren<ButtonS_UI>().Single().SetMouseUpAsButton();
            EngineLoop.Run(5);
            MainController.LoadMiniGame(false, false, "TestLevel", "", false, 0, null);
            Input.SetKey(KeyCode.RightArrow, true);
            Assert.True(EngineLoop.RunUntil(() => MCtrl.miniGameObj == null, 60 * 10)); // the win closes the game
            Input.SetKey(KeyCode.RightArrow, false);

            var result = LessonResult.GetTaskResult(ts.CurrentTask) as TaskMiniGameResult;
            Assert.Equal("lamb;", result.resultFriendsStr);
            Assert.Equal("Animated_Angel0;", result.resultAngelStr);
            Assert.Equal(1, result.resultScores);
            Assert.Equal(HealthHandler.maxPoints, result.resultHealthPoints);
            Assert.True(result.resultPlayerXpos > 2f);
            Assert.Equal(TaskResult.Status.FullyViewed, result.status);

            ts.SaveResult(); // leaving the task
            result = LessonResult.GetTaskResult(ts.CurrentTask) as TaskMiniGameResult;
            Assert.Equal(TaskResult.Status.Done, result.status);
            Assert.Equal(1, result.currentBestResult);
        }
    }
}
