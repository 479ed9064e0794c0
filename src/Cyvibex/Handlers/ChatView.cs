/*
 * Builds and runs a full-screen chat panel: a header with a title, an optional icon and a back
 * button; a scrolling message area; and a bottom area that stacks the text input, an optional
 * emoji or choice panel and a reply panel. Init creates the object and must run before CreateView,
 * which uses the stored size to build the layout and the scroller. Opening a sticker panel,
 * showing the touch keyboard or hiding the input all end in UpdateBottomAreaHeight or
 * SetBottomAreaHeight, which resize the scroll view to fit. The static helpers chain a room list
 * to a room view and connect a room to the database through DBUtils, keeping the open room in
 * DBUtils.currentRoom.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Firebase.Auth;
using Firebase.Database;
using Cyvibex.IO;
using Cyvibex.L10n;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Utils;
using UnityEngine;

namespace Cyvibex.Handlers
{
    class ChatView : CyvibexController
    {
        /// <summary>
        /// Header height in pixels; SetHeaderHeight is called with it before a room is destroyed so
        /// the header goes back to this size.
        /// </summary>
        public static readonly float defaultHeaderHeight = 60f;
        static readonly float defaultHeaderZPos = -25f;
        protected static readonly float defaultBottomHeight = 80f;
        /// <summary>
        /// Static and writable, so every instance shares it; CreateView recomputes it for the
        /// newest chat view, and EnableChoosePanel compares content height against it to decide
        /// whether to add a scroller.
        /// </summary>
        protected static float bottomAreaMaxHeight = defaultBottomHeight * 2.5f;
        /// <summary>
        /// Sticker panel height: twice the 80-pixel bottom height, which is 160.
        /// </summary>
        static readonly float stickerPanelHeight = defaultBottomHeight * 2;
        /// <summary>
        /// Upper bound used when the favourite emoji list is rebuilt after a tap; the rebuild keeps
        /// appending while the list holds five or fewer, so it can end with six entries.
        /// </summary>
        static readonly int maxFavEmojiCount = 5;

        /// <summary>
        /// Bit flags that configure the view. Stickers and Default both include the BottomArea bit,
        /// and Default also includes SettingsBtn. FilterMsgsWithTaskId has the same value as Reply.
        /// </summary>
        [Flags]
        public enum Flag
        {
            None              = 0,
            SettingsBtn       = 1 << 0,
            BottomArea        = 1 << 4,
            
            Stickers          = BottomArea | 1 << 8,
            Default           = BottomArea | 1 << 8 | 1 << 0,
            
            RemoveIncome      = 1 << 12,
            RemoveWizard      = 1 << 16,
            RemoveSelf        = 1 << 20,
            EditSelf          = 1 << 24,
            
            Reply             = 1 << 28,
            FilterMsgsWithTaskId = Reply
        }
        
        /// <summary>
        /// When true, the input panel is moved off screen while the touch keyboard is open, and the
        /// confirm button turns into a wider Send button.
        /// </summary>
        bool hideInputUnderNativeKeyboard = true;
        protected readonly float selfMessageRemoveAbilityTimeout = 15f;
        protected readonly float selfMessageEditAbilityTimeout = 60f;
        protected readonly float replyPanelHeight = 64f;
        protected readonly float bottomAreaDefZPos = -10f;
        
        /// <summary>
        /// Replaced by the config passed to Init. CreateView hides the input panel when the
        /// BottomArea bit is missing.
        /// </summary>
        private Flag _flags = Flag.Default;
        
        protected bool replyPanelShown = false;
        
        /// <summary>
        /// Starts at screen size. Init overwrites it only when a non-default size is passed.
        /// </summary>
        protected Vector2 _chatSize = new Vector2 (ScreenWidth, ScreenHeight);
        private string _chatId = null;
        protected Vector2 bottomAreaSize = new Vector2(ScreenWidth, defaultBottomHeight);
        /// <summary>
        /// Starting value only; CreateView recomputes it from the final bottom area size and
        /// inputBoxMargin.
        /// </summary>
        private Vector2 inputSize = new Vector2(ScreenWidth - 100f, defaultBottomHeight - 3/2f * padding);
        private readonly float inputBoxMargin = 3f * padding;
        private Vector2 buttonSize = new Vector2(60f, 60f);
        protected ButtonS_UI confirmBtn; 
        /// <summary>
        /// Resting position of the confirm button inside the bottom area; the keyboard-hidden
        /// layout and the sticker button's x both return to or derive from it.
        /// </summary>
        private Vector3 confirmBtnPos = Vector3.zero;
        private ButtonS stickerBtn;
        private ButtonS backBtn;
        protected GameObject view;
        private Vector3 initPosition;
        protected Vector2 _scrollViewSize;
        /// <summary>
        /// CreateView resets this to the scroll view height minus half a padding.
        /// </summary>
        protected float contentHeight = 0.5f * padding;
        protected ScrollingHelper chatScroller;
        protected ScrollingHelper bottomPanelScroller;
        protected SunSprite bottomArea;
        protected SunSprite inputPanel;
        protected SunSprite bottomPanel;
        protected SunSprite replyPanel;
        protected GameObject viewArea;
        protected SunInputText sunInputText;
        protected SunSprite topArea;
        protected ISunText title;
        private SunSprite line1;
        private SunSprite line2;
        private SunSprite _bg;
        private bool bottomPanelShown;
        private SunSprite[] chooseItems;
        /// <summary>
        /// Last keyboard position passed to OnKeyboardStatus, saved before the layout is adjusted.
        /// </summary>
        protected float keybPos;

        /// <summary>
        /// Emoji codes mapped to readable names. The order of the entries sets the order of the
        /// sticker grid and the order of the non-favourite fallback in UpdateEmojies.
        /// </summary>
        private readonly Dictionary<string, string> emojiNames = new Dictionary<string, string>() {
            {"1F603", "grinning face with big eyes"},
            {"1F604", "grinning face with smiling eyes"},
            {"1F601", "beaming face with smiling eyes"},
            {"1F606", "grinning squinting face"},
            {"1F605", "grinning face with sweat"},
            {"1F923", "rolling on the floor laughing"},
            {"1F602", "face with tears of joy"},
            {"1F642", "slightly smiling face"},
            {"1F643", "upside-down face"},
            {"1F609", "winking face"},
            {"1F610", "neutral face"},
            {"1F631", "face screaming in fear"},
            {"1F621", "pouting face"},
            {"1F644", "face with rolling eyes"},
            {"1F60A", "smiling face with smiling eyes"},
            {"1F607", "smiling face with halo"},
            {"1F60D", "smiling face with heart-eyes"},
            {"1F929", "star-struck"}, 
            {"263A", "smiling face"},
            {"1F62F", "hushed face"},
            {"1F618", "face blowing a kiss"},
            {"1F917", "hugging face"},
            {"1F971", "yawning face"},
            {"1F972", "smiling face with tear"},
            {"1F973", "partying face"},
            {"1F60B", "face savoring food"},
            {"1F648", "see-no-evil monkey"},
            {"1F649", "hear-no-evil monkey"},
            {"1F64A", "speak-no-evil monkey"},
            {"1F634", "sleeping face"},
            {"1F61D", "squinting face with tongue"},
            {"1F62C", "grimacing face"},
            {"1F62D", "loudly crying face"},
            {"1F60E", "smiling face with sunglasses"},
            {"1F9D0", "face with monocle"},
            {"1F912", "face with thermometer"},
            {"1F915", "face with head-bandage"},
            {"1F493", "beating heart"},
            {"1F494", "broken heart"},
            {"1F4AB", "dizzy"},
            {"1F4AF", "hundred points"}
        };

        /// <summary>
        /// One sprite per emoji, in grid order. UpdateEmojies reassigns their sprites by index
        /// without moving them.
        /// </summary>
        List<SunSprite> emojiIcons = new List<SunSprite>();
        private bool keyboardHidden = true;
        private bool inputPanelHidden = false;
        private bool enableScrolling = true;
        /// <summary>
        /// Set each frame in Update from the chat scroller state; the outside-tap handler checks it
        /// so a scroll does not close the keyboard.
        /// </summary>
        protected bool didScrollingOrAnimating = false;
        private bool bottomPanelScrolling = false;
        /// <summary>
        /// Value of bottomPanelScrolling from the previous frame, so clipping is checked once more
        /// on the frame after scrolling stops.
        /// </summary>
        private bool bottomPanelPrevScrolling = false;

        /// <summary>
        /// Returns 0 until CreateView has built the bottom area.
        /// </summary>
        public float BottomAreaZPos => bottomArea != null ? bottomArea.transform.localPosition.z : 0;
        
        public Flag Flags
        {
            get => _flags;
            set => _flags = value;
        }
        public string ChatId => _chatId;
        protected Vector2 TopAreaSize => topArea != null ? topArea.Size : Vector2.zero; 
        public Vector2 BottomAreaSize => bottomArea != null ? bottomArea.Size : Vector2.zero;
        
        bool _pause = false;
        /// <summary>
        /// Setting this also pauses the input field. Update reads it each frame to switch the
        /// confirm button on and off, and the sticker button will not open the panel while paused.
        /// </summary>
        public bool Paused
        {
            get => _pause;
            set
            {
                _pause = value;
                if (sunInputText != null)
                    sunInputText.Pause = value;
            }
        }
        /// <summary>
        /// Uses chatScroller directly, so it only works after CreateView has run.
        /// </summary>
        public void SubscribeOnScrollToEdges(Action<bool> callback) => chatScroller.Handler.SubscribeOnScrollToEdges(callback);
        public string InputCaption { get => sunInputText != null ? sunInputText.Text : string.Empty; set { if (sunInputText != null) sunInputText.Text = value; } }
        /// <summary>
        /// The getter relies on Unity's object-to-bool conversion, so a destroyed bottom area reads
        /// as transparent black.
        /// </summary>
        public Color BottomAreaColor { get => bottomArea ? bottomArea.Color : new Color(0, 0, 0, 0); set { if (bottomArea != null) bottomArea.Color = value; } }
        public Color BackgroundColor { set { if (_bg != null) _bg.Color = value; } }
        
        /// <summary>
        /// Removes any existing back button first and gives the title back the width it lost, then
        /// creates a new one if asked. Because of this pairing, repeated calls do not keep
        /// shrinking the title. Does nothing before CreateView has built the view and header.
        /// </summary>
        public void EnableBackButton(bool enable, Action<int> callback)
        {
            if (view != null && topArea != null)
            {
                // Back arrow size, 15 by 30. The title loses or regains 15 plus half a padding of
                // width with it.
                Vector2 s = new Vector2(30f / 2, 60f / 2);
                if (backBtn != null)
                {
                    Destroy(backBtn.gameObject);
                    backBtn = null;
                    if (title != null)
                    {
                        title.TextContainerSize += new Vector2(s.x + padding / 2, 0f);
                    }
                }
                if (enable)
                {
                    SunSprite bsp = SunSprite.CreateSpriteFromCollection ("BackButton",  topArea.transform, s, 
                        "FrameCollection", "angleBracketIcon", true, false, 0f, 1f, TaskUtils.Anchor.MiddleCenter);
                    bsp.Color = ColorUtils.cyvibexColors [CyvibexColors.TextDefault] * 
                                new Vector4 (1f, 1f, 1f, 0.65f);
                    // The collider is six paddings wide and as tall as the header, which gives a
                    // larger tap target than the 15-pixel sprite.
                    bsp.Collider3d.size = new Vector3 (6 * padding, TopAreaSize.y, 30f);
                    bsp.Collider3d.center = new Vector3 (padding, 0f, -15f);
                    bsp.FlipX = true;
                    bsp.transform.localPosition = new Vector3 (- TopAreaSize.x/2  + s.x/2 + 1.5f * padding, 00f, -15f); 
                    backBtn = bsp.gameObject.AddComponent<ButtonS> ();
                    // Sets the button's final position again: same x, vertically centred in the
                    // header, z of 0. Inside this branch the subtracted term is zero.
                    backBtn.transform.localPosition = new Vector3 (- TopAreaSize.x/2  + s.x/2 + 1.5f * padding - 
                                                                   (enable ? 0 : 2f * ScreenWidth), - TopAreaSize.y/2, 0f); 
                    backBtn.SubscribeOnButtonClick (callback);
                    if (title != null)
                    {
                        title.TextContainerSize += new Vector2(-(s.x + padding / 2), 0f);
                    }
                }
            }
        }
        
        public bool BottomPanelShown => bottomPanelShown;

        /// <summary>
        /// Write-only switch. It always destroys the current panel first, so turning it on twice
        /// gives a fresh, empty panel, and turning it off also clears bottomPanelShown.
        /// </summary>
        public bool EnableBottomPanel
        {
            set
            {
                if (bottomPanel != null)
                {
                    Destroy(bottomPanel.gameObject);
                    bottomPanel = null;
                    bottomPanelShown = false;
                }
                    
                if (value)
                {
                    // Created clear and anchored at its top edge. The RectTransform pivot (0.5, 1)
                    // matches that anchor, so resizing the panel grows it downward from the top of
                    // the bottom area.
                    bottomPanel = SunSprite.CreateSpriteFromCollection("BottomPanel", bottomArea.transform, bottomAreaSize,
                        "FrameCollection", "primitiv_9s", false, true, 0f, 1f, TaskUtils.Anchor.UpperCenter);
                    bottomPanel.Color = Color.clear;
                    var rect = bottomPanel.gameObject.AddComponent<RectTransform>();
                    rect.pivot = new Vector2(0.5f, 1f);
                    // A z of 100 parks the panel behind everything; ShowBottomPanel switches
                    // between 100 and -1 to hide and show it.
                    bottomPanel.transform.localPosition = new Vector3(0f, 0f, 100f);
                }
            }
        }

        /// <summary>
        /// Builds the emoji grid inside a new bottom panel, adds a vertical scroller for it,
        /// narrows the input to make room for an emoji button on the left, and starts with the
        /// panel hidden. Turning it off destroys only the emoji button.
        /// </summary>
        public bool EnableStickerPanel
        {
            set
            {
                EnableBottomPanel = value;
                if (value)
                {
                    // && binds tighter than ||, so this reads: not task-result mode, or (IsUserVELVATIX
                    // and not a teacher).
                    if (!taskResultChatMode || User.IsUserVELVATIX && !User.IsTeacher)
                    {
                        // Grid cursor in pixels. dx moves right one 80-pixel cell per emoji and
                        // wraps to a new row. For example, if ScreenWidth were 640, dx would reach
                        // 640 after the eighth emoji, pass the 560 limit, and wrap, giving eight
                        // per row.
                        float dx = 0f, dy = 0f;
                        Vector2 emojiSize = new Vector2(80f, 80f);

                        foreach (KeyValuePair<string, string> entry in emojiNames)
                        {
                            SunSprite emoji = SunSprite.CreateSpriteFromCollection(entry.Key, bottomPanel.transform, emojiSize,
                                "ChatEmojiCollection", entry.Key, true, false, 0f, 0.5f, TaskUtils.Anchor.MiddleCenter);
                            emoji.transform.localPosition = new Vector3(-ScreenWidth / 2 + emojiSize.y / 2 + padding + dx, -emojiSize.y / 2 - padding - dy, -0.1f);
                            // On tap, the sticker is sent through OnStickerSelect, then the
                            // ';'-separated "fav_emoji" preference is rebuilt with the tapped code
                            // at the front.
                            emoji.gameObject.AddComponent<ButtonS>().SubscribeOnButtonClick((string s) =>
                            {
                                OnStickerSelect(s);
                                List<string> favList = new List<string>(Math.Min(maxFavEmojiCount, emojiIcons.Count));
                                
                                var oldFavList = PlayerPrefs.GetString("fav_emoji", "").Split(new[] {';'}, StringSplitOptions.RemoveEmptyEntries);
                                bool oldFavFound = false;
                                for (int i = 0; i < oldFavList.Length; i++)
                                {
                                    // If the tapped code is already a favourite, it is moved
                                    // within the old list by ShiftElement with target index 0, and
                                    // it is not added a second time below.
                                    if (s == oldFavList[i])
                                    {
                                        TaskUtils.ShiftElement(oldFavList, i, 0);
                                        oldFavFound = true;
                                        break;
                                    }
                                }

                                if (!oldFavFound)
                                    favList.Add(s);
                                
                                // Appends old favourites in stored order while the new list has at
                                // most five entries. Tapping D with stored "A;B;C" saves
                                // "D;A;B;C;".
                                for (int i = 0; favList.Count <= maxFavEmojiCount && i < oldFavList.Length; i++)
                                    favList.Add(oldFavList[i]);
                                
                                string favs = "";
                                foreach (string item in favList)
                                    favs += item + ";";
                                PlayerPrefs.SetString("fav_emoji", favs);

                            });
                            emojiIcons.Add(emoji);
    
                            dx += emojiSize.x;
                            if (dx > ScreenWidth - emojiSize.x)
                            {
                                dx = 0f;
                                dy += emojiSize.y;
                            }
                        }

                        // Scroll area for the grid: full width, 160 high, with the slider hidden
                        // and the masks lifted to depth 1.
                        bottomPanelScroller = bottomPanel.gameObject.AddComponent<ScrollingHelper>();
                        bottomPanelScroller.SetScrollController(DirectionMode.Vertical, 
                            new Vector2(ScreenWidth, stickerPanelHeight), true, true, 2 * padding, 0f, null, true, true);
                        bottomPanelScroller.ShowSlider = false;
                        bottomPanelScroller.TopMask.depth = bottomPanelScroller.BottomMask.depth = 1f;

                        // Takes 70 pixels off the input width and moves it 35 to the right, so the
                        // right edge stays put and the left side frees space for the emoji button.
                        sunInputText.SetDefaultSize = sunInputText.Size + new Vector2(-70, 0);
                        sunInputText.transform.localPosition += new Vector3(35, 0, 0);

                        Vector3 pos = confirmBtnPos;
                        // The emoji button uses the confirm button's y and z, placed half a button
                        // plus a padding in from the left edge.
                        pos.x = -_chatSize.x / 2 + buttonSize.x / 2 + padding;
                        SunSprite emojiBtnIcon = SunSprite.CreateSpriteFromTexture("StickerIconButton",
                            sunInputText.transform.parent, 0.8f * buttonSize, "Textures/emojiIcon", true);
                        emojiBtnIcon.transform.localPosition = pos;
                        emojiBtnIcon.Color = ColorUtils.cyvibexColors[CyvibexColors.TextDefault] *
                                             new Vector4(1f, 1f, 1f, 0.65f);
                        stickerBtn = emojiBtnIcon.gameObject.AddComponent<ButtonS>();
                        // Toggles the panel. Subclasses are told the new state first, the emoji
                        // order is refreshed just before opening, and a paused view always closes
                        // the panel.
                        stickerBtn.SubscribeOnButtonClick((int n) =>
                        {
                            OnStickerPanel(!bottomPanelShown);
                            if (!bottomPanelShown)
                                UpdateEmojies();
                            ShowBottomPanel(!bottomPanelShown && !Paused, stickerPanelHeight);
                        });
                        
                        
                        // Starts hidden. This call also runs UpdateBottomAreaHeight, so the bottom
                        // area fits the input alone.
                        ShowBottomPanel(false, stickerPanelHeight);
                    }
                }
                else if (!value && stickerBtn != null)
                    Destroy(stickerBtn.gameObject);
                    
            }
            
        }

        /// <summary>
        /// Flows the given sprites left to right into a new bottom panel, wrapping into rows. When
        /// fillSpaces is set, the last item of each row is stretched to the right margin; a single
        /// row is centred instead. Returns the panel's content height plus a margin of two
        /// paddings, or 0 when nothing is laid out.
        /// </summary>
        public float EnableChoosePanel(bool enable, SunSprite[] chooseItems, bool shuffle = false, bool fillSpaces = true)
        {
            EnableBottomPanel = enable;
            // A disabled component lays out nothing and returns 0.
            if (!this.enabled)
                chooseItems = null;

            float y = 0;
            float x = 0;
            float itemsMarginHy = 2f * padding;

            if (enable && chooseItems != null)
            {
                if (shuffle)
                    TaskUtils.ShuffleArray(chooseItems);
                this.chooseItems = chooseItems;
                int chooseItemsCount = chooseItems.Length;

                bool onlyOneItemOnX = false;
                for (int i = 0; i < chooseItemsCount; i++)
                {
                    if (chooseItems[i] != null)
                    {
                        // Wraps when the next item plus two paddings would not fit in the scroll
                        // view width. The row step uses the height of the previous item.
                        if (x > _scrollViewSize.x - (chooseItems[i].Size.x + 2 * padding))
                        {
                            x = 0;
                            y += chooseItems[i > 0 ? i - 1 : i].Size.y + padding / 2f;
                            
                            onlyOneItemOnX = true;
                            // Stretches the item that ended the row so its right edge meets
                            // chatSize.x/2 - padding. Its size grows by offset and it moves right
                            // by offset/2, so its left edge stays where it was.
                            if (fillSpaces && i > 0)
                            {
                                // items fill the space on X
                                float offset = (_chatSize.x/2 - padding - (chooseItems[i - 1].transform.localPosition.x + chooseItems[i - 1].Size.x / 2));
                                chooseItems[i - 1].Size += new Vector2(offset, 0);
                                chooseItems[i - 1].transform.localPosition += new Vector3(offset/2, 0, 0);
                            }
                        }
                            
                        chooseItems[i].transform.SetParent(bottomPanel.transform);
                        chooseItems[i].transform.localPosition = new Vector3(-_chatSize.x / 2 + padding + chooseItems[i].Size.x/2 + x,  -chooseItems[i].Size.y/2 - padding - y, 
                            -1f);
                        
                        x += chooseItems[i].Size.x + (padding / 2);
                        
                        if (fillSpaces && i == chooseItemsCount-1)
                        {
                            // items fill the space on X
                            float offset = (_chatSize.x/2 - padding - (chooseItems[i].transform.localPosition.x + chooseItems[i].Size.x / 2));
                            chooseItems[i].Size += new Vector2(offset, 0);
                            chooseItems[i].transform.localPosition += new Vector3(offset/2, 0, 0);
                        }
                    }
                }

                // Only for a single row: the midpoint of the first and last centres is subtracted
                // from every item, so the row sits symmetrically about x = 0.
                if (!onlyOneItemOnX)
                {
                    float côter = (chooseItems.Last().transform.localPosition.x + chooseItems.First().transform.localPosition.x)/2f;
                    for (int i = 0; i < chooseItemsCount; i++)
                    {
                        chooseItems[i].transform.localPosition -= new Vector3(côter, 0, 0);
                    }
                }
                
                // Adds the last row's height. If the total exceeds bottomAreaMaxHeight, the panel
                // gets its own vertical scroller instead of growing further.
                y += chooseItems[chooseItemsCount - 1].Size.y;
                if (y > bottomAreaMaxHeight)
                {
                    bottomPanelScroller = bottomPanel.gameObject.AddComponent<ScrollingHelper>();
                    bottomPanelScroller.SetScrollController(DirectionMode.Vertical, bottomPanel.Size, true, true, itemsMarginHy);
                    bottomPanelScroller.ShowSlider = false;
                    bottomPanelScroller.TopMask.depth = bottomPanelScroller.BottomMask.depth = 1f;
                }

                y += itemsMarginHy; // px
            }
            
            return y;
        }

        /// <summary>
        /// Puts stored favourites first, followed by the remaining dictionary emoji in their
        /// original order, then reassigns sprites and object names by index. Favourites therefore
        /// appear in the top-left cells.
        /// </summary>
        void UpdateEmojies()
        {
            List<string> favList = new List<string>(PlayerPrefs.GetString("fav_emoji", "").Split(new[] {';'}, StringSplitOptions.RemoveEmptyEntries));
            foreach (KeyValuePair<string, string> entry in emojiNames)
            {
                if (!favList.Contains(entry.Key))
                    favList.Add(entry.Key);
            }

            if (emojiIcons != null)
            {
                for (int i = 0; i < emojiIcons.Count; i++)
                {
                    emojiIcons[i].SetSprite(favList[i]);
                    emojiIcons[i].name = favList[i];
                }
            }
        }
        
        /// <summary>
        /// Clears the waiting indicator and destroys the scroll view object along with this
        /// component.
        /// </summary>
        private void OnDestroy()
        {
            DBUtils.HideWaitingSprite(false);
            Destroy(view);
            view = null;
        }
        /// <summary>
        /// Creates the background sprite under objectsTrf, adds the T component to it, stores id,
        /// size, background and flags, then reparents it to pTrfm at lPos. A default size keeps the
        /// full-screen size set in the field initializer.
        /// </summary>
        public static T Init<T>(string chatId, Vector2 size = default, Transform pTrfm = null, Vector3 lPos = default, Color background = default, Flag config = Flag.Default) where T : ChatView
        {
            SunSprite ssp = SunSprite.CreateSpriteFromTexture("ChatView", objectsTrf, size, "", false, true);
            ssp.Color = background;
            var chat = ssp.gameObject.AddComponent<T>();
            if (size != default)
                chat._chatSize = size;
            chat._chatId = chatId;
            chat._bg = ssp;
            chat._flags = config;
            chat.transform.SetParent(pTrfm);
            chat.transform.localPosition = chat.initPosition = lPos;
            return chat;
        }

        /// <summary>
        /// Builds the header, the scroll area and the bottom input area from _chatSize, so Init
        /// must have set it first. It also recomputes bottomAreaMaxHeight and contentHeight, and
        /// returns the scroll view object.
        /// </summary>
        protected GameObject CreateView(string title, Texture2D iconTexture, 
            ButtonTypes confirmBtnType = ButtonTypes.UpArrow, Action<string> onConfirmClick = null)
        {
            GetComponent<SunSprite>().Size = _chatSize;
            
            // TOP AREA -->
            var topAreaSize = new Vector2(_chatSize.x, defaultHeaderHeight);
            bottomAreaSize = new Vector2(_chatSize.x, bottomAreaSize.y);
            view = new GameObject("View");
            Canvas vc = view.AddComponent<Canvas>();
            view.transform.SetParent(transform);
            // The view's top is placed one header height below the top of the chat, so scrolled
            // content starts under the header.
            view.transform.localPosition = new Vector3(0f, _chatSize.y / 2f - topAreaSize.y, -1f);

            topArea = SunSprite.CreateSpriteFromCollection("TopArea", transform, topAreaSize,
                "FrameCollection", "primitiv_9s", false, false, 0f, 1f, TaskUtils.Anchor.UpperCenter);
            topArea.Color = Color.clear;
            topArea.transform.localPosition = new Vector3(0f, _chatSize.y / 2f, defaultHeaderZPos);
            
            this.title = UTextCreate.CreateUiTextGO(topArea.gameObject, "Title");
            this.title.TextContainerSize = topAreaSize - new Vector2(4 * padding, 0f);
            this.title.FontSize(30);
            this.title.alignment = TextAnchor.MiddleCenter;
            this.title.text = title;
            this.title.color = ColorUtils.cyvibexColors[CyvibexColors.TextDefault];
            // After the text is set, the container height shrinks to the text's preferred height
            // so the title can be centred vertically.
            this.title.TextContainerSize = new Vector2(this.title.TextContainerSize.x, this.title.preferredHeight);
            this.title.transf.localPosition = new Vector3(0f, - TopAreaSize.y / 2, 0f);

            // With an icon, the title becomes left-aligned, loses the icon width plus a padding,
            // and moves right by half the icon width. The icon sits one padding in from the left
            // edge.
            if (iconTexture != null)
            {
                SunSprite icon = SunSprite.CreateSpriteFromTexture("Icon", topArea.transform,
                    new Vector2(topAreaSize.y, topAreaSize.y) * .85f, iconTexture);
                this.title.TextContainerSize = new Vector2(topAreaSize.x - 4 * padding - icon.Size.x - padding,
                    topAreaSize.y);
                this.title.alignment = TextAnchor.MiddleLeft;
                this.title.transf.localPosition += new Vector3(icon.Size.x / 2, 0, 0);
                icon.transform.localPosition = new Vector3(-topAreaSize.x / 2 + padding + icon.Size.x / 2f,
                    - TopAreaSize.y / 2, -0.1f);
            }

            line1 = SunSprite.CreateSpriteFromCollection("line", topArea.transform, 
                new Vector2(_chatSize.x - 2*padding, padding * .1f),
                "FrameCollection", "primitiv_9s");
            line1.transform.localPosition = new Vector3(0f, -topAreaSize.y, -0.1f);
            line1.Color = ColorUtils.cyvibexColors[CyvibexColors.DragHandle];
            // <-- TOP AREA
            

            // BOTTOM AREA -->
            bottomArea = SunSprite.CreateSpriteFromCollection ("BottomArea", transform, bottomAreaSize, 
                "FrameCollection", "primitiv_9s", true, false, 0f, 1f, TaskUtils.Anchor.UpperCenter);
            
            // A top pivot lets SetBottomAreaHeight place the area by its top edge and grow it
            // downward.
            var rect = bottomArea.gameObject.AddComponent<RectTransform>();
            rect.pivot = new Vector2(0.5f, 1f);

            bottomArea.transform.localPosition = new Vector3(0f, -_chatSize.y/2 + bottomAreaSize.y, bottomAreaDefZPos);
            bottomArea.Color = ColorUtils.cyvibexColors[CyvibexColors.ShadeWhite];

            inputSize = new Vector2(bottomAreaSize.x - 100f, bottomAreaSize.y - inputBoxMargin);
            SunInputText.Flag inputTextFlags = SunInputText.Flag.ChatDefault;
            // With the touch keyboard, the input is created without the OutsideTap flag. The
            // outside-tap callback below closes the keyboard itself, but not while the chat is
            // scrolling or animating.
            if (IsTouchScreenKeyboardShouldBeUsed)
                inputTextFlags &= ~SunInputText.Flag.OutsideTap;
            inputPanel = SunSprite.CreateSpriteFromCollection("InputPanel", bottomArea.transform, 
                new Vector2(_chatSize.x, bottomAreaSize.y),
                "FrameCollection", "primitiv_9s", false, false, 0f, 1f, TaskUtils.Anchor.UpperCenter);
            
            inputPanel.transform.localPosition = Vector3.zero;
            
            inputPanel.Color = Color.clear;

            sunInputText = SunInputText.CreateNewObj("SunInputText", inputPanel.transform, inputSize,
                new Vector3(-40f, -inputBoxMargin/2, -20f), textAlignment: TextAnchor.MiddleLeft, flags: inputTextFlags);
            sunInputText.CharCountMax = 4000;
            sunInputText.Id = 0;
            sunInputText.selectEffect = true;
            sunInputText.Text = "";
            sunInputText.SubscribeOnTextHeight(OnInputTextHeightChange);
            if (IsTouchScreenKeyboardShouldBeUsed)
                sunInputText.SubscribeOnOutsideTap(() =>
                {
                    if (!didScrollingOrAnimating)
                        sunInputText.CloseKeyb();
                });

            confirmBtnPos = new Vector3 (_chatSize.x/2 - buttonSize.x / 2 - padding, -bottomAreaSize.y / 2, -15f);
            confirmBtn = ButtonS_UI.CreateButtonS(bottomArea.transform, confirmBtnPos, confirmBtnType, buttonSize);
            // Runs the caller's handler first. With the touch keyboard it then restores the
            // keyboard-hidden layout, and reopens the keyboard if it is still active and
            // OutsideTap is not set.
            confirmBtn.SubscribeOnButtonClick (s =>
            {
                if (onConfirmClick != null)
                    onConfirmClick(s);
                if (IsTouchScreenKeyboardShouldBeUsed)
                {
                    OnKeyboardHidden();
                    if (TouchScreenKeyb.Active && !sunInputText.Flags.HasFlag(SunInputText.Flag.OutsideTap))
                        sunInputText.ShowKeybord();
                }                
                
            });

            // A copy of the header divider, placed along the top edge of the bottom area.
            line2 = Instantiate(line1, bottomArea.transform);
            line2.transform.localPosition = new Vector3(0f, 0f, -0.1f);
            
            // Scroll area height is the chat height minus header and bottom area. For example,
            // 1280 - 60 - 80 = 1140, which makes bottomAreaMaxHeight 80 + 0.25 × 1140 = 365.
            _scrollViewSize = new Vector2(_chatSize.x, _chatSize.y - topAreaSize.y - bottomAreaSize.y);
            chatScroller = view.AddComponent<ScrollingHelper>();
            chatScroller.SetScrollController(DirectionMode.Vertical, _scrollViewSize, true, true, 2f * padding);
            chatScroller.ShowSlider = false;
            contentHeight = _scrollViewSize.y - padding / 2;
            bottomAreaMaxHeight = bottomAreaSize.y + 0.25f * _scrollViewSize.y;


            if (IsTouchScreenKeyboardShouldBeUsed)
                sunInputText.SubscribeOnKeybStatusEvent(OnKeyboardStatus);

            if (!_flags.HasFlag(Flag.BottomArea))
                HideInputPanel(true);
            vc.overrideSorting = true;
            return view;
        }

        /// <summary>
        /// Shows or hides the bottom panel by moving it to z -1 or z 100. It resizes the panel and
        /// its scroll mask only when the height changes, then refits the bottom area.
        /// </summary>
        public void ShowBottomPanel(bool show, float panelHeight)
        {
            if (bottomPanel != null)
            {
                bottomPanelShown = show;
                bottomPanel.transform.localPosition = new Vector3(0f, 0f, show ? -1f : 100f);
                
                if (bottomPanel.Size.y != panelHeight)
                {
                    bottomPanel.Size = new Vector2(bottomPanel.Size.x, panelHeight);
                    if (bottomPanelScroller != null)
                        bottomPanelScroller.UpdateMask(new Vector2(ScreenWidth, panelHeight));
                }
                
                UpdateBottomAreaHeight();
            }
        }
        protected virtual void OnStickerSelect(string unicode) {}
        protected virtual void OnStickerPanel(bool shown) {}
            
        /// <summary>
        /// Changes the header height and moves the title, back button and divider to match. The
        /// scroller's top mask grows by the same amount and shifts down. The height is clamped so
        /// that, for non-negative h, the header is max(h, 60).
        /// </summary>
        public void SetHeaderHeight(float h = 60f)
        {
            if (chatScroller != null && topArea != null)
                if (h != TopAreaSize.y)
            {
                float dy = h - TopAreaSize.y;
                // view scroller bug's fix (make invisible view part bigger for top mask)
                Vector3 dy3 = new Vector3(0, dy, 0);
                Vector2 size = chatScroller.TopMask.size;
                chatScroller.TopMask.size = new Vector2(size.x, size.y + dy);
                // Moving the mask down in world space by dy keeps its lower edge at the new header
                // bottom while it grows.
                chatScroller.TopMask.transform.position -= dy3;
                
                topArea.Size = new Vector2(TopAreaSize.x, Mathf.Clamp(h, 60f, 60f + h));
                topArea.transform.localPosition = new Vector3(0f, _chatSize.y/2, defaultHeaderZPos);
                title.transf.localPosition = new Vector3(title.transf.localPosition.x, 
                    - TopAreaSize.y / 2, title.transf.localPosition.z);
                if (backBtn != null)
                {
                    backBtn.transform.localPosition = new Vector3(backBtn.transform.localPosition.x, title.transf.localPosition.y,
                        backBtn.transform.localPosition.z);
                }
                line1.transform.localPosition = new Vector3(0f, -TopAreaSize.y, -0.1f);
            }
        }

        public bool KeyboardHidden => keyboardHidden;
        /// <summary>
        /// Repeated reports of the same state are ignored, so the shown and hidden layouts always
        /// alternate. The subscriber gets the adjusted position, which includes the reply panel
        /// and, when the input hides under the keyboard, the input panel height.
        /// </summary>
        protected virtual void OnKeyboardStatus(float pos, bool hidden)
        {
            if (hidden == keyboardHidden)
                return;
            keybPos = pos;
            if (hidden && !keyboardHidden)
            {
                OnKeyboardHidden();
            }
            else
            {
                // assuming hidden is false
                pos = OnKeyboardShown(pos);
            }

            keyboardHidden = hidden;
            if (onKeybStatus != null)
            {
                // +inputpanel, cuz we will hide input panel under native keyboard's switch
                if (hideInputUnderNativeKeyboard && inputPanel != null)
                    pos += inputPanel.Size.y;
                
                onKeybStatus(pos, hidden);
            }
        }

        /// <summary>
        /// Closes the sticker panel, moves the reply panel down by its height plus a padding, and
        /// sizes the bottom area to reach the keyboard. Returns the keyboard position plus any
        /// reply panel height.
        /// </summary>
        protected float OnKeyboardShown(float keybPos)
        {
            float pos = keybPos;
            if (bottomPanelShown)
                ShowBottomPanel(false, stickerPanelHeight);
            if (replyPanelShown)
            {
                pos += replyPanel.Size.y;
                replyPanel.transform.localPosition -= new Vector3(0f, replyPanel.Size.y + padding, 0f);
            }

            // Turns the keyboard position into a height above the chat's bottom edge, using half
            // the chat height and the chat's world y.
            float addY = pos + _chatSize.y / 2 - transform.position.y;
            if (hideInputUnderNativeKeyboard && inputPanel != null)
            {
                addY += inputPanel.Size.y;
                // Width is set to 240 before the caption, then replaced by the caption's preferred
                // width plus the button height and four paddings, which gives a centred Send
                // button.
                confirmBtn.ButtonWidth = 240f;
                confirmBtn.transform.localPosition = new Vector3(0f, confirmBtnPos.y, confirmBtnPos.z);
                confirmBtn.ButtonCaptionText = Localization.Translate("Send");
                confirmBtn.ButtonWidth = confirmBtn.ButtonTextObj.preferredWidth + confirmBtn.Size.y + 4 * padding;
                // Moves the input one screen height down, out of sight. OnKeyboardHidden moves it
                // back, and UpdateBottomAreaHeight then sets its y absolutely.
                inputPanel.transform.localPosition += new Vector3(0, -ScreenHeight, 0);
            }
            SetBottomAreaHeight(addY);
            return pos;
        }

        /// <summary>
        /// Restores the small captionless confirm button at its resting position and brings the
        /// input panel back on screen before refitting the bottom area.
        /// </summary>
        void OnKeyboardHidden()
        {
            if (hideInputUnderNativeKeyboard && inputPanel != null)
            {
                confirmBtn.ButtonWidth = buttonSize.x;
                confirmBtn.transform.localPosition = confirmBtnPos;
                confirmBtn.ButtonCaptionText = string.Empty;
                inputPanel.transform.localPosition += new Vector3(0, ScreenHeight, 0);
            }
            UpdateBottomAreaHeight();
        }

        public void SubscribeOnKeyboardStatus(Action<float, bool> callback)
        {
            // Only one subscriber is kept; a new call replaces the old callback.
            onKeybStatus = callback;
        }

        public void OnChatMessagesLoaded(Action callback)
        {
            // DBChatEventSubscribes calls this callback on the first message delivery and then
            // clears it, so it fires once.
            onMessagesLoaded = callback;
        }

        void OnInputTextHeightChange(float h)
        {
            SetInputPanelHeight(h + inputBoxMargin);
        }

        protected void SetInputPanelHeight(float height, bool holdScroll = false)
        {
        }
        
        /// <summary>
        /// Sums the heights of the visible parts (an active input panel, the shown bottom panel,
        /// the shown reply panel) and sizes the bottom area to that total. It then puts the input
        /// panel and confirm button at the bottom of the area and the bottom and reply panels at
        /// its top. For example, an 80-pixel input plus a 160-pixel sticker panel gives 240: the
        /// input's y becomes -160 and the confirm button's y becomes -200.
        /// </summary>
        protected void UpdateBottomAreaHeight()
        {
            float newH = 0f;
            if (inputPanel != null && inputPanel.gameObject.activeSelf)
                newH += inputPanel.Size.y;
            if (BottomPanelShown)
                newH += bottomPanel.Size.y;
            if (replyPanelShown)
                newH += replyPanel.Size.y;
                
            SetBottomAreaHeight(newH);
            
            // check other areas's positions
            Vector3 currPos = Vector3.zero;
            if (inputPanel != null)
            {
                currPos = inputPanel.transform.localPosition;
                currPos.y = -newH + inputPanel.Size.y;
                inputPanel.transform.localPosition = currPos;
                if (stickerBtn != null)
                {
                    currPos = stickerBtn.transform.localPosition;
                    // The sticker button's y is measured from the input panel's height, so it
                    // stays near the bottom edge of the input row.
                    currPos.y = -inputPanel.Size.y + buttonSize.y/2 + padding/2;
                    stickerBtn.transform.localPosition = currPos;
                }
            }                
            if (confirmBtn != null)
            {
                currPos = confirmBtn.transform.localPosition;
                currPos.y = - newH + bottomAreaSize.y/2;
                confirmBtn.transform.localPosition = currPos;
            }
            if (bottomPanel != null)
            {
                currPos = bottomPanel.transform.localPosition;
                currPos.y = 0;
                bottomPanel.transform.localPosition = currPos;  
            }
            if (replyPanel != null)
            {
                currPos = replyPanel.transform.localPosition;
                currPos.y = 0;
                replyPanel.transform.localPosition = currPos;                
            }
        }
        

        /// <summary>
        /// Places the bottom area's top edge height pixels above the chat's bottom and gives the
        /// rest of the chat to the scroll view. The scroll position moves by the bottom area's
        /// growth, so the content shifts with it.
        /// </summary>
        private void SetBottomAreaHeight(float height)
        {
            bottomArea.transform.localPosition = 
                new Vector3 (0f, - _chatSize.y / 2 + height, bottomAreaDefZPos);
            
            // multiple UI compensation, to keep z == chat panel z
            float multipleUIyPosAdd = bottomArea.transform.position.y + ScreenHeight / 2f - height;
            float initialY = bottomArea.Size.y;
            bottomArea.Size = new Vector2(_chatSize.x, height + multipleUIyPosAdd);
                
            Vector2 newViewSize = new Vector2(_chatSize.x, _chatSize.y - TopAreaSize.y - height);
            chatScroller.UpdateViewSize(newViewSize); 
            chatScroller.transform.localPosition = new Vector3(0f, _chatSize.y / 2 - TopAreaSize.y, chatScroller.transform.localPosition.z);
            
            // bottom area's fix
            var pos = chatScroller.Position;
            // Example: if the area grows from 80 to 240, the scroller's position y increases by
            // 160.
            float dy = bottomArea.Size.y - initialY;
            chatScroller.Position = pos + new Vector2(0, dy);
        }

        /// <summary>
        /// Depends on CreateView. Deactivating the input panel removes its height from the total
        /// that UpdateBottomAreaHeight computes.
        /// </summary>
        public void HideInputPanel(bool hide)
        {
            confirmBtn.gameObject.SetActive(!hide);
            inputPanel.gameObject.SetActive(!hide);
            inputPanelHidden = hide;
            UpdateBottomAreaHeight();
        }

        Action<float, bool> onKeybStatus;
        Action onMessagesLoaded;

        /// <summary>
        /// Converts an item's y position and height into a scroller position that brings it into
        /// view, allowing for the view's own offset and for an open bottom panel.
        /// </summary>
        protected void ScrollTo(float posY, float height)
        {
            float scrollPosY = posY - height / 2 + 
                _scrollViewSize.y - transform.localPosition.y + padding - 
                                    (bottomPanel != null && bottomPanelShown ? bottomPanel.Size.y : 0);
            chatScroller.Position = new Vector2(0, -scrollPosY);
        }
        
        /// <summary>
        /// Each frame, the confirm button follows Paused and the chat scroller is advanced. The
        /// bottom panel scroller runs only while the panel is shown, and it rechecks item colliders
        /// during scrolling and for one frame after it ends.
        /// </summary>
        protected virtual void Update()
        {
            if (confirmBtn != null)
            {
                if (Paused && confirmBtn.Enabled)
                    confirmBtn.EnableButtonUI(false);
                else if (!Paused && !confirmBtn.Enabled)
                    confirmBtn.EnableButtonUI(true);
            }

            if (enableScrolling && chatScroller != null)
            {
                chatScroller.UpdateScrolling();                
                didScrollingOrAnimating = chatScroller.IsScrolling || chatScroller.IsAnimating;
            }
            if (bottomPanelScroller != null && bottomPanelShown)
            {
                bottomPanelScroller.UpdateScrolling();       
                bottomPanelScrolling = bottomPanelScroller.IsScrolling || bottomPanelScroller.IsAnimating;
                if (bottomPanelScrolling || bottomPanelPrevScrolling)
                    CheckBottomPanelContentPos();
                bottomPanelPrevScrolling = bottomPanelScrolling;
            }
        }

        /// <summary>
        /// Clips each choice item's collider at the top edge of the bottom area. An item fully
        /// above it is disabled; one crossing it keeps only the part below. For example, a 60-pixel
        /// item whose top is 20 above the edge gets a 40-pixel collider centred 10 pixels down.
        /// </summary>
        void CheckBottomPanelContentPos()
        {
            if (chooseItems is { })
            {
                float panelY = bottomArea.transform.position.y;
                foreach (SunSprite item in chooseItems)
                {
                    bool needCollider = item.transform.position.y - 0.5f * item.Size.y < panelY;
                    bool needCollider2 = item.transform.position.y + 0.5f * item.Size.y > panelY;
                    BoxCollider bc = item.GetComponent<BoxCollider>();

                    if (needCollider && needCollider2)
                    {
                        //mask height on panel = item y size - min y diff for contents
                        float h = item.transform.position.y + 0.5f * item.Size.y - panelY;
                        bc.size = new Vector3(bc.size.x, item.Size.y - h, bc.size.z);
                        bc.center = new Vector3(0f, -h/2, 0f);
                    }
                    else
                    {
                        bc.size = item.Size;
                        bc.center = Vector3.zero;
                    }
                    item.GetComponent<BoxCollider>().enabled = needCollider;
                }
            }
        }
        
        /// <summary>
        /// Creates a round grey avatar with up to two initials. A name that splits into several
        /// parts on spaces, underscores or dots uses the first letters of the first two parts, so
        /// "anna_lee" gives "al". Otherwise it uses the first two characters, so "max" gives "ma".
        /// Either result is then passed through ToUpperS.
        /// </summary>
        public static Tuple<SunSprite, ISunText> CreateAvatarIcon(string name, Vector2 size)
        {
            SunSprite art = SunSprite.CreateSpriteFromCollection("Icon", objectsTrf, size,
                "FrameCollection", "circleR40");
            art.Color = ColorUtils.cyvibexColors[CyvibexColors.WarmGray];
            ISunText text = UTextCreate.CreateUiTextGO(art.gameObject, "Text");
            text.TextContainerSize = size;
            text.color = Color.white;
            text.FontSize(23);

            string[] names = name.Split(new[] {' ', '_', '.'}, StringSplitOptions.RemoveEmptyEntries);
            if (names.Length > 1)
            {
                text.text = (names[0].Substring(0, 1) + names[1].Substring(0, 1)).ToUpperS();
            }
            else
            {
                text.text = name.Substring(0, name.Length>=2 ? 2 : name.Length).ToUpperS();
            }

            return new Tuple<SunSprite, ISunText>(art, text);
        }
        
        /// <summary>
        /// Routes the room's new, removed and changed message events into the chat view. Each event
        /// clears the waiting indicator.
        /// </summary>
        private static void DBChatEventSubscribes(ChatRoom chat, DBChatRoom r)
        {
            DBUtils.ShowWaitingSprite();
            DBUtils.OnNewMessage(r, DBUtils.defaultMessagesLimit, DBUtils.onNewMessageEndAt, 
                (m) =>
                {
                    DBUtils.HideWaitingSprite();
                    if (chat != null && m != null)
                        chat.OnNewDBMessageHandler(m);
                    // The loaded callback runs only on the first delivery. A View action is
                    // recorded at server time, and the callback is cleared so later messages do
                    // not repeat it.
                    if (chat.onMessagesLoaded != null)
                    {
                        DBUtils.UpdateStudentLastActionTime(r, FirebaseAuthUtils.ServerTime, DBUtils.RoomAction.View);
                        chat.onMessagesLoaded();
                        chat.onMessagesLoaded = null;
                    }
                });
            DBUtils.OnRemoveMessage(r, (m) =>
            {
                DBUtils.HideWaitingSprite();
                if (chat != null && m != null)
                    chat.RemoveMessage(m.Id);
            });
            DBUtils.OnChangeMessage(r, (m) =>
            {
                DBUtils.HideWaitingSprite();
                if (chat != null && m != null)
                    chat.EditMessage(m.Id, m.text);
            });
        }
        
        /// <summary>
        /// Opens the room list. Picking a room replaces the list with that room, and leaving the
        /// room rebuilds the list through a new CreateScene call with default flags. Leaving the
        /// list goes home. cl is declared before the call so the callbacks, which run later, can
        /// destroy it.
        /// </summary>
        public static void CreateScene(Flag chatConfig = Flag.Default)
        {
            Vector2 size = new Vector2(ScreenWidth, ScreenHeight);
            ChatList cl = null;

            cl = ShowChatList("", objectsTrf, size, Localization.Translate("Loading"), Flag.Default, (roomId) =>
            {
                Destroy(cl.gameObject);
                
                ChatRoom chatRoom = null;
                chatRoom = ShowChatRoom(roomId, DBUtils.CurrentLocale, -1, objectsTrf, size, chatConfig, () =>
                {
                    if (chatRoom != null)
                    {
                        chatRoom.SetHeaderHeight(defaultHeaderHeight);
                        Destroy(chatRoom.gameObject);
                    }
                    CreateScene();
                });

            }, () =>
            {
                DBUtils.HideWaitingSprite();
                if (cl != null)
                    Destroy(cl.gameObject);
                LoadHome(false, true);
            });

            cl.ShowList(0, Localization.Translate("ChatList"));
        }

        /// <summary>
        /// Creates a list view on the ShadeWhite background. A click destroys the list before
        /// passing the id on. When search is closed, the list is refilled and the back button is
        /// registered again with the same destroy-then-callback behaviour.
        /// </summary>
        public static ChatList ShowChatList(string id, Transform pTrfm, Vector2 size, string title, Flag config,
            Action<string> onItemClickAction, Action onBackBtn)
        {
            Color background = ColorUtils.cyvibexColors[CyvibexColors.ShadeWhite];
            ChatList cl = Init<ChatList>(id, size, pTrfm, default, background, config);
            cl.name = "Chat List";
            cl.SubscribeOnItemClick((a) =>
            {
                Destroy(cl.gameObject);
                if (onItemClickAction != null)
                    onItemClickAction(a);
            });
            cl.ShowList(0, !string.IsNullOrEmpty(title) ? title : Localization.Translate("ChatList"));
            cl.EnableBackButton(true, (n) =>
            {
                DBUtils.HideWaitingSprite();
                Destroy(cl.gameObject);
                if (onBackBtn != null)
                    onBackBtn();
            });
            cl.SubscribeOnSearchBackClick(() =>
            {
                cl.FillList();
                cl.EnableBackButton(true, (n) =>
                {
                    Destroy(cl.gameObject);
                    if (onBackBtn != null)
                        onBackBtn();
                });
            });
            return cl;
        }
        
        /// <summary>
        /// Shows the room at once with a "Loading" title and a temporary back button, then loads
        /// the room and its members. ShowChat finishes the setup once the optional icon texture has
        /// arrived. A positive taskId adds the Reply flag, which has the same value as
        /// FilterMsgsWithTaskId.
        /// </summary>
        public static ChatRoom ShowChatRoom(string roomId, string locale, int taskId, Transform pTrfm, Vector2 size, 
            Flag config, Action onBackBtn)
        {
            Color background = ColorUtils.cyvibexColors[CyvibexColors.ShadeWhite];
            if (taskId > 0)
                config |= Flag.Reply;
            ChatRoom chat = Init<ChatRoom>(roomId, size, pTrfm, new Vector3(0, 0, -100f), background, config);
            chat.ShowChat(taskId, Localization.Translate("Loading"));
            chat.EnableBackButton(true, (n) =>
            {
                chat.SetHeaderHeight(defaultHeaderHeight);
                Destroy(chat.gameObject);
                if (onBackBtn != null)
                    onBackBtn();
            });
            
            DBUtils.ShowWaitingSprite();
            DBUtils.GetChatRoom(roomId, r =>
            {
                // The room is stored in the shared DBUtils.currentRoom, together with the task id
                // and locale, and the later callbacks read it from there.
                DBUtils.currentRoom = r;
                DBUtils.currentRoom.currentTaskId = taskId;
                DBUtils.currentRoom.locale = locale;
                chat.chatRoomType = DBUtils.currentRoom.type == DBChatRoom.ChatRoomType.Public ? 
                    ChatRoom.ChatRoomType.Public : ChatRoom.ChatRoomType.Private;
                DBUtils.GetUsersForRoom(DBUtils.currentRoom, users =>
                {
                    // Members are keyed by user id. Entries that are null or already present are
                    // skipped, both here and for members who join later.
                    foreach (var user in users)
                        if (user != null && !chat.members.ContainsKey(user.Id))
                            chat.members.Add(user.Id, user.name);

                    DBUtils.HideWaitingSprite();
                    
                    if (!string.IsNullOrEmpty(DBUtils.currentRoom.icon_path))
                    {
                        Storage.GetTexture(DBUtils.currentRoom.icon_path,
                            texture => { ShowChat(chat, DBUtils.currentRoom, texture, onBackBtn); });
                    }
                    else
                    {
                        ShowChat(chat, DBUtils.currentRoom, null, onBackBtn);
                    }
                });
                
                DBUtils.OnNewMember(DBUtils.currentRoom, (user) =>
                {
                    if (user != null && !chat.members.ContainsKey(user.Id))
                        chat.members.Add(user.Id, user.name);
                });
            });
            return chat;
        }

        /// <summary>
        /// Gives the room its real title and the sticker panel, connects the database events, and
        /// replaces the back button with one that unsubscribes, records the visit time and clears
        /// the shared current room. It then connects send, edit, delete and load-older actions to
        /// DBUtils.
        /// </summary>
        private static void ShowChat(ChatRoom chat, DBChatRoom room, Texture2D texture, Action onBackBtn)
        {
            chat.ShowChat(chat.TaskId, room.title, texture);
            chat.EnableStickerPanel = true;
            DBChatEventSubscribes(chat, room);
            chat.EnableBackButton(true, (n) =>
            {
                chat.SetHeaderHeight(defaultHeaderHeight);
                DBUtils.UnsubscribeRoomEvents(room);
                DBUtils.UpdateRoomLastVisitTime(room);
                room = null;
                DBUtils.currentRoom = null;
                Destroy(chat.gameObject);
                if (onBackBtn != null)
                    onBackBtn();
            });
            chat.SubscribeOnConfirmButton((messageId, msg, mode, replyMsg) =>
            {
                if (mode == ChatRoom.ConfirmMode.Send)
                {
                    // A positive task id is stored with the message in the reserved field;
                    // otherwise 0 is stored. A reply keeps a link to the database message it
                    // answers.
                    int reserved = chat.TaskId > 0 ? chat.TaskId : 0;
                    DBMessage.MessageFlag f = DBMessage.MessageFlag.None;
                    DBUtils.InsertMessage(DBUtils.currentRoom, msg, reserved, "",
                        DBMessage.MessageType.Text, f, "", replyMsg != null ? replyMsg.dbm : null);
                }
                else if (mode == ChatRoom.ConfirmMode.Edit)
                {
                    DBMessage m = chat.GetMessage(messageId).dbm;
                    m.text = msg;
                    DBUtils.UpdateMessage(m);
                }
            });
            chat.SubscribeOnRemoveMessage(m =>
            {
                DBUtils.DeleteMessage(m);
            });

            // Lives per room, captured by the scroll callback. Once a fetch returns fewer than the
            // limit, later scrolls to the top stop fetching.
            bool fetchedAllMessages = false;
            chat.SubscribeOnScrollToEdges(top =>
            {
                if (top && !fetchedAllMessages)
                {
                    DBUtils.SyncRoom(DBUtils.currentRoom, true);
                    DBUtils.GetMessages(DBUtils.currentRoom, DBUtils.defaultMessagesLimit, long.MinValue, DBUtils.onNewMessageEndAt, (msgs) =>
                    {
                        if (DBUtils.currentRoom is { })
                        {
                            DBUtils.SyncRoom(DBUtils.currentRoom, false);
                            fetchedAllMessages = msgs.Length < DBUtils.defaultMessagesLimit;
                            // Iterates from the second-to-last element down to the first, so
                            // msgs[Length - 1] is never inserted and msgs[0] is inserted last.
                            for (int i = msgs.Length - 2; i >= 0; i--)
                                chat.InsertOnTop(msgs[i]);
                        }
                    }, false);
                }
            });
        }
    }
}
