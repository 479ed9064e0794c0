/*
 * Builds and drives a rounded UI button made from an atlas background sprite, with an optional
 * icon, caption and outline. The static CreateButtonS overloads create the sprite GameObject and
 * attach this component. They size it from the buttonTypes table and add the border, icon and
 * caption; the texture overload builds on the type overload and then adds a textured quad as the
 * icon. After creation, ButtonType, ButtonWidth, ButtonCaptionText and ButtonColor re-skin or
 * re-position the parts, and EnableButtonUI, SetButtonOff and FadeButtonColor run DOTween colour
 * fades kept in fields, so a new fade first completes the previous one. In the BibleTime flavor
 * each button subscribes to DifficultySelector.OnLevelChange to swap its background, and OnDestroy
 * unsubscribes and kills the stored tweens.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using DG.Tweening.Core;
using Cyvibex.Common;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Utils;
using UnityEngine;
using Color = UnityEngine.Color;
using Random = UnityEngine.Random;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;

namespace Cyvibex.Handlers
{
    /// <summary>
    /// Unity adds the required BoxCollider when CreateButtonS calls AddComponent&lt;ButtonS_UI&gt;,
    /// so the GetComponent&lt;BoxCollider&gt; call in ButtonWidth finds one.
    /// </summary>
    [RequireComponent(typeof(BoxCollider))]
    public class ButtonS_UI : ButtonS 
    {
        #region Properties & Fields
        
        public static readonly int BorderWidth = 10;

        /// <summary>
        /// Layout record for one button type: default size, atlas icon name, horizontal flip, a
        /// multiplier on the icon size, and rotate, counted in quarter turns (applied as 90 *
        /// rotate degrees when the icon is built).
        /// </summary>
        public struct Button_Type
        {
            public Vector2 btnSize;
            public string iconName;
            public bool flip;
            public float iconScale;
            public int rotate;
        }

        /// <summary>
        /// When true, the icon sits at the right end and the caption shifts left; it is set only by
        /// the type CreateButtonS overload.
        /// </summary>
        private bool _rightAlign = false;

        private static Color _iconColor = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.White];
        /// <summary>
        /// Icon colour used while _isOff is set by SetButtonOff; _iconColor above is the normal
        /// icon tint.
        /// </summary>
        private static Color _iconDisableColor = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.BlackTransp];
        /// <summary>
        /// Initial size handed to CreateSpriteFromAtlas; CreateButtonS overwrites it with the real
        /// button size right after creation.
        /// </summary>
        private static readonly Vector2 _btnTextureSize = new Vector2(80f, 80f);
        private static readonly Vector2 _defBtnSize = new Vector2(64f, 64f);
        /// <summary>
        /// Derived from the 64x64 default: 96x96 here and 48x48 for the small size on the next
        /// line.
        /// </summary>
        private static readonly Vector2 _incBtnSize = _defBtnSize * 1.5f;
        private static readonly Vector2 _smlBtnSize = _defBtnSize * 0.75f;
        /// <summary>
        /// Every type passed to CreateButtonS or ButtonType is looked up here with the indexer, so
        /// a type without an entry throws KeyNotFoundException. Entries sharing an icon differ only
        /// by flip or rotate: Backward flips arrowIcon, Download flips and turns it 90 degrees, and
        /// GroupV turns groupIcon. The Shop icon and scale are fixed once, from AppConfig.flavor at
        /// static initialization.
        /// </summary>
        public static Dictionary<CyvibexController.ButtonTypes, Button_Type> buttonTypes = new Dictionary<CyvibexController.ButtonTypes, Button_Type>()
        {
            {CyvibexController.ButtonTypes.NoIcon, SetButtonType()},
            {CyvibexController.ButtonTypes.CustomIcon, SetButtonType("customIcon")},
            {CyvibexController.ButtonTypes.Forward, SetButtonType("arrowIcon")},
            {CyvibexController.ButtonTypes.ForwardBigBlu, SetButtonType("arrowIcon")},
            {CyvibexController.ButtonTypes.Backward, SetButtonType("arrowIcon", default, 1f, true)},
            {CyvibexController.ButtonTypes.Bible, SetButtonType("bibleIcon")},
            {CyvibexController.ButtonTypes.Bug, SetButtonType("bugIcon")},
            {CyvibexController.ButtonTypes.Bin, SetButtonType("binIcon")},
            {CyvibexController.ButtonTypes.EditPen, SetButtonType("editPenIcon")},
            {CyvibexController.ButtonTypes.Chat, SetButtonType("chatIcon")},
            {CyvibexController.ButtonTypes.CheckMark, SetButtonType("checkMarkIcon")},
            {CyvibexController.ButtonTypes.Clean, SetButtonType("cleanIcon")},
            {CyvibexController.ButtonTypes.Close, SetButtonType("closeIcon", new Vector2(45f, 45f), 0.95f)},
            {CyvibexController.ButtonTypes.CloseApp, SetButtonType("closeAppIcon")},
            {CyvibexController.ButtonTypes.Feedback, SetButtonType("feedbackIcon")},
            {CyvibexController.ButtonTypes.Flag, SetButtonType("flagIcon", default, 0.9f)},
            {CyvibexController.ButtonTypes.FlagSolid, SetButtonType("flagSolidIcon", default, 0.9f)},
            {CyvibexController.ButtonTypes.FontSize, SetButtonType("fontSizeIcon", default(Vector2), 1.1f)},
            {CyvibexController.ButtonTypes.Group, SetButtonType("groupIcon")},
            {CyvibexController.ButtonTypes.Group4, SetButtonType("groupIcon4")},
            {CyvibexController.ButtonTypes.GroupV, SetButtonType("groupIcon", default, 1f, false, 1 )},
            {CyvibexController.ButtonTypes.Hint, SetButtonType("hintIcon")},
            {CyvibexController.ButtonTypes.About, SetButtonType("aboutIcon")},
            {CyvibexController.ButtonTypes.Shop, SetButtonType(AppConfig.flavor == AppConfig.Flavor.ElriRa ? "diamondG4kIcon" : "storeIcon", default, AppConfig.flavor == AppConfig.Flavor.ElriRa ? 1f: 1.2f)},
            {CyvibexController.ButtonTypes.Donate, SetButtonType("donateIcon")},
            {CyvibexController.ButtonTypes.Gift, SetButtonType("giftIcon")},
            {CyvibexController.ButtonTypes.Rules, SetButtonType("rulesIcon", default)},
            {CyvibexController.ButtonTypes.Home, SetButtonType("homeIcon")},
            {CyvibexController.ButtonTypes.Heart, SetButtonType("heartIcon")},
            {CyvibexController.ButtonTypes.Info, SetButtonType("infoIcon")},
            {CyvibexController.ButtonTypes.Key, SetButtonType("keyIcon")},
            {CyvibexController.ButtonTypes.List, SetButtonType("listIcon")},
            {CyvibexController.ButtonTypes.ListSearch, SetButtonType("listSearchIcon", default, 0.9f)},
            {CyvibexController.ButtonTypes.Lock, SetButtonType("lockIcon")},
            {CyvibexController.ButtonTypes.Lock2, SetButtonType("lockIcon2")},
            {CyvibexController.ButtonTypes.Music, SetButtonType("musicIcon")},
            {CyvibexController.ButtonTypes.MusicStore, SetButtonType("musicStoreIcon")},
            {CyvibexController.ButtonTypes.Notify, SetButtonType("notifyIcon")},
            {CyvibexController.ButtonTypes.Paper, SetButtonType("paperIcon")},
            {CyvibexController.ButtonTypes.Pause, SetButtonType("pauseIcon")},
            {CyvibexController.ButtonTypes.Play, SetButtonType("playIcon")},
            {CyvibexController.ButtonTypes.Stop, SetButtonType("stopIcon")},
            {CyvibexController.ButtonTypes.Shuffle, SetButtonType("shuffleIcon")},
            {CyvibexController.ButtonTypes.Loop, SetButtonType("loopIcon")},
            {CyvibexController.ButtonTypes.LoopOne, SetButtonType("loopOneIcon")},
            {CyvibexController.ButtonTypes.Next, SetButtonType("nextIcon", default(Vector2), 0.9f)},
            {CyvibexController.ButtonTypes.Prev, SetButtonType("nextIcon", default(Vector2), 0.9f, true)},
            {CyvibexController.ButtonTypes.Rewind, SetButtonType("rewindIcon", default(Vector2), 0.9f)},
            {CyvibexController.ButtonTypes.RewindBack, SetButtonType("rewindIcon", default(Vector2), 0.9f, true)},
            {CyvibexController.ButtonTypes.Question, SetButtonType("questionIcon")},
            {CyvibexController.ButtonTypes.Ru, SetButtonType("ruIcon")},
            {CyvibexController.ButtonTypes.Rate, SetButtonType("rateIcon")},
            {CyvibexController.ButtonTypes.Replay, SetButtonType("replayIcon")},
            {CyvibexController.ButtonTypes.Reply, SetButtonType("replyIcon")},
            {CyvibexController.ButtonTypes.Send, SetButtonType("sendIcon")},
            {CyvibexController.ButtonTypes.Settings, SetButtonType("gearIcon")},
            {CyvibexController.ButtonTypes.ShareAndroid, SetButtonType("shareAndroidIcon")},
            {CyvibexController.ButtonTypes.ShareiOS, SetButtonType("shareiOSIcon")},
            {CyvibexController.ButtonTypes.Download, SetButtonType("arrowIcon", default, 1f, true, 1)},
            {CyvibexController.ButtonTypes.SoundOff, SetButtonType("soundOffIcon")},
            {CyvibexController.ButtonTypes.SoundOn, SetButtonType("soundOnIcon")},
            {CyvibexController.ButtonTypes.Stat, SetButtonType("statIcon", default, 0.95f)},
            {CyvibexController.ButtonTypes.StoryStore, SetButtonType("storiesStoreIcon")},
            {CyvibexController.ButtonTypes.FindLetter, SetButtonType("findLetter")},
            {CyvibexController.ButtonTypes.Up, SetButtonType("upIcon")},
            {CyvibexController.ButtonTypes.UpArrow, SetButtonType("upArrowIcon")},
            {CyvibexController.ButtonTypes.UserBoy, SetButtonType("userBoyIcon")},
            {CyvibexController.ButtonTypes.UserGirl, SetButtonType("userGirlIcon")},
            {CyvibexController.ButtonTypes.Teacher, SetButtonType("teacherIcon")},
            {CyvibexController.ButtonTypes.SharePic, SetButtonType("sharePicIcon")},
            {CyvibexController.ButtonTypes.SaveToDisk, SetButtonType("saveToDiskIcon")},
            {CyvibexController.ButtonTypes.ContestGodKids, SetButtonType("contestIcon")},
            {CyvibexController.ButtonTypes.BibleHint, SetButtonType("bibleHintIcon")},
            {CyvibexController.ButtonTypes.Achievement, SetButtonType("achievementIcon")},
            {CyvibexController.ButtonTypes.Plus, SetButtonType("plusIcon")},
            {CyvibexController.ButtonTypes.PlusBold, SetButtonType("plusBoldIcon")},
            {CyvibexController.ButtonTypes.Minus, SetButtonType("minusIcon")},
            {CyvibexController.ButtonTypes.Asterisk, SetButtonType("asteriskIcon")},
            {CyvibexController.ButtonTypes.Google,  SetButtonType("googleIcon", new Vector2(45f, 45f), 1.2f)},
            {CyvibexController.ButtonTypes.Zoom, SetButtonType("zoomIcon", default, 0.8f)},
            {CyvibexController.ButtonTypes.Star, SetButtonType("starIcon", default, 0.5f)},
            {CyvibexController.ButtonTypes.Voiceover, SetButtonType("voiceoverIcon")},
            {CyvibexController.ButtonTypes.Photo, SetButtonType("photoIcon")}
        };

        /// <summary>
        /// A zero or default size becomes _defBtnSize, so Close keeps 45x45 while most entries get
        /// 64x64. Static initializers run in textual order, and _defBtnSize is declared above
        /// buttonTypes, so it is already set when the table is built.
        /// </summary>
        private static Button_Type SetButtonType(string iconName = "", Vector2 btnSize = default, float iconScale = 1f, bool flip = false, int rotate = 0)
        {
            return new Button_Type() {btnSize = btnSize == Vector2.zero ? _defBtnSize : btnSize, iconName = iconName, iconScale = iconScale, flip = flip, rotate = rotate};
        }
        
        private static SunSprite buttonPrefab;
        /// <summary>
        /// The icon edge is 55% of the button size times the type's iconScale, e.g. a 64x64 Flag
        /// button gets 64 * 0.55 * 0.9 = 31.68.
        /// </summary>
        private static float defScaleForIconSpr = 0.55f;
        /// <summary>
        /// Vertical icon and caption offset as a fraction of button height, e.g. 64 * 0.03 = 1.92
        /// units upward.
        /// </summary>
        private static float iconShiftYpos = 0.03f;
        /// <summary>
        /// Holds the exact delegate added to DifficultySelector.OnLevelChange, so OnDestroy can
        /// remove that same instance.
        /// </summary>
        private Action<int> _onLevelChange;

        public static Vector2 DefButtonSize { get { return _defBtnSize; }}
        public static Vector2 IncreasedButtonSize { get { return _incBtnSize; } }
        public static Vector2 SmallButtonSize { get { return _smlBtnSize; } }

        public CyvibexController.ButtonColors buttonColor = CyvibexController.ButtonColors.Blue;

        /// <summary>
        /// Destroyed by the texture overload when the custom background colour has alpha below 1.
        /// </summary>
        public GameObject shadow;
        /// <summary>
        /// Assigned only when CreateButtonS gets a borderWidth above 0; the BorderColor setter
        /// writes to it directly.
        /// </summary>
        public LineRenderer border;

        [SerializeField]
        private SunSprite _buttonSprite;
        /// <summary>
        /// Filled by CreateButtonS through IconSprite. Awake can also find it as a child named icon
        /// when _currentType is not NoIcon.
        /// </summary>
        private SunSprite _iconSprite;
        public MeshRenderer customIconRenderer;

        /// <summary>
        /// Caption font size, reapplied each time CaptionText sets text.
        /// </summary>
        private int _fontMaxSize = 45;
        [SerializeField]
        private ISunText _captionText;
        private string _spriteName = string.Empty;

        #endregion

        /// <summary>
        /// create a buttons, that has a custom texture icon
        /// </summary>
        /// <param name="customIconTexture">loads custom icon</param>
        /// <param name="fitCustomIconSize">false - as is, else set limit with default button width/height</param>
        /// <param name="btnSize">default: 64x64</param>
        /// <param name="customBtnColor">alpha below 1: creates btn without shadow</param>
        public static ButtonS_UI CreateButtonS(Transform pTrfm, Vector3 lPos, Texture2D customIconTexture, bool fitCustomIconSize = false, Vector2 btnSize = default(Vector2),
                Color customBtnColor = default(Color), string btnCaption = "", int borderWidth = 0)
        {
            // The button is first built as CustomIcon, so no atlas icon is made. With a null
            // texture the plain button comes back with its blue colour and shadow untouched.
            ButtonS_UI btn = CreateButtonS(pTrfm, lPos, CyvibexController.ButtonTypes.CustomIcon, btnSize, CyvibexController.ButtonColors.Blue, btnCaption, borderWidth);
            if (customIconTexture == null)
                return btn;

            // default(Color) has alpha 0, so with no custom colour the background becomes
            // transparent and the shadow is removed by the check below.
            btn.ButtonSprite.Color = customBtnColor;
            if (customBtnColor.a < 1f && btn.shadow != null)
                Destroy(btn.shadow);
            
            // A custom background shrinks a wide button's icon to 72% of its height; without one
            // the icon fills the full height.
            float spriteScale = customBtnColor == default(Color) ? 1f : 0.72f;
            if (btnSize == default(Vector2))
                btnSize = btn.Size;
            Vector2 quadSize = new Vector2(btnSize.x, btnSize.y);
            // When fitCustomIconSize is false and the button is wider than tall, the quad takes
            // the scaled height and the texture's aspect. For example, a coloured 200x64 button
            // with a 128x64 texture gives height 46.08 and width 92.16. In all other cases the
            // quad is the full button size.
            if (!fitCustomIconSize)
            {
                float spriteAspect = (float)customIconTexture.width / customIconTexture.height;
                if (btnSize.x / btnSize.y > 1f)
                {
                    quadSize.y = btnSize.y * spriteScale;
                    quadSize.x = quadSize.y * spriteAspect;
                }
            }
            
            GameObject spriteGO = new GameObject("CustomIcon");
            btn.IconSpriteTrf = spriteGO.transform;
            btn.IconSpriteTrf.SetParent(btn.transform);
            // With a caption, the icon moves to the centre of the left square end, e.g. -(200 -
            // 64) / 2 = -68 for a 200x64 button.
            float wpos = string.IsNullOrEmpty(btnCaption) ? 0f : -(btnSize.x - btnSize.y) / 2f;
            // z of -1 draws the quad in front of the background. A custom colour lifts it by a
            // quarter of CyvibexController.padding.
            btn.IconSpriteTrf.localPosition = new Vector3(wpos, customBtnColor == default(Color) ? 0f : CyvibexController.padding / 4f, -1f);
            TaskUtils.CreateSpriteQuad(customIconTexture, quadSize, spriteGO);
            // Kept so SetCustomIcon can swap the texture later without rebuilding the quad.
            btn.customIconRenderer = spriteGO.GetComponent<MeshRenderer>();
            return btn;
        }

        public static ButtonS_UI CreateButtonS(Transform pTrfm, Vector3 lPos, CyvibexController.ButtonTypes type, CyvibexController.ButtonColors btnColor, string btnCaption = "", int borderWidth = 0)
        {
            // Passes a zero size so the size from the buttonTypes entry is used.
            return CreateButtonS(pTrfm, lPos, type, Vector2.zero, btnColor, btnCaption, borderWidth);
        }

        public static ButtonS_UI CreateButtonS(Transform pTrfm, Vector3 lPos, CyvibexController.ButtonTypes type, Vector2 btnSize = default(Vector2), CyvibexController.ButtonColors btnColor = CyvibexController.ButtonColors.Blue, 
            string btnCaption = "", int borderWidth = 0, bool rightAlign = false, string btnName = "")
        {
            // An explicit size wins; otherwise the type's table size applies, which is 64x64
            // unless the entry overrides it.
            if (btnSize == default(Vector2))
            {
                btnSize = buttonTypes[type].btnSize;
            }
            
            // For BibleTime the background name gets the difficulty level clamped to 0..3, e.g.
            // level 5 gives button2_3.
            string spriteName = "button2";
            if (AppConfig.flavor == AppConfig.Flavor.BibleTime)
                spriteName += $"_{Mathf.Clamp(Settings.LevelOfDifficulty, 0, 3)}";
            
            SunSprite spriteCmpnt = SunSprite.CreateSpriteFromAtlas("btnPrefab", pTrfm, _btnTextureSize, "ButtonIconsAtlas", spriteName);
            // The name joins the icon name and the optional btnName, e.g. Button_homeIcon, or
            // Button_ for NoIcon with its empty icon name.
            spriteCmpnt.name = "Button_" + buttonTypes[type].iconName + btnName;
            spriteCmpnt.transform.localPosition = lPos;
            GameObject btnGameObj = spriteCmpnt.gameObject;
            // Adding the component also adds the required BoxCollider; the fields are then filled
            // in from the factory arguments.
            ButtonS_UI btn_script = btnGameObj.AddComponent<ButtonS_UI>();
            btn_script._buttonSprite = spriteCmpnt;
            btn_script._buttonSprite.Size = btnSize;
            btn_script.buttonColor = btnColor;
            btn_script._fontMaxSize = 45;
            btn_script._currentType = type;
            btn_script._spriteName = spriteName;
            btn_script._rightAlign = rightAlign;
            
            // The outline is a stadium: two half circles of radius height/2 centred at plus and
            // minus (width - height)/2. For 200x64 the centres are at plus and minus 68 with
            // radius 32. The right arc starts at its top (angle 0 gives sin 0, cos 1) and sweeps
            // clockwise in 7.5 degree steps. z 0.2 keeps the line behind the icon at z -1.
            if (borderWidth > 0)
            {
                List<Vector3> linVertPos = new List<Vector3>();
                float radAngle;
                int roundArcLinesCount = 24;
                float radius = btnSize.y / 2f;
                for (int i = 0; i < roundArcLinesCount; i++) // arc right side
                {
                    radAngle = Mathf.Deg2Rad * ((float)i * 180f / roundArcLinesCount);
                    linVertPos.Add(new Vector3(btnSize.x / 2f - btnSize.y / 2f + Mathf.Sin(radAngle) * radius, Mathf.Cos(radAngle) * radius, 0.2f));
                }
                // A straight run to the bottom of the left arc. The left arc then sweeps from 180
                // to 352.5 degrees, and the last point at the top of the right arc joins the line
                // back to its start.
                linVertPos.Add(new Vector3(-btnSize.x / 2f + btnSize.y / 2f, -btnSize.y / 2f, 0.2f));
                for (int i = 0; i < roundArcLinesCount; i++) // arc left side
                {
                    radAngle = Mathf.Deg2Rad * ((float)i * 180f / roundArcLinesCount + 180f);
                    linVertPos.Add(new Vector3(-btnSize.x / 2f + btnSize.y / 2f + Mathf.Sin(radAngle) * radius, Mathf.Cos(radAngle) * radius, 0.2f));
                }
                linVertPos.Add(new Vector3(btnSize.x / 2f - btnSize.y / 2f, btnSize.y / 2f, 0.2f));
                btn_script.border = DrawingUtils.DrawLine(btnGameObj, linVertPos, ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.White], borderWidth, borderWidth);
            }

            BoxCollider btnBoxCollider = btnGameObj.GetComponent<BoxCollider>();
            // The background tint comes from the ColorUtils.buttonColors entry for the chosen
            // colour.
            btn_script._buttonSprite.Color = ColorUtils.buttonColors[btnColor];
            // Add icon
            if (type != CyvibexController.ButtonTypes.NoIcon && type != CyvibexController.ButtonTypes.CustomIcon)
            {
                // Example: a 200x64 Home button first gets 110x35.2. The size is forced square to
                // the smaller side (35.2x35.2) before it is finally assigned below.
                Vector2 iconSize = btnSize * (defScaleForIconSpr * buttonTypes[type].iconScale);
                SunSprite icon = SunSprite.CreateSpriteFromAtlas("icon", btnGameObj.transform,  iconSize, "ButtonIconsAtlas", buttonTypes[type].iconName);
                icon.Color = _iconColor;
                if (buttonTypes[type].flip)
                    icon.FlipX = buttonTypes[type].flip;
                // Zero for square buttons. For wider ones the icon sits in the end square, left by
                // default and right when rightAlign is set.
                float iconPosShift = btnSize.x / 2f - btnSize.y / 2f;
                icon.transform.localPosition = new Vector3(btn_script._rightAlign ? iconPosShift : -iconPosShift, iconShiftYpos * btnSize.y, -1f);
                // Quarter turns from the table, e.g. Download's rotate of 1 gives 90 degrees about
                // z.
                icon.transform.localEulerAngles = new Vector3(0, 0, 90 * buttonTypes[type].rotate);
                if (iconSize.x < iconSize.y)
                    iconSize.y = iconSize.x;
                else
                    iconSize.x = iconSize.y;
                icon.Size = iconSize;
                btn_script.IconSprite = icon;
                btn_script.IconSpriteTrf = btn_script.IconSprite.transform;
                btn_script.ScaleDef = 1f;
            }
            if (!string.IsNullOrEmpty(btnCaption))
                btn_script.ButtonCaptionText = btnCaption;

            if (AppConfig.flavor == AppConfig.Flavor.BibleTime)
            {
                // The handler ignores its argument and rereads Settings.LevelOfDifficulty. The
                // Unity null check skips buttons already destroyed whose delegate is still
                // attached.
                btn_script.SubscribeOnLevelChange(n =>
                    {
                        if (btn_script != null)
                        {
                            var spriteName = $"button2_{Mathf.Clamp(Settings.LevelOfDifficulty, 0, 3)}";
                            btn_script._buttonSprite.SetSprite(spriteName);
                        }
                    }
                );
                DifficultySelector.OnLevelChange += (btn_script._onLevelChange);
            }
            
            return btn_script;
        }
        
        /// <summary>
        /// Only stores the callback; the caller adds it to DifficultySelector.OnLevelChange itself.
        /// </summary>
        private void SubscribeOnLevelChange(Action<int> callback)
        {
            _onLevelChange = callback;
        }

        /// <summary>
        /// Uses the y component as the single ScaleDef value, so x and z are not recorded.
        /// </summary>
        public void SetDefScale(Vector3 scale)
        {
            _tr.localScale = scale;
            this.ScaleDef = scale.y;
        }

        /// <summary>
        /// Creates the caption lazily on first non-empty text and destroys it on null or empty
        /// text. The container shrinks by 0.5 * height without an icon or 1.5 * height with one,
        /// and its height by 0.2 * height. For a 200x64 icon button that gives 104x51.2, offset 24
        /// units right, or 24 left when right-aligned.
        /// </summary>
        private void CaptionText(string text)
        {
            if (!string.IsNullOrEmpty(text))
            {
                if (_captionText == null)
                {
                    _captionText = UTextCreate.CreateUiTextGO(this.gameObject, "caption", true);
                    _captionText.color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.TextInverse];
                }
                _captionText.FontSize(_fontMaxSize);
                _captionText.text = text;
                _captionText.TextContainerSize = this.Size - new Vector2(_currentType == CyvibexController.ButtonTypes.NoIcon ? 0.5f * Size.y : 1.5f * this.Size.y, 0.2f * Size.y);
                if (_currentType != CyvibexController.ButtonTypes.NoIcon)
                    _captionText.rectTransform.localPosition = new Vector3(_rightAlign ? -Size.y * 0.375f : Size.y * 0.375f, iconShiftYpos * Size.y, -1f);
                else
                    _captionText.transf.localPosition = new Vector3(0, _captionText.fontSize * 0.03f, -1f);
            }
            else
            {
                if (_captionText != null)
                {
                    Destroy(_captionText.gameObj);
                    // Clearing the field makes ButtonCaptionText return an empty string and lets
                    // the next caption be recreated.
                    _captionText = null;
                }
            }
        }

        /// <summary>
        /// Caches the transform used by SetDefScale, EnableButtonUI and the timer methods. It also
        /// looks up any timer already on the button or its children.
        /// </summary>
        private void Awake()
        {
            _tr = this.gameObject.transform;
            if (_currentType != CyvibexController.ButtonTypes.NoIcon && _iconSprite == null)
            {
                var iconObj = UnityExtension.GetChildByName(this.gameObject, "icon");
                if (iconObj != null)
                {
                    _iconSprite = iconObj.GetComponent<SunSprite>();
                }
            }

            SetCircleTimerScript();
        }

        /// <summary>
        /// There is no getter. An icon's sprite is changed when an icon exists; otherwise the
        /// background sprite is replaced.
        /// </summary>
        public string SpriteName
        {
            set
            {
                if (_iconSprite != null)
                {
                    _iconSprite.SetSprite(value);
                    return;
                }

                if (_buttonSprite != null)
                {
                    _buttonSprite.SetSprite(value);
                    return;
                }
            }
        }

        public Color BorderColor
        {
            set { 
                // Only usable on buttons built with a border, since border is assigned only then.
                border.startColor = border.endColor = value;
            }    
        }

        public SunSprite ButtonSprite 
        { 
            get{ return _buttonSprite; } 
            set{ _buttonSprite = value; } 
        }

        public Color ButtonColor
        {
            get
            {
                return _buttonSprite.Color;
            }

            set
            {
                // In BibleTime a colour change on a button2 background picks the sprite too. White
                // keeps the level variant (button2_2 at level 2), and any other colour uses plain
                // button2.
                if (AppConfig.flavor == AppConfig.Flavor.BibleTime && value != _buttonSprite.Color)
                {
                    if (_buttonSprite.SpriteName.Contains("button2"))
                    {
                        var spriteName = $"button2";
                        if (value == Color.white)
                            spriteName += $"_{Mathf.Clamp(Settings.LevelOfDifficulty, 0, 3)}";
                        
                        _buttonSprite.SetSprite(spriteName);
                    }
                }
                
                _buttonSprite.Color = value;
            }
        }

        public SunSprite IconSprite 
        { 
            get { return _iconSprite; } 
            set { _iconSprite = value; } 
        }
        
        public Texture2D SetCustomIcon
        { 
            set { if (customIconRenderer != null)
                    {
                        // Has effect only on buttons made by the texture overload, which sets
                        // customIconRenderer.
                        customIconRenderer.material.mainTexture = value;
                    }
                }
        }

        public ISunText ButtonTextObj { get { return _captionText; } }

        public string ButtonCaptionText
        {
            get 
            { 
                // Empty when no caption exists, because CaptionText destroys the text object on
                // empty input.
                return _captionText == null ? string.Empty : _captionText.text;
            }
            set
            {
                this.CaptionText(value);
                if (this.IconSpriteTrf != null)
                {
                    // With a caption the icon goes to the end square (±68 for 200x64); without one
                    // it returns to the centre.
                    float wpos = this._captionText != null ? this.Size.x / 2f - this.Size.y / 2f : 0f;
                    this.IconSpriteTrf.localPosition = new Vector3(_rightAlign ? wpos : -wpos, iconShiftYpos * Size.y, -1f);
                }
            }
        }
        public CyvibexController.CyvibexColors ButtonCaptionTextColor
        {
            set { if (_captionText != null) _captionText.color = ColorUtils.cyvibexColors[value]; }
        }

        /// <summary>
        /// Width comes from ButtonWidth; height falls back to 0 when no background sprite is set.
        /// </summary>
        public Vector2 Size
        { 
            get 
            {
                float height = this._buttonSprite != null ? this._buttonSprite.Size.y : 0f;
                return new Vector2(this.ButtonWidth, height);
            } 
        }

        public float ButtonWidth
        {
            get{ return this._buttonSprite.Size.x; }
            // Changes only the width. The collider follows in x and gets z of 0, while its y stays
            // as it was.
            set
            {
                Vector2 size = this._buttonSprite.Size;
                size.x = value;
                this._buttonSprite.Size = size;
                BoxCollider btnCollider = base.gameObject.GetComponent<BoxCollider>();
                btnCollider.size = new Vector3(this._buttonSprite.Size.x, btnCollider.size.y, 0f);
                // Looks up any ISunText in the children rather than reading _captionText.
                ISunText captionText = base.gameObject.GetComponentInChildren<ISunText>();
                if (_currentType != CyvibexController.ButtonTypes.NoIcon && IconSpriteTrf != null && captionText != null)
                {
                    // Moves the icon to the left end square, e.g. (64 - 200) / 2 = -68 for width
                    // 200 and height 64.
                    IconSpriteTrf.localPosition = new Vector3((_buttonSprite.Size.y - value) / 2f, IconSpriteTrf.localPosition.y, IconSpriteTrf.localPosition.z);
                }
                if (captionText != null)
                {
                    if (_currentType == CyvibexController.ButtonTypes.NoIcon)
                    {
                        // Without an icon the caption is centred and only 0.2 * height narrower
                        // than the button.
                        captionText.TextContainerSize = new Vector2(value - this._buttonSprite.Size.y * 0.2f, captionText.TextContainerSize.y);
                        captionText.rectTransform.localPosition = new Vector3(0.0f, 0.0f, -1f);
                    }
                    else
                    {
                        // With an icon, width 200 and height 64, the caption becomes 129.6 wide
                        // and centred 28.8 units right.
                        captionText.TextContainerSize = new Vector2(value - this._buttonSprite.Size.y * 1.1f, captionText.TextContainerSize.y);
                        captionText.rectTransform.localPosition = new Vector3(this._buttonSprite.Size.y * 0.45f, 0.0f, -1f);
                    }
                }
            }
        }

        /// <summary>
        /// Records the type without touching the icon sprite, size or flip.
        /// </summary>
        public void SetButtonTypeOnInit(CyvibexController.ButtonTypes type)
        {
            this._currentType = type;
        }
        
        /// <summary>
        /// The icon scale tween from the ButtonType setter. The next type change kills it, and
        /// OnDestroy kills it too.
        /// </summary>
        private Tweener setTypeTw;
        
        public CyvibexController.ButtonTypes ButtonType
        {
            get
            {
                return this._currentType;
            }
            // The setter does nothing without an icon or for NoIcon and CustomIcon targets. During
            // ping-pong it swaps instantly. Otherwise it cancels the running swap tween, or any
            // tween on the icon transform. The same type scales the icon back to 1 over 0.2 s and
            // returns before SetButtonOn. A different sprite name or flip shrinks the icon to
            // nearZeroVector, swaps it, then grows it back.
            set
            {
                if (_iconSprite == null || value == CyvibexController.ButtonTypes.NoIcon || value == CyvibexController.ButtonTypes.CustomIcon)
                    return;

                if (pingpongStatusLast)
                {
                    ApplyButtonType(value);
                    return;
                }

                if (setTypeTw != null)
                {
                    setTypeTw.Kill();
                    setTypeTw = null;
                }
                else
                {
                    IconSpriteTrf.DOKill(false);
                }
                
                if (this._currentType == value)
                {
                    setTypeTw = IconSpriteTrf.DOScale(Vector3.one, 0.2f);
                    return;
                }
                else if (_iconSprite.SpriteName != buttonTypes[value].iconName || this._iconSprite.FlipX != buttonTypes[this._currentType].flip)
                {
                    setTypeTw = IconSpriteTrf.DOScale(CyvibexController.nearZeroVector, 0.2f).OnComplete(() =>
                    {
                        ApplyButtonType(value);
                        setTypeTw = IconSpriteTrf.DOScale(Vector3.one, 0.2f);
                    });
                }
                else
                {
                    ApplyButtonType(value);
                }

                // The icon returns to its normal colour right away, even while an animated swap is
                // still running.
                SetButtonOn();
            }
        }

        /// <summary>
        /// Applies the type's sprite, flip and square icon size, e.g. 64 * 0.55 * 0.9 = 31.68 for
        /// Next on a 64x64 button. Rotation set at creation is left as it is.
        /// </summary>
        private void ApplyButtonType(CyvibexController.ButtonTypes type)
        {
            IconSprite.SetSprite(buttonTypes[type].iconName);
            Vector2 iconSize = _buttonSprite.Size * (defScaleForIconSpr * buttonTypes[type].iconScale);
            if (iconSize.x < iconSize.y)
                iconSize.y = iconSize.x;
            else
                iconSize.x = iconSize.y;
            IconSprite.Size = iconSize;
            this._iconSprite.FlipX = buttonTypes[type].flip;
            this._currentType = type;
            if (type == CyvibexController.ButtonTypes.Replay)
            {
                Dbg.Log("sds");
            }
        }

        private Tweener fadeColorTw;

        /// <summary>
        /// A pending fade is completed first, so its end colour and callback take effect before the
        /// new fade starts. Fading to the colour the button already has uses zero duration, so the
        /// callback still runs. buttonColor is updated before the tween, so later enable or disable
        /// calls see the target state.
        /// </summary>
        public void FadeButtonColor(CyvibexController.ButtonColors btnColor, float duration, Action callback = null)
        {
            if (fadeColorTw != null)
            {
                fadeColorTw.Complete();
                fadeColorTw = null;
            }
            else
            {
                DOTween.Complete(_buttonSprite.Color);
            }
            if (buttonColor == btnColor)
                duration = 0f;
            this.buttonColor = btnColor;
            fadeColorTw = DOTween.To(() => (_buttonSprite.Color), (x => _buttonSprite.Color = x), ColorUtils.buttonColors[btnColor], duration).OnComplete(() =>
            {
                if (callback != null)
                    callback();
            });
        }

        public void EnableButtonUI(bool enable, Action callback = null)
        {
            // Unity's overloaded == treats a destroyed component as null, so calls after
            // destruction return early.
            if (this == null || _tr == null)
            {
                return;
            }
            Enabled = enable;
            
            // Disabling during ping-pong stops it first, so the colour fade below is not fighting
            // that animation.
            if (!enable && pingpongStatusLast)
            {
                StopPingPong(true);
            }
            this.EnableButtonEffect(enable, callback);
        }

        /// <summary>
        /// Fades over 0.3 s between each colour and its Disabled pair. A colour outside the four
        /// pairs, e.g. Blue when enabling, starts no background fade, so the callback is not
        /// called. Disabling sets the icon and caption alpha to 0.4. Enabling keeps the icon
        /// colour's own alpha and sets the caption alpha to 1. An off icon aims at
        /// _iconDisableColor in both cases.
        /// </summary>
        private void EnableButtonEffect(bool enable, Action callback = null)
        {
            float timeT = 0.3f;
            float alpha = enable ? 1f : 0.4f;
            Color iconColor = _isOff ? _iconDisableColor : _iconColor;
            iconColor.a = enable ? iconColor.a : alpha;
            Color textColor = _captionText == null ? new Color() : _captionText.color;
            textColor.a = alpha;
            ButtonAudioVisual btnAudioVisual = this.gameObject.GetComponent<ButtonAudioVisual>();
            if (btnAudioVisual != null)
                btnAudioVisual.SetWaveDisable(!enable);
            if (enable)
            {
                switch (this.buttonColor)
                {
                    case CyvibexController.ButtonColors.BlueDisabled:
                        this.FadeButtonColor(CyvibexController.ButtonColors.Blue, timeT, callback);
                        break;
                    case CyvibexController.ButtonColors.RedDisabled:
                        this.FadeButtonColor(CyvibexController.ButtonColors.Red, timeT, callback);
                        break;
                    case CyvibexController.ButtonColors.YellowDisabled:
                        this.FadeButtonColor(CyvibexController.ButtonColors.Yellow, timeT, callback);
                        break;
                    case CyvibexController.ButtonColors.GreenDisabled:
                        this.FadeButtonColor(CyvibexController.ButtonColors.Green, timeT, callback);
                        break;
                }
            }
            else
            {
                switch (this.buttonColor)
                {
                    case CyvibexController.ButtonColors.Blue:
                        this.FadeButtonColor(CyvibexController.ButtonColors.BlueDisabled, timeT, callback);
                        break;
                    case CyvibexController.ButtonColors.Red:
                        this.FadeButtonColor(CyvibexController.ButtonColors.RedDisabled, timeT, callback);
                        break;
                    case CyvibexController.ButtonColors.Yellow:
                        this.FadeButtonColor(CyvibexController.ButtonColors.YellowDisabled, timeT, callback);
                        break;
                    case CyvibexController.ButtonColors.Green:
                        this.FadeButtonColor(CyvibexController.ButtonColors.GreenDisabled, timeT, callback);
                        break;
                }
            }
            
            
            
            if (_currentType != CyvibexController.ButtonTypes.NoIcon && _iconSprite != null)
            {
                if (fadeIconColorTw != null)
                {
                    fadeIconColorTw.Complete();
                    fadeIconColorTw = null;
                }
                else
                {
                    DOTween.Complete(_iconSprite.Color);
                }
                // The icon colour fade is stored so the next call and OnDestroy can end it.
                fadeIconColorTw = DOTween.To(() => (_iconSprite.Color), (x => _iconSprite.Color = x), iconColor, timeT);
            }
            if (_captionText != null)
            {
                if (fadeCaptionColorTw != null)
                {
                    fadeCaptionColorTw.Complete();
                    fadeCaptionColorTw = null;
                }
                else
                {
                    DOTween.Complete(_captionText.color);
                }
                fadeCaptionColorTw = DOTween.To(() => (_captionText.color), (x => _captionText.color = x), textColor, timeT);
            }
        }

        /// <summary>
        /// Set by SetButtonOff and cleared by SetButtonOn; EnableButtonEffect reads it to choose
        /// the icon's target colour.
        /// </summary>
        private bool _isOff = false;

        private Tweener fadeIconColorTw;
        private Tweener fadeCaptionColorTw;

        /// <summary>
        /// Sets the off colour at once, then reruns the effect with the current Enabled state so
        /// that any fade ends on the off colour. Requires an icon sprite.
        /// </summary>
        public void SetButtonOff(bool disabled = false)
        {
            _isOff = true;
            this._iconSprite.Color = _iconDisableColor;
            this.EnableButtonEffect(Enabled, null);
        }

        /// <summary>
        /// Restores the normal icon colour with no fade.
        /// </summary>
        public void SetButtonOn(bool enabled = true)
        {
            _isOff = false;
            this._iconSprite.Color = _iconColor;
        }

        #region Circle Timer
        /// <summary>
        /// Found lazily by SetCircleTimerScript or added by AttachTimer.
        /// </summary>
        CircleTimerScript circleTimerScript = null;

        /// <summary>
        /// Adds the timer component only once; each call re-applies the display settings and
        /// returns the same instance.
        /// </summary>
        public CircleTimerScript AttachTimer(float parentScale = 1f, float radiusMaxShift = 16f, CyvibexController.CyvibexColors color = CyvibexController.CyvibexColors.Red, float radiusMinShift = 35f)
        {
            if (circleTimerScript == null)
            {
                circleTimerScript = this.gameObject.AddComponent<CircleTimerScript>();
            }
            circleTimerScript.SetShowMode(false, false, parentScale, radiusMaxShift, ColorUtils.cyvibexColors[color], radiusMinShift);
            return circleTimerScript;
        }

        /// <summary>
        /// Timer calls act only when the button transform has children, then locate the timer
        /// lazily.
        /// </summary>
        public void SetWithTimer(int timeSec)
        {
            if (_tr.childCount > 0)
            {
                SetCircleTimerScript();
                if (circleTimerScript != null)
                {
                    circleTimerScript.SetCircleTimer(timeSec, false);
                }
            }
        }

        public void SetStopTimer()
        {
            if (_tr.childCount > 0)
            {
                SetCircleTimerScript();
                if (circleTimerScript != null)
                {
                    circleTimerScript.timStop();
                }
            }
        }

        public bool IsTimerRun
        {
            get
            {
                if (_tr.childCount > 0)
                {
                    SetCircleTimerScript();
                    // False when no timer component is found on the button or in its children.
                    return circleTimerScript == null ? false : circleTimerScript.IsTimerRun;
                }

                return false;
            }
        }

        public void SetPauseTimer(bool value)
        {
            if (_tr.childCount > 0)
            {
                SetCircleTimerScript();
                if (circleTimerScript != null)
                    circleTimerScript.timPaused = value;
            }
        }

        /// <summary>
        /// Checks the button itself first, then its children, and stops once a timer is cached.
        /// </summary>
        private void SetCircleTimerScript()
        {
            if (circleTimerScript == null)
                circleTimerScript = GetComponent<CircleTimerScript>();
            if (circleTimerScript == null)
                circleTimerScript = GetComponentInChildren<CircleTimerScript>();
        }

        #endregion

#region Button action

        private void OnDestroy()
        {
            // Cleanup runs only when the background sprite is set. It kills every stored tween and
            // removes the level-change handler added in BibleTime.
            if (_buttonSprite != null)
            {
                if (DOTween.IsTweening(_buttonSprite.Color))
                    DOTween.Kill(_buttonSprite.Color);
                if (fadeColorTw != null)
                    fadeColorTw.Kill();
                if (fadeIconColorTw != null)
                    fadeIconColorTw.Kill();
                if (fadeCaptionColorTw != null)
                    fadeCaptionColorTw.Kill();
                if (setTypeTw != null)
                    setTypeTw.Kill();
                DifficultySelector.OnLevelChange -= _onLevelChange;
            }
        }

        /// <summary>
        /// Adds a new RotateHandler on each call. It turns the icon when one exists, otherwise the
        /// whole button.
        /// </summary>
        public RotateHandler SetRotateble(Vector3 firstPos, Vector3 secondPos, Ease easeType = Ease.InOutSine)
        {
            RotateHandler rh = gameObject.AddComponent<RotateHandler>();
            Transform iconTransform = _iconSprite == null ? gameObject.transform : _iconSprite.transform;
            rh.SetProp(iconTransform, firstPos, secondPos, easeType);
            return rh;
        }

        public void RotateToFirst(float duration = 0.5f, bool toSecondAfterFirst = false)
        {
            // Uses the first RotateHandler found on the button; without one it only logs a
            // warning.
            RotateHandler rh = gameObject.GetComponent<RotateHandler>();
            if (rh != null)
            {
                rh.AnimToFirst(duration, toSecondAfterFirst);
                return;
            }
            Debug.LogWarning("Try rotate button " + ButtonType + ", but rotateHandler=null!");
        }

        public void AnimToSecond(float duration = 0.5f)
        {
            // Same lookup as RotateToFirst, but it animates toward the second rotation.
            RotateHandler rh = gameObject.GetComponent<RotateHandler>();
            if (rh != null)
            {
                rh.AnimToSecond(duration);
                return;
            }
            Debug.LogWarning("Try rotate button " + ButtonType + ", but rotateHandler=null!");
        }

#endregion
    }
}
