/*
 * Exposes a public DOTween Tweener field on a GameObject for other scripts.
 */
using UnityEngine;
using DG.Tweening;

namespace Cyvibex.Utils {
	public class TweenHelper : MonoBehaviour {

		public Tweener tweener;

	}
}
