using Cyvibex.TaskScripts.Common;
using UnityEngine;

namespace Cyvibex.Utils
{
    /// <summary>
    /// A dark screen-wide cover behind a pop-up plane. With blockInput it catches the clicks meant for
    /// what lies under it; with closeOnClick a tap on it fades it out and destroys it.
    /// </summary>
    public class CoverOverlay : MonoBehaviour
    {
        const float alpha = 0.4f;
        SunSprite overlaySpr;
        bool closeOnClick;

        public static CoverOverlay CreateOverlay(Transform parent, float z, bool blockInput, bool closeOnClick)
        {
            SunSprite spr = TaskUtils.CreateOverlay(parent, new Vector2(CyvibexController.ScreenWidth, CyvibexController.ScreenHeight) * 1.2f,
                new Color(0f, 0f, 0f, 0f), "CoverOverlay", blockInput, blockInput);
            spr.transform.localPosition = new Vector3(0f, 0f, z);
            spr.DoFade(alpha, 0.3f);
            CoverOverlay overlay = spr.gameObject.AddComponent<CoverOverlay>();
            overlay.overlaySpr = spr;
            overlay.closeOnClick = closeOnClick;
            return overlay;
        }

        void OnMouseUpAsButton()
        {
            if (closeOnClick) TaskUtils.OverlayFadeOut(overlaySpr, 0.25f);
        }
    }
}
