using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Cyvibex.Common;
using Cyvibex.IO;
using Cyvibex.Models.Results;
using Cyvibex.TaskScripts.Common;
using SimpleJSON;
using UnityEngine;

/// <summary>
/// Stars and diamonds of one language (or of the rewards), kept in scores.json beside the lesson
/// results: {"tot_score": stars, "tot_a_score": diamonds, "LESSON": "levels string", ...}.
/// A levels string holds, separated by commas, the score of each of the 6 slots of
/// LessonResult.scoresAndIsDonePerLevel (levels 0-3, all levels, additional) with "+" when done,
/// the progress of slots 0-4, then "done/total" task counts of slots 0-4.
/// </summary>
public class Scores
{
	public const char separator = ',';
	public const string scoresFileName = "/scores.json";
	public const string userScoresFileName = "/user_scores.json";
	public const string rewardKeyName = "reward";
	const int slotsCount = 6;
	const int progressSlotsCount = 5;

	public struct ScoreAndIsDone
	{
		public int score;
		public bool isDone;
		public int progress;
		public int doneTaskCount;
		public int taskCount;
	}

	/// <summary>
	/// Levels strings of the current language by lesson number.
	/// </summary>
	public static Dictionary<int, string> scoresStringsForAllLevel = new Dictionary<int, string>();
	/// <summary>
	/// Scores of the user's other languages by language.
	/// </summary>
	public static Hashtable langScoresList = new Hashtable();
	/// <summary>
	/// Lessons of the current language done at each level (index = level).
	/// </summary>
	public static int[] lessonsDoneCountByLevel;

	static Scores _currLangScores;
	static Scores rewardScores;

	public string language;
	public string scoresJsonByLg = "{}";
	string path;
	int totalScore;
	int totalAdditionalScore;

	/// <summary>
	/// The current user's scores of the current language, loaded again once the user or the language
	/// changed (a teacher's sign-in sets the teacher's diamonds after switching the user).
	/// </summary>
	public static Scores currLangScores {
		get {
			InitTotalScores();
			return _currLangScores;
		}
	}

	public static int RewardScores {
		get { return rewardScores != null ? rewardScores.totalScore : 0; }
	}

	/// <summary>
	/// Stars of all languages plus the rewards.
	/// </summary>
	public static int TotalScores {
		get {
			int sum = currLangScores.totalScore + RewardScores;
			foreach (DictionaryEntry d in langScoresList)
				sum += ((Scores)d.Value).totalScore;
			return sum;
		}
	}

	/// <summary>
	/// Diamonds of all languages.
	/// </summary>
	public static int TotalAdditionalScores {
		get {
			int sum = currLangScores.totalAdditionalScore;
			foreach (DictionaryEntry d in langScoresList)
				sum += ((Scores)d.Value).totalAdditionalScore;
			return sum;
		}
	}

	public int CurrentLangTotalScore {
		get { return totalScore; }
		set { totalScore = value; Save(); }
	}

	public int CurrentLangTotalAdditionalScore {
		get { return totalAdditionalScore; }
		set { totalAdditionalScore = value; Save(); }
	}

	static Scores Load(string lang)
	{
		Scores s = new Scores();
		s.language = lang;
		s.path = Storage.GetResultPathByLanguage(lang) + scoresFileName;
		string json = Storage.ReadString(s.path);
		JSONNode N = string.IsNullOrEmpty(json) ? null : JSON.Parse(json);
		if (N != null && N.IsObject) {
			s.scoresJsonByLg = json;
			s.totalScore = N["tot_score"].AsInt;
			s.totalAdditionalScore = N["tot_a_score"].AsInt;
		}
		return s;
	}

	void Reset()
	{
		totalScore = totalAdditionalScore = 0;
		scoresJsonByLg = "{}";
		if (this == _currLangScores)
			scoresStringsForAllLevel.Clear();
		Save();
	}

	/// <summary>
	/// Writes the totals, and for the current language its levels strings, to scores.json.
	/// </summary>
	void Save()
	{
		JSONNode N = JSON.Parse(scoresJsonByLg);
		if (N == null || !N.IsObject)
			N = new JSONObject();
		N["tot_score"] = totalScore;
		N["tot_a_score"] = totalAdditionalScore;
		if (this == _currLangScores)
			foreach (KeyValuePair<int, string> p in scoresStringsForAllLevel)
				N[p.Key.ToString()] = p.Value;
		scoresJsonByLg = N.ToString();
		Storage.WriteString(path, scoresJsonByLg, false);
	}

	/// <summary>
	/// Loads the current language's scores when the language or the user changed (or with
	/// allLangs the other languages' too), clearing them first when reset is set.
	/// </summary>
	public static void InitTotalScores(bool reset = false, bool onlyCurrLang = true)
	{
		string lang = Settings.Language;
		bool changed = _currLangScores == null || _currLangScores.path != Storage.GetResultPathByLanguage(lang) + scoresFileName;
		if (changed) {
			_currLangScores = Load(lang);
			InitLessonsScores(false);
		}
		if (reset)
			_currLangScores.Reset();
		if (changed || !onlyCurrLang) {
			langScoresList.Clear();
			string resultsDir = Storage.directory + Storage.GetResultPath();
			if (System.IO.Directory.Exists(resultsDir)) {
				foreach (string dir in System.IO.Directory.GetDirectories(resultsDir)) {
					string dirLang = System.IO.Path.GetFileName(dir);
					if (dirLang == lang || dirLang == rewardKeyName)
						continue;
					Scores s = Load(dirLang);
					if (reset && !onlyCurrLang)
						s.Reset();
					langScoresList[dirLang] = s;
				}
			}
			rewardScores = Load(rewardKeyName);
			if (reset && !onlyCurrLang)
				rewardScores.Reset();
		}
	}

	/// <summary>
	/// Reads the levels strings of the current language (or clears them) and counts the lessons
	/// done at each level.
	/// </summary>
	public static void InitLessonsScores(bool reset = false)
	{
		scoresStringsForAllLevel.Clear();
		if (reset) {
			if (_currLangScores != null)
				_currLangScores.Reset();
		} else if (_currLangScores != null) {
			JSONNode N = JSON.Parse(_currLangScores.scoresJsonByLg);
			if (N != null && N.IsObject)
				foreach (KeyValuePair<string, JSONNode> p in N)
					if (int.TryParse(p.Key, out int lNum) && p.Value.IsString)
						scoresStringsForAllLevel[lNum] = p.Value.Value;
		}
		CountLessonsDone();
	}

	static void CountLessonsDone()
	{
		lessonsDoneCountByLevel = new int[progressSlotsCount];
		foreach (string levelsStr in scoresStringsForAllLevel.Values)
			for (int level = 0; level < progressSlotsCount; level++)
				if (ParseLevel(levelsStr, level).isDone)
					lessonsDoneCountByLevel[level]++;
	}

	/// <summary>
	/// Reloads the scores after the user or the user's scores JSON changed.
	/// </summary>
	public static void RefreshScoreForUsersAndLessonsJson()
	{
		_currLangScores = null;
		InitTotalScores(false, false);
		if (StarScorePanel.Instance != null)
			StarScorePanel.Instance.SetScoreText(TotalScores, false);
		if (DiamondScorePanel.Instance != null)
			DiamondScorePanel.Instance.SetScoreText(TotalAdditionalScores, false);
	}

	public static void SaveScoreJsonToLocal()
	{
		if (_currLangScores != null)
			_currLangScores.Save();
	}

	/// <summary>
	/// Rebuilds the levels strings from every lesson result of the current language. The full
	/// migration (from results kept without scores.json) also sums the lessons' stars and diamonds
	/// into the totals; otherwise the stored levels of the results are kept.
	/// </summary>
	public static IEnumerator MigrateAllFromLessons(bool full)
	{
		InitTotalScores();
		string[] files = Storage.GetFileList(Storage.GetResultPathByLanguage(Settings.Language));
		if (files == null)
			yield break;
		int totScore = 0, totAScore = 0;
		foreach (string file in files) {
			Match m = Regex.Match(file, "lesson-([0-9]+)\\.json");
			if (!m.Success || !int.TryParse(m.Groups[1].Value, out int lNum))
				continue;
			LessonResult lr = LessonResult.GetResultFromLocalByLesson(lNum, !full);
			if (lr == null || !lr.UpdateScoreAndIsDone(true, true) && lr.scoresAndIsDonePerLevel == null)
				continue;
			totScore += lr.score;
			totAScore += lr.additionalScore;
			yield return null;
		}
		if (full) {
			_currLangScores.totalScore = totScore;
			_currLangScores.totalAdditionalScore = totAScore;
		}
		SaveScoreJsonToLocal();
	}

	/// <summary>
	/// The levels string of a lesson result (empty before its levels were computed). scoreMaxXP
	/// gets the lesson's entry of the user scores JSON: [ts, level 0-3 scores (negative when done),
	/// highest score].
	/// </summary>
	public static string GetLevelsScoresString(LessonResult lr, out long[] scoreMaxXP, ulong resTs)
	{
		scoreMaxXP = null;
		ScoreAndIsDone[] levels = lr.scoresAndIsDonePerLevel;
		if (levels == null)
			return string.Empty;
		return ToLevelsString(levels, out scoreMaxXP, resTs);
	}

	static string ToLevelsString(ScoreAndIsDone[] levels, out long[] scoreArr, ulong ts)
	{
		scoreArr = new long[6];
		scoreArr[0] = (long)ts;
		string[] fields = new string[slotsCount + progressSlotsCount * 2];
		int max = 0;
		for (int i = 0; i < slotsCount; i++) {
			ScoreAndIsDone l = i < levels.Length ? levels[i] : new ScoreAndIsDone();
			fields[i] = Mathf.Abs(l.score) + (l.isDone ? "+" : string.Empty);
			if (i < progressSlotsCount) {
				fields[slotsCount + i] = l.progress.ToString();
				fields[slotsCount + progressSlotsCount + i] = l.doneTaskCount + "/" + l.taskCount;
				max = Mathf.Max(max, Mathf.Abs(l.score));
			}
			if (i < 4)
				scoreArr[i + 1] = l.isDone ? -Mathf.Abs(l.score) : Mathf.Abs(l.score);
		}
		scoreArr[5] = max;
		return string.Join(separator.ToString(), fields);
	}

	static ScoreAndIsDone ParseLevel(string levelsStr, int level)
	{
		ScoreAndIsDone res = new ScoreAndIsDone();
		if (string.IsNullOrEmpty(levelsStr) || level < 0)
			return res;
		string[] fields = levelsStr.Split(separator);
		if (level < fields.Length) {
			res.isDone = fields[level].EndsWith("+");
			int.TryParse(fields[level].TrimEnd('+'), out res.score);
		}
		if (slotsCount + level < fields.Length)
			int.TryParse(fields[slotsCount + level], out res.progress);
		if (slotsCount + progressSlotsCount + level < fields.Length) {
			string[] counts = fields[slotsCount + progressSlotsCount + level].Split('/');
			int.TryParse(counts[0], out res.doneTaskCount);
			if (counts.Length > 1)
				int.TryParse(counts[1], out res.taskCount);
		}
		return res;
	}

	/// <summary>
	/// Puts the lesson's entry and the totals into the user scores JSON, saves it, and queues the
	/// lesson's result for upload with its time stamp.
	/// </summary>
	public static void ToUserScoresJson(int lessonNo, long[] scoreMaxXP, ulong resTs)
	{
		if (scoreMaxXP == null)
			return;
		if (string.IsNullOrEmpty(LessonResult.currUserScoresJsonStr))
			LessonResult.currUserScoresJsonStr = Storage.ReadString(LessonResult.UserScoresPath);
		JSONNode N = string.IsNullOrEmpty(LessonResult.currUserScoresJsonStr) ? null : JSON.Parse(LessonResult.currUserScoresJsonStr);
		if (N == null || !N.IsObject)
			N = new JSONObject();
		LessonResult.UsersScoresStrToJson(N, scoreMaxXP, lessonNo);
		N["tot_score"] = currLangScores.totalScore;
		N["tot_a_score"] = currLangScores.totalAdditionalScore;
		LessonResult.currUserScoresJsonStr = N.ToString();
		Storage.WriteString(LessonResult.UserScoresPath, LessonResult.currUserScoresJsonStr, false);
		User.lessonsToUpload[lessonNo] = resTs.ToString();
		User.WriteLessonsListToUploadResult();
	}

	public void SaveCurrentLangScoreByLessonNum(int lessonNum, string levelsStr)
	{
		scoresStringsForAllLevel[lessonNum] = levelsStr;
		CountLessonsDone();
	}

	public void SaveScoresAndIsDoneByLevel(int lessonNum, ScoreAndIsDone[] levels)
	{
		SaveCurrentLangScoreByLessonNum(lessonNum, ToLevelsString(levels, out _, 0));
	}

	public ScoreAndIsDone GetLessonScoresAndIsDoneForCurrLevel(int lessonNum)
	{
		scoresStringsForAllLevel.TryGetValue(lessonNum, out string levelsStr);
		return ParseLevel(levelsStr, Settings.LevelOfDifficulty);
	}

	public int GetScoreByLessonNum(int lessonNum)
	{
		return GetLessonScoresAndIsDoneForCurrLevel(lessonNum).score;
	}

	/// <summary>
	/// The score of the lesson over all levels.
	/// </summary>
	public int GetUniversalScoreByLessonNum(int lessonNum)
	{
		scoresStringsForAllLevel.TryGetValue(lessonNum, out string levelsStr);
		return ParseLevel(levelsStr, 4).score;
	}

	public float GetLessonProgress(int lessonNum)
	{
		return GetLessonScoresAndIsDoneForCurrLevel(lessonNum).progress;
	}
}
