/*
 * Builds, lays out, animates and dismisses popup dialogs and panels, and keeps every created box
 * in one static registry. A template holding the sprite, ItemAnim, MessageBox and an OK button is
 * built on first use. CreateObj clones it, registers the clone and runs Init to set the width and
 * find the button. ShowInstance then stacks title, hint, optional subhint, diamond badge and
 * button downward from the top, sizes the background and click collider from that running height,
 * and tweens from the start to the end position. Each frame Update can close the box through
 * HideInstance, which tweens it back and then calls OnClose.
 */
using System;
using System.Collections.Generic;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Utils;
using Cyvibex.Common;
using UnityEngine;

namespace Cyvibex.Handlers
{
    public class MessageBox : CyvibexController
    {
        /// <summary>
        /// Static, so each Init overwrites it for every instance; CreateObj calls ShowInstance
        /// right after Init, so layout uses the width just set.
        /// </summary>
        private static float dialogWidth;

        private Cyvibex.Utils.SunSprite dialogSprite;
        private ButtonS[] buttonsInp;
        private ItemAnim animScrt;
        private Vector3 startPosition;
        private Vector3 endPosition;
        private float padding2;
        /// <summary>
        /// Equals instances.Count right after registration; used in the object name and to offset
        /// each box's end Z by 3 units per id.
        /// </summary>
        private int intanceId;
        public string tagN;
        /// <summary>
        /// Kept from the last show so HideInstance replays the same effect mode.
        /// </summary>
        private int _effMode;
        /// <summary>
        /// Recomputed every frame in Update; false means this frame should close the box.
        /// </summary>
        private bool isShow;
        private bool isPanelView;
        /// <summary>
        /// True from a show tween until HideInstance, so a closing frame hides only a box that is
        /// showing.
        /// </summary>
        private bool isShown;
        /// <summary>
        /// DestroyAll keeps boxes with this set unless forced.
        /// </summary>
        private bool isProtected;
        private static GameObject prefabObj;
        /// <summary>
        /// Registry in creation order; DestroyAll replaces the list object, so a list obtained
        /// earlier from GetInstances is no longer the live one.
        /// </summary>
        private static List<MessageBox> instances = new List<MessageBox>();
        private Cyvibex.Utils.SunSprite buttonOkSpr;
        private ButtonS buttonOkScrt;
        /// <summary>
        /// Single subscriber each: subscribing again replaces the earlier callback.
        /// </summary>
        private System.Action<string> OnClose;
        private System.Action<string> OnClickOk;
        private float effectDuration = 0.5f;
        /// <summary>
        /// Passed to both callbacks; isPanel reports whether it is non-empty.
        /// </summary>
        private string _modeStr = string.Empty;
        public bool IsShown { get { return isShown; } }

        /// <summary>
        /// Panel variant: the caller supplies start and end, the background uses panelBorder, and
        /// the button is hidden when buttonName is empty.
        /// </summary>
        public static MessageBox ShowAsPanel(string hint, Vector2 startPos, Vector2 endPos, string title = "", string modeStr = "", string buttonName = "", int iEffectMode = 0)
        {
            return CreateObj(hint, startPos, endPos, title: title, modeStr: modeStr, iEffectMode: iEffectMode, buttonName: buttonName, isPanelView: true);
        }

        /// <summary>
        /// The zero start is replaced in ShowInstance by an off-screen left position, and the end X
        /// stays 0, centering the dialog.
        /// </summary>
        public static MessageBox Show(string hint, string title = "", int iEffectMode = 0, string subhint = "", bool isProtected = false, string tag = "")
        {
            var start = Vector2.zero;
            var end = Vector2.zero;
            return CreateObj(hint, start, end, title, "", iEffectMode, "", false, subhint, isProtected, tag);
        }

        /// <summary>
        /// The template is unparented and parked far off-screen; its button is named ButtonHintOk,
        /// the name Init looks up and Update ignores on clicks.
        /// </summary>
        private static void CreatePrefab()
        {
            prefabObj = Cyvibex.Utils.SunSprite.CreateSpriteFromAtlas("MessageBoxPrefab", null, new Vector2(400f, 150f), "ButtonIconsAtlas",
                        "panelCircle", true, true, anchor: TaskUtils.Anchor.UpperCenter).gameObject;
            prefabObj.transform.SetParent(null);
            prefabObj.transform.localPosition = new Vector3(-CyvibexController.ScreenHeight, 0, CyvibexController.ScreenHeight * 2);
            prefabObj.AddComponent<ItemAnim>();
            prefabObj.AddComponent<MessageBox>();
            var btnGo = ButtonS_UI.CreateButtonS(prefabObj.transform, new Vector3(0f, -90f, -5f), CyvibexController.ButtonTypes.NoIcon, new Vector2(280f, 64f), CyvibexController.ButtonColors.Blue);
            btnGo.name = "ButtonHintOk";
        }

        /// <summary>
        /// Order matters: dialogSprite and isPanelView are set before Init because Init reads both,
        /// and Init runs before layout because layout needs dialogWidth and the button fields.
        /// </summary>
        private static MessageBox CreateObj(string hint, Vector2 startPos, Vector2 endPos, string title = "", string modeStr = "",
                                            int iEffectMode = 0, string buttonName = "", bool isPanelView = false, string subhint = "", bool isProtected = false, string tag = "")
        {
            if (prefabObj == null)
            {
                CreatePrefab();
            }
            var instanceSpr = Instantiate(prefabObj).GetComponent<Cyvibex.Utils.SunSprite>();
            if (isPanelView)
            {
                instanceSpr.SetSprite("panelBorder");
            }
            instanceSpr.Color = Color.white;
            var script = instanceSpr.GetComponent<MessageBox>();
            instances.Add(script);
            script.dialogSprite = instanceSpr;

            script.isPanelView = isPanelView;
            script.Init(instances.Count, tag);
            script.ShowInstance(hint, startPos, endPos, title, modeStr, iEffectMode, buttonName, subhint);
            script.isProtected = isProtected;
            return script;
        }

        /// <summary>
        /// Walks backwards so Remove does not shift entries not yet visited. If forced, every entry
        /// is destroyed and the registry ends empty; otherwise only protected boxes survive and
        /// become the new list. Destroy is deferred, so each later OnDestroy runs against the new
        /// list, where that box is already absent.
        /// </summary>
        public static void DestroyAll(bool forceDestroyProtected = false)
        {
            List<MessageBox> protectedInstances = new List<MessageBox>();
            for (int i = instances.Count - 1; i >= 0; i--)
            {
                if (!instances[i].isProtected | forceDestroyProtected)
                {
                    GameObject tmpGo = instances[i].gameObject;
                    instances.Remove(instances[i]);
                    Destroy(tmpGo);
                }
                else if(!protectedInstances.Contains(instances[i]))
                    protectedInstances.Add(instances[i]);
            }
            instances = protectedInstances;
        }

        /// <summary>
        /// Depends only on the mode string, not on isPanelView; Show always passes an empty one.
        /// </summary>
        public bool isPanel()
        {
            return _modeStr != string.Empty;
        }

        /// <summary>
        /// Skips destroyed entries, which compare equal to null, and calls HideInstance on every
        /// panel-view box whether or not it is shown.
        /// </summary>
        public static void HideAllPanel()
        {
            for (int i = 0; i < instances.Count; i++)
            {
                if (instances[i] != null && instances[i].isPanelView)
                {
                    instances[i].HideInstance();
                }
            }
        }

        /// <summary>
        /// Does nothing before ShowInstance has assigned animScrt; the box is tweened back to its
        /// start, not destroyed.
        /// </summary>
        public void HideInstance()
        {
            if (animScrt == null)
            {
                return;
            }
            animScrt.DoTweenEffect(startPosition, effectMode: _effMode, duration: effectDuration, doEffect: false)
                .OnEndEffect(delegate { if (OnClose != null) OnClose(_modeStr); });
            isShown = false;
        }
        /// <summary>
        /// Re-shows a hidden box with a new effect mode; it needs the layout pass to have run so
        /// animScrt is set.
        /// </summary>
        public void ShowInstance(int effectMode)
        {
            _effMode = effectMode;
            animScrt.DoTweenEffect(endPosition, effectMode: _effMode, duration: effectDuration);
            isShown = true;
        }

        /// <summary>
        /// Only the X of the background size changes here; the height is set after layout. With
        /// ScreenWidth 1080 and padding 20, a dialog is 880 wide and a panel 1052.
        /// </summary>
        private void Init(int id, string tag = "")
        {
            gameObject.transform.SetParent(oObjects.transform);
            intanceId = id;
            tagN = tag;
            gameObject.name = (isPanelView ? "MessagePanel" : "MessageBox") + "_" + intanceId;
            padding2 = padding * 2;
            buttonOkSpr = dialogSprite.transform.Find("ButtonHintOk").GetComponent<Cyvibex.Utils.SunSprite>();
            buttonOkSpr.Color = ColorUtils.buttonColors[ButtonColors.Blue];
            buttonOkScrt = buttonOkSpr.GetComponent<ButtonS>();

            if (!isPanelView)
            {
                //dialog width
                dialogWidth = ScreenWidth - padding * 10;
            }
            else
            {
                dialogWidth = ScreenWidth - padding * 1.4f;
            }
            var size = dialogSprite.Size;
            size.x = dialogWidth;
            dialogSprite.Size = size;
        }

        /// <summary>
        /// Layout runs top-down in negative local Y, as the background is anchored upper-center;
        /// messageHeight is the running cursor, and its absolute value becomes the box height.
        /// </summary>
        private void ShowInstance(string hint, Vector2 startPos, Vector2 endPos, string title = "",
                                  string modeStr = "", int iEffectMode = 0, string buttonName = "", string subhint = "")
        {
            if (!isPanelView)
            {
                // Puts a dialog fully off the left edge: with ScreenWidth 1080, width 880 and
                // padding 20, X is -540-880-20 = -1440.
                startPos.x = (-ScreenWidth / 2f) - dialogWidth - padding;
                startPos.y = 0;
            }
            gameObject.transform.localRotation = Quaternion.identity;
            startPosition = startPos;
            endPosition = endPos;
            // Provisional; the start position is recomputed once the height is known.
            gameObject.transform.position = startPosition;
            float titleHeight = 0;
            float messageHeight = 0;
            _modeStr = modeStr;

            #region text
            var goTexts = UTextCreate.CreateUiTextGO(gameObject, "Hint");

            var goText = goTexts.gameObj;
            goTexts.transf.localPosition = new Vector3(0, 0, -0.5f);

            goTexts.alignByGeometry = false;
            goTexts.lineSpacing = defaultFontLineSpacing * 0.9f;
            goTexts.color = ColorUtils.cyvibexColors[CyvibexColors.TextDefault];
            goTexts.Pivot = new Vector2(0.5f, 1f);
            goTexts.alignment = TextAnchor.UpperCenter;
            // Text is inset by four paddings of width and may use up to half the screen height.
            goTexts.TextContainerSize = new Vector2(dialogWidth - padding2 * 2, ScreenHeight / 2);
            if (isPanelView)
            {
                goTexts.FontSize(35, 10);
            }
            else
            {
                goTexts.FontSize(35);
            }
            //отображение кол-ва бриллиантов
            //выделяем из конца hint комбинациии #d# и #число#
            var iDiamonds = hint.IndexOf("#d#");
            int iDiamondsCount = 0;
            if (iDiamonds > -1)
            {
                // The count is read between the last newline and "#d#", so the marker is expected
                // on the final line. Example: "Buy hint?\n12#d#" gives iDot=9, Substring(9, 5) is
                // "\n12", and parsing yields 12. If there is no newline, iDot is 0 and the count is
                // read from the start of the hint.
                var iDot = Math.Max(hint.LastIndexOf('\n'), 0);
                // If parsing fails the count stays 0 and no badge is drawn, but the hint is still
                // cut.
                int.TryParse(hint.Substring(iDot, iDiamonds - iDot), out iDiamondsCount);
                // The last line is swapped for a lone "#" placeholder; the badge is later placed
                // on the text's final character. Without a newline the whole hint becomes "\n#".
                hint = hint.Substring(0, iDot) + "\n#";
            }

            goTexts.TextLinkColor = ColorUtils.ColorToHex(Color.blue, true);
            goTexts.NotBoxColliderForAllTextOnTextLink = true;
            goTexts.text = hint;
            TextUtils.TrySetHttpLinkForText(goTexts);

            // Text taller than half the screen is refitted with a lower minimum font size, and its
            // height is measured again, so the capped value is overwritten.
            float goTextHeight = goTexts.preferredHeight;
            if (goTextHeight > ScreenHeight * 0.5f)
            {
                goTextHeight = ScreenHeight * 0.5f;
                goTexts.FontSize(35, 15);
                goTexts.text = hint;
                goTextHeight = goTexts.preferredHeight;
            }

            //отрисовка свиста бриллиантов
            if (iDiamondsCount > 0)
            {
                // Integer division: 25 becomes 12.
                if (Settings.IsDiscountAvailable)
                    iDiamondsCount /= 2;
                var diamondObjSize = new Vector3(66f, 26f);
                var diamondFolder = Cyvibex.Utils.SunSprite.CreateSpriteFromCollection("diamondScoreObj", transform,
                    diamondObjSize, "FrameCollection", "hints_blu_folder", false, false, 0.5f, 1f);

                var diamondIcon = Cyvibex.Utils.SunSprite.CreateSpriteFromCollection("Diamond", diamondFolder.transform,
                                                        new Vector2(21.28f, 21.28f), "FrameCollection", "diamond_final", false, false, 0f, 1f);
                diamondIcon.transform.localPosition = new Vector3(-20.86f, -0.86f, -0.1f);

                var goTexts2 = UTextCreate.CreateUiTextGO(diamondFolder.gameObject, "Text");
                goTexts2.transf.localPosition = new Vector3(10.4f, 0.9f, -0.1f);
                goTexts2.TextContainerSize = new Vector2(34f, 25f);
                goTexts2.FontSize(20, 10);
                goTexts2.text = iDiamondsCount.ToString();
                goTexts2.ForceMeshUpdate();

                // Anchors the badge at the last character, which is the trailing placeholder,
                // lowered by 0.7 of the badge font size.
                int lastWord = goTexts.GetHyphenedText().Length;
                var lastBounds = goTexts.GetPhraseBounds(lastWord - 1, lastWord - 1);
                var position = new Vector3(lastBounds.center.x, lastBounds.center.y - goTexts2.fontSize * 0.7f, 1f);

                diamondFolder.transform.localPosition = new Vector3(position.x, position.y, position.z - 2);

                // Scales the 26-high badge to 1.2 times the hint font size; at font size 35 the
                // factor is about 1.62.
                float scaleKoef = goTexts.fontSize / diamondObjSize.y * 1.2f;
                var sss = diamondFolder.transform.localScale;
                sss *= scaleKoef;
                diamondFolder.transform.localScale = sss;

            }


            //title  опционально имя задания
            if (title.Length > 0)
            {
                // Cloned from the hint object so the title inherits its style.
                GameObject goTitle = Instantiate(goText);
                goTitle.name = "Title";
                goTitle.transform.SetParent(transform);
                ISunText goTitleText = goTitle.GetComponent<ISunText>();
                goTitleText.TextContainerSize = new Vector2(dialogWidth - padding2 * 2, ScreenHeight / 2);
                goTitleText.FontSize(40, 8);
                var charWidth = goTitleText.GetPreferredValues("_").x; //width of text "_" char
                // Fills half the container width with underscores as a rule under the title: 800
                // wide with 20-wide characters gives 40 chars, so 20 underscores.
                var charsCount = (int)((float)goTitleText.TextContainerSize.x / charWidth);
                goTitleText.text = title + "\n" + new string('_', charsCount / 2);
                titleHeight = goTitleText.preferredHeight;

                float titleEndPos;
                // Dialogs start 2.6 paddings below the top, panels one padding; the same offsets
                // apply when there is no title.
                if (!isPanelView)
                    titleEndPos = -padding * 2.6f;
                else
                    titleEndPos = -padding;
                goTitleText.rectTransform.localPosition = new Vector3(goTexts.rectTransform.localPosition.x, titleEndPos, goTexts.rectTransform.localPosition.z);
                // The hint starts below the title, after a gap of two paddings.
                messageHeight = titleEndPos - titleHeight - padding * 2;
            }
            else
            {
                if (!isPanelView)
                    messageHeight = -padding * 2.6f;
                else
                    messageHeight = -padding;
            }

            //game version etc.
            if (subhint.Length > 0)
            {
                subhint = "(" + subhint + ")";
                GameObject goSubTitle = Instantiate(goText);
                goSubTitle.name = "subhint";
                goSubTitle.transform.SetParent(transform);
                ISunText goSubTitleText = goSubTitle.GetComponent<ISunText>();
                goSubTitleText.FontSize(15);
                goSubTitleText.color = new Color(.2f, .2f, .2f);
                goSubTitleText.TextContainerSize = goTexts.TextContainerSize;
                goSubTitleText.FontSize(15, 7);
                goSubTitleText.text = subhint;
                var subTitleHeight = goSubTitleText.preferredHeight;
                float titleEndPos;
                // Measured from the cursor before the hint height is subtracted, so the subhint
                // sits just under the hint text.
                titleEndPos = messageHeight - goTextHeight - padding * 0.3f;
                goSubTitleText.rectTransform.localPosition = new Vector3(goTexts.rectTransform.localPosition.x, titleEndPos, goTexts.rectTransform.localPosition.z);

            }

            // Places the hint at the cursor, then moves the cursor below it with a two-padding
            // gap.
            goTexts.rectTransform.localPosition = new Vector3(goTexts.rectTransform.localPosition.x, messageHeight, goTexts.rectTransform.localPosition.z);
            messageHeight -= goTextHeight + padding * 2;
            #endregion

            //button ok for panel
            if (buttonOkScrt != null)
            {
                var buttonSize = buttonOkSpr.Size;
                if (!isPanelView)
                {
                    // Dialogs fall back to an "OK" caption; panels keep whatever was passed.
                    buttonName = string.IsNullOrEmpty(buttonName) ? "OK" : buttonName;
                }
                buttonOkScrt.GetComponent<ButtonS_UI>().ButtonCaptionText = buttonName;
                var pos = buttonOkScrt.transform.localPosition;
                // The button is centered on the cursor minus half its sprite height, but the
                // cursor advances by its collider height.
                pos.y = messageHeight - buttonSize.y / 2;
                pos.z = -1;
                buttonOkScrt.transform.localPosition = pos;
                messageHeight += -buttonOkScrt.GetComponent<BoxCollider>().size.y - padding * 2;
            }
            // The button is deactivated after its space was already reserved in the height.
            if (isPanelView && buttonOkScrt != null && buttonName == "")
            {
                //выключить кнопку ок для панели
                buttonOkScrt.gameObject.SetActive(false);
            }
            // GetComponentsInChildren skips inactive objects by default, so a hidden panel button
            // is not polled.
            buttonsInp = GetComponentsInChildren<ButtonS>();
            messageHeight += -padding;

            //box  коллайдер
            var size = dialogSprite.Size;
            // Example dialog, padding 20, no title, 100-high hint, 64-high button collider: -52,
            // then -192, -296, -316, so the height is 316.
            size.y = Mathf.Abs(messageHeight);

            dialogSprite.Size = size;
            var collider = GetComponentInChildren<ClickProtection2d>();
            collider.SetSize(size);
            // The background extends downward from the origin, so the collider is moved to its
            // center.
            collider.transform.localPosition = new Vector3(0, -size.y / 2, .2f);

            animScrt = gameObject.GetComponent<ItemAnim>();
            // Dialogs start with their center at startPos.y; panels start one padding below it.
            float pos2 = isPanelView ? startPos.y - padding : startPos.y + size.y / 2;
            startPosition = new Vector3(startPos.x, pos2, isPanelView ? donePanelPosZ : messagePosZ);
            transform.localPosition = startPosition;
            // Duration 0 snaps the box to its start before the show tween.
            animScrt.DoTweenEffect(startPosition, 0, 0f, true);
            float endPosY = isPanelView ? endPos.y + size.y : 0 + size.y / 2;
            endPosition = new Vector3(endPos.x, endPosY, (isPanelView ? donePanelPosZ : messagePosZ) - intanceId * 3);
            // A negative mode leaves the box at its start with isShown false; ShowInstance(int)
            // can show it later.
            if (iEffectMode >= 0)
            {
                _effMode = iEffectMode;
                animScrt.DoTweenEffect(endPosition, _effMode, duration: effectDuration);
                isShown = true;
            }

        }

        void Update()
        {
            isShow = true;
            RaycastHit hit;
            // Only a left press whose ray hits a collider counts, and hits on any button named
            // ButtonHintOk or tagged item2 are ignored.
            if (Input.GetMouseButtonDown(0) && Physics.Raycast(mainCamera.ScreenPointToRay(InputS.mousePosition), out hit, RayDistance)
                && hit.collider.name != "ButtonHintOk" && hit.collider.tag != "item2")
            {
                var btn = hit.collider.gameObject.GetComponent<ButtonS_UI>();
                // A hit on a button of type Ru keeps the box open; any other hit closes it.
                if (btn == null || btn.ButtonType != ButtonTypes.Ru)
                {
                    isShow = false;
                }
            }
            if (buttonsInp != null && buttonsInp.Length > 0)
            {
                for (int i = 0; i < buttonsInp.Length; i++)
                {
                    // With an OK callback, a release hides every panel and calls the callback but
                    // does not close a non-panel box itself; without one the box closes.
                    if (buttonsInp[i].IsUpCheckOnce)
                    {
                        if (OnClickOk != null)
                        {
                            HideAllPanel();
                            OnClickOk(_modeStr);
                        }
                        else
                            isShow = false;
                    }
                }
            }
            if (!isShow)
            {
                // HideInstance runs on a closing frame while the box is shown; OnClose fires when
                // the slide-out ends, with the mode string.
                if (isShown)
                    HideInstance();
            }
        }
        public void SubscribeOnCloseEvent(System.Action<string> callback)
        {
            OnClose = callback;
        }

        public void SubscribeOnClickOkEvent(System.Action<string> callback)
        {
            OnClickOk = callback;
        }

        /// <summary>
        /// Counts registered boxes, protected ones included.
        /// </summary>
        public static int isInstances()
        {
            return instances.Count;
        }
        public static List<MessageBox> GetInstances()
        {
            // Returns the live list, not a copy, so caller changes alter the registry.
            return instances;
        }

        private void OnDestroy()
        {
            // Keeps the registry in step when a box is destroyed outside DestroyAll.
            instances.Remove(this);
        }
    }
}
