/*
 * Runs a singleton panel that slides vertically from below the screen and shows the lesson's task
 * thumbnails, background sprites behind them, a title and, for a finished task, replay and share
 * buttons. InitPanelObj builds the background, gradient line, collider, swipe handler and the
 * thumbnail widget, which it stores on the lesson scene so the other methods share it. It then
 * sets the hidden and shown positions from the screen size and subscribes OnChangeStatePanel to
 * drag state changes. Each state change toggles colliders, background visibility, stamp cleanup,
 * input and analytics events, while Update polls the pointer to drive dragging, button presses and
 * background scrolling that follows the thumbnail strip.
 */
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using Cyvibex;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Utils;
using Cyvibex.Controllers;
using Cyvibex.Handlers;


public class NaviPanel : DraggablePanel
{
    /// <summary>
    /// Holds the single live panel: Awake destroys any later duplicate, Instance creates one on
    /// demand, and DestroyInstance clears it.
    /// </summary>
    static NaviPanel instance;

    /// <summary>
    /// The current task's script, replaced by InitTaskScript; state changes and the share button
    /// call into it, so it must be set before the panel is shown.
    /// </summary>
    Cyvibex.TaskScripts.TaskScript taskScript;
    Lesson lesson;

    GameObject doneStamp;
    bool isStampEffectMode;
    bool isOverlay;
    SunSprite bkgrdSpr;

    /// <summary>
    /// Last thumbnail index handled by OnSelectThumbnailItem; starting at -1 means the first real
    /// selection always refreshes.
    /// </summary>
    int thumbIdxLast = -1;
    bool isBackGrdScroll;
    GameObject backGrdsGroupObj;
    Vector2 backGrdSize;
    /// <summary>
    /// The coefficient scales thumbnail strip movement into background group movement; a shift of
    /// -1 means "not yet measured" and is replaced once in SetBgByTmbIdx.
    /// </summary>
    float thumbBackGrdCoef, thumbBackGrdPosShift = -1;
    /// <summary>
    /// GoToSelectedTask may navigate to another task only while this is true; otherwise a selection
    /// just closes the panel.
    /// </summary>
    bool gotoTaskFromThumb = false;

    tk2dSlicedSprite[] backGrdSprObjs;
    tk2dSlicedSprite backGrdSprite;

    Transform thumbDragArea;
    ISunText titleTextMesh;
    
    /// <summary>
    /// A second NaviPanel destroys its own GameObject at once, so the first one stays the instance.
    /// </summary>
    void Awake() {
        if (instance) {
            DestroyImmediate(gameObject);
        }
        else {
            instance = this;
        }
    }

    /// <summary>
    /// Unsubscribes and kills tweens before destroying the transform, then clears the reference so
    /// the next Instance access builds a fresh object.
    /// </summary>
    public static void DestroyInstance() {
        if (instance != null) {
            instance.BeforeDestroy();
            if (instance.gameObject != null) {
                TaskUtils.DestroyTrf(instance.transform);
            }
            instance = null;
        }
    }

    void BeforeDestroy()
    {
        UnSubscribeOnChangeStatePanelEvent();
        // Stops tweens on this transform so no tween callback runs against a destroyed object.
        transform.DOKill();
    }

    public static bool IsInstance {
        get { return instance != null; }
    }

    /// <summary>
    /// AddComponent runs Awake, which already sets instance because none exists, so the assignment
    /// yields the same reference.
    /// </summary>
    public static NaviPanel Instance {
        get {
            if (instance == null) {
                GameObject go = new GameObject("NaviPanelObj");
                instance = go.AddComponent<NaviPanel>();
                instance.transform.localPosition = Vector3.zero;
            }
            return instance;
        }
    }

    /// <summary>
    /// The task script is refreshed on every call, but once the background sprite exists the method
    /// returns early, so repeat calls only update task state. A zero overlaySize becomes full
    /// screen width by half screen height, and a default color becomes black at 0.7 alpha.
    /// </summary>
    public void InitPanelObj(Transform parentTrf, Cyvibex.TaskScripts.TaskScript taskScript, Vector2 overlaySize = new Vector2(), Color overlayColor = new Color()) {
        InitTaskScript(taskScript, isSoundPlay: true, isEffect: true);
        if (bkgrdSpr != null) return;

        lesson = CyvibexController._LessonScene != null ? CyvibexController._LessonScene.lesson : null;

        isOverlay = true;
        // isOverlay is set true just above, so the default alpha is always 0.7; a default Color()
        // is (0,0,0,0) and is replaced, while any other color passes through.
        overlayColor = overlayColor == new Color() ? new Color(0, 0, 0, isOverlay ? 0.7f : 0f) : overlayColor;
        Vector2 overlaySizeTmp = overlaySize == Vector2.zero ? new Vector2(CyvibexController.ScreenWidth, CyvibexController.ScreenHeight * 0.5f) :overlaySize;
        // With the upper-center anchor, the next line shifts the sprite up by half its height so
        // it is centered on the panel origin.
        bkgrdSpr = CreateBaseObj(overlaySizeTmp
            , Color.white, parentTrf, nameForDrag, "ButtonIconsAtlas", "64naviPanel", true, false, TaskUtils.Anchor.UpperCenter, overlaySizeTmp.y * 0.2f);
        bkgrdSpr.transform.localPosition = new Vector3(0, overlaySizeTmp.y * 0.5f, 0);

        var lineGradStart = Cyvibex.Utils.ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.PanelGradientStart];
        var lineGradEnd = Cyvibex.Utils.ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.PanelGradientEnd];
        GameObject lineObj = bkgrdSpr.gameObject;
        var linePoints = new List<Vector3>();
        // Two points give a vertical gradient stroke from 0.84 to 1.1 panel heights below the
        // origin, screen-wide; for a height of 400 it runs from y -336 to -440 at z -0.1.
        linePoints.Add(new Vector3(0, -0.84f * overlaySizeTmp.y, -0.1f));
        linePoints.Add(new Vector3(0, -1.1f * overlaySizeTmp.y, -0.1f));
        var lineGrads = new List<Color>();
        lineGrads.Add(lineGradStart);
        lineGrads.Add(lineGradEnd);
        // Zero cap vertices leaves the line ends flat.
        DrawingUtils.DrawLine(lineObj, linePoints, lineGrads, CyvibexController.ScreenWidth, -1f).numCapVertices = 0;
        // The collider covers the whole overlay so pointer input anywhere on the panel hits it.
        gameObject.AddComponent<BoxCollider2D>().size = overlaySizeTmp;

        // Replaces the default drag name with this object's name; Update passes this name to
        // DragController.
        nameForDrag = gameObject.name;

        // Puts the swipe handler near the top edge: half the height minus one padding, or minus
        // three paddings for the ElriRa flavor.
        TaskUtils.CreateSwipeHandlerObj(transform, new Vector3(0, overlaySizeTmp.y * 0.5f - (AppConfig.flavor != AppConfig.Flavor.ElriRa ? CyvibexController.padding : 3f * CyvibexController.padding),- 0.1f));
        
        CreatePrefWithThumbnails(transform, overlaySize, overlayColor);

        // hiddenPos puts the panel fully below the screen bottom with one padding of margin, and
        // shownPos rests its lower edge on the navi bar. With screen height 1000, panel height 400
        // and padding 10, hidden y = -500 - 200 - 10 = -710 and shown y = -500 + 200 + bar height.
        hiddenPos = new Vector3(0, -CyvibexController.ScreenHeight / 2 - overlaySizeTmp.y / 2 - CyvibexController.padding, CyvibexController.donePanelPosZ);
        shownPos = new Vector3(0, -CyvibexController.ScreenHeight / 2 + overlaySizeTmp.y / 2 + CyvibexController.GetNaviBarHeight(), CyvibexController.donePanelPosZ);

        SetDragProperties(shownPos, hiddenPos, CyvibexController.DirectionMode.Vertical, overlaySizeTmp.y / 2, CyvibexController.padding * 0.5f, new Vector4(0, overlaySizeTmp.y * 0.45f, 0, 0));
        SetAnimProp(0.5f, Ease.OutQuart);

        // The panel starts off-screen and appears only through ShowPanel or a drag.
        transform.localPosition = hiddenPos;

        // From here the drag base reports state changes to OnChangeStatePanel; BeforeDestroy
        // removes this subscription.
        SubscribeOnChangeStatePanelEvent(OnChangeStatePanel);
    }

    /// <summary>
    /// For a Done task the done effect plays only when asked and the panel is already shown; any
    /// other status removes the stamp and its buttons, while a null script leaves them alone.
    /// </summary>
    void InitTaskScript(Cyvibex.TaskScripts.TaskScript taskScript, bool isSoundPlay, bool isEffect) {
        this.taskScript = taskScript;
        if (taskScript != null) {
            if (taskScript.CurrStatus == Cyvibex.Models.Results.TaskResult.Status.Done) {
                if (isEffect && IsPanelShown) SetDoneEffect(isEffect);
            }
            else {
                DestroyDoneStamp();
            }
        }
    }

    /// <summary>
    /// Creates the thumbnail widget once per lesson scene, a scrolling strip or a wheel when
    /// carousel mode is on. Outside stamp mode it sizes the background slots and, when backgrounds
    /// scroll, derives the coefficient that links the two. The widget must exist with at least one
    /// thumbnail here, even when lesson is null.
    /// </summary>
    void CreatePrefWithThumbnails(Transform parentTrf,  Vector2 overlaySize, Color overlayColor) {

        if (lesson != null && CyvibexController._LessonScene.thumbnailsWidget == null)
        {
            if (!CyvibexController.IsThumbCarousel)
            {
                CyvibexController._LessonScene.thumbnailsWidget = ThumbnailsScrollingWidget.CreateInstance(transform, lesson.GetCurrentTaskIndex(), false, 30f, true, thumbDragAreaName);
                CyvibexController._LessonScene.thumbnailsWidget.transform.localPosition = new Vector3(0, -CyvibexController.padding * 7, -1);

            }
            else {
                CyvibexController._LessonScene.thumbnailsWidget = ThumbnailsWheelWidget.CreateInstance(transform, lesson.GetCurrentTaskIndex(), false);
                CyvibexController._LessonScene.thumbnailsWidget.transform.localPosition = new Vector3(0, -CyvibexController.padding * 4, -1);

            }
        }

        if (!isStampEffectMode)
        {
            int thumbCount = CyvibexController._LessonNavigation.GetTasksListForThumnails().Length;
            int prefixCount = 1;
            int suffixCount = 1;
            // One slot per thumbnail plus one before and one after, so 5 thumbnails give 7 slots.
            backGrdSprObjs = new tk2dSlicedSprite[prefixCount + thumbCount + suffixCount];
            // Strip width is the x distance between the first and last thumbnail centers, so
            // centers at -200 and 600 give 800.
            float totalThumbsWidth = CyvibexController._LessonScene.thumbnailsWidget.thumbControllers[CyvibexController._LessonScene.thumbnailsWidget.thumbControllers.Length - 1].transform.localPosition.x - CyvibexController._LessonScene.thumbnailsWidget.thumbControllers[0].transform.localPosition.x;
            if (isBackGrdScroll)
            {
                float totalBackGrdWidth = backGrdSprObjs[backGrdSprObjs.Length - 1].transform.localPosition.x - backGrdSprObjs[0].transform.localPosition.x;
                // If the backgrounds span 1600 and the thumbnails 800, the coefficient is 2 and
                // the backgrounds move twice as far as the strip.
                thumbBackGrdCoef = totalBackGrdWidth / totalThumbsWidth;
            }
        }
    }

    /// <summary>
    /// Repeated calls with the same thumbnail index while scrolling do nothing; only a change
    /// repaints the background and title.
    /// </summary>
    public void OnSelectThumbnailItem(int taskIdx, int thumbIdx) {
        if (thumbIdxLast != thumbIdx)
        {
            SetBackGrdSprite(backGrdSprite, thumbIdx);
            SetTitleText(thumbIdx);
            thumbIdxLast = thumbIdx;
        }
    }

    /// <summary>
    /// Navigation happens only when the thumbnail is done, an explicit index is given, or developer
    /// or teacher mode is on, and also gotoTaskFromThumb is set and the target differs from the
    /// current task. Otherwise the strip animates back to the current task and the panel hides.
    /// </summary>
    public void GoToSelectedTask(int taskIdx = -1) {
        if (CyvibexController._LessonScene.thumbnailsWidget == null) return;
        int thumbIdx = CyvibexController._LessonScene.thumbnailsWidget.CurrentSelectedIdx;
        var thumbSelected = CyvibexController._LessonScene.thumbnailsWidget.thumbControllers[thumbIdx];

        bool isThumbDone = (int)thumbSelected.currentStatus == (int)TaskThumbnailControllerBase.DoneStatus.Done;
        bool closePanelOnly = true;
        int taskSessionIndex = lesson.GetCurrentTaskIndex();
        if (isThumbDone || taskIdx > -1 || Cyvibex.Common.Settings.DeveloperMode || CyvibexController.IsTeacherMode) {
            // -1 means "use the task of the selected thumbnail".
            taskIdx = taskIdx == -1 ? thumbSelected.GetComponent<SunItemBase>().taskIdx : taskIdx;
            if (gotoTaskFromThumb && taskIdx != taskSessionIndex) {
                CyvibexController._LessonNavigation.GoToTask(taskIdx);
                
                closePanelOnly = false;
            }
        }

        if (closePanelOnly) {
            
            int thumbSelectedIdxOrigin = CyvibexController._LessonScene.thumbnailsWidget.GetItemIdxFromTaskIdx(taskIdx);
            // When the thumbnail for taskIdx differs from the selected one, the hide waits one
            // second so the strip can animate back first; otherwise it starts without that wait.
            bool isOffsetAnim = thumbIdx != thumbSelectedIdxOrigin;
            ThumbnailToTaskAnim(taskSessionIndex);
            StartCoroutine(HideWithDelay(isOffsetAnim ? 1f : 0f));
        }
    }

    /// <summary>
    /// In scroll mode the background group moves left by one background width per index (width 300,
    /// idx 2 gives x -600) and every thumbnail's background is repainted; otherwise the group stays
    /// at 0 and only the single background shows idx. Does nothing until the background group
    /// exists.
    /// </summary>
    public void SetBgByTmbIdx(int idx, Cyvibex.TaskScripts.TaskScript tscpt) {
        if (backGrdsGroupObj != null)
        {
            Dbg.Log("SetBgByTmbIdx idx = " + idx, Color.cyan);
            Vector3 lpos = backGrdsGroupObj.transform.localPosition;
            lpos.x = isBackGrdScroll ? 0 - backGrdSize.x * idx : 0;
            backGrdsGroupObj.transform.localPosition = lpos;
            selectedIdx = idx;
            if (isBackGrdScroll)
            {
                for (int i = 0; i < CyvibexController._LessonScene.thumbnailsWidget.thumbControllers.Length; i++)
                {
                    tk2dSlicedSprite thumbBackGrdSpr = backGrdSprObjs[i];
                    SetBackGrdSprite(thumbBackGrdSpr, i);
                }
            }
            else
            {
                SetBackGrdSprite(backGrdSprite, idx);
            }

            // The thumbnails' parent is the area the strip drags; Update watches its x to move the
            // backgrounds.
            thumbDragArea = CyvibexController._LessonScene.thumbnailsWidget.thumbControllers[0].transform.parent;
            // Measured only on the first call, so later calls keep the original offset between the
            // strip and the background group.
            if (thumbBackGrdPosShift == -1) thumbBackGrdPosShift = thumbDragArea.transform.localPosition.x - backGrdsGroupObj.transform.localPosition.x;
            Dbg.Log("thumbBackGrdPosShift = " + thumbBackGrdPosShift, Color.cyan);
        }
    }

    /// <summary>
    /// Done thumbnails get the alternate sprite and a normal title; others get the plain sprite and
    /// a gray title except at index 0, and Viewed status restores the normal title color. The
    /// sprite color is reset to white but keeps its current alpha.
    /// </summary>
    void SetBackGrdSprite(tk2dSlicedSprite backGrdSpr, int i)
    {
        if (backGrdSpr != null)
        {
            bool isThisTaskDone = CyvibexController._LessonScene.thumbnailsWidget.thumbControllers[i].currentStatus == TaskThumbnailControllerBase.DoneStatus.Done;
            if (isThisTaskDone)
            {
                backGrdSpr.SetSprite("thumbBackGrd_y");
                SetTitleGray(false);
                Color thumbBackGrdSprColor = Color.white;
                thumbBackGrdSprColor.a = backGrdSpr.color.a;
                backGrdSpr.color = thumbBackGrdSprColor;
            }
            else
            {
                backGrdSpr.SetSprite("thumbBackGrd");
                SetTitleGray(i > 0);
                Color thumbBackGrdSprColor = Color.white;
                thumbBackGrdSprColor.a = backGrdSpr.color.a;
                backGrdSpr.color = thumbBackGrdSprColor;
            }
            if (CyvibexController._LessonScene.thumbnailsWidget.thumbControllers[i].currentStatus == TaskThumbnailControllerBase.DoneStatus.Viewed) {
                SetTitleGray(false);
            }

            // Answer items are shown as selected when the task is done or its answers always count
            // as correct; scroll mode and single-background mode use different refresh calls on
            // the helper.
            var task = CyvibexController._LessonScene.thumbnailsWidget.thumbControllers[i].task;
            ThumbBackGrdHelper backGrdHelper = backGrdSpr.GetComponent<ThumbBackGrdHelper>();
            if (backGrdHelper != null) {
				if (isBackGrdScroll) {
					backGrdHelper.RefreshAnwrItemsSelected(isThisTaskDone || (task != null && task.isAnswersItemAlwaysCorrect), task);
				}else{
					backGrdHelper.RefreshAnwrItemsSelected1(isThisTaskDone || (task != null && task.isAnswersItemAlwaysCorrect), task);
				}
            }
        }
    }

    /// <summary>
    /// Calls whose value equals this are ignored; the start value -1 matches neither 0 nor 1 from
    /// OnChangeStatePanel.
    /// </summary>
    int fadeValueLast = -1;
    /// <summary>
    /// In scroll mode every background slot is switched (nothing happens before the slots exist);
    /// otherwise only the single background.
    /// </summary>
    public void SetBgsFade(float value, float duration) {
        if (fadeValueLast == value) return;
        if (isBackGrdScroll) {
            if (backGrdSprObjs == null) return;
            for (int i = 0; i < backGrdSprObjs.Length; i++) {
                tk2dSlicedSprite thumbBackGrdSpr = backGrdSprObjs[i];
                SetBgFade(thumbBackGrdSpr, value, duration);
            }
        } else {
            SetBgFade(backGrdSprite, value, duration);
        }
    }

    /// <summary>
    /// Works as an on/off switch rather than a gradual fade: exactly 1 shows the answer items and
    /// the "Text" child, and any other value, 0.5 included, hides them.
    /// </summary>
    public void SetBgFade(tk2dSlicedSprite backGrdSprite, float value, float duration) {
        if (backGrdSprite != null) {
            ThumbBackGrdHelper backGrdHelper = backGrdSprite.GetComponent<ThumbBackGrdHelper>();
            if (backGrdHelper != null) {
                backGrdHelper.SetActiveAnswersObj(value == 1);
            }
            Transform titleObj = backGrdSprite.transform.Find("Text");
            if (titleObj != null) titleObj.gameObject.SetActive(value == 1);
        }
    }

    /// <summary>
    /// The title object is created as "Text", the same child name SetBgFade looks up to show or
    /// hide it; line spacing is 80% of the default.
    /// </summary>
    void SetTitle(GameObject parentObj, string text, Vector2 size, Vector3 lpos) {
        titleTextMesh = UTextCreate.CreateUiTextGO(parentObj, "Text");
        titleTextMesh.alignByGeometry = false;
        titleTextMesh.TextContainerSize = size;
        titleTextMesh.FontSize(50f, 20f);
        titleTextMesh.transf.localPosition = lpos;
        titleTextMesh.lineSpacing = CyvibexController.defaultFontLineSpacing * 0.8f;
        titleTextMesh.color = ColorUtils.HexToColor("#932508", ""); 
        titleTextMesh.text = text;
    }

    /// <summary>
    /// The title takes the thumbnail controller's text for index i and does nothing before the
    /// title exists.
    /// </summary>
    void SetTitleText(int i) {
        var data = CyvibexController._LessonScene.thumbnailsWidget.thumbControllers[i];
        string text = data.text;
        if (titleTextMesh != null) titleTextMesh.text = text;
    }

    /// <summary>
    /// Gray marks a task that is not yet available; false restores the title's own color.
    /// </summary>
    void SetTitleGray(bool value) {
        if (titleTextMesh != null) titleTextMesh.color = value ? Color.gray : ColorUtils.HexToColor("#932508", "");
    }

    void ShowThumbsBackGrd(bool isEffect)
    {
    }

    /// <summary>
    /// idx stays -1 when there is no widget; the task script is refreshed without the done effect
    /// before the backgrounds follow the new index.
    /// </summary>
    public void ThumbnailSetByTaskIdx(int taskIdx, bool isSoundPlay = false) {
        int idx = -1;
        if (CyvibexController._LessonScene.thumbnailsWidget != null) {
            idx = CyvibexController._LessonScene.thumbnailsWidget.SetToTaskIdx(taskIdx);
        }
        Cyvibex.TaskScripts.TaskScript taskScript = CyvibexController._LessonScene.GetCurrentTaskScript();
        InitTaskScript(taskScript, isSoundPlay, false);
        SetBgByTmbIdx(idx, taskScript);
    }

    public void CompleteThumbnailAnim() {
        if (CyvibexController._LessonScene.thumbnailsWidget != null) {
            CyvibexController._LessonScene.thumbnailsWidget.CompleteAnimToTask();
        }
    }

    /// <summary>
    /// Does nothing when the lesson scene has no widget.
    /// </summary>
    public void ThumbnailToTaskAnim(int endTaskIdx) {
        if (CyvibexController._LessonScene.thumbnailsWidget != null) {
            CyvibexController._LessonScene.thumbnailsWidget.AnimToTaskIdx(endTaskIdx);
            CyvibexController._LessonScene.thumbnailsWidget.SetEffectForThumbBorded(endTaskIdx);
        }
    }

    /// <summary>
    /// Records each answer item's world position, one unit lower in z, and its sprite size, waits
    /// for the done button to animate from them, then refreshes all thumbnail statuses and removes
    /// the done button's items. It ends at once when there are no answer items or the first one is
    /// null; null entries keep a zero position and size.
    /// </summary>
    public IEnumerator ShowFillThumbStars() {
        var answItem = CyvibexController._LessonScene.thumbnailsWidget.GetCurrAnswerItems;
        if (answItem == null) {
            yield break;
        }else{
	        var sprObjs = answItem.answerItemObjs;
	        if (sprObjs != null && sprObjs.Length > 0) {
	            var poss = new Vector3[sprObjs.Length];
	            var sizes = new Vector2[sprObjs.Length];
	            for (int i = 0; i < sprObjs.Length; i++) {
	                if (sprObjs[i] != null) {
	                    poss[i] = sprObjs[i].transform.position;
	                    poss[i].z += -1;
	                    sizes[i] = sprObjs[i].GetComponent<SpriteRenderer>().size;
	                }
	            }
	            if (sprObjs[0] == null) yield break;
	
	            if (CyvibexController._DoneButton != null) yield return StartCoroutine(CyvibexController._DoneButton.AnimAnswItemsIe(poss, sizes, sprObjs[0].transform.parent));
	
	            CyvibexController._LessonScene.thumbnailsWidget.RefreshAllStatus();
	            if (CyvibexController._DoneButton != null) CyvibexController._DoneButton.DestroyAnswItems();
	        }
		}
    }

    /// <summary>
    /// isEnabledInput gates all of Update; the stored coroutine lets a new call stop the previous
    /// one, so the latest value wins.
    /// </summary>
    bool isEnabledInput = true;
    Coroutine EnabledInputCo;
    public void EnabledInput(bool value) {
        if (EnabledInputCo != null) {
            StopCoroutine(EnabledInputCo);
        }

        EnabledInputCo = StartCoroutine(EnabledInputIe(value));
    }

    /// <summary>
    /// Disabling waits one frame before applying, while enabling applies at once.
    /// </summary>
    IEnumerator EnabledInputIe(bool value) {
        if (!value) {
            yield return null;
        }
        if (CyvibexController._LessonScene.thumbnailsWidget != null) {
            var lessonScoreStars = TransitionScreen.Instance.lessonScoreStars;
            // Lesson score stars pause with disabled input only while neither lesson info nor
            // results are showing; without a widget only the panel's own flag changes.
            bool toPauseStars = lessonScoreStars != null && !CyvibexController._LessonScene.ShowingLessonInfo() && !CyvibexController._LessonScene.ShowingResult();
            if (toPauseStars) lessonScoreStars.SetPause(!value);
            CyvibexController._LessonScene.thumbnailsWidget.IsEnabledInput = value;
        }
        isEnabledInput = value;
    }

    /// <summary>
    /// Realtime of the last show; SendEventOnHidden needs it above 0, so a hide before any show
    /// sends nothing.
    /// </summary>
    float timeLoaded;
    /// <summary>
    /// Both callbacks hold a single listener: the subscribe methods replace the old one rather than
    /// add to it, and the state callback is static, so it is shared by every panel.
    /// </summary>
    System.Action OnHiddenPanel;
    static System.Action<DraggingHandler.StateOfShow> OnChangeStatePanelEvent;
    /// <summary>
    /// The static listener hears each state first. Hiding turns the backgrounds off, Hidden also
    /// runs the hidden callback, disables input and logs the hide; both remove the stamp, disable
    /// colliders and hide the user name. Shown plays the done effect, enables colliders, logs the
    /// show and shows the user name, and Showing turns the backgrounds on.
    /// </summary>
    void OnChangeStatePanel(DraggingHandler.StateOfShow state) {
        if (OnChangeStatePanelEvent != null)
        {
            OnChangeStatePanelEvent(state);
        }
        if (state == DraggingHandler.StateOfShow.Hiding || state == DraggingHandler.StateOfShow.Hidden)
        {
            if (state == DraggingHandler.StateOfShow.Hidden)
            {
				if(OnHiddenPanel != null){
				    OnHiddenPanel();
                }
                EnabledInput(false);
                SendEventOnHidden();
            }
            else
            {
                SetBgsFade(0, CyvibexController.defaultAnimDuration * 0.6f);
            }
            DestroyDoneStamp();
            if (Collider3d != null)
            {
                Collider3d.enabled = false;
            }
            if (Collider2d != null)
            {
                Collider2d.enabled = false;
            }
            if (User.DisplayUserName) User.ShowUserName(NaviBar.Instance.transform, false);
        }
        else if (state == DraggingHandler.StateOfShow.Shown)
        {
            if (!TransitionScreen.isGameObject || TransitionScreen.Instance.isStampEffect) SetDoneEffect(true);
            if (Collider3d != null)
            {
                Collider3d.enabled = true;
            }
            if (Collider2d != null)
            {
                Collider2d.enabled = true;
            }
            SendEventOnShow();
            if (User.DisplayUserName) User.ShowUserName(NaviBar.Instance.transform, true);
        }
        else if (state == DraggingHandler.StateOfShow.Showing)
        {
            SetBgsFade(1, CyvibexController.defaultAnimDuration * 0.6f);
        }

        // Any state other than Hiding or Hidden closes an open DonePanel over half a second and
        // stops the task's delayed done check, which needs taskScript to be set.
        if (state != DraggingHandler.StateOfShow.Hiding && state != DraggingHandler.StateOfShow.Hidden)
        {
            if (DonePanel.IsInstance) {
                if (!DonePanel.Instance.IsPanelHidden)
                {
                    DonePanel.Instance.HidePanel(0.5f);
                }
            }
            taskScript.StopCheckDoneWithDelayCo();
        }
    }

    /// <summary>
    /// A negative current index means the results screen, sent with taskID "0" and type
    /// "resultsScreen"; menuTimeActive is the absolute realtime, not a duration.
    /// </summary>
    void SendEventOnShow() {
        timeLoaded = Time.realtimeSinceStartup;
        string taskID = "0", taskType = "";
        int currIdx = lesson.GetCurrentTaskIndex();
        if (currIdx > -1)
        {
            var taskData = lesson.GetTaskByIndex(currIdx);
            if (taskData != null)
            {
                taskID = taskData.taskId.ToString();
                taskType = taskData.type;
            }
        }
        else taskType = "resultsScreen";

        string naviPanelShown = "naviPanelShown";
        var param = new Dictionary<string, object>();
        param.Add("lessonID", lesson.number.ToString());
        param.Add("taskID", taskID);
        param.Add("taskType", taskType);
        param.Add("menuTimeActive", timeLoaded);
        Main.SendEvent(naviPanelShown, param);
    }

    /// <summary>
    /// Sends how long the panel was open: shown at 12.5 s and hidden at 20 s gives 7.5.
    /// </summary>
    void SendEventOnHidden() {
        if (timeLoaded > 0) {
            string naviPanelHidden = "naviPanelHidden";
            var param = new Dictionary<string, object>();
            param.Add("menuTimeOpen", Time.realtimeSinceStartup - timeLoaded);
            Main.SendEvent(naviPanelHidden, param);
        }
    }

    /// <summary>
    /// ShowStamp creates these buttons; DestroyDoneStamp destroys the stamp and both buttons and
    /// nulls each field so ShowStamp can build them again.
    /// </summary>
    ButtonS_UI replayButtonScript,  shareButtonScript; 
    void DestroyDoneStamp() {
        if (shareButtonScript != null)
        {
            Destroy(shareButtonScript.gameObject);
            shareButtonScript = null;
        }
        if (replayButtonScript != null)
        {
            Destroy(replayButtonScript.gameObject);
            replayButtonScript = null;
        }
        if (doneStamp != null)
        {
            Destroy(doneStamp);
            doneStamp = null;
        }
    }

    public void SetDoneEffect(bool isEffect) {
        ShowThumbsBackGrd(isEffect);
    }

    /// <summary>
    /// Acts only for a Done task. The icon shrinks from scale 100 to 1 over 0.2 s, shakes for 0.2 s
    /// and is then set back to exactly 1 so the shake leaves no scale offset. Buttons are built
    /// only when missing, so repeated calls create no duplicates: replay on the left at (-125, 309)
    /// and share on the right at (125, 309), with the share type taken from the platform.
    /// </summary>
    void ShowStamp(bool isEffect) {
        if (taskScript != null && taskScript.CurrStatus == Cyvibex.Models.Results.TaskResult.Status.Done) {
            if (doneStamp == null) {
                doneStamp.transform.SetParent(transform);
                doneStamp.transform.localPosition = new Vector3(0, 413f, -1);
            }

            if (isEffect) {
                var doneIconTrf = doneStamp.transform.Find("doneIcon");
                doneIconTrf.localScale = new Vector3(100, 100, 1);
                doneIconTrf.DOScale(1, 0.2f).SetEase(Ease.OutCubic).OnComplete(()=> {
                    doneIconTrf.DOShakeScale(0.2f, 1, 10).OnComplete(() => {
                        doneIconTrf.localScale = new Vector3(1, 1, 1);
                    });
                });
            }

            if (replayButtonScript == null)
            {
                var buttonSize = new Vector2(70f, 70f);
                Vector3 posBtn1 = new Vector3(-125f, 309f, -CyvibexController.padding);
                var col = ButtonS_UI.CreateButtonS(transform, posBtn1, CyvibexController.ButtonTypes.Replay, buttonSize, CyvibexController.ButtonColors.Red);
                replayButtonScript = col;
            }

            if (shareButtonScript == null)
            {
                Vector3 posBtn1 = Vector3.zero;
                CyvibexController.ButtonTypes shareType = PlatformAPIs.ShareButtonType;
                shareButtonScript = ButtonS_UI.CreateButtonS(transform, posBtn1, shareType, CyvibexController.ButtonColors.Red);
                var nextTaskButtonType = ButtonS_UI.buttonTypes[shareType];
                posBtn1 = new Vector3(125f, 309f, -CyvibexController.padding);
                shareButtonScript.transform.localPosition = posBtn1;
                DoPingPongShareButton(true);
            }
        }
    }

    public void SubscribeOnHiddenPanelEvent(System.Action callback) {
        OnHiddenPanel = callback;
    }

    public static void SubscribeOnChangeStateEvent(System.Action<DraggingHandler.StateOfShow> callback) {
        OnChangeStatePanelEvent = callback;
    }
    
    /// <summary>
    /// Hides only if the panel still exists and is shown, so one closed or destroyed during the
    /// wait is left alone; this != null uses Unity's destroyed-object check.
    /// </summary>
    IEnumerator HideWithDelay(float delay = 0.5f) {
        yield return new WaitForSeconds(delay);

        if (gameObject != null && this != null && IsPanelShown) {
            HidePanel(0.5f);
        }
    }

    /// <summary>
    /// Syncs the thumbnails and backgrounds to the current task before the open animation starts.
    /// </summary>
    public override void ShowPanel(float duration = CyvibexController.defaultAnimDuration)
    {
        if (lesson != null) ThumbnailSetByTaskIdx(lesson.GetCurrentTaskIndex(), true);
        base.ShowPanel(duration);
    }

    public override void HidePanel(float duration = CyvibexController.defaultAnimDuration)
    {
        base.HidePanel(duration);
    }

    /// <summary>
    /// True starts the share button pulsing with 0.6, false stops it; no-op without the button.
    /// </summary>
    public void DoPingPongShareButton(bool value) {
        if (shareButtonScript == null) return;
        if (value)
        {
            shareButtonScript.DoPingPong(0.6f);
        }
        else {
            shareButtonScript.StopPingPong(true);
        }
    }

    /// <summary>
    /// thumbDragAreaName is passed both to the scrolling widget and to DragController, so both
    /// refer to the same area.
    /// </summary>
    string nameForDrag = "NaviPanelOverlay";
    string thumbDragAreaName = "thumbDragArea";
    /// <summary>
    /// Last seen strip x, so the backgrounds move only when the strip has actually moved.
    /// </summary>
    float posXlast;
    int selectedIdx = -1;
    /// <summary>
    /// Runs only while input is enabled: converts the pointer to world space with the main camera,
    /// feeds the drag handler, polls button releases, replay first in a frame, and mirrors strip
    /// movement onto the backgrounds.
    /// </summary>
    void Update()
    {
        if (isEnabledInput)
        {
            Vector3 pos = CyvibexController.mainCamera.ScreenToWorldPoint(InputS.mousePosition);
            DragController(pos, nameForDrag, thumbDragAreaName);

            if (replayButtonScript != null && replayButtonScript.IsUpCheckOnce)
            {
                CyvibexController._LessonNavigation.ShowReplayDialog();
            }
            else if (shareButtonScript != null && shareButtonScript.IsUpCheckOnce)
            {
                taskScript.ShowShareDialogForPicture(new Bounds(), false);
            }


            if (thumbDragArea != null)
            {
                float posX = thumbDragArea.localPosition.x;
                if (posXlast != posX)
                {
                    posXlast = posX;
                    // With strip x 150, shift 50 and coefficient 2 the background group goes to x
                    // 200.
                    float position = (posX - thumbBackGrdPosShift) * thumbBackGrdCoef;
                    DragBackGrd(position);
                }
            }
        }
    }

    /// <summary>
    /// Only scroll mode moves the group, which must exist by then.
    /// </summary>
    public void DragBackGrd(float posX) {
        if (isBackGrdScroll)
        {
            Vector3 lpos = backGrdsGroupObj.transform.localPosition;
            lpos.x = posX;
            backGrdsGroupObj.transform.localPosition = lpos;
        }
    }
}
