using System;
using DG.Tweening;
using Cyvibex.Common;
using Cyvibex.Utils;
using UnityEngine;

namespace Cyvibex.Handlers
{
    /// <summary>
    /// A tap target on the object's collider. A press scales the button (or leaves it when
    /// SetNotScaleOnClick) and plays the click sound; the release reports a click to the
    /// subscribers, unless the press became a long click or a swipe. Presses are ignored while the
    /// button is disabled, paused or hidden, while all buttons are disabled, and while the app
    /// loads.
    /// </summary>
    public class ButtonS : CyvibexController
    {
        public static bool allButtonsDisabled = false;

        private const float longPressTime = 0.5f, veryLongPressTime = 1.5f, superLongPressTime = 3f;
        private const float doubleClickTime = 0.3f;
        private const float swipeMinDistance = 40f;   // screen pixels

        private int id = -1;
        public int Id { get { return id; } set { id = value; } }

        protected Transform _tr;
        protected Transform IconSpriteTrf { get; set; }
        protected CyvibexController.ButtonTypes _currentType = CyvibexController.ButtonTypes.NoIcon;

        private bool _enabled = true;
        public bool Enabled { get { return _enabled; } set { _enabled = value; } }

        /// <summary>Enables the button; a ButtonS_UI also fades its body, icon and caption back.</summary>
        public void EnableButtonUI()
        {
            var ui = this as ButtonS_UI;
            if (ui != null) ui.EnableButtonUI(true);
            else Enabled = true;
        }

        /// <summary>While developer mode is on, such a button takes presses even when disabled.</summary>
        public bool EnabledInDeveloperMode { get; set; }

        public bool IsPaused { get; set; }
        public bool SetNotScaleOnClick { get; set; }
        public bool muteClickSound = false;

        /// <summary>Shows or hides the whole button object.</summary>
        public bool isVisible
        {
            get { return gameObject.activeSelf; }
            set { gameObject.SetActive(value); }
        }

        private float scaleDef = -1f;
        /// <summary>The rest scale (y); until set, the local scale at the first press.</summary>
        public float ScaleDef { get { return scaleDef; } set { scaleDef = value; } }
        private float scaleOnPress = 1.2f;
        public float OnClickScaleValue { set { scaleOnPress = value; } }

        private bool isUp = false;
        /// <summary>Reading this clears the flag, so only the first reader after a click sees true.</summary>
        public bool IsUpCheckOnce { get { var result = isUp; isUp = false; return result; } }

        public bool IsDoubleClick { get; private set; }
        public bool isLongPress { get; private set; }
        public bool isVeryLongPress { get; private set; }
        public bool isSuperLongPress { get; private set; }

        private Action<int> onClickId;
        private Action<string> onClickName;
        private Action<string, CyvibexController.ButtonTypes> onClickNameType;
        private Action<string> onLongClick;
        private Action<Vector2> onSwipe;

        private bool isDown, longClickDone;
        private float downTime, lastClickTime = -10f;
        private Vector3 downMousePos;

        private Tweener pingPongTw;
        private Vector3 pingPongScale;
        private Transform pingPongTrf;
        public bool pingpongStatusLast = false;
        private bool highlighted;

        // Each Subscribe replaces the earlier subscriber of its kind. The unused optional argument of
        // the name overloads only makes the id overload win for `n => ...` and `delegate { }`.
        public void SubscribeOnButtonClick(Action<int> callback) { onClickId = callback; }
        public void SubscribeOnButtonClick(Action<string> callback, bool byName = true) { onClickName = callback; }
        public void SubscribeOnButtonClick(Action<string, CyvibexController.ButtonTypes> callback, bool byName = true) { onClickNameType = callback; }
        public void SubscribeOnButtonLongClick(Action<string> callback) { onLongClick = callback; }
        /// <summary>The callback gets the pointer movement (screen pixels) of a press released away from its start.</summary>
        public void SubscribeOnSwipe(Action<Vector2> callback) { onSwipe = callback; }

        private void Awake()
        {
            _tr = transform;
        }

        private Transform Tr { get { if (_tr == null) _tr = transform; return _tr; } }

        private Vector3 DefScaleV
        {
            get
            {
                if (scaleDef < 0f) scaleDef = Tr.localScale.y;
                return Vector3.one * scaleDef;
            }
        }

        private bool CanPress
        {
            get
            {
                if (allButtonsDisabled || IsPaused || !gameObject.activeInHierarchy) return false;
                if (!_enabled && !(EnabledInDeveloperMode && Settings.DeveloperMode)) return false;
                return mainScript == null || !mainScript.IsLoadingProcessActive();
            }
        }

        protected override void OnMouseDownS()
        {
            if (!CanPress) return;
            isDown = true;
            longClickDone = false;
            isLongPress = isVeryLongPress = isSuperLongPress = false;
            downTime = Time.time;
            downMousePos = Input.mousePosition;
            if (!SetNotScaleOnClick && !pingpongStatusLast)
            {
                Tr.DOComplete();
                Tr.DOScale(DefScaleV * scaleOnPress, .1f);
            }
            if (soundControl && !muteClickSound)
                soundControl.PlayNewAudioOnce(soundControl.buttonClickDown);
        }

        protected override void OnMouseUpS()
        {
            if (!isDown) return;
            isDown = false;
            if (!SetNotScaleOnClick && !pingpongStatusLast)
            {
                Tr.DOComplete();
                Tr.DOScale(highlighted ? DefScaleV * 1.15f : DefScaleV, .1f);
            }
            if (!CanPress || longClickDone) return;

            Vector2 move = Input.mousePosition - downMousePos;
            if (onSwipe != null && move.magnitude >= swipeMinDistance)
            {
                onSwipe(move);
                return;
            }

            IsDoubleClick = Time.time - lastClickTime <= doubleClickTime;
            lastClickTime = IsDoubleClick ? -10f : Time.time;
            isUp = true;
            if (soundControl && !muteClickSound)
                soundControl.PlayNewAudioOnce(soundControl.buttonClickUp);
            if (onClickId != null) onClickId(id);
            if (onClickName != null) onClickName(name);
            if (onClickNameType != null) onClickNameType(name, _currentType);
        }

        /// <summary>Holding marks long (0.5 s), very long (1.5 s) and super long (3 s) presses; a long press fires the long click once.</summary>
        private void Update()
        {
            if (!isDown) return;
            float held = Time.time - downTime;
            isLongPress = held >= longPressTime;
            isVeryLongPress = held >= veryLongPressTime;
            isSuperLongPress = held >= superLongPressTime;
            if (isLongPress && !longClickDone && onLongClick != null)
            {
                longClickDone = true;
                onLongClick(name);
            }
        }

        /// <summary>Puts the button back to its rest scale at once.</summary>
        public void ScaleReset()
        {
            Tr.DOKill();
            Tr.localScale = DefScaleV;
        }

        /// <summary>
        /// Pulses the icon (or the button without one) to 1.2 times its scale and back, each pulse
        /// taking duration; loops pulses, or until StopPingPong when negative.
        /// </summary>
        public void DoPingPong(float duration = 0.6f, int loops = -1)
        {
            StopPingPong(true);
            pingPongTrf = IconSpriteTrf != null ? IconSpriteTrf : Tr;
            pingPongScale = pingPongTrf.localScale;
            pingpongStatusLast = true;
            pingPongTw = pingPongTrf.DOScale(pingPongScale * 1.2f, duration / 2f).SetEase(Ease.InOutSine)
                .SetLoops(loops < 0 ? -1 : loops * 2, LoopType.Yoyo)
                .OnComplete(() => { pingpongStatusLast = false; pingPongTw = null; });
        }

        /// <summary>Ends the pulse, snapping back to the scale it started from at once, or over 0.2 s.</summary>
        public void StopPingPong(bool instantly = false)
        {
            if (pingPongTw != null)
            {
                pingPongTw.Kill();
                pingPongTw = null;
            }
            if (pingpongStatusLast && pingPongTrf != null)
            {
                if (instantly) pingPongTrf.localScale = pingPongScale;
                else pingPongTrf.DOScale(pingPongScale, 0.2f);
            }
            pingpongStatusLast = false;
        }

        /// <summary>Finishes any icon tween at its end value.</summary>
        public void DoCompleteIconAnim()
        {
            if (IconSpriteTrf != null) IconSpriteTrf.DOComplete();
        }

        /// <summary>A highlighted button rests 15% larger.</summary>
        public void Highlight(bool highlight)
        {
            highlighted = highlight;
            Tr.DOScale(highlight ? DefScaleV * 1.15f : DefScaleV, 0.2f);
        }
    }
}
