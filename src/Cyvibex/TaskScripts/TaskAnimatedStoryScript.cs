/*
 * Plays an animated story. InitObjs fetches textures, TexturesLoaded builds sprites under a
 * background root, optional Spine skeletons are loaded and attached, PreSetTask groups frames into
 * mega-frames by tag, and RunTask starts the Start_MovieCamera coroutine. That coroutine moves and
 * scales the background from each frame's start rectangle to its end rectangle in step with the
 * VoiceOverDummy timeline, and it pauses at marked frame ends. Other coroutines drive subtitles
 * and Spine animations from the same time. Seeking, slide navigation and the watchdog all go
 * through RestartCamera, which stops running work and restarts the camera at a mega-frame's start.
 * SetPause and DoPause share _PauseMoving, which the camera coroutine waits on between steps.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using Cyvibex.Common;
using Cyvibex.Events;
using Cyvibex.Handlers;
using Cyvibex.IO;
using Cyvibex.L10n;
using Cyvibex.Models.Results;
using Cyvibex.Models.TaskParts;
using Cyvibex.Models.Tasks;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Utils;
using UnityEngine;
using StringSplitOptions = System.StringSplitOptions;
using Task = Cyvibex.Models.Tasks.Task;
using Texture = UnityEngine.Texture;

namespace Cyvibex.TaskScripts
{
    public class TaskAnimatedStoryScript : TaskScript
    {
        /// <summary>
        /// When true, voice-over audio is paused and resumed together with the timeline in DoPause,
        /// SetPause and Update. Restarts may then begin the audio at a mega-frame's
        /// macroStartAudioTime. GetFramesWithClickAnim also sets this flag when it finds a click
        /// crystal.
        /// </summary>
        private bool isTimelineNotAudio = true;
        /// <summary>
        /// Recomputed in PreSetTask from task.voiceoverTsDatas. With word timings,
        /// ShowTextByVoTimeIe drives the header text from the audio time. Without them, the camera
        /// loop shows each frame's phraseText as the frame starts.
        /// </summary>
        private bool isShowTextByTime = true;
        protected Transform taskBgImageObj;

        // frames data meged by tag. Megaframe contain frames starts from real idx to end of scene or tag change.
        private readonly List<storyFrame> megaFramesData = new List<storyFrame>();
        private TaskAnimatedStory task;

        // Object with component to show header text
        private BubbleUI_Script phrTextObj;

        private Color defaultTitleTextColor = Color.white;

        // sprite header background
        private GameObject bgHeaderArea;
        private Rect rectHeaderArea;

        /// <summary>
        /// Filled in TexturesLoaded in image order, or from spine task objects when no image has a
        /// spine. SetSpineGO pairs entry i with the i-th loaded controller, so this order decides
        /// where each skeleton is placed.
        /// </summary>
        private readonly List<prSpine> lstSpines = new List<prSpine>();
        private bool isNavigationBarShowOnEnd = true;
        private string phrText = "";
        private bool hideHeaderText;
        private bool hideTimelineByTimeout;

        // for "slide show"
        private int seekMegaFrameIdx = -1;
        /// <summary>
        /// The mega-frame chosen by the last restart. GetMegaFrameIndexByTime ignores a seek that
        /// lands on it again while dragging or within 0.8 s of that restart.
        /// </summary>
        private int lastMegaFrameIdx = -1;
        /// <summary>
        /// -1 disables the watchdog. Start_MovieCamera sets it to 0 once playback starts, and
        /// Update adds frame time to it and checks the audio when it reaches 1.2 s.
        /// </summary>
        private float watchDogTime = -1f;
        /// <summary>
        /// Stays -1 until the camera loop reaches its first frame; slide navigation refuses or
        /// waits while it is -1.
        /// </summary>
        private int curMegaFrameIdx = -1;
        /// <summary>
        /// Holds the frames whose end view lies near a skeleton crystal, and the mega-frames
        /// holding them, without duplicates. The mega-frame list goes to the progress bar and is
        /// used for click-pause timing.
        /// </summary>
        private readonly List<int> megaFramesWithClickAmim = new List<int>();
        private readonly List<int> framesWithClickAmim = new List<int>();
        private int megaRegionIdxLast = -1;
        private List<string> rtexts = new List<string>();
        private int curFrameIdx = -1;
        /// <summary>
        /// The audio time at which a deferred voice-over pause takes effect; -1 means none. DoPause
        /// sets it when a mega-frame's tagged audio runs past the mega-frame, and Update pauses the
        /// audio once playback reaches it.
        /// </summary>
        private float audioPausefrEndTime = -1f;

        // Prefab of pngs for task's sprites, almaz etc
        private GameObject imgPref;

        protected GameObject[] images;

        // position and size area of header
        private float hiddenHeaderAreaYpos, shownHeaderAreaYpos, headerAreaHeight;

        private bool atlasMode;

        // task result
        private TaskResult result;

        //spine
        private SpineLoader spineLoader;

        private readonly List<Coroutine> SpineAnimationCoList = new List<Coroutine>();
        /// <summary>
        /// Controllers returned by SpineLoader, indexed by the values in task.animationsIdMap.
        /// </summary>
        private SkeletAnimControl[] skeletonAnimCtrls;

        //for "pause" and "restart"
        protected bool _PauseMoving;

        public AnimStoryProgress animStoryProgress;

        private Coroutine MoveieCameraCoroutine;

        private float[] taskFrames_start_timestamp;    // for correction voiceover timeline
        /// <summary>
        /// isSpecialTransition[i] true means frame i starts with a screenshot cross-fade and a jump
        /// to its start view instead of a tween; index 0 stays false.
        /// </summary>
        private bool[] isSpecialTransition;
        /// <summary>
        /// Used only by CreateSilence, to stop after repeated silence replacements within a short
        /// window.
        /// </summary>
        private int silenceRepeatCount;
        private float firstStartSilene;
        private GameObject scrShotSprite;
        /// <summary>
        /// Real times of the last restart and of the last accepted seek tap, used by the debounces
        /// in GetMegaFrameIndexByTime.
        /// </summary>
        private float startRestartTime;
        private float startTapTime;
        private Coroutine RestartCameraCo;

        private Task.VoiceoverData ts;
        private string megaRegionText;
        private string regionTextLast;
        private int findParagIdx;

        private Coroutine ShowTextByTimeCo;

        private DiamondReward dr;

        private float startTimeClickAnimPause;

        private string[] frameTagLast;

        private Tweener transitionScrSh;
        /// <summary>
        /// Counts down in Update after a tap, and the navigation bar hides in its last second. Taps
        /// and subtitle toggles reset it to afterTapTargetTime.
        /// </summary>
        private float targetTime = 5f;
        private GameObject pLightSnow;
        private bool isHelperAnimForCrystal;
        private Vector3 crystalPosition;
        private CrystalScrt pauseCrystalScrt;
        private bool isInternalPause;
        private readonly List<string> animNameClickedList = new List<string>();

        private VoiceOverDummy voiceOverDummy;
        private bool isClickAnimAndFramePaused;

        // ------------

        const float naviBarHideTime = 1;
        const float startTargetTime = 5f;
        const float afterTapTargetTime = 3.5f;

        private bool timerEnable;
        protected bool endPlay;
        private RaycastHit hit;

        /// <summary>
        /// Indices of mega-frames that pause at their end. A non-empty list, like pauseAtFrameEnds,
        /// enables slide navigation and crystal score stocking.
        /// </summary>
        private readonly List<int> pauseRegionsLst = new List<int>();
        /// <summary>
        /// Crystal score gathered while pauses exist; when it is above zero at the end, the diamond
        /// score panel is updated.
        /// </summary>
        private int taskAdditionalScoreStock = 0;

        private Coroutine Text_FadeOutCo;
        private Coroutine IeRunPausesCo;

        private Coroutine RunSpineAnimationCo;

        /// <summary>
        /// Set by NextSlide when the last mega-frame is passed in click mode. The end of play then
        /// skips its one-second wait and turns on auto-forward.
        /// </summary>
        private bool lastFrameClickable;
        /// <summary>
        /// Created only when AppConfig.notHideNaviPanelInAnimStory is set; SetPause shows or hides
        /// it.
        /// </summary>
        private PlayMark playMark;

        protected bool IsBackGrdImg
        {
            get
            {
                return isBackGrdImg;
            }

            set
            {
                isBackGrdImg = value;
            }
        }

        private bool isBackGrdImg;

        /// <summary>
        /// Set once SetSpineGO has run; only then does Start_MovieCamera start spine animations.
        /// </summary>
        private bool isSpines;

        /// <summary>
        /// The static events are subscribed only while the script is enabled and are removed in
        /// OnDisable, so a disabled or destroyed script is not called back.
        /// </summary>
        private void OnEnable()
        {
            SkeletAnimControl.OnEndSequence += OnEndSpineAnimSequence;
            Visibility.OnClickVisibility += OnClickVisibility;
        }

        private void OnDisable()
        {
            SkeletAnimControl.OnEndSequence -= OnEndSpineAnimSequence;
            Visibility.OnClickVisibility -= OnClickVisibility;
        }

        /// <summary>
        /// Pauses the story and opens a checkbox dialog for subtitles and timeline. Returns at once
        /// if a dialog is already shown. The option strings double as ids for
        /// OnToggleAnimStoryCheckBox and are translated only for display.
        /// </summary>
        public void SettingsDialog()
        {
            if (DialogM.isShown())
                return;
            SetPause(true);
            string[] options = { "Subtitles", "Timeline" };
            DialogM.CbDialogItem[] dlData = new DialogM.CbDialogItem[options.Length];
            for (int i = 0; i < options.Length; i++)
            {
                dlData[i].id = options[i];
                dlData[i].text = string.IsNullOrEmpty(options[i]) ? "checkbox_" + (i + 1) : Localization.Translate(options[i]);
            }
            // A box starts checked when its feature is currently on, that is, when its hide flag
            // is false.
            if (!hideHeaderText) dlData[0].state = true;
            if (!hideTimelineByTimeout) dlData[1].state = true;
            DialogM.CreateCheckBoxDialog(transform, dlData, OnToggleAnimStoryCheckBox,
                (string name) =>
                {
                    // Closing the dialog resumes playback.
                    SetPause(false);
                },
                (string name) => {
                    // Opens the bug report dialog. The checkbox dialog's z position changes while
                    // the report is open and is reset when it closes. Sending a report also
                    // destroys the checkbox dialog.
                    DialogM.SetDialogZPos(100f);
                    BugSelectDialog.CreateObj(task.lesson);
                    BugSelectDialog.Instance.transform.position = new Vector3(0f, 0f, CyvibexController.dialogPosZ);
                    BugSelectDialog.Instance.SubscribeOnClose(() => { DialogM.ResetDialogZPos(); });
                    BugSelectDialog.Instance.SubscribeOnReportSent(() => { DialogM.DestroyObj(false); });
                },
                (string name) => { DialogM.DestroyObj(false); }
            );
        }

        /// <summary>
        /// Subtitles only changes the brightness of the progress bar's CC button. Timeline stores
        /// the inverse of the check in hideTimelineByTimeout and persists it, and InitObjs reads it
        /// back on the next story.
        /// </summary>
        private void OnToggleAnimStoryCheckBox(bool isCheck, string flag)
        {
            switch (flag)
            {
                case "Subtitles":
                    if (animStoryProgress != null)
                        animStoryProgress.CCBtnBright = isCheck;
                    break;
                case "Timeline":
                    hideTimelineByTimeout = !isCheck;
                    Settings.SetFlag("hideTimelineByTimeout", hideTimelineByTimeout);
                    break;
            }
        }

        /// <summary>
        /// The dummy voice-over is added at awake so it exists before Start. Seeking, pausing, the
        /// camera loop and the spine animations all read its time.
        /// </summary>
        protected override void InitOnAwake()
        {
            base.InitOnAwake();
            voiceOverDummy = gameObject.AddComponent<VoiceOverDummy>();
        }

        // Use this for initialization
        private void Start()
        {
            // Nothing is built if the current task cannot be initialised.
            TaskAnimatedStory animStoryTask = (TaskAnimatedStory)InitCurrentTask();

            if (animStoryTask == null)
                return;
            // used in SlideShow
            if (AppConfig.isClickableBgInAnimStory)
            {
                // A screen-sized 2D collider at the story's origin, so a tap on empty background
                // still hits a collider in Update and counts as a tap.
                Transform img_bg = new GameObject("img_bg", typeof(BoxCollider2D)).transform;
                img_bg.GetComponent<BoxCollider2D>().size = new Vector2(CyvibexController.ScreenWidth, CyvibexController.ScreenHeight);
                img_bg.SetParent(transform);
                img_bg.localPosition = Vector3.zero;
            }

            if (AppConfig.notHideNaviPanelInAnimStory)
                playMark = PlayMark.CreateObj(transform, Vector2.one * CyvibexController.ScreenHeight * 0.1f, -CyvibexController.padding * 10f);
            isTouchScreenLogs = true;
            updateForceIfDone = true;
            OnStart(animStoryTask);
        }

        /// <summary>
        /// The result is fetched before the areas load; LoadTaskAreas continues in SetAreas.
        /// </summary>
        protected void OnStart(TaskAnimatedStory tsk)
        {
            task = tsk;
            result = LessonResult.GetTaskResult(task);
            LoadTaskAreas(SetAreas);
        }

        /// <summary>
        /// Only the bubble area is kept, as the header; the work and work2 areas are destroyed.
        /// </summary>
        private void SetAreas(Task.Area[] areasData, BoxCollider bkgCollider)
        {
            GameObject firstBubble = null;
            foreach (var area in areasData)
            {
                if (area.name == "bubble")
                {
                    firstBubble = area.oArea;
                    headerAreaHeight = area.rect.height;
                    // Hidden puts the header's centre half a header plus padding above the top
                    // edge, and shown puts its top on the top edge. Example: screen height 10,
                    // header height 2 and padding 0.1 give hidden y = 5 + 1 + 0.1 = 6.1 and shown
                    // y = 5 − 1 = 4 for an animated story.
                    hiddenHeaderAreaYpos = CyvibexController.ScreenHeight * 0.5f + headerAreaHeight * 0.5f + CyvibexController.padding;
                    // For other tasks, the shown position is lowered by 1.3 answer-area heights,
                    // and the bubble's own font colour becomes the text colour (white if it is
                    // unset).
                    shownHeaderAreaYpos = CyvibexController.ScreenHeight * 0.5f - headerAreaHeight * 0.5f - (!CurrentTask.isAnimatedStory ? answerAreaHeight * 1.3f : 0);
                    if (!CurrentTask.isAnimatedStory)
                        defaultTitleTextColor = area.fontColor == default(Color) ? Color.white : area.fontColor;
                }
                else if (area.name == "work")
                    Destroy(area.oArea);
                else if (area.name == "work2")
                    Destroy(area.oArea);
            }

            // Without a header area, the bubble is destroyed and bgHeaderArea stays null. That
            // turns off subtitle text, header sliding and fades later on.
            if (task.isHeaderArea)
            {
                bgHeaderArea = firstBubble;
                phrTextObj = titleBubbleScript;
                phrTextObj.TitleTextMesh.color = defaultTitleTextColor;
                phrTextObj.SetTextAligement(TextAnchor.MiddleCenter);
            }
            else
                Destroy(firstBubble);
            // The flavour frame is stretched 4% vertically and raised; OnDestroyTask puts back
            // scale 1 and y 0.
            if (CyvibexController.flavorFrameSpr != null && CurrentTask.isAnimatedStory)
            {
                CyvibexController.flavorFrameSpr.transform.localScale = new Vector3(1, 1.04f, 1f);
                var pos = CyvibexController.flavorFrameSpr.transform.localPosition;
                pos.y += CyvibexController.padding * PERCENT_WIDTH_TO_MOVE_IN;
                CyvibexController.flavorFrameSpr.transform.localPosition = pos;
            }
            InitObjs();
        }

        /// <summary>
        /// Builds the progress bar if the task wants one and requests textures for all non-spine
        /// images; play continues in TexturesLoaded.
        /// </summary>
        protected void InitObjs()
        {
            endPlay = false;
            hideTimelineByTimeout = Settings.HasFlag("hideTimelineByTimeout");
            rectHeaderArea = new Rect(0f, 0f, 0f, 0f);

            if (task.isProgressArea)
            {
                animStoryProgress = AnimStoryProgress.CreateInstance(transform, !AppConfig.isSubtitleBtn);
                animStoryProgress.SubscribeOnOnCCBtnUnderline(EnableSubTitles);
                animStoryProgress.isTimeStampPointerIcon = false;
                animStoryProgress.IsDimondsShow = true;
                animStoryProgress.IsStarShow = true;
                animStoryProgress.SubscribeOnProgress(SeekByProgressPct);
            }

            // Keeps one slot per story image, left null for spine images, because TexturesLoaded
            // reads textures[i] for image i.
            string[] bgImages = new string[task.storyImages.Length];
            for (int h = 0; h < task.storyImages.Length; h++)
            {
                if (task.storyImages[h].storySpine == null)
                    bgImages[h] = task.storyImages[h].imagePath;
            }

            // Unused assets are released before the new textures load.
            Resources.UnloadUnusedAssets();
            Storage.GetTextures(bgImages, TexturesLoaded);
        }

        /// <summary>
        /// Walks back from frame idx while the earlier frame's second or third tag equals this
        /// frame's first tag. Returns the start timestamp of the farthest such frame, or -1 when
        /// the frame just before does not qualify. Example: frame 5 has tags [b], frame 4 [a,b],
        /// frame 3 [x,b] and frame 2 [y]. Frames 4 and 3 match, frame 2 has only one tag, so frame
        /// 3's start is returned.
        /// </summary>
        private float GetStartAudioTime(int idx)
        {
            var ts = -1f;
            for (int i = 0; i < task.FramesData.Length; i++)
            {
                var lastIdx = idx - (i + 1);
                if (lastIdx < 0 || task.FramesData[lastIdx].frTags == null || task.FramesData[lastIdx].frTags.Length <= 1
                                || !(task.FramesData[idx].frTags[0] == task.FramesData[lastIdx].frTags[1]
                                || task.FramesData[lastIdx].frTags.Length > 2 && task.FramesData[idx].frTags[0] == task.FramesData[lastIdx].frTags[2]))
                    break;
                ts = task.FramesData[lastIdx].start_timestamp;
            }

            return ts;
        }

        /// <summary>
        /// Walks forward from idx while the next frame's second tag equals this frame's first tag.
        /// Returns the end timestamp of the last such frame, or -1. Unlike GetStartAudioTime, only
        /// the second tag is compared.
        /// </summary>
        private float GetEndAudioTime(int idx)
        {
            var ts = -1f;
            for (int i = 0; i < task.FramesData.Length; i++)
            {
                var frameIdx = idx + (i + 1);
                if (frameIdx > task.FramesData.Length - 1 || !(task.FramesData[frameIdx].frTags?.Length > 1)
                    || task.FramesData[idx].frTags[0] != task.FramesData[frameIdx].frTags[1])
                    break;
                ts = task.FramesData[frameIdx].end_timestamp;
            }

            return ts;
        }

        /// <summary>
        /// Acts only when a header exists. It slides the header in or out over 0.2 s, counts the
        /// button press, restarts the navigation hide timer at 3.5 s and records the choice for the
        /// settings dialog.
        /// </summary>
        protected void EnableSubTitles(bool value)
        {
            if (bgHeaderArea != null)
            {
                task.ccBtnPushCount++;
                bgHeaderArea.transform.DOLocalMoveY(value ? shownHeaderAreaYpos : hiddenHeaderAreaYpos, 0.2f);
                targetTime = afterTapTargetTime;
                timerEnable = true;
                hideHeaderText = !value;
            }
        }

        /// <summary>
        /// Builds one sprite per story image under a new background root and positions each from
        /// top-left background coordinates. It adds text labels and click handlers, then continues
        /// to spine loading or directly to PreSetTask.
        /// </summary>
        private void TexturesLoaded(Texture2D[] textures)
        {
            taskBgImageObj = new GameObject("BackGrdObj").transform;
            taskBgImageObj.parent = transform;
            // The background root sits at z 30; this also changes the value stored in the task.
            task.bg_position.z = 30f;
            taskBgImageObj.localPosition = task.bg_position;
            string[] paths = new string[textures.Length];
            for (int i = 0; i < textures.Length; i++)
                paths[i] = "image_" + i;
            GameObject collection = null;
            if (atlasMode)
            {
                collection = SpriteCollectionUtils.CreateCollection(textures, paths, false, true);
                if (collection == null)
                    return;

                SpriteCollectionUtils.SetCreatedCollection(gameObject);
            }
            images = new GameObject[task.storyImages.Length];
            for (int i = 0; i < images.Length; i++)
            {
                var size = task.storyImages[i].size;
                var pos = task.storyImages[i].position;
                if (atlasMode)
                {
                    images[i] = Instantiate(collection);
                    images[i].GetComponent<tk2dSprite>().SetSprite(i);
                    Vector3 srcsize = images[i].GetComponent<BoxCollider>().size;
                    // Scaled by the width ratio only, so the atlas sprite keeps its aspect.
                    var sc = size.x / srcsize.x;
                    images[i].GetComponent<tk2dSprite>().scale = new Vector2(sc, sc);
                    images[i].GetComponent<BoxCollider2D>().size = size;

                }
                else
                {
                    images[i] = TaskUtils.CreateSpriteQuad(textures[i], Vector2.one * size);
                    images[i].AddComponent<BoxCollider2D>().size = Vector2.one * size;
                }
                images[i].transform.SetParent(taskBgImageObj.transform);
                images[i].name = "img_" + i;
                var incX = pos.x + (size.x / 2);
                var incY = pos.y + (size.y / 2);
                // Image coordinates start at the background's top-left with y down; they are moved
                // to the background's centre with y up. Example: on a 1000×800 background, an
                // image at (100, 50) of size 200×100 has centre offsets 200 and 100, giving (−300,
                // 300). z is pos.z × −0.5.
                var startPosition = new Vector3(-task.bg_size.x / 2 + incX, task.bg_size.y / 2 - incY, pos.z * -0.5f);
                images[i].transform.localPosition = startPosition;
                if (task.storyImages[i].storySpine != null)
                {
                    task.storyImages[i].storySpine.idImage = i;
                    lstSpines.Add(task.storyImages[i].storySpine);
                }
                if ((!string.IsNullOrEmpty(task.storyImages[i].textContent)))
                {
                    // A texture 1 pixel wide or less is treated as a placeholder: its renderer is
                    // removed so only the text shows.
                    if (textures[i].width <= 1)
                        Destroy(images[i].GetComponent<Renderer>());
                    if (!task.storyImages[i].textInput)
                    {
                        // A static label is made only for images without text input whose data is
                        // empty or contains '*'; the collider follows isClickable.
                        if (string.IsNullOrEmpty(task.storyImages[i].data) || task.storyImages[i].data.IndexOf('*') > -1)
                        {
                            images[i].GetComponent<BoxCollider2D>().enabled = task.storyImages[i].isClickable;
                            if (task.storyImages[i].isVisible)
                            {
                                var uiText = UTextCreate.CreateUiTextGO(images[i], "TextField");

                                uiText.color = task.storyImages[i].textColorHex.HexToColor();
                                uiText.alignment = TextAnchor.MiddleCenter;
                                uiText.rectTransform.localPosition = new Vector3(0f, 0f, -1);
                                var text = task.storyImages[i].textContent;
                                uiText.Visible = !string.IsNullOrEmpty(text);

                                uiText.FontSize(45f, 5f);
                                uiText.TextContainerSize = size;
                                uiText.text = text;
                            }
                        }
                    }
                }
                // Visibility reports clicks through its static event to OnClickVisibility, with
                // this image's index.
                if (task.storyImages[i].objVisibilites != null)
                {
                    var vis = images[i].AddComponent<Visibility>();
                    vis.storyItemIdx = i;
                }

                // A clickable image not bound to a spine bounding box switches on click mode. In
                // that mode frames pause for clicks, the navigation panel stays visible and the
                // forward timer is short.
                if (task.storyImages[i].bboxSpineId == -1 && task.storyImages[i].isClickable)
                {
                    var vis = images[i].AddComponent<Visibility>();
                    vis.storyItemIdx = i;
                    isClickAnimAndFramePaused = true;
                    images[i].GetComponent<BoxCollider2D>().enabled = true;
                }
            }
            for (var i = 0; i < megaFramesData.Count; i++)
            {
                if (megaFramesData[i].pauseAtEnd)
                    pauseRegionsLst.Add(i);
            }
            if (atlasMode)
                Destroy(collection);

            // With no frames there is nothing to play: the forward timer is cleared and the task
            // quits, after the images have been built.
            if (task.FramesData == null || task.FramesData.Length == 0)
            {
                Debug.LogWarning("No taskFramesData!, quiting");
                frwButtonTScript.SetCircleTimer(-1);
                Quit("No taskFramesData!");
                return;
            }
            // Spine task objects are used only when no story image has a spine; an id that does
            // not parse becomes 0.
            if (task.taskObjects != null && lstSpines.Count == 0)
            {
                for (int i = 0; i < task.taskObjects.Length; i++)
                {
                    if (task.taskObjects[i]?.type == "spine")
                    {
                        prSpine objSpine = new prSpine();
                        var tss = (TEventObjectSpine)task.taskObjects[i];
                        objSpine.jsonPath = tss.jsonPath;
                        objSpine.referenceHeight = tss.referenceHeight;
                        objSpine.texturePaths = tss.texturePaths;
                        objSpine.animationNames = tss.animationNames;
                        objSpine.dataPath = tss.dataPath;
                        int id;
                        int.TryParse(tss.id, out id);
                        objSpine.id = id;
                        lstSpines.Add(objSpine);
                    }
                }
            }
            // Both paths end in PreSetTask; with skeletons, it runs from SetSpineGO after loading.
            if (lstSpines != null && lstSpines.Count > 0 && textures != null)
            {
                if (spineLoader == null)
                    spineLoader = gameObject.AddComponent<SpineLoader>();
                spineLoader.taskStoryImages = task.storyImages;
                SpineLoader.LoadSpineSkeletons(gameObject, spineObjects: lstSpines.ToArray(), callback: SetSpineGO);
            }
            else
                PreSetTask();
        }

        /// <summary>
        /// Places each loaded skeleton. A skeleton with an image goes over it, and the image's own
        /// renderer, mesh filter, collider and atlas sprite are removed so only the skeleton draws.
        /// Otherwise the skeleton goes under the background root at z −10. Each is offset by
        /// −canvasCentre so its canvas centre lands on the parent's origin. Then bounding-box
        /// images are linked to spine slots and PreSetTask runs; a null array quits the task
        /// instead.
        /// </summary>
        private void SetSpineGO(SkeletAnimControl[] skAnimCtrls)
        {
            if (skAnimCtrls == null)
            {
                Debug.LogError("Spine Skeleton is null");
                Quit("Spine Skeleton is null");
                return;
            }
            skeletonAnimCtrls = skAnimCtrls;
            if (skeletonAnimCtrls != null && skeletonAnimCtrls.Length > 0)
            {
                for (int i = 0; i < skeletonAnimCtrls.Length; i++)
                {
                    if (skeletonAnimCtrls[i] != null)
                    {
                        if (lstSpines[i].idImage > -1)
                        {
                            skeletonAnimCtrls[i].transform.parent = images[lstSpines[i].idImage].transform;
                            if (atlasMode)
                            {
                                var mat = images[lstSpines[i].idImage].GetComponent<tk2dBaseSprite>();
                                if (mat != null)
                                    mat.SmartDestroy();
                            }
                            var rnd = images[lstSpines[i].idImage].GetComponent<Renderer>();
                            if (rnd != null)
                                rnd.SmartDestroy();

                            var mshfcs = images[lstSpines[i].idImage].GetComponent<MeshFilter>();
                            if (mshfcs != null)
                                mshfcs.SmartDestroy();

                            var bxc = images[lstSpines[i].idImage].GetComponent<BoxCollider>();
                            if (bxc != null)
                                bxc.SmartDestroy();

                            var canvasCentre = skeletonAnimCtrls[i].canvasCentre;
                            skeletonAnimCtrls[i].transform.localPosition = new Vector3(-canvasCentre.x, -canvasCentre.y, 0f);
                        }
                        else
                        {
                            skeletonAnimCtrls[i].transform.SetParent(taskBgImageObj.transform);
                            var canvasCentre = skeletonAnimCtrls[i].canvasCentre;
                            skeletonAnimCtrls[i].transform.localPosition = new Vector3(-canvasCentre.x, -canvasCentre.y, -10f);
                        }
                        // Crystals inside skeletons are scaled by the inverse of the skeleton
                        // scale and keep that as defaultScale for SetVisibleAllCrystals. Each is
                        // worth 10 and reports clicks to OnClickScCrystal.
                        var csrScr = skeletonAnimCtrls[i].GetComponentsInChildren<CrystalScrt>();
                        if (csrScr != null)
                        {
                            foreach (var csr in csrScr)
                            {
                                csr.transform.localScale = Vector3.one / skeletonAnimCtrls[i].skeleton.scale;
                                csr.defaultScale = csr.transform.localScale.x;
                                csr.CrystalScore = 10;
                                csr.SubscribeOnCristalClick(OnClickScCrystal);
                            }
                        }
                    }
                }
            }
            isSpines = true;
            // For each image naming a bounding box, the spine image whose spine id equals
            // bboxSpineId is searched for a slot of that name under its first child. The slot gets
            // a Visibility with the bounding-box image's index, and that image's collider and
            // particles are turned off so clicks land on the slot.
            for (int i = 0; i < images.Length; i++)
            {
                if (!string.IsNullOrEmpty(task.storyImages[i].bboxName))
                {
                    for (int j = 0; j < images.Length; j++)
                    {
                        if (task.storyImages[j].storySpine != null && task.storyImages[i].bboxSpineId == (task.storyImages[j].storySpine.id))
                        {
                            var slot = images[j].transform.GetChild(0).Find(task.storyImages[i].bboxName);
                            if (slot != null)
                            {
                                var vis = slot.gameObject.AddComponent<Visibility>();
                                vis.storyItemIdx = i;

                                var obj = images[i];

                                var bc2D = obj.GetComponent<BoxCollider2D>();
                                if (bc2D != null)
                                    bc2D.enabled = false;

                                var pSys = obj.GetComponentInChildren<ParticleSystem>();
                                if (pSys != null)
                                    pSys.Stop();
                            }
                            else
                                Dbg.LogDevWarning("No slot name found matching baunding box name, when creating bb they match in Spine!", "slotName != bb name");
                        }
                    }
                }
            }
            PreSetTask();
        }

        /// <summary>
        /// Groups consecutive frames with the same first tag into one mega-frame. A frame without
        /// tags is its own mega-frame and is the frame object itself, not a copy. A group copies
        /// start values from its first frame and end values from its last, and joins their phrase
        /// texts with spaces. Example: tags [a], [a], [b] and none give mega-frames 0–1, 2 and 3,
        /// the first with text "t0 t1".
        /// </summary>
        private void CreateMegaFrames()
        {
            GetFramesWithClickAnim();
            storyFrame megaFrame = null;
            for (int i = 0; i < task.FramesData.Length; i++)
            {
                bool isMegaAdded = false;
                bool isEnd = false;
                bool isLast = i >= task.FramesData.Length - 1;

                if (task.FramesData[i].frTags == null || task.FramesData[i].frTags.Length == 0)
                {
                    megaFrame = task.FramesData[i];
                    megaFrame.startFrIdx = megaFrame.endFrIdx = i;
                    if (framesWithClickAmim.Contains(i))
                        task.FramesData[i].pauseAtEnd = true;
                    frameTagLast = null;
                    megaFramesData.Add(megaFrame);
                    continue;
                }

                // True on the final frame, or when the next frame has no tags or a different first
                // tag.
                var frTagIsLast = isLast || task.FramesData[i].frTags[0] != (task.FramesData[i + 1].frTags?.Length > 0 ? task.FramesData[i + 1].frTags[0] : null);
                //if frameTag changed
                if (task.FramesData[i].frTags[0] != frameTagLast?[0])
                {
                    frameTagLast = task.FramesData[i].frTags;
                    megaFrame = new storyFrame();
                    megaFrame.startFrIdx = i;
                    megaFrame.start_position = task.FramesData[i].start_position;
                    megaFrame.start_timestamp = task.FramesData[i].start_timestamp;
                    megaFrame.start_size = task.FramesData[i].start_size;
                    megaFrame.phraseText = task.FramesData[i].phraseText;
                    megaFrame.end_position = task.FramesData[i].end_position;
                    megaFrame.end_timestamp = task.FramesData[i].end_timestamp;
                    megaFrame.end_size = task.FramesData[i].end_size;
                    megaFrame.highlight_ts = task.FramesData[i].highlight_ts;
                    megaFrame.frTags = task.FramesData[i].frTags;
                    // macroStartAudioTime and macroEndAudioTime let a restart or a pause reach
                    // earlier or later audio of frames linked by tags.
                    megaFrame.macroStartAudioTime = GetStartAudioTime(i);
                    if (frTagIsLast)
                    {
                        megaFrame.endFrIdx = i;
                        isMegaAdded = isEnd = true;
                        // A single-frame group pauses at a click-anim frame unless it is the very
                        // last frame; inner frames of a group never pause.
                        if (framesWithClickAmim.Contains(i) && !isLast)
                            task.FramesData[i].pauseAtEnd = true;
                    }
                    else task.FramesData[i].pauseAtEnd = false;
                }
                else if (megaFrame != null)
                {
                    if (frTagIsLast)
                    {
                        megaFrame.end_position = task.FramesData[i].end_position;
                        megaFrame.end_timestamp = task.FramesData[i].end_timestamp;
                        megaFrame.end_size = task.FramesData[i].end_size;
                        megaFrame.endFrIdx = i;
                        megaFrame.phraseText = megaFrame.phraseText + " " + task.FramesData[i].phraseText;
                        isMegaAdded = isEnd = true;
                        if (framesWithClickAmim.Contains(i))
                            task.FramesData[i].pauseAtEnd = true;
                    }
                    else
                    {
                        megaFrame.phraseText = megaFrame.phraseText + " " + task.FramesData[i].phraseText;
                        task.FramesData[i].pauseAtEnd = false;
                    }
                }

                // Copied on every frame, so the mega-frame ends up with the value of its group's
                // last frame.
                if (megaFrame != null)
                    megaFrame.pauseAtEnd = task.FramesData[i].pauseAtEnd;
                if (isEnd)
                {
                    megaFrame.macroEndAudioTime = GetEndAudioTime(i);
                }

                if (isMegaAdded)
                    megaFramesData.Add(megaFrame);
            }

            for (var i = 0; i < framesWithClickAmim.Count; i++)
            {
                var idx = GetMegaFrameIdxByFrIdx(framesWithClickAmim[i]);
                if (!megaFramesWithClickAmim.Contains(idx))
                    megaFramesWithClickAmim.Add(idx);
            }
        }

        /// <summary>
        /// Resets the play statistics, builds mega-frames, then gives subclasses CreateExObjs
        /// before SetTask. Mega-frames come first because GetFramesWithClickAnim can switch click
        /// mode on, which the block below reacts to.
        /// </summary>
        private void PreSetTask()
        {
            isShowTextByTime = task.voiceoverTsDatas != null;

            task.clickAnimTime = 0;
            task.clickablePoints = 0;
            task.clickedPointsCount = 0;
            task.clicksTotalCount = 0;
            CreateMegaFrames();

            if (isClickAnimAndFramePaused)
            {
                task.isShowNaviPanelAlways = true;
                if (animStoryProgress != null)
                    animStoryProgress.Show(AnimStoryProgress.ShowMode.up);
            }
            CreateExObjs();
            SetTask();
        }

        protected virtual void CreateExObjs()
        {
        }

        /// <summary>
        /// Returns if the task is already running. Sets the navigation and forward-button state
        /// from the saved result, starts a forward countdown for unfinished tasks, then starts the
        /// camera coroutine.
        /// </summary>
        public override void RunTask(bool isNavigationEnable = true)
        {
            if (isTaskRun())
                return;
            if (!task.isShowNaviPanelAlways && !AppConfig.notHideNaviPanelInAnimStory)
                CyvibexController._NavigationBar.SetVisible(false);
            bool isDone = false;
            CyvibexController._NavigationBar.SetTaskMode();

            if (result != null)
            {
                currStatus = result.status;

                // Statuses are compared as integers, so this relies on their order. FullyViewed or
                // better gives an immediate forward button; click mode gives a 2-second timer.
                if ((int)result.status >= (int)TaskResult.Status.FullyViewed && !AppConfig.DisableFwdBtnUntilDoneSlideShow)
                    frwButtonTScript.SetCircleTimer(0);
                else if (isClickAnimAndFramePaused)
                    frwButtonTScript.SetCircleTimer(2);
                // A done task outside movie mode runs its helper at once and reports completion
                // without the done panel.
                if (result.status == TaskResult.Status.Done && !CyvibexController.IsMovieMode)
                {
                    isDone = true;
                    RunAnimOnStart();
                    // circle timer auto off
                    frwButtonTScript.SetCircleTimer(0);
                    if (task.isAnimatedStory)
                    {
                        isShowDonePanelOnDone = false;
                        NotifyOnNewAnswerGiven(isAllAnswerFinish: true, isResultLoading: true);
                    }
                    if (isShowDonePanelOnDone && !CyvibexController.IsMovieMode)
                        ShowDonePanel(false, false, false);
                }
            }
            // Tasks in a group keep the bar hidden unless configured to show it; otherwise a done
            // task shows it.
            if (CurrentTask.belongsToGroupId > -1 && !task.isShowNaviPanelAlways && !AppConfig.notHideNaviPanelInAnimStory)
                CyvibexController._NavigationBar.SetVisible(false);
            else if (isDone && !CyvibexController.IsMovieMode)
                CyvibexController._NavigationBar.SetVisible(true);

            // Tasks that jump to another task, and prerolls, do not show the navigation bar at the
            // end.
            if (CurrentTask.gotoTaskId > -1 || CurrentTask.flow == Task.Flow.Preroll)
                isNavigationBarShowOnEnd = false;

            OnRunTask();
            if ((int)CurrStatus < (int)TaskResult.Status.Done)
            {
                int time = -1;
                if ((int)CurrStatus < (int)TaskResult.Status.FullyViewed)
                {
                    // The countdown in seconds is the last frame's end time divided by 1.5, so 30
                    // s of story gives 20, or 2 in click mode. A task that is FullyViewed but not
                    // done keeps -1 and gets no timer.
                    time = !isClickAnimAndFramePaused
                        ? (int)(task.FramesData[task.FramesData.Length - 1].end_timestamp / 1.5f)
                        : 2;
                }

                //auto enabled forwarding for already done and currently in progress
                if (User.IsUserVELVATIX && User.SkipStory)
                    time = 0;

                if (time > -1)
                    frwButtonTScript.SetCircleTimer(time).OnEndTimer(() =>
                    {
                        if (!AppConfig.DisableFwdBtnUntilDoneSlideShow)
                        {
                            // When the countdown ends, prerolls and postrolls are marked viewed.
                            if (CurrentTask.flow == Task.Flow.Preroll || CurrentTask.flow == Task.Flow.Postroll)
                                SetViewed();
                        }
                        if (User.IsUserVELVATIX && User.SkipStory)
                            currStatus = TaskResult.Status.Done;
                    });
            }

            MoveieCameraCoroutine = StartCoroutine(Start_MovieCamera());
            _loaded = true;
            timerEnable = true;
            SaveLastTaskId();

            if (User.IsUserVELVATIX && task != null && !task.lesson.isSystem)
            {
                var prgs = (int)LessonResult.GetProgress(task.lesson.number);
                User.AddActivity(User.ActivityType.Lesson, task.lesson.number, prgs, task.taskId, CurrStatus == TaskResult.Status.Done);
            }
        }

        protected virtual void OnRunTask() { }

        /// <summary>
        /// calculation initial and final rotation for background
        /// </summary>
        /// <param name="lpos"></param>
        /// <param name="idx"></param>
        /// <param name="isStart"></param>
        protected float GetBgImageScaleAndPos(out Vector3 lpos, int idx = 0, bool isStart = true)
        {
            // Returns the scale that fits frame idx's start or end rectangle into the screen, the
            // smaller of the height and width ratios. lpos gets the background position that puts
            // the rectangle's centre at the origin. Example: background 1600×900, rectangle at (0,
            // 0) of size 800×450, screen 16×9. The scale is 0.02, the centre is (−400, 225) and
            // lpos is (8, −4.5, −5).
            Vector2 start_pos;
            if (!isStart)
                start_pos = task.FramesData[idx].end_position;
            else
                start_pos = task.FramesData[idx].start_position;

            Vector2 size = isStart ? task.FramesData[idx].start_size : task.FramesData[idx].end_size;
            float bgImageScale = CyvibexController.ScreenHeight / size.y < CyvibexController.ScreenWidth / size.x ? CyvibexController.ScreenHeight / size.y : CyvibexController.ScreenWidth / size.x;
            bgImageScale = Mathf.Abs(bgImageScale);
            var incX = start_pos.x + (size.x / 2);
            var incY = start_pos.y + (size.y / 2);
            //START POSITION :
            Vector3 start_centreUnitBG = new Vector3(-task.bg_size.x / 2 + incX, task.bg_size.y / 2 - incY, -5); // set to centre of image print

            //END POSITION :
            //From initial position magnify to scale correctly filling whole screen in both X & Y
            Vector3 startneg_centreUnitBG = new Vector3(start_centreUnitBG.x * (-1), start_centreUnitBG.y * (-1), -5);
            startneg_centreUnitBG.x *= bgImageScale;
            startneg_centreUnitBG.y *= bgImageScale;
            //complement the moved position (offset from origin) gained from multiplying by scale (but to the other side)
            lpos = startneg_centreUnitBG;
            return bgImageScale;
        }

        /// <summary>
        /// Replaces the voice-over with a silent mono clip. Its length is silenceDuration when that
        /// is set and at least duration, else duration plus 3 s: 20 s gives 23 s, which is
        /// 1,014,300 samples at 44100 Hz. Returns false and quits on the fourth call within 5 s of
        /// the first.
        /// </summary>
        private bool CreateSilence(float duration)
        {
            if (CyvibexController.voiceOverAudio.audioSource != null)
                CyvibexController.voiceOverAudio.audioSource.Destroy();
            CyvibexController.voiceOverAudio.audioSource = new StreamingAudioSourceInterop(null, CyvibexController.soundControl.gameObject, false);
            float durationOfSilence = task.silenceDuration > 0 && task.silenceDuration >= duration ? task.silenceDuration : duration + 3f;
            const int freqNormal = 44100;
            AudioClip audioClip = AudioClip.Create("SunSilence", (int)(freqNormal * durationOfSilence), 1, freqNormal, false);
            CyvibexController.voiceOverAudio.audioSource.clip = audioClip;
            Dbg.Log("CreateSilence voiceover duration = " + CyvibexController.voiceOverAudio.audioSource.duration, Color.white);

            // The first call records the time; calls within 5 s of it raise the count, and a later
            // call resets it to 0.
            if (silenceRepeatCount == 0)
                firstStartSilene = Time.realtimeSinceStartup;
            if (Time.realtimeSinceStartup - firstStartSilene < 5)
                silenceRepeatCount += 1;
            else
                silenceRepeatCount = 0;
            if (silenceRepeatCount > 3)
            {
                Quit("silenceRepeatCount > 3");
                return false;
            }
            return true;
        }

        //слайдшоу экшланги
        private void SeekByProgressPct(float pct, int idx, bool isDrag, bool isClick)
        {
            if (pct >= 0f && pct <= 100f)
                Seek(pct / 100, idx, isDrag);
        }

        /// <summary>
        /// With the dummy timeline active, the fraction maps to a time over its duration (0.5 of 40
        /// s is 20 s) and the matching mega-frame is restarted; an idle dummy is started first.
        /// Otherwise only a valid idx turns auto-play on.
        /// </summary>
        private void Seek(float seek, int idx, bool isDrag)
        {
            var iFrame = -1;
            if (voiceOverDummy.IsEnable && !float.IsNaN(voiceOverDummy.duration))
            {
                if (!voiceOverDummy.IsPlaying && !voiceOverDummy.IsPausing)
                    voiceOverDummy.PlayAudio();

                var _time = Mathf.Clamp01(seek) * voiceOverDummy.duration;

                var megaFrameIdx = GetMegaFrameIndexByTime(_time, isDrag);

                if (megaFrameIdx > -1)
                    RestartCamera(megaFrameIdx);
            }
            else iFrame = idx;
            if (iFrame > -1)
                isAutoPlayEnabled = true;
        }

        /// <summary>
        /// Percent of the dummy's time over its duration: 10 s of 40 s gives 25.
        /// </summary>
        private void SetProgress()
        {
            if (animStoryProgress != null)
            {
                if (voiceOverDummy.IsEnable && voiceOverDummy.time > 0 && !float.IsNaN(voiceOverDummy.duration))
                {
                    var pct = (voiceOverDummy.time) / (voiceOverDummy.duration / 100);
                    animStoryProgress.SetProgress(pct);
                }
            }
        }

        //for SlideShow
        private int GetMegaFrameIndexByTime(float time, bool isDrag)
        {
            // Returns -1 while a restart is running and for taps less than 0.2 s apart. The time
            // is shifted by the first frame's start, where the timeline begins. With a first frame
            // at 1.5 s, a seek time of 20 s searches for 21.5 s, and each mega-frame's end is
            // excluded.
            if (RestartCameraCo != null || Time.realtimeSinceStartup - startTapTime < 0.2f)
                return -1;

            startTapTime = Time.realtimeSinceStartup;

            time = time + taskFrames_start_timestamp[0];
            for (int i = 0; i < megaFramesData.Count; i++)
            {
                if (time >= megaFramesData[i].start_timestamp && time < megaFramesData[i].end_timestamp)
                {
                    if (i == lastMegaFrameIdx && (isDrag || !(Time.realtimeSinceStartup - startRestartTime > 0.8f)))
                        break;

                    return i;
                }
            }
            return -1;
        }

        //for SlideShow
        private void RestartCamera(int megaFrameIdx)
        {
            // Leaving a click-anim mega-frame while paused there adds the paused time to
            // clickAnimTime.
            if (isClickAnimAndFramePaused)
            {
                if (curMegaFrameIdx > -1 && megaFramesWithClickAmim.Contains(curMegaFrameIdx) && startTimeClickAnimPause > 0)
                {
                    task.clickAnimTime += Time.realtimeSinceStartup - startTimeClickAnimPause;
                    startTimeClickAnimPause = 0;
                }
            }

            lastMegaFrameIdx = megaFrameIdx;
            startRestartTime = Time.realtimeSinceStartup;
            RestartCameraCo = StartCoroutine(RestartCameraIe(megaFrameIdx));
        }

        //for SlideShow
        private IEnumerator RestartCameraIe(int megaFrameIdx)
        {
            // Does nothing until the camera has built its timestamps. A screenshot fading over 0.7
            // s hides the jump. Then the watchdog, pauses, subtitle and spine coroutines, audio,
            // camera and tweens are all stopped before the camera restarts at the mega-frame's
            // start.
            if (taskFrames_start_timestamp == null)
                yield break;
            yield return StartCoroutine(DoScreenShot(0.7f));

            watchDogTime = -1;
            audioPausefrEndTime = -1f;
            SetVisibleAllCrystals(false);
            StopForwardNextTask();
            StopAllPauses();
            if (IeRunPausesCo != null)
            {
                StopCoroutine(IeRunPausesCo);
                IeRunPausesCo = null;
            }
            if (ShowTextByTimeCo != null)
            {
                StopCoroutine(ShowTextByTimeCo);
                ShowTextByTimeCo = null;
            }
            StopSpineAnimationCoList();
            if (voiceOverDummy.IsEnable)
                voiceOverDummy.Stop();
            StopMovingCamera();
            taskBgImageObj.DOKill();
            // Start_MovieCamera reads this as the frame to start from and clears it once the first
            // frame is reached. For start position and start time, 0 is treated like no seek.
            seekMegaFrameIdx = megaFrameIdx;

            // Mega-frame 0 and out-of-range indices start at the first frame's time.
            var startTime = seekMegaFrameIdx > 0 && seekMegaFrameIdx < megaFramesData.Count ? megaFramesData[seekMegaFrameIdx].start_timestamp : taskFrames_start_timestamp[0];
            if (voiceOverDummy.IsEnable && !CyvibexController.isWebGl)
                voiceOverDummy.time = startTime;

            // With linked tags, the audio starts earlier, at macroStartAudioTime, so the group's
            // lead-in audio plays.
            if (isTimelineNotAudio && CyvibexController.voiceOverAudio.audioSource != null && seekMegaFrameIdx > 0 && megaFramesData[seekMegaFrameIdx].macroStartAudioTime > -1)
                startTime = megaFramesData[seekMegaFrameIdx].macroStartAudioTime;

            MoveieCameraCoroutine = StartCoroutine(Start_MovieCamera(true, startTime));
            yield return null;
            // Cleared one frame after the camera restarts, so seek taps in between are ignored.
            RestartCameraCo = null;
        }

        private void StopMovingCamera()
        {
            if (MoveieCameraCoroutine != null)
            {
                StopCoroutine(MoveieCameraCoroutine);
                MoveieCameraCoroutine = null;
            }
        }

        /// <summary>
        /// Linear search over frame ranges; returns -1 when no mega-frame contains the frame.
        /// </summary>
        private int GetMegaFrameIdxByFrIdx(int frIdx)
        {
            for (int i = 0; i < megaFramesData.Count; i++)
            {
                if (frIdx >= megaFramesData[i].startFrIdx && frIdx <= megaFramesData[i].endFrIdx)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Runs once, since the filled list acts as a flag. For every frame and every crystal
        /// inside a skeleton, it compares the frame's end-view centre with the crystal's position,
        /// both at that view's scale. A crystal within 0.8 screen widths marks the frame. Click
        /// crystals switch on click mode and count as clickable points only in the pass for frame
        /// 0, so each is counted once.
        /// </summary>
        private void GetFramesWithClickAnim()
        {
            if (framesWithClickAmim.Count > 0)
                return;
            for (int i = 0; i < task.FramesData.Length; i++)
            {
                if (skeletonAnimCtrls != null)
                {
                    for (int si = 0; si < skeletonAnimCtrls.Length; si++)
                    {
                        if (skeletonAnimCtrls[si] != null)
                        {
                            var csrScr = skeletonAnimCtrls[si].GetComponentsInChildren<CrystalScrt>();
                            if (csrScr != null && csrScr.Length > 0)
                            {
                                for (int j = 0; j < csrScr.Length; j++)
                                {
                                    Vector3 start_centreUnitBG;
                                    var mst_Scale = GetBgImageScaleAndPos(out start_centreUnitBG, i, false);

                                    start_centreUnitBG.x *= -1;
                                    start_centreUnitBG.y *= -1;
                                    if (csrScr[j].isClickAnim)
                                    {
                                        isTimelineNotAudio = true;
                                        isClickAnimAndFramePaused = true;
                                        if (i == 0)
                                            task.clickablePoints++;
                                    }

                                    var csrSclPos = ((Vector2)csrScr[j].transform.position);
                                    csrSclPos.x *= mst_Scale;
                                    csrSclPos.y *= mst_Scale;
                                    if (Vector2.Distance(start_centreUnitBG, csrSclPos) < (CyvibexController.ScreenWidth * 0.8f))
                                    {
                                        if (!framesWithClickAmim.Contains(i))
                                            framesWithClickAmim.Add(i);
                                        // From frame 1 on, the first nearby crystal ends the
                                        // search for that skeleton.
                                        if (i > 0)
                                            break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        //for SlideShow
        private string GetMegaFrameText(float time)
        {
            // Ends are inclusive here. The cached text changes only when the region changes, and a
            // time in no region returns the previous text.
            for (int i = 0; i < megaFramesData.Count; i++)
            {
                if (time >= megaFramesData[i].start_timestamp && time <= megaFramesData[i].end_timestamp)
                {
                    if (i != megaRegionIdxLast)
                        megaRegionText = !string.IsNullOrEmpty(megaFramesData[i].phraseText) ? megaFramesData[i].phraseText : string.Empty;
                    megaRegionIdxLast = i;
                    break;
                }
            }
            return megaRegionText;
        }

        /// <summary>
        /// Returns the index in the text of the punctuation or newline character closest to midIdx,
        /// or -1 if there is none.
        /// </summary>
        private int FindFirstPunct(string text, int midIdx)
        {
            var all = TextUtils.punctuationMarks.Concat(new[] { '\n' });
            var punctChars = string.Concat(all);
            // Starts at the text length, an upper bound for any distance. The strict comparison
            // keeps the earlier of two equally close marks: marks at 2 and 8 with midIdx 5 give 2.
            var firstPunct = text.Length;
            var punctIdx = -1;
            for (int i = 0; i < text.Length; i++)
            {
                var punct = punctChars.IndexOf(text[i]);
                if (punct > -1)
                {
                    var nextPuctAc = Mathf.Abs(i - midIdx);
                    if (nextPuctAc < firstPunct)
                    {
                        firstPunct = nextPuctAc;
                        punctIdx = i;
                    }
                }
            }
            return punctIdx;
        }

        /// <summary>
        /// Splits the current region text into subtitle lines, finds the line holding the word
        /// being spoken, and fades the header to that line when it changes.
        /// </summary>
        private void SetTextByTime(float time)
        {
            var retStr = GetMegaFrameText(time);

            if (string.IsNullOrEmpty(retStr))
                return;
            if (retStr != regionTextLast)
            {
                regionTextLast = retStr;

                var waitNext = false;
                var wLine = 35;
                findParagIdx = 0;
                // Up to four wrapping passes, with wLine 35, 30, 25 and 20. A pass is retried with
                // 5 less when its remainder came out short (under 95% of wLine), which evens out
                // line lengths.
                for (var count = 0; count < 4; count++)
                {
                    rtexts = new List<string>();
                    if (waitNext)
                        wLine -= 5;
                    waitNext = false;
                    // With wLine 35, lines run up to 70 characters. A break is searched in up to
                    // 24 characters starting at index 63 (edge 7, reach 17), preferring the
                    // punctuation mark nearest index 75. With no mark, the line ends at the first
                    // space at or after index 70.
                    var max_line_width = wLine * 2;
                    var edge = (int)(wLine * 0.2f);
                    var nextPuctAc = (int)(wLine * 0.5f);

                    var txt = retStr;
                    var iMax = 0;
                    // iMax limits the number of cuts to the text length.
                    while (txt.Length > max_line_width && iMax++ < retStr.Length)
                    {
                        var st = max_line_width - edge;
                        var lg = (max_line_width + nextPuctAc < txt.Length ? max_line_width + nextPuctAc : txt.Length - 1) - st;

                        var secondLine = txt.Substring(st, lg);
                        var fIdx = FindFirstPunct(secondLine, lg / 2);

                        var nextSpaceIdx = fIdx < 0 ? txt.IndexOf(' ', max_line_width) : st + fIdx + 1;

                        string line = nextSpaceIdx > 0 ? txt.Substring(0, nextSpaceIdx) : string.Empty;
                        // After a punctuation break only a following space is skipped.
                        var nextEnd = fIdx < 0 || txt[nextSpaceIdx] == ' ' ? nextSpaceIdx + 1 : nextSpaceIdx;
                        if (nextEnd < txt.Length)
                        {
                            txt = txt.Substring(nextEnd);
                            // A remainder under 12 characters, or an empty cut, is joined onto
                            // this line and ends the cutting.
                            if (txt.Length < 12 || line == string.Empty)
                            {
                                line = line + txt;
                                txt = string.Empty;
                            }
                            else if (txt.Length < (wLine * 0.95f))
                                waitNext = true; // text goif to small. trying to decrease it
                        }
                        if (!string.IsNullOrEmpty(line))
                            rtexts.Add(line);
                    }
                    if (!string.IsNullOrEmpty(txt))
                        rtexts.Add(txt);
                    if (!waitNext)
                        break;
                }
            }

            // Finds the timed word spoken now, skipping one with the same end time as the last
            // handled. It looks for the word as a whole word in the lines from findParagIdx on; a
            // match on a line's last word moves on to the next line.
            if (task.voiceoverTsDatas != null)
            {
                for (int i = 0; i < task.voiceoverTsDatas.Length; i++)
                {
                    if (time >= task.voiceoverTsDatas[i].startTime && time <= task.voiceoverTsDatas[i].endTime && ts.endTime != task.voiceoverTsDatas[i].endTime)
                    {
                        ts = task.voiceoverTsDatas[i];
                        string word = ts.word.Trim().Replace(' ', TextUtils.spaceNoBreake).ToLowerInvariant();

                        int ichar = 0;
                        for (int s = findParagIdx; s < rtexts.Count; s++)
                        {
                            var str = rtexts[s].ToLowerInvariant();
                            var wordsArr = str.Split(TextUtils.spaceChars, StringSplitOptions.RemoveEmptyEntries);
                            bool contWord = false;
                            for (int j = ichar; j < wordsArr.Length; j += 1)
                            {
                                if (new System.Text.RegularExpressions.Regex("(\\W|^)" + word + "(\\W|$)").IsMatch(wordsArr[j]))
                                {
                                    contWord = true;
                                    ichar = j + 1;
                                    findParagIdx = s;
                                    if (j != wordsArr.Length - 1)
                                        break;
                                    findParagIdx++;
                                    break;

                                }
                            }
                            if (contWord)
                                break;
                        }

                        // findParagIdx is at least 0 here, so only the first word entry matching
                        // the time is handled.
                        if (findParagIdx > -1)
                            break;
                    }
                }
            }

            // Clamped to the last line, for example after the final word of the last line.
            if (findParagIdx >= rtexts.Count)
                findParagIdx = rtexts.Count - 1;

            var uSentence = rtexts[findParagIdx];
            // Only a changed line triggers a fade.
            if (!string.IsNullOrEmpty(uSentence) && phrText != uSentence)
            {
                phrText = uSentence;
                if (bgHeaderArea != null)
                    Text_FadeOut(PERCENT_WIDTH_TO_MOVE_IN, phrText);
            }
        }

        /// <summary>
        /// Polls the voice-over's time every fixed step while it plays and updates the subtitles.
        /// regionTextLast is cleared first, so the current line is shown again after a restart.
        /// </summary>
        private IEnumerator ShowTextByVoTimeIe()
        {
            regionTextLast = null;
            while (CyvibexController.voiceOverAudio.audioSource != null && CyvibexController.voiceOverAudio.IsPlaying())
            {
                float time = CyvibexController.voiceOverAudio.audioSource.time;
                if (time > 0 && !float.IsNaN(time) && time < CyvibexController.voiceOverAudio.audioSource.duration)
                    SetTextByTime(time);
                yield return new WaitForFixedUpdate();
            }
            ShowTextByTimeCo = null;
        }

        /// <summary>
        /// Snaps to the start view, waits out pauses and builds adjusted start times. It then
        /// starts voice-over, timeline, subtitles and spines. For each frame it tweens to the start
        /// view, waits for the timeline to reach the start, tweens to the end view and waits for
        /// the end, pausing where marked. After the last frame it sets status, rewards and
        /// navigation.
        /// </summary>
        private IEnumerator Start_MovieCamera(bool isRestart = false, float stTime = 0f)
        {
            watchDogTime = -1;
            endPlay = false;
            // A pending seek starts at its mega-frame's first frame, otherwise play starts at
            // frame 0.
            int curMgsFrIdx = seekMegaFrameIdx > 0 ? megaFramesData[seekMegaFrameIdx].startFrIdx : 0;
            // Distance between initial printing point of centre of image to the area of visibility
            Vector3 start_centreUnitBG;
            // The start view is set at once, before the pause wait and the countdown.
            float st_Scale = GetBgImageScaleAndPos(out start_centreUnitBG, curMgsFrIdx, true);

            taskBgImageObj.localScale = new Vector3(st_Scale, st_Scale, 1);
            taskBgImageObj.localPosition = start_centreUnitBG;

            while (_PauseMoving)
                yield return null;

            // A developer countdown of 5 s, in 0.125 s steps, before play.
            if (Settings.DeveloperMode && Settings.CameraCountdown)
            {
                var timeCount = 5; // seconds
                CountdownControl countdownControl = CountdownControl.CreateObj("Countdown", transform, timeCount);
                countdownControl.transform.localPosition = new Vector3(0f, 0f, -400);
                var timeStep = 0.125f;
                for (var time = 0f; time < timeCount; time += timeStep)
                {
                    countdownControl.CoundownUpdate(timeStep);
                    yield return new WaitForSeconds(timeStep);
                }
                Destroy(countdownControl.gameObject);
            }
            else
                yield return null;

            // The shared background image is removed unless a subclass sets IsBackGrdImg.
            if (!IsBackGrdImg)
                BackgroundImageScript.DestroyGO();

            isSpecialTransition = new bool[task.FramesData.Length];
            taskFrames_start_timestamp = new float[task.FramesData.Length];
            float durationFromFrame = 0f;
            for (int i = 0; i < task.FramesData.Length; i++)
            {
                taskFrames_start_timestamp[i] = task.FramesData[i].start_timestamp;
                // The timeline lasts until the last frame's end plus 0.2 s.
                if (i == task.FramesData.Length - 1)
                    durationFromFrame = task.FramesData[i].end_timestamp + 0.2f;
            }

            var sTime = PERCENT_WIDTH_TO_MOVE_IN;
            // A frame starting within 0.15 s of the previous end gets a special transition, and
            // its start moves to that end plus PERCENT_WIDTH_TO_MOVE_IN to leave room for the
            // cross-fade. A previous end of 4.0 and a start of 4.1 are 0.1 apart, so the start
            // moves. With isSpecialTransitionOnly, every frame after the first uses the transition
            // without moving.
            for (int i = 1; i < task.FramesData.Length; i++)
            {
                isSpecialTransition[i] = task.isSpecialTransitionOnly;
                if (!isSpecialTransition[i] && (taskFrames_start_timestamp[i] - task.FramesData[i - 1].end_timestamp) <= 0.15f)
                {
                    taskFrames_start_timestamp[i] = task.FramesData[i - 1].end_timestamp + sTime;
                    isSpecialTransition[i] = true;
                }
            }

            // On a restart in timeline mode with audio already playing or paused, the audio is
            // kept and only moved. Otherwise the voice-over is started through
            // PlayTaskVoiceoverIe, and this coroutine waits for it.
            if (!isTimelineNotAudio || !isRestart || (!CyvibexController.voiceOverAudio.IsPausing() && !CyvibexController.voiceOverAudio.IsPlaying()))
                yield return StartCoroutine(PlayTaskVoiceoverIe());

            if (isTimelineNotAudio)
            {
                // The dummy runs the frame timeline. Its time is set to the requested start or the
                // first frame's adjusted start, and so is the audio's when the audio is long
                // enough.
                voiceOverDummy.RunTimeLine(isTimelineMode: true, duration: durationFromFrame);

                if (stTime <= 0f)
                    stTime = taskFrames_start_timestamp[0];
                voiceOverDummy.time = stTime;
                if (CyvibexController.voiceOverAudio.audioSource != null)
                {
                    if (!float.IsNaN(CyvibexController.voiceOverAudio.audioSource.duration) && CyvibexController.voiceOverAudio.audioSource.duration > stTime)
                        CyvibexController.voiceOverAudio.audioSource.time = stTime;
                }
            }

            if (isShowTextByTime)
                ShowTextByTimeCo = StartCoroutine(ShowTextByVoTimeIe());

            if (isSpines)
            {
                // Spine animations start from the seek point's time, so animations that end before
                // it play muted.
                float isSpineOnSeek = seekMegaFrameIdx > 0 ? taskFrames_start_timestamp[megaFramesData[seekMegaFrameIdx].startFrIdx] : 0;
                RunSpineAnimations(isSpineOnSeek);
            }

            // Arms the watchdog.
            watchDogTime = 0;

            if (Utils.CommonUtils.IsWebPlatform())
                yield return null;

            // Without the dummy there is no timeline to follow, so the frame loop is skipped.
            if (!voiceOverDummy.IsEnable)
                yield break;

            // Accelerated autotests jump to 1 s before the end, and a done map task jumps to the
            // end.
            if (!CyvibexController.isWebGl && Settings.AutoTest && Settings.AccelerateTest && !CyvibexController.IsMovieMode)
                voiceOverDummy.time = (voiceOverDummy.duration - 1);

            if (CurrentTask.viewStr == "TaskMap" && CurrStatus == TaskResult.Status.Done)
                voiceOverDummy.time = voiceOverDummy.duration;

            if (animStoryProgress != null)
            {
                float allTimeDur = voiceOverDummy.duration;
                List<float> crCStamps = new List<float>();
                for (int i = 0; i < megaFramesData.Count; i++)
                {
                    // Places progress marks at each mega-frame's start, relative to the first
                    // frame.
                    crCStamps.Add(taskFrames_start_timestamp[megaFramesData[i].startFrIdx] - taskFrames_start_timestamp[0]);
                }

                animStoryProgress.InitCrystallCountAndPosition(crCStamps, allTimeDur, megaFramesWithClickAmim);
                // In movie mode, or for a grouped story with timeline hiding on, the progress bar
                // stays hidden while the navigation bar is. Otherwise its mode follows the
                // navigation bar's visibility.
                if (CyvibexController.IsMovieMode || (task.belongsToGroupId > -1 && hideTimelineByTimeout))
                {
                    if (!CyvibexController._NavigationBar.IsVisible)
                        animStoryProgress.Show(AnimStoryProgress.ShowMode.hidden);
                }
                else
                    animStoryProgress.Show((AnimStoryProgress.ShowMode)(CyvibexController._NavigationBar.IsVisible ? 1 : 0));
            }

            float diff = 0f;
            for (int i = seekMegaFrameIdx > -1 ? megaFramesData[seekMegaFrameIdx].startFrIdx : 0; i < task.FramesData.Length; i++)
            {
                curFrameIdx = i;
                curMegaFrameIdx = GetMegaFrameIdxByFrIdx(i);
                // The frame's duration from its adjusted start; it is reduced below by how late
                // the start wait ended.
                float time = task.FramesData[i].end_timestamp - taskFrames_start_timestamp[i];

                if (!isShowTextByTime)
                {
                    if (task.FramesData[i].phraseText != null)
                    {
                        if (phrTextObj != null)
                            phrTextObj.fitMode = task.FramesData[i].fitMode;
                        phrText = task.FramesData[i].phraseText;
                    }
                    else
                        phrText = string.Empty;
                }

                float lastFrEndTime = i > 0 ? task.FramesData[i - 1].end_timestamp : 0f;
                // Tween time to the start view is the gap between the previous frame's end and
                // this start, minus the previous overrun, never below 0. A previous end of 4.0, a
                // start of 5.0 and an overrun of 0.1 give 0.9 s.
                float currDif = taskFrames_start_timestamp[i] - lastFrEndTime - diff;
                currDif = currDif <= 0 ? 0f : currDif; // смещения для коррекции возможных затеков последующих картинок
                // The seek is consumed once its first frame is reached.
                if (seekMegaFrameIdx > -1)
                    seekMegaFrameIdx = -1;
                if (AutoTest.IsInstance)
                    AutoTest.Instance.timeSinceTaskStarted = Main.AppTimeActive();

                st_Scale = GetBgImageScaleAndPos(out start_centreUnitBG, i, true);
                // Normal frames tween to the start view; special ones cross-fade a screenshot
                // while jumping there.
                if (!isSpecialTransition[i])
                {
                    taskBgImageObj.DOLocalMove(start_centreUnitBG, currDif);
                    taskBgImageObj.DOScaleX(st_Scale, currDif); // Magnify
                    taskBgImageObj.DOScaleY(st_Scale, currDif); // Magnify
                }
                else
                {
                    yield return StartCoroutine(DoScreenShot(currDif));
                    taskBgImageObj.localScale = new Vector3(st_Scale, st_Scale, 1);
                    taskBgImageObj.localPosition = start_centreUnitBG;
                }

                if (bgHeaderArea != null && !isShowTextByTime)
                    Text_FadeOut(currDif, phrText);

                // Waits until the timeline reaches this frame's start. A time of 0 on a later
                // frame means the timeline was reset, which also ends the wait.
                while (voiceOverDummy.IsEnable && (voiceOverDummy.IsPlaying || voiceOverDummy.IsPausing))
                {
                    if (voiceOverDummy.time >= taskFrames_start_timestamp[i] || (voiceOverDummy.time == 0 && i != 0))
                        break;
                    yield return new WaitForFixedUpdate();
                }
                // The overrun past the start, taken as 0.03 s without the dummy. It comes off this
                // frame's movement time and the next frame's transition.
                diff = voiceOverDummy.IsEnable ? voiceOverDummy.time - taskFrames_start_timestamp[i] : 0.03f;
                time -= diff;

                // Finishes the start tween at once, so the end tween starts from the exact start
                // view.
                taskBgImageObj.DOComplete();

                while (_PauseMoving)
                    yield return null;
                Vector3 end_centreUnitBG;
                float end_Scale = GetBgImageScaleAndPos(out end_centreUnitBG, i, false);
                // Tweens to the end view over the frame's remaining time.
                taskBgImageObj.DOLocalMove(end_centreUnitBG, time);
                taskBgImageObj.DOScaleX(end_Scale, time); // Magnify
                taskBgImageObj.DOScaleY(end_Scale, time); // Magnify

                while (voiceOverDummy.IsEnable && (voiceOverDummy.IsPlaying || voiceOverDummy.IsPausing))
                {
                    if (voiceOverDummy.time >= task.FramesData[i].end_timestamp || (voiceOverDummy.time == 0 && i != 0))
                        break;
                    yield return new WaitForFixedUpdate();
                }

                // At a marked frame end, an animated story shows all crystals in click mode, or
                // spawns a central pause crystal otherwise. It stops spine audio and starts
                // click-pause timing, then pauses.
                if (task.FramesData[i].pauseAtEnd || task.pauseAtFrameEnds)
                {
                    if (task.isAnimatedStory)
                    {
                        if (isClickAnimAndFramePaused)
                        {
                            SetVisibleAllCrystals(true);
                            if (Settings.AutoTest)
                                AnimHelper();
                        }
                        else
                            PauseCrystalShow(-1, default(animFrame.cCrystal));
                        StopAllSpineAudio();
                        if (isClickAnimAndFramePaused)
                            startTimeClickAnimPause = Time.realtimeSinceStartup;
                    }
                    DoPause(true);
                }
                else if (i >= task.FramesData.Length - 1)
                    StopAllSpineAudio();

                // Snaps to the end view before the next frame.
                taskBgImageObj.DOComplete();

                while (_PauseMoving)
                    yield return null;
            }
            // Stops the watchdog and the hide timer in Update.
            endPlay = true;

            if (task.isWizard)
            {
                var customParticle = CustomParticles.CreateInstance(transform, "Textures/star");
                customParticle.SetProperties(2.5f, 30, 50f, -70f, 15);
                customParticle.transform.localPosition = new Vector3(0, 2.813f * CyvibexController.ScreenHeight, 1f);
                pLightSnow = customParticle.gameObject;
            }
            // Read before the status changes, to decide the score display and the diamond reward.
            var isNotDone = (int)CurrStatus < (int)TaskResult.Status.Done;
            if (task.points > 0 & isNotDone)
                bShowStarScoreOnExit = true;

            // Becomes FullyViewed when the task is not set to finish on camera end and is below
            // FullyViewed. Otherwise an animated story becomes Done, so replaying a FullyViewed
            // story ends Done.
            if (!task.isSetDoneOnEndCamera && (int)CurrStatus < (int)TaskResult.Status.FullyViewed)
                CurrStatus = TaskResult.Status.FullyViewed;
            else if (task.isAnimatedStory)
                CurrStatus = TaskResult.Status.Done;

            if (CurrentTask != null && lastFrameClickable)
                curMegaFrameIdx = -1;
            // Crystal score stocked during pauses updates the diamond panel unless the task has no
            // congratulations.
            if (taskAdditionalScoreStock > 0 && CurrentTask != null && !CurrentTask.noCongrats)
                DiamondScorePanel.Instance.UpdateScore();

            if (CyvibexController.voiceOverAudio.audioSource != null && CyvibexController.voiceOverAudio.IsPlaying())
                CyvibexController.voiceOverAudio.PauseAudio();

            // A one-second wait before the ending, skipped when play ended through the last click.
            if (!lastFrameClickable)
                yield return new WaitForSeconds(1);

            if (RunSpineAnimationCo != null)
            {
                StopCoroutine(RunSpineAnimationCo);
                RunSpineAnimationCo = null;
            }
            while (_PauseMoving)
            {
                yield return null;
            }

            if (isNavigationBarShowOnEnd)
            {
                if (!CyvibexController.IsMovieMode)
                {
                    if (!CyvibexController._NavigationBar.IsVisible)
                        CyvibexController._NavigationBar.SetVisible();
                    if (animStoryProgress != null)
                        animStoryProgress.Show(AnimStoryProgress.ShowMode.up);
                }

                if (animStoryProgress != null)
                {
                    // The diamond reward is given only on a first, unfinished play:
                    // additionalPoints or the app default is shown, then added after 2.3 s.
                    if (isNotDone && task.lesson.TaskReplaysGetCount(task.taskId) == 0)
                    {
                        var pntsCount = task.additionalPoints > 0 ? task.additionalPoints : CyvibexController.diamondsRewardForAnimStory;
                        dr = DiamondReward.Create(CyvibexController.objectsTrf, new Vector3(0f, 0f, CyvibexController.scoreFlyPosZ), pntsCount);
                        yield return new WaitForSeconds(2.3f);
                        if (dr != null)
                        {
                            dr.AddScoreAndHide(() =>
                            {
                                Destroy(dr.gameObject);
                                dr = null;
                            });
                        }
                    }

                    animStoryProgress.SetProgress(100f);
                }
            }

            OnEndMovingCamera();

            if (CurrentTask.isAnimatedStory)
                frwButtonTScript.SetCircleTimer(0, true);

            if (CurrentTask == null)
                Dbg.LogWarning("CurrentTask == null!!! ");
            else if (CurrentTask.flow == Task.Flow.Preroll || CurrentTask.flow == Task.Flow.Postroll)
            {
                while (_PauseMoving)
                {
                    yield return null;
                }

                Lesson SLesson = CyvibexController._LessonScene.lesson;
                if (SLesson == null)
                    Dbg.LogWarning("Current lesson == null!!! ");
                else
                    SLesson.IsCurrentTaskLast();

                // A preroll always auto-forwards; a missing delay becomes 0.01 s.
                if (CurrentTask.flow == Task.Flow.Preroll)
                    CurrentTask.autoForwardDelay = CurrentTask.autoForwardDelay > 0 ? CurrentTask.autoForwardDelay : 0.01f;
                var lesT = CyvibexController._LessonScene.lesson != null ? CyvibexController._LessonScene.lesson : null;
                if (lesT == null || (lesT != null && lesT.TaskCount == 0))
                    Dbg.LogDevWarning("Lesson.GetCurrent() is different!!! " + (lesT != null ? $"{lesT.number}" : "NULL"), "Lesson.GetCurrent() is different", "LessonDifferent");
            }
            RunAnimOnStart();
            if (task.isAnimatedStory)
            {
                forceHideDonePanelForOldNav = true;
                NotifyOnNewAnswerGiven(isAllAnswerFinish: true, isResultLoading: !isShowDonePanelOnDone);
            }
            if (lastFrameClickable && CurrentTask != null)
            {
                CurrentTask.AutoForwardWhenDone = true;
                forwardEffectDelay = 0.1f;
            }

            // The hand helper is shown unless an autotest drives it; an autotest in movie mode
            // instead removes the progress bar and goes forward. Wizard stories fade out and go
            // home, and other tasks forward when set to auto-forward without congratulations.
            bool goIfMovieMode = false;
            if (!isAutoTestingByHelper)
                AnimHelper();
            else if (CyvibexController.IsMovieMode)
                goIfMovieMode = true;
            if (goIfMovieMode)
            {
                if (animStoryProgress != null)
                    animStoryProgress.DestroyGO();

                CyvibexController._LessonNavigation.GoForward(false);
                yield break;
            }
            else if (task.isWizard)
            {
                yield return new WaitForSeconds(0.8f);
                yield return StartCoroutine(DoScreenShot(0.7f));

                CyvibexController._LessonNavigation.GoHome();
            }
            else if (CurrentTask.AutoForwardWhenDone && CurrentTask.noCongrats)
                TryForwardNextTask();
        }

        /// <summary>
        /// Crystal scale is divided by the background scale so crystals keep their screen size: a
        /// default of 2 at background scale 0.02 gives 100.
        /// </summary>
        private void SetVisibleAllCrystals(bool value)
        {
            for (int i = 0; skeletonAnimCtrls != null && i < skeletonAnimCtrls.Length; i++)
            {
                if (skeletonAnimCtrls[i] != null)
                {
                    var crystals = skeletonAnimCtrls[i].GetComponentsInChildren<CrystalScrt>();
                    if (crystals != null)
                        foreach (var crystal in crystals)
                        {
                            crystal.isVisible = value;
                            crystal.transform.localScale = Vector3.one * (crystal.defaultScale / taskBgImageObj.localScale.x);
                        }
                }
            }
        }

        /// <summary>
        /// Covers a cut with a screenshot that fades out over time_animNext. Skips while a fade is
        /// running. Otherwise it replaces any old screenshot, captures the safe-width area at the
        /// end of the frame, places it at z −350, and destroys sprite and texture when the fade
        /// ends. Slow-GPU devices skip it unless forced.
        /// </summary>
        private IEnumerator DoScreenShot(float time_animNext, bool force = false)
        {
            if (transitionScrSh != null && transitionScrSh.IsPlaying())
                yield break;
            if (scrShotSprite != null)
                TaskUtils.DestroyTrf(scrShotSprite.transform);

            if (!Settings.isSlowGPU4ReadPixels | force)
            {
                yield return new WaitForEndOfFrame();
                // Pixels per world unit: a 1080-pixel screen over 10 units gives 108. The capture
                // rect starts half the difference between the unsafe and safe widths from the
                // left.
                var scr = Screen.height / CyvibexController.ScreenHeightUnSafe;
                var texture = TextureUtils.GetScreenshot(new Rect((CyvibexController.ScreenWidthUnSafe - CyvibexController.ScreenWidth) / 2f * scr, 0, CyvibexController.ScreenWidth * scr, CyvibexController.ScreenHeightUnSafe * scr));
                scrShotSprite = TaskUtils.CreateSpriteQuad(texture, new Vector2(CyvibexController.ScreenWidth, CyvibexController.ScreenHeightUnSafe));
                scrShotSprite.name = "ScreenShot";
                scrShotSprite.transform.SetParent(transform);
                var pos = scrShotSprite.transform.position;
                pos.x = -1;
                pos.y = 1;
                pos.z = -350;
                scrShotSprite.transform.position = pos;
                yield return null;
                if (scrShotSprite != null && scrShotSprite.transform != null)
                    transitionScrSh = scrShotSprite.GetComponent<Renderer>().material.DOFade(0, time_animNext).OnComplete(() =>
                    {

                        if (scrShotSprite != null && scrShotSprite.transform != null)
                            TaskUtils.DestroyTrf(scrShotSprite.transform);
                        if (texture != null)
                            Destroy(texture);
                    });
            }
        }

        /// <summary>
        /// Removes any earlier pause crystal. With no skeleton index, a large clickable crystal
        /// appears in the centre and the story pauses; clicking it resumes through
        /// OnClickScCrystal. Otherwise a named crystal of that skeleton is shown, and the story
        /// pauses if the crystal data asks for it.
        /// </summary>
        private void PauseCrystalShow(int idxSkeleton, animFrame.cCrystal dCrystal)
        {
            if (pauseCrystalScrt != null)
            {
                TaskUtils.DestroyTrf(pauseCrystalScrt.transform);
                pauseCrystalScrt = null;
            }

            if (idxSkeleton < 0)
            {
                pauseCrystalScrt = TaskUtils.CreateCrystalObj(transform, true);
                // Update's tap handling skips colliders whose names contain "almaz", so taps on
                // this crystal do not count as story taps.
                pauseCrystalScrt.name = "pausealmaz";
                pauseCrystalScrt.transform.localPosition = new Vector3(0, 0, -30);
                pauseCrystalScrt.gameObject.AddComponent<BoxCollider>();
                pauseCrystalScrt.transform.localScale = new Vector3(2, 2, 2);
                pauseCrystalScrt.blinking_delay = 10f;
                pauseCrystalScrt.blinking_time = 120f;
                pauseCrystalScrt.isVisible = true;
                // Its score pop-up shows only when not every frame end pauses.
                pauseCrystalScrt.isShowScoreOnClick = !task.pauseAtFrameEnds;
                pauseCrystalScrt.CrystalScore = 10;
                pauseCrystalScrt.SubscribeOnCristalClick(OnClickScCrystal);
                DoPause(true);
                if (Settings.AutoTest)
                {
                    crystalPosition = pauseCrystalScrt.transform.position;
                    isHelperAnimForCrystal = true;
                    AnimHelper();
                }
            }
            else
            {
                if (dCrystal.name != "")
                {
                    // With a task-wide blink delay, the crystal's own delay is turned off, and
                    // OnEndMovingCamera sets blinking for all crystals instead.
                    if (task.crystal_blinking_delay > 0)
                        dCrystal.blinking_delay = -1f;
                    // When crystals are shown at the end, none is shown here, so do_pause has no
                    // crystal to point the helper at.
                    if (!task.crystal_show_onend)
                    {
                        pauseCrystalScrt = spineLoader.SetShowCrystal(idxSkeleton, dCrystal.name, dCrystal.blinking_delay, dCrystal.blinking_time);
                        CyvibexController.soundControl.PlayNewAudioOnce(CyvibexController.soundControl.successClip);
                    }
                }
                if (dCrystal.do_pause)
                {
                    DoPause(true);
                    if (pauseCrystalScrt != null)
                    {
                        crystalPosition = pauseCrystalScrt.transform.parent.position;
                        isHelperAnimForCrystal = true;
                        AnimHelper();
                    }
                }
            }
        }

        private void SetAnimationsToEnd()
        {
            if (skeletonAnimCtrls != null)
            {
                for (int i = 0; i < skeletonAnimCtrls.Length; i++)
                {
                    if (skeletonAnimCtrls[i] != null)
                    {
                        skeletonAnimCtrls[i].SetToEnd();
                    }
                }
            }
        }

        /// <summary>
        /// Pauses or resumes skeletons, camera tweens, the dummy timeline, the forward timer and,
        /// in timeline mode, the voice-over. isExternalCall marks calls from SetPause, which leave
        /// isInternalPause untouched, so a frame-end pause survives the game being paused and
        /// resumed.
        /// </summary>
        protected void DoPause(bool value, bool isExternalCall = false)
        {
            if (skeletonAnimCtrls != null)
            {
                for (int i = 0; i < skeletonAnimCtrls.Length; i++)
                {
                    if (skeletonAnimCtrls[i] != null)
                        skeletonAnimCtrls[i].SetPause(value);
                }
            }

            if (!isExternalCall)
            {
                isInternalPause = value;
            }

            _PauseMoving = value;
            if (frwButtonTScript != null)
                frwButtonTScript.timPaused = value;
            if (value)
            {
                taskBgImageObj.DOPause();
                voiceOverDummy.PauseAudio();
            }
            else
            {
                _PauseMoving = false;
                taskBgImageObj.DOPlay();
                if (voiceOverDummy.IsPausing)
                    voiceOverDummy.UnPauseAudio();
            }

            if (isTimelineNotAudio && !isExternalCall)
            {
                if (value)
                {
                    // At the last frame of a mega-frame whose tagged audio ends later, the
                    // voice-over keeps playing, and Update pauses it at macroEndAudioTime.
                    if (megaFramesData[curMegaFrameIdx].endFrIdx == curFrameIdx)
                    {
                        if (megaFramesData[curMegaFrameIdx].macroEndAudioTime > megaFramesData[curMegaFrameIdx].end_timestamp)
                        {
                            audioPausefrEndTime = megaFramesData[curMegaFrameIdx].macroEndAudioTime;
                            return;
                        }
                    }
                    DoPauseVoiceOverIfNeed(value);
                }
                else
                    DoPauseVoiceOverIfNeed(false);
            }
        }

        /// <summary>
        /// Acts only in timeline mode, and switches the voice-over only when it is in the opposite
        /// state.
        /// </summary>
        protected void DoPauseVoiceOverIfNeed(bool value)
        {
            if (!isTimelineNotAudio)
                return;

            if (value)
            {
                if (CyvibexController.voiceOverAudio.IsPlaying())
                    CyvibexController.voiceOverAudio.PauseAudio();
            }
            else
            {
                if (CyvibexController.voiceOverAudio.IsPausing())
                    CyvibexController.voiceOverAudio.UnPauseAudio();
            }
        }

        /// <summary>
        /// Stops the spine polling coroutine and the camera before the base stop.
        /// </summary>
        public override void StopTask(bool isStopHelperAutoTest = true)
        {
            if (RunSpineAnimationCo != null)
            {
                StopCoroutine(RunSpineAnimationCo);
                RunSpineAnimationCo = null;
            }
            StopMovingCamera();
            base.StopTask();
        }

        /// <summary>
        /// At the end, with crystal_show_onend, shows every anim frame's crystal on its skeleton
        /// with a success sound. With a blink delay it starts blinking. Then played audio sources
        /// are destroyed.
        /// </summary>
        private void OnEndMovingCamera()
        {
            if (task.animFrames != null)
            {
                if (task.crystal_show_onend)
                {
                    for (int i = 0; i < task.animFrames.Length; i++)
                    {
                        if (task.animFrames[i].skeleton_inx > -1)
                        {
                            spineLoader.SetShowCrystal(task.animFrames[i].skeleton_inx, task.animFrames[i].oCrystal.name, -1f, task.animFrames[i].oCrystal.blinking_time);
                            CyvibexController.soundControl.PlayNewAudioOnce(CyvibexController.soundControl.successClip);
                        }
                    }
                }
                if (task.crystal_blinking_delay > 0)
                {
                    spineLoader.SetCrystalsBlink(task.crystal_blinking_delay);
                }
            }
            if (CyvibexController.voiceOverAudio.audioSource != null)
                CyvibexController.voiceOverAudio.DestroyAllAudioSrsOncePlay();
        }

        /// <summary>
        /// Анимация падающих слов
        /// </summary>
        private IEnumerator textHighlight(int i)
        {
            // Marks words one by one. Each highlight timestamp is a wait in seconds before the
            // next word. The part up to the next space gets the first markup string and the rest
            // the second, and the task subtitle is appended in brackets.
            string s = "";
            string sPhrase = phrTextObj.GetTitleText;
            int iSpace1 = 0;
            if (task.FramesData[i].highlight_ts == null)
                yield break;
            for (int j = 0; j < task.FramesData[i].highlight_ts.Length; j++)
            {
                float tm = task.FramesData[i].highlight_ts[j];
                yield return new WaitForSeconds(tm);
                iSpace1 = sPhrase.IndexOf(" ", iSpace1 + 1);
                if (iSpace1 > 0)
                    s = "^CFFFF00FF" + sPhrase.Substring(0, iSpace1) + "^CFFFFFFFF " + sPhrase.Substring(iSpace1 + 1);
                else
                    s = "^CFFFF00FF" + sPhrase + "^CFFFFFFFF";
                s += string.IsNullOrEmpty(CurrentTask.subtitle) ? string.Empty : "[" + CurrentTask.subtitle + "]";
                phrTextObj.BubbleAllUpdate(s);
            }
        }

        /// <summary>
        /// Stops a running fade, so only one fade sequence changes the header text at a time.
        /// </summary>
        private void Text_FadeOut(float ftime, string sText)
        {
            if (Text_FadeOutCo != null)
            {
                StopCoroutine(Text_FadeOutCo);
                Text_FadeOutCo = null;
            }
            Text_FadeOutCo = StartCoroutine(Text_FadeOutIe(ftime, sText));
        }

        /// <summary>
        /// Fades in 0.1 s steps, floor(ftime / 0.1) − 1 of them: 0.5 s gives 4 steps of −0.25
        /// alpha. Below 0.2 s there are no steps and the text changes at once. Then the text is set
        /// and fades in.
        /// </summary>
        private IEnumerator Text_FadeOutIe(float ftime, string sText)
        {
            if (ftime >= 0)
            {
                int countStep = Mathf.FloorToInt(ftime / 0.1f) - 1;
                Color tmpcolor = defaultTitleTextColor;
                for (int i = 0; i < countStep; i++)
                {
                    tmpcolor.a -= 1f / countStep;
                    phrTextObj.TitleTextMesh.color = tmpcolor;
                    yield return new WaitForSeconds(0.1f);
                }
            }
            if (bgHeaderArea != null)
            {
                sText += string.IsNullOrEmpty(CurrentTask.subtitle) ? string.Empty : "[" + CurrentTask.subtitle + "]";
                phrTextObj.BubbleAllUpdate(sText);
                StartCoroutine(Text_FadeIn(PERCENT_WIDTH_TO_MOVE_IN));
            }
            Text_FadeOutCo = null;
        }

        private IEnumerator Text_FadeIn(float ftime)
        {

            Color tmpcolor = defaultTitleTextColor;
            tmpcolor.a = 0;
            // Uses the same 0.1 s steps; the final colour reset gives full alpha even when the
            // steps do not add up to 1.
            int countStep = (int)(ftime / 0.1f);
            for (int i = 0; i < countStep; i++)
            {
                tmpcolor.a += 1f / countStep;
                phrTextObj.TitleTextMesh.color = tmpcolor;
                yield return new WaitForSeconds(0.1f);
            }
            phrTextObj.TitleTextMesh.color = defaultTitleTextColor;
        }

        /// <summary>
        /// Resumes play and removes the pause crystal; called before a restart.
        /// </summary>
        private void StopAllPauses()
        {
            DoPause(false);
            if (pauseCrystalScrt != null)
            {
                TaskUtils.DestroyTrf(pauseCrystalScrt.transform);
                pauseCrystalScrt = null;
            }
        }

        /// <summary>
        /// Starts one coroutine per timed animation of each spine image, finding the controller
        /// through animationsIdMap. time is the playback start point: the skeleton's spine audio is
        /// muted for animations that end before it.
        /// </summary>
        private void RunSpineAnimations(float time = 0)
        {
            SpineAnimationCoList.Clear();
            for (int i = 0; i < task.storyImages.Length; ++i)
            {
                if (task.storyImages[i].storySpine != null && task.storyImages[i].storySpine.animTS != null)
                {
                    if (task.storyImages[i].id != null)
                    {
                        var skelAnim = skeletonAnimCtrls[task.animationsIdMap[task.storyImages[i].id]];
                        for (int j = 0; j < task.storyImages[i].storySpine.animTS.Length; j++)
                        {
                            var animT = task.storyImages[i].storySpine.animTS[j];
                            if (animT != null)
                            {
                                if (skelAnim != null)
                                    skelAnim.MuteSpineAudio = animT.endTS < time;
                                SpineAnimationCoList.Add(StartCoroutine(IeRunSpineAnimation(skelAnim, animT)));
                            }
                        }
                    }
                    else
                        Debug.LogWarning("Story image ID or animation ID is NULL.");
                }
            }
        }

        /// <summary>
        /// Waits until the timeline reaches the animation's start, then plays it: "fit" is
        /// stretched over its window, and "loop" loops and is stopped at its end. isNoTs animations
        /// are not played. With enableSpeakAnim, "speak" is replaced by word animations from
        /// GetVoiceOverWordsAnim, each started after the previous one has run.
        /// </summary>
        private IEnumerator IeRunSpineAnimation(SkeletAnimControl animControl, AnimTS animTS)
        {
            if (animTS == null)
                yield break;

            string animName = animTS.animName;
            float startTs = animTS.startTS;
            float endTs = animTS.endTS;
            string type = animTS.type;
            float playTime = 0f;
            float startPlayTime = 0f;
            bool bLoop = false;
            int trackIdx = animTS.trackIdx;

            if (type == "fit")
                playTime = endTs - startTs;
            else if (type == "loop")
                bLoop = true;
            while (voiceOverDummy.IsEnable)
            {
                if (voiceOverDummy.time >= startTs)
                    break;
                yield return new WaitForFixedUpdate();
            }
            bool muteAudio = animTS.isNoTs;
            if (animControl != null)
            {
                if (!enableSpeakAnim || animName != "speak")
                    if (!muteAudio)
                        animControl.PlayAnim(trackIdx, animName, bLoop, playTime, startPlayTime);
            }

            float startTime = 0f;
            float animEndTime = 0f;

            while (voiceOverDummy.IsEnable)
            {
                if (animControl != null && enableSpeakAnim && animName == "speak")
                {
                    float vOvrTime = voiceOverDummy.time;
                    string parsedAnimName = GetVoiceOverWordsAnim(vOvrTime);
                    // The next word animation starts only after startTime plus the previous
                    // PlayAnim return value: one started at 3.0 that returned 0.4 allows no new
                    // one before 3.4.
                    if (!string.IsNullOrEmpty(parsedAnimName) && vOvrTime > startTime + animEndTime)
                    {
                        startTime = vOvrTime;
                        animEndTime = animControl.PlayAnim(trackIdx, parsedAnimName, false, 0, 0);
                    }
                }
                if (voiceOverDummy.time >= endTs)
                    break;
                yield return new WaitForFixedUpdate();
            }
            if (bLoop && animControl != null)
                animControl.StopAnim(animName);
        }

        /// <summary>
        /// Stops the sound of every timed animation on every spine image, at a pause or at the last
        /// frame.
        /// </summary>
        private void StopAllSpineAudio()
        {
            for (int i = 0; i < task.storyImages.Length; ++i)
            {
                if (task.storyImages[i].storySpine != null && task.storyImages[i].storySpine.animTS != null)
                {
                    if (task.storyImages[i].id != null)
                    {
                        var skelAnim = skeletonAnimCtrls[task.animationsIdMap[task.storyImages[i].id]];
                        for (int j = 0; j < task.storyImages[i].storySpine.animTS.Length; j++)
                        {
                            var animT = task.storyImages[i].storySpine.animTS[j];
                            if (animT != null)
                            {
                                skelAnim.StopSpineAudio(animT.animName);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Stops the per-animation coroutines, then resets all skeletons; the list itself is
        /// cleared when animations next start.
        /// </summary>
        private void StopSpineAnimationCoList()
        {
            for (int i = 0; i < SpineAnimationCoList.Count; i++)
            {
                var coroutine = SpineAnimationCoList[i];
                if (coroutine != null)
                {
                    StopCoroutine(coroutine);
                    coroutine = null;
                }
            }
            StopAllSpineAnim();
        }

        /// <summary>
        /// Resets every timed skeleton. Its coroutines and animations stop, isPlayed goes back to 0
        /// so the polling loop replays them, and its animation and events are re-initialised.
        /// </summary>
        private void StopAllSpineAnim()
        {
            for (int i = 0; i < task.storyImages.Length; ++i)
            {
                if (task.storyImages[i].storySpine != null && task.storyImages[i].storySpine.animTS != null)
                {
                    if (task.storyImages[i].id != null)
                    {
                        var skelAnim = skeletonAnimCtrls[task.animationsIdMap[task.storyImages[i].id]];
                        skelAnim.StopAllCoroutines();
                        for (int j = 0; j < task.storyImages[i].storySpine.animTS.Length; j++)
                        {
                            var animT = task.storyImages[i].storySpine.animTS[j];
                            if (animT != null)
                            {
                                animT.isPlayed = 0;
                                skelAnim.StopAnimIm(animT.animName);
                            }
                        }
                        skelAnim.InitAnimation();
                        skelAnim.InitEvents();
                    }
                    else
                        Debug.LogWarning("Story image ID or animation ID is NULL.");
                }
            }
        }

        // Update is called once per frame
        private void Update()
        {
            // When the base update check fails, the only tap handling left is a pause toggle from
            // a tap in the story band, in the always-shown navigation mode.
            if (!InitBaseTaskUpdate(false))
            {
                if (AppConfig.notHideNaviPanelInAnimStory && _loaded && IsPaused)
                {
                    if (InputS.GetMouseButtonDown(0))
                    {
                        // The band lies above the progress bar plus padding and below ScreenHeight
                        // × PERCENT_WIDTH_TO_MOVE_IN. Hits on the progress bar or on crystals are
                        // ignored.
                        if (animStoryProgress != null && posDrag.y > animStoryProgress.transform.position.y + CyvibexController.padding && posDrag.y < CyvibexController.ScreenHeight * PERCENT_WIDTH_TO_MOVE_IN)
                        {
                            RaycastHit2D hit2D = Physics2D.Raycast(posDrag, Vector2.zero);

                            if (hit2D && hit2D.collider.name.IndexOf("AnimStoryProgress") == -1 && hit2D.collider.name.IndexOf("almaz") == -1)
                                CyvibexController._NavigationBar.SetPauseMode(!_pause);
                        }
                    }
                }

                return;
            }

            if (!_PauseMoving && !endPlay)
            {
                // After 1.2 s of unpaused play, the watchdog checks the voice-over once. A missing
                // source, a source stuck at 0 while playing, or a time past its end replaces the
                // audio with silence and restarts from mega-frame 0.
                if (watchDogTime > -1 && !Utils.CommonUtils.IsWebPlatform())
                {
                    watchDogTime += Time.deltaTime;
                    if (watchDogTime >= 1.2f)
                    {
                        watchDogTime = -1f;
                        if (CyvibexController.voiceOverAudio.audioSource == null || ((CyvibexController.voiceOverAudio.audioSource.isPlaying && CyvibexController.voiceOverAudio.audioSource.time <= 0) || (CyvibexController.voiceOverAudio.audioSource.duration != float.NaN && CyvibexController.voiceOverAudio.audioSource.time > (CyvibexController.voiceOverAudio.audioSource.duration + 0.1f))))
                        {
                            if (CyvibexController.voiceOverAudio.audioSource != null)
                                Dbg.LogWarning("voiceOverAudio wrong time = " + CyvibexController.voiceOverAudio.audioSource.time);
                            else
                                Dbg.LogWarning("voiceOverAudio audioSource null!");
                            StopMovingCamera();
                            // Nothing restarts if CreateSilence has quit the task.
                            if (CreateSilence(voiceOverDummy.duration))
                            {
                                RestartCamera(0);
                                Dbg.Log("WatchDog RestartCamera!", Color.magenta);
                            }
                        }
                    }
                }
            }

            // Applies the deferred pause set in DoPause: the voice-over pauses once it reaches the
            // group's audio end.
            if (isTimelineNotAudio && _PauseMoving && audioPausefrEndTime > -1 && CyvibexController.voiceOverAudio.IsPlaying() && CyvibexController.voiceOverAudio.audioSource?.time >= audioPausefrEndTime)
            {
                audioPausefrEndTime = -1f;
                DoPauseVoiceOverIfNeed(true);
            }

            SetProgress();
            // Keeps the device awake during play.
            if (!endPlay && !_PauseMoving)
                NeverSleep.SetNeverSleep();

            // A tap counts when it hits a collider other than the progress bar or a crystal, a
            // skeleton area or crystal, or an "img" collider. After play ends, tapping a
            // skeleton's area plays its next animation.
            if (InputS.GetMouseButtonDown(0))
            {
                var hit2D = Physics2D.Raycast(CyvibexController.mainCamera.ScreenToWorldPoint(InputS.mousePosition), Vector2.zero);
                bool isPressOptional = false;
                if (hit2D.collider != null)
                {
                    if (hit2D.collider.name.IndexOf("AnimStoryProgress") == -1 && hit2D.collider.name.IndexOf("almaz") == -1)
                        isPressOptional = true;

                    if (skeletonAnimCtrls != null)
                    {
                        if (hit2D.collider.name.IndexOf("area") > -1 || hit2D.collider.name.IndexOf("almaz") > -1 && hit2D.collider.transform.parent != null)
                        {
                            var skelAnim = (hit2D.collider.transform.parent.GetComponent<SkeletAnimControl>());
                            if (skelAnim != null)
                            {
                                isPressOptional = true;
                                if (endPlay)
                                    skelAnim.PlayNext(hit2D.collider.name, false, true);
                            }
                        }
                    }
                }
                if (Physics.Raycast(CyvibexController.mainCamera.ScreenPointToRay(posMouse), out hit))
                {
                    if (hit.collider.name.IndexOf("img") > -1)
                        isPressOptional = true;
                }

                // Taps in the story band toggle pause, show the navigation bar or show the
                // progress bar, depending on the mode. Any counted tap restarts the hide timer at
                // 3.5 s.
                if (isPressOptional)
                {
                    if (animStoryProgress != null && posDrag.y > animStoryProgress.transform.position.y + CyvibexController.padding && posDrag.y < CyvibexController.ScreenHeight * PERCENT_WIDTH_TO_MOVE_IN)
                    {
                        if (AppConfig.notHideNaviPanelInAnimStory)
                            CyvibexController._NavigationBar.SetPauseMode(!_pause);
                        else if (CyvibexController.IsMovieMode)
                            CyvibexController._NavigationBar.SetVisible();
                        else
                        {
                            if (animStoryProgress.State != AnimStoryProgress.ShowMode.hidden)
                                CyvibexController._NavigationBar.SetVisible();
                            if (!isClickAnimAndFramePaused)
                                animStoryProgress.Show((AnimStoryProgress.ShowMode)(CyvibexController._NavigationBar.IsVisible ? 1 : 0));
                        }
                    }

                    targetTime = afterTapTargetTime;
                    timerEnable = true;
                }
            }

            // The hide timer runs only outside click mode. In its last second the navigation bar
            // hides and a raised progress bar drops to default; at zero the progress bar hides if
            // the Timeline option is off.
            if (timerEnable && !endPlay && !isClickAnimAndFramePaused)
            {
                targetTime -= Time.deltaTime;
                if (targetTime <= 0f)
                {
                    if (hideTimelineByTimeout && animStoryProgress != null)
                        animStoryProgress.Show(AnimStoryProgress.ShowMode.hidden);
                    timerEnable = false;
                    return;
                }
                else if (targetTime <= naviBarHideTime && !AppConfig.notHideNaviPanelInAnimStory)
                {
                    if (!task.isShowNaviPanelAlways && CyvibexController._NavigationBar.IsVisible)
                    {
                        CyvibexController._NavigationBar.SetVisible(false);
                    }
                    if (animStoryProgress != null && !CyvibexController.IsMovieMode)
                    {
                        if (animStoryProgress.State == AnimStoryProgress.ShowMode.up)
                            animStoryProgress.Show(AnimStoryProgress.ShowMode.def);
                    }
                }
            }
        }

        /// <summary>
        /// Restores the flavour frame and stops coroutines. A pending diamond reward adds its score
        /// before it is destroyed, and the progress bar, particles and played audio sources are
        /// removed.
        /// </summary>
        protected override void OnDestroyTask()
        {
            base.OnDestroyTask();
            if (CyvibexController.flavorFrameSpr != null)
            {
                CyvibexController.flavorFrameSpr.transform.localScale = new Vector3(1, 1, 1);
                var pos = CyvibexController.flavorFrameSpr.transform.localPosition;
                pos.y = 0f;
                CyvibexController.flavorFrameSpr.transform.localPosition = pos;
            }
            StopAllCoroutines();
            if (dr != null)
                dr.AddScoreAndHide(() =>
                {
                    if (dr != null && dr.gameObject != null)
                    {
                        Destroy(dr.gameObject);
                        dr = null;
                    }
                });
            if (animStoryProgress != null)
                animStoryProgress.DestroyGO();

            if (pLightSnow != null)
                Destroy(pLightSnow);

            if (CyvibexController.voiceOverAudio != null)
                CyvibexController.voiceOverAudio.DestroyAllAudioSrsOncePlay();
        }

        /// <summary>
        /// Resumes a pause, stocks the score when pauses exist, and adds the score to the task's
        /// extra score.
        /// </summary>
        private void OnClickScCrystal(int crystalScore, float locXpos, int idx)
        {
            if (_PauseMoving)
                DoPause(false);
            if (task.pauseAtFrameEnds || pauseRegionsLst.Count > 0)
                taskAdditionalScoreStock += crystalScore;
            AddTaskAdditionalScore(crystalScore);
        }

        /// <summary>
        /// Finds the image whose spine has spineId and returns its controller, with trIdx set to
        /// the named animation's track (0 if none). Returns null when no such image is mapped.
        /// </summary>
        protected SkeletAnimControl GetAnimControlObjBySpineId(int spineId, string animName, out int trIdx)
        {
            trIdx = 0;
            for (int i = 0; i < task.storyImages.Length; ++i)
            {
                prSpine jd = task.storyImages[i].storySpine;
                if (jd != null && jd.id == spineId)
                {
                    string id_image = task.storyImages[i].id;
                    if (task.animationsIdMap.ContainsKey(id_image))
                    {
                        for (int j = 0; j < jd.animTS.Length; j++)
                        {
                            if (jd.animTS[j].animName == animName)
                            {
                                trIdx = jd.animTS[j].trackIdx;
                                break;
                            }
                        }
                        return skeletonAnimCtrls[task.animationsIdMap[id_image]];
                    }
                }
            }
            return null;
        }

        //Callback from Visibility
        protected virtual bool OnClickVisibility(int itemIdx, string itemName = null)
        {
            // Negative indices are ignored. The image pulses to 1.25× and back, its select
            // animation plays, and a data entry containing "soundeffect" plays a random xylophone
            // note.
            if (itemIdx < 0)
                return false;
            storyImage storyItem = task.storyImages[itemIdx];

            images[itemIdx].transform.DOScale(1.25f, 0.15f).SetLoops(2, LoopType.Yoyo);

            PlaySelectAnim(storyItem, true, true);
            if (storyItem.dataArr != null)
            {
                foreach (var dat in storyItem.dataArr)
                {
                    if (dat.IndexOf("soundeffect") > -1)
                    {
                        CyvibexController.soundControl.PlayRandomAudio(CyvibexController.soundControl.notes, "xylophone_");
                        break;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Plays animName when selected and animName + "_" otherwise, only if that animation
        /// exists. Clickable plays count every click in clicksTotalCount and each distinct
        /// animation once in clickedPointsCount.
        /// </summary>
        protected void PlaySelectAnim(storyImage storyItem, bool selected, bool isClickable = false)
        {
            if (storyItem.animSpineId > -1 && (!string.IsNullOrEmpty(storyItem.animName)))
            {
                string animName = storyItem.animName + (selected ? "" : "_");
                SkeletAnimControl skelAnim = GetAnimControlObjBySpineId(storyItem.animSpineId, storyItem.animName, out int trIdx);
                if (skelAnim != null && skelAnim.CheckAnimExist(animName))
                {
                    skelAnim.StopAnimIm(animName);
                    skelAnim.PlayAnim(-1, animName);
                    if (isClickable)
                    {
                        task.clicksTotalCount++;
                        if (!animNameClickedList.Contains(animName))
                        {
                            task.clickedPointsCount++;
                            animNameClickedList.Add(animName);
                        }
                    }
                }
            }
        }

        private void OnEndSpineAnimSequence(bool pause)
        {
        }

        /// <summary>
        /// A resume is refused while the navigation panel is showing or shown. Timeline audio and
        /// once-play sources are paused. The story pauses through DoPause only when no frame-end
        /// pause is active; otherwise only the forward timer follows, so resuming the game keeps
        /// the frame-end pause.
        /// </summary>
        public override void SetPause(bool value)
        {
            if (!value && NaviPanel.IsInstance)
                if (NaviPanel.Instance.State == DraggingHandler.StateOfShow.Showing
                    || NaviPanel.Instance.State == DraggingHandler.StateOfShow.Shown)
                    return;

            if (animStoryProgress != null)
                animStoryProgress.Pause = value;
            if (playMark)
                playMark.Show(value);
            _pause = value;
            DoPauseEffects(value);
            if (isTimelineNotAudio)
            {
                if (value)
                {
                    if (CyvibexController.voiceOverAudio.audioSource != null && CyvibexController.voiceOverAudio.IsPlaying())
                        CyvibexController.voiceOverAudio.PauseAudio();
                    CyvibexController.voiceOverAudio.PauseAllAudioSrsOncePlay(true);
                }
                else
                {
                    if (CyvibexController.voiceOverAudio.audioSource != null && CyvibexController.voiceOverAudio.IsPausing())
                        CyvibexController.voiceOverAudio.UnPauseAudio();
                    CyvibexController.voiceOverAudio.PauseAllAudioSrsOncePlay(false);
                }
            }

            if (!isInternalPause)
                DoPause(value, true);
            else if (frwButtonTScript != null)
                frwButtonTScript.timPaused = value;

            // Crystals pause along with the game.
            if (skeletonAnimCtrls != null)
            {
                for (int i = 0; i < skeletonAnimCtrls.Length; i++)
                {
                    if (skeletonAnimCtrls[i] != null)
                    {
                        var crystals = skeletonAnimCtrls[i].GetComponentsInChildren<CrystalScrt>();
                        if (crystals != null)
                            for (int j = 0; j < crystals.Length; j++)
                                crystals[j].SetPause(value);
                    }
                }
            }
        }

        /// <summary>
        /// Crystal score is shown on exit outside preview when some was earned, unless this is a
        /// zero-point preroll or the task jumps elsewhere. A new result is saved each time.
        /// </summary>
        public override void SaveResult()
        {
            if (task == null)
            {
                Debug.LogWarning("no task init, can't save result!");
                return;
            }
            if (!PreviewMode && TaskAdditionalScore > 0 && (task.flow != Task.Flow.Preroll || task.points != 0) && task.gotoTaskId == -1)
                bShowCrystallScoreOnExit = true;

            result = new TaskAnimatedStoryResult(task.taskId);
            base.SaveCurrentResult(result);
        }

        /// <summary>
        /// For animated stories without a pending crystal hint, the hand points to forward when the
        /// story is done or under autotest and the progress bar is visible; otherwise it stops. A
        /// crystal hint moves the hand to the crystal with the given script once. Other tasks use
        /// the base helper.
        /// </summary>
        protected override bool AnimHelper()
        {
            if (CurrentTask.isAnimatedStory)
            {
                if (!isHelperAnimForCrystal)
                {
                    if ((CurrStatus == TaskResult.Status.Done || Settings.AutoTest)
                        && (animStoryProgress == null || (animStoryProgress.State != AnimStoryProgress.ShowMode.hidden)))
                        CyvibexController._LessonNavigation.AnimHelperToFwd(0f);
                    else
                        HandHelper.AnimHelperStop();
                }
                else
                {
                    HandHelper.Instance.Show(new Vector3(hangHelperFinishPosition.x, hangHelperFinishPosition.y, CyvibexController.handPosZ), Quaternion.identity);
                    Vector3 newpos = crystalPosition;
                    Vector3 endPos = newpos;
                    endPos.y -= HandHelper.size.y / 2;

                    HandHelper.Instance.AnimHelper(newpos, endPos, Vector3.zero,
                        "move1(0.5);clreal(0.5);move2(0.5);call(end);",
                        false, (s) => { if (s == "end") HandHelper.AnimHelperStop(); });
                    isHelperAnimForCrystal = false;
                }
                return true;
            }

            return base.AnimHelper();
        }

        private void StopSpineAnimations()
        {
            if (RunSpineAnimationCo != null)
            {
                StopCoroutine(RunSpineAnimationCo);
                RunSpineAnimationCo = null;
            }
            StopAllSpineAnim();
        }

        /// <summary>
        /// An alternative to RunSpineAnimations that drives all animations from one polling
        /// coroutine.
        /// </summary>
        private void RunSpineAnimationsNew(float time = 0)
        {
            RunSpineAnimationCo = StartCoroutine(RunSpineAnimationIe());
        }

        /// <summary>
        /// Checks every timed animation each frame. isPlayed 0 starts the animation once its start
        /// is reached, 1 means started, and 2 means its end has passed and a loop is stopped. Speak
        /// word animations share one startTime and animEndTime across all skeletons.
        /// </summary>
        private IEnumerator RunSpineAnimationIe()
        {
            float startTime = 0f;
            float animEndTime = 0f;
            while (voiceOverDummy.IsEnable)
            {
                float time = voiceOverDummy.time;
                for (int i = 0; i < task.storyImages.Length; ++i)
                {
                    if (task.storyImages[i].storySpine != null && task.storyImages[i].storySpine.animTS != null && task.storyImages[i].id != null)
                    {
                        var skelAnim = skeletonAnimCtrls[task.animationsIdMap[task.storyImages[i].id]];
                        if (skelAnim != null)
                        {
                            for (int j = 0; j < task.storyImages[i].storySpine.animTS.Length; j++)
                            {
                                var animT = task.storyImages[i].storySpine.animTS[j];
                                if (animT != null)
                                {
                                    if (time >= animT.startTS)
                                    {
                                        if (animT.isPlayed == 0)
                                        {
                                            skelAnim.MuteSpineAudio = animT.endTS < time;
                                            animT.isPlayed = 1;
                                            if (!enableSpeakAnim || animT.animName != "speak")
                                            {
                                                float playTime = animT.type == "fit" ? animT.endTS - animT.startTS : 0f;
                                                bool bLoop = animT.type == "loop";
                                                skelAnim.PlayAnim(animT.trackIdx, animT.animName, bLoop, playTime, 0f);
                                            }
                                        }
                                        if (animT.isPlayed < 2 && enableSpeakAnim && animT.animName == "speak" && skelAnim != null)
                                        {
                                            string parsedAnimName = GetVoiceOverWordsAnim(time);
                                            if (!string.IsNullOrEmpty(parsedAnimName) && time > startTime + animEndTime)
                                            {
                                                startTime = time;
                                                animEndTime = skelAnim.PlayAnim(animT.trackIdx, parsedAnimName, false, 0, 0);
                                            }
                                        }
                                    }

                                    if (time >= animT.endTS)
                                    {
                                        animT.isPlayed = 2;
                                        if (animT.type == "loop" && skelAnim != null && skelAnim.IsPlaying(animT.animName))
                                            skelAnim.StopAnim(animT.animName);
                                    }
                                }
                            }
                        }
                    }
                }
                yield return null;
            }
            RunSpineAnimationCo = null;
        }

        public void SetSlide(int megaFrameIdx)
        {
            StartCoroutine(SetSlideIe(megaFrameIdx));
        }

        /// <summary>
        /// Waits for the camera to reach a frame. Works only when pauses enable slides, and never
        /// jumps to the last mega-frame or beyond.
        /// </summary>
        private IEnumerator SetSlideIe(int megaFrameIdx)
        {
            while (curMegaFrameIdx == -1)
                yield return null;
            if (!task.pauseAtFrameEnds && pauseRegionsLst.Count == 0 && !isClickAnimAndFramePaused)
                yield break;

            if (megaFrameIdx >= megaFramesData.Count - 1 || curMegaFrameIdx < 0)
                yield break;

            RestartCamera(megaFrameIdx);
        }

        /// <summary>
        /// Moves to the next mega-frame, returning false without slide mode or before play. On the
        /// last mega-frame in click mode it marks lastFrameClickable and resumes a pause. If
        /// playing, it instead jumps to 0.1 s before the end, with spine audio stopped and
        /// animations at their end. A done story returns false here.
        /// </summary>
        public override bool NextSlide()
        {
            if (task == null || ((!task.pauseAtFrameEnds && pauseRegionsLst.Count == 0 && !isClickAnimAndFramePaused) || curMegaFrameIdx < 0))
                return false;

            if (curMegaFrameIdx >= megaFramesData.Count - 1)
            {
                if (isClickAnimAndFramePaused)
                {
                    lastFrameClickable = true;
                    if (_PauseMoving)
                    {
                        if (CurrStatus == TaskResult.Status.Done)
                        {
                            task.clickAnimTime += Time.realtimeSinceStartup - startTimeClickAnimPause;
                            startTimeClickAnimPause = 0;
                            return false;
                        }
                        DoPause(false);
                    }
                    else
                    {
                        voiceOverDummy.time = megaFramesData[curMegaFrameIdx].end_timestamp - 0.1f;
                        if (CyvibexController.voiceOverAudio.audioSource != null)
                            CyvibexController.voiceOverAudio.audioSource.time = CyvibexController.voiceOverAudio.audioSource.duration - 0.1f;
                        StopAllSpineAudio();
                        SetAnimationsToEnd();
                        if (endPlay && CurrStatus == TaskResult.Status.Done)
                            return false;
                    }

                    return true;
                }
                return false;
            }

            // On WebGL no restart happens, but true is still returned.
            if (!CyvibexController.isWebGl)
            {
                int frIdx = curMegaFrameIdx + 1;
                RestartCamera(frIdx);
            }

            return true;
        }

        /// <summary>
        /// Restarts at the previous mega-frame; returns false without slide mode or at the first
        /// mega-frame.
        /// </summary>
        public override bool PrevSlide()
        {
            if (!task.pauseAtFrameEnds && pauseRegionsLst.Count == 0 && !isClickAnimAndFramePaused)
                return false;

            if (curMegaFrameIdx <= 0)
                return false;

            if (!CyvibexController.isWebGl)
            {
                int frIdx = curMegaFrameIdx - 1;
                RestartCamera(frIdx);
            }

            return true;
        }
    }
}
