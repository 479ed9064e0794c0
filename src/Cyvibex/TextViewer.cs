/*
 * Builds a scrollable panel of text paragraphs, images and Spine animations from a line-based
 * markup string, then handles word selection, text search with highlights, and a shared scroll
 * position. Create configures flags and sizes and calls CreateTextViewerObject, which calls
 * CreateContent to lay items out top-down and record each text paragraph's word bounds and verse
 * ranges in paragraphsList. UpdateTextViewer must run every frame to drive scrolling and input.
 * Selection goes through SelectWords into UpdateMarks, AddMark and CreateMark, which redraw mark
 * sprites for the paragraph held in paragraphToMark. Search reuses that path to highlight found
 * ranges, and SyncDBScrollPos pushes or polls a paragraph/word position through DBUtils.
 */
using System.Collections.Generic;
using UnityEngine;
using Cyvibex.Utils;
using Spine.Unity;
using Cyvibex.TaskScripts.Common;
using Spine;
using DG.Tweening;
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace Cyvibex
{
    /// <summary>
    /// Instances come from the static Create factory, which sets the fields that
    /// CreateTextViewerObject and CreateContent read. The padding, mainCamera and font spacing
    /// values used below are not declared in this class.
    /// </summary>
    internal class TextViewer : CyvibexController
    {
        #region PUBLIC VARIABLES

        /// <summary>
        /// Values are bit masks and are combined with | and tested with HasFlag or &amp;.
        /// </summary>
        [System.Flags]
        public enum Flag 
        {
            None = 0,
            WithSpaces = 1,
            ConvertToSuperscript = 2,
            SelectVerses = 4,
            /// <summary>
            /// Equals WithSpaces | ConvertToSuperscript | SelectVerses (1 + 2 + 4).
            /// </summary>
            DefaultBible = 7,
            DisableSelection = 8,
            HideSlider = 16,
            MultiSearch = 32 //Performs multiple searches with highlight
        }

        public enum ParagraphType
        {
            Text, Image, Spine
        }

        /// <summary>
        /// A word of a text paragraph. startIdx and endIdx are character indices into the
        /// paragraph's text. boundsList holds one Bounds per visual line, so a wrapped word has
        /// several entries. This is a struct, so callers copy it out of the list, change it and
        /// write it back.
        /// </summary>
        public struct ParagraphWord
        {
            /// <summary>
            /// For a word closed by a separator, this is the index of the character just before
            /// that separator.
            /// </summary>
            public int startIdx;
            public int endIdx;
            /// <summary>
            /// Each entry comes from GetPhraseBounds on the text object. Tap tests and mark sprites
            /// use these bounds directly.
            /// </summary>
            public List<Bounds> boundsList;
            /// <summary>
            /// Persistent selection, committed on release or by a verse double-click.
            /// </summary>
            public bool selected { get; set; }
            /// <summary>
            /// Preview selection, used while dragging and for search highlights. SelectWords copies
            /// it from selected before applying a preview range.
            /// </summary>
            public bool tmpSel { get; set; }
        }

        /// <summary>
        /// A verse, stored as an inclusive range of indices into the paragraph's words list, not
        /// character positions.
        /// </summary>
        public struct ParagraphVerse
        {
            public int startIdx;
            public int endIdx;
        }

        /// <summary>
        /// A highlighted run, stored as an inclusive range of word indices with the sprite drawn
        /// for it.
        /// </summary>
        public struct Mark
        {
            public int startIdx;
            public int endIdx;
            public SunSprite markSprite;
        }

        /// <summary>
        /// A struct whose lists are reference objects. A copy such as paragraphToMark shares words,
        /// verses and markSelections with the entry in paragraphsList, but changes to its other
        /// fields stay local to the copy.
        /// </summary>
        public struct Paragraph
        {
            /// <summary>
            /// Set from paragraphsList.Count when the paragraph is added, so it matches its list
            /// position.
            /// </summary>
            public int id;
            public ParagraphType type;
            /// <summary>
            /// Its name starts with "contentItem", which UpdateTextViewer uses to recognise hits.
            /// </summary>
            public GameObject obj; 
            public List<ParagraphWord> words;
            public List<ParagraphVerse> verses;
            public List<Mark> markSelections;
        }
        
        public Flag Flags { get { return _flags; } set { _flags = value; } }

        public bool IsScrolling {
            get {
                return (scrollingHelper != null) ? scrollingHelper.IsScrolling : false;
            }
        }
        
        /// <summary>
        /// The setter animates to the target over 0.2 s. Both getter and setter do nothing useful
        /// until scrollingHelper exists.
        /// </summary>
        public float ScrollPosition { 
            get { return scrollingHelper != null ? scrollingHelper.Position.y : 0; } 
            set { if (scrollingHelper != null) scrollingHelper.AnimToPos(new Vector2(0, value), 0.2f); }
        }
        /// <summary>
        /// Jumps to the position without animation. It has no null check, so it needs the viewer to
        /// be built first.
        /// </summary>
        public float SetScrollPos {
            set { scrollingHelper.Position = new Vector2(0,value); }
        }

        public Vector2 ViewSize { get { return _viewSize; } }

        public Vector2 ContenSize { get { return _contentSize; } }

        public List<Paragraph> ParagraphsList { get { return paragraphsList; } }

        public List<ISunText> HeadersList { get { return headersList; } }

        /// <summary>
        /// Used as the highlight colour whenever SelectWords is called without an explicit colour.
        /// </summary>
        public Color MarkColor { set { definedMarkColor = value; } }

        public Vector2 SliderConstraints {
            set { if (scrollingHelper != null) scrollingHelper.SliderConstraints = value; }
        }

        /// <summary>
        /// Ignored if called before the scrolling helper has been created.
        /// </summary>
        public void SubscribeOnBottomReached(Action callback)
        {
            if (scrollingHelper != null)
                scrollingHelper.Handler.SubscribeOnScrollToBottom(callback);
        }

        #endregion

        #region PRIVATE VARIABLES
        #region Privates
        private Flag _flags = Flag.DefaultBible;
        private Transform _tr;
        private Utils.SunSprite sprite;
        private ScrollingHelper scrollingHelper;
        private Vector2 _viewSize;
        private Vector2 _contentSize;
        private Vector2 _contentExtends;
        private float _contentWidth;
        /// <summary>
        /// Create clamps this to the range 0.5 to 2.
        /// </summary>
        private float _fontSizeMultiplyer = 1;
        private Color definedMarkColor;
        /// <summary>
        /// Parsed from additionalData. CreateContent later replaces spineName with the generated
        /// GameObject name, so a tap can match it against the hit collider's name.
        /// </summary>
        private struct animNames { public string spineName; public string onIdle; public string onTap; }
        private List<animNames> _spineAnimationNames = new List<animNames>();
        #endregion

        public bool didScrolling;
        /// <summary>
        /// The fallback highlight colour. markColor is static, so the last SelectWords call sets it
        /// for every viewer.
        /// </summary>
        private static Color defColor = ColorUtils.HexToColor("FFE699", "");
        private static Color markColor = defColor;
        private bool doMarking;
        private bool tapOnParagraph;
        /// <summary>
        /// Seconds a press must be held on a word before drag-marking starts.
        /// </summary>
        private static readonly float markSensetivityTime = 0.55f;
        private float tapTime;
        /// <summary>
        /// A copy of the paragraph that was last tapped or passed to SelectWords. Marking changes
        /// the lists it shares with the matching paragraphsList entry.
        /// </summary>
        private Paragraph paragraphToMark;
        /// <summary>
        /// markFrom and markTo are word indices. markTo is -1 until the drag touches a word.
        /// </summary>
        private int markFrom;
        private int markTo;
        List<Paragraph> paragraphsList = new List<Paragraph>();
        List<ISunText> headersList = new List<ISunText>();
        /// <summary>
        /// Set only here, so body lines always use systemFontName with 1.5 line spacing.
        /// </summary>
        bool isArial = true;
        
        /// <summary>
        /// Cleared when the content is shorter than the view, which turns off UpdateScrolling
        /// calls.
        /// </summary>
        private bool enableScrolling = true;
        /// <summary>
        /// Whether the current gesture adds or removes a selection. It is the opposite of the
        /// tapped word's selected state.
        /// </summary>
        private bool isSelect = true;
        /// <summary>
        /// A semicolon-separated list of the words that Search could not locate.
        /// </summary>
        private string missingWords = string.Empty;
        /// <summary>
        /// The IsScrolling value from the previous SyncDBScrollPos call. It is used to detect the
        /// frame in which a scroll ends.
        /// </summary>
        private bool prevScrolling = false;
        private float scrollPosSyncTimer = 1f;
        private const float scrollPosSyncInterval = 1f;
        private bool isPosUpdating = false;
        /// <summary>
        /// The last position sent. The initial value makes the first computed position differ from
        /// it, so that position gets sent.
        /// </summary>
        private int curParagraph = 99999;
        private int curWord = 0;
        #endregion
        #region PUBLIC METHODS

        /// <summary>
        /// Puts the object on the Ignore Raycast layer so its collider is skipped by default
        /// raycasts, except during the layer switch in UpdateTextViewer. The id is taken before the
        /// Add, giving "contentItem0_Text", "contentItem1_Image" and so on.
        /// </summary>
        private Paragraph AddParagraph(ParagraphType type, GameObject o)
        {
            Paragraph p = new Paragraph();
            p.words = new List<ParagraphWord>();
            p.markSelections = new List<Mark>();
            p.verses = new List<ParagraphVerse>();
            p.type = type;
            p.obj = o;
            p.obj.layer = LayerMask.NameToLayer("Ignore Raycast");
            p.id = paragraphsList.Count;
            p.obj.name = "contentItem" + p.id.ToString() + "_" + type.ToString();
            paragraphsList.Add(p);
            return p;
        }

        /// <summary>
        /// Factory that creates the GameObject, stores settings and builds the content.
        /// additionalData is split on TextUtils.spaceNewLine. It is used only when the first entry
        /// is "spine"; each later entry reads "name;idle;tap", and missing parts stay null.
        /// </summary>
        public static TextViewer Create(Transform pTrfm, Vector3 lPos, Vector2 viewSize, 
                                        string text, 
                                        float contentWidth = 0,
                                        GameObject[] items = null,
                                        Vector2 contenExtends = new Vector2(),
                                        Flag flags = Flag.DefaultBible,
                                        float fontSizeMultiplyer = 1,
                                        Color bgColor = new Color (), 
                                        Color fontColor = new Color (),
                                        bool createColliders = true,
                                        string additionalData = "")
                                        
        {
            GameObject go = new GameObject("TextViewer");
            go.transform.SetParent(pTrfm);
            TextViewer tv = go.AddComponent<TextViewer>();
            tv._flags = flags;
            // Without colliders no word can be hit, so selection is turned off as well.
            if (!createColliders) tv._flags |= Flag.DisableSelection;
            tv._viewSize = viewSize;
            // A contentWidth of zero or less falls back to the view width minus three paddings.
            tv._contentWidth = (contentWidth > 0 ? contentWidth : viewSize.x - 3 * padding);
            tv._contentExtends = contenExtends;
            tv._fontSizeMultiplyer = Mathf.Clamp(fontSizeMultiplyer, 0.5f, 2);
            string[] spineData = additionalData.Split(new[] { TextUtils.spaceNewLine }, StringSplitOptions.RemoveEmptyEntries);
            if (spineData.Length > 0 && (spineData[0] == "spine"))
            {
                for (int i = 1; i < spineData.Length; i++)
                {
                    animNames names = new animNames();
                    string[] subData = spineData[i].Split(';');
                    // Missing fields leave the struct's string fields null. The use sites handle
                    // this with string.IsNullOrEmpty.
                    if (subData != null && subData.Length > 0 && subData[0] != null) names.spineName = subData[0];
                    if (subData != null && subData.Length > 1 && subData[1] != null) names.onIdle   = subData[1];
                    if (subData != null && subData.Length > 2 && subData[2] != null) names.onTap    = subData[2];
                    tv._spineAnimationNames.Add(names);
                }
            }
            tv.CreateTextViewerObject(lPos, text, items, bgColor, fontColor, createColliders);
            return tv;
        }

        /// <summary>
        /// Creates the background sprite that every content item is parented to. It is anchored at
        /// its upper centre and raised by half the view height. The sprite's own Canvas with
        /// overrideSorting controls its draw order.
        /// </summary>
        void CreateTextViewerObject(Vector3 lPos, string text, GameObject[] items, Color bgColor, Color fontColor, bool createColliders)
        {
            _tr = transform;
            _tr.localPosition = lPos;

            sprite = SunSprite.CreateSpriteFromAtlas("tr_background", _tr, _viewSize,
                                                        "ButtonIconsAtlas", "circleR40",
                                                        false, false, 0.5f, 0.1f, TaskUtils.Anchor.UpperCenter, false);
            // A default (all-zero) Color means "not given" here and in the other colour
            // parameters.
            sprite.Color = (bgColor == new Color()) ? ColorUtils.HexToColor("FCF9F2") : bgColor;

            sprite.transform.localPosition = new Vector3(0, _viewSize.y / 2, -51);
            sprite.gameObject.AddComponent<Canvas>().overrideSorting = true;

            // The content is measured before the scroller is set up, so UpdateContentSize receives
            // the real height.
            _contentSize = CreateContent(sprite.transform, text, items, fontColor, createColliders);
            // Scrolling is disabled only when the content is strictly shorter than the view.
            if (_contentSize.y < _viewSize.y)
                enableScrolling = false;

            scrollingHelper = sprite.gameObject.AddComponent<ScrollingHelper>();
            scrollingHelper.SetScrollController(DirectionMode.Vertical, _viewSize, showGrip: true, allowDrag: true, contentPadding: 2 * padding);
            scrollingHelper.UpdateContentSize(_contentSize);

            if ((_flags & Flag.HideSlider) == Flag.HideSlider) scrollingHelper.ShowSlider = false;
        }

        /// <summary>
        /// Processes the markup line by line. transfPos is the y of the next item's top edge and
        /// grows more negative going down. calcSize.y gathers the total height, and each step moves
        /// both by the same amount. Image and Spine items and body text become paragraphs. Header
        /// lines are only added to headersList.
        /// </summary>
        Vector2 CreateContent(Transform pTrfm, string s, 
                              GameObject [] items, Color fontColor,
                              bool createColliders)
        {
            // The base font size of 26 scaled by the multiplier. For example, a multiplier of 1.5
            // gives 39.
            float _fontSize = 26 * _fontSizeMultiplyer;
            Vector2 calcSize = new Vector2(_viewSize.x, 0);
            float transfPos = -2 * padding - _contentExtends.x;
            
            string[] contenInLines = s.Split(new[] { TextUtils.spaceNewLine }, StringSplitOptions.RemoveEmptyEntries);
            calcSize.y += padding;
            transfPos -= padding;
            for (int l = 0; l < contenInLines.Length; l++)
            {
                // A line containing "[" refers to an item from items. The brackets are removed,
                // then the rest is trimmed and upper-cased and compared with each item's name, so
                // items need upper-case names.
                if ((contenInLines[l].Contains("[")) && (items != null))
                {
                    contenInLines[l] = contenInLines[l].Replace("[", "").Replace("]", "");
                    string key = contenInLines[l].Trim().ToUpperInvariant();
                    bool itemFound = false;
                    for (int j = 0; j < items.Length; j++)
                    {
                        if ( items[j].name == key )
                        {
                            itemFound = true;
                            transfPos -= padding * 2;
                            calcSize.y += padding * 2;
                            BoxCollider2D bCollider;
                            ParagraphType tp = ParagraphType.Image;
                            SkeletonAnimation anim = items[j].GetComponent<SkeletonAnimation>();
                            int index = -1;
                            // Spine item: uses an existing child BoxCollider2D or adds one sized
                            // from the mesh bounds. Items wider than the content are scaled down;
                            // a 20-unit collider with a 10-unit content width gives a scale of
                            // 0.5.
                            if (anim != null)
                            {
                                bCollider = items[j].GetComponentInChildren<BoxCollider2D>();
                                if (bCollider == null) 
                                    { 
                                    bCollider = items[j].AddComponent<BoxCollider2D>();
                                    bCollider.size = items[j].GetComponent<MeshFilter>().mesh.bounds.size;
                                    }
                                if (bCollider.size.x > _contentWidth)
                                    items[j].transform.localScale = Vector3.one * _contentWidth / bCollider.size.x;
                                // Guards against an item that arrives with zero scale.
                                if (items[j].transform.localScale.x == 0)
                                    items[j].transform.localScale = Vector3.one;
                                // Loops the idle animation named in additionalData on track 0, or
                                // the skeleton's own AnimationName when none is set.
                                index = _spineAnimationNames.FindIndex(item => item.spineName == key);
                                anim.state.SetAnimation(0, (index >= 0) && !string.IsNullOrEmpty(_spineAnimationNames[index].onIdle) ? 
                                                            _spineAnimationNames[index].onIdle : anim.AnimationName, 
                                                        true);
                                anim.timeScale = 1f;
                                anim.loop = true;

                                tp = ParagraphType.Spine;
                            }
                            else
                            {
                                // Image item: its BoxCollider2D is sized from the MeshRenderer
                                // bounds if it has none.
                                bCollider = items[j].GetComponent<BoxCollider2D>();
                                if (bCollider == null) 
                                    { 
                                    bCollider = items[j].AddComponent<BoxCollider2D>();
                                    bCollider.size = items[j].GetComponent<MeshRenderer>().bounds.size;
                                    }
                            }
                            items[j].transform.SetParent(pTrfm);
                            // Centres the item vertically under transfPos, using the collider
                            // height.
                            items[j].transform.localPosition = new Vector3(0, transfPos - bCollider.size.y / 2, -0.5f);
                            transfPos -= bCollider.size.y + padding;
                            calcSize.y += bCollider.size.y + padding;

                            // Renames the matching animNames entry to the generated object name so
                            // the tap handler can find it by collider name.
                            string goName = AddParagraph(tp, items[j]).obj.name;
                            if ((anim != null) && (index >= 0))
                            {
                                animNames anames = _spineAnimationNames[index];
                                anames.spineName = goName;
                                _spineAnimationNames[index] = anames; 
                            }
                            break;
                        }
                    }
                    // No item matched, so the same line is processed again. The brackets are gone
                    // now, so it takes the text branch and does not loop again.
                    if (!itemFound) l--;
                }
                else
                {
                    // Spacing above every text line, scaled with the font.
                    calcSize.y += 1.8f * padding * _fontSizeMultiplyer;
                    transfPos -= 1.8f * padding * _fontSizeMultiplyer;
                    if (string.IsNullOrEmpty(contenInLines[l]))
                    {
                        calcSize.y += 1.2f * padding * _fontSizeMultiplyer;
                        transfPos -= 1.2f * padding * _fontSizeMultiplyer;
                    }
                    else
                    {
                        bool checkHeader = false;
                        ISunText tb = UTextCreate.CreateUiTextGO(pTrfm.gameObject, "Text", false);
                            tb.NotBoxColliderForAllTextOnTextLink = true;
                            tb.TextContainerSize = new Vector2 (_contentWidth, 60);
                            tb.Pivot = new Vector2(0.5f, 1);
                        
                        bool handlesContent = false;
                        // Alignment markers, which are removed from the text. A leading '>'
                        // centres the line if it has fewer than 150 non-space characters and
                        // left-aligns it otherwise. A leading '<' left-aligns, and a trailing '>'
                        // right-aligns. handlesContent stops a '#' header from overriding this
                        // choice.
                        if      (contenInLines[l][0] == '>') { tb.alignment = contenInLines[l].Replace(" ", "").Length < 150 ? TextAnchor.UpperCenter : TextAnchor.UpperLeft;  contenInLines[l] = contenInLines[l].Remove(0, 1); handlesContent = true; }
                        else if (contenInLines[l][0] == '<') { tb.alignment = TextAnchor.UpperLeft;   contenInLines[l] = contenInLines[l].Remove(0, 1); handlesContent = true; }
                        else if (contenInLines[l][contenInLines[l].Length - 1] == '>') { tb.alignment = TextAnchor.UpperRight;  contenInLines[l] = contenInLines[l].Remove(contenInLines[l].Length - 1, 1); handlesContent = true; }
                        else { tb.alignment = TextAnchor.UpperLeft; }

                        // '#' header: counts leading '#' within the first five characters, and
                        // each one adds 2 to the font size. "### Title" gives nH = 3, size
                        // _fontSize + 6, centred. Every '#' in the line is removed, not only the
                        // leading ones.
                        if (contenInLines[l][0] == '#')
                        {
                            int nH = 0;
                            for (int j = 0; j < Mathf.Clamp(contenInLines[l].Length, 1, 5); j++) { if (contenInLines[l][j] == '#') { nH++; continue; } break; }
                            if ((nH >= 3) && !handlesContent) tb.alignment = TextAnchor.UpperCenter;
                            checkHeader = true;
                            contenInLines[l] = contenInLines[l].Replace("#", "").Trim();
                            tb.FontSize(_fontSize + 2 * nH);
                            tb.lineSpacing = customFontLineSpacing;
                            tb.gameObj.name = "header" + nH.ToString() + "_" + paragraphsList.Count.ToString() ;
                            headersList.Add(tb);
                        }
                        else if (contenInLines[l][0] == '*')
                        {
                            int nS = 0;
                            for (int j = 0; j < Mathf.Clamp(contenInLines[l].Length, 1, 5); j++) { if (contenInLines[l][j] == '*') { nS++; continue; } break; }
                            checkHeader = true;
                            contenInLines[l] = contenInLines[l].Replace("*", "").Trim();
                            tb.FontSize(_fontSize - nS);
                            tb.lineSpacing = customFontLineSpacing;
                            tb.gameObj.name = "header" + nS.ToString() + "_" + paragraphsList.Count.ToString() ;
                            headersList.Add(tb);
                        }
                        else
                        {
                            if (isArial) tb.SetFont(systemFontName);
                            tb.FontSize(_fontSize);
                            tb.lineSpacing = (isArial) ? 1.5f : defaultFontLineSpacing;

                            // Body text first gets the spacing rules of TypographTextProc.
                            contenInLines[l] = TypographTextProc(contenInLines[l]); 

                            // Characters inside braces keep normal digits and get non-breaking
                            // spaces, and the braces are dropped. Outside braces with
                            // ConvertToSuperscript, digits become superscript, and a hyphen or
                            // colon right after a superscript digit gets its superscript form.
                            // "{Ps 3:16} 5 Text" keeps "Ps 3:16" readable and raises the 5.
                            var canSkipHashes = false;
                            char[] chars = contenInLines[l].ToCharArray();
                            var len = chars.Length;
                            var sb = new StringBuilder(len);
                            for (int i = 0; i < len; i++)
                            {
                                if (chars[i] == '{') { canSkipHashes = true; continue; }
                                if (chars[i] == '}') { canSkipHashes = false; continue; }
                                var isPreparedSign = false;
                                if (canSkipHashes && chars[i] == ' ') chars[i] = TextUtils.spaceNoBreake;
                                else if (_flags.HasFlag(Flag.ConvertToSuperscript) && !canSkipHashes && Char.IsDigit(chars[i]))
                                {
                                    chars[i] = TextUtils.ToSuperscriptDigit(chars[i]);
                                    isPreparedSign = true;
                                }
                                else if (_flags.HasFlag(Flag.ConvertToSuperscript) && !canSkipHashes && i > 0 && TextUtils.IsHyphenDashMark(chars[i]) && TextUtils.IsSuperscriptDigit(chars[i - 1]))
                                {
                                    chars[i] = TextUtils.superscriptMinus;
                                }
                                else if (_flags.HasFlag(Flag.ConvertToSuperscript) && !canSkipHashes && i > 0 && chars[i] == ':' && TextUtils.IsSuperscriptDigit(chars[i - 1]))
                                {
                                    chars[i] = TextUtils.superscriptColon;
                                }

                                if (!isPreparedSign || !TextUtils.IsSpaceMark(chars[i]))
                                {
                                    sb.Append(chars[i]);
                                }
                            }
                            contenInLines[l] = sb.ToString();
                        }

                        Color handlesColor = new Color();
                        // A "~hex~" prefix sets the line colour. The prefix needs a closing '~'.
                        if (contenInLines[l][0] == '~')
                        {
                            int np = contenInLines[l].IndexOf('~', 1);
                            string clr = contenInLines[l].Substring(1, np - 1);
                            contenInLines[l] = contenInLines[l].Remove(0, np + 1);

                            handlesColor = ColorUtils.HexToColor(clr);
                        }
                        tb.text = contenInLines[l];
                        // A header nearly as wide as the content falls back to left alignment.
                        if ((tb.preferredWidth >= 0.95f * _contentWidth) && checkHeader) tb.alignment = TextAnchor.UpperLeft;
                        // Colour priority: the inline "~hex~" colour, then fontColor, then the
                        // default text colour.
                        tb.color = ((handlesColor != new Color()) ? handlesColor : (fontColor != new Color()) ? fontColor : ColorUtils.cyvibexColors[CyvibexColors.TextDefault]);
                        tb.transf.localPosition = new Vector3(0, transfPos, -0.5f);
                        // The height is set after the text, so the container fits the wrapped text
                        // exactly.
                        tb.TextContainerSize = new Vector2(_contentWidth, tb.preferredHeight);

                        // Only body lines become selectable paragraphs. Headers get no collider
                        // and no word data.
                        if (!checkHeader) {
                            if (createColliders)
                            {
                                BoxCollider2D bCollider = tb.gameObj.AddComponent<BoxCollider2D>();
                                // The size is divided by the local y scale to turn it into
                                // collider-local units. The offset moves the box down by half its
                                // height because the text pivot is at the top.
                                bCollider.size = tb.TextContainerSize / tb.gameObj.transform.localScale.y;
                                bCollider.offset = new Vector3(0, -bCollider.size.y / 2);
                            }

                            Paragraph paragraph = AddParagraph(ParagraphType.Text, tb.gameObj);
                            List<ParagraphWord> wList = paragraph.words;
                            List<ParagraphVerse> vList = paragraph.verses;
                            // Splits the text into words by walking its characters. A separator,
                            // or the last character, closes the current word with the bounds from
                            // sIdx to eIdx. When the glyph centre y changes inside a word, the
                            // text has wrapped, so the line part so far is stored and sIdx moves
                            // to the new line.
                            int sIdx = 0; int eIdx = 0;
                            // checkIndex stays true from a word's closing separator until the next
                            // non-separator, so a run of separators produces no empty words.
                            bool checkIndex = false;
                            ParagraphWord word = new ParagraphWord();
                            word.boundsList = new List<Bounds>();
                            ParagraphVerse verse = new ParagraphVerse();
                            // The y of the first glyph. A later y that differs from the previous
                            // one marks a line wrap.
                            float prevY = tb.GetPhraseBounds(0, 0).center.y;
                            char lastChar = '\0';
                            foreach (char ch in contenInLines[l])
                            {
                                float curY = tb.GetPhraseBounds(eIdx, eIdx ).center.y;
                                if ( (char.IsSeparator(ch) || eIdx == (contenInLines[l].Length-1)) && !checkIndex )
                                { 
                                    checkIndex = true;
                                    if (word.boundsList.Count == 0) word.startIdx = sIdx;
                                    word.endIdx = eIdx - 1;
                                    word.boundsList.Add(tb.GetPhraseBounds(sIdx, eIdx));
                                    wList.Add(word);
                                    word.boundsList = new List<Bounds>();
                                }
                                else if ( prevY != curY && !char.IsSeparator(lastChar) ) 
                                    { 
                                        if (word.boundsList.Count == 0) word.startIdx = sIdx;
                                        word.boundsList.Add(tb.GetPhraseBounds(sIdx, eIdx-1));
                                        sIdx = eIdx;
                                    }
                                if ( !char.IsSeparator(ch) & ( checkIndex ) ) 
                                    { 
                                        sIdx = eIdx;
                                        checkIndex = false;
                                    }
                                // A digit right after a space or newline starts a new verse, and
                                // the open verse ends at the last word so far. For "¹ In ² And",
                                // '²' closes verse 0..1 and opens one at word 2. A digit at the
                                // very start does not split, because lastChar is still '\0'.
                                if (TextUtils.IsSuperscriptDigit(ch) || char.IsDigit(ch))
                                {
                                    if (lastChar == ' ' || lastChar == '\n')
                                    {
                                        verse.endIdx = wList.Count - 1;
                                        vList.Add(verse);
                                        verse.startIdx = wList.Count;
                                    }
                                }
                                eIdx++;
                                prevY = curY;
                                lastChar = ch;
                            }
                            // Closes the last verse, so every paragraph has at least one verse
                            // entry.
                            verse.endIdx = wList.Count - 1;
                            vList.Add(verse);

                            // Extra space below body paragraphs only.
                            calcSize.y += padding * 2 * _fontSizeMultiplyer;
                            transfPos -= padding * 2 * _fontSizeMultiplyer;
                        }

                        calcSize.y += tb.preferredHeight;
                        transfPos -= tb.preferredHeight;

                    }
                }
            }
            // The vertical extension is added once, after all lines.
            calcSize.y += _contentExtends.y;
            return calcSize;
        }

        /// <summary>
        /// Changes only the view: the background sprite, the scroller's view size and its vertical
        /// centre. Content layout and the stored content size are left as they are. It does nothing
        /// before the viewer has been built.
        /// </summary>
        public void Resize(Vector2 size)
        {
            if (sprite != null && scrollingHelper != null) 
                {
                _viewSize = size;
                sprite.Size = size * 10;
                scrollingHelper.UpdateViewSize(_viewSize);
                Vector3 pos = scrollingHelper.transform.localPosition;
                pos.y = _viewSize.y * 0.5f;
                scrollingHelper.transform.localPosition = pos;
                }
        }

        /// <summary>
        /// Adjusts the spacing of a line. The first and last characters are copied unchanged.
        /// Inside the line, a non-breaking space before a digit becomes a normal space, a space
        /// after a digit becomes non-breaking, and Chinese punctuation gets a hair space after it.
        /// "5 In" becomes "5" + non-breaking space + "In", which keeps a verse number with its
        /// first word.
        /// </summary>
        public static string TypographTextProc(string t)
        {
            t = t.Trim();
            var len = t.Length;
            var sb = new StringBuilder(len);
            if (len > 0)
            {
                sb.Append(t[0]);
                for (var i = 1; i < len - 1; i++)
                {
                    if (t[i] == TextUtils.spaceNoBreake && Char.IsDigit(t[i + 1]))
                    {
                        sb.Append(TextUtils.spaceChar);
                    }
                    else if ((TextUtils.IsSuperscriptDigit(t[i - 1]) || Char.IsDigit(t[i - 1])) && TextUtils.IsSpaceMark(t[i]))
                    {
                        sb.Append(TextUtils.spaceNoBreake);
                    }
                    else if (TextUtils.IsChinesePunctuation(t[i]))
                    {
                        sb.Append(t[i]).Append(TextUtils.spaceHair);
                    }
                    else sb.Append(t[i]);
                }
                sb.Append(t[len - 1]);
            }
            var result = sb.ToString();
            var regexP = string.Empty;
            // For the "ru" and "ua" language settings, a listed short word that follows a non-word
            // character or the line start, and is followed by a plain space, gets that space
            // replaced by a non-breaking one. The short word then wraps together with the next
            // word.
            switch (Common.Settings.Language)
            {
                case "ru":
                    regexP = @"(\W|^)(а|без|безо|в|во|вне|да|для|до|ее|её|ещё|еще|и|или|из|изо|или|их|за|к|как|ко|меж|между|на|над|надо|не|ни|но|о|об|обо|от|ото|перед|передо|по|под|подо|пред|предо|при|про|около|с|сквозь|со|то|там|у|уж|что|через|я)\u0020";
                    break;
                case "ua":
                    regexP = @"(\W|^)(а|без|в|від|во|вне|да|для|до|ее|и|i|или|из|изо|или|их|з|за|к|как|ко|коло|край|крім|між|місто|на|не|ни|ніж|но|о|об|обо|от|ото|по|під|при|про|с|со|то|та|там|те|ті|у|уж|що|як|ці|це|через)\u0020";
                    break;
            }
            if (regexP != string.Empty)
                result = Regex.Replace(result, regexP, delegate (Match m)
                             {
                                 // Captures[0] is the whole match. The trailing plain space is
                                 // trimmed and replaced by a non-breaking space.
                                 return $"{m.Captures[0].Value.TrimEnd(' ')}{TextUtils.spaceNoBreake.ToString()}";
                             }, RegexOptions.IgnoreCase);

            // A right single quotation mark between two word characters is replaced by the
            // modifier-letter apostrophe, so it is treated as part of the word.
            regexP = $@"\w{TextUtils.quotationRightSinglePaw.ToString()}\w";
            result = Regex.Replace(result, regexP, delegate (Match m)
                                    {
                                        return m.Captures[0].Value.Replace(TextUtils.quotationRightSinglePaw, TextUtils.apostropheModLetter);
                                    });
            return result.ToString();
        }

        /// <summary>
        /// Per-frame driver for scrolling, taps, long-press and drag marking, and double-clicks.
        /// Scrolling pauses while marking, so a drag selects text instead of scrolling. It returns
        /// didScrolling, which keeps its last value on frames where scrolling is not updated.
        /// </summary>
        public bool UpdateTextViewer()
        {
            if (enableScrolling && scrollingHelper != null && !doMarking) 
                {
                    didScrolling = scrollingHelper.UpdateScrolling();
                    // A scroll during this frame cancels a pending long-press.
                    tapOnParagraph = tapOnParagraph && !didScrolling;

                    if ((_flags & Flag.HideSlider) == Flag.HideSlider) scrollingHelper.ShowSlider = false;
                    else scrollingHelper.ShowSlider = true;
                }

            if (InputS.GetMouseButtonDown(0))
            {
                // Moves the paragraphs to the UI layer for this single raycast, because
                // Physics2D.Raycast skips Ignore Raycast by default. The layer is restored before
                // the frame's raycast work ends.
                var hackLayerForContentItems = LayerMask.NameToLayer("UI");
                paragraphsList.ForEach(p => p.obj.layer = hackLayerForContentItems);
                var cm = mainCamera.ScreenToWorldPoint(InputS.mousePosition);
                // A zero direction makes this a test of the point under the cursor.
                RaycastHit2D hit2d = Physics2D.Raycast(cm, Vector2.zero);
                if (hit2d.collider != null && hit2d.collider.name.Contains("contentItem"))
                {
                    // If nothing matches, Find returns a default Paragraph whose words are null,
                    // and the branches below then do nothing.
                    paragraphToMark = paragraphsList.Find(n => n.obj == hit2d.collider.gameObject);
                    // Spine tap: plays the onTap animation once on track 1, and the Complete
                    // handler returns it to the looping idle animation. Falls back to
                    // AnimationName when either name is empty.
                    if (paragraphToMark.type == ParagraphType.Spine && _spineAnimationNames.Count > 0)
                    {
                        SkeletonAnimation sa = paragraphToMark.obj.GetComponent<SkeletonAnimation>();
                        var an = _spineAnimationNames.Find(item => item.spineName == hit2d.collider.name);
                        sa.state.ClearTracks();
                        sa.state.SetAnimation(1, !string.IsNullOrEmpty(an.onTap) ? an.onTap : sa.AnimationName, false);
                        sa.AnimationState.Complete += (a) =>
                        {
                            sa.state.ClearTracks();
                            sa.state.SetAnimation(1, !string.IsNullOrEmpty(an.onIdle) ? an.onIdle : sa.AnimationName, true);
                        };
                    }
                    else if (paragraphToMark.words != null && !_flags.HasFlag(Flag.DisableSelection)) {
                        Vector2 pos = cm;
                        // Moves the world point into the paragraph's layout coordinates by
                        // removing the scroll offset, the viewer's position and half the view
                        // height.
                        pos.y += -scrollingHelper.Position.y - _tr.position.y - _viewSize.y / 2;
                        for (int i = 0; i < paragraphToMark.words.Count; i++)
                        {
                            foreach (var b in paragraphToMark.words[i].boundsList)
                            {
                                if (b.Contains(pos))
                                {
                                    tapOnParagraph = true;
                                    tapTime = 0;
                                    isSelect = !paragraphToMark.words[i].selected;
                                    markFrom = i;
                                    markTo = -1;
                                    // This break leaves only the bounds loop, so later words are
                                    // still tested.
                                    break;
                                }
                            }
                        }
                    }
                }
                int hackLayerForContentItems_Backup = LayerMask.NameToLayer("Ignore Raycast");
                foreach (var p in paragraphsList) { p.obj.layer = hackLayerForContentItems_Backup; }
            }

            else if (InputS.GetMouseButton(0))
            {
                if (tapOnParagraph && !_flags.HasFlag(Flag.DisableSelection))
                {
                    tapTime += Time.deltaTime;
                    // After 0.55 s of holding a word without scrolling, marking starts.
                    if (tapTime > markSensetivityTime)
                    {
                        doMarking = true;
                    }
                }
            }
            
            else if (InputS.GetMouseButtonUp(0))
            {
                // On release, the preview range is committed to the persistent selection, but only
                // if the drag reached a word.
                if (doMarking && markTo >= 0)
                {
                    SelectWords(markFrom, markTo, false);
                }
                doMarking = false;
                tapOnParagraph = false;
            }

            if (InputS.DoubleClick(0) && !_flags.HasFlag(Flag.DisableSelection))
            {
                // With SelectVerses, a double-click selects the whole verse that contains the last
                // tapped word. Otherwise it starts drag-marking at once.
                if (_flags.HasFlag(Flag.SelectVerses) && paragraphToMark.verses != null)
                {
                    foreach (var verse in paragraphToMark.verses)
                    {
                        if (verse.startIdx <= markFrom && verse.endIdx >= markFrom)
                        {
                            SelectWords(verse.startIdx, verse.endIdx, false);
                        }
                    }
                }
                else
                {
                    doMarking = true;
                }
            }
            
            // While marking, finds the word under the pointer and shows a preview of
            // markFrom..markTo. SelectWords is called only when the target word changes.
            if (doMarking && paragraphToMark.words != null )
            {
                Vector2 pos = mainCamera.ScreenToWorldPoint(InputS.mousePosition);
                pos.y += -scrollingHelper.Position.y - _tr.position.y - _viewSize.y / 2;
                for (int i = 0; i < paragraphToMark.words.Count; i++)
                {
                    foreach (var b in paragraphToMark.words[i].boundsList)
                    {
                        if (b.Contains(pos))
                        {
                            if (markTo == i) break;
                            markTo = i;
                            SelectWords(markFrom, markTo);
                            break;
                        }
                    }
                }
            }

            return didScrolling;
        }

        /// <summary>
        /// Public entry point. Sets the target paragraph first. tmp defaults to false here, while
        /// the private overload defaults to true.
        /// </summary>
        public void SelectWords(Paragraph p, int from, int to, bool tmp = false, Color c = new Color())
        {
            paragraphToMark = p;
            SelectWords(from, to, tmp, c);
        }

        /// <summary>
        /// Returns without doing anything if either index is outside the word list. For a preview,
        /// tmpSel is first reset from selected. The range is then treated as inclusive in either
        /// order (5 to 2 covers words 2 to 5) and set to isSelect. Finally the marks are redrawn.
        /// </summary>
        void SelectWords(int from, int to, bool tmp = true, Color c = new Color())
        {
            if (paragraphToMark.words == null || from < 0 || to < 0 || 
                from >= paragraphToMark.words.Count || to >= paragraphToMark.words.Count) 
                return;

            // Colour priority: the argument, then MarkColor, then defColor.
            markColor = (c != new Color()) ? c : (definedMarkColor != new Color()) ? definedMarkColor : defColor;
            int min = Mathf.Min(from, to); int max = Mathf.Max(from, to);
            if (tmp)
            {
                for (int i = 0; i < paragraphToMark.words.Count; i++)
                {
                    ParagraphWord w = paragraphToMark.words[i];
                    if (isSelect) { w.tmpSel = w.selected ? true : false; }
                    else { w.tmpSel = w.selected ? true : false; }
                    paragraphToMark.words[i] = w;
                }
            }
            for (int i = min; i < max + 1; i++)
            {
                ParagraphWord w = paragraphToMark.words[i];
                if (tmp) {
                    if (!isSelect && w.tmpSel) { w.tmpSel = false; }
                    else if (isSelect && !w.tmpSel) { w.tmpSel = true; }
                }
                else { 
                    if (!isSelect && w.selected) { w.selected = false; }
                    else if (isSelect && !w.selected) { w.selected = true; }
                }
                paragraphToMark.words[i] = w;
            }
            UpdateMarks(tmp);
        }

        /// <summary>
        /// With tmp true only preview flags are cleared and committed selections survive. The mark
        /// sprites are destroyed either way.
        /// </summary>
        public void ClearParapgraphSelection(Paragraph p, bool tmp = false)
        {
            for (int i = 0; i < p.words.Count; i++)
            {
                ParagraphWord w = p.words[i];
                w.tmpSel = false;
                if (!tmp) w.selected = false;
                p.words[i] = w;
            }
            ClearParapgraphMarks(p);
        }

        public void ClearParapgraphMarks(Paragraph p)
        {
            // The list is shared with the paragraphsList entry, so clearing it here clears it
            // there too.
            foreach (Mark m in p.markSelections) { if (m.markSprite != null) Destroy(m.markSprite.gameObject); }
            p.markSelections.Clear();
        }

        /// <summary>
        /// Rebuilds the highlights from the words' flags. Consecutive selected single-line words on
        /// the same line become one mark. A line change or an unselected word ends the run. A
        /// wrapped word gets one sprite per line part. For selected words 3 and 4 on one line and
        /// word 5 on the next, the marks are 3–4 and 5–5.
        /// </summary>
        void UpdateMarks(bool tmp = true)
        {
            int fromIdx = 0, toIdx = 0;
            bool startSelecion = false;
            Bounds currBounds = new Bounds();
            // With MultiSearch, earlier marks are kept, so several search ranges can stay
            // highlighted together.
            if (!_flags.HasFlag(Flag.MultiSearch)) 
                ClearParapgraphMarks(paragraphToMark);
            for (int i = 0; i < paragraphToMark.words.Count; i++)
            {
                ParagraphWord w = paragraphToMark.words[i];
                bool isSelected = tmp ? w.tmpSel : w.selected;
                if (isSelected)
                {
                    if (w.boundsList.Count > 1)
                    {
                        foreach (var b in w.boundsList)
                        {
                            Mark m = new Mark();
                            m.startIdx = i;
                            m.endIdx = i;
                            m.markSprite = CreateMark(paragraphToMark.obj.transform, b);
                            paragraphToMark.markSelections.Add(m);
                        }
                    }
                    else if (!startSelecion) 
                        { 
                        startSelecion = true;
                        fromIdx = toIdx = i; 
                        currBounds = w.boundsList[0];
                        }
                    else if (currBounds.center.y == w.boundsList[0].center.y  )
                    {
                        toIdx = i;
                    }
                    else 
                    {
                        AddMark(fromIdx, toIdx);
                        fromIdx = toIdx = i;
                        currBounds = w.boundsList[0];
                    }
                }
                else if (startSelecion)
                {
                    AddMark(fromIdx, toIdx);
                    startSelecion = false;
                }
            }
            // Adds the run that is still open at the end of the paragraph.
            if (startSelecion == true) { AddMark(fromIdx, toIdx); startSelecion = false; }
        }

        void AddMark(int from, int to)
        {
            Mark m = new Mark();
            m.startIdx = Mathf.Min(from, to);
            m.endIdx = Mathf.Max(from, to);
            int sIdx = paragraphToMark.words[from].startIdx;
            // With WithSpaces, the mark also covers the character after the last word.
            int eIdx = paragraphToMark.words[to].endIdx + (_flags.HasFlag(Flag.WithSpaces) ? 1 : 0);
            m.markSprite = CreateMark(paragraphToMark, sIdx, eIdx);
            paragraphToMark.markSelections.Add(m);
        }

        SunSprite CreateMark(Paragraph p, int from, int to)
        {
            ISunText t = p.obj.GetComponent<ISunText>();
            Bounds wb = t.GetPhraseBounds(from, to);
            return CreateMark(t.transf, wb);
        }

        /// <summary>
        /// The sprite is 1.35 times the text height, 0.3 padding wider than the text, and at z -0.1
        /// (the text is at -0.5). It is parented next to the paragraph and shifted by the
        /// paragraph's local x.
        /// </summary>
        SunSprite CreateMark(Transform pTrfm, Bounds wb)
        {
            const float markHightMultiplyer = 1.35f;
            const float markWithMultiplyer = 0.3f;
            float xPos = pTrfm.localPosition.x + wb.center.x;
            float yPos = wb.center.y;
            Vector3 markSize = wb.size;
            markSize.y *= markHightMultiplyer;
            markSize.x += markWithMultiplyer * padding;
            SunSprite sp = SunSprite.CreateSpriteFromAtlas("mark", pTrfm.parent, markSize,
                                                    "ButtonIconsAtlas", "circleR40",
                                                    false, false, 0.5f, 0.2f, TaskUtils.Anchor.MiddleCenter, false);
            sp.Color = markColor;
            sp.transform.localPosition = new Vector3(xPos, yPos, -0.1f);
            return sp;
        }

        public string MissingWords { get { return missingWords; } }

        /// <summary>
        /// Finds a passage and highlights it. Patterns shorter than 5 characters are rejected.
        /// Every selection is cleared. Each line of the pattern has its numbers removed and is
        /// reduced to letters, accents, separators and inner hyphens. The line is then matched word
        /// by word as character positions in order, and the matches become Find ranges.
        /// </summary>
        public bool Search(string search, bool highlight = true)
        {
            try
            {
                var len = search.Length;
                if (len < 5)
                {
                    Debug.Log("Search: pattern: '" + search + "' is too short");
                    return false;
                }

                foreach (var p in paragraphsList) ClearParapgraphSelection(p, tmp: false);

                string[] searchInWords = search.Split(new[] { TextUtils.spaceNewLine }, StringSplitOptions.RemoveEmptyEntries);
                List<Find> founds = new List<Find>();
                missingWords = string.Empty;

                foreach (var s0 in searchInWords)
                {
                    string s = TypographTextProc(s0);
                    // Removes digits and references such as "3:16" or "12-14", so "John 3:16"
                    // becomes "John ".
                    foreach (Match m in Regex.Matches(s, @"\d*(:|‐|-)?\d+"))
                        s = s.Replace(m.Value, string.Empty);

                    s = Regex.Replace(s, $@"^(\{TextUtils.ellipsisHorizontal.ToString()})", "");

                    len = s.Length;
                    if (len != 0)
                    {
                        var sb = new StringBuilder(len);
                        if (Char.IsLetter(s[0]) || TextUtils.IsAccent(s[0]) || TextUtils.IsHyphenDashMark(s[0]))
                        {
                            sb.Append(s[0]);
                        }
                        for (var i = 1; i < len - 1; i++)
                        {
                            if (Char.IsLetter(s[i]) || Char.IsSeparator(s[i]) || TextUtils.IsAccent(s[i]))
                            {
                                sb.Append(s[i]);
                            }
                            // A hyphen or dash is kept only between two non-separators, as inside
                            // a compound word.
                            if (!Char.IsSeparator(s[i - 1]) && !Char.IsSeparator(s[i + 1]) && TextUtils.IsHyphenDashMark(s[i]))
                            {
                                sb.Append(s[i]);
                            }
                        }
                        if (Char.IsLetter(s[len - 1]) || TextUtils.IsAccent(s[len - 1]) || TextUtils.IsHyphenDashMark(s[len - 1]))
                        {
                            sb.Append(s[len - 1]);
                        }
                        var words = sb.ToString().Split(new[] { TextUtils.spaceChar, TextUtils.spaceNoBreake, TextUtils.spaceHair }, StringSplitOptions.RemoveEmptyEntries);

                        var idxS = -1; // idx of paragraphsList
                        var wordIdx = 0;
                        do
                        {
                            idxS = GetParagraphWithString(s);
                            if (idxS < 0)
                            {
                                // If no paragraph contains the phrase, it is cut at the first
                                // space after its midpoint, or at the midpoint itself. For 40
                                // characters with a space at 23, the first 23 characters are kept.
                                // This repeats while the phrase is longer than 9 characters.
                                var ss = s.IndexOf(TextUtils.spaceChar, s.Length / 2);
                                s = s.Substring(0, ss > 0 ? ss : s.Length / 2);
                            }
                            else wordIdx = SearchWordIdx(s.Trim(), idxS);
                        } while (idxS < 0 && s.Length > 9);

                        // When no paragraph is found, word matching starts from the first
                        // paragraph.
                        if (idxS < 0) idxS = 0;
                        Find fWord = new Find();
                        fWord.from = -1;
                        var nextWordIdx = -1;
                        for (var i = 0; i < words.Length; i++)
                        {
                            var prevIdxS = idxS;
                            bool finded = false;
                            // Searching from the previous match's character index keeps the words
                            // in order within the paragraph.
                            wordIdx = SearchWordIdx(words[i], idxS, wordIdx);
                            if (wordIdx >= 0) { nextWordIdx = wordIdx; finded = true; }
                            else if (i < words.Length - 1)// 2 words cut...
                            {
                                wordIdx = SearchWordIdx(words[i + 1], idxS, nextWordIdx);
                                if (wordIdx > 0)
                                { 
                                    nextWordIdx = wordIdx; i++;
                                    finded = true;
                                }
                                else
                                {
                                    // The word is not in this paragraph, so later paragraphs are
                                    // searched. On success the range built so far is stored for
                                    // the previous paragraph, and a new range starts.
                                    idxS = GetParagraphWithString(words[i], idxS  + 1);
                                    if (idxS > prevIdxS)
                                    {
                                        finded = true;
                                        if (fWord.from >= 0) { fWord.paragraphId = ParagraphsList[prevIdxS].id;
                                            founds.Add(fWord); }
                                        fWord = default;
                                        fWord.from = -1;
                                    }
                                }
                            }
                            // Turns the character index into the index of the word that contains
                            // it. The first word sets from and bounds that span the full view
                            // width on that word's line. Later words set to and move the bounds'
                            // lower edge down.
                            if (finded)
                            {
                                try
                                {
                                    foreach (var wl in ParagraphsList[idxS].words)
                                        if (wl.startIdx <= wordIdx && wl.endIdx >= wordIdx)
                                        {
                                            var n = ParagraphsList[idxS].words.FindIndex(x => x.startIdx <= wordIdx && x.endIdx >= wordIdx);
                                            if (fWord.from < 0)
                                            {
                                                fWord.from = n;
                                                fWord.to = n;
                                                fWord.bounds = new Bounds();
                                                fWord.bounds.SetMinMax(new Vector3(-_viewSize.x / 2, wl.boundsList[0].min.y, 0),
                                                                       new Vector3( _viewSize.x / 2, wl.boundsList[0].max.y, 0));
                                                break;
                                            }
                                            else { fWord.to = n;
                                                fWord.bounds.SetMinMax(new Vector3(-_viewSize.x / 2, wl.boundsList[0].min.y, 0),
                                                                       fWord.bounds.max);
                                            }
                                            break;
                                        }
                                }
                                catch (ArgumentOutOfRangeException ex)
                                {
                                    Dbg.LogDevWarning("Search exception: pIdx=" + idxS + ", wIdx=" + wordIdx, ex.ToString(), "TextViewer", true);
                                }
                                continue;
                            }
                            // Words that could not be placed are recorded and count against the
                            // success threshold below.
                            missingWords += words[i] + ";";
                        }
                        if (fWord.from >= 0 && idxS >= 0) { fWord.paragraphId = ParagraphsList[idxS].id; founds.Add(fWord); }
                    }
                }

                // len now holds the length of the last cleaned pattern line. The search succeeds
                // if something was found and the missing words are shorter than half of that
                // length.
                if ((founds.Count > 0) && (missingWords.Length < 0.5f * len))
                {
                    var yPos = founds[0].bounds.center.y;
                    if (founds[0].bounds.size.y > 0.95f * _viewSize.y) yPos += founds[0].bounds.extents.y - _viewSize.y / 2 + padding;//extents: distance from the centre to the upper border
                    // Keeps the scroll target between the top and the content height minus half
                    // the view.
                    var pos = Mathf.Clamp(-yPos, 0, ContenSize.y - _viewSize.y / 2);
                    ScrollPosition = pos - _viewSize.y / 2;
                    if (highlight)
                        foreach (var a in founds)
                        {
                            var p = ParagraphsList.Find(x => x.id == a.paragraphId);
                            // Search highlights use the preview flags.
                            SelectWords(p, a.from, a.to, true);
                        }
                    return true;
                }
                return false;
            }
            catch (ArgumentOutOfRangeException ex)
            {
                Dbg.LogDevWarning("Search exception", ex.ToString(), "TextViewer", true);
                return false;
            }
        }

        /// <summary>
        /// Returns the case-insensitive character index of word in the paragraph's text, starting
        /// the search at startIdx. With a negative pIdx it first looks up the first paragraph
        /// containing the word. Returns -1 if nothing is found.
        /// </summary>
        int SearchWordIdx(string word, int pIdx, int startIdx = 0)
        {
            if (pIdx < 0) { pIdx = GetParagraphWithString(word, 0); }
            if (pIdx < 0) return -1;
            string paragraphText = paragraphsList[pIdx].obj.GetComponent<ISunText>().text;
            startIdx = Mathf.Clamp(startIdx, 0, paragraphText.Length - 1);
            return paragraphText.IndexOf(word, startIdx, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the first Text paragraph from startFromIdx onward whose text contains s,
        /// ignoring case, or -1.
        /// </summary>
        int GetParagraphWithString(string s, int startFromIdx = 0)
        {
            for (int i = startFromIdx; i < paragraphsList.Count; i++)
            {
                if ((paragraphsList[i].type == ParagraphType.Text) && 
                    (paragraphsList[i].obj.GetComponent<ISunText>().text.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0)) return i; }
            return -1;
        }
        
        /// <summary>
        /// Call every frame. A teacher pushes the current top word once a scroll has ended, and not
        /// while an earlier push is still in flight. Other users poll once per second and animate
        /// to the word they receive. A result of (0,0) is treated as "no position".
        /// </summary>
        public void SyncDBScrollPos()
        {
            if (User.IsTeacher && prevScrolling && !IsScrolling && CyvibexController._LessonScene != null && CyvibexController._LessonScene.lesson != null && !isPosUpdating)
                UpdateDBScrollPos();
            if (!User.IsTeacher)
            {
                scrollPosSyncTimer -= Time.deltaTime;
                if (scrollPosSyncTimer <= 0f)
                {
                    scrollPosSyncTimer = scrollPosSyncInterval;
                    DBUtils.GetBiblePanelScrollPos(CyvibexController._LessonScene.lesson.number, (res) =>
                    {
                        var pIdx = res.Item1;
                        var wIdx = res.Item2;
                        if (pIdx > 0 || wIdx > 0)
                        {
                            float yPos = ParagraphsList[pIdx].words[wIdx].boundsList[0].max.y;
                            // Limits the target so the view does not scroll past the bottom of the
                            // content.
                            if (yPos < -ContenSize.y + ViewSize.y) yPos = -ContenSize.y + ViewSize.y;
                            ScrollPosition = -yPos - 2 * padding;
                        }
                        scrollPosSyncTimer = scrollPosSyncInterval;
                    });
                }
            }
            prevScrolling = IsScrolling;
        }
        /// <summary>
        /// Finds the word whose top edge is nearest the view's top. Content y is negative going
        /// down and ScrollPosition is positive, so the distance is |max.y + ScrollPosition|. The
        /// position is sent only when it changes, and isPosUpdating blocks further pushes until the
        /// callback runs.
        /// </summary>
        private void UpdateDBScrollPos()
        {
            float yDist = 9999;
            int pIdx = 0;
            int wIdx = 0;
            for (int p = 0; p < ParagraphsList.Count; p++)
            {
                for (int w = 0; w < ParagraphsList[p].words.Count; w++)
                {
                    foreach (Bounds b in ParagraphsList[p].words[w].boundsList)
                    {
                        float dY = Mathf.Abs(b.max.y + ScrollPosition);
                        if (dY < yDist)
                        {
                            yDist = dY;
                            pIdx = p;
                            wIdx = w;
                        }
                    }
                }
            }
            if ((pIdx != curParagraph) || (wIdx != curWord))
            {
                isPosUpdating = true;
                DBUtils.UpdateBiblePanelScrollPos(CyvibexController._LessonScene.lesson.number, pIdx, wIdx, () => { isPosUpdating = false; });
                curParagraph = pIdx;
                curWord = wIdx;
            }
        }
        
        #endregion PUBLIC METHODS

        #region PRIVATE STRUCTS
        /// <summary>
        /// One matched range: the paragraph id, an inclusive range of word indices, and view-wide
        /// bounds that Search uses to choose the scroll position.
        /// </summary>
        struct Find
        {
            public int paragraphId;
            public int from;
            public int to;
            public Bounds bounds;
        }
        #endregion PRIVATE STRCUTS
    }
}
