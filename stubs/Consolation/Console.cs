// Stand-in for the Consolation in-game log console (Consolation.Console): no screen here, so
// showing it only sets a flag; it keeps the log lines it receives (Unity's log and the app's
// detailed warnings) so they can be read back.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Consolation
{
	public class Console : MonoBehaviour
	{
		static Console instance;

		static bool shown;

		readonly List<KeyValuePair<LogType, string>> lines = new List<KeyValuePair<LogType, string>>();
		float sliderValue;

		public static Console getInstance()
		{
			if (instance == null)
				instance = new GameObject("Console").AddComponent<Console>();
			return instance;
		}

		public static void ShowConsole(bool a = true, bool b = true)
		{
			shown = true;
		}

		public static string getStackTrace(string condition, string stackTrace)
		{
			return string.IsNullOrEmpty(stackTrace) ? Environment.StackTrace : stackTrace;
		}

		void Awake()
		{
			instance = this;
			Application.logMessageReceived += OnLog;
		}

		void OnDestroy()
		{
			Application.logMessageReceived -= OnLog;
			if (instance == this) instance = null;
		}

		void OnLog(string condition, string stackTrace, LogType type)
		{
			lines.Add(new KeyValuePair<LogType, string>(type, condition));
		}

		public void SetSliderValue(float value)
		{
			sliderValue = value;
		}

		public void LogWarningDetailed(string errorText, string errorKey, string errorType, string language,
			int lessonId, int taskId, string addText, string stackTrace, LogType logType)
		{
			lines.Add(new KeyValuePair<LogType, string>(logType,
				errorText + ": " + errorKey + " (" + errorType + ") lang:" + language + " lssn:" + lessonId
				+ " tsk:" + taskId + " " + addText));
		}

		// The kept lines of the given type and of the more serious ones (errors, asserts, exceptions).
		public string GetLastLogLines(LogType minType)
		{
			var sb = new StringBuilder();
			foreach (var line in lines)
			{
				if (Severity(line.Key) >= Severity(minType))
					sb.Append(line.Key).Append(": ").Append(line.Value).Append('\n');
			}
			return sb.ToString();
		}

		static int Severity(LogType t)
		{
			switch (t)
			{
				case LogType.Log: return 0;
				case LogType.Warning: return 1;
				default: return 2;
			}
		}

		public string GetSystemInfoStr()
		{
			return "device: " + SystemInfo.deviceModel + "\nos: " + SystemInfo.operatingSystem
				+ "\nname: " + SystemInfo.deviceName + "\nscreen: " + Screen.width + "x" + Screen.height;
		}
	}
}
