/*
 * Runs the plain grid or list version of the choose-answers task. It supplies the text prefab and
 * the grid spacing, then fills each answer area with its image and text. It also reacts to item
 * presses by scaling and recolouring the plate. When the list has a scroller, a short scroll nudge
 * plays before the base start animation. The hand hint first scrolls the target into view and then
 * clicks it.
 */
namespace Cyvibex.TaskScripts {
    using Cyvibex.IO;
    using Cyvibex.TaskScripts.Common;
    using System.Collections.Generic;
    using UnityEngine;
    using Tasks = Cyvibex.Models.Tasks;
    using DG.Tweening;
    using Cyvibex.Models.Results;
    using Cyvibex.Models.TaskParts;
    using Cyvibex.Utils;

    public class TaskChooseAnswersDefaultScript : TaskChooseAnswersScript {
        /// <summary>
        /// Copies the area colors passed to SetItemsToAreas.
        /// </summary>
        List<Color> itemColorDef = new List<Color>();

        // Functions
        protected override GameObject GetAreaPrefabs() {
            var td = UTextCreate.CreateUiTextGO(gameObject, "oTextUI", true);
            td.TextContainerSize = new Vector2(200, 100);
            td.FontSize(42, 15);
            td.SetShadow(Color.white, default);
            return td.gameObj;
        }

        protected override void SetAreasGridProperty(out Vector2 areaPadding, out Vector2 areaSpacing, out Color areasColor) {
            // A zero vector means unset and falls back to 5x5.
            areaPadding = itemsPadding != Vector2.zero? itemsPadding : new Vector2(5f, 5f);
            areaSpacing = itemsSpacing != Vector2.zero ? itemsSpacing : new Vector2(5f, 5f);
            areasColor = new Color(1f, 1f, 1f, 0.8f);
        }

        protected override float SetItemsToAreas(GameObject prefObj, Texture2D[] textures, Color[] areasColors, string[] texts, bool isBgTextures = false) {
            for (int i = 0; i < areasColors.Length; i++) {
                if (areasColors != null) {
                    itemColorDef.Add(areasColors[i]);
                }
            }            
                        
            isSelectOnUpButton = true;
			if (!isItemsScrollable) {
                TaskUtils.CreateImageTextPlholder(answerObjects, textures, texts, areasColors, Color.white, CyvibexController.padding, null, isBgTextures);
			}

            // Returns the vertical distance between the top edges of the first and last items. For
            // example, first at y 300 and last at y -200, both 100 tall, give 350 - (-150) = 500.
            return (answerObjects[0].transform.position.y + (answerObjects[0].GetComponent<BoxCollider>().size.y / 2)) - (answerObjects[answerObjects.Length - 1].transform.position.y + (answerObjects[answerObjects.Length - 1].GetComponent<BoxCollider>().size.y / 2));
        }

        /// <summary>
        /// Makes one text object per area, shrunk by the padding and placed at z -1 in front of the
        /// plate. Areas beyond the length of texts stay empty.
        /// </summary>
        GameObject[] CreateTextObjs(GameObject prefTextObj, GameObject[] areasParent, string[] texts) {
            GameObject[] textObjects = new GameObject[areasParent.Length];
            for (int i = 0; i < areasParent.Length; i++) {
                textObjects[i] = Instantiate(prefTextObj);
                textObjects[i].transform.SetParent(areasParent[i].transform);

                Vector2 sz = (Vector2)areasParent[i].GetComponent<BoxCollider>().size;
                sz.x -= CyvibexController.padding;
                sz.y -= CyvibexController.padding;
                ISunText tmProText = textObjects[i].GetComponent<ISunText>();
                tmProText.TextContainerSize = sz;
                tmProText.FontSize(42, 15);
                tmProText.transf.localPosition = new Vector3(0, 0, -1);
                if (i < texts.Length) tmProText.text = texts[i];
            }

            return textObjects;
        }

        protected override void ClickDownItemEffect(int idx, bool isSelect, bool isLoad = false) {
            float selectScale = 0.94f;
            // Selecting shrinks square items to 94% of scaleDef and leaves other item types at
            // scaleDef. Deselecting returns the scale to 1. Colors change here only while a result
            // is loading.
            answerObjects[idx].GetComponent<ItemAnim>().DoEffScale((isSelect ? scaleDef* (task.itemType == Tasks.TaskChooseAnswers.ItemType.Square ? selectScale : 1f) : 1), PERCENT_WIDTH_TO_MOVE_IN);
            CyvibexController.soundControl.PlayNewAudioOnce(CyvibexController.soundControl.buttonClickDown);
			if (isLoad)
				SetColorTextPlate(idx, isSelect);
        }
		
		private void SetColorTextPlate(int idx, bool isSelect) {
			//set border and text color if needed
			string sprSelName = "circleR40";
			Color bgColor, fontColor;
			// With two item colors, index 1 is the selected color. With one, the selected color is
			// derived: brightness +0.32 (clamped), hue +0.05 (wrapped). For example, h 0.97 and v
			// 0.7 become h 0.02 and v 1.0, and since v is above 0.98, saturation rises by 0.01.
			if (idx < itemsColors.Length && itemsColors[idx].colors != null) {
				if (itemsColors[idx].colors.Length > 1) {
					bgColor = isSelect ? itemsColors[idx].colors[1] : itemsColors[idx].colors[0];
				}
				else {
					float h, s, v;
					Color.RGBToHSV(itemsColors[idx].colors[0], out h, out s, out v);
					v = Mathf.Clamp01(v + .32f);
					h += .05f;
					h = h > 1 ? h - 1 : h;
					if (v > .98f) {
						s = Mathf.Clamp01(s + .01f);
					}
					bgColor = isSelect ? Color.HSVToRGB(h, s, v) : itemsColors[idx].colors[0];
				}
			}
			else {
				// Items without their own colors switch sprite instead, and are semi-transparent
				// when unselected.
				sprSelName = isSelect ? "texture_ylw_stroke1" : "circleR40";
                bgColor = isSelect ? new Color32(255, 255, 255, 255) : new Color32(255, 255, 255, 200);
			}
			
			if (isSelect) {// this is correct order
				// A font color left at default(Color) counts as unset and gets a fallback.
				fontColor = (selectedItemFontColor == default(Color) ? new Color(.9f, .9f, .9f) : selectedItemFontColor);
			}
			else {
				fontColor = (itemFontColorDef == default(Color) ? new Color(PERCENT_WIDTH_TO_MOVE_IN, PERCENT_WIDTH_TO_MOVE_IN, PERCENT_WIDTH_TO_MOVE_IN) : itemFontColorDef);
			};
			
			tk2dBaseSprite itemSpr = answerObjects[idx].GetComponent<tk2dBaseSprite>();
			// Text and bubble colors are updated only when the item has a tk2d sprite. The sprite
			// name changes only if the collection contains it.
			if (itemSpr != null) {
				itemSpr.color = bgColor;
				if (itemSpr.Collection.GetSpriteIdByName(sprSelName) > -1)
					itemSpr.SetSprite(sprSelName);
				
				ISunText isunText = answerObjects[idx].GetComponentInChildren<ISunText>();
				if (isunText != null)
					isunText.color = fontColor;
				
				BubbleUI_Script bUiScr = answerObjects[idx].GetComponentInChildren<BubbleUI_Script>();
				if (bUiScr != null) {
					bUiScr.TextColor = fontColor;
				}
			}
		}

        protected override void ClickUpItemEffect(int idx, bool isClickOutsideButton = false) {
            // Repaints the plate to match the current selection state before the base handling
            // runs.
            if (answerObjects[idx].GetComponent<ItemAnim>().isSelected) {
				SetColorTextPlate(idx, true);
			}
			else {
				SetColorTextPlate(idx, false);
			}
			
            base.ClickUpItemEffect(idx, isClickOutsideButton);
            CyvibexController.soundControl.PlayNewAudioOnce(CyvibexController.soundControl.buttonClickUp);
        }

        protected override void RunAnimOnStart() {
            //anim scroll
            if (scroller != null && currStatus == TaskResult.Status.Opened) {
                ScrollAnimOnStart(() => {
                    base.RunAnimOnStart();
                });
                
                return;
            }
			
            base.RunAnimOnStart();
        }

        protected void ScrollAnimOnStart(System.Action callback) {
            if (scroller != null) {
                Vector3 sclPos = scroller.Position;
                float sclAnim = CyvibexController.ScreenHeight / 10;
                // Scrolls up by a tenth of the screen height, then back to the padding below the
                // start position, 0.2s each. The callback runs only after both tweens finish.
                scroller.AnimToPos(new Vector3(sclPos.x, sclPos.y + sclAnim, sclPos.z), 0.2f, false, Ease.Linear, () => {
                    scroller.AnimToPos(new Vector3(sclPos.x, sclPos.y - CyvibexController.padding, sclPos.z), 0.2f, true, Ease.Linear, () => {
                        if (callback != null) {
                            callback();
                        }
                    });
                });
            }
        }

        protected override bool AnimHelperT(int targetAnswerIdx) 
        {
            int answIdx = targetAnswerIdx;

            //scroll to position
            if (scroller != null) {
				float addScroll = 0f;

                float wHeight = oWorkArea.GetComponent<BoxCollider>().size.y;
                float wTopBord = (oWorkArea.transform.position.y + (wHeight / 2));
				float wLowBord = (oWorkArea.transform.position.y - (wHeight / 2));
				
				float itemY = answerObjects[answIdx].transform.position.y; 
                float itemH = answerObjects[answIdx].GetComponent<BoxCollider>().size.y;
                float itemTopBord = itemY + itemH/2;
				float itemLowBord = itemY - itemH/2;
				
				// Scrolls by however far the item's edge sticks out of the work area. For example,
				// an item top of 460 against an area top of 400 moves the scroller down by 60. An
				// item bottom of -450 against -400 gives -50, which moves it up by 50.
				if (itemTopBord > wTopBord) {
					addScroll = itemTopBord - wTopBord;
                }
				else if (itemLowBord < wLowBord) {
					addScroll = - wLowBord + itemLowBord;
                }
				
                Vector3 sclPos = scroller.Position;
                // The hand hint starts only after the scroll tween completes, so it aims at the
                // item's final position.
                scroller.AnimToPos(new Vector3(sclPos.x, sclPos.y - addScroll, sclPos.z), 0.2f, true, Ease.OutQuad, () => {
                    AnimHelperNew(answIdx);
                });
				
                return true;
            }

            return AnimHelperNew(answIdx);
        }

        private bool AnimHelperNew(int answIdx) {
            Vector3 newPos = answerObjects[answIdx].transform.position;
            // The hint moves down by half of the first item's height, whichever item is the
            // target.
            float height = answerObjects[0].GetComponent<BoxCollider>().size.y / 2;
            Vector3 toPos = newPos;
            toPos.y -= height;
            HandHelper.Instance.AnimHelper(newPos, toPos, Vector3.zero, "pause(0.2);move1(1.0);clreal(0.9);move2(0.5)", true, null);
            return true;
        }
	}
}
