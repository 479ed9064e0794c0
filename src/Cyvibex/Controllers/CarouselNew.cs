/*
 * Turns a list of sprite pairs into a ring that the user spins by dragging horizontally. CreateObj
 * parents a new object, and ArrangeObjects spaces the items evenly around an ellipse and adds a
 * translucent ground circle. The owner must call UpdateThis every frame to feed input: dragging
 * rotates in proportion to pointer movement, and on release a slow ring snaps to the nearest item
 * while a fast one coasts with decaying speed in a coroutine and then snaps. Every change goes
 * through Rotate, which repositions the items, highlights the one near angle 0 and reports changes
 * through onSelect. Snapping and the arrow buttons go through SelectItemByIdx, which tweens the
 * chosen item to the front after stopping any running coast or tween.
 */
using Cyvibex.Handlers;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;

namespace Cyvibex.Controllers
{
    public class CarouselNew: CyvibexController
    {
        //Consts
        private readonly float decay = 0.95f; // after loose hand velocity decimate below 1% per frame => velocity *= decay
        /// <summary>
        /// Speed in degrees per frame below which a release, or a coasting ring, snaps instead of
        /// spinning on.
        /// </summary>
        private readonly float stickTreshold = 1.2f;
        
        //Dynamic objects
        private Vector2 _circleGeom;
        private readonly List<CarouselItemNew> _carouselItems = new List<CarouselItemNew>();
        private Color rotateBtnColor = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.White];
        private SunSprite next;
        private SunSprite prev;
        private SunSprite circle;
        
        //Variables
        private float _angleStep = 0;
        /// <summary>
        /// Total rotation, not wrapped; the Angle property wraps it.
        /// </summary>
        private float _angle;
        /// <summary>
        /// Item held at the front while paused; only SelectItemByIdx sets it.
        /// </summary>
        private int selectedIdx;
        private bool _pause;
        private const bool _stick = true;
        /// <summary>
        /// Whether the last Rotate left an item highlighted, so that losing the highlight is
        /// reported once.
        /// </summary>
        private bool prevSomethingSelected;
        private Action<int, string> onSelect;

        private bool hitToCarousel;
        private float hitPosX = 0f;
        private float angleVelocity = 0f;       // current velocity for decay
        private Coroutine _coRotate;
        private Tweener _tweenRot;
        
        public Vector2 Geometry
        {
            get { return _circleGeom; }
        }
        public bool Pause
        {
            set
            {
                if(_pause == value) return;
                _pause = value;
                
                // While paused, the arrows are shrunk to nearZeroVector rather than deactivated.
                if(next != null) next.transform.localScale = value ? nearZeroVector : Vector3.one;
                if(prev != null) prev.transform.localScale = value ? nearZeroVector : Vector3.one;
                Debug.Log($"CarouselNew - SetPause: {value} Next={(next ? next.name : "null")}");
            }
        }
        public GameObject[] Items
        {
            get
            {
                GameObject[] res = new GameObject[_carouselItems.Count];
                for (var i = 0; i < res.Length; i++)
                {
                    res[i] = _carouselItems[i].Obj;
                }

                return res;
            }
        }

        public int SelectedIdx
        {
            get
            {
                // -1 when no item is inside the highlight window.
                return _carouselItems.FindIndex(n => n.Highlight);
            }
        }
        
        public float Angle
        {
            get
            {
                // Wrapped but keeps its sign, so values fall in -360..360.
                return _angle % 360f;
            }
            set
            {
                // Only the difference from the current total is rotated; with _angle at 400,
                // setting 30 rotates by -370.
                SetAngle(value % 360);
            }
        }

        public static CarouselNew CreateObj(Transform parentTrf, Vector2 circleGeom, List<Tuple<SunSprite, SunSprite, int>> objects)
        {
            var go = new GameObject("CarouselCircle");
            go.transform.SetParent(parentTrf);
            go.transform.localPosition = new Vector3(0,0,-1);
            CarouselNew item = go.AddComponent<CarouselNew>();
            item._circleGeom = circleGeom;
            item.ArrangeObjects(objects);
            
            return item;
        }
        
        private void ArrangeObjects(List<Tuple<SunSprite, SunSprite, int>> objects)
        {
            // Even spacing: 6 objects give 60 degrees.
            _angleStep = 360f / objects.Count;
            var i = 0;
            foreach (var item in objects)
            {
                item.Item1.transform.SetParent(transform);
                // Pairs without a second sprite are left out but still count in the step, so their
                // slots stay empty.
                if (item.Item2 != null)
                {
                    item.Item2.transform.SetParent(item.Item1.transform);
                    item.Item2.transform.localPosition = new Vector3(0,0,0.1f);
                    var cItem = new CarouselItemNew(new Tuple<SunSprite, SunSprite>(item.Item1, item.Item2), item.Item3);
                    var angle = i++ * _angleStep;
                    // SetAnglePos returns a unit-ellipse position, which is scaled here by the
                    // half-axes and lifted by half the item's scaled height.
                    var newPos = cItem.SetAnglePos(angle);
                    cItem.Obj.transform.localPosition = new Vector3(newPos.x * _circleGeom.x / 2, newPos.y * _circleGeom.y / 2 + cItem.Obj.transform.localScale.y * cItem.Size.y /2, newPos.z);
                    var coef = cItem.Obj.transform.localScale.x;
                    cItem.Color = new Color(coef, coef, coef, 1);
                    _carouselItems.Add(cItem);
                }
            }

            circle = SunSprite.CreateSpriteFromCollection("ground", transform, _circleGeom, "FrameCollection", "circleR40");
            circle.Color = new Color(0,0,0, 0.2f);
            circle.transform.localPosition = new Vector3(0,0,1f);
            
            // Starts just past the highlight window, so no item is highlighted: with 4 items the
            // step is 90, item 0 lands at 37.8 degrees and the window ends at 36.
            Angle = 0.42f * _angleStep;
        }

        public void AddButtons()
        {
            var size = new Vector2(100,100);
            // Both arrows sit one padding above NaviBarTopYPos and 10 units in front of the
            // carousel.
            var posY = NaviBarTopYPos + size.y / 2 + padding;
            next = SunSprite.CreateSpriteFromTexture("Next", transform, size, "Textures/rotateArrowRight");
            next.transform.position = new Vector3(ScreenWidth/2 - next.Size.x/2 - padding, posY, transform.position.z - 10);
            next.gameObject.AddComponent<ButtonS>().SubscribeOnButtonClick(n => 
            {
                if (!_pause)
                {
                    // Next steps to the previous index, wrapping from 0 (or from no selection) to
                    // the last item.
                    SelectItemByIdx(SelectedIdx <= 0 ? _carouselItems.Count - 1 : SelectedIdx - 1);
                } });
            
            
            prev = SunSprite.CreateSpriteFromTexture("Prev", transform, size, "Textures/rotateArrowLeft");
            prev.transform.position = new Vector3(-ScreenWidth/2 + prev.Size.x/2 + padding, posY, transform.position.z - 10);
            prev.gameObject.AddComponent<ButtonS>().SubscribeOnButtonClick(n =>
            {
                if (!_pause)
                {
                    // Prev steps to the next index, wrapping from the last item to 0; with no
                    // selection it goes to 0.
                    SelectItemByIdx(SelectedIdx == _carouselItems.Count - 1 ? 0 : SelectedIdx + 1);
                }
            });
            
            next.Color = prev.Color = rotateBtnColor != default ? rotateBtnColor: Color.white;
        }
        
        private void Rotate(float byAngle)
        {
            _angle += byAngle;
            var hlFound = false;
            foreach (var ci in _carouselItems)
            {
                // Setting Angle rewrites the item's localPosition to unit values, so it is
                // rescaled right after.
                ci.Angle += byAngle;
                var pos = ci.Obj.transform.localPosition;
                ci.Obj.transform.localPosition = new Vector3(pos.x * _circleGeom.x / 2, 
                    pos.y * _circleGeom.y / 2 + ci.Obj.transform.localScale.y * ci.Size.y / 2, pos.z);
                var hl = ci.Highlight;
                // The highlight window is ±0.4 step around 0; with 6 items that is ±24 degrees,
                // leaving 12-degree gaps where nothing is highlighted.
                ci.Highlight = Mathf.Abs(ci.Angle) < .4f * _angleStep;

                if (ci.Highlight)
                {
                    hlFound = true;
                }
                // Reported only on the frame an item enters the window.
                if (!hl && ci.Highlight && onSelect != null)
                {
                    onSelect.Invoke(ci.Id, ci.Title);
                }
            }
            // -1 is reported once, when the last highlight is lost.
            if (prevSomethingSelected && !hlFound) onSelect?.Invoke(-1, "");
            prevSomethingSelected = hlFound;
        }

        private void SetAngle(float angle)
        {
            var d = angle - _angle;
            Rotate(d);
        }

        public void SetColors(Color def, Color sel, Color rotBtn, Color circleCol)
        {
            foreach (var item in _carouselItems)
            {
                item.SetTitleColor(def, sel);
            }
            rotateBtnColor = rotBtn;
            // circle is created in ArrangeObjects, so this call needs CreateObj first; the arrows
            // are recoloured only if AddButtons ran.
            circle.Color = circleCol;

            if (next != null) next.Color = rotateBtnColor;
            if (prev != null) prev.Color = rotateBtnColor;
        }

        public void SubscribeOnSelect(Action<int, string> callback)
        {
            onSelect = callback;
        }

        public void UpdateThis()
        {
            if (_pause)
            {
                // While paused, the ring is pulled back to keep selectedIdx at angle 0 whenever it
                // drifts more than 0.5 degrees.
                if (Mathf.Abs(_carouselItems[selectedIdx].Angle) > 0.5f) SetAngle(Angle - _carouselItems[selectedIdx].Angle);
                return;
            }

            var inputPos = InputS.mousePosition;
            Vector3 screenPos = mainCamera.ScreenToWorldPoint(inputPos);
            if (InputS.GetMouseButtonDown(0))
            {
                Physics.Raycast(mainCamera.ScreenPointToRay(InputS.mousePosition), out var hit, RayDistance);
                // Only a press on a collider whose name contains "CarouselItem" starts a drag, and
                // it also stops any coast or tween. A press that hits nothing compares null and
                // fails.
                if (hit.collider?.name.IndexOf("CarouselItem", StringComparison.Ordinal) > -1)
                {
                    hitPosX = screenPos.x;
                    hitToCarousel = true;
                    if (_tweenRot != null && _tweenRot.IsPlaying()) _tweenRot.Kill();
                    if (_coRotate != null)
                    {
                        StopCoroutine(_coRotate);
                        _coRotate = null;
                    }
                }
                // The press frame itself never rotates.
                return;
            }
            else if (InputS.GetMouseButton(0) && hitToCarousel)
            {
                var dif = screenPos.x - hitPosX;
                hitPosX = screenPos.x;
                // Dragging across half the ellipse width equals 90 degrees: with width 400, moving
                // 20 units rotates by 9 degrees this frame. The last held frame's value becomes
                // the release speed.
                angleVelocity = 90 * dif / (_circleGeom.x / 2);
                Rotate(angleVelocity);
                return;
            }
            else if (InputS.GetMouseButtonUp(0) && hitToCarousel)
            {
                hitToCarousel = false;
                if (Mathf.Abs(angleVelocity) < stickTreshold)
                {
                    StickSelect();
                    return;
                }

                // Coasts only if the release speed reaches stickTreshold.
                _coRotate = StartCoroutine(VelocityRotation());
            }
        }
        
        IEnumerator VelocityRotation()
        {
            while (Mathf.Abs(angleVelocity) > 0.5f)
            {
                // Each frame keeps 95% of the speed; starting at 10 degrees per frame, it drops
                // below 1.2 on the 42nd frame and then snaps.
                angleVelocity *= Mathf.Clamp(decay, 0.01f, 0.99f);
                if (Mathf.Abs(angleVelocity) < stickTreshold)
                {
                    StickSelect();
                    _coRotate = null;
                    yield break;
                }
                Rotate(angleVelocity);
                yield return null;
            }

            _coRotate = null;
        }
        
        IEnumerator AnimRotateByAngle(CarouselItemNew item)
        {
            if(_tweenRot != null && _tweenRot.IsPlaying()) _tweenRot.Kill();
            // No tween runs while the carousel or the current task script is paused.
            if(_pause || CyvibexController._LessonScene.GetCurrentTaskScript()?.IsPaused == true) yield break;
            // The target puts the item at 0: if Angle is 100 and the item is at 30, the tween runs
            // to 70.
            float ang = Angle - item.Angle;
            Debug.Log($"AnimRotateByAngle toAngle={ang}");
            // The tween runs for 0.5 s and drives the Angle setter; the coroutine ends on the next
            // frame, but _coRotate is cleared only when the tween completes.
            _tweenRot = DOTween.To(() => Angle, (a) => { Angle = a; }, ang, 0.5f).SetEase(Ease.InOutSine).OnComplete(() =>
            {
                _coRotate = null;
            });

            yield return null;
        }

        public void SelectItemById(int itemId)
        {
            var idx = _carouselItems.FindIndex(n => n.Id == itemId); 
            if (idx>=0) 
            {
                SelectItemByIdx(idx);
            }
        }

        public void SelectItemByIdx(int idx)
        {
            //break
            if(_coRotate!=null)
            {
                // Any running coast or earlier selection is stopped first.
                StopCoroutine(_coRotate);
                _coRotate = null;
            }
            
            Debug.Log($"SelectItemByIdx: idx={idx}");
            // An out-of-range index only logs a warning and leaves the ring where it is.
            if (idx > -1 && idx < _carouselItems.Count)
            {
                selectedIdx = idx;
                _coRotate = StartCoroutine(AnimRotateByAngle(_carouselItems[idx]));
            }
            else 
            {
                Dbg.LogWarning("No carousel item!, fix on backend");
            }
        }
        
        private void StickSelect()
        {
            // Finds the item closest to angle 0 and keeps its id; 0 is used if every item sits at
            // exactly 180.
            var val = 180f;
            var itemIdx = 0;
            foreach (var ci in _carouselItems)
            {
                if (Mathf.Abs(ci.Angle) < val)
                {
                    val = Mathf.Abs(ci.Angle);
                    itemIdx = ci.Id;
                }
            }
            // Selects by id, so ids must match items for the snap to find one.
            SelectItemById(itemIdx);
        }
    }
}
