/*
 * Takes deep-link strings, reads the part after '#' as server, language, difficulty level, lesson
 * ids, task id and a base64 description, and moves the app to that place. CheckDeepLinkActivated
 * checks the link's prefix and starts CheckDeepLinkActivatedIe. That coroutine handles the
 * prefixed forms (activation codes, PBS language mode) and then passes the hash to Goto. Goto
 * starts GotoIe only when neither GotoCo nor Goto2Co is running. GotoIe may switch server, builds
 * lesson icons through GetLessonAndIconCtrl, shows a confirmation dialog and hands off to Goto2Ie,
 * which applies language and level and loads the lesson or the home scene. A resize helper for
 * standalone builds ends by calling Goto with the stored link.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Cyvibex.Common;
using Cyvibex.Handlers;
using Cyvibex.IO;
using Cyvibex.L10n;
using Cyvibex.Models.Tasks;
using Cyvibex.Scenes;
using Cyvibex.Utils;
using UnityEngine;

namespace Cyvibex.Controllers
{
    /// <summary>
    /// MonoBehaviour whose coroutines share state through fields: the running-coroutine handles
    /// block new jumps, lessonsList carries parsed lesson ids to later steps, and the dialog flags
    /// change how GotoIe confirms a jump.
    /// </summary>
    public class DeepLinkCtrl : MonoBehaviour
    {
        string LOGTAG = "DeepLink: ";

        /// <summary>
        /// Set to true when CheckDeepLinkActivated accepts a link, and set back to false only at
        /// the end of CheckDeepLinkActivatedIe, five seconds after its work is done.
        /// </summary>
        public bool IsWaitingForDeeplink { get; private set; }
        /// <summary>
        /// Value of "file_ts=" from the hash query. It is reset to 0 on each GotoIe run, stays 0
        /// when absent or unparsable, and Goto2Ie passes it to the lessons JSON update.
        /// </summary>
        ulong jumpTimestamp;

        /// <summary>
        /// Taken from CyvibexController.mainScript in Awake. The coroutines below poll its start
        /// flags and write the jump targets into it.
        /// </summary>
        private Main main;
        /// <summary>
        /// Last non-empty hash GotoIe started to handle. It is stored together with
        /// isSystemSceneLast.
        /// </summary>
        string hashLast = string.Empty;
        /// <summary>
        /// Non-null while GotoIe runs. Goto ignores new requests while this or Goto2Co is set, so a
        /// jump is dropped rather than queued.
        /// </summary>
        Coroutine GotoCo;
        /// <summary>
        /// Lesson ids parsed from the fourth hash segment. GotoIe clears it on every parse, and
        /// Goto1 and Goto2Ie later read its first entry to scroll the home screen.
        /// </summary>
        List<int> lessonsList = new List<int>();
        /// <summary>
        /// Rewritten by every Goto call. When true, GotoIe skips the lesson availability check and
        /// all confirmation dialogs, and Goto2Ie loads an unknown lesson number anyway.
        /// </summary>
        bool withoutDialogs;
        /// <summary>
        /// Set to true only for external links in the dev app, and not cleared in this class. Once
        /// set, the lesson dialog goes straight on to the jump without waiting for the Go To
        /// button.
        /// </summary>
        bool simpleDialogs;
        /// <summary>
        /// Translated strings that GotoIe fills on each run and Goto1 reads later, so Goto1 needs
        /// no translation calls of its own.
        /// </summary>
        string lessonDownloadingTsl = string.Empty;
        string goToByLinkTsl = string.Empty;
        string cancelBtnNameTsl = string.Empty;

        void Awake()
        {
            // CyvibexController.mainScript must already be assigned when this component awakes,
            // since every coroutine here reads main.
            main = CyvibexController.mainScript;
        }

        /// <summary>
        /// Non-null while a received link is being handled, including the 5 second tail. A second
        /// link that arrives in that time is rejected.
        /// </summary>
        Coroutine CheckDeepLinkActivatedCo;
        bool isSystemSceneLast;
        /// <summary>
        /// Non-null while Goto2Ie runs. Each of Goto2Ie's exit paths sets it back to null itself,
        /// in some cases from a download callback.
        /// </summary>
        Coroutine Goto2Co;

        /// <summary>
        /// Checks and/or goes if deeplink activated
        /// </summary>
        /// <param name="deepLinkStr"></param>
        /// <returns>IsActivated</returns>
        public bool CheckDeepLinkActivated(string deepLinkStr)
        {
            // Null or empty input is not a deep link.
            if (string.IsNullOrEmpty(deepLinkStr)) return false;

            Debug.Log("OverrAct Received DEEPlink: " + deepLinkStr);
            // A link with no '#' is rejected. So is any link that arrives while a previous one is
            // still in progress; it is not queued.
            if (deepLinkStr.IndexOf("#") == -1 || CheckDeepLinkActivatedCo != null) return false;

            // A leading "//" is cut to "/", so "//code_x/#..." becomes "/code_x/#..." and passes
            // the prefix checks below.
            if (deepLinkStr.StartsWith("//"))
                deepLinkStr = deepLinkStr.Remove(0, 1);
            var isUbm = deepLinkStr.StartsWith("/ubm_", StringComparison.OrdinalIgnoreCase);
            var isPbs = deepLinkStr.StartsWith("/pbs/", StringComparison.OrdinalIgnoreCase);
            var isCode = deepLinkStr.StartsWith("/code_", StringComparison.OrdinalIgnoreCase);

            // A link without one of the three prefixes is only accepted when it starts with "#" or
            // "/#". For example "/#prod/en" is accepted and "/foo#x" is rejected.
            if (!(isUbm || isPbs || isCode)) {
                if (!deepLinkStr.StartsWith("#") && !deepLinkStr.StartsWith("/#"))
                    return false;
            }

            IsWaitingForDeeplink = true;
            // The call returns true at once; the actual handling waits on app state inside the
            // coroutine.
            CheckDeepLinkActivatedCo = StartCoroutine(CheckDeepLinkActivatedIe(deepLinkStr, isUbm, isPbs, isCode));
            return true;
        }

        /// <summary>
        /// Runs the prefix-specific step first. Then, for every form except PBS, it waits until
        /// home is ready and a user age is set, and forwards the hash part to Goto as an external
        /// deep link.
        /// </summary>
        IEnumerator CheckDeepLinkActivatedIe(string deepLinkStr, bool isUbm, bool isPbs, bool isCode)
        {
            bool isShowActCodeScene = false;

            if (isUbm) {
                // The id is the text between the prefix and "/#", which must not be at index 0.
                // For example "/ubm_abc/#prod" gives idSign 8, substring "/ubm_abc" and id "abc".
                var idSign = deepLinkStr.IndexOf("/#");
                if (idSign > 0) {
                    var beachId = deepLinkStr.Substring(0, idSign);
                    beachId = beachId.Replace("/ubm_", string.Empty, StringComparison.OrdinalIgnoreCase);
                    Dbg.LogShowOnScreen("AddUBMcode from CheckDeepLinkActivated", Color.white);
                    // Waits frame by frame, with no time limit, until main has its add-data JSON,
                    // because adding the code depends on it.
                    while (!main.IsGetAddDataJson)
                        yield return null;
                    ActivationCodeScene.AddUBMcode(beachId);
                    LoadingProgress.Instance.DownloadAndShowUbmSplash(beachId, main.didMainStartCompletedWithHome, 0f);
                }

            } else if (isPbs) { // deep link for PBS language setting
                Dbg.LogShowOnScreen("Set PBS mode from CheckDeepLinkActivated", Color.white);
                // Global PBS flag. A PBS link only sets the language and never navigates.
                CyvibexController.languagePBSmode = true;
                // The default language for PBS
                var pbsLang = "en-gb";
                var resultLang = pbsLang;
                // Searches for the language if exists from incoming the incoming deep link
                var langIdx = deepLinkStr.IndexOf("#/") + 2;
                if (langIdx > -1) {
                    var nextSlashIdx = deepLinkStr.IndexOf("/", langIdx);
                    if (langIdx > -1 && nextSlashIdx > -1 && nextSlashIdx - langIdx > 2) {
                        pbsLang = deepLinkStr.Substring(langIdx, nextSlashIdx - langIdx);
                        // waiting for languages to be parsed
                        while (Localization.availableLangShortCodes.Length == 0)
                            yield return null;
                        // converts long code into shortcode
                        resultLang = Localization.ToShortCode(pbsLang);
                    }
                }
                // Runs whether or not a language was found, so a PBS link always switches
                // language, at least to the default.
                Settings.switchToLanguage(resultLang, true);
            } else if (isCode) {
                var idSign = deepLinkStr.IndexOf("/#");
                if (idSign > 0) {
                    // The second segment after "/#" is read as a language. For
                    // "/code_ab12/#prod/de/..." the substring "#prod/de/..." splits into
                    // ["#prod","de",...], giving "de".
                    var beachIdParts = deepLinkStr.Substring(idSign + 1).Split('/');
                    var beachId = beachIdParts.Length > 1 ? beachIdParts[1] : string.Empty;
                    if (!string.IsNullOrEmpty(beachId)) {
                        // Long codes containing '-' are turned into short codes. The result is
                        // kept for the language selection scene only if Localization accepts it.
                        beachId = beachId.IndexOf('-') < 0 ? beachId : Localization.ToShortCode(beachId);
                        if (!string.IsNullOrEmpty(beachId) && Localization.IsLanguageAcceptable(beachId)) {
                            LangSelectionScene.langFromDeepLink = beachId;
                        }
                    }
                    // The same variable is then reused for the code itself, which is the text
                    // before "/#" without "/code_". For example "/code_ab12" gives "ab12", which
                    // is added as "AB12".
                    beachId = deepLinkStr.Substring(0, idSign).Replace("/code_", string.Empty);
                    while (!main.IsGetAddDataJson)
                        yield return null;
                    ActivationCodeScene.AddAnyCode(beachId.ToUpper());
                    isShowActCodeScene = true;
                }
            }

            // Non-PBS links wait until home start is complete and the user age is at least 1
            // before any navigation.
            if (!isPbs) {
                while (!main.didMainStartCompletedWithHome || Settings.UserAge < 1)
                    yield return null;

                if (isShowActCodeScene) {
                    // Opens the activation code scene only when it is not already open and a code
                    // process is pending, then waits for that process to finish.
                    if (!ActivationCodeScene.IsInstance && ActivationCodeScene.IsAddedActCodeProcces) {
                        CyvibexController.LoadActivationCodeScene(false, 2);
                    }
                    while (ActivationCodeScene.IsAddedActCodeProcces)
                        yield return null;
                }
                // When the code scene was shown and the user skipped it, the hash is not followed.
                if (!isShowActCodeScene || !ActivationCodeScene.IsSkipWasLast) {
                    string selectedDeeplink1 = null;
                    if (deepLinkStr.StartsWith("#")) {
                        selectedDeeplink1 = deepLinkStr;
                    } else {
                        // Takes the text after the first "/#". For "/code_x/#prod/en" that is
                        // "prod/en", and for "/#prod/en" element 0 is empty and element 1 is
                        // "prod/en". GotoIe strips '#', so the missing '#' does not matter.
                        var strings = deepLinkStr.Split(new string[] { "/#" }, StringSplitOptions.None);
                        selectedDeeplink1 = strings[1];
                    }
                    if (!string.IsNullOrEmpty(selectedDeeplink1)) {
                        // Passed with isExDeepLink true, which sends the analytics event and, in
                        // the dev app, turns on simpleDialogs.
                        CyvibexController.deepLinkCtrl.Goto(selectedDeeplink1, false, true, false);
                    }
                }
            }

            // Keeps IsWaitingForDeeplink true and CheckDeepLinkActivatedCo set for 5 more seconds,
            // so links arriving right after are rejected.
            yield return new WaitForSeconds(5);

            IsWaitingForDeeplink = false;

            CheckDeepLinkActivatedCo = null;
        }

        /// <summary>
        /// This implementation is to keep backward compartibility. Use this.Goto(...) to move to a lesson page.
        /// </summary>
        /// <param name="hash"></param>
        public void Goto(string hash)
        {
            // Shortcut with every flag false: no system scene, not external, dialogs allowed
            // unless LoadAllFromWeb forces them off.
            Goto(hash, false, false, false);
        }
        /// <summary>
        /// The fields withoutDialogs and simpleDialogs are written even when the request is dropped
        /// because a jump is already running, so they affect that running jump's later steps.
        /// </summary>
        public void Goto(string hash, bool isSystemScene = false, bool isExDeepLink = false, bool withoutDialogs = false)
        {
            this.withoutDialogs = withoutDialogs || Settings.LoadAllFromWeb;
            if (Settings.DevApp && isExDeepLink) {
                simpleDialogs = true;
            }
            if (GotoCo == null && Goto2Co == null) {
                GotoCo = StartCoroutine(GotoIe(hash, isSystemScene, isExDeepLink));
            }
        }

        /// <summary>
        /// Waits for app start, parses the hash, optionally switches API server, checks the
        /// requested lessons and asks for confirmation. It then starts Goto2Ie, either directly or
        /// from a dialog button.
        /// </summary>
        IEnumerator GotoIe(string hash, bool isSystemScene = false, bool isExDeepLink = false)
        {
            CyvibexController.ShowLoadingIndicatorSimple();
            // Parsing must wait until home has started and a user age exists, because the defaults
            // below come from Settings.
            while (!main.didMainStartCompletedWithHome || Settings.UserAge <= 0) {
                yield return null;
            }
            Debug.Log(LOGTAG + "GotoIe() called with hash `" + hash + "` passed. Trying to parse the hash.");
            if (string.IsNullOrEmpty(hash)) {
                Dbg.Log(LOGTAG + "Hash is empty, nowhere to go, quitting.", Color.red);
                CyvibexController.HideLoadingIndicatorSimple();
                // Waits one frame before clearing GotoCo, so GotoCo is still set while
                // StartCoroutine returns in Goto.
                yield return null;
                GotoCo = null;
                yield break;
            }
            hashLast = hash;
            isSystemSceneLast = isSystemScene;

            jumpTimestamp = 0;
            try {
                string timestampStr = null;
                // The query after '?' is cut off before parsing. "prod/en/level2/15?file_ts=1700"
                // becomes "prod/en/level2/15" with jumpTimestamp 1700. If there is a '?' but no
                // "file_ts=", an empty string is converted, which throws FormatException; the
                // exception is caught and the timestamp stays 0, while the cut hash is kept.
                var timestampIdx = string.IsNullOrEmpty(hash) ? -1 : hash.IndexOf('?');
                if (timestampIdx >= 0) {
                    var param = "file_ts=";
                    var idx = hash.IndexOf(param, timestampIdx);
                    timestampStr = idx >= 0 ? hash.Substring(idx + param.Length) : "";
                    hash = hash.Substring(0, timestampIdx);
                    jumpTimestamp = Convert.ToUInt64(timestampStr);
                }
            } catch (FormatException fe) {
                Dbg.LogDevWarning(
                    "Exception while parsing timestamp: `" + fe.Message + "`",
                    "badLink", "ts", true
                );
            }
            // Every '#' is removed before splitting on '/'. The segments are 0 server, 1 language,
            // 2 level, 3 lesson ids, 4 task id, 5 base64 description. For example
            // "#stage/de/level3/12/7".
            var hashParts = hash.Replace("#", "").Split(new char[] { '/' });

            bool isUpdateServer = false;
            // Defaults come from the current settings, so a missing or empty segment keeps the
            // current language and level.
            string language = Settings.Language;
            int level = Settings.LevelOfDifficulty;
            int lessonNumber = -1;
            string dialogDescription = string.Empty;
            string taskType = string.Empty;
            var descripText = string.Empty;
            var isNewLessons = false;
            LessonIconController iconController = null;
            lessonsList.Clear();
            var taskId = 0;
            Settings.ApiServerEnum server = Settings.ApiServerEnum.Production;
            string custUrl = null;

            if (hashParts.Length > 0) {
                custUrl = hashParts[0];
                if (!string.IsNullOrEmpty(custUrl)) {
                    var alreadyAlreadyParsedCustApiUrl = false;
                    // "prod" and "stage" pick the named servers and clear custUrl. Any other value
                    // is kept as a custom URL with the Production enum, and the flag is true when
                    // it differs from the value a previous link stored in
                    // Storage.tempServerFromDeepLink.
                    switch(custUrl) {
                    case "prod":
                        server = Settings.ApiServerEnum.Production;
                        custUrl = null;
                        break;
                    case "stage":
                        server = Settings.ApiServerEnum.Staging;
                        custUrl = null;
                        break;
                    default:
                        server = Settings.ApiServerEnum.Production;
                        alreadyAlreadyParsedCustApiUrl = !custUrl.Equals(Storage.tempServerFromDeepLink);
                        break;
                    }
                    // A switch is needed when the enum differs from the current server or a new
                    // custom URL arrived. For example, on staging the link "prod" switches. An
                    // empty first segment, as in "#/en/...", leaves the server alone.
                    if (server != Settings.ApiServer || alreadyAlreadyParsedCustApiUrl) {
                        isUpdateServer = true;
                    }
                }

                if (hashParts.Length > 1) {

                    var deepLinkLanguage = hashParts[1];
                    if (!string.IsNullOrEmpty(deepLinkLanguage)) {
                        // Codes with '-' are turned into short codes. A code that is not
                        // acceptable only logs a warning and keeps the current language. An empty
                        // result is assigned, and the update check below then treats it as no
                        // language passed.
                        deepLinkLanguage = deepLinkLanguage.IndexOf('-') < 0 ?
                            deepLinkLanguage : Localization.ToShortCode(deepLinkLanguage);
                        if (!string.IsNullOrEmpty(deepLinkLanguage) && !Localization.IsLanguageAcceptable(deepLinkLanguage)) {
                            Dbg.LogDevWarning("Language `" + deepLinkLanguage + "` is not acceptable", "badLink", "language", true);

                        } else {
                            language = deepLinkLanguage;
                        }
                    }

                    if (hashParts.Length > 2) {
                        var levelInt = -1;
                        // An empty segment or a bare "level" keeps the current level. Otherwise
                        // "level" is removed and "A" becomes "5", then the 1-based number becomes
                        // an index: "level3" gives 2 and "levelA" gives 4. A parse failure leaves
                        // -1, which becomes -2 and is rejected by the range check.
                        if (!string.IsNullOrEmpty(hashParts[2]) && hashParts[2] != "level") {
                            try {
                                var levelStr = hashParts[2].Replace("level", "").Replace("A", "5");
                                if (!string.IsNullOrEmpty(levelStr)) {
                                    levelInt = Convert.ToInt32(levelStr);
                                }
                            } catch (FormatException fe) {
                                Dbg.LogDevWarning(
                                    "Exception while parsing level: `" + fe.Message + "`",
                                    "badLink", "levelExc", true
                                );
                            }
                            // getting indexes of levels instead of level numbers
                            --levelInt;

                            if (levelInt < 0 || levelInt >= Features.difficultyLevelsWithUniversal) {
                                Dbg.LogDevWarning("Level is not correct (" + levelInt + ")", "badLink", "level", true);
                            } else {
                                level = levelInt;
                            }
                        }

                        if (hashParts.Length > 3) {
                            if (!string.IsNullOrEmpty(hashParts[3])) {
                                // Comma list. A leading "N" marks a new-lessons release.
                                // Non-numeric entries log a warning and negative ones are dropped.
                                // "N,12,14" gives isNewLessons with [12,14] and lessonNumber -1,
                                // while "12" alone gives lessonNumber 12.
                                var lsn = hashParts[3].Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                                if (lsn != null && lsn.Length > 0) {
                                    if (lsn[0] == "N") {
                                        isNewLessons = true;
                                    }
                                    for (var i = isNewLessons ? 1 : 0; i < lsn.Length; i++) {
                                        var lessonId = -1;
                                        if (!int.TryParse(lsn[i], out lessonId)) {
                                            Dbg.LogDevWarning(
                                                "Exception while parsing lesson number: `" + lsn[i] + "`",
                                                "badLink", "lessonId", true
                                            );
                                            lessonId = -1;
                                        }
                                        if (lessonId >= 0) {
                                            lessonsList.Add(lessonId);
                                        }
                                    }
                                    // lessonNumber is set only for exactly one lesson, so a
                                    // multi-lesson link never opens a lesson directly.
                                    if (lessonsList.Count == 1) {
                                        lessonNumber = lessonsList[0];
                                    }
                                }
                            }

                            if (hashParts.Length > 4) {
                                try {
                                    // A task id that cannot be parsed leaves taskId at 0, which
                                    // later means no task type lookup.
                                    taskId = Convert.ToInt32(hashParts[4]);
                                } catch (FormatException fe) {
                                    Dbg.LogDevWarning(
                                        "Exception while parsing task ID: `" + fe.Message + "`",
                                        "badLink", "taskId", true
                                    );
                                }

                                if (hashParts.Length > 5) {
                                    try {
                                        // Base64 of UTF-8 text. When present it replaces the
                                        // dialog title as the dialog's opening text. Invalid
                                        // base64 only logs a warning.
                                        var descripBytes = System.Convert.FromBase64String(hashParts[5]);
                                        descripText = Encoding.UTF8.GetString(descripBytes);
                                    } catch (FormatException fe) {
                                        Dbg.LogDevWarning(
                                            "Exception while parsing descripText: `" + fe.Message + "`",
                                            "badLink", "descripText", true
                                        );
                                    }
                                }

                            }

                        }

                    }

                }

            }

            // Only external links are reported. The reported hash has its query already removed,
            // and the lesson number is -1 for multi-lesson links.
            if (isExDeepLink) {
                var analyticEventName = "DeepLink";
                var parameters = new Dictionary<string, object>();
                parameters.Add("deepLinkStr", hash);
                parameters.Add("deepLinkLang", language);
                parameters.Add("deepLinkLevel", level);
                parameters.Add("deepLinkLessN", lessonNumber);
                parameters.Add("deepLinkTaskId", taskId);
                Main.SendEvent(analyticEventName, parameters);
            }

            var updateLanguage = false;
            var updateLevel = false;
            // An empty language counts as none passed, so no language change is requested.
            if (!string.IsNullOrEmpty(language)) { // language has been passed
                if (Settings.Language != language) {
                    updateLanguage = true;
                }
            }
            if (Settings.LevelOfDifficulty != level) {
                updateLevel = true;
            }

            var dialogTitle = string.Empty;
            // Switch server if needed
            if (isUpdateServer) {
                dialogTitle = Localization.Translate("GoToByLink");
                var dialogDes = Localization.Translate("ServerSwitch") + ": " + server.ToString();
                DialogM.acceleratedAnim = true;
                DialogM.Show("info", dialogTitle, dialogDes, null, true, true, false);
                CyvibexController.ShowLoadingIndicatorSimple();
                CyvibexController.ActivateLoadingProcess();
                yield return new WaitForSeconds(0.1f);

                Dbg.Log(LOGTAG + "Switching to SERVER " + server.ToString() + " (" + custUrl + ")", Color.red);
                bool isSwitched = false;
                ConsoleScene.SwitchServer(server, (bool s) => {
                    isSwitched = true;
                });

                Storage.tempServerFromDeepLink = custUrl;

                var i = 0;
                while (!isSwitched && i++ < 777) {
                    yield return null;
                }
                yield return new WaitForSeconds(0.5f);
                CyvibexController.HideLoadingIndicatorSimple();
            }

            // Written for code outside this class. jumpToTaskId is 0 when the link has no task
            // segment.
            main.jumpToLessonNo = lessonNumber;
            main.jumpToTaskId = taskId;

            var isSucsess = false;
            var isLesson = false;
            var isPublished = false;
            var isLevel = false;
            taskType = String.Empty;

            iconController = null;
            LessonIconController[] iconsCtrls = null;
            dialogDescription = string.Empty;
            // Button index 0 is Cancel and 1 is GoTo; the click handlers below test for idx 1.
            var btnNames = new string[] { Localization.Translate("Cancel"), Localization.Translate("GoTo") };
            var dialogTitleTsl = isNewLessons ? Localization.Translate("NewLessonsRelease") : Localization.Translate("FollowTheLink");
            var languageTsl = Localization.Translate("Language");
            var levelTsl = Localization.Translate("Level");
            lessonDownloadingTsl = Localization.Translate("LessonDownloading");
            goToByLinkTsl = Localization.Translate("GoToByLink");
            cancelBtnNameTsl = Localization.Translate("Cancel");

            // Check lessons availability
            if (!isSystemScene && !withoutDialogs && lessonsList.Count > 0) {
                bool isComplete = false;
                var lessTsl = Localization.Translate("Lesson");
                var LessonNotFoundDialog = Localization.Translate("LessonNotFound");
                var getLessonNotPublishDialog = Localization.Translate("LessonNotPublish");
                var lessonNotAccessDialog = Localization.Translate("LessonNotAccess");
                var taskTsl = Localization.Translate("Task");
                var themeTsl = Localization.Translate("Theme");

                iconsCtrls = new LessonIconController[lessonsList.Count];

                CyvibexController.ShowLoadingIndicatorSimple();

                // If a lessons JSON update is already running, this waits up to 500 frames for it.
                // Otherwise it starts one for the target language and waits until it ends.
                if (CyvibexController.mainScript.TryToUpdateLessonsJsonCo != null) {
                    for (int i = 0; i < 500 && CyvibexController.mainScript.TryToUpdateLessonsJsonCo != null; i++) {
                        yield return null;
                    }
                } else {
                    CyvibexController.mainScript.TryToUpdateLessonsJsonCo = StartCoroutine(CyvibexController.mainScript.DoTryToUpdateLessonsJsonIe(false, updateLanguage, language));
                    yield return CyvibexController.mainScript.TryToUpdateLessonsJsonCo;
                }
                isComplete = false;

                // Lessons are looked up one at a time, waiting up to 200 frames for each callback.
                // isSucsess becomes true if any lookup succeeds, while taskType and isLesson keep
                // the values of the last callback.
                for (int i = 0; i < lessonsList.Count; i++) {
                    GetLessonAndIconCtrl(language, level, lessonsList[i], (main.jumpToTaskId > -1), (bool sucsess, string tType, LessonIconController lc, bool isLess) => {
                        taskType = tType;
                        if (sucsess)
                            isSucsess = sucsess;
                        iconsCtrls[i] = lc;
                        isComplete = true;
                        isLesson = isLess;
                    });
                    for (var k = 0; !isComplete && k < 200; k++) {
                        yield return null;
                    }
                    isComplete = false;
                }

                CyvibexController.StopLoadingProcess();

                if (iconsCtrls.Length > 0) {
                    var theme = string.Empty;
                    DialogM.acceleratedAnim = true;
                    if (isSucsess) {
                        // The first icon that has a lesson leads the dialog. If none exists the
                        // jump ends silently with the indicator hidden.
                        iconController = Array.Find(iconsCtrls, c => c != null && c.Lesson != null);
                        if (iconController == null || iconController.Lesson == null) {
                            GotoCo = null;
                            CyvibexController.HideLoadingIndicatorSimple();
                            yield break;
                        }
                        // isSystemScene is replaced by the found lesson's own flag, and that value
                        // is carried into Goto2Ie.
                        isSystemScene = iconController.Lesson.isSystem;
                        // The dialog is built only after the icon texture arrives, and only if it
                        // is non-null. A description from the link replaces the title. A single
                        // lesson shows its title and task type, and several lessons show the theme
                        // of the first found lesson.
                        iconController.SubscribeOnIconTexture((Texture2D tex) => {
                            if (tex != null) {
                                dialogDescription = "";
                                if (!string.IsNullOrEmpty(descripText)) {
                                    dialogTitle = "";
                                    dialogDescription = descripText;
                                } else {
                                    dialogTitle = dialogTitleTsl;
                                }
                                if (lessonsList.Count == 1) {
                                    dialogDescription += lessTsl + ": " + iconController.Lesson.iconTitle + "\n";
                                    if (!string.IsNullOrEmpty(taskType)) {
                                        var taskThumbnailAlias = Task.ThumbnailAliasFromType(taskType, string.Empty);
                                        dialogDescription += taskTsl + ": " + Localization.Translate(taskThumbnailAlias, language) + "\n";
                                    }
                                } else {
                                    theme = Lesson.GetGroupKeyByLessonId(language, iconController.Lesson.number);
                                    dialogDescription += themeTsl + ": " + Localization.Translate(theme, language) + "\n";
                                }
                                if (updateLanguage)
                                    dialogDescription += languageTsl.ToLower() + ": " + Localization.Translate("language_name", language) + "\n";
                                if (updateLevel)
                                    dialogDescription += levelTsl + ": " + (level + 1);
                                CyvibexController.HideLoadingIndicatorSimple();
                                if (tex != null) {
                                    if (lessonsList.Count == 1) {
                                        // The character threshold is lowered to 30 only for this
                                        // single-icon dialog and set back to 100 right after.
                                        DialogM.charCountTr = 30;
                                        DialogM.Show(iconController.gameObject, dialogTitle, dialogDescription, btnNames);
                                        DialogM.charCountTr = 100;
                                    } else {
                                        var gameObjs = new List<GameObject>();
                                        for (var i = 0; i < iconsCtrls.Length; i++) {
                                            if (iconsCtrls[i] != null)
                                                gameObjs.Add(iconsCtrls[i].gameObject);
                                        }
                                        DialogM.Show(gameObjs, dialogTitle, dialogDescription, btnNames);
                                    }
                                }
                                // With simpleDialogs the jump starts at once without waiting for a
                                // button. The return leaves only this texture callback.
                                if (simpleDialogs) {
                                    Goto1(iconController, dialogTitle, dialogDescription, lessTsl, btnNames);
                                    Goto2Co = StartCoroutine(Goto2Ie(language, lessonNumber, level, iconController, isUpdateServer, updateLanguage, updateLevel, isNewLessons, isSystemScene));
                                    CyvibexController.ShowLoadingIndicatorSimple();
                                    return;
                                }
                                // GoTo (idx 1) switches the dialog to Goto1's progress view and
                                // starts Goto2Ie. Cancel closes the dialog and, if the lessons
                                // were reloaded for another language above, starts a reload for
                                // the current Settings.Language.
                                DialogM.SubscribeToButtonClick((int idx, int selItemNum) => {
                                    if (idx == 1) {
                                        Goto1(iconController, dialogTitle, dialogDescription, lessTsl, btnNames);
                                        Goto2Co = StartCoroutine(Goto2Ie(language, lessonNumber, level, iconController, isUpdateServer, updateLanguage, updateLevel, isNewLessons, isSystemScene));
                                        CyvibexController.ShowLoadingIndicatorSimple();
                                    } else {
                                        DialogM.DestroyObj();
                                        if (updateLanguage) {
                                            CyvibexController.mainScript.TryToUpdateLessonsJsonCo = StartCoroutine(CyvibexController.mainScript.DoTryToUpdateLessonsJsonIe(false, updateLanguage, Settings.Language));
                                        }
                                        CyvibexController.HideLoadingIndicatorSimple();
                                    }
                                });
                            }
                        });
                    } else {
                        // On failure GotoCo is cleared here and Goto2Ie never starts. isPublished
                        // and isLevel are this method's locals, which stay false, so a lesson that
                        // exists gets the not-published text.
                        GotoCo = null;
                        if (!isLesson) {
                            dialogDescription = LessonNotFoundDialog;
                        } else if (!isPublished) {
                            dialogDescription = getLessonNotPublishDialog;
                        } else if (!isLevel) {
                            dialogDescription = lessonNotAccessDialog;
                        }
                        CyvibexController.HideLoadingIndicatorSimple();
                        if (!string.IsNullOrEmpty(dialogDescription)) {
                            dialogDescription += "\n";
                            // Shows the first icon's title when there is one, otherwise the raw
                            // lesson id from the link.
                            dialogDescription += lessTsl + ": " + ((iconsCtrls[0] != null && iconsCtrls[0].Lesson != null) ? iconsCtrls[0].Lesson.iconTitle : lessonsList[0].ToString()) + "\n";
                            dialogDescription += languageTsl + ": " + Localization.Translate("language_name", language) + "\n";
                            dialogDescription += levelTsl + ": " + (level + 1);
                            dialogTitle = dialogTitleTsl;
                            DialogM.Show("alert", dialogTitle, dialogDescription, new string[] { "OK" });
                            DialogM.SubscribeToButtonClick((id) => {
                                DialogM.DestroyObj();
                                CyvibexController.HideLoadingIndicatorSimple();
                            });
                        }
                        yield break;
                    }
                }
            } else { // if "All lessons and themes"
                // With no specific lessons, confirmation is asked only when language or level
                // would change. An open dialog, such as the server switch one, is reused through
                // UpdateContent.
                if (!isSystemScene && !withoutDialogs && (updateLanguage || updateLevel)) {
                    if (updateLanguage) {
                        dialogDescription += languageTsl.ToLower() + ": " + Localization.Translate("language_name", language) + "\n";
                    }
                    if (updateLevel) {
                        dialogDescription += levelTsl + ": " + (level + 1);
                    }
                    CyvibexController.HideLoadingIndicatorSimple();
                    DialogM.acceleratedAnim = true;
                    dialogTitle = dialogTitleTsl;
                    if (DialogM.isShown()) {
                        DialogM.UpdateContent(dialogTitle, dialogDescription, btnNames, true);
                    } else {
                        DialogM.Show("info", dialogTitle, dialogDescription, btnNames, true, true, false);
                    }
                    DialogM.SubscribeToButtonClick((int idx, int selItemNum) => {
                        if (idx == 1) {
                            CyvibexController.ShowLoadingIndicatorSimple();
                            if (idx == 1) {
                                Goto2Co = StartCoroutine(Goto2Ie(language, lessonNumber, level, null, isUpdateServer, updateLanguage, updateLevel, false, isSystemScene));
                            }
                        } else {
                            DialogM.DestroyObj();
                            CyvibexController.HideLoadingIndicatorSimple();
                        }
                    });
                } else {
                    // No dialog is needed, so the jump goes straight to Goto2Ie.
                    Goto2Co = StartCoroutine(Goto2Ie(language, lessonNumber, level, null, isUpdateServer, updateLanguage, updateLevel, false, isSystemScene));
                }
            }

            // In the dialog paths Goto2Co may still be null here, because the button callback
            // starts it later. Yielding null then waits only one frame, and GotoCo is cleared
            // while the dialog is still open.
            yield return Goto2Co;
            GotoCo = null;
        }

        /// <summary>
        /// Acts only for a single lesson. It replaces the dialog with either a downloading message
        /// or a go-to message, plus a lone Cancel button. Cancel stops a running download, closes
        /// the dialog, loads home and scrolls to the first lesson id. The parameters are
        /// overwritten locally, and the caller's values stay as they were.
        /// </summary>
        void Goto1(LessonIconController iconController, string dialogTitle, string dialogDescription, string lessTranslate, string[] btnNames)
        {
            if (lessonsList.Count == 1) {
                if (!iconController.Lesson.WasDownloaded) {
                    dialogTitle = string.Empty;
                    dialogDescription = lessonDownloadingTsl + "\n\n";
                } else {
                    dialogTitle = goToByLinkTsl;
                    dialogDescription = string.Empty;
                }
                CyvibexController.HideLoadingIndicatorSimple();
                dialogDescription += lessTranslate + ": " + iconController.Lesson.iconTitle;
                btnNames = new string[] { cancelBtnNameTsl };
                DialogM.UpdateContent(iconController.gameObject, dialogTitle, dialogDescription, btnNames, true);
                DialogM.SubscribeToButtonClick((id) => {
                    if (iconController.IsBeingDownloaded())
                        DownloadLessonAssetsController.CancelDownload(iconController.Lesson);
                    DialogM.DestroyObj();
                    CyvibexController.LoadHome(false, true);
                    if (lessonsList.Count > 0 && HomeScene.isGameObject) {
                        HomeScene.Instance.ScrollToLessonIconByLessId(lessonsList[0], true, false);
                    }
                });
            }
        }

        /// <summary>
        /// Applies language and level, clears cached lessons if either changed, makes sure a
        /// lessons JSON is available, then loads the lesson, downloading its assets first if
        /// needed, or goes home. Every path clears Goto2Co itself, which releases the block in
        /// Goto.
        /// </summary>
        private IEnumerator Goto2Ie(string language, int lessonNumber, int level, LessonIconController iconController, bool isUpdateServer, bool updateLanguage, bool updateLevel, bool isNewLessons, bool isSystemScene = false)
        {
            if (updateLanguage) {
                // isPreventDestroy keeps the confirmation dialog alive through CleanScene and the
                // language switch. It is released after one second.
                DialogM.isPreventDestroy = true;
                this.main.CleanScene();
                CyvibexController.LoadHomeBackground();

                Dbg.Log(LOGTAG + "Switching to Language " + language, Color.green);
                Settings.switchToLanguage(language, true);
                if (Settings.LoadAllFromWeb) {
                    LogConsoleLocal.Instance.AddLog("SWITCH LANGUAGE: " + language, false);
                }
                yield return new WaitForSeconds(1f);
                DialogM.isPreventDestroy = false;

            } else {
                CyvibexController.LoadHomeBackground();
            }
            // Compares with the current setting rather than the updateLevel flag, so the level is
            // also set when it differs for any other reason.
            if (Settings.LevelOfDifficulty != level) {
                Dbg.Log(LOGTAG + "Switching to LEVEL #" + level, Color.green);
                Settings.LevelOfDifficulty = level;
            }

            // The home scene, the loaded lessons and Unity's asset cache are dropped so they are
            // rebuilt for the new language or level.
            if (updateLanguage || updateLevel) {
                if (HomeScene.isGameObject) {
                    HomeScene.DestroyInstance();
                }
                Lesson.Clear();
                Caching.ClearCache();
            }

            // The path is built from Settings.Level and the target language. A missing file forces
            // the update below even when the language did not change.
            var pathLessonsJson = Storage.GetLessonsJsonPath(language, Settings.Level);
            var isExistedlessonsJson = Storage.FileExists(pathLessonsJson);

            var isAlreadyUpdate = false;

            if (updateLanguage || !isExistedlessonsJson) {
                // Waits for a running update for up to 7777 frames when loading everything from
                // the web, otherwise 500. If no lessons are loaded after that, it cancels
                // downloads and forces an update with jumpTimestamp; isAlreadyUpdate records
                // whether that update happened.
                for (var i = 0; CyvibexController.mainScript.TryToUpdateLessonsJsonCo != null && i < (Settings.LoadAllFromWeb ? 7777 : 500); i++) {
                    yield return null;
                }
                if (Lesson.Count <= 0) {
                    DownloadLessonAssetsController.CancelAllDownloads(false);
                    CyvibexController.mainScript.TryToUpdateLessonsJsonCo = StartCoroutine(CyvibexController.mainScript.DoTryToUpdateLessonsJsonIe(true, true, language, jumpTimestamp, (isUpd) => {
                        isAlreadyUpdate = isUpd;
                    }));
                    yield return CyvibexController.mainScript.TryToUpdateLessonsJsonCo;
                    HomeScene.Instance.HideSceneInternal(true);
                }
            }

            // Only a positive single lesson number opens a lesson. New-lessons links and
            // multi-lesson links go home and scroll instead.
            if (lessonNumber > 0 && !isNewLessons) {
                if (Settings.LoadAllFromWeb)
                    LogConsoleLocal.Instance.AddLog("Start LOAD Lesson #" + lessonNumber + "...", true);
                // Without a home scene and with an empty lesson index, the lessons are built from
                // the stored JSON so GetLessonByNumber can find the lesson.
                if (!HomeScene.isGameObject && Lesson.lessonsIdx.Count <= 0) {
                    //InitializeLessonsFromJson
                    var json = Storage.FileExists(pathLessonsJson) ? Storage.ReadString(pathLessonsJson) : null;
                    if (!string.IsNullOrEmpty(json)) {
                        Lesson.InitializeLessonsFromJson(json);
                    }
                }
                // System lessons are loaded directly, with no download check.
                if (isSystemScene) {
                    CyvibexController.LoadLesson(lessonNumber, true);
                    Goto2Co = null;
                } else {
                    HomeScene.lessonNumberLast = lessonNumber;
                    var les = Lesson.GetLessonByNumber(lessonNumber);
                    if (les != null) {
                        // A downloaded lesson that needs no further download loads at once.
                        // Otherwise the icon shows a downloading state and the lesson loads only
                        // if the download succeeds. Goto2Co is cleared in the callback either way,
                        // so new jumps stay blocked until the download ends.
                        if (les.IsDownloaded && !les.IsNeedDownloadForY7) {
                            CyvibexController.LoadLesson(lessonNumber, false);
                            Goto2Co = null;
                        } else {
                            if (iconController != null) {
                                if (les != null) {
                                    iconController.Lesson = Lesson.GetLessonByNumber(lessonNumber);
                                }
                                iconController.SetStatus(LessonIconBase.Status.BeingDownloaded);
                            }
                            DownloadLessonAssetsController.InitializeDownload(les, false, true, (lNum, lLang, isSuccess, t) => {
                                if (isSuccess) {
                                    CyvibexController.LoadLesson(lessonNumber, false);
                                }
                                Goto2Co = null;
                            }, 0, iconController);
                        }
                    } else if (withoutDialogs) {
                        CyvibexController.LoadLesson(lessonNumber);
                        Goto2Co = null;
                    } else {
                        yield return null;
                        Goto2Co = null;
                    }
                }

            } else {
                // Home path: the timestamped update runs only if the forced update above did not
                // already happen.
                if (jumpTimestamp > 0 && !isAlreadyUpdate) {
                    main.TryToUpdateLessonsJson(false, true, jumpTimestamp);
                }
                CyvibexController.HideLoadingIndicatorSimple();
                CyvibexController.LoadHome(false, true);
                // Waits one frame so the home scene exists before scrolling to the first requested
                // lesson.
                yield return null; // for the HomeScene.cs scene start
                if (lessonsList.Count > 0 && HomeScene.isGameObject) {
                    HomeScene.Instance.ScrollToLessonIconByLessId(lessonsList[0], true, false);
                }
                Goto2Co = null;
            }
        }

        /// <summary>
        /// Looks up the lesson and reports (success, task type, icon, lesson exists) through the
        /// callback, once on each path. Success needs a published lesson (or developer mode) that
        /// is visible at the given level. The icon is created under objectsTrf with its button
        /// script destroyed, so it only serves as a dialog picture.
        /// </summary>
        void GetLessonAndIconCtrl(string language, int levelOfDiff, int lessonNum, bool isGetTaskType, Action<bool, string, LessonIconController, bool> callback)
        {
            var isLevel = false;
            var isLesson = false;
            var isPublished = false;
            var isSucsess = false;
            var taskType = String.Empty;

            Lesson.GetSpecificLesson(language, lessonNum, (lesson) => {

                LessonIconController iconController = null;

                if (lesson != null) { // if lesson exists
                    isLesson = true;
                    isPublished = lesson.published || Settings.DeveloperMode;
                    isLevel = lesson.IsVisibleByLevel(levelOfDiff);
                    if (isPublished && isLevel) {
                        // create lessonIconController
                        var pos = new Vector3(0, 0, CyvibexController.padding * 10);
                        var trf = CyvibexController.objectsTrf;
                        var ic = true;
                        var dt = false; var us = false;
                        iconController = LessonIconController.CreateInstance(trf, lesson, 0, pos, false, false, ic, dt, us);

                        iconController.HideStatusObj();
                        Destroy(iconController.ButtonScrt);

                        iconController.Lesson = lesson;
                        Vector3 scale = iconController.transform.localScale;
                        // The icon's depth is scaled to a tenth of its size.
                        scale.z *= 0.1f;
                        iconController.transform.localScale = scale;

                        isSucsess = true;

                        // The task type is looked up only for a positive task id. The JSON is
                        // parsed partially and the first matching task's type is taken. Empty JSON
                        // shows a network message but still reports success with an empty task
                        // type.
                        if (isGetTaskType && main.jumpToTaskId > 0) {
                            lesson.GetLessonJson((json) => {
                                if (string.IsNullOrEmpty(json)) {
                                    DownloadScript.DownloadFailedCheckNetworkMessage("empty json", true);
                                } else if (lesson.UpdateFromJson(json, Lesson.TaskParsing.PartialTaskParsing)) {
                                    foreach (var taskInformation in lesson.SomePropertiesOfTasks) {
                                        if (taskInformation.taskId == main.jumpToTaskId) {
                                            taskType = taskInformation.type;
                                            break;
                                        }
                                    }
                                } else {
                                    Debug.LogWarning("Damaged lesson JSON!!");
                                }
                                callback?.Invoke(isSucsess, taskType, iconController, isLesson);

                            });

                        } else {
                            callback?.Invoke(isSucsess, string.Empty, iconController, isLesson);

                        }

                    } else {
                        callback?.Invoke(isSucsess, string.Empty, iconController, isLesson);

                    }
                } else {
                    callback?.Invoke(false, string.Empty, iconController, isLesson);

                }
            });
        }

        /// <summary>
        /// Sizes the standalone window to the display work area minus an estimated caption and
        /// border height, with width = height / aspect. Then it moves the window to the top edge,
        /// keeping its x, and resets the camera background.
        /// </summary>
        public IEnumerator ResizeStandaloneIe(float aspect)
        {
            var r = Screen.currentResolution;
            // Window header height. It's not easy to get it, so we just approximate it.
            var coeff = 0.93f;
            // The coefficient is used only when the work area height is 0.
            if (Application.platform == RuntimePlatform.OSXPlayer)
                coeff = 0.87f;

            var workAreaHeight = 0;
            var display = Screen.mainWindowDisplayInfo;
            workAreaHeight = (int)display.workArea.height;

            int standardHeaderHeight = 0;
            var metrics = WinNonClientMetrics.GetMetrics();
            // Example: caption 23 and border 1 give (int)31.05 + 4 = 35. A work area of 1040 then
            // gives h = 1005, and with aspect 2 the window is 502 by 1005.
            standardHeaderHeight = ((int)(metrics.iCaptionHeight * 1.35f) + metrics.iBorderWidth * 4);

            var h = workAreaHeight > 0 ? workAreaHeight - standardHeaderHeight : (int)(r.height * coeff);
            Screen.SetResolution((int)(h / aspect), h, false);

            var winRect = new Vector2Int(Screen.mainWindowPosition.x, 0);
            Screen.MoveMainWindowTo(ref display, winRect);

            CyvibexController.mainCamera.backgroundColor = CyvibexController.MainCameraDefColor;
            yield return null;
        }

        /// <summary>
        /// Public entry point that starts the resize-and-restart coroutine.
        /// </summary>
        public void ResizeAndRestartStandalone(float aspect, string deeplinkText)
        {
            StartCoroutine(ResizeAndRestartStandaloneIe(aspect, deeplinkText));
        }

        /// <summary>
        /// Waits 0.2 s between resizing, safe area setup and the developer panel so each step runs
        /// on a later frame. It then follows the stored link as a non-external jump with dialogs
        /// off.
        /// </summary>
        private IEnumerator ResizeAndRestartStandaloneIe(float aspect, string deeplinkText)
        {
            yield return new WaitForSeconds(0.2f);
            yield return StartCoroutine(ResizeStandaloneIe(aspect));
            yield return new WaitForSeconds(0.2f);
            CyvibexController.InitSafeArea();
            yield return new WaitForSeconds(0.2f);
            if (Settings.DeveloperMode) {
                DevPanel.Instance.CreatePanel();
            }
            Goto(deeplinkText, false, false, true);
        }

    }
}
