/*
 * Lays out and animates choose-answer items drawn as circles, wide rectangles or small squares,
 * each holding an image or a Spine skeleton and a caption. Layout runs through the base-class
 * hooks: GetAreaPrefabs gives the item template, SetAreasGridProperty gives the grid padding and
 * spacing, and SetItemsToAreas fills the items and returns the height they take. LoadSpines
 * gathers the answers' spines and, once the loader calls back, SetSpineGO places each skeleton
 * inside its answer, matched by the answer index stored in idImage. The press and release hooks
 * scale items, switch checkboxes and show a text panel that a coroutine hides after a delay;
 * ShowTextWithDelayCo is shared between them so only one delayed hide runs at a time.
 */
using Cyvibex.Models.Tasks;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Utils;
using System;
using System.Collections.Generic;
using UnityEngine;
using DG.Tweening;
using System.Collections;

namespace Cyvibex.TaskScripts
{
    public class TaskChooseAnswersImagesScript : TaskChooseAnswersScript
    {
        /// <summary>
        /// Story spines in answer order. Entry i is read together with loaded skeleton i in
        /// SetSpineGO, and its idImage holds the index of the answer it belongs to.
        /// </summary>
        protected List<Models.TaskParts.prSpine> storySpinesLst = new List<Models.TaskParts.prSpine>();
        /// <summary>
        /// Controllers handed back by the spine loader, kept after SetSpineGO parents them under
        /// their answer items.
        /// </summary>
        protected SkeletAnimControl[] skeletonAnimCtrls;
        /// <summary>
        /// Skeleton data of each loaded controller, in the same order as skeletonAnimCtrls.
        /// </summary>
        protected SkeletonData[] skeletonsProp;
        /// <summary>
        /// Handle of the pending delayed-hide coroutine, null when none runs. ClickUpItemEffect
        /// starts one only while this is null, ClickDownItemEffect stops it, and the coroutine
        /// itself clears it when its move tween completes.
        /// </summary>
        private Coroutine ShowTextWithDelayCo;
        
        protected override void SetOnStart()
        {
            isSelectOnUpButton = true;
        }
        
        protected override GameObject GetAreaPrefabs()
        {
            GameObject gameObject = null;
            // Circle loads a ready-made prefab. Rect and Square only make an empty placeholder
            // whose RectTransform sets the cell size, derived from the work area's BoxCollider:
            // for a 1000×800 collider, Rect is 900×80 and Square is 64×80. Any other item type
            // returns null.
            switch (task.itemType)
            {
                case TaskChooseAnswers.ItemType.Circle:
                    gameObject = (GameObject)GameObject.Instantiate(Resources.Load("Prefabs/tk2d_1/Circle"));
                break;
                case TaskChooseAnswers.ItemType.Rect:
                    gameObject = new GameObject("ItemSize");
                    gameObject.AddComponent<RectTransform>().sizeDelta = new Vector2(oWorkArea.GetComponent<BoxCollider>().size.x * 0.9f, oWorkArea.GetComponent<BoxCollider>().size.y * 0.1f);
                break;
                case TaskChooseAnswers.ItemType.Square:
                    gameObject = new GameObject("ItemSize");
                    gameObject.AddComponent<RectTransform>().sizeDelta = new Vector2(oWorkArea.GetComponent<BoxCollider>().size.y * 0.08f, oWorkArea.GetComponent<BoxCollider>().size.y * 0.1f);
                break;
            }
            return gameObject;
        }
        
        protected override void SetAreasGridProperty(out Vector2 areaPadding, out Vector2 areaSpacing, out Color areasColor)
        {
            areaPadding = new Vector2(0f, 0f);
            areaSpacing =  itemsSpacing != Vector2.zero ? itemsSpacing : new Vector2(0, 0);
            // A default Color is fully transparent black; it is kept only for item types outside
            // the three cases below.
            areasColor = new Color();
            
            switch (task.itemType)
            {
                case TaskChooseAnswers.ItemType.Circle:
                    areaPadding = itemsPadding != Vector2.zero ? itemsPadding : Vector2.zero;
                    areasColor = new Color(1, 1, 1, 0f);
                break;
                case TaskChooseAnswers.ItemType.Rect:
                    // A zero itemsPadding counts as unset, so Rect falls back to three paddings
                    // across and one and a half down; with padding 10 that gives (30, 15). Rect
                    // and Square areas are half-transparent white, circles fully transparent.
                    areaPadding = itemsPadding != Vector2.zero ? itemsPadding : new Vector2(CyvibexController.padding * 3f, CyvibexController.padding * 1.5f);
                    areasColor = new Color(1, 1, 1, 0.5f);
                break;
                case TaskChooseAnswers.ItemType.Square:
                    areaPadding = itemsPadding != Vector2.zero ? itemsPadding : new Vector2(CyvibexController.padding * 1.5f, CyvibexController.padding * 1.5f);
                    areasColor = new Color(1, 1, 1, 0.5f);
                break;
            }
            
            // Spine mode replaces any padding and spacing chosen above, item settings included,
            // with half a padding on both axes; with padding 10 both become (5, 5).
            if (task.isSpineMode)
            {
                areaPadding = Vector2.one * CyvibexController.padding * 0.5f;
                areaSpacing = Vector2.one * CyvibexController.padding * 0.5f;
            }
        }
        
        protected override float SetItemsToAreas(GameObject prefObj, Texture2D[] textures, Color[] areasColors, string[] texts
            , bool isBgTextures = false)
        {
            // Clear means no font colour was set, so captions fall back to white.
            Color bubbleTextColor = itemFontColorDef == Color.clear ? Color.white : itemFontColorDef; 
        
            switch (task.itemType)
            {
                case TaskChooseAnswers.ItemType.Circle:
                    
                    // Circle items get sprites built from the textures, then SetImageTexts fills
                    // each one's short caption bubble.
                    GameObject[] circleSprites = TaskUtils.CreateCircleSprites(answerObjects, prefObj, textures);
                    
                    SetImageTexts(circleSprites, texts);
                break;
                case TaskChooseAnswers.ItemType.Rect:

                    Vector2[] textAnchors = null;
                    // A first-answer anchor of (-1, -1) marks anchors as unset and leaves
                    // textAnchors null. Otherwise every answer's anchor is copied, so all answers
                    // are taken to carry one when the first does.
                    if (answers[0].textAnchor != Vector2.one * -1f)
                    {
                        textAnchors = new Vector2[answers.Count];
                        
                        for (int i = 0; i < answers.Count; i++)
                        {
                            textAnchors[i] = answers[i].textAnchor;
                        }
                    }
                    
                    // In spine mode no textures are passed, so the rectangles get text and
                    // background only; SetSpineGO adds the skeletons to these items later.
                    TaskUtils.CreateImageTextPlholder(answerObjects, task.isSpineMode ? null : textures, texts, areasColors, 
                        bubbleTextColor, CyvibexController.padding, null, 
                        isBgTextures, false, textAnchors, true, 
                        task.itemType, task.sharedAnswersBackground, task.isFillShape);
                break;
                case TaskChooseAnswers.ItemType.Square:
                            
                    // Squares show a checkmark unless checkMarkDisable is set, and use no text
                    // anchors.
                    TaskUtils.CreateImageTextPlholder(answerObjects, textures, texts, areasColors, 
                        bubbleTextColor, CyvibexController.padding, null, 
                        isBgTextures, !task.checkMarkDisable, null, true, 
                        task.itemType, task.sharedAnswersBackground, task.isFillShape);
                break;
            }
            
            float workAreaHeight = 0;
            int lastIndex = answerObjects.Length - 1;
            if (answerObjects != null)
            {
                // Height runs from the first item's top to the last item's bottom, plus one
                // padding. This assumes the first item is highest and the last lowest. Example:
                // first at y 200, last at y -200, both 100 high, padding 10 gives 400 + 50 + 50 +
                // 10 = 510.
                workAreaHeight = answerObjects[0].transform.localPosition.y - answerObjects[lastIndex].transform.localPosition.y +
                            answerObjects[0].GetComponent<BoxCollider>().size.y / 2 + answerObjects[lastIndex].GetComponent<BoxCollider>().size.y / 2 +
                            CyvibexController.padding;
            }

            return workAreaHeight;
        }
        
        protected override void LoadSpines(Action callback)
        {
            for (int i = 0; i < answers.Count; i++)
            {
                if (answers[i].storySpine != null)
                {
                    // The answer index is stamped into idImage before queueing, so skeleton i
                    // still finds its answer when some answers have no spine. Example: spines on
                    // answers 0 and 2 give list entries with idImage 0 and 2.
                    answers[i].storySpine.idImage = i;
                    storySpinesLst.Add(answers[i].storySpine);
                }
            }
            
            // The callback runs after the skeletons are loaded and placed, or at once when there
            // is nothing to load.
            if (storySpinesLst != null && storySpinesLst.Count > 0)
            {
                SpineLoader.LoadSpineSkeletons(gameObject, storySpinesLst.ToArray(), delegate(SkeletAnimControl[] skAnimCtrls)
                {
                    SetSpineGO(skAnimCtrls);
                    callback.Invoke();
                });
            }
            else
            {
                callback.Invoke();
            }
        }
        
        /// <summary>
        /// Fits each loaded skeleton into its answer item: it scales the skeleton, moves its canvas
        /// centre onto the item, shifts it by the answer's image anchor, and refits and shifts the
        /// caption to match.
        /// </summary>
        private void SetSpineGO(SkeletAnimControl[] skAnimCtrls)
        {
            skeletonAnimCtrls = skAnimCtrls;
            if (answerObjects == null)
            {
                Dbg.LogShowOnScreen("SetSpineGO: answerObjects not found!");
                return;
            }
            
            // Outside Stickers view, skeletons are fitted to the item sprite. In Stickers view
            // they keep scale 1 or the answer's spineScale, and get no anchor shift.
            bool defSpineScale = task.view != TaskChooseAnswers.View.Stickers;
            
            Vector2 spriteTextureSize = Vector2.zero;
            if (defSpineScale)
            {
                // The reference size comes from the first answer only, so every item is treated as
                // that size. A sliced sprite's drawn size is dimensions times scale; without one,
                // the collider size is used.
                var sliceableSprite = answerObjects[0].GetComponent<tk2dSlicedSprite>();
                if (sliceableSprite != null)
                {
                    spriteTextureSize = sliceableSprite.dimensions * sliceableSprite.scale;
                }
                else
                {
                    spriteTextureSize = answerObjects[0].GetComponent<BoxCollider>().size;
                }
            }
            
            skeletonsProp = new SkeletonData[skAnimCtrls.Length];

            for (int i = 0; i < skAnimCtrls.Length; i++)
            {
                skeletonsProp[i] = skAnimCtrls[i].skeleton; 
            }

            // Skeleton i belongs to the answer whose index is kept in idImage of story spine i.
            for (int i = 0; i < skAnimCtrls.Length; i++)
            {
                int answerIdx = storySpinesLst[i].idImage;
                var skel = skAnimCtrls[i].skeleton;
                
                skeletonAnimCtrls[i].transform.SetParent(answerObjects[answerIdx].transform);

                // A zero canvas would divide by zero in the ratios below, so it is set to 500 on
                // both axes and logged. Placement is then only approximate.
                if (skel.canvasSize.x == 0 || skel.canvasSize.y == 0)
                {
                    skel.canvasSize = Vector2.one * 500f;
                    Dbg.LogShowOnScreen("SetSpineGO: skel.canvasSize = 0! Set not properly Scale and Position! name: " + skel.name);
                }
                
                float scaleSpine = 1f;
                if (defSpineScale)
                {
                    float skeletonToSpriteDiviHeight = spriteTextureSize.y / skel.canvasSize.y;
                    float skeletonToSpriteDiviWidth = spriteTextureSize.x / skel.canvasSize.x;

                    // The smaller ratio makes the whole canvas fit inside the sprite. Example: a
                    // 300×200 sprite and a 500×500 canvas give 0.4 and 0.6, so the scale is 0.4.
                    scaleSpine = skeletonToSpriteDiviHeight < skeletonToSpriteDiviWidth
                        ? skeletonToSpriteDiviHeight
                        : skeletonToSpriteDiviWidth;
                }
                else if (answers[answerIdx].spineScale != 1f)
                {
                    // A spineScale of exactly 1 leaves the default, so only other values change
                    // the size.
                    scaleSpine = answers[answerIdx].spineScale;
                }
                
                Vector2 canvSize = skel.canvasSize * scaleSpine;

                // siX and siY both equal scaleSpine, because canvSize is the canvas multiplied by
                // one scalar.
                float siY = canvSize.y / skel.canvasSize.y;
                float siX = canvSize.x / skel.canvasSize.x;

                // The canvas centre in scaled units; the skeleton is then moved by its negative so
                // that centre lands on the item's origin. The z of 1 is dropped by the Vector2.
                Vector2 firstSkelPos = new Vector3(skel.canvasCentre.x * siX, skel.canvasCentre.y * siY, 1);

                var skeletonTransf = skeletonAnimCtrls[i].transform;
                // Multiplying rather than assigning keeps any scale the loader already set on the
                // skeleton.
                skeletonTransf.localScale *= new Vector2(siX, siY);
                
                float texWidth = skel.canvasSize.x * scaleSpine;

                float shiftWidht = 0;
                if (defSpineScale)
                {
                    // The spare width is halved. Anchor x 0 shifts left by it, 0.5 keeps centre,
                    // and any other value shifts right. Example: sprite 300 wide, texWidth 200
                    // gives diffX 50, so anchor 0 gives -50.
                    float diffX = (spriteTextureSize.x - texWidth) * 0.5f;
                    shiftWidht = answers[answerIdx].imageAnchor.x == 0f
                        ? -diffX
                        : answers[answerIdx].imageAnchor.x == 0.5f
                            ? 0
                            : diffX;
                }
                // Depth is set a quarter padding toward negative z from the item's origin.
                Vector3 pos0 = new Vector3(-firstSkelPos.x + shiftWidht, -firstSkelPos.y, -CyvibexController.padding * 0.25f);
                
                skeletonAnimCtrls[i].transform.localPosition = pos0;
                
                // The caption is refit to the skeleton's scaled width, with -1 passed for height.
                // It is then moved by the same shift as the skeleton so the two stay aligned.
                var size = new Vector2(texWidth, -1);
                
                var itemCaption = answerObjects[answerIdx].GetComponentInChildren<BubbleUI_Script>();
                if (itemCaption != null)
                {
                    itemCaption.BubbleUpdateFitText(null, size);
                    
                    var itemCaptionTransf = itemCaption.transform;
                    Vector3 itemCaptionPos = itemCaptionTransf.localPosition;
                    itemCaptionPos.x += shiftWidht;
                    itemCaptionTransf.localPosition = itemCaptionPos;
                }
            }
        }
        
        /// <summary>
        /// Gives each circle item a short caption in its shortBubble child, read from texShortNames
        /// by item index. Null names are written back as empty strings, so texShortNames needs at
        /// least as many entries as itemsObjs.
        /// </summary>
        private void SetImageTexts(GameObject[] itemsObjs, string[] texts)
        {
            for (var i = 0; i < itemsObjs.Length; i++)
            {
                if (texShortNames[i] == null)
                {
                    texShortNames[i] = "";
                }
                
                var oBubble = itemsObjs[i].transform.Find("shortBubble").gameObject; 
                ISunText textBubble = UTextCreate.CreateUiTextGO(oBubble, "TextMesh", true);
                textBubble.transf.localPosition = new Vector3(0, 7.7f, -1f);
                textBubble.color = CyvibexController.defaultBlackColor;
                textBubble.FontSize(40, 15);
                
                // The text box is the bubble's collider size with the width cut to 90% and the
                // height unchanged.
                Vector3 size = textBubble.rectTransform.parent.GetComponent<BoxCollider>().size; 
                size.x *= 0.9f; 
                textBubble.TextContainerSize = size;
                textBubble.text = texShortNames[i];
                
                // imageMode 1 tints the circle background black at 125 of 255 alpha.
                if(imageMode == 1)
                {
                    itemsObjs[i].transform.Find("circlebg").GetComponent<tk2dSprite>().color = new Color32(0, 0, 0, 125);
                }
            }
        }
        
        /// <summary>
        /// isLoad is true when a saved selection is being restored rather than pressed. Then no
        /// text panel is shown, the checkbox is set at once, and a selected item scales around
        /// scaleDef instead of 1.1 times it.
        /// </summary>
        protected override void ClickDownItemEffect(int idx, bool isSelect, bool isLoad = false)
        {
            float filledScale = scaleDef * 1.1f;
            
            if (!isLoad)
            {
                var itemText = answerObjects[idx].GetComponentInChildren<TextPanel>();
                if (itemText != null)
                {
                    Vector2 itemParentSize = answerObjects[idx].GetComponent<BoxCollider>().size;
                    
                    // A hide still pending from an earlier release is cancelled, and every item's
                    // panel is faded out quickly. Running tweens are killed first, so an old fade
                    // or slide cannot finish over the new state.
                    if (ShowTextWithDelayCo != null)
                    {
                        StopCoroutine(ShowTextWithDelayCo);
                        ShowTextWithDelayCo = null;
                        
                        for (int i = 0; i < answerObjects.Length; i++)  //Hide all texts
                        {
                            var textPanel = answerObjects[i].GetComponentInChildren<TextPanel>();
                            if (textPanel != null)
                            {
                                textPanel.transform.DOKill();
                                textPanel.DoFadeKill();
                                textPanel.DoFade(0f, 0.1f);
                            }
                        }
                    }
                    
                    // The panel sits just above the item, at half the item height plus half the
                    // panel height, at z -10.
                    itemText.transform.localPosition = new Vector3(0, itemParentSize.y / 2 + itemText.Size.y / 2, -10);
                    itemText.DoFade(isSelect ? 1 : 0, 0.1f);
                }
            }
            else
            {
                filledScale = scaleDef;
                
                var check = answerObjects[idx].transform.Find("Checkbox");
                if (check != null)
                {
                    // Filled squares show selection by tinting the checkbox, using checkMarkColor
                    // or white at 0.65 alpha when that is clear. Other items swap between on and
                    // off sprites.
                    if (task.itemType == TaskChooseAnswers.ItemType.Square && task.isFillShape)
                    {
                        var checkColor = checkMarkColor != Color.clear ? checkMarkColor : new Color(1f, 1f, 1f, 0.65f);
						check.GetComponent<tk2dSlicedSprite>().color = isSelect ? checkColor : Color.clear;
                    }
                    else
                    {                  
                        check.GetComponent<tk2dSlicedSprite>().SetSprite(isSelect ? "checkbox-on" : "checkbox-off");
                    }
                }
            }
            
            if(isSelect)
            {
                // Example with scaleDef 1: a live press on a square scales to 1.1 × 0.94 = 1.034,
                // and a restore to 0.94; other shapes use 1.1 or 1. Restores pass 0 instead of
                // PERCENT_WIDTH_TO_MOVE_IN.
                float effScale = task.itemType == TaskChooseAnswers.ItemType.Square ? 0.94f : 1f;
                answerObjects[idx].GetComponent<ItemAnim>().DoEffScale(filledScale * effScale, isLoad == false ? PERCENT_WIDTH_TO_MOVE_IN : 0);
            }
            else
            {
                // Deselecting returns to scale 1, not to scaleDef.
                answerObjects[idx].GetComponent<ItemAnim> ().DoEffScale(1, isLoad == false ? PERCENT_WIDTH_TO_MOVE_IN : 0);
            }

            switch (task.itemType)
            {
                case TaskChooseAnswers.ItemType.Circle:
                    
                    var circleSprite = answerObjects[idx].GetComponentInChildren<CircleSprite>();
                    if (circleSprite != null)
                    {
                        circleSprite.SelectEffect(isSelect);
                    }
                    
                break;
                case TaskChooseAnswers.ItemType.Rect:
                case TaskChooseAnswers.ItemType.Square:
                    
                    var areaHelper = answerObjects[idx].GetComponentInChildren<AreaHelper>();
                    if (areaHelper != null)
                    {
                        areaHelper.SelectEffect(isSelect);
                    }
                    
                    if (task.highlightSelectedAnswers)
                    {
                        var slicedSprite = answerObjects[idx].GetComponent<tk2dSlicedSprite>();
                        if (slicedSprite != null)
                        {
                            // The highlight darkens the item's own sliced sprite with black at
                            // 0.16 alpha and clears it on deselect.
                            slicedSprite.color = new UnityEngine.Color(0f, 0f, 0f, isSelect ? 0.16f : 0f);
                        }
                    }
                    
                break;
            }
        }
        
        /// <summary>
        /// Works from the selection already held in ItemAnim.isSelected: it sets the checkbox and
        /// text panel, then hands on to the base implementation.
        /// </summary>
        protected override void ClickUpItemEffect(int idx, bool isClickOutsideButton = false)
        {
            var ai = answerObjects[idx].GetComponent<ItemAnim>();
            var check = ai.transform.Find("Checkbox");
            
            var itemText = answerObjects[idx].GetComponentInChildren<TextPanel>();
            Dbg.LogDebug("ClickUpItemEffect idx = " + idx + " itemAnimSel.isSelected= " + ai.isSelected, Color.magenta);
            if (ai.isSelected)
            {
                if (itemText != null)
                {
                    Vector2 itemParentSize = answerObjects[idx].GetComponent<BoxCollider>().size;
                    // Only one delayed hide runs at a time; a release while one is pending leaves
                    // that one and its timing unchanged.
                    if (ShowTextWithDelayCo == null)
                    {
                        ShowTextWithDelayCo = StartCoroutine(ShowTextWithDelayIe(itemText, itemParentSize.y));
                    }
                }
                
                if (check != null)
                {
                    if (task.itemType == TaskChooseAnswers.ItemType.Square && task.isFillShape)
                    {
                        check.GetComponent<tk2dSlicedSprite>().color = checkMarkColor != Color.clear ? checkMarkColor : new Color(1f, 1f, 1f, 0.65f);
                    }
                    else
                    {
                        check.GetComponent<tk2dSlicedSprite>().SetSprite("checkbox-on");
                    }
                }
            }
            else
            {
                // A release outside the button leaves the checkbox as it is; a filled square is
                // cleared by a fully transparent tint.
                if (!isClickOutsideButton && check != null)
                {
                    if (task.itemType == TaskChooseAnswers.ItemType.Square && task.isFillShape)
                    {
                        check.GetComponent<tk2dSlicedSprite>().color = new Color(1f, 1f, 1f, 0f);
                    }
                    else
                    {
                        check.GetComponent<tk2dSlicedSprite>().SetSprite("checkbox-off");
                    }
                }
                
                if (itemText != null)
                {
                    Vector2 itemParentSize = answerObjects[idx].GetComponent<BoxCollider>().size;
                    // The panel is put back above the item at z -3 and faded out.
                    itemText.transform.localPosition = new Vector3(0, itemParentSize.y / 2 + itemText.Size.y / 2, -3);
                    itemText.DoFade(0, 0.1f);
                }
            }
            
            base.ClickUpItemEffect(idx, isClickOutsideButton);
        }
        
        /// <summary>
        /// Keeps the panel up for 0.08 s per character, at least 0.5 s, then fades it over 0.9 s
        /// while sliding it to local y posY over 1 s. Example: 20 characters stay 1.6 s, 3
        /// characters 0.5 s. The handle is cleared only when the slide ends, so no new hide starts
        /// before then.
        /// </summary>
        private IEnumerator ShowTextWithDelayIe(TextPanel textPanel, float posY)
        {
            Dbg.Log("StartCOroutine ShowTextWithDelayIe ", Color.yellow, false);
            
            float showTime = Mathf.Max(textPanel.SunText.text.Length * 0.08f, 0.5f);
            
            yield return  new WaitForSeconds(showTime);
            
            textPanel.DoFade(0, 0.9f);
            textPanel.transform.DOLocalMoveY(posY, 1f).OnComplete(delegate
            {
                ShowTextWithDelayCo = null;
            });
        }
        
        protected override bool AnimHelperT(int targetAnswerIdx)
        {
            Vector3 target = answerObjects[targetAnswerIdx].transform.position;;
            // The hand gesture starts half an item height below the target, measured on the first
            // item's collider.
            float dy = answerObjects[0].GetComponent<BoxCollider>().size.y / 2;
            Vector3 source = target;
            source.y -= dy;

            HandHelper.Instance.AnimHelper(target, source, Vector3.zero, "pause(0.2);move1(1.0);clreal(0.5);move2(0.5)");
            return true;
        }
    }
}
