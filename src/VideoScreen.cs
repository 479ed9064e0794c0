/*
 * Plays video full screen with Unity's VideoPlayer, and adds a dimmed backdrop, a play mark, an
 * animated progress bar and a sliding subtitle strip. CreateVideoScreen builds the quad and its
 * helpers and stores one static instance. PlayVideoByLocalPath or DownloadVideoAndPlay then call
 * Setup, which adds the player and audio source and wires their events, and then Prepare. When
 * preparation completes the player plays or pauses, and a coroutine resizes the quad to the chosen
 * Fit. Each frame, Update advances frame stepping, pushes progress, handles taps, and counts down
 * the timer that hides the progress bar and the navigation bar.
 */
using ICSharpCode.SharpZipLib.Zip;
using System.Collections;
using UnityEngine.UI;
using Cyvibex.Utils;
using Cyvibex.IO;
using UnityEngine;
using Cyvibex;
using IO = Cyvibex.IO;
using Cyvibex.Handlers;
using DG.Tweening;
using Common = Cyvibex.Common;
using TaskScripts = Cyvibex.TaskScripts;


public class VideoScreen : CyvibexController
{
    public AnimStoryProgress animStoryProgress;

    public static VideoScreen videoScrTest;

    public delegate void PlaybackAction(VideoScreen controller);
    /// <summary>
    /// OnFrameReady fires only after SendFrameReadyEvents has turned on frame-ready events.
    /// OnVideoStart fires each time WaitForRenderTexture finishes sizing the quad.
    /// </summary>
    public event PlaybackAction OnVideoStart, OnPause, OnPlay, OnFrameReady;

    // VIDEO SOURCE
    public int width;
    /// <summary>
    /// Filled from the player's texture in VideoPlayerStarted, once preparation has completed.
    /// </summary>
    public int height; // Native video resolution

    bool muteAudio;

    // Conponent cache
    public UnityEngine.Video.VideoPlayer videoPlayer;
    public AudioSource audioSource;

    RenderTexture videoRT;

    bool is3D = false;
    /// <summary>
    /// WaitForRenderTexture compares this with "mono", "top-bottom" and "left-right" to pick the
    /// shader layout.
    /// </summary>
    string stereoFormat = ""; // Specific to the material we are using
    MaterialPropertyBlock block;

    public bool isSeeking;
    /// <summary>
    /// isSeeking stays true from Seek until the player reports seekCompleted, and during that time
    /// GetCurrentFrame returns seekFrame.
    /// </summary>
    public long seekFrame;

    /// <summary>
    /// Last index reported by frameReady; Update steps again only when the player's frame has
    /// caught up with it.
    /// </summary>
    long prevFrameIndex;
    bool frameStepping = false;
    /// <summary>
    /// Set through the progress bar's seek callback; while it is true, Update stops pushing
    /// progress into the bar.
    /// </summary>
    bool isSeekMode = false;

    PlayMark playMark;
    static float scrW;
    /// <summary>
    /// Static and shared with the instance: set from the requested size at creation, then
    /// recomputed from the unsafe screen height and camera aspect in SetRenderTexture.
    /// </summary>
    static float scrH;
    CyvibexController.Fit fitVideo;
    bool isLopping;

    static VideoScreen instance = null;
    public static VideoScreen Instance { get { return instance; } }
    public static bool IsInstance { get { return (instance != null); } }

    GameObject bgObj = null;
    GameObject prot2dObj = null;
    ISunText subTextM = null;
    SunSprite bgrSpr = null;
    System.Action<float> OnPogress;
    System.Action OnPlayerStarted;
    System.Action OnClickProgress;
    const float naviBarHideTime = 1f;
    const float startTargetTime = 5f;
    const float afterTapTargetTime = 4f;
    /// <summary>
    /// Counts down only while playing. It starts at 5 seconds, and each tap or seek resets it to 4.
    /// With 1 second left the navigation bar hides, and at 0 the progress bar hides.
    /// </summary>
    float targetTime = startTargetTime;
    bool timerEnable;
    bool subtitlesShown;
    public bool hideNaviBarOnDestroy = true;

    #region _____STATIC_____
    /// <summary>
    /// Restores the side overlays and the developer panel that CreateVideoScreen removed when
    /// auto-rotation is allowed, then stops the player and destroys the screen object.
    /// </summary>
    public static void DestroyInstance()
    {
        if (isAutoRotationAllowedForAll)
        {
            SetSideOverlays(true);
            if (Common.Settings.DeveloperMode)
            {
                DevPanel.Instance.CreatePanel();
            }
        }

        if (instance != null)
        {
            if (instance.videoPlayer != null)
            {
                instance.videoPlayer.Stop();
            }

            TaskScripts.Common.TaskUtils.DestroyTrf(instance.transform);
            instance = null;
        }
    }

    /// <summary>
    /// scrW and scrH must be stored before InitBgrd runs, because the colliders it builds are sized
    /// from them.
    /// </summary>
    public static VideoScreen CreateVideoScreen(Transform parTrf, Vector2 size, Vector3 lpos, Fit fitVideo,
        bool isDiamondsOnProgress = true, bool isStarOnProgress = true, bool forceLandscape = false)
    {
        scrH = size.y;
        scrW = size.x;

        var videoScreenGO = TaskScripts.Common.TaskUtils.CreateSpriteQuad(
            TaskScripts.Common.TaskUtils.CreateTexture2x2(new Color(0, 0, 0, 0.4f)), size);
        videoScreenGO.name = "VideoScreenObj";
        if (parTrf != null)
            videoScreenGO.transform.SetParent(parTrf);
        videoScreenGO.transform.localPosition = lpos;

        instance = videoScreenGO.AddComponent<VideoScreen>();
        instance.InitBgrd();
        instance.playMark = PlayMark.CreateObj(instance.transform,
            size * 0.1f, -padding * 0.2f);
        // Subtitles start off, so the CC button is created unlit and the strip is built only when
        // first enabled.
        bool isSubtitles = false;
        instance.InitAnimProgress(isDiamondsOnProgress, isStarOnProgress, isSubtitles);

        instance.fitVideo = fitVideo;

        // Hidden while video is on screen; DestroyInstance brings them back.
        if (isAutoRotationAllowedForAll)
        {
            SetSideOverlays(false);
            DevPanel.DestroyInstance();
        }

        // Orientation processing.
        instance.InitScreenOrientation(forceLandscape);


        return instance;
    }
    #endregion


    /// <summary>
    /// Also re-run on each orientation change. The backdrop is 1.3 times the screen size so it
    /// covers the edges after rotation. The first call creates it and fades it from clear to opaque
    /// over 0.4 seconds. Later calls only resize its mesh and the colliders.
    /// </summary>
    void InitBgrd()
    {
        var bgrSize = new Vector2(ScreenWidth, ScreenHeight) * 1.3f;

        if (bgObj == null)
        {
            bgObj = TaskScripts.Common.TaskUtils.CreateSpriteQuad(
                TaskScripts.Common.TaskUtils.CreateTexture2x2(new Color(0.1f, 0.1f, 0.1f, 1f)), bgrSize);
            var matBgd = bgObj.GetComponent<MeshRenderer>().material;
            matBgd.color = Color.clear;
            matBgd.DOFade(1f, 0.4f);
            bgObj.transform.SetParent(transform);
        }
        else
        {
            TaskScripts.Common.TaskUtils.ResizeMesh(bgObj.GetComponent<MeshFilter>().mesh, bgrSize.x, bgrSize.y);
        }

        bgObj.transform.localPosition = new Vector3(0, 0, +0.5f);

        Vector2 boxSze = new Vector2();

        boxSze.x = scrW;
        boxSze.y = scrH;

        // The BoxCollider spans the screen size, so the raycast in Update hits this object for a
        // tap anywhere on the screen.
        var boxCol = gameObject.GetComponent<BoxCollider>();
        if (boxCol == null)
        {
            boxCol = gameObject.AddComponent<BoxCollider>();
        }
        boxCol.size = boxSze;

        if (prot2dObj == null)
        {
            prot2dObj = new GameObject("prot2dObj");
            prot2dObj.transform.SetParent(transform);
            prot2dObj.transform.localPosition = new Vector3(0, 0, +0.5f);
            prot2dObj.AddComponent<BoxCollider2D>().size = boxSze;
        }
        else
        {
            prot2dObj.GetComponent<BoxCollider2D>().size = boxSze;
        }
    }

    /// <summary>
    /// Each orientation change re-runs SetRenderTexture(true) to rebuild the layout. OnDestroy
    /// turns auto-rotation and video mode off again.
    /// </summary>
    void InitScreenOrientation(bool forceLandscape)
    {
        SetScreenAutoRotation(true);

        if (_OrientationHandler != null)
        {
            _OrientationHandler.SubscribeOnChangeOrient(() => SetRenderTexture(true));
            _OrientationHandler.isVideoMode = true;
        }
    }

    void InitSubTitleObj()
    {
        // The strip takes 16% of the screen height when the safe aspect is below 0.67 and 8%
        // otherwise. For example, with scrH 10 and an aspect of 0.5 it is 1.6 units tall.
        Vector2 subSize = new Vector2(scrW, scrH * (safeAspect < 0.67f ? 0.16f : 0.08f));

        if (subTextM == null)
        {
            subTextM = UTextCreate.CreateUiTextGO(gameObject, "subTextM");
        }

        subTextM.Init(subSize, 10f, 30f, Color.white, "",
            TextAnchor.MiddleCenter, new Vector2(0.5f, 1));
        // Anchored at the top edge plus its own height while hidden, so the strip starts out of
        // view and EnableSubTitles slides it in; shown subtitles stay at the top edge.
        subTextM.transf.localPosition = new Vector3(0, scrH / 2f + (subtitlesShown ? 0 : subSize.y), -padding * 0.2f);

        if (bgrSpr == null)
        {
            bgrSpr = SunSprite.CreateSpriteFromTexture("subtitleBgd", subTextM.transf, subSize,
                TaskScripts.Common.TaskUtils.CreateTexture2x2(new Color(0, 0, 0, 0.4f)), false);
        }
        else
        {
            bgrSpr.Size = subSize;
        }

        // The text pivot sits at its top edge, so the background is moved down by half its scaled
        // height to sit behind the text.
        bgrSpr.transform.localPosition = new Vector3(0f, -subSize.y / 2 * bgrSpr.transform.localScale.y, 0.5f);
    }

    /// <summary>
    /// Needs the subtitle strip to exist, which EnableSubTitles or an orientation change creates.
    /// </summary>
    public string SubtitlesText { set { subTextM.text = value; } }

    public bool IsLopping { get { return isLopping; } set { isLopping = value; } }

    /// <summary>
    /// Builds the strip on first use, then tweens it over 0.2 seconds either to the top edge or one
    /// strip height above it.
    /// </summary>
    public void EnableSubTitles(bool value)
    {
        if (subTextM == null) InitSubTitleObj();
        subtitlesShown = value;

        subTextM.transf.DOLocalMoveY(scrH / 2f + (value ? 0 : subTextM.TextContainerSize.y), 0.2f);
    }

    /// <summary>
    /// The navigation buttons are unsubscribed only when the bar is still visible. The bar is
    /// hidden only if hideNaviBarOnDestroy is set.
    /// </summary>
    void OnDestroy()
    {
        HideLoadingIndicatorSimple();

        SetScreenAutoRotation(false);
        _OrientationHandler.isVideoMode = false;

        Dbg.Log("VideoScreen OnDestroy ");

        if (_NavigationBar != null)
        {
            if (_NavigationBar.IsVisible)
            {
                if (hideNaviBarOnDestroy)
                    _NavigationBar.SetVisible(false);
                _NavigationBar.UnsubscribeOnNaviButtons();
            }
        }

        instance = null;
    }

    /// <summary>
    /// Undoes Setup: it removes the handlers, frees the render texture, clears the progress
    /// callback, destroys the player and the audio source, and restores the camera colour.
    /// </summary>
    void OnDisable()
    {
        // Release textures to save memory and cleanup player
        if (videoPlayer != null)
        {
            videoPlayer.Stop();
            videoPlayer.prepareCompleted -= VideoPlayerStarted;
            videoPlayer.errorReceived -= VideoPlayerError;
            videoPlayer.seekCompleted -= VideoSeekCompleted;
            if (videoRT != null)
            {
                videoRT.Release();
            }

            animStoryProgress.SubscribeOnProgress(null);

            Destroy(videoPlayer);

            Destroy(audioSource);

            if (mainCamera != null)
                mainCamera.backgroundColor = MainCameraDefColor;
        }
    }

    /// <summary>
    /// Progress changes become seeks, the seek flag becomes isSeekMode, and the CC button's
    /// underline toggles the subtitle strip.
    /// </summary>
    void InitAnimProgress(bool isDiamondsOnProgress, bool isStarOnProgress, bool isSubtitles)
    {
        animStoryProgress = AnimStoryProgress.CreateInstance(transform, !AppConfig.isSubtitleBtn);
        animStoryProgress.IsDimondsShow = isDiamondsOnProgress;
        animStoryProgress.IsStarShow = isStarOnProgress;
        animStoryProgress.Show(AnimStoryProgress.ShowMode.def);
        animStoryProgress.SubscribeOnProgress(SeekByProgressPct);
        animStoryProgress.SubscribeOnSeekSet((bool value) => isSeekMode = value);
        animStoryProgress.SubscribeOnOnCCBtnUnderline((bool value) => EnableSubTitles(value));

        animStoryProgress.CCBtnBright = isSubtitles;
    }

    void Start()
    {
        hideFlags = HideFlags.HideInInspector;
    }

    public void PlayVideoByLocalPath(string path, bool is3D = false, string stereoFormat = "")
    {
        string fileURL = IO.Storage.GetUrlPathFromPath(path);
        PlayVideoByUrl(fileURL, is3D, stereoFormat);
    }

    /// <summary>
    /// Only starts preparation; playback begins in VideoPlayerStarted once prepareCompleted fires,
    /// and errors hide the loading indicator through VideoPlayerError.
    /// </summary>
    void PlayVideoByUrl(string file_url, bool is3D = false, string stereoFormat = "")
    {
        ShowLoadingIndicatorSimple();
        Setup();

        this.stereoFormat = stereoFormat;
        this.is3D = is3D;

        videoPlayer.url = file_url;
        videoPlayer.Prepare();

        Dbg.Log("w = " + videoPlayer.width.ToString() + " h = " + videoPlayer.height.ToString(), Color.cyan);
    }

    /// <summary>
    /// The first call creates the player, routes audio track 0 through the AudioSource and hooks
    /// the events. Later calls only pause and stop the existing player, so a new url can be
    /// prepared on it. isLooping is copied from IsLopping only at creation, so set IsLopping before
    /// the first playback.
    /// </summary>
    public void Setup()
    {
        if (gameObject != null)
        {
            if (videoPlayer == null)
            {
                videoPlayer = gameObject.AddComponent<UnityEngine.Video.VideoPlayer>();


                if (audioSource == null)
                {
                    audioSource = gameObject.AddComponent<AudioSource>();
                    audioSource.volume = muteAudio ? 0 : 1;
                }

                videoPlayer.playOnAwake = false;
                videoPlayer.source = UnityEngine.Video.VideoSource.Url;

                // Lets the player drop late frames to stay in time.
                videoPlayer.skipOnDrop = true;

                // Audio
                videoPlayer.audioOutputMode = UnityEngine.Video.VideoAudioOutputMode.AudioSource;
                videoPlayer.SetTargetAudioSource(0, audioSource);
                videoPlayer.controlledAudioTrackCount = 1;

                SetupMaterialOverride();

                videoPlayer.errorReceived += VideoPlayerError;
                videoPlayer.prepareCompleted += VideoPlayerStarted;
                videoPlayer.seekCompleted += VideoSeekCompleted;
                videoPlayer.frameReady += VideoFrameReady;

                videoPlayer.isLooping = isLopping;

                block = new MaterialPropertyBlock();

                // Black during playback; OnDisable puts back MainCameraDefColor.
                mainCamera.backgroundColor = Color.black;
            }
            else
            {
                Pause();
                videoPlayer.Stop();
            }
        }
    }

    public void SendFrameReadyEvents()
    {
        videoPlayer.sendFrameReadyEvents = true;
    }

    public void EnableFrameStepping()
    {
        frameStepping = true;
    }

    void SetupRenderTexture()
    {
        videoPlayer.renderMode = UnityEngine.Video.VideoRenderMode.RenderTexture;
    }

    /// <summary>
    /// Frames are written directly into the quad's material. Materials whose name starts with
    /// 360VideoScreen receive them in "_Tex" and all others in "_MainTex".
    /// </summary>
    void SetupMaterialOverride()
    {
        videoPlayer.renderMode = UnityEngine.Video.VideoRenderMode.MaterialOverride;
        if (gameObject.GetComponent<Renderer>().sharedMaterial.name.StartsWith("360VideoScreen"))
        {
            videoPlayer.targetMaterialProperty = "_Tex";
        }
        else
        {
            videoPlayer.targetMaterialProperty = "_MainTex";
        }
    }

    public void SeekBackward(float amount)
    {
        // The amount is in frames and the result is truncated: frame 100 minus 2.5 gives 97.5,
        // which becomes 97. Unlike Seek, this does not set isSeeking.
        videoPlayer.frame = (long)(videoPlayer.frame - amount);
    }

    public void SeekForward(float amount)
    {
        videoPlayer.frame = (long)(videoPlayer.frame + amount);
    }

    /// <summary>
    /// The fraction is clamped to 0..1 and scaled by the frame count: 0.25 of 2000 frames seeks to
    /// frame 500. It also restarts the hide timer at 4 seconds.
    /// </summary>
    public void Seek(float seek)
    {
        isSeeking = true;
        seekFrame = videoPlayer.frame = (long)(Mathf.Clamp01(seek) * videoPlayer.frameCount);

        targetTime = afterTapTargetTime;
    }


    public void SeekBySeconds(int seconds)
    {
        // Divides by the whole-second duration: 30 seconds into a 120-second video gives 0.25.
        Seek(((float)seconds) / GetDuration());
    }

    /// <summary>
    /// Only pct is read. It is a percentage, and values outside 0..100 are ignored.
    /// </summary>
    public void SeekByProgressPct(float pct, int idx, bool isDrag, bool isClick)
    {
        if (pct >= 0 && pct <= 100)
        {
            Seek(pct / 100f);
        }
    }

    public void SubscribeOnProgress(System.Action<float> progressPct)
    {
        // Replaces any earlier callback rather than adding one.
        OnPogress = progressPct;
    }

    public void TogglePlayback()
    {
        if (videoPlayer == null)
        {
            return;
        }

        if (videoPlayer.isPlaying)
        {
            Pause();
        }
        else
        {
            Play();
        }
    }

    /// <summary>
    /// Besides pausing, this shows the play mark and brings up the progress bar and the navigation
    /// bar. The hide timer is restarted but does not count down while paused.
    /// </summary>
    public void Pause()
    {
        if (videoPlayer.enabled)
        {
            videoPlayer.Pause();
        }
        playMark.Show(true);

        if (OnPause != null)
        {
            OnPause(this);
        }
        ClickOnTopOfProgress(true);
    }

    public void Play()
    {
        videoPlayer.Play();
        playMark.Show(false);

        if (OnPlay != null)
        {
            OnPlay(this);
        }
    }

    public long GetCurrentFrame()
    {
        // The player's frame can lag behind a requested seek until seekCompleted fires, so the
        // requested frame is reported meanwhile.
        if (isSeeking)
        {
            return seekFrame;
        }
        return videoPlayer.frame;
    }

    public ulong GetTotalFrames()
    {
        return (ulong)videoPlayer.frameCount;
    }

    public int GetDuration()
    {
        // Truncated to whole seconds: 1510 frames at 30 fps gives 50.
        return (int)(videoPlayer.frameCount / videoPlayer.frameRate);
    }

    void VideoPlayerError(UnityEngine.Video.VideoPlayer source, string message)
    {
        Debug.Log("VideoPlayerError: " + message);
        HideLoadingIndicatorSimple();
    }



    void Update()
    {
        if (videoPlayer == null)
        {
            return;
        }

        // Frame stepping
        if (videoPlayer != null
            && videoPlayer.sendFrameReadyEvents
            && videoPlayer.canStep
            && frameStepping)
        {
            // Steps again only once the player's frame equals the last ready frame or the one
            // after it, so each step waits for the previous frame to arrive.
            if (videoPlayer.frame == (prevFrameIndex + 1)
                || videoPlayer.frame == prevFrameIndex)
            {
                videoPlayer.StepForward();
            }
        }

        if (videoPlayer != null
            && videoPlayer.isPlaying
            && !isSeeking
            && !isSeekMode)
        {
            SetProgress();
        }

        if (InputS.GetMouseButtonDown(0))
        {
            RaycastHit raycastHit;
            // Any collider counts, and the screen-sized BoxCollider from InitBgrd makes taps on
            // the video register.
            Physics.Raycast(mainCamera.ScreenPointToRay(InputS.mousePosition), out raycastHit, RayDistance);

            if (raycastHit.collider != null)
            {
                var posYworld = mainCamera.ScreenToWorldPoint(InputS.mousePosition).y;

                // Bands are fractions of scrH in world y, which assumes the screen is centred on
                // world y 0. With scrH 10, a tap at y 1 toggles playback, a tap at y -4 shows the
                // progress bar, and a tap at y 4 does nothing.
                if (posYworld > -scrH * 0.3f && posYworld < scrH * 0.35f)    // Check click on video area.
                {
                    Dbg.Log("Click! posY = " + posYworld.ToString(), Color.magenta);
                    TogglePlayback();
                }
                else if (posYworld > -scrH * 0.5f && posYworld <= -scrH * 0.3f) // Check click on toggle progress area.
                {
                    ClickOnTopOfProgress();
                }
            }
        }

        UpdateTimers();
    }

    void VideoFrameReady(UnityEngine.Video.VideoPlayer source, long frameIdx)
    {
        prevFrameIndex = frameIdx;

        if (OnFrameReady != null)
        {
            OnFrameReady(this);
        }
    }

    public void SubscribeOnPlayerStarted(System.Action callback)
    {
        OnPlayerStarted = callback;
    }

    /// <summary>
    /// With frame stepping on, playback holds on the first frame with the play mark shown;
    /// otherwise it starts playing.
    /// </summary>
    void VideoPlayerStarted(UnityEngine.Video.VideoPlayer source)
    {
        if (frameStepping)
        {
            source.Pause();
        }
        else
        {
            source.Play();
        }

        playMark.Show(frameStepping);

        OnPlayerStarted?.Invoke();

        width = videoPlayer.texture.width;
        height = videoPlayer.texture.height;

        // Setup selects material override, so this branch runs only if the render mode has been
        // switched to RenderTexture.
        if (videoPlayer.renderMode == UnityEngine.Video.VideoRenderMode.RenderTexture)
        {
            videoRT = new RenderTexture(width, height, 16, RenderTextureFormat.ARGB32);
            videoRT.Create();
            videoPlayer.targetTexture = videoRT;
            GetComponent<MeshRenderer>().material.mainTexture = videoRT;
        }

        SetRenderTexture(false);
    }

    /// <summary>
    /// Also called from the orientation handler. The null check stops it from running after the
    /// object has been destroyed. On an orientation change it rebuilds the backdrop, the subtitle
    /// strip and the bar position before resizing.
    /// </summary>
    void SetRenderTexture(bool isChangeOrient)
    {
        if (this == null || gameObject == null) return;

        scrH = ScreenHeightUnSafe;
        // Width follows the camera aspect: with height 10 and aspect 0.5, scrW is 5.
        scrW = scrH * camAspectUnSafe;

        if (isChangeOrient)
        {
            InitBgrd();
            InitSubTitleObj();

            if (_NavigationBar != null && _NavigationBar.IsVisible)
            {
                animStoryProgress.Show(AnimStoryProgress.ShowMode.up);
            }

            SetProgress();
        }

        StartCoroutine(WaitForRenderTexture());
    }

    public bool isPortrait()
    {
        return camAspectUnSafe < 1f;
    }

    void SetProgress()
    {
        // Frame over one hundredth of the frame count: frame 450 of 1800 gives 450 / 18 = 25
        // percent.
        float progressPct = GetCurrentFrame() / ((float)videoPlayer.frameCount / 100f);
        animStoryProgress.SetProgress(progressPct);

        OnPogress?.Invoke(progressPct);
    }

    void VideoSeekCompleted(UnityEngine.Video.VideoPlayer source)
    {
        isSeeking = false;
    }

    /// <summary>
    /// Runs after every start and every orientation change, and waits until the player is prepared
    /// so that its width and height are known.
    /// </summary>
    IEnumerator WaitForRenderTexture()
    {
        yield return new WaitUntil(() => videoPlayer.isPrepared);

        MeshRenderer renderer = gameObject.GetComponent<MeshRenderer>();

        // For a 1920 by 1080 video this gives about 1.78.
        float aspectRatio = (float)videoPlayer.width / videoPlayer.height;

        Dbg.Log("w = " + videoPlayer.width.ToString() + " h = " + videoPlayer.height.ToString() + "  aspectRatio = " + aspectRatio.ToString(),
                             Color.magenta);

        Vector2 videoViewSize = new Vector2();
        if (fitVideo == Fit.Best)
        {
            // Best fits width in portrait and height in landscape, so the whole frame stays
            // visible.
            videoViewSize = camAspectUnSafe < 1f ? new Vector2(scrW, scrW / aspectRatio) : new Vector2(scrH * aspectRatio, scrH);
        }
        else if (fitVideo == Fit.Height)
        {
            // Fills the height and may overflow the width: with scrH 10 and aspect 1.78, the quad
            // is 17.8 by 10.
            videoViewSize = new Vector2(scrH * aspectRatio, scrH);
        }
        else if (fitVideo == Fit.Width)
        {
            // Fills the width: with scrW 5 and aspect 1.78, the quad is 5 by about 2.81.
            videoViewSize = new Vector2(scrW, scrW / aspectRatio);
        }
        else if (fitVideo == Fit.Stretch)
        {
            // Ignores the video's aspect ratio.
            videoViewSize = new Vector2(scrW, scrH);
        }
        Dbg.Log("resize = " + videoViewSize.ToString());

        TaskScripts.Common.TaskUtils.ResizeMesh(GetComponent<MeshFilter>().mesh, videoViewSize.x, videoViewSize.y);

        if (renderer != null)
        {

            // Mono sets layout 0, and both top-bottom and left-right set layout 2. Flat video and
            // other formats leave the property block unset.
            if (is3D && stereoFormat == "mono")
            {
                block.SetFloat("_Layout", 0);
                renderer.SetPropertyBlock(block);
            }
            else if (is3D && stereoFormat == "top-bottom")
            {
                block.SetFloat("_Layout", 2);
                renderer.SetPropertyBlock(block);
            }
            else if (is3D && stereoFormat == "left-right")
            {
                block.SetFloat("_Layout", 2);
                renderer.SetPropertyBlock(block);
            }
        }

        // Because this coroutine restarts on each rotation, OnVideoStart fires again after every
        // orientation change.
        OnVideoStart?.Invoke(this);
        HideLoadingIndicatorSimple();
    }

    void ClickOnTopOfProgress(bool isNaviShow = false)
    {
        OnClickProgress?.Invoke();

        // A tap while the bar is hidden only brings the bar back. A second tap while it shows, or
        // a forced call from Pause, also shows the navigation bar, and the bar then moves up.
        if (animStoryProgress.State != AnimStoryProgress.ShowMode.hidden || isNaviShow)
        {
            if (_NavigationBar != null)
                _NavigationBar.SetVisible(true);
        }

        animStoryProgress.Show(_NavigationBar != null && _NavigationBar.IsVisible ?
            AnimStoryProgress.ShowMode.up : AnimStoryProgress.ShowMode.def);

        targetTime = afterTapTargetTime;
        timerEnable = true;
    }

    public void SubscribeOnClickProgress(System.Action callback)
    {
        OnClickProgress = callback;
    }

    /// <summary>
    /// Nothing is downloaded here. A local copy at the path derived from the url is played if it
    /// exists; otherwise the url is streamed. An empty or null url only logs a warning and returns
    /// false.
    /// </summary>
    public bool DownloadVideoAndPlay(string url)
    {
        if (!string.IsNullOrEmpty(url))
        {
            string path = Cyvibex.IO.Storage.GetPathFromUrl(url);

            if (!Cyvibex.IO.Storage.FileExists(path))
            {
                PlayVideoByUrl(url);
            }
            else
            {
                PlayVideoByLocalPath(path);
            }
            timerEnable = true;

            return true;
        }
        else
        {
            Dbg.LogWarning("Video path not set!!!");
            return false;
        }
    }

    /// <summary>
    /// Fetches the url and, on success, writes the bytes to the same derived path that
    /// DownloadVideoAndPlay checks. On failure it only logs the error.
    /// </summary>
    IEnumerator DownloadVideoIe(string url)
    {
        UnityEngine.Networking.UnityWebRequest www;
        www = UnityEngine.Networking.UnityWebRequest.Get(url);

        yield return www.SendWebRequest();

        string path = IO.Storage.GetPathFromUrl(url);
        string nameFile = System.IO.Path.GetFileName(path);

        Cyvibex.Utils.Dbg.Log("Download nameFile = " + nameFile, Color.magenta);


        if (www.result != UnityEngine.Networking.UnityWebRequest.Result.Success)
        {
            Debug.Log(www.error);
        }
        else
        {
            IO.Storage.WriteBytes(path, www.downloadHandler.data);
        }
    }

    void UpdateTimers()
    {
        // Paused playback freezes the countdown. After a tap that sets 4 seconds, 3 seconds of
        // playback hide the navigation bar and lower the progress bar from up to def. One more
        // second hides the bar and stops the timer.
        if (timerEnable && videoPlayer.isPlaying)
        {
            targetTime -= Time.deltaTime;

            if (targetTime <= 0)
            {
                animStoryProgress.Show(AnimStoryProgress.ShowMode.hidden);
                timerEnable = false;
            }
            else if (targetTime <= naviBarHideTime)
            {
                if (_NavigationBar != null)
                {
                    _NavigationBar.SetVisible(false);
                }

                if (animStoryProgress.State == AnimStoryProgress.ShowMode.up)
                {
                    animStoryProgress.Show(AnimStoryProgress.ShowMode.def);
                }
            }
        }
    }
}
