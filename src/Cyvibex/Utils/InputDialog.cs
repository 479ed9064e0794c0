/*
 * Extends the base dialog with a text input box that fills the space between title and buttons. It
 * moves and resizes the panel when an on-screen keyboard opens or closes. The CreateObj overload
 * stores the input settings before calling the base, because the base calls SetCustomObjects,
 * which reads them to build the box. Keyboard events from the box and the F5 key both go through
 * OnKeybStatus.
 */
using Cyvibex.Utils;
using UnityEngine;
using DG.Tweening;

namespace Cyvibex.Utils {
    public class InputDialog : CustomDialog {

        private SunInputText sunInputText;
        private bool pen = true;
        private int fontSize = 30;
        private SunInputText.Flag flags = SunInputText.Flag.Multiline | SunInputText.Flag.Insert;
        private bool isScrAreaUp;

        public string InputDummyText {
            set {
                // This and Text need CreateObj to have run; before that sunInputText is null.
                sunInputText.DummyText = value;
            }
        }

        protected CustomDialog CreateObj(Transform parentTrf, Vector2 size, Vector3 lpos,
        string titleString, string buttonOkText, string buttonCancelText,
        bool pen = true, int fontSize = 30,
        SunInputText.Flag flags = SunInputText.Flag.Multiline | SunInputText.Flag.Insert) {
            this.pen = pen;
            this.fontSize = fontSize;
            this.flags = flags;
            isDestroyOnClean = true;
            return base.CreateObj(parentTrf, size, lpos, titleString, buttonOkText, buttonCancelText);
        }

        protected override void SetCustomObjects(Vector2 size) {
            sunInputText = SunInputText.CreateNewObj("SunInputText", dialogPanel.transform,
                new Vector2(size.x - 2.1f * padding, 100f), new Vector3(0f, 0f, -padding / 3),
                TextAnchor.UpperLeft, pen, fontSize, flags);

            sunInputText.SubscribeOnKeybStatusEvent(OnKeybStatus);
            sunInputText.SetCursorIdlePos(Vector3.zero);
        }

        protected override void ArrangeCustomObjects(Vector2 panelSize, float offset, float dialogUpperPosyY) {
            if(sunInputText != null) {
                // Height left under the title block, e.g. panel 400, offset 90, button 57 and
                // padding 10 give 400 - 90 - 57 - 20 = 233.
                var textBoxHeight = panelSize.y - offset - _buttonSize.y - 2f * padding;
                sunInputText.Size = new Vector2(panelSize.x - 2.1f * padding, textBoxHeight);
                sunInputText.transform.localPosition = new Vector3(0, dialogUpperPosyY - (offset), -padding*0.3f);
                sunInputText.UpdateMask(sunInputText.Size);
            }
        }

        public string Text {
            get {
                return sunInputText.Text;
            }
            set {
                sunInputText.Text = value;
            }
        }



        private void OnKeybStatus(float posY, bool isClose) {
            var duration = 0.22f;
            if(isClose) {
                dialogPanel.Size = _defDialogSize;
                _tr.DOLocalMoveY(_defDialogPosY, duration).
                    OnComplete(() => { ArrangeDialogObjs(); });
            }else {
                // The panel is stretched to ScreenHeight/2 - posY, then the dialog is raised by
                // the gap between posY and the panel's approximate bottom edge.
                dialogPanel.Size = new Vector2(_defDialogSize.x, ScreenHeight/2f - posY);
                var _dialUpPosY0 = dialogPanel.transform.position.y + padding * 0.7f;
                float DeltaDialogHigh = posY - (_dialUpPosY0 - (dialogPanel.Size.y / 2));
                _tr.DOLocalMoveY(_defDialogPosY + DeltaDialogHigh, duration).
                    OnComplete(() => { ArrangeDialogObjs(); });
            }
            // Layout runs now for the new size and again once the tween completes.
            ArrangeDialogObjs();
        }

        protected override void OnUpdate() {
            sunInputText.UpdateInputText();
            float defsizey = 50;
            // F5 toggles a simulated keyboard at posY 50, tracked by isScrAreaUp.
            if(Input.GetKeyDown(KeyCode.F5)) {
                if(isScrAreaUp) {
                    OnKeybStatus(defsizey, true);
                    isScrAreaUp = false;
                }else {
                    OnKeybStatus(defsizey, false);
                    isScrAreaUp = true;
                }
            }

        }
    }
}
