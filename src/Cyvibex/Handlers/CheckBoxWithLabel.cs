/*
 * Builds a tappable row holding a check box, a check mark and an optional label on a rounded
 * panel, and reports each check or uncheck to one subscribed callback. AddSomeCheckBox stacks a
 * row below the caller's layout cursor and binds it to a named settings flag. CreateObj creates
 * the panel and attaches this component, then CreatePrefab lays out the children. A button click
 * on the row runs ToggleCheck, which calls Check or Uncheck.
 */
using System;
using Cyvibex.Utils;
using UnityEngine;
using Cyvibex.Common;
using Cyvibex.TaskScripts.Common;

namespace Cyvibex.Handlers
{
    public class CheckBoxWithLabel : MonoBehaviour
    {
        private Transform _tr;
        public Transform Transform => _tr;

        SunSprite checkBoxSprite;
        SunSprite markSprite;

        public Color CheckBoxColor
        {
            set { checkBoxSprite.Color = value; }
        }

        public Color MarkColor
        {
            set { markSprite.Color = value; }
        }

        public ISunText label;

        bool _isChecked;

        public bool IsChecked
        {
            get { return _isChecked; }
        }

        Vector2 _size;

        public Vector2 Size
        {
            get { return _size; }
        }

        SunSprite panel;

        /// <summary>
        /// Either SubscribeToToggleCheck overload leaves only one of action1 and action2 set, so
        /// each state change fires a single callback.
        /// </summary>
        Action<bool> action1;
        Action<bool, string> action2;
        string action2Flag;

        /// <summary>
        /// Возвращает объект CheckBoxWithLabel, добавляя его в actionsObj и ставя ему position = lpos.
        /// </summary>
        public static CheckBoxWithLabel AddSomeCheckBox (string flag, GameObject actionsObj, ref Vector3 lpos, Action<bool> action = null, Vector2 cbSize = default(Vector2), Color bgColor = default(Color), string labelText = null)
        {
            // A default-valued size means none was given, so the row takes three quarters of the
            // screen width and four paddings of height.
            cbSize = cbSize == default(Vector2) ? new Vector2(CyvibexController.ScreenWidth * 3f / 4f, CyvibexController.padding * 4f) : cbSize;
            var pnl = CreateObj(flag + "CheckBox", actionsObj.transform, cbSize, labelText == null ? flag : labelText, bgColor);
            // The caller keeps this lowered cursor, so consecutive calls stack rows downward, each
            // three paddings plus half its height below the last.
            lpos.y -= CyvibexController.padding * 3f + cbSize.y / 2f;
            pnl.Transform.localPosition = lpos;
            // Each overload clears the other delegate, so a non-null action replaces this
            // settings-saving callback, and toggling then no longer writes the flag here.
            pnl.SubscribeToToggleCheck(OnToggleSomeCheckBox, flag);
            if (action != null)
            {
                pnl.SubscribeToToggleCheck(action);
            }
            // Restoring goes through Check, so the subscribed callback runs at creation too: the
            // flag is rewritten as set, and the dark-theme flag recolors the interface.
            if (Settings.HasFlag(flag))
            {
                pnl.Check();
            }

            return pnl;
        }

        private static void OnToggleSomeCheckBox(bool isCheck, string flag)
        {
            Settings.SetFlag(flag, isCheck);
            // Only the dark-theme flag needs an immediate recolor; other flags are just stored.
            if (flag == Settings.NaviDarkTheme)
            {
                ColorUtils.UpdateColorTheme();
            }
        }

        public Color PanelColor
        {
            set
            {
                if (panel != null)
                {
                    panel.Color = value;
                }
            }
        }

        public static CheckBoxWithLabel CreateObj(string name, Transform parentTrf, Vector2 size, string labelText, Color bgColor = default(Color))
        {
            SunSprite panel = SunSprite.CreateSpriteFromAtlas(name, parentTrf, size,
                "ButtonIconsAtlas", "circleR40", true, false, .5f, .35f, TaskScripts.Common.TaskUtils.Anchor.MiddleCenter);
            // A default color is fully transparent black, so passing it means the same as passing
            // nothing: the panel becomes black at 0.2 alpha.
            panel.Color = bgColor == default(Color) ? new Color(0, 0, 0, .2f) : bgColor;
            var pnl = panel.gameObject.AddComponent<CheckBoxWithLabel>();
            pnl.panel = panel;
            pnl.CreatePrefab(size, labelText);

            return pnl;
        }

        /// <summary>
        /// Добавляет на сцену CheckBoxWithLabel
        /// </summary>
        private void CreatePrefab(Vector2 size, string labelText)
        {
            _tr = transform;
            _size = size;
            var btn = gameObject.AddComponent<ButtonS>();
            btn.SetNotScaleOnClick = true;
            btn.SubscribeOnButtonClick((idx) =>
            {
                ToggleCheck();
            });
            // Rows taller than four paddings use a box of 60 percent of the height, others 80
            // percent. The default height from AddSomeCheckBox is exactly four paddings, so it
            // gets 0.8.
            var chBoxSpritePer = _size.y > CyvibexController.padding * 4 ? 0.6f : 0.8f;
            checkBoxSprite = SunSprite.CreateSpriteFromAtlas("CheckBox", _tr, new Vector2(_size.y * chBoxSpritePer, _size.y * chBoxSpritePer),
                "ButtonIconsAtlas", "checkBox", false, false, 0f, 1f, TaskScripts.Common.TaskUtils.Anchor.MiddleLeft);
            checkBoxSprite.Color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.TextDefault];
            // The mark is a child of the box and 10 percent larger; its z of -0.05 below draws it
            // in front of the box.
            markSprite = SunSprite.CreateSpriteFromAtlas("Mark", checkBoxSprite.transform, new Vector2(_size.y * chBoxSpritePer, _size.y * chBoxSpritePer) * 1.1f,
                "ButtonIconsAtlas", "checkMarkIcon", false, false, 0f, 1f, TaskScripts.Common.TaskUtils.Anchor.MiddleLeft, true);
            markSprite.Color = ColorUtils.cyvibexColors[CyvibexController.CyvibexColors.Yellow];
            markSprite.transform.localPosition = new Vector3(0f, 0f, -0.05f);
            // Puts the box one padding in from the row's left edge (x = -width/2 + padding) and
            // one unit in front of the panel.
            checkBoxSprite.transform.localPosition = new Vector3(-_size.x / 2f + CyvibexController.padding, 0, -1f);

            if (!string.IsNullOrEmpty(labelText))
            {
                label = UTextCreate.CreateUiTextGO(_tr.gameObject, "Label");
                label.Pivot = new Vector2(0f, 0.5f);
                label.alignment = TextAnchor.MiddleLeft;
                // The text gets the width left after two paddings and the box. It starts half a
                // padding right of the box, and its left pivot makes it grow rightward.
                var textWidth = Size.x - CyvibexController.padding * 2 - checkBoxSprite.Size.x;

                label.TextContainerSize = new Vector2(textWidth,
                    _size.y * 0.9f);
                label.rectTransform.localPosition = new Vector3(-_size.x / 2f + CyvibexController.padding * 1.5f + checkBoxSprite.Size.x,
                    0f, -1f);
                label.FontSize(30, 15);
                label.color = Color.white;
                label.text = labelText;
            }

            // Hides the mark for the initial unchecked state. A fresh component has no callback
            // subscribed yet, so nothing fires.
            Uncheck();
        }

        public void SubscribeToToggleCheck (Action<bool, string> action, string flag)
        {
            action1 = null;
            action2 = action;
            action2Flag = flag;
        }

        public void SubscribeToToggleCheck (Action<bool> action)
        {
            action1 = action;
            action2 = null;
        }

        /// <summary>
        /// There is no change test, so calling this when already checked notifies the callback
        /// again.
        /// </summary>
        public void Check ()
        {
            _isChecked = true;
            markSprite.gameObject.SetActive(true);
            if (action1 != null)
            {
                action1(true);
            }
            if (action2 != null)
            {
                action2(true, action2Flag);
            }
        }

        public void Uncheck ()
        {
            _isChecked = false;
            markSprite.gameObject.SetActive(false);
            if (action1 != null)
            {
                action1(false);
            }
            if (action2 != null)
            {
                action2(false, action2Flag);
            }
        }

        public void ToggleCheck ()
        {
            if (_isChecked)
            {
                Uncheck();
            }
            else
            {
                Check();
            }
        }
    }
}
