using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using Cyvibex.L10n;
using Cyvibex.IO;
using Cyvibex.Utils;
using Cyvibex.Controllers;
using Cyvibex.Scenes;
using Cyvibex.Models.LessonParts;

namespace Cyvibex.Common
{
	public class Settings {
		public static float minGpuSetPixelsDelay { get { return PlayerPrefs.GetFloat("minGpuSetPixelsDelay", -1f); } set { PlayerPrefs.SetFloat("minGpuSetPixelsDelay", value); } }
		public static float minGpuReadPixelsDelay { get { return PlayerPrefs.GetFloat("minGpuReadPixelsDelay", -1f); } set { PlayerPrefs.SetFloat("minGpuReadPixelsDelay", value); } }
		public static bool isSlowGPU4ReadPixels { get { return (minGpuReadPixelsDelay > Features.minGpuSpeedForReadPixels); } }

		public static readonly string APP_VERSION_EASTER16_RELEASE = "2.0.56"; // #1028	Easter 2016 - release build #56
		public static readonly string APP_VERSION_CHRISTMAS16_PRERELEASE = "2.0.70"; // #2243	Christmas 2016 - pre-release build #70
		public static readonly string APP_VERSION_CHRISTMAS16_RELEASE = "2.0.80"; // #1441	Christmas 2016 - release build #80
		public static readonly string APP_VERSION_EASTER17_PRERELEASE = "2.0.92"; // #1382	Easter 2017 - pre-release build #92
		public static readonly string APP_VERSION_EASTER17_RELEASE = "2.0.124"; // #1790	Easter 2017 - release build #124
		public static readonly string APP_VERSION_CHRISTMAS17_RELEASE = "2.0.213"; // #3521	Christmas 2017 - release build #213
		public static readonly string APP_VERSION_EASTER18_RELEASE = "2.0.233"; // #2976	Easter 2018 - release build #233
		public static readonly string APP_VERSION_CHRISTMAS18_RELEASE = "2.0.288"; // #3428	Christmas 2018 - release build #288
        public static readonly string APP_VERSION_CHRISTMAS19_RELEASE = "2.0.450";  //  Christmas 2019 - release build #450
        public static readonly string APP_VERSION_CODE_IOS_RELEASE = "2.0.450.11";  //  for ios
        public static readonly string APP_VERSION = Application.version;
		public static readonly string BUILD_VERSION = PlatformAPIs.GetVersionCode();
		public static readonly string AppVersStr = "v." + APP_VERSION + (string.IsNullOrEmpty(BUILD_VERSION) || BUILD_VERSION == "0" ? string.Empty : "(" + BUILD_VERSION + ")");
		private static string _BestResolution;
		public static readonly int NEW_LESSON_VERSION = 4;
		private static LessonVersion appVersion_;

		public static float defaultDpi = 120;
		public static LessonVersion AppVersion
		{
			get {
				return appVersion_ ?? (appVersion_ = new LessonVersion(APP_VERSION));
			}
		}

		public static readonly string PRELOADED_KEY = "preloaded-assets-unpacked-19";
		public static bool isNeedDelayToUnloadAsset {
			get {
				if (SystemInfo.systemMemorySize <= 350) return true;
				return false;           
			}
		}

		public static bool isVerLessonNotify(string lessonMinAppVer)
		{
			bool notifyUpd = false;

			if (!string.IsNullOrEmpty(lessonMinAppVer))
			{
				LessonVersion appVersion = new LessonVersion();
				appVersion.UpdateFromVersionString(APP_VERSION);

				LessonVersion minAppVersion = new LessonVersion();
				minAppVersion.UpdateFromVersionString(lessonMinAppVer);

				LessonVersion maxAppVersion = new LessonVersion();
				maxAppVersion.UpdateFromVersionString((DevApp) ? Features.currentDevVersionString : Features.currentVersionString);

				notifyUpd = (appVersion.EqualsOrLessThan(minAppVersion) && !appVersion.Equals(minAppVersion) && 
				             maxAppVersion.EqualsOrLessThan(minAppVersion) && !maxAppVersion.Equals(minAppVersion)   );
			}
			
			return notifyUpd;
		}

		public static bool isMayUpdate()
		{
			LessonVersion appVersion = new LessonVersion();
			LessonVersion maxAppVersion = new LessonVersion();
			appVersion.UpdateFromVersionString(APP_VERSION);
			maxAppVersion.UpdateFromVersionString( (DevApp) ? Features.currentDevVersionString : Features.currentVersionString);
			return appVersion.EqualsOrLessThan(maxAppVersion) && !appVersion.Equals(maxAppVersion);
		}

		public static bool isMustUpdate()
		{
			LessonVersion appVersion = new LessonVersion();
			LessonVersion minAppVersion = new LessonVersion();
			LessonVersion exactAppVersion = new LessonVersion();
			appVersion.UpdateFromVersionString(APP_VERSION);
			minAppVersion.UpdateFromVersionString(Features.mustUpdateVersionString);
			exactAppVersion.UpdateFromVersionString(Features.mustUpdateVersExactlyString);

			if (User.IsUserVELVATIX)
				minAppVersion.UpdateFromVersionString(Features.mustUpdateVersionPbsString);

			return appVersion.EqualsOrLessThan(minAppVersion) || appVersion.Equals(exactAppVersion);
		}


		private static string playerRole;
		public static string PlayerRole
		{
			get
			{
				if(string.IsNullOrEmpty(playerRole))
				{
					playerRole = PlayerPrefs.GetString("PlayerRole", "child");
				}
				return playerRole;
			}
			set
			{
				playerRole = value;
				if(!string.IsNullOrEmpty(playerRole))
					PlayerPrefs.SetString("PlayerRole", playerRole);
			}
		}

		public static string LanguageFullCode
		{
			get { return Localization.ToFullCode(Language); }
		}

		private static string language;
		public static bool IsLanguageInit { get { return language == null; } }

		public static string Language
		{
			get
			{
				if (string.IsNullOrEmpty(language))
				{
					language = PlayerPrefs.GetString("language");
				}

				if (string.IsNullOrEmpty(language))
				{
					if (Localization.IsLanguagesInit)
					{
						language = Localization.FindClosestMatchingLanguage(Localization.GetSystemLanguage());
						PlayerPrefs.SetString("language", language);
						Localization.currentCultureInfo = Localization.GetSpecificCulture(language);
					}
					else 
					{
						return Localization.DefaultLanguage;
					}
				}

				return language;
			}
			set
			{
				if (Localization.IsLanguageAcceptable(value))
				{
					PlayerPrefs.SetString("language", value);
					language = value;
					Localization.currentCultureInfo = Localization.GetSpecificCulture(value);
				}
				else
				{
					Debug.LogWarning("Failed to set `" + value + "` as app language.");
				}
			}
		}


        public static bool IfLangNotAcceptableSwitchToDefault()
        {
            if(!Localization.IsLanguageAcceptable(Language))
            {
                switchToLanguage(Localization.DefaultLanguage);
                return true;
            }
            return false;
        }

		public static void switchToLanguage( string newLanguage, bool isInitScores = true)
		{
			if ( newLanguage == Language )
				return;

			Scores.SaveScoreJsonToLocal();
			
			const string eventName = "languageChanged";
			var eventParams = new Dictionary<string, object>();
			eventParams.Add("oldLanguage", Language);
			eventParams.Add("newLanguage", newLanguage);
			eventParams.Add("osLanguage", PlatformAPIs.getLocale());
			eventParams.Add("syslanguage", Localization.GetSystemLanguage());
			Main.SendEvent(eventName, eventParams);

			Language = newLanguage;
			EncourageData.ResetEncourageData();

			if (isInitScores)
			    Scores.InitTotalScores();

		    if (AutoTest)
		        Utils.AutoTest.OnChangeLanguage();

			Localization.SafeInit(newLanguage, "", 0);

			CyvibexController.mainScript.UpdateLocalizableTexts();
			CyvibexController.InitFont();

			DownloadLessonAssetsController.CancelAllDownloads(false); // previous language downloads are already not neede
			HomeScene.ClearPathForTagTs(); // need to re-download icons
			PreloadedAssetsUnpacked = false; // force preloaded assets unpack/download
			Storage.UnpackPreloaded(); // # 404 switch lang on landing page fail fix

			if (LessonIconController.iconOptimResolutionDnld.Count == 0) {
				Storage.DeSerealizeListInResult<string>(Storage.iconsFullResDnldFileName, Language, out LessonIconController.iconOptimResolutionDnld);
            }
        }

		public static int Level
		{
			get
			{
				int retLevel;
				try
				{
					retLevel = Convert.ToInt32(PlayerPrefs.GetString("level", "1"));
				}
				catch (FormatException error)
				{
					Debug.LogWarning("Level was saved not in correct format, error: “" + error.Message + "”.");
					PlayerPrefs.SetString("level", "1");
					retLevel = 1;
				}
				if (retLevel < 0 || retLevel > 4)
				{
					Debug.LogWarning("Level is not in correct range.");
					retLevel = 1;
				}
				return retLevel;
			}
			set
			{
				if (IsLevelAcceptable(value))
				{
					PlayerPrefs.SetString("level", value.ToString());
				}
				else
				{
					Debug.LogWarning("Only levels from 0 to 4 are allowed.");
				}
			}
		}

		public static bool IsLevelAcceptable (int level) {
			return level >= 0 && level <= 4;
		}

		public static bool isTemporarySetUniversalLevel = false;
		public static bool ShowUniversalLevel { get { return DeveloperMode || isTemporarySetUniversalLevel; } }
		public static bool IsUniversalLevel { get { return ShowUniversalLevel && LevelOfDifficulty == (Features.difficultyLevelsWithUniversal - 1); } }

		public static int GetLevelOfDifficultyFromAge(int age) {
			int level = 0;
			if (Features.levelMaxAge != null && Features.levelMaxAge.Length >= 1) {
				for (; level < Mathf.Min(Features.difficultyLevels, Features.levelMaxAge.Length); level++) {
					if (age <= Features.levelMaxAge[level])
						break;
				}
			}

			if (!ShowUniversalLevel) {
				level = level >= Features.difficultyLevels ? Features.difficultyLevels - 1 : level;
            }
			return level;
		}

		public static int GetAgeFromLevelOfDifficulty(int level) {
			int age = userAge;
			if (Features.levelMaxAge != null && Features.levelMaxAge.Length >= 1) {
				for (int i = 0; i < Features.levelMaxAge.Length; i++) {
					if (level == i) {
						int max = Features.levelMaxAge[i];
						age = Mathf.CeilToInt(((i > 0 ? Features.levelMaxAge[i - 1] : 3) + max) / 2f);
						break;
					}
				}
			}
            return age;
		}


		private static int userAge = 0;
		public static string UserAgeString
		{
			get
			{
				string s = PlayerPrefs.GetString("age");
				int.TryParse(s.Replace("+", string.Empty), out userAge);
				return s;
			}

			set
			{
				PlayerPrefs.SetString("age", value);
				int.TryParse(value.Replace("+", string.Empty), out userAge);
			}
		}

		public static int UserAge { get { return userAge >= 0 ? userAge : 0; } }

		public static string OneSignalUserId
		{
			get { return PlayerPrefs.GetString("oneSignalUserId"); }
			set { PlayerPrefs.SetString("oneSignalUserId", value); }
		}

		public static string AvatarDef
		{
			get { return PlayerPrefs.GetString("AvatarDef"); }
			set { PlayerPrefs.SetString("AvatarDef", value); }
		}

		public static string Avatar
		{
			get { return PlayerPrefs.GetString("Avatar"); }
			set { PlayerPrefs.SetString("Avatar", value); }
		}


		public static string PartnerId
		{
			get { return PlayerPrefs.GetString("partnerSplashId", string.Empty); }
			set { PlayerPrefs.SetString("partnerSplashId", value); }
		}


		public static bool IsSplashTsNew
		{
			get { return (PlayerPrefs.GetInt("newSplashTs", 0) == 1); }
			set { PlayerPrefs.SetInt("newSplashTs", value ? 1 : 0); }
		}


		public static string PartnerSplashTs
		{
			get { return PlayerPrefs.GetString("partnerSplashTs", string.Empty); }
			set { PlayerPrefs.SetString("partnerSplashTs", value); }
		}

		public const int UserNotifyTimeNotYetSet = -1; // notifyMinute value, means it wasn't actually set yet, so the user never saw the dialog
		public const int UserNotifyTimeSetToNever = -2; // notifyMinute value, means user explicitly wants never to receive notifications


		public static int UserNotifyHour
		{
			get 
			{
                int notifyMin = UserNotifyMinute;
                return (notifyMin >= 0 ? (notifyMin + 29)/60 : notifyMin); // round by adding 29 min 
            }
			
			set { UserNotifyMinute = (value < 0 ? value : value * 60); }
		}

		public static int UserNotifyMinute // an absolute notification time, in min.
		{
			get { return PlayerPrefs.GetInt("notifyMinute", UserNotifyTimeNotYetSet); }
			set { PlayerPrefs.SetInt("notifyMinute", value); }
		}

		public static long UserNotifyTimeActuallySetSecUtc // notification time the user has actually set to i.e. while scheduling for next notifications
		{
			get { return PlayerPrefs.GetInt("notifyTimeActuallySetSecUtc", UserNotifyTimeNotYetSet); } // UTC seconds
            set { PlayerPrefs.SetInt("notifyTimeActuallySetSecUtc", (int)value); }
		}

		public static int NotifyCount
		{
			get { return PlayerPrefs.GetInt("notifyCount"); }
			set { PlayerPrefs.SetInt("notifyCount", value); }
		}

		public static int UniversalNotifyNum // MayBeIndex -2 = notification is not supported (so don't bother marking last seen Universal one, as well as for unreleased lessons),
											// -1 = notification is supported, but we don't want to notify/remind about any of them,
											// 0 = notification is supported, lets number Universal notifications as 0,1,2,...6(max). MayBeIndex + 3(Lesson.UniversalMainNum) constitute # notification id
		{
			get { return PlayerPrefs.GetInt("universalNotifyNum", 0); }		// -2 = no notifyable lesson of Universal type is available yet
			set { PlayerPrefs.SetInt("universalNotifyNum", value); }		// e.g. such notifications were not marked or new notifications will not be marked with this num at all
		}

		public static int BackgroundAudioTs
		{
			get { return PlayerPrefs.GetInt("bgAudioTs", 0); }
			set { PlayerPrefs.SetInt("bgAudioTs", value); }
		}

		public static string BackgroundDefAudioForUpdate
		{
			get { return PlayerPrefs.GetString("bgAudioUpd", string.Empty); }
		    set { PlayerPrefs.SetString("bgAudioUpd", value); }
		}

		public static int BackgroundAudioListMode
		{
			get { return PlayerPrefs.GetInt("bgAudioListMode", 0); }
			set { PlayerPrefs.SetInt("bgAudioListMode", value); }
		}

		public static string BackgroundAudioPlayList
		{
			get { return PlayerPrefs.GetString("bgAudioPlayList", string.Empty); }
		    set { PlayerPrefs.SetString("bgAudioPlayList", value); }
		}

		public static float BackgroundAudioTime
		{
			get { return PlayerPrefs.GetFloat("bgAudioTime", 0); }
			set { PlayerPrefs.SetFloat("bgAudioTime", value); }
		}

		public static long WelcomeShownTimeSecUtc // when the welcome or activation dlg was successfully shown last time
		{
            get { return PlayerPrefs.GetInt("welcomeShownTimeSecUtc", -1); }
            set { PlayerPrefs.SetInt("welcomeShownTimeSecUtc", (int)value); }
		}

		public static long WelcomeRewardAcceptedTimeSecUtc // when the welcome (not necessarily activation) and/or reward was accepted last time by the user (now wait 24 hours to show it again)
		{
			get { return PlayerPrefs.GetInt("welcomeRewardAcceptedTimeSecUtc", -1); }
			set { PlayerPrefs.SetInt("welcomeRewardAcceptedTimeSecUtc", (int)value); }
		}


		public static bool HasUBMGiftCode(string nc)
		{
			var str = GiftCodes;
			return (str != null && str.Contains(nc));
		}

		public static bool HasGiftCode(string nc)
		{
			var str = GiftCodes;
			return (str != null && str.Contains(nc));
		}

		public static string LastGiftCode
		{
			get
			{
				var str = GiftCodes;
				return str != null && str.Length >= 5 ? str.Substring(str.Length - 5, 5) : null; // from , width
			}
		}

		public static string GiftCodes		// semi-colon delimited gift codes recieved from UBM server (previously +' and ')
		{
			get
			{
			    return PlayerPrefs.GetString("gift_codes", string.Empty);
			}
			set
			{
				var str = PlayerPrefs.GetString("gift_codes", string.Empty);
                str = string.IsNullOrEmpty(str) ? value : str + ";" + value;
				PlayerPrefs.SetString("gift_codes", str);

				if (string.IsNullOrEmpty(ActivationCode)) {
					ActivationCode = value;
				}
			}
		}

		public static string UserCode			// self user code
		{
			get
			{
				return PlayerPrefs.GetString("user_code", string.Empty);
			}
			set
			{
				PlayerPrefs.SetString("user_code", value);
			}
		}

		public static string ActivationCode		// activation code user entered
		{
			get
			{
			    return PlayerPrefs.GetString("activation_code", string.Empty);
			}
			set
			{
				PlayerPrefs.SetString("activation_code", value);
			}
		}

		public static int ActivationTryCount	// use to block entering activation code more then needed
		{
			get
			{
			    return PlayerPrefs.GetInt("ActivationTry",0);
			}
			set
			{
				PlayerPrefs.SetInt("ActivationTry",value);
			}
		}

		public static bool ActivationWasShown   // flag shows activation popup shown - 1 time
		{
			get
			{
				bool val = PlayerPrefs.GetInt("ActivationWasShown", 0) == 1; // js interop could not pass bool
				return val;
			}
			set
			{
				PlayerPrefs.SetInt("ActivationWasShown", value ? 1 : 0);
			}
		}

		/// <summary>
		/// Using 50% discount per lesson 
		/// </summary>
		public static int AdditionalScoreUsed	// sum of AdditionalScore spent to unlock lessons
		{
			get
			{
				return PlayerPrefs.GetInt("AdditionalScoreUsed",0);
			}
			set
			{
				PlayerPrefs.SetInt("AdditionalScoreUsed",value);
			}
		}

		public static bool ApplyAdditionalScoreDiscount( ref int cost) {
			bool r = false;
			int already = AdditionalScoreUsed;
			if (!string.IsNullOrEmpty(ActivationCode) && already < CyvibexController.discountLimit) {
				cost = cost / 2;
				r = true;
			}

			AdditionalScoreUsed = already + cost;
			return r;
		}

		public static bool IsDiscountAvailable {
			get {
				return (CyvibexController.enableDiscount) && !string.IsNullOrEmpty(ActivationCode) && AdditionalScoreUsed < CyvibexController.discountLimit;
			}
		}
    
		public static string LangStrToResetScores  // sets from activation code if code has <score> constants, in format "languageStr,languageStr,!languageStr,..."
		{
			get
			{
				return PlayerPrefs.GetString("forScoreReset",string.Empty);
			}
			set
			{
				PlayerPrefs.SetString("forScoreReset", value);
			}
		}

		public static bool IsScoresMigrated //  check if points migrated to new format 2016-09
		{
			get { return PlayerPrefs.GetInt("scores_migrated", 0) == 1; }
			set { PlayerPrefs.SetInt("scores_migrated", value ? 1 : 0); }
		}

		public static bool IsLvlBugMigrated // refreshLvlEarly descreased lvlOk by 1, check and fix online
		{
			get { return PlayerPrefs.GetInt("lvlbug_migrated", 0) == 1; }
			set { PlayerPrefs.SetInt("lvlbug_migrated", value ? 1 : 0); }
		}

		public static string TasksDimondShown {
			get { return PlayerPrefs.GetString("tasks_dimond_shown", string.Empty); }
			set { PlayerPrefs.SetString("tasks_dimond_shown", value); }
		}

        public static bool AutoTestSysScenes
        {
            get { return PlayerPrefs.GetInt("auto_test_welcome") == 1; }
            set { PlayerPrefs.SetInt("auto_test_welcome", value ? 1 : 0); }
        }

        public static bool CameraCountdown {
		    get { return HasFlag(CameraCountdownFlag); }
            set { SetFlag(CameraCountdownFlag, value); }
        }

        public static bool AccelerateTest {
            get { return HasFlag(AccelerateTestFlag); }
            set { SetFlag(AccelerateTestFlag, value); }
        }

        public static bool AutoTestOnlyOneLesson
        {
            get { return HasFlag(AutoTestOnlyOneLessonFlag); }
            set { SetFlag(AutoTestOnlyOneLessonFlag, value); }
        }

        public static bool SendFailedTasksScreens
        {
            get { return HasFlag(SendFailedTasksScreensFlag); }
            set { SetFlag(SendFailedTasksScreensFlag, value); }
        }

		public static bool SendAllTaskScreens
        {
            get { return HasFlag(SendAllTaskScreensFlag); }
            set { SetFlag(SendAllTaskScreensFlag, value); }
        }

        public static bool RestartAutotest
        {
            get { return HasFlag(RestartAutotestFlag); }
            set { SetFlag(RestartAutotestFlag, value); }
        }

        public static bool HasFlag(string flag)
        {
            return PlayerPrefs.GetInt(flag) == 1;
        }

        public static void SetFlag(string flag, bool value)
        {
            PlayerPrefs.SetInt(flag, value ? 1 : 0);
        }

        public static bool DisableCrashlyticsLogs {
		    get { return PlayerPrefs.GetInt("disable_crashlytics_logs") == 1;}
		    set { PlayerPrefs.SetInt("disable_crashlytics_logs", value ? 1 : 0);}
		}

        public static bool DisableCloudFlare {
		    get { return PlayerPrefs.GetInt("disable_cf") == 1;}
		    set { PlayerPrefs.SetInt("disable_cf", value ? 1 : 0);}
		}

        public static bool DisableCache {
		    get { return PlayerPrefs.GetInt("disable_cache") == 1;}
		    set { PlayerPrefs.SetInt("disable_cache", value ? 1 : 0);}
		}

		public static float LessonIconScrollPosY
		{
			get { return PlayerPrefs.GetFloat("icons_scroll_pos");}
			set { PlayerPrefs.SetFloat("icons_scroll_pos", value);}
		}

		public static string BibleTranslation {
			get {
				if (Language == "en") {
					string bt = "NIV";
					string btStored = PlayerPrefs.GetString("bible-translation-" + Language);
					if (String.IsNullOrEmpty(btStored))
						return bt;
					else if (btStored == "NIV" || btStored == "KJV")
						return btStored;
					else
						return bt;
				}
				else if (Language == "ru") {
					string bt = "RST";
					string btStored = PlayerPrefs.GetString("bible-translation-" + Language);
					if (String.IsNullOrEmpty(btStored))
						return bt;
					else if (btStored == "RST" || btStored == "MBO")
						return btStored;
					else
						return bt;
				}
				else {
#if (UNITY_WEBGL || UNITY_WEB) && !UNITY_EDITOR
					Debug.LogError("Bible translation is not set for this language.");
#endif
					return "UNKNOWN";
				}
			}
		}

		public static int HintHelperShownCount {
			get {return PlayerPrefs.GetInt("hint_helper_shown_count", 0);}
			set {PlayerPrefs.SetInt("hint_helper_shown_count", value);}
		}

		public static bool isPictureSendUsAllowed
        {
			get { return PlayerPrefs.GetInt("is_pic_sharing_allowed") == 1; }
			set { PlayerPrefs.SetInt("is_pic_sharing_allowed", value ? 1 : 0); }
		}

        public struct DifficultyLevel
        {
            public int id;
            public string name;
        }

        public static int LevelOfDifficulty
        {
            get 

			{
				int levelCount = 2;
                string result = UserPrefs.GetString("level_diff");
                if (string.IsNullOrEmpty(result))
                {
                    levelCount = GetLevelOfDifficultyFromAge(UserAge);
                    PlayerPrefs.SetString("level_diff", levelCount.ToString());
                }
                else int.TryParse(result, out levelCount);
                
				return (levelCount < 0 ? 0 : (levelCount >= Features.difficultyLevelsWithUniversal ? Features.difficultyLevelsWithUniversal - 1 : levelCount));
			}
            set
            {
                UserPrefs.SetString("level_diff", value.ToString());
            }
        }

		public static int LessonNumScrollLast {
			get { return UserPrefs.GetInt("less_num_last"); }
			set { UserPrefs.SetInt("less_num_last", value); }
		}

		public static bool MusicOn
		{
			get { return UserPrefs.GetString("music","1") != "0"; }
			set { UserPrefs.SetString("music", value ? "1" : "0"); }
		}

		public static bool SoundOn
		{
			get { return UserPrefs.GetString("sound","1") != "0"; }
			set { UserPrefs.SetString("sound", value ? "1" : "0"); }
		}


		public static string BackgroundAudioPath // path on HD to bg background
		{
			get { return UserPrefs.GetString("bgAudioPath", string.Empty); }
			set { UserPrefs.SetString("bgAudioPath", value); }
		}


		public static bool isMusicForceOff
		{
			set { PlayerPrefs.SetInt("musicL", value ? 1 : 0); }
			get { return PlayerPrefs.GetInt("musicL",0) == 1; }
		}


		public static bool IsWasShownShopAdvert {
			get { return UserPrefs.GetInt("ShopAdvert",0) != 0; }
			set { UserPrefs.SetInt("ShopAdvert", value ? 1 : 0); }
		}


		static bool DevApp_noCache => Application.identifier.Contains("debug");

		static bool isDevApp = false;
		public static bool DevApp => isDevApp; // cached value of store app product id containing "debug"

		static bool DeveloperMode_noCache
		{
			get { return 1 == PlayerPrefs.GetInt("developer-mode"); }
			set { isDeveloperMode = value; PlayerPrefs.SetInt("developer-mode", value ? 1 : 0); }
		}

		static bool isDeveloperMode = false;
		public static bool DeveloperMode {
			get => isDeveloperMode;
		    set => DeveloperMode_noCache = value;
		}

		public static string AcceleratedEngagementFlag = "AcceleratedEngagement";
		public static string EngagementDuringAutoTestFlag = "EnableEngagementDuringAutoTest";
		public static string CameraCountdownFlag = "Camera Countdown"; // test flag name forced to large text and space-inclusing
		public static string AccelerateTestFlag = "AT_Accelerate option"; // also wait as little as possible before popups
		public static string AutoTestOnlyOneLessonFlag = "AT_OneLesson option";
        public static string AutoTestFlag = "Enable AutoTest(AT)";

        public static string RestartAutotestFlag = "LoopedAutotest";
		public static string SendFailedTasksScreensFlag = "SendFailedTasksScreens";
		public static string SendAllTaskScreensFlag = "SendAllTaskScreens";
        public static string NaviModeDevSetted = "Navi_Mode_Setted";
        public static string NaviDarkTheme = "Navi_dark_theme";
        public static string NaviThumbCarousel = "Navi_thumbCarousel";

		static bool isAutoTest = false;
		static bool AutoTest_noCache
		{
			get => HasFlag(AutoTestFlag);
            set { isAutoTest = value; SetFlag(AutoTestFlag, value);}
		}

		public static bool AutoTest {
			get => isAutoTest;
		    set => AutoTest_noCache = value;
		}

        public static string IsBackController = "BackController";
        public static string IsNewFont = "NewFont";
        public static string ShowSyntheticFlag = "ShowSynthetic";
        public static string DemoMode = "DemoMode";
        public static string AdjmalMode = "AdjmalMode";
		public static string DisableHandHelper = "DisableHandHelper";
		public static string DisableBiblePanel = "DisableBiblePanel";
		public static string EnableChat = "EnableChat";
        public static string TeacherMode = "TeacherMode";
        public static string MovieMode = "MovieMode";
        public static string SimulateSafeArea = "SimulateSafeArea";
        public static string EnableDebugLogs = "DebugLogs";
        public static string DisableSafeArea = "DisableSafeArea";
        public static string KeepHomeScene = "KeepHomeScene";
        public static string ShowMemPanel = "ShowMemPanel";
        public static string DebugStickers = "DebugStickers";
        public static string CollapseIconsByTag = "CollapseIconsByTag";
        public static string UnlockAllLessons = "UnlockAllLessons";
        public static string CalcBrushSize = "CalcBrushSize";
        public static string DrawLineUseCircles = "DrawLineUseCircles";

        public static void UpdateCachedFlags() {
			isAutoTest = AutoTest_noCache;
			isDevApp = DevApp_noCache;
			isDeveloperMode = DeveloperMode_noCache;
		}

		public static bool ShowSyntheticLessons
		{
			get { return HasFlag(ShowSyntheticFlag) && DeveloperMode; }
		}

        public enum ApiModeEnum
        {
            Published,     // loading published lessons
            Development,   // loading devel lessons
        }

        public enum ApiServerEnum
        {
            Production,     // PROD
            Staging,        // Staging, from flag "Staging" in development/stage
            Testing,        // Testing
            Temp,           // from flag "Temp"
            Local,          // from WIFI front url flag in Dev build
        }

        public static ApiModeEnum ApiMode
		{
			get { return (ApiModeEnum)PlayerPrefs.GetInt("api-mode",0); }
			set { PlayerPrefs.SetInt("api-mode", (int)value); }
		}

		public static ApiServerEnum ApiServer
		{
			get { return (ApiServerEnum)PlayerPrefs.GetInt("api-server",0); }
			set { PlayerPrefs.SetInt("api-server", (int)value); }
		}


		/// <summary>
		///   <para>Sets the global rendering scale factor so that all rendering get passed through a 
		/// intermadiate render buffer which is rendered at a certain scale. At the end this is then blit
		/// to the screen. This allows the GPU to chnage the resolution and render butter smooth even on 
		/// low powered devices.</para>
		///</summary>
		public static string BestResolution
		{
			get
			{
				if (string.IsNullOrEmpty(_BestResolution))
				{
					SetBestResolution();
				}
				return _BestResolution;
			}
		}

		public static string SetBestResolution()
		{
			if (!string.IsNullOrEmpty(_BestResolution))
				return _BestResolution;

			//# 911 Screen resolution & GPU max power check 
			//# 911 Best Resolution related part reconstruction - GPU

			Int32 w = Screen.width;
			Int32 ramAvailable = SystemInfo.systemMemorySize;
			Int32 gpuRamAvailable = SystemInfo.graphicsMemorySize;
			Int64 diskAv = Storage.FreeSpace;
			diskAv = diskAv < 0 ? 256 * 1024 * 1024 : diskAv;

			int testDim = 1024;
			Texture2D texture = new Texture2D(testDim, testDim);
			texture.filterMode = FilterMode.Point;
			Color32[] pixels = new Color32[testDim * testDim];
			for (int j = 0; j < pixels.Length; j++) {
				pixels[j] = new Color32(1, 2, 3, 255);
			}

			float minDelayEverSeen = minGpuSetPixelsDelay;
			float minDelay = minDelayEverSeen > 0 ? minDelayEverSeen : 777.0f;

			for (int k = 0; k < (minDelayEverSeen > 0 ? 2 : 7); k++) {
				float t1 = Time.realtimeSinceStartup;
				texture.SetPixels32(pixels);
				texture.Apply();
				float d = (Time.realtimeSinceStartup - t1) * 1000f;
				if (d < minDelay)
					minDelay = d;
			}

			if (minDelayEverSeen < 0 || minDelay < minDelayEverSeen) {
				Dbg.Log("Updating GPU min write delay of " + testDim + "x" + testDim + " texture to " + minDelay + "ms from " + minDelayEverSeen + "ms", Color.green);
				minGpuSetPixelsDelay = minDelay;
			}
			// 911 end

			int[] resolution = { 320, 480, 640, 768, 1024, 1536 };
			int[] resRamNeeded = { 250, 280, 350, 380, 440, 580 };
			int[] resMemoryNeeded = { 1, 2, 3, 4, 5, 5 };
			float[] resGpuNeeded = { 3000, 1000, 800, Features.minGpuSpeedFor768

				, Features.minGpuSpeedFor1536

				, Features.minGpuSpeedFor1536
			};
			Int64 megsize = 1024 * 1024 * 8;
			Int64 megsize4space = 4L;

			string availRes = resolution[0].ToString();
			for (int i = 0; i < resolution.Length; i++)
			{
				if (w <= resolution[i] * 1.18f || i == resolution.Length - 1)
				{
					if (ramAvailable <= resRamNeeded[i] || diskAv < megsize * (megsize4space + resMemoryNeeded[i]) || minDelay > resGpuNeeded[i])
						i = Mathf.Max(0, i - 1);

					availRes = resolution[i].ToString();
					break;
				}
			}
			Debug.Log("*** Screen width:" + w + " selected Res:" + availRes + " ***\n" +
						"*** ramAvailable:" + ramAvailable + " gpuRamAvailable:" + gpuRamAvailable + " diskAv:" +
						(diskAv / (1024 * 1024)));

			_BestResolution = availRes; // availRes is string
			return availRes;
		}

		public static void StartGPUSpeedEstimation() {
			// can be started once from any scene
			SetBestResolution();
			CyvibexController.mainScript.StartCoroutine(CanDoTransitionWithReadPixels(new Vector2(Screen.width / 3, Screen.height / 3)));
		}

		static IEnumerator CanDoTransitionWithReadPixels(Vector2 size = new Vector2()) {
			if (CommonUtils.IsWebPlatform()) yield break;
			Vector2 _size = size == Vector2.zero ? new Vector2(Screen.width / 3, Screen.height / 3) : size;
			Texture2D texture = new Texture2D((int)_size.x, (int)_size.y);
			while (!CyvibexController.mainScript.didMainStartCompleted) {
				yield return new WaitForSeconds(0.2f);
			}
			float minDelayEverSeen = minGpuReadPixelsDelay;
			float minDelay = minDelayEverSeen > 0 ? minDelayEverSeen : 1000.0f;
			for (int i = 0; i < (minDelayEverSeen > 0 ? 1 : 3); i++) {
				yield return new WaitForEndOfFrame();
				float t1 = Time.realtimeSinceStartup;
				texture.ReadPixels(new Rect(0, 0, texture.width, texture.height), 0, 0);
				texture.Apply();
				float d = (Time.realtimeSinceStartup - t1) * 1000;
				if (d < minDelay && d > 0) minDelay = d;
			}
			UnityEngine.Object.Destroy(texture);
			if (minDelayEverSeen < 0 || minDelay < minDelayEverSeen) {
				Dbg.Log("Updating GPU min read delay of " + _size + " ReadPixels to " + minDelay + "ms from " + minDelayEverSeen + "ms", Color.green);
				minGpuReadPixelsDelay = minDelay;
			}
		}

		//          ^ ^ ^ defines ^ ^ ^
		// . . . . . . . . . . . . . . . . . . . . . . . . . .
		//          v v v implements v v v

		// similar to production something
		// not same, because it can be used in debug for testing
		public static bool ProductionServer
		{
			get { return ApiServer == ApiServerEnum.Production; }
		}

		// default will be off, there will be special set of testing scenes (flags: testing, app id contains debug)
		public static bool LoadAllFromWeb
		{
			get { return CommonUtils.IsWebPlatform() || PlayerPrefs.GetInt("load-all-from-web", 0) == 1; }
			set { PlayerPrefs.SetInt("load-all-from-web", value ? 1 : 0); }
		}

		public static bool IsWebPlatform { get { return CommonUtils.IsWebPlatform(); } }

		// gets 1) set in main when blockVisualAssetsFromWeb is "true" or 2) in developer settings
		// Uitls depends on this
		public static bool IsOffline
		{
			get { return PlayerPrefs.GetInt("offline-mode", 0) == 1; }
			set { PlayerPrefs.SetInt("offline-mode", value ? 1 : 0); }
		}

		// no file on initial install

		public static bool PreloadedAssetsUnpacked
		{
			get { return PlayerPrefs.GetInt(PRELOADED_KEY) == 1; }
			set { PlayerPrefs.SetInt(PRELOADED_KEY, value ? 1 : 0); }
		}

		public static bool IconsDownloaded {													// IsFullResIconsDownloadedForCurrentLang
			get { return PlayerPrefs.GetInt("lesson-icons-downloaded") == 1; }					// in all tabs on the screen
			set { PlayerPrefs.SetInt("lesson-icons-downloaded", value ? 1 : 0); }
			// since v 2.0.299 all presaved icons tasks download are full resolution, the will be picked up either original buy fileName (default) or by fileName+".orig.png"
			// as set in Lesson.overrideImageUrls, Lesson.iconFileName(.., showOriginalIcon), LessonIconController, TaskCategoryController
		}

		public static int IconDownloadedVersion(int lessonNumber, int minorLessonVersion = -1) {
			return IntValueForKey("icons_versions", lessonNumber.ToString(), minorLessonVersion);
		}

		public static void ClearIconsDownloadedVersion() {
			PlayerPrefs.SetString("icons_versions", "");
		}

		public static string UserStrValueForKey(string superKey, string key, string value = null) {
			string v = null;
			string fl = UserPrefs.GetString(superKey, "");
			int i = -1;
			if (!string.IsNullOrEmpty(fl))
				i = (";;" + fl).LastIndexOf(";;" + key + "==");

			int st = -1, en = -1, len = -1;
			if (i >= 0) {
				st = i + key.Length + 2;
				en = fl.IndexOf(";;", st);
				len = (en < 0 ? fl.Length : en) - st;
			}

			if (value == null) {
				if (st > 0) {
					try {
						v = fl.Substring(st, len);
					} catch (Exception) { }
				}
			}
			else {
				string s = fl ?? "";
				string e = "";
				try {
					if (i >= 0) s = fl.Substring(0, i); // prevent overwritting val with old key value or duplication v for different languages
					if (en >= 0 && en + 2 < fl.Length) e = fl.Substring(en + 2);
				} catch (Exception) { }
				fl = s + e + key + "==" + value + ";;";
				UserPrefs.SetString(superKey, fl);
			}

			return v;
		}

		public static int IntValueForKey(string superKey, string key, int value = -1) {
			int result = -1;
			string sVal = value >= 0 ? value.ToString() : null;
			string s = StringValueForKey(superKey, key, sVal);
			if (!string.IsNullOrEmpty(s)) {
				int.TryParse(s, out result);
			}
			return result;
		}

		public static int UserIntValueForKey(string superKey, string key, int value = -1) {
			int result = -1;
			string sVal = value >= 0 ? value.ToString() : null;
			string s = UserStringValueForKey(superKey, key, sVal);
			if (!string.IsNullOrEmpty(s)) {
				int.TryParse(s, out result);
			}
			return result;
		}

		public static string StringValueForKey(string superKey, string key, string value = null) {
			return StringValueForKeyUni(superKey, key, value, false);
		}

		public static string UserStringValueForKey(string superKey, string key, string value = null) {
			return StringValueForKeyUni(superKey, key, value, true);
		}

		public static void IntValueForKeyClearAll(string superKey) {
			PlayerPrefs.SetString(superKey, "");
		}

		public static void UserIntValueForKeyClearAll(string superKey) {
			UserPrefs.SetString(superKey, "");
		}

		struct httpErrorRec {
			public string error;
			public ulong ts;
		}
		static Dictionary<string, httpErrorRec> httpError4AssetDic = new Dictionary<string, httpErrorRec>();

		private static string StringValueForKeyUni(string superKey, string key, string value, bool perUser) {
			string v = null;
			string fl = string.Empty;

			string sep1 = ";;", sep2 = "==";
			if (perUser) {
				sep1 = ";"; sep2 = "=";
				fl = UserPrefs.GetString(superKey, "");
			}
			else {
				fl = PlayerPrefs.GetString(superKey, "");
			}

			int i = -1;
			if (!string.IsNullOrEmpty(fl))
				i = (sep1 + fl).LastIndexOf(sep1 + key + sep2);

			int st = -1, en = -1, len = -1;
			if (i >= 0) {
				st = i + key.Length + sep2.Length;
				en = fl.IndexOf(sep1, st);
				len = (en < 0 ? fl.Length : en) - st;
			}

			if (value == null) {
				if (st > 0) {
					try {
						v = fl.Substring(st, len);
					} catch (Exception) { }
				}
			}
			else {
				string s = fl ?? "";
				string e = "";
				try {
					if (i >= 0) s = fl.Substring(0, i); // prevent overwritting val with old key value or duplication v for different languages
					if (en >= 0 && en + sep1.Length < fl.Length) e = fl.Substring(en + sep1.Length);
				} catch (Exception) { }
				fl = s + e + key + sep2 + value + sep1;
				if (perUser) {
					fl = fl.Replace(";;", ";").Replace("==", "=");
					UserPrefs.SetString(superKey, fl);
				}
				else
					PlayerPrefs.SetString(superKey, fl);
			}

			return v;
		}


		public static bool IsLessonPreviouslyViewed(int lessonNumber)
		{
			return IsKeyLessonLanguagePresent("lessons-viewed", lessonNumber, Language);
		}


		public static void SetLessonAsPreviouslyViewed(int lessonNumber)
		{
			SetKeyLessonLanguage("lessons-viewed", lessonNumber, Language, true);
		}


		public static void MigratePublishedLessons()
		{
			ConvertPlayerPrefsKeyToList("lessons-published", Storage.newlyPublishedListFileName, Lesson.previouslyPublishedList);
		}

		public static void MigrateLessonAssetsDownloaded()
		{
			ConvertPlayerPrefsKeyToList("assets-downloaded-for", Storage.assetsDnldListFileName, Lesson.assetsDownloadedForLessonList);
		}

		public static void ConvertPlayerPrefsKeyToList(string key, string listName, List<int> list)
		{
			string language_ = language;

			var concatString = PlayerPrefs.GetString(key, "");
			Dictionary<string, List<int>> dicOfDeserealized = new Dictionary<string, List<int>>(); // to deserealize from <number>-<language>;<number>-<language>;<number>-<language> to
																								  // "<language>" : {<number>,<number>,<number>}

			if (!string.IsNullOrEmpty(concatString)) {
				string[] lessonLanguagePairs = concatString.Split(new char[] { ';' });

				for (int i = 0; i < lessonLanguagePairs.Length; i++) {
					if (string.IsNullOrEmpty(lessonLanguagePairs[i])) continue;

					string[] l = lessonLanguagePairs[i].Split(new char[] { '-' });
					if (l.Length == 2) {
						String lang = l[1];
						if (Localization.IsLanguageAcceptable(lang)) {
							Int32 lessonNm;
							Int32.TryParse(l[0], out lessonNm);
							if (lessonNm > -1) {
								if (!dicOfDeserealized.ContainsKey(lang)) {
									List<int> lnums = new List<int>();
									lnums.Add(lessonNm);
									dicOfDeserealized.Add(lang, lnums);
								}
								else {
									dicOfDeserealized[lang].Add(lessonNm);
								}
							}
						}
					}
				}
			}

			foreach (KeyValuePair<string, List<int>> kvp in dicOfDeserealized) {
				string lang = kvp.Key;
				Storage.SerealizeListInResult<int>(listName, lang, kvp.Value); // create list files from player prefs

				if (lang == language_ && list != null) {
					list.Clear();
					list.AddRange(kvp.Value);
				}
			}

			PlayerPrefs.DeleteKey(key);

		}

		public static LessonVersion SavedVersionForLesson(Lesson lesson)
		{
			var ver = new LessonVersion();

			var concatString = PlayerPrefs.GetString("saved-lesson-versions");
			if (string.IsNullOrEmpty(concatString)) ver = null; // legacy fix - force old and saved vers compare fail(if lesson json exists need to update it)
			else {
				var searchStr = lesson.number.ToString() + "-" + Language;
				foreach (var pair in concatString.Split(new char[] { ';' })) {
					string[] l = pair.Split(new char[] { ':' });
					if (l.Length == 2) {
						string key = l[0], ver_str = l[1];
						if (key == searchStr && LessonVersion.IsVersionStringValid(ver_str)) {
							ver.UpdateFromVersionString(ver_str);
						}
					}
					else {
						ver = null; // legacy fix
						break;
					}
				}
			}
			return ver;
		}

		public static void SaveVersionForLesson(int lessonNumber, string language, string version)
		{
			var concatString = PlayerPrefs.GetString("saved-lesson-versions");
			var key = lessonNumber.ToString() + "-" + language;

			var newVal = "";
			if (string.IsNullOrEmpty(concatString)) {
				newVal = key + ":" + version;
			}
			else {
				string[] pairs = concatString.Split(new char[] { ';' });
				bool inserted = false;
				for (int i = 0; i < pairs.Length; i++) {
					if (!string.IsNullOrEmpty(pairs[i]) && pairs[i].IndexOf(key) == 0) {
						pairs[i] = key + ":" + version;
						inserted = true;
						break;
					}
				}
				newVal = string.Join(";", pairs);
				if (!inserted)
					newVal = newVal + ";" + key + ":" + version;
			}
			PlayerPrefs.SetString("saved-lesson-versions", newVal);
		}

		public static void ClearSavedLessonVersions() {
			PlayerPrefs.SetString("saved-lesson-versions", "");
		}

		// will not immediately create listfile and playerpref key
		// the listfile either with appened number or be overwritten anyway by Lesson.cs getAssetsDownloaded
		public static void ClearDownloadedAssetsInfo() {
			Lesson.assetsDownloadedForLessonList.Clear();
			httpError4AssetDic.Clear();
		}

		public static bool IsHttpErrorForAsset(string path, ulong ts) {
			httpErrorRec r;
			return httpError4AssetDic.TryGetValue(path, out r) && r.ts == ts;
		}

		public static void SetHttpErrorForAsset(string path, ulong ts, string error = null) {
			httpErrorRec value;
			var v = httpError4AssetDic.TryGetValue(path, out value);
			var vf = v && value.ts == ts;
			if (v) {
				if (!vf || error == null) {
					httpError4AssetDic.Remove(path);
					Dbg.Log("Removing httpError4Asset for " + path + ", ts=" + value.ts, Color.green);
				}
			}
			if (error != null) {
				if (!v || !vf) {
					httpErrorRec r;
					r.error = error;
					r.ts = ts;
					httpError4AssetDic.Add(path, r);
					Dbg.Log("Adding httpError4Asset for " + path + ", ts=" + ts, Color.red);
				}
			}
		}


		private static bool IsKeyLessonLanguagePresent(String key, int lessonNumber, string language){
			bool result = false;

			var viewedLessonsConcatString = PlayerPrefs.GetString(key, "");
			if (string.IsNullOrEmpty(viewedLessonsConcatString))
				return false;

			string[] prevViewed = viewedLessonsConcatString.Split(new char[] { ';' });

			for (int i = 0; i < prevViewed.Length; i++)
			{
				String[] l = prevViewed[i].Split(new char[] { '-' });
				int loadedInt = 0;
				String lang = l.Length > 1 ? l[1] : null;

				if (l.Length == 2)
				{
					try 
					{
						loadedInt = Convert.ToInt32(l[0]);
					}
					catch (Exception error)
					{
						Debug.LogWarning("Cannot parse lesson number from “" + prevViewed[i] + "”, error message: “" + error.Message + "”.");
					}
				}
				if (loadedInt == lessonNumber && lang == language){
					result = true;
					break;
				}
			}
			return result;
		}

		private static void SetKeyLessonLanguage(string key, int lessonNumber, string language, bool value) {

			var viewedLessonsConcatString = PlayerPrefs.GetString(key, "");

			var sameRecord = false;
			var toSerialize = new List<String>();

			if (!string.IsNullOrEmpty(viewedLessonsConcatString))
			{
				string[] prevViewed;

				prevViewed = viewedLessonsConcatString.Split(new char[] { ';' });

				for (int i = 0; i < prevViewed.Length; i++)
				{
					String[] l = prevViewed[i].Split(new char[] { '-' });
					Int32 loadedInt = 0;
					if (l.Length == 2)
					{
						String lang = l[1];
						try 
						{
							loadedInt = Convert.ToInt32(l[0]);
						}
						catch (Exception error)
						{
							Debug.LogWarning("Cannot parse lesson number: “" + error.Message + "”.");
						}
						if (loadedInt > 0)
						{
							if (loadedInt == lessonNumber && lang == language) 
							{ 
								sameRecord = true;
								if (value) 
									toSerialize.Add(Convert.ToString(loadedInt) + "-" + language);
							} 
							else 
							{
								toSerialize.Add(Convert.ToString(loadedInt) + "-" + lang);
							}
						}
					}
					else
					{
						Debug.LogWarning("Lesson and/or language in incorrect format: “" + prevViewed[i] + "”.");
					}
				}
			}
			if (!sameRecord & value)
				toSerialize.Add(System.Convert.ToString(lessonNumber) + "-" + language);

			PlayerPrefs.SetString(key, string.Join(";", toSerialize.ToArray()));
		}


		//
		//  backend connectivity stuff
		//

		// SessionKey is retrieved from server upon login, and is sent to it (as part of the header) with every subsequent API call
		public static string SessionKey
		{
			get { return PlayerPrefs.GetString("session-key" + (ProductionServer ? "" : "-s"), null); }
			set
			{
				if (value == null)
					PlayerPrefs.DeleteKey("session-key" + (ProductionServer ? "" : "-s"));
				else
					PlayerPrefs.SetString("session-key" + (ProductionServer ? "" : "-s"), value);
			}
		}

		// it is absense of account id (<=0) what defines "not logged in", together with "no session key"
		// 0 is backendAccountId value when the app is started, before the login was successfully performed (in login dialog on the Home screen)
		public static int BackendAccountId
		{
			get { return PlayerPrefs.GetInt("backend-account-id", 0); }
			set { PlayerPrefs.SetInt("backend-account-id", value); }
		}

		// path component without domain that is appended to parent container (#AccountDetails) page url if there is no clearEmailToken request param
		public static string BackendEmailToken
		{
			get { return PlayerPrefs.GetString("backend-email-token", null);}
			set {PlayerPrefs.SetString("backend-email-token", value);}
		}

		public static int BackendEmailReceived
		{
			get {return PlayerPrefs.GetInt("backend-email-rxd", 0);}
			set {PlayerPrefs.SetInt("backend-email-rxd", value);}
		}

		//
		//  app status/event hanlder related properties
		//
		public static long LastTimeRunningInForeground {
			get { return PlayerPrefs.GetInt("time-running-in-fg", 0);}
			set {PlayerPrefs.SetInt("time-running-in-fg", (int)value);}
		}

		public static long TimeCameToForeground {
			get { return PlayerPrefs.GetInt("time-came-to-fg", 0); }
			set { PlayerPrefs.SetInt("time-came-to-fg", (int)value); }
		}

		public static long TimePutToBackground {
			get { return PlayerPrefs.GetInt("time-put-to-bg", 0); }
			set { PlayerPrefs.SetInt("time-put-to-bg", (int)value); }
		}

		public static int LastLessonId {
			get { return PlayerPrefs.GetInt("last-lesson-id", 0);}
			set { PlayerPrefs.SetInt("last-lesson-id",value);}
		}

		public static int LastTaskId {
			get { return PlayerPrefs.GetInt("last-task-id", 0);}
			set { PlayerPrefs.SetInt("last-task-id",value);}
		}

		public static long ShopAdvertShownTimeSecUtc // another advert is evaluated to be shown this number of sec later
		{
			get { return PlayerPrefs.GetInt("shopAdvertShownTimeSecUtc", 0);}
			set { PlayerPrefs.SetInt("shopAdvertShownTimeSecUtc",(int)value);}
		}
	}
}
