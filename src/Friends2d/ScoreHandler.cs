/*
 * Keeps the score in a static field that any code sets through Init, which stores the value as it
 * is and updates the panel's text only if a handler has woken.
 */
using UnityEngine;

namespace Friends2d
{
    /// <summary>The game's score, shown by the score panel's text.</summary>
    public class ScoreHandler : MonoBehaviour
    {
        public static int points;
        private static TextMesh pointsText;

        private void Awake()
        {
            pointsText = GetComponentInChildren<TextMesh>();
        }

        public static void Init(int value = 0)
        {
            points = value;
            if (pointsText != null)
            {
                pointsText.text = points.ToString();
            }
        }
    }
}
