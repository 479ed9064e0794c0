using UnityEngine;

namespace Cyvibex.Utils
{
    /// <summary>
    /// A 2D collider over a panel, so 2D raycasts stop at the panel instead of reaching what lies
    /// behind it.
    /// </summary>
    public class ClickProtection2d : MonoBehaviour
    {
        private BoxCollider2D _collider;

        public void SetSize(Vector2 size)
        {
            if (_collider == null) _collider = GetComponent<BoxCollider2D>();
            if (_collider == null) _collider = gameObject.AddComponent<BoxCollider2D>();
            _collider.size = size;
        }

        /// <summary>Guards the object with a protection of the given size.</summary>
        public static ClickProtection2d Set2DProtection(Transform trf, Vector2 size)
        {
            var prot = trf.GetComponent<ClickProtection2d>();
            if (prot == null) prot = trf.gameObject.AddComponent<ClickProtection2d>();
            prot.SetSize(size);
            return prot;
        }
    }
}
