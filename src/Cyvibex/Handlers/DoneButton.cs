using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using Cyvibex.Utils;
using UnityEngine;

namespace Cyvibex.Handlers
{
    /// <summary>
    /// The slide-in "Done" panel of a task: it shows the task's row of answer stars (an AnswerItems), lit as
    /// answers are selected, and a click on it tells the subscriber whether the minimum of answers is
    /// reached. Its stars also fly out to the answer stars of the task's thumbnail.
    /// </summary>
    public class DoneButton : DraggablePanel
    {
        /// <summary>Set by a click; NaviBar clears it each time the panel may be used again.</summary>
        public bool isDoneButtonClick;

        private AnswerItems answerItems;
        private readonly List<GameObject> flyItems = new List<GameObject>();
        private Action<bool> onDone;
        private int selectedCount, minCount;

        public void SubscribeToDoneButtonEvent(Action<bool> callback) { onDone = callback; }
        public void UnSubscribeToDoneButtonEvent() { onDone = null; }

        /// <summary>Rebuilds the star row: count stars, the first selected lit, the minimum marked.</summary>
        public void SetAnswerCount(int count, int selected, int min)
        {
            if (answerItems == null)
            {
                // The row fills the panel's width less the padding on both sides, one star high.
                var size = _size == Vector2.zero ? new Vector2(ScreenWidth * 0.5f, padding * 3.5f) : _size;
                answerItems = AnswerItems.Init(transform, new Vector2(size.x - padding * 2f, size.y * 0.6f), new Vector3(0f, 0f, -1f), true);
            }
            answerItems.SetAnswerCount(count, min);
            SetAnswerSelected(selected, min, true);
        }

        public void SetAnswerSelected(int selected, int min, bool isCorrect)
        {
            selectedCount = selected;
            minCount = min;
            if (answerItems != null) answerItems.SetAnswerSelected(selected, min, isCorrect);
        }

        /// <summary>One click per showing: done means the minimum of answers is selected.</summary>
        protected override void OnMouseUpS()
        {
            if (isDoneButtonClick || State != StateOfShow.Shown) return;
            isDoneButtonClick = true;
            if (onDone != null) onDone(selectedCount >= Mathf.Max(minCount, 0));
        }

        /// <summary>
        /// Copies of the panel's stars, under the parent, fly to the positions (world) and grow to the sizes of
        /// the thumbnail's stars; ends when all have landed. The copies stay until DestroyAnswItems.
        /// </summary>
        public IEnumerator AnimAnswItemsIe(Vector3[] positions, Vector2[] sizes, Transform parent)
        {
            DestroyAnswItems();
            var stars = answerItems != null ? answerItems.answerItemObjs : null;
            if (stars == null || positions == null) yield break;
            const float dur = 0.4f;
            int n = Mathf.Min(stars.Length, positions.Length);
            for (int i = 0; i < n; i++)
            {
                if (stars[i] == null) continue;
                var copy = Instantiate(stars[i], stars[i].transform.position, stars[i].transform.rotation);
                copy.transform.SetParent(parent, true);
                flyItems.Add(copy);
                copy.transform.DOMove(positions[i], dur).SetEase(Ease.InOutSine);
                var spr = copy.GetComponent<SunSprite>();
                if (spr != null && sizes != null && i < sizes.Length)
                    DOTween.To(() => spr.Size, s => spr.Size = s, sizes[i], dur).SetTarget(spr);
            }
            yield return new WaitForSeconds(dur);
        }

        public void DestroyAnswItems()
        {
            foreach (var go in flyItems)
                if (go != null) Destroy(go);
            flyItems.Clear();
        }
    }
}
