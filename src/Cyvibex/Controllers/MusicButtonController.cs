/*
 * A toggle button for background music that mirrors Settings.MusicOn. It polls its button every
 * frame; on release it flips the setting, tells the single subscriber, and redraws the on/off
 * state. SetState changes the setting and the visuals without notifying anyone.
 */
using System;
using UnityEngine;

namespace Cyvibex.Controllers
{

    public class MusicButtonController : CyvibexController
    {
        /// <summary>
        /// The initial look is taken from the current setting. isContour is not read here.
        /// </summary>
        public static MusicButtonController CreateInstance( Transform parentTrf, Vector2 Size, Vector3 lpos, bool isContour = true)
        {

            var newBtn = Cyvibex.Handlers.ButtonS_UI.CreateButtonS(parentTrf, lpos, ButtonTypes.Music, Size, ButtonColors.Red, "", 0,false,"");
            newBtn.gameObject.name = "Music";
            var btnController = newBtn.gameObject.AddComponent<MusicButtonController>();
            if(!Cyvibex.Common.Settings.MusicOn){
                newBtn.SetButtonOff(false);
            }else{
                newBtn.SetButtonOn(true);

            }

            btnController.buttonScpt = newBtn;

            return btnController;
        }

        Cyvibex.Handlers.ButtonS_UI buttonScpt;
        Action<bool> OnSwitchOn = null;

        void Update()
        {
            // IsUpCheckOnce is polled each frame. The setting is flipped before the callback runs,
            // so the callback receives the new value.
            if (buttonScpt.IsUpCheckOnce)
            {
				Common.Settings.MusicOn = !Common.Settings.MusicOn;
                if( OnSwitchOn != null )
                {
                    OnSwitchOn(Common.Settings.MusicOn);
                }

                if( Cyvibex.Common.Settings.MusicOn )
                {
                    buttonScpt.SetButtonOn(true);
                }else{
                    buttonScpt.SetButtonOff(false);
                }
            }
        }

        /// <summary>
        /// A later subscription replaces the earlier one.
        /// </summary>
        public void SubscribeOnSwitchState( Action<bool> callback ){

            OnSwitchOn = callback;

        }


		/// <summary>
		/// Unlike a click, this does not call the switch callback. The setting still changes when
		/// no button is attached.
		/// </summary>
		public void SetState(bool isOn){
			Common.Settings.MusicOn = isOn;
            if (buttonScpt != null) {
                if (Cyvibex.Common.Settings.MusicOn) {
                    buttonScpt.SetButtonOn(true);
                } else {
                    buttonScpt.SetButtonOff(false);
                }
            }
		}
    }
}
