/*
 * Lays the task thumbnails in a row on a drag-area child, one step apart, and slides that child
 * sideways so the chosen thumbnail sits at the widget's origin. While the pointer is held, the
 * area follows it within its limits and the nearest thumbnail is selected each frame. On release
 * the rounded index goes to MoveToItem, the same method the base class uses, which glides there
 * and selects it. UpdateZoom runs after every change of position.
 */
using DG.Tweening;
using UnityEngine;

namespace Cyvibex.Handlers
{
    /// <summary>
    /// The thumbnails in a horizontal strip that is dragged sideways; on release it snaps so that the
    /// nearest thumbnail stands in the middle, and that one is selected (and zoomed when isZoom).
    /// </summary>
    public class ThumbnailsScrollingWidget : ThumbnailsWidgetBase
    {
        Transform dragArea;
        float step;
        bool isZoom;
        bool isDragging;
        float dragStartX, areaStartX;

        public static ThumbnailsWidgetBase CreateInstance(Transform parent, int currentTaskIdx, bool isAnswerItems, float spacing, bool isZoom, string dragAreaName)
        {
            var go = new GameObject("ThumbnailsScrolling");
            go.transform.SetParent(parent, false);
            var widget = go.AddComponent<ThumbnailsScrollingWidget>();
            widget.isZoom = isZoom;
            widget.dragArea = new GameObject(dragAreaName).transform;
            widget.dragArea.SetParent(go.transform, false);
            widget.CreateThumbnails(widget.dragArea, isAnswerItems);
            // The distance between thumbnail centres; every conversion between an index and an
            // area position multiplies or divides by it.
            widget.step = widget.thumbSize.x + spacing;
            for (int i = 0; i < widget.ThumbnailsCount; i++)
                widget.thumbControllers[i].transform.localPosition = new Vector3(i * widget.step, 0, 0);
            widget.SetToTaskIdx(currentTaskIdx);
            return widget;
        }

        /// <summary>
        /// The area offset that brings item idx to x 0: item 3 with a step of 200 gives -600.
        /// </summary>
        float AreaXForItem(int idx) => -idx * step;

        protected override void MoveToItem(int idx, bool instantly)
        {
            idx = Mathf.Clamp(idx, 0, ThumbnailsCount - 1);
            // Stops a glide that is still running, so it cannot pull the area away from the new
            // target.
            dragArea.DOKill();
            if (instantly)
                dragArea.localPosition = new Vector3(AreaXForItem(idx), 0, 0);
            else
                dragArea.DOLocalMoveX(AreaXForItem(idx), 0.3f).SetEase(Ease.OutCubic);
            SetSelected(idx);
            UpdateZoom();
        }

        public override void CompleteAnimToTask()
        {
            dragArea.DOComplete();
            UpdateZoom();
        }

        void Update()
        {
            if (!IsEnabledInput || thumbControllers == null) return;
            // The pointer in world units; its x is compared with the x recorded at the press.
            Vector3 pos = mainCamera.ScreenToWorldPoint(InputS.mousePosition);
            if (InputS.GetMouseButtonDown(0))
            {
                isDragging = true;
                dragStartX = pos.x;
                areaStartX = dragArea.localPosition.x;
                dragArea.DOKill();
            }
            else if (isDragging && InputS.GetMouseButton(0))
            {
                // Clamps the drag between 0, where the first thumbnail is in the middle, and the
                // offset of the last thumbnail.
                float x = Mathf.Clamp(areaStartX + pos.x - dragStartX, AreaXForItem(ThumbnailsCount - 1), 0);
                dragArea.localPosition = new Vector3(x, 0, 0);
                SetSelected(Mathf.RoundToInt(-x / step));
                UpdateZoom();
            }
            else if (isDragging && InputS.GetMouseButtonUp(0))
            {
                isDragging = false;
                // Snaps to the nearest item: an area x of -2.4 steps rounds to item 2.
                MoveToItem(Mathf.RoundToInt(-dragArea.localPosition.x / step), false);
            }
        }

        /// <summary>A thumbnail grows as it nears the middle: fully at the middle, not at all a step away.</summary>
        void UpdateZoom()
        {
            if (!isZoom) return;
            for (int i = 0; i < ThumbnailsCount; i++)
            {
                // How many steps the thumbnail is from the middle: a thumbnail at 2 steps with the
                // area at -1.5 steps gives 0.5, so an effect of 0.1.
                float d = Mathf.Abs(thumbControllers[i].transform.localPosition.x + dragArea.localPosition.x) / step;
                thumbControllers[i].GetComponent<TaskScripts.Common.SunItemBase>().EffectOnPosition((1f - Mathf.Clamp01(d)) * 0.2f);
            }
        }
    }
}
