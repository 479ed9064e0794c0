// Stand-in for the device's notification centre, the part of the phone's system that the app's local
// reminders and the OneSignal SDK hand over to: the permission prompt is shown once, as a plain dialog of
// GameObjects ("Allow" / "Don't Allow") that the user taps; the answer is kept in the device's own file
// beside the app's data and given to every later request at once. Reminders are kept (only with the
// permission given) and listed in the log; none is delivered while the app runs.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Notifications
{
	public static class NotificationCentre
	{
		public struct Reminder
		{
			public string text;
			public DateTime time;
			public long badge;
			public string imageUrl;
		}

		const string PermissionFile = "device-notifications-permission";

		static readonly List<Reminder> scheduled = new List<Reminder>();
		static readonly List<Action<bool>> waiting = new List<Action<bool>>();
		static GameObject prompt;
		static bool hooked;

		static string PermissionPath { get { return Path.Combine(Application.persistentDataPath, PermissionFile); } }

		public static bool WasAsked { get { return File.Exists(PermissionPath); } }

		public static bool PermissionGiven
		{
			get { return WasAsked && File.ReadAllText(PermissionPath).Trim() == "allowed"; }
		}

		/// <summary>
		/// Answers at once when the user already answered; otherwise shows the prompt (once, however many
		/// ask) and answers every caller when the user taps.
		/// </summary>
		public static void RequestPermission(Action<bool> callback)
		{
			Hook();
			if (WasAsked)
			{
				if (callback != null) callback(PermissionGiven);
				return;
			}
			if (callback != null) waiting.Add(callback);
			if (prompt == null) ShowPrompt();
		}

		static void ShowPrompt()
		{
			Debug.Log("Notifications: the system asks whether " + Application.identifier + " may send notifications");
			prompt = new GameObject("NotificationPermissionPrompt");
			prompt.transform.position = new Vector3(0, 0, -990);
			prompt.AddComponent<TextMesh>().text = Application.identifier + " would like to send you notifications";
			AddButton("Don't Allow", new Vector3(-130, -80, -1), false);
			AddButton("Allow", new Vector3(130, -80, -1), true);
		}

		static void AddButton(string caption, Vector3 localPos, bool allow)
		{
			var go = new GameObject(caption);
			go.transform.SetParent(prompt.transform);
			go.transform.localPosition = localPos;
			go.AddComponent<TextMesh>().text = caption;
			go.AddComponent<BoxCollider>().size = new Vector3(240, 80, 1);
			go.AddComponent<PromptButton>().allow = allow;
		}

		internal static void Answer(bool allow)
		{
			File.WriteAllText(PermissionPath, allow ? "allowed" : "denied");
			Debug.Log("Notifications: the user " + (allow ? "allowed" : "denied") + " notifications");
			UnityEngine.Object.Destroy(prompt);
			prompt = null;
			var callbacks = waiting.ToArray();
			waiting.Clear();
			foreach (var cb in callbacks) cb(allow);
		}

		public static void Schedule(string text, DateTime time, long badge, string imageUrl)
		{
			Hook();
			if (!PermissionGiven)
			{
				Debug.Log("Notifications: reminder for " + time + " dropped, notifications are not allowed: \"" + text + "\"");
				return;
			}
			scheduled.Add(new Reminder { text = text, time = time, badge = badge, imageUrl = imageUrl });
			Debug.Log("Notifications: reminder " + scheduled.Count + " scheduled for " + time + ": \"" + text + "\"" +
				(string.IsNullOrEmpty(imageUrl) ? "" : " (image " + imageUrl + ")"));
		}

		public static void CancelAll()
		{
			if (scheduled.Count > 0) Debug.Log("Notifications: " + scheduled.Count + " pending reminders cancelled");
			scheduled.Clear();
		}

		static void Hook()
		{
			if (hooked) return;
			hooked = true;
			EngineLoop.OnReset += () => { scheduled.Clear(); waiting.Clear(); prompt = null; };
		}

		class PromptButton : MonoBehaviour
		{
			public bool allow;

			void OnMouseUpAsButton()
			{
				Answer(allow);
			}
		}
	}
}
