/*
 * Runs the app's startup and lifetime bookkeeping from one singleton MonoBehaviour. Awake wires
 * shared controllers and components. The Start coroutine then loads feature data, the language
 * list and app texts, applies version migrations, initializes Amplitude and notifications, and
 * routes to the first scene, while setTargetProgressAndWait and Update animate a loading bar.
 * Static counters record lesson, task and download events in player preferences once per item and
 * language; those totals and sequences feed Amplitude user properties and the text chosen for
 * local notifications. After startup, Update accumulates foreground and lesson time, and
 * OnApplicationStateChange runs the foreground and background engagement flows that reschedule
 * notifications and may show the welcome scene.
 */
using UnityEngine;
using System;
using Cyvibex.Models;
using Cyvibex.Models.Results;
using Cyvibex.Scenes;
using Cyvibex.L10n;
using Cyvibex.Common;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Cyvibex.IO;
using SimpleJSON;
using Cyvibex.Utils;
using Cyvibex.Models.Tasks;
using Consolation;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Controllers;
using UnityEngine.Analytics;
using UnityEngine.U2D;
using Firebase;
using Firebase.Extensions;
using Firebase.Database;
using Firebase.Storage;
using Cyvibex.Handlers;
using TimeUtils = Cyvibex.Utils.TimeUtils;
using Console = Consolation.Console;


/// <summary>
/// Awake stores this instance in mainScpt and in CyvibexController.mainScript, so GetInstance
/// returns null until Awake has run.
/// </summary>
public class Main : AppStateController
{
    /// <summary>
    /// Set by StartSpecificLesson: the lesson number only when the caller asks to jump straight to
    /// a task, otherwise zero. ResetLastLessonId clears it together with jumpToTaskId.
    /// </summary>
    [HideInInspector]
	public int jumpToLessonNo = 0;
    /// <summary>
    /// Task id passed to StartSpecificLesson for the lesson it loads; ResetLastLessonId sets it
    /// back to zero.
    /// </summary>
    [HideInInspector]
    public int jumpToTaskId = 0;
    [HideInInspector]
    public ulong jumpTimestamp = 0;

    [HideInInspector]
    public Sprite settingDev;
    [HideInInspector]
    public Sprite settingSprite;

    /// <summary>
    /// Read from the "wizard_shown" preference in UpdateAppLifecycleFlags and set by
    /// SetWizardShown. Together with isWizardTest it decides isShowingWizard near the end of Start.
    /// </summary>
    private bool isWizardShown = false;
    private bool isShowingWizard = false;
    /// <summary>
    /// Both flags come from the stored "app_version" string. An empty value marks a fresh install,
    /// a value different from Settings.APP_VERSION marks a fresh update, and both stay false on an
    /// ordinary launch.
    /// </summary>
    private bool isFreshAppUpdate = false;
    public bool isFreshAppInstall = false;

    public bool IsFreshAppUpdate
    {
        get { return isFreshAppUpdate; }
    }

    /// <summary>
    /// Stored "app_version" as it was before UpdateAppLifecycleFlags overwrites it, so the update
    /// migrations in Start and the AppUpdated event still see the version the user came from. Empty
    /// on a fresh install.
    /// </summary>
    private string oldVersion = "";
    /// <summary>
    /// Raised when a level1.json for the current language is downloaded and verified, whether or
    /// not its content changed.
    /// </summary>
    [HideInInspector]
    public bool isLessonsJsonUpdated = false;

    private bool isWizardTest = false;

    /// <summary>
    /// Snapshot of the values last sent by UpdateUserProps; a call with all set to false compares
    /// against these and sends nothing when none differs.
    /// </summary>
    private static string prevSetLanguage = "";
    private static string prevAge = "";
    private static int prevDiff = 0;
    private static string prevABtest = "";

    /// <summary>
    /// Set only after Start has initialized Amplitude and sent the first full user properties;
    /// SendEvent drops every event while it is false.
    /// </summary>
    private static bool didStart = false;
    private static bool prevDevMode = false;

    public static string lastActiveTaskType;

    /// <summary>
    /// This behaviour is a singleton, and because of it this method is used as opposed to accessing the
    /// instance directly
    /// </summary>
    /// <returns>Instance of this behaviour</returns>
    public static Main GetInstance() {
        return mainScpt;
    }

    /// <summary>
    /// Assigned first thing in Awake. ScheduleNotification checks it for null, so a call made
    /// before Awake does nothing.
    /// </summary>
    private static Main mainScpt;

    private OneSignalHelper oneSignalHelper;
    private SimpleTimer simpleTimer;

	/// <summary>
	/// Rebuilt by UpdateLocalizableTexts whenever features or texts change, so its length follows
	/// Features.difficultyLevelsWithUniversal.
	/// </summary>
	public Settings.DifficultyLevel[] difficultyLevels;
    /// <summary>
    /// Not assigned in this class apart from their zero start values. They feed
    /// MaybeShowSystemScene, PnPersonalizedMessage and the app state events.
    /// </summary>
    public static int lastActiveLesson = 0;
    public static int lastActiveTask = 0;
	public static int lastFinishedLesson = 0;

    /// <summary>
    /// When false, PnPersonalizedMessage may replace the chosen message group with the music group
    /// for users with many diamonds.
    /// </summary>
    public static bool userListeningMusic = false;

    /// <summary>
    /// Minus one marks "not loaded yet". AppTimeSinceInstall reads the stored total of earlier
    /// sessions once, and remembers the active time at its last write so it writes again only after
    /// more than five further seconds.
    /// </summary>
    private static float prevSessionsAppTimeActive = -1;
    private static float prevAppTimeActive = -1;

    /// <summary>
    /// Seconds in the background, summed from the delta of each foreground event, and seconds in
    /// the foreground, summed frame by frame in UpdateAppTime.
    /// </summary>
    public static float totalTimeSpentInBackground = 0;
    public static float totalTimeSpentInForeground = 0;

    /// <summary>
    /// In-memory mirrors of the persisted totals. UpdateTotalsForLessons loads them, and
    /// RegisterTaskEvent rewrites them through its ref parameter on every call.
    /// </summary>
    private static int totalLessonsStarted = 0;
    private static int totalLessonsFinished = 0;
    private static int totalLessonsDoneMost = 0;
    public static int totalLessonsDone = 0;
    private static int totalTasksStarted = 0;
    private static int totalTasksFinished = 0;
    public static int totalTasksDone = 0;
    private static int totalDownloadsStarted = 0;
    private static int totalDownloadsFinished = 0;
    private static int totalDownloadsDone = 0;
    /// <summary>
    /// Per task type count of first-time done tasks, keyed by the type string.
    /// RestoreTaskTypesTotals rebuilds it from the stored list of types.
    /// </summary>
    public static Hashtable totalTaskTypeDone = new Hashtable();

    /// <summary>
    /// Values last sent by UpdateUserProps, compared so that a change in any lesson sequence or in
    /// finished downloads triggers a new send.
    /// </summary>
    private static string prevSequenceOfLessonsStarted = "";
    private static string prevSequenceOfLessonsFinished = "";
    private static string prevSequenceOfLessonsDone = "";
    private static string prevOneSignalUserId = "";
    private static int prevTotalDownloadsFinished = 0;

    private float prevRealtimeTime = 0;
    private float prevForegroundTimeStored = 0;
    private float totalTimeSpentOnLessons = 0;

    /// <summary>
    /// Key fragments combined into preference keys. For example, lessonKey + startedKey + totalKey
    /// gives "lesson_started_total", and lessonKey + startedKey + countsKey gives
    /// "lesson_started_cnts".
    /// </summary>
    private static string taskKey = "task_";
    private static string lessonKey = "lesson_";
    private static string downloadKey = "dnld_";
    private static string doneKey = "done_";
    private static string startedKey = "started_";
    private static string finishedKey = "finished_";
    private static string doneMostKey = "doneMost_";
    private static string totalKey = "total";
    private static string sequenceKey = "sequence";
    /// <summary>
    /// Passed by ref in place of a sequence to turn sequence tracking off. RegisterTaskEvent reads
    /// and writes the sequence only when it differs from this marker, so the marker itself stays
    /// unchanged.
    /// </summary>
    private static string noSequence = "-";
    private static string countsKey = "cnts";
    private static string typesListKey = "types";

    /// <summary>
    /// Character cap for sequence strings and for the task type list, applied when they are stored
    /// and again when sequences are reloaded.
    /// </summary>
    private static int maxLength = 200;

    /// <summary>
    /// Semicolon-separated item numbers in the order they were first registered, with a "lang:"
    /// prefix each time the language changes, for example "en:5;6;ru:7;".
    /// </summary>
    private static string sequenceOfLessonsStarted = "";
    private static string sequenceOfLessonsFinished = "";
    private static string sequenceOfLessonsDoneMost = "";
    private static string sequenceOfLessonsDone = "";
    private static string sequenceOfTasksFinished = "";
    private static string sequenceOfTasksDone = "";
    private static string listOfTaskTypes = "";
    /// <summary>
    /// Start time of the loading sequence, used only for the total loading time logged at the end
    /// of Start.
    /// </summary>
    private float testStTime = 0f;
    /// <summary>
    /// Time the loading bar takes to cross the full 100 percent; a shorter step gets a proportional
    /// share, so 30 points take 0.21 seconds.
    /// </summary>
    private float minProgressAnimationTime = 0.7f; //sec
    /// <summary>
    /// Last value pushed to the loading indicator, so Update calls SetProgress only when the value
    /// changes.
    /// </summary>
    private float progressLast=-1f;
    /// <summary>
    /// targetLoadingProgress is the percent set by the last setTargetProgressAndWait call.
    /// animatedLoadingProgress is where the bar starts for that step, and
    /// additionalSplashProgressPct is how much is still animated over additionalSplashProgressTime
    /// seconds counted from stTime.
    /// </summary>
    private float targetLoadingProgress = 0f;
    private float animatedLoadingProgress = 0f;
    private float additionalSplashProgressTime = 0f;
    private float additionalSplashProgressPct = 0f;
    private float stTime = 0f;

    /// <summary>
    /// Which engagement question MaybeShowSystemScene chose. isRateAppQuestion also picks "rate" or
    /// "share" as the request name in ShowShareDialogue_ActionCallback.
    /// </summary>
    public bool isRateAppQuestion;
    private bool isNotifyQuestion;
    private bool isShareAppQuestion;
    private string[] shareButtonNames;
    private float previousTimeOnLesson = 0f;
    /// <summary>
    /// Position in the developer cycle of ShowShareDialogue_Forced, from 0 to 6. In developer mode
    /// a value of -1 becomes -2, which makes every later call run the full engagement check.
    /// </summary>
    private int sysSceneIdx = 0;
    /// <summary>
    /// Start times and flags for the four- and five-finger hold gestures handled at the end of
    /// Update.
    /// </summary>
    private float timeSinceTouch4Start = 0f;
    private float timeSinceTouch5Start = 0f;

    private bool isTouch4 = false;
    private bool isTouch5 = false;
    /// <summary>
    /// Maps a language code to the timestamp bucket of a level1.json request in flight. An entry
    /// blocks a second request for the same language, and removing the entry makes the pending
    /// download result be ignored.
    /// </summary>
    Hashtable updatingL1Table = new Hashtable();

    /// <summary>
    /// Indexes into the developer deep link arrays in Update, advanced on each key press and
    /// wrapped by the array length.
    /// </summary>
    private int gotoTasksIdx = 0;
    private int gotoLnsIdx = 0;
    private int gotoLinksIdx = 0;

    /// <summary>
    /// Checks Firebase dependencies asynchronously and continues on the Unity main thread.
    /// InitializeFirebase runs only when the status is Available; on any other status
    /// CyvibexController.firebaseReady is not set here.
    /// </summary>
    void CheckFirebaseAvailability() {
        // Check that all of the necessary dependencies for Firebase are present on the system.
        FirebaseApp.CheckAndFixDependenciesAsync().ContinueWithOnMainThread(task => {
            DependencyStatus dependencyResult = task.Result;
            if (dependencyResult == DependencyStatus.Available) {
                InitializeFirebase();
            } else {
                UnityEngine.Debug.LogError(System.String.Format(
                  "Could not resolve all Firebase dependencies: {0}", dependencyResult));
                // Firebase Unity SDK is not safe to use here.
            }
        });
    }
    /// <summary>
    /// Enables offline persistence for the Realtime Database and caps storage upload retries at ten
    /// seconds before raising the ready flag. Persistence has to be set before the database
    /// instance is used for anything else, which is why it comes first.
    /// </summary>
    void InitializeFirebase() {
        FirebaseDatabase.DefaultInstance.SetPersistenceEnabled (true);
		FirebaseStorage.DefaultInstance.MaxUploadRetryTime = new System.TimeSpan(0, 0, 0, 10);
		CyvibexController.firebaseReady = true;
    }
    /// <summary>
    /// Sends the full property set to Amplitude when all is true. With all false it sends only if
    /// one of these changed since the last send: developer mode, language, age, difficulty, A/B
    /// bucket and exposure, one of three lesson sequences, finished downloads, or the OneSignal
    /// user id.
    /// </summary>
    public static void UpdateUserProps(bool all = true) {
        if (all || Settings.DeveloperMode != prevDevMode || !Settings.Language.Equals(prevSetLanguage) || !Settings.UserAgeString.Equals(prevAge) ||
            Settings.LevelOfDifficulty != prevDiff || !(ABTesting.abExpBucket + ABTesting.abExpExposure).Equals(prevABtest) ||
            prevSequenceOfLessonsStarted != sequenceOfLessonsStarted || prevSequenceOfLessonsFinished != sequenceOfLessonsFinished ||
            prevSequenceOfLessonsDone != sequenceOfLessonsDone || prevTotalDownloadsFinished != totalDownloadsFinished || 
            Settings.OneSignalUserId != prevOneSignalUserId) {

            // With a user id above -1 the counters go under names prefixed "u_", so signed-in
            // counts and anonymous counts are kept in separate properties.
            string idPref = User.UserID > -1 ? "u_" : string.Empty;
			// Values mix strings and numbers. The aspect ratio is formatted with four decimals, so
			// a 1920 by 1080 screen gives "1.7778".
			Dictionary<string, object> p = new Dictionary<string, object>() {
				{ "appVersion", Settings.APP_VERSION },
				{ "bundleVersion", Settings.BUILD_VERSION },
				{ "devMode", Settings.DeveloperMode ? "true" : "false" },
				{
					"devModeOrDebugApp",
					Settings.DevApp || Settings.DeveloperMode || Settings.AutoTest ? "true" : "false"
				},
				{ "bundleId", Application.identifier },
				{ "deviceUniqueId", SystemInfo.deviceUniqueIdentifier },
				{ "setLanguage", Settings.Language },
				{ "osLanguage", PlatformAPIs.getLocale() },
				{ "syslanguage", Localization.GetSystemLanguage() },
				{ "userAge", Settings.UserAgeString },
				{ "level", Settings.LevelOfDifficulty },
				{ "assetsRes", Settings.BestResolution },
				{ "gpuSpeed", Settings.minGpuSetPixelsDelay.ToString("f0") },
				{ "gpuSpeedRead", Settings.minGpuReadPixelsDelay.ToString("f0") },
				{ "screenWidth", Screen.width.ToString() },
				{ "screenHeight", Screen.height.ToString() },
				{
					"screenAspectR",
					((float)Screen.width / (float)Screen.height).ToString("f4")
				},
				{ "screenDpi", Screen.dpi },
				{ idPref + "totalLessonsStarted", totalLessonsStarted },
				{ idPref + "totalLessonsFinished", totalLessonsFinished },
				{ idPref + "totalLessonsDone", totalLessonsDone },
				{ idPref + "totalLessonsDoneMost", totalLessonsDoneMost },
				{ idPref + "totalTasksStarted", totalTasksStarted },
				{ idPref + "totalTasksFinished", totalTasksFinished },
				{ idPref + "totalTasksDone", totalTasksDone },
				{ idPref + "totalDnldStarted", totalDownloadsStarted },
				{ idPref + "totalDnldFinished", totalDownloadsFinished },
				{ idPref + "totalDnldSucceeded", totalDownloadsDone },
				{ "sequenceOfLessonsStarted", sequenceOfLessonsStarted },
				{ "sequenceOfLessonsFinished", sequenceOfLessonsFinished },
				{ "sequenceOfLessonsDone", sequenceOfLessonsDone },
				{ idPref + "totalStars", Scores.TotalScores },
				{ idPref + "totalDiamonds", Scores.TotalAdditionalScores }
			};
			// A/B properties are added only when a bucket exists, and the new-navigation value
			// only inside that case.
			if (!string.IsNullOrEmpty(ABTesting.abExpBucket)) {
				p.Add("abExp_bucket", ABTesting.abExpBucket);
				p.Add("abExp_exposure", ABTesting.abExpExposure);
				if (!string.IsNullOrEmpty(ABTesting.abExpNewNav)) {
					p.Add("abExp_NewNavEx", ABTesting.abExpNewNav);
				}
			}

			// Each optional string below is added only when it is non-empty, so an unset code or
			// id does not appear among the properties.
			string s = Settings.ActivationCode;
			if (!string.IsNullOrEmpty(s)) {
				p.Add("activationCode", s);
			}

			s = Settings.LastGiftCode;
			if (!string.IsNullOrEmpty(s)) {
				p.Add("lastGiftCode", s);
			}

			s = Settings.GiftCodes;
			if (!string.IsNullOrEmpty(s)) {
				p.Add("giftCodes", s);
			}

			s = Settings.OneSignalUserId;
			if (!string.IsNullOrEmpty(s)) {
				p.Add("oneSignalUserId", s);
			}
			
			s = Settings.SessionKey;
			if (!string.IsNullOrEmpty(s)) {
				p.Add("sessionKey", s);
			}

			s = User.GetUserIdForAnalytic();
			if (!string.IsNullOrEmpty(s)) {
				p.Add("userCodeId", s);
			}

            // The snapshot below is taken only after the properties are handed to Amplitude.
            Amplitude.Instance.setUserProperties(p);

            // Recording the sent values here is what lets later calls with all set to false skip
            // an unchanged state.
            prevDevMode = Settings.DeveloperMode;
            prevSetLanguage = Settings.Language;
            prevAge = Settings.UserAgeString;
            prevDiff = Settings.LevelOfDifficulty;
            prevOneSignalUserId = Settings.OneSignalUserId;
            prevABtest = ABTesting.abExpBucket + ABTesting.abExpExposure;
            prevSequenceOfLessonsStarted = sequenceOfLessonsStarted;
            prevSequenceOfLessonsFinished = sequenceOfLessonsFinished;
            prevSequenceOfLessonsDone = sequenceOfLessonsDone;
            prevTotalDownloadsFinished = totalDownloadsFinished;
        }
    }

    /// <summary>
    /// Fixed UTC reference day. CurrentMinute, CurrentDay and DaysInARowAppLaunched count whole
    /// units elapsed since it.
    /// </summary>
    static DateTime epochStart()
    {
        return new DateTime(2017, 12, 17, 0, 0, 0, DateTimeKind.Utc);
    }
    /// <summary>
    /// Casting TotalMinutes to int truncates, so 59.9 minutes counts as 59. The result is also the
    /// cache minute stored for level1.json.
    /// </summary>
    static int CurrentMinute()
    {
        var timespan = DateTime.UtcNow - epochStart();
        return (int)timespan.TotalMinutes;
    }
    static int CurrentDay()
    {
        var timespan = DateTime.UtcNow - epochStart();
        return (int)timespan.TotalDays;
    }
    /// <summary>
    /// The first call stores today's day number under "app_installed_day" and later calls parse it
    /// back. An unparsable value yields zero because TryParse writes zero on failure.
    /// </summary>
    static int DayOfInstall()
    {
        string key = "app_installed_day";
        string day = PlayerPrefs.GetString(key);
        int x = 0;
        if (string.IsNullOrEmpty(day))
        {
            x = CurrentDay();
            PlayerPrefs.SetString(key, x.ToString());
        }
        else
        {
            int.TryParse(day, out x);
        }

        return x;
    }
    /// <summary>
    /// Difference of day numbers; for example, installed on day 400 and now day 403 gives 3. Sent
    /// with every event as daysSinceInstall.
    /// </summary>
    public static int DaysSinceInstall()
    {
        return CurrentDay() - DayOfInstall();
    }

    /// <summary>
    /// Returns how many days in a row the app has been launched, kept in UserPrefs together with
    /// the last counted day and hour. A launch on the next day counts only when more than three
    /// hours passed since the stored hour, a gap of two or more days resets the streak to 1, and
    /// another launch on the same day changes nothing. Example: stored day 100 at hour 2410 and a
    /// launch on day 101 at hour 2425 give 15 hours, so the streak goes from 2 to 3.
    /// </summary>
    public static int DaysInARowAppLaunched() {
        string keyDays = "app_previous_start_day";
        int startDays = (int)(DateTime.Now - epochStart()).TotalDays;
        int previousStartDays = UserPrefs.GetInt(keyDays);
        // The intermediate writes happen while UserPrefs.preventSave is set; it is cleared just
        // before the final streak write.
        UserPrefs.preventSave = true;
        // A stored day of zero means no earlier launch was recorded. The day is stored now, and
        // because previousStartDays stays zero, the gap check below resets the streak to 1.
        if (previousStartDays == 0) {
            UserPrefs.SetInt(keyDays, startDays);
        }
        string keyHours = "app_previous_start_hour";
        int startHour = (int)(DateTime.Now - epochStart()).TotalHours;
        int previousStartHour = UserPrefs.GetInt(keyHours);
        if (previousStartHour == 0) {
            UserPrefs.SetInt(keyHours, startHour);
        }
        string keyStartInARow = "app_start_days_in_raw";
        int startDaysInRaw = UserPrefs.GetInt(keyStartInARow, 1);
        // Both anchors advance only when the launch is counted, so a launch one day later but
        // within three hours keeps the old anchor for the next check.
        if (startDays - previousStartDays == 1) {
            if (startHour - previousStartHour > 3) {
                UserPrefs.SetInt(keyDays, startDays);
                UserPrefs.SetInt(keyHours, startHour);
                startDaysInRaw++;
            }
        } else if (startDays - previousStartDays > 1) {
            startDaysInRaw = 1;
            UserPrefs.SetInt(keyDays, startDays);
        }

        // The final SetInt runs with preventSave cleared.
        UserPrefs.preventSave = false;
        UserPrefs.SetInt(keyStartInARow, startDaysInRaw);
        if (User.UserID > -1) {
            Dbg.LogDebug("UserID: " + User.UserID.ToString() + " App start stats: Current day=" + startDays.ToString() +
                         " previousStartDay=" + previousStartDays.ToString() + " daysInRaw=" + startDaysInRaw.ToString());
        }

        return startDaysInRaw;
    }
    /// <summary>
    /// Called every frame from Update. It adds the time since the previous frame to the foreground
    /// total, and to totalTimeSpentOnLessons while the lesson scene is active.
    /// </summary>
    void UpdateAppTime() {
        float realtimeTime = Time.realtimeSinceStartup;
        float curMinusPrev = realtimeTime - prevRealtimeTime;
        prevRealtimeTime = realtimeTime;
        if (!isAppPaused && curMinusPrev < 3f) { // to avoid negative spikes on iPad in some cases
            totalTimeSpentInForeground += curMinusPrev;
            if (ScenesCtrl.LastActiveScene == ScenesCtrl.SceneEnum.LessonScene) {
                totalTimeSpentOnLessons += curMinusPrev;
            }
            // Stores the epoch time as LastTimeRunningInForeground at most every 12 seconds, and
            // not within 12 seconds of a foreground event. TestIfShouldShowWelcome measures time
            // in the background from this value.
            if (realtimeTime - prevForegroundTimeStored > 12f && realtimeTime - timeOfLastForegroundEvent > 12f) {
                Settings.LastTimeRunningInForeground = TimeUtils.EpochSeconds;
                prevForegroundTimeStored = realtimeTime;
            }
        }
    }
    /// <summary>
    /// Zero until CyvibexController.mainScript is set, and never negative.
    /// </summary>
    public static float AppTimeActive() {
        float result = CyvibexController.mainScript != null ? totalTimeSpentInForeground : 0f;
        return result >= 0f ? result : 0f;
    }
    /// <summary>
    /// Total foreground seconds over all sessions: the earlier sessions' total is read once from
    /// PlayerPrefs and the current session's foreground time is added. Example: stored 1200 and
    /// 30.4 seconds this session give 1230.4, and "1230" is written back once more than five
    /// seconds have passed since the last write.
    /// </summary>
    public static float AppTimeSinceInstall() {
        string key = "app_time_since_installed";
        float curAppTime = AppTimeActive(), curAppTimeTotal;
        // Reading the stored value only once per run keeps this session's own writes from being
        // counted twice.
        if (prevSessionsAppTimeActive < 0) {
            string s = PlayerPrefs.GetString(key);
            if (string.IsNullOrEmpty(s)) {
                prevSessionsAppTimeActive = 0;
            } else {
                float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out prevSessionsAppTimeActive);
            }
        }
        // The stored string becomes the earlier-sessions total only on the next launch, when the
        // static values start over.
        curAppTimeTotal = curAppTime + prevSessionsAppTimeActive;
        // prevAppTimeActive starts at -1, so the first write happens once active time exceeds four
        // seconds.
        if (curAppTime - prevAppTimeActive > 5) {
            PlayerPrefs.SetString(key, curAppTimeTotal.ToString("f0"));
            prevAppTimeActive = curAppTime;
        }
        return curAppTimeTotal;
    }

    /// <summary>
    /// Records one occurrence of item no in language under key, and returns true only the first
    /// time that pair is seen. The per-item count lives in the key's "cnts" group under
    /// "no_language". The first occurrence also increments the persisted total and, unless seq is
    /// the noSequence marker, appends to the persisted sequence. totalDone and seq are overwritten
    /// from storage on every call, which keeps the caller's statics in step.
    /// </summary>
    private static bool RegisterTaskEvent(int no, string language, string key, ref string seq, ref int totalDone) {
        string totalKeyNew = key + totalKey,
            sequenceKeyNew = key + sequenceKey,
            sequenceKeyLanguage = sequenceKeyNew + "lang",
            countsKeyNew = key + countsKey;
        // For lesson 12 in "en" the item key is "12_en", so the same lesson in two languages is
        // counted twice.
        string countKeyNew = no.ToString() + "_" + language;
        // Here the -1 call reads the stored count; the call at the end passes the incremented
        // count to store it.
        int curCount = Settings.IntValueForKey(countsKeyNew, countKeyNew, -1);
        totalDone = UserPrefs.GetInt(totalKeyNew, 0);
        if (seq != noSequence) {
            seq = PlayerPrefs.GetString(sequenceKeyNew, "");
        }
        bool result = false;
        // A count of zero or less marks the first occurrence.
        if (curCount <= 0) {
            curCount = 0;
            result = true;
            UserPrefs.SetInt(totalKeyNew, ++totalDone);
            if (seq != noSequence) {
                string oldLang = PlayerPrefs.GetString(sequenceKeyLanguage, "");
                bool langChanged = language != oldLang;
                // The language prefix is written only when it differs from the language stored
                // with the last entry, so registering lesson 7 in "ru" after "en:5;6;" gives
                // "en:5;6;ru:7;".
                seq += (langChanged ? language + ":" : "") + no.ToString() + ";";
                // Over the cap, the string is cut to 200 characters, cut back to its last
                // semicolon, then padded with semicolons to exactly 200. Example: with 205
                // characters and the last semicolon of the first 200 at index 196, 196 characters
                // are kept plus 4 semicolons. Once the string is full, later entries no longer
                // change it.
                if (seq.Length > maxLength) {
                    seq = seq.Substring(0, maxLength);
                    int pos = seq.LastIndexOf(';');
                    seq = seq.Substring(0, pos);
                    var len = maxLength - pos;
                    seq += new string(';', len);
                }
                PlayerPrefs.SetString(sequenceKeyNew, seq);
                if (langChanged) {
                    PlayerPrefs.SetString(sequenceKeyLanguage, language);
                }
            }
        }
        // The count grows on every call, so it records how many times the event happened, while
        // the total counts distinct items only.
        Settings.IntValueForKey(countsKeyNew, countKeyNew, ++curCount);
        return result;
    }
    /// <summary>
    /// Same registration per task type, under key + "_" + type. The type's total is kept in
    /// totalsTable, and the list of seen types is stored under key + "_types".
    /// </summary>
    static bool RegisterTaskTypeEvent(int no, string language, string key, string type, ref string seq, ref Hashtable totalsTable, ref string typesList) {
        // A type not yet in the table starts at zero; RegisterTaskEvent then replaces it with the
        // stored total.
        var curTypeTotal = totalsTable.Contains(type) ? (int)totalsTable[type] : 0;
        bool result = RegisterTaskEvent(no, language, key + "_" + type, ref seq, ref curTypeTotal);
        totalsTable[type] = curTypeTotal;
        var typesListKeyNew = key + "_" + typesListKey;
        // A type is appended only when its name does not already appear in the list, so
        // "drag;quiz" becomes "drag;quiz;crossword".
        if (string.IsNullOrEmpty(typesList) || !typesList.Contains(type)) {
            typesList += (string.IsNullOrEmpty(typesList) ? "" : ";") + type;
            typesList = typesList.Length > maxLength ? typesList.Substring(0, maxLength) : typesList;
            if (typesList.Length > maxLength) {
                typesList = typesList.Substring(0, maxLength);
                int pos = typesList.LastIndexOf(';');
                typesList = typesList.Substring(0, pos);
                var len = maxLength - pos;
                typesList += new string(';', len);
            }
            PlayerPrefs.SetString(typesListKeyNew, typesList);
        }

        return result;
    }
    /// <summary>
    /// Rebuilds totalsTable from the stored type list and returns that list for listOfTaskTypes.
    /// With no stored list, the table is left empty and an empty string is returned.
    /// </summary>
    static string RestoreTaskTypesTotals(string key, ref Hashtable totalsTable) {
        string typesAll = PlayerPrefs.GetString(key + "_" + typesListKey, "");
        totalsTable.Clear();
        if (!string.IsNullOrEmpty(typesAll)) {
            string[] types = typesAll.Split(new[] { ';' });
            foreach (var type in types) {
                // The key matches the one written through RegisterTaskEvent: for key "task_done_"
                // and type "quiz" it is "task_done__quiztotal".
                var curCount = PlayerPrefs.GetInt(key + "_" + type + totalKey, 0);
                totalsTable[type] = curCount;
            }
        }

        return typesAll;
    }

    /// <summary>
    /// Lesson events return true only on the first registration of that lesson number in that
    /// language, and each kind keeps its own total and sequence.
    /// </summary>
    public static bool LessonStarted(Lesson lesson) {
        return RegisterTaskEvent(lesson.number, lesson.language, lessonKey + startedKey,
            ref sequenceOfLessonsStarted, ref totalLessonsStarted);
    }
    public static bool LessonFinished(Lesson lesson) {
        return RegisterTaskEvent(lesson.number, lesson.language, lessonKey + finishedKey,
            ref sequenceOfLessonsFinished, ref totalLessonsFinished);
    }
    public static bool LessonDoneMost(Lesson lesson) {
        return RegisterTaskEvent(lesson.number, lesson.language, lessonKey + doneMostKey,
            ref sequenceOfLessonsDoneMost, ref totalLessonsDoneMost);
    }
    public static bool LessonDone(Lesson lesson) {
        return RegisterTaskEvent(lesson.number, lesson.language, lessonKey + doneKey,
            ref sequenceOfLessonsDone, ref totalLessonsDone);
    }

    /// <summary>
    /// Task starts and all download events pass the noSequence marker, so they keep totals and
    /// counts but no sequence.
    /// </summary>
    public static bool TaskStarted(Task task) {
        return RegisterTaskEvent(task.taskId, task.lesson.language, taskKey + startedKey,
            ref noSequence, ref totalTasksStarted);
    }
    public static bool TaskFinished(Task task) {
        return RegisterTaskEvent(task.taskId, task.lesson.language, taskKey + finishedKey,
            ref sequenceOfTasksFinished, ref totalTasksFinished);
    }
    /// <summary>
    /// The type registration runs on every call, not only when the task is done for the first time.
    /// </summary>
    public static bool TaskDone(Task t) {
        bool result = RegisterTaskEvent(t.taskId, t.lesson.language, taskKey + doneKey,
            ref sequenceOfTasksDone, ref totalTasksDone);

        TaskTypeDone(t);
        return result;
    }
    /// <summary>
    /// Task type totals share the "task_done_" prefix with TaskDone and add the type after an
    /// underscore.
    /// </summary>
    public static bool TaskTypeDone(Task t) {
        return RegisterTaskTypeEvent(t.taskId, t.lesson.language, taskKey + doneKey, t.type,
            ref noSequence, ref totalTaskTypeDone, ref listOfTaskTypes);
    }

    public static bool DownloadsStarted(Lesson lesson) {
        return RegisterTaskEvent(lesson.number, lesson.language, downloadKey + startedKey,
            ref noSequence, ref totalDownloadsStarted);
    }
    public static bool DownloadsFinished(Lesson lesson) {
        return RegisterTaskEvent(lesson.number, lesson.language, downloadKey + finishedKey,
            ref noSequence, ref totalDownloadsFinished);
    }
    public static bool DownloadsDone(Lesson lesson) {
        return RegisterTaskEvent(lesson.number, lesson.language, downloadKey + doneKey,
            ref noSequence, ref totalDownloadsDone);
    }

    /// <summary>
    /// Reloads all totals and sequences from storage. Start calls it after Lesson.Init and before
    /// user properties or events are sent.
    /// </summary>
    public static void UpdateTotalsForLessons() {

        totalLessonsStarted = UserPrefs.GetInt(lessonKey + startedKey + totalKey, 0);
        totalLessonsFinished = UserPrefs.GetInt(lessonKey + finishedKey + totalKey, 0);
        totalLessonsDoneMost = UserPrefs.GetInt(lessonKey + doneMostKey + totalKey, 0);
        totalLessonsDone = UserPrefs.GetInt(lessonKey + doneKey + totalKey, 0);
        totalTasksStarted = UserPrefs.GetInt(taskKey + startedKey + totalKey, 0);
        totalTasksFinished = UserPrefs.GetInt(taskKey + finishedKey + totalKey, 0);
        totalTasksDone = UserPrefs.GetInt(taskKey + doneKey + totalKey, 0);
        totalDownloadsStarted = UserPrefs.GetInt(downloadKey + startedKey + totalKey, 0);
        totalDownloadsFinished = UserPrefs.GetInt(downloadKey + finishedKey + totalKey, 0);
        totalDownloadsDone = UserPrefs.GetInt(downloadKey + doneKey + totalKey, 0);
        // Sequences are also cut to maxLength on load, so an over-long stored value does not reach
        // the user properties.
        sequenceOfLessonsStarted = PlayerPrefs.GetString(lessonKey + startedKey + sequenceKey, "").Truncate(maxLength);
        sequenceOfLessonsFinished = PlayerPrefs.GetString(lessonKey + finishedKey + sequenceKey, "").Truncate(maxLength);
        sequenceOfLessonsDone = PlayerPrefs.GetString(lessonKey + doneKey + sequenceKey, "").Truncate(maxLength);
        sequenceOfTasksFinished = PlayerPrefs.GetString(taskKey + finishedKey + sequenceKey, "").Truncate(maxLength);
        sequenceOfTasksDone = PlayerPrefs.GetString(taskKey + doneKey + sequenceKey, "").Truncate(maxLength);
        listOfTaskTypes = RestoreTaskTypesTotals(taskKey + doneKey, ref totalTaskTypeDone);
    }

    /// <summary>
    /// Adds common context fields to a copy of aDictionary, where keys set by the caller win over
    /// the defaults. Nothing is sent before Start sets didStart. Before sending, changed user
    /// properties are pushed with UpdateUserProps(false).
    /// </summary>
    public static void SendEvent(string eventName, IDictionary<string, object> aDictionary) {
        float realtime = Time.realtimeSinceStartup;
        Dictionary<string, object> additional = new Dictionary<string, object>() {
			{ "setLanguage", Settings.Language },
			{ "level", Settings.LevelOfDifficulty },
			{ "testMode", Settings.AutoTest ? "autoTest" : "no" },
			{ "appTimeActive", realtime.ToString("f1") },
			{ "appTimeInFocus", AppTimeActive().ToString("f1") },
			{ "appTimeSinceInstall", AppTimeSinceInstall().ToString("f0") },
			{ "daysSinceInstall", DaysSinceInstall() }
		};

        // Copying leaves the caller's dictionary unchanged.
        Dictionary<string, object> d = new Dictionary<string, object>(aDictionary);
        foreach (var pair in additional) {
            if (!d.ContainsKey(pair.Key))
                d.Add(pair.Key, pair.Value);
        }
        // The install time persisted by AppTimeSinceInstall was already updated above, even when
        // the event itself is dropped here.
        if (didStart) {
            UpdateUserProps(false);
            if (AppConfig.EnableAmplitude) {
                AmplitudeS.Instance.LogEvent(eventName, d);
            }
        }
    }
    /// <summary>
    /// Reports the user's answer to an engagement scene along with the current share and auto-show
    /// counters; destination is fixed to "unknown".
    /// </summary>
    public static void SendEngagementResponceEvent(string engagementType, string response, string param = "") {
        string eventName = "engagementResponse";
        Dictionary<string, object> keyValues = new Dictionary<string, object>(){
            { "request", engagementType },
            { "response", response },
            { "param", param },
            { "destination", "unknown" },
            { "timesShown", timesQuestionAboutShareAsked },
            { "timesShared", timesShareWithFriendsPressed },
            { "timesAutoShown", timesSysSceneAutoShown }
        };
        SendEvent(eventName, keyValues);
    }
    /// <summary>
    /// Posts the install form to url and marks "app_installed_event_sent" when the request finishes
    /// without an error. The device summary is one string with a "name = value" line per field.
    /// </summary>
    System.Collections.IEnumerator postInstallTrackingRequest(string url, bool isTrackingEnabled = false) {
        WWWForm form = new WWWForm();
        form.AddField("event", "MOBILE_APP_INSTALL"); // mandatory
        form.AddField("advertiser_tracking_enabled", isTrackingEnabled ? "1" : "0"); // mandatory
        form.AddField("application_tracking_enabled", "1"); // mandatory
        form.AddField("bundle_id", Application.identifier); // mandatory
        form.AddField("bundle_version", Application.version);
        string deviceSysInfo = "";
        deviceSysInfo += "deviceModel = " + SystemInfo.deviceModel + "\n";
        deviceSysInfo += "deviceName = " + SystemInfo.deviceName + "\n";
        deviceSysInfo += "deviceType = " + SystemInfo.deviceType.ToString() + "\n";
        deviceSysInfo += "processorCount = " + SystemInfo.processorCount.ToString() + "\n";
        deviceSysInfo += "processorFrequency = " + SystemInfo.processorFrequency.ToString() + "\n";
        deviceSysInfo += "processorType = " + SystemInfo.processorType + "\n";
        // Round-trip "o" format: an ISO 8601 local time including its offset.
        form.AddField("time", DateTime.Now.ToString("o"));
        form.AddField("device_id", SystemInfo.deviceUniqueIdentifier); // mandatory
        form.AddField("device_os", SystemInfo.operatingSystem); // mandatory
        form.AddField("device_system_info", deviceSysInfo);
        WWW www = new WWW(url, form);
        yield return www;
        // An empty error string means the request succeeded.
        if (string.IsNullOrEmpty(www.error)) {
            Debug.Log("postURL to " + url + " returned Ok!: " + www.text);
            PlayerPrefs.SetInt("app_installed_event_sent", 1);
        } else {
            Debug.Log("postURL to " + url + " returned Error: " + www.error);
        }

        // Disposes the request after its result has been read.
        www?.Dispose();
    }

    /// <summary>
    /// Static hook that rebuilds the difficulty level labels on the controller's main script.
    /// </summary>
    public static void OnFeaturesUpdate() {
        CyvibexController.mainScript.UpdateLocalizableTexts();
    }
    /// <summary>
    /// Builds one entry per difficulty level named "&lt;translated Level&gt;: n" with n starting at
    /// 1, plus a last universal entry when enabled. With three levels and the universal level
    /// shown, ids run from 0 to 3, and the last name ends with ALL, or with a Russian label when
    /// the language is "ru".
    /// </summary>
    public void UpdateLocalizableTexts() {
        string namePref = Localization.Translate("Level");
        // The array is sized for the universal slot even when ShowUniversalLevel is false; in that
        // case the slot keeps default values.
        difficultyLevels = new Settings.DifficultyLevel[Features.difficultyLevelsWithUniversal];
        int i = 0;
        for (; i < Features.difficultyLevels; i++) {
            difficultyLevels[i].id = i;
            difficultyLevels[i].name = namePref + ": " + (i + 1).ToString() ;
        }
        if (Settings.ShowUniversalLevel) {
            difficultyLevels[i].id = i;
            difficultyLevels[i].name = namePref + ": " + (Settings.Language == "ru" ? "ВСЕ" : "ALL");
        }
    }
	/// <summary>
	/// Derives the install and update flags from the stored versions and writes the current version
	/// back, so the next launch sees an ordinary start.
	/// </summary>
	void UpdateAppLifecycleFlags() {


		isWizardShown = UnityEngine.PlayerPrefs.GetInt("wizard_shown") == 1;
		var appVersion = UnityEngine.PlayerPrefs.GetString("app_version");
        var firstInstallAppVersion = UnityEngine.PlayerPrefs.GetString("first_install_app_version");
		// "first_install_app_version" is written only on a fresh install that finds no stored
		// value for it.
		if (string.IsNullOrEmpty (appVersion)) { // App fresh install
			Main.GetInstance ().isFreshAppInstall = true;
            if (string.IsNullOrEmpty(firstInstallAppVersion)) {
                UnityEngine.PlayerPrefs.SetString("first_install_app_version", Settings.APP_VERSION);

            }

        } else if (!appVersion.Equals (Settings.APP_VERSION)) { // App fresh update 
			Main.GetInstance ().isFreshAppUpdate = true;
		}

		// A fresh install or update is the only time the stored version is rewritten, and in a
		// development build the only time developer mode is forced on here.
		if (Main.GetInstance().isFreshAppInstall || Main.GetInstance().isFreshAppUpdate) {
			UnityEngine.PlayerPrefs.SetString ("app_version", Settings.APP_VERSION);


			if (Settings.DevApp) { // Force Dev mode to enabled
                
				Settings.DeveloperMode = true;
            }
		}
		// Keeps the previous stored version, empty on a fresh install, for the migrations and the
		// AppUpdated event in Start.
		oldVersion = appVersion;
	}
	/// <summary>
	/// Sets a new loading target and waits just long enough for the bar to move at its minimum
	/// speed. Time already spent since the last step counts toward the animation: that share of the
	/// distance is jumped at once, and Update animates the rest. Example: going from 0 to 30 after
	/// 0.1 seconds, the full move takes 0.21 seconds, so 0.11 seconds remain, about 15.7 points are
	/// left to animate, and the bar starts at about 14.3.
	/// </summary>
	IEnumerator setTargetProgressAndWait(float pct) {
		animatedLoadingProgress = targetLoadingProgress;
        // A backwards move, such as 85 to 30 before a migration, gives a zero wait, and the bar
        // jumps straight to the new value.
        float delta = pct - targetLoadingProgress;
		targetLoadingProgress = pct;
		float passed = Time.realtimeSinceStartup - stTime;
		// Advancing stTime to now makes Update's elapsed time count from this call.
		stTime += passed;
		additionalSplashProgressTime = Mathf.Max(0f, minProgressAnimationTime * (delta / 100f) - passed);
        additionalSplashProgressPct = delta * additionalSplashProgressTime / (minProgressAnimationTime * (delta / 100f));
		animatedLoadingProgress += delta - additionalSplashProgressPct;
		// WaitForSeconds counts scaled time, while Update interpolates with real time.
		yield return new WaitForSeconds (additionalSplashProgressTime);
		// Restarting the clock after the wait keeps this step's time out of the next step's
		// elapsed time.
		stTime = Time.realtimeSinceStartup;
	}
	/// <summary>
	/// Sets up shared state before Start runs. That covers rotation for the matched device model,
	/// switching off Unity Analytics and performance reporting, the singleton references and scene
	/// stack, base objects and config, the console and OneSignal helper, fonts, deep links and the
	/// safe area.
	/// </summary>
	private void Awake () {
		// A device model containing the checked text gets rotation to all four orientations.
		if(SystemInfo.deviceModel.IndexOf("chromebook", System.StringComparison.OrdinalIgnoreCase ) > -1) {
			CyvibexController.isChromebookMode = true;
			CyvibexController.isAutoRotationAllowedForAll = true;
			Screen.autorotateToPortraitUpsideDown = true;
			Screen.autorotateToPortrait = true;
			Screen.autorotateToLandscapeLeft = true;
			Screen.autorotateToLandscapeRight = true;
			CyvibexController.SetScreenAutoRotation();
		}


		// Unity's own analytics and performance reporting are switched off; events in this class
		// go through Amplitude.
		Analytics.initializeOnStartup = false;
        Analytics.enabled = false;
        PerformanceReporting.enabled = false;
		Analytics.limitUserTracking = false;
		Analytics.deviceStatsEnabled = false;
		CyvibexController.isWebGl = false;
		
		
		
		// Assigned before the rest of setup, so GetInstance already returns this instance to
		// anything called below.
		mainScpt = this;
        // None at the bottom of the stack marks that no scene has been pushed yet.
        ScenesCtrl.scenesStack = new Stack<ScenesCtrl.SceneEnum>();
        ScenesCtrl.scenesStack.Push(ScenesCtrl.SceneEnum.None);

		// AppTimeActive returns zero while CyvibexController.mainScript is null.
		CyvibexController.mainScript = this;
        CyvibexController.tempObj = new GameObject("Temp");
        CyvibexController.InitBaseObjs();

		// Start reads the AppConfig flavor and feature switches, so config is initialized here
		// first.
		AppConfig.Init();
        CyvibexController.console = base.gameObject.AddComponent<Console>();

        oneSignalHelper = base.gameObject.AddComponent<OneSignalHelper>();

        CyvibexController.InitFontPref();
        Settings.UpdateCachedFlags();
		CyvibexController.mainCamera.backgroundColor = CyvibexController.MainCameraDefColor;

		CyvibexController.deepLinkCtrl = base.gameObject.AddComponent<Cyvibex.Controllers.DeepLinkCtrl>();

		PlatformAPIs.Init();

		// An unSafeAspect above 0.99 is recorded as landscape.
		CyvibexController.isLandscapeLast = CyvibexController.mainCamera.unSafeAspect > 0.99f;
        CyvibexController.InitSafeArea ();
	}
    /// <summary>
    /// Runs the loading sequence as a coroutine, and each yield on setTargetProgressAndWait
    /// advances the bar. Feature data, the language list and app texts are fetched before the font,
    /// controller and lessons are initialized. The order matters because later steps translate
    /// strings and read feature flags loaded by earlier ones.
    /// </summary>
    IEnumerator Start() {
        LoadingProgress.Instance.Show(false, true, AppConfig.loadingIndicatorPosY);
        testStTime = stTime = Time.realtimeSinceStartup;
        CheckFirebaseAvailability();

        LoadingProgress.Instance.SetProgress(0f);
        targetLoadingProgress = 0f;
        // A splash is downloaded only when the loading indicator reports that it needs one.
        if (LoadingProgress.Instance.IsUbmSplashNeedDwn()) {
            LoadingProgress.Instance.DownloadAndShowUbmSplash();
        }

        // Flavors other than CyviBex run in developer mode.
        if (AppConfig.flavor != AppConfig.Flavor.CyviBex) {
            Settings.DeveloperMode = true;
        }
        CyvibexController.isStandalone = true;

        // Waits for the standalone resize coroutine before GPU speed estimation starts.
        yield return StartCoroutine(CyvibexController.deepLinkCtrl.ResizeStandaloneIe(1.33f));
        Settings.StartGPUSpeedEstimation();
		
		// Must run before the fresh update checks below, which read isFreshAppUpdate and
		// oldVersion as set here.
		UpdateAppLifecycleFlags();
		yield return StartCoroutine(GetAdditionalDataJsonIe());
		yield return StartCoroutine(setTargetProgressAndWait(30f));

        CyvibexController.InitSafeArea();
		yield return StartCoroutine(GetLanguagesJsonIe());
		// On a fresh update of the CyviBex flavor whose build number is at least 639 and below
		// 700, the stored file for lesson "853" is deleted if present.
		if (AppConfig.flavor == AppConfig.Flavor.CyviBex && isFreshAppUpdate) {
			System.Version v;
			System.Version.TryParse(Settings.APP_VERSION, out v);
			if (v.Build >= 639 && v.Build < 700) {
				// Remove test lesson
				string path = Storage.GetLessonNumPath("853");
				if (Storage.FileExists(path)) {
					Storage.DeleteFile(path);
				}
			}
		}
		yield return StartCoroutine(setTargetProgressAndWait(35f));
		yield return StartCoroutine(GetAppTextsAndInitIe());
		yield return StartCoroutine(setTargetProgressAndWait(40f));

		// Fonts and the fail texture are prepared after the app texts are loaded.
		CyvibexController.InitFont();
        Storage.GetFailTexture();

		yield return StartCoroutine(setTargetProgressAndWait(50f));
		CyvibexController.Init (this);
		yield return StartCoroutine(setTargetProgressAndWait(60f));
		Lesson.Init ();
		yield return StartCoroutine(setTargetProgressAndWait(70f));
        UpdateTotalsForLessons ();
		yield return StartCoroutine(setTargetProgressAndWait(85f));

        // Difficulty labels are built only now because they use translated text.
        OnFeaturesUpdate();

        gameObject.AddComponent<InputS>();
        gameObject.AddComponent<NeverSleep>();

        // Running in the background keeps the player updating while the window lacks focus.
        if (UnityEngine.Application.isEditor || CyvibexController.isStandalone) {
            UnityEngine.Application.runInBackground = true;
        }

        // Amplitude is initialized only when enabled in the config, matching the check in
        // SendEvent.
        AmplitudeS amp = AmplitudeS.Instance;
        if (AppConfig.EnableAmplitude) {
            amp.logging = true;
            amp.setServerUrl("https://api2.amplitude.com");
            amp.init(AppConfig.amplitudeApiKey);
        }

        // The first full user property send runs before didStart is set, so every event sent from
        // here on carries current properties.
        UpdateUserProps();
        // send install
        didStart = true;
        // First event sent after didStart allows events.
        string eventName = "AppStart";
        Dictionary<string, object> keyValues = new Dictionary<string, object>(){
            { "appVersion", Application.version },
            { "devMode", Settings.DeveloperMode ? "true" : "false" },
            { "bundleId", Application.identifier },
            { "deviceUniqueId", SystemInfo.deviceUniqueIdentifier }
        };
        SendEvent(eventName, keyValues);

        // AppUpdated carries both the previous and the current version.
        if (isFreshAppUpdate) {
            string str = "AppUpdated";
            Dictionary<string, object> keyVal = new Dictionary<string, object>(){
                { "oldVersion", oldVersion },
                { "appVersion", Application.version },
                { "devMode", Settings.DeveloperMode ? "true" : "false" },
                { "bundleId", Application.identifier },
                { "deviceUniqueId", SystemInfo.deviceUniqueIdentifier }
        };
            SendEvent(str, keyVal);
        }
        // A fresh install clears local results and marks both score migrations done, so the
        // migration block below skips them.
        if (isFreshAppInstall) {
            LessonResult.RemoveAllFromLocal();
            Settings.IsScoresMigrated = true;
            Settings.IsLvlBugMigrated = true;
        }

        Debug.Log("Main.Start: app_version=" + Settings.APP_VERSION +
             "; API ver =" + Storage.ApiVersionUrlString +
             ";  wizShown=" + isWizardShown.ToString() +
             "; server=" + (Settings.ProductionServer ? "prod" : "stage") + " fromWeb:" + (Settings.LoadAllFromWeb ? "yes" : "no"));
        // The patch number is the third dot-separated part of the old version, so "2.0.287" gives
        // 287. A version with fewer parts or a non-numeric third part leaves it at 0.
        if (isFreshAppUpdate) {
            int oldPatch = 0;
            if (!string.IsNullOrEmpty(oldVersion)) {
                string[] parts = oldVersion.Split(new char[] { '.' });
                if (parts.Length > 2) {
                    try {
                        oldPatch = System.Convert.ToInt32(parts[2]);
                    } catch (Exception) {
                    }
                }
            }
            UnityEngine.Debug.Log("Test if need migration from <" + oldVersion + ">, patch " + oldPatch.ToString() + " to <" + Settings.APP_VERSION + ">");

			// Because an unparsed patch stays 0, the patch test below also holds for such
			// versions, and the reset runs.
			if (oldVersion == Settings.APP_VERSION_EASTER16_RELEASE
                || oldVersion == Settings.APP_VERSION_CHRISTMAS16_PRERELEASE
                || oldVersion == Settings.APP_VERSION_CHRISTMAS16_RELEASE
                || oldPatch < 85) {
                UnityEngine.Debug.Log("Migration from " + oldVersion + " to " + Settings.APP_VERSION + ": resetting app Dev flag and download flag for 6 lessons!");
				Settings.DeveloperMode = false;
                // Clears the downloaded flag of the six listed lessons in the first two available
                // languages, so their assets count as not downloaded.
                int[] idx54lessons = { 80, 81, 82, 55, 62, 66 };
                for (int i = 0; i < idx54lessons.Length; i++) {
                    Lesson.SetAndSaveAssetsDownloadedForLang(idx54lessons[i], Localization.GetAvailableLangShortCodes()[0], false);
                    Lesson.SetAndSaveAssetsDownloadedForLang(idx54lessons[i], Localization.GetAvailableLangShortCodes()[1], false);
                }

            }
            // Only for the listed old versions, and only when both stored strings are non-empty:
            // the "doneMost" sequence key gets the finished sequence, the finished counts get the
            // "doneMost" counts, and the finished total gains the "doneMost" total.
            if (oldVersion == Settings.APP_VERSION_CHRISTMAS18_RELEASE || oldVersion == "2.0.287" || oldVersion == "2.0.286") {
                UnityEngine.Debug.Log("Migration from " + oldVersion + " to " + Settings.APP_VERSION + ": fixing LessonFinished counter!");

                string key = lessonKey + finishedKey;
                string keyPref = lessonKey + doneMostKey;
                sequenceOfLessonsFinished = UnityEngine.PlayerPrefs.GetString(key + sequenceKey, "");
                string cntsStr = UnityEngine.PlayerPrefs.GetString(keyPref + countsKey, "");
				if (!string.IsNullOrEmpty(sequenceOfLessonsFinished) && !string.IsNullOrEmpty(cntsStr)) {
					UnityEngine.PlayerPrefs.SetString(keyPref + sequenceKey, sequenceOfLessonsFinished);
					UnityEngine.PlayerPrefs.SetString(key + countsKey, cntsStr);
					int addFinished = UnityEngine.PlayerPrefs.GetInt(keyPref + totalKey, 0);
					int oldFinished = totalLessonsFinished;

					// Example: finished 3 plus a doneMost total of 4 gives 7; with done at 9 it is
					// raised to 9, because finished may not fall below done.
					totalLessonsFinished += addFinished;
					if (totalLessonsFinished < totalLessonsDone) {
						totalLessonsFinished = totalLessonsDone;
					}
					UserPrefs.SetInt(key + totalKey, totalLessonsFinished);
					Dbg.Log("Updating totalLessonsFinished from "
							+ oldFinished.ToString() + " to " + totalLessonsFinished.ToString()
							+ " doneMostCnts:" + cntsStr, Color.red);
				}
            }

            // In preloaded mode an update marks preloaded assets as not unpacked before
            // Storage.UnpackPreloaded runs further down.
            if (AppConfig.AppPreloadedMode) {
                Settings.PreloadedAssetsUnpacked = false;
            }
            
            SettingsScene.ResetNotifyRequestDenyCount();
        }

        // Runs on a fresh install and on any launch until "app_installed_event_sent" is set. The
        // AppInstalled event and the install POST are sent only while
        // "app_installed_analytics_sent" is unset, and that flag is set right after them.
        if (isFreshAppInstall || PlayerPrefs.GetInt("app_installed_event_sent") != 1) {
            string installTracking = "https://stage.api.cyvibex.example/api/app_installed";
            string installTrackingProd = "https://api.cyvibex.example/api/app_installed";
            Debug.Log("Sending App Install event to " + installTrackingProd + "; isFreshAppInstal=" + isFreshAppInstall.ToString()+
                "; isAppFreshUpdate=" + isFreshAppUpdate.ToString());
            if (PlayerPrefs.GetInt("app_installed_analytics_sent") != 1) {
                var str = "AppInstalled";
                Dictionary<string, object> keyVal = new Dictionary<string, object>(){
                    { "appVersion", Application.version },
                    { "devMode", Settings.DeveloperMode ? "true" : "false" },
                    { "bundleId", Application.identifier },
                    { "deviceUniqueId", SystemInfo.deviceUniqueIdentifier },
                    { "isUpdate", isFreshAppUpdate ? "0" : "1" }
                };
                SendEvent(str, keyVal);
                StartCoroutine(postInstallTrackingRequest(Settings.DevApp ? installTracking : installTrackingProd));
                PlayerPrefs.SetInt("app_installed_analytics_sent", 1);
            }
            // Set right after the POST is started, without waiting for its result.
            PlayerPrefs.SetInt("app_installed_event_sent", 1);
        }

        // A fresh install, or an update that finds the "/api" directory, writes the marker file
        // and assumes the sandbox exists. Otherwise its presence is checked, and a developer
        // warning is logged when it is missing.
        if (isFreshAppInstall || (isFreshAppUpdate && Storage.DirectoryExists("/api"))) {
            Storage.SaveMagicFileToSandbox();
            CyvibexController.isSandboxExist = true;
        } else {
            CyvibexController.isSandboxExist = Storage.CheckSandboxExist();
            if (!CyvibexController.isSandboxExist) {
                Dbg.LogDevWarning("magic file not exist by path: " + Storage.directory, "Sandbox is lost!", "sandbox");
            }
        }

        // Migrations for earlier installs: the full score migration if scores are not migrated
        // yet, otherwise the level-bug migration alone. A migration that throws leaves its flag
        // unset, so it is attempted again on the next launch.
        if (!isFreshAppInstall && AppConfig.flavor == AppConfig.Flavor.CyviBex) {
            if (!Settings.IsScoresMigrated) {
                yield return StartCoroutine(setTargetProgressAndWait(30f));
                // The progress bar is set back to 30 before the migration and moved to 80 after
                // it.
                yield return CoroutineUtils.StartThrowingCoroutine(this, Scores.MigrateAllFromLessons(true), (ex) => {
                    if (ex != null) {
                        Dbg.LogWarning("Scores migration threw exception: " + ex);
                        return;
                    }
                    Settings.IsScoresMigrated = true;
                    Settings.IsLvlBugMigrated = true;
                });
                yield return StartCoroutine(setTargetProgressAndWait(80f));
            } else if (!Settings.IsLvlBugMigrated) {
                yield return StartCoroutine(setTargetProgressAndWait(30f));
                yield return CoroutineUtils.StartThrowingCoroutine(this, Scores.MigrateAllFromLessons(false), (ex) => {
                    if (ex != null) {
                        Dbg.LogWarning("LvlBug migration  threw exception: " + ex);
                        return;
                    }
                    Settings.IsLvlBugMigrated = true;
                });
                yield return StartCoroutine(setTargetProgressAndWait(80f));
            }
            // The presence of the old preference keys decides whether published lessons and
            // downloaded-asset data are migrated.
            if (PlayerPrefs.HasKey("lessons-published")) {
                Settings.MigratePublishedLessons();
                yield return StartCoroutine(setTargetProgressAndWait(87f));
            }
            if (PlayerPrefs.HasKey("assets-downloaded-for")) {
                Settings.MigrateLessonAssetsDownloaded();
                yield return StartCoroutine(setTargetProgressAndWait(95f));
            }
        }


        // Sticker lesson indexes are loaded only in adventure mode.
        if (AppConfig.isAdventureMode) {
            Lesson.LoadStickersLessonsIdxs();
        }

		Storage.UnpackPreloaded();
		
		// isWizardTest forces the wizard even after it has been shown.
		isShowingWizard = isWizardTest || !isWizardShown;

        
		PlatformAPIs.Instance.InitNotificationCenter();
        if (AppConfig.EnablePushNotification) {
            StartCoroutine(oneSignalHelper.InitPushNotifications(Settings.DevApp));
        }

		CyvibexController.soonStr = Localization.Translate ("soon");

        // The bar reaches 100 before didMainStartCompleted is set, and setting that flag stops
        // Update from animating the bar.
        yield return StartCoroutine(setTargetProgressAndWait(100f));
        CyvibexController.SetShowGooglePlayPrompt();

        // ScheduleNotificationIe waits for this flag, and the Escape key is ignored until it is
        // set.
        didMainStartCompleted = true;
        PlatformAPIs.ClearAllDeliveredNotifications();
        // The last argument tells the music controller whether all three startup downloads
        // completed.
        CyvibexController.backgrdMusicController.Init(isFreshAppUpdate, 
           isGetAddDataJson && isGetLanguagesJson && isGetAppTextsAndInit);

        // A fresh install does not resume auto testing, even when the setting is on.
        if(!isFreshAppInstall && Settings.AutoTest)
        {
            AutoTest.SwitchAutoTest(true);
        }

        // Set for the home load and first-scene routing below and cleared right after them.
        DialogM.isPreventDestroy = true;
        CyvibexController.HideLoadingIndicator();
        CyvibexController.SetFlavorFrame(-1f);
        // The setup route is taken when the wizard should show or no user age is set.
        bool setLanguage = isShowingWizard || Settings.UserAge < 1;

        DialogM.DestroyObj(false);
		CyvibexController.LoadHome(false, false);

        // The setup route opens the language or avatars scene when the avatars scene is enabled.
        // Otherwise it opens the users scene for a confirmed user code outside preloaded mode with
        // the age selector on, and the age scene in all other cases.
        if (setLanguage) {
            if (AppConfig.isAvatarsScene) {
                if (AppConfig.isLangScene) {
                    CyvibexController.LoadLanguageScene();
                } else {
                    CyvibexController.LoadAvatarsScene();
                }
            } else {
                var userCode = Settings.UserCode;
                if (!AppConfig.AppPreloadedMode && !string.IsNullOrEmpty(userCode) && AppConfig.EnableAgeSelector && PlayerPrefs.GetInt("IsLanguageConfirmed") > 0) {
                    CyvibexController.LoadUsersScene(userCode, false, true);
                } else {
                    CyvibexController.LoadAgeScene(true);
                }
            }
            if (!AppConfig.isSubtitleBtn) {
                Settings.SetFlag("hideHeaderText", true);
            }
        } else {
            // With a user code, the first master gift code the user holds wins; otherwise the user
            // code itself is used if it is a gift code. If neither applies, the activation scene
            // opens and the stored code data are cleared.
            var userCode = Settings.UserCode;
            if (!string.IsNullOrEmpty(userCode)) {
                var code = string.Empty;
                foreach (var c in ActivationCodeScene.PBSmasterCodes) {
                    if (Settings.HasGiftCode(c)) {
                        code = c;
                        ActivationCodeScene.CodePBSmaster = c;
                        break;
                    }
                }
                if (!string.IsNullOrEmpty(code)) {
                    CyvibexController.LoadUsersScene(code, false, true);
                } else if (Settings.HasGiftCode(userCode)) {
                    CyvibexController.LoadUsersScene(userCode, false, true);
                } else {
                    CyvibexController.LoadActivationCodeScene(false, 2);

                    // Removes the user code from the activation code string, then resets the
                    // partner id and "user_pass".
                    if (!string.IsNullOrEmpty(Settings.ActivationCode)) {
                        Settings.ActivationCode = Settings.ActivationCode.Replace(userCode, string.Empty);
                    }
                    Settings.PartnerId = string.Empty;
                    PlayerPrefs.SetInt("user_pass", 0);
                }
            } else {
                string act, dest;
                // Without a user code, the welcome scene is considered only when the launch came
                // without a notification action, and if it is not shown the last lesson is
                // resumed.
                didGetNotificationTap = PlatformAPIs.CheckWasNotifTap(out act, out dest);
                if (string.IsNullOrEmpty(act))
                    ShowWelcomeIfNeeded(didGetNotificationTap, false, false, (isShow) => {
                        if (!isShow) {
                            RestartLesson();
                            // When shop adverts are enabled, TestIfShouldShowShopAdvert runs
                            // before the diamond check and records the current time. So the
                            // three-day window restarts even when the advert is not shown.
                            if (AppConfig.isShowShopAdvert && TestIfShouldShowShopAdvert() && Scores.TotalAdditionalScores > 100) {
                                Cyvibex.TaskScripts.StickersScene.ShowShopAdvertDialog();
                            }
                        }
                    });
            }
        }

		DialogM.isPreventDestroy = false;
        // Lesson scroll indexes and A/B experiments are set after the first scene is chosen.
        HomeScene.InitLessonsIdxForScroll();
		ABTesting.SetABtestingExperiments();

        gameObject.AddComponent<PlayGamesScript>().Init();
        
        // Enables the per-frame download check in Update.
        didMainStartCompletedWithHome = true;
        // Seeds the background time, so the first later foreground check in
        // EngagementFlow_OnForeground measures from the end of startup.
        timeOfLastBackgroundEvent = Time.realtimeSinceStartup;
        CyvibexController._OrientationHandler = gameObject.AddComponent<Cyvibex.Handlers.OrientationHandler>();
        if(Settings.DeveloperMode || Settings.AutoTest) {
            DevPanel.Instance.CreatePanel();
        }
        Dbg.Log("App loading time = " + (Time.realtimeSinceStartup - testStTime), Color.green);
    }

    /// <summary>
    /// Starts the platform permission request as a coroutine. When push is enabled, it also
    /// registers with OneSignal right away, without waiting for the answer.
    /// </summary>
    public void RequestNotificationInitAndPermission(Action<bool> callback) {
        StartCoroutine(PlatformAPIs.Instance.RequestNotificationInitAndPermissionIe(callback));
        if (AppConfig.EnablePushNotification) {
            oneSignalHelper.RegisterForPushNotificationsNow();
        }
    }

    /// <summary>
    /// Each counter below lives directly in PlayerPrefs, so every get or set reads or writes
    /// storage. The static ones are also used from static methods such as
    /// SendEngagementResponceEvent.
    /// </summary>
    public int lastAppTimeSinceInstallShareAsked {
        get { return PlayerPrefs.GetInt("lastAppTimeSinceInstallShareAsked", 0); }
        set { PlayerPrefs.SetInt("lastAppTimeSinceInstallShareAsked", value); }
    }
    public static int timesQuestionAboutShareAsked {
        get { return PlayerPrefs.GetInt("timesQuestionAboutShareAsked", 0); }
        set { PlayerPrefs.SetInt("timesQuestionAboutShareAsked", value); }
    }
    public static int timesSysSceneAutoShown {
        get { return PlayerPrefs.GetInt("timesSysSceneAutoShown", 0); }
        set { PlayerPrefs.SetInt("timesSysSceneAutoShown", value); }
    }
    public int timesRateAppPressed {
        get { return PlayerPrefs.GetInt("timesRateAppPressed", 0); }
        set { PlayerPrefs.SetInt("timesRateAppPressed", value); }
    }
    public int timesRateAppShown {
        get { return PlayerPrefs.GetInt("timesRateAppShown", 0); }
        set { PlayerPrefs.SetInt("timesRateAppShown", value); }
    }
    public static int timesShareWithFriendsPressed {
        get { return PlayerPrefs.GetInt("timesShareWithFriendsPressed", 0); }
        set { PlayerPrefs.SetInt("timesShareWithFriendsPressed", value); }
    }
    public int timesShareWithFriendsShown {
        get { return PlayerPrefs.GetInt("timesShareWithFriendsShown", 0); }
        set { PlayerPrefs.SetInt("timesShareWithFriendsShown", value); }
    }
    public int totalTasksFinishedWhenShareAsked {
        get { return PlayerPrefs.GetInt("totalTasksFinishedWhenShareAsked", 0); }
        set { PlayerPrefs.SetInt("totalTasksFinishedWhenShareAsked", value); }
    }
    public int timesQuestionAboutNotificationsAsked {
        get { return PlayerPrefs.GetInt("timesQuestionAboutNotificationsAsked", 0); }
        set { PlayerPrefs.SetInt("timesQuestionAboutNotificationsAsked", value); }
    }
    public int timesFinishedSectionCongrats {
        get { return PlayerPrefs.GetInt("timesFinishedSectionCongrats", 0); }
        set { PlayerPrefs.SetInt("timesFinishedSectionCongrats", value); }
    }
    public int timesPaperInviteShown {
        get { return PlayerPrefs.GetInt("timesPaperInviteShown", 0); }
        set { PlayerPrefs.SetInt("timesPaperInviteShown", value); }
    }
    public static int remindLaterPaperInvite {
        get { return PlayerPrefs.GetInt("remindLaterPaperInvite", 0); }
        set { PlayerPrefs.SetInt("remindLaterPaperInvite", value); }
    }
    public static int timesMagnetShown {
        get { return PlayerPrefs.GetInt("timesMagnetShown", 0); }
        set { PlayerPrefs.SetInt("timesMagnetShown", value); }
    }

    /// <summary>
    /// Clears every engagement counter and sets the notify minute to -1, so MaybeShowSystemScene
    /// treats the user as never asked.
    /// </summary>
    public void MaybeShowSystemScene_ResetAllCounters() {
        Dbg.LogWarning("Resetting all engagement Counters!!!", Color.red);
        Settings.UserNotifyMinute = -1;
        lastAppTimeSinceInstallShareAsked = 0;
        totalTasksFinishedWhenShareAsked = 0;
        timesQuestionAboutShareAsked = 0;
        timesSysSceneAutoShown = 0;
        timesRateAppPressed = 0;
        timesRateAppShown = 0;
        timesShareWithFriendsPressed = 0;
        timesShareWithFriendsShown = 0;
        timesQuestionAboutNotificationsAsked = 0;
        timesFinishedSectionCongrats = 0;
        timesPaperInviteShown = 0;
        remindLaterPaperInvite = 0;
        timesMagnetShown = 0;
    }


    /// <summary>
    /// Picks at most one engagement scene to load and returns whether one was loaded. Paper scenes
    /// are checked first by lesson progress. If none is shown, the notify, rate or share question
    /// is considered once enough lesson time and finished tasks have built up since the last one.
    /// mustShow skips the cool-down and the time and task thresholds, but not the per-scene
    /// counters.
    /// </summary>
    public bool MaybeShowSystemScene(bool mustShow = false) {
        Dbg.LogDebug("========== MaybeShowSystemScene timesShown:" + timesSysSceneAutoShown + " mustShow:" + mustShow + " ==========", Color.blue);
        // During auto testing, engagement scenes stay off unless the auto-test engagement flag is
        // set.
        if(!mustShow) {
            if(Settings.AutoTest && !Settings.HasFlag(Settings.EngagementDuringAutoTestFlag)) {
                return false;
            }
        }
        // The accelerated engagement flag acts like mustShow.
        mustShow = mustShow || Settings.HasFlag(Settings.AcceleratedEngagementFlag);
		int timeInstalled = (int)AppTimeSinceInstall ();
		bool isShowing = false;

		if (Lesson.Count > 0 && Features.HasFlag ("okToEngage")) {

			// Cool-down: nothing is shown in the first 12 seconds of a run, or until
			// engageFrequency seconds of install time (70 by default) have passed since the last
			// shown scene. Example: last shown at 500 seconds and now at 560 gives 60, so the call
			// returns false.
			if (Time.realtimeSinceStartup < 12f || timeInstalled - lastAppTimeSinceInstallShareAsked < Features.GetInt ("engageFrequency", 70)) {
				if (!mustShow) {
					return false;
				}
			}

			// Paper scene choices, in order: the magnet once, the section congratulation once,
			// then the invite ladder.
			if(Lesson.IsSystemSceneReady(CyvibexController.SystemLesson.PaperScene) && !Features.HasFlag("hidePaper")) {
				float intPct = LessonResult.GetProgressForIntroLessons();
                float christmasPct = LessonResult.GetProgressForChristmasLessons();
                float easterPct = LessonResult.GetProgressForEasterLessons();
                float regularPct = LessonResult.GetProgressForRegularLessons();
                float totalPct = LessonResult.GetProgressTotalLessons();
				Debug.Log("LessonProgress: Intro:" + intPct + " Regular:" + regularPct + " Total:" + totalPct);
				// The magnet shows once, when the intro lessons are not complete and some total
				// progress exists.
				if (timesMagnetShown == 0 && intPct <= 99f && totalPct > 0f) {
					PaperScene.ShowMagnet = true;
					CyvibexController.LoadPaperScene();
					timesMagnetShown++;
					isShowing = true;
				} else {
					// A finished intro, Christmas or Easter section shows the congratulation once.
					if ((intPct > 99f || christmasPct > 99f || easterPct > 99f) && timesFinishedSectionCongrats == 0) {
						PaperScene.EngagementMode = true;
						PaperScene.TotalProgress = totalPct;
						CyvibexController.LoadPaperScene();
						timesFinishedSectionCongrats++;
						isShowing = true;
					} else if (Settings.BackendEmailReceived == 0
						&& (
						(timesPaperInviteShown == 0 && (regularPct > 67f || totalPct > 50f)) ||
						(timesPaperInviteShown <= 1 && (regularPct > 77f || totalPct > 70f) && remindLaterPaperInvite > 0) ||
						(timesPaperInviteShown <= 2 && (regularPct > 93f || totalPct > 75f) && remindLaterPaperInvite > 0) ||
						(timesPaperInviteShown <= 3 && (regularPct > 98f || totalPct > 80f)) ||
						(timesPaperInviteShown <= 4 && totalPct > 99.9f)
						)
					) {
						// Invite ladder, used only while no email was received. Each rung allows
						// one more show at a higher progress threshold, and the second and third
						// rungs also need a remind-later answer. Example: shown once, regular
						// progress 80 and remind-later set match the second rung, so the invite
						// shows and the counter becomes 2.
						remindLaterPaperInvite = 0;
						PaperScene.TotalProgress = totalPct;
						CyvibexController.LoadPaperScene();
						timesPaperInviteShown++;
						isShowing = true;
					}
				}
			}

			// Lesson time needed: minTimeToEngage seconds (60 by default) beyond the lesson time
			// recorded when an engagement scene was last shown.
			float min = Features.GetInt ("minTimeToEngage", 60);
			Dbg.LogDebug ("totalTimeSpentOnLessons:" + totalTimeSpentOnLessons + " need:" + (min + previousTimeOnLesson), Color.cyan);
			if (!CyvibexController.disableShowEngage && !isShowing) {
				// Also requires that a lesson has been active, unless mustShow is set.
				if ((lastActiveLesson > 0 && totalTimeSpentOnLessons > min + previousTimeOnLesson) || mustShow) {

					int tasksNeeded = Features.GetInt("minTasksToEngage", 5);
					Dbg.LogDebug ("Try show RATE/SHARE/NOTIFY: totalTasksFinished:" + totalTasksFinished + " need:" + (tasksNeeded + totalTasksFinishedWhenShareAsked), Color.cyan);
					// Requires at least minTasksToEngage (5 by default) more finished tasks than
					// when the last engagement scene was shown.
					if (totalTasksFinished >= tasksNeeded + totalTasksFinishedWhenShareAsked || mustShow) {
						
						int prevCountQues = timesQuestionAboutShareAsked;
						int prevCountAutoNotifQues = timesQuestionAboutNotificationsAsked;
						// True when a notify minute is set, or when push permission was asked for
						// and not given; in both cases the notify question is not offered.
						bool hasUserNotifyMinute = Settings.UserNotifyMinute != -1  || oneSignalHelper.DidAskForPushNotificationPermission() && !PlatformAPIs.isNotificationsPermissionGiven();
						bool isWelcomeSceneAvailable = Lesson.IsSystemSceneReady(CyvibexController.SystemLesson.WelcomeScene) && !Features.HasFlag("hideWelcome");
						
						
						// Rate is offered only when its scene is ready and not hidden, and a
						// lesson has been done at least once or mustShow is set.
						bool shouldShowRate = (Lesson.IsSystemSceneReady(CyvibexController.SystemLesson.RateScene) && !Features.HasFlag("hideRate")) && (totalLessonsDone > 0 || mustShow);
						bool shouldShowShare = Lesson.IsSystemSceneReady(CyvibexController.SystemLesson.ShareScene) && !Features.HasFlag("hideShare");
						// Proceeds only if some question is still open: rate never accepted, share
						// accepted fewer than 3 times, or the notify question asked automatically
						// fewer than twice, each with its scene available.
						if(timesRateAppPressed < 1 && shouldShowRate || timesShareWithFriendsPressed < 3 && shouldShowShare
							|| (prevCountAutoNotifQues < 2 && !hasUserNotifyMinute) && isWelcomeSceneAvailable) {
							
							isNotifyQuestion = isRateAppQuestion = isShareAppQuestion = false;
							// Priority: notify if never asked automatically. Otherwise rate, after
							// more than 5 finished tasks if never shown, or after more than 50 if
							// shown once and not accepted. Otherwise share, on the next rung of
							// its ladder.
							if(prevCountAutoNotifQues == 0 && !hasUserNotifyMinute && isWelcomeSceneAvailable) {
								isNotifyQuestion = true;
							} else if (shouldShowRate && (totalTasksFinished > 5 && timesRateAppShown < 1 ||
										totalTasksFinished > 50 && timesRateAppShown < 2 && timesRateAppPressed < 1)) {
								isRateAppQuestion = true;
							} else if(shouldShowShare) {
								// Share ladder by finished tasks: more than 15 for the first show,
								// more than 35 for a second if never accepted, more than 70 for a
								// second regardless, and more than 120 for a third if accepted
								// fewer than twice.
								if(totalTasksFinished > 15 && timesShareWithFriendsShown < 1 ||
										totalTasksFinished > 35 && timesShareWithFriendsShown < 2 && timesShareWithFriendsPressed < 1 ||
										totalTasksFinished > 70 && timesShareWithFriendsShown < 2 ||
										totalTasksFinished > 120 && timesShareWithFriendsShown < 3 && timesShareWithFriendsPressed < 2) {
									isShareAppQuestion = true;
								}
							}
                            Dbg.Log("Auto NTFY Cnt:" + prevCountAutoNotifQues + " TimeSet:" + hasUserNotifyMinute + " | RATE timesShown:" + timesRateAppShown + " timesAccepted:" + timesRateAppPressed +
                                " | SHRE timesShown:" + timesShareWithFriendsShown + " timesAccepted:" + timesShareWithFriendsPressed, Color.blue);
                            
                            if (isNotifyQuestion) {
                                CyvibexController.LoadNotifyScene();
                                isShowing = true;
                            } else if (isRateAppQuestion) {
                                CyvibexController.LoadRateScene();
                                timesRateAppShown++;
                                isShowing = true;
                            } else if (isShareAppQuestion) {
                                CyvibexController.LoadShareScene();
                                timesShareWithFriendsShown++;
                                isShowing = true;
                            }

                            // The asked counter grows whenever this block is reached, including
                            // when none of the three scenes was loaded.
                            timesQuestionAboutShareAsked = prevCountQues + 1;
                            if (isNotifyQuestion) {
                                timesQuestionAboutNotificationsAsked = prevCountAutoNotifQues + 1;
                            }


						}
					}
				}
			}

		}
		// Recording lesson time, install time and finished tasks here resets the baselines that
		// the cool-down and thresholds above measure from.
		if (isShowing) {
			previousTimeOnLesson = totalTimeSpentOnLessons;
			lastAppTimeSinceInstallShareAsked = timeInstalled;
			totalTasksFinishedWhenShareAsked = totalTasksFinished;
			timesSysSceneAutoShown++;
		}

		return isShowing;
    }

    /// <summary>
    /// Developer helper that shows one engagement scene per call, stepping sysSceneIdx from 0 to 6
    /// and wrapping to 0.
    /// </summary>
    public void ShowShareDialogue_Forced() {
        if (Settings.DeveloperMode && sysSceneIdx == -1) {
            sysSceneIdx = -2;
            MaybeShowSystemScene_ResetAllCounters();
        }
        // Case -2 runs the full check with mustShow; case 6 opens the achievements UI.
        switch (sysSceneIdx) {
            case -2: MaybeShowSystemScene(true); break;
            case 0: CyvibexController.LoadNotifyScene(); break;
            case 1: PaperScene.ShowMagnet = true; CyvibexController.LoadPaperScene(); break;
            case 2: PaperScene.EngagementMode = true; CyvibexController.LoadPaperScene(); break;
            case 3: CyvibexController.LoadRateScene(); break;
            case 4: CyvibexController.LoadShareScene(); break;
            case 5: CyvibexController.LoadWelcomeScene(); break;
            case 6: PlayGamesScript.ShowAchievementsUI(); break;
        }
        // A negative index is not advanced, so once it is -2 every call runs the full check.
        if (sysSceneIdx >= 0) {
            sysSceneIdx++;
        }
        if (sysSceneIdx > 6) {
            sysSceneIdx = 0;
        }
    }

	/// <summary>
	/// Reports a share or rate action. The request name follows isRateAppQuestion as left by the
	/// last MaybeShowSystemScene.
	/// </summary>
	public void ShowShareDialogue_ActionCallback(bool didHelp, string action, string destination) {
		string eventName = "shareAction";
		Dictionary<string, object> keyValues = new Dictionary<string, object>() { 
			{ "request", isRateAppQuestion ? "rate" : "share" },
			{ "action", action },
			{ "destination", destination},
			{ "timesShown", timesQuestionAboutShareAsked },
			{ "timesShared", timesShareWithFriendsPressed }
		};
		SendEvent (eventName, keyValues);
	}
	/// <summary>
	/// Reports the answer and, when the user agreed, acts on the scene. Rate calls GoToRateApp,
	/// share passes the translated text and link to PlatformAPIs.Share, notify schedules
	/// notifications, and welcome records when the reward was accepted. An empty response is
	/// reported as "willHelp" or "cancel".
	/// </summary>
	void DoShare(string sceneName, bool isHelping, string response, string param = "") {
		SendEngagementResponceEvent(sceneName, string.IsNullOrEmpty(response) ? (isHelping ? "willHelp" : "cancel") : response, param);
		if(isHelping) {
            if(sceneName == "rate") {
                
                timesRateAppPressed++;
                PlatformAPIs.GoToRateApp(true);
            } else if(sceneName == "share") {
                
                timesShareWithFriendsPressed++;
                string url = "http://cyvibex.example/getapp";
                PlatformAPIs.Share(Localization.Translate("TryThisApp") + " " +
                    Localization.Translate("AppName") + " " + url);
            } else if (sceneName == "notify") {
                
                // When permission was asked for before and not given, the user is pointed to the
                // system settings; notifications are scheduled in either case.
                if (oneSignalHelper.DidAskForPushNotificationPermission() && !PlatformAPIs.isNotificationsPermissionGiven()) {
                    string msg = Localization.Translate("pleaseEnablePush");
                    PlatformAPIs.SuggestGoingToSettings(Localization.Translate("Notifications"), msg);
                }
                ScheduleNotification();
            } else  if(sceneName == "welcome") {
                Settings.WelcomeRewardAcceptedTimeSecUtc = TimeUtils.EpochSecondsFromTime(System.DateTime.Now);
            }
		}
	}
    public void OnSystemSceneEnd(string sceneName, bool isHelping, string response, string param = "") {
        DoShare(sceneName, isHelping, response, param);
    }

	/// <summary>
	/// Per frame, this animates the loading bar until startup completes, counts app time, and
	/// checks downloads once home is shown. It also handles Escape and, in developer mode, keyboard
	/// shortcuts and touch gestures.
	/// </summary>
	private void Update () {
        if (!didMainStartCompleted) {
            float totalTime = Time.realtimeSinceStartup - stTime;
            // Interpolates from the step's start value over the remaining wait; with a zero wait
            // the bar sits at animatedLoadingProgress.
            float progress = animatedLoadingProgress + (additionalSplashProgressTime == 0f ? 0f : additionalSplashProgressPct * totalTime / additionalSplashProgressTime);
            if (progress != progressLast) {
                progressLast = progress;
                LoadingProgress.Instance.SetProgress(progress);
            }
        }

        UpdateAppTime();

        if (didMainStartCompletedWithHome) {
            DownloadLessonAssetsController.CheckForDownload();
        }

        // Escape opens the exit menu only after startup has completed.
        if (Input.GetKeyDown(KeyCode.Escape) && CyvibexController.IsBackController) {
            if (!didMainStartCompleted) {
                return;
            }
            PlatformAPIs.StandaloneExitMenu();
        }

        // Everything below, including the touch gestures, runs only in developer mode.
        if (!Settings.DeveloperMode)
            return;
        // Shortcuts need Left Shift held, and none of the developer panel, lessons list, web view,
        // custom dialog or login dialog may be on screen.
        if (Input.GetKey(KeyCode.LeftShift) && didMainStartCompleted && !DevPanel.IsShown && ScenesCtrl.LastActiveScene != ScenesCtrl.SceneEnum.LessonsListScene
            && !WebViewScreen.IsInstance && !CustomDialog.isInstance && !LoginDialog.IsInstance) {
            if (Task.CurrentTask == null || (
                    Task.CurrentTask.type != "crossword"
                    && Task.CurrentTask.type != "input_text"
                    && !Task.CurrentTask.lesson.isSystem
                )
            ) {
                // Text-entry tasks, system lessons, an open chat room or a chat object block the
                // shortcuts, so typed letters are not taken as commands.
                if (DBUtils.currentRoom == null && CyvibexController.objectsTrf.Find("Chat") == null) {
                    if (Input.GetKeyDown(KeyCode.C)) {
                        Console.ShowConsole(false, false);
                    }
                    if (Input.GetKeyDown(KeyCode.V)) {
                        if (VideoScreen.videoScrTest == null) {
                            VideoScreen.videoScrTest = VideoScreen.CreateVideoScreen(null, new Vector2(CyvibexController.ScreenWidth, CyvibexController.ScreenHeight),
                                new Vector3(0, 0, -650), CyvibexController.Fit.Best, true, true, false);
                            string testPath = Application.streamingAssetsPath + "/movie.mp4";
                            if (System.IO.File.Exists(testPath)) {
                                VideoScreen.videoScrTest.PlayVideoByLocalPath(testPath);
                            } else {
                                VideoScreen.videoScrTest.DownloadVideoAndPlay("https://file-examples-com.github.io/uploads/2017/04/file_example_MP4_480_1_5MG.mp4");
                            }
                        } else {
                            Destroy(VideoScreen.videoScrTest.gameObject);
                            VideoScreen.videoScrTest = null;
                        }
                    }
                    if (Input.GetKeyDown(KeyCode.P)) {
                        CyvibexController.LoadPaperScene();
                    }
                    if (Input.GetKeyDown(KeyCode.W)) {
                        ShowWelcomeIfNeeded(false, true);
                    }
                    if (Input.GetKeyDown(KeyCode.N)) { // Notification scene testing
                        CyvibexController.LoadNotifyScene();
                    }
                    if (Input.GetKeyDown(KeyCode.E)) {
                        CyvibexController.LoadLanguageScene().SubscrOnSwitchLanguage((wasReturned) => {
                            CyvibexController.LoadHome();
                        });
                    }
                    if (Input.GetKeyDown(KeyCode.RightArrow)) {
                        if (CyvibexController.iNumEff < 5) {
                            CyvibexController.iNumEff++;

                        }
                    } else if (Input.GetKeyDown(KeyCode.LeftArrow) && CyvibexController.iNumEff > 3) {
                        CyvibexController.iNumEff--;
                    }
                    if (Input.GetKeyDown(KeyCode.T)) {
                        AutoTest.SwitchAutoTest(!Settings.AutoTest);
                    }
                    if (Input.GetKeyDown(KeyCode.B)) {
                        CyvibexController.LoadLabScene();
                    }
                    // G steps the task id and L the language, then opens a deep link built from
                    // both. The first G press from the start gives "#/en-us/level/96/1546".
                    int[] gotoTasksArr = { 4783, 1546, 1077, 885, 1542, 1046, 1118 };
                    string[] gotoLnsArr = { "en-us", "ru-ru", "en-gb", "uk-ua" };
                    if (Input.GetKeyDown(KeyCode.G) || Input.GetKeyDown(KeyCode.L)) {
                        if (Input.GetKeyDown(KeyCode.G)) {
                            gotoTasksIdx = (gotoTasksIdx + 1) % gotoTasksArr.Length;
                        } else {
                            gotoLnsIdx = (gotoLnsIdx + 1) % gotoLnsArr.Length;
                        }
                        CyvibexController.deepLinkCtrl.Goto("#/" + gotoLnsArr[gotoLnsIdx] + "/level/96/" + gotoTasksArr[gotoTasksIdx].ToString());
                    }
                    // J steps through sample deep links, including null and an empty string.
                    string[] gotoLinksArr = new string[] {
                        null, "", "#", "#stage/", "#prod/en-us", "#/ru-ru", "#/ru-ru?file_ts=1",
                        "#/uk-ua/level2", "#/ru-ru/levelA", "#/uk-ua/level1/97",
                        "#/ru-ru/level1/96", "#/uk-ua/level1/97/1269", "#stage/ru-ru/level1/96/1546",
                        "#prod/uk-ua/level1/97/1271?file_ts=2", "#/uk-ua/level1/97/1271?file_ts=3",
                        "#/ru-ru/level1/105", "#/ru-ru/level1/105/1099",
                        "#/en-us/level1/340/6042", "#/ru-ru//414/6029",
                    };
                    if (Input.GetKeyDown(KeyCode.J)) {
                        gotoLinksIdx = (gotoLinksIdx + 1) % gotoLinksArr.Length;
                        CyvibexController.deepLinkCtrl.Goto(gotoLinksArr[gotoLinksIdx]);
                    }
                }
            }
        }



        // Holding four fingers for at least 1.5 seconds, counted from when four touches first
        // appear, and then lifting all of them toggles auto testing.
        if (!isTouch4 && Input.touchCount == 4) {
            isTouch4 = true;
            timeSinceTouch4Start = Time.realtimeSinceStartup;
        } else if (isTouch4 && Input.touchCount == 0) {
            isTouch4 = false;
            if (Time.realtimeSinceStartup - timeSinceTouch4Start >= 1.5f) {
                AutoTest.SwitchAutoTest(!Settings.AutoTest);
              
            }
        }
        // Five fingers held for at least 3 seconds open the console. Reaching five touches also
        // resets the four-finger state.
        if (!isTouch5 && Input.touchCount == 5) {
            isTouch5 = true;
            isTouch4 = false;
            timeSinceTouch5Start = Time.realtimeSinceStartup;
        } else if (isTouch5 && Input.touchCount == 0) {
            isTouch5 = false;
            if (Time.realtimeSinceStartup - timeSinceTouch5Start >= 3f) {
                Console.ShowConsole(false, false);
            }
        }
    }

	private void OnDestroy() {
        Cyvibex.Utils.FirebaseAuthUtils.UnsubscribeFBDBListeners();
    }
    /// <summary>
    /// The new-font flag is applied on quit, then the quit event is sent before the Amplitude
    /// session ends.
    /// </summary>
    private void OnApplicationQuit() {
		if(Features.HasFlag("enableNewFont")) {
			Settings.SetFlag(Settings.IsNewFont, true);
		}
		SendEvent("appQuit", new Dictionary<string, object>());
		AmplitudeS.Instance.EndSession();
	}

    /// <summary>
    /// updatingL1Table helpers: adding returns false when the language is already present, and
    /// removing returns whether it was present.
    /// </summary>
    public bool isUpdatingL1(string l) {
        return updatingL1Table.ContainsKey(l);
    }
    bool addToUpdatingL1Table(string l, ulong ts = 0) {
        if (updatingL1Table.ContainsKey(l)) {
            return false;
        }
        updatingL1Table.Add(l, ts);
        return true;
    }
    bool removeFromUpdatingL1Table(string l) {
        bool res = updatingL1Table.ContainsKey(l);
        if (res) {
            updatingL1Table.Remove(l);
        }
        return res;
    }

    /// <summary>
    /// Starting at -7 keeps the foreground-event condition in UpdateAppTime from delaying the first
    /// store, which then happens after about 12 seconds of running.
    /// </summary>
    float timeOfLastForegroundEvent = -7;
    /// <summary>
    /// Seeded at the end of Start and updated on each background event; the foreground flow
    /// compares against it.
    /// </summary>
    private float timeOfLastBackgroundEvent = 0;

    /// <summary>
    /// didMainStartCompleted is set near the end of Start after the loading bar reaches 100;
    /// didMainStartCompletedWithHome is set after the first scene is chosen.
    /// </summary>
    [HideInInspector]
    public bool didMainStartCompleted = false;
    [HideInInspector]
    public bool didMainStartCompletedWithHome = false;

    /// <summary>
    /// Totals at the last notification scheduling; the background flow reschedules once they have
    /// grown enough.
    /// </summary>
    private int taskFinishedAtScheduleNotification = 0;
    private int lessonsStartedAtScheduleNotification = 0;

    /// <summary>
    /// When set, RestartLessonOrGoHome resumes the last lesson, and RestartLesson accepts a
    /// negative task id. RestartLessonOrGoHome clears it.
    /// </summary>
    [HideInInspector]
    public bool startingNextLessonAfterEngagement = false;
    
    /// <summary>
    /// Holds the running lessons refresh coroutine; while it is non-null new refreshes are refused,
    /// until DoTryToUpdateLessonsJsonIe clears it.
    /// </summary>
    public Coroutine TryToUpdateLessonsJsonCo;

    /// <summary>
    /// Each is set when the matching startup download completes; a timeout leaves it false.
    /// </summary>
    bool isGetLanguagesJson = false, isGetAddDataJson = false, isGetAppTextsAndInit = false;

	/// <summary>
	/// Starts a lesson list refresh for the current language, one at a time. Without a language, or
	/// while a refresh is running, the callback gets false at once.
	/// </summary>
	public void TryToUpdateLessonsJson(bool missingOldJson = false, bool force = false, ulong jumpTs = 0, System.Action<bool> callback = null) {
        string lang = Settings.Language;
        if(string.IsNullOrEmpty(lang)) {
            callback?.Invoke(false);
            return;
        }
        if (TryToUpdateLessonsJsonCo == null) {
            // A missing old file cancels any pending entry for this language, so the new request
            // is not skipped as a duplicate.
            if(missingOldJson) {
                CancelUpdateLessonsJson(lang);
            }
            TryToUpdateLessonsJsonCo = StartCoroutine(DoTryToUpdateLessonsJsonIe(missingOldJson, force, lang, jumpTs, callback));
        } else {
            callback?.Invoke(false);
        }
    }

    /// <summary>
    /// Drops any new lesson list waiting in HomeScene and forgets pending requests, either all of
    /// them or only the given language's. A cancelled download's result is then ignored.
    /// </summary>
    public void CancelUpdateLessonsJson(string language = null) {
        HomeScene.ClearNewLessonsJson();
        // Clearing everything also clears the stored cache minutes, so the next refresh for any
        // language is not skipped by the one-hour cache.
        if(string.IsNullOrEmpty(language)) {
            Debug.Log("Cancelling " + updatingL1Table.Count.ToString() + " downloads of level1.json for all languages");
            updatingL1Table.Clear();
            Settings.IntValueForKeyClearAll("L1CacheTsMin");
        } else {
            if(removeFromUpdatingL1Table(language)) {
                Debug.Log("Cancelling download of " + language + "/level1.json");
            }
        }
    }

    /// <summary>
    /// Makes sure a languages list is loaded. It downloads one only when none is stored, then falls
    /// back to the stored or preloaded file when the download did not bring an accepted new list.
    /// </summary>
    public IEnumerator GetLanguagesJsonIe() {
        string curLangsJson = Storage.ReadString(Storage.GetLanguagesJsonPath());
        bool isCompleteA = false;
		bool isNewJson = false;
        // A download is tried only when no list is stored, outside preloaded mode, and with a
        // reachable server.
        if (
			string.IsNullOrEmpty(curLangsJson)
			&& !AppConfig.AppPreloadedMode
		) {
            if (DownloadScript.IsServerReachable) {
                TryDwnlLanguagesJson(curLangsJson, (isNew) => {
				    isNewJson = isNew;
                    isCompleteA = true;
                    isGetLanguagesJson = true;
                });
                
                float elapsedTime = 0f;
                const float timeout = 3f;
                // Waits at most 3 seconds of scaled frame time; the download may still finish
                // later and apply its own result.
                while (!isCompleteA && elapsedTime < timeout) {
                    elapsedTime += Time.deltaTime;
                    yield return null;
                }
            }
        } else {
            isGetLanguagesJson = true;
        }
        // An accepted new list was already applied by DwnlLanguagesJson, so this fallback runs
        // only otherwise.
        if (!isCompleteA || !isNewJson) {
			if (string.IsNullOrEmpty(curLangsJson)) {
				Storage.UnpackPreloadedLanguagesDataAndFlags();
				curLangsJson = Storage.ReadString(Storage.GetLanguagesJsonPath());
				if (!string.IsNullOrEmpty(curLangsJson)) {
					Dbg.Log("!!! Accept Preloaded/languages_data json !!!", Color.white, false);
				}
			}
            Localization.UpdateLangugesJson(curLangsJson);
        }
    }

    /// <summary>
    /// Downloads only when the timestamp known to Localization differs from the stored
    /// "languages_ts" or is empty. Otherwise, and in preloaded mode, the callback gets false.
    /// </summary>
    private void TryDwnlLanguagesJson(string curLangsJson, System.Action<bool> callback) {
        string languageTsCurrent = PlayerPrefs.GetString("languages_ts", string.Empty);
        if (Localization.languagesTs != languageTsCurrent || string.IsNullOrEmpty(Localization.languagesTs)) {
            // always real request to get timestamp
			if (!AppConfig.AppPreloadedMode) {
				DwnlLanguagesJson(curLangsJson, callback, languageTsCurrent);
			} else {
				callback?.Invoke(false);
			}
        } else {
            callback.Invoke(false);
        }
    }
    /// <summary>
    /// Downloads the languages list and accepts it only when it is new and Localization accepts it.
    /// An accepted list is written to storage, and the callback gets true.
    /// </summary>
    private void DwnlLanguagesJson(string curLangsJson, System.Action<bool> callback, string curLangTs = "") {
        DownloadScript dnlScript = DownloadScript.InstantiateDownload(3);
        if (Settings.LoadAllFromWeb) {
            dnlScript.ResetWaitCounter = true;
        }
        string jsonPath = Storage.GetLanguagesJsonPath();
        if (string.IsNullOrEmpty(curLangsJson)) {
            curLangsJson = Storage.ReadString(jsonPath);
        }
        string jsonUrl = Storage.GetUrlFromPath(jsonPath);
        dnlScript.StartDownloadStringAsZip(jsonUrl, Storage.GetUrlSuffixForTimestamp(), false,
		(newLangsJson, err) => {
			// New means non-empty and different from the current list, so with no current list any
			// non-empty download is new.
			bool isNew = !string.IsNullOrEmpty(newLangsJson)
                && (string.IsNullOrEmpty(curLangsJson) || !curLangsJson.Equals(newLangsJson));
			bool res = false;
			if (isNew && Localization.UpdateLangugesJson(newLangsJson, true)) {
                Storage.WriteString(jsonPath, newLangsJson, false);
                res = true;
                Dbg.Log("!!! Accept New Languages json !!!", Color.white, false);
            }
			// The timestamp is stored after an accepted list, or when nothing new arrived and no
			// timestamp was stored before, so a later check can skip the download.
			if (res || (!isNew && string.IsNullOrEmpty(curLangTs))) {
                PlayerPrefs.SetString("languages_ts", Localization.languagesTs);
            }
            callback.Invoke(res);
        }, null);
    }
    /// <summary>
    /// Downloads the feature data and marks internet and server as reachable when the request had
    /// no error. The callback reports whether new data were accepted.
    /// </summary>
    private void DwnlAdditionalDataJson(System.Action<bool> callback) {
        DownloadScript dnlScript = DownloadScript.InstantiateDownload(2);
        if (Settings.LoadAllFromWeb) {
            dnlScript.ResetWaitCounter = true;
        }
        string currentAddJson = Storage.ReadString(Storage.GetAddDataJsonPath());
        string jsonUrl = Storage.GetUrlFromPath(Storage.GetAddDataJsonPath());
        dnlScript.StartDownloadStringAsZip(jsonUrl, Storage.GetUrlSuffixForTimestamp(), false, (addJson, err) => {
            // Only an error-free request sets reachability here; a failed one leaves the flags as
            // they were.
            if (string.IsNullOrEmpty(err)) {
                DownloadScript.IsInternetReachable = true;
                DownloadScript.IsServerReachable = true;
            }
			bool res = FeaturesInit(currentAddJson, addJson);
			if (res) {
				Dbg.Log("!!! Update Features.Init", Color.green, false);
			}
			callback(res);
		}, null);
    }

    /// <summary>
    /// Initializes Features from the new data when they are new, otherwise from the current copy.
    /// It returns true only when new data were accepted and written; for example, an empty new
    /// string keeps the current copy and returns false.
    /// </summary>
    private bool FeaturesInit(string currentAddJson, string newAddJson) {
		bool isNew = !string.IsNullOrEmpty(newAddJson)
			&& (currentAddJson == null || !currentAddJson.Equals(newAddJson));
		bool res = Features.Init(isNew ? newAddJson : currentAddJson);
		bool isNewJsonAccepted = false;
		if (isNew && res) {
			Storage.WriteString(Storage.GetAddDataJsonPath(), newAddJson);
			isNewJsonAccepted = true;
		}
		// The HTTPS flag is refreshed after any successful init, whether the data were new or not.
		if (res) {
			DownloadScript.ForceUseHttps = Features.HasFlag("forceUseHttps");
		}
		 
		return isNewJsonAccepted;
    }

	public bool IsGetAddDataJson => isGetAddDataJson;

	/// <summary>
	/// Loads feature data at startup. Without a stored copy, Features starts from an empty string
	/// and the download is awaited for up to 15 seconds. With a stored copy, Features starts from
	/// it at once, and a later download may replace it through FeaturesInit.
	/// </summary>
	private IEnumerator GetAdditionalDataJsonIe() {
        
        string currentAddJson = Storage.ReadString(Storage.GetAddDataJsonPath());
        // Gives Features a starting state for code that runs before the download finishes.
        if (string.IsNullOrEmpty(currentAddJson)) {
            Features.Init("");
        }
        bool isComplete = false;

        // On the production server, host detection delivers the feature data through its callback;
        // other servers download it directly.
        if (!AppConfig.AppPreloadedMode) {
            if(Settings.ProductionServer) {
                DownloadScript.DetectReachableHost((addJson) => {
                    if(!string.IsNullOrEmpty(addJson)) {
                        FeaturesInit(currentAddJson, addJson);
                    }
                    isComplete = true;
					isGetAddDataJson = true;
				});
            } else {
                //DevServer
                DwnlAdditionalDataJson((isUpdate) => {
                    isComplete = true;
					isGetAddDataJson = true;
				});
            }
         
                    
            // Only a launch without local data waits for the download.
            if (string.IsNullOrEmpty(currentAddJson)) {
                float elapsedTime = 0f;
                const float timeout = 15f;
                while (!isComplete && elapsedTime < timeout) {
                    elapsedTime += Time.deltaTime;
                    yield return null;
                }
            } else {
                FeaturesInit(currentAddJson, string.Empty);
                isGetAddDataJson = true;
			}
		} else {
			isGetAddDataJson = true;
		}
    }

    /// <summary>
    /// Downloads the app texts when the file for the current language is missing, waiting at most
    /// 500 frames. When the server is unreachable or the download did not complete, including when
    /// none was started, SafeInit runs.
    /// </summary>
    private IEnumerator GetAppTextsAndInitIe() {
        bool isComplete = false;
        if (!Storage.FileExists(Localization.pathForFileDirectory + Localization.AppTextsFileNameByLang()) && !AppConfig.AppPreloadedMode && DownloadScript.IsServerReachable) {
            Localization.currentAppTextsAnyString = Localization.GetSuitableTexts();
            Localization.DownloadAppTextsAndInit(null, () => {
                isComplete = true;
                isGetAppTextsAndInit = true;
            });
            
            // Counts frames rather than seconds, so the real wait depends on the frame rate.
            for (int i = 0; !isComplete && i < 500; i++) {
                yield return null;
            };
        }

        if(!DownloadScript.IsServerReachable || !isComplete) {
            Localization.SafeInit();
        }
    }
    /// <summary>
    /// Wraps DoTryToUpdateLessonsJson for TryToUpdateLessonsJson. It waits 0.1 seconds unless
    /// forced, waits for the chain up to a frame limit, then clears TryToUpdateLessonsJsonCo so
    /// another refresh can start.
    /// </summary>
    public IEnumerator DoTryToUpdateLessonsJsonIe(bool missingOldJson, bool force, string language, ulong jumpTs = 0, System.Action<bool> callback = null) {
        if (!force) {
            yield return new WaitForSeconds(0.1f);
        }
        bool isComplete = false;
        DoTryToUpdateLessonsJson(missingOldJson, force, language, jumpTs, (res) => {
            isComplete = true;
            callback?.Invoke(res);
        });
        // The frame limit is 7777 when loading everything from the web and 500 otherwise; after a
        // timeout the chain may still finish and call the callback.
        for (int i = 0; !isComplete && i < (Settings.LoadAllFromWeb ? 7777 : 500); i++) {
            yield return null;
        };
        // One more frame passes before the handle is cleared.
        yield return null;
        TryToUpdateLessonsJsonCo = null;
    }

    /// <summary>
    /// Refreshes feature data, languages, app texts and then level1.json for the language, unless
    /// the cached lesson list is fresh enough or a request for that language is already pending.
    /// </summary>
    void DoTryToUpdateLessonsJson(bool missingOldJson, bool force, string language, ulong jumpTs, System.Action<bool> callback) {
        int level = Settings.Level; // difficulty level , from dbg menu
        string path = Storage.GetLessonsJsonPath(language, level);
        string currentJson = Storage.FileExists(path) ? Storage.ReadString(path) : null;

		int nowMin = CurrentMinute();
        // Minutes since the last verified download for this language, which TryDownloadLevel1Json
        // stores per language under "L1CacheTsMin".
        int elapsedMin = nowMin - Settings.IntValueForKey("L1CacheTsMin", language, -1);
		bool needCacheUpdate = elapsedMin > 60 || force;
		bool shouldIgnoreCache = elapsedMin > 0 && Settings.DeveloperMode;
        // Skipped when all of these hold: fetched within the last 60 minutes, not forced, not
        // missing, a current file exists, not developer mode with elapsed minutes, and cache not
        // disabled. Example: fetched at minute 1000 and now at 1030 gives 30, so the update is
        // skipped.
        if (!needCacheUpdate && !missingOldJson && !string.IsNullOrEmpty(currentJson) && !shouldIgnoreCache && !Settings.DisableCache) {
            Dbg.Log("Skipping " + language + "/level1.json update due to cache, old json is " +
				elapsedMin.ToString() + "min old", Color.white, false);
            callback?.Invoke(false);
            return;
        }
        // The request timestamp is jumpTs when given, otherwise the hour bucket; for example,
        // minute 125000 gives 2083.
        ulong ts = jumpTs > 0 ? jumpTs : (ulong)nowMin / 60;
        // Registers the request; an already pending one for the same language makes this call
        // report false.
        if(!addToUpdatingL1Table(language, ts)) {
            Dbg.Log("Skipping " + language + "/level1.json update due to existing request, old json is " +
				elapsedMin.ToString() + "min old", Color.magenta, false);
            callback?.Invoke(false);
            return;
        }

        // -- Start Update process ---
        Dbg.Log("Try update AdditionalDataJson, AppTexts, level1.json ", Color.green, false);
        if (AppConfig.AppPreloadedMode) {
            return;
        }

        if (Settings.LoadAllFromWeb) {
            LogConsoleLocal.Instance.AddLog("Start UPDATE AdditionalDataJson...");
        }
        // Each step starts the next from its callback whatever its result, so one failing download
        // does not stop the lesson list update.
        DwnlAdditionalDataJson((isUpdate) => { // Ignore result to prevent consecutive lessons requests
            if (Settings.LoadAllFromWeb) {
                LogConsoleLocal.Instance.AddLog("Start UPDATE LanguagesJson...");
            }
            TryDwnlLanguagesJson(null, (isUpd) => {
                if (Settings.LoadAllFromWeb) {
                    LogConsoleLocal.Instance.AddLog("Start UPDATE AppTexts...");
                }
                Localization.RefreshAppTextsFileMaybe(language, () => {
                    if (Settings.LoadAllFromWeb) {
                        LogConsoleLocal.Instance.AddLog("Start UPDATE Level1Json...");
                    }
                    TryDownloadLevel1Json(ts, jumpTs, path, language, force, currentJson, missingOldJson, (s) => {
                        if (Settings.LoadAllFromWeb) {
                            LogConsoleLocal.Instance.AddLog("SUCCESS UPDATE Level1Json!", true);
                        }
                        callback?.Invoke(s);
                    });

                });

            });
            
            //check if new Add.json need to init AbTests
            if (isUpdate) {
                // New feature data reapply the A/B experiments. This runs right after the
                // languages step was started, not after the whole chain has finished.
                Cyvibex.Utils.ABTesting.SetABtestingExperiments();
            }
        });
    }

    /// <summary>
    /// Downloads level1.json with a timestamp suffix, verifies it and stores it, then updates the
    /// home screen if the language is still the current one. Results for cancelled requests are
    /// ignored.
    /// </summary>
    private void TryDownloadLevel1Json(ulong ts, ulong jumpTs, string path, string language, bool force, string currentJson, bool missingOldJson, System.Action<bool> callback) {
		string url = Storage.GetUrlFromPath(path);
		// The timestamp bypasses the cache when forced, or when there is no jump and either
		// developer mode is on or the cache is disabled.
		string timestamp = Storage.GetUrlSuffixForTimestamp(ts, 
            (jumpTs == 0 && (Settings.DeveloperMode || Settings.DisableCache)) || force);
        DownloadScript dnlScript = DownloadScript.InstantiateDownload(2);
        if (Settings.LoadAllFromWeb) {
            dnlScript.ResetWaitCounter = true;
        }
        dnlScript.StartDownloadStringAsZip(url, timestamp, false,
            (json, err) => {
				// A missing entry means CancelUpdateLessonsJson dropped the request, so the result
				// is discarded.
				if (!updatingL1Table.ContainsKey(language)) {
                    callback?.Invoke(false);
                    return;
                }

                JSONNode l1node = null;
				// Empty or unverifiable data clear the pending entry. When the old file was
				// missing for the current language, loading stops and a network message is shown.
				if (string.IsNullOrEmpty(json) || !Lesson.VerifyLessonsJson(json, out l1node)) {
                    removeFromUpdatingL1Table(language);
                    Debug.Log("Failed to " + (string.IsNullOrEmpty(json) ? "get" : "parse") + " new " + language +
                        "/level1.json for " + language + ". Received <<" + json.Truncate4Log(200) + ">>");
                    if (missingOldJson && language == Settings.Language) {
                        CyvibexController.StopLoadingProcess();
                        HideLoadingIndicatorSimple();
						if (!AppConfig.AppPreloadedMode) {
							DownloadScript.DownloadFailedCheckNetworkMessage("Failed to get new " + language + "/level1.json", true);
						}
					}
                    callback?.Invoke(false);
                    return;
                }

                // Only a verified download refreshes the cache minute, starting a new 60-minute
                // window.
                Settings.IntValueForKey("L1CacheTsMin", language, CurrentMinute());
                // Changed content is written to storage. HomeScene gets the parsed list only if
                // the request is still pending and its language is still the current one.
                if (string.IsNullOrEmpty(currentJson) || !currentJson.Equals(json)) {
                    Dbg.Log("New " + language + "/level1.json is different. Current len " +
                       (currentJson == null ? "NULL" : currentJson.Length.ToString()) + " vs " + json.Length.ToString(), Color.cyan, false);
                    
                    // updatable
                    Storage.WriteString(path, json);
                    if (updatingL1Table.ContainsKey(language)) {
                        removeFromUpdatingL1Table(language);
                        if (language.Equals(Settings.Language)) {
                            isLessonsJsonUpdated = true;
                            HomeScene.StoreNewLessonsJson(json, language, l1node); 
                            HomeScene.MaybeRefreshLessons(true);
                        } else {
                            Debug.Log("Ignoring new " + language + "/level1.json as user switched to " + Settings.Language + " now");
                        }
                    }
                    callback?.Invoke(true);
                } else {
					// Unchanged content still counts as success; for the current language, the
					// first available lesson is downloaded if it is not there yet.
					removeFromUpdatingL1Table(language);
                    if (language.Equals(Settings.Language)) {
                        isLessonsJsonUpdated = true;
						Debug.Log("File " + language + "/level1.json is the same, no need to update lessons screen, but let's try to download the first lesson if it's not yet there");
                        Lesson.DownloadFirstAvailableLesson();
					}
                    callback?.Invoke(true);
                }
                // Runs after any verified download, whether the content changed or not.
                HomeScene.TestForAppUpdate();
            }, null
        );

    }

    /// <summary>
    /// Creates the simple timer only if none is held; HideLoadingIndicatorSimple destroys its
    /// object.
    /// </summary>
    public void ShowLoadingIndicatorSimple() {
        if(simpleTimer==null)
            simpleTimer = SimpleTimer.CreateInstance();
    }

    public void HideLoadingIndicatorSimple() {
        if (simpleTimer != null) {
            Destroy(simpleTimer.gameObject);
        }
    }

	public bool IsLoadingProcessActive () {
        return CyvibexController.isLoadingProcess;
	}

    public void OnAccountSceneDone () {
        ScenesCtrl.UnsetSceneAndReturnToPrevious(false);
        SetWizardShown();
    }

    /// <summary>
    /// Persists "wizard_shown" only while the wizard is showing, so repeated calls write once.
    /// </summary>
    public void SetWizardShown () {
        if (isShowingWizard) {
            isShowingWizard = false;
            isWizardShown = true;
            PlayerPrefs.SetInt ("wizard_shown", 1);
        }
    }

    public void ResetLastLessonId () {
        Settings.LastLessonId = 0;
        Settings.LastTaskId = 0;
        jumpToLessonNo = 0;
        jumpToTaskId = 0;
    }
    /// <summary>
    /// Loads a lesson and returns true only if it exists and is downloaded, cleaning the current
    /// scene first. jumpToLessonNo gets the lesson number only when isDirectToTask is set.
    /// </summary>
    public bool StartSpecificLesson (int lessonId, int taskId, bool isDirectToTask = false) {

        Lesson lesson = Lesson.GetLessonByNumber (lessonId);
        bool result = false;
		if (lesson != null && lesson.IsDownloaded) {
            CleanScene ();
			jumpToTaskId = taskId;
			if (!isDirectToTask)
				jumpToLessonNo = 0;
			else
				jumpToLessonNo = lessonId;
			CyvibexController.LoadLesson (lesson.number);
            Debug.Log ("Restarting a lesson #" + lesson.number + " at task #" + taskId);
            lesson.PredownloadNextLesson();
			result = true;
		}
        return result;
    }

    /// <summary>
    /// Resumes the last lesson when asked to or after an engagement scene, and otherwise or on
    /// failure goes home. The engagement flag is cleared either way.
    /// </summary>
    public void RestartLessonOrGoHome (bool isRestart) {
        bool res = false;
        if (isRestart || startingNextLessonAfterEngagement) {
            res = RestartLesson();
        }
        startingNextLessonAfterEngagement = false;
        if (!res) {
            CyvibexController._LessonNavigation.GoHome();
        }
    }

    /// <summary>
    /// Resumes Settings.LastLessonId at Settings.LastTaskId when the lesson id is positive and
    /// either the task id is not negative or the app is continuing after engagement.
    /// </summary>
    bool RestartLesson() {
        int lessonId = Settings.LastLessonId;
        int taskId = Settings.LastTaskId;

        bool res = false;
        if (lessonId > 0 && (taskId >= 0 || startingNextLessonAfterEngagement)) {
			// For IsUserVELVATIX users, the users scene is loaded instead and the call reports
			// success.
			if (User.IsUserVELVATIX) {
				CleanScene(UsersScene.objName);
				CyvibexController.LoadUsersScene(Settings.UserCode, false, true);
				return true;
			}
			Lesson lastTaskLesson = Lesson.GetLessonByNumber (lessonId);
			bool dld = lastTaskLesson != null && lastTaskLesson.IsDownloaded;
			// Only a downloaded, visible, non-system lesson is resumed; otherwise the reason is
			// logged and false is returned.
			if (lastTaskLesson != null && dld && !lastTaskLesson.isSystem && lastTaskLesson.IsVisible) {
				res = StartSpecificLesson (lessonId, taskId);
			} else {
				Dbg.Log("can't show previous lesson as it's " +
					(lastTaskLesson == null ? "null" :
					!dld ? "not downloadled" :
					lastTaskLesson.isSystem ? "system" :
					!lastTaskLesson.IsVisible ? "not visible" : "???"), Color.cyan, false);
			}
        }
        return res;
    }
    
    


    /// <summary>
    /// Tears down the lesson view, helpers and dialogs, unloads sprite atlases, and destroys
    /// children of the objects root except the kept names and objName. Score panels are then
    /// switched to visibility mode 1.
    /// </summary>
    public void CleanScene(string objName = null) {
        Cyvibex.Utils.HandHelper.AnimHelperStop(false);
        Cyvibex.Utils.HandHelper.DestroyGO();
        TransitionScreen.DestroyInstance();
        LessonScene.DestroyInstance(true);
        NaviBar.DestroyInstance();
        if (Friends2d.MCtrl.miniGameObj != null) {
            Destroy(Friends2d.MCtrl.miniGameObj);
        }
        if (CustomDialog.IsDestroyOnClean) {
            CustomDialog.DestroyInstance();
        }
        if(DialogM.isShown()) {
            DialogM.DestroyObj(false);
        }

        // Every atlas except "ButtonIconsAtlas" is unloaded.
        foreach (string key in SunSprite.sprAtlases.Keys) {
            if (key != "ButtonIconsAtlas") {
                Resources.UnloadAsset((SpriteAtlas)SunSprite.sprAtlases[key]);
            }
        }
        List<Transform> listChild = new List<Transform>();
        foreach (Transform item in CyvibexController.oObjects.transform)  //  it iterates through direct children only
        {
            // Names containing "Home" or "_score" are kept, as are exact matches of the names
            // listed here.
            if (item.name.IndexOf("Home") == -1 && item.name != "LessonScene" && item.name.IndexOf("_score") == -1 &&
                item.name != "TopBar" && item.name != "BorderG4k") {
                if (objName == null || item.name != objName) {
                    listChild.Add(item);
                }
            }
        }
        for (int i = 0; i < listChild.Count; i++) { // if we do it in foreach loop it breaks with an exception
            TaskUtils.DestroyTrf(listChild[i], false);
        }
        if(DiamondScorePanel.IsInstance) {
            DiamondScorePanel.Instance.SetVisibilityMode(1);
        }
        if (StarScorePanel.IsInstance) {
            StarScorePanel.Instance.SetVisibilityMode(1);
        }

        if (CyvibexController.unloadUnusedAssetsNewMode) {
            Resources.UnloadUnusedAssets();
        }
    }
    
    /// <summary>
    /// Decides whether to show the welcome scene on return to the app. The app must have been in
    /// the background for longer than welcomeMinBg, and one of three reasons must hold. The reasons
    /// are a scheduled notification that became due while the app was away, enough time since both
    /// the last welcome and the last reward, or a notification tap after enough time since the last
    /// welcome.
    /// </summary>
    bool TestIfShouldShowWelcome(bool afterTap = false) {
		bool autoTest = Settings.AutoTestSysScenes && Settings.DeveloperMode;
		bool res = false;
		long timeNow = TimeUtils.EpochSeconds;
		long timeBg = Settings.LastTimeRunningInForeground;
		// Zero when no foreground time was stored, which makes the background check below fail.
		long timeBgDelta = timeBg > 0 ? timeNow - timeBg : 0;

		long minBg = (long)Features.GetInt("welcomeMinBg", 60);
		// In developer auto-test mode the waits shrink to 120 and 420 seconds.
		long minNotif = autoTest ? 120 : Features.GetInt("welcomeTimeSinceLast", 3600);
		long minRwd = autoTest ? 420 : Features.GetInt("rewardTimeSinceLast", 25200);
		long notifTime = Settings.UserNotifyTimeActuallySetSecUtc;
		// The first call stores the current time as the last welcome, so until minNotif seconds
		// pass only the notification reason can succeed.
		if (Settings.WelcomeShownTimeSecUtc <= 0) {
			Settings.WelcomeShownTimeSecUtc = TimeUtils.EpochSeconds;
		}
		long welcomeDelta = TimeUtils.EpochSeconds - Settings.WelcomeShownTimeSecUtc;
		long rewTotalDelta = TimeUtils.EpochSeconds - Settings.WelcomeRewardAcceptedTimeSecUtc;

		bool hasSetnotif = notifTime > -1;
		// True when the notification time has been reached and the app last ran in the foreground
		// more than minBg seconds before that time.
		bool newNotifCameToForeground = timeNow >= notifTime && timeBg > 0 && timeBg + minBg < notifTime && hasSetnotif;
		bool rewardTimeShouldPass = welcomeDelta > minNotif && rewTotalDelta > minRwd;
		afterTap = afterTap && welcomeDelta > minNotif;
		bool backTimeShouldPass = timeBgDelta > minBg;
		// Example with the defaults: away for 600 seconds, welcome last shown 7200 seconds ago,
		// and reward accepted 28800 seconds ago give true through the time reason.
		if ((newNotifCameToForeground || rewardTimeShouldPass || afterTap) && backTimeShouldPass) {
			string s = afterTap ? "afterTap" : 
				newNotifCameToForeground ? "wokeAfterNotif" : 
				rewardTimeShouldPass ? "enoughSinceWelc" : "??";
			Dbg.Log("Will be showing welcomeScene because of <" + s +
				">, delays were " + welcomeDelta + " and " + timeBgDelta + " sec, actuallySetSecUtc=" + notifTime, Color.green, false);
			res = true;
		}

		return res;
    }

    /// <summary>
    /// Returns true only when more than three days, or two minutes in auto test, passed since the
    /// previous call. Every call records the current time, so the first call returns false.
    /// </summary>
    bool TestIfShouldShowShopAdvert() {
        bool autoTest = Settings.AutoTestSysScenes && Settings.DeveloperMode;
        long min = autoTest ? 120 : 259200; // days:3 
        if (Settings.ShopAdvertShownTimeSecUtc <= 0) {
            Settings.ShopAdvertShownTimeSecUtc = TimeUtils.EpochSeconds;
        }
        bool res = TimeUtils.EpochSeconds - Settings.ShopAdvertShownTimeSecUtc > min;
        Settings.ShopAdvertShownTimeSecUtc = TimeUtils.EpochSeconds;
        return res;
    }
    private bool didGetNotificationTap = false;

    /// <summary>
    /// Runs the welcome check as a coroutine, so it can first wait 0.1 seconds when isDelay is set.
    /// </summary>
    void ShowWelcomeIfNeeded(bool afterTap = false, bool forceShow = false, bool isDelay = false, System.Action<bool> callback = null) {
		StartCoroutine(ShowWelcomeIfNeededIe(afterTap, forceShow, isDelay, callback));
    }

    /// <summary>
    /// Loads the welcome scene when it is downloaded and either due or forced, then passes the
    /// result to the callback in every case.
    /// </summary>
    private IEnumerator ShowWelcomeIfNeededIe(bool afterTap, bool forceShow, bool isDelay, System.Action<bool> callback) {
        if(isDelay) {
            yield return new WaitForSeconds(0.1f);
        }
        bool res = false;
        // Unless forced, these must hold: no deep link pending, the welcome scene not active, no
        // mini game, a user age set, welcome not hidden by features, and the users scene not open.
        if ((!CyvibexController.deepLinkCtrl.IsWaitingForDeeplink && 
                ScenesCtrl.LastActiveScene != ScenesCtrl.SceneEnum.WelcomeScene &&
                !CyvibexController.isMiniGameMode && Settings.UserAge >= 1 &&
				!Features.HasFlag("hideWelcome") && !UsersScene.IsInstance) || forceShow) {
			bool isDnwdl = Lesson.IsSystemSceneDownloaded(CyvibexController.SystemLesson.WelcomeScene);
			bool isTime = TestIfShouldShowWelcome(afterTap);
			// forceShow skips the timing check but still needs the scene downloaded.
			if (isDnwdl && (isTime || forceShow)) {
				Dbg.Log("Will be showing welcomeScene" + (afterTap ? "because notification was tapped" : ""), Color.green, false);
				CyvibexController.LoadWelcomeScene();
				Settings.WelcomeShownTimeSecUtc = TimeUtils.EpochSecondsFromTime(System.DateTime.Now);
                res = true;
			}
		}
        callback?.Invoke(res);
    }

    void EngamentFlow_OnAppStart() {
    }

    /// <summary>
    /// True until the first foreground event has been handled.
    /// </summary>
    bool isFirstForeground = true;
	/// <summary>
	/// Handles a return to the foreground. The first call handles only a notification action, and
	/// not after a fresh install. Later calls also handle IsUserVELVATIX sessions, download
	/// analytics, the welcome scene and the audio session. Notifications are rescheduled and
	/// foreground activity logged on the first call and after more than 3 seconds away.
	/// </summary>
	void EngagementFlow_OnForeground(float delta) {
        string act, dest;
        didGetNotificationTap = PlatformAPIs.CheckWasNotifTap(out act, out dest);
        if (isFirstForeground) {
            EngamentFlow_OnAppStart();
            // A fresh install ignores the notification action of its first foreground.
            if(!isFreshAppInstall && !string.IsNullOrEmpty(act)) {
                PlatformAPIs.DoNotifActionIfNeed(act, dest);
            }
        } else {
            if (!string.IsNullOrEmpty(act)) {
                PlatformAPIs.DoNotifActionIfNeed(act, dest);
            }
            if(User.IsUserVELVATIX && didMainStartCompleted) {
                // After more than 300 seconds away, the scene is cleaned and the users scene
                // reloaded; otherwise a student activity listener is started for non-teachers if
                // none is running.
                if(Time.realtimeSinceStartup - timeOfLastBackgroundEvent > 300) {
                    CleanScene(UsersScene.objName);
                    HomeScene.HideScoresPanel();
                    CyvibexController.LoadUsersScene(User.ActivCode, true, true);
                } else if(!User.IsTeacher && !User.IsRunStudentActivityListener) {
                    User.RunStudentActivityListener();
                }
            }

            if (!HomeScene.IsHidden) {
                DownloadLessonAssetsController.SendDnldAnalytics();
            }
            if(string.IsNullOrEmpty(act)) {
                ShowWelcomeIfNeeded(didGetNotificationTap);
            }
            PlatformAPIs.SetupAudioSession();
        }
        Account.Current.RefreshEmailToken();
        // Switches of 3 seconds or less do not reschedule notifications or log foreground
        // activity.
        if (isFirstForeground || delta > 3f) {
            ScheduleNotification();
            taskFinishedAtScheduleNotification = totalTasksFinished;
            lessonsStartedAtScheduleNotification = totalLessonsStarted;
            
            Settings.TimeCameToForeground = TimeUtils.EpochSeconds;

            timeOfLastForegroundEvent = Time.realtimeSinceStartup;
            if (User.IsUserVELVATIX && !User.IsTeacher) {
                var lessonScene = CyvibexController._LessonScene;
                var curLesson = lessonScene != null ? lessonScene.lesson : null;
                // System and synthetic lessons are reported as lesson 0.
                int lno = curLesson == null ? 0 :
                    !curLesson.isSystem && !curLesson.isSynthetic ? curLesson.number : 0;
                int prg = curLesson != null ? (int)LessonResult.GetProgress(curLesson.number) : 0;
                User.AddActivity(User.ActivityType.Foreground, lno, prg);
            }
        }
        isFirstForeground = false;
	}
    /// <summary>
    /// Handles going to the background. IsUserVELVATIX students upload preferences and log
    /// activity, notifications are rescheduled when progress changed enough, and the background
    /// time and pending icon downloads are saved.
    /// </summary>
    void EngagementFlow_OnBackground(float delta) {
        
        if (User.IsUserVELVATIX && !User.IsTeacher) {
            User.ForceUploadPrefs();
            User.AddActivity(User.ActivityType.Background);
            DBUtils.UnsubscribeStudentActivity();
        }

        // Rescheduling needs more than 3 newly finished tasks or a newly started lesson since the
        // last schedule, and a delta above 3 seconds.
        if (totalTasksFinished > 3 + taskFinishedAtScheduleNotification ||
                totalLessonsStarted > lessonsStartedAtScheduleNotification) {
            if(delta > 3) { 
                Dbg.LogDebug("Re-scheduling notif because of " + (totalTasksFinished - taskFinishedAtScheduleNotification).ToString() + " new tasks "
                    + " and " + (totalLessonsStarted - lessonsStartedAtScheduleNotification).ToString() + " new lessons started", Color.green);
                ScheduleNotification();
            }
        }

        // The background time is saved on every background event, and the icon list whenever it is
        // non-empty.
        Settings.TimePutToBackground = TimeUtils.EpochSeconds;
        CyvibexController.isVolumeTooLowWasShown = false;

        if (LessonIconController.iconOptimResolutionDnld.Count > 0) {
            Storage.SerealizeListInResult(Storage.iconsFullResDnldFileName, Settings.Language, LessonIconController.iconOptimResolutionDnld);
        }
        timeOfLastBackgroundEvent = Time.realtimeSinceStartup;
        Dbg.Log("EngagementFlow_OnBackground");
    }

    /// <summary>
    /// Builds the text of one local notification from a localization key chosen by the user's
    /// progress. Offset 0 gets a personalized group, later offsets the universal group.
    /// Placeholders for the reward, a lesson title or a task type name are filled in, and a missing
    /// text falls back to a universal text and then to a built-in English sentence.
    /// </summary>
    static string PnPersonalizedMessage(int daysOffset) {
        string keyMid = "pn_";
        int publishedLessonCount = Lesson.PublishedCount;
        int lsnDnwdRes = totalDownloadsDone;
        Lesson selectedLesson = null;
        Task selectedTask = null;
        if (daysOffset == 0) {
            Dbg.LogDebug("-----TRY GENERATE NOTIFY, availableLessons=" + publishedLessonCount.ToString() + ", downloaded=" + lsnDnwdRes.ToString() +
                ", totalLessons: Started=" + totalLessonsStarted.ToString() + ", Finished=" + totalLessonsFinished.ToString() +
                ", Done=" + totalLessonsDone.ToString() + ", totalTasks: Started=" + totalTasksStarted.ToString() +
                ", Finished=" + totalTasksFinished.ToString() + ", Done=" + totalTasksDone.ToString() +
                ", lastActiveLesson=#" + lastActiveLesson + ", currenLevel=" + Settings.LevelOfDifficulty);
        }
        // Inconsistent totals, such as more finished than started or more done than finished, also
        // fall back to universal messages.
        if (daysOffset > 0 || totalLessonsStarted < totalLessonsFinished || totalLessonsFinished < totalLessonsDone) {
            keyMid += "universal_";
        } else if (lsnDnwdRes == 0) { // total explicitely not downloaded anything
            keyMid += "lsn0_failDownload_";
        } else {
            // Groups add up. For example, 1 started, 0 finished and 2 finished tasks give
            // "pn_lsn0_less3task_", and 0 started gives "pn_lsn0_letsBegin_".
            keyMid += totalLessonsStarted > 1 ? "lsn2_" : "lsn0_";

            if (totalLessonsStarted == 0) {
                keyMid += "letsBegin_";
            }

            if (totalLessonsStarted == 1 && totalLessonsFinished == 0) {
                if (totalTasksFinished <= 3) {
                    keyMid += "less3task_"; //3 tasks
                } else {
                    keyMid += "more3task_"; //3 tasks
                }
            }

            if (totalLessonsStarted == 1 && totalLessonsFinished == 1 && totalLessonsDone == 0) {
                keyMid += "stuck_";
            }

            if (totalLessonsStarted == 1 && totalLessonsDone == 1) {
                keyMid += "goAhead_";
            }

            // Example: 3 started, 3 finished and 1 done give "pn_lsn2_goAheadLess70_", since 1 is
            // below 0.7 × 3.
            if (totalLessonsStarted > 1) {
                if (totalLessonsStarted > totalLessonsDone) {
                    if (totalLessonsStarted - totalLessonsFinished == 1) {
                        keyMid += "stuck_";
                    }
                    if (totalLessonsStarted - totalLessonsFinished > 1) {
                        keyMid += "moreStuck_";
                    }
                    if (totalLessonsStarted == totalLessonsFinished) {
                        if (totalLessonsDone < 0.7f * totalLessonsFinished) {
                            keyMid += "goAheadLess70_";
                        } else {
                            keyMid += "goAheadMore70_";
                        }
                    }
                } else { //totalLessonsStarted == totalLessonsDone

                    if (totalLessonsDone == publishedLessonCount) {
                        keyMid += "allFinished_";
                    } else if (totalLessonsDone < 0.7f * publishedLessonCount) {
                        keyMid += "goAhead_";
                    } else {
                        keyMid += "moreOthers_";
                    }
                }
                // This override replaces the whole group built above.
                if (!userListeningMusic && Scores.TotalAdditionalScores + Features.welcomeback_reward >= 200) { // If heavyUser then we suggest music more often
                    keyMid = "pn_music_";
                }
            }

        }

        // Universal keys rotate through UniversalNotifyNum and wrap to 0 after the last key. Other
        // groups pick a random index from 0 up to one less than the key count.
        string key;
        if (keyMid.Contains("universal")) {
            key = keyMid + Settings.UniversalNotifyNum.ToString();
            if (++Settings.UniversalNotifyNum > Localization.GetKeyCount(keyMid) - 1) {
                Settings.UniversalNotifyNum = 0;
            }
        } else {
            key = keyMid + UnityEngine.Random.Range(0, Localization.GetKeyCount(keyMid));
        }
        string result = Localization.Translate(key);
        string locTag = Localization.GetTagForKey(key);
        // A tag containing "titleDescNext" selects the next available lesson after the last active
        // one, whose title is appended when the text has no placeholder.
        if (!string.IsNullOrEmpty(locTag) && locTag.Contains("titleDescNext")) {
            selectedLesson = Lesson.GetLessonByNumber(lastActiveLesson);
            if (selectedLesson != null)
                selectedLesson = Lesson.GetNextAvailableLesson(selectedLesson.Index);
        }

        if (result.Contains("<welcomeback_reward>")) {
			result = result.Replace("<welcomeback_reward>", Features.welcomeback_reward.ToString());
        }
        string locKeyLsnStuck = null;
        string locLsnName = "";


        if (result.Contains("<title_description>")) {
            locKeyLsnStuck = "<title_description>";
            selectedLesson = Lesson.GetLessonByNumber(lastActiveLesson);
        }
        if (result.Contains("<title_description_next>")) {
            locKeyLsnStuck = "<title_description_next>";
            selectedLesson = Lesson.GetLessonByNumber(lastActiveLesson);
            if (selectedLesson != null) {
                selectedLesson = Lesson.GetLessonByIndex(selectedLesson.Index + 1);
            }
        }
        if (result.Contains("<title_description_another>")) {
            locKeyLsnStuck = "<title_description_another>";
            // Picks random lessons until one is neither the last active lesson nor synthetic nor
            // system, or until none is returned.
            if (publishedLessonCount > 1) {
                do {
                    selectedLesson = Lesson.GetLessonByIndex(UnityEngine.Random.Range(0, Lesson.Count));
                } while (selectedLesson != null && (
                    selectedLesson.number == lastActiveLesson ||
                    selectedLesson.isSynthetic || selectedLesson.isSystem));
            }
        }
        if (selectedLesson != null) {
            locLsnName = selectedLesson.title;
        }

        if (locKeyLsnStuck != null) {

            result = result.Replace(locKeyLsnStuck, locLsnName);
        } else if (!string.IsNullOrEmpty(locTag) && !string.IsNullOrEmpty(locLsnName)) {
            result += " " + locLsnName;
        }

        locKeyLsnStuck = null;

        if (result.Contains("<task_type>")) {
            locKeyLsnStuck = "<task_type>";
            selectedLesson = Lesson.GetLessonByNumber(lastActiveLesson);
            if (selectedLesson != null) {
                selectedTask = selectedLesson.CurrentTaskScript != null ? selectedLesson.CurrentTaskScript.CurrentTask : null;
            }
        }
        if (result.Contains("<task_type_next>")) {
            locKeyLsnStuck = "<task_type_next>";
            selectedLesson = Lesson.GetLessonByNumber(lastActiveLesson);
            if (selectedLesson != null) {
                selectedTask = selectedLesson.GetTaskByIndex(selectedLesson.GetCurrentTaskIndex() + 1);
            }
        }
        if (selectedTask != null) {
            // A task type without a translation, where Translate returns the alias itself, gives
            // an empty name.
            locLsnName = Localization.Translate(Task.ThumbnailAliasFromType(selectedTask.type));
            if (locLsnName == Task.ThumbnailAliasFromType(selectedTask.type)) {
                locLsnName = "";
            }
        }
        if (locKeyLsnStuck != null) {
            result = result.Replace(locKeyLsnStuck, locLsnName);
        }

        // A result equal to the key is treated as a missing text, so the next universal text is
        // tried, then the fixed sentence.
        if (result == key) {
            key = "pn_universal_" + Settings.UniversalNotifyNum.ToString();
            if (++Settings.UniversalNotifyNum > Localization.GetKeyCount("pn_universal_") - 1) {
                Settings.UniversalNotifyNum = 0;
            }
            result = Localization.Translate(key);
            if (result == key) {
                result = "You've earned 100 new diamonds - use them for hints or songs! ";
            }
        }
        Dbg.LogDebug("-----SET NOTIFY: " + key + "=" + result);
        return result;
    }

	/// <summary>
	/// Does nothing until Awake has set mainScpt.
	/// </summary>
	static void ScheduleNotification () {
        if(mainScpt!=null)
		    mainScpt.StartCoroutine(mainScpt.ScheduleNotificationIe());
    }

	/// <summary>
	/// Replaces all scheduled local notifications. With no chosen time (cold), 3 notifications
	/// start coldNotifPeriod hours from now, 48 by default. With a chosen minute of day (hot), 5
	/// start at that minute today or tomorrow, hotNotifPeriod hours apart, 24 by default. An image
	/// notification for an unachieved goal adds one more at the front.
	/// </summary>
	IEnumerator ScheduleNotificationIe () {

        while (!didMainStartCompleted) {
			yield return new WaitForSeconds(0.2f);
        }

        bool isTestTime = Settings.DeveloperMode && !Settings.ProductionServer;
		int notifyTime = Settings.UserNotifyMinute;
		DateTime notifyCountForDayOffset = DateTime.Now;
        // Passed to every scheduled notification in milliseconds: one hour in test mode, three
        // weeks otherwise.
        long average2 = isTestTime ? 3600 * 1000 : 21L * 24 * 3600 * 1000; // 1 hour or 3 weeks, in ms
        int adddays = 0;
        int notifPeriod = Features.GetInt("hotNotifPeriod", 24);
        int decreaseEarlyness = 0;
        // Cold
		if (notifyTime == -1 && !Features.HasFlag("noColdNotifications")) {
            // With the noColdNotifications flag and no chosen time, adddays stays 0, so existing
            // notifications are only cleared.
            notifPeriod = Features.GetInt("coldNotifPeriod", 48);
            if(isTestTime) {
                notifyCountForDayOffset = notifyCountForDayOffset.AddSeconds(600.0);
            } else {
                notifyCountForDayOffset = notifyCountForDayOffset.AddHours(notifPeriod);
            }
            adddays = 3;
        } else if (notifyTime > -1) {
            double tim = notifyCountForDayOffset.TimeOfDay.TotalMinutes;
            // Test mode only: the first notification comes notifyTime / 60 - 10 minutes from now,
            // and later ones the same step apart, so 1140 gives 9 minutes.
            decreaseEarlyness = notifyTime / 60 - 10;
            notifyCountForDayOffset = notifyCountForDayOffset.Date;
            notifyCountForDayOffset = notifyCountForDayOffset.AddMinutes(isTestTime? tim + decreaseEarlyness : notifyTime);
            // Within 12 minutes before the chosen minute or past it, the first notification moves
            // to tomorrow. Example with 1140, which is 19:00: at 18:50 the current 1130 is at
            // least 1128, so it goes to tomorrow at 19:00, while at 18:40 it stays today at 19:00.
            if (tim >= notifyTime - 12f && !isTestTime) {
                notifyCountForDayOffset = notifyCountForDayOffset.AddHours(24);
			}
            adddays = 5;
        }
        // With the standard list disabled, only the image notification, if any, is scheduled.
        if(!AppConfig.EnableStandartNotificationsList) {
            adddays = 0;
        }
        string notifyStringWithImage = PlatformAPIs.CheckNewLangForNotification(out string unachievedNotifyText);
        bool hasImageUrl = !string.IsNullOrEmpty(notifyStringWithImage);
        if (hasImageUrl) {
            adddays ++;
        }
        // Taken before the loop moves the date, so it is the time of the first notification;
        // TestIfShouldShowWelcome compares against it.
        long nextNotfTimeUtc = TimeUtils.EpochSecondsFromTime(notifyCountForDayOffset);
		PlatformAPIs.ClearAllNotifications ();
		if (adddays > 0) {
            Dbg.LogDebug("Local_Notification: " + adddays + " notification alerts " + notifPeriod + "h apart scheduled for " + notifyCountForDayOffset);

            // With an image, the index starts at -1, so the count stays adddays. For example, cold
            // with an image gives indexes -1, 0, 1 and 2 at 48, 96, 144 and 192 hours.
            for (int i = hasImageUrl ? -1 : 0; i < adddays - (hasImageUrl? 1 : 0); i++, notifyCountForDayOffset = isTestTime ?
                notifyCountForDayOffset.AddMinutes(decreaseEarlyness) : notifyCountForDayOffset.AddHours(notifPeriod)) {
                string notifyText = hasImageUrl && i == -1 ? unachievedNotifyText : PnPersonalizedMessage(i);
                string imgUrl = (hasImageUrl ? notifyStringWithImage : null);
                PlatformAPIs.ScheduleNotification (notifyText, notifyCountForDayOffset, average2, imgUrl);
			}
			// Stores the count and the first notification time for the welcome logic.
			Settings.NotifyCount = adddays;
            Settings.UserNotifyTimeActuallySetSecUtc = nextNotfTimeUtc;
        }
    }

    /// <summary>
    /// Returns notifications to the no-time-chosen state. The -1 values make
    /// TestIfShouldShowWelcome treat the notification as unset, restart the welcome clock, and see
    /// the reward as long past.
    /// </summary>
    public static void InitNotificationsSettings() {
        PlatformAPIs.ClearAllNotifications();
        Settings.UserNotifyMinute = -1;

        Settings.UserNotifyTimeActuallySetSecUtc = -1;
        Settings.WelcomeShownTimeSecUtc = -1;
        Settings.WelcomeRewardAcceptedTimeSecUtc = -1;
    }
	
	/// <summary>
	/// Receives app state changes from AppStateController. On a foreground event, delta is added to
	/// the background total.
	/// </summary>
	protected override void OnApplicationStateChange (bool isBgEvent, string eventName, string flavor, float delta) {
        if (!isBgEvent) {
            totalTimeSpentInBackground += delta;

            // The first foreground event is handled even before startup completes; later ones only
            // after it.
            if ((didMainStartCompleted || isFirstForeground)) {
                EngagementFlow_OnForeground(delta);
            }
        } else {
            EngagementFlow_OnBackground(delta);
        }
        string eventStr = eventName;
        Dictionary<string, object> eventKeys = new Dictionary<string, object>(){
            { "flavor", flavor },
            { "timeInMode", delta },
            { "scene", ScenesCtrl.LastActiveScene.ToString() },
            { "startLessonID", lastActiveLesson },
            { "taskID", lastActiveTask },
            { "taskType", lastActiveTaskType },
            { "endLessonID", lastFinishedLesson }

        };
        SendEvent(eventStr, eventKeys);
    
	}
}
