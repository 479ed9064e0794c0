/*
 * Implements a text input field on a nine-sliced frame sprite, with a text mesh, a box collider,
 * an optional vertical scroll helper and a cursor that is either a pen prefab or a blinking
 * sprite. CreateNewObj or CreateInputField builds the field, and the owner must call
 * UpdateInputText every frame. That method reads pending text either from the touch screen
 * keyboard or from Input.inputString, handles taps, commits the pending string to allText1 within
 * CharCountMax, and then clears it. The Text setter renders allText1, or the placeholder, or
 * asterisks, and SetCursorStatus re-renders the text, scrolls to its bottom and moves the cursor.
 * Clicks reach Select through OnMouseUpAsButton, and closing the keyboard, CloseKeyb or Pause
 * leads to UnSelect.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using DG.Tweening;
using Cyvibex.Utils;
using Cyvibex.L10n;
using Cyvibex.Handlers;
using Cyvibex.TaskScripts.Common;

public class SunInputText : CyvibexController
{
    /// <summary>
    /// Bit flags that are combined with OR; ChatDefault is 1|2|4 = 7. Multiline keeps line breaks
    /// and adds the scroll helper. DisableScrolling stops per-frame scroll updates. Insert allows
    /// tap-to-place cursor and is stripped when the touch keyboard is used. OutsideTap closes the
    /// keyboard on a tap elsewhere. Password renders asterisks.
    /// </summary>
    [Flags]
    public enum Flag
    {
        None = 0,
        Multiline = 1 << 0,
        DisableScrolling = 1 << 1,
        Insert = 1 << 2,
        ChatDefault = Multiline | DisableScrolling | Insert,
        OutsideTap = 1 << 3,
        Password = 1 << 4,
    }
    public Flag Flags { get { return _flags; } set { _flags = value; } }
    private Flag _flags;

    private UnityEngine.Color _textColor = ColorUtils.cyvibexColors[CyvibexColors.TextDefault];
    private UnityEngine.Color _bgColor = ColorUtils.cyvibexColors[CyvibexColors.InputTextDefaultBack];
    private Color _bgSelectedColor = ColorUtils.HexToColor("D6D6D6");

    private Color inputAreaBGColor;

    private Vector2 _size, _defaultSize;
    private ISunText allTextMesh;

    /// <summary>
    /// Committed text returned by Text. UpdateInputText replaces it only when a pending change
    /// passes its checks, and the Text setter also writes it.
    /// </summary>
    private string allText1 = "";
    /// <summary>
    /// Default limit; CreatePrefab replaces it for single-line fields with the number of "j" glyphs
    /// that fit the width.
    /// </summary>
    private int charCountMax = 5000;
    private float windowScrollAreaHeightDefault, windowScrollAreaHeight;
    private ScrollingHelper scrollingHelper;

    /// <summary>
    /// Result of the scroll helper's update this frame; while true, taps are ignored and clicks do
    /// not select the field.
    /// </summary>
    private bool is_scrolling = false;
    private bool _isSelected = false;
    private BoxCollider bcoll;

    private SunSprite cursor;
    private Tweener cursorBlink;  // DOTween.To or Tweener -- includes DOFade or DOMove 

    private bool isDebug;

    private string _dummyText;

    /// <summary>
    /// Makes the keyboard-closed callback fire once per close; it is cleared again once an opening
    /// keyboard reaches a stable position.
    /// </summary>
    private bool isStartMoveAnim = false;
    /// <summary>
    /// True from ShowKeybord until the keyboard reports a stable position, after which allText1 is
    /// copied into the keyboard.
    /// </summary>
    private bool isOpeningKeyb = false;
    private float openKeybStartedTime = 0f;
    private string cursorObjName = "cursor";
    private GameObject cursorObj;
    /// <summary>
    /// Bottom edge of the field in the parent's space (pos.y - size.y); it is reported through
    /// OnKeybStatus whenever the keyboard closes.
    /// </summary>
    private float bottomYposDef;
    /// <summary>
    /// Text height at the previous SetCursorStatus call; a difference triggers a scroll content
    /// resize and an immediate cursor move.
    /// </summary>
    private float lastHeightOfAllText;
    private bool _isPen;
    private Vector3 cursorIdelPos;

    public string scrollAreaName = "scrollArea";

    private string inputStr = string.Empty;
    /// <summary>
    /// Text proposed this frame, cleared at the end of every UpdateInputText. The value "\0" marks
    /// a backspace that leaves nothing.
    /// </summary>
    private string newTextStr = "";
    /// <summary>
    /// Index of the character the cursor sits after. -1 makes typed text append and makes
    /// SetCursorStatus treat the cursor as at the end.
    /// </summary>
    private int cursorPosIdx = -1;
    private float cursorMoveDur = 0.1f;
    private Tweener cursorMoveTw;
    private bool dbg_vis = false;
    private bool dbg_st_op = false;

    /// <summary>
    /// Set when the pending text is not longer than the committed text; a backspace bypasses the
    /// CharCountMax check.
    /// </summary>
    private bool backspace = false;
    private bool _pause = false;
    private Vector3 posMouse;
    /// <summary>
    /// Set on press and required on release, so that only a press-then-release pair counts as a
    /// tap.
    /// </summary>
    private bool bMouseD;
    /// <summary>
    /// Set on every handled release and consumed by the Insert cursor placement once no text is
    /// pending.
    /// </summary>
    private bool hitToInput;
    private Vector2 worldPoint;
    private System.Action OnAnimStart;
    private System.Action OnAnimNext;
    /// <summary>
    /// Edge flag so OnKeyboardCloseEvent runs once per close. While it is true, UpdateInputText
    /// commits no text; ShowKeybord sets it when the keyboard opens.
    /// </summary>
    private bool isKeyboardClosed = false;
    private System.Action<float, bool> OnKeybStatus;
    private System.Action<float> OnTextHeightChange;
    private System.Action OnOutsideTap;
    public bool selectEffect = false;

    /// <summary>
    /// Points at the most recently created field, because CreateNewObj overwrites it each time.
    /// </summary>
    private static SunInputText instance;
    private int id;
    private System.Action<int> OnSelect;

    /// <summary>
    /// _textColor keeps the given alpha, but the mesh gets alpha 1 when selected and 0.3 otherwise.
    /// Because default(Color) is transparent black, that colour cannot be passed as bg or
    /// bgSelected. This needs allTextMesh, so call it only after creation.
    /// </summary>
    public void SetColorScheme(Color text, Color bg = default(Color), Color bgSelected = default(Color))
    {
        _textColor = text;
        text.a = IsSelected ? 1 : 0.3f;
        allTextMesh.color = text;

        if (cursor != null)
        {
            cursor.Color = _textColor;
        }

        if (bgSelected != default(Color))
        {
            _bgSelectedColor = bgSelected;
        }

        if (bg != default(Color))
        {
            _bgColor = bg;
            gameObject.GetComponent<tk2dSlicedSprite>().color = IsSelected ? _bgSelectedColor : _bgColor;
        }
    }

    /// <summary>
    /// Assigning Text to itself reruns the setter, so an empty field shows the new placeholder at
    /// once.
    /// </summary>
    public string DummyText
    {
        set
        {
            _dummyText = value;
            Text = Text;
        }
    }

    /// <summary>
    /// Setting true deselects a selected field. While paused, UpdateInputText stops after the
    /// scroll update and clicks are ignored.
    /// </summary>
    public bool Pause
    {
        get
        {
            return _pause;
        }
        set
        {
            if (value)
            {
                if (IsSelected)
                {
                    UnSelect();
                }
            }
            _pause = value;
        }
    }

    public static bool IsInstance
    {
        get { return instance != null; }
    }

    /// <summary>
    /// Always adds DisableScrolling and OutsideTap; for example, addFlags = Multiline gives 1|2|8 =
    /// 11. The order matters: SetCursorIdlePos needs the cursor made by CreateNewObj, and DummyText
    /// replaces the localized default placeholder. The field uses a sprite cursor (pen = false) and
    /// a highlighted background when selected.
    /// </summary>
    public static SunInputText CreateInputField(
        float yPos,
        Vector2 Size,
        int id,
        Transform parentTrf,
        float inputFontSize,

        string dummyText = "",
        Flag addFlags = Flag.None,
        Action<int> OnInputSelect = null,
        Action<float, bool> OnKeybStatus = null
    )
    {
        Color textColor = ColorUtils.cyvibexColors[CyvibexColors.TextDefault];
        Color bgColor = ColorUtils.cyvibexColors[CyvibexColors.WhiteTransp];
        Color bgSelectedColor = ColorUtils.cyvibexColors[CyvibexColors.White] * new Vector4(1f, 1f, 1f, 0.8f);

        Flag flags = Flag.DisableScrolling | Flag.OutsideTap;
        flags |= addFlags;

        SunInputText sit = CreateNewObj("InputField", parentTrf, Size, new Vector3(0f, yPos, -padding * 0.1f), TextAnchor.UpperLeft, false, inputFontSize, flags);
        sit.Id = id;

        sit.SubscribeOnSelect(OnInputSelect);
        sit.SubscribeOnKeybStatusEvent(OnKeybStatus);
        sit.SetCursorIdlePos(Vector3.zero);
        sit.DummyText = dummyText;
        sit.SetColorScheme(textColor, bgColor, bgSelectedColor);

        sit.selectEffect = true;

        return sit;
    }

    public static SunInputText CreateNewObj(string name, Transform parentTrf, Vector2 size, Vector3 pos, TextAnchor textAlignment = TextAnchor.UpperLeft, bool pen = true, float fontSize = 40f, Flag flags = Flag.Multiline)
    {
        // The frame sprite is anchored UpperCenter, so the field hangs down from pos; this is why
        // the collider centre is set at -size.y / 2.
        GameObject goTopParent = TaskUtils.CreateArea((GameObject)Resources.Load("Prefabs/Collections/FrameCollection"), "scrollArea", parentTrf.gameObject, pos.y, size, Color.clear);
        tk2dSlicedSprite ss = goTopParent.GetComponent<tk2dSlicedSprite>();
        ss.SetSprite("primitiv_9s");
        ss.anchor = tk2dBaseSprite.Anchor.UpperCenter;

        ss.borderRight = ss.borderTop = ss.borderLeft = ss.borderBottom = 0.125f;
        ss.Build();

        // Every call replaces the static instance.
        instance = goTopParent.AddComponent<SunInputText>();
        if (!String.IsNullOrEmpty(name)) instance.scrollAreaName = name;
        // Taps are recognised by comparing the hit collider's name with scrollAreaName, so the
        // object is renamed to match.
        goTopParent.name = instance.scrollAreaName;
        instance._dummyText = Localization.Translate("InputDummyText");
        instance.bcoll = goTopParent.AddComponent<BoxCollider>();
        instance.bcoll.size = size;
        instance.bcoll.center = new Vector3(0, -size.y * 0.5f);

        // With the touch keyboard, tap-to-place is disabled by clearing Insert.
        if (CyvibexController.IsTouchScreenKeyboardShouldBeUsed)
            flags &= ~Flag.Insert;

        instance.CreatePrefab(size, pos, textAlignment, pen, fontSize, flags);
        return instance;
    }

    /// <summary>
    /// Builds the text mesh, the optional scroll helper and the cursor; the placeholder starts at
    /// 0.3 alpha. The text container is padding / 2 narrower than the frame.
    /// </summary>
    private void CreatePrefab(Vector2 size, Vector3 pos, TextAnchor textAlignment, bool pen, float fontSize, Flag flags)
    {
        this.gameObject.GetComponent<tk2dSlicedSprite>().color = _bgColor;

        _size = _defaultSize = size;
        _flags = flags;

        this.allTextMesh = UTextCreate.CreateUiTextGO(this.gameObject, "prefTextMesh");
        Color textColor = _textColor;
        textColor.a = 0.3f;
        this.allTextMesh.color = textColor;
        this.allTextMesh.FontSize(fontSize);
        this.allTextMesh.alignment = textAlignment;
        this.allTextMesh.text = _dummyText;
        this.allTextMesh.Pivot = new Vector2(0.5f, 1f);
        this.allTextMesh.TextContainerSize = new Vector2(_size.x - padding / 2f, _size.y);

        // For a single line the limit is the container width over the width of "j"; for example,
        // 400 / 20 gives CharCountMax = 20.
        if (!_flags.HasFlag(Flag.Multiline))
        {
            allTextMesh.lineSpacing = 2;
            var pref = allTextMesh.GetPreferredValues("j");
            var letterWidth = pref.x;
            CharCountMax = (int)(allTextMesh.TextContainerSize.x / letterWidth);
        }
        windowScrollAreaHeightDefault = this.Size.y;
        windowScrollAreaHeight = windowScrollAreaHeightDefault;
        this.transform.localPosition = pos;

        this.bottomYposDef = pos.y - size.y;


        // Only multiline fields get a scroll helper. Without it, InitScrollPos cannot be used and
        // SetCursorStatus skips scrolling.
        if (_flags.HasFlag(Flag.Multiline))
        {
            scrollingHelper = this.gameObject.AddComponent<ScrollingHelper>();
            scrollingHelper.SetScrollController(DirectionMode.Vertical,
                new Vector2(Size.x, windowScrollAreaHeight), true, true);
        }

        _isPen = pen;
        if (_isPen)
        {
            this.cursorObj = GameObject.Instantiate((GameObject)Resources.Load("Prefabs/tk2d_1/prefPen"), transform, true);
            this.cursorObj.name = cursorObjName;
            this.cursorObj.transform.localPosition = new Vector3(0f, 0f, -2f);
        }
        else
        {
            // Temporarily renders "." to measure one glyph. The sprite cursor is 1.35 times that
            // glyph's height and half its width, and the placeholder is restored afterwards.
            this.allTextMesh.text = ".";
            Bounds phraseBounds = this.allTextMesh.GetPhraseBounds(0, 0);
            Vector2 bsize = phraseBounds.size;
            bsize.y *= 1.35f;
            bsize.x *= 0.5f; // for primitiv_9s

            this.cursor = SunSprite.CreateSpriteFromCollection(cursorObjName,
                                                               scrollingHelper != null ? scrollingHelper.ContentObject.transform : this.transform,
                                                               bsize,
                                                               "FrameCollection",
                                                               "primitiv_9s",
                                                               false,
                                                               false,
                                                               0f,
                                                               1f,
                                                               TaskUtils.Anchor.MiddleCenter);

            this.cursor.Color = _textColor;
            this.cursorObj = this.cursor.gameObject;
            this.allTextMesh.text = _dummyText;

            // Fades to 0 over 0.5 s and back, looping forever. The cursor stays hidden until
            // Select, at the left edge of the first glyph.
            cursorBlink = this.cursor.DoFade(0f, 0.5f).SetLoops(-1, LoopType.Yoyo);
            this.cursorObj.SetActive(false);
            this.cursorObj.transform.localPosition = new Vector3(phraseBounds.min.x, phraseBounds.center.y, -1f);
        }
    }

    /// <summary>
    /// Per-frame driver. It gathers pending input, processes a completed tap, commits or discards
    /// the pending text, and always clears newTextStr before returning, except on the Pause and
    /// missing-mesh early exits.
    /// </summary>
    public void UpdateInputText()
    {
        if (scrollingHelper != null && !_flags.HasFlag(Flag.DisableScrolling))
        {
            is_scrolling = scrollingHelper.UpdateScrolling();
        }

        // A pen cursor is pulled back to its idle position for as long as the content scrolls.
        if (is_scrolling && _isPen)
        {
            AnimCursorToIdlePos();
        }

        if (Pause)
            return;

        if (CyvibexController.IsTouchScreenKeyboardShouldBeUsed)
        {
            if (isOpeningKeyb)
            {
                // Once more than 4 s of real time have passed since ShowKeybord, the start time is
                // zeroed, so this only resets the timer; isOpeningKeyb is not changed here.
                float t = Time.realtimeSinceStartup - openKeybStartedTime;
                if (openKeybStartedTime > 0 && t > 4)
                {
                    openKeybStartedTime = 0f;
                }
            }

            // Closed keyboard: OnKeybStatus(bottomYposDef, true) fires once per close, guarded by
            // isStartMoveAnim. UnSelect fires once, guarded by isKeyboardClosed.
            if (TouchScreenKeyb.IsClose())
            {
                if (!isStartMoveAnim)
                {
                    isStartMoveAnim = true;

                    if (OnKeybStatus != null)
                    {
                        OnKeybStatus.Invoke(bottomYposDef, true);
                    }

                    if (isDebug)
                    {
                        dbg_st_op = dbg_vis = false;
                        LogConsoleLocal.Instance.AddLog("Keyb CLOSE... TouchScreenKeyb.Active = " + TouchScreenKeyb.Active);
                    }
                }
                if (!isKeyboardClosed)
                {
                    isKeyboardClosed = true;
                    OnKeyboardCloseEvent();
                }
            }
            else
            {
                // An open keyboard re-enables commits in the commit step below.
                isKeyboardClosed = false;

                if (isDebug && !dbg_st_op)
                {
                    dbg_st_op = true;
                    LogConsoleLocal.Instance.Color = Color.red;
                    LogConsoleLocal.Instance.AddLog("!!! START OPENING..");
                }

                if (TouchScreenKeyb.visible)
                {
                    if (isDebug && !dbg_vis)
                    {
                        dbg_vis = true;
                        LogConsoleLocal.Instance.AddLog("!!!! VISIBLE   isOpeningKeyb = " + isOpeningKeyb);
                    }

                    // While opening, nothing is reported until the keyboard position is stable.
                    // Then the top edge is reported with false, and the keyboard is seeded with
                    // the committed text.
                    if (isOpeningKeyb)
                    {
                        float posY_top;
                        bool isPosStable;
                        posY_top = TouchScreenKeyb.getPosY_top(out isPosStable);

                        if (isPosStable)
                        {
                            if (OnKeybStatus != null)
                            {
                                OnKeybStatus(posY_top, false);
                            }

                            isOpeningKeyb = false;
                            string debug011 = TouchScreenKeyb.setText(allText1);
                            if (isDebug)
                                LogConsoleLocal.Instance.AddLog("isPosStable  setText " + debug011);
                        }

                        isStartMoveAnim = false;
                    }
                    else if (TouchScreenKeyb.Active)
                    {
                        // After opening, the keyboard's string becomes the pending text, and any
                        // non-empty string plays the pen or toggle sound.
                        newTextStr = TouchScreenKeyb.getInputStr(allText1.Length);
                        if (newTextStr.Length > 0 && soundControl != null)
                        {
                            soundControl.PlayAudio(_isPen ? soundControl.penScratch : soundControl.toggling,
                                                   false,
                                                   AudioControlBase.AudioKind.Sound);
                        }
                    }
                }
            }
        }
        else
        {
            // Desktop path: carriage returns become newlines, so Enter behaves like a line break.
            inputStr = Input.inputString.Replace("\r", "\n");

            // parse inputStr on "{insert|backspace}"
            if (inputStr.Length > 0)
            {
                for (int i = 0; i < inputStr.Length; i++)
                {
                    char cc = inputStr[i];

                    if (cc != '\b')
                    {
                        if (cursorPosIdx >= 0 && cursorPosIdx < allText1.Length - 1)
                        {
                            newTextStr = allText1.Insert(cursorPosIdx + 1, inputStr);
                        }
                        else
                        {
                            newTextStr = allText1 + inputStr;
                        }

                        cursorPosIdx++;
                    }
                    else // cc == '\b'
                    {
                        // A backspace removes the character at cursorPosIdx when that index is in
                        // range, otherwise the last one; for example, "ab" with the cursor at 0
                        // gives "b" and -1. With one or no characters it yields the "\0" marker.
                        if (allText1.Length > 1)
                        {
                            if (cursorPosIdx >= 0 && cursorPosIdx < allText1.Length)
                            {
                                newTextStr = allText1.Remove(cursorPosIdx, 1);
                            }
                            else
                            {
                                newTextStr = allText1.Substring(0, allText1.Length - 1);
                            }

                            cursorPosIdx--;
                        }
                        else
                        {
                            newTextStr = "\0";
                        }
                    }
                }
                inputStr = string.Empty; // Clear Input
                // The sound plays once per frame that had input, not once per character.
                CyvibexController.soundControl.PlayNewAudioOnce(_isPen ? CyvibexController.soundControl.penScratch : CyvibexController.soundControl.toggling);
            }
        }

        if (Pause)
            return;

        posMouse = InputS.mousePosition;

        if (!is_scrolling)
        {
            // The press only records state. The tap is handled on release, and only if the ray
            // hits some collider within RayDistance after a press.
            if (Input.GetMouseButtonDown(0))
            {
                bMouseD = true;
                worldPoint = CyvibexController.mainCamera.ScreenToWorldPoint(posMouse);
            }
            else if (Input.GetMouseButtonUp(0) &&
                     Physics.Raycast(CyvibexController.mainCamera.ScreenPointToRay(posMouse), out RaycastHit hitInfo, CyvibexController.RayDistance) &&
                     bMouseD)
            {
                bMouseD = false;

                // A tap on the field or its cursor hides a shown DonePanel, but only while the
                // current lesson task is not paused.
                if (hitInfo.collider.name == scrollAreaName || 
                    hitInfo.collider.name == cursorObjName)
                {
                    if (isDebug)
                    {
                        LogConsoleLocal.Instance.Clear();
                        LogConsoleLocal.Instance.Color = Color.green;
                        LogConsoleLocal.Instance.AddLog(" Click collider = " + hitInfo.collider.name);
                    }

                    if (DonePanel.IsInstance && DonePanel.Instance.IsPanelShown)
                    {
                        if (CyvibexController._LessonScene != null)
                        {
                            if (!CyvibexController._LessonScene.GetCurrentTaskScript().IsPaused)
                            {
                                DonePanel.Instance.HidePanel();
                            }
                        }
                    }
                }
                else // outside tap
                {
                    // An outside tap does something only while the touch keyboard is active.
                    // OutsideTap closes it, and any OnOutsideTap callback is also invoked.
                    if (_flags.HasFlag(Flag.OutsideTap) || OnOutsideTap != null)
                    {
                        if (TouchScreenKeyb.Active)
                        {
                            if (_flags.HasFlag(Flag.OutsideTap))
                            {
                                CloseKeyb();
                            }

                            if (OnOutsideTap != null)
                            {
                                OnOutsideTap();
                            }
                        }
                    }
                }
                // Inside and outside taps alike record the release point and set hitToInput for
                // the placement step below.
                worldPoint = CyvibexController.mainCamera.ScreenToWorldPoint(posMouse);
                hitToInput = true;
            }
        }

        if (allTextMesh == null)
        {
            newTextStr = String.Empty;
            return;
        }

        if (!String.IsNullOrEmpty(newTextStr))
        {
            // Single-line fields drop every line break from pasted or keyboard text.
            if (!_flags.HasFlag(Flag.Multiline)) // remove EOL's
                newTextStr = newTextStr.Replace("\r", "").Replace("\n", "");

            if (newTextStr.Length > 0 && allText1 != null && allText1 != newTextStr)
            {
                // Commits are refused while the keyboard is flagged closed. This flag only changes
                // on the touch keyboard path.
                if (!isKeyboardClosed)
                {
                    // Longer pending text counts as typing. The "\0" marker is longer only when
                    // the committed text is empty, and then it means "clear".
                    if (newTextStr.Length > allText1.Length)
                    {
                        if (newTextStr != "\0")
                        {
                            this.backspace = false;

                            // OnAnimNext fires whenever the new length is a multiple of 30, for
                            // example at 30 or 60 characters.
                            if (Mathf.Repeat(newTextStr.Length, 30f) == 0 && OnAnimNext != null)
                            {
                                OnAnimNext();
                            }
                        }
                        else
                        {
                            this.backspace = true;
                            newTextStr = String.Empty;
                        }
                    }
                    else if (newTextStr.Length <= allText1.Length || newTextStr == "\0")
                    {
                        this.backspace = true;
                        if (newTextStr == "\0")
                        {
                            newTextStr = String.Empty;
                        }
                    }

                    // Growth is refused once the committed length has reached CharCountMax. The
                    // test uses the length before the change, for example 20 of 20 refuses typing.
                    if (allText1.Length >= CharCountMax && this.backspace == false)
                    {
                        newTextStr = String.Empty;
                    }
                    else
                    {
                        allText1 = newTextStr;

                        // Fires when the field becomes empty or holds a single character.
                        if (allText1.Length <= 1 && OnAnimStart != null)
                        {
                            OnAnimStart();
                        }

                        SetCursorStatus(false, 0f, cursorPosIdx);
                    }
                }
            }
        }
        else // == null
        {
            // Tap-to-place: the tap point is taken relative to the field's world position and
            // tested against each displayed glyph's bounds. Displayed text includes the
            // placeholder or asterisks.
            if (hitToInput && _flags.HasFlag(Flag.Insert))
            {
                Vector2 cursorPosAbs = worldPoint;
                cursorPosAbs.y = cursorPosAbs.y - this.transform.position.y;
                cursorPosAbs.x = cursorPosAbs.x - this.transform.position.x;

                bool isFound = false;
                for (int i = 0; i < allTextMesh.text.Length; i++)
                {
                    Bounds pb = allTextMesh.GetPhraseBounds(i, i);

                    if (pb.Contains(cursorPosAbs))
                    {
                        cursorPosIdx = i;
                        // A tap on the left half of glyph i puts the cursor after glyph i-1; for
                        // example, the left half of index 3 gives 2.
                        if (cursorPosAbs.x <= pb.center.x)
                        {
                            cursorPosIdx--;
                        }

                        SetCursorStatus(false, 0f, cursorPosIdx);
                        isFound = true;
                        break;
                    }
                }

                // When no glyph contains the tap, a point right of all text picks the last index
                // and a point left of it picks 0. Otherwise the index is unchanged.
                if (!isFound && allTextMesh.text.Length > 0)
                {
                    Bounds fullb = allTextMesh.GetPhraseBounds(0, allTextMesh.text.Length - 1);

                    if (cursorPosAbs.x > fullb.max.x)
                    {
                        cursorPosIdx = allTextMesh.text.Length - 1;
                    }
                    else if (cursorPosAbs.x < fullb.min.x)
                    {
                        cursorPosIdx = 0;
                    }

                    SetCursorStatus(false, 0f, cursorPosIdx);
                }
                hitToInput = false;
            }
        }

        newTextStr = String.Empty;
    }

    /// <summary>
    /// Clears and hides the touch keyboard and stops the endless blink tween when the field is
    /// destroyed.
    /// </summary>
    void OnDestroy()
    {
        if (CyvibexController.IsTouchScreenKeyboardShouldBeUsed)
        {
            TouchScreenKeyb.setText(String.Empty);
            if (TouchScreenKeyb.Active)
            {
                TouchScreenKeyb.Active = false;
            }
        }

        if (cursorBlink != null)
        {
            cursorBlink.Kill();
        }
    }

    /// <summary>
    /// With the touch keyboard, this deactivates it and reports the closed state through
    /// OnKeybStatus. Deselection happens when UpdateInputText sees the keyboard closed. Without the
    /// touch keyboard, it deselects directly.
    /// </summary>
    public void CloseKeyb()
    {
        if (CyvibexController.IsTouchScreenKeyboardShouldBeUsed)
        {
            if (TouchScreenKeyb.Active)
            {
                TouchScreenKeyb.Active = false;

                if (OnKeybStatus != null)
                {
                    OnKeybStatus(bottomYposDef, true);
                }
            }
        }
        else
        {
            UnSelect();
        }
    }

    public bool IsKeybActive
    {
        get
        {
            return TouchScreenKeyb.Active;
        }
    }

    /// <summary>
    /// Acts as a toggle: an active keyboard is closed instead of reopened. Opening blocks commits
    /// until UpdateInputText sees the keyboard open, and it starts the stable-position wait. On
    /// desktop it moves the cursor to the end.
    /// </summary>
    public void ShowKeybord()
    {
        if (CyvibexController.IsTouchScreenKeyboardShouldBeUsed)
        {
            if (!TouchScreenKeyb.Active)
            {
                if (isDebug)
                {
                    LogConsoleLocal.Instance.AddLog(" OpeningKeyb()... ");
                }

                isKeyboardClosed = true;
                isOpeningKeyb = true;
                TouchScreenKeyb.Open(TouchScreenKeyboardType.Default, false, true, false, _textColor);
                openKeybStartedTime = Time.realtimeSinceStartup;

                CyvibexController.soundControl.PlayNewAudioOnce(CyvibexController.soundControl.buttonClickUp);

                if (isDebug)
                {
                    LogConsoleLocal.Instance.AddLog("TouchScreenKeyb.Active = " + TouchScreenKeyb.Active);
                }
            }
            else
            {
                CloseKeyb();

                if (isDebug)
                {
                    LogConsoleLocal.Instance.AddLog("1 TouchScreenKeyb.Active = " + TouchScreenKeyb.Active);
                }
            }
        }
        else
        {
            SetCursorStatus(false, 0f, -1);
        }
    }

    /// <summary>
    /// Each Subscribe method replaces its single callback rather than adding to it, so passing null
    /// removes it.
    /// </summary>
    public void SubscribeOnAnimStartEvent(Action callback)
    {
        OnAnimStart = callback;
    }

    public void SubscribeOnAnimNextEvent(Action callback)
    {
        OnAnimNext = callback;
    }

    public void SubscribeOnKeybStatusEvent(Action<float, bool> callback)
    {
        OnKeybStatus = callback;
    }

    public void SubscribeOnTextHeight(Action<float> callback)
    {
        OnTextHeightChange = callback;
    }

    public void SubscribeOnOutsideTap(Action callback)
    {
        OnOutsideTap = callback;
    }

    /// <summary>
    /// Resizes the frame sprite, collider, text container and scroll view, and recomputes the
    /// content height, which is 0 when the mesh shows nothing. It needs bcoll and allTextMesh, so
    /// it is usable only after CreateNewObj.
    /// </summary>
    public Vector2 Size
    {
        get
        {
            return this._size;
        }
        set
        {
            _size = value;

            gameObject.GetComponent<tk2dSlicedSprite>().dimensions = this._size;
            bcoll.size = _size;
            bcoll.center = new Vector3(0, -_size.y * 0.5f);

            this.allTextMesh.TextContainerSize = new Vector2(_size.x - padding / 2f, _size.y);

            if (scrollingHelper != null)
            {
                scrollingHelper.UpdateViewSize(_size);

                float contentHeight = allTextMesh.text.Length > 0 ? allTextMesh.preferredHeight : 0f;
                scrollingHelper.UpdateContentSize(new Vector2(Size.x, Mathf.Abs(contentHeight)), true);
            }
        }
    }

    /// <summary>
    /// Works only for Multiline fields, since only those create scrollingHelper.
    /// </summary>
    public void InitScrollPos()
    {
        scrollingHelper.Position = Vector2.zero;
    }

    /// <summary>
    /// Also replaces _defaultSize, which the Text setter uses for the empty-field reset and as the
    /// minimum height.
    /// </summary>
    public Vector2 SetDefaultSize
    {
        set
        {
            Size = _defaultSize = value;
        }
    }

    public string Text
    {
        get
        {
            return this.allText1;
        }
        // Renders without touching the cursor or cursorPosIdx.
        set
        {
            this.allText1 = value;
            Color col = _textColor;

            float preHeight = this.allTextMesh.preferredHeight;

            // An empty value shows the placeholder at 0.3 alpha, restores the default container
            // size, and resets the scroll content to the top.
            if (String.IsNullOrEmpty(value))
            {
                this.allTextMesh.text = _dummyText;
                col.a = 0.3f;
                this.allTextMesh.TextContainerSize = new Vector2(_defaultSize.x - padding / 2f, _defaultSize.y);

                if (_flags.HasFlag(Flag.Multiline))
                {
                    if (this.scrollingHelper != null)
                    {
                        this.scrollingHelper.UpdateContentSize(_size, true);
                        scrollingHelper.Position = Vector2.zero;
                    }
                }
            }
            else
            {
                if (_flags.HasFlag(Flag.Password))
                {
                    // Password shows one asterisk per character, while Text still returns the real
                    // string.
                    this.allTextMesh.text = new string('*', value.Length);
                }
                else
                {
                    allTextMesh.text = value;
                }
            }


            // The reported height never drops below the default height; for example, with a
            // default of 100, a preferred height of 140 reports 140 and 60 reports 100.
            if (this.allTextMesh.preferredHeight != preHeight)
            {
                var resH = (this.allTextMesh.preferredHeight >= _defaultSize.y) ? this.allTextMesh.preferredHeight : _defaultSize.y;

                if (OnTextHeightChange != null)
                {
                    OnTextHeightChange(resH);
                }

                this.allTextMesh.TextContainerSize = new Vector2(this.allTextMesh.TextContainerSize.x, resH);
            }

            allTextMesh.color = col;
        }
    }

    public int CharCountMax
    {
        get
        {
            return charCountMax;
        }
        set
        {
            this.charCountMax = value;
        }
    }

    public bool IsSelected
    {
        get
        {
            return _isSelected;
        }
    }

    public int Id
    {
        get
        {
            return id;
        }
        set
        {
            this.id = value;
        }
    }

    /// <summary>
    /// Order: highlight, then flag, then move the cursor to the end if the field is empty, then
    /// show the sprite cursor and notify OnSelect. ShowKeybord comes last and toggles, so selecting
    /// while the touch keyboard is active closes it.
    /// </summary>
    public void Select()
    {
        if (selectEffect)
        {
            gameObject.GetComponent<tk2dSlicedSprite>().color = _bgSelectedColor;
        }

        _isSelected = true;
        if (allText1.Length == 0)
        {
            SetCursorStatus(false, 0f, -1);
        }

        if (!_isPen)
        {
            this.cursorObj.SetActive(true);
        }

        if (OnSelect != null)
        {
            this.OnSelect(id);
        }

        ShowKeybord();
    }

    /// <summary>
    /// Places the cursor after the last character. Empty text gives -1, the end position.
    /// </summary>
    public void InitCursor()
    {
        cursorPosIdx = allText1.Length - 1;
        SetCursorStatus(false, 0f, cursorPosIdx);
    }

    public void SubscribeOnSelect(Action<int> callback)
    {
        OnSelect = callback;
    }

    private void OnKeyboardCloseEvent()
    {
        UnSelect();
    }

    /// <summary>
    /// Restores the background, then sends a pen cursor back to idle or hides the sprite cursor.
    /// </summary>
    public void UnSelect()
    {
        if (selectEffect)
        {
            gameObject.GetComponent<tk2dSlicedSprite>().color = _bgColor;
        }

        _isSelected = false;

        if (_isPen)
        {
            AnimCursorToIdlePos();
        }
        else
        {
            this.cursorObj.SetActive(false);
        }
    }

    private int FindDiffrCharIdx(string str1, string str2)
    {
        int minlen = 0;
        if (str1.Length > str2.Length) minlen = str2.Length;
        else if (str2.Length > str1.Length) minlen = str1.Length;
        int diffrCharIdx = minlen + 1;

        if (str1.Length - str2.Length != 0)
        {
            for (int i = 0; i < minlen; i++)
            {
                if (str1[i] != str2[i])
                {
                    diffrCharIdx = i;
                    break;
                }
            }
        }

        return diffrCharIdx;
    }

    /// <summary>
    /// Vector3.zero is treated as "use default": the cursor moves to the end, and the idle point is
    /// x = -Size.x, y = 0. Any other point is used as the idle point, and the cursor jumps there at
    /// once. The cursor's z is kept. This needs the cursor, so call it only after creation.
    /// </summary>
    public void SetCursorIdlePos(Vector3 customPos)
    {
        if (customPos == default(Vector3)) // default
        {
            SetCursorStatus(false, 0f, -1);
            cursorIdelPos = new Vector3(-Size.x, customPos.y, cursorObj.transform.position.z);
        }
        else
        {
            cursorIdelPos = new Vector3(customPos.x, customPos.y, cursorObj.transform.position.z);
            cursorObj.transform.position = cursorIdelPos;
        }
    }
    /// <summary>
    /// toCharNumIdx == -1, is cursor set to end of allTxtField
    /// </summary>
    public void SetCursorStatus(bool toIdlePos, float forcePosY = 0f, int toCharNumIdx = -1)
    {
        // Stops any running move, then reassigns Text so the mesh matches allText1 before glyph
        // bounds are read.
        if (cursorMoveTw != null) cursorMoveTw.Kill();
        Text = allText1;

        if (allText1.Length > 0)
        {
            allTextMesh.ForceMeshUpdate();
        }
        bool isNeedMove = false;
        if (allText1.Length > 0)
        {
            // With text, -1 or an index past the end clamps to the last index; for example, "abc"
            // with 7 gives 2. With empty text the index is left as is.
            if (toCharNumIdx == -1 || toCharNumIdx > allText1.Length - 1)
            {
                toCharNumIdx = allText1.Length - 1;
            }
        }

        float currentHeightOfAllText = (allTextMesh.text.Length > 0) ? allTextMesh.preferredHeight : 0f;
        // The first measured height seeds the comparison, so the first call never counts as a
        // height change.
        if (lastHeightOfAllText == 0f)
        {
            lastHeightOfAllText = currentHeightOfAllText;
        }

        if (lastHeightOfAllText != currentHeightOfAllText)
        {
            isNeedMove = true;
        }

        Vector3 endPos;
        if (scrollingHelper != null)
        {
            if (isNeedMove)
            {
                scrollingHelper.UpdateContentSize(new Vector2(Size.x, Mathf.Abs(currentHeightOfAllText)), true);
            }
            // endValueY is the bottom of the text in scroll-content terms. When it lies below the
            // view bottom (deltaLength > 0), content is shifted up by the difference. With
            // toIdlePos it goes back to the top, and the cursor goes to idle.
            float endValueY = allTextMesh.transf.parent.localPosition.y + allTextMesh.transf.localPosition.y - Mathf.Abs(currentHeightOfAllText);
            float deltaLength = scrollingHelper.GetBottomPosY - endValueY;
            Vector3 lastPos = scrollingHelper.Position;

            if (deltaLength > 0)
            {
                lastPos.y += deltaLength;
                if (toIdlePos)
                {
                    lastPos.y = 0f;
                    scrollingHelper.Position = lastPos;
                    cursorObj.transform.position = cursorIdelPos;
                }
            }

            scrollingHelper.Position = lastPos;
        }

        if (toCharNumIdx > -1)
        {
            Bounds bboxPhrase = allTextMesh.GetPhraseBounds(toCharNumIdx, toCharNumIdx);

            // For a glyph, the pen is centred on it, while the sprite cursor sits at its right
            // edge, after the character.
            if (_isPen)
            {
                endPos = new Vector3(bboxPhrase.center.x, allTextMesh.transf.parent.position.y + bboxPhrase.center.y, cursorObj.transform.position.z);
            }
            else
            {
                endPos = new Vector3(allTextMesh.transf.parent.position.x + bboxPhrase.max.x, allTextMesh.transf.parent.position.y + bboxPhrase.center.y, cursorObj.transform.position.z);
            }
        }
        else
        {
            if (_isPen)
            {
                // With no index, the pen sits near the field's top-left, inset by a third and a
                // half of the font size. The sprite cursor sits at the first glyph's left edge,
                // measured on "." if nothing is displayed.
                endPos = new Vector3(this.gameObject.transform.position.x - Size.x / 2f + allTextMesh.fontSize / 3f, this.transform.position.y - allTextMesh.fontSize / 2f, cursorObj.transform.position.z);
            }
            else
            {
                Bounds bboxPhrase;

                if (allTextMesh.text.Length > 0)
                    bboxPhrase = allTextMesh.GetPhraseBounds(0, 0);
                else
                {
                    allTextMesh.text = ".";
                    bboxPhrase = allTextMesh.GetPhraseBounds(0, 0);
                    allTextMesh.text = "";
                }

                endPos = new Vector3(allTextMesh.transf.parent.position.x + bboxPhrase.min.x, allTextMesh.transf.parent.position.y + bboxPhrase.center.y, cursorObj.transform.position.z);
            }
            cursorMoveTw = cursorObj.transform.DOMove(endPos, cursorMoveDur);
        }
        endPos.z = cursorObj.transform.position.z;
        // Unless going idle, the cursor jumps straight to endPos when the text height changed or
        // text exists. Otherwise only the tween started above moves it.
        if (!toIdlePos && (isNeedMove || allText1.Length > 0))
        {
            cursorObj.transform.position = endPos;
            if (isNeedMove) isNeedMove = false;
        }
        lastHeightOfAllText = currentHeightOfAllText;
    }

    /// <summary>
    /// Replaces any running cursor move with a 0.1 s move to the idle point.
    /// </summary>
    public void AnimCursorToIdlePos()
    {
        if (cursorMoveTw != null) cursorMoveTw.Kill();
        cursorMoveTw = cursorObj.transform.DOMove(cursorIdelPos, cursorMoveDur);
    }

    public void UpdateMask(Vector2 viewSize)
    {
        if (scrollingHelper != null)
        {
            scrollingHelper.UpdateMask(viewSize);
        }
    }

    /// <summary>
    /// Unity calls this when a press and release land on this collider. Clicks are ignored while
    /// scrolling or paused.
    /// </summary>
    protected void OnMouseUpAsButton()
    {
        if (!is_scrolling)
        {
            if (!Pause)
            {
                Select();
            }
        }
    }
}
