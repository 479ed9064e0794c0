// Stand-in for Unity's UnityEngine.PlayerPrefs (no engine here): a real key-value store kept as a JSON file
// (playerprefs.json) in Application.persistentDataPath, loaded lazily and re-read when that path changes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
	public static class PlayerPrefs
	{
		static readonly object gate = new object();
		static Dictionary<string, object> values;   // int, float or string
		static string loadedFrom;

		static string FilePath => Path.Combine(Application.persistentDataPath, "playerprefs.json");

		static Dictionary<string, object> Store()
		{
			var path = FilePath;
			if (values != null && loadedFrom == path) return values;
			values = new Dictionary<string, object>();
			loadedFrom = path;
			if (!File.Exists(path)) return values;
			try
			{
				using (var doc = JsonDocument.Parse(File.ReadAllText(path)))
					foreach (var p in doc.RootElement.EnumerateObject())
					{
						var kind = p.Value.GetProperty("t").GetString();
						var v = p.Value.GetProperty("v");
						values[p.Name] = kind == "i" ? v.GetInt32() : kind == "f" ? v.GetSingle() : (object)v.GetString();
					}
			}
			catch (Exception e) { Debug.LogWarning("PlayerPrefs: cannot read " + path + ": " + e.Message); }
			return values;
		}

		public static void Save()
		{
			lock (gate)
			{
				var store = Store();
				using (var ms = new MemoryStream())
				{
					using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = true }))
					{
						w.WriteStartObject();
						foreach (var kv in store)
						{
							w.WriteStartObject(kv.Key);
							switch (kv.Value)
							{
								case int i: w.WriteString("t", "i"); w.WriteNumber("v", i); break;
								case float f: w.WriteString("t", "f"); w.WriteNumber("v", f); break;
								default: w.WriteString("t", "s"); w.WriteString("v", (string)kv.Value); break;
							}
							w.WriteEndObject();
						}
						w.WriteEndObject();
					}
					File.WriteAllBytes(FilePath, ms.ToArray());
				}
			}
		}

		static void Set(string key, object value)
		{
			if (key == null) throw new ArgumentNullException(nameof(key));
			lock (gate) Store()[key] = value;
			// Every set rewrites the whole file at once, whereas Unity keeps changes in memory
			// until Save is called or the application quits.
			Save();
		}

		static T Get<T>(string key, T def)
		{
			lock (gate) return key != null && Store().TryGetValue(key, out var v) && v is T t ? t : def;
		}

		public static void SetInt(string key, int value) => Set(key, value);
		public static void SetFloat(string key, float value) => Set(key, value);
		public static void SetString(string key, string value) => Set(key, value ?? "");
		public static int GetInt(string key) => Get(key, 0);
		public static int GetInt(string key, int defaultValue) => Get(key, defaultValue);
		public static float GetFloat(string key) => Get(key, 0f);
		public static float GetFloat(string key, float defaultValue) => Get(key, defaultValue);
		public static string GetString(string key) => Get(key, "");
		public static string GetString(string key, string defaultValue) => Get(key, defaultValue);
		public static bool HasKey(string key) { lock (gate) return key != null && Store().ContainsKey(key); }
		public static void DeleteKey(string key) { bool removed; lock (gate) removed = key != null && Store().Remove(key); if (removed) Save(); }
		public static void DeleteAll() { lock (gate) Store().Clear(); Save(); }
	}
}
