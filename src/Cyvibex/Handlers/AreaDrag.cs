/*
 * Builds a horizontal drag zone next to a selected sprite and lets the user slide it, or any
 * "color_" child, along X with the mouse. Init must run after Awake and before LateUpdate, because
 * LateUpdate reads tSelected. Init can stretch the zone to fill the screen beside the selection
 * and then spaces its child frames across the new width. LateUpdate picks a drag target on press,
 * moves it once the pointer has travelled more than 5 pixels, and snaps it back inside the screen
 * and selection bounds on release.
 */
using UnityEngine;

namespace Cyvibex.Handlers
{
    public class AreaDrag : MonoBehaviour
    {
        private Vector3 posMouse;
        private float areaWidth;
        /// <summary>
        /// Width of the selected sprite. In left layout Init sets it to 0, so every
        /// "tSelected.position.x - SelectedWidth" bound below becomes just the selected transform's
        /// x.
        /// </summary>
        private float SelectedWidth;
        private bool _LeftLayout;
        private Transform tSelected;
        private float ScreenWidth;
        /// <summary>
        /// When set, LateUpdate still tracks the pointer but ignores presses, releases and
        /// movement, so a drag held at that moment stays attached until unfrozen.
        /// </summary>
        public bool freeze;
        void Awake()
        {
            // Starting width of the zone sprite; Init replaces it only when it stretches the
            // sprite.
            areaWidth = transform.GetComponent<tk2dTiledSprite>().dimensions.x;
            ScreenWidth = CyvibexController.ScreenWidth;
        }
        /// <summary>
        /// Инициализация объекта
        /// </summary>
        /// <param name="tSel">трансформ выбранного, на который должна распространяться зона перемещения</param>
        /// <param name="autoWidth">нужно ли устанавливать размер автоматически в соответствии с шириной экрана</param>
        public void Init(Transform tSel, bool autoWidth, bool bLeftLayout = false)
        {
            _LeftLayout = bLeftLayout;
            tSelected = tSel;
            SelectedWidth = tSelected.GetComponent<tk2dTiledSprite>().dimensions.x;

            // The zone only grows here, and only when the gap beside the selection is wider than
            // the zone already is.
            if (autoWidth && ScreenWidth - SelectedWidth > areaWidth)
            {
                var dim = transform.GetComponent<tk2dTiledSprite>().dimensions;
                dim.x = ScreenWidth - SelectedWidth;
                transform.GetComponent<tk2dTiledSprite>().dimensions = dim;
                areaWidth = transform.GetComponent<tk2dTiledSprite>().dimensions.x;
                // A child named "Backgrd" with a tk2dTiledSprite must exist, because the Find
                // result is used without a null check.
                transform.Find("Backgrd").GetComponent<tk2dTiledSprite>().dimensions = dim;
                // Index 0 is skipped by both loops; if this object has its own BoxCollider, it
                // comes first in the array. At least two colliders are needed for the scale read
                // below.
                BoxCollider[] AreaFrames = transform.GetComponentsInChildren<BoxCollider>();
                // The X scale of frame 1 is applied to every frame's width.
                float scale = AreaFrames[1].transform.localScale.x;
                
                float sumScaledBoxX = 0;
                for (int i = 1; i < AreaFrames.Length; i++)
                {
                    sumScaledBoxX += AreaFrames[i].size.x * scale;
                }

                // Leftover space is divided by the full array length, index 0 included. Example:
                // gap 10, two frames of width 2 at scale 1, length 3: sum 4, shiftX = (10 - 4) / 3
                // = 2.
                var shiftX =  Mathf.Abs(ScreenWidth - SelectedWidth - sumScaledBoxX) / AreaFrames.Length;
                float locX = 0;
                for (int f = 1; f < AreaFrames.Length; f++)
                {
                    Vector3 vec = AreaFrames[f].transform.localPosition;
                    if (f == 1)
                    {
                        // Frames are laid out toward negative X. With the numbers above, frame 1
                        // is centred at -(2 + 1) = -3.
                        locX -= shiftX + AreaFrames[f].size.x / 2 * scale;
                    }
                    else
                    {
                        // Each later centre steps back by the gap plus both half-widths. Frame 2
                        // lands at -3 - (2 + 1 + 1) = -7.
                        locX -= shiftX + AreaFrames[f].size.x / 2 * scale + AreaFrames[f-1].size.x / 2 * scale;
                    }
                    vec.x = locX;
                    AreaFrames[f].transform.localPosition = vec;
                }
            }

            // Init drops any target held from an earlier drag.
            dragArea = null;
            if (_LeftLayout)
            {
                SelectedWidth = 0.0f;
                // In left layout the zone sits at the left screen edge plus its own width,
                // whatever the selection's position is.
                var atPos = -ScreenWidth / 2 + areaWidth;
                transform.position = new Vector3(atPos, transform.position.y, transform.position.z);

            }
            else
            {
                transform.position = new Vector3(tSelected.position.x + SelectedWidth, transform.position.y,
                    transform.position.z);
            }
        }

        /// <summary>
        /// Becomes true only after the pointer passes the 5-pixel dead zone, and resets on the next
        /// press or release.
        /// </summary>
        public bool isDrag => isDragging;


        Vector3 posDrag;
        Transform dragArea;
        float dragAreaShiftPosX, mouseDragStartedPosX, mouseDragShiftX;
        bool mouseDown, isDragging;
        private void LateUpdate()
        {
            posMouse = InputS.mousePosition;
            posDrag = CyvibexController.mainCamera.ScreenToWorldPoint(posMouse);
            if (freeze)
                return;
            // A new target is looked for only when none is held, so a second press cannot steal an
            // active drag.
            if (Input.GetMouseButtonDown(0) && dragArea == null && !mouseDown)
            {
                var hit = new RaycastHit();
                Physics.Raycast(CyvibexController.mainCamera.ScreenPointToRay(posMouse), out hit,
                    CyvibexController.RayDistance);
                if (hit.collider != null)
                {
                    // The zone itself matches by exact object name; inner sprites match when their
                    // collider name contains "color_".
                    if (hit.collider.name == gameObject.name || hit.collider.name.IndexOf("color_") > -1)
                    {
                        //секция по внутренним спрайтам
                        if (hit.collider.name.IndexOf("color_") > -1)
                        {
                            // Inner "color_" sprites move their parent, not themselves.
                            dragArea = hit.transform.parent;
                        }
                        else
                        {
                            dragArea = hit.collider.transform;
                        }

                        // Keeps the world offset between the grab point and the target, so the
                        // target does not jump under the pointer.
                        dragAreaShiftPosX = posDrag.x - dragArea.transform.position.x;
                        mouseDragStartedPosX = posMouse.x;
                        mouseDown = true;
                    }
                }

                // Cleared on every press; dragging is re-proven by movement.
                isDragging = false;
            }
            else if (Input.GetMouseButtonUp(0))
            {
                if (dragArea != null)
                {
                    if (_LeftLayout)
                    {
                        // Left layout release: a target left of the selection goes to just right
                        // of it (+0.5). A target whose left edge (x - areaWidth) is still inside
                        // the screen goes to the screen-edge position minus 0.5.
                        if (dragArea.position.x < tSelected.position.x - SelectedWidth)
                            dragArea.position = new Vector3(tSelected.position.x - SelectedWidth + 0.5f, dragArea.position.y, dragArea.position.z);
                        else if (dragArea.position.x - areaWidth > -ScreenWidth / 2
                            && dragArea.position.x > tSelected.position.x - SelectedWidth)
                            dragArea.position = new Vector3(-ScreenWidth / 2 + areaWidth - 0.5f, dragArea.position.y, dragArea.position.z);
                    }
                    else
                    {
                        // Right layout release: a target past the selection's right edge is pulled
                        // back to it. A target whose right edge (x + areaWidth) falls short of the
                        // screen edge is pushed so that edge reaches it, plus 2.5.
                        if (dragArea.position.x > tSelected.position.x + SelectedWidth)
                            dragArea.position = new Vector3(tSelected.position.x + SelectedWidth, dragArea.position.y, dragArea.position.z);
                        else if (dragArea.position.x + areaWidth < ScreenWidth / 2)
                            dragArea.position = new Vector3(ScreenWidth / 2 - areaWidth + 2.5f,
                                dragArea.position.y,
                                dragArea.position.z);
                    }
                }

                dragArea = null;
                mouseDown = false;
                isDragging = false;
            }

            // Measured in screen pixels, because posMouse is a screen position; positive when the
            // pointer moved left.
            mouseDragShiftX = mouseDragStartedPosX - posMouse.x;
            if (dragArea != null)
            {
                // Dead zone: moves of 5 pixels or less either way are treated as a click, not a
                // drag.
                if (mouseDragShiftX > 5 || mouseDragShiftX < -5)
                {
                    isDragging = true;

                    if (_LeftLayout)
                    {
                        // The bounds are tested on the position from before this frame's move.
                        // Once a bound is crossed the target stays put until release snaps it.
                        if (dragArea.position.x >= tSelected.position.x - SelectedWidth/2
                            && dragArea.position.x - areaWidth <= -ScreenWidth/2)
                            dragArea.position = new Vector3(posDrag.x - dragAreaShiftPosX, dragArea.position.y, dragArea.position.z);
                    }
                    else
                    {
                        if (dragArea.position.x <= tSelected.position.x + SelectedWidth
                            && dragArea.position.x + areaWidth >= ScreenWidth / 2)
                            dragArea.position = new Vector3(posDrag.x - dragAreaShiftPosX, dragArea.position.y, dragArea.position.z);
                    }
                }
            }

        }
    }
}
