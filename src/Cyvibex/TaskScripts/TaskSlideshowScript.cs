// System
using System.Collections;
using System.Collections.Generic;

// Unity
using UnityEngine;
using DG.Tweening;

// My classes
using Cyvibex.Utils;
using Cyvibex.TaskScripts.Common;
using Cyvibex.IO;
using Cyvibex.Handlers;

namespace Cyvibex.TaskScripts
{
    /// <summary>
    /// Shows a task's slides (image plus fitted text) in three reusable slide objects that sit one
    /// screen width apart as previous, current and next. The shown slide changes through voiceover
    /// timestamps (autoplay), horizontal drags, the navigation buttons and the crystal progress
    /// bar. An optional Spine story animation is cloned onto all three slides.
    /// </summary>
    public class TaskSlideshowScript : TaskScript
    {
        /// <summary>
        /// Speed in local units per second for snap-back and swipe paging, multiplied by
        /// Time.deltaTime each frame; at 850 and a 0.02 s frame a slide moves 17 units.
        /// </summary>
        private float slideMovingSpeed = 850f;

        /// <summary>
        /// Slideshow model cast from InitCurrentTask in Start; every other method assumes it is set
        /// and has at least one slide.
        /// </summary>
        private Cyvibex.Models.Tasks.TaskSlideshow task;
        /// <summary>
        /// Index into task.slides of the slide now shown; ScrollToIdx changes it as soon as a move
        /// starts, not when the tween ends.
        /// </summary>
        private int currentIdx;
        /// <summary>
        /// Maps the logical positions previous, current and next to indexes into slidesTrfs. The
        /// list is rotated after each scroll, so the same three transforms are reused and only one
        /// of them needs a new texture.
        /// </summary>
        [Header("Slide indexes, Previous is first index, Current second and Next third, clockwise order")]
        private List<int> slIdxs = new List<int>();
        /// <summary>
        /// Root of the current slide while a drag is in progress, otherwise null; mouse up always
        /// clears it.
        /// </summary>
        private Transform slideDraggedTrf;
        /// <summary>
        /// Width every slide image is first scaled to: screen width less four paddings, so two
        /// paddings lie inside each edge of the background.
        /// </summary>
        private float slideImageMaxWidth;
        /// <summary>
        /// Tween length used by ScrollToIdx when it is passed 0.
        /// </summary>
        private float SLIDE_ANIMATION_DURATION = .5f;
        /// <summary>
        /// True while the current slide glides back to x = 0 after a short or blocked drag.
        /// </summary>
        private bool returning;
        /// <summary>
        /// False while a slide texture is still being applied; autoplay does not scroll forward
        /// until it is true again.
        /// </summary>
        private bool textureToBeShownReady;

        /// <summary>
        /// 0 when idle, -1 or 1 while a released swipe carries all three slides off screen; -1
        /// moves them left toward the next slide.
        /// </summary>
        private int paginate = 0;
        /// <summary>
        /// Pointer x at the start of a drag; slide x is pointer x minus this value.
        /// </summary>
        private float mouseDragStartedPosX;
        private bool isFwdButShow;
        /// <summary>
        /// The three slide roots named Previous, Current and Next at creation; their roles change
        /// later through slIdxs.
        /// </summary>
        private Transform[] slidesTrfs;
        /// <summary>
        /// Voiceover time in seconds at which the current slide ends and autoplay moves on.
        /// </summary>
        private float currentSlideTimestamp;
        /// <summary>
        /// Read by SaveResult to decide between Done and FullyViewed.
        /// </summary>
        private bool isLastSlide;
        private float slideTextDefPosZ = -10f;
        /// <summary>
        /// Height of the slide background, worked out in SetAreas from the "work" area.
        /// </summary>
        private float backgroundSizeY;
        /// <summary>
        /// Local y of the background centre.
        /// </summary>
        private float backgroundPosY;
        /// <summary>
        /// Local y of the background's top edge.
        /// </summary>
        private float backgroundUpperPosY;
        /// <summary>
        /// Container that holds the three slides; AdjustBackgrounds finds them under it by path.
        /// </summary>
        private Transform slidesTr;
        public AnimStoryProgress animStoryProgress;
        /// <summary>
        /// Hex colour for links in slide text, taken from the work area's font effect colour; empty
        /// when that colour is clear.
        /// </summary>
        private string bibleLinkColorStr = string.Empty;
        /// <summary>
        /// Autoplay state in use at this moment. RestartAutoPlay sets it to false after user input,
        /// and StopAutoPlayIe later copies the task setting back into it.
        /// </summary>
        private bool _isAutoPlay;

        /// <summary>
        /// Height kept free for the crystal progress bar and subtracted from the background height.
        /// </summary>
        private float animProgressAreaHeight = CyvibexController.padding * 4.3f;
        /// <summary>
        /// Image height is capped so that at least this much height stays for text below it.
        /// </summary>
        private float textAreaMinHeight = 150f;
        /// <summary>
        /// Records whether the task was already Done when the end was reached; this adds 10 instead
        /// of 15 seconds to the forward delay when a story spine is present.
        /// </summary>
        private bool isWasDone;
        /// <summary>
        /// True when the task has a story spine. It lengthens the autoplay pause after input from 1
        /// to 10 seconds and extends the forward delay.
        /// </summary>
        private bool isClickAnim = false;
        private Color backgrdColor;
        private Color fontColor;
        private TaskUtils.Anchor textAlignment;
        /// <summary>
        /// Template shared by all instances through the static field and built once by
        /// CreateSlidePrefab; each slide is a copy of it.
        /// </summary>
        private static GameObject slidePref;
        /// <summary>
        /// Texture per slide index, filled lazily as textures arrive; an entry stays null until its
        /// load callback runs.
        /// </summary>
        private Texture2D[] slideTextures;
        private Cyvibex.Models.Results.TaskSlideshowResult result;
        /// <summary>
        /// Set by the progress bar's seek-state event; while true, Update does not push voiceover
        /// progress to the bar.
        /// </summary>
        private bool isSeekMode;
        /// <summary>
        /// True only while Seek runs, so progress updates are skipped during it.
        /// </summary>
        private bool isSeeking = false;
        /// <summary>
        /// Makes the forward-button timer setup in Update run only once.
        /// </summary>
        private bool isBtnTimerSetted;
        /// <summary>
        /// Ensures the last slide's end time is set to the voiceover duration only once.
        /// </summary>
        private bool isSetLastTimeStamp;
        /// <summary>
        /// Becomes true once the voiceover time has been above zero, so a later time of 0 counts as
        /// the end of playback.
        /// </summary>
        private bool isVoiceOverStarted;
        /// <summary>
        /// Set when the last slide's end has been handled. While it is set, autoplay checks stop,
        /// until a seek or a backward scroll clears it.
        /// </summary>
        private bool isVoiceOverFinished;
        /// <summary>
        /// Pending coroutine that turns autoplay back on; StopCoroutineAutoPlay keeps at most one
        /// of them running.
        /// </summary>
        private Coroutine StopAutoPlayCo;
        /// <summary>
        /// Tween moving the outgoing slide; while it plays, drags, button scrolls and autoplay are
        /// ignored.
        /// </summary>
        private DG.Tweening.Tweener currSlideTw;
        /// <summary>
        /// Index into slidesTrfs and slideSkelTrfs of the slide whose Spine skeleton is active.
        /// </summary>
        private int slIdxAnimated;
        private Cyvibex.Models.TaskParts.prSpine[] storySpines;
        /// <summary>
        /// Spine skeleton root for each slide slot, parallel to slidesTrfs; it stays null until
        /// SetSpineGO runs, which turns off every spine-related step.
        /// </summary>
        private Transform[] slideSkelTrfs;

        /// <summary>
        /// Subscribes to the static click event while enabled. SetPause disables this component, so
        /// taps are also unsubscribed while the task is paused.
        /// </summary>
        private void OnEnable()
        {
            Cyvibex.TaskScripts.Common.Visibility.OnClickVisibility += OnClickVisibility;
        }

        /// <summary>
        /// Removing the handler here stops the static event from calling a disabled or destroyed
        /// script.
        /// </summary>
        private void OnDisable()
        {
            Cyvibex.TaskScripts.Common.Visibility.OnClickVisibility -= OnClickVisibility;
        }

        /// <summary>
        /// Handles a tap on a skeleton part that carries a Visibility component. A negative index
        /// returns false; any other index returns true. When a skeleton and a name are present, the
        /// "*_" marker is removed and the animation is played. Autoplay is then paused for that
        /// animation's length plus the pause added by StopAutoPlayIe.
        /// </summary>
        protected virtual bool OnClickVisibility(int itemIdx, string bbName)
        {
            if (itemIdx < 0)
            {
                return false;
            }
            if (slideSkelTrfs != null && slideSkelTrfs[slIdxAnimated] != null && !string.IsNullOrEmpty(bbName))
            {
                string animName = bbName.Replace("*_", string.Empty);
                SkeletAnimControl skAnimCtrl = slideSkelTrfs[slIdxAnimated].GetComponent<SkeletAnimControl>();
                // A name with no underscore always plays animation index 0. For example "*_door"
                // becomes "door" and index 0, while "*_door_2" becomes "door_2" and keeps the
                // tapped index.
                if (animName.IndexOf('_') == -1)
                {
                    itemIdx = 0;
                }
                // Clears track 0 of the active skeleton before the tapped animation is played on
                // it.
                slideSkelTrfs[slIdxAnimated].GetComponent<Spine.Unity.SkeletonAnimation>().state.ClearTrack(0);
                float aTime = skAnimCtrl.PlayAnim(itemIdx, animName, false);
                // The old restore coroutine is cancelled first, and the pause then lasts for the
                // returned animation time aTime.
                StopCoroutineAutoPlay();
                RestartAutoPlay(aTime);
                StopForwardNextTask();
            }
            return true;
        }

        /// <summary>
        /// Gets the task and stops early when there is no task or it has no slides. It then sets
        /// the first slide's end time and requests the layout areas; the rest of the setup
        /// continues in SetAreas.
        /// </summary>
        private void Start()
        {
            task = (Cyvibex.Models.Tasks.TaskSlideshow)InitCurrentTask();
            if (task == null)
            {
                return;
            }

            // With no slides the navigation bar is returned to task mode and the loading overlay
            // is hidden, so the screen is not left waiting for a load.
            if (task.slides == null || task.slides.Length == 0)
            {
                Debug.LogWarning("Task contains no slides, quitting.");
                CyvibexController._NavigationBar.SetTaskMode();
                //hide loading prc
                StopLoadingProcess(false);
                return;
            }

            // A task with its own voiceover plays no background music.
            if (!string.IsNullOrEmpty(task.voiceoverAudioPath))
            {
                task.isAllowBgMusic = false;
            }

            currentIdx = 0;
            currentSlideTimestamp = task.slides[currentIdx].timestamp;
            updateForceIfDone = true;
            LoadTaskAreas(new TaskAreas(SetAreas));
        }

        /// <summary>
        /// Reads the layout areas for background geometry and colours, removes unused area visuals,
        /// then builds and positions the three slide objects. It sizes their colliders and starts
        /// loading the first texture.
        /// </summary>
        private void SetAreas(Cyvibex.Models.Tasks.Task.Area[] areasData, BoxCollider bkgCollider)
        {
            for (int i = 0; i < areasData.Length; i++)
            {
                if (areasData[i].name == "work") // background
                {
                    bibleLinkColorStr = areasData[i].itemsFontEffectColor != Color.clear ? Cyvibex.Utils.ColorUtils.ColorToHex(areasData[i].itemsFontEffectColor, true) : string.Empty;
                    // Extended layout: the background reaches from the answer area down to just
                    // above the navigation bar and progress area. With screen height 1000,
                    // answerAreaHeight 100, nav bar 80, progress 43 and padding 10: top 400,
                    // height 400+500-80-43 = 777, centre 400-388.5-10 = 1.5.
                    if (string.IsNullOrEmpty(task.title) && Cyvibex.Common.Features.HasFlag("extendSlideShowIfTitleEmpty"))
                    {
                        backgroundUpperPosY = CyvibexController.ScreenHeight / 2f - answerAreaHeight;
                        backgroundSizeY = backgroundUpperPosY + CyvibexController.ScreenHeight / 2f - CyvibexController.GetNaviBarHeight() - animProgressAreaHeight;
                        backgroundPosY = backgroundUpperPosY - backgroundSizeY / 2f - CyvibexController.padding;
                    }
                    else
                    {
                        // Standard layout: the area height less the progress bar, with the centre
                        // raised by half the bar. A 600 high area and a 43 bar give height 557 and
                        // centre at area y + 21.5.
                        backgroundSizeY = areasData[i].rect.height - animProgressAreaHeight;
                        backgroundPosY = areasData[i].oArea.transform.localPosition.y + (animProgressAreaHeight * .5f);
                        backgroundUpperPosY = backgroundPosY + (backgroundSizeY / 2f);
                    }
                    backgrdColor = areasData[i].itemsBgColor;
                    fontColor = areasData[i].itemsFontColor;
                    textAlignment = areasData[i].itemsAlignment;
                }
                else if (areasData[i].name == "bubble") // text
                {
                    // Without a title the text bubble area is destroyed.
                    if (string.IsNullOrEmpty(task.title))
                    {
                        Destroy(areasData[i].oArea);
                    }
                }
                // The sliced sprite is removed from both work areas, because each slide draws its
                // own background sprite.
                if (areasData[i].name == "work" || areasData[i].name == "work2")
                {
                    Destroy(areasData[i].oArea.GetComponent<tk2dSlicedSprite>());
                }
            }
            slidesTrfs = new Transform[3];

            // The prefab is static, so only the first slideshow builds it.
            if (slidePref == null)
            {
                CreateSlidePrefab();
            }

            // AdjustBackgrounds finds children by path, such as "Current/Background", so the slide
            // names set below must not change.
            slidesTr = new GameObject("Slides").transform;
            slidesTr.SetParent(transform);
            slidesTr.localPosition = Vector3.zero;

            slidesTrfs[0] = Instantiate(slidePref).transform;
            slidesTrfs[0].name = "Previous";
            slidesTrfs[0].SetParent(slidesTr);
            slidesTrfs[0].localPosition = Vector3.zero;

            slidesTrfs[1] = Instantiate(slidePref).transform;
            slidesTrfs[1].name = "Current";
            slidesTrfs[1].SetParent(slidesTr);
            slidesTrfs[1].localPosition = Vector3.zero;

            slidesTrfs[2] = Instantiate(slidePref).transform;
            slidesTrfs[2].name = "Next";
            slidesTrfs[2].SetParent(slidesTr);
            slidesTrfs[2].localPosition = Vector3.zero;

            // At the start, previous maps to slot 0, current to slot 1 and next to slot 2.
            slIdxs.Add(0);
            slIdxs.Add(1);
            slIdxs.Add(2);

            slideTextures = new Texture2D[task.slides.Length];

            // Must run after the three named slides exist.
            AdjustBackgrounds();

            // Every slide collider covers its background, so the raycast in Update can hit the
            // current slide's root.
            Vector2 boxSize = new Vector2(CyvibexController.ScreenWidth - (CyvibexController.padding * 2f), backgroundSizeY);
            Vector3 boxCenter = new Vector3(0, backgroundPosY, -1f);
            for (int i = 0; i < slidesTrfs.Length; i++)
            {
                BoxCollider boxCol = slidesTrfs[i].GetComponent<BoxCollider>();
                boxCol.size = boxSize;
                boxCol.center = boxCenter;
            }

            // Slides sit one screen width apart, with the current slide centred; all are moved two
            // paddings toward the camera.
            slidesTrfs[0].localPosition = new Vector3(-CyvibexController.ScreenWidth, 0, -CyvibexController.padding * 2f);
            slidesTrfs[1].localPosition = new Vector3(0, 0, -CyvibexController.padding * 2f);
            slidesTrfs[2].localPosition = new Vector3(CyvibexController.ScreenWidth, 0, -CyvibexController.padding * 2f);

            slideImageMaxWidth = CyvibexController.ScreenWidth - CyvibexController.padding * 4f;

            // Loading goes on asynchronously; FirstTextureLoaded goes on with the setup when the
            // texture arrives.
            Storage.GetTexture(task.slides[0].imagePath, FirstTextureLoaded);
        }

        /// <summary>
        /// Builds the template: a root with a BoxCollider and a rounded "Background" sprite child,
        /// placed at x = -ScreenHeight, z = 2 × ScreenHeight under the shared objects transform.
        /// </summary>
        private void CreateSlidePrefab()
        {
            slidePref = new GameObject("slidePref", typeof(BoxCollider));
            slidePref.transform.SetParent(CyvibexController.objectsTrf);
            slidePref.transform.localPosition = new Vector3(-CyvibexController.ScreenHeight, 0, CyvibexController.ScreenHeight * 2f);
            SunSprite image = SunSprite.CreateSpriteFromCollection("Background", slidePref.transform, Vector2.one * 80f, "FrameCollection", "circleR40");
            image.transform.localPosition = new Vector3(0, 0, 1f);
        }

        /// <summary>
        /// Gives the three slide backgrounds the computed size, colour and position, and adds an
        /// empty transparent text bubble to each. TextureForSlideLoaded later finds that bubble by
        /// the name "BubbleTextUI". Clear colours from the area fall back to the palette black for
        /// text and white for the background.
        /// </summary>
        private void AdjustBackgrounds()
        {
            float backWidth = CyvibexController.ScreenWidth - (CyvibexController.padding * 2f);

            if (fontColor == Color.clear)
            {
                fontColor = Cyvibex.Utils.ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.Black];
            }
            if (backgrdColor == Color.clear)
            {
                backgrdColor = Color.white;
            }

            // The same setup is repeated for Current, Next and Previous, because every slot can
            // later show any slide.
            Transform slide = slidesTr.Find("Current/Background");
            SunSprite back = slide.GetComponent<SunSprite>();
            back.Size = new Vector2(backWidth, backgroundSizeY);
            back.Color = backgrdColor;
            slide.localPosition = new Vector3(0, backgroundPosY, 1f);
            GameObject bubble = TaskUtils.CreateBubble(
                "", new Vector2(100, 100), "BubbleTextUI", slide, slideTextDefPosZ,
                false, 0f, 0f, new Vector4(CyvibexController.padding, CyvibexController.padding, CyvibexController.padding, CyvibexController.padding),
                string.Empty, new Color(1f, 1f, 1f, 0f), fontColor, new Color(1f, 1f, 1f, 0f), false, textAlignment);
            bubble.GetComponent<BubbleUI_Script>().IsCanvas = true;

            slide = slidesTr.Find("Next/Background");
            back = slide.GetComponent<SunSprite>();
            back.Size = new Vector2(backWidth, backgroundSizeY);
            back.Color = backgrdColor;
            slide.localPosition = new Vector3(0, backgroundPosY, 1f);
            bubble = TaskUtils.CreateBubble(
                "", new Vector2(100, 100), "BubbleTextUI", slide, slideTextDefPosZ,
                false, 0f, 0f, new Vector4(CyvibexController.padding, CyvibexController.padding, CyvibexController.padding, CyvibexController.padding),
                string.Empty, new Color(1f, 1f, 1f, 0f), fontColor, new Color(1f, 1f, 1f, 0f), false, textAlignment);
            bubble.GetComponent<BubbleUI_Script>().IsCanvas = true;

            slide = slidesTr.Find("Previous/Background");
            back = slide.GetComponent<SunSprite>();
            back.Size = new Vector2(backWidth, backgroundSizeY);
            back.Color = backgrdColor;
            slide.localPosition = new Vector3(0, backgroundPosY, 1f);
            bubble = TaskUtils.CreateBubble(
                "", new Vector2(100, 100), "BubbleTextUI", slide, slideTextDefPosZ,
                false, 0f, 0f, new Vector4(CyvibexController.padding, CyvibexController.padding, CyvibexController.padding, CyvibexController.padding),
                string.Empty, new Color(1f, 1f, 1f, 0f), fontColor, new Color(1f, 1f, 1f, 0f), false, textAlignment);
            bubble.GetComponent<BubbleUI_Script>().IsCanvas = true;
        }

        /// <summary>
        /// Puts slide 0 into the current slot (1). With more slides, slide 1 is loaded into the
        /// next slot (2) before the progress bar starts. With a single slide the progress bar
        /// starts right away.
        /// </summary>
        private void FirstTextureLoaded(Texture2D texture)
        {
            slideTextures[0] = texture;
            TextureForSlideLoaded(0, 1);

            //set up next slides textures
            if (task.slides.Length > 1)
            {
                // Autoplay waits until the next slide has its texture.
                textureToBeShownReady = false;
                Storage.GetTexture(task.slides[1].imagePath, (Texture2D t) =>
                {
                    slideTextures[1] = t;
                    TextureForSlideLoaded(1, 2);

                    StartCoroutine(InitAnimProgress());
                });
            }
            else
            {
                // A single-slide show moves the whole task to z = -10.
                Vector3 pos = transform.localPosition;
                pos.z = -10f;
                transform.localPosition = pos;

                StartCoroutine(InitAnimProgress());

                // With no end time (-1) or no voiceover source, the only slide already counts as
                // the last one for SaveResult.
                if (currentSlideTimestamp == -1f || CyvibexController.voiceOverAudio.audioSource == null)
                {
                    isLastSlide = true;
                }
            }
        }

        /// <summary>
        /// Lays out slide texIdx in slot slIdx. The image is scaled to the max width and its height
        /// capped so text keeps room, then the slide text is fitted below it. Finally the slot's
        /// skeleton is reset to the start of the slide's animation.
        /// </summary>
        private void TextureForSlideLoaded(int texIdx, int slIdx, bool isPlaySpine = false)
        {
            // Texture callbacks can arrive after this object is destroyed; Unity's overloaded ==
            // then reports the transform as null.
            if (transform == null)
            {
                Debug.LogWarning("Current object seems to be destroyed already, doing nothing.");
                return;
            }
            Texture2D texture = slideTextures[texIdx];
            if (slidesTrfs[slIdx] != null)
            {
                Transform back = slidesTrfs[slIdx].Find("Background");
                //image
                float imageMultiplier = slideImageMaxWidth / texture.width;
                float imageHeight = texture.height * imageMultiplier;

                float maxHeight = backgroundSizeY - (CyvibexController.padding / 2) - textAreaMinHeight;
                float imageWidth = slideImageMaxWidth;
                if (imageHeight > maxHeight)
                {
                    float imageMultiplier2 = maxHeight / imageHeight;
                    imageWidth = slideImageMaxWidth * imageMultiplier2;
                    imageHeight = maxHeight;
                }

                Vector2 imageSize = new Vector2(imageWidth, imageHeight);
                Transform imageTrf = back.Find("Image");
                // Slots are reused, so an existing Image sprite gets the new size and texture and
                // no second sprite is made.
                SunSprite image = imageTrf != null ? imageTrf.GetComponent<SunSprite>() : null;
                if (image == null)
                {
                    image = SunSprite.CreateSpriteFromTexture("Image", back, imageSize, texture);
                }
                else
                {
                    image.Size = imageSize;
                    image.SetTexture(texture);
                }
                // The image's top edge sits one padding below the background's top.
                float imagePosY = (backgroundSizeY / 2f) - CyvibexController.padding - imageHeight / 2;
                image.transform.localPosition = new Vector3(0, imagePosY, -CyvibexController.padding * .1f);

                //text
                float freeHeight = backgroundSizeY - CyvibexController.padding - imageHeight;
                Vector2 textSize = new Vector2(imageSize.x, freeHeight);

				Transform slideBubbleTr = back.Find("BubbleTextUI");
				slideBubbleTr.GetComponent<BubbleUI_Script>().IsCanvas = true;
                BubbleUI_Script slideBubbleScript = slideBubbleTr.GetComponent<BubbleUI_Script>();
                slideBubbleScript.linkColorStr = bibleLinkColorStr;
                slideBubbleScript.NotBoxColliderForAllTextOnTextLink = true;
                // The text is fitted to the free box with the slide's own fit mode.
                slideBubbleScript.fitMode = task.slides[texIdx].fitMode;
                slideBubbleScript.BubbleUpdateFitText(task.slides[texIdx].text, textSize);

                // center text
                slideBubbleScript.transform.localPosition = new Vector3(
                    0,
                    (backgroundSizeY / 2f) - CyvibexController.padding - imageHeight - (textSize.y / 2f),
                    slideTextDefPosZ
                );
            }

            // Does nothing until SetSpineGO has created the skeletons.
            string animName = task.slides[texIdx].spineAnimName;
            SetSpineAnimToStart(slIdx, animName);

            textureToBeShownReady = true;
        }

        /// <summary>
        /// Coroutine that waits for any slide textures still missing and prefills the previous
        /// slot. It starts the spine load, builds the crystal progress bar, and waits for the
        /// voiceover to know its duration. Slide timestamps are then turned into crystal positions.
        /// </summary>
        private IEnumerator InitAnimProgress()
        {
            int maxTriesToGetTextures = 0;
            for (int i = 0; i < task.slides.Length; i++)
            {
                if (slideTextures[i] == null)
                {
                    int texIdx = i;
                    Storage.GetTexture(task.slides[i].imagePath, (Texture2D tex) =>
                    {
                        slideTextures[texIdx] = tex;
                    });
                    // The try counter is not reset between slides, so all waits together last at
                    // most about 500 frames; after that, slides still loading are skipped here and
                    // fill in when their callback arrives.
                    while (slideTextures[i] == null && maxTriesToGetTextures++ < 500)
                    {
                        yield return null;
                    }
                }
            }
            //set up previous slide additionally, it can be not done in FirstTextureLoaded
            if (task.slides.Length > 2 && slideTextures[2] != null)
            {
                TextureForSlideLoaded(2, 0);
            }

            // SetTask runs only after the spine has loaded, or right away when there is none.
            LoadSpines(SetTask);

            //cristall storyline
            animStoryProgress = AnimStoryProgress.CreateInstance(transform, true);
            animStoryProgress.SetDiamondCustomTextures(slideTextures);
            animStoryProgress.isTimeStampPointerIcon = true;
            animStoryProgress.IsDimondsShow = true;
            animStoryProgress.IsStarShow = true;
            animStoryProgress.Show(AnimStoryProgress.ShowMode.up);

            animStoryProgress.DisableClickOnIndicator();
            animStoryProgress.SubscribeOnProgress(SeekByProgressPct);
            animStoryProgress.SubscribeOnSeekSet(value => isSeekMode = value);

            // Waits up to 500 frames for an audio source with a real duration; otherwise the show
            // runs as though it had no voiceover.
            bool isVoceOverLoaded = true;
            maxTriesToGetTextures = 0;
            while (CyvibexController.voiceOverAudio.audioSource == null || float.IsNaN(CyvibexController.voiceOverAudio.audioSource.duration))
            {
                yield return null;

                if (++maxTriesToGetTextures > 500)
                {
                    //we don't have voiceover, switch to pictures autoscroll
                    isVoceOverLoaded = false;
                    break;
                }
            }

            //count crystall indents
            float timeTotal = isVoceOverLoaded ? CyvibexController.voiceOverAudio.audioSource.duration : task.slides.Length;
            List<float> timeStamps = new List<float>();
            for (int i = 0; i < task.slides.Length; i++)
            {
                if (isVoceOverLoaded)
                {
                    timeStamps.Add(task.slides[i].timestamp);
                }
            }
            if (timeStamps.Count > 0)
            {
                animStoryProgress.InitCrystallCountAndPosition(timeStamps, timeTotal);
            }
        }

        /// <summary>
        /// Progress is given in percent; values outside 0..100 are ignored. Clearing the finished
        /// flag lets autoplay run again after seeking back from the end.
        /// </summary>
        private void SeekByProgressPct(float pct, int idx, bool isDrag, bool isClick)
        {
            isVoiceOverFinished = false;
            if (pct >= 0 && pct <= 100)
            {
                Seek(pct / 100f, idx, isClick);
            }
        }

        /// <summary>
        /// Moves the voiceover to the fraction seek of its length and finds the slide that time
        /// belongs to. Without a playable voiceover the index idx from the bar is used. An index
        /// past the last slide means no scroll.
        /// </summary>
        private void Seek(float seek, int idx, bool isClick)
        {
            isSeeking = true;
            int newSlIdx = -1;
            if (CyvibexController.voiceOverAudio.audioSource != null && !float.IsNaN(CyvibexController.voiceOverAudio.audioSource.duration))
            {
                if (!CyvibexController.voiceOverAudio.IsPlaying())
                {
                    //start audio which we have to seek
                    CyvibexController.voiceOverAudio.PlayAudio(false);
                }
                CyvibexController.voiceOverAudio.audioSource.time = Mathf.Clamp01(seek) * CyvibexController.voiceOverAudio.audioSource.duration;
                newSlIdx = 0;
                // The slide is the one after the last positive timestamp that lies before time +
                // 0.1. With timestamps [4,9,15]: seek 0.5 of 20 s gives 10.1, so slide 2; seek 0.9
                // gives 18.1, so 3, which is out of range and causes no scroll.
                for (int i = 0; i < task.slides.Length; i++)
                {
                    float voiceOverTimestamp = CyvibexController.voiceOverAudio.audioSource.time + 0.1f;
                    if (task.slides[i].timestamp > 0 && voiceOverTimestamp > task.slides[i].timestamp)
                    {
                        newSlIdx = i + 1;
                    }
                }
            }
            else
            {
                newSlIdx = idx;
            }

            // in case if user clicked the crystal we previously animated, isClick = true and idx will be last slide index
            if (newSlIdx >= task.slides.Length)
            {
                newSlIdx = -1;
            }

            if (newSlIdx > -1)
            {
                ScrollToIdx(newSlIdx);
                // A crystal click also pauses autoplay for the new slide's length.
                if (isClick)
                {
                    RestartAutoPlay();
                }
            }
            isSeeking = false;
        }

        /// <summary>
        /// Percent = time / (duration / 100); 5 s of a 20 s voiceover gives 25. Nothing is sent
        /// before playback has moved past 0.
        /// </summary>
        private void SetProgress()
        {
            if (animStoryProgress != null && CyvibexController.voiceOverAudio != null && CyvibexController.voiceOverAudio.audioSource != null && 0 < CyvibexController.voiceOverAudio.audioSource.time)
            {
                float pct = CyvibexController.voiceOverAudio.audioSource.time / (CyvibexController.voiceOverAudio.audioSource.duration / 100f);
                animStoryProgress.SetProgress(pct);
            }
        }

        /// <summary>
        /// The base RunTask always receives true, whatever the argument. The autoplay setting comes
        /// from the task. A task that is not yet Done gets a 5-second forward-button timer. One
        /// that was Done is set to FullyViewed, counted as answered, and gets its forward button at
        /// once.
        /// </summary>
        public override void RunTask(bool isRunPlayVoiceover = true)
        {
            isShowDonePanelOnDone = false;
            base.RunTask(true);

            isAutoPlayEnabled = task.isAutoPlayEnabled;
            _isAutoPlay = isAutoPlayEnabled;

            if (CurrStatus != Cyvibex.Models.Results.TaskResult.Status.Done)
            {
                frwButtonTScript.SetCircleTimer(5);
                return;
            }

            CurrStatus = Cyvibex.Models.Results.TaskResult.Status.FullyViewed;
            SelectedAnswCount = 1;
            NotifyOnNewAnswerGiven(true, true);
            bShowStarScoreOnExit = false;
            frwButtonTScript.SetCircleTimer(0);
        }

        /// <summary>
        /// Runs once the base task is ready. It sets the forward-button timer once and handles
        /// drag, snap-back and swipe paging when there is more than one slide. It updates the
        /// crystal progress during autoplay.
        /// </summary>
        void Update()
        {
            if (!InitBaseTaskUpdate(isUpdateHelper: true, isInitOnDone: true))
            {
                return;
            }

            // Runs once on the first frame that gets past the base check, whether or not a
            // voiceover was ready then.
            if (!isBtnTimerSetted)
            {
                if (CurrStatus <= Cyvibex.Models.Results.TaskResult.Status.FullyViewed && CyvibexController.voiceOverAudio.audioSource != null && !float.IsNaN(CyvibexController.voiceOverAudio.audioSource.duration))
                {
                    // The timer is set to the voiceover length in whole seconds (37.8 gives 37) or
                    // to 5 seconds.
                    if (AppConfig.DisableFwdBtnUntilDoneSlideShow)
                    {
                        frwButtonTScript.SetCircleTimer((int)CyvibexController.voiceOverAudio.audioSource.duration);
                    }
                    else
                    {
                        frwButtonTScript.SetCircleTimer(5);
                    }
                }
                isBtnTimerSetted = true;
            }

            if (task.slides.Length > 1)
            {
                // A drag starts only when the ray hits the current slide's own collider and no
                // scroll tween is playing; otherwise any earlier drag target is cleared.
                if (Input.GetMouseButtonDown(0))
                {
                    RaycastHit hit;
                    if (Physics.Raycast(CyvibexController.mainCamera.ScreenPointToRay(InputS.mousePosition), out hit, CyvibexController.RayDistance))
                    {
                        if (hit.collider.transform == slidesTrfs[slIdxs[1]]) // if not current
                        {
                            if (currSlideTw == null || !currSlideTw.IsPlaying())
                            {
                                returning = false;
                                slideDraggedTrf = hit.collider.transform;
                                mouseDragStartedPosX = posDrag.x;

                                //causes weird issues where on the tablet it gets stuck in paginating mode
                                //if sideways motion credits started and we quickly drag the slide the sideways motion is paused
                                if (paginate != 0)
                                {
                                    paginate = 0;

                                    //set mouseDragStartedPosX to the slide's position
                                    //this will remain the slide's position for the duration of the dragging
                                    //or else the slide will jump
                                    mouseDragStartedPosX = posDrag.x - slideDraggedTrf.localPosition.x;
                                }
                            }
                            else
                            {
                                slideDraggedTrf = null;
                            }
                        }
                        else
                        {
                            slideDraggedTrf = null;
                        }
                    }
                    else
                    {
                        slideDraggedTrf = null;
                    }
                }
                else if (Input.GetMouseButtonUp(0))
                {
                    // A release under 20% of the screen width snaps back, as does dragging right
                    // on the first slide or left on the last. With width 1000, a -150 drag snaps
                    // back, and a -300 drag on a middle slide sets paginate to -1.
                    float dragLen = posDrag.x - mouseDragStartedPosX;
                    if (slideDraggedTrf != null && dragLen != 0)
                    {
                        if (Mathf.Abs(dragLen) < CyvibexController.ScreenWidth * .2f)
                        {
                            returning = true;
                        }
                        else if ((currentIdx == 0 && dragLen > 0) || (task.slides.Length - 1 == currentIdx && dragLen < 0))
                        {
                            returning = true;
                        }
                        else
                        {
                            paginate = dragLen > 0 ? 1 : -1;
                        }
                    }

                    slideDraggedTrf = null;
                }

                // Slot roles are read through slIdxs each frame, because scrolling rotates them.
                Transform pre = slidesTrfs[slIdxs[0]];
                Transform cur = slidesTrfs[slIdxs[1]];
                Transform next = slidesTrfs[slIdxs[2]];

                // The step points against the slide's x. For a slide right of centre the step is
                // negative, so the snap to 0 comes once x has passed below zero: 30 → 13 → -4 → 0
                // with 17-unit steps. The neighbours are then reset to ±ScreenWidth.
                if (returning)
                {
                    Vector3 curPos = cur.localPosition;
                    if (curPos.x != 0)
                    {
                        float moveX = -1 * slideMovingSpeed * Time.deltaTime * (cur.localPosition.x / Mathf.Abs(cur.localPosition.x));
                        if (Mathf.Abs(cur.localPosition.x) <= moveX)
                        {
                            curPos.x = 0;
                            returning = false;
                            cur.localPosition = curPos;

                            curPos = pre.localPosition;
                            curPos.x = -CyvibexController.ScreenWidth;
                            pre.localPosition = curPos;

                            curPos = next.localPosition;
                            curPos.x = CyvibexController.ScreenWidth;
                            next.localPosition = curPos;
                        }
                        else
                        {
                            curPos.x += moveX;
                            cur.localPosition = curPos;

                            // Neighbours move only when a slide exists on that side.
                            if (currentIdx != 0)
                            {
                                curPos = pre.localPosition;
                                curPos.x += moveX;
                                pre.localPosition = curPos;
                            }
                            if (task.slides.Length - 1 != currentIdx)
                            {
                                curPos = next.localPosition;
                                curPos.x += moveX;
                                next.localPosition = curPos;
                            }
                        }
                    }
                }

                // Carries all three slides by one step per frame until the current one is within
                // one step of a full screen width. With width 1000 and step -17, x = -990 leaves
                // 10 ≤ 17, which ends the swipe.
                if (paginate != 0)
                {
                    float moveX = slideMovingSpeed * Time.deltaTime * paginate;
                    if (CyvibexController.ScreenWidth - cur.localPosition.x * paginate <= moveX * paginate)
                    {
                        // The 0.01 s tween finishes the page change almost at once, since the
                        // slide is already about a screen width away.
                        if (currentIdx < task.slides.Length - 1 && paginate == -1)
                        {
                            ScrollForward(.01f);
                        }
                        else if (currentIdx > 0)
                        {
                            ScrollBackward(.01f);
                        }
                        // Autoplay stays off for the new slide's length after a manual swipe.
                        RestartAutoPlay();
                        paginate = 0;
                    }
                    else
                    {
                        Vector3 curPos = cur.localPosition;
                        curPos.x += moveX;
                        cur.localPosition = curPos;

                        curPos = pre.localPosition;
                        curPos.x += moveX;
                        pre.localPosition = curPos;

                        curPos = next.localPosition;
                        curPos.x += moveX;
                        next.localPosition = curPos;

                        isFwdButShow = false;
                    }
                }

                // During a drag the current slide follows the pointer and the neighbours keep
                // their ±ScreenWidth offset from it.
                if (slideDraggedTrf != null)
                {
                    Vector3 dragPos = new Vector3(posDrag.x - mouseDragStartedPosX, 0, cur.localPosition.z);
                    cur.localPosition = dragPos;

                    if (currentIdx != 0)
                    {
                        dragPos = pre.localPosition;
                        dragPos.x = -CyvibexController.ScreenWidth + posDrag.x - mouseDragStartedPosX;
                        pre.localPosition = dragPos;
                    }
                    if (task.slides.Length - 1 != currentIdx)
                    {
                        dragPos = next.localPosition;
                        dragPos.x = CyvibexController.ScreenWidth + posDrag.x - mouseDragStartedPosX;
                        next.localPosition = dragPos;
                    }
                    else if (!isFwdButShow && !AppConfig.DisableFwdBtnUntilDoneSlideShow)
                    {
                        frwButtonTScript.SetCircleTimer(0);
                        isFwdButShow = true;
                    }
                }
            }

            //crystall progress
            if (task.slides.Length > 0 && !isSeeking && !isSeekMode && _isAutoPlay)
            {
                //task can be with single image
                SetProgress();
            }
        }

        /// <summary>
        /// Autoplay is checked on the fixed timestep; it is skipped while paused or before loading
        /// ends.
        /// </summary>
        private void FixedUpdate()
        {
            if (_pause || !_loaded)
            {
                return;
            }
            AutoPlayNextSlide();
        }

        /// <summary>
        /// Compares the voiceover time with the current slide's end time. When that time is
        /// reached, it scrolls forward during autoplay or pauses the audio when autoplay is off. On
        /// the last slide it marks the task done and starts the forward effect. It also returns
        /// early when there is no audio, during the first half second of the voiceover, after the
        /// end, or during a scroll.
        /// </summary>
        private void AutoPlayNextSlide()
        {
            if (
                CyvibexController.voiceOverAudio.audioSource == null
                // Don't process until this time due to false slide finished positives UPA-286
                || Time.realtimeSinceStartup - voiceoverStartedTime < 0.5f
                || isVoiceOverFinished
                || (currSlideTw != null && currSlideTw.IsPlaying())
            )
            {
                return;
            }

            //last slide with timestamp set to the whole slideshow
            //it used to be set by the first time it's made visible
            //but since the last texture resets the timestamp
            //implemented a romantic and hacky solution that doesn't necessarily work
            if (currentIdx == task.slides.Length - 1 && isSetLastTimeStamp == false && !float.IsNaN(CyvibexController.voiceOverAudio.audioSource.duration))
            {
                isSetLastTimeStamp = true;
                currentSlideTimestamp = CyvibexController.voiceOverAudio.audioSource.duration;
            }

            //use this check to bypass the bug where isVoiceOverStarted is not set
            float voiceOverTimestamp = CyvibexController.voiceOverAudio.audioSource.time;
            if (voiceOverTimestamp > 0)
            {
                isVoiceOverStarted = true;
            }

            if (currentSlideTimestamp > 0 && !float.IsNaN(CyvibexController.voiceOverAudio.audioSource.time))
            {
                if (task.slides.Length == 1)
                {
                    // Only 70 % is working as a trigger otherwise timestamp might jump to zero with the last word
                    // and the voice over doesn't actually continue but it moves off the screen like it does and then nothing happens.
                    // This is the only fix so far but there's still a chance it fails; And nothing communicates the fail.
                    if (voiceOverTimestamp >= CyvibexController.voiceOverAudio.audioSource.duration * 0.7f)
                    {
                        Cyvibex.Utils.AutoTest.Instance.ResetTimeFromStart();

                        SetTaskDone();
                    }
                }

                // Triggers 0.05 s before the end time, or when the audio has gone back to 0 after
                // starting.
                if (voiceOverTimestamp >= currentSlideTimestamp - .05f || isVoiceOverStarted && voiceOverTimestamp == 0)
                {
                    if (currentIdx < task.slides.Length - 1)
                    {
                        if (_isAutoPlay && textureToBeShownReady)
                        {
                            if (currSlideTw == null || !currSlideTw.IsPlaying())
                            {
                                NeverSleep.SetNeverSleep();
                                ScrollForward();
                            }
                        }
                        else if (!_isAutoPlay && CyvibexController.voiceOverAudio.IsPlaying())
                        {
                            CyvibexController.voiceOverAudio.PauseAudio();
                        }
                    }
                    else
                    {
                        isFwdButShow = true;

                        SetTaskDone();

                        if (_isAutoPlay && textureToBeShownReady)
                        {
                            if (currSlideTw == null || !currSlideTw.IsPlaying())
                            {
                                isVoiceOverFinished = true;
                                //slideshow always forwards; forward_2361
                                if (!Cyvibex.Common.Features.HasFlag("disableJumpSlideShow"))
                                {
                                    // Delay is 1 s when already Done, otherwise the task's
                                    // autoForwardDelay when positive, else 2 s. A spine adds 10 or
                                    // 15 s, so a first finish with no task delay and a spine waits
                                    // 17 s.
                                    forwardEffectDelay = currStatus == Cyvibex.Models.Results.TaskResult.Status.Done ? 1f : CurrentTask.autoForwardDelay > 0 ? CurrentTask.autoForwardDelay : 2f;
                                    if (isClickAnim) forwardEffectDelay += isWasDone ? 10 : 15;
                                    OnTaskFinishEffect(true);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when the request was handled (a scroll is playing or a scroll started) and
        /// false on the last slide. Under autotest or with a zero end time, the last slide is also
        /// marked finished and may show stars.
        /// </summary>
        public override bool NextSlide()
        {
            if (currSlideTw != null && currSlideTw.IsPlaying()) return true;

            if (currentIdx < task.slides.Length - 1)
            {
                ScrollForward();
                RestartAutoPlay();
                return true;
            }
            //we use timer for last slide, skip it on forward and set task done
            else if (currentIdx == task.slides.Length - 1)
            {
                if (Cyvibex.Common.Settings.AutoTest || currentSlideTimestamp == 0)
                {
                    isLastSlide = true;
                    SelectedAnswCount = 1;

                    if (task.points > 0)
                    {
                        bShowStarScoreOnExit = true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true when a backward scroll ran or one is already playing. On the first slide it
        /// returns false and, unless the config locks it, unlocks the forward button.
        /// </summary>
        public override bool PrevSlide()
        {
            if (currSlideTw != null && currSlideTw.IsPlaying()) return true;

            if (currentIdx > 0)
            {
                ScrollBackward();
                RestartAutoPlay();
                return true;
            }

            if (!AppConfig.DisableFwdBtnUntilDoneSlideShow)
            {
                frwButtonTScript.SetCircleTimer(0);
            }
            return false;
        }

        /// <summary>
        /// Turns autoplay off and schedules it back on. A zero delay becomes the current slide's
        /// length: with timestamps [4,9,15] and slide 2 that is 15-9 = 6 s, plus the 1 or 10 s
        /// added in StopAutoPlayIe.
        /// </summary>
        private void RestartAutoPlay(float delay = 0)
        {
            if (delay == 0)
            {
                delay = task.slides[currentIdx].timestamp - (currentIdx > 0 ? task.slides[currentIdx - 1].timestamp : 0);
            }
            _isAutoPlay = false;
            // Only the latest restore may run, so a pending one is cancelled first.
            if (StopAutoPlayCo != null)
            {
                StopCoroutineAutoPlay();
            }
            StopAutoPlayCo = StartCoroutine(StopAutoPlayIe(delay));
        }

        /// <summary>
        /// Restores the task's autoplay setting rather than plain true, so a task with autoplay off
        /// stays off.
        /// </summary>
        private IEnumerator StopAutoPlayIe(float delay)
        {
            yield return new WaitForSeconds(delay + (isClickAnim ? 10 : 1));
            _isAutoPlay = isAutoPlayEnabled;
            StopAutoPlayCo = null;
        }

        private void StopCoroutineAutoPlay()
        {
            if (StopAutoPlayCo != null)
            {
                StopCoroutine(StopAutoPlayCo);
                StopAutoPlayCo = null;
            }
        }

        /// <summary>
        /// Moves to slide newIdx. The recycled slot is first placed on the far side. A jump of more
        /// than one slide gets its texture in the incoming slot. The incoming slide tweens to the
        /// centre and the outgoing one off screen. When the tween ends, slIdxs is rotated and the
        /// next neighbour is loaded. Same, out-of-range or mid-tween requests do nothing.
        /// </summary>
        private void ScrollToIdx(int newIdx, float anim_duration = 0f)
        {
            if (currentIdx == newIdx)
            {
                return;
            }

            bool isForward = newIdx > currentIdx;

            if (isForward ? newIdx >= task.slides.Length : newIdx < 0)
            {
                return;
            }

            if (currSlideTw != null && currSlideTw.IsActive() && currSlideTw.IsPlaying())
            {
                return;
            }

            // The outgoing skeleton's crystals are hidden and all spine audio is stopped before
            // the move.
            if (slideSkelTrfs != null && slideSkelTrfs[slIdxAnimated] != null)
            {
                string animName = task.slides[currentIdx].spineAnimName;
                if (!string.IsNullOrEmpty(animName))
                {
                    SetVisibleAllCrystals(false, slideSkelTrfs[slIdxAnimated], animName);
                }
                StopAllSpineAudio();
            }

            // Forward moves take the new end time now; backward moves take it in OnComplete.
            if (isForward)
            {
                currentSlideTimestamp = task.slides[newIdx].timestamp;
            }

            returning = false;
            // Forward with slIdxs [0,1,2]: slot 0 goes to +ScreenWidth, slot 2 tweens to 0 and
            // slot 1 to -ScreenWidth; after the rotation the list is [1,2,0], and slot 0 is
            // already in place as the next slide.
            int changewInSLidx = isForward ? slIdxs[0] : slIdxs[2];
            Vector3 changePos = slidesTrfs[changewInSLidx].localPosition;
            changePos.x = (isForward ? 1 : -1) * CyvibexController.ScreenWidth;
            slidesTrfs[changewInSLidx].localPosition = changePos;

            bool isJump = false;
            // For a jump the target texture goes into the incoming slot itself, and autoplay waits
            // until it is applied.
            if (Mathf.Abs(currentIdx - newIdx) > 1)
            {
                //beware, that's jump
                textureToBeShownReady = false;
                int jumpSlIdx = isForward ? slIdxs[2] : slIdxs[0];
                // A texture the start did not get in time is loaded first, as for the next slide below.
                if (slideTextures[newIdx] == null)
                    Storage.GetTexture(task.slides[newIdx].imagePath, (Texture2D t) => { slideTextures[newIdx] = t; TextureForSlideLoaded(newIdx, jumpSlIdx); });
                else
                    TextureForSlideLoaded(newIdx, jumpSlIdx);
                isJump = true;
            }

            currentIdx = newIdx;
            StopForwardNextTask();
            anim_duration = anim_duration == 0 ? SLIDE_ANIMATION_DURATION : anim_duration;

            // The incoming slot's skeleton becomes the active one that tap and scroll handling
            // use.
            slIdxAnimated = isForward ? slIdxs[2] : slIdxs[0];
            slidesTrfs[slIdxAnimated].DOLocalMoveX(0, anim_duration).SetEase(Ease.InOutCubic);
            if (slideSkelTrfs != null && slideSkelTrfs[slIdxAnimated] != null)
            {
                string animName = task.slides[currentIdx].spineAnimName;
                if (!string.IsNullOrEmpty(animName))
                {
                    SetVisibleAllCrystals(false, slideSkelTrfs[slIdxAnimated], animName);
                }
            }

            float endPosX = (isForward ? -1 : 1) * CyvibexController.ScreenWidth;
            currSlideTw = slidesTrfs[slIdxs[1]].DOLocalMoveX(endPosX, anim_duration).SetEase(Ease.InOutCubic).OnComplete(() =>
            {
                CyvibexController.soundControl.PlayRandomAudio(CyvibexController.soundControl.pageFlip, "pageFlip_");
                if (isForward)
                {
                    int temp = slIdxs[0];
                    slIdxs.RemoveAt(0);
                    slIdxs.Add(temp);
                }
                else
                {
                    int temp = slIdxs[2];
                    slIdxs.RemoveAt(2);
                    slIdxs.Insert(0, temp);
                }

                // The slide beyond the new current one is loaded into the new outer slot while the
                // loading overlay shows and the task is paused; the load path then calls
                // StopLoadingProcess.
                int nextIdx = isForward ? currentIdx + 1 : currentIdx - 1;
                if (nextIdx >= 0 && nextIdx < task.slides.Length)
                {
                    textureToBeShownReady = false;
                    CyvibexController.ActivateLoadingProcess();
                    SetPause(true);
                    // need index, not slide nuber
                    int slIdx = isForward ? slIdxs[2] : slIdxs[0];
                    if (slideTextures[nextIdx] == null)
                    {
                        Storage.GetTexture(task.slides[nextIdx].imagePath, (Texture2D t) =>
                        {
                            slideTextures[nextIdx] = t;
                            TextureForSlideLoaded(nextIdx, slIdx, true);
                            StopLoadingProcess(false);
                        });
                    }
                    else
                    {
                        TextureForSlideLoaded(nextIdx, slIdx, true);
                        StopLoadingProcess(false);
                    }
                }
                else if (isForward)
                {
                    isWasDone = currStatus == Cyvibex.Models.Results.TaskResult.Status.Done;
                    if (!AppConfig.DisableFwdBtnUntilDoneSlideShow || isVoiceOverFinished)
                    {
                        SetTaskDone();
                    }
                }

                //preload next slides
                if (isJump)
                {
                    int nextToLoadIdx = isForward ? currentIdx - 1 : currentIdx + 1;
                    int sliIdx = isForward ? slIdxs[0] : slIdxs[2];
                    if (nextToLoadIdx >= 0 && nextToLoadIdx < task.slides.Length)
                    {
                        if (slideTextures[nextToLoadIdx] == null)
                            Storage.GetTexture(task.slides[nextToLoadIdx].imagePath, (Texture2D t) => { slideTextures[nextToLoadIdx] = t; TextureForSlideLoaded(nextToLoadIdx, sliIdx, isPlaySpine: true); });
                        else
                            TextureForSlideLoaded(nextToLoadIdx, sliIdx, isPlaySpine: true);
                    }
                }

                // The new slide's animation is restarted from index 0 after every other animation
                // on that skeleton is stopped.
                if (slideSkelTrfs != null && slideSkelTrfs[slIdxAnimated] != null)
                {
                    string animName = task.slides[currentIdx].spineAnimName;
                    if (!string.IsNullOrEmpty(animName))
                    {
                        SkeletAnimControl skAnimCtrl = slideSkelTrfs[slIdxAnimated].GetComponent<SkeletAnimControl>();
                        skAnimCtrl.StopAllAnim();
                        skAnimCtrl.PlayAnim(0, animName, false);
                    }
                }

                if (!isForward)
                {
                    currentSlideTimestamp = task.slides[currentIdx].timestamp;
                }
            });

            if (isForward && AutoTest.IsInstance)
            {
                AutoTest.Instance.timeSinceTaskStarted = Main.AppTimeActive();
                AutoTest.Instance.ResetTimeFromStart();
            }
        }

        /// <summary>
        /// ScrollToIdx has already updated currentIdx when a move starts, so the bar moves to the
        /// new slide's crystal; if the move was refused it stays on the same one.
        /// </summary>
        private void ScrollForward(float anim_duration = 0f)
        {
            ScrollToIdx(currentIdx + 1, anim_duration);
            animStoryProgress.SetProgressByCrystal(currentIdx);
        }

        /// <summary>
        /// Marks the task fully correct and Done and releases the forward button. Stars are shown
        /// only when the task has points and was not Done before.
        /// </summary>
        private void SetTaskDone()
        {
            isLastSlide = true;
            CurrentTask.isAllCorrect = isCorrectAllAnswers = true;
            if (task.points > 0 && CurrStatus < Cyvibex.Models.Results.TaskResult.Status.Done)
            {
                bShowStarScoreOnExit = true;
            }
            SelectedAnswCount = 1;
            forceHideDonePanelForOldNav = true;
            CurrStatus = Cyvibex.Models.Results.TaskResult.Status.Done;
            frwButtonTScript.SetCircleTimer(0);
        }

        /// <summary>
        /// Clearing the finished flag lets autoplay check voiceover times again after going back
        /// from the end.
        /// </summary>
        private void ScrollBackward(float anim_duration = 0f)
        {
            isVoiceOverFinished = false;
            ScrollToIdx(currentIdx - 1, anim_duration);
            animStoryProgress.SetProgressByCrystal(currentIdx);
        }

        /// <summary>
        /// Disabling the component stops Update and FixedUpdate and, through OnDisable, tap
        /// handling, while the progress bar and crystals pause with it.
        /// </summary>
        public override void SetPause(bool value)
        {
            base.SetPause(value);
            enabled = !value;
            if (animStoryProgress)
            {
                animStoryProgress.Pause = value;
                animStoryProgress.SetCrystalsPause(value);
            }
        }

        public override void StopTask(bool isStopHelperAutoTest = true)
        {
            if (slideSkelTrfs != null)
            {
                StopAllSpineAudio();
            }

            base.StopTask(true);
        }

        /// <summary>
        /// Wraps the task's single story spine in an array. A spine present sets isClickAnim and
        /// loads the skeletons before SetSpineGO; the callback runs in both cases.
        /// </summary>
        protected void LoadSpines(System.Action callback)
        {
            storySpines = new Cyvibex.Models.TaskParts.prSpine[1];
            storySpines[0] = task.storySpine;
            isClickAnim = storySpines != null && storySpines.Length > 0 && storySpines[0] != null;
            if (isClickAnim)
            {
                SpineLoader.LoadSpineSkeletons(gameObject, storySpines,
                    skAnimCtrls =>
                    {
                        SetSpineGO(skAnimCtrls);
                        callback();
                    });
            }
            else
            {
                callback();
            }
        }

        /// <summary>
        /// Fits the loaded skeleton onto the current slide's image and marks its "*_" children as
        /// tappable. It then puts clones on the previous and next slides and starts slide 0's
        /// animation. It returns before slideSkelTrfs is created when the current slide has no
        /// image, so spine handling stays off.
        /// </summary>
        private void SetSpineGO(SkeletAnimControl[] skAnimCtrls)
        {
            SkeletAnimControl skAnimCtrl = skAnimCtrls[0];
            Transform background = slidesTrfs[1].Find("Background");
            Transform imageTr = background.Find("Image");
            SunSprite image = imageTr != null ? imageTr.GetComponent<SunSprite>() : null;
            if (image == null)
            {
                return;
            }
            // The smaller ratio keeps the whole canvas inside the image: image 650×1040 and canvas
            // 1000×1000 give 1.04 and 0.65, so the scale is 0.65.
            float multiH = image.Size.y / skAnimCtrl.skeleton.canvasSize.y;
            float multiW = image.Size.x / skAnimCtrl.skeleton.canvasSize.x;
            float mult = multiH < multiW ? multiH : multiW;
            Vector2 centerDiff = skAnimCtrl.skeleton.canvasCentre * mult;
            skAnimCtrl.transform.localScale = new Vector3(mult, mult, 1);
            // The canvas centre is offset by the scaled centre and aligned to the image's y; the
            // same position is used for all three slots.
            Vector3 spinePos = new Vector3(-centerDiff.x, -centerDiff.y + image.transform.localPosition.y, -CyvibexController.padding * .5f);
            // audio for spine
            if (task.storySpine != null)
            {
                for (int i = 0; i < skAnimCtrl.transform.childCount; i++)
                {
                    Transform skelTr = skAnimCtrl.transform.GetChild(i);
                    if (skelTr != null && skelTr.name.StartsWith("*_"))
                    {
                        // The child's position among the skeleton's children becomes the item
                        // index sent back to OnClickVisibility.
                        Cyvibex.TaskScripts.Common.Visibility visibl = skelTr.gameObject.AddComponent<Cyvibex.TaskScripts.Common.Visibility>();
                        visibl.storyItemIdx = i;
                    }
                }
            }

            slideSkelTrfs = new Transform[3];
            slideSkelTrfs[1] = skAnimCtrl.transform;
            slideSkelTrfs[1].SetParent(background);
            slideSkelTrfs[1].localPosition = spinePos;
            SetVisibleAllCrystals(false, slideSkelTrfs[1], string.Empty);
            SkeletAnimControl curSkelAnimCtrl = slideSkelTrfs[1].GetComponent<SkeletAnimControl>();

            // Clones share the audio list of the loaded skeleton; each re-shows the crystals of a
            // finished animation whose name has no underscore.
            slideSkelTrfs[0] = Instantiate(skAnimCtrl, slidesTrfs[0].Find("Background")).transform;
            SkeletAnimControl preSkelAnimCtrl = slideSkelTrfs[0].GetComponent<SkeletAnimControl>();
            preSkelAnimCtrl.InitAnimations(transform);
            slideSkelTrfs[0].localPosition = spinePos;
            slideSkelTrfs[0].name = skAnimCtrl.name;
            preSkelAnimCtrl.SubscribOnComplete(animName =>
            {
                if (animName.IndexOf('_') == -1)
                {
                    SetVisibleAllCrystals(true, slideSkelTrfs[0], animName);
                }
            });
            preSkelAnimCtrl.audios = curSkelAnimCtrl.audios;
            SetVisibleAllCrystals(false, slideSkelTrfs[0], string.Empty);

            slideSkelTrfs[2] = Instantiate(skAnimCtrl, slidesTrfs[2].Find("Background")).transform;
            SkeletAnimControl nextSkelAnimCtrl = slideSkelTrfs[2].GetComponent<SkeletAnimControl>();
            nextSkelAnimCtrl.InitAnimations(transform);
            slideSkelTrfs[2].localPosition = spinePos;
            slideSkelTrfs[2].name = skAnimCtrl.name;
            nextSkelAnimCtrl.SubscribOnComplete(animName =>
            {
                if (animName.IndexOf('_') == -1)
                {
                    SetVisibleAllCrystals(true, slideSkelTrfs[2], animName);
                }
            });
            nextSkelAnimCtrl.audios = curSkelAnimCtrl.audios;
            SetVisibleAllCrystals(false, slideSkelTrfs[2], string.Empty);

            // set next animations to start for correct visibility and positioning
            if (task.slides.Length > 1)
            {
                SetSpineAnimToStart(2, task.slides[1].spineAnimName);
            }

            curSkelAnimCtrl.PlayAnim(0, task.slides[0].spineAnimName, false);
            curSkelAnimCtrl.SubscribOnComplete(animName =>
            {
                if (animName.IndexOf('_') == -1)
                {
                    SetVisibleAllCrystals(true, slideSkelTrfs[1], animName);
                }
            });

            slIdxAnimated = 1;
        }

        /// <summary>
        /// Shows the crystals under parts named "*_" + animName and enables their colliders when
        /// value is true, using task.isAnimPointer for visibility; all others are hidden and their
        /// colliders disabled. When hiding, the scale is reset so the world size equals
        /// defaultScale: default 1 on a 0.65 skeleton gives local 1.54.
        /// </summary>
        private void SetVisibleAllCrystals(bool value, Transform skelObj, string animName)
        {
            CrystalScrt[] crysts = skelObj.GetComponentsInChildren<CrystalScrt>();
            if (crysts != null)
            {
                foreach (CrystalScrt cry in crysts)
                {
                    if (value && cry.transform.parent.name.Contains("*_" + animName))
                    {
                        cry.transform.parent.GetComponent<PolygonCollider2D>().enabled = true;
                        cry.isVisible = task.isAnimPointer & value;
                    }
                    else
                    {
                        cry.isVisible = false;
                        cry.transform.parent.GetComponent<PolygonCollider2D>().enabled = false;
                        if (!value)
                        {
                            cry.transform.localScale = Vector3.one * (cry.defaultScale / skelObj.localScale.x);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Poses slot slIdx's skeleton at the start of animName; it does nothing without skeletons
        /// or a name.
        /// </summary>
        private void SetSpineAnimToStart(int slIdx, string animName)
        {
            if (slideSkelTrfs == null || slideSkelTrfs[slIdx] == null)
            {
                return;
            }
            SkeletAnimControl skAnimCtrl = slideSkelTrfs[slIdx].GetComponent<SkeletAnimControl>();
            if (skAnimCtrl != null && !string.IsNullOrEmpty(animName))
            {
                skAnimCtrl.SetAnimToStart(0, animName);
            }
        }

        /// <summary>
        /// Stops spine audio on every slot that has a skeleton.
        /// </summary>
        private void StopAllSpineAudio()
        {
            if (slideSkelTrfs == null)
            {
                return;
            }
            for (int i = 0; i < slideSkelTrfs.Length; i++)
            {
                if (slideSkelTrfs[i] != null)
                {
                    SkeletAnimControl skAnimCtrl = slideSkelTrfs[i].GetComponent<SkeletAnimControl>();
                    if (skAnimCtrl != null)
                    {
                        skAnimCtrl.StopAllSpineAudio();
                    }
                }
            }
        }

        /// <summary>
        /// Sends the forward hand hint on a timer when the task is Done, autoplay is off, there is
        /// no voiceover path, or an accelerated autotest runs. The delay is 0.2 s under accelerated
        /// autotest, else 2 s. In movie mode, or otherwise, the hint is stopped; the method always
        /// returns true.
        /// </summary>
        protected override bool AnimHelper()
        {
            bool isAutoTest = Cyvibex.Utils.HandHelper.isInAutoTest && Cyvibex.Common.Settings.AccelerateTest;

            bool isForwardbytimer = (currStatus == Cyvibex.Models.Results.TaskResult.Status.Done || !_isAutoPlay || string.IsNullOrEmpty(task.voiceoverAudioPath)) || isAutoTest;

            float delay = (Cyvibex.Common.Settings.AutoTest && Cyvibex.Common.Settings.AccelerateTest) ? .2f : 2f;

            if (!CyvibexController.IsMovieMode && isForwardbytimer)
            {
                CyvibexController._LessonNavigation.AnimHelperToFwd(
                    delay: delay,
                    isGoHome: false
                );
            }
            else
            {
                HandHelper.AnimHelperStop();
            }

            return true;
        }

        /// <summary>
        /// Creates the result object once per task and saves it. A status that is already Done is
        /// kept as it is.
        /// </summary>
        public override void SaveResult()
        {
            if (task == null)
            {
                Debug.LogWarning("no current task init, can't save result!");
                return;
            }
            if (result == null)
            {
                result = new Cyvibex.Models.Results.TaskSlideshowResult(task.taskId);
            }

            //override previous result; all previous badend results will become orange
            if (CurrStatus != Cyvibex.Models.Results.TaskResult.Status.Done)
            {
                // Done needs the last slide reached, plus more than one slide, no positive end
                // time, autotest, or no voiceover path. A single slide with a voiceover gets Done
                // only through SetTaskDone at 70% playback.
                CurrStatus =
                    isLastSlide == true
                    && (task.slides.Length != 1 || currentSlideTimestamp <= 0
                        // on autotest allow voice over to play
                        || Cyvibex.Common.Settings.AutoTest
                        // Also run through slidesnows without voice_over UPA-283
                        || string.IsNullOrEmpty(task.voiceoverAudioPath)
                    )
                    ? Cyvibex.Models.Results.TaskResult.Status.Done
                    : Cyvibex.Models.Results.TaskResult.Status.FullyViewed;
            }
            SaveCurrentResult(result);
        }
    }
}
