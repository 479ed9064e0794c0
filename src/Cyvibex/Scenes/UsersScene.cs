/*
 * Runs the scene panel where a user signs in with a password, picks a school, class or user, and
 * where a teacher changes class settings. CreateSceneAndInit is the only public way in. It goes
 * through CreateInstance, which sets the static singleton and its sizes, and then InitScene, which
 * builds the panel, the OK and Cancel buttons and the version label. InitScene then opens the
 * password screen, the stats screen (for teachers) or the selection list. SetSceneMode records
 * which screen is showing and moves the panel in depth for the language screen. ShowFlagBtn and
 * ShowStatBtn rebuild the bottom button row whenever the flag or stats button appears or goes. The
 * school list is downloaded, filled, and then filled again once activity counts arrive.
 */
using DG.Tweening;
using Cyvibex.Common;
using Cyvibex.Controllers;
using Cyvibex.Handlers;
using Cyvibex.L10n;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Utils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using static Cyvibex.Handlers.ListS_UI;
using static Cyvibex.Scenes.ActivationCodeScene;
using static Cyvibex.Scenes.SettingsScene;
using static Cyvibex.TaskScripts.Common.TaskUtils;
using static CyvibexController;

namespace Cyvibex.Scenes
{
    public partial class UsersScene : ScrollArea {
        /// <summary>
        /// Only SetSceneMode moves the old value into _prevSceneMode, so an assignment made
        /// directly to _sceneMode leaves _prevSceneMode unchanged.
        /// </summary>
        private SceneMode _sceneMode = SceneMode.None;
        private SceneMode _prevSceneMode = SceneMode.None;
        /// <summary>
        /// Static singleton: CreateInstance sets it and DestroyInstance clears it, so at most one
        /// panel is reachable through the static accessors at a time.
        /// </summary>
        private static UsersScene instance;

        private ButtonS_UI buttonOk;
        private ButtonS_UI buttonCancel;
        private ButtonS_UI statsBtn;
        private ButtonS_UI editBtn;
        private ISunText noteText;
        private ListS_UI listItems;

        private Vector2 panelSize;
        private Vector2 viewSize;
        /// <summary>
        /// Computed again on every read, so its width always follows the current viewSize.x, while
        /// its height stays at 100.
        /// </summary>
        private Vector2 TextContainerSizeDef => new Vector2(viewSize.x, 100f);

        private WebViewScreen webViewScreen;
        private SunInputText inputPassword;
        /// <summary>
        /// Set from WebViewScreen.IsSupported each time InitScene runs.
        /// </summary>
        private bool isPasswordInWebView;

        private Vector3 buttonOkLPos;
        private string _userActCode = string.Empty;
        /// <summary>
        /// The activation code passed to CreateSceneAndInit, stored by InitScene; later school
        /// downloads are requested with it.
        /// </summary>
        public string actCodeForSet => _userActCode;
        private int _usersCount;
        /// <summary>
        /// The z position used for every mode except Language, which SetSceneMode places at 1900;
        /// CreateInstance copies it from settingsScenePosZ.
        /// </summary>
        private float _defPosZ;
        /// <summary>
        /// Static, so it stays set between instances until the next InitScene compares the incoming
        /// code with CodePBSmaster again.
        /// </summary>
        private static bool isPBSmaster = false;

        private SunSprite flag;
        private ButtonS flagBtn;
        /// <summary>
        /// FillSchoolsList copies this into selectedItemId while it adds rows.
        /// </summary>
        private int selectedSchoolId;
        private SunSprite teacherSettingsPanel;
        /// <summary>
        /// Default top edge of the bottom button area; ShowSchoolsScreen restores bottomAreaTopYPos
        /// from it before it recomputes viewSize.
        /// </summary>
        private float bottomAreaTopYPosDef;

        private const float statsUpdateTimeoutValue = 30f;

        private byte updateId;
        private float statsScrollerPos;
        private SunSprite activityListPanel;
        private Transform activityList;
        private float ActivityListPanelTitleHeight;
        private float activityListScrollPos;
        private bool activityListGroupMode;
        private int[] selStudentLevels;
        ScrollingHelper activityListScroller;
        readonly SunSprite _chatOverlay;
        private ChatList cl;
        ScrollingHelper shortLessonMapScroller;
        ISunText shortMapDesc;
        private Action<bool> onGetPassword;
        private SunInputText editNameInput;
        private ButtonS_UI editNameConfirmBtn;

        private bool isUserLoggedIn;
        /// <summary>
        /// Snapshot of Settings.LevelOfDifficulty taken in CreateInstance, before InitScene runs.
        /// </summary>
        private static int levelOfDifficultyPrev;

        private bool isUsersList;
        /// <summary>
        /// While this is above zero, OnFlagClick opens the language control without asking for the
        /// password.
        /// </summary>
        private float teacherModeTimeout;


        /// <summary>
        /// Does nothing when the mode is unchanged, so repeated calls cannot overwrite
        /// _prevSceneMode with the current mode. On entering UserSelect with a current user,
        /// logoutTimeout becomes -1 for teachers and logoutTimeoutVal for anyone else.
        /// </summary>
        private void SetSceneMode(SceneMode newMode) {
            if (_sceneMode != newMode) {
                Vector3 p = transform.localPosition;
                p.z = newMode == SceneMode.Language ? 1900f : _defPosZ;
                transform.localPosition = p;

                _prevSceneMode = _sceneMode;
                _sceneMode = newMode;
                if (_sceneMode == SceneMode.UserSelect) {
                    if (DBUtils.currentUser != null) {
                        logoutTimeout = User.IsTeacher ? -1f : logoutTimeoutVal;
                    }
                }
            }
        }
        /// <summary>
        /// Returns SceneMode.None when no instance exists, so callers need no null check.
        /// </summary>
        public static SceneMode GetSceneMode => instance != null ? instance._sceneMode : SceneMode.None;
        /// <summary>
        /// Requires both the static reference and its GameObject, so a reference whose GameObject
        /// is gone counts as no instance.
        /// </summary>
        public static bool IsInstance => instance != null && instance.gameObject != null;
        public static UsersScene Instance => instance;

        /// <summary>
        /// The component is disabled first, so Unity stops calling its per-frame callbacks before
        /// the transform is destroyed. The static reference is then cleared, so IsInstance reports
        /// false from then on.
        /// </summary>
        public static void DestroyInstance() {
            if (instance != null && instance.gameObject != null) {
                instance.enabled = false;
                TaskUtils.DestroyTrf(instance.transform);
                instance = null;
            }
        }

        /// <summary>
        /// Does nothing while an instance exists. The web view is shown only when the activation
        /// code scene is still alive and the code is not the master code.
        /// </summary>
        public static void CreateSceneAndInit(string userActCode, bool forceShowClasses = false, bool stopAllDnld = true) {
            if (!IsInstance) {
                CreateInstance(userActCode, forceShowClasses, stopAllDnld);
                if (ActivationCodeScene.IsInstance && userActCode != ActivationCodeScene.CodePBSmaster) {
                    instance.SetVisibleWebView(true);
                }
            }
        }

        /// <summary>
        /// The panel is the screen size less 1.6 padding on each axis; with a 1080x1920 screen and
        /// padding 20 it is 1048x1888. panelSize and _defPosZ must be set before InitScene, because
        /// the layout there reads them.
        /// </summary>
        private static UsersScene CreateInstance(string userActCode, bool forceShowClasses = false, bool stopAllDnld = true) {
            Vector2 pSize = new Vector2(CyvibexController.ScreenWidth - padding * 1.6f, CyvibexController.ScreenHeight - padding * 1.6f);
            instance = TaskUtils.CreateCustomPanel(CyvibexController.oObjects.transform, new Vector3(0f, 0f, CyvibexController.settingsScenePosZ), pSize, "panelCircle", 1f, Anchor.MiddleCenter, 0.5f).gameObject.AddComponent<UsersScene>();
            instance.panelSize = pSize;
            instance._defPosZ = CyvibexController.settingsScenePosZ;
            levelOfDifficultyPrev = Cyvibex.Common.Settings.LevelOfDifficulty;
            instance.InitScene(userActCode, forceShowClasses, stopAllDnld);
            return instance;
        }

        /// <summary>
        /// Initialises the database and stores the activation code on User; the Google Play prompt
        /// is set only when the code is not the master code.
        /// </summary>
        private void InitPbsMode() {
            DBUtils.InitDB();
            User.SetUserActivCode(_userActCode);
            if (!isPBSmaster) {    //##PBSmaster
                SetShowGooglePlayPrompt();
            }
        }
        public static bool IsPBSmaster => isPBSmaster;

        private void InitScene(string userActCode, bool forceShowClasses, bool stopAllDnld) {
            // Non-teacher users lose their selected user id every time the scene opens, while a
            // teacher keeps theirs.
            if (!User.IsTeacher) {
                User.ResetUserId();
            }
            isPasswordInWebView = WebViewScreen.IsSupported;

            isPBSmaster = userActCode == ActivationCodeScene.CodePBSmaster;    //##PBSmaster

            // When switching classes
            bool isDifClassCode = userActCode != User.ActivCode;
            if (!string.IsNullOrEmpty(User.ActivCode)) {
                if (isDifClassCode || isPBSmaster) {
                    RemoveFromGiftCodes(User.ActivCode);

                    Cyvibex.Common.Settings.PartnerId = string.Empty;
                    PlayerPrefs.SetInt("user_pass", 0);
                    User.SetClassName("", -1);
                    User.classesData.Clear();
                }
            }
            // True when "user_pass" is 0 or missing; in that case the password screen is shown
            // instead of a list.
            bool isPassEntered = PlayerPrefs.GetInt("user_pass", 0) == 0;

            _userActCode = userActCode;
            TitleProp titleProp = new TitleProp() { titleHeight = ScrollArea.defaultTitleHeight };
            Vector3 pPos = new Vector3(0f, 0f, CyvibexController.settingsScenePosZ);
            bool isRoundRect = true;
            objName = "UsersScene";
            // CreateBaseObj builds the panel and its title; titleBottomYPos, which is used next,
            // comes from that layout.
            CreateBaseObj(objName, CyvibexController.oObjects.transform, pPos, panelSize, " ", string.Empty, false, false, isRoundRect, isRoundRect, titleProp);
            StopLoadingProcess();
            scrollAreaTrf = new GameObject("ScrollAreaObj").transform;
            scrollAreaTrf.SetParent(transform);
            scrollAreaTrf.localPosition = new Vector3(0f, titleBottomYPos, -padding * 2f);
            // On wide safe areas (aspect above 0.66) the side margin is 10 padding instead of 3.5.
            // The height runs from the bottom of the title to the top of the bottom area.
            viewSize = new Vector3(panelSize.x - (CyvibexController.safeAspect > 0.66f ? 10f : 3.5f) * padding, titleBottomYPos - bottomAreaTopYPos);

            // The bottom area starts 39% of the screen height below centre; with a screen height
            // of 1920 that is -748.8. The value is also stored as the default.
            bottomAreaTopYPosDef = bottomAreaTopYPos = -CyvibexController.ScreenHeight * 0.39f;
            CyvibexController.LoadHomeBackground();

            // Half the panel width less 2.7 padding, capped at 21 padding. With a panel width of
            // 1048 and padding 20, 470 is capped to 420, and the height is 90.
            buttonSize = new Vector2(Mathf.Min(panelSize.x * 0.5f - padding * 2.7f, padding * 21f), padding * 4.5f);

            // Centres the buttons inside BottomHeight at the bottom of the panel, lifted by 0.4
            // padding.
            float bottomButstYPos = (BottomHeight - panelSize.y) / 2f + 0.4f * padding;
            Vector3 buttonCancelLPos = new Vector3(-(panelSize.x / 2f - buttonSize.x / 2f - 2f * padding), bottomButstYPos, -padding * 3f);
            buttonOkLPos = new Vector3(-buttonCancelLPos.x, buttonCancelLPos.y, buttonCancelLPos.z);
            // Cancel sits on the left and OK is mirrored on the right. Cancel moves right by the
            // flag width plus padding only if a flag already exists, which it does not on a fresh
            // instance.
            Vector3 buttonCancelLPosLeft = new Vector3(buttonCancelLPos.x + (flag != null ? flag.Size.x + padding : 0f), buttonCancelLPos.y, buttonCancelLPos.z);
            // The caption is "Cancel" when the password is still pending or no class is set, and
            // "Classes" otherwise.
            string btnName = Localization.Translate(isPassEntered || User.ClassId <= 0 ? "Cancel" : "Classes");
            buttonCancel = ButtonS_UI.CreateButtonS(transform, buttonCancelLPosLeft, ButtonTypes.NoIcon, buttonSize, ButtonColors.Red, btnName, 0, false, "Cancel");
            buttonCancel.EnableButtonUI(true);
            buttonCancel.SubscribeOnButtonClick(OnClickCancelBtn);

            string btnOkName = Localization.Translate(isPassEntered || User.ClassId > 0 ? "OK" : "Next");
            buttonOk = ButtonS_UI.CreateButtonS(transform, buttonOkLPos, ButtonTypes.NoIcon, buttonSize, ButtonColors.Blue, btnOkName, 0, false, "Ok");
            // OK starts disabled; the list screens enable it once there is something to select.
            buttonOk.EnableButtonUI(false);
            buttonOk.SubscribeOnButtonClick(OnClickOkBtn);

            ISunText versTMesh = UTextCreate.CreateUiTextGO(gameObject, "versTMesh");
            versTMesh.Init(new Vector2(padding * 12f, padding * 3f), 10f, 16f, Color.grey, Cyvibex.Common.Settings.AppVersStr);
            // Puts the version label just under the OK button's bottom edge.
            versTMesh.transf.localPosition = new Vector3(0f, buttonOkLPos.y - buttonSize.y * 0.5f - padding * 1f, -1f);

            // Routing order: first the pending password, then teachers to stats with the teacher
            // background colour, and everyone else to a list.
            if (isPassEntered) {
                ShowPasswordScreen();
            } else {
                InitPbsMode();
                if (User.IsTeacher) {
                    homeBackgroundObj.Color = teacherColor;
                    ShowStatsScreen();
                } else {
                    // forceShowClasses opens class selection instead of user selection, and it
                    // also forces downloads to stop even when stopAllDnld is false.
                    SceneMode newmode = forceShowClasses ? SceneMode.ClassSelect : SceneMode.UserSelect;
                    ShowList(newmode, false, forceShowClasses || stopAllDnld);
                }
            }
        }
        /// <summary>
        /// With the "ifWrongTokenACode" feature the scene clears and exits; otherwise it falls back
        /// to the password screen and shows the web view.
        /// </summary>
        public void OnWrongToken() {
            if (Features.HasFlag("ifWrongTokenACode")) {
                ClearMode();
                Exit(true);
                return;
            }
            ShowPasswordScreen();
            SetVisibleWebView(true);
        }

        /// <summary>
        /// buttonSize is recomputed from the panel every call, so earlier shrinking does not add
        /// up. The flag keeps a 1.4:1 ratio at 85% of the button height; a height of 90 gives
        /// 107.1x76.5.
        /// </summary>
        private void ShowFlagBtn(bool show) {
            buttonSize = new Vector2(Mathf.Min(panelSize.x * 0.5f - padding * 2.7f, padding * 21f), padding * 4.5f);
            Vector2 fSize = new Vector2(1.4f * buttonSize.y, buttonSize.y) * 0.85f;
            float buttY = buttonOk.transform.localPosition.y;
            if (show && flag == null) {
                Texture2D flagTexture = TaskUtils.GetLangFlagTexture(Cyvibex.Common.Settings.Language);
                flag = SunSprite.CreateSpriteFromTexture("Flag", transform, fSize, flagTexture, true);
                flag.transform.localPosition = new Vector3(-panelSize.x / 2f + flag.Size.x / 2f + 2f * padding, buttY, -padding * 3f);
                if (!Features.HasFlag("disableLangSelectOnClassList")) {
                    flagBtn = flag.gameObject.AddComponent<ButtonS>();
                    // The flag is clickable when no user is selected, when the previous user was
                    // the teacher, or when the master code is in use.
                    EnableFlagBtn(User.UserID == -1 || prevUserId == User.TeacherId || isPBSmaster);    //##PBSmaster
                    flagBtn.SubscribeOnButtonClick(OnFlagClick);
                }
            } else if (!show && flag != null) {
                UnityEngine.Object.Destroy(flag.gameObject);
                flag = null;
            }
            // If two buttons, 7 padding and the flag are wider than the panel, each button gives
            // up half the excess. For example, 840 + 140 + 107.1 = 1087.1 against 1048 takes 19.55
            // from each, leaving 400.45.
            float r = buttonSize.x * 2f + (flag == null ? 0f : 7f * padding+ fSize.x);
            if (r > panelSize.x) {
                buttonSize.x -= (r - panelSize.x) / 2f;
            }
            Vector3 buttonCancelLPos = new Vector3(-(panelSize.x / 2f - buttonSize.x / 2f - 2f * padding), buttY, -padding * 3f);
            buttonOkLPos = new Vector3(-buttonCancelLPos.x, buttonCancelLPos.y, buttonCancelLPos.z);
            // Cancel moves right to clear the flag or, if there is no flag, the stats button, each
            // plus 1.5 padding.
            Vector3 buttonCancelLPosLeft = new Vector3(buttonCancelLPos.x + (flag != null ? flag.Size.x + 1.5f * padding : (statsBtn != null ? statsBtn.Size.x + 1.5f * padding : 0f)), buttonCancelLPos.y, buttonCancelLPos.z);
            buttonOk.transform.localPosition = buttonOkLPos;
            buttonCancel.transform.localPosition = buttonCancelLPosLeft;

            buttonOk.ButtonWidth = buttonSize.x;
            buttonCancel.ButtonWidth = buttonSize.x;
        }
        /// <summary>
        /// Teachers, or anyone within the teacher-mode timeout, open languages directly. Others get
        /// the password screen, and the language control opens only when the callback reports
        /// success. The flag stays disabled in the meantime.
        /// </summary>
        private void OnFlagClick(int n) {
            if (User.IsTeacher || teacherModeTimeout > 0f) {
                SetLanguagesControl();
            }
            else {
                EnableFlagBtn(false);
                // With no class name the prompt text itself is shown; otherwise the class name is
                // shown and the prompt text becomes the prefix.
                string toInput = string.IsNullOrEmpty(User.ClassName) ? Localization.Translate("PassLangText") : User.ClassName;
                string pre = string.IsNullOrEmpty(User.ClassName) ? string.Empty : Localization.Translate("PassLangText");
                ShowPasswordScreen(toInput, pre, delegate (bool good) { if (good) SetLanguagesControl(); });
            }
        }
        /// <summary>
        /// Cancels lesson downloads, clears a non-teacher's user, restores the default layout and
        /// removes the flag. It then either downloads the schools for _userActCode or rebuilds from
        /// the cached data.
        /// </summary>
        private void ShowSchoolsScreen(bool refreshListFromBackand = true) {
            SetSceneMode(SceneMode.SchoolsSelect);

            DownloadLessonAssetsController.CancelAllDownloads();
            if (!User.IsTeacher) {
                User.ResetUserId();
            }
            string title = Localization.Translate("SchoolsList");
            SetTitle(title, "");
            scrollAreaTrf.localPosition = new Vector3(0f, titleBottomYPos, -padding * 2f);
            bottomAreaTopYPos = bottomAreaTopYPosDef;

            viewSize = new Vector3(viewSize.x, titleBottomYPos - bottomAreaTopYPos);
            ShowFlagBtn(false);
            if (refreshListFromBackand) {
                User.TryDnldSchoolsListFromBackend(_userActCode, delegate (bool isTokenTrue) {
                    CyvibexController.HideWaitingIndicator(true);
                    if (!isTokenTrue) {
                        // _sceneMode is set directly rather than through SetSceneMode, so
                        // _prevSceneMode stays unchanged before OnWrongToken runs.
                        _sceneMode = SceneMode.None;
                        OnWrongToken();
                    } else {
                        ShowSchoolsList();
                    }
                });
            } else {
                ShowSchoolsList();
            }
        }
        /// <summary>
        /// OK is enabled only if FillSchoolsList added a row, and Cancel becomes an exit button.
        /// When rows exist, a second pass asks for activity counts per school and rebuilds the list
        /// when they arrive.
        /// </summary>
        private void ShowSchoolsList() {
            if (listItems != null) {
                TaskUtils.DestroyTrf(listItems.transform);
                listItems = null;
            }
            bool isHasItem = FillSchoolsList();

            buttonOk.EnableButtonUI(isHasItem);
            buttonOk.ButtonCaptionText = Localization.Translate("OK");
            buttonCancel.EnableButtonUI(true);
            buttonCancel.ButtonCaptionText = Localization.Translate("ExitMenu");
            buttonCancel.FadeButtonColor(ButtonColors.Red, 0f);

            if (listItems != null && listItems.Count > 0) {
                DBUtils.OnCompanyActivity(User.OrgId, (items) => {
                    foreach (var item in items) {
                        // Counts for school ids missing from schoolsData are ignored; for known
                        // ids the edited entry is written back into the dictionary.
                        if (User.schoolsData.ContainsKey(item.Item1)) {
                            User.SchoolsProp data = User.schoolsData[item.Item1];
                            data.stActive = item.Item2;
                            data.stSubmit = item.Item3;
                            data.stVerify = item.Item4;
                            User.schoolsData[item.Item1] = data;
                        }
                    }
                    FillSchoolsList();
                });
            }
        }
        /// <summary>
        /// Removes any note text and the old list, and returns false at once when there is neither
        /// a scroller nor a scroll area to parent the list to.
        /// </summary>
        private bool FillSchoolsList() {
            if (noteText != null) {
                Destroy(noteText.gameObj);
                noteText = null;
            }
            if (listItems != null) {
                TaskUtils.DestroyTrf(listItems.transform);
            }
            if (scroller == null ? scrollAreaTrf == null : scroller.transform == null) {
                return false;
            }

            bool isHasItem = false;
            if (User.schoolsData.Count > 0) {
                if (User.schoolsData.Keys.Count == 0) return (false);

                var items = new List<ItemProp>();
                foreach (var p in User.schoolsData) {
                    ItemProp it;
                    it = default;
                    it.id = p.Key;
                    // Each label is the school name followed by a second line of all, submitted
                    // (red) and verified (green) counts, for example "Beta\n12 | 3 | 1".
                    string add = $"\n{User.schoolsData[it.id].stAll}" +
                        $" | <color={_red}>{User.schoolsData[it.id].stSubmit}</color>" +
                        $" | <color={_green}>{User.schoolsData[it.id].stVerify}</color>";
                    it.name = p.Value.name + add;
                    items.Add(it);
                }
                if (items.Count > 1) {
                    // Sorting is case-insensitive in the current culture and uses the whole label,
                    // so the count line only matters for equal names.
                    items.Sort((t1, t2) => string.Compare(t1.name, t2.name, true, System.Globalization.CultureInfo.CurrentCulture));
                }
                listItems = ListS_UI.CreateListS(viewSize,
                    ListItem.Flag.TextCenterAlign,
                    OnClickListItem, OnDblClickListItem, null);
                listItems.transform.SetParent(scroller == null ? scrollAreaTrf.transform : scroller.transform);
                listItems.transform.localPosition = new Vector3(0f, -0.5f * padding, -1f);

                foreach (var item in items) {
                    // Every row is added unhighlighted, with the school id as its key.
                    listItems.AddItem(item.id.ToString(), item.name).Highlight = false;
                    isHasItem = true;
                    selectedItemId = selectedSchoolId;
                    selectedItemName = item.name;
                }
                // The scroller is created on the first fill; on later fills an existing scroller
                // is only unhidden.
                if (scroller == null) {
                    AddScroller(scrollAreaTrf.gameObject, viewSize, true, true);
                }
                else {
                    if (ScrollerHidden) {
                        HideScroller(false);
                    }
                }
                // The content height is the list height plus half a padding, matching the offset
                // at which the list was placed.
                scrollingHelper.UpdateContentSize(new Vector2(viewSize.x, listItems.ContentHeight + 0.5f * padding));
                if (isHasItem) {
                    foreach (var item in listItems.List) {
                        // Select/highlight the list item picked at last opening of this scene 
                        if (item.Highlight) {
                            // Scrolls so that the highlighted row's centre sits in the middle of
                            // the view.
                            scrollingHelper.Position = new Vector2(0, -item.Obj.transform.localPosition.y - viewSize.y / 2f - item.Size.y / 2f);
                        }
                    }
                }
            }
            else {
                // When schoolsData is empty nothing is built, this message is logged and false is
                // returned.
                Dbg.LogShowOnScreen("Not set schoolsData");
            }
            return isHasItem;
        }
#region edit
        /// <summary>
        /// A new button is created only when show is true and a non-default size is given; any
        /// other call destroys the existing button, if any.
        /// </summary>
        private void ShowEditBtn(bool show, Vector2 size = default, Vector3 lpos = default) {
            if (show && size != default) {
                editBtn = ButtonS_UI.CreateButtonS(transform, lpos, ButtonTypes.NoIcon, size, ButtonColors.Blue, Localization.Translate("UserEdit_btn"), 0, false, "Edit");
                editBtn.EnableButtonUI(true);
                editBtn.SubscribeOnButtonClick(OnClickEditBtn);
            }
            else if (editBtn != null) {
                TaskUtils.DestroyTrf(editBtn.transform);
            }
        }
#endregion
        /// <summary>
        /// The stats button is square, with its side equal to the OK height, and it sits at the
        /// left edge; clicking it opens the stats screen.
        /// </summary>
        private void ShowStatBtn(bool show) {
            Vector2 statsBtnSize = new Vector2(buttonOk.Size.y, buttonOk.Size.y);
            float buttY = buttonOk.transform.localPosition.y;
            if (show && statsBtn == null) {
                statsBtn = ButtonS_UI.CreateButtonS(transform, Vector3.zero, ButtonTypes.Stat, statsBtnSize, ButtonColors.Yellow, "", 0);
                statsBtn.transform.localPosition = new Vector3(-panelSize.x / 2f + statsBtn.Size.x / 2f + 2f * padding, buttY, -padding * 3f);
                statsBtn.SubscribeOnButtonClick((n) => ShowStatsScreen());
            } else if (!show && statsBtn != null) {
                UnityEngine.Object.Destroy(statsBtn.gameObject);
                statsBtn = null;
            }
            // Same overflow rule as ShowFlagBtn, with the stats button in place of the flag, but
            // buttonSize is not recomputed first here.
            float r = buttonSize.x * 2f + (statsBtn == null ? 0f : 7f * padding + statsBtn.Size.x);
            if (r > panelSize.x) {
                buttonSize.x -= (r - panelSize.x) / 2f;
            }
            // This local is the left-side position; the field gets its mirror on the right for OK,
            // and Cancel is shifted right from the local.
            Vector3 buttonOkLPos = new Vector3(-(panelSize.x / 2f - buttonSize.x / 2f - 2f * padding), buttY, -padding * 3f);
            this.buttonOkLPos = new Vector3(-buttonOkLPos.x, buttonOkLPos.y, buttonOkLPos.z);
            Vector3 buttonCancelLPos = new Vector3(buttonOkLPos.x + (flag != null ? flag.Size.x + 1.5f * padding : (statsBtn != null ? statsBtn.Size.x + 1.5f * padding : 0f)), buttonOkLPos.y, buttonOkLPos.z);
            buttonOk.transform.localPosition = this.buttonOkLPos;
            buttonCancel.transform.localPosition = buttonCancelLPos;

            buttonOk.ButtonWidth = buttonSize.x;
            buttonCancel.ButtonWidth = buttonSize.x;
        }

        /// <summary>
        /// Builds a modal panel over a fading overlay. pos counts the height used downward from the
        /// top: the title takes its text height plus 2 padding, and each toggle row adds 3 padding
        /// plus the larger of its text height and 40.
        /// </summary>
        private void TeacherSettings() {
            bool isToShowLanguage = Features.HasFlag("enableTeacherSettingsLngFlg");
            Vector2 size = new Vector2(viewSize.x, 400f);
            teacherSettingsPanel = SunSprite.CreateSpriteFromAtlas("Settings", transform, size, "ButtonIconsAtlas", "panelCircle", pivot: 0.5f, anchor: Anchor.UpperCenter);
            float pos = 0f;

            var txt = UTextCreate.CreateUiTextGO(teacherSettingsPanel.gameObject, "SettingsTitle");
            txt.TextContainerSize = new Vector2(size.x - CyvibexController.padding, TextContainerSizeDef.y);
            txt.FontSize(CyvibexController.modalTextFontSizeMax, CyvibexController.modalTextFontSizeMin);
            txt.color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.TextDefault];
            txt.text = "Settings";
            float tHeight = padding + txt.preferredHeight + padding;
            txt.transf.localPosition = new Vector3(0f, -tHeight / 2f, -6f);

            SunSprite overlay = TaskUtils.OverlayFadeIn(teacherSettingsPanel.transform.parent, teacherSettingsPanel.transform.localPosition.z + 1f, 0.4f, 0.5f);

            pos += tHeight;

            Vector2 cbSize = new Vector2(80f, 40f);
            var settingsToToggle = new Dictionary<User.ClassSettings, string>();
            settingsToToggle.Add(User.ClassSettings.ForceChat, "Open Answer/Chat");
            settingsToToggle.Add(User.ClassSettings.SkipStory, "Skip Story");
            // Each toggle starts On or Off according to whether the current class settings contain
            // its flag.
            var state = User.CurrentClassProp.classSettings;
            foreach (var v in settingsToToggle) {
                pos += 3f * padding;

                ToggleS.States tState = ToggleS.States.On;
                if (!state.HasFlag(v.Key)) {
                    tState = ToggleS.States.Off;
                }
                ToggleS cb = ToggleS.Create(teacherSettingsPanel.transform, new Vector3(size.x / 2f - cbSize.x / 2f - CyvibexController.padding, -pos, -1f), cbSize, tState);
                // The toggle id is the flag's integer value, so OnSettingsToggle can cast it back
                // to the flag.
                cb.Id = (int)v.Key;
                cb.SubscribeOnToggling(OnSettingsToggle);

                ISunText descr = UTextCreate.CreateUiTextGO(teacherSettingsPanel.gameObject, $"TgDescription_{((int)v.Key).ToString()}");
                descr.TextContainerSize = new Vector2(size.x - cbSize.x - 3f * CyvibexController.padding, TextContainerSizeDef.y);
                descr.alignment = TextAnchor.MiddleLeft;
                descr.FontSize(CyvibexController.ButtonCaptionFontMax);
                descr.fontStyle = FontStyle.Normal;
                descr.color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.TextDefault];
                descr.text = v.Value;

                descr.transf.localPosition = new Vector3(-(cbSize.x + CyvibexController.padding) / 2f, -pos, -1f);
                pos += descr.preferredHeight > cbSize.y ? descr.preferredHeight : cbSize.y;
            }

            if (isToShowLanguage) {
                float tWH = 40f;
                // The language row is added only with the "enableTeacherSettingsLngFlg" feature;
                // its flag is 40 high and opens the language control when clicked.
                var flag = CreateFlag(teacherSettingsPanel.transform, DBUtils.CurrentLocale, tWH);

                pos += CyvibexController.padding;
                flag.transform.localPosition = new Vector3(size.x / 2f - cbSize.x / 2f - CyvibexController.padding, -pos - tWH / 2f, -1f);

                var descr = UTextCreate.CreateUiTextGO(teacherSettingsPanel.gameObject, "LgDescription");
                descr.TextContainerSize = new Vector2(size.x - cbSize.x - 3f * CyvibexController.padding, TextContainerSizeDef.y);
                descr.alignment = TextAnchor.MiddleLeft;
                descr.FontSize(CyvibexController.ButtonCaptionFontMax);
                descr.fontStyle = FontStyle.Normal;
                descr.color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.TextDefault];
                descr.text = Localization.Translate("Language");
                descr.transf.localPosition = new Vector3(-(cbSize.x + CyvibexController.padding) / 2f, flag.transform.localPosition.y, -1f);

                pos += tWH + CyvibexController.padding;

                flag.gameObject.AddComponent<ButtonS>().SubscribeOnButtonClick((n) => SetLanguagesControl());
            }

            // The final height is the accumulated pos plus one padding, so the close button and
            // the vertical placement below use the finished size.
            teacherSettingsPanel.Size = new Vector2(size.x, pos + padding);
            var close = ButtonS_UI.CreateButtonS(teacherSettingsPanel.transform, new Vector3(teacherSettingsPanel.Size.x / 2f - CyvibexController.padding, -CyvibexController.padding, -6f), ButtonTypes.Close, ButtonColors.Blue, "", ButtonS_UI.BorderWidth);
            close.BorderColor = (ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.ShadeWhite]);
            close.SetNotScaleOnClick = true;
            // Clicking close fades the overlay out and destroys the panel once the fade completes.
            close.SubscribeOnButtonClick((n) => {
                overlay.StopFadeOutTween();
                overlay.tweenInfo.SetOnComplete(() => TaskUtils.DestroyTrf(teacherSettingsPanel.transform));
                overlay.FadeOut(0.001f, 0.3f);
                overlay = null;
            });
            // Puts the panel at y equal to half its height, well in front at z -60, and then puts
            // the overlay one world unit behind it.
            teacherSettingsPanel.transform.localPosition = new Vector3(0f, teacherSettingsPanel.Size.y / 2f, -60f);
            overlay.transform.position = new Vector3(0f, 0f, teacherSettingsPanel.transform.position.z + 1f);
        }
        /// <summary>
        /// Does nothing until a class is selected. On sets the flag with OR and Off clears it with
        /// AND NOT; for example, toggling ForceChat On adds only that bit. The result is written
        /// back to CurrentClassProp and saved through DBUtils.UpdateClass.
        /// </summary>
        private void OnSettingsToggle(int n, ToggleS.States state) {
            bool isColor = state == ToggleS.States.On;
            if (User.ClassId > 0) {
                var cp = User.CurrentClassProp;
                if (isColor) {
                    cp.classSettings |= (User.ClassSettings)n;
                } else {
                    cp.classSettings &= ~(User.ClassSettings)n;
                }
                User.CurrentClassProp = cp;
                DBUtils.UpdateClass(cp);
            }
        }
    }
}
