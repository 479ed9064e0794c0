/*
 * Holds the app's settings as one shared set of static fields that any code can read or change at
 * run time. The field initializers give the starting values, and `Init` then overwrites a fixed
 * group of them, including the analytics key, notification switches, the activation-code and
 * language-scene flags, and the store link. `Init` also pushes values into `CyvibexController`,
 * sets up its colours and sets the default language. A flag that `Init` reads, such as
 * `isAdventureMode`, must be set before `Init` runs. A flag that `Init` assigns only keeps a new
 * value if the change is made after `Init`.
 */
using UnityEngine;
using Cyvibex.Common;

public static class AppConfig
{
	/// <summary>
	/// Only the declared order gives each member its numeric value, so adding members in the middle
	/// shifts any values stored as numbers.
	/// </summary>
	public enum LessonIconShape { Quad, HRect, MapPin, VRect }
	public enum Flavor { CyviBex, ElriRa, MTStories, BibleTime, CyviBex_ZH, PBSKIDS }

	public static LessonIconShape lessonIconShape = LessonIconShape.Quad;
	public static Flavor flavor = Flavor.CyviBex;

	/// <summary>
	/// `Init` resets this to empty, so any value set before `Init` is lost.
	/// </summary>
	public static string apiPathPart = string.Empty;

	public static string getAppUrl = string.Empty;
	public static int appStoreId = 0; // APP_STORE_ID

	// settings scene
	public static bool EnableHomeNaviGroupBtns = true;
	public static bool EnableShareButtons = true;
	public static bool EnableInfoButton = true;
	public static bool EnableAchievements = true;
	public static bool EnableFullBible = false;
	public static bool EnableChatList = true;
	public static bool EnableTeacherMode = true;
	public static bool EnablePaperCourseButton = true;
	public static bool EnableStandartNotificationsList = false;
	public static bool EnablePushNotification = false;
	public static bool EnableAgeSelector = true;
	public static bool EnableGiftCodes = true;
	public static bool GiftCodesOnlyFromSettings = false;
	public static bool EnableStore = true;
	public static bool EnableDifficultySelector = true;
	public static bool EnableLessonsListBtn = true;
	public static bool naviBarTransparent = false;
	public static bool disableABtest = false;
	public static bool isCheckForUpdateVersion = true;
	public static bool EnableAmplitude = true;

	/// <summary>
	/// Bools without an initializer start as false.
	/// </summary>
	public static bool forceShowOnlyTextHints;
	// Adds the Bible hint button to tasks that have no Bible hint of their own, whenever the lesson has Bible texts.
	public static bool forceOnNothingBiblePanel = true;
	public static bool collapseLessIconsByTag;
	public static bool simpleTagTitle;
	public static bool addLineForIconsTag;
	public static bool isTagHeaderHaveImage;


	/// <summary>
	/// Assigns every value unconditionally, so calling it again also undoes any run-time changes to
	/// the fields it sets.
	/// </summary>
	public static void Init()
	{
		// Both fields default to false in their declarations, so they are only on after `Init` has
		// run.
		isLessonsIndexesBtn = true;
		isShowSliderPermanently = true;

		apiPathPart = string.Empty;

		// The key depends on `Settings.DevApp` at the moment `Init` runs, so that setting must be
		// final first; until then `amplitudeApiKey` is empty.
		amplitudeApiKey = Settings.DevApp ? "AMPLITUDE_DEV_API_KEY" : "AMPLITUDE_PROD_API_KEY";

		// Overrides the declared default of false.
		EnableFullBible = true;
		isCustomBackGrdForSomeScene = true;
		isLangScene = true;
		isActivationCode = true;
		// Writes straight into the controller's static field, so a value set there before `Init`
		// is replaced with 5.
		CyvibexController.delayBeforeHighlightNaviButton = 5f;
		additionalAttentionToCheckMark = false;

		EnableStandartNotificationsList = true;
		EnablePushNotification = true;

		showResultStar = true;

		getAppUrl = "http://links.example/links?/#/";

		// Runs after the flags above are assigned, so anything it reads from this class already
		// sees the `Init` values.
		CyvibexController.InitColors();

		// `isAdventureMode` is read only here, so setting it after `Init` has no effect on
		// locking. The branch only ever turns locking on and never sets it back to false.
		if (isAdventureMode)
		{
			CyvibexController.IsLessonLockedMode = true;
		}

		// default
		SetDefaultLanguage();
	}

	/// <summary>
	/// Public so the language defaults can be restored on their own, without re-running the rest of
	/// `Init`; it sets the short code and the full code together.
	/// </summary>
	public static void SetDefaultLanguage()
	{
		Cyvibex.L10n.Localization.DefaultLanguage = "en";
		Cyvibex.L10n.Localization.DefaultLanguageFullCode = "en-us";
	}

	public static float loadingIndicatorPosY = 0.0f;

	public static bool isAvatarsScene = false;
	public static bool isLangScene = true;
	public static bool forceNotShowHintOnStart = false;

	public static bool EncourageNewMode = true;
	public static bool hideRewindButton = false;
	public static string splashExColor = "#ffffff";
	public static string cameraBgColor = "#000000";
	public static bool isActivationCode = false;
	public static bool isSubtitleBtn = true;
	public static bool isClickableBgInAnimStory = false;
	public static bool isForceAutoForwardWhenDone = true;
	public static bool additionalAttentionToCheckMark = false;
	public static bool detailedLessonRating = true;
	public static bool forceFinalizingTask = true;
	public static bool hintHelperBtnAnimOnly = false;
	public static bool showResultStar = true;
	public static bool isShowShopAdvert = false;
	public static bool EnableHomeSceneBorder = false;
	public static bool isShowHomeBackGrd = true;
	public static bool lessIconsInOneColumn = false;
	public static bool isTagHeaderHaveSubTitle = true;
	public static bool isTagHeaderRounded = false;
	public static bool isTagHaveUnfoldMark = false;
	public static bool isIconHaveFrame = true;
	public static bool colorFillIconProgress = false;
	public static bool disableExtScrollAreaInHome = false;
	/// <summary>
	/// `internal`, so only code in the same assembly can switch adventure mode on before `Init`.
	/// </summary>
	internal static bool isAdventureMode = false;


	internal static bool isZigZagPath = false;




	public static bool isBreakByBTCourse = false;
	public static bool isCustomBackGrdForSomeScene = false;

	// settings
	public static bool isSettingsSceneBackGrd = true;

	// settings
	public static bool isLogoTopAndBottomOnBackGrd = false;

	public static bool isNotSaveWrongResultInChooseAnswers = false;

	public static bool DisableFwdBtnUntilDoneSlideShow = false;

	// bonus tasks
	public static bool isBonusTasks = false;
	public static bool askRatingOnlyOnce = false;
	public static bool goHomeAfterBonusTask = false;

	public static string congratulationText = "Done";
	public static float lessonScreenTitleWidthPc = 100f;
	public static float lessonScreenTitleShiftYpc = 1f;

	public static bool lessonResultScreenClean = false;

	public static int tsvLengthThreshold = 10000;

	public static float animProgressVisibleHeight = 54.0f;
	public static float animProgressWidthCoef = 1.0f;

	public static bool notHideNaviPanelInAnimStory = false;

	public static string amplitudeApiKey = "";

	/// <summary>
	/// Both fields are false here, but `Init` sets them to true.
	/// </summary>
	public static bool isLessonsIndexesBtn = false;
	public static bool isShowSliderPermanently = false;

	public static bool AppPreloadedMode = false;
}
