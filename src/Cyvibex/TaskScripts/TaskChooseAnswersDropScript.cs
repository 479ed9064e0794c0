using UnityEngine;
using DG.Tweening;
using Cyvibex.TaskScripts.Common;
using Cyvibex.TaskScripts.ChooseAnswerDrop;
using Cyvibex.Utils;

namespace Cyvibex.TaskScripts {
    /// <summary>
    /// Drop view of choose answers: the answers lie in the work area, the task's picture above
    /// them is the drop zone (a DropScript). The child drags answers onto the picture: a correct
    /// answer is taken into it and counts as chosen, a wrong one, or one let go beside the picture,
    /// flies back. The answers are judged and saved by the choose-answers rules.
    /// </summary>
    public class TaskChooseAnswersDropScript : TaskChooseAnswersScript {
        DropScript dropZone;
        Texture2D imageTexture;

        protected override void SetOnStart() {
            doDrag = true;
            isSelectOnUpButton = true;
        }

        protected override void LoadTextures(Texture2D imageTexture, string itemsBgImagePath) {
            this.imageTexture = imageTexture;
            base.LoadTextures(imageTexture, itemsBgImagePath);
        }

        protected override GameObject GetAreaPrefabs() {
            var td = UTextCreate.CreateUiTextGO(gameObject, "oTextUI", true);
            td.TextContainerSize = new Vector2(200, 100);
            td.FontSize(42, 15);
            return td.gameObj;
        }

        protected override void SetAreasGridProperty(out Vector2 areaPadding, out Vector2 areaSpacing, out Color areasColor) {
            areaPadding = itemsPadding != Vector2.zero ? itemsPadding : new Vector2(5f, 5f);
            areaSpacing = itemsSpacing != Vector2.zero ? itemsSpacing : new Vector2(5f, 5f);
            areasColor = new Color(1f, 1f, 1f, 0.8f);
        }

        protected override float SetItemsToAreas(GameObject prefObj, Texture2D[] textures, Color[] areasColors, string[] texts, bool isBgTextures = false) {
            TaskUtils.CreateImageTextPlholder(answerObjects, textures, texts, areasColors, Color.white, padding, null, isBgTextures);
            // The answers do not scroll: a drag must not turn into a scroll.
            return -1;
        }

        /// <summary>
        /// Puts the picture in the second work area (or over the work area when there is none) as
        /// the drop zone, and names the answers as placeholders its trigger reacts to.
        /// </summary>
        public override void OnCreateAnswers() {
            GameObject area = oWorkArea2 != null ? oWorkArea2 : oWorkArea;
            Vector2 size = (Vector2)area.GetComponent<BoxCollider>().size - Vector2.one * 2 * padding;
            if (oWorkArea2 == null)
                size.y *= 0.5f;
            SunSprite picture = SunSprite.CreateSpriteFromTexture("dropImage", area.transform, size, imageTexture, false, true, 0, 0, TaskUtils.Anchor.MiddleCenter, true);
            picture.transform.localPosition = new Vector3(0, oWorkArea2 != null ? 0 : size.y / 2, -1);
            picture.GetComponent<Collider2D>().isTrigger = true;
            dropZone = picture.gameObject.AddComponent<DropScript>();
            for (int i = 0; i < answerObjects.Length; i++) {
                answerObjects[i].name = "imagePlaceholder_" + i;
                answerObjects[i].AddComponent<BoxCollider2D>().size = (Vector2)answerObjects[i].GetComponent<BoxCollider>().size;
                // Marked answers are the ones to drop; the hand helper shows them.
                answerObjects[i].GetComponent<ItemAnim>().isMarked = i < answers.Count && answers[i].isCorrect;
            }
        }

        /// <summary>An answer is chosen only when a correct one is let go over the picture (or comes from a saved result).</summary>
        protected override void SelectButton(int idx, bool isLoad = false) {
            ItemAnim item = answerObjects[idx].GetComponent<ItemAnim>();
            if (!isLoad && !(dropZone.isStay && item.isMarked))
                return;
            item.isSelected = true;
            if (isLoad)
                TakeIntoPicture(idx, 0f);
        }

        protected override void ClickDownItemEffect(int idx, bool isSelect, bool isLoad = false) {
            if (isLoad)
                return;
            answerObjects[idx].transform.DOScale(1.1f, 0.2f);
            soundControl.PlayNewAudioOnce(soundControl.buttonClickDown);
        }

        protected override void ClickUpItemEffect(int idx, bool isClickOutsideButton = false) {
            ItemAnim item = answerObjects[idx].GetComponent<ItemAnim>();
            if (item.isSelected) {
                TakeIntoPicture(idx, 0.3f);
                soundControl.PlayNewAudioOnce(soundControl.buttonClickUp);
                PlayImageSound(item);
            } else {
                if (dropZone.isStay)
                    soundControl.PlayNewAudioOnce(soundControl.failureClip);
                answerObjects[idx].transform.DOScale(1f, 0.2f);
                item.animToStart = true;
            }
            isAnswerGiven = true;
        }

        /// <summary>The answer shrinks into the picture's centre and stops taking touches and triggers.</summary>
        void TakeIntoPicture(int idx, float duration) {
            GameObject answer = answerObjects[idx];
            foreach (Collider c in answer.GetComponents<Collider>())
                c.enabled = false;
            foreach (Collider2D c in answer.GetComponents<Collider2D>())
                c.enabled = false;
            Vector3 pos = dropZone.transform.position;
            pos.z = answer.transform.position.z;
            answer.transform.DOMove(pos, duration);
            answer.transform.DOScale(task.itemOverlaps > 0 ? task.itemOverlaps : 0.5f, duration);
        }

        /// <summary>Once done, the answers left outside the picture go away unless the task keeps them.</summary>
        public override bool CheckAllCorrect(bool isLoad = false) {
            bool isAll = base.CheckAllCorrect(isLoad);
            if (isAll && !task.keepAnswersOnDone)
                foreach (GameObject answer in answerObjects)
                    if (!answer.GetComponent<ItemAnim>().isSelected)
                        answer.SetActive(false);
            return isAll;
        }

        /// <summary>The hand drags the target answer onto the picture.</summary>
        protected override bool AnimHelperT(int targetAnswerIdx) {
            Vector3 from = answerObjects[targetAnswerIdx].transform.position;
            HandHelper.Instance.AnimHelper(from, dropZone.transform.position, from, "move1(1.0);down(0.5);move2(1.0);upfake(0.5);move3(0.2)");
            return true;
        }
    }
}
