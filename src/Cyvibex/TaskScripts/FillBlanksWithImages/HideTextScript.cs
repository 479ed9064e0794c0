/*
 * Holds index, text and state fields for a hidden-text slot, which other code fills in and reads,
 * and sizes and colours its sliced sprite. Its 3D trigger callbacks react only to colliders named
 * "check". While one overlaps, the parent sprite of that collider is tinted pale yellow and isStay
 * is true; on exit the sprite goes back to white and isStay is cleared.
 */
using UnityEngine;

namespace Cyvibex.TaskScripts.FillBlanksWithImages {
    public class HideTextScript : CyvibexController {
        #region Properties

        /// <summary>
        /// Size is in scaled units: the getter multiplies the dimensions by the sprite scale and
        /// the setter divides, e.g. scale 2 and Size (100, 40) give dimensions (50, 20); without a
        /// sliced sprite it reads as zero and ignores writes.
        /// </summary>
        public Vector2 Size {
            get {
                if (sprite != null)
                    return sprite.dimensions * sprite.scale;
                return Vector2.zero;
            }
            set {
                if (sprite != null)
                    sprite.dimensions = value / sprite.scale;
            }
        }

        public Color Color {
            set {
                if (sprite != null)
                    sprite.color = value;
            }
        }

        #endregion

        /// <summary>
        /// The index fields start at -1 and are left for other code to assign.
        /// </summary>
        [HideInInspector]
        public int selfIdx = -1;
        [HideInInspector]
        public int iconIdx = -1;

        [HideInInspector]
        public int firstCharPosIdx = -1;

        [HideInInspector]
        public string textFromLeft;
        [HideInInspector]
        public string textFromRight;
        [HideInInspector]
        public string currentText;
        [HideInInspector]
        public string correctText;
        [HideInInspector]
        public string replacementText;
        [HideInInspector]
        public string revealedPartOfHiddenText;
        public string maskText;

        [HideInInspector]
        public int score;
        [HideInInspector]
        public bool isStay;
        [HideInInspector]
        public bool isDone;
        [HideInInspector]
        public bool isDotsReady;

        private Transform parentTrans;
        private tk2dSlicedSprite sprite;

        private void Awake() {
            if (sprite == null)
                sprite = GetComponent<tk2dSlicedSprite>();
        }

        private void OnTriggerExit(Collider other) {
            // The match is by exact name, and the collider's parent, not the collider itself, must
            // carry a tk2dBaseSprite.
            if (other.name == "check") {
                parentTrans = other.transform.parent.transform;
                parentTrans.GetComponent<tk2dBaseSprite>().color = Color.white;

                isStay = false;
            }
        }

        private void OnTriggerStay(Collider other) {
            if (other.name == "check") {

                parentTrans = other.transform.parent.transform;
                parentTrans.GetComponent<tk2dBaseSprite>().color = new Color(1f, 0.92f, 0.5f);

                isStay = true;
            }
        }

        private void OnTriggerEnter(Collider other) {
            // Enter repeats what Stay does, so the highlight appears as soon as the overlap
            // starts.
            if (other.name == "check") {
                parentTrans = other.transform.parent.transform;
                parentTrans.GetComponent<tk2dBaseSprite>().color = new Color(1f, 0.92f, 0.5f);

                isStay = true;
            }
        }
    }
}
