/*
 * Scrolls the renderer's main texture horizontally by one UV unit per second, tiled eight times
 * across, to animate an indicator.
 */
using UnityEngine;

namespace Cyvibex.Handlers
{
    public class HandleLoadingIndicator : MonoBehaviour
    {
        private float offset = 0f, offsetSpeed = 1f;

        private void Update()
        {
            offset -= Time.deltaTime * offsetSpeed;
            GetComponent<Renderer>().material.SetTextureOffset("_MainTex", new Vector2(offset, 0f));
            GetComponent<Renderer>().material.SetTextureScale("_MainTex", new Vector2(8f, 1f));
        }
    }
}
