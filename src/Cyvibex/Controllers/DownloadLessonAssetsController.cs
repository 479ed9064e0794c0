/*
 * Downloads a lesson's assets and unpacks them into local storage: the lesson JSON, an optional
 * alphabet JSON and images zip, the user's saved result JSON and images, and then the asset zips
 * or individual missing files, while reporting progress to lesson icons and analytics. Each
 * download runs on its own GameObject under tempObj. InitializeDownload registers a job in a
 * static registry keyed by GetHashForAsset, and Init starts DoDownloadAndRetry, which runs
 * DoDownload two or three times until it succeeds or is cancelled. GetFromWWW, DownloadAndUnzip
 * and DownloadFilesList share the www request, the size counters and the failure flags, and Update
 * turns those counters into a percentage and a stall timeout. Static members pause jobs by
 * priority, cancel them, run system lessons in sequence and throttle a queue of home-screen
 * lessons; success, failure and cancel all end in Deinit.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using Firebase.Extensions;

using Cyvibex.Scenes;
using Cyvibex.Utils;
using Cyvibex.IO;
using Cyvibex.Common;
using Cyvibex.Models;
using Cyvibex.Models.Results;
using Cyvibex.L10n;
using Cyvibex.Handlers;

namespace Cyvibex.Controllers
{
    public class DownloadLessonAssetsController : CyvibexController
    {
        /// <summary>
        /// Fraction from 0 to 1, recomputed in Update as downloaded4progress / totalSize and forced
        /// to 1 on success; UpdateTimeout picks its timeout tier from it and SendAnEvent reports it
        /// as a percentage.
        /// </summary>
        float totalProgress;

        public string forDebugStr = "";

        /// <summary>
        /// largestTotalSize (50 MiB) is the provisional totalSize until the JSON gives the real zip
        /// sizes; largestJsonSize (200 KiB) is the assumed size of any JSON or individually fetched
        /// file while it downloads, so the bar can move before its real length is known.
        /// </summary>
        const long
            largestTotalSize = 50 * 1048576,
            largestJsonSize = 200 * 1024;

        long currentSize;
        /// <summary>
        /// downloadedSize sums real byte counts (bytesDownloaded or string length), while
        /// downloadedSize4Progress sums the estimated currentSize values, so it stays on the same
        /// scale as totalSize.
        /// </summary>
        long downloadedSize, downloadedSize4Progress;                    // downloadedSize4Progress means downloadedSize with expired zips to estimate progress bar
        /// <summary>
        /// Worked example: with the 1600 baseline, one 200 KiB JSON estimate and 3,000,000 bytes of
        /// zips still needing update, totalSize becomes 1600 + 204800 + 3000000 = 3206400.
        /// </summary>
        long totalSize; // this is initially set to maximum possible size, and then adjusted to correspond sum of all relevant zip sizes

        Lesson lesson;

        /// <summary>
        /// The request in flight, shared by GetFromWWW, DoDownload, the zip and file helpers,
        /// StopDownload and Update; each helper waits for its request before the next one is
        /// created.
        /// </summary>
        WWW www;
        /// <summary>
        /// downloadCancelled is set by StopDownload and checked after every yield; downloadPaused
        /// (pause level above 0) holds loops before a file starts; downloadPausedWithCancelWWW
        /// (level above 1) lets GetFromWWW drop and restart a request; wwwInProgress is true while
        /// a request or a callback is outstanding.
        /// </summary>
        bool
            downloadCancelled,
            downloadPaused,
            downloadPausedWithCancelWWW,
            wwwInProgress;

        /// <summary>
        /// loadStart and loadStartInFocus are taken once the wait for lesson one ends;
        /// timeSpentInPause is subtracted from the in-focus time in events; prevProgress and
        /// progressUpdatedLastTime drive the stall timeout.
        /// </summary>
        float
            loadStart,
            loadStartInFocus,
            timeSpentInPause,
            timeSpentWaiting4L1,
            prevProgress,
            progressUpdatedLastTime;
        /// <summary>
        /// Seconds until the next periodic progress event; it doubles after each event, so events
        /// come about 17, 51 and 119 seconds after the first reference time.
        /// </summary>
        float progressReportingFrequency = 17f;

        bool isBackground;
        bool isUpdate;

        /// <summary>
        /// Set by InitializeDownload before Init; GetIconController uses it when it shows the same
        /// lesson number and language.
        /// </summary>
        public LessonIconController customIconController;
        LessonIconController[] iconControllers;

        /// <summary>
        /// True while this controller fetches the alphabet zip; other controllers of the same
        /// language read it through isAlphabetDownloadingForLanguage and skip their own alphabet
        /// download.
        /// </summary>
        bool isAlphabetDownloading;
        bool isImgResultsDownloading;
        /// <summary>
        /// Counts of files started and finished across all attempts, reported as filesStarted and
        /// filesFinished.
        /// </summary>
        int
            filesStartedCount,
            filesFinishedCount;
        /// <summary>
        /// Longest gap between Update calls, in seconds, reported in milliseconds as
        /// maxFrameTime_ms.
        /// </summary>
        float
            maxIntervalBetweenUpdates = 0.0f,
            prevUpdateTime;
        int
            updateFrames;
        float
            prevProgressUpdateTime = 0.0f;

        /// <summary>
        /// Byte totals for analytics, reset at the start of each DoDownload attempt; images and
        /// localized audio zips get their own totals, and individual files plus the result JSON
        /// count as files.
        /// </summary>
        long totalDownloadedBytes, totalDownloadedImagesBytes, totalDownloadedAudioLocBytes, totalDownloadedFilesBytes;
        /// <summary>
        /// Created once per DoDownloadAndRetry; its result flag is read right after each
        /// UnzipAsync.
        /// </summary>
        Unzipper unzipper;
        /// <summary>
        /// failureReason holds "good" while a DoDownload attempt has not failed; any other value
        /// becomes part of the failure message. failureHttpError is sent with every event when
        /// non-empty.
        /// </summary>
        string
            failureReason,
            failureHttpError = "";
        /// <summary>
        /// Reset at the start of each DownloadAndUnzip and DownloadFilesList call, so it describes
        /// the last such call.
        /// </summary>
        bool
            downloadOrUnzipFailed = false;
        bool lowMemoryWarning = false;
        Alphabet alphabet;

        /// <summary>
        /// Remote paths of the user's result images; filled by the result JSON parse or taken from
        /// LessonResult.lessonImgsList, then downloaded after the zips' sizes are known.
        /// </summary>
        string[] imgsPathsRemoteResult;

        // tries with alternative sources
        int
            retryCount;
        /// <summary>
        /// shouldRetry makes DoDownloadAndRetry run another attempt. mayNeedNewerJson is set when a
        /// zip's Last-Modified is skewed or primary files stay missing; the next DoDownload then
        /// adds retryCount to the JSON timestamp, so its URL differs.
        /// </summary>
        bool
            shouldRetry,
            mayNeedNewerJson;

        /// <summary>
        /// Short cause of the pending retry, logged at the start of the next attempt.
        /// </summary>
        string retryReason;

        /// <summary>
        /// Set by InitializeDownload; adds 1 to the JSON timestamp when mayNeedNewerJson is not
        /// set.
        /// </summary>
        bool forceNewerJson;

        // Stats about individual files, if there are any
        int
            individualFiles_Missing,
            individualFiles_Downloaded;
        /// <summary>
        /// File names of every individually requested file; SendAnEvent reports the first five.
        /// </summary>
        List<string> individualFiles_List;

        // Stats that say how many last Mod Timetamps are skewed by over X seconds
        int lastModTimeIncorrect = 0;

        /// <summary>
        /// When true, GetFromWWW forces one cancel-and-restart once progress passes 10% and logs
        /// progress every 25 polls.
        /// </summary>
        bool runTests = false;

        float startTime;

        /// <summary>
        /// Invoked with (number, language, true, seconds) by DownloadFinished, or with (number,
        /// language, false, -1) by StopDownload.
        /// </summary>
        Action<int, string, bool, float> OnFinished;

        // priorities
        public const int MaxPriority = 3;
        /// <summary>
        /// Priorities range from 3 down to -3. RefreshPauseStateForAllControllers gives each job
        /// the pause level (highest priority in the registry minus its own), so a system scene at
        /// -1 pauses while a lesson at 0 runs.
        /// </summary>
        public const int MinPriority = -MaxPriority;
        public const int LessonPriority = 0;
        public const int SystemScenesPriority = -1;
        public const int MusicScenePriority = SystemScenesPriority - 1;




        /// <summary>
        /// Updates the progress bar and checks for timeout
        /// </summary>
        void Update()
        {
            // Nothing is measured before DoDownload sets totalSize or after cancellation.
            if (!downloadCancelled && totalSize > 0) {
                long downloaded = (long)((www == null || www.progress < 0 ? 0 : www.progress) * currentSize);
                totalDownloadedBytes = downloaded + downloadedSize;
                long downloaded4progress = downloaded + downloadedSize4Progress;
                // Progress past 97% of totalSize is compressed to a fifth. Example: totalSize
                // 1,000,000 and estimate 1,020,000 give 970,000 + 50,000 × 0.2 = 980,000, which is
                // 98%, so estimates that overshoot totalSize do not fill the bar early.
                float totalSizeReachedFor97 = totalSize * 0.97f;
                if (downloaded4progress > totalSizeReachedFor97) {
                    downloaded4progress = (long)(totalSizeReachedFor97 + (downloaded4progress - totalSizeReachedFor97) * 0.2f);
                }
                totalProgress = (float)downloaded4progress / totalSize;
                float progress = totalProgress * 100;
                // Clamped to 0..100 because the estimates can exceed totalSize.
                if (progress > 100.0) progress = 100;
                if (progress < 0.0) progress = 0;

                // measure the frame time, first count when the frame was actually shown
                updateFrames++;
                // Real time is used so the frame gap and the pause time are measured in wall-clock
                // seconds.
                float realtimeSinceStartup = Time.realtimeSinceStartup;
                float prevFrameTime = realtimeSinceStartup - prevUpdateTime;
                prevUpdateTime = realtimeSinceStartup;
				
                if (maxIntervalBetweenUpdates < prevFrameTime) {
                    maxIntervalBetweenUpdates = prevFrameTime;
                }

                // Time is counted as paused when no request is running and the job is paused;
                // SendAnEvent subtracts it from the in-focus wait time.
                if (!wwwInProgress && downloadPaused) {
                    timeSpentInPause += prevFrameTime;
                }

                // report the downloading progress with growing intervals
                if (realtimeSinceStartup - prevProgressUpdateTime > progressReportingFrequency) {
                    // Doubling the interval keeps long downloads from sending many periodic
                    // events.
                    progressReportingFrequency *= 2;
                    prevProgressUpdateTime = realtimeSinceStartup;
                    SendAnEvent("assetsDownloadProgress", "progress");
                }

                // The percentage goes to the icons first, then to the stall check, which may end
                // the download through DownloadFailed.
                UpdateProgress(progress);
                UpdateTimeout(progress);
            }
        }

        /// <summary>
        /// Checks if a download controller is already instantiated for the specific lesson number
        /// </summary>
        static public DownloadLessonAssetsController GetForLessonNumber(Lesson lesson)
        {
            // Scans the children of tempObj and returns the first controller for the same number
            // and language; returns null when tempObj is null or nothing matches.
            DownloadLessonAssetsController res = null;
            if (tempObj != null) {
                for (int i = 0; i < tempObj.transform.childCount; i++) {
                    var obj = tempObj.transform.GetChild(i).gameObject;
                    if (obj != null) {
                        var ctrl = obj.GetComponent<DownloadLessonAssetsController>();
                        if (ctrl != null && ctrl.LessonNumber == lesson.number && ctrl.LessonLanguage == lesson.language) {
                            res = ctrl;
                            break;
                        }
                    }
                }
            }

            return res;
        }

        /// <summary>
        /// Initializes the download, starts the main coroutine for the downloading, caching and unzipping of asset files
        /// </summary>
        void Init(Lesson lesson_, bool isBackground_ = false, bool isUpdate_ = false, Action<int, string, bool, float> OnFinishedCallback = null)
        {
            lesson = lesson_;
            isBackground = isBackground_;
            isUpdate = isUpdate_;

            // With a null lesson it returns before the coroutine starts, so no download runs.
            if (lesson == null) {
                Debug.LogWarning("Trying to download stuff, but lesson is null, quitting.");
                return;
            }

            // Icon controllers must be known before DoDownloadAndRetry marks them as
            // BeingDownloaded.
            GetIconController();

            OnFinished = OnFinishedCallback;


            // StartCoroutine runs DoDownloadAndRetry at once up to its first yield, so the
            // callback and icons are set first.
            StartCoroutine(DoDownloadAndRetry());

            // The check to ask about clearing assets is made for ordinary lessons, and only while
            // the home scene is visible.
            if (!lesson.isSystem && !lesson.isSynthetic && !HomeScene.IsHidden) {
                ClearAssets.CheckIfNeedAskClearAssets();
            }
        }

        /// <summary>
        /// Destroys the temporary controller of the download process after the main goal of it is achieved
        /// </summary>
        void Deinit()
        {
            // Removing the job refreshes the pause levels, so lower-priority controllers can
            // resume before this object is destroyed.
            RemoveJobFromRegistry(lesson);
            Destroy(gameObject);
        }

        void GetIconController()
        {
            // A custom icon controller is used when it shows the same lesson; if it differs,
            // iconControllers stays as it was and the fallbacks below are tried.
            if (customIconController != null) {
                bool sameLesson = customIconController.Lesson != null ? lesson.number == customIconController.Lesson.number && lesson.language == customIconController.Lesson.language : false;
                if (sameLesson) iconControllers = new LessonIconController[] { customIconController };
            } else {
                iconControllers = HomeScene.GetIdenticalIconControllers(lesson.number, lesson.language);
            }
            // When the home scene gives no usable controller, the lesson scene's
            // AdditionalLessonPanel icon is tried, or else the LessonsGroup instance.
            if (iconControllers == null || iconControllers.Length < 1 || iconControllers[0] == null) {
                if (_LessonScene != null) {
                    var ctrl = AdditionalLessonPanel.iconController;
                    bool sameLesson = ctrl != null && ctrl.Lesson != null ? lesson.number == ctrl.Lesson.number && lesson.language == ctrl.Lesson.language : false;
                    if (sameLesson) iconControllers = new LessonIconController[] { ctrl };
                } else if (LessonsGroup.IsInstance) {
                    var ctrl = LessonsGroup.Instance.GetLessonIconController(lesson);
                    if (ctrl != null) iconControllers = new LessonIconController[] { ctrl };
                }
            }
        }

        void StopDownload()
        {
            // The callback fires before the request and icons are cleaned up. A time of -1 makes
            // OnLessonDownloadFinished keep its simultaneous-download count.
            lesson.WasDownloaded = false;
            downloadCancelled = true;
            if (OnFinished != null) OnFinished.Invoke(lesson.number, lesson.language, false, -1.0f);

            if (www != null) {
                wwwInProgress = false;
                // The request is disposed when it is under 99% done and has no error; in every
                // case the reference is dropped.
                if (www.progress < 0.99f && string.IsNullOrEmpty(www.error)) www.Dispose();
                www = null;
            }

            // Icons return to the status the current score allows instead of staying in the
            // downloading state.
            if (iconControllers != null) {
                foreach (var ctrl in iconControllers) {
                    if (ctrl != null) {
                        int score = Scores.currLangScores.GetLessonScoresAndIsDoneForCurrLevel(lesson.number).score;
                        ctrl.SetStatus(ctrl.TrySetAvailable(score));
                    }
                }
            }

            // A progress of -1 clears the icon bars, and in UpdateTimeout a negative value resets
            // the stall timer.
            UpdateProgress(-1);
            UpdateTimeout(-1);
        }


        /// <summary>
        /// Cancels the assets caching, stops the unity's www object service, destroys the dedicated controller object
        /// </summary>
        public void Cancel(string reason = "")
        {
            // Order matters: StopDownload flags cancellation and fires the callback, the event
            // reports the reason, and Deinit removes the job and destroys the object.
            StopDownload();
            DownloadCancelled(reason);
            Deinit();
        }

        /// <summary>
        /// Changes the way the download should be paused globally.
        /// </summary>
        public void Pause(int pauseLevel) // if this is pausedWithCancel, it will cancel all WWW, effectively disabling all downloads
        {
            // convert to bool for informative reasons
            bool normalPause = pauseLevel > 0;
            // Level 0 unpauses, 1 pauses, and 2 or more pauses with cancelling of the running
            // request; a log line is written when either state changes.
            bool verySeriousPause = pauseLevel > 1;

            if ((normalPause != this.downloadPaused) || (verySeriousPause != this.downloadPausedWithCancelWWW))
                Dbg.Log(string.Format("Lesson#{0} download is {1}", lesson.number, normalPause ? (verySeriousPause ? "pausedWithCancel" : "paused") : "unpaused"),
                                              Color.magenta);

            downloadPaused = normalPause;
            downloadPausedWithCancelWWW = verySeriousPause;
        }

        /// <summary>
        /// Adds a lesson icon controller to the list
        /// </summary>
        public void AddNewIconController(LessonIconController ctrl)
        {
            // The new controller is appended when the array already exists; if no icons were found
            // at Init, later controllers are not added.
            if (ctrl != null && iconControllers != null) {
                var list = new List<LessonIconController>();
                list.AddRange(iconControllers);
                list.Add(ctrl);
                iconControllers = list.ToArray();
            }
        }

        public int LessonNumber
        {
            get { return lesson.number; }
        }

        public string LessonLanguage
        {
            get { return lesson.language; }
        }

        /// <summary>
        /// Converts the Last-Modified header of the finished request to Unix seconds, or returns 0
        /// when the header is missing; ts is used only in the retry log.
        /// </summary>
        ulong GetLastModifiedFromResponseHeader(ulong ts)
        {
            ulong lastModTs = 0;
            if (www.responseHeaders.ContainsKey("Last-Modified")) {
                string lastMod = "";
                if (www.responseHeaders.TryGetValue("Last-Modified", out lastMod)) {
                    DateTime dateTime = DateTime.Parse(lastMod).ToUniversalTime();
                    lastModTs = (ulong)(dateTime.Subtract(new DateTime(1970, 1, 1))).TotalSeconds;
                    if (retryCount > 0) 
                        Dbg.Log("Last-Modified = " + lastMod + " dataTime=" + dateTime.ToString() + " lmts=" + lastModTs.ToString() + " ts=" + ts.ToString() + " diff=" + Mathf.Abs((long)(ts - lastModTs)).ToString(), Color.green);
                }
            }
            return lastModTs;
        }

        /// <summary>
        /// Standard WWW service for downloading purposes, portion by portion
        /// </summary>
        IEnumerator GetFromWWW(string url)
        {
            // Polls the request every 0.0165 seconds until it finishes or the download is
            // cancelled; the test flag fires its forced restart once.
            bool runTest = runTests;
            int testLogCnt = 0;
            bool test = runTest;
            float progressAtPause = 0;
            int progressMeasurementCnt = 0;

            wwwInProgress = true;
            www = new WWW(url);

            while (www != null && !www.isDone && !downloadCancelled) {
                // While paused with cancel, progress speed is measured from the first paused poll:
                // speed = (progress − progressAtPause) / (0.0165 × (polls + 0.1)).
                if (downloadPausedWithCancelWWW || (test && www.progress > 0.1f)) {
                    float progress = www.progress;
                    if (progressMeasurementCnt++ <= 0) progressAtPause = progress;
                    float progressSpeed = (progress - progressAtPause) / (0.0165f * (progressMeasurementCnt + 0.1f));

                    // The request is dropped if it is under 30%, or after more than 7 polls its
                    // speed stays under 0.1 per second. Example: 0.500 at the pause and 0.505
                    // after 8 polls gives 0.005 / 0.134 ≈ 0.037, so it is dropped; a fast request
                    // past 30% is left to finish.
                    if ((progress < 0.3f || (progressMeasurementCnt > 7 && progressSpeed < 0.1f)) || test) {
                        Dbg.Log("cancelling download of " + Storage.GetFileName(url), Color.yellow);
                        wwwInProgress = false;
                        www.Dispose();
                        www = null;
                        // After dropping, it waits until the pause level falls and then restarts
                        // the same URL from zero; cancellation during the wait leaves www null.
                        while (downloadPausedWithCancelWWW && !downloadCancelled) { // hanging while pausedWithCancel
                            yield return new WaitForSeconds(0.0165f);
                        }
                        if (downloadCancelled) break;
                        wwwInProgress = true;
                        www = new WWW(url);
                        Dbg.Log("restarting download of " + Storage.GetFileName(url), Color.yellow);
                    }
                    test = false; // test cancellation happens only once
                } else {
                    // Leaving the paused state resets the measurement, so a later pause starts a
                    // new speed sample.
                    progressMeasurementCnt = 0;
                }

                if (runTest) {
                    if (testLogCnt++ % 25 == 0)
                        Dbg.Log("www progress = " + (www.progress * 100).ToString());
                }

                if (downloadCancelled) break;

                yield return new WaitForSeconds(0.0165f);
            }

            wwwInProgress = false;
        }


        /// <summary>
        /// Fetches listed files one by one at the lesson JSON's timestamp and writes each to its
        /// path; a 404 is recorded and skipped, and any other error sets downloadOrUnzipFailed and
        /// stops the list.
        /// </summary>
        IEnumerator DownloadFilesList(List<string> list)
        {
            downloadOrUnzipFailed = false;
            // Every listed file counts as missing in the stats, even if it then downloads.
            individualFiles_Missing += list.Count;
            foreach (string path in list) {
                while (downloadPaused) yield return new WaitForSeconds(0.15f);
                individualFiles_List.Add(Storage.GetFileName(path));

                if (downloadCancelled) {
                    break;
                }
                // An empty path ends the whole list, not just that entry.
                if (string.IsNullOrEmpty(path)) {
                    break;
                }

                ulong ts = lesson.assetsMeta[(int)Lesson.AssetType.jsonFile].remoteTs;
                string url = Storage.GetUrlFromPathWithFileTimestamp(path, ts);
                if (retryCount > 0) Dbg.Log("DownloadFilesList: downloading “" + url + "”.", Color.red);

                filesStartedCount++;
                // Each file is counted as 200 KiB for progress, whatever its real size.
                currentSize = largestJsonSize;
                yield return StartCoroutine(GetFromWWW(url));

                if (downloadCancelled) {
                    // hit the cancel action here. No further action needed
                    break;
                } else if (www != null && www.isDone && string.IsNullOrEmpty(www.error)) {
                    // hit the finished action
                    Storage.WriteBinaryBytes(path, www.bytes);

                    int len = www.bytesDownloaded;
                    Debug.Log("Finished downloading " + path + ", size " + (len / 1024F).ToString("f1") + "KB.");

                    downloadedSize += len;
                    totalDownloadedFilesBytes += len;
                    downloadedSize4Progress += currentSize;
                    currentSize = 0;

                    filesFinishedCount++;
                    individualFiles_Downloaded++;

                    Settings.SetHttpErrorForAsset(path, ts, null);
                } else if (www != null && www.error.Contains("404 Not Found")) {
                    Debug.Log("For file " + path + " server returned www error:" + www.error + "; will continue");
                    Settings.SetHttpErrorForAsset(path, ts, www.error);
                    // record to Settings that such file doesn't exist on server
                } else {
                    Debug.Log("finished downloading: for file " + path + " www error:" + www.error);
                    failureReason = "Error downloading " + path;
                    failureHttpError = www != null ? www.error : "www null";
                    downloadOrUnzipFailed = true;
                    break;
                }
            }
        }

        /// <summary>
        /// Downloads and unzips the zip of the given asset type, then corrects the y7 images if needed
        /// </summary>
        IEnumerator DownloadAndUnzip(Lesson.AssetType type)
        {
            // Reads path, name and size from the lesson's meta for this type and runs the zip
            // download; for image and icon types that succeed, Y7 image correction follows.
            int t = (int)type;
            string
                path = lesson.assetsMeta[t].path,
                zipName = lesson.assetsMeta[t].name;
            long
                zipSize = lesson.assetsMeta[t].size;
            yield return StartCoroutine(DownloadAndUnzip(path, zipName, zipSize, type));
            if (type == Lesson.AssetType.imagesZip || type == Lesson.AssetType.imagesLocalizedZip || type == Lesson.AssetType.iconFile) {
                if (!downloadOrUnzipFailed)
                    yield return StartCoroutine(CorrectY7imagesIe());
            }
        }

        /// <summary>
        /// For each name in lesson.imageY7List, finds the extracted file with that name in
        /// Unzipper.filePathsLst. Names that contain "_y7." are rewritten in place without it and
        /// treated as optimized, so they are resized locally. Other names get a "_y7" variant
        /// downloaded from a sibling "y7" folder, and a local resize is the fallback when no bytes
        /// arrive.
        /// </summary>
        IEnumerator CorrectY7imagesIe()
        {
            string[] imageY7List = lesson.imageY7List;
            if (imageY7List != null) {
                if (Cyvibex.Common.Features.HasFlagExVer("enableY7")) {
                    for (int i = 0; i < imageY7List.Length; i++) {
                        bool isDownloaded = false;
                        string filePath = string.Empty;
                        string fileY7Path;
                        bool isOptimized = imageY7List[i].IndexOf("_y7.") > -1;
                        if (isOptimized) imageY7List[i] = imageY7List[i].Replace("_y7.", ".");
                        foreach (var s in Unzipper.filePathsLst) {
                            if (Path.GetFileName(s) == imageY7List[i]) {
                                filePath = s;
                                break;
                            }
                        }
                        if (filePath.Length > 0) {
                            filePath = "/" + filePath;
                            if (!isOptimized) {
                                // new y7images
                                DownloadScript script = DownloadScript.InstantiateDownload();

                                // Paths without ".jpg" are treated as PNG. Example: "/a/b/img.png"
                                // becomes "/a/b/img_y7.png", and the two last slashes give the
                                // download path "/a/y7/img_y7.png".
                                fileY7Path = filePath.IndexOf(".jpg") == -1 ? filePath.Replace(".png", "_y7.png") : filePath.Replace(".jpg", "_y7.jpg");
                                int idx = fileY7Path.LastIndexOf('/');
                                int idx2 = fileY7Path.LastIndexOf('/', idx - 1);
                                string downloadPath = fileY7Path.Substring(0, idx2 + 1) + "y7" + fileY7Path.Substring(idx);
                                script.StartDownloadBytes(Storage.GetUrlFromPathNoCache(downloadPath), bytes => {
                                    if (bytes != null) {
                                        Storage.WriteBytes(filePath, bytes, false);
                                    } else {
                                        Storage.GetLocalImageFileAndResize(filePath, null, false);
                                    }
                                    isDownloaded = true;
                                });
                                while (!isDownloaded) yield return null;
                            } else {
                                Storage.GetLocalImageFileAndResize(filePath, null, false);
                            }

                            // The lesson's y7 setting is raised to 1 once any listed file is
                            // processed.
                            if (Settings.IntValueForKey("y7", "l" + lesson.number, value: -1) < 1) Settings.IntValueForKey("y7", "l" + lesson.number, 1);
                        }
                    }
                } else if (Settings.IntValueForKey("y7", "l" + lesson.number, value: -1) == 1) {
                    Settings.IntValueForKey("y7", "l" + lesson.number, 0);
                }
            }
        }

        /// <summary>
        /// Coroutine for individual zip file downloading and unzipping calls
        /// </summary>
        IEnumerator DownloadAndUnzip(string path, string zipName, long zipSize, Lesson.AssetType type)
        {
            // Downloads one zip, adds its size to the counters, checks the server's Last-Modified
            // against the expected timestamp, unzips it into Storage.directory and updates the
            // lesson's per-type flags.
            int t = (int)type;

            // A missing name or zero size skips the zip, leaving the flag false so the caller sees
            // success.
            downloadOrUnzipFailed = false;

            // staff to do when the user hits the cancel action. No further action needed
            if (downloadCancelled) yield break;

            bool isAlphabetZip = type == Lesson.AssetType.alphabetImagesZip;

            if (!string.IsNullOrEmpty(zipName) && zipSize > 0) {
                // The alphabet zip ignores the pause, so it can finish for other lessons of the
                // same language.
                if (!isAlphabetZip) {
                    while (downloadPaused) yield return new WaitForSeconds(0.15f); // hang when download paused
                }
                ulong ts = isAlphabetZip ? Alphabet.getRemoteZipTs() : lesson.assetsMeta[t].remoteTs;
                string zipUrl = Storage.GetUrlFromPathWithFileTimestamp(path + zipName, ts);
                Debug.Log("Downloading “" + zipUrl + "”.");

                filesStartedCount++;
                if (isAlphabetZip) isAlphabetDownloading = true;

                currentSize = zipSize;
                yield return StartCoroutine(GetFromWWW(zipUrl));
                if (!downloadCancelled) {
                    if (www != null && www.isDone && string.IsNullOrEmpty(www.error)) {
                        // hit the finished action
                        int len = www.bytesDownloaded;

                        downloadedSize += len;
                        if (type == Lesson.AssetType.imagesZip) {
                            totalDownloadedImagesBytes += len;
                        } else if (type == Lesson.AssetType.audiosLocalizedZip) {
                            totalDownloadedAudioLocBytes += len;
                        }

                        downloadedSize4Progress += currentSize;
                        currentSize = 0;

                        ulong lastModTs = GetLastModifiedFromResponseHeader(ts);
                        lesson.assetsMeta[t].lastModTs = lastModTs;
                        // A gap over 12 seconds between Last-Modified and the expected timestamp
                        // is counted as skew. Example: ts 1000 and Last-Modified 1030 give 30, so
                        // an event is sent, a newer JSON is requested and, on the first attempt,
                        // the type stays marked for update.
                        int tsDiff = Mathf.Abs((int)lastModTs - (int)ts);
                        bool mayStillNeedUpdate = false;
                        if (tsDiff > 12) {
                            string reason2 = ts.ToString() + "-" + lastModTs.ToString() + "=" + tsDiff.ToString() + "!! for " + zipUrl;
                            Dbg.SendEventOnWarning("Json-LastMod > X ts", zipName, type.ToString(), lesson.language, lesson.number, 0, reason2, true);
                            mayNeedNewerJson = true;
                            mayStillNeedUpdate = retryCount < 1;
                            lastModTimeIncorrect++;
                        }

                        yield return StartCoroutine(unzipper.UnzipAsync(www.bytes, Storage.directory));
                        // A failed unzip sets the failure flag; the caller turns that into a
                        // retry.
                        if (!unzipper.result) {

                            failureReason = "Error unzipping " + zipName;
                            Dbg.SendEventOnWarning("Error unzipping", zipName, type.ToString(), lesson.language, lesson.number, www.bytes.Length, Unzipper.errTxt, true);
                            downloadOrUnzipFailed = true;
                        } else {
                            filesFinishedCount++;

                            if (type != Lesson.AssetType.alphabetImagesZip) {
                                lesson.AssetTypeFullyDownloaded(type);
                            }

                            // After the alphabet zip, the alphabet's update flag is recomputed
                            // from the local images rather than trusted.
                            if (type == Lesson.AssetType.alphabetImagesZip) alphabet.NeedAssetsUpdate = !alphabet.CheckAllLocalImages();

                            // Clears the type's update flag unless the skew check asked to keep
                            // it.
                            lesson.AssetTypeSetNeedsUpdate(type, mayStillNeedUpdate);
                        }
                    } else {
                        Debug.Log("finished downloading: for file " + zipName + " www error:" + www.error);
                        failureReason = "Error downloading " + zipName;
                        failureHttpError = www != null ? www.error : "www null";
                        downloadOrUnzipFailed = true;
                    }
                }

                if (isAlphabetZip) isAlphabetDownloading = false;
            }
        }

        IEnumerator DoDownloadAndRetry()
        {
            // We need to make sure that we don't spam the lessons with downloads
            // hold up the lessons who are waiting for lesson one to be completed
            startTime = Time.realtimeSinceStartup;
            // Waits up to 10 seconds while lesson one of the same language is updating, then goes
            // on anyway.
            while (mainScript.isUpdatingL1(lesson.language) && !downloadCancelled) {
                yield return new WaitForSeconds(0.1f);
                if (Time.realtimeSinceStartup - startTime > 10f) {
                    break;
                }
            }

            float realtimeTime = Time.realtimeSinceStartup;
            // A wait of 0.04 seconds or less is recorded as zero.
            timeSpentWaiting4L1 = (realtimeTime - startTime <= 0.04 ? 0 : realtimeTime - startTime);
            loadStart = realtimeTime;
            loadStartInFocus = Main.AppTimeActive();
            prevProgressUpdateTime = realtimeTime;
            prevUpdateTime = realtimeTime;
            individualFiles_Missing = 0;
            individualFiles_Downloaded = 0;
            individualFiles_List = new List<string>();
            lastModTimeIncorrect = 0;

            Main.DownloadsStarted(lesson);

            SendAnEvent("assetsStartedDownload", "start", false);

            unzipper = new Unzipper();

            if (iconControllers != null) {
                foreach (var ctrl in iconControllers) {
                    if (ctrl != null)
                        ctrl.SetStatus(LessonIconBase.Status.BeingDownloaded);
                }
            }


            // Lessons not using the zips method get 2 attempts, zip lessons 3.
            bool avoidZips = lesson.downloadMethod != Lesson.DownloadMethod.zips;

            for (retryCount = 0; retryCount < (avoidZips ? 2 : 3); retryCount++) {
                if (shouldRetry) {
                    Dbg.Log("Download retry #" + retryCount + " for lesson #" + lesson.number + ", reason:<" + retryReason + ">", Color.cyan);
                }
                shouldRetry = false;

                // Every attempt after the first passes isRetrying, which switches the JSON to its
                // plain form and skips the forced update of all zips.
                yield return StartCoroutine(DoDownload(avoidZips, retryCount > 0));

                // A successful attempt leaves shouldRetry false and ends the loop.
                if (downloadCancelled || !shouldRetry) break;
            }
            // Reaching here with shouldRetry still set means every attempt failed.
            if (!downloadCancelled && shouldRetry) {
                totalDownloadedBytes = downloadedSize;
                DownloadFailed(failureReason + ", lesson_" + lesson.number);
            }
        }

        IEnumerator CheckAllFilesAndDownloadMissing(Lesson.AssetType type, int threshold)
        {
            // The missing-file list is collected only for primary types. When the number of
            // missing files is below the threshold they are fetched one by one; otherwise the type
            // stays marked for update so its zip is downloaded. Example: with threshold 4, three
            // missing images are fetched singly and ten trigger the zip.
            List<string> list = lesson.AssetTypeIsPrimary(type) ? new List<string>() : null;
            bool mNU = !lesson.AreAllFilesForAssetTypePresent(type, list);
            lesson.AssetTypeSetNeedsUpdate(type, mNU, true);

            if (mNU) {
                if (list != null && list.Count > 0) {
                    if (list.Count < threshold) {
                        Dbg.Log("Missing few files (" + list.Count + "), will download them right now", Color.yellow);
                        yield return StartCoroutine(DownloadFilesList(list));
                        // After single-file fetches the update flag first follows the failure
                        // flag, and after a success the presence check runs again.
                        lesson.AssetTypeSetNeedsUpdate(type, downloadOrUnzipFailed, true);
                        if (!downloadOrUnzipFailed) {
                            mNU = !lesson.AreAllFilesForAssetTypePresent(type, null);
                            lesson.AssetTypeSetNeedsUpdate(type, mNU, true);
                        }
                    } else {
                        Dbg.Log("Missing many files (" + list.Count + "), so will download ZIP", Color.yellow);
                    }
                }
            }
        }

        /// <summary>
        /// Core downloading function. Gets the size sum of zip archives and counts the proregss
        /// </summary>
        /// <returns></returns>
        IEnumerator DoDownload(bool avoidZips = false, bool isRetrying = false)
        {
            // Every attempt starts counters and totals from zero; only the file counts and retry
            // stats carry over.
            currentSize = 0;
            downloadedSize = 0;
            totalDownloadedBytes = 0;
            totalDownloadedImagesBytes = totalDownloadedAudioLocBytes = 0;
            totalDownloadedFilesBytes = 0;
            // A 1600-byte baseline that ends up inside totalSize once the real sizes are known.
            downloadedSize4Progress = 1600;

            totalSize = largestTotalSize;
            alphabet = null;

            imgsPathsRemoteResult = null;

            UpdateProgress(0);
            UpdateTimeout(-1);

            // The order of this list is the order in which zips are sized and downloaded.
            List<Lesson.AssetType> zipsList = new List<Lesson.AssetType>() {
                Lesson.AssetType.imagesZip,
                Lesson.AssetType.imagesLocalizedZip,
                Lesson.AssetType.audiosLocalizedZip,
                Lesson.AssetType.audiosZip,
                Lesson.AssetType.spineAudiosZip
            };

            // These are the types whose files can be fetched singly and that get the final
            // presence check.
            List<Lesson.AssetType> primaryZipsList = new List<Lesson.AssetType>() { // ones which we extract individual files from, if files are sparse
                Lesson.AssetType.imagesZip,
                Lesson.AssetType.audiosLocalizedZip,
            };

            yield return new WaitForSeconds(0.05f);

            // Sentinel that marks an attempt with no failure yet; the result-JSON step compares
            // against it.
            const string failureReasonDef = "good";
            failureReason = failureReasonDef;
            failureHttpError = "";

            ulong ts = lesson.assetsMeta[(int)Lesson.AssetType.jsonFile].remoteTs;
            // Example: remote timestamp 5000 gives 5002 on attempt 2 after skew, and 5001 on the
            // first attempt when forceNewerJson is set.
            ts += (ulong)(this.mayNeedNewerJson ? retryCount : this.forceNewerJson ? 1 : 0);
            this.mayNeedNewerJson = false;
            // The first attempt fetches the zipped JSON and unpacks its single file; retries fetch
            // the plain JSON.
            bool tryZip = !isRetrying;
            string url = Storage.GetUrlFromPathWithFileTimestamp(lesson.jsonPath + (tryZip ? ".zip" : ""), ts);
            Debug.Log("Downloading lesson_" + lesson.number + " JSON from “" + url + "”.");
            if (!downloadCancelled) {
                filesStartedCount++;
                wwwInProgress = true;
                www = new WWW(url);
                currentSize = largestJsonSize;
                // Yielding on the WWW itself, instead of GetFromWWW, means a pause with cancel
                // does not restart this request.
                yield return www;

                wwwInProgress = false;
                if (!downloadCancelled) {
                    if (www != null && string.IsNullOrEmpty(www.error)) {
                        var res = tryZip ? Unzipper.UnzipOneFile(www.bytes) : www.text;
                        downloadedSize4Progress += currentSize;

                        if (!TextUtils.IsJsonStringValid(res)) {
                            failureReason = "Json string not valid! ";
                            goto retryOrFail;
                        } else {
                            filesFinishedCount++;
                            downloadedSize += res.Length;
                            currentSize = 0;

                            Storage.WriteString(lesson.jsonPath, res, false);

                            // mostly needed to update isSystem
                            if (!lesson.UpdateFromJson(res, Lesson.TaskParsing.NoTaskParsing)) {
                                failureReason = "Lesson Json parsing failed!";
                                goto retryOrFail;
                            } else {
                                long allZipsSize = 0;

                                // On the first attempt, a lesson that needs an asset update or a
                                // Y7 download marks every zip type for update.
                                bool mustUpdate = (lesson.NeedAssetsUpdate || lesson.IsNeedDownloadForY7) && !isRetrying;

                                foreach (var type in zipsList) {
                                    if (mustUpdate) lesson.AssetTypeSetNeedsUpdate(type, true, true);
                                    // Spine audio is marked for update whenever its cached and
                                    // remote timestamps differ.
                                    if (type == Lesson.AssetType.spineAudiosZip) {
                                        if (lesson.assetsMeta[(int)type].cachedTs != lesson.assetsMeta[(int)type].remoteTs)
                                            lesson.AssetTypeSetNeedsUpdate(type, true, true);
                                    }
                                    // set needsUpdate to false in case files are needed to be downloaded individually
                                    if (lesson.downloadMethod == Lesson.DownloadMethod.filesStreamAll
                                    || (type == Lesson.AssetType.imagesZip && lesson.downloadMethod == Lesson.DownloadMethod.filesStreamImages)
                                    || ((type == Lesson.AssetType.audiosZip || type == Lesson.AssetType.audiosLocalizedZip || type == Lesson.AssetType.spineAudiosZip) && lesson.downloadMethod == Lesson.DownloadMethod.filesStreamAudio))
                                        lesson.AssetTypeSetNeedsUpdate(type, false, true);

                                    Lesson.AssetsMeta meta = lesson.assetsMeta[(int)type];
                                    // A type is sized if it has a name and size, or, when avoiding
                                    // zips with the filesStreamAudio method, if it is primary.
                                    if ((!string.IsNullOrEmpty(meta.name) && meta.size > 0) || (avoidZips && lesson.AssetTypeIsPrimary(type) && lesson.downloadMethod == Lesson.DownloadMethod.filesStreamAudio)) {
                                        if (retryCount > 0) Dbg.Log("Lesson#" + lesson.number + " asset " + type + " needsUpdate=" + meta.needsUpdate + ")",
                                                                             meta.needsUpdate ? Color.red : Color.gray);
                                        // Types not marked for update, every type on a retry and
                                        // every type when avoiding zips are checked file by file.
                                        // Avoiding zips raises the single-file threshold from 4 to
                                        // 70.
                                        if ((!meta.needsUpdate || retryCount > 0) || avoidZips) {
                                            int threshold = avoidZips ? 70 : 4;
                                            yield return StartCoroutine(CheckAllFilesAndDownloadMissing(type, threshold));
                                            meta = lesson.assetsMeta[(int)type];
                                            if (meta.needsUpdate) Dbg.Log("Lesson#" + lesson.number + " asset " + type + " needsUpdate=" + meta.needsUpdate + " after CheckAllFilesAndDownloadMissing()", Color.cyan);
                                            if (downloadCancelled) yield break;
                                        }
                                        // Sizes of types still needing update after the check make
                                        // up the zip part of totalSize.
                                        if (meta.needsUpdate) allZipsSize += meta.size;
                                    }
                                }

                                // The alphabet JSON is fetched with the alphabet's own remote
                                // timestamp and stored before its image zip size is added.
                                if (lesson.NeedsAlphabet) {
                                    alphabet = Alphabet.GetByLanguage(lesson.language);
                                    filesStartedCount++;

                                    wwwInProgress = true;
                                    string alphabetPath = Storage.GetAlphabetJsonPath(lesson.language);        // path to file to write to later
                                    url = Storage.GetUrlFromPathWithFileTimestamp(alphabetPath ?? "", Alphabet.remoteTs);
                                    Debug.Log("Downloading alphabet JSON from " + url);
                                    www = new WWW(url);
                                    currentSize = largestJsonSize;
                                    yield return www;
                                    wwwInProgress = false;

                                    if (downloadCancelled) goto allWwwsDone;

                                    if (www != null && string.IsNullOrEmpty(www.error)) {
                                        filesFinishedCount++;

                                        var txt = www.text;
                                        downloadedSize4Progress += currentSize;

                                        downloadedSize += txt.Length;
                                        currentSize = 0;

                                        alphabet.UpdateFromJson(txt);
                                        Storage.WriteString(alphabetPath, txt, false);
                                    } else {
                                        failureReason = "failed downloading alphabet";
                                        goto retryOrFail;
                                    }

                                    if (alphabet.NeedAssetsUpdate) allZipsSize += alphabet.imagesZipSize;
                                }

                                bool lessonResultsNeedDnld = false;
                                // With a valid user and results not coming from a listener, the
                                // scores result is refreshed first; the loop waits for its
                                // callback and one more frame.
                                if (User.IsDnldValid && !User.isResultsFromListener) {
                                    // Check Results Scores Json
                                    bool isScoresUpdate = false;
                                    LessonResult.TryDnldScoresResultAndUplIfNeed(User.UserID, s => isScoresUpdate = true, 0, false, "DD L#:" + lesson.number);
                                    while (!isScoresUpdate) yield return null; yield return null;

                                    if (downloadCancelled) goto allWwwsDone;

                                    // When this lesson's result is needed, it is read from the
                                    // database through a callback; wwwInProgress is the wait flag,
                                    // cleared inside the callback.
                                    if (LessonResult.IsNeedDnld(lesson.number)) {
                                        string resLessonPath = Storage.GetResultPathByLanguage(lesson.language) + "/lesson-" + lesson.number + ".json";
                                        ulong resTsFromScoresRes = LessonResult.GetResultTsFromCurScoresJson(lesson.number, out _);

                                        // Json
                                        wwwInProgress = true;
                                        filesStartedCount++;

                                        Dbg.Log("#=> Start download LessonResult of L#" + lesson.number + " url = DB", Color.cyan);
                                        DBUtils.GetUserLessonResult(DBUtils.currentUser, lesson.number, DBUtils.CurrentLocale,
                                            res => {
                                                Dbg.Log("GET LESSON #" + lesson.number + " RESULT: " + res.Item1, Color.yellow);
                                                if (!downloadCancelled) {
                                                    if (!string.IsNullOrEmpty(res.Item1)) {
                                                        // A result that parses fills imgsPathsRemoteResult
                                                        // and counts its ASCII length as downloaded file
                                                        // bytes; a failed parse changes failureReason, which
                                                        // forces a retry.
                                                        lessonResultsNeedDnld = LessonResult.CheckUpdateFromLesJsonAndSave(res.Item1, lesson.number, resLessonPath, out imgsPathsRemoteResult, true);
                                                        if (lessonResultsNeedDnld) {
                                                            filesFinishedCount++;
                                                            int sizeRemoteLessResJson = System.Text.Encoding.ASCII.GetByteCount(res.Item1);
                                                            downloadedSize += sizeRemoteLessResJson;
                                                            totalDownloadedFilesBytes += sizeRemoteLessResJson;
                                                            downloadedSize4Progress += currentSize;
                                                            currentSize = 0;

                                                            Dbg.Log("#=> SUCCESS PARSING JSON of L#" + lesson.number + 
                                                                " imgCount = " + (imgsPathsRemoteResult?.Length.ToString() ?? "0") + " json:" + TextUtils.Truncate4Log(res.Item1, 50), Color.yellow);
                                                        } else {
                                                            Dbg.Log("LResultJson parsing failed!", Color.red);
                                                            failureReason = retryReason = "LResultJson parsing failed!";
                                                        }
                                                    } else if (resTsFromScoresRes > 0) {
                                                        if (lesson.number != 879) {
                                                            Dbg.LogWarning("resTsFromScoresRes > 0 but LessonResultJson is empty! L#:" + lesson.number);
                                                        } else {
                                                            Dbg.Log("resTsFromScoresRes > 0 but LessonResultJson is empty! L#:" + lesson.number);
                                                        }
                                                        LessonResult.FixScoresIfResultNull(lesson.number);
                                                    }
                                                }
                                                wwwInProgress = false;
                                            });
                                        while (wwwInProgress && !downloadCancelled) yield return null; // to wait until callback done

                                        if (downloadCancelled) goto allWwwsDone;

                                        // The sentinel check catches a failure set inside the
                                        // callback.
                                        if (failureReason != failureReasonDef) goto retryOrFail;
                                    }

                                } else if (User.IsDnldValid && LessonResult.lessonImgsList.TryGetValue(lesson.number, out string[] imgsList) && imgsList != null && imgsList.Length > 0) {
                                    // img results
                                    imgsPathsRemoteResult = imgsList;
                                }

                                // totalSize drops from the 50 MiB placeholder to the real
                                // estimate, so the bar jumps forward once the JSON is in.
                                this.totalSize = downloadedSize4Progress + allZipsSize;
                            }
                        }
                    } else {
                        // A failed JSON request ends this attempt; on the first attempt the reason
                        // names the zip form.
                        failureReason = "Failed to download Json" + (tryZip ? " zip" : "");
                        failureHttpError = www != null ? www.error : "www null";
                        retryReason = failureReason + ":" + failureHttpError;
                        goto retryOrFail;
                    }

                    // A free space of zero or less is treated as unknown. Otherwise the warning
                    // shows when free space is at most 2.5 × totalSize (10 MB to fetch warns below
                    // 25 MB), and the download still goes on.
                    long freeSpace = Storage.FreeSpace;
                    if (freeSpace > 0 && freeSpace <= totalSize * 2.5) {
                        DialogM.Show("warning", "", Localization.Translate("LowDiskSpace") + "\n" + Localization.Translate("CleanDiskAndTryAgain"), new string[] {"OK"});
                        DialogM.SubscribeToButtonClick((int n) => {
                            ClearAssets.CreateInstance(objectsTrf).ShowClearCacheDialog();
                            DialogM.UnSubscribeToButtonClick();
                        });
                        lowMemoryWarning = true;
                    }

                    if (!downloadCancelled) {
                        // Alphabet ZIP dnld if required
                        if (alphabet != null && alphabet.NeedAssetsUpdate) {
                            // The alphabet zip is skipped when another controller of the same
                            // language is already fetching it.
                            if (isAlphabetDownloadingForLanguage(lesson.language)) {
                                Debug.Log("Skipping download of Alphabet ZIP for lesson_" + lesson.number + " because it's currently being downloaded by another lesson");
                            } else {
                                yield return StartCoroutine(DownloadAndUnzip("", alphabet.imagesZipPath, alphabet.imagesZipSize, Lesson.AssetType.alphabetImagesZip));
                                if (downloadCancelled) goto allWwwsDone;
                                if (downloadOrUnzipFailed) {
                                    shouldRetry = true;
                                    retryReason = "alphabet dnld or unzip failed";
                                }
                            }
                        }

                        if (imgsPathsRemoteResult != null && imgsPathsRemoteResult.Length > 0) {
                            Dbg.Log("#=> Start dnld IMAGES of L#" + lesson.number + " imgCount = " + imgsPathsRemoteResult.Length);

                            bool failedDnldTextures = false;
                            wwwInProgress = true;
                            // The callback gets a result per image; a nonzero code is mapped to a
                            // message and marks failure if that item is recoverable. Successful
                            // paths are removed from LessonResult.lessonImgsList, and the list is
                            // saved when it changed.
                            yield return StartCoroutine(DBUtils.DownloadUserLessonResultImagesIe(
                                DBUtils.currentUser, lesson.number, imgsPathsRemoteResult, (res) => {
                                if (!downloadCancelled) {
                                    wwwInProgress = false;
                                    Dbg.Log("Download images complete", Color.yellow);
                                    bool isNeedSave = false;
                                    foreach (var item in res) {
                                        var localPath = item.Key;
                                        if (item.Value.Item1 != 0) {
                                            string err = "An unknown error";
                                            if (item.Value.Item1 == -13010) {
                                                err = "File not found!";
                                            } else if (item.Value.Item1 == -13020) {
                                                err = "Unauthorized access to the file!";
                                            } else if (item.Value.Item1 == -13013) {
                                                err = "Storage quota exceeded!";
                                            } else if (item.Value.Item1 == -13031) {
                                                err = "Invalid checksum!";
                                            } else if (item.Value.Item1 == -13000) {
                                                err = err + " httpResultCode=" + item.Value.Item2;
                                            }
                                            Dbg.Log("Download image " + Storage.GetFileName(localPath) + " failed with error '" + err + "' is recoverable=" + item.Value.Item3, Color.red);
                                            failedDnldTextures |= item.Value.Item3;
                                        } else {
                                            if (LessonResult.lessonImgsList.ContainsKey(lesson.number)) {
                                                var lessImgsList = LessonResult.lessonImgsList[lesson.number].ToList();
                                                if (lessImgsList.Contains(localPath)) {
                                                    lessImgsList.Remove(localPath);
                                                    if (lessImgsList.Count > 0) LessonResult.lessonImgsList[lesson.number] = lessImgsList.ToArray();
                                                    else LessonResult.lessonImgsList.Remove(lesson.number);
                                                    isNeedSave = true;
                                                }
                                            }
                                        }
                                    }
                                    if (isNeedSave) Storage.SerializeObj(LessonResult.lessonImgsList, User.lessonImgsListPath);
                                }
                            }));

                            if (downloadCancelled) goto allWwwsDone;
                            if (failedDnldTextures) {
                                Dbg.Log("=> FAILED Dnld RESULT Images for l#:" + lesson.number, Color.yellow);
                                shouldRetry = true;
                                retryReason = "remote imgs dnld failed";
                            }

                            if (downloadCancelled) goto allWwwsDone;

                            if (downloadOrUnzipFailed) {
                                shouldRetry = true;
                                retryReason = "remoteResult dnld or unzip failed";
                            }
                        }


                        // Zip files DOWNLOAD & unzipping
                        if (!shouldRetry) {
                            foreach (var type in zipsList) {
                                Lesson.AssetsMeta meta = lesson.assetsMeta[(int)type];
                                if (meta.size > 0 && meta.needsUpdate) {
                                    yield return StartCoroutine(DownloadAndUnzip(type));
                                    if (downloadCancelled) goto allWwwsDone;
                                    if (downloadOrUnzipFailed) {
                                        shouldRetry = true;
                                        retryReason = "dlnd or unzip failed for " + type;
                                        break;
                                    }
                                }
                            }
                        }

                        // Primary types are checked once more: a type still marked for update, or
                        // one whose files are missing, asks for a newer JSON and a retry, and the
                        // missing names are sent as one warning event.
                        if (!shouldRetry) {
                            // verify primary zips may be outdated
                            var missingFilesList = new List<string>();
                            foreach (var type in primaryZipsList) {
                                Lesson.AssetsMeta meta = lesson.assetsMeta[(int)type];
                                if (meta.size > 0) {
                                    string reason = "needsUpdate stayed set for " + type;
                                    if (!meta.needsUpdate) {
                                        meta.needsUpdate = !lesson.AreAllFilesForAssetTypePresent(type, missingFilesList, true);
                                        lesson.AssetTypeSetNeedsUpdate(type, meta.needsUpdate, true);
                                        reason = "needsUpdate set by files presence check for " + type;
                                    }
                                    if (meta.needsUpdate) {
                                        mayNeedNewerJson = true; // update Json since something's off
                                        shouldRetry = true;
                                        retryReason = reason;
                                    }
                                }
                            }
                            if (missingFilesList.Count > 0) {
                                string missingFilesStr = "";
                                foreach (var item in missingFilesList) {
                                    missingFilesStr += Storage.GetFileName(item) + ";";
                                }
                                Dbg.SendEventOnWarning("missing files after download", Storage.GetFileName(missingFilesList[0]), "cdn", lesson.language, lesson.number, 0, missingFilesStr, true);
                            }
                        }



                        // Without a retry, control falls through to the success label.
                        if (shouldRetry) goto retryOrFail;
                    }
                }
            }


        // All downloads done, and results verified

        allWwwsDone:
            wwwInProgress = false;

            // Cancelled attempts reach this label too and stop here without reporting success.
            if (downloadCancelled) yield break;

            lesson.WasDownloaded = true;

            // Forces the bar to full whatever the estimates reached.
            downloadedSize4Progress = totalSize;
            totalProgress = 1;

            DownloadFinished();

            // Ordinary lessons store their measured asset size for the clearing logic.
            if (!lesson.isSystem && !lesson.isSynthetic) {
                Lesson.SetLessonSizeToDict(lesson.number, Lesson.LessonAssetsSize(lesson.number));
                Lesson.SaveLessonsSizesDict();
            }
            // Installs older than two days allow 48 hours before clearing assets, newer ones 2
            // hours.
            float clearDelay = Main.DaysSinceInstall() > 2 ? 48 : 2; // used as hours
            ClearAssets.CheckIfNeedClearLessonAssets(freeSpaceTreshold: 500, ageTreshold: clearDelay);

            yield break;

        retryOrFail:
            wwwInProgress = false;

            // Marks the attempt for retry; DoDownloadAndRetry decides whether another attempt
            // runs.
            shouldRetry = true;

            // Counts every failed attempt, including ones a later retry recovers.
            dn_lessons_failed++;
        }


        void SendAnEvent(string anEvent, string status, bool sendStats = true, string reason = "")
        {
            // Elapsed time runs from the end of the lesson-one wait; in-focus time also leaves out
            // app time out of focus and time spent paused.
            float timeElapsed = Time.realtimeSinceStartup - loadStart;
            float timeInFocus = Main.AppTimeActive() - this.loadStartInFocus - this.timeSpentInPause;

            var eventData = new Dictionary<string, object>{
                { "lessonID", lesson.number.ToString() },
                { "setLanguage", lesson.language },
                { "isSystem", lesson.isSystem ? "true" : "false" },
                { "status", status },
                { "isBackground", HomeScene.IsHidden || lesson.isSystem ? "true" : "false" },
                { "isUpdate", isUpdate ? "true" : "false" },
                { "waitTime", timeElapsed.ToString("f1") },
                { "waitTimeInFocus", timeInFocus.ToString("f1") },
                { "waitTimeForL1", timeSpentWaiting4L1.ToString("f1") }
            };
            if (!string.IsNullOrEmpty(lesson.GetBTIdString)) eventData.Add("btLessonID", lesson.GetBTIdString);
            if (!string.IsNullOrEmpty(reason)) eventData.Add("reason", reason);
            if (!string.IsNullOrEmpty(failureHttpError)) eventData.Add("httpErr", failureHttpError);
            if (lowMemoryWarning) eventData.Add("lowDiskWarn", "true");
            eventData.Add("diskFreeSpace", (Storage.FreeSpace / (1024f * 1024)).ToString("f2"));

            // Stats give MB with three decimals, fps over frames since the last stats event (reset
            // after use) and Mbps as bytes × 8 / (seconds × 10^6); 5,000,000 bytes in 10 s gives
            // 4.000. Under 0.1 s elapsed, fps and rate are empty.
            if (sendStats) {
                string
                    progress = (totalProgress * 100).ToString("f2"),
                    dataDwn = (totalDownloadedBytes / (1024F * 1024)).ToString("f3"),
                    dataDwnImages = (totalDownloadedImagesBytes / (1024F * 1024)).ToString("f3"),
                    dataDwnAudioLoc = (totalDownloadedAudioLocBytes / (1024F * 1024)).ToString("f3"),
                    dataDwnFiles = (totalDownloadedFilesBytes / (1024F * 1024)).ToString("f3"),
                    frameRate = (timeElapsed < 0.1) ? "" : (updateFrames / timeElapsed).ToString("f1"),
                    frameTimeMax = (maxIntervalBetweenUpdates * 1000).ToString("f0"),
                    rateMbps = (timeElapsed < 0.1) ? "" : (totalDownloadedBytes * 8.0f / (timeElapsed * 1000 * 1000)).ToString("f3");
                updateFrames = 0;

                var statsData = new Dictionary<string, object>() {
                    { "progress", progress },
                    { "downloaded_MB", dataDwn },
                    { "downloadedImages_MB", dataDwnImages },
                    { "downloadedAudioLoc_MB", dataDwnAudioLoc },
                    { "downloadedFiles_MB", dataDwnFiles },
                    { "fps", frameRate },
                    { "maxFrameTime_ms", frameTimeMax },
                    { "rate_mbps", rateMbps },
                    { "retries", retryCount },
                    { "filesStarted", filesStartedCount },
                    { "filesFinished", filesFinishedCount },
                };

                if (lastModTimeIncorrect > 0) statsData.Add("badLastModTime", lastModTimeIncorrect);

                // Single-file stats are skipped in developer mode and list at most five names.
                if (individualFiles_Missing > 0 && !Settings.DeveloperMode) {
                    statsData.Add("indvFilesMissing", individualFiles_Missing);
                    statsData.Add("indivFilesDnld", individualFiles_Downloaded);
                    int i = 1;
                    foreach (var item in individualFiles_List) {
                        statsData.Add("indvFile" + i++, item);
                        if (i > 5) break;
                    }
                }

                // Base event keys win over stats and network keys with the same name.
                foreach (var item in statsData) {
                    if (!eventData.ContainsKey(item.Key))
                        eventData.Add(item.Key, item.Value);
                }
                if (DownloadScript.netStatsReportDict != null) {
                    foreach (var item in DownloadScript.netStatsReportDict) {
                        if (!eventData.ContainsKey(item.Key))
                            eventData.Add(item.Key, item.Value);
                    }
                }
            }

            Main.SendEvent(anEvent, eventData);
        }

        void SendFinishedEvent(string status, string reason = "")
        {
            // Marks the lesson finished in Main before the event, for success, cancel and failure
            // alike.
            Main.DownloadsFinished(lesson);
            SendAnEvent("assetsFinishedDownload", status, reason: reason);
        }

        void DownloadFinished()
        {
            // Icons are updated when the lesson is in the current app language.
            if (iconControllers != null && lesson.language == Cyvibex.Common.Settings.Language) {
                int res = Scores.currLangScores.GetScoreByLessonNum(lesson.number);
                foreach (var ctrl in iconControllers) {
                    if (ctrl != null) {
                        ctrl.SetStatus(ctrl.TrySetAvailable(res));
                        ctrl.SetScore(res);
                    }
                }
            }
            Main.DownloadsDone(lesson);

            SendFinishedEvent("success");
            // Saving the version after the event records this lesson version as present.
            Settings.SaveVersionForLesson(lesson.number, lesson.language, lesson.version.ToString());

            // dnldSpeed used for set lessons dnld simult count
            float size = totalSize * 1e-6f; // size in mb
            float timeLoaded = Time.realtimeSinceStartup - startTime;
            // Non-system lessons and the encourage-scene lesson feed the speed estimate in Mbps: 4
            // MB in 8 s gives 4.0. The stored value only rises and needs more than 1 MB.
            if (!lesson.isSystem || (Lesson.systemScene2LessonsMap.ContainsKey(SystemLesson.EncourageScene) && lesson.number == Lesson.systemScene2LessonsMap[SystemLesson.EncourageScene].number)) {
                float dnldSpeedCur = (float)System.Math.Round((size * 8) / timeLoaded, 2);
                if (dnldSpeed < dnldSpeedCur && size > 1) dnldSpeed = dnldSpeedCur;
            }


            // The success callback comes before Deinit, so the job is still in the registry while
            // it runs.
            if (OnFinished != null) OnFinished.Invoke(lesson.number, lesson.language, true, timeLoaded);

            Deinit();
        }

        void DownloadCancelled(string reason = "")
        {
            SendFinishedEvent("cancelled", reason);
        }

        /// <summary>
        /// Highest measured lesson download speed in Mbps, reported as speed_dn.
        /// </summary>
        public static float dnldSpeed = 0;

        void DownloadFailed(string reason)
        {
            // StopDownload runs first so the callback gets failure and the icons reset before the
            // event and the network message.
            StopDownload();
            SendFinishedEvent("failed", reason);

            if (!HomeScene.IsHidden && !lesson.isSystem) DownloadScript.DownloadFailedCheckNetworkMessage(reason, true);
            Deinit();
            // Once a reachable host answers with a non-empty string, open message boxes are
            // closed.
            DownloadScript.DetectReachableHost(jStr => {
                if (!string.IsNullOrEmpty(jStr)) MessageBox.DestroyAll(false);
            });
        }

        /// <summary>
        /// Progress here is a percentage. The stall timer restarts when progress moves by more than
        /// 0.01, is negative, no request is running or the job is paused. The limit is 20 s under
        /// 5% total, 40 s under 20% and 60 s above, cut by 10% when the current request shows no
        /// progress: 10% with a stuck request gives 36 s.
        /// </summary>
        void UpdateTimeout(float progress)
        {
            // have some uncertainity for less time when progress starts from zero
            if (System.Math.Abs(progress - prevProgress) > 0.01f || progress < 0 || !wwwInProgress || downloadPaused) {
                prevProgress = progress;
                progressUpdatedLastTime = Time.realtimeSinceStartup;
            }
            float timeoutStatus = Time.realtimeSinceStartup - progressUpdatedLastTime;

            float timeout = totalProgress < 0.05 ? 20f : totalProgress < 0.2 ? 40f : 60f;
            if (wwwInProgress && www != null && www.progress <= 0.0f) timeout *= 0.9f;
            if (timeoutStatus > timeout) {
                string reason = "network timeout " + timeoutStatus.ToString("f2") + "s, stuck at " + progress.ToString("f0") + "%, lesson_" + lesson.number;

                Dbg.Log("Lesson download failed: " + reason + " - cancelling it", Color.red);
                DownloadFailed(reason);
                dn_lessons_timeout++;
            }
        }

        void UpdateProgress(float progress)
        {
            if (iconControllers != null) {
                foreach (var ctrl in iconControllers) {
                    if (ctrl == null) continue;
                    // The cast truncates, so 42.9% shows as 42.
                    ctrl.UpdateProgress((int)progress);
                }
            }
        }

        /// <summary>
        /// Builds the registry key from the server prefix, the lesson number, the language for
        /// localized types and the type name. Example: production, lesson 12, "en", jsonFile gives
        /// "prod_lesson12_en_jsonFile"; shared image and audio zips leave out the language.
        /// </summary>
        static string GetHashForAsset(Lesson lesson, Lesson.AssetType type)        // the server URLs for each identical assets file must be the same, for priority overriding feature to work
        {
            string hash = Settings.ProductionServer ? "prod" : "stage";
            switch (type) {
                case Lesson.AssetType.jsonFile:
                case Lesson.AssetType.imagesLocalizedZip:
                case Lesson.AssetType.audiosLocalizedZip:
                case Lesson.AssetType.jsonResult:
                    hash += "_lesson" + lesson.number + "_" + lesson.language; break;
                case Lesson.AssetType.imagesZip:
                case Lesson.AssetType.audiosZip:
                case Lesson.AssetType.spineAudiosZip:
                    hash += "_lesson" + lesson.number; break;
                case Lesson.AssetType.alphabetImagesZip:
                    hash += "_alphabet_" + lesson.language; break;
            }
            hash += "_" + type.ToString();
            return hash;
        }

        /// <summary>
        /// DownloadJob is a struct, so the changed copy has to be written back to the dictionary
        /// before pause levels are refreshed.
        /// </summary>
        static void AttachControllerToJob(Lesson lesson, DownloadLessonAssetsController ctrl)
        {
            Lesson.AssetType jsonForJobId = Lesson.AssetType.jsonFile;
            string hash = GetHashForAsset(lesson, jsonForJobId);
            if (jobsRegistry.ContainsKey(hash)) {
                var job = jobsRegistry[hash];
                job.ctrl = ctrl;
                jobsRegistry[hash] = job;
                RefreshPauseStateForAllControllers();
            }
        }

        /// <summary>
        /// Registry entry; ctrl is null until AttachControllerToJob runs, and jobs without a
        /// controller still count for priority and concurrency.
        /// </summary>
        struct DownloadJob
        {
            public int lessonNumber;
            public string language;
            public ulong ts;
            public Lesson.AssetType type;
            public int priority;

            public DownloadLessonAssetsController ctrl;
        }

        /// <summary>
        /// Keyed by GetHashForAsset of the lesson's JSON type, so one lesson and language has at
        /// most one job.
        /// </summary>
        static Dictionary<string, DownloadJob> jobsRegistry = new Dictionary<string, DownloadJob>();


        /// <summary>
        /// Returns false without change when the key exists, which InitializeDownload treats as a
        /// download already running.
        /// </summary>
        static bool AddJobToRegistry(Lesson lesson, Lesson.AssetType type, int priority)
        {
            string hash = GetHashForAsset(lesson, type);
            if (jobsRegistry.ContainsKey(hash)) return false; // already there!

            DownloadJob job;
            job.lessonNumber = lesson.number;
            job.language = lesson.language;
            job.ts = lesson.assetsMeta[(int)type].remoteTs;
            job.type = type;
            job.priority = priority;
            job.ctrl = null;
            jobsRegistry.Add(hash, job);
            return true;
        }

        /// <summary>
        /// One JSON job stands for the whole lesson download.
        /// </summary>
        static bool AddJobToRegistry(Lesson lesson, int priority)
        {
            bool didAddSomething = true;
            if (!AddJobToRegistry(lesson, Lesson.AssetType.jsonFile, priority)) {                     // json file job is enough

                didAddSomething = false;
            }

            return didAddSomething;
        }

        static bool IsJobInRegistry(Lesson lesson)
        {
            string hash = GetHashForAsset(lesson, Lesson.AssetType.jsonFile);                           // json file job is enough
            return jobsRegistry.ContainsKey(hash);
        }

        static void RemoveJobFromRegistry(Lesson lesson, Lesson.AssetType type)
        {
            string hash = GetHashForAsset(lesson, type);
            if (jobsRegistry.ContainsKey(hash)) {
                jobsRegistry.Remove(hash);
                RefreshPauseStateForAllControllers();
            }
        }

        static void RemoveJobFromRegistry(Lesson lesson)
        {
            RemoveJobFromRegistry(lesson, Lesson.AssetType.jsonFile);  // json file job is enough
        }

        /// <summary>
        /// Example: jobs at 0 and -1 get levels 0 and 1, so the system-scene job pauses; a
        /// priority-3 job would give a lesson at 0 level 3 and cancel its request. Jobs without a
        /// controller set the highest priority but receive no pause.
        /// </summary>
        static void RefreshPauseStateForAllControllers()
        {
            // get highest priority from jobs registry
            int highestPriority = -100;
            foreach (var job in jobsRegistry) {
                if (job.Value.priority > highestPriority) highestPriority = job.Value.priority;
            }

            // inform controllers on their new pause statuses
            foreach (var job in jobsRegistry) {
                if (job.Value.ctrl != null) {
                    job.Value.ctrl.Pause(highestPriority - job.Value.priority); // pause level without converting to bool vals
                }
            }
        }

        /// <summary>
        /// Each call toggles a stub job at priority 2: adding it gives lessons at 0 pause level 2,
        /// and the next call removes it.
        /// </summary>
        public static void PauseAllDownloadsTest()                                                  // not to be used in release
        {
            // for testing purposes: toggles a stub job of high priority, which pauses all lower priority downloads
            var annaKarenina = Lesson.CreateStubLesson(144000, "zxq");
            if (!AddJobToRegistry(annaKarenina, 2)) {
                RemoveJobFromRegistry(annaKarenina);
            }

            RefreshPauseStateForAllControllers();
        }

        static bool isImgResultsDownloadingForLanguage(string language)
        {
            bool isDownloading = false;
            // Looks at components on tempObj itself rather than its children.
            foreach (var ctrl in tempObj.GetComponents<DownloadLessonAssetsController>()) {
                if (ctrl != null && ctrl.lesson.language == language && ctrl.isImgResultsDownloading) {
                    isDownloading = true;
                    break;
                }
            }
            return isDownloading;
        }

        /// <summary>
        /// Scans tempObj's children for a controller of the same language whose alphabet zip is in
        /// flight.
        /// </summary>
        static bool isAlphabetDownloadingForLanguage(string language)
        {
            bool isDownloading = false;
            for (int i = 0; i < tempObj.transform.childCount; i++) {
                var obj = tempObj.transform.GetChild(i).gameObject;
                var ctrl = obj.GetComponent<DownloadLessonAssetsController>();
                if (ctrl != null && ctrl.lesson.language == language && ctrl.isAlphabetDownloading) {
                    isDownloading = true;
                    break;
                }
            }
            return isDownloading;
        }

        /// <summary>
        /// Set by CancelAllDownloads to stop the system downloader's loops; InitializeDownload and
        /// StartDownloadingSystemLessons clear it.
        /// </summary>
        static bool cancelAll = false;

        static Action<int, string, bool, bool> sysLessonDownloadedCallback;

        public static bool isSysLessonsDownloadInProgress = false;

        static Coroutine sysLessonDownloaderCoroutine;

        /// <summary>
        /// Written by SystemLessonsDownloaderCallback; the downloader waits until it equals the
        /// lesson it started.
        /// </summary>
        static int sysLessonNumberLastDownloaded = 0;

        public static bool IsDownloading(Lesson lesson)
        {
            return IsJobInRegistry(lesson);
        }

        /// <summary>
        /// Checks if the controller is initialized and actually starts the lesson files download process
        /// </summary>
        /// <param name="priority">+ = higher priority</param>
        public static void InitializeDownload(Lesson lesson, bool isBackground_ = false, bool isUpdate_ = false, Action<int, string, bool, float> OnFinishedCallback = null, int priority = 0, LessonIconController customIconCtrl = null, bool forceNewerJson = false)
        {
            // A download of the same lesson number in another language is cancelled; one in the
            // same language leaves this call with nothing to do.
            bool downloadInProgress = false;
            for (int i = 0; i < tempObj.transform.childCount; i++) {
                var obj = tempObj.transform.GetChild(i).gameObject;
                DownloadLessonAssetsController ctrl = obj.GetComponent<DownloadLessonAssetsController>();
                if (ctrl != null && ctrl.lesson.number == lesson.number) {
                    if (ctrl.lesson.language == lesson.language) {
                        Debug.Log("Lesson#" + lesson.number + " is already being downloaded.");
                        downloadInProgress = true;
                        break;
                    } else {
                        Debug.Log("Lesson#" + lesson.number + " is already being downloaded for language " + ctrl.lesson.language + "; cancelling it to download current language faster");
                        ctrl.Cancel("language_change");
                    }
                }
            }
            if(!downloadInProgress) {
                if (!AddJobToRegistry(lesson, priority)) {
                    Debug.Log("Lesson#" + lesson.number + " is already being downloaded!");
                    downloadInProgress = true;
                }
            }

            if (!downloadInProgress) {
                cancelAll = false;
                // customIconController and forceNewerJson are set before Init, because Init reads
                // the icon at once and DoDownload reads the flag.
                var newDownloadObject = new GameObject("DownloadLessonAssets pr = " + priority);
                newDownloadObject.transform.SetParent(tempObj.transform);
                var ctrl = newDownloadObject.AddComponent<DownloadLessonAssetsController>();
                ctrl.customIconController = customIconCtrl;
                ctrl.forceNewerJson = forceNewerJson;
                ctrl.Init(lesson, isBackground_, isUpdate_, OnFinishedCallback);
                // The controller joins its job after Init, so pause refreshes reach it from then
                // on.
                AttachControllerToJob(lesson, ctrl);
                ctrl.forDebugStr = "number = " + lesson.number + "  language = " + lesson.language;

            }
        }

        /// <summary>
        /// Cancels the specific language lesson download.
        /// </summary>
        public static void CancelDownload(Lesson lesson)
        {
            DownloadLessonAssetsController ctrl = null;
            // Looks for the job whose attached controller shows the same number and language; jobs
            // without a controller cannot be cancelled here.
            foreach (var job in jobsRegistry) {
                if (job.Value.ctrl != null) {
                    var downloadingLesson = job.Value.ctrl.lesson;
                    if (downloadingLesson.number == lesson.number && downloadingLesson.language == lesson.language) {
                        ctrl = job.Value.ctrl;
                        break;
                    }
                }
            }
            if (ctrl != null) {
                ctrl.Cancel("manual");
            }
        }

        /// <summary>
        /// Cancels all the lesson download jobs.
        /// </summary>
        public static void CancelAllDownloads(bool systemOnly = false)                              // kills all children of tempObj, which are DownloadLessonAssetsController(s)
        {
            Dbg.Log("Cancelling all download for " + (systemOnly ? "system" : "all") + " lessons!");

            cancelAll = true;
            // Controllers are gathered first because Cancel removes jobs from jobsRegistry during
            // the loop.
            List<DownloadLessonAssetsController> ctrlsToCancel = new List<DownloadLessonAssetsController>();
            foreach (var job in jobsRegistry) {
                // With systemOnly, jobs below lesson priority (system scenes and music) are
                // cancelled.
                if (job.Value.ctrl != null && (!systemOnly || job.Value.priority < LessonPriority)) {
                    ctrlsToCancel.Add(job.Value.ctrl);
                }
            }
            foreach (var ctrl in ctrlsToCancel) {
                if (ctrl != null) ctrl.Cancel("global");
            }

            // cancel downloadObject service
            DownloadScript.CancelAllDownloads();


            // Both queues are emptied and the system downloader is stopped, so nothing restarts
            // downloads.
            lessonsNumToDnld.Clear();
            lessonsForDnld.Clear();
            if (sysLessonDownloaderCoroutine != null) mainScript.StopCoroutine(sysLessonDownloaderCoroutine);
            sysLessonDownloaderCoroutine = null;
            isSysLessonsDownloadInProgress = false;
        }

        public static int TotalConcurrentDownloads(int minPriority = 0)
        {
            return ConcurentDownloads(minPriority) + DownloadScript.ConcurentDownloads(minPriority);
        }

        /// <summary>
        /// Counts the sum of currently downloading lessons jobs.
        /// </summary>
        public static int ConcurentDownloads(int minPriority = 0)
        {
            // Counts registry jobs at or above minPriority, with or without a controller.
            int res = 0;
            foreach (var job in jobsRegistry) {
                if (job.Value.priority >= minPriority) res++;
            }
            return res;
        }

        static IEnumerator SystemLessonsDownloader(List<Lesson> list)
        {
            // A start with no downloads waits 0.3 seconds first.
            if (ConcurentDownloads() == 0) yield return new WaitForSeconds(0.3f); // if it's called at app start it can wait for lesson views killing etc

            sysLessonNumberLastDownloaded = 0;
            // Lessons run from priority 3 down to -3, one at a time. Below the top priority each
            // waits until no job at priority 0 or above is left, then until its own callback
            // reports it done.
            for (int p = MaxPriority; p >= MinPriority; p--) {
                for (int i = 0; i < list.Count; i++) {
                    var lesson = list[i];
                    if (lesson.downloadPriority == p) {
                        while (!cancelAll && ConcurentDownloads() > 0 && p < MaxPriority) // while (count of ALL downloads) > 0 AND priority is not the highest one
                            yield return new WaitForSeconds(0.2f); // cooldown until all current downloads end

                        if (!cancelAll)
                            InitializeDownload(lesson, true, true, SystemLessonsDownloaderCallback, lesson.downloadPriority);

                        // cooldown until current lesson finishes downloading; because detection of its finishing depends on callback won't work with several downloads, we need to do this check
                        while (!cancelAll && sysLessonNumberLastDownloaded != lesson.number)
                            yield return new WaitForSeconds(0.2f);
                    }
                }
            }

            isSysLessonsDownloadInProgress = false;
            sysLessonDownloaderCoroutine = null;
        }

        public static void SystemLessonsDownloaderCallback(int lessonNumber, string lessonLanguage, bool isSuccess, float dnldTime)
        {
            // Records the finished lesson for the downloader loop and forwards it with the fourth
            // flag set to true.
            sysLessonNumberLastDownloaded = lessonNumber;
            if (sysLessonDownloadedCallback != null) sysLessonDownloadedCallback.Invoke(lessonNumber, lessonLanguage, isSuccess, true);
        }

        /// <summary>
        /// Starts the service IEnumerator that continuously downloads the system lessons
        /// </summary>
        public static void StartDownloadingSystemLessons(List<Lesson> list, Action<int, string, bool, bool> callback)
        {
            // A call while the downloader coroutine exists is ignored.
            if (sysLessonDownloaderCoroutine == null) {
                cancelAll = false;
                sysLessonDownloadedCallback = callback;
                isSysLessonsDownloadInProgress = true;
                sysLessonDownloaderCoroutine = mainScript.StartCoroutine(SystemLessonsDownloader(list));
            }
        }

        static float checkTimerForIcons = 0;

        public static float delayBeforeDnldNextLessons = 0;

        static float startOverLimitQueueTime = 0;

        public static List<int> lessonsNumToDnld = new List<int>();

        public static List<int> lessonsForDnld = new List<int>();

        public static void CheckForDownload()
        {
            if (!DownloadScript.IsInternetReachable) return;

            // Icon download checks run about every 0.05 seconds of accumulated frame time.
            if (checkTimerForIcons < 0.05f) {
                checkTimerForIcons += Time.deltaTime;
            } else {
                checkTimerForIcons = 0;
                if (!AppConfig.AppPreloadedMode) { // turn off for optimization
                    LessonIconController.CheckOptimIconsToDnld();
                }
            }

            // While more than 50 icons are queued, download analytics go out at most every 5
            // seconds.
            if (Time.realtimeSinceStartup - startOverLimitQueueTime > 5 && HomeScene.iconsQueueList.Count > 50) {
                Dbg.Log("SendDnldAnalytics() !!! delay = " + (Time.realtimeSinceStartup - startOverLimitQueueTime), Color.magenta);
                SendDnldAnalytics();
                startOverLimitQueueTime = Time.realtimeSinceStartup;
            }

            // Once the optional delay has counted down, every lesson in lessonsNumToDnld is
            // started and the list is cleared.
            if (lessonsNumToDnld.Count > 0) {
                bool isNeedDnld = false;
                if (delayBeforeDnldNextLessons > 0) {
                    delayBeforeDnldNextLessons -= Time.deltaTime;
                    if (delayBeforeDnldNextLessons <= 0) isNeedDnld = true;
                } else isNeedDnld = true;

                if (isNeedDnld) {
                    for (int i = 0; i < lessonsNumToDnld.Count; i++) {
                        InitializeDownload(Lesson.GetLessonByNumber(lessonsNumToDnld[i]), false, true, OnLessonDownloadFinished, 0);
                    }
                    lessonsNumToDnld.Clear();
                }
            }
        }

        static float dnldTimeLast = -1;
        static int simultanDnldNum = 1;
        public static void OnLessonDownloadFinished(int lessonNumber, string lessonLanguage, bool isSuccess, float dnldTime)
        {
            // Removes the lesson from both queues, sets the number of simultaneous downloads from
            // its time, then fills free slots from lessonsForDnld.
            var firAvLessNum = Lesson.firstAvLessonNumber;
            if (lessonsForDnld.Contains(lessonNumber)) lessonsForDnld.Remove(lessonNumber); // for queue sim dnlds
            if (lessonsNumToDnld.Contains(lessonNumber)) lessonsNumToDnld.Remove(lessonNumber); // for current sim dnlds

            // A time of -1 from failure or cancel leaves the count unchanged; otherwise up to 1.5
            // s gives 8, up to 3 s gives 4 and longer gives 1.
            if (dnldTime != -1) {
                if (dnldTime <= 1.5f) simultanDnldNum = 8;
                else if (dnldTime <= 3f) simultanDnldNum = 4;
                else simultanDnldNum = 1;
                dnldTimeLast = dnldTime;
            }

            if (lessonsForDnld.Count > 0) {
                var downloadingLessons = GetDownloadingLessons();
                // Example: 4 allowed and 1 running gives 3 slots, filled with queued lessons not
                // already pending or downloading.
                int dnldAvCnt = simultanDnldNum - downloadingLessons.Count;
                if (dnldAvCnt > 0) {
                    int iCnt = 0;
                    for (int i = 0; i < lessonsForDnld.Count; i++) {
                        int n = lessonsForDnld[i];
                        if (!lessonsNumToDnld.Contains(n) && !downloadingLessons.Contains(n)) {
                            lessonsNumToDnld.Add(n);
                            iCnt++;
                        }
                        if (iCnt >= dnldAvCnt) break;
                    }
                }
            }
        }

        public static void AddLessonForDownload(int lessonNum)
        {
            // The first lesson added to an empty queue is started at once.
            if (!lessonsForDnld.Contains(lessonNum)) {
                lessonsForDnld.Add(lessonNum);
                if (lessonsForDnld.Count <= 1 && !lessonsNumToDnld.Contains(lessonNum)) lessonsNumToDnld.Add(lessonNum); // for first run when no dnlds
            } else if (lessonsForDnld.Count > 0 && lessonsNumToDnld.Count == 0 && GetDownloadingLessons().Count < simultanDnldNum) {
                lessonsNumToDnld.Add(lessonNum);
            }
        }

        public static List<int> GetDownloadingLessons()
        {
            var res = new List<int>();
            // Queued lessons that have a registry job count as downloading.
            foreach (var item in lessonsForDnld) {
                if (DownloadLessonAssetsController.IsDownloading(Lesson.GetLessonByNumber(item)))
                    res.Add(item);
            }
            return res;
        }

        public static void SendDnldAnalytics()
        {
            // Nothing is sent when every checked counter is zero and no lessons are queued.
            if (HomeScene.stayedGrayOnScroll == 0
                && HomeScene.stayedGrayOnExit == 0
                && HomeScene.gray2tex_b0_5 == 0
                && HomeScene.gray2tex_b1_5 == 0
                && HomeScene.icon_low_dn_b5 == 0
                && HomeScene.icon_low_dn_b5plus == 0
                && HomeScene.icons_dn == 0
                && !HomeScene.icons_failed
                && lessonsForDnld.Count == 0) return;

            int downloadingCnt = GetDownloadingLessons().Count;
            // Queued-but-not-running count, never negative.
            int inQueueCnt = lessonsForDnld.Count > downloadingCnt ? lessonsForDnld.Count - downloadingCnt : 0;

            var dict = new Dictionary<string, object> {
                { "server_dn", Storage.dnldServer},
                { "speed_dn", dnldSpeed},

                { "total_icons", HomeScene.totalIcons},

                { "gray2tex_b0.5", HomeScene.gray2tex_b0_5},
                { "gray2tex_b1.5", HomeScene.gray2tex_b1_5},
                { "gray2tex_b5", HomeScene.gray2tex_b5},
                { "gray2tex_b_5plus", HomeScene.gray2tex_b5plus},

                { "stayedGrayOnScoll", HomeScene.stayedGrayOnScroll},
                { "stayedGrayOnScroll_maxVisibleTime", HomeScene.stayedGrayOnScroll_maxVisibleTime},
                { "stayedGrayOnExit", HomeScene.stayedGrayOnExit},
                { "stayedGrayOnExit_maxVisibleTime", HomeScene.stayedGrayOnExit_maxVisibleTime},

                { "lowres_dn_b0.5", HomeScene.icon_low_dn_b0_5},
                { "lowres_dn_b1.5", HomeScene.icon_low_dn_b1_5},
                { "lowres_dn_b5", HomeScene.icon_low_dn_b5},
                { "lowres_dn_b_5plus", HomeScene.icon_low_dn_b5plus},

                { "fullres_dn_b0.5", HomeScene.icon_good_dn_b0_5},
                { "fullres_dn_b1.5", HomeScene.icon_good_dn_b1_5},
                { "fullres_dn_b5", HomeScene.icon_good_dn_b5},
                { "fullres_dn_b_5plus", HomeScene.icon_good_dn_b5plus},

                { "scroll_in_icons", HomeScene.scroll_in_icons},

                { "stable_period_last", HomeScene.dn_stable_period_last},

                { "lesson_dn", downloadingCnt},
                { "lessons_queue", inQueueCnt},
                { "lessons_finish", Lesson.DownloadedCount},

                { "lessons_failed", dn_lessons_failed}, // download failed (due to http error)
                { "lessons_timeout", dn_lessons_timeout} // download failed (because progress is stuck)
            };
            // The event can be disabled by the "disableIconsDnldAnalytics" feature flag.
            if (!Cyvibex.Common.Features.HasFlag("disableIconsDnldAnalytics")) {
                Main.SendEvent("dnld_progress", dict);
            }
        }

        /// <summary>
        /// Static counters reported as lessons_failed and lessons_timeout; failures are counted per
        /// attempt in DoDownload, timeouts in UpdateTimeout.
        /// </summary>
        public static int dn_lessons_failed = 0;
        public static int dn_lessons_timeout = 0;
    }
}
