/*
 * Builds the settings screen and handles its input: music and sound switches, a column of labelled
 * action buttons that depend on app configuration and platform, optional checkboxes and a
 * teacher-mode toggle, and a hidden developer gesture. CreateSceneInstance makes the panel sprite,
 * attaches this component, sets the navigation row height and then calls InitScene, which lays the
 * controls out top to bottom by passing one position through each CreateButtonWithLabel call by
 * reference. Update ray-casts every mouse press to count taps on the Music and Sound labels and to
 * time a long press on the Home button. Those taps and presses switch developer mode or auto test.
 * OnClickHomeBtn returns to the home scene, refreshing it if settings changed here, and may then
 * ask for notification permission.
 */
using System;
using UnityEngine;
using Cyvibex.Controllers;
using Cyvibex.Models;
using Cyvibex.Utils;
using Cyvibex.Common;
using Cyvibex.Handlers;
using Cyvibex.IO;
using Cyvibex.L10n;
using Cyvibex.TaskScripts.Common;

namespace Cyvibex.Scenes
{
    public class SettingsScene : ScrollArea
    {
        /// <summary>
        /// Button colour for the action list, chosen once per instance by the app flavor: white for
        /// ElriRa, purple for every other flavor.
        /// </summary>
        CyvibexController.ButtonColors btnListColor = AppConfig.flavor == AppConfig.Flavor.ElriRa ? 
                                    CyvibexController.ButtonColors.White : CyvibexController.ButtonColors.Purple;
        /// <summary>
        /// Local copy of Settings.SoundOn; the sound button handler flips it, writes it back to
        /// Settings and redraws the button from it.
        /// </summary>
        private bool soundOn = false;
        /// <summary>
        /// Language that was shown when the flag icon was last set; OnEnable compares it with
        /// Settings.Language to see whether the language scene changed it.
        /// </summary>
        string languageLast = string.Empty;
        private GameObject buttonDevObj;
        /// <summary>
        /// Seconds the Home button must be held after the tap sequence before a long-click action
        /// fires.
        /// </summary>
        private float pressTimeout = 2.0f;
        /// <summary>
        /// Largest gap in seconds allowed between taps on a label before its tap count is cleared;
        /// Update changes it to 2 after the third tap and to 1 in other cases.
        /// </summary>
        private float clickTimeout = 0.5f;
        /// <summary>
        /// Taps on the Music label in the current sequence; three taps arm the Home long press that
        /// switches developer mode.
        /// </summary>
        private int numberMusicClick = 0;
        private int numberSoundClick = 0;
        private ButtonS_UI butNotify, butPaper, butActCode;
        private ToggleS teacherModeToggle;
        #region Settings Var
        Transform musicButtTrf;
        ISunText versTextM;
        float labelXpos, allObjShiftPosY;
        ButtonS_UI supportUsBtn, languageBtn;
        bool btCheckBoxState = false;
        /// <summary>
        /// isChangeUnlockStatus asks OnClickHomeBtn to refresh the home scene; isUnlockStatusLast
        /// holds the checkbox value from the previous change.
        /// </summary>
        bool isChangeUnlockStatus = false, isUnlockStatusLast = false;
        #endregion
        #region Click Var
        /// <summary>
        /// timestamp is when the Home press began, timestamp1 and timestamp2 are the last taps on
        /// the Music and Sound labels.
        /// </summary>
        private float timestamp = 0f, timestampS = 0f, timestamp1 = 0f, timestamp2 = 0f;
        bool clickedHome = false;
        /// <summary>
        /// bLongClick is set after a long-click action so the Home click that ends the press does
        /// not also leave the scene.
        /// </summary>
        bool clickedMusic = false, clickedSound = false, bLongClick = false;
        /// <summary>
        /// Label scales saved before the 10 percent enlargement so they can be put back.
        /// </summary>
        Vector3 musicLabelScale, soundLabelScale;
        #endregion
        /// <summary>
        /// Set when the user confirms resetting all results; makes OnClickHomeBtn refresh the home
        /// scene.
        /// </summary>
        bool isWasResetResults = false;
        private ISunText musicTextMesh;
        private ISunText soundTextMesh;
        private ButtonS_UI soundBtn;
        private float buttonXpos;
        private MusicButtonController musicBtn;

        /// <summary>
        /// Creates the panel under CyvibexController.oObjects, sized to the screen less padding on
        /// each side. naviBtnPosY is set before InitScene runs, because InitScene places the
        /// developer button and the BT checkbox from it. Example: with padding 10 and a button 100
        /// high on a 1920 high screen, the panel is 1900 high and naviBtnPosY is -950 + 20 + 50 -
        /// allObjShiftPosY = -880 - allObjShiftPosY.
        /// </summary>
        public static GameObject CreateSceneInstance(string sTitle)
        {
            var size = new Vector2(CyvibexController.ScreenWidth - CyvibexController.padding * 2, CyvibexController.ScreenHeight - CyvibexController.padding * 2);
            var parent = CyvibexController.oObjects.transform;
            var pos = new Vector3(0f, 0f, CyvibexController.settingsScenePosZ);
            var script = SunSprite.CreateSpriteFromAtlas("SettingsPanel", parent, size, "ButtonIconsAtlas", "panelBorder", isCentralSize: true).gameObject.AddComponent<SettingsScene>();
            // The panel sprite always gets created; when the config turns off the settings
            // background only its renderer is switched off.
            if(!AppConfig.isSettingsSceneBackGrd) script.gameObject.GetComponent<Renderer>().enabled = false;
            script.naviBtnPosY = -size.y / 2 + CyvibexController.padding * 2 + script.buttonSize.y / 2 - script.allObjShiftPosY;
            script.CreateBaseObj("SettingsScene", parent, pos, size, sTitle, "", false, true);
            script.InitScene();

            return script.gameObject;
        }

        /// <summary>
        /// Builds every control in order from the top down. buttLocPos moves downward as
        /// CreateButtonWithLabel and the checkbox helpers take it by reference, so taking a block
        /// out or moving it changes the place of everything after it. The order also matters for
        /// later code: buttonTexts is resized once the list is built, the BT checkbox needs
        /// butNotify, and UpdateButtons needs soundBtn.
        /// </summary>
        protected void InitScene()
        {
            soundOn = Settings.SoundOn;
            isWasResetResults = false;

            #region Init Background
            CyvibexController.LoadHomeBackground();
            #endregion

            #region Create Scene Buttons
            // Music button column, a fixed part of the width in from the left edge; for example a
            // 1080 wide screen gives -540 + 300 = -240.
            buttonXpos = -CyvibexController.ScreenWidth / 2 + CyvibexController.ScreenWidth / 3.6f;
            buttonShiftYpos = CyvibexController.padding * 4 + allObjShiftPosY;

            labelXpos = buttonXpos + buttonSize.x / 2 + CyvibexController.padding * 1.5f;
            var labelSize = new Vector2(CyvibexController.ScreenWidth / 2 - labelXpos - CyvibexController.padding * 2, CyvibexController.padding * 6.5f);

            // Every list control is parented to this Buttons transform. It is moved up by three
            // paddings when the home scene border is on.
            scrollAreaTrf = new GameObject("Buttons").transform;
            scrollAreaTrf.SetParent(transform);
            var shiftBorder = AppConfig.EnableHomeSceneBorder ? CyvibexController.padding * 3 : 0.0f;
            scrollAreaTrf.localPosition = new Vector3(0, shiftBorder, 0);
            // First row sits one button height and two paddings under the title bottom.
            var buttLocPos = new Vector3(buttonXpos, titleBottomYPos - buttonSize.y - CyvibexController.padding * 2 - allObjShiftPosY, -1);

            musicBtn = MusicButtonController.CreateInstance(scrollAreaTrf, buttonSize, buttLocPos);
            // The music button only reports its new state; OnSwitchMusicButton passes it to
            // CyvibexController.SwitchMusicPlayback.
            musicBtn.SubscribeOnSwitchState(OnSwitchMusicButton);
            musicButtTrf = musicBtn.transform;

            var fontSize = 28;
            // The label's GameObject is named MusicLabel, and Update matches ray hits by that name
            // for the hidden tap sequence.
            musicTextMesh = UTextCreate.CreateUiTextGO(scrollAreaTrf.gameObject, "MusicLabel");
            musicTextMesh.color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.TextDefault];
            musicTextMesh.TextContainerSize = new Vector2(CyvibexController.ScreenWidth / 2 - 2 * CyvibexController.padding, 35);
            musicTextMesh.text = Localization.Translate("Music");
            musicTextMesh.FontSize(fontSize);
            musicTextMesh.transf.localPosition = new Vector3(musicBtn.transform.localPosition.x, musicButtTrf.localPosition.y -
                                                buttonSize.y / 2 - musicTextMesh.TextContainerSize.y / 2 - CyvibexController.padding, -10);
            // The collider exists only so the label can be hit by the ray in Update. Its size is
            // divided by the text's local scale so that, once the transform scale is applied, the
            // collider covers the text's preferred width plus two paddings.
            BoxCollider boxCol = musicTextMesh.gameObj.AddComponent<BoxCollider>();
            float scaleG = 1.0f / musicTextMesh.transf.localScale.x;
            boxCol.size = new Vector3(musicTextMesh.preferredWidth + 2 * CyvibexController.padding, musicTextMesh.preferredHeight, 1) * scaleG;
            boxCol.center = new Vector2(0, 0);

            #region SoundBtnObj
                // Sound button mirrors the music button across the centre, at the same height.
                soundBtn = ButtonS_UI.CreateButtonS(scrollAreaTrf, new Vector3(-buttLocPos.x, buttLocPos.y, buttLocPos.z), CyvibexController.ButtonTypes.SoundOn, buttonSize, CyvibexController.ButtonColors.Red);
                soundBtn.SubscribeOnButtonClick((idd) =>
                {
                    soundOn = !soundOn;
                    Settings.SoundOn = soundOn;
                    UpdateButtons();
                });
                soundTextMesh = UTextCreate.CreateUiTextGO(scrollAreaTrf.gameObject, "SoundLabel");
                soundTextMesh.color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.TextDefault];
                soundTextMesh.TextContainerSize = new Vector2(CyvibexController.ScreenWidth / 2 - 2 * CyvibexController.padding, 35);
                soundTextMesh.text = Localization.Translate("Sound");
                soundTextMesh.FontSize(fontSize);
                // Y is taken from the music button and the music label so both labels sit on one
                // row.
                soundTextMesh.transf.localPosition = new Vector3(soundBtn.transform.localPosition.x, musicButtTrf.localPosition.y -
                                                    buttonSize.y / 2 - musicTextMesh.TextContainerSize.y / 2 - CyvibexController.padding, -10);
                // Reuses scaleG from the music label, which assumes both labels have the same
                // local scale.
                BoxCollider sboxCol = soundTextMesh.gameObj.AddComponent<BoxCollider>();
                sboxCol.size = new Vector3(soundTextMesh.preferredWidth + 2 * CyvibexController.padding, soundTextMesh.preferredHeight, 1) * scaleG;
                sboxCol.center = new Vector2(0, 0);
            #endregion

            buttLocPos.y -= 2 * CyvibexController.padding;

            buttonShiftYpos = CyvibexController.padding * 1.2f;
            buttLocPos.x = 0.0f;
            // Drop below the music and sound row before the centred button list; the gap is
            // smaller on standalone builds.
            buttLocPos.y -= CyvibexController.padding * (CyvibexController.isStandalone ? 0.25f : 0.5f) + 0.3f * buttonSize.y;
            if (AppConfig.EnableStandartNotificationsList)
            {
                butNotify = CreateButtonWithLabel(CyvibexController.ButtonTypes.Notify, "Notify", ref buttLocPos, (id) =>
                {
                    CyvibexController.LoadNotifyScene();
                    DestroyInstance();
                }, btnListColor);
            }

            butActCode = null;
            if (!CyvibexController.hideActivationCodeButton)
            {
                if (AppConfig.EnableGiftCodes || AppConfig.GiftCodesOnlyFromSettings)
                {
                    // Label is "ActivationCode" only when install rewards are on and gift codes
                    // are not restricted to settings; otherwise "GiftCode".
                    var btnLblStr = CyvibexController.giveRewardForInstall && !AppConfig.GiftCodesOnlyFromSettings ? "ActivationCode" : "GiftCode";
                    butActCode = CreateButtonWithLabel(CyvibexController.ButtonTypes.Lock, btnLblStr, ref buttLocPos, (id) =>
                    {
                        // The scene is destroyed before the activation code scene loads. The
                        // second argument is 0 or 2, depending on giveRewardForInstall.
                        DestroyInstance();
                        CyvibexController.LoadActivationCodeScene(false, CyvibexController.giveRewardForInstall ? 0 : 2);
                    }, btnListColor);

                    // When gift codes are saved, the button's main caption is pushed into the
                    // upper two thirds and a second smaller line showing the codes is put under
                    // it.
                    if (!string.IsNullOrEmpty(Settings.GiftCodes))
                    {
                        var txtSize = butActCode.ButtonTextObj.TextContainerSize;
                        var butTxt2 = UTextCreate.CreateUiTextGO(butActCode.gameObject, "GiftCodes");
                        butActCode.ButtonTextObj.TextContainerSize = new Vector2(txtSize.x, 0.66f * txtSize.y);
                        butTxt2.TextContainerSize = new Vector2(txtSize.x, 20);
                        butTxt2.color = butActCode.ButtonTextObj.color;
                        butTxt2.FontSize(14);
                        butActCode.ButtonTextObj.lineSpacing = CyvibexController.customFontLineSpacing;
                        var locPos = butActCode.ButtonTextObj.transf.localPosition;
                        butActCode.ButtonTextObj.transf.localPosition = new Vector3(locPos.x, 0.34f * txtSize.y / 2, locPos.z);
                        var butTxtPY = butActCode.ButtonTextObj.transf.localPosition.y - txtSize.y / 2 - butTxt2.preferredHeight / 4;
                        butTxt2.transf.localPosition = new Vector3(locPos.x, butTxtPY, locPos.z);
                        butTxt2.text = Settings.GiftCodes;
                        // Shortens the codes line until it fits the caption width. Each pass drops
                        // the last two characters and adds the ellipsis, so once the ellipsis is
                        // on, each pass cuts one more character of text: "ABCDEF" becomes "ABCD…"
                        // and then "ABC…".
                        while (butTxt2.preferredWidth > butActCode.ButtonTextObj.TextContainerSize.x)
                            butTxt2.text = butTxt2.text.Substring(0, butTxt2.text.Length - 2) + TextUtils.ellipsisHorizontal.ToString();
                    }
                }
            }

            if (AppConfig.EnablePaperCourseButton)
            {
                butPaper = CreateButtonWithLabel(CyvibexController.ButtonTypes.Paper, "Paper", ref buttLocPos, (id) =>
                {
                    // Tells the paper scene it was opened from this button, before the scene
                    // loads.
                    PaperScene.ByButtonMode = true;
                    CyvibexController.LoadPaperScene();
                    DestroyInstance();
                }, btnListColor);
            }
            else
            {
                butPaper = null;
            }

            CreateButtonWithLabel(CyvibexController.ButtonTypes.Bug, "ReportBug", ref buttLocPos, (id) =>
             {
                 // Opens the bug report dialog only when no CustomDialog instance exists, so
                 // repeated taps do not stack dialogs; the settings scene stays open underneath.
                 if (!CustomDialog.isInstance) ReportDialog.Instance.CreateObj(null, new Vector2(CyvibexController.ScreenWidth * 0.9f, CyvibexController.ScreenHeight * 0.7f),
                                       new Vector3(0, 0, CyvibexController.inputDialogPosZ),
                                    Localization.Translate("DescribeBug"),
                                    Localization.Translate("Send"),
                                    Localization.Translate("Cancel"), "BugReport");
             }, btnListColor);

            // Clear-cache is offered only in non-standalone builds that are not in preloaded mode.
            if (!CyvibexController.isStandalone && !AppConfig.AppPreloadedMode)
            {
                CreateButtonWithLabel(CyvibexController.ButtonTypes.Clean, "ClearDiskTitle", ref buttLocPos, (id) =>
                 {
                     ClearAssets.CreateInstance(transform.parent).ShowClearCacheDialog();
                 }, btnListColor);
            }

            // ElriRa flavor only: unlock-all-lessons checkbox, About button and, if enabled, the
            // language button.
            if (AppConfig.flavor == AppConfig.Flavor.ElriRa)
            {
                // Starting value for OnChangeUnlockStatus, which uses it to tell a real change
                // from a repeat of the same value.
                isUnlockStatusLast = Settings.HasFlag(Settings.UnlockAllLessons);
                buttLocPos.y -= CyvibexController.padding * 1.5f;
                var sizeG = new Vector2(btnWithLabelSize.x, btnWithLabelSize.y * 1.0f);
                var testColor = ColorUtils.buttonColors[CyvibexController.ButtonColors.Green];
                var checkBoxG = CheckBoxWithLabel.AddSomeCheckBox(Settings.UnlockAllLessons, scrollAreaTrf.gameObject, ref buttLocPos,
                                                                  OnChangeUnlockStatus, sizeG, testColor, Localization.Translate(Settings.UnlockAllLessons));
                checkBoxG.CheckBoxColor = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.White];
                checkBoxG.MarkColor = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.Red];

                supportUsBtn = CreateButtonWithLabel(CyvibexController.ButtonTypes.About, "About", ref buttLocPos, (id) =>
                {
                    Controllers.G4kAboutScene.ShowAboutScene();
                    DestroyInstance();
                }, btnListColor);

                if (AppConfig.isLangScene)
                {
                    var sizeL = sizeG;
                    // Language button gets an extra gap equal to half its own height plus half the
                    // checkbox height plus two paddings.
                    buttLocPos.y -= CyvibexController.padding * 2 + sizeG.y / 2 + sizeL.y / 2;
                    var cyvibexLang = TaskUtils.GetLangFlagTexture(Settings.Language);
                    languageLast = Settings.Language;
                    languageBtn = ButtonS_UI.CreateButtonS(scrollAreaTrf, buttLocPos, cyvibexLang, false, sizeL, testColor, Localization.Translate("SelectLanguage"));
                    // Opening the language scene only deactivates this scene, so it can come back;
                    // OnEnable then updates the flag icon. If the language scene reports that it
                    // was not left by returning, the home scene is loaded instead.
                    languageBtn.SubscribeOnButtonClick(idx =>
                    {
                        languageBtn.ScaleReset();
                        var langScrL = CyvibexController.LoadLanguageScene();
                        langScrL.SubscrOnSwitchLanguage(wasReturned =>
                        {
                            if (!wasReturned) CyvibexController.LoadHome(false, false);
                        });
                        gameObject.SetActive(false);
                    });
                    buttLocPos.y -= CyvibexController.padding * 1.5f;
                }
            }
            // Standalone builds whose user is not VELVATIX also get a reset-results button and an
            // exit button.
            if (CyvibexController.isStandalone && !User.IsUserVELVATIX)
            {
                buttLocPos.y -= CyvibexController.padding * 0.25f;
                var title1 = Localization.Translate("ResetAllResults");
                CreateButtonWithLabel(CyvibexController.ButtonTypes.Clean, title1, ref buttLocPos, (id) =>
                {
                    // Dialog buttons are OK then Cancel, so index 0 is the confirmation.
                    DialogM.Show("warning", title1, Localization.Translate("ResultsWillBeDeleted"),
                                  new string[] { "OK", "Cancel" }, false, false, false);
                    DialogM.SubscribeToButtonClick((idx) =>
                        {
                            if (idx == 0)
                            {
                                // Resets total scores and deletes locally stored lesson results,
                                // then marks the reset so returning home refreshes that scene.
                                Scores.InitTotalScores(true, true);
                                Cyvibex.Models.Results.LessonResult.RemoveAllFromLocal();
                                isWasResetResults = true;
                            }
                            // Unsubscribes after either answer, so a later DialogM dialog does not
                            // run this handler.
                            DialogM.UnSubscribeToButtonClick();
                        });
                }, btnListColor);
                buttLocPos.y -= CyvibexController.padding * 0.25f;
                CreateButtonWithLabel(CyvibexController.ButtonTypes.CloseApp, "ExitFromApp", ref buttLocPos, (id) =>
                {
                    PlatformAPIs.ExitFromApp();
                }, btnListColor);
            }
            // Once the list is built, every button caption is set to the shared minimum font size
            // so the captions match.
            foreach (var btnText in buttonTexts)
            {
                btnText.FontSize(minFontSize);
            }

            var roleValue = Settings.PlayerRole;
            var isTeacher = roleValue == Models.Account.Role.teacher.ToString();
            // Shown only when teacher mode is enabled in the config and either the
            // disableTeacherMode feature flag is absent or the saved role is teacher, so a teacher
            // can always switch back.
            if ((!Features.HasFlag("disableTeacherMode") | isTeacher) && AppConfig.EnableTeacherMode)
            {
                var toggleSize = new Vector2(80, 45);
                // The toggle is parented to the scene rather than the Buttons transform. It is
                // placed three paddings below the last list row, in the music button column.
                teacherModeToggle = ToggleS.Create(transform, new Vector3(buttonXpos, buttLocPos.y - btnWithLabelSize.y / 2 - toggleSize.y / 2 - 3 * CyvibexController.padding, -1),
                                    toggleSize, isTeacher ? ToggleS.States.On : ToggleS.States.Off);
                ISunText tgLabel = UTextCreate.CreateUiTextGO(gameObject, "TeacherModeLabel");
                // Label is fully opaque when the toggle is on and 55 percent opaque when off; the
                // toggle handler applies the same rule.
                tgLabel.color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.TextDefault] *
                                                            new Vector4(1, 1, 1, teacherModeToggle.State == ToggleS.States.On ? 1.0f : 0.55f);
                tgLabel.TextContainerSize = new Vector2(CyvibexController.ScreenWidth / 2 - 2 * CyvibexController.padding, 35 * 2);
                tgLabel.text = Localization.Translate("TeacherMode");
                tgLabel.alignment = TextAnchor.MiddleLeft;
                tgLabel.FontSize(28);
                tgLabel.transf.localPosition = new Vector3(teacherModeToggle.transform.localPosition.x + toggleSize.x / 2 +
                            tgLabel.TextContainerSize.x / 2 + CyvibexController.padding, teacherModeToggle.transform.localPosition.y, -1);
                // Named TeacherModeLabel so Update can flip the toggle when the label itself is
                // tapped.
                tgLabel.gameObj.AddComponent<BoxCollider>().size = new Vector3(tgLabel.TextContainerSize.x,
                                                            tgLabel.TextContainerSize.y, 1) / tgLabel.transf.localScale.x;

                // Each toggle sets the current account's role to teacher or student, redraws the
                // label and saves the role name to Settings.PlayerRole.
                teacherModeToggle.SubscribeOnToggling(() =>
                {
                    Models.Account.Current.role = teacherModeToggle.State == ToggleS.States.On ?
                                       Account.Role.teacher : Account.Role.student;
                    tgLabel.color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.TextDefault] *
                                        new Vector4(1, 1, 1, teacherModeToggle.State == ToggleS.States.On ? 1.0f : 0.55f);
                    Settings.PlayerRole = Account.Current.role.ToString();
                });
            }

            // BT label checkbox is shown only when the feature flag does not hide it, a BT lesson
            // has been recorded in PlayerPrefs, and the notify button exists, because its width is
            // taken from that button.
            if (!Features.HasFlag("hideBTCheckboxInSettings") && PlayerPrefs.GetInt("HaveBTLesson") > 0 && butNotify != null)
            {
                var sizeG = new Vector2(butNotify.ButtonWidth, 45);
                var checkBox1 = CheckBoxWithLabel.CreateObj("btLabelCheckBox", scrollAreaTrf, sizeG, Localization.Translate("BTLabels"), new Color());
                // Placed halfway between the last list row and the navigation row.
                checkBox1.Transform.localPosition = new Vector3(0, buttLocPos.y + (naviBtnPosY - buttLocPos.y) / 2, -1);
                checkBox1.SubscribeToToggleCheck(OnToggleSomeCheckBox, "btLabel");
                // The checkbox starts from the current teacher-mode state. OnToggleSomeCheckBox
                // compares later states with this starting value.
                btCheckBoxState = CyvibexController.IsTeacherMode;
                if (btCheckBoxState) checkBox1.Check();
            }

            #region Navigation Settings / DevelMode Button
            // Button in the navigation row that reloads the settings scene; it is visible only in
            // developer mode.
            var buttonDev = ButtonS_UI.CreateButtonS(scrollAreaTrf, new Vector3(naviBtnPosX - 2 * CyvibexController.padding, naviBtnPosY, 0 - CyvibexController.padding), CyvibexController.ButtonTypes.Settings);
            buttonDev.SubscribeOnButtonClick((id) =>
            {
                CyvibexController.LoadSettings();
            });
            buttonDevObj = buttonDev.gameObject;

            if (HomeButton != null)
            {
                var homeLocPos = buttonDevObj.transform.localPosition;
                // Moves the button to the Home button's height. The scroll area offset is
                // subtracted because this button is a child of scrollAreaTrf while the Home button
                // is not.
                homeLocPos.y = HomeButton.transform.localPosition.y - scrollAreaTrf.transform.localPosition.y;
                buttonDevObj.transform.localPosition = homeLocPos;
            }

            // Must run after the notify, paper and activation buttons are created, since it
            // enables or disables them.
            EnableSysSceneButtons();

            if (Settings.DeveloperMode)
            {
                buttonDevObj.SetActive(true);
            }
            else
            {
                buttonDevObj.SetActive(false);
            }
            #endregion
            #region Localize scene's elements
            UpdateButtons();

            if (title != null)
            {
                title.AddBoxCollider();
            }
            #endregion
            #endregion

            // Frees assets that nothing references any more once the scene is built.
            Resources.UnloadUnusedAssets();
        }

        /// <summary>
        /// Runs when the scene is shown again after the language scene. The flag icon is rebuilt
        /// only if the language changed, and languageLast is updated so the next return compares
        /// against the new language.
        /// </summary>
        private void OnEnable()
        {
            if (languageBtn != null && Settings.Language != languageLast)
            {
                languageBtn.ScaleReset();
                var iconLng = TaskUtils.GetLangFlagTexture(Settings.Language);
                languageBtn.SetCustomIcon = iconLng;
                languageLast = Settings.Language;
            }
        }
        /// <summary>
        /// isChangeUnlockStatus is true when this value differs from the one passed last time.
        /// Example: starting unchecked, checking gives true, and unchecking again also gives true,
        /// because each change differs from the one before.
        /// </summary>
        void OnChangeUnlockStatus(bool value)
        {
            isChangeUnlockStatus = value != isUnlockStatusLast;
            isUnlockStatusLast = value;
            Settings.SetFlag(Settings.UnlockAllLessons, value);
        }
        /// <summary>
        /// Icon labels need updating only when the new state differs from the one the scene opened
        /// with; the flag argument is not used.
        /// </summary>
        void OnToggleSomeCheckBox(bool isCheck, string flag)
        {
            CyvibexController.NeedIconsLabelUpdate = btCheckBoxState != isCheck;
            CyvibexController.IsTeacherMode = isCheck;
        }
        void OnSwitchMusicButton(bool isSWOn)
        {
            CyvibexController.SwitchMusicPlayback(isSWOn);
        }
        // Enabling of system scenes buttons Btn
        void EnableSysSceneButtons()
        {
            if (butNotify != null)
            {
                butNotify.EnableButtonUI(Lesson.IsSystemSceneDownloaded(CyvibexController.SystemLesson.NotifyScene));
            }
            if (butPaper != null)
            {
                butPaper.EnableButtonUI(Lesson.IsSystemSceneDownloaded(CyvibexController.SystemLesson.PaperScene));
            }
            if (butActCode != null && !string.IsNullOrEmpty(Settings.ActivationCode) && !CyvibexController.enableGiftCodes)
            {
                butActCode.EnableButtonUI(false);
            }
        }

        /// <summary>
        /// Long-press action armed by three Music label taps. It switches developer mode, shows or
        /// hides the developer button and refreshes localized texts. Turning developer mode on also
        /// opens the developer panel and, when the API host equals one fixed host string,
        /// reconnects first; the home refresh then runs in the reconnect callback instead of
        /// straight away. Turning it off closes the panel unless auto test is running.
        /// </summary>
        private void LongClickOnMusic()
        {
            Settings.DeveloperMode = !Settings.DeveloperMode;
            buttonDevObj.SetActive(Settings.DeveloperMode);
            CyvibexController.mainScript.UpdateLocalizableTexts();
            bool bReconnect = false;
            if (Settings.DeveloperMode)
            {
                Utils.DevPanel.Instance.CreatePanel();
                if (Storage.ApiHost == "lessons-server.example")
                {
                    bReconnect = true;
                    ReconnectToOrgSvr(RefreshHome);
                }
            }
            else if (!Settings.AutoTest) Utils.DevPanel.DestroyInstance();
            if (!bReconnect) RefreshHome();
        }

        /// <summary>
        /// Refreshes the home scene only if it currently exists.
        /// </summary>
        void RefreshHome()
        {
            if(HomeScene.isGameObject) HomeScene.Instance.RefreshScene(true, true);
        }

        /// <summary>
        /// Shows a loading indicator and detects a reachable host. It then reloads the lessons
        /// JSON, hides the indicator and invokes the callback; each step starts only from the
        /// previous step's callback.
        /// </summary>
        void ReconnectToOrgSvr(Action caallback)
        {
            CyvibexController.ShowLoadingIndicatorSimple();
            DownloadScript.DetectReachableHost(adJson=>
            {
                CyvibexController.mainScript.TryToUpdateLessonsJson(false, true, 0, s=>
                {
                   CyvibexController.HideLoadingIndicatorSimple();
                   caallback?.Invoke();
                });
            });
        }

        /// <summary>
        /// Long-press action armed by three Sound label taps. AccelerateTest and SwitchAutoTest
        /// both receive the negation of the current AutoTest setting. The developer panel opens if
        /// auto test is on afterwards.
        /// </summary>
        void LongClickOnSound()
        {
            Settings.AccelerateTest = !Settings.AutoTest;
            AutoTest.SwitchAutoTest(!Settings.AutoTest);
            if (Settings.AutoTest)
            {
                Utils.DevPanel.Instance.CreatePanel();
            }

        }

        /// <summary>
        /// Enlarging saves the current scale and grows x and y by 10 percent. Restoring applies the
        /// saved scale only if one was saved: the field starts as a zero vector, which would
        /// otherwise shrink the label to nothing.
        /// </summary>
        void scaleMusicLabel(bool doScale)
        {
            if (doScale)
            {
                musicLabelScale = musicTextMesh.transf.localScale;
                musicTextMesh.transf.localScale = new Vector3(musicLabelScale.x * 1.1f, musicLabelScale.y * 1.1f, musicLabelScale.z);
            }
            else
            {
                if (musicLabelScale.x > 0.01f)
                    musicTextMesh.transf.localScale = musicLabelScale;
            }
        }
        void scaleSoundLabel(bool doScale)
        {
            if (doScale)
            {
                soundLabelScale = soundTextMesh.transf.localScale;
                soundTextMesh.transf.localScale = new Vector3(soundLabelScale.x * 1.1f, soundLabelScale.y * 1.1f, soundLabelScale.z);
            }
            else
            {
                if (soundLabelScale.x > 0.01f)
                    soundTextMesh.transf.localScale = soundLabelScale;
            }
        }

        /// <summary>
        /// When a long press just fired, this click only clears the flag and stays on settings.
        /// Otherwise the home scene is refreshed if the language had to fall back to the default,
        /// results were reset or the unlock status changed. Home is then loaded and this scene
        /// destroyed.
        /// </summary>
        protected override void OnClickHomeBtn(string id)
        {
            if (bLongClick)
            {
                bLongClick = false;
                return;
            }
            if (Settings.IfLangNotAcceptableSwitchToDefault() || isWasResetResults || isChangeUnlockStatus)
            {
                HomeScene.Instance.RefreshScene(true, false);
            }
            CyvibexController.LoadHome(false, true);
            DestroyInstance();

            // Permission prompt runs only on Android, iOS or in the editor, and only while the
            // saved deny count is below the featured limit, which defaults to 2.
            if (Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.IPhonePlayer || Application.isEditor)
            {
                var requestDenyCount = PlayerPrefs.GetInt("requestDenyCount");
                if (requestDenyCount < Features.GetInt("requestDenyCount", 2))
                {
                    if (!PlatformAPIs.isNotificationsPermissionGiven())
                    {
                        // Buttons are NO then YES, so index 1 means the user agreed.
                        DialogM.Show("info", Localization.Translate("Notifications"), Localization.Translate("NotifPermissionPromt"),
                                     new string[2] { Localization.Translate("NO"), Localization.Translate("YES") }, true, false, false);
                        DialogM.SubscribeToButtonClick((idx) =>
                        {
                            if (idx == 1)
                            {
                                // If the system grants permission in developer mode, a test
                                // notification is scheduled seven seconds ahead. If the system
                                // refuses, the count goes up by 2, so with the default limit of 2
                                // a single refusal from 0 stops further prompts.
                                CyvibexController.mainScript.RequestNotificationInitAndPermission((s) =>
                                {
                                    if (s)
                                    {
                                        if (Settings.DeveloperMode)
                                        {
                                            Dbg.LogShowOnScreen("Set test Notification via = 7 sec");
                                            var title = "Dev. Test: Long message text";
                                            PlatformAPIs.ScheduleNotification(title, DateTime.Now.AddSeconds(7));
                                        }
                                    }
                                    else
                                    {
                                        Dbg.LogShowOnScreen("Request Notification Permission = FALSE");
                                        requestDenyCount += 2;
                                        SetNotifyRequestDenyCount(requestDenyCount);
                                    }
                                });
                            }
                            else
                            {
                                // Answering NO adds 1, so with the default limit the prompt
                                // appears at most twice.
                                SetNotifyRequestDenyCount(++requestDenyCount);
                            }
                            DialogM.UnSubscribeToButtonClick();
                        });
                    }
                    else
                    {
                        // Permission already given: notifications are initialised without a
                        // callback.
                        CyvibexController.mainScript.RequestNotificationInitAndPermission(null);
                    }
                }
            }
        }
        static void SetNotifyRequestDenyCount(int count)
        {
            PlayerPrefs.SetInt("requestDenyCount", count);
        }
        /// <summary>
        /// Lets other code set the deny count back to zero so the notification prompt can appear
        /// again.
        /// </summary>
        public static void ResetNotifyRequestDenyCount()
        {
            SetNotifyRequestDenyCount(0);
        }
        /// <summary>
        /// Resets the flavor frame to -1 before the scene object is destroyed.
        /// </summary>
        void DestroyInstance()
        {
            CyvibexController.SetFlavorFrame(-1);
            Destroy(gameObject);
        }

        /// <summary>
        /// Drives the hidden gestures. On each press it ray-casts from the main camera and acts on
        /// the name of the collider hit. After that it checks the long-press and tap-timeout
        /// timers, then handles the release.
        /// </summary>
        private void Update()
        {
            if (Input.GetMouseButtonDown(0))
            {
                RaycastHit hitInfo;
                if (Physics.Raycast(CyvibexController.mainCamera.ScreenPointToRay(InputS.mousePosition), out hitInfo, CyvibexController.RayDistance))
                {
                    if (hitInfo.collider.name == HomeButton.name)
                    {
                        Dbg.LogDebug("numberMusicClick = " + numberMusicClick);
                        // The Home press arms a long click only when a label has exactly three
                        // taps. Music is checked first; clearing clickedMusic or clickedSound
                        // stops the tap timeout from resetting the count while the Home button is
                        // held.
                        if (numberMusicClick == 3)
                        {
                            timestamp = timestampS = Time.time;
                            clickedHome = true;
                            clickedMusic = false;
                            clickTimeout = 1;
                        }
                        else if (numberSoundClick == 3)
                        {
                            timestamp = timestampS = Time.time;
                            clickedHome = true;
                            clickedSound = false;
                            clickTimeout = 1;
                        }
                    }
                    else if (hitInfo.collider.name == "MusicLabel")
                    {
                        // Each tap restarts the timeout for this label and clears the sound
                        // sequence flag. Taps spaced no more than clickTimeout apart keep
                        // counting, for example taps at 0, 0.4 and 0.8 seconds with the 0.5 second
                        // start value. The third tap enlarges the label and allows 2 seconds to
                        // reach the Home button.
                        timestamp1 = Time.time;
                        clickedMusic = true;
                        clickedSound = false;
                        numberMusicClick++;
                        if (numberMusicClick == 3)
                        {
                            clickTimeout = 2;
                            scaleMusicLabel(true);
                        }
                    }
                    else if (hitInfo.collider.name == "SoundLabel")
                    {
                        timestamp2 = Time.time;
                        clickedSound = true;
                        clickedMusic = false;
                        numberSoundClick++;
                        if (numberSoundClick == 3)
                        {
                            clickTimeout = 2;
                            scaleSoundLabel(true);
                        }
                    }
                    else if (hitInfo.collider.name == "TeacherModeLabel")
                    {
                        // Tapping the teacher mode label flips the toggle, as tapping the toggle
                        // does.
                        if (teacherModeToggle.State == ToggleS.States.Off)
                            teacherModeToggle.SetState(ToggleS.States.On);
                        else
                            teacherModeToggle.SetState(ToggleS.States.Off);
                    }
                    else
                    {
                        // A hit on any other collider ends both tap sequences. The labels go back
                        // to normal size unless a Home press is in progress.
                        numberMusicClick = 0;
                        numberSoundClick = 0;
                        clickTimeout = 1;
                        if (!clickedHome)
                        {
                            scaleMusicLabel(false);
                            scaleSoundLabel(false);
                        }
                        // Tapping the title shows the app version and build number under it. The
                        // text object is created on the first tap and moved back under the title
                        // on every tap.
                        if (hitInfo.collider.name == title.gameObj.name)
                        {
                            if (versTextM == null)
                            {
                                versTextM = UTextCreate.CreateUiTextGO(gameObject, "titleText");
                                versTextM.color = title.color;
                                versTextM.TextContainerSize = new Vector2(title.TextContainerSize.x, CyvibexController.padding * 2);
                                versTextM.FontSize(15, 4);
                            }
                            versTextM.text = "v." + Settings.AppVersion + "(" + Settings.BUILD_VERSION + ")";
                            var locPosY = title.transf.localPosition.y -
                                 title.TextContainerSize.y / 2 - versTextM.TextContainerSize.y / 2;
                            versTextM.transf.localPosition = new Vector3(0, locPosY, -1);
                        }
                    }
                }
            }

            // Home held longer than pressTimeout with a tap count still set fires the long-click
            // action. If both counts are set, music wins. bLongClick makes the Home click that
            // follows do nothing. The early return skips the timeout and release checks for this
            // frame.
            if (clickedHome && Time.time - timestamp > pressTimeout)
            {
                if (numberMusicClick > 0)
                {
                    clickedHome = false;
                    LongClickOnMusic();
                    bLongClick = true;
                    scaleMusicLabel(false);
                    numberMusicClick = 0;
                    return;
                }
                else if (numberSoundClick > 0)
                {
                    clickedHome = false;
                    LongClickOnSound();
                    bLongClick = true;
                    scaleSoundLabel(false);
                    return;
                }
            }

            // Ends a tap sequence whose last tap is older than clickTimeout. Only one sequence is
            // checked per frame, and the frame returns early.
            if (clickedMusic && Time.time - timestamp1 > clickTimeout)
            {
                clickedMusic = false;
                numberMusicClick = 0;
                scaleMusicLabel(false);
                return;
            }
            else if (clickedSound && Time.time - timestamp2 > clickTimeout)
            {
                clickedSound = false;
                numberSoundClick = 0;
                scaleSoundLabel(false);
                return;
            }

            // Releasing before the long press fires cancels it and restores both label sizes.
            if (Input.GetMouseButtonUp(0))
            {
                if (clickedHome)
                {
                    scaleMusicLabel(false);
                    scaleSoundLabel(false);
                    numberMusicClick = 0;
                }
                clickedHome = false;
            }
        }



        /// <summary>
        /// Sets the sound button's on or off look from soundOn; InitScene and the sound click
        /// handler both call it after changing that state.
        /// </summary>
        void UpdateButtons()
        {
            if (soundOn)
            {
                soundBtn.SetButtonOn();
            }
            else
            {
                soundBtn.SetButtonOff();
            }
        }
    }
}
