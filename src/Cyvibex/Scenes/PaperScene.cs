/*
 * Runs a five-page swipeable invitation screen for paper lessons, with a score board, Spine
 * character animations and a voice-over clip for each page. InitScene relies on texts stored by
 * SetText and spines assigned by SetSpineGO. It builds the pages off screen, picks the page range
 * from the static mode flags, and slides the first page in. SlideManage and the SlideNSetState
 * methods then switch pages, while Update turns swipes and button presses into page changes or a
 * CloseScene call carrying a response and the current page tag. On the last page, accepting opens
 * a web view to collect an address, shares an email, and polls the backend once the app returns to
 * the foreground.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using Firebase.Database;
using Firebase.Extensions;
using Cyvibex.Common;
using Cyvibex.Handlers;
using Cyvibex.L10n;
using Cyvibex.Models;
using Cyvibex.Models.Results;
using Cyvibex.Models.TaskParts;
using Cyvibex.Models.Tasks;
using static Cyvibex.Net.Backend;
using Cyvibex.TaskScripts;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Utils;
using Spine;
using Spine.Unity;
using UnityEngine;
namespace Cyvibex.Scenes {
/// <summary>
/// A system scene whose pages are child objects of this transform; the static mode flags persist
/// between openings and are cleared by ClearState before each close.
/// </summary>
public class PaperScene : SystemScene {
  /// <summary>
  /// Story frames copied from the current animated-story task; DelayPlay passes them with a key to
  /// pick the voice-over clip.
  /// </summary>
  private storyFrame[] movCamFrames;
  /// <summary>
  /// Result string passed to CloseScene. It is set to "engagement" or "magnet" by InitScene, and to
  /// "accepted" as soon as the yes button is created.
  /// </summary>
  string response = "";
  /// <summary>
  /// Tag of the page most recently activated, set by each page's state method and sent with every
  /// CloseScene call.
  /// </summary>
  string param = "";
  /// <summary>
  /// Root objects of pages 0 to 4; an inactive page sits one slideMoveStep to the side.
  /// </summary>
  private GameObject[] slide;
  private GameObject[] dot;
  /// <summary>
  /// Clone of kidsSpine made in InitScene and parented to page 1, where it plays the alert
  /// animation.
  /// </summary>
  private SkeletAnimControl kidsSpine;
  private SkeletAnimControl kidsSpine2;
  private SkeletAnimControl getBlankSpine;
  private SkeletAnimControl fillBlankSpine;
  private SkeletAnimControl sendBlankSpine;
  private SkeletAnimControl magnetSpine;
  private SkeletAnimControl giveDeviceSpine;
  private GameObject bg;
  private CustomParticles pEmitter;
  private GameObject panelObj;
  private Vector2 panelSize;
  private ButtonS_UI backBtn;
  private ButtonS_UI acceptBtn, yesBtn, laterBtn, forwardBtn, backwardBtn;
  private ISunText spineText;
  /// <summary>
  /// Index of the current page; it is committed only when the incoming page's tween completes,
  /// except on the engagement magnet page.
  /// </summary>
  private int slideNum;
  /// <summary>
  /// slideMinNum and slideMaxNum bound the reachable pages; InitScene narrows them for engagement
  /// and by-button modes.
  /// </summary>
  private int slideMinNum = 0;
  private int slideMaxNum = 4;
  private float arrowBtnXPos;
  /// <summary>
  /// Safe aspect used to centre the background; it stays 0 when there is no background object.
  /// </summary>
  private float aspect;
  /// <summary>
  /// bgInitPos is the background's x on page 0, and bgMoveStep is how far it shifts per page index.
  /// </summary>
  private float bgInitPos;
  private float bgMoveStep;
  /// <summary>
  /// Seconds since the last page activation; it gates swipes and the delayed reveal of the back
  /// button on page 4.
  /// </summary>
  private float idleTime;
  /// <summary>
  /// True while a page transition is running, which blocks the arrow buttons in Update.
  /// </summary>
  private bool changeSlides;
  /// <summary>
  /// Shared across instances; the property setters make engagement and by-button modes exclusive,
  /// and magnet mode is checked first in InitScene.
  /// </summary>
  private static bool engagemenMode;
  private static bool byButtonMode;
  private static bool showMagnet = false;
  Captcha cap;
  public Color yellowColor = ColorUtils.cyvibexColors[CyvibexColors.Yellow];
  /// <summary>
  /// First and minimum page index in by-button mode.
  /// </summary>
  public int slideNumStartFrom = 2;
  public float btnBackDelay = 1.5f;
  public float slideChangeTime = 0.4f;
  /// <summary>
  /// Horizontal offset of an off-screen page, also used as the full distance a page travels.
  /// </summary>
  public float slideMoveStep = ScreenWidth;
  private string head1Txt;
  private string head2Txt;
  private string head3Txt;
  private string head4Txt;
  private string head5Txt;
  private string congratsTxt;
  private string attentionTxt;
  private string yesTxt;
  private string noTxt;
  private string head1EngmntTxt;
  private string laterTxt;
  private string acceptTxt;
  private string note2Txt;
  private string note3Txt;
  private string note4Txt;
  private string note5Txt;
  private string scoreTxt;
  private string magnet0Txt;
  private string mailBodyTxt;
  private string getRequestTxt;
  private string capBtnTxt;
  private string capQuestionTxt;
  private string capAnswerTxt;
  /// <summary>
  /// Two score text lines, filled in by ScoreBoard and animated by ScoreCount on page 0.
  /// </summary>
  private ISunText[] scoreBoardLines;
  /// <summary>
  /// WasEmailReceived, DidGetServerResponse and EmailCheckInProgress carry state between the server
  /// callback and the CheckEmail loop. AutoAccept passes a confirmed result on to Update.
  /// </summary>
  private bool WasEmailReceived = false;
  private bool DidGetServerResponse = false;
  private bool AutoAccept = false;
  private bool EmailCheckInProgress = false;
  private static bool active = false;
  public static bool isActive {
    get { return active; }
  }

  /// <summary>
  /// Turning engagement mode on clears by-button mode; turning it off leaves the other flag
  /// untouched.
  /// </summary>
  public static bool EngagementMode{
      get { return engagemenMode; }
      set {
        engagemenMode = value;
        if (value == true)
          byButtonMode = false;
      }
  }
	/// <summary>
	/// Turning by-button mode on clears engagement mode, mirroring EngagementMode.
	/// </summary>
	public static bool ByButtonMode{
    get { return byButtonMode; }
    set {
      byButtonMode = value;
      if (value == true)
        engagemenMode = false;
    }
    
  }

  public static bool ShowMagnet {
    get { return showMagnet; }
    set { showMagnet = value; }
}

/// <summary>
/// Becomes true only after the web view returns an address or the captcha is cancelled. It switches
/// page 4 to the accept layout and enables the email check when the app resumes.
/// </summary>
public bool userWantAccept = false;
/// <summary>
/// Age cutoff that picks the text, voice and email variants; the default 13 is replaced from
/// Features in OnStart.
/// </summary>
public int thresholdAge = 13;
/// <summary>
/// Lesson progress read by SetText and Slide0SetState; 99 or more selects the HEAD1 text and the
/// SLIDE1 voice, anything lower selects the B variants.
/// </summary>
public static float TotalProgress = 0f;

/// <summary>
/// Reads the age cutoff, adds a full-screen BoxCollider2D to the lesson scene object, and marks the
/// scene active.
/// </summary>
protected override void OnStart() {
    thresholdAge = Features.GetInt("thresholdAge", 13);
    var obj = CyvibexController._LessonScene.gameObject;
    var collider2d = obj.AddComponent<BoxCollider2D>();
    collider2d.size = new Vector2(CyvibexController.ScreenWidth, CyvibexController.ScreenHeight);
    active = true;
}

Coroutine delayCo, delayPlayCo, checkEmailCo;
GameObject header0Obj, scoreBoardObj;
GameObject header1Obj; ISunText note1Obj;
GameObject header2Obj; ISunText note2; Coroutine slide3Co;
GameObject header3Obj; ISunText note3; Coroutine slide4Co;
ISunText header4, note4st;
Coroutine scoreCountCo;
WebViewScreen webViewScreen;
ScrollingHandler scroller;
/// <summary>
/// Stores each localized text by key. Paired keys such as HEAD1/HEAD1B, NOTE5/NOTE5B and
/// MAILBODY/MAILBODYB write the same field under opposite conditions, so only the variant that fits
/// progress or age is kept, whatever the key order. NOTE2 and NOTE2C both write note2Txt
/// unconditionally, so whichever arrives last is kept. Age checks use thresholdAge as it stands
/// when the text arrives. Unknown keys are ignored.
/// </summary>
protected override void SetText(storyImage storyImg) {
    switch (storyImg.key) {
        case "HEAD1_SECTIONDONE":
            head1EngmntTxt = storyImg.textContent;
            break;
        case "HEAD1":
            if(TotalProgress >= 99f)
                head1Txt = storyImg.textContent;
            break;
        case "HEAD1B":
            if(TotalProgress < 99f)
                head1Txt = storyImg.textContent;
            break;
        case "HEAD2":
            head2Txt = storyImg.textContent;
            break;
        case "HEAD3":
            head3Txt = storyImg.textContent;
            break;
        case "HEAD4":
            head4Txt = storyImg.textContent;
            break;
        case "HEAD5":
            head5Txt = storyImg.textContent;
            break;
        case "NOTE2":
            note2Txt = storyImg.textContent;
            break;
        case "NOTE2C":
            note2Txt = storyImg.textContent;
            break;
        case "NOTE3":
            note3Txt = storyImg.textContent;
            break;
        case "NOTE4":
            note4Txt = storyImg.textContent;
            break;
        case "NOTE5":
            if (Settings.UserAge < thresholdAge)
                note5Txt = storyImg.textContent;
            break;
        case "NOTE5B":
            if (Settings.UserAge >= thresholdAge)
                note5Txt = storyImg.textContent;
            break;
        case "CONGRATS":
            congratsTxt = storyImg.textContent.ToUpper();
            break;
        case "ATTENTION":
            attentionTxt = storyImg.textContent;
            break;
        case "ACCEPT":
            acceptTxt = storyImg.textContent;
            break;
        case "YES":
            yesTxt = storyImg.textContent;
            break;
        case "LATER":
            laterTxt = storyImg.textContent;
            break;
        case "BOARDHEAD":
            scoreTxt = storyImg.textContent;
            break;
        case "MAGNET0":
            magnet0Txt = storyImg.textContent;
            break;
        case "MAILBODY":
            if (Settings.UserAge < thresholdAge)
                mailBodyTxt = storyImg.textContent;
            break;
        case "MAILBODYB":
            if (Settings.UserAge >= thresholdAge)
                mailBodyTxt = storyImg.textContent;
            break;
        case "CAP_BTN":
            capBtnTxt = storyImg.textContent;
            break;
        case "GETREQUEST":
            getRequestTxt = storyImg.textContent;
            break;
        default:
            break;
    }
}

/// <summary>
/// Gives each bubble's text a fully transparent shadow and empties the text of the first bubble
/// only.
/// </summary>
protected override void SetBubbles(Task.Area areaData, int i) {
    bubbleObj = areaData.oArea;
    var t = bubbleObj.GetComponentInChildren<ISunText>();
    t.SetShadow(new Color(0, 0, 0, 0), new Vector2());
    if (i == 0) {
        t.text = "";
    }
}

/// <summary>
/// Claims the spines by array position: 0 is the kids character, then 1 fill, 2 send, 3 get, 4
/// magnet and 5 device. Positions 1 to 5 are optional and are read only if position 0 exists. Each
/// scale multiplies the spine's existing local scale. Every spine except the kids one is hidden
/// until its page activates it. The base method runs last with the same array.
/// </summary>
protected override void SetSpineGO(SkeletAnimControl[] skAnimCtrls) {
    skeletonAnimCtrls = skAnimCtrls;
    float scale = .48f;
    if (skeletonAnimCtrls != null) {
        if (skeletonAnimCtrls.Length > 0) {
            kidsSpine = skeletonAnimCtrls[0];
            kidsSpine.name = "Kids_Spine";
            kidsSpine.transform.SetParent(this.transform);
            kidsSpine.transform.localScale *= scale;
            // Loops whatever animation the kids skeleton already has set; InitScene later replaces
            // the animation name.
            kidsSpine.PlayAnim(0, kidsSpine.SkeletonAnimation.AnimationName, true);
            if (skeletonAnimCtrls.Length > 1)
                if (skeletonAnimCtrls[1] != null) {
                    scale = .63f;
                    this.fillBlankSpine = skeletonAnimCtrls[1];
                    this.fillBlankSpine.name = "Fill_Spine";
                    this.fillBlankSpine.transform.SetParent(this.transform);
                    this.fillBlankSpine.transform.localScale*=scale;
                    // A zero-duration DOTween rotation, so the 2.78-degree tilt applies at once.
                    this.fillBlankSpine.transform.DOLocalRotate(new Vector3(0, 0, 2.78f), 0);
                    this.fillBlankSpine.PlayAnim(0, "0_fill", 3f);
                    this.fillBlankSpine.gameObject.SetActive(false);
                }
            if (skeletonAnimCtrls.Length > 2)
                if (skeletonAnimCtrls[2] != null) {
                    scale = .43f;
                    this.sendBlankSpine = skeletonAnimCtrls[2];
                    this.sendBlankSpine.name = "Send_Spine";
                    this.sendBlankSpine.transform.SetParent(this.transform);
                    this.sendBlankSpine.transform.localScale*=scale;
                    this.sendBlankSpine.transform.DOLocalRotate(new Vector3(0, 0, 2.78f), 0);
                    this.sendBlankSpine.PlayAnim(0, "0_send", 1.5f);
                    this.sendBlankSpine.gameObject.SetActive(false);
                }
            if (skeletonAnimCtrls.Length > 3)
                if (skeletonAnimCtrls[3] != null) {
                    scale = .43f;
                    this.getBlankSpine = skeletonAnimCtrls[3];
                    this.getBlankSpine.name = "Get_Spine";
                    this.getBlankSpine.transform.SetParent(this.transform);
                    this.getBlankSpine.transform.localScale*=scale;
                    this.getBlankSpine.transform.DOLocalRotate(new Vector3(0, 0, 2.78f), 0);
                    this.getBlankSpine.PlayAnim(0, "0_get", 1.5f);
                    this.getBlankSpine.gameObject.SetActive(false);
                }
            if (skeletonAnimCtrls.Length > 4)
                if (skeletonAnimCtrls[4] != null) {
                    scale = 3f;
                    this.magnetSpine = skeletonAnimCtrls[4];
                    this.magnetSpine.name = "Magnet_Spine";
                    this.magnetSpine.transform.SetParent(transform);
                    this.magnetSpine.transform.localScale*=scale;
                    // Places the magnet slightly below the screen centre, at z -1 in front of the
                    // page.
                    this.magnetSpine.transform.localPosition = new Vector3(0, -0.07f * ScreenHeight, -1);
                    this.magnetSpine.PlayAnim(0, "0_idle", 0.9f);
                    this.magnetSpine.gameObject.SetActive(false);
                }
            if (skeletonAnimCtrls.Length > 5)
                if (skeletonAnimCtrls[5] != null) {
                    scale = .53f;
                    this.giveDeviceSpine = skeletonAnimCtrls[5];
                    this.giveDeviceSpine.name = "GiveDevice_Spine";
                    giveDeviceSpine.transform.SetParent(transform);
                    giveDeviceSpine.transform.localScale *= scale;
                    this.giveDeviceSpine.transform.localPosition = new Vector3(0, 0, -1);
                    this.giveDeviceSpine.gameObject.SetActive(false);
                }
        }
    }
    base.SetSpineGO(skAnimCtrls);
}
override protected string sceneName() {
    return "paperInvite";
}
/// <summary>
/// Waits, then unmutes voice-over and plays the clip whose key matches frame_text. Clearing
/// delayPlayCo afterwards tells the page methods that nothing is pending; those methods stop any
/// earlier run before starting a new one.
/// </summary>
IEnumerator DelayPlay(string frame_text, float delay) {
    yield return new WaitForSeconds(delay);
    CyvibexController.voiceOverAudio.MuteAll(false);
    CyvibexController.voiceOverAudio.PlayKeyAudio(movCamFrames, frame_text);
    delayPlayCo = null;
    yield return null;
}

/// <summary>
/// Grows an object from its hidden zero scale to full size after the delay, over 40% of the page
/// change time.
/// </summary>
IEnumerator DelayShow(GameObject obj, float delay) {
    yield return new WaitForSeconds(delay);
    obj.transform.DOScale(Vector3.one, 0.4f * slideChangeTime);
    yield return null;
}
/// <summary>
/// Moves from the current page to nextSlideNum. It disables both arrows, activates the incoming
/// page, and slides the outgoing page away; the outgoing page is deactivated only when its tween
/// ends. t1 shortens the tween by the distance already dragged: with slideChangeTime 0.4 and the
/// page dragged a quarter width, t1 is 0.4 × 0.75 = 0.3 s. It returns -1 if the target is null or
/// below the minimum, 0 for the engagement magnet page, and otherwise slideNum before the callback
/// updates it.
/// </summary>
int SlideManage(int nextSlideNum) {
    changeSlides = true;

    backwardBtn.Enabled = false;
    forwardBtn.Enabled = false;
    // Going backward pushes the current page off to the right (+slideMoveStep), going forward
    // pushes it to the left.
    int sign = nextSlideNum < slideNum ? 1 : -1;
    var t1 = slideChangeTime * (slideMoveStep - Math.Abs(slide[slideNum].transform.localPosition.x)) / slideMoveStep;

    if (slide[nextSlideNum] == null || nextSlideNum < slideMinNum)
        return -1;
    else {
        backBtn.gameObject.transform.DOScale(Vector3.zero, 0.4f * slideChangeTime);
        if (bg != null)
            bg.transform.DOLocalMoveX(bgInitPos - bgMoveStep * (nextSlideNum), slideChangeTime);
        switch (nextSlideNum) {
            case 0:
                Slide0SetState(true);
                break;
            case 1:
                // In engagement mode page 1 is the magnet view, not Slide1SetState.
                if(engagemenMode)
                    SlideMagnetState(true);
                else
                    Slide1SetState(true);
                break;
            case 2:
                Slide2SetState(true);
                break;
            case 3:
                Slide3SetState(true);
                break;
            case 4:
                Slide4SetState(true);
                break;
        }
        if(!engagemenMode)
            transform.Find("Dot" + nextSlideNum.ToString()).GetComponent<SunSprite>().Color = yellowColor;

        int oldSlideNum = slideNum;
        var n = slide[slideNum].transform.DOLocalMoveX(sign * slideMoveStep, t1).OnComplete(delegate {
            switch (oldSlideNum) {
                case 0:
                    Slide0SetState(false);
                    break;
                case 1:
                    Slide1SetState(false);
                    break;
                case 2:
                    Slide2SetState(false);
                    break;
                case 3:
                    Slide3SetState(false);
                    break;
                case 4:
                    Slide4SetState(false);
                    break;
            }
            if(!engagemenMode)
                transform.Find("Dot" + oldSlideNum.ToString()).GetComponent<SunSprite>().Color = Color.white;
        });
        // The magnet view has no incoming page tween, so the page number is committed and the
        // transition ends at once, with the forward arrow hidden.
        if (engagemenMode && nextSlideNum==1) {
            forwardBtn.Enabled = false;
            forwardBtn.gameObject.transform.DOScale(Vector3.zero, 0.4f * slideChangeTime);
            slideNum = nextSlideNum;
            changeSlides = false;
            return 0;
        }

        // When the incoming page reaches the centre, the back button reveal restarts and each
        // arrow is shown only if a page exists beyond it. Then slideNum is committed, input is
        // unblocked, and swipe tracking moves to this page's ScrollingHandler.
        var z = slide[nextSlideNum].transform.DOLocalMoveX(0, t1).OnComplete(delegate {
            if (delayCo != null)
                StopCoroutine(delayCo);
            if (backBtn.gameObject.activeSelf)
                delayCo = StartCoroutine(DelayShow(backBtn.gameObject, btnBackDelay));
            if (nextSlideNum == slideMinNum) {
                backwardBtn.gameObject.transform.DOScale(Vector3.zero, 0.4f * slideChangeTime);
            }
            else {
                backwardBtn.gameObject.transform.DOScale(Vector3.one, 0.4f * slideChangeTime);
                backwardBtn.Enabled = true;
            }
            if (nextSlideNum == slideMaxNum) {
                forwardBtn.gameObject.transform.DOScale(Vector3.zero, 0.4f * slideChangeTime);
            }
            else {
                forwardBtn.gameObject.transform.DOScale(Vector3.one, 0.4f * slideChangeTime);
                forwardBtn.Enabled = true;
            }
            slideNum = nextSlideNum;
            changeSlides = false;
            scroller = slide[nextSlideNum].GetComponent<ScrollingHandler>();
            InitScrollController();
        });
        return slideNum;
    }
}
/// <summary>
/// Creates an empty "Header" object at pos under parentTrf. It holds a title bubble 88% of the
/// screen width by 14.6% of its height, with a transparent background, white text, no typewriter
/// effect and an upper-centre anchor.
/// </summary>
GameObject CreateHeader(Transform parentTrf, Vector3 pos, string caption) {
    GameObject head = new GameObject("Header");
    head.transform.SetParent(parentTrf);
    head.transform.localPosition = pos;
    BubbleUI_Script.Create(caption, new Vector2(0.88f * ScreenWidth, 0.146f * ScreenHeight), "Title", head.transform, -1,
        false, 0, 0, new Vector4(0.0f, 0.0f, 0.0f, 0.0f), "",
        new Color(1f, 1f, 1f, 0f),
        Color.white, new Color(1f, 1f, 1f, 0f),
        useTypeWriting: false, TaskUtils.Anchor.UpperCenter);
    return head;
}
/// <summary>
/// Creates a canvas-sorted note text of size dim at pos. A colour equal to TaskUtils.colorZero,
/// which the parameter default is compared against, falls back to white.
/// </summary>
ISunText CreateNote(GameObject parent, Vector3 pos, Vector2 dim, string caption, Color c = default(Color)) {
    ISunText t = UTextCreate.CreateUiTextGO(parent, "NoteText");
    t.TextContainerSize = dim;
    t.EnableCanvas = true; t.canvasOverrideSorting = true;
    if (c == TaskUtils.colorZero) t.color = Color.white;
    else t.color = c;
    t.transf.localPosition = pos;
    t.text = caption;
    t.FontSize(35, 25);
    return t;
}
/// <summary>
/// Shows the magnet view. A new header starts one screen width to the left and slides to the centre
/// in 0.5 s. A new check-mark accept button pops in with an OutBack ease at 40% of the height below
/// centre, and Update closes the scene when it is pressed. The MAGNET clip plays after 0.4 s.
/// </summary>
void SlideMagnetState(bool state) {
    if (state)
        param = "paperscene_magnet";

    GameObject header = CreateHeader(transform, new Vector3(-ScreenWidth, 0.38f * ScreenHeight, -1), magnet0Txt);
    header.GetComponentInChildren<ISunText>().TextContainerSize = new Vector2((float)(0.88 * ScreenWidth), (float)(0.2 * ScreenHeight));
    magnetSpine.gameObject.SetActive(state);

    acceptBtn = ButtonS_UI.CreateButtonS(this.transform,
        new Vector3(0, (float)(-0.4 * ScreenHeight), -10f),
        ButtonTypes.CheckMark, new Vector2(64, 64), ButtonColors.Red);
    acceptBtn.transform.localScale = Vector3.zero;
    header.transform.DOLocalMoveX(0, 0.5f);
    acceptBtn.transform.DOScale(Vector3.one, 0.5f).SetEase(Ease.OutBack);
    if (delayPlayCo != null)
        StopCoroutine(delayPlayCo);
    delayPlayCo = StartCoroutine(DelayPlay("MAGNET", 0.4f));
    if (backBtn.gameObject.activeSelf)
        delayCo = StartCoroutine(DelayShow(backBtn.gameObject, btnBackDelay));
}

/// <summary>
/// Shows or hides page 0. The header and score board are created once and then only toggled, so the
/// first call must pass true. The star emitter is created under the kids spine on each activation
/// and destroyed on deactivation. Engagement mode plays SECTIONDONE; otherwise progress picks
/// SLIDE1 or SLIDE1B.
/// </summary>
void Slide0SetState(bool state) {
    kidsSpine.gameObject.SetActive(state);
    if (state) {
        param = "paperscene_slide1";
        idleTime = 0;
        if (header0Obj == null)
            header0Obj = CreateHeader(
              slide[0].transform,
              new Vector3(
                0,
                0.417f * ScreenHeight,
                -1),
              head1Txt);
        if (scoreBoardObj == null)
            scoreBoardObj = ScoreBoard(
              slide[0],
              new Vector3(
                0,
                -0.18f * ScreenHeight,
                -1),
              new Vector2(
                0.313f * ScreenHeight,
                0.167f * ScreenHeight),
              scoreBoardLines);
        pEmitter = CustomParticles.CreateInstance(
          kidsSpine.transform,
          "Textures/star");
        pEmitter.SetProperties(2.5f, 30, 50, -70, 15);
        pEmitter.transform.localPosition = new Vector3(
          0,
          2.813f * ScreenHeight,
          1f);

        pEmitter.Play();

        if (delayPlayCo != null)
            StopCoroutine(delayPlayCo);
        string p_text = "";
        if(engagemenMode)
          p_text = "SECTIONDONE";
        else
          if(TotalProgress < 99f)
            p_text = "SLIDE1B";
          else 
            p_text = "SLIDE1";
        delayPlayCo = StartCoroutine(DelayPlay(p_text, 0.4f));
    } else {
        Destroy(pEmitter.gameObject);
    }
    header0Obj.SetActive(state);
    scoreBoardObj.SetActive(state);
}

/// <summary>
/// Shows or hides page 1 with the alert clone of the kids character. The header and note are
/// created on the first activation; the note text is then set to the header's font size so both
/// read at one size.
/// </summary>
void Slide1SetState(bool state) {
    kidsSpine2.gameObject.SetActive(state);
    if (state) {
        param = "paperscene_slide2";
        idleTime = 0;
        if (header1Obj == null)
            header1Obj = CreateHeader(
              slide[1].transform,
              new Vector3(
                0,
                0.417f * ScreenHeight,
                -1),
              head2Txt);
        if (note1Obj == null) {
            note1Obj = CreateNote(
              slide[1],
              new Vector3(
                0,
                -0.24f * ScreenHeight,
                -1),
              new Vector2(
                0.75f * ScreenWidth,
                0.188f * ScreenHeight),
              note2Txt, yellowColor);
            note1Obj.FontSize(header1Obj.GetComponentInChildren<ISunText>().fontSize);
        }
        if (delayPlayCo != null)
            StopCoroutine(delayPlayCo);
        delayPlayCo = StartCoroutine(DelayPlay("SLIDE2", 0.1f));
    }
    header1Obj.SetActive(state);
    note1Obj.gameObj.SetActive(state);
}

/// <summary>
/// Shows the captcha sliding up from 1.1 screen heights below to the centre at z -200, in front of
/// the page. Only an OK reporting true continues to the web view; cancel goes straight to the
/// accept layout.
/// </summary>
void ShowCaptcha() {
    string capTitle = Localization.Translate("captcha_share_title");
    string capNote = Localization.Translate("captcha_share_note");
    cap = Captcha.CreateCaptcha("Captcha",
    this.transform, new Vector3(0, 0, -200),
    new Vector3(0, -1.10f * ScreenHeight, -200), capTitle, capNote, capBtnTxt, "123456789.0<");
    cap.SubscribeToOkButtonClick((bool boolVar) =>
    {
        if (boolVar == true)
        {
            OnInputDialogOkButtonClick();
        }
    });
    cap.SubscribeToCancelButtonClick(OnInputDialogCancelButtonClick);
}

/// <summary>
/// Hides the dialog panel and the yes and later buttons, then opens the address web view. Its
/// rectangle factor a depends on the safe aspect: 16 above 0.66, 3 above 0.53, otherwise 2, times
/// padding over the screen width. With aspect 0.56, padding 20 and width 1080, a is about 0.056 and
/// r is about (0.028, 0.025, 0.031, 0.1). The page URL comes from Features, and the page receives
/// the app language through a JavaScript call.
/// </summary>
void OnInputDialogOkButtonClick() {
    yesBtn.ScaleReset();
    panelObj.gameObject.SetActive(false);
    yesBtn.gameObject.SetActive(false);
    laterBtn.gameObject.SetActive(false);
    float a = (CyvibexController.safeAspect > 0.66f ? 16f : (CyvibexController.safeAspect > 0.53f ? 3f : 2.0f)) * padding / ScreenWidth;
    Vector4 r = new Vector4(a / 2, 0.025f, 1.1f * a / 2, 0.1f);

    var page_address = Features.GetString("urlPaperAddress", "https://lessons.example/to/webview_pages");
    webViewScreen = WebViewScreen.CreateInstance("AdressCheck", page_address, this.transform, r, true, false);
    webViewScreen.SubscribeOnResponse(OnResponseFromWebView);
    webViewScreen.SendJScommand("setLanguage('" + Settings.Language + "')");
    CyvibexController.voiceOverAudio.MuteAll(false);
}

/// <summary>
/// Receives the string the web page returns, closes the web view, disables yes and later, and
/// shares the request email with that string appended. It then switches to the accept layout by
/// regrowing the panel through Slide4Co.
/// </summary>
void OnResponseFromWebView(string postAddress) {
    WebViewScreen.DestroyInstance();
    webViewScreen = null;
    yesBtn.Enabled = false;
    laterBtn.Enabled = false;
    SendUsEmail(postAddress);
    userWantAccept = true;
    StartCoroutine(Slide4Co());
}

/// <summary>
/// A cancelled captcha sends no email but still moves to the accept layout.
/// </summary>
void OnInputDialogCancelButtonClick() {
    userWantAccept = true;
    StartCoroutine(Slide4Co());
}

/// <summary>
/// Shows or hides page 2. When head3Txt is empty, the note is a taller white block (20.8% of the
/// height, centred at 36.5%); otherwise it is a yellow block 10.4% tall at 31.3%. These values
/// matter only on the first activation, when the header and note are built. Each activation
/// restarts the get animation from time 0.
/// </summary>
void Slide2SetState(bool state) {
    if (state) {
        param = "paperscene_slide3";
        idleTime = 0;
        float h = string.IsNullOrEmpty(head3Txt) ? 0.208f*ScreenHeight : 0.104f*ScreenHeight;
        var v = string.IsNullOrEmpty(head3Txt) ?
                new Vector3(0, 0.365f * ScreenHeight, -1) :
                new Vector3(0, 0.313f * ScreenHeight, -1);
        var c = string.IsNullOrEmpty(head3Txt) ? Color.white : yellowColor;
        if (header2Obj == null) {
            header2Obj =CreateHeader(
              slide[2].transform,
              new Vector3(0, 0.417f * ScreenHeight, -1),
              head3Txt);
            header2Obj.GetComponentInChildren<ISunText>().alignment = TextAnchor.LowerCenter;
            header2Obj.GetComponentInChildren<ISunText>().FontSize(65);
        }
        if(note2 == null)
            note2 = CreateNote(
              slide[2],
              v,
              new Vector2(ScreenWidth * 0.9f, h), note3Txt, c);
        if (delayPlayCo != null)
            StopCoroutine(delayPlayCo);
        delayPlayCo = StartCoroutine(DelayPlay("SLIDE3", 0.1f));
    }
    if (getBlankSpine != null) {
        getBlankSpine.gameObject.SetActive(state);
        if(state) {
          var spine = getBlankSpine.GetComponent<SkeletonAnimation>();
          spine.state.GetCurrent(0).TrackTime = 0;
          spine.AnimationName = "0_get";
        }
    }
    header2Obj.SetActive(state);
    note2.gameObj.SetActive(state);
}

/// <summary>
/// Alternates the fill and send animations on page 3 for as long as it runs. Each frame it checks
/// whether the current track has passed its animation end. If so, it hides one spine, shows the
/// other, clears its tracks, starts a looping clip and tracks that new entry. It starts on fill, so
/// the first swap goes to send. Only StopCoroutine ends it, from Slide3SetState(false) or
/// StopRunningCoroutines.
/// </summary>
IEnumerator Slide3Spines() {
  bool fillAnim = true;
  var ti = fillBlankSpine.SkeletonAnimation.state.GetCurrent(0);
  while (true) {
    if(ti.TrackTime >= ti.AnimationEnd) {
      if (!fillAnim) {
         if (this.fillBlankSpine != null) {
            this.sendBlankSpine.gameObject.SetActive(false);
            this.fillBlankSpine.gameObject.SetActive(true);
            this.fillBlankSpine.SkeletonAnimation.state.ClearTracks();
            this.fillBlankSpine.PlayAnim(0, "0_fill", true);
            ti = fillBlankSpine.SkeletonAnimation.state.GetCurrent(0);
            fillAnim = true;
          }
      } else {
        if (this.getBlankSpine != null) {
          this.fillBlankSpine.gameObject.SetActive(false);
          this.sendBlankSpine.gameObject.SetActive(true);
          this.sendBlankSpine.SkeletonAnimation.state.ClearTracks();
          this.sendBlankSpine.PlayAnim(0, "0_send", true);
          ti = sendBlankSpine.SkeletonAnimation.state.GetCurrent(0);
          fillAnim = false;
        }
      }
    }
    yield return null;
  }
}
/// <summary>
/// Shows or hides page 3 with the same head3Txt-based note layout as page 2, using head4Txt and
/// note4Txt for the content. Activation shows the fill spine and starts the alternation loop;
/// deactivation stops the loop and hides both spines.
/// </summary>
void Slide3SetState(bool state) {
    if (state) {
        param = "paperscene_slide4";
        idleTime = 0;
        float h = string.IsNullOrEmpty(head3Txt) ? 0.208f*ScreenHeight : 0.104f*ScreenHeight;
        var v = string.IsNullOrEmpty(head3Txt) ?
                new Vector3(0, 0.365f * ScreenHeight, -1) :
                new Vector3(0, 0.313f * ScreenHeight, -1);
        var c = string.IsNullOrEmpty(head3Txt) ? Color.white : yellowColor;
        if (header3Obj == null) {
            header3Obj =CreateHeader(
              slide[3].transform,
              new Vector3(0, 0.417f * ScreenHeight, -1),
              head4Txt);
            header3Obj.GetComponentInChildren<ISunText>().alignment = TextAnchor.LowerCenter;
            header3Obj.GetComponentInChildren<ISunText>().FontSize(65);
        }
        if(note3 == null)
            note3 = CreateNote(
              slide[3],
              v,
              new Vector2(ScreenWidth * 0.9f, h), note4Txt, c);
        if (delayPlayCo != null)
            StopCoroutine(delayPlayCo);
        delayPlayCo = StartCoroutine(DelayPlay("SLIDE4", 0.1f));
    }
    if (state) {
        this.fillBlankSpine.gameObject.SetActive(true);
        slide3Co = StartCoroutine(Slide3Spines());
    }
    else {
      if (slide3Co != null) {
        StopCoroutine(slide3Co);
        this.fillBlankSpine.gameObject.SetActive(false);
        this.sendBlankSpine.gameObject.SetActive(false);
      }
    }
    header3Obj.SetActive(state);
    note3.gameObj.SetActive(state);
}

/// <summary>
/// Shows the panel, waits 1 s, then grows its height by 20 units per step until it reaches 77% of
/// the screen height, before laying out page 4. On a 1920-high screen the height goes from 710.4 to
/// at least 1478.4, which takes 39 steps of at least one frame each. Slide4SetState then positions
/// its contents from the enlarged panelSize.
/// </summary>
IEnumerator Slide4Co() {
    panelObj.SetActive(true);
    var tmpSprite = panelObj.GetComponent<SunSprite>();
    yield return new WaitForSeconds(1);
    do {
      panelSize = tmpSprite.Size;
      panelSize.y += 20f;
      tmpSprite.Size = panelSize;
      yield return new WaitForSeconds(0.001f);
    } while (panelSize.y < 0.77f * ScreenHeight);
    Slide4SetState(true);
    slide4Co = null;
    yield return null;
}

/// <summary>
/// Shows or hides the dialog page. It builds either the initial yes/later layout or, once
/// userWantAccept is set, the note and accept button layout. Before acceptance the back button is
/// hidden; Update reveals it after 5 idle seconds. Deactivation returns the back button to the
/// top-right corner of the scene, hidden at zero scale.
/// </summary>
void Slide4SetState(bool state) {
    panelObj.SetActive(state);
    if (state) {
        param = "paperscene_slide5";
        idleTime = 0;
        if(!userWantAccept)
            backBtn.gameObject.SetActive(false);

        // Pins the back button 10 units inside the panel's top-right corner, so it moves with the
        // panel while page 4 is shown.
        backBtn.transform.SetParent(this.panelObj.transform);
        backBtn.transform.localPosition = new Vector3(panelSize.x / 2 - 10, panelSize.y / 2 - 10, -50);

        if (header4 == null) {
            header4 = UTextCreate.CreateUiTextGO(gameObject, "noteHeadTxt");
            header4.EnableCanvas = true; header4.canvasOverrideSorting = true;
            header4.TextContainerSize = new Vector2((float)(0.9f * panelObj.GetComponent<SunSprite>().Size.x), (float)(0.15f * ScreenHeight));
            header4.transf.SetParent(panelObj.transform);
            header4.transf.localPosition = new Vector3(0, panelSize.y / 2 - 0.072f * ScreenHeight, -1);
            header4.alignment = TextAnchor.MiddleCenter;
            header4.FontSize(33, 20);
            header4.color = yellowColor;
            header4.text = head5Txt;
        } else {
            // On later activations only the heading's height is refreshed, using 10% of the screen
            // height instead of the 7.2% used when it was created.
            panelObj.GetChildByName("noteHeadTxt").transform.localPosition = new Vector3(0, panelSize.y / 2 - 0.1f * ScreenHeight, -1);
        }
        if (delayPlayCo != null)
            StopCoroutine(delayPlayCo);
        if (userWantAccept) {
            if (note4st == null) {
                note4st = UTextCreate.CreateUiTextGO(panelObj, "NoteText");
                note4st.TextContainerSize = new Vector2(0.83f * panelObj.GetComponent<SunSprite>().Size.x, 0.52f*ScreenHeight);
                note4st.transf.localPosition = new Vector3(0, -0.02f*ScreenHeight, -1);
                note4st.alignment = TextAnchor.MiddleLeft;
                note4st.lineSpacing = defaultFontLineSpacing * 1.0f;
                note4st.EnableCanvas = true; note4st.canvasOverrideSorting = true;
                note4st.color = Color.white;
                // Wraps the contact address inside note5Txt in bold and a yellow colour tag before
                // display; the replacement runs once, when the note is first created.
                if (note5Txt.Contains("paper@lessons.example"))
                  note5Txt = note5Txt.Replace("paper@lessons.example", "<b>" + UTextCreate.ColorOpenTag + "#ffd403>paper@lessons.example" + UTextCreate.ColorCloseTag + "</b>");
                note4st.text = note5Txt;
                note4st.FontSize(26);
                note4st.gameObj.SetActive(false);
            }
            if(acceptBtn == null) {
              acceptBtn = ButtonS_UI.CreateButtonS(slide[4].transform, new Vector3(0, (float)(-panelSize.y/2 + 6.7f * padding), -10), ButtonTypes.NoIcon, new Vector2(300, 60), ButtonColors.Blue, acceptTxt);
              acceptBtn.name= "AcceptButton";
            }
            // The accept voice line follows the same age cutoff used for the note text.
            if(Settings.UserAge < thresholdAge)
              delayPlayCo = StartCoroutine(DelayPlay("SLIDE5.2", 0.4f));
            else
              delayPlayCo = StartCoroutine(DelayPlay("SLIDE5.2B", 0.4f));
        } else {
                    
            if (yesBtn == null) {
                yesBtn = ButtonS_UI.CreateButtonS(slide[4].transform,
                    new Vector3(0, -30f, -10),
                    ButtonTypes.NoIcon, new Vector2(300, 60),
                    ButtonColors.Blue, yesTxt);
                yesBtn.name = "YesButton";
                // Set when the button is created rather than when it is clicked, so closing from
                // page 4 reports "accepted" from then on.
                response = "accepted";
                yesBtn.SubscribeOnButtonClick((int idx) => {
                    // The okToPaperCaptcha feature flag inserts the captcha step before the
                    // address web view.
                    if (Features.HasFlag("okToPaperCaptcha"))
                    {
                      ShowCaptcha();
                    }
                    else
                    {
                        OnInputDialogOkButtonClick();
                    }
                });
            }
            if (laterBtn == null) {
                laterBtn = ButtonS_UI.CreateButtonS(slide[4].transform,
                new Vector3(0, -110f, -10),
                ButtonTypes.NoIcon, new Vector2(300, 60),
                ButtonColors.Blue, laterTxt);
                laterBtn.name = "LaterButton";
                laterBtn.SubscribeOnButtonClick((int idx) => {
                    StopRunningCoroutines();
                  ClearState();
                  // Records the remind-later choice on Main and closes with the "later" response.
                  Main.remindLaterPaperInvite = 1;
                  CloseScene(false, "later", param, true);
                });
            }
            yesBtn.gameObject.SetActive(true);
            laterBtn.gameObject.SetActive(true);
            delayPlayCo = StartCoroutine(DelayPlay("SLIDE5", 0.1f));
        }
    } else {
        backBtn.gameObject.transform.SetParent(this.transform);
        // Same top-right position as in InitScene, since padding × 4/3 + padding equals padding ×
        // 7/3.
        backBtn.gameObject.transform.localPosition = new Vector3(ScreenWidth / 2 - padding * 4.0f / 3.0f - padding,
            ScreenHeight / 2 - padding * 4.0f / 3.0f - padding, -50);
        backBtn.gameObject.transform.localScale = Vector3.zero;
        backBtn.gameObject.SetActive(true);
    }

    // userWantAccept turns true only through paths that start at the yes button, so yesBtn and
    // laterBtn exist here. This runs for both states, so visibility of the two layouts always
    // follows the flag.
    if (userWantAccept) {
        yesBtn.gameObject.SetActive(false);
        laterBtn.gameObject.SetActive(false);
        if (acceptBtn != null)
          acceptBtn.gameObject.SetActive(true);
        if (note4st != null)
            note4st.gameObj.SetActive(true);
    } else {
        if (acceptBtn != null)
          acceptBtn.gameObject.SetActive(false);
        if (note4st != null)
            note4st.gameObj.SetActive(false);
    }
}

/// <summary>
/// Counts line from 0 up to maxScore over duration seconds, rounding up. With maxScore 50 and
/// duration 2, a timer of 1.01 gives Lerp 25.25 and the text shows 26. Lerp clamps t at 1, so the
/// last value shown once the timer passes duration is exactly maxScore.
/// </summary>
IEnumerator ScoreCount(ISunText line, int maxScore, float duration) {
    int start = 0;
    int currentVal = 0;
    float timer = 0;
    while (timer <= duration) {
        timer += Time.deltaTime;
        currentVal = (int)Mathf.Ceil(Mathf.Lerp(start, maxScore, timer / duration));
        line.text = currentVal.ToString();
        yield return null;
    }
    scoreCountCo = null;
    yield return null;
}

GameObject ScoreBoard(GameObject parentObj, Vector3 pos, Vector2 boardDimension, ISunText[] lines) {
    GameObject panel = TaskUtils.CreatePanel(parentObj.transform, pos, boardDimension, 1f,
        CyvibexColors.BlackTransp, 0, CyvibexColors.Red, TaskUtils.Anchor.UpperCenter
    , 0.5f).gameObject;
    float singleLineSpacing = 0.90f * boardDimension.y / 6;
    float lineSpacing = 0.04f * boardDimension.y;

    // header
    ISunText t = UTextCreate.CreateUiTextGO(panel, "scoreBoardLineHeader");
    t.TextContainerSize = new Vector2(boardDimension.x * 0.9f, 2*singleLineSpacing);
    t.EnableCanvas = true; t.canvasOverrideSorting = true;
    t.FontSize(40, 10);
    t.color = Color.white;
    t.transf.localPosition = new Vector3(0, -singleLineSpacing-lineSpacing-1);
    t.text = scoreTxt;

    // creating sprites
    GameObject sprite0 = UnityEngine.Object.Instantiate<GameObject>((GameObject)Resources.Load("Prefabs/tk2d_1/prefStar"));
    sprite0.GetComponent<tk2dSlicedSprite>().SetSprite("star_yellow_256");
    sprite0.name = "starSprite";
    sprite0.transform.SetParent(panel.transform);
    sprite0.transform.localPosition = new Vector3(-70, -3*singleLineSpacing - lineSpacing, -1);
    sprite0.transform.localScale *= 0.4f;
    GameObject sprite1 = (GameObject)Instantiate(Resources.Load("Prefabs/Collections/LessonsIconsCollection"));
    sprite1.GetComponent<tk2dSlicedSprite>().SetSprite("score-diamond");
    sprite1.name = "diamondSprite";
    sprite1.transform.SetParent(panel.transform);
    sprite1.transform.localPosition = new Vector3(-70, -5*singleLineSpacing - lineSpacing, -1);
    sprite1.transform.localScale *= 0.4f;

    // lines
    for (int i = 0; i < lines.Length; ++i) {
        t = UTextCreate.CreateUiTextGO(panel, "scoreBoardLine" + i.ToString());
        t.TextContainerSize = new Vector2(200f, 2 * singleLineSpacing);
        t.EnableCanvas = true; t.canvasOverrideSorting = true;
        t.FontSize(40);
        t.color = Color.white;
        t.transf.localPosition = new Vector3(70, -(3 + i * 2) * singleLineSpacing - lineSpacing, -1);
        t.alignment = TextAnchor.MiddleLeft;
        t.text = "0";
        lines[i] = t;
    }
    return panel;
}



/// <summary>
/// Binds the current page's ScrollingHandler to full-screen bounds. Update then reads its Position
/// to detect swipes, so scroller must be assigned before this call.
/// </summary>
void InitScrollController() {
  scroller.InitScroll(true, null);
  scroller.UpdateScroll(ScreenHeight, ScreenWidth, ScreenHeight/2, ScreenHeight, ScreenWidth/2, ScreenWidth, 0, 0);
}

/// <summary>
/// Builds the whole scene. It sets up the background offset, five off-screen pages, the back and
/// arrow buttons and the kids characters, then the page range for the active mode, the position
/// dots and the first page. Texts from SetText and the get, fill and send spines from SetSpineGO
/// must already be present.
/// </summary>
protected override void InitScene() {
    active = true;
    // In developer auto-test runs the mode flags are ignored and the full 0 to 4 sequence is
    // shown.
    bool autotest = Settings.AutoTestSysScenes && Settings.DeveloperMode;
    bg = CyvibexController._LessonScene.systemSceneBackGrdObj;
    if (bg != null)
        aspect = CyvibexController.safeAspect;
    else
        aspect = 0;
    if (oWorkArea != null)
        Destroy(oWorkArea);

    if (isVoiceSystemScenes == true) {
        var task = (TaskAnimatedStory)CurrentTask;
        if (task != null) {
            this.movCamFrames = new storyFrame[task.FramesData.Length];
            this.movCamFrames = task.FramesData;
        }
    }
    // Centres the background for page 0. With ScreenHeight 1920 and aspect 0.5625, bgInitPos is
    // 420.
    bgInitPos = ScreenHeight * (1 - aspect) / 2;
    if (bg != null) {
        var pos = bg.transform.localPosition;
        pos.x = bgInitPos;
        bg.transform.localPosition = pos;
    }
    // Spreads the background travel over four page steps, so page 4 has shifted it by ScreenHeight
    // - ScreenWidth in total.
    bgMoveStep = (ScreenHeight - ScreenWidth) / 4;
    slide = new GameObject[5];
    scoreBoardLines= new ISunText[2];
    // Each page starts one screen width to the right, with a full-screen collider and its own
    // ScrollingHandler for swipes.
    for (int n = 0; n < 5; n++) {
        slide[n] = new GameObject("Slide" + n.ToString());
        slide[n].transform.SetParent(transform);
        slide[n].transform.localPosition = new Vector3(slideMoveStep, 0,-1);
        var collider2d = slide[n].AddComponent<BoxCollider2D>();
        collider2d.size = new Vector2(ScreenWidth, ScreenHeight);
        collider2d.offset = new Vector2(0,0);
        slide[n].AddComponent<ScrollingHandler>();
    }
    backBtn = ButtonS_UI.CreateButtonS(transform,
        new Vector3(ScreenWidth / 2 - padding * 7.0f / 3.0f,
        ScreenHeight / 2 - padding * 7.0f / 3.0f, -50)
        , ButtonTypes.Close, ButtonColors.Yellow);
    backBtn.name = "buttonBack";
    backBtn.gameObject.transform.localScale = Vector3.zero;

    Vector2 dimensions = new Vector2(70f, 70f);
    arrowBtnXPos = dimensions.x / 3 + (padding)*2;
    backwardBtn = ButtonS_UI.CreateButtonS(transform,
        new Vector3(-ScreenWidth / 2 + arrowBtnXPos,
        -ScreenHeight / 2 + dimensions.y / 3 + (padding)*2, -10),
        ButtonTypes.Backward, ButtonColors.Red);
    forwardBtn = ButtonS_UI.CreateButtonS(transform,
        new Vector3(ScreenWidth / 2 - arrowBtnXPos,
        -ScreenHeight / 2 + dimensions.y / 3 + (padding)*2, -10),
        ButtonTypes.Forward, ButtonColors.Red);

    forwardBtn.name = "buttonForward"; backwardBtn.name = "buttonBackward";
    backwardBtn.gameObject.transform.localScale = Vector3.zero;
    forwardBtn.gameObject.transform.localScale = Vector3.zero;
    if (kidsSpine != null) {
        // The kids character is scaled by the safe aspect, capped at 0.6.
        if (CyvibexController.safeAspect < 0.6f)
            kidsSpine.transform.localScale *= CyvibexController.safeAspect;
        else
            kidsSpine.transform.localScale *= 0.6f;

        // Sizes and centres the character's caption on the bounds of its "text_field" polygon
        // collider.
        Transform _goTransform = kidsSpine.transform.Find("text_field");
        if (_goTransform != null) {
            PolygonCollider2D coll = _goTransform.GetComponent<PolygonCollider2D>();
            if (coll != null) {
                spineText = UTextCreate.CreateUiTextGO(gameObject, "TextField_text");
                spineText.rectTransform.localPosition = new Vector3(
                    coll.bounds.center.x,
                    coll.bounds.center.y,
                    -1);
                spineText.TextContainerSize = new Vector2(coll.bounds.size.x, coll.bounds.size.y);
                spineText.FontSize(45, 10);
            }
        }
        spineText.EnableCanvas = true;
        spineText.canvasOverrideSorting = true;
        spineText.color = Color.white;
        spineText.text = congratsTxt;
        spineText.gameObj.transform.SetParent(kidsSpine.transform);
        // The clone is made after the caption is attached, so it carries its own copy; that copy
        // is then given the attention text at the original caption's scale.
        kidsSpine2 = Instantiate(kidsSpine);
        kidsSpine.transform.SetParent(slide[0].transform);
        kidsSpine2.transform.SetParent(slide[1].transform);
        var kidsSpineTrans = kidsSpine.transform;
        var kidsSpine2Trans = kidsSpine2.transform;
        var tempVec = new Vector3(-padding, padding, -1);
        kidsSpine2Trans.localPosition = tempVec;
        kidsSpineTrans.localPosition = tempVec;
        kidsSpine.GetComponent<SkeletonAnimation>().AnimationName = "0_cool";
        kidsSpine2.GetComponent<SkeletonAnimation>().AnimationName = "1_alert";
        if (kidsSpine2.GetComponentInChildren<ISunText>() != null)
        {
            kidsSpine2.GetComponentInChildren<ISunText>().text = attentionTxt;
            kidsSpine2.GetComponentInChildren<ISunText>().transf.localScale = spineText.transf.localScale;
        }
    }

    // The panel is 37% of the screen height tall at first, and Slide4Co grows it later; wider
    // screens (safe aspect above 0.55) get 47% width instead of 44%.
    float _height = .37f * ScreenHeight;
    if(CyvibexController.safeAspect > 0.55)
      panelSize = new Vector2(0.47f * ScreenHeight, _height);
    else
      panelSize = new Vector2(0.44f * ScreenHeight, _height);
    panelObj = TaskUtils.CreatePanel(slide[4].transform, Vector3.zero,
        panelSize, 1f, CyvibexColors.BlackTransp, 0, CyvibexColors.Red, TaskUtils.Anchor.MiddleCenter,
        0.5f, null).gameObject;
    panelObj.name = "DialogPanel";
    getBlankSpine.transform.SetParent(slide[2].transform);
    getBlankSpine.transform.localPosition = new Vector3(0, -0.161f*ScreenHeight, -1);
    fillBlankSpine.transform.SetParent(slide[3].transform);
    fillBlankSpine.transform.localPosition = new Vector3(0, -0.135f*ScreenHeight, -1);
    sendBlankSpine.transform.SetParent(slide[3].transform);
    sendBlankSpine.transform.localPosition = new Vector3(0, -0.161f*ScreenHeight, -1);

    Debug.Log("LessonProgress - Regular:"+LessonResult.GetProgressForRegularLessons().ToString()+" Intro:"+LessonResult.GetProgressForIntroLessons().ToString()
      +" Total:"+LessonResult.GetProgressTotalLessons().ToString());
    Debug.Log("byButtonMode:"+byButtonMode.ToString()+" engagementMode:"+engagemenMode.ToString()+" showMagnet:"+showMagnet.ToString() + " TotalProgress:"+TotalProgress.ToString());

    // Engagement mode limits the range to pages 0 and 1, where page 1 is the magnet view. It swaps
    // in the engagement heading before page 0 builds its header.
    if (!autotest && engagemenMode) {
        slideNum = 0;
        slideMaxNum = 1;
        head1Txt = head1EngmntTxt;
        response = "engagement";
    }
    // By-button mode starts at slideNumStartFrom, 2 by default, and allows only that page through
    // 4.
    if(!autotest && byButtonMode) {
      slideNum = slideNumStartFrom;
      slideMinNum = slideNumStartFrom;
      slideMaxNum = 4;
    }

    // Magnet mode shows only the magnet view: no page is activated or moved on screen and no dots
    // are made.
    if(showMagnet) {
      response = "magnet";
      SlideMagnetState(true);
    }
    else {
      if(slideMaxNum - slideMinNum != 0 && !engagemenMode) {
        // One dot per reachable page, centred horizontally. For pages 0 to 4 on a 1080-wide
        // screen, w0 is 0.375 and h0 is 101.25, so the dots run from -202.5 to +202.5. For pages 2
        // to 4, w0 is 0.225 and h0 is 121.5.
        dot = new GameObject[slideMaxNum - slideMinNum + 1];
        float w0 = 0.15f * dot.Length/2;
        float h0 = w0 * ScreenWidth / (dot.Length - 1);
        for (int n = 0; n < dot.Length; n++) {
            dot[n] = TaskUtils.CreatePanel(transform, new Vector3(-w0 * ScreenWidth / 2 + h0 * n,
                -ScreenHeight / 2 + dimensions.y / 3 + (padding)*2, -10),
                new Vector2(80, 80), 1f,
                CyvibexColors.White, 0, CyvibexColors.Red,
                TaskUtils.Anchor.MiddleCenter,
                0.5f, null).gameObject;
            // Dot names add slideNum, which equals the first reachable page here, so they match
            // the absolute indices SlideManage looks up.
            dot[n].name = "Dot" + (slideNum + n).ToString();
            dot[n].transform.localScale *= 0.2f;
        }
        dot[0].GetComponent<SunSprite>().Color = yellowColor;
      }

      switch (slideNum) {
        case 0:
          Slide0SetState(true);
          break;
        case 1:
          Slide1SetState(true);
          break;
        case 2:
          Slide2SetState(true);
          break;
        case 3:
          Slide3SetState(true);
          break;
        case 4:
          Slide4SetState(true);
          break;
      }
      // Slides the first page in. When it arrives, the back button reveal starts, page 0 counts
      // both scores up over 2 s, the forward arrow appears, and swipe tracking begins.
      slide[slideNum].transform.DOLocalMoveX(0, slideChangeTime).OnComplete(delegate {
        if (backBtn.gameObject.activeSelf)
          delayCo = StartCoroutine(DelayShow(backBtn.gameObject, btnBackDelay));
        if (slideNum == 0) {
          scoreCountCo = StartCoroutine(ScoreCount(scoreBoardLines[0], Scores.TotalScores, 2f));
          scoreCountCo = StartCoroutine(ScoreCount(scoreBoardLines[1], Scores.TotalAdditionalScores, 2f));
        }
        forwardBtn.gameObject.transform.DOScale(Vector3.one, 0.4f * slideChangeTime);
        scroller = slide[slideNum].GetComponent<ScrollingHandler>();
        InitScrollController();
      });      
    }
    _loaded = true;
}

/// <summary>
/// Processes one frame in priority order: swipe, back button, accept button, pending auto-accept
/// popup, arrow buttons, then the late back button reveal. Each branch that closes the scene clears
/// the state first and returns.
/// </summary>
void Update() {
    if (!InitBaseTaskUpdate(false, true) || _pause)
        return;

    idleTime += Time.deltaTime;

    if (scroller != null) {
      scroller.ScrollController();
      // A drag past a quarter of the screen width counts as a swipe only once the page has been
      // idle longer than the page change time plus 0.5 s. Dragging right (positive x) goes back
      // one page; for example, slideNum 2 with x = +300 on a 1080 screen goes to page 1.
      if(Math.Abs(scroller.Position.x) > ScreenWidth/4 && idleTime > slideChangeTime + 0.5f) {
        var nextSlideNum = slideNum - Math.Sign(scroller.Position.x);
        if(nextSlideNum >= slideMinNum && nextSlideNum <5) {
          // Clearing scroller stops repeated swipes until the next page's handler is bound in
          // SlideManage's callback.
          scroller = null;
          SlideManage(nextSlideNum);
        }
      }
    }
    if(backBtn.IsUpCheckOnce) {
      StopRunningCoroutines();
      ClearState();
      // Back closes with the current response, or "back" if none has been set.
      CloseScene(false, string.IsNullOrEmpty(response) ? "back" : response, param, true);
      return;
    }
    else if(acceptBtn!=null && acceptBtn.IsUpCheckOnce) {
      StopRunningCoroutines();
      ClearState();
      CloseScene(false, response, param, true);
      return;
    }

    // Set by CheckEmail once the backend confirms the email. The flag is cleared first so only one
    // popup is made; the popup stays up for 5 s and then closes with "requestReceived".
    if(AutoAccept) {
      AutoAccept = false;
      DialogM.CreatePopup(transform, new Vector2(0.7f * ScreenWidth, 280),
        getRequestTxt,
        5f,
        (bool timeout) => {
          StopRunningCoroutines(); ClearState();
          CloseScene(false, "requestReceived", param, true);
        });
      return;
    }

    // Backward also closes an open address web view.
    if (backwardBtn.IsUpCheckOnce && !changeSlides) {
        if (slideNum > 0) {
            scroller = null;
            this.SlideManage(slideNum - 1);
        }
        if(webViewScreen!=null) {
          WebViewScreen.DestroyInstance();
          webViewScreen = null;
        }
        return;
    }
    else if (forwardBtn.IsUpCheckOnce && !changeSlides) {
        // Forward on the last page closes the scene with "forward" instead of changing pages.
        if (slideNum < slideMaxNum) {
            scroller = null;
            this.SlideManage(slideNum + 1);
            return;
        }
        else if (slideNum == slideMaxNum) {
          StopRunningCoroutines(); ClearState();
          CloseScene(false, "forward", param, true);
          return;
        }
        return;
    }
    // Reveals the back button hidden by the initial page 4 layout after 5 idle seconds.
    if (slideNum == 4 && idleTime > 5f && !backBtn.gameObject.activeSelf) {
      backBtn.transform.localScale = Vector3.zero;
      backBtn.gameObject.SetActive(true);
      backBtn.transform.DOScale(Vector3.one, .2f);
    }
}
/// <summary>
/// Builds the request email body: mailBodyTxt plus the returned address, or an age-based translated
/// fallback when no body text was supplied. A block with the backend email token is appended when
/// one exists. The result goes to the platform share sheet as text addressed to the paper lessons
/// mailbox.
/// </summary>
void SendUsEmail(string postAddress) {
    var paperEmail = "paper@lessons.example";
    string emailSubject = Localization.Translate("IWantPaperLessonSubject");
    string emailBody = "";

    string messageToToken = "";
    if (!string.IsNullOrEmpty(messageToToken))
        emailBody += "<< " + messageToToken + " >>\n\n";

    if (!string.IsNullOrEmpty(mailBodyTxt))
        emailBody += mailBodyTxt+" "+ postAddress;
    else {
        string key = Settings.UserAge < thresholdAge ? "IWantPaperLessonLess13" : "IWantPaperLessonMore13";
        emailBody += Localization.Translate(key) + " " + postAddress + "\n\n";
    }
    if(!string.IsNullOrEmpty(Settings.BackendEmailToken))
        emailBody += "\n\nCyviBex\n"+Settings.BackendEmailToken+"\n---------\n";
    PlatformAPIs.ShareFile(emailBody, emailSubject, "", paperEmail, PlatformAPIs.ShareFileType.Text);
}
/// <summary>
/// Resets the static mode flags and the active marker so the next opening starts in the default
/// mode; it runs before every CloseScene.
/// </summary>
void ClearState() {
    byButtonMode = false;
    engagemenMode = false;
    showMagnet = false;
    active = false;
}

/// <summary>
/// Subscribes to app state changes while enabled; OnDisable removes the same handler.
/// </summary>
private void OnEnable() {
    AppStateController.OnAppStateChangeEvent += OnApplicationStateChange;
}
private void OnDisable() {
    AppStateController.OnAppStateChangeEvent -= OnApplicationStateChange;
}

/// <summary>
/// When the app returns to the foreground after the accept path, which may have left for the share
/// sheet, it starts one email check unless one is already running.
/// </summary>
private void OnApplicationStateChange(bool isBackground, string flavor) {
    if (userWantAccept && !isBackground && !EmailCheckInProgress)
        checkEmailCo = StartCoroutine(CheckEmail());
}

/// <summary>
/// Makes up to six attempts. Each asks the backend whether the email arrived, then waits up to 50 ×
/// 0.2 = 10 s for the callback. A confirmed receipt sets AutoAccept and ends the loop. Otherwise it
/// pauses (i² + 2) × 0.35 s before the next attempt: 0.7, 1.05, 2.1, 3.85, 6.3 and 9.45 s.
/// </summary>
IEnumerator CheckEmail() {
    EmailCheckInProgress = true;
    for (var i = 0; i <= 5; ++i) {
        DidGetServerResponse = false;
        Account.Current.CheckEmailReceived(
            new BoolCallback((bool result) => {
                WasEmailReceived = result;
                DidGetServerResponse = true;
            }));

        var timeout = 50;
        while (!DidGetServerResponse && timeout-- > 0)
            yield return new WaitForSeconds(.2f);

        if (DidGetServerResponse && WasEmailReceived) {
            AutoAccept = true;
            break;
        }

        yield return new WaitForSeconds((i*i + 2) * 0.35f);
    }
    EmailCheckInProgress = false;
    checkEmailCo = null;
}

/// <summary>
/// Stops every tracked coroutine before the scene closes.
/// </summary>
void StopRunningCoroutines() {
  if(delayCo!=null)
    StopCoroutine(delayCo);
  if(delayPlayCo!=null)
    StopCoroutine(delayPlayCo);
  if(checkEmailCo!=null)
    StopCoroutine(checkEmailCo);
  if(scoreCountCo!=null)
    StopCoroutine(scoreCountCo);
  if(slide3Co!=null) {
    StopCoroutine(slide3Co);
    slide3Co = null;
  }
  if(slide4Co!=null)
    StopCoroutine(slide4Co);
}
}
}
