/*
 * Drives one hidden box cell: a sliced sprite whose colour shows whether the box is on, plus a
 * small dot panel shown while the box must be on. Setting On or MustBeOn re-runs UpdateLabel,
 * which shows or hides the dot and tweens the sprite colour, and On also cascades to ChildBox.
 * Start must run before Update, because Update reads the dot created there. While the dot is
 * visible and Animation is not Static, Update pulses the dot's alpha every frame.
 */
using DG.Tweening;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Utils;
using System;
using UnityEngine;

namespace Cyvibex.TaskScripts.RevealText {
    public class HiddenBoxController : MonoBehaviour {
        public static Color activeColor = new Color(1.0f, 0.70f, 0.2f, 1);
        public static Color disabledColor = new Color(0.0f, 0.62f, 0.74f, 1);
        public static Color dotColor = new Color(1.0f, 1.0f, 0.2f, 0.5f);
        public static Color minimapColor = new Color(1.00f, 0.75f, 0.04f, .75f);

        public const float DefaultScale = 0.8f;
        public const float CheckedScale = 1.0f;
        public const float DotScale = 0.5f;

        private bool on;
        private bool mustBeOn;
        private SunSprite mark;
        public float animDuration = 1;
        float time = 0;

        public AnimationType Animation;

        public HiddenBoxController ChildBox;//если есть вторая буква - подлежащая наваливанию на первую - ее предоставляет синапс хайдена

        tk2dSlicedSprite sprite;

        public enum AnimationType {
            Static,
            Wave,
            Random,
            Snake
        }

        /// <summary>
        /// Setting On is passed down the ChildBox chain, so a stacked box takes the same state as
        /// the box above it.
        /// </summary>
        public bool On {
            get { return on; }
            set {
                on = value;
                UpdateLabel();
                if (ChildBox != null) {
                    ChildBox.On = on;
                }
            }
        }

        public bool MustBeOn {
            get { return mustBeOn; }
            set {
                mustBeOn = value;
                UpdateLabel();
            }
        }

        public bool CheckedByHelper;
		public int IndexX;
		Tween tw;

		void UpdateLabel() {
			if (mark != null) {
				mark.gameObject.SetActive(mustBeOn);
			}

			// A running colour tween is killed first so an earlier fade cannot overwrite the new
			// target colour.
			if (tw != null && tw.IsActive()) {
				tw.Kill();
			}

			// Turning on snaps to activeColor at once (duration 0, no delay); turning off fades to
			// disabledColor over animDuration seconds after a delay of DefaultScale, that is 0.8
			// s.
			tw = DOTween.To(() => sprite.color, c => sprite.color = c, on ? HiddenBoxController.activeColor : HiddenBoxController.disabledColor, on ? 0 : animDuration).SetDelay(on ? 0 : HiddenBoxController.DefaultScale).OnComplete(() => {
			});
		}

		public void Start() {
            sprite = GetComponent<tk2dSlicedSprite>();
            mark = TaskUtils.CreatePanel(gameObject.transform, new Vector3(), new Vector2(80, 80), 1, CyvibexController.CyvibexColors.ShadeWhite, 0, CyvibexController.CyvibexColors.Red);
            mark.name = "mark";
            mark.Color = dotColor;
            mark.gameObject.SetActive(mustBeOn);
            mark.transform.localScale = new Vector3(DotScale, DotScale, DotScale);
            mark.transform.localPosition = new Vector3(0, 0, -1);
        }

        public void AnimateScale() {
        }

        public void Update() {
            // Alpha is recomputed only while the dot is shown and animated, and time grows only
            // here, so the 2 s full-alpha hold starts again after ResetTime.
            if (mark.gameObject.activeSelf && Animation != AnimationType.Static) {
                time += Time.deltaTime;
                SunSprite maskSpr = mark.GetComponent<SunSprite>();
                var color = maskSpr.Color.a;
                if (time < 2) {
                    color = 1;
                } else {
                    switch (Animation) {
                        case AnimationType.Wave:
                            color = Mathf.Sin(Time.time * 2 + ((transform.localPosition.x / maskSpr.Size.x + transform.localPosition.y / maskSpr.Size.y) / 2));
                            break;
                        case AnimationType.Random:
                            // Perlin noise near 0.4 is scaled by 30, so after clamping the dot is
                            // mostly fully on or off: noise 0.42 gives 0.6, and 0.45 gives 1.5,
                            // clamped to 1.
                            color = (Mathf.PerlinNoise(Time.time * .3f + transform.localPosition.x / maskSpr.Size.x * 64, transform.localPosition.y / maskSpr.Size.y * 64) - .4f) * 30;
                            break;
                        case AnimationType.Snake:
                            // Alpha eases toward 1 during the one whole second in five that
                            // matches IndexX % 5, otherwise toward 0, at a rate of 8 per second;
                            // IndexX 7 lights while floor(Time.time % 5) is 2.
                            color += (((int)Mathf.Floor(Time.time % 5) == IndexX % 5 ? 1 : 0) - color) * Time.deltaTime * 8;
                            break;
                    }
                }
                maskSpr.Color = new Color(1, 1, 1, Mathf.Clamp(color, 0, 1));
            }
        }

        public void ResetTime() {
            time = 0;
        }
    }
}
