/*
 * Builds one row of a list as a sprite-based UI object: a clickable button row with a caption and
 * an optional icon, a transparent subtitle row, a thin separator bar, or a row that wraps a
 * caller-supplied GameObject. The constructor picks the row kind from the flags, creates the
 * background sprite, then sizes and places the caption, and it may grow the row's height to fit
 * the text, so Size is final only after construction. Click, double-click and long-click callbacks
 * all go through one ButtonS component, which passes each callback a string. Enabled, Highlight
 * and Color all feed the background color, and SetEnabled recombines the highlight and enabled
 * state. ShowActions uses DOTween to slide the row left and reveal edit and remove/restore strips;
 * a later call with Actions.None slides them back and destroys them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using Cyvibex;
using Cyvibex.Utils;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Handlers;
using static Cyvibex.Utils.ColorUtils;
using static UTextCreate;
using static Cyvibex.Utils.TextUtils;
using Anchor = Cyvibex.TaskScripts.Common.TaskUtils.Anchor;

namespace Cyvibex.Handlers
{
    public class ListItem
    {
        /// <summary>
        /// Layout options for a row. Each real option is its own bit, spaced four bits apart, so
        /// options can be combined with | and tested with HasFlag.
        /// </summary>
        [Flags]
        public enum Flag
        {
            None = 0,
            ShowIcons = 1 << 0,
            /// <summary>
            /// Centers the caption; without it the caption is aligned middle-left.
            /// </summary>
            TextCenterAlign = 1 << 4,
            /// <summary>
            /// Keeps the caption to the row's default height by truncating it to the container
            /// width instead of growing the row.
            /// </summary>
            TruncateText = 1 << 8,
            /// <summary>
            /// Takes priority over Subtitle when the constructor picks the row type.
            /// </summary>
            Separator = 1 << 12,
            Subtitle = 1 << 16,
            // Row kinds by use: a multi-line or selectable row grows to its text; an editable one keeps one line.
            MultiLine = None, Selectable = None, Editable = TruncateText,
        }

        /// <summary>
        /// Buttons that ShowActions can reveal. None is a real nonzero bit here, so passing it is
        /// an explicit request to hide the action strips, not an empty set.
        /// </summary>
        [Flags]
        public enum Actions
        {
            None = 1 << 0,
            Edit = 1 << 4,
            Remove = 1 << 8,
            Restore = 1 << 12,
        }

        /// <summary>
        /// Row kind derived from Flags in the text constructor; the custom-object constructor
        /// leaves it at Default.
        /// </summary>
        public enum Type
        {
            Default,
            Separator,
            Subtitle,
        }

        /// <summary>
        /// Shared by the placeholder icon tint and the separator bar color.
        /// </summary>
        private static Color iconDefColor = HexToColor("DFA053");
        /// <summary>
        /// Base row height; the action strips and their icons are also sized from it.
        /// </summary>
        private static float defaultItemHeight = 90;
        private static int itemFontSize = 28;
        private static Color textColor = cyvibexColors[CyvibexController.CyvibexColors.TextDefault];
        /// <summary>
        /// Square icon about 82% of the row height, 73.8 by 73.8 units.
        /// </summary>
        private static Vector2 iconSize = new Vector2(defaultItemHeight, defaultItemHeight) * 0.82f;

        private ListItem.Flag _flags;
        private ListItem.Type _type;
        private string _id;
        private string _name;
        private ISunText t;
        private ISunText iconText;
        private SunSprite _obj;
        private SunSprite _icon;
        private DateTime _lastUpdate;
        private ButtonS bs;
        private bool _enabled = true;
        private bool _highlighted;
        private Color _color = cyvibexColors[CyvibexController.CyvibexColors.White];

        /// <summary>
        /// Padding used around the caption and icon, taken from CyvibexController.
        /// </summary>
        private readonly float padding = CyvibexController.padding;

        public ListItem.Flag Flags
        {
            set => _flags = value;
            get => _flags;
        }

        /// <summary>
        /// ID of ListItem
        /// </summary>
        public string Id => _id;

        /// <summary>
        /// Name of ListItem ot Caption
        /// </summary>
        public string Name => _name;

        /// <summary>
        /// SunSprite of Icon
        /// </summary>
        public SunSprite Icon => _icon;

        /// <summary>
        /// Date of last update
        /// </summary>
        public DateTime LastUpdate => _lastUpdate;

        /// <summary>
        /// GameObject of ListItem
        /// </summary>
        public GameObject Obj
        {
            get => _obj.gameObject;
        }

        /// <summary>
        /// Set behavior of item. false - not has any actions. On true - back to the normal
        /// </summary>
        public bool Enabled
        {
            get => _enabled;
            set => SetEnabled(value);
        }

        /// <summary>
        /// Only Default rows react; subtitle and separator rows keep their look. The background
        /// uses yellow while highlighted and the assigned color otherwise, and a disabled row gets
        /// a darkened shade of that color. Caption, icon and initials switch between full and half
        /// alpha.
        /// </summary>
        private void SetEnabled(bool value)
        {
            if (_type == Type.Default)
            {
                _enabled = value;
                if (bs != null)
                    bs.Enabled = value;

                // Color
                Color c = _highlighted ? cyvibexColors[CyvibexController.CyvibexColors.Yellow] : _color;
                _obj.Color = value ? c : GetShadeValue(c);

                if (t != null)
                {
                    t.color = GetAlpha(t.color, value);
                }

                if (_icon != null)
                {
                    _icon.Color = GetAlpha(_icon.Color, value);
                }

                if (iconText != null)
                {
                    iconText.color = GetAlpha(iconText.color, value);
                }
            }
        }

        /// <summary>
        /// Keeps hue and saturation and scales brightness by 0.88. For example, pure white with v =
        /// 1 becomes a light grey with v = 0.88.
        /// </summary>
        private static Color GetShadeValue(Color c)
        {
            float h, s, v;
            Color.RGBToHSV(c, out h, out s, out v);
            v = v * 0.88f / 1f;
            c = Color.HSVToRGB(h, s, v);

            return c;
        }

        /// <summary>
        /// Overwrites alpha with 1 when enabled and 0.5 when disabled, whatever alpha the color had
        /// before.
        /// </summary>
        private static Color GetAlpha(Color c, bool enable)
        {
            c.a = enable ? 1f : 0.5f;
            return c;
        }

        /// <summary>
        /// Reruns SetEnabled with the current enabled state, so the new highlight color respects
        /// any disabled shading.
        /// </summary>
        public bool Highlight
        {
            get => _highlighted;
            set
            {
                _highlighted = value;
                SetEnabled(_enabled);
            }
        }

        /// <summary>
        /// A default (all-zero) color, such as Color.clear, resets the row to white. The value is
        /// written straight to the sprite, and highlight and disabled shading are applied again
        /// only on the next SetEnabled call.
        /// </summary>
        public Color Color
        {
            set
            {
                _color = value == default ? cyvibexColors[CyvibexController.CyvibexColors.White] : value;
                if (_obj != null)
                {
                    _obj.Color = _color;
                }
            }
        }

        /// <summary>
        /// Changes only the displayed text; Name keeps the caption passed to the constructor.
        /// Custom-object rows have no text, so for them the getter returns null.
        /// </summary>
        public string Caption
        {
            set { if (t != null) t.text = value; }
            get { return t?.text; }
        }

        /// <summary>
        /// Field initializers run before the constructor body, so the caption starts in the default
        /// text color.
        /// </summary>
        private Color _captionColor = textColor;

        public Color CaptionColor
        {
            set
            {
                // As with Color, a default color falls back to the standard text color.
                _captionColor = value == default ? textColor : value;
                if (t != null)
                {
                    t.color = _captionColor;
                }
            }
        }

        public Vector2 Size
        {
            get => _obj != null ? _obj.Size : Vector2.zero;
        }

        /// <summary>
        /// Constructor for default types of ListItem
        /// </summary>
        /// <param name="id">ID of ListItem</param>
        /// <param name="caption">Caption or name of ListItem what user see on UI</param>
        /// <param name="width">Width of ListItem</param>
        /// <param name="config">Configure of ListItem</param>
        /// <param name="iconTexture">Default icon for item if ListItem has ShowIcons flag</param>
        /// <param name="lastUpdate">Last update info for ListItem</param>
        /// <param name="onClick">Action event for item left button click</param>
        /// <param name="onDoubleClick">Action event for item left button double click</param>
        /// <param name="onLongClick">Action event for item left button long click</param>
        public ListItem(string id, string caption, float width, ListItem.Flag config, Texture2D iconTexture = null,
            DateTime lastUpdate = default,
            Action<string> onClick = null,
            Action<string> onDoubleClick = null,
            Action<string> onLongClick = null)
        {
            // Separator wins if both the Separator and Subtitle bits are set; with neither bit the
            // row is a Default row.
            _flags = config;
            // Is it separator?
            _type = _flags.HasFlag(Flag.Separator) ? Type.Separator :
                _flags.HasFlag(Flag.Subtitle) ? Type.Subtitle : Type.Default;

            if (_type == Type.Default || _type == Type.Subtitle)
            {
                // Create Button
                _obj = SunSprite.CreateSpriteFromAtlas("ListItem", CyvibexController.objectsTrf,
                    new Vector2(width, defaultItemHeight), "ButtonIconsAtlas", "circleR40",
                    true, false, 0.5f, 0.5f, Anchor.MiddleCenter, false);

                _name = caption;

                if (_type == Type.Default)
                {
                    // Only Default rows get a button, so subtitles cannot be clicked.
                    bs = _obj.gameObject.AddComponent<ButtonS>();
                    _lastUpdate = lastUpdate;
                    // One click subscription serves both cases: ButtonS reports via IsDoubleClick
                    // whether the click was a double click, and the matching callback is invoked.
                    bs.SubscribeOnButtonClick((s) =>
                    {
                        // Mouse left button clicked
                        if (bs.IsDoubleClick)
                        {
                            onDoubleClick?.Invoke(s);
                        }
                        else
                        {
                            onClick?.Invoke(s);
                        }
                    });
                    bs.SubscribeOnButtonLongClick((s) =>
                    {
                        // Mouse left button long clicked
                        onLongClick?.Invoke(s);
                    });
                    bs.SetNotScaleOnClick = true;
                }
                else
                {
                    // A zero Color is fully transparent, so a subtitle shows only its text.
                    _obj.Color = new Color();
                }

                // Create Caption
                t = CreateUiTextGO(_obj.gameObject, "Text");
                // The text width is the row width minus padding on both sides, and, with icons,
                // minus the icon width and one more padding. For example, width 600 with icons
                // gives 600 - 3·padding - 73.8.
                t.TextContainerSize = new Vector2(width - 2 * padding - (_flags.HasFlag(Flag.ShowIcons)
                    ? iconSize.x + padding
                    : 0), defaultItemHeight - padding);
                // Shifts the caption right by half the icon width plus padding so it sits clear of
                // the icon. This shift also applies to subtitles that carry ShowIcons, even though
                // they get no icon.
                t.transf.localPosition = new Vector3(_flags.HasFlag(Flag.ShowIcons) ? iconSize.x / 2 + padding : 0, 0,
                    0);
                t.FontSize(itemFontSize);
                t.alignment = _flags.HasFlag(Flag.TextCenterAlign) ? TextAnchor.MiddleCenter : TextAnchor.MiddleLeft;
                t.NotBoxColliderForAllTextOnTextLink = true;
                t.text = caption;

                // The three branches are exclusive. A subtitle always fits its text height. A
                // TruncateText row stays one line. Any other row grows only when the text needs
                // more than 90 units; for example, a preferred height of 130 makes the row 130 +
                // padding tall.
                if (_type == Type.Subtitle)
                {
                    t.TextContainerSize = new Vector2(t.TextContainerSize.x, t.preferredHeight);
                    _obj.Size = new Vector2(_obj.Size.x, t.TextContainerSize.y + padding);
                }
                else if (_flags.HasFlag(Flag.TruncateText))
                {
                    TruncateText(t, t.TextContainerSize.x);
                }
                else if (t.preferredHeight > defaultItemHeight)
                {
                    t.TextContainerSize = new Vector2(t.TextContainerSize.x, t.preferredHeight);
                    _obj.Size = new Vector2(_obj.Size.x, t.TextContainerSize.y + padding);
                }

                t.color = _captionColor;

                Color iconColor = Color.white;
                // Create icon with texture
                if (_flags.HasFlag(Flag.ShowIcons) && _type == Type.Default)
                {
                    bool showText = false;
                    // With no texture, a blank 2×2 texture tinted with the default icon color is
                    // used as a placeholder. It shows initials only when there is a caption to
                    // take them from.
                    if (iconTexture == null)
                    {
                        iconTexture = new Texture2D(2, 2);
                        iconColor = iconDefColor;
                        showText = !string.IsNullOrEmpty(caption);
                    }

                    _icon = SunSprite.CreateSpriteFromTexture("Icon", _obj.transform, iconSize, iconTexture,
                        false, false, 0, 1, Anchor.MiddleCenter);
                    _icon.Color = iconColor;
                    // Puts the icon's left edge one padding in from the row's left edge. For
                    // example, width 600 gives x = (-600 + 73.8)/2 + padding = -263.1 + padding.
                    _icon.transform.localPosition = new Vector3((-width + iconSize.x) / 2 + padding, 0, -1f);

                    if (showText)
                    {
                        // Create first 2 symbols for circle png
                        iconText = CreateUiTextGO(_icon.gameObject, "Text");
                        iconText.TextContainerSize = ListItem.iconSize;
                        iconText.color = Color.white;
                        iconText.FontSize(25);

                        // Initials are taken from the caption: the first letter of each of the
                        // first two words, as in "Project list" to "PL". A single word gives its
                        // first two characters, as in "Notes" to "NO", or one character if the
                        // caption is that short.
                        string[] nameSplit = caption.Split(new char[] { ' ' },
                            StringSplitOptions.RemoveEmptyEntries);
                        if (nameSplit.Length > 1)
                        {
                            iconText.text = (nameSplit[0].Substring(0, 1) + nameSplit[1].Substring(0, 1)).ToUpperS();
                        }
                        else
                        {
                            iconText.text = caption.Substring(0, caption.Length >= 2 ? 2 : caption.Length).ToUpperS();
                        }
                    }
                }
            }
            else if (_type == Type.Separator)
            {
                // Create Separator
                _obj = SunSprite.CreateSpriteFromCollection("ListItem", CyvibexController.objectsTrf,
                    new Vector2((0.3f) * width, 3), "FrameCollection", "primitiv_9s",
                    false, false, 0, 1, Anchor.MiddleCenter);
                // A bar 30% of the row width and 3 units tall, in the default icon color with its
                // alpha scaled to 70%.
                _obj.Color = iconDefColor * new Vector4(1, 1, 1, 0.7f);
            }

            // The id is also used as the GameObject name.
            _id = _obj.name = id;
        }

        /// <summary>
        /// Constructor for ListItem
        /// </summary>
        /// <param name="id">ID of ListItem</param>
        /// <param name="customObject">GameObject what will be added to the ListItem. "customObject" will move to the x,y localPosition</param>
        /// <param name="size">Size of ListItem</param>
        /// <param name="lastUpdate">Last update info for ListItem</param>
        /// <param name="onClick">Action event for item left button click</param>
        /// <param name="onDoubleClick">Action event for item left button double click</param>
        /// <param name="onLongClick">Action event for item left button long click</param>
        public ListItem(string id, GameObject customObject, Vector2 size, DateTime lastUpdate = default,
            Action<string> onClick = null, Action<string> onDoubleClick = null,
            Action<string> onLongClick = null)
        {
            // Custom rows get the same rounded background sprite, sized by the caller, with no
            // caption, icon or flags.
            _obj = SunSprite.CreateSpriteFromAtlas("ListItem", CyvibexController.objectsTrf, size, "ButtonIconsAtlas",
                "circleR40", true, false, 0.5f, 0.5f, Anchor.MiddleCenter, false);

            // Move customObject 
            customObject.transform.SetParent(_obj.transform);
            // The slight negative z keeps the custom object layered apart from the background
            // sprite.
            customObject.transform.localPosition = new Vector3(0, 0, -0.05f);

            _lastUpdate = lastUpdate;
            // A button is added only when a click or double-click handler exists; a long-click
            // handler alone gets no button, so it is never called.
            if (onClick != null || onDoubleClick != null)
            {
                bs = _obj.gameObject.AddComponent<ButtonS>();
                bs.SubscribeOnButtonClick((s) =>
                {
                    // Mouse left button clicked
                    if (bs.IsDoubleClick)
                    {
                        onDoubleClick?.Invoke(s);
                    }
                    else
                    {
                        onClick?.Invoke(s);
                    }
                });
                bs.SubscribeOnButtonLongClick((s) =>
                {
                    // Mouse left button long clicked
                    onLongClick?.Invoke(s);
                });
                bs.SetNotScaleOnClick = true;
            }

            _id = _obj.name = id;
        }

        private SunSprite _objEdit;

        private SunSprite _objRemove;

        /// <summary>
        /// Creates buttons for ListItem with some actions
        /// </summary>
        /// <param name="a">Flags what buttons need to be shown</param>
        /// <param name="callback">Callback of flag actions</param>
        public void ShowActions(ListItem.Actions a, Action<ListItem.Actions> callback = null)
        {
            // Duration in seconds shared by every slide in this method.
            float time = 0.2f;

            // Only Default rows, including custom-object rows, can show actions.
            if (_type == Type.Default && _obj != null)
            {
                float xMove = 0;

                // The edit strip is a copy of the row's background, parented to the row. Its pen
                // icon sits at the strip's right end and the strip slides 90 units right, so after
                // the row moves left only that end shows. For example, with width 600 the icon
                // lands at 255 + 90 = 345, inside the 300–390 band beyond the row's right edge.
                if (a.HasFlag(Actions.Edit))
                {
                    _objEdit = SunSprite.CreateSpriteFromAtlas("ListItemEdit", _obj.transform,
                        _obj.Size, "ButtonIconsAtlas", "circleR40", true, false, 0.5f, 0.5f, Anchor.MiddleCenter);
                    _objEdit.Color = cyvibexColors[CyvibexController.CyvibexColors.Blue];
                    _objEdit.transform.localPosition = new Vector3(0, 0, 0.1f);
                    var objBsEdit = _objEdit.gameObject.AddComponent<ButtonS>();
                    objBsEdit.SetNotScaleOnClick = true;
                    objBsEdit.SubscribeOnButtonClick((int n) =>
                    {
                        callback?.Invoke(Actions.Edit);
                    });

                    SunSprite iconEdit = SunSprite.CreateSpriteFromAtlas("Icon", _objEdit.transform,
                        Vector2.one * defaultItemHeight * 0.5f, "ButtonIconsAtlas", "editPenIcon",
                        false, false, 0, 1, Anchor.MiddleCenter, true);
                    iconEdit.transform.localPosition =
                        new Vector3((_objEdit.Size.x - defaultItemHeight) / 2, 0, -0.05f);

                    _objEdit.transform.DOLocalMove(new Vector3(defaultItemHeight, 0, 0.1f), time);
                    // Each revealed strip adds 90 units to how far the row itself slides left.
                    xMove -= defaultItemHeight;
                }

                // Restore takes precedence over Remove if both are set: the strip shows the reply
                // icon and reports Restore.
                if (a.HasFlag(Actions.Remove) || a.HasFlag(Actions.Restore))
                {
                    var isRestore = a.HasFlag(Actions.Restore);
                    _objRemove = SunSprite.CreateSpriteFromAtlas("ListItemEdit", _obj.transform,
                        _obj.Size, "ButtonIconsAtlas", "circleR40", true, false, 0.5f, 0.5f, Anchor.MiddleCenter);
                    _objRemove.Color = cyvibexColors[CyvibexController.CyvibexColors.Red];
                    // Its z differs from the edit strip's, so the two strips overlap in a fixed
                    // order.
                    _objRemove.transform.localPosition = new Vector3(0, 0, 0.2f);
                    var objBsEdit = _objRemove.gameObject.AddComponent<ButtonS>();
                    objBsEdit.SetNotScaleOnClick = true;
                    objBsEdit.SubscribeOnButtonClick((int n) =>
                    {
                        callback?.Invoke(isRestore ? Actions.Restore : Actions.Remove);
                    });

                    SunSprite iconRemove = SunSprite.CreateSpriteFromAtlas("Icon", _objRemove.transform,
                        Vector2.one * defaultItemHeight * 0.5f, "ButtonIconsAtlas",
                        isRestore ? "replyIcon" : "binIcon",
                        false, false, 0, 1, Anchor.MiddleCenter, true);
                    iconRemove.transform.localPosition =
                        new Vector3((_objRemove.Size.x - defaultItemHeight) / 2, 0, -0.05f);

                    // The strip slides one step (90) when alone, or two steps (180) so it sits
                    // past the edit strip when both are shown.
                    _objRemove.transform.DOLocalMove(
                        new Vector3(defaultItemHeight * (a.HasFlag(Actions.Edit) ? 2 : 1), 0, 0.2f), time);
                    xMove -= defaultItemHeight;
                }

                // Each existing strip slides back under the row, then is destroyed and its field
                // is cleared in the tween's completion callback. When no other action is passed,
                // xMove stays 0, so the row also returns to x = 0.
                if (a.HasFlag(Actions.None)) // Delete all actions buttons
                {
                    if (_objEdit != null)
                        _objEdit.transform.DOLocalMove(new Vector3(0, 0, 0.1f), time)
                            .OnComplete(() =>
                            {
                                UnityEngine.Object.Destroy(_objEdit.gameObject);
                                _objEdit = null;
                            });

                    if (_objRemove != null)
                        _objRemove.transform.DOLocalMove(new Vector3(0, 0, 0.2f), time)
                            .OnComplete(() =>
                            {
                                UnityEngine.Object.Destroy(_objRemove.gameObject);
                                _objRemove = null;
                            });
                }

                // The target x is absolute, not added to the current position. Repeating the same
                // call therefore does not push the row further, and y and z are kept.
                _obj.transform.DOLocalMove(new Vector3(xMove, _obj.transform.localPosition.y,
                    _obj.transform.localPosition.z), time);
            }
        }
    }
}
