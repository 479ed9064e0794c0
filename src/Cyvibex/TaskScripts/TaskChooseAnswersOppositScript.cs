/*
 * Shows answers as two-sided circle cards that turn 180° about Y on a release over the card, with
 * a second texture and caption on the back. SetOnStart gathers the back captions and the tail
 * side, and SetAreas finds the speech-bubble area. CreateAnswersButtons lays out the template from
 * CreateOppositPref and stamps each card's ItemAnim with its text, index and answer id. The press
 * and release hooks turn cards, play sounds and refresh the bubble; SaveResult and LoadResult
 * store and restore selections through those answer ids.
 */
using Cyvibex.Models.Results;
using Cyvibex.Models.Tasks;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Utils;
using UnityEngine;

namespace Cyvibex.TaskScripts
{
    public class TaskChooseAnswersOppositScript : TaskChooseAnswersScript
    {
        /// <summary>
        /// Back-side caption for each answer index, filled in SetOnStart and read in
        /// CreateAnswersButtons.
        /// </summary>
        private string[] textShortOpposit;
    
        protected override void SetOnStart()
        {
            // Any tail orientation other than empty or "left" turns the tail right.
            if (!string.IsNullOrEmpty(task.tailOrient) && task.tailOrient != "left")
            {
                tailRightOrient = true;
            }
            
            textShortOpposit = new string[task.answers.Length];
            for (int i = 0; i < task.answers.Length; i++)
            {
                // The back caption is the answer's second image text. With fewer than two,
                // "opposit" plus the index is used, for example "opposit2" for answer 2.
                if (task.answers[i].imageTexts != null &&  task.answers[i].imageTexts.Length > 1)
                {
                    textShortOpposit[i] = task.answers[i].imageTexts[1];
                }
                else
                {
                    textShortOpposit[i] = "opposit" + i;
                }
            }
        }
        
        protected override void SetAreas(Task.Area[] areasData, BoxCollider bkgCollider)
        {
            base.SetAreas(areasData, bkgCollider);

            // The area named "bubble" gives the size and object of the speech bubble refreshed in
            // ClickUpItemEffect. If several match, the last wins; if none match, these fields are
            // not changed here.
            for (int i = 0; i < areasData.Length; i++)
            {
                if (areasData[i].name == "bubble")
                {
                    bubbleAreaSize = new Vector2(areasData[i].rect.width, areasData[i].rect.height);
                    oBubbleUI = areasData[i].oArea;
                }
            }
        }
        
        /// <summary>
        /// Builds the card template in code: a root with ItemAnim, a 210×250 collider, a
        /// CircleSprite and the tag "item", placed off screen at twice the screen height on every
        /// axis. It has children for the caption tail, contour, selection glow and background, and
        /// CircleSprite is given the contour and glow objects.
        /// </summary>
        private GameObject CreateOppositPref()
        {
            var sizeObj = new Vector3(210f, 250f, 0.2f);
            var oCircle = new GameObject("prefOpposit", typeof(ItemAnim));
            oCircle.AddComponent<BoxCollider>().size = sizeObj;
            oCircle.transform.localPosition = Vector3.one * (CyvibexController.ScreenHeight * 2);
            var circleSpr = oCircle.AddComponent<CircleSprite>();
            oCircle.tag = "item";
            
            ///Tail;
            var texSize = new Vector2(152f, 45f);
            SunSprite tailSpr = SunSprite.CreateSpriteFromCollection("shortBubble", oCircle.transform, texSize, "TaskCollection", "short_ansers_shadow_bubble", true,
                false, new Vector4(0f, 0.1f, 0f, 0.1f), 1f, TaskUtils.Anchor.MiddleCenter, false);
            tailSpr.transform.localPosition = new Vector3(0, 101.3f, 5);

            ///Contour
            texSize = new Vector2(197f, 197f);
            SunSprite sprContour = SunSprite.CreateSpriteFromCollection("contourSprite", oCircle.transform, texSize, "FrameCollection", "circle_frame_4", false,
                false, 0f, 1f, TaskUtils.Anchor.MiddleCenter, false);
            sprContour.transform.localPosition = new Vector3(0, -22.4f, -15);
            sprContour.transform.eulerAngles = new Vector3(0, -180, 0);

            SunSprite sprContourSel = SunSprite.CreateSpriteFromCollection("contSelSpriteSpr", oCircle.transform, new Vector2(255f, 255f), "TaskCollection", "glitter", false,
                false, 0f, 1f, TaskUtils.Anchor.MiddleCenter, false);
            sprContourSel.transform.localPosition = new Vector3(0, -22.4f, -2);
            sprContourSel.transform.eulerAngles = new Vector3(0, 180, 0);
        
            /// Bg; 
            texSize = new Vector2(192f, 192f);
            SunSprite sprBg = SunSprite.CreateSpriteFromCollection("circlebg", oCircle.transform, texSize, "FrameCollection", "circleR40", false,
                false, 0f, 1f, TaskUtils.Anchor.MiddleCenter, false);
            sprBg.transform.localPosition = new Vector3(0, -21.8f, 0);
            sprContourSel.transform.eulerAngles = new Vector3(0, -180, 0);
        
            circleSpr.conturObj = sprContour.gameObject;
            circleSpr.conturSel = sprContourSel.gameObject;
        
            return oCircle;
        }
        
        protected override GameObject GetAreaPrefabs()
        {
            return CreateOppositPref();
        }
        
        protected override void CreateAnswersButtons(GameObject prefObj, GameObject parentArea, Texture2D[] textures, Texture2D[] texturesOpp)
        {
            // Cards are laid out columnCount by rowCount under parentArea with front and back
            // textures. The fixed (20, 20) and -65 are passed straight to the layout helper.
            answerObjects = TaskUtils.CreateCircleSpriteInArea(
                prefObj, prefSize, 
                textures, texturesOpp, 
                parentArea, 
                columnCount, rowCount, 
                new Vector2(20, 20), -65);
    
            for (int i = 0; i < answerObjects.Length; i++)
            {
                var oBubbleShort = answerObjects[i].transform.Find("shortBubble");
    
                /// Text
                if (string.IsNullOrEmpty(texShortNames[i]))
                {
                    oBubbleShort.GetComponent<Renderer>().enabled = false; 
                }
                else
                {
                    var textBubble = UTextCreate.CreateUiTextGO(oBubbleShort.gameObject, "TextMesh", true);
                    float bubbleTextPosY = 7 + 1;
                    textBubble.transf.localPosition = new Vector3(0, bubbleTextPosY, -1f);
                    textBubble.color = CyvibexController.defaultBlackColor;
                    textBubble.FontSize(40, 15);
                    
                    Vector3 size = textBubble.rectTransform.parent.GetComponent<BoxCollider>().size; 
                    size *= 0.92f; 
                    textBubble.TextContainerSize = size;
                    textBubble.text = texShortNames[i];
                    
                    // The back caption sits at z 2 behind the front one, at z -1, and is turned
                    // 180° so it reads correctly once the card turns. Both use a box of 92% of the
                    // bubble collider on every axis.
                    var textBubbleOpp = UTextCreate.CreateUiTextGO(oBubbleShort.gameObject, "TextMeshO", true);
                    textBubbleOpp.transf.localPosition = new Vector3(0, bubbleTextPosY, 2f);
                    textBubbleOpp.transf.localRotation = Quaternion.Euler(0, 180, 0);
                    textBubbleOpp.color = CyvibexController.defaultBlackColor;
                    textBubbleOpp.FontSize(40, 15);
                    textBubbleOpp.TextContainerSize = size;
                    textBubbleOpp.text = textShortOpposit[i];
                }
    
                // idMark holds the answer's id, which SaveResult writes and LoadResult matches;
                // itemId holds the grid index.
                answerObjects[i].GetComponentInChildren<ItemAnim>().text = answerTxts[i];
                answerObjects[i].GetComponentInChildren<ItemAnim>().itemId = i;
                answerObjects[i].GetComponentInChildren<ItemAnim>().idMark = task.answers[i].id;
            }
            isSelectOnUpButton = true;
        }
        
        public override void SetPause(bool value)
        {
            base.SetPause(value);
            // Disabling the component while paused stops Unity's per-frame callbacks on it.
            enabled = !value;
        }
        
        protected override void ClickDownItemEffect(int idx, bool isSelect, bool isLoad = false)
        {
            var ia = answerObjects[idx].GetComponentInChildren<ItemAnim>();
            var oCircle = ia.gameObject;
            oCircle.GetComponentInChildren<CircleSprite>().SelectEffect(isSelect);

            // Only a restore of a selected card turns it here; a live press only shows the select
            // effect, and the turn happens on release.
            if (isLoad && isSelect)
            {
                // A target rotation whose quaternion y is 0 is the unturned face, so the card aims
                // for 180°, otherwise back to 0. Euler(0, 180, 0) has quaternion y 1, so the two
                // states are told apart this way, and SetCounturPos is told which way the card
                // goes.
                int isRot = ia.targetRotation.y == 0 ? 180 : 0;
                oCircle.GetComponentInChildren<CircleSprite>().SetCounturPos(ia.targetRotation.y == 0? true : false);
                ia.targetRotation = Quaternion.Euler(0, isRot, 0);
                ia.animToRotation = true;
            }
        }
    
        protected override void ClickUpItemEffect(int idx, bool isClickOutsideButton = false)
        {
            var ia = answerObjects[idx].GetComponentInChildren<ItemAnim>();
            var oCircle = ia.gameObject;
            oCircle.GetComponentInChildren<CircleSprite>().SelectEffect(ia.isSelected);
    
            if (!isClickOutsideButton)
            {
                // Every release on the card turns it, whether it was selected or deselected, and
                // marks an answer as given.
                int isRot = (ia.targetRotation.y == 0) ? 180 : 0;
                oCircle.GetComponentInChildren<CircleSprite>().SetCounturPos(ia.targetRotation.y == 0? true : false);
                ia.targetRotation = Quaternion.Euler(0, isRot, 0);
                ia.animToRotation = true;
                
                if(ia.isSelected)
                {
                    // Selecting plays the answer's own voiceover when it has a sound path,
                    // otherwise a random bell.
                    if(idx >-1 && !string.IsNullOrEmpty(task.answers[idx].imageSoundPath))
                    {
                        playVoiceover4Answer(task.answers[idx].imageSoundPath);
                    }
                    else
                    {
                        CyvibexController.soundControl.PlayRandomAudio(CyvibexController.soundControl.bells, "bell_");
                    }
                }
            
                isAnswerGiven = true;
            
                // The bubble is refreshed only when a bubble area was found and answerText is not
                // empty.
                if (oBubbleUI != null && !string.IsNullOrEmpty(answerText))
                {
                    oBubbleUI.GetComponentInChildren<BubbleUI_Script>().BubbleAllUpdate(sTitle, answerText, bubbleAreaSize);
                }
            }
        }
    
        protected override bool AnimHelperT(int targetAnswerIdx)
        {
            Vector3 target = answerObjects[targetAnswerIdx].transform.position;;
            // The hand starts half the first card's contour height below the target.
            float dy = answerObjects[0].transform.Find("contourSprite").GetComponent<tk2dSlicedSprite>().dimensions.y / 2;
            Vector3 source = target;
            source.y -= dy;

            HandHelper.Instance.AnimHelper(target, source, Vector3.zero, "pause(0.2);move1(1.0);clreal(0.9);move2(0.5)");
            return true;
        }
        
        public override void SaveResult()
        {
            // Returns without saving in preview mode, while _loaded is false, or with no task or
            // no cards.
            if (PreviewMode || !_loaded)
            {
                return;
            }
            
            if (task == null)
            {
                Debug.LogWarning("no current task init, can't save result!");
                return;
            }
            
            if (answerObjects == null || answerObjects.Length == 0)
            {
                Debug.LogWarning("no set buttonsCirc, can't save result!");
                return;
            }
            
            int[] arrayRes = new int[answerObjects.Length];
            int resCount = 0;
            // Collects the idMark of selected cards, in card order, into a buffer sized for all
            // cards, then copies the first resCount into an exact-size array. Example: selected
            // cards with ids 7 and 9 give [7, 9].
            for (int i = 0; i < answerObjects.Length; i++)
            {
                ItemAnim ia = answerObjects[i].GetComponentInChildren<ItemAnim>();
                if (ia.isSelected)
                {
                    arrayRes[resCount] = ia.idMark;
                    resCount++;
                }
            }
            
            int[] resArray = new int[resCount];
            for (int i = 0; i < resCount; i++)
            {
                resArray[i] = arrayRes[i];
            }
            
            TaskChooseAnswersResult res = new TaskChooseAnswersResult(task.taskId);
            // No selection is stored as null answerIds rather than as an empty array.
            if (resArray.Length != 0)
            {
                res.answerIds = resArray;
            }
            else
            {
                res.answerIds = null;
            }
    
            base.SaveCurrentResult(res);
        }
    
        public override void LoadResult()
        {
            TaskChooseAnswersResult res = (TaskChooseAnswersResult)LessonResult.GetTaskResult(task);
            if (res != null)
            {
                // The status is restored whenever a result exists, even one with no answers.
                currStatus = res.status;
            }
            
            if (res != null && res.answerIds != null && res.answerIds.Length != 0)
            {
                // Each saved id selects every card whose idMark matches, and correctness is then
                // checked once; cards whose ids were not saved are left as they are.
                for (int j = 0; j < res.answerIds.Length; j++)
                {
                    for (int k = 0; k < answerObjects.Length; k++)
                    {
                        if (answerObjects[k].GetComponent<ItemAnim>().idMark == res.answerIds[j])
                        {
                            SelectButton(k, true);
                        }
                    }
                }
                CheckAllCorrect(true);
            }
        }
    }
}
