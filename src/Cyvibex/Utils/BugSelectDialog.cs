/*
 * Shows a modal bug-report panel over the current lesson in two stages. CreateObj builds one
 * instance, and CreateScr1 lays out a title, a list button, a free-text report button and Cancel.
 * Pressing the list button makes CreateScr2 remove the title and that button, grow the panel and
 * add one button per entry in BugReportKeys, while the reused report, Cancel and close buttons
 * move down. Every exit goes through DestroyInstance, which removes the static overlay and clears
 * the static instance so the next CreateObj builds a fresh panel. The close and report-sent
 * callbacks are set through SubscribeOnClose and SubscribeOnReportSent.
 */
using UnityEngine;
using DG.Tweening;
using System.Collections.Generic;

using System;
using Cyvibex.Common;
using Cyvibex.Handlers;
using Cyvibex.L10n;
using Cyvibex.TaskScripts;
using Cyvibex.TaskScripts.Common;

namespace Cyvibex.Utils
{
    public class BugSelectDialog : CyvibexController
    {
        /// <summary>
        /// Localization keys for the second-stage buttons. Their count sets how tall CreateScr2
        /// makes the panel, and each key is also assigned as its button's name.
        /// </summary>
        private static List<string> BugReportKeys = new List<string> { "bug_text_incorrect", "bug_audio_not_correct",
            "bug_audio_missing", "bug_hints_wrong", "bug_bad_image", "bug_impossible_complete" };
        private static string SomethingElseKey = "bug_something_else";

        private SunSprite _bugReportPanel;

        static SunSprite _overlay;

        public static BugSelectDialog Instance { get { return instance; } }

        static BugSelectDialog instance = null;
        /// <summary>
        /// Static, so it survives across dialog instances. It holds the click value of the last
        /// sent report joined with its task id, so pressing the same bug button again for the same
        /// task shows a message instead of sending again.
        /// </summary>
        static string _prevButtonKey = String.Empty;

        /// <summary>
        /// Does nothing while a live instance exists. The height fits the first stage: title, the
        /// list button, the report button one btnStep below it and Cancel one cancelBtnStep lower.
        /// With padding of 10 that is 30 + 110 + 18.75 + 55.5 + 64.25 + 27.5 + 20 = 326.
        /// </summary>
        public static void CreateObj(Lesson l)
        {
            if (instance == null || instance.gameObject == null)
            {
                SunSprite spriteGUI = SunSprite.CreateSpriteFromAtlas("BugRepPanel", null, new Vector2(btnWidth, 
                    topPadding + titleHeight + btnSize.y * 0.5f + btnStep + cancelBtnStep + cancelBtnSize.y * 0.5f + bottomPadding), "ButtonIconsAtlas", "panelCircle", 
                    false, false, imageWidthAdaptation: TaskUtils.Anchor.MiddleCenter);

                instance = spriteGUI.gameObject.AddComponent<BugSelectDialog>();
                instance._bugReportPanel = spriteGUI;
                instance.lesson = l;
                instance.CreateScr1();
            }
        }

        /// <summary>
        /// These statics are initialized in declaration order, and later ones read earlier ones.
        /// btnSize must stay above btnStep, cancelBtnStep and btnWidth, or those would read zero.
        /// Button width is the smaller of 83% of screen width and 44.8% of screen height.
        /// </summary>
        static Vector2 btnSize = new Vector2(Mathf.Min(0.83f * ScreenWidth, ScreenHeight * 0.448f), padding * 3.75f);
        static Vector2 cancelBtnSize = new Vector2(Mathf.Min(0.83f * ScreenWidth, ScreenHeight * 0.448f), padding * 5.5f);
        static float btnsSpasing = padding * 1.8f;
        static float btnStep = btnSize.y + btnsSpasing;
        /// <summary>
        /// Center-to-center distance from a regular button to the taller Cancel button: half of
        /// each height plus the spacing.
        /// </summary>
        static float cancelBtnStep = btnSize.y * 0.5f + cancelBtnSize.y * 0.5f + btnsSpasing;
        static float btnWidth = btnSize.x + 3f * padding;
        static float topPadding = padding * 3f;
        static float bottomPadding = padding * 2f;
        static float titleHeight = padding * 11f;

        Transform panelTrf;

        ButtonS_UI selFromLstBtn;
        ButtonS_UI someElseBtn;
        ButtonS_UI cancelBtn;
        ButtonS_UI closeBtn;

        ISunText titleTextM;

        Lesson lesson;
        TaskScript t;

        Action onClose;
        Action onReportSent;

        void CreateScr1()
        {
            // Pauses the running task, if any, while the dialog is shown; t is also read later for
            // the task id attached to a report.
            t = lesson?.CurrentTaskScript;
            if (t != null)
                t.SetPause(true);

            panelTrf = transform;
            panelTrf.position = new Vector3(0f, 0f, inputDialogPosZ);

            // Vertical center of the first button, measured from the panel center: top edge, minus
            // padding, the title and half a button. With padding of 10 and height 326 this gives
            // 163 - 30 - 110 - 18.75 = 4.25.
            float shiftStep = _bugReportPanel.Size.y * 0.5f - topPadding - titleHeight - btnSize.y * 0.5f;

            List<ButtonS_UI> buttonsList = new List<ButtonS_UI>();
            // Starts high so the first button's font size replaces it. The smallest size found
            // among the buttons is then applied to all of them so their labels match.
            int textFontSize = 1000;

            titleTextM = UTextCreate.CreateUiTextGO(panelTrf.gameObject, "TitleText");
            titleTextM.Init(new Vector2(_bugReportPanel.Size.x *0.85f, titleHeight), 10f, 40f, ColorUtils.cyvibexColors[CyvibexColors.Brown],
                Localization.Translate("BugReportTitle"), TextAnchor.MiddleCenter, Vector2.one * 0.5f);
            titleTextM.SetShadow(ColorUtils.cyvibexColors[CyvibexColors.White], default(Vector2));
            // The title sits centered in its band below the top padding, raised by one button
            // spacing.
            titleTextM.transf.localPosition = new Vector3(0f, _bugReportPanel.Size.y * 0.5f - topPadding - titleHeight * 0.5f +  btnsSpasing, -1f);

            //Select from list
            string name = "select_from_list";
            selFromLstBtn = ButtonS_UI.CreateButtonS(panelTrf, new Vector3(0f, shiftStep, -1f),
                ButtonTypes.NoIcon, btnSize, ButtonColors.Blue, Localization.Translate(name));
            selFromLstBtn.name = name;

            // Switches this same panel to the second stage rather than opening a new dialog.
            selFromLstBtn.SubscribeOnButtonClick(s => CreateScr2());
            buttonsList.Add(selFromLstBtn);

            if (selFromLstBtn.ButtonTextObj.fontSize < textFontSize)
            {
                textFontSize = (int)selFromLstBtn.ButtonTextObj.fontSize;
            }

            //Send report about specific screen or task
            shiftStep -= btnStep;
            name = SomethingElseKey;
            someElseBtn = ButtonS_UI.CreateButtonS(panelTrf, new Vector3(0f, shiftStep, -1f),
                    ButtonTypes.NoIcon, btnSize, ButtonColors.Blue, Localization.Translate(name));
            someElseBtn.name = name;
            someElseBtn.SubscribeOnButtonClick(s =>
            {
                // A report dialog opens only when no CustomDialog is currently shown; the bug
                // panel closes either way.
                if (!CustomDialog.isInstance)
                {
                    // Copies the current report-sent delegate into a local so the report dialog's
                    // OK handler keeps it after DestroyInstance below removes this component.
                    Action onOk = onReportSent;
                    ReportDialog reportDialog = ReportDialog.Instance.CreateObj(null,
                        new Vector2(ScreenWidth * 0.9f, ScreenHeight * 0.45f),
                        new Vector3(0,0, inputDialogPosZ), Localization.Translate("TaskBugTitle"), Localization.Translate("Send"), Localization.Translate("Cancel"), "BugReport");

                    reportDialog.InputDummyText = Localization.Translate("TaskBugDummyText");

                    reportDialog.SubscribeToOkButtonClick(() => onOk?.Invoke());
                }

                DestroyInstance();
            });
            
            buttonsList.Add(someElseBtn);

            if (someElseBtn.ButtonTextObj.fontSize < textFontSize)
            {
                textFontSize = (int)someElseBtn.ButtonTextObj.fontSize;
            }

            //Cancel button
            shiftStep -= cancelBtnStep;
            cancelBtn = ButtonS_UI.CreateButtonS(panelTrf, new Vector3(0f, shiftStep, -1f),
                    ButtonTypes.NoIcon, cancelBtnSize, ButtonColors.Red, Localization.Translate("Cancel"));
            // Cancel and the corner close button behave the same way: they notify onClose, then
            // fade out and destroy.
            cancelBtn.SubscribeOnButtonClick(n =>
            {
                onClose?.Invoke();
                DestroyInstance();
            });
            buttonsList.Add(cancelBtn);

            if (cancelBtn.ButtonTextObj.fontSize < textFontSize)
            {
                textFontSize = (int)cancelBtn.ButtonTextObj.fontSize;
            }

            foreach (var btn in buttonsList)
            {
                btn.ButtonTextObj.FontSize(textFontSize);
            }


            // The close button sits near the top-right corner, 2 paddings in from the right edge
            // and half a padding below the top; CreateScr2 repeats this after resizing.
            closeBtn = ButtonS_UI.CreateButtonS(panelTrf, new Vector3(_bugReportPanel.Size.x / 2 - 2f * padding,
            _bugReportPanel.Size.y / 2 - padding / 2f, -1f),
            ButtonTypes.Close, ButtonColors.Red, "", 10);
            closeBtn.BorderColor = ColorUtils.cyvibexColors[CyvibexColors.ShadeWhite];
            closeBtn.SubscribeOnButtonClick(n =>
            {
                onClose?.Invoke();
                DestroyInstance();
            }
            );

            // The panel grows from near zero to full scale over 0.3 seconds while the overlay
            // fades in behind it.
            panelTrf.localScale = nearZeroVector;
            panelTrf.DOScale(1f, 0.3f);

            // Kept in a static so DestroyInstance can remove it.
            _overlay = TaskUtils.OverlayFadeIn(panelTrf);
        }

        void CreateScr2()
        {
            // Only the list button and the title are destroyed; the report, Cancel and close
            // buttons are kept and moved below.
            Destroy(selFromLstBtn.gameObject);
            Destroy(titleTextM.gameObj);
            // The new height fits one btnStep per bug key plus the report button and Cancel. With
            // six keys and padding of 10 it is 30 + 18.75 + 333 + 64.25 + 27.5 + 20 = 493.5.
            _bugReportPanel.Size = new Vector2(btnWidth, topPadding + btnSize.y * 0.5f + BugReportKeys.Count * 
                btnStep +  cancelBtnStep + cancelBtnSize.y * 0.5f + bottomPadding);
            panelTrf.position = new Vector3(0f, 0f, inputDialogPosZ);

            // Center of the first bug button: half the new height, minus half a button, minus 2.8
            // paddings. Each later button is one btnStep lower, so after the loop shiftStep is
            // where the report button goes.
            float shiftStep = _bugReportPanel.Size.y / 2f - btnSize.y / 2f - 2.8f * padding;

            List<ButtonS_UI> buttonsList = new List<ButtonS_UI>();
            int textFontSize = 1000;

            foreach (string bugKey in BugReportKeys)
            {
                ButtonS_UI bugButton = ButtonS_UI.CreateButtonS(panelTrf, new Vector3(0f, shiftStep, -1f),
                                    ButtonTypes.NoIcon, btnSize, ButtonColors.Blue, Localization.Translate(bugKey));
                bugButton.name = bugKey;
                bugButton.SubscribeOnButtonClick(s =>
                {
                    // The callback runs and the dialog is destroyed, with its overlay removed at
                    // once, before the duplicate check, so both happen even when the report turns
                    // out to be a repeat.
                    onReportSent?.Invoke();

                    DestroyInstance(true);
                    
                    // -1 when no task script was found at creation.
                    int currTaskId = t != null ? t.CurrentTask.taskId : -1;

                    // Compared with the static key of the last sent report. Only the last key is
                    // kept, so buttons A, B, A on one task send three reports, but A, A sends one
                    // and then shows FeedbackAlreadySent.
                    if (s + currTaskId.ToString() != _prevButtonKey)
                    {
                        // The lesson number is -1 when there is no lesson.
                        Feedback.Instance.SendFeedback("BugReport\n" + s,
                            lesson != null ? lesson.number : -1, currTaskId);
                        _prevButtonKey = s + currTaskId.ToString();
                    }
                    else
                    {
                        MessageBox.Show(Localization.Translate("FeedbackAlreadySent"));
                    }
                });
                buttonsList.Add(bugButton);

                if (bugButton.ButtonTextObj.fontSize < textFontSize)
                {
                    textFontSize = (int)bugButton.ButtonTextObj.fontSize;
                }

                
                shiftStep -= btnStep;
            }

            //Send report about specific screen or task
            someElseBtn.transform.localPosition = new Vector3(0f, shiftStep, -1f);
            
            // The reused report button joins the font-size pass so its label matches the new bug
            // buttons.
            buttonsList.Add(someElseBtn);

            if (someElseBtn.ButtonTextObj.fontSize < textFontSize)
            {
                textFontSize = (int)someElseBtn.ButtonTextObj.fontSize;
            }

            //Cancel button
            shiftStep -= cancelBtnStep;
            // Cancel keeps its one cancelBtnStep gap below the report button, as in the first
            // stage.
            cancelBtn.transform.localPosition = new Vector3(0f, shiftStep, -1f);

            buttonsList.Add(cancelBtn);

            if (cancelBtn.ButtonTextObj.fontSize < textFontSize)
            {
                textFontSize = (int)cancelBtn.ButtonTextObj.fontSize;
            }

            foreach (var btn in buttonsList)
            {
                btn.ButtonTextObj.FontSize(textFontSize);
            }

            // Recomputed because the panel's half-size changed.
            closeBtn.transform.localPosition = new Vector3(_bugReportPanel.Size.x / 2 - 2f * padding,
                _bugReportPanel.Size.y / 2 - padding / 2f, -1f);
        }

        /// <summary>
        /// Each call replaces the earlier callback rather than adding to it.
        /// </summary>
        public void SubscribeOnClose(Action action) { onClose = action; }

        public void SubscribeOnReportSent(Action action) { onReportSent = action; }

        /// <summary>
        /// With immediately set, the overlay is destroyed at once instead of faded; the bug buttons
        /// use this. Either way the panel is destroyed and instance is cleared so CreateObj can
        /// build a new one.
        /// </summary>
        private void DestroyInstance(bool immediately = false)
        {
            if (immediately)
                Destroy(_overlay.gameObject);
            else
                TaskUtils.OverlayFadeOut(_overlay);

            Destroy(gameObject);
            instance = null;
        }
    }
}
