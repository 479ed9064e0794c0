/*
 * Shows download progress as a percentage on a child text named "Progress". Start finds that text
 * component, and UpdateProgress only moves the shown value upward within 0–100.
 */
using System;
using UnityEngine;

namespace Cyvibex.Controllers
{
    public class DownloadProgressController : MonoBehaviour
    {
        private int currentProgress;
        private ISunText progressTextMesh;

        void Start()
        {
            currentProgress = 0;
            Transform progressChildTransform = transform.Find("Progress");
            if (progressChildTransform != null)
            {
                progressTextMesh = progressChildTransform.gameObject.GetComponent<ISunText>();
            }
        }

        public void UpdateProgress(int progress)
        {
            // Valid values must also exceed the last accepted one. After 40, a call with 30 is
            // silently ignored, while 120 or -5 only logs a warning.
            if (progress >= 0 && progress <= 100)
            {
                if (progress > currentProgress)
                {
                    // If Start found no "Progress" child or text component, currentProgress still
                    // advances but nothing is displayed.
                    if (progressTextMesh != null)
                    {
                        progressTextMesh.text = Convert.ToString(progress) + "%";
                    }
                    currentProgress = progress;
                }
            }
            else
            {
                Debug.LogWarning("Progress value is out of range: " + Convert.ToString(progress) + ", doing nothing.");
            }
        }
    }
}
