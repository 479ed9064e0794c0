using System;
using Cyvibex.Handlers;
using UnityEngine;

namespace Cyvibex.Utils
{
    /// <summary>Rows of caption buttons placed on a plane.</summary>
    public static class ButtonsScript
    {
        public enum ButtonsPlacementMode { OneColumn2Rows }

        /// <summary>
        /// Two (or more) buttons on the plane: each gets its caption, type, colour and listener, a background
        /// of bgSize, and sits in one column centred at lPos, spacing apart, inside areaSize. The hand
        /// size is the hint hand's, which this layout does not need; an icon replaces a caption.
        /// </summary>
        public static ButtonS_UI[] CreateTwoButtonPlaneNoRTCamera(GameObject plane, string[] captions, int[] buttonTypes, Vector2 bgSize,
            float fontSize, ButtonsPlacementMode mode, CyvibexController.ButtonColors[] colors, Vector2 handSize, Vector3 lPos,
            Vector2 areaSize, Vector2 spacing, float z, Action<int>[] listeners, Texture2D[] icons, string[] names, bool rightAlign)
        {
            int count = captions.Length;
            var buttons = new ButtonS_UI[count];
            // Each button has its background's height; the area caps its width.
            Vector2 size = new Vector2(Mathf.Min(bgSize.x, areaSize.x), bgSize.y);
            Vector2 step = new Vector2(0, -(size.y + spacing.y));
            Vector2 first = -step * (count - 1) / 2f;
            for (int i = 0; i < count; i++)
            {
                Vector3 pos = new Vector3(lPos.x + first.x + step.x * i, lPos.y + first.y + step.y * i, z);
                var type = (CyvibexController.ButtonTypes)buttonTypes[i];
                if (icons != null && i < icons.Length && icons[i] != null)
                    buttons[i] = ButtonS_UI.CreateButtonS(plane.transform, pos, icons[i], false, size);
                else
                    buttons[i] = ButtonS_UI.CreateButtonS(plane.transform, pos, type, size, colors[i], captions[i], 0, rightAlign,
                        names != null && i < names.Length ? names[i] : "");
                if (buttons[i].ButtonTextObj != null) buttons[i].ButtonTextObj.FontSize(fontSize);
                buttons[i].Id = i;
                if (listeners != null && i < listeners.Length && listeners[i] != null) buttons[i].SubscribeOnButtonClick(listeners[i]);
            }
            return buttons;
        }
    }
}
