/*
 * Creates a wide panel object from the "circleR40" collection sprite. It is 1.5 screen widths
 * wide, left-anchored, and placed one screen width to the right of its parent's origin at depth
 * -20, with its own 2D collider covering the sprite.
 */
using TaskUtils = Cyvibex.TaskScripts.Common.TaskUtils;
using Utils = Cyvibex.Utils;
using UnityEngine;

namespace Cyvibex.Handlers
{
    /// <summary>
    /// Base panel class
    /// </summary>
    public class PanelBase : DraggingHandler
    {

        protected static GameObject CreateGO(string name, Transform parentTrf, float panelHeight = 2f * 64f)
        {
            var size = new Vector2(ScreenWidth * 1.5f, panelHeight);
            GameObject panelObj = Utils.SunSprite.CreateSpriteFromCollection(name, parentTrf, size, "FrameCollection",
                "circleR40", true, false, 0.5f, 0.5f, TaskUtils.Anchor.MiddleLeft).gameObject;
            var col2D = panelObj.AddComponent<BoxCollider2D>();
            col2D.size = size;
            // With a MiddleLeft anchor the sprite extends right from the pivot, so the collider is
            // shifted by half its width to line up.
            col2D.offset = new Vector2(size.x / 2.0f, 0);
            panelObj.transform.SetParent(parentTrf);
            panelObj.transform.localPosition = new Vector3(ScreenWidth, 0f, -20f);
            return panelObj;
        }
    }
}
