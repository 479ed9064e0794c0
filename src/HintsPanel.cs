/*
 * Builds a bottom panel of hint buttons for one task script and carries a tapped hint from the tap
 * to its effect. CreatePanelObj, called on the object that Instance returns, keeps the enabled
 * hints and lays out one item per hint in a scrolling group. The panel can be dragged between
 * hidden and shown positions. Update watches each button's release and sends it to
 * ShowHintDescription, which either applies the hint at once or opens a MessageBox. The box's OK
 * calls OnClickOkTaskMessageBox with a mode string; that method applies the hint, charges diamonds
 * and notifies the task. The close handlers then switch off the button's highlight, and
 * selectedButtonId ties these callbacks to the button that was tapped.
 */
using DG.Tweening;
using Cyvibex.Common;
using Cyvibex.Handlers;
using Cyvibex.L10n;
using Cyvibex.Models.Results;
using Cyvibex.TaskScripts.Common;
using static Cyvibex.TaskScripts.Common.TaskUtils;
using Cyvibex.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using static CyvibexController;
using Random = UnityEngine.Random;

public class HintsPanel : DraggablePanel
{
    /// <summary>
    /// The single live panel. Awake and the Instance getter set it, and DestroyInstance clears it
    /// so the next Instance call builds a new panel.
    /// </summary>
    private static HintsPanel instance;

    /// <summary>
    /// Parent of every hint item. It carries the ScrollingHandler and the BoxCollider2D, and its
    /// name is passed to DragController in Update. Only the Instance getter creates it, and
    /// CreatePanelObj sizes groupBoxColl, which is added only when groupObj exists, so the panel
    /// must be obtained through Instance.
    /// </summary>
    private GameObject groupObj;
    private BoxCollider2D groupBoxColl;
    private ScrollingHandler scroller;

    /// <summary>
    /// Kinds of hint. Update maps each kind to a mode string: WebHelp to "WebHelp", FriendHelp to
    /// "FriendHelp", BibleHint to "BibleHint", HelpText to "HintText", HelpHand to "Hand" and
    /// FirstLetter to "Letters". That string travels through the message box to
    /// OnClickOkTaskMessageBox and the close handlers.
    /// </summary>
    public enum HintButtonName
    {
        HelpText, HelpHand, FirstLetter, BibleHint, FriendHelp, WebHelp
    }

    /// <summary>
    /// Settings for one hint button. score is the diamond price before
    /// Settings.ApplyAdditionalScoreDiscount, and 0 hides the price label. timer is the countdown
    /// start value, and a positive value shows the Timer child. text is the body shown for the text
    /// hints, and for BibleHint the part between its first braces is used as the reference. A hint
    /// with isDisable set gets no button.
    /// </summary>
    public struct HintProp
    {
        public HintButtonName name;
        public int score;
        public int timer;
        public string text;
        public string bibleReference;
        public bool isDisable;
        public float voStart;
        public float voEnd;
    }

    /// <summary>
    /// Enabled hints only, in input order. Index i here matches buttonScripts[i], hintIconsNames[i]
    /// and the value kept in selectedButtonId.
    /// </summary>
    private HintProp[] _hintsProp;

    private string[] hintIconsNames;
    private ButtonS[] buttonScripts;

    private SunSprite panelScrt;
    /// <summary>
    /// Template item built once by CreateHintItemPrefab. The field is static, so later panels reuse
    /// it, and every button is an Instantiate copy of it.
    /// </summary>
    private static GameObject prefHintItem;

    /// <summary>
    /// Discounted price of the hint being offered, set by ShowHintDescription.
    /// </summary>
    private int needScore;
    /// <summary>
    /// Last box this panel opened. OnDestroy passes null to its OK and close subscriptions.
    /// </summary>
    private MessageBox messageBox;
    private Cyvibex.TaskScripts.TaskScript taskScript;

    private void Awake()
    {
        // Unity runs Awake inside AddComponent, so the component created by the Instance getter
        // also passes through here. Any later copy destroys its own object at once and leaves
        // instance unchanged.
        if (instance)
        {
            DestroyImmediate(this.gameObject);
            return;
        }
        instance = this;
    }

    public static HintsPanel Instance
    {
        get
        {
            // Built lazily: a new object with the group child and its ScrollingHandler, which
            // CreatePanelObj fills in afterwards.
            if (instance == null)
            {
                GameObject instObj = new GameObject("HintsPanelObj");
                instance = instObj.AddComponent<HintsPanel>();

                instance.groupObj = new GameObject("hintsGroupObj");
                instance.groupObj.transform.SetParent(instObj.transform);
                instance.scroller = instance.groupObj.AddComponent<ScrollingHandler>();
                
            }
            return instance;
        }
    }

    /// <summary>
    /// Builds the template item: a frame, with buttonIcon inside it, and Timer, Score (with its
    /// Diamond) and the hl glow under buttonIcon. CreatePanelObj and the click handlers find these
    /// children by name, so renaming one here breaks those lookups.
    /// </summary>
    private GameObject CreateHintItemPrefab()
    {
        Color c = AppConfig.flavor == AppConfig.Flavor.ElriRa ? ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.White] : ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.ShadeWhite];
        SunSprite itemGroupObj = SunSprite.CreateSpriteFromCollection("prefHintItem", objectsTrf, new Vector2(170, 225), "FrameCollection", "circleR32", false, false, 0.5f, 1f, Anchor.MiddleCenter);
        itemGroupObj.Color = c;
        // Parked at x = -2 * ScreenHeight so the template itself stays out of view.
        itemGroupObj.transform.localPosition = new Vector3(-ScreenHeight * 2, -38, ScreenHeight * 2);
        string collectionName = AppConfig.flavor == AppConfig.Flavor.ElriRa ? "LessonsIconsCollection_G4k" : "FrameCollection";
        SunSprite mainButtonSunSpr = SunSprite.CreateSpriteFromCollection("buttonIcon", itemGroupObj.transform, new Vector2(90, 90), collectionName, "hints_help", true, false, 0f, 1f, Anchor.MiddleCenter);

        mainButtonSunSpr.transform.localPosition = new Vector3(0, -38, -1);

        SunSprite timerSunSpr = SunSprite.CreateSpriteFromCollection("Timer", mainButtonSunSpr.transform, new Vector2(68, 26), "FrameCollection", "hints_red_folder", false, false, 0.5f, 1f, Anchor.MiddleCenter);
        timerSunSpr.transform.localPosition = new Vector3(0f, -50, -0.5f);

        SunSprite scoreSunSpr = SunSprite.CreateSpriteFromCollection("Score", mainButtonSunSpr.transform, new Vector2(68, 26), "FrameCollection", "hints_blu_folder", false, false, 0.5f, 1f, Anchor.MiddleCenter);
        // Score sits at the same spot as Timer but at another depth. The code later switches one
        // or the other on, depending on whether a countdown is running.
        scoreSunSpr.transform.localPosition = new Vector3(0f, -50, -6f);

        SunSprite diamodnSunSpr = SunSprite.CreateSpriteFromCollection("Diamond", scoreSunSpr.transform, new Vector2(25, 25), "FrameCollection", "diamond_final", false, false, 0f, 1f, Anchor.MiddleCenter);
        diamodnSunSpr.transform.localPosition = new Vector3(-21.4f, -1.3f, -0.1f);

        // Glow highlight. CreatePanelObj hides its Renderer, and the handlers switch it on while a
        // hint is in use.
        SunSprite hlSunSpr = SunSprite.CreateSpriteFromCollection("hl", mainButtonSunSpr.transform, new Vector2(122, 122), "FrameCollection", "texture_stroke_glow", false, false, 0f, 1f, Anchor.MiddleCenter);
        hlSunSpr.transform.localPosition = Vector3.zero;

        return itemGroupObj.gameObject;
    }

    public void CreatePanelObj(Transform parentTrf, HintProp[] hintPr, Cyvibex.TaskScripts.TaskScript taskScript, float panelHeightPc = 0.24f)
    {
        // A second call on the same panel returns here, so the hints passed first stay.
        if (panelScrt != null) {return;}

        this.taskScript = taskScript;

        Vector2 panelSize = new Vector2((ScreenWidth + padding), ScreenHeight * 0.24f);
        
        // Near-transparent background that serves as the draggable base object.
        panelScrt = base.CreateBaseObj(panelSize, new Color(0, 0, 0, 0.02f), parentTrf, 0f, "", true, true, Anchor.MiddleCenter);

        if (groupObj != null)
        {
            groupBoxColl = groupObj.AddComponent<BoxCollider2D>();
            groupBoxColl.size = _size;

            groupObj.transform.SetParent(base.transform);
            groupObj.transform.localPosition =  new Vector3(0, 0, -1);
        }
        // Visible width of the button strip, 80% of the screen width. It is both the scroll view
        // width and the minimum collider width.
        float _area = ScreenWidth * 0.8f;



        var itemsPr = new List<HintProp>();
        for (int i = 0; i < hintPr.Length; i++)
        {
            if (hintPr[i].isDisable == false) { itemsPr.Add(hintPr[i]); }
        }

        _hintsProp = itemsPr.ToArray();

        // Icon names and labels run in parallel with _hintsProp, so index i describes the same
        // hint everywhere.
        hintIconsNames = new string[_hintsProp.Length];

        var hintNames = new string[_hintsProp.Length];

        for (int i = 0; i < _hintsProp.Length; i++)
        {
            // Always true after the filter above. WebHelp shows its text like HelpText, so it
            // gets the same icon and label.
            if (!_hintsProp[i].isDisable)
            {
                if (_hintsProp[i].name == HintButtonName.FriendHelp)
                {
                    hintIconsNames[i] = "hint_friend_help";
                    hintNames[i] = Localization.Translate("ShowBibleHint");
                }
                else if (_hintsProp[i].name == HintButtonName.BibleHint)
                {
                    hintIconsNames[i] = "bible_hint";
                    hintNames[i] = Localization.Translate("ShowBibleHint");
                }
                else if (_hintsProp[i].name == HintButtonName.HelpText || _hintsProp[i].name == HintButtonName.WebHelp)
                {
                    hintIconsNames[i] = "hints_help";
                    hintIconsNames[i] = "hints_help";
                    hintNames[i] = AppConfig.flavor == AppConfig.Flavor.ElriRa ? Localization.Translate("ShowTips") : Localization.Translate("ShowHelpText");
                }
                else if (_hintsProp[i].name == HintButtonName.HelpHand)
                {
                    hintIconsNames[i] = "hints_hand_help";
                    hintNames[i] = Localization.Translate("ShowOneAnswer");
                }
                else if (_hintsProp[i].name == HintButtonName.FirstLetter)
                {
                    hintIconsNames[i] = "hints_first_letter";
                    hintNames[i] = Localization.Translate("ShowOneHint");
                }
            }
        }

        // At least one enabled hint is needed, because the layout below reads btnGrSizes[0].
        buttonScripts = new ButtonS[hintIconsNames.Length];
        var btnGrs = new GameObject[hintIconsNames.Length];

        
        Vector2[] btnGrSizes = new Vector2[hintIconsNames.Length];
        for (int i = 0; i < btnGrSizes.Length; i++)
        {
            btnGrSizes[i] = AppConfig.flavor == AppConfig.Flavor.ElriRa ? Vector2.one * 110f : Vector2.one * 90f;
        }

        // Gap between neighbouring buttons. As an example, with 90-unit icons and a padding of 10,
        // the gap is 76.5 + 10 = 86.5. Three buttons then span (90 + 86.5) * 3 - 86.5 = 443.
        float spaceBetBtns = btnGrSizes[0].x * 0.85f + padding;
        float allBtnsWidth = (btnGrSizes[0].x + spaceBetBtns) * hintIconsNames.Length - spaceBetBtns;
        // The collider covers the whole row or the visible area, whichever is wider, so a narrow
        // row still catches drags across the full strip.
        groupBoxColl.size = new Vector2(allBtnsWidth > _area ? allBtnsWidth : _area, panelSize.y);

        if (prefHintItem == null)
        {
            prefHintItem = CreateHintItemPrefab();
        }

        // Left edge of a row that is centred on 0.
        float posX = -allBtnsWidth / 2;

        float navBarHeight = GetNaviBarHeight();
        
        for (int i = 0; i < btnGrs.Length; i++)
        {
            btnGrs[i] = GameObject.Instantiate(prefHintItem);


            var mainSunSpr = btnGrs[i].transform.Find("buttonIcon").GetComponent<SunSprite>();
            mainSunSpr.SetSprite(hintIconsNames[i]);
            mainSunSpr.Size = btnGrSizes[i];
            btnGrs[i].transform.SetParent(groupObj.transform);
            btnGrs[i].transform.localPosition = new Vector3(posX + (btnGrSizes[i].x + spaceBetBtns) * i + btnGrSizes[i].x / 2, 0, -1f);
            // The ButtonS sits on the icon rather than the item, so Update looks up Timer, Score
            // and the helper relative to the icon.
            buttonScripts[i] = mainSunSpr.gameObject.AddComponent<ButtonS>();

            var contTextUnTxt = UTextCreate.CreateUiTextGO(btnGrs[i], "Description", true);
            contTextUnTxt.Pivot = new Vector2(0.5f, 0);
            var tmpSunspr = btnGrs[i].GetComponent<SunSprite>();
            contTextUnTxt.TextContainerSize = new Vector2(tmpSunspr.Size.x * 0.9f, tmpSunspr.Size.x * 0.5f);
            contTextUnTxt.color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.TextDefault];
            contTextUnTxt.SetShadow(Color.clear);

            // The frame grows by the navigation bar height and moves down by half of it, while the
            // icon moves up by half. The icon therefore keeps its screen position, and the frame
            // reaches navBarHeight further down.
            Vector2 oldSize = tmpSunspr.Size;
            tmpSunspr.Size = new Vector2(oldSize.x, oldSize.y + navBarHeight);
            Vector3 oldPos = btnGrs[i].transform.localPosition;
            btnGrs[i].transform.localPosition = new Vector3(oldPos.x, oldPos.y - navBarHeight / 2, oldPos.z);
            oldPos = mainSunSpr.transform.localPosition;
            mainSunSpr.transform.localPosition = new Vector3(oldPos.x, oldPos.y + navBarHeight / 2, oldPos.z);


            // In item space, 13 + navBarHeight / 2 cancels the item's downward shift, so the label
            // ends up 13 units above the item's original centre.
            contTextUnTxt.transf.localPosition = new Vector3(0, 13 + navBarHeight / 2, -2.1f);
            contTextUnTxt.FontSize(20);
            contTextUnTxt.text = hintNames[i];

            // HintButtonHelper holds the glow transform and the isScoreSet, isTimerSet and
            // isTimerRunning flags that Update and the handlers read.
            var hlPart = mainSunSpr.gameObject.AddComponent<HintButtonHelper>();
            hlPart.hlTrf = mainSunSpr.transform.Find("hl");
            hlPart.hlTrf.GetComponent<Renderer>().enabled = false;

            Transform scoreTr = mainSunSpr.transform.Find("Score");

            // Only priced hints get a number label. isScoreSet records this so the label can be
            // shown again when a countdown ends.
            if (_hintsProp[i].score != 0)
            {
                ISunText txt = UTextCreate.CreateUiTextGO(scoreTr.gameObject, "Text", true);
                txt.transf.localPosition = new Vector3(10.4f, 0.9f, -0.1f);
                txt.TextContainerSize = new Vector2(36, 26);
                txt.SetShadow(CyvibexController.defaultBlackColor);
                txt.FontSize(18);
                txt.text = _hintsProp[i].score.ToString();

                hlPart.isScoreSet = true;
                scoreTr.gameObject.SetActive(true);

                // When a discount is available, a tilted label is added just to the right of the
                // price tag.
                if (Settings.IsDiscountAvailable)
                {
                    var labelDiscount = SunSprite.CreateSpriteFromCollection("DiscountLabel", scoreTr, new Vector2(50, 25), "FrameCollection",
                        "discount_50", false, false, 0f, 1f, Anchor.MiddleCenter);
                    labelDiscount.transform.localPosition = new Vector3(scoreTr.GetComponent<SunSprite>().Size.x / 2 + 20f, 1f, -1f);
                    labelDiscount.transform.eulerAngles = new Vector3(0, 0, 4.3f);
                }
            }
            else
            {
                hlPart.isScoreSet = false;
                scoreTr.gameObject.SetActive(false);
            }

            Transform timerTrf = mainSunSpr.transform.Find("Timer");
            // Every item gets a timer script. For hints without a timer its object is deactivated,
            // so the GetComponentInChildren call in Update, which skips inactive objects, returns
            // null for them.
            CircleTimerScript timeScript = timerTrf.gameObject.AddComponent<CircleTimerScript>();
            timeScript.SetShowMode(false, true, 1f, 16, Color.clear, 35);

            if (_hintsProp[i].timer > 0)
            {
                hlPart.isTimerSet = true;
                timeScript.SetStartTime(_hintsProp[i].timer, 0, "#ffffff");
                if (_hintsProp[i].score == 0)
                {
                    scoreTr.gameObject.SetActive(false);
                }
            }
            else
            {
                hlPart.isTimerSet = false;
                timerTrf.gameObject.SetActive(false);
            }
        }

        // The scroller views a strip _area wide over the full collider width of the row.
        Vector2 visArea = new Vector2(_area, groupBoxColl.size.y);
        Vector2 visPos = new Vector2(0, shownPos.y);
        Vector2 touchArea = new Vector2(groupBoxColl.size.x, 0);
        scroller.InitScroll(true, groupObj.transform);
        scroller.UpdateScroll(touchArea, visArea, visPos);

        // Hidden sits below the screen bottom by half the panel height plus padding and the
        // navigation bar. Shown rests the panel just above the navigation bar. Both keep z at
        // -400.
        hiddenPos = new Vector3(0f, -ScreenHeight / 2f - panelSize.y / 2 - padding - navBarHeight, -400);
        shownPos = new Vector3(0f, -ScreenHeight / 2f + panelSize.y / 2 + GetNaviBarHeight(), -400);
        SetDragProperties(shownPos, hiddenPos, DirectionMode.Vertical, 0f, 0f, new Vector4(0f, 0.4f * panelSize.y, 0f, padding));

        SetAnimProp(0.5f, Ease.OutQuart);
        // The panel starts at the hidden height, so it appears only when it is dragged or animated
        // in.
        this.transform.localPosition = new Vector3(0f, hiddenPos.y, -400);
    }

    /// <summary>
    /// Destroys the panel object and clears the static reference, so the next Instance call builds
    /// a fresh panel. The static template stays cached.
    /// </summary>
    public static void DestroyInstance()
    {
        if (instance != null)
        {
            Destroy(instance.gameObject);
            instance = null;
        }
    }

    public static bool IsInstance
    {
        get
        {
            return instance != null;
        }
    }

    /// <summary>
    /// Detaches this panel from the last box's OK and close events, so the box keeps no handler
    /// pointing to the destroyed panel.
    /// </summary>
    protected override void OnDestroy()
    {
        base.OnDestroy();
        if (messageBox != null)
        {
            messageBox.SubscribeOnClickOkEvent(null);
            messageBox.SubscribeOnCloseEvent(null);
        }
    }
    /// <summary>
    /// Index into _hintsProp and buttonScripts of the hint being handled. -1 means none. The box
    /// callbacks index buttonScripts with it.
    /// </summary>
    int selectedButtonId = -1;
    void Update()
    {
        if (scroller != null)
        {
            scroller.ScrollController();
        }

        Vector3 mousePos = CyvibexController.mainCamera.ScreenToWorldPoint(InputS.mousePosition);
        // Drag input is measured in world space through the main camera. The group's name is
        // passed on to the base drag logic.
        base.DragController(mousePos, groupObj.name);

        if (buttonScripts != null)
        {
            for (int i = 0; i < buttonScripts.Length; i++)
            {
                if (buttonScripts[i] == null) { continue; }

                var timerScr = buttonScripts[i].GetComponentInChildren<CircleTimerScript>();
                HintButtonHelper btnHelper = buttonScripts[i].GetComponent<HintButtonHelper>();
                // timerTime is -1 when a button has no active timer object.
                float timerTime = timerScr != null ? timerScr.GetCurrentTime() : -1;
                Transform scoreTrf = buttonScripts[i].transform.Find("Score");

                if (buttonScripts[i].IsUpCheckOnce)
                {
                    // Cleared on each release and set to i only after the switch, while the box
                    // waits for the user. Taps are ignored until CreatePanelObj has set
                    // taskScript.
                    selectedButtonId = -1;

                    if (taskScript != null)
                    {
                        btnHelper.hlTrf.GetComponent<Renderer>().enabled = true;

                        switch (_hintsProp[i].name)
                        {
                            case HintButtonName.WebHelp:
                                // The text hints hide the hand helper and open only when the task
                                // has no message box of its own open.
                                HandHelper.AnimHelperStop(visiblityStatus: false);

                                if (taskScript.TaskMessageBox == null)
                                {
                                    ShowHintDescription(i, HintButtonName.WebHelp.ToString());
                                }
                                break;
                            case HintButtonName.FriendHelp:
                                HandHelper.AnimHelperStop(visiblityStatus: false);
                                if (taskScript.TaskMessageBox == null)
                                {
                                    ShowHintDescription(i, "FriendHelp");
                                }
                                break;
                            case HintButtonName.BibleHint:
                                HandHelper.AnimHelperStop(visiblityStatus: false);
                                if (taskScript.TaskMessageBox == null)
                                {
                                    ShowHintDescription(i, "BibleHint");
                                }
                                break;
                            case HintButtonName.HelpText:
                                HandHelper.AnimHelperStop(visiblityStatus: false);
                                if (taskScript.TaskMessageBox == null)
                                {
                                    ShowHintDescription(i, "HintText");
                                }
                                break;
                            case HintButtonName.HelpHand:
                                // Once the task is done or all answers are correct, no hand hint
                                // is offered. The star helper animation plays instead.
                                if (taskScript.CurrStatus != TaskResult.Status.Done && !taskScript.isCorrectAllAnswers)
                                {
                                    ShowHintDescription(i, "Hand");
                                }
                                else
                                {
                                    StartCoroutine(StarAnimHelper());
                                }
                                break;
                            case HintButtonName.FirstLetter:
                                // For a positive timer, the hint opens normally when the countdown
                                // is below 1 or still at its full start value. For example, with
                                // timer 30, a time of 30 opens it and 12.4 does not. Every other
                                // case, including a timer of 0, passes the hold-on text as the
                                // description.
                                if (taskScript.CurrStatus != TaskResult.Status.Done && !taskScript.isCorrectAllAnswers)
                                {
                                    if (_hintsProp[i].timer > 0)
                                    {
                                        if (timerTime < 1 || (int)timerTime == _hintsProp[i].timer)
                                        {
                                            ShowHintDescription(i, "Letters");
                                            break;
                                        }
                                    }
                                    ShowHintDescription(i, "Letters",Localization.Translate("HoldOn") + "\n" + Localization.Translate("CoolDownNeed"));
                                }
                                else
                                {
                                    ShowHintDescription(i, "Letters", Localization.Translate("Done"));
                                }
                                break;
                        }
                        selectedButtonId = i;
                    }
                }

                // When a running countdown reaches 0, the price label returns if the hint has a
                // price, and the glow goes off.
                if (timerScr != null && (int)timerTime == 0)
                {
                    if (btnHelper.isTimerRunning)
                    {
                        if (btnHelper.isScoreSet)
                        {
                            scoreTrf.gameObject.SetActive(true);
                        }
                        btnHelper.isTimerRunning = false;
                        btnHelper.hlTrf.GetComponent<Renderer>().enabled = false;
                    }
                }
            }
        }


    }
    /// <summary>
    /// Waits 0.2 seconds, then starts the lesson navigation's forward helper animation.
    /// </summary>
    IEnumerator StarAnimHelper()
    {
        yield return new WaitForSeconds(0.2f);
        CyvibexController._LessonNavigation.AnimHelperToFwd(0);
    }

    /// <summary>
    /// Applies the first BibleHint button directly, with no prompt and no balance check, although
    /// OnClickOkTaskMessageBox still charges its price. It does nothing when no such hint is
    /// enabled.
    /// </summary>
    public void ShowBibleHintForce()
    {
        for (int i = 0; i < _hintsProp.Length; i++)
        {
            if (_hintsProp[i].name == HintButtonName.BibleHint)
            {
                selectedButtonId = i;
                OnClickOkTaskMessageBox("BibleHint");
                return;
            }
        }
    }
    /// <summary>
    /// Free hints without a description apply at once. Others ask for confirmation if the diamond
    /// total covers the price, or else show a not-enough message. A non-empty description swaps the
    /// price prompt for that text and removes the Open button.
    /// </summary>
    void ShowHintDescription(int i,
                             string modeStr = "",
                             string description = "")
    {
        // These locals hide the panel's own hiddenPos and shownPos fields and place the box just
        // above the panel.
        Vector2 hiddenPos = new Vector2(0, -ScreenHeight / 2 - padding);
        Vector2 shownPos = new Vector2(0, -ScreenHeight / 2 + NaviBarHeight + DraggablePanel.panelHeight);

        // Compares against the price after any discount, the same amount charged in
        // OnClickOkTaskMessageBox.
        needScore = _hintsProp[i].score;

        // The free path needs selectedButtonId, which Update has not set yet, so it is assigned
        // here first.
        if (needScore <= 0 && description == "")
        {
            selectedButtonId = i;
            OnClickOkTaskMessageBox(modeStr);
            return;
        }
        Settings.ApplyAdditionalScoreDiscount(ref needScore);
        // The balance counts both the stored diamonds and those earned in the current task.
        if ((Scores.TotalAdditionalScores + taskScript.TaskAdditionalScoreForGlobal) >= needScore)
        {
            // Without a description, the text is the localized offer, a line break, the price and
            // the #d# marker. For a price of 5 it ends in "5#d#".
            string mesText = description != "" ? description : Localization.Translate("OpenHintFor") + "\n" + needScore.ToString() + "#d#";
            // modeStr is given to the box and comes back as the argument of the OK or close
            // handler.
            messageBox = MessageBox.ShowAsPanel(mesText, hiddenPos, shownPos, "", modeStr, description == "" ? Localization.Translate("Open") : "");
            messageBox.SubscribeOnClickOkEvent(OnClickOkTaskMessageBox);
            messageBox.SubscribeOnCloseEvent(OnCloseTaskMessageBox);
        }
        else
        {
            messageBox = MessageBox.ShowAsPanel(Localization.Translate("NotEnoughPoints"), hiddenPos, shownPos, "", Localization.Translate("Cancel"));
            // The not-enough box is wired to the close handler, so confirming it applies no hint.
            messageBox.SubscribeOnClickOkEvent(OnCloseTaskMessageBox);
            messageBox.SubscribeOnCloseEvent(OnCloseTaskMessageBox);
        }
        // Brings up the diamond panel in mode 2 while the box is open, and refreshes it with a
        // change of 0.
        DiamondScorePanel.Instance.SetVisibilityMode(2);
        DiamondScorePanel.Instance.AddAdditionalScore(0);
    }

    /// <summary>
    /// Applies the chosen hint for selectedButtonId, then charges and unlocks the achievement. It
    /// needs a valid selectedButtonId; ShowBibleHintForce sets it to the Bible hint's button.
    /// </summary>
    public void OnClickOkTaskMessageBox(string _modeStr)
    {
        // selectedButtonId must be a valid index here. Update, ShowHintDescription and
        // ShowBibleHintForce set it before the call.
        HintButtonHelper btnHleper = buttonScripts[selectedButtonId].GetComponent<HintButtonHelper>();
        Transform scoreTr = buttonScripts[selectedButtonId].transform.Find("Score");



        Vector2 hiddenPosBox = new Vector2(0f, -ScreenHeight / 2 - padding);
        Vector2 shownPosBox = new Vector2(0f, -ScreenHeight / 2 + GetNaviBarHeight() + padding);
        DraggingHandler.StateOfShow animShowPanel = DraggingHandler.StateOfShow.Hidden;
        // Matches the mode strings chosen in Update. Any other string skips the effect but still
        // runs the charging and notification below.
        switch (_modeStr)
        {
            case "WebHelp":
                messageBox = MessageBox.ShowAsPanel(_hintsProp[selectedButtonId].text, hiddenPosBox, shownPosBox, "",
                    "WebHelp");
                messageBox.SubscribeOnCloseEvent(OnMessageBoxShowEnd);
                // WebHelp and HintText leave the panel in ChildShown, and OnMessageBoxShowEnd
                // hides it fully when their box closes. FriendHelp keeps the default Hidden.
                animShowPanel = DraggingHandler.StateOfShow.ChildShown;
                break;
            case "FriendHelp":
                messageBox = MessageBox.ShowAsPanel(_hintsProp[selectedButtonId].text, hiddenPosBox, shownPosBox, "",
                    "FriendHelp");
                messageBox.SubscribeOnCloseEvent(OnMessageBoxShowEnd);
                break;
            case "BibleHint":
                // Acts only when a Bible panel and a lesson scene exist. Otherwise this mode
                // applies no effect but is still charged below.
                if (BibleHintPanel.IsInstance && CyvibexController._LessonScene != null)
                {
                    BibleHintPanel.Instance.openReasonTag = "hint";
                    BibleHintPanel.Instance.AnimToShowPanel(0.5f);
                    string tx = this._hintsProp[this.selectedButtonId].text;
                    string bibleText = string.Empty;

                    // Takes the text between the first pair of braces. For "a {X} b" the reference
                    // is "X", and text without braces gives an empty string.
                    string reference = Regex.Match(tx, "(?<=\\{).*?(?=\\})").Groups[0].Value;

                    BibleHintPanel.Instance.SetBibleTexts(CyvibexController._LessonScene.lesson.bibleTexts, bibleText, reference);
                }
                break;
            case "HintText":
                messageBox = MessageBox.ShowAsPanel(_hintsProp[selectedButtonId].text, hiddenPosBox, shownPosBox, "",
                    "FirstHelp");
                messageBox.SubscribeOnCloseEvent(OnMessageBoxShowEnd);
                animShowPanel = DraggingHandler.StateOfShow.ChildShown;
                break;
            case "Hand":
                // The hand helper's default position is set to the tapped button before it is
                // shown.
                taskScript.SetHandHelperDefPos(buttonScripts[selectedButtonId].transform.position);
                taskScript.ShowHelper(true);
                break;
            case "Letters":
                buttonScripts[selectedButtonId].GetComponentInChildren<CircleTimerScript>().timStart();
                taskScript.StartTaskHintsEffect(_hintsProp[selectedButtonId].timer);
                if (btnHleper.isScoreSet)
                {
                    scoreTr.gameObject.SetActive(false);
                }
                btnHleper.isTimerRunning = true;
                break;
        }
        btnHleper.hlTrf.GetComponent<Renderer>().enabled = true;

        // The price is discounted again here, so the amount charged matches what
        // ShowHintDescription offered.
        int additScoreInt = _hintsProp[selectedButtonId].score;
        Settings.ApplyAdditionalScoreDiscount(ref additScoreInt);

        // The panel slides out using the show state chosen above.
        AnimToHidePanel(0.5f, animShowPanel);
        if (additScoreInt > 0)
        {
            DiamondScorePanel.Instance.HidePanel();
        }
        else if (_modeStr == "Hand")
        {
            btnHleper.hlTrf.GetComponent<Renderer>().enabled = false;
        }

        if (additScoreInt > 0)
        {
            // For a discounted price of 5, a cyan "-5" flies from the button. The amount is
            // removed from the task total and from the diamond panel.
            ScoreFly.Show(base.transform.parent, "-" + additScoreInt.ToString(), buttonScripts[selectedButtonId].transform.position,
                                -1f, Color.cyan, true);
        }

        // This call runs even when the price is 0.
        taskScript.AddTaskAdditionalScore(-additScoreInt);
        if (additScoreInt != 0)
        {
            DiamondScorePanel.Instance.AddAdditionalScore(-additScoreInt);
        }

        // The first-hint achievement is unlocked on every applied hint. The signed-in flag is
        // passed to the achievement handler.
        if (PlayGamesScript.signedIn)
        {
            PlayGamesScript.UnlockAchievement("ACHIEVEMENT_ID_PLACEHOLDER");
        }

        CyvibexController.achievementHandler.UnlockAchievement(CyvibexController.AchievementsIds.FirstHintUsed, PlayGamesScript.signedIn);

        // Tells the task which mode was applied, after all the panel-side steps.
        taskScript.HintRequested(_modeStr);
    }

    /// <summary>
    /// Switches off the button's glow when a box closes. A Letters hint keeps its glow while its
    /// countdown runs, because Update clears it at zero.
    /// </summary>
    public void OnCloseTaskMessageBox(string _modeStr)
    {
        if (buttonScripts != null)
        {
            // selectedButtonId must index a button whenever buttonScripts exists.
            ButtonS btnScr = buttonScripts[selectedButtonId];
            if (btnScr == null) { return; }

            HintButtonHelper btnHleper = btnScr.GetComponent<HintButtonHelper>();
            if (btnHleper == null) { return; }

            if (_modeStr == "HintText" || _modeStr == "BibleHint" || _modeStr == "WebHelp")
            {
                btnHleper.hlTrf.GetComponent<Renderer>().enabled = false;
            }
            else if (_modeStr == "FirstHelp")
            {
                taskScript.ShowFirstHelpEffect(0f);
                btnHleper.hlTrf.GetComponent<Renderer>().enabled = false;
            }
            else if (_modeStr == "Hand")
            {
                btnHleper.hlTrf.GetComponent<Renderer>().enabled = false;
            }
            else if (_modeStr == "Letters" && !btnHleper.isTimerRunning)
            {
                btnHleper.hlTrf.GetComponent<Renderer>().enabled = false;
            }
        }
    }

    void OnMessageBoxShowEnd(string mode)
    {
        // Unity's overloaded null check catches a panel destroyed before its box closed.
        if (this == null || gameObject == null) { return; }

        if (selectedButtonId != -1 && _hintsProp != null)
        {
            HintProp prop = _hintsProp[selectedButtonId];
            // Only these four kinds turn their glow off here. BibleHint and FirstLetter are
            // handled elsewhere.
            if ((buttonScripts != null && prop.name == HintButtonName.FriendHelp)
              || prop.name == HintButtonName.WebHelp
              || prop.name == HintButtonName.HelpText
              || prop.name == HintButtonName.HelpHand)
            {
                ButtonS btn = buttonScripts[selectedButtonId];
                if (btn != null)
                {
                    HintButtonHelper helper = btn.GetComponent<HintButtonHelper>();
                    if (helper != null && helper.hlTrf != null)
                    {
                        Renderer renderer = helper.hlTrf.GetComponent<Renderer>();
                        if (renderer != null)
                        {
                            renderer.enabled = false;
                        }
                    }
                }
            }
        }

        // Completes the slide-out for hints that left the panel in ChildShown, with a duration of
        // 0.
        if (State == DraggingHandler.StateOfShow.ChildShown)
        {
            AnimToHidePanel(0, DraggingHandler.StateOfShow.Hidden);
        }
    }
}
