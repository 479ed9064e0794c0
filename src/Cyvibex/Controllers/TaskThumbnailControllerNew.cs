/*
 * Concrete thumbnail that adds a replay/lock button and, for tasks worth points, a star badge
 * showing the points, then maps each status to sprites, colours and the button's type.
 * SetExtenObjs creates these objects while the base class is initialising, before the background
 * and title exist, and SetStatus restyles them whenever RefreshAllThumbnailsStatus runs. The badge
 * background always copies the frame colour, so both SetStatus and EffectOnCurrentSelect update it
 * after changing that colour.
 */
using DG.Tweening;
using Cyvibex.Controllers;
using Cyvibex.Handlers;
using Cyvibex.L10n;
using Cyvibex.Models.Results;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Utils;
using UnityEngine;


namespace Cyvibex.Controllers {
    public class TaskThumbnailControllerNew : TaskThumbnailControllerBase {
        protected SunSprite baseSprite;
        protected SunSprite scoreBack;
        protected SunSprite scoreStar;
        protected ISunText scoreVal;

        private ButtonS_UI statusBtnScript;

        protected override void SetActiveObjs(bool value) {
        }

        /// <summary>
        /// Result and first-screen thumbnails get no button. The badge depends on task, which only
        /// the task Initialize path assigns.
        /// </summary>
        protected override void SetExtenObjs() {
            baseSprite = GetComponent<SunSprite>();
            var bSize = baseSprite.Size;
            if (!isFirstScreenThumbnail && !isResultThumbnail) {
                // The button sits a padding in from the right edge and 5% of the height below the
                // top.
                var shift = new Vector3(bSize.x / 2 - padding, -bSize.y * 0.05f, -1);
                statusBtnScript = ButtonS_UI.CreateButtonS(baseSprite.transform, shift, CyvibexController.ButtonTypes.Replay, new Vector2(50, 50), CyvibexController.ButtonColors.Blue, "");
                statusBtnScript.SubscribeOnButtonClick(OnReplayClick);
                statusBtnScript.ButtonSprite.SetSprite("circleR40");
                statusBtnScript.ButtonColor = ColorUtils.cyvibexColors[CyvibexColors.ThumbBorder];
            }

            // Create response score thumbnail sprite (for scored task only)
            if (task != null && (task.points > 0)) {
                Vector2 dimCircle = new Vector2(50, 50);
                scoreBack = SunSprite.CreateSpriteFromCollection("IndBack", baseSprite.transform, dimCircle, "FrameCollection", "circleR40", false, false);
                scoreBack.Color = baseSprite.Color;
                // Places the 50-unit circle in the bottom-left corner; for a width of 300 and
                // padding of 20, x is (-300 + 70) / 2 = -115.
                scoreBack.transform.localPosition = new Vector3((-bSize.x + dimCircle.x + padding) / 2, -bSize.y + (dimCircle.y + padding) / 2, -0.1f);

                scoreStar = SunSprite.CreateSpriteFromCollection("IndStar", scoreBack.transform, dimCircle * 0.7f, "FrameCollection", "starIcon", false, false);
                scoreStar.Color = ColorUtils.cyvibexColors[CyvibexColors.TaskUncovered];
                scoreStar.transform.localPosition = new Vector3(-1, 1, -0.1f);

                scoreVal = UTextCreate.CreateUiTextGO(scoreStar.gameObject, "ScoreValue", true);
                scoreVal.alignment = TextAnchor.MiddleCenter;
                scoreVal.color = ColorUtils.cyvibexColors[CyvibexColors.TextDefault];
                scoreVal.FontSize(20);
                scoreVal.transf.localPosition = new Vector3(0, -2, -0.1f);
                scoreVal.transf.localEulerAngles = new Vector3(0, 0, 6.5f);
                scoreVal.text = task.points.ToString();
            }
        }

        /// <summary>
        /// Clicks on a Locked thumbnail are ignored; any other status opens the replay dialog for
        /// this task's index.
        /// </summary>
        private void OnReplayClick(string name) {
            if (currentStatus != DoneStatus.Locked) {
                _LessonNavigation.ShowReplayDialog(taskIdx);
            }
        }

        public override void SetColorEffect(Color color) {
            return;
        }

        public override void SetDarkenedEffect(bool enable) {
        }

        /// <summary>
        /// currentStatus is stored first so GetStatus and OnReplayClick see the new value even when
        /// the visual changes below are skipped.
        /// </summary>
        public override void SetStatus(DoneStatus doneStatus) {
            currentStatus = doneStatus;

            // The first-screen background keeps its own sprite, so only the other thumbnails
            // switch between the yellow Done sprite and the plain one.
            if (backGrdSpr != null && !isFirstScreenThumbnail) {
                if (doneStatus == DoneStatus.Done) {
                    backGrdSpr.SetSprite("thumbBackGrd_y2");
                    if (scoreStar != null) {
                        scoreStar.Color = ColorUtils.cyvibexColors[CyvibexColors.Yellow];
                    }
                    if (scoreVal != null)
                        scoreVal.color = ColorUtils.cyvibexColors[AppConfig.flavor == AppConfig.Flavor.ElriRa ? CyvibexColors.ThumbText : CyvibexColors.TextDefault];
                } else {
                    backGrdSpr.SetSprite("thumbBackGrd2");
                    if (scoreStar != null) {
                        scoreStar.Color = ColorUtils.cyvibexColors[CyvibexColors.TaskUncovered];
                    }
                    if (scoreVal != null)
                        scoreVal.color = baseSprite.Color;
                }
            }

            // Locked and Open both gray out the icon, but only Locked shows the button, as a gray
            // lock. Done shows it as a replay button, and Viewed and Open hide it.
            if (doneStatus == DoneStatus.Locked) {
                if (statusBtnScript != null) {
                    statusBtnScript.gameObject.SetActive(true);
                    statusBtnScript.FadeButtonColor(ButtonColors.Gray, 0.1f);
                    statusBtnScript.ButtonType = ButtonTypes.Lock2;
                }
                SetGrayScale(true);
            } else if (doneStatus == DoneStatus.Done) {
                if (statusBtnScript != null) {
                    statusBtnScript.gameObject.SetActive(true);
                    statusBtnScript.ButtonSprite.SetSprite("circleR40");
                    statusBtnScript.ButtonColor = ColorUtils.cyvibexColors[CyvibexColors.ThumbBorder];
                    statusBtnScript.ButtonType = ButtonTypes.Replay;
                }
                SetGrayScale(false);
            } else if (doneStatus == DoneStatus.Open) {
                if (statusBtnScript != null)
                    statusBtnScript.gameObject.SetActive(false);
                SetGrayScale(true);
            } else if (doneStatus == DoneStatus.Viewed) {
                if (statusBtnScript != null)
                    statusBtnScript.gameObject.SetActive(false);
                SetGrayScale(false);
            }
            if (scoreBack != null)
                scoreBack.Color = baseSprite.Color;
        }

        public override DoneStatus GetStatus() {
            return currentStatus;
        }

        public override void LockEffect() {
            if (statusBtnScript != null) {
                // Completes any running tween on the button first, so repeated taps do not stack
                // shakes.
                statusBtnScript.transform.DOComplete();
                statusBtnScript.transform.DOShakeRotation(0.4f, new Vector3(0, 0, 110), 60, 90);
            }
        }

        /// <summary>
        /// Switches the frame between the selected and normal border colours and keeps the badge
        /// background matching it.
        /// </summary>
        public override void EffectOnCurrentSelect(bool enable) {
            if (baseSprite != null) {
                baseSprite.Color = enable ? ColorUtils.cyvibexColors[CyvibexColors.ThumbSelectedBorder] : ColorUtils.cyvibexColors[CyvibexColors.ThumbBorder];
            }
            if (scoreBack != null)
                scoreBack.Color = baseSprite.Color;
        }
    }
}
