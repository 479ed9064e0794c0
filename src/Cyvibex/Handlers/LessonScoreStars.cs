/*
 * Builds and drives a row-wrapped strip of task markers (stars) for the current lesson, plus a
 * slide-in panel of bonus markers. CreateInstance calls CreateObj once. CreateObj lays out one
 * marker per starred task, draws a connecting line for each row, creates the selector sprite, and
 * then calls SetStatuses. SetStatuses reads each task's result to set marker status and lock
 * state, recolours the row lines, picks the first not-done marker and sets isLoaded. Update then
 * handles dragging of the bonus panel and an idle hand-helper animation, and it stays idle until
 * loading finishes and while paused.
 */
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using Cyvibex.Common;
using Cyvibex.Models.Results;
using Cyvibex.Models.Tasks;
using Cyvibex.Utils;
using static Cyvibex.TaskScripts.Common.TaskUtils;
using Cyvibex.L10n;

namespace Cyvibex.Handlers {
    /// <summary>
    /// Here can be shown score stars:
    ///   - lesson main panel (navigation panel)
    ///   - bottom area during lesson navigation (navigation cube)
    /// </summary>
    public class LessonScoreStars : CyvibexController {

        /// <summary>
        /// Easing used for the 0.3 second slide of the bonus panel when a drag is released.
        /// </summary>
        public DG.Tweening.Ease easeTest = Ease.InOutSine;

        /// <summary>
        /// Lesson task index (not marker index) of the marker most recently navigated to; -1 means
        /// none, so the next click on any unlocked marker navigates.
        /// </summary>
        int taskIdxLast = -1;
        /// <summary>
        /// Z used whenever the selector is placed over a marker, so it keeps its own depth relative
        /// to the star.
        /// </summary>
        public float selectorZPos = -0.5f;
        private Lesson lesson;
        /// <summary>
        /// Main markers in layout order; marker i stands for lesson task tasksHasStarsIdxs[i], so
        /// list position and lesson task index differ.
        /// </summary>
        readonly List<TaskNaviStar> taskNaviStars = new List<TaskNaviStar>();
        /// <summary>
        /// Bonus-panel markers, one per visible optional task that has no star, filled by
        /// CreateOptionalTasksPanel.
        /// </summary>
        List<TaskNaviStar> optTaskNaviStars = new List<TaskNaviStar>();

        /// <summary>
        /// Ring drawn over the chosen marker; created scaled near zero so it stays invisible until
        /// MoveSelectorMarker scales it up.
        /// </summary>
        private SunSprite selector;
        private Vector3 posMouse;
        /// <summary>
        /// Becomes true only at the end of SetStatuses; until then Update does nothing.
        /// </summary>
        private bool isLoaded;
        /// <summary>
        /// When true, Update skips all work and SetStatuses stops the first-not-done marker's
        /// animation.
        /// </summary>
        private bool _pause;
        /// <summary>
        /// Container for the background panel, markers, lines and bonus panel; the bonus panel is
        /// parented under it.
        /// </summary>
        private GameObject lessonScoreStars;

        [HideInInspector]
        public State state = State.Hidden;
        public enum State {
            Hidden,
            Showing,
            Shown,
            Hiding
        }
        /// <summary>
        /// Lets AnimHelperShow point the hand at the home button in auto-test when no marker is
        /// suggested.
        /// </summary>
        private bool isDisplayLessonInfo;
        /// <summary>
        /// Task id the hand helper should point at right away; 0 means none. CreateObj clears it
        /// when the lesson has no such task, AnimHelperUpdate clears it after use, and OnDestroy
        /// clears it as well.
        /// </summary>
        public static int jumpToTaskId = 0;
        /// <summary>
        /// Width and height of the marker area after CreateInstance shrinks the width to 93%.
        /// </summary>
        private Vector2 _size;
        /// <summary>
        /// One entry per layout row, giving its first marker, marker count and line, used by
        /// SetStatuses to colour each line.
        /// </summary>
        private List<RowInfo> rowInfo = new List<RowInfo>();
        /// <summary>
        /// Local x of the bonus panel when fully shown (centred, 0).
        /// </summary>
        private float shownPanelXpos;
        /// <summary>
        /// Local x that puts the bonus panel just off the right edge of the screen.
        /// </summary>
        private float hiddenPanelXpos;
        /// <summary>
        /// True from a press on the bonus panel or its icon until the release.
        /// </summary>
        private bool dragBegan;
        /// <summary>
        /// True once the pointer has moved past the drag threshold; it is only reset on release.
        /// </summary>
        private bool isDragging;
        /// <summary>
        /// Offset between the pointer and the panel's world x at press time, so the panel does not
        /// jump under the pointer.
        /// </summary>
        private float dragObjShiftPosX;
        /// <summary>
        /// Press x minus current x; a positive value means the pointer moved left, which opens the
        /// panel on release.
        /// </summary>
        private float mouseDragShiftX;
        /// <summary>
        /// Pointer x at press time, the reference for mouseDragShiftX.
        /// </summary>
        private float mouseDragStartedPosX;

        /// <summary>
        /// Set by HighlightTaskMarker and compared in AnimHelperUpdate, so the helper does not
        /// point at what is already selected.
        /// </summary>
        private int selectedIdx = -1;

        // Optional task panel - end
        private int[] tasksHasStarsIdxs;
        /// <summary>
        /// Bonus panel quad; it exists only when CreateInstance asked for it and star tasks exist.
        /// </summary>
        private GameObject optionalTasksPanel;
        /// <summary>
        /// Marker index (not lesson index) of the first marker not in Done status, or -1 when every
        /// marker is done.
        /// </summary>
        private int iFirstNotDoneTaskIdx;
        /// <summary>
        /// Task id of that same first not-done marker, or -1.
        /// </summary>
        private int iFirstNotDoneTaskId = -1;

        // Animation helper - start
        private float timeSinceLastTouch;
        /// <summary>
        /// Time.time when the helper was last shown or hidden; gates both the escalating show delay
        /// and the 4 second auto-hide.
        /// </summary>
        private float timeSinceLastHelper;
        /// <summary>
        /// True while the hand helper animation is on screen.
        /// </summary>
        private bool helperShown;
        /// <summary>
        /// Index into helperShowDelays; it grows after each shown hint and stops at the last entry.
        /// </summary>
        private int helperShowDelaysIdx;
        /// <summary>
        /// Seconds to wait after the previous hint before the next one: 3, then 5, 7, 10, and 20
        /// for every hint after that.
        /// </summary>
        private static readonly float[] helperShowDelays = new [] { 3f, 5f, 7f, 10f, 20f };
        /// <summary>
        /// True when the helper was started by jumpToTaskId; the hint then shows without waiting
        /// for idle time and uses a shorter animation.
        /// </summary>
        private bool jumpingToTask;
        // Animation helper - end

        /// <summary>
        /// Number of star markers.
        /// </summary>
        public int scoreStarsCount => taskNaviStars.Count;
        /// <summary>
        /// Stars area size as stored by CreateObj; it stays zero if the lesson has no starred
        /// tasks.
        /// </summary>
        public Vector2 Size => _size;

        /// <summary>
        /// Create instance of this object.
        /// </summary>
        /// <param name="parentTrf">Parent transform.</param>
        /// <param name="pause">If true, star area will not be updated and statuses will not be set.</param>
        /// <param name="isOptPanel">Optional panel will be created if set.</param>
        /// <param name="starsAreaSize">Width and height of star area.</param>
        public static LessonScoreStars CreateInstance(
            Transform parentTrf, 
            bool isDisplayLessonInfo, 
            bool pause, 
            bool isOptPanel, 
            Vector2 starsAreaSize,
            Vector3 localPos)
        {
            // Builds the host object under the given parent. CreateObj runs before
            // isDisplayLessonInfo is assigned, so code reached from CreateObj sees the field's
            // default value.
            var gameObject = new GameObject("LessonScoreStars");
            gameObject.transform.SetParent(parentTrf);
            gameObject.transform.localPosition = localPos;

            var scoreStars = gameObject.AddComponent<LessonScoreStars>();
            // Only the width is reduced to 93%. For example, a 1000 x 200 area becomes 930 x 200.
            scoreStars.CreateObj(pause, isOptPanel, starsAreaSize * new Vector2(0.93f, 1.0f));
            scoreStars.isDisplayLessonInfo = isDisplayLessonInfo;
            return scoreStars;
        }

        public bool IsLoaded() => isLoaded;

        /// <summary>
        /// Get all stars with status "done".
        /// </summary>
        /// <returns></returns>
        public List<TaskNaviStar> GetItemsWthDoneStatus() {
            // Linear scan; returns a new list each call, empty when no marker is done.
            return taskNaviStars.FindAll(item => item.Status == TaskNaviStar.State.Done);
        }

        /// <summary>
        /// Set item selectors and star animation active or inactive.
        /// </summary>
        /// <param name="enable"></param>
        public void SetPause(bool enable) {
            // Stored before the loaded check, so a pause set during creation still reaches
            // SetStatuses, which reads _pause.
            _pause = enable;
            if (IsLoaded()) {
                foreach (var item in taskNaviStars) {
                    // star animation
                    item.Paused = _pause;
                }
            }
        }

        void Update() {
            // Loading Resources
            // =================
            // Loading process can not be initiated if other loading process is running. 
            // That is why we must not initiate loader from Start method.
            if (mainScript.IsLoadingProcessActive() || isLoaded == false || _pause) {
                return;
            }
            // Drag handling runs every frame; optionalTaskPanelDrag itself does not check that the
            // bonus panel exists.
            if (optTaskNaviStars != null) {
                optionalTaskPanelDrag();
            }

            // Hand-helper timing runs after drag handling, so a touch in this frame already resets
            // the idle timer.
            AnimHelperUpdate();
        } //Update

        /// <summary>
        /// App main object calls this function from logic Update or LateUpdate, then this script updates chat alert bubbles of task markers. 
        /// </summary>
        public void CheckChatNewMessages() {
            // Works only when the lesson has chat and the user has stored state for this lesson's
            // task states; otherwise nothing changes.
            if (lesson != null && lesson.HasChat && User.LessonStates != null && User.LessonStates.ContainsKey(lesson.number) && User.LessonStates[lesson.number].taskStates != null) {
                foreach (var kvp in User.LessonStates[lesson.number].taskStates) {
                    // Task states are keyed by task id, so each one is matched to a marker by
                    // TaskId; states without a marker are skipped.
                    var iMarker = taskNaviStars.FindIndex(s => s.TaskId == kvp.Key);
                    if (iMarker >= 0) {
                        // The alert shows when the teacher's update value is greater than the
                        // student's last-viewed value for that task.
                        taskNaviStars[iMarker].ShowCounter(0, kvp.Value.teacherUpdated > kvp.Value.studentViewed);
                    }
                }
            }
        }

        /// <summary>
        /// Set bonus tasks panel position.
        /// </summary>
        void optionalTaskPanelDrag() {
            // Read once per frame and reused for the press, release and move phases below.
            posMouse = InputS.mousePosition;

            // A press starts a drag only if a ray hits a collider whose name contains the panel or
            // icon name; other hits are ignored.
            if (Input.GetMouseButtonDown(0)) {
                RaycastHit[] hits = Physics.RaycastAll(mainCamera.ScreenPointToRay(posMouse), 1000);
                if (hits.Length != 0) {
                    foreach (RaycastHit hit in hits) {
                        if (hit.collider.name.IndexOf("optionalTasksPanel") > -1 || hit.collider.name.IndexOf("optIcon") > -1) {
                            mouseDragStartedPosX = posMouse.x;
                            dragObjShiftPosX = posMouse.x - optionalTasksPanel.transform.position.x;
                            dragBegan = true;
                            // Kills any running slide tween so it does not fight the manual drag.
                            optionalTasksPanel.transform.DOKill(false);
                            break;
                        }
                    }
                }
            }
            // On release, the sign of the last measured shift chooses the direction: moved left
            // opens the panel to x = 0, moved right closes it off-screen. A zero shift leaves the
            // panel where it is.
            if (Input.GetMouseButtonUp(0) && dragBegan) {
                if (mouseDragShiftX > 0) {
                    state = State.Showing;
                    optionalTasksPanel.transform.DOLocalMoveX(shownPanelXpos, 0.3f).SetEase(easeTest).OnComplete(() => {
                        state = State.Shown;
                    });
                }
                if (mouseDragShiftX < 0) {
                    state = State.Hiding;
                    optionalTasksPanel.transform.DOLocalMoveX(hiddenPanelXpos, 0.3f).SetEase(easeTest).OnComplete(() => {
                         state = State.Hidden;
                    });
                }
                // Resets the reference point and ends the press. A real drag returns here so this
                // frame does not measure a new shift.
                mouseDragStartedPosX = posMouse.x;
                dragBegan = false;
                if (isDragging) {
                    isDragging = false;
                    return;
                }
            }
            if (dragBegan) {
                // Example: press at x = 800 and now at x = 600 gives a shift of +200, which is
                // treated as a leftward, opening drag.
                mouseDragShiftX = mouseDragStartedPosX - posMouse.x;
                // if mouse drag is more than 10% of padding and and not outside left edge of screen
                if (Mathf.Abs(mouseDragShiftX) > padding * 0.1f && optionalTasksPanel.transform.localPosition.x > -ScreenWidth / 2) {
                    isDragging = true;
                    // Only the x axis follows the pointer; y and z stay as they are.
                    optionalTasksPanel.transform.position = new Vector3(posMouse.x - dragObjShiftPosX, optionalTasksPanel.transform.position.y, optionalTasksPanel.transform.position.z);
                }
            }
        }

        /// <summary>
        /// This function is called only by scripts and components in lesson scene and only once during lesson navigation (see also RefreshStars).
        /// </summary>
        void CreateObj(bool pause, bool isOptPanel, Vector2 starsAreaSize) {
            // Clears helper state before SetStatuses, which calls AnimHelperInit and then sets
            // jumpingToTask from jumpToTaskId.
            jumpingToTask = false;
            
            isLoaded = false;

            // Every later lookup by task index or id goes through this lesson instance.
            lesson = _LessonScene.lesson;
           // check if task with id jumpToTaskId exists
            if (jumpToTaskId > 0 && lesson.GetTaskIdxByTaskId(jumpToTaskId) == -1) {
                // A jump target that is not in this lesson is dropped, so the helper falls back to
                // its normal suggestion.
                jumpToTaskId = 0;
            }
            // Base marker size in units; the final marker scale is the laid-out template width
            // divided by this 50.
            var taskIcon2WidthHeight = new Vector2(50, 50);

            // create background, if does not exist - BEG
            SunSprite panel = null;
            // Stays empty unless the background is built below, so no markers are created in the
            // other branch.
            GameObject[] markerTemplates = new GameObject[] { };
            if (lessonScoreStars == null) { //if lesson navigation list does not exist, create it
                lessonScoreStars = new GameObject("oScoreStars");
                lessonScoreStars.transform.parent = this.gameObject.transform;
                lessonScoreStars.transform.localPosition = Vector3.zero;

                // backgr create
                tasksHasStarsIdxs = Task.GetTaskHasStarIdxs(lesson.showCantReadHiddenTasks);
                int countTasksHasStar = tasksHasStarsIdxs.Length;
                if (countTasksHasStar == 0) {
                    // With no starred tasks, creation stops here. SetStatuses is never reached, so
                    // isLoaded stays false and Update does nothing.
                    return;
                }
                panel = SunSprite.CreateSpriteFromCollection("ScoreStarsPanel", lessonScoreStars.transform, 
                    starsAreaSize, "FrameCollection", "circleR40", false, true, 0.5f, 1.0f);
                panel.Color = Color.clear;
                panel.transform.localPosition = Vector3.zero;
                // my block: may be needed for optional panel
                _size = starsAreaSize;
                // end my block: may be needed for optional panel

                // Create icon templates
                int totalIconCount = countTasksHasStar % 2 != 0 ? countTasksHasStar + 1 : countTasksHasStar;

                // Horizontal spacing grows with screen width and shrinks as safeAspect grows;
                // vertical spacing is 10% of screen height.
                var padding2 = new Vector2(0.44f / safeAspect * ScreenWidth * 0.01f * 15f, ScreenHeight * 0.01f * 10f);
                var colRowCount = GetOptimalColRowCount(_size, padding2, totalIconCount);
                int rowCountByColRowCount = (int)colRowCount.y;
                int rowLength = (int) colRowCount.x;
                // A short lesson fits on one row: up to 12 markers when safeAspect > 0.55,
                // otherwise up to 10.
                var colCountForShorterPanel = (safeAspect > 0.55f) ? 12 : 10;
                if (totalIconCount <= colCountForShorterPanel) {
                    rowCountByColRowCount = 1;
                    rowLength = totalIconCount;
                } else {
                    rowLength = totalIconCount / rowCountByColRowCount + (totalIconCount % rowCountByColRowCount);
                }
                // Temporary template sprite sized 1.99 x 50 per side; CreatePrefabsInArea copies
                // it into the grid, and it is destroyed right after.
                Component goDummy = SunSprite.CreateSpriteFromCollection("TaskNaviStar_",
                    CyvibexController.objectsTrf, 1.99f * taskIcon2WidthHeight, "FrameCollection", "circleR40", true, false,
                    0f, 1f);
                // create selector
                selector = SunSprite.CreateSpriteFromCollection("Selector", transform,
                    new Vector2(100.0f, 100.0f), "FrameCollection", "circleR40", false, false);
                selector.Color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.LSS_selector];
                // Hidden by scaling instead of deactivating, so the DOScale tweens in
                // MoveSelectorMarker can grow it back.
                selector.transform.localScale = CyvibexController.nearZeroVector;

                markerTemplates = CreatePrefabsInArea(goDummy.gameObject, null,  panel.gameObject,
                    countTasksHasStar, rowLength, rowCountByColRowCount, padding2, -5f, false, Vector3.zero);

                Destroy(goDummy.gameObject); //destroy template
                // backgr create
            } else if (lessonScoreStars.activeSelf == false) {
                lessonScoreStars.SetActive(true);
            }
            // Marker templates exist only when the background was just built; in that case one
            // star is created per template.
            var countTasks = markerTemplates.Length;
            if (countTasks > 0) {
                // Thinner row lines for crowded lessons: width 4 above 20 markers, otherwise 5.
                var lineWidth = countTasks > 20 ? 4 : 5;
                var widthByScene = _LessonScene != null ? _LessonScene.lesson : null;

                //show markers
                var points = new List<Vector3>();
                int rowInfoIdx = 1;
                RowInfo oCurrRowInfo;
                int markersCountOnARow = 0;
                // Rows are found by comparing marker y with this value; a change of y closes the
                // current row.
                float currentRowY = markerTemplates[0].transform.localPosition.y;
                int maxPointCount = 0;

                // The highest point value among starred tasks picks which markers get the
                // MaxPoints look; if every value is 0, no marker does.
                if (widthByScene != null) {
                    for (int i = 0; i < tasksHasStarsIdxs.Length; i++) {
                        var tmpTask = widthByScene.GetTaskByIndex(tasksHasStarsIdxs[i]);
                        if (tmpTask != null && tmpTask.points > maxPointCount) {
                            maxPointCount = tmpTask.points;
                        }
                    }
                }

                for (int i = 0; i < countTasks; i++) {
                    Task t = null;
                    if (widthByScene != null) {
                        t = widthByScene.GetTaskByIndex(tasksHasStarsIdxs[i]);
                    }
                    // Marker type priority: animated story, then tasks whose points equal the
                    // lesson maximum, then chat view, then default.
                    var oStar = new TaskNaviStar((t.isAnimatedStory ? TaskNaviStar.Type.Animation : (maxPointCount > 0 && t.points == maxPointCount) ? TaskNaviStar.Type.MaxPoints : t.viewStr == "chat" ? TaskNaviStar.Type.Chat : TaskNaviStar.Type.Default),
                            lineWidth, taskIcon2WidthHeight, t.taskId, tasksHasStarsIdxs[i], t.points, OnScoreStarClick);
                    oStar.Obj.transform.SetParent(markerTemplates[i].transform.parent);
                    oStar.Obj.transform.localPosition = markerTemplates[i].transform.localPosition;
                    // The template's laid-out width sets the scale. For example, a 75 wide
                    // template gives 75 / 50 = 1.5.
                    oStar.SetScale(Vector3.one * markerTemplates[i].GetComponent<tk2dSlicedSprite>().dimensions.x / taskIcon2WidthHeight.x);
                    // The star takes over the template's parent and position, so the template can
                    // be discarded.
                    Destroy(markerTemplates[i]);
                    taskNaviStars.Add(oStar);

                    // On a row change, the points gathered so far become one line. For example,
                    // with 6 markers per row, at i = 6 the row is recorded as start 0, count 6.
                    if (oStar.Obj.transform.localPosition.y != currentRowY) {   // if row is changed
                        var lineGO = new GameObject("LineRow" + rowInfoIdx.ToString());
                        // Lines for completed rows hang under their own child object, while the
                        // final row's line is drawn straight onto the panel.
                        lineGO.transform.SetParent(panel != null ? panel.transform : this.gameObject.transform);
                        lineGO.transform.localPosition = Vector3.zero;
                        oCurrRowInfo.startFromIdx = i - markersCountOnARow;
                        oCurrRowInfo.count = markersCountOnARow;
                        oCurrRowInfo.lineRenderer = DrawingUtils.DrawLine(lineGO, points, 
                            ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.LSS_uncovered], lineWidth, -1f);
                        rowInfo.Add(oCurrRowInfo);
                        markersCountOnARow = 0;
                        points.Clear();
                        rowInfoIdx++;
                        currentRowY = oStar.Obj.transform.localPosition.y;
                    }
                    markersCountOnARow++;
                    // Collected at the marker's x and y with a fixed z, so the line runs through
                    // the centres of this row's markers.
                    points.Add(new Vector3(oStar.Obj.transform.localPosition.x, oStar.Obj.transform.localPosition.y, -0.1f));
                } // for i
                // The selector is twice the first marker's size times its scale, forming a ring
                // around it.
                selector.Size = 2.0f * taskNaviStars[0].Size * taskNaviStars[0].Obj.transform.localScale.x;
                // Closes the last row, which the loop never closes because no later y change
                // occurs. For example, 14 markers with 2 in the last row give start 12, count 2.
                oCurrRowInfo.startFromIdx = countTasks - markersCountOnARow;
                oCurrRowInfo.count = markersCountOnARow;
                oCurrRowInfo.lineRenderer = DrawingUtils.DrawLine(panel != null ? panel.gameObject : this.gameObject, points,
                    ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.LSS_uncovered], lineWidth, -1f);
                rowInfo.Add(oCurrRowInfo);
                // The panel exists here because markers are only created in the branch that builds
                // it.
                selector.transform.SetParent(panel.transform);
                // The selector starts over the first marker but is still scaled near zero.
                Vector3 selectorPos = taskNaviStars[0].Obj.transform.localPosition;
                selectorPos.z = selectorZPos;
                selector.transform.localPosition = selectorPos;
            }
            // pause statuses is used also in next functions so we cannot pass it in parameter
            SetPause(pause);
            // Sets statuses, finds the first not-done task, marks the object loaded and starts the
            // helper timers.
            SetStatuses();

            if (panel != null && isOptPanel) {
                // The bonus panel height is based on the height of the stars panel collider.
                SetOptionalTasksPanel(panel.GetComponent<BoxCollider>().size.y);
            }
        }

        void SetEvent(int taskIdx)
        {
            // Records navigation only while a task script has a current task.
            var currentTask = lesson.CurrentTaskScript?.CurrentTask;
            if (currentTask != null)
            {

                var linkedTask = lesson.GetTaskByIndex(taskIdx);
                // Clicks on the task already open are not recorded. Otherwise the task id is
                // appended, or the raw index when no task exists at that index.
                if (lesson.GetCurrentTaskIndex() != taskIdx)
                {
                    if(linkedTask != null)
                    {
                        currentTask.historyStr += $"PointClick_id_{linkedTask.taskId};";
                    }
                    else
                    {
                        currentTask.historyStr += $"PointClick_idx_{taskIdx};";
                    }
                }
            }
        }

        /// <summary>
        /// It is called from TaskNaviStar instance constructor.
        /// </summary>
        /// <param name="starIdx">Mark idx</param>
        void OnScoreStarClick(int starIdx) {
            // The callback passes the lesson task index, which is turned back into a position in
            // taskNaviStars here.
            var idxT = taskNaviStars.FindIndex(item => item.TaskIdx == starIdx);
            if (idxT < 0) return;
            if (taskNaviStars[idxT].Unlocked) {
                var idxS = taskNaviStars[idxT].TaskIdx;
                // Navigation happens only when the clicked task differs from the last one
                // navigated to; a repeat click only moves the selector.
                if (idxS != taskIdxLast) { // clicked task of task navigation marker is changed
                    _LessonNavigation.GoToTask(idxS);
                    taskIdxLast = idxS;
                    HighlightItemByIdx(idxT);
                    SetEvent(idxT);
                } else { // clicked task of task navigation marker is not changed
                    MoveSelectorMarker(idxT);
                }
            } else {
                // Finishes any running tween on the marker first, so repeated clicks on a locked
                // marker do not stack shakes on a half-scaled star.
                taskNaviStars[idxT].Obj.transform.DOComplete(false);
                taskNaviStars[idxT].Obj.transform.DOShakeScale(0.6f, 0.5f, 10, 90, true).OnComplete(() => {
                    taskNaviStars[idxT].SetAnimation(false);
                });
            }
        } //OnScoreStarClick

        void OnOptionalScoreStarClick(int starIdx) {
            var idxT = optTaskNaviStars.FindIndex(item => item.TaskIdx == starIdx);
            if (idxT < 0) return;
            // Bonus markers open when unlocked, or always in developer or teacher mode. Unlike the
            // main markers, this path never updates taskIdxLast.
            if (optTaskNaviStars[idxT].Unlocked || Settings.DeveloperMode || CyvibexController.IsTeacherMode) {
                var idxS = optTaskNaviStars[idxT].TaskIdx;
                if (idxS != taskIdxLast) { // clicked task of task navigation marker is changed
                    _LessonNavigation.GoToTask(idxS);
                } else { // clicked task of task navigation marker is not changed
                    MoveSelectorMarker(idxT);
                }
            } else {
                optTaskNaviStars[idxT].Obj.transform.DOComplete(false);
                optTaskNaviStars[idxT].Obj.transform.DOShakeScale(0.6f, 0.5f, 10, 90, true).OnComplete(() => {
                    optTaskNaviStars[idxT].SetAnimation(false);
                });
            }
        } //OnOptionalScoreStarClick

        /// <summary>
        /// Called for second and other navigations of a lesson.
        /// </summary>
        public void RefreshStars(
            Transform parentTrf,
            Vector3 starsAreaLocalPos,
            bool isPause
        ) {
            // Reuses the markers built by CreateObj and only moves the object and re-reads
            // results, so the layout is not rebuilt.
            transform.SetParent(parentTrf);
            transform.localPosition = starsAreaLocalPos;
            SetPause(isPause);
            SetStatuses();

            // Reset after SetStatuses so the first click after a refresh always navigates, even on
            // the previously chosen task.
            taskIdxLast = -1;
        }

        void SetOptionalTasksPanel(float scoreStarsAreaHeight) {
            optionalTasksPanel = CreateOptionalTasksPanel(scoreStarsAreaHeight);
        }

        GameObject CreateOptionalTasksPanel(float scoreStarsAreaHeight) {
            // create icon
            GameObject optBut = SunSprite.CreateSpriteFromCollection("optIcon", null, Vector2.one * 128, "FrameCollection", "score_frame", 
                true, false, 0.5f, 1f).gameObject;
            // The icon's size drives the panel height, the text box size and the icon placement
            // below.
            var buttonWidthHeight = optBut.GetComponent<tk2dSlicedSprite>().dimensions;

            // create texture
            var myTexture = new Texture2D(4, 4);
            // A 4 x 4 texture filled with black at 60% alpha; point filtering keeps it a flat tint
            // when stretched across the panel.
            myTexture.filterMode = FilterMode.Point;
            var colors = new Color[16];
            for (int i = 0; i < colors.Length; i++) {
                colors[i] = new Color(0f, 0f, 0f, 0.6f);
            }
            myTexture.SetPixels(colors);
            myTexture.Apply();

            //create panel for bonus tasks
            var panelHeight = scoreStarsAreaHeight + padding + buttonWidthHeight.y;
            var panelWidthHeight = new Vector2(ScreenWidth + padding, panelHeight);
            GameObject panel = CreateSpriteQuad(myTexture, panelWidthHeight);
            panel.name = "optionalTasksPanel";
            panel.transform.SetParent(lessonScoreStars.transform);

            // Places the panel's bottom edge on top of the navigation bar: centre y = bottom of
            // screen + bar height + half the panel height.
            float panelYpos = -ScreenHeight / 2f + GetNaviBarHeight() + panelHeight / 2f;
            panel.transform.localPosition = new Vector3(0f, panelYpos, -10f);

            // The collider matches the quad so the press raycast in optionalTaskPanelDrag can hit
            // it by name.
            panel.AddComponent<BoxCollider>().size = panelWidthHeight;

            //icon to left edge of panel
            optBut.transform.SetParent(panel.transform);
            // The icon sits centred on the panel's left edge, half outside it, aligned with the
            // panel's top edge.
            optBut.transform.localPosition = new Vector3(-panelWidthHeight.x / 2f, (panelWidthHeight.y / 2f) - (buttonWidthHeight.y / 2f), -10f);

            var isText = UTextCreate.CreateUiTextGO(panel, "panelText", true);
            isText.alignment = TextAnchor.MiddleCenter;
            isText.TextContainerSize = new Vector2(ScreenWidth - buttonWidthHeight.x, buttonWidthHeight.y * 0.5f);
            // The label is centred in the panel, shifted right by padding, on the same y as the
            // icon.
            isText.rectTransform.localPosition = new Vector3(0f + padding, optBut.transform.localPosition.y, -1f);

            isText.FontSize(40, 15);
            isText.SetShadow(ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.Black], Vector2.zero);
            isText.color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.White];
            isText.text = Localization.Translate("BonusGame");

            // create stars for bonus tasks
            int optCount = 0, j = -1;
            for (int i = 0; i < lesson.TaskCount; i++) {
                Task tmpTask = lesson.GetTaskByIndex(i);
                if (tmpTask.isOptional == true && tmpTask.isVisible == true) {
                    optCount++;
                }
            }
            
            // k counts the starred tasks seen so far in lesson order; it stays -1 until the first
            // one.
            var k = -1;
            var counter = 0;
            var padding2 = 0.4f;
            for (int i = 0; i < lesson.TaskCount; i++) {
                Task tmpTask = lesson.GetTaskByIndex(i);
                // Starred tasks belong to the main strip; only visible optional tasks without a
                // star get bonus markers.
                if (tmpTask.HasStar) {
                    k++;
                    continue;
                } else if (tmpTask.isOptional == false || tmpTask.isVisible == false) {
                    continue;
                }
                // The bonus marker's index is the lesson task index.
                var oStar = new TaskNaviStar(TaskNaviStar.Type.Default, 5f, new Vector2(50f, 50f), tmpTask.taskId, i, tmpTask.points, OnOptionalScoreStarClick);
                oStar.Obj.transform.SetParent(panel.transform);

                // The bonus star's size follows the latest preceding main marker, or the first
                // marker if none precedes it, shrunk to 40%.
                var starBaseScale = taskNaviStars[Mathf.Max(k, 0)].Obj.GetComponent<tk2dBaseSprite>().scale.x;
                oStar.SetScale(Vector3.one * starBaseScale * padding2);
                var starNewPos = oStar.Obj.transform.position;
                // Lifts the star in world space by half its collider height plus padding, above
                // the panel's centre line.
                starNewPos.y += oStar.Obj.GetComponent<BoxCollider>().size.y/2 + padding;
                oStar.Obj.transform.position = starNewPos;

                var starNewPosL = oStar.Obj.transform.localPosition;
                starNewPosL.z = -1f;
                // j is fixed at -1, so this extra right shift applies only when no starred task
                // comes before this optional task.
                if (k == j) {
                    starNewPosL.x += oStar.Size.x * padding2 + padding;
                }
                oStar.Obj.transform.localPosition = starNewPosL;

                optTaskNaviStars.Add(oStar);
                counter++;
            }
            // end create stars for bonus tasks

            hiddenPanelXpos = ScreenWidth / 2f + panelWidthHeight.x / 2f;
            shownPanelXpos = 0f;
            panel.transform.localPosition = new Vector3(hiddenPanelXpos, panelYpos, -10f);
            return panel;
        }

        /// <summary>
        /// Show star marker as selected with selector marker showing.
        /// </summary>
        public void HighlightItemByTaskIdx(int taskIdx) {
            // Converts a lesson task index to a marker position; unknown indices change nothing.
            var idxS = taskNaviStars.FindIndex(item => item.TaskIdx == taskIdx);
            if (idxS >= 0) {
                HighlightItemByIdx(idxS);
            }
        }

        void HighlightItemByIdx(int selectIdx) {
            for (int i = 0; i < taskNaviStars.Count; i++) {
                // Exactly one marker ends up highlighted, or none when selectIdx is out of range.
                taskNaviStars[i].Highlighted = (i == selectIdx);
            }
        }

        public void MoveSelectorMarker(int taskIdx) {
            // The argument is matched against each marker's lesson task index.
            var i = taskNaviStars.FindIndex(item => item.TaskIdx == taskIdx);
            if (i >= 0) {
                var newPos = taskNaviStars[i].Obj.transform.localPosition;
                newPos.z = selectorZPos;
                // Both tweens last 0.3 s and run together; z is forced to selectorZPos.
                selector.transform.DOScale(Vector3.one, 0.3f);
                selector.transform.DOLocalMove(newPos, 0.3f);
            } else {
                // No matching marker: the selector shrinks to near zero instead of being
                // deactivated.
                selector.transform.DOScale(nearZeroVector, 0.3f);
            }
        }

        /// <summary>
        /// Highlights the marker of the given task and removes the highlight from all other markers.
        /// </summary>
        /// <param name="taskIdx"> </param>
        /// <param name="isScoreAnim"> </param>
        /// <param name="isScaleOnSelect"> </param>
        public void HighlightTaskMarker(int taskIdx, bool isScoreAnim = true, bool isScaleOnSelect = false) {
            foreach (var oStar in taskNaviStars) {
                if (oStar.TaskIdx == taskIdx) {
                    // Both fields store the lesson task index, so a later click on this marker
                    // only moves the selector.
                    selectedIdx = oStar.TaskIdx;
                    taskIdxLast = oStar.TaskIdx;
                    oStar.Highlighted = true;
                    continue;
                }

                oStar.Highlighted = false;
            }
        }

        static float LessIfTest(float x)
        {
            // Only accelerated auto-tests shorten durations: to 24%, but not below 0.12 s. For
            // example, 2 s becomes 0.48 s, and 0.3 s becomes 0.12 s.
            if (Settings.AutoTest && Settings.AccelerateTest)
            {
                return Mathf.Max(0.12f, x * 0.24f);
            }
            return x;
        }

        public int DoneTasksCount => taskNaviStars.FindAll(item => item.Status == TaskNaviStar.State.Done).Count;

        /// <summary>
        /// Updates the status, lock state and highlight of a task marker in the navigation bar.
        /// Returns true if the task result has a status set.
        /// </summary>
        private bool UpdateTaskMarkerWithTask(Task t, bool prevTaskDone = false, int markerIdx = -1) {
            // Out-of-range markers return false, which SetStatuses passes on as "previous not
            // done" to the next marker.
            if (markerIdx < 0 || markerIdx >= taskNaviStars.Count) {
                return false;
            }
            // A null result means the task was never opened; a non-null result gives Done or
            // FullyViewed.
            TaskResult task = LessonResult.GetTaskResult(t);

            bool toggle = false;
            if (task != null) {
                if (task.IsDone())
                {
                    taskNaviStars[markerIdx].SetStatus(TaskNaviStar.State.Done);
                }
                else
                {
                    taskNaviStars[markerIdx].SetStatus(TaskNaviStar.State.FullyViewed);
                }
                // The return value only says whether the result status is above zero; SetStatuses
                // uses it to unlock the next marker.
                if (task.status > 0) {
                    toggle = true;
                }
            } else {
                // grey marker (new)
                if (markerIdx == 0) {
                    taskNaviStars[markerIdx].Unlocked = true;
                    taskNaviStars[markerIdx].SetStatus(TaskNaviStar.State.FullyViewed);
                } else {
                    // Later unopened markers unlock when the previous marker's result had a
                    // status, the lesson allows any order, or developer or teacher mode is on.
                    var unlocked = prevTaskDone || lesson.completionOreder == Lesson.CompletionOrder.AnyTask || Settings.DeveloperMode || IsTeacherMode;
                    taskNaviStars[markerIdx].Unlocked = unlocked;
                    taskNaviStars[markerIdx].SetStatus(unlocked ? TaskNaviStar.State.Visible : TaskNaviStar.State.New);
                } //if
            }

            // Highlight is only switched on here, never off, so highlights set elsewhere remain.
            var current = Task.CurrentTask;
            if (current != null && current.taskId == taskNaviStars[markerIdx].TaskId) {
                taskNaviStars[markerIdx].Highlighted = true;
            }
            return toggle;
        } //UpdateTaskMarkerWithTask

        public int FirstNotDoneTaskIdx
        {
            get
            {
                // Converts the stored marker position to a lesson task index, returning -1 when
                // nothing is pending or before any layout exists.
                if (iFirstNotDoneTaskIdx < 0 || iFirstNotDoneTaskIdx >= tasksHasStarsIdxs.Length)
                {
                    return -1;
                }

                return tasksHasStarsIdxs[iFirstNotDoneTaskIdx];
            }
        }

        public int FirstNotDoneTaskId => iFirstNotDoneTaskId;

        /// <summary>
        /// Set marker statuses and find the first not done task.
        /// </summary>
        public void SetStatuses() {
            int oFirstNotDoneTaskIdx = -1;
            int oFirstNotDoneTaskId = -1;
            // Starts true, but the first marker does not use it: it unlocks through the markerIdx
            // == 0 rule instead.
            bool prevTaskDone = true;

            for (int i = 0; i < taskNaviStars.Count; i++) {
                Task t = lesson.GetTaskByIndex(taskNaviStars[i].TaskIdx);
                if (t != null) {
                    // Each marker's result feeds the next marker's unlock decision, so markers
                    // must be processed in order.
                    prevTaskDone = UpdateTaskMarkerWithTask(t, prevTaskDone, i);
                    // The first marker not in Done status, whether locked or not, becomes the
                    // suggested next task.
                    if (taskNaviStars[i].Status != TaskNaviStar.State.Done) {
                        if (oFirstNotDoneTaskIdx == -1) {
                            oFirstNotDoneTaskIdx = i;
                        }
                        if (oFirstNotDoneTaskId == -1) {
                            oFirstNotDoneTaskId = taskNaviStars[i].TaskId;
                        }
                    }
                }
            } // for

            if (this.rowInfo.Count > 0) {
                foreach (var oRowInfo in rowInfo) {
                    var colors = new List<Color>();
                    var positions = new List<float>();
                    // Up to 8 gradient keys per row line. Example: count 10 gives a step of 10 / 8
                    // = 1 by integer division, so keys come from markers 0 to 7 at positions 0,
                    // 0.1 ... 0.7. Example: count 3 gives keys at 0, 0.33 and 0.67.
                    int gradientKeyCount = Mathf.Clamp(oRowInfo.count, 1, 8);
                    for (int t = 0; t < gradientKeyCount; t++) {
                        var taskIdx = oRowInfo.startFromIdx + t * (oRowInfo.count / gradientKeyCount);
                        if (taskIdx < taskNaviStars.Count) {
                            TaskNaviStar.State taskStatus = taskNaviStars[taskIdx].Status;
                            positions.Add((float)t * (oRowInfo.count / gradientKeyCount) / oRowInfo.count);
                            // A segment is green once its marker is anything other than New, and
                            // stays in the uncovered colour while locked and unopened.
                            colors.Add(ColorUtils.cyvibexColors[
                                taskStatus != TaskNaviStar.State.New 
                                    ? CyvibexController.CyvibexColors.OverlayGreenBg 
                                    : CyvibexController.CyvibexColors.LSS_uncovered]);
                        }
                    }
                    DrawingUtils.SetLineColors(oRowInfo.lineRenderer, colors, positions);
                }
            }

            if (taskNaviStars != null && taskNaviStars.Count > 0) {
                if (_pause == true) {
                    // While paused, only the previously animated marker is stopped; no new
                    // animation starts.
                    if (iFirstNotDoneTaskIdx >= 0) {
                        taskNaviStars[iFirstNotDoneTaskIdx].SetAnimation(false);
                    }
                } else {
                    // The old first-not-done marker is stopped only when the choice moved, so an
                    // unchanged marker keeps animating without a restart.
                    if (iFirstNotDoneTaskIdx >= 0 && iFirstNotDoneTaskIdx != oFirstNotDoneTaskIdx) {
                        taskNaviStars[iFirstNotDoneTaskIdx].SetAnimation(false);
                    }
                    if (oFirstNotDoneTaskIdx >= 0) {
                        taskNaviStars[oFirstNotDoneTaskIdx].SetAnimation(true);
                    }
                } //if
            }
            // Stored last, because the animation logic above needs the previous value.
            iFirstNotDoneTaskIdx = oFirstNotDoneTaskIdx;
            iFirstNotDoneTaskId = oFirstNotDoneTaskId;
            isLoaded = true;

            // Every status refresh restarts the helper's timers and escalation.
            AnimHelperInit();
        } //SetStatuses

        /// <summary>
        /// Describes one layout row: its first marker index, its marker count and the line drawn
        /// through it.
        /// </summary>
        struct RowInfo
        {
            public int startFromIdx;
            public int count;
            public LineRenderer lineRenderer;
        }

        private void OnDestroy()
        {
            // Static state would otherwise carry a jump target into the next instance.
            jumpToTaskId = 0;
        }

        int suggestedTaskId() {
            return iFirstNotDoneTaskId;
        }

        int suggestedStar() {
            // Returns the first not-done marker whose task is not on the scene's auto-test skip
            // list, or -1 when none qualifies.
            var selectedStar = -1;
            for (var iMarker = 0; iMarker < taskNaviStars.Count; iMarker++) {
                if (taskNaviStars[iMarker].Status != TaskNaviStar.State.Done) {
                    var tmpTask = lesson.GetTaskByIndex(taskNaviStars[iMarker].TaskIdx);
                    var tmpTaskId = (tmpTask != null) ? tmpTask.taskId : -1;
                    if (!_LessonScene.notDoneTasksAutoTestList.Contains(tmpTaskId)) {
                        selectedStar = iMarker;
                        break;
                    }
                }
            }
            return selectedStar;
        }

        /// <summary>
        /// A marker whose TaskId matches wins; otherwise the general suggestion is used.
        /// </summary>
        int suggestedStarFromTaskId(int taskId) {
            var selectedStar = suggestedStar();
            for (var iMarker = 0; iMarker < taskNaviStars.Count; iMarker++) {
                if (taskNaviStars[iMarker].TaskId == taskId) {
                    selectedStar = iMarker;
                    break;
                }
            }
            return selectedStar;
        }

        void AnimHelperInit() {
            AnimHelperHide();
            // A pending jump target makes the next helper show immediately.
            jumpingToTask = (jumpToTaskId > 0);
            helperShowDelaysIdx = 0;
        }

        void AnimHelperHide() {
            helperShown = false;
            float now = Time.time;
            // Both timers restart, so the next hint waits a full idle period again.
            timeSinceLastHelper = now;
            timeSinceLastTouch = now;
            HandHelper.AnimHelperStop(false);
        }

        void AnimHelperUpdate() {
            // Any touch or held key counts as activity and removes a visible hint.
            if (Input.touchCount > 0 || Input.anyKey) {
                timeSinceLastTouch = Time.time;
                if (helperShown) {
                    AnimHelperHide();
                }
            }

            bool isPopupShown = _LessonScene.ShowingLessonInfo() || _LessonScene.ShowingResult()
                || NaviPanel.IsInstance && NaviPanel.Instance.IsPanelShown;
            // True when no hint panel exists or the existing one is hidden.
            bool isBibleHintShown = BibleHintPanel.IsInstance == false || BibleHintPanel.Instance.IsPanelHidden;

            float now = Time.time;

            // Hints appear only in the lesson scene, only when the popup condition above is true,
            // and only while no hint panel is visible.
            if (helperShown == false && ScenesCtrl.LastActiveScene == ScenesCtrl.SceneEnum.LessonScene
                                      && isPopupShown && isBibleHintShown) {
                // Without a jump target, the user must be idle 3 s and the current escalating
                // delay must have passed. For example, after the first hint, the next needs 5 s
                // since it.
                if (DialogM.isShown() == false
                        && (jumpingToTask || 
                            now > timeSinceLastTouch + helperShowDelays[0]
                              && now > timeSinceLastHelper + helperShowDelays[helperShowDelaysIdx])) {
                    var selectedStar = suggestedStarFromTaskId(jumpToTaskId);
                    // Skips a hint pointing at the marker already selected; the -1 / -1 case still
                    // goes on to AnimHelperShow.
                    if (selectedStar != selectedIdx || (selectedStar == -1 && selectedIdx == -1)) {
                        if (selectedStar >= 0) {
                            timeSinceLastHelper = now;
                            AnimHelperShow(selectedStar);
                        
                            // Escalates the delay only after a hint on a real marker; the last
                            // delay of 20 s then repeats.
                            if (helperShowDelaysIdx < helperShowDelays.Length - 1) {
                                helperShowDelaysIdx++;
                            }
                        } else {
                            timeSinceLastHelper = now;
                            AnimHelperShow(selectedStar);
                        }
                    
                        // A jump target is used once, whether or not a hint was shown.
                        jumpToTaskId = 0;
                    }
                }
            } else if (now > timeSinceLastHelper + 4.0f) {
                AnimHelperHide();
            }
        }

        // Show task stars anims
        bool AnimHelperShow(int id) {
            // No marker to point at: a hint still shows only in auto-test with lesson info
            // enabled, pointing at the home button. Nothing shows while the developer panel is
            // open.
            if (id == -1 && (Settings.AutoTest == false || isDisplayLessonInfo == false)
                         || DevPanel.IsShown)
            {
                return false;
            }
            helperShown = true;
            // Shows the hand first at a fixed off-target position; the animation below then moves
            // it to the target.
            HandHelper.Instance.Show(new Vector3(-100, -100, CyvibexController.handPosZ), Quaternion.identity);

            var isHomeButtAnim = Settings.AutoTest && id == -1 && isDisplayLessonInfo;

            var sharpCursor = isHomeButtAnim ? null : taskNaviStars[id];
            // If isHomeButtAnim is false, HandHelper.Instance object transform position z will be set to 0.
            Vector3 cursorPos = isHomeButtAnim 
                ? _NavigationBar.HomeButtonDefPos : sharpCursor.Obj.transform.position;
            // The target's z is flattened to 0. The second point is half the hand's height lower,
            // giving the motion's end point.
            var cursorPos0 = new Vector3(cursorPos.x, cursorPos.y, 0f);
            var cursorPos1 = cursorPos0;
            cursorPos1.y += -HandHelper.size.y / 2;
            // Jump hints use a shorter script; home-button hints drop the trailing steps of the
            // normal script.
            var anim1 = jumpingToTask ? "move1(0.5);cli(0.2);" 
                : "move1(0.5);clreal(0.1);" + (isHomeButtAnim ? "" : "pause(0.2);move2(0.2)");
            HandHelper.Instance.AnimHelper(cursorPos0, cursorPos1, Vector3.zero, anim1, false, null);

            return true;
        } 
        // Animation helper - end
    } // LessonScoreStars
} // namespace Cyvibex.Handlers
