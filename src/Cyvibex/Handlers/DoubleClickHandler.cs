/*
 * Detects a double left-click: each frame it raycasts from the mouse and counts a left-button
 * release over a same-named collider as a click; a second release within delayMilliseconds sets a
 * flag that DoubleClicked reads and clears.
 */
using System;
using UnityEngine;

namespace Cyvibex.Handlers
{
    public class DoubleClickHandler : MonoBehaviour
    {
        protected bool singleClick = false, doubleClick = false, timerRunning;
        protected DateTime timerForDoubleClick;
        protected int delayMilliseconds = 400;

        void Start()
        {

        }

        protected void Update()
        {
            RaycastHit[] hits = Physics.RaycastAll(CyvibexController.mainCamera.ScreenPointToRay(InputS.mousePosition), 1000);
            for (int i = 0; i < hits.Length; i++)
            {
                // Match is by name, so any object sharing this name also counts.
                if (gameObject.name == hits[i].collider.gameObject.name)
                {
                    if (Input.GetMouseButtonUp(0))
                    {
                        if (singleClick)
                        {
                            doubleClick = true;
                        }
                        else
                        {
                            singleClick = true;
                            timerForDoubleClick = DateTime.Now;
                        }
                    }

                    if (singleClick)
                    {
                        // Expiry runs only while the cursor is over a match; releases at 0 and 300
                        // ms give a double click, since 300 is not over 400.
                        if (Convert.ToInt32((DateTime.Now - timerForDoubleClick).TotalMilliseconds) > delayMilliseconds)
                        {
                            singleClick = false;
                            doubleClick = false;
                        }
                    }
                }
            }
        }
        protected bool DoubleClicked()
        {
            bool ret = doubleClick;
            doubleClick = false;
            return ret;
        }
    }
}
