/*
 * Handles the server's reply to a password entry and then builds and refreshes the scrollable
 * class or user list of the users scene. OnResponsePassword parses the JSON reply. With a token it
 * stores the token, removes the password input and routes to the supervisor schools screen, class
 * selection, the teacher stats or users screen, or direct user selection. Without one it shows a
 * note and probes for a reachable host. ShowList sets mode and title, waits for pending transfers,
 * then DnldUserListIfNeed refreshes from the backend when needed before SetList enables buttons
 * and calls FillList to rebuild the list. OnClickListItem records the selection in selectedItemId
 * and selectedItemName, and in teacher edit mode opens the add, edit, archive and restore actions,
 * each of which ends in FillList.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using Cyvibex.Handlers;
using Cyvibex.Common;
using Cyvibex.Utils;
using Cyvibex.IO;
using DG.Tweening;
using System.Linq;
using Cyvibex.Models.Results;
using Cyvibex.Net;
using Cyvibex.Controllers;
using SimpleJSON;
using Cyvibex.L10n;
using Cyvibex.TaskScripts.Common;
using Cyvibex;
using static UnityEngine.UI.Image;

namespace Cyvibex.Scenes
{
    /// <summary>
    /// Scene for password, user and class select
    /// </summary>
    public partial class UsersScene : ScrollArea
    {
        /// <summary>
        /// A JSON object with a non-empty "token" counts as success. A non-empty "error_message", a
        /// missing token, unparseable JSON or an empty reply counts as failure. Every path ends by
        /// passing the result to onGetPassword.
        /// </summary>
        void OnResponsePassword(string responseJson)
        {
            Dbg.Log("response received, length = " + (responseJson != null ? responseJson.Length : 0), Color.cyan);

            // pass turns true only when a token arrives. wrongPassMessage separates a rejected
            // password from other failures, so the failure branch can skip the reconnect flow for
            // it.
            bool pass = false;
            bool wrongPassMessage = false;
            // check and parse response
            if (!string.IsNullOrEmpty(responseJson))
            {
                JSONNode js_node = JSONNode.Parse(responseJson);
                if (js_node != null && js_node.IsObject)
                {
                    string error = js_node["error_message"].Value;
                    if (!string.IsNullOrEmpty(error))
                    {
                        // This is a substring match: any error text containing "Wrong" or "No
                        // password" is treated as a bad password and shown as localized text
                        // rather than raw.
                        if (error.IndexOf("Wrong") > -1 ||
                            error.IndexOf("No password") > -1)
                        {
                            SetNoteText(L10n.Localization.Translate("wrong_password"));
                            wrongPassMessage = true;
                        }
                        else if (error == "TypeError: Load failed")
                        {
                            // Only this exact error text is shown verbatim and logged at info
                            // level. Any other error is logged as a warning with a "Got error:"
                            // prefix.
                            SetNoteText(error);
                            Debug.Log("Got error: “" + error + "”.");
                        }
                        else
                        {
                            Debug.LogWarning("Got error: “" + error + "”.");
                            SetNoteText("Got error: " + error);
                        }
                    }
                    else
                    {
                        // The error is empty, so a token is expected. A non-empty token is stored
                        // through Backend.SetToken before any routing below.
                        string token = js_node["token"].Value;
                        if (!string.IsNullOrEmpty(token))
                        {
                            pass = true;

                            Backend.SetToken(token);
                        }
                        else
                        {
                            Debug.Log("Some reason, token  is null or empty!");
                            SetNoteText("For some reason, token is null or empty!");
                            // The web view is hidden so the failure message box can be seen. The
                            // box's callback shows it again and clears the note. pass stays false,
                            // so the reconnect flow below also runs.
                            SetVisibleWebView(false);
                            DownloadScript.ShowFailedCheckNetworkMessage("DownloadFailedTitle", "dnld_failed", "", delegate ()
                            {
                                SetVisibleWebView(true);
                                SetNoteText(string.Empty);
                            });
                        }
                    }
                }
                else
                {
                    // 70 is passed as the truncation length so a long malformed reply does not
                    // flood the log.
                    Debug.LogWarning("Error parsing JSON = " + TextUtils.Truncate4Log(responseJson, 70));
                    SetNoteText("Error parsing JSON!");
                }
            }
            else
            {
                // An empty reply leaves the note untouched here. The reconnect flow below sets its
                // own note because wrongPassMessage is still false.
                Debug.LogWarning("Some reason, response is null or empty!");
            }
            //-----------------------------------------------------
            if (pass)
            {
                // Success path. It begins by removing the password input.
                CyvibexController.HideWaitingIndicator(true);

                // The password is entered either in the web view or in the inputPassword field, so
                // only the one in use is torn down.
                if (isPasswordInWebView)
                {
                    WebViewScreen.DestroyInstance();
                    webViewScreen = null;
                }
                else if (inputPassword != null)
                    Destroy(inputPassword.gameObject);

                // Any age of zero or below is replaced by the string "10".
                if (Settings.UserAge <= 0) Settings.UserAgeString = "10";

                InitPbsMode();
                // for PBS Master only
                if (isPBSmaster && _prevSceneMode == SceneMode.Password)
                {
                    // The supervisor identity is used only when a master arrives straight from
                    // password mode. The class user login is asynchronous, and the schools screen
                    // opens in its callback.
                    User.SetUserNameAndId("Supervisor", User.VELVATIXMasterId);
                    AddUserActCode(_userActCode);
                    //-----------------------------------------------------
                    Settings.PartnerId = "partner_PBS";
                    // login as a user for working with class
                    DBUtils.LoginClassUser((user) =>
                    {
                        isUserLoggedIn = true;
                        CyvibexController.HideWaitingIndicator(true);
                        Dbg.Log("Login supervisor as db_user " + (user != null ? user.Id + " - " + user.class_user_id : "NULL") + " for class mode", Color.green);
                        ShowSchoolsScreen();
                    });
                }
                else
                {
                    // PlayerPrefs records 1 under "user_pass".
                    PlayerPrefs.SetInt("user_pass", 1);
                    //==================================
                    // if class not yet selected or we are in ClassSelect mode
                    if (selectedItemId < 0 || _prevSceneMode == SceneMode.ClassSelect)
                    {
                        if (!isPBSmaster) Settings.PartnerId = "partner_PBS";

                        // HasGiftCode is read before AddUserActCode, so the splash decision
                        // reflects the state before this code was added.
                        bool noCode = !Settings.HasGiftCode(_userActCode);
                        AddUserActCode(_userActCode);
                        if (noCode)
                        {
                            LoadingProgress.Instance.TryShowBESsplash(delegate () { });
                        }
                        // stopAllDnld is true here, so ShowList cancels lesson asset downloads
                        // before rebuilding the list.
                        ShowList(SceneMode.ClassSelect, false, true);
                    }
                    else
                    {
                        // when user selected Leave class and reselect its from list
                        DBUtils.UnsubscribeClassActivity();
                        // Listeners bound to the previous user and class are dropped before
                        // SetUserNameAndId switches identity to the selected item.
                        DBUtils.UnsubscribeStudentActivity();
                        DBUtils.UnsubscribeUserPrefs();
                        DBUtils.UnsubscribeUserScoresAndResultJson();
                        DBUtils.UnsubscribeOnUserLessonsResultJson();
                        //-------------------------------------
                        User.SetUserNameAndId(selectedItemName, selectedItemId);

                        // The teacher entry logs in as the class user first. Its callback opens
                        // the stats screen or the users screen depending on isFirstStatsScreen.
                        if (selectedItemId == User.TeacherId)
                        {
                            CyvibexController.ShowWaitingIndicator();
                            // for check connection and loading json results for class
                            DBUtils.LoginClassUser((user) =>
                            {
                                isUserLoggedIn = true;
                                CyvibexController.HideWaitingIndicator(true);
                                Dbg.Log("Login teacher as db_user " + (user != null ? user.Id + " - " + user.class_user_id : "NULL") + " for class mode", Color.green);
                                if (isFirstStatsScreen)
                                    ShowStatsScreen();
                                else
                                    ShowUsersScreen();
                            });
                        }
                        else
                        {
                            // Set student and user data and exit users screen
                            SelectUserAndExit(true);
                        }
                    }
                }
                // This runs right after the routing above, so it comes before the asynchronous
                // login callbacks. For the teacher or a master it turns on teacher mode, sets an
                // additional score of 50000 and applies the teacher background colour.
                if (selectedItemId == User.TeacherId || isPBSmaster)
                {
                    CyvibexController.IsTeacherMode = true;
                    Scores.currLangScores.CurrentLangTotalAdditionalScore = 50000;
                    CyvibexController.homeBackgroundObj.Color = teacherColor;
                }
                //-----------------------------------------------------
            }
            else
            {
                // Failure path. The list flag is cleared and Cancel is re-enabled in every failure
                // case.
                isUsersList = false;

                buttonCancel.EnableButtonUI(true);

                // Any failure other than a wrong password is handled as a connection problem: the
                // input is destroyed, a note is shown and a reachable host is searched for.
                if (!wrongPassMessage)
                {
                    // destroy webview and clear vars
                    if (webViewScreen != null)
                    {
                        // The block flag is set on the instance before it is destroyed and the
                        // reference is cleared.
                        webViewScreen.BlockShowErrorMessage = true;

                        WebViewScreen.DestroyInstance();
                        webViewScreen = null;
                    }
                    else if (inputPassword != null)
                        Destroy(inputPassword.gameObject);

                    SetNoteText("No connection! Try restart connection...");
                    CyvibexController.ShowWaitingIndicator();
                    // The callback's adJson decides the message. Non-empty text re-enables OK and
                    // asks for the password again. Empty text restarts the web view's load timer
                    // and keeps the waiting indicator up.
                    DownloadScript.DetectReachableHost((string adJson) =>
                    {
                        CyvibexController.HideWaitingIndicator(true);
                        // The scene mode is checked again because it may have changed while the
                        // host probe ran. Outside password mode, only the message boxes are
                        // closed, and only when adJson is non-empty.
                        if (_sceneMode == SceneMode.Password)
                        {
                            ShowPasswordScreen();
                            SetVisibleWebView(true);
                            ShowFlagBtn(true);
                            MessageBox.DestroyAll(false);
                            // error message buttons enabled after reloading page
                            if (!string.IsNullOrEmpty(adJson))
                            {
                                buttonOk.EnableButtonUI(true);
                                SetNoteText(Localization.Translate("No respond! Try pass again!"));
                            }
                            else
                            {
                                if (webViewScreen != null)
                                {
                                    webViewScreen.BlockShowErrorMessage = true;
                                    webViewScreen.InitLoadWaitTimer();
                                }
                                SetNoteText(Localization.Translate("Connection error, wait restarting!"));
                                CyvibexController.ShowWaitingIndicator();
                            }
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(adJson))
                                MessageBox.DestroyAll(false);
                        }
                    });
                }
                else
                {
                    // For a wrong password the input stays in place. Only the indicator is hidden
                    // and OK is re-enabled so the user can retry.
                    CyvibexController.HideWaitingIndicator(true);
                    buttonOk.EnableButtonUI(true);
                }

            }

            // This callback fires synchronously with the final pass value, before any asynchronous
            // login callback started above has run.
            if (onGetPassword != null)
                onGetPassword(pass);
        }



        /// <summary>
        /// The note text object is created and positioned only on the first call. Later calls
        /// replace only the text, so its position comes from the mode and input that existed at
        /// creation.
        /// </summary>
        void SetNoteText(string text)
        {
            if (noteText == null)
            {
                noteText = UTextCreate.CreateUiTextGO(transform.gameObject, "noteText");
                noteText.TextContainerSize = new Vector2(panelSize.x - CyvibexController.padding * 6f, 100f);
                noteText.FontSize(25f);
                noteText.color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.TextDefault];
                noteText.text = text;
                float yPos = 0f;
                // Outside password mode yPos stays 0. In password mode the note sits below the web
                // view collider's bottom edge (center.y minus half size.y), lowered by a quarter
                // of the note's preferred height. Without a web view it sits below the input
                // field.
                if (_sceneMode == SceneMode.Password)
                {
                    if (webViewScreen != null)
                    {
                        var collider = webViewScreen.GetComponent<BoxCollider>();
                        yPos = collider.transform.localPosition.y + collider.center.y - collider.size.y / 2f - noteText.preferredHeight / 4f;
                    }
                    else
                    {
                        // Example: with the input at y = -100 and a height of 80, the result is
                        // -100 - 96 - 50 = -246, where 50 is half of the 100-unit container height
                        // set above.
                        yPos = inputPassword.transform.localPosition.y - inputPassword.Size.y * 1.2f - noteText.TextContainerSize.y * 0.5f;
                    }
                }

                // A z of -10 puts the note in front of the panel content.
                noteText.transf.localPosition = new Vector3(0f, yPos, -10f);
            }
            else
                noteText.text = text;
        }

        void ShowList(SceneMode sceneMode, bool forceUpdate = false, bool stopAllDnld = false)
        {
            // "user_class_id" holds the last chosen class. When none is stored (-1), class
            // selection is forced whatever mode was requested.
            int classIdLast = PlayerPrefs.GetInt("user_class_id", -1);
            if (classIdLast == -1)
                sceneMode = SceneMode.ClassSelect;

            SetSceneMode(sceneMode);

            // A locally stored list is tried first. If it is still empty, a backend refresh is
            // forced.
            if (User.classesData.Count == 0)
                User.LoadUsersListLast(_userActCode);
            if (User.classesData.Count == 0)
                forceUpdate = true;

            // In user modes the class name is restored from cached class data for the stored class
            // id.
            if ((_sceneMode == SceneMode.UserSelect || _sceneMode == SceneMode.UserEdit) &&
                classIdLast > -1 && User.classesData != null && User.classesData.Count > 0)
            {
                object classData = User.classesData[classIdLast];
                if (classData != null)
                    User.SetClassName(((User.ClassesProp)classData).name, classIdLast);
            }

            if (stopAllDnld)
                DownloadLessonAssetsController.CancelAllDownloads(false);

            // For class selection the subtitle uses the current school's name, with "Undefined
            // school" when that name is empty.
            if (_sceneMode == SceneMode.ClassSelect && User.schoolsData != null && User.schoolsData.ContainsKey(User.SchoolId))
            {
                string schoolName = User.schoolsData[User.SchoolId].name;
                User.schoolName = !string.IsNullOrEmpty(schoolName) ? schoolName : "Undefined school";
            }

            // The title key follows the mode. The subtitle is the school name in class select and
            // the class name otherwise.
            string titleKey = _sceneMode == SceneMode.ClassSelect ? "ClassSelectText" : _sceneMode == SceneMode.UserEdit ? "UserEditTitle" : "UserSelectText";
            SetTitle(Localization.Translate(titleKey), _sceneMode == SceneMode.ClassSelect ? User.schoolName : User.ClassName, 0f);

            scrollAreaTrf.localPosition = new Vector3(0f, titleBottomYPos, -CyvibexController.padding * 2f);
            bottomAreaTopYPos = bottomAreaTopYPosDef;
            // The visible list height is the gap between the title bottom and the bottom area top.
            // For example, 400 and -300 give 700.
            viewSize = new Vector2(viewSize.x, titleBottomYPos - bottomAreaTopYPos);

            // When coming back from the stats screen, the scroll area's contents are destroyed and
            // the scroller is cleared, so FillList creates a fresh one.
            if (_prevSceneMode == SceneMode.Stats && scroller != null)
            {
                TaskUtils.DestroyTrf(scrollAreaTrf, true);
                scroller = null;
            }

            // Both buttons stay disabled until SetList or FillList re-enables them for the new
            // mode.
            buttonOk.EnableButtonUI(false);
            buttonCancel.EnableButtonUI(false);

            // wait for finishing of uploads and downloads
            if (LessonResult.isDnldProcessing || LessonResult.isResultsUploading || User.IsPrefsUploading)
            {
                StartCoroutine(WaitUploadAndDnldIe(7f, (bool s) =>
                {
                    DnldUserListIfNeed(classIdLast, forceUpdate);
                }));
                return;
            }
            DnldUserListIfNeed(classIdLast, forceUpdate);
        }

        void DnldUserListIfNeed(int classIdLast, bool forceUpdate)
        {
            // The backend is queried when the list was not updated yet or when a refresh is
            // forced. Otherwise the cached data is shown directly.
            if (!User.isUsersListWasUpdated || forceUpdate)
            {
                User.TryDnldUsersListFromBackend(_userActCode, (bool isTokenTrue) =>
                {
                    // Unity reports destroyed objects as null, so a reply arriving after this
                    // scene is gone does nothing.
                    if (this == null || gameObject == null)
                        return;

                    // A rejected token resets the mode to None and hands over to OnWrongToken
                    // without building the list.
                    if (!isTokenTrue)
                    {
                        _sceneMode = SceneMode.None;
                        OnWrongToken();
                        return;
                    }
                    // The indicator shown here is hidden inside SetList once the list is built.
                    CyvibexController.ShowWaitingIndicator();
                    SetList(classIdLast);
                });
                return;
            }
            SetList(classIdLast);
        }

        /// <summary>
        /// Rebuilds the list for the stored class without changing mode or asking the backend for a
        /// refresh.
        /// </summary>
        public void ShowListCurClass()
        {
            int classIdLast = PlayerPrefs.GetInt("user_class_id", -1);
            SetList(classIdLast);
        }

        void SetList(int classIdLast)
        {
            // Cancel is enabled for user selection, when the previous user was the teacher, for a
            // teacher outside class select, or when no classes are loaded.
            buttonCancel.EnableButtonUI(_sceneMode == SceneMode.UserSelect ||
                                        prevUserId == User.TeacherId ||
                                        (User.IsTeacher && _sceneMode != SceneMode.ClassSelect) ||
                                        User.classesData.Count == 0);

            if (_sceneMode == SceneMode.ClassSelect && prevUserId == User.TeacherId)
                EnableFlagBtn(true);

            if (User.classesData.Count == 0)
                User.LoadUsersListLast(_userActCode);

            if (classIdLast > -1 && User.classesData != null && User.classesData.Count > 0)
            {
                object classData = User.classesData[classIdLast];
                if (classData != null)
                    User.SetClassName(((User.ClassesProp)classData).name, classIdLast);
            }

            // The list is rebuilt only while the scene instance and both button transforms still
            // exist.
            if (instance != null && instance.transform != null && buttonOk.transform != null && buttonCancel.transform != null)
            {
                // Users of every class are added into _usersCount, and isUsersList at the end is
                // true when that count is positive.
                foreach (User.ClassesProp classProp in User.classesData.Values)
                    _usersCount += classProp.usersDict.Count;

                if (listItems != null)
                {
                    TaskUtils.DestroyTrf(listItems.transform, false);
                    listItems = null;
                }

                // For a master in class select, OK is enabled only when a class was highlighted.
                // The list is then refilled once school activity arrives.
                if (isPBSmaster && _sceneMode == SceneMode.ClassSelect)
                {
                    bool isSelected = FillList();
                    buttonOk.EnableButtonUI(isSelected);
                    buttonCancel.EnableButtonUI(true);
                    CyvibexController.HideWaitingIndicator(true);

                    if (listItems != null && listItems.Count > 0)
                    {
                        // update classes statistics on school activity
                        DBUtils.OnSchoolActivity(User.SchoolId, (items) =>
                        {
                            foreach (var item in items)
                            {
                                // Each activity tuple is keyed by class id in Item1. Item3 and
                                // Item4 become the submit and verify counts, and the updated entry
                                // is written back under the same id before refilling.
                                if (User.classesData.ContainsKey(item.Item1))
                                {
                                    User.ClassesProp classProp = (User.ClassesProp)User.classesData[item.Item1];
                                    classProp.stSubmit = item.Item3;
                                    classProp.stVerify = item.Item4;
                                    User.classesData[item.Item1] = classProp;
                                }
                            }
                            FillList();
                        });
                    }
                }
                else
                {
                    // In other modes OK is also enabled in user edit mode, where its caption is
                    // "Back", even when nothing is highlighted.
                    bool isSelected = FillList();
                    buttonOk.EnableButtonUI(isSelected || _sceneMode == SceneMode.UserEdit);
                    if (!User.IsTeacher || _sceneMode == SceneMode.ClassSelect)
                        buttonCancel.EnableButtonUI(true);
                    CyvibexController.HideWaitingIndicator(true);
                }
                isUsersList = _usersCount > 0;
            }
        }

        /// <summary>
        /// Rebuilds the list items from cached data and returns true when the current class or user
        /// was found and highlighted. The button captions and visibility are set even when no list
        /// is built.
        /// </summary>
        bool FillList()
        {
            if (noteText != null)
            {
                Destroy(noteText.gameObj);
                noteText = null;
            }

            if (listItems != null)
                TaskUtils.DestroyTrf(listItems.transform, false);

            // The list goes under the scroller when one exists, otherwise directly under the
            // scroll area.
            Transform listParent = scroller == null ? scrollAreaTrf.transform : scroller.transform;
            if (listParent == null)
                return false;

            bool isHighlighted = false;
            if (User.classesData.Count > 0)
            {
                SetUsersPropDict();

                // Class select counts classes, and the other modes count users. A count of zero
                // returns false before any list object is made.
                int itemsCount = _sceneMode == SceneMode.ClassSelect ? User.classesData.Keys.Count : User.usersPropDict.Keys.Count;
                if (itemsCount == 0)
                    return false;

                List<ItemProp> items = new List<ItemProp>();
                List<ItemProp> archivedItems = new List<ItemProp>();

                // Both dictionaries' values are viewed as ICollection so that one loop handles
                // classes and users.
                ICollection values = _sceneMode != SceneMode.ClassSelect ? (ICollection)User.usersPropDict.Values : User.classesData.Values;
                foreach (object value in values)
                {
                    ItemProp itemProp = default(ItemProp);
                    if (_sceneMode == SceneMode.ClassSelect)
                    {
                        User.ClassesProp classProp = (User.ClassesProp)value;
                        itemProp.id = classProp.id;
                        // For a master, each class gets a second line: total, submitted in _red,
                        // verified in _green. For example, 20, 3 and 5 render as "20 | 3 | 5" in
                        // those colours.
                        string stats = "\n" + classProp.stAll + " | <color=" + _red + ">" + classProp.stSubmit + "</color> | <color=" + _green + ">" + classProp.stVerify + "</color>";
                        itemProp.name = classProp.name + (isPBSmaster ? stats : string.Empty);
                    }
                    else
                    {
                        User.UserProp userProp = (User.UserProp)value;
                        itemProp.id = userProp.id;
                        itemProp.name = userProp.name;
                        // Classes never set flag. Archived users go to archivedItems, which appear
                        // only in teacher edit mode.
                        itemProp.flag = userProp.Archived;
                    }

                    if (!itemProp.flag)
                        items.Add(itemProp);
                    else
                        archivedItems.Add(itemProp);
                }

                // Active items are sorted by name with string.Compare. Archived items keep
                // dictionary order.
                if (items.Count > 1)
                    items.Sort((x, y) => string.Compare(x.name, y.name));

                // Class lists use multi-line items. User lists are selectable and editable, and
                // all three click callbacks are wired.
                listItems = ListS_UI.CreateListS(viewSize,
                    _sceneMode == SceneMode.ClassSelect ? ListItem.Flag.MultiLine : ListItem.Flag.Selectable | ListItem.Flag.Editable,
                    OnClickListItem, OnDblClickListItem, OnLongClickListItem);
                listItems.transform.SetParent(listParent);
                listItems.transform.localPosition = new Vector3(0f, -0.5f * CyvibexController.padding, -1f);

                foreach (ItemProp itemProp in items)
                {
                    ListItem item = listItems.AddItem(itemProp.id.ToString(), itemProp.name, null, default(DateTime));
                    // The current class (in class select) or the current user is highlighted and
                    // recorded as the selection, so OK can proceed without a click.
                    if (_sceneMode == SceneMode.ClassSelect && User.ClassId == itemProp.id)
                    {
                        item.Highlight = isHighlighted = true;
                        selectedItemId = User.ClassId;
                        selectedItemName = itemProp.name;
                    }
                    else if (User.UserID == itemProp.id)
                    {
                        item.Highlight = isHighlighted = true;
                        selectedItemId = User.UserID;
                        selectedItemName = itemProp.name;
                    }
                }

                if (_sceneMode == SceneMode.UserSelect || _sceneMode == SceneMode.UserEdit)
                {
                    // A non-teacher gets the teacher entry after a separator, outside the sorted
                    // order. A teacher in edit mode gets the add-new-user item and then the
                    // archived users.
                    if (!User.IsTeacher)
                    {
                        listItems.AddSeparator();
                        listItems.AddItem(User.TeacherId.ToString(), Localization.Translate("TeacherName"), null, default(DateTime));
                    }
                    else if (_sceneMode == SceneMode.UserEdit)
                    {
                        listItems.AddSeparator();
                        // item for adding new user
                        SunSprite plusIcon = SunSprite.CreateSpriteFromAtlas("Plus", transform, new Vector2(45f, 45f), "ButtonIconsAtlas", "plusIcon", false, false, default(Vector4), 1f, TaskUtils.Anchor.MiddleCenter, false);
                        plusIcon.Color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.Brown];
                        // The tint multiplies ShadeWhite by 0.85 on red, green and blue and keeps
                        // alpha. Archived rows reuse it with a warm gray caption.
                        listItems.AddCustomItem(AddNewUserListItemId, plusIcon.gameObject, new Vector2(viewSize.x, 90f), default(DateTime)).Color =
                            ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.ShadeWhite] * new Color(0.85f, 0.85f, 0.85f, 1f);

                        // archived users
                        foreach (ItemProp itemProp in archivedItems)
                        {
                            ListItem item = listItems.AddItem(itemProp.id.ToString(), itemProp.name, null, default(DateTime));
                            item.Color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.ShadeWhite] * new Color(0.85f, 0.85f, 0.85f, 1f);
                            item.CaptionColor = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.WarmGray];
                        }
                    }
                }

                // The scroller is created once. Later fills only unhide it.
                if (scroller == null)
                    AddScroller(scrollAreaTrf.gameObject, viewSize, true, true, CyvibexController.padding * 4f);
                else if (ScrollerHidden)
                    HideScroller(false);

                // The content height is the list height plus half a padding, so the last item is
                // not flush with the bottom.
                scrollingHelper.UpdateContentSize(new Vector2(viewSize.x, listItems.ContentHeight + 0.5f * CyvibexController.padding), true, 0f, 0f);

                // scroll to the highlighted item
                if (isHighlighted)
                {
                    // For each highlighted item the scroll is set from its local y, minus half the
                    // view and half the item. For example, y = -600, view 700 and item 80 give 600
                    // - 350 - 40 = 210. The last highlighted item wins.
                    foreach (ListItem item in listItems.List)
                    {
                        if (item.Highlight)
                            scrollingHelper.Position = new Vector2(0f, -item.Obj.transform.localPosition.y - viewSize.y / 2f - item.Size.y / 2f);
                    }
                }
            }

            if (buttonOk != null)
            {
                // In class select OK reads "Stats_btn" for a master and "OK" otherwise. User edit
                // uses "Back", and user select uses "OK".
                buttonOk.ButtonCaptionText = Localization.Translate(_sceneMode == SceneMode.ClassSelect
                    ? (isPBSmaster ? "Stats_btn" : "OK")
                    : _sceneMode == SceneMode.UserEdit ? "Back" : "OK");
            }

            // Cancel is hidden and blanked in edit mode. Otherwise its caption and colour follow
            // the mode, with the Default colour only for non-master class select.
            if (_sceneMode == SceneMode.UserEdit)
            {
                buttonCancel.isVisible = false;
                buttonCancel.ButtonCaptionText = string.Empty;
            }
            else
            {
                string cancelKey = _sceneMode == SceneMode.ClassSelect ? (isPBSmaster ? "Schools_btn" : "ExitMenu") : "Classes";
                buttonCancel.ButtonCaptionText = Localization.Translate(cancelKey);
                buttonCancel.FadeButtonColor(_sceneMode == SceneMode.ClassSelect && !isPBSmaster
                    ? CyvibexController.ButtonColors.Default
                    : CyvibexController.ButtonColors.Alternative, 0f, null);
            }

            if (_sceneMode == SceneMode.UserEdit)
            {
                if (isPBSmaster)
                    ShowFlagBtn(false);
                else
                    SetCancelBtnBig();

                // In edit mode OK is centred at x = 0, and its width is half the panel minus a
                // padding, capped at 21 paddings.
                Vector3 okPos = buttonOk.transform.localPosition;
                okPos.x = 0f;
                buttonOk.transform.localPosition = okPos;
                buttonOk.ButtonWidth = Mathf.Min(panelSize.x * 0.5f - CyvibexController.padding, CyvibexController.padding * 21f);
            }
            else
            {
                // The flag button appears only in non-master class select, and the stats button
                // only for a teacher in user select.
                ShowFlagBtn(_sceneMode == SceneMode.ClassSelect && !IsPBSmaster);
                ShowStatBtn(_sceneMode == SceneMode.UserSelect && User.IsTeacher);
            }
            return isHighlighted;
        }

        void OnClickListItem(string id)
        {
            // In teacher edit mode, a tap on a different item arms editClickId, and the loop below
            // opens its actions at once. A second tap on the same item finds editClickIdLast equal
            // to the id, so the actions close instead.
            if (_sceneMode == SceneMode.UserEdit && User.IsTeacher && editClickIdLast != id)
                editClickId = id;

            User.UserProp up = default(User.UserProp);

            // add new user
            if (id == AddNewUserListItemId)
            {
                EditNameDlg("", new List<int>(), (string newName, int[] lvl) =>
                {
                    if (!string.IsNullOrEmpty(newName) && !IsNameTaken(newName, 0))
                    {
                        User.AddNewUserOnBackend(newName, lvl, (int userIdFromBackend) =>
                        {
                            if (userIdFromBackend > -1)
                            {
                                up.name = newName;
                                up.lvl = lvl;
                                up.id = userIdFromBackend;
                                User.usersPropDict.Add(userIdFromBackend, up);
                                FillList();
                            }
                        });
                    }
                });
                // Returning here keeps the add-new item from ever becoming the selection.
                return;
            }

            int userId;
            // When the id does not parse or is unknown, up keeps its default id of 0. Edit, Remove
            // and Restore all require up.id > 0, so they do nothing in that case.
            if (int.TryParse(id, out userId) && User.usersPropDict.ContainsKey(userId))
                up = User.usersPropDict[userId];

            foreach (ListItem item in listItems.List)
            {
                if (item.Obj.name == id)
                {
                    // The teacher entry never gets the action menu. An archived user is offered
                    // Restore, and any other user is offered Remove.
                    if (id == editClickId && id != User.TeacherId.ToString())
                    {
                        editClickIdLast = editClickId;
                        editClickId = string.Empty;
                        item.ShowActions(ListItem.Actions.Edit | (up.Archived ? ListItem.Actions.Restore : ListItem.Actions.Remove), (ListItem.Actions action) =>
                        {
                            if (action == ListItem.Actions.Edit)
                            {
                                if (up.id > 0)
                                {
                                    EditNameDlg(up.name, up.lvl.ToList(), (string newName, int[] lvl) =>
                                    {
                                        // The user's own id is passed to IsNameTaken along with
                                        // the new name. Local data changes only after the backend
                                        // reports success.
                                        if (!string.IsNullOrEmpty(newName) && !IsNameTaken(newName, up.id))
                                        {
                                            User.UpdateUserOnBackend(up.id, newName, lvl, (bool isSuccess) =>
                                            {
                                                if (isSuccess)
                                                {
                                                    up.name = newName;
                                                    up.lvl = lvl;
                                                    User.usersPropDict[userId] = up;
                                                    FillList();
                                                }
                                            });
                                        }
                                    });
                                }
                            }
                            else if (action == ListItem.Actions.Remove)
                            {
                                if (up.id > 0)
                                {
                                    User.ArchiveUserOnBackend(up.id, (bool isSuccess) =>
                                    {
                                        if (isSuccess)
                                        {
                                            // Archiving stores the server time in _archived, and
                                            // restoring below resets it to 0L. Both then refill
                                            // the list.
                                            up._archived = FirebaseAuthUtils.ServerTime;
                                            User.usersPropDict[userId] = up;
                                            FillList();
                                        }
                                    });
                                }
                            }
                            else if (action == ListItem.Actions.Restore && up.id > 0)
                            {
                                User.RestoreUserOnBackend(up.id, (bool isSuccess) =>
                                {
                                    if (isSuccess)
                                    {
                                        up._archived = 0L;
                                        User.usersPropDict[userId] = up;
                                        FillList();
                                    }
                                });
                            }
                        });
                    }
                    else
                    {
                        editClickIdLast = string.Empty;
                        // Outside edit mode the tapped item is highlighted. In edit mode only the
                        // selection is recorded.
                        if (_sceneMode != SceneMode.UserEdit)
                            item.Highlight = true;
                        item.ShowActions(ListItem.Actions.None, null);
                    }

                    // The item's object name is parsed as the selected id. OK is enabled if it was
                    // disabled.
                    selectedItemId = int.Parse(item.Obj.name);
                    selectedItemName = item.Name;
                    if (buttonOk != null && !buttonOk.Enabled)
                        buttonOk.EnableButtonUI(true);
                }
                else if (item.Obj.name != AddNewUserListItemId)
                {
                    item.Highlight = false;
                    item.ShowActions(ListItem.Actions.None, null);
                }
            }
        }
    }
}
