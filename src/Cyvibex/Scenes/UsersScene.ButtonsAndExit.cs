/*
 * Drives the users scene's buttons, its name-and-level edit dialog and its way out to the home or
 * activation screen. OnClickOkBtn and OnClickCancelBtn branch on _sceneMode to move between
 * password, school, class, user, edit and stats lists. Picking a student runs SwitchUser, then
 * SelectUserAndExit, which logs in when the user is new, then SetupUserAndExit and finally Exit,
 * which destroys the scene. Fields such as selectedItemId, prevUserId, isUserLoggedIn and the
 * timeouts that Update counts down each frame carry state between these steps. ClearMode tears
 * down class mode before an exit that leaves it.
 */
using DG.Tweening;
using Firebase.Database;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Handlers;
using Cyvibex.Common;
using Cyvibex.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Cyvibex.IO;
using ICSharpCode.SharpZipLib.Zip;
using Cyvibex.Models.Results;
using Cyvibex.L10n;
using UnityEngine.EventSystems;
using TMPro;

namespace Cyvibex.Scenes {
  public partial class UsersScene : ScrollArea {
    #region InstanceMode
    #region Methods

    #region Dlg Methods

    /// <summary>
    /// Builds a modal dialog with a name field prefilled from curName and one numbered checkbox per
    /// difficulty level. Confirm passes the callback the name and an array where each slot holds
    /// its own index if that box is checked, or -1 if not. For example, with three levels and boxes
    /// 0 and 2 checked, the callback gets [0, -1, 2].
    /// </summary>
    private void EditNameDlg(string curName, List<int> lvl, Action<string, int[]> callback) {
      var viewSize2 = new Vector2(viewSize.x, 400);
      var dlg = SunSprite.CreateSpriteFromAtlas("EditName", transform, viewSize2, "ButtonIconsAtlas", "panelCircle");
      // The dialog sits a quarter of the screen height above centre, and its z is set relative to
      // this scene's own z.
      dlg.transform.localPosition = new Vector3(0, CyvibexController.ScreenHeight / 4, CyvibexController.dialogPosZ - transform.position.z);

      var height = 0f;

      // Edit field
      editNameInput = SunInputText.CreateNewObj("Input", dlg.transform, new Vector2(dlg.Size.x - 4 * CyvibexController.padding, 60), new Vector3(0, -50, -1),
        TextAnchor.MiddleLeft, false, 40, SunInputText.Flag.DisableScrolling | SunInputText.Flag.Insert);
      editNameInput.Text = curName;
      // Names are capped at 30 characters.
      editNameInput.CharCountMax = 30;

      var checkBtnSize = new Vector2(40, 40);
      var gap = new Vector2(2 * CyvibexController.padding, 0);

      // CheckBoxes
      var diffiltyLevels = Features.difficultyLevels <= 1 ? 1 : Features.difficultyLevels;
      // Total row width is the boxes plus the gaps between them, and delta is the spacing per box.
      // With 3 levels, 40-unit boxes and a padding of 5 (gap 10), width is 140 and delta about
      // 46.7. Box centres then fall at -50, -3.3 and 43.3, assuming each box reports a 40-unit
      // size.
      var width = checkBtnSize.x * diffiltyLevels + gap.x * (diffiltyLevels - 1);
      var delta = width / diffiltyLevels;
      for (var i = 0; i < diffiltyLevels; i++) {
        // The visible label is 1-based, while the object name and toggle data use the 0-based
        // index that the confirm handler relies on.
        var obj = CheckBoxWithLabel.CreateObj("check" + i, dlg.transform, checkBtnSize, (i + 1).ToString(), default);
        obj.PanelColor = default;
        obj.transform.localPosition = new Vector3(-width / 2 + obj.Size.x / 2 + delta * i,
            editNameInput.transform.localPosition.y - editNameInput.Size.y - 4 * CyvibexController.padding, -1);
        // Toggling does nothing here; checked states are read back from the boxes only when
        // Confirm is pressed.
        obj.SubscribeToToggleCheck((isChecked, data) => {
        }, i.ToString());

        // With no given levels, only the box for the current difficulty setting starts checked;
        // otherwise every box whose index is in lvl starts checked.
        if (lvl.Count == 0 && i == Settings.LevelOfDifficulty) {
          obj.Check();
        }
        else if (lvl.Contains(i)) {
          obj.Check();
        }

        // The label sits above its box and is delta wide, so neighbouring labels share the row
        // without overlapping.
        obj.label.transf.localPosition = new Vector3(-checkBtnSize.x / 2, 0.7f * checkBtnSize.y, -0.1f);
        obj.label.TextContainerSize = new Vector2(delta, 0.7f * checkBtnSize.y);
        obj.label.color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.TextDefault];
        obj.label.alignment = TextAnchor.LowerCenter;
      }

      // The dialog height is a fixed value, not summed from the controls above.
      height = 242f;

      // Resize dlg
      dlg.Size = new Vector2(viewSize2.x, height + CyvibexController.padding);

      // Overlay
      var overlay = TaskUtils.OverlayFadeIn(dlg.transform.parent, dlg.transform.localPosition.z + 1);

      // Close button
      var closeBtn = ButtonS_UI.CreateButtonS(dlg.transform, new Vector3(dlg.Size.x / 2f - CyvibexController.padding, -CyvibexController.padding, -6), CyvibexController.ButtonTypes.Close,
                                               CyvibexController.ButtonColors.Blue, "", ButtonS_UI.BorderWidth);
      closeBtn.BorderColor = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.ShadeWhite];
      closeBtn.SetNotScaleOnClick = true;
      closeBtn.SubscribeOnButtonClick(delegate {
        overlay.FadeOut();
        dlg.HideObject();
      });

      // Confirm btn
      var btnSize = new Vector2(250, 50);
      // The confirm button is anchored to the dialog's bottom edge, and its caption is "Add" for
      // an empty starting name and "Edit" otherwise.
      editNameConfirmBtn = ButtonS_UI.CreateButtonS(dlg.transform, new Vector3(0, -dlg.Size.y + btnSize.y / 2f + CyvibexController.padding, -6),
                                        CyvibexController.ButtonTypes.NoIcon, btnSize, CyvibexController.ButtonColors.Blue, Localization.Translate(string.IsNullOrEmpty(curName) ? "Add" : "Edit"));
      editNameConfirmBtn.SubscribeOnButtonClick(delegate {
        // An empty name shows an error and leaves the dialog open; Update also keeps this button
        // disabled while the field is empty.
        if (string.IsNullOrEmpty(editNameInput.Text)) {
          UserMessage.ShowMessage(transform, "errorName", Localization.Translate("ErrorEnterName"));
          return;
        }

        var selection = new int[diffiltyLevels];
        for (var i = 0; i < diffiltyLevels; i++) {
          // Each box is named "check" plus its index where the loop above makes it, so "check" + i
          // finds it.
          var chkBox = dlg.transform.Find("check" + i).GetComponent<CheckBoxWithLabel>();
          selection[i] = chkBox.IsChecked ? i : -1;
        }
        callback(editNameInput.Text, selection);

        overlay.FadeOut();
        dlg.HideObject();
      });

      // The overlay's world position is moved to the origin, one unit behind the dialog's world z.
      overlay.transform.position = new Vector3(0, 0, dlg.transform.position.z + 1);

    }

    #endregion

    /// <summary>
    /// A double-click acts as OK only while OK is enabled, and never in UserEdit, where OK would
    /// open the stats screen.
    /// </summary>
    private void OnDblClickListItem(string id) {
      if (buttonOk.Enabled) {
        if (_sceneMode != SceneMode.UserEdit) {
          OnClickOkBtn(0);
        }
      }
    }

    private void OnLongClickListItem(string id) {
    }

    /// <summary>
    /// Points User.usersPropDict at the user dictionary of the class whose id equals User.ClassId.
    /// If there is no class data, ClassId is not positive or no entry matches, the dictionary is
    /// left unchanged.
    /// </summary>
    private void SetUsersPropDict() {
      if (User.classesData.Count > 0 && User.ClassId > 0) {
        foreach (User.ClassesProp item in User.classesData.Values) {
          if (item.id == User.ClassId) {
            User.usersPropDict = item.usersDict;
            break;
          }
        }
      }
    }

    /// <summary>
    /// Waits up to 1000 frames for isUserLoggedIn, which login callbacks elsewhere set, then hides
    /// the indicator. If the flag is still false at that point, no screen is shown.
    /// </summary>
    private IEnumerator ShowStatsScreenIe() {
      CyvibexController.ShowWaitingIndicator();

      var TIMEOUT = 1000;
      for (var i = 0; i < TIMEOUT && !isUserLoggedIn; i++) {
        yield return null;
      }

      CyvibexController.HideLoadingIndicator();

      if (isUserLoggedIn) {
        if (isFirstStatsScreen) {
          ShowStatsScreen();
        }
        else {
          ShowUsersScreen();
        }
      }
    }

    /// <summary>
    /// Enables or disables the flag button and tints the flag to match; it does nothing when
    /// flagBtn is null.
    /// </summary>
    private void EnableFlagBtn(bool value) {
      if (flagBtn != null) {
        flagBtn.Enabled = value;
        flag.Color = ColorUtils.HexToColor(value ? "#ffffffff" : "#aaaaaaaa");
      }
    }

    /// <summary>
    /// Acts on the current list selection. Moving to a different user first logs a Logout activity
    /// for a previous positive id. The teacher entry asks for the password once teacherModeTimeout
    /// has run out or there is no DB user. A student id logs that student in, resetting state first
    /// when the student differs from the previous one. An id below 0 just becomes prevUserId.
    /// </summary>
    private void SwitchUser() {
      // Reset previous activity
      if (prevUserId != selectedItemId) {
        if (prevUserId > 0 && DBUtils.currentUser != null) {
          User.AddActivity(User.ActivityType.Logout, -1, -1, -1);
        }
      }
      if (selectedItemId == User.TeacherId) {
        if (teacherModeTimeout <= 0 || DBUtils.currentUser == null) {
          ShowPasswordScreen(null, null, null);
          SetVisibleWebView(true);
          return;
        }
      }
      // Reached only when the teacher check above passed, so teacher mode starts here without a
      // password and tints the home background.
      if (selectedItemId == User.TeacherId) {
        User.SetUserNameAndId(selectedItemName, selectedItemId);
        CyvibexController.homeBackgroundObj.Color = teacherColor;
        if (isFirstStatsScreen) {
          ShowStatsScreen();
        }
        else {
          ShowUsersScreen();
        }
      }
      else if (selectedItemId > -1) {
        // The list is disabled so a second pick can't start another login while this one runs.
        listItems.Enabled = false;
        User.SetUserNameAndId(selectedItemName, selectedItemId);

        if (selectedItemId != prevUserId) {
          // Per-user state is reset only for a different student; reselecting the same student
          // goes on to SelectUserAndExit(false), which reloads prefs from disk instead of logging
          // in.
          ClearOnReset();
          // lock map on low levels of diff
          if (Lesson.systemScene2LessonsMap.ContainsKey(CyvibexController.SystemLesson.MusicScene)) {
            // Only when a music-scene system lesson is mapped: it is marked not downloaded and the
            // Shop bottom-bar button is disabled.
            var numMusicScene = Lesson.systemScene2LessonsMap[CyvibexController.SystemLesson.MusicScene].number;
            Lesson.systemLessonsMap[numMusicScene].WasDownloaded = false;
            var musicIcon = HomeScene.Instance.GetBottomBarButton(CyvibexController.ButtonTypes.Shop, out _);
            musicIcon.Enabled = false;
          }
        }
        SelectUserAndExit(selectedItemId != prevUserId);
      }
      else {
        prevUserId = selectedItemId;
      }
    }

    #region Buttons and onClicks

    private void OnClickOkBtn(int idx) {
      // In Password mode both buttons are disabled until an answer arrives. The typed password is
      // sent to the backend with OnResponsePassword as callback, or, when the password form lives
      // in the web view, the page is told OK was pressed.
      if (_sceneMode == SceneMode.Password) {
        CyvibexController.ShowWaitingIndicator();
        SetNoteText("Connecting...");
        buttonCancel.EnableButtonUI(false, null);
        buttonOk.EnableButtonUI(false, null);
        if (!isPasswordInWebView || webViewScreen == null)
          User.UploadPassOnBackend(inputPassword.Text, OnResponsePassword, _userActCode);
        else {
          webViewScreen.SendJScommand("setBtnPressed('Ok')");
        }
      }
      else if (_sceneMode == SceneMode.ClassSelect) {
        // in SetUserActivCode Prefs.UpdateClassAndUsers() uploadProps, but class not set now use loading
        if (User.classesData.Count == 0)
          User.LoadUsersListLast(_userActCode);

        // List labels may span lines; the stored class name joins them with " – ".
        User.SetClassName(selectedItemName.Replace("\n", " – "), selectedItemId);
        SetUsersPropDict();

        // A teacher who is not the master waits for login before screens are shown. The master
        // drops the school and class listeners and goes straight to stats, and everyone else gets
        // the user list.
        if (User.IsTeacher && !isPBSmaster) {
          StartCoroutine(ShowStatsScreenIe());
        }
        else if (isPBSmaster) {
          DBUtils.UnsubscribeSchoolActivity();
          DBUtils.UnsubscribeClassActivity();
          ShowStatsScreen();
        }
        else {
          ShowUsersScreen();
        }

      }
      else if (_sceneMode == SceneMode.UserSelect) {
        SwitchUser();
      }
      else if (_sceneMode == SceneMode.UserEdit) {
        ShowStatsScreen();
      }
      else if (_sceneMode == SceneMode.Stats) {
        // Leaving stats stops the class listener. The master goes on to the user list; others exit
        // with the current user, reloading prefs from disk.
        DBUtils.UnsubscribeClassActivity();
        if (isPBSmaster) {
          ShowUsersScreen();
        }
        else {
          SelectUserAndExit(false);
        }
      }
      else if (_sceneMode == SceneMode.SchoolsSelect) {
        // Only a positive school id proceeds. Its code must be a key in schoolsData, and it
        // becomes the activation code before logging in as "Supervisor" with the master id. The
        // class list is shown from the login callback.
        if (selectedItemId > 0) {
          DBUtils.UnsubscribeCompanyActivity();
          User.SchoolId = selectedItemId;
          _userActCode = User.schoolsData[User.SchoolId].code;
          User.SetUserActivCode(_userActCode);
          User.SetUserNameAndId("Supervisor", User.VELVATIXMasterId);
          CyvibexController.ShowWaitingIndicator();
          DBUtils.LoginClassUser(user => {
            isUserLoggedIn = true;
            Dbg.Log("Login supervisor as db_user " + (user != null ? user.Id + " - " + user.class_user_id : "NULL") + " for class mode", Color.green, false);
            ShowList(SceneMode.ClassSelect, true, false);
          });
        }
      }
    }

    /// <summary>
    /// Hides the edit button; a teacher then gets the UserEdit list with nothing selected.
    /// </summary>
    private void OnClickEditBtn(int idx) {
      CyvibexController.HideWaitingIndicator(true);
      ShowEditBtn(false, default, default);
      if (User.IsTeacher) {
        selectedItemId = -1;
        ShowList(SceneMode.UserEdit, false, false);
      }
    }

    /// <summary>
    /// Steps back one level according to _sceneMode, and leaves class mode when there is nowhere to
    /// go back to.
    /// </summary>
    public void OnClickCancelBtn(int idx = -1) {
      // Password mode, or the teacher at the school list, first removes whichever password UI is
      // in use and re-enables the flag. It then leaves entirely when there is no previous mode,
      // asks to leave class mode from the school list, or restores the previous list and its
      // title.
      if (_sceneMode == SceneMode.Password || (_sceneMode == SceneMode.SchoolsSelect && User.UserID == User.TeacherId)) {
        CyvibexController.HideWaitingIndicator(true);
        if (isPasswordInWebView) {
          WebViewScreen.DestroyInstance();
          webViewScreen = null;
        }
        else if (inputPassword != null) {
          Destroy(inputPassword.gameObject);
        }
        EnableFlagBtn(true);
        if (_prevSceneMode == SceneMode.None) {
          isUsersList = false;
          ClearMode();
          Exit(!ActivationCodeScene.IsInstance);
        }
        else if (_sceneMode == SceneMode.SchoolsSelect) {
          ExitFromPbsMode();
        }
        else {
          SetSceneMode(_prevSceneMode);
          SetTitle(Localization.Translate(_sceneMode == SceneMode.ClassSelect ? "ClassSelectText" : "UserSelectText"),
                   _sceneMode == SceneMode.ClassSelect
                      ? User.schoolName
                      : User.ClassName);
          var filled = FillList();
          buttonOk.EnableButtonUI(filled, null);
          buttonCancel.EnableButtonUI(true, null);
        }
      }
      else if (_sceneMode == SceneMode.ClassSelect) {
        // The teacher master goes back to the schools screen, with buttons and list items disabled
        // while it loads.
        if (User.IsTeacher && isPBSmaster && _sceneMode == SceneMode.ClassSelect) {
          DBUtils.UnsubscribeSchoolActivity();
          buttonOk.EnableButtonUI(false, null);
          buttonCancel.EnableButtonUI(false, null);
          if (listItems != null) {
            foreach (var item in listItems.List) {
              item.Enabled = false;
            }
          }
          ShowSchoolsScreen(false);
        }
        else {
          // The flag is disabled when no user is set and the previous user was not the teacher.
          if (User.UserID == -1 && prevUserId != User.TeacherId) {
            EnableFlagBtn(false);
          }
          // The master, or a teacher still inside the timeout, gets the leave dialog directly;
          // anyone else must pass the password screen, and only a successful result leads to it.
          if (isPBSmaster || teacherModeTimeout > 0) {
            ExitFromPbsMode();
          }
          else {
            // Without a class name, the exit prompt becomes the title and the note stays empty;
            // with one, the class name is the title and the prompt is the note.
            var name = string.IsNullOrEmpty(User.ClassName) ? Localization.Translate("PassExitPbsText") : User.ClassName;
            var note = string.IsNullOrEmpty(User.ClassName) ? string.Empty : Localization.Translate("PassExitPbsText");
            ShowPasswordScreen(name, note, (s) => {
              if (s) {
                ExitFromPbsMode();
              }
            });
          }
        }
      }
      else if (_sceneMode == SceneMode.UserSelect) {
        ShowList(SceneMode.ClassSelect, true, false);
      }
      else if (_sceneMode == SceneMode.Stats) {
        // The master returns to the class list; anyone else is asked to confirm leaving teacher
        // mode.
        if (IsPBSmaster) {
          DBUtils.UnsubscribeClassActivity();
          ShowList(SceneMode.ClassSelect, false, false);
        }
        else {
          ShowTeacherExitDialog();
        }


      }
      else if (_sceneMode == SceneMode.UserEdit) {
        CyvibexController.HideWaitingIndicator(true);
        if (isPBSmaster) {
          DBUtils.UnsubscribeClassActivity();
          ShowList(SceneMode.ClassSelect, false, false);
        }
        else if (User.IsTeacher) {
          ShowTeacherExitDialog();
        }
      }
    }
    #endregion

    #region Mode Functions
    /// <summary>
    /// A teacher gets the editable list with OK always enabled; a student gets the selection list
    /// with OK enabled only when FillList reports entries.
    /// </summary>
    private void ShowUsersScreen() {
      SetTitle(Localization.Translate(User.IsTeacher ? "UserEditTitle" : "UserSelectText"), User.ClassName);
      SetSceneMode(User.IsTeacher ? SceneMode.UserEdit : SceneMode.UserSelect);
      var filled = FillList();
      buttonOk.EnableButtonUI(filled || User.IsTeacher, null);
      buttonCancel.EnableButtonUI(true, null);
    }

    #region PBS mode
    /// <summary>
    /// Button index 1 is OK. It drops the class listener and resets the user. Setting prevUserId to
    /// the teacher id stops Update's automatic logout. Restarting teacherModeTimeout lets
    /// SwitchUser re-enter teacher mode without a password until it runs out.
    /// </summary>
    private void ShowTeacherExitDialog() {
      DialogM.Show("warning", Localization.Translate("ExitTeacher"), Localization.Translate("SwitchUserWarningDesc"), new string[] { Localization.Translate("Cancel"), Localization.Translate("OK") }, true);
      DialogM.SubscribeToButtonClick((n) => {
        if (n == 1) {
          ShowEditBtn(false, default, default);
          // Exit from user and switch to teacher mode
          DBUtils.UnsubscribeClassActivity();
          User.ResetUserId();
          prevUserId = User.TeacherId;
          selectedItemId = -1;
          CyvibexController.homeBackgroundObj.Color = Color.white;
          teacherModeTimeout = teacherModeTimeoutVal;
          ShowList(SceneMode.ClassSelect, false, false);
        }
        DialogM.DestroyObj();
      });
    }

    /// <summary>
    /// Only YES (index 1) clears class mode and exits into the activation scene; either answer
    /// unsubscribes from the dialog.
    /// </summary>
    private void ExitFromPbsMode() {
      DialogM.Show("alert",
        Localization.Translate("leavingClassModeTitle"),
        Localization.Translate("leavingClassModeDescription"),
        new string[] { Localization.Translate("NO"), Localization.Translate("YES") }, true);
      DialogM.SubscribeToButtonClick(btnIdx => {
        if (btnIdx == 1) {
          isUsersList = false;
          ClearMode();
          Exit(true);
        }
        DialogM.UnSubscribeToButtonClick();
      });
    }

    /// <summary>
    /// Polls about every 0.1 s while a download, a results upload or a prefs upload is in progress
    /// and time remains, keeping the waiting indicator up. Each pass subtracts Time.deltaTime, the
    /// length of the frame the loop resumes in. The callback then always gets true, whether the
    /// flags cleared or time ran out.
    /// </summary>
    private static IEnumerator WaitUploadAndDnldIe(float time, Action<bool> callback) {
      while ((LessonResult.isDnldProcessing || LessonResult.isResultsUploading || User.IsPrefsUploading) && time > 0) {
        if (!CyvibexController.IsActiveWaitingIndicator)
          CyvibexController.ShowWaitingIndicator();
        time -= Time.deltaTime;
        yield return new WaitForSeconds(0.1f);
      }
      Dbg.Log($"Stop WaitUploadAndDnld by timer {time} s  ");
      callback?.Invoke(true);
      CyvibexController.HideWaitingIndicator(true);
    }

    /// <summary>
    /// Clears the mode, cached scores, purchases and prefs for the outgoing user and disables both
    /// buttons. A new user is logged in through the DB; a returning one loads prefs from disk and
    /// finishes at once.
    /// </summary>
    private void SelectUserAndExit(bool isNewUser) {
      SetSceneMode(SceneMode.None);
      LessonResult.isUserScoresJsonWasUpdated = false;
      LessonResult.currUserScoresJsonStr = string.Empty;
      HomeScene.lessonNumberLast = 0;
      CyvibexController.IsTeacherMode = selectedItemId == User.TeacherId;

      buttonOk.EnableButtonUI(false, null);
      buttonCancel.EnableButtonUI(false, null);

      User.purchasedLessons?.Clear();
      UserPrefs.Clear();

      if (isNewUser) {
        CyvibexController.ShowWaitingIndicator();
        DBUtils.LoginClassUser(user => {
          CyvibexController.HideWaitingIndicator(true);
          Dbg.Log("Login student as db_user " + (user != null ? user.Id + " - #" + user.class_user_id + " " + user.name : "NULL") + " for class mode", user == null ? Color.red : Color.green, false);
          // A failed login resets prevUserId to -1, so picking the same student again is treated
          // as new and retries the login.
          if (user == null) {
            prevUserId = -1;
            DialogM.Show("alert", "Can't login " + User.UserName + ".\nPlease try again or check Internet connection", "", new string[] { Localization.Translate("OK") });
            DialogM.SubscribeToButtonClick((n) => {
              DialogM.DestroyObj();
              ShowList(SceneMode.UserSelect);
            });
          }
          else {
            isUserLoggedIn = true;
            prevUserId = selectedItemId;
            // With results from the listener the activity log is loaded first; otherwise the user
            // prefs are fetched directly before setup and exit.
            if (User.isResultsFromListener) {
              DBUtils.GetStudentActivity(logItems => {
                User.ActivityLog.Clear();
                foreach (var item in logItems) {
                  User.ActivityLog.Add(item);
                }
                User.AddActivity(User.ActivityType.Login);
                User.GetUserPrefs(needUpdate => {
                  SetupUserAndExit(needUpdate, isNewUser);
                });
              });
            }
            else {
              User.GetUserPrefs(needUpdate => {
                SetupUserAndExit(needUpdate, isNewUser);
              });
            }
          }
        });
      }
      else {
        UserPrefs.LoadFromDisk();
        SetupUserAndExit(false, false);
      }
    }
    /// <summary>
    /// Applies the selected user's levels, music, scores and bottom bar, then exits. Any exception
    /// inside the try is logged and leaves isUserSelected false, which skips loading cached
    /// results. levels must have at least one entry whenever the current difficulty is not among
    /// them.
    /// </summary>
    private void SetupUserAndExit(bool needUpdate, bool isNewUser) {
      var isUserSelected = false;
      try {
        Scores.scoresStringsForAllLevel.Clear();
        var levels = User.GetLevels();
        if (DifficultySelector.IsInstance) {
          DifficultySelector.Instance.SetAvailableLevels(levels);
        }
        if (!levels.Contains(Settings.LevelOfDifficulty)) {
          Settings.LevelOfDifficulty = levels[0];
        }

        // Lesson states are cleared and background music restarts only when prefs changed or the
        // user is new.
        if (needUpdate | isNewUser) {
          User.LessonStates.Clear();
          CyvibexController.backgroundAudio.StopAudio();
          CyvibexController.backgrdMusicController.SetBackgroundMusicForPlay(Settings.BackgroundAudioPath);
          CyvibexController.backgrdMusicController.PlayBackgrdMusic();
        }

        Scores.RefreshScoreForUsersAndLessonsJson();
        if (User.classesData == null || !User.classesData.ContainsKey(User.ClassId)) {
          Dbg.LogWarning("User.classesData not contains User.ClassId = " + User.ClassId);
        }
        if (User.UserID == -1) {
          Dbg.LogWarning("User.UserID not set");
        }
        User.ProcessVisibleLessTags(User.UserID);

        HomeScene.Instance.SetupBottomBarButtons();

        // UserName
        if (HomeScene.Instance != null && User.DisplayUserName) {
          User.ShowUserName(HomeScene.Instance.BottomBar.transform, true);
        }
        // refresh icons by level diff correction
        if (levelOfDifficultyPrev != Settings.LevelOfDifficulty && HomeScene.isGameObject) {
          HomeScene.Instance.RefreshIconsOnLevelOfDiffChanged(false);
        }
        isUserSelected = true;
      }
      catch (Exception err) {
        Dbg.LogWarning("SelectUserAndExit: " + err.Message);
      }

      // The age string follows the final difficulty, even when setup above failed.
      Settings.UserAgeString = Settings.GetAgeFromLevelOfDifficulty(Settings.LevelOfDifficulty).ToString();

      // Cached lesson timestamps and image lists are adopted only if the deserialized object has
      // exactly the expected dictionary type. The image list is cleared first, so it stays empty
      // when the load fails.
      if (User.IsDnldValid & isUserSelected) {
        LessonResult.lessonImgsList.Clear();
        Storage.DeSerealizeObj(User.localLessonsResultsPath, out var loadedObj);
        if (loadedObj != null && loadedObj.GetType() == typeof(Dictionary<int, ulong>))
          User.localLessonsResultsTS = (Dictionary<int, ulong>)loadedObj;
        Storage.DeSerealizeObj(User.lessonImgsListPath, out var loadedObj2);
        if (loadedObj2 != null && loadedObj2.GetType() == typeof(Dictionary<int, string[]>))
          LessonResult.lessonImgsList = (Dictionary<int, string[]>)loadedObj2;
        ExitAfterSelectUser(false, isNewUser);
      }
      else {
        Scores.RefreshScoreForUsersAndLessonsJson();
        CyvibexController.HideWaitingIndicator(true);
        Exit(false);
      }
    }

    /// <summary>
    /// Achievements and the days-in-a-row check start only for a newly logged-in user; the student
    /// activity listener starts in every case before exiting.
    /// </summary>
    private void ExitAfterSelectUser(bool refreshScores, bool isNewUser) {
      if (refreshScores)
        Scores.RefreshScoreForUsersAndLessonsJson();

      if (isNewUser) {
        CyvibexController.achievementHandler = AchievementsHandler.InitAchievements();
        PlayGamesScript.CheckDaysInARow();
      }
      User.RunStudentActivityListener();
      CyvibexController.HideWaitingIndicator(true);
      Exit(false);
    }

    #endregion

    #endregion

    /// <summary>
    /// Records the code in the gift codes when HasGiftCode reports it absent, and adds it to the DB
    /// user's code list, saving the user, when it is not there yet.
    /// </summary>
    private void AddUserActCode(string code) {
      if (!Settings.HasGiftCode(code))
        Settings.GiftCodes = code;

      if (DBUtils.currentUser != null && !DBUtils.currentUser.codes.Contains(code)) {
        DBUtils.currentUser.codes.Add(code);
        DBUtils.UpdateUser(DBUtils.currentUser);
      }
    }

    /// <summary>
    /// Logs out and wipes class-mode data. The cached users file path is built from User.ActivCode
    /// before SetUserActivCode clears it. The code is likewise stripped from the activation and
    /// gift codes before _userActCode is emptied, so this order must hold.
    /// </summary>
    private void ClearMode() {
      DBUtils.Logout();
      if (User.IsTeacher)
        CyvibexController.IsTeacherMode = false;
      var userListPath = Storage.GetUsersNameListPath(User.ActivCode);
      if (Storage.FileExists(userListPath))
        Storage.DeleteFile(userListPath);

      User.usersPropDict.Clear();
      User.visibleLessonsForCurUser.Clear();
      User.lessonsTagsToEndSort.Clear();
      User.btCoursesForCurUser.Clear();

      if (!string.IsNullOrEmpty(Settings.ActivationCode) && !string.IsNullOrEmpty(_userActCode)) {
        Settings.ActivationCode = Settings.ActivationCode.Replace(_userActCode, string.Empty);
      }
      RemoveFromGiftCodes(_userActCode);

      // The master's own user code and master code are also removed from the gift codes.
      if (isPBSmaster) {
        RemoveFromGiftCodes(Settings.UserCode);
        RemoveFromGiftCodes(ActivationCodeScene.CodePBSmaster);
      }

      User.SetUserActivCode(string.Empty);
      User.classesData.Clear();
      User.ClearLessonsLists();
      User.SetUserNameAndId(string.Empty, -1);
      User.SetClassName(string.Empty, -1);

      _userActCode = string.Empty;
      CyvibexController.SetShowGooglePlayPrompt();
      if (User.purchasedLessons != null)
        User.purchasedLessons.Clear();
      UserPrefs.Clear();
      PlayerPrefs.SetInt("user_pass", 0);
      Settings.PartnerId = string.Empty;
      if (HomeScene.isGameObject) {
        HomeScene.Instance.SetupBottomBarButtons();
      }
      Destroy(User.NamePanel.gameObject);
      Scores.RefreshScoreForUsersAndLessonsJson();

      if (DifficultySelector.IsInstance) {
        DifficultySelector.Instance.SetAvailableLevels(User.GetLevels());
      }
    }
    /// <summary>
    /// Removes code from the stored gift codes, skipping empty inputs. Double separators are
    /// dropped first, then "code;" if present, otherwise bare occurrences of code. For example,
    /// "A;B;C;" without "B" becomes "A;C;". The result is written straight to the "gift_codes"
    /// player pref.
    /// </summary>
    private static void RemoveFromGiftCodes(string code) {
      if (!string.IsNullOrEmpty(Settings.GiftCodes) && !string.IsNullOrEmpty(code)) {
        var codesHm = Settings.GiftCodes;
        codesHm = codesHm.Replace(";;", string.Empty);
        if (codesHm.IndexOf(code + ";") > -1)
          codesHm = codesHm.Replace(code + ";", string.Empty);
        else
          codesHm = codesHm.Replace(code, string.Empty);

        PlayerPrefs.SetString("gift_codes", codesHm);
      }
    }

    public void SetVisibleWebView(bool value) {
      if (webViewScreen != null) {
        webViewScreen.SetVisible(value);
      }
    }

    /// <summary>
    /// Destroys this scene object, which Unity carries out at the end of the frame, so the rest of
    /// this method still runs. With an activation scene open, a users-list exit closes it with
    /// success; otherwise its code is reinitialised and it is brought forward, and home is not
    /// loaded. loadActivScene finally asks for the activation code scene.
    /// </summary>
    private void Exit(bool loadActivScene) {
      if (this != null && gameObject != null) {
        Destroy(gameObject);

        var isActivSceneNeed = true;
        if (ActivationCodeScene.IsInstance) {
          if (isUsersList)
            ActivationCodeScene.Instance.ExitFromScene("success", true);
          else {
            ActivationCodeScene.Instance.InitCode();
            isActivSceneNeed = false;
            var pos = ActivationCodeScene.Instance.transform.localPosition;
            pos.z = -1;
            ActivationCodeScene.Instance.transform.localPosition = pos;
          }
        }
        if (isActivSceneNeed && CyvibexController.mainScript != null && CyvibexController.mainCamera.transform != null) {
          CyvibexController.LoadHome();
          HomeScene.Instance.RefreshScene(false, false);
        }

        if (loadActivScene)
          CyvibexController.LoadActivationCodeScene(false, 2);
      }
    }

    /// <summary>
    /// Runs when Exit destroys the scene, so all three activity listeners stop and the loading
    /// indicator is hidden.
    /// </summary>
    private void OnDestroy() {
      CyvibexController.HideLoadingIndicatorSimple();
      DBUtils.UnsubscribeClassActivity();
      DBUtils.UnsubscribeSchoolActivity();
      DBUtils.UnsubscribeCompanyActivity();
    }


    /// <summary>
    /// Counts down the teacher, stats and logout timers and drives the scrollers, stats refresh,
    /// text inputs and web-view focus.
    /// </summary>
    private void Update() {
      if (teacherModeTimeout > 0) {
        teacherModeTimeout -= Time.deltaTime;
      }
      if (statsUpdateTimeout > 0) {
        statsUpdateTimeout -= Time.deltaTime;
      }
      // Automatic logout applies only to a logged-in student. When logoutTimeout reaches zero,
      // logout runs once and the timer is parked at -1. For example, 0.004 minus a 0.016 frame
      // gives -0.012, which triggers the logout on the next frame.
      if (DBUtils.currentUser != null && !User.IsTeacher && prevUserId != User.TeacherId) {
        if (logoutTimeout > 0) {
          logoutTimeout -= Time.deltaTime;
        }
        else if (logoutTimeout <= 0f && logoutTimeout > -1f) {
          User.AddActivity(User.ActivityType.Logout, -1, -1, -1);
          DBUtils.Logout();
          User.ResetUserId();
          logoutTimeout = -1f;
          prevUserId = -1;
        }
      }

      if (scroller != null) {
        scroller.ScrollController();
      }

      if (shortLessonMapScroller != null)
        shortLessonMapScroller.UpdateScrolling();
      if (activityListScroller != null) {
        activityListScroller.UpdateScrolling();
        activityListScrollPos = activityListScroller.Position.y;
      }

      // While in Stats with data loaded, the list and any open activity table are rebuilt whenever
      // the stats timer is at or below zero.
      if (statsUpdateTimeout <= 0f && _sceneMode == SceneMode.Stats && classStats != null) {
        UpdateStatsList(classStats);
        if (activityListPanel != null)
          FillStudentActivityTable(activityListGroupMode);
      }

      if (!isPasswordInWebView && inputPassword != null)
        inputPassword.UpdateInputText();

      // A click that hits this scene's own collider tells the web page to drop input focus.
      if (Input.GetMouseButtonDown(0) && Physics.Raycast(CyvibexController.mainCamera.ScreenPointToRay(InputS.mousePosition), out var raycastHitChld, CyvibexController.RayDistance) &&
          raycastHitChld.collider != null && raycastHitChld.collider.name == transform.name) {
        if (webViewScreen != null) {
          webViewScreen.SendJScommand("setUnfocus()");
        }
      }

      // After the edit dialog is created, the confirm button is re-enabled every frame only while
      // the name field is non-empty.
      if (editNameInput != null) {
        editNameInput.UpdateInputText();
        editNameConfirmBtn.EnableButtonUI(!string.IsNullOrEmpty(editNameInput.Text), null);
      }
    }

    #endregion
    #endregion
  }
}
