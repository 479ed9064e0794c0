/*
 * Builds a titled panel with a vertical scroll region and optional navigation buttons, meant to be
 * subclassed. CreateBaseObj must run first: it parents and positions the object, stores the area
 * size that all later layout reads, reserves a bottom band for buttons, lays out the title through
 * SetTitle and derives the scroll view's size and centre. AddScroller then attaches the scrolling
 * components and records the view height. A later SetTitle uses that height to shrink the view,
 * and ScrollToPos uses it to clamp. Update polls scrolling every frame before the OnUpdate hook,
 * and subclasses react to the back and home buttons through their virtual handlers.
 */
using System;
using Cyvibex.Handlers;
using Cyvibex.L10n;
using Cyvibex.TaskScripts.Common;
using UnityEngine;

namespace Cyvibex.Utils
{
    public class ScrollArea: CyvibexController
    {
        /// <summary>
        /// Eight paddings; SetTitle also falls back to this whenever it receives a height of 0.
        /// </summary>
        protected static readonly float defaultTitleHeight = 8*padding;
        /// <summary>
        /// Title settings passed to CreateBaseObj. A titleHeight of 0 falls back to
        /// defaultTitleHeight, and a default color is replaced by the text default color when the
        /// title is first created.
        /// </summary>
        protected struct TitleProp
        {
            public float titleHeight;
            public float titleExtAreaHeight;
            public Color color;
            public TextAlignment alignment;
        }
        private Transform _trf;
        protected Vector2 scrollViewSize;
        protected float scrollViewYpos;
        private Vector2 _areaSize;
        protected Vector2 AreaSize => _areaSize;
        protected float titleBottomYPos;
        protected float buttonShiftYpos; // sets labeled buttons right lower
        /// <summary>
        /// About 5.39 paddings per side (4.9 × 1.1); its height sizes the bottom band and the
        /// navigation button row.
        /// </summary>
        protected Vector2 buttonSize = new Vector2(padding * 4.9f, padding * 4.9f) * 1.1f;
        protected Transform scrollAreaTrf;
        protected float bottomAreaTopYPos;
        protected int textIdx;
        protected float sliderOffset;
        protected ISunText title, subtitle;
        private TitleProp _titleProp;
        private SunSprite _settingsBtn;
        private float _bottomHeight;
        private float topAreaHeight;
        private bool _topLine;
        private bool _bottomLine;
        protected ScrollingHelper scrollingHelper;


        /// <summary>
        /// Collects the text of every labeled button made by CreateButtonWithLabel; minFontSize
        /// below keeps the smallest of their font sizes, starting from 100.
        /// </summary>
        protected System.Collections.Generic.List<ISunText> buttonTexts = new System.Collections.Generic.List<ISunText>();
        protected int minFontSize = 100;
        protected Cyvibex.Handlers.ScrollingHandler scroller;
        protected Vector2 btnWithLabelSize = new Vector2(ScreenWidth/1.4f, padding*6.5f);
        protected bool scrolling;
        private bool _scrollerHidden;
        /// <summary>
        /// World position saved when the scroller is hidden and restored when it is shown again.
        /// </summary>
        private Vector3 scrollerPos;
        /// <summary>
        /// Current scroll view height: set by AddScroller, reduced by SetTitle when the title
        /// grows, and read by ScrollToPos.
        /// </summary>
        private float viewHeight;
        protected float naviBtnPosY;
        protected float naviBtnPosX;

        private ButtonS_UI homeButton;

        /// <summary>
        /// Creates the title and subtitle texts on first use and reuses them afterwards, so it can
        /// be called again to retitle; with a subtitle the height is split evenly between the two
        /// texts. Example with padding 10, area height 1000, height 80 and no border: without a
        /// subtitle the title centre is 500 - 5 - 40 = 455 and titleBottomYPos is 415. With a
        /// subtitle the centre is 475 and titleBottomYPos is 475 - 20 - 40 = 415, the same bottom.
        /// It ends by removing any settings button, so SetSettingsBtn(true) must be called after
        /// it.
        /// </summary>
        protected void SetTitle(string sTitle, string sSubtitle = "", float height = 0)
        {
            if (height == 0)
                height = defaultTitleHeight;

            var oldTitleHeight = _titleProp.titleHeight;
            _titleProp.titleHeight = height;

            var hasSubtitle = !string.IsNullOrEmpty(sSubtitle);

            if (title == null)
            {
                title = UTextCreate.CreateUiTextGO(_trf.gameObject, "titleText", true);
                // Width leaves room for the settings button when one already exists; height is
                // halved when a subtitle will share the title band.
                title.TextContainerSize = new Vector2(_areaSize.x * 0.9f  - (_settingsBtn != null? _settingsBtn.Size.x + padding:0), hasSubtitle ? _titleProp.titleHeight/2: _titleProp.titleHeight);

                title.color = _titleProp.color = _titleProp.color==default? ColorUtils.cyvibexColors[CyvibexColors.TextDefault] :_titleProp.color;
            }

            title.FontSize(46, 15);
            title.text = sTitle;
            // Only a positive height resizes an already existing title container.
            if (height > 0)
                title.TextContainerSize = new Vector2(title.TextContainerSize.x, hasSubtitle? height/2 : height);

            if (hasSubtitle)
            {
                if (subtitle == null)
                {
                    subtitle = UTextCreate.CreateUiTextGO(_trf.gameObject, "subtitleText", true);
                    subtitle.TextContainerSize = new Vector2(_areaSize.x * 0.9f,_titleProp.titleHeight/2);
                    subtitle.color = _titleProp.color = _titleProp.color==default? ColorUtils.cyvibexColors[CyvibexColors.TextDefault] :_titleProp.color;
                    subtitle.fontStyle=FontStyle.Normal;
                }

                // Subtitle font is 65% of the title's, never below 15.
                subtitle.FontSize(Mathf.Max(0.65f * title.fontSize, 15f));
                subtitle.text = sSubtitle;
                if (height > 0)
                    subtitle.TextContainerSize = new Vector2(subtitle.TextContainerSize.x, hasSubtitle? height/2 : height);
            }
            else if (subtitle != null)
            {
                // Calling with no subtitle removes one created earlier.
                Destroy(subtitle.gameObj);
                subtitle = null;
            }

            // With the home scene border the title moves down by two paddings and the top area
            // grows by the same amount.
            var halfBorderOffset = AppConfig.EnableHomeSceneBorder ? padding*2 : 0;

          var yTitlePos = _areaSize.y / 2f - padding/2 - title.TextContainerSize.y/2 - halfBorderOffset;

          title.transf.localPosition = new Vector3(0, yTitlePos, -1f);
            // The subtitle's centre sits half the title container plus half the subtitle's
            // preferred height below the title centre, so the two texts touch.
            if (subtitle != null)
                subtitle.transf.localPosition = title.transf.localPosition - new Vector3(0, title.TextContainerSize.y/2 + subtitle.preferredHeight/2);

            // shift ScrollerHelper if TitleHeight was changed
            if (scrollingHelper != null)
            {
                // Shrinking the view by the growth and moving it down by half of it keeps its
                // bottom edge fixed: an old height of 80 and a new one of 100 give a view 20
                // shorter whose centre drops 10.
                var shift = height - oldTitleHeight;
                viewHeight -= shift;
                scrollingHelper.UpdateViewSize(new Vector2(_areaSize.x, viewHeight));
                scrollingHelper.transform.localPosition += new Vector3(0, -shift/2, 0);
            }

            // With a subtitle the bottom drops further by the subtitle's half of the height.
            titleBottomYPos = yTitlePos - title.TextContainerSize.y / 2f - (subtitle != null ? height*0.5f : 0);
            topAreaHeight = height / 2f + halfBorderOffset;

            SetSettingsBtn(false);
        }

        /// <summary>
        /// Shows or removes a fixed 30 by 30 gear button at the right end of the title row, and
        /// narrows the title container by the button width plus a padding while it is shown.
        /// Enabling reads the title's position, so a title must already exist; disabling restores
        /// the 0.9 area width. The callback is subscribed on every enabling call, including when
        /// the button already exists.
        /// </summary>
        protected void SetSettingsBtn(bool enable, Action<int> callback=null)
        {
            var sizeDef = new Vector2(30,30);
            if (enable)
            {
                if (_settingsBtn==null)
                {
                    _settingsBtn = SunSprite.CreateSpriteFromCollection("Settings", _trf, sizeDef, "FrameCollection", "gearIcon");
                    _settingsBtn.Color = ColorUtils.cyvibexColors[CyvibexColors.Brown];
                    _settingsBtn.gameObject.AddComponent<ButtonS>();
                }
                _settingsBtn.GetComponent<ButtonS>().SubscribeOnButtonClick(callback);

                _settingsBtn.transform.localPosition = new Vector3(_areaSize.x / 2f - sizeDef.x / 2 - padding, title.transf.localPosition.y, -40);

                if (title!=null)
                    title.TextContainerSize = new Vector2(_areaSize.x*0.9f - sizeDef.x  - padding, title.TextContainerSize.y);
            }
            else if (!enable && _settingsBtn!=null)
            {
                Destroy(_settingsBtn.gameObject);
                _settingsBtn = null;
                if (title!=null)
                    title.TextContainerSize = new Vector2(_areaSize.x*0.9f, title.TextContainerSize.y);
            }
        }

        protected float BottomHeight => _bottomHeight;

        /// <summary>
        /// Same value as bottomAreaTopYPos: the top of the bottom button band in local coordinates.
        /// </summary>
        public float BottomUpperBorder => -AreaSize.y/2f + BottomHeight;

        /// <summary>
        /// Must be called before any other layout method, since it sets the transform and area size
        /// that they all read. A subclass may preset naviBtnPosY: only a zero value is replaced by
        /// the computed default, and the padding/6 lift and the border offset are applied in both
        /// cases.
        /// </summary>
        protected void CreateBaseObj(string scrollName, Transform parentTrf, Vector3 posA, Vector2 areaSize,
                                     string sTitle, string sSubtitle = "",
                                     bool isBackButton=false, bool isHomeButton = false,
                                     bool topLine = false, bool bottomLine = false,
                                     TitleProp titleProp=default, bool isCustomButton=false)
        {
            //creating main element
            name = scrollName;
            _trf = gameObject.transform;
            _trf.SetParent(parentTrf);
            _trf.localPosition = posA;
            _areaSize = areaSize;

            _titleProp = titleProp;

            _topLine = topLine;
            _bottomLine = bottomLine;

            // Any navigation button, custom button or bottom line reserves buttonSize.y plus three
            // paddings, about 8.39 paddings; otherwise the band is a single padding. Example: area
            // height 1000 and padding 10 give a band of 83.9 and a bottomAreaTopYPos of -416.1.
            _bottomHeight = (isBackButton || isHomeButton || _bottomLine || isCustomButton) ? buttonSize.y + 3 * padding : padding; //height of groundclip button
            bottomAreaTopYPos = -areaSize.y / 2f + _bottomHeight;

            if (sTitle != "")
            {
                SetTitle(sTitle, sSubtitle, titleProp.titleHeight);
                title.alignment = TextAnchor.MiddleCenter;

                // Height is the area minus a padding, the title's top area and the bottom band.
                scrollViewSize.y = areaSize.y - padding - topAreaHeight - _bottomHeight;
                var margin = titleBottomYPos - bottomAreaTopYPos;
                float new_y = titleBottomYPos - margin * 0.5f; // this is equal to : 0.5f*(titleBottomYPos + bottomAreaTopYPos)
                scrollViewYpos = new_y;
            }
            else
            {
                // Without a title the view's top edge sits 1.5 paddings below the area top; taking
                // 1.8 paddings from the height leaves its bottom edge 0.3 paddings above
                // bottomAreaTopYPos.
                scrollViewSize.y = areaSize.y - 1.8f * padding - _bottomHeight;
                scrollViewYpos = 0 + areaSize.y / 2 - padding * 1.5f - scrollViewSize.y / 2;
            }

            scrollViewSize.x = areaSize.x * 0.9f;
            // Half of 9.5% of the area width, for example 28.5 for a width of 600.
            sliderOffset = (0.095f) * areaSize.x / 2f;

            if (naviBtnPosY == 0)
                naviBtnPosY = -_areaSize.y * 0.5f + buttonSize.y * 0.5f + padding;
            naviBtnPosY += padding/6;
            if (AppConfig.EnableHomeSceneBorder)
                naviBtnPosY -= padding * 2;

            // Inset from the right edge by a padding and half a button. The back button uses the
            // mirrored negative value on the left, and the home button sits at x 0.
            naviBtnPosX = _areaSize.x * 0.5f - padding - buttonSize.x * 0.5f;

            if(isBackButton)
            {
                // Back
                AddBackButton();
            }

            if (isHomeButton)
            {
                //Home
                AddHomeButton();
            }
        }

        protected void SetTitleColor(Color color)
        {
            title.color = _titleProp.color = color;
        }
        
        /// <summary>
        /// Adds the ScrollingHelper and the vertical scroll controller only once; repeated calls
        /// keep them but reapply the top and bottom lines and overwrite viewHeight. The
        /// controller's area object is the grandparent of scrollObj when scrollObj has a parent,
        /// otherwise null.
        /// </summary>
        protected void AddScroller(GameObject scrollObj, Vector2 viewSize, bool isBotProtect=false, bool isTopProtect=false, float contentExt = 0f)
        {
            if (scrollingHelper == null)
            {
                scrollingHelper = scrollObj.AddComponent<ScrollingHelper>();
            }
            if (scroller==null)
            {
                var areaObj = scrollObj.transform.parent!=null? scrollObj.transform.parent.parent: null;
                scroller = scrollingHelper.SetScrollController(DirectionMode.Vertical, viewSize, true,true, contentExt, 0, areaObj, isBotProtect, isTopProtect );
            }

            scrollingHelper.ShowLines(_topLine, _bottomLine, ColorUtils.cyvibexColors[CyvibexColors.BrownTransp]);

            viewHeight = viewSize.y;
        }

        public bool ScrollerHidden => _scrollerHidden;

        /// <summary>
        /// Acts only when the requested state differs from the current one, so hiding twice does
        /// not overwrite the saved position. Hiding stores the world position and moves the helper
        /// to y and z of twice the screen height; showing restores the stored position.
        /// </summary>
        protected void HideScroller(bool hide=true)
        {
            if (scrollingHelper!=null && _scrollerHidden!=hide)
            {
                if (_scrollerHidden)
                    scrollingHelper.transform.position = scrollerPos;
                else
                {
                    scrollerPos = scrollingHelper.transform.position;
                    scrollingHelper.transform.position = new Vector3(0, 2 * ScreenHeight, 2 * ScreenHeight);
                }

                _scrollerHidden = hide;
            }
        }

        /// <summary>
        /// Takes a content y position, expected to be zero or negative, and scrolls so that it
        /// lands in the middle of the view. Example: with content 2000 high, a view of 800 and posY
        /// -1000, the value becomes 1000, then 600 after the half-view shift; that lies within 0 to
        /// 1200 and is applied. Positive inputs, and calls made before AddScroller, do nothing.
        /// </summary>
        public void ScrollToPos(float posY)
        {
            posY *= -1; // invert to scrolling
            if (scroller!=null && posY>=0)
            {
                var maxEnd = scrollingHelper.ContentSize.y - viewHeight;
                posY -= viewHeight * 0.5f; // add shift by half view height
                if (posY>maxEnd)
                {
                    posY = maxEnd;
                }
                else if (posY<0)
                {
                    posY = 0;
                }

                var position = new Vector2(0, posY);
                scroller.Position = position;
            }
        }

        /// <summary>
        /// Refreshes the scrolling flag before OnUpdate, so subclass code sees this frame's state.
        /// </summary>
        void Update()
        {
            if (scrollingHelper!=null)
            { 
             scrolling = scrollingHelper.UpdateScrolling();
            }
            OnUpdate();
        }

        /// <summary>
        /// Per-frame hook for subclasses, called from Update after scrolling has been refreshed.
        /// </summary>
        protected virtual void OnUpdate()
        {

        }

        private ButtonS_UI AddBackButton()
        {
            // Left end of the navigation row, nudged a twelfth of a padding inward from the
            // mirrored x.
            var btnBackward = ButtonS_UI.CreateButtonS(_trf, new Vector3(-naviBtnPosX + padding / 12f, naviBtnPosY, - 20), ButtonTypes.Backward,buttonSize,ButtonColors.Red, "");
            btnBackward.SubscribeOnButtonClick(OnBackBtnClick);
            return btnBackward;
        }

        /// <summary>
        /// Override to handle the back button; the id comes from the button's click event.
        /// </summary>
        protected virtual void OnBackBtnClick(string id)
        {
        }

        protected ButtonS_UI HomeButton => homeButton;

        private void AddHomeButton()
        {
            homeButton = ButtonS_UI.CreateButtonS(_trf, new Vector3(0, naviBtnPosY, -padding), ButtonTypes.Home ,buttonSize,ButtonColors.Red, "");
            homeButton.name = "HomeButton";
            homeButton.SubscribeOnButtonClick(OnClickHomeBtn);
        }

        protected virtual void OnClickHomeBtn(string id)
        {
        }
        
        /// <summary>
        /// Places a button 22 by 5 paddings whose bottom-right corner sits two paddings inside the
        /// area's bottom-right corner, labelled with the translated AboutLessonsButton text; the
        /// caller subscribes to the returned button.
        /// </summary>
        public ButtonS_UI AddAboutButton()
        {
            var about_button_size = new Vector2(padding*22, padding*5);
            Vector3 about_button_pos = Vector3.zero;
            about_button_pos.x= _areaSize.x / 2 - 2 * padding - about_button_size.x / 2;
            about_button_pos.y=-_areaSize.y / 2 + 2 * padding +  about_button_size.y/ 2;
            about_button_pos.z=-5;
            
            return ButtonS_UI.CreateButtonS(transform,about_button_pos,
                                                           ButtonTypes.NoIcon,
                                                           about_button_size,
                                                           ButtonColors.Blue, Localization.Translate("AboutLessonsButton"));
            
        }

        /// <summary>
        /// Reuses an existing BoxCollider and sets its size from the 2D size with depth 0; each
        /// call also adds a new ClickProtection2d child of the same size.
        /// </summary>
        public void SetBoxColliders(Vector2 size)
        {
            var bColl = gameObject.GetComponent<BoxCollider>();

            if (bColl == null)
            {
                // Add the collider component to the attached game object
                bColl = gameObject.AddComponent<BoxCollider>();
            }

            bColl.size = size;

            var clickProtObj = new GameObject("ClickProtection2d");
            clickProtObj.transform.SetParent(gameObject.transform);
            var clickProt = clickProtObj.AddComponent<ClickProtection2d>();
            clickProt.SetSize(size);
        }

        /// <summary>
        /// Moves lpos down by buttonShiftYpos plus the label button height before placing the
        /// button, and writes the new value back through ref, so consecutive calls stack buttons
        /// downward. With lpos.y 0, a shift of 0 and padding 10, the first button lands at -65 and
        /// the next at -130. Buttons are parented to scrollAreaTrf, which must be set first. Each
        /// call also records the button's text, lowers minFontSize if this text is smaller, and
        /// increments textIdx.
        /// </summary>
        protected ButtonS_UI CreateButtonWithLabel(ButtonTypes btnType, string keyForLocalization, ref Vector3 lpos, Action<string> OnClick, ButtonColors btnColor = ButtonColors.Blue)
        {
            lpos.y -= buttonShiftYpos + btnWithLabelSize.y;
            var but = ButtonS_UI.CreateButtonS(scrollAreaTrf,lpos, btnType,btnWithLabelSize,btnColor, Localization.Translate(keyForLocalization));
            var btnTxt = but.gameObject.GetComponentInChildren<ISunText>();
            but.name=btnType.ToString();
            but.SubscribeOnButtonClick(OnClick);
            buttonTexts.Add(btnTxt);
            int txtSize = (int)btnTxt.fontSize;
            minFontSize = txtSize < minFontSize ? txtSize : minFontSize;
            textIdx++;
            return but;
        }

    }
}
