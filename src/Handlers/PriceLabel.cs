/*
 * Builds a price tag: a background sprite, a price text on it and a diamond icon to the left of
 * the text, all driven by a PriceLabel component that Init adds to the background's GameObject.
 * The background uses the cached labelPrice texture when it loads and a frame sprite otherwise.
 * Changing Price rewrites the text and re-places the icon to fit the new width. ShowDiscount adds
 * or removes a tilted discount badge on the corner. BuyDialog opens a message box that offers a
 * purchase or reports too few points, depending on the player's additional scores.
 */
using System;
using Handlers;
using Cyvibex.Utils;
using Cyvibex.Common;
using Cyvibex.L10n;
using Cyvibex.Handlers;
using Cyvibex.TaskScripts.Common;
using UnityEngine;

namespace Handlers
{
    /// <summary> 
    /// Price label consist of diamond icon and text(it`s price)
    /// </summary>
    public class PriceLabel: CyvibexController
    {
        public Vector2 Size => label != null ? label.Size : Vector2.zero;

        public Color LabelColor { set { if (label != null) label.Color = value; } }

        public Color PriceTextColor { set { if (text != null) text.color = value; } }

        private SunSprite label;
        private ISunText text;
        private SunSprite icon;
        private SunSprite discountLabel;
        private int price;

        public int Price
        {
            get { return price; }
            // The null check covers instances not built through Init, where text is never
            // assigned.
            set { price = value; if (text != null) { text.text = price.ToString(); SetIconPos(); } }
        }

        /// <summary>
        /// Shared by all labels. If loading fails, every later Init tries again.
        /// </summary>
        private static Texture2D texture;
        
        /// <summary> 
        /// Initialization
        /// </summary> 
        public static PriceLabel Init(Transform pTrfm, Vector2 size, int price, Color labelColor = new Color())
        {
            SunSprite label = null;
            if (texture == null)
            {
                texture = Resources.Load("Textures/labelPrice") as Texture2D;
            }

            if (texture != null)
            {
                // Only the width passed in is kept; the height follows the texture's aspect ratio.
                // A 256×128 texture with size.x 200 gives a 200×100 label.
                var k = (float) texture.height / texture.width;
                size = new Vector2(size.x, size.x * k);
                label = SunSprite.CreateSpriteFromTexture("Label", pTrfm, size, texture, anchor: TaskUtils.Anchor.MiddleCenter);
            }
            else {
                label = SunSprite.CreateSpriteFromCollection("Score", pTrfm, size, "FrameCollection", "circleR40",
                    false, false, 0.5f, size.y / 80f, TaskUtils.Anchor.MiddleCenter, false);
            }
            var b = label.gameObject.AddComponent<PriceLabel>();
            b.label = label;
            b.price = price;
            // An explicit Color(0,0,0,0) is treated the same as no argument and gets the fixed hex
            // colour.
            b.label.Color = labelColor == new Color() ? ColorUtils.HexToColor("EDC73E") : labelColor;
            
            b.text = UTextCreate.CreateUiTextGO(b.label.gameObject, "Text", true);
            b.text.color = ColorUtils.cyvibexColors[CyvibexColors.TextDefault];
            // The text gets 72% of the label width and is shifted 5% of the width to the right,
            // leaving room for the icon on the left.
            b.text.TextContainerSize = new Vector2(0.72f * size.x, size.y);
            b.text.FontSize(60, 15);
            b.text.text = b.price.ToString();
            b.text.transf.localPosition = new Vector3(0.05f * size.x, 0f, -1f);
            
            // The icon is a child of the text, so it moves and scales together with the text.
            b.icon = SunSprite.CreateSpriteFromTexture("diamond", b.text.transf,
                new Vector2(size.y, size.y) * 0.38f, "Textures/diamond_100");
            b.SetIconPos();

            return b;
        }

        private void SetIconPos()
        {
            // Places the icon's centre one icon width left of half the text's preferred width,
            // converted into the text's local units, and lifts it by 10% of the text height. For
            // example, preferredWidth 60 at scale 1 with a 20-wide icon gives x = -50.
            icon.transform.localPosition =
                new Vector3(-0.5f * text.preferredWidth / text.transf.localScale.x - icon.Size.x,
                    0.1f * text.preferredHeight, -0.5f);
        }

        /// <summary> 
        /// Show "Discount" label near price
        /// </summary>
        public void ShowDiscount(bool visible)
        {
            // Creates the badge only once; repeated calls with true do nothing.
            if (visible && discountLabel == null)
            {
                // The badge is a square 85% of the label height, placed near the top-right corner
                // and tilted 12 degrees.
                var discountSize = new Vector2(label.Size.y, label.Size.y) * 0.85f;
                discountLabel =
                    SunSprite.CreateSpriteFromTexture("Discount", label.transform, discountSize,
                        "Textures/labelPriceDiscount");
                discountLabel.transform.localPosition = new Vector3(0.45f * label.Size.x, 0.45f * label.Size.y, -1.1f);
                discountLabel.transform.eulerAngles = new Vector3(0f, 0f, -12f);
            }

            else if (!visible && discountLabel != null)
            {
                Destroy(discountLabel.gameObject);
            }
        }

        /// <summary>
        /// Show messageBox about purchasing
        /// </summary>
        public void BuyDialog(string modeStr = "", string description = "", float offsetUp = 0, Action OnBuyCallback = null)
        {
            // The box is placed one padding below the bottom edge, and the button sits above the
            // navigation bar plus offsetUp.
            var boxPos = new Vector2(0, -ScreenHeight / 2 - padding);
            var buttonPos = new Vector2(0, -ScreenHeight / 2 + GetNaviBarHeight() + offsetUp);

            // With a discount, half the price is enough; for example, price 30 needs 15. Nothing
            // is deducted here: only OnBuyCallback runs on OK.
            if (Scores.TotalAdditionalScores >= (Settings.IsDiscountAvailable ? price / 2 : price))
            {
                // A non-empty description replaces the default text, and the default "Open" button
                // label is then left empty.
                var text = description != "" ? description : Localization.Translate("OpenReward4Diamonds") + "\n" + price + "#d#";
                var messageBox = MessageBox.ShowAsPanel(text, boxPos, buttonPos, "",
                    modeStr, description == "" ? Localization.Translate("Open") : "");
                messageBox.SubscribeOnClickOkEvent((s) =>
                {
                    OnBuyCallback?.Invoke();
                    soundControl.PlayNewAudioOnce(soundControl.coin);
                });
            }
            else
            {
                // This box has no OK handler, so it cannot trigger the purchase callback.
                var messageBox = MessageBox.ShowAsPanel(Localization.Translate("NotEnoughPoints"), boxPos, buttonPos,
                    "", Localization.Translate("Cancel"));
            }
        }
    }
}
