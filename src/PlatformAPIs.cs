using System;
using System.Collections;
using System.Globalization;
using System.IO;
using UnityEngine;
using Cyvibex.L10n;
using Cyvibex.Utils;
using Cyvibex.Handlers;
using Notifications;

/// <summary>
/// The app's bridge to the device (locale, local notifications, sharing, store pages, exit, audio
/// session, volume, version code). This player is a desktop one, so each call answers as a desktop
/// does through UnityEngine's Application: no share sheet, no native background player; local
/// notifications go to the device's notification centre.
/// </summary>
public class PlatformAPIs
{
	public enum ShareFileType { Text, Image, Video }

	const string AppPageUrl = "http://cyvibex.example/getapp";
	const string LangNotifKey = "lang_notif";

	static PlatformAPIs instance;
	public static PlatformAPIs Instance { get { return instance ?? (instance = new PlatformAPIs()); } }

	// Set while the app itself opens something (a keyboard, a share) that takes the focus away.
	public static bool isKnownFocusLoss;

	static AudioControlBase nativeBgdAudio;
	event Action shareFileEnd;

	public static void Init() {
		Debug.Log("PlatformAPIs: " + PlatformName() + ", locale " + getLocale() + ", version " + Application.version);
	}

	public static void OnUnityLoaded() {
		Debug.Log("PlatformAPIs: lessons loaded on " + PlatformName());
	}

	public static string PlatformName() {
		switch (Application.platform) {
			case RuntimePlatform.Android: return "android";
			case RuntimePlatform.IPhonePlayer: return "ios";
			case RuntimePlatform.WebGLPlayer: return "webgl";
			case RuntimePlatform.WindowsPlayer: case RuntimePlatform.WindowsEditor: return "windows";
			case RuntimePlatform.OSXPlayer: case RuntimePlatform.OSXEditor: return "osx";
			default: return "linux";
		}
	}

	public static string getLocale() {
		string name = CultureInfo.CurrentUICulture.Name;
		return string.IsNullOrEmpty(name) ? Application.systemLanguage.ToString() : name.Replace('-', '_');
	}

	// A desktop player has no build number of its own.
	public static string GetVersionCode() {
		return "0";
	}

	// Desktop players decode MP3.
	public static bool isMP3AudioNotSupported() {
		return false;
	}

	public static CyvibexController.ButtonTypes ShareButtonType {
		get {
			return Application.platform == RuntimePlatform.IPhonePlayer || Application.platform == RuntimePlatform.OSXPlayer
				? CyvibexController.ButtonTypes.ShareiOS : CyvibexController.ButtonTypes.ShareAndroid;
		}
	}

	public static void ExitFromApp() {
		Application.Quit();
	}

	public static void StandaloneExitMenu() {
		DialogM.Show("info", Localization.Translate("AppName"), Localization.Translate("Exit") + "?",
			new string[] { Localization.Translate("NO"), Localization.Translate("YES") });
		DialogM.SubscribeToButtonClick((int idx) => {
			DialogM.UnSubscribeToButtonClick();
			DialogM.DestroyObj();
			if (idx == 1) ExitFromApp();
		});
	}

	public static void GoToRateApp(bool fromApp) {
		Application.OpenURL(AppPageUrl);
	}

	public static void GoToAppUpdate() {
		Application.OpenURL(AppPageUrl);
	}

	public static void SuggestGoingToSettings(string title, string message) {
		MessageBox.Show(message, title);
	}

	// ---- audio ----

	// A desktop has no audio session to set up: the player's output is always active.
	public static void SetupAudioSession() {
	}

	public static void InitNativeBgdPlayback(AudioControlBase musicControl) {
		nativeBgdAudio = musicControl;
	}

	// No native player runs beside a desktop player: the music stays with the app's own source.
	public static void PlayNativeBgdMusic(string path, float timePos) {
		Debug.LogWarning("PlatformAPIs: no native background playback on " + PlatformName() + " for " + path +
			(nativeBgdAudio != null ? "; it plays through " + nativeBgdAudio.name : ""));
	}

	// The desktop player cannot read the system mixer, so its own full output level is reported.
	public static float outputVolume() {
		return 1f;
	}

	public static bool isOutputVolumeTooLow() {
		return outputVolume() < 0.1f;
	}

	// ---- local notifications: handed to the device's notification centre ----

	public void InitNotificationCenter() {
		Debug.Log("PlatformAPIs: notification centre on " + PlatformName() + ", permission " +
			(NotificationCentre.WasAsked ? (isNotificationsPermissionGiven() ? "given" : "denied") : "not asked yet"));
	}

	/// <summary>
	/// Asks the device for the permission (its prompt shows only the first time) and calls back with
	/// the user's answer.
	/// </summary>
	public IEnumerator RequestNotificationInitAndPermissionIe(Action<bool> callback) {
		bool answered = false, granted = false;
		NotificationCentre.RequestPermission((bool g) => { granted = g; answered = true; });
		yield return new WaitUntil(() => answered);
		if (callback != null) callback(granted);
	}

	public static bool isNotificationsPermissionGiven() {
		return NotificationCentre.PermissionGiven;
	}

	public static void ScheduleNotification(string text, DateTime time, long badge = 0, string imageUrl = null) {
		NotificationCentre.Schedule(text, time, badge, imageUrl);
	}

	public static void ClearAllNotifications() {
		NotificationCentre.CancelAll();
	}

	// Reminders are not delivered while the app runs, so none is left in the tray to clear.
	public static void ClearAllDeliveredNotifications() {
	}

	public static bool CheckWasNotifTap(out string action, out string destination) {
		action = null;
		destination = null;
		return false;
	}

	public static void DoNotifActionIfNeed(string action, string destination) {
		if (!string.IsNullOrEmpty(action))
			Debug.LogWarning("PlatformAPIs: notification action " + action + " (" + destination + ") has no handler on " + PlatformName());
	}

	// The image notification for a released language needs the notification centre, so none is made.
	public static string CheckNewLangForNotification(out string notifyText) {
		notifyText = string.Empty;
		return null;
	}

	/// <summary>
	/// Drops from the "notify me" list the languages that are released now (or only lang, when given).
	/// </summary>
	public static void ResetLangNotifIfNeed(string lang) {
		string list = PlayerPrefs.GetString(LangNotifKey, string.Empty);
		if (string.IsNullOrEmpty(list)) return;
		string[] released = string.IsNullOrEmpty(lang) ? Localization.GetAvailableLangShortCodes() : new string[] { lang };
		foreach (var code in released)
			list = list.Replace(code + ";", string.Empty);
		PlayerPrefs.SetString(LangNotifKey, list);
	}

	// ---- sharing: the desktop hands text to the mail client and files to their viewer ----

	public void SubscribeToShareFileEnd(Action callback) { shareFileEnd += callback; }
	public void UnSubscribeToShareFileEnd(Action callback) { shareFileEnd -= callback; }

	public static void Share(string text) {
		Application.OpenURL("mailto:?body=" + Uri.EscapeDataString(text ?? string.Empty));
	}

	public static void ShareFile(string body, string subject, string filePath, string toAddress, ShareFileType type) {
		if (type == ShareFileType.Text || string.IsNullOrEmpty(filePath)) {
			Application.OpenURL("mailto:" + (toAddress ?? string.Empty) + "?subject=" + Uri.EscapeDataString(subject ?? string.Empty) +
				"&body=" + Uri.EscapeDataString(body ?? string.Empty));
		} else {
			Application.OpenURL(new Uri(Path.GetFullPath(filePath)).AbsoluteUri);
		}
		if (Instance.shareFileEnd != null) Instance.shareFileEnd();
	}

	public static string GetDirForSaveFile() {
		string dir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
		if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) dir = Application.persistentDataPath;
		return dir;
	}
}
