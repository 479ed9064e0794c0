/*
 * Shows a row of numbered difficulty-level labels under a header, and opens an info bubble when an
 * available level is tapped. Init must run first: it sizes the selector, loads the available
 * levels and builds the header and buttons once. ShowInfoBubble builds the bubble, overlay, arrow,
 * close, list and confirm controls on its first call, and SelectLevel fills them in. A level is
 * committed only through OnConfirmBtn, which writes Settings.LevelOfDifficulty, refreshes the home
 * scene and raises OnLevelChange. One shared DOTween sequence drives the bubble's pop-in and the
 * arrow scaling, and it is killed when the bubble closes.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using DG.Tweening;

using Cyvibex.Common;
using Cyvibex.IO;
using Cyvibex.L10n;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Utils;
using Cyvibex.Scenes;

using static Cyvibex.Common.Settings;
using static Cyvibex.Common.Features;
using static Cyvibex.L10n.Localization;
using static Cyvibex.TaskScripts.Common.TaskUtils;

namespace Cyvibex.Handlers
{
    public class DifficultySelector : CyvibexController
    {
        /// <summary>
        /// The array index equals the level number, and each button's Id is set to that same index,
        /// so clicks report the level directly.
        /// </summary>
        ButtonS[] levelButtons;
        SunSprite buttonsPanel;

        /// <summary>
        /// Starts from the feature count; Refresh re-reads it and rebuilds the buttons if it has
        /// changed.
        /// </summary>
        int levelCount = difficultyLevelsWithUniversal;

        SunSprite infoBubble;
        SunSprite overlaySprite;
        GameObject infoBubbleTail;
        ISunText infoBubbleTxt;
        ISunText progressStatsTxt;
        ISunText headerTxt;
        ButtonS_UI infoBubbleConfirmBtn;

        /// <summary>
        /// Static, so it is computed once from the orientation when the type first loads.
        /// </summary>
        static Vector2 nextBtnSize = isLandscape ? new Vector2(36, 75) : new Vector2(20, 42);
        BoxCollider prevBtnCol;
        BoxCollider nextBtnCol;

        public float Width
        {
            get
            {
                return _selectorWidth;
            }
            set
            {
                // Keeps the width between 50 and 45 per level; with 5 levels, a value of 300
                // becomes 225, which gives each button 45 units.
                _selectorWidth = Mathf.Clamp(value, 50, 45 * levelCount);  // minimum level button width is 45
                RefreshWidth(_selectorWidth);
            }
        }

        float _selectorWidth, _selectorHeight;
        /// <summary>
        /// The level numbers the user may pick; Contains checks against it decide clickability,
        /// label colour and whether the confirm button is enabled.
        /// </summary>
        int[] _availableLevels;
        int _selectedLevel;
        public int SelectedLevel
        {
            get
            {
                return _selectedLevel;
            }
        }

        public bool showIntro;
        Sequence tweenSequence;

        static DifficultySelector instance;
        /// <summary>
        /// Creates a new GameObject on first access or after the instance has been destroyed; Awake
        /// then registers the component as the instance.
        /// </summary>
        public static DifficultySelector Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new GameObject("DifficultySelector").AddComponent<DifficultySelector>();
                }
                return instance;
            }
        }

        /// <summary>
        /// When another instance is already registered, this GameObject is removed so only one
        /// selector exists.
        /// </summary>
        void Awake()
        {
            if (instance)
            {
                Destroy(gameObject);
                return;
            }
            instance = this;
        }

        /// <summary>
        /// Clears the static field even when there was nothing to destroy, so the next Instance
        /// access builds a fresh selector.
        /// </summary>
        public static void DestroyInstance()
        {
            if (instance != null && instance.transform != null)
                DestroyTrf(instance.transform);
            instance = null;
        }
        public static bool IsInstance
        {
            get { return instance != null && instance.transform != null; }
        }

        /// <summary>
        /// Position, collider size and available levels are refreshed on every call, but the panel,
        /// header and buttons are built only while headerTxt is still null, so a repeated call does
        /// not duplicate them.
        /// </summary>
        public void Init(Transform parentTrf, Vector3 lPos, Vector2 size)
        {
            transform.SetParent(parentTrf);
            transform.localPosition = lPos;
            var boxCol = gameObject.GetComponent<BoxCollider2D>();

            _selectorWidth = Mathf.Clamp(size.x, 50, 45 * levelCount);   // minimum level button width is 45

            if (boxCol == null)
            {
                boxCol = gameObject.AddComponent<BoxCollider2D>();
            }

            _selectorHeight = size.y;
            boxCol.size = new Vector2(_selectorWidth, _selectorHeight);

            _availableLevels = User.GetLevels();

            if (headerTxt == null)
            {
                // Created here, before any bubble exists, because SelectLevel and the bubble
                // animation join tweens onto this sequence.
                tweenSequence = DOTween.Sequence();

                buttonsPanel = CreatePanel(transform, new Vector3(0, 0, -0.1f), new Vector2(_selectorWidth, _selectorHeight - 0.76f * padding), 0.3f, CyvibexColors.ShadeWhite, 0, CyvibexColors.Red);

                buttonsPanel.Color = ColorUtils.dsColors[DifficultySelectorColors.LevelBack];

                headerTxt = UTextCreate.CreateUiTextGO(gameObject, "Title");
                headerTxt.TextContainerSize = new Vector2(_selectorWidth, _selectorHeight / 2);
                headerTxt.transf.localPosition = new Vector3(0, _selectorHeight / 4, -0.4f);
                headerTxt.FontSize(45, 10);
                headerTxt.color = ColorUtils.dsColors[DifficultySelectorColors.LevelText];
                // HeaderText also recolours buttonsPanel, so it must be read after the panel above
                // has been created.
                headerTxt.text = HeaderText;

                levelButtons = CreateLevelButtons(levelCount);
            }
        }

        /// <summary>
        /// Re-runs HilightLevel so colours and enabled states match the new list without changing
        /// the selected level.
        /// </summary>
        public void SetAvailableLevels(int[] availableLevels)
        {
            _availableLevels = availableLevels;
            HilightLevel(_selectedLevel);
        }

        /// <summary>
        /// Splits the width evenly, so 225 units over 5 levels gives 45 per button; each button's
        /// Id is its index, which OnLevelButton receives.
        /// </summary>
        ButtonS[] CreateLevelButtons(int cnt)
        {
            var buttons = new ButtonS[cnt];

            float btnWidth = _selectorWidth / cnt;

            for (int i = 0; i < cnt; i++)
            {
                ISunText txtObject = UTextCreate.CreateUiTextGO(gameObject, "LevelLabel_" + i);

                SetupLevelButton(txtObject, txtObject.gameObj.AddComponent<BoxCollider>(), btnWidth, i);

                buttons[i] = txtObject.gameObj.AddComponent<ButtonS>();
                buttons[i].Id = i;
                buttons[i].SubscribeOnButtonClick(OnLevelButton);
            }

            return buttons;
        }

        /// <summary>
        /// Label x runs from the left edge in steps of btnWidth: with width 225 and btnWidth 45,
        /// index 0 lands at -90 and index 4 at 90.
        /// </summary>
        void SetupLevelButton(ISunText txtObj, BoxCollider collider, float btnWidth, int idx)
        {
            txtObj.TextContainerSize = new Vector2(1.2f * btnWidth, 1.2f * _selectorHeight / 2);
            txtObj.transf.localPosition = new Vector3(-_selectorWidth / 2 + btnWidth / 2 + btnWidth * idx, -_selectorHeight / 4 + yShift, -0.5f);
            txtObj.FontSize(38, 20);
            txtObj.color = GetTextColor(Settings.LevelOfDifficulty, idx);
            txtObj.text = (idx + 1).ToString();

            float scale = txtObj.gameObj.transform.localScale.x;
            // Divides by the label's own scale so the collider covers the intended world size
            // whatever scale the text object has.
            collider.size = new Vector3(btnWidth / scale, _selectorHeight / scale, 0);
            // When scale is 1 this offset cancels the label's shift, so the collider is centred on
            // the selector and spans its full height.
            collider.center = new Vector3(0, _selectorHeight / 4 / scale - yShift, 0);
        }

        const float yShift = 3;

        /// <summary>
        /// Taps on levels not in the available list are ignored and open no bubble.
        /// </summary>
        void OnLevelButton(int id)
        {
            if (_availableLevels.Contains(id))
                ShowInfoBubble(id);

        }

        Color GetTextColor(int level, int idx)
        {
            // The selected check comes first, so the current level keeps the selected colour even
            // when it is not in the available list.
            return ColorUtils.dsColors[idx == level ? DifficultySelectorColors.LevelTextSelected : _availableLevels.Contains(idx) ? DifficultySelectorColors.LevelText : DifficultySelectorColors.LevelTextDisabled];
        }

        /// <summary>
        /// Only recolours and enables the labels; it does not change _selectedLevel.
        /// </summary>
        public void HilightLevel(int level)
        {
            level = Mathf.Clamp(level, 0, levelCount - 1);
            for (int i = 0; i < levelCount; i++)
            {
                levelButtons[i].GetComponent<ISunText>().color = GetTextColor(level, i);
                levelButtons[i].Enabled = _availableLevels.Contains(i);
            }
        }

        /// <summary>
        /// Stores the clamped level, then lays out the bubble only if it has been built; prev/next
        /// scaling and the confirm state are updated on every call.
        /// </summary>
        void SelectLevel(int level)
        {
            _selectedLevel = Mathf.Clamp(level, 0, levelCount - 1);

            if (infoBubbleTail != null)
            {
                // move tail
                var pos = infoBubbleTail.transform.position;
                pos.x = levelButtons[_selectedLevel].transform.position.x;
                infoBubbleTail.transform.position = pos;

                if (showIntro)
                {
                    // A "|" in the translated text becomes a blank line.
                    infoBubbleTxt.text = Translate("LevelIntroInfo").Replace("|", "\n\n");
                    progressStatsTxt.text = Translate("Level") + ": " + (level + 1);
                }
                else if (Scores.lessonsDoneCountByLevel != null && Scores.lessonsDoneCountByLevel != null)
                {
                    infoBubbleTxt.text = Translate("Level" + _selectedLevel.ToString() + "Info").Replace("|", "\n\n");
                    // Shows lessons done for the level, or 0 when the score array is shorter, over
                    // the published count wrapped in a highlight colour tag.
                    progressStatsTxt.text = Translate("Complete") + ": " + (Scores.lessonsDoneCountByLevel.Length > _selectedLevel ? Scores.lessonsDoneCountByLevel[_selectedLevel] : 0) + "/" + UTextCreate.ColorOpenTag + ColorUtils.ColorToHex(ColorUtils.dsColors[DifficultySelectorColors.PanelTextHighlighted],true) + ">" + Lesson.GetPublishedCountByLevel(_selectedLevel) + UTextCreate.ColorCloseTag;
                }

                // The text box is shrunk or grown to its preferred height, then the bubble takes
                // the sum of its parts, with a floor of 200.
                infoBubbleTxt.TextContainerSize = new Vector2(infoBubbleTxt.TextContainerSize.x, infoBubbleTxt.preferredHeight);
                float infoBubbleHeight = Mathf.Max(200, progressStatsTxt.TextContainerSize.y + infoBubbleTxt.TextContainerSize.y + infoBubbleConfirmBtn.Size.y + 4 * padding);
                infoBubble.Size = new Vector2(infoBubble.Size.x, infoBubbleHeight);
                infoBubbleConfirmBtn.transform.localPosition = new Vector3(0, -infoBubble.Size.y + padding + infoBubbleConfirmBtn.Size.y / 2, -0.1f);

                // prev/next button colliders
                var btnSize = new Vector3((ScreenWidth - infoBubble.Size.x) / 2 + nextBtnSize.x * 2, 0.8f * infoBubble.Size.y, 1);
                var btnCenter = new Vector3(btnSize.x / 2 - 1.3f * padding, 0, 0);

                if (nextBtnCol != null)
                {
                    nextBtnCol.transform.localPosition = new Vector3(infoBubble.Size.x / 2 - 1.2f * padding, -infoBubble.Size.y / 2, -2);

                    nextBtnCol.size = btnSize;
                    nextBtnCol.center = btnCenter;
                }

                if (prevBtnCol != null)
                {
                    prevBtnCol.transform.localPosition = new Vector3(-infoBubble.Size.x / 2 + 1.2f * padding, -infoBubble.Size.y / 2, -2);

                    prevBtnCol.size = btnSize;
                    prevBtnCol.center = btnCenter;
                }
            }

            // prev/next button visibility
            if (prevBtnCol != null)
                tweenSequence.Join(prevBtnCol.transform.DOScale(_selectedLevel == 0 ? nearZeroVector : Vector3.one, 0.2f));
            // At the first level the prev arrow shrinks to near zero, and at the last level the
            // next arrow does; both tweens join the shared sequence.
            if (nextBtnCol != null)
                tweenSequence.Join(nextBtnCol.transform.DOScale(_selectedLevel == levelCount - 1 ? nearZeroVector : Vector3.one, 0.2f));
            // Select is offered only for an available level that differs from the current
            // difficulty, or always while the intro is showing.
            infoBubbleConfirmBtn.EnableButtonUI(_availableLevels.Contains(level) && (level != Settings.LevelOfDifficulty || showIntro));
        }

        /// <summary>
        /// Moving the selector horizontally re-centres the bubble and overlay on objectsTrf, so
        /// they stay still while the panel slides.
        /// </summary>
        public float PanelXPos
        {
            get
            {
                return transform.localPosition.x;
            }
            set
            {
                var trPos = transform.localPosition;
                trPos.x = value;
                transform.localPosition = trPos;

                if (infoBubble != null)
                {
                    var tPos = infoBubble.transform.position;
                    tPos.x = objectsTrf.position.x;
                    infoBubble.transform.position = tPos;

                    if (overlaySprite != null)
                    {
                        tPos = objectsTrf.position;
                        tPos.z = overlaySprite.transform.position.z;

                        overlaySprite.transform.position = tPos;
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing before Init has built the header; it re-lays out every button for the new
        /// width and keeps the bubble tail under the selected level.
        /// </summary>
        void RefreshWidth(float newWidth)
        {
            if (!IsInstance || headerTxt == null)
                return;
            headerTxt.TextContainerSize = new Vector2(newWidth, headerTxt.TextContainerSize.y);

            float btnWidth = newWidth / levelCount;

            for (int i = 0; i < levelCount; i++)
            {
                var txtObj = levelButtons[i].GetComponent<ISunText>();

                SetupLevelButton(txtObj, levelButtons[i].GetComponent<BoxCollider>(), btnWidth, i);

                if (infoBubbleTail != null && _selectedLevel == i)
                {
                    var vector = infoBubbleTail.transform.localPosition;
                    vector.x = levelButtons[i].transform.localPosition.x;
                    infoBubbleTail.transform.localPosition = vector;
                }
            }

            buttonsPanel.Size = new Vector2(newWidth, buttonsPanel.Size.y);
        }

        /// <summary>
        /// Set while Refresh rebuilds the buttons, so Update ignores taps during that time.
        /// </summary>
        bool isRefresh = false;

        /// <summary>
        /// Re-translates the header and, if the level count has changed, replaces every button with
        /// freshly built ones.
        /// </summary>
        public void Refresh()
        {
            isRefresh = true;

            headerTxt.text = HeaderText;

            if (levelCount != Features.difficultyLevelsWithUniversal)
            {
                for (int i = 0; i < levelCount; i++)
                    Destroy(levelButtons[i].gameObject);
                levelCount = Features.difficultyLevelsWithUniversal;
                levelButtons = CreateLevelButtons(levelCount);
            }
            isRefresh = false;
        }

        /// <summary>
        /// Reading this property also sets the panel colour: the normal colour for the published
        /// production setup, red otherwise.
        /// </summary>
        string HeaderText
        {
            get
            {
                string headerResult;
                bool isTempServerFromDeepLink = Storage.isTempServerFromDeepLink();
                if (ApiServer == ApiServerEnum.Production && ApiMode == ApiModeEnum.Published && !isTempServerFromDeepLink)
                {
                    headerResult = Translate("Level");
                    buttonsPanel.Color = ColorUtils.dsColors[DifficultySelectorColors.LevelBack];
                }
                else
                {
                    // A server name from a deep link is shown as is; otherwise the enum is mapped
                    // to a short tag.
                    string server = Storage.tempServerFromDeepLink;
                    if (!isTempServerFromDeepLink)
                        switch (ApiServer)
                        {
                            case ApiServerEnum.Production: server = "PRD"; break;
                            case ApiServerEnum.Staging: server = "STG"; break;
                            case ApiServerEnum.Testing: server = "TST"; break;
                            case ApiServerEnum.Temp: server = "TMP"; break;
                            case ApiServerEnum.Local: server = "LOC"; break;
                            default: server = "UNK"; break;    // unknown
                        }

                    string apiMode;
                    switch (ApiMode)
                    {
                        case ApiModeEnum.Published: apiMode = "PRD"; break;
                        case ApiModeEnum.Development: apiMode = "DEV"; break;
                        default: apiMode = "UNK"; break;    // unknown
                    }
                    headerResult = "Server:" + server + ", API:" + apiMode;
                    buttonsPanel.Color = ColorUtils.cyvibexColors[CyvibexColors.Red];
                }
                return headerResult;
            }
        }

        public bool IsShowBubble
        {
            get { return _isShowBubble; }
        }
        bool _isShowBubble = false;
        
        /// <summary>
        /// Only the first call, or the first after DestroyBubble, builds the bubble; later calls
        /// just select the level, although showIntro is still updated.
        /// </summary>
        public void ShowInfoBubble(int level, bool introMode = false)
        {
            showIntro = introMode;

            _isShowBubble = true;
            if (infoBubble == null)
            {
                // For example, safeAspect 0.5 gives 92% of the screen width, 0.75 gives 80%, and 1
                // or more gives 60%.
                float bubbleSize = safeAspect <= 0.51f ? 0.92f * ScreenWidth : (safeAspect < 1 ? 0.8f * ScreenWidth : 0.6f * ScreenWidth);
                var boxSize = new Vector2(bubbleSize, bubbleSize * Mathf.Abs(1.18f - safeAspect < 1 ? safeAspect : 1 / safeAspect));

                // Places the bubble below the selector by half its height plus two paddings.
                var tailOffset = - _selectorHeight / 2 - padding*2;
                
                var screenSize = new Vector2(ScreenWidth, ScreenHeight);
                // A full-screen overlay that starts clear and fades to 0.4; Update closes the
                // bubble when a tap raycast hits an object with this overlay's name.
                overlaySprite = CreateOverlay(transform, screenSize, Color.clear, "DifficultySelectorOverlay");

                overlaySprite.transform.position = new Vector3(objectsTrf.position.x, objectsTrf.position.y, overlaySprite.transform.position.z);
                var tPos = overlaySprite.transform.localPosition;
                tPos.z = -0.3f;
                overlaySprite.transform.localPosition = tPos;

                overlaySprite.DoFade(0.4f, 0.3f);  // dimm background

                infoBubble = SunSprite.CreateSpriteFromAtlas("Bubble", transform, boxSize, "ButtonIconsAtlas", "panelCircle", true, false, 0.5f, 0.7f, Anchor.UpperCenter);
                infoBubble.transform.localPosition = new Vector3(0, tailOffset, -10);

                var bubbleTail = SunSprite.CreateSpriteFromAtlas("Tail", transform, new Vector2(32, 37), "ButtonIconsAtlas", "bubbleTail", false, false, 0, 1, Anchor.LowerCenter);
                bubbleTail.transform.localPosition = new Vector3(0, tailOffset - 8, -10);
                infoBubbleTail = bubbleTail.gameObject;
                bubbleTail.Color = ColorUtils.cyvibexColors[CyvibexColors.ShadeWhite];

                // next/prev buttons
                var nxtIcon = SunSprite.CreateSpriteFromAtlas("Next", infoBubble.transform, nextBtnSize, "ButtonIconsAtlas", "angleBracketIcon", true);

                nxtIcon.Color = ColorUtils.dsColors[DifficultySelectorColors.SwipeButton];
                nextBtnCol = nxtIcon.GetComponent<BoxCollider>();

                // The prev arrow is a copy of next turned 180 degrees; Ids -1 and 1 are the step
                // that OnPrevNextBtn adds to the level.
                var prevGO = Instantiate(nxtIcon.gameObject, infoBubble.transform);
                prevGO.name = "Prev";

                prevGO.transform.eulerAngles = new Vector3(0, 0, 180);
                prevBtnCol = prevGO.GetComponent<BoxCollider>();

                var nBtn = nextBtnCol.gameObject.AddComponent<ButtonS>();
                nBtn.Id = 1;
                nBtn.SubscribeOnButtonClick(OnPrevNextBtn);

                var pBtn = prevGO.AddComponent<ButtonS>();
                pBtn.Id = -1;
                pBtn.SubscribeOnButtonClick(OnPrevNextBtn);

                // Removing the tail's collider keeps it from catching the raycasts that Update
                // uses.
                Destroy(infoBubbleTail.GetComponent<BoxCollider>());

                if (showIntro)
                {
                    // In intro mode the arrows are hidden, so the user cannot step through levels.
                    nextBtnCol.gameObject.SetActive(false);
                    prevBtnCol.gameObject.SetActive(false);
                }

                var btnpad = CyvibexController.padding / 6;

                // close button 
                var closeBtnSize = new Vector2(40, 40);
                var closeBtnShiftX = boxSize.x / 2 - closeBtnSize.x / 4 - btnpad;
                var btnBorderSize = 10;
                var cBtn = ButtonS_UI.CreateButtonS(infoBubble.transform, new Vector3(closeBtnShiftX, - btnpad * 3, -3), ButtonTypes.Close, closeBtnSize, ButtonColors.Blue, "", btnBorderSize);
                cBtn.SubscribeOnButtonClick((int id) => DestroyBubble());
                cBtn.BorderColor = ColorUtils.cyvibexColors[CyvibexColors.ShadeWhite];

                // list button
                var listBtn = ButtonS_UI.CreateButtonS(infoBubble.transform, new Vector3(closeBtnShiftX, -btnpad * 3 - closeBtnSize.y - btnBorderSize/2, -3), ButtonTypes.ListSearch, closeBtnSize, ButtonColors.Yellow, "", btnBorderSize);
                listBtn.BorderColor = ColorUtils.cyvibexColors[CyvibexColors.ShadeWhite];
                listBtn.SubscribeOnButtonClick((string s) =>
                {
                    HomeScene.Instance.OnClickBtnFindLesson(s);
                    DestroyBubble();
                });
                
                // select/ok button
                var cfBtnSize = new Vector2(170, 40);
                infoBubbleConfirmBtn = ButtonS_UI.CreateButtonS(infoBubble.transform, new Vector3(0, -boxSize.y + cfBtnSize.y / 2 + 1.1f * padding, -1), ButtonTypes.NoIcon, cfBtnSize, ButtonColors.Yellow, showIntro ? "OK" : Translate("Select"));
                // Id 0 marks the intro OK action and 1 marks Select; OnConfirmBtn branches on this
                // value.
                infoBubbleConfirmBtn.Id = showIntro ? 0 : 1;
                infoBubbleConfirmBtn.SubscribeOnButtonClick(OnConfirmBtn);

                float progressStatsSize = 40;
                progressStatsTxt = UTextCreate.CreateUiTextGO(infoBubble.gameObject, "ProgressStats");
                progressStatsTxt.TextContainerSize = new Vector2(bubbleSize - 6 * padding, progressStatsSize);
                progressStatsTxt.transf.localPosition = new Vector3(0, - 1.3f * padding - progressStatsSize / 2, -0.5f);
                if (!isLandscape)
                    progressStatsTxt.FontSize(27, 22);
                else
                    progressStatsTxt.FontSize(34, 22);
                progressStatsTxt.color = ColorUtils.dsColors[DifficultySelectorColors.PanelText];
                progressStatsTxt.text = "Statistics";


                infoBubbleTxt = UTextCreate.CreateUiTextGO(infoBubble.gameObject, "LevelInfo");
                infoBubbleTxt.TextContainerSize = new Vector2(bubbleSize - 6 * padding, boxSize.y - progressStatsSize - cfBtnSize.y - padding*4);
                infoBubbleTxt.Pivot = new Vector2(0.5f, 1);
                infoBubbleTxt.alignment = TextAnchor.UpperCenter;
                infoBubbleTxt.fontStyle = FontStyle.Normal;
                infoBubbleTxt.transf.localPosition = new Vector3(0, -1.3f*padding - progressStatsSize - 1.1f * padding, -0.5f);
                if (!isLandscape)
                    infoBubbleTxt.FontSize(20);
                else
                    infoBubbleTxt.FontSize(26, 18);
                infoBubbleTxt.color = ColorUtils.dsColors[DifficultySelectorColors.PanelText];

                // Runs after the texts and confirm button exist, because SelectLevel sizes the
                // bubble from them.
                SelectLevel(level);

                infoBubble.GetComponent<SunSprite>().SetAnchor(Anchor.UpperCenter);
                tPos = infoBubble.transform.position;
                tPos.x = 0;
                infoBubble.transform.position = tPos;

                // animation
                infoBubble.transform.localScale = Vector3.one * 0.1f;
                tweenSequence.Join(infoBubble.transform.DOScale(Vector3.one, 0.15f).OnComplete(()=> allowDestroy = true));
                
            }
            else
            {
                SelectLevel(level);
            }
        }

        void OnPrevNextBtn(int id)
        {
            // The field is first moved by -1 or +1, and SelectLevel then clamps it to the valid
            // range.
            SelectLevel((_selectedLevel += id));
        }

        void OnConfirmBtn(int id)
        {
            // Intro mode: OK switches the bubble back to select mode, reselects the current
            // difficulty and closes it without changing any setting.
            if(id == 0)
            {
                showIntro = false;
                infoBubbleConfirmBtn.Id = 1;
                SelectLevel(Settings.LevelOfDifficulty);
                DestroyBubble();
                return;
            }

            // Setting and side effects run only when the chosen level differs from the current
            // one.
            HilightLevel(_selectedLevel);

            // refresh home
            if (Settings.LevelOfDifficulty != _selectedLevel)
            {
                Cyvibex.Common.Settings.LevelOfDifficulty = _selectedLevel;
                HomeScene.Instance.RefreshIconsOnLevelOfDiffChanged(true);

                if (AppConfig.flavor == AppConfig.Flavor.BibleTime)
                    ColorUtils.UpdateColorTheme();     // update color theme
                OnLevelChange?.Invoke(_selectedLevel);
            }

            DestroyBubble();
        }

        /// <summary>
        /// Static, so subscribers stay attached across selector instances.
        /// </summary>
        static Action<int> _onLevelChange = null;
        public static Action<int> OnLevelChange
        {
            get { return _onLevelChange; }
            set { _onLevelChange = value; }
        }

        /// <summary>
        /// On each frame a press casts a ray from the pointer, and a hit on the overlay closes the
        /// bubble.
        /// </summary>
        private void Update()
        {
            if (gameObject == null || isRefresh)
                return;

            if (InputS.GetMouseButtonDown(0))
            {
                RaycastHit hit;
                Physics.Raycast(mainCamera.ScreenPointToRay(InputS.mousePosition), out hit, RayDistance);
                if (hit.collider != null && overlaySprite != null && hit.collider.gameObject.name == overlaySprite.name)
                {
                    DestroyBubble();
                }
            }
        }

        bool allowDestroy = false;
        /// <summary>
        /// Guarded by allowDestroy, so it runs at most once per opened bubble and never during the
        /// pop-in.
        /// </summary>
        void DestroyBubble()
        {
            if (!allowDestroy)
                return;

            allowDestroy = false;

            // stop animation
            if (tweenSequence.IsActive())
                tweenSequence.Kill();

            // kill immediately
            Destroy(infoBubble.gameObject);
            Destroy(infoBubbleTail);
            if (overlaySprite != null)
            {
                // Captures the overlay being faded, so the callback acts on this overlay even if a
                // new bubble has replaced the field.
                var fadingOverlay = overlaySprite;
                overlaySprite.DoFade(0, 0.3f, () =>
                {
                    // _isShowBubble is cleared only if no newer overlay was created during the
                    // fade, so a reopened bubble is not reported as hidden.
                    if (ReferenceEquals(overlaySprite, fadingOverlay))
                        _isShowBubble = false;
                    if (fadingOverlay != null)
                        Destroy(fadingOverlay.gameObject);
                });
            }
        }
    }
}
