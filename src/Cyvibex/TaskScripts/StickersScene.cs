/*
 * Runs a sticker board: stickers earned across a series of lessons appear as spine figures that
 * the learner drags around a work area, and their arrangement is kept as the task result. A static
 * entry point, called with a finished lesson, loads the series' last lesson, picks the sticker
 * matching the finished lesson's place in the series and offers to open the board. It also stores
 * that sticker's index in a static field, so the board plays that sticker's animation when it
 * starts. On the board, local lesson results decide which stickers are unlocked, and locked ones
 * are greyed out and cannot be dragged. Items are laid out in two side groups, moved each frame by
 * UpdateThis, and their positions are written to and read from a semicolon-separated text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using UnityEngine;
using Image = UnityEngine.UI.Image;
using Random = UnityEngine.Random;
using SC = CyvibexController;
using Cyvibex.IO;
using Cyvibex.L10n;
using Cyvibex.Models.Results;
using Cyvibex.Utils;
using Cyvibex.Common;
using Cyvibex.Handlers;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Models;
using Cyvibex.Models.Tasks;
using Cyvibex.TaskScripts;
using Task = Cyvibex.Models.Tasks.Task;


namespace Cyvibex.TaskScripts 
{
    public class StickersScene : TaskChooseAnswersImagesScript 
    {
        BoxCollider2D workAreaColl2d;
        /// <summary>
        /// Red square created hidden; it is only shown or hidden through the isStop branches.
        /// </summary>
        SunSprite stopSpr;
        Vector2 workAreaSize;
        /// <summary>
        /// Static so that the index chosen in GetStickerImageFromStickersScene is still there when
        /// the board instance runs RunAnimOnStart; -1 means no sticker to animate.
        /// </summary>
        static int curAnswIdx = -1;
        /// <summary>
        /// Lesson indexes of the series: the last entry is the lesson holding the board, and each
        /// earlier entry at position i owns sticker i.
        /// </summary>
        int[] lessonIdxs;       
        public static bool isShownStickersScene; 
        /// <summary>
        /// Minimum LessonProgress() a lesson needs before its sticker counts as unlocked.
        /// </summary>
        public static int lessonComletedPc = 30;
        ItemAnim[] itemsAnims;
        Transform dragTrfm;
        ItemAnim itemScrt;
        /// <summary>
        /// World z of a resting item, taken from the items as they are created.
        /// </summary>
        float defZpos;
        /// <summary>
        /// Offset from the pointer to the dragged item, so the item does not jump to the pointer on
        /// grab.
        /// </summary>
        Vector2 deltaPos;
        bool isStop;
        /// <summary>
        /// Positions in lessonIdxs whose sticker is unlocked; filled in SetOnStart and read by
        /// OnAfterLoadResult.
        /// </summary>
        List<int> visibleAnswersIdxs = new List<int>();

        /// <summary>
        /// Last frame's correction when a drag step was undone for leaving the work area; release
        /// subtracts it again.
        /// </summary>
        Vector3 diff = Vector3.zero;   
        Vector3 dragPosPrev = Vector3.zero;
        /// <summary>
        /// Finds which earlier series entry matches the given lesson, loads the board lesson, and
        /// if its answer at that position has a fallback texture, shows the sticker in a dialog.
        /// "YES" (button 1) deep-links to the board and reports true, any other button closes the
        /// dialog and reports false. The callback runs right away with false when the JSON is
        /// missing, the first task is not choose_answers, the lesson is not a stickers scene, the
        /// index is past the answers, or the path is empty.
        /// </summary>
        public static void  GetStickerImageFromStickersScene(Lesson lesson, Action<bool> callback) 
        {
            int index = -1;
            var tagProp = lesson.GetTagProp();
            // The last entry is skipped because it is the board lesson itself, not a sticker
            // owner.
            for (int i = 0; i < tagProp.lessonIdxs.Length - 1; i++) 
            {
                if (tagProp.lessonIdxs[i] == lesson.index) 
                {
                    index = i;
                    break;
                }
            }            
            int lastLessonIdx = tagProp.lessonIdxs.Length - 1;
            var lssn = Lesson.GetLessonByIndex(tagProp.lessonIdxs[lastLessonIdx]);
            string jsonStr = Lesson.GetLocalLessonJson(lssn);            
            bool isTextured = false;
            if (!string.IsNullOrEmpty(jsonStr)) 
            {
                lssn.UpdateFromJson(jsonStr, Lesson.TaskParsing.FullTaskParsing);  
                var task = lssn.GetTaskByIndex(0);
                if (task.type == "choose_answers") 
                {
                    var taskChoose = (TaskChooseAnswers)task;
                    // A lesson not found among the earlier entries falls back to the last answer,
                    // e.g. 6 answers give index 5.
                    if (index < 0) 
                    {
                        index = taskChoose.answers.Length - 1;
                    }
                    curAnswIdx = index;
                    if (lssn.isStickersScene) 
                    {
                        if (index < taskChoose.answers.Length) 
                        {
                            string path = taskChoose.answers[index].storySpine != null ?  taskChoose.answers[index].storySpine.fallbackTexturePath: null;
                            if (!string.IsNullOrEmpty(path)) 
                            {
                                isTextured = true;
                                int lessonNum = lssn.number;
                                int taskId = taskChoose.taskId;
                                Storage.GetTexture(path, (tex) => 
                                {        
                                    DialogM.Show(tex, Localization.Translate("YouGotSticker"),
                                        Localization.Translate("DoWantGoSticker"),  new string[2] { Localization.Translate("Cancel"),  Localization.Translate("YES")}); 
                                    Dbg.Log("tex = " + tex.width + " x " + tex.height, Color.cyan);
                                    DialogM.SubscribeToButtonClick((idx) => 
                                    { 
                                        if (idx == 1) 
                                        {
                                            // The link carries the board lesson's number and task
                                            // id, so it opens that task directly.
                                            string shareLink = "#///" + lessonNum + "/" + taskId;
                                            SC.deepLinkCtrl.Goto(shareLink);
                                            callback(true);
                                        }
                                        else 
                                        {
                                            DialogM.DestroyObj();
                                            callback(false);
                                        }
                                    });                                    
                                });                                
                            }
                            else
                            {
                                Dbg.LogShowOnScreen("not FallBack texture for L# = " + lssn.number);
                            }
                        }
                    }
                }
            }
            // Covers every path that did not start a texture load, so the caller gets exactly one
            // answer on those paths.
            if (!isTextured) callback(false);
        }

        protected override void SetOnStart() 
        {               
            // The board lesson shares its series list with the lessons that earn stickers.
            var tagProp = SC._LessonScene.lesson.GetTagProp();
            lessonIdxs = tagProp.lessonIdxs;
            for (int i = 0; i < lessonIdxs.Length - 1; i++) 
            {
                var lssn = Lesson.GetLessonByIndex(lessonIdxs[i]);
                LessonResult lssnRslt = LessonResult.GetResultFromLocalByLesson(lssn.number, false);
                // A lesson with no local result stays locked even in debug mode; the debug flag
                // only skips the sticker and progress checks.
                if (lssnRslt != null) 
                {
                    if (Settings.HasFlag(Settings.DebugStickers)) 
                    {
                        visibleAnswersIdxs.Add(i);
                    }
                    else if (lssnRslt.isStickerGot && lssn.LessonProgress() >= lessonComletedPc) 
                    {
                        visibleAnswersIdxs.Add(i);
                    }
                }
            }
            AddNaviButtons();
        }        

        /// <summary>
        /// Replaces the base class's buttons with empty holders, one per answer, each carrying an
        /// ItemAnim with its index; the spines are parented to these holders later.
        /// </summary>
        protected override void CreateAnswersButtons(GameObject prefObj, GameObject parentArea, Texture2D[] textures, Texture2D[] bgTextures) 
        {
            Destroy(prefObj);
            this.answerObjects = new GameObject[answers.Count];
            itemsAnims = new ItemAnim[answers.Count];
            for (int i = 0; i < this.answerObjects.Length; i++) 
            {
                this.answerObjects[i] = new GameObject("item_" + i);
                answerObjects[i].transform.SetParent(oWorkArea.transform);
                Vector3 pos = Vector3.zero;
                pos.z = -SC.padding; 
                answerObjects[i].transform.localPosition = pos;
                // All holders sit at the same local z, so the last one's world z serves as the
                // rest depth for every item.
                defZpos = answerObjects[i].transform.position.z;
                ItemAnim itemA = answerObjects[i].AddComponent<ItemAnim>();
                itemA.itemId = i;
                itemsAnims[i] = itemA;
            }
            var workAreacol = oWorkArea.GetComponent<BoxCollider>();
            workAreaSize = workAreacol.size;
            // Turned off so that only 2D colliders take part in the drag raycasts.
            workAreacol.enabled = false;
            var coll2dObj = new GameObject("Coll2dObj");
            coll2dObj.transform.SetParent(oWorkArea.transform);
            coll2dObj.transform.localPosition = Vector3.zero;
            workAreaColl2d = coll2dObj.AddComponent<BoxCollider2D>();
            // Width is cut to 90%, which keeps dragged items a little away from the side edges.
            workAreaColl2d.size = new Vector2(workAreaSize.x * 0.9f, workAreaSize.y);            

            // The square's alpha is taken from PERCENT_WIDTH_TO_MOVE_IN.
            stopSpr = SunSprite.CreateSpriteFromTexture("stopSpr", oWorkArea.transform, Vector2.one * SC.padding * 4, TaskUtils.CreateTexture2x2
                                                        (new Color(1f, 0f, 0f, PERCENT_WIDTH_TO_MOVE_IN)), false, false, 0f, 0f, TaskUtils.Anchor
                                                        .MiddleCenter, "");
            stopSpr.transform.localPosition = new Vector3(0f, 0f, SC.padding);
            stopSpr.gameObject.SetActive(false);
        }

        /// <summary>
        /// Wires each spine's clickable shape to its ItemAnim, measures the items and lays them out
        /// in a left and a right group.
        /// </summary>
        public override void OnAfterLoadSpines() 
        {
            if (skeletonAnimCtrls == null) 
            {
                return;
            }

            Vector2[] objSizes = new Vector2[skeletonAnimCtrls.Length];
            for (int i = 0; i < skeletonAnimCtrls.Length; i++) 
            {
                Vector2 volume = Vector2.zero;                
                // Child 1 is the clickable bounding box; its name minus the "*_" prefix is also
                // the animation name played on release.
                var cleckableBB = skeletonAnimCtrls[i].transform.GetChild(1);
                if (cleckableBB != null) 
                {
                    var itemAnim = answerObjects[i].GetComponent<ItemAnim>();
                    itemAnim.collider2d = cleckableBB.GetComponent<PolygonCollider2D>();
                    volume = itemAnim.collider2d.bounds.size;
                    itemAnim.text = cleckableBB.name.Replace("*_", string.Empty);
                }
                else
                {
                    Dbg.LogShowOnScreen("Not found clickableBB !!! for " + skeletonAnimCtrls[i].name);
                }

                var skeletonData = skeletonsProp[i];
                
                objSizes[i] = volume;
                // An item with no measured size gets a padding-sized square, so the fitter is
                // never given a zero size.
                if (objSizes[i] == Vector2.zero) 
                {
                    objSizes[i] = Vector2.one * SC.padding;
                }
                var convasBB = skeletonAnimCtrls[i].transform.GetChild(0);
                if (convasBB != null) 
                {
                    // Child 0's collider is switched off so the raycast in UpdateThis only hits
                    // the clickable child.
                    convasBB.GetComponent<PolygonCollider2D>().enabled = false;
                }
                else
                {
                    Dbg.LogShowOnScreen("Not found convasBB !!! for " + skeletonAnimCtrls[i].name);
                }
            }
            var retPositions = new Vector2[objSizes.Length];
            // A zero answersScale on the task means PERCENT_WIDTH_TO_MOVE_IN is used as the
            // largest scale.
            float scaleMax = task.answersScale == 0 ? PERCENT_WIDTH_TO_MOVE_IN : task.answersScale;
            var nwLines = new bool[objSizes.Length];
            // Every item but the last starts a new line, so each group becomes a column.
            for (int i = 0; i < nwLines.Length-1; i++) 
            {
                nwLines[i] = true;
            }
            
            // The left group gets the smaller half: with 5 items, indexes 0 and 1 go left and 2 to
            // 4 go right.
            int countLeft = (int)(objSizes.Length / 2f);
            int countRight = objSizes.Length - countLeft;
            SetAllAnswObjsPos(retPositions, objSizes, nwLines, scaleMax, 0, countLeft);
            SetAllAnswObjsPos(retPositions, objSizes, nwLines, scaleMax, countLeft, countRight);
            

        }
        /// <summary>
        /// Lays out count items starting at countSh inside half the work area, then pushes each
        /// item against the group's outer edge.
        /// </summary>
        void SetAllAnswObjsPos(Vector2[] objPositions, Vector2[] objsSizes, bool[] newLines, 
                                      float scaleMax, int countSh, int count) 
        {
            Vector2 outScale = Vector2.zero;
            Vector2 shift = Vector2.zero;
            Vector2[] positions = new Vector2[count];
            Vector2[] sizes = new Vector2[count];
            bool[] nwLines_ = new bool[count];
            for (int i = 0; i < count; i++) 
            {
                positions[i] = objPositions[i + countSh];
                sizes[i] = objsSizes[i + countSh];
                nwLines_[i] = newLines[i + countSh];
            }
            // On tall screens the group may use 60% of the area's width instead of 50%: an aspect
            // of 0.5625 gives ratio 1.78, which is above 1.6.
            float ratio = 1 / SC.mainCamera.aspect;
            // The fitter fills positions and returns one common scale for the whole group.
            var scaleRet = CalcScaleIcon.GetObjsScaleToFitAreaN(sizes, shift, 
                                                       new Vector2(workAreaSize.x * (ratio > 1.6f ? 0.6f : 0.5f),
                                                       workAreaSize.y*1.0f),
                                                       ref positions, outScale, scaleMax);
            bool isLeft = (countSh == 0);
            for (int i = 0; i < positions.Length; i++) 
            {
                int curId = countSh + i;
                var size = sizes[i] * scaleRet;
                Transform trfm = answerObjects[curId].transform;  
                trfm.localScale *= new Vector2(scaleRet, scaleRet);
                if (isLeft) 
                {
                    // Positions are relative to the area centre, so delta is how far the item's
                    // left edge lies right of the area's left edge. With area width 10, x = -2 and
                    // size 2, the edge is at -3, delta is 2, and the item moves left to sit
                    // 2×padding inside the edge.
                    float delta = positions[i].x - size.x * 0.5f + workAreaSize.x * 0.5f;
                    if (delta > 0) 
                    {
                        positions[i].x -= delta - SC.padding * 2;
                    }
                }
                else 
                {
                    // Mirror case: delta is the gap between the item's right edge and the area's
                    // right edge, and the item moves right to leave 2×padding.
                    float rightPos = positions[i].x + size.x * 0.5f ;
                    float delta = workAreaSize.x * 0.5f - rightPos;
                    if (delta > 0) 
                    {
                        positions[i].x += delta - SC.padding * 2;
                    }
                }

                var pos = (Vector3)positions[i];
                pos.z = -SC.padding;
                answerObjects[curId].transform.localPosition = pos;
            }
        }
        public override void OnCreateAnswers() 
        {
            // The board always opens as an opened task, whatever result is stored.
            currStatus = currStatusFromResult = TaskResult.Status.Opened;
        }

        public override void RunTask(bool isNavigationEnable = true) 
        {   
            // The board shows no done panel and passes false for navigation, since AddNaviButtons
            // supplies its own buttons.
            isShowDonePanelOnDone = false; 
            base.RunTask(false);
        }

        protected override void RunAnimOnStart() 
        {
            base.RunAnimOnStart();
            // Plays the animation of the sticker chosen in GetStickerImageFromStickersScene, but
            // only if that sticker is unlocked.
            if (curAnswIdx > -1) 
            {
                for (int i = 0; i < itemsAnims.Length; i++) 
                {
                    var ia = itemsAnims[i];
                    if (ia.isMarked && curAnswIdx == i) 
                    {
                        string stAnim = ia.text;
                        skeletonAnimCtrls[ia.itemId].GetComponent<SkeletAnimControl>().PlayAnim(0, stAnim);  
                    }                    
                }
            }

        }

        protected override void UpdateThis() 
        {
            // The helper animation may run only while nothing is being dragged.
            isCanAnimHelper = dragTrfm == null;

            if (InputS.GetMouseButtonDown(0) && dragTrfm == null) 
            {
                var ray = SC.mainCamera.ScreenPointToRay(posMouse);
                var hit = Physics2D.Raycast(ray.origin, ray.direction, 1000);
                // Only the clickable children, named with "*_", start a drag; the hit collider's
                // grandparent is the answer holder.
                if (hit.collider != null && hit.collider.name.StartsWith("*_"))
                {
                    dragTrfm = hit.collider.transform.parent.parent; 

                    // Stops any running return tween before the item is taken again.
                    dragTrfm.DOKill();
                    itemScrt = dragTrfm.GetComponent<ItemAnim>();
                    // Locked stickers cannot be picked up.
                    if (!itemScrt.isMarked) 
                    {
                        dragTrfm = null;
                        return;
                    }
                    itemScrt.collider2d = hit.collider;
                    itemScrt.startPosition = dragTrfm.position;
                    deltaPos = dragTrfm.position - posDrag;
                    
                    
                    // Lifts the dragged item 2×padding nearer the camera, so it is drawn over the
                    // resting items.
                    dragPosZ = defZpos - SC.padding * 2;
                    SC.soundControl.PlayNewAudioOnce(SC.soundControl.buttonClickDown);
                    if (!isStop) 
                    {
                        itemScrt.startPosition = (Vector2)dragTrfm.position;
                    }
                }
            }
            else if (InputS.GetMouseButtonUp(0) && dragTrfm != null) 
            {
                SC.soundControl.PlayNewAudioOnce(SC.soundControl.buttonClickUp);
                string stAnim = itemScrt.text;
                skeletonAnimCtrls[itemScrt.itemId].GetComponent<SkeletAnimControl>().PlayAnim(0, stAnim);  
                var listA = itemsAnims.ToList();                    
                // Items are ordered farthest first by their z before the drop; the dragged item is
                // still at its lifted depth here.
                listA = listA.OrderByDescending(x => x.transform.localPosition.z).ToList();
                // Subtracting diff undoes the last step if that step had left the work area.
                var pos = posDrag - diff;
                pos.z = defZpos;
                dragTrfm.position = pos + (Vector3)deltaPos;
                if (isStop) 
                {
                    if (stopSpr.gameObject.activeSelf) 
                    {
                        stopSpr.gameObject.SetActive(false);
                    }
                    var sp = itemScrt.startPosition;
                    sp.z = defZpos;
                    itemScrt.startPosition = sp;
                    dragTrfm.DOMove(itemScrt.startPosition, 0.2f).OnComplete(() => {});
                    
                }
                else 
                {
                    itemScrt.startPosition = (Vector2)dragTrfm.position;
                }
                float dZ = defZpos;
                // The last, nearest entry keeps defZpos and the others move back 0.5 per step in
                // list order. With 4 items, entries 2, 1 and 0 get defZpos + 0.5, + 1.0 and + 1.5,
                // so the most recently dropped item ends in front.
                for (int i = listA.Count - 2; i >= 0; i--) 
                {
                    dZ += .5f;
                    var posA = listA[i].transform.position;
                    posA.z = dZ;
                    listA[i].transform.position = posA;
                }
                
                dragTrfm = null;                    
            }
            if(dragTrfm != null) 
            {                
                // Each frame starts with no correction; it is set again below only if this step
                // leaves the area.
                diff = Vector3.zero;
                dragPosPrev = dragTrfm.position;
                dragTrfm.position = new Vector3(posDrag.x, posDrag.y, dragPosZ) + (Vector3)deltaPos;                
                isStop = false;
                if (stopSpr.gameObject.activeSelf) 
                {
                    stopSpr.gameObject.SetActive(false);
                }

                var workAreaBB = workAreaColl2d.bounds;
                // Centres are flattened to z = 0 so the containment test is purely 2D.
                workAreaBB.center = new Vector3(workAreaBB.center.x, workAreaBB.center.y, 0);
                var btnBB = itemScrt.collider2d.bounds;
                btnBB.center = new Vector3(btnBB.center.x, btnBB.center.y, 0);

                if(isStop) 
                {
                    stopSpr.Size = btnBB.size;
                    Vector3 posSp = btnBB.center;
                    posSp.z = itemScrt.transform.position.z - SC.padding;
                    stopSpr.transform.position = posSp;
                }
                else 
                {
                    Vector3 pos = dragTrfm.position;
                    // If the item's clickable centre left the area, the move is undone by
                    // subtracting this frame's displacement from the position.
                    if (workAreaBB.Contains(btnBB.center))
                    {
                        if (stopSpr.gameObject.activeSelf) 
                        {
                            stopSpr.gameObject.SetActive(false);
                        }
                    }
                    else 
                    {
                        dragPosPrev.z = 0;
                        diff = pos - dragPosPrev;
                        pos -= diff;
                        dragTrfm.position = pos;
                    }
                    // Keeps the start position in step with the last accepted drag position.
                    itemScrt.startPosition = (Vector2)pos;
                }

            }
        }

        
        /// <summary>
        /// Hides the standard navigation bar and puts a home button in the bottom-left corner and a
        /// share button in the bottom-right corner, each 5×padding square.
        /// </summary>
        private void AddNaviButtons() 
        {
            isVisibleNavigationBar = false;
            SC._NavigationBar.SetVisible(false);

            var buttonSize = new Vector2(SC.padding * 5, SC.padding * 5);
            var point = new Vector3(0, -SC.ScreenHeight / 2 + buttonSize.y / 2 + SC.padding * 0.7f, SC.naviBarPosZ);
            point.x = -SC.ScreenWidth / 2 + SC.padding + buttonSize.x / 2;
            var butHome = ButtonS_UI.CreateButtonS(transform, point, SC.ButtonTypes.Home, 
                                                    buttonSize, SC.ButtonColors.Red);

            butHome.SubscribeOnButtonClick(name => 
            {
                SC._LessonNavigation.GoHome(); 
                // The shop advert shows at most once (unless the debug flag is set), and only when
                // more than 100 additional scores have been collected; showing it skips the rate
                // prompt on that click.
                if(!Settings.IsWasShownShopAdvert || Settings.HasFlag(Settings.DebugStickers)) 
                {
                    if (Scores.TotalAdditionalScores > 100) 
                    {
                        Settings.IsWasShownShopAdvert = true;
                        ShowShopAdvertDialog();   
                        return;
                    }                    
                }
                // The PlayerPrefs flag limits the system rate prompt to one showing.
                if (PlayerPrefs.GetInt("SystemRateAppShown", 0) == 0) 
                {
                    PlatformAPIs.GoToRateApp(true);
                    PlayerPrefs.SetInt("SystemRateAppShown", 1);                        
                }
            });
            point.x = SC.ScreenWidth / 2 - SC.padding - buttonSize.x / 2;
            var butShare = ButtonS_UI.CreateButtonS(transform, point, PlatformAPIs.ShareButtonType, 
                                                         buttonSize, SC.ButtonColors.Red);
            butShare.SubscribeOnButtonClick((name) => 
            {
                var bbox = new Bounds();
                // The captured area spans the full width and 90% of the height, raised slightly:
                // with a height of 1000, it is 900 tall and centred at y = 23.
                float topBottomH = SC.ScreenHeight * 0.9f;
                float topBottomY = (SC.ScreenHeight - topBottomH) * 0.23f;
                bbox.center = new Vector3(0, topBottomY, 0);
                bbox.size = new Vector3(SC.ScreenWidth, topBottomH, 1);
                ShowShareDialogForPicture(bbox, false);                
            });
        }
        /// <summary>
        /// Without a video name the dialog shows the diamond count and OK opens the shop; with one
        /// it shows the video texts and OK follows a fixed deep link. Either button closes the
        /// dialog.
        /// </summary>
        public static void ShowShopAdvertDialog(string videoName = "") 
        {
            string[] _buttons = {Localization.Translate("Cancel"), Localization.Translate("OK")};
            string txt = Localization.Translate("YouHave") + $" {Scores.TotalAdditionalScores} " +
                                    Localization.Translate("diamonds!");
            string message = Localization.Translate("StickerUse");
            if (!string.IsNullOrEmpty(videoName)) 
            {
                txt = Localization.Translate("LessonHaveVideo");
                message = Localization.Translate("StickerWatch");
            }
            DialogM.Show("info", txt, message , _buttons, false, false, false);
            DialogM.SubscribeToButtonClick((idx) => 
            { 
                if (idx == 1) 
                {
                    if (!string.IsNullOrEmpty(videoName)) 
                    {
                        string shareLink = "#///795/11014";
                        SC.deepLinkCtrl.Goto(shareLink);
                    }
                    else 
                    {
                        SC.LoadShopScene(); 
                    }
                    DialogM.DestroyObj();
                }                    
                else 
                {
                    DialogM.DestroyObj();
                }
            });
        }

        /// <summary>
        /// Greys out locked stickers at 65% alpha and marks unlocked ones as draggable, for every
        /// series position except the last, up to the number of items.
        /// </summary>
        public override void OnAfterLoadResult() 
        {
            for (int i = 0; i < lessonIdxs.Length - 1; i++) 
            {
                if (i >= itemsAnims.Length) 
                {
                    break;
                }
                if (!visibleAnswersIdxs.Contains(i)) 
                {
                    var mat = skeletonAnimCtrls[i].GetComponent<Renderer>().material;
                    mat.shader = Shader.Find("Sprites/GrayScale"); 
                    mat.color = new Color(1, 1, 1, 0.65f);
                }
                else            
                {
                    itemsAnims[i].isMarked = true;
                }
            }
            // When there are more items than sticker-owning lessons, the last item is always
            // marked as unlocked.
            if (itemsAnims.Length > lessonIdxs.Length - 1) 
            {
                var idx = itemsAnims.Length - 1;
                if (visibleAnswersIdxs.Contains(idx)) 
                {
                    visibleAnswersIdxs.Add(idx);
                }
                itemsAnims[idx].isMarked = true;
            }
        }

        /// <summary>
        /// Reads entries of the form "x:y:z;" and applies them in order as the items' local
        /// positions. A missing z becomes -12, and a part that fails to parse becomes 0.
        /// </summary>
        public override void LoadResult()
        {
            if (result != null && !string.IsNullOrEmpty(result.answersStr))
            {
                string[] poss = result.answersStr.Split(';', StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < poss.Length; i++)
                {
                    string[] stPos = poss[i].Split(':', StringSplitOptions.RemoveEmptyEntries);
                    string stX = stPos[0];
                    string stY = stPos[1];
                    string stZ = stPos.Length > 2 ? stPos[2] : "-12";
                    float.TryParse(stX, out float x);
                    float.TryParse(stY, out float y);
                    float.TryParse(stZ, out float z);
                    var pos = new Vector3(x, y, z);
                    answerObjects[i].transform.localPosition = pos;
                }
            }
        }
        public override void SaveResult()
        {
            // Nothing is saved in preview mode or before loading has finished, so the initial
            // layout does not overwrite a stored arrangement.
            if (PreviewMode || !_loaded) return;
            if (task == null)
            {
                Debug.LogWarning("no task init, can't save result!");
                return;
            }
            string answersStr = string.Empty;
            for (int i = 0; i < answerObjects.Length; i++)
            {
                Vector3 pos = answerObjects[i].transform.localPosition;
                // Two decimals per coordinate: (1.234, -2, -12) is written as
                // "1.23:-2.00:-12.00;", the format LoadResult reads back.
                answersStr += pos.x.ToString("f2") + ":" + pos.y.ToString("f2") + ":" + pos.z.ToString("f2") + ";";
            }
            TaskChooseAnswersResult result = new TaskChooseAnswersResult(task.taskId);
            if (!string.IsNullOrEmpty(answersStr)) result.answersStr = answersStr;
            else result.answerIds = null;
            SaveCurrentResult(result);
        }

        /// <summary>
        /// The board has no correct answer, so this check always reports false.
        /// </summary>
        public override bool CheckAllCorrect(bool isLoad = false)
        {             
            return false; 
        }
    }
}
