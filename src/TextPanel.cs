/*
 * Builds a text panel above a placeholder and fades it. CreatePanel creates the backing panel,
 * attaches a TextPanel and parents a new text object to it, filling the sprite and text references
 * that DoFade and DoFadeKill later use. DoFade changes the alpha of panel and text together, and
 * DoFadeKill stops those tweens.
 */
using DG.Tweening;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Utils;
using UnityEngine;
using UnityEngine.UI;

public class TextPanel : MonoBehaviour {

    private ISunText sunText;

    private SunSprite slicedSprite;

    public ISunText SunText {
        get {
            return sunText;
        }

        set {
            sunText = value;
        }
    }


    private Vector2 size;

    public Vector2 Size {
        get {
            return size;
        }

        set {
            size = value;
        }
    }

    public static TextPanel CreatePanel(Transform parentTrf, Vector2 plholderSize, string text, Color textColor) {
        // Text longer than 15 characters gets double height: 16 characters give padding*8, while
        // 15 give padding*4.
        float panelHeight = text.Length > 15 ? CyvibexController.padding * 8 : CyvibexController.padding * 4;
        Vector2 size = new Vector2(plholderSize.x, panelHeight);
        // Raises the centre by half of both heights, so the lower edge sits half the placeholder
        // height above the parent origin; a placeholder of height 2 and a panel of height 1 give y
        // 1.5 and a lower edge at 1.
        Vector3 panelPos = new Vector3(0, plholderSize.y / 2 + size.y / 2, -3);
        BoxCollider c = TaskUtils.CreatePanel(parentTrf, panelPos, size, 0.3f, CyvibexController.CyvibexColors.ShadeWhite,
            0, CyvibexController.CyvibexColors.Red, TaskUtils.Anchor.MiddleCenter);
        GameObject panelGO = c.gameObject;
        panelGO.name = "TextPanel";

        //  hide debug:
        c.enabled = false;

        //instantiate the panel.
        TextPanel tp = panelGO.AddComponent<TextPanel>();
        tp.Size = panelGO.GetComponent<BoxCollider>().size;

        //get references.
        tp.slicedSprite = panelGO.GetComponent<SunSprite>();

        string name = "Text";
        ISunText sunText = UTextCreate.CreateUiTextGO(parentTrf.gameObject, name);
        sunText.FontSize(40, 15);
        sunText.color = textColor;
        sunText.transf.SetParent(panelGO.transform);
        // The text area is 97% of the panel, leaving a small margin inside its edges.
        sunText.TextContainerSize = size*0.97f; ;
        sunText.text = text;
        sunText.transf.localPosition = new Vector3(0, 0, -1);
        tp.SunText = sunText;
        return tp;

    }

    /// <summary>
    /// Set the panel and the text in this object to the given alpha.
    /// helpful for fade in/out text.
    /// </summary>
    public void DoFade(float endValue, float duration) {
        // A zero or negative duration sets the alpha immediately without tweening.
        if (duration <= 0) {
            Color c = slicedSprite.Color;
            //  Set all alphas to endValue
            c.a = endValue;
            slicedSprite.Color = c;
            c = sunText.color;
            c.a = endValue;
            sunText.color = c;
            return;
        }
        Color c2 = slicedSprite.Color;
        c2.a = endValue;


        // The sprite is the tween target so that DoFadeKill can find and kill this tween.
        DOTween.To(() => slicedSprite.Color, x => {
            slicedSprite.Color = x;

        }, c2, duration).SetTarget(slicedSprite);

        Color c3 = SunText.color;
        c3.a = endValue;
        sunText.DoColor(c3, duration);
    }

    /// <summary>
    /// kill all tweens of the panel and the text, immediately.
    /// </summary>
    public void DoFadeKill() {
        // Passing false stops the tween at its current value instead of completing it.
        if (DOTween.IsTweening(slicedSprite, false)) {
            DOTween.Kill(slicedSprite, false);
        }
        SunText.DoColorKill();
    }
}
