/*
 * Runs the video variant of the media task scene. On start it pauses the background audio and lays
 * out three navigation buttons. It plays a chosen video in a full-screen VideoScreen, showing a
 * buy dialog first when the entry is not yet purchased. Progress past the listened threshold sends
 * analytics once and bumps a per-title play counter. Purchased entries and their paused positions
 * are saved as an 'Id:position;' string, which LoadResult reads back.
 */
using UnityEngine;
using Cyvibex.IO;
using Cyvibex.Common;
using Cyvibex.Utils;
using Cyvibex.Models;
using Cyvibex.Models.Results;
using Cyvibex.Handlers;
using Cyvibex.Controllers;
using Handlers;

namespace Cyvibex.TaskScripts
{
    public class VideoScene : MediaBaseScene
    {
        /// <summary>
        /// Player created lazily by ShowVideo and destroyed by the navigation buttons or OnDestroy;
        /// null means the next play builds a fresh one.
        /// </summary>
        private VideoScreen videoCtl;

        private MediaIcon currentVideoIcon;

        /// <summary>
        /// Limits analytics and the play counter to one hit per pass; SeekByProgressPct clears it
        /// when progress comes back into the 10–20 range.
        /// </summary>
        private bool isAnalyticSend;

        protected override void OnStart()
        {            
            if (backgroundAudio.audioSource != null)
            {
                // WebGL goes through the wrapper's PauseAudio, while other platforms pause the
                // AudioSource directly.
                if (isWebGl) backgroundAudio.PauseAudio(0);
                else backgroundAudio.audioSource.Pause();
            }
            mediaType = "video";
        }

        protected override void InitScene()
        {
            int buttonsCount = 3;
            Vector2 buttonSize = new Vector2(padding * 5, padding * 5);
            // Buttons are spaced evenly and symmetrically: with ScreenWidth 1000 and padding 20
            // the buttons are 100 wide, the first sits at -500 + 20 + 50 = -430, and the interval
            // is 860 / 2 = 430, so the x positions are -430, 0 and 430.
            float firstButtonPosX = -ScreenWidth / 2 + padding + buttonSize.x / 2;
            float intervalBtns = Mathf.Abs(firstButtonPosX * 2) / (buttonsCount - 1);
            Vector3 btnPos = new Vector3(0, -GetNaviBarHeight() / 2 - padding / 6, -1);

            btnPos.x = firstButtonPosX;
            ButtonS_UI.CreateButtonS(naviArea.transform, btnPos, ButtonTypes.Backward, buttonSize, ButtonColors.Red).SubscribeOnButtonClick(name => GoBack());

            btnPos.x += intervalBtns;           
            closeBtn = ButtonS_UI.CreateButtonS(naviArea.transform, btnPos, ButtonTypes.Home, buttonSize, ButtonColors.Red);
            closeBtn.SubscribeOnButtonClick(OnCloseBtn);

            btnPos.x += intervalBtns;
            buttonInfoScrt = ButtonS_UI.CreateButtonS(naviArea.transform, btnPos, ButtonTypes.Info, buttonSize, ButtonColors.Red);
            buttonInfoScrt.SubscribeOnButtonClick(OnButtonInfoScrt);

            if(backgroundAudio.audioSource != null)
            {
                Settings.BackgroundAudioTime = backgroundAudio.audioSource.time;
            }

            if (backgrdMusicController.mediaPlayer != null)
            {
                backgrdMusicController.mediaPlayer.SetMode(MediaPlayer.ViewMode.Collapsed);
            }
        }

        private void OnSwitchMusicButton(bool isSwOn)
        {
        }

        private void OnDestroy()
        {
            // The video screen may still exist if playback was never closed through the navigation
            // bar, so it is removed with the scene.
            if (videoCtl != null) Destroy(videoCtl.gameObject);
        }

        protected override void OnBeforeLeavingTask() {
            if (flavorFrameSpr != null)
                flavorFrameSpr.gameObject.SetActive(true);
            // Undoes the pause from OnStart; the track resumes only if it is still paused.
            if (backgroundAudio.audioSource != null) {
                if (backgroundAudio.IsPausing()) {
                    backgroundAudio.UnPauseAudio();
                }
            }
        }

        protected override void OnIconBtnsClick(int btnIdx)
        {
            int iconIdx = btnIdx;
            var icon = mediaList[iconIdx];
            // Entries without a media path are ignored. The index is stored before the purchase
            // check so OnMediaAlreadyBeenPaid can later play the same entry.
            if (icon != null && !string.IsNullOrEmpty(mediaList[iconIdx].mediaPath))
            {
                playedMediaIdx = iconIdx;
                if (mediaList[iconIdx].isPurchased == false)
                {
                    // An unpurchased entry shows a buy dialog instead of playing; confirming it
                    // goes to OnClickOkTaskMessageBox.
                    icon.priceLabel.BuyDialog("PlayMusic", "", padding, () => OnClickOkTaskMessageBox("PlayMusic"));
                }
                else
                    ShowVideo(mediaList[iconIdx].mediaPath);
            }
        }

        protected override void OnMediaAlreadyBeenPaid()
        {
            ShowVideo(mediaList[playedMediaIdx].mediaPath);
        }
        private void ShowVideo(string videoPath)
        {
            if (videoCtl == null)
                videoCtl = VideoScreen.CreateVideoScreen(transform, new Vector2(ScreenWidth, ScreenHeight), new Vector3(0, 0, -200), Fit.Best, false, true, false);

            videoCtl.EnableSubTitles(false);
            videoCtl.IsLopping = false;

            _NavigationBar.SetVisible(true);
            _NavigationBar.SetMode(NaviMode.Video);
            // The forward button opens the info panel, and the other navigation buttons route to
            // OnClickNaviBtns.
            _NavigationBar.FwdButtonScrt.SubscribeOnButtonClick(OnButtonInfoScrt);
            _NavigationBar.SubscribeOnNaviButtons(OnClickNaviBtns, true);


            // A null or empty path gives an empty URL instead of a Storage lookup.
            string url = string.IsNullOrEmpty(videoPath) ? string.Empty : Storage.GetUrlFromPath(videoPath);            
            videoCtl.DownloadVideoAndPlay(url);
            
            // The scene's button row stays hidden while the video is shown; OnClickNaviBtns shows
            // it again.
            naviArea.SetActive(false);

            if (AppConfig.EnableHomeSceneBorder && flavorFrameSpr != null)
                flavorFrameSpr.gameObject.SetActive(false);

            videoCtl.animStoryProgress.Show(AnimStoryProgress.ShowMode.up);
            videoCtl.SubscribeOnProgress(SeekByProgressPct);
        }

        private void SeekByProgressPct(float pct)
        {
            // Progress strictly between 10 and 20 re-arms the counter, so a video watched again
            // from near the start counts again.
            if(pct>10 && pct<20)
                isAnalyticSend = false;

            if (isAnalyticSend==false && pct >= AudioControlBase.ListenedThreshold)
            {
                SendPlaybackAnalytics();

                isAnalyticSend = true;
                string url = videoCtl.videoPlayer.url;
                // The play-count key is the file name without its query, so 'a/b/clip.mp4?x=1'
                // becomes 'clip.mp4?x=1' and then 'clip.mp4'. A '?' at index 0 is not cut.
                string title = url.Substring(url.LastIndexOf("/") + 1);
                int paramStarted = title.IndexOf("?");
                if(paramStarted > 0)
                {
                    title = title.Substring(0, paramStarted);
                }
                MediaIcon.SetPlayCount(title, MediaIcon.GetPlayCount(title) + 1);
                if(currentVideoIcon != null)
                {
                    currentVideoIcon.UpdatePlaysCounter();
                }
            }
        }

        private void OnClickNaviBtns(ButtonTypes btnType)
        {
            // The info button leaves the video open and only shows the info panel.
            if (btnType == ButtonTypes.Info)
            {
                OnButtonInfoScrt(0);
                return;
            }

            naviArea.SetActive(true);
            
            if (AppConfig.EnableHomeSceneBorder && flavorFrameSpr != null)
                flavorFrameSpr.gameObject.SetActive(true);
            // Any other button ends playback: the row and frame come back, and the screen is
            // destroyed so the next ShowVideo builds a new one.
            if (videoCtl != null) Destroy(videoCtl.gameObject);

            // Only Home also leaves the scene.
            if (btnType == ButtonTypes.Home) _LessonNavigation.GoHome();
        }

  

        protected override void OnSceneUpdate()
        {
        }

        protected override void OnClickReplayButton(int iconIdx)
        {
            playedMediaIdx = iconIdx;
        }

        #region result manage

        protected override void SaveSceneResult()
        {
            // Nothing is saved in preview mode, without a task, or when no entry is purchased.
            if (PreviewMode)
            {
                return;
            }
            if (task == null)
            {
                Debug.LogWarning("no task init, can't save result!");
                return;
            }
            if (mediaList.FindIndex((m) => m.isPurchased) == -1)
            {
                return;
            }
            string answersIdxsStr = string.Empty;
            foreach (var media in mediaList)
            {
                if (media.isPurchased)
                {
                    // Each purchased entry adds 'Id:position;', with the position in N2 format, or
                    // '0' when it is not positive. For example, 'v1' paused at 12.345 and 'v2' at
                    // 0 give 'v1:12.35;v2:0;'.
                    answersIdxsStr += media.Id + ":" + (media.pausedAt > 0 ? media.pausedAt.ToString("N2") : "0") + ";";
                }
            }

            // A task still only Opened becomes FullyViewed on this save and shows the star score
            // on exit; other statuses are kept.
            if (this.currStatus == TaskResult.Status.Opened)
            {
                this.bShowStarScoreOnExit = true;
                this.currStatus = TaskResult.Status.FullyViewed;
            }

            TaskChooseAnswersResult result = new TaskChooseAnswersResult(task.taskId);
            if (!string.IsNullOrEmpty(answersIdxsStr))
            {
                if (DEBUG) Dbg.Log("*** SaveResult !!! taskId = " + result.taskId + " result.answersStr = " + this.result.answersStr + " answersIdxsStr = " + answersIdxsStr, Color.magenta);
                result.answersStr = answersIdxsStr;
            }
            else
                result.answerIds = null;

            SaveCurrentResult(result);
        }

        #endregion

        protected override void LoadResult()
        {
            foreach (var media in mediaList)
            {
                // Downloaded entries count as purchased even without a saved result, and become
                // shareable when the task allows it.
                if (media != null && media.IsDownloaded)
                {
                    media.isDownloded = true;
                    media.isPurchased = true;
                    media.Paid();
                    if (task.allowSharingAndSaving)
                    {
                        media.CanBeShared();
                    }
                }
            }
            if (result != null && !string.IsNullOrEmpty(result.answersStr))
            {
                // Saved entries unlock by Id and restore their paused position. An entry without
                // ':' leaves the position part null and is only unlocked; Ids not in the list are
                // skipped.
                var arrIdxs = result.answersStr.Split(new char[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries);
                foreach (var ind in arrIdxs)
                {
                    var parts = new string[2];
                    parts[0] = ind;
                    if (ind.IndexOf(':') > -1)
                    {
                        parts = ind.Split(':');
                    }
                    var idx = mediaList.FindIndex((a) => a.Id == parts[0]);
                    if (idx > -1)
                    {
                        mediaList[idx].isPurchased = true;
                        mediaList[idx].Paid();
                        float pausedpos;
                        if (!string.IsNullOrEmpty(parts[1]) && float.TryParse(parts[1], out pausedpos))
                        {
                            mediaList[idx].pausedAt = pausedpos;
                        }
                        if (DEBUG) Dbg.Log("!!!!!! === LoadResult Video '" + mediaList[idx].TitleText + "' is opens", Color.green);
                    }
                }
            }
            else
            {
                Dbg.Log(" LoadResult = NULL", Color.green);
            }
        }
    }

}
