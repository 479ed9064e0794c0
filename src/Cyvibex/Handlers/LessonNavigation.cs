/*
 * Drives movement through one lesson's tasks: moving forward and back, jumping to a chosen task,
 * replaying a task or the whole lesson, and leaving for home, the next lesson or the age scene.
 * Navigation requests end in GoToTask, which starts a single GoToTaskCo coroutine. That coroutine
 * saves the result, waits for ShowTransitionAnimIe to play the reward/done panel or thumbnail
 * animation, stops the old task, redirects around preroll and postroll tasks, and then starts the
 * target task or shows the lesson info or result screen. Coroutine handles are kept in fields and
 * cleared when their coroutine ends, so a non-null handle tells callers that one is still running.
 * Init must run first, because most methods read the lesson it stores.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Coroutine = UnityEngine.Coroutine;
using DG.Tweening;
using Cyvibex.L10n;
using Cyvibex.Utils;
using Cyvibex.Common;
using Cyvibex.Scenes;
using Cyvibex.Models;
using Cyvibex.Models.Tasks;
using Cyvibex.Models.Results;
using Cyvibex.TaskScripts;
using Cyvibex.TaskScripts.Common;

namespace Cyvibex.Handlers
{
	/// <summary>
	/// Scene component that owns the navigation state for the lesson passed to Init; most of its
	/// work is done through coroutines started on this component.
	/// </summary>
	public class LessonNavigation : GenericScene
	{
        /// <summary>
        /// Index standing for the result screen; GetNextRelevantTask_1 returns it once the walk
        /// passes the last thumbnail task. Any index at or above TaskCount reaches ShowResult in
        /// GoToTaskCo, so with 12 tasks this value lands there as well.
        /// </summary>
        public static readonly int resultScreenTaskIdx = 100000;
        /// <summary>
        /// Task chosen in ShowReplayDialog for a task replay; -1 means none was chosen, and
        /// ReplayDialogClick then uses the lesson's current task index.
        /// </summary>
        private int taskIdxForReplay = -1;
        /// <summary>
        /// Lesson set by Init. Almost every member reads it without a null check, so Init must come
        /// first.
        /// </summary>
        private Lesson _lesson;
        public TaskScript currentTaskScrpt;
        /// <summary>
        /// Handle of the running reward/done panel coroutine. CheckDone and ShowTransitionAnimIe
        /// start a new panel only while it is null; StopRewardAndDonePanelCo stops the coroutine
        /// and clears the handle.
        /// </summary>
        public Coroutine ShowRewardAndDonePanelCo;
        /// <summary>
        /// Set when CheckDone has started its panel and when GoToTask turns down a call because a
        /// navigation is already running. ShowTransitionAnimIe resets it to false before it opens
        /// its own panel.
        /// </summary>
        public bool isCheckDone;
        public bool isReplay;
        /// <summary>
        /// Handle of GoToTaskCo; while it is non-null, GoToTask returns without starting a second
        /// navigation. GoToTaskCo clears it on its exit paths.
        /// </summary>
        private Coroutine goToTaskCoId;
        /// <summary>
        /// GoToTaskCo polls this each frame and continues once it is null. ShowTransitionAnimIe
        /// clears it on its last line, and StopShowTransitionsAnimCo clears it when the coroutine
        /// is stopped early, so the wait ends in both cases.
        /// </summary>
        private Coroutine ShowTransitionsAnimCo;
        public Coroutine SetPortraitCo;
        /// <summary>
        /// Coroutine from LessonScene.StartTask; GoToTask stops it before starting a new
        /// navigation, so a half-started task does not keep running.
        /// </summary>
        private Coroutine StartTaskCo;
        /// <summary>
        /// Single callback: assigning it replaces any earlier one. While it is set, GoHome calls it
        /// instead of running GoHomeIe.
        /// </summary>
        private Action OnGoHomeAndInterrupt;
        /// <summary>
        /// Index of the task that was open when GoToTaskCo stopped it. The preroll redirect reads
        /// it to tell whether the user is arriving from the preroll itself.
        /// </summary>
        public int iTaskCurrentIdxLast;
        /// <summary>
        /// Localization key of the open replay dialog, either "ReplayTask" or "ReplayLesson". It
        /// serves as the dialog title and also as the branch selector in ReplayDialogClick.
        /// </summary>
        string sDialogName;

        /// <summary>
        /// Non-null while GoHomeIe runs, so repeated GoHome calls do not start a second leave
        /// sequence.
        /// </summary>
        private Coroutine GoHomeCo = null;
        private bool setScrShotThumbMode;
        /// <summary>
        /// Handle of the hand-pointer animation coroutine; AnimHelperToFwd starts one only while it
        /// is null.
        /// </summary>
        private Coroutine AnimHelperToFwdCo;

        /// <summary>
        /// Reparents this object under the lesson scene's transform, stores the lesson, and
        /// disables all navigation bar buttons. The buttons stay disabled until other code turns
        /// them back on.
        /// </summary>
        public void Init(Lesson lesson, Transform parent)
        {
            transform.SetParent(parent);
            _lesson = lesson;
            CyvibexController._NavigationBar.DisableAllButtons();
        }

        /// <summary>
        /// The default -1, and any index outside 0..TaskCount-1, means a whole-lesson replay. For
        /// example, with 10 tasks, taskIdx 3 opens "ReplayTask" and taskIdx 10 opens
        /// "ReplayLesson".
        /// </summary>
        public void ShowReplayDialog(int taskIdx=-1)
        {
            bool isTaskReplay = taskIdx > -1 && taskIdx < _lesson.TaskCount;
            if (isTaskReplay)
            {
                sDialogName = "ReplayTask";
                taskIdxForReplay = taskIdx;
            }
            else
            {
                // In demo mode a lesson replay opens no dialog and goes straight to the age scene.
                if (CyvibexController.IsDemoMode)
                {
                    GoToAgeScene();
                    return;
                }
                sDialogName = "ReplayLesson";
            }
            // Applies only to lesson replays. A verified lesson may be replayed even when it is
            // submitted, which clears both flags later in GoReplayLesson.
            bool unLockedVerifiedLesson = !isTaskReplay && User.IsVerifiedLesson(_lesson.number);
            string question;
            // Message choice: submitted and not unlocked gives LessonSubmitted, otherwise verified
            // gives LessonVerified, otherwise ProgressWillBeLost.
            if (User.IsSubmittedLesson(_lesson.number) && !unLockedVerifiedLesson)
            {
                question = Localization.Translate("LessonSubmitted");
            }
            else if (User.IsVerifiedLesson(_lesson.number))
            {
                question = Localization.Translate("LessonVerified");
            }
            else
            {
                question = Localization.Translate("ProgressWillBeLost");
            }
            List<string> butNames = new List<string>();
            // When replay is not allowed, only Cancel is offered and it sits at index 0.
            // ReplayDialogClick therefore checks the same condition again before acting on index
            // 0.
            if (!User.IsSubmittedLesson(_lesson.number) || unLockedVerifiedLesson)
            {
                butNames.Add(Localization.Translate("Replay"));
            }
            butNames.Add(Localization.Translate("Cancel"));
            DialogM.Show("warning", Localization.Translate(sDialogName), question, butNames.ToArray(), false, false, false);
            // The handler unsubscribes itself after any click, so each dialog gets exactly one
            // response.
            DialogM.SubscribeToButtonClick(ReplayDialogClick);
        }

        /// <summary>
        /// Button ids follow the order of butNames in ShowReplayDialog: 0 is Replay when it was
        /// added, otherwise 0 is Cancel.
        /// </summary>
        private void ReplayDialogClick(int buttonId)
        {
            switch (buttonId)
            {
                case 0:  // Replay
                    // Recomputes the allowance from ShowReplayDialog. If it is false, button 0 was
                    // Cancel and nothing happens.
                    bool unLockedVerifiedLesson = sDialogName == "ReplayLesson" && User.IsVerifiedLesson(_lesson.number);
                    if (!User.IsSubmittedLesson(_lesson.number) || unLockedVerifiedLesson)
                    {
                        if (sDialogName == "ReplayLesson") {
                            GoReplayLesson();
                        }
                        else
                        {
                            // With no index chosen in the dialog, the lesson's current task is
                            // replayed.
                            taskIdxForReplay = taskIdxForReplay == -1 ? _lesson.GetCurrentTaskIndex() : taskIdxForReplay;
                            GoReplayTask(taskIdxForReplay);
                        }
                    }
                    break;
                case 1:  // Cancel
                    break;
            }
            DialogM.UnSubscribeToButtonClick();
        }

        /// <summary>
        /// With -1, the replayed task is the open script's current task; otherwise it is the task
        /// at taskIdx. If that task was done, its credit is taken back. Its result is deleted
        /// unless it is the open task, a marker is logged, and navigation to taskIdx starts without
        /// saving the result and without the thumbnail effect.
        /// </summary>
        public void GoReplayTask(int taskIdx)
        {
            TaskScript ts = _lesson.CurrentTaskScript;
            Task task = null;
            if (taskIdx == -1)
            {
                task = ts != null ? ts.CurrentTask : null;
            }
            else
            {
                task = _lesson.GetTaskByIndex(taskIdx);
            }
            if (task != null)
            {
                TaskResult tResult = LessonResult.GetTaskResult(task);
                if (tResult != null)
                {
                    // Credit is reversed only for done tasks, so replaying an unfinished task
                    // changes neither the score nor the streak.
                    if (tResult.IsDone())
                    {
                        if (task.points > 0)
                        {
                            // Subtracts the task's points from the current language total, with no
                            // floor at zero here, unlike GoReplayLesson. The panel then shows the
                            // combined TotalScores.
                            Scores.currLangScores.CurrentLangTotalScore -= task.points;
                            StarScorePanel.Instance.SetScoreText(Scores.TotalScores);

                            StarScorePanel.Instance.AddAdditionalScore(0);
                        }
                        if (task.IsNeedToResolve)
                        {
                            // The streak counter goes down by one but never below zero; it is only
                            // touched for tasks that need resolving.
                            if (_lesson.tasksInRow > 0)
                            {
                                _lesson.tasksInRow--;
                            }
                        }

                        _lesson.TaskReplaysAddCount(task.taskId);
                    }
                }
                // The stored result is deleted only when the replayed task differs from the one
                // currently open.
                if (ts != null && ts.CurrentTask != null && ts.CurrentTask.taskId != task.taskId)
                {
                    LessonResult.DeleteTaskResult(task);
                }
                task.historyStr += "ReplayT";

                if (User.IsUserVELVATIX)
                {
                    // The cast truncates the fractional part of the progress value, so 66.7 is
                    // sent as 66.
                    int progress = (int)LessonResult.GetProgress(task.lesson.number);
                    User.AddActivity(User.ActivityType.ReplayTask, task.lesson.number, progress,
                        task.taskId, false);
                }

                // For chat tasks, navigation waits until the chat room is fetched and this task's
                // messages are deleted; if no room comes back, no navigation happens at all.
                // GoToTask is also called here with isShowDonePanel false.
                if (task.isChat)
                {
                    DBUtils.GetChatRoom(DBUtils.ChatRoomId(task.lesson.number), (room) =>
                    {
                        if (room != null)
                        {
                            DBUtils.DeleteMessages(room, task.taskId, (dmTask) =>
                            {
                                GoToTask(taskIdx, false, false, CyvibexController.TransitionMode.None, false);
                                if (NaviPanel.IsInstance)
                                {
                                    NaviPanel.Instance.HidePanel(0.5f);
                                }
                            });
                        }
                    });
                    // The lesson's submitted and verified flags are reset right away, without
                    // waiting for the message deletion callbacks above.
                    DBUtils.UpdateStudentLessonFlags(task.lesson.number, null, false, false);
                    task.lesson.isSubmitted = false;
                    task.lesson.isVerified = false;
                }
                else
                {
                    // Non-chat tasks navigate at once, with the done panel allowed by default.
                    GoToTask(taskIdx, false, false, CyvibexController.TransitionMode.None);
                    if (NaviPanel.IsInstance)
                    {
                        NaviPanel.Instance.HidePanel(0.5f);
                    }
                }
            }
        }

        /// <summary>
        /// Also stops the transition coroutine. Clearing ShowTransitionsAnimCo lets a GoToTaskCo
        /// that is waiting on it move on.
        /// </summary>
        public void StopRewardAndDonePanelCo()
        {
            if (ShowRewardAndDonePanelCo != null)
            {
                StopCoroutine(ShowRewardAndDonePanelCo);
                ShowRewardAndDonePanelCo = null;
            }
            StopShowTransitionsAnimCo();
        }
        public void StopShowTransitionsAnimCo()
        {
            if (ShowTransitionsAnimCo != null)
            {
                StopCoroutine(ShowTransitionsAnimCo);
                ShowTransitionsAnimCo = null;
            }
        }

        /// <summary>
        /// Decides what follows an answer check for taskScript. Non-map tasks first try to page to
        /// their next slide. A result that is not Done counts a mistake and shows the panel in
        /// DoneButtonClick mode; a Done result extends the streak, animates the correct answer and
        /// shows the reward panel. No panel starts while one is already running.
        /// </summary>
        public void CheckDone(bool isResultLoading, TaskScript taskScript)
        {
            if (taskScript == null)
            {
                return;
            }
            // if is not a map check if there are more slides
            if (taskScript.CurrentTask == null || taskScript.CurrentTask.viewStr != "map")
            {
                // When another slide exists, the check ends here: the counters and panels are left
                // for the last slide.
                if (taskScript.NextSlide())
                {
                    return;
                }
            }
            // The transition screen object is activated before a panel coroutine is started on its
            // ShowRewardAndDonePanel.
            TransitionScreen.Instance.gameObject.SetActive(true);
            Task task = taskScript.CurrentTask;

            if (taskScript.CurrStatus != TaskResult.Status.Done)  // result is not Correct (Done)
            {
                // Mistake counters and the streak reset apply only to tasks that need resolving,
                // and only when a lesson is set.
                if (_lesson != null && task != null && task.IsNeedToResolve)
                {
                    _lesson.mistakesCurrent++;
                    _lesson.mistakesTotal++;
                    _lesson.tasksInRow = 0;
                }
                if (_lesson != null && _lesson.quizMode)
                {
                    // Quiz penalty on the shared static Lesson.timer: 5 is subtracted, clamped at
                    // 0. For example, 12 becomes 7 and 3 becomes 0.
                    Lesson.timer = Lesson.timer > 5 ? Lesson.timer - 5 : 0;
                    CyvibexController.soundControl.PlayNewAudioOnce(CyvibexController.soundControl.failureClip);
                }

                if (ShowRewardAndDonePanelCo == null)
                {
                    ShowRewardAndDonePanelCo = StartCoroutine(TransitionScreen.Instance.ShowRewardAndDonePanel(
                        CyvibexController.ShowDoneMode.DoneButtonClick, taskScript, -100));
                }
            }
            else    // CORRECT    -  DONE
            {
                if (_lesson != null && task != null && task.IsNeedToResolve)
                {
                    _lesson.tasksInRow++;
                }
                if (taskScript.answerItemsAreaScrt != null)
                {
                    // The answer area is optional on a task script, so the animation runs only
                    // when one is attached.
                    taskScript.answerItemsAreaScrt.AnimToCorrectAnswer();
                }
                // Any open hints panel is destroyed before the reward panel appears.
                HintsPanel.DestroyInstance();
                float repeatLoopDelay = 0f;
                if (ShowRewardAndDonePanelCo == null)
                {
                    // While results are loading, the reward step is skipped: the done panel opens as
                    // from the up button.
                    ShowRewardAndDonePanelCo = StartCoroutine(TransitionScreen.Instance.ShowRewardAndDonePanel(
                        isResultLoading ? CyvibexController.ShowDoneMode.UpButtonClick : CyvibexController.ShowDoneMode.Default,
                        taskScript, -100, repeatLoopDelay));
                }
            }
            // Set in both branches, even when a panel was already running and no new one started.
            isCheckDone = true;
        }

        /// <summary>
        /// Pausing restarts the panel in UpButtonClick mode after stopping any running panel and
        /// transition coroutine. Unpausing hands over to the navi panel to go to its selected task.
        /// </summary>
        public void OnClickPauseButton(bool isPause, TaskScript taskScript)
        {
            if (isPause)
            {
                if (taskScript != null)
                {
                    TransitionScreen.Instance.gameObject.SetActive(true);
                    StopRewardAndDonePanelCo();
                    ShowRewardAndDonePanelCo = StartCoroutine(TransitionScreen.Instance.ShowRewardAndDonePanel(
                        CyvibexController.ShowDoneMode.UpButtonClick, taskScript, -100));
                }
            }
            else
            {
                if (NaviPanel.IsInstance)
                {
                    NaviPanel.Instance.GoToSelectedTask();
                }
            }
        }

        /// <summary>
        /// Passes two positions to the hint: one below the screen bottom and one just above the
        /// navigation bar. With ScreenHeight 1000, padding 20 and a bar height of 100, they are
        /// (0,-520) and (0,-380).
        /// </summary>
        public void ShowTextHint()
        {
            TaskScript taskScript = _lesson.CurrentTaskScript;
            HandHelper.AnimHelperStop(false);
            taskScript.ShowHint(new Vector2(0, -CyvibexController.ScreenHeight / 2 - CyvibexController.padding),
                                   new Vector2(0, -CyvibexController.ScreenHeight / 2 + CyvibexController.GetNaviBarHeight() + CyvibexController.padding));
        }

        /// <summary>
        /// Acts only when the current task has a hints list, and works as a toggle. If the hints
        /// panel is shown or showing, it is hidden. Otherwise a solved task gets a pointer to the
        /// forward button instead of hints; an unsolved task opens the web help screen when the
        /// first hint is WebHelp, or builds and shows the hints panel.
        /// </summary>
        public void ShowHintsPanel()
        {
            TaskScript taskScript = _lesson.CurrentTaskScript;
            if (taskScript.CurrentTask != null && taskScript.CurrentTask.hintsProp != null)
            {
                if (taskScript.isCorrectAllAnswers || taskScript.CurrStatus == TaskResult.Status.Done)
                {
                    // For a solved task the pause/navi panel is closed at once; for an unsolved
                    // one, the request is logged in the task history instead.
                    if (NaviPanel.IsInstance && NaviPanel.Instance.IsPanelShown)
                    {
                        NaviPanel.Instance.HidePanel(0);
                    }
                }
                else
                {
                    taskScript.CurrentTask.historyStr += "hints;";
                }
                // An open done panel is hidden at once so the two panels do not overlap.
                if (DonePanel.IsInstance && DonePanel.Instance.IsPanelShown)
                {
                    DonePanel.Instance.HidePanel(0);
                }

                if (HintsPanel.IsInstance &&
                    (HintsPanel.Instance.IsPanelShown || HintsPanel.Instance.State == DraggingHandler.StateOfShow.Showing))
                {
                    HintsPanel.Instance.HidePanel(0.5f);
                }
                else
                {
                    if(taskScript.isCorrectAllAnswers || taskScript.CurrStatus == TaskResult.Status.Done)
                    {
                        CyvibexController._LessonNavigation.AnimHelperToFwd();
                    }
                    else
                    {
                        // Only the first hint is checked for WebHelp; when it matches, the other
                        // hints are not shown.
                        if (taskScript.CurrentTask.hintsProp.Count > 0 &&
                        taskScript.CurrentTask.hintsProp[0].name == HintsPanel.HintButtonName.WebHelp)
                            WebHelpScreen.CreateInstance(taskScript.CurrentTask.hintsProp[0].text);
                        else
                        {
                            HintsPanel.Instance.CreatePanelObj(transform, taskScript.CurrentTask.hintsProp.ToArray(), taskScript);
                            HintsPanel.Instance.ShowPanel(0.5f);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only animated story and jigsaw tasks have a settings dialog; other tasks do nothing. The
        /// casts rely on those flags matching the script's concrete type, and a mismatch throws
        /// InvalidCastException.
        /// </summary>
        public void ShowTaskSettings()
        {
            TaskScript taskScript = _lesson.CurrentTaskScript;
            if (taskScript.CurrentTask != null && taskScript.CurrentTask.isAnimatedStory)
            {
                ((TaskAnimatedStoryScript)taskScript).SettingsDialog();
            }
            else if (taskScript.CurrentTask != null && taskScript.CurrentTask.viewStr == "jigsaw")
            {
                ((TaskUnjumbleJigsawScript)taskScript).SettingsDialog();
            }
        }

        /// <summary>
        /// Order of precedence: an open navi panel moves its thumbnails back; an active loading
        /// process blocks the step; inside a task the previous slide comes first, then the previous
        /// relevant task, or -1 (lesson info) from the first task; the result screen returns to the
        /// last relevant task; any other screen does nothing.
        /// </summary>
        public void GoBack()
        {
            if (NaviPanel.IsInstance && NaviPanel.Instance.IsPanelShown)
            {
                CyvibexController._LessonScene.thumbnailsWidget.GoToPrevItem();
                return;
            }
            if (CyvibexController._NavigationBar.IsDoneMode)
            {
                // Done mode is left before the loading check, so this happens even when the step
                // is then blocked.
                CyvibexController._NavigationBar.SetTaskMode();
            }
            int gotoTaskIdx = -1;
            if (CyvibexController.mainScript.IsLoadingProcessActive())
            {
                return;
            }
            TaskScript taskScript = _lesson.CurrentTaskScript;
            if (CyvibexController._LessonScene.ShowingTask())
            {
                if(taskScript.PrevSlide())
                {
                    return;
                }
                if (_lesson.IsCurrentTaskFirst())
                {
                    // -1 makes GoToTaskCo show the lesson info screen.
                    gotoTaskIdx = -1;
                }
                else
                {
                    gotoTaskIdx = _lesson.GetCurrentTaskIndex() - 1;
                    // Skips backward over irrelevant tasks. For example, from index 4, with tasks
                    // 3 and 2 optional and task 1 visible, this gives 1; with nothing relevant
                    // before it gives -1.
                    gotoTaskIdx = GetPrevRelevantTask(gotoTaskIdx);
                }
            }
            else if (CyvibexController._LessonScene.LessonScreen != null &&
                CyvibexController._LessonScene.LessonScreen.screenType == TaskScript.ScreenType.ResultInfo)
            {
                gotoTaskIdx = _lesson.TaskCount - 1;
                gotoTaskIdx = GetPrevRelevantTask(gotoTaskIdx);
            }
            else
            {
                return;
            }
            // Going back saves the result, uses the thumbnail effect and forces the overlay
            // transition.
            GoToTask(gotoTaskIdx, true, true, CyvibexController.TransitionMode.ForceOverlay);
            if (taskScript != null && taskScript.CurrentTask != null)
            {
                // The marker goes on the task that was open when GoBack began, because taskScript
                // was read before navigation started.
                taskScript.CurrentTask.historyStr += "GoBack";
            }
        }
        public void GoToResults()
        {
            // The running task is stopped before the result screen is shown.
            _lesson.StopCurrentTask();
            CyvibexController._LessonScene.ShowResult(CyvibexController.TransitionMode.Norm);
        }

        /// <summary>
        /// Walks forward from taskIdx while the task is optional, invisible, a non-leading member
        /// of a group, or (in movie mode) neither an animated story nor a slideshow. For example,
        /// with 5 tasks, starting at 3 with task 3 optional and task 4 invisible, the walk ends at
        /// 5 and GoToTaskCo then shows results. If no task exists at an index, the walk stops there
        /// and returns that index.
        /// </summary>
        public int GetNextRelevantTask(int taskIdx, bool isMovie = false)
        {
            int nextTaskIdx = taskIdx;
            bool isSkip = false;
            do
            {
                Task tmpTask = _lesson.GetTaskByIndex(nextTaskIdx);
                if (tmpTask == null)
                {
                    break;
                }
                isSkip = isMovie && !tmpTask.isAnimatedStory && tmpTask.type != "slideshow";
                // The first term stops skipping once the index reaches TaskCount, so the result is
                // at most TaskCount when the walk starts inside the list.
                isSkip = nextTaskIdx < _lesson.TaskCount && (tmpTask.isOptional || !tmpTask.isVisible ||
                    (tmpTask.isVisible && isSkip) || (tmpTask.belongsToGroupId > -1 && tmpTask.belongsToGroupId != tmpTask.taskId));

                if (isSkip)
                {
                    nextTaskIdx++;
                }
            } while (isSkip && nextTaskIdx < _lesson.TaskCount);
            return nextTaskIdx;
        }

        /// <summary>
        /// Resets the lesson's streak, current mistakes and timer. It counts a replay only when
        /// some progress exists, and it handles task replay counts, chat and submit flags, score
        /// and the stored result. It then shows the lesson info screen.
        /// </summary>
        public void GoReplayLesson()
        {
            if (_lesson != null)
            {
                _lesson.mistakesCurrent = 0;
                _lesson.tasksInRow = 0;
                Lesson.timer = -1;
                if (_lesson.LessonProgress() > 0)
                {
                    _lesson.replays++;
                }
                // Task replay counts are cleared in quiz mode, or when
                // holdTaskReplaysOnReplayLesson is off. With it on, each done resolvable task in
                // the star list gets one more replay count instead.
                if (_lesson.quizMode)
                {
                    _lesson.taskReplays.Clear();
                }
                else
                {
                    if (CyvibexController.holdTaskReplaysOnReplayLesson)
                    {
                        foreach (int taskIdx in Task.GetTaskHasStarIdxs(_lesson.showCantReadHiddenTasks))
                        {
                            Task task = _lesson.GetTaskByIndex(taskIdx);
                            if (task?.IsNeedToResolve == true)
                            {
                                TaskResult tResult = LessonResult.GetTaskResult(task);
                                if (tResult != null)
                                {
                                    if (tResult.IsDone())
                                    {
                                        _lesson.TaskReplaysAddCount(task.taskId);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        _lesson.taskReplays.Clear();
                    }
                }

                if (User.IsUserVELVATIX)
                {
                    // For lessons that allow submitting, chat messages are deleted asynchronously,
                    // and only when the room exists and the lesson has chat. The lesson's flags
                    // are reset immediately and locally.
                    if (_lesson.AllowSubmit)
                    {
                        DBUtils.GetChatRoom(DBUtils.ChatRoomId(_lesson.number), (room) =>
                        {
                            if (room != null)
                            {
                                if (_lesson.HasChat == true)
                                {
                                    DBUtils.DeleteAllMessages(room);
                                }
                            }
                        });
                        DBUtils.UpdateStudentLessonFlags(_lesson.number, null, false, false);
                        _lesson.isSubmitted = false;
                        _lesson.isVerified = false;
                    }
                    User.AddActivity(User.ActivityType.ReplayLesson, _lesson.number);
                }
            }

            LessonResult lResult = LessonResult.currentLessonResult;
            if (lResult != null)
            {
                if (lResult.score > 0)
                {
                    // The lesson's score is taken off the total with a floor at zero. For example,
                    // a total of 80 and a lesson score of 50 give 30, while a total of 30 gives 0.
                    if (Scores.currLangScores.CurrentLangTotalScore - lResult.score >= 0)
                    {
                        Scores.currLangScores.CurrentLangTotalScore -= lResult.score;
                    }
                    else
                    {
                        Scores.currLangScores.CurrentLangTotalScore = 0;
                    }
                    StarScorePanel.Instance.SetScoreText(Scores.TotalScores);
                    StarScorePanel.Instance.AddAdditionalScore(0);
                }
                lResult.timer = -1;   // спец для секундомера реплей лессона
                // isReplay is set only when a stored lesson result existed and is now removed.
                isReplay = true;
                LessonResult.RemoveLessonResult(true);
            }

            TaskScript ts = CyvibexController._LessonScene.GetCurrentTaskScript();
            if (ts != null && ts.CurrentTask != null)
            {
                ts.CurrentTask.historyStr += "ReplayL";
            }
            CyvibexController._LessonScene.ShowLessonInfo(CyvibexController.TransitionMode.Norm);


            // Unity's implicit bool conversion is false for a missing or destroyed widget, so the
            // refresh is skipped then.
            if (CyvibexController._LessonScene.thumbnailsWidget)
            {
                CyvibexController._LessonScene.thumbnailsWidget.RefreshAllStatus();
            }
        }

        /// <summary>
        /// Same test as the inline checks at the start of GoBack and GoForward.
        /// </summary>
        private bool IsPauseMenuShown()
        {
            return NaviPanel.IsInstance && NaviPanel.Instance.IsPanelShown;
        }

        /// <summary>
        /// Order: a bonus task goes home when configured; leaving an unsolved resolvable task
        /// breaks the streak; an open navi panel moves its thumbnails on; loading blocks the step;
        /// then the target depends on the screen. The streak reset happens even when a later step
        /// returns early.
        /// </summary>
        public void GoForward(bool isForce = false)
        {
            // GetCurrentTaskScript must return a script here, because CurrentTask is read from it
            // directly.
            Task lessonTask = CyvibexController._LessonScene.GetCurrentTaskScript().CurrentTask;            
            if (lessonTask != null && lessonTask.isBouns && AppConfig.goHomeAfterBonusTask)
            {
                GoHome();
                return;
            }
            if (_lesson != null && lessonTask != null)
            {
                TaskResult tResult = LessonResult.GetTaskResult(lessonTask);
                if (lessonTask.IsNeedToResolve)
                {
                    if (!(tResult != null && tResult.IsDone()))
                    {
                        _lesson.tasksInRow = 0;
                    }
                }
            }

            if (NaviPanel.IsInstance && NaviPanel.Instance.IsPanelShown)
            {
                CyvibexController._LessonScene.thumbnailsWidget.GoToNextItem();
                return;
            }

            bool isOpenPanelOnBack = false;
            if (CyvibexController.mainScript.IsLoadingProcessActive())
            {
                return;
            }
            // The next relevant index is computed before the screen is checked; in movie mode only
            // animated stories and slideshows count.
            int goToTask = _lesson.GetCurrentTaskIndex() + 1;
            goToTask = GetNextRelevantTask(goToTask, CyvibexController.IsMovieMode);

            TaskScript ts = CyvibexController._LessonScene.GetCurrentTaskScript();
            if (CyvibexController._LessonScene.ShowingTask())
            {
                if (ts == null)
                {
                    return;
                }
                // A task with another slide only pages forward and stays on the same task.
                if (ts.NextSlide())
                {
                    return;
                }

                CyvibexController.TransitionMode transMode = CyvibexController.TransitionMode.Norm;
                if (isForce)
                {
                    transMode = CyvibexController.TransitionMode.ForceOverlay;
                }

                if (goToTask != resultScreenTaskIdx)
                {
                    Task task = ts.CurrentTask;
                    if (task != null)
                    {
                        // With forceFinalizingTask, leaving an unfinished task always uses the
                        // forced overlay.
                        if (AppConfig.forceFinalizingTask && ts.CurrStatus != TaskResult.Status.Done)
                        {
                            transMode = CyvibexController.TransitionMode.ForceOverlay;
                        }
                        // An answer that names a goto task redirects there while the task is not
                        // Done; this takes priority over group routing.
                        if (ts.answerGotoTaskId > -1 && ts.CurrStatus != TaskResult.Status.Done)
                        {
                            goToTask = _lesson.GetTaskIdxByTaskId(ts.answerGotoTaskId);
                            transMode = CyvibexController.TransitionMode.ForceOverlay;
                        }
                        else
                        {
                            // A non-leading group member jumps to its gotoTaskId when it has one,
                            // with no transition. Without one, its group result is saved and the
                            // GroupScore transition is shown.
                            if (task.belongsToGroupId > -1 && task.belongsToGroupId != task.taskId)
                            {
                                if (task.gotoTaskId > -1)
                                {
                                    goToTask = _lesson.GetTaskIdxByTaskId(task.gotoTaskId);
                                }
                                if (task.belongsToGroupId > -1)
                                {
                                    if (task.gotoTaskId == -1)
                                    {
                                        transMode = CyvibexController.TransitionMode.GroupScore;
                                        if (task.belongsToGroupId > -1)
                                        {
                                            CyvibexController._LessonScene.SaveTaskGroupResult(task, ts);
                                        }
                                    }
                                    else
                                    {
                                        transMode = CyvibexController.TransitionMode.None;
                                    }
                                }
                            }
                        }
                    }
                }
                // isOpenPanelOnBack is always false here, so forward moves from a task never use
                // the thumbnail effect.
                GoToTask(goToTask, true, isOpenPanelOnBack, transMode);
            }
            else if (CyvibexController._LessonScene.ShowingLessonInfo())
            {
                // From lesson info, forward starts the first relevant task at or after the current
                // index + 1, using the thumbnail effect.
                GoToTask(goToTask, true, true, CyvibexController.TransitionMode.Norm);
            }
            else
            {
                GoHome();
            }
            if (ts != null && ts.CurrentTask != null)
            {
                ts.CurrentTask.historyStr = (ts.CurrentTask.historyStr == null ? "" : ts.CurrentTask.historyStr);
            }
        }

        /// <summary>
        /// Guards first: a non-system lesson with no star tasks does nothing; a running navigation
        /// marks isCheckDone and ignores the call; saving toward the task already shown only
        /// reselects it in the navi panel and resets the bar mode. Otherwise it clears the extra
        /// score, stops any pending task start, disables the buttons and the forward timer, and
        /// starts GoToTaskCo.
        /// </summary>
        public void GoToTask(int inxTask, bool isSaveResult = true, bool isThmbnailEffect = true,
            CyvibexController.TransitionMode transMode = CyvibexController.TransitionMode.Norm, bool isShowDonePanel = true)
        {
            if (Task.GetTaskHasStarIdxs(_lesson.showCantReadHiddenTasks).Length == 0 && _lesson.isSystem == false)
            {
                return;
            }
            if (goToTaskCoId != null)
            {
                isCheckDone = true;
                return;
            }
            if (isSaveResult == true && _lesson.isSystem == false)
            {
                int tmpInx = _lesson.GetCurrentTaskIndex();
                // Re-selecting the open task while saving does not reload it.
                if (inxTask == tmpInx)
                {
                    if(CyvibexController._LessonScene != null && CyvibexController._LessonScene.ShowingTask())
                    {
                        if (NaviPanel.IsInstance)
                        {
                            NaviPanel.Instance.GoToSelectedTask(tmpInx);
                        }
                        CyvibexController._NavigationBar.SetModeOnHideDonePanel();
                        return;
                    }
                }
            }
            CyvibexController._LessonScene.lastAllAdditionalScore = 0;
            if (StartTaskCo != null)
            {
                StopCoroutine(StartTaskCo);
            }
            CyvibexController._LessonScene.StopTaskStarting();
            CyvibexController._NavigationBar.DisableAllButtons();
            CyvibexController._NavigationBar.DisableFwdButtonTimer();
            goToTaskCoId = StartCoroutine(GoToTaskCo(inxTask, isSaveResult, isThmbnailEffect, transMode, isShowDonePanel));
        }

        /// <summary>
        /// Plays whatever comes before the switch. With the navi panel open, the thumbnail
        /// animation runs, or there is a short pause. With a task open and saving on, the
        /// reward/done panel runs to completion, unless a panel is already running.
        /// </summary>
        private IEnumerator ShowTransitionAnimIe(int inxTask, bool isThmbnailEffect, CyvibexController.TransitionMode transMode, bool isSaveResult)
        {
            TaskScript taskScript = _lesson.CurrentTaskScript;
            Task currentTask = taskScript != null ? taskScript.CurrentTask : null;
            int taskIdxForDone = _lesson.GetCurrentTaskIndex();
            // A current task without a thumbnail makes the animation use the current index instead
            // of the target. For example, leaving task 2 with no thumbnail for task 5 uses 2.
            int taskIdxForTransition = currentTask != null && !currentTask.isHasThumbnail ? taskIdxForDone : inxTask;

            if (NaviPanel.IsInstance && NaviPanel.Instance.IsPanelShown)
            {
                CyvibexController._LessonScene.UpdateScoreAndPanels(taskScript, false, true);
                if (isThmbnailEffect)
                {
                    transMode = CyvibexController.TransitionMode.ForceOverlay;
                    NaviPanel.Instance.EnabledInput(false);
                    NaviPanel.Instance.ThumbnailToTaskAnim(taskIdxForTransition);
                    yield return new WaitForSeconds(0.3f);
                }
                else
                {
                    yield return new WaitForSeconds(0.1f);
                }
            }
            else if (taskScript != null)
            {
                if (isSaveResult && ShowRewardAndDonePanelCo == null)
                {
                    CyvibexController.ShowDoneMode showDoneMode = isThmbnailEffect ?
                        CyvibexController.ShowDoneMode.ThumbnailEffect : CyvibexController.ShowDoneMode.Default;
                    // None and ForceOverlay transitions suppress the panel's reward or thumbnail
                    // step through ShowDoneMode.None.
                    if (transMode == CyvibexController.TransitionMode.None || transMode == CyvibexController.TransitionMode.ForceOverlay)
                    {
                        showDoneMode = CyvibexController.ShowDoneMode.None;
                    }
                    TransitionScreen.Instance.gameObject.SetActive(true);
                    // The task script's pending delayed done check is stopped, and isCheckDone
                    // reset, before this panel starts.
                    taskScript.StopCheckDoneWithDelayCo();
                    isCheckDone = false;
                    ShowRewardAndDonePanelCo = StartCoroutine(TransitionScreen.Instance.ShowRewardAndDonePanel(
                        showDoneMode, taskScript, taskIdxForTransition));
                    yield return ShowRewardAndDonePanelCo;
                }
            }
            // Clearing the handle releases GoToTaskCo's wait loop.
            ShowTransitionsAnimCo = null;
        }

        /// <summary>
        /// Does nothing when auto rotation is allowed everywhere. Otherwise it restarts
        /// SetPortraitIe, dropping any earlier run, and waits for it to finish.
        /// </summary>
        public IEnumerator SetOrientPortraitIe()
        {
            if (CyvibexController.isAutoRotationAllowedForAll)
            {
                yield break;
            }
            if (SetPortraitCo != null)
            {
                StopCoroutine(SetPortraitCo);
                SetPortraitCo = null;
            }
            SetPortraitCo = StartCoroutine(SetPortraitIe());
            yield return SetPortraitCo;
        }

        /// <summary>
        /// Turns auto rotation off, leaves video mode, waits one frame, then waits for the video
        /// screen to become portrait. The i++ &lt; 1000 test caps this at 1000 frames, about 17
        /// seconds at 60 fps.
        /// </summary>
        public IEnumerator SetPortraitIe()
        {
            CyvibexController.SetScreenAutoRotation(false, false);
            CyvibexController._OrientationHandler.isVideoMode = false;
            yield return null;
            bool isEditor = false;
            int i = 0;
            while (VideoScreen.IsInstance && !VideoScreen.Instance.isPortrait() && i++ < 1000 && !isEditor){
                yield return null;
            }
            SetPortraitCo = null;
        }

        /// <summary>
        /// Steps: portrait orientation, mode adjustments, saving the result, waiting for the
        /// transition, stopping the old task, preroll/postroll redirects, range checks, then
        /// starting the target task.
        /// </summary>
        private IEnumerator GoToTaskCo(int inxTask, bool isSaveResult, bool isThmbnailEffect,
            CyvibexController.TransitionMode transMode, bool isShowDonePanel)
        {
            if (!CyvibexController.isAutoRotationAllowedForAll && VideoScreen.IsInstance && !VideoScreen.Instance.isPortrait())
            {
                yield return StartCoroutine(SetOrientPortraitIe());
            }
            TaskScript taskScript = _lesson.CurrentTaskScript;
            Task currentTask = taskScript != null ? taskScript.CurrentTask : null;
            bool isPreroll = currentTask != null ? currentTask.flow == Task.Flow.Preroll : false;
            // Leaving a preroll task, or a task marked noCongrats, uses no transition. A quiz-mode
            // task also suppresses the done panel.
            if (isPreroll || (currentTask != null && currentTask.noCongrats))
            {
                transMode = CyvibexController.TransitionMode.None;
            }
            if (currentTask != null && currentTask.Mode.HasFlag(Task.ModeFlag.Quiz))
            {
                isShowDonePanel = false;
            }
            // The flag is stored on the lesson scene before the local save.
            CyvibexController._LessonScene.isSaveResult = isSaveResult;
            if (CyvibexController._LessonScene.isSaveResult)
            {
                LessonResult.SaveTaskResultToLocal();
            }
            ShowTransitionsAnimCo = StartCoroutine(ShowTransitionAnimIe(inxTask, isThmbnailEffect, transMode, isSaveResult));
            while (ShowTransitionsAnimCo != null)
            {
                yield return null;
            }
            if (_lesson.isSystem)
            {
                CyvibexController._NavigationBar.SetVisible(false);
            }

            DoStopEffects();      
            _lesson.StopCurrentTask();
            // A full garbage collection and a finalizer wait run between stopping the old task and
            // starting the new one, which blocks the frame while they run.
            GC.Collect();
            GC.WaitForPendingFinalizers();

            // Records where navigation came from, before any redirect changes the target.
            iTaskCurrentIdxLast = _lesson.GetCurrentTaskIndex();
            if (inxTask > 0 && inxTask < _lesson.TaskCount) // not 1-st task
            {
                int prevTaskIdx = GetPrevRelevantTask(inxTask - 1);
                if (prevTaskIdx > -1)
                {
                    // When the target's relevant predecessor is a preroll, the preroll is shown
                    // instead if it has no result, if it is not yet fully viewed while the user is
                    // not leaving a preroll, or if it is fully viewed and the user is not arriving
                    // from it. For example, with preroll 2 fully viewed, going from task 5 to task
                    // 3 shows 2, while going from 2 to 3 shows 3.
                    if (_lesson.GetTaskByIndex(prevTaskIdx).flow == Task.Flow.Preroll)
                    {
                        TaskResult tResult = LessonResult.GetTaskResult(_lesson.GetTaskByIndex(prevTaskIdx));
                        if (tResult != null)
                        {
                            if ((tResult.status < TaskResult.Status.FullyViewed && isPreroll == false) ||
                                (iTaskCurrentIdxLast != prevTaskIdx && tResult.status == TaskResult.Status.FullyViewed))
                            {
                                inxTask = prevTaskIdx;
                            }
                        }
                        else
                        {
                            inxTask = prevTaskIdx;
                        }
                    }
                    else if (_lesson.GetTaskByIndex(inxTask).flow == Task.Flow.Postroll)
                    {
                        if (inxTask < _lesson.TaskCount - 1)
                        {
                            TaskResult tResult = LessonResult.GetTaskResult(_lesson.GetTaskByIndex(inxTask));
                            if (tResult != null && tResult.status == TaskResult.Status.FullyViewed
                                    && inxTask < _lesson.GetCurrentTaskIndex())
                            {
                                inxTask--;
                            }
                        }
                        else if (CyvibexController._LessonScene.ShowingResult())
                        {
                            inxTask = _lesson.TaskCount - 1;
                            inxTask = GetPrevRelevantTask(inxTask);
                            TaskResult tResult = LessonResult.GetTaskResult(_lesson.GetTaskByIndex(inxTask));
                            if (tResult != null && tResult.status == TaskResult.Status.FullyViewed)
                            {
                                inxTask--;
                                inxTask = GetPrevRelevantTask(inxTask);
                            }
                        }
                        if (_lesson.LessonProgress() >= 100)
                        {
                            transMode = CyvibexController.TransitionMode.ForceOverlay;
                        }
                    }
                }
            }
            else if (inxTask == 0 && _lesson.TaskCount > 0 && inxTask >= 0
                 && _lesson.GetTaskByIndex(inxTask).flow == Task.Flow.Preroll)  // self-watching of preroll videos
            {
                TaskResult tResult = LessonResult.GetTaskResult(_lesson.GetTaskByIndex(inxTask));
                if (tResult != null && tResult.status == TaskResult.Status.Done)
                {
                    CyvibexController._LessonScene.ShowingLessonInfo();
                }
            }

            // Out-of-range targets fall back to screens: past the end shows results, below zero
            // shows lesson info. Both clear goToTaskCoId so later navigation can start.
            if (inxTask >= _lesson.TaskCount)
            {
                CyvibexController._LessonScene.ShowResult(CyvibexController.TransitionMode.Norm);
                goToTaskCoId = null;
                yield break;
            }
            if (inxTask < 0)
            {
                CyvibexController._LessonScene.ShowLessonInfo(CyvibexController.TransitionMode.Norm);
                goToTaskCoId = null;
                yield break;
            }

            if (CyvibexController._LessonScene == null)
            {
                yield break; 
            }
            // Waits for the task to start, then clears both handles, which allows the next
            // GoToTask.
            StartTaskCo = StartCoroutine(CyvibexController._LessonScene.StartTask(inxTask, transMode, isShowDonePanel));
            yield return StartTaskCo;
            StartTaskCo = null;
            goToTaskCoId = null;
        }

        /// <summary>
        /// True only when the next index is the last relevant task, is a postroll, and has no
        /// result at FullyViewed or later. For example, a trailing postroll with no result gives
        /// true.
        /// </summary>
        public bool isNextPostrollLastAndNotViewed()
        {
            int inxTask = _lesson.GetCurrentTaskIndex() + 1;
            if (!isTaskRelevantLastByIdx(inxTask))
            {
                return false;
            }

            bool isPostroll = _lesson.GetTaskByIndex(inxTask).flow == Task.Flow.Postroll;
            bool isViewed = false;
            if (isPostroll)
            {
                TaskResult tResult = LessonResult.GetTaskResult(_lesson.GetTaskByIndex(inxTask));
                isViewed = tResult != null && tResult.status >= TaskResult.Status.FullyViewed;
            }
            return isPostroll && !isViewed;
        }

        /// <summary>
        /// True when idx is in range and no later task is both required and visible. For example,
        /// with 6 tasks, idx 3, task 4 optional and task 5 invisible, the result is true. Group
        /// membership does not matter in this check.
        /// </summary>
        public bool isTaskRelevantLastByIdx(int idx)
        {
            if (idx >= _lesson.TaskCount)
            {
                return false;
            }
            bool isRelevantLast = true;
            if (idx < _lesson.TaskCount - 1)
            {
                for (int i = idx + 1; i < _lesson.TaskCount; i++)
                {
                    var task = _lesson.GetTaskByIndex(i);
                    if (task != null && !task.isOptional && task.isVisible)
                    {
                        isRelevantLast = false;
                        break;
                    }
                }
            }
            return isRelevantLast;
        }

        /// <summary>
        /// Returns the last entry of the star-task index list, or 0 when the list is empty.
        /// </summary>
        public int GetTaskIdxLastForThumnails()
        {
            var arr = GetTasksListForThumnails();
            if (arr.Length == 0)
            {
                return 0;
            }
            return arr[arr.Length - 1];
        }

        public int[] GetTasksListForThumnails()
        {
            return Task.GetTaskHasStarIdxs(_lesson.showCantReadHiddenTasks);
        }

        /// <summary>
        /// Walks forward like GetNextRelevantTask but bounded by the last thumbnail index,
        /// returning resultScreenTaskIdx once past it or when no task exists at the start. For
        /// example, with the last thumbnail at 7, starting at 6 with task 6 optional and task 7 a
        /// non-leading group member, the walk reaches 8 and returns resultScreenTaskIdx.
        /// </summary>
        public int GetNextRelevantTask_1(int taskIdx)
        {
            int taskIdxLast = GetTaskIdxLastForThumnails();
            int nextTaskIdx = taskIdx;
            if (nextTaskIdx == taskIdxLast + 1)
            {
                return resultScreenTaskIdx;
            }
            Task tmpTask = _lesson.GetTaskByIndex(nextTaskIdx);
            if (tmpTask == null)
            {
                return resultScreenTaskIdx;
            }
            while (nextTaskIdx < _lesson.TaskCount && (tmpTask.isOptional || (!tmpTask.isVisible ||
                (tmpTask.belongsToGroupId > -1 && tmpTask.belongsToGroupId != tmpTask.taskId))))
            {
                nextTaskIdx++;
                if (nextTaskIdx >= taskIdxLast + 1)
                {
                    nextTaskIdx = resultScreenTaskIdx;
                    break;
                }
                tmpTask = _lesson.GetTaskByIndex(nextTaskIdx);
            }
            return nextTaskIdx;
        }

        /// <summary>
        /// Walks backward over optional, invisible and non-leading group tasks, and also over
        /// thumbnail-less tasks when isHasThumbnail is set. It returns -1 for a negative start, a
        /// missing task, or when the walk passes index 0. For example, starting at 2 with tasks 2,
        /// 1 and 0 all optional gives -1.
        /// </summary>
        public int GetPrevRelevantTask(int taskIdx, bool isHasThumbnail = false)
        {
            int prevTaskIdx = taskIdx;
            if (taskIdx < 0)
            {
                return -1;
            }
            Task tmpTask = _lesson.GetTaskByIndex(prevTaskIdx);
            if (tmpTask == null)
            {
                return -1;
            }
            while (prevTaskIdx >= 0 && ((isHasThumbnail && !tmpTask.isHasThumbnail) || (tmpTask.isOptional || (!tmpTask.isVisible ||
                (tmpTask.belongsToGroupId > -1 && tmpTask.belongsToGroupId != tmpTask.taskId)))))
            {
                prevTaskIdx--;
                if (prevTaskIdx < 0)
                {
                    break;
                }
                tmpTask = _lesson.GetTaskByIndex(prevTaskIdx);
            }
            if (prevTaskIdx < 0)
            {
                prevTaskIdx = -1;
            }
            return prevTaskIdx;
        }

        /// <summary>
        /// Mutes or unmutes the sound effects, voice-over and background audio together.
        /// </summary>
        public void MuteAllAudio(bool value)
		{
            CyvibexController.soundControl.MuteAll(value);
            CyvibexController.voiceOverAudio.MuteAll(value);
            CyvibexController.backgroundAudio.MuteAll(value);
        }

        /// <summary>
        /// Passing null restores the default GoHomeIe path.
        /// </summary>
        public void SubscribeOnGoHomeAndInterrupt(Action callback)
        {
            OnGoHomeAndInterrupt = callback;
        }

        /// <summary>
        /// The subscribed callback takes precedence, and then GoHomeIe does not start. The
        /// background media player is collapsed to the lower-left corner either way. The second
        /// placement, computed after switching to collapsed mode, uses the player's Size and is the
        /// one that stays: with ScreenWidth 1000, padding 20 and a width of 200, x moves from -480
        /// to -380.
        /// </summary>
        public void GoHome()
        {
            if (OnGoHomeAndInterrupt != null)
            {
                OnGoHomeAndInterrupt();
            }
            else if (GoHomeCo == null)
            {
                GoHomeCo = StartCoroutine(GoHomeIe());
            }
            if (CyvibexController.backgrdMusicController.mediaPlayer != null)
            {
                Vector3 collapsedPos = new Vector3(-CyvibexController.ScreenWidth / 2 + CyvibexController.padding,
                    -CyvibexController.ScreenHeight / 2 + CyvibexController.NaviBarHeight, CyvibexController.dialogPosZ);
                CyvibexController.backgrdMusicController.mediaPlayer.SetCollapsedPos(collapsedPos);
                CyvibexController.backgrdMusicController.mediaPlayer.transform.localPosition = collapsedPos;
                CyvibexController.backgrdMusicController.mediaPlayer.SetMode(global::Handlers.MediaPlayer.ViewMode.Collapsed);
                collapsedPos = new Vector3(-CyvibexController.ScreenWidth / 2 + CyvibexController.backgrdMusicController.mediaPlayer.Size.x / 2 + CyvibexController.padding,
                    -CyvibexController.ScreenHeight / 2 + CyvibexController.NaviBarHeight, CyvibexController.dialogPosZ);
                CyvibexController.backgrdMusicController.mediaPlayer.SetCollapsedPos(collapsedPos);
                CyvibexController.backgrdMusicController.mediaPlayer.transform.localPosition = collapsedPos;
            }
        }

        /// <summary>
        /// Can first ask whether to submit the lesson and wait for the answer. It then starts
        /// loading, restores portrait, unmutes audio, destroys the lesson screen, prepares the
        /// scene for leaving, and loads home, or the age scene in demo mode.
        /// </summary>
        private IEnumerator GoHomeIe()
        {
            // The submit prompt appears only for VELVATIX users on a task screen of an unsubmitted
            // lesson when isNeedShowSubmitDialog allows it.
            if (User.IsUserVELVATIX && User.isNeedShowSubmitDialog(_lesson.AllowSubmit, false, _lesson.isVerified) && !_lesson.isSubmitted &&
                _lesson.CurrentTaskScript.screenType == TaskScript.ScreenType.task)
            {
                string[] btNames = new string[] { Localization.Translate("Submit"), Localization.Translate("NO") };
                string question = Localization.Translate("SubmitQuestion");
                DialogM.Show("info", question, "", btNames, true, true);
                DialogM.Buttons[0].ButtonColor = ColorUtils.buttonColors[CyvibexController.ButtonColors.Yellow];
                bool isClickBtn = false;
                // Button 0 (Submit) marks the lesson submitted both remotely and locally; any
                // click ends the wait loop below.
                DialogM.SubscribeToButtonClick((idx) =>
                {
                    if (idx == 0 && _lesson != null)
                    {
                        DBUtils.UpdateStudentLessonFlags(_lesson.number, null, true, false);
                        _lesson.isSubmitted = true;
                    }
                    isClickBtn = true;
                    DialogM.UnSubscribeToButtonClick();
                });
                while (!isClickBtn)
                {
                    yield return null;
                }
            }
            CyvibexController.ActivateLoadingProcess();
            if (!CyvibexController.isAutoRotationAllowedForAll && VideoScreen.IsInstance && !VideoScreen.Instance.isPortrait())
            {
                yield return StartCoroutine(SetOrientPortraitIe());
            }
            MuteAllAudio(false);
            if (CyvibexController._LessonScene != null &&
                CyvibexController._LessonScene.LessonScreen != null)
            {
                Destroy(CyvibexController._LessonScene.LessonScreen);
            }
            CyvibexController._LessonScene.BeforeLeavingLesson();
            if (CyvibexController.IsDemoMode)
            {
                GoToAgeScene();
            }
            else
            {
                CyvibexController.LoadHome(false, true);
            }
            // Reads the public currentTaskScrpt field rather than the lesson's script, and
            // replaces the history string instead of appending to it.
            Task task = currentTaskScrpt != null ? currentTaskScrpt.CurrentTask : null;
            if (task != null)
            {
                task.historyStr = "GoHome";
            }
            GoHomeCo = null;
        }

        /// <summary>
        /// Removes the stored lesson result with false, whereas GoReplayLesson passes true, and
        /// then loads the age scene.
        /// </summary>
        private void GoToAgeScene()
        {
            LessonResult.RemoveLessonResult(false);
            CyvibexController.LoadAgeScene(true);
        }

        /// <summary>
        /// Blocked while loading; it then starts its own loading process. Demo mode goes to the age
        /// scene. A next lesson that exists and is downloaded is loaded after cleanup, unless a
        /// system scene is shown first; otherwise the user goes home.
        /// </summary>
        public void GoNextLesson()
        {
            if (CyvibexController.mainScript.IsLoadingProcessActive())
            {
                return;
            }
            CyvibexController.ActivateLoadingProcess();
            if (CyvibexController.IsDemoMode)
            {
                GoToAgeScene();
                return;
            }
            Lesson nextLesson = Lesson.GetNextAvailableLesson(_lesson.index);
            if (IsGoodLessonToGoToNext(nextLesson))
            {
                CyvibexController._LessonScene.CleanupTask();
                CyvibexController._LessonScene.BeforeLeavingLesson();
                CyvibexController.LoadHomeBackground();
                nextLesson.PredownloadNextLesson();
                int num = nextLesson.number;
                // When a system scene is shown first, the next lesson's id and task 0 are stored
                // with a flag, so that lesson can start after that scene.
                if (CyvibexController.mainScript.MaybeShowSystemScene(false))
                {
                    Settings.LastLessonId = num;
                    Settings.LastTaskId = 0;
                    CyvibexController.mainScript.startingNextLessonAfterEngagement = true;
                }
                else
                {
                    CyvibexController.LoadLesson(nextLesson.number, false);
                }
                if (User.IsUserVELVATIX)
                {
                    User.ForceUploadPrefs();
                }
            }
            else
            {
                GoHome();
            }
        }

        /// <summary>
        /// Write-only: it stores into setScrShotThumbMode and has no getter.
        /// </summary>
        public bool SetScrShotThumbMode
        {
            set
            {
                setScrShotThumbMode = value;
            }
        }

        /// <summary>
        /// Returns true at the first task that has a result and whose stored result is at
        /// FullyViewed or later.
        /// </summary>
        public bool IsAnyViewedTask()
        {
            int taskCount = _lesson.TaskCount;
            for (int i = 0; i < taskCount; i++)
            {
                Task task = _lesson.GetTaskByIndex(i);
                if (task != null && task.HasResult)
                {
                    TaskResult taskResult = LessonResult.GetTaskResult(task);
                    if (taskResult != null && taskResult.status >= TaskResult.Status.FullyViewed)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private bool IsGoodLessonToGoToNext(Lesson lesson)
        {
            // During AutoTest, synthetic lessons are not taken as the next lesson.
            return lesson != null && lesson.IsDownloaded && (!Settings.AutoTest || !lesson.isSynthetic);
        }

        /// <summary>
        /// Same pointer animation, aimed at the home button instead of the forward button.
        /// </summary>
        public void AnimHelperToHome(float delay = 0)
        {
            AnimHelperToFwd(delay, true);
        }

        public void AnimHelperToFwd(float delay = 0, bool isGoHome = false)
        {
            // Unity's overloaded == makes this true for a destroyed component, so calls arriving
            // after destruction stop here.
            if (this == null)
            {
                return;
            }
            if (CyvibexController._NavigationBar != null && !CyvibexController._NavigationBar.IsVisible)
            {
                Task task = currentTaskScrpt != null ? currentTaskScrpt.CurrentTask : null;
                // When the bar is hidden, movie mode or an animated story with a goto task
                // advances at once; otherwise the bar is shown. In both cases the pointer
                // animation is still started below.
                if (CyvibexController.IsMovieMode || (task != null && task.isAnimatedStory && task.gotoTaskId > -1))
                {
                    GoForward();
                }
                else
                {
                    CyvibexController._NavigationBar.SetVisible(true);
                }
            }
            // Only one pointer animation runs at a time; later calls are ignored until the handle
            // is cleared.
            if (AnimHelperToFwdCo == null)
            {
                AnimHelperToFwdCo = StartCoroutine(AnimHelperToFwdIe(delay, isGoHome));
            }
        }

        public void AnimHelperToFwdStop()
        {
            if (AnimHelperToFwdCo != null)
            {
                StopCoroutine(AnimHelperToFwdCo);
                AnimHelperToFwdCo = null;
            }
        }

        /// <summary>
        /// After the delay it aborts if this object was destroyed or the task is paused. It then
        /// moves the hand near the button's default position; for example, a button at (400,-600)
        /// with a hand size of 120 and padding 20 gives loc1 (300,-480,0) and loc2 (240,-500,0).
        /// </summary>
        private IEnumerator AnimHelperToFwdIe(float delay, bool isGoHome)
        {
            yield return new WaitForSeconds(delay);

            if (this == null || CyvibexController._NavigationBar == null)
            {
                yield break;
            }
            if (currentTaskScrpt != null && currentTaskScrpt.IsPaused)
            {
                yield break;
            }

            HandHelper.Instance.Show(new Vector3(0, -100, CyvibexController.handPosZ), Quaternion.Euler(0, 0, -90));
            Vector3 curLoc = isGoHome ? CyvibexController._NavigationBar.HomeButtonDefPos : CyvibexController._NavigationBar.FwdButtonDefPos;
            Vector3 loc1 = new Vector3(curLoc.x - HandHelper.size.y + CyvibexController.padding, 
                curLoc.y + HandHelper.size.y, 0);
            Vector3 loc2 = loc1;
            loc2.y -= HandHelper.size.y / 6;
            loc2.x -= HandHelper.size.y / 2;
            HandHelper.Instance.AnimHelper(loc1, loc2, Vector3.zero,
                "move1(1.0);doreal(0.5);upreal(0.1);move2(0.5);call(end);",
                false, (s) =>
                {
                    if (s == "end")
                    {
                        // At the path's end the hand turns to -135 degrees over 0.5 s, or 0.1 s
                        // when AccelerateTest is on; AutoTest also stops the helper.
                        HandHelper.Instance.transform.DORotate(new Vector3(0, 0, -135), Settings.AccelerateTest ? 0.1f : 0.5f);
                        if (Settings.AutoTest)
                        {
                            HandHelper.AnimHelperStop(false);
                        }
                    }
                });
            // This rotation starts at once while the path plays. The handle is cleared right after
            // setup, not when the animation ends, so a new call can start another animation while
            // the hand is still moving.
            HandHelper.Instance.transform.DORotate(new Vector3(0, 0, -180), Settings.AccelerateTest ? 0.1f : 1f);
            AnimHelperToFwdCo = null;
        }
    }
}
