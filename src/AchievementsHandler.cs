/*
 * Keeps one Achievement per id, built by InitAchievements from the key table and the progress
 * saved in PlayerPrefs, and writes each change back under the same key. Unlocks and progress
 * arrive through UnlockAchievement, SetAchievementProgress and TaskDone, which counts finished
 * tasks in PlayerPrefs and turns the count into unlocks or percentages. An achievement with a
 * games-service id is passed to PlayGamesScript when the caller says the player is signed in.
 * ShowAchievements and HideAndDestroyAchievementsTable build and remove one TextMesh table, and
 * IsShown reports whether it exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Cyvibex.Handlers;
using Cyvibex.L10n;
using AchievementsIds = CyvibexController.AchievementsIds;

/// <summary>
/// The app's own achievements: their progress (0..100) is kept in PlayerPrefs under the
/// achievement's name, an unlock is passed to the games service when signed in, and the table
/// lists them all.
/// </summary>
public class AchievementsHandler
{
	/// <summary>
	/// Only these six ids have a games-service id; every other achievement stays local.
	/// </summary>
	static readonly Dictionary<AchievementsIds, string> googleIds = new Dictionary<AchievementsIds, string> {
		{ AchievementsIds.AnotherStory, GPGSIds.achievement_another_story },
		{ AchievementsIds.AnotherSong, GPGSIds.achievement_another_music },
		{ AchievementsIds.GoodListener, GPGSIds.achievement_good_listener },
		{ AchievementsIds.GoodMusicList, GPGSIds.achievement_good_music_list },
		{ AchievementsIds.StoryCollection, GPGSIds.achievement_story_collection },
		{ AchievementsIds.MusicLover, GPGSIds.achievement_music_lover },
	};

	/// <summary>Per achievement: its key (the PlayerPrefs name), then the games-service id if it has one.</summary>
	public static readonly Dictionary<AchievementsIds, string[]> AchievementsNames = BuildNames();

	// Tasks done that unlock the task-count achievements.
	static readonly KeyValuePair<int, AchievementsIds>[] taskSteps = {
		new KeyValuePair<int, AchievementsIds>(1, AchievementsIds.PieceOfCake),
		new KeyValuePair<int, AchievementsIds>(10, AchievementsIds.Rookie),
		new KeyValuePair<int, AchievementsIds>(50, AchievementsIds.Pro),
		new KeyValuePair<int, AchievementsIds>(100, AchievementsIds.Expert),
	};
	const string TasksDoneKey = "achievements_tasks_done";

	readonly Dictionary<AchievementsIds, Achievement> achievements = new Dictionary<AchievementsIds, Achievement>();
	GameObject table;

	public bool IsShown { get { return table != null; } }

	static Dictionary<AchievementsIds, string[]> BuildNames()
	{
		var names = new Dictionary<AchievementsIds, string[]>();
		foreach (AchievementsIds id in Enum.GetValues(typeof(AchievementsIds)))
		{
			// Lock, Progress and Unknown get no key, so they have no Achievement and no table
			// line.
			if (id == AchievementsIds.Lock || id == AchievementsIds.Progress || id == AchievementsIds.Unknown) continue;
			string key = "achievement_" + id;
			names[id] = googleIds.ContainsKey(id) ? new[] { key, googleIds[id] } : new[] { key };
		}
		return names;
	}

	/// <summary>The handler for the signed-in player, with the progress saved before.</summary>
	public static AchievementsHandler InitAchievements()
	{
		var handler = new AchievementsHandler();
		foreach (var pair in AchievementsNames)
		{
			// A key never saved reads as 0, so a new player starts every achievement at zero;
			// saved progress of 100 or more comes back unlocked.
			var a = new Achievement(pair.Value[0], pair.Value.Length > 1 ? pair.Value[1] : null, PlayerPrefs.GetFloat(pair.Value[0]));
			if (a.Progress >= 100f) a.Unlock();
			handler.achievements[pair.Key] = a;
		}
		return handler;
	}

	public void UnlockAchievement(AchievementsIds id, bool signedIn)
	{
		Achievement a;
		if (!achievements.TryGetValue(id, out a)) return;
		if (!a.State)
		{
			a.Unlock();
			PlayerPrefs.SetFloat(a.Id, a.Progress);
			Debug.Log("Achievement unlocked: " + id);
		}
		// Sent on every call while signed in, even for one already unlocked, so an unlock made
		// signed out can still reach the service later, as TaskDone repeats it for each step
		// already reached.
		if (signedIn && !string.IsNullOrEmpty(a.GoogleId)) PlayGamesScript.UnlockAchievement(a.GoogleId);
	}

	/// <summary>Raises the progress (percent); 100 unlocks.</summary>
	public void SetAchievementProgress(AchievementsIds id, int percent, bool signedIn)
	{
		Achievement a;
		// An unlocked achievement keeps its progress; otherwise the percent given replaces the
		// saved one, higher or lower.
		if (!achievements.TryGetValue(id, out a) || a.State) return;
		if (percent >= 100) { UnlockAchievement(id, signedIn); return; }
		a.Progress = percent;
		PlayerPrefs.SetFloat(a.Id, a.Progress);
	}

	public void TaskDone(Cyvibex.Models.Tasks.Task task)
	{
		int done = PlayerPrefs.GetInt(TasksDoneKey) + 1;
		PlayerPrefs.SetInt(TasksDoneKey, done);
		foreach (var step in taskSteps)
		{
			// Example: the 7th task unlocks PieceOfCake and sets Rookie to 7*100/10 = 70, Pro to
			// 14 and Expert to 7; since done is below the step here, integer division keeps the
			// percent under 100.
			if (done >= step.Key) UnlockAchievement(step.Value, PlayGamesScript.signedIn);
			else SetAchievementProgress(step.Value, done * 100 / step.Key, PlayGamesScript.signedIn);
		}
	}

	public IEnumerable<string> UnlockedGoogleIds()
	{
		// Lazy: the filter runs when enumerated, so unlocks made after this call are included.
		return achievements.Values.Where(a => a.State && !string.IsNullOrEmpty(a.GoogleId)).Select(a => a.GoogleId);
	}

	/// <summary>A table with one line per achievement: a mark when unlocked, its name and progress.</summary>
	public void ShowAchievements()
	{
		HideAndDestroyAchievementsTable();
		table = new GameObject("AchievementsTable");
		if (CyvibexController.objectsTrf != null) table.transform.SetParent(CyvibexController.objectsTrf, false);
		int row = 0;
		foreach (var pair in achievements)
		{
			var line = new GameObject(pair.Key.ToString());
			line.transform.SetParent(table.transform, false);
			// Rows step 40 units down from the table's origin, one unit nearer the camera than the
			// table.
			line.transform.localPosition = new Vector3(0, -row++ * 40f, -1);
			line.AddComponent<TextMesh>().text = (pair.Value.State ? "\u2713 " : "  ") + Localization.Translate(pair.Key.ToString()) +
				" " + Mathf.RoundToInt(pair.Value.Progress) + "%";
		}
	}

	public void HideAndDestroyAchievementsTable()
	{
		if (table != null) UnityEngine.Object.Destroy(table);
		// Destroy takes effect at the end of the frame, but clearing the field makes IsShown false
		// at once.
		table = null;
	}
}
