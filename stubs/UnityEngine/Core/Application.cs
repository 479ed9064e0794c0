// Stand-in for Unity's UnityEngine.Application (no engine here): paths on this machine, the platform of a desktop
// player, URL opening recorded in the log, and the log event fed by Debug.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace UnityEngine
{
	public enum RuntimePlatform
	{
		OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11,
		LinuxPlayer = 13, WebGLPlayer = 17
	}

	public enum SystemLanguage
	{
		Afrikaans = 0, Arabic = 1, Basque = 2, Belarusian = 3, Bulgarian = 4, Catalan = 5, Chinese = 6, Czech = 7,
		English = 10, French = 14, German = 15, Italian = 21, Norwegian = 25, Portuguese = 28, Romanian = 29,
		Russian = 30, SerboCroatian = 31, Spanish = 34, Swedish = 35, Turkish = 37, Ukrainian = 38,
		ChineseSimplified = 40, ChineseTraditional = 41, Unknown = 42
	}

	public static class Application
	{
		static string persistentPath;

		public delegate void LogCallback(string condition, string stackTrace, LogType type);
		public delegate void LowMemoryCallback();
		public static event LogCallback logMessageReceived;
		/// <summary>
		/// Nothing in this stub raises lowMemory.
		/// </summary>
		public static event LowMemoryCallback lowMemory;

		internal static void RaiseLog(string condition, string stackTrace, LogType type)
		{
			try { logMessageReceived?.Invoke(condition, stackTrace, type); }
			catch (Exception e) { Console.WriteLine("[Exception] in logMessageReceived: " + e.Message); }
		}

		// Host side (not a Unity API): where persistentDataPath points.
		public static void SetPersistentDataPath(string path) { persistentPath = path; }

		public static string persistentDataPath
		{
			get
			{
				if (string.IsNullOrEmpty(persistentPath))
				{
					var env = Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH");
					persistentPath = string.IsNullOrEmpty(env) ? Path.Combine(Path.GetTempPath(), "cyvibex-persistent") : env;
				}
				Directory.CreateDirectory(persistentPath);
				return persistentPath;
			}
		}

		public static string dataPath => AppContext.BaseDirectory.TrimEnd('/', '\\');
		public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");
		public static string temporaryCachePath
		{
			get { var p = Path.Combine(Path.GetTempPath(), "cyvibex-cache"); Directory.CreateDirectory(p); return p; }
		}

		/// <summary>
		/// Fixed to LinuxPlayer here, whatever machine runs it, while Unity reports the actual
		/// platform.
		/// </summary>
		public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
		public static bool isEditor => false;
		public static bool isPlaying => true;
		public static string version => Environment.GetEnvironmentVariable("UNITY_APP_VERSION") ?? "1.0";
		public static string identifier => Environment.GetEnvironmentVariable("UNITY_APP_IDENTIFIER") ?? "local.cyvibex";
		public static int targetFrameRate { get; set; } = -1;
		public static bool runInBackground { get; set; }

		public static SystemLanguage systemLanguage
		{
			get
			{
				// Only eight languages map to a value here and all others give Unknown, while
				// Unity recognises many more.
				switch (CultureInfo.CurrentUICulture.TwoLetterISOLanguageName)
				{
					case "en": return SystemLanguage.English;
					case "ru": return SystemLanguage.Russian;
					case "uk": return SystemLanguage.Ukrainian;
					case "de": return SystemLanguage.German;
					case "fr": return SystemLanguage.French;
					case "es": return SystemLanguage.Spanish;
					case "it": return SystemLanguage.Italian;
					case "pt": return SystemLanguage.Portuguese;
					default: return SystemLanguage.Unknown;
				}
			}
		}

		// URLs the app asked to open (no browser here); the host may read them.
		public static readonly List<string> OpenedUrls = new List<string>();
		public static void OpenURL(string url)
		{
			OpenedUrls.Add(url);
			Debug.Log("Application.OpenURL: " + url);
		}

		/// <summary>
		/// Only logs here, while Unity's Quit closes a built player.
		/// </summary>
		public static void Quit() => Debug.Log("Application.Quit called");
	}
}
