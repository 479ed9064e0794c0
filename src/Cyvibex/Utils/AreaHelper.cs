/*
 * Resizes an attached tk2d sliced sprite and toggles its MeshRenderer as a selection highlight.
 */
using UnityEngine;

namespace Cyvibex.Utils {
	public class AreaHelper : MonoBehaviour {

		public void SetSize( Vector2 size ) {
			tk2dSlicedSprite sliceSprite = GetComponent<tk2dSlicedSprite>();
			if( sliceSprite != null ) {
				// Divides by scale so dimensions times scale equal size.
				sliceSprite.dimensions = new Vector2( size.x / sliceSprite.scale.x,  size.y / sliceSprite.scale.y );
			}
		}

		public void SelectEffect( bool enabled ) {
			MeshRenderer renderer = GetComponent<MeshRenderer>();
			if( renderer != null ) {
				renderer.enabled = enabled;
			}
		}

	}
}
