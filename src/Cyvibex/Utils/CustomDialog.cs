/*
 * Shows one modal dialog at a time: a bordered panel with a title, an OK button and either a
 * cancel button or a corner close button. It sits over a faded overlay while the lesson scene is
 * paused. Instance creates the GameObject on demand, and CreateObj builds the content, slides the
 * panel in from off-screen left, then pops the buttons in one after the other. Subclasses add
 * content through SetCustomObjects, called once during CreateObj, and ArrangeCustomObjects, called
 * on every layout pass, and do per-frame work in OnUpdate. HideAndDestroy slides the panel out and
 * removes the instance, its overlay and the pause together.
 */
using System;
using DG.Tweening;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Handlers;
using UnityEngine;
using static UTextCreate;
using static Cyvibex.Utils.ColorUtils;

namespace Cyvibex.Utils {
    public class CustomDialog : CyvibexController {

        protected Transform _tr;
        protected SunSprite dialogPanel;
        protected ISunText title;
        private Vector3 _shownPos;
        private Vector3 _hiddenPos;
        protected float _defDialogPosY;
        protected Vector2 _defDialogSize;
        private GameObject[] digBtns;
        protected Vector2 _buttonSize = new Vector2(250f, 54f);
        protected bool isDestroyOnClean;
        /// <summary>
        /// False when no dialog exists, so callers need no null check.
        /// </summary>
        public static bool IsDestroyOnClean => isInstance && instance.isDestroyOnClean;

        protected static CustomDialog instance;
        private static SunSprite overlay;
        private Action callbackOk;
        private Action callbackCancel;
        private ButtonS_UI buttonOk;
        private ButtonS_UI buttonCancel;


        private void Awake() {
            // A second dialog destroys its own GameObject; the first stays registered.
            if (instance) {
                Destroy(gameObject);
                return;
            }
            instance = this;
        }

        /// <summary>
        /// Unity destroys the object at end of frame, so instance is cleared at once and an
        /// Instance call in the same frame builds a fresh dialog.
        /// </summary>
        public static void DestroyInstance() {
            if (instance != null) {
                Destroy(instance.gameObject);
                instance = null;
            }
            DestroyOverlay();
        }

        public static CustomDialog Instance {
            get {
                if (instance == null) {
                    var go = new GameObject("CustomDialog");
                    // AddComponent runs Awake, which already sets instance to this same component.
                    instance = go.AddComponent<CustomDialog>();
                }
                return instance;
            }
        }

        public static bool isInstance => (instance != null && instance.gameObject != null);

        void OnDestroy() {
            // Undoes the pause set in CreateObj however the dialog gets destroyed.
            if (_LessonScene != null) {
                _LessonScene.SetPauseTaskAndNavi(false);
            }
            DestroyOverlay();
        }

        /// <summary>
        /// The reference is cleared even when the overlay object is already gone, so the next
        /// dialog starts without a stale one.
        /// </summary>
        private static void DestroyOverlay() {
            if (overlay != null && overlay != null) {
                Destroy(overlay.gameObject);
            }
            overlay = null;
        }

        public CustomDialog CreateObj(Transform parentTrf, Vector2 size, Vector3 lpos,
            string titleString, string buttonOkText, string buttonCancelText) {
            transform.SetParent(parentTrf == null ? objectsTrf : parentTrf);

            dialogPanel = SunSprite.CreateSpriteFromAtlas("CustomDialog", transform, size, "ButtonIconsAtlas", "panelBorder");
            dialogPanel.transform.localPosition = Vector3.zero;
            _defDialogSize = dialogPanel.Size;
            _tr = transform;
            _shownPos = lpos;
            _hiddenPos = _shownPos;
            // Places the panel fully past the left edge, e.g. screen width 1024, panel width 600
            // and padding 10 give x = -512 - 300 - 10 = -822.
            _hiddenPos.x = -ScreenWidth / 2 - size.x / 2 - padding;
            // Read before the move to _hiddenPos, so it holds the y after reparenting rather than
            // lpos.y; InputDialog returns to it when the keyboard closes.
            _defDialogPosY = _tr.localPosition.y;
            _tr.localPosition = _hiddenPos;
            _buttonSize = new Vector2(Mathf.Min(0.7f * size.x, 250f), 54f);

            title = CreateUiTextGO(gameObject, "Title", true);
            title.transf.SetParent(dialogPanel.transform);
            var titleHeight = 80f;
            title.TextContainerSize = new Vector2(size.x * .9f, titleHeight);
            title.FontSize(40, 15);
            title.color = cyvibexColors[CyvibexColors.TextDefault];
            title.text = titleString;
            // Runs before the buttons exist, so subclass content cannot reach them here.
            SetCustomObjects(size);
            var buttonPosY = -size.y / 2f + _buttonSize.y / 2f + 1.5f * padding;
            buttonOk = ButtonS_UI.CreateButtonS(dialogPanel.transform, new Vector3(0, buttonPosY, -1f),
                ButtonTypes.NoIcon, _buttonSize, ButtonColors.Blue, buttonOkText);
            buttonOk.SubscribeOnButtonClick(n => {
                if (callbackOk != null) {
                    callbackOk();
                } else {
                    HideAndDestroy();
                }
            });

            // Hidden until the slide-in finishes, then scaled up from near zero.
            buttonOk.gameObject.SetActive(false);

            ButtonTypes cancelButtonType = ButtonTypes.NoIcon;
            // No cancel text gives a square close-type button 4 padding wide; with text, both
            // buttons take 42% of the panel width and OK is resized to match.
            if (string.IsNullOrEmpty(buttonCancelText)) {
                _buttonSize = new Vector2(padding*4, padding*4);
                cancelButtonType = ButtonTypes.Close;
            } else {
                _buttonSize = new Vector2(0.42f * size.x, 57f);
                buttonOk.ButtonWidth = _buttonSize.x;
            }
            buttonCancel = ButtonS_UI.CreateButtonS(dialogPanel.transform, Vector3.zero,
                cancelButtonType, _buttonSize, cancelButtonType == ButtonTypes.NoIcon ? ButtonColors.Gray : ButtonColors.White, buttonCancelText);
            buttonCancel.SubscribeOnButtonClick(n => {
                if (callbackCancel != null) {
                    callbackCancel();
                } else {
                    // by default cancel button destroys window
                    HideAndDestroy();
                }
            });

            // A text cancel button is hidden to pop in after OK; the close button stays visible,
            // so the activeSelf check below skips it.
            if (!string.IsNullOrEmpty(buttonCancelText)) {
                buttonCancel.gameObject.SetActive(false);
            }
            ArrangeDialogObjs();

            _tr.DOLocalMove(_shownPos, 0.5f).OnComplete(() => {
                buttonOk.gameObject.transform.localScale = nearZeroVector;
                buttonOk.gameObject.SetActive(true);
                soundControl.PlayNewAudioOnce(soundControl.dragSound);
                buttonOk.gameObject.transform.DOScale(Vector3.one, 0.5f).SetEase(Ease.OutBack)
                .OnComplete(()=>{
                    if (!buttonCancel.gameObject.activeSelf) {
                        buttonCancel.gameObject.transform.localScale = nearZeroVector;
                        buttonCancel.gameObject.SetActive(true);
                        soundControl.PlayNewAudioOnce(soundControl.dragSound);
                        buttonCancel.gameObject.transform.DOScale(Vector3.one, 0.5f).SetEase(Ease.OutBack);
                    }
                });

            });
            if (_LessonScene != null) {
                _LessonScene.SetPauseTaskAndNavi(true);
            }
            // The overlay sits one z unit past the dialog under the same parent and fades to 0.4.
            overlay = TaskUtils.OverlayFadeIn(transform.parent, transform.localPosition.z + 1f, overlayTo: 0.4f);
            return this;
        }

        protected virtual void SetCustomObjects(Vector2 size) {
        }

        protected virtual void ArrangeCustomObjects(Vector2 panelSize, float offset, float dialogUpperPosyY) {
        }

        protected void ArrangeDialogObjs() {
            if (dialogPanel == null) {
                return;
            }
            var dialogPanelSize = dialogPanel.Size;
            var dialogHeiHarf = dialogPanelSize.y / 2f;
            // Layout runs top-down with offset as the distance from the panel's top edge: the
            // title is centred half its height below the start, then offset moves past it plus
            // padding for custom content.
            var offset = 1.5f * padding;
            if (title != null) {
                offset += title.preferredHeight / 2f;
                title.transf.transform.localPosition = new Vector3(0, dialogHeiHarf - offset, -1f);
                offset += title.preferredHeight / 2f + padding;
            }

            ArrangeCustomObjects(dialogPanelSize, offset, dialogHeiHarf);

            // Uses the last _buttonSize set, which is the close button size when there is no
            // cancel text.
            float buttonsPosY = -dialogPanelSize.y / 2f + _buttonSize.y / 2f + 1.5f * padding;
            if (buttonOk != null && buttonCancel != null) {
                if (buttonCancel.ButtonType == ButtonTypes.Close) {
                    buttonOk.transform.localPosition = new Vector3(0, buttonsPosY, -1f);
                    // Close button goes at the top-right corner, pulled in by a fifth of its size.
                    buttonCancel.transform.localPosition = new Vector3(dialogPanelSize.x / 2f - _buttonSize.x / 5f,
                       dialogPanelSize.y / 2f - _buttonSize.y / 5f, -1f);
                }else {
                    // Mirrored pair: with panel width 600, button width 252 and padding 10,
                    // offsPos.x = -(300 - 126 - 20) = -154, so OK sits at x 154 and cancel at
                    // -154.
                    Vector3 offsPos = new Vector3(-(dialogPanelSize.x / 2f - _buttonSize.x / 2f - 2f * padding), buttonsPosY, -1f);
                    buttonOk.ButtonWidth = _buttonSize.x;
                    buttonOk.transform.localPosition = new Vector3(-offsPos.x, offsPos.y, offsPos.z);
                    buttonCancel.transform.localPosition = new Vector3(offsPos.x, offsPos.y, offsPos.z);
                }
            }
        }

        protected virtual void OnUpdate() {
        }

        void Update() {
            OnUpdate();
        }

        #region buttons

        /// <summary>
        /// Replaces any earlier callback; once set, the OK button no longer closes the dialog, so
        /// the callback must call HideAndDestroy itself if it should close.
        /// </summary>
        public virtual void SubscribeToOkButtonClick(Action action) {
            callbackOk = action;
        }

        public virtual void SubscribeToCancelButtonClick(Action action) {
            callbackCancel = action;
        }

        /// <summary>
        /// Restores the default close-on-click behaviour of both buttons.
        /// </summary>
        public void UnSubscribeToButtonClick() {
            callbackCancel = null;
            callbackOk = null;
        }

        #endregion

        public void HideAndDestroy(float dur = 0.3f) {
            // The overlay fades over 90% of the slide time, e.g. 0.27 s for the default 0.3 s.
            TaskUtils.OverlayFadeOut(overlay, 0.9f * dur);
            _tr.DOLocalMove( _hiddenPos, dur)
                .OnComplete(() => {
                    DestroyInstance();
                });
        }
    }
}
