/*
 * Places the thumbnails on a CarouselController ring. The carousel's own selections are passed to
 * SetSelected. MoveToItem turns the ring to a given index, either at once or animated.
 */
using Cyvibex.Controllers;
using Cyvibex.TaskScripts.Common;
using UnityEngine;

namespace Cyvibex.Handlers
{
    /// <summary>The thumbnails on a turning wheel (a carousel ring); the one at the front is selected.</summary>
    public class ThumbnailsWheelWidget : ThumbnailsWidgetBase
    {
        CarouselController carousel;

        public static ThumbnailsWidgetBase CreateInstance(Transform parent, int currentTaskIdx, bool isAnswerItems)
        {
            var go = new GameObject("ThumbnailsWheel");
            go.transform.SetParent(parent, false);
            var widget = go.AddComponent<ThumbnailsWheelWidget>();
            widget.CreateThumbnails(go.transform, isAnswerItems);
            var items = new SunItemBase[widget.ThumbnailsCount];
            for (int i = 0; i < items.Length; i++) items[i] = widget.thumbControllers[i].GetComponent<SunItemBase>();
            widget.carousel = CarouselController.CreateNewObj(go.transform);
            // The ring is as wide as the screen and flat, so the thumbnails turn like a merry-go-round.
            widget.carousel.SetRadiusAndPositions(items, Vector2.zero, new Vector2(ScreenWidth * 0.4f, padding * 2), true, 150f, false);
            widget.carousel.IsSelfUpdate = true;
            // Any item the carousel selects on its own becomes the widget's selection.
            widget.carousel.SubscribeOnOnItemSelectEvent(idx => widget.SetSelected(idx));
            widget.SetToTaskIdx(currentTaskIdx);
            return widget;
        }

        protected override void MoveToItem(int idx, bool instantly)
        {
            idx = Mathf.Clamp(idx, 0, ThumbnailsCount - 1);
            if (instantly)
                carousel.SetCarouselByItemIdx(idx);
            else
                carousel.AnimToNextPoint(selectedIdx, idx);
            SetSelected(idx);
        }

        public override void CompleteAnimToTask()
        {
            carousel.SetCarouselByItemIdx(selectedIdx);
        }

        void Update()
        {
            // Each frame, the carousel's self update follows IsEnabledInput, so it is off while
            // the widget's input is disabled.
            carousel.IsSelfUpdate = IsEnabledInput;
        }
    }
}
