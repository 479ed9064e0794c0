/*
 * Manages freeing disk space taken by downloaded lesson assets. CheckIfNeedAskClearAssets decides
 * whether to offer a cleanup through a yes/no dialog, and does so at most once, as recorded in
 * PlayerPrefs. A yes creates a ClearAssets object and opens ShowClearCacheDialog. That dialog
 * slides in and runs a coroutine that measures lesson asset sizes, then shows a button that clears
 * all lessons and a toggle for automatic cleanup. The toggle's state is stored as the
 * clear_cache_auto setting when the dialog closes, and CheckIfNeedClearLessonAssets reads that
 * setting to remove old lesson assets silently when free space is low.
 */
using UnityEngine.UI;
using DG.Tweening;
using Cyvibex.IO;
using UnityEngine;
using Cyvibex.Common;
using Cyvibex.L10n;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Handlers;

namespace Cyvibex.Utils
{
    public class ClearAssets : CyvibexController
    {
        /// <summary>
        /// Each call adds a new GameObject under pTrfm carrying this component; the dialog's close
        /// button later destroys only the panel child, not this object.
        /// </summary>
        public static ClearAssets CreateInstance(Transform pTrfm)
        {
            GameObject gObj = new GameObject("ClearAssets");
            gObj.transform.SetParent(pTrfm);

            return gObj.AddComponent<ClearAssets>();
        }

        public void ShowClearCacheDialog()
        {
            // Marks the prompt as already answered, so CheckIfNeedAskClearAssets will not offer
            // cleanup again once this dialog has been opened by any route.
            PlayerPrefs.SetInt("ask_about_clear_assets", 1);
            // Both sizes stay 0 until the size coroutine reports, so the clear button is first
            // created with a zero-megabyte caption while it is still hidden.
            long totalLessonsSize = 0, completedLessonsSize = 0;
            // Holds whichever coroutine was started last, size measurement or clearing, so the
            // close button can stop it.
            Coroutine progressCor = null;
            bool isAuto = Cyvibex.Common.Settings.HasFlag("clear_cache_auto");

            string offload = Cyvibex.L10n.Localization.Translate("Clear") + " ";
            Vector2 panelSize = new Vector2(0.9f * ScreenWidth, 0.8f * ScreenHeight);

            // Starts the panel above the top edge, half its height past ScreenHeight; the overlay
            // below is placed one unit farther in z than the panel.
            Vector3 hiddenPos = new Vector3(0f, ScreenHeight + panelSize.y / 2, dialogPosZ + 10);
            Vector2 btnSize = new Vector2(0.65f * panelSize.x, 48f);

            ButtonS_UI btnAll = null;

            SunSprite panel = SunSprite.CreateSpriteFromAtlas("CleanAssets Dialog", transform, panelSize, "ButtonIconsAtlas", "panelCircle",
                false, false, 0.5f, 1f, TaskUtils.Anchor.UpperCenter, false);
            panel.transform.localPosition = hiddenPos;

            SunSprite overlay = TaskUtils.OverlayFadeIn(transform, hiddenPos.z + 1, 0.4f, 0.5f);

            // A separate Canvas with overrideSorting lets the panel's UI children sort on their
            // own rather than with the parent canvas.
            panel.gameObject.AddComponent<Canvas>().overrideSorting = true;


            // offsetY is a top-down layout cursor in panel-local units: each element is placed
            // just below it, then the cursor drops by the element height plus spacing, and the
            // final value becomes the panel height.
            float offsetY = -2 * padding;

            ISunText titleText = UTextCreate.CreateUiTextGO(panel.gameObject, "Title");

            titleText.TextContainerSize = new Vector2(0.8f * panelSize.x, 60f);
            titleText.color = ColorUtils.cyvibexColors[CyvibexColors.TextDefault];
            titleText.FontSize(50, 35);
            titleText.text = Localization.Translate("ClearDiskTitle");
            titleText.transf.localPosition = new Vector3(0f, offsetY - titleText.TextContainerSize.y / 2, -1f);
            offsetY -= titleText.preferredHeight + padding*0.5f;

            ISunText note1Text = UTextCreate.CreateUiTextGO(panel.gameObject, "commonNote");
            note1Text.TextContainerSize = new Vector2(0.8f * panelSize.x, 40f);
            note1Text.color = ColorUtils.cyvibexColors[CyvibexColors.TextDefault];
            note1Text.FontSize(24);
            note1Text.text = Localization.Translate("ClearDiskNote");
            // The container is resized to the measured preferredHeight after the text is set, so
            // the note gets as many lines as the translation needs before it is positioned.
            note1Text.TextContainerSize = new Vector2(0.8f * panelSize.x, note1Text.preferredHeight);
            note1Text.transf.localPosition = new Vector3(0f, offsetY - note1Text.preferredHeight / 2, -1f);

            offsetY -= note1Text.preferredHeight + 4 * padding;

            ISunText note3Text = UTextCreate.CreateUiTextGO(panel.gameObject, "note3");

            note3Text.TextContainerSize = new Vector2(0.8f * panelSize.x, 40f);
            note3Text.color = ColorUtils.cyvibexColors[CyvibexColors.TextDefault];
            note3Text.FontSize(24);
            note3Text.text = Localization.Translate("WantToClearQuestion");
            note3Text.transf.localPosition = new Vector3(0f, offsetY - note3Text.preferredHeight / 2, -1f);
            // The question and the toggle stay hidden, inactive or at near-zero scale, until the
            // size measurement finishes.
            note3Text.gameObj.SetActive(false);

            offsetY -= note3Text.preferredHeight + 30f;

            ToggleS tog = ToggleS.Create(panel.transform, new Vector3(0, offsetY, -1), default(Vector2), isAuto ? ToggleS.States.On : ToggleS.States.Off);
            tog.DefineColors(ColorUtils.cyvibexColors[CyvibexColors.ColdBrown], ColorUtils.cyvibexColors[CyvibexColors.Blue]);
            tog.transform.localScale = nearZeroVector;

            // Recolors the question to show whether automatic cleanup is on; the choice itself is
            // persisted only by the close button.
            tog.SubscribeOnToggling(() =>
            {
                note3Text.color = ColorUtils.cyvibexColors[(tog.State == ToggleS.States.On) ? CyvibexColors.Blue : CyvibexColors.TextDisabled];
            });

            offsetY -= (tog.Size.y + 2 * padding);

            ISunText note4Text = UTextCreate.CreateUiTextGO(panel.gameObject, "note1");
            note4Text.TextContainerSize = new Vector2(0.8f * panelSize.x, 40f);
            note4Text.color = ColorUtils.cyvibexColors[CyvibexColors.TextDefault];
            note4Text.FontSize(24);
            note4Text.text = Localization.Translate("ClearAllLessons");
            note4Text.TextContainerSize = new Vector2(0.8f * panelSize.x, note4Text.preferredHeight);
            note4Text.transf.localPosition = new Vector3(0f, offsetY - note4Text.preferredHeight / 2, -1f);
            note4Text.gameObj.SetActive(false);
            offsetY -= note4Text.preferredHeight + padding;

            btnAll = ButtonS_UI.CreateButtonS(panel.transform, new Vector3(0, offsetY - btnSize.y / 2, -1f), ButtonTypes.NoIcon,
                                                    btnSize, ButtonColors.Red, offload + ConvertToMB(totalLessonsSize));
            btnAll.transform.localScale = nearZeroVector;
            btnAll.Id = 0;
            // Clearing runs as a coroutine. Both callbacks re-read totals from the lesson size
            // dictionary: the progress one refreshes the caption as lessons are removed, and the
            // completion one also disables the button when nothing is left.
            btnAll.SubscribeOnButtonClick((n) =>
            {
                progressCor = StartCoroutine(Lesson.ClearAllLessonsAssetsIE(
                    (p) =>
                    { totalLessonsSize = Lesson.GetAllLessonsSizeFromDict(); completedLessonsSize = Lesson.GetAllLessonsSizeFromDict(true);

                        btnAll.ButtonCaptionText = offload + ConvertToMB(totalLessonsSize);
                    },
                    (t) =>
                    {
                        totalLessonsSize = Lesson.GetAllLessonsSizeFromDict(); completedLessonsSize = Lesson.GetAllLessonsSizeFromDict(true);

                        btnAll.ButtonCaptionText = offload + ConvertToMB(totalLessonsSize);
                        btnAll.EnableButtonUI(totalLessonsSize > 0);
                    }
                ).GetEnumerator());
            });
            offsetY -= btnSize.y + 4 * padding;

            // The cursor's distance below the top is the content height, so the panel is resized
            // to fit; e.g. a cursor ending at -420 gives a height of 420. The progress bar
            // position and the slide-in target below rely on this new value.
            panelSize.y = -offsetY;

            var sr = panel.GetComponent<SunSprite>();
            sr.Size = new Vector2(sr.Size.x, panelSize.y);

            // Placed at the top-right corner, padding in from the right edge, and kept at
            // near-zero scale until the slide-in finishes.
            ButtonS_UI closeBtn = ButtonS_UI.CreateButtonS(panel.transform, new Vector3(panelSize.x / 2 - padding, -padding, -1), ButtonTypes.Close,
                                                ButtonColors.Blue);
            closeBtn.transform.localScale = nearZeroVector;
            closeBtn.SubscribeOnButtonClick((n) =>
            {
                // Stops the running measurement or clearing so its callbacks do not touch the
                // panel destroyed below.
                if (progressCor != null)
                    StopCoroutine(progressCor);

                Cyvibex.Common.Settings.SetFlag("clear_cache_auto", tog.State == ToggleS.States.On);

                panel.transform.DOLocalMoveY(hiddenPos.y, 0.3f).OnComplete(() =>
                {
                    Destroy(panel.gameObject);
                });
                TaskUtils.OverlayFadeOut(overlay);
            });

            //CalcSizes
            ProgressIndicator progress = ProgressIndicator.CreateNewObj(panel.transform, new Vector2(0.8f * panelSize.x, 25),
                                                        new Vector3(0f, -panelSize.y / 2, -5), ColorUtils.cyvibexColors[CyvibexColors.ProgressIndicator], ColorUtils.cyvibexColors[CyvibexColors.ProgressBack]);

            // The progress bar sits at the vertical middle of the resized panel, and this wait
            // message is placed just above it; both matter only during measurement.
            ISunText waitText = UTextCreate.CreateUiTextGO(panel.gameObject, "waitText");

            waitText.TextContainerSize = new Vector2(0.8f * panelSize.x, 40f);
            waitText.alignment = TextAnchor.UpperCenter;
            waitText.color = ColorUtils.cyvibexColors[CyvibexColors.TextDefault];
            waitText.FontSize(27, 22);
            waitText.text = Localization.Translate("CalcDataSize");
            waitText.transf.localPosition = new Vector3(0f, progress.transform.localPosition.y + waitText.preferredHeight + padding, -1f);

            // With the upper-centre anchor, moving to panelSize.y/2 centres the panel vertically.
            // Measurement starts only after this slide ends.
            panel.transform.DOLocalMoveY(panelSize.y / 2, 0.3f).OnComplete(() =>
            {
                closeBtn.transform.DOScale(Vector3.one, 0.3f);

                progressCor = StartCoroutine(Lesson.GetLessonsAssetsSizesIE(
                    (p) =>
                    {
                        // p is treated as a fraction and scaled to a percentage; the null check
                        // covers a bar that has already been destroyed.
                        if (progress != null)
                            progress.SetProgress(p * 100, true);
                    },
                    (t, c) =>
                    {
                        // t and c are the total and completed-lesson byte counts. The bar is
                        // shrunk away and the results UI is revealed, with the clear button
                        // disabled when there is nothing to remove.
                        progress.transform.localScale = nearZeroVector;

                        totalLessonsSize = t; completedLessonsSize = c;

                        waitText.gameObj.SetActive(false);
                        note4Text.gameObj.SetActive(true);

                        btnAll.ButtonCaptionText = offload + " " + ConvertToMB(totalLessonsSize);
                        btnAll.transform.localScale = Vector3.one;
                        btnAll.EnableButtonUI(totalLessonsSize > 0);

                        note3Text.gameObj.SetActive(true);
                        tog.transform.localScale = Vector3.one;
                    }
                ).GetEnumerator());
            });
        }

        /// <summary>
        /// Divides bytes by 1048576 (2^20) and formats one decimal in invariant culture, so the
        /// separator is always a dot; e.g. 3670016 bytes gives 3.5 followed by the translated unit.
        /// </summary>
        private static string ConvertToMB(float size) => (size / 1048576f).ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + " " + Localization.Translate("Megabyte"); //size in MB

        /// <summary>
        /// Runs without UI. It acts only when automatic cleanup is enabled, free space is known and
        /// free megabytes are below freeSpaceTreshold, using integer division so 99.9 MB counts as
        /// 99. The assets of each lesson returned by GetOldLessons for ageTreshold hours are then
        /// cleared one by one.
        /// </summary>
        public static void CheckIfNeedClearLessonAssets(float freeSpaceTreshold = 100f, float ageTreshold = 24f)    //age in hours; size in MB
        {
            long freeSpace = Storage.FreeSpace;

            if (Cyvibex.Common.Settings.HasFlag("clear_cache_auto") && (freeSpace != Storage.NO_INFORMATION_AVAILABLE) && ((freeSpace / 1048576L) < freeSpaceTreshold))
            {
                int[] lessonsNumbers = Lesson.GetOldLessons(ageTreshold, Lesson.currentNumber, true);
                foreach (int number in lessonsNumbers)
                    Lesson.ClearLessonAssets(number);

                // Short-circuit evaluation means RemoveOldMediaFiles runs only when no lesson was
                // cleared; the size dictionary is saved whenever either step removed something.
                if (lessonsNumbers.Length > 0 || (Lesson.RemoveOldMediaFiles(ageTreshold) > 0))
                    Lesson.SaveLessonsSizesDict();
            }
        }

        /// <summary>
        /// The prompt is skipped when free space is unknown or ask_about_clear_assets is already
        /// set, and the flag is set as soon as the prompt is shown, whatever the answer.
        /// </summary>
        public static void CheckIfNeedAskClearAssets()
        {
            if (Storage.FreeSpace != Storage.NO_INFORMATION_AVAILABLE)
            {
                if (PlayerPrefs.GetInt("ask_about_clear_assets", 0) == 0)
                {
                    int nn = Lesson.DownloadedCount;
                    // Bytes divided by 1073741824 (2^30) gives gigabytes.
                    float freeSpaceInGB = Storage.FreeSpace / 1073741824f;

                    // Any clause suffices, and less free space needs fewer downloaded lessons;
                    // e.g. 0.4 GB free with 12 lessons matches the second clause. A count above
                    // the dwnldedLsnCntForAskClrAssets feature value (default 50), or more than
                    // five lessons after 14 days since install, triggers the prompt whatever the
                    // free space.
                    if ( (freeSpaceInGB < 1f && nn > 20) ||
                         (freeSpaceInGB < 0.5f && nn > 10) ||
                         (freeSpaceInGB < 0.12f && nn > 5) ||
                         (nn > Features.GetInt("dwnldedLsnCntForAskClrAssets", 50) || (Main.DaysSinceInstall() > 14 && nn > 5))
                        )
                    {
                        // The literal 10 in the translated message is replaced by the real count,
                        // and each ~ becomes a blank line.
                        DialogM.Show("info", Localization.Translate("ClearDiskTitle"), Localization.Translate("DownloadedMoreThan").Replace("10", nn.ToString()).Replace("~", "\n\n"), new string[] { Localization.Translate("YES"), Localization.Translate("NO") }, true, false);
                        DialogM.SubscribeToButtonClick((n) =>
                        {
                            // Index 0 is YES, which opens the full dialog under objectsTrf; the
                            // handler unsubscribes itself after any click so it does not fire for
                            // later dialogs.
                            if (n == 0)
                            {
                                CreateInstance(objectsTrf).ShowClearCacheDialog();
                            }

                            DialogM.UnSubscribeToButtonClick();
                        });
                        PlayerPrefs.SetInt("ask_about_clear_assets", 1);
                    }
                }
            }
        }
    }
}
