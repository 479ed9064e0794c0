using System;
using UnityEngine;

namespace Assets.Scripts.Handlers
{
    /// <summary>
    /// Sits on the top bar's collider. A tap on the bar toggles it: the subscriber is told whether
    /// the bar's panel should now be shown (true) or hidden (false). A swipe down shows it, up hides it.
    /// </summary>
    public class TopBarHelper : CyvibexController
    {
        Action<bool> onEvent;
        bool isShown = true;
        Vector3 downPos;

        public void SubscribeOnEvent(Action<bool> callback)
        {
            onEvent = callback;
        }

        protected override void OnMouseDownS()
        {
            downPos = InputS.mousePosition;
        }

        protected override void OnMouseUpS()
        {
            float dy = InputS.mousePosition.y - downPos.y;
            // Screen y grows upwards: a drag of more than a padding down shows, up hides, and a tap toggles.
            if (Mathf.Abs(dy) > padding)
                isShown = dy < 0;
            else
                isShown = !isShown;
            onEvent?.Invoke(isShown);
        }
    }
}
