/*
 * Builds one lesson task thumbnail (background frame, optional icon, title strip and optional
 * answer-star row) and gives subclasses hooks for how it looks when locked, open, viewed or done.
 * One of three Initialize methods stores the size and mode flags, then DoInitialize reads the
 * lesson from _LessonScene, runs the SetExtenObjs hook and creates the parts in a fixed order. A
 * bundled icon can later be replaced by one loaded asynchronously from task.thumbnailPath.
 * RefreshAllThumbnailsStatus walks the lesson's task list, works out each task's status from its
 * own result and its predecessor's, and pushes that status into the thumbnail array.
 */
using Cyvibex.L10n;
using Cyvibex.Models.Results;
using UnityEngine;

namespace Cyvibex.Controllers {
    public class TaskThumbnailControllerBase : CyvibexController {
        /// <summary>
        /// Values are pushed in by RefreshAllThumbnailsStatus; the base GetStatus always answers
        /// Locked, so only a subclass that stores the value reports anything else.
        /// </summary>
        public enum DoneStatus { Locked = 0, Open = 1, Viewed = 2, Done = 3 }
        protected bool isResultThumbnail = false;
        protected bool isFirstScreenThumbnail = false;

        public Vector2 dimensions;
        private Vector2 iconDimensions;
        protected Transform iconTrf;

        protected ISunText titleTextMesh;
        /// <summary>
        /// Sentinel meaning the resting y has not been recorded yet; ZoomOnSelect captures the
        /// first local y it sees and offsets from it.
        /// </summary>
        private float defPosY = -77777f;

        public Models.Tasks.Task task;
        /// <summary>
        /// Static, so all thumbnails share the lesson read by the most recent DoInitialize, and
        /// RefreshAllThumbnailsStatus depends on at least one thumbnail having been initialised.
        /// </summary>
        private static Lesson _lesson;
        private AnswerItems answerItems;
        /// <summary>
        /// Starts at -1 so the first RefreshAnwrItemsSelected call redraws unless its count is also
        /// -1.
        /// </summary>
        private int itemSelectedCountPrev = -1;

        public string text;
        /// <summary>
        /// Assigned only after DoInitialize returns, so hooks that run during initialisation still
        /// see the old value.
        /// </summary>
        protected int taskIdx;

        protected tk2dSlicedSprite backGrdSpr;
        protected tk2dSlicedSprite titleSpr;
        private float shiftY;
        private int itemSelectedCount;
        public DoneStatus currentStatus;


        /// <summary>
        /// task is assigned before DoInitialize because SetExtenObjs and SetTitle read it while the
        /// parts are being built.
        /// </summary>
        public void Initialize(Vector2 dimensions_, Models.Tasks.Task task_, bool isAnswerItems, int taskIdx) {
            dimensions = dimensions_;
            task = task_;
            DoInitialize(isAnswerItems);
            this.taskIdx = taskIdx;
        }

        /// <summary>
        /// The result and first-screen variants never assign task; SetTitle takes their title from
        /// a localisation key instead of task fields.
        /// </summary>
        public void InitializeAsResult(Vector2 dimensions_, bool isAnswerItems, int taskIdx) {
            dimensions = dimensions_;
            isResultThumbnail = true;
            DoInitialize(isAnswerItems);
            this.taskIdx = taskIdx;
        }

        public void InitializeAsFirstScreen(Vector2 dimensions_, bool isAnswerItems, int taskIdx) {
            dimensions = dimensions_;
            isFirstScreenThumbnail = true;
            DoInitialize(isAnswerItems);
            this.taskIdx = taskIdx;
        }

        /// <summary>
        /// true sets the icon shader's effect amount to 0.95 with a warm tint and recolours the
        /// frame sprite; false resets the icon but leaves the frame colour unchanged.
        /// </summary>
        public void SetGrayScale(bool value) {
            if (iconTrf != null) {
                Material m = iconTrf.GetComponent<MeshRenderer>().material;
                m.SetFloat("_EffectAmount", value ? 0.95f : 0);
                m.SetColor("_Color", Utils.ColorUtils.HexToColor(value ? "FFF4E6" : "FFFFFF"));
            }

            if (value)
                gameObject.GetComponent<tk2dSlicedSprite>().color = Utils.ColorUtils.cyvibexColors[CyvibexColors.WarmGray];
        }

        /// <summary>
        /// When no lesson is loaded this returns before building anything, so the thumbnail stays
        /// empty and iconTrf and titleTextMesh remain null.
        /// </summary>
        private void DoInitialize(bool isAnswerItems) {
            _lesson = _LessonScene.lesson;
            if (_lesson == null)
                return;

            // Runs before any part is built, so subclass objects exist before the background, icon
            // and title are added.
            SetExtenObjs();
            Vector2 dim = dimensions;

            var backGrdGo = Instantiate(Resources.Load("Prefabs/Collections/TaskCollection")) as GameObject;
            backGrdSpr = backGrdGo.GetComponent<tk2dSlicedSprite>();
            backGrdSpr.SetSprite("thumbBackGrd2");
            backGrdSpr.dimensions = dim * 0.93f;
            backGrdSpr.anchor = tk2dBaseSprite.Anchor.MiddleCenter;
            backGrdSpr.name = "ThumbBackGrd";
            backGrdSpr.transform.SetParent(transform);
            // The background is centred half a height below the origin. The z values used here and
            // later are background 2, icon 1, title strip 0.5 and text -1.
            backGrdSpr.transform.localPosition = new Vector3(0, -dimensions.y / 2, 2);

            // Passed on to SetTitle; when it ends up false, the dark title strip is hidden.
            bool isWideThumb = true;

            if (isFirstScreenThumbnail) {
                backGrdSpr.SetSprite("thumbBackGrd_b2");
                isWideThumb = false;
            } else {
                // Only task thumbnails pass an alias; for a result thumbnail the alias is empty
                // and the isResult flag chooses the resource path.
                Texture2D iconTexture = (Texture2D)Resources.Load(IO.Storage.GetResourceFromPath(
                    IO.Storage.GetThumbnailResourcePath((isResultThumbnail || isFirstScreenThumbnail) ? "" : task.ThumbnailAlias, isResultThumbnail, isFirstScreenThumbnail)
                ));
                if (iconTexture != null) {
                    CreateThumbnailIcon(iconTexture);
                }
                if (!isResultThumbnail && !isFirstScreenThumbnail && !string.IsNullOrEmpty(task.thumbnailPath)) {
                    // The callback can run after this object has been destroyed, and Unity's
                    // overloaded null check on this skips it in that case. The downloaded image is
                    // drawn rounded into the same icon object.
                    IO.Storage.GetTexture(task.thumbnailPath, tex => {
                        if (this != null && tex != null) {
                            CreateThumbnailIcon(tex, true);
                        }
                    });
                } else {
                    // Result thumbnails, and tasks with no download path, keep at most the bundled
                    // icon, so the title strip is hidden.
                    isWideThumb = false;
                }
            }
            SetTitle(isWideThumb);

            if (isAnswerItems) {
                CreateThumbnailAnswerItem();
            }
        }


        /// <summary>
        /// Create Thumbnail sprite rate preserving otherwise dimension used as a height in case of isRounded
        /// </summary>
        public void CreateThumbnailIcon(Texture2D texture, bool isRounded = false) {
            if (transform == null)
                return;

            Texture2D adjustedResource;
            float texW = texture.width, texH = texture.height;
            if (isRounded) {
                // A rounded icon fills 92% of the thumbnail. Only a readable texture is cropped to
                // that size; an unreadable one is used as it is.
                Vector2 dimRounded = dimensions * 0.92f;
                iconDimensions.x = dimRounded.x;
                iconDimensions.y = dimRounded.y;
                if (texture.isReadable) { // Handle if sprite assetbundle texture is unreadable
                    adjustedResource = Utils.TextureUtils.CropTexture(texture, dimRounded);
                } else {
                    adjustedResource = texture;
                }
            } else {
                adjustedResource = texture;
                // Keeps the aspect ratio at half the thumbnail height. For dimensions.y 200 and a
                // 300x150 texture, heightRes is 100, scale is 0.667 and the width is 200.
                float heightRes = dimensions.y * 0.5f;
                float scale = heightRes / texH;
                iconDimensions.x = texW * scale;
                iconDimensions.y = heightRes;
            }
            shiftY = -dimensions.y * 0.10f;
            float zShift = 1;

            if (iconTrf == null) {
                float addShadow = 0.3f;
                GameObject icon = isRounded ? TaskScripts.Common.TaskUtils.CreateSpriteQuadRounded(adjustedResource, iconDimensions, null, "Sprites/GrayScale", addShadow,
                    TaskScripts.Common.TaskUtils.Anchor.MiddleCenter) : TaskScripts.Common.TaskUtils.CreateSpriteQuad(adjustedResource, iconDimensions);

                icon.name = "Icon";
                icon.transform.parent = transform;
                // A non-rounded icon sits 10% of the height lower than a rounded one: with
                // dimensions.y 200 its y is -120 against -100.
                icon.transform.localPosition = new Vector3(0, -(isRounded ? dimensions.y / 2 : dimensions.y / 2 - shiftY), zShift);

                iconTrf = icon.transform;
            } else {
                // Rebuilding reuses the existing icon object. Only the rounded case resets the
                // position; a non-rounded rebuild keeps the previous spot.
                if (isRounded) {
                    TaskScripts.Common.TaskUtils.CreateSpriteQuadRounded(adjustedResource, iconDimensions, iconTrf.gameObject, "Sprites/GrayScale", 0.3f,
                       TaskScripts.Common.TaskUtils.Anchor.MiddleCenter);
                } else {
                    TaskScripts.Common.TaskUtils.CreateSpriteQuad(adjustedResource, iconDimensions, iconTrf.gameObject);
                }
                if (isRounded) {
                    iconTrf.localPosition = new Vector3(0, -dimensions.y / 2, zShift);
                }
            }
            // Leaves the icon in full colour regardless of any status applied earlier.
            SetGrayScale(false);
        }

        private void SetTitle(bool withShadeGradient = true) {
            titleTextMesh = UTextCreate.CreateUiTextGO(gameObject, "Text", true);
            titleTextMesh.alignByGeometry = false;

            // Result and first-screen thumbnails use fixed keys; task thumbnails use
            // thumbnailTitle, or ThumbnailAlias when the title is empty.
            string stValue = Localization.Translate(isResultThumbnail ? "tn_result" : isFirstScreenThumbnail ? "tn_first_screen" :
                    (string.IsNullOrEmpty(task.thumbnailTitle) ? task.ThumbnailAlias : task.thumbnailTitle));
            if (task != null && task.tags != null) {
                // Any tag containing "bible_text" replaces the title with one shared translated
                // label; the first match wins.
                foreach (string taskTag in task.tags) {
                    if (taskTag.Contains("bible_text")) {
                        stValue = Localization.Translate("BibleStory2");
                        break;
                    }
                }
            }

            // If a single word is longer than 9 characters, character spacing is set to 0 so the
            // word has a better chance of fitting on one line.
            foreach (var sep in stValue.Split(' ')) {
                if (sep.Length > 9) {
                    titleTextMesh.characterSpacing = 0;
                    break;
                }
            }

            tk2dSlicedSprite titleSpr = null;
            titleSpr = (Instantiate(Resources.Load("Prefabs/Collections/TaskCollection")) as GameObject).GetComponent<tk2dSlicedSprite>();
            titleSpr.SetSprite("titleSpr");
            titleSpr.SetBorder(0.5f, 0, 0.5f, 0);
            // The strip is 90% of the width and 25% of the height, so a 200x200 thumbnail gets a
            // 180x50 strip just under its top edge.
            titleSpr.dimensions = new Vector2(dimensions.x * 0.9f, dimensions.y * 0.25f);
            titleSpr.anchor = tk2dBaseSprite.Anchor.MiddleCenter;
            titleSpr.name = "TitleSpr";
            titleSpr.transform.SetParent(transform);
            titleSpr.transform.localPosition = new Vector3(0, -titleSpr.dimensions.y / 2 - dimensions.y * 0.005f, 0.5f);

            // titleSpr has already been created above, so the height used is the strip's own
            // height.
            float height = titleSpr != null ? titleSpr.dimensions.y : (dimensions.y - iconDimensions.y) / 2 - padding + Mathf.Abs(shiftY);
            titleTextMesh.TextContainerSize = new Vector2(dimensions.x * 0.81f, height);
            titleTextMesh.FontSize(30, 10);
            titleTextMesh.transf.localPosition = new Vector3(-padding / 6, -height / 2 - padding, -1);
            titleTextMesh.lineSpacing = defaultFontLineSpacing * 0.8f;
            titleTextMesh.color = Utils.ColorUtils.cyvibexColors[CyvibexColors.TextInverse];
            titleTextMesh.text = stValue;
            text = stValue;
            // The strip is hidden rather than left uncreated, so the text layout stays the same in
            // both cases.
            if (!withShadeGradient && titleSpr != null) {
                titleSpr.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// true restores the normal text colour and false switches to light gray.
        /// </summary>
        protected void SetTitleGray(bool value) {
            if (titleTextMesh != null)
                titleTextMesh.color = value ? Utils.ColorUtils.cyvibexColors[CyvibexColors.TextInverse] : new Color(0.75f, 0.75f, 0.75f, 1);
        }

        public virtual void SetItem(Vector2 sizeImg, bool isVisible = true) {

        }

        protected virtual void SetActiveObjs(bool value) {

        }

        protected virtual void SetExtenObjs() {

        }

        public virtual void SetColorEffect(Color color) {

        }

        public virtual void LockEffect() {

        }

        public virtual void SetDarkenedEffect(bool enable) {

        }

        public virtual void EffectOnCurrentSelect(bool enable) {

        }

        /// <summary>
        /// value is clamped to 0..1. At 0.5 with dimensions.y 200 the thumbnail scales to 1.5 and
        /// moves up 100 from its recorded resting y; 0 restores it.
        /// </summary>
        public void ZoomOnSelect(float value) {
            Vector3 pos = transform.localPosition;
            if (defPosY == -77777) {
                defPosY = pos.y;
            }
            value = Mathf.Clamp01(value);
            transform.localScale = Vector3.one * (1 + value);
            pos.y = defPosY + dimensions.y * value;
            transform.localPosition = pos;
        }

        private void CreateThumbnailAnswerItem() {
            int isAnswerItemsOn = 1;
            // The row is 95% of the thumbnail width and 3.5 paddings tall.
            Vector2 maxSize = new Vector2(dimensions.x * 0.95f, padding * 3.5f); // Thumbnail size answer lines
            // The null check keeps a second call from creating a duplicate row.
            if (isAnswerItemsOn != 0 && answerItems == null) {
                // Centred half its own height below the thumbnail's bottom edge at -dimensions.y,
                // so its top edge touches the thumbnail.
                float yPos = -dimensions.y - maxSize.y / 2;
                answerItems = AnswerItems.Init(transform, maxSize, new Vector3(0, yPos, -padding / 5), true);
                if (task != null) {
                    int cntStarAnswers = task.AnswerStarsCount;
                    answerItems.SetAnswerCount(cntStarAnswers, -1);
                }
            }
        }

        /// <summary>
        /// Reads the stored star count only for tasks that show stars, and leaves it at 0 when
        /// there is no result yet.
        /// </summary>
        public void RefreshAnwrItemsSelected(bool isDone) {
            if (answerItems == null)
                return;
            itemSelectedCount = 0;
            Models.Results.TaskResult taskResult = null;
            if (task != null) {
                taskResult = Models.Results.LessonResult.GetTaskResult(task);
            }

            if (task != null && task.AnswerStarsCount > 0) {
                if (taskResult != null) {
                    itemSelectedCount = taskResult.selectedThumbStarsCount;
                }
            }

            // Redraws only when the count has changed since the last call, except when isDone
            // forces a redraw.
            if (itemSelectedCount != itemSelectedCountPrev || isDone) { // Optimization
                itemSelectedCountPrev = itemSelectedCount;
                if (answerItems != null) {
                    answerItems.SetAnswerSelected(itemSelectedCount, task.minAnswerCount, isDone);
                }
            }
        }

        /// <summary>
        /// Passes -1 for the minimum count and true for done, so the row shows correctAnswerCount
        /// as final.
        /// </summary>
        public void SetAnswerCorrect(int correctAnswerCount) {
            if (AnswerItems != null)
                answerItems.SetAnswerSelected(correctAnswerCount, -1, true);
        }

        public AnswerItems AnswerItems { get { return answerItems; } }

        public virtual void SetStatus(DoneStatus doneStatus) {

        }

        public virtual DoneStatus GetStatus() {
            return DoneStatus.Locked;
        }

        /// <summary>
        /// The thumbnail for tasksIndices[i] is at thumbnailsControllers[i + 1]; index 0 and the
        /// last entry are handled after the loop.
        /// </summary>
        public static void RefreshAllThumbnailsStatus(TaskThumbnailControllerBase[] thumbnailsControllers) {
            // doneStatus is not reset per task. If a branch assigns nothing (a started task
            // without a result, first in the list or at lesson index 0), the previous task's
            // status (Viewed for the first) carries over.
            DoneStatus doneStatus = DoneStatus.Viewed;
            Models.Results.LessonResult lessonResult = Models.Results.LessonResult.currentLessonResult;
            int[] tasksIndices = _LessonNavigation.GetTasksListForThumnails(); // Optimization: instead of thumbnailsControllers.Length
            for (int i = 0; i < tasksIndices.Length; i++) 
            {
                Models.Tasks.Task task = _lesson.GetTaskByIndex(tasksIndices[i]);
                if (lessonResult != null) {
                    Models.Results.TaskResult taskResult = Models.Results.LessonResult.GetTaskResult(task);
                    // A started task with a result is Done or Viewed depending on its result. A
                    // started task without a result is Open only when its predecessor has moved
                    // past Opened.
                    if (taskResult != null) { // We have taskResult (started task). Need to define status

                        if (task.HasResult) { // task has a result
                            if (taskResult.IsDone()) {
                                doneStatus = DoneStatus.Done;
                            } else {
                               doneStatus = DoneStatus.Viewed;
                            }
                        } else {
                            // Both the list position and the lesson index must be non-zero before
                            // a predecessor is looked up.
                            if (i > 0 && tasksIndices[i] > 0) { // If not first
                                Models.Results.TaskResult prevTR = Models.Results.LessonResult.GetTaskResult(_lesson.GetTaskByIndex(tasksIndices[i - 1]));
                                // A predecessor counts as finished when its status is above Opened.
                                if (prevTR != null && prevTR.status > TaskResult.Status.Opened) // Prev one is done
                                    doneStatus = DoneStatus.Open;
                                else
                                    doneStatus = DoneStatus.Locked;
                            }
                        }

                    } else {
                        // A task that has not started yet: the first one in the list is always
                        // reachable, and each later one depends on its predecessor's status.
                        if (i == 0) { // Until we have taskResult
                            if (task.HasResult) { // { theoretical } task has a result
                                doneStatus = DoneStatus.Viewed;
                            } else {
                                doneStatus = DoneStatus.Open;
                            }
                        } else {
                            Models.Results.TaskResult prevTR = Models.Results.LessonResult.GetTaskResult(_lesson.GetTaskByIndex(tasksIndices[i - 1])); // For all the rest
                            if (task.HasResult) { // { theoretical }  task has a result/
                                if (prevTR != null && prevTR.status > TaskResult.Status.Opened)
                                    doneStatus = DoneStatus.Viewed;
                                else
                                    doneStatus = DoneStatus.Locked;
                            } else {
                                if (prevTR != null && prevTR.status > TaskResult.Status.Opened)
                                    doneStatus = DoneStatus.Open;
                                else
                                    doneStatus = DoneStatus.Locked;
                            }
                        }
                    }
                } else {
                    // With no lesson result, only the first task is reachable.
                    if (i == 0) { // Until we have lessonResult
                        
                        if (task.HasResult) {
                            doneStatus = DoneStatus.Viewed;
                        } else {
                            doneStatus = DoneStatus.Open;
                        }
                    }
                    else {
                        doneStatus = DoneStatus.Locked; // At the fresh session all is locked
                    }
                }

                // A lesson that can be completed in any order never leaves a thumbnail Locked.
                if (doneStatus == DoneStatus.Locked && _lesson.completionOreder == Lesson.CompletionOrder.AnyTask) {
                    doneStatus = DoneStatus.Open;
                }

                int idx = i + 1;
                // idx - 1 is the thumbnail written in the previous iteration, so a Locked task
                // that follows a Done one is shown as Viewed instead.
                if (i > 0 && doneStatus == DoneStatus.Locked) { // Handle repeat state for the Replay button (with check)
                    if (i < thumbnailsControllers.Length - 1) {
                        if (thumbnailsControllers[idx - 1].GetStatus() == DoneStatus.Done) {
                            doneStatus = DoneStatus.Viewed;
                        }
                    } else {
                        Debug.LogWarning("Out of range. Thumbnail area length: " + thumbnailsControllers.Length + ", i: " + i + ".");
                    }
                }

                // The answer row fades to 1 when Locked and to 0 for every other status.
                if (idx < thumbnailsControllers.Length) {
                    AnswerItems answItems = thumbnailsControllers[idx].AnswerItems;
                    if (doneStatus == DoneStatus.Locked) {
                        if (answItems != null)
                            answItems.DoFade(1, 0.2f);
                    } else {
                        if (answItems != null)
                            answItems.DoFade(0, 0.2f);
                    }

                    // Open is displayed as Viewed with the subclass extras switched off; every
                    // other status turns the extras back on.
                    if (doneStatus == DoneStatus.Open) {
                        thumbnailsControllers[idx].SetStatus(DoneStatus.Viewed);
                        thumbnailsControllers[idx].SetActiveObjs(false);
                    } else {
                        thumbnailsControllers[idx].SetActiveObjs(true);
                        thumbnailsControllers[idx].SetStatus(doneStatus);
                    }
                    // The stars are shown as final when the task is Done or its answers always
                    // count as correct.
                    thumbnailsControllers[idx].RefreshAnwrItemsSelected(doneStatus == DoneStatus.Done || task.isAnswersItemAlwaysCorrect);
                }
            }

            // The loop starts writing at index 1, so the first-screen thumbnail at 0 is set here.
            thumbnailsControllers[0].SetStatus(DoneStatus.Done); // The first thumbnail is always done

            var resThumbBase = thumbnailsControllers[thumbnailsControllers.Length - 1];
            // Under VELVATIX, the result thumbnail unlocks once the last task's status is above
            // Zero, and is Done only when the whole lesson is done.
            if (User.IsUserVELVATIX) { // For VELVATIX we need to handle correct flags for Completed and Replay for the result thumbnail
                if (lessonResult == null) {
                    resThumbBase.SetStatus(DoneStatus.Locked);
                } else {
                    int lastTaskThumbIdx = thumbnailsControllers.Length - 1;
                    // The last task thumbnail sits directly before the result thumbnail, and its
                    // stored taskIdx identifies the task to check.
                    int lastTaskIdx = thumbnailsControllers[lastTaskThumbIdx - 1].taskIdx;
                    Models.Tasks.Task lastTask = CyvibexController._LessonScene.lesson.GetTaskByIndex(lastTaskIdx);
                    bool isTaskRoundDone = false;
                    Models.Results.TaskResult lastTaskRes = lastTask != null ? Models.Results.LessonResult.GetTaskResult(lastTask) : null;
                    if (lastTaskRes != null && lastTaskRes.status > TaskResult.Status.Opened) {
                        isTaskRoundDone = true;
                    }
                    if (lessonResult.isDone) {
                        resThumbBase.SetStatus(DoneStatus.Done);
                    } else {
                        resThumbBase.SetStatus(isTaskRoundDone ? DoneStatus.Viewed : DoneStatus.Locked);
                    }
                }
            } else  { // All the flavors except VELVATIX
                // Outside VELVATIX the result thumbnail is never Locked; it is Done once the
                // lesson is done and Viewed before that.
                if (lessonResult != null && lessonResult.isDone) {
                    resThumbBase.SetStatus(DoneStatus.Done);
                } else {
                    resThumbBase.SetStatus(DoneStatus.Viewed);
                }
            }
        }
    }
}
