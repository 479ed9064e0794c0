/*
 * Briefly blurs the main camera by raising the Blur component's iterations from 1 to 10, lowering
 * them back to 0, then disabling it.
 */
using System.Collections;
using UnityEngine;
using UnityStandardAssets.ImageEffects;

namespace Cyvibex.Utils
{
    public class CameraEffects : CyvibexController
    {
        public void DoBlur(float duration)
        {
            StartCoroutine(DoBlurIe(duration));
        }

        private IEnumerator DoBlurIe(float duration)
        {
            Blur blurScript = mainCamera.GetComponent<Blur>();
            blurScript.enabled = true;

            // Twenty waits of duration/20 each, so the whole effect lasts about duration; for 2
            // seconds each step is 0.1 seconds.
            float stepTime = (duration / 2) / 10;

            for (int i = 1; i <= 10; i++)
            {
                yield return new WaitForSeconds(stepTime);
                blurScript.iterations = i;
            }

            for (int i = 9; i >= 0; i--)
            {
                yield return new WaitForSeconds(stepTime);
                blurScript.iterations = i;
            }

            blurScript.enabled = false;
        }
    }
}
