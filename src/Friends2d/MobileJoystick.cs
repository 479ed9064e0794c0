using UnityEngine;

namespace Friends2d
{
    /// <summary>
    /// The on-screen stick in the lower left corner of the mini-game camera: a press inside its
    /// circle, dragged left or right, gives Horizontal from -1 to 1.
    /// </summary>
    public class MobileJoystick : MCtrl
    {
        public float Horizontal { get; private set; }
        private float radius = 1f;
        private bool isDragged;

        /// <summary>The stick's radius is an eighth of the screen's shorter side.</summary>
        public void InitOnOrient(bool isPortrait)
        {
            radius = (isPortrait ? ScreenWidth : ScreenHeight) / 8f;
            transform.localPosition = new Vector3(-ScreenWidth / 2 + radius + padding * 2, -ScreenHeight / 2 + radius + padding * 2, transform.localPosition.z);
            transform.localScale = Vector3.one * radius * 2;
        }

        private void Update()
        {
            Vector2 pointer = f_camera.ScreenToWorldPoint(Input.mousePosition);
            Vector2 centre = transform.position;
            if (Input.GetMouseButtonDown(0))
            {
                isDragged = Vector2.Distance(pointer, centre) <= radius;
            }
            else if (!Input.GetMouseButton(0))
            {
                isDragged = false;
            }
            Horizontal = isDragged ? Mathf.Clamp((pointer.x - centre.x) / radius, -1f, 1f) : 0;
        }
    }
}
