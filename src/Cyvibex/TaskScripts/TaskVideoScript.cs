/*
 * Plays a video as a task step and turns playback progress into the task's completion status.
 * Start builds a full-screen, non-looping VideoScreen. When the download starts, it waits for the
 * player-started callback before calling SetTask and routes progress into SeekByProgressPct;
 * otherwise SetTask runs at once. SeekByProgressPct raises currStatus, RunTask restores it from a
 * saved result, and SaveResult writes it back.
 */
using Cyvibex.Common;
using Cyvibex.Handlers;
using Cyvibex.IO;
using Cyvibex.Models.Results;
using Cyvibex.Models.Tasks;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Utils;
using UnityEngine;

namespace Cyvibex.TaskScripts {
	public class TaskVideoScript : TaskScript {
		TaskVideo task;
		VideoScreen videoCtl;

		AnimStoryProgress animStoryProgress;

		void Start() {
			task = InitCurrentTask() as TaskVideo;
			if (task == null) {
				return;
			}

			StarScorePanel.Instance.SetFullHiddenMode(true);
			StarScorePanel.Instance.HidePanel();

			CyvibexController.Fit mode;
			if (task.toFitWidth) {
				mode = CyvibexController.Fit.Width;
			} else {
				mode = CyvibexController.Fit.Height;
			}

			videoCtl = VideoScreen.CreateVideoScreen(transform, new Vector2(CyvibexController.ScreenWidth, CyvibexController.ScreenHeight), new Vector3(0, 0, -50f), mode, true, true, task.forceLandscapeOnStart);
			videoCtl.hideNaviBarOnDestroy = false;

			//video end==end task (key point in task building)
			videoCtl.IsLopping = false;

			// A null or empty videoPath gives an empty URL, which is still passed to
			// DownloadVideoAndPlay.
			var videoUrl = string.IsNullOrEmpty(task.videoPath) ? string.Empty : Storage.GetUrlFromPath(task.videoPath);
			SetBgMusic();
			if (videoCtl.DownloadVideoAndPlay(videoUrl)) {
				animStoryProgress = videoCtl.animStoryProgress;
				videoCtl.SubscribeOnPlayerStarted(() => {
					SetTask();
				});

				videoCtl.SubscribeOnProgress(SeekByProgressPct);
				return;
			}

			SetTask();
		}

		public override void RunTask(bool isNavigationEnable = true) {
			if (isTaskRun()) {
				return;
			}

			isShowDonePanelOnDone = false;

			CyvibexController._NavigationBar.SetVisible(false);
			bool needRunAnimAndDisableNavigation = false;

			CyvibexController._NavigationBar.SetTaskMode();

			// A saved result restores progress: FullyViewed or later clears the forward button's
			// timer, and Done replays the finished state except in movie mode.
			if (LessonResult.GetTaskResult(task) is TaskVideoResult tvr) {
				currStatus = tvr.status;

				if (tvr.status >= TaskResult.Status.FullyViewed) {
					frwButtonTScript.SetCircleTimer(0, false, CyvibexController.ButtonTypes.NoIcon);
				}

				if (tvr.status == TaskResult.Status.Done && !IsMovieMode) {
					needRunAnimAndDisableNavigation = true;
					RunAnimOnStart();
					NotifyOnNewAnswerGiven(true, true);
					if (isShowDonePanelOnDone) {
						ShowDonePanel();
						SetPause(true);
					}
				}
			}

			// Tasks that belong to a group keep the navigation bar hidden.
			if (CurrentTask.belongsToGroupId > -1) {
				CyvibexController._NavigationBar.SetVisible(false);
			} else if (needRunAnimAndDisableNavigation) {
				if (!IsMovieMode) {
					CyvibexController._NavigationBar.SetVisible(true);

					if (animStoryProgress != null) {
						animStoryProgress.Show(AnimStoryProgress.ShowMode.up);
					}
				}
			}

			_loaded = true;

			SaveLastTaskId();

			Resources.UnloadUnusedAssets();

			// Accelerated auto-tests jump to 95 % so the progress callback soon passes the Done
			// threshold.
			if (Settings.AutoTest && Settings.AccelerateTest) {
				if (videoCtl != null) {
					videoCtl.Seek(0.95f);
				}
			}
		}

		public override void SetPause(bool value) {
			// Unpausing is ignored while the help NaviPanel is showing or shown, so the video
			// stays paused beneath it.
			if (!value && NaviPanel.IsInstance) {
				if (NaviPanel.Instance.State == DraggingHandler.StateOfShow.Showing
					|| NaviPanel.Instance.State == DraggingHandler.StateOfShow.Shown) {
					//paused by help-panel
					return;
				}
			}

			base.SetPause(value);

			if (value) {
				videoCtl.Pause();
			} else {
				videoCtl.Play();
			}
		}

		bool isForwarding;
		/// <summary>
		/// pct is a 0 to 100 percentage: above 20 the status is raised to at least FullyViewed, and
		/// above 90 it becomes Done.
		/// </summary>
		void SeekByProgressPct(float pct) {
			// isForwarding latches after a forward, so repeated ticks at 99 % or more (for example
			// 99.2 and then 99.7) forward only once; a value below 99 re-arms it.
			if (isForwarding) {
				if (pct < 99) {
					isForwarding = false;
				}
			}

			if (pct > 20) {
				if (currStatus < TaskResult.Status.FullyViewed) {
					currStatus = TaskResult.Status.FullyViewed;
				}

				if (pct > 90) {
					currStatus = TaskResult.Status.Done;
					if (pct >= 99 && !isForwarding) {
						if (CurrentTask.AutoForwardWhenDone || IsMovieMode) {
							TryForwardNextTask();
							isForwarding = true;
						}
					}
				}
			}
		}

		public override void SaveResult() {
			// Nothing is saved in preview mode or before RunTask has set _loaded.
			if (PreviewMode || !_loaded) {
				return;
			}

			if (task == null) {
				Debug.LogWarning("no current task init, can't save result!");
				return;
			}

			// An existing result is updated in place; otherwise a new one is created for this task
			// id.
			if (!(LessonResult.GetTaskResult(task) is TaskVideoResult res)) {
				res = new TaskVideoResult(task.taskId);
			}

			res.status = currStatus;
			SaveCurrentResult(res);
		}

		public override void BeforeLeavingTask() {
			base.BeforeLeavingTask();
			// The shared video screen instance is destroyed after the base cleanup.
			VideoScreen.DestroyInstance();
		}
	}
}
