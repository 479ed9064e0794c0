/*
 * Keeps one lesson's saved progress in a JSON file, keeps a per-user scores summary in step with a
 * backend, and uploads lesson results together with newly painted images. An instance is filled
 * from saved JSON by UpdateFromJson and changed through static helpers that act on
 * currentLessonResult. UpdateScoreAndIsDone recomputes its totals, and SaveToLocal writes it out
 * and refreshes the per-level scores string. Static state shared by the download path
 * (TryDnldScoresResultAndUplIfNeed, FillScoreAndTsDictionary, UpdateScoresFromRemoteJson) and the
 * upload path (UploadScoresAndResultJson, UploadLessonResult) includes currUserScoresJsonStr,
 * ScoreAndTsFromScoresRes, migrateResults and isResultsUploading. Fractional values are stored in
 * JSON as integers scaled by floatPrecision.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.IO;

using UnityEngine;

using SimpleJSON;

using Cyvibex.Utils;
using Cyvibex.IO;
using Cyvibex.Net;

using Cyvibex.Common;
using Cyvibex.Models.Tasks;
using Cyvibex.TaskScripts;
using Cyvibex.TaskScripts.Common;

namespace Cyvibex.Models.Results {
	public class LessonResult {

		/// <summary>
		/// Maps a lesson number to the LessonResult that ReadAllFromLocal loaded for it.
		/// SaveAllToLocal, MigrateScoreLessonResult and GetAdditionalScoreOnStartAndOnReplay read
		/// it, and Clear, ReadAllFromLocal and RemoveAllFromLocal empty it. Keys are boxed ints,
		/// which compare by value, so lookups with a plain int lesson number find them.
		/// </summary>
		private static Hashtable migrateResults = new Hashtable();

		public static Dictionary<int, string[]> lessonImgsList = new Dictionary<int, string[]>();
		/// <summary>
		/// IsFailedImages replaces this list with the ids read from the lesson's failedImgs.bytes
		/// file, or with an empty list when that file does not exist.
		/// </summary>
		public static List<int> failedImgsList = new List<int>();
		/// <summary>
		/// UploadScoresToDB uploads only when currUserScoresJsonStr is non-empty and differs from
		/// this string.
		/// </summary>
		public static string currUserScoresJsonStrNew = "";
		/// <summary>
		/// UploadLessonResultsToDB skips the upload when the lesson file's text equals this string.
		/// </summary>
		public static string lessonResultJsonLast = "";
		/// <summary>
		/// UploadScoresAndResultJson sets this to true, and its completion paths clear it.
		/// TryUploadLessonResultFromQuery will not start the queue coroutine while it is true.
		/// </summary>
		public static bool isResultsUploading = false;

		/// <summary>
		/// One lesson's entry in ScoreAndTsFromScoresRes. ts comes from element 0 of the lesson's
		/// normalised scores array, and scoreMax from the absolute value of element 5.
		/// </summary>
		private struct ScoreAndTsProp {
			public int	scoreMax;
			public ulong ts;
		}
		/// <summary>
		/// Index keyed by lesson number and built from the user scores JSON.
		/// AddToScoreAndTsFromScoresRes keeps the first entry for a lesson, while FixScores
		/// replaces it. IsNeedDnld and FixScoreInScoresResultIfNeed compare downloaded lesson
		/// results against this index.
		/// </summary>
		public static Hashtable ScoreAndTsFromScoresRes = new Hashtable();
		/// <summary>
		/// When this is true, each pass of TryUploadLessonResultFromQueueIe uploads the scores JSON
		/// and the first queued lesson result. When it is false, the queue loop ends after one idle
		/// pass.
		/// </summary>
		public static bool isUserScoresJsonWasUpdated = false;

		/// <summary>
		/// List.Find returns a default BestResult with taskId 0 when nothing matches, so a taskId
		/// of 0 means "no best result" throughout this class.
		/// </summary>
		public struct BestResult {
			public int taskId;
			public int value;
		}

		/// <summary>
		/// Values start at 1, so the default value 0 matches no member. They are written to the
		/// "ratings" array as integer keys.
		/// </summary>
		public enum Ratings {
			Overall = 1,
			Graphics,
			Voiceover,
			Difficulty,
			Interesting,
		}

		public struct LessonRating {
			public Ratings key;
			public float value;
		}

		public int lessonNo;
		public int score;
		public int additionalScore;
		public int teacherScore;
		public bool isDone;
		public bool isStickerGot;
		public bool isStickersViewed;
		public bool published;
		/// <summary>
		/// Written as "rating_asked" only when it is positive.
		/// </summary>
		public int ratingAskedCount;
		/// <summary>
		/// Epoch seconds that SaveToLocal stamps on each save. It is written as "ts" after the
		/// comparison snapshot is taken, so a new timestamp alone never forces a file write.
		/// </summary>
		public ulong resTs;
		private Lesson lesson;
		public static LessonResult currentLessonResult;
		/// <summary>
		/// Set by UpdateFromJson when the saved level differs from the system level or progress is
		/// missing. It makes ReadFromLocalByLesson and ReadAllFromLocal save the recomputed result
		/// straight away.
		/// </summary>
		private bool isMigrated;
		/// <summary>
		/// Six slots filled by UpdateScoreAndIsDone when createLevelsScoresStr is true. Slots 0 to
		/// 3 hold the single levels and slot 4 all levels, and slot 4's score becomes the lesson
		/// score. Slot 5 sums a_score values and is always marked not done.
		/// </summary>
		public Scores.ScoreAndIsDone[] scoresAndIsDonePerLevel;

		/// <summary>
		/// Returns 0 for a task with no stored best result, because Find yields the default struct.
		/// </summary>
		public int GetTaskBestResult (int taskId) {
			return bestResults.Find(r => r.taskId == taskId).value;
		}



		/// <summary>
		/// With no current result, or no rating for that key, this returns a default rating with
		/// key 0 and value 0.
		/// </summary>
		public static LessonRating GetRating (Ratings r) {
			LessonResult lr = currentLessonResult;
			if (lr == null) {
				return new LessonRating();
			}
			return lr.lessonRating.Find(l => l.key == r);
		}

		/// <summary>
		/// Removing and then re-adding keeps at most one entry per key. The value is clamped to
		/// 0..1, so SetRating(Graphics, 1.4f) stores 1.0, which ToJson writes as 1000. Without a
		/// current result the call does nothing.
		/// </summary>
		public static void SetRating (Ratings r, float value) {
			LessonResult lr = currentLessonResult;
			if (lr == null) {
				return;
			}
			LessonRating rating = GetRating(r);
			lr.lessonRating.Remove(rating);
			rating.value = Mathf.Clamp01(value);
			rating.key = r;
			lr.lessonRating.Add(rating);
		}

		/// <summary>
		/// "Overall" and any string that is not recognised both map to Ratings.Overall.
		/// </summary>
		public static Ratings GetRatingType (string s) {
			switch (s) {
			case "Graphics":
				return Ratings.Graphics;
			case "Voiceover":
				return Ratings.Voiceover;
			case "Difficulty":
				return Ratings.Difficulty;
			case "Interesting":
				return Ratings.Interesting;
			default:
				return Ratings.Overall;
			}
		}

		/// <summary>
		/// Scale for floats stored as JSON integers. A progress of 45.5 is saved as 45500 and read
		/// back as 45.5, and a rating of 0.75 is saved as 750.
		/// </summary>
		private int floatPrecision = 1000;
		/// <summary>
		/// -1 marks progress, level and timer as not loaded. ToJson writes a progress of 0 for
		/// negative values and omits a negative level.
		/// </summary>
		public float progress = -1f;
		public int level = -1;
		public float timer = -1F;
		private List<TaskResult> taskResults = new List<TaskResult>();
		private List<BestResult> bestResults = new List<BestResult>();
		private List<LessonRating> lessonRating = new List<LessonRating>();
		private string feedback = string.Empty;
		/// <summary>
		/// Reads and writes the feedback of currentLessonResult. The getter returns an empty string
		/// and the setter does nothing when there is no current result, and the setter trims
		/// trailing whitespace.
		/// </summary>
		public static string Feedback {
			get {
				LessonResult lr = currentLessonResult;
				if (lr != null) {
					return lr.feedback;
				}
				return string.Empty;
			}
			set {
				LessonResult lr = currentLessonResult;
				if (lr != null) {
					lr.feedback = value.TrimEnd();
				}
			}
		}

		/// <summary>
		/// Leaves lesson null, so SaveToLocal returns at once on such an instance until something
		/// else sets it.
		/// </summary>
		public LessonResult() {}

		/// <summary>
		/// Lesson.GetLessonByNumber can leave lesson null, in which case SaveToLocal and ToJson
		/// skip all lesson-bound data.
		/// </summary>
		public LessonResult(int lessonNo_) {
			this.lessonNo = lessonNo_;
			lesson = Lesson.GetLessonByNumber(lessonNo);
		}

		/// <summary>
		/// The outcome of UpdateFromJson in the JSON constructors. ReadFromLocalByLesson checks it
		/// before using the result.
		/// </summary>
		private bool _isSuccessUpdateJson;

		public bool IsSuccessUpdateJson {
			get {
				return _isSuccessUpdateJson;
			}
		}

		/// <summary>
		/// systemLevel is compared with the saved "level" to decide whether UpdateFromJson
		/// recomputes the result. isMigrationLvl4 suppresses that recomputation.
		/// </summary>
		public LessonResult(string json, int lessonNumber, int systemLevel, bool isMigrationLvl4 = false) {
			this.lessonNo = lessonNumber;
			_isSuccessUpdateJson = UpdateFromJson(json, systemLevel, isMigrationLvl4);
		}

		private LessonResult(JSONNode jsonObj, int lessonNumber, int systemLevel, bool isMigrationLvl4 = false) {
			this.lessonNo = lessonNumber;
			_isSuccessUpdateJson = UpdateFromJson(jsonObj, systemLevel, isMigrationLvl4);
		}
		/// <summary>
		/// Accepts a downloaded lesson result only when its "number" equals lessonNum, otherwise it
		/// returns false. It lists colorize_image image ids whose remote img_ts is newer than the
		/// local one, that are missing locally, or that are in the failed list, and returns their
		/// local paths in imgPathsForDnld. That array stays null when the remote result has no
		/// images. Example: remote {5:200, 6:100}, local {5:150, 6:100}, no failures gives only
		/// image 5's path.
		/// </summary>
		public static bool CheckUpdateFromLesJsonAndSave(string newLesResultJson, int lessonNum, string lesResultPath, out string[] imgPathsForDnld, bool isSave = true) {
			imgPathsForDnld = null;
			try {
				int newScr = 0;
				int lessonNumFromRes = 0;
				ulong tsFromLesRes = 0;
				Dictionary<int, ulong> remoteImagesTs = new Dictionary<int, ulong>();
				JSONNode tmpN = JSON.Parse(newLesResultJson);
				if (tmpN != null && tmpN.IsObject) {
					// Scores can be stored negative (UpdateScoresFromRemoteJson treats a negative
					// level score as done), so magnitudes are compared.
					newScr = Mathf.Abs(tmpN["score"].AsInt);
					tsFromLesRes = tmpN["ts"].AsULong;
					lessonNumFromRes = tmpN["number"].AsInt;
					if (lessonNumFromRes > 0) {
						GetImagesTsFromResJson(tmpN, ref remoteImagesTs);
					}
				}
				if (lessonNumFromRes == lessonNum) {
					if (remoteImagesTs.Count > 0) {
						Dictionary<int, ulong> localImagesTs = new Dictionary<int, ulong>();
						// When there is no local file or it does not parse, localImagesTs stays
						// empty and every remote image is queued for download.
						JSONNode localN = Storage.FileExists(lesResultPath) ? JSON.Parse(Storage.ReadString(lesResultPath)) : null;
						if (localN != null && localN.IsObject) {
							GetImagesTsFromResJson(localN, ref localImagesTs);
						}
						List<string> lImgPathsForDnld = new List<string>();
						foreach (KeyValuePair<int, ulong> pair in remoteImagesTs) {
							List<int> failedIds = new List<int>();
							// An id listed in the lesson's failedImgs.bytes is downloaded again
							// even when its timestamps match.
							string failedPathByLesson = GetFailedFilePathByLesNum(lessonNum);
							if (Storage.FileExists(failedPathByLesson)) {
								Storage.LoadList(failedPathByLesson, out failedIds);
							}
							int imgId = pair.Key;
							bool isFailedImgId = failedIds.Contains(imgId);
							bool isNotLocalImgTs = !localImagesTs.ContainsKey(imgId) || remoteImagesTs[imgId] > localImagesTs[imgId] || isFailedImgId;
							if (isNotLocalImgTs) {
								string pathNew = Storage.GetResultImagesFilePathByLanguage(Settings.Language, lessonNum, imgId);
								lImgPathsForDnld.Add(pathNew);
							}
						}
						// A count mismatch only means some images were already up to date, so it
						// is logged and not treated as an error.
						if (lImgPathsForDnld.Count != remoteImagesTs.Count) {
							Dbg.Log("remoteImagesTs.Count: " + remoteImagesTs.Count + " != imgPaths.Count: " + lImgPathsForDnld.Count, Color.cyan);
						}
						imgPathsForDnld = lImgPathsForDnld.ToArray();
					}
					// The file is written before the scores index is reconciled, so the index's
					// timestamp matches what is on disk.
					if (isSave) {
						Storage.WriteString(lesResultPath, newLesResultJson, false);
					}
					if (isSave) {
						// Brings the user scores JSON and ScoreAndTsFromScoresRes in line with
						// this result's score and ts, and may upload the scores.
						FixScoreInScoresResultIfNeed(lessonNum, newScr, tsFromLesRes);
					}
					return true;
				}
			} catch (Exception ex) {
				Debug.LogWarning("Unable to parse results JSON for lesson #" + lessonNum + "  " + ex.Message);
				Debug.Log("Incorrect JSON = " + newLesResultJson);
			}
			return false;
		}
		/// <summary>
		/// Builds the failed-image list path inside the lesson's result-image folder for the
		/// current language.
		/// </summary>
		static string GetFailedFilePathByLesNum (int lNum) {
			return Storage.GetResultImagesPathByLanguage(Settings.Language, lNum) + "/failedImgs.bytes";
		}
		static string GetFailedFilePath (string url) {
			return Path.GetDirectoryName(Storage.GetPathFromUrl(url)) + "/failedImgs.bytes";
		}

		/// <summary>
		/// Replaces the static failedImgsList as a side effect and returns true when that list is
		/// not empty.
		/// </summary>
		public static bool IsFailedImages (int lNum) {
			string path = GetFailedFilePathByLesNum(lNum);
			if(Storage.FileExists(path)) {
				Storage.LoadList(path, out failedImgsList);
			}
			else {
				failedImgsList = new List<int>();
			}
			bool isFailedImgs = failedImgsList.Count > 0;
			if (isFailedImgs) {
				Dbg.Log("=> Not downloaded RESULT Images for l#:" + lNum, Color.yellow);
			}
			return isFailedImgs;
		}

		/// <summary>
		/// Takes each image id from the file name between the first '-' and the last '.', so
		/// "x-42.png" gives 42, and a name without '-' is parsed from index 0. It counts as bad
		/// each entry flagged false in goodIdxs and each texture with a width or height of 1 or
		/// less, and returns that count. A null texture array gives 0.
		/// </summary>
		public static int SaveRemoteImagesAndSetFailed (string[] urls, Texture2D[] imgTextures, bool[] goodIdxs) {
			int[] imgIds = new int[urls.Length];
			for (int i = 0; i < urls.Length; i++) {
				string imgName = Path.GetFileName(Storage.GetPathFromUrl(urls[i]));
            	int startImgId = imgName.IndexOf('-') + 1;
            	int imgIdLetgh = imgName.LastIndexOf('.') - startImgId;
            	int.TryParse(imgName.Substring(startImgId, imgIdLetgh), out int imgId);
				imgIds[i] = imgId;
			}
			int badImgsCount = 0;
			for (int i = 0; imgTextures != null && i < imgTextures.Length; i++) {
				if (!goodIdxs[i]) {
					badImgsCount++;
					continue;
				}
				if (imgTextures[i].width <= 1 || imgTextures[i].height <= 1) {
					Dbg.Log("=> DONT't Save imgId: " + imgIds[i] + "  bad texture", Color.yellow);
					badImgsCount++;
				}
				else {
					Dbg.Log("=> Success Save imgId: " + imgIds[i], Color.green);
				}
			}
			return badImgsCount;
		}

		/// <summary>
		/// Adds id to img_ts pairs from every colorize_image task result. Dictionary.Add throws on
		/// a duplicate image id.
		/// </summary>
		static void GetImagesTsFromResJson (JSONNode tmpN, ref Dictionary<int, ulong> imagesTs) {
			JSONArray taskResultN = tmpN["task_results"].AsArray;
			for (int i = 0; taskResultN != null && i < taskResultN.Count; i++) {
				if (taskResultN[i]["type"] == "colorize_image") {
					JSONArray images = taskResultN[i]["result"]["images"].AsArray;
					for (int j = 0; images != null && j < images.Count; j++) {
						imagesTs.Add(images[j]["id"], images[j]["img_ts"]);
					}
				}
			}
		}

		/// <summary>Заполняет поля объекта  ранее сохранёнными в json формате данными.</summary>
		/// <param name="json"> Результаты  урока в формате  JSON .</param>
		private bool UpdateFromJson(string json, int levelOfDiffic, bool isMigrationLvl4 = false) {
			// Any exception from parsing or filling is logged with the raw JSON, and the method
			// returns false.
			JSONNode jsonObj = null;
			try {
				jsonObj = JSON.Parse(json);
				return UpdateFromJson(jsonObj, levelOfDiffic, isMigrationLvl4);
			} catch (Exception ex) {
				Debug.LogWarning("Unable to parse results JSON for lesson #" + lessonNo + "  " + ex.Message);
				Debug.Log("Incorrect JSON = " + json);
				return false;
			}
		}

		/// <summary>Заполняет поля объекта  ранее сохранёнными в JSONObject данными.</summary>
		/// <param name="N"> Результаты  урока в формате  JSONObject .</param>
		private bool UpdateFromJson(JSONNode N, int systemLevel, bool isMigrationLvl4 = false) {
			// A numeric "number" in the JSON overrides the constructor's lesson number, and the
			// Lesson is looked up again. Without a matching Lesson the method returns false and
			// fills nothing.
			if (N != null && !N.IsNull && N["number"].IsNumber) {
				lessonNo = N["number"].AsInt;
				lesson = Lesson.GetLessonByNumber(lessonNo);
			}
			if (lesson == null || N == null || N.IsNull) {
				return false;
			}
			if (N["ts"] != null) {
				resTs = (ulong) N["ts"].AsLong;
			}

			if (N["is_done"] != null) {
				isDone = N["is_done"].AsBool;
			}

			if (N["is_bonus_done"] != null) {
				isStickerGot = N["is_bonus_done"].AsBool;
			}

			if (N["is_stickers_viewed"] != null) {
				isStickersViewed = N["is_stickers_viewed"].AsBool;
			}

			if (N["progress"] != null) {
				// Stored scaled by floatPrecision: 100000 becomes 100.
				progress = N["progress"].AsFloat / floatPrecision;
			}

			// Score and the additional scores are read even when their keys are missing, and AsInt
			// then yields 0.
			score = Mathf.Abs(N["score"].AsInt);
			additionalScore = N["additional_score"].AsInt;
			additionalScoreOnStart = N["additional_score_on_start"].AsInt;
			additionalScoreOnReplay = N["additional_score_on_replay"].AsInt;
			teacherScore = N["teacher_score"].AsInt;

			if (N["published"] != null) {
				published = N["published"].AsBool;
			}

			// Loading a result also sets the lesson-wide static Lesson.timer, but only to a
			// non-negative value, and sets Lesson.timeOnSolveLesson.
			if (N["timer"] != null) {
				timer = (N["timer"].AsFloat / floatPrecision);
				if (timer >= 0f) {
					Lesson.timer = timer;
				}
			}
			
			if (N["time_on_solve"] != null) {
				Lesson.timeOnSolveLesson = (N["time_on_solve"].AsFloat / floatPrecision);
			}

			// Mistakes, tasks in a row and replays live on the Lesson object, not on this
			// instance. ToJson reads them back from there.
			if (N["mistakes"] != null) {
				lesson.mistakesCurrent = N["mistakes"].AsInt;
			}
			if (N["mistakes_total"] != null) {
				lesson.mistakesTotal = N["mistakes_total"].AsInt;
			}
			if (N["tasks_in_row"] != null) {
				lesson.tasksInRow = N["tasks_in_row"].AsInt;
			}
			if (N["replays"] != null) {
				lesson.replays = N["replays"].AsInt;
			}

			if (N["task_replays"] != null && N["task_replays"].IsArray) {
				for (int i = 0; i < N["task_replays"].AsArray.Count; i++) {
					lesson.TaskReplaysSetCount(N["task_replays"].AsArray[i]["id"].AsInt, N["task_replays"].AsArray[i]["cnt"].AsInt);
				}
			}

			if (N["level"] != null) {
				level = N["level"].AsInt;
			}

			if (N["rating_asked"] != null) {
				ratingAskedCount = N["rating_asked"].AsInt;
			}

			// Cleared first, so reloading replaces best results instead of appending to them.
			bestResults.Clear();
			if (N["best_results"] != null && N["best_results"].IsArray) {
				for (int i = 0; i < N["best_results"].AsArray.Count; i++) {
					BestResult br;
					br.taskId = N["best_results"].AsArray[i]["task_id"].AsInt;
					br.value = N["best_results"].AsArray[i]["value"].AsInt;
					bestResults.Add(br);
				}
			}

			lessonRating.Clear();
			if (N["ratings"] != null && N["ratings"].IsArray) {
				for (int i = 0; i < N["ratings"].AsArray.Count; i++) {
					LessonRating lr;
					lr.key = (Ratings) N["ratings"].AsArray[i]["key"].AsInt;
					// 750 in the JSON becomes 0.75.
					lr.value = N["ratings"].AsArray[i]["value"].AsFloat / floatPrecision;
					lessonRating.Add(lr);
				}
			}

			// Feedback is replaced only by a string value. Otherwise the previous feedback stays.
			if (!N["feedback"].IsNull && N["feedback"].IsString) {
				feedback = N["feedback"].Value;
			}

			// Entries with no type or with type "error" are skipped. The result class is resolved
			// by name as "Cyvibex.Models.Results.Task" plus ToCamelCase(type) plus "Result".
			taskResults.Clear();
			if (N["task_results"] != null && N["task_results"].IsArray) {
				for (int i = 0; i < N["task_results"].AsArray.Count; i++) {
					float iTime = Time.realtimeSinceStartup;
					JSONNode resTypeJson = N["task_results"].AsArray[i]["type"];
					JSONNode viewType = N["task_results"].AsArray[i]["view_type"];
					string type = (resTypeJson != null) ? resTypeJson.Value : string.Empty;
					if (!string.IsNullOrEmpty(type) && type != "error") {
						try {
							string resViewType = viewType != null ? viewType.Value : string.Empty;
							// A view_type of "chat" overrides the task type, so chat tasks load
							// into the chat result class.
							if (!string.IsNullOrEmpty(resViewType) && resViewType == "chat") {
								type = "chat";
							}

							Type taskResultType = Type.GetType("Cyvibex.Models.Results.Task" + Cyvibex.Utils.TextUtils.ToCamelCase(type) + "Result");
							// For an unknown type, Type.GetType returns null and
							// Activator.CreateInstance throws. The catch below logs this, that
							// entry is dropped and loading continues.
							TaskResult taskResult_ = (TaskResult) Activator.CreateInstance(taskResultType);
							taskResult_.UpdateFromJson(N["task_results"].AsArray[i].ToString());
							BestResult br = bestResults.Find(r => r.taskId == taskResult_.taskId);
							// A found best result has a positive taskId. The default struct
							// returned for a miss has 0.
							if (br.taskId > 0) {
								taskResult_.currentBestResult = br.value;
							}
							taskResults.Add(taskResult_);
						} catch (System.Exception e) {
							Debug.LogWarning("Unable to update task <" + TextUtils.ToCamelCase(type) + "> result from JSON: “" +
								e.Message + "”. Stack trace:\n" + e.StackTrace);
						}
						float iiTime = Time.realtimeSinceStartup - iTime;
						// Any single task result taking more than 0.12 s to load is reported.
						if (iiTime > 0.12f) {
							Debug.LogWarning("Lesson " + lessonNo + " task #" + i +
								"(" + type + ") took " + iiTime.ToString("f3") + "s to load results!");
						}
					}
				}
			}
			// Recomputes when a saved level exists and differs from systemLevel, or when progress
			// is -1 or missing. Example: saved level 2 with system level 3 sets isMigrated and
			// recomputes with loadLesson true. GetResultFromLocalByLesson passes -1, so any saved
			// level triggers this unless isMigrationLvl4 is set.
			if (level != -1) {
				if (level != systemLevel || progress <= -1f) {
					if (!isMigrationLvl4) {
						isMigrated = true;
						UpdateScoreAndIsDone(true);
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Calls UpdateScoreAndIsDone first, which also saves per-level scores, so the score
		/// written is current. toCompare holds everything except ts, timer and time_on_solve, which
		/// lets SaveToLocal tell real changes from timestamp updates.
		/// </summary>
		public string ToJson (out string toCompare) {
			JSONNode root = JSON.Parse("{}");
			root["number"] = (JSONNode) lessonNo;
			UpdateScoreAndIsDone(false, true);
			root["score"] = score;
			// Boolean flags are written only when true. UpdateFromJson leaves such fields at their
			// defaults when the keys are missing.
			if (isDone) {
				root["is_done"] = isDone;
			}
			if (isStickerGot) {
				root["is_bonus_done"] = isStickerGot;
			}
			if (isStickersViewed) {
				root["is_stickers_viewed"] = isStickersViewed;
			}
			// A negative progress is written as 0, and 100 is written as 100000.
			root["progress"] = (progress >= 0f) ? (int) (progress * floatPrecision) : 0;
			root["additional_score"] = additionalScore;
			root["additional_score_on_start"] = additionalScoreOnStart;
			root["additional_score_on_replay"] = additionalScoreOnReplay;
			root["teacher_score"] = teacherScore;
			root["published"] = published;

			if (lesson != null && lesson.mistakesCurrent > 0) {
				root["mistakes"] = (JSONNode) lesson.mistakesCurrent;
			}
			if (lesson != null && lesson.mistakesTotal > 0) {
				root["mistakes_total"] = (JSONNode) lesson.mistakesTotal;
			}
			if (lesson != null && lesson.tasksInRow > 0) {
				root["tasks_in_row"] = (JSONNode) lesson.tasksInRow;
			}
			if (lesson != null && lesson.replays > 0) {
				root["replays"] = (JSONNode) lesson.replays;
			}
			// Only replay entries with a positive task id and count are kept. Indexing a missing
			// key and calling AsArray lets SimpleJSON create the array on the first Add.
			int count = lesson != null ? lesson.taskReplays.Count : 0;
			for (int i = 0; i < count; i++) {
				if (lesson != null && lesson.taskReplays[i].taskId > 0 && lesson.taskReplays[i].count > 0) {
					JSONNode tr = JSON.Parse("{}");
					tr["id"] = (JSONNode) lesson.taskReplays[i].taskId;
					tr["cnt"] = (JSONNode) lesson.taskReplays[i].count;
					root["task_replays"].AsArray.Add(tr);
				}
			}

			if (level >= 0) {
				root["level"] = (JSONNode) level;
			}

			if (ratingAskedCount > 0) {
				root["rating_asked"] = (JSONNode) ratingAskedCount;
			}

			for (int i = 0; i < taskResults.Count; i++) {
				// Each task result is given the lesson before it serializes itself.
				taskResults[i].lesson = lesson;
				JSONNode resultN = JSON.Parse(taskResults[i].ToJson());
				root["task_results"].AsArray.Add(resultN);
			}

			for (int i = 0; i < bestResults.Count; i++) {
				// Entries with a non-positive task id or a zero value are dropped.
				if (bestResults[i].taskId > 0 && bestResults[i].value != 0) {
					JSONNode br = JSON.Parse("{}");
					br["task_id"] = (JSONNode) bestResults[i].taskId;
					br["value"] = (JSONNode) bestResults[i].value;
					root["best_results"].AsArray.Add(br);
				}
			}
			for (int i = 0; i < lessonRating.Count; i++) {
				// Zero ratings are dropped, and 0.75 is written as 750.
				if (lessonRating[i].value > 0f) {
					JSONNode lr = JSON.Parse("{}");
					lr["key"] = (JSONNode) ((int) lessonRating[i].key);
					lr["value"] = (JSONNode) ((int) (lessonRating[i].value * floatPrecision));
					root["ratings"].AsArray.Add(lr);
				}
			}
			if (!string.IsNullOrEmpty(feedback)) {
				root["feedback"] = (JSONNode) feedback;
			}
			// The snapshot is taken before ts, timer and time_on_solve are added, so those fields
			// never affect the change check.
			toCompare = root.ToString();
			root["ts"] = (JSONNode) resTs;
			// Timer values come from the static Lesson fields, not from this instance's timer
			// field.
			if (Lesson.timer >= 0f) {
				root["timer"] = (JSONNode) (int) (Lesson.timer * floatPrecision);
			}
			if (Lesson.timeOnSolveLesson > 0f) {
				root["time_on_solve"] = (JSONNode) (int) (Lesson.timeOnSolveLesson * floatPrecision);
			}
			return root.ToString();
		}

		/// <summary>
		/// The last timestamp-free JSON of this lesson. The first SaveToLocal fills it from disk
		/// with ts, timer and time_on_solve removed.
		/// </summary>
		string toCompareLast;

		/// <summary> Проверяет результат урока на заверение. </summary>
		public bool UpdateScoreAndIsDone (bool loadLesson = false, bool createLevelsScoresStr = false) {
			bool isLessonCompleted = true;
			var totalAdditionalScore = 0;
			if (lesson == null || lesson.SomePropertiesOfTasks == null || lesson.SomePropertiesOfTasks.Length == 0) {
				if (!loadLesson) {
					return false;
				}
				if (lesson == null) {
					lesson = Lesson.GetLessonByNumber(lessonNo);
				}
				if (lesson == null || !lesson.UpdateFromLocalStorage()) {
					return false;
				}
			}

			var numLevels = 5;
			var score_levels = numLevels;
			// Six fresh slots start as done, and each counted task that is not done clears the
			// flag through the &= below.
			if (createLevelsScoresStr) {
				this.scoresAndIsDonePerLevel = new Scores.ScoreAndIsDone[6];
				for (var i = 0; i < this.scoresAndIsDonePerLevel.Length; ++i) {
					this.scoresAndIsDonePerLevel[i] = new Scores.ScoreAndIsDone();
					this.scoresAndIsDonePerLevel[i].isDone = true;
				}
			}

			int tasksDoneCount = 0, tasksCountVisible = 0;
			// Every task goes through the per-level pass, and only visible tasks count towards
			// isDone and progress.
			foreach (var task in lesson.SomePropertiesOfTasks) {
				if (task.taskIsOptional || task.isResultHidden ||
					((task.belongsToGroupId != -1) && (task.belongsToGroupId != task.taskId)) || task.points <= 0) {
					continue;
				}
				var taskResult = this.GetTaskResult_(task.taskId);
				if (createLevelsScoresStr) {
					for (var i = 0; i < this.scoresAndIsDonePerLevel.Length; ++i) {
						// Slots 0 to 3 take tasks tagged with that level, provided the lesson
						// allows it: empty levelTags allow all levels and null allows none. Slots
						// 4 and 5 take every task that has any level tags.
						var allLevels = i == numLevels - 1;
						var lessonHasSuchTaskLevel = lesson.levelTags != null && (lesson.levelTags.Count == 0 || lesson.levelTags.Contains("level-" + i));
						if (task.taskLevels != null & lessonHasSuchTaskLevel && task.taskLevels.Contains(i.ToString()) ||
							((task.taskLevels != null && task.taskLevels.Length > 0) && (i == score_levels || allLevels))
							) {
							bool taskIsDone = false;
							if (taskResult != null) {
								// Slots 0 to 4 add the points of done tasks. Slot 5 instead sums
								// a_score and is forced to not done.
								if (i < score_levels) {
									if (taskResult.IsDone()) {
										if (task.points > 0) {
											this.scoresAndIsDonePerLevel[i].score += task.points;
										}
										taskIsDone = true;
									}
									else if (task.flow != Task.Flow.Normal && task.points <= 0) {
										taskIsDone = true;
									}
								}
								else {
									this.scoresAndIsDonePerLevel[i].score += taskResult.a_score;
									this.scoresAndIsDonePerLevel[i].isDone = false;
								}
							}
							if (i < score_levels) {
								if (taskIsDone) {
									this.scoresAndIsDonePerLevel[i].doneTaskCount++;
								}
								this.scoresAndIsDonePerLevel[i].taskCount++;
								this.scoresAndIsDonePerLevel[i].isDone &= taskIsDone;
							}
						}
					}
				}

				if (!task.isVisible) {
					continue;
				}
				tasksCountVisible++;
				var isDone = false;
				if (taskResult != null) {
					if (taskResult.IsDone()) {
						isDone = true;
					}
					else if (task.flow != Task.Flow.Normal && task.points <= 0) {
						isDone = true;
					}
					// Additional score sums a_score across visible tasks that have a result,
					// whether or not they are done.
					totalAdditionalScore += taskResult.a_score;
				}
				if (isDone) {
					tasksDoneCount++;
				}
				else {
					isLessonCompleted = false;
				}
			}

			if (createLevelsScoresStr) {
				for (var i = 0; i < this.scoresAndIsDonePerLevel.Length; ++i) {
					// A slot with no points is never reported as done, even when all its tasks are
					// done.
					if(this.scoresAndIsDonePerLevel[i].score == 0) {
						this.scoresAndIsDonePerLevel[i].isDone = false;
					}
					if (i < score_levels) {
						int doneTaskCount = this.scoresAndIsDonePerLevel[i].doneTaskCount;
						int taskCount = this.scoresAndIsDonePerLevel[i].taskCount;
						// A done slot reports 100. Otherwise it is the integer percentage of done
						// tasks: 2 of 3 gives (int) 66.6, which is 66.
						var progress = this.scoresAndIsDonePerLevel[i].isDone ? 100 :
							(taskCount > 0 ? (int) (100f * doneTaskCount / taskCount) : 0);
						this.scoresAndIsDonePerLevel[i].progress = progress;
					}
				}
				Scores.currLangScores.SaveScoresAndIsDoneByLevel(lesson.number, this.scoresAndIsDonePerLevel);
			}

			additionalScore = totalAdditionalScore;
			if(this.scoresAndIsDonePerLevel != null) {
				// The lesson score is slot 4 (all levels), but only when the per-level slots
				// exist, which may be from an earlier call.
				score = Mathf.Abs(this.scoresAndIsDonePerLevel[4].score);
			}
			isDone = isLessonCompleted;
			// level takes the current system difficulty, so a later load with the same level does
			// not trigger recomputation.
			level = Settings.LevelOfDifficulty;
			progress = isLessonCompleted ? 100 : (100f * tasksDoneCount / tasksCountVisible);
			return isLessonCompleted;
		}

		/// <summary>
		/// For lesson 12 this gives "&lt;results folder for language&gt;/lesson-12.json".
		/// </summary>
		public static string GetStorageResultPath (int lessonNum) {
			return GetStoragePath() + "/lesson-" + lessonNum + ".json";
		}

		/// <summary>
		/// The last per-level scores string for this lesson. The first SaveToLocal fills it from
		/// the scores file entry keyed by lesson number.
		/// </summary>
		string resStrLast;
		/// <summary> Сохраняет результат урока в локальное хранилище. </summary>
		public void SaveToLocal () {
			if (lesson == null) {
				return;
			}
			resTs = (ulong) TimeUtils.EpochSeconds;

			string lessonResultJson = ToJson(out string toCompare);
			string path = GetStorageResultPath(lessonNo);
			if (string.IsNullOrEmpty(toCompareLast)) {
				toCompareLast = Storage.ReadString(path);
				if (!string.IsNullOrEmpty(toCompareLast)) {
					JSONNode n = JSON.Parse(toCompareLast);
					if (n != null && n.IsObject) {
						// Timestamp fields are removed so the disk copy is comparable with
						// toCompare.
						n.Remove(n["ts"]);
						n.Remove(n["timer"]);
						n.Remove(n["time_on_solve"]);
					}
					toCompareLast = n.ToString();
				}
			}
			bool isSave = false;
			// Both sides are normalised the same way: spaces are removed and newlines replaced, so
			// formatting differences do not count as changes.
			string tmp1 = toCompare.Replace(" ", string.Empty).Replace('\n', '\0');
			string tmp2 = toCompareLast != null ? toCompareLast.Replace(" ", string.Empty).Replace('\n', '\0') : string.Empty;
			if (tmp1 != tmp2 ) {
				Storage.WriteString(path, lessonResultJson, false);
				toCompareLast = toCompare;
				isSave = true;
				Dbg.LogDebug(" ======= Save LESSON result to local path = " + path, Color.magenta);
			}
			if (string.IsNullOrEmpty(resStrLast)) {
				resStrLast = Storage.ReadString(GetStoragePath() + Scores.scoresFileName);
				if (!string.IsNullOrEmpty(resStrLast)) {
					JSONNode N = JSON.Parse(resStrLast);
					if (N != null && N.IsObject) {
						JSONNode les_N = N[lessonNo.ToString()];
						if (les_N != null && !les_N.IsNull) {
							resStrLast = les_N.Value;
						}
					}
				}
			}
			// Builds the per-level scores string for this result and outputs the maximum XP used
			// for the user scores JSON.
			string resStr = Scores.GetLevelsScoresString(this, out var scoreMaxXP, resTs);
			if (!string.IsNullOrEmpty(resStr)) {
				if (resStr != resStrLast || (User.IsDnldValid && isSave)) {
					Scores.currLangScores.SaveCurrentLangScoreByLessonNum(lessonNo, resStr);
					if (User.IsDnldValid) {
						Scores.ToUserScoresJson(lessonNo, scoreMaxXP, resTs);
						// When results come from the listener, the lesson's result timestamp map
						// is also updated and serialized to disk.
						if (User.isResultsFromListener) {
							User.localLessonsResultsTS[lessonNo] = resTs;
							Storage.SerializeObj(User.localLessonsResultsTS, User.localLessonsResultsPath);
						}
					}
					Scores.SaveScoreJsonToLocal();
					resStrLast = resStr;
				}
			}
			if (isSave) {
				PlayGamesScript.SetAchivements();
				if (User.IsUserVELVATIX) {
					// Progress comes from the scores index, not from this instance's progress
					// field.
					int progress = (int) GetProgress(lessonNo);
					int taskId = -1;
					bool isTaskDone = false;
					if (lesson.CurrentTaskScript != null && lesson.CurrentTaskScript.CurrentTask != null) {
						Task task1 = lesson.CurrentTaskScript.CurrentTask;
						taskId = task1.taskId;
						TaskResult r = GetTaskResult(task1);
						isTaskDone = r != null ? r.IsDone() : false;
					}					
					User.AddActivity(lesson.isSystem ? User.ActivityType.SysScene : User.ActivityType.Lesson,
						lessonNo, progress, taskId, isTaskDone);
				}
			}
		}

		/// <summary>
		/// Scores go first, then the lesson result. A lessonID of 0 or less uploads only the
		/// scores.
		/// </summary>
		static void TryUploadResultsToDB (int lessonID, bool isNeedUploadScores) {
			if (isNeedUploadScores) {
				UploadScoresToDB();
			}
			if (lessonID > 0) {
				UploadLessonResultsToDB(lessonID);
			}
		}
		public static string currUserScoresJsonStr;
		/// <summary>
		/// Writes the new timestamp to ScoreResTsPath before the upload starts, so the local
		/// timestamp is at least as new as the uploaded scores.
		/// </summary>
		static void UploadScoresToDB () {
			if (!string.IsNullOrEmpty(LessonResult.currUserScoresJsonStr) && currUserScoresJsonStrNew != LessonResult.currUserScoresJsonStr) {
				long scoresTs = new System.DateTimeOffset(DateTime.Now).ToUnixTimeSeconds();
				Dbg.Log("#=> START UPLOAD scoresJson to DB:  scoresTs = " + scoresTs, Color.magenta);
				Storage.WriteString(Storage.ScoreResTsPath, scoresTs.ToString(), false);
				DBUtils.UploadUserScoresRes(DBUtils.currentUser, LessonResult.currUserScoresJsonStr, scoresTs, (res) => {
					Dbg.Log("#=> Success UPLOAD scoresJson to DB:   scoresTs = " + scoresTs, Color.magenta);
				});
			}
		}
		/// <summary>
		/// Shows the loading dialog and uploads the lesson file, then collects newly painted image
		/// ids, which clears their flags and rewrites the file, and uploads each image.
		/// isImagesInResult is captured by the result callback, so once images are found that
		/// callback leaves hiding the dialog to the image callbacks.
		/// </summary>
		static void UploadLessonResultsToDB (int lessonNum) {
			TaskUtils.ShowDialogWithLoadingInd(true);
			string lessonResultJson = Storage.ReadString(GetStorageResultPath(lessonNum));
			if (!string.IsNullOrEmpty(lessonResultJson) && lessonResultJson != lessonResultJsonLast) {
				bool isImagesInResult = false;
				Dbg.Log("#=> Start UPLOAD RESULT to DB of L#" + lessonNum, Color.magenta);
				DBUtils.UploadUserLessonResult(DBUtils.currentUser, lessonNum, lessonResultJson, 0, () => {
					if (!isImagesInResult) { TaskUtils.ShowDialogWithLoadingInd(false); }
				});

				List<int> imgIdsList = GetImgFilesListAndSetPaintFlag(ref lessonResultJson, lessonNum);

				if (imgIdsList.Count > 0) {
					isImagesInResult = true;
					Dbg.Log("#=> Start upload IMAGES to DB" + "  of L#" + lessonNum + " imgCount = " + imgIdsList.Count, Color.magenta);
					foreach (int imgId in imgIdsList) {
						string imgPath = Storage.GetResultImagesFilePathByLanguage(Settings.Language, lessonNum, imgId);
						DBUtils.UploadUserLessonResultImage(DBUtils.currentUser, lessonNum, Storage.GetAbsolutePath(imgPath),
						(tuple) => {
							TaskUtils.ShowDialogWithLoadingInd(false);
						});
					}
				}
			}
			else {
				TaskUtils.ShowDialogWithLoadingInd(false);
			}
		}

		/// <summary>
		/// Posts the scores JSON with the current epoch timestamp to the "all" results endpoint,
		/// then handles only the first queued lesson. On success it stores the timestamp and either
		/// uploads that lesson's result or drops the lesson from the queue when its file is empty.
		/// With no scores JSON it reports success without uploading.
		/// </summary>
		static void UploadScoresAndResultJson (Action<bool> callback) {
			var soresResTs = (ulong) TimeUtils.EpochSeconds;
			if (string.IsNullOrEmpty(currUserScoresJsonStr)) {
				isResultsUploading = false;
				callback?.Invoke(true);
				return;
			}
			if (User.lessonsToUpload.Count == 0) {
				callback?.Invoke(true);
			}
			isResultsUploading = true;
			string url = Storage.GetUrlFromPath("/api/results/" + User.UserPathId + "/" + Settings.Language + "/all");
			// The endpoint is always called over https, even when the storage base URL is http.
			if (url.StartsWith("http:")) {
				url = url.Replace("http:", "https:");
			}
			var firstLessonToUpload = User.lessonsToUpload.ElementAt(0);
			int lessonNum = firstLessonToUpload.Key;
			string lessonResultJson = Storage.ReadString(GetStorageResultPath(lessonNum));
			Dictionary<string, object> fields = new Dictionary<string, object>() {
				{ "results_ts", soresResTs },
				{ "result", currUserScoresJsonStr }
			};
			Dbg.Log("#=> Start UPLOAD userScoresJson to url = " + url + "   ts = " + soresResTs);
			Backend.SendSomeFields(fields, null, url, Backend.GetTokenHeaders(), new Action<bool, string>((success, isSendErr) => {
				if (success) {
					Dbg.Log("#=> Success UPLOAD userScoresJson:   ts = " + soresResTs, Color.magenta);
					Storage.WriteString(Storage.ScoreResTsPath, soresResTs.ToString(), false);
					if (!string.IsNullOrEmpty(lessonResultJson)) {
						UploadLessonResult(lessonNum, lessonResultJson, callback);
					}
					else {
						if (User.lessonsToUpload.ContainsKey(lessonNum)) {
							User.lessonsToUpload.Remove(lessonNum);
							User.WriteLessonsListToUploadResult();
						}
						callback?.Invoke(true);
						isResultsUploading = false;
					}
				}
				else {
					// On failure isResultsUploading is cleared and the user sees a network failure
					// message. The lesson stays queued for a later attempt.
					callback?.Invoke(false);
					isResultsUploading = false;
					Dbg.Log("#=> Fail UPLOAD userScoresJson", Color.yellow);
					DownloadScript.ShowFailedCheckNetworkMessage("LessonResultNotUploaded", "UploadedFailedTitle", "upload_failed");
				}
			}));
		}

		/// <summary>
		/// Posts one lesson's JSON to its "lesson-&lt;n&gt;" endpoint. On success it uploads the
		/// newly painted images that exist on disk in a single request to the lesson's image
		/// folder, and removes the lesson from the persisted upload queue. The callback runs once:
		/// from the image request when images were sent, otherwise at the end. Empty JSON reports
		/// success at once.
		/// </summary>
		static void UploadLessonResult (int lessonNum, string lessonResultJson, Action<bool> callback = null) {
			string url = Storage.GetUrlFromPath("/api/results/" + User.UserPathId + "/" + Settings.Language + "/lesson-" + lessonNum);
			if (url.StartsWith("http:")) {
				url = url.Replace("http:", "https:");
			}
			Dbg.Log("#=> Start UPLOAD Result of L#" + lessonNum + " url = " + url);
			if (string.IsNullOrEmpty(lessonResultJson)) {
				Dbg.Log("#=> SendResultJson: lessonResultJson = NULL or EMPTY!!!");
				isResultsUploading = false;
				callback?.Invoke(true);
				return;
			}
			Dictionary<string, object> fields = new Dictionary<string, object>() {
				{ "result", lessonResultJson },
			};
			Backend.SendSomeFields(fields, null, url, Backend.GetTokenHeaders(), new Action<bool, string>((success, isSendErr) => {
				bool isImagesInResult = false;
				if (success) {
					Dbg.Log("#=> Success UPLOAD Result of L#" + lessonNum + " " + TextUtils.Truncate4Log(lessonResultJson, 50), Color.magenta);
					List<int> imagesForUpload = GetImgFilesListAndSetPaintFlag(ref lessonResultJson, lessonNum);
					if (imagesForUpload.Count > 0) {
						string lImgFolder = Storage.GetResultImagesPathByLanguage(Settings.Language, lessonNum);
						Dbg.Log("#=> Start upload IMAGES of L#" + lessonNum + " imgCount = " + imagesForUpload.Count, Color.magenta);
						Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
						for (int i = 0; i < imagesForUpload.Count; i++) {
							int imgId = imagesForUpload[i];
							string imgPath = Storage.GetResultImagesFilePathByLanguage(Settings.Language, lessonNum, imgId);
							string imgName = Path.GetFileName(imgPath);
							if (Storage.FileExists(imgPath)) {
								files.Add(imgName, Storage.ReadBytes(imgPath));
							}
						}
						if (files.Count > 0) {
							isImagesInResult = true;
							// The callback and the clearing of isResultsUploading are moved into
							// the image request, so they wait for images to finish. Success
							// requires both posts to succeed.
							RequestScript.InstantiateRequest().StartPostRequest(lImgFolder, files, Backend.GetTokenHeaders(), (s, u) => {
								if (s) {
									Dbg.Log("#=> SUCCESS upload IMAGES of L#" + lessonNum + " imgCount = " + imagesForUpload.Count, Color.magenta);
								}
								callback?.Invoke(success && s);
								isResultsUploading = false;
							});
						}
					}
					if (User.lessonsToUpload.ContainsKey(lessonNum)) {
						User.lessonsToUpload.Remove(lessonNum);
						User.WriteLessonsListToUploadResult();
					}
				}
				else {
					Dbg.Log("#=> Fail UPLOAD LESSON RESULT L#" + lessonNum, Color.yellow);
					DownloadScript.ShowFailedCheckNetworkMessage("LessonResultNotUploaded", "UploadedFailedTitle", "upload_failed");
				}
				if (!isImagesInResult) {
					callback?.Invoke(success);
					isResultsUploading = false;
				}
			}));
		}

		/// <summary>
		/// Returns the ids of colorize_image images flagged new_painted and sets those flags to
		/// false. Only when any were found is the updated JSON returned through lessonResultJson
		/// and written to the lesson file, so the next upload does not send them again. Example:
		/// images {3: true, 4: false} gives [3], and the file then has both flags false.
		/// </summary>
		static List<int> GetImgFilesListAndSetPaintFlag (ref string lessonResultJson, int lessonId) {
			List<int> imgList = new List<int>();
			JSONNode tmpN = JSON.Parse(lessonResultJson);
			if (tmpN != null && tmpN.IsObject) {
				JSONArray taskResultN = tmpN["task_results"].AsArray;
				for (int i = 0; taskResultN != null && i < taskResultN.Count; i++) {
					if (taskResultN[i]["type"] == "colorize_image") {
						JSONArray images = taskResultN[i]["result"]["images"].AsArray;
						for (int j = 0; images != null && j < images.Count; j++) {
							if(images[j]["new_painted"].AsBool){
								imgList.Add(images[j]["id"]);
								images[j]["new_painted"] = false;
							}
						}
					}
				}
			}
			if (imgList.Count > 0) {
				lessonResultJson = tmpN.ToString();
				Storage.WriteString(GetStorageResultPath(lessonId), lessonResultJson, false);
			}
			return imgList;
		}

		/// <summary>
		/// Non-null while the upload queue coroutine runs. That coroutine resets it when it
		/// finishes.
		/// </summary>
		static Coroutine tryUploadLessonResultFromQueryCo;
		/// <summary>
		/// Starts the queue coroutine only when lessons are queued, none is running and no upload
		/// is in progress. Otherwise the callback runs immediately.
		/// </summary>
		static void TryUploadLessonResultFromQuery (Action callback) {
			Dbg.Log("Try UPLOAD LESSON RESULTS lessonsToUpload.Count = " + User.lessonsToUpload.Count, Color.cyan);
			if (User.lessonsToUpload.Count > 0 && tryUploadLessonResultFromQueryCo == null && !isResultsUploading) {
				tryUploadLessonResultFromQueryCo = CyvibexController.mainScript.StartCoroutine(TryUploadLessonResultFromQueueIe(callback));
			}
			else {
				callback?.Invoke();
			}
		}

		/// <summary>
		/// Each pass waits frame by frame for one scores-and-lesson upload to finish. The loop
		/// stops when the queue is empty or its size did not change between passes. Example: sizes
		/// 3 then 2 continue, while 3 then 3 stop. Without updated scores, one idle pass sets
		/// repeatCount and stops the loop.
		/// </summary>
		static IEnumerator TryUploadLessonResultFromQueueIe (Action callback) {
			CyvibexController.ShowWaitingIndicator();
			int repeatCount = 0;
			int countLast = 0;
			while(User.lessonsToUpload.Count > 0) {
				bool wasResult = false;
				if (isUserScoresJsonWasUpdated) {
					UploadScoresAndResultJson((success) => {
						wasResult = true;
					});
				}
				else {
					wasResult = true;
					repeatCount = 1;
				}
				while(!wasResult) {
					yield return null;
				}
				int count = User.lessonsToUpload.Count;
				if (count > 0 && count == countLast) {
					repeatCount++;
				}
				else {
					countLast = count;
				}
				if (repeatCount >= 1) {
					break;
				}
			}
			CyvibexController.HideWaitingIndicator();
			callback?.Invoke();
			tryUploadLessonResultFromQueryCo = null;
		}
		static Coroutine CheckDnldTimeMaxCo;
		/// <summary>
		/// Counts the time down by frame delta. If it is not stopped first, it shows a download
		/// failure, hides the waiting indicator and reports false. FillScoreAndTsDictionary stops
		/// it when the download returns.
		/// </summary>
		static IEnumerator CheckDnldTimeMaxIe (float time, Action<bool> callbackTex) {
			while (time > 0f) {
				time -= Time.deltaTime;
				yield return null;
			}
			DownloadScript.ShowFailedCheckNetworkMessage("DownloadFailedTitle", "dnld_failed", "");
			CyvibexController.HideWaitingIndicator();
			CheckDnldTimeMaxCo = null;
			callbackTex?.Invoke(false);
		}
		public static bool isDnldProcessing = false;
		/// <summary>
		/// Loads the local scores JSON if none is cached, and starts a 7-second timeout whose
		/// callback rebuilds ScoreAndTsFromScoresRes from that local JSON. It then downloads the
		/// zipped scores file with a timestamp suffix and passes the text and error to
		/// FillScoreAndTsDictionary.
		/// </summary>
		static void DnldScoresResultsFromBackend (int selectedUserId, Action<bool> callback = null) {
			string userScoresJsonPath = UserScoresPath;
			if (string.IsNullOrEmpty(LessonResult.currUserScoresJsonStr)) {
				LessonResult.currUserScoresJsonStr = Storage.ReadString(userScoresJsonPath);
			}

			CyvibexController.ShowWaitingIndicator();
			CheckDnldTimeMaxCo = CyvibexController.mainScript.StartCoroutine(CheckDnldTimeMaxIe(7f, (s) => {
				ScoreAndTsFromScoresRes.Clear();
				FillScoreAndTsFromScoresRes(LessonResult.currUserScoresJsonStr);
				callback?.Invoke(s);
			}));

			Dbg.Log("#=> Start Dnld Scores Result path = " + userScoresJsonPath + "”.", Color.cyan);
			DownloadScript dScriptScores = DownloadScript.InstantiateDownload(2);
			string url = Storage.GetUrlFromPath(userScoresJsonPath);
			if (url.StartsWith("http:")) {
				url = url.Replace("http:", "https:");
			}
			dScriptScores.StartDownloadStringAsZip(url, Storage.GetUrlSuffixForTimestamp(), false,
				(newScoresJson, err) => {
				FillScoreAndTsDictionary(newScoresJson, err, callback);
			}, Backend.GetTokenHeaders());
		}

		/// <summary>
		/// Matches on task id only, ignoring the task type, and returns null when there is no
		/// match.
		/// </summary>
		public TaskResult GetTaskResult_ (int taskId_) {
			for (int i = 0; i < taskResults.Count; i++) {
				if (taskResults[i].taskId == taskId_) {
					return taskResults[i];
				}
			}
			return null;
		}

		/// <summary>
		/// Returns the number of done task results, not a percentage.
		/// </summary>
		public int GetTasksProgress () {
			int doneCount = 0;
			for (int i = 0; i < taskResults.Count; i++) {
				if (taskResults[i].IsDone()) {
					doneCount++;
				}
			}
			return doneCount;
		}

		/// <summary>
		/// The share of lesson tasks that have any stored result: 3 results for 12 tasks gives 25.
		/// A lesson with no tasks gives 0.
		/// </summary>
		public float TasksHasResultPercent {
			get {
				if (lesson.TaskCount <= 0) {
					return 0f;
				}
				return 100f * taskResults.Count / lesson.TaskCount;
			}
		}

		public float TasksDoneCount {
			get {
				return taskResults.FindAll(t => t.IsDone()).Count;
			}
		}

		public static void Clear () {
			migrateResults.Clear();
		}

		/// <summary>
		/// Assigns currentLessonResult before checking the parse outcome, so after a failed parse
		/// the field holds the unfilled instance and the method returns false. A result recomputed
		/// during loading is saved immediately.
		/// </summary>
		public static bool ReadFromLocalByLesson (int lessonNum) {
			string path = GetStorageResultPath(lessonNum);
			if (Storage.FileExists(path)) {
				currentLessonResult = new LessonResult(Storage.ReadString(path), lessonNum, Settings.LevelOfDifficulty, false);
				if (!currentLessonResult._isSuccessUpdateJson) {
					return false;
				}
				if (currentLessonResult.isMigrated) {
					currentLessonResult.SaveToLocal();
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// Does not touch currentLessonResult. Passing -1 as the system level means any saved level
		/// triggers recomputation unless isMigrationLvl4 is set.
		/// </summary>
		public static LessonResult GetResultFromLocalByLesson (int lessonNum, bool isMigrationLvl4 = false) {
			string path = GetStorageResultPath(lessonNum);
			if (Storage.FileExists(path)) {
				return new LessonResult(Storage.ReadString(path), lessonNum, -1, isMigrationLvl4);
			}
			return null;
		}

		/// <summary>
		/// Returns 0 for empty JSON, a missing or null "ts", or a parse result that is null.
		/// </summary>
		public static ulong GetTsFromJson (string json) {
			if (!string.IsNullOrEmpty(json)) {
				JSONNode N = JSON.Parse(json);
				if (N != null && !N.IsNull) {
					JSONNode tsN = N["ts"];
					if (tsN == null || tsN.IsNull) {
						return 0;
					}
					return tsN.AsULong;
				}
			}
			return 0;
		}

		/// <summary>
		/// Searches "level0" to "level3", then "levelAll", and the first node holding the lesson
		/// wins. ts is taken only when element 0 is positive. scoreMax is element 1 of a
		/// single-level entry, or element 5 of a levelAll entry. Example: "level2": {"7": [500,
		/// 45]} gives ts 500 and scoreMax 45.
		/// </summary>
		public static ulong GetResultTsFromCurScoresJson (int lessonNum, out int scoreMax) {
			ulong ts = 0;
			scoreMax = 0;
			if (string.IsNullOrEmpty(currUserScoresJsonStr)) {
				currUserScoresJsonStr = Storage.ReadString(UserScoresPath);
			}
			if (!string.IsNullOrEmpty(currUserScoresJsonStr)) {
				JSONNode N = JSON.Parse(currUserScoresJsonStr);
				if (N != null && !N.IsNull) {
					for (int curLevel = 0; curLevel < 5; curLevel++) {
						JSONNode levelNode = (curLevel == 4) ? N["levelAll"] : N["level" + curLevel];
						if (levelNode == null) {
							continue;
						}
						JSONNode lessonN = levelNode[lessonNum.ToString()];
						if (lessonN != null && lessonN.IsArray) {
							if (lessonN.AsArray[0].AsInt > 0) {
								ts = lessonN.AsArray[0].AsULong;
							}
							scoreMax = (curLevel == 4 ? lessonN.AsArray[5] : lessonN.AsArray[1]).AsInt;
							scoreMax = Mathf.Abs(scoreMax);
							break;
						}
					}
				}
			}
			return ts;
		}

		public static string UserScoresPath {
			get {
				return Storage.GetResultPathByLanguage(Settings.Language) + Scores.userScoresFileName;
			}
		}

		/// <summary>
		/// Handles the downloaded scores JSON, where null means the download failed. A 401 error
		/// marks the users list as stale. On failure with local scores, the user gets a token
		/// message or a host reachability check. With no local scores, the indicator is hidden and
		/// a failure shown. The remote JSON is applied when there are no local scores and the
		/// remote text is non-empty, or when it differs from the local text. In every other success
		/// case the local scores are kept.
		/// </summary>
		static void FillScoreAndTsDictionary (string newScoresJson, string err, Action<bool> callback = null) {
			string userScoresJsonPath = UserScoresPath;

			// The download returned first, so the timeout coroutine must not also report a
			// failure.
			if (CheckDnldTimeMaxCo != null) {
				CyvibexController.mainScript.StopCoroutine(CheckDnldTimeMaxCo);
			}

			bool localScoresIsNew = false;
			bool isFailScoresDnld = false;
			if (newScoresJson == null) {
				bool isAuthErr = err.IndexOf("401", StringComparison.Ordinal) > -1;
				if (isAuthErr) {
					User.isUsersListWasUpdated = false;
				}
				if (!string.IsNullOrEmpty(currUserScoresJsonStr)) {
					if (isAuthErr) {
						DownloadScript.DownloadFailedCheckNetworkMessage("Wrong TOKEN, users scores dnld fail", true);
					}
					else {
						DownloadScript.DetectReachableHost(jStr => {
						});
					}
				}
				else {
					CyvibexController.HideWaitingIndicator();
					DownloadScript.DownloadFailedCheckNetworkMessage(isAuthErr ? "Wrong TOKEN, users scores dnld fail" : "Users scores result download error", true);
				}
			}
			else {
				CyvibexController.HideWaitingIndicator();
				Dbg.Log("#=> Dnld SUCCESS Scores Results " + (newScoresJson != currUserScoresJsonStr ? " - NEW JSON " : " NOT new json"));
				if (string.IsNullOrEmpty(currUserScoresJsonStr)) {
					localScoresIsNew = true;
					isFailScoresDnld = newScoresJson != string.Empty;
				}
				else {
					if (newScoresJson == "") {
						isFailScoresDnld = false;
						localScoresIsNew = true;
					}
					else if(currUserScoresJsonStr != newScoresJson) {
						localScoresIsNew = isFailScoresDnld = true;
					}
					else {
						isFailScoresDnld = false;
						localScoresIsNew = true;
					}
				}
			}
			ScoreAndTsFromScoresRes.Clear();
			Dictionary<int, long[]> curScoresResDict = GetDictFromScoresJson(!string.IsNullOrEmpty(currUserScoresJsonStr) ?
				JSON.Parse(currUserScoresJsonStr) : null);

			// isFailScoresDnld here selects applying the remote JSON. UpdateScoresFromRemoteJson
			// also refills ScoreAndTsFromScoresRes, so only the other branch fills it from local
			// data.
			if (isFailScoresDnld) {
				UpdateScoresFromRemoteJson(newScoresJson, userScoresJsonPath, curScoresResDict);
				Dbg.Log("#=> UpdateScoresFromRemoteJson !  RESET AreAllFilesPresentReturnedTrue");
			}
			else {
				isUserScoresJsonWasUpdated = localScoresIsNew;
				FillScoreAndTsFromScoresRes(curScoresResDict);
			}

			Scores.RefreshScoreForUsersAndLessonsJson();
			// Reports true on every success path and false when the download failed.
			callback?.Invoke(localScoresIsNew);
		}

		static void FillScoreAndTsFromScoresRes (Dictionary<int, long[]> curScoresResDict) {
			foreach (KeyValuePair<int, long[]> scrPair in curScoresResDict) {
				AddToScoreAndTsFromScoresRes(scrPair);
			}
		}

		static void FillScoreAndTsFromScoresRes (string userScoresJsonStr) {
			FillScoreAndTsFromScoresRes(GetDictFromScoresJson(!string.IsNullOrEmpty(currUserScoresJsonStr) ?
				JSON.Parse(userScoresJsonStr) : null));
		}

		/// <summary>
		/// Keeps the first entry seen for a lesson. FixScores is the way to replace an existing
		/// entry.
		/// </summary>
		static void AddToScoreAndTsFromScoresRes (KeyValuePair<int, long[]> scrPair) {
			ScoreAndTsProp st;
			st.ts = (ulong) scrPair.Value[0];
			st.scoreMax = Mathf.Abs((int) scrPair.Value[5]);
			if (!ScoreAndTsFromScoresRes.ContainsKey(scrPair.Key)) {
					ScoreAndTsFromScoresRes.Add(scrPair.Key, st);
			}
		}

		/// <summary>
		/// The scores JSON has "level0" to "level3" and "levelAll" nodes, each mapping
		/// lesson-number strings to arrays. Every array is normalised to six longs: ts, level 0 to
		/// 3 scores, and max. A short [ts, score] array puts the score in its level slot and in
		/// slot 5, so "level2": {"7": [500, 45]} gives [500, 0, 0, 45, 0, 45]. Arrays longer than 4
		/// are copied element by element.
		/// </summary>
		static Dictionary<int, long[]> GetDictFromScoresJson (JSONNode N) {
			Dictionary<int, long[]> dict = new Dictionary<int, long[]>();
			if (N != null && !N.IsNull) {
				for (int curLevel = 0; curLevel < 5; curLevel++) {
					JSONNode levelNode = (curLevel == 4) ? N["levelAll"] : N["level" + curLevel];
					if (levelNode == null) {
						continue;
					}
					foreach (KeyValuePair<string, JSONNode> level in levelNode) {
						if (level.Key != null && int.TryParse(level.Key, out int lNum)) {
							JSONNode scoreNode = level.Value;
							if (scoreNode.IsArray) {
								long[] nums = new long[6];
								for (int i = 0; i < nums.Length; i++) {
									nums[i] = (long)scoreNode.AsArray[i];
								}
								nums[0] = scoreNode.AsArray[0].AsLong;
								if (scoreNode.AsArray.Count > 4) {
									for (int i = 1; i < scoreNode.AsArray.Count; i++) {
										nums[i] = scoreNode.AsArray[i].AsLong;
									}
								}
								else {
									int scoreMax = scoreNode.AsArray[1].AsInt;
									for (int i = 1; i < 5; i++) {
										nums[i] = i == curLevel+1 ? scoreMax : 0;
									}
									nums[5] = scoreMax;
								}
								int scoreXP = Mathf.Abs((int)nums[5]);
								// When a lesson appears under several level nodes, the entry with
								// the larger absolute max replaces the earlier one. On a tie, the
								// earlier entry stays.
								int iScoreMax = dict.TryGetValue(lNum, out long[] iScoreArr) ? Mathf.Abs((int)iScoreArr[5]) : -1;
								if (scoreXP > iScoreMax) {
									if (iScoreMax > -1) {
										dict.Remove(lNum);
									}
									dict.Add(lNum, nums);
								}
							}
						}
					}
				}
			}
			return dict;
		}

		/// <summary>
		/// Compares the remote scores timestamp on User with the one stored in ScoreResTsPath,
		/// where a missing or unparseable value counts as 0. Remote 200 against local 150 takes the
		/// remote JSON, stores 200 locally and uploads in the fill callback when asked. Otherwise
		/// the index is rebuilt from local scores and the uploads run directly. The callback
		/// reports whether remote scores were taken.
		/// </summary>
		public static void TryDnldScoresResultAndUplIfNeed (int userId, Action<bool> callback = null, int lessonID = 0, bool isNeedUploadScores = false, string logPrefix = "") {
			long remoteScoresTs = User.ScoresResTs;
			long.TryParse(Storage.ReadString(Storage.ScoreResTsPath), out long localScoresTs);
			Dbg.Log("TryDnldScores-" + logPrefix + " remoteScoresTs: " + remoteScoresTs + "  localScoresTs:" + localScoresTs +
				(remoteScoresTs > localScoresTs ? " => UPDATE" : ""), Color.cyan);
			if (remoteScoresTs > localScoresTs) {
				isUserScoresJsonWasUpdated = true;
				Dbg.Log(logPrefix + "NEED TO DOWNLOAD SCORES", Color.cyan);
				string remoteScoresJson = User.ScoresResJson;
				Dbg.Log(logPrefix + "GET SCORES: " + remoteScoresJson, Color.yellow);
				Storage.WriteString(Storage.ScoreResTsPath, remoteScoresTs.ToString(), false);
				FillScoreAndTsDictionary(remoteScoresJson, "", (res) => {
					Dbg.Log(logPrefix + "FILL SCORES WITH NEW VALUES WITH RES=" + res, res ? Color.yellow : Color.red);
					if (lessonID > 0 || isNeedUploadScores) {
						TryUploadResultsToDB(lessonID, isNeedUploadScores);
					}
				});
				callback?.Invoke(true);
			}
			else {
				Dbg.Log(logPrefix + " NOT NEED download scores", Color.cyan);
				if (string.IsNullOrEmpty(currUserScoresJsonStr)) {
					currUserScoresJsonStr = Storage.ReadString(UserScoresPath);
				}
				ScoreAndTsFromScoresRes.Clear();
				FillScoreAndTsFromScoresRes(currUserScoresJsonStr);
				TryUploadResultsToDB(lessonID, isNeedUploadScores);
				callback?.Invoke(false);
			}
		}

		/// <summary>
		/// Puts one lesson's normalised array into scoresN under the narrowest fitting key, then
		/// removes the lesson from the other level keys. No non-zero level slot stores [ts, slot]
		/// under the current difficulty's level. One non-zero slot stores [ts, score] under that
		/// level, so [500, 0, 30, 0, 0, 30] gives "level1": {"7": [500, 30]}. Two or more store the
		/// full array under "levelAll".
		/// </summary>
		public static void UsersScoresStrToJson (JSONNode scoresN, long[] scorArr, int lNum) {
			int notZeroLevels = 0;
			for (int i = 1; i < 5; i++) {
				if (scorArr[i] != 0) {
					notZeroLevels++;
					if (notZeroLevels > 1) {
						break;
					}
				}
			}
			if (notZeroLevels == 0) {
				string levelName = string.Empty;
				for (int i = 1; i < scorArr.Length; i++) {
					// The slot index is the difficulty plus 1. For difficulty 4 that is slot 5,
					// the max, while the key is still named "level4".
					if (i - 1 == Settings.LevelOfDifficulty) {
						string name = "level" + Settings.LevelOfDifficulty;
						// A missing level node is created as an empty object before the lesson is
						// added.
						JSONNode levelN = scoresN[name] != null ? scoresN[name] : (scoresN[name] = JSON.Parse("{}"));
						if (levelN != null) {
							levelN[lNum.ToString()] = JSON.Parse("[" + scorArr[0] + "," + scorArr[i] + "]");
							levelName = name;
							break;
						}
					}
				}
				if (!string.IsNullOrEmpty(levelName)) {
					RemoveOtherLessonN(scoresN, lNum, levelName);
				}
			}
			else if (notZeroLevels == 1) {
				string levelName = string.Empty;
				for (int i = 1; i < scorArr.Length; i++) {
					if (scorArr[i] != 0) {
						string name = "level" + (i - 1);
						JSONNode levelN = scoresN[name] != null ? scoresN[name] : (scoresN[name] = JSON.Parse("{}"));
						if (levelN != null) {
							levelN[lNum.ToString()] = JSON.Parse("[" + scorArr[0] + "," + scorArr[i] + "]");
							levelName = name;
							break;
						}
					}
				}
				if (!string.IsNullOrEmpty(levelName)) {
					RemoveOtherLessonN(scoresN, lNum, levelName);
				}
			}
			else {
				string name = "levelAll";
				JSONNode levelN = scoresN[name] != null ? scoresN[name] : (scoresN[name] = JSON.Parse("{}"));
				if (levelN != null) {
					levelN[lNum.ToString()] = JSON.Parse("[" + string.Join(",", scorArr) + "]");
				}
				RemoveOtherLessonN(scoresN, lNum, name);
			}
		}

		/// <summary>
		/// Removes the lesson from the first other level node that holds it, then returns. On the
		/// way it removes level nodes found empty, including one emptied by this removal.
		/// </summary>
		static void RemoveOtherLessonN (JSONNode scoresN, int lNum, string newLvlName) {
			for (int i = 0; i < 5; i++) {
				string name = i == 4 ? "levelAll" : "level" + i;
				if (name == newLvlName) {
					continue;
				}
				JSONNode levelN = scoresN[name];
				if (levelN == null) {
					continue;
				}
				JSONNode lessonN = levelN[lNum.ToString()];
				if (lessonN != null && lessonN.IsArray) {
					levelN.Remove(lNum.ToString());
					if (levelN.Count == 0) {
						scoresN.Remove(levelN);
					}
					return;
				}
				if (levelN.Count == 0) {
					scoresN.Remove(levelN);
				}
			}
		}

		/// <summary>
		/// Rebuilds the user scores JSON and the per-lesson scores string from the remote JSON,
		/// merged with local values. It marks each lesson's files for re-checking and writes both
		/// files. It then reinitialises Scores totals, adding the start and replay bonuses of
		/// migrateResults, and refreshes the score panels. With no lessons in the remote JSON,
		/// nothing is written.
		/// </summary>
		static void UpdateScoresFromRemoteJson (string newUserScoresJson, string scoresJsonPathForUser, Dictionary<int, long[]> curScoresResDict) {
			if (string.IsNullOrEmpty(newUserScoresJson)) {
				isUserScoresJsonWasUpdated = false;
				return;
			}
			JSONNode remoteN = JSON.Parse(newUserScoresJson);
			if (remoteN == null || remoteN.IsNull) {
				isUserScoresJsonWasUpdated = false;
				return;
			}
			int totAScore = remoteN["tot_a_score"].AsInt;
			int totScore = remoteN["tot_score"].AsInt;
			Dictionary<int, long[]> remoteScoresDict = GetDictFromScoresJson(remoteN);
			JSONNode scoresN = JSON.Parse("{}");
			scoresN["tot_a_score"] = totAScore;
			scoresN["tot_score"] = totScore;
			string scoresStr = string.Empty;
			foreach (KeyValuePair<int, long[]> pair in remoteScoresDict) {
				int lNum = pair.Key;
				long[] scores = pair.Value;
				Lesson l = Lesson.GetLessonByNumber(lNum);
				if (l != null) {
					l.AreAllFilesPresentReturnedTrue = false;
				}
				if (curScoresResDict.ContainsKey(lNum)) {
					long[] curScores = curScoresResDict[lNum];
					ulong remoteTs = (ulong) scores[0];
					int remoteScoreMax = Mathf.Abs((int) scores[5]);
					ulong curTs = (ulong) curScores[0];
					int curScoreMax = Mathf.Abs((int) curScores[5]);
					// Unless the remote entry is newer in both timestamp and max, each slot keeps
					// whichever value has the larger magnitude. Example: remote [100, 0, 40, 0, 0,
					// 40] and local [120, 0, 50, 0, 0, 50] give [120, 0, 50, 0, 0, 50].
					if (remoteTs <= curTs || remoteScoreMax <= curScoreMax) {
						for (int i = 0; i < scores.Length; i++) {
							if (Mathf.Abs(curScores[i]) > Mathf.Abs(scores[i])) {
								scores[i] = curScores[i];
							}
						}
					}
				}
				AddToScoreAndTsFromScoresRes(new KeyValuePair<int, long[]>(lNum, scores));
				UsersScoresStrToJson(scoresN, scores, lNum);
				string lessonStr = string.Empty;
				string progressStr = string.Empty;
				// Builds "<n>":"s1 s2 s3 s4 0 0 p1 p2 p3 p4,0" with Scores.separator between the
				// parts. A negative level score is written as its magnitude plus "+", and its
				// progress becomes 100. Otherwise progress is 0.
				for (int i = 1; scores.Length == 6 && i < 5; i++) {
					int levelScore = (int) scores[i];
					lessonStr += Mathf.Abs(levelScore).ToString() + (levelScore < 0 ? "+" : string.Empty) + Scores.separator.ToString();
					progressStr += (levelScore < 0 ? "100" : "0") + (i < 4 ? Scores.separator.ToString() : string.Empty);
					if (i == 4) {
						lessonStr += "0" + Scores.separator.ToString() + "0" + Scores.separator.ToString();
						lessonStr += progressStr + ",0";
						lessonStr = "\"" + lNum + "\":\"" + lessonStr + "\"";
					}
				}
				scoresStr += lessonStr + ",";
			}
			newUserScoresJson = scoresN.ToString();
			Lesson.SaveAssetsDownloadedList();
			isUserScoresJsonWasUpdated = true;
			if (string.IsNullOrEmpty(scoresStr)) {
				return;
			}
			currUserScoresJsonStr = newUserScoresJson;
			Storage.WriteString(scoresJsonPathForUser, newUserScoresJson, false);
			Dbg.Log("#=> UpdateScoresFromRemoteJson: " + TextUtils.Truncate4Log(newUserScoresJson, 500));
			if (scoresStr.EndsWith(",")) {
				scoresStr = scoresStr.Remove(scoresStr.Length - 1);
			}
			scoresStr = "{" + scoresStr + "}";
			Scores.currLangScores.scoresJsonByLg = scoresStr;
			Storage.WriteString(GetStoragePath() + Scores.scoresFileName, scoresStr, false);
			Scores.InitLessonsScores(false);
			Scores.currLangScores.CurrentLangTotalScore = totScore;
			Scores.currLangScores.CurrentLangTotalAdditionalScore = totAScore + GetAdditionalScoreOnStartAndOnReplay();
			Scores.InitTotalScores(false, true);
			if (StarScorePanel.Instance != null) {
				StarScorePanel.Instance.SetScoreText(Scores.TotalScores, false);
			}
			if (DiamondScorePanel.Instance != null) {
				DiamondScorePanel.Instance.SetScoreText(Scores.TotalAdditionalScores, false);
			}
		}

		/// <summary>
		/// Compares the index entry for this lesson with a downloaded lesson result. The lesson's
		/// scores-JSON entry and the index are rewritten with the result's ts and score when the
		/// index max is larger, or when the maxima are equal but the timestamps differ. Only the
		/// equal-max case also uploads the scores. Example: index {100, 50} with result score 50
		/// and ts 120 rewrites and uploads, while a result score of 60 changes nothing.
		/// </summary>
		static void FixScoreInScoresResultIfNeed (int lessonNum, int scoreFromLesRes, ulong newLesResTs) {
			ulong curScoresResTs = ScoreAndTsFromScoresRes.Contains(lessonNum) ?
				((ScoreAndTsProp) ScoreAndTsFromScoresRes[lessonNum]).ts : 0;
			bool isNeedToUploadScores;
			int curScoreMax = ScoreAndTsFromScoresRes.Contains(lessonNum) ?
				((ScoreAndTsProp) ScoreAndTsFromScoresRes[lessonNum]).scoreMax : 0;
			isNeedToUploadScores = curScoreMax == scoreFromLesRes && !(newLesResTs == curScoresResTs);
			if (curScoreMax > scoreFromLesRes || isNeedToUploadScores) {
				if (string.IsNullOrEmpty(currUserScoresJsonStr)) {
					currUserScoresJsonStr = Storage.ReadString(UserScoresPath);
				}
				if (!string.IsNullOrEmpty(currUserScoresJsonStr)) {
					JSONNode N = JSON.Parse(currUserScoresJsonStr);
					if (N != null && !N.IsNull) {
						for (int curLevel = 0; curLevel < 5; curLevel++) {
							JSONNode levelNode = (curLevel == 4) ? N["levelAll"] : N["level" + curLevel];
							if (levelNode == null) {
								continue;
							}
							foreach (KeyValuePair<string, JSONNode> level in levelNode) {
								if (level.Key != null && int.TryParse(level.Key, out int lNum) && lNum == lessonNum) {
									level.Value.AsArray[0] = newLesResTs;
									// Long arrays keep the max in slot 5, and short [ts, score]
									// arrays keep it in slot 1.
									if (level.Value.AsArray.Count > 4) {
										level.Value.AsArray[5] = scoreFromLesRes;
									}
									else {
										level.Value.AsArray[1] = scoreFromLesRes;
									}
									FixScores(lNum, newLesResTs, scoreFromLesRes);
									Dbg.Log("#=> Fix FixScoreOrTsInScoresResult L#" + lessonNum
										+ " scoreFromLesRes = " + scoreFromLesRes + " tsFromLesRes = " + newLesResTs, Color.yellow);
								}
							}
						}
					}
					currUserScoresJsonStr = N.ToString();
					Storage.WriteString(UserScoresPath, currUserScoresJsonStr, false);
				}
				if (isNeedToUploadScores) {
					DBUtils.UploadUserScoresRes(DBUtils.currentUser, LessonResult.currUserScoresJsonStr, (long) newLesResTs, null);
				}
			}
		}

		/// <summary>
		/// Resets the lesson's index entry to ts 0 and max 0, so IsNeedDnld then returns false for
		/// it.
		/// </summary>
		public static void FixScoresIfResultNull (int lNum) {
			FixScores(lNum, 0, 0);
		}

		/// <summary>
		/// Replaces any existing entry, unlike AddToScoreAndTsFromScoresRes, which keeps the first.
		/// </summary>
		static void FixScores (int lNum, ulong newLesResTs, int scoreFromLesRes) {
			if (ScoreAndTsFromScoresRes.Contains(lNum)) {
				ScoreAndTsFromScoresRes.Remove(lNum);
			}
			ScoreAndTsProp st;
			st.ts = newLesResTs;
			st.scoreMax = scoreFromLesRes;
			ScoreAndTsFromScoresRes.Add(lNum, st);
		}

		/// <summary>
		/// Returns false when the index has no timestamp for the lesson, and true when there is no
		/// local result file. Otherwise it returns true when the index max beats the local score,
		/// or when they are equal and the index timestamp is newer. Example: index {200, 50} with
		/// local score 50 and ts 150 gives true.
		/// </summary>
		public static bool IsNeedDnld (int lessonNum) {
			int scoreMax = 0;
			ulong curScoresResTs = ScoreAndTsFromScoresRes.Contains(lessonNum) ?
				((ScoreAndTsProp) ScoreAndTsFromScoresRes[lessonNum]).ts : 0;
			int curScoresResMax = ScoreAndTsFromScoresRes.Contains(lessonNum) ?
				((ScoreAndTsProp) ScoreAndTsFromScoresRes[lessonNum]).scoreMax : 0;
			if (curScoresResTs == 0) {
				return false;
			}

			string resPath = GetStorageResultPath(lessonNum);
			if (!Storage.FileExists(resPath)) {
				return true;
			}
			JSONNode N = JSON.Parse(Storage.ReadString(resPath));
			ulong localResTs = 0;
			if (N != null && N.IsObject) {
				scoreMax = Mathf.Abs(N["score"].AsInt);
				localResTs = N["ts"].AsULong;
			}
			bool isNeedToFixScores = curScoresResMax == scoreMax && curScoresResTs > localResTs;
			if (curScoresResMax > scoreMax || isNeedToFixScores) {
				return true;
			}
			return false;
		}

		/// <summary>
		/// True when the language's results folder exists and lists at least one file of any kind.
		/// </summary>
		public static bool IsAtLeastOneResultFileExists (string languge) {
			string dirPath = Storage.GetResultPathByLanguage(languge);
			if (Storage.DirectoryExists(dirPath)) {
				string[] files = Storage.GetFileList(dirPath);
				if (files != null && files.Length > 0) {
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Does nothing when everything loads from the web. Otherwise it loads every
		/// "lesson-&lt;n&gt;.json" in the results folder into migrateResults, so "lesson-12.json"
		/// gives lesson 12, and ignores other files. If any result was recomputed, all loaded
		/// results are saved again. Returns whether anything was loaded.
		/// </summary>
		public static bool ReadAllFromLocal () {
			migrateResults.Clear();
			if (Settings.LoadAllFromWeb) {
				return false;
			}
			int systemLevel = Settings.LevelOfDifficulty;
			string dirPath = GetStoragePath();
			if (Storage.DirectoryExists(dirPath)) {
				string[] files = Storage.GetFileList(dirPath);
				if (files == null) {
					return false;
				}
				bool anyMigrated = false;
				for (int i = 0; i < files.Length; i++) {
					string numStr = Regex.Match(Regex.Match(files[i], "lesson-([0-9]+).json").Value, "[0-9]+").Value;
					if (!string.IsNullOrEmpty(numStr) && int.TryParse(numStr, out int lNum)) {
						LessonResult lr = new LessonResult(Storage.ReadString(files[i]), lNum, systemLevel, false);
						migrateResults.Add(lNum, lr);
						anyMigrated |= lr.isMigrated;
					}
				}
				if (anyMigrated) {
					SaveAllToLocal();
				}
			}
			return migrateResults.Count > 0;
		}

		/// <summary>
		/// Deletes every file the folder listing returns, not only lesson files. The scores files
		/// built from the same folder path can be removed too.
		/// </summary>
		public static void RemoveAllFromLocal () {
			migrateResults.Clear();
			string dirPath = GetStoragePath();
			if (Storage.DirectoryExists(dirPath)) {
				string[] files = Storage.GetFileList(dirPath);
				if (files != null) {
					for (int i = 0; i < files.Length; i++) {
						Storage.DeleteFile(files[i]);
					}
				}
			}
		}

		/// <summary>
		/// SaveToLocal writes only results whose timestamp-free JSON changed.
		/// </summary>
		public static void SaveAllToLocal () {
			foreach (DictionaryEntry d in migrateResults) {
				((LessonResult) d.Value).SaveToLocal();
			}
		}

		/// <summary>
		/// Sends one analytics event per task result of a recognised kind. Classify results with at
		/// most four answers are sent as answer0 and onward. Non-chat input_text results send their
		/// text. Non-chat choose_answers results of the single-choice image or default view, or
		/// MultiAnyCorrect, send the first chosen answer. Exceptions, such as a failed cast, are
		/// logged and end the report.
		/// </summary>
		public static void ReportResultsToAnalytics (Lesson lesson) {
			LessonResult lessonResult = currentLessonResult;
			if (lessonResult == null || lesson == null || lessonResult.taskResults == null) {
				return;
			}
			try {
				for (int i = 0; i < lessonResult.taskResults.Count; i++) {
					TaskResult taskResult = lessonResult.taskResults[i];
					if (taskResult == null) {
						continue;
					}
					string eventName = string.Empty;
					Dictionary<string, object> eventParams = new Dictionary<string, object>() {
						{ "taskID", taskResult.taskId.ToString() },
						{ "lessonID", lesson.number.ToString() },
						{ "result", taskResult.ToJson() },
						{ "language", lesson.language },
					};
					if (!string.IsNullOrEmpty(lesson.GetBTIdString)) {
						eventParams.Add("btLessonID", lesson.GetBTIdString);
					}
					if (taskResult.taskType != null && taskResult.taskType == "classify") {
						TaskClassifyResult classifyResult = (TaskClassifyResult) taskResult;
						if (classifyResult.answers != null && classifyResult.answers.Length <= 4) {
							eventName = "classifyResults";
							for (int j = 0; j < classifyResult.answers.Length; j++) {
								eventParams.Add("answer" + j, classifyResult.answers[j]);
							}
						}
					}
					if (taskResult.taskType != null && taskResult.taskViewType != null && taskResult.taskType == "input_text" && !taskResult.taskViewType.Contains("chat")) {
						TaskInputTextResult inputTextResult = (TaskInputTextResult) taskResult;
						eventParams.Add("answer", inputTextResult.text);
						eventName = "inputTextResults";
					}
					if (taskResult.taskType != null && taskResult.taskViewType != null && taskResult.taskType == "choose_answers" && !taskResult.taskViewType.Contains("chat")) {
						TaskChooseAnswers task = (TaskChooseAnswers) lesson.GetTaskById(taskResult.taskId);
						// A choose_answers result whose task is missing ends the whole report, not
						// just this entry.
						if (task == null) {
							Debug.LogWarning("Task is NULL, returning.");
							return;
						}
						if ((task.view == TaskChooseAnswers.View.Images || task.view == TaskChooseAnswers.View.Default) && task.choice == TaskChooseAnswers.Choice.Single
							|| task.answType == Task.AnswType.MultiAnyCorrect) {
							TaskChooseAnswersResult chooseResult = (TaskChooseAnswersResult) taskResult;
							string answer = "no answer";
							int answerId = -1;
							int answerInx = -1;
							if (chooseResult.answerIds != null && chooseResult.answerIds.Length != 0 && chooseResult.answerInxs != null && chooseResult.answerInxs.Length != 0) {
								answerId = chooseResult.answerIds[0];
								answerInx = chooseResult.answerInxs[0];
								answer = answerId.ToString();
								// The last answer with a matching id supplies the text. Without a
								// choice, the event carries -1 and "no answer".
								for (int j = 0; j < task.answers.Length; j++) {
									if (task.answers[j].id == answerId) {
										answer = task.answers[j].text;
									}
								}
							}
							eventParams.Add("answerId", answerId.ToString());
							eventParams.Add("answerInx", answerInx.ToString());
							eventParams.Add("answer", answer);
							eventName = "chooseAnyAnswerResults";
						}
					}
					if (!string.IsNullOrEmpty(eventName)) {
						Main.SendEvent(eventName, eventParams);
					}
				}
			} catch (Exception ex) {
				Dbg.LogWarning("Unable ReportResultsToAnalytics  " + ex.Message);
			}
		}

		/// <summary>
		/// Returns null for lessons that ReadAllFromLocal did not load.
		/// </summary>
		public static LessonResult MigrateScoreLessonResult (int lessonNo_) {
			if (migrateResults != null && migrateResults.Contains(lessonNo_)) {
				return (LessonResult) migrateResults[lessonNo_];
			}
			return null;
		}

		/// <summary>
		/// Restarts the lesson shown in the lesson scene, which is not necessarily the lesson of
		/// currentLessonResult. It carries over ratings and feedback, and best results when
		/// saveBestResults is set. It deletes the saved file and creates and saves a fresh result.
		/// A fully completed result also unlocks the repeat-lesson achievement.
		/// </summary>
		public static void RemoveLessonResult (bool saveBestResults = true) {
			List<BestResult> brl = null;
			List<LessonRating> lr = null;
			string fb = string.Empty;
			LessonResult lessonResult = currentLessonResult;
			if (lessonResult != null) {
				if (lessonResult.progress >= 100f) {
					if (PlayGamesScript.signedIn) {
						PlayGamesScript.UnlockAchievement("YOUR_PLAY_GAMES_ACHIEVEMENT_ID");
					}
					CyvibexController.achievementHandler.UnlockAchievement(CyvibexController.AchievementsIds.RepeatLesson, PlayGamesScript.signedIn);
				}
				if (saveBestResults) {
					brl = lessonResult.bestResults;
				}
				lr = lessonResult.lessonRating;
				fb = lessonResult.feedback;
				currentLessonResult = null;
			}
			int lessonNum = CyvibexController._LessonScene.lesson.number;
			string path = GetStorageResultPath(lessonNum);
			if (Storage.FileExists(path)) {
				Storage.DeleteFile(path);
			}
			CreateNewLessonResult(lessonNum, brl, lr, fb);
			CyvibexController._LessonScene.isCreateNewResult = true;
		}

		static string GetStoragePath () {
			return Storage.GetResultPathByLanguage(Settings.Language);
		}

		/// <summary>
		/// Marks every stored task result done and adds done results for tasks with HasResult that
		/// had none. When anything changed, it saves first, and ToJson already recomputes the score
		/// during that save. It then recomputes and sets published.
		/// </summary>
		public void SetTasksVerified () {
			bool changed = false;
			for (int i = 0; i < lesson.TaskCount; i++) {
				Task task = lesson.GetTaskByIndex(i);
				if (task != null && taskResults != null) {
					bool taskFound = false;
					for (int j = 0; j < taskResults.Count; j++) {
						if (task.taskId == taskResults[j].taskId) {
							TaskResult tr = taskResults[j];
							if (!tr.IsDone()) {
								tr.status = TaskResult.Status.Done;
								taskResults[j] = tr;
								changed = true;
							}
							taskFound = true;
							break;
						}
					}
					if (!taskFound && task.HasResult) {
						TaskResult taskResult = new TaskResult();
						taskResult.taskId = task.taskId;
						taskResult.taskType = task.type;
						taskResult.taskVersion = task.version;
						taskResult.status = TaskResult.Status.Done;
						taskResults.Add(taskResult);
						changed = true;
					}
				}
			}
			if(changed) {
				SaveToLocal();
				UpdateScoreAndIsDone();
				published = true;
			}
		}

		/// <summary>
		/// Matches on id and requires the same type, or an empty stored type, so a stored result of
		/// a different type for the same id is ignored.
		/// </summary>
		public static TaskResult GetTaskResult (Task task) {
			if (task == null) { Dbg.LogWarning("GetTaskResult --- task = null !!!"); return null; }
			var lessonResult = currentLessonResult;
			if (lessonResult == null) { Dbg.Log("GetTaskResult --- currentLessonResult = null !!! taskId = " + task.taskId); return null; }
			for (int i = 0; i < lessonResult.taskResults.Count; i++) {
				if (lessonResult.taskResults[i].taskId == task.taskId) {
					if (task.type == lessonResult.taskResults[i].taskType || string.IsNullOrEmpty(lessonResult.taskResults[i].taskType)) {
						return lessonResult.taskResults[i];
					}
				}
			}
			return null;
		}

		/// <summary>
		/// When a task's major version is above the version stored with its result, or the result
		/// has no version, the result is replaced by a blank one carrying the new version. The
		/// lesson is saved and recomputed for each replacement.
		/// </summary>
		public static void CheckTasksVersion (Lesson lesson) {
			var lessonResult = currentLessonResult;
			if (lessonResult == null) { return; }
			for (int i = 0; i < lesson.TaskCount; i++) {
				var task = lesson.GetTaskByIndex(i);
				if (lessonResult.taskResults != null && task != null) {
					for (int j = 0; j < lessonResult.taskResults.Count; j++) {
						if (lessonResult.taskResults[j].taskId == task.taskId) {
							var taskResult = lessonResult.taskResults[j];
							if (taskResult != null && task.version != null) {
								if (taskResult.taskVersion == null || task.version.major > taskResult.taskVersion.major) {
									lessonResult.taskResults[j] = new TaskResult();
									lessonResult.taskResults[j].taskVersion = task.version;
									lessonResult.SaveToLocal();
									lessonResult.UpdateScoreAndIsDone();
									lessonResult.published = true;
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Promotes the current task to Done when all its answers are correct, lets the task script
		/// save its result, and then saves the lesson result. Without a lesson scene or task
		/// script, nothing is saved.
		/// </summary>
		public static void SaveTaskResultToLocal () {
			if (CyvibexController._LessonScene == null) {
				return;
			}
			TaskScript taskScript = CyvibexController._LessonScene.GetCurrentTaskScript();
			if (taskScript != null) {
				if (taskScript.isCorrectAllAnswers && taskScript.CurrStatus != TaskResult.Status.Done) {
					taskScript.CurrStatus = TaskResult.Status.Done;
				}
				taskScript.SaveResult();
				LessonResult lr = currentLessonResult;
				if (lr != null) {
					lr.SaveToLocal();
				}
			}
		}

		/// <summary>
		/// Read from and written to the lesson JSON. GetAdditionalScoreOnStartAndOnReplay sums them
		/// over migrateResults.
		/// </summary>
		public int additionalScoreOnStart, additionalScoreOnReplay;

		/// <summary>
		/// Sums the start and replay bonuses of all results loaded by ReadAllFromLocal. A negative
		/// total is reported as 0.
		/// </summary>
		public static int GetAdditionalScoreOnStartAndOnReplay () {
			int addScr = 0;
			foreach (DictionaryEntry d in migrateResults) {
				LessonResult lessonRes = (LessonResult) d.Value;
				addScr += lessonRes.additionalScoreOnStart + lessonRes.additionalScoreOnReplay;
			}
			return addScr >= 0 ? addScr : 0;
		}
		
		/// <summary>
		/// Replaces currentLessonResult, sets the current difficulty and published, and reuses the
		/// given lists themselves rather than copies. It saves immediately, so the lesson file
		/// exists from the start.
		/// </summary>
		public static void CreateNewLessonResult (int lessonNumber, List<BestResult> brl = null, List<LessonRating> lr = null, string fb = "") {
			currentLessonResult = new LessonResult(lessonNumber);
			currentLessonResult.published = true;
			currentLessonResult.level = Settings.LevelOfDifficulty;
			if (brl != null) {
				currentLessonResult.bestResults = brl;
			}
			if (lr != null) {
				currentLessonResult.lessonRating = lr;
			}
			currentLessonResult.feedback = fb;
			Dbg.LogDebug("CreateNewLessonResult lessonNumber = " + lessonNumber, Color.magenta);
			currentLessonResult.SaveToLocal();
		}

		/// <summary>
		/// Needs currentLessonResult to be set. A null newTaskResult replaces the task's result
		/// with a blank one and clears task.isScoreAdded. Otherwise the best result rises to the
		/// new currentBestResult when greater: 30 then 45 gives 45, while 30 then 20 keeps 30. A
		/// missing best result starts from 0. The list is then rebuilt in the lesson's task order,
		/// and results whose id matches no lesson task are dropped.
		/// </summary>
		private static void CreteNewTaskResultsList (Task task, TaskResult newTaskResult) {
			List<TaskResult> newTaskResultList;
			var lessonResult = currentLessonResult;
			var oldTaskResult = lessonResult.GetTaskResult_(task.taskId);
			if (oldTaskResult != null) {
				lessonResult.taskResults.Remove(oldTaskResult);
			}
			if (newTaskResult == null) {
				task.isScoreAdded = false;
				newTaskResult = new TaskResult();
			}
			else {
				BestResult oldResult = lessonResult.bestResults.Find(r => r.taskId == task.taskId);
				lessonResult.bestResults.Remove(oldResult);
				if (newTaskResult.currentBestResult > oldResult.value) {
					oldResult.value = newTaskResult.currentBestResult;
				}
				oldResult.taskId = task.taskId;
				lessonResult.bestResults.Add(oldResult);
			}
			lessonResult.taskResults.Add(newTaskResult);
			newTaskResultList = new List<TaskResult>();
			for (int i = 0; i < task.syLesson.TaskCount; i++) {
				Task task2 = task.syLesson.GetTaskByIndex(i);
				for (int j = 0; j < lessonResult.taskResults.Count; j++) {
					if (lessonResult.taskResults[j].taskId == task2.taskId) {
						newTaskResultList.Add(lessonResult.taskResults[j]);
					}
				}
			}
			lessonResult.taskResults = newTaskResultList;
		}

		/// <summary> Создает новую запись  в результатах урока. Проверяет результат урока на завершение. </summary>
		public static void AddTaskResult (Task task, TaskResult taskResult_, bool forceNotAddScore = false) {
			if (task == null) {
				Debug.LogWarning("AddTaskResult --- Task with ID " + taskResult_.taskId + " not found.");
				return;
			}
			LessonResult lessonResult = currentLessonResult;
			if (lessonResult != null) {
				Dbg.LogDebug(" ======== AddTaskResult ststus  = " + taskResult_.status, Color.magenta);

				CreteNewTaskResultsList(task, taskResult_);
				
				lessonResult.UpdateScoreAndIsDone();
				lessonResult.published = true;
			}
		}

		/// <summary> Сбрасывает запись задачи в результатах урока. Проверяет результат урока на завершение. </summary>
		public static void DeleteTaskResult (Task task) {
			LessonResult lessonResult = currentLessonResult;
			if (lessonResult != null) {
				CreteNewTaskResultsList(task, null);
				
				lessonResult.UpdateScoreAndIsDone();
				lessonResult.published = true;
			}
		}

		/// <summary>
		/// Resets every member of the task's group except the leader, whose task id equals the
		/// group id. A task outside any group (-1) resets nothing.
		/// </summary>
		public static void DeleteTaskGroupResult (Task task) {
			if (task == null) { return; }
			int gr_id = task.belongsToGroupId;
			for (int i = 0; i < task.syLesson.TaskCount; i++) {
				Task task2 = task.syLesson.GetTaskByIndex(i);
				if (task2 != null && gr_id != -1 && task2.belongsToGroupId == gr_id && task2.taskId != gr_id) {
					DeleteTaskResult(task2);
				}
			}
		}

		/// <summary>
		/// Reads progress from the scores index, not from a LessonResult instance.
		/// </summary>
		public static float GetProgress (int lessonNum) {
			return Scores.currLangScores.GetLessonProgress(lessonNum);
		}

		/// <summary> Возвращает %  прогресса выполнения тасков урока. </summary>
		public static float GetProgress (List<Lesson> list, bool debug = false) {
			float Progress = 0;
			foreach (var lessonMain in list) {
				Progress += LessonResult.GetProgress(lessonMain.number);
			}
			float res = list.Count > 0 ? Progress / list.Count : 0;
			if (debug) {
				Dbg.LogDebug("->> GetProgress = " + res.ToString("f2") + "  " + Progress.ToString("f2") + " / " + list.Count);
			}
			return res;
		}

		/// <summary> Возвращает %  прогресса выполнения тасков regular уроков. </summary>
		public static float GetProgressForRegularLessons() {
			return GetProgress(Lesson.RegularLessons());
		}
		/// <summary> Возвращает %  прогресса выполнения тасков уроков основы. </summary>
		public static float GetProgressForIntroLessons() {
			return GetProgress(Lesson.IntroLessons());
		}
		/// <summary> Возвращает %  прогресса выполнения тасков пасхальных уроков. </summary>
		public static float GetProgressForEasterLessons() {
			// Adds the lessons of the Easter section that are not already in the list, so none is
			// counted twice.
			var easterLessons = Lesson.EasterLessons();
			foreach (var l in Lesson.LessonsByNumbers("sectionEasterLessons")) {
				if (!easterLessons.Contains(l)) {
					easterLessons.Add(l);
				}
			}
			return GetProgress(easterLessons);
		}
		/// <summary> Возвращает %  прогресса выполнения тасков рождественских уроков. </summary>
		public static float GetProgressForChristmasLessons () {
			// Adds the lessons of the Christmas section that are not already in the list, so none
			// is counted twice.
			var christmasLessons = Lesson.ChristmasLessons();
			foreach (var l in Lesson.LessonsByNumbers("sectionChristmasLessons")) {
				if (!christmasLessons.Contains(l)) {
					christmasLessons.Add(l);
				}
			}
			return GetProgress(christmasLessons);
		}
		/// <summary> Возвращает %  прогресса выполнения тасков всех уроков. </summary>
		public static float GetProgressTotalLessons () {
			return GetProgress(Lesson.AllBasicLessons(true), true);
		}

		/// <summary>
		/// True when the scores index marks the lesson done at the current level, or its progress
		/// is at least 67.
		/// </summary>
		public static bool IsDoneMost (int lessonNum) {
			return IsDoneOrEmpty(lessonNum) || LessonResult.GetProgress(lessonNum) >= 67f;
		}

		/// <summary>
		/// Reads the done flag for the current level from the scores index.
		/// </summary>
		public static bool IsDoneOrEmpty (int lessonNum) {
			return Scores.currLangScores.GetLessonScoresAndIsDoneForCurrLevel(lessonNum).isDone;
		}
	}
}
