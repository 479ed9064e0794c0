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
using static Cyvibex.Player.Program;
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

        // The task's start button loads the game from the served bundle (stubs/Server/data/media/games/win, here
        // where the download puts it): the level (a camera with the game menu, a ground, the player at x 0, a
        // friend at x 2 and the one angel, the finish, at x 4) and its texts. Meeting the friend and reaching the
        // last angel is reported to the task: its result keeps the game's progress, and the win makes the task
        // done with the game's score as its best.
        [Fact]
        public void TheGamesReportReachesTheTaskResult()
        {
            var ts = StartGame();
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

        // The score and heart panels ask whether to leave the game (tapped as the player taps, through the game's
        // camera): "No" hides the question and the game goes on, "Yes" leaves it for the task's screen.
        [Fact]
        public void ThePanelsExitQuestionLeavesOrResumesTheGame()
        {
            StartGame();
            Assert.True(Tap("ScorePanel", 10) && Tap("No", 10));
            Assert.True(MCtrl.miniGameObj != null && !MCtrl.bubbleText.gameObject.activeSelf);
            Assert.True(Tap("HeartPanel", 10) && Tap("Yes", 10));
            Assert.True(EngineLoop.RunUntil(() => MCtrl.miniGameObj == null, 60));
        }

        static TaskScript StartGame()
        {
            var ts = PlayTask<TaskScript>("{\"id\":1,\"type\":\"mini_game\",\"points\":2,\"data\":{\"files\":[" +
                "{\"type\":\"text\",\"key\":\"game_text\",\"text\":\"Bring the lamb to the angel, then come back to the lesson.\"}," +
                "{\"type\":\"binary\",\"key\":\"" + LoadGameController.PlatformOSPrefix + "\",\"binary_file_url\":\"/media/games/win/testlevel.bundle\"}]}," +
                "\"additional_data\":{\"game_name\":\"TestLevel\"}}",
                // the app's texts from the ones that ship with it
                prepare: () => Cyvibex.L10n.Localization.Init(Cyvibex.Common.Settings.Language));
            MCtrl.miniGameName = "TestLevel";
            Directory.CreateDirectory(Path.GetDirectoryName(LoadGameController.assetBundleLocalPath));
            File.Copy(Path.Combine(AppContext.BaseDirectory, "data/media/games/win/testlevel.bundle"), LoadGameController.assetBundleLocalPath);

            ts.GetComponentsInChildren<ButtonS_UI>().Single().SetMouseUpAsButton();
            Assert.True(EngineLoop.RunUntil(() => GameObject.Find("AnimatedPlayer") != null, 60));
            return ts;
        }
    }
}
