/*
 * Loads UI text translations from tab-separated tables and serves them by key and language, and
 * keeps the catalogue of selectable languages and their flag images. Language lists come from a
 * languages JSON through UpdateLangugesJson and InstallLanguages, which fill parallel arrays:
 * normal languages first, then dev-only ones. Code mapping and file naming both depend on these
 * arrays. ParseAppTextsFileNameFromJson records the server file names and timestamps.
 * RefreshAppTextsFileMaybe then downloads the shared "any" file before the language file, each
 * through DownloadAppTextsAndInit, SafeInit, Init and InitByLg. InitByLg rebuilds the tables only
 * for the shared file, so that file must be parsed before the language file. Translate falls back
 * to the default language's table, then to the key itself.
 */
using UnityEngine;
using Cyvibex.Utils;
using System.Collections;
using System.Collections.Generic;
using System;
using System.IO;
using Cyvibex.IO;
using Cyvibex.Common;
using Cyvibex.Scenes;
using SimpleJSON;
using System.Linq;
using System.Globalization;

namespace Cyvibex.L10n {
	public class Localization {		
		/// <summary>
		/// Parallel arrays for normal languages: index i of each short code, full code, localized
		/// name, English name and volunteer flag describes the same language, in the order
		/// InstallLanguages received it.
		/// </summary>
		public static string[] availableLangShortCodes = new string[0];
		public static string[] availableLangFullCodes = new string[0];

		/// <summary>
		/// Dev-only counterparts. Combined lists put these after the normal ones, so a dev
		/// language's combined index is the normal count plus its dev index.
		/// </summary>
		public static string[] availableDevLangShortCodes = new string[0];
		public static string[] availableDevLangFullCodes = new string[0];

		public static string[] localizedLocalesNames = new string[0];
		public static string[] localizedDevLocalesNames = new string[0];

		public static string[] englishFullNames = new string[0];
		public static string[] englishDevFullNames = new string[0];

		/// <summary>
		/// Language.NeedVolunteers values stored as ints, aligned with the short-code arrays of the
		/// same kind.
		/// </summary>
		private static int[] _needVolunteers = new int[0];
		private static int[] _needVolunteersDev = new int[0];

		public static Language.NeedVolunteers NeedVolunteers {
			get {
				string[] availableLangShortCodes;
				string[] availableLangFullCodes;
				GetLangNames(out availableLangShortCodes, out availableLangFullCodes);
				// Searches the combined normal-plus-dev codes whatever the developer mode, and
				// uses the same index in the combined volunteer array. Example: normal [en, de],
				// dev [xx], language xx gives index 2, which reads _needVolunteersDev[0].
				int index = System.Array.IndexOf (availableLangShortCodes, Cyvibex.Common.Settings.Language);
				int[] needVolunteers = _needVolunteers.Concat (_needVolunteersDev);
				if (index >= 0 && index < needVolunteers.Length) {
					return (Language.NeedVolunteers)needVolunteers [index];
				}
				return Language.NeedVolunteers.None;
			}
		}

		/// <summary>
		/// Always joins normal then dev codes, ignoring DeveloperMode, so indexes match the order
		/// InstallLanguages wrote.
		/// </summary>
		private static void GetLangNames(out string [] avLgs, out string[] avLgsF) {
			avLgs = availableLangShortCodes.Concat (availableDevLangShortCodes);
			avLgsF = availableLangFullCodes.Concat (availableDevLangFullCodes);
		}

		public static string ToShortCode(string fullCode) {
			string[] availableLangShortCodes, availableLangFullCodes;
			GetLangNames(out availableLangShortCodes, out availableLangFullCodes);
			// An unknown full code falls back to index 0, the first installed language. With no
			// languages installed, the index still resolves to 0 and the array access throws.
			int i = System.Array.IndexOf (availableLangFullCodes, fullCode);
			return availableLangShortCodes [(i >= 0 && i < availableLangShortCodes.Length) ? i : 0];
		}
		public static string ToFullCode(string shortCode) {
			string[] availableLangShortCodes, availableLangFullCodes;
			GetLangNames(out availableLangShortCodes, out availableLangFullCodes);
			// Same fallback as ToShortCode: an unlisted short code yields the first full code
			// rather than null.
			int i = System.Array.IndexOf (availableLangShortCodes, shortCode);
			return availableLangFullCodes [(i >= 0 && i < availableLangFullCodes.Length) ? i : 0];
		}

		/// <summary>
		/// Looks only at the normal list; dev-only languages alone do not count as initialized.
		/// </summary>
		public static bool IsLanguagesInit { get { return availableLangShortCodes != null && availableLangShortCodes.Length > 0; } }

		public static string DefaultLanguage;
		public static string DefaultLanguageFullCode;

		public static bool IsLanguageAcceptable(string language) {
			// Respects developer mode, so dev languages are acceptable only when
			// GetAvailableLangShortCodes includes them.
			return GetAvailableLangShortCodes ().Contains (language);
		}

		/// <summary>
		/// Either the exact language when acceptable or DefaultLanguage, which stays null until
		/// something assigns it.
		/// </summary>
		public static string FindClosestMatchingLanguage(string language) {
			if (IsLanguageAcceptable(language)) {
				return language;
			}
			return DefaultLanguage;
		}

		public static string GetBackendLanguageName(string lang) {
            // Turns client codes for regional variants into plain language codes (gb to en, at to
            // de, ua to uk); ToClientShortCode maps the other way for these codes.
            switch (lang)
            {
                case "gb":
                    return "en";
                case "at":
                    return "de";
                case "ua":
                    return "uk";
                default:
                    return lang;
            }
		}
        public static CultureInfo GetSpecificCulture(string language) {
        	// The variable holds a full code such as de-at despite its name.
        	string shortCode = ToFullCode(language); // lang code in form en-us, hr-hr, etc...
            CultureInfo[] cultures = CultureInfo.GetCultures(CultureTypes.SpecificCultures);
            foreach (CultureInfo culture in cultures)
            {
                // First choice is a specific culture whose name equals the full code, ignoring
                // case.
                if (string.Compare(culture.Name, shortCode, ignoreCase:true) == 0) {
                    return CultureInfo.CreateSpecificCulture(shortCode);
                }
            }

            // Takes the text after the first '-' as a region. With no '-', IndexOf gives -1, so
            // the whole code is used. Example: xx-ch looks for the first culture name containing
            // "-ch", in the order GetCultures returns them.
            string cultureIdentifier = shortCode.Substring(shortCode.IndexOf("-") + 1);
            if (!string.IsNullOrEmpty(cultureIdentifier))
            {
                cultureIdentifier = cultureIdentifier.ToLower();
                foreach (CultureInfo culture in cultures)
                {
                    if (culture.Name.ToLower().IndexOf("-" + cultureIdentifier) > -1)
                    {
                        return CultureInfo.CreateSpecificCulture(culture.Name);
                    }
                }
            }
            // Neither match found, so English is used.
            return CultureInfo.CreateSpecificCulture("en");
        }

        /// <summary>
        /// True only after a shared file has parsed, because only that path creates both tables.
        /// </summary>
        public static bool IsInitialized { get { return translations != null && arrayTranslations != null; } }

		/// <summary>
		/// Returns the language's table only when it holds the key, else null. A missing key is
		/// logged once per key across all languages, since missingTranslations is keyed by the key
		/// alone.
		/// </summary>
		static Hashtable GetTable(string language, Hashtable topTable, string key)
		{
			if (topTable == null)
			{
				Debug.LogWarning("Localization was not initialized properly.");
				return null;
			}

			if (!topTable.ContainsKey(language))
			{
				Debug.LogWarning("Translations for `" + language + "` language not found.");
				return null;
			}

			Hashtable wordTable = (Hashtable)topTable[language];

			if (!wordTable.ContainsKey(key)) {
				if (!missingTranslations.ContainsKey(key)) {
					missingTranslations.Add (key, language);
					Dbg.LogDevWarning ("The key `" + key + "` not found for the `" + language + "` language.", "appTxtNotTranslated", key);
				}
				return null;
			}

			return wordTable;
		}

		/// <summary>
		/// Counts consecutively numbered keys prefix0, prefix1 and so on in the default language's
		/// table, stopping at the first gap. Example: tip0, tip1, tip3 gives 2. Needs that table to
		/// exist, or ContainsKey is called on null.
		/// </summary>
		public static int GetKeyCount(string prefix) {
			int i = 0;
			string lastKey = prefix + i.ToString ();
			Hashtable wordTable = (Hashtable)translations[DefaultLanguage];
			while (wordTable.ContainsKey (lastKey)) {
				i += 1;
				lastKey = prefix + i.ToString ();
			}
			return i;
		}

		public static string GetTagForKey(string key) {
			// Tags come from the key column written as key%tag and are stored by InitByLg.
			if (!keyTags.ContainsKey (key)) {
				return null;
			}
			return (string)keyTags [key];
		}

		public static string Translate(string key) {
			string language = Settings.Language;
			return Translate (key, language);
		}

		public static string Translate(string key, string language)
		{
			// A missing language or key switches to the default language's table. The key is
			// returned when the value is empty or absent there too.
			Hashtable wordTable = GetTable (language, translations, key);

			if (wordTable == null) {
				wordTable = (Hashtable)translations[DefaultLanguage];
				if (wordTable == null) {
					return key;					
				}
			}

			// Example: ok missing for fr but present in the default table gives the default text,
			// still preprocessed with fr.
			return TextUtils.PreprocessText(string.IsNullOrEmpty((string)wordTable[key]) ? key : (string)wordTable[key], language);
		}

		public static ArrayList ArrayTranslate(string key) {
			// Only keys parsed into arrayTranslations (InfoLessonsText, AboutLessonsText) resolve
			// here. There is no default-language fallback.
			Hashtable wordTable = GetTable(Settings.Language, arrayTranslations, key);

			// A missing key or language yields a one-element list holding the key, mirroring
			// Translate's key fallback.
			ArrayList emptyList = new ArrayList();
			emptyList.Add (key);

			if (wordTable != null) {
				return ((ArrayList) wordTable[key]);
			}
			return emptyList;
		}



		public static void SafeInit(string lang = null, string remoteTexts = "", long remoteTs = 0) {
			// Same name rule as InitByLg, so an empty lang points at the shared file and anything
			// else at that language's file.
			string preloadedPath = pathForFileDirectory + AppTextsFileNameByLang(lang);
			if (Init (lang, remoteTexts)) { //extended sucseffuly
				if (!string.IsNullOrEmpty (remoteTexts)) {
					// New texts parsed cleanly, so they become the cached file and their timestamp
					// is recorded for IsRefreshNeeded.
					Storage.WriteString (preloadedPath, remoteTexts);
					SetAppTextsFileLocalTsByLang (lang, remoteTs);
				} else {//not change and we can show tow tims
					long localTS = GetAppTextsFileLocalTsByLang(lang);
					// Cached or preloaded texts were used; the stored timestamp only moves
					// forward.
					if (remoteTs > localTS) { 
						SetAppTextsFileLocalTsByLang (lang, remoteTs);
					}
				}
			} else { //extended unsuccessful - reset all
				// Reloads from the cache or Resources, because InitByLg has already deleted the
				// failing cache file.
				if (!Init (lang)) {
					Init (lang);
				}
				// Zero never matches a positive server timestamp, so IsRefreshNeeded asks for a
				// new download next time.
				SetAppTextsFileLocalTsByLang (lang, 0L);
			}
		}

		public static bool Init(string lang, string remoteTexts = "") {
			//if lang cahnge add engine texts to main. Important to change engin texts on F5!!!
			//reverse order not works!
			bool engineSuccess;
			// Empty lang: remoteTexts belong to the shared file, and Settings.Language's file
			// loads from cache or Resources. Otherwise the shared file loads locally and
			// remoteTexts belong to lang. Both calls always run because &= does not short-circuit.
			if (string.IsNullOrEmpty (lang)) {
				engineSuccess = InitByLg(null, remoteTexts);
				engineSuccess &= InitByLg(Settings.Language, "");
			} else {//init engine anyway
				engineSuccess = InitByLg();
				engineSuccess &= InitByLg(lang, remoteTexts);
			}
			return engineSuccess;
		}

		public static string GetSuitableTexts(string language = null, string remoteTexts = "") {
			// Source order: remoteTexts argument, then the cached file under pathForFileDirectory,
			// then a Resources asset. Returns empty when none has content.
			string preloadedPath = pathForFileDirectory + AppTextsFileNameByLang(language);
			if (string.IsNullOrEmpty (remoteTexts)) {
				remoteTexts = Storage.FileExists (preloadedPath) ? Storage.ReadString (preloadedPath) : string.Empty;
			}

			// Resource names use the fixed app_texts prefix and no .tsv extension, unlike cache
			// names built from appTextsNameKey.
			string fileName = String.IsNullOrEmpty(language) ? "app_texts.any" : "app_texts." + ToFullCode(language);

			string appTextsString = string.Empty;
			if (!string.IsNullOrEmpty(remoteTexts)) {
				appTextsString = remoteTexts;
			} else { //load preloaded
				TextAsset textAsset = Resources.Load<TextAsset>("Preloaded/" + fileName);
				string preloadedAppTextsString = String.Empty;
				if (textAsset != null && !string.IsNullOrEmpty(textAsset.text))
				{
					preloadedAppTextsString = textAsset.text;
				}
				else
				{
					Dbg.LogWarning("Not exist " + fileName + " preloaded AppTexts file !!!");
				}
				appTextsString = preloadedAppTextsString;
			}

			return appTextsString;
		}

		/// <summary>
		/// Raw text of the last parsed shared and language files. DownloadAppTextsAndInit compares
		/// downloads against these to decide whether to re-parse.
		/// </summary>
		public static string currentAppTextsAnyString = string.Empty;
		public static string currentAppTextsLangString = string.Empty;

		/// <summary>
		/// Cache directory; ParseAppTextsFileNameFromJson replaces it with the server's
		/// app_files_path.
		/// </summary>
		public static string pathForFileDirectory = "/media/app_files/";

		//Fetch remote texts, extend and apply it to AppTexts if exist. On Error - all engin must be revert!
		//returnes true if no error.
		//if language is null -> only engin texts file(Any)!!!
		//remoteTexts (optional) - providing remote texts that is used instead of getting current from File (maybe from the last session or from recource)
		static bool InitByLg(string language = null, string remoteTexts = "") {
			bool success = true;
			string preloadedPath = pathForFileDirectory + AppTextsFileNameByLang(language);

			//first get full file content:		
			try {
				string appTextsString = GetSuitableTexts(language: language, remoteTexts: remoteTexts);

				if (string.IsNullOrEmpty(appTextsString)) {
					// languageLast lets consecutive failures for the same language log once.
					if (language != languageLast) {
						//so we try to load Any texts
						Dbg.LogWarning("Failed InitByLg !!! " + ((language != null) ? "language = " + language: "AnyTexts") + "  remoteTexts = " + (remoteTexts.Length > 10 ? "true" : "false"));
						languageLast = language;
					}
					success = false;
				} else { //Diligently fill all App strings
					if (string.IsNullOrEmpty(language)) {//Engin file
						currentAppTextsAnyString = appTextsString;
					} else {
						currentAppTextsLangString = appTextsString;
					}
					// Only the shared file resets the tables; a language file adds into existing
					// ones. Parsing the language file first would therefore lose its texts.
					if (string.IsNullOrEmpty(language)) { //clear all only for Engin
						translations = new Hashtable ();
						arrayTranslations = new Hashtable ();
						keyTags = new Hashtable ();
					}

					// Accepts both CRLF and LF line ends. A blank line becomes a single empty cell
					// that the switch skips.
					string[] lines = appTextsString.Split (new string[] { "\r\n", "\n" }, StringSplitOptions.None);

					int rowLastIndex = 0;
					// Header row: tab-separated, first cell language_short_id, then one language
					// code per column. Example: "language_short_id\ten\tde" gives rowLastIndex 3,
					// with columns 1 and 2 read. Tables already present are kept, so the language
					// file's columns merge with the shared file's.
					if (lines [0].Length > 10) {
						string[] languages = lines [0].Split (new string[]{ "\t" }, StringSplitOptions.None);
						if (languages[0] == "language_short_id") {
							rowLastIndex = languages.Length;
							for (int i = 1; i < rowLastIndex; i++) {
								if (!translations.ContainsKey (languages [i])) {
									Hashtable wordTable = new Hashtable ();
									translations.Add (languages [i], wordTable);

									if (!arrayTranslations.ContainsKey (languages [i])) {
										Hashtable arrayWordTable = new Hashtable ();
										arrayTranslations.Add (languages [i], arrayWordTable);
									}
								}
							}
						}
					}
					// No valid header means the file is rejected, and its cached copy is removed
					// here because this return skips the deletion at the end.
					if (rowLastIndex < 1) {
						Storage.DeleteFile (preloadedPath);
						return false;
					}
					// The header row also passes through the loop below, storing language_short_id
					// as an ordinary key.
					string[] languageShortCodes = lines [0].Split (new string[]{ "\t" }, StringSplitOptions.None);
					foreach(string item in lines) {
						string[] tabs = item.Split (new string[]{ "\t" }, StringSplitOptions.None);
						int langIndex = 0;
						string mainKey = tabs [langIndex];
						// Only the first '%' part is the key and the second is its tag; any
						// further parts are ignored.
						string[] kTags = mainKey.Split (new string[]{ "%" }, StringSplitOptions.None);
						if (kTags.Length > 1) {
							mainKey = kTags [0];
						}
						switch (mainKey) {
						case "-":
						case "":
							continue;
						// These keys collect one cell per row into an ordered list per language,
						// so repeated rows form a sequence of paragraphs.
						case "InfoLessonsText":
						case "AboutLessonsText":
							for (int i = 1; i < rowLastIndex; i++) {
								Hashtable arrayWordTable = (Hashtable)(arrayTranslations [languageShortCodes [i]]);
								if (!arrayWordTable.ContainsKey (mainKey)) {
									ArrayList wordList = new ArrayList ();
									arrayWordTable.Add (mainKey, wordList);
								}
							}
							// A row with fewer cells than the header throws here or in the default
							// branch. The catch below then fails the whole file and deletes its
							// cache.
							for (int i = 1; i < rowLastIndex; i++) {
								((ArrayList)(((Hashtable)(arrayTranslations [languageShortCodes [i]])) [mainKey])).Add (tabs [i]);
							}
							continue;
						default :
							for (int i = 1; i < rowLastIndex; i++) {
								Hashtable wordTable = (Hashtable)(translations [languageShortCodes [i]]);
								// First value wins. A repeated key, including one already loaded
								// from the shared file, is logged and ignored.
								if (!wordTable.ContainsKey (mainKey)) {
									wordTable.Add (mainKey, tabs [i]);
								} else {
									Dbg.LogDebug ("duplicate key " + mainKey + " in localization file!");
								}
							}
							break;
						}
						// The first tag seen for a key is kept.
						if ((kTags.Length > 1) && !keyTags.ContainsKey (mainKey)) {
							keyTags.Add (mainKey, kTags [1]);
						}
					}

					// Recomputed after every parsed file from the current Settings.Language, not
					// from the file's language.
					currentCultureInfo = GetSpecificCulture (Settings.Language);
                }
			} catch (Exception e) {
				Debug.LogWarning ("Error while init localization:" + e.Message);
				success = false;
			}

			if (!success) {//bad file or something No internet - DELETE!
				// Removing the cache makes the next load fall back to Resources.
				Storage.DeleteFile (preloadedPath);
			}

			return success;
		}
			
		/// <summary>
		/// Used only to log the system language and locale once per change.
		/// </summary>
		static SystemLanguage lastSysLanguage = (SystemLanguage)44;// for change detect
		//write correctly only system languages
		public static string GetSystemLanguage () {
			// Maps the Unity system language, refined by the native locale, to a client short
			// code. Unlisted languages give DefaultLanguage.
			SystemLanguage sysLg = Application.systemLanguage;
			string lc = PlatformAPIs.getLocale();
			if (lastSysLanguage != sysLg) {
				Debug.Log ("systemLanguage is " + sysLg.ToString () + ", native Locale is " + lc + ": " + lc.ToLower () + " contains gb = " + lc.ToLower ().Contains ("gb"));
				lastSysLanguage = sysLg;
			}
			switch (sysLg) {
			case SystemLanguage.English:
			{
				// Substring test on the lowercased locale. Example: en_GB gives gb, en_US gives
				// en.
				if (lc.ToLower ().Contains ("gb")) {
					return "gb";
				}
				return "en";
			}
			case SystemLanguage.Belarusian:
			case SystemLanguage.Russian:
				return "ru";
			case SystemLanguage.Ukrainian:
				return "ua";
			case SystemLanguage.SerboCroatian:
				return "hr";
			case SystemLanguage.Basque:
			case SystemLanguage.Spanish:
				return "es";
			case SystemLanguage.Norwegian:
			case SystemLanguage.Swedish:
				return "no";
			case SystemLanguage.Chinese:
			case SystemLanguage.ChineseSimplified:
			case SystemLanguage.ChineseTraditional:
				return "zh";
			case SystemLanguage.German:
				{
					// Substring test, so any locale text containing "at" selects at. Example:
					// de_AT gives at.
					if (lc.ToLower ().Contains ("at")) {
						return "at";
					} else {
						return "de";
					}
				}
			case SystemLanguage.Portuguese:
				return "pt";
			case SystemLanguage.French:
				return "fr";
			case SystemLanguage.Romanian:
				return "ro";
			case SystemLanguage.Turkish:
				return "tr";
			case SystemLanguage.Italian:
				return "it";
			case SystemLanguage.Czech:
				return "cs";
			case SystemLanguage.Afrikaans:
			case SystemLanguage.Arabic:
			case SystemLanguage.Bulgarian:
			case SystemLanguage.Catalan:
			default:
				return DefaultLanguage;
			}

		}

		public static string[] GetAvailableLangShortCodes() {
			// Dev languages are appended in developer mode or when isEnableDevLang is set.
			if (Cyvibex.Common.Settings.DeveloperMode || isEnableDevLang)
			{
				return availableLangShortCodes.Concat (availableDevLangShortCodes);
			}
			else
			{
				return availableLangShortCodes;
			}
		}

		private static string[] GetAvailableLocalizLocaleNames() {
			// Uses the same condition as GetAvailableLangShortCodes, keeping indexes aligned in
			// GetAvailableTranslatedLangNames.
			if (Cyvibex.Common.Settings.DeveloperMode || isEnableDevLang)
			{
				return localizedLocalesNames.Concat (localizedDevLocalesNames);
			}
			else
			{
				return localizedLocalesNames;
			}
		}

		public static string[] GetAvailableEnglishNames() {
			if (Cyvibex.Common.Settings.DeveloperMode || isEnableDevLang)
			{
				return englishFullNames.Concat (englishDevFullNames);
			}
			else
			{
				return englishFullNames;
			}
		}

		public static string[] GetAvailableTranslatedLangNames() {
			string[] shortCodes = GetAvailableLangShortCodes();
			string[] av_name = new string[shortCodes.Length];
			string[] locNames = GetAvailableLocalizLocaleNames();
			for (int i = 0; i < shortCodes.Length; i++) {
				// Each language names itself from its own column. Translate returns the literal
				// key only when neither that language nor the default has language_name, and then
				// the JSON localized name is used.
				av_name[i] = Localization.Translate("language_name", shortCodes[i]);
				if (av_name[i] == "language_name") {
					av_name[i] = locNames [i];
				}
			}
			return av_name;
		}
		public static string AppTextsFileNameByLang(string lang = null) {
			// Example: lang de with full code de-de gives app_texts.de-de.tsv; a null lang gives
			// app_texts.any.tsv.
			return appTextsNameKey + "." + (String.IsNullOrEmpty(lang) ? "any" : ToFullCode(lang)) + ".tsv";
		}

		public static long GetAppTextsFileRemoteTs(string lang) {
			// Every non-empty lang shares one remote timestamp, which
			// ParseAppTextsFileNameFromJson sets only for Settings.Language's file.
			return !string.IsNullOrEmpty (lang) ? appTextsLangFileRemoteTs : appTextsAnyFileRemoteTs;
		}

		private static string appTextsLocalTsKey(string lang) {
			// PlayerPrefs key such as app_texts.any_ts or app_texts.de-de_ts.
			return appTextsNameKey + "." + (string.IsNullOrEmpty (lang) ? "any" : ToFullCode (lang)) + "_ts";
		}

		private static long GetAppTextsFileLocalTsByLang(string lang) {
			string s = PlayerPrefs.GetString(appTextsLocalTsKey(lang));
			long ts = 0;
			// A missing or unparsable value leaves 0.
			long.TryParse (s, out ts);
			return ts;
		}

		private static void SetAppTextsFileLocalTsByLang(string lang, long ts) {
			PlayerPrefs.SetString (appTextsLocalTsKey (lang), ts.ToString ());
		}

		private static bool IsRefreshNeeded(string lang) {
			long tsLocal = GetAppTextsFileLocalTsByLang(lang);
			long tsRemote = GetAppTextsFileRemoteTs (lang);
			string preloadedPath = pathForFileDirectory + AppTextsFileNameByLang(lang);

			//tsRemote could not exist for dev!!
			bool isRefreshNeeded = tsLocal != tsRemote;
			if (!string.IsNullOrEmpty (lang)) {
				Dbg.Log ("Localization.IsRefreshNeeded = " + isRefreshNeeded + ": " + tsLocal + " vs " + tsRemote);
			}
			// The web platform always refreshes; so does a missing cache file.
			return isRefreshNeeded || CommonUtils.IsWebPlatform() || !Storage.FileExists (preloadedPath);
		}

		/// <summary>
		/// Clears stored timestamps and cached files for the shared file and the normal languages,
		/// not dev ones. Emptying the current strings makes the next download count as new.
		/// </summary>
		public static void ResetTextsFilesLocalTs() {
			SetAppTextsFileLocalTsByLang (string.Empty, 0);
			Storage.DeleteFile (pathForFileDirectory + AppTextsFileNameByLang (null));
			foreach (string s in availableLangShortCodes) {
				SetAppTextsFileLocalTsByLang (s, 0);
				Storage.DeleteFile (pathForFileDirectory + AppTextsFileNameByLang (s));
			}

			currentAppTextsAnyString = currentAppTextsLangString = string.Empty;
		}

		/// <summary>
		/// Set by DownloadAppTextsAndInit before its download and cleared in its completion
		/// callback.
		/// </summary>
		static bool refreshInProgress = false;

		public static void RefreshAppTextsFileMaybe(string lang, Storage.VoidCallback callback) {
			if (refreshInProgress) {
				// While a download runs, the caller is answered at once without waiting for it.
				callback ();
				return;
			}
			//after any download one another
			if (IsRefreshNeeded(null)) { //first check engin file for refreshing then anoter one
				DownloadAppTextsAndInit (null, () => {
					if (IsRefreshNeeded (lang)) {
						DownloadAppTextsAndInit (lang, callback);
					} else {
						callback();
					}
				});
			} else { //engin file do not need to update
				if (IsRefreshNeeded(lang)) {
					DownloadAppTextsAndInit (lang, callback);
				} else {
					callback();
					Dbg.Log("Not need update app texts files for " + lang + " lang");
				}
			}
		}

		private static bool VerifyTsvFile(string tsvStr, bool isLang) {
			// Non-production servers accept files of half the configured length.
			bool isLengthVerified = Settings.ProductionServer ? 
				tsvStr.Length > AppConfig.tsvLengthThreshold : 
				tsvStr.Length > AppConfig.tsvLengthThreshold / 2f;
			if (!string.IsNullOrEmpty(tsvStr) & isLengthVerified && tsvStr.Contains("language_short_id")) {
				if (!isLang) {
					return true;	
				} else {
					// Language files must also contain these two keys to count as complete.
					return tsvStr.Contains("InputFeedBack") && tsvStr.Contains("TaskHasChanged");
				}
			} else {
				return false;
			}
		}
		//so changes are not active
		public static void DownloadAppTextsAndInit(string lang, Storage.VoidCallback callback) {
			// Prefers the server-given name; without one the name is built as the cache would name
			// it.
			string fileName = string.IsNullOrEmpty(lang) ? Localization.appTextsAnyFileName : Localization.appTextsLangFileName;
			if (string.IsNullOrEmpty(fileName)) {//case for dev lang file texts renaming
				fileName = Localization.AppTextsFileNameByLang (lang);
			}
			string preloadedPath = pathForFileDirectory + fileName;
			long remoteTs = GetAppTextsFileRemoteTs(lang);
			string url = Storage.GetUrlFromPath (preloadedPath);

			var downScript = DownloadScript.InstantiateDownload ();
			refreshInProgress = true;
			// The remote timestamp goes into the URL suffix.
			downScript.StartDownloadStringAsZip (url, Storage.GetUrlSuffixForTimestamp ((ulong)remoteTs, noCache : false), false, (tsvStr, err) =>  {
				bool isInitNeeded = false;
				// A null or empty download, or one failing VerifyTsvFile, counts as a failure.
				if (string.IsNullOrEmpty (tsvStr) || !VerifyTsvFile (tsvStr, !string.IsNullOrEmpty (lang))) {
					Dbg.LogDevWarning ("Failed to update new app texts. Received <<" + TextUtils.Truncate4Log (tsvStr) + ">> from URL: " + url, "Failed to update new app texts", "FailedGetNewAppTexts");
					// The remote timestamp is not recorded, so the next check downloads again.
					remoteTs = 0L;
				} else if (string.IsNullOrEmpty (lang) && !currentAppTextsAnyString.Equals (tsvStr) || (!string.IsNullOrEmpty (lang) && !currentAppTextsLangString.Equals (tsvStr))) {
					// Content differs from what was last parsed, so SafeInit receives it to parse
					// and cache.
					isInitNeeded = true;
					Dbg.Log ("Got new app texts for " + (string.IsNullOrEmpty (lang) ? "any lang" : lang));
				} else {
					Dbg.Log ("Got app texts for " + (string.IsNullOrEmpty (lang) ? "any lang" : lang) + ", not need update");
					// Same content but no local timestamp recorded: re-init anyway so SafeInit
					// writes the cache and the timestamp.
					if ((GetAppTextsFileLocalTsByLang(lang) == 0)) {//this is may be right situation, but on this step remote_ts = 0
						isInitNeeded = true;
					}
				}
				// Passing empty texts makes SafeInit parse local copies and only advance the
				// stored timestamp.
				SafeInit (lang, isInitNeeded ? tsvStr : "", remoteTs);
				// Cleared before the callback so the callback may start another refresh.
				refreshInProgress = false;
				callback ();
			}); 
		}

		//for add or remove new langugaes to app by flags in Localization Manager
		public static string[] langugesFlagsFileNames = null;

		/// <summary>
		/// Maps a language short code to its flag file name without the ?timestamp suffix; rebuilt
		/// by InstallLanguages.
		/// </summary>
		public static Hashtable htFlagsFileNames = null;

		/*case for first run, when loading already has ended.
		 * if list is not null all new flags have to be download and update current.
		 * else - init from preloaded*/
		private static List<string> GetFlagsFileNamesFromPreloaded() {
			string preloadedContent = null;
			// Reads the bundled languages JSON and builds the same name?timestamp flag list
			// UpdateLangugesJson would produce.
			TextAsset fileText = Resources.Load<TextAsset>("Preloaded/languages_data");
			if (fileText != null) {
				preloadedContent = fileText.text;
			}
			if (string.IsNullOrEmpty (preloadedContent)) {
				return null;
			}
			List<string> ret = new List<string>();
			try {
				JSONNode jsonNode = JSONNode.Parse(preloadedContent);

				if (jsonNode != null && jsonNode.IsObject) {
					//languages 
					JSONNode langsNode = jsonNode["languages"];
					if (langsNode != null && langsNode.IsArray) {
						for (int i = 0; i < langsNode.AsArray.Count; i++) {
							JSONNode localesNode = langsNode.AsArray [i] ["locales"];
							for (int k = 0; k < localesNode.AsArray.Count; k++) {
								JSONNode loc = localesNode.AsArray [k];
								string name = loc ["name"].Value;

								string clientName = loc ["client_name"].Value;
								clientName = string.IsNullOrEmpty(clientName) ? name : clientName;

								string flag = loc ["flag"].Value;
								string flagFileName = flag + "?" + loc ["flag_ts"].AsLong.ToString ();
								// Without a flag the name is flag-<client name>.png with no
								// suffix, whereas UpdateLangugesJson appends ?0.
								flagFileName = string.IsNullOrEmpty(flag) ? "flag-" + clientName + ".png" : flagFileName;

								ret.Add(flagFileName);
							}
						}
						// A list is returned once a languages array exists; a missing array, empty
						// content or a parse error gives null.
						return ret;
					}
				}

			} catch (Exception e) {
				Debug.LogWarning ("Error parse GetFlagsFromCurJson:" + e.Message);
			}
			return null;
		}

		// just update flags, install_languages should be called separately
		public static bool UpdateLangugesJson(string langsJsonStr, bool isNeedCheckToDwnlFlags = false) {
			// Rejects empty JSON before parsing.
			if (string.IsNullOrEmpty (langsJsonStr)) {
				Dbg.LogWarning ("Language JSON is EMPTY !!!");
				return false;
			}

			try {
				JSONNode jsonNode = JSONNode.Parse(langsJsonStr);

				if (jsonNode != null && jsonNode.IsObject) {
					// Only the keys are used further on. If two Language values compare equal, Add
					// throws and the catch returns false.
					Dictionary<Language, int> languages = new Dictionary<Language, int>();
					//languages 
					JSONNode langsNode = jsonNode["languages"];
					if (langsNode != null && langsNode.IsArray) {
						for (int i = 0; i < langsNode.AsArray.Count; i++) {
							JSONNode item = langsNode.AsArray[i];
							string name = item["name"].Value;
							string fullName = item["localized_full_name"].Value;
							string fullNameEn = item["full_name"].Value;
							string shortNameEn = item["client_name"].Value;
							int id = item["id"].AsInt;
							JSONNode localesNode = item["locales"];
							for(int k = 0; k < localesNode.AsArray.Count; k++) {
								JSONNode loc = localesNode.AsArray[k];

								string flagName = loc["flag_name"].Value;
								// The flag label defaults to the localized full name and is then
								// preprocessed for the locale's client short code.
								flagName = string.IsNullOrEmpty(flagName) ? fullName : flagName;

								string locName = loc["name"].Value;
								bool devOnly = loc["dev_only"].AsBool;

								string clientName = loc["client_name"].Value;
								clientName = string.IsNullOrEmpty(clientName) ? locName : clientName;

								string clientShortName = loc["client_short_name"].Value;
								// The client short code defaults to the language-level name.
								clientShortName = string.IsNullOrEmpty(clientShortName) ? name : clientShortName;

								flagName = TextUtils.PreprocessText (flagName, clientShortName);

								string flag = loc["flag"].Value;
								string flagFileName = flag + "?" + loc["flag_ts"].AsLong.ToString ();
								// ?0 marks a locale with no server flag; TryInstallFlags skips
								// downloading such names.
								flagFileName = string.IsNullOrEmpty(flag) ? "flag-" + clientName + ".png" + "?" + "0" : flagFileName;

								Language lg = new Language(clientName, clientShortName, flagName, flagFileName, fullNameEn, devOnly ? Language.Availability.Dev : Language.Availability.Normal);
								string volunteerNeeded = loc ["need_volunteers"].Value;
								// Values other than voiceover, translation and all leave
								// needVolunteers at its default.
								if (!string.IsNullOrEmpty (volunteerNeeded)) {
									if (volunteerNeeded == "voiceover") {
										lg.needVolunteers = Language.NeedVolunteers.Voiceover;
									} else if (volunteerNeeded == "translation") {
										lg.needVolunteers = Language.NeedVolunteers.Translation;
									} else if (volunteerNeeded == "all") {
										lg.needVolunteers = Language.NeedVolunteers.All;
									}
								}

								languages.Add (lg, id);
							}
						}

						List<Language> sorted = new List<Language>();
						foreach (KeyValuePair<Language, int> entry in languages)
						{
							sorted.Add (entry.Key);
						}

						// Languages are installed even when no locales were listed, giving empty
						// lists.
						InstallLanguages (sorted.ToArray (), isNeedCheckToDwnlFlags);

						return true;
					}
				} else {
					Dbg.LogWarning ("UpdateLangugesJson failed !!!");
				}
			}
			catch (Exception e) {
				Debug.LogWarning ("Error parse UpdateLangugesJson:" + e.Message);
			}
			return false;
		}
			
		public static void InstallLanguages(Language[] languages, bool isNeedCheckToDwnlFlags) {
			//by vivability
			List<string>[] codesRegular = new List<string>[3];
			List<string>[] codesRegularFull = new List<string>[3];
			List<string>[] localesRegular = new List<string>[3];
			List<string>[] flagsRegular = new List<string>[3];
			List<string>[] fullenRegular = new List<string>[3];
			List<int>[] volunteersRegular = new List<int>[3];
			htFlagsFileNames = new Hashtable ();

			//create new lists
			for (int i = 0; i < 3; i++) {
				codesRegular [i] = new List<string>();
				codesRegularFull [i] = new List<string>();
				localesRegular [i] = new List<string>();
				flagsRegular [i] = new List<string>();
				fullenRegular [i] = new List<string>();
				volunteersRegular [i] = new List<int>();
			}

			//install all
			foreach (Language l in languages) {
				for (int i = 0; i < 3; i++) {
					// HasFlag with a zero value is always true, so bucket 0 receives every
					// language.
					if (l.Visibility.HasFlag((Language.Availability)i)) {
						codesRegular[i].Add(l.shortCode);
						codesRegularFull[i].Add(l.fullCode);
						localesRegular[i].Add(l.localizedName);
						flagsRegular[i].Add(l.flagFileName);
						fullenRegular[i].Add(l.fullNameEnglish);
						volunteersRegular[i].Add((int)l.needVolunteers);
					}
				}
			}

			// Each array keeps the incoming language order, so index i refers to one language in
			// all of them.
			availableLangShortCodes = codesRegular[(int)Language.Availability.Normal].ToArray ();
			availableLangFullCodes = codesRegularFull[(int)Language.Availability.Normal].ToArray ();
			localizedLocalesNames = localesRegular[(int)Language.Availability.Normal].ToArray ();
			englishFullNames = fullenRegular[(int)Language.Availability.Normal].ToArray ();
			_needVolunteers = volunteersRegular [(int)Language.Availability.Normal].ToArray ();
			//not really used DEV
			availableDevLangShortCodes = codesRegular[(int)Language.Availability.Dev].ToArray ();
			availableDevLangFullCodes = codesRegularFull[(int)Language.Availability.Dev].ToArray ();
			localizedDevLocalesNames = localesRegular[(int)Language.Availability.Dev].ToArray ();
			englishDevFullNames = fullenRegular[(int)Language.Availability.Dev].ToArray ();
			_needVolunteersDev = volunteersRegular [(int)Language.Availability.Dev].ToArray ();

			// The Normal and Dev flag buckets follow the same order as the code arrays, pairing
			// flag i with combined code i.
			TryInstallFlags (flagsRegular, isNeedCheckToDwnlFlags);
		}

		public static Hashtable flagsTextures = null;

		/*Here it is checked if there are flags file names list from backend json response. Create it is not exist
		 * 1. Try to load it from PlayerPrefs from previous session
		 * 2. if there is no list from previous session - try to create it from preloaded json
		 * Sum with new backend list. If lists differ or file not exist  download new flags if possessible.
		 * directory Application.persistentStorage + Storage.GetLanguagesFlagsPath() must exist or created.
		 *  no langugesFlagsFileNames - we are restored old file with backend flags names returned or no list and no preloaded json !!!!
		 * flag files could be uploaded, and list will be updated !!!
		*/
		private static void TryInstallFlags(List<string>[] langFlagsFileNames, bool isNeedCheckToDwnlFlags) {
			string[] langShortCodes, langFullCodes;
			GetLangNames(out langShortCodes, out langFullCodes);

			// Normal flags then dev flags, matching the combined short-code order.
			string[] newFlagsFileNames = langFlagsFileNames[(int)(Language.Availability.Normal)].Concat(langFlagsFileNames[(int)(Language.Availability.Dev)]).ToArray();

			List<string> curFlagsFileNames = null;
			// Previous list by priority: the in-memory list from an earlier call, then the
			// semicolon list in PlayerPrefs, then the preloaded JSON.
			if (langugesFlagsFileNames != null) {
				curFlagsFileNames = langugesFlagsFileNames.ToList ();
			}
			if (curFlagsFileNames == null) {
				string flagsFilesNames = PlayerPrefs.GetString ("flags_file_names", string.Empty);
				if (!string.IsNullOrEmpty (flagsFilesNames)) {
					curFlagsFileNames = flagsFilesNames.Split (new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList ();
				}
				if (curFlagsFileNames == null || curFlagsFileNames.Count <= 0) {
					curFlagsFileNames = GetFlagsFileNamesFromPreloaded ();
				}
			}

			//unpack preloaded flags, usely only for desktop
			string flagStr = newFlagsFileNames [0]; //it may be "flag-????.png?0"
			// The first flag is used as a probe with its ?suffix removed. If it is absent locally
			// and not loading from the web, bundled flags are unpacked.
			int lastQmIndex = flagStr.LastIndexOf('?');
			flagStr = lastQmIndex > -1 ? flagStr.Substring (0, lastQmIndex) : flagStr;
			if (!Storage.FileExists (Storage.GetLanguagesFlagsPath () + flagStr) && !Settings.LoadAllFromWeb) {
				Storage.UnpackPreloadedLanguagesFlags ();
			}
			// this part setups the new average list
			List<string> actualFileNames = Storage.GetFlagFileNamesList ();
			// Fewer files on disk than names previously recorded forces a check.
			bool needToDelOldFlags = actualFileNames.Count < curFlagsFileNames.Count;
			//check all present files. may be something is wrong
			if (isNeedCheckToDwnlFlags || needToDelOldFlags || Settings.LoadAllFromWeb) {
				if (Settings.LoadAllFromWeb) {
					// In web mode the textures are kept in memory, so the table starts fresh.
					flagsTextures = new Hashtable ();
				}

				int count = 0;
				int count_completed = 0;
				bool isAllSuccess = true;
				for (int i = 0; i < newFlagsFileNames.Length; i++) {
					string fileName = newFlagsFileNames [i]; //maybe with "?*d*" to verify in next install les
					// Flags marked ?0 have no server file and are never downloaded.
					if (fileName.EndsWith ("?0")) { //not download zero_style_flags
						continue;
					}
					//checking current file
					int questionMarkIndex = fileName.LastIndexOf('?');
					string flagStrChecked = questionMarkIndex > -1 ? fileName.Substring (0, questionMarkIndex) : fileName;
					// Download when there is no previous list, when the name with its timestamp is
					// new (e.g. fr.png?123 replacing fr.png?100), when the file is missing, or in
					// web mode.
					if
					(
						curFlagsFileNames == null ||
						!curFlagsFileNames.Contains (fileName) ||
						!actualFileNames.Contains (flagStrChecked) ||
						Settings.LoadAllFromWeb
					) { //current file not exists, not exists in actualFiles or flag out of date
							// Counts started downloads so the callback can tell when the last one
							// has finished.
							count += 1;
							DownloadLangFlagFile(fileName, (isSuccess) => {
								if (!isSuccess) {
									isAllSuccess = false;
								}
								count_completed += 1;
								if (count_completed >= count) { //completed all
									// The new list is saved only if every download succeeded and a
									// previous list existed. The language scene refreshes either
									// way.
									if (isAllSuccess) { //update old list to new
										if (curFlagsFileNames != null) { // to prevent flags detunation
											string str = string.Empty;
											foreach (string newFile in newFlagsFileNames) {
												str += newFile + ';';
											}
											PlayerPrefs.SetString ("flags_file_names", str);
										}
									}
									LangSelectionScene.TryRefreshScene ();
								}
							});
					}
				}
			}
			// The in-memory list is replaced at once, before the downloads finish.
			langugesFlagsFileNames = newFlagsFileNames;

			string[] availableLangs = availableLangShortCodes.Concat (availableDevLangShortCodes);
			for (int i = 0; i < langugesFlagsFileNames.Length; i++) {
				if (i < availableLangs.Length) {
					string fileName = langugesFlagsFileNames [i];
					int questionMarkIndex = fileName.LastIndexOf('?');
					fileName = questionMarkIndex > -1 ? fileName.Substring (0, questionMarkIndex) : fileName;
					string key = availableLangs [i];
					// A repeated short code gets its index appended. Example: a second en at index
					// 4 is stored as en4.
					if (htFlagsFileNames.ContainsKey (key)) {
						key += i.ToString ();
					}
					htFlagsFileNames.Add (key, fileName);
				}
			}
		}
			
		public static void DownloadLangFlagFile(string flagFileName, System.Action<bool> callback) {
			// The flag name, ?timestamp included, becomes part of the URL; the local path is
			// derived back from that URL.
			string url = Storage.GetUrlFromPath(Storage.GetLanguagesFlagsPath () + flagFileName);
			var downScript = DownloadScript.InstantiateDownload ();
			downScript.StartDownloadBytes (url, (flagBytes) => {
				string pathStr = Storage.GetPathFromUrl(url);
				if (flagBytes != null) {
					Storage.WriteBytes (pathStr, flagBytes);
				}
				// In web mode the texture is stored under the file name; Hashtable.Add throws if
				// that name is already present.
				if (Settings.LoadAllFromWeb && flagsTextures != null) {
					string fn = Path.GetFileName(pathStr);
					Texture2D tex = Storage.GetTextureFromByte (flagBytes, pathStr);
					flagsTextures.Add (fn, tex);
				}
				// Success means bytes arrived, whether or not a texture was made.
				callback (flagBytes != null);
			});
		}

		/// <summary>
		/// Server file names; null until ParseAppTextsFileNameFromJson runs, and empty when no file
		/// matched.
		/// </summary>
		public static string appTextsAnyFileName = null;
		public static string appTextsLangFileName = null;
		//after co login this values must update always at once!
		public static long appTextsAnyFileRemoteTs = 0;
		public static long appTextsLangFileRemoteTs = 0;

		/// <summary>
		/// Prefix for cached file names and PlayerPrefs timestamp keys; replaced by the part before
		/// the first '.' of the server's shared file name.
		/// </summary>
		public static string appTextsNameKey = "app_texts";

		public static string languagesTs = null;

		public static void ParseAppTextsFileNameFromJson(JSONNode obj) {
			// Only the shared-file values are reset; the language file name and timestamp keep
			// earlier values when no entry matches.
			appTextsAnyFileName = string.Empty;
			appTextsAnyFileRemoteTs = 0;
			languagesTs = string.Empty;

			try {
				languagesTs = obj["languages_ts"].Value; //not use now

				string pathForFile = obj["app_files_path"].Value;

				JSONNode filesList = obj["app_files"];
				if (filesList != null && filesList.IsArray && filesList.AsArray.Count > 0) {
					//get filenames
					for (int i = 0; i < filesList.AsArray.Count; i++) {
						JSONNode item = filesList.AsArray[i];
						string fileName = item["file"].Value;
						long ts = 0;
						long.TryParse(item["ts"].Value, out ts);

						// Entries without a path or with a timestamp of 0 or less are ignored.
						if (!string.IsNullOrEmpty(pathForFile) && ts > 0) {
							int firstToken = fileName.IndexOf('.') + 1;
							int lastToken = fileName.LastIndexOf('.');
							// The full code is the text between the first and last dots. Example:
							// app_texts.de-de.tsv gives de-de, which ToClientShortCode turns into
							// de.
							string langFullCode = lastToken > firstToken ? fileName.Substring(firstToken, lastToken - firstToken) : string.Empty;
							// The shared file is matched by .any. before any language comparison.
							if (fileName.IndexOf(".any.", StringComparison.Ordinal) > -1) {
								appTextsAnyFileName = fileName;
								appTextsAnyFileRemoteTs = ts;
								appTextsNameKey = fileName.Substring(0, fileName.IndexOf('.'));
								pathForFileDirectory = pathForFile;
							} else if (!string.IsNullOrEmpty(langFullCode) && Settings.Language == ToClientShortCode(langFullCode)) {
								appTextsLangFileName = fileName;
								appTextsLangFileRemoteTs = ts;
							}
						}
					}
				}
			} catch (Exception e) {
				Debug.LogWarning ("Error while init localization:" + e.Message);
			}
		}

		public static string ToClientShortCode(string lgFullCode, string shortCode = "") {
			// Five full codes have fixed results. Others give shortCode when supplied, else the
			// part before '-'. Example: pt-br gives pt.
			string langCode = lgFullCode.Split('-')[0];
			string ret = string.IsNullOrEmpty (shortCode) ? langCode : shortCode;
			switch (lgFullCode) {
			case "en-us": return "en";
			case "en-gb": return "gb";
			case "de-de": return "de";
			case "de-at": return "at";
			case "uk-ua": return "ua";
			}
			return ret;
		}

		/// FLAGS END
		static Hashtable translations;
		/// <summary>
		/// Language code to a table of key to ArrayList, filled only for the list-valued keys.
		/// </summary>
		static Hashtable  arrayTranslations;

		public static CultureInfo currentCultureInfo = null;

		/// <summary>
		/// Keys already reported missing; the shown code never clears it.
		/// </summary>
		static Hashtable missingTranslations = new Hashtable();
		/// <summary>
		/// Key to the tag written after '%' in the file.
		/// </summary>
		static Hashtable keyTags;

		static string preloadedPathLast = string.Empty;
		/// <summary>
		/// Starts empty, so a failing null shared-file load differs from it and is still logged the
		/// first time.
		/// </summary>
		static string languageLast = string.Empty;

		/// <summary>
		/// Adds dev languages to the available lists without developer mode.
		/// </summary>
		internal static bool isEnableDevLang=false;
	}
}
