using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Cyvibex.IO;
using Cyvibex.Models.Tasks;
using Cyvibex.TaskScripts;

/// <summary>
/// Encouragement phrases and their voice-overs shown after an answer. They are the texts and audios
/// of the system lesson's encourage task: a key plays its audio, "[g]" + key the girl's voice,
/// keys starting with "[sad]" are said after a wrong answer, and other "[...]" prefixes mark
/// texts used elsewhere (e.g. "[chat]").
/// </summary>
public static class EncourageData
{
	const string girlPrefix = "[g]";
	const string sadPrefix = "[sad]";

	public static TaskDummy taskD;
	public static string[] encourageTexts;
	public static string[] encourageTextsKeys;

	static int nextGladIdx;
	static int nextSadIdx;

	public static bool IsLoaded {
		get { return taskD != null; }
	}

	public static void SetAudioData(Lesson lesson, int taskId)
	{
		taskD = lesson.GetTaskById(taskId) as TaskDummy;
		if (taskD == null) {
			UnityEngine.Debug.LogWarning("Encourage task #" + taskId + " of lesson " + lesson.number + " not found.");
			return;
		}
		// The phrases are the texts whose keys have no "[...]" prefix, plus the sad ones.
		List<string> keys = taskD.dummyTexts.Keys.Where(k => !k.StartsWith("[") || k.StartsWith(sadPrefix)).ToList();
		encourageTextsKeys = keys.ToArray();
		encourageTexts = keys.Select(k => (string)taskD.dummyTexts[k]).ToArray();
		nextGladIdx = nextSadIdx = 0;
	}

	public static void ResetEncourageData()
	{
		taskD = null;
		encourageTexts = null;
		encourageTextsKeys = null;
		nextGladIdx = nextSadIdx = 0;
	}

	/// <summary>
	/// Texts whose keys start with the prefix, in the lesson's order.
	/// </summary>
	public static string[] GetTextsWithPrefix(string prefix)
	{
		if (taskD == null)
			return new string[0];
		return taskD.dummyTexts.Where(p => p.Key.StartsWith(prefix)).Select(p => (string)p.Value).ToArray();
	}

	/// <summary>
	/// The next phrase for a right (or wrong) answer and the keys of its voice-over; a text set on
	/// the task itself wins. The girl's voice is used when asked for and it exists, otherwise
	/// isGirlSpine is cleared.
	/// </summary>
	public static string GetNextEncouragement(bool isSad, ref bool isGirlSpine, TaskScript taskScript, out List<string> keys)
	{
		string key;
		string text = GetNextEncouragementN(isSad, ref isGirlSpine, taskScript, out key);
		keys = new List<string>();
		if (!string.IsNullOrEmpty(key))
			keys.Add(key);
		return text;
	}

	/// <summary>
	/// As GetNextEncouragement with the one audio key of the phrase.
	/// </summary>
	public static string GetNextEncouragementN(bool isSad, ref bool isGirlSpine, TaskScript taskScript, out string key)
	{
		key = string.Empty;
		Task task = taskScript != null ? taskScript.CurrentTask : null;
		if (task != null && !string.IsNullOrEmpty(task.encourageCustomText)) {
			key = task.encourageCustomTextKey;
			return task.encourageCustomText;
		}
		if (encourageTextsKeys == null)
			return string.Empty;
		List<int> idxs = new List<int>();
		for (int i = 0; i < encourageTextsKeys.Length; i++)
			if (encourageTextsKeys[i].StartsWith(sadPrefix) == isSad)
				idxs.Add(i);
		if (idxs.Count == 0)
			return string.Empty;
		// Phrases take turns, so the same one is not said twice in a row.
		int idx = idxs[(isSad ? nextSadIdx++ : nextGladIdx++) % idxs.Count];
		key = encourageTextsKeys[idx];
		if (isGirlSpine) {
			if (taskD.dummyAudios.ContainsKey(girlPrefix + key))
				key = girlPrefix + key;
			else
				isGirlSpine = false;
		}
		return encourageTexts[idx];
	}

	public static IEnumerator PlayNextEncouragementIe(List<string> keys)
	{
		foreach (string key in keys)
			yield return PlayNextEncourageIe(key);
	}

	/// <summary>
	/// Plays the voice-over of the key through the encouragement channel and waits until it ends;
	/// a key without audio plays nothing.
	/// </summary>
	public static IEnumerator PlayNextEncourageIe(string key)
	{
		object audio;
		if (taskD == null || string.IsNullOrEmpty(key) || !taskD.dummyAudios.TryGetValue(key, out audio) || string.IsNullOrEmpty((string)audio))
			yield break;
		bool loaded = false;
		StreamingAudioSourceInterop source = null;
		Storage.GetAudioSource(taskD.lesson.audiosPath + (string)audio, (s) => { source = s; loaded = true; });
		while (!loaded)
			yield return null;
		AudioControlBase voice = CyvibexController.voiceoOver4Encouragement;
		if (source == null || voice == null)
			yield break;
		voice.audioSource = source;
		voice.PlayAudio(false);
		while (voice.IsPlaying())
			yield return null;
	}
}
