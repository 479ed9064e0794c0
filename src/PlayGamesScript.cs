using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The games service (Google Play Games / Game Center): sign-in and the service's achievements,
/// unlocked by their GPGSIds ids. The service exists only on phones; on other platforms the player
/// stays signed out and the service is not asked.
/// </summary>
public class PlayGamesScript : MonoBehaviour
{
	public static bool signedIn;
	public static List<string> achievementsList;
	public static bool haveAchievements { get { return achievementsList != null && achievementsList.Count > 0; } }

	static bool ServiceAvailable {
		get { return Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.IPhonePlayer; }
	}

	public void Init()
	{
		achievementsList = new List<string>();
		CyvibexController.achievementHandler = AchievementsHandler.InitAchievements();
		if (!ServiceAvailable) {
			Debug.Log("PlayGames: no games service on " + PlatformAPIs.PlatformName() + ", staying signed out");
			signedIn = false;
			return;
		}
		Debug.LogWarning("PlayGames: the games service plug-in is not in this build, staying signed out");
		signedIn = false;
	}

	public static void UnlockAchievement(string id)
	{
		if (!signedIn || string.IsNullOrEmpty(id)) return;
		if (achievementsList == null) achievementsList = new List<string>();
		if (!achievementsList.Contains(id)) achievementsList.Add(id);
	}

	/// <summary>Passes the achievements unlocked in the app to the service.</summary>
	public static void SetAchivements()
	{
		if (!signedIn || CyvibexController.achievementHandler == null) return;
		foreach (var googleId in CyvibexController.achievementHandler.UnlockedGoogleIds())
			UnlockAchievement(googleId);
	}

	public static void ShowAchievementsUI()
	{
		if (signedIn) {
			Debug.Log("PlayGames: " + achievementsList.Count + " achievements unlocked");
		} else if (CyvibexController.achievementHandler != null) {
			CyvibexController.achievementHandler.ShowAchievements();
		}
	}

	/// <summary>Unlocks the days-in-a-row achievements the current streak has reached.</summary>
	public static void CheckDaysInARow()
	{
		var handler = CyvibexController.achievementHandler;
		if (handler == null) return;
		int days = Main.DaysInARowAppLaunched();
		if (days >= 2) handler.UnlockAchievement(CyvibexController.AchievementsIds.TwoInRow, signedIn);
		if (days >= 3) handler.UnlockAchievement(CyvibexController.AchievementsIds.ThreeInRow, signedIn);
		if (days >= 7) handler.UnlockAchievement(CyvibexController.AchievementsIds.WeekInRow, signedIn);
	}

	public static void SignOut()
	{
		signedIn = false;
		achievementsList = new List<string>();
	}
}
