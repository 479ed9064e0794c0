/*
 * Loads feature settings from a JSON document into static fields and lookup tables that the rest
 * of the app reads. Init tries the supplied text first and falls back to a bundled resource; both
 * go through UpdateFromJson, which overwrites a field only when its key is present with the
 * expected JSON type. Flags, numbers and strings are kept in hashtables and read through HasFlag,
 * GetInt and GetString, which choose the most specific key variant for the current platform, patch
 * version or language. Parsing also passes localization settings and partner splash timestamps on
 * to other subsystems.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using System.Linq;
using SimpleJSON;
using Cyvibex.Handlers;
using Cyvibex.L10n;
using Cyvibex.Utils;
using UnityEngine;

namespace Cyvibex.Common
{
	public class Features
	{
		/// <summary>
		/// Stays null until a JSON document supplies level_max_age; its length then equals
		/// difficultyLevels.
		/// </summary>
		public static int[] levelMaxAge;
		/// <summary>
		/// The hint arrays are sized difficultyLevels + 1 and stay null until hints_cost supplies
		/// them.
		/// </summary>
		public static int[] handHintCost;
		public static int[] firstLetterHintCost;
		public static int[] firstLetterHintTime;
		public static Hashtable tABexperiment;
		public static int[] outOfOrderLessons;
		public static int[] highlightedLessons;

		public static int difficultyLevelsWithUniversal
		{
			// Adds one extra level when Settings.ShowUniversalLevel is set, so 4 levels become 5.
			get	{ return difficultyLevels +	(Settings.ShowUniversalLevel ? 1 : 0); }
		}
		
		public static bool Init(string addJsonStr = "")
		{
			bool ret = false;

			// An empty or missing argument skips straight to the bundled data, and so does a
			// failed parse. Fields that a failed parse set before it threw keep those values; the
			// fallback overwrites only the keys it contains.
			ret = !String.IsNullOrEmpty(addJsonStr) ? UpdateFromJson(addJsonStr) : false;
			if (!ret)
			{
				ret = UpdateFromJson(Resources.Load<TextAsset>("Preloaded/additional_data").text);
				if (!ret)
					Dbg.LogWarning("Preloaded Features init JSON Parse crashed!!!");
			}
			return ret;
		}

		private static void SetAppTextsFileNameFromJson(JSONNode addJsonObj)
		{
			// Reads the flags table, so it relies on UpdateFromJson having loaded flags before
			// calling it.
			Localization.isEnableDevLang = HasFlag("enableDevLang");
			Localization.ParseAppTextsFileNameFromJson(addJsonObj);
		}

		/// <summary>
		/// Fills every slot of the target array and clamps the JSON index to the last element, so a
		/// short JSON array repeats its last value. For example, [10,20] read into a length-4 array
		/// gives 10,20,20,20. A non-array node leaves the target unchanged.
		/// </summary>
		private static void readFromJsonToArray(JSONNode arrayObj, int[] a)
		{
			if (arrayObj.IsArray)
			{
				for (int i = 0; i < a.Length; i++)
					a[i] = arrayObj[Mathf.Min(i, arrayObj.AsArray.Count - 1)].AsInt;
			}
		}

		private static void readFromJsonToArray(JSONNode arrayObj, string[] a)
		{
			if (arrayObj.IsArray)
			{
				for (int i = 0; i < a.Length; i++)
					a[i] = arrayObj[Mathf.Min(i, arrayObj.AsArray.Count - 1)].Value;
			}
		}

		/// <summary>
		/// Each element's text becomes a key mapped to "true". A repeated element makes
		/// Hashtable.Add throw, and UpdateFromJson then reports failure.
		/// </summary>
		private static Hashtable CreateFlagsFromJsonArray(JSONNode arrayObj)
		{
			var ret = new Hashtable();
			if (arrayObj.IsArray)
			{
				for (int i = 0; i < arrayObj.AsArray.Count; i++)
					ret.Add(arrayObj[i].Value, "true");
			}
			return ret;
		}

		/// <summary>
		/// Keeps only numeric members, stored as int, and drops members of any other type without
		/// notice.
		/// </summary>
		private static Hashtable CreateIntsFromJsonObj(JSONNode jObj)
		{
			Hashtable ret = new Hashtable();
			foreach (string key in jObj.AsObject.Keys)
			{
				if (jObj[key].IsNumber)
				{
					ret.Add(key, jObj[key].AsInt);
				}
			}
			return ret;
		}
		
		/// <summary>
		/// Same as CreateIntsFromJsonObj, but keeps only string members.
		/// </summary>
		private static Hashtable CreateStringsFromJsonObj(JSONNode jObj)
		{
			Hashtable ret = new Hashtable();
			foreach (string key in jObj.AsObject.Keys)
			{
				if (jObj[key].IsString)
				{
					ret.Add(key, jObj[key].Value);
				}
			}
			return ret;
		}

		public static List<string> UbmCodesLst => ubmCodesLst;
		
		public static bool showBonusPanel = false;
		/// <summary>
		/// Defaults below hold until a JSON document overrides them.
		/// </summary>
		public static int tapsToShareColoring = 5;
		
		public static uint timeToEnableActivationCode = 0;
		public static int scoreToShareColoring = 50;
		
		public static string mustUpdateVersionString = "";
		public static string mustUpdateVersExactlyString = "";
		public static string mustUpdateVersionPbsString = String.Empty;
		public static string currentVersionString = "";
		public static string currentDevVersionString = "";
		public static int difficultyLevels = 4;

		public static string highlightedLessonsColor = "#93E88F";
		
		public static string speakAstr = "";
		public static string speakOstr = "";
		public static string speakZstr = "";
		
		public static float minGpuSpeedFor1536 = 30.0f;
		public static float minGpuSpeedFor768 = 61.0f;
		public static float minGpuSpeedForReadPixels = 150f;

		public static int welcomeback_reward = 100;

		/// <summary>
		/// Replaced as a whole when the JSON contains the matching section. Before that, lookups on
		/// them find nothing.
		/// </summary>
		public static Hashtable flags = new Hashtable();
		public static Hashtable numbers = new Hashtable();
		public static Hashtable strings = new Hashtable();

		/// <summary>
		/// Each call appends every key from splash_timestamps and never clears the list, so
		/// repeated parses leave duplicate codes in it.
		/// </summary>
		static private List<string> ubmCodesLst = new List<string>();

		public static Hashtable taskTypesForHand = new Hashtable();
		public static Hashtable taskTypesForHint = new Hashtable();
		
		private static void GetSplashTimestamp(JSONNode addJsonObj)
		{
			var splashTsObj = addJsonObj["splash_timestamps"];
			foreach (string ubmCode in splashTsObj.Keys)
			{
				if (ubmCode != null)
					ubmCodesLst.Add(ubmCode);
			}

			// Only the entry for the current partner is compared with the stored timestamp.
			var ubmSplashTs = (string) splashTsObj[Settings.PartnerId];
			var currentSplashTs = Settings.PartnerSplashTs;

			if (!String.IsNullOrEmpty(ubmSplashTs))
			{
				// The first timestamp ever seen is stored quietly, without marking it new or
				// downloading.
				if (String.IsNullOrEmpty(currentSplashTs))
				{
					Settings.PartnerSplashTs = ubmSplashTs;
				}
				else if (ubmSplashTs != currentSplashTs)
				{
					Settings.PartnerSplashTs = ubmSplashTs;
					Settings.IsSplashTsNew = true;
					LoadingProgress.DwnlSplashNewTs();
				}
			}
		}

		/// <summary>
		/// Tries variants from most to least specific and returns the first key present:
		/// key.platform.patch, then key.platform, key.patch, key.language, and finally the bare
		/// key. With patch 7, a table holding both "x.7" and "x" resolves "x" to "x.7". Returns
		/// null when no variant is present.
		/// </summary>
		private static string MatchingKey(Hashtable table, string key)
		{
			string ver = Settings.AppVersion.patch.ToString();
			string pname = PlatformAPIs.PlatformName();
			string lang = "notavail";

			try
			{
				// The language falls back to "notavail" if languages aren't initialised or reading
				// the setting throws, so the language variant then matches nothing real.
				if(Localization.IsLanguagesInit)
					lang = Settings.Language;
			}
			catch(Exception)
			{
			}

			string s = key + "." + pname + "." + ver;
			if (table.Contains(s))
				return s;
			s = key + "." + pname;
			if (table.Contains(s))
				return s;
			s = key + "." + ver;
			if (table.Contains(s))
				return s;
			s = key + "." + lang;
			if (table.Contains(s))
				return s;
			s = key;
			if (table.Contains(s))
				return s;
			return null;
		}
		
		/// <summary>
		/// Checks the bare key first, then key.platform and key.language, and otherwise accepts any
		/// key with a numeric suffix no higher than the current patch. It returns the bare key
		/// rather than the matched one, so it is only good for testing presence.
		/// </summary>
		private static string MatchingKeyExVer(Hashtable table, string key)
		{
			string ver = Settings.AppVersion.patch.ToString();
			string pname = PlatformAPIs.PlatformName();
			string lang = "notavail";
			
			try
			{
				if(Localization.IsLanguagesInit)
					lang = Settings.Language;
			}
			catch(Exception) {}
			
			string s = key;
			if (table.Contains(s))
				return s;
			s = key + "." + pname;
			if (table.Contains(s))
				return s;
			s = key + "." + lang;
			if (table.Contains(s))
				return s;
			
			foreach (string k in table.Keys)
			{
				// Substring match rather than prefix, so any key containing "key." anywhere is
				// examined.
				if (k.Contains(key + "."))
				{
					var versionSplit = k.LastIndexOf(".");

					var version = -1; 
					
					if (versionSplit > -1)
					{
						// Keys whose trailing suffix is not a number are skipped.
						if (!int.TryParse(k.Substring(versionSplit + 1), out version))
							continue;
					}

					// For example, a flag "x.12" counts as set on patch 12 or later and not on
					// patch 10.
					if (Settings.AppVersion.patch >= version)
					{
						return key;
					}
				}
			}
			return null;
		}

		public static bool HasFlagExVer(string flag)
		{
			return MatchingKeyExVer(flags, flag) != null;
		}
		
		public static bool HasFlag(string flag)
		{
			return MatchingKey(flags, flag) != null;
		}

		public static int GetInt(string key, int defaultValue = 0)
		{
			string matchedKey = MatchingKey(numbers, key);
			if (matchedKey != null)
				return (int)numbers[matchedKey];
			return defaultValue;
		}

		public static string GetString(string key, string defaultValue)
		{
			string matchedKey = MatchingKey(strings, key);
			if (matchedKey != null)
				return (string)strings[matchedKey];
			return defaultValue;
		}

		private static bool UpdateFromJson(string addJsonStr)
		{
			try
			{
				var addJsonObj = JSON.Parse(addJsonStr);
				// Most settings live under "data". Splash timestamps, localization input and
				// users_list_ts are read from the top-level object.
				var adjData = addJsonObj["data"];
				var pname = PlatformAPIs.PlatformName();
				JSONNode n;
			
				n = adjData["show_bonus_panel"];
				if (n.IsBoolean)
					showBonusPanel = n.AsBool;
				n = adjData["taps_to_share_coloring"];
				if (n.IsNumber)
					tapsToShareColoring = n.AsInt;
				n = adjData["score_to_share_coloring"];
				if (n.IsNumber)
					scoreToShareColoring = n.AsInt;
				n = adjData["must_update_app_ver"];
				if (n.IsString)
					mustUpdateVersionString = n.Value;
				// The platform-specific key is read after the generic one, so it wins when both
				// are present.
				n = adjData["must_update_app_ver." + pname];
				if (n.IsString)
					mustUpdateVersionString = n.Value;
				n = adjData["must_update_app_ver_pbs"];
				if (n.IsString)
					mustUpdateVersionPbsString = n.Value;
				n = adjData["must_update_app_ver_pbs." + pname];
				if (n.IsString)
					mustUpdateVersionPbsString = n.Value;
				n = adjData["must_update_app_ver_exactly"];
				if (n.IsString)
					mustUpdateVersExactlyString = n.Value;
				n = adjData["must_update_app_ver_exactly." + pname];
				if (n.IsString)
					mustUpdateVersExactlyString = n.Value;
				n = adjData["current_app_ver"];
				if (n.IsString)
					currentVersionString = n.Value;
				n = adjData["current_app_ver." + pname];
				if (n.IsString)
					currentVersionString = n.Value;
				n = adjData["current_dev_ver"];
				if (n.IsString)
					currentDevVersionString = n.Value;
				n = adjData["current_dev_ver." + pname];
				if (n.IsString)
					currentDevVersionString = n.Value;

				n = adjData["out_of_order_lessons"];
				if (n.IsArray)
				{
					outOfOrderLessons = new int[n.Count];
					readFromJsonToArray(n, outOfOrderLessons);
				}
				
				n = adjData["highlighted_lessons"];
				if (n.IsArray)
				{
					highlightedLessons = new int[n.Count];
					readFromJsonToArray(n, highlightedLessons);
				}

				n = adjData["highlighted_lessons_color"];
				if (n.IsString)
					highlightedLessonsColor = n.Value;

				n = adjData["speak_a_str"];
				if (n.IsString)
					speakAstr = n.Value;
				n = adjData["speak_o_str"];
				if (n.IsString)
					speakOstr = n.Value;
				n = adjData["speak_z_str"];
				if (n.IsString)
					speakZstr = n.Value;

				n = adjData["level_max_age"];
				if (n.IsArray)
				{
					// A single-element array keeps the current level count and fills every level
					// with that one value.
					if (n.AsArray.Count > 1)
						difficultyLevels = n.AsArray.Count;
					levelMaxAge = new int[difficultyLevels];
					readFromJsonToArray(n, levelMaxAge);
				}
				n = adjData["hints_cost"];
				if (n.IsObject)
				{
					JSONNode n2 = n["hand"];
					if (n2.IsArray)
					{
						// Relies on difficultyLevels having been updated above, so level_max_age
						// [3,5,7] makes this array length 4.
						handHintCost = new int[difficultyLevels + 1];
						readFromJsonToArray(n2, handHintCost);
					}
					n2 = n["first_letter"];
					if (n2.IsArray)
					{
						firstLetterHintCost = new int[difficultyLevels + 1];
						readFromJsonToArray(n2, firstLetterHintCost);
					}
					n2 = n["first_letter_time"];
					if (n2.IsArray)
					{
						firstLetterHintTime = new int[difficultyLevels + 1];
						readFromJsonToArray(n2, firstLetterHintTime);
					}
				}
			
				n = adjData["hand_show_count"];
				if (n.IsObject)
					taskTypesForHand = CreateIntsFromJsonObj(n);
			
				n = adjData["hint_show_count"];
				if (n.IsObject)
					taskTypesForHint = CreateIntsFromJsonObj(n);

				n = adjData["ab_experiments"];
				if (n.IsObject)
					tABexperiment = CreateStringsFromJsonObj(n);

				// Built only for the debug log below and changes no state.
				string info = "Got features: bonusPan=" + showBonusPanel.ToString() + "; mustVer=" + mustUpdateVersionString
				              + "; cVer" + currentVersionString + "; dVer" + currentDevVersionString + ";";
				if (levelMaxAge != null)
				{
					info += " ages=";
					for (int i = 0; i < levelMaxAge.Length; i++)
						info += levelMaxAge[i].ToString() + " ";
				}
				if (handHintCost != null && handHintCost.Length != 0 && firstLetterHintCost != null && firstLetterHintCost.Length != 0)
					info += "hints[0]=" + handHintCost[0].ToString() + " " + firstLetterHintCost[0].ToString() + "; ";

				n = adjData["min_gpu_speed_1536"];
				if (n.IsNumber)
					minGpuSpeedFor1536 = n.AsFloat;
				n = adjData["min_gpu_speed_768"];
				if (n.IsNumber)
					minGpuSpeedFor768 = n.AsFloat;

				n = adjData["welcomeback_reward"];
				if (n.IsNumber)
					welcomeback_reward = n.AsInt;
				
				n = adjData["min_gpu_speed_readpixels"];
				// The value is read through AsInt before it is stored in the float field.
				if (n.IsNumber)
					minGpuSpeedForReadPixels = n.AsInt;
				
				n = adjData["flags"];
				if (n.IsArray)
					flags = CreateFlagsFromJsonArray(n);
			
				n = adjData["numbers"];
				if (n.IsObject)
					numbers = CreateIntsFromJsonObj(n);
			
				n = adjData["strings"];
				if (n.IsObject)
					strings = CreateStringsFromJsonObj(n);

				// Logged after flags and numbers are replaced, so these lookups reflect the new
				// tables.
				info = info + "flags unloadAssetsAfterInit:" + HasFlag("unloadAssetsAfterInit").ToString() + "; ";
				info = info + "nums minTimeToEngage:" + GetInt("minTimeToEngage", 0).ToString() + "; ";
				
				n = adjData["time_to_enable_activation_code"];
				// Any fractional part is dropped by the cast to uint.
				if (n.IsNumber)
					timeToEnableActivationCode = (uint)n.AsFloat;
				
				Debug.Log(info);

				// Both calls must come after flags are loaded, because localization reads the
				// enableDevLang flag.
				SetAppTextsFileNameFromJson(addJsonObj);
				GetSplashTimestamp(addJsonObj);
				
				if (addJsonObj["users_list_ts"] != null)
				{
					User.userListTs = addJsonObj["users_list_ts"].AsLong;
				}

				return true;
			}
			catch (Exception e)
			{
				// Any exception during parsing or applying ends here: it is logged and false is
				// returned, which makes Init fall back to the bundled data.
				Dbg.LogDevWarning("Features init JSON Parse crashed with exception:", e.Message,
					"Features init JSON Parse crashed", false);
				return false;
			}
		}
	}
}
