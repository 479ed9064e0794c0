/*
 * Scales and moves the picture this component sits on, in response to a two-finger pinch or the
 * mouse wheel, and drags it with two touches or the held right mouse button. Update tracks how
 * long and how far a single touch has travelled, and turns a pinch-distance change or a scroll
 * into a zoom factor clamped to 1..3. It then tweens the scale with DOTween, shifts the picture to
 * offset its growth, and SetPosition pulls its edges into the screen frame. Init sets the collider
 * size and bottom border that SetPosition relies on, so it should run before any zooming. ZoomIn
 * and ZoomOut tween straight to the two limits. Whenever zoom is back at 1, the picture eases to
 * its starting local position once per departure.
 */
using DG.Tweening;
using UnityEngine;
namespace Cyvibex.Utils
{
    /// <summary>
    /// Lets the learner zoom a picture by pinch or scroll wheel and drag it, keeping it inside the
    /// screen frame set by CyvibexController padding and the bottom border passed to Init.
    /// </summary>
    public class PinchZoom : MonoBehaviour
    {
        /// <summary>
        /// Zoom change per pixel of change in the finger gap; fingers spreading 100 px further
        /// apart in one frame add 0.5 to zoom.
        /// </summary>
        public float perspectiveZoomSpeed = 0.005f;
        /// <summary>
        /// Multiplier on the Mouse ScrollWheel axis; a scroll value of 0.1 adds 0.2 to zoom.
        /// </summary>
        private float wheelScrollSensitivity = 2f;


        /// <summary>
        /// Current zoom relative to scaleDef. Pinch and scroll clamp it to zoomValueConstraints,
        /// and ZoomIn and ZoomOut set it to an exact limit when their tweens finish.
        /// </summary>
        public float zoom = 1f;
        /// <summary>
        /// Local y scale captured in Start; it is the 1x baseline that zoom multiplies.
        /// </summary>
        private float scaleDef = 1f;

        /// <summary>
        /// A pinch counts only if the finger gap changes by more than this many pixels in one
        /// frame. Twice this value caps how far the first finger may have moved alone before the
        /// second one lands.
        /// </summary>
        private float zoomDistanceTreshold = 10f;
        /// <summary>
        /// Seconds a single touch may last before a second finger joins and still allow zooming.
        /// </summary>
        private float zoomTimeTreshold = 0.75f;
        /// <summary>
        /// Zoom limits: x is the minimum (the resting size) and y is the maximum.
        /// </summary>
        private Vector2 zoomValueConstraints = new Vector2(1f, 3f);
        /// <summary>
        /// Set once the picture has been returned to locPosDef at 1x. Drags and zooms clear it, so
        /// the return tween runs only once per departure.
        /// </summary>
        private bool isPosDef = true;
        /// <summary>
        /// Resting local position, read in Awake and again in Start; Init, ZoomOut and the 1x
        /// return all tween back to it.
        /// </summary>
        private Vector3 locPosDef;
        /// <summary>
        /// World size of the MeshCollider bounds; SetPosition uses it to place the picture's edges.
        /// </summary>
        private Vector2 imgSize;
        /// <summary>
        /// Bottom border passed to Init; SetPosition adds 90 and padding to it to get the lowest
        /// allowed edge.
        /// </summary>
        private float _borderBottom;



        private bool dragging;
        /// <summary>
        /// World point under the pinch midpoint or the mouse. The zoom shift is signed by the side
        /// of the origin this point lies on, and a value of Vector3.zero skips the shift.
        /// </summary>
        private Vector3 initialPointPosition;

        /// <summary>
        /// Pixels moved and seconds elapsed during the current single-touch phase; both reset once
        /// no finger is down.
        /// </summary>
        private float touchZeroDistance, touchZeroTime;

        /// <summary>
        /// Collider size read before the latest scale tween starts; it is compared with imgSize to
        /// get the growth to offset.
        /// </summary>
        private Vector2 imgSizeLast;

        /// <summary>
        /// The zoom point multiplied by zoom; whenever it is non-zero, SetPosition adds it to the
        /// picture's world position to get pointPositionCurr.
        /// </summary>
        private Vector2 pointLocalPositionCurr;
        private Vector2 pointPositionCurr;

        void Awake()
        {
            locPosDef = transform.localPosition;
        }

        void Start()
        {
            scaleDef = transform.localScale.y;
            locPosDef = transform.localPosition;
        }

        public void Init(float borderBottom)
        {
            _borderBottom = borderBottom;
            zoom = 1f;
            transform.localScale = new Vector3(scaleDef, scaleDef, 1);
            transform.DOLocalMove(locPosDef, 0.5f);
            imgSize = GetComponent<MeshCollider>().bounds.size;
        }

        /// <summary>
        /// posDrag is the world point of the first touch or of the mouse. offset is the picture
        /// position minus that point at drag start, so the grab point stays under the finger or
        /// cursor while dragging.
        /// </summary>
        Vector2 posMouse;
        Vector2 posDrag;
        Vector3 offset; float dragPosZ;
        GameObject dragObj;

        void Update()
        {
            // Set only when this frame's pinch or scroll changed zoom; it gates the
            // scale-and-shift block below.
            bool needToSetPosition = false;

            // With one finger down, the counters record travel and time, so a quick second touch
            // can be told apart from a long single-finger gesture.
            if (Input.touchCount == 1)
            {
                touchZeroDistance += Input.GetTouch(0).deltaPosition.magnitude;
                touchZeroTime += Time.deltaTime;
            }

            if (Input.touchCount == 2)
            {
                Touch touchZero = Input.GetTouch(0);
                Touch touchOne = Input.GetTouch(1);

                initialPointPosition = CyvibexController.mainCamera.ScreenToWorldPoint((touchZero.position + touchOne.position) / 2);

                Vector2 touchZeroPrevPos = touchZero.position - touchZero.deltaPosition;
                Vector2 touchOnePrevPos = touchOne.position - touchOne.deltaPosition;

                float prevMagnitude = (touchZeroPrevPos - touchOnePrevPos).magnitude;
                float currentMagnitude = (touchZero.position - touchOne.position).magnitude;

                float difference = prevMagnitude - currentMagnitude;

                // Example: the gap grows from 200 to 230 px, so difference is -30, which exceeds
                // 10. If the first finger had moved under 20 px in under 0.75 s, zoom rises by
                // 0.15.
                if (Mathf.Abs(difference) > zoomDistanceTreshold && touchZeroDistance < 2 * zoomDistanceTreshold && touchZeroTime < zoomTimeTreshold)
                {
                    needToSetPosition = true;
                    zoom = zoom - difference * perspectiveZoomSpeed;
                }
                else needToSetPosition = false;

                posDrag = CyvibexController.mainCamera.ScreenToWorldPoint(touchZero.position);


                // A drag starts when either finger begins and no drag is running; it ends when
                // either finger lifts.
                if ((touchZero.phase == TouchPhase.Began || touchOne.phase == TouchPhase.Began) && !dragging)
                {
                    dragObj = gameObject;
                    offset = new Vector2(dragObj.transform.position.x - posDrag.x, dragObj.transform.position.y - posDrag.y);
                    var v = dragObj.transform.localPosition; dragObj.transform.localPosition = new Vector3(v.x + offset.x, v.y + offset.y, v.z);
                    dragPosZ = dragObj.transform.position.z;

                    dragging = true;
                }
                else if (touchZero.phase == TouchPhase.Ended || touchOne.phase == TouchPhase.Ended)
                {
                    dragObj = null;
                    dragging = false;
                }
            }
            else if (Input.touchCount == 0)
            {
                // With no touches, the single-touch counters reset and mouse input takes over.
                touchZeroDistance = 0;
                touchZeroTime = 0;

                RaycastHit hit;
                // The wheel and a right-button drag start act only while the cursor ray hits,
                // within RayDistance, a collider whose name contains goPic_.
                if (Physics.Raycast(CyvibexController.mainCamera.ScreenPointToRay(InputS.mousePosition), out hit, CyvibexController.RayDistance) && hit.collider.name.Contains("goPic_"))
                {
                    float scroll = Input.GetAxis("Mouse ScrollWheel");
                    if (scroll != 0.0f)
                    {
                        needToSetPosition = true;
                        zoom += scroll * wheelScrollSensitivity;
                    }


                    posMouse = InputS.mousePosition;
                    initialPointPosition = posDrag = CyvibexController.mainCamera.ScreenToWorldPoint(posMouse);

                    if (Input.GetMouseButtonDown(1) && dragObj == null && hit.collider.name.Contains("goPic_"))
                    {
                        dragObj = gameObject;
                        offset = new Vector2(dragObj.transform.position.x - posDrag.x, dragObj.transform.position.y - posDrag.y);
                        var v = dragObj.transform.localPosition; dragObj.transform.localPosition = new Vector3(v.x + offset.x, v.y + offset.y, v.z);
                        dragPosZ = dragObj.transform.position.z;
                        dragging = true;
                    }
                }
                // Releasing the right button ends a drag even if the cursor has left the picture.
                if (Input.GetMouseButtonUp(1)) { dragObj = null; dragging = false; }
            }



            // Keeps the grab offset from posDrag at the z captured at drag start, then clamps the
            // picture into the frame.
            if ((dragObj != null) && dragging)
            {
                dragObj.transform.position = new Vector3(posDrag.x + offset.x, posDrag.y + offset.y, dragPosZ);

                var localPos = dragObj.transform.localPosition;

                SetPosition();

                // When zoomed in, or at 1x once it has drifted more than 0.8 padding from rest,
                // the picture is marked as moved, so the 1x check below eases it back.
                if (zoom > 1) isPosDef = false;
                else if ((localPos - locPosDef).magnitude > CyvibexController.padding * 0.8f) isPosDef = false;
            }


            if (needToSetPosition)
            {
                // Clamping comes before the scale tween, so the tween never targets a zoom outside
                // 1..3.
                zoom = Mathf.Clamp(zoom, zoomValueConstraints.x, zoomValueConstraints.y);
                // The collider size is read before and after starting a one-frame scale tween; the
                // difference drives the offsetting move.
                imgSizeLast = GetComponent<MeshCollider>().bounds.size;

                transform.DOScale(new Vector3(scaleDef * zoom, scaleDef * zoom, 1), Time.deltaTime);

                imgSize = GetComponent<MeshCollider>().bounds.size;

                if (initialPointPosition != Vector3.zero)
                {
                    pointLocalPositionCurr = initialPointPosition * zoom;

                    // Half the size change plus 10 percent, signed by the zoom point's side.
                    // Example: width grows from 2 to 2.4 with the point at x > 0, so dx is 0.22
                    // and the picture moves 0.22 left.
                    float dx = Mathf.Sign(initialPointPosition.x) * (imgSize.x - imgSizeLast.x) / 2 * 1.1f;
                    float dy = Mathf.Sign(initialPointPosition.y) * (imgSize.y - imgSizeLast.y) / 2 * 1.1f;
                    // The shift is dropped on any axis where the tracked point lies on the other
                    // side of zero from the zoom point.
                    if (initialPointPosition.x > 0 && pointPositionCurr.x <= 0) dx = 0;
                    if (initialPointPosition.x <= 0 && pointLocalPositionCurr.x > 0) dx = 0;
                    if (initialPointPosition.y > 0 && pointLocalPositionCurr.y <= 0) dy = 0;
                    if (initialPointPosition.y <= 0 && pointLocalPositionCurr.y > 0) dy = 0;

                    // Once the one-frame move completes, SetPosition re-clamps the grown picture
                    // into the frame.
                    transform.DOLocalMove(new Vector3(transform.localPosition.x - dx, transform.localPosition.y - dy, transform.localPosition.z), Time.deltaTime).OnComplete(() =>
                    {
                        SetPosition();
                    });
                }


                // Reaching the lower limit by zooming clears isPosDef, so the block below
                // recentres the picture.
                if (zoom == 1) isPosDef = false;
            }




            // At 1x, a picture that is away from rest and not yet returned eases back over 0.35 s
            // and any drag is cancelled. isPosDef is then set so this runs only once.
            if (zoom == 1)
            {
                if (transform.localPosition != locPosDef && !isPosDef)
                {
                    transform.DOLocalMove(locPosDef, 0.35f);

                    dragObj = null;
                    dragging = false;

                    isPosDef = true;
                }
            }
        }

        /// <summary>
        /// Position and scale tween back to rest together. imgSize, the clamp and zoom update only
        /// when the scale tween finishes, so zoom keeps its old value during the tween.
        /// </summary>
        public void ZoomOut(float duration)
        {
            transform.DOLocalMove(locPosDef, duration);

            imgSizeLast = GetComponent<MeshCollider>().bounds.size;
            transform.DOScale(scaleDef, duration).OnComplete(() =>
            {
                imgSize = GetComponent<MeshCollider>().bounds.size;
                SetPosition();
                zoom = zoomValueConstraints.x;
            });
        }
        /// <summary>
        /// Scales to 3x scaleDef without moving; after the tween, SetPosition pulls the enlarged
        /// edges to the frame and zoom is set to the maximum.
        /// </summary>
        public void ZoomIn(float duration)
        {
            imgSizeLast = GetComponent<MeshCollider>().bounds.size;
            transform.DOScale(scaleDef * 3f, duration)
                .OnComplete(() =>
                {
                    imgSize = GetComponent<MeshCollider>().bounds.size;
                    SetPosition();
                    zoom = zoomValueConstraints.y;
                });
        }

        /// <summary>
        /// The frame spans half the screen width minus padding on each side in x. In y it runs from
        /// _borderBottom + 90 + padding up to half the screen height minus padding.
        /// </summary>
        void SetPosition()
        {
            var pos = transform.position;
            var xMin = -CyvibexController.ScreenWidth / 2 + CyvibexController.padding;
            var xMax = CyvibexController.ScreenWidth / 2 - CyvibexController.padding;
            var yMax = CyvibexController.ScreenHeight / 2 - CyvibexController.padding;
            var yMin = _borderBottom + 90 + CyvibexController.padding;

            float xPos = pos.x - imgSize.x / 2;
            float xPos_ = pos.x + imgSize.x / 2;
            float yPosMax = pos.y + imgSize.y / 2;
            float yPosMin = pos.y - imgSize.y / 2;

            // A picture wider than the frame must cover it; a narrower one is kept inside it.
            // Example: frame -500..500, width 1200, x at 200 puts the left edge at -400, inside
            // the frame, so x becomes 100.
            if (imgSize.x > CyvibexController.ScreenWidth - CyvibexController.padding * 2f)
            {
                if (xPos > xMin) pos.x = xMin + imgSize.x / 2;
                else if (xPos_ < xMax) pos.x = xMax - imgSize.x / 2;
            }
            else
            {
                if (xPos < xMin) pos.x = xMin + imgSize.x / 2;
                else if (xPos_ > xMax) pos.x = xMax - imgSize.x / 2;
            }
            // Height is compared with half the screen height plus |_borderBottom| minus two
            // paddings; the same cover-or-contain rule then applies between yMin and yMax.
            if (imgSize.y > CyvibexController.ScreenHeight / 2 + Mathf.Abs(_borderBottom) - CyvibexController.padding * 2f)
            {
                if (yPosMax < yMax) pos.y = yMax - imgSize.y / 2;
                else if (yPosMin > yMin) pos.y = yMin + imgSize.y / 2;
            }
            else
            {
                if (yPosMax > yMax) pos.y = yMax - imgSize.y / 2;
                else if (yPosMin < yMin) pos.y = yMin + imgSize.y / 2;
            }


            // The clamped position is applied through a one-frame tween rather than being set
            // directly.
            transform.DOMove(pos, Time.deltaTime);

            // Records where the scaled zoom point lies relative to the picture, for the sign
            // checks in Update.
            if (pointLocalPositionCurr != Vector2.zero)
            {
                pointPositionCurr = transform.position + (Vector3)pointLocalPositionCurr;
            }

        }
    }
}
