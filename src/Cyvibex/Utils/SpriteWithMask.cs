/*
 * Creates sprites rendered through a soft mask shader and switches how much of each one is shown.
 * Both factories end in the texture overload, which builds the object, applies the CustomMask
 * material and starts in Full mode. SetDisplayMode then writes the _AlphaUV and _Max shader
 * vectors and remembers the chosen mode.
 */
using UnityEngine;
using Cyvibex.TaskScripts.Common;

namespace Cyvibex.Utils
{
    public class SpriteWithMask: SunSprite
    {
        public static SpriteWithMask CreateSpriteFromTexture(string name, Transform parentTrf, Vector2 size,
            Texture2D texture, bool isCollider3d=false, bool isCollider2d=false, float border=0, float roundEdges=0, 
            TaskUtils.Anchor anchor=TaskUtils.Anchor.MiddleCenter, bool originalProportion=false)
        {
            var spriteGO = new GameObject(string.IsNullOrEmpty(name) ? "SunSpriteObj" : name, typeof(MeshRenderer));

            var sunSprite = spriteGO.AddComponent<SpriteWithMask>();

            sunSprite.CreateSprite(texture, parentTrf, size, isCollider3d, isCollider2d, roundEdges, "UI Extensions/SoftMaskShader", TaskUtils.Anchor.MiddleCenter);

            sunSprite.SetMaterial("Materials/CustomMask");

            sunSprite.SetDisplayMode(DisplayMode.Full);
            
            return sunSprite;
        }
        
        public static SpriteWithMask CreateSpriteFromTexture(string name, Transform parentTrf, Vector2 size,
            string textureResurcePath, bool isCollider3d=false, bool isCollider2d=false, float border=0, float roundEdges=0, 
            TaskUtils.Anchor anchor=TaskUtils.Anchor.MiddleCenter, bool originalProportion=false)
        {
            // Resources.Load returns null for a missing path, and the as cast yields null for an
            // asset that is not a texture; in either case null is passed on.
            var spriteObjTexture = Resources.Load(textureResurcePath) as Texture2D;

            return CreateSpriteFromTexture(name, parentTrf, size, spriteObjTexture, isCollider3d, isCollider2d, border, roundEdges, anchor, originalProportion);
        }

        private DisplayMode _displayMode = DisplayMode.Full;
        
        public enum DisplayMode
        {
            Hidden,
            Half,
            Full
        }

        public DisplayMode CurrentDisplayMode => _displayMode;

        /// <summary>
        /// Hidden sets both vectors to zero. Half sets _AlphaUV to the vector named hidden, and
        /// Full sets it to the one named min; both of these modes set _Max to (1, 1, 0, 0).
        /// </summary>
        public void SetDisplayMode(DisplayMode mode)
        {
            Vector4 hidden = new Vector4(0.73f, 0.0f, 0.0f, 0.0f);
            Vector4 min = new Vector4(10, 0, 0, 0);
            Vector4 max = Vector4.zero;
            sprRenderer.material.SetVector("_AlphaUV",
                mode == DisplayMode.Hidden ? max : mode == DisplayMode.Half ? hidden : min);
            sprRenderer.material.SetVector("_Max", mode == DisplayMode.Hidden ? max : new Vector4(1, 1, 0, 0));

            _displayMode = mode;
        }
    }
}
