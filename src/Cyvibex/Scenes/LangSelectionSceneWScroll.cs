/*
 * Builds a scrollable grid of language flag buttons inside a ScrollArea and highlights the chosen
 * flag with a selector frame that moves from flag to flag. CreateInstance sizes the area to the
 * screen and builds the titled base panel. The caller must then fill LangShortCode,
 * TransLangsNames, FullNamesEnglish, FlagsDevMode and CurrentLanguageIdx before calling Init,
 * because Init indexes all of them and scrolls to flagObjs[currentLanguageIdx]. Taps go to
 * OnClickFlag, which updates the index and moves the selector through SetImgForSelect. It then
 * forwards a double tap or a long press to the subscribed callbacks, or otherwise scrolls the
 * tapped flag into view.
 */
using System;
using DG.Tweening;
using Cyvibex.L10n;
using Cyvibex.TaskScripts;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Utils;
using UnityEngine;
using Cyvibex.Handlers;

namespace Cyvibex.Scenes
{
    public class LangSelectionSceneWScroll : ScrollArea, ILangSelectionScene
    {
        /// <summary>
        /// Parallel per-language arrays; Init, OnClickFlag and SetImgForSelect index them with the
        /// same position, so each must be at least as long as langShortCode.
        /// </summary>
        private bool[] flagsDevMode;
        private string[] langShortCode;
        private string[] transLangsNames;
        private string[] fullNamesEnglish;
        /// <summary>
        /// Stays -1 until a caller sets it, and Init indexes flagObjs with it at the end, so it has
        /// to hold a valid index before Init runs.
        /// </summary>
        private int currentLanguageIdx = -1;
        private string languageNameSelected;
        private string languageNameSelectedCurrent = "";
        private SunSprite panelSprite;
        private bool isOldBgrd;
        /// <summary>
        /// The single selector frame, created on the first SetImgForSelect call and afterwards
        /// re-parented onto whichever flag is selected.
        /// </summary>
        private SunSprite imageForSelect;

        private GameObject[] flagObjs;
        private ButtonS[] flagBtnScrts;
        private ButtonS_UI buttonOk;

        private static LangSelectionSceneWScroll instance;
        private static Vector2 areaSize;
        /// <summary>
        /// Unscaled cell of one flag item, 8 by 9.5 paddings; every item is later multiplied by the
        /// scale factor from SetGridFitInArea.
        /// </summary>
        private static Vector2 flagItemSize = new Vector2(CyvibexController.padding * 8, CyvibexController.padding * 9.5f);
        /// <summary>
        /// Index of the label last turned white; it starts at 0, so the first recolor resets flag
        /// 0's label to the default color.
        /// </summary>
        private int lastLanguageIdx;
        /// <summary>
        /// The selector frame is 30% larger than a cell, and OnClickFlag uses its height as the
        /// margin when it decides whether to scroll.
        /// </summary>
        private Vector2 selectorSize = flagItemSize * 1.3f;
        private Action<string> onOkBtnClick;
        private Action onSetNewLanguage;

        public Transform ScrollAreaTrf { get { return scrollAreaTrf; } }
        public bool[] FlagsDevMode { get { return flagsDevMode; } set { flagsDevMode = value; } }
        public string[] LangShortCode { get { return langShortCode; } set { langShortCode = value; } }
        public string[] TransLangsNames { get { return transLangsNames; } set { transLangsNames = value; } }
        public string[] FullNamesEnglish { get { return fullNamesEnglish; } set { fullNamesEnglish = value; } }

        public int CurrentLanguageIdx { get { return currentLanguageIdx; } set { currentLanguageIdx = value; } }
        public string LanguageNameSelected { get { return languageNameSelected; } set { languageNameSelected = value; } }
        public string LanguageNameSelectedCurrent { get { return languageNameSelectedCurrent; } set { languageNameSelectedCurrent = value; } }
        public SunSprite PanelSprite { get { return panelSprite; } }


        /// <summary>
        /// Adds the component to a new child of parentTrf and stores it in the static instance. It
        /// then builds the titled base area, sized to the screen minus one padding. The title turns
        /// white when the old background is used or when no custom background is configured.
        /// </summary>
        public static LangSelectionSceneWScroll CreateInstance(Transform parentTrf, bool isOldBgrd = false)
        {
            areaSize = new Vector2(CyvibexController.ScreenWidth - CyvibexController.padding, CyvibexController.ScreenHeight - CyvibexController.padding);
            Vector3 position = new Vector3(0, 0, 0);
            var go = new GameObject();
            go.transform.SetParent(parentTrf);
            go.transform.localPosition = position;
            instance = go.AddComponent<LangSelectionSceneWScroll>();

            string title = L10n.Localization.Translate("Language");
            var titleOptions = new TitleProp { titleHeight = defaultTitleHeight };

            instance.isOldBgrd = isOldBgrd;
            if (isOldBgrd || !AppConfig.isCustomBackGrdForSomeScene)
            {
                titleOptions.color = Color.white;
            }
            instance.CreateBaseObj("LangSceneWScroll", parentTrf, position, areaSize, title, "",
                false, false, !AppConfig.EnableHomeSceneBorder, !AppConfig.EnableHomeSceneBorder, titleOptions, true);
            return instance;
        }

        public void Init(bool isRefresh)
        {
            // Buttons are shifted up by two paddings.
            buttonShiftYpos = CyvibexController.padding * 2;

            // A fresh scroll container is created on every call, including refreshes.
            scrollAreaTrf = new GameObject("ScrollAreaObj").transform;
            scrollAreaTrf.SetParent(transform);
            scrollAreaTrf.localPosition = new Vector3(0, titleBottomYPos, -2f);

            if (!isRefresh)
            {
                // The old background uses a full-screen texture. Otherwise a framed panel the size
                // of the area is drawn and the home background is loaded.
                if (AppConfig.isCustomBackGrdForSomeScene)
                {
                    if (isOldBgrd)
                    {
                        var texture = Resources.Load<Texture2D>("Textures/someSceneBgd");
                        TaskUtils.CreateSpriteInScreen(gameObject, texture, TaskUtils.Anchor.MiddleCenter);
                    }
                    else
                    {
                        panelSprite = SunSprite.CreateSpriteFromCollection("LangPanel", transform, areaSize, "FrameCollection", "panelCircle",
                            isUseFramePad: false, isFitToWdh: false, 0.5f, 1f, TaskUtils.Anchor.MiddleCenter);
                        panelSprite.transform.localPosition = Vector3.zero;
                        CyvibexController.LoadHomeBackground();
                    }
                }

                // With the border enabled, z is placed relative to the border frame depth.
                // Otherwise the button sits one padding toward the camera.
                float z = AppConfig.EnableHomeSceneBorder ? (CyvibexController.borderFramePosZ - transform.position.z - CyvibexController.padding) : -CyvibexController.padding;
                // The OK button is centered horizontally, with its bottom edge half a padding
                // (border on) or 1.5 paddings (border off) above the bottom of the area.
                Vector3 posButtonBack = new Vector3(0, -areaSize.y / 2 + CyvibexController.padding * (AppConfig.EnableHomeSceneBorder ? 0.5f : 1.5f) + buttonSize.y / 2, z);
                buttonOk = ButtonS_UI.CreateButtonS(transform, posButtonBack,
                    CyvibexController.ButtonTypes.CheckMark, CyvibexController.ButtonColors.Red);
                buttonOk.gameObject.name = "ButtonOk";
                buttonOk.SubscribeOnButtonClick(s =>
                {
                    onOkBtnClick?.Invoke(s);
                });

                // Once a language has been confirmed before, OK starts disabled until OnClickFlag
                // sees a different flag chosen. A top-right close button is added, and it forwards
                // to the same callback as OK.
                if (PlayerPrefs.GetInt("IsLanguageConfirmed") > 0)
                {
                    buttonOk.EnableButtonUI(false);

                    var closeBtn = ButtonS_UI.CreateButtonS(transform,
                        new Vector3(CyvibexController.ScreenWidth / 2 - CyvibexController.padding * 7 / 3,
                        CyvibexController.ScreenHeight / 2 - CyvibexController.padding * 7 / 3, z),
                        CyvibexController.ButtonTypes.Close, CyvibexController.ButtonColors.Yellow);
                    closeBtn.gameObject.name = "CloseButton";
                    closeBtn.SubscribeOnButtonClick(s =>
                    {
                        onOkBtnClick?.Invoke(s);
                    });
                }
            }

            int count = langShortCode.Length;
            int rectType = 0;

            int lineCount = 0;
            // Visible height of the scroll region, from the title bottom down to the top of the
            // bottom area, plus a tenth of a padding.
            float scrollAreaHeight = titleBottomYPos - bottomAreaTopYPos + CyvibexController.padding * 0.1f;
            Vector2[] sizes = new Vector2[count];
            for (int i = 0; i < count; i++)
            {
                sizes[i] = flagItemSize;
            }

            float gridAreaHeight = 0;
            Vector2 iconSize;
            Vector2 textSize;

            // Cell width, used as the base for all the text and icon size ratios below.
            float flagHeight = sizes[0].x;
            // More than 8 languages on a wide screen (safe aspect above 0.67) use rectType 4 with
            // a height of 10000, so the grid overflows and scrolls. With at most 20 they are
            // instead fitted into the visible height with rectType 0. On narrower screens the
            // limit is 15 and the type is 3. For example, 18 languages at aspect 0.75 are fitted,
            // while 18 at aspect 0.6 get the tall scrolling grid.
            if (count > 8)
            {
                lineCount = 0;
                gridAreaHeight = 10000;
                if (CyvibexController.safeAspect > 0.67f)
                {
                    rectType = 4;
                    if (count <= 20)
                    {
                        gridAreaHeight = scrollAreaHeight;
                        rectType = 0;
                    }
                    textSize = new Vector2(flagHeight * 0.4f, flagHeight * 0.3f);
                    iconSize = new Vector2(flagHeight * 0.5f, flagHeight * (count <= 20 ? 0.4f : 0.54f));
                }
                else
                {
                    rectType = 3;
                    if (count <= 15)
                    {
                        gridAreaHeight = scrollAreaHeight;
                        rectType = 0;
                    }
                    textSize = new Vector2(flagHeight * (isOldBgrd ? 0.2f : 0.4f), flagHeight * 0.3f);
                    iconSize = new Vector2(flagHeight * 0.4f, flagHeight * (count <= 15 || isOldBgrd ? 0.51f : 0.59f));
                }
            }
            else
            {
                // With 8 or fewer languages the grid is always fitted into the visible height. At
                // 4 or fewer the text box is enlarged.
                rectType = 0;
                lineCount = 0;
                gridAreaHeight = scrollAreaHeight;
                if (CyvibexController.safeAspect > 0.67f)
                {
                    textSize = new Vector2(flagHeight * (count <= 4 ? 1.7f : 0.4f), flagHeight * (count <= 4 ? 0.7f : 0.4f));
                    iconSize = new Vector2(flagHeight * 0.8f, flagHeight * 0.9f);
                }
                else
                {
                    textSize = new Vector2(flagHeight * (count <= 4 ? 0.7f : 0.4f), flagHeight * (count <= 4 ? 0.7f : 0.3f));
                    iconSize = new Vector2(flagHeight * 0.6f, flagHeight * (count < 4 ? 0.9f : 0.6f));
                }
            }

            // Returns the scale factor and fills positions with each cell's local position; the
            // same factor is applied to every flag object below.
            float rectScale = TaskUtils.SetGridFitInArea(sizes, new Vector2(areaSize.x, gridAreaHeight), count, rectType, lineCount, out var positions, textSize, iconSize);
            flagObjs = new GameObject[count];
            flagBtnScrts = new ButtonS[count];

            Texture2D engFlagTexture = TaskUtils.GetLangFlagTexture(Cyvibex.L10n.Localization.DefaultLanguage);
            // Every flag takes its shape from the default-language flag's height-to-width ratio,
            // falling back to 5:8. For example, a ratio of 0.625 makes the image 5 paddings tall
            // in an 8-padding-wide cell, which leaves 4.5 paddings for the label.
            float engFlagRatio = engFlagTexture != null ? (float)engFlagTexture.height / (float)engFlagTexture.width : 5f / 8f;
            float flagIconHeight = flagItemSize.x * engFlagRatio;
            Vector2 flagSize = new Vector2(flagItemSize.x, flagIconHeight);
            // The image is aligned to the top of the cell. The label fills the rest at the bottom
            // and is 25% wider than the cell.
            float flagPosY = flagItemSize.y * 0.5f - flagIconHeight * 0.5f;

            float flagTextHeight = flagItemSize.y - flagIconHeight;
            Vector2 flagLabelSize = new Vector2(flagItemSize.x * 1.25f, flagTextHeight);
            float flagLabelPosY = -flagItemSize.y * 0.5f + flagTextHeight * 0.5f;

            for (int i = 0; i < count; i++)
            {
                // Each object is named after its short code; OnClickFlag matches the string it
                // receives against langShortCode.
                flagObjs[i] = new GameObject(langShortCode[i]);
                flagObjs[i].transform.SetParent(scrollAreaTrf);

                // The default language reuses the texture loaded above instead of loading it
                // again.
                var flagTexture = langShortCode[i] == L10n.Localization.DefaultLanguage ? engFlagTexture :
                    TaskUtils.GetLangFlagTexture(langShortCode[i]);
                var spriteFlag = SunSprite.CreateSpriteFromTexture("flagImg", flagObjs[i].transform,
                    flagSize, flagTexture);
                spriteFlag.transform.localPosition = new Vector3(0, flagPosY, -1f);

                ISunText flagLabel = (ISunText)UTextCreate.CreateUiTextGO(flagObjs[i], "Text");
                flagLabel.transf.localPosition = new Vector3(0, flagLabelPosY, -0.5f);
                flagLabel.color = isOldBgrd || !AppConfig.isCustomBackGrdForSomeScene ? Color.white :
                    ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.TextDefault];
                flagLabel.TextContainerSize = flagLabelSize;
                flagLabel.FontSize(20);
                flagLabel.text = transLangsNames[i];

                // The collider is sized to the unscaled cell and scales with the object's
                // localScale.
                flagObjs[i].AddComponent<BoxCollider>().size = flagItemSize;
                var buttonS = flagObjs[i].AddComponent<ButtonS>();
                buttonS.SubscribeOnButtonClick(OnClickFlag);
                flagBtnScrts[i] = buttonS;

                flagObjs[i].transform.localScale *= rectScale;
                Vector3 pos = positions[i];
                pos.z = -0.5f;
                flagObjs[i].transform.localPosition = pos;

                // Dev-mode languages get a translucent flag (alpha 0.35) but keep their button.
                if (flagsDevMode[i])
                {
                    spriteFlag.Color = new Color(1, 1, 1, 0.35f);
                }
            }

            // The scroller viewport spans the full screen width and the visible scroll height.
            AddScroller(scrollAreaTrf.gameObject, new Vector2(CyvibexController.ScreenWidth, scrollAreaHeight), true, true,
                CyvibexController.padding * 4);
            SetImgForSelect(flagItemSize);

            // Opens with the current language scrolled into view.
            ScrollToPos(flagObjs[currentLanguageIdx].transform.localPosition.y);
        }

        /// <summary>
        /// If langShort is not in the list, the previous index is kept, and the selector and scroll
        /// position return to it.
        /// </summary>
        public void ScrollToLang(string langShort)
        {
            for (int i = 0; i < langShortCode.Length; i++)
            {
                if (langShort == langShortCode[i])
                {
                    currentLanguageIdx = i;
                    break;
                }
            }

            SetImgForSelect(flagItemSize);
            ScrollToPos(flagObjs[currentLanguageIdx].transform.localPosition.y);
        }

        /// <summary>
        /// Ignored while the scroller is dragging or animating, so a drag that ends on a flag does
        /// not select it. The selector moves before the gesture checks, so the title and highlight
        /// already show the tapped language when a double tap confirms with an empty string.
        /// </summary>
        public void OnClickFlag(string name)
        {
            if (scroller.didScrolling || scroller.isAnimating) return;

            // Remembered so that OK is re-enabled only when the selection actually changes.
            int lastLangIdx = currentLanguageIdx;
            for (var i = 0; i < langShortCode.Length; i++)
            {
                if (name == langShortCode[i])
                {
                    currentLanguageIdx = i;
                    break;
                }
            }

            Vector2 animEndPos = new Vector2();
            SetImgForSelect(animEndPos);

            if (flagBtnScrts[currentLanguageIdx].IsDoubleClick)
            {
                onOkBtnClick?.Invoke("");
                return;
            }

            if (flagBtnScrts[currentLanguageIdx].isSuperLongPress)
            {
                onSetNewLanguage?.Invoke();
                return;
            }

            //vertical align
            Vector3 itemPos = flagObjs[currentLanguageIdx].transform.position;
            // Space above and below the selector is measured in world space from the viewport top
            // and from its lower edge (the top minus the view height), with a margin of 0.8
            // padding. A negative value means the item is clipped, and the scroll position shifts
            // by that amount over 0.2 s. For example, aboveSpace of -30 moves the position by -30
            // in y.
            float scrollAreaTop = scrollAreaTrf.position.y;
            float top = scrollAreaTop - scrollViewSize.y;
            float aboveSpace = scrollAreaTop - itemPos.y - selectorSize.y / 2f - 0.8f * CyvibexController.padding;
            float belowSpace = itemPos.y - top - selectorSize.y / 2f - 0.8f * CyvibexController.padding;

            float animDuration = 0.2f;
            if (aboveSpace < 0)
            {
                scrollingHelper.AnimToPos(scrollingHelper.Position += new Vector2(0, aboveSpace), animDuration);
            }
            else if (belowSpace < 0)
            {
                scrollingHelper.AnimToPos(scrollingHelper.Position -= new Vector2(0, belowSpace), animDuration);
            }

            if (lastLangIdx != currentLanguageIdx)
            {
                buttonOk.EnableButtonUI(true);
            }
        }

        /// <summary>
        /// Creates the selector on the current flag, or re-parents it there. SetParent keeps the
        /// world position, so the frame then tweens from its old spot to the new flag's center in
        /// 0.15 s. languageNameSelected is updated at once, but the title and label colors change
        /// only when the tween completes.
        /// </summary>
        private void SetImgForSelect(Vector2 objSize = new Vector2())
        {
            Transform parentForImage = flagObjs[currentLanguageIdx].transform;
            if (imageForSelect == null)
            {
                imageForSelect = SunSprite.CreateSpriteFromCollection("selImg", parentForImage, selectorSize,
                    "FrameCollection", "circleR32", false, false, 0.5f, 1f, TaskUtils.Anchor.MiddleCenter);
                // The old background uses the main UI color at alpha 0.3; otherwise the glow color
                // at 0.73 is used.
                var col = ColorUtils.cyvibexColors[isOldBgrd ? CyvibexController.CyvibexColors.MainUI : CyvibexController.CyvibexColors.SelGlow];
                col.a = isOldBgrd ? 0.3f : 0.73f;
                imageForSelect.Color = col;
            }
            else
            {
                imageForSelect.transform.SetParent(parentForImage);
            }

            languageNameSelected = transLangsNames[currentLanguageIdx];

            // Re-parenting under a scaled flag while keeping the world position alters localScale,
            // so it is reset to follow the new flag's scale.
            imageForSelect.transform.localScale = Vector3.one;
            // Stops any move still running from an earlier selection before this move starts.
            if (DOTween.IsTweening(imageForSelect.transform))
            {
                DOTween.Kill(imageForSelect.transform);
            }
            imageForSelect.transform.DOLocalMove(Vector3.zero, 0.15f).OnComplete(() =>
            {
                // The title becomes the word for "Language" translated into the selected language,
                // with its English name on a smaller second line.
                var testLangTitle = Localization.Translate("Language", langShortCode[currentLanguageIdx]) + "\n"
                                                                                                            + TextUtils.size_0_7 +
                                                                                                            fullNamesEnglish[currentLanguageIdx] +
                                                                                                            TextUtils.size_close;
                SetTitle(testLangTitle);
                // Only the new background swaps label colors: the previous label goes back to
                // default, the selected one becomes white, and the index is remembered for the
                // next swap.
                if (!isOldBgrd)
                {
                    flagObjs[lastLanguageIdx].GetComponentInChildren<ISunText>().color =
                        !AppConfig.isCustomBackGrdForSomeScene ? Color.white : ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.TextDefault];
                    flagObjs[currentLanguageIdx].GetComponentInChildren<ISunText>().color = Color.white;
                    lastLanguageIdx = currentLanguageIdx;
                }
            });
        }
        
        /// <summary>
        /// Replaces any earlier callback; the OK button, close button and double tap all invoke it.
        /// </summary>
        public void SubscrOnButtonClick(Action<string> callback)
        {
            onOkBtnClick = callback;
        }

        public void SubscrOnSetNewLanguage(Action callback)
        {
            onSetNewLanguage = callback;
        }

        private void OnDestroy()
        {
            // Clears the static reference when the scene object is destroyed.
            instance = null;
        }
    }
}
