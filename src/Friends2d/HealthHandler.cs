/*
 * Keeps the player's health in static fields, so any code can set it through Init, which also
 * updates the text on the heart panel.
 */
using UnityEngine;

namespace Friends2d
{
    /// <summary>The player's health, from 0 to maxPoints, shown by the heart panel's text.</summary>
    public class HealthHandler : MonoBehaviour
    {
        public const int maxPoints = 100;
        public static int points = maxPoints;
        private static TextMesh pointsText;

        private void Awake()
        {
            pointsText = GetComponentInChildren<TextMesh>();
        }

        public static void Init(int value = maxPoints)
        {
            // The value is clamped to 0..100, so Init(130) stores 100 and Init(-5) stores 0.
            points = Mathf.Clamp(value, 0, maxPoints);
            if (pointsText != null)
            {
                pointsText.text = points.ToString();
            }
        }
    }
}
