/*
 * Holds the lesson catalogue: a static registry of Lesson objects built from the catalogue JSON,
 * plus per-lesson state parsed from each lesson's own JSON. InitializeLessonsFromJson turns the
 * catalogue into lessons and tag properties, fills the lessons list and the lessonsIdx map, adds
 * synthetic lessons and registers system lessons. UpdateFromJson then fills a lesson's media paths
 * and asset metadata, and through UpdateTasksFromJson its tasks. Download decisions combine
 * per-asset timestamps in assetsMeta (cached values live in PlayerPrefs), version comparisons and
 * on-disk file checks, which use regexes that Init must build first. Navigation between lessons
 * follows the sorted tag list in GetNextAvailableLesson, and a binary size dictionary backs the
 * coroutines that measure or clear downloaded assets.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Cyvibex.Utils;
using Cyvibex.Controllers;
using Cyvibex.Models.Tasks;
using Cyvibex.IO;
using Cyvibex.L10n;
using Cyvibex.Models;
using Cyvibex.Handlers;
using Task = Cyvibex.Models.Tasks.Task;
using SimpleJSON;
using Cyvibex.Models.TaskParts;
using Common = Cyvibex.Common;
using Models = Cyvibex.Models;
using Utils = Cyvibex.Utils;
using Controllers = Cyvibex.Controllers;
using TaskScripts = Cyvibex.TaskScripts;

/// <summary>
/// Each instance is one lesson in one language. The static members form the shared registry of
/// every loaded lesson, their tags, the system lessons and the asset size dictionary, so most
/// static methods only work after InitializeLessonsFromJson has run.
/// </summary>
public class Lesson
{
   /// <summary>
   /// Slot in assetsMeta that holds the icon timestamps. It equals the position of
   /// AssetType.iconFile, the eighth enum value, so RemoteIconVersion and CreateALessonFromJson
   /// address the same entry that iconFile does.
   /// </summary>
   public const int ICON_IDX = 7;

   /// <summary>
   /// Values double as indexes into assetsMeta and as part of PlayerPrefs keys. assetsAmount (9)
   /// sizes the array, and passing it where a single type is expected means all types, as in
   /// AssetTypeSetNeedsUpdate and AreAllFilesForAssetTypePresent.
   /// </summary>
   public enum AssetType : int
   {
      jsonFile,
      imagesZip,
      imagesLocalizedZip,
      audiosZip,
      audiosLocalizedZip,
      spineAudiosZip,
      alphabetImagesZip,
      iconFile,
      jsonResult,
      assetsAmount,
      allAssets = assetsAmount
   };

   /// <summary>
   /// Decides whether an asset type's cached timestamp key is per language. Only the four shared
   /// types listed return false. Every other value, including jsonFile, the localized zips,
   /// alphabetImagesZip and jsonResult, is treated as language specific by HashForAssetType.
   /// </summary>
   public static bool isAssetLocalized(AssetType t)
   {
      switch (t)
      {
         case AssetType.imagesZip:
         case AssetType.audiosZip:
         case AssetType.spineAudiosZip:
         case AssetType.iconFile:
         {
            return false;
         }
      }
      return true;
   }

   /// <summary>
   /// How far UpdateFromJson goes. NoTaskParsing only refreshes header fields, PartialTaskParsing
   /// also fills SomePropertiesOfTasks, and FullTaskParsing additionally reads Bible verses and
   /// builds the Task objects.
   /// </summary>
   public enum TaskParsing
   {
      NoTaskParsing,
      PartialTaskParsing,
      FullTaskParsing
   };

   /// <summary>
   /// Parsed by member name from a lesson's "download_method" string in CreateALessonFromJson. The
   /// stream variants tell AreAllFilesForAssetTypePresent which media are not expected on disk.
   /// </summary>
   public enum DownloadMethod
   {
      zips,
      files,
      filesStreamAudio,
      filesStreamImages,
      filesStreamAll
   }

   public enum InfoStyle
   {
      Default,
      Dark,
      Light
   }

   /// <summary>
   /// Set from the lesson JSON "completion_order": "any" selects AnyTask, and any other value that
   /// is present selects TaskByTask.
   /// </summary>
   public enum CompletionOrder
   {
      TaskByTask,
      AnyTask
   }

   /// <summary>
   /// Tag entries come from the catalogue "tags" array in CreateTagsProperties. lessonIds hold
   /// lesson numbers from the JSON. lessonIdxs is filled later by GetSortedTagsProp with the
   /// matching positions in the lessons list, and GetNextAvailableLesson walks those positions.
   /// </summary>
   public struct TagProp
   {
      public int id;
      public string name;
      public string titleKey;
      public string subtitleKey;
      public string title;
      public string subtitle;
      public Vector2 textAligement;
      public string bgColorHex;
      public string bgTexUrl;
      public Vector2 bgTexTiling;
      public string headerImgUrl;
      public int[] lessonIds;
      public int[] lessonIdxs;
      /// <summary>
      /// True only for the tag appended after all JSON tags. InitializeLessonsFromJson fills that
      /// tag's lessonIds with the synthetic lesson numbers.
      /// </summary>
      public bool isSynthetic;
      public string maxApiVersion;
      public string bgMusicPath;
      public int idx;
      public prSpine spineData;
   }

   /// <summary>
   /// Joins the course and lesson codes with a hyphen. For example, btCourse "A" and btLesson "3"
   /// give "A-3", while an empty or null btLesson yields just "A".
   /// </summary>
   public string GetBTIdString
   {
      get { return this.btCourse + (string.IsNullOrEmpty(this.btLesson) ? "" : "-" + this.btLesson); }
   }

   /// <summary>
   /// Per-asset bookkeeping, indexed by AssetType. remoteTs comes from the catalogue or lesson
   /// JSON; cachedTs comes from PlayerPrefs or is set after a completed download. A remote value
   /// above the cached one is what NeedIconUpdate treats as outdated.
   /// </summary>
   public struct AssetsMeta
   {
      public ulong remoteTs;
      public ulong cachedTs;
      public ulong lastModTs;
      public bool needsUpdate;
      public string path;
      public string name;
      public int size;
   }
   /// <summary>
   /// Allocated with assetsAmount entries by InitAssetsMetaIfNeeded, which CreateALessonFromJson
   /// and CreateStubLesson call. Synthetic lessons built in GenerateSyntheticLessons never allocate
   /// it, and the icon properties return 0 for them without reading it.
   /// </summary>
   public AssetsMeta[] assetsMeta;

   public bool published;
   public string minAppVersionStr;
   public string maxAppVersionStr;
   /// <summary>
   /// A value above zero hides the lesson from IsVisibleAlways, from the per-level counts and from
   /// the bt course list.
   /// </summary>
   public int updatedLessonId = -1;
   /// <summary>
   /// Any non-null array makes isLessonAvailable reject the lesson, so GetNextAvailableLesson skips
   /// it.
   /// </summary>
   public int[] groupedLessons;
   /// <summary>
   /// Compared with Common.Settings.SavedVersionForLesson in three ways: NeedJsonUpdate compares
   /// the whole version, NeedLocalizedAssetsUpdate compares major and minor, and NeedAssetsUpdate
   /// compares major only.
   /// </summary>
   public Models.LessonParts.LessonVersion version;
   /// <summary>
   /// A system lesson with value 5 is downloaded on its own by LoadSystemLessonsFromJson rather
   /// than in the shared batch of system lessons.
   /// </summary>
   public int downloadPriority;
   public DownloadMethod downloadMethod;
   public int biblVersesCount;
   public string btCourse, btLesson;
   public string[] bibleRefs;
   public string iconTitle = string.Empty;
   public string title = string.Empty;
   public int number;
   public int index;
   public string language;
   public int level;
   public string titleColorHex;
   public Color titleBgdColor;
   public string subtitle;
   public string subtitleColorHex;
   public string overlayStartColorHex;
   public string overlayEndtColorHex;
   public string rasterImagesPath;
   public string vectorImagesPath;
   /// <summary>
   /// Timestamp of the icons zip, read from the catalogue "icons.zip_ts" in CreateLessonsFromJson
   /// and shared by all lessons.
   /// </summary>
   public static ulong iconsZipTs = 0;
   public string iconPathSynthetic;
   public string imagePath;
   public string sharedBgImagePath;
   public string audiosPath;
   public string backgroundMusicName = string.Empty;
   public string jsonPath;
   /// <summary>
   /// Cached text of the lesson JSON. UpdateFromJson compares new input against it to skip repeated
   /// parsing, and DoAllFilesMatchAtPath and NeedsAlphabet scan it directly.
   /// </summary>
   public string jsonString;
   /// <summary>
   /// Filled from the lesson JSON "y7" array. A non-null value is one of the conditions of
   /// IsNeedDownloadForY7.
   /// </summary>
   public string[] imageY7List;
   /// <summary>
   /// Built only by FullTaskParsing in UpdateTasksFromJson. It stays null until then, and TaskCount
   /// reports that as zero tasks.
   /// </summary>
   Task[] tasks;
   public bool showCantReadHiddenTasks;
   /// <summary>
   /// Maps an audio file name from the audio zip's "content" object to the timestamp at position 1
   /// of that entry's array.
   /// </summary>
   public Hashtable musicSceneAudiosTs;
   public bool isSynthetic;
   public bool isSystem;
   /// <summary>
   /// Keys are the lesson's "level-..." tags from the catalogue, each stored with the value "true".
   /// An empty table makes the lesson visible at every level.
   /// </summary>
   public Hashtable levelTags;

   /// <summary>
   /// Zero while tasks is null, so loops bounded by TaskCount do nothing before full task parsing.
   /// </summary>
   public int TaskCount
   {
      get
      {
         return tasks != null ? tasks.Length : 0;
      }
   }

   public Models.Bible.BibleVerse[] bibleTexts;
   public Models.Bible.BibleVerse[] keyVerses;
   /// <summary>
   /// -1 means no verse is forced. UpdateTasksFromJson sets it from "show_bible_verse_id", or to 0
   /// when the Bible panel is shown and the "firstTaskIsBibleText" feature is off.
   /// </summary>
   protected int _forceShowBibleTextId = -1;
   public int ForceShowBibleTextId
   {
      get
      {
         return this._forceShowBibleTextId;
      }
   }

   public float lessonStartTime;
   public float timeOnLesson;
   public bool isPart;
   public string voiceoverAudioPath;
   public bool isOptionalTasks;
   public bool isNewBadge;
   public string tagNamesList;
   public CompletionOrder completionOreder;
   public bool quizMode;
   public int mistakesCurrent;
   public int mistakesTotal;
   public int replays;
   public bool allowTaskInRowReward;
   public int tasksInRow;
   public bool isSubmitted;

   bool _isVerified = false;
   /// <summary>
   /// Reads true when it was set explicitly, or when the static LessonResult.currentLessonResult is
   /// done and the "completedLessonAutoVerify" feature flag is on. The setter only changes the
   /// explicit part, so setting false does not turn off the automatic case.
   /// </summary>
   public bool isVerified
   {
      set
      {
         _isVerified = value;
      }

      get
      {
         return _isVerified || (Models.Results.LessonResult.currentLessonResult != null && Models.Results.LessonResult.currentLessonResult.isDone && Common.Features.HasFlag("completedLessonAutoVerify"));
      }
   }

   /// <summary>
   /// Default timer value, replaced by "additional_data.timer" when the lesson JSON has one.
   /// </summary>
   public int timerDefault = 120;
   /// <summary>
   /// Holds one entry per task id. Entries are structs, so every change is written back by index
   /// rather than made in place.
   /// </summary>
   public List<TaskReplay> taskReplays = new List<TaskReplay>();

   public struct TaskReplay
   {
      public int taskId;
      public int count;
   }

   /// <summary>
   /// Returns 0 for an unknown task, because List.Find yields a default TaskReplay whose count is
   /// 0.
   /// </summary>
   public int TaskReplaysGetCount(int taskId)
   {
      return taskReplays.Find((r) => { return r.taskId == taskId; }).count;
   }
   /// <summary>
   /// Increments the stored count for a task, or adds an entry with count 1 if none exists. Because
   /// TaskReplay is a struct, the copy taken from the list is changed and then assigned back;
   /// incrementing the list element directly would not compile.
   /// </summary>
   public int TaskReplaysAddCount(int taskId)
   {
      int idx = taskReplays.FindIndex((r) => { return r.taskId == taskId; });
      if (idx < 0)
      {
         taskReplays.Add(new TaskReplay{ taskId = taskId, count = 1 });
      }
      else
      {
         TaskReplay r = taskReplays[idx];
         r.count++;
         taskReplays[idx] = r;
      }

      return idx >= 0 ? taskReplays[idx].count : 0;
   }

   /// <summary>
   /// Same lookup as TaskReplaysAddCount, but it overwrites the count or creates an entry with the
   /// given value.
   /// </summary>
   public void TaskReplaysSetCount(int taskId, int count)
   {
      int idx = taskReplays.FindIndex((r) => { return r.taskId == taskId; });
      if (idx < 0)
      {
         taskReplays.Add(new TaskReplay{ taskId = taskId, count = count});
      }
      else
      {
         TaskReplay r = taskReplays[idx];
         r.count = count;
         taskReplays[idx] = r;
      }
   }

   /// <summary>
   /// Lesson numbers marked as stickers scenes. The list is shared by all instances and persisted
   /// at Storage.StickersListPath.
   /// </summary>
   private static List<int> stickersLessons = new List<int> ();
   public bool isStickersScene
   {
      get
      {
         // Checked by lesson number, so any Lesson object with the same number also counts as a
         // stickers scene.
         return stickersLessons.Contains(this.number);
      }
   }

   /// <summary>
   /// Adds the number only once, but saves the list on every call, so a repeated call rewrites the
   /// same content.
   /// </summary>
   public static void AddStickersLesson(Lesson lesson)
   {
      if (!lesson.isStickersScene)
      {
         stickersLessons.Add(lesson.number);
      }

      Storage.SaveList<int>(stickersLessons, Storage.StickersListPath);
   }

   /// <summary>
   /// Replaces the static list with the one loaded from disk and returns the Storage result.
   /// </summary>
   public static bool LoadStickersLessonsIdxs()
   {
      return Storage.LoadList<int>(Storage.StickersListPath, out stickersLessons);
   }

   bool _hasChat;
   bool _hasChatChecked = false;
   /// <summary>
   /// Computed once per instance from the tasks present at first access; later task parsing does
   /// not change the cached value. The scan stops at the first task whose isChat is true.
   /// </summary>
   public bool HasChat
   {
      get
      {
         if (_hasChatChecked)
         {
            return _hasChat;
         }

         for (int i = 0; i < TaskCount; i++)
         {
            _hasChat = GetTaskByIndex(i).isChat;
            if (_hasChat)
            {
               break;
            }
         }

         _hasChatChecked = true;
         return _hasChat;
      }
   }

   public bool AllowSubmit
   {
      get
      {
         // Submission needs a chat task unless the "submitOnlyChatLesson" feature is off. System
         // lessons can never submit.
         return (HasChat || !Common.Features.HasFlag("submitOnlyChatLesson")) && !isSystem;
      }
   }

   public int price;
   public bool IsPurchased
   {
      get
      {
         // Any one of these counts as purchased: a free lesson, disabled purchasing, a recorded
         // purchase or an auto-test run.
         return price == 0 || CyvibexController.isDisableLessonPurchase || User.IsPurchasedLesson(number) || Common.Settings.AutoTest;
      }
   }

   #region Migrate purchased

   /// <summary>
   /// Runs only when User.UserID is -1. If the old purchased-list file exists, its contents are
   /// copied into UserPrefs under "purchased_lessons" and the file is deleted, so the migration
   /// happens once. Otherwise UserPrefs is loaded from disk if it is not loaded yet.
   /// </summary>
   public static void LoadPurchasedLessonsDef()
   {
      if (User.UserID == -1)
      {
         if (Storage.FileExists(Storage.PurchasedLessonsFilePathOld))
         {
            Storage.LoadList<int>(Storage.PurchasedLessonsFilePathOld, out User.purchasedLessons);
            UserPrefs.SetObject("purchased_lessons", User.purchasedLessons.ToArray());

            Storage.DeleteFile(Storage.PurchasedLessonsFilePathOld);
         }
         else if (!UserPrefs.IsLoaded)
         {
            UserPrefs.LoadFromDisk();
         }
      }
   }
   #endregion

   #region static fields
   /// <summary>
   /// Built by Init. Every file check in DoAllFilesMatchAtPath needs them, so Init must run before
   /// any AreAllFilesForAssetTypePresent call.
   /// </summary>
   static System.Text.RegularExpressions.Regex regExImages;
   static System.Text.RegularExpressions.Regex regExSvg;
   static System.Text.RegularExpressions.Regex regExAllImages;
   static System.Text.RegularExpressions.Regex regExAudio;
   static System.Text.RegularExpressions.Regex regExAll;
   /// <summary>
   /// Lessons in load order. A lesson's index field is its position here, and GetLessonByIndex
   /// relies on that.
   /// </summary>
   static List<Lesson> lessons = new List<Lesson>();
   /// <summary>
   /// Maps lesson number to Lesson. AddLesson keeps it in step with lessons.
   /// </summary>
   public static Hashtable lessonsIdx = new Hashtable();
   /// <summary>
   /// Number of the first available lesson found by DownloadNextAvailableLesson(-1) when the
   /// not-downloaded filter is off.
   /// </summary>
   public static int firstAvLessonNumber;
   /// <summary>
   /// Position of the lesson whose number is the first entry of Common.Features.outOfOrderLessons,
   /// or 0.
   /// </summary>
   public static int firstLessonIndex = 0;
   /// <summary>
   /// Maps lesson number to the byte size of its downloaded assets. Keys are ushort and values uint
   /// so that they fit the 6-byte records of SaveLessonsSizesDict; the casts from int and long keep
   /// only the low 16 and 32 bits.
   /// </summary>
   static Dictionary<ushort, uint> lessonsSizes = new Dictionary<ushort, uint>();
   /// <summary>
   /// Legacy location, read once by LoadLessonsSizesDict, then deleted and rewritten to
   /// lessonsSizesFileName.
   /// </summary>
   static string lessonsSizesFileNameOld = "/lessonsSizes.byte";
   static string lessonsSizesFileName = "/lessons/lessonsSizes.bytes";
   /// <summary>
   /// Numbers of published lessons the user has already seen as published. Saved per language by
   /// SavePreviouslyPublishedList.
   /// </summary>
   public static List<int> previouslyPublishedList = new List<int>();
   /// <summary>
   /// Numbers of lessons whose assets were fully downloaded for the current language. Backs
   /// IsAssetsDownloaded and, through it, WasDownloaded.
   /// </summary>
   public static List<int> assetsDownloadedForLessonList = new List<int>();
   /// <summary>
   /// Language the system lesson maps were last built for. LoadSystemLessonsFromJson compares it to
   /// detect a language switch.
   /// </summary>
   static string sysLessonsLanguage;

   #endregion //static fields



   /// <summary>
   /// Lightweight per-task data from PartialTaskParsing, indexed like the JSON "tasks" array.
   /// </summary>
   public SomeTaskProperties[] SomePropertiesOfTasks { get { return this.somePropertiesOfTasks; } }
   /// <summary>
   /// Filled for every JSON task, visible or not, so callers can read it without creating Task
   /// objects. title and subtitle are only filled in developer mode.
   /// </summary>
   public struct SomeTaskProperties
   {
      public int taskId;
      public bool isVisible;
      public bool isVersionValid;
      public int points;
      public bool isBibleTimeCam;
      public int belongsToGroupId;
      public bool isResultHidden;
      public string taskLevels; // list of levels with ";" separatar at end
      public bool taskIsOptional;
      public Task.Flow flow;
      public string type;
      public string subtitle;
      public string title;
   }
   SomeTaskProperties[] somePropertiesOfTasks;

   public static int Count
   {
      get
      {
         if (lessons != null)
            return lessons.Count;
         else
            return 0;
      }
   }

   /// <summary>
   /// Counts lessons that pass IsVisible at the current difficulty level, including synthetic ones
   /// when they are shown.
   /// </summary>
   public static int VisibleCount
   {
      get
      {
         int res = 0;
         foreach (Lesson l in lessons)
         {
            if (l.IsVisible)
               res++;
         }
         return res;
      }
   }

   /// <summary>
   /// Same as VisibleCount, but also requires the published flag.
   /// </summary>
   public static int PublishedCount
   {
      get
      {
         int res = 0;

         foreach (Lesson l in lessons)
         {
            if (l.IsVisible && l.published)
               res++;
         }
         return res;
      }
   }

   /// <summary>
   /// Synthetic lessons always report WasDownloaded, and system lessons are excluded too, so the
   /// count covers regular content only.
   /// </summary>
   public static int DownloadedCount
   {
      get
      {
         int res = 0;
         foreach (Lesson l in lessons)
         {
            if (l.WasDownloaded && !l.isSystem && !l.isSynthetic)
               res++;
         }
         return res;
      }
   }

   /// <summary>
   /// Number of the lesson currently open. ClearAllLessonsAssetsIE skips its assets when
   /// exceptCurrent is true.
   /// </summary>
   public static int currentNumber;

   /// <summary>
   /// tagsProp is in JSON order, with the synthetic tag last. sortedTagsProp is the cache built by
   /// GetSortedTagsProp, and it is reset to null whenever the catalogue is reparsed.
   /// </summary>
   public static TagProp[] tagsProp;
   public static TagProp[] sortedTagsProp;
   /// <summary>
   /// Tag names whose max_api_version is "6.0". Lessons carrying any of these tags are left out of
   /// the catalogue.
   /// </summary>
   public static Hashtable tagsToIgnore;


   /// <summary>
   /// Matches the tag as a substring of either localization key, so "game" also matches a key such
   /// as "minigame_title". A lesson listed in two matching tags is counted twice, and only visible
   /// published lessons count.
   /// </summary>
   public static int TagCount(string tag)
   {
      int result = 0;

      if (tagsProp != null)
      {
         foreach (TagProp tagProp in tagsProp)
         {
            if (tagProp.lessonIds != null && (tagProp.titleKey.Contains(tag) || tagProp.subtitleKey.Contains(tag)))
            {
               foreach (int id in tagProp.lessonIds)
               {
                  Lesson l = Lesson.GetLessonByNumber(id);
                  if (l != null && l.IsVisible && l.published)
                     result++;
               }
            }
         }
      }

      return result;
   }
   public static int RegularCount
   {
      get
      {
         return TagCount("regular");
      }
   }

   public static int BibleTimeCount
   {
      get
      {
         return TagCount("bibleTime");
      }
   }

   public static int GameCount
   {
      get
      {
         return TagCount("game");
      }
   }

   /// <summary>
   /// With an empty tagName, tags are chosen by substring of their title or subtitle key, as in
   /// TagCount; with a tagName, only the exact name matches. Lessons keep the tag's JSON order, and
   /// duplicates across tags are kept.
   /// </summary>
   public static List<Lesson> GetLessonsByTag(string tag, string tagName = "")
   {
      List<Lesson> lls = new List<Lesson>();
      if (tagsProp != null)
      {
         foreach (TagProp tagProp in tagsProp)
         {
            if (tagProp.lessonIds != null && (string.IsNullOrEmpty(tagName) ? (tagProp.titleKey.Contains(tag) || tagProp.subtitleKey.Contains(tag)) : (tagProp.name == tagName)))
            {
               foreach (int id in tagProp.lessonIds)
               {
                  Lesson l = Lesson.GetLessonByNumber(id);
                  if (l != null && l.IsVisible && l.published)
                     lls.Add(l);
               }
            }
         }
      }
      return lls;
   }

   public static List<Lesson> RegularLessons()
   {
      return GetLessonsByTag("regular");
   }

   public static List<Lesson> IntroLessons()
   {
      return GetLessonsByTag("intro");
   }

   public static List<Lesson> BibleTimeLessons()
   {
      return GetLessonsByTag("bibleTime");
   }

   public static List<Lesson> ChristmasLessons()
   {
      return GetLessonsByTag("christmas");
   }

   public static List<Lesson> EasterLessons()
   {
      return GetLessonsByTag("easter");
   }

   public static List<Lesson> GameLessons()
   {
      return GetLessonsByTag("game");
   }

   /// <summary>
   /// The comma-separated list comes from the feature string stored under key; if that is empty,
   /// key itself is parsed as the list. For example, LessonsByNumbers("3,x,5") with no such feature
   /// returns lessons 3 and 5, dropping entries that fail to parse or are not loaded.
   /// </summary>
   public static List<Lesson> LessonsByNumbers(string key)
   {
      List<Lesson> ls = new List<Lesson> ();
      string lsStr = Common.Features.GetString(key, "");

      foreach (string str in string.IsNullOrEmpty(lsStr) ? key.Split(',') : lsStr.Split(','))
      {
         int number = 0;
         if (int.TryParse(str, out number))
         {
            Lesson l = Lesson.GetLessonByNumber(number);
            if (l != null)
            {
               ls.Add(l);
            }
         }
      }

      return ls;
   }

   /// <summary>
   /// Walks positions 0 to lessonsIdx.Count - 1 through GetLessonByIndex and keeps visible,
   /// published, non-system lessons. It then optionally removes every lesson that GameLessons
   /// returns.
   /// </summary>
   public static List<Lesson> AllBasicLessons(bool includeGames = true)
   {
      List<Lesson> ls = new List<Lesson>();

      for(int i = 0; i < lessonsIdx.Count; i++)
      {
         Lesson l = Lesson.GetLessonByIndex(i);
         if (l != null && !l.isSystem && l.IsVisible && l.published)
         {
            ls.Add(l);
         }
      }

      if (!includeGames)
      {
         foreach (var l in GameLessons())
         {
            ls.Remove(l);
         }
      }

      return ls;
   }

   public float LessonProgress()
   {
      return Models.Results.LessonResult.GetProgress(this.number);
   }

   /// <summary>
   /// Name of the first tag listing this lesson, or null when no tag lists it.
   /// </summary>
   public string CurrentTag { get { return GetTagProp().name; } }

   /// <summary>
   /// Cache for GetTagProp, used only once its name is non-empty.
   /// </summary>
   TagProp _tagProp;
   /// <summary>
   /// Returns the first tag in tagsProp whose lessonIds contains this lesson's number. A named
   /// result stays cached in _tagProp, so later changes to tagsProp are not seen by this lesson.
   /// When tagsProp is null an empty TagProp is returned.
   /// </summary>
   public TagProp GetTagProp()
   {
      TagProp res = new TagProp();

      if (tagsProp == null)
      {
         return res;
      }

      if (!String.IsNullOrEmpty(_tagProp.name))
      {
        return _tagProp;
      }
      
      bool found = false;
      foreach (TagProp tagProp in tagsProp)
      {
         found = false;
         if (tagProp.lessonIds != null)
         {
            foreach (int id in tagProp.lessonIds)
            {
               if (id == this.number)
               {
                  found = true;
                  break;
               }
            }

            if (found)
            {
               res = tagProp;
               break;
            }
         }
      }

      _tagProp = res;
      return res;
   }

   /// <summary>
   /// Counts, per tag, the loaded lessons that pass IsVisibleAlways. Results are packed in the
   /// order of tags that have lessonIds, so tags without ids leave trailing zeros. With no tags at
   /// all, a one-element array holds the count over every lesson.
   /// </summary>
   public static int[] VisibleWithAllTagsCount(TagProp[] tagsPropE)
   {
      if (tagsPropE == null)
         tagsPropE = Lesson.tagsProp;

      int[] res = new int[tagsPropE != null ? tagsPropE.Length : 1];

      int i = 0;
      if (tagsPropE != null)
      {
         foreach (TagProp tagProp in tagsPropE)
         {
            if (tagProp.lessonIds != null)
            {
               int tagProgressNum = 0;
               foreach (int id in tagProp.lessonIds)
               {
                  Lesson l = Lesson.GetLessonByNumber(id);
                  if (l != null && l.IsVisibleAlways)
                     tagProgressNum++;
               }
               res[i] = tagProgressNum;
               i++;
            }
         }
      }
      else
      {
         int tagProgressNum = 0;
         foreach (Lesson l in Lesson.lessons)
         {
            if (l.IsVisibleAlways)
               tagProgressNum++;
         }
         res[i] = tagProgressNum;
         i++;
      }

      return res;
   }

   /// <summary>
   /// Builds sortedTagsProp. Tags with at least one visible published lesson keep their order and
   /// the other tags follow them; for VELVATIX users the tags come from User.GetSortedTags and
   /// those other tags are dropped. Tags with null lessonIds are always left out. Each kept tag
   /// gets lessonIdxs holding the list position of every lesson in lessonIds.
   /// </summary>
   public static TagProp[] GetSortedTagsProp()
   {
      TagProp[] tagsPropToSort = null;
      
      if (User.IsUserVELVATIX)
      {
         tagsPropToSort = User.GetSortedTags();
      }
      else
      {
         tagsPropToSort = tagsProp;
      }

      if (tagsPropToSort == null)
      {
         return null;
      }
      
      List<TagProp> sortedTags = new List<TagProp>();
      List<TagProp> emptyTags = new List<TagProp>();
      
      int i;
      for(i = 0; i < tagsPropToSort.Length; i++)
      {
         if (tagsPropToSort[i].lessonIds == null)
         {
            continue;
         }

         bool tagEmptyWithPublished = false;
         // Writes straight into the array element. Unless the user is VELVATIX, tagsPropToSort is
         // tagsProp itself, so tagsProp also receives lessonIdxs.
         tagsPropToSort[i].lessonIdxs = new int[tagsPropToSort[i].lessonIds.Length];

         // Find idxs for current tag's lessons
         int k;
         for(k = 0; k < tagsPropToSort[i].lessonIds.Length; k++)
         {
            int lIdx = tagsPropToSort[i].lessonIds[k];

            Lesson foundLesson = GetLessonByNumber(lIdx);

            if (foundLesson != null)
            {
               if (foundLesson.IsVisible && foundLesson.published)
               {
                  tagEmptyWithPublished = true;
               }

               tagsPropToSort[i].lessonIdxs[k] = foundLesson.Index;
            }
         }

         if (tagEmptyWithPublished)
         {
            sortedTags.Add(tagsPropToSort[i]);
         }
         else
         {
            emptyTags.Add(tagsPropToSort[i]);
         }
      }

      if (!User.IsUserVELVATIX && emptyTags.Count > 0)
      {
         sortedTags = sortedTags.Concat(emptyTags).ToList();
      }

      Lesson.sortedTagsProp = sortedTags.ToArray();
      return Lesson.sortedTagsProp;
   }

   /// <summary>
   /// Consulted only for VELVATIX users, in IsVisibleByLevel and isLessonAvailable.
   /// </summary>
   bool isVisibleForUser;
   public void SetVisibleForUser(bool value)
   {
      isVisibleForUser = value; 
   }

   /// <summary>
   /// VELVATIX users additionally need SetVisibleForUser(true) on this lesson.
   /// </summary>
   public bool IsVisibleByLevel(int level)
   {
      return IsVisibleByLevelEx(level) && (!User.IsUserVELVATIX || isVisibleForUser);
   }

   /// <summary>
   /// True when the lesson has no level tags, has the tag "level-N" for the given level, or the
   /// universal level is shown and level is the last index of difficultyLevelsWithUniversal. For
   /// example, with 6 such levels and ShowUniversalLevel on, level 5 sees every lesson.
   /// </summary>
   bool IsVisibleByLevelEx(int level)
   {
      return (levelTags == null || levelTags.Count == 0 || levelTags.Contains("level-" + level) || (Common.Settings.ShowUniversalLevel && level == Common.Features.difficultyLevelsWithUniversal - 1));
   }
   
   /// <summary>
   /// Counts published lessons visible at the given level, skipping replaced lessons
   /// (updatedLessonId above 0) and system lessons.
   /// </summary>
   public static int GetPublishedCountByLevel(int level)
   {
      int res = 0;
      foreach (Lesson l in lessons)
      {
         if(l.updatedLessonId > 0)
            continue;
         
         if (l.isSystem)
            continue;
         
         if (l.IsVisibleByLevel(level) && l.published)
            res++;
      }
      return res;
   }
   /// <summary>
   /// With diffLvl -1 the level filter falls back to IsVisibleAtLeastAtSomeLevel, which accepts
   /// every non-system lesson. Otherwise the lesson must pass the level-tag check for diffLvl,
   /// without the per-user rule. An empty btLessonNumStr matches every lesson of the course.
   /// </summary>
   public static int[] GetBtCourseLessons(string btCourse, string btLessonNumStr, int diffLvl = -1)
   {
      // Filter for equal btCourse and bt_lesson === null || bt_lesson === equal
      List<int> res = new List<int>();
      foreach (Lesson l in lessons)
      {
         if(l.updatedLessonId > 0)
            continue;

         if (l.isSystem)
            continue;

         if (l.published && l.btCourse == btCourse && (string.IsNullOrEmpty(btLessonNumStr) || l.btLesson == btLessonNumStr))
         {
            bool isVisibleByAnyLevel = l.IsVisibleByLevelEx(diffLvl);
            if ((diffLvl == -1 ? l.IsVisibleAtLeastAtSomeLevel : isVisibleByAnyLevel))
            {
               res.Add(l.number);
            }
         }
      }
      return res.ToArray();
   }

   /// <summary>
   /// IsVisibleAlways requires a lesson that is not replaced, not a system lesson, and visible at
   /// the user's difficulty. IsVisibleAtLeastAtSomeLevel ignores level tags altogether. IsVisible
   /// adds synthetic lessons while ShowSyntheticLessons is on.
   /// </summary>
   public bool IsVisibleAlways { get { return updatedLessonId <= 0 && !isSystem && IsVisibleByLevel(Common.Settings.LevelOfDifficulty); } }
   public bool IsVisibleAtLeastAtSomeLevel { get { return !isSystem || isSynthetic && Common.Settings.ShowSyntheticLessons; } }
   public bool IsVisible { get { return IsVisibleAlways || isSynthetic && Common.Settings.ShowSyntheticLessons; } }

   /// <summary>
   /// True when no minimum is set or the app version cannot be parsed. Otherwise the app version
   /// must be at least minAppVersionStr: for example, app "2.5" with minimum "2.4.1" passes. A
   /// minimum that Version.TryParse rejects becomes null, and Version.CompareTo(null) is positive,
   /// so such a lesson also passes.
   /// </summary>
   public bool IsMinAppVersionSuitable
   {
      get
      {
         bool res = true;
         Version _minAppVersion;
         Version ver = Version.TryParse(Common.Settings.APP_VERSION, out _minAppVersion) ? _minAppVersion : null;
         
         if (!string.IsNullOrEmpty(minAppVersionStr) && ver != null)
         {
            Version _apiMinAppVersion;
            Version verApi = Version.TryParse(minAppVersionStr, out _apiMinAppVersion) ? _apiMinAppVersion : null;

            res = ver.CompareTo(verApi) >= 0;
         }
         
         return res;
      }
   }

   /// <summary>
   /// Mirrors IsMinAppVersionSuitable with the comparison reversed: the app version must not exceed
   /// maxAppVersionStr. An unparseable maximum becomes null, and since CompareTo(null) is positive
   /// the lesson then counts as unsuitable.
   /// </summary>
   public bool IsMaxAppVersionSuitable
   {
      get
      {
         bool res = true;
         Version _minAppVersion;
         Version ver = Version.TryParse(Common.Settings.APP_VERSION, out _minAppVersion) ? _minAppVersion : null;
         
         if (!string.IsNullOrEmpty(maxAppVersionStr) && ver != null)
         {
            Version _apiMinAppVersion;
            Version verApi = Version.TryParse(maxAppVersionStr, out _apiMinAppVersion) ? _apiMinAppVersion : null;
            
            res = ver.CompareTo(verApi) <= 0;
         }
         
         return res;
      }
   }

   /// <summary>
   /// Plain substring search of the raw lesson JSON. It only detects the exact spacing "\"type\":
   /// \"first_letter\"".
   /// </summary>
   public bool NeedsAlphabet
   {
      get
      {
         bool res = false;
         if (!string.IsNullOrEmpty(jsonString))
         {
            res = jsonString.Contains("\"type\": \"first_letter\"");
         }

         return res;
      }
   }

   public static void AddLesson(Lesson lesson)
   {
      lessonsIdx[lesson.number] = lesson;

      // Always `lessons.Add(...)` must occur after `lessonsIdx[lesson.number] = lesson;` cos `GetNextAvailableLesson(...)` fetches lessons in `lessonsIdx` by `number`

      lessons.Add(lesson);
   }

   /// <summary>
   /// Returns null for numbers that are not loaded, since the Hashtable indexer yields null for a
   /// missing key.
   /// </summary>
   public static Lesson GetLessonByNumber(int lessonNumber)
   {
      return (Lesson)lessonsIdx[lessonNumber];
   }

   /// <summary>
   /// Callers must pass a non-negative idx; only the upper bound against Count is checked here.
   /// </summary>
   public static Lesson GetLessonByIndex(int idx)
   {
      if (Lesson.Count > 0 && idx < Lesson.Count)
      {
         return lessons[idx];
      }
      else
      {
         return null;
      }
   }

   /// <summary>
   /// Reads the catalogue JSON for the given language and the current level, then looks the lesson
   /// up by number. An empty download reports a network problem, and a missing lesson shows a
   /// message box. The callback runs in every case, with null on failure.
   /// </summary>
   public static void GetSpecificLesson(string language, int lessonNum, Action<Lesson> callback)
   {
      string path = Storage.GetLessonsJsonPath(language, Common.Settings.Level);
      Storage.GetString(path, (string json, string err) =>
      {
         Lesson lesson = null;

         if (string.IsNullOrEmpty(json))
         {
            DownloadScript.DownloadFailedCheckNetworkMessage("empty json downloaded", true);
            if (callback != null)
               callback(null);
            return;
         }

         JSONNode obj;
         if (!ParseJsonString(json, out obj))
         {
            Debug.LogWarning("No usable JSON after parsing. Received <<" + json.Truncate4Log(200) + ">>");
         }
         else
         {
            lesson = ParseSpecificLessonFromJson(language, obj, lessonNum);
         }

         if (lesson == null)
         {
            Dbg.LogDevWarning("No lesson in level1 JSON. Received <<" + json.Truncate4Log(200) + ">>", "lessonNotFound", lessonNum.ToString());
            MessageBox.Show("Lesson " + lessonNum + " was not found on the server. Make sure it's published: " + path, "info", 0, "", false, "");
         }

         if (callback != null)
            callback(lesson);
      });
   }

   /// <summary>
   /// Empties the registry and the system lesson maps. Tag arrays, the size dictionary and the
   /// static number lists are left untouched.
   /// </summary>
   public static void Clear()
   {
      Lesson.lessonsIdx.Clear();
      Lesson.lessons.Clear();
      ClearSystemLessons();
   }

   /// <summary>
   /// Remove lesson assets on disk
   /// </summary>
   public static void ClearLessonAssets(int lessonNumber, bool saveDictionary = true)
   {
      // Deletes the raster, vector and audio folders named after the lesson number, then clears
      // the downloaded mark and the size entry. Batch callers pass saveDictionary false and write
      // the size file once at the end, as ClearAllLessonsAssetsIE does.
      string path1 = "/lessons/images/raster/" + lessonNumber;
      string path2 = "/lessons/images/vector/" + lessonNumber;
      string path3 = "/lessons/audios/" + lessonNumber;

      if (Storage.DirectoryExists(path1))
         Storage.Clear(path1);

      if (Storage.DirectoryExists(path2))
         Storage.Clear(path2);

      if (Storage.DirectoryExists(path3))
         Storage.Clear(path3);

      Lesson lesson = lessons.Find((l) => { return l.number == lessonNumber; });

      // Setting WasDownloaded to false also persists the change through
      // SetAndSaveAssetsDownloadedForLang, except in preloaded mode, where false is not stored.
      if (lesson != null && lesson.WasDownloaded)
         lesson.WasDownloaded = false;

      RemoveLessonSizeFromDict(lessonNumber);
      if (saveDictionary)
         SaveLessonsSizesDict();
   }

   /// <summary>
   /// Sums the sizes of the same three folders that ClearLessonAssets removes.
   /// </summary>
   public static long LessonAssetsSize(int lessonNumber)
   {
      return Storage.GetDirectorySize("/lessons/images/raster/" + lessonNumber) +
         Storage.GetDirectorySize("/lessons/images/vector/" + lessonNumber) +
         Storage.GetDirectorySize("/lessons/audios/" + lessonNumber);
   }

   /// <summary>
   /// Tag background music lives in one shared folder that belongs to no single lesson.
   /// </summary>
   public static void ClearTagsMusicAssets()
   {
      string path = "/lessons/lesson_tags/audios";
      if (Storage.DirectoryExists(path))
         Storage.Clear(path);
   }

   public static long TagsMusicSize()
   {
      return Storage.GetDirectorySize("/lessons/lesson_tags/audios");
   }

   /// <summary>
   /// Coroutine body that a caller iterates. It first collects the lesson numbers to delete from
   /// lessonsSizes and only then deletes them, because ClearLessonAssets removes entries from that
   /// dictionary and changing it while enumerating would throw. onEnd receives the lesson bytes
   /// only; the "assetsCleared" event sent through Main.SendEvent adds the tag music.
   /// </summary>
   public static IEnumerable ClearAllLessonsAssetsIE(Action<float> onIteration, Action<long> onEnd, bool onlyCompleted = false, bool exceptCurrent = true)
   {
      long totalDeletedSize = 0;
      List<int> deletedNumbers = new List<int>();

      int deletedCount = 0;
      long freeSpaceBefore = Storage.FreeSpace;

      // Progress is reported as deletedCount divided by the number of loaded lessons, not by the
      // number being deleted.
      int cnt = lessons.Count;
      foreach (var l in Lesson.lessonsSizes)
      {
         if (l.Key == currentNumber && exceptCurrent)
         {
            continue;
         }

         // With onlyCompleted set, lessons below 100 percent progress keep their assets.
         if (onlyCompleted && Models.Results.LessonResult.GetProgress((int)l.Key) < 100)
         {
            continue;
         }

         // totalDeletedSize comes from the dictionary values, not from measuring the folders.
         totalDeletedSize += l.Value;
         deletedNumbers.Add((int)l.Key);
      }

      foreach (var num in deletedNumbers)
      {
         // Yields a frame and reports progress before deletions 0, 10, 20 and so on.
         if (deletedCount % 10 == 0)
         {
            yield return null;

            if (onIteration != null)
               onIteration((float)deletedCount / (float)cnt);
         }

         ClearLessonAssets(num, false);

         deletedCount++;
      }

      if (deletedCount > 0)
         SaveLessonsSizesDict();

      float tagsMusicSize = 0;
      // In onlyCompleted mode a tag's music file is deleted only when none of its lessons is
      // partly done. Progress 0 and 100 both pass, so progresses {100, 0} delete the file while
      // {100, 50} keep it. Otherwise the whole tag music folder is cleared.
      if (onlyCompleted)
      {
         foreach (Lesson.TagProp tag in Lesson.tagsProp)
         {
            string fPath = Storage.GetPathWoTs(tag.bgMusicPath);
            if (!string.IsNullOrEmpty(fPath) && tag.lessonIds != null && Storage.FileExists(fPath))
            {
               bool allLesonsAreCompleted = true;
               foreach (var lessonId in tag.lessonIds)
               {
                  float lessonProgress = Models.Results.LessonResult.GetProgress(lessonId);
                  if (lessonProgress > 0 && lessonProgress < 100)
                  {
                     allLesonsAreCompleted = false;
                     break;
                  }
               }

               if (allLesonsAreCompleted)
               {
                  // The size is read before deletion so it can be included in the event totals.
                  System.IO.FileInfo fInfo = new System.IO.FileInfo(Storage.directory + fPath);
                  tagsMusicSize += fInfo.Length;

                  Storage.DeleteFile(fPath);
               }
            }
         }
      }
      else
      {
         tagsMusicSize = TagsMusicSize();

         if (tagsMusicSize > 0)
         {
            ClearTagsMusicAssets();
         }
      }

      yield return new WaitForEndOfFrame();

      if (onEnd != null)
         onEnd(totalDeletedSize);

      yield return null;

      // on end, send info about deleted assets and if there is tags music include it
      Dictionary<string, object> eventData = new Dictionary<string, object>
      {
         { "count", deletedCount.ToString() },
         { "lessonIDs", string.Join(",", deletedNumbers) + (tagsMusicSize > 0 ? ",TagsMusic" : "") },
         { "erased_MB", ((float)(totalDeletedSize + tagsMusicSize) / 1048576f).ToString("f2") },
         { "freeSpaceBefore_MB", ((float)(freeSpaceBefore) / 1048576f).ToString("f2") },
         { "freeSpaceAfter_MB", ((float)(Storage.FreeSpace) / 1048576f).ToString("f2") }
      };

      // Sizes are sent in MB, as bytes divided by 1048576 with two decimals. The lesson list is
      // suffixed with ",TagsMusic" when tag music was removed.
      Main.SendEvent("assetsCleared", eventData);

      yield return null;
   }

   /// <summary>
   /// Sums all dictionary sizes, and separately those of lessons at 100 percent progress, yielding
   /// every 10 entries. Tag music size is added to the total only; onEnd then receives total and
   /// completed bytes.
   /// </summary>
   public static IEnumerable GetLessonsAssetsSizesIE(Action<float> onIteration, Action<long, long> onEnd)
   {
      long total = 0;
      long completed = 0;
      int iteration = 0;

      int cnt = lessonsSizes.Count;
      foreach (var l in Lesson.lessonsSizes)
      {
         if (iteration % 10 == 0)
         {
            yield return null;
         }

         if (onIteration != null)
            onIteration((float)(iteration) / (float)cnt);

         total += l.Value;
         if (Models.Results.LessonResult.GetProgress((int)l.Key) >= 100)
         {
            completed += l.Value;
         }

         iteration++;
      }

      total += TagsMusicSize();

      yield return new WaitForEndOfFrame();

      if (onEnd != null)
         onEnd(total, completed);

      yield return null;
   }

   /// <summary>
   /// Gets the lesson size from dictionary, if doesn't exist calculate it from files.
   /// </summary>
   /// <returns>The lesson size from dictionary.</returns>
   /// <param name="lessonNumber">Lesson number.</param>
   public static long GetLessonSizeFromDict(int lessonNumber)
   {
      uint res;
      if (!lessonsSizes.TryGetValue((ushort)lessonNumber, out res))
      {
         // On a miss the folders are measured and the result kept in memory only; it reaches disk
         // with the next SaveLessonsSizesDict.
         res = (uint)LessonAssetsSize(lessonNumber);
         // sets up a dictionary to prevent repeated delays during calculation
         SetLessonSizeToDict((ushort)lessonNumber, res);
      }

      return res;
   }

   /// <summary>
   /// Overwrites an existing entry or inserts a new one. lessonNumber is truncated to ushort and
   /// size to uint.
   /// </summary>
   public static void SetLessonSizeToDict(int lessonNumber, long size)
   {
      if (lessonsSizes.ContainsKey((ushort)lessonNumber))
      {
         lessonsSizes[(ushort)lessonNumber] = (uint)size;
      }
      else
      {
         lessonsSizes.Add((ushort)lessonNumber, (uint)size);
      }
   }

   /// <summary>
   /// With onlyCompleted, only lessons at 100 percent or more are summed; otherwise every entry is.
   /// </summary>
   public static long GetAllLessonsSizeFromDict(bool onlyCompleted = false)
   {
      long res = 0;
      foreach (var l in Lesson.lessonsSizes)
      {
         if(onlyCompleted && Models.Results.LessonResult.GetProgress((int)l.Key) >= 100)
         {
            res += l.Value;
         }
         else if (!onlyCompleted)
         {
            res += l.Value;
         }
      }

      return res;
   }

   public static bool RemoveLessonSizeFromDict(int lessonNumber)
   {
      return lessonsSizes.Remove((ushort)lessonNumber);
   }

   /// <summary>
   /// Writes each entry as a 6-byte record, the 2-byte ushort key followed by the 4-byte uint size,
   /// in BitConverter's machine byte order. For example, three lessons produce an 18-byte file. The
   /// buffer is sized from Count before the loop, so every record has a slot.
   /// </summary>
   public static void SaveLessonsSizesDict()
   {
      int lessonRecordSize = 6;

      // Block of node sizes
      byte[] dict = new byte[Lesson.lessonsSizes.Count * lessonRecordSize];

      int i = 0;
      foreach (var kvp in Lesson.lessonsSizes)
      {
         try
         {
            BitConverter.GetBytes(kvp.Key).CopyTo(dict, i * lessonRecordSize);                        // WriteUShort
            BitConverter.GetBytes(kvp.Value).CopyTo(dict, i * lessonRecordSize + sizeof(ushort));     // WriteUInt

            i++;
         }
         catch (IndexOutOfRangeException ex)
         {
            Debug.Log($"SaveLessonSizeDict: {ex.Message}");
            continue;
         }
      }

      Storage.WriteBytes(lessonsSizesFileName, dict);
   }

   /// <summary>
   /// Prefers the legacy file, which is read, deleted and then rewritten in the new location.
   /// Records are read 6 bytes at a time into a cleared dictionary. A trailing partial record or a
   /// duplicate key raises an ArgumentException and stops reading, keeping what was read so far.
   /// Returns false only when ReadBytes gives null.
   /// </summary>
   public static bool LoadLessonsSizesDict()
   {
      byte[] dict = null;
      bool shouldResaveInNewFormat = false;

      if (Storage.FileExists(lessonsSizesFileNameOld))
      {
         dict = Storage.ReadBytes(lessonsSizesFileNameOld);
         Storage.DeleteFile(lessonsSizesFileNameOld);

         shouldResaveInNewFormat = true;
      }
      else
      {
         dict = Storage.ReadBytes(lessonsSizesFileName);
      }

      if (dict != null)
      {
         int lessonRecordSize = 6;

         int i = 0;
         lessonsSizes.Clear();
         while (i < dict.Length)
         {
            try
            {
               ushort key = BitConverter.ToUInt16(dict, i);
               uint value = BitConverter.ToUInt32(dict, i + sizeof(ushort));

               i += lessonRecordSize;

               lessonsSizes.Add(key, value);
            }
            catch (ArgumentException ex)
            {
               Debug.Log($"lessonSizes.byte file has wrong size: {ex.Message}");
               break;
            }
         }

         if (shouldResaveInNewFormat)
         {
            SaveLessonsSizesDict();
         }

         return true;
      }
      else
         return false;
   }

   public static void ClearLessonsSizesInfo()
   {
      Storage.DeleteFile(lessonsSizesFileName);
      lessonsSizes.Clear();
   }

   /// <summary>
   /// Only the music scene system lesson is pruned. Audio files whose last play, as reported by
   /// MediaIcon.GetTimeSinceLastPlay, is older than hoursTreshold are deleted, and if any were
   /// deleted the lesson's size entry is measured again. Returns the number of deleted files.
   /// </summary>
   public static int RemoveOldMediaFiles(float hoursTreshold = 24f, bool saveDictionary = true)
   {
      int res = 0;

      Lesson musicScene;
      if (systemScene2LessonsMap.TryGetValue(CyvibexController.SystemLesson.MusicScene, out musicScene) && musicScene != null)
      {
         string sceneDir = "/lessons/audios/" + musicScene.number;
         string[] files = Storage.GetDirectoryFiles(sceneDir);
         foreach (var f in files)
         {
            TimeSpan timeSpan = Controllers.MediaIcon.GetTimeSinceLastPlay(f);
            // TotalMinutes / 60 gives hours. For example, 1800 minutes is 30 hours, which exceeds
            // the default threshold of 24.
            if (timeSpan.TotalMinutes / 60d > hoursTreshold)
            {
               res++;
               Storage.DeleteFile(sceneDir + "/" + f);
            }
         }

         if (res > 0)
         {
            SetLessonSizeToDict(musicScene.number, LessonAssetsSize(musicScene.number));
            if (saveDictionary)
               SaveLessonsSizesDict();
         }
      }

      return res;
   }

   /// <summary>
   /// Age is measured from the last write of the lesson's result file. A zero span means no valid
   /// write time was returned.
   /// </summary>
   public static TimeSpan GetLessonAge(int lessonNumber)
   {
      TimeSpan res = new TimeSpan(0);
      DateTime dt = Storage.GetFileLastWriteTime(Models.Results.LessonResult.GetStorageResultPath(lessonNumber));
      if (dt != default(DateTime))
      {
         res = DateTime.Now - dt;
      }

      return res;
   }

   /// <summary>
   /// Collects downloaded regular lessons whose result file is older than hoursTreshold hours. With
   /// sort on, each lesson is inserted after the last entry at least as old, which keeps the list
   /// in descending age: ages [50, 30] plus 40 gives [50, 40, 30]. Equal ages keep discovery order.
   /// </summary>
   public static int[] GetOldLessons(float hoursTreshold = 24f, int exceptLessonNumber = 0, bool sort = true)
   {
      List<KeyValuePair<int, float>> lessonAge = new List<KeyValuePair<int, float>>();

      foreach(Lesson l in Lesson.lessons)
      {
         if (l.WasDownloaded && !l.isSystem && !l.isSynthetic && l.number != exceptLessonNumber) 
         {
            float age = (float)GetLessonAge(l.number).TotalHours;
            if(age > hoursTreshold)
            {
               if (sort)
               {
                  int idx = lessonAge.FindLastIndex((p) => { return p.Value >= age; }); // This will find
                  lessonAge.Insert(idx + 1, new KeyValuePair<int, float>(l.number, age)); // and this will insert into place
               }
               else
               {
                  lessonAge.Add(new KeyValuePair<int, float>(l.number, age));
               }
            }
         }
      }

      int[] res = new int[lessonAge.Count];
      for (int i = 0; i < res.Length; i++)
         res[i] = lessonAge[i].Key;

      return res;
   }

   public int Index { get { return this.index; } }

   /// <summary>
   /// Takes the next lesson after currIdx in tag order with no download filter, and reports whether
   /// it is already downloaded.
   /// </summary>
   public static bool IsNextAvailableAndDownloaded(int currIdx = -1)
   {
      Lesson l = GetNextAvailableLesson(currIdx, false, false);
      return l != null && l.WasDownloaded;
   }

   /// <summary>
   /// Parses the catalogue file from disk, not the loaded registry, and builds tag properties from
   /// it. Returns the title key of the first non-synthetic tag listing lessonId, or an empty string
   /// when the file is missing or no tag lists the lesson.
   /// </summary>
   public static string GetGroupKeyByLessonId(string language, int lessonId)
   {
      TagProp[] tagsProps = null;
      string path = Storage.GetLessonsJsonPath(language, Common.Settings.Level);
      string json = Storage.FileExists(path) ? Storage.ReadString(path) : null;
      
      if (!string.IsNullOrEmpty(json)) // JSON for all lessons
      {
         JSONNode obj;
         ParseJsonString(json, out obj);

         Hashtable unused;
         tagsProps = Lesson.CreateTagsProperties(obj, out unused);
      }

      if (tagsProps != null)
      {
         foreach (TagProp tagProp in tagsProps)
         {
            if (!tagProp.isSynthetic && tagProp.lessonIds!=null)
            {
               foreach (int id in tagProp.lessonIds)
               {
                  if (id == lessonId)
                     return tagProp.titleKey;
               }
            }
         }
      }

      return string.Empty; // the lesson group wasn't found
   }
   
   /// <summary>
   /// Walks sortedTagsProp, building it first if it is empty. With curIdx -1 it returns the first
   /// available lesson in tag order. Otherwise it finds curIdx in its own tag and tries the
   /// following entries, then the later tags: with tags A [5, 6, 7] and B [8] and curIdx 6, if 7
   /// fails isLessonAvailable, 8 is returned. notDownloadedOnly wants undownloaded lessons and
   /// downloadedOnly downloaded ones.
   /// </summary>
   public static Lesson GetNextAvailableLesson(int curIdx, bool notDownloadedOnly = false, bool downloadedOnly = false)
   {
      Lesson nextLesson = null;

      Lesson changedLesson = curIdx == -1 ? null : Lesson.GetLessonByIndex(curIdx);
      string tagName = changedLesson != null ? changedLesson.CurrentTag : String.Empty;

      if (sortedTagsProp == null || sortedTagsProp.Length == 0)
         GetSortedTagsProp();

      for (int i = 0; sortedTagsProp != null && i < sortedTagsProp.Length; i++)
      {
         bool found = false;
         if (sortedTagsProp[i].lessonIdxs != null)
         {
            // Only the current lesson's tag matches until curIdx is reset to -1; after that every
            // tag qualifies.
            if (sortedTagsProp[i].name == tagName || curIdx == -1)
            {
               for (int j = 0; j < sortedTagsProp[i].lessonIdxs.Length; j++)
               {
                  int tagLessonInx = sortedTagsProp[i].lessonIdxs[j];
                  int nextLessonIdx = -1;
                  
                  if (curIdx == tagLessonInx || curIdx == -1)
                  {
                     if (curIdx == -1)
                     {
                        nextLessonIdx = sortedTagsProp[i].lessonIdxs[j];
                     }
                     else if (j + 1 < sortedTagsProp[i].lessonIdxs.Length)
                     {
                        nextLessonIdx = sortedTagsProp[i].lessonIdxs[j + 1];
                     }

                     if (nextLessonIdx > -1)
                     {
                        Lesson l = Lesson.GetLessonByIndex(nextLessonIdx);
                        if (isLessonAvailable(l))
                        {
                           if (notDownloadedOnly ? !l.WasDownloaded : (!downloadedOnly || l.WasDownloaded))
                           {
                              found = true;
                              nextLesson = l;
                              break;
                           }
                        }

                        // After the first candidate, curIdx becomes -1, so the later entries of
                        // the tag are each tried in turn.
                        curIdx = -1;
                     }
                  }
               }

               // Stops at the last tag; otherwise the search moves on to the next tag, starting
               // from its first lesson.
               if (found || i + 1 >= sortedTagsProp.Length)
               {
                  break;
               }

               tagName = sortedTagsProp[i + 1].name;
               curIdx = -1;
            }
         }

         if (nextLesson != null)
         {
            break;
         }
      }
      return nextLesson;
   }

   /// <summary>
   /// A lesson can be offered next only when it exists, is published, suits the minimum app
   /// version, is visible, is not a grouped lesson and is purchased. VELVATIX users also need it
   /// visible for the user and not locked.
   /// </summary>
   static bool isLessonAvailable(Lesson l)
   {
      return (l != null && l.published && l.IsMinAppVersionSuitable && l.IsVisible && l.groupedLessons == null && l.IsPurchased && (!User.IsUserVELVATIX || (l.isVisibleForUser && !User.IsLessonLocked(l.number))));
   }

   /// <summary>
   /// Shows the new badge until the lesson is marked as viewed. Setting false records the view in
   /// settings; setting true does nothing.
   /// </summary>
   public bool IsNew
   { 
      get
      {
         return !Common.Settings.IsLessonPreviouslyViewed(number) && isNewBadge;
      }
      set
      {
         if (!value)
         {
            Common.Settings.SetLessonAsPreviouslyViewed(number);
         }
      }
   }

   /// <summary>
   /// Newly published means not yet in previouslyPublishedList. The setter only acts on published
   /// lessons: false adds the number once, and true is refused with a warning. The list is saved to
   /// disk only by SavePreviouslyPublishedList.
   /// </summary>
   public bool IsNewlyPublished
   {
      get
      {
         return !previouslyPublishedList.Contains(number);
      }
      set
      {
         if (published)
         {
            if (!value)
            {
               if (!previouslyPublishedList.Contains(number))
               {
                  previouslyPublishedList.Add(number);
               }
            }
            else
            {
               Debug.LogWarning("Cannot set published lesson as new.");
            }
         }
      }
   }

   /// <summary>
   /// Replaces the list with the one stored for the current language, leaving it empty when nothing
   /// is stored.
   /// </summary>
   private static void InitPreviouslyPublishedList()
   {
      previouslyPublishedList.Clear();
      List<int> prevPublishedList;
      Storage.DeSerealizeListInResult<int>(Storage.newlyPublishedListFileName, Common.Settings.Language, out prevPublishedList);
      if (prevPublishedList != null)
      {
         previouslyPublishedList = prevPublishedList;
      }
   }

   public static void SavePreviouslyPublishedList()
   {
      Storage.SerealizeListInResult<int>(Storage.newlyPublishedListFileName, Common.Settings.Language, previouslyPublishedList);
   }

   /// <summary>
   /// Returns how many lesson numbers previouslyPublishedList holds.
   /// </summary>
   public static int PublishedLessonsForLanguageCount()
   {
      int result = previouslyPublishedList.Count;

      return result;
   }

   bool IsAssetsDownloaded
   {
      get
      {
         return assetsDownloadedForLessonList.Contains(number);
      }
   }

   /// <summary>
   /// Changes the in-memory list only, adding or removing the number when the requested state
   /// differs from the list.
   /// </summary>
   public static void SetAssetsDownloaded(int lessonNumber, bool assetsDownloaded)
   {
      if (!assetsDownloadedForLessonList.Contains(lessonNumber) && assetsDownloaded)
      {
         assetsDownloadedForLessonList.Add(lessonNumber);
      }
      else if (assetsDownloadedForLessonList.Contains(lessonNumber) && !assetsDownloaded)
      {
         assetsDownloadedForLessonList.Remove(lessonNumber);
      }
   }

   /// <summary>
   /// For the current language it writes only when the state actually changes, and it updates the
   /// in-memory list. For another language it loads that language's stored list, edits it and saves
   /// it. If no list is stored for that language, nothing is written.
   /// </summary>
   public static void SetAndSaveAssetsDownloadedForLang(int lessonNumber, string language, bool assetsDownloaded)
   {
      List<int> assetsList = null;
      if (language == Common.Settings.Language)
      {
         if (!assetsDownloadedForLessonList.Contains(lessonNumber) && assetsDownloaded || assetsDownloadedForLessonList.Contains(lessonNumber) && !assetsDownloaded)
         {
            assetsList = assetsDownloadedForLessonList;
         }
      }
      else
      {
         List<int> downloadedList;
         Storage.DeSerealizeListInResult<int>(Storage.assetsDnldListFileName, language, out downloadedList);
         if (downloadedList != null)
         {
            assetsList = downloadedList;
         }
      }

      if (assetsList != null)
      {
         if (assetsDownloaded)
         {
            if (!assetsList.Contains(lessonNumber))
               assetsList.Add(lessonNumber);
         }
         else
            assetsList.Remove(lessonNumber);

         // The in-memory list is replaced by the list just written only for the current language.
         if (language == Common.Settings.Language)
            assetsDownloadedForLessonList = assetsList;
         Storage.SerealizeListInResult<int>(Storage.assetsDnldListFileName, language, assetsList);
      }
   }

   /// <summary>
   /// Reloads the downloaded list for the current language, leaving it empty when nothing is
   /// stored.
   /// </summary>
   public static void InitAssetsDownloadedForLessonList()
   {
      assetsDownloadedForLessonList.Clear();
      List<int> downloadedList;
      Storage.DeSerealizeListInResult<int>(Storage.assetsDnldListFileName, Common.Settings.Language, out downloadedList);
      if (downloadedList != null)
      {
         assetsDownloadedForLessonList = downloadedList;
      }
   }

   public static void SaveAssetsDownloadedList()
   {
      Storage.SerealizeListInResult<int>(Storage.assetsDnldListFileName, Common.Settings.Language, assetsDownloadedForLessonList);
   }

   /// <summary>
   /// Each pattern matches a quoted bare file name of word characters and hyphens, with the
   /// extension matched case-insensitively: "\"bg-1.PNG\"" matches regExImages, but a quoted path
   /// containing a slash does not. regExAll covers every listed image type plus mp3.
   /// </summary>
   public static void Init()
   {
      regExImages = new System.Text.RegularExpressions.Regex("\"[\\w\\-]+\\.(?i)(png|jpg|jpeg|txt)\"");
      regExSvg = new System.Text.RegularExpressions.Regex("\"[\\w\\-]+\\.(?i)(svg)\"");
      regExAllImages = new System.Text.RegularExpressions.Regex("\"[\\w\\-]+\\.(?i)(png|jpg|jpeg|txt|svg)\"");
      regExAudio = new System.Text.RegularExpressions.Regex("\"[\\w\\-]+\\.(?i)(mp3)\"");
      regExAll = new System.Text.RegularExpressions.Regex("\"[\\w\\-]+\\.(?i)(png|jpg|jpeg|txt|svg|mp3)\"");
   }

   /// <summary>
   /// Takes a filepath system and a list of regex matches to file paths and checks if each file from the regex matches 
   /// exists on the filepath system given.
   /// </summary>
   /// <param name="rx">The regex containing matches for file paths that should exist in the filepath system below</param>
   /// <param name="paths">A set of directory paths to search for the contents specified in the regex</param>
   /// <param name="list">If 'list' is provided, find all missing files, otherwise exit on the first missing file</param>
   bool DoAllFilesMatchAtPath(System.Text.RegularExpressions.Regex rx, List<string> paths, List<string> list, bool verbose = false)
   {
      // Without JSON text nothing can be checked, so the files count as missing.
      if (jsonString == null)
      {
         return false;
      }

      bool allFilesArePresent = true;

      // Duplicate names in the JSON collapse to one key.
      System.Text.RegularExpressions.MatchCollection fileMatches = rx.Matches(jsonString);
      Hashtable fileMatchesT = new Hashtable();
      foreach (System.Text.RegularExpressions.Match m in fileMatches)
      {
         string fileName = m.Value;
         if (!fileMatchesT.Contains(fileName))
         {
            fileMatchesT.Add(fileName, fileName);
         }
      }

      // Create a case-insensitive hashtable to account for case-insensitive filesystems such as macos and windows
      Hashtable foundFileNames = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
      // Directories are listed only when there is something to look for. When a name occurs in
      // several directories, the first directory listed is recorded.
      if (fileMatchesT.Count > 0)
      {
         foreach (string path in paths)
         {
            string[] foundFiles = Storage.GetFileNamesList(path);
            if (foundFiles != null)
            {
               foreach (string foundFile in foundFiles)
               {
                  if (!foundFileNames.Contains(foundFile))
                  {
                     foundFileNames.Add(foundFile, path);
                  }
               }
            }
         }
      }

      foreach (DictionaryEntry entry in fileMatchesT)
      {
         string quotedFilename = entry.Key.ToString();
         // Drops the surrounding quotes kept by the regex match, so "\"a.mp3\"" becomes "a.mp3".
         string searchFilename = quotedFilename.Substring(1, quotedFilename.Length - 2);
         if (!foundFileNames.Contains(searchFilename))
         {
            if((WasDownloaded && !isSystem) || verbose)
               Dbg.LogDevWarning("DoAllFilesMatchAtPath missing file: " + searchFilename, "missing file on disk: " + searchFilename, "DoAllFilesMatchAtPath", true);

            // The missing file's URL is always built from the first directory. Names that
            // Settings.IsHttpErrorForAsset reports for the JSON timestamp in assetsMeta[0] are not
            // counted as missing.
            string originUrl = paths[0] + searchFilename;
            if (Common.Settings.IsHttpErrorForAsset(originUrl, assetsMeta[0].remoteTs))
            {
               continue;
            }

            if (list != null)
            {
               list.Add(originUrl);
               allFilesArePresent = false;
            }
            else
            {
               allFilesArePresent = false;
               break;
            }
         }
      }

      return allFilesArePresent;
   }

   public delegate void StringCallback(string str);

   /// <summary>
   /// Answers at once from the cached JSON when there is one. Otherwise the callback runs when
   /// Storage.GetString completes, possibly with null or empty text.
   /// </summary>
   public void GetLessonJson(StringCallback callback)
   {
      if (!string.IsNullOrEmpty(jsonString))
      {
         callback(jsonString);
         return;
      }

      Storage.GetString(jsonPath, (string json, string err) =>
      {
         callback(json);
         return;
      });
   }

   /// <summary>
   /// False when jsonPath is empty or the file is absent. A warning event is sent only for lessons
   /// already marked downloaded.
   /// </summary>
   public bool IsLocalJsonPresent()
   {
      bool res = true;

      if (!string.IsNullOrEmpty(this.jsonPath))
      {
         if (!Storage.FileExists(this.jsonPath))
         {
            if (WasDownloaded)
            {
               Dbg.SendEventOnWarning("missing file on disk", Storage.GetFileName(this.jsonPath), "assets", this.language, this.number, 0, "", CyvibexController.isSandboxExist);
            }
            res = false;
         }
      }
      else
      {
         if (WasDownloaded)
         {
            Dbg.SendEventOnWarning("path not set", "lesson.jsonPath", "assets", this.language, this.number, 0, "", true);
         }
         res = false;
      }
      return res;
   }
   
   public static float timer = -1f;
   public static float timeOnSolveLesson = 0f;

   /// <summary>
   /// Checks one asset type on disk, or all of them with assetsAmount. Synthetic lessons always
   /// pass and LoadAllFromWeb always fails. When list is given, missing file URLs are collected in
   /// it and a single "missing files on disk" event names them.
   /// </summary>
   public bool AreAllFilesForAssetTypePresent(AssetType type, List<string> list, bool verbose = false)
   {
      if (isSynthetic)
      {
         return true;
      }

      if (Common.Settings.LoadAllFromWeb)
      {
         return false;
      }

      bool res = true;
      switch (type)
      {
         case AssetType.jsonFile:
         {
            res = IsLocalJsonPresent();
            // A present file whose text is not cached yet is parsed now; a parse failure counts as
            // missing.
            if (res && string.IsNullOrEmpty(jsonString))
            {
               res = UpdateFromJson(Storage.ReadString(jsonPath));
            }
         }
         break;

         case AssetType.jsonResult:
         {
            // For jsonResult, res becomes false while result data for this lesson is still
            // pending, judged by the listener's image list or by LessonResult.IsNeedDnld.
            if(User.IsDnldValid)
            {
               bool resultsOnDisk = false;
               if(User.isResultsFromListener)
               {
                  string[] images;
                  resultsOnDisk = Models.Results.LessonResult.lessonImgsList.TryGetValue(number, out images) && images != null && images.Length>0;
               }
               else
               {
                  resultsOnDisk = Models.Results.LessonResult.IsNeedDnld(number);
               }
               
               if (resultsOnDisk)
               {
                  res = false;
               }
            }
         }
         break;

         case AssetType.imagesZip:
         case AssetType.imagesLocalizedZip:
         {
            // Image zips are checked only when images are not streamed. The lesson's main image
            // must exist; then raster names in the JSON must be found in rasterImagesPath and SVG
            // names in vectorImagesPath.
            if(downloadMethod != DownloadMethod.filesStreamImages && downloadMethod != DownloadMethod.filesStreamAll)
            {
               if (!this.isSystem && !string.IsNullOrEmpty(Storage.GetFileName(this.imagePath)) && !Storage.FileExists(this.imagePath))
               {
                  if (this.WasDownloaded || verbose)
                  {
                     Debug.LogWarning("Lesson " + this.language + "_" + this.number + " doesn't have image path " + this.imagePath + " needed for current resolution!! Need to redownload.");
                  }

                  res = false;
               }
               
               // If all files exists, no need to search every image file
               if (res && DoAllFilesMatchAtPath(regExImages, new List<string> { rasterImagesPath }, list, verbose) && DoAllFilesMatchAtPath(regExSvg, new List<string> { vectorImagesPath }, list, verbose))
               {
                  res = true;
               }
               else
               {
                  res = false;
               }
            }
         }
         break;

         case AssetType.audiosZip:
         case AssetType.audiosLocalizedZip:
         case AssetType.spineAudiosZip:
         {
            // Audio zips are checked only when audio is not streamed.
            if(downloadMethod != DownloadMethod.filesStreamAudio && downloadMethod != DownloadMethod.filesStreamAll)
            {
               if (res)
               {
                  res = DoAllFilesMatchAtPath(regExAudio, new List<string> { audiosPath }, list, verbose);
               }
            }
         }
         break;

         case AssetType.assetsAmount:
         {
            // The streaming mode picks which names are checked. With images streamed only mp3 is
            // checked; with audio streamed all images are; with neither, everything is. With both
            // streamed nothing is checked and res stays true. All three directories are searched
            // together.
            bool isForImagesStreaming = downloadMethod == DownloadMethod.filesStreamImages || downloadMethod == DownloadMethod.filesStreamAll;
            bool isForAudioStreaming = downloadMethod == DownloadMethod.filesStreamAudio || downloadMethod == DownloadMethod.filesStreamAll;
            
            if(!isForImagesStreaming || !isForAudioStreaming)
            {
               System.Text.RegularExpressions.Regex regex = isForImagesStreaming ? regExAudio : (isForAudioStreaming ? regExAllImages : regExAll);

               if (!isForImagesStreaming && !this.isSystem && !string.IsNullOrEmpty(Storage.GetFileName(this.imagePath)) && !Storage.FileExists(this.imagePath))
               {
                  if (this.WasDownloaded || verbose)
                  {
                     Debug.LogWarning("Lesson " + this.language + "_" + this.number + " doesn't have image path " + this.imagePath + " needed for current resolution!! Need to redownload.");
                  }
                  
                  res = false;
               }
               
               // If all files exists, no need to search every image file
               if (res && DoAllFilesMatchAtPath(regex, new List<string> { rasterImagesPath, vectorImagesPath, audiosPath }, null, verbose))
               {
                  res = true;
               }
               else
               {
                  res = false;
               }
            }
         }
         break;
      }

      if (!res)
      {
         // Reporting only happens when missing names were collected, and only for downloaded
         // non-system lessons or verbose calls. The first missing name identifies the event.
         if (list != null && list.Count > 0)
         {
            if ((WasDownloaded && !isSystem) || verbose)
            {
               string missingFilesStr = "";
               foreach(var f in list)
               {
                  missingFilesStr += Storage.GetFileName(f) + ";";
               }

               string uniqueFileName = Storage.GetFileName(list[0]);

               Dbg.SendEventOnWarning("missing files on disk", uniqueFileName, "assets", this.language, this.number, 0, missingFilesStr, this.WasDownloaded && CyvibexController.isSandboxExist);
            }
         }
      }

      return res;
   }

   /// <summary>
   /// Set after a full successful file check so that later checks can take the short path.
   /// UpdateFromJson resets it when the JSON text changes.
   /// </summary>
   public bool AreAllFilesPresentReturnedTrue = false;
   /// <summary>
   /// Short path: a previous success plus an existing JSON file and main image (or a system lesson)
   /// is accepted without scanning folders. Otherwise the JSON, all assets and, for VELVATIX users,
   /// the results are checked. A failure clears WasDownloaded and persists that.
   /// </summary>
   bool AreAllFilesPresent()
   {
      if (AreAllFilesPresentReturnedTrue && Storage.FileExists(jsonPath))
      {
         if (Storage.FileExists(imagePath) || isSystem)
         {
            return true;
         }
      }

      bool localRes = (AreAllFilesForAssetTypePresent(AssetType.jsonFile, null) && AreAllFilesForAssetTypePresent(AssetType.assetsAmount, null) && (User.IsUserVELVATIX ? AreAllFilesForAssetTypePresent(AssetType.jsonResult, null) : true));

      if (!localRes)
      {
         this.WasDownloaded = false;
         return localRes;
      }
      else
      {
         AreAllFilesPresentReturnedTrue = true;
      }

      return localRes;
   }

   /// <summary>
   /// Does the lesson really downloading (!) now
   /// </summary>
   public bool IsDownloadingNow
   {
      get
      {
         // Web-only mode and synthetic lessons never download, so for them this is always false.
         return !Common.Settings.LoadAllFromWeb && !isSynthetic && DownloadLessonAssetsController.IsDownloading(this);
      }
   }

   /// <summary>
   /// Lesson was at least once downloaded by downloader by `DownloadLessonAssetsController` method 
   /// (only the "json" attribute is checked). For checking the presence of media files, use the `Lesson.IsDownloaded` property instead.
   /// </summary>
   public bool WasDownloaded
   {
      // Web-only mode and synthetic lessons always count as downloaded. Otherwise the persisted
      // per-language list or a past successful full check decides.
      get
      {
         return (Common.Settings.LoadAllFromWeb || isSynthetic || IsAssetsDownloaded || this.AreAllFilesPresentReturnedTrue);
      }

      set
      {
         // In preloaded app mode a false value is ignored, so preloaded lessons stay marked as
         // downloaded.
         if (value || !AppConfig.AppPreloadedMode)
             SetAndSaveAssetsDownloadedForLang(number, Common.Settings.Language, value);
      }
   }

   /// <summary>
   /// Stricter than WasDownloaded: besides the downloaded mark it needs a JSON path, an up-to-date
   /// JSON version (not required in preloaded mode) and every file present. Because &amp;&amp;
   /// binds tighter than ||, web-only mode and synthetic lessons pass without any of these.
   /// </summary>
   public bool IsDownloaded
   {
      get
      {
         return (Common.Settings.LoadAllFromWeb || isSynthetic || IsAssetsDownloaded && jsonPath != null && ((!NeedJsonUpdate || AppConfig.AppPreloadedMode) && AreAllFilesPresent()));
      }
   }

   /// <summary>
   /// Finds the next lesson after lessonIdx, from the start when it is -1. It queues that lesson
   /// when it is not downloaded, or needs a JSON update in preloaded mode, and its result is
   /// neither done nor empty; a pending Y7 download queues it in any case. It also refreshes system
   /// lessons and returns whether a download was queued. Web-only mode returns true at once.
   /// </summary>
   public static bool DownloadNextAvailableLesson(int lessonIdx = -1, bool notDownloaded = false)
   {
      if (Common.Settings.LoadAllFromWeb)
      {
         return true;
      }

      Lesson l = GetNextAvailableLesson(lessonIdx, notDownloaded);

      // Only the unfiltered search from the start records the first available lesson.
      if (lessonIdx == -1 && !notDownloaded && l != null)
      {
         Lesson.firstAvLessonNumber = l.number;
      }

      bool needRunCoroutine = false;
      if (l != null)
      {
         if ((!l.WasDownloaded || AppConfig.AppPreloadedMode && l.NeedJsonUpdate) && !Models.Results.LessonResult.IsDoneOrEmpty(l.number) || l.IsNeedDownloadForY7)
         {
            DownloadLessonAssetsController.AddLessonForDownload(l.number);
            needRunCoroutine = true;
         }
      }

      LoadSystemLessonsFromJson();

      return needRunCoroutine;
   }

   public bool IsNeedDownloadForY7
   {
      get
      {
         // Needs the "enableY7" feature, no stored "y7" value of 1 or more under "l" plus the
         // lesson number, and a y7 list from the lesson JSON.
         return Common.Features.HasFlag("enableY7") && Common.Settings.IntValueForKey("y7", "l" + number, -1) < 1 && imageY7List != null;
      }
   }

   /// <summary>
   /// Coroutine that loops once per real-time second. It looks up the next not-downloaded lesson
   /// after the last one started, and starts its download if needed while fewer than 4 downloads
   /// run. When no lesson is found it asks DownloadNextAvailableLesson to queue one from the start,
   /// and it ends when that queues nothing.
   /// </summary>
   public static IEnumerator PredownloadAllAvailableLessonsIe()
   {
      int curDownloadingLessonIdx = -1;
      // The starting values differ so that the first pass looks up a lesson. After that, a lookup
      // happens only when the position has moved.
      int curDownloadingLessonIdxLast = -2;
      Lesson l = null;

      while (true)
      {
         if (curDownloadingLessonIdx != curDownloadingLessonIdxLast)
         {
            l = Lesson.GetNextAvailableLesson(curDownloadingLessonIdx, true);
            if (l != null)
            {
               curDownloadingLessonIdxLast = curDownloadingLessonIdx;
            }
         }

         if (l != null && DownloadLessonAssetsController.TotalConcurrentDownloads() < 4)
         {
            if (!l.WasDownloaded)
               DownloadLessonAssetsController.InitializeDownload(l);
            curDownloadingLessonIdx = l.index;
         }

         yield return new WaitForSecondsRealtime(1f);

         if (l == null)
         {
            if (!DownloadNextAvailableLesson(-1, true))
            {
               yield break;
            }
            else
            {
               curDownloadingLessonIdx = -1;
            }
         }
      }
   }

   /// <summary>
   /// Developer check over all visible non-system lessons. Each lesson JSON is fetched in turn and
   /// partially parsed, and task titles and subtitles that look like a Bible reference but lack
   /// braces are shown in a dialog. The coroutine waits for each callback before moving on, since
   /// the callback may run later.
   /// </summary>
   public static IEnumerator FindBrokenBiblRefIe()
   {
      List<UnityEngine.GameObject> sunTextsObjs = new List<UnityEngine.GameObject>();
      int lessonCount = 0;

      int lessonCountForTestFinish = 0;
      bool isJsonGetted = false;

      for (int i = 0; i < Lesson.Count; i++)
      {
         Lesson l = Lesson.GetLessonByIndex(i);
         if (l != null && l.IsVisibleAlways && !l.isSystem)
         {
            lessonCount++;
            isJsonGetted = false;
            l.GetLessonJson((string json) =>
            {
               lessonCountForTestFinish++;
               if (!string.IsNullOrEmpty(json))
               {
                  if (l.UpdateFromJson(json, TaskParsing.PartialTaskParsing))
                  {
                     if (l.SomePropertiesOfTasks != null)
                     {
                        foreach (SomeTaskProperties stp in l.SomePropertiesOfTasks)
                        {
                           if (stp.taskId > 0)
                           {
                              AddIfWrongRef(stp.subtitle, stp.taskId);
                              AddIfWrongRef(stp.title, stp.taskId);
                           }
                        }
                     }
                  }
                  else
                  {
                     Debug.LogWarning("Damaged lesson JSON!!");
                  }
               }

               isJsonGetted = true;
            });

            while (!isJsonGetted)
               yield return null;
         }
      }

      yield return null;

      if (sunTextsObjs.Count > 0)
      {
         DialogM.Show(sunTextsObjs, "", "Wrong ref in title, subtitles", new string[1]{ "OK" }, true, true, true);
      }
      else
      {
         DialogM.Show("info", "", "Wrong bibleRef in title, subtitle not found!", new string[1]{ "OK" }, true, false, false);
      }

      // Flags text when a digit stands right before its first colon and the text lacks '{' or '}'.
      // For example, "Luke 2:1" is flagged, while a colon at position 0 is ignored. Each hit
      // becomes a UI text object collected for the dialog.
      void AddIfWrongRef(string text, int taskId)
      {
         if (!string.IsNullOrEmpty(text))
         {
            int idxColon = text.IndexOf(':');
            if (idxColon > 0) // it should not be 0
            {
               if (Char.IsNumber(text.Substring(idxColon - 1, 1)[0]))
               {
                  if (text.IndexOf('{') <= -1 || text.IndexOf('}') <= -1)
                  {
                     ISunText txt = UTextCreate.CreateUiTextGO(CyvibexController.oObjects, "Sub", true);
                     txt.Init(new Vector2(CyvibexController.ScreenWidth * 0.85f, CyvibexController.padding * 3f), 10f, 30f, ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.TextDefault], "", TextAnchor.MiddleCenter, new Vector2(0.5f, 1f));
                     txt.text = text + "   taskId = " + taskId;
                     txt.transf.position = new Vector3(0, 0, -1f);
                     txt.AddBoxCollider();
                     sunTextsObjs.Add(txt.gameObj);
                  }
               }
            }
         }
      }
   }

   /// <summary>
   /// Does nothing in web-only mode; otherwise queues the first available lesson from the start.
   /// </summary>
   public static void DownloadFirstAvailableLesson()
   {
      if (Common.Settings.LoadAllFromWeb)
      {
         return;
      }

      DownloadNextAvailableLesson(-1);
   }

   /// <summary>
   /// Uses this lesson's tag and starts that tag's last lesson, which need not be this lesson.
   /// </summary>
   public void DownloadStickersLesson()
   {
      DownloadFirstStickersLesson(GetTagProp(), false);
   }

   /// <param name="forceNewerJson">True - NewerJson is downloaded; false - NewerJson is downloaded only if necessary. </param>
   public static void DownloadFirstStickersLesson(TagProp tp, bool forceNewerJson = false)
   {
      // Web-only mode needs no download.
      if (Common.Settings.LoadAllFromWeb)
      {
         return;
      }

      // The last lesson of the tag is used. A tag with no lesson indexes starts nothing.
      if (tp.lessonIdxs == null || tp.lessonIdxs.Length == 0)
      {
         return;
      }

      // The last entry of the tag's lessonIdxs is used; for example, [4, 9, 12] selects the lesson
      // at position 12.
      int idx = tp.lessonIdxs.Length - 1;

      Lesson l = Lesson.GetLessonByIndex(tp.lessonIdxs[idx]);

      // The lesson is marked as a stickers scene even when it is already downloaded; only an
      // undownloaded lesson starts a download.
      if (l != null)
         AddStickersLesson(l);

      if (l != null && !l.WasDownloaded)
      {
         DownloadLessonAssetsController.InitializeDownload(l, true, false, DownloadLessonAssetsController.OnLessonDownloadFinished, 3, null, forceNewerJson);
      }
   }

   /// <summary>
   /// Predownloads the next available lesson before current active.
   /// </summary>
   public void PredownloadNextLesson()
   {
      // Uses this lesson's list position, so the lesson that follows it in tag order is queued.
      DownloadNextAvailableLesson(index);
   }

   /// <summary>
   /// Both icon timestamps read slot ICON_IDX. Synthetic lessons have no assetsMeta and report 0.
   /// </summary>
   public ulong RemoteIconVersion
   {
      get
      {
         return !isSynthetic ? assetsMeta[ICON_IDX].remoteTs : 0ul;
      }
   }

   public ulong LocalIconVersion
   {
      get
      {
         return !isSynthetic ? assetsMeta[ICON_IDX].cachedTs : 0ul;
      }
   }

   /// <summary>
   /// The icon needs updating when the remote timestamp is newer. Setting false stores the remote
   /// timestamp as the cached one, which makes the getter false; setting true has no effect.
   /// </summary>
   public bool NeedIconUpdate
   {
      get
      {
         return RemoteIconVersion > LocalIconVersion;
      }
      set
      {
         if (!value && !isSynthetic)
            AssetTypeFullyDownloaded(AssetType.iconFile);
      }
   }

   /// <summary>
   /// True when no version was saved, the saved version differs, or the local JSON file is missing.
   /// It logs a line whenever the version differs.
   /// </summary>
   public bool NeedJsonUpdate
   {
      get
      {
         Models.LessonParts.LessonVersion savedLessonVersion = Common.Settings.SavedVersionForLesson(this);
         bool res = savedLessonVersion == null || !savedLessonVersion.Equals(version);

         if (res)
         {
            Debug.Log("Lesson #" + number + "_" + language + " (v" + version + ") needs JSON update.");
         }

         if (!res)
         {
            res = !IsLocalJsonPresent();
         }

         return res;
      }
   }

   /// <summary>
   /// For example, saved 2.3 and current 2.4: localized assets need updating, while
   /// NeedAssetsUpdate, which compares major only, stays false.
   /// </summary>
   public bool NeedLocalizedAssetsUpdate
   {
      get
      {
         Models.LessonParts.LessonVersion savedLessonVersion = Common.Settings.SavedVersionForLesson(this);
         bool res = savedLessonVersion == null || savedLessonVersion.minor != version.minor || savedLessonVersion.major != version.major;

         if (res)
         {
            Debug.Log("Lesson #" + number + "_" + language + " (v" + version + ") needs localized assets update: " + res + ".");
         }

         return res;
      }
   }

   public bool NeedAssetsUpdate
   {
      get
      {
         Models.LessonParts.LessonVersion savedLessonVersion = Common.Settings.SavedVersionForLesson(this);
         bool res = savedLessonVersion == null || savedLessonVersion.major != version.major;

         string savedLessonVersionStr = savedLessonVersion == null ? "NULL" : savedLessonVersion.ToString();
         if (res)
         {
            Debug.Log("Lesson #" + number + "_" + language + " (v" + version + "!=" + savedLessonVersionStr + ") needs assets update: " + res);
         }

         return res;
      }
   }

   /// <summary>
   /// Always false.
   /// </summary>
   public bool DownloadAllFromWeb
   {
      get
      {
         return false;
      }
   }

   TaskScripts.TaskScript _currentTaskScript;
   public TaskScripts.TaskScript CurrentTaskScript
   {
      get { return _currentTaskScript; }
      set
      {
         _currentTaskScript = value; 
      }
   }

   /// <summary>
   /// Stops the running task script, if one is set, passing true to StopTask.
   /// </summary>
   public void StopCurrentTask()
   {
      TaskScripts.TaskScript script = this.CurrentTaskScript;
      if (script != null)
      {
         script.StopTask(true);
      }
   }

   /// <summary>
   /// Returns null outside 0..TaskCount-1 or before tasks are built, and logs a warning in the
   /// latter case.
   /// </summary>
   public Task GetTaskByIndex(int idx)
   {
      if (tasks == null)
      {
         Dbg.LogWarning("tasks == null  lessons.number = " + number);
      }

      return (idx > -1 && idx < this.TaskCount && tasks != null) ? tasks[idx] : null;
   }
   /// <summary>
   /// Linear search by task id; returns -1 when the id is not found or tasks are not built.
   /// </summary>
   public int GetTaskIdxByTaskId(int taskId)
   {
      int res = -1;
      if (tasks == null)
      {
         Dbg.LogWarning("tasks == null  lessons.number = " + number);
      }
      else
      {
         for (int idx = 0; idx < this.TaskCount; idx++)
         {
            if (tasks[idx].taskId == taskId)
            {
               res = idx;
               break;
            }

         }
      }
      return res;
   }
   /// <summary>
   /// Returns null when no task has the id. While tasks is null, TaskCount is 0 and the loop is
   /// skipped.
   /// </summary>
   public Task GetTaskById(int id)
   {
      Models.Tasks.Task res = null;

      for (int i = 0; i < this.TaskCount; i++)
      {
         if (tasks[i].taskId == id)
         {
            res = tasks[i];
            break;
         }
      }

      return res;
   }

   /// <summary>
   /// True once any task with a result has reached at least FullyViewed status.
   /// </summary>
   public bool isThereViewedTask()
   {
      for (int i = this.TaskCount, j = 0; j < i; j++)
      {
         Task t = this.GetTaskByIndex(j);
         if (t != null && t.HasResult)
         {
            Models.Results.TaskResult r = Models.Results.LessonResult.GetTaskResult(t);
            if(r!=null && r.status >= Models.Results.TaskResult.Status.FullyViewed)
            {
               return true;
            }
         }
      }
      return false;
   }

   /// <summary>
   /// systemLessonsMap maps a lesson number to a published system lesson and is filled by
   /// InitializeLessonsFromJson. systemScene2LessonsMap and systemTaskDic map a scene kind to its
   /// lesson and to a "number/taskId" string; both are rebuilt while system lessons are parsed.
   /// </summary>
   public static Dictionary<int, Lesson> systemLessonsMap = new Dictionary<int, Lesson>();
   public static Dictionary<CyvibexController.SystemLesson, Lesson> systemScene2LessonsMap = new Dictionary<CyvibexController.SystemLesson, Lesson>();
   public static Dictionary<CyvibexController.SystemLesson, string> systemTaskDic = new Dictionary<CyvibexController.SystemLesson, string>();
   /// <summary>
   /// Real-time seconds of the last batch system download; -1 before any batch.
   /// </summary>
   static float lastTimeSysLessonsDownloaded = -1;

   /// <summary>
   /// -1 means no task is current.
   /// </summary>
   private int currentTaskIdx = -1;

   public int GetCurrentTaskIndex()
   {
      return this.currentTaskIdx;
   }

   /// <summary>
   /// Same search as GetTaskIdxByTaskId, but tasks must already be built.
   /// </summary>
   public int GetIndexByTaskNum(int taskNum)
   {
      for (int i = 0; i < this.tasks.Length; i++)
      {
         if (taskNum == this.tasks[i].taskId)
         {
            return i;
         }
      } return -1;
   }

   public void ResetCurrentTask()
   {
      this.currentTaskIdx = -1;
   }

   public void SetTaskByInxAsCurrent(int inxTask)
   {
      this.currentTaskIdx = inxTask;
   }

   public bool IsCurrentTaskFirst()
   {
      return this.currentTaskIdx == 0;
   }

   public bool IsCurrentTaskLast()
   {
      // tasks must already be built.
      return this.currentTaskIdx == this.tasks.Length - 1;
   }

   private static void ClearSystemLessons()
   {
      Lesson.sysLessonsLanguage = "";
      Lesson.systemLessonsMap.Clear();
      Lesson.systemTaskDic.Clear();
      systemScene2LessonsMap.Clear();
   }

   /// <summary>
   /// Loads system lessons from JSON and starts their download if needed.
   /// </summary>
   public static bool LoadSystemLessonsFromJson(bool doDownload = true)
   {
      // If a system download is already running for the same language, this call does nothing and
      // returns false. A running download for another language is cancelled first.
      if (DownloadLessonAssetsController.isSysLessonsDownloadInProgress)
      {
         if (sysLessonsLanguage == Common.Settings.Language)
         {
            return false;
         }
         else
         {
            DownloadLessonAssetsController.CancelAllDownloads(true);
         }
      }
      
      float curTime = Time.realtimeSinceStartup;
      // Re-downloads caused by changed timestamps are held back for 300 seconds after the last
      // batch in the same language. A lesson that is not downloaded is still fetched.
      bool isTooEarly = sysLessonsLanguage == Common.Settings.Language && lastTimeSysLessonsDownloaded >= 0f && curTime - lastTimeSysLessonsDownloaded < 300f;
      sysLessonsLanguage = Common.Settings.Language;

      // The scene maps are cleared here. They are refilled by the UpdateFromJson calls that
      // OnSystemLessonDownloadFinished makes for each downloaded system lesson.
      Lesson.systemTaskDic.Clear();
      systemScene2LessonsMap.Clear();

      if (Lesson.systemLessonsMap.Count == 0)
      {
         return false;
      }

      List<Lesson> systemLessonsToDownload = new List<Lesson>();
      foreach (var kvp in Lesson.systemLessonsMap)
      {
         Lesson l = kvp.Value;
         if (l != null)
         {
            // Possible usecase: on first started Welcome's available - on next start - seems to be offline because server not avaliable - do not download (2) on next app app start 
            ulong tsDiff = l.assetsMeta[0].remoteTs > l.assetsMeta[0].cachedTs ? l.assetsMeta[0].remoteTs - l.assetsMeta[0].cachedTs : l.assetsMeta[0].cachedTs - l.assetsMeta[0].remoteTs;
            // tsDiff is the absolute gap between the remote and cached JSON timestamps. For
            // example, remote 1000 and cached 980 give 20, which is above 12 and triggers a
            // re-download unless isTooEarly. Web platforms always download.
            bool wasDnld = l.IsDownloaded;
            if (!wasDnld || (tsDiff > 12 && !isTooEarly) || Utils.CommonUtils.IsWebPlatform())
            {
               if (doDownload)
                  Dbg.Log("Will dnld sys less " + l.number + ": wasDnld=" + wasDnld + ", tsDiff=" + tsDiff, Color.yellow);
               // Lessons with priority 5 are downloaded alone and finish with isUpdate true; the
               // others go into one batch.
               if (l.downloadPriority == 5)
               {
                  Dbg.Log("Download DefaultMusic less " + l.number + ": wasDnld=" + wasDnld + ", tsDiff=" + tsDiff, Color.yellow);
                  DownloadLessonAssetsController.InitializeDownload(l, true, true, (int num, string lg, bool s, float t) =>
                  {
                     OnSystemLessonDownloadFinished(num, lg, s, true);
                  }, l.downloadPriority);
               }
               else
               {
                  systemLessonsToDownload.Add(l);
               }
            }

            // Lessons already on disk are parsed now, so the scene maps and the default music path
            // exist before any new download finishes.
            if (wasDnld) // Update path to music and other data
               OnSystemLessonDownloadFinished(l.number, l.language, true, CyvibexController.isWebGl);
         }
      }

      if (doDownload && systemLessonsToDownload.Count > 0)
      {
         DownloadLessonAssetsController.StartDownloadingSystemLessons(systemLessonsToDownload, OnSystemLessonDownloadFinished);
         // The throttle time is recorded only when a batch is started.
         lastTimeSysLessonsDownloaded = curTime;
      }

      return true;
   }

   /// <summary>
   /// False when no lesson is registered for the scene; otherwise that lesson's WasDownloaded.
   /// </summary>
   public static bool IsSystemSceneDownloaded(CyvibexController.SystemLesson sceneName)
   {
      if (!systemScene2LessonsMap.ContainsKey(sceneName))
      {
         return false;
      }
      
      return systemScene2LessonsMap[sceneName].WasDownloaded;
   }

   /// <summary>
   /// Ready means the scene was registered from a task and its lesson is downloaded.
   /// </summary>
   public static bool IsSystemSceneReady(CyvibexController.SystemLesson sceneName)
   {
      return systemTaskDic.ContainsKey(sceneName) && IsSystemSceneDownloaded(sceneName);
   }
   
   public static bool IsSystemSceneExist(CyvibexController.SystemLesson sceneName)
   {
      return systemTaskDic.ContainsKey(sceneName);
   }
   
   /// <summary>
   /// Prefers the cached JSON text and reads the file only when none is cached.
   /// </summary>
   public static string GetLocalLessonJson(Lesson lesson)
   {
      // Search json by any source (don't wait local json or sdcard)
      string json = lesson.jsonString;
      if (!string.IsNullOrEmpty(lesson.jsonPath) && Storage.FileExists(lesson.jsonPath) && string.IsNullOrEmpty(json))
      {
         json = Storage.ReadString(lesson.jsonPath);
      }
      
      return json;
   }
   
   /// <summary>
   /// Ignored unless the download succeeded and the lesson is still a known system lesson in the
   /// current language. The JSON is then fully parsed, which registers the lesson's scenes, and
   /// encourage audio and default music are set up.
   /// </summary>
   public static void OnSystemLessonDownloadFinished(int lessonNumber, string lessonLanguage, bool isSuccess, bool isUpdate)
   {
      if (systemLessonsMap.ContainsKey(lessonNumber) && systemLessonsMap[lessonNumber].language == Common.Settings.Language)
      {
         if (isSuccess)
         {
            Lesson l = systemLessonsMap[lessonNumber];
            if (l != null)
            {
               string json = GetLocalLessonJson(l);
               
               if (!string.IsNullOrEmpty(json))
               {
                  l.UpdateFromJson(json, TaskParsing.FullTaskParsing);
                  PreloadSystemLessons(l, isUpdate);
               }
            }
         }
      }
   }

   /// <summary>
   /// Encourage data is loaded when it is not loaded yet or on update, and only from the downloaded
   /// lesson registered for the encourage scene. The task id is read after the slash of the stored
   /// "number/taskId" string: "12/345" yields 345. Default music is set when this lesson is the one
   /// registered for it.
   /// </summary>
   private static void PreloadSystemLessons(Lesson l, bool isUpdate = false)
   {
      if (systemScene2LessonsMap != null)
      {
         if ((!EncourageData.IsLoaded || isUpdate) && systemScene2LessonsMap.ContainsKey(CyvibexController.SystemLesson.EncourageScene) && systemScene2LessonsMap[CyvibexController.SystemLesson.EncourageScene].number == l.number && l.IsDownloaded)
         {
            string taskInfo = systemTaskDic[CyvibexController.SystemLesson.EncourageScene]; // lesson number and task id stored in systemTaskDic dictionary 
            int taskId = int.Parse(taskInfo.Substring(taskInfo.IndexOf('/') + 1));
            EncourageData.SetAudioData(l, taskId);
         }
         
         if (systemScene2LessonsMap.ContainsKey(CyvibexController.SystemLesson.DefaultMusic) && systemScene2LessonsMap[CyvibexController.SystemLesson.DefaultMusic].number == l.number)
         {
            CyvibexController.backgrdMusicController.SetDefaultMusic(l.audiosPath + l.backgroundMusicName, l.lessonTs, isUpdate);
         }
      }
   }

   /// <summary>
   /// Uses the cached JSON text, or else the local file, and returns false when the file is absent.
   /// Only partial task parsing runs, so no Task objects are made.
   /// </summary>
   public bool UpdateFromLocalStorage()
   {
      string jsonB = this.jsonString;
      if (string.IsNullOrEmpty(this.jsonString) && !string.IsNullOrEmpty(this.jsonPath))
      {
         if (!IsLocalJsonPresent())
            return false;
         jsonB = Storage.ReadString(this.jsonPath);
      }
      return UpdateFromJson(jsonB, Lesson.TaskParsing.PartialTaskParsing);
   }

   /// <summary>
   /// Copies one zip's name, size, path and remote timestamp from a multimedia "zip" node into
   /// assetsMeta. Localized types read the "_localized" keys. With a resolution, size and timestamp
   /// come from per-resolution maps: imagesLocalizedZip at "640" reads sizes_localized["640"] and
   /// created_ts_localized["640"]. The audio types pass "" and read the flat keys.
   /// </summary>
   public void UpdateAssetMetaFromJson(JSONNode zipNode, AssetType type, string resolution, string path)
   {
      string localizedSuffix;
      switch (type)
      {
         case AssetType.imagesLocalizedZip:
         case AssetType.audiosLocalizedZip:
            localizedSuffix = "_localized";
            break;
         default:
            localizedSuffix = "";
            break;
      }

      bool resolutionEmpty = string.IsNullOrEmpty(resolution);

      assetsMeta[(int)type].name = zipNode["name" + localizedSuffix].Value;
      assetsMeta[(int)type].size = resolutionEmpty ? zipNode["size" + localizedSuffix].AsInt : zipNode["sizes" + localizedSuffix][resolution].AsInt;
      assetsMeta[(int)type].path = path;
      ulong.TryParse(resolutionEmpty ? zipNode["created_ts" + localizedSuffix].Value : zipNode["created_ts" + localizedSuffix][resolution].Value, out assetsMeta[(int)type].remoteTs);
   }
   
   /// <summary>
   /// Parses the lesson JSON, refreshes the header data, then parses tasks as requested, and
   /// returns false only when parsing yields no object. Unchanged text with NoTaskParsing returns
   /// true at once. Changed text resets AreAllFilesPresentReturnedTrue, so files are checked again.
   /// </summary>
   public bool UpdateFromJson(string lessonJson, TaskParsing taskParsing = TaskParsing.FullTaskParsing)
   {
      bool noChangeJsonString = !string.IsNullOrEmpty(jsonString) && jsonString.Equals(lessonJson);

      if (noChangeJsonString && taskParsing == TaskParsing.NoTaskParsing)
      {
         return true;
      }
      else if (!noChangeJsonString)
      {
         AreAllFilesPresentReturnedTrue = false;
      }

      {
         JSONNode obj = null;
         try
         {
            obj = JSON.Parse(lessonJson);
         }
         catch (System.Exception ex)
         {
            Debug.LogWarning("Error while parsing lesson JSON: “" + ex.Message + "”.");
         }

         if (obj != null)
         {
            // Header fields are rewritten when the text changed, or when tasks are parsed for a
            // non-synthetic lesson. A synthetic lesson parsed again with its own text keeps its
            // header fields.
            if (!noChangeJsonString || (taskParsing != TaskParsing.NoTaskParsing && !isSynthetic))
            {
               jsonString = lessonJson;

               // The "ts" value becomes both lessonTs and the cached JSON timestamp stored in
               // PlayerPrefs.
               JSONNode lVer = obj["ts"];
               if (lVer != null && lVer.Value != null)
               {
                  ulong.TryParse(lVer.Value, out lessonTs);
                  this.assetsMeta[AssetType.jsonFile.AsInt()].cachedTs = lessonTs;
                  StoreCachedTimestamp(AssetType.jsonFile, this.assetsMeta[AssetType.jsonFile.AsInt()].cachedTs);
               }
               
               this.title = obj["title"].Value;
               // A literal "null" title counts as empty.
               this.title = this.title == "null" ? string.Empty : this.title;

               string resolution = Common.Settings.BestResolution;
               var multimediaImagesNode = obj["multimedia"]["images"];

               JSONNode zipImages = multimediaImagesNode["zip"];
               
               JSONNode y7List = obj["y7"];
               if (y7List != null && y7List.IsArray)
               {
                  imageY7List = new string[y7List.AsArray.Count];
                  for (int j = 0; j < y7List.AsArray.Count; j++)
                  {
                     imageY7List[j] = y7List.AsArray[j].Value;
                  }
               }

               // Raster images are stored per resolution under BestResolution. When that path is
               // missing, a 320 folder under the lesson number is used instead.
               rasterImagesPath = multimediaImagesNode["raster"]["paths"][resolution].Value;
               if (string.IsNullOrEmpty(rasterImagesPath))
               {
                  rasterImagesPath = "/lessons/images/raster/" + number + "/320/";
                  Debug.LogWarning("Unable to get raster images path: ");
               }

               vectorImagesPath = multimediaImagesNode["vector"]["path"].Value;
               if (string.IsNullOrEmpty(vectorImagesPath))
               {
                  Debug.LogWarning("Unable to get vector images path: ");
               }

               var multimediaAudiosNode = obj["multimedia"]["audio"];

               JSONNode zipAudios = multimediaAudiosNode["zip"];

               audiosPath = multimediaAudiosNode["path"].Value;
               // "basename (with extension): example - music_caprice_no_24.mp3"
               var backgroundMusicNameStr = obj["bg_audio"][Utils.CommonUtils.GetAudioFormatExtension()].Value;
               backgroundMusicName = !string.IsNullOrEmpty(backgroundMusicNameStr) ? backgroundMusicNameStr : string.Empty;

               // A lesson flagged "default_music" registers itself for the DefaultMusic scene with
               // no task id; only the first such lesson is kept.
               if (obj["additional_data"]["default_music"].AsBool)
               {
                  CyvibexController.SystemLesson tmp = CyvibexController.SystemLesson.DefaultMusic;
                  if (!systemTaskDic.ContainsKey(tmp))
                  {
                     systemTaskDic.Add(tmp, number + "/");
                     systemScene2LessonsMap.Add(tmp, this);
                  }
               }

               if (obj["additional_data"]["stickers_scene"] != null && obj["additional_data"]["stickers_scene"].AsBool)
               {
                  AddStickersLesson(this);
               }

               if (obj["additional_data"]["timer"] != null)
               {
                  this.timerDefault = obj["additional_data"]["timer"].AsInt;
               }

               if (obj["additional_data"]["task_in_row_reward"] != null)
               {
                  this.allowTaskInRowReward = obj["additional_data"]["task_in_row_reward"].AsBool;
               }

               // "additional_data.quiz" takes precedence over the root "quiz". Quiz mode also
               // turns on the task-in-row reward.
               if (obj["additional_data"]["quiz"] != null)
               {
                  this.quizMode = obj["additional_data"]["quiz"].AsBool;
               }
               else
               {
                  // quiz flag should be at root of JSON (taken at MainMenu) and at "additional_data" (taken at GamePage) 
                  if (obj["quiz"] != null)
                  {
                     this.quizMode = obj["quiz"].AsBool;
                  }
               }

               if (this.quizMode)
               {
                  this.allowTaskInRowReward = true;
               }

               // The image zips read per-resolution entries, while the audio zips use flat keys.
               UpdateAssetMetaFromJson(zipImages, AssetType.imagesZip, resolution, rasterImagesPath);
               UpdateAssetMetaFromJson(zipImages, AssetType.imagesLocalizedZip, resolution, rasterImagesPath);
               UpdateAssetMetaFromJson(zipAudios, AssetType.audiosLocalizedZip, "", audiosPath);
               UpdateAssetMetaFromJson(zipAudios, AssetType.audiosZip, "", audiosPath);

               // Spine audio uses root-level keys and shares the audio path.
               var spineAudioZipStr = obj["spine_audio_zip"].Value;
               if (!string.IsNullOrEmpty(spineAudioZipStr))
               {
                  AssetType type = AssetType.spineAudiosZip;
                  assetsMeta[type.AsInt()].name = spineAudioZipStr;
                  assetsMeta[type.AsInt()].size = obj["spine_audio_zip_size"].AsInt;
                  assetsMeta[type.AsInt()].path = audiosPath;
                  ulong.TryParse(obj["spine_audio_zip_ts"].Value, out assetsMeta[type.AsInt()].remoteTs);
               }

               // Each entry's array holds the timestamp at index 1; a value that does not parse
               // stores 0.
               JSONNode audioList = zipAudios["content"];
               if (!audioList.IsNull && audioList.IsObject)
               {
                  musicSceneAudiosTs = new System.Collections.Hashtable();
                  foreach (var node in audioList.AsObject)
                  {
                     if (!string.IsNullOrEmpty(node.Key) && node.Value.IsArray)
                     {
                        ulong val = 0;
                        ulong.TryParse(node.Value.AsArray[1].Value, out val);
                        musicSceneAudiosTs.Add(node.Key, val);
                     }
                  }
               }

               // The main lesson image is resolved inside the raster folder, and the file checks
               // later require it on disk.
               if (!string.IsNullOrEmpty(obj["image"]["raster"].Value))
               {
                  imagePath = rasterImagesPath + obj["image"]["raster"].Value;
               }

               var voiceoverNode = obj["voiceover"];
               if (voiceoverNode != null && !voiceoverNode.IsNull)
               {
                  string ext = Utils.CommonUtils.GetAudioFormatExtension();
                  if (voiceoverNode[ext] != null && !voiceoverNode[ext].IsNull)
                  {
                     voiceoverAudioPath = audiosPath + voiceoverNode[ext].Value;
                  }
               }

               string textStyleStr = obj["text_style"].Value;
               if (!string.IsNullOrEmpty(textStyleStr))
               {
                  switch (textStyleStr)
                  {
                     case "light":
                     {
                        this.textStyle = InfoStyle.Light;
                        break;
                     }
                     case "dark":
                     {
                        this.textStyle = InfoStyle.Dark;
                        break;
                     }
                  }
               }

               titleColorHex = (!obj["title_color"].IsNull) ? obj["title_color"].Value : "";
               subtitle = (!obj["subtitle"].IsNull) ? obj["subtitle"].Value : "";
               subtitleColorHex = (!obj["subtitle_color"].IsNull) ? obj["subtitle_color"].Value : "";
               string titleBgColor = (!obj["title_bg_color"].IsNull) ? obj["title_bg_color"].Value : "";

               // An empty title background colour becomes Color.clear.
               titleBgdColor = !string.IsNullOrEmpty(titleBgColor) ? Utils.ColorUtils.HexToColor(titleBgColor) : Color.clear;
               overlayStartColorHex = (!obj["overlay_start"].IsNull) ? obj["overlay_start"].Value : "";
               overlayEndtColorHex = (!obj["overlay_end"].IsNull) ? obj["overlay_end"].Value : "";

               string starStyleStr = obj["star_style"].Value;

               if (!string.IsNullOrEmpty(starStyleStr))
               {
                  switch (starStyleStr)
                  {
                     case "light":
                        {
                           this.starStyle = InfoStyle.Light;
                           break;
                        }
                     case "dark":
                        {
                           this.starStyle = InfoStyle.Dark;
                           break;
                        }
                  }
               }

               if (obj["completion_order"] != null)
               {
                  if (obj["completion_order"].Value == "any")
                  {
                     this.completionOreder = CompletionOrder.AnyTask;
                  }
                  else
                  {
                     this.completionOreder = CompletionOrder.TaskByTask;
                  }
               }
            }

            if (taskParsing != TaskParsing.NoTaskParsing)
            {
               // Task parsing runs even when the header was skipped, so unchanged text can still
               // build tasks.
               UpdateTasksFromJson(obj, taskParsing);
            }
         }
         else
         {
            return false;
         }
      }

      return true;
   }

   public string SpineAudioZipName
   {
      get
      {
         AssetType type = AssetType.spineAudiosZip;
         var res = assetsMeta[type.AsInt()].name;
         return res ?? string.Empty;
      }
   }

   /// <summary>
   /// Builds task data in two passes. The first fills somePropertiesOfTasks for every JSON task:
   /// version checks, level visibility, optional flag, type and cant-read handling.
   /// PartialTaskParsing stops there. The second pass registers system scenes, creates Task objects
   /// by reflection and, when enabled, prepends a Bible text task. Nothing is parsed while the app
   /// is below the lesson's minimum version.
   /// </summary>
   void UpdateTasksFromJson(JSONNode obj, TaskParsing taskParsing)
   {
      if (!IsMinAppVersionSuitable)
         return;

      if (taskParsing == TaskParsing.FullTaskParsing)
      {
         JSONNode bible = obj["bible"];
         if (bible != null)
         {
            // Outside English and Russian, the lesson's "default_version" is preferred. Otherwise,
            // or when it is missing, the user's translation setting is used.
            string bibleVersion = null;
            string lang = Common.Settings.Language;
            if (lang != "en" && lang != "ru")
            {
               if (bible["default_version"] != null)
               {
                  bibleVersion = bible["default_version"].Value;
               }
            }
            if (bibleVersion == null)
            {
               bibleVersion = Common.Settings.BibleTranslation;
            }

            JSONNode keyVersesNode = obj["bible"]["key_verses"];
            if (keyVersesNode != null && keyVersesNode.IsArray)
            {
               this.keyVerses = new Models.Bible.BibleVerse[keyVersesNode.AsArray.Count];
               for (int i = 0; i < this.keyVerses.Length; i++)
               {
                  this.keyVerses[i] = new Models.Bible.BibleVerse();
                  this.keyVerses[i].UpdateFromJson(keyVersesNode.AsArray[i], bibleVersion);
               }
            }

            JSONNode bibleTextsNode = obj["bible"]["bible_texts"];
            // Lessons without "bible_texts" list their verses under "verses_to_read".
            if (bibleTextsNode == null)
            {
               bibleTextsNode = bible["verses_to_read"];
            }

            if (bibleTextsNode != null && bibleTextsNode.IsArray)
            {
               this.bibleTexts = new Models.Bible.BibleVerse[bibleTextsNode.AsArray.Count];
               for (int i = 0; i < this.bibleTexts.Length; i++)
               {
                  this.bibleTexts[i] = new Models.Bible.BibleVerse();
                  this.bibleTexts[i].UpdateFromJson(bibleTextsNode.AsArray[i], bibleVersion);
               }
            }
         }

         JSONNode showBibleVerseIdNode = obj["show_bible_verse_id"];
         if (showBibleVerseIdNode != null && showBibleVerseIdNode.IsNumber)
         {
            _forceShowBibleTextId = showBibleVerseIdNode.AsInt;
         }
         else if (User.IsShowBiblePanel && !Common.Features.HasFlag("firstTaskIsBibleText"))
         {
            _forceShowBibleTextId = 0;
         }
      }

      JSONNode tasksNode = obj["tasks"];
      if (tasksNode == null || !tasksNode.IsArray)
      {
         return;
      }

      // Every tag of every task is collected once to find the lesson's level range.
      Hashtable tags = new Hashtable();
      for (int i = 0; i < tasksNode.AsArray.Count; i++)
      {
         JSONNode tagArray = tasksNode.AsArray[i]["tags"];
         if (tagArray != null && tagArray.IsArray)
         {
            for (int j = 0; j < tagArray.AsArray.Count; j++)
            {
               string str = tagArray.AsArray[j].Value;

               if (!tags.ContainsKey(str))
               {
                  tags.Add(str, str);
               }
            }
         }
      }

      // levelTag is the highest "level-N" tag present, or 77 when there is none. levelTagMax is
      // the lowest one present, or 0 when there is none.
      int levelTag = 77;
      int levelTagMax = 0;

      for (int i = Common.Features.difficultyLevels - 1; i >= 0; i--)
      {
         if (tags.ContainsKey("level-" + i))
         {
            levelTag = i;
            break;
         }
      }

      for (int i = 0; i < Common.Features.difficultyLevels; i++)
      {
         if (tags.ContainsKey("level-" + i))
         {
            levelTagMax = i;
            break;
         }
      }

      // levelsToInclude holds the level tag (or "all" at the universal level), its "-opt" variant,
      // and in developer mode also "level-dev".
      string[] levelsToInclude = new string[Common.Settings.DeveloperMode ? 3 : 2];
      string[] optTags = new string[1];
      // Clamps the user's difficulty into the lesson's level range. With tags level-1 and level-3,
      // user level 2 gives "level-2", user 0 gives "level-1" and user 4 gives "level-3". A lesson
      // without level tags keeps the user's level.
      int levelTag1 = Mathf.Max(levelTagMax, Mathf.Min(levelTag, Common.Settings.LevelOfDifficulty));
      string levelTagStr = "level-" + levelTag1;
      levelsToInclude[0] = Common.Settings.IsUniversalLevel ? "all" : levelTagStr;
      levelsToInclude[1] = levelTagStr + "-opt";
      optTags[0] = levelsToInclude[1];
      if (Common.Settings.DeveloperMode)
      {
         levelsToInclude[2] = "level-" + "dev";
      }

      string[] tl = new string[tasksNode.AsArray.Count];

      somePropertiesOfTasks =  new SomeTaskProperties[tasksNode.AsArray.Count];
      
      var isOptionalTaskS = new List<bool>();
      bool[] visibleTasks = new bool[tasksNode.AsArray.Count];
      bool[] cantReadTasks = new bool[tasksNode.AsArray.Count];
      for (int taskIdx = 0; taskIdx < tasksNode.AsArray.Count; taskIdx++)
      {
         JSONNode tagArray = tasksNode.AsArray[taskIdx]["tags"];

         JSONNode minAppVersionNode = tasksNode.AsArray[taskIdx]["min_app_version"];
         string minApiVersionStr = minAppVersionNode != null && minAppVersionNode.IsString ? minAppVersionNode.Value : string.Empty;
         Version _minAppVersion;
         Version ver = Version.TryParse(Common.Settings.APP_VERSION, out _minAppVersion) ? _minAppVersion : null;
         bool isVersionValid = true;
         if (!string.IsNullOrEmpty(minApiVersionStr))
         {
            Version _apiMinAppVersion;
            Version verApi = Version.TryParse(minApiVersionStr, out _apiMinAppVersion) ? _apiMinAppVersion : null;
            isVersionValid = ver.CompareTo(verApi) >= 0;
         }

         // Max version
         JSONNode maxAppVersionNodeNode = tasksNode.AsArray[taskIdx]["max_app_version"];
         string maxApiVersionStr = maxAppVersionNodeNode != null && maxAppVersionNodeNode.IsString ? maxAppVersionNodeNode.Value : string.Empty;
         if (!string.IsNullOrEmpty(maxApiVersionStr))
         {
            Version _apiMaxAppVersion;
            Version verApi = Version.TryParse(maxApiVersionStr, out _apiMaxAppVersion) ? _apiMaxAppVersion : null;
            isVersionValid &= (ver.CompareTo(verApi) <= 0);
         }
         
         int taskId = tasksNode.AsArray[taskIdx]["id"].AsInt;

         // Without tags, only the version decides visibility. With tags, the task also needs a
         // matching level tag unless the universal level is on.
         visibleTasks[taskIdx] = isVersionValid;
         bool isTaksOptional = false;
         if (tagArray != null && tagArray.IsArray)
         {
            visibleTasks[taskIdx] = false;
            if (isVersionValid)
            {
               if (levelsToInclude[0] == "all")
               {
                  visibleTasks[taskIdx] = true;
               }
               else
               {
                  for (int j = 0; j < tagArray.AsArray.Count; j++)
                  {
                     string tag = tagArray.AsArray[j].Value;
                     for (int i = 0; i < levelsToInclude.Length; i++)
                     {
                        if (tag == levelsToInclude[i])
                        {
                           visibleTasks[taskIdx] = true;
                           break;
                        }
                     }

                     // Tasks tagged "-opt" count as optional only when the bonus panel feature is
                     // enabled.
                     for (int i = 0; i < optTags.Length; i++)
                     {
                        if (tag == optTags[i])
                        {
                           if (Common.Features.showBonusPanel)
                           {
                              isTaksOptional = true;
                           }
                        }
                     }
                  }
               }

               // Builds the "N;" list of levels the task belongs to from the single digit after
               // the first hyphen of each tag: "level-2" and "level-2-opt" both add "2;". A tag at
               // the lesson's highest level also adds each higher level, so with 5 difficulty
               // levels and levelTag 3, "level-3" gives "3;4;".
               for (int j = 0; j < tagArray.AsArray.Count; j++)
               {
                  string tag = tagArray.AsArray[j].Value;
                  int tempTagLevel;

                  int idxMinus = tag.IndexOf('-');
                  if (int.TryParse(tag.Substring(idxMinus + 1, 1), out tempTagLevel))
                  {
                     tl[taskIdx] += tempTagLevel + ";";
                     int taskLevelsAhead = Common.Features.difficultyLevels - 1 - levelTag;
                     if (taskLevelsAhead > 0 && tempTagLevel == levelTag)
                     {
                        for (int k = 0; k < taskLevelsAhead; k++)
                        {
                           tl[taskIdx] += (tempTagLevel + k + 1) + ";";
                        }
                     }
                  }
               }
            }
         }
         else if (isVersionValid)
         {
            // No tasks level
            for (int z = 0; z < Common.Features.difficultyLevelsWithUniversal; z++)
            {
               // Untagged tasks belong to every level, for example "0;1;2;3;4;5;" for six levels
               // including the universal one.
               tl[taskIdx] += z + ";";
            }
         }

         isOptionalTaskS.Add(isTaksOptional);
         if (isTaksOptional)
         {
            this.isOptionalTasks = true;
         }

         // SomeTaskProperties is a struct, so this copy is filled in and written back at the end
         // of the iteration.
         SomeTaskProperties sparam = somePropertiesOfTasks[taskIdx];
         JSONNode taskNode = tasksNode.AsArray[taskIdx];
         sparam.taskId = taskId;
         if (Common.Settings.DeveloperMode)
         {
            sparam.subtitle = taskNode["data"]["subtitle"].Value;
            sparam.title = taskNode["data"]["title"].Value;
         }

         sparam.points = taskNode["points"].AsInt;
         sparam.belongsToGroupId = taskNode["group_task_id"] != null ? taskNode["group_task_id"].AsInt : -1;
         var taskNodeAdditionalDataNode = taskNode["additional_data"];
         sparam.isResultHidden = taskNodeAdditionalDataNode != null && taskNodeAdditionalDataNode["result_hidden"] != null ? taskNodeAdditionalDataNode["result_hidden"].AsBool : false;
         sparam.taskLevels = tl[taskIdx];
         sparam.taskIsOptional = isOptionalTaskS[taskIdx];
         sparam.isVisible = visibleTasks[taskIdx];
         sparam.isVersionValid = isVersionValid;
         if (!string.IsNullOrEmpty(taskNode["flow"].Value))
         {
            switch (taskNode["flow"].Value)
            {
               case "preroll":
               {
                  sparam.flow = Task.Flow.Preroll;
                  break;
               }
               case "postroll":
               {
                  sparam.flow = Task.Flow.Postroll;
                  break;
               }
               default:
               {
                  sparam.flow = Task.Flow.Normal;
                  break;
               }
            }
         }
         else
         {
            sparam.flow = Task.Flow.Normal;
         }

         String type = taskNode["type"].Value;

         // Story animations without a view, and slideshows, in a Bible-time course give no points
         // and are flagged as Bible-time camera tasks.
         if ((type == "animated_story" && String.IsNullOrEmpty(taskNode["data"]["view"].Value) || type == "slideshow") && !String.IsNullOrEmpty(this.btCourse))
         {
            sparam.points = 0;
            sparam.isBibleTimeCam = true;
         }

         // A task_type that names a known task class replaces the JSON type; unknown names are
         // only logged.
         string taskAdditionalType = taskNode["additional_data"]["task_type"].Value;
         if (!string.IsNullOrEmpty(taskAdditionalType))
         {
            if(Task.GetTypeFromString(taskAdditionalType, false) != null)
            {
               type = taskAdditionalType;
            }
            else
            {
               Dbg.LogWarning("Not exist Task with additional 'task_type' : " + taskAdditionalType);
            }
         }
         sparam.type = Task.LegacyTaskRenaming(type);

         // Hide tasks that need reading if the "cant_read" flag is set
         bool parseCantRead = false;
         // "additional_data.cant_read" overrides the top-level flag when both are present.
         if (taskNode["cant_read"] != null)
         {
            parseCantRead = taskNode["cant_read"].AsBool;
         }
         if (taskNode["additional_data"]["cant_read"] != null)
         {
            parseCantRead = taskNode["additional_data"]["cant_read"].AsBool;
         }

         bool forceDisableNotReadTasks = Common.Settings.HasFlag("cant_read");
         // Applies only below difficulty 1. With the "cant_read" setting on, only tasks whose type
         // or flag marks them as cant-read stay visible, and they keep the Normal mode flag. With
         // it off, visibility is unchanged, but every visible task is marked in cantReadTasks and
         // later loses the Normal mode flag.
         if (Common.Settings.LevelOfDifficulty < 1) // parse these tasks only with young ages
         {
            bool hideReadTask = (Task.CantReadType(sparam.type) || parseCantRead) && forceDisableNotReadTasks;
            cantReadTasks[taskIdx] = visibleTasks[taskIdx] && !hideReadTask;
            visibleTasks[taskIdx] = visibleTasks[taskIdx] && (hideReadTask || !forceDisableNotReadTasks);
            sparam.isVisible = visibleTasks[taskIdx];
         }

         somePropertiesOfTasks[taskIdx] = sparam;
      }

      // Partial parsing ends here and leaves tasks as they were.
      if (taskParsing == TaskParsing.PartialTaskParsing)
      {
         return;
      }

      // The three tables keep the first scene task per numeric tag for music, story and video
      // scenes.
      var tasksList = new List<Task>();
      Hashtable sceneToTaskIdMusicList = new Hashtable();
      Hashtable sceneToTaskIdStoryList = new Hashtable();
      Hashtable sceneToTaskIdVideoList = new Hashtable();
      for (int taskIdx = 0; taskIdx < tasksNode.AsArray.Count; taskIdx++)
      {
         Task task = null;

         JSONNode taskNode = tasksNode.AsArray[taskIdx];
         String taskType = Task.LegacyTaskRenaming(somePropertiesOfTasks[taskIdx].type);
         int taskId = -1;
         taskId = taskNode["id"].AsInt;

         JSONNode additionalDataNode = taskNode["additional_data"];

         bool sceneTaskIsMusic = false;
         bool sceneTaskIsStory = false;
         bool sceneTaskIsVideo = false;
         int storyTag = 0;
         int musicTag = 0;
         int videoTag = 0;

         if (additionalDataNode != null)
         {
            CyvibexController.SystemLesson sceneType = CyvibexController.SystemLesson.None;
            JSONNode tmp = additionalDataNode["type"];
            if (tmp != null)
            {
               // Which value marks the encourage scene depends on AppConfig.EncourageNewMode.
               if (tmp.Value == (AppConfig.EncourageNewMode ? "encourage_data" : "encourage_scene"))
               {
                  sceneType = CyvibexController.SystemLesson.EncourageScene;
               }
            }

            // The checks run in sequence, so when several match, the last one decides the scene
            // type.
            if (tmp != null && tmp.Value == "share_scene")
            {
               sceneType = CyvibexController.SystemLesson.ShareScene;
            }

            if (tmp != null && tmp.Value == "rate_scene")
            {
               sceneType = CyvibexController.SystemLesson.RateScene;
            }

            if (tmp != null && tmp.Value == "welcome_scene")
            {
               sceneType = CyvibexController.SystemLesson.WelcomeScene;
            }

            if (tmp != null && tmp.Value == "notify_scene")
            {
               sceneType = CyvibexController.SystemLesson.NotifyScene;
            }

            if (tmp != null && tmp.Value == "paper_scene")
            {
               sceneType = CyvibexController.SystemLesson.PaperScene;
            }

            // A numeric suffix after "story_scene" picks the group, so "story_scene_3" gives
            // storyTag 3; without a suffix the tag stays 0. The music and video checks below parse
            // their suffix the same way, and "music_default" also counts as a music scene, with
            // tag 0.
            if (tmp != null && tmp.Value.IndexOf("story_scene") > -1)
            {
               int idxU = tmp.Value.IndexOf('_', "story_scene".Length);
               if (idxU > -1 && idxU < tmp.Value.Length - 1)
               {
                  string num = tmp.Value.Substring(idxU + 1);
                  if (!string.IsNullOrEmpty(num))
                  {
                     int.TryParse(num, out storyTag);
                  }
               }

               sceneType = CyvibexController.SystemLesson.StoryScene;
               sceneTaskIsStory = true;
            }
            
            if (tmp != null && (tmp.Value.IndexOf("music_scene") > -1 || tmp.Value.IndexOf("music_default") > -1))
            {
               int idxU = tmp.Value.IndexOf('_', "music_scene".Length);
               if (idxU > -1 && idxU < tmp.Value.Length - 1)
               {
                  string num = tmp.Value.Substring(idxU + 1);
                  if (!string.IsNullOrEmpty(num))
                  {
                     int.TryParse(num, out musicTag);
                  }
               }

               sceneType = CyvibexController.SystemLesson.MusicScene;
               sceneTaskIsMusic = true;
            }
            
            if (tmp != null && tmp.Value.IndexOf("video_scene") > -1)
            {
               int idxU = tmp.Value.IndexOf('_', "video_scene".Length);
               if (idxU > -1 && idxU < tmp.Value.Length - 1)
               {
                  string num = tmp.Value.Substring(idxU + 1);
                  if (!string.IsNullOrEmpty(num))
                  {
                     int.TryParse(num, out videoTag);
                  }
               }
               
               sceneType = CyvibexController.SystemLesson.VideoScene;
               sceneTaskIsVideo = true;
            }

            if (tmp != null && tmp.Value == "lab_scene")
            {
               sceneType = CyvibexController.SystemLesson.LabScene;
            }
            
            if (tmp != null && tmp.Value == "shop_scene")
            {
               sceneType = CyvibexController.SystemLesson.Shop;
            }

            if (tmp != null && tmp.Value == "wizard_scene")
            {
               sceneType = CyvibexController.SystemLesson.WizardScene;
            }
            
            if (tmp != null && tmp.Value == "user_info")
            {
               sceneType = CyvibexController.SystemLesson.UserInfo;
            }

            if (sceneType != CyvibexController.SystemLesson.None)
            {
               // Only the first task of each scene type is registered, stored as "number/taskId".
               if (!systemTaskDic.ContainsKey(sceneType))
               {
                  systemTaskDic.Add(sceneType, number + "/" + taskId);
                  systemScene2LessonsMap.Add(sceneType, this);
               }
            }
         }

         try
         {
            if (task == null)
            {
               // The snake_case type is turned into camel case and resolved to a Task subclass. An
               // unknown type throws and lands in the catch below.
               string taskTypeCamel = Utils.TextUtils.ToCamelCase(taskType);
               var type = Task.GetTypeFromString(taskTypeCamel, true);
               if (type != null)
               {
                  task = (Task)Activator.CreateInstance(type);
               }
               else
               {
                  throw new Exception("taskType = null , typeStr = " + taskTypeCamel);
               }
            }

            task.lesson = this;

            task.syLesson = this;

            // Tasks copied into synthetic lessons carry "original_lesson_id", so task.lesson
            // points to the source lesson for media paths while syLesson stays on this lesson.
            if (taskNode["original_lesson_id"] != null)
            {
               task.lesson = Lesson.GetLessonByNumber(taskNode["original_lesson_id"].AsInt);
            }

            if (taskNode["show_hand_helper"] != null && !taskNode["show_hand_helper"].IsNull)
            {
               task.isShowHandHelper = taskNode["show_hand_helper"].AsBool;
            }
            else
            {
               task.isShowHandHelper = false;
            }
            
            if (taskNode["goto_task_id"] != null)
            {
               task.gotoTaskId = taskNode["goto_task_id"].AsInt;
            }

            if (taskNode["group_task_id"] != null)
            {
               task.belongsToGroupId = taskNode["group_task_id"].AsInt;
            }

            if (taskNode["no_congrats"].IsBoolean)
            {
               task.noCongrats = taskNode["no_congrats"];
            }

            task.taskId = taskId;
            task.type = taskType;

            // Only tasks of non-system lessons get an MD5 hash of their JSON.
            if (!isSystem)
            {
               task.jsonHash = Utils.TextUtils.CreateHashMD5(taskNode.ToString());
            }

            task.isVisible = visibleTasks[taskIdx];
            // Tasks marked in cantReadTasks lose the Normal mode flag; every other task has it
            // set.
            task.Mode = cantReadTasks[taskIdx] ? task.Mode & ~Task.ModeFlag.Normal : task.Mode | Task.ModeFlag.Normal;
            task.isOptional = isOptionalTaskS[taskIdx];
            task.taskLvls = tl[taskIdx];
            task.isVersionValid = somePropertiesOfTasks[taskIdx].isVersionValid;

            JSONNode data = taskNode["data"];
            string view = data.IsNull ? String.Empty : data["view"].Value;
            task.isAnimatedStory = (taskType == "animated_story" && string.IsNullOrEmpty(view)) ? true : false;

            if (task.isAnimatedStory || taskType == "video")
            {
               task.hidenBiblePanelIcon = true;
               task.notShowDonePanelIfDone = true;

               if (taskType == "video")
               {
                  task.forceDisableBiblePanel = true;
               }
            }
            
            task.UpdateFromJson(taskNode);
            task.UpdateAudioFromJson(taskNode);
            task.UpdateEventsFromJson(taskNode);
            task.points = somePropertiesOfTasks[taskIdx].points;
            JSONNode additionalPoints = taskNode["additional_points"];
            if (additionalPoints != null)
            {
               task.additionalPoints = additionalPoints.AsInt;
            }
            if (taskNode["flow_immediate"] != null)
            {
               task.AutoForwardWhenDone = taskNode["flow_immediate"].AsBool;
            }

            if (taskNode["share_background"] != null)
            {
               task.shareBackground = taskNode["share_background"].AsBool;
            }

            if (taskNode["version"] != null)
            {
               task.version = new Models.LessonParts.LessonVersion(taskNode["version"].Value, " taskId = " + task.taskId);
            }
            task.flow = somePropertiesOfTasks[taskIdx].flow;
            // A thumbnail is shown for scoring tasks and for normal-flow Bible-time camera tasks.
            task.isHasThumbnail = somePropertiesOfTasks[taskIdx].points > 0 || somePropertiesOfTasks[taskIdx].isBibleTimeCam && task.flow == Task.Flow.Normal;
            {
               try
               {
                  if (data != null && !data.IsNull)
                  {
                     task.backgroundImage = new BackgroundImage();

                     JSONNode bgImageNode = data["background_image"];
                     if (bgImageNode != null && !bgImageNode.IsNull)
                     {
                        string bgPath = bgImageNode["background"]["image"]["raster"].Value;
                        if (!string.IsNullOrEmpty(bgPath))
                        {
                           // Uses task.lesson, so synthetic tasks resolve background images in
                           // their source lesson's raster folder. A shared background is
                           // remembered on this lesson, and the last such task wins.
                           task.backgroundImage.bgPath = task.lesson.rasterImagesPath + bgPath;
                           if (task.shareBackground)
                           {
                              sharedBgImagePath = task.backgroundImage.bgPath;
                           }
                        }

                        if (!string.IsNullOrEmpty(bgImageNode["anchor"].Value))
                        {
                           task.backgroundImage.anchor = bgImageNode["anchor"].Value;
                        }

                        if (!string.IsNullOrEmpty(bgImageNode["fit"].Value))
                        {
                           task.backgroundImage.fit = bgImageNode["fit"].Value;
                        }
                     }

                     if (taskType == "choose_answers")
                     {
                        // it uses css style: background: url({{data.image.raster}}) no-repeat; background-size:cover; background-position:center;
                        string backImage = data["image"]["raster"].Value;
                        // Only the positioned_buttons view uses data.image as its background.
                        if (!string.IsNullOrEmpty(backImage) && view == "positioned_buttons")
                        {
                           task.backgroundImage.bgPath = task.lesson.rasterImagesPath + backImage;
                        }
                     }
                  }
               }
               catch (System.Exception be)
               {
                  Debug.LogWarning("Exception while processing background image: " + be.Message + ".");
               }
            }

            // Scene tasks are cast to TaskChooseAnswers. The first task of each tag stays in the
            // table, and a later task with the same tag hands its MusicSceneDataset to that first
            // task. Both tasks still go into the task list.
            if (sceneTaskIsMusic)
            {
               TaskChooseAnswers sceneTask = (TaskChooseAnswers)task;
               if (!sceneToTaskIdMusicList.Contains(musicTag))
               {
                  sceneToTaskIdMusicList.Add(musicTag, sceneTask);
               }
               else
               {
                  ((TaskChooseAnswers)sceneToTaskIdMusicList[musicTag]).MusicSceneDataset = sceneTask.MusicSceneDataset;
               }
            }
            else if (sceneTaskIsStory)
            {
               TaskChooseAnswers sceneTask = (TaskChooseAnswers)task;
               if (!sceneToTaskIdStoryList.Contains(storyTag))
               {
                  sceneToTaskIdStoryList.Add(storyTag, sceneTask);
               }
               else
               {
                  ((TaskChooseAnswers)sceneToTaskIdStoryList[storyTag]).MusicSceneDataset = sceneTask.MusicSceneDataset;
               }
            }
            else if (sceneTaskIsVideo)
            {
               TaskChooseAnswers sceneTask = (TaskChooseAnswers)task;
               if (!sceneToTaskIdVideoList.Contains(videoTag))
               {
                  sceneToTaskIdVideoList.Add(videoTag, sceneTask);
               }
               else
               {
                  ((TaskChooseAnswers)sceneToTaskIdVideoList[videoTag]).MusicSceneDataset = sceneTask.MusicSceneDataset;
               }
            }
         }
         catch (System.Exception be)
         {
            // Any failure while building a task yields a TaskError that carries the message and
            // stack trace, so one bad task does not stop the rest from loading.
            task = new TaskError();
            task.lesson = this;
            task.syLesson = this;
            task.type = "error";
            task.taskId = taskId;
            ((TaskError)task).title = "Lesson.UpdateFromJson(): Task “" + Utils.TextUtils.ToCamelCase(taskType) + "” cannot be displayed";
            ((TaskError)task).description = "Unknown error while creating this task: “" + be.Message + "”. Stack trace:\n\n" + be.StackTrace;
            Debug.LogWarning("Exception while parsing task JSON: “" + be.Message + "”.\nJSON:\n" + taskNode.ToString() + "\n\nStack trace:\n" + be.StackTrace);
            Debug.LogError(be);
         }

         tasksList.Add(task);
      }

      // For non-system lessons with verses, when the Bible panel is shown and
      // "firstTaskIsBibleText" is on, a fill-blanks task with id 0, built from the preloaded
      // "bible_text_task" resource, is put first. Task positions then run one ahead of
      // somePropertiesOfTasks.
      if (User.IsShowBiblePanel && Common.Features.HasFlag("firstTaskIsBibleText") && ((keyVerses != null && keyVerses.Length > 0) || (bibleTexts != null && bibleTexts.Length > 0)) && !isSystem)
      {
         Task task = null;

         if (task == null)
         {
            string taskTypeCamel = Utils.TextUtils.ToCamelCase("fill_blanks");
            var type = Task.GetTypeFromString(taskTypeCamel, true);
            if (type != null)
            {
               task = (Task)Activator.CreateInstance(type);
            }
            else
            {
               throw new Exception("taskType = null , typeStr = " + taskTypeCamel);
            }
         }

         task.lesson = this;
         task.syLesson = this;
         task.noCongrats = true;
         task.taskId = 0;
         task.type = "fill_blanks";
         task.isVisible = true;
         task.Mode = task.Mode & ~Task.ModeFlag.Normal;
         task.taskLvls = "0;1;2;3;4";
         task.flow = Task.Flow.Normal;
         task.tags = new string[1] { "bible_text" };
         task.eventHandlers = new Hashtable();
         task.textHints = new string[1];
         task.textHints[0] = task.simpleTextHint = Localization.Translate("BibleTaskHint");
         task.isForceShowHintOnStart = true;

         var taskNode = JSON.Parse(Resources.Load<TextAsset>("Preloaded/bible_text_task").text);
         task.UpdateFromJson(taskNode);

         TaskFillBlanks taskFB = (TaskFillBlanks)task;
         Color colorTextDisabled = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.TextDisabled];
         string htmlColorStr = "~" + Utils.ColorUtils.ColorToHex(colorTextDisabled, false) + "~";
         bool prevHasKeyVerse = false;

         // The text uses the fill-blanks markup prefixes "###", "***" and "##", with the disabled
         // text colour wrapped in tildes. The story heading is added only after a key verse
         // section.
         taskFB.text = "###" + Localization.Translate("tn_bubble").ToUpperS() + "\n\n";
         
         if (keyVerses != null && keyVerses.Length > 0)
         {
            prevHasKeyVerse = true;
            taskFB.text += "***" + htmlColorStr + Localization.Translate("KeyVerse") + ":\n";
            foreach (var bv in keyVerses)
            {
               taskFB.text += "##" + bv.reference + "\n" + bv.text + "\n";
            }
         }

         if (bibleTexts != null && bibleTexts.Length > 0)
         {
            if (prevHasKeyVerse)
            {
               taskFB.text += "***" + htmlColorStr + Localization.Translate("BibleStory2") + ":\n";
            }

            foreach (var bv in bibleTexts)
            {
               taskFB.text += "##" + bv.reference + "\n" + bv.text + "\n";
            }
         }

         taskFB.isBibleText = true;
         taskFB.hidenBiblePanelIcon = true;

         tasksList.Insert(0, task);
      }

      // Only full parsing replaces the task array.
      tasks = tasksList.ToArray();
   }

   /// <summary>
   /// Both styles stay Default unless the lesson JSON gives "light" or "dark"; any other value
   /// leaves the previous style.
   /// </summary>
   public InfoStyle textStyle = InfoStyle.Default;
   public InfoStyle starStyle = InfoStyle.Default;

   /// <summary>
   /// Allocates a fresh array when it is missing or too short, and loads each cached timestamp from
   /// PlayerPrefs. Remote timestamps start at 0 until the JSON fills them.
   /// </summary>
   void InitAssetsMetaIfNeeded()
   {
      if (assetsMeta == null || assetsMeta.Length < AssetType.assetsAmount.AsInt())
      {
         assetsMeta = new AssetsMeta[AssetType.assetsAmount.AsInt()];

         for (int i = 0; i <  AssetType.assetsAmount.AsInt(); i++)
         {
            assetsMeta[i].cachedTs = ReadCachedTimestamp((AssetType)i);
            assetsMeta[i].lastModTs = 0;
            assetsMeta[i].needsUpdate = false;
            assetsMeta[i].size = 0;
         }
      }
   }

   /// <summary>
   /// Builds the PlayerPrefs key for a cached timestamp from "lesson_", the number, the language
   /// (or "all" for shared types), "_ts_" and the type name. For lesson 12 in "en",
   /// audiosLocalizedZip gives "lesson_12en_ts_audiosLocalizedZip" and imagesZip gives
   /// "lesson_12all_ts_imagesZip".
   /// </summary>
   string HashForAssetType(AssetType type)
   {
      return "lesson_" + number + (isAssetLocalized(type) ? language : "all") + "_ts_" + type;
   }

   /// <summary>
   /// For language-specific types, the lesson's language is switched to each available code in turn
   /// so every variant of the key is deleted, and then restored.
   /// </summary>
   public static void ClearAllCachedTimestamps()
   {
      foreach (Lesson lesson in Lesson.lessons)
      {
         for (int type = 0; type < AssetType.assetsAmount.AsInt(); type++)
         {
            AssetType t = (AssetType)type;
            if (isAssetLocalized(t))
            {
               string savedLanguage = lesson.language;
               foreach (var code in Localization.GetAvailableLangShortCodes())
               {
                  lesson.language = code;
                  PlayerPrefs.DeleteKey(lesson.HashForAssetType(t));
               }
               lesson.language = savedLanguage;
            }
            else
            {
               PlayerPrefs.DeleteKey(lesson.HashForAssetType(t));
            }
         }
      }
   }

   /// <summary>
   /// A missing or unparsable value yields 0, so the asset looks outdated against any remote
   /// timestamp.
   /// </summary>
   ulong ReadCachedTimestamp(AssetType type)
   {
      ulong ts;
      ulong.TryParse(PlayerPrefs.GetString(HashForAssetType(type)), out ts);
      return ts;
   }

   void StoreCachedTimestamp(AssetType type, ulong ts)
   {
      PlayerPrefs.SetString(HashForAssetType(type), ts.ToString());
   }

   /// <summary>
   /// Called once an asset has finished downloading: the remote timestamp becomes the cached one,
   /// both in memory and in PlayerPrefs.
   /// </summary>
   public void StoreCachedTimestampAsRemote(AssetType type)
   {
      ulong remoteTs = assetsMeta[(int)type].remoteTs;
      assetsMeta[(int)type].cachedTs = remoteTs;
      StoreCachedTimestamp(type, remoteTs);
   }

   public void AssetTypeFullyDownloaded(AssetType type)
   {
      StoreCachedTimestampAsRemote(type);
   }

   /// <summary>
   /// True only for the images zip and the localized audio zip.
   /// </summary>
   public bool AssetTypeIsPrimary(AssetType type)
   {
      return type == AssetType.imagesZip || type == AssetType.audiosLocalizedZip;
   }

   /// <summary>
   /// assetsAmount updates every entry. With shouldSetSibling, an image type updates both image
   /// zips and an audio type all the audio zips; otherwise only the one entry changes. Nothing
   /// happens until assetsMeta is fully allocated.
   /// </summary>
   public void AssetTypeSetNeedsUpdate(AssetType type, bool value = true, bool shouldSetSibling = false)
   {
      if (assetsMeta != null && assetsMeta.Length >= AssetType.assetsAmount.AsInt())
      {
         if (type == AssetType.assetsAmount)
         {
            for (int i = 0; i < AssetType.assetsAmount.AsInt(); i++)
            {
               assetsMeta[i].needsUpdate = value;
            }
         }
         else if (shouldSetSibling)
         {
            if (type == AssetType.imagesZip || type == AssetType.imagesLocalizedZip)
            {
               assetsMeta[AssetType.imagesZip.AsInt()].needsUpdate = assetsMeta[AssetType.imagesLocalizedZip.AsInt()].needsUpdate = value;
            }
            else if (type == AssetType.audiosZip || type == AssetType.audiosLocalizedZip || type == AssetType.spineAudiosZip || type == AssetType.spineAudiosZip)
            {
               assetsMeta[AssetType.audiosZip.AsInt()].needsUpdate = assetsMeta[AssetType.audiosLocalizedZip.AsInt()].needsUpdate = assetsMeta[AssetType.spineAudiosZip.AsInt()].needsUpdate = assetsMeta[AssetType.spineAudiosZip.AsInt()].needsUpdate = value;
            }
         }
         else
         {
            assetsMeta[(int)type].needsUpdate = value;
         }
      }
   }

   /// <summary>
   /// lessonTs holds the lesson JSON "ts" set by UpdateFromJson, and it is passed along with the
   /// default music path.
   /// </summary>
   public ulong lessonTs = 0;
   public ulong lessonResultTs = 0;

   /// <summary>
   /// Makes a lesson with only number, language and asset metadata, with no JSON paths.
   /// </summary>
   public static Lesson CreateStubLesson(int number, string language)
   {
      Lesson result = new Lesson();
      result.number = number;
      result.language = language;

      result.InitAssetsMetaIfNeeded();

      return result;
   }



   /// <summary>
   /// Searches every root key that contains "lessons", including versioned arrays such as
   /// "lessons_v6.1", and returns the first entry with the wanted number.
   /// </summary>
   public static Lesson ParseSpecificLessonFromJson(string language, JSONNode obj, int lessonNo)
   {
      foreach (KeyValuePair<string, JSONNode> kvp in (JSONObject)obj)
      {
         if (kvp.Key.Contains("lessons"))
         {
            JSONNode lessonsNode = kvp.Value;
            if (lessonsNode != null && lessonsNode.IsArray)
            {
               JSONArray arr = lessonsNode.AsArray;
               for (int idx = 0; idx < arr.Count; idx++)
               {
                  JSONNode curLessonNode = arr[idx];

                  JSONNode lNumber = curLessonNode["number"];
                  if (lNumber != null && lNumber.IsNumber && lNumber.AsInt == lessonNo)
                  {
                     return Lesson.CreateALessonFromJson(language, curLessonNode);
                  }
               }
            }
         }
      }

      return null;
   }

   /// <summary>
   /// Reads the shared timestamps and the 128 px icon path, rebuilds tags, then gathers lesson
   /// nodes in this order: the base array minus lessons with an ignored tag, then "lessons_v6.1",
   /// then "lessons_v6.2" in developer mode only, then "lessons_v6.3". System lessons below their
   /// minimum version and any lesson above its maximum version are dropped. Returns null without a
   /// "lessons" array.
   /// </summary>
   private static Lesson[] CreateLessonsFromJson(JSONNode obj)
   {
      ulong lessonsTs = 0;
      ulong.TryParse(obj["ts"].Value, out lessonsTs);

      ulong.TryParse(obj["image_alphabet_ts"].Value, out Models.Alphabet.remoteTs);

      ulong.TryParse(obj["icons"]["zip_ts"].Value, out iconsZipTs);
      string iconsPath = obj["icons"]["paths"]["raster"]["128"].Value;

      tagsProp = Lesson.CreateTagsProperties(obj, out tagsToIgnore);
      // Reset so that GetSortedTagsProp rebuilds it from the new tags.
      sortedTagsProp = null;

      JSONNode lessonsNode = obj["lessons"];

      if (lessonsNode != null && lessonsNode.IsArray)
      {
         List<JSONNode> sortedNode = new List<JSONNode>();
         JSONArray lessonArray = lessonsNode.AsArray;

         for (int i = 0; i < lessonArray.Count; i++)
         {
            JSONNode lessonNode = lessonArray[i];
            JSONNode tagArray = lessonNode["tags"];

            bool ignoreLesson = false;
            if (tagArray != null && tagArray.IsArray)
            {
               for (int j = 0; j < tagArray.AsArray.Count; j++)
               {
                  String tag = tagArray.AsArray[j].Value;
                  if (tagsToIgnore.Contains(tag))
                  {
                     ignoreLesson = true;
                     break;
                  }
               }
            }

            if (!ignoreLesson)
            {
               sortedNode.Add(lessonNode);
            }
            else
            {
               Dbg.LogDebug("ignoring lesson #" + (string)lessonNode["number"], Color.red);
            }
         }

         var addLessonsArray = obj["lessons_v6.1"];
         if (addLessonsArray != null && addLessonsArray.IsArray)
         {
            JSONArray addLessons = addLessonsArray.AsArray;
            for (int i = 0; i < addLessons.Count; i++)
            {
               sortedNode.Add(addLessons[i]);
            }
         }
         if (Common.Settings.DeveloperMode)
         {
            var addLessonsArrayDev = obj["lessons_v6.2"];
            if (addLessonsArrayDev != null && addLessonsArrayDev.IsArray)
            {
               JSONArray addLessonsDev = addLessonsArrayDev.AsArray;
               for (int i = 0; i < addLessonsDev.Count; i++)
               {
                  sortedNode.Add(addLessonsDev[i]);
               }
            }
         }

         var addLessonsArrayFuture = obj["lessons_v6.3"];
         if (addLessonsArrayFuture != null && addLessonsArrayFuture.IsArray)
         {
            JSONArray addLessonsFuture = addLessonsArrayFuture.AsArray;
            for (int i = 0; i < addLessonsFuture.Count; i++)
            {
               if (!sortedNode.Contains(addLessonsFuture[i]))
               {
                  sortedNode.Add(addLessonsFuture[i]);
               }
            }
         }
         
         var lessons_ = new List<Lesson>();
         for (int i = 0; i < sortedNode.Count; i++)
         {
            JSONNode lessonNode = sortedNode[i];

            Lesson lesson = Lesson.CreateALessonFromJson(Common.Settings.Language, lessonNode, iconsPath);
            if (lesson != null)
            {
               if (lesson.isSystem && !lesson.IsMinAppVersionSuitable)
               {
                  continue;
               }
               else if (!lesson.IsMaxAppVersionSuitable)
               {
                  continue;
               }
               lessons_.Add(lesson);
            }
         }

         return lessons_.ToArray();
      }
      else
      {
         return null;
      }
   }

   /// <summary>
   /// Make table of visible tags (no empty tags are included)
   /// </summary>
   static TagProp[] CreateTagsProperties(JSONNode obj, out Hashtable tagsToIgn)
   {
      // Reads tags in JSON order. One TagProp value is filled per tag and added to the list; since
      // it is a struct, each Add stores a copy. Tags with max_api_version "6.0" go to the ignore
      // table instead. A synthetic tag with null lessonIds is appended last and is filled in by
      // InitializeLessonsFromJson.
      JSONNode tags = obj["tags"];
      TagProp[] resultTagProps = null;

      tagsToIgn = new Hashtable();

      if (tags != null && tags.IsArray)
      {
         List<TagProp> tagsTemp = new List<TagProp>();
         TagProp tagsL;
         tagsL = new TagProp();
         for (int i = 0; i < tags.AsArray.Count; i++)
         {
            JSONNode tagNode = tags.AsArray[i];

            {
               tagsL.id = tagNode["id"];
               tagsL.name = tagNode["name"];
               tagsL.titleKey = tagNode["title_key"];
               tagsL.subtitleKey = tagNode["subtitle_key"];
               tagsL.title = tagNode["title"];
               tagsL.subtitle = tagNode["subtitle"];
               tagsL.textAligement = new Vector2(0f, 0.5f);
               if (tagNode["header_text_pos_x"] != null && tagNode["header_text_pos_x"].IsNumber && tagNode["header_text_pos_y"] != null && tagNode["header_text_pos_y"].IsNumber)
               {
                  tagsL.textAligement = new Vector2(tagNode["header_text_pos_x"].AsFloat, tagNode["header_text_pos_y"].AsFloat);
               }

               JSONNode spineNode = tagNode["spine"];
               if (spineNode != null && !spineNode.IsNull)
               {
                  tagsL.spineData = new prSpine(null, spineNode, null);
               }                  

               tagsL.bgColorHex = tagNode["bg_color"];
               tagsL.bgMusicPath = tagNode["bg_audio_url"];
               if (!string.IsNullOrEmpty(tagsL.bgMusicPath))
               {
                  // The ".:ext" placeholder becomes the audio extension from
                  // CommonUtils.GetAudioFormatExtension.
                  tagsL.bgMusicPath = tagsL.bgMusicPath.Replace(".:ext", "." + Utils.CommonUtils.GetAudioFormatExtension());
               }

               tagsL.bgTexUrl = tagNode["bg_tex_url"];
               if (!string.IsNullOrEmpty(tagsL.bgTexUrl))
               {
                  // ":res" in texture URLs is always replaced by "original".
                  tagsL.bgTexUrl = tagsL.bgTexUrl.Replace(":res", "original");
               }
               tagsL.bgTexTiling = new Vector2();
               if (tagNode["bg_scale"] != null && tagNode["bg_scale"].IsNumber)
               {
                  tagsL.bgTexTiling.x = tagNode["bg_scale"].AsFloat;
                  tagsL.bgTexTiling.y = 0;
               }
               // A missing or zero scale leaves the tiling at (1, 0).
               if (tagsL.bgTexTiling == new Vector2())
               {
                  tagsL.bgTexTiling.x = 1.0f;
                  tagsL.bgTexTiling.y = 0;
               }

               tagsL.headerImgUrl = tagNode["header_img_tex_url"];
               if (!string.IsNullOrEmpty(tagsL.headerImgUrl))
               {
                  tagsL.headerImgUrl = tagsL.headerImgUrl.Replace(":res", "original");
               }
               
               JSONNode lessonIdsJson = tagNode["lesson_ids"];
               tagsL.lessonIds = null;
               if (!lessonIdsJson.IsNull && lessonIdsJson.IsArray)
               {
                  tagsL.lessonIds = new int[lessonIdsJson.AsArray.Count];
                  for (int j = 0; j < lessonIdsJson.AsArray.Count; j++)
                  {
                     tagsL.lessonIds[j] = lessonIdsJson.AsArray[j].AsInt;
                  }
               }

               tagsL.maxApiVersion = tagNode["max_api_version"];
               if (tagsL.maxApiVersion == "6.0")
               {
                  Dbg.LogDebug("Ignoring tag " + tagsL.name, Color.green);
                  tagsToIgn.Add(tagsL.name, tagsL.maxApiVersion);
               }
               else
               {
                  tagsTemp.Add(tagsL);
               }
            }
         }

         tagsL.name = "synthetic";
         tagsL.isSynthetic = true;
         tagsL.titleKey = "synthetic_tag_title";
         tagsL.subtitleKey = "synthetic_tag_subtitle";
         tagsL.bgColorHex = "#44001133";
         tagsL.lessonIds = null; // must be null ! 
         tagsTemp.Add(tagsL);

         resultTagProps = tagsTemp.ToArray();
      }
      return resultTagProps;
   }

   /// <summary>
   /// Builds a lesson from one catalogue entry; "number" and "url" must both exist, or null is
   /// returned. The JSON path comes from the URL, the icon timestamp falls back to the entry's
   /// "ts", level tags and the "system" tag are recorded, and an unknown download_method name falls
   /// back to zips. The index stays -1 until the lesson is added to the registry.
   /// </summary>
   private static Lesson CreateALessonFromJson(string language, JSONNode lessonObj, string iconRasterPath128 = "/lessons/icons/level1/raster/128/")
   {
      Lesson newLesson = new Lesson();
      JSONNode lNode;

      lNode = lessonObj["number"];
      JSONNode urlNode = lessonObj["url"];
      if (lNode != null && urlNode != null)
      {
         newLesson.number = lNode.AsInt;
         newLesson.index = -1;
         newLesson.language = language;
         newLesson.level = Common.Settings.Level;
         newLesson.title = lessonObj["title"].Value;
         newLesson.iconTitle = newLesson.title;
         newLesson.jsonPath = Storage.GetConditionedPath(urlNode.Value);

         newLesson.InitAssetsMetaIfNeeded();
         ulong.TryParse(lessonObj["ts"].Value, out newLesson.assetsMeta[(int)AssetType.jsonFile].remoteTs);
         JSONNode publishedNode = lessonObj["published"];
         if (publishedNode != null && publishedNode.IsBoolean)
         {
            newLesson.published = publishedNode.AsBool;
         }

         newLesson.btCourse = lessonObj["bt_course"].Value;
         newLesson.btLesson = lessonObj["bt_lesson"].Value;

         JSONNode bibleRefsNode = lessonObj["bible_refs"];
         if (bibleRefsNode != null && bibleRefsNode.IsArray)
         {
            newLesson.bibleRefs = new string[bibleRefsNode.AsArray.Count];
            for (int i = 0; i < bibleRefsNode.AsArray.Count; i++)
            {
               newLesson.bibleRefs[i] = bibleRefsNode.AsArray[i];
            }
         }

         newLesson.isNewBadge = lessonObj["new_badge"].AsBool;

         if (lessonObj["price"] != null)
         {
            newLesson.price = lessonObj["price"].AsInt;
         }

         // icon
         JSONNode iconTsNd = lessonObj["icon"]["ts"];
         ulong iconTs = newLesson.assetsMeta[(int)AssetType.jsonFile].remoteTs;
         if (iconTsNd != null && iconTsNd.IsNumber)
         {
            ulong.TryParse(iconTsNd.Value, out iconTs);
         }

         newLesson.assetsMeta[ICON_IDX].remoteTs = iconTs;

         newLesson.iconPathSynthetic = iconRasterPath128 + lessonObj["icon"]["raster"].Value;

         // Lesson version numbering, used to trigger bigger downloads overriding your local cache
         newLesson.version = new Models.LessonParts.LessonVersion();
         string verStr = lessonObj["version"].Value;

         if (!string.IsNullOrEmpty(verStr))
         {
            newLesson.version.UpdateFromVersionString(verStr);
         }

         int updatedLessonId;
         if (lessonObj["updated_lesson_id"].IsNumber)
         {
            updatedLessonId = lessonObj["updated_lesson_id"].AsInt;
            newLesson.updatedLessonId = updatedLessonId;
         }

         JSONNode groupedLessons = lessonObj["grouped_lessons"];
         if (groupedLessons != null && groupedLessons.IsArray)
         {
            newLesson.groupedLessons = new int[groupedLessons.AsArray.Count];
            for (int i = 0; i < groupedLessons.AsArray.Count; i++)
            {
               newLesson.groupedLessons[i] = groupedLessons.AsArray[i].AsInt;
            }
         }

         JSONNode tags = lessonObj["tags"];
         newLesson.levelTags = new Hashtable();
         if (tags != null && tags.IsArray)
         {
            for (int i = 0; i < tags.AsArray.Count; i++)
            {
               String tag = tags.AsArray[i].Value;
               if (tag.StartsWith("level-", StringComparison.Ordinal))
               {
                  newLesson.levelTags.Add(tag, "true");
               }

               if(tag.Equals("system"))
               {
                  newLesson.isSystem = true;
               }
            }
         }

         string minAppVerStr = lessonObj["min_app_version"].Value;
         if (!string.IsNullOrEmpty(minAppVerStr))
         {
            newLesson.minAppVersionStr = minAppVerStr;
         }

         string maxAppVerStr = lessonObj["max_app_version"].Value;
         if (!string.IsNullOrEmpty(maxAppVerStr))
         {
            newLesson.maxAppVersionStr = maxAppVerStr;
         }

         if (lessonObj["bible_verses_count"].IsNumber)
         {
            newLesson.biblVersesCount = lessonObj["bible_verses_count"].AsInt;
         }

         // download priority level
         if (lessonObj["download_priority"].IsNumber)
         {
            newLesson.downloadPriority = lessonObj["download_priority"].AsInt;
         }

         newLesson.downloadMethod = DownloadMethod.zips;
         string downloadMethod_str = lessonObj["download_method"].Value;

         if (!string.IsNullOrEmpty(downloadMethod_str))
         {
            try
            {
               newLesson.downloadMethod = (DownloadMethod) System.Enum.Parse(typeof(DownloadMethod), downloadMethod_str);
            }
            catch (ArgumentException)
            {
               newLesson.downloadMethod = DownloadMethod.zips;
            }
         }

         return newLesson;
      }

      return null;
   }

   /// <summary>
   /// Valid only when the text parses, has a "lessons" array, and its 128 px icon path matches the
   /// current level; level 1, for example, expects "/lessons/icons/level1/raster/128/".
   /// </summary>
   public static bool VerifyLessonsJson(string json, out JSONNode obj)
   {
      bool isCorrect = ParseJsonString(json, out obj);

      if (isCorrect && obj != null)
      {
         isCorrect = false;
         JSONNode val = obj["lessons"];
         if (val != null && val.IsArray)
         {
            JSONNode iconPath = obj["icons"]["paths"]["raster"]["128"];
            if (iconPath != null && iconPath.IsString)
            {
               isCorrect = iconPath.Value == "/lessons/icons/level" + Common.Settings.Level + "/raster/128/";
            }
         }
      }

      return isCorrect;
   }
      
   /// <summary>
   /// Returns true only for non-empty text that parses to a node. Parse exceptions are logged and
   /// give false.
   /// </summary>
   public static bool ParseJsonString(string json, out JSONNode obj)
   {
      bool res = false;
      
      obj = null;
      if (!string.IsNullOrEmpty(json))
      {
         try
         {
            obj = JSON.Parse(json);
         }
         catch (System.Exception ex)
         {
            Debug.LogWarning("Error while parsing lessons JSON: “" + ex.Message + "”.");
         }

         res = obj != null;
      }

      return res;
   }
   
   /// <summary>
   /// Rebuilds the registry from a parsed catalogue; an empty result is retried from the preloaded
   /// JSON, and if that also fails, loading stops with false. Lessons are added in three groups so
   /// that index matches list position: published lessons visible at some level, then unpublished
   /// visible and system lessons, then synthetic ones. The synthetic tag then gets its numbers, the
   /// published list reloads and system lessons register without downloading.
   /// </summary>
   static bool InitializeLessonsFromJson(JSONNode obj)
   {
      Lesson[] lessons_ = CreateLessonsFromJson(obj);

      if (lessons_ == null || lessons_.Length == 0)
      {
         Debug.LogWarning("lessons_.Length = 0 JSON = " + (obj == null ? "null" : obj.ToString().Truncate(100) + ", try UnpackPreloaded!"));

         if (!Storage.UnpackPreloadedJsonAndIcons())
         {
            CyvibexController.StopLoadingProcess();
            return false;
         }

         string _tPath = Storage.GetLessonsJsonPath(Common.Settings.Language, Common.Settings.Level);
         string jsonB = Storage.FileExists(_tPath) ? Storage.ReadString(_tPath) : null;
         if (!string.IsNullOrEmpty(jsonB))
         {
            JSONNode _obj;
            Lesson.ParseJsonString(jsonB, out _obj);
            lessons_ = CreateLessonsFromJson(_obj);
         }

         if (lessons_ == null || lessons_.Length == 0)
         {
            CyvibexController.StopLoadingProcess();
            return false;
         }
      }

      if (Lesson.lessons != null)
      {
         Lesson.Clear();
      }

      Lesson.firstLessonIndex = 0;
      int firstLessonNumber = Common.Features.outOfOrderLessons != null && Common.Features.outOfOrderLessons.Length > 0 ? Common.Features.outOfOrderLessons[0] : 0;

      // When the size file is missing, the sizes of downloaded lessons are measured during the
      // first loop and saved once after it.
      bool res = Lesson.LoadLessonsSizesDict();
      if (!res)
      {
         Debug.Log("!!! Lesson sizes file doesn't exist! Need to calculate lesson sizes");
      }

      int downloadedLessonsCount = 0;
      int idx = 0;
      for (int i = 0; i < lessons_.Length; i++)
      {
         Lesson l = lessons_[i];
         if (l.published && l.IsVisibleAtLeastAtSomeLevel)
         {
            if (User.IsUserVELVATIX && User.visibleLessonsForCurUser != null && User.visibleLessonsForCurUser.Contains(l.number))
            {
               l.SetVisibleForUser(true);
            }

            Lesson.AddLesson(l);

            if (l.number == firstLessonNumber)
            {
               Lesson.firstLessonIndex = idx;
            }

            if (l.WasDownloaded) 
            {
               downloadedLessonsCount++;
               if (!res) // Lesson sizes file doesn't exist
               {
                  Lesson.GetLessonSizeFromDict(l.number);
               }
            }

            l.index = idx++;
         }
      }
      
      Debug.Log("Downloaded lessons count: " + downloadedLessonsCount + " total size=" + ((float)GetAllLessonsSizeFromDict()/1048576f).ToString("f2") + " MB");

      if (!res)
      {
         SaveLessonsSizesDict();
      }

      for (int i = 0; i < lessons_.Length; i++)
      {
         Lesson l = lessons_[i];
         // A published non-system lesson never reaches this group, because the first loop already
         // added it, so no lesson is added twice.
         if (!l.published && l.IsVisibleAtLeastAtSomeLevel || l.isSystem)
         {
            Lesson.AddLesson(l);
            l.index = idx++;
         }
      }

      List<Lesson> synthLessons = GenerateSyntheticLessons(lessons_);

      foreach (Lesson l in synthLessons)
      {
         Lesson.AddLesson(l);
         l.index = idx++;
      }

      if (Lesson.tagsProp != null)
      {
         if (synthLessons.Count > 0)
         {
            for (int i = 0; i < Lesson.tagsProp.Length; i++)
            {
               if (Lesson.tagsProp[i].isSynthetic)
               {
                  // The tag appended last by CreateTagsProperties receives the synthetic lesson
                  // numbers in creation order.
                  Lesson.tagsProp[i].lessonIds = new int[synthLessons.Count];
                  for (int j = 0; j < Lesson.tagsProp[i].lessonIds.Length; j++)
                  {
                     Lesson.tagsProp[i].lessonIds[j] = synthLessons[j].number;
                  }

                  break;
               }
            }
         }
      }

      InitPreviouslyPublishedList();

      // Only published system lessons are tracked for download.
      systemLessonsMap.Clear();
      for (int i = 0; i < lessons_.Length; i++)
      {
         if (lessons_[i].isSystem && lessons_[i].published)
         {
            systemLessonsMap.Add(lessons_[i].number, lessons_[i]);
         }
      }

      Lesson.LoadSystemLessonsFromJson(false);

      return true;
   }

   /// <summary>
   /// Skips reloading when lessons exist and no refresh is forced. Passing an already parsed
   /// jsonObj skips parsing the text.
   /// </summary>
   public static bool InitializeLessonsFromJson(string json, bool forceLessonRefresh = true, JSONNode jsonObj = null)
   {
      if (Lesson.Count > 0 && !forceLessonRefresh)
      {
         return true;
      }

      bool result = false;

      if (jsonObj == null)
      {
         result = Lesson.ParseJsonString(json, out jsonObj);
      }
      else
      {
         result = true;
      }

      if (result)
      {
         result = InitializeLessonsFromJson(jsonObj);
      }

      return result;
   }

   /// <summary>
   /// Runs only when synthetic lessons are shown. Each visible regular lesson's JSON is read and
   /// its tasks grouped by "type-view", such as "choose_answers-positioned_buttons". One synthetic
   /// lesson is made per group, numbered from 1000 upward, and it holds those task nodes as its own
   /// JSON.
   /// </summary>
   static List<Lesson> GenerateSyntheticLessons(Lesson[] lessons_)
   {
      List<Lesson> res = new List<Lesson>();

      if (Common.Settings.ShowSyntheticLessons)
      {
         Dictionary<string, List<JSONNode>> tasksByLessonMap = new Dictionary<string, List<JSONNode>>();
         Dictionary<string, int> taskToLessonIndexMap = new Dictionary<string, int>();
         Dictionary<string, string> typeToIconUrlMap = new Dictionary<string, string>();

         for (int i = 0; i < lessons_.Length; i++)
         {
            Lesson lesson = lessons_[i];

            string js = lesson.jsonString;
            if (!string.IsNullOrEmpty(lesson.jsonPath) && Storage.FileExists(lesson.jsonPath) && string.IsNullOrEmpty(js))
               js = Storage.ReadString(lesson.jsonPath);

            if (!string.IsNullOrEmpty(js)) // Update lesson json from stored file
            {
               JSONNode obj = null;

               try
               {
                  obj = JSON.Parse(js);
               }
               catch (System.Exception ex)
               {
                  Debug.LogWarning("Error while parsing lesson JSON: “" + ex.Message + "”.");
               }

               if (obj != null)
               {
                  // NoTaskParsing fills header fields such as rasterImagesPath, which the
                  // thumbnail path below relies on.
                  if (lesson.UpdateFromJson(js, TaskParsing.NoTaskParsing) && lesson.IsVisibleAlways && !lesson.isSystem && !lesson.isSynthetic)
                  {
                     JSONNode tasks = obj["tasks"];
                     if (tasks != null && tasks.IsArray)
                     {
                        for (int j = 0; j < tasks.AsArray.Count; j++)
                        {
                           JSONNode task = tasks.AsArray[j];
                           string taskType = task["type"].Value;
                           string taskAdditionalType = task["additional_data"]["task_type"].Value;
                           if (!string.IsNullOrEmpty(taskAdditionalType))
                           {
                              if(Task.GetTypeFromString(taskAdditionalType, false) != null)
                              {
                                 taskType = taskAdditionalType;
                              }
                           }

                           // The hyphen is always present, so the key is never empty; an empty
                           // view still gives a key such as "video-".
                           string taskStr = taskType + "-" + task["data"]["view"].Value;

                           // Tags the task node with its source lesson so that UpdateTasksFromJson
                           // points task.lesson back at it.
                           task.Add("original_lesson_id", new JSONNumber(lesson.number));

                           if (!string.IsNullOrEmpty(taskStr))
                           {
                              if (!tasksByLessonMap.ContainsKey(taskStr))
                              {
                                 List<JSONNode> taskList = new List<JSONNode>();
                                 tasksByLessonMap[taskStr] = taskList;
                              }

                              // The last lesson containing the key becomes the base lesson for
                              // version and path data.
                              taskToLessonIndexMap[taskStr] = i;

                              // The first task with a thumbnail supplies the icon; otherwise a
                              // built-in thumbnail for the type and view is used.
                              if (!typeToIconUrlMap.ContainsKey(taskStr))
                              {
                                 JSONNode data = task["data"];
                                 if (data != null && !data.IsNull)
                                 {
                                    string thumbnailPath = data["thumbnail"]["raster"].Value;
                                    if (!string.IsNullOrEmpty(thumbnailPath))
                                    {
                                       typeToIconUrlMap[taskStr] = lesson.rasterImagesPath + thumbnailPath;
                                    }
                                 }
                              }

                              tasksByLessonMap[taskStr].Add(task);
                           }
                        }
                     }
                  }
               }
            }
         }


         int currentSyntheticLessonNumber = 1000; // A high number to prevent intersecting with other physical lessons

         foreach (KeyValuePair<string, List<JSONNode>> kvp in tasksByLessonMap)
         {
            string taskStr = kvp.Key;
            Lesson baseLesson = lessons_[taskToLessonIndexMap[taskStr]];
            Lesson currentLesson = new Lesson();

            currentLesson.minAppVersionStr = baseLesson.minAppVersionStr;
            currentLesson.maxAppVersionStr = baseLesson.maxAppVersionStr;
            currentLesson.version = baseLesson.version;
            currentLesson.language = baseLesson.language;
            currentLesson.level = baseLesson.level;

            int typeEnd = taskStr.IndexOf('-');
            string taskType = typeEnd > -1 ? taskStr.Substring(0, typeEnd) : taskStr;
            string view = typeEnd > -1 ? taskStr.Substring(typeEnd + 1) : string.Empty;
            currentLesson.iconPathSynthetic = typeToIconUrlMap.ContainsKey(taskStr) ? typeToIconUrlMap[taskStr] : Storage.GetThumbnailResourcePath(Task.ThumbnailAliasFromType(taskType, view));
            
            currentLesson.imagePath = baseLesson.imagePath;
            currentLesson.sharedBgImagePath = baseLesson.sharedBgImagePath;
            currentLesson.audiosPath = baseLesson.audiosPath;
            currentLesson.bibleTexts = baseLesson.bibleTexts;
            currentLesson.keyVerses = baseLesson.keyVerses;

            // Set JSON
            JSONObject syntheticLessonJSON = new JSONObject();
            JSONArray tasks = new JSONArray();
            syntheticLessonJSON.Add("tasks", tasks);
            foreach (JSONNode task in kvp.Value)
            {
               tasks.Add(task);
            }

            currentLesson.published = true;
            currentLesson.updatedLessonId = -1;
            currentLesson.number = currentSyntheticLessonNumber++;
            currentLesson.title = "All " + taskStr + " tasks";
            currentLesson.rasterImagesPath = null;
            currentLesson.vectorImagesPath = null;
            currentLesson.audiosPath = null;
            currentLesson.jsonPath = null;
            // The synthetic lesson's only JSON is this in-memory text holding the grouped tasks;
            // with no jsonPath it never reads from disk.
            currentLesson.jsonString = syntheticLessonJSON.ToString();
            currentLesson.isPart = false;
            currentLesson.voiceoverAudioPath = null;
            currentLesson.isOptionalTasks = false;
            currentLesson.isSynthetic = true;
            res.Add(currentLesson);
         }
      }
            
      return res;
   }
}
