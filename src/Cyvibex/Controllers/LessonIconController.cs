/*
 * Builds and drives one clickable lesson icon on the home screen: it picks a status for the lesson
 * from scores, purchase, download and publish state, then shows that status, a label, an optional
 * price tag and the icon texture on a per-icon copy of a shared prefab. CreateInstance (or a later
 * SetPrefab) instantiates the visuals and runs the status logic once.
 * TryRenderOrDnldOptimalLessonIcon then loads the best texture on disk and may start a download.
 * UpdateClickIcon is polled for button releases and routes them to IconClicked, which opens,
 * downloads, cancels, buys or announces the lesson. Static members share one prefab, a cached
 * preloaded-archive index and a queue of icon paths still to fetch at the screen's preferred
 * resolution.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Cyvibex.Handlers;
using Cyvibex.L10n;
using Cyvibex.Utils;
using Cyvibex.Common;
using Cyvibex.IO;
using Cyvibex.TaskScripts.Common;
using DG.Tweening;
using Cyvibex.Models;
using Cyvibex.Scenes;

namespace Cyvibex.Controllers
{
    public class LessonIconController : LessonIconBase
    {
        /// <summary>
        /// Used only to name the GameObject, as "Icon_" plus this index.
        /// </summary>
        public int visualIdx = -1;
        /// <summary>
        /// TrySetAvailable compares this with tagName. Lesson-order locking applies only when the
        /// previous lesson is in the same tag.
        /// </summary>
        public string tagNamePrev = string.Empty;
        public string tagName = string.Empty;
        /// <summary>
        /// Set once a texture load has begun, so repeated calls do nothing unless forced.
        /// RemoveTexture clears it so the icon can load again.
        /// </summary>
        public bool loadingStarted;

        #region Private

        private Lesson lesson;
		public int tagIdx;
		public bool isHidden;

        /// <summary>
        /// Cached from the instantiated LessonIconUI in InitObjs. Null until then, which
        /// isFrameInit reports.
        /// </summary>
        private SunSprite frameSpr, labelSpr;
        
        //status sprite object
		Transform statusTrf;

        ButtonS buttonScrt, statusButtonScrt;
        BoxCollider statusCollider ;
        /// <summary>
        /// Icon sprite size from the UI. Used to place the marker and the price label relative to
        /// the icon's edges.
        /// </summary>
        Vector2 iconSprSize;
        /// <summary>
        /// Root of this icon's prefab copy. While it is null, InitObjs will build the visuals and
        /// SetStatus only records the status.
        /// </summary>
        Transform prefInsTrf;

        /// <summary>Is previous lesson done.</summary>
        public bool isDonePrev;
        /// <summary>Is this lesson done.</summary>
        public bool isDone;
        public bool showLabel = true;

        /// <summary>
        /// Tracks which stage the future-lesson dialog is in: true while the first YES/NO question
        /// is shown, false after it has switched to the follow-up message.
        /// </summary>
        bool dialogAskState = true;

        #endregion

        /// <summary>
        /// Kept in ascending order. Preloaded archives are looked up by index into this array, and
        /// GetOptimalPreloadedIconIdx scans it from the largest entry down.
        /// </summary>
        public static readonly int[] availableIconResolutions = new int[] {64, 128, 256, 512};
        /// <summary>
        /// -2 means not computed yet and -1 means no preloaded archive was found. Any value of 0 or
        /// more is an index into availableIconResolutions.
        /// </summary>
        static int optimalPreloadedIconsIdx = -2;

        /// <summary>
        /// Records which title mode the shared iconPrefab was built with. An icon whose showTitle
        /// differs forces the prefab to be rebuilt.
        /// </summary>
        public static bool lessonIconTitle = true;
        LessonIconUI lesIconUI;
        public string btCourse;

        global::Handlers.CircleCounter marker;

        /// <summary>
        /// One prefab shared by every icon. Each icon instantiates its own copy from it.
        /// </summary>
        static GameObject iconPrefab;

        public bool showTitle;
        public bool longLabel;

        bool unlockByTeacherClick;

        bool isGroupedPanel;

        /// <summary>
        /// Makes SetStatusForThisLesson run once per icon. It is cleared after a purchase so the
        /// status is worked out again.
        /// </summary>
        public bool isStatusSetted;

        public bool submitted;
        public bool verified;
        Tweener shakeTw;

        /// <summary>
        /// True while a disk read or an icon download started by TryRenderOrDnldOptimalLessonIcon
        /// is in flight. RemoveTexture will not clear the texture during that time.
        /// </summary>
        public bool updating;
        public float noTextureTimer;
        const int firstPreloadedMaxCount = 20;
        /// <summary>
        /// Holds one subscriber at a time. SubscribeOnIconTexture replaces it, and ApplyTexture
        /// calls it after setting the texture.
        /// </summary>
        Action<Texture2D> OnGetIconTexture;

        #region public

		public SunSprite LabelSpr
		{
			get
			{
                return labelSpr;
			}
		}

		public bool isFrameInit
		{
			get
			{
				return frameSpr != null;
			}
		}

        public bool IsLocked
        {
            get
            {
                // Both lock kinds count, so code that only needs "is it locked" does not have to
                // tell them apart.
                return (status == Status.Locked || status == Status.PurchaseLocked);
            }
        }

        public LessonIconUI IconUI
        {
            get
            {
                return lesIconUI;
            }
        }

        public void HideStatusObj()
        {
            // Shrinks the status sprite to near zero instead of deactivating it, so the object and
            // its children stay active.
            statusTrf.localScale = CyvibexController.nearZeroVector;
        }

        /// <summary>
        /// Creates the counter badge lazily. A negative value with no badge yet does nothing. Once
        /// the badge exists, every call updates its count, and its mesh renderer is shown only when
        /// the value is 0.
        /// </summary>
        public void ShowMarker(int value, CyvibexController.CyvibexColors color = CyvibexController.CyvibexColors.Yellow)
        {
            if (statusTrf == null)
                return;
            if (marker == null)
            {
                if (value >= 0)
                {
                    marker = global::Handlers.CircleCounter.Create(value, -1, 1);
                    marker.transform.SetParent(statusTrf.parent);
                    marker.Size = new Vector2(30f, 30f);
                    // Places the badge in a corner of the icon, slightly in front of it. Example:
                    // icon 200×200 and badge 30×30 give local position (85, -85, -3).
                    marker.transform.localPosition = new Vector3((iconSprSize.x - marker.Size.x) / 2, (marker.Size.y - iconSprSize.y) / 2, -3);
                    marker.CounterColor = ColorUtils.cyvibexColors[color];
                }
            }
            if (marker != null)
            {
                marker.Count = value;
                MeshRenderer markerMR = marker.MeshRend as MeshRenderer;
                if (markerMR != null)
                {
                    markerMR.enabled = (value == 0);
                }
            }
        }

        void InitObjs()
        {
            // Runs at most once per icon, because prefInsTrf is set at the end. Later calls return
            // without rebuilding.
            if (gameObject != null && prefInsTrf == null)
            {
                // The shared prefab is rebuilt when it is missing, or when this icon wants a
                // different title mode than the prefab was built with. The static title flag is
                // then changed to match this icon.
                if (iconPrefab == null || showTitle != lessonIconTitle)
                {
                    lessonIconTitle = showTitle;
                    if (AppConfig.lessonIconShape == AppConfig.LessonIconShape.HRect)
                    {
                        iconPrefab = LessonIconUIHRect.CreatePrefab().gameObject;
                    }
                    else if (AppConfig.lessonIconShape == AppConfig.LessonIconShape.MapPin)
                    {
                        iconPrefab = LessonIconUIMapPin.CreatePrefab().gameObject;
                    }
                    else if (AppConfig.lessonIconShape == AppConfig.LessonIconShape.Quad)
                    {
                        iconPrefab = LessonIconUIQuad.CreatePrefab(lessonIconTitle, AppConfig.isIconHaveFrame).gameObject;
                    }
                    iconPrefab.transform.SetParent(CyvibexController.objectsTrf);
                    // Moves the shared template far from the origin, because it is a live scene
                    // object under objectsTrf.
                    iconPrefab.transform.position = new Vector3(-2000f, 0f, 2000f);
                }
                // Each icon gets its own copy under its own transform. The fields below cache that
                // copy's parts so other methods can reach them directly.
                lesIconUI = Instantiate(iconPrefab.GetComponent<LessonIconUI>(), transform);
                lesIconUI.isLastIconInTag = isLastIconInTag;
                lesIconUI.InitOnInstantiate();
                prefInsTrf = lesIconUI.transform;
                prefInsTrf.name = "prefIns";
                statusCollider = lesIconUI.statusCollider;
                statusButtonScrt = lesIconUI.statusButtonScrt;
                frameSpr = lesIconUI._frameSpr;
                labelSpr = lesIconUI._labelSpr;
                statusTrf = lesIconUI._statusSpr.transform;
                buttonScrt = lesIconUI.iconButtonScrt;
                iconSprSize = lesIconUI._iconSprSize;
                prefInsTrf.localPosition = Vector3.zero;
            }
        }

        void CheckPBSLessonState()
        {
            // Sets only the label's depth to -0.95 and keeps its x and y.
            labelSpr.transform.localPosition = new Vector3(labelSpr.transform.localPosition.x, labelSpr.transform.localPosition.y, -0.95f);
            // Verified takes precedence over submitted. Both are styled by SetStatus. The else
            // branch restores the default label and tells HomeScene, when it exists, about this
            // lesson's group submit button.
            if (verified)
            {
                SetStatus(Status.Verified);
            }
            else if (submitted)
            {
                SetStatus(Status.Submitted);
            }
            else
            {
                labelSpr.SetSprite("frameIcon_label");
                labelSpr.Size = new Vector2(41.05f, 39f);
                labelSpr.Color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.White];
                LabelTextColor = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.TextDefault];
                LabelText = GetLabelText();
                if (HomeScene.isGameObject)
                    HomeScene.Instance.SetGroupSubmitBtnByLesson(lesson.number, true);
            }
        }

        /// <summary>
        /// With lazyLoad, or with no lesson, neither the visuals nor the texture are created here.
        /// The caller must later call SetPrefab and TryRenderOrDnldOptimalLessonIcon.
        /// </summary>
        public static LessonIconController CreateInstance(Transform parentTrf, 
            Lesson lesson, int visualIdx, Vector3 lpos, 
            bool lazyLoad = false, 
            bool isGroupedPanel = false, 
            bool showTitle = false,
            bool showLabel = true, bool longLabel = false)
        {
			LessonIconController script = (new GameObject("Icon_" + visualIdx)).AddComponent<LessonIconController>();
            script.transform.SetParent(parentTrf);

            // The lesson must be assigned before SetPrefab, because SetStatusForThisLesson returns
            // early when the lesson is null.
            script.Lesson = lesson;
            script.isGroupedPanel = isGroupedPanel;
            script.showTitle = showTitle;
            script.showLabel = showLabel;
            script.longLabel = longLabel;

            script.transform.localPosition = lpos;

            if (!lazyLoad && lesson != null)
            {
                script.SetPrefab();
                script.TryRenderOrDnldOptimalLessonIcon();
            }

            return script;
        }

        /// <summary>
        /// InitObjs must come first. SetStatus skips all visual work while prefInsTrf is null.
        /// </summary>
        public void SetPrefab()
        {
            InitObjs();
            SetStatusForThisLesson(isGroupedPanel, showLabel, longLabel);
        }

		public void DisableFrameSpr()
		{
			if (frameSpr != null)
			{
				frameSpr.gameObject.SetActive(false);
			}
		}

        public Color IconFrameColor
        {
            get
            {
                return (frameSpr != null ? frameSpr.Color : Color.white);
            }

            set
            {
                if (frameSpr != null)
                {
                    frameSpr.Color = value;
                }
            }
        }

        public ButtonS ButtonScrt
        {
            get
            {
                return buttonScrt;
            }
        }

        public ButtonS StatusButtonScrt
        {
            get
            {
                return statusButtonScrt;
            }
        }

        public Lesson Lesson
        {
            get
            {
                return lesson;
            }

            set
            {
                lesson = value;
            }
        }

        /// <summary>
        /// Returns the status for a lesson that is published but not done. First it checks three
        /// lock conditions: sequential adventure locking, an unpurchased lesson with no score for a
        /// non-teacher, and a per-user lesson lock. A locked lesson that is not downloaded yet
        /// becomes LockedNeedDownload. If it is downloaded, it becomes Locked only for the per-user
        /// lock and PurchaseLocked otherwise. An unlocked lesson is Available once downloaded or
        /// scored, with Verified or Submitted taking precedence for VELVATIX users, and
        /// NeedDownload otherwise.
        /// </summary>
        public Status TrySetAvailable(int lessonScore)
        {
            bool isPbsLocked = User.IsUserVELVATIX && User.IsLessonLocked(lesson.number) && !User.IsTeacher;
            // Sequential locking applies only with locked mode on, the unlock-all flag off,
            // adventure mode on, no score, the previous lesson not done, the previous lesson in
            // the same tag, and no stickers scene.
            if ((CyvibexController.IsLessonLockedMode && !Settings.HasFlag(Settings.UnlockAllLessons) && AppConfig.isAdventureMode && lessonScore <= 0 && !isDonePrev && tagNamePrev == tagName && !lesson.isStickersScene)
                || (!lesson.IsPurchased && lessonScore <= 0 && !User.IsTeacher)
                || isPbsLocked)
            {
                return (lesson.WasDownloaded ? (isPbsLocked ? Status.Locked : Status.PurchaseLocked) : Status.LockedNeedDownload);
            }
            if (lesson.WasDownloaded || lessonScore > 0)
            {
                if (User.IsUserVELVATIX && verified) return Status.Verified;
                if (User.IsUserVELVATIX && submitted) return Status.Submitted;
                return Status.Available;
            }
            else
            {
                return Status.NeedDownload;
            }
        }

        /// <summary>
        /// Works out the icon's status once, guarded by isStatusSetted. A lesson with grouped
        /// lessons shows Grouped unless it is drawn inside the grouped panel itself. Otherwise the
        /// result comes from scores, publish state, download state and TrySetAvailable, and the
        /// label text is filled in last.
        /// </summary>
        public void SetStatusForThisLesson(bool isGroupedPanel = false, bool showLabel = true, bool longLabel = false)
        {
            // this == null is Unity's destroyed-object check. An icon destroyed before a delayed
            // call reaches here is skipped.
            if (this == null || this.gameObject == null || isStatusSetted || lesson == null)
            {
                return;
            }

            if (lesson.groupedLessons == null || isGroupedPanel)
            {
                bool isDnldIconStatus = false;

                // If a download for this lesson is already running, this icon registers with it
                // and shows BeingDownloaded instead of a download button.
                if (DownloadLessonAssetsController.GetForLessonNumber(lesson) != null)
                {
                    DownloadLessonAssetsController.GetForLessonNumber(lesson).AddNewIconController(this);

                    isDnldIconStatus = true;
                }

                bool isLessonDone = false;
                int lessonScore = 0;

                int lessonNumber = lesson.number;
                // With no score data loaded, the lesson counts as not done with a score of 0.
                if (Scores.currLangScores != null)
                {
                    Scores.ScoreAndIsDone scoreAndIsDone = Scores.currLangScores.GetLessonScoresAndIsDoneForCurrLevel(lessonNumber);
                    isLessonDone = scoreAndIsDone.isDone;
                    lessonScore = scoreAndIsDone.score;
                }
                SetScore(lessonScore);

                //check PBS
                if (User.IsUserVELVATIX)
                {
                    if (verified)
                    {
                        isLessonDone = verified;
                    }
                    // Once the lesson counts as done, it is removed from the user's pending-unlock
                    // list.
                    if (isLessonDone && User.forUnlockLessons.Contains(lessonNumber))
                    {
                        User.forUnlockLessons.Remove(lessonNumber);
                    }
                }
                if (lesson.published)
                {
                    if (isLessonDone)
                    {
                        SetStatus(Status.Done);
                    }
                    else
                    {
                        // An unscored, purchased lesson that is not downloaded skips
                        // TrySetAvailable. An earlier Locked status becomes LockedNeedDownload so
                        // it stays locked.
                        if (lessonScore == 0 && !lesson.WasDownloaded && lesson.IsPurchased)
                        {
                            if (isDnldIconStatus)
                            {
                                SetStatus(Status.BeingDownloaded);
                            }
                            else
                            {
                                SetStatus(status == Status.Locked ? Status.LockedNeedDownload : Status.NeedDownload);
                            }
                        }
                        else
                        {
                            SetStatus(TrySetAvailable(lessonScore));
                        }
                        if (Common.Features.highlightedLessons != null)
                        {
                            // Tints the frame for lessons listed in the highlighted feature list.
                            // The loop stops at the first match.
                            for (int i = 0; i < Common.Features.highlightedLessons.Length; i++)
                            {
                                if (Common.Features.highlightedLessons[i] == lesson.number)
                                {
                                    IconFrameColor = ColorUtils.HexToColor(Common.Features.highlightedLessonsColor);
                                    break;
                                }
                            }
                        }
                        if (lesson.IsNew || lesson.IsNewlyPublished)
                        {
                            lesIconUI.SetNewBadge(true);
                        }
                    }
                }
                else
                {
                    // Unpublished lessons are treated like published ones only in developer mode,
                    // and only once downloaded. Otherwise they show the Bell status, or
                    // BeingDownloaded when a download is running.
                    if (Settings.DeveloperMode && lesson.WasDownloaded)
                    {
                        if (isLessonDone)
                        {
                            SetStatus(Status.Done);
                        }
                        else
                        {
                            SetStatus(TrySetAvailable(lessonScore));
                        }
                    }
                    else
                    {
                        if (isDnldIconStatus)
                        {
                            SetStatus(Status.BeingDownloaded);
                        }
                        else
                        {
                            SetStatus(Status.Bell);
                        }
                    }
                }

                if (User.IsUserVELVATIX)
                {
                    CheckPBSLessonState();
                }
                else
                {
                    lesIconUI.LabelText = GetLabelText();
                }
            }
            else
            {
                SetStatus(Status.Grouped);
            }

            isStatusSetted = true;
        }

        /// <summary>
        /// The HRect shape always uses just the course text. Other shapes with longLabel add the
        /// lesson text, and at difficulty above 3 they add level marks. Example: levelTags
        /// containing "level-0" and "level-2" give "\nL13".
        /// </summary>
        public string GetLabelText()
        {
            string labelText = lesson.btCourse;
            if (AppConfig.lessonIconShape != AppConfig.LessonIconShape.HRect)
            {
                if (longLabel && !string.IsNullOrEmpty(lesson.btLesson))
                    labelText += TextUtils.hyphen + lesson.btLesson;
                if (longLabel && Settings.LevelOfDifficulty > 3 && lesson.levelTags != null)
                {
                    string levelMark = string.Empty;
                    for (int i = 0; i < Features.difficultyLevelsWithUniversal; i++)
                    {
                        // The tags start at 0, but the marks shown start at 1, hence i + 1.
                        if (lesson.levelTags.Contains("level-" + i))
                            levelMark += (i + 1);
                    }
                    labelText += string.IsNullOrEmpty(levelMark) ? "" : "\nL" + levelMark;
                }
            }
            return labelText;
        }

        public void SetScore(int score)
        {
            if (lesIconUI != null)
                lesIconUI.SetScore(score);
        }

        /// <summary>Set label text.</summary>
        public string LabelText
        {
            set
            {
                if (lesIconUI != null)
                {
                    lesIconUI.LabelText = value;
                }
            }

            get
            {
                if (lesIconUI != null)
                {
                    return lesIconUI.LabelText;
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>Set color of lable text.</summary>
        public Color LabelTextColor
        {
            set
            {
                lesIconUI.LabelTextColor = value;
            }
        }

        /// <summary>
        /// Polled each frame. IsUpCheckOnce reads a button release. A click on the status button
        /// may first open the cancel-download dialogue, and OnClickIcon then skips the normal click
        /// handling.
        /// </summary>
        public void UpdateClickIcon()
        {
            bool isDownloadClick = StatusButtonScrt != null && StatusButtonScrt.IsUpCheckOnce;
            if (ButtonScrt != null && (ButtonScrt.IsUpCheckOnce | isDownloadClick))
            {
                bool cancelDownloadDialogueShowing = false;

                if (isDownloadClick)
                {
                    cancelDownloadDialogueShowing = Scenes.GenericScene.CancelDownloadDialogue_Show(this);
                }

                OnClickIcon(isDownloadClick, cancelDownloadDialogueShowing);
            }
        }

        public void OnClickIcon(bool isDownloadClick, bool willBeShowingCancelDownloadDialogue)
        {
            // A long press forces a lesson refresh: it clears Unity's cache, requests the lessons
            // JSON again, marks the lesson not downloaded and saves its version as "0.0.0". A very
            // long press also calls AssetTypeSetNeedsUpdate with assetsAmount. The normal click
            // handling still runs afterwards.
            if (ButtonScrt.isLongPress)
            {
                if (!Caching.ClearCache())
                {
                    Debug.LogWarning("Was unable to clean cache.");
                }

                CyvibexController.mainScript.TryToUpdateLessonsJson();

                if (lesson != null)
                {
                    Lesson lesson1 = lesson;
                    lesson1.WasDownloaded = false;
                    string strLCaption = "update";
                    if (ButtonScrt.isVeryLongPress)
                    {
                        lesson1.AssetTypeSetNeedsUpdate(Lesson.AssetType.assetsAmount);
                        strLCaption = "FULL update";
                    }

                    Debug.Log("Lesson " + strLCaption + " started manually");
                        
                    Settings.SaveVersionForLesson(lesson1.number, lesson1.language, "0.0.0");

                    if (lesson1.NeedsAlphabet)
                    {
                        Alphabet.GetByLanguage(lesson1.language).NeedAssetsUpdate = true;
                    }
                }
            }

            if (!willBeShowingCancelDownloadDialogue)
            {
                IconClicked(isDownloadClick);
            }
        }

        /// <summary>
        /// Reports only publish state. A null lesson logs a warning and counts as disabled.
        /// </summary>
        public bool IsEnabled
        {
            get
            {
                if (lesson == null)
                {
                    Debug.LogWarning("LessonIconController.IsEnabled: lesson is null.");
                    return false;
                }

                return lesson.published;
            }
        }

        public bool IsBeingDownloaded()
        {
            return status == Status.BeingDownloaded;
        }

        /// <summary>
        /// The status is stored before the early return, so click handling can read it even when no
        /// visuals exist yet. In preloaded mode BeingDownloaded changes no visuals, so the icon
        /// keeps its current look.
        /// </summary>
        public void SetStatus(Status status_)
        {
            status = status_;

            if (prefInsTrf == null || (AppConfig.AppPreloadedMode && status_ == Status.BeingDownloaded))
            {
                return;
            }

            // The status collider is turned off first and turned back on only for BeingDownloaded.
            // That makes the stop-download button clickable only while a download runs.
            statusCollider.enabled = false;
            LessonIconBase.IconType selectedIconType = LessonIconBase.IconType.Bell;

            switch (status)
            {
                case Status.Done:
                case Status.Available:
                    // An Available lesson shows its score, with negative scores shown as 0, plus a
                    // done/total task count on HRect icons, e.g. "3/10". The star type depends on
                    // whether the lesson is done for the current level.
                    if (status == Status.Available)
                    {
                        if (Scores.currLangScores == null)
                        {
                            selectedIconType = LessonIconBase.IconType.GoldStar;
                            lesIconUI.SetStatusText("0");
                            break;
                        }
                        Scores.ScoreAndIsDone scoreAndIsDone = Scores.currLangScores.GetLessonScoresAndIsDoneForCurrLevel(lesson.number);
                        selectedIconType = scoreAndIsDone.isDone ? LessonIconBase.IconType.BlueStarScook : LessonIconBase.IconType.GoldStar;
                        if (scoreAndIsDone.score < 0)
                            scoreAndIsDone.score = 0;
                        lesIconUI.SetStatusText(scoreAndIsDone.score + "");
                        if (AppConfig.lessonIconShape == AppConfig.LessonIconShape.HRect)
                        {
                            lesIconUI.ProgressText = scoreAndIsDone.doneTaskCount.ToString() + "/" + scoreAndIsDone.taskCount.ToString();
                        }
                    }
                    else
                    {
                        selectedIconType = LessonIconBase.IconType.GoldStar;
                        if (AppConfig.lessonIconShape == AppConfig.LessonIconShape.HRect)
                        {
                            Scores.ScoreAndIsDone scoreAndIsDone = Scores.currLangScores.GetLessonScoresAndIsDoneForCurrLevel(lesson.number);
                            lesIconUI.ProgressText = scoreAndIsDone.doneTaskCount.ToString() + "/" + scoreAndIsDone.taskCount.ToString();
                        }
                    }
                    break;
                case Status.Locked:
                case Status.LockedNeedDownload:
                    selectedIconType = (status == Status.Locked || status == Status.PurchaseLocked) ? LessonIconBase.IconType.Lock : LessonIconBase.IconType.Download;
                    lesIconUI.SetStatusText(string.Empty);
                    break;
                case Status.PurchaseLocked:
                    selectedIconType = (status == Status.Locked || status == Status.PurchaseLocked) ? LessonIconBase.IconType.Lock : LessonIconBase.IconType.Download;
                    lesIconUI.SetStatusText(string.Empty);
                    // The price label is created once, and only for a lesson that is not
                    // purchased. Later calls reuse it.
                    if (!lesson.IsPurchased && priceLabel == null)
                    {
                        priceLabel = global::Handlers.PriceLabel.Init(transform, new Vector2(75f, 35f), lesson.price, Color.white);
                        priceLabel.ShowDiscount(Settings.IsDiscountAvailable);
                        Transform priceTrf = priceLabel.transform;
                        Vector2 priceSize = priceLabel.Size;
                        if (AppConfig.lessonIconShape == AppConfig.LessonIconShape.HRect)
                        {
                            priceTrf.localPosition = new Vector3(statusTrf.localPosition.x - priceSize.x / 2f - 28f, -2f, -1f);
                            priceTrf.eulerAngles = new Vector3(0f, 0f, 2.33f);
                        }
                        else
                        {
                            // Places the price tag near the icon's top edge, inset by a third of
                            // the status collider's width. Example: icon 200×200, price 75×35 and
                            // collider width 60 give (42.5, 89.85).
                            float priceX = iconSprSize.x / 2f - priceSize.x / 2f - statusCollider.size.x / 3f;
                            float priceY = iconSprSize.y / 2f - 0.29f * priceSize.y;
                            priceTrf.localPosition = new Vector3(priceX, priceY, -1.1f);
                            priceTrf.eulerAngles = new Vector3(0f, 0f, 4f);
                        }
                    }
                    break;
                case Status.Soon:
                    selectedIconType = LessonIconBase.IconType.Soon;
                    lesIconUI.SetStatusText(CyvibexController.soonStr);
                    break;
                case Status.Bell:
                    selectedIconType = LessonIconBase.IconType.Bell;
                    lesIconUI.SetStatusText(string.Empty);
                    break;
                case Status.NeedDownload:
                    selectedIconType = LessonIconBase.IconType.Download;
                    lesIconUI.SetStatusText(string.Empty);
                    break;
                case Status.BeingDownloaded:
                    selectedIconType = LessonIconBase.IconType.StopDownload;
                    lesIconUI.SetStatusText(string.Empty);
                    statusCollider.enabled = true;
                    break;
                case Status.Grouped:
                    selectedIconType = LessonIconBase.IconType.Grouped;
                    lesIconUI.SetStatusText(string.Empty);
                    statusCollider.enabled = false;
                    break;
                case Status.Submitted:
                    selectedIconType = LessonIconBase.IconType.Submitted;
                    // Submitted and Verified replace the label's sprite, size, colours and text.
                    // CheckPBSLessonState relies on this for those two states.
                    labelSpr.SetSprite("icon-bg");
                    labelSpr.Size = new Vector2(iconSprSize.x - 0.8f * CyvibexController.padding, 39f);
                    labelSpr.Color = ColorUtils.HexToColor("FFB700");
                    LabelTextColor = ColorUtils.HexToColor("7B4A28");
                    Scores.ScoreAndIsDone sAndIsDone = Scores.currLangScores.GetLessonScoresAndIsDoneForCurrLevel(lesson.number);
                    if (sAndIsDone.score < 0)
                        sAndIsDone.score = 0;
                    lesIconUI.SetStatusText(sAndIsDone.score + "");
                    LabelText = Localization.Translate("SubmitLesson");
                    break;
                case Status.Verified:
                    selectedIconType = LessonIconBase.IconType.Verified;
                    labelSpr.SetSprite("icon-bg");
                    labelSpr.Size = new Vector2(iconSprSize.x - 0.8f * CyvibexController.padding, 39f);
                    labelSpr.Color = ColorUtils.HexToColor("2F742F");
                    LabelTextColor = Color.white;
                    LabelText = Localization.Translate("LessonVerified");
                    break;
                default:
                    Debug.LogWarning("Some unknown status passed: “" + Convert.ToString(status_) + "”.");
                    break;
            }

            // The status sprite is set for every status reached past the early return. Unknown
            // statuses keep the Bell default.
            lesIconUI.SetStatusSprite(selectedIconType);
        }

        /// <summary>Show single/multiple lesson scene window by icon clicking.</summary>
        public void IconClicked(bool isButtonDownload = false)
        {
            CyvibexController.soundControl.PlayNewAudioOnce(CyvibexController.soundControl.buttonClickUp);

            // Developer mode lets unpublished lessons open. With the unlock-all flag set, no
            // lesson counts as locked.
            bool isLessonEnabled = lesson != null && (lesson.published || Settings.DeveloperMode);

            bool isLessonLocked = !Settings.HasFlag(Settings.UnlockAllLessons) && (status == Status.Locked || status == Status.PurchaseLocked);

            if (unlockByTeacherClick && !HomeScene.IsHidden && isLessonLocked)
            {
                string[] buttons = { Localization.Translate("Cancel"), Localization.Translate("OK") };

                DialogM.woAnim = true;

                if (DialogM.Show("warning",
                                 Localization.Translate("UnlockLesson"),
                                 Localization.Translate("EnterPassword") + "\n" + TextUtils.noBreakSpace + "\n" + TextUtils.noBreakSpace + "\n" + TextUtils.noBreakSpace,
                                 buttons,
                                 false,
                                 false,
                                 false))
                {
                    // Cancel (index 0) only closes the dialog. OK (index 1) sets the icon to
                    // Available. Either way, the handler unsubscribes itself.
                    DialogM.SubscribeToButtonClick(
                        delegate (int idx)
                        {
                            if (idx == 0)
                            {
                                DialogM.DestroyObj();
                            }
                            else if (idx == 1)
                            {
                                SetStatus(Status.Available);

                                DialogM.DestroyObj();
                            }
                            DialogM.UnSubscribeToButtonClick();
                        }
                    );
                }
            }

            // This check comes after the teacher dialog, so a null lesson still plays the click
            // sound before returning.
            if (lesson == null)
            {
                Debug.LogWarning("lesson is null.");
                return;
            }

            if (isLessonEnabled && !isLessonLocked)
            {
                if (lesson.IsMinAppVersionSuitable)
                {
                    if (lesson.groupedLessons != null && !LessonsGroup.IsInstance)
                    {
                        // Puts the clicked lesson first and its grouped lessons after it. Example:
                        // lesson 10 with groupedLessons [11, 12] gives [10, 11, 12].
                        int[] lessArr = new int[lesson.groupedLessons.Length + 1];
                        for (int i = 0; i < lessArr.Length; i++)
                        {
                            lessArr[i] = (i == 0 ? lesson.number : lesson.groupedLessons[i - 1]);
                        }
                        LessonsGroup.Instance.CreateIconsList(transform, lessArr);
                    }
                    else if (lesson.IsDownloaded && !lesson.IsNeedDownloadForY7)
                    {
                        // Clears the last lesson id and stops current audio before loading. After
                        // the load starts, the next lesson is predownloaded.
                        CyvibexController.mainScript.ResetLastLessonId();
						CyvibexController.soundControl.StopAudio();
                        CyvibexController.LoadLesson(lesson.number, false);
						Debug.Log("Loading lesson #" + lesson.number);

                        lesson.PredownloadNextLesson();
                        if (AppConfig.isAdventureMode) { lesson.DownloadStickersLesson(); }
                    }
                    else if (status == Status.BeingDownloaded && isButtonDownload)
                    {
                        // The download is always cancelled. The icon goes back to NeedDownload and
                        // its progress resets only when the lesson was still in the download list.
                        DownloadLessonAssetsController.CancelDownload(lesson);
                        if (DownloadLessonAssetsController.lessonsForDnld.Contains(lesson.number))
                        {
                            SetStatus(Status.NeedDownload);
                            UpdateProgress(-1);
                            DownloadLessonAssetsController.lessonsForDnld.Remove(lesson.number);
                        }
                    }
                    else if (!DownloadScript.IsServerReachable)
                    {
                        DownloadScript.DownloadFailedCheckNetworkMessage("Try restarting connection...", true);
                        // Looks for another reachable host. The download starts, and open message
                        // boxes close, only if a non-empty JSON is returned.
                        DownloadScript.DetectReachableHost(
                            delegate(string addJson)
                            {
                                if (!string.IsNullOrEmpty(addJson))
                                {
                                    Handlers.MessageBox.DestroyAll();
                                    StartLessonDownload();
                                }
                            }
                        );
                    }
                    else
                    {
                        StartLessonDownload();
                    }
                }
                else
                {
                    Debug.Log("Lesson #" + lesson.number + " requires min app version `" + lesson.minAppVersionStr + "` while current app version is `" + Settings.APP_VERSION+"`.");
                    Scenes.HomeScene.TestForAppUpdate(lesson.minAppVersionStr);
                }

                // After the lesson is handled, the student's lesson flags are updated when the
                // verify effect should be shown.
                if (User.IsShowVerifyEffect(lesson.number))
                {
                    DBUtils.UpdateStudentLessonFlags(DBUtils.ChatRoomId(lesson.number, User.UserID), null, true, true);
                }
            }
            else
            {
                if (status == Status.Bell)
                {
                    // The first dialog has YES (0) and NO (1), plus MoreDetails (2) when the lab
                    // scene is downloaded. OnFutureLessonDialogClick reads the button index
                    // against these positions.
                    List<string> lstButtonNames = new List<string>();
                    lstButtonNames.Add(Localization.Translate("YES"));
                    lstButtonNames.Add(Localization.Translate("NO"));
                    string strYNT = Localization.Translate("NotYetTranslated");
                    if (Lesson.IsSystemSceneDownloaded(CyvibexController.SystemLesson.LabScene))
                    {
                        lstButtonNames.Add(Localization.Translate("MoreDetails"));
                    }
                    if (IsTexture)
                        DialogM.Show(lesIconUI._iconTexture, string.Empty, strYNT,
                            lstButtonNames.ToArray(), true, true);
                    else
                        DialogM.Show("info", string.Empty, strYNT,
                            lstButtonNames.ToArray(), true, true, false);
                    DialogM.SubscribeToButtonClick(OnFutureLessonDialogClick);
                    dialogAskState = true;
                }
                else if (isLessonLocked)
                {
                    // Completes any shake still running before starting a new one, so rotations do
                    // not stack.
                    if (shakeTw != null)
                    {
                        shakeTw.Complete();
                    }
                    shakeTw = statusTrf.DOShakeRotation(0.5f, 90, 10, 90);
                    if (priceLabel != null)
                    {
                        priceLabel.BuyDialog("buyLesson", "", 0,
                        delegate
                        {
                            // On purchase the price is reduced by any extra discount and deducted
                            // from the user's additional score. Then the icon's status is worked
                            // out again and the click is repeated, so the newly bought lesson
                            // opens or starts downloading.
                            int priceLabelPrice = 0;
                            if (priceLabel != null)
                            {
                                priceLabelPrice = priceLabel.Price;
                                Settings.ApplyAdditionalScoreDiscount(ref priceLabelPrice);
                                Destroy(priceLabel.gameObject);
                            }
                            if (priceLabelPrice > 0)
                            {
                                ScoreFly.Show(transform.parent, "-" + priceLabelPrice, transform.position, height: -1, color: Color.cyan);
                                DiamondScorePanel.Instance.AddAdditionalScore(-priceLabelPrice);
                                Scores.currLangScores.CurrentLangTotalAdditionalScore -= priceLabelPrice;
                            }
                            User.AddPurchasedLesson(lesson.number);
                            isStatusSetted = false;
                            SetStatusForThisLesson();
                            IconClicked(false);
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Sets the status first so the icon shows the stop button, then queues the lesson for
        /// download and starts the progress display.
        /// </summary>
        void StartLessonDownload()
        {
            SetStatus(Status.BeingDownloaded);
            DownloadLessonAssetsController.AddLessonForDownload(lesson.number);
            SetStartProgress();
            if (AppConfig.isAdventureMode) { lesson.DownloadStickersLesson(); }
        }

        public void SetStartProgress()
        {
            if (!AppConfig.AppPreloadedMode && lesIconUI != null)
            {
                lesIconUI.SetStartProgress();
            }
        }
        /// <summary>
        /// A value of -1 is passed when a download is cancelled. Progress updates are skipped in
        /// preloaded mode.
        /// </summary>
        public void UpdateProgress(float value)
        {
            if (!AppConfig.AppPreloadedMode && lesIconUI != null)
            {
                lesIconUI.UpdateProgress(value);
            }
        }

        /// <summary>
        /// At the first stage, YES switches the dialog to the follow-up message with OK (0) and an
        /// optional MoreDetails (1), and records the acceptance. Every other press closes the
        /// dialog. The lab scene opens first for MoreDetails: button 2 at the first stage or button
        /// 1 at the second.
        /// </summary>
        void OnFutureLessonDialogClick(int btnId)
        {
            if (btnId == 0 && dialogAskState)
            {
                dialogAskState = false;
                List<string> lstButtonNames = new List<string>();
                lstButtonNames.Add("OK");
                if (Lesson.IsSystemSceneDownloaded(CyvibexController.SystemLesson.LabScene))
                {
                    lstButtonNames.Add(Localization.Translate("MoreDetails"));
                }
                DialogM.UpdateContent(string.Empty, Localization.Translate("WeWillNotify"), lstButtonNames.ToArray());
                Main.SendEngagementResponceEvent("futureLesson", "accepted", lesson.number.ToString());
            }
            else
            {
                LabScene.DonationMode = false;
                if ((btnId == 1 && !dialogAskState) || btnId == 2)
                {
                    CyvibexController.LoadLabScene();
                }
                DialogM.DestroyObj(false);
            }
        }

        /// <summary>
        /// Example: a screen 720 pixels wide gets 256 and one 1080 wide gets 512.
        /// </summary>
        public static int LessonIconOptimalResolution => Screen.width < 800 ? 256 : 512;

        public static string GetIconPathForLesson(Lesson lesson_)
        {
            return GetIconPathForLesson(lesson_, LessonIconOptimalResolution);
        }

        public static string GetIconPathForLesson(Lesson lesson_, int resolution)
        {
            // Example: level 3, resolution 256 and lesson 42 give
            // "/lessons/icons/level3/raster/256/42.png". Synthetic lessons use their own stored
            // path.
            return (!lesson_.isSynthetic) ? ("/lessons/icons/level" + lesson_.level + "/raster/" + resolution + "/" + lesson_.number + ".png") : lesson_.iconPathSynthetic;
        }

        /// <summary>
        /// Picks the smallest preloaded archive resolution at or above the optimal one. If there is
        /// none, it takes the largest one below. Example: optimal 256 with archives at 128 and 512
        /// gives the index of 512. The result is computed once and cached in the static field.
        /// </summary>
        static int GetOptimalPreloadedIconIdx()
        {
            if (optimalPreloadedIconsIdx < -1) //-2
            {
                int preloadRes = -1;
                int optimalRes = LessonIconOptimalResolution;

                for (int i = availableIconResolutions.Length - 1; i >= 0; i--)
                {
                    if (Resources.Load<TextAsset>("Preloaded/" + "lesson-icons-level" + Settings.Level + "-" + availableIconResolutions[i]) != null)
                    {
                        preloadRes = i;
                    }
                    // preloadRes keeps the smallest archive found so far while scanning downward.
                    // The loop stops at the first resolution not above the optimal one once any
                    // archive has been found.
                    if (preloadRes >= 0 && optimalRes >= availableIconResolutions[i])
                    {
                        optimalPreloadedIconsIdx = preloadRes;
                        break;
                    }
                }
                Debug.Log("For opt icons res=" + optimalRes + " preloaded res is " + (optimalPreloadedIconsIdx >= 0 ? availableIconResolutions[optimalPreloadedIconsIdx] : 0));

                if (optimalPreloadedIconsIdx < -1)
                {
                    optimalPreloadedIconsIdx = -1;
                }
            }

            return optimalPreloadedIconsIdx;
        }

        public static TextAsset GetPreloadedIconArchive()
        {
            TextAsset textAsset = null;
            int index = GetOptimalPreloadedIconIdx();
            if (index >= 0)
            {
                textAsset = Resources.Load<TextAsset>("Preloaded/" + "lesson-icons-level" + Settings.Level + "-" + availableIconResolutions[index]);
            }
            return textAsset;
        }

        /// <summary>
        /// Parses the file name between the last '/' and the last '.'. Example: ".../256/42.png"
        /// gives 42. A non-numeric name gives 0.
        /// </summary>
        public static int GetLessonNumFromPath(string iconPath)
        {
            int begI = iconPath.LastIndexOf('/') + 1;
            int endI = iconPath.LastIndexOf('.');
            int.TryParse(iconPath.Substring(begI, endI - begI), out int tryNum);
            return tryNum;
        }

        /// <summary>
        /// Icon paths waiting to be fetched at the optimal resolution. Paths are added when a lower
        /// resolution was shown or a fetch failed.
        /// </summary>
        public static List<string> iconOptimResolutionDnld = new List<string>();

        static int firstPreloadedCount = 20;

        /// <summary>
        /// Takes the newest queued path. Nothing is started when a download for that path is
        /// already registered in instHash.
        /// </summary>
        public static void CheckOptimIconsToDnld()
        {
            if (iconOptimResolutionDnld.Count > 0)
            {
                string path = iconOptimResolutionDnld[iconOptimResolutionDnld.Count - 1];
                if (!DownloadScript.instHash.Contains(path))
                {
                    DnldOptimIconByPath(path, -1);
                }
            }
        }

        /// <summary>
        /// Downloads one optimal-resolution icon when its lesson is known and the file is not on
        /// disk. A failed or 1×1 result puts the path back in the queue. A good result goes to
        /// HomeScene when it is showing. The path is removed from the queue right after the request
        /// is made.
        /// </summary>
        static bool DnldOptimIconByPath(string path, int priority)
        {
            DownloadScript dnldScript;
            Lesson nearLesson = Lesson.GetLessonByNumber(GetLessonNumFromPath(path));

            bool isCont = true;
            if (nearLesson != null && !Storage.FileExists(path))
            {
                dnldScript = DownloadScript.InstantiateDownload(priority);
                dnldScript.forceOptResIcon = true;
                dnldScript.lessonNum = nearLesson.number;
                dnldScript.isLessonIcon = true;
                isCont = dnldScript.StartDownloadTextureDeduped(path, nearLesson.RemoteIconVersion,
                    delegate (Texture2D tex2)
                    {
                        if (tex2 == null || (tex2.width == 1 && tex2.height == 1))
                        {
                            if (!iconOptimResolutionDnld.Contains(path))
                                iconOptimResolutionDnld.Add(path);
                        }
                        else
                        {
                            if (!HomeScene.IsHidden && HomeScene.isGameObject) { HomeScene.Instance.SetIconTextureByLesson(dnldScript.lessonNum, tex2); }
                        }
                    }, -10);
            }
            iconOptimResolutionDnld.Remove(path);

            return isCont;
        }

        DownloadScript dnldScript;
        /// <summary>
        /// Shows the best icon already on disk, then downloads a fresh or missing one if needed.
        /// force bypasses loadingStarted. While a load is in flight, force only raises the priority
        /// of the existing download, found by its 128 path or its optimal path.
        /// </summary>
        public void TryRenderOrDnldOptimalLessonIcon(bool force = false, int forcePriority = -10)
        {
            if (loadingStarted && !force)
            {
                return;
            }
            loadingStarted = true;
            if (updating && !force)
            {
                return;
            }
            else if (updating && force)
            {
                if (!dnldScript && lesson != null)
                {
                    dnldScript = DownloadScript.instHash[GetIconPathForLesson(lesson, 128)] as DownloadScript;
                    if (!dnldScript)
                    {
                        dnldScript = DownloadScript.instHash[GetIconPathForLesson(lesson)] as DownloadScript;
                    }
                }
                if (dnldScript)
                {
                    dnldScript.SetPriority(forcePriority);
                    return;
                }
            }

            string path = string.Empty;
            int indexToUpdate;

            string pathToUpdate = path = GetIconPathForLesson(lesson);

            indexToUpdate = GetOptimalPreloadedIconIdx();
            string pathToPreloadedOptimalIcon = indexToUpdate >= 0 ? GetIconPathForLesson(lesson, availableIconResolutions[indexToUpdate]) : null;

            bool isPreloaded = false;
            // Disk fallback order: optimal resolution, then 128, then the optimal preloaded
            // resolution. Only the last one counts as preloaded.
            if (!Storage.FileExists(path))
            {
                string path128 = GetIconPathForLesson(lesson, 128);
                if (Storage.FileExists(path128))
                {
                    path = path128;
                }
                else
                if (Storage.FileExists(pathToPreloadedOptimalIcon))
                {
                    path = pathToPreloadedOptimalIcon;
                    isPreloaded = true;
                }
            }

            if (lessonIconTitle)
            {
                ApplyLessonName();
            }

            updating = true;

            Storage.GetTextureFromDiskAsync(path, delegate (Texture2D tex)
            {
                bool isAppBackground = !HomeScene.IsHidden;

                bool preStop = false;
                if (tex != null)
                {
                    // A 1×1 texture is treated as no texture, so it leaves preStop false and
                    // forces a download.
                    if (tex.width > 1 || tex.height > 1)
                    {
                        if (this != null)
                            ApplyTexture(tex);

                        preStop = true;

                        bool isOldSmallIcons = true;
                        // In low-res mode the first 19 preloaded icons are not queued for an
                        // upgrade. The counter reaches 0 on the twentieth, and from then on
                        // preloaded icons are queued whenever HomeScene is showing.
                        if (isPreloaded && firstPreloadedCount > 0 && DownloadScript.isNeedLowRes)
                        {
                            firstPreloadedCount--;
                            if (firstPreloadedCount > 0)
                            {
                                isOldSmallIcons = false;
                            }
                        }

                        bool isNotOptRes = tex.width != LessonIconOptimalResolution;
                        if (!isPreloaded || (isOldSmallIcons && isAppBackground))
                        {
                            if (isNotOptRes)
                            {
                                path = DownloadScript.ReplaceResolution(path, LessonIconOptimalResolution.ToString(), out string _);

                                if (!iconOptimResolutionDnld.Contains(path))
                                    iconOptimResolutionDnld.Add(path);
                            }
                        }
                    }
                }

                bool isNeedLowRes = DownloadScript.isNeedLowRes;

                // Downloads when no usable texture was found, or when the lesson needs an icon
                // update outside low-res and preloaded modes and the icon did not come from a
                // preloaded archive. Outside low-res mode the request uses the optimal path. In
                // low-res mode it keeps the path that was read from disk.
                if ((!isNeedLowRes && !AppConfig.AppPreloadedMode && !isPreloaded
                    && lesson.NeedIconUpdate) || !preStop)
                {
                    if (!isNeedLowRes)
                        path = pathToUpdate;

                    int priority = force ? forcePriority : 0;

                    //If update needed only download update
                    dnldScript = DownloadScript.InstantiateDownload(priority);
                    dnldScript.lessonNum = lesson.number;
                    dnldScript.isLessonIcon = true;
                    dnldScript.StartDownloadTextureDeduped(path, lesson.RemoteIconVersion,
                        delegate (Texture2D tex2)
                        {
                            if (tex2 != null && (tex2.width > 1 || tex2.height > 1))
                            {
                                // The texture is applied here only when a callback was subscribed.
                                // HomeScene is updated in either case when it is showing.
                                if (OnGetIconTexture != null)
                                    ApplyTexture(tex2);

                                if (!HomeScene.IsHidden && HomeScene.isGameObject) { HomeScene.Instance.SetIconTextureByLesson(dnldScript.lessonNum, tex2); }

                                lesson.NeedIconUpdate = false;
                            }
                            // Cleared on every download result, good or bad, so a later load is
                            // not blocked.
                            updating = false;
                        }, forcePriority);
                }
                else
                {
                    updating = false;
                }
            });
        }

        public void ApplyTexture(Texture2D tex)
        {
            // Bell lessons pass true as the mapStickers flag to SetTexture.
            bool mapStickers = (status == Status.Bell);
            if (this == null || transform == null || lesIconUI == null)
                return;
            lesIconUI.SetTexture(tex, mapStickers);
            if (OnGetIconTexture != null)
                OnGetIconTexture(tex);
        }
        /// <summary>
        /// A null callback is ignored and leaves the current subscriber in place.
        /// </summary>
        public void SubscribeOnIconTexture(Action<Texture2D> callback)
        {
            if (callback != null)
                OnGetIconTexture = callback;
        }
        public bool IsTexture
        {
            get
            {
                return lesIconUI != null && lesIconUI.IsTexture;
            }
        }

        /// <summary>
        /// Does nothing while a load is in flight. Clearing loadingStarted lets the next
        /// TryRenderOrDnldOptimalLessonIcon load the texture again.
        /// </summary>
        public void RemoveTexture()
        {
            if (this == null || transform == null)
                return;
            if (updating)
                return;
            loadingStarted = false;
            lesIconUI.RemoveTexture();
        }

        /// <summary>
        /// When the UI or its renderer is gone, the icon is rebuilt and a forced load runs with the
        /// given priority. In low-res mode, running optimal-resolution downloads that are not on
        /// the stop timer are then stopped, so the restored icon's load has less competition.
        /// </summary>
        public void RestoreTexIfRemoved(int priority)
        {
            if (lesIconUI == null || lesIconUI._iconRenderer == null)
            {
                SetPrefab();
                TryRenderOrDnldOptimalLessonIcon(true, priority);
                if (DownloadScript.isNeedLowRes && DownloadScript.instHash.Count > 0)
                {
                    List<DownloadScript> dnldScripts = new List<DownloadScript>();
                    // Matches are collected first and stopped afterwards, because StopDnldTexture
                    // may change instHash while it is being iterated.
                    foreach (DownloadScript dnldScr in DownloadScript.instHash.Values)
                    {
                        if (dnldScr.forceOptResIcon && !dnldScr.DoStopDnldMaxTimer && dnldScr.Downloading)
                        {
                            dnldScripts.Add(dnldScr);
                        }
                    }
                    for (int i = 0; i < dnldScripts.Count; i++)
                    {
                        dnldScripts[i].StopDnldTexture();
                    }
                }
            }
        }

        void ApplyLessonName()
        {
            // A missing lesson, an empty title or the literal text "null" all give an empty title.
            string lessonName = (lesson == null || string.IsNullOrEmpty(lesson.iconTitle) || lesson.iconTitle == "null" ? string.Empty : lesson.iconTitle);
            lessonName = lessonName.Replace(TextUtils.spaceNewLine.ToString(), " " + TextUtils.dashEn + " ");
            lesIconUI.Title = lessonName;
        }

        #endregion
    }
}
