/*
 * Tracks whether this letter overlaps a dragged letter's "check" collider. Trigger enter and stay
 * look for a collider named "check" plus this letter's inxWord, find the LetterScript above that
 * collider and set this letter's bCollision while that other letter is dragged. Exit clears the
 * flag on the other letter instead. MarkDone turns the object over and renames it.
 */
using DG.Tweening;
using UnityEngine;

namespace Cyvibex.TaskScripts.Common
{
    public class LetterScript : MonoBehaviour
    {
        [HideInInspector]
        public int inxWord;

        [HideInInspector]
        public int inxWord2;

        [HideInInspector]
        public int inxWordGroup;

        [HideInInspector]
        public int inxLetter;

        [HideInInspector]
        public int inxLetter2;

        [HideInInspector]
        public float StartXpos;

        [HideInInspector]
        public float StartYpos;

        [HideInInspector]
        public float StartZpos;

        private LetterScript m_LetterScriptOther;

        private Transform otherTrans;

        public bool bCollision;

        [HideInInspector]
        public string correctLetter = string.Empty;

        [HideInInspector]
        public string letterStr = string.Empty;

        [HideInInspector]
        public float stepLetter;

        [HideInInspector]
        public int moveDirection;

        [HideInInspector]
        public bool Dragged;

        [HideInInspector]
        public bool isSelected;

        private void OnTriggerEnter(Collider other)
        {
            // Only a collider named exactly "check" followed by inxWord counts, so inxWord 3
            // matches only "check3".
            if (other.name == "check" + inxWord.ToString())
            {
                m_LetterScriptOther = other.GetComponentInParent<LetterScript>();
                if (m_LetterScriptOther.Dragged)
                {
                    bCollision = true;
                }
            }
        }

        /// <summary>
        /// Repeats the enter check on every physics step, so bCollision still turns on if the other
        /// letter starts being dragged while the two already overlap.
        /// </summary>
        private void OnTriggerStay(Collider other)
        {
            if (other.name == "check" + inxWord.ToString())
            {
                m_LetterScriptOther = other.GetComponentInParent<LetterScript>();
                if (m_LetterScriptOther.Dragged)
                {
                    bCollision = true;
                }
            }
        }

        private void OnTriggerExit(Collider other)
        {
            // Here the flag is cleared on the other letter's script, not on this one.
            if (other.name == "check" + inxWord.ToString())
            {
                m_LetterScriptOther = other.GetComponentInParent<LetterScript>();
                m_LetterScriptOther.bCollision = false;
            }
        }

        /// <summary>
        /// Rotates the object 270 degrees about its local x axis and renames it to "lt_".
        /// </summary>
        public void MarkDone()
        {
            base.transform.Rotate(270f, 0f, 0f);
            base.gameObject.name = "lt_";
        }
    }
}
