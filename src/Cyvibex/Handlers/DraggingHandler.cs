/*
 * Moves a panel between a shown and a hidden local position, by tween or by following the pointer.
 * SetDragProperties must run first, because it stores the transform, both end positions, the drag
 * direction sign and the constraints that every other method reads. A caller passes the pointer
 * position to DragController each frame. A press on a named 2D collider starts a drag, and the
 * panel follows the pointer within the constraints. Passing a constraint commits to
 * AnimToShowPanel or AnimToHidePanel, and releasing first tweens the panel back to its resting
 * position. State changes are reported to a single subscriber.
 */
using System;
using DG.Tweening;
using UnityEngine;

namespace Cyvibex.Handlers
{
    /// <summary>
    /// Perform drag of object with axis Ox or/and Oy
    /// </summary>
    public class DraggingHandler : CyvibexController
    {
        [HideInInspector]
        public enum StateOfShow
        {
            Hidden,
            Showing,
            Shown,
            Hiding,
            ChildShown
        }

        private Vector2 mouseDragStartedPos; // position of mouse, where dragging has been begun
        private Vector2 dragObjShiftPos; // shift between dragging obj localPosition and mouse position

        private bool dragBegan;
        private bool isDragging;

        private Vector2 mouseDragShift; //shift of mouse during drag-process

        private Transform _tr;

        private Vector3 shownPanelPos;
        private Vector3 hiddenPanelPos;
        
        //чувствительность перетаскивания
        private readonly float dragThreshold = padding * 0.5f;
        /// <summary>
        /// Stays 0 unless SetDragProperties gets a positive value, so by default any pointer
        /// movement counts for direction locking.
        /// </summary>
        private float dragSensetivity;

        public Vector2 MouseDragShift => mouseDragShift;
        private DG.Tweening.Ease _easeType = DG.Tweening.Ease.InOutSine;
        private float _animDuration = .5f;

        private struct Constraints
        {
            public float left; public float bottom; public float right; public float top;
        }
        public bool enableDragController = true;
        private Constraints constraints;
        private StateOfShow state = StateOfShow.Hidden;
        /// <summary>
        /// Per-axis sign of (hidden - shown), set in SetDragProperties. Mathf.Sign returns 1 for 0,
        /// so an axis with no travel counts as positive.
        /// </summary>
        private Vector2 drSign = Vector2.one;

        /// <summary>
        /// Only magnitudes are kept, so callers may pass negative values; the order is left,
        /// bottom, right, top.
        /// </summary>
        private Vector4 AssignConstraints
        {
            set
            {
                constraints.left = Mathf.Abs(value.x);
                constraints.bottom = Mathf.Abs(value.y);
                constraints.right = Mathf.Abs(value.z);
                constraints.top = Mathf.Abs(value.w);
            }
        }

        private DirectionMode _dirMode;

        /// <summary>
        /// Direction flags gathered during one drag and reset to None on release. Once a gesture is
        /// flagged for the other axis, a single-axis panel stops following it.
        /// </summary>
        private DirectionMode _curDir = DirectionMode.None;

        /// <summary>
        /// Every draggable object must be named in 
        /// the right way
        /// </summary>
        private string _dragTransfName = string.Empty;

        public StateOfShow State => state;

        public void SetDragTransfNames(string value) => _dragTransfName = value;
        // Events
        private Action<StateOfShow> OnChangeStatePanel;

        public void SubscribeOnChangeStatePanelEvent(Action<StateOfShow> callback)
        {
            OnChangeStatePanel = callback;
        }

        public void UnSubscribeOnChangeStatePanelEvent()
        {
            OnChangeStatePanel = null;
        }
        private Action OnDragBegan;
        public void SubscribeOnDragBeganEvent(Action callback)
        {
            OnDragBegan = callback;
        }

        /// <summary>
        /// Uses _tr, which is assigned only in SetDragProperties.
        /// </summary>
        protected virtual void OnDestroy()
        {
            OnChangeStatePanel = null;
            _tr.DOKill(false);
        }

        public void SetDragProperties(Vector3 _shownPanelPos, Vector3 _hiddenPanelPos, DirectionMode dirMode,
            float dragThreshold = 0.0f, float dragSensetivity = 0.0f, Vector4 constraints = default)
        {
            // A sensitivity of 0 or less keeps the current value.
            if (dragSensetivity > 0)
                this.dragSensetivity = dragSensetivity;
            // A non-zero vector sets each side separately; otherwise all four sides get the given
            // threshold, or padding * 0.5 when that is 0.
            if (constraints != Vector4.zero)
                AssignConstraints = constraints;
            else
                AssignConstraints = Vector4.one * (dragThreshold > 0 ? dragThreshold : this.dragThreshold);

            _tr = transform;
            shownPanelPos = _shownPanelPos;
            hiddenPanelPos = _hiddenPanelPos;
            // resulting drag sign 
            var shift = hiddenPanelPos - shownPanelPos;
            drSign = Vector2.one;
            drSign.x *= Mathf.Sign(shift.x);
            drSign.y *= Mathf.Sign(shift.y);
            _dirMode = dirMode;
            // A name set earlier through SetDragTransfNames survives; otherwise the transform's
            // own name is used.
            _dragTransfName = _dragTransfName == string.Empty ? _tr.name : _dragTransfName;
        }

        public void SetAnimProp(float duration = 0.5f, Ease easeType = Ease.InOutSine)
        {
            _animDuration = duration;
            _easeType = easeType;
        }

        /// <summary>
        /// Показываем панель
        /// </summary>
        public void AnimToShowPanel(float duration = 0.5f, bool isHideAfterShow = false)
        {
            // Only Shown is skipped; a call while Showing kills the running tween and starts a new
            // one from the current position.
            if (state == StateOfShow.Shown)
                return;
            state = StateOfShow.Showing;
            _tr.DOKill(false);
            if (OnChangeStatePanel != null) OnChangeStatePanel(state);
            _tr.DOLocalMove(shownPanelPos, duration).SetEase(_easeType).OnComplete(() =>
            {
                state = StateOfShow.Shown;
                if (OnChangeStatePanel != null) OnChangeStatePanel(state);
                
                // The follow-up hide uses the stored _animDuration, not the duration passed to
                // this call.
                if (isHideAfterShow)
                    AnimToHidePanel(_animDuration);
            });
        }

        /// <summary>
        /// Скрываем панель, опционально меняя состояние скрытия
        /// </summary>
        public void AnimToHidePanel(float duration = 0.5f, StateOfShow stateOnHide = StateOfShow.Hidden)
        {
            // Unlike the show path, state is set after the tween kill.
            if (state == StateOfShow.Hidden) return;
            _tr.DOKill(false);
            state = StateOfShow.Hiding;
            if (OnChangeStatePanel != null) OnChangeStatePanel(state);
            _tr.DOLocalMove(hiddenPanelPos, duration).SetEase(_easeType).OnComplete(() =>
            {
                // The final state can be something other than Hidden (for example ChildShown); a
                // later hide then runs again, because only Hidden is skipped.
                state = stateOnHide;
                if (OnChangeStatePanel != null) OnChangeStatePanel(state);
            });
        }

        /// <summary>
        /// Контроллер перетаскивания
        /// </summary>
        public bool DragController(Vector3 posDrag, string trfName = "", string trfName2 = "")
        {
            if (InputS.GetMouseButtonDown(0))
            {
                //check what obj is selected
                var hit2d = Physics2D.Raycast(new Vector2(posDrag.x, posDrag.y), Vector2.zero);
                trfName = trfName == string.Empty ? _dragTransfName : trfName;
                // Matching uses Contains on the drag names, so a collider whose name is a
                // substring of either string starts the drag.
                if (hit2d.collider != null
                    && (trfName.Contains(hit2d.collider.name) || trfName2.Contains(hit2d.collider.name))
                    )
                {
                    mouseDragStartedPos = posDrag; // position of mouse, where dragging has been begun
                    // Mixes the world-space pointer with the local position; the follow code below
                    // subtracts the same offset, so the grab point stays under the pointer.
                    dragObjShiftPos = posDrag - _tr.localPosition; // shift between dragging obj and mouse position
                    dragBegan = true;
                    if (OnDragBegan != null)
                        OnDragBegan();
                }
            }
            else if (InputS.GetMouseButtonUp(0)
                     || !enableDragController)
            {
                if (dragBegan)
                {
                    // Only a panel at rest is tweened back over 0.3 s. A drag that committed to
                    // Showing or Hiding already cleared dragBegan and has its own tween.
                    if (state == StateOfShow.Shown)
                        _tr.DOLocalMove(shownPanelPos, 0.3f).SetEase(_easeType)
                            .OnComplete(() => { state = StateOfShow.Shown; });
                    else if (state == StateOfShow.Hidden)
                        _tr.DOLocalMove(hiddenPanelPos, 0.3f).SetEase(_easeType).OnComplete(() =>
                        {
                            state = StateOfShow.Hidden;
                        });

                    mouseDragStartedPos = posDrag;
                    dragBegan = false;
                    isDragging = false;
                    mouseDragShift = Vector2.zero;
                }

                isDragging = false;
                _curDir = DirectionMode.None;
            }

            // A disabled controller returns false, even after the reset above.
            if (!enableDragController) return false;


            if (dragBegan)
            {
                // Start minus current: positive X means the pointer moved left, positive Y means
                // it moved down.
                mouseDragShift = mouseDragStartedPos - (Vector2)posDrag;


                var isConstr = false;
                var isUp = false;

                // A direction is flagged only when movement on one axis exceeds the sensitivity
                // while the other stays below it.
                if (Mathf.Abs(mouseDragShift.x) > dragSensetivity
                    && Mathf.Abs(mouseDragShift.y) < dragSensetivity)
                    _curDir |= DirectionMode.Horizontal;

                if (Mathf.Abs(mouseDragShift.y) > dragSensetivity
                    && Mathf.Abs(mouseDragShift.x) < dragSensetivity)
                    _curDir |= DirectionMode.Vertical;


                // Any directional mode reports dragging from the first frame of the press, before
                // the pointer has moved.
                if (_dirMode != DirectionMode.None)
                    isDragging = true;


                if (_dirMode == DirectionMode.Both)
                {
                    if (mouseDragShift.x > constraints.left
                        || -mouseDragShift.x > constraints.right
                        || mouseDragShift.y > constraints.bottom
                        || -mouseDragShift.y > constraints.top
                    )
                    {
                        isConstr = true;
                        // Both-mode commits toward show when the shift on an axis the panel
                        // actually travels along has the same sign as drSign.
                        isUp = (hiddenPanelPos.x != shownPanelPos.x && Mathf.Sign(mouseDragShift.x) == drSign.x)
                               || (hiddenPanelPos.y != shownPanelPos.y && Mathf.Sign(mouseDragShift.y) == drSign.y);
                    }
                    else
                    {
                        // In Both mode the panel follows the pointer freely, with no sensitivity
                        // gate.
                        _tr.localPosition = new Vector3(posDrag.x - dragObjShiftPos.x, posDrag.y - dragObjShiftPos.y,
                            _tr.localPosition.z);
                    }
                }
                else if (_dirMode == DirectionMode.Horizontal
                         && _curDir != DirectionMode.Vertical)
                {
                    // Example: shown x 0, hidden x 10 (drSign.x 1), left constraint 2. Moving the
                    // pointer 3 units left gives shift.x 3 > 2 and the same sign as drSign.x, so
                    // the panel shows.
                    if (mouseDragShift.x > constraints.left
                        || -mouseDragShift.x > constraints.right)
                    {
                        isConstr = true;
                        isUp = Mathf.Sign(mouseDragShift.x) == drSign.x;
                    }
                    else if (Mathf.Abs(mouseDragShift.x) > dragSensetivity)
                        _tr.localPosition = new Vector3(posDrag.x - dragObjShiftPos.x, _tr.localPosition.y,
                            _tr.localPosition.z);
                }
                else if (_dirMode == DirectionMode.Vertical
                         && _curDir != DirectionMode.Horizontal)
                {
                    if (mouseDragShift.y > constraints.bottom
                        || -mouseDragShift.y > constraints.top)
                    {
                        isConstr = true;
                        isUp = Mathf.Sign(mouseDragShift.y) == drSign.y;
                    }
                    else if (Mathf.Abs(mouseDragShift.y) > dragSensetivity)
                        _tr.localPosition = new Vector3(_tr.localPosition.x, posDrag.y - dragObjShiftPos.y,
                            _tr.localPosition.z);
                }

                if (isConstr)
                {
                    if (isUp)
                    {
                        // State is forced to Showing before the call so AnimToShowPanel's Shown
                        // guard does not skip it. A panel already shown but moved by the drag is
                        // then tweened back to its shown position.
                        _tr.DOKill(false);
                        isDragging = true;
                        state = StateOfShow.Showing; // чтобы закончить перетаскивание, нужно начать движение панели
                        // Clearing dragBegan ends the drag, so the later release does not start a
                        // second snap tween.
                        dragBegan = false;
                        AnimToShowPanel(_animDuration);
                    }
                    else
                    {
                        _tr.DOKill(false);
                        isDragging = true;
                        state = StateOfShow.Hiding; // чтобы закончить перетаскивание, нужно начать движение панели
                        dragBegan = false;
                        AnimToHidePanel(_animDuration);
                    }
                }
            }

            // Stays true after a committed drag until a press or release resets it.
            return isDragging;
        }
    }
}
