/*
 * Wraps Unity's single TouchScreenKeyboard in static state that every caller shares. Open creates
 * the keyboard and resets the tracking fields. Polling calls then turn its text into input:
 * getInputChar reports one character or a backspace per call, and getInputStr reports the whole
 * text. getPosY_top converts the keyboard's pixel height into a world-space Y for the top edge and
 * reports when that value has settled. IsClose and the Active setter clear the visibility and
 * activity flags once the keyboard is finished or hidden.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

using Cyvibex.Utils;

namespace Cyvibex.Handlers {
    public class TouchScreenKeyb : MonoBehaviour
    {
        private static TouchScreenKeyboard ts_keyboard = null;
        /// <summary>
        /// Last text seen or injected; getInputChar diffs its length against keybTextLength_Last.
        /// </summary>
        private static string tempTxt = "";
        private static float keybTextLength_Last = 0;
        /// <summary>
        /// Last full text that getInputStr reported, used to detect a change.
        /// </summary>
        private static string keyboardTextPrev = "";
        private static bool _active = false;

        private static bool _visible = false;
        public static bool visible
        {
            get
            {
                return _visible;
            }
        }

        /// <summary>
        /// World-space Y of the keyboard's top edge; -1000 until Open or getPosY_top sets it.
        /// </summary>
        private static float _PosY_top = -1000;
        private static bool bIsSetText = false;
        private static int keybHeight = 0;
        private static float keybPosY_top_prev = -1000f;
        /// <summary>
        /// Counts consecutive polls in which the top position held still.
        /// </summary>
        private static float keybPosY_stable = 0;

        /// <summary>
        /// Returns true when no keyboard exists or it ended as Done or Canceled; either way the
        /// stability tracking is reset for the next keyboard.
        /// </summary>
        public static bool IsClose()
        {
            var bclose = true;
            if (ts_keyboard != null)
            {
                bclose = (ts_keyboard.status == TouchScreenKeyboard.Status.Done) || (ts_keyboard.status == TouchScreenKeyboard.Status.Canceled);
                _visible = (ts_keyboard.status == TouchScreenKeyboard.Status.Visible);

                if(bclose)
                {
                    _visible = false;
                    _active = false;
                }
            }
            if(bclose)
            {
                keybPosY_top_prev = -1000;
                keybPosY_stable = 0;
            }
            return bclose;
        }

        /// <summary>
        /// Injects text while active and sets the length baseline to match, so the next
        /// getInputChar returns empty instead of replaying the injected characters.
        /// </summary>
        public static string setText(string text)
        {
            string return_msg = "";
            if (_active)
            {
                tempTxt = text;
                bIsSetText = true;

                // In the macOS editor only the cached copy is updated; the native keyboard's text
                // is not touched.
                if (Application.platform != RuntimePlatform.OSXEditor)
                    ts_keyboard.text = tempTxt;

                keybTextLength_Last = tempTxt.Length;
                keyboardTextPrev = text;
            }
            else
            {
                return_msg = "_active == false";
            }
            return return_msg;
        }

        public static bool Active { 
            get
            {
                return _active;
            }
            set
            {
                _active = value;
                // Deactivating also hides the native keyboard, if one exists.
                if (!value)
                {
                    _visible = false;
                    if (ts_keyboard != null)
                    {
                        ts_keyboard.active = false;
                    }
                }
            }
        }

        public static string Open(TouchScreenKeyboardType keybType, bool hideInput, bool autocorrection, bool multiline, Color fontColor = default(Color))
        {
            // Starts at the bottom edge of the screen in world units until a real height is
            // measured.
            _PosY_top = -CyvibexController.ScreenHeight / 2f;
            string return_msg = "";
            keybPosY_top_prev = -1000f;
            keybPosY_stable = 0;

            if (fontColor != default(Color))
            {
                Color32 col = new Color32((byte)(fontColor.r * 255), (byte)(fontColor.g * 255), (byte)(fontColor.b * 255), (byte)(fontColor.a * 255));
            }
            else
            {
                Color32 col = new Color32(150, 150, 255, 255);
            }

            TouchScreenKeyboard.hideInput = hideInput;
            // Always opens with empty text, so the first typed character raises the length from 0
            // to 1.
            ts_keyboard = TouchScreenKeyboard.Open("", keybType, autocorrection, multiline, false, false);
            if ((ts_keyboard != null) && (ts_keyboard.active))
            {
                _active = true;
                _visible = false;
                keybTextLength_Last = 0;
                return_msg = "ok";
            }
            else
            {
                _active = false;
            }
            return return_msg;
        }

        public static float getPosY_top(out bool isPosStable)
        {
            isPosStable = false;
            if (CyvibexController.IsTouchScreenKeyboardShouldBeUsed)
            {
				if (TouchScreenKeyboard.area.height  > 0) {
					// A reported height at or above the screen height has the screen height
					// subtracted first. The result is clamped to between 30% and 53% of the
					// screen; for example, on a 2000 px screen a 400 px area becomes 600. When the
					// area height is 0, keybHeight keeps its previous value.
					keybHeight = (TouchScreenKeyboard.area.height >= Screen.height) ? (int)TouchScreenKeyboard.area.height - Screen.height : (int)TouchScreenKeyboard.area.height;
					if (keybHeight > (Screen.height * 0.53f)) {
                        keybHeight = (int)(Screen.height * 0.53f);
					} else if(keybHeight < (Screen.height * 0.3f)) {
                        keybHeight = (int)(Screen.height * 0.3f);
                    }
				}

                if (keybHeight > 0)
                {
                    _visible = true;
                    _PosY_top = CyvibexController.mainCamera.ScreenToWorldPoint(new Vector3(0, keybHeight, 0)).y;
                }
                else
                {
                    _visible = false;
                    _PosY_top = -CyvibexController.ScreenHeight / 2f;
                }


                if (IsPosStable())
                {
                    isPosStable = true;
                }
            }

            return _PosY_top;
        }

        /// <summary>
        /// Returns true on the fifth consecutive call in which the position stays within TOLERANCE,
        /// because the counter is post-incremented and compared with 3.
        /// </summary>
        static bool IsPosStable()
        {
            bool bPosChanged = Mathf.Abs(_PosY_top - keybPosY_top_prev) > CyvibexController.TOLERANCE;
            if (bPosChanged)
            {
                keybPosY_stable = 0;
            }

            // Only positions more than 50 units above the bottom edge become the new reference. A
            // lower position is still compared against the last higher reference or the -1000
            // start value.
            if (bPosChanged && (_PosY_top > (-CyvibexController.ScreenHeight / 2f + 50)))
            {
                keybPosY_top_prev = _PosY_top;
            }
            else if (!bPosChanged)
            {
                if ((keybPosY_stable++) > 3)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Compares text length with the previous poll. For example, with a baseline of 3, "abcd"
        /// returns "d" and moves the baseline to 4, while "ab" returns a single "\b" and moves it
        /// to 2. If the length is unchanged, it returns empty.
        /// </summary>
        public static string getInputChar()
        {
            string InputStr = string.Empty;
            bool allTextValid = false;
            string textRawValue = "";

            if (_active)
            {
                // A pending setText is consumed here; allTextValid stays false, so this call
                // returns empty.
                if (bIsSetText)
                {
                    bIsSetText = false;
                    textRawValue = tempTxt;
                }
                else if (Application.platform != RuntimePlatform.OSXEditor)
                {
                    textRawValue = ts_keyboard.text;
                    allTextValid = true;
                    if (ts_keyboard.status == TouchScreenKeyboard.Status.Done)
                    {
                        keybTextLength_Last = 0;
                    }
                }
            }

            if (allTextValid)
            {
				// tempTxt is only overwritten when the length differs, so an edit that keeps the
				// same length goes unreported.
				if (textRawValue.Length != keybTextLength_Last)
                {
                    tempTxt = textRawValue;
                }

				if (tempTxt.Length > keybTextLength_Last)
                {
					keybTextLength_Last = tempTxt.Length;
                    InputStr = tempTxt[tempTxt.Length - 1].ToString();
				}
                else if (tempTxt.Length < keybTextLength_Last)
                {
                    keybTextLength_Last = tempTxt.Length;
                    InputStr = "\b"; //backspace
                }
            }

            return InputStr;
        }

        /// <summary>
        /// Returns the whole text when it changed since the last call, "\0" when it changed to
        /// empty, and "" when it is unchanged or there is no active keyboard.
        /// </summary>
        public static string getInputStr(int allText_length)
        {
            string InputStr = string.Empty;
            bool allTextValid = false;

            if ((Application.platform != RuntimePlatform.OSXEditor) && (ts_keyboard != null) && ts_keyboard.active)
            {
                tempTxt = ts_keyboard.text;
                allTextValid = true;
            }

            if (allTextValid)
            {
                if (tempTxt != keyboardTextPrev)
                {
                    if (tempTxt != "")
                        InputStr = tempTxt;
                    else
                        InputStr = "\0";

                }
                else
                {
                    InputStr = "";
                }

                keyboardTextPrev = tempTxt;
            }
            else
            {
                InputStr = "";
            }

            return InputStr;
        }

        /// <summary>
        /// Writes PlatformAPIs.isKnownFocusLoss only when it differs from value, so the end result
        /// is that the flag equals value.
        /// </summary>
        static void SetKnownFocusLossFlag(bool value)
        {
            if (!value && PlatformAPIs.isKnownFocusLoss)
            {
                PlatformAPIs.isKnownFocusLoss = value;
            }
            else if (value && !PlatformAPIs.isKnownFocusLoss)
            {
                PlatformAPIs.isKnownFocusLoss = value;
            }

        }

    }
}
