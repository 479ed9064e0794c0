/*
 * A dimmed overlay singleton that moves onto the screen after a task and runs what follows it:
 * saving the result, then choosing and animating the reward panel, the done panel and the
 * navigation panel with its lesson stars, and hiding again. Instance creates the overlay
 * off-screen to the left. Show moves it to the origin and fades it in, and Hide fades it out and
 * parks it at hiddenPosX. ShowRewardAndDonePanel is a coroutine that chooses the panels from
 * ShowDoneMode and the task state, and it clears _LessonNavigation.ShowRewardAndDonePanelCo when
 * it finishes. Navigation panel state events drive StarScorePanel and the overlay. LessIfTest
 * shortens every wait during accelerated automatic tests.
 */
using System.Collections;
using DG.Tweening;
using Cyvibex.Common;
using Cyvibex.Models.Results;
using Cyvibex.Net;
using Cyvibex.IO;
using Cyvibex.Utils;
using Cyvibex.L10n;
using Cyvibex.TaskScripts;
using Cyvibex.TaskScripts.Common;
using UnityEngine;

namespace Cyvibex.Handlers
{
    /*  Executor of the animation from stamp to thumbnail chat item of different tasks */
    public class TransitionScreen : CyvibexController
    {
        /// <summary>
        /// Alpha of the overlay colour when it is created; Show fades to its own literal 0.4.
        /// </summary>
        private static float fadeValue = 0.4f;
        private static TransitionScreen instance = null;
        /// <summary>
        /// Off-screen x used by Hide, one screen width plus two paddings to the left of the origin.
        /// </summary>
        private float hiddenPosX = -(TransitionScreen.ScreenWidth + TransitionScreen.padding * 2);
        public LessonScoreStars lessonScoreStars;
        private ItemAnim rewardSpriteScript;
        private TaskScript taskScript;
        /// <summary>
        /// Set through SetPause and read by the done panel wait loop.
        /// </summary>
        private bool _pause;

        public static TransitionScreen Instance
        {
            get
            {
                // The panel is one screen width plus padding wide and placed left of the view;
                // with width 100 and padding 10, x is -50 - 55 - 10 = -115.
                if (instance == null)
                {
                    Vector2 dimens = new Vector2(TransitionScreen.ScreenWidth + TransitionScreen.padding, TransitionScreen.ScreenHeightUnSafe);
                    Transform panel = TaskUtils.CreateOverlay(TransitionScreen.objectsTrf, dimens, new Color(0, 0, 0, fadeValue), "TransitionScreenObj", true, true).transform;

                    float posx = -TransitionScreen.ScreenWidth / 2 - dimens.x / 2 - TransitionScreen.padding;
                    panel.localPosition = new Vector3( posx, -TransitionScreen.objectsPosYoffset, TransitionScreen.transScreenPosZ);
                    instance = panel.gameObject.AddComponent<TransitionScreen>();
                }
                return instance;
            }
        }
        Renderer sprRenderer;
        /// <summary>
        /// The renderer is cached for the fades in Show and Hide.
        /// </summary>
        void Awake()
        {
            sprRenderer = transform.GetComponent<Renderer>();
        }

        /// <summary>
        /// Returns the overlay object or null without creating the singleton.
        /// </summary>
        public static GameObject isGameObject
        {
            get
            {
                if (instance == null)
                    return null;
                return instance.gameObject;
            }
        }

        void OnDestroy() { }

        public static void DestroyInstance()
        {
	        // A pending fade is killed so its OnComplete does not touch the overlay after it is
	        // destroyed.
	        if (instance != null && instance.doFadeTw != null)
	        {
		        instance.doFadeTw.Kill();
	        }

	        // The panel coroutine is stopped before the panels it uses are destroyed.
	        if (_LessonNavigation != null)
	        {
		        _LessonNavigation.StopRewardAndDonePanelCo();
	        }

	        if (DonePanel.IsInstance)
            {
                DonePanel.DestroyInstance();
            }

            if (NaviPanel.IsInstance)
            {
                NaviPanel.DestroyInstance();
            }

            if (RewardPanel.IsInstance)
            {
                RewardPanel.DestroyInstance();
            }

            if (instance != null && instance.gameObject != null)
            {
                TaskUtils.DestroyTrf(instance.transform, false);
            }

            // Clearing the field makes the next Instance access build a new overlay.
            instance = null;
        }
        Tween doFadeTw = null;

        /// <summary>
        /// Only when both AutoTest and AccelerateTest are set, times shrink to 24% with a floor of
        /// 0.12 s: 1.0 becomes 0.24, and 0.3 becomes 0.072, raised to 0.12.
        /// </summary>
        private static float LessIfTest(float x)
        {
            if (!Settings.AutoTest || !Settings.AccelerateTest)
            {
                return x;
            }
            return Mathf.Max(0.12f, x * 0.24f);
        }

        /// <summary>
        /// Waits the scaled delay, then highlights the task marker if lesson stars exist.
        /// </summary>
        private IEnumerator StartEffectTaskStarsIe(float delay, int currentTaskIndex, bool isScoreAnim = true)
        {
            yield return new WaitForSeconds(LessIfTest(delay));

            if (lessonScoreStars != null)
            {
                lessonScoreStars.HighlightTaskMarker(currentTaskIndex, isScoreAnim, false);
            }
        }

        public void Show(bool isDonePos = false)
        {
            // An x of 0 means the overlay is already shown, so it is not faded again and its z is
            // left as it is.
            if (transform.localPosition.x == 0)
            {
                return;
            }
            sprRenderer.enabled = true;
            transform.GetComponent<BoxCollider>().enabled = true;
            transform.GetComponentInChildren<BoxCollider2D>().enabled = true;

            float dur = 0.1f;
            Color color = sprRenderer.material.color;
            // Alpha is reset to 0 so the fade always runs from transparent to 0.4 over 0.1 s.
            sprRenderer.material.color = new Color(color.r, color.g, color.b, 0f);
            sprRenderer.material.DOFade(0.4f, dur);
            // The done panel position puts the overlay 130 units further along z.
            transform.localPosition = new Vector3(0, 0, isDonePos ? (transScreenPosZ + 130) : transScreenPosZ);
        }

        public void Hide(float duration = 0.4f)
        {
	        if (_LessonNavigation != null)
	        {
		        _LessonNavigation.StopRewardAndDonePanelCo();
	        }

            // While a fade-out is pending, later calls do nothing; OnComplete clears doFadeTw to
            // allow the next one.
            if (doFadeTw == null)
            {
                doFadeTw = sprRenderer.material.DOFade(0f, duration * 0.7f).OnComplete(() => {
                    // A destroyed Unity object compares equal to null, so the callback stops if
                    // the overlay was destroyed during the fade.
                    if (this == null) return;
                    transform.localPosition = new Vector3(hiddenPosX,  0, transform.localPosition.z);
                    sprRenderer.enabled = false;
                    transform.GetComponent<BoxCollider>().enabled = false;
                    transform.GetComponentInChildren<BoxCollider2D>().enabled = false;
                    doFadeTw = null;
                });
            }
        }
        public bool isStampEffect = true;

        /// <summary>
        /// goToTaskIdx defaults to -100, which keeps the thumbnail fly step off because that step
        /// needs a value of at least -1.
        /// </summary>
        public IEnumerator ShowRewardAndDonePanel(ShowDoneMode showDoneMode, TaskScript taskScript, int goToTaskIdx = -100, float delay = 0.0f)
        {
	        this.taskScript = taskScript;
	        // With no task script the coroutine only clears its handle on the navigation object
	        // and ends.
	        if (taskScript == null)
	        {
		        if (_LessonNavigation != null)
		        {
			        _LessonNavigation.ShowRewardAndDonePanelCo = null;
		        }
		        yield break;
	        }

	        sprRenderer.enabled = true;
	        // The overlay takes the done panel depth for DoneButtonClick and Default.
	        Show(showDoneMode == ShowDoneMode.DoneButtonClick || showDoneMode == ShowDoneMode.Default);

	        this.isStampEffect = true;

	        // start
	        taskScript.SaveResult();             // save
                    // The result is saved locally before the first yield, so it is kept even if
                    // the coroutine is stopped later.
                    LessonResult.currentLessonResult.SaveToLocal();
	        taskScript.SetPause(true);

	        if (taskScript.taskMessageBox != null && taskScript.taskMessageBox.IsShown)
	        {
		        taskScript.taskMessageBox.HideInstance();
	        }

	        // Done status is read before the optional delay and used in every later branch.
	        bool isDone = taskScript.CurrStatus == TaskResult.Status.Done;
	        if (isDone)
	        {
		        Dbg.LogDebug("!!!!!!!!!!!!!!!!!  status = Done", Color.green);
	        }

	        if (delay > 0f)
	        {
		        yield return new WaitForSeconds(delay);
	        }

	        // restore score to right task score
	        if (taskScript != null && taskScript.CurrentTask != null)
	        {
		        TaskResult newResult = LessonResult.GetTaskResult(taskScript.CurrentTask);
		        if (newResult != null)
		        {
			        // The thumbnail star count is set to the answer count, so thumbnails show the
			        // task's real score.
			        if (isDone || newResult.selectedThumbStarsCount != newResult.selectedAnswCount)
			        {
				        newResult.selectedThumbStarsCount = newResult.selectedAnswCount;
			        }
		        }
	        }

	        // None mode only refreshes the stars, hides the overlay, clears the handle and ends.
	        if (showDoneMode == ShowDoneMode.None)
	        {
                RefreshLessonStarsOnDonePanel(true);
                this.Hide();
		if (_LessonNavigation != null)
		{
			_LessonNavigation.ShowRewardAndDonePanelCo = null;
		}
		        yield break;
        }

        // With no lesson scene the index falls back to 0; the non-thumbnail branch below treats
        // that case as out of range.
        int curTaskIdx = _LessonScene != null ? _LessonScene.lesson.GetCurrentTaskIndex() : 0;
	        // All three flags start true; the branches below turn off the reward panel where it
	        // does not apply.
	        float animShowOverlayDuration = 0.5f;
	        bool isDonePanel = true;
	        bool isRewardPanel = true;
	        bool isAnimDonePanel = true;

	        // In ThumbnailEffect mode an already shown reward is skipped and the overlay shows
	        // faster (0.3 s), and an index outside the task range also drops the reward.
	        if (showDoneMode == ShowDoneMode.ThumbnailEffect && taskScript != null && _LessonScene != null)
	        {
		        isStampEffect = false;

		        if (taskScript.isRewardWasShown)
		        {
			        isRewardPanel = false;
			        isDonePanel = true;
			        animShowOverlayDuration = 0.3f;
		        }
		        else if (curTaskIdx < 0 || curTaskIdx >= _LessonScene.lesson.TaskCount)
		        {
			        isAnimDonePanel = true;
			        isRewardPanel = false;
			        isDonePanel = true;
		        }
	        }
	        else if (taskScript != null)
	        {
		        // With no lesson scene or an index outside 0..TaskCount-1 (for example an index
		        // equal to TaskCount), only the done panel path runs.
		        if (_LessonScene == null || curTaskIdx < 0 || curTaskIdx >= _LessonScene.lesson.TaskCount)
		        {
			        isAnimDonePanel = true;
			        isRewardPanel = false;
			        isDonePanel = true;
		        }
		        else
		        {
			        if (taskScript.isRewardWasShown)
			        {
				        isRewardPanel = false;
				        isDonePanel = true;
			        }

			        // DoneButtonClick keeps the reward panel and UpButtonClick drops it; both set
			        // the task's result status.
			        if (showDoneMode == ShowDoneMode.DoneButtonClick
			            || showDoneMode == ShowDoneMode.UpButtonClick)
			        {
				        isRewardPanel = !(showDoneMode == ShowDoneMode.UpButtonClick);
				        isDonePanel = true;

				        taskScript.SetResultStatus();
			        }

		        }
	        }

	        animShowOverlayDuration = LessIfTest(animShowOverlayDuration);

	        bool isAnimScore = false;
	        if (isRewardPanel)
	        {
		        // Stars fly from the overlay only when every answer is correct or the task is
		        // done.
		        bool isAnimRewPanel = taskScript != null && (taskScript.isCorrectAllAnswers || taskScript.CurrStatus == TaskResult.Status.Done);

		        if (showDoneMode != ShowDoneMode.None
		            && isAnimRewPanel && taskScript != null)
		        {
			        taskScript.EffectStarsFly(transform);
			        isAnimScore = true;
		        }

		        isStampEffect = false;

		        // Any existing reward panel has its tweens killed and is destroyed before the
		        // check below.
		        if (RewardPanel.IsInstance)
		        {
			        RewardPanel.Instance.transform.DOKill();
			        RewardPanel.DestroyInstance();
		        }

		        // When a reward panel exists here its show animation starts; for a task neither
		        // fully correct nor done, the coroutine waits for it and then 1.2 s more (scaled).
		        if (RewardPanel.IsInstance)
		        {
			        Coroutine showIE = StartCoroutine(RewardPanel.Instance.ShowPanelIe(animShowOverlayDuration));

			        if (taskScript != null && !taskScript.isCorrectAllAnswers && !isDone)
			        {
				        yield return showIE;
				        yield return new WaitForSeconds(LessIfTest(1.2f));
			        }
		        }
	        }

	        bool isAddDelay = false;
if (isDonePanel)
	        {
		        // The done panel appears for DoneButtonClick, or for Default when no reward was
		        // shown yet; isRewardWasShown is set even in movie mode, where the panel is not
		        // shown, so later Default calls skip this step.
		        if (taskScript != null && _LessonScene != null 
		                               && (showDoneMode == ShowDoneMode.DoneButtonClick 
		                                   || (showDoneMode == ShowDoneMode.Default && !taskScript.isRewardWasShown)))
		        {
			        if (!IsMovieMode)
			        {
				        taskScript.ShowDonePanel(false, !isDone, isRewardPanel);
			        }
			        taskScript.isRewardWasShown = true;

			        isAddDelay = true;
		        }

		        // The navigation panel is used only in UpButtonClick mode.
		        bool isShowNaviPanel = showDoneMode == ShowDoneMode.UpButtonClick;
		        if (isShowNaviPanel && _LessonScene != null)
		        {
			        if (!NaviPanel.IsInstance)
			        {
				        // The panel is created around the task script stored at the start of the
				        // coroutine.
				        NaviPanel.Instance.InitPanelObj(TransitionScreen.objectsTrf, this.taskScript, Vector2.zero, default(Color));
			        }

			        // Its state changes are handled by OnNaviPanelPositionEvent.
			        NaviPanel.SubscribeOnChangeStateEvent(OnNaviPanelPositionEvent);

			        if (_LessonScene.thumbnailsWidget != null)
			        {
				        _LessonScene.thumbnailsWidget.SubscribeOnSelectItem(OnSelectThumbnailItem);
			        }

			        if (isAnimDonePanel)
			        {
				        // levelEndCircleCall disables input both in the lesson stars and in the
				        // navigation panel.
				        bool levelEndCircleCall = showDoneMode == ShowDoneMode.ThumbnailEffect;

				        RefreshLessonStarsOnDonePanel(levelEndCircleCall);

						if (lessonScoreStars != null)
				        {
					        lessonScoreStars.HighlightItemByTaskIdx(curTaskIdx);
				        }

				        NaviPanel.Instance.EnabledInput(!levelEndCircleCall);

				        // The bible icon stays hidden when the current task sets
				        // hidenBiblePanelIcon.
				        bool hideBibleFileter = taskScript != null && taskScript.CurrentTask != null && taskScript.CurrentTask.hidenBiblePanelIcon;

				        if (!NaviPanel.Instance.IsPanelShown)
				        {
					        // Show bible icon
					        if (BibleHintPanel.IsInstance && !hideBibleFileter )
					        {
						        BibleHintPanel.Instance.EnableBibleIcon(true);
					        }
											// The coroutine waits until the navigation panel has
											// finished showing.
											yield return StartCoroutine(NaviPanel.Instance.ShowPanelIe(animShowOverlayDuration));
				        }

				        if (taskScript != null && taskScript.isCorrectAllAnswers
				                               && _LessonNavigation != null)
				        {
					        // When every answer is correct the helper is animated forward after
					        // 2.5 s (scaled).
					        _LessonNavigation.AnimHelperToFwd(LessIfTest(2.5f));
				        }

				        yield return null;        // fix animation start

				        if (lessonScoreStars != null)
				        {
					        lessonScoreStars.HighlightTaskMarker(curTaskIdx, isAnimScore, true);
				        }

			        }

		        }

		        if (_LessonScene != null
		            && taskScript != null)
		        {
			        // The last argument is true when there is no reward panel, in UpButtonClick
			        // mode, or when not every answer was correct.
			        _LessonScene.UpdateScoreAndPanels(taskScript, isAnimScore,
				        !isRewardPanel || showDoneMode == ShowDoneMode.UpButtonClick || !taskScript.isCorrectAllAnswers);
		        }

		        // After the done panel appears there is a 1 s wait (scaled) before the panels are
		        // hidden.
		        if (isAddDelay)
		        {
			        yield return new WaitForSeconds(LessIfTest(1.0f));
		        }

		        // The done button is hidden if it is shown or still showing.
		        if (_DoneButton != null)
		        {
			        if (_DoneButton.State == DraggingHandler.StateOfShow.Shown
			            || _DoneButton.State == DraggingHandler.StateOfShow.Showing)
			        {
				        _DoneButton.HidePanel();
			        }
		        }

		        // fly thumbnail to cur task
		        if (isShowNaviPanel && showDoneMode == ShowDoneMode.ThumbnailEffect && goToTaskIdx >= -1)
		        {
			        yield return new WaitForSeconds(LessIfTest(0.3f));
			        NaviPanel.Instance.ThumbnailToTaskAnim(goToTaskIdx);

			        yield return new WaitForSeconds(LessIfTest(0.8f));
		        }

		        if (taskScript != null)
		        {
			        // A correct or done task gets the success path; any other task gets the path
			        // that hides the panels.
			        if (taskScript.isCorrectAllAnswers || taskScript.CurrStatus == TaskResult.Status.Done)
			        {
				        if (showDoneMode == ShowDoneMode.DoneButtonClick)
				        {
					        if (isShowNaviPanel)
					        {
						        isStampEffect = true;
						        // The navigation panel gets the done stamp effect.
						        NaviPanel.Instance.SetDoneEffect(true);
					        }

					        if (showDoneMode == ShowDoneMode.DoneButtonClick && taskScript != null)
					        {
						        taskScript.SetPause(false);             // restart timer
					        }

					        // The reward panel stays up 1.5 s (scaled) before it is hidden.
					        yield return new WaitForSeconds(LessIfTest(1.5f));

					        if (RewardPanel.IsInstance && RewardPanel.Instance.IsPanelShown)
					        {
						        StartCoroutine(RewardPanel.Instance.HidePanelIe(0.5f));
					        }
				        }
				        else if (showDoneMode == ShowDoneMode.Default && RewardPanel.IsInstance
				                                                      && (RewardPanel.Instance.State == DraggingHandler.StateOfShow.Showing ||
				                                                          RewardPanel.Instance.State == DraggingHandler.StateOfShow.Shown))
				        {
					        // The state is checked again after the wait, since the panel may have
					        // been hidden meanwhile.
					        yield return new WaitForSeconds(LessIfTest(1.5f));
					        if (RewardPanel.IsInstance
					            && (RewardPanel.Instance.State == DraggingHandler.StateOfShow.Showing ||
					                RewardPanel.Instance.State == DraggingHandler.StateOfShow.Shown))
					        {
						        StartCoroutine(RewardPanel.Instance.HidePanelIe(0.5f));
					        }
				        }
			        }
			        else
			        {
				        if (showDoneMode == ShowDoneMode.DoneButtonClick)
				        {
					        // forceFinalizingTask lengthens the wait from 1 s to 4 s before the
					        // timer restarts and the panels hide.
					        yield return new WaitForSeconds(LessIfTest(AppConfig.forceFinalizingTask ? 4f : 1.0f));
					        if (taskScript != null)
					        {
						        taskScript.SetPause(false); // restart timer
					        }
					        // The wait lasts until the reward and navigation panels have been
					        // hidden.
					        yield return StartCoroutine(this.HideRewardAndDonePanel());
				        }

				        this.isStampEffect = true;
			        }
		        }

		        // only if DP was showed
		        if (DonePanel.IsInstance && DonePanel.Instance.IsPanelShown)
		        {
			        // Any pause during the wait below keeps the done panel up.
			        bool isWasPause = false;
			        if (taskScript != null)
			        {
				        bool isTaskDone = taskScript.isCorrectAllAnswers || taskScript.CurrStatus == TaskResult.Status.Done;

				        // A done task waits 2 s and any other task 7 s, which become 0.48 s and
				        // 1.68 s in accelerated tests.
				        float fwdelay = LessIfTest(isTaskDone ? 2f : 7f);
				        float elapsedTime = 0.0f;
				        while (elapsedTime < fwdelay)
				        {
					        elapsedTime += Time.deltaTime;
					        // A pause counts only for a finished task; for other tasks the panel
					        // hides after the full wait.
					        if (isTaskDone && _pause)
					        {
						        isWasPause = true;
					        }

					        yield return null;
				        }
			        }

			        if (!isWasPause)
			        DonePanel.Instance.HidePanel(0.5f);
		        }
	        }

	        if (_LessonNavigation != null)
	        {
		        _LessonNavigation.ShowRewardAndDonePanelCo = null;
	        }
	        // The overlay is hidden here only in modes other than these four, for example
	        // DoneButtonClick.
	        if (showDoneMode != ShowDoneMode.ThumbnailEffect && showDoneMode != ShowDoneMode.Default
	                                                         && showDoneMode != ShowDoneMode.None && showDoneMode != ShowDoneMode.UpButtonClick)
	        {
		        this.Hide();
	        }
        }

        /// <summary>
        /// Sets the flag read by the done panel wait in ShowRewardAndDonePanel.
        /// </summary>
        public void SetPause(bool enable)
        {
	        _pause = enable;
        }

        /// <summary>
        /// The stars are 98% of the screen width and 11% of its height, placed at y = navi height/2
        /// - 3 paddings - star height/2; they are created once and then refreshed.
        /// </summary>
        private void RefreshLessonStarsOnDonePanel(bool isDisableInput)
        {
	        if (NaviPanel.IsInstance)
	        {
		        Vector2 starsSize = new Vector2(ScreenWidth * 0.98f, ScreenHeight * 0.11f);
		        Vector3 starsPos = new Vector3(0, NaviPanel.Instance.Size.y / 2 - padding * 3 - starsSize.y / 2, -1);

		        if (lessonScoreStars == null)
		        {
			        lessonScoreStars = LessonScoreStars.CreateInstance(NaviPanel.Instance.transform, false, isDisableInput, false, starsSize, starsPos);
		        }
		        else
		        {
			        lessonScoreStars.RefreshStars(NaviPanel.Instance.transform, starsPos, isDisableInput);
		        }

		        lessonScoreStars.CheckChatNewMessages();
	        }
        }

        /// <summary>
        /// Moves the star selector and updates the navigation panel; nav bar button 0 is enabled
        /// for indexes of 0 and above, and button 4 for indexes below 1000.
        /// </summary>
        private void OnSelectThumbnailItem(int taskIdx, int thumbIdx)
        {
	        if (lessonScoreStars != null)
	        {
		        lessonScoreStars.MoveSelectorMarker(taskIdx);
	        }

	        if (NaviPanel.IsInstance)
	        {
		        NaviPanel.Instance.OnSelectThumbnailItem(taskIdx, thumbIdx);
	        }

	        CyvibexController._NavigationBar.EnableButton(0, taskIdx >= 0);
	        CyvibexController._NavigationBar.EnableButton(4, taskIdx < 1000);
        }

        private bool currFullHideMode = false;

        /// <summary>
        /// Showing switches StarScorePanel to full hidden mode and keeps the value it returns;
        /// Hiding passes that value back, hides the reward panel and the overlay, and refreshes
        /// stars on info screens; Hidden resumes the task.
        /// </summary>
        private void OnNaviPanelPositionEvent(DraggingHandler.StateOfShow state)
        {
	        if (state == DraggingHandler.StateOfShow.Showing)
	        {
		        currFullHideMode = StarScorePanel.Instance.SetFullHiddenMode(true);
		        StarScorePanel.Instance.ShowPanel(true);
	        }
	        else if (state == DraggingHandler.StateOfShow.Hiding)
	        {
		        if (RewardPanel.IsInstance && RewardPanel.Instance.IsPanelShown)
		        {
			        RewardPanel.Instance.StartCoroutine(RewardPanel.Instance.HidePanelIe(LessIfTest(0.3f)));
		        }

		        // The current task script is fetched before the overlay is hidden.
		        var thisTaskScript = _LessonScene.GetCurrentTaskScript();
		        this.Hide();
		        StarScorePanel.Instance.SetFullHiddenMode(currFullHideMode);

		        // Refresh LessonScoreStarsWidget
		        if (thisTaskScript != null && 
		            ((thisTaskScript.screenType == TaskScript.ScreenType.LessonInfo || thisTaskScript.screenType == TaskScript.ScreenType.ResultInfo)))
		        {
			        // The current script is cast with as, so a different script type gives null
			        // and is skipped.
			        DisplayLessonScreen lessonScrScript = thisTaskScript as DisplayLessonScreen;
			        // The script is cast with as, so a different script type gives null and is
			        // skipped.
			        if (lessonScrScript != null)
			        {
				        lessonScrScript.ShowLessonScoreStars();
			        }
		        }
	        }
	        else if (state == DraggingHandler.StateOfShow.Hidden)
	        {
		        if (taskScript != null)
		        {
			        taskScript.SetPause(false);
				    // The navigation bar takes its mode for a hidden done panel.
				    CyvibexController._NavigationBar.SetModeOnHideDonePanel();
		        }
	        }
        }

        /// <summary>
        /// The reward panel hides without waiting; the coroutine waits for the navigation panel to
        /// hide and then one more frame.
        /// </summary>
        public IEnumerator HideRewardAndDonePanel()
        {
	        if (RewardPanel.IsInstance && RewardPanel.Instance.IsPanelShown)
	        {
		        RewardPanel.Instance.StartCoroutine(RewardPanel.Instance.HidePanelIe());
	        }

	        if (NaviPanel.IsInstance && NaviPanel.Instance.IsPanelShown)
	        {
		        yield return NaviPanel.Instance.StartCoroutine(NaviPanel.Instance.HidePanelIe());
		        yield return null;
	        }
        }
    }
}
