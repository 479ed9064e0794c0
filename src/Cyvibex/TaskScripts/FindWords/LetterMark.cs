/*
 * Colours a letter sprite by how many ids idMarkList holds: none gives defColor, one gives
 * selectedColor, and more than one gives doubleSelectedColor. Update fades toward that colour over
 * 0.3 seconds when the current colour differs.
 */
using System.Collections.Generic;
using UnityEngine;
using DG.Tweening;

namespace Cyvibex.TaskScripts.FindWords {
    public class LetterMark : MonoBehaviour {
        #region MonoBehaviour

        public Color defColor;
        public Color selectedColor;
        public Color doubleSelectedColor;

        private tk2dBaseSprite sprite;

        private void Awake() {
            if (sprite == null)
                sprite = GetComponent<tk2dBaseSprite>();
        }

        private void Update() {
            if (sprite == null)
                return;

            Color targetColor = defColor;
            if (idMarkList.Count == 1) {
                targetColor = selectedColor;
            }
            else if (idMarkList.Count > 1) {
                targetColor = doubleSelectedColor;
            }

            if (sprite.color != targetColor && !DOTween.IsTweening(sprite.color)) {
                DOTween.To(() => sprite.color, x => sprite.color = x, targetColor, 0.3f);
            }
        }

        #endregion
        /// <summary>
        /// Only the count is read, so a repeated id counts twice.
        /// </summary>
        public List<int> idMarkList = new List<int>();
    }
}
