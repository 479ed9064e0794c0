using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.UI;
using Cyvibex.Utils;
using Cyvibex.L10n;
using Cyvibex.TaskScripts;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Handlers;
using Cyvibex.Models.Results;
using DG.Tweening;
using Cyvibex.Common;
using TMPro;

namespace Cyvibex.Scenes
{
    public partial class UsersScene : ScrollArea
    {
        #region MethodsCommon
        private static string GetLessonBTInfoString(Lesson l)
        {
            string levels = string.Empty;
            
            if (l.levelTags != null)
            {
                for (int i = 0; i < Features.difficultyLevelsWithUniversal; ++i)
                    if (l.levelTags.Contains("level-" + i))
                        levels += (i + 1) + " ";

                levels = levels.Trim().Replace(" ", ",");
            }

            string btInfo = string.Empty;
            if (!string.IsNullOrEmpty(l.btLesson) && !string.IsNullOrEmpty(l.btCourse))
                btInfo = l.btCourse + "-" + l.btLesson;
            if (!string.IsNullOrEmpty(levels))
                btInfo += (string.IsNullOrEmpty(btInfo) ? "" : " ") + Localization.Translate("Level") + " " + levels;

            return btInfo;
        }

        private static string GetCourseBTInfoString(Lesson l)
        {
            string levels = string.Empty;
            
            if (l.levelTags != null)
            {
                for (int i = 0; i < Features.difficultyLevelsWithUniversal; ++i)
                    if (l.levelTags.Contains("level-" + i))
                        levels += (i + 1) + " ";

                levels = levels.Trim().Replace(" ", ",");
            }

            string btInfo = string.Empty;
            if (!string.IsNullOrEmpty(l.btLesson) && !string.IsNullOrEmpty(l.btCourse))
                btInfo = l.btCourse;
            if (!string.IsNullOrEmpty(levels))
                btInfo += (string.IsNullOrEmpty(btInfo) ? "" : " ") + Localization.Translate("Level") + " " + levels;

            return btInfo;
        }

        private void ShowResponseButtons(bool isSubmitted, bool isVerified, Action<int, int, bool, bool> callback)
        {
            Vector2 btnSize = new Vector2(300, 60);
            SunSprite dlg = SunSprite.CreateSpriteFromAtlas("Response_dialog", transform, new Vector2(btnSize.x + 2 * CyvibexController.padding, 250),
                "ButtonIconsAtlas", "panelCircle", false, false, 0.5f, 0.4f, TaskUtils.Anchor.UpperCenter, false);
            Vector3 dlgPos = new Vector3(0, bottomAreaTopYPos + dlg.Size.y + CyvibexController.padding, CyvibexController.dialogPosZ + 150);
            dlg.transform.localPosition = new Vector3(CyvibexController.ScreenWidth / 4, -CyvibexController.ScreenHeight / 2 + BottomHeight / 2, CyvibexController.dialogPosZ + 150);

            SunSprite ovrly = TaskUtils.OverlayFadeIn(dlg.transform.parent, dlg.transform.localPosition.z + 1, 0.4f, 0.5f);
            ButtonS_UI close = ButtonS_UI.CreateButtonS(dlg.transform, new Vector3(dlg.Size.x / 2 - padding, -padding, -1),
                CyvibexController.ButtonTypes.Close, CyvibexController.ButtonColors.Blue, string.Empty, ButtonS_UI.BorderWidth);
            close.BorderColor = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.ShadeWhite];
            close.SetNotScaleOnClick = true;
            close.SubscribeOnButtonClick(delegate(int id)
            {
                TaskUtils.OverlayFadeOut(ovrly, 0.25f, null);
                TaskUtils.DestroyTrf(CyvibexController.isLoadingProcess ? CyvibexController.LoadingScreenCanvas : dlg.transform, false, 0.25f, callback: delegate(Transform trf)
                {
                    if (callback != null) callback(-1, -1, false, false);
                });
            });

            ButtonS_UI clearSubmit = ButtonS_UI.CreateButtonS(dlg.transform, new Vector3(0, -5 * padding - btnSize.y / 2, -1), CyvibexController.ButtonTypes.NoIcon, btnSize,
                CyvibexController.ButtonColors.Red, Localization.Translate("ClearSubmit"));
            clearSubmit.SubscribeOnButtonClick(delegate(int id)
            {
                TaskUtils.OverlayFadeOut(ovrly, 0.25f, null);
                TaskUtils.DestroyTrf(CyvibexController.isLoadingProcess ? CyvibexController.LoadingScreenCanvas : dlg.transform, false, 0.25f, callback: delegate(Transform trf)
                {
                    if (callback != null) callback(4, -1, false, false); // button Clear Submit
                });
            });
            clearSubmit.EnableButtonUI(!isVerified && isSubmitted);

            ButtonS_UI verify = ButtonS_UI.CreateButtonS(dlg.transform, new Vector3(0, -5 * padding - btnSize.y / 2 - padding - btnSize.y, -1), CyvibexController.ButtonTypes.NoIcon, btnSize,
                isVerified ? CyvibexController.ButtonColors.Green : CyvibexController.ButtonColors.Yellow, Localization.Translate(isVerified ? "ClearVerify" : "Verify"));
            verify.SubscribeOnButtonClick(delegate(int id)
            {
                TaskUtils.OverlayFadeOut(ovrly, 0.25f, null);
                TaskUtils.DestroyTrf(CyvibexController.isLoadingProcess ? CyvibexController.LoadingScreenCanvas : dlg.transform, false, 0.25f, callback: delegate(Transform trf)
                {
                    if (callback != null) callback(3, -1, false, false); // button Verify
                });
            });
            verify.EnableButtonUI(isSubmitted);

            dlg.transform.localScale = nearZeroVector;
            dlg.transform.DOScale(Vector3.one, 0.3f);
            dlg.transform.DOLocalMove(dlgPos, 0.3f);
        }

        private SunSprite CreateFlag(Transform trfm, string locale, float height, bool collider = false)
        {
            Vector2 size = new Vector2(1.4f * height, height);
            Texture2D tx = TaskUtils.GetLangFlagTexture(Localization.ToShortCode(locale));
            return SunSprite.CreateSpriteFromTexture("Flag", trfm, size, tx, collider, false, 0.0f, 0.0f, TaskUtils.Anchor.MiddleCenter);
        }

        private void ShowShortLessonMap(string studentRoomId, string locale, Action<int, int, bool, bool> callback)
        {
            int lessonNum = DBUtils.LessonNumFromRoomId(studentRoomId);
            int stIdTmp = DBUtils.UserIdFromRoomId(studentRoomId);
            ShowShortLessonMap(stIdTmp, lessonNum, locale, callback);
        }

#if SHORT_LESSON_MAP_OTHER_VERSION // another version of ShowShortLessonMap(int, int, string, Action), not built; the one built is in UsersScene.ShortLessonMap.cs
        private void ShowShortLessonMap(int selStudentId, int lessonNum, string locale, Action<int, int, bool, bool> callback)
        {

            _shortMapLessonLocale = locale;

            Lesson l = Lesson.GetLessonByNumber(lessonNum);
            if (l != null)
            {
                _shortMapLessonNum = lessonNum;
                l.GetLessonJson(delegate(string jsonStrFrom)
                {
                    Dictionary<int, int[]> taskIdsByNumChatRooms;
                    List<Tuple<int, bool>> taskIdsAndStatesTmp = TaskUtils.GetTaskIdsAndStatesFromLessonJson(
                        jsonStrFrom, lessonNum, locale, out taskIdsByNumChatRooms);

                    DBUtils.chatRoomStatisticsByTask = DBUtils.GetStatisticsForStudentChatRooms(selStudentId, lessonNum, locale, taskIdsByNumChatRooms);
                    DBUtils.chatRoomStatisticsByTask.stateCallback = UpdateShortLessonMap;
                    DBUtils.FilterChatRoomStatsByStudentId(selStudentId, DBUtils.chatRoomStatisticsByTask);
                    
                    HidePanel();

                    TaskUtils.OverlayFadeOut(CyvibexController.EmptyOverlay, 0.2f, delegate
                    {
                        BottomPanel.ResetStack();
                        Show();
                        if (CyvibexController.bottomPanel != null)
                            CyvibexController.bottomPanel.Reset();

                        TaskUtils.SpecUnloadUnusedAssets(); // for memory optimization
                    });
                    
                    BottomPanel.ButtonOK.EnableButtonUI(true);
                    BottomPanel.ButtonOK.ButtonCaptionText = Localization.Translate("Close");
                    BottomPanel.ButtonOK.SubscribeOnButtonClick(delegate(int id)
                    {
                        CyvibexController.ShowPanel(telemetrySw, "panelTelemetry", delegate(object sender)
                        {
                            TelemetryScene ts = (TelemetryScene)sender;
                            Lesson l1 = Lesson.GetLessonByNumber(_shortMapLessonNum);
                            ts.FillRunData(l1, _shortMapLessonLocale);
                            ts.Show();
                            if ((RectTransform)BottomPanel.ButtonCancel.transform != null) ((RectTransform)BottomPanel.ButtonCancel.transform).anchoredPosition = nearZeroVector;
                            if ((RectTransform)BottomPanel.ButtonOK.transform != null) ((RectTransform)BottomPanel.ButtonOK.transform).anchoredPosition = nearZeroVector;
                        });
                        
                    }, cleanSubscribers: true);

                    BottomPanel.ButtonCancel.EnableButtonUI(false);

                    shortMapItems = new Dictionary<int, ShortMapItem>();
                    shortLessonMapScroller = ScrollingHelper.CreateScroller(transform, ShortMapItemHeight * CyvibexController.scaleCoeff, true, 0, BottomHeight, true);
                    shortLessonMapScroller.manager.SetContentLimits(-topAreaHPos, -BottomHeight, scrollerMaxBoundary: false);
                    shortLessonMapScroller.manager.beginFromTop = true;
                    shortLessonMapScroller.manager.lockZPosition = -8;

                    SunSprite border = shortLessonMapScroller.BorderS;
                    border.CollHelper.width = width - padding * 10f;

                    float strW = CyvibexController.ScreenWidth - 3 * padding;
                    SunSprite backgr = shortLessonMapScroller.backS;
#if !DO_NOT_USE_SUB_TYPES
                    if (SceneController.GetConseqTaskIndex(taskIdsAndStatesTmp) == -1)
#endif //DO_NOT_USE_SUB_TYPES
                    {
                        for (int i = 0; i < taskIdsAndStatesTmp.Count; ++i)
                        {
                            string taskInfo = ScreenAndDbUtils.GetTask_dbId_taskTypeAndTitle(taskIdsAndStatesTmp[i].Item1, locale, LessonNumber);
                            string[] parts = taskInfo.Split('|');

                            if (!shortMapItems.ContainsKey(taskIdsAndStatesTmp[i].Item1))
                            {
                                SunSprite bg = SunSprite.Instantiate(backgr);
                                bg.transform.SetParent(shortLessonMapScroller.ContentS.CollHelper.transform, false);
                                bg.transform.localPosition = new Vector3(-CyvibexController.ScreenWidth / 2 + shortLessonMapScroller.ContentS.Size.x / 2,
                                    i * -ShortMapItemHeight * CyvibexController.scaleCoeff, CyvibexController.shortLessonMapZ - 0.1f * (i + 1));
                                bg.Size = new Vector2(CyvibexController.ScreenWidth - 3 * padding, ShortMapItemHeight * CyvibexController.scaleCoeff - padding * ScrollItemInterval);
                                bg.Color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.GreyBrown] * (Color)new Vector4(1, 1, 1, 0.1f);

                                SunSprite taskStateMark = SunSprite.CreateSpriteFromAtlas("MarkIcon", bg.transform, new Vector2(28, 28), "ButtonIconsAtlas", 
                                    taskIdsAndStatesTmp[i].Item2 ? "checkMarkIcon" : DBUtils.IsChatRoom(parts[0]) ? "chatIcon" : string.Empty);
                                taskStateMark.Color = ColorUtils.cyvibexColors[taskIdsAndStatesTmp[i].Item2 ? 
                                    CyvibexController.CyvibexColors.Green : CyvibexController.CyvibexColors.OrangeS];
                                taskStateMark.transform.localPosition = new Vector3(strW / 2 - padding, 0, 0);
                                taskStateMark.transform.eulerAngles = new Vector3(0, 0, -10);
                                taskStateMark.gameObject.SetActive(taskIdsAndStatesTmp[i].Item2 || DBUtils.IsChatRoom(parts[0]));

                                SunSprite newMessageMark = SunSprite.CreateSprite("RedCircleIcon", bg.transform, new Vector2(12, 12), "ButtonIconsAtlas");
                                newMessageMark.transform.localPosition = new Vector3(strW / 2 - padding - taskStateMark.Size.x * 0.8f,
                                    -taskStateMark.Size.y * 0.8f, 0);
                                newMessageMark.gameObject.SetActive(false);

                                SunSprite icon = SunSprite.CreateSpriteFromAtlas("Icon", bg.transform, new Vector2(28, 28),
                                    "ButtonIconsAtlas", DBUtils.IsChatRoom(parts[0]) ? "chatIcon" : "solarIcon", false, false, 1.0f);
                                SpriteRenderer sr = icon.SprRenderer;
                                sr.material.shader = Shader.Find("Sprites/GrayScale");
                                icon.transform.localPosition = new Vector3(-bg.Size.x/2 + 20, 0, 0);

                                ButtonS btn = bg.gameObject.AddComponent<ButtonS>();
                                BoxCollider bgColl = bg.gameObject.AddComponent<BoxCollider>();
                                bgColl.size = new Vector3(strW, ShortMapItemHeight * CyvibexController.scaleCoeff - padding * ScrollItemInterval, 1);
                                bgColl.center = Vector3.zero;

                                SunSprite taskLabel = SunSprite.CreateSprite("TaskLbl", bg.transform, new Vector2(30, 30), "ButtonIconsAtlas", "labelIcon");
                                taskLabel.transform.localPosition = new Vector3(-bg.Size.x/2 + padding + 30/2, 0, 0);
                                taskLabel.SetLabelByColorNum(taskIdsAndStatesTmp[i].Item1);

                                float dx = 60;
                                Text descGO = TaskUtils.CreateLabel("taskDesc", bg.transform, "#" + taskIdsAndStatesTmp[i].Item1 + " " + parts[0] + "\n" + parts[1], 
                                    new Vector2(bg.Size.x - dx - 3*padding, ShortMapItemHeight * CyvibexController.scaleCoeff - 2*padding), 
                                    ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.OrangeS],
                                    TextAlignmentOptions.Midline, true, new Vector3((bg.Size.x - dx)/2 - padding, 0, 0));

                                shortMapItems.Add(taskIdsAndStatesTmp[i].Item1, new ShortMapItem()
                                {
                                    bgSprite = bg,
                                    btnSprite = btn.btnSprite,
                                    btnScript = btn,
                                    taskStateMark = taskStateMark,
                                    newMessageMark = newMessageMark,
                                    icon = icon,
                                    isChat = DBUtils.IsChatRoom(parts[0]),
                                    taskType = parts[0],
                                    taskTitle = parts[1],
                                    descGO = descGO,                                    
                                });
                            }
                            
                        }
                        shortLessonMapScroller.manager.LimitDecel = false;
                    }

                    UpdateShortLessonMap(taskIdsAndStatesTmp, null);
                });
            }
        }
#endif

        private void UpdateShortLessonMap(List<Tuple<int, bool>> taskStatuses, Dictionary<int, User.TaskState> taskStates)
        {
            if (shortLessonMapScroller != null && taskStatuses != null)
            {
                foreach (KeyValuePair<int, ShortMapItem> item in shortMapItems)
                {
                    // check task status in response of db server
                    int index = taskStatuses.FindIndex(delegate (Tuple<int, bool> n)
                    {
                        return n.Item1 == item.Key;
                    });
                    bool isTaskDone = index >= 0 && taskStatuses[index].Item2;

                    // create/update activity mark
                    bool newMessages = taskStates != null && taskStates.ContainsKey(item.Key) &&
                        taskStates[item.Key].studentUpdated > taskStates[item.Key].teacherViewed;
                    bool responded = taskStates != null && taskStates.ContainsKey(item.Key) &&
                        taskStates[item.Key].studentUpdated > taskStates[item.Key].teacherUpdated;
                    if (item.Value.taskStateMark != null)
                        item.Value.taskStateMark.SetSprite(item.Value.isChat && !isTaskDone ? "chatIcon" : "checkMarkIcon");
                    if (isTaskDone || item.Value.isChat)
                    {
                        item.Value.taskStateMark.gameObject.SetActive(true);
                        item.Value.taskStateMark.Color = ColorUtils.cyvibexColors[
                            item.Value.isChat && !isTaskDone ? CyvibexController.CyvibexColors.GreyBrown : CyvibexController.CyvibexColors.GreenDk];
                        if (item.Value.newMessageMark != null)
                            item.Value.newMessageMark.gameObject.SetActive(newMessages);
                    }
                    else
                    {
                        if (item.Value.newMessageMark != null)
                            item.Value.taskStateMark.gameObject.SetActive(false);
                    }

                    // set background
                    bool attempted = index >= 0 || newMessages || responded;
                    if (attempted && item.Value.btnScript != null)
                        item.Value.btnScript.Enabled = true;
                    if (item.Value.btnSprite != null)
                        item.Value.btnSprite.Color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.Blue] * (Color)new Vector4(1, 1, 1, attempted ? 0.35f : 0.0f);
                    item.Value.descGO.text = "#" + item.Key + " " + item.Value.taskType + "\n" + item.Value.taskTitle + 
                        (!string.IsNullOrEmpty(item.Value.taskTitle) ? "\n" : "") + (attempted ? 
                        (responded ? "pending response" : isTaskDone ? "done" : "opened") : "not opened");
                    if (item.Value.icon != null)
                        item.Value.icon.SprRenderer.material.shader = Shader.Find(index >= 0 ? "UI/Default" : "Sprites/GrayScale");
                }
                
            }
        }

        private void ShowImages(Transform pTrfm, SortedDictionary<string, Texture2D> images)
        {
            List<SunSprite> imgList = new List<SunSprite>(images.Count);

            // create background
            SunSprite viewerBg = SunSprite.CreateSpriteFromAtlas("ImgBg", pTrfm, new Vector2(100, 100),
            "ButtonIconsAtlas", "circleR16", false, false, 0.5f, 0.8f, TaskUtils.Anchor.MiddleCenter, false);
            viewerBg.Color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.ShadeWhite];
            viewerBg.transform.position = new Vector3(0, 0, pTrfm.position.z - 10);

            Vector2 maxImgSize = Vector2.zero;
            bool multipleImgs = images.Count > 1;
            float shIconHeight = statsUpdateTimeoutValue;

            // create viewers
            float dx = (CyvibexController.safeAspect < 1.0f) ? CyvibexController.ScreenWidth - 5 * padding : CyvibexController.ScreenHeight - 7 * padding;
            foreach (KeyValuePair<string, Texture2D> where in images)
            {
                float xSz = where.Value.width > dx ? dx : where.Value.width;
                float ratio = (float)where.Value.height / where.Value.width;
                Vector2 imgSize = new Vector2(xSz, xSz * ratio);
                if (imgSize.x > maxImgSize.x) maxImgSize.x = imgSize.x;
                if (imgSize.y > maxImgSize.y) maxImgSize.y = imgSize.y;

                SunSprite img = SunSprite.CreateSpriteFromTexture(where.Key, viewerBg.transform, imgSize, where.Value, false, false, 0.0f, 0.0f, TaskUtils.Anchor.MiddleCenter);
                img.transform.localPosition = new Vector3(0, multipleImgs ? shIconHeight / 2 : 0, -0.05f);
                img.transform.localScale = nearZeroVector;

                imgList.Add(img);
            }
            imgList[0].transform.localScale = Vector3.one;

            // correct viewer size
            viewerBg.Size = maxImgSize + new Vector2(2 * padding, (multipleImgs ? shIconHeight : 0) + 2 * padding);

            // create overlay
            SunSprite ovrly = TaskUtils.OverlayFadeIn(viewerBg.transform.parent, viewerBg.transform.localPosition.z + 1, 0.4f, 0.5f);

            // button Close
            ButtonS_UI close = ButtonS_UI.CreateButtonS(viewerBg.transform, new Vector3(viewerBg.Size.x / 2 - padding, viewerBg.Size.y / 2 - padding, -0.1f),
                CyvibexController.ButtonTypes.Close, CyvibexController.ButtonColors.Blue, string.Empty, ButtonS_UI.BorderWidth);
            close.BorderColor = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.ShadeWhite];
            close.SubscribeOnButtonClick(delegate(int id)
            {
                TaskUtils.OverlayFadeOut(ovrly, 0.25f, null);
                TaskUtils.DestroyTrf(CyvibexController.isLoadingProcess ? CyvibexController.LoadingScreenCanvas : viewerBg.transform, false, 0.25f);
            });
            int idx = 0;

            // show navigation icons if sources have more than 1
            if (multipleImgs)
            {
                // create base icon of navigation
                SunSprite bPrev = SunSprite.CreateSpriteFromAtlas("Next", viewerBg.transform, new Vector2(12, 24), "ButtonIconsAtlas", "angleBracketIcon",
                    false, false, default(Vector4), 1.0f, TaskUtils.Anchor.MiddleCenter, false);
                bPrev.Color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.BrownTransp];
                BoxCollider coll = bPrev.gameObject.AddComponent<BoxCollider>();
                coll.size = new Vector3(viewerBg.Size.x / 3, 40, 1);
                coll.center = new Vector3(viewerBg.Size.x / 6 - 40, 0, 0);

                // base icon as Next
                ButtonS bBsNext = bPrev.gameObject.AddComponent<ButtonS>();
                bBsNext.Id = 1;
                bBsNext.SubscribeOnButtonClick(delegate(int id)
                {
                    if (++idx >= imgList.Count) idx = 0;
                    for (int i = 0; i < imgList.Count; ++i)
                        imgList[i].transform.localScale = i == idx ? Vector3.one : nearZeroVector;
                });
                bPrev.transform.localPosition = new Vector3(viewerBg.Size.x / 6, -viewerBg.Size.y / 2 + (shIconHeight + padding) / 2, -0.1f);

                SunSprite bNext = UnityEngine.Object.Instantiate<SunSprite>(bPrev);
                bNext.transform.SetParent(viewerBg.transform);
                ButtonS bb = bNext.GetComponent<ButtonS>();
                bb.Id = -1;
                bb.SubscribeOnButtonClick(delegate(int id)
                {
                    if (--idx < 0) idx = imgList.Count - 1;
                    for (int i = 0; i < imgList.Count; ++i)
                        imgList[i].transform.localScale = i == idx ? Vector3.one : nearZeroVector;
                });
                bNext.name = "Prev";
                bNext.transform.eulerAngles = new Vector3(0, 0, 180);
                bNext.transform.localPosition = new Vector3(-viewerBg.Size.x / 6, -viewerBg.Size.y / 2 + (shIconHeight + padding) / 2, -0.1f);
            }
        }

        // Scrollers handed back to the scene after a chat room over them closed.
        private int scrollersCounter;

        // After a chat room closes, scrolling goes back to the given scroller while its panel is
        // still there (the scene's Update drives it); a null one means the panel is gone and the
        // scene's own list scroller is shown again.
        private void SetScroller(ScrollingHelper helper)
        {
            if (helper == null)
                HideScroller(false);
        }

        private void OnShortLessonMapResult(int lessonNum, string locale, int res, int taskId)
        {
            string studentRoomId = DBUtils.ChatRoomId(lessonNum, selectedStudentId);

            // open response buttons dialog
            if (res == 2 || res == 3)
            {
                bool showPredefAnswDlg = User.PredefinedAnswers.Length > 1;
                int addFlags = showPredefAnswDlg ? 0 : (int)ChatView.Flag.EditSelf;
                ChatView chatRoom = ChatView.ShowChatRoom(studentRoomId, locale, taskId, transform, new Vector2(CyvibexController.ScreenWidth,
                    CyvibexController.ScreenHeight), ChatView.Flag.BottomArea | ChatView.Flag.RemoveIncome | ChatView.Flag.RemoveSelf |
                    ChatView.Flag.Reply | (ChatView.Flag)addFlags,
                    delegate()
                    {
                        SetScroller(shortLessonMapScroller);
                        scrollersCounter++;
                    });
                if (showPredefAnswDlg)
                {
                    chatRoom.OnChatMessagesLoaded(delegate()
                    {
                        string resultText = User.PredefinedAnswers[0] + "\n" + User.PredefinedAnswers[1] + "!";
                        chatRoom.InputCaption = resultText;
                    });
                }
                return;
            }

            if (res == 1) // button Verify
            {
                long submittedAt = 0;
                bool isVerified = false;

                // get student times submitted and verified
                if (selectedStudentLessonStates.ContainsKey(lessonNum) && selectedStudentLessonStates[lessonNum].ContainsKey(locale))
                {
                    submittedAt = selectedStudentLessonStates[lessonNum][locale].submittedAt;
                    isVerified = selectedStudentLessonStates[lessonNum][locale].isVerified;
                }
                DBUtils.UpdateStudentLessonFlags(studentRoomId, locale, submittedAt, !isVerified, !isVerified);
            }
            else if (res == 4) // button Reset/Clear Submit
                DBUtils.UpdateStudentLessonFlags(studentRoomId, locale, false, false, false);

            if (_chatOverlay != null)
                TaskUtils.OverlayFadeOut(_chatOverlay, 0.25f, null);
            if (cl != null)
                TaskUtils.DestroyTrf(cl.transform, false);
        }

        private void SetLanguagesControl()
        {
            SetSceneMode(SceneMode.Language);
            ShowFlagBtn(false);
            PlayerPrefs.SetInt("IsLanguageConfirmed", 0);
            LangSelectionScene lss = CyvibexController.LoadLanguageScene(gameObject, false);
            lss.SubscrOnSwitchLanguage(delegate(bool r)
            {
                ShowList(SceneMode.ClassSelect, false, false);
                teacherModeTimeout = teacherModeTimeoutVal;
            });
            lss.transform.localPosition += new Vector3(0, 0, -5);
            lss.DelayAfterLanguageSel = 0.0f;
        }

        public static void ClearOnReset()
        {
            LessonResult.currUserScoresJsonStr = string.Empty;
            LessonResult.isUserScoresJsonWasUpdated = false;
            LessonResult.ScoreAndTsFromScoresRes.Clear();

            // remove lessons flags
            User.ClearLessonsLists();
            User.userPrefsJsonListForUpload.Clear();
            User.lessonsToUpload.Clear();
        }
        #endregion MethodsCommon

        #region MethodsActCode
        private static string EscapeJsString(string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;
            return value.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "\\r").Replace("\n", "\\n");
        }

        private void ShowPasswordScreen(string title = null, string subtitle = null, Action<bool> callback = null)
        {
            SetSceneMode(SceneMode.Password);

            if (listItems != null)
                Destroy(listItems.gameObject);
            HideScroller(true);

            if (string.IsNullOrEmpty(title))
            {
                if (User.classesData != null && User.ClassId > 0)
                    SetTitle(User.ClassName, Localization.Translate("PassTeacherText"), 160);
                else
                    SetTitle(_userActCode, Localization.Translate("PassClassText"), 160);
            }
            else
            {
                SetTitle(title, subtitle, 160);
            }

            ShowFlagBtn(false);

            float x = (ScreenWidth - (panelSize.x - (((safeAspect > 0.66f) ? 16 : 6) * CyvibexController.padding))) / ScreenWidth;
            float betY = safeAspect > 0.66f ? 0.6f : 0.625f;
            Vector4 offsetRect = new Vector4(x/2, 0.25f, x/2, betY);

            string urlUserPass = Features.GetString("urlUserPass", "https://homework.example/uploads/shared/file-182.zip");

            if (isPasswordInWebView)
            {
                webViewScreen = WebViewScreen.CreateInstance("UserCheck", urlUserPass, transform, offsetRect, true, false, 1, true);
                webViewScreen.SubscribeOnResponse(OnResponsePassword);
                webViewScreen.SubscribeOnProgress(delegate(string p) 
                { 
                    SetNoteText("Restarting connection via: " + p); 
                });

                SetNoteText("Connecting...");
                webViewScreen.BlockShowErrorMessage = true;
                webViewScreen.SubscribeOnLoaded(delegate(bool s)
                {
                    if (s)
                    {
                        buttonOk.EnableButtonUI(true);
                        SetNoteText(" ");
                    }
                });

                webViewScreen.SendJScommand("setActCode('" + EscapeJsString(_userActCode) + "')");
                webViewScreen.SendJScommand("setPlaceholderText('" + EscapeJsString(Localization.Translate("PasswordDummyText")) + "')");
            }
            else if (inputPassword == null)
            {
                inputPassword = SunInputText.CreateInputField(ScreenHeight * 0.22f, new Vector2(ScreenHeight * 0.4f, 4 * padding),
                    0, transform, statsUpdateTimeoutValue, Localization.Translate("PasswordDummyText"), SunInputText.Flag.Password,
                    delegate(int l)
                    {
                        buttonOk.EnableButtonUI(true);
                    },
                    null);

                inputPassword.SetColorScheme(ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.Black],
                    ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.BrownTransp],
                    ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.White] * (Color)new Vector4(1, 1, 1, 0.8f));
            }

            if (!User.IsTeacher)
            {
                Dictionary<string, string> deviceInfo = new Dictionary<string, string>
                {
                    { "device_uid", SystemInfo.deviceUniqueIdentifier },
                    { "device_os", SystemInfo.operatingSystem },
                    { "device_manufacturer", SystemInfo.deviceName },
                    { "device_model", SystemInfo.deviceModel },
                    { "deviceType", SystemInfo.deviceType.ToString()}
                };
                if (isPasswordInWebView)
                    webViewScreen.SendJScommand("setDeviceInfo('" + EscapeJsString(AmplitudeNS.MiniJSON.Json.Serialize(deviceInfo)) + "')");
            }                

            buttonCancel.EnableButtonUI(true);
            buttonOk.EnableButtonUI(false);

            buttonOk.ButtonCaptionText = Localization.Translate("OK");
            buttonCancel.ButtonCaptionText = Localization.Translate("Cancel");
            buttonCancel.FadeButtonColor(CyvibexController.ButtonColors.Red, 0);

            if (!CyvibexController.isLoadingProcess)
                SetVisibleWebView(true);

            onGetPassword = callback;
        }
        #endregion MethodsActCode
    }
}
