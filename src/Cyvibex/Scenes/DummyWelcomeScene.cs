/*
 * Welcome screen for the daily launch streak. It builds a tinted background, optional background
 * images, a panel with welcome and gift texts, and a row of seven day circles. Kid and gift-box
 * skeleton animations are fitted to the two work areas. Update plays the welcome voice after one
 * second, then the gift voice. It repeats a tap prompt every six seconds until the player taps the
 * box. The tap grants gems, unless the amount equals the last stored reward. It then flies the
 * number to the diamond panel, saves the result and closes the scene with a restart.
 */
using DG.Tweening;
using Spine;
using Spine.Unity;
using Cyvibex.Common;
using Cyvibex.Handlers;
using Cyvibex.Models.Results;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Utils;
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Cyvibex.Scenes
{
    public class DummyWelcomeScene : DummySystemScene
    {
        /// <summary>
        /// Streak day in the range 1 to 7, set in InitScene.
        /// </summary>
        private int daysInRow;

        /// <summary>
        /// Seconds since the last reset. It drives the first voice delay and the repeating tap
        /// prompt.
        /// </summary>
        private float timer;
        private bool fireWelcome;
        private bool fireGift;

        /// <summary>
        /// Set by the first tap on the box. It stops further taps and prompts and is passed to
        /// CloseScene.
        /// </summary>
        private bool isGiftAdded;

        protected override void InitScene()
        {
            // Reported as the scene name when the scene closes.
            _sceneName = "welcome";

            // Range 1 to 7: a 7-day streak shows as 7, and 8 days shows as 1.
            daysInRow = (Main.DaysInARowAppLaunched() - 1) % 7 + 1;

            // Full-screen background tinted with the "work" area color.
            var bgCol = SunSprite.CreateSpriteFromCollection("bgColor", transform, new Vector2(CyvibexController.ScreenWidth, CyvibexController.ScreenHeight),
    "FrameCollection", "primitiv_9s", false, false, 0f, 1f, TaskUtils.Anchor.MiddleCenter, false);

            bgCol.transform.localPosition = new Vector3(0, 0, 0);
            bgCol.Color = bgColor;

            // On wide screens (safeAspect above 0.66), two half-width copies sit side by side.
            // Otherwise one full-width copy is used. For example, ScreenWidth 1000 gives two
            // 500-wide images centered at x -250 and +250. The y value puts each image's top edge
            // at the top of the screen.
            if (images.TryGetValue("IMG_BG", out Texture2D bgImgTexture))
            {
                var local = oWorkArea.transform.localPosition;
                local.z = -CyvibexController.padding * 0.05f;
                oWorkArea.transform.localPosition = local;

                // Height-to-width ratio, so the scaled image keeps its proportions.
                float bgImgRatio = (float)bgImgTexture.height / bgImgTexture.width;
                float bgImgSize = CyvibexController.ScreenWidth * (CyvibexController.safeAspect > AspectThreshold ? 0.5f : 1f);

                var bgImage = SunSprite.CreateSpriteFromTexture("bgImage", transform, new Vector2(bgImgSize, bgImgSize * bgImgRatio),
                    bgImgTexture, false, false, 0f, 0f, TaskUtils.Anchor.MiddleCenter, "");
                bgImage.transform.localPosition = new Vector3(CyvibexController.safeAspect <= AspectThreshold ? 0 : -bgImage.Size.x / 2, (CyvibexController.ScreenHeight - bgImage.Size.y) / 2, -1f);
                if (CyvibexController.safeAspect > AspectThreshold)
                {
                    var bgImage2 = SunSprite.CreateSpriteFromTexture("bgImage2", transform, new Vector2(bgImgSize, bgImgSize * bgImgRatio),
                    bgImgTexture, false, false, 0f, 0f, TaskUtils.Anchor.MiddleCenter, "");
                    bgImage2.transform.localPosition = new Vector3(bgImage.Size.x / 2, (CyvibexController.ScreenHeight - bgImage.Size.y) / 2, -1f);
                }
            }

            var welcomePanel = SunSprite.CreateSpriteFromAtlas("WelcomePanel", transform,
                  new Vector2(CyvibexController.ScreenWidth - 2 * CyvibexController.padding, 0.6f * CyvibexController.ScreenHeight),
                  "ButtonIconsAtlas", "panelBorder", false, false);

            // Sits the panel's bottom edge one padding above the screen bottom.
            welcomePanel.transform.localPosition =
                new Vector3(0, -CyvibexController.ScreenHeight / 2 + CyvibexController.padding + (float)welcomePanel.Size.y / 2, -5f);

            // Close button inset one padding from the panel's top-right corner. It reports "back"
            // and requests a restart.
            ButtonS_UI.CreateButtonS(welcomePanel.transform, new Vector3((float)welcomePanel.Size.x / 2 - CyvibexController.padding,
                (float)welcomePanel.Size.y / 2 - CyvibexController.padding, -CyvibexController.padding * 0.5f), CyvibexController.ButtonTypes.Close, CyvibexController.ButtonColors.Brown, "").SubscribeOnButtonClick(n =>
                {
                    CloseScene(isGiftAdded, "back", "", true);
                });

            var txtWelcome = UTextCreate.CreateUiTextGO(welcomePanel.gameObject, "Welcome text");
            txtWelcome.TextContainerSize = new Vector2(welcomePanel.Size.x - 4 * CyvibexController.padding, 100f);
            txtWelcome.FontSize(60, 30);
            if (task.dummyTexts.TryGetValue("TXT_WELCOME", out object welcomeStr))
            {
                txtWelcome.text = (string)welcomeStr;
            }
            // A default fontColor means no "work" area color was found, so the default text color
            // is used.
            txtWelcome.color = fontColor == default ? ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.TextDefault] : fontColor;

            var txtGift = UTextCreate.CreateUiTextGO(welcomePanel.gameObject, "Welcome text");
            txtGift.TextContainerSize = new Vector2(welcomePanel.Size.x - 4 * CyvibexController.padding, 100f);
            // The gift text is 10 smaller than the welcome text.
            txtGift.FontSize(txtWelcome.fontSize - 10);
            if (task.dummyTexts.TryGetValue("TXT_GIFT", out object giftStr))
            {
                txtGift.text = (string)giftStr;
            }
            txtGift.color = fontColor == default ? ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.TextDefault] : fontColor;

            // Stacks the two texts. Working the numbers, the gift text ends up centered at bottom
            // + 2·padding + giftHeight/2, with the welcome text directly above it.
            txtWelcome.transf.localPosition = new Vector3(0, -welcomePanel.Size.y / 2 + 2 * CyvibexController.padding + txtWelcome.preferredHeight / 2 + txtGift.preferredHeight, -0.1f);
            txtGift.transf.localPosition = new Vector3(0, txtWelcome.transf.localPosition.y - (txtWelcome.preferredHeight + txtGift.preferredHeight) / 2, -0.1f);

            // Hidden while the scene is open; CloseScene shows it again.
            if (CyvibexController.flavorFrameSpr != null)
            {
                CyvibexController.flavorFrameSpr.gameObject.SetActive(false);
            }

            // The streak row is skipped for the flavor checked here.
            if (AppConfig.flavor != AppConfig.Flavor.BibleTime)
            {
                // Row width is the panel width minus six paddings, capped at 450.
                var daysCountArea = DaysInRowLine(daysInRow, Mathf.Min(welcomePanel.Size.x - 6 * CyvibexController.padding, 450));
                daysCountArea.transform.SetParent(welcomePanel.transform);
                daysCountArea.transform.localPosition = new Vector3(0, welcomePanel.Size.y / 2 - 100, -1f);
            }

            // The kid animation is fitted to the first work area.
            if (spines.TryGetValue("SPN_KIDS", out SkeletAnimControl skAnim))
            {
                if (skAnim != null)
                {
                    var oWorkareaCollider = (Vector2)oWorkArea.GetComponent<BoxCollider>().size;

                    skAnim.FitToArea(oWorkareaCollider, oWorkArea);

                    PlayKidsAnim(skAnim);
                }
                else
                {
                    Dbg.LogWarning("Don't 'SPN_KIDS' in spines");
                }
            }
            if (spines.TryGetValue("SPN_BOX", out skAnim))
            {
                // Without a second work area, InitScene ends here and the box is not set up.
                if (oWorkArea2 == null)
                {
                    Dbg.LogWarning("Don't oWorkArea2 for set 'SPN_BOX' spine");
                    return;
                }
                if (skAnim != null)
                {
                    var oWorkareaCollider = (Vector2)oWorkArea2.GetComponent<BoxCollider>().size;

                    skAnim.FitToArea(oWorkareaCollider, oWorkArea2);

                    // Loops the first animation. The second one is played when the box is tapped.
                    var anims = skAnim.GetAllAnims();
                    string anim = anims[0];
                    skAnim.PlayAnim(0, anim, true);
                }
                else
                {
                    Dbg.LogWarning("Don't 'SPN_BOX' in spines");
                }
            }
        }

        /// <summary>
        /// Plays the first animation once. If a second exists, it loops after the first completes.
        /// With only one, nothing follows it.
        /// </summary>
        private void PlayKidsAnim(SkeletAnimControl skeletAnimCtrl)
        {
            var anims = skeletAnimCtrl.GetAllAnims();
            string anim = anims[0];
            skeletAnimCtrl.PlayAnim(0, anim, false);

            if (anims.Length > 1)
            {
                skeletAnimCtrl.SkeletonAnimation.state.GetCurrent(0).Complete += delegate (TrackEntry tEntry)
                {
                    skeletAnimCtrl.PlayAnim(0, anims[1], true);
                };
            }
        }

        /// <summary>
        /// Returns an unparented row of seven circles with day labels. The caller parents and
        /// positions it.
        /// </summary>
        private GameObject DaysInRowLine(int val, float width)
        {
            const int AllDays = 7;

            float spaceX = 0.8f * CyvibexController.padding;
            // For example, with width 450 and padding 20, spaceX is 16 and each circle is (450 −
            // 112)/7 ≈ 48.3.
            float circleSize = (width - spaceX * AllDays) / AllDays;
            var sizeDay = new Vector2(circleSize, circleSize);

            var go = new GameObject("DaysInRowLine");

            var dayD = new SunSprite[AllDays];
            var dayNote = new ISunText[AllDays];

            var culture = new System.Globalization.CultureInfo(Settings.LanguageFullCode);

            int minSizeFont = 1000;
            for (int i = 0; i < AllDays; i++)
            {
                dayD[i] = SunSprite.CreateSpriteFromAtlas("Day" + i, go.transform,
                sizeDay, "ButtonIconsAtlas", "circleR40", false, false);

                // Each step is one circle plus one gap. The row therefore spans exactly width,
                // centered on x = 0.
                dayD[i].transform.localPosition = new Vector3(spaceX / 2 + (-width + sizeDay.x) / 2 + i * (sizeDay.x + spaceX), 0, 0);

                // The first val circles use the text color and the rest are warm gray.
                dayD[i].Color = i < val ? fontColor == default ? ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.TextDefault] : fontColor : ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.WarmGray];

                string aName = "";

                // Indices 1, 2 and 6 are streak days 2, 3 and 7, which are tied to achievements.
                switch (i)
                {
                    case 1:
                        aName = AchievementsHandler.AchievementsNames[CyvibexController.AchievementsIds.TwoInRow].First();
                        break;
                    case 2:
                        aName = AchievementsHandler.AchievementsNames[CyvibexController.AchievementsIds.ThreeInRow].First();
                        break;
                    case 6:
                        aName = AchievementsHandler.AchievementsNames[CyvibexController.AchievementsIds.WeekInRow].First();
                        break;
                }

                // Past days get a check mark. An upcoming achievement day gets a star while its
                // stored value is below 100, and PlayerPrefs.GetFloat returns 0 for a missing key.
                // Other days get no mark.
                string imageName = i < val ? "checkMarkIcon" : !string.IsNullOrEmpty(aName) && PlayerPrefs.GetFloat(aName) < 100 ? "starIcon" : "";

                if (!string.IsNullOrEmpty(imageName))
                {
                    var mark = SunSprite.CreateSpriteFromAtlas("Mark", dayD[i].transform,
                (float)0.5 * sizeDay, "ButtonIconsAtlas", imageName, false, false, 0f, 1f, TaskUtils.Anchor.MiddleCenter, true);

                    mark.transform.localPosition = new Vector3(0f, 0f, -0.1f);
                }

                dayNote[i] = UTextCreate.CreateUiTextGO(go, "Day" + i + "note");
                dayNote[i].TextContainerSize = new Vector2(circleSize + spaceX / 2, circleSize + spaceX / 2);
                dayNote[i].FontSize(26, 10);
                dayNote[i].color = dayD[i].Color;
                // Index val − 1 maps to today. For example, on Wednesday (3) with val 3, i = 0
                // gives (3 + 5) % 7 = 1, Monday.
                DayOfWeek day = (DayOfWeek)(((int)DateTime.Today.DayOfWeek + (7 - val + 1) + i) % 7);
                // Abbreviated day name in the app's language culture.
                dayNote[i].text = (culture.DateTimeFormat.GetAbbreviatedDayName(day)).ToCamelCase();

                // Places the label above its circle.
                dayNote[i].transf.localPosition = new Vector3(dayD[i].transform.localPosition.x, dayD[i].transform.localPosition.y + (dayD[i].Size.x + dayNote[i].TextContainerSize.y) / 2, 0);
                // Tracks the smallest resulting size. The loop below applies it to all labels so
                // they match.
                if (dayNote[i].fontSize < minSizeFont)
                {
                    minSizeFont = (int)dayNote[i].fontSize;
                }
            }

            foreach (var item in dayNote)
            {
                item.FontSize(minSizeFont);
            }

            return go;
        }

        void Update()
        {
            // Nothing happens until the base task update allows it.
            if (!InitBaseTaskUpdate())
                return;

            timer += Time.deltaTime;
            // The welcome voice plays once, after one second. Without a "TXT_WELCOME" clip,
            // fireWelcome stays false and the gift branch never runs.
            if (timer > 1 && !fireWelcome)
            {
                if (audios.TryGetValue("TXT_WELCOME", out StreamingAudioSourceInterop newAudSrc))
                {
                    CyvibexController.voiceOver4Answers.audioSource = newAudSrc;
                    CyvibexController.voiceOver4Answers.audioSource.outputGroup = CyvibexController.soundControl.voiceGroup2;
                    CyvibexController.voiceOver4Answers.PlayAudio();

                    fireWelcome = true;
                }
            }
            else if (fireWelcome && !CyvibexController.voiceOver4Answers.IsPlaying() && !fireGift)
            {
                // Runs once the welcome voice has stopped. Resetting the timer makes the tap
                // prompt count from this point.
                if (audios.TryGetValue("TXT_GIFT", out StreamingAudioSourceInterop newAudSrc))
                {
                    CyvibexController.voiceOver4Answers.audioSource = newAudSrc;
                    CyvibexController.voiceOver4Answers.audioSource.outputGroup = CyvibexController.soundControl.voiceGroup2;
                    CyvibexController.voiceOver4Answers.PlayAudio();

                    fireGift = true;
                }
                timer = 0;
            }

            // Every six seconds without a tap, the kid animation restarts and the tap prompt
            // replays.
            if (!isGiftAdded && timer > 6)
            {
                if (audios.TryGetValue("TXT_TAP", out StreamingAudioSourceInterop newAudSrc))
                {
                    if (spines.TryGetValue("SPN_KIDS", out SkeletAnimControl skAnim) && skAnim != null)
                    {
                        PlayKidsAnim(skAnim);
                    }

                    CyvibexController.voiceOver4Answers.audioSource = newAudSrc;
                    CyvibexController.voiceOver4Answers.audioSource.outputGroup = CyvibexController.soundControl.voiceGroup2;
                    CyvibexController.voiceOver4Answers.PlayAudio();
                }
                timer = 0;
            }

            if (InputS.GetMouseButtonDown(0) && !isGiftAdded)
            {
                // The gift box's work area is the collider named "workArea2".
                Physics.Raycast(CyvibexController.mainCamera.ScreenPointToRay(InputS.mousePosition), out RaycastHit hit, CyvibexController.RayDistance);
                if (hit.collider != null && hit.collider.name == "workArea2")
                {
                    isGiftAdded = true;

                    // Reuses the stored result so lastReward from an earlier launch is compared.
                    TaskDummyResult result = (TaskDummyResult)LessonResult.GetTaskResult(task);
                    if (result == null)
                    {
                        result = new TaskDummyResult(task.taskId);
                    }

                    // 100 gems plus 25 per streak day beyond the first: day 1 gives 100 and day 7
                    // gives 250.
                    int rewardValue = 100 + 25 * (daysInRow - 1);

                    // The same amount twice in a row grants nothing. For example, on streak day 3
                    // the reward is 150; if lastReward is already 150, rewardValue becomes 0.
                    if (rewardValue != result.lastReward)
                    {
                        AddTaskAdditionalScore(rewardValue);
                        DiamondReward.AddScore(rewardValue);
                        DiamondScorePanel.Instance.UpdateScore();
                    }
                    else
                    {
                        rewardValue = 0;
                    }

                    if (spines.TryGetValue("SPN_BOX", out SkeletAnimControl skAnim))
                    {
                        ISunText txtReward = UTextCreate.CreateUiTextGO(skAnim.gameObject, "Rewardtext");
                        txtReward.FontSize(80);
                        txtReward.color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.White];
                        txtReward.text = rewardValue.ToString();
                        txtReward.transf.localPosition = new Vector3(0, -2 * CyvibexController.padding, -10);
                        CyvibexController.soundControl.PlayNewAudioOnce(CyvibexController.soundControl.bonusEarned);
                        // A zero reward is shrunk to near nothing so no number is seen.
                        txtReward.transf.localScale = rewardValue <= 0 ? CyvibexController.nearZeroVector : txtReward.transf.localScale;

                        var anims = skAnim.GetAllAnims();
                        // The box's second animation is the opening played on tap, so it needs at
                        // least two animations.
                        string anim = anims[1];
                        skAnim.PlayAnim(0, anim);
                        // After the opening completes, the number flies to the diamond panel and
                        // shrinks over one second. Only then is the result saved and the scene
                        // closed.
                        skAnim.SkeletonAnimation.state.GetCurrent(0).Complete += delegate (TrackEntry tEntry)
                        {
                            txtReward.transf.DOMove(DiamondScorePanel.Instance.transform.position, 1f).SetEase(Ease.InSine).OnComplete(() =>
                            {
                                // Keeps the earlier lastReward when nothing was granted.
                                result.lastReward = rewardValue > 0 ? rewardValue : result.lastReward;
                                SaveCurrentResult(result);
                                CloseScene(isGiftAdded, "accepted", "", true);
                            });
                            txtReward.transf.DOScale(0.02f, 1f).SetEase(Ease.InSine);
                        };
                    }
                }
            }
        }
    }
}
