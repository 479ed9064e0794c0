/*
 * Calls the subscribed actions only when the left button goes down and comes up over this object's
 * own collider, with a ray cast through the mini-game camera f_camera.
 */
using System;
using UnityEngine;

namespace Friends2d
{
    /// <summary>Calls its subscribers when the object's collider is pressed and released through the mini-game camera.</summary>
    public class ClickHelper : MCtrl
    {
        private Action onClick;
        private bool isPressed;

        public void SubscribeOnClick(Action callback)
        {
            onClick += callback;
        }

        private void Update()
        {
            if (Input.GetMouseButtonDown(0))
            {
                // The press is recorded at button-down, so a drag that starts elsewhere and ends
                // here is not a click.
                isPressed = IsUnderPointer();
            }
            else if (Input.GetMouseButtonUp(0))
            {
                if (isPressed && IsUnderPointer())
                {
                    onClick?.Invoke();
                }
                isPressed = false;
            }
        }

        private bool IsUnderPointer()
        {
            RaycastHit hit;
            // Only the first collider hit within 1000 units counts, so an object in front of this
            // one blocks the click; without a camera there is no click.
            return f_camera != null && Physics.Raycast(f_camera.ScreenPointToRay(Input.mousePosition), out hit, 1000f) && hit.collider.transform == transform;
        }
    }
}
