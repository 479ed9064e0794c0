using UnityEngine;

namespace Cyvibex.Utils
{
    /// <summary>
    /// Marks the layer that pop-up planes are put on (found with FindObjectOfType). It keeps itself in
    /// front of the scene objects so that the planes on it cover them.
    /// </summary>
    public class PopupCanvasScript : MonoBehaviour
    {
        void Awake()
        {
            Vector3 pos = transform.localPosition;
            pos.z = -50f;
            transform.localPosition = pos;
        }
    }
}
