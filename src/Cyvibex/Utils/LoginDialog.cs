/*
 * Runs a single modal panel for logging in, registering, or entering a display name, reached
 * through the lazily created Instance. CreateObj lays out the title, notes, inputs and buttons
 * top-down by growing a y offset, reusing objects built on an earlier call. It then slides the
 * panel in over a shared fade overlay and pops the buttons in. The OK button checks the fields for
 * the current mode and passes the login text and password to callbackOk. The second button passes
 * the mode to callbackOk2, and the close button calls callbackCancel; OK and close fall back to
 * HideAndDestroy when no callback is set. SetDialogMode removes the old mode's password parts and
 * reruns CreateObj.
 */
using Cyvibex.Handlers;
using Cyvibex.L10n;
using Cyvibex.TaskScripts.Common;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using DG.Tweening;

namespace Cyvibex.Utils
{
public class LoginDialog : CyvibexController
{
  /// <summary>
  /// SignIn shows two password fields, LogIn shows one, and Name and AnonymName show only the first
  /// text field.
  /// </summary>
  public enum Mode { SignIn, LogIn, Name, AnonymName };
  Mode _mode = Mode.LogIn;
  public Mode DialogMode { get { return _mode; } }
  private static LoginDialog _instance;
  private List<SunInputText> inputs = new List<SunInputText>();
  /// <summary>
  /// The panel is 80% of the screen wide. Its height is recomputed by CreateObj after layout.
  /// </summary>
  Vector2 size = new Vector2(0.8f * ScreenWidth, 360);
  /// <summary>
  /// LoginId and NameId share 0. The same first input holds an email in LogIn and SignIn and a
  /// display name in Name and AnonymName.
  /// </summary>
  private const int LoginId = 0, NameId = 0, PassId = 1, Pass2Id = 2;
  const float sunInpTextheight = 55; 
  private readonly int inputFontSize = 24;
  static SunSprite overlay;
  SunSprite panel;
  ButtonS_UI btnOk, btnOk2, btnClose;
  /// <summary>
  /// These look inputs up by Id and return null when the current mode has not created that field.
  /// </summary>
  public SunInputText LoginInput { get { return inputs.Find(i => (i.Id == LoginId)); } }
  public SunInputText PassInput { get { return inputs.Find(i => (i.Id == PassId)); } }
  public SunInputText Pass2Input { get { return inputs.Find(i => (i.Id == Pass2Id)); } }
  ISunText titleObj, loginNoteObj, passNoteObj, pass2NoteObj;
  
  /// <summary>
  /// These setters dereference text objects built by CreateObj, so CreateObj must have run first.
  /// The pass notes exist only in password modes.
  /// </summary>
  public string TitleText { 
      get { return titleObj.text; } set { titleObj.text = value; } 
  }
  public string LoginNoteText { 
      set { loginNoteObj.text = value; } 
  }
  public string PassNoteText { 
      set { passNoteObj.text = value; } 
  }
  public string Pass2NoteText { 
      set { pass2NoteObj.text = value; } 
  }

  void Awake()
  {
    // Keeps one instance: a second component destroys its own object.
    if (_instance) {
      Destroy(gameObject);
      return;
    }
    _instance = this;
  }
  
  public static void DestroyInstance()
  {
    // Removes the dialog and the shared overlay. OnDestroy calls DestroyOverlay again, which
    // null-checks.
    if (_instance != null) {
      Destroy(_instance.gameObject);
      _instance = null;
    }
    DestroyOverlay();
  }
  
  public static LoginDialog Instance  {
    get {
      // AddComponent runs Awake at once, so the new component already registers itself as
      // _instance.
      if (_instance == null) {
        GameObject go = new GameObject("LoginDialog");
        _instance = go.AddComponent<LoginDialog>();
      }
      return _instance;
    }
  }

  /// <summary>
  /// Unlike Instance, this never creates the dialog.
  /// </summary>
  public static bool IsInstance { 
      get { 
          return (_instance != null && _instance.gameObject != null);
      } 
  }
  
  void OnDestroy()
  {
    DestroyOverlay();
  }
  static void DestroyOverlay()
  {
    // The overlay is static, so one overlay is shared by whatever instance is current.
    if (overlay != null) Destroy(overlay.gameObject);
    overlay = null;
  }

  /// <summary>
  /// Called for a new dialog and again by SetDialogMode. Each element is built only if missing and
  /// is otherwise just repositioned and retexted; the method returns this for chaining.
  /// </summary>
  public LoginDialog CreateObj(Transform parentTrf, Vector3 lpos, 
                               Mode mode = Mode.LogIn)
  {
      Debug.Log("CreateObj mode " + mode);
    _mode = mode;
    _shownPos = lpos;
    transform.SetParent((parentTrf == null)? objectsTrf: parentTrf);
    // panel
    if(panel == null) {
        // The panel is built once. Its hidden position keeps the shown y and z but moves x past
        // the left edge: for a 1080-wide screen and an 864-wide panel, x = -540 - 432 - padding.
        panel = SunSprite.CreateSpriteFromAtlas("panel", transform, size, 
                                            "ButtonIconsAtlas", 
                                            "panelBorder", false, false, 
                                            0.5f, 1f, 
                                            TaskUtils.Anchor.UpperCenter);
        _hiddenPos = _shownPos;
        _hiddenPos.x = - ScreenWidth / 2 - size.x / 2 - padding;
        _defInputPosY = _shownPos.y;
        panel.transform.localPosition = _hiddenPos;
    }
    // Button width is 70% of the panel width capped at 250. For example, an 864 panel gives 250 ×
    // 54.
    Vector2 btnSize = new Vector2(Mathf.Min(0.7f * size.x, 250), 54);
    string txtTitle = string.Empty, txtOk = string.Empty;
    string txtEmail = string.Empty, txtPass = string.Empty, txtPass2 = string.Empty;
    string regTxt = string.Empty;
      // An empty note text here later gives that note zero height, so it takes no vertical space.
      switch (_mode) {
          case Mode.AnonymName:
              txtTitle = Localization.Translate("loggedInAnonymously");
              txtEmail = Localization.Translate("yourDisplayName");
              txtPass = string.Empty;
              txtPass2 = string.Empty;
              txtOk = "OK";
              regTxt = Localization.Translate("signin");
              break;
          case Mode.Name:
              txtTitle = Localization.Translate("loggedInAs");
              txtEmail = Localization.Translate("yourDisplayName");
              txtPass = string.Empty;
              txtPass2 = string.Empty;
              txtOk = "OK";
              regTxt = Localization.Translate("logout");
              break;
          case Mode.LogIn:
              txtTitle = Localization.Translate("pleaseLogin");
              txtEmail = Localization.Translate("yourEmail");
              txtPass = Localization.Translate("yourPass");
              txtPass2 = string.Empty;
              txtOk = Localization.Translate("login");
              regTxt = Localization.Translate("signin");
              break;
          case Mode.SignIn:
              txtTitle = Localization.Translate("registerUser");
              txtEmail = Localization.Translate("yourEmail");
              txtPass = Localization.Translate("yourPass");
              txtPass2 = Localization.Translate("repeatPass");
              txtOk = Localization.Translate("signin");
              regTxt = Localization.Translate("login");
              break;
          }

          // yPos is the distance down from the panel's top edge. Each element is placed at startY
          // - yPos, and yPos then grows by that element's height.
          float startY = 0; // top 
          float yPos = 2*padding; // top
    // title
    if(titleObj == null) {
        titleObj = UTextCreate.CreateUiTextGO(gameObject, "Title");  
        titleObj.transf.SetParent(panel.transform);
        float pixH = 80; 
        titleObj.TextContainerSize = new Vector2(size.x * 0.9f, pixH);
        titleObj.FontSize(40, 15);
        titleObj.color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.TextDefault];
    }
    titleObj.text = txtTitle;
    // Adds half the title height before placing it and the other half plus padding after, which
    // centres the title in its band.
    yPos += titleObj.preferredHeight / 2;
    titleObj.transf.transform.localPosition = new Vector3(0, startY - yPos, -1);
          
    yPos += titleObj.preferredHeight / 2 + padding;
          
    //Login text
    float pixHNote = 42;
    if(loginNoteObj == null) {
        loginNoteObj = UTextCreate.CreateUiTextGO(gameObject, "Note");  
        loginNoteObj.transf.SetParent(panel.transform);
        loginNoteObj.FontSize(24, 10);
        loginNoteObj.color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.TextDefault];
    }
    // A note with text is 21 high (half of pixHNote); an empty one is 0.
    loginNoteObj.TextContainerSize = new Vector2(size.x * 0.9f, string.IsNullOrEmpty(txtEmail)? 
                                                             0 : pixHNote / 2);
    loginNoteObj.transf.localPosition = new Vector3(0, startY - yPos - 
                                                    loginNoteObj.TextContainerSize.y/2, -1);
    loginNoteObj.text = txtEmail;
    yPos += loginNoteObj.TextContainerSize.y;
          
    // email/name input
    int inpId = inputs.FindIndex(i => (i.Id == LoginId));
    string loginDummy = (_mode == Mode.AnonymName || _mode == Mode.Name)? "Your name" : "Email";
    // The first input is created once and otherwise only moved and given the placeholder for the
    // mode.
    if(inpId < 0)
      inputs.Add(CreateInputField(startY - yPos, LoginId, loginDummy, 
                                  SunInputText.Flag.None));
    else {
        inputs[inpId].transform.localPosition = new Vector3(0, startY - yPos, 
                                                            -padding * .3f);
        inputs[inpId].DummyText = loginDummy;
    }
    
    // Each input advances the layout by 55 plus half a padding.
    yPos += sunInpTextheight + padding / 2;

    // The password block exists only in LogIn and SignIn.
    if (_mode != Mode.AnonymName && _mode != Mode.Name) {
        // Pasword text   
        if(passNoteObj == null) {
            passNoteObj = UTextCreate.CreateUiTextGO(gameObject, "Note");  
            passNoteObj.transf.SetParent(panel.transform);
            passNoteObj.FontSize(24, 10);
            passNoteObj.color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.TextDefault];
        }
        passNoteObj.TextContainerSize = new Vector2(size.x * 0.9f, 
              string.IsNullOrEmpty(txtPass)? 0 : pixHNote / 2);
        passNoteObj.transf.localPosition = new Vector3(0, startY - yPos - passNoteObj.TextContainerSize.y/2, -1);
        passNoteObj.text = txtPass;
        yPos += passNoteObj.TextContainerSize.y;
          
        // passw input
        inpId = inputs.FindIndex(i => (i.Id == PassId));
        if(inpId < 0) {
            SunInputText sunInp = CreateInputField(startY - yPos, PassId, "Password", 
                                                SunInputText.Flag.Password);
            inputs.Add(sunInp);
        }
        else {
            inputs[inpId].transform.localPosition = new Vector3(0, 
                                                    startY - yPos, 
                                                    -padding * .3f);
        }
        yPos += sunInpTextheight + padding / 2; 
          
        //Repeat passw
        if(_mode == Mode.SignIn) {
            // Pasword text   
            if(pass2NoteObj == null) {
                pass2NoteObj = UTextCreate.CreateUiTextGO(gameObject, "Note");  
                pass2NoteObj.transf.SetParent(panel.transform);
                pass2NoteObj.FontSize(24, 10);
                pass2NoteObj.color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.TextDefault];
            }
            pass2NoteObj.TextContainerSize = new Vector2(size.x * 0.9f, 
                           string.IsNullOrEmpty(txtPass2)? 0 : pixHNote / 2);
            pass2NoteObj.transf.localPosition = new Vector3(0, 
                                            startY - yPos - pass2NoteObj.TextContainerSize.y/2, -1);
            pass2NoteObj.text = txtPass2;
            yPos += pass2NoteObj.TextContainerSize.y;
          
            // passw input
            inpId = inputs.FindIndex(i => (i.Id == Pass2Id));
            if(inpId < 0) {   
              SunInputText sunInp = CreateInputField(startY - yPos, Pass2Id, "Password", 
                                                  SunInputText.Flag.Password);
              inputs.Add(sunInp);
            }
            else {
                inputs[inpId].transform.localPosition = new Vector3(0, startY - yPos, 
                                                        -padding * .3f);
            }
            yPos += sunInpTextheight + padding / 2; 
        }
    }
    yPos += padding;
    // Tazime PanelSize
    panel.Size = new Vector2(panel.Size.x, yPos + btnSize.y + padding * 2);
    // The panel is anchored at its upper centre, so -panel.Size.y is its bottom edge. With a 500
    // panel, 54 button and padding 10, this gives -500 + 27 + 20 = -453.
    float buttonPosY = -panel.Size.y + btnSize.y/2 + padding * 2;
    // Ok button
    if(btnOk == null) {
      // The OK button starts near zero scale and inactive, and the intro animation reveals it. Its
      // click handler is attached only here, and it reads _mode at click time, so it follows mode
      // changes.
      btnOk = ButtonS_UI.CreateButtonS(panel.transform, 
                                       new Vector3(0, buttonPosY, -1), 
                                       CyvibexController.ButtonTypes.NoIcon, btnSize, 
                                       CyvibexController.ButtonColors.Blue, 
                                       txtOk, borderWidth: 0, false);
      btnOk.name = "ButtonOk";
      btnOk.gameObject.transform.localScale = nearZeroVector;
      btnOk.gameObject.SetActive(false);
      btnOk.SubscribeOnButtonClick((int n) => {
              int pwdLen = 8;
            Vector2 popupSize = new Vector2(0.9f * ScreenWidth, 100);
          if ((_mode == Mode.LogIn || _mode == Mode.SignIn) &&
              (!inputs.Find(i => (i.Id == LoginId)).Text.Contains("@") ||
               !inputs.Find(i => (i.Id == LoginId)).Text.Contains(".") ||
               inputs.Find(i => (i.Id == LoginId)).Text.Trim().Length <= 5)) {
              DialogM.CreatePopup(transform, popupSize, Localization.Translate("badEmail"), 1f);
              return;
          }
          // A display name needs at least 2 characters after trimming.
          if ((_mode == Mode.AnonymName || _mode == Mode.Name) &&
              (inputs.Find(i => (i.Id == LoginId)).Text.Trim().Length < 2)) {
              DialogM.CreatePopup(transform, popupSize, Localization.Translate("badName"), 1f);
              return;
          }
          // A password mismatch in SignIn is reported before the length check below.
          if (_mode == Mode.SignIn && 
              inputs.Find(i => (i.Id == PassId)).Text != inputs.Find(i => (i.Id == Pass2Id)).Text) {
              DialogM.CreatePopup(transform, popupSize, Localization.Translate("passwordsDontMatch"), 1f);
              return;
          }
          // Any existing password field needs at least 8 characters, counted untrimmed. Each
          // failed check shows a popup and leaves the dialog open.
          if (inputs.FindIndex(i => (i.Id == PassId)) >= 0) {
              if (inputs.Find(i => (i.Id == PassId)).Text.Length < pwdLen) {
                  DialogM.CreatePopup(transform, popupSize, Localization.Translate("badPassword"), 1f);
                  return;
              }
          }
        // The login text is passed trimmed and the password as typed. The password is an empty
        // string when no password field exists.
        if (callbackOk != null) 
          callbackOk(inputs.Find(i => (i.Id == LoginId)).Text.Trim(), 
                       (inputs.FindIndex(i => (i.Id == PassId)) < 0)? 
                       string.Empty : inputs.Find(i => (i.Id == PassId)).Text);
        else
          HideAndDestroy();
      });
    }
    else {
      if (txtOk != "") btnOk.ButtonCaptionText = txtOk;
      btnOk.transform.localPosition = new Vector3(0, buttonPosY, -1);
        
    }
    // close button
    var closePos = new Vector3(size.x/2 - padding * 4f / 5f, -padding * 4f / 5f, -1);
    // Places the close button near the top-right corner, at x = size.x/2 - 0.8·padding and y =
    // -0.8·padding.
    btnClose = ButtonS_UI.CreateButtonS(panel.transform, closePos, 
                                        CyvibexController.ButtonTypes.Close, 
                                        new Vector2(4*padding, 4*padding), 
                                        CyvibexController.ButtonColors.Red, 
                                        string.Empty, borderWidth:0, false);  
    btnClose.SubscribeOnButtonClick((int n) => {
      if (callbackCancel != null) 
        callbackCancel();
      else
        HideAndDestroy();
    });
    
    // All four modes pass this test, so the second button is always added. The panel grows by one
    // button height plus half a padding, and the button sits that far below OK.
    if (_mode == Mode.LogIn || _mode == Mode.Name || 
        _mode == Mode.AnonymName || _mode == Mode.SignIn) {
      float pixBtn = btnSize.y + padding / 2;
      // resize panel
      buttonPosY -= pixBtn;
      panel.Size = new Vector2(panel.Size.x, panel.Size.y + pixBtn);
      
        if(btnOk2 == null) {
            btnOk2 = ButtonS_UI.CreateButtonS(panel.transform, 
                                          new Vector3(0, buttonPosY, -1), 
                                          CyvibexController.ButtonTypes.NoIcon, 
                                          btnSize, 
                                          CyvibexController.ButtonColors.Yellow, 
                                          regTxt, borderWidth: 0, false);
            btnOk2.name = "RegisterButton";
            btnOk2.gameObject.transform.localScale = nearZeroVector;
            btnOk2.gameObject.SetActive(false);
            // The subscription is added only when the button is first created.
            btnOk2.SubscribeOnButtonClick((int n) => {
                // Passes the current mode, leaving the caller to choose what to switch to. There
                // is no fallback when callbackOk2 is unset.
                if (callbackOk2 != null)
                    callbackOk2(_mode);
          });
        }
        else {
            btnOk2.ButtonCaptionText = regTxt;
            btnOk2.transform.localPosition = new Vector3(0, buttonPosY, -1);
        }
    }
    // The overlay is created only if none exists, one unit further along z than lpos.
    if(overlay == null)
      overlay = TaskUtils.OverlayFadeIn(transform.parent, lpos.z + 1f, 0.45f, 
                                        0.4f);
    // The panel slides in over 0.5 s. Then OK appears with a sound and scales to 1 with an
    // overshoot, and only after that does the second button pop in to 0.8 scale.
    panel.transform.DOLocalMove(_shownPos, 0.5f).OnComplete(() => {
      btnOk.gameObject.SetActive(true);
      soundControl.PlayNewAudioOnce(soundControl.dragSound);
      btnOk.gameObject.transform.DOScale(Vector3.one, 0.5f).SetEase(Ease.OutBack).OnComplete(() => {
        if(btnOk2 != null) {
          btnOk2.gameObject.SetActive(true);
          btnOk2.gameObject.transform.DOScale(0.8f * Vector3.one, 0.4f).SetEase(Ease.OutBack);
        }
      });
    });
    return this;
  }

  SunInputText CreateInputField(float yPos, int id, string dummyText = "", 
                                SunInputText.Flag addFlags = SunInputText.Flag.None)
  {
    // Each input is as wide as the panel minus 2.1 paddings and 55 high, and reports selection and
    // keyboard changes back to this dialog.
    return SunInputText.CreateInputField(
            yPos, new Vector2(size.x - 2.1f * padding, sunInpTextheight), id,
            panel.transform, inputFontSize, dummyText, addFlags, 
            OnInputSelect, OnKeybStatus);
  }

  public void SetDialogMode(Mode mode)
  { 
      Debug.Log("SetDialogMode: from " + _mode + " to " + mode);
    // Switching clears all callbacks, so callers must subscribe again afterwards. Only the old
    // mode's password notes and inputs are destroyed; the title, first input and buttons are
    // reused by CreateObj.
    if (_mode != mode) {
      UnSubscribeToButtonClick();  
      int indx = -1;
      switch (_mode) {
        case Mode.LogIn:
          if(passNoteObj.gameObj != null) Destroy(passNoteObj.gameObj);
          passNoteObj = null;
          indx = inputs.FindIndex(i => (i.Id == PassId));
          if (indx >= 0) { Destroy(inputs[indx].gameObject); inputs.RemoveAt(indx); }
          break;
        case Mode.SignIn:
          if(passNoteObj.gameObj != null) Destroy(passNoteObj.gameObj);
          if(pass2NoteObj.gameObj != null) Destroy(pass2NoteObj.gameObj);
          passNoteObj = null;pass2NoteObj = null;
          indx = inputs.FindIndex(i => (i.Id == PassId));
          if (indx >= 0) { Destroy(inputs[indx].gameObject); inputs.RemoveAt(indx); }
          indx = inputs.FindIndex(i => (i.Id == Pass2Id));
          if (indx >= 0) { Destroy(inputs[indx].gameObject); inputs.RemoveAt(indx); }
          break;
        case Mode.Name:
          break;
        case Mode.AnonymName:
          break;
      }
      // The panel already exists, so this call keeps the stored hidden position and default y.
      CreateObj(transform.parent, _shownPos, mode);
    }
  }

  void OnKeybStatus(float posY, bool isClose)
  {
    // On close, the panel returns to its default y. On open, if the OK button's bottom edge is
    // below posY, the panel rises by the gap: a button at y 100 and 54 high has its bottom at 73,
    // so posY 300 lifts it by 227.
    if (isClose)
      panel.transform.DOLocalMoveY(_defInputPosY, 0.3f);
    else {
      float ypos = btnOk.transform.position.y;
      if (btnOk.transform.position.y - btnOk.Size.y/2 < posY) {
        float btnBottomUpperScreen = posY - (ypos - btnOk.Size.y/2);
        panel.transform.DOLocalMoveY(_defInputPosY + Mathf.Abs(btnBottomUpperScreen), 0.3f);
      }
    }
  }
  
  void OnInputSelect(int id)
  {
    // Unselects every other input so only one stays selected.
    foreach (var inp in inputs)
      if (inp.Id != id) inp.UnSelect();
  }
    
  /// <summary>
  /// Each subscribe method replaces the stored callback rather than adding to it.
  /// </summary>
  public virtual void SubscribeToOkButtonClick(Action<string, string> action)
  {
    callbackOk = action;
  }

  public virtual void SubscribeToOk2ButtonClick(Action<Mode> action)
  {
      callbackOk2 = action;
  }

  public virtual void SubscribeToCancelButtonClick(Action action)
  {
    callbackCancel = action;
  }

  public void UnSubscribeToButtonClick()
  {
    callbackCancel = null; callbackOk2 = null; callbackOk = null;
  }
  
  public void HideAndDestroy(float dur = 0.3f)
  {
    // The overlay fades in 90% of the slide time, so it finishes before the panel leaves.
    // DestroyInstance runs when the slide ends.
    TaskUtils.OverlayFadeOut(overlay, 0.9f * dur);
    panel.transform.DOLocalMove(_hiddenPos, dur).OnComplete(()=>{
            DestroyInstance(); 
        });
  }

  private void Update()
  {
    // Only the selected input updates its text each frame.
    foreach (var input in inputs) {
      if (input.IsSelected)
        input.UpdateInputText();
    }
  }
  
  /// <summary>
  /// callbackOk is public, so it can also be set directly instead of through
  /// SubscribeToOkButtonClick.
  /// </summary>
  public Action<string, string> callbackOk;
  Action<Mode> callbackOk2;
  Action callbackCancel;
  /// <summary>
  /// _shownPos is the target local position given to CreateObj, and _hiddenPos is the off-screen
  /// start. _defInputPosY is the y the keyboard shift starts from and returns to.
  /// </summary>
  private Vector3 _shownPos, _hiddenPos;
  float _defInputPosY;
}
} // namespace
