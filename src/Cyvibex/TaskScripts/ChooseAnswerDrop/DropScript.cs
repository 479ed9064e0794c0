/*
 * Tracks in isStay whether this object's 2D trigger overlaps a collider whose name contains
 * "imagePlaceholder".
 */
using UnityEngine;

namespace Cyvibex.TaskScripts.ChooseAnswerDrop {
    public class DropScript : CyvibexController {
        [HideInInspector]
        public bool isStay;

        private void OnTriggerExit2D(Collider2D other) {
            // The exit of any matching collider clears the flag, even if another matching collider
            // still overlaps.
            if (other.name.Contains("imagePlaceholder")) {
                isStay = false;
            }
        }

        private void OnTriggerStay2D(Collider2D other) {
            if (other.name.Contains("imagePlaceholder")) {
                isStay = true;
            }
        }
    }
}
