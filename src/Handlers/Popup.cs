/*
 * Shows short popup notices one at a time by queueing them on one controller object that is
 * created when the first popup is added. A single coroutine drains the queue: it waits while the
 * static Pause flag is set, builds and animates each popup, then waits its showing time plus a
 * fixed gap before taking the next one. Each popup slides down from above the top edge, stays,
 * slides back up, is destroyed and calls its hide callback. A clickable popup is destroyed as soon
 * as it is clicked and calls its click callback. When the queue is empty, the controller destroys
 * itself and clears the static instance, so the next AddPopup starts over.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Cyvibex.Utils;
using Cyvibex.Common;
using DG.Tweening;
using Cyvibex.L10n;
using Cyvibex.TaskScripts.Common;
using UnityEngine;
using Cyvibex.Handlers;

namespace Handlers
{
    /// <summary>
    ///     Popup dialogues controller
    /// </summary>
    public class Popup: CyvibexController
    {
        /// <summary>
        /// Items are stored as caption, icon, showing time, hide callback and click callback, in
        /// the same order as ShowPopup's parameters.
        /// </summary>
        private readonly Queue<Tuple<string, SunSprite, float, Action, Action>> _popupsQueue =
            new Queue<Tuple<string, SunSprite, float, Action, Action>>();
        private static Popup instance;
        private Coroutine showPopupCo;
        private const float delayBetweenPopups = 0.8f;
        private const float timeOnAppear       = 0.3f;
        private const float timeOnHide         = 0.25f;

        /// <summary>
        /// Add Popup in the queue
        /// </summary>
        /// <param name="caption"></param>
        /// <param name="icon"></param>
        /// <param name="showingTime"></param>
        /// <param name="onHide"></param>
        /// <param name="onClick"></param>
        public static void AddPopup(string caption, SunSprite icon, float showingTime, Action onHide = null, Action onClick = null)
        {
            // Created lazily here, and set back to null by the coroutine once the queue drains.
            if (instance == null)
                instance = new GameObject("PopupsController").AddComponent<Popup>();

            // Moves the icon far above the screen so it stays out of sight while it waits in the
            // queue, before ShowPopup re-parents it.
            if (icon != null)
                icon.transform.position = new Vector3(0f, ScreenHeight * 2f, 0f);
            instance._popupsQueue.Enqueue(
                new Tuple<string, SunSprite, float, Action, Action>(caption, icon, showingTime, onHide, onClick));
            // A coroutine that is already running will pick up the new item, so a second coroutine
            // is only started when none is running.
            if (instance.showPopupCo == null)
            {
                instance.showPopupCo = instance.StartCoroutine(instance.ShowPopupIE());
            }
        }
        
        static public bool Pause;

        private IEnumerator ShowPopupIE()
        {
            while (_popupsQueue.Count > 0)
            {
                // Checked only before dequeuing, so a popup already on screen keeps animating
                // while the flag is set.
                while (Pause)
                {
                    yield return 0;
                }
                var po = _popupsQueue.Dequeue();
                ShowPopup(po.Item1, po.Item2, po.Item3, po.Item4, po.Item5);
                // The wait outlasts the popup's own animation, so popups never overlap. With
                // showingTime 2, the wait is 2.8 s and the animation takes 0.3 + 2 + 0.25 = 2.55
                // s. The last popup has therefore finished before its parent controller is
                // destroyed below.
                yield return new WaitForSeconds(po.Item3 + delayBetweenPopups);
            }

            // Clears the handle before destroying the object, so AddPopup after this point sees a
            // null instance and builds a fresh controller.
            showPopupCo = null;
            if (instance != null)
                Destroy(instance.gameObject);
            instance = null;
            yield return null;
        }
        
        private void ShowPopup(string caption, SunSprite icon, float showingTime, Action onHide, Action onClick)
        {
            var sizePopup = new Vector2(0.7f * ScreenWidth, 150f);
            // The popup is parented to the controller, so destroying the controller also removes
            // any popups still under it.
            var popup = SunSprite.CreateSpriteFromCollection("Popup", transform, sizePopup,
                "FrameCollection", "circleR40", onClick != null, false, 0.5f, 1f,
                TaskUtils.Anchor.MiddleCenter, false).gameObject;
            // Starts with its bottom edge at ScreenHeight / 2, i.e. fully above that line. The
            // hide tween returns it to this same y.
            popup.transform.localPosition =
                new Vector3(0f, ScreenHeight / 2 + sizePopup.y / 2, messagePosZ);
            if (onClick != null)
            {
                var btn = popup.AddComponent<ButtonS>();
                btn.SetNotScaleOnClick = true;
                btn.SubscribeOnButtonClick(n =>
                {
                    Destroy(popup);
                    onClick();
                });
            }

            if (icon != null)
            {
                icon.transform.SetParent(popup.transform);
                // Large icons are scaled down to a height of 80. For example, a 90×120 icon is
                // scaled by 80/120 and becomes 60×80. Smaller icons keep their size.
                if (icon.Size.y > 80)
                    icon.Size *= 80 / icon.Size.y;
                // Puts the icon's left edge one padding in from the popup's left edge.
                icon.transform.localPosition = new Vector3(-sizePopup.x / 2 + icon.Size.x / 2 + padding, -20,
                    -1);
            }

            var captionText = UTextCreate.CreateUiTextGO(popup, "Caption", false);
            // With an icon, the caption gives up the icon's width. Together with the x offset
            // below, its left edge then sits half a padding right of the icon.
            captionText.TextContainerSize = new Vector2(
                icon == null ? sizePopup.x - 2 * padding : sizePopup.x - icon.Size.x - 2 * padding,
                sizePopup.y - 40);
            captionText.EnableCanvas = true;
            captionText.canvasOverrideSorting = true;
            captionText.FontSize(25, 10);
            captionText.color = ColorUtils.cyvibexColors[CyvibexColors.Black];
            captionText.transf.localPosition = new Vector3(icon == null ? 0 : icon.Size.x / 2 + padding / 2, -20,
                -1);
            captionText.alignment = icon != null ? TextAnchor.MiddleLeft : TextAnchor.MiddleCenter;
            captionText.text = caption;

            var s = DOTween.Sequence();
            
            // Slides down so the popup's top 40 stay above the screen top edge, leaving the
            // caption and icon (set 20 lower) centred in the part on screen.
            s.Append(popup.transform.DOLocalMoveY(ScreenHeight / 2 - sizePopup.y / 2 + 40, timeOnAppear)
                .SetEase(Ease.OutSine));
            s.AppendInterval(showingTime);
            s.Append(popup.transform.DOLocalMoveY(ScreenHeight / 2 + sizePopup.y / 2, timeOnHide)
                .OnComplete(() =>
                {
                    Destroy(popup);
                    onHide?.Invoke();
                }));
        }
    }
}
