using System.Collections.Generic;
using System.Diagnostics;
using Cyvibex.Common;
using Cyvibex.Controllers;
using Cyvibex.L10n;
using Cyvibex.Utils;

namespace Cyvibex.Scenes
{
    /// <summary>
    /// Base of the app's scenes: the language and level the scene shows, and timings of the scene's
    /// loading and of named blocks inside it, written to the debug log.
    /// </summary>
    public class GenericScene : CyvibexController
    {
        protected string language;
        protected string level;

        readonly Stopwatch sceneWatch = new Stopwatch();
        string loadingScene;
        readonly Stack<KeyValuePair<string, Stopwatch>> blocks = new Stack<KeyValuePair<string, Stopwatch>>();

        /// <summary>Takes the language and level from the settings.</summary>
        protected void CheckSettings()
        {
            language = Settings.Language;
            level = Settings.Level.ToString();
        }

        protected void ProfileStartLoadingScene(string sceneName)
        {
            loadingScene = sceneName;
            blocks.Clear();
            sceneWatch.Restart();
        }

        protected void ProfileFinishLoadingScene()
        {
            while (blocks.Count > 0) ProfileEndBlock();
            sceneWatch.Stop();
            Dbg.LogDebug("Profiling: " + loadingScene + " loaded in " + sceneWatch.ElapsedMilliseconds + " ms");
        }

        protected void ProfileStartBlock(string blockName)
        {
            blocks.Push(new KeyValuePair<string, Stopwatch>(blockName, Stopwatch.StartNew()));
        }

        protected void ProfileEndBlock()
        {
            if (blocks.Count == 0) return;
            var block = blocks.Pop();
            Dbg.LogDebug("Profiling: " + loadingScene + "/" + block.Key + " " + block.Value.ElapsedMilliseconds + " ms");
        }

        protected void ProfileEndAndStartBlock(string blockName)
        {
            ProfileEndBlock();
            ProfileStartBlock(blockName);
        }

        /// <summary>
        /// While the icon's lesson is downloading, asks whether to cancel the download (and cancels
        /// it on yes). True when the question is shown.
        /// </summary>
        public static bool CancelDownloadDialogue_Show(LessonIconController icon)
        {
            var lesson = icon != null ? icon.Lesson : null;
            if (lesson == null || !DownloadLessonAssetsController.IsDownloading(lesson)) return false;
            DialogM.Show("info", Localization.Translate("Download"), Localization.Translate("CancelDownload") + "?",
                new string[] { Localization.Translate("NO"), Localization.Translate("YES") });
            DialogM.SubscribeToButtonClick((int idx) =>
            {
                DialogM.UnSubscribeToButtonClick();
                DialogM.DestroyObj();
                if (idx == 1) DownloadLessonAssetsController.CancelDownload(lesson);
            });
            return true;
        }
    }
}
