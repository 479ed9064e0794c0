/*
 * Runs a task that launches a separately loaded mini-game and keeps its progress. Start first
 * copies any saved TaskMiniGameResult into the static MCtrl fields, then loads the task areas.
 * SetAreas picks the "work" and "work2" areas, which receive the description text, the Start
 * button and an optional image. Pressing Start hides the lesson scene and asks MainController to
 * load the game. Its exit callback restores the scene and shows a best-or-current result label.
 * Its save callback copies MCtrl's state back into the result, so MCtrl is the state shared
 * between this task and the game.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Cyvibex.Models.Results;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Models.Tasks;
using Cyvibex.Utils;
using Cyvibex.IO;
using Cyvibex.Handlers;
using Cyvibex.L10n;
using Cyvibex.Common;
using Friends2d;

namespace Cyvibex.TaskScripts
{

    public class TaskMiniGameScript : TaskScript
    {
        /// <summary>
        /// Set in Start from InitCurrentTask; if the cast yields null, Start stops before any
        /// loading happens.
        /// </summary>
        private TaskMiniGame task;
        /// <summary>
        /// Filled in SetAreas from the area named "work"; it hosts the description text.
        /// </summary>
        private Cyvibex.Models.Tasks.Task.Area workArea;
        /// <summary>
        /// Filled from the area named "work2"; it hosts the Start button and image and is the area
        /// ShiftWorkArea moves.
        /// </summary>
        private Cyvibex.Models.Tasks.Task.Area workArea2;
        private ButtonS_UI startBtn;
        private TaskMiniGameResult result;
        /// <summary>
        /// The number last shown by CreateBestResultObj; SaveResult keeps the larger of this and
        /// the stored best.
        /// </summary>
        private int newBestRes;
        private ISunText youResText;
        private SunSprite toys;
        /// <summary>
        /// Remembers whether the previous label showed the current result rather than the best, so
        /// the background is rebuilt only when that mode changes.
        /// </summary>
        private bool showCurrResultLast = true;
        private SunSprite brBgrObj;
        /// <summary>
        /// The unshifted y of workArea2, captured before any shift so ShiftWorkArea(false) can
        /// return to it.
        /// </summary>
        private float defYpos;
        private GameObject objForHideScene;
        /// <summary>
        /// Outcome of the last mini-game exit, read by CheckAllCorrect.
        /// </summary>
        private bool isAllCorrect;

        protected override void InitOnAwake()
        {
            base.InitOnAwake();
            // Assigned after the base initialisation, so these values replace whatever the base
            // set.
            logTimeouts = new float[] { 3, 7, 14, 28, 60, 120 };
        }

        // Use this for initialization
        void Start()
        {
            // If the task can't be initialised as a TaskMiniGame, nothing else is set up.
            task = (TaskMiniGame)InitCurrentTask();
            if (task == null) return;
            StarScorePanel.Instance.SetFullHiddenMode(true);
            StarScorePanel.Instance.HidePanel();
            // Must run before LoadTaskAreas: SetGameScreenObjs reads result to decide whether to
            // shift workArea2.
            LoadResult();
            LoadTaskAreas(new TaskAreas(SetAreas));
        }

        void OnEnable()
        {
            // Paired with the unsubscribe in OnDisable, so loading progress only reaches this
            // object while it is enabled.
            LoadGameController.ProgressEvent += OnSetProgress;
        }

        void OnDisable()
        {
            LoadGameController.ProgressEvent -= OnSetProgress;
        }

        void SetAreas(Cyvibex.Models.Tasks.Task.Area[] areasData, BoxCollider bkgCollider)
        {
            for (int i = 0; i < areasData.Length; i++)
            {
                // Any area whose name contains "bubble" (ordinal match) only gets its text shadow
                // set here; the other areas are looked up by exact name.
                if (areasData[i].name.IndexOf("bubble", System.StringComparison.Ordinal) > -1)
                {
                    areasData[i].oArea.GetComponentInChildren<BubbleUI_Script>().scptTextUI.SetShadow(ColorUtils.HexToColor("0000A2"), Vector2.one * 2f);
                }
                else if (areasData[i].name == "work")
                {
                    workArea = areasData[i];
                }
                else if (areasData[i].name == "work2")
                {
                    workArea2 = areasData[i];
                }
            }
            // Runs after the loop so both work areas are assigned before the screen objects are
            // placed in them.
            SetGameScreenObjs();
            SetTask();
        }

        // Update is called once per frame
        void Update()
        {
            // The base per-frame update runs only once RunTask has marked the task loaded, while
            // it is not paused and not in preview.
            if (_loaded && !_pause && !PreviewMode) InitBaseTaskUpdate(false, true);
        }

        void SetGameScreenObjs()
        {
            Vector2 arSize = workArea.oArea.GetComponent<BoxCollider>().size;
            
            string txt = (string)task.GetAssetByKey(Cyvibex.Models.Tasks.TaskDummy.FileTypes.Text, "game_text");
            // Short values are treated as localization keys and longer ones as ready text; for
            // example "Hello" (5 chars) is translated, while a full sentence of 15 or more
            // characters is shown as is.
            if (txt.Length < 15)
                txt = Localization.Translate(txt);
            
            ISunText text = UTextCreate.CreateUiTextGO(workArea.oArea.gameObject, "descripText");
            // Color.clear marks an unset area font colour, so the fixed blue is used instead.
            Color itemFontColor = workArea.itemsFontColor == Color.clear? ColorUtils.HexToColor("0000A2") : workArea.itemsFontColor;
            text.Init(new Vector2(arSize.x * 1f, arSize.y * 1f), 
                CyvibexController.padding, CyvibexController.padding * 3, itemFontColor, txt);
            if (workArea.itemsFontEffectType != "normal")
            {
                text.SetShadow(workArea.itemsFontEffectColor, Vector2.one * 2f); 
            }
            text.transf.localPosition = new Vector3(0, 0, -1f);

            // Without a second area, setup ends here: no Start button, image, area shift or bundle
            // version check.
            if (workArea2.oArea == null) return;
            arSize = workArea2.oArea.GetComponent<BoxCollider>().size;
            
            Vector2 btnSize = new Vector2(CyvibexController.ScreenHeight * 0.4f, CyvibexController.ScreenHeight * 0.07f);
            // Despite its name, z is a y coordinate: it puts the button's bottom edge 2·padding
            // above the area's bottom. For area height 100, padding 5 and button height 14: z =
            // -50 + 10 + 7 = -33.
            float z = -arSize.y / 2 + CyvibexController.padding * 2f + btnSize.y / 2f;
            Vector3 pos = new Vector3(0, z, -1);
            
            txt = Localization.Translate("Start");
            startBtn = ButtonS_UI.CreateButtonS(workArea2.oArea.transform, pos, CyvibexController.ButtonTypes.NoIcon, btnSize, CyvibexController.ButtonColors.Blue, txt, 4, false, "");
            startBtn.DoPingPong(PERCENT_WIDTH_TO_MOVE_IN);
            startBtn.SubscribeOnButtonClick((idx) => {
                LoadGame();
            });
            // Top edge of the button; in the example above, -33 + 7 = -26.
            float btnUpperPosY = z + btnSize.y / 2f;

            string rasterName = (string)task.GetAssetByKey(Cyvibex.Models.Tasks.TaskDummy.FileTypes.Image, "game_image");
            // This unbraced if governs only the following GetTexture call.
            if (!string.IsNullOrEmpty(rasterName))

            Storage.GetTexture(task.lesson.rasterImagesPath + rasterName, (tex) => {
                float aspectRatio = tex.width / (float)tex.height;
                // Image height fills the gap between the area top (less padding) and the button
                // top (less 2·padding); in the example, 50 - 5 - (-26) - 10 = 61. The width
                // follows the texture's aspect ratio.
                float tmpHeight = arSize.y / 2f - CyvibexController.padding - btnUpperPosY - CyvibexController.padding * 2f;
                Vector2 imgSize = new Vector2(tmpHeight * aspectRatio, tmpHeight);

                // Centres the image so its top edge sits one padding below the area top: 50 - 30.5
                // - 5 = 14.5 for the example.
                SunSprite.CreateSpriteFromTexture("gameSpr", workArea2.oArea.transform, imgSize, tex).transform.localPosition = 
                    new Vector3(0, arSize.y / 2f - imgSize.y * 0.5f - CyvibexController.padding, -1);
            });

            defYpos = workArea2.oArea.transform.localPosition.y;
            // With no stored best result, the area is raised by 2·padding; CreateBestResultObj
            // later moves it back down when a result label appears.
            ShiftWorkArea(result == null || result.currentBestResult == 0);

            // When the task's "vers" number is greater than the stored "mg_vers", the local bundle
            // file is deleted and the new number is stored. A non-numeric value parses to 0, which
            // never exceeds the stored value (default 0).
            string vers = (string)task.GetAssetByKey(Cyvibex.Models.Tasks.TaskDummy.FileTypes.Text, "vers");
            if (!string.IsNullOrEmpty(vers))
            {
                int newVers;
                int.TryParse(vers, out newVers);
                int currVers = PlayerPrefs.GetInt("mg_vers");
                if (newVers > currVers)
                {
                    string localPath = LoadGameController.assetBundleLocalPath;
                    if (File.Exists(localPath)) File.Delete(localPath);
                    
                    PlayerPrefs.SetInt("mg_vers", newVers);
                }
            }
        }

        void CreateBestResultObj(int resCount, bool showCurrResult = false)
        {
            // The stored best for this task, compared with the count just reported.
            int currBestRes = Models.Results.LessonResult.currentLessonResult.GetTaskBestResult(task.taskId);

            if (resCount > 0 || currBestRes > 0)
            {
                // Shows the stored best unless the caller wants the current result or the new
                // count beats it. With best 8 and count 5, it shows 8, or 5 when showCurrResult is
                // true. With count 0 in current mode it gets 0 and returns without a label.
                newBestRes = currBestRes > resCount && !showCurrResult ? currBestRes : resCount;
                if (newBestRes <= 0) return;

                ShiftWorkArea(false);

                Vector2 size1 = oWorkArea.GetComponent<BoxCollider>().size;
                // Underscores in the translated label become non-breaking spaces. The trailing
                // non-breaking hyphen is the last character, and its position anchors the toys
                // icon below.
                string res = Localization.Translate(showCurrResult? "YouResult" : "BestResult").Replace('_', TextUtils.noBreakSpace)
                    + ":" + TextUtils.noBreakSpace + newBestRes + TextUtils.noBreakSpace + TextUtils.noBreakSpace + TextUtils.noBreakSpace + TextUtils.hyphenNonBreaking;
                // The label and its icon are created once and reused on later calls; only their
                // text and positions are refreshed.
                if (youResText == null) youResText = UTextCreate.CreateUiTextGO(this.gameObject, "youResText");
                Color fontColor = ColorUtils.HexToColor("#85654E");
                Vector2 tr_sz = new Vector2(CyvibexController.ScreenWidth * 0.95f, CyvibexController.padding * 4f);
                youResText.Init(tr_sz, CyvibexController.padding, CyvibexController.padding * 3, fontColor, res);
                // Places the label just below oWorkArea, half a padding under its bottom edge.
                youResText.transf.localPosition = new Vector3(oWorkArea.transform.localPosition.x, oWorkArea.transform.localPosition.y - size1.y * 0.5f - tr_sz.y * 0.5f - CyvibexController.padding * 0.5f, -CyvibexController.padding * 0.1f);
                
                Vector2 toysSize = new Vector2(CyvibexController.padding * 3.2f, CyvibexController.padding * 3f);

               if (toys == null)
                {
                    toys = 
                        SunSprite.CreateSpriteFromTexture("Toys", youResText.transf, toysSize, "Toys", false, false, 0f, 0f, TaskUtils.Anchor.MiddleCenter, true);
                }
                int hpCount = youResText.GetHyphenedText().Length;
                // Character position is divided by the text's scale to get a local x under the
                // text transform, then shifted left by 0.2 of the font size.
                float xPos = youResText.GetCharPosition(hpCount - 1).x / youResText.transf.localScale.x;
                toys.transform.localPosition = new Vector3(xPos - youResText.fontSize / youResText.transf.localScale.x * 0.2f, 0, -CyvibexController.padding * 0.05f); 

                Vector2 bgrSize = new Vector2(youResText.preferredWidth + CyvibexController.padding * 2.5f, tr_sz.y);

                //create or change bgr if newResult
                if (showCurrResult != showCurrResultLast && brBgrObj != null)
                {
                    TaskUtils.DestroyTrf(brBgrObj.transform);
                    brBgrObj = null;
                }

                if (brBgrObj == null)
                    brBgrObj = 
                        SunSprite.CreateSpriteFromAtlas("youResBgd", youResText.transf, bgrSize, "ButtonIconsAtlas", "button2", false, false, 0.5f, 0.5f, TaskUtils.Anchor.MiddleCenter, false);

                brBgrObj.Color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.DefaultBackground];
                brBgrObj.transform.localPosition = new Vector3(0, 0, CyvibexController.padding * 0.1f);

                showCurrResultLast = showCurrResult;
            }
        }

        /// <summary>
        /// true raises the area by 2·padding from wherever it is now, so repeated calls add up;
        /// false always returns to defYpos.
        /// </summary>
        void ShiftWorkArea(bool value)
        {
            Vector3 pos = workArea2.oArea.transform.localPosition;
            pos.y = value ? pos.y + CyvibexController.padding * 2f : defYpos;
            workArea2.oArea.transform.localPosition = pos;
        }

        void LoadGame()
        {
            StartCoroutine(LaodGameIe());
        }

        /// <summary>
        /// Prepares the screen for the mini-game: it pauses background audio, shows loading
        /// progress, hides the navigation bar, pauses the task and hides the Start button. It then
        /// waits one frame before asking for the game.
        /// </summary>
        IEnumerator LaodGameIe()
        {
            CyvibexController.backgroundAudio.PauseAudio();

            LoadingProgress.Instance.gameObject.SetActive(true);
            LoadingProgress.Instance.Show(true, false, -CyvibexController.ScreenHeight / 2.5f, false);
 
            if (CyvibexController._NavigationBar != null && CyvibexController._NavigationBar.IsVisible)
            {
                CyvibexController._NavigationBar.SetVisible(false);
            }

            SetPause(true);
            MCtrl.isDeveloperMode = Settings.DeveloperMode;
            startBtn.gameObject.SetActive(false);
            yield return null;

            string miniGameName = task.miniGameNameStr;
            if (!string.IsNullOrEmpty(miniGameName))
            {
                // The bundle URL is stored as a binary asset keyed by the platform prefix; if
                // there is none, the task exits as a failure with zero toys.
                string assetBundleUrl = (string)task.GetAssetByKey(Cyvibex.Models.Tasks.TaskDummy.FileTypes.Binary, LoadGameController.PlatformOSPrefix);
                if (string.IsNullOrEmpty(assetBundleUrl))
                {
                    Debug.LogWarning("Don't get bundlePath by key = " + LoadGameController.PlatformOSPrefix);
                    ExitFromMiniGame(false, 0);
                    yield break;
                }
                string tmpAssetBundleUrl = Storage.GetUrlFromPath(assetBundleUrl);
                // On success every child of the lesson scene is hidden and mini-game mode is set.
                // On failure the scene is restored and a network message is shown. Either way the
                // loading process is stopped.
                MainController.LoadMiniGame(true, false, miniGameName, tmpAssetBundleUrl, false, Settings.LevelOfDifficulty, (isSucsses) =>
                {
                    if (isSucsses)
                    {
                        for (int i = 0; i < CyvibexController._LessonScene.transform.childCount; i++)
                        {
                            CyvibexController._LessonScene.transform.GetChild(i).gameObject.SetActive(false);
                        }
                        ScorePanel.topbarObj.SetActive(true);
                        CyvibexController.isMiniGameMode = true;
                    }
                    else
                    {
                        ExitFromMiniGame(false);
                        DownloadScript.ShowFailedCheckNetworkMessage(string.Empty, string.Empty, "not loading", null);
                        CyvibexController._NavigationBar.SetTaskMode();
                        LoadingProgress.Instance.gameObject.SetActive(false);
                    }
                    StopLoadingProcess();
                });
                // Called when the game ends, with its outcome and toy count; it leaves mini-game
                // mode and restores the lesson.
                MainController.SubscribeOnExit((isCorrect, toyCount) =>
                {
                    CyvibexController.isMiniGameMode = false;
                    ExitFromMiniGame(isCorrect, toyCount);
                    CyvibexController.HideLoadingIndicator();
                });
                // Lets the game persist its state through SaveResult while it is still running.
                MainController.SubscribeOnSaveNewResult(() =>
                {
                    OnSaveNewResult();
                });
            }
        }
        /// <summary>
        /// Reverses LaodGameIe: it shows the lesson scene, destroys the game object, resumes audio
        /// and unpauses the task. It then reports correctness and refreshes the result label.
        /// </summary>
        void ExitFromMiniGame(bool isSucsess, int toyCount = 0)
        {
            ScorePanel.topbarObj.SetActive(true);
            for (int i = 0; i < CyvibexController._LessonScene.transform.childCount; i++)
            {
                CyvibexController._LessonScene.transform.GetChild(i).gameObject.SetActive(true);
            }
            if (MCtrl.miniGameObj != null)
            {
                Destroy(MCtrl.miniGameObj);
            }
            CyvibexController.backgroundAudio.UnPauseAudio();
            startBtn.gameObject.SetActive(true);
            SetPause(false);
            if (CyvibexController._NavigationBar != null && !CyvibexController._NavigationBar.IsVisible)
            {
                CyvibexController._NavigationBar.SetVisible(true);
            }
            startBtn.transform.localScale = Vector3.one;
            isAllCorrect = isSucsess;
            CheckAllCorrect();
            StopLoadingProcess();
            if (isSucsess)
            {
                // On success the label shows the toy count, unless the stored best is higher.
                CreateBestResultObj(toyCount);
                startBtn.EnableButtonUI(true);
            }
            else
            {
                // On failure the label uses MCtrl's score, showing it as the current result unless
                // the task is already Done.
                CreateBestResultObj(MCtrl.resultScores, !(this.CurrStatus == TaskResult.Status.Done));
            }
        }

        void OnSetProgress(float progress)
        {
            LoadingProgress.Instance.SetProgress(progress);
        }

        protected override void OnDestroyTask()
        {
            CyvibexController.HideLoadingIndicator();
        }

        public override void RunTask(bool isNavigationEnable = true)
        {
            // Returns at once if the task is already running.
            if (isTaskRun()) return;

            StopLoadingProcess();

            bool loadFinished = false;
            CyvibexController._NavigationBar.SetTaskMode();
            MainController.isGameFinished = false;
            // With a stored result, any status beyond Opened clears the forward-button timer. A
            // Done status, outside movie mode, restores the finished state, marks it correct on
            // load and may show the done panel. A task with no result gets a 15-unit timer.
            if (result != null)
            {
                if (CurrStatus > TaskResult.Status.Opened)
                {
                    frwButtonTScript.SetCircleTimer(0);
                }

                if (CurrStatus == TaskResult.Status.Done && !CyvibexController.IsMovieMode)
                {
                    loadFinished = true;
                    RunAnimOnStart();
                    MainController.isGameFinished = true;
                    CheckAllCorrect(true);
                    if (isShowDonePanelOnDone)
                    {
                        ShowDonePanel(false, false, false);
                        SetPause(true);
                        startBtn.EnableButtonUI(true);
                    }
                }
            }
            else
            {
                frwButtonTScript.SetCircleTimer(15);
            }
            CreateBestResultObj(MCtrl.resultScores, !(this.CurrStatus == TaskResult.Status.Done));

            // A task in a group (belongsToGroupId above -1) keeps the navigation bar hidden;
            // otherwise it is shown only when the task was restored as finished.
            if (this.CurrentTask.belongsToGroupId > -1)
            {
                CyvibexController._NavigationBar.SetVisible(false);
            }
            else if (loadFinished && !CyvibexController.IsMovieMode)
            {
                CyvibexController._NavigationBar.SetVisible(true);
            }

            // Setting _loaded enables Update and SaveResult.
            this._loaded = true;
            this.SaveLastTaskId();

            Resources.UnloadUnusedAssets();

            //Auto Tests
            if (Settings.AutoTest)
            {
                // In auto-test mode the task is forced to Done and the lesson advances.
                CurrStatus = TaskResult.Status.Done;
                frwButtonTScript.SetCircleTimer(0, true);

                CyvibexController._LessonNavigation.AnimHelperToFwd(1, false);
            }
        }

        /// <summary>
        /// The mini-game counts as one answer, correct if the last exit succeeded or the task is
        /// already Done.
        /// </summary>
        void CheckAllCorrect(bool isLoad = false)
        {
            SelectedAnswCount = 1;
            NotifyOnNewAnswerGiven(isAllCorrect || currStatus == TaskResult.Status.Done, isLoad);
        }

        void LoadResult()
        {
            // MCtrl is cleared first, so a task with no saved result starts the game from reset
            // values.
            MCtrl.ResetMiniGameRes();
            this.result = (TaskMiniGameResult)LessonResult.GetTaskResult(this.task);
            if (this.result != null)
            {
                currStatus = result.status;
                MCtrl.resultFriendsStr = result.resultFriendsStr;
                MCtrl.resultPlayerKeyStr = result.resultPlayerKeyStr;
                MCtrl.resultAngelStr = result.resultAngelStr;
                // A stored health of 0 or less is replaced by 100.
                MCtrl.resultHealthPoints = result.resultHealthPoints > 0? result.resultHealthPoints : 100;
                MCtrl.resultScores = result.resultScores;
                MCtrl.resultPlayerXpos = result.resultPlayerXpos;
                MCtrl.resultPlayerYpos = result.resultPlayerYpos;
                MCtrl.resultMusicStr = result.resultMusicStr;
            }
        }

        void OnSaveNewResult()
        {
            SaveResult();
        }

        public override void SaveResult()
        {
            // Nothing is saved in preview mode or before RunTask has set _loaded.
            if (PreviewMode || !_loaded) return;
            if (result == null)
            {
                result = new TaskMiniGameResult(task.taskId);
            }
            // The stored best only grows: with a stored 8 and a new 5, 8 is kept.
            result.currentBestResult = Mathf.Max(result.currentBestResult, newBestRes);

            // Game state is copied only when the friends string is non-empty. Such a save raises
            // the status to at least FullyViewed and never lowers it.
            if (!string.IsNullOrEmpty(MCtrl.resultFriendsStr))
            {
                result.resultFriendsStr = MCtrl.resultFriendsStr;
                result.resultPlayerKeyStr = MCtrl.resultPlayerKeyStr;
                result.resultAngelStr = MCtrl.resultAngelStr;
                result.resultHealthPoints = MCtrl.resultHealthPoints > 0 ? MCtrl.resultHealthPoints : 100;
                result.resultScores = MCtrl.resultScores;
                result.resultPlayerXpos = MCtrl.resultPlayerXpos;
                result.resultPlayerYpos = MCtrl.resultPlayerYpos;
                result.resultMusicStr = MCtrl.resultMusicStr;
                if (CurrStatus < TaskResult.Status.FullyViewed) CurrStatus = TaskResult.Status.FullyViewed;
            }
            result.status = currStatus;

            SaveCurrentResult(result);
        }

        protected override bool AnimHelper()
        {
            // Returns the base result unchanged.
            if (!base.AnimHelper()) return false;
            return true;
        }
    }
}
