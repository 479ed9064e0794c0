using UnityEngine; 

namespace Cyvibex.Handlers
{
    public class WhiteFrame : MonoBehaviour
    {

        public void SetDimensions(Vector2 dimensions, float padding)
        {
            GameObject outer = gameObject;
            GameObject inner = transform.Find("Inner").gameObject;


            tk2dSlicedSprite outerSprite = outer.GetComponent<tk2dSlicedSprite>();
            tk2dSlicedSprite innerSprite = inner.GetComponent<tk2dSlicedSprite>();
            BoxCollider outerCollider = outer.GetComponent<BoxCollider>();

            outerSprite.dimensions = dimensions;

            // The scale is the new size over the collider size, then applied to the collider
            // size, so the final size is the requested dimensions. A
            // collider of 100 with 200 requested gives 200.
            float imageScaleX = dimensions.x / outerCollider.size.x;
            float imageScaleY = dimensions.y / outerCollider.size.y;

            Vector2 dims = outerCollider.size;
            dims.x *= imageScaleX;
            dims.y *= imageScaleY;

            outerSprite.dimensions = dims;

            // The inner sprite is inset by padding on every side: a 400 wide outer with padding 10
            // gives a 380 wide inner.
            Vector2 innerDims = outerSprite.dimensions;
            innerDims.x -= padding * 2;
            innerDims.y -= padding * 2;

            innerSprite.dimensions = innerDims;
        }
    }
}
