/*
 * Implements a draggable on/off switch. Create builds a child object holding a background sprite
 * and a knob sprite, then applies the starting state without firing callbacks. SetState tweens the
 * knob's local x and the background color toward the new state, and runs the callbacks when the
 * knob tween completes. Update reads the mouse every frame: a press on the first BoxCollider among
 * its children starts a drag, the knob then follows the pointer, and on release the final state
 * depends on how far the knob travelled. Setting Paused skips all of this input handling.
 */
using System;
using DG.Tweening;
using static Cyvibex.TaskScripts.Common.TaskUtils;
using Cyvibex.Utils;
using UnityEngine;

namespace Cyvibex.Handlers
{
    public class ToggleS : CyvibexController
    {
        private int id = -1;

        /// <summary>
        /// The values -1, 0 and 1 act as direction multipliers for the knob position, and adding 1
        /// to them gives indexes into _stateColors.
        /// </summary>
        public enum States { Off = -1, Unknown = 0, On = 1 }

        private States _toggleState;

        /// <summary>
        /// Indexed by state + 1: Off uses 0, Unknown uses 1 and On uses 2.
        /// </summary>
        private Color[] _stateColors =
        {
            ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.Red],
            ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.ColdGray],
            ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.Blue]
        };

        private Color _knobColor = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.ShadeWhite];

        private static float _defSpriteWidth = 80;

        private float _togglingDuration = 0.3f;

        private Vector2 _size;
        private float _toggleWidth;

        private Transform _tr;

        public Vector2 Size
        {
            get { return _size; }
        }

        private SunSprite bg;

        public Transform Knob
        {
            get { return _knob.transform; }
        }

        private SunSprite _knob;

        public Color StateColor
        {
            // For example, On (1) gives index 2; the clamp keeps any other cast value inside the
            // array.
            get { return _stateColors[Mathf.Clamp((int)_toggleState + 1, 0, _stateColors.Length - 1)]; }
        }

        public States State
        {
            get
            {
                return _toggleState;
            }
        }

        public int Id
        {
            get { return id; }
            set { id = value; }
        }

        public float TogglingDuration
        {
            // The absolute value is stored so that the default duration in SetState is never
            // negative.
            set { _togglingDuration = Mathf.Abs(value); }
        }

        Action OnToggling;
        Action<int> OnTogglingId;
        Action<int, States> OnTogglingState;

        /// <summary>
        /// Each overload replaces the earlier action of its kind, so there is one listener per
        /// signature.
        /// </summary>
        public void SubscribeOnToggling(Action action)
        {
            OnToggling = action;
        }

        public void SubscribeOnToggling(Action<int> action)
        {
            OnTogglingId = action;
        }

        public void SubscribeOnToggling(Action<int, States> action)
        {
            OnTogglingState = action;
        }


        public static ToggleS Create(Transform pTrfm)
        {
            return Create(pTrfm, new Vector3(), new Vector2());
        }

        public static ToggleS Create(Transform pTrfm, Vector3 lPos, Vector2 size = new Vector2(), States state = States.Unknown)
        {
            GameObject lUIPosObj = new GameObject("ToggleObject");
            lUIPosObj.transform.SetParent(pTrfm);
            lUIPosObj.transform.localPosition = lPos;
            var tgl = lUIPosObj.AddComponent<ToggleS>();
            tgl._tr = lUIPosObj.transform;
            // A zero size falls back to 80 by 40.
            tgl._size = size == new Vector2() ? new Vector2(_defSpriteWidth, _defSpriteWidth / 2F) : size;

            tgl.CreateObj();
            // _toggleState starts as Unknown, so creating with Unknown changes nothing and the
            // knob stays centred.
            tgl.SetState(state, 0, null, true);
            return tgl;
        }

        void CreateObj()
        {
            var size = _size;
            bg = SunSprite.CreateSpriteFromAtlas("ToggleBG", _tr, size, "ButtonIconsAtlas", "button2", false, true, 0.5f, 1f, Anchor.MiddleCenter);
            bg.transform.localPosition = bg.transform.localPosition = Vector3.zero;   //center anchor
            bg.FlipY = true;
            bg.Color = StateColor;

            bg.GetComponent<BoxCollider2D>().size = size;

            // The knob is a square 91% of the track height, for example 36.4 when the height is
            // 40.
            size = Vector2.one * size.y * 0.91F;
            _knob = SunSprite.CreateSpriteFromAtlas("Knob", bg.transform, size, "ButtonIconsAtlas", "circleR40", true, false, default(Vector4), 1f, Anchor.MiddleCenter);
            _knob.transform.localPosition = _knob.transform.localPosition = new Vector3(0, 0, -1);
            _knob.Color = _knobColor;
            // The collider is made 1.5 times wider than the knob, which gives a wider area for a
            // press to hit.
            _knob.GetComponent<BoxCollider>().size = size * new Vector3(1.5F, 1, 1);
            // The knob's travel is the width minus the height. For 80 by 40 this is 40, so the
            // knob rests at x = -20 or +20.
            _toggleWidth = _size.x - _size.y;
        }

        public void DefineColors(Color offColor, Color onColor, Color unknownColor = new Color(), Color knobColor = new Color())
        {
            _stateColors[0] = offColor;
            _stateColors[1] = unknownColor == new Color() ? _stateColors[1] : unknownColor;
            _stateColors[2] = onColor;
            _knobColor = knobColor == new Color() ? _knobColor : knobColor;
            // Stops any running color tween, so it cannot overwrite the colors set here.
            colorTw.Kill();
            bg.Color = StateColor;
            _knob.Color = _knobColor;
        }

        public void SetState(States newState, float dur = -1, Action callback = null, bool NoCallback = false)
        {
            // Setting the current state again does nothing: no tween, no sound and no callbacks.
            if (_toggleState != newState)
            {
                _toggleState = newState;
                dur = dur < 0 ? _togglingDuration : dur;
                _knob.DOKill();
                colorTw.Kill();
                // The target x is half the travel times the state value. With a travel of 40, On
                // gives +20, Off gives -20 and Unknown gives 0.
                _knob.transform.DOLocalMoveX(_toggleWidth / 2 * (int)_toggleState, dur).OnComplete(() =>
                {
                    // A knob tween killed by a later SetState never completes, so its callbacks
                    // are skipped.
                    if (!NoCallback)
                    {
                        if (callback != null) callback();
                        if (OnToggling != null) OnToggling();
                        if (OnTogglingId != null) OnTogglingId(id);
                        // Reports the state as it stands when the tween finishes.
                        if (OnTogglingState != null) OnTogglingState(id, _toggleState);
                    }
                });
                colorTw = DOTween.To(()=> bg.Color, x=> bg.Color = x, StateColor, dur);

                if (soundControl)
                {
                    soundControl.PlayNewAudioOnce(soundControl.buttonClickDown);
                }
            }
        }

        Tweener colorTw;

        Vector2 mouseOffset;
        Vector3 startPos;
        bool hitToKnob;

        bool _paused;

        public bool Paused
        {
            set { _paused = value; }
            get { return _paused; }
        }

        void Update()
        {
            if (_paused) return;

            var pos = mainCamera.ScreenToWorldPoint(InputS.mousePosition);

            if (InputS.GetMouseButtonDown(0))
            {
                var ray = mainCamera.ScreenPointToRay(InputS.mousePosition);
                RaycastHit hit;
                Physics.Raycast(ray, out hit, RayDistance);
                if (hit.collider != null && hit.collider == GetComponentInChildren<BoxCollider>())
                {
                    hitToKnob = true;
                    // Storing the offset keeps the knob from jumping onto the pointer when the
                    // drag starts.
                    mouseOffset = _knob.transform.position - pos;
                    startPos = pos;
                }
            }
            else if (InputS.GetMouseButtonUp(0))
            {
                if (hitToKnob)
                {
                    hitToKnob = false;
                    var resState = _toggleState;
                    // With 80 by 40 this gives 20 - 12 = 8. From Off, the state flips to On if the
                    // knob passed x = -8 or the pointer moved less than 0.1, which covers a simple
                    // tap.
                    float valueToPutOn = 0.5F * _toggleWidth - 0.3f * _size.y;
                    var movement = (pos - startPos).magnitude;
                    if (_toggleState == States.Off && (_knob.transform.localPosition.x > -valueToPutOn || movement < 0.1f))
                    {
                        resState = States.On;
                    }
                    else if (_toggleState == States.On && (_knob.transform.localPosition.x < valueToPutOn || movement < 0.1f))
                    {
                        resState = States.Off;
                    }
                    // Half the duration, scaled by one minus the knob's distance from centre as a
                    // share of the half travel. With 0.3s, x = 0 gives 0.15s and x = ±20 gives 0.
                    var time = _togglingDuration * 0.5F * (1 - Mathf.Abs(_knob.transform.localPosition.x / (_toggleWidth * 0.5F)));
                    if (resState != _toggleState)
                    {
                        SetState(resState, time);
                    }
                    else
                    {
                        // Snaps back to the current state's end; _size.x/2 - _size.y/2 equals
                        // _toggleWidth/2.
                        _knob.transform.DOLocalMoveX((_size.x / 2 - _size.y / 2) * (int)_toggleState, time);
                    }
                }
            }

            if (hitToKnob)
            {
                var knobPos = _knob.transform.position;
                // Only the x coordinate follows the pointer, so the knob moves only horizontally.
                knobPos.x = pos.x + mouseOffset.x;
                _knob.transform.position = knobPos;
                // Past either end the knob is clamped and the state switches with a zero duration.
                // Later frames ask for the same state, so SetState ignores them.
                if (Mathf.Abs(_knob.transform.localPosition.x) > _toggleWidth / 2)
                {
                    knobPos = _knob.transform.localPosition;
                    knobPos.x = Mathf.Sign(knobPos.x) * _toggleWidth / 2;
                    _knob.transform.localPosition = knobPos;
                    SetState(_knob.transform.localPosition.x > 0 ? States.On : States.Off, 0);
                }
            }
        }

        void OnDestroy()
        {
            // Tweens are killed only if the knob exists, that is, only after CreateObj has run.
            if (_knob != null)
            {
                _knob.DOKill();
                colorTw.Kill();
            }
        }
    }
}
