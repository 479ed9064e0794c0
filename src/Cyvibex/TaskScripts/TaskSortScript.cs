/*
 * Sorting variant of the choose-answers task. Items are laid out in a vertical stack, and dragging
 * one onto another swaps their slots. The task counts as correct when the items, read top to
 * bottom, carry itemIds 0, 1, 2 and so on. SaveResult stores the itemIds in that order, and
 * CreateItemObjs uses them to rebuild the same layout. The hint hand finds the first wrong slot
 * and shows which item belongs there.
 */
using System.Collections.Generic;
using UnityEngine;
using DG.Tweening;

using Cyvibex.Models.Tasks;
using Cyvibex.Models.Results;
using Cyvibex.TaskScripts.Common;
using Cyvibex.IO;
using Cyvibex.Utils;

namespace Cyvibex.TaskScripts
{
    public class TaskSortScript : TaskChooseAnswersScript
    {
        /// <summary>
        /// Top-to-bottom order from the last CheckAllCorrect, reused by SaveResult.
        /// </summary>
        private GameObject[] sortedObjs;

        protected override void SetOnStart()
        {
            doDrag = true;
        }

        protected override GameObject GetAreaPrefabs()
        {
            // The prefab only carries a cell size: 90% of the work area's width and 10% of its
            // height.
            GameObject prefabObj = new GameObject("ItemSize");
            prefabObj.AddComponent<RectTransform>().sizeDelta = new Vector2(oWorkArea.GetComponent<BoxCollider>().size.x * 0.9f, oWorkArea.GetComponent<BoxCollider>().size.y * 0.1f);
            return prefabObj;
        }

        protected override void SetAreasGridProperty(out Vector2 areaPadding, out Vector2 areaSpacing, out Color areasColor)
        {
            // A zero itemsSpacing means unset, so one padding is used on both axes.
            areaSpacing = itemsSpacing != Vector2.zero ? itemsSpacing : new Vector2(CyvibexController.padding, CyvibexController.padding);
            areaPadding = new Vector2(CyvibexController.padding, CyvibexController.padding);
            areasColor =  new Color(1f, 1f, 1f, 0.8f);

        }

        protected override float SetItemsToAreas(GameObject prefObj, Texture2D[] textures, Color[] areasColors, string[] texts, bool isBgTextures = false)
        {

            CreateItemObjs(answerObjects, textures, areasColors, texts, isBgTextures);
            return -1;
        }

        private void CreateItemObjs(GameObject[] gridCellObjs, Texture2D[] textures, Color[] areasColors, string[] texts, bool isBgTextures)
        {
            if (textures == null) return;

            // Starts from a random order of answer indices, then overwrites it element by element
            // with any saved answerIds; for example, saved [2,0,1] restores that exact order.
            int[] randIdxs = TaskUtils.RandomInt(task.answers.Length);
            if (result != null && result.answerIds != null && result.answerIds.Length > 0)
            {
                for (int i = 0; i < result.answerIds.Length; i++)
                {
                    randIdxs[i] = result.answerIds[i];
                }
            }

            // An unset default colour (all components zero) falls back to white.
            itemFontColorDef = itemFontColorDef == default(Color) ? Color.white : itemFontColorDef;
            TaskUtils.CreateImageTextPlholder(gridCellObjs, textures, texts, areasColors, itemFontColorDef, CyvibexController.padding, randIdxs,
                isBgTextures, false, null, false, Models.Tasks.TaskChooseAnswers.ItemType.Rect);
        }

        protected override void OnInterruptHelper()
        {
            // Sends an item that was being dragged back to its start slot at normal scale and ends
            // the drag.
            if (dragObj != null)
            {
                ItemAnim itemAnimSt = dragObj.GetComponent<ItemAnim>();
                dragObj.transform.DOLocalMove(itemAnimSt.startPosition, 0.2f);
                dragObj.transform.DOScale(1f, 0.2f);
                dragObj = null;
            }
        }

        protected override void SelectButton(int idx, bool isLoad = false)
        {
            // Slight enlargement marks the item as picked up.
            dragObj.transform.DOScale(1.05f, 0.2f);
            CyvibexController.soundControl.PlayNewAudioOnce(CyvibexController.soundControl.buttonClickDown);
        }

        protected override void DragItemEffect(ItemAnim itemAnimSt, ItemAnim itemAnimSel)
        {
            dragAnim = true;
            // Swaps the slots: the item being passed over moves into the dragged item's slot and
            // keeps it as its new start. The dragged item's start becomes the other item's old
            // slot, with z set to -1.
            Vector3 tmpPos = itemAnimSt.startPosition;
            itemAnimSt.transform.DOLocalMove(itemAnimSel.startPosition, 0.2f).OnComplete(() => {
                isItemAnimated = false;
            });
            itemAnimSt.startPosition = itemAnimSel.startPosition;

            itemAnimSt.transform.DOScale(0.9f, 0.1f).SetEase(Ease.InOutQuad).SetLoops(2, LoopType.Yoyo).
                OnComplete(() => {
                    dragAnim = false;
                });

            // The dragged object's ItemAnim is fetched here, so the slot from tmpPos always goes
            // to dragObj.
            itemAnimSel = dragObj.GetComponent<ItemAnim>();
            tmpPos.z = -1;
            itemAnimSel.startPosition = tmpPos;
            CyvibexController.soundControl.PlayNewAudioOnce(CyvibexController.soundControl.dragSound);
        }

        protected override void ClickUpItemEffect(int selIdx, bool isClickOutsideButton = false)
        {
            if (dragObj == null) return;
            dragAnim = true;
            ItemAnim itemAnimSel;
            itemAnimSel = dragObj.GetComponent<ItemAnim>();
            // On release the item returns to its current start slot. Only after that move finishes
            // are the sound played and the order checked, so the check sees final positions.
            dragObj.transform.DOLocalMove(itemAnimSel.startPosition, 0.2f).OnComplete(() => {
                PlayImageSound(itemAnimSel);
                dragAnim = false;
                if (CheckAllCorrect())
                {
                    DoneEffect();
                }
            });
            dragObj.transform.DOScale(1f, 0.2f);
            CyvibexController.soundControl.PlayNewAudioOnce(CyvibexController.soundControl.buttonClickUp);
        }

        private void DoneEffect()
        {
            // Completion effect: every answer sprite is passed to TaskUtils.DoFade.
            for (int i = 0; i < answerObjects.Length; i++)
            {
                TaskUtils.DoFade(answerObjects[i].GetComponent<tk2dBaseSprite>(), 0, 1f);
            }
        }

        private GameObject[] SortObjByYPos(GameObject[] objs)
        {
            List<GameObject> listObj = new List<GameObject>();
            for (int i = 0; i < objs.Length; i++)
            {
                listObj.Add(objs[i]);
            }
            // Orders by descending y, so the topmost item comes first.
            listObj.Sort(delegate (GameObject obj1, GameObject obj2) {
                return obj1.transform.localPosition.y < obj2.transform.localPosition.y ? 1: -1;  
            });
            return listObj.ToArray();
        }

        public override bool CheckAllCorrect(bool isLoad = false)
        {
            bool isRes = true;
            // Correct only when every position i holds itemId i; for example, ids [0,2,1] fail at
            // position 1. SelectedAnswCount is set only on success, but the result is reported
            // either way.
            sortedObjs = SortObjByYPos(answerObjects);

            for (int i = 0; i < sortedObjs.Length; i++)
            {
                if (sortedObjs[i].GetComponent<ItemAnim>().itemId != i)
                    isRes = false;
            }
            if (isRes) SelectedAnswCount = 1;
            NotifyOnNewAnswerGiven(isRes, isLoad);
            return isRes;
        }

        protected override bool AnimHelperT(int targetAnswerIdx)
        {
            int selIdx = -1;
            int currIdx = targetAnswerIdx;
            GameObject[] sortedObj = SortObjByYPos(answerObjects);

            // With no target given, the first top-to-bottom position whose itemId doesn't match
            // its index is chosen; if all match, there is nothing to show and false is returned.
            if (currIdx < 0)
            {
                for (int i = 0; i < sortedObj.Length; i++)
                {
                    if (sortedObj[i].GetComponent<ItemAnim>().itemId != i)
                    {
                        currIdx = i;
                        break;
                    }
                }
            }
            if (currIdx == -1) return false;

            int closeIdx = currIdx;
            // Searches only below that position for the item whose itemId equals it. For ids
            // [1,0,2], position 0 is wrong and the item with id 0 sits at position 1, so the hand
            // moves from 1 to 0.
            for (int i = currIdx + 1; i < sortedObj.Length; i++)
            {
                if (sortedObj[i].GetComponent<ItemAnim>().itemId == currIdx)
                {
                    selIdx = i;
                    break;
                }
            }
            if (closeIdx > -1 && selIdx > -1)
            {
                Vector3 selPos = sortedObj[selIdx].transform.position;
                Vector3 closePos = sortedObj[closeIdx].transform.position;
                Vector3 handPos = selPos;
                // The hand starts half its height below the item to move, and is given a script of
                // moves for the drag.
                handPos.y = handPos.y - HandHelper.size.y / 2;
                HandHelper.Instance.AnimHelper(selPos, closePos, handPos, "move1(1.0);down(0.5);move2(1.0);upreal(0.5);move1(1.0);upfake(0.5);move3(0.2)");
            }
            else
            {
                HandHelper.AnimHelperStop();
            }

            return true;
        }

        public override void LoadResult()
        {
            base.LoadResult();
            // A task restored as Done is shown with the completion effect already applied.
            if (currStatus == TaskResult.Status.Done) DoneEffect();

        }

        public override void SaveResult()
        {
            if (PreviewMode || !_loaded) return;

            if (task == null)
            {
                Debug.LogWarning("no current task init, can't save result!");
                return;
            }
            // Reuses the stored result when one exists, so fields not set here are kept.
            TaskChooseAnswersResult currResult = (TaskChooseAnswersResult)LessonResult.GetTaskResult(task);
            if (currResult == null)
                currResult = new TaskChooseAnswersResult(task.taskId);
            
            // If no check has run yet, the current order is computed now.
            if (sortedObjs == null) sortedObjs = SortObjByYPos(answerObjects);

            // Ids are written only when the number of objects matches the number of answers;
            // otherwise the result is saved with its previous ids.
            if (answerObjects != null && answerObjects.Length == task.answers.Length)
            {
                currResult.answerIds = new int[answerObjects.Length];
                for (int i = 0; i < answerObjects.Length; i++)
                {
                    currResult.answerIds[i] = sortedObjs[i].GetComponent<ItemAnim>().itemId;
                }
            }
            SaveCurrentResult(currResult);
        }
    }
}
