/*
 * Runs a single draggable panel that slides up from the bottom after a task. It shows a result
 * text, an optional result star, action buttons and a character reward. InitPanelObj must run
 * first: it builds the panel sprite, the overlay and the text object, and sets the shown and
 * hidden positions that ShowReward and the state handler rely on. ShowReward replaces the reward,
 * sets the encouragement text and starts a coroutine that plays encouragement audio, then asks the
 * task script to move on. Drag state changes arrive in OnChangeStatePanel, which pauses or resumes
 * the task, moves the reward away and toggles the user name. Update passes the pointer to the drag
 * logic each frame while input is enabled.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using DG.Tweening;
using Cyvibex.Common;
using Cyvibex.Handlers;
using Cyvibex.Utils;
using Cyvibex.TaskScripts;
using Cyvibex.TaskScripts.Common;
using Cyvibex.L10n;

public class DonePanel : Cyvibex.Handlers.DraggablePanel
{
  /// <summary>
  /// The one live panel; Awake keeps the first instance registered and destroys any later
  /// duplicate.
  /// </summary>
  private static DonePanel instance = null;
  private TaskScript taskScript;
  private Lesson lesson;
  private SunSprite sunSpr;

  private ButtonS_UI extraReturn;
  private ButtonS_UI extraReplay;
  private ButtonS_UI extraReport;
  private Vector2 extraBtnSize = new Vector2(45f, 45f);
  private string nameForDrag = "DonePanelOverlay";
  private string nameForDrag2 = string.Empty;
  private bool isEnabledInput = true;
  private GameObject rewardObj;
  private SunSprite rewardSpr;
  private Vector3 shownRewardPos;
  private Vector3 hiddenRewardPos;
  private static bool isGirlSpine = true;
  private Coroutine PlayNextEncouragementCo = null;
  private ResultStar rs;
  private ISunText doneTextObj;
  private string doneText = AppConfig.congratulationText;
  private Action OnShownPanel = null;
  private Action OnHiddenPanel = null;
  private static Action<DraggingHandler.StateOfShow> OnChangeStatePanelEvent;
  private ButtonS_UI replayButtonScript;
  private ButtonS_UI shareButtonScript;
  private float posXlast;

  private void Awake()
  {
    // A second DonePanel destroys its own GameObject at once and returns before it can overwrite
    // the registered instance.
    if (instance)
    {
      DestroyImmediate(this.gameObject);
      return;
    }
    instance = this;
  }

  /// <summary>
  /// Cleans up, destroys the object and clears the static field, so the next Instance access builds
  /// a fresh panel; does nothing when none exists.
  /// </summary>
  public static void DestroyInstance()
  {
    if (instance != null)
    {
      instance.BeforeDestroy();
      if (instance.gameObject != null)
        Cyvibex.TaskScripts.Common.TaskUtils.DestroyTrf(instance.transform);

      instance = null;
    }
  }


  private void BeforeDestroy()
  {
    // Drops the state handler, hides the user name and kills tweens on this transform so none keep
    // running once it is destroyed.
    UnSubscribeOnChangeStatePanelEvent();
    if (User.DisplayUserName)
      User.ShowUserName(NaviBar.Instance.transform, false);
    transform.DOKill();
  }

  public static bool IsInstance
  {
    get { return (instance != null); }
  }
  // get singleton object
  public static DonePanel Instance
  {
    get
    {
      // Builds a bare GameObject lazily; AddComponent triggers Awake, which registers the new
      // component while instance is still null.
      if (instance == null)
      {
        var obj = new GameObject("DonePanelOldObj");
        instance = obj.AddComponent<DonePanel>();
        instance.transform.localPosition = Vector3.zero;
      }
      return instance;
    }
  }

  public void InitPanelObj(Transform parentTrf, TaskScript taskScript, Vector2 overlaySize=default(Vector2), Color overlayColor= default(Color), bool isFail=false)
  {
    // The task script is replaced on every call, but the panel is built only once, guarded by
    // sunSpr; later calls only swap the task.
    this.taskScript = taskScript;
    if (sunSpr == null)
    {
      lesson = (CyvibexController._LessonScene != null) ? CyvibexController._LessonScene.lesson : null;
      // default(Color) is fully transparent black, so it is replaced with black at 0.65 alpha.
      overlayColor = (overlayColor == default(Color)) ? new Color(0f, 0f, 0f, 0.65f) : overlayColor;
      // A zero size means full screen width plus padding/8 by 13% of screen height, e.g. 130 for a
      // screen height of 1000. _size is set here because CreatePrefSimple and CreateStarObj read
      // it.
      Vector2 size = _size = (overlaySize == Vector2.zero) ? new Vector2(CyvibexController.ScreenWidth + CyvibexController.padding / 8f,
                                                         CyvibexController.ScreenHeight * 0.13f) : overlaySize;

      if (!AppConfig.naviBarTransparent)
      {
        sunSpr = this.CreateBaseObj(size, Color.white, parentTrf, this.nameForDrag, "ButtonIconsAtlas", "64naviPanel", true, false,
                                   Cyvibex.TaskScripts.Common.TaskUtils.Anchor.UpperCenter, extendedSizeY: size.y * 0.7f);
        
        // The gradient runs from 0.54 to 1.33 panel heights below the sprite, e.g. y -70.2 to
        // -172.9 for a height of 130. Zero cap vertices keep the line ends square.
        Vector3 PanelGradientStartPos = new Vector3(0f, -0.54f * size.y, -0.1f);
        Vector3 PanelGradientEndPos = new Vector3(0f, -1.33f * size.y, -0.1f);
        Color colorStart = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.PanelGradientStart];
        Color colorEnd = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.PanelGradientEnd];
        GameObject lineGO = sunSpr.gameObject;
        var positions = new List<Vector3> { PanelGradientStartPos, PanelGradientEndPos };
        var colors = new List<Color> { colorStart, colorEnd };
        var linerenderer = DrawingUtils.DrawLine(lineGO, positions, colors, CyvibexController.ScreenWidth, -1);
        linerenderer.numCapVertices = 0;
      }
      else
      {
        sunSpr = this.CreateBaseObj(size, Color.white, parentTrf, this.nameForDrag, "FrameCollection", "circleR40", true, false,
                                   Cyvibex.TaskScripts.Common.TaskUtils.Anchor.UpperCenter, extendedSizeY: size.y * 0.7f);
      }
      sunSpr.transform.localPosition = new Vector3(0f, size.y * 0.5f, 0f);

      gameObject.AddComponent<BoxCollider2D>().size = size;
      // From here on the drag checks match this GameObject's own name, not the sprite's.
      nameForDrag = gameObject.name;
      // Must follow the _size assignment, since the star and buttons are placed from it.
      this.CreatePrefSimple(this.transform, size, overlayColor);

      // Hidden: half a panel plus padding below the screen bottom, raised by the nav bar height
      // less 0.68 padding when the home border is on. Shown: the bottom edge rests on the nav bar.
      // E.g. screen height 1000, panel 130, nav bar 100 gives a shown y of -500 + 65 + 100 = -335.
      hiddenPos = new Vector3(0, -CyvibexController.ScreenHeight / 2f +
                              (AppConfig.EnableHomeSceneBorder ? CyvibexController.GetNaviBarHeight() - CyvibexController.padding * 0.68f : 0f) -
                              size.y / 2f - CyvibexController.padding, CyvibexController.donePanelPosZ);
      shownPos = new Vector3(0f, -CyvibexController.ScreenHeight / 2f + size.y / 2f + CyvibexController.GetNaviBarHeight(), CyvibexController.donePanelPosZ); 

      this.SetDragProperties(shownPos, hiddenPos, CyvibexController.DirectionMode.Vertical, CyvibexController.padding * 2f, CyvibexController.padding / 2f);
      this.SetAnimProp(0.5f, Ease.OutQuart);

      // Starts hidden. The handler is subscribed inside the build guard, so it is added only once.
      transform.localPosition = hiddenPos;
      SubscribeOnChangeStatePanelEvent(OnChangeStatePanel);
    }
  }

  public void ShowReward(bool isGlad)
  {
    List<string> encouragement = null;
    string encouragementStrKey = string.Empty;
    // New mode returns a single audio key and old mode a list of keys. isGirlSpine is passed by
    // ref, so EncourageData may change it before the suffix is chosen. Needs a non-null lesson
    // scene.
    string mainText= AppConfig.EncourageNewMode ?
    EncourageData.GetNextEncouragementN(!isGlad, ref isGirlSpine, CyvibexController._LessonScene.GetCurrentTaskScript(), out encouragementStrKey)
    : EncourageData.GetNextEncouragement(!isGlad, ref isGirlSpine, CyvibexController._LessonScene.GetCurrentTaskScript(), out encouragement);
    string sexSuf = (isGirlSpine) ? "Amy" : "Tim";
    string gladSuf = (isGlad) ? "glad" : "sad";
    // An empty phrase falls back to the translated congratulation or "Oops".
    if (string.IsNullOrEmpty(mainText))
      mainText = Localization.Translate( (isGlad) ? AppConfig.congratulationText : "Oops");
 
    // Flipping after use makes the next reward alternate between Amy and Tim.
    isGirlSpine = !isGirlSpine;

    // The old reward is destroyed first, so only one exists at a time.
    if (rewardObj != null)
      Cyvibex.TaskScripts.Common.TaskUtils.DestroyTrf(rewardObj.transform);

    // add reward spr
    CreateRewardObj(isGlad, gladSuf, sexSuf);
    // set reward text
    doneTextObj.text = mainText;

    // add encourage
    rewardObj.transform.localPosition = shownRewardPos;
    // While audio from an earlier call is still running no new coroutine starts, though the sprite
    // and text still update.
    if (PlayNextEncouragementCo == null)
      PlayNextEncouragementCo = StartCoroutine(PlayNextEncouragementIe(encouragement, encouragementStrKey));
  }

  /// <summary>
  /// Called with suf as "glad"/"sad" and gen as "Amy"/"Tim", so the sprite name is like "Amy_glad".
  /// </summary>
  private void CreateRewardObj(bool isGlad, string suf, string gen)
  {
    if (rs != null)
      rs.gameObject.SetActive(false);

    nameForDrag2 = "DoneReward";
    Vector2 spriteSize = Vector2.zero;
    float posPanelY = 0f;
    float posOutPanelY = 0f;

    if (AppConfig.isAvatarsScene)
    {
      string skelPath = "Avatars/" + Settings.Avatar + "_spine/skeleton";

      rewardObj = new GameObject("RewardObj");
      rewardObj.transform.SetParent(transform);
      rewardObj.transform.localPosition = Vector3.zero;

      // The skeleton is scaled by 0.14 times the ratio of safe to full screen height.
      SpineLoader.CreateSkeletonObjFromLocal(skelPath, rewardObj, 0.14f * CyvibexController.ScreenHeight / CyvibexController.ScreenHeightUnSafe,
          CyvibexController.padding * 10f);
      posPanelY = spriteSize.y * 0.3f;
    }
    else
    {
      rewardSpr = SunSprite.CreateSpriteFromCollection(nameForDrag2, transform: sunSpr.transform, size: Vector2.one * 250f,
        atlasName: "TaskCollection", spriteName: gen + "_" + suf, useSize: false, useParent: true, anchor: Cyvibex.TaskScripts.Common.TaskUtils.Anchor.LowerCenter);
      rewardObj = rewardSpr.gameObject;

      spriteSize = rewardSpr.Size;
      // A glad sprite sits at y 0 and a sad one slightly lower. Its hidden position is 1.05 sprite
      // heights down, out of view.
      posPanelY = (isGlad) ? 0 : -0.13f;
      posOutPanelY = -spriteSize.y * 1.05f;

      // set done sprite name
      if (rewardSpr != null)
        rewardSpr.SetSprite(gen + "_" + suf);
    }

    doneText = (isGlad) ? AppConfig.congratulationText : "Oops";
    if (doneTextObj != null)
      doneTextObj.text = Localization.Translate(doneText);

    // x is 20% of the panel width, mirrored to the left when forceFinalizingTask is set; e.g. a
    // width of 800 gives ±160.
    shownRewardPos = new Vector3((AppConfig.forceFinalizingTask ? -1 : 1) * this.Size.x * 0.2f, posPanelY, -1f + 3f);
    hiddenRewardPos = new Vector3((AppConfig.forceFinalizingTask ? -1 : 1) * this.Size.x * 0.2f, posOutPanelY, -1f + 3f);
  }

  private System.Collections.IEnumerator PlayNextEncouragementIe(List<string> keys, string audioKey= null)
  {
    if (CyvibexController.voiceOverAudio != null)
    {
      // Any voice-over that is playing or paused is stopped first so the encouragement does not
      // overlap it.
      if (CyvibexController.voiceOverAudio.IsPlaying() || CyvibexController.voiceOverAudio.IsPausing())
        CyvibexController.voiceOverAudio.StopAudio();
    }

    // Waits for the whole clip sequence. The 0.1 s pause and clearing the handle come before the
    // auto-forward, so a later ShowReward can start again.
    if (AppConfig.EncourageNewMode && !string.IsNullOrEmpty(audioKey))
      yield return StartCoroutine(EncourageData.PlayNextEncourageIe(audioKey));

    else if (keys != null && keys.Count > 0)
      yield return StartCoroutine(EncourageData.PlayNextEncouragementIe(keys));

    yield return new WaitForSeconds(0.1f);
    PlayNextEncouragementCo = null;
    if (taskScript != null)//autoForward
      taskScript.TryForwardNextTask();
  }

  public void EnabledInput(bool value)
  {
    // Runs through a coroutine so that disabling takes effect one frame later, while enabling
    // applies at once.
    StartCoroutine(EnabledInputIe(value));
  }
  private System.Collections.IEnumerator EnabledInputIe(bool value)
  {
    if (!value)
      yield return null;
    this.isEnabledInput = value;
  }

  public void CreateStarObj()
  {
    // The swipe handler sits at 40% of the panel height above the centre.
    TaskUtils.CreateSwipeHandlerObj(this.transform, new Vector3(0, _size.y * 0.4f, -1f));

    if (AppConfig.flavor != AppConfig.Flavor.ElriRa)
    {
      if(taskScript != null)
      {
        var task = taskScript.CurrentTask;
        if (task != null && task.points > 0)
        {
          // The star is shown only when the current task has positive points.
          rs = ResultStar.Create(this.transform, 100f / 100f, task.points);
          rs.Size = new Vector2(100f, 100f);
          // The left offset is capped at half the width. E.g. width 800 and safeAspect 0.75 give
          // min(280, 400) = 280, so the star centre lands at x -230.
          var x = Mathf.Min(_size.x * (1.1f - CyvibexController.safeAspect), _size.x / 2f);
          rs.transform.localPosition = new Vector3(-x + rs.Size.x / 2f, _size.y / 2f - rs.Size.y * 0.22f, -1f);
        }
      }
    }
    // This flavor gets no buttons at all.
    if (AppConfig.flavor == AppConfig.Flavor.ElriRa)
      return;

    // Three 45-unit buttons sit right-aligned at the top edge: return at the far right, replay one
    // slot (45 + padding) to its left, report two slots left. Each click appends a tag to the
    // task's history string.
    if (AppConfig.forceFinalizingTask)
    {
      // create extra return button
      extraReturn = ButtonS_UI.CreateButtonS(this.transform, 
        new Vector3(_size.x / 2f - CyvibexController.padding * 2f, _size.y / 2f - CyvibexController.padding / 2f, -1f),
                                                    CyvibexController.ButtonTypes.Close, extraBtnSize, CyvibexController.ButtonColors.Blue, "", ButtonS_UI.BorderWidth);
      extraReturn.IconSprite.transform.localEulerAngles = new Vector3(0, 0, -90);
      extraReturn.BorderColor = ColorUtils.cyvibexColors[(AppConfig.flavor == AppConfig.Flavor.ElriRa) ?
                                CyvibexController.CyvibexColors.BtnShadow : CyvibexController.CyvibexColors.ButtonBlueFace];
      extraReturn.SubscribeOnButtonClick((n) =>
      {
        HidePanel(0.2f);
        taskScript.CurrentTask.historyStr += "close_b;";
      });

      // create extra report button
      extraReport = ButtonS_UI.CreateButtonS(this.transform, new Vector3(_size.x / 2f - CyvibexController.padding * 2f - 2f * (extraBtnSize.x + CyvibexController.padding), _size.y / 2f - CyvibexController.padding / 2f, -1f),
                                                      CyvibexController.ButtonTypes.FlagSolid, extraBtnSize, CyvibexController.ButtonColors.Red, "", ButtonS_UI.BorderWidth);
      extraReport.BorderColor = ColorUtils.cyvibexColors[(AppConfig.flavor == AppConfig.Flavor.ElriRa) ? 
                                CyvibexController.CyvibexColors.BtnShadow : CyvibexController.CyvibexColors.ButtonBlueFace];
      extraReport.SubscribeOnButtonClick((n) =>
      {
        this.OnReportButton();
      });

      // create extra replay button
      extraReplay = ButtonS_UI.CreateButtonS(this.transform, new Vector3(_size.x / 2 - CyvibexController.padding * 2f - (extraBtnSize.x + CyvibexController.padding), _size.y / 2f - CyvibexController.padding / 2f, -1f),
                                                      CyvibexController.ButtonTypes.Replay, extraBtnSize, CyvibexController.ButtonColors.Yellow, "", ButtonS_UI.BorderWidth);
      extraReplay.BorderColor = ColorUtils.cyvibexColors[(AppConfig.flavor == AppConfig.Flavor.ElriRa) ? 
                                CyvibexController.CyvibexColors.BtnShadow : CyvibexController.CyvibexColors.ButtonBlueFace];
      extraReplay.SubscribeOnButtonClick((n) =>
      {
        // Replay opens only when a lesson is loaded, targeting the current task index.
        if (CyvibexController._LessonScene != null && CyvibexController._LessonScene.lesson != null)
        {
          CyvibexController._LessonNavigation.ShowReplayDialog(CyvibexController._LessonScene.lesson.GetCurrentTaskIndex());
          taskScript.CurrentTask.historyStr += "replay_b;";
        }
      });
    }
    else
    {
      // Otherwise a single transparent flag button fills the top-right corner, tinted with the
      // text colour and tilted 6 degrees.
      var sizeIcon = new Vector2(60f, 60f);
      var reportButton = ButtonS_UI.CreateButtonS(transform, new Vector3((_size.x - sizeIcon.x) / 2f, (_size.y - sizeIcon.y) / 2f, -1f),
        CyvibexController.ButtonTypes.Flag, CyvibexController.ButtonColors.Yellow);
      reportButton.ButtonColor = Color.clear;
      reportButton.IconSprite.Color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.TextDefault];
      reportButton.IconSprite.transform.eulerAngles = new Vector3(0, 0, 6);
      reportButton.SubscribeOnButtonClick((n) =>
      {
        this.OnReportButton();
      });
    }
  }

  private void OnReportButton()
  {
    // The task and navigation stay paused until the bug dialog is closed or a report is sent; both
    // callbacks resume them.
    if(CyvibexController._LessonScene != null)
      CyvibexController._LessonScene.SetPauseTaskAndNavi(true);
    if(this.IsPanelShown)
      this.HidePanel(0.5f);

    BugSelectDialog.CreateObj(lesson);
    BugSelectDialog.Instance.SubscribeOnClose(() =>
    {
      if (CyvibexController._LessonScene != null)
        CyvibexController._LessonScene.SetPauseTaskAndNavi(false);
    });
    BugSelectDialog.Instance.SubscribeOnReportSent(() =>
    {
      if (CyvibexController._LessonScene != null)
        CyvibexController._LessonScene.SetPauseTaskAndNavi(false);
    });
    taskScript.CurrentTask.historyStr += "report_b;";
  }

  private void CreatePrefSimple(Transform parentTrf, Vector2 size, Color overlayColor)
  {

    this.CreateStarObj();
    doneTextObj = UTextCreate.CreateUiTextGO(this.gameObject, "phrTextObj");
    doneTextObj.color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.TextDefault];

    // The width is |1 - safeAspect/2| of the screen, e.g. 0.625 × 1000 = 625; the height is 72% of
    // the panel.
    var txtAreaWidth = Mathf.Abs(1f - CyvibexController.safeAspect / 2f) * CyvibexController.ScreenWidth;
    var txtAreaHeight = size.y * 0.72f;

    doneTextObj.TextContainerSize = new Vector2(txtAreaWidth, txtAreaHeight);
    doneTextObj.FontSize(50);
    doneTextObj.alignment = TextAnchor.MiddleCenter;
    doneTextObj.Pivot = new Vector2(0.5f, 0.5f);
    doneTextObj.transf.localPosition = new Vector3(0f, -CyvibexController.padding * 0.25f, -1f);
    doneTextObj.text = Localization.Translate(doneText);

    if (taskScript != null)
    {
      // The success sound plays only if the task is already Done when the panel is built.
      if (taskScript.CurrStatus == Cyvibex.Models.Results.TaskResult.Status.Done)
      {
        CyvibexController.soundControl.PlayNewAudioOnce(CyvibexController.soundControl.successClip);
      }
    }
  }

  private void OnChangeStatePanel(DraggingHandler.StateOfShow state)
  {
    if (state == DraggingHandler.StateOfShow.Hiding || state == DraggingHandler.StateOfShow.Hidden)
    {
      // On Hiding, the task resumes only if the navigation panel is hidden too. The hidden
      // callback fires and the reward slides out over 0.3 s.
      if(state == DraggingHandler.StateOfShow.Hiding && taskScript != null)
      {
        if(NaviPanel.IsInstance && NaviPanel.Instance.IsPanelHidden)
          taskScript.SetPause(false);
        
        if (OnHiddenPanel != null)
          OnHiddenPanel();
        if (rewardObj != null)
          rewardObj.transform.DOLocalMove(hiddenRewardPos, 0.3f);
      }

      // The user name is hidden on both Hiding and Hidden.
      if (User.DisplayUserName)
        User.ShowUserName(NaviBar.Instance.transform, false);
    }
    else
    {
      if (taskScript != null)
      {
        var taskStatus = taskScript.CurrStatus;
        // Done mode is set on the nav bar while showing, if the task is done or all answers are
        // correct.
        if (taskStatus == Cyvibex.Models.Results.TaskResult.Status.Done || taskScript.isCorrectAllAnswers)
          CyvibexController._NavigationBar.SetDonePanelMode(true);
      }

      // The shown callback and the user name wait for the fully Shown state.
      if (state == DraggingHandler.StateOfShow.Shown)
      {
        if (OnShownPanel != null)
          OnShownPanel();
        if (User.DisplayUserName)
          User.ShowUserName(NaviBar.Instance.transform, true);
      }
    }
  }

  /// <summary>
  /// Each subscriber replaces the previous one, so there is one listener per event. The static one
  /// is shared by every instance.
  /// </summary>
  public void SubscribeOnShownPanelEvent(Action callback)
  {
    OnShownPanel = callback;
  }
  public void SubscribeOnHiddenPanelEvent(Action callback)
  {
    OnHiddenPanel = callback;
  }
  public static void SubscribeOnChangeStateEvent(Action<DraggingHandler.StateOfShow> callback)
  {
    OnChangeStatePanelEvent = callback;
  }

  public void DoPingPongShareButton(bool value)
  {
    // Does nothing when no share button exists.
    if (shareButtonScript == null)
      return;

    if (value)
      shareButtonScript.DoPingPong();
    else
      shareButtonScript.StopPingPong(true);
  }

  // Update is called once per frame
  private void Update()
  {
    if (!isEnabledInput)
      return;

    Vector3 mousePositionWorld = CyvibexController.mainCamera.ScreenToWorldPoint(InputS.mousePosition);

    // Both names are passed, so the panel and the "DoneReward" sprite can each be dragged.
    this.DragController(mousePositionWorld, nameForDrag, nameForDrag2);

    if (replayButtonScript != null && replayButtonScript.IsUpCheckOnce)
    {
      CyvibexController._LessonNavigation.ShowReplayDialog(-1);
    }
    else if (shareButtonScript != null && shareButtonScript.IsUpCheckOnce)
    {
      taskScript.ShowShareDialogForPicture();
    }

    // get hit object
    RaycastHit hit;
		// This 3D raycast ignores the panel's BoxCollider2D. A release over the collider named
		// TransitionScreenObj hides a shown panel.
		if (InputS.GetMouseButtonUp(0))
			if (Physics.Raycast(CyvibexController.mainCamera.ScreenPointToRay(InputS.mousePosition), out hit) && hit.collider.name == "TransitionScreenObj" && this.IsPanelShown)
			{
				this.HidePanel(0.5f);
			}
	}
}
