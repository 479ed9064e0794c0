/*
 * Drives the star score panel and a drop-down listing star counts for rewards and for each
 * language, each row with an icon. One lazily created instance lives in a static field; Awake sets
 * up its collider, ButtonS component and star settings. DestroyInstance removes the panel together
 * with the top bar and resets the shared static state. Every score text update rebuilds or
 * refreshes the drop-down rows through UpdateScoreLangPanel, which stacks rows downward and parks
 * the panel at its hidden position. SwitchScoreLangPanel tweens that panel between hidden and
 * shown and can schedule an automatic hide.
 */
using Cyvibex.Handlers;
using Cyvibex.Utils;
using System;
using System.Collections;
using DG.Tweening;
using Cyvibex.L10n;
using UnityEngine;

namespace Cyvibex.TaskScripts.Common
{
    /// <summary>
    /// Score panel for stars used in multiple activities.
    /// </summary>
    public class StarScorePanel : ScorePanel
    {
        const float spWidth = 116f; // panel width, as the diamond score panel
        static StarScorePanel instance;
        /// <summary>
        /// Static, so the 500-star achievement is unlocked at most once per run; DestroyInstance
        /// does not reset it.
        /// </summary>
        static bool achievementUnlocked;
        static ButtonS bs;
        /// <summary>
        /// Row transforms keyed by the reward key or a language short code; a key is present only
        /// after its row was created.
        /// </summary>
        private Hashtable scoreLangTrfs = new Hashtable();
        /// <summary>
        /// Language used by the previous layout; a change lets missing rows be created instead of
        /// only repositioning existing ones.
        /// </summary>
        private string langLast = string.Empty;
        private Transform scLgGroupTrf;
        private Transform panelBgr;
        private SunSprite panelSpr;
        private float shownPosY;
        private float hiddenPosY;
        /// <summary>
        /// True while the drop-down is shown; it flips only when a tween completes, and every
        /// relayout resets it to false.
        /// </summary>
        private bool isShownScLgPanel;
        private Tweener scPanelTw;
        private tk2dUIMask panelMask;
        private ScrollingHelper scrollingHelper;

        public static StarScorePanel Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new GameObject("score_frame").AddComponent<StarScorePanel>();
                }
                return instance;
            }
        }

        public static bool IsInstance
        {
            get
            {
                return instance != null && instance.gameObject != null;
            }
        }

        /// <summary>
        /// Returns the cached bs when set; otherwise it looks the component up, which creates the
        /// panel through Instance if none exists.
        /// </summary>
        public static ButtonS ButtonScript
        {
            get { return bs != null ? bs : Instance.GetComponent<ButtonS>(); }
        }

        public static void SubscribeOnClick(Action<int> onClick)
        {
            if (Instance != null && ButtonScript != null)
            {
                ButtonScript.SubscribeOnButtonClick(onClick);
            }
        }

        
        /// <summary>
        /// Destroy the score panel instance.
        /// </summary>
        public static void DestroyInstance()
        {
            // Disables the component before destroying it, then resets the static positions to -1,
            // the idle timer and the forced-shown flag, and stops the progress indicator's
            // coroutines; lessonProgressInd must be non-null here.
            if (instance != null)
            {
                instance.enabled = false;
                if (instance.transform != null)
                {
                    TaskUtils.DestroyTrf(instance.transform);
                }
                if (topbarObj != null)
                {
                    if (topbarObj.transform != null)
                    {
                        TaskUtils.DestroyTrf(topbarObj.transform);
                    }
                    topbarObj = null;
                }
                yShownPosition = -1;
                currentHiddenPosY = -1;
                yHiddenPosition = -1;
                yHalfHiddenPosition = -1;
                timeIdleSt = 0;
                ForceStayShown = false;
                lessonProgressInd.StopRunningCoroutines();
                lessonProgressInd = null;
                instance = null;
            }
        }

        void Awake()
        {
            _panelCollider = gameObject.AddComponent<BoxCollider>();
            // The collider's size is later read back by UpdateScoreLangPanel as the width of the
            // row area.
            _panelCollider.size = new Vector2(spWidth, 72);
            OnAwake();
            spineName = name = "star_score";
            DirectionToShiftScoreBoard = 1;
            gameObject.AddComponent<ButtonS>();
            isStars = true;
            // Without result stars, the panel's default z is derived from the top bar z plus
            // padding.
            if (!AppConfig.showResultStar)
            {
                panelZposDef = -topBarPosZ + padding;
            }
        }

        public override void AddAdditionalScore(int scoreToAdd)
        {
            base.AddAdditionalScore(scoreToAdd);
            if (CyvibexController.achievementHandler != null)
            {
                Dbg.LogDebug("---- star count: " + Scores.TotalScores);
            }
            // Checked after every added score. Once total stars reach 500 and a handler exists,
            // the handler's Stars500 achievement is unlocked; the platform achievement is also
            // unlocked, but only when signed in.
            if (!achievementUnlocked &&
                CyvibexController.achievementHandler != null && Scores.TotalScores >= 500)
            {
                if (PlayGamesScript.signedIn)
                {
                    PlayGamesScript.UnlockAchievement("YOUR_ACHIEVEMENT_ID");
                }
                CyvibexController.achievementHandler.UnlockAchievement(CyvibexController.AchievementsIds.Stars500, PlayGamesScript.signedIn);
                achievementUnlocked = true;
            }
        }

        /// <summary>
        /// Sets actualScore without the base refresh that UpdateScore runs.
        /// </summary>
        public void UpdateScoreOnly()
        {
            actualScore = Scores.TotalScores;
        }

        public override void UpdateScore()
        {
            actualScore = Scores.TotalScores;
            base.UpdateScore();
        }

        public override void SetScoreText(int score = 0, bool animate = true)
        {
            base.SetScoreText(score, animate);
            UpdateScoreLangPanel();
        }

        public void SwitchScoreLangPanel(bool forceHide = false, bool autoHide = true)
        {
            // Opening a hidden panel rebuilds its rows from scratch to match the current scores
            // and languages; the rebuild leaves the panel parked at its hidden position before the
            // tween starts.
            if (!isShownScLgPanel && !forceHide) //show
            {
                if (scLgGroupTrf != null)
                {
                    TaskUtils.DestroyTrf(scLgGroupTrf);
                    scLgGroupTrf = null;
                    scoreLangTrfs.Clear();
                }
                CreateScoreLangPanel();
            }
            if (panelBgr != null)
            {
                // A tween that is still playing blocks a new toggle, except a forced hide, which
                // starts another tween anyway.
                if ((scPanelTw == null || !scPanelTw.IsPlaying()) || forceHide)
                {
                    scPanelTw = panelBgr.DOLocalMoveY(isShownScLgPanel || forceHide ? hiddenPosY : shownPosY, 0.3f).OnComplete(
                        delegate
                            {
                                // The flag flips only on completion, so a forced hide also sets it
                                // to false explicitly, whatever its previous value.
                                isShownScLgPanel = !isShownScLgPanel;
                                if (forceHide)
                                {
                                    isShownScLgPanel = false;
                                }
                                if (isShownScLgPanel && autoHide)
                                {
                                    // Restarting the coroutine makes the 2.5-second countdown run
                                    // from the latest opening.
                                    if (autoHideCo != null)
                                    {
                                        StopCoroutine(autoHideCo);
                                    }
                                    autoHideCo = StartCoroutine(AutoHideScoreLangPanel());
                                }
                            });
                }
            }

        }

        Coroutine autoHideCo;
        IEnumerator AutoHideScoreLangPanel()
        {
            yield return new WaitForSeconds(2.5f);
            SwitchScoreLangPanel(true);
            // The extra half second covers the 0.3-second hide tween before autoHideCo is cleared.
            yield return new WaitForSeconds(0.5f);
            autoHideCo = null;
            yield return null;
        }

        public void CreateScoreLangPanel()
        {
            UpdateScoreLangPanel();
        }

        public void UpdateScoreLangPanel()
        {
            // Rows step downward: row n sits at -(ySpace + yStep*n), where n counts only rows that
            // exist. With padding 10, yStep is 30 and ySpace 50, so the reward row, the
            // current-language row and one further row sit at -50, -80 and -110.
            float yStep = CyvibexController.padding * 3f;
            float ySpace = CyvibexController.padding * 5;
            float textPosY = 0;
            string lang = Cyvibex.Common.Settings.Language;
            Vector2 textSize = transform.GetComponent<BoxCollider>().size;
            Vector2 textOffset = new Vector2(textSize.x / 2, CyvibexController.padding * 2.5f);
            bool needNewSetup = (scLgGroupTrf == null);
            if (scLgGroupTrf == null)
            {
                scLgGroupTrf = new GameObject("ScoreLgGroupObj").transform;
                scLgGroupTrf.SetParent(transform);
                scLgGroupTrf.localPosition = Vector3.zero;
            }

            int yStepScore = 0;
            textPosY = -ySpace - (yStep * yStepScore);
            // The reward row comes first, then the current language, then the other available
            // languages in Localization order; each call adds 1 to the step only if its row
            // exists.
            yStepScore += UpdateScoreLgObjs(Scores.rewardKeyName, scLgGroupTrf, textOffset, textPosY);
            
            textPosY = -ySpace - (yStep * yStepScore);
            yStepScore += UpdateScoreLgObjs(lang, scLgGroupTrf, textOffset, textPosY);

            // With the same language and an existing group, other-language rows are only moved and
            // resized and keep their text; otherwise missing rows may be created.
            bool updateOnly = (lang == langLast && !needNewSetup);
            if (lang != langLast)
            {
                langLast = lang;
            }
            string[] avShortLangCodes = Localization.GetAvailableLangShortCodes();
            for (int i = 0; i < avShortLangCodes.Length; i++)
            {
                string lsCode = avShortLangCodes[i];
                if (lsCode != lang)
                {
                    textPosY = -ySpace - (yStep * yStepScore);
                    int pad = updateOnly ? UpdateTextSizeAndPosOnly(lsCode, textOffset, textPosY) : UpdateScoreLgObjs(lsCode, scLgGroupTrf, textOffset, textPosY);
                    yStepScore += pad;
                    // When the final language produced no row, textPosY sits one step below the
                    // last row and is moved back up by yStep.
                    if(i == avShortLangCodes.Length - 1 && pad == 0)
                    {
                        textPosY += yStep;
                    }
                }
            }
            float panelWidth = textSize.x - CyvibexController.padding / 4;
            // Height runs from the top to the last row plus 2*padding, capped at 90% of the screen
            // height; a last row at -110 with padding 10 gives 130.
            float panelHeight = Mathf.Abs(textPosY) + CyvibexController.padding * 2;
            if (panelHeight > CyvibexController.ScreenHeight * 0.9f)
            {
                panelHeight = CyvibexController.ScreenHeight * 0.9f;
            }
            Vector2 bgPanelSize = new Vector2(panelWidth, panelHeight);
            Vector2 sizePanelMask = new Vector2(textSize.x, CyvibexController.padding * 6);
            // The background panel and mask are created once and afterwards only resized.
            if (panelBgr == null)
            {
                panelSpr = TaskUtils.CreateCustomPanel(transform, Vector3.zero,
                                                              bgPanelSize,
                                                              "panelCircle", 0.3f, TaskUtils.Anchor.UpperCenter,
                                                              0.5f);
                panelBgr = panelSpr.transform;
                panelMask = TaskUtils.CreateTK2DMask("ScLgPanelMask", transform, sizePanelMask, new Vector3(0, 0, 16), 10,
                    tk2dBaseSprite.Anchor.LowerCenter, false, new Color(), TaskUtils.Anchor.UpperCenter);
            }
            else
            {
                if (bgPanelSize != panelSpr.Size)
                {
                    panelSpr.Size = bgPanelSize;
                }
                panelMask.size = sizePanelMask;
                panelMask.Build();
            }
            // Reparenting the rows under the background makes them move with its tween.
            scLgGroupTrf.SetParent(panelBgr);
            scLgGroupTrf.localPosition = new Vector3(0, -CyvibexController.padding, 0);
            panelBgr.localPosition = new Vector3(0, 0, 10);
            // The hidden position is the panel's own height above the origin, so each relayout
            // parks it out of view.
            hiddenPosY = bgPanelSize.y;
            var pos = panelBgr.localPosition;
            pos.y = hiddenPosY;
            panelBgr.localPosition = pos;
            isShownScLgPanel = false;
        }

        int UpdateScoreLgObjs(string superKey, Transform parentTrf, Vector2 textSize, float posY)
        {
            Transform tr = null;
            int score = 0;
            // The score comes from the reward total for the reward key, the current-language total
            // for the active language, or else a stored per-language entry; unknown keys keep 0.
            if (superKey == Scores.rewardKeyName)
            {
                score = Scores.RewardScores;
            }
            else if (superKey == Cyvibex.Common.Settings.Language)
            {
                score = Scores.currLangScores.CurrentLangTotalScore;
            }
            else if(Scores.langScoresList.ContainsKey(superKey))
            {
                score = ((Scores)Scores.langScoresList[superKey]).CurrentLangTotalScore;
            }

            if (!scoreLangTrfs.ContainsKey(superKey))
            {
                // New rows are created only for a positive score, or for the active language even
                // at 0; an existing row is always refreshed, even if its score dropped to 0.
                if (score > 0 || (score == 0 && superKey == Cyvibex.Common.Settings.Language))
                {
                    tr = new GameObject("ScoreLang-" + superKey).transform;
                    tr.SetParent(parentTrf);
                    ISunText superTextGO = UTextCreate.CreateUiTextGO(tr.gameObject, "ISunText", true);
                    superTextGO.TextContainerSize = textSize;
                    superTextGO.FontSize(30, 8);
                    superTextGO.color = ColorUtils.cyvibexColors[CyvibexColors.TextDefault];
                    superTextGO.alignment = TextAnchor.MiddleLeft;
                    superTextGO.text = score.ToString();
                    // The text sits half the area width right of the row origin, and the icon sits
                    // 2*padding to its left.
                    superTextGO.transf.localPosition = new Vector3(textSize.x * 0.5f, 0f, 0f);
                    Transform imageFlagTrf = CreateScImageFlagObj(superKey, tr, padding * 2);
                    imageFlagTrf.localPosition = new Vector3(-padding * 2, 0, 0);
                    tr.localPosition = new Vector3(0, posY, -1);
                    scoreLangTrfs.Add(superKey, tr);
                }
            }
            else
            {
                tr = UpdateScoreTextObj(superKey, score, textSize, posY);
            }
            // A return of 1 tells the caller that this row takes up a vertical step.
            return (tr != null) ? 1 : 0;
        }

        Transform UpdateScoreTextObj(string key, int score, Vector2 textSize, float posY)
        {
            Transform tr = (Transform)scoreLangTrfs[key];
            tr.localPosition = new Vector3(0, posY, -1);
            var superText = tr.GetComponentInChildren<ISunText>();
            superText.TextContainerSize = textSize;
            // A negative score, as passed by UpdateTextSizeAndPosOnly, leaves the shown text
            // untouched.
            if (score >= 0)
            {
                superText.text = score.ToString();
            }
            superText.transf.localPosition = new Vector3(textSize.x * 0.5f, 0f, 0f);
            return tr;
        }

        int UpdateTextSizeAndPosOnly(string superKey, Vector2 textSize, float posY)
        {
            // Never creates a row; it returns 1 only when the key already had a row, which has now
            // been repositioned.
            return (scoreLangTrfs.ContainsKey(superKey) ? UpdateScoreTextObj(superKey, -1, textSize, posY) : null) != null ? 1 : 0;
        }

        Transform CreateScImageFlagObj(string imgName, Transform parentTrf, float imgHeight)
        {
            Texture2D texture = (imgName == Scores.rewardKeyName) ? Resources.Load<Texture2D>("Textures/starsForAchievements") : TaskUtils.GetLangFlagTexture(imgName);
            // Keeps the icon's aspect at the given height: a 64x40 flag with imgHeight 20 gives k
            // = 0.625 and a width of 32. A zero texture width falls back to a square icon.
            float imgWidthK = texture.width > 0 ? ((float)texture.height/(float)texture.width) : 1;
            Vector2 imgSize = new Vector2(imgHeight/imgWidthK, imgHeight);

            GameObject langIconObj = TaskUtils.CreateSpriteQuad(texture, imgSize, null, "");
            langIconObj.transform.parent = parentTrf;
            return langIconObj.transform;
        }
    }
}
