/*
 * Keeps the app's shared static state and drives scene changes: audio channels, screen and
 * safe-area geometry, Z layers, feature-flag settings and the loaders that switch between home,
 * lesson, settings and system scenes. Init builds one audio object holding every channel and then
 * applies language, user, score, color and mode settings. InitBaseObjs creates the camera wrapper
 * and the content root; InitSafeArea reads both to work out screen sizes, overlays and the root's
 * offset, and on an orientation change rebuilds scenes through ReCreateOnResize. Most loaders
 * follow one sequence: register the scene with ScenesCtrl, hide the home scene, clean the current
 * scene through mainScript, then create the new scene. The few instance members run a star-flight
 * effect that uses particles and DOTween.
 */
using Consolation;

using DG.Tweening;
using Cyvibex.Common;
using Cyvibex.Controllers;
using Cyvibex.Handlers;
using Cyvibex.IO;
using Cyvibex.L10n;
using Cyvibex.Scenes;
using Cyvibex.TaskScripts;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Utils;

using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Nearly all state is static and shared app-wide; only the star-effect members need a live
/// component, because they host a coroutine.
/// </summary>
public class CyvibexController : MonoBehaviourS
{
	/// <summary>
	/// Taken from the AudioControl prefab in Init; every channel below is another component added
	/// to that same object.
	/// </summary>
	public static AudioSoundControl soundControl;
    /// <summary>
    /// Each voice-over channel is its own AudioControlBase, so verses, stories, hints,
    /// encouragement and answers can play or stop independently; LoadHome stops only this general
    /// one.
    /// </summary>
    public static AudioControlBase voiceOverAudio;
	public static AudioControlBase voiceOverAudio4KeyVerse;
    public static AudioControlBase voiceOverAudio4BibleStory;
	public static AudioControlBase voiceOverAudio4BibleHint;
	public static AudioControlBase voiceoOver4Encouragement;
	public static AudioControlBase voiceOver4Answers;
	public static AudioControlBase backgroundAudio;
	/// <summary>
	/// Parent for scene content; InitSafeArea sets its local Y to objectsPosYoffset so content is
	/// centred in the safe area.
	/// </summary>
	public static Transform objectsTrf;
	public static BackgrdMusicController backgrdMusicController;
	public static GameObject oObjects;
	public static SunSprite homeBackgroundObj;
    public static GameObject musicSceneObj;
    public static GameObject tempObj;
    public static Main mainScript;
	public static CameraS mainCamera;
    /// <summary>
    /// World-space height of the safe area (full camera height times the safe-area height
    /// fraction); zero until InitSafeArea runs.
    /// </summary>
    public static float ScreenHeight = 0;
	/// <summary>
	/// World-space width of the designed area: the full camera width, except with auto-rotation in
	/// landscape (outside video mode), where InitSafeArea cuts it to 0.75 × ScreenHeight.
	/// </summary>
	public static float ScreenWidth = 0;
	/// <summary>
	/// Set from AppConfig.cameraBgColor by InitColors; stays the default Color until that runs.
	/// </summary>
	private static Color mainCameraDefColor;
	public static Color MainCameraDefColor
	{
		get
		{
			return mainCameraDefColor;
		}
	}

    public static LessonNavigation _LessonNavigation;
    public static NaviBar _NavigationBar;
    public static Transform forDestroyTrf;
    public static LessonScene _LessonScene;
    public static LessonScene _LessonSceneBootom;
    public static DoneButton _DoneButton;
    public static AchievementsHandler achievementHandler;
    public static OrientationHandler _OrientationHandler;

    public static bool isChromebookMode = false;
    public static bool isMiniGameMode = false;

    public static string ForceBgMusicFlag = "ForceMusic";
	public static int iNumEff = 0;
	public static string systemFontName = "LegacyRuntime.ttf";
	/// <summary>
	/// Set by InitFontPref only for the three named fonts; for any other font name it keeps
	/// whatever value it held before.
	/// </summary>
	public static float customFontLineSpacing
	{
		get { return _customFontLineSpacing; }
	}
	private static float _customFontLineSpacing;

	/// <summary>
	/// Set by InitFontPref; 1 for NotoSans and unknown fonts, 1.3 for PequenaNeo, 0.7 for the Hindi
	/// font.
	/// </summary>
	public static float defaultFontLineSpacing
	{
		get { return _defaultFontLineSpacing; }
	}
	private static float _defaultFontLineSpacing;

	public static string FontPrefabName { get { return _fontPrefabName;} }

	/// <summary>
	/// Text prefab chosen by InitFontPref to match CurrentFont; starts as TextUI.
	/// </summary>
	private static string _fontPrefabName = "TextUI";
	/// <summary>
	/// These Z values order UI layers against each other, so a new layer must be placed by its
	/// neighbours, e.g. messages at -905 fall between dialogs at -900 and the loading progress at
	/// -920.
	/// </summary>
	public static readonly float handPosZ = -870;
	public static readonly float dialogPosZ = -900;
	public static readonly float inputDialogPosZ = -880;
	public static readonly float messagePosZ = -905;
	public static readonly float loadingProgressPosZ = -920;

    public static readonly float settingsScenePosZ = -200;
	public static readonly float transScreenPosZ = -530;
	public static readonly float donePanelPosZ = -550;
	public static readonly float scoreFlyPosZ = -560;
	/// <summary>
	/// Not readonly: SetFlavorFrame writes the Z it used, by default naviBarPosZ + padding.
	/// </summary>
	public static float borderFramePosZ;
	
	public static readonly float topBarPosZ = -600;
	public static readonly float naviBarPosZ = -600;
    public static readonly float biblePanelPosZ = -615;
	public static readonly float SharingDialogPosZ = -625;

    /// <summary>
    /// Z of the top, bottom, left and right overlays that cover the space outside the designed
    /// screen.
    /// </summary>
    public static readonly float unSafePosZ = -980;
	/// <summary>
	/// Z used by the top and bottom tk2d masks.
	/// </summary>
	public static readonly float defTopMaskPosZ = -25;

	public static readonly float RayDistance = 1010;	
	public static float delayBeforeHighlightNaviButton = 5;

	public static Consolation.Console console;
    public static DeepLinkCtrl deepLinkCtrl;

    public static Color defaultBlackColor = new Color(0.1f, 0.1f, 0.1f, 0.95f); //in order to avoid black on black colors issues, this bg color is unified in the app
    public static bool isVolumeTooLowWasShown = false;
    public static bool isVolumeTooLowTest = false;
    public static int handShownOnDoneCount = 0;
    /// <summary>
    /// Looked up in Features on each access rather than cached; falls back to 50 when the key is
    /// absent.
    /// </summary>
    public static int additionalScoreOnOpenLesson { get { return Features.GetInt("diamondsOnOpenLesson", 50); } }

    /// <summary>
    /// InitSafeArea uses this to test the camera aspect against 1 (a square screen) without exact
    /// float equality.
    /// </summary>
    public const float TOLERANCE = 0.0001f;
    public const float defaultAnimDuration = 0.5f;
    /// <summary>
    /// Set by InitSafeArea to 16% of ScreenHeight, e.g. 144 for a height of 900.
    /// </summary>
    public static float doneStarPosY;

    //platform
    public static bool isStandalone = false;
    public static string soonStr = String.Empty;
    /// <summary>
    /// Filled by InitMode from Settings; demo mode and movie mode both also set IsDisableDevPanel.
    /// </summary>
    public static bool IsDemoMode;
    public static bool IsDisableHandHelper = false;
    public static bool IsDisableBiblePanel = false;
    public static bool IsDisableDevPanel = false;
    public static bool IsMovieMode = false;
    public static bool IsLessonLockedMode = false;
    public static bool isDisableLessonPurchase = false;
    public static bool disableShowEngage = false;
    public static bool languagePBSmode = false;

    /// <summary>
    /// GetFitFromString turns lowercase names into these values.
    /// </summary>
    public enum Fit
	{
		Best,
		Height,
		Width,
		Stretch
	}

    /// <summary>How a texture is laid on a sprite: once over it, or repeated across it.</summary>
    public enum UV_Mapping { Stretch, Tile }

    /// <summary>Device classes by screen diagonal: phones, 9.7" tablets, and larger tablets.</summary>
    public enum Device { Phone, iPad9, iPadPro }
    /// <summary>
    /// Diagonal in inches from pixel size and Screen.dpi, recomputed on each access. Example:
    /// 1080×1920 at 440 dpi gives about 2203 px / 440 ≈ 5.0 in, a Phone; 7 up to under 10.5 in is
    /// iPad9, and 10.5 in or more is iPadPro. A dpi of 0 makes the float division infinite, which
    /// gives iPadPro.
    /// </summary>
    public static Device device
    {
        get
        {
            float inches = (float)Math.Sqrt(Screen.width * Screen.width + Screen.height * Screen.height) / Screen.dpi;
            return inches < 7f ? Device.Phone : inches < 10.5f ? Device.iPad9 : Device.iPadPro;
        }
    }
    /// <summary>Half the width of the designed (safe, at most 3:4 in landscape) screen area set by InitSafeArea.</summary>
    public static float halfOfDesignedScreenWidthDependsOnWidth { get { return ScreenWidth / 2; } }

    /// <summary>Symbols shown as button captions.</summary>
    public static class ButtonSymbols
    {
        public const string Window = "\u2750";
    }
    /// <summary>Type index of a wide (horizontal) caption-only button.</summary>
    public static readonly int buttonHor = (int)ButtonTypes.NoIcon;
    /// <summary>The loading screen's object while it exists, else null.</summary>
    public static Transform LoadingScreenCanvas { get { GameObject go = LoadingProgress.IsInstance; return go != null ? go.transform : null; } }
    public const float modalTextFontSizeMax = 45;
    public const float modalTextFontSizeMin = 10;
    /// <summary>The font size ButtonS_UI gives every caption.</summary>
    public const float ButtonCaptionFontMax = 45;

	/// <summary>
	/// Only the exact lowercase strings match; null, empty, other casing and unknown text all leave
	/// the initial Fit.Best.
	/// </summary>
	public static Fit GetFitFromString(string fitStr)
	{
		Fit fit = Fit.Best;
		switch (fitStr){
		case "best":
            fit = Fit.Best;
            break;
		case "height":
            fit = Fit.Height;
            break;
		case "width":
            fit = Fit.Width;
            break;
		case "stretch":
            fit = Fit.Stretch;
            break;
        }
		return fit;
	}

	public static string pathGoToFromEditor;

	/// <summary>
	/// Inverted flag: discounts are on unless the disableDiscount feature is present.
	/// </summary>
	public static bool enableDiscount { get { return !Features.HasFlag("disableDiscount"); } }
	public static int  discountLimit { get { return Features.GetInt("discountLimit", 500); } }

    public static bool unloadUnusedAssetsNewMode { get { return Features.HasFlag("unloadAssetsAfterInit"); } }

	public static bool disableIconLazyLoad { get { return Features.HasFlag("disableIconLazyLoad"); } }
    /// <summary>
    /// Non-zero on every axis, unlike Vector3.zero, while still as small as a float allows.
    /// </summary>
    public static Vector3 zeroScale = new Vector3(Mathf.Epsilon, Mathf.Epsilon, Mathf.Epsilon);
    public static Vector3 nearZeroVector = new Vector3(0.000001f, 0.000001f, 0.000001f);
    public static bool disableRateLesson { get { return Features.HasFlag("disableRateLesson"); } }
	public static bool disableAudioRewind { get { return Features.HasFlag("disableAudioRewind"); } }
	public static bool disableAudioPlaysCounter { get { return Features.HasFlag("disableAudioPlaysCounter"); } }
	/// <summary>
	/// True when the feature named disableClearTaskReplayCounters is present; the property names
	/// the effect of that flag, not the flag itself.
	/// </summary>
	public static bool holdTaskReplaysOnReplayLesson { get { return Features.HasFlag("disableClearTaskReplayCounters"); } }

	public static bool NeedIconsLabelUpdate = false;

	/// <summary>
	/// True when disableImprovedRewardDiamond is present, meaning the standard look is used.
	/// </summary>
	public static bool standardRewardDiamondAppearance {get { return Features.HasFlag("disableImprovedRewardDiamond"); } }

	/// <summary>
	/// Each task type's reward is looked up on every access under its own feature key; the second
	/// argument is the fallback when the key is missing.
	/// </summary>
	public static int diamondsRewardForAnimStory { get { return Features.GetInt("diamondsForAnimStory", 10); } }
    public static int diamondsRewardForMap { get { return Features.GetInt("diamondsForMap", 10); } }
    public static int diamondsRewardForChooseAnswers { get { return Features.GetInt("diamondsForChooseAnswer", 3); } }
    public static int diamondsRewardForClassify { get { return Features.GetInt("diamondsForClassify", 5); } }
    public static int diamondsRewardForColorize { get { return Features.GetInt("diamondsForColorize", 10); } }
    public static int diamondsRewardForFindWords { get { return Features.GetInt("diamondsForFindWords", 15); } }
    public static int diamondsRewardForFirstLetter { get { return Features.GetInt("diamondsForFirstLetter", 5); } }
    public static int diamondsRewardForMarkWords { get { return Features.GetInt("diamondsForMarkWords", 10); } }
    public static int diamondsRewardForMatch { get { return Features.GetInt("diamondsForMatch", 5); } }
    public static int diamondsRewardForMemorize { get { return Features.GetInt("diamondsForMemorize", 10); } }
    public static int diamondsRewardForSlideShow { get { return Features.GetInt("diamondsForSlideshow", 8); } }
    public static int diamondsRewardForUnjumbleLetters { get { return Features.GetInt("diamondsForUnjumbleLetters", 5); } }
    public static int diamondsRewardForUnjumbleWords { get { return Features.GetInt("diamondsForUnjumbleWords", 10); } }

    public static int studentsActivityLogMaxLength { get { return Features.GetInt("studentsActivityLogLength", 50); } }

    /// <summary>
    /// A non-empty in-memory value wins; otherwise the PlayerPrefs key cur_font is read, which
    /// gives an empty string if it was never saved. The setter writes both, so the choice lasts
    /// across launches.
    /// </summary>
    public static string CurrentFont
	{
		get
		{
			if ( !string.IsNullOrEmpty(_currentFont))
			{
				return _currentFont;
			}

			return PlayerPrefs.GetString("cur_font", string.Empty);
		}

		set
		{
			_currentFont = value;
			PlayerPrefs.SetString("cur_font", value);
		}
	}

	private static string _currentFont = "";

	public static bool IsThumbCarousel
	{
		get
		{
			return Settings.HasFlag(Settings.NaviThumbCarousel);
		}
	}

	public static bool IsBackController
	{
		get
		{
			return Settings.HasFlag(Settings.IsBackController);
		}
	}

    public static bool enableBibleHints { get { return Features.HasFlag("enableBibleHints"); } }
    /// <summary>
    /// The user's EnableChat setting is always required; developer mode overrides the disableChat
    /// feature. Example: flag present and DeveloperMode off gives false; flag present,
    /// DeveloperMode on and EnableChat on gives true.
    /// </summary>
    public static bool enableChat {
        get {
            return (!Features.HasFlag("disableChat") || Settings.DeveloperMode) && Settings.HasFlag(Settings.EnableChat);
        }
    }
    /// <summary>
    /// Can only be true while enableChat is false, and only if disableTriviaChat is absent.
    /// </summary>
    public static bool taskResultChatMode { get { return !Features.HasFlag("disableTriviaChat") && !enableChat; } }
    public static bool enableFullBible { get { return !Features.HasFlag("disableFullBible") && AppConfig.EnableFullBible; } }
    public static bool disableActivationCode { get { return Features.HasFlag("disableActivationCode"); } }
    public static bool hideActivationCodeButton { get { return Features.HasFlag("hideActivationCodeButton"); } }
    public static bool enableGiftCodes { get { return Features.HasFlag("enableGiftCodes"); } }
	public static bool giveRewardForInstall { get { return Features.HasFlag("giveRewardForInstall"); } }

	private static bool isShowGooglePlayPrompt = true;
	
	public static bool IsShowGooglePlayPrompt
	{
		get { return isShowGooglePlayPrompt; }
	}

	/// <summary>
	/// The prompt is shown only while no user code is stored; once a code exists, the prompt is
	/// turned off and PlayGamesScript is signed out.
	/// </summary>
	public static void SetShowGooglePlayPrompt()
	{
		isShowGooglePlayPrompt = string.IsNullOrEmpty(Settings.UserCode);
		if (!isShowGooglePlayPrompt)
		{
			PlayGamesScript.SignOut();
		}
	}

    public static bool NotUseSafeScreenAreaOnly { get { return Cyvibex.Common.Features.HasFlag("NotUseSafeScreenAreaOnly"); } }
	public static bool NotUseSilenceInAnimStory { get { return Cyvibex.Common.Features.HasFlag("NotUseSilenceInAnimStory"); } }
	public static bool AbbreviateScores { get { return Cyvibex.Common.Features.HasFlag("abbreviateScores"); } }
	public static bool isEnableNativeMusic { get { return Settings.DevApp; } }

	private static string cantReadTaskTypesStr = String.Empty;

	/// <summary>
	/// The raw comma-separated feature string is cached after its first non-empty read but split
	/// again on each access, dropping empty entries, e.g. "a,,b" gives [a, b]. An empty feature
	/// value is looked up again on the next access.
	/// </summary>
	public static string[] CantReadTaskTypes
	{
        get
        {
			if (String.IsNullOrEmpty(cantReadTaskTypesStr))
			{
				cantReadTaskTypesStr = Cyvibex.Common.Features.GetString("cantReadTaskTypes", String.Empty);
			}

			return cantReadTaskTypesStr.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        }
	}

	public static bool isSandboxExist = false;
	public static string avatarStr = string.Empty;

    public static bool firebaseReady = false;

	public static bool isWebGl;
	public static bool isAutoRotationAllowedForAll = false;
	public static bool isLandscapeLast = false;
	public static bool isLoadingProcess = false;

	/// <summary>
	/// On Android the result depends on the current orientation allowing the touch keyboard and on
	/// in-place editing being unavailable; on other platforms it only reports whether a touch
	/// keyboard is supported.
	/// </summary>
	public static bool IsTouchScreenKeyboardShouldBeUsed
	{
		get
		{
			if (Application.platform == RuntimePlatform.Android)
			{
				return OrientationHandler.IsTouchKeybAllowedForCurrentOrient && !TouchScreenKeyboard.isInPlaceEditingAllowed;
			}

			return TouchScreenKeyboard.isSupported;
		}
	}

	/// <summary>
	/// Builds the audio object and then applies settings in a fixed order: language, avatar and
	/// user, scores, color theme, modes, media lists. Later steps read state that earlier ones set.
	/// </summary>
	public static void Init(Main _mainScript)
	{
		// The audio session is set up before any audio component exists.
		PlatformAPIs.SetupAudioSession();
		
        // Every AudioControlBase below is added to this one object, so all channels live and die
        // together.
        GameObject o = (GameObject)GameObject.Instantiate(Resources.Load("Prefabs/NoTk2d/AudioControl"));
        o.name = "AudioControl";
        soundControl = o.GetComponent<AudioSoundControl>();

        voiceOverAudio = o.AddComponent<AudioControlBase>();
        voiceOverAudio.audioKind = AudioControlBase.AudioKind.Voiceover;
		
        voiceOverAudio4KeyVerse = o.AddComponent<AudioControlBase>();
        voiceOverAudio4KeyVerse.audioKind = AudioControlBase.AudioKind.Voiceover;
		
        voiceOverAudio4BibleStory = o.AddComponent<AudioControlBase>();
        voiceOverAudio4BibleStory.audioKind = AudioControlBase.AudioKind.Voiceover;
		
        voiceOverAudio4BibleHint = o.AddComponent<AudioControlBase>();
        voiceOverAudio4BibleHint.audioKind = AudioControlBase.AudioKind.Voiceover;
        
        voiceoOver4Encouragement = o.AddComponent<AudioControlBase>();
        voiceoOver4Encouragement.audioKind = AudioControlBase.AudioKind.Voiceover;
        // Only the encouragement channel sets isSendForDuck.
        voiceoOver4Encouragement.isSendForDuck = true;
        
        voiceOver4Answers = o.AddComponent<AudioControlBase>();
        voiceOver4Answers.audioKind = AudioControlBase.AudioKind.Voiceover;
        
        backgroundAudio = o.AddComponent<AudioControlBase>();
        backgroundAudio.audioKind = AudioControlBase.AudioKind.Music;
        backgrdMusicController = o.AddComponent<BackgrdMusicController>();

        // Native background playback gets the music channel once it exists.
        PlatformAPIs.InitNativeBgdPlayback(backgroundAudio);

        // The ZH flavor forces Chinese and marks the language as confirmed, so the
        // IsLanguageConfirmed check in ReCreateOnResize passes for it.
        if (AppConfig.flavor == AppConfig.Flavor.CyviBex_ZH)
		{
            Cyvibex.Common.Settings.switchToLanguage("zh", true);
            PlayerPrefs.SetInt("IsLanguageConfirmed", 1);
        }
        // Runs after the forced switch, so a language chosen by flavor is validated as well.
        Settings.IfLangNotAcceptableSwitchToDefault();

        if (AppConfig.isAvatarsScene) {
			AvatarsScene.InitAvartarsList();
            avatarStr = Settings.Avatar;
            if (!string.IsNullOrEmpty(avatarStr)) 
			{
				// AvatarDef is seeded from the current avatar only when it is empty, so an
				// existing default is kept.
				if (string.IsNullOrEmpty(Settings.AvatarDef))
					Settings.AvatarDef = avatarStr;

                int avatarIdx = AvatarsScene.GetAvatarIdx();
                if (AvatarsScene.isUserProfile) {
                    User.SetUserNameAndId(AvatarsScene.AvatarUserName, avatarIdx);
                }
            }
            if (AvatarsScene.isUserProfile) //in this case call UserPrefs.LoadFromDisk to load scores
                UserPrefs.LoadFromDisk();
        }

		// Totals are set up after the user block, which may have loaded scores from disk just
		// above.
		Scores.InitTotalScores(false, true);

		ColorUtils.UpdateColorTheme();

        // Copies mode flags into static fields after language and user setup.
        InitMode();

		ShopScene.UpdateMediaLists(true);
    }
	
	/// <summary>
	/// Creates the camera wrapper, the oObjects content root that InitSafeArea and the loaders use,
	/// and an empty forDestroyObj transform; frame rate is capped at 60.
	/// </summary>
	public static void InitBaseObjs() 
	{
		mainCamera = new CameraS();
		
		Application.targetFrameRate = 60;
		
		oObjects = (GameObject)GameObject.Instantiate(Resources.Load("Prefabs/NoTk2d/Objects"));
		oObjects.name = "oObjects";
		objectsTrf = oObjects.transform;
        forDestroyTrf = new GameObject("forDestroyObj").transform;
    }

    public static void InitColors() 
	{
		mainCameraDefColor = ColorUtils.HexToColor(AppConfig.cameraBgColor);
	}
	
	/// <summary>
	/// Full camera height in world units (orthographicSize × 2), including areas outside the safe
	/// area.
	/// </summary>
	public static float ScreenHeightUnSafe = 0;
	public static float ScreenWidthUnSafe = 0;
	public static float safeAspect = 0;
	public static bool isLandscape = false;
	
	/// <summary>
	/// Vertical shift of the content root that centres it in the safe area; zero when the safe area
	/// spans the full height.
	/// </summary>
	public static float objectsPosYoffset = 0;
	public static float unsafeAreaBotHeight = 0;
	public static float unsafeAreaTopHeight = 0;
	/// <summary>
	/// Equal to 2.5% of half the safe height; used as extra margin for overlays, masks and the
	/// frame's Z.
	/// </summary>
	public static float padding = 0;
	
	/// <summary>
	/// Recomputes every screen metric from the camera and the safe-area rect, rebuilds the top and
	/// bottom overlays, and, when DoReCreate is set and the layout class changed, rebuilds scenes.
	/// It needs mainCamera and objectsTrf from InitBaseObjs, and a console, before it can run.
	/// </summary>
	public static void InitSafeArea(bool DoReCreate = false, bool isVideoMode = false)
	{
		// The SimulateSafeArea setting makes SafeAreaHelper emulate a notched device; otherwise
		// the real safe area is used.
		SafeAreaHelper.SimDevice simDevisies = Settings.HasFlag("SimulateSafeArea") ? SafeAreaHelper.SimDevice.iPhoneX : SafeAreaHelper.SimDevice.None;
        // The rect holds fractions of the screen. With safe area disabled it is the whole screen
        // (0,0,1,1), so heightSafeScale is 1 and no top or bottom overlays are made.
        Rect safeArea = ((Settings.HasFlag("DisableSafeArea") || NotUseSafeScreenAreaOnly) || false) ? new Rect(0, 0, 1, 1) : SafeAreaHelper.GetSafeAreaScale(simDevisies);
        float heightSafeScale = safeArea.height;

		ScreenHeightUnSafe = mainCamera.orthographicSize * 2;
        bool isSquad = System.Math.Abs(mainCamera.unSafeAspect - 1) < TOLERANCE;
		bool isPortPhotoIn = Input.deviceOrientation == DeviceOrientation.PortraitUpsideDown || Input.deviceOrientation == DeviceOrientation.Portrait;
		bool isLandScapeChromebook = Input.deviceOrientation == DeviceOrientation.LandscapeLeft || Input.deviceOrientation == DeviceOrientation.LandscapeRight;
        // Landscape means wider than 3:4 (aspect above 0.75); a square screen counts only when the
        // device reports a landscape orientation. E.g. aspect 1.78 is landscape and 0.56 is
        // portrait.
        isLandscape = mainCamera.unSafeAspect > 0.75f || (isLandScapeChromebook && isSquad);
		
		// Rebuild only when asked and either the landscape state flipped (unless a square screen
		// is held in portrait) or auto-rotation is allowed and the screen is narrower than 3:4. &&
		// binds tighter than ||, so the square-portrait exclusion applies only to the flip test.
		bool needReCreate = DoReCreate && (isLandscape != isLandscapeLast && !(isPortPhotoIn && isSquad) || (isAutoRotationAllowedForAll && mainCamera.unSafeAspect < 0.75f));

		camAspectUnSafe = mainCamera.unSafeAspect;
		
		ScreenWidthUnSafe = ScreenHeightUnSafe * camAspectUnSafe;
		
		// Only the height is cut by the safe area; the width stays the full camera width here.
		ScreenHeight = ScreenHeightUnSafe * heightSafeScale;
        ScreenWidth = ScreenWidthUnSafe;
        safeAspect = ScreenWidth / ScreenHeight;
		
		// Example: orthographicSize 500 gives an unsafe height of 1000; a safe rect with y 0.04
		// and height 0.9 gives ScreenHeight 900, a bottom band of 40, an offset of -(100)/2 + 40 =
		// -10, and a top band of 1000 - 900 - 40 = 60.
		unsafeAreaBotHeight = ScreenHeightUnSafe * safeArea.y;
        if (unsafeAreaBotHeight < 0) unsafeAreaBotHeight = 0;

        objectsPosYoffset = -(ScreenHeightUnSafe - ScreenHeight) / 2 + unsafeAreaBotHeight;
        unsafeAreaTopHeight = ScreenHeightUnSafe - ScreenHeight - unsafeAreaBotHeight;
		if (unsafeAreaTopHeight < 0) unsafeAreaTopHeight = 0;

        OrientationHandler.SetLastPortraitStatus();
		
		console.SetSliderValue(ScreenHeight);
		
		// With ScreenHeight 900 the padding is 450 × 0.025 = 11.25.
		padding = ScreenHeight / 2 * 0.025f;

        doneStarPosY = ScreenHeight * 0.16f;

        // Overlays are white only for the ElriRa flavor while no video screen exists; otherwise
        // they are black.
        Color color =
			AppConfig.flavor == AppConfig.Flavor.ElriRa && !VideoScreen.IsInstance 
	        ? Color.white 
	        : Color.black;
		
		// Old overlays are destroyed first, so repeated calls on resize do not stack them.
		if (topOverlaySpr != null)
		{
            TaskUtils.DestroyTrf(topOverlaySpr.transform, false);
            topOverlaySpr = null;
        }
		
        if (bottomOverlaySpr != null)
		{
            TaskUtils.DestroyTrf(bottomOverlaySpr.transform, false);
            bottomOverlaySpr = null;
        }
		
		// Overlays are made only when the safe area is shorter than the screen, and each one only
		// when its band is thicker than 0.01 units.
		if (heightSafeScale < 1)
		{
			if (unsafeAreaTopHeight > 0.01f)
            {
                // The top overlay is 2 × padding wider than the designed width, the bottom one
                // only 1 × padding wider; each is centred in its band at unSafePosZ.
                Vector2 size = new Vector2(ScreenWidth + padding * 2, unsafeAreaTopHeight);
                topOverlaySpr = TaskUtils.CreateOverlay(null, size, color, "TopOverlay", true, true);
                float posY = ScreenHeightUnSafe / 2 - size.y / 2;
                
                topOverlaySpr.transform.localPosition = new Vector3(0, posY, unSafePosZ);
			}

            if (unsafeAreaBotHeight > 0.01f)
            {
                Vector2 size = new Vector2(ScreenWidth + padding, unsafeAreaBotHeight);				
				bottomOverlaySpr = TaskUtils.CreateOverlay(null, size, color, "BottomOverlay", false, true);				
				bottomOverlaySpr.transform.localPosition = new Vector3(0, -ScreenHeightUnSafe / 2 + size.y / 2, unSafePosZ);
            }
		}
		
        // With auto-rotation, landscape outside video mode narrows the designed area to 3:4, e.g.
        // ScreenHeight 900 gives ScreenWidth 675, and side overlays cover the rest.
        if (isAutoRotationAllowedForAll)
		{
            if (isLandscape && !isVideoMode)
            {
                ScreenWidth = ScreenHeight * 0.75f;
                safeAspect = ScreenWidth / ScreenHeight;
            }
			
            // Called with false in portrait, which removes any side overlays.
            SetSideOverlays(isLandscape);

            if (needReCreate)
			{
                // Scenes are rebuilt from the new sizes, so ScreenWidth must already be narrowed
                // above.
                ReCreateOnResize();
				
                if (_NavigationBar != null)
                {
                    _NavigationBar.InitObjs();
                }
            }

            // Stored after the comparison, so the next call detects a change against this one.
            isLandscapeLast = isLandscape;
			
			// A square screen in landscape is locked to LandscapeRight; otherwise free rotation is
			// restored only when a rebuild happened.
			if (isSquad && isLandscape)
            {
				Screen.orientation = ScreenOrientation.LandscapeRight;
			}
			else if (needReCreate)
			{
				Screen.orientation = ScreenOrientation.AutoRotation;
			}
		}
		else
		{
			if (needReCreate)
			{
                if (_NavigationBar != null)
				{
					_NavigationBar.InitObjs();
				}
            }

            isLandscapeLast = isLandscape;
        }
		
        // Moves only Y, keeping the root's X and Z.
        objectsTrf.localPosition = new Vector3(objectsTrf.localPosition.x, objectsPosYoffset, objectsTrf.localPosition.z);
    }
	
	protected static SunSprite flavorFrameSpr;
	
	/// <summary>
	/// Creates the border sprite once, when the config enables it, sized to the designed area, and
	/// afterwards only moves it. A posZ of -1 means the default naviBarPosZ + padding, e.g. -600 +
	/// 11.25 = -588.75.
	/// </summary>
	public static void SetFlavorFrame(float posZ = -1)
	{
		if (AppConfig.EnableHomeSceneBorder && flavorFrameSpr == null)
		{
			Vector2 size = new Vector2(ScreenWidth, ScreenHeight);
            const bool isSyncRequest = false;
            // The texture is requested asynchronously.
            flavorFrameSpr = SunSprite.CreateSpriteFromTexture("BorderZenbelia", objectsTrf, size, "Textures/border_zenbelia", isSyncRequest);
		}

        if (flavorFrameSpr != null)
        {
            posZ = posZ == -1 ? naviBarPosZ + padding : posZ;
			borderFramePosZ = posZ;
            flavorFrameSpr.transform.localPosition = new Vector3(0, 0, posZ);
        }
	}
	
	public static float camAspectUnSafe;
    private static float landscapeAspect;

    private static tk2dUIMask maskBottomTk2d;
    private static tk2dUIMask maskTopTk2d;
	
	
	/// <summary>
	/// Refreshes the top mask, then builds or updates a bottom tk2dUIMask over the bottom band only
	/// while content is shifted (objectsPosYoffset non-zero).
	/// </summary>
	private static void SetUnSafeAreaMask()
	{
		SetTopMaskPos(false);

        if (objectsPosYoffset != 0)
        {
            if (maskBottomTk2d == null)
            {
                GameObject o = new GameObject("oMaskTk2dBot");
                maskBottomTk2d = o.AddComponent<tk2dUIMask>();
                maskBottomTk2d.createBoxCollider = false;
            }

            // The mask's depth comes from size.z.
            Vector3 size = new Vector3(ScreenWidth + padding, unsafeAreaBotHeight, 414);
            Vector3 pos = new Vector3(0, -ScreenHeightUnSafe / 2 + size.y / 2, defTopMaskPosZ);

            maskBottomTk2d.transform.localPosition = pos;
            maskBottomTk2d.depth = size.z;
            maskBottomTk2d.anchor = tk2dBaseSprite.Anchor.MiddleCenter;
            maskBottomTk2d.size = new Vector2(size.x, size.y);
            maskBottomTk2d.Build();
        }
	}

    /// <summary>
    /// Creates the top mask on first use, then sizes it over the top unsafe band and centres it
    /// there; isLesson selects depth 400 instead of 420.
    /// </summary>
    private static void SetTopMaskPos(bool isLesson)
	{
        if (maskTopTk2d == null)
		{
			GameObject o = new GameObject("oMaskTk2dTop");
			maskTopTk2d = o.AddComponent<tk2dUIMask>();
			maskTopTk2d.createBoxCollider = false;
		}
		Vector3 size = new Vector3(ScreenWidth + padding, unsafeAreaTopHeight, isLesson ? 400 : 420);
		Vector3 pos = new Vector3(0, ScreenHeightUnSafe / 2 - size.y / 2, defTopMaskPosZ);
		
        maskTopTk2d.transform.localPosition = pos;
		maskTopTk2d.depth = size.z;
		maskTopTk2d.anchor = tk2dBaseSprite.Anchor.MiddleCenter;
		maskTopTk2d.size = size;
		maskTopTk2d.Build();
	}

	/// <summary>
	/// Picks the font from the IsNewFont setting, applies its prefab and spacing, and recreates the
	/// home scene only if the font changed and a home scene exists.
	/// </summary>
	public static void InitFont()
	{
		// Read before the setter runs, because the setter overwrites both the field and
		// PlayerPrefs.
		string prevFont = CurrentFont;
		if (Settings.HasFlag(Settings.IsNewFont))
		{
			CurrentFont = "PequenaNeo";
		}
		else
		{
			CurrentFont = "NotoSans";
		}

		InitFontPref();

		if (prevFont != CurrentFont && HomeScene.isGameObject)
		{
			HomeScene.RecreateInstance();
		}
	}

	/// <summary>
	/// Maps the current font name to a text prefab and line spacings; unknown names fall back to
	/// TextUI with default spacing 1.
	/// </summary>
	public static void InitFontPref()
	{
		switch (CurrentFont)
		{
		case "NotoSans":
			_fontPrefabName = "TextUI";
			_defaultFontLineSpacing = 1f;
			_customFontLineSpacing = 0.95f;
			break;
		case "PequenaNeo":
			_fontPrefabName = "TextUINew";
			_defaultFontLineSpacing = 1.3f;
			_customFontLineSpacing = 1.05f;
			break;
		case "Siddhanta Unity":
			_fontPrefabName = "TextUiHindi";
			_defaultFontLineSpacing = 0.7f;
			_customFontLineSpacing = 0.7f;
			break;
		default:
			_fontPrefabName = "TextUI";
			_defaultFontLineSpacing = 1f;
			break;
		}
	}

	private static bool isTeacherMode;
	public static bool ShowMemPanel;
	protected static bool IsCalcBrushSize;
	protected static bool IsDrawLineUseCircles;

	/// <summary>
	/// The setter also persists the value as the TeacherMode setting; the getter reads only the
	/// field, which starts false.
	/// </summary>
	protected static bool IsTeacherMode
	{
		get
		{
			return isTeacherMode;
		}
		set
		{
			isTeacherMode = value;
			Settings.SetFlag(Settings.TeacherMode, value);
		}
	}

	/// <summary>
	/// Copies Settings and Features flags into the static mode fields; later Settings changes are
	/// not seen until it runs again. It only ever sets IsDisableDevPanel to true, never back to
	/// false.
	/// </summary>
	protected static void InitMode()
	{
		IsDisableBiblePanel = Settings.HasFlag(Settings.DisableBiblePanel);
		IsDisableHandHelper = Settings.HasFlag(Settings.DisableHandHelper);
		IsDemoMode = Settings.HasFlag(Settings.DemoMode);
		IsMovieMode = Settings.HasFlag(Settings.MovieMode);

		if (IsDemoMode || IsMovieMode)
		{
			IsDisableDevPanel = true;
		}

		// This mode turns off both the Bible panel and the dev panel.
		if (Settings.HasFlag(Settings.AdjmalMode))
		{
			IsDisableBiblePanel = IsDisableDevPanel = true;
		}

		ShowMemPanel = Settings.HasFlag(Settings.ShowMemPanel);
		IsCalcBrushSize = Settings.HasFlag(Settings.CalcBrushSize);
		IsDrawLineUseCircles = Settings.HasFlag(Settings.DrawLineUseCircles);
		isDisableLessonPurchase = Features.HasFlag("disableLessonPurchase");
	}

	/// <summary>
	/// After switching, the player's button shows Music in mode 0, otherwise Pause while playing
	/// and Play while stopped.
	/// </summary>
	public static void SwitchMusicPlayback(bool isSwOn, bool fromLesson = true)
	{
		backgrdMusicController.SwitchPlayback(isSwOn, fromLesson);
		if (backgrdMusicController.mediaPlayer != null)
		{
			backgrdMusicController.mediaPlayer.PlayButtonType = backgrdMusicController.mediaPlayer.Mode == 0
				? ButtonTypes.Music
				: (isSwOn ? ButtonTypes.Pause : ButtonTypes.Play);
		}
	}

	/// <summary>
	/// Creates the background once, 2 units larger than the designed width and the full unsafe
	/// height, then only re-shows it. Y is -objectsPosYoffset to cancel the content root's shift,
	/// so the background stays centred on the whole screen.
	/// </summary>
	public static void LoadHomeBackground()
	{
		if (!AppConfig.isShowHomeBackGrd)
		{
			return;
		}

		if (homeBackgroundObj == null)
		{
			Vector2 size = new Vector2(ScreenWidth + 2, ScreenHeightUnSafe + 2);
			homeBackgroundObj = SunSprite.CreateSpriteFromCollection("HomeBackground", objectsTrf, size, "FrameCollection", "wooden_back_opt",
				false, false, 0f, 1f, TaskUtils.Anchor.MiddleCenter, false);
			homeBackgroundObj.Size = size;
		}
		else
		{
			homeBackgroundObj.gameObject.SetActive(true);
		}

		homeBackgroundObj.transform.localPosition = new Vector3(0, -objectsPosYoffset, 5);
	}

	public static void UnloadHomeBackground()
	{
		if (homeBackgroundObj != null)
		{
			TaskUtils.DestroyTrf(homeBackgroundObj.transform, false);
			homeBackgroundObj = null;
		}
	}
	
	/// <summary>
	/// false removes both side bars. true sizes each bar to half the gap between full and designed
	/// width plus 4 × padding, e.g. widths 1600 and 675 with padding 11.25 give 462.5 + 45 = 507.5.
	/// Gaps of 0.1 units or less make no bars, and a default Color becomes black.
	/// </summary>
	protected static void SetSideOverlays(bool enable, Color overlayColor = default(Color))
	{
		if (!enable)
		{
			if (leftOverlaySpr != null)
			{
				TaskUtils.DestroyTrf(leftOverlaySpr.transform, false);
				leftOverlaySpr = null;
			}

			if (rightOverlaySpr != null)
			{
				TaskUtils.DestroyTrf(rightOverlaySpr.transform, false);
				rightOverlaySpr = null;
			}
		}
		else
		{
			if (overlayColor == default(Color)) {
				overlayColor = Color.black;
			}
			
			float sideBarsWidth = (ScreenWidthUnSafe - ScreenWidth) * 0.5f;
			if (sideBarsWidth > 0.1f)
			{
				sideBarsWidth += padding * 4;
				Vector2 size = new Vector2(sideBarsWidth, ScreenHeight + padding);

				// Both bars are created together, so checking the left one tells whether the right
				// one exists.
				if (leftOverlaySpr == null)
				{
					leftOverlaySpr = TaskUtils.CreateOverlay(null, size, overlayColor, "LeftOverlay", true, true);
					rightOverlaySpr= TaskUtils.CreateOverlay(null, size, overlayColor, "RightOverlay", true, true);
				}
				else
				{
					leftOverlaySpr.Size = size;
					rightOverlaySpr.Size = size;
				}
				leftOverlaySpr.transform.localPosition = new Vector3(-ScreenWidth / 2 - size.x * 0.5f, 0, unSafePosZ);
				rightOverlaySpr.transform.localPosition = new Vector3(ScreenWidth / 2 + size.x * 0.5f, 0, unSafePosZ);
			}
		}
	}
	
	/// <summary>
	/// Tears down and rebuilds the visible scenes after a layout change. Language and activation
	/// scenes just get a new hidden home scene. Otherwise it records a link to the current lesson
	/// and task, destroys panels and scenes, and then follows that link or rebuilds the scene the
	/// user was in.
	/// </summary>
	private static void ReCreateOnResize() 
	{
		if (LangSelectionScene.IsInstance || ActivationCodeScene.IsInstance)
		{
			HomeScene.DestroyInstance();
			LoadHome(false, false);
			HomeScene.HideScene(true);

			if (Settings.DeveloperMode)
			{
				DevPanel.DestroyInstance();
				DevPanel.Instance.CreatePanel();
			}
			return;
		}
		
        string path = null; 
        if (_LessonScene != null && _LessonScene.lesson != null)
        {
            // A path is built for ordinary lessons and for the music system lesson; with
            // difficulty 0, lesson 12 and task 3 it ends in /level1/12/3, since the level number
            // is one-based.
            if (!_LessonScene.lesson.isSystem || _LessonScene.lesson.number == Lesson.systemScene2LessonsMap[SystemLesson.MusicScene].number)
            {
                path = "#";
                path += "/" + Settings.LanguageFullCode;
                path += "/level" + (Settings.LevelOfDifficulty + 1);
                path += "/" + _LessonScene.lesson.number;

                TaskScript currentTaskScript = _LessonScene.GetCurrentTaskScript();
                if (currentTaskScript != null && currentTaskScript.CurrentTask != null)
                {
                    path += "/" + currentTaskScript.CurrentTask.taskId;
                }
            }
        }

        // The users-scene state and its activation code are captured before that scene is
        // destroyed below.
        bool isUserScene = UsersScene.IsInstance;
        bool is2UsersState = UsersScene.GetSceneMode == UsersScene.SceneMode.UserSelect;
        string actCode = isUserScene ? Settings.UserCode : String.Empty;
        if (isUserScene && string.IsNullOrEmpty(actCode))
            actCode = UsersScene.Instance.actCodeForSet;

        mainScript.CleanScene(isUserScene ? UsersScene.objName : null);
		StarScorePanel.Instance.SetVisibilityMode(1);
		DiamondScorePanel.Instance.SetVisibilityMode(1);
		
		DiamondScorePanel.DestroyInstance();
		StarScorePanel.DestroyInstance();
		UsersScene.DestroyInstance();
		HomeScene.DestroyInstance();

		UnloadHomeBackground();
        DevPanel.DestroyInstance();

        // Captured before the age scene is destroyed, so the branch below can restore it.
        bool ageSelectionScene = AgeSelectionScene.IsInstance;
        AgeSelectionScene.DestroyInstance();
		
        if (String.IsNullOrEmpty(path))
		{
            // With no lesson path, users with age below 1 go to the users scene or the age scene;
            // otherwise the previous users scene, age scene or home is rebuilt.
            if (Settings.UserAge < 1)
            {
                // The users scene is shown only with an activation code, the age selector enabled
                // and the language confirmed; otherwise home is built hidden beneath the age
                // scene.
                if (!string.IsNullOrEmpty(actCode) && AppConfig.EnableAgeSelector && PlayerPrefs.GetInt("IsLanguageConfirmed") > 0)
                    LoadUsersScene(actCode, false);
                else
                {
					SetFlavorFrame(-1);
                    LoadHome(false, false);
                    HomeScene.HideScene(true);
                    LoadAgeScene(true);
                }
            }
            else if (isUserScene && !String.IsNullOrEmpty(actCode))
			{
				SetFlavorFrame(-1);
				LoadHome(false, false);
                HomeScene.HideScene(true);
                LoadUsersScene(actCode, !is2UsersState);
            }
			else if (ageSelectionScene)
			{
                LoadHome(false, true);
                LoadAgeScene();
            }
			else
			{
				LoadHome(false, true);
			}
        }
		else
		{
			// Special code to avoid re-creation of the stars scene.
			StarScorePanel.Instance.SetTopBarPosition(false);
			StarScorePanel.Instance.ForceHidePanel();
			StarScorePanel.Instance.SetFullHiddenMode(true);
			StarScorePanel.Instance.SetTopBarPosition(true);
			// Follows the saved path instead of rebuilding home, returning to the same lesson and
			// task.
			deepLinkCtrl.Goto(path, false, false, true);
		}
		
		// The dev panel was destroyed above, so it is recreated last.
		if (Settings.DeveloperMode)
		{
            DevPanel.Instance.CreatePanel();
        }
	}
	
	private static SunSprite topOverlaySpr;
	private static SunSprite bottomOverlaySpr;
	private static SunSprite leftOverlaySpr;
	private static SunSprite rightOverlaySpr;

	private static GameObject oStarsEffect;
	/// <summary>
	/// While true, the 3-second timer in EffectStarsFlyCo stops advancing.
	/// </summary>
	private bool pauseEffectCorotine;
	protected Coroutine EffectTaskCoroutine;
	private CustomParticles customParticles;

	public static GameObject textSceneObj;

	/// <summary>
	/// Pauses or resumes both the particles and the DOTween tweens on the stars' transform; does
	/// nothing when no effect exists. It does not change pauseEffectCorotine, so the coroutine's
	/// timer is unaffected.
	/// </summary>
	public void DoPauseEffects(bool value)
	{
		if (oStarsEffect == null)
		{
			return;
		}

		if (value)
		{
			if (customParticles != null)
			{
				customParticles.Stop();
			}
			oStarsEffect.transform.DOPause();
			return;
		}

		if (customParticles != null)
		{
			customParticles.Play();
		}
		oStarsEffect.transform.DOPlay();
	}

	/// <summary>
	/// Stops the coroutine stored in EffectTaskCoroutine, kills the tweens without completing them,
	/// and destroys the stars object; Unity's null check reports it as null once the destroy takes
	/// effect.
	/// </summary>
	public void DoStopEffects()
	{
		if (EffectTaskCoroutine != null)
		{
			StopCoroutine(EffectTaskCoroutine);
		}

		if (oStarsEffect != null)
		{
			oStarsEffect.transform.DOKill(false);
			Destroy(oStarsEffect);
		}
	}

	/// <summary>
	/// Creates particles under parentTransf (or the main script), plays the finish sound, waits
	/// 0.05 s, flies the stars across for 2.5 s, waits for 3 s of unpaused time, then destroys them
	/// and calls back true. If the effect is gone by then, the callback gets false; if the
	/// particles vanish during the first wait, it ends without a callback.
	/// </summary>
	public IEnumerator EffectStarsFlyCo(Transform parentTransf, EffectCallback callback = null)
	{
		customParticles = CustomParticles.CreateInstance(parentTransf != null ? parentTransf : mainScript.transform, "Textures/star");
		oStarsEffect = customParticles.gameObject;
		customParticles.PresetHorizontalFlyingStars();
		soundControl.PlayNewAudioOnce(soundControl.lessonFinishedClip);

		yield return new WaitForSeconds(0.05f);

		if (customParticles == null)
		{
			yield break;
		}

		// Starts 50 units left of the designed area's left edge and moves to X = ScreenWidth, past
		// the right edge; with width 675 that is from -387.5 to 675.
		oStarsEffect.transform.position = new Vector3(-ScreenWidth / 2 - 50, 0, -450);
		customParticles.Play();
		oStarsEffect.transform.DOMove(new Vector3(ScreenWidth, 0, -450), 2.5f, false);

		float elapsedTime = 0f;
		while (true)
		{
			if (!pauseEffectCorotine)
			{
				elapsedTime += Time.deltaTime;
			}

			if (elapsedTime >= 3f)
			{
				break;
			}

			yield return null;
		}

		if (oStarsEffect == null)
		{
			if (callback != null)
			{
				callback(false);
			}
			yield break;
		}

		customParticles.Stop();
		Destroy(oStarsEffect);

		if (callback != null)
		{
			callback(true);
		}
	}

	public static float GetPadding()
	{
		return padding;
	}

	public static float GetNaviBarHeight()
	{
		return NaviBarHeight;
	}

	// РАСЧИТОВАТЬ НУЖНУЮ ВЫСОТУ НАВИГАЦИОННОЙ ПАНЕЛИ
	public static float NaviBarHeight
	{
		get
		{
			float result = ScreenHeight * 0.08f;	

			return result;
		}
	}
	
	/// <summary>
	/// Y of the navi bar's top edge relative to screen centre, e.g. ScreenHeight 900 gives -450 +
	/// 72 = -378.
	/// </summary>
	protected static float NaviBarTopYPos
	{
		get
		{
			return -ScreenHeight * 0.5f + NaviBarHeight;
		}
	}
	
	/// <summary>
	/// With auto-rotation allowed for all, lock requests are ignored. Otherwise true enables
	/// auto-rotation and false locks to portrait, or to LandscapeLeft with forceLandscape;
	/// forceLandscape has no effect when value is true.
	/// </summary>
	public static void SetScreenAutoRotation(bool value = true, bool forceLandscape = false)
	{
		if (isAutoRotationAllowedForAll && !value) 
		{
			return;
		}

		ScreenOrientation currentOrientation = forceLandscape ? ScreenOrientation.LandscapeLeft : ScreenOrientation.Portrait;

		Screen.orientation = value ? ScreenOrientation.AutoRotation : currentOrientation;
	}

    /// <summary>
    /// Always registers and shows the home scene and clears any jump target. Only with clearScenes
    /// does it stop voice-over, clean and refresh scenes, end the loading state, maybe show a
    /// system scene, and run the user-name and chat checks.
    /// </summary>
    public static void LoadHome(bool forceNotShowSysScene = false, bool clearScenes = true)
    {
        ScenesCtrl.SetUpSceneAndSendEvent(ScenesCtrl.SceneEnum.HomeScene, false);
        
        bool wasSystemLesson = false;
        if (clearScenes)
        {
            if (voiceOverAudio)
                voiceOverAudio.StopAudio();
            // Read before CleanScene, which may remove the lesson scene.
            Lesson prevLesson = _LessonScene != null ? _LessonScene.lesson : null;
            wasSystemLesson = prevLesson != null && prevLesson.isSystem;

            mainScript.CleanScene();
            HomeScene.MaybeRefreshLessons(false);
        }

        // A pending jump to a specific lesson and task is reset here.
        if (mainScript.jumpToLessonNo > 0 && mainScript.jumpToTaskId >= 0)
        {
            mainScript.jumpToLessonNo = 0;
            mainScript.jumpToTaskId = 0;
            Debug.Log("Done showing specific task, showing home screen.");
        }

        HomeScene.HideScene(false);
		if (clearScenes)
        {
            StopLoadingProcess(); 

            // The || short-circuits, so MaybeShowSystemScene runs only when neither
            // forceNotShowSysScene nor wasSystemLesson is true; assets are unloaded only when no
            // system scene was shown.
            if (forceNotShowSysScene || wasSystemLesson || !mainScript.MaybeShowSystemScene())
            {
                if (unloadUnusedAssetsNewMode)
                {
                    Resources.UnloadUnusedAssets();
                }
            }

            if (User.IsUserVELVATIX)
            {
                if (User.DisplayUserName)
                {
                    User.ShowUserName(HomeScene.Instance.BottomBar.transform);
                }

                User.ForceUploadPrefs();
            }

            HomeScene.Instance.CheckNewChatMessages();
        }
	}

	/// <summary>
	/// Ordinary lessons destroy the home scene unless KeepHomeScene is set; system lessons and
	/// KeepHomeScene only hide it. A full garbage collection with pending finalizers runs before
	/// the lesson scene is created.
	/// </summary>
	public static void LoadLesson(int lessonNumber, bool isSysLesson = false)
	{
		if (!isSysLesson && !Settings.HasFlag(Settings.KeepHomeScene))
		{
			HomeScene.DestroyInstance();
		}
		else
		{
			HomeScene.HideScene(true);
		}
		mainScript.CleanScene();
		
		GC.Collect();
        GC.WaitForPendingFinalizers();
		
		LessonScene.CreateInstance(oObjects.transform, lessonNumber);

        ButtonS diaBt = DiamondScorePanel.Instance.gameObject.GetComponent<ButtonS>();
        if (diaBt != null)
            diaBt.IsPaused = true;
        
		// Only ordinary lessons register here; if the last scene wasn't home, it is unset first so
		// the lesson replaces it.
		if (!isSysLesson)
		{
            if (ScenesCtrl.LastActiveScene != ScenesCtrl.SceneEnum.HomeScene)
                ScenesCtrl.UnsetSceneAndReturnToPrevious();
            ScenesCtrl.SetUpSceneAndSendEvent(ScenesCtrl.SceneEnum.LessonScene);
		}
	}

    // Settings and Developer mode /////////////////////////////////////////////
    public static void LoadSettings(bool developerMode = false)
	{
        // A home background that was hidden is shown again behind the settings scene.
        if (homeBackgroundObj != null && !homeBackgroundObj.gameObject.activeSelf)
            homeBackgroundObj.gameObject.SetActive(true);

        // Does nothing when mainScript is not set.
        if (mainScript != null)
        {
            ScenesCtrl.SetUpSceneAndSendEvent(developerMode ? ScenesCtrl.SceneEnum.DeveloperSettingsScene : ScenesCtrl.SceneEnum.SettingsScene);
            if (AppConfig.EnableHomeSceneBorder) {
                SetFlavorFrame(settingsScenePosZ - padding * 0.8f);
            }
            mainScript.CleanScene();
            HomeScene.HideScene(true);

            // Developer mode loads the Console prefab in place of the settings scene.
            if (developerMode) {
                GameObject item = (GameObject)GameObject.Instantiate(Resources.Load("Prefabs/tk2d_1/Console"));
                item.name = "ConsoleScene";
            }
            else
            {
                SettingsScene.CreateSceneInstance(Localization.Translate("SettingsScene"));
            }
		}
	}
	
	public static void LoadInfoScene()
	{
        ScenesCtrl.SetUpSceneAndSendEvent(ScenesCtrl.SceneEnum.InfoScene);
		mainScript.CleanScene();
		HomeScene.HideScene(true);
        
        InfoScene.CreateSceneInstance(Localization.Translate("InfoScene"));
	}
	
	/// <summary>
	/// Only one text scene is tracked: an existing one is destroyed before the new one is stored in
	/// textSceneObj.
	/// </summary>
	public static void LoadHowToPlay()
	{
		ScenesCtrl.SetUpSceneAndSendEvent(ScenesCtrl.SceneEnum.HowToPlay);
		
		if (textSceneObj != null)
		{
			Destroy(textSceneObj);
		}
		
		HomeScene.HideScene(true);
		textSceneObj = TextScene.CreateTextScene("HowToPlayScene", Localization.Translate("HowToPlay"), 
			Localization.ArrayTranslate("InfoLessonsText"), 36).gameObject;		
	}
	
	public static void LoadAbout()
	{
        ScenesCtrl.SetUpSceneAndSendEvent(ScenesCtrl.SceneEnum.AboutScene);

        if (textSceneObj != null)
		{
			Destroy(textSceneObj);
		}
		
		textSceneObj = TextScene.CreateTextScene("AboutScene", Localization.Translate("About"), 
            Localization.ArrayTranslate("AboutLessonsText"), 36).gameObject;
	}

    
	public static void LoadAgeScene(bool cleanScene = true)
	{
        ScenesCtrl.SetUpSceneAndSendEvent(ScenesCtrl.SceneEnum.AgeSelectionScene);
        HomeScene.HideScene(true);

		if (cleanScene)
		{
			mainScript.CleanScene();
        }
        
        AgeSelectionScene.CreateInstance();
	}
	
	/// <summary>
	/// No-op when a users scene already exists, so repeated calls don't stack scenes.
	/// </summary>
	public static void LoadUsersScene(string userActCode, bool forceShowClasses = false, bool stopAllDnld = true)
	{
		if (!UsersScene.IsInstance)
		{
			HomeScene.HideScene(true);
			ScenesCtrl.SetUpSceneAndSendEvent(ScenesCtrl.SceneEnum.UsersScene, false);
			UsersScene.CreateSceneAndInit(userActCode, forceShowClasses, stopAllDnld);
		}
	}
	
	/// <summary>
	/// The custom background is used only when the config allows it and isOldBgrd is true.
	/// </summary>
	public static LangSelectionScene LoadLanguageScene(GameObject parent = null, bool isOldBgrd = true)
	{
		ScenesCtrl.SetUpSceneAndSendEvent(ScenesCtrl.SceneEnum.LangScene);

        HomeScene.HideScene(true);
		mainScript.CleanScene(parent != null ? parent.name : null);

        return LangSelectionScene.CreateSceneInstance(parent, AppConfig.isCustomBackGrdForSomeScene && isOldBgrd);
	}

	public static void LoadAvatarsScene()
	{
        ScenesCtrl.SetUpSceneAndSendEvent(ScenesCtrl.SceneEnum.AvatarsScene);
		HomeScene.HideScene(true);
		mainScript.CleanScene();
        AvatarsScene.Instance.InitScene();
	}

	protected static void LoadChatScene()
	{
		ScenesCtrl.SetUpSceneAndSendEvent(ScenesCtrl.SceneEnum.ChatList);
		HomeScene.HideScene(true);
		mainScript.CleanScene();
		ChatView.CreateScene(ChatView.Flag.Default);
	}

	/// <summary>
	/// Any existing activation scene is destroyed first, so one instance remains.
	/// </summary>
	public static void LoadActivationCodeScene(bool isUserInfo = true, int sceneStartNum = 1)
	{
        ScenesCtrl.SetUpSceneAndSendEvent(ScenesCtrl.SceneEnum.ActivationCodeScene);
        ActivationCodeScene.DestroyInstance();	
		HomeScene.HideScene(true);
		mainScript.CleanScene();
		
		ActivationCodeScene.CreateInstance(isUserInfo, sceneStartNum);
	}
	
	public static void LoadShopScene()
	{
        HomeScene.HideScene(true);
		LoadSystemScene(SystemLesson.Shop);
	}
	
	/// <summary>
	/// Share and rate run the same system-scene path; isRateAppQuestion tells them apart.
	/// </summary>
	public static void LoadShareScene()
	{
        HomeScene.HideScene(true);
		mainScript.isRateAppQuestion = false;
		LoadSystemScene(SystemLesson.ShareScene);
	}
	
	public static void LoadRateScene()
	{
        HomeScene.HideScene(true);
		mainScript.isRateAppQuestion = true;
		LoadSystemScene(SystemLesson.RateScene);
	}

	public static void LoadWelcomeScene()
	{
        HomeScene.HideScene(true);
		LoadSystemScene(SystemLesson.WelcomeScene);
	}

    public static void LoadNotifyScene()
	{
        HomeScene.HideScene(true);
		LoadSystemScene(SystemLesson.NotifyScene);
    }

    public static void LoadPaperScene()
	{
        HomeScene.HideScene(true);
		LoadSystemScene(SystemLesson.PaperScene);
    }

    public static void LoadLabScene()
	{
        HomeScene.HideScene(true);
		LoadSystemScene(SystemLesson.LabScene);
    }

	/// <summary>
	/// Unlike LoadHowToPlay and LoadAbout, the result is not stored in textSceneObj.
	/// </summary>
	public static TextScene LoadTextScene(ScenesCtrl.SceneEnum nameScene, string titleStr, ArrayList infoItems, int fontSize = 36, float verticalStep = 0, bool isSearch = false)
	{
        ScenesCtrl.SetUpSceneAndSendEvent(nameScene);
		return TextScene.CreateTextScene(nameScene.ToString(), titleStr, infoItems, fontSize, verticalStep, isSearch);
	}
	
	/// <summary>
	/// When the scene is ready it navigates by link and registers it, returning false if no task is
	/// mapped. Otherwise it logs a warning, loads home without a system-scene prompt and returns
	/// false; developer mode adds a network message when the task is known but not downloaded, or a
	/// message box otherwise.
	/// </summary>
	private static bool LoadSystemScene(SystemLesson sceneName)
	{
		if (Lesson.IsSystemSceneReady(sceneName))
		{
            if (LoadSystemSceneImmediate(sceneName))
            {
                if (ScenesCtrl.LastActiveScene != ScenesCtrl.SceneEnum.HomeScene)
                    ScenesCtrl.UnsetSceneAndReturnToPrevious();
                ScenesCtrl.SetUpSceneAndSendEvent(sceneName, false); // Note: system lessons don't send Firebase event
                return true;
            }
            return false;
		}
		
        string msg = "Scene " + sceneName.ToString() + " doesn't exist in " + Settings.Language + " language";
        Dbg.LogDevWarning(msg, "not exist", "sysLesson"); // Note: system lessons don't send Firebase event

        LoadHome(true);
		if (Settings.DeveloperMode)
		{
			if (Lesson.systemTaskDic.ContainsKey(sceneName) && !Lesson.IsSystemSceneDownloaded(sceneName))
			{
			    DownloadScript.DownloadFailedCheckNetworkMessage(msg, true); // true - check network						
			}
			else
			{
				MessageBox.Show(msg, "System scene");
			}
		}
		return false;
	}
	
	/// <summary>
	/// Builds the link from the scene's language and mapped task id, e.g. lang xx and task 42 give
	/// #/xx/level/42, with no level number after level, unlike the paths in ReCreateOnResize.
	/// </summary>
	private static bool LoadSystemSceneImmediate(SystemLesson sceneName)
	{
		if (Lesson.systemTaskDic.ContainsKey(sceneName))
		{
			string lang = Lesson.systemScene2LessonsMap[sceneName].language;
			string link = "#" + "/" + lang + "/level" + "/" + Lesson.systemTaskDic[sceneName];
            deepLinkCtrl.Goto(link, true, false, false);
            return true;
		}
		
		return false;
	}

    ////////////////

    public static void ShowLoadingIndicatorSimple()
	{
		mainScript.ShowLoadingIndicatorSimple();
	}

	/// <summary>
	/// Tolerates a missing mainScript, unlike ShowLoadingIndicatorSimple.
	/// </summary>
	public static void HideLoadingIndicatorSimple() 
	{
        if (mainScript != null)
        {
            mainScript.HideLoadingIndicatorSimple();
        }
	}

	/// <summary>
	/// isLoadingProcess is a plain flag; LoadHome clears it through StopLoadingProcess.
	/// </summary>
	public static void ActivateLoadingProcess()
	{
		isLoadingProcess = true;
	}

	public static void StopLoadingProcess()
	{
		isLoadingProcess = false;
    }

    public static void HideLoadingIndicator()
	{
        LoadingProgress.Instance.Diactivate();
	}

	public static void ShowWaitingIndicator()
	{
		DBUtils.ShowWaitingSprite();
	}

	public static bool IsActiveWaitingIndicator
	{
		get { return DBUtils.IsActiveWaitingSprite; }
	}

	public static void HideWaitingIndicator(bool soft = true)
	{
		DBUtils.HideWaitingSprite(soft);
	}

    public static void LogLowMemoryEvent(string scene)
    {
        Dbg.LogDevWarning(scene + ": Low memory! " + DevProfiling.GetRamMaxMinShortString(),
                          "LowMemory", scene, true);
    }

    public enum AchievementsIds
    {
        FirstHintUsed,
        PieceOfCake,
        Rookie,
        Pro,
        Expert,
        AlarmClock,
        Diamonds3000,
        Stars500,
        ReadBible,
        Painter,
        SectionIntro,
        SectionEaster,
        SectionChristmas,
        ShareApp,
        View3AnimCams,
        View10AnimCams,
        CrosswordMaster,
        AnotherSong,
        GoodMusicList,
        MusicLover,
        AnotherStory,
        GoodListener,
        StoryCollection,
        Level1Done,
        Level2Done,
        Level3Done,
        Level4Done,
        TwoInRow,
        ThreeInRow,
        WeekInRow,
        RepeatLesson,
        ImproveTask,
        Lock,
        Progress,
        Unknown
    }

    public enum ButtonColors
    {
        Red,
        RedDisabled,
        Blue,
        BlueDisabled,
        BlueDarked,
        BlueLight,
        Green,
        GreenDisabled,
        GreenLight,
        Yellow,
        YellowDisabled,
        Gray,
        Black,
        Brown,
        White,
        Pink,
        PinkL,
        Purple,
        BlueTransp,
        RedTransp,
        Default,
        Alternative
    }

    /// <summary>
    /// Order matters wherever values are cast to int, as buttonHor does with NoIcon.
    /// </summary>
    public enum ButtonTypes
    {
        Forward,
        Backward,
        Bible,
        Bin,
        Bug,
        Chat,
        CheckMark,
        CheckBox,
        Clean,
        Close,
        CloseApp,
        Download,
        EditPen,
        Feedback,
        Flag,
        FlagSolid,
        Gift,
        Group,
        GroupV,
        Group4,
        Hint,
        Home,
        Heart,
        Info,
        Key,
        List,
        ListSearch,
        Lock,
        Lock2,
        Music,
        MusicStore,
        Notify,
        Paper,
        Pause,
        Photo,
        Play,
        Question,
        Ru,
        Rate,
        Replay,
        Rewind,
        RewindBack,
        Send,
        Settings,
        ShareAndroid,
        StoryStore,
        ShareiOS,
        SoundOff,
        SoundOn,
        Up,
        UserBoy,
        UserGirl,
        BibleHint,
        NoIcon,
        CustomIcon,
        Achievement,
        Plus,
        Asterisk,
        Google,
        ForwardBigBlu,
        About,
        Rules,
        Shop,
        Donate,
        Loop,
        LoopOne,
        Shuffle,
        Next,
        Prev,
        Stop,
        PlusBold,
        Minus,
        Reply,
        UpArrow,
        FontSize,
        Stat,
        Star,
        FindLetter,
        Voiceover,
        Zoom,
        Teacher,
        SharePic,
        SaveToDisk,
        ContestGodKids
    }

    public enum DifficultySelectorColors
    {
        LevelBack,
        LevelText,
        LevelTextSelected,
        LevelTextDisabled,
        PanelText,
        PanelTextHighlighted,
        SwipeButton
    }

    public enum DirectionMode
    {
        None,
        Horizontal,
        Vertical,
        Both
    }

    /// <summary>
    /// EffectStarsFlyCo passes true when the effect ran to its end and false when it was removed
    /// before finishing.
    /// </summary>
    public delegate void EffectCallback(bool value);

    public enum NaviMode
    {
        None,
        Task,
        Pause,
        DoneQ,
        Done,
        LResult,
        LInfo,
        Video,
        LInfo_NoTasks,
        Play
    }

    public enum ScoreColors
    {
        Yellow,
        White,
        ColdGray
    }

    public enum ShowDoneMode
    {
        None,
        Default,
        DoneButtonClick,
        UpButtonClick,
        ThumbnailEffect
    }

    public enum CyvibexColors
    {
        Red,
        Blue,
        BlueLight,
        Green,
        Yellow,
        White,
        ShadeWhite,
        WhiteTransp,
        ColdGray,
        WarmGray,
        Black,
        DarkBlack,
        BlackTransp,
        Cyan,
        Brown,
        DarkBrown,
        BrownTransp,
        ColdBrown,
        WarmBrown,
        TextDefault,
        TextDark,
        TextAlternative,
        TextInverse,
        TextHeader,
        TextDisabled,
        DragHandle,
        ProgressIndicator,
        ProgressBack,
        DrawMenuDefault,
        DrawMenuDisabled,
        ThumbBorder,
        ThumbSelectedBorder,
        NaviButtonHighlight,
        ResultStarBorder,
        TaskDone,
        TaskUncovered,
        TaskClosed,
        TaskHighlight,
        PanelGradientStart,
        PanelGradientEnd,
        DefaultBackground,
        AchievementIconBack,
        InputTextDefaultBack,
        MediaIconTitle,
        MediaIconDescription,
        LSS_icon,
        LSS_border,
        LSS_selected,
        LSS_back,
        LSS_done,
        LSS_uncovered,
        LSS_selector,
        LSS_doneStar,
        LSS_doneStar4Kids,
        ThumbDownloaded,
        ThumbText,
        HeatCustom_5,
        Transparent,
        BtnShadow,
        ButtonBlueFace,
        Orange,
        OrangeS,
        DarkOrange,
        DarkGreen,
        GreenDk,
        VeryLightGreen,
        OverlayGreenBg,
        GreyBrown,
        Gray0,
        RedText,
        YellowText,
        LightYellow,
        MainUI,
        SelGlow
    }

    /// <summary>
    /// None is -1, so MusicScene starts at 0; values are keys into Lesson.systemTaskDic and
    /// systemScene2LessonsMap.
    /// </summary>
    public enum SystemLesson
    {
        None = -1,
        MusicScene = 0,
        VideoScene,
        DefaultMusic,
        ShareScene,
        WizardScene,
        UserInfo,
        RateScene,
        WelcomeScene,
        NotifyScene,
        EncourageScene,
        PaperScene,
        LabScene,
        StoryScene,
        Shop
    }

    public enum TransitionMode
    {
        None,
        ForceOverlay,
        Norm,
        GroupScore,
        Empty
    }
}
