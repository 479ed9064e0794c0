/*
 * Maps the app's relative resource paths to files under the persistent data directory and to API
 * URLs, and loads strings, bytes, textures and audio from whichever source applies. Most loaders
 * first check for a local copy through FileExists. When the copy is missing, or
 * Settings.LoadAllFromWeb or the web platform forces it, they pass a URL built by GetUrlFromPath
 * to a new DownloadScript instance and deliver the result through a callback. URL building reads
 * shared static state on every call: the deep-link override, apiHostIdx and several Settings
 * flags. The remaining members serialize lists and dictionaries to files, unpack preloaded
 * Resources archives on first start, and clear the cache.
 */
using UnityEngine;
using UnityEngine.Networking;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using Cyvibex.Controllers;
using Cyvibex.Common;
using Cyvibex.L10n;
using Cyvibex.Utils;
using Color = UnityEngine.Color;
using Debug = UnityEngine.Debug;
using Settings = Cyvibex.Common.Settings;
using Convert = System.Convert;
using TextUtils = Cyvibex.Utils.TextUtils;

namespace Cyvibex.IO {
    /// <summary>
    /// All members are static. Relative storage paths are joined to directory by plain string
    /// concatenation, so they are expected to start with '/'; only GetAbsolutePath and DeleteFile
    /// add the slash when it is missing.
    /// </summary>
    public class Storage {
		/// <summary>
		/// When non-empty, ApiHost returns this value as it is and skips the host table and every
		/// Settings-based choice.
		/// </summary>
		public static string tempServerFromDeepLink = null;
		/// <summary>
		/// Written by each ApiHost read that reaches host selection, so it holds the last host
		/// chosen. A deep-link override returns earlier and leaves it unchanged.
		/// </summary>
		public static string dnldServer = null;


		/// <summary>
		/// Null and empty both count as no override.
		/// </summary>
		public static bool isTempServerFromDeepLink() {
			return string.IsNullOrEmpty(tempServerFromDeepLink) == false;
		}

        public static string ApiHost {
            get {
				if (isTempServerFromDeepLink()) {
					return tempServerFromDeepLink;
				}
				// apiHostIdx is halved to pick the entry in allApiHosts, so two consecutive index
				// values share one host: 0 and 1 give entry 0, and 4 and 5 give entry 2. For
				// non-negative values both branches equal apiHostIdx / 2.
				int hostsArrIdx = (apiHostIdx % 2 == 0) ? apiHostIdx / 2 : (apiHostIdx - 1) / 2;
				string tmpServer = DownloadScript.allApiHosts[hostsArrIdx]; 
                // The branches below replace the table host and are tested in order, so offline
                // mode wins over any server choice. A Production server with neither CloudFlare
                // nor cache disabled matches none of them and keeps the table entry.
                if (Settings.IsOffline) {
                    tmpServer = "foobar.example";
                } else if ((Settings.ApiServer == Settings.ApiServerEnum.Production
					&& (Settings.DisableCloudFlare || Settings.DisableCache))) {
                    tmpServer = DownloadScript.ApiHostNoCf;
                } else if (Settings.ApiServer == Settings.ApiServerEnum.Local) {
                    tmpServer = "localhost:3000";
                } else if (Settings.ApiServer == Settings.ApiServerEnum.Staging) {
                    tmpServer = "stage.api.example";
                } else if (Settings.ApiServer == Settings.ApiServerEnum.Testing) {
                    tmpServer = "test.api.example";
                } else if (Settings.ApiServer == Settings.ApiServerEnum.Temp) {
                    tmpServer = "tmp.api.example";
                } 
				// Side effect of the getter: every call that gets this far records the chosen
				// host.
				dnldServer = tmpServer;
				return tmpServer;
            }
        }

        public static string ApiProto {
            get {
				// HTTPS is chosen when it is the only reachable protocol, or when it is forced and
				// reachable. Every other case, including nothing known to be reachable, returns
				// plain http.
				if (DownloadScript.IsOnlyHTTPSReachable || (DownloadScript.ForceUseHttps && DownloadScript.IsHTTPSReachable)) {
                    return "https";
                }
                return "http";
            }
        }

        public static readonly string webclientHost = "swc.webclient.example";



		public static readonly int apiVersion = 6;
        /// <summary>
        /// True only for the Testing or Local server while Settings.ApiMode is Development. It
        /// switches the version segment to "dev" and makes lesson lists use the all-levels file.
        /// </summary>
        private static bool IsDevServer {
            get {
                return (Settings.ApiServer == Settings.ApiServerEnum.Testing ||
                        Settings.ApiServer == Settings.ApiServerEnum.Local) &&
                       Settings.ApiMode == Settings.ApiModeEnum.Development ;
            }
        }

        /// <summary>
        /// Example: with apiVersion 6, a server that is not a dev server gives "v6".
        /// </summary>
        public static string ApiVersionUrlString {
            get {
                if (!IsDevServer) {
                    return "v" + apiVersion;
                }
                return "dev";
            }
        }

        /// <summary>
        /// Prefixes the optional AppConfig.apiPathPart. With "x" it yields "x/v6"; with an empty
        /// part it yields just "v6".
        /// </summary>
        public static string ApiFlavorUrlString {
            get {
                return (String.IsNullOrEmpty(AppConfig.apiPathPart) ? String.Empty : AppConfig.apiPathPart + "/") +
                       ApiVersionUrlString;
            }
        }

        public static string GetLanguagesJsonPath() {
            return "/api/" + ApiFlavorUrlString + "/languages.json";
        }

        public static string StickersListPath {
            get { return "/lessons/stickersLessonsList.bytes"; }
        }

        
		/// <summary>
		/// Per user and per current language, e.g. "/results/&lt;id&gt;/en/userPreferences.json"
		/// when Settings.Language is "en".
		/// </summary>
		public static string userPreferencesFilePath {
            get { return GetResultPathByLanguage(Settings.Language) + "/userPreferences.json"; }
        }

        public static string GetUsersNameListPath(string userActCode) {
            return "/users/" + userActCode + "/usersNamesList.json";
        }
        
        public static string GetLessonsToUploadResPath() {
            return GetResultPathByLanguage(Settings.Language) + "/lessonsToUpload.json";
        }

        public static string ResultImagesPathOld {
            get { return "/results/images/"; }
        }

        /// <summary>
        /// Passing "" does not mean language-neutral: GetResultPathByLanguage replaces it with
        /// Settings.Language, so these timestamp files are per language too.
        /// </summary>
        public static string ScoreResTsPath {
            get { return GetResultPathByLanguage("") + "/scores_res_ts.set"; }
        }
        public static string userPrefsTsPath {
            get { return GetResultPathByLanguage("") + "/user_prefs_ts.set"; }
        }
        public static string LessonStatesTsPath {
            get { return GetResultPathByLanguage("") + "/lesson_states_ts.set"; }
        }

        /// <summary>
        /// Example: language "en", lesson 3 and image 7 give
        /// "/results/&lt;id&gt;/en/lesson-3-images/ci-7.png".
        /// </summary>
        public static string GetResultImagesFilePathByLanguage(string language, int lessonNum, int imageId) {
            return GetResultImagesPathByLanguage(language, lessonNum) + "/ci-" + imageId + ".png";
        }

        public static string GetResultImagesPathByLanguage(string language, int lessonNum) {
            return GetResultPathByLanguage(language) + "/lesson-" + lessonNum + "-images";
        }

        /// <summary>
        /// A null or empty language falls back to Settings.Language. The language is appended
        /// directly after the trailing slash of GetResultPath.
        /// </summary>
        public static string GetResultPathByLanguage(string language="") {
            if (String.IsNullOrEmpty(language))
                language = Settings.Language;
            return GetResultPath() + language;
        }

        /// <summary>
        /// The result ends with '/'. ZipUserResultsToFile relies on this when it trims the last
        /// character to name the archive.
        /// </summary>
        public static string GetResultPath() {
            return "/results/" + User.GetIdentifier() + "/";
        }

        /// <summary>
        /// This folder is shared by all users, unlike GetResultPath. DeSerealizeListInResult looks
        /// here first.
        /// </summary>
        public static string GetResultCommonPathByLanguage(string language) {
            return "/results/common/" + language;
        }

        /// <summary>
        /// The result ends with '/', so callers append file names directly. The folder depends on
        /// Settings.BestResolution.
        /// </summary>
        public static string GetLanguagesFlagsPath() {
            return "/lessons/flags/" + Settings.BestResolution + "/";
        }

        public static string GetAddDataJsonPath() {
            return "/api/" + ApiFlavorUrlString + "/additional_data.json";
        }

        /// <summary>
        /// Uses the current Settings.Language and Settings.Level. For example, level 2 and
        /// lessonNum "15" give "/api/v6/lessons/&lt;full code&gt;/level2/15.json".
        /// </summary>
        public static string GetLessonNumPath(string lessonNum) {
			string fullCode = Localization.ToFullCode(Settings.Language);
            return "/api/" + ApiFlavorUrlString + "/lessons/" + fullCode + "/level" + Settings.Level + "/" + lessonNum 
                + ".json";
        
		}

        /// <summary>
        /// On a dev server the level is ignored, and one file per language is requested instead of
        /// one per level.
        /// </summary>
        public static string GetLessonsJsonPath(string language, string level) {
            string fullCode = Localization.ToFullCode(language);
            string url = "/api/" + ApiFlavorUrlString + "/lessons/" + fullCode + "/level" + level + ".json";
            if (IsDevServer)
                url = "/api/" + ApiFlavorUrlString + "/lessons/" + fullCode + ".json";
            
            return url ;
        }

        /// <summary>
        /// Unlike the other API paths, this one uses ApiVersionUrlString without
        /// AppConfig.apiPathPart. It also uses the backend language name rather than the full code.
        /// </summary>
        public static string GetAlphabetJsonPath(string language) {
            language = Localization.GetBackendLanguageName(language);
            return "/api/" + ApiVersionUrlString + "/alphabets/alphabet-" + language + ".json";
        }
        
        public static string GetLessonsJsonPath(string language, int level) {
            return GetLessonsJsonPath(language, Convert.ToString(level));
        }

        public static string GetLessonsJsonUrl(string language, string level) {
            return ApiProto + "://" + ApiHost + GetLessonsJsonPath(language, level);
        }

        public static string GetLessonsJsonUrl(string language, int level) {
            return GetLessonsJsonUrl(language, Convert.ToString(level));
        }

        public static string GetUrlFromPath(string path, string proto, string host) {
            return proto + "://" + host + path;
        }

        /// <summary>
        /// Protocol and host are evaluated again on each call. A change to apiHostIdx, the
        /// deep-link override or Settings therefore applies to the next URL built.
        /// </summary>
        public static string GetUrlFromPath(string path) {
            return ApiProto + "://" + ApiHost + path;
        }

        /// <summary>
        /// Prefers the NoCf host over https, then over http. If neither reachability flag is set,
        /// it falls back to ApiProto and ApiHost.
        /// </summary>
        public static string GetUrlNoCfFromPath(string path) {
            return (DownloadScript.IsNOCFhttpsReachable ? "https" : DownloadScript.IsNOCFhttpReachable ? "http" : ApiProto) + "://" + (DownloadScript.IsNOCFhttpsReachable || DownloadScript.IsNOCFhttpReachable ? DownloadScript.ApiHostNoCf : ApiHost) + path;
        }

        /// <summary>
        /// noCache is true here, so the random tail is always appended and each call returns a
        /// different URL.
        /// </summary>
        public static string GetUrlFromPathNoCache(string path) {
            return GetUrlFromPath(path + GetUrlSuffixForTimestamp(0,true));
        }

        /// <summary>
        /// Rounds the epoch seconds down to a multiple of 2000, so every call within the same
        /// 2000-second window builds the same URL. For example, 12345 becomes 12000.
        /// </summary>
        public static string GetUrlFromPathShortCache(string path) {
            long ts = TimeUtils.EpochSeconds;
            ts = ts - ts % 2000; // approximately 30 minutes.
            return GetUrlFromPath(path + GetUrlSuffixForTimestamp((ulong)ts));
        }

        public static string GetUrlFromPathWithFileTimestamp(string path, ulong ts) {
            return GetUrlFromPath(path + GetUrlSuffixForTimestamp(ts));
        }

        /// <summary>
        /// Produces "?file_ts=&lt;ts&gt;". When caching is disabled or noCache is set, a fixed
        /// digit string and a random number from 100000 to 777776 are appended straight onto the ts
        /// digits. This changes the file_ts value on every call.
        /// </summary>
        public static string GetUrlSuffixForTimestamp(ulong ts = 0, bool noCache = false) {
            return "?file_ts=" + ts +
                ((Settings.DisableCache || noCache) ? "03330" + UnityEngine.Random.Range(100000, 777777).ToString() : "")
            ;
        }

        public static string GetUrlNoCfFromPathWithFileTimestamp(string path, ulong ts) {
            return GetUrlNoCfFromPath(path + GetUrlSuffixForTimestamp(ts));
        }

        /// <summary>
        /// Windows players and the Windows editor get three slashes, other platforms two. This
        /// matters because directory is appended right after the prefix, and on non-Windows
        /// platforms it begins with '/'.
        /// </summary>
        public static string DiskFilePrefix {
            get {
                return Application.platform != RuntimePlatform.WindowsEditor && Application.platform != RuntimePlatform.WindowsPlayer 
                    ? "file://"
                    : "file:///";
            }
        }

        /// <summary>
        /// Works on the output of GetPathFromUrl, so for a server URL it returns the folder part of
        /// the relative path.
        /// </summary>
        public static string GetDirectoryFromUrl(string url) {
            return Path.GetDirectoryName(GetPathFromUrl(url));
        }

        public static string GetPathFromUrl(string url) {
            // remove hosts and protocol
            if (url.IndexOf("http", StringComparison.Ordinal) == 0) {
                url = url.Replace("https://", string.Empty).Replace("http://", string.Empty);
				// Reading ApiHost here also updates dnldServer.
				string actualApiHost = ApiHost;
				if (url.IndexOf(actualApiHost, StringComparison.Ordinal) > -1) {
					url = url.Replace(actualApiHost, string.Empty);
				} else 
				{ // Replace old server names
					// Every known host found in the URL is removed, not just the first match.
					foreach(string server in DownloadScript.allApiHosts) {
						if (url.IndexOf(server, StringComparison.Ordinal) > -1) {
							url = url.Replace(server, string.Empty);
						}
					};
				}
                url = GetPathWoTs(url);
            }
            return url;
        }

        // ?file_ts=1234567890
        public static string GetPathWoTs(string path) {
            if (String.IsNullOrEmpty(path)) {
                return path;
            }
            int qsIndex = path.IndexOf('?');
            if (qsIndex > 0) {
                path = path.Substring(0, qsIndex);
            }
            return path;
        }

        /// <summary>
        /// Turns a relative storage path into a file URL that UnityWebRequest can read.
        /// </summary>
        public static string GetUrlPathFromPath(string path) {
            string newPath = directory + path;
            return DiskFilePrefix + newPath;
        }

        /// <summary>
        /// Swaps the version segment for "live": "/api/v6/lessons/x.json" becomes
        /// "/api/live/lessons/x.json". With an apiPathPart, that part stays, because only "/v6/" is
        /// matched. Paths without the segment are returned unchanged.
        /// </summary>
        public static string GetLivePathFromPath(string path) {
            return path.Replace("/" + ApiVersionUrlString + "/", "/live/");
        }

        public static string GetConditionedPath(string path) {
            if (Settings.LoadAllFromWeb) {
                return GetLivePathFromPath(path);
            }
            return path;
        }

        /// <summary>
        /// Loads several strings concurrently and calls back once with them in input order. Null or
        /// empty paths become string.Empty and are not counted. The callback fires when the number
        /// of finished loads reaches the count of non-empty paths, or right away when there are
        /// none. Error strings are dropped, so a failed entry holds whatever string GetString
        /// delivered.
        /// </summary>
        public static void GetStrings(string[] paths, StringsCallback callback) {
            string[] strs = new string[paths.Length];
            int totalStrs = 0;
            int maxStrs = 0;
            foreach(string p in paths)
                if (!String.IsNullOrEmpty(p))
                    maxStrs++;
            for (int i = 0; i < paths.Length; i++) {
                if (!String.IsNullOrEmpty(paths[i])) {
                    // The lambda captures this copy of the loop index, so each callback writes its
                    // own slot even when it runs after the loop has moved on.
                    int ii = i;
                    GetString(paths[i], (string str, string err) => {
                        strs[ii] = str;
                        totalStrs++;
                        if (totalStrs >= maxStrs) {
                            callback(strs);
                        }
                    });
                } else {
                    strs[i] = string.Empty;
                }
            }
            if (maxStrs <= 0) {
                callback(strs);
            }
        }

        public static void GetString(string path, Action<string, string> callback) {
            GetStringWithTs(path, 0L, callback);
        }

        /// <summary>
        /// A local copy wins unless LoadAllFromWeb is set, and that branch reports string.Empty as
        /// the error.
        /// </summary>
        public static void GetStringWithTs(string path, ulong ts, Action<string, string> callback) {
            if (FileExists(path) && !Settings.LoadAllFromWeb) {
                if (callback != null)
                    callback(ReadString(path), string.Empty);
            } else {
                Debug.Log("Downloading file “" + path + "”");
				DownloadScript d = DownloadScript.InstantiateDownload();
                // On the web platform, or with LoadAllFromWeb, the live path is requested and the
                // URL always carries the file_ts suffix, even for ts 0. Otherwise ts 0 gives a
                // bare URL.
                bool isSpecificLevel = Settings.LoadAllFromWeb || CommonUtils.IsWebPlatform();
                if (isSpecificLevel) {
                    path = GetLivePathFromPath(path);
                }
                var url = ts == 0 && !isSpecificLevel ? GetUrlFromPath(path) : GetUrlFromPathWithFileTimestamp(path, ts);
                d.StartDownloadString(url, callback);
            }
        }

        /// <summary>
        /// Unlike GetStringWithTs, this method also skips the local copy on the web platform. The
        /// download URL has no timestamp and no live path.
        /// </summary>
        public static void GetBytes(string path, BytesCallback callback) {
            if (FileExists(path) && !(Settings.LoadAllFromWeb || CommonUtils.IsWebPlatform())) {
                callback(ReadBytes(path));
            } else {
                Debug.Log("File " + path + " not found in the storage, starting download.");
                DownloadScript d = DownloadScript.InstantiateDownload();
                d.StartDownloadBytes(GetUrlFromPath(path), callback);
            }
        }

        /// <summary>
        /// Checks for the marker file that SaveMagicFileToSandbox writes.
        /// </summary>
        public static bool CheckSandboxExist() {
            return FileExists("/magic.mxt");
        }

        /// <summary>
        /// Creates the marker only when it is absent, so an existing marker keeps its content. Also
        /// removes "/magic.txt" if that file exists.
        /// </summary>
        public static void SaveMagicFileToSandbox() {
            string path = directory + "/magic.mxt";
            if (!File.Exists(path))
            {
                using (StreamWriter sw = File.CreateText(path))
                {
                    sw.WriteLine("test");
                }
            }

            path = directory + "/magic.txt";
            if (File.Exists(path))
                File.Delete(path);
        }

        /// <summary>
        /// Normally every path goes through GetTexturesSequentially, and the per-path error array
        /// it returns is dropped here. With LoadAllFromWeb, each path is fetched separately by
        /// GetTexture and the results are collected by count.
        /// </summary>
        public static void GetTextures(string[] paths, TexturesCallback callback) {
			if (Settings.LoadAllFromWeb == false) {
				GetTexturesSequentially(paths, (Texture2D[] textures, string[] errStrArr) => {
					if (callback != null)
						callback(textures);
				});
			} else {
				// The callback fires when the count reaches paths.Length. If every path is empty
				// it fires inside the loop; if there are no paths at all it fires after the loop.
				Texture2D[] textures = new Texture2D[paths.Length];
				int totalTexs = 0;
				int maxTexs = paths.Length;
				Dbg.LogDebug("have to get " + maxTexs + " texs", Color.green);
				for (int i = 0; i < paths.Length; i++) {
					if (!String.IsNullOrEmpty(paths[i])) {
						int ii = i;
						GetTexture(paths[i], (Texture2D tex) => {
							Dbg.LogDebug("got " + (totalTexs + 1) + " texs so far", Color.green);
							textures[ii] = tex;
							totalTexs += 1;
							if (totalTexs >= maxTexs) {
								callback(textures);
							}
						});
					} else {
						// An empty path gets a 1x1 placeholder and is counted at once, without a
						// load.
						textures[i] = new Texture2D(1, 1);
						textures[i].SetPixel(0, 0, new Color());
						totalTexs += 1;
						if (totalTexs >= maxTexs) {
							callback(textures);
						}
					}
				}
				if (paths.Length == 0) {
					callback(textures);
				}
			}
        }

		/// <summary>
		/// Resolves what it can synchronously: from Resources for .asset paths, or from disk when
		/// LoadAllFromWeb is off. If any entry stays unresolved, including any null or empty path,
		/// the full arrays go to StartDownloadTextures, with already loaded textures in place and
		/// null URLs for empty paths. Otherwise the callback runs at once with null errors.
		/// </summary>
		public static void GetTexturesSequentially(string[] paths, Action<Texture2D[], string[]> callback) {
			Texture2D[] textures = new Texture2D[paths.Length];
			string[] urls = new string[paths.Length];
			int maxTexs = 0;
			for (int i = 0; i < paths.Length; i++) {
				if (!String.IsNullOrEmpty(paths[i])) {
					// A URL is built for every non-empty path, including those resolved locally,
					// so the download step receives a full list aligned with textures.
					urls[i] = GetUrlFromPath(paths[i]);
					if (IsTexturePath(paths[i])) { // local resources
						textures[i] = GetTextureFromPath(paths[i]);
					} else if (Settings.LoadAllFromWeb == false && FileExists(paths[i])) {
						byte[] pvrByte = ReadBytes(paths[i]);
						if (pvrByte != null)
							textures[i] = GetTextureFromByte(pvrByte, paths[i]);
					}
                    if(textures[i] != null)
						maxTexs++;
				}
			}
			if (maxTexs < paths.Length) {
				DownloadScript d = DownloadScript.InstantiateDownload();
				d.StartDownloadTextures(urls, textures, callback);
			} else {
				callback(textures, null);
			}
		}

		// Versions getting texture both PNG and PVR

		public static void GetTextureFromDiskAsync(string path, TextureCallback callback) {
			// Disk only, so this never downloads and a missing file yields null. The read itself
			// runs in a coroutine.
			GetTexture(path, callback, false, true, 0L, true);
		}
		
		/// <summary>
		/// Disk only, and the file is read and decoded before the callback, during this call.
		/// </summary>
		public static void GetTextureFromDisk(string path, TextureCallback callback) {
			GetTexture(path, callback, false, true, 0L, false);
		}

		/// <summary>
		/// Lookup order is Resources for .asset paths, then disk, then a deduplicated download.
		/// redownload skips both local sources. diskOnly, or a null or empty path, turns the
		/// download into a null callback.
		/// </summary>
		public static void GetTexture(string path, TextureCallback callback, bool redownload = false, bool diskOnly = false, ulong ts = 0L, bool diskAsync = false, int priority = 0) {
			if (IsTexturePath(path) && !redownload) {
				callback(GetTextureFromPath(path));
				return;
			}
            if (Settings.LoadAllFromWeb == false && !redownload && FileExists(path)) {
				// The disableGetTextureAsync feature flag turns off the coroutine path and falls
				// back to a blocking read.
				if (diskAsync && !Features.HasFlag("disableGetTextureAsync")) {
					ReadTextureFromFileAsync(path, callback);
				} else {
                	callback(GetTextureFromByte(ReadBytes(path), path));
				}
            } else {
                if (!diskOnly && !string.IsNullOrEmpty(path)) {
					DownloadScript d = DownloadScript.InstantiateDownload(priority);
					d.StartDownloadTextureDeduped(path, ts, callback, -10);
				} else {
					callback(null);
				}
			}
		}

        /// <summary>
        /// Decodes either an image file or raw texture data behind a header. Null input, or input
        /// of 52 bytes or fewer, gives a 1x1 placeholder. Otherwise the four bytes at offset 44
        /// choose the branch, and anything other than "PVR!" goes to LoadImage.
        /// </summary>
        public static Texture2D GetTextureFromByte(byte[] pvrByte, string pathInfo="") {
            if (pvrByte==null || pvrByte.Length <= 52) {
                return new Texture2D(1,1);
            }

            byte[] headByte = new byte[4];
            Buffer.BlockCopy(pvrByte, 44, headByte, 0, 4);
            string fileFormatIdentifier = "";
            // Each byte becomes one char, so the 4-byte tag turns into a 4-character string for
            // the comparison.
            foreach (byte c in headByte) fileFormatIdentifier += Convert.ToChar(c).ToString();
            if (fileFormatIdentifier != "PVR!") { //normal Thumnail textures and all from Web-Source
                Texture2D textureFromBytes = new Texture2D(1, 1, TextureFormat.ARGB32, false);
            	textureFromBytes.LoadImage(pvrByte);
            	// An invalid decode is only logged and shown on screen; the texture is still
            	// returned.
            	IsTextureNotValid(textureFromBytes, "Failed get texture", pathInfo, true);

                return textureFromBytes;
            }

            headByte = new byte[4];
            Buffer.BlockCopy(pvrByte, 0, headByte, 0, 4);
            // Header fields are read as 32-bit integers in the platform's byte order. The header
            // length is at offset 0, the height at 4, the width at 8 and the pixel format at 24; a
            // single type byte is read at 16.
            int headerLength = BitConverter.ToInt32(headByte, 0);
            headByte = new byte[4];
            Buffer.BlockCopy(pvrByte, 4, headByte, 0, 4);
            int height = BitConverter.ToInt32(headByte, 0);
            headByte = new byte[4];
            Buffer.BlockCopy(pvrByte, 8, headByte, 0, 4);
            int width = BitConverter.ToInt32(headByte, 0);
            headByte = new byte[4];
            Buffer.BlockCopy(pvrByte, 12, headByte, 0, 4);
            headByte = new byte[4];
            Buffer.BlockCopy(pvrByte, 24, headByte, 0, 4);
            int pixelFormat = BitConverter.ToInt32(headByte, 0);

            headByte = new byte[1];
            Buffer.BlockCopy(pvrByte, 16, headByte, 0, 1);
            int type = Convert.ToInt32(headByte[0]);

            // Any type and pixel-format combination not matched below keeps ARGB32.
            TextureFormat textureFormat = TextureFormat.ARGB32;
            if (type == 0x18 || type == 0x19) {
                if (pixelFormat == 2) { //2 bits per pixel, format PVRTC RGBA
                    textureFormat = TextureFormat.PVRTC_RGBA2;
                } else if (pixelFormat == 4) { //4 bits per pixel, format PVRTC RGBA
                    textureFormat = TextureFormat.PVRTC_RGBA4;
                }
            } else if (type == 0x2F) {
                if (pixelFormat == 2) {
                    textureFormat = TextureFormat.ETC2_RGB;
                } else if (pixelFormat == 4) {
                    textureFormat = TextureFormat.ETC2_RGBA8;
                }
            }

            // Texture data starts at the header length read from offset 0 and runs to the end of
            // the array.
            int dataStart = (int) headerLength;
            byte[] data = new byte[pvrByte.Length - dataStart];

            Buffer.BlockCopy(pvrByte, dataStart, data,0, pvrByte.Length-dataStart);

            // Created without mipmaps and as linear data. The LoadAllFromWeb path fills it with
            // SetPixelData, other paths with LoadRawTextureData, and Apply then uploads it.
            Texture2D texture = new Texture2D(width, height, textureFormat, false, true); // For webGL!
			if (Settings.LoadAllFromWeb) {
				texture.SetPixelData (data, 0, 0); //WEB
			}
			else {
				texture.LoadRawTextureData(data);
			}
            texture.Apply();
            Debug.Log("!!! TEXTURE FORMAT = " + texture.format);
            return texture;
        }

		/// <summary>
		/// Needs CyvibexController.mainScript to host the coroutine. The callback runs after the
		/// request finishes, not during this call.
		/// </summary>
		public static void ReadTextureFromFileAsync(string path, TextureCallback callback) {
			CyvibexController.mainScript.StartCoroutine(DoReadTextureFromFileAsync(path, callback));
		}

		/// <summary>
		/// Reads the local file through a file URL, so UnityWebRequestTexture does the decoding. A
		/// request error or an invalid texture gives the callback a 1x1 placeholder. An invalid
		/// file is also deleted, so the next GetTexture finds no local copy and downloads it.
		/// </summary>
		private static IEnumerator DoReadTextureFromFileAsync(string path, TextureCallback callback) {
			Texture2D texture = null; 
			bool failedTex = false;
			var url = GetUrlPathFromPath(path);
			using (UnityWebRequest www = UnityWebRequestTexture.GetTexture(url))
			{
				yield return www.SendWebRequest();

				if (www.result != UnityWebRequest.Result.Success)
				{
					Dbg.LogWarning("Failed reading texture from path = " + url + ", err=" + www.error);
					failedTex = true;
				} else {
					texture = DownloadHandlerTexture.GetContent(www);
					if (IsTextureNotValid(texture, "Failed get texture", path)) {
						failedTex = true;
						DeleteFile(path);  // Redownload if needed
					}
				}
			}
			if (failedTex)
				texture = new Texture2D(1,1);
				
			callback(texture);
		}

		/// <summary>
		/// A null texture is always invalid. An 8x8 texture whose texelSize.x is 0.125 (one eighth)
		/// is invalid only if its pixels equal those recorded by GetFailTexture. Until that
		/// recording exists, every non-null texture passes.
		/// </summary>
		public static bool IsTextureNotValid(Texture2D texture, string messageIfNotValid, string path, bool isShowOnScreen = false) {
			var isTextureNotValid = texture == null || (texture.width == 8 && texture.height == 8 && texture.texelSize.x == 0.125f);
			if (isTextureNotValid && texture != null)
				isTextureNotValid = failColor32 == null ? false : Equivalent(texture.GetPixels32(), failColor32);

			if (isTextureNotValid)
    			Dbg.LogDevWarning("The data is not a valid image, texture=" + (texture == null ? "null" : (texture.width + "x" + texture.height)), 
					messageIfNotValid, path, isShowOnScreen );

			return isTextureNotValid;
		}
		
		/// <summary>
		/// Has to run before IsTextureNotValid can reject anything except null. It decodes the
		/// unreadableJpgForTest resource with LoadImage and keeps the pixels only if the result is
		/// 8x8. These pixels are the reference pattern for later comparisons.
		/// </summary>
		public static void GetFailTexture() {
			var texAsset = Resources.Load ("unreadableJpgForTest") as TextAsset;
			Texture2D tex = new Texture2D(1, 1);
            tex.LoadImage(texAsset.bytes);
         
            if(tex != null && (tex.width == 8 && tex.height == 8) && tex.texelSize.x == 0.125f) {
				failColor32 = tex.GetPixels32();
            }
		}
		
		/// <summary>
		/// Stays null until GetFailTexture gets an 8x8 result.
		/// </summary>
		private static Color32[] failColor32 = null;
		
		/// <summary>
		/// Compares element by element. Arrays of different length are never equivalent, and two
		/// empty arrays are.
		/// </summary>
		public static bool Equivalent(Color32[] bytes1, Color32[] bytes2) {
			if (bytes1.Length != bytes2.Length) {
				return false;
			}
			for (int i = 0; i < bytes1.Length; i++) {
				if (bytes1[i].Equals(bytes2[i]) == false) {
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// A missing file leaves a 4x4 placeholder in its slot, and a null or empty path leaves the
		/// slot null. The callback runs synchronously.
		/// </summary>
		private static void GetTexturesFromLocalStorage(string[] paths, TexturesCallback callback) {
			Texture2D[] textures = new Texture2D[paths.Length];
			for (int i = 0; i < paths.Length; i++) {
				if (!String.IsNullOrEmpty(paths[i])) {
					textures[i] = new Texture2D(4, 4, TextureFormat.ARGB32, false);
					if (FileExists(paths[i])) {
						textures[i].LoadImage(ReadBytes(paths[i]));
					}
				}
			}
			callback(textures);
		}

		/// <summary>
		/// Loads a stored image, rescales it, overwrites the same relative path with a PNG and
		/// returns the texture. A missing file returns null. The callback runs in both cases.
		/// </summary>
		public static Texture2D GetLocalImageFileAndResize(string path, Action callback=null, bool isDebug=false) {
			Texture2D texture = null;
			int sizeFactor = 0;
			int blurMode = 2;
			bool redCorrect = true;
			bool isBilinear = true;
			bool colorCorrect = true;
			Color multCol = new Color(0.45f, 0.75f, 1f, 0.7f);
			int maxSize = 512;

			// In debug mode, all tuning values come from a DebugY7 component created on a new
			// GameObject on first use and kept in ctrlY7. maxSize stays 512 in both modes.
			if (isDebug) {
				if (ctrlY7 == null) {
					ctrlY7 = new GameObject("DebugY7").AddComponent<DebugY7>();
				}
				sizeFactor = ctrlY7.SizeFactor;
				blurMode = ctrlY7.BlurMode;
				redCorrect = ctrlY7.RedCorrect;
				isBilinear = ctrlY7.isBilinear;
				colorCorrect = ctrlY7.ColorCorrect;
				multCol = ctrlY7.MultiColor;
			}

			if (FileExists(path)) {
				texture = new Texture2D(4, 4, TextureFormat.ARGB32, false);
				texture.LoadImage(ReadBytes(path));
				int w = texture.width;
				int h = texture.height;
				int newh = h;
				int neww = w;
				// A factor from 1 to 16 divides both sides, so 4 turns 1024x768 into 256x192.
				// Otherwise the height becomes maxSize and the width keeps the aspect ratio,
				// truncated: 2048x1536 gives 682x512. Smaller images are scaled up to that height
				// as well.
				if (sizeFactor > 0 && sizeFactor <= 16) { //если задан фактор, то пересчет по нему
					neww = w / sizeFactor;
					newh = h / sizeFactor;
				} else if (maxSize > 0) {
					newh = maxSize;
					neww = (int)((float)newh * w / h);
				}

				// maxSize is 512 in both modes, so this condition holds and the rescale runs
				// whenever the file exists.
				if (((sizeFactor != 0) || (maxSize != 0)) || redCorrect || blurMode > 0 || colorCorrect) //если требуется,то пересчет по ширине
				{
					if (isBilinear) {
						TextureScale.Bilinear(texture, neww, newh, (colorCorrect) ? (multCol) : (new Color()),
							blurMode, redCorrect);
					}
					else {
						TextureScale.Point(texture, neww, newh, (colorCorrect) ? (multCol) : (new Color()), blurMode,
							redCorrect);
					}
				}

				// The PNG encoding of the rescaled texture replaces the source file.
				byte[] bytes = texture.EncodeToPNG();
				WriteBinaryBytes(path, bytes);
			}

			if (callback != null) {
				callback();
			}

			return texture;
		}

        /// <summary>
        /// Downloads the file specified by path
        /// </summary>
        /// <param name="path">Path to a file relative to a server address</param>
        /// <param name="callback">Callback</param>
        public static DownloadScript GetAudioSource(string path, AudioCallback callback) {
            // A local copy is streamed through a file URL, otherwise the server URL is used. The
            // same DownloadScript call serves both, and the instance is returned to the caller.
            string url;
            if (FileExists(path)) {
                url = DiskFilePrefix + directory + path;
            } else {
                url = GetUrlFromPath(path);
            }
			DownloadScript d = DownloadScript.InstantiateDownload(0);
            d.StartDownloadAudio(url, callback);
            return d;
        }

        /// <summary>
        /// destDir is passed to Unzipper as it is, not joined to directory, and the zip URL always
        /// gets a random no-cache suffix. The callback gets false on a null download or a failed
        /// unzip.
        /// </summary>
        public static void UnpackWebViewFiles(string zipUrl, string destDir, Action<bool> callback) {
            string url = zipUrl + GetUrlSuffixForTimestamp(0, true);
            DownloadScript.InstantiateDownload().StartDownloadBytes(url, delegate(byte[] bytes) {
                if (bytes != null && Unzipper.Unzip(bytes, destDir, false)) {
                    Debug.Log("UnpackWebViewFiles: unpacking “" + url + "”.");
                    callback(true);
                } else {
                    Debug.LogWarning("UnpackWebViewFiles: unpacking “" + url + "” failed.");
                    callback(false);
                }
            });
        }

        /// <summary>
        /// Downloads from the current API host, then unpacks into directory through UnpackBytes.
        /// The callback gets false on a null download or a failed unzip.
        /// </summary>
        public static void GetArchive(string archivePath, BoolCallback callback) {
            var url = GetUrlFromPath(archivePath);
			DownloadScript d = DownloadScript.InstantiateDownload();
            d.StartDownloadBytes(url, delegate(byte[] bytes) {
                if (bytes != null && UnpackBytes(bytes)) {
					Debug.Log("Storage.GetArchive: unpacking “" + archivePath + "”.");
                    callback(true);
                } else {
                    Debug.LogWarning("Storage.GetArchive: unpacking “" + archivePath + "” failed.");
                    callback(false);
                }
            });
        }

        public static bool UnpackBytes(byte[] bytes) {
            return Unzipper.Unzip(bytes, directory, false);
        }

        /// <summary>
        /// FreeSpace always reports this value.
        /// </summary>
        public static readonly long NO_INFORMATION_AVAILABLE = -1;

        public static long FreeSpace {
            get {return NO_INFORMATION_AVAILABLE;}
        }
        #region BASIC operations
        /// <summary>
        /// Null or empty gives false. .asset paths are checked in Resources, so true for them says
        /// nothing about disk.
        /// </summary>
        public static bool FileExists(string path) {
            if (string.IsNullOrEmpty(path)) {
                return false;
            }
			if (IsTexturePath(path) == false) { 
				return System.IO.File.Exists(directory + path);
			} else { 
				return IsTextureAvailable(path);
			}
        }

        public static bool DirectoryExists(string path) {
            return System.IO.Directory.Exists(directory + path);
        }

        public static void CreateDirectory(string path) {
            System.IO.Directory.CreateDirectory(directory + path);
        }

        /// <summary>
        /// Archives every .json file under the current user's results folder, at any depth, with
        /// entry names relative to that folder. Dropping the trailing '/' of the folder path turns
        /// "/results/&lt;id&gt;/" into "/results/&lt;id&gt;.zip", placing the archive next to the
        /// folder. An existing archive is overwritten. A missing folder gives false.
        /// </summary>
        public static bool ZipUserResultsToFile() {
			string path = directory + GetResultPath();
			DirectoryInfo resultsDir = new DirectoryInfo(path);
			if (resultsDir.Exists)
			{
				using (var fileStream = new FileStream(path.Remove(path.Length - 1, 1) + ".zip", FileMode.Create))
					using (var archive = new ZipArchive(fileStream, ZipArchiveMode.Create))
					{
						foreach(FileInfo jsonFile in resultsDir.GetFiles("*.json", SearchOption.AllDirectories)) {
							var entry_path = jsonFile.FullName.Substring(resultsDir.FullName.Length + 1);
							archive.CreateEntryFromFile(jsonFile.FullName, entry_path);
						}
						return true;
					}
			}
            return false;
        }

        /// <summary>
        /// Sums file sizes in bytes across all subfolders. A missing folder gives 0.
        /// </summary>
        public static long GetDirectorySize(string path) {
            long size = 0;
            DirectoryInfo dir_info = new DirectoryInfo(directory + path);
            if (dir_info != null && dir_info.Exists)
            {
				FileInfo[] allfiles = dir_info.GetFiles("*.*", SearchOption.AllDirectories);
				
				foreach (FileInfo file in allfiles)
				{
					size += file.Length;
				}
            }
            return size;
        }



        /// <summary>
        /// Returns file names only, from the top level only. A missing folder gives an empty array.
        /// </summary>
        public static string[] GetDirectoryFiles(string path) {
            List<string> r = new List<string>();
            DirectoryInfo dir_info = new DirectoryInfo(directory + path);
            if (dir_info != null && dir_info.Exists)
            {
                foreach (FileInfo file in dir_info.GetFiles("*.*", SearchOption.TopDirectoryOnly))
                {
                    r.Add(file.Name);
                }
            }
            return r.ToArray();
        }
        
        /// <summary>
        /// A missing file gives default(DateTime) instead of an exception.
        /// </summary>
        public static DateTime GetFileLastWriteTime(string path)
        {
			DateTime lastWrite = new DateTime();
            if (FileExists(path))
            {
				lastWrite = System.IO.File.GetLastWriteTime(directory + path);
			}
            return lastWrite;
        }
        
		/// <summary>
		/// Strips the query string before taking the name: "/a/b.png?file_ts=1" gives "b.png".
		/// </summary>
		public static string GetFileName(string path) {
            if (string.IsNullOrEmpty(path)) {
            	return string.Empty;
            }
            return System.IO.Path.GetFileName(RemoveQueryString(path));
        }
        /// <summary>
        /// Adds a leading '/' when it is missing, so "x.json" and "/x.json" map to the same
        /// absolute path.
        /// </summary>
        public static string GetAbsolutePath(string path) {
            if (!path.StartsWith('/')) {
    			path = "/" + path;
            }
            return directory + path;
        }
		
		/// <summary>
		/// Lists only files whose names start with "flag-" in the flags folder for the current
		/// resolution. A missing folder gives an empty list.
		/// </summary>
		public static List<string> GetFlagFileNamesList() {
			List<string> lstFiles = new List<string>();
			string dirPath = directory + GetLanguagesFlagsPath();
			if (System.IO.Directory.Exists(dirPath)) {
				foreach (var filePath in System.IO.Directory.GetFiles(dirPath, "flag-*")) {
					lstFiles.Add(Path.GetFileName(filePath));
				}
			}
			return lstFiles;
		}

        /// <summary>
        /// Removes the directory prefix, leaving relative storage paths that can be passed back to
        /// ReadBytes and the other basic operations. A missing folder gives null, not an empty
        /// array.
        /// </summary>
        public static string[] GetFileList(string path) {
            string abspath = directory + path;
            if (!System.IO.Directory.Exists(abspath)) {
                return null;
            }
            string[] all_files = System.IO.Directory.GetFiles(abspath);
            for (int i = 0; i < all_files.Length; i++) { //Normalize path for Mobiles
                all_files[i] = all_files[i].Substring(directory.Length, all_files[i].Length - directory.Length);
            }
            return all_files;
        }
        
        /// <summary>
        /// Like GetFileList, but strips the whole searched folder instead of just directory.
        /// storageDir can replace directory as the root.
        /// </summary>
        public static string[] GetFileNamesList(string path, string storageDir = null) {
            string abspath = (storageDir ?? directory) + path;
            if (!System.IO.Directory.Exists(abspath)) {
            	return null;
            }
            string[] all_files = System.IO.Directory.GetFiles(abspath);
            for (int i = 0; i < all_files.Length; i++) { //Normalize path for Mobiles
            	all_files[i] = all_files[i].Substring(abspath.Length, all_files[i].Length - abspath.Length);
            }
			return all_files;
        }

        /// <summary>
        /// Reads the whole file with a single Read call. A missing file or an IOException gives
        /// null; other exceptions propagate.
        /// </summary>
        public static byte[] ReadBytes(string path) {
            string newPath = directory + path;
			try {
				if (File.Exists(newPath)) {
					FileStream file = File.OpenRead(newPath);
					byte[] bytes = new byte[file.Length];
					file.Read(bytes, 0, bytes.Length);
					file.Close();
					return bytes;
				}
				return null;
			}
			catch (IOException e) {
				UnityEngine.Debug.LogWarning("Cannot read file, error message: “" + e.Message + "”.");
				return null;
			}
        }

        /// <summary>
        /// Null bytes write nothing. Parent folders are created as needed and an existing file is
        /// replaced. IOExceptions are logged, not thrown.
        /// </summary>
        public static void WriteBytes(string path, byte[] bytes, bool isAbsolutePath = false) {
            if (bytes == null) {
                return;
            }
            string newPath = isAbsolutePath ? path : directory + path;
			try {
				string dir = Path.GetDirectoryName(newPath);
				if (!Directory.Exists(dir)) {
					Directory.CreateDirectory(dir);
				}
				FileStream file = File.Create(newPath);
                file.Write(bytes, 0, bytes.Length);
                file.Close();
			}
			catch (IOException e) {
				UnityEngine.Debug.LogWarning("Cannot save file, error message: “" + e.Message + "”.");
			}
        }
        
        // добавил новый при попытке override byte[], который конфликтует с ReadBytes(string)
        public static byte[] ReadBinaryBytes(string path) {
		    string newPath = directory + path;
		    try {
		    		if (File.Exists(newPath)) {
				        byte[] arrayResult;
				        using (var stream = File.OpenRead(newPath)) 
				        using (var reader = new BinaryReader(stream)) {
				        		var bytes = new byte[stream.Length];		
				        		arrayResult = reader.ReadBytes((int) stream.Length);  
				        }	
				        return arrayResult;     
		    		}
		    		else return null;      
		    }
		    catch (IOException e) {
				UnityEngine.Debug.LogWarning("Cannot read file, error message: “" + e.Message + "”.");         
                return null;
            }
		}
        
        /// <summary>
        /// Parent folders are created first and an existing file is replaced. IOExceptions are
        /// logged, not thrown.
        /// </summary>
        public static void WriteBinaryBytes(string path, byte[] bytes) {
        		string newPath = directory + path;
        		string dir = Path.GetDirectoryName(newPath);
        		try {		
        				if (!Directory.Exists(dir)) {
        						Directory.CreateDirectory(dir);
				    		}        		        		
        		        using (var stream = new BinaryWriter(new FileStream(newPath, FileMode.Create))) 
        		        {  
                      stream.Write(bytes);
                }
            }
        		catch (IOException e) {
				UnityEngine.Debug.LogWarning("Cannot save file, error message: “" + e.Message + "”.");
            }
        }
        
        /// <summary>
        /// Expects a file that BinaryFormatter wrote holding a byte array, not raw bytes. Only
        /// SerializationException is caught, so IO errors propagate.
        /// </summary>
        public static byte[] DeserializeBytes(string path)
        {
            string newPath = directory + path;
			try {
				if (File.Exists(newPath)) {
					BinaryFormatter bf = new BinaryFormatter();
						var bytes = new byte[1];
						using (FileStream stream = File.OpenRead(newPath))
						{
						bytes = new byte[stream.Length];
						bytes = (byte[]) bf.Deserialize(stream);
						}

					return bytes;
				}
				return null;
			}
			catch (System.Runtime.Serialization.SerializationException e) {
				UnityEngine.Debug.LogWarning("Cannot read file, error message: “" + e.Message + "”.");
				return null;
			}
        }

        /// <summary>
        /// path is relative to directory. Its folder is created first, then the list is stored as a
        /// T[] through SerializeObj, which is the type LoadList casts back to.
        /// </summary>
        public static void SaveList<T>(List<T> list, string path) {
            if (list == null) {
                return;
            }
            string dir = Path.GetDirectoryName(path);
            if (!DirectoryExists(dir)) {
                CreateDirectory(dir);
            }
            SerializeObj(list.ToArray(), path);
        }
        /// <summary>
        /// list is always a new List, left empty on failure, and the result is true only when at
        /// least one item was read. The deserialized object has to be a T[].
        /// </summary>
        public static bool LoadList<T>(string path, out List<T> list) {
            list = new List<T>();
            try {
                object objForLoad;
                DeSerealizeObj(path, out objForLoad);
                if (objForLoad != null) {
                    list = ((T[]) objForLoad).ToList();
                }
                return list.Count > 0;
            } catch (Exception e) {
                Dbg.Log("LoadListBinary: " + e.Message, Color.yellow, false);
                // Fallback for int lists stored as raw bytes: each 4 bytes become one int in the
                // platform's byte order, so 8 bytes give 2 items. A tail of 1 to 3 bytes makes
                // ToInt32 throw ArgumentException, which ends the loop and keeps the items read so
                // far.
                if (typeof(T) == typeof(int)) {
                    byte[] bytes = ReadBytes(path);
                    if (bytes != null) {
                        int offset = 0;
                            try {
                                while (offset < bytes.Length) {
                                    int i = BitConverter.ToInt32(bytes, offset);
                                    offset += sizeof(int);
                                    T element = (T)Convert.ChangeType(i, typeof(T));
                                    list.Add(element);
                                }
                            } catch (ArgumentException e2) {
                                Dbg.Log("LoadListBinary: " + e2.Message, Color.yellow, false);
                            } finally {
                                Dbg.Log("finally LoadListBinary ", Color.yellow, false);
                            };
                    }
               	    return list.Count > 0; 
                } else {
                    return false;
                }     
            }
        }
        
        /// <summary>
        /// Stores the list in the common results folder that all users share.
        /// </summary>
        public static void SerealizeListInResult<T>(string fileName, string language, List<T> lstForSave) {
            string path = GetResultCommonPathByLanguage(language) + "/" + fileName;
            SaveList(lstForSave, path);
        }

        /// <summary>
        /// LoadList's return value is discarded. Callers get only the list, which is empty when
        /// neither folder had a readable file.
        /// </summary>
        public static void DeSerealizeListInResult<T>(string fileName, string language, out List<T> lstForLoad) {
            string path = GetResultCommonPathByLanguage(language) + "/" + fileName;
            
            if (!FileExists(path)) { // Search in previous/ default user path if not found in common path
                path = GetResultPathByLanguage(language) + "/" + fileName;
            }
            LoadList(path, out lstForLoad);
        }

        /// <summary>
        /// path is relative to directory and an existing file is replaced. Unlike SaveList, this
        /// creates no folder, and exceptions propagate.
        /// </summary>
        public static void SerializeObj(object objForSave, string path) {
            string newPath = directory + path;
            BinaryFormatter bf = new BinaryFormatter();
			FileInfo objFile = new FileInfo(newPath);
            using (FileStream stream = objFile.Create()) {
                bf.Serialize(stream, objForSave);
                stream.Flush();
            }
        }
        /// <summary>
        /// A missing file sets objForLoad to null. A corrupt file throws, and LoadList catches
        /// that.
        /// </summary>
        public static void DeSerealizeObj(string path, out object objForLoad) {
            string newPath = directory + path;
            if (File.Exists(newPath)) {
                FileInfo objFile = new FileInfo(newPath);
                BinaryFormatter bf = new BinaryFormatter();
                using (FileStream stream = objFile.OpenRead()) {
                    objForLoad = bf.Deserialize(stream);
                }
            } else {
                objForLoad = null;
            }
        }
        
        /// <summary>
        /// Returns the whole file as one string, or null when the file is missing.
        /// </summary>
        public static string ReadString(string path) {
            string newPath = directory + path;
            if (File.Exists(newPath)) {
                StreamReader reader = new StreamReader(newPath);
                string s = reader.ReadToEnd();
                reader.Close();
                return s;
            } else {
                return null;
            }
        }
        
        /// <summary>
        /// Values of unsupported types are dropped, as in DictionaryToJson.
        /// </summary>
        public static void SaveDictAsJson<Tk,Tv>(Dictionary<Tk,Tv> dictObj, string path) {
            WriteString(path, DictionaryToJson<Tk,Tv>(dictObj));
        }

        /// <summary>
        /// Writes each entry whose key has a non-empty string form and whose value is one of the
        /// listed types; others, such as bool or double, are skipped. int[] values are joined and
        /// parsed into a JSON array, so {1,2} becomes [1,2]. A null dictionary gives string.Empty.
        /// </summary>
        public static string DictionaryToJson<Tk,Tv>(Dictionary<Tk,Tv> dictObj) {
            if (dictObj == null) {
                return string.Empty;
            }
            
            SimpleJSON.JSONNode strResJson = SimpleJSON.JSON.Parse("{}");
			foreach(Tk k in dictObj.Keys) {
                var keyStr = k.ToString();
                if (!string.IsNullOrEmpty(keyStr)) { 
                    // The UInt64 check is a separate if. A ulong is set here, and the else-if
                    // chain below then finds no match for it.
                    if (dictObj[k] is UInt64) {
                    strResJson[keyStr] = (UInt64)Convert.ChangeType(dictObj[k], typeof(UInt64));
                }
                    if(dictObj[k] is Int64) {
                        strResJson[keyStr] = (Int64)Convert.ChangeType(dictObj[k], typeof(Int64));
                    }
                    else if(dictObj[k] is string) { 
                        strResJson[keyStr] = (string)Convert.ChangeType(dictObj[k], typeof(string));
                    }
                    else if (dictObj[k] is int) {
                        strResJson[keyStr] = (int)Convert.ChangeType(dictObj[k], typeof(int));
                    } 
                    else if (dictObj[k] is uint) {
                        strResJson[keyStr] = (uint)Convert.ChangeType(dictObj[k], typeof(uint));
                    }
                    else if (dictObj[k] is float) {
                        strResJson[keyStr] = (float)Convert.ChangeType(dictObj[k], typeof(float));
                    }
                    else if (dictObj[k] is int[]) {
                        strResJson[keyStr] = SimpleJSON.JSON.Parse("[" + string.Join(",", (int[])(object)dictObj[k]) + "]");
                    }
                    else if (dictObj[k] is Decimal) {
                        strResJson[keyStr] = (Decimal)Convert.ChangeType(dictObj[k], typeof(Decimal));
                    }
                }
            }
            return strResJson.ToString();
        }
        /// <summary>
        /// Applies the same type rules as the generic overload to string keys and object values.
        /// </summary>
        public static string DictionaryToJson(Dictionary<string,object> dictObj) {
            if (dictObj == null) {
                return string.Empty;
            }

            SimpleJSON.JSONNode strResJson = SimpleJSON.JSON.Parse("{}");
            foreach (string k in dictObj.Keys) {
                var keyStr = k.ToString();
                if (!string.IsNullOrEmpty(keyStr)) {
                    object val = dictObj[k];
                    if (val is UInt64) {
                        strResJson[keyStr] = (UInt64)Convert.ChangeType(val, typeof(UInt64));
                    }
                    if (val is Int64) {
                        strResJson[keyStr] = (Int64)Convert.ChangeType(val, typeof(Int64));
                    } else if (val is string) {
                        strResJson[keyStr] = (string)Convert.ChangeType(val, typeof(string));
                    } else if (val is int) {
                        strResJson[keyStr] = (int)Convert.ChangeType(val, typeof(int));
                    } else if (val is uint) {
                        strResJson[keyStr] = (uint)Convert.ChangeType(val, typeof(uint));
                    }
                    else if (val is float) {
                        strResJson[keyStr] = (float)Convert.ChangeType(val, typeof(float));
                    } else if (val is int[]) {
                        int[] ints = (int[])val;
                        string sparam = "[";
                        foreach(int ii in ints) {
                            sparam += ii + ",";
                        }
                        sparam += "]";
                        strResJson[keyStr] = SimpleJSON.JSON.Parse(sparam);
                    } else if (val is Decimal) {
                        strResJson[keyStr] = (Decimal)Convert.ChangeType(val, typeof(Decimal));
                    }
                }
            }
            return strResJson.ToString();
        }

		/// <summary>
		/// Strings stay strings, numbers become decimal, booleans become bool, and arrays become
		/// int[] through AsInt per element. Null, nested objects and anything else are stored as a
		/// null value. For example, {"a":1} gives a decimal 1. Empty input or a root that is not an
		/// object gives an empty dictionary.
		/// </summary>
		public static Dictionary<string, object> DictionaryFromJson(string jsonStr) {
			Dictionary<string, object> dictRes = new Dictionary<string, object>();
			if (!string.IsNullOrEmpty(jsonStr)) {
				SimpleJSON.JSONNode jsonNodes = SimpleJSON.JSON.Parse(jsonStr);
				if (jsonNodes != null && jsonNodes.IsObject) {
					foreach (string jsonKey in jsonNodes.Keys) {
						SimpleJSON.JSONNode singleNode = jsonNodes[jsonKey];
						object resValue = null;
						if (singleNode.IsString) {
							resValue = singleNode.Value;
						} else if (singleNode.IsNumber) {
							resValue = singleNode.AsDecimal;
						} else if (singleNode.IsBoolean) {
							resValue = singleNode.AsBool;
						} else if (singleNode.IsArray) {
							var jsonArray = singleNode.AsArray;
							var arrInts = new int[jsonArray.Count];
							for (int cc = 0; cc < jsonArray.Count; cc++) arrInts[cc] = jsonArray[cc].AsInt;
							resValue = arrInts;
						}
						dictRes.Add(jsonKey, resValue);
					}
				}
			}
			return dictRes;
		}

        /// <summary>
        /// Each key, and each value taken from the node's ToString text, goes through
        /// Convert.ChangeType, so Tk and Tv have to be convertible from string. A string value
        /// arrives still wrapped in its JSON quotes.
        /// </summary>
        public static Dictionary<Tk,Tv> LoadDictAsJson<Tk,Tv>(string path) {  
            Dictionary<Tk,Tv> dictRes = new Dictionary<Tk,Tv>();
            string jsonStr = ReadString(path);
            if (!string.IsNullOrEmpty(jsonStr)) {
                SimpleJSON.JSONNode jsonNodes = SimpleJSON.JSON.Parse(jsonStr);
                if (jsonNodes != null && jsonNodes.IsObject) {
                    foreach (string jsonKey in jsonNodes.Keys) {
                        Tk dictKey = (Tk)Convert.ChangeType(jsonKey, typeof(Tk));
                        System.Type valType = typeof(Tv);
                        Tv dictTv = (Tv)Convert.ChangeType(jsonNodes[jsonKey].ToString(), valType);

                        // Removes every double quote, not only the outer pair, so the text "a"b"
                        // becomes ab.
                        if (valType == typeof(string)) {
                            // Temporal - to remove "" that appear after Tostring (later its in the same step)
                            dictTv =
                                (Tv)Convert.ChangeType(
                                    ((string)Convert.ChangeType(dictTv, typeof(string))).Replace("\"", string.Empty),
                                    valType);
						}
						dictRes.Add(dictKey,dictTv);
                    }
                }
            }
            return dictRes;
        }

        /// <summary>
        /// Cuts at the last '?', even at position 0: "a?b?c" gives "a?b" and "?x" gives "". Null or
        /// empty gives string.Empty.
        /// </summary>
        public static string RemoveQueryString(string path) {
            if (string.IsNullOrEmpty(path)) {
                return string.Empty;
            }
            int lastSlashIdx = path.LastIndexOf('?');
            if (lastSlashIdx < 0) {
                return path;
            }
            return path.Substring(0, lastSlashIdx);
        }

        /// <summary>
        /// The query string is stripped first, so a URL-style path writes to the plain file. Parent
        /// folders are created. A null string or any exception gives false.
        /// </summary>
        public static bool WriteString(string path, string s, bool isAbsolutePath = false) {
            if (s == null) {
                return false;
            }
            path = RemoveQueryString(path);
            string newPath = isAbsolutePath ? path : directory + path;
            try {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(newPath));
                StreamWriter writer = new StreamWriter(newPath);
                writer.Write(s);
                writer.Close();
                return true;
            } catch (Exception exc) {
                Debug.LogWarning("Cannot save string, error message: ''" + exc.Message + "''.");
                return false;
            }
        }
        #endregion
        #region COPY & PASTE language assets to Sandbox folder
        /// <summary>
        /// Both paths are absolute. Returns the collected error text, which is empty when the copy
        /// ran. The copy overwrites an existing destination, but the destination folder has to
        /// exist already.
        /// </summary>
        public static string FileCopy(string sourFilePath, string destFilePath) {

            string errStrSour = File.Exists(sourFilePath) ? String.Empty : "not exist source file " + sourFilePath;

            string dirPath = System.IO.Path.GetDirectoryName(destFilePath);

            string errStrDest = Directory.Exists(dirPath) ? String.Empty : "  not exist dest dir " + dirPath;

            if (errStrSour + errStrDest == string.Empty)
                File.Copy(sourFilePath,destFilePath,true);

            return errStrSour + errStrDest;
        }

        /// <summary>
        /// A missing resource counts as success; only a failed write or unzip gives false. The
        /// flags are unpacked even when writing the JSON failed.
        /// </summary>
        public static bool UnpackPreloadedLanguagesDataAndFlags() {
            bool successfullyUnpacked = true;

            TextAsset languageLoadedTxt = Resources.Load<TextAsset>("Preloaded/languages_data");
            if (languageLoadedTxt != null) {
                Debug.Log("Unzipping languages JSON files.");
                if (!WriteString(GetLanguagesJsonPath(), languageLoadedTxt.text)) {
                    successfullyUnpacked = false;
                    Dbg.LogWarning("Not loaded Preloaded/languages_data!!!");
                }
            }
            
            successfullyUnpacked &= UnpackPreloadedLanguagesFlags();
            return successfullyUnpacked;
        }
        
        public static bool UnpackPreloadedLanguagesFlags() {
            bool successfullyUnpacked = true;

            TextAsset iconsArchive = Resources.Load<TextAsset>("Preloaded/languages_flags");
            // successfullyUnpacked is still true at this point, so only whether the resource
            // exists matters.
            if (iconsArchive != null & successfullyUnpacked) {
                Debug.Log("Unzipping lesson icons files.");
                if (!Unzipper.Unzip(iconsArchive.bytes, directory + GetLanguagesFlagsPath(), true)) {
                    successfullyUnpacked = false;
                    Dbg.LogWarning("Not loaded Preloaded/languages_flags!!!");
                }
            }
            return successfullyUnpacked;
        }

        /// <summary>
        /// Lesson icons are unpacked only if the JSON archive succeeded or was absent. A successful
        /// icon unzip sets Settings.IconsDownloaded.
        /// </summary>
        public static bool UnpackPreloadedJsonAndIcons() {
            bool successfullyUnpacked = true;
            TextAsset textFiles = Resources.Load<TextAsset>("Preloaded/lessons-json");
            if (textFiles != null) {
                Debug.Log("Unzipping JSON files.");
                successfullyUnpacked = Unzipper.Unzip(textFiles.bytes, directory, false);
            }
            
            TextAsset iconsArchive = LessonIconController.GetPreloadedIconArchive();
            if (iconsArchive != null & successfullyUnpacked) {
                Debug.Log("Unzipping lesson icons files.");
                if (!Unzipper.Unzip(iconsArchive.bytes, directory, false)) {
                    successfullyUnpacked = false;
                } else {
                    Settings.IconsDownloaded = true;
                }
            }
            
            if (!successfullyUnpacked) {
                Debug.LogWarning("Fail UnpackPreloaded!!!");
            }
            return successfullyUnpacked;
        }

        /// <summary>
        /// Always initialises the downloaded-assets list first, then returns early when
        /// Settings.PreloadedAssetsUnpacked is already set. A failed run leaves the flag clear, so
        /// the next call tries again.
        /// </summary>
        public static void UnpackPreloaded() {
			
            Lesson.InitAssetsDownloadedForLessonList();

            if (Settings.PreloadedAssetsUnpacked) {
                return;
            }

            Debug.Log("Copying preloaded assets to the local storage. UnpackPreloaded: started.");
            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
            TextAsset textFiles;
            int[] preloadedLessonIds = new int[0];
            bool[] unzippedSuccesfully = new bool[0];


            // The lesson list is filled only for this flavor with the "zh" language. Elsewhere
            // both arrays stay empty and only the JSON and icons are unpacked.
            if (AppConfig.flavor == AppConfig.Flavor.CyviBex_ZH && Settings.Language == "zh") {
                // BETA China preloaded lessons
				preloadedLessonIds = new int[] {809, 99,122,100,107,414,853,841,40, 55,57,62,63,64,66,73,80,82,85,89,92,96,97,98, 119};
                // Each entry starts true and is cleared when one of that lesson's archives fails
                // to unzip.
                unzippedSuccesfully = new bool[preloadedLessonIds.Length];
                for (int i = 0; i < unzippedSuccesfully.Length; i++) 
                    unzippedSuccesfully[i] = true; 
            }

            bool unpackedSuccessfully = UnpackPreloadedJsonAndIcons();
            if (unpackedSuccessfully) {
                string resolution = Settings.BestResolution;
                // Tries up to four archives per lesson: images and localized images for the best
                // resolution, then audios and localized audios; a missing archive is skipped. The
                // first failed unzip breaks the loop, so later lessons are not marked downloaded
                // and the list is not saved.
                for (int i = 0; i < preloadedLessonIds.Length; i++) {
                    var lessonId = preloadedLessonIds[i];
                    textFiles = Resources.Load<TextAsset>("Preloaded/lesson-" + lessonId + "-images-" + resolution);
                    if (textFiles != null) {
                        Debug.Log("Unzipping non-localized images for lesson #" + lessonId + ", resolution: " + resolution + ".");
                        if (!Unzipper.Unzip(textFiles.bytes, directory, false)) {
                            unzippedSuccesfully[i] = false;
                            unpackedSuccessfully = false;
                            break;
                        }
                    }
                    textFiles = Resources.Load<TextAsset>("Preloaded/lesson-" + lessonId + "-images-" + resolution + "-" + Settings.LanguageFullCode);
                    if (textFiles != null) {
                        Debug.Log("Unzipping localized (" + Settings.LanguageFullCode + ") images for lesson #" + lessonId + ", resolution: " + resolution + ".");
                        if (!Unzipper.Unzip(textFiles.bytes, directory, false)) {
                            unzippedSuccesfully[i] = false;
                            unpackedSuccessfully = false;
                            break;
                        }
                    }
                    textFiles = Resources.Load<TextAsset>("Preloaded/lesson-" + lessonId + "-audios");
                    if (textFiles != null) {
                        Debug.Log("Unzipping non-localized audios for lesson #" + lessonId + ".");
                        if (!Unzipper.Unzip(textFiles.bytes, directory, false)) {
                            unzippedSuccesfully[i] = false;    
                            unpackedSuccessfully = false;
                            break;
                        }
                    }
                    textFiles = Resources.Load<TextAsset>("Preloaded/lesson-" + lessonId + "-audios-" + Settings.LanguageFullCode);
                    if (textFiles != null) {
                        Debug.Log("Unzipping localized (" + Settings.LanguageFullCode + ") audios for lesson #" + lessonId + ".");
                        if (!Unzipper.Unzip(textFiles.bytes, directory, false)) {
                            unzippedSuccesfully[i] = false;   
                            unpackedSuccessfully = false;
                            break;
                        }
                    }
                    // A lesson is marked downloaded even when none of its archives existed.
                    if (unzippedSuccesfully[i])
                        Lesson.SetAssetsDownloaded(preloadedLessonIds[i], true);
                }
                if (unpackedSuccessfully)
                    Lesson.SaveAssetsDownloadedList();
            }

            // The flag is set only on full success.
            if (unpackedSuccessfully) {
                Settings.PreloadedAssetsUnpacked = true;
                Debug.Log("UnpackPreloaded: finished, it took " + sw.ElapsedMilliseconds + "ms.");
            } else {
                Debug.LogWarning("UnpackPreloaded: failed.");
            }
        }
        #endregion

        /// <summary>
        /// Deletes every file under directory; the folders themselves are kept.
        /// </summary>
        public static void Clear() {
            Debug.Log("Deleting all cached files.");
            Clear("");
        }

        public static void Clear(string relativePath) {
            Clear(directory + relativePath, true);
        }

        /// <summary>
        /// Existence is checked before a leading '/' is added. Delete errors are logged, not
        /// thrown.
        /// </summary>
        public static void DeleteFile(string relativePath) {
            if (FileExists(relativePath)) {
			if (relativePath.IndexOf("/") != 0)
				relativePath = "/" + relativePath;
				try {
					System.IO.File.Delete(directory + relativePath);
				} catch (System.Exception e) {
					UnityEngine.Debug.LogWarning("Cannot delete file, error message: “" + e.Message + "”.");
				}
            }
        }

        /// <summary>
        /// Deletes the files in path, then recurses into each subfolder. Folders are never removed,
        /// and a failed delete is logged without stopping the rest. A missing path is only logged.
        /// </summary>
        private static void Clear(string path, bool useAbsolutePath) {
            if (System.IO.Directory.Exists(path)) {
                string[] all_dirs = System.IO.Directory.GetDirectories(path);
                string[] all_files = System.IO.Directory.GetFiles(path);
                for (int i = 0; i < all_files.Length; i++) {
                    try {
                        System.IO.File.Delete(all_files[i]);
                    } catch (System.Exception e) {
                        UnityEngine.Debug.LogWarning("Cannot delete file " + all_files[i] + ": " + e.Message);
                    }
                }
                for (int i = 0; i < all_dirs.Length; i++) {
                    Clear(all_dirs[i], true);
                }
            } else {
                Dbg.LogDevWarning("Storage.Clear", "Directory <" + path + "> does not exist.", path);
            }
        }

        /// <summary>
        /// Turns "Thumbnails/x.asset" into "Thumbnails/x", the form Resources.Load takes.
        /// </summary>
        public static string GetResourceFromPath(string path) {
            return TextUtils.RemoveSuffix(path, ".asset");
        }

        /// <summary>
        /// Matches by case-sensitive suffix, so ".JSON" does not count.
        /// </summary>
        public static bool IsTextAssetPath(string path) {
            return !string.IsNullOrEmpty(path) &&
                   (path.EndsWith(".txt") || path.EndsWith(".json") || path.EndsWith(".atlas"));
        }

        /// <summary>
        /// Throughout this class, the .asset suffix marks paths served from Resources rather than
        /// from disk.
        /// </summary>
        public static bool IsTexturePath(string path) {
            return !string.IsNullOrEmpty(path) && path.EndsWith(".asset");
        }

        /// <summary>
        /// Performs a full Resources.Load just to test existence.
        /// </summary>
        public static bool IsTextureAvailable(string path) {
            return GetTextureFromPath(path) != null;
        }

        public static Texture2D GetTextureFromPath(string path) {
            return (Texture2D) Resources.Load(GetResourceFromPath(path));
        }

        /// <summary>
        /// isResult takes precedence over isFirstScreen; otherwise the alias is used, so alias "a"
        /// gives "Thumbnails/a.asset".
        /// </summary>
        public static string GetThumbnailResourcePath(string thumbnailAlias, bool isResult=false, bool isFirstScreen=false) {
            string resThumb, resTnType = isResult ? "tn_result": (isFirstScreen ? "tn_first_screen" : thumbnailAlias );
            resThumb = "Thumbnails/" + resTnType + ".asset";
            return resThumb;
        }
        #region bytesForSave in Sandbox folder

		/// <summary>
		/// Bare file names without a folder, unlike openedLessGroupFileName and
		/// PurchasedLessonsFilePathOld below, which start with '/'.
		/// </summary>
		public static readonly string iconsFullResDnldFileName = "IconsFullResDnld.bytes";             
		
		public static readonly string assetsDnldListFileName = "AssetsDownloadedList.bytes";

		public static readonly string newlyPublishedListFileName = "NewlyPublishedList.bytes";

		public static readonly string PurchasedLessonsFilePathOld = "/purchasedLessons.byte";

		public static readonly string openedLessGroupFileName = "/lessons/openedLessGroup.bytes";


		#endregion

        public delegate void StringCallback(string str);

		public delegate void VoidCallback();

		/// <summary>
		/// A texture callback can receive null, a 1x1 placeholder or a decoded texture, depending
		/// on which path GetTexture took.
		/// </summary>
		public delegate void TextureCallback(Texture2D texture);
		public delegate void TexturesCallback(Texture2D[] textures);

		public delegate void StringsCallback(string[] strs);

		public delegate void AudioCallback(StreamingAudioSourceInterop audioSourceInterop);

		public delegate void BoolCallback(bool success);

		public delegate void BytesCallback(byte[] bytes);
		/// <summary>
		/// Root for every relative storage path, read once when the class is first used.
		/// </summary>
		public static readonly string directory = Application.persistentDataPath;
		public static readonly string tmpDirectory = Application.temporaryCachePath;
        /// <summary>
        /// Selects the API host; ApiHost halves it to index allApiHosts.
        /// </summary>
        public static int apiHostIdx = 0;
        /// <summary>
        /// Created lazily by GetLocalImageFileAndResize in debug mode and reused after that.
        /// </summary>
        private static DebugY7 ctrlY7;
    }
}
