/*
 * Reports taps on an object with a collider through the static OnClickScroll event, but not drags.
 * OnMouseDown clears the drag flag, any drag callback in between sets it, and OnMouseUp raises the
 * event only when no drag happened and a handler is attached.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using DG.Tweening;

namespace Cyvibex.Utils
{
    public class ScrollUIEv : MonoBehaviour, IDragHandler, IBeginDragHandler
    {
        public delegate void ClickScroll(GameObject go);
        public static event ClickScroll OnClickScroll;

        private bool bDrag = false;

        public void OnBeginDrag(PointerEventData data)
        {
        }

        public void OnDrag(PointerEventData data)
        {
            bDrag = true;
        }

        public void OnEndDrag(PointerEventData data)    
        {
        }

        public void OnScroll(PointerEventData eventData)
        {
        }

        private void OnMouseDown()
        {
            bDrag = false;
        }

        private void OnMouseUp()
        {
            if (bDrag == false && OnClickScroll != null)
            {
                OnClickScroll(gameObject);
            }
        }
    }
}
