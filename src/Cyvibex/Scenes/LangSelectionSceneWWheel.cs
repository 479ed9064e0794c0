/*
 * Shows the languages as points on a rotating 3D wheel under a title, with OK and close buttons.
 * CreateInstance only places the component. The caller sets the language arrays and calls Init,
 * which builds the title, the OK button and two full-screen colliders once, then
 * SetLanguagesControl builds the wheel with Settings.Language preselected. After Init sets
 * _loaded, LateUpdate copies the wheel's selection into currentLanguageIdx and
 * languageNameSelected each frame, updates the title, and forwards a release on a point as
 * confirmation. A coroutine can show an animated hand that demonstrates the wheel.
 */
using System;
using System.Collections;
using DG.Tweening;
using Cyvibex.Common;
using Cyvibex.L10n;
using Cyvibex.Utils;
using UnityEngine;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Handlers;
using Cyvibex.Handlers.WheelG;

namespace Cyvibex.Scenes
{
    public class LangSelectionSceneWWheel : CyvibexController, ILangSelectionScene
    {
        private bool[] flagsDevMode;
        private string[] langShortCode;
        private string[] transLangsNames;
        private string[] fullNamesEnglish;
        private int currentLanguageIdx = -1;
        private string languageNameSelected;
        private string languageNameSelectedCurrent = "";
        private SunSprite panelSprite;
        private bool isOldBgrd;

        private static LangSelectionSceneWWheel instance;
        private Action<string> onOkBtnClick;
        private Action onSetNewLanguage;

        private Transform scrollAreaTrf;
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
        /// The running hand-hint coroutine, kept so that a new request can stop the previous one.
        /// </summary>
        Coroutine AnimHelperCo;

        private ButtonS_UI buttonOk;
        private ButtonS_UI buttonCancel;
        private WheelAiming wheel3d;
        private PointButton[] pointsButtonS;
        private ISunText titleText;
        /// <summary>
        /// Set at the end of Init; LateUpdate does nothing until then.
        /// </summary>
        private bool _loaded;

        /// <summary>
        /// Centers the component under parentTrf at z -1; nothing else is built until Init.
        /// </summary>
        public static LangSelectionSceneWWheel CreateInstance(Transform parentTrf, bool isOldBgrd = false)
        {
            GameObject go = new GameObject("LangSelectWWheel");
            instance = go.AddComponent<LangSelectionSceneWWheel>();

            instance.transform.SetParent(parentTrf);
            Vector3 position = instance.transform.localPosition;
            position.x = 0;
            position.y = 0;
            position.z = -1;
            instance.transform.localPosition = position;

            instance.isOldBgrd = isOldBgrd;
            return instance;
        }

        /// <summary>
        /// The wheel handles positioning and selection itself, so these interface calls have empty
        /// bodies here.
        /// </summary>
        public void ScrollToPos(float posY)
        {
        }

        public void ScrollToLang(string langShort)
        {
        }

        public void OnClickFlag(string name)
        {
        }

        public void Init(bool isRefresh)
        {
            // Hides the loading indicator and stops any hand hint, except in auto-test mode.
            HideLoadingIndicator();
            if (!Settings.AutoTest)
            {
                HandHelper.AnimHelperStop();
            }

            if (!isRefresh)
            {
                if (AppConfig.isCustomBackGrdForSomeScene && isOldBgrd)
                {
                    var texture = Resources.Load<Texture2D>("Textures/someSceneBgd");
                    TaskUtils.CreateSpriteInScreen(gameObject, texture, TaskUtils.Anchor.MiddleCenter);
                }

                titleText = (ISunText)UTextCreate.CreateUiTextGO(gameObject, "Title");
                titleText.transf.SetParent(transform);
                // The title box is the screen width minus 4 paddings (truncated to an integer) and
                // 100 units tall. It sits 12 paddings below the top when the logo is on the
                // background, otherwise one padding below.
                Vector2 headerSize = new Vector2()
                {
                    x = ((int)(CyvibexController.ScreenWidth - CyvibexController.padding * 4)),
                    y = 100,
                };
                titleText.TextContainerSize = headerSize;
                float headerY = AppConfig.isLogoTopAndBottomOnBackGrd ? ScreenHeight / 2 - headerSize.y / 2 - padding * 12 : ScreenHeight / 2 - headerSize.y / 2 - padding ;
                titleText.transf.localPosition = new Vector3(0, headerY, -10);
                titleText.FontSize(45, 15);
                titleText.color = Color.white;

                float btnSize = CyvibexController.padding * 10;
                Vector2 buttonSize = new Vector2(btnSize, btnSize * 0.68f);
                float xBB = (CyvibexController.safeAspect < 0.56f) ?
                    (-ScreenWidth / 2 + buttonSize.x / 2 + padding * 1f) :
                    -180;
                // Only the y of this position is used: the OK button is centered, 14 paddings
                // above the bottom of the screen.
                Vector3 posButtonBack = new Vector3(xBB, -ScreenHeight / 2 + CyvibexController.padding * 14, -padding);

                TaskUtils.GetLangFlagTexture(Settings.Language);

                buttonOk = ButtonS_UI.CreateButtonS(transform, new Vector3(0,
                    posButtonBack.y, -padding), CyvibexController.ButtonTypes.CheckMark, CyvibexController.ButtonColors.Red);
                buttonOk.gameObject.name = "ButtonOk";
                buttonOk.ButtonType = CyvibexController.ButtonTypes.CheckMark;
                buttonOk.SubscribeOnButtonClick(s =>
                {
                    onOkBtnClick?.Invoke(s);
                });

                // Adds a 3D BoxCollider and a 2D collider with ClickProtection2d, each sized to
                // the whole screen, as children of the scene.
                GameObject clickProtection3d = new GameObject("ClickProtection3d");
                clickProtection3d.transform.SetParent(transform);
                Vector2 boxSize = new Vector2(ScreenWidth, ScreenHeight);
                clickProtection3d.AddComponent<BoxCollider>().size = boxSize;

                GameObject tooltipArea = new GameObject("ClickProtection2d");
                tooltipArea.transform.SetParent(this.transform);
                tooltipArea.AddComponent<BoxCollider2D>();
                ClickProtection2d cp = tooltipArea.AddComponent<ClickProtection2d>();
                cp.SetSize(boxSize);

                titleText.text = L10n.Localization.Translate("Language");
            }

            SetLanguagesControl();
            _loaded = true;
        }

        /// <summary>
        /// Picks the last entry matching Settings.Language. If there is no match, the previous
        /// index is used, so either the setting must be in langShortCode or CurrentLanguageIdx must
        /// already be valid.
        /// </summary>
        void SetLanguagesControl()
        {
            string language = Settings.Language;
            for (int i = 0; i < langShortCode.Length; i++)
            {
                if (language == langShortCode[i])
                {
                    currentLanguageIdx = i;
                }
            }

            languageNameSelected = transLangsNames[currentLanguageIdx];
            languageNameSelectedCurrent = transLangsNames[currentLanguageIdx];

            // The wheel wants at least 8 points, or 12 when there are more than 6 languages, so
            // shorter lists are repeated in a cycle. For example, 5 languages give ceil(8/5) = 2
            // and 10 entries, A to E twice; 9 languages give ceil(12/9) = 2 and 18 entries.
            int minPointCount = langShortCode.Length > 6 ? 12 : 8;
            string[] langs = new string[langShortCode.Length];
            string[] names = new string[langShortCode.Length];

            int newPointCount = langShortCode.Length;
            if (newPointCount < minPointCount)
            {
                int multFactor = Mathf.CeilToInt((float)minPointCount / (float)newPointCount);
                int pointCount = newPointCount * multFactor;
                langs = new string[pointCount];
                names = new string[pointCount];
                for (int i = 0; i < pointCount; i++)
                {
                    langs[i] = langShortCode[i % newPointCount];
                    names[i] = transLangsNames[i % newPointCount];
                }
            }
            else
            {
                langs = langShortCode;
                names = transLangsNames;
            }

            // The point count passed is minPointCount, not the length of the repeated arrays; with
            // 5 languages the wheel gets 8 points and 10 labels.
            SetWheel(new Vector3(450, 120, 450), minPointCount, 26, names, langs);

            buttonOk.EnableButtonUI(true);

            // The wheel is preselected by display name, not by index.
            wheel3d.SetPoint(languageNameSelected);

            // The close button is created only once; it becomes enabled after a 0.3 s scale tween
            // and forwards clicks to the OK callback.
            if (buttonCancel == null)
            {
                buttonCancel = ButtonS_UI.CreateButtonS(transform,
                    new Vector3(ScreenWidth / 2 - padding * 7 / 3, ScreenHeight / 2 - padding * 7 / 3, -50),
                    CyvibexController.ButtonTypes.Close, CyvibexController.ButtonColors.Blue);
            }

            buttonCancel.enabled = false;
            buttonCancel.transform.DOScale(Vector3.one, 0.3f).OnComplete(() => { buttonCancel.enabled = true; });
            buttonCancel.SubscribeOnButtonClick(s =>
            {
                onOkBtnClick?.Invoke(s);
            });

            // The hand hint runs only when a language was confirmed before, auto test is active
            // and demo mode is off.
            if (PlayerPrefs.GetInt("IsLanguageConfirmed") > 0 && HandHelper.isInAutoTest && !IsDemoMode)
            {
                AnimHelper(0.5f, false);
            }
        }


        /// <summary>
        /// Destroys any previous wheel so that a refresh rebuilds it. It creates the wheel rotated
        /// 90 degrees on z, choosing the frame sprite by the logo setting, enlarges the frame by 4%
        /// and caches the point buttons for LateUpdate.
        /// </summary>
        private void SetWheel(Vector3 wheelSize, int wheelPointsCount, int fontSize, string[] pointsText,
            string[] imagesNames = null)
        {
            Material lineMat = Resources.Load("Materials/LineMeter3") as Material;

            if (wheel3d != null)
            {
                Destroy(wheel3d.gameObject);
                wheel3d = null;
            }

            wheel3d = WheelAiming.CreateNewInstance("WheelMesh", transform, wheelSize,
                new Vector3(0, 0, 90), true, true, lineMat, false, AppConfig.isLogoTopAndBottomOnBackGrd ? "wheel_frame_g" : "wheel_frame");
            wheel3d.transform.localPosition = new Vector3(0, -21f, -10);

            wheel3d.CreatePointsW(wheelPointsCount, pointsText, new Color(0, 0, 0, 0.7f),
                fontSize, false, imagesNames);
            wheel3d.WheelFrameSize *= 1.04f;

            pointsButtonS = wheel3d.PointButtons;

        }
        /// <summary>
        /// While the wheel is not being dragged, each point button named with "point_" whose
        /// IsUpCheckOnce is true invokes the OK callback with an empty string. Then the selection
        /// is copied from the wheel, and the title is refreshed once the wheel stops animating.
        /// SelectedItemIndex indexes langShortCode and fullNamesEnglish directly, so it must stay
        /// within their length.
        /// </summary>
        private void LateUpdate()
        {
            if (!_loaded)
            {
                return;
            }

            if (wheel3d != null && !wheel3d.IsWheelDrag)
            {
                for (int i = 0; pointsButtonS != null && i < pointsButtonS.Length; i++)
                {
                    if (pointsButtonS[i] != null && pointsButtonS[i].IsUpCheckOnce && pointsButtonS[i].name.IndexOf("point_") > -1)
                    {
                        onOkBtnClick?.Invoke(string.Empty);
                    }
                }
            }

            if (wheel3d != null)
            {
                languageNameSelected = wheel3d.strSelected;
                currentLanguageIdx = wheel3d.SelectedItemIndex;
                if (!wheel3d.isAnimating && titleText != null)
                {
                    titleText.text = Localization.Translate("Language", langShortCode[currentLanguageIdx]) + "\n"
                                                            + TextUtils.size_0_7 + fullNamesEnglish[currentLanguageIdx] + TextUtils.size_close;
                }
            }
        }

        public void SubscrOnButtonClick(Action<string> callback)
        {
            onOkBtnClick = callback;
        }

        public void SubscrOnSetNewLanguage(Action callback)
        {
            onSetNewLanguage = callback;
        }

        /// <summary>
        /// When the scene is re-enabled after the wheel exists, the hand hint starts after 5 s.
        /// </summary>
        void OnEnable()
        {
            if (wheel3d != null)
            {
                AnimHelper(5f, false);
            }
        }

        /// <summary>
        /// Stops any running hint so only one hand sequence plays at a time.
        /// </summary>
        protected void AnimHelper(float delay = 0.5f, bool moveWheel = false)
        {
            if (AnimHelperCo != null)
            {
                StopCoroutine(AnimHelperCo);
                AnimHelperCo = null;
            }
            AnimHelperCo = StartCoroutine(AnimHelperIe(delay, moveWheel));
        }

        /// <summary>
        /// After the delay, shows the hand at 40% of the screen height below center. It animates
        /// the hand from the wheel center to 80 units below and then to the OK button, and advances
        /// the wheel one point on the script's "count" event. Without a wheel the hint is stopped,
        /// and the coroutine reference is cleared either way.
        /// </summary>
        IEnumerator AnimHelperIe(float delay, bool moveWheel)
        {
            yield return new WaitForSeconds(delay);
            HandHelper.Instance.Show(new Vector3(0, -ScreenHeight * 0.4f, CyvibexController.handPosZ), Quaternion.identity);
            Vector3 endPos = buttonOk.transform.position;

            if (wheel3d != null)
            {
                Vector3 startPos = wheel3d.transform.position;
                Vector3 startPos2 = startPos;
                startPos2.y -= 80;
                HandHelper.Instance.AnimHelper(startPos, startPos2, endPos,
                    "move1(1.5);call(count);move2(1);move3(1);click(0.5);pause(1);click(0.1)", false, s =>
                    {
                        if (s == "count") wheel3d.NextPoint();
                    });
            }
            else
            {
                HandHelper.AnimHelperStop();
            }

            AnimHelperCo = null;
        }
    }
}
