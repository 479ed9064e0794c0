/*
 * Keeps the signed-in user's app-wide state in static members: the activation code, the user and
 * class ids, the class and school lists parsed from backend JSON, and the per-user lists of
 * visible and locked lessons. TryDnldUsersListFromBackend downloads the student list and
 * SetUsersListFromJson parses it into classesData, caching it on disk. SetUserNameAndId and
 * SetClassName then select the current user and class, and ProcessVisibleLessTags turns that
 * class's lesson entries into the lists that IsLessonLocked reads. Preference changes go into an
 * upload queue that retries on a 60-second coroutine. RunStudentActivityListener registers
 * listeners that pull scores, lesson results and lesson states and raise popups, while AddActivity
 * keeps a most-recent-first activity log. The class-dependent properties fall back to default
 * values until a class list is parsed and a class id is set.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Firebase.Auth;
using Firebase.Storage;
using System.Collections.Concurrent;
using System;
using DG.Tweening;
using System.IO;
using static ExtensionMethods;
using static DBUtils;
using Handlers;
using SimpleJSON;
using System.IO.Compression;

using Firebase.Extensions;

using Cyvibex.Net;
using Cyvibex.IO;
using Cyvibex.Utils;
using Cyvibex.Common;
using Cyvibex.Models.Tasks;
using Cyvibex.Models.Results;
using Cyvibex.Controllers;
using Cyvibex.Handlers;
using Cyvibex.L10n;
using Cyvibex.Scenes;
using Cyvibex.TaskScripts.Common;

/// <summary>
/// Holds only static members, so every caller shares one user session at a time; switching users
/// means calling the setters again rather than creating a new instance.
/// </summary>
public class User
{
    public static bool strictDnldMode = false;
    /// <summary>
    /// Raw activation code; an empty string means no code is set, and IsUserVELVATIX, IsDnldValid
    /// and IsShowBiblePanel all test for that.
    /// </summary>
    private static string activCode = String.Empty;
    /// <summary>
    /// Always either empty or activCode followed by "_"; SetUserActivCode keeps the two fields in
    /// step, and GetIdentifier uses this one as its prefix.
    /// </summary>
    private static string activCodeFixed = String.Empty;
    private static string userClassName = String.Empty;
    /// <summary>
    /// One student entry from the class list JSON, stored in ClassesProp.usersDict under its id.
    /// </summary>
    public struct UserProp
    {
        public int id;
        public string dbId;
        public string name;
        public long scoresResTs;
        public long settingsTs;
        /// <summary>
        /// Stored as a timestamp rather than a bool: ArchiveUserOnBackend writes a time and
        /// RestoreUserOnBackend writes 0, and Archived tests for a value above zero.
        /// </summary>
        public long _archived;
        /// <summary>
        /// Zero-based difficulty levels; SetUsersListFromJson subtracts one from the JSON values
        /// and UploadUserOnBackend adds one back when sending.
        /// </summary>
        public int[] lvl;
        public long updatedAt;

        public bool Archived { get { return _archived > 0; } }
    }

    /// <summary>
    /// State of one lesson as delivered by the student activity listener;
    /// RunStudentActivityListener compares a new set against the previous one to raise popups and
    /// scene callbacks.
    /// </summary>
    public struct LessonState {
        public string roomId;
        public int lessonNum;
        /// <summary>
        /// Timestamps where zero means "not yet"; isSubmitted and isVerified only test for a
        /// positive value, so a default struct counts as neither submitted nor verified.
        /// </summary>
        public long submittedAt;
        public long verifiedAt;
        public bool showVerifyEffect;

        /// <summary>
        /// Keyed by task id; the listener pairs previous and new entries by this key to detect
        /// teacher replies.
        /// </summary>
        public Dictionary<int, TaskState> taskStates;

        public bool isSubmitted { get { return submittedAt > 0; } }
        public bool isVerified { get { return verifiedAt > 0; } }
    }

    /// <summary>
    /// Per-task timestamps for both sides; a teacherUpdated later than the student's last
    /// studentViewed is how the listener recognises an unread teacher message.
    /// </summary>
    public struct TaskState
    {
        public long studentUpdated;
        public long studentViewed;
        public long teacherUpdated;
        public long teacherViewed;
    }

    /// <summary>
    /// Passed to AddActivity: SysScene is dropped there without logging, ReplayLesson clears the
    /// stored task results for the current locale, and ReplayTask removes one task's result.
    /// </summary>
    public enum ActivityType
    {
        Default,
        Lesson,
        SysScene,
        Home,
        Login,
        Logout,
        Foreground,
        Background,
        ReplayTask,
        ReplayLesson,
        SubmitLesson,
        CancelSubmit,
    }
    /// <summary>
    /// Bit flags so several settings combine in one value; for example 5 is ForceChat together with
    /// RepeatTasks. ForceChat, SkipStory and ReplayTasks read them with HasFlag on the current
    /// class.
    /// </summary>
    [Flags] public enum ClassSettings
    {
        None = 0,
        ForceChat = 1,
        SkipStory = 2,
        RepeatTasks = 4,
    }
    /// <summary>
    /// One class from the student list JSON, stored in classesData under its id.
    /// </summary>
    public struct ClassesProp
    {
        public int id;
        public string name;
        public Dictionary<int, UserProp> usersDict;
        /// <summary>
        /// Union of every student's levels in the class; GetLevels returns it for the teacher
        /// account.
        /// </summary>
        public int[] lvl;
        public bool isShowBible;
        public int stAll;
        public int stSubmit;
        public int stVerify;
        /// <summary>
        /// Raw visible-lesson entries: lesson numbers, tag names or course codes, each optionally
        /// prefixed with "+" or "-". ProcessVisibleLessTags interprets the prefixes.
        /// </summary>
        public string[] visibleLessAndTags;
        public ClassSettings classSettings;
    }
    /// <summary>
    /// An activity log entry. Its dictionaries are keyed by DBUtils.CurrentLocale, so progress and
    /// task results are tracked separately for each locale of the same lesson.
    /// </summary>
    public struct LogItem
    {
        public ActivityType activityType;
        public int lessonNum;
        public Dictionary<string, int> progress;
        /// <summary>
        /// Per locale, a list of (task id, done) pairs; AddActivity keeps at most one pair per task
        /// id.
        /// </summary>
        public Dictionary<string, List<Tuple<int, bool>>> taskStatuses;
        public Dictionary<string, long> updatedAt;
    }

    /// <summary>
    /// One school from the schools JSON. The school id is the key in schoolsData, and
    /// SetSchoolsListFromJson leaves the id field unset.
    /// </summary>
    public struct SchoolsProp
    {
        public int id;
        public string name;
        public string code;
        public int stAll;
        public int stActive;
        public int stSubmit;
        public int stVerify;
        /// <summary>
        /// Class ids belonging to the school; the SchoolId getter searches these to find the
        /// current class's school.
        /// </summary>
        public int[] classes;
    }

    private static string _userName;
    /// <summary>
    /// Set by SetUserNameAndId whenever it receives -1 as the user id, and cleared by any other id.
    /// </summary>
    private static bool isCanceled;

    public static string UserName
    {
        get
        {
            return _userName;
        }
    }

    public static string ClassName
    {
        get
        {
            return userClassName;
        }
    }

    public static bool IsCanceled
    {
        get
        {
            return isCanceled;
        }
    }
    /// <summary>
    /// Fixed user id that identifies the teacher account; IsTeacher, IsDnldValid, GetLevels and
    /// ProcessVisibleLessTags all branch on it.
    /// </summary>
    public static readonly int TeacherId = 77777;
    public static readonly int VELVATIXMasterId = TeacherId;
    /// <summary>
    /// -1 means no user is selected; IsDnldValid, GetUserIdForAnalytic and TryUploadUserPrefs all
    /// test for it.
    /// </summary>
    private static int _userId = -1;
    private static string _dbId = string.Empty;
    public static int UserID
    {
        get
        {
            return _userId;
        }
    }
    public static string DBID
    {
        get
        {
            return _dbId;
        }
    }

    public static void SetDBID (string dbId)
    {
        _dbId = dbId;
    }

    /// <summary>
    /// True only when all three hold: the current class is loaded, it contains the current user id,
    /// and that user's dbId is non-empty.
    /// </summary>
    public static bool HasDBIDInClassProp
    {
        get
        {
            bool inProp = false;
            if (classesData.ContainsKey(ClassId))
            {
                // classesData is a non-generic Hashtable holding boxed structs, so each read
                // unboxes to a copy; changes to that copy are not stored until it is written back.
                var classProp = (User.ClassesProp)classesData[ClassId];
                if (classProp.usersDict.ContainsKey(UserID))
                {
                    string idFromProp = classProp.usersDict[UserID].dbId;
                    if(!string.IsNullOrEmpty(idFromProp))
                    {
                        inProp = true;
                    }
                }
            }
            return inProp;
        }
    }

    /// <summary>
    /// Both ids start at -1, so this stays false until a user and a class have both been set to
    /// positive values.
    /// </summary>
    public static bool IsClassUser
    {
        get
        {
            return (UserID > 0 && ClassId > 0);
        }
    }

    /// <summary>
    /// Returns a default ClassesProp (null dictionaries and arrays, settings None) when the current
    /// class is not loaded. Because the value is a struct copy, callers must assign it back through
    /// the setter to persist a change, and that setter does nothing when the class is absent.
    /// </summary>
    public static User.ClassesProp CurrentClassProp {
        get {
            if(!classesData.ContainsKey(ClassId)) return new User.ClassesProp();
            return (User.ClassesProp)classesData[ClassId];
        }
        set {
            if(classesData.ContainsKey(ClassId)) classesData[ClassId] = value;
        }
    }

    /// <summary>
    /// Clears only the id and database id; the user name, class id and isCanceled keep their
    /// values.
    /// </summary>
    public static void ResetUserId ()
    {
        _userId = -1;
        _dbId = string.Empty;
    }
    private static int _classId = -1;
    public static int ClassId
    {
        get
        {
            return _classId;
        }
    }
    public static bool IsTeacher
    {
        get
        {
            return (UserID == TeacherId);
        }
    }
    static ChooseItem[] _predefinedAnswers = Array.Empty<ChooseItem>();
    public static ChooseItem[] PredefinedAnswers => _predefinedAnswers;
    /// <summary>
    /// Builds the teacher's quick-reply choices from the localized texts tagged "[chat]" and
    /// "[n_chat]". Ids run continuously across both groups: 3 "[chat]" texts and 2 "[n_chat]" texts
    /// give ids 0 to 2 with flag true and ids 3 to 4 with flag false. If either group is empty, the
    /// previous array is kept unchanged.
    /// </summary>
    public static void FillPredefinedAnswers()
    {
        List<ChooseItem> chooseItems = new List<ChooseItem>();
        string[] msgForStUnlimited = EncourageData.GetTextsWithPrefix("[chat]");
        string[] msgForStReadOnly = EncourageData.GetTextsWithPrefix("[n_chat]");
        // Both groups must be present; otherwise the method leaves _predefinedAnswers as it was,
        // which on first use is an empty array.
        if (msgForStUnlimited.Length > 0 && msgForStReadOnly.Length > 0) {
            List<Tuple<bool, string>> textItemsList = new List<Tuple<bool, string>>();
            for (int i = 0; i < msgForStUnlimited.Length; i++)
            {
                textItemsList.Add(new Tuple<bool, string>(true, msgForStUnlimited[i]));
            }
            for (int i = 0; i < msgForStReadOnly.Length; i++)
            {
                textItemsList.Add(new Tuple<bool, string>(false, msgForStReadOnly[i]));
            }
            int ind = 0;
            foreach (Tuple<bool, string> textItem in textItemsList)
            {
                // The bool in each tuple sets both the choice flag and its colour: White for the
                // "[chat]" group, Black for the "[n_chat]" group.
                var cItem = new ChooseItem(ind++, textItem.Item2, textItem.Item1, ColorUtils.cyvibexColors[textItem.Item1 ? CyvibexController.CyvibexColors.White : CyvibexController.CyvibexColors.Black], "");
                chooseItems.Add(cItem);
            }
            _predefinedAnswers = chooseItems.ToArray();
        }
    }
   
    /// <summary>
    /// The three flag properties read CurrentClassProp, so all of them are false while no class is
    /// loaded, because the default settings value is None.
    /// </summary>
    public static bool ForceChat {
        get { return CurrentClassProp.classSettings.HasFlag(ClassSettings.ForceChat); }
    }
    public static bool SkipStory {
        get { return CurrentClassProp.classSettings.HasFlag(ClassSettings.SkipStory); }
    }
    public static bool ReplayTasks {
        get { return CurrentClassProp.classSettings.HasFlag(ClassSettings.RepeatTasks); }
    }

    static string orgName = String.Empty;
    static int orgId = 0;
    public static int OrgId { get { return orgId; } }
    public static string OrgName { get { return orgName; } }
    /// <summary>
    /// Filled from "school_name" in the student list JSON; empty when that key is absent.
    /// </summary>
    public static string schoolName = String.Empty;

    static int schoolId = 0;
    /// <summary>
    /// An explicitly set positive id wins. Otherwise the getter returns the key of the first school
    /// in schoolsData whose classes array contains ClassId, or 0 when none matches. Example:
    /// schoolId 0, ClassId 12 and schoolsData {5: classes [3, 12]} give 5.
    /// </summary>
    public static int SchoolId 
    {
        get 
        { 
            if(schoolId > 0) return schoolId;
            // The search runs for class id 0 as well, and is skipped only while no class is set
            // (-1) or no schools list has been parsed.
            if(schoolsData != null && ClassId > -1) {
                foreach(KeyValuePair<int, SchoolsProp> item in schoolsData)
                {
                    if(System.Linq.Enumerable.Contains(item.Value.classes, ClassId)) { return item.Key; }
                }
            }
            return 0; 
        }
        set { schoolId = value; }
    }
    /// <summary>
    /// Checked first by GetLevels: an entry for the current user takes priority over the class data
    /// and over the all-levels fallback.
    /// </summary>
    public static Dictionary<int, UserProp> usersPropDict = new Dictionary<int, UserProp>();
    public static Dictionary<int, SchoolsProp> schoolsData;
    public static List<Lesson.TagProp> lessonsTagsToEndSort = new List<Lesson.TagProp>();

    /// <summary>
    /// All lessons named by the current class's entries; each of them also goes into exactly one of
    /// the lists below, chosen by its sign in SetVisibleLists.
    /// </summary>
    public static List<int> visibleLessonsForCurUser = new List<int>();
    /// <summary>
    /// Lessons from "-" entries; IsLessonLocked reports these as locked in every case.
    /// </summary>
    public static List<int> alwLockedLessonsForCurUser = new List<int>();
    /// <summary>
    /// Lessons from unsigned entries; IsLessonLocked reports these as locked only while
    /// forUnlockLessons is non-empty.
    /// </summary>
    public static List<int> tmpLockedLessonsForCurUser = new List<int>();
    /// <summary>
    /// Lessons from "+" entries that pass the difficulty-level check; SetAlwUnlokedLessonsForCurLvl
    /// rebuilds this list for the current level.
    /// </summary>
    public static List<int> forUnlockLessons = new List<int>();
    /// <summary>
    /// Course key (for example "B2") mapped to the visible lesson numbers of that course, with no
    /// repeated numbers within one key.
    /// </summary>
    public static Dictionary<string, List<int>> btCoursesForCurUser = new Dictionary<string, List<int>>();

    /// <summary>
    /// Builds the per-user key from the code prefix and the id: code "AB12" and id 7 give "AB12_7",
    /// no code gives "7", and an empty user name gives "default".
    /// </summary>
    public static string GetIdentifier()
    {
        if (!string.IsNullOrEmpty(_userName))
        {
            return activCodeFixed + _userId.ToString();
        }
        else return "default";
    }

    /// <summary>
    /// Resolves the levels in three steps: the user's own entry in usersPropDict; for the teacher,
    /// the current class's union of student levels; otherwise every level from 0 to
    /// difficultyLevelsWithUniversal minus one, so a value of 5 gives [0,1,2,3,4].
    /// </summary>
    public static int[] GetLevels()  
    {
        if (usersPropDict.ContainsKey(UserID))
        {
            return usersPropDict[UserID].lvl;
        }
        else
        if (UserID == TeacherId) {
            // Starts from an empty struct so that a missing class yields that struct's lvl instead
            // of a failed cast from the Hashtable.
            var classProp = new ClassesProp();
            if (classesData.ContainsKey(ClassId))
            {
                classProp = (ClassesProp)classesData[ClassId];
            }
            return classProp.lvl;
        }
        List<int> allLvls = new List<int>();
        for (int i = 0; i < Cyvibex.Common.Features.difficultyLevelsWithUniversal; i++)
        {
              allLvls.Add(i);
        }
        return allLvls.ToArray();
    }
    
    /// <summary>
    /// Returns a copy, in the order each tag was first met while the visible entries were
    /// processed.
    /// </summary>
    public static Lesson.TagProp[] GetSortedTags() {
        return lessonsTagsToEndSort.ToArray();
    }

    /// <summary>
    /// The user name is displayed exactly when an activation code is set.
    /// </summary>
    private static bool _displayUserName {
        get {
            return IsUserVELVATIX;
        }
    }
    public static bool DisplayUserName {
        get { return _displayUserName;}
    }
    /// <summary>
    /// Width is the screen width minus 24 paddings on wider safe areas (aspect above 0.66) or 16
    /// paddings otherwise; height is fixed at 40. Example: width 1080, padding 10 and aspect 0.7
    /// give 1080 - 240 = 840.
    /// </summary>
    static Vector2 NamePanelSize {
        get { return new Vector2(CyvibexController.ScreenWidth - (CyvibexController.safeAspect > 0.66f ? 24f : 16f) * CyvibexController.padding, 40f);}
    }
    static SunSprite _namePanel = null;
    static ISunText userNameTxt = null;
    static Tweener namePanelTw = null;
    /// <summary>
    /// Created lazily and created again when the previous object has been destroyed; Unity's
    /// overloaded null check on gameObject detects the destroyed case. The label is sized to the
    /// panel width minus one padding and truncated to the width minus two paddings.
    /// </summary>
    public static SunSprite NamePanel {
        get {
            if(_namePanel == null || _namePanel.gameObject == null) 
            {
                _namePanel = SunSprite.CreateSpriteFromAtlas("UserNamePanel", CyvibexController.objectsTrf, NamePanelSize,
                    "ButtonIconsAtlas", "64naviBar", true, false, 0.5f, 0.5f, TaskUtils.Anchor.LowerCenter);
                userNameTxt = UTextCreate.CreateUiTextGO(_namePanel.gameObject, "UserName", true);
                userNameTxt.TextContainerSize = new Vector2(_namePanel.Size.x - CyvibexController.padding, 25f);
                userNameTxt.FontSize(20f, 15f);
                userNameTxt.color = ColorUtils.cyvibexColors[IsTeacher ? CyvibexController.CyvibexColors.Black :  CyvibexController.CyvibexColors.Gray0];
                userNameTxt.text = _userName;

                TextUtils.TruncateText(userNameTxt, _namePanel.Size.x - 2f * CyvibexController.padding);
                // Places the label near the top edge: with a panel height of 40 and a text height
                // of 25, y = 40 - 12.5 = 27.5.
                userNameTxt.transf.localPosition = new Vector3(0f, _namePanel.Size.y - userNameTxt.TextContainerSize.y / 2f, -0.1f);
            }
            return _namePanel;
        }
    }
    /// <summary>
    /// Reparents the shared panel under trfm and slides it up into view over 0.15 s. When no slide
    /// is running, it first jumps to half a panel height below the target, for example target -20
    /// and start -40 with padding 10 and height 40. Hiding kills a running slide so it cannot move
    /// a hidden panel.
    /// </summary>
    public static void ShowUserName(Transform trfm, bool setActive = true) {
        SunSprite namePanel = NamePanel;
        float targetY = - 2f * CyvibexController.padding;
        float originalY = targetY - namePanel.Size.y / 2f;
        NamePanel.transform.SetParent(trfm);
        if(!setActive && namePanelTw != null && namePanelTw.IsPlaying()) {
            namePanelTw.Kill();
            namePanelTw = null;
        }
        namePanel.gameObject.SetActive(setActive);
        if(setActive) {
            // If a slide is already running, the start position is kept, so the new tween
            // continues from wherever the panel currently is instead of restarting from below.
            if(namePanelTw == null || !namePanelTw.IsPlaying()) {
                namePanel.transform.localPosition = new Vector3(0, originalY, -0.05f);
            }
            namePanelTw = namePanel.transform.DOLocalMoveY(targetY, 0.15f);
        }
    }
    
    /// <summary>
    /// Sets the name and id; an id of -1 marks the selection as canceled. Only users with an
    /// activation code get the locked-lesson mode, a refresh of an existing name label, and, for
    /// the teacher, the quick-reply list. The retry counter of the activity listener is reset on
    /// every call, so each new user gets a fresh set of attempts.
    /// </summary>
    public static void SetUserNameAndId(string name, int userId)
    {
        _userName = name;
        _userId = userId;
        isCanceled = (userId == -1);
        if(IsUserVELVATIX)
        {
            // Locked mode is on only for a real student: an activation code is set, the id is not
            // the teacher's, and the id is 0 or more.
            CyvibexController.IsLessonLockedMode = IsDnldValid;
            if(_namePanel != null && userNameTxt != null) {
                userNameTxt.text = _userName;
                TextUtils.TruncateText(userNameTxt, _namePanel.Size.x - 2f * CyvibexController.padding);
                userNameTxt.color = ColorUtils.cyvibexColors[IsTeacher ? CyvibexController.CyvibexColors.Black :  CyvibexController.CyvibexColors.Gray0];
            }
            if(IsTeacher)
            {
                FillPredefinedAnswers();
            }
        }

        RunStudentActivityListenerAttempts = 0;
    }
    
    /// <summary>
    /// Linear search by tag name; it keeps lessonsTagsToEndSort free of duplicate names.
    /// </summary>
    static bool isLessonsTagsContains(string name) {
        bool contains = false;
        foreach(Lesson.TagProp item in lessonsTagsToEndSort)
        {
            if(item.name == name) { contains = true; break; }
        }
        return contains;
    }
    /// <summary>
    /// For students, first hides the icons of the lessons that were visible before, then empties
    /// every per-user list so ProcessVisibleLessTags can rebuild them from scratch.
    /// </summary>
    public static void ClearLessonsLists()
    {
        if(visibleLessonsForCurUser != null && visibleLessonsForCurUser.Count > 0) {
            if(!IsTeacher)
            {
                // Deactivate old lesson icons
                foreach(int visibleLessonNum in visibleLessonsForCurUser)
                {
                    var lessonByNum = Lesson.GetLessonByNumber(Mathf.Abs(visibleLessonNum));
                    lessonByNum?.SetVisibleForUser(false);
                }
            }
        }
        visibleLessonsForCurUser.Clear();
        forUnlockLessons.Clear();
        alwLockedLessonsForCurUser.Clear();
        tmpLockedLessonsForCurUser.Clear();
        lessonsTagsToEndSort.Clear();
        btCoursesForCurUser.Clear();
    }

    /// <summary>
    /// Rebuilds all per-user lesson lists from the current class's visibleLessAndTags. A numeric
    /// entry names one lesson. Any other entry is either a course code such as "B2", "B1-B3",
    /// "B2_1-B2_3" or "C1.L12", handled through GetCourseProp and FindLessonsInBtCourse, or a tag
    /// name handled by FindLessonsInTag. A leading "+" or "-" is carried through to
    /// SetVisibleLists, which uses it to choose the lock list.
    /// </summary>
    public static void ProcessVisibleLessTags(int userId)
    {
        ClearLessonsLists();
        // Nothing is rebuilt when no user is selected or the current class is not loaded; the
        // lists stay empty after the clear above.
        if (userId == -1 || classesData == null || !classesData.ContainsKey(ClassId)) return;
        
        string[] visibles = ((ClassesProp)classesData[ClassId]).visibleLessAndTags;

        // For the teacher every sign is stripped, so all of the teacher's lessons land in the
        // unsigned list. The array belongs to the stored class entry, because copying a struct
        // shares its array reference, so the stripped values remain in classesData.
        if (userId == TeacherId)
        {
            for (int i = 0; i < visibles.Length; i++)
            {
                visibles[i] = visibles[i].Replace("+", string.Empty).Replace("-", string.Empty);
            }
        }

        foreach (string visLessStr in visibles)
        {
            // A tag or course name fails to parse and leaves 0, which routes it to the else
            // branch. "-12" parses to -12 and Abs turns it into 12, while the signed original
            // string still reaches SetVisibleLists.
            int.TryParse(visLessStr, out int number);
            number = Mathf.Abs(number);
            if (number > 0)
            {
                Lesson lesson = Lesson.GetLessonByNumber(number);
                if (lesson != null)
                {
                    Lesson.TagProp lessonTagProp = lesson.GetTagProp();
                    if (!isLessonsTagsContains(lessonTagProp.name))
                    {
                        lessonsTagsToEndSort.Add(lessonTagProp);
                    }
                    SetVisibleLists(visLessStr, number, Settings.LevelOfDifficulty);
                }
            }
            else
            {
                // Example: "+B3.L2" gives sign "+" and lTagName "B3.L2"; an entry with no prefix
                // keeps the whole string and an empty sign.
                string sign = visLessStr.StartsWith("+") ? "+" : visLessStr.StartsWith("-") ? "-" : string.Empty;
                string lTagName = sign != string.Empty ? visLessStr.Remove(0, 1) : visLessStr;
                bool isForFindCourse = false;

                List<int> lessonIndexes = new List<int>();
                List<string> btCourses = new List<string>();
                // Treats the entry as a course code only when it is 2 to 14 characters long,
                // starts with A, B, C or D, and has a digit in second place; "B3" qualifies, while
                // a tag name such as "Bible" fails the digit test.
                if (lTagName.Length >= 2 && lTagName.Length <= 14 && char.IsNumber(lTagName[1]) && (lTagName.StartsWith('A') || lTagName.StartsWith('B') || lTagName.StartsWith('C') || lTagName.StartsWith('D')))
                {
                    int rawSerialNum = -1;
                    int indOfHyphen = lTagName.IndexOf('-');
                    // A hyphen at index 1 to 7 marks a range such as "B1-B3"; both sides are
                    // parsed separately and the range takes the letter from the first side only.
                    if (indOfHyphen > 0 && indOfHyphen < 8)
                    {
                        string courseLtrPartFirst;
                        int courseNumPartFirst, lessonSerialFirst;
                        rawSerialNum = GetCourseProp(lTagName.Substring(0, indOfHyphen), out courseLtrPartFirst, out courseNumPartFirst, out lessonSerialFirst);

                        string courseLtrPartSecond;
                        int courseNumPartSecond, lessonSerialSecond;
                        int lastPartSerialNum = GetCourseProp(lTagName.Substring(indOfHyphen + 1), out courseLtrPartSecond, out courseNumPartSecond, out lessonSerialSecond);

                        // The ".L" serial is taken from the first side, or from the second side
                        // when the first has none.
                        if (rawSerialNum < 0) rawSerialNum = lastPartSerialNum;

                        if (!string.IsNullOrEmpty(courseLtrPartFirst))
                        {
                            // A range is expanded when either the course numbers or the lesson
                            // serials increase. For "B1-B3" the courses are B1, B2 and B3 with no
                            // serials. For "B2_1-B2_3" the course stays B2 and the serials are 1,
                            // 2 and 3.
                            if (((courseNumPartFirst > -1 && courseNumPartSecond > -1 && (courseNumPartSecond > courseNumPartFirst)) || ((lessonSerialFirst > -1 && lessonSerialSecond > -1 && (lessonSerialSecond > lessonSerialFirst)))))
                            {
                                for (int n = courseNumPartFirst; n <= courseNumPartSecond; n++)
                                {
                                    btCourses.Add(courseLtrPartFirst + n.ToString());
                                }
                                if (lessonSerialFirst > -1 && lessonSerialSecond > -1)
                                {
                                    for (int n = lessonSerialFirst; n <= lessonSerialSecond; n++)
                                    {
                                        lessonIndexes.Add(n);
                                    }
                                }
                                else
                                if (lessonSerialFirst > -1)
                                {
                                    lessonIndexes.Add(lessonSerialFirst);
                                }
                            }
                            else
                            if (courseNumPartFirst > -1)
                            {
                                btCourses.Add(courseLtrPartFirst + courseNumPartFirst.ToString());
                                if (lessonSerialFirst > -1)
                                {
                                    lessonIndexes.Add(lessonSerialFirst);
                                }
                            }
                        }
                    }
                    else
                    {
                        string courseLtrPart;
                        int courseNumPart, lessonSerialNum;
                        // Single course code, for example "B2_1" gives course "B2" and serial 1.
                        rawSerialNum = GetCourseProp(lTagName, out courseLtrPart, out courseNumPart, out lessonSerialNum);
                        if (!string.IsNullOrEmpty(courseLtrPart) && courseNumPart > -1)
                        {
                            btCourses.Add(courseLtrPart + courseNumPart.ToString());
                            if (lessonSerialNum > -1)
                            {
                                lessonIndexes.Add(lessonSerialNum);
                            }
                        }
                    }
                    // Converts the one-based ".L" serial to zero-based, so "L12" gives 11; the -1
                    // "absent" value and 0 pass through unchanged.
                    if (rawSerialNum > 0)
                    {
                        rawSerialNum -= 1;
                    }

                    isForFindCourse = btCourses.Count > 0;
                    if (isForFindCourse)
                    {
                        // Pairs courses and serials by position and reuses the first element when
                        // one list is shorter. Courses [B2] with serials [1,2,3] give three
                        // lookups: (B2,"1"), (B2,"2") and (B2,"3"). Courses [B1,B2,B3] with no
                        // serials give (B1,""), (B2,"") and (B3,"").
                        int maxCount = btCourses.Count >= lessonIndexes.Count ? btCourses.Count : lessonIndexes.Count;
                        for (int m = 0; (btCourses.Count > 0 && m < maxCount); m++)
                        {
                            string ltr = m < btCourses.Count ? btCourses[m] : btCourses[0];
                            string num = m < lessonIndexes.Count ? lessonIndexes[m].ToString() : (lessonIndexes.Count > 0 ? lessonIndexes[0].ToString() : string.Empty);
                            FindLessonsInBtCourse(ltr, sign, num, rawSerialNum);
                        }

                    }
                }
                // Non-course entries, and course-like entries from which no course could be
                // extracted, are looked up as tag names.
                if (!isForFindCourse)
                {
                    FindLessonsInTag(lTagName, sign);
                }
            }
        }
    }

    /// <summary>
    /// Splits one course code into letter, course number and lesson serial, and returns the ".L"
    /// number, or -1 when there is none. "B2_1" gives B, 2 and serial 1 and returns -1. "C1.L12"
    /// gives C, 1 and serial -1 and returns 12. Only the single character after "_" is read as the
    /// serial.
    /// </summary>
    private static int GetCourseProp(string courseExStr, out string courseLtr, out int courseNum, out int lessonSerialNum)
    {
        int rawSerialNum = -1;
        lessonSerialNum = -1;

        int indOfDot = courseExStr.IndexOf('.');
        int indOfLessonSerialSep = courseExStr.IndexOf('_');
        if (indOfLessonSerialSep > -1)
        {
            if (int.TryParse(courseExStr.Substring(indOfLessonSerialSep + 1, 1), out int lessonSerialNumV1))
            {
                lessonSerialNum = lessonSerialNumV1;
            }
        }
        if (indOfDot > -1)
        {
            // A dot counts only when "L" follows it; the digits after the "L" become the returned
            // number.
            if (courseExStr.Substring(indOfDot + 1, 1) == "L")
            {
                string rawSerialNumStr = courseExStr.Substring(indOfDot + 1);
                if (!string.IsNullOrEmpty(rawSerialNumStr) && rawSerialNumStr.Length >= 2)
                {
                    if (int.TryParse(rawSerialNumStr.Remove(0, 1), out int rawSerialNumV1))
                    {
                        rawSerialNum = rawSerialNumV1;
                    }
                }
            }
        }
        else
        {
            // Without a dot the course part runs to the end of the string, unless an "_" cuts it
            // shorter below.
            indOfDot = courseExStr.Length;
        }

        // The course part ends at "_" if present, otherwise at the dot or at the end: "B12_3"
        // gives "B12", so the letter is "B" and the number is 12.
        string courseProp = courseExStr.Substring(0, indOfLessonSerialSep > -1 ? indOfLessonSerialSep : indOfDot);
        courseLtr = courseProp.Substring(0, 1);
        // A non-numeric remainder, such as "B" alone, sets courseNum to -1, which the callers
        // treat as "no course".
        if (int.TryParse(courseProp.Substring(1), out int courseNumV1))
        {
            courseNum = courseNumV1;
        }
        else
        {
            courseNum = -1;
        }
        return rawSerialNum;
    }

    /// <summary>
    /// Registers every lesson that Lesson.GetBtCourseLessons returns for the course. The signed
    /// course key is passed as the entry string, so SetVisibleLists files each lesson under that
    /// course and picks the lock list from the sign. Returns true if at least one lesson was found.
    /// </summary>
    private static bool FindLessonsInBtCourse(string lTagName, string sign, string btLessonNumStr, int forLvl)
    {
        bool isFinded = false;
        foreach (int lessonNum in Lesson.GetBtCourseLessons(lTagName, btLessonNumStr, forLvl))
        {
            Lesson lesson = Lesson.GetLessonByNumber(lessonNum);
            if (lesson != null)
            {
                string lNumStr = sign + lTagName;
                Lesson.TagProp lessonTagProp = lesson.GetTagProp();
                if (!isLessonsTagsContains(lessonTagProp.name))
                {
                    lessonsTagsToEndSort.Add(lessonTagProp);
                }
                SetVisibleLists(lNumStr, lessonNum, Settings.LevelOfDifficulty);
                isFinded = true;
            }
        }
        return isFinded;
    }

    /// <summary>
    /// Applies the sign to every lesson of the first tag with an exactly matching name, then
    /// appends that tag to the sort list if it is not already there; the loop stops after the first
    /// match either way.
    /// </summary>
    private static void FindLessonsInTag(string lTagName, string sign)
    {
        foreach (Lesson.TagProp tagProp in Lesson.tagsProp)
        {
            if (tagProp.name == lTagName)
            {
                foreach (int lessonNum in tagProp.lessonIds)
                {
                    string lNumStr = sign + lessonNum.ToString();
                    SetVisibleLists(lNumStr, lessonNum, Settings.LevelOfDifficulty);
                }
                if (isLessonsTagsContains(tagProp.name)) break;
                lessonsTagsToEndSort.Add(tagProp);
                break;
            }
        }
    }


    /// <summary>
    /// Files one lesson by the sign of lNumStr: "+" adds it to the unlock list only when it is
    /// visible at level lvl, "-" adds it to the always-locked list, and no sign adds it to the
    /// temporarily-locked list. Every call also appends it to the visible list and records it under
    /// a course key in btCoursesForCurUser.
    /// </summary>
    private static void SetVisibleLists(string lNumStr, int lNum, int lvl)
    {
        Lesson lesson = Lesson.GetLessonByNumber(lNum);
        if(lesson != null) {
            lesson.SetVisibleForUser(true);
        }
        if (lNumStr.StartsWith("+"))
        {
            if(lesson.IsVisibleByLevel(lvl)){
                forUnlockLessons.Add(lNum);
            }
        }
        else
        if (lNumStr.StartsWith("-"))
        {
            alwLockedLessonsForCurUser.Add(lNum);
        }
        else
        {
            tmpLockedLessonsForCurUser.Add(lNum);
        }
        visibleLessonsForCurUser.Add(lNum);

        // The course key is the entry itself, upper-cased with its sign removed, when it starts
        // with A to D (as the course keys from FindLessonsInBtCourse do). Otherwise, for example
        // for "+12", the key is the lesson's own btCourse.
        if (!string.IsNullOrEmpty(lNumStr))
        {
            lNumStr = lNumStr.Trim(new char[] { '+', '-' }).ToUpper();
            if (lNumStr.StartsWith('A') || lNumStr.StartsWith('B') || lNumStr.StartsWith('C') || lNumStr.StartsWith('D'))
            {
                if (btCoursesForCurUser.ContainsKey(lNumStr))
                {
                    if (!btCoursesForCurUser[lNumStr].Contains(lNum))
                    {
                        btCoursesForCurUser[lNumStr].Add(lNum);
                    }
                }
                else
                {
                    btCoursesForCurUser.Add(lNumStr, new List<int>() { lNum });
                }
            }
            else
            if (lesson != null)
            {
                lNumStr = lesson.btCourse;
                if (btCoursesForCurUser.ContainsKey(lNumStr))
                {
                    if (!btCoursesForCurUser[lNumStr].Contains(lNum))
                    {
                        btCoursesForCurUser[lNumStr].Add(lNum);
                    }
                }
                else
                {
                    btCoursesForCurUser.Add(lNumStr, new List<int>() { lNum });
                }
            }
        }
    }

    /// <summary>
    /// Each visible lesson sits in exactly one of the three sign lists, so the lessons outside both
    /// locked lists are the "+" entries. This re-runs their level check against the current
    /// Settings.LevelOfDifficulty, also picking up "+" lessons that failed the check at an earlier
    /// level.
    /// </summary>
    public static void SetAlwUnlokedLessonsForCurLvl()
    {
        forUnlockLessons.Clear();
        for (int i = 0; i < visibleLessonsForCurUser.Count; i++) 
        {
            int lessonIndex = visibleLessonsForCurUser[i];
            if (!tmpLockedLessonsForCurUser.Contains(lessonIndex) && !alwLockedLessonsForCurUser.Contains(lessonIndex))
            {
                Lesson lesson = Lesson.GetLessonByNumber(lessonIndex);
                if (!forUnlockLessons.Contains(lessonIndex) && lesson.IsVisibleByLevel(Settings.LevelOfDifficulty))
                {
                    forUnlockLessons.Add(lessonIndex);
                }
            }
        }
    }

    /// <summary>
    /// "-" lessons are always locked; unsigned lessons are locked only while some "+" lesson is
    /// unlocked. Example with "+5", "7" and "-9": if lesson 5 passes the level check, lessons 7 and
    /// 9 are locked and 5 is not; if 5 fails, only 9 is locked. The &amp;&amp; is evaluated before
    /// the ||.
    /// </summary>
    public static bool IsLessonLocked(int lessonNum)
    {
        return alwLockedLessonsForCurUser.Contains(lessonNum) || forUnlockLessons.Count > 0 && tmpLockedLessonsForCurUser.Contains(lessonNum);
    }

    public static long userListTs = -1;

    /// <summary>
    /// The name is always updated, but the class id is saved to PlayerPrefs only when it actually
    /// changes.
    /// </summary>
    public static void SetClassName(string name, int classId)
    {
        userClassName = name;
        if (_classId != classId)
        {
            _classId = classId;
            PlayerPrefs.SetInt("user_class_id", classId);
        }

    }

    private static string _scoresResJson = string.Empty;
    private static long _scoresResTs = 0;

    private static string schoolsJsonPath = "/users/schools.json";
    public static long schoolsTs = -1;



    //--------BEGIN-------- userPrefs

    public static string ActivCode {
        get {
            return activCode;
        }
    }

    /// <summary>
    /// Keeps activCodeFixed consistent with the new code and mirrors the code into
    /// Settings.UserCode; TryDnldUsersListFromBackend compares against that copy to detect a code
    /// switch.
    /// </summary>
    public static void SetUserActivCode(string value) {
        activCode = value;
        activCodeFixed = string.IsNullOrEmpty(activCode) ? string.Empty : activCode + "_";
        Settings.UserCode = value;
        CyvibexController.disableShowEngage = true;
    }

    /// <summary>
    /// Unlike GetIdentifier, always contains the separator: code "AB12" and user 7 give "AB12_7",
    /// and with no code the result is "_7".
    /// </summary>
    public static string UserPathId {
        get {
            return ActivCode + "_" + UserID.ToString();
        }
    }

    public static bool IsUserVELVATIX {
        get {
            return !string.IsNullOrEmpty(activCode);
        }
    }

    /// <summary>
    /// Requires a code, a non-teacher id and a selected user (id 0 or more); it gates both the
    /// locked-lesson mode and preference uploads.
    /// </summary>
    public static bool IsDnldValid {
        get {
            return IsUserVELVATIX && _userId != TeacherId && _userId > -1;
        }
    }

    /// <summary>
    /// Only students who may submit an unverified lesson get the dialog. An already submitted
    /// lesson always shows it. An unsubmitted one needs the current result to be done, or at least
    /// 55% with one task done, and even then the dialog is skipped when the
    /// "completedLessonAutoVerify" feature is on. Example: 60% with 2 tasks done and the feature
    /// off gives true.
    /// </summary>
    public static bool isNeedShowSubmitDialog(bool isAllowSubmit, bool isSubmitted, bool isVerified) {
        if(isAllowSubmit && !IsTeacher && !isVerified)
        {
            if(!isSubmitted) {
                if(LessonResult.currentLessonResult != null 
                    && (LessonResult.currentLessonResult.isDone 
                        || ((LessonResult.currentLessonResult.TasksHasResultPercent >= 55f) && LessonResult.currentLessonResult.TasksDoneCount > 0))) {
                    return !Features.HasFlag("completedLessonAutoVerify");
                }
                return false;
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// False while no class is loaded, because the empty struct has isShowBible false.
    /// </summary>
    public static bool IsShowBiblePanel {
        get {
            ClassesProp classProp = new ClassesProp();
            if(classesData.ContainsKey(ClassId))
            {
                classProp = (User.ClassesProp)classesData[ClassId];
            }
            return IsUserVELVATIX && classProp.isShowBible;
        }
    }

    /// <summary>
    /// Class 12 and user 7 give "12-7"; with no user selected the result is empty.
    /// </summary>
    public static string GetUserIdForAnalytic() {
        if(_userId != -1) {
            return _classId.ToString() + "-" + _userId.ToString();
        }
        return string.Empty;
    }

    /// <summary>
    /// Re-parses the cached list for the code with isLoad true, so the cache is not written again
    /// and no migration check runs.
    /// </summary>
    public static void LoadUsersListLast(string userActCode) {
        string jsonUserList = Storage.ReadString(Storage.GetUsersNameListPath(userActCode));
        if(string.IsNullOrEmpty(jsonUserList)) {
            return;
        }
        SetUsersListFromJson(jsonUserList, true);
    }

    public static bool isUsersListWasUpdated = false;
    public static Hashtable classesData = new Hashtable();
    /// <summary>
    /// Parses the student list JSON. Visible lessons are layered: "org_lessons" first, then
    /// "lessons" replaces them, then each class's own "lessons" replaces them again. classesData is
    /// replaced only after a successful parse, so invalid JSON leaves the previous classes in
    /// place. A freshly downloaded list (isLoad false) with at least one class is written to the
    /// code's cache path.
    /// </summary>
    public static void SetUsersListFromJson(string usersListJson, bool isLoad)
    {
        if (!string.IsNullOrEmpty(usersListJson))
        {
            JSONNode jsonObj = null;
            try
            {
                jsonObj = JSON.Parse(usersListJson);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"Error while parsing lesson JSON: “{e.Message}”.");
            }

            if (jsonObj != null && jsonObj.IsObject)
            {
                JSONNode orgIdJson = jsonObj["org_id"];
                orgId = orgIdJson != null ? orgIdJson.AsInt : 0;

                List<string> visibleLessonsList = new List<string>();
                
                JSONNode orgVisibleLessJson = jsonObj["org_lessons"];
                if (orgVisibleLessJson != null && orgVisibleLessJson.IsArray && orgVisibleLessJson.AsArray.Count > 0)
                {
                    ProcessVisibleLessNode(orgVisibleLessJson, visibleLessonsList);
                }

                JSONNode schoolIdJson = jsonObj["school_id"];
                // Written through the SchoolId setter; a value of 0 makes the getter fall back to
                // searching schoolsData.
                SchoolId = schoolIdJson != null ? schoolIdJson.AsInt : 0;
                JSONNode schoolNameJson = jsonObj["school_name"];
                schoolName = schoolNameJson != null ? schoolNameJson.Value : string.Empty;

                // Cleared before the classes are read, so a parsed object without a "classes"
                // array leaves no classes loaded.
                classesData = new Hashtable();

                JSONNode orgVisibleLessonsJson = jsonObj["lessons"];
                if (orgVisibleLessonsJson != null && orgVisibleLessonsJson.IsArray && orgVisibleLessonsJson.AsArray.Count > 0)
                {
                    visibleLessonsList.Clear();
                    ProcessVisibleLessNode(orgVisibleLessonsJson, visibleLessonsList);
                }

                JSONNode classesJson = jsonObj["classes"];
                if (classesJson.IsArray)
                {

                    foreach (KeyValuePair<string, JSONNode> item in classesJson.AsArray)
                    {
                        ClassesProp classItem = new ClassesProp();
                        classItem.lvl = new int[] { };
                        JSONNode json = item.Value;
                        classItem.id = json["id"].AsInt;
                        classItem.name = json["name"].Value;
                        classItem.isShowBible = json["show_bible_in_bt"].AsBool;

                        JSONNode visibleLessonsJson = json["lessons"];

                        if (visibleLessonsJson != null && visibleLessonsJson.IsArray && visibleLessonsJson.AsArray.Count > 0)
                        {

                            // The list is shared across all classes and is cleared only when a
                            // class has its own entries, so a class without "lessons" gets
                            // whatever the list held after the previous class.
                            visibleLessonsList.Clear();
                            ProcessVisibleLessNode(visibleLessonsJson, visibleLessonsList);
                        }
                        classItem.visibleLessAndTags = visibleLessonsList.ToArray();

                        Dictionary<int, UserProp> usersDict = new Dictionary<int, UserProp>();
                        JSONNode studentsJson = json["students"];
                        if (studentsJson != null && studentsJson.IsArray)
                        {
                            // Counts every entry in "students", including any duplicates that are
                            // skipped below.
                            classItem.stAll = studentsJson.AsArray.Count;
                            foreach (KeyValuePair<string, JSONNode> item2 in studentsJson.AsArray)
                            {
                                JSONNode json2 = item2.Value;
                                UserProp userProp = new UserProp();
                                userProp.scoresResTs = json2["results_ts"].AsLong;
                                userProp.settingsTs = json2["settings_ts"].AsLong;
                                userProp.id = json2["id"].AsInt;
                                userProp.name = json2["name"].Value;

                                // Converts one-based JSON levels to zero-based: [1,3] gives [0,2],
                                // a single value 2 gives [1], and a missing or null value gives
                                // all four levels [0,1,2,3].
                                JSONNode lvlJson = json2["levels"];
                                if (lvlJson != null && !lvlJson.IsNull)
                                {
                                    // SimpleJSON's AsArray gives null for a node that is not an
                                    // array, which is how a single number reaches the else branch.
                                    if (lvlJson.AsArray != null)
                                    {
                                        int lCount = lvlJson.AsArray.Count;
                                        userProp.lvl = new int[lCount];
                                        for (int i = 0; i < lCount; i++)
                                        {
                                            userProp.lvl[i] = lvlJson.AsArray[i].AsInt - 1;
                                        }
                                    }
                                    else
                                    {
                                        userProp.lvl = new int[1];
                                        userProp.lvl[0] = lvlJson.AsInt - 1;
                                    }
                                }
                                else
                                {
                                    userProp.lvl = new int[4];
                                    for (int i = 0; i < userProp.lvl.Length; i++)
                                    {
                                        userProp.lvl[i] = i;
                                    }
                                }
                                // Union removes duplicates and keeps first-seen order: [0,2]
                                // followed by [1,2] gives [0,2,1].
                                classItem.lvl = classItem.lvl.Union(userProp.lvl).ToArray();

                                // A repeated student id keeps the first entry and only logs a
                                // warning.
                                if (!usersDict.ContainsKey(userProp.id))
                                {
                                    usersDict.Add(userProp.id, userProp);
                                }
                                else
                                {
                                    Dbg.LogWarning("Duplicate key for user: " + userProp.id.ToString() + " into class: " + classItem.id.ToString());
                                }
                            }
                        }
                        classItem.usersDict = usersDict;
                        // Hashtable.Add throws when two classes share an id.
                        classesData.Add(classItem.id, classItem);
                    }
                }

                if (classesData.Count > 0 && !isLoad && !string.IsNullOrEmpty(usersListJson))
                {
                    string path = Storage.GetUsersNameListPath(ActivCode);
                    string dir = Path.GetDirectoryName(path);
                    if (!Storage.DirectoryExists(dir))
                    {
                        Storage.CreateDirectory(dir);
                    }
                    Storage.WriteString(path, usersListJson, false);
                    // Runs only after a fresh download has been cached, passing the organisation
                    // id and the resolved school id.
                    CheckClassMigrated(OrgId, SchoolId);
                }
                else
                if (classesData.Count == 0)
                {
                    Dbg.LogShowOnScreen("No Classes on this CODE: " + ActivCode);
                }
            }
        }
    }
    /// <summary>
    /// Adds each entry with its whitespace trimmed, after removing any earlier "+", "-" or unsigned
    /// form of the same name, so later entries override earlier ones and at most one form of each
    /// name remains. Example: ["+5","7"] plus "-5" gives ["7","-5"].
    /// </summary>
    private static void ProcessVisibleLessNode(JSONNode visibleClassLessonsN, List<string> visibleLessonsList) {
        foreach (KeyValuePair<string, JSONNode> visibleItem in visibleClassLessonsN.AsArray)
        {
            string curLsnStr = ((string)visibleItem.Value).Trim();
            string lsNumWoSign = curLsnStr;
            if (curLsnStr.StartsWith("+") || curLsnStr.StartsWith("-"))
            {
                lsNumWoSign = curLsnStr.Remove(0, 1);
            }
            string otherSignStr = "+" + lsNumWoSign;
            if (visibleLessonsList.Contains(otherSignStr))
            {
                visibleLessonsList.Remove(otherSignStr);
            }
            otherSignStr = "-" + lsNumWoSign;
            if (visibleLessonsList.Contains(otherSignStr))
            {
                visibleLessonsList.Remove(otherSignStr);
            }
            if (visibleLessonsList.Contains(lsNumWoSign))
            {
                visibleLessonsList.Remove(lsNumWoSign);
            }
            visibleLessonsList.Add(curLsnStr);
        }
    }

    /// <summary>
    /// Lesson numbers mapped to strings, saved to and read from the path given by
    /// Storage.GetLessonsToUploadResPath.
    /// </summary>
    public static Dictionary<int, string> lessonsToUpload = new Dictionary<int, string>();

    /// <summary>
    /// Keeps the file in step with the dictionary: it is written while the dictionary has entries
    /// and deleted once it is empty.
    /// </summary>
    public static void WriteLessonsListToUploadResult()
    {
        string path = Storage.GetLessonsToUploadResPath();
        if (lessonsToUpload.Count > 0)
        {
            Storage.SaveDictAsJson<int, string>(lessonsToUpload, path);
            return;
        }
        if (Storage.FileExists(path))
        {
            Storage.DeleteFile(path);
        }
    }

    /// <summary>
    /// Replaces the dictionary only when the file exists; otherwise the in-memory entries stay as
    /// they are.
    /// </summary>
    public static void ReadLessonsToUpload()
    {
        string path = Storage.GetLessonsToUploadResPath();
        if (Storage.FileExists(path))
        {
            lessonsToUpload = Storage.LoadDictAsJson<int, string>(path);
        }
    }

    /// <summary>
    /// Posts the password to the code's authenticate endpoint over https. The callback receives the
    /// response body on success and an empty string on failure. An empty password never reaches the
    /// network; it gets a JSON object with an "error_message" field instead.
    /// </summary>
    public static void UploadPassOnBackend(string pass, Action<string> callback, string actCodeForCheck)
    {
        if (!string.IsNullOrEmpty(pass))
        {
            string url = Storage.GetUrlFromPath("/api/codes/" + actCodeForCheck + "/authenticate");
            if (url.StartsWith("http:"))
            {
                url = url.Replace("http:", "https:");
            }
            Dbg.Log("#=> Start UPLOAD Password to url = " + url, Color.green, false);
            Dictionary<string, object> postData = new Dictionary<string, object>();
            postData.Add("password", pass);
            RequestScript.InstantiateRequest().StartPostRequest(postData, url, null, (successStr, errStr) => {
                if (!string.IsNullOrEmpty(successStr) && string.IsNullOrEmpty(errStr))
                {
                    Dbg.Log("#=> Success UPLOAD pass ", Color.magenta, false);
                    callback?.Invoke(successStr);
                    return;
                }
                Dbg.LogWarning("#=> Fail UPLOAD pass err: " + errStr, Color.yellow);
                callback?.Invoke(string.Empty);
            });
            return;
        }
        string noPassJson = "{ \"error_message\" : \"No password\" }";
        callback?.Invoke(noPassJson);
    }

    /// <summary>
    /// The last preference set accepted for upload; TryUploadUserPrefs drops a new set whose pairs
    /// all appear in it.
    /// </summary>
    private static Dictionary<string, object> prefsTmpForUploadLast;
    /// <summary>
    /// Queue of pending preference sets. Entry 0 is the one being uploaded, and later changes are
    /// merged into the last entry so the queue stays short.
    /// </summary>
    public static List<Dictionary<string, object>> userPrefsJsonListForUpload = new List<Dictionary<string, object>>();
    private static bool isPrefsUploading = false;
    private static float elapsedTime;
    /// <summary>
    /// Non-null while the 60-second cooldown between uploads is running; new uploads wait for it
    /// unless ForceUploadPrefs cancels it.
    /// </summary>
    private static Coroutine UploadTimeoutCo;

    public static bool IsPrefsUploading
    {
        get
        {
            return isPrefsUploading;
        }
    }

    /// <summary>
    /// Compares the saved local timestamp with the remote one. When the remote is newer, the
    /// preferences are downloaded and saved, and the callback gets true if something arrived.
    /// Otherwise the local copy is loaded and the callback gets false. A missing local file parses
    /// as 0, so any positive remote timestamp triggers a download.
    /// </summary>
    public static void GetUserPrefs(Action<bool> callback)
    {
        long localTs;
        long.TryParse(Storage.ReadString(Storage.userPrefsTsPath), out localTs);
        DBUtils.GetUserPrefsTs((remoteTs) => {
            Dbg.Log("|=> GetUserPrefsTs  LOCAL_TS=" + localTs.ToString() + " REMOTE TS=" + remoteTs.ToString() + (remoteTs > localTs ? " NEED DOWNLOAD Prefs" : ""), Color.cyan, false);
            if (remoteTs > localTs)
            {
                DBUtils.GetUserPrefs((obj) => {
                    Dbg.Log("|=> GetUserPrefs DOWNLOADED = " + obj.Item1, Color.cyan, false);
                    bool isDownloaded = !string.IsNullOrEmpty(obj.Item1);
                    if (isDownloaded)
                    {
                        UserPrefs.Save(obj.Item1);
                    }
                    callback?.Invoke(isDownloaded);
                });
                return;
            }
            UserPrefs.LoadFromDisk();
            callback?.Invoke(false);
        });
    }

    /// <summary>
    /// Queues a preference change for a real student. A set identical to the last accepted one is
    /// ignored. A new entry is queued when the queue is empty, or when only the in-flight entry is
    /// present, so that entry is never changed mid-upload. Otherwise the change is merged into the
    /// last entry. Example: empty gives [A], during A's upload B gives [A,B], then C gives [A,B+C].
    /// </summary>
    public static void TryUploadUserPrefs(Dictionary<string, object> prefsTmpForUpload)
    {
        if (!IsDnldValid || UserID == -1 || prefsTmpForUpload == null || prefsTmpForUpload.Count <= 0)
        {
            return;
        }
        if (IsDictContain(prefsTmpForUploadLast, prefsTmpForUpload))
        {
            return;
        }
        prefsTmpForUploadLast = new Dictionary<string, object>(prefsTmpForUpload);
        if (userPrefsJsonListForUpload.Count == 0 || isPrefsUploading && userPrefsJsonListForUpload.Count <= 1)
        {
            userPrefsJsonListForUpload.Add(prefsTmpForUploadLast);
        }
        else
        {
            Dictionary<string, object> mergedPrefs = new Dictionary<string, object>(userPrefsJsonListForUpload[userPrefsJsonListForUpload.Count - 1]);
            ExtensionMethods.Merge(mergedPrefs, prefsTmpForUploadLast, true);
            userPrefsJsonListForUpload[userPrefsJsonListForUpload.Count - 1] = mergedPrefs;
        }
        // Starts an upload right away only when no cooldown is running and nothing is in flight;
        // otherwise the cooldown coroutine or ForceUploadPrefs sends it later.
        if (UploadTimeoutCo == null && !isPrefsUploading)
        {
            UploadUserPrefs();
        }
    }

    /// <summary>
    /// Sends the head of the queue with a millisecond timestamp. On success the head is removed and
    /// the timestamp saved, the same file GetUserPrefs compares against. On either outcome the
    /// cooldown starts, so any remaining entries are sent at most once per 60 seconds unless
    /// ForceUploadPrefs intervenes.
    /// </summary>
    private static void UploadUserPrefs()
    {
        if (userPrefsJsonListForUpload.Count == 0)
        {
            return;
        }
        Dictionary<string, object> prefsForUpload = userPrefsJsonListForUpload[0];
        string prefsJson = Storage.DictionaryToJson(prefsForUpload);
        // DateTimeOffset built from the local time accounts for the time zone offset, so this is
        // the ordinary Unix time in milliseconds.
        long prefsTs = new DateTimeOffset(DateTime.Now).ToUnixTimeMilliseconds();
        isPrefsUploading = true;
        if (prefsJson != "{}")
        {
            Dbg.Log("|=> Start UPLOAD UserPrefs to DB. TS = " + prefsTs.ToString() + " \n" + ExtensionMethods.Truncate(prefsJson, 200), Color.green, false);
            DBUtils.UpdateUserPrefs(prefsForUpload, prefsTs, (isSuccess) => {
                if (isSuccess)
                {
                    if (userPrefsJsonListForUpload.Count > 0)
                    {
                        userPrefsJsonListForUpload.RemoveAt(0);
                    }
                    Storage.WriteString(Storage.userPrefsTsPath, prefsTs.ToString(), false);
                }
                else
                {
                    Dbg.Log("|=> Fail UPLOAD UserPrefs to DB", Color.yellow, false);
                }
                isPrefsUploading = false;
                if (UploadTimeoutCo == null)
                {
                    UploadTimeoutCo = CyvibexController.mainScript.StartCoroutine(UploadTimeoutIe(60f));
                }
            });
        }
    }

    /// <summary>
    /// Skips the cooldown: stops it and uploads the head immediately, but only when a user is
    /// selected, something is queued and no upload is in flight.
    /// </summary>
    public static void ForceUploadPrefs()
    {
        if (UserID > -1 && userPrefsJsonListForUpload.Count > 0 && !isPrefsUploading)
        {
            if (UploadTimeoutCo != null)
            {
                CyvibexController.mainScript.StopCoroutine(UploadTimeoutCo);
                UploadTimeoutCo = null;
            }
            UploadUserPrefs();
        }
    }

    /// <summary>
    /// Counts down with frame time, so the wait only advances while frames run, then clears the
    /// handle and retries any queued preferences.
    /// </summary>
    private static IEnumerator UploadTimeoutIe(float uploadTimeout = 60f)
    {
        elapsedTime = uploadTimeout;
        while (elapsedTime > 0f)
        {
            yield return null;
            elapsedTime -= Time.deltaTime;
        }
        UploadTimeoutCo = null;
        elapsedTime = uploadTimeout;
        if (userPrefsJsonListForUpload.Count > 0)
        {
            UploadUserPrefs();
        }
    }

    /// <summary>
    /// Returns true when every pair in newArr matches a pair in curArr by its "[key, value]" string
    /// form; an empty or null curArr always gives false. Example: cur {a:1, b:2} and new {a:1} give
    /// one match out of one, so true.
    /// </summary>
    private static bool IsDictContain(Dictionary<string, object> curArr, Dictionary<string, object> newArr)
    {
        if (curArr == null || curArr.Count == 0)
        {
            return false;
        }
        bool isContain = false;
        int matchCount = 0;
        foreach (KeyValuePair<string, object> curItem in curArr)
        {
            foreach (KeyValuePair<string, object> newItem in newArr)
            {
                string newItemStr = newItem.ToString();
                string curItemStr = curItem.ToString();
                if (newItemStr == curItemStr)
                {
                    matchCount++;
                }
            }
        }
        if (matchCount == newArr.Count)
        {
            isContain = true;
        }
        return isContain;
    }

    public static List<int> purchasedLessons;

    /// <summary>
    /// Rebuilds the cache from the "purchased_lessons" preference; when that preference is absent
    /// the list stays empty.
    /// </summary>
    private static void LoadPurchasedLessons()
    {
        purchasedLessons = new List<int>();
        object purchasedObj = UserPrefs.GetObject("purchased_lessons");
        if (purchasedObj != null)
        {
            int[] lessonNums = purchasedObj is int[] storedNums ? storedNums : new int[1];
            purchasedLessons.AddRange(lessonNums);
        }
    }

    /// <summary>
    /// Loads the cache lazily; an empty list is reloaded on every call, so purchases saved to
    /// preferences later are picked up.
    /// </summary>
    public static bool IsPurchasedLesson(int lessonNum)
    {
        if (purchasedLessons == null || purchasedLessons.Count == 0)
        {
            LoadPurchasedLessons();
        }
        return purchasedLessons != null && purchasedLessons.Contains(lessonNum);
    }

    /// <summary>
    /// Adds the lesson once, stores the whole list back into preferences, and forces an upload so
    /// the purchase is sent without waiting for the cooldown.
    /// </summary>
    public static void AddPurchasedLesson(int lessonNum)
    {
        if (purchasedLessons == null || purchasedLessons.Count == 0)
        {
            LoadPurchasedLessons();
        }
        if (!purchasedLessons.Contains(lessonNum))
        {
            purchasedLessons.Add(lessonNum);
        }
        UserPrefs.SetObject("purchased_lessons", purchasedLessons.ToArray());
        ForceUploadPrefs();
    }

    private static Coroutine CheckDnldTimeMaxCo;
    private static Coroutine checkDnldTimeCo = null;

    /// <summary>
    /// Frame-based timeout: when time runs out it reports true to the callback, hides the waiting
    /// indicator and clears both timeout handles.
    /// </summary>
    private static IEnumerator CheckDnldTimeMaxIe(float time, Action<bool> callback)
    {
        while (time > 0f)
        {
            time -= Time.deltaTime;
            yield return null;
        }
        Dbg.Log(string.Format("Stop download by timer {0} s  ", time), Color.yellow, false);
        callback?.Invoke(true);
        CheckDnldTimeMaxCo = null;
        CyvibexController.HideWaitingIndicator(true);
        checkDnldTimeCo = null;
    }

    /// <summary>
    /// Restarts the timeout, stopping one started earlier through this method; the user-list
    /// download tracks its own timeout in CheckDnldTimeMaxCo instead.
    /// </summary>
    public static void CheckDnldTimeMax(float time, Action<bool> callback)
    {
        if (checkDnldTimeCo != null)
        {
            CyvibexController.mainScript.StopCoroutine(checkDnldTimeCo);
        }
        checkDnldTimeCo = CyvibexController.mainScript.StartCoroutine(CheckDnldTimeMaxIe(time, callback));
    }

    /// <summary>
    /// Downloads the code's student list with a 7-second watchdog. If the watchdog fires first, the
    /// callback gets true with processing cleared; a response that still arrives later is processed
    /// and calls the callback again. On success the list is parsed and cached. On failure a 401
    /// marks the token invalid, and otherwise the cached list for the same code is used if present.
    /// </summary>
    public static void TryDnldUsersListFromBackend(string userActCode, Action<bool> TrueTokenCallback)
    {
        LessonResult.isDnldProcessing = true;
        CyvibexController.ShowWaitingIndicator();
        string url = Storage.GetUrlNoCfFromPath("/api/codes/" + userActCode + "/students.json");
        if (url.StartsWith("http:"))
        {
            url = url.Replace("http:", "https:");
        }
        Dbg.Log("#=> Start Dnld USER LIST ActCode = " + userActCode, Color.cyan, false);
        CheckDnldTimeMaxCo = CyvibexController.mainScript.StartCoroutine(CheckDnldTimeMaxIe(7f, (isTimeout) => {
            LessonResult.isDnldProcessing = false;
            TrueTokenCallback?.Invoke(isTimeout);
        }));
        DownloadScript.InstantiateDownload(2).StartDownloadStringAsZip(url, Storage.GetUrlSuffixForTimestamp(0, true), false, (usersListJson, err) => {
            if (CheckDnldTimeMaxCo != null)
            {
                CyvibexController.mainScript.StopCoroutine(CheckDnldTimeMaxCo);
                CheckDnldTimeMaxCo = null;
            }
            CyvibexController.HideWaitingIndicator(true);
            if (!string.IsNullOrEmpty(usersListJson) && string.IsNullOrEmpty(err))
            {
                // An exact match on an empty "classes" array clears the loaded classes and tells
                // the user; the callback still receives true.
                if (usersListJson.Contains("\"classes\":[]"))
                {
                    classesData = new Hashtable();
                    MessageBox.Show(Localization.Translate("NoClasses") + " " + userActCode, Localization.Translate("DownloadFailedTitle"), 0, "", false, "");
                }
                else
                {
                    // The long timestamp is stored through an int cast, because PlayerPrefs stores
                    // integers as int.
                    PlayerPrefs.SetInt("userListTs", (int)userListTs);
                    // A different code is adopted before parsing, so the cache path used inside
                    // SetUsersListFromJson belongs to the new code.
                    if (userActCode != Settings.UserCode)
                    {
                        SetUserActivCode(userActCode);
                    }
                    Dbg.Log("#=> Download SUCCESS USER LIST ActCode = " + userActCode, Color.cyan, false);
                    SetUsersListFromJson(usersListJson, false);
                    isUsersListWasUpdated = true;
                }
                TrueTokenCallback?.Invoke(true);
            }
            else
            {
                // The token counts as invalid only when the error text contains "401"; any other
                // failure reports true.
                bool isTokenValid = err.IndexOf("401") == -1;
                if (!isTokenValid)
                {
                    Dbg.Log("#=> Wrong token!     user_id = " + UserID.ToString(), Color.yellow, false);
                }
                else if (userActCode == Settings.UserCode && Storage.FileExists(Storage.GetUsersNameListPath(userActCode)))
                {
                    if (classesData.Count == 0)
                    {
                        LoadUsersListLast(userActCode);
                    }
                    Dbg.Log("#=> Download failed USER LIST but Exist OLD  ActCode = " + userActCode + "    user_id = " + UserID.ToString(), Color.yellow, false);
                    MessageBox.Show(Localization.Translate("NoUpdateUsersList"), Localization.Translate("DownloadFailedTitle"), 0, "", false, "");
                }
                else
                {
                    Dbg.Log("#=> Download failed USER LIST     ActCode = " + userActCode + "    user_id = " + UserID.ToString(), Color.yellow, false);
                    MessageBox.Show(Localization.Translate("NoDnldUsersList"), Localization.Translate("DownloadFailedTitle"), 0, "", false, "");
                }
                TrueTokenCallback?.Invoke(isTokenValid);
                isUsersListWasUpdated = false;
            }
            LessonResult.isDnldProcessing = false;
        }, Backend.GetTokenHeaders());
    }

    /// <summary>
    /// Fetches the schools list. An exactly empty "schools" array only shows a message, otherwise
    /// the list is parsed. Both cases report true; a failure reports false only when the error
    /// contains "401".
    /// </summary>
    public static void TryDnldSchoolsListFromBackend(string userActCode, Action<bool> callback)
    {
        CyvibexController.ShowWaitingIndicator();
        string url = Storage.GetUrlNoCfFromPath("/api/schools.json");
        if (url.StartsWith("http:"))
        {
            url = url.Replace("http:", "https:");
        }
        Dbg.Log("#=> Start Dnld SCHOOLS LIST", Color.cyan, false);
        DownloadScript.InstantiateDownload(2).StartDownloadStringAsZip(url, Storage.GetUrlSuffixForTimestamp(0, true), false, (schoolsJson, err) => {
            CyvibexController.HideWaitingIndicator(true);
            if (!string.IsNullOrEmpty(schoolsJson) && string.IsNullOrEmpty(err))
            {
                if (schoolsJson == "{\"schools\":[]}")
                {
                    MessageBox.Show(Localization.Translate("NoSchools") + " " + userActCode, Localization.Translate("DownloadFailedTitle"), 0, "", false, "");
                }
                else
                {
                    Dbg.Log("#=> Download SUCCESS SCHOOLS LIST ", Color.cyan, false);
                    SetSchoolsListFromJson(schoolsJson, false);
                }
                callback?.Invoke(true);
                return;
            }
            bool isTokenValid = err.IndexOf("401") == -1;
            if (!isTokenValid)
            {
                Dbg.Log("#=> Wrong token!     user_id = " + UserID.ToString(), Color.yellow, false);
            }
            callback?.Invoke(isTokenValid);
        }, Backend.GetTokenHeaders());
    }

    /// <summary>
    /// Replaces schoolsData with the parsed schools and sets the organisation id and name. Schools
    /// without an "id" are skipped. A fresh download (isLoad false) with schools is cached to
    /// schoolsJsonPath and followed by CheckCompanyMigrated.
    /// </summary>
    private static void SetSchoolsListFromJson(string schoolsJson, bool isLoad)
    {
        if (!string.IsNullOrEmpty(schoolsJson))
        {
            JSONNode jsonObj = null;
            try
            {
                jsonObj = JSON.Parse(schoolsJson);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"Error while parsing lesson JSON: “{e.Message}”.");
            }

            // On a parse failure schoolsData keeps its previous contents, because the new
            // dictionary is created only inside this check.
            if (jsonObj != null && jsonObj.IsObject)
            {
                schoolsData = new Dictionary<int, SchoolsProp>();
                JSONNode orgIdJson = jsonObj["org_id"];
                orgId = orgIdJson != null ? orgIdJson.AsInt : 0;
                JSONNode orgNameJson = jsonObj["org_name"];
                orgName = orgNameJson != null ? orgNameJson.Value : string.Empty;

                JSONNode schoolsListJson = jsonObj["schools"];
                if (schoolsListJson.IsArray)
                {
                    foreach (KeyValuePair<string, JSONNode> item in schoolsListJson.AsArray)
                    {
                        SchoolsProp schoolItem = new SchoolsProp();
                        JSONNode json = item.Value;
                        schoolItem.name = json["name"].Value;
                        schoolItem.code = json["code"].Value;
                        schoolItem.stAll = json["st_all"].AsInt;
                        schoolItem.stSubmit = json["st_submit"].AsInt;
                        JSONArray classesJson = json["classes"].AsArray;
                        schoolItem.classes = new int[classesJson.Count];
                        for (int i = 0; i < classesJson.Count; i++)
                        {
                            schoolItem.classes[i] = classesJson[i].AsInt;
                        }
                        if (json["id"] != null)
                        {
                            // Dictionary.Add throws when two schools share an id.
                            schoolsData.Add(json["id"].AsInt, schoolItem);
                        }
                    }
                }

                if (schoolsData.Count > 0 && !isLoad && !string.IsNullOrEmpty(schoolsJson))
                {
                    string path = schoolsJsonPath;
                    string dir = Path.GetDirectoryName(path);
                    if (!Storage.DirectoryExists(dir))
                    {
                        Storage.CreateDirectory(dir);
                    }
                    Storage.WriteString(path, schoolsJson, false);
                    CheckCompanyMigrated(OrgId);
                }
                else
                if (schoolsData.Count == 0)
                {
                    Dbg.LogShowOnScreen("No Schools !!! ");
                }
            }
        }
    }

    /// <summary>
    /// Creates the student on the backend and then writes a matching local entry into the current
    /// class with the returned id, which is -1 when the request failed.
    /// </summary>
    public static void AddNewUserOnBackend(string userName, int[] levels, Action<int> callback)
    {
        UploadUserOnBackend(userName, levels, "new", -1, (id) => {
            UserProp userProp = new UserProp();
            userProp.name = userName;
            userProp.lvl = levels;
            userProp.id = id;
            UpdateClassUser(ClassId, userProp);
            callback?.Invoke(id);
        });
    }

    /// <summary>
    /// The local class entry is updated at once, without waiting for the backend response. The
    /// current class must be in classesData, because unboxing a missing Hashtable entry into the
    /// struct throws.
    /// </summary>
    public static void UpdateUserOnBackend(int userIdForUpld, string userName, int[] levels, Action<bool> callback)
    {
        UploadUserOnBackend(userName, levels, "update", userIdForUpld, (result) => {
            callback?.Invoke(result != -1);
        });
        ClassesProp classProp = (ClassesProp)classesData[ClassId];
        if (classProp.usersDict.ContainsKey(userIdForUpld))
        {
            UserProp userProp = classProp.usersDict[userIdForUpld];
            userProp.name = userName;
            userProp.lvl = levels;
            UpdateClassUser(ClassId, userProp);
        }
    }

    /// <summary>
    /// Marks the local entry archived with the current server time right away; the callback
    /// receives only whether the request succeeded.
    /// </summary>
    public static void ArchiveUserOnBackend(int userIdForUpld, Action<bool> callback)
    {
        UploadUserOnBackend(string.Empty, null, "archive", userIdForUpld, (result) => {
            callback?.Invoke(result != -1);
        });
        ClassesProp classProp = (ClassesProp)classesData[ClassId];
        if (classProp.usersDict.ContainsKey(userIdForUpld))
        {
            UserProp userProp = classProp.usersDict[userIdForUpld];
            userProp._archived = FirebaseAuthUtils.ServerTime;
            UpdateClassUser(ClassId, userProp);
        }
    }

    /// <summary>
    /// Clears the archive timestamp locally right away, so Archived becomes false before the
    /// backend answers.
    /// </summary>
    public static void RestoreUserOnBackend(int userIdForUpld, Action<bool> callback)
    {
        UploadUserOnBackend(string.Empty, null, "restore", userIdForUpld, (result) => {
            callback?.Invoke(result != -1);
        });
        ClassesProp classProp = (ClassesProp)classesData[ClassId];
        if (classProp.usersDict.ContainsKey(userIdForUpld))
        {
            UserProp userProp = classProp.usersDict[userIdForUpld];
            userProp._archived = 0;
            UpdateClassUser(ClassId, userProp);
        }
    }

    /// <summary>
    /// Builds either the "students/add" URL or the per-student URL ending in the prefix, forced to
    /// https. Only "new" and "update" send a body, with the levels converted back to one-based:
    /// [0,2] is sent as [1,3]. The callback gets the new id for "new", 0 for any other successful
    /// request, and -1 on failure, which also shows the upload-failed message.
    /// </summary>
    private static void UploadUserOnBackend(string userName, int[] levels, string prefix, int userIdForUpld, Action<int> callback)
    {
        string apiPath = string.Empty;
        if (prefix == "new")
        {
            apiPath = string.Format("/api/codes/{0}/classes/{1}/students/add", activCode, ClassId);
        }
        else
        {
            apiPath = string.Format("/api/codes/{0}/classes/{1}/students/{2}/", activCode, ClassId, userIdForUpld) + prefix;
        }
        string uploadUrl = Storage.GetUrlFromPath(apiPath);
        if (uploadUrl.StartsWith("http:"))
        {
            uploadUrl = uploadUrl.Replace("http:", "https:");
        }
        Dbg.Log("#=> Start UPLOAD NewUser to url = " + uploadUrl, Color.green, false);
        JSONNode userJson = null;
        if (prefix == "new" || prefix == "update")
        {
            userJson = JSON.Parse("{}");
            userJson["name"] = userName;
            JSONArray levelsJson = new JSONArray();
            // Expects a levels array for "new" and "update"; archive and restore pass null and
            // skip this block.
            for (int i = 0; i < levels.Length; i++)
            {
                levelsJson.Add(levels[i] + 1);
            }
            userJson["levels"] = levelsJson;
        }
        RequestScript.InstantiateRequest().StartPostRequest(uploadUrl, userJson, Backend.GetTokenHeaders(), (jsonStr, errStr) => {
            if (!string.IsNullOrEmpty(jsonStr) && string.IsNullOrEmpty(errStr))
            {
                Dbg.Log("#=> Success UPLOAD NewUser  jsonStr = " + jsonStr, Color.magenta, false);
                if (prefix == "new")
                {
                    // A response that is not a JSON object is reported as -1, even though the
                    // request itself succeeded.
                    JSONNode responseJson = JSON.Parse(jsonStr);
                    if (responseJson != null && responseJson.IsObject)
                    {
                        int newUserId = responseJson["id"].AsInt;
                        callback?.Invoke(newUserId);
                        return;
                    }
                    callback?.Invoke(-1);
                    return;
                }
                callback?.Invoke(0);
                return;
            }
            Dbg.Log("#=> Fail UPLOAD User: " + uploadUrl + "\n" + errStr, Color.yellow, false);
            callback?.Invoke(-1);
            DownloadScript.ShowFailedCheckNetworkMessage("UserSettingsNotUploaded", "UploadedFailedTitle", "upload_failed", null);
        });
    }

    public static List<User.LogItem> ActivityLog {get {return userActivityLog;}}
    public static Dictionary<int, LessonState> LessonStates {get {return userLessonStates;}}
    /// <summary>
    /// These three helpers return false for any lesson that has no state from the listener yet.
    /// </summary>
    public static bool IsSubmittedLesson(int lessonNum) {
        return LessonStates != null && LessonStates.ContainsKey(lessonNum) ? LessonStates[lessonNum].isSubmitted : false;
    }
    public static bool IsVerifiedLesson(int lessonNum) {
        return LessonStates != null && LessonStates.ContainsKey(lessonNum) ? LessonStates[lessonNum].isVerified : false;
    }
    public static bool IsShowVerifyEffect(int lessonNum) {
        return LessonStates != null && LessonStates.ContainsKey(lessonNum) ? LessonStates[lessonNum].showVerifyEffect : false;
    }

    public static string ScoresResJson {get {return _scoresResJson;}}
    public static long ScoresResTs {get {return _scoresResTs;}}

    public static string localLessonsResultsPath {get { return Storage.GetResultPathByLanguage(Settings.Language) + "/localLessonsResultsTS.set"; }}
    /// <summary>
    /// Last applied score timestamp for each lesson's result; the listener compares against it and
    /// saves it to localLessonsResultsPath.
    /// </summary>
    public static Dictionary<int, ulong> localLessonsResultsTS = new Dictionary<int, ulong>();
    public static string lessonImgsListPath { get {return Storage.GetResultPathByLanguage(Settings.Language) + "/lessonImgsList.set"; } }
    public static readonly bool isResultsFromListener = true;
    private static List<LogItem> userActivityLog = new List<LogItem>();
    private static Dictionary<int, LessonState> userLessonStates = new Dictionary<int, LessonState>();
    private static int prevOnStudentActivityUserId = 0;
    /// <summary>
    /// Runs only for a student with an activation code and a current user. It registers listeners
    /// for class settings, preferences, scores, per-lesson results and lesson states, and returns
    /// whether the activity listener reported that it started. Each registration counts as one
    /// attempt; a failed test retries while the count is below 3 and then shows a dialog.
    /// </summary>
    public static bool RunStudentActivityListener()
    {
        bool isRunListener = false;
        if (IsUserVELVATIX && !IsTeacher && currentUser != null) {
            OnClassSettings(ClassId);
            OnUserPrefs(currentUser, (obj) => {});
            OnUserScoresAndResultJson(currentUser, (obj) =>
            {
                _scoresResTs = obj.Item3;
                _scoresResJson = obj.Item1;
                Dbg.LogDebug("Get ScoreRes: TS=" + _scoresResTs.ToString() + " json:'" + _scoresResJson + "'", Color.green);
                 
                // New scores are applied by downloading results, and the combined score data is
                // refreshed only when something new actually arrived.
                LessonResult.TryDnldScoresResultAndUplIfNeed(UserID, (isDnldNewScores) => { 
                    if(isDnldNewScores) {
                        Scores.RefreshScoreForUsersAndLessonsJson();
                    }
                }, 0, false, " =LIS= ");
            });


            OnUserLessonsResultJson(currentUser, (dic) => 
            {
                if(isResultsFromListener) {
                    bool isUpdated = false;
                    // A lesson result is applied when its remote score timestamp is newer than the
                    // recorded one or its local file is missing. Only results that
                    // CheckUpdateFromLesJsonAndSave accepts update the image list and timestamp,
                    // and both files are saved once after the loop.
                    foreach (KeyValuePair<int, (string lesResJson, long ressponseTs, long scoreTs)> resItem in dic)
                    {
                        int lsNum = resItem.Key;
                        (string lesResJson, long ressponseTs, long scoreTs) resItemDataM = resItem.Value;
                        ulong lsnComnResTs = (ulong)resItemDataM.scoreTs;
                        string localResPath = Storage.GetResultPathByLanguage(Settings.Language) + "/lesson-" + lsNum.ToString() + ".json";
                        ulong localLsnResTs = 0;
                        // A lesson without a recorded timestamp leaves 0, so any positive remote
                        // timestamp counts as newer.
                        localLessonsResultsTS.TryGetValue(lsNum, out localLsnResTs);
                        if (lsnComnResTs > localLsnResTs || !Storage.FileExists(localResPath))
                        {
                            Dbg.Log("Get LessonResult: L#: " + lsNum.ToString(), Color.magenta, false);
                            string[] imgList; 
                            if(LessonResult.CheckUpdateFromLesJsonAndSave(resItemDataM.lesResJson, lsNum, localResPath, out imgList, true)) {
                                if(imgList != null) {
                                    LessonResult.lessonImgsList[lsNum] = imgList;
                                }
                                else {
                                    LessonResult.lessonImgsList.Remove(lsNum);
                                }
                                localLessonsResultsTS[lsNum] = lsnComnResTs;
                                isUpdated = true;
                            }
                        }
                    }
                    if(isUpdated) {
                        Storage.SerializeObj(localLessonsResultsTS, localLessonsResultsPath);
                        Storage.SerializeObj(LessonResult.lessonImgsList, lessonImgsListPath);
                    }
                }
            });

            isRunListener = OnStudentActivity(ClassId, UserID, (obj) =>
            {
                long localLessonStatesTs;
                long.TryParse(Storage.ReadString(Storage.LessonStatesTsPath), out localLessonStatesTs);

                // States are applied when the remote timestamp is newer or none are in memory yet,
                // as on the first callback after start. Popups need a newer timestamp, so a
                // restart with unchanged data does not replay them.
                bool needResetUserStates = obj.ts > localLessonStatesTs;
                if (needResetUserStates || userLessonStates.Count == 0)
                {
                    Dbg.Log("RemoteTS=" + obj.ts.ToString() + ", localTS=" + localLessonStatesTs.ToString() + " Process lesson states...", Color.green);
                    // Saves the remote timestamp before processing, so the next comparison treats
                    // this set as already seen.
                    Storage.WriteString(Storage.LessonStatesTsPath, obj.ts.ToString());
                    Dictionary<int, LessonState> prevUserLessonStates = userLessonStates;
                    userLessonStates = obj.states;
                    foreach (KeyValuePair<int, LessonState> fbKvp in userLessonStates)
                    {
                        // A lesson missing from the previous set compares against a default state
                        // (not submitted, not verified), so a lesson that first appears already
                        // verified counts as a change.
                        LessonState prevLessonStateData = prevUserLessonStates.ContainsKey(fbKvp.Key) ? prevUserLessonStates[fbKvp.Key] : default(LessonState);
                        bool prevLessonVerif = prevLessonStateData.isVerified;
                        if (prevLessonVerif != fbKvp.Value.isVerified)
                        {
                            if (needResetUserStates)
                            {
                                if (fbKvp.Value.isVerified) {
                                    AddToPopup(Localization.Translate("wasVerify"), fbKvp.Value.lessonNum);
                                }
                            }
                            if (CyvibexController._LessonScene != null && fbKvp.Value.lessonNum == CyvibexController._LessonScene.lesson.number) {
                                CyvibexController._LessonScene.OnVerifyLesson(fbKvp.Value.isVerified);
                            }
                        }

                        bool prevLessonSubmit = prevLessonStateData.isSubmitted;
                        if (prevLessonSubmit != fbKvp.Value.isSubmitted) {
                            if (CyvibexController._LessonScene != null && fbKvp.Value.lessonNum == CyvibexController._LessonScene.lesson.number) {
                                CyvibexController._LessonScene.OnSubmitLesson(fbKvp.Value.isSubmitted);
                            }
                        }

                        if(prevLessonStateData.taskStates != null && fbKvp.Value.taskStates != null) {
                            foreach(KeyValuePair<int, TaskState> prevTaskStateKv in prevLessonStateData.taskStates) {
                                foreach(KeyValuePair<int, TaskState> taskStateKv in fbKvp.Value.taskStates) {
                                    if(prevTaskStateKv.Key == taskStateKv.Key) {
                                        // A new-message popup needs the same task id, a remote
                                        // teacherUpdated later than both the previous
                                        // studentViewed and the previous teacherUpdated, and that
                                        // task not being the one currently open. Example: viewed
                                        // 100, previous teacher update 90, new teacher update 120
                                        // gives a popup.
                                        if(needResetUserStates && prevTaskStateKv.Value.studentViewed < taskStateKv.Value.teacherUpdated && prevTaskStateKv.Value.teacherUpdated < taskStateKv.Value.teacherUpdated && 
                                            (Task.CurrentTask == null || Task.CurrentTask.taskId != taskStateKv.Key))  {
                                            AddToPopup(Localization.Translate("newMessagePopup"), fbKvp.Value.lessonNum);
                                        }
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    if (HomeScene.isGameObject)
                    {
                        HomeScene.Instance.UpdateLessonIconMarkers();

                        // Groups the lessons that have states by their course, to decide for each
                        // course whether its group submit button is active.
                        Dictionary<string, List<int>> courseLessonsVerify = new Dictionary<string, List<int>>();
                        foreach (KeyValuePair<int, LessonState> fbKvp in userLessonStates) {
                            Lesson lsn = Lesson.GetLessonByNumber(fbKvp.Key);
                            if(lsn != null) {
                                if(courseLessonsVerify.ContainsKey(lsn.btCourse)) {
                                    courseLessonsVerify[lsn.btCourse].Add(fbKvp.Key);
                                }
                                else {
                                    courseLessonsVerify[lsn.btCourse] = new List<int>(new int[]{fbKvp.Key});
                                }
                            }
                        }
                        foreach (KeyValuePair<string, List<int>> courseVerify in courseLessonsVerify) {
                            bool isBtnActive = false;
                            // A course with fewer than 4 lessons in the state set always keeps its
                            // button active; otherwise the button is active only while at least
                            // one of those lessons is not submitted.
                            if(courseVerify.Value.Count < 4) {
                                isBtnActive = true;
                            }
                            else {
                                foreach(int lNum in courseVerify.Value) {
                                    if(userLessonStates.ContainsKey(lNum))  {
                                        if(!userLessonStates[lNum].isSubmitted) {
                                            isBtnActive = true;
                                            break;
                                        }
                                    }
                                }
                            }
                            if (HomeScene.isGameObject) {
                                HomeScene.Instance.SetGroupSubmitBtnByCourse(courseVerify.Key, isBtnActive); 
                            }
                        }
                    } else if(CyvibexController._LessonScene != null && TransitionScreen.isGameObject && TransitionScreen.Instance.lessonScoreStars != null) {
                        TransitionScreen.Instance.lessonScoreStars.CheckChatNewMessages();
                    }
                }
                // Any delivered data resets the retry counter, so a later failure gets a fresh set
                // of retries.
                RunStudentActivityListenerAttempts = 0;
            }, (testRes) => { 
                if(!testRes) {
                    // Each retry goes back through this method, which increments the counter after
                    // registering; at 3 failures the dialog is shown, and closing it resets the
                    // counter.
                    if(RunStudentActivityListenerAttempts < 3) {                    
                        RunStudentActivityListener();
                    }
                    else {
                        DialogM.Show("warning", "DB User Activity Listener", "Filed to run user activity listener.\nTry to logout and then login.", new[]{"Got it"});
                        DialogM.SubscribeToButtonClick((n) => {
                            RunStudentActivityListenerAttempts = 0;
                            DialogM.UnSubscribeToButtonClick();
                        });
                    }
                }
            });

            if(isRunListener) {
                prevOnStudentActivityUserId = UserID;
            }
            RunStudentActivityListenerAttempts++;
        }
        IsRunStudentActivityListener = isRunListener;
        return isRunListener;
    }
    public static bool IsRunStudentActivityListener = false;
    private static int RunStudentActivityListenerAttempts = 0;

    /// <summary>
    /// Fills "#" in the caption with the quoted lesson title, cutting titles longer than 26
    /// characters to 25 plus an ellipsis; a 30-character title becomes its first 25 characters and
    /// "…". Shows a 5-second popup whose tap opens the lesson through the "#///" deep link, with
    /// the lesson icon when an icon path exists.
    /// </summary>
    private static void AddToPopup(string caption, int lessonNum) {
        Lesson lesson = Lesson.GetLessonByNumber(lessonNum);
        if(lesson != null) {
            string lessonName = lesson.title;
            if(lessonName.Length > 26) {
                lessonName = lessonName.Substring(0, 25) + TextUtils.ellipsisHorizontal;
            }
            caption = caption.Replace("#", TextUtils.quatationDefaultForLocaleLeft + lessonName + TextUtils.quatationDefaultForLocaleRight);
        }
        string iconPath = LessonIconController.GetIconPathForLesson(lesson);
        if(!string.IsNullOrEmpty(iconPath)) {
            // Uses the full-size icon file when it is present on disk, otherwise the 64-pixel
            // variant; the popup appears only once the texture has loaded.
            Storage.GetTexture((Storage.FileExists(iconPath) ? iconPath : LessonIconController.GetIconPathForLesson(lesson, 64)), (t) => {
                Vector2 iconSize = new Vector2(60f, 60f);
                SunSprite icon = SunSprite.CreateSpriteFromTexture("Icon", CyvibexController.objectsTrf, iconSize, t);
                Popup.AddPopup(caption, icon, 5f, null, () => {
                    string goLink = "#///" + lessonNum.ToString();
                    CyvibexController.deepLinkCtrl.Goto(goLink);
                });
            }, false);
        }
        else {
            Popup.AddPopup(caption, null, 5f, null, () => {
                string goLink = "#///" + lessonNum.ToString();
                CyvibexController.deepLinkCtrl.Goto(goLink);
            });
        }
    }
    /// <summary>
    /// Keeps one entry per lesson, or for lesson-less calls one per activity type. The matching
    /// entry is removed and reinserted at the front, so the log is ordered from most recent. Task
    /// results, progress and update time are stored under the current locale, and the resulting
    /// entry is pushed with UpdateStudentActivity.
    /// </summary>
    public static void AddActivity(ActivityType type, int lessonNum = -1, int progress = -1, int taskId = -1, bool taskDone = false) {
        if(type == ActivityType.SysScene) {
            return;
        }
        LogItem item = new LogItem();
        // Calls with a lesson number match by lesson; calls with 0 or less match the first entry
        // of the same type.
        int index = userActivityLog.FindIndex(n => (lessonNum > 0 ? n.lessonNum == lessonNum : (lessonNum <= 0 ? n.activityType == type : false)));
        if (index >= 0)
        {
            // LogItem is a struct, so this is a copy; its dictionaries are shared references, and
            // the edited copy replaces the old entry when it is inserted again below.
            item = userActivityLog[index];
            if (item.lessonNum > 0) {
                // Replaying a lesson starts the current locale's task list over, while replaying a
                // task removes only that task's earlier result.
                if (type == ActivityType.ReplayLesson) {
                    if(item.taskStatuses.ContainsKey(DBUtils.CurrentLocale)) {
                        item.taskStatuses[CurrentLocale] = new List<Tuple<int, bool>>();
                    }
                    else {
                        item.taskStatuses.Add(CurrentLocale, new List<Tuple<int, bool>>());
                    }
                }
                else if (type == ActivityType.ReplayTask && item.taskStatuses.ContainsKey(DBUtils.CurrentLocale)) {
                    int indOfTask = item.taskStatuses[DBUtils.CurrentLocale].FindIndex(n => n.Item1 == taskId);
                    if(indOfTask >= 0) {
                        item.taskStatuses[DBUtils.CurrentLocale].RemoveAt(indOfTask);
                    }
                }
            }
            userActivityLog.RemoveAt(index);
        }
        else if (lessonNum > 0) {
            item.lessonNum = lessonNum;
            item.taskStatuses = new Dictionary<string, List<Tuple<int, bool>>>();
            item.taskStatuses.Add(CurrentLocale, new List<Tuple<int, bool>>());
        }
        item.activityType = type;
        // A task result is recorded only for a real lesson and a task id of 0 or more; any earlier
        // result for the same task is removed first, so each task keeps one (id, done) pair.
        if (lessonNum > 0 && taskId >= 0) {
            if(!item.taskStatuses.ContainsKey(DBUtils.CurrentLocale)) {
                item.taskStatuses.Add(CurrentLocale, new List<Tuple<int, bool>>());
            }
            else if(item.taskStatuses[DBUtils.CurrentLocale] == null) {
                item.taskStatuses[DBUtils.CurrentLocale] = new List<Tuple<int, bool>>();
            }
            else {
                int indTaskId = item.taskStatuses[DBUtils.CurrentLocale].FindIndex(n => n.Item1 == taskId);
                if (indTaskId >= 0)
                {
                    item.taskStatuses[DBUtils.CurrentLocale].RemoveAt(indTaskId);
                }
            }
            item.taskStatuses[DBUtils.CurrentLocale].Add(new Tuple<int, bool>(taskId, taskDone));

        }
        if (progress >= 0) {
            if(item.progress == null) {
                item.progress = new Dictionary<string, int>();
            }
            if (!item.progress.ContainsKey(CurrentLocale)) {
                item.progress.Add(CurrentLocale, progress);
            } else {
                item.progress[CurrentLocale] = progress;
            }
        }
        // Every call stamps the current locale with the server time, even when neither a progress
        // value nor a task result was given.
        long updTs = FirebaseAuthUtils.ServerTime;
        if(item.updatedAt != null) {
            if(item.updatedAt.ContainsKey(CurrentLocale)) {
                item.updatedAt[CurrentLocale] = updTs;
            }
            else {
                item.updatedAt.Add(CurrentLocale, updTs);
            }
        }
        else {
            item.updatedAt = new Dictionary<string, long>() {{CurrentLocale, updTs}};
        }

        userActivityLog.Insert(0, item);
        UpdateStudentActivity(item);
    }
}
