/*
 * Spawns a floating score label with a diamond icon at a world position, nudges it inside the
 * screen edges, then flies it upward and fades it out before destroying it. Padding, screen sizes
 * and scoreFlyPosZ come from the inherited CyvibexController members.
 */
using UnityEngine;
using DG.Tweening;

namespace Cyvibex.Utils
{
    public class ScoreFly : CyvibexController
    {
        public static void Show(Transform parentTrf, string text, Vector3 pos, float height = -1, Color color = default, bool isCanvas = true)
        {
            GameObject oScoreFly = new GameObject("oScoreFly");
            Transform trf = oScoreFly.transform;
            trf.SetParent(parentTrf);
            // A height of -1 means five paddings; the label spans the screen width minus two
            // paddings.
            height = height == -1 ? padding * 5f : height;
            Vector2 size = new Vector2(ScreenWidth - padding * 2, height);
            trf.localPosition = new Vector3(ScreenWidth / 2 - size.x, -size.y - 50, scoreFlyPosZ);
            if (!oScoreFly.activeSelf) oScoreFly.SetActive(true);
            // When color equals TaskUtils.colorZero, which includes the parameter default, it
            // becomes opaque yellow.
            if (color == Cyvibex.TaskScripts.Common.TaskUtils.colorZero) color = new Color(1, 1, 0.2f, 1);

            var textUI = UTextCreate.CreateUiTextGO(oScoreFly, "Text", true);
            textUI.Init(size, 15, 50, color, text, TextAnchor.MiddleCenter, new Vector2(0.5f, 0.5f));
            if (isCanvas) textUI.canvasOverrideSorting = true;
            textUI.SetOutline(ColorUtils.cyvibexColors[CyvibexColors.Black]);

            Vector2 starSprSize = new Vector2(height, height) * 0.8f;
            var diamondSpr = SunSprite.CreateSpriteFromCollection("dim", trf, starSprSize, null, "score-diamond");
            // Places the diamond to the right of the centred text, half of text width plus icon
            // width plus padding from the centre.
            diamondSpr.transform.localPosition = new Vector3((textUI.preferredWidth + starSprSize.x + padding) / 2, 0, 0);


            pos.z = scoreFlyPosZ;
            trf.position = pos;

            // For positive x the diamond's right edge is measured against the border, otherwise
            // the text's left edge. A negative diff means overflow and moves the group inward by
            // that amount.
            float screenPosBorder = ScreenWidth / 2 - padding;
            float diff = pos.x > 0 ? screenPosBorder - (diamondSpr.transform.position.x + starSprSize.x / 2) : screenPosBorder + (textUI.transf.position.x - textUI.preferredWidth / 2);
            if (diff < 0) trf.position += new Vector3(Mathf.Sign(pos.x) * diff, 0, 0);

            // Rises 60 percent of the screen height over 1.9 s with a sine ease-in.
            float moveHeight = ScreenHeight * 0.6f;
            trf.DOMoveY(pos.y + moveHeight, 1.9f).SetEase(Ease.InSine);

            // The text holds its colour for 0.5 s, then fades to transparent yellow over 2 s,
            // after which the whole object is destroyed. The diamond fades in to 0.95 over 0.5 s,
            // then out over 2 s.
            textUI.DoColor(textUI.color, 0.5f, () =>
            {
                textUI.DoColor(new Color(1, 1, 0.2f, 0), 2, () =>
                {
                    GameObject.Destroy(oScoreFly);
                });
            });
            diamondSpr.DoFade(0.95f, 0.5f, () =>
            {
                diamondSpr.DoFade(0, 2, null);
            });
        }
    }
}
