/*
 * Downloads bytes, text (optionally zipped), textures and audio in Unity coroutines. Each request
 * lives on its own GameObject under CyvibexController.tempObj, and that object is destroyed when
 * the request ends. A static table of running downloads per priority throttles the work. A request
 * starts at once only when no higher-priority download runs here or in
 * DownloadLessonAssetsController and its own priority has fewer than three running; otherwise it
 * polls in WaitBeforeDownload, and FinalizeDownload later frees the slot and destroys the object.
 * Texture requests for the same local path are merged through instHash, so one download feeds
 * every callback, while the static DetectReachableHostIe races pings and test downloads to set the
 * reachability flags and Storage.apiHostIdx.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;
using System.IO.Compression;
using UnityEngine.Networking;
using Cyvibex.Common;
using Cyvibex.Controllers;
using Cyvibex.Handlers;
using Cyvibex.L10n;
using Cyvibex.Scenes;
using Cyvibex.Net;
using Cyvibex.Utils;

namespace Cyvibex.IO
{
    public partial class DownloadScript : MonoBehaviour
    {
        [HideInInspector] public int lessonNum = -1;
        /// <summary>
        /// Holds the URL of the current request; each Start method overwrites it, and
        /// StartDownloadTextures joins several URLs with newlines.
        /// </summary>
        [TextArea(3, 10)]
        public string urls;

        /// <summary>
        /// Clamped to -5..5; priorityIdx is priority + 5 so it can index concurrentDownloads, e.g.
        /// priority -5 gives index 0 and priority 5 gives index 10.
        /// </summary>
        private int priority;
        private int priorityIdx;
        private int iconResolution = -1;
        private static int minPriority = -5;
        private static int maxPriority = 5;
        /// <summary>
        /// 5 - (-5) + 1 = 11 slots, one per priority value.
        /// </summary>
        private static int totalPriorities = maxPriority - minPriority + 1;
        /// <summary>
        /// Shared by all instances: running downloads per priority index, raised by
        /// CheckNoWaitNeededAndLock or at the end of WaitBeforeDownload, lowered by ReleaseLock and
        /// zeroed by CancelAllDownloads.
        /// </summary>
        private static int[] concurrentDownloads = new int[totalPriorities];
        /// <summary>
        /// Cap per priority checked in IsNoWaitNeeded; downloads at other priorities do not count
        /// against it.
        /// </summary>
        private const int maxConcurrentDownloads = 3;

        /// <summary>
        /// Maps a local file path to the instance downloading it, so StartDownloadTextureDeduped
        /// can attach later requests; entries leave through the primary's DestroyInstance or
        /// CancelAllDownloads.
        /// </summary>
        public static Hashtable instHash = new Hashtable();
        /// <summary>
        /// Global flag raised in this class by CheckDnldTimeIe, by a slow first host answer and by
        /// an unreachable server.
        /// </summary>
        public static bool isNeedLowRes = false;

        /// <summary>
        /// Both flags are polled by WaitBeforeDownload: resetWaitCounter ends the wait at once,
        /// reinitWaitCounter restarts its timeout count.
        /// </summary>
        private bool resetWaitCounter;
        private bool reinitWaitCounter;
        [HideInInspector] public bool forceOptResIcon;
        [HideInInspector] public bool isLessonIcon;
        private string localPath;
        private ulong fileTs;
        /// <summary>
        /// Set only on a merged secondary instance to point at the instance doing the real
        /// download; a non-null value stops DestroyInstance from removing the primary's instHash
        /// entry.
        /// </summary>
        private DownloadScript primaryInst;
        /// <summary>
        /// Callbacks of merged requests, each called with the same texture as the primary's own
        /// callback.
        /// </summary>
        private List<Storage.TextureCallback> otherCallbacks;
        private Coroutine CheckDnldTimeMaxCo = null;
        /// <summary>
        /// Set by StopDnldTexture; ends the countdown in CheckDnldTimeMaxIe early.
        /// </summary>
        private bool doStopDnldMaxTimer;
        private Coroutine CheckDnldTimeCo = null;
        private static bool isNeedLowResLast;
        private bool downloading;
        private bool _isLowRes;
        private Coroutine DoDownloadTextureCo = null;
        private Coroutine DoDownloadAudioCo = null;

        public int Priority
        {
            get
            {
                return priority;
            }
        }

        /// <summary>
        /// Parents the new object under tempObj so CancelAllDownloads can find it. The priority is
        /// clamped: 9 becomes 5 with index 10, and -8 becomes -5 with index 0.
        /// </summary>
        public static DownloadScript InstantiateDownload(int priority=0)
        {
            GameObject gameObject = new GameObject();
            gameObject.transform.parent = CyvibexController.tempObj.transform;
            DownloadScript inst = gameObject.AddComponent<DownloadScript>();
            inst.priority = Mathf.Min(maxPriority, Mathf.Max(minPriority, priority));
            gameObject.name = "Downloading pr = " + inst.priority;
            inst.priorityIdx = inst.priority - minPriority;
            return inst;
        }

        /// <summary>
        /// Has effect only while downloading is false. The early return compares the unclamped
        /// value, so SetPriority(9) on priority 5 still runs the clamp and leaves 5.
        /// </summary>
        public void SetPriority(int priority)
        {
            if (this.priority == priority)
                return;
            if (!downloading)
            {
                this.priority = Mathf.Min(maxPriority, Mathf.Max(minPriority, priority));
                priorityIdx = this.priority - minPriority;
            }
        }

        private void ReleaseLock()
        {
            // Floored at zero, so a release with no matching lock cannot drive the counter
            // negative.
            concurrentDownloads[priorityIdx] = Mathf.Max(0, concurrentDownloads[priorityIdx] - 1);
        }

        /// <summary>
        /// Only a primary instance (primaryInst null) with a localPath removes its instHash entry.
        /// A merged secondary leaves the entry for the primary that still serves its callback.
        /// Destroying the GameObject also stops this component's coroutines.
        /// </summary>
        private void DestroyInstance()
        {
            if (primaryInst == null && !string.IsNullOrEmpty(localPath))
                instHash.Remove(localPath);
            Destroy(gameObject);
        }

        /// <summary>
        /// Every download coroutine ends here: it clears downloading, frees the priority slot and
        /// destroys the object, so one instance serves one request and must not be reused
        /// afterwards.
        /// </summary>
        public void FinalizeDownload()
        {
            downloading = false;
            ReleaseLock();
            DestroyInstance();
        }

        /// <summary>
        /// Example: at priority 0 with two downloads running at 0 and none above, this is true; a
        /// third download at 0 makes it false for the next request. At priority 5, priority + 1
        /// maps to index 11, past the table, so the higher-priority sum is zero.
        /// </summary>
        private bool IsNoWaitNeeded()
        {
            return ConcurentDownloads(priority + 1) + DownloadLessonAssetsController.ConcurentDownloads(priority + 1) <= 0
            && concurrentDownloads[priorityIdx] + 1 <= maxConcurrentDownloads;
        }

        /// <summary>
        /// The test and the increment happen in one call with no yield between them, so two
        /// coroutines cannot claim the same free slot.
        /// </summary>
        private bool CheckNoWaitNeededAndLock()
        {
            bool res = IsNoWaitNeeded();
            if (res)
                concurrentDownloads[priorityIdx]++;
            return res;
        }
        
        public bool ResetWaitCounter
        {
            set
            {
                resetWaitCounter = value;
            }
        }

        public bool ReInitWaitCounter
        {
            set
            {
                reinitWaitCounter = value;
            }
        }

        /// <summary>
        /// Polls every 0.03 s until IsNoWaitNeeded or resetWaitCounter. It gives up after 33000
        /// polls for a negative priority (about 990 s) or 990 polls otherwise (about 30 s, longer
        /// with slow frames).
        /// </summary>
        private IEnumerator WaitBeforeDownload()
        {
            int counter = 0;
            while(counter < 33*(priority<0 ? 1000 : 30))
            {
                if (IsNoWaitNeeded() || resetWaitCounter)
                {
                    resetWaitCounter = false;
                    break;
                }

                if (reinitWaitCounter)
                {
                    counter = 0;
                    reinitWaitCounter = false;
                }

                yield return new WaitForSeconds(0.03f);
                counter++;
            }
            // The slot is taken however the wait ended: free slot, reset or timeout. A timed-out
            // request therefore still runs and can lift the count above three.
            concurrentDownloads[priorityIdx]++;
        }

        /// <summary>
        /// Destroys every download object under tempObj, zeroes all slot counters, and clears the
        /// optimal-resolution icon list and instHash before resetting HomeScene's download
        /// analytics.
        /// </summary>
        public static void CancelAllDownloads()
        {
            DownloadScript[] dlScr = CyvibexController.tempObj.GetComponentsInChildren<DownloadScript>();
            foreach (DownloadScript dl in dlScr)
                dl.DestroyInstance();
            for(int i = totalPriorities - 1; i >= 0; i--)
                concurrentDownloads[i] = 0;
            LessonIconController.iconOptimResolutionDnld.Clear();
            instHash.Clear();
            HomeScene.ResetDnldAnalyticsProp();
        }

        /// <summary>
        /// Sums running counts from the given priority up to 5. Example: ConcurentDownloads(3) adds
        /// indices 8, 9 and 10, the default 0 counts priorities 0 to 5, and any priority above 5
        /// returns 0.
        /// </summary>
        public static int ConcurentDownloads(int priority=0)
        {
            int cnt = 0;
            for (int i = totalPriorities - 1; i >= priority - minPriority; i--)
                cnt += concurrentDownloads[i];
            return cnt;
        }

        public static string ApiHostNoCf = "direct.primary.example";
        /// <summary>
        /// DetectReachableHostIe probes each host over http and then https, giving indices 0/1 for
        /// the first host, 2/3 for the second and 4/5 for ApiHostNoCf; Storage.apiHostIdx is set to
        /// one of these.
        /// </summary>
        public static string[] allApiHosts = new string[] { "api.primary.example", "api.mirror.example", ApiHostNoCf };

        /// <summary>
        /// Written by DetectReachableHostIe; IsInternetReachable also picks the message text in
        /// ShowFailedCheckNetworkMessage.
        /// </summary>
        public static bool IsInternetReachable = false;
        public static bool IsCFHttpsReachable = false;
        public static bool IsNOCFhttpReachable = false;
        public static bool IsNOCFhttpsReachable = false;
        public static bool IsRuServerReachable = false;
        public static bool IsOnlyHTTPSReachable = false;
        public static bool IsHTTPSReachable = false;
        public static bool IsServerReachable = false;
        private static bool isHTTPReachable = false;
        private static bool isCFNotReachable = false;
        public static bool ForceUseHttps = false;
        /// <summary>
        /// Holds the last statistics dictionary built and sent by DetectReachableHostIe.
        /// </summary>
        public static Dictionary<string, object> netStatsReportDict;
        /// <summary>
        /// Host index chosen by a run with dblCheckIfRu set, kept apart from Storage.apiHostIdx.
        /// </summary>
        private static int apiHostIdxTmp = -1;

        /// <summary>
        /// Shows the failure box unless HomeScene is hidden; when onHomeSceneOnly is false it shows
        /// regardless.
        /// </summary>
        public static void DownloadFailedCheckNetworkMessage(string subhint="", bool onHomeSceneOnly=true)
        {
            if(!HomeScene.IsHidden || !onHomeSceneOnly)
                ShowFailedCheckNetworkMessage("", "", subhint);
        }

        /// <summary>
        /// Shows at most one box per tag. If a box with tagCheck is already open, callback runs at
        /// once rather than on close. An empty title falls back to the translated
        /// DownloadFailedTitle and an empty tag to "net_fail". DialogM.DestroyObj runs in both
        /// cases.
        /// </summary>
        public static void ShowFailedCheckNetworkMessage(string title, string tagCheck, string subhint = "", Action callback = null)
        {
            if (string.IsNullOrEmpty(title))
                title = Localization.Translate("DownloadFailedTitle");
            if (string.IsNullOrEmpty(tagCheck))
                tagCheck = "net_fail";
            bool isExist = false;
            List<MessageBox> msgList = MessageBox.GetInstances();
            foreach (MessageBox msg in msgList)
            {
                if (msg.tagN == tagCheck)
                {
                    isExist = true;
                    break;
                }
            }
            if (!isExist)
            {
                // The body reads CheckNetworkHint when the internet is reachable but the download
                // failed, and NoInternet otherwise.
                MessageBox.Show(
                        Localization.Translate(IsInternetReachable ? "CheckNetworkHint" : "NoInternet"),
                        Localization.Translate(title),
                        0, subhint, tag: tagCheck
                    ).SubscribeOnCloseEvent(delegate (string s)
                        {
                            callback?.Invoke();
                        });
            }
            else
                callback?.Invoke();
            DialogM.DestroyObj();
        }

        public void StartDownloadSpine(string url, Storage.BytesCallback callback)
        {
            urls = url;
        }

        /// <summary>
        /// Each Start method runs its coroutine on this instance. The coroutine finalizes and
        /// destroys the instance when it ends.
        /// </summary>
        public void StartDownloadBytes(string url, Storage.BytesCallback callback)
        {
            urls = url;
            StartCoroutine(DoDownloadBytes(url, callback));
        }

        public void StartDownloadString(string url, Action<string, string> callback)
        {
            urls = url;
            StartCoroutine(DoDownloadString(url, "", callback, false));
        }

        /// <summary>
        /// Headers are used only when the dictionary is non-empty; isWrite stores the resulting
        /// text at the local path derived from the URL that succeeded.
        /// </summary>
        public void StartDownloadStringAsZip(string urlJson, string suffix, bool isWrite, Action<string, string> callback, Dictionary<string,string> headers=null)
        {
            urls = urlJson;
            StartCoroutine(DoDownloadString(urlJson, suffix, callback, true, isWrite, headers));
        }

        public void StartDownloadTextures(string[] urls_, Texture2D[] texs, Action<Texture2D[], string[]> callback)
        {
            urls = string.Join("\n", urls_);
            StartCoroutine(DoDownloadTextures(urls_, texs, callback));
        }

        /// <summary>
        /// Returns true when this instance starts the download. It returns false when the request
        /// is merged into a running one, in which case this instance destroys itself.
        /// </summary>
        public bool StartDownloadTextureDeduped(string path, ulong ts, Storage.TextureCallback callback, int forcePrioriry = -10)
        {
            string url = ts == 0 ? Storage.GetUrlFromPath(path) : Storage.GetUrlFromPathWithFileTimestamp(path, ts);
            urls = url;
            // Merges only when the running download is at least as new. Example: running ts 200
            // and requested 150 merges. A requested 300 drops the old entry from instHash, and
            // this instance downloads while the old one continues unregistered.
            if (instHash.Contains(path))
            {
                DownloadScript inst = (DownloadScript)instHash[path];
                if (inst.fileTs >= ts)
                {
                    Dbg.Log("Deduping req to download " + path, Color.yellow);
                    // The default -10 lies outside -5..5, so the running priority stays unless a
                    // valid value is passed.
                    if (forcePrioriry >= minPriority && forcePrioriry <= maxPriority)
                        inst.SetPriority(forcePrioriry);
                    if (inst.otherCallbacks == null)
                        inst.otherCallbacks = new List<Storage.TextureCallback>();
                    inst.otherCallbacks.Add(callback);
                    // Set before DestroyInstance so this instance's destruction keeps the
                    // primary's instHash entry.
                    primaryInst = inst;
                    DestroyInstance();
                    return false;
                }
                else
                    instHash.Remove(path);
            }
            localPath = path;
            fileTs = ts;
            // Add would throw on an existing key; the branch above has already returned or removed
            // it.
            instHash.Add(path, this);
            DoDownloadTextureCo = StartCoroutine(DoDownloadTextures(new[] { url }, new Texture2D[1], (t, e) => {
                // The texture is passed only when its error slot is empty; a failed request sends
                // null to the first callback and to every merged one.
                Texture2D tex = string.IsNullOrEmpty(e[0]) ? t[0] : null;
                callback?.Invoke(tex);
                otherCallbacks?.ForEach(c => c(tex));
            }));
            return true;
        }
        public void StartDownloadAudio(string url, Storage.AudioCallback callback)
        {
            urls = url;
            // The coroutine is kept so StopDownloadingAudio can cancel it.
            DoDownloadAudioCo = StartCoroutine(DoDownloadAudio(url, callback));
        }

        /// <summary>
        /// Does nothing when no audio coroutine is running. Otherwise it stops the coroutine and
        /// destroys the instance without calling the audio callback.
        /// </summary>
        public void StopDownloadingAudio()
        {
            if (DoDownloadAudioCo != null)
            {
                StopCoroutine(DoDownloadAudioCo);
                DoDownloadAudioCo = null;
                FinalizeDownload();
            }
        }

        /// <summary>
        /// Empty errors and errors mentioning host resolution or timeouts are not sent. Any other
        /// error goes to Dbg.SendEventOnWarning with the file name, the type and the current
        /// language.
        /// </summary>
        public static void ReportWWWErrorIfNeeded(string url, string errStr, string type = "na")
        {
            if (string.IsNullOrEmpty(errStr))
                return;
            string name = Storage.GetFileName(url);
            if (errStr.Contains("resolve destination host") || errStr.Contains("Request timeout") || errStr.Contains("Gateway Timeout"))
                return;
            Dbg.SendEventOnWarning(errStr, name, type, Settings.Language, 0, 0, url, false);
        }

        /// <summary>
        /// The callback gets the bytes on success and null on any error.
        /// </summary>
        private IEnumerator DoDownloadBytes(string url, Storage.BytesCallback callback)
        {
            if (!CheckNoWaitNeededAndLock())
                yield return StartCoroutine(WaitBeforeDownload());
            Debug.Log("Downloading " + url);
            WWW www = new WWW(url);
            yield return www;
            if (string.IsNullOrEmpty(www.error))
                callback(www.bytes);
            else
            {
                ReportWWWErrorIfNeeded(url, www.error, "bytes");
                callback(null);
            }
            www?.Dispose();
            FinalizeDownload();
        }

        /// <summary>
        /// With tryZip, the first attempt fetches urlJson + ".zip" + suffix and unzips it; a
        /// request error or unzip failure retries once with the plain URL. Example: "data/a.json"
        /// with suffix "?v=3" tries "data/a.json.zip?v=3", then "data/a.json?v=3".
        /// </summary>
        private IEnumerator DoDownloadString(string urlJson, string suffix, Action<string, string> callback, bool tryZip, bool isWrite=true, Dictionary<string, string> headers = null)
        {
            if (!CheckNoWaitNeededAndLock())
                yield return StartCoroutine(WaitBeforeDownload());

            WWW www;
            while(true)
            {
                string url = urlJson + (tryZip ? ".zip" : "") + suffix;
                Dbg.Log("Downloading " + url + (tryZip ? " as ZIP" : ""));

                if (headers != null && headers.Count > 0)
                    www = new WWW(url, null, headers);
                else
                    www = new WWW(url);

                yield return www;
                if (string.IsNullOrEmpty(www.error))
                {
                    string resStr = www.text;
                    if(tryZip)
                    {
                        // The length only separates a tiny payload (under 20 bytes) from a corrupt
                        // archive in the log.
                        int zLen = www.bytes == null ? 0 : www.bytes.Length;
                        resStr = Unzipper.UnzipOneFile(www.bytes);
                        if (resStr == null)
                        {
                            Debug.Log((zLen < 20 ? "Too short Zip file (" + zLen + ")" : "Failed to unzip file") + " from " + url);
                            tryZip = false;
                            continue;
                        }
                    }
                    // The callback runs before the write, and the storage path comes from the URL
                    // that succeeded, so it includes ".zip" when the archive was used.
                    callback(resStr, string.Empty);
                    if (isWrite)
                    {
                        Storage.WriteString(Storage.GetPathFromUrl(url), resStr, false);
                    }
                }
                else
                {
                    ReportWWWErrorIfNeeded(url, www.error, tryZip ? "strZip" : "str");
                    if (tryZip)
                    {
                        tryZip = false;
                        continue;
                    }
                    // An error containing "404" yields an empty string instead of null, so callers
                    // can tell a missing file from other failures; the error text is passed in
                    // both cases.
                    callback(www.error.IndexOf("404") > -1 ? string.Empty : null, www.error);
                }
                // Reached after success or the final failure; continue only switches from the zip
                // attempt to the plain one.
                break;
            }
            www?.Dispose();
            FinalizeDownload();
        }

        /// <summary>
        /// Downloads only entries with a non-empty URL whose slot in texs is still null, so
        /// pre-filled textures are kept. Skipped entries keep a null error and successes get an
        /// empty string.
        /// </summary>
        public IEnumerator DoDownloadTextures(string[]urls, Texture2D[]texs, Action<Texture2D[], string[]> callback)
        {
            string[] errStrArr = new string[urls.Length];
            for (int i = 0; i < urls.Length; i++)
            {
                string url = urls[i];
                string path = string.IsNullOrEmpty(url) ? string.Empty : Storage.GetPathFromUrl(url);
                if (!string.IsNullOrEmpty(path) && texs[i] == null)
                {
                    // Each item takes and frees a slot on its own, so a long list can be
                    // interleaved with higher-priority requests.
                    if (!CheckNoWaitNeededAndLock())
                        yield return StartCoroutine(WaitBeforeDownload());
                    Debug.Log("Downloading " + url);
                    // Token headers are attached only when User.IsUserVELVATIX is set.
                    Dictionary<string, string> htParams = User.IsUserVELVATIX ? Backend.GetTokenHeaders() : null;
                    using (UnityWebRequest www = UnityWebRequestTexture.GetTexture(url))
                    {
                        if (htParams != null)
                            foreach (string key in htParams.Keys)
                                www.SetRequestHeader(key, htParams[key]);

                        yield return www.SendWebRequest();
                        // Released right after the response, so waiting requests can start while
                        // this one decodes and saves.
                        ReleaseLock();
                        if (www.result == UnityWebRequest.Result.Success)
                        {
                            Texture2D tex = DownloadHandlerTexture.GetContent(www);
                            // A texture rejected by Storage.IsTextureNotValid is not stored, yet
                            // its error stays empty. The raw downloaded bytes, not a re-encoding,
                            // are cached at path.
                            if (tex!=null && !Storage.IsTextureNotValid(tex, "DoDownloadTexture", url))
                            {
                                texs[i] = tex;
                                texs[i].name = "web";
                                if(!string.IsNullOrEmpty(path))
                                    Storage.WriteBytes(path, www.downloadHandler.data);
                            }
                            errStrArr[i] = string.Empty;
                        }
                        else
                        {
                            ReportWWWErrorIfNeeded(url, www.error, "texture");
                            errStrArr[i] = www.error;
                            if (!string.IsNullOrEmpty(www.downloadHandler.error))
                                errStrArr[i] += ": " + www.downloadHandler.error;
                            // When neither error string is set, the result enum name is used, so a
                            // failed entry always carries a non-null error.
                            if (errStrArr[i]==null)
                                errStrArr[i] = www.result.ToString();
                        }
                    }
                }
            }
            // Every slot still null after the loop, failed or skipped, gets a 1×1 texture whose
            // pixel is new Color() with all components zero. Callers therefore never receive null
            // entries.
            for(int i=0;i<texs.Length;i++)
                if (texs[i] == null)
                {
                    texs[i] = new Texture2D(1,1);
                    texs[i].SetPixel(0, 0, new Color());
                }
            // FinalizeDownload destroys this instance even when DoDownloadTextures is started from
            // outside the Start methods.
            callback(texs, errStrArr);
            FinalizeDownload();
        }

        /// <summary>
        /// Hard deadline that counts down by frame deltaTime until zero or StopDnldTexture. It then
        /// reports null, stops the texture coroutine and finalizes. When StopDnldTexture ended it,
        /// localPath is added once to LessonIconController.iconOptimResolutionDnld.
        /// </summary>
        private IEnumerator CheckDnldTimeMaxIe(float time, Storage.TextureCallback callbackTex)
        {
            while (time > 0 && !doStopDnldMaxTimer)
            {
                time -= Time.deltaTime;
                yield return null;
            }
            if (doStopDnldMaxTimer && !LessonIconController.iconOptimResolutionDnld.Contains(localPath))
                LessonIconController.iconOptimResolutionDnld.Add(localPath);
            if (callbackTex != null)
                callbackTex(null);
            if (DoDownloadTextureCo != null)
            {
                StopCoroutine(DoDownloadTextureCo);
                DoDownloadTextureCo = null;
            }
            FinalizeDownload();
            CheckDnldTimeMaxCo = null;
        }

        public bool DoStopDnldMaxTimer
        {
            get
            {
                return doStopDnldMaxTimer;
            }
        }

       

        /// <summary>
        /// Only raises the flag; a running CheckDnldTimeMaxIe ends the download on its next frame.
        /// </summary>
        public void StopDnldTexture()
        {
            doStopDnldMaxTimer = true;
        }
        
        /// <summary>
        /// Soft deadline: after time seconds it sets the global low-res flag. When forceOptResIcon
        /// is false it also abandons the download with a null callback; when it is set, the
        /// download keeps running.
        /// </summary>
        private IEnumerator CheckDnldTimeIe(float time, Storage.TextureCallback callbackTex)
        {
            yield return new WaitForSeconds(time);
            isNeedLowRes = true;
            if (!forceOptResIcon)
            {
                if (callbackTex != null)
                    callbackTex(null);
                if (DoDownloadTextureCo != null)
                {
                    StopCoroutine(DoDownloadTextureCo);
                    DoDownloadTextureCo = null;
                }
                FinalizeDownload();
            }
            CheckDnldTimeCo = null;
        }

        public bool Downloading
        {
            get
            {
                return downloading;
            }
        }

        /// <summary>
        /// Swaps the path segment after the last "/raster/". Example: ".../img/raster/512/a.png"
        /// with "256" returns ".../img/raster/256/a.png" and outputs "512". The URL must contain
        /// "/raster/" followed later by '/', otherwise the bounds are wrong and Substring can throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static string ReplaceResolution(string url, string resolutionStr, out string curResolutionStr)
        {
            string patternS = "/raster/";
            int start = url.LastIndexOf(patternS) + patternS.Length;
            int end = url.IndexOf('/', start);
            string urlStart = url.Substring(0, start);
            string urlEnd = url.Substring(end);
            curResolutionStr = url.Substring(start, end - start);
            return urlStart + resolutionStr + urlEnd;
        }

        private IEnumerator DoDownloadAudio(string url, Storage.AudioCallback callback)
        {
            bool shouldStream = url.IndexOf("file://") == -1;
            if (shouldStream && !CheckNoWaitNeededAndLock())
                yield return StartCoroutine(WaitBeforeDownload());

            if (CyvibexController.isWebGl)
            {// Для WebGL аудио грузится не как клип, а как внешний источник! Стрим определяется браузером автоматически.
                StreamingAudioSourceInterop srcInterop = new StreamingAudioSourceInterop(
                    url, CyvibexController.soundControl.gameObject);
                // Waits one frame at a time, with no limit, until the browser reports the source
                // playable.
                while (!srcInterop.isCanPlay)
                    yield return null;
                callback(srcInterop);
            }
            else
            {
                if (url.Contains("http"))
                {
                    Debug.Log("Downloading " + url + " as a " + (shouldStream ? "stream." : "file."));
                }
                WWW www = new WWW(url);
                yield return www;
                int i = 0;
                // After the WWW yield, polls every 0.1 s, at most 777 times (about 78 s) for
                // remote URLs or 100 times (about 10 s) for local files.
                while (!www.isDone && string.IsNullOrEmpty(www.error) && i++ < (shouldStream ? 777 : 100))
                    yield return new WaitForSeconds(0.1f);

                if (string.IsNullOrEmpty(www.error) && www.isDone)
                {
                    // The clip type comes from the last three characters: "ogg" selects OGGVORBIS
                    // and anything else, including a query string after the extension, selects
                    // MPEG.
                    bool isOgg = url.Substring(url.Length - 3) == "ogg";
                    AudioClip audioClip = www.GetAudioClip(false, shouldStream, isOgg ? AudioType.OGGVORBIS : AudioType.MPEG);
                    if (audioClip == null)
                    {
                        callback(null);
                        Debug.LogWarning("Failed to load  audioClip = null!");
                    }
                    else
                    {
                        // Reuses counter i from the previous loop, so both waits share one budget
                        // of 777 or 100 steps.
                        while (audioClip.loadState == AudioDataLoadState.Loading && i++ < (shouldStream ? 777 : 100))
                            yield return new WaitForSeconds(0.05f);
                        if (audioClip.loadState != AudioDataLoadState.Loaded)
                        {
                            Debug.Log("Failed to load audio clip - state=" + audioClip.loadState + "; timeout=" +
                                (i * 0.1f) + "sec.");
                            callback(null);
                        }
                        else
                        {
                            // Wraps the clip in the same type as the WebGL branch, so callers get
                            // one result type on every platform.
                            StreamingAudioSourceInterop srcInterop = new StreamingAudioSourceInterop(
                                url, CyvibexController.soundControl.gameObject);
                            srcInterop.clip = audioClip;
                            callback(srcInterop);
                        }
                    }

                }
                else
                {
                    ReportWWWErrorIfNeeded(url, www.error, "audio, TO=" + i);
                    // Shows the network message only for remote URLs; a failed local file just
                    // returns null.
                    if (shouldStream)
                        DownloadFailedCheckNetworkMessage("Audio download error");
                    callback(null);
                }
                www?.Dispose();
            }

            // The coroutine handle is cleared after FinalizeDownload, so StopDownloadingAudio then
            // does nothing.
            FinalizeDownload();
            DoDownloadAudioCo = null;
        }

        /// <summary>
        /// Allows one probe at a time. While DetectReachableHostCo is set, including the 2 seconds
        /// after a probe ends, callers get an empty string at once. The probe runs on mainScript
        /// because a static method has no instance to host it.
        /// </summary>
        public static void DetectReachableHost(Action<string> callback)
        {
            if (DetectReachableHostCo == null)
                DetectReachableHostCo = CyvibexController.mainScript.StartCoroutine(DetectReachableHostIe((string addJsonStr) => { callback?.Invoke(addJsonStr); }, false));
            else
                callback?.Invoke(string.Empty);
        }

        private static Coroutine DetectReachableHostCo = null;
        
        /// <summary>
        /// Starts 8 pings and 6 test downloads of the zipped additional-data JSON, then polls every
        /// 0.015 s until all are done, 7 s of real time pass or 466 polls run. The first valid
        /// answer from index 0 or 1 selects that host and fires the callback early with its JSON.
        /// After the loop the flags are recomputed from respTime, apiHostIdx may move to a faster
        /// host, and the results are logged and sent as a netStats event.
        /// </summary>
        private static IEnumerator DetectReachableHostIe(Action<string> callback, bool dblCheckIfRu)
        {
            string addJsonStrFromRu = string.Empty;
            string addJsonStrFromNet = string.Empty;
            string addJsonStrFromOrg = string.Empty;
            bool isHostSelected = false;
            bool wasCallback = false;
            apiHostIdxTmp = -1;
            Dbg.Log("=> Starting DetectReachableHostIe");
            const string CF_IP1 = "203.0.113.1";
            const string CF_IP2 = "203.0.113.2";
            const string DO_IP1 = "203.0.113.3";
            const string DO_IP2 = "203.0.113.4";
            List<string> pingHosts = new List<string>(new string[] { CF_IP1, CF_IP2, DO_IP1, DO_IP2,
                "8.8.8.8", "208.67.222.222",
                "114.114.114.114", "77.88.8.8" });

            // Built in http/https pairs per host, so apiProto[i] and apiHosts[i] describe index i.
            List<string> apiHosts = new List<string>();
            List<string> apiProto = new List<string>();
            for(int i=0;i<allApiHosts.Length;i++)
            {
                apiProto.Add("http");
                apiHosts.Add(allApiHosts[i]);
                apiProto.Add("https");
                apiHosts.Add(allApiHosts[i]);
            }

            List<Ping> pingInst = new List<Ping>();
            List<int> pingTime = new List<int>();
            List<bool> pingHandled = new List<bool>();
            // respTime holds -1 while pending, 0 when finished but failed or invalid, and
            // milliseconds for a valid answer. Later checks use > 0, so a valid answer rounded to
            // 0 counts as failed.
            List<int> respTime = new List<int>();
            foreach (string h in pingHosts)
            {
                pingInst.Add(new Ping(h));
                pingTime.Add(-1);
                pingHandled.Add(false);
            }

            string path = Storage.GetAddDataJsonPath() + ".zip";
            List<WWW> wwwInst = new List<WWW>();
            for (int i = 0; i < apiHosts.Count; i++)
            {
                // Timestamp suffix 0 is appended to every test URL.
                string url = Storage.GetUrlFromPath(path, apiProto[i], apiHosts[i]) + Storage.GetUrlSuffixForTimestamp(0);
                Debug.Log("Try downloading " + url);
                wwwInst.Add(new WWW(url));
                respTime.Add(-1);
            }
            string warnStr = "";

            WaitForSeconds waitTime = new WaitForSeconds(0.015f);
            int receivedPings = 0;
            int finishedPings = 0;
            int receivedResp = 0;
            
            float startTime = Time.realtimeSinceStartup;
            int numUpdateCalls = 0;
            float dTimeSum = 0;
            for (numUpdateCalls = 0; numUpdateCalls < 466; numUpdateCalls++)
            {
                float frameTime = Time.realtimeSinceStartup;
                yield return waitTime;
                // Half the last wait, capped at 0.5 s, is subtracted from the elapsed time to
                // estimate polling delay. Example: a 40 ms wait gives dTime 20 ms, and an answer
                // seen 520 ms after start gives respTime 500.
                float dTime = Mathf.Min((Time.realtimeSinceStartup - frameTime) / 2f, 0.5f);
                dTimeSum+= dTime;
                for (int i = 0; i < pingInst.Count; i++)
                {
                    Ping p = pingInst[i];
                    if (p.isDone && !pingHandled[i])
                    {
                        pingHandled[i] = true;
                        finishedPings++;
                        // A negative ping time means no reply: the ping counts as finished but not
                        // received, and pingTime stays -1.
                        if (p.time >= 0)
                        {
                            pingTime[i] = p.time;
                            receivedPings++;
                        }
                    }
                }
                float curTime = Time.realtimeSinceStartup;
                for (int i=0;i< wwwInst.Count;i++)
                {
                    WWW www = wwwInst[i];
                    if (www.isDone && respTime[i] < 0)
                    {
                        respTime[i] = 0;
                        // An answer is valid only if it unzips to at least 2 characters containing
                        // "taps_to_share_coloring". Anything else is logged and leaves respTime at
                        // 0.
                        if (string.IsNullOrEmpty(www.error) && www.bytes != null && www.bytes.Length > 0)
                        {
                            string addJsonStr = Unzipper.UnzipOneFile(www.bytes);
                            if (addJsonStr == null || addJsonStr.Length < 2)
                            {
                                string s = "Failed to unzip file from " + apiProto[i] + "://" + apiHosts[i] + "; zipLen=" + www.bytes.Length;
                                warnStr += s + "\n";
                                Debug.Log("=> " + s);
                                
                            }
                            else if (!addJsonStr.Contains("taps_to_share_coloring"))
                            {
                                string s = "Fake file returned from " + apiProto[i] + "://" + apiHosts[i] + "; zipLen=" + www.bytes.Length + " txtLen=" + addJsonStr.Length;
                                warnStr += s + "\n";
                                Debug.Log("=> " + s);
                                
                            }
                            else
                            {
                                respTime[i] = Mathf.RoundToInt(Mathf.Max(0f, (curTime - startTime - dTime) * 1000f));
                                // Entered for the first valid answer, and for later ones while no
                                // index 0 or 1 has answered. The first answer resets the derived
                                // flags and marks isCFNotReachable until index 0 or 1 arrives.
                                if (receivedResp == 0 || isCFNotReachable)
                                { // first one deciedes if net is connected, other two decides what proto to use and if use RU-apisite
                                    IsInternetReachable = true;
                                    IsServerReachable = true;
                                    if (receivedResp == 0)
                                    {
                                        isCFNotReachable = true;
                                        IsCFHttpsReachable = false;
                                        IsRuServerReachable = false;
                                        IsOnlyHTTPSReachable = false;
                                        isHTTPReachable = false;
                                    }
                                    // Only the first index 0 or 1 answer selects the host and
                                    // fires the callback; a later one from 0 or 1 is kept in
                                    // addJsonStrFromOrg.
                                    if (i == 0 || i == 1)
                                    {
                                        isCFNotReachable = false;
                                        if (i == 0)
                                        {
                                            isHTTPReachable = true;
                                            IsOnlyHTTPSReachable = false;
                                        }
                                        else if (i == 1)
                                        {
                                            IsHTTPSReachable = true;
                                            IsCFHttpsReachable = true;
                                            if (!isHTTPReachable)
                                                IsOnlyHTTPSReachable = true;
                                        }
                                        if (!isHostSelected)
                                        {
                                            Dbg.Log("=> Additional_data callback!!! url = " + apiProto[i] + "://" + apiHosts[i] + "  respTime = " + respTime[i], Color.green, false);
                                            Dbg.Log("=> Results on callback inet=" + IsInternetReachable + " srv=" + IsServerReachable + " noCF=" + isCFNotReachable, Color.green, false);
                                            // A first-host answer slower than 1000 ms switches to
                                            // low resolution.
                                            if (respTime[i] > 1000)
                                                isNeedLowRes = true;
                                            Storage.apiHostIdx = i;
                                            isHostSelected = true;
                                            if (callback != null && !wasCallback)
                                            {
                                                callback(addJsonStr);
                                                wasCallback = true;
                                            }
                                        }
                                        else
                                        {
                                            addJsonStrFromOrg = addJsonStr;
                                        }
                                    }
                                    else if (i == 2 || i == 3)
                                    {
                                        addJsonStrFromRu = addJsonStr;
                                    }
                                    else if (i == 4 || i == 5)
                                    {
                                        addJsonStrFromNet = addJsonStr;
                                    }
                                }
                                // Counts only valid answers, so the early break needs all six
                                // hosts valid; otherwise the loop runs to the 7-second or 466-poll
                                // limit.
                                receivedResp++;
                            }
                        }
                        else if (!string.IsNullOrEmpty(www.error))
                        {
                            string s = "Failed download " + apiProto[i] + "://" + apiHosts[i] + "; error: " + www.error;
                            warnStr += s + "\n";
                            Debug.Log("=> " + s);
                        }
                    }
                }
                if ((finishedPings >= pingInst.Count && receivedResp >= wwwInst.Count) || curTime - startTime > 7) break;
            }
            if (isCFNotReachable)
            {
                IsCFHttpsReachable = false;
                IsRuServerReachable = false;
                IsOnlyHTTPSReachable = false;
                isHTTPReachable = false;
            }
            // True when no ping replied but some server did.
            bool onlyLocalNetwork = (receivedPings <= 0 && receivedResp > 0);
            IsInternetReachable = (receivedPings > 0 || receivedResp > 0);
            IsServerReachable = IsInternetReachable && receivedResp > 0;
            IsCFHttpsReachable = respTime[1] > 0;
            IsNOCFhttpReachable = respTime[4] > 0;
            IsNOCFhttpsReachable = respTime[5] > 0;
            // True when the server answered but neither index 0 nor index 1 gave a valid response.
            isCFNotReachable = IsServerReachable && respTime[0] <= 0 && !(respTime[1] > 0);
            // Another host is faster when it answers in under half the time of index 0 (http) or
            // index 1 (https). Example: respTime[0]=400 and respTime[2]=150 gives 200 > 150, so it
            // is faster. A failed index 0 or 1 (≤ 0) never makes another host faster here.
            bool isOtherFaster = !isCFNotReachable && ((respTime[2] > 0 && respTime[0] * 0.5f > respTime[2])
                                    || (respTime[3] > 0 && respTime[1] * 0.5f > respTime[3]))
                                    || (respTime[4] > 0 && respTime[0] * 0.5f > respTime[4])
                                    || (respTime[5] > 0 && respTime[1] * 0.5f > respTime[5]);
            if (IsServerReachable && (isCFNotReachable || isOtherFaster))
            { // ApiHost = Fatest host (respTime). hostIdx==0/1 is default
                string addJsonStr = string.Empty;
                bool isRuSelected = false;
                // The second host is considered only with no user code and developer mode off.
                if (string.IsNullOrEmpty(Settings.UserCode) && !Settings.DeveloperMode)
                {
                    // Needs a valid second-host answer, a reply from ping index 7 or
                    // onlyLocalNetwork, and a time under half of ApiHostNoCf on the same protocol.
                    // Because a negative or zero respTime[4]/[5] fails the comparison, that direct
                    // host must also have answered.
                    if ((respTime[2] > 0 || respTime[3] > 0) && (pingTime[7]>=0 || onlyLocalNetwork)
                        && ((respTime[2] > 0 && respTime[2] < respTime[4] * 0.5f) || (respTime[3] > 0 && respTime[3] < respTime[5] * 0.5f)))
                    {  // You are not under NAT-server - ru-server is fast
                        // Picks http when respTime[2] is valid and respTime[2]*1.3 is below
                        // respTime[3]. Example: 100 and 200 give 130 < 200, so index 2; 180 and
                        // 200 give 234, so index 3.
                        apiHostIdxTmp = respTime[2] > 0 && respTime[2] * 1.3f < respTime[3] ? 2 : 3;
                        // In double-check mode only apiHostIdxTmp is recorded, and the callback
                        // gets an empty string instead of JSON.
                        if (!dblCheckIfRu)
                        {
                            Storage.apiHostIdx = apiHostIdxTmp;
                            Dbg.Log("==> New selected: url = " + apiProto[Storage.apiHostIdx] + "://" + apiHosts[Storage.apiHostIdx] + "  respTime = " + respTime[Storage.apiHostIdx], Color.green, false);
                        }
                        // Prefers JSON from a second index 0/1 answer, else the second host's
                        // JSON.
                        addJsonStr = string.IsNullOrEmpty(addJsonStrFromOrg) ? addJsonStrFromRu : addJsonStrFromOrg;
                        IsRuServerReachable = true;
                        isHTTPReachable = respTime[2] > 0;
                        IsHTTPSReachable = respTime[3] > 0;
                        if (dblCheckIfRu && callback != null)
                        {
                            Dbg.Log("==> Callback for dblCheck " + apiProto[apiHostIdxTmp] + "://" + apiHosts[apiHostIdxTmp], Color.green, false);
                            callback(string.Empty);
                            wasCallback = true;
                        }
                        isRuSelected = true;
                    }
                }
                if (!isRuSelected)
                {
                    if (respTime[4] > 0 || respTime[5] > 0)
                    { // You are under NAT-server -> use no-cf direct apiHost as fastest 
                        // Chooses between 4 and 5 with the same 1.3 rule, e.g. 300 vs 500 gives
                        // 390 < 500, so index 4.
                        Storage.apiHostIdx = respTime[4] > 0 && respTime[4] * 1.3f < respTime[5] ? 4 : 5;
                        addJsonStr = addJsonStrFromNet;
                        isHTTPReachable = respTime[4] > 0;
                        IsHTTPSReachable = respTime[5] > 0;
                        Dbg.Log("==> New selected: url = " + apiProto[Storage.apiHostIdx] + "://" + apiHosts[Storage.apiHostIdx] + "  respTime = " + respTime[Storage.apiHostIdx], Color.green, false);
                    }
                    else
                        Storage.apiHostIdx = (respTime[0] > 0 && respTime[0] * 1.3f < respTime[1] ? 0 : 1);// check if cf host or apihost is faster. default = apihost
                }
                // Recomputed from the protocol flags set by whichever branch ran.
                IsOnlyHTTPSReachable = !isHTTPReachable && IsHTTPSReachable;
                isHostSelected = true;
                // Fires only when the chosen branch kept JSON and no callback has run yet;
                // otherwise the final empty-string callback covers it.
                if (callback != null && !string.IsNullOrEmpty(addJsonStr) && !wasCallback)
                {
                    Dbg.Log("==> New selected on callback: url = " + apiProto[Storage.apiHostIdx] + "://" + apiHosts[Storage.apiHostIdx] + "  respTime = " + respTime[Storage.apiHostIdx], Color.green, false);
                    Dbg.Log("==> Results on callback inet=" + IsInternetReachable + " srv=" + IsServerReachable +
                     " noCF=" + isCFNotReachable + " onlyHttps=" + IsOnlyHTTPSReachable, Color.green, false);
                    callback(addJsonStr);
                    wasCallback = true;
                }
            }
            if(!IsServerReachable)
                isNeedLowRes = true;
            // No host was picked early or late: the flags come from any valid answer and index 0
            // is used.
            if (!isHostSelected)
            { // you want to use CF,but CF is not reached. http-api-host is preffered
                IsRuServerReachable = IsServerReachable && (respTime[2] > 0 || respTime[3] > 0) && (pingTime[7]>=0 || onlyLocalNetwork) ;
                isHTTPReachable = IsServerReachable && (respTime[0] > 0 || respTime[2] > 0 || respTime[4] > 0);
                IsHTTPSReachable = IsServerReachable && (respTime[1] > 0 || respTime[3] > 0 || respTime[5] > 0);
                IsOnlyHTTPSReachable = !isHTTPReachable && IsHTTPSReachable;
                Storage.apiHostIdx = 0;
            }
            // Guarantees a callback even when no valid answer arrived, with an empty string.
            if (callback != null && !wasCallback)
            { // default callback if selection is still not initiated
                callback(string.Empty);
            }
            string logStr = "Pings:";
            for (int i=0;i<pingInst.Count;i++)
                logStr += "  [" + pingHosts[i] + "]=" + pingTime[i];
            Dbg.Log("=> " + logStr);
            logStr = "Responses:";
            // Steps by two so each entry logs the http/https pair of one host.
            for (int i = 0; i < wwwInst.Count; i+=2)
                logStr += " [" + apiProto[i] + "://" + apiHosts[i] + "]=" + respTime[i] + "/" + respTime[i + 1];
            Dbg.Log("=> " + logStr, Color.green, false);
            Dbg.Log("=> Results on end DetectReachableHostIe: inet=" + IsInternetReachable + " srv=" + IsServerReachable
                + " noCF=" + isCFNotReachable + " Ru=" + IsRuServerReachable + " onlyHttps=" + IsOnlyHTTPSReachable);
            Dictionary<string, object> netStatsDict = new Dictionary<string, object>();
            netStatsDict.Add("inetReachable", IsInternetReachable ? "true" : "false");
            netStatsDict.Add("srvReachable", IsServerReachable ? "true" : "false");
            netStatsDict.Add("cfNotReachable", isCFNotReachable ? "true" : "false");
            netStatsDict.Add("onlyHttps", IsOnlyHTTPSReachable ? "true" : "false");
            for (int i = 0; i < pingHosts.Count; i++)
                netStatsDict.Add(pingHosts[i], pingTime[i].ToString());
            // Keys are "protocol:host"; the guard keeps Add from throwing if allApiHosts repeats a
            // host.
            for (int i = 0; i < apiHosts.Count; i++)
                if (!netStatsDict.ContainsKey(apiProto[i] + ":" + apiHosts[i]))
                    netStatsDict.Add(apiProto[i] + ":" + apiHosts[i], respTime[i].ToString());
            netStatsReportDict = netStatsDict;
            Main.SendEvent("netStats", netStatsDict);

            // The 2-second delay keeps DetectReachableHostCo set, so calls right after a probe get
            // an immediate empty result instead of starting a new probe.
            if (!dblCheckIfRu)
                yield return new WaitForSeconds(2);
            DetectReachableHostCo = null;
        }


    }
}
