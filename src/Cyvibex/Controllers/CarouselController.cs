using UnityEngine;
using System;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Utils;


namespace Cyvibex.Controllers
{
    public class CarouselController : CyvibexController
    {
        CarouselItem[] _carouselPoints;
        SunItemBase[] _items;
        Vector2 _dragCentreShift;
        int angleShift = 90;
        int iAngle;
        int anglePoints;
        int pointDragedId;
        GameObject dragPoint;
        CarouselItem dragPointScrt;
        int countDrag;
        int prevAngle;
        int iSign;
        int angleShiftClick;
        bool bMouseD;
        bool _choiceSingle;
        int itemCount;
        bool _isCarousel3D;
        bool isDragging;
        bool buttonHit;
        string itemName = "";
        bool bClick = true;
        Transform _tr;
        bool _isSelfUpdate;
        int _visibleCount;
        Vector3 posMouseThis;
        float dragPosXstart;
        float dragPasXdiff;

        int _pointCount;

        int selItemIdx;
        int selPointIdxPrev;
        int selIdxPrev = 0;

        float _alfa = 1f;

        Action<string> OnCloudDown;
        Action<int> OnCloudUp;

        Action<int> OnItemSelect;
        Action OnItemUnSelect;

        public static CarouselController CreateNewObj(Transform parentTrf)
        {
            GameObject go = new GameObject("CarouselCircle");
            go.transform.SetParent(parentTrf);
            go.transform.localPosition = new Vector3(0, 0, -1);

            return go.AddComponent<CarouselController>();
        }

        public void SetRadiusAndPositions(SunItemBase[] items, Vector2 dragCentreShift, Vector2 radius, bool choiceSingle, float anim_speed, bool isCarousel3D, bool isColorEffect = false, bool isFadeEffect = false, int pointCount = 0, int visibleCount = 0)
        {
            if (items == null) {
                return;
            }
            _items = items;

            if (visibleCount > 0) {
                _visibleCount = visibleCount;
            } else {
                _visibleCount = items.Length;
            }

            _tr = transform;

            itemName = items[0].name;
            int k = itemName.IndexOf("_", StringComparison.Ordinal);
            if (k < 0) {
                Debug.Log("The name not content '_' for get base name! Not create Carousel!");
                return;
            }

            itemName = itemName.Substring(0, k);

            if (pointCount == 0) {
                pointCount = items.Length;
            }
            _pointCount = pointCount;

            itemCount = items.Length;

            _carouselPoints = new CarouselItem[pointCount];

            _isCarousel3D = isCarousel3D;

            _dragCentreShift = dragCentreShift;
            _choiceSingle = choiceSingle;

            angleShift = 90;
            anglePoints = (360 / pointCount);
            int index = 0;
            for (int i = 0; i < pointCount; i++) {
                GameObject go = new GameObject("point_" + i);
                _carouselPoints[i] = go.AddComponent<CarouselItem>();

                _carouselPoints[i].transform.SetParent(_tr);
                _carouselPoints[i].transform.localPosition = new Vector3(0, 0, 1);
                _carouselPoints[i].ItemId = i;
                if (i < items.Length) {
                    items[i].transform.SetParent(_carouselPoints[i].transform);
                    items[i].transform.localPosition = new Vector3(0, 0, 0);
                    _carouselPoints[i].ItemInit(items[i]);
                }

                if (_carouselPoints[i].IsMarked) {
                    continue;
                }
            }

            for (int i = 0; i < pointCount; i++) {
                index = i - pointCount;

                int angle = anglePoints * index;

                angle = ClampAngle(angle);

                if (_isCarousel3D) {
                    _carouselPoints[i].setCircleMotion(angle, Vector2.zero, radius.x, radius.y,
                        anim_speed, anglePoints, angleShift, _choiceSingle, 0.75f, isColorEffect, isFadeEffect, 0.9f);
                } else {
                    _carouselPoints[i].setCircleMotion(angle, Vector2.zero, radius.x, radius.y,
                        anim_speed, anglePoints, angleShift, _choiceSingle, 0.40f, isColorEffect, isFadeEffect, -1f);

                    _carouselPoints[i].EffectOnSelect(false);
                }
            }
        }

        public bool IsDragging {
            get { return isDragging; }
        }

        void Update()
        {
            if (_isSelfUpdate) {
                posMouseThis = InputS.mousePosition;

                Vector3 posDrag = mainCamera.ScreenToWorldPoint(posMouseThis);

                UpdateThis(posMouseThis, posDrag);
            }
        }

        public bool UpdateCarousel(Vector3 posMouse, Vector3 posDrag)
        {
            if (_isSelfUpdate) { return false; }

            return UpdateThis(posMouse, posDrag);
        }

        bool UpdateThis(Vector3 posMouse, Vector3 posDrag)
        {
#if (UNITY_EDITOR || UNITY_STANDALONE)

            if (InputS.GetMouseButtonDown(0) && !bMouseD && dragPoint == null) {
                bMouseD = true;

                GameObject objIter = null;

                RaycastHit hit;
                Ray cameraRay = mainCamera.ScreenPointToRay(posMouse);

                if (Physics.Raycast(cameraRay, out hit, RayDistance) && hit.collider?.name.IndexOf( 
                    _isCarousel3D ? transform.parent.name : itemName, StringComparison.Ordinal) > -1) 
                {
                    if (_isCarousel3D) {
                        objIter = _carouselPoints[selPointIdxPrev].gameObject;
                    } else {
                        objIter = hit.collider.transform.parent.gameObject;
                    }
                }

                if (objIter != null) {
                    OnStartGrag(objIter, posDrag);
                }
            } else if (InputS.GetMouseButtonUp(0)) {
                bMouseD = false;
                OnEndDrag(posDrag);
            }

            if (InputS.GetMouseButton(0) && dragPoint != null && selItemIdx < _visibleCount) {
                OnDragging(posDrag);
            }

#elif ((UNITY_IOS || UNITY_ANDROID) && !UNITY_EDITOR)

            int fingerCount = 0;
            foreach (Touch touch in InputS.touchs) {
                if (touch.phase != TouchPhase.Canceled && touch.phase != TouchPhase.Ended) {
                    fingerCount++;
                }
            }

            if (InputS.touchCount > 0 && fingerCount == 1 && dragPoint == null) {
                if (touch0.phase == TouchPhase.Began) {

                    Vector3 _tmpPos = new Vector3() {
                        x = posMouse.x,
                        y = posMouse.y,
                        z = 0
                    };

                    RaycastHit hit;
                    Ray cameraRay = mainCamera.ScreenPointToRay(_tmpPos);

                    GameObject objIter = null;

                    if (Physics.Raycast(cameraRay, out hit, RayDistance) && hit.collider?.name.IndexOf(
                        _isCarousel3D ? transform.parent.name : itemName, StringComparison.Ordinal) > -1) {

                        if (_isCarousel3D) {

                            objIter = _carouselPoints[selPointIdxPrev].gameObject;
                        } else {

                            objIter = hit.collider.transform.parent.gameObject;
                        }
                    }

                    if (objIter != null) {
                        OnStartGrag(objIter, posDrag);
                    }
                }

                if (touch0.phase == TouchPhase.Ended || touch0.phase == TouchPhase.Canceled) {
                    OnEndDrag(posDrag);
                }
            }
            if (InputS.touchCount > 0 && fingerCount == 1 && dragPoint != null && selItemIdx <_visibleCount) {
                if (touch0.phase == TouchPhase.Moved) {
                    OnDragging(posDrag);
                }
            }
#endif
            if (dragPoint != null || _carouselPoints[0].animToCircle) {
                SetItemsToShow();
            }

            return dragPoint == null;
        }

        void OnStartGrag(GameObject pointObj, Vector2 dragPos)
        {
            dragPoint = pointObj;
            dragPointScrt = dragPoint.GetComponent<CarouselItem>();
            dragPointScrt.TargetLocalPosition = dragPos;

            dragPosXstart = dragPos.x;

            if (!_isCarousel3D)
                dragPointScrt.SetColorEffect(new Color(0.9f, 0.9f, 0.9f, _alfa));

            pointDragedId = dragPointScrt.ItemId;
            countDrag = 0;
            bClick = true;
            buttonHit = true;

            string nameOfClickItem = string.Empty;
            if (_choiceSingle && dragPointScrt != null && pointObj.GetComponent<ItemAnim>() != null) {


                if (_isCarousel3D) {
                    nameOfClickItem = dragPointScrt.Text;
                } else {
                    nameOfClickItem = "\n- " + pointObj.GetComponent<ItemAnim>().tag1;
                }
            }

            if (OnCloudDown != null) {
                OnCloudDown(nameOfClickItem);
            }
        }

        void OnEndDrag(Vector2 dragPos)
        {
            dragPasXdiff = dragPos.x - dragPosXstart;

            if (buttonHit && !ItemsAnim()) {

                if (!_choiceSingle) {
                    if (!dragPointScrt.IsSelected) {
                        dragPointScrt.IsSelected = true;
                    } else {
                        dragPointScrt.IsSelected = false;
                    }
                } else {
                    if (!isDragging) 
                    {
                        
                        int newAngle = 0 - pointDragedId * anglePoints;
                        int _sign;

                        if (Mathf.Abs(pointDragedId - selPointIdxPrev) >= _pointCount / 2) {
                            _sign = 1;
                        } else {
                            _sign = -1;
                        }

                            Dbg.Log("OnEnd 2 newAngle = " + newAngle, Color.cyan);

                        for (int i = 0; i < _carouselPoints.Length; i++) {
                            _carouselPoints[i].angleSign = _sign;
                            newAngle = ClampAngle(newAngle);
                            _carouselPoints[i].RunAnimToAngle(newAngle);
                            newAngle += anglePoints;

                            _carouselPoints[i].IsSelected = false;

                            
                            if (!_isCarousel3D) {
                                _carouselPoints[i].SetColorEffect(new Color(1f, 1f, 1f, _alfa));
                            }
                            _carouselPoints[i].EffectOnSelect(false);
                        }
                    }
                }
            }

            isDragging = false;
            dragPoint = null;
            if (buttonHit) {
                buttonHit = false;
                if (OnCloudUp != null) {
                    OnCloudUp(dragPointScrt.ItemId);
                }
            }
        }

        public void OnDragging(Vector2 dragPos)
        {
            Vector2 localC = new Vector2(dragPos.x + _dragCentreShift.x, dragPos.y - _dragCentreShift.y);

            int __angle = (int)Vector2.Angle(new Vector2(1, 0), localC);
            if (!_isCarousel3D) {
                if ((int)Vector2.Angle(new Vector2(0, 1), localC) > 90) {
                    iAngle = (360 - __angle);
                } else {
                    iAngle = __angle;
                }
            } else {

                iAngle = (360 - __angle);
            }

            if (angleShift > 0) {
                iAngle += angleShift;
            }

            if (iAngle >= 360) {
                iAngle -= 360;
            }
            if (iAngle < 0) {
                iAngle = 360 + iAngle;
            }

            if (bClick) {
                bClick = false;
                angleShiftClick = getDiffAngleClick(iAngle);

                prevAngle = iAngle + angleShiftClick;

                if (prevAngle >= 360) {
                    prevAngle -= 360;
                }
                if (prevAngle < 0) {
                    prevAngle = 360 + prevAngle;
                }
            }

            iAngle += angleShiftClick;
            if (iAngle >= 360) {
                iAngle -= 360;
            }
            if (iAngle < 0) {
                iAngle = 360 + iAngle;
            }

            int delta = iAngle - prevAngle;
            if (delta != 0) { countDrag++; }

            if (delta < 0) {
                iSign = -1;
            } else if (delta > 0) {
                iSign = 1;
            }

            prevAngle = iAngle;

            if (countDrag != 0) {
                isDragging = true;
                SetItemsNewPositions(pointDragedId);
            }
        }

        bool ItemsAnim()
        {
            if (dragPoint != null) {
                int newAngle = getNextAnglePoint(iAngle);

                if (newAngle == -1) {
                    return false;
                }

                if (Mathf.Abs(dragPasXdiff) < padding * 2) {
                    newAngle = 0;
                }

                newAngle -= pointDragedId * anglePoints;

                ItemsAnimation(newAngle);

                return true;
            }
            return false;
        }

        void ItemsAnimation(int newAngle)
        {
            for (int i = 0; i < _carouselPoints.Length; i++) {
                newAngle = ClampAngle(newAngle);

                _carouselPoints[i].RunAnimToAngle(newAngle);

                newAngle += anglePoints;
            }
        }

        public void AnimToNextPoint(int startIdx, int endIdx)
        {
            if (startIdx == endIdx) {
                return;
            }

            int _sign = (endIdx > startIdx) ? -1 : 1;

            foreach (var item in _carouselPoints) {
                item.angleSign = _sign;
            }

            ItemsAnimation(anglePoints * _sign);
        }

        int ClampAngle(int newAngle)
        {
            int d = (int)(newAngle / 360);
            if (newAngle >= 360) {
                newAngle -= 360 * d;

            } else if (newAngle < 0) {
                if (newAngle <= -360) {
                    newAngle = -360 * d + newAngle;

                } else {
                    newAngle = 360 + newAngle;
                }
            }

            return newAngle;
        }

        int getNextAnglePoint(int angle)
        {
            int currBorder = 0;
            int prevBorder = 0;
            int newAngle = 0;

            if (angle == 360 || angle == 0) { return -1; }

            for (int i = 0; i < _carouselPoints.Length; i++) {
                prevBorder = currBorder;
                currBorder += anglePoints;

                if (angle < currBorder && angle > prevBorder) {
                    if (iSign == -1) {
                        newAngle = prevBorder;
                        break;
                    } else {
                        newAngle = currBorder;
                        break;
                    }
                } else if (angle == prevBorder || angle == currBorder) {
                    newAngle = -1;
                    break;
                }
            }

            return newAngle;
        }

        int getDiffAngleClick(int angle)
        {
            int diff_angle;

            int d_angle = dragPointScrt.Angle;

            int angle_s = angle - d_angle;

            if ((360 - angle_s) < angle_s) {
                angle_s = 360 - angle_s;
                diff_angle = angle_s;
            } else {
                diff_angle = -angle_s;
            }

            return diff_angle;
        }

        void SetItemsToShow()
        {
            int selPointIdx = -1;

            for (int i = 0; i < _carouselPoints.Length; i++) {
                if (_carouselPoints[i].Angle < anglePoints / 4f ||
                    _carouselPoints[i].Angle > (360f - anglePoints / 4f)) {

                    selPointIdx = i;

                    break;
                }
            }

            if (selPointIdx != -1 && selPointIdx != selPointIdxPrev) {

                selIdxPrev = selPointIdx;

                int diff = 0;

                if (selPointIdx > selPointIdxPrev) {
                    if (selPointIdx - selPointIdxPrev < _pointCount / 2) {

                        diff = selPointIdx - selPointIdxPrev;
                    } else {
                        diff = (_pointCount + selPointIdxPrev - selPointIdx) * -1;
                    }
                } else if (selPointIdxPrev > selPointIdx) {
                    if (selPointIdxPrev - selPointIdx < _pointCount / 2) {

                        diff = (selPointIdxPrev - selPointIdx) * -1;
                    } else {
                        diff = (_pointCount - selPointIdxPrev + selPointIdx);
                    }
                }


                selPointIdxPrev = selPointIdx;

                if (selPointIdx > -1) {
                    if (selPointIdx < itemCount) {                     // Если количество видимых точек меценее или равно количеству итемов
                        selItemIdx += diff;
                        if (selItemIdx < 0) {
                            selItemIdx = itemCount + selItemIdx;
                        } else if (selItemIdx >= itemCount) {
                            selItemIdx -= itemCount;
                        }
                    } else {                                          // Если количество видимых точек больше количества итемов
                        selItemIdx = selPointIdx - itemCount;
                    }

                    SetCarouselPoints(selPointIdx, selItemIdx);


                    if (selItemIdx >= _visibleCount) {

                        foreach (CarouselItem item in _carouselPoints) {
                            item.animToCircle = false;
                        }

                        int newAngle = 0;

                        newAngle = getNextAnglePoint(iAngle);
                        newAngle -= pointDragedId * anglePoints;
                        newAngle -= anglePoints;

                        Dbg.Log("******** newAngle = " + newAngle, Color.magenta);

                        int _sign;

                        _sign = -1;

                        foreach (CarouselItem item in _carouselPoints) {
                            item.angleSign = _sign;
                        }

                        Dbg.Log("******** pointDragedId = " + pointDragedId, Color.magenta);

                        ItemsAnimation(newAngle);
                    }

                    if (OnItemSelect != null) {
                        OnItemSelect(selItemIdx);
                    }
                }
            } else if (selPointIdx == -1 && selPointIdx != selIdxPrev) {
                selIdxPrev = selPointIdx;

                if (OnItemUnSelect != null) {
                    OnItemUnSelect();
                }
            }
        }

        public int GetSelectedItemIdx()
        {
            return selItemIdx;
        }


        void SetItemsNewPositions(int pointDragedId)
        {
            int newAngle = iAngle - pointDragedId * anglePoints;

            if (newAngle == 0) {
                return;
            }

            for (int i = 0; i < _carouselPoints.Length; i++) {
                newAngle = ClampAngle(newAngle);

                _carouselPoints[i].DragAnimToAngle(newAngle, iSign);

                newAngle += anglePoints;

                if (_choiceSingle) {
                    _carouselPoints[i].IsSelected = false;

                    if (!_isCarousel3D) {
                        _carouselPoints[i].SetColorEffect(new Color(1f, 1f, 1f, _alfa));
                    }

                    _carouselPoints[i].EffectOnSelect(false);
                }
            }

            if (!_isCarousel3D)
                dragPointScrt.SetColorEffect(new Color(0.9f, 0.9f, 0.9f, _alfa));

        }

        public void SetCarouselByItemIdx(int itemIdx)
        {
            foreach (CarouselItem item in _carouselPoints) {
                item.animToCircle = false;
            }

            int iAngl = 0;

            for (int i = 0; i < _carouselPoints.Length; i++) {
                _carouselPoints[i].SetByAngle(iAngl);
                _carouselPoints[i].IsSelected = false;

                iAngl += anglePoints;
            }

            selPointIdxPrev = 0;
            pointDragedId = 0;
            selItemIdx = itemIdx;

            SetCarouselPoints(pointDragedId, itemIdx);

            dragPointScrt = _carouselPoints[pointDragedId];

            foreach (var item in _carouselPoints) {
                item.SetColorEffectByAngle();
            }

            dragPointScrt.IsSelected = true;
        }

        void SetCarouselPoints(int selPointIdx, int selItemIdx)
        {
            int diff = 0;

            for (int i = 0; i < _pointCount; i++) {

                if (i < _pointCount / 2) {
                    diff = i * -1;
                } else {
                    diff = i + 1 - _pointCount / 2;
                }

                int pointIdx = selPointIdx + diff;

                if (diff < 0) {
                    if (pointIdx < 0) {
                        pointIdx = _pointCount + pointIdx;
                    }
                } else {
                    if (pointIdx >= _pointCount) {
                        pointIdx -= _pointCount;
                    }
                }

                int itemIdx = selItemIdx + diff;

                if (diff < 0) {
                    if (itemIdx < 0) {
                        itemIdx = itemCount + itemIdx;
                    }
                } else {
                    if (itemIdx >= itemCount) {
                        itemIdx -= itemCount;
                    }
                }

                if (_carouselPoints[pointIdx].transform.childCount > 0) {
                    var temp = _carouselPoints[pointIdx].transform.GetChild(0);
                    if (temp != null) {
                        temp.SetParent(_tr);
                        temp.localPosition = new Vector3(0, 0, 500f);
                    }
                }

                _items[itemIdx].transform.SetParent(_carouselPoints[pointIdx].transform);
                _items[itemIdx].transform.localPosition = new Vector3(0, 0, 0);
                _items[itemIdx].transform.localScale = Vector3.one;

                _carouselPoints[pointIdx].ItemInit(_items[itemIdx]);
            }
        }

        public void SubscribeOnOnItemUnSelectEvent(Action callback)
        {
            OnItemUnSelect = callback;
        }

        public void SubscribeOnOnItemSelectEvent(Action<int> callback)
        {
            OnItemSelect = callback;
        }

        public bool IsSelfUpdate {
            get {
                return _isSelfUpdate;
            }
            set {
                _isSelfUpdate = value;
            }
        }

        public void SubscribeOnOnCloudDownEvent(Action<string> callback)
        {
            OnCloudDown = callback;
        }

        public void UnSubscribeOnOnCloudDownEvent()
        {
            OnCloudDown = null;
        }

        public void SubscribeOnOnCloudUpEvent(Action<int> callback)
        {
            OnCloudUp = callback;
        }

        public void UnSubscribeOnOnCloudUpEvent()
        {
            OnCloudUp = null;
        }
    }
}
