/*
 * Holds a slide-out answer button's check, enabled and shown flags, and shows them on the radio
 * sprite and its icon. DoAnimEffect plays a hint tween that slides the button to targetPosition
 * and back, and DoKillAnimEffect stops it when input takes over. The trigger callbacks send this
 * button to its start line while another shown button overlaps it.
 */
using System;
using DG.Tweening;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Utils;
using UnityEngine;

namespace Cyvibex.TaskScripts
{
    public class AwButtonAnim : ItemAnim
    {
        /// <summary>
        /// Button width and background width, which the input code reads to size its drag
        /// thresholds.
        /// </summary>
        [HideInInspector] public float buttonWidth;
        [HideInInspector] public float buttonBkgWidth;

        private bool isChecked = false;
        private bool isEnabled = false;
        [HideInInspector] public bool isShown = false;
        /// <summary>
        /// The running hint tween; null when none is running.
        /// </summary>
        private Tweener animTw;
        [HideInInspector] public bool isStay = false;

        private Transform parentTrans;

        /// <summary>
        /// Two yoyo loops of 0.8 s go out and back, 1.6 s in all, and the OnComplete callback may
        /// be null. The reference is cleared on completion, so DoKillAnimEffect does nothing
        /// afterwards.
        /// </summary>
        public void DoAnimEffect(Action OnComplete)
        {
            animTw = transform
                .DOLocalMove(targetPosition, 0.8f)
                .SetLoops(2, LoopType.Yoyo)
                .OnComplete(() =>
                {
                    if (OnComplete != null)
                    {
                        OnComplete.Invoke();
                    }

                    animTw = null;
                });
        }

        public void DoKillAnimEffect()
        {
            if (animTw != null)
            {
                animTw.Kill();
                animTw = null;
            }

        }

        public bool IsChecked()
        {
            return isChecked;
        }

        /// <summary>
        /// Sets the radio to red and the icon to opaque white, which undoes the 0.4 alpha that
        /// Uncheck leaves.
        /// </summary>
        public void Check()
        {
            isChecked = true;
            isSelected = true;

            var radio = transform.Find("Radio").GetComponent<SunSprite>();
            radio.Color = ColorUtils.buttonColors[CyvibexController.ButtonColors.Red];

            var icon = radio.transform.Find("icon").GetComponent<SunSprite>();
            icon.Color = Color.white;
            
        }


        /// <summary>
        /// Dims the radio to the disabled red and the icon to 0.4 alpha, keeping the icon's color.
        /// </summary>
        public void Uncheck()
        {
            isChecked = false;
            isSelected = false;
            
            var radio = transform.Find("Radio").GetComponent<SunSprite>();
            radio.Color = ColorUtils.buttonColors[CyvibexController.ButtonColors.RedDisabled];
            var icon = radio.transform.Find("icon").GetComponent<SunSprite>();
            var color = icon.Color;
            color.a = 0.4f;
            icon.Color = color;
        }

        public void ToggleCheck()
        {
            if (isChecked)
            {
                Uncheck();
            }
            else
            {
                Check();
            }
        }

        public bool IsEnabled
        {
            get { return isEnabled;}
            // Swaps the icon between the check mark and the question sprite, each with its own
            // size.
            set
            {
                isEnabled = value;
                var icon = transform.Find("Radio/icon").GetComponent<SunSprite>();
                icon.SetSprite(isEnabled ? "checkMarkIcon" : "questionIcon");

                icon.Size = isEnabled
                    ? new Vector2(50f, 42f)
                    : new Vector2(32, 48);

            }
        }

        /// <summary>
        /// Enter, stay and exit all push this button to its start line while an overlapping
        /// AwButton is shown, so an opened or dragged button moves the others out of its way.
        /// </summary>
        void OnTriggerEnter(Collider other)
        {
            if (other.name == "AwButton")
            {
                if (other.GetComponent<AwButtonAnim>().isShown)
                {
                    animToStartLine = true;
                }
            }
        }

        void OnTriggerStay(Collider other)
        {
            if (other.name == "AwButton")
            {
                if (other.GetComponent<AwButtonAnim>().isShown)
                {
                    animToStartLine = true;
                }
            }
        }

        void OnTriggerExit(Collider other)
        {
            if (other.name == "AwButton")
            {
                if (other.GetComponent<AwButtonAnim>().isShown)
                {
                    animToStartLine = true;
                }
            }
        }
    }
}
