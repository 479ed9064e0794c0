using Cyvibex.Utils;
using UnityEngine;

namespace Cyvibex.Handlers
{
    /// <summary>
    /// A row of stars to rate with: a tap on a star sets the rating to that star's share (the third of
    /// five gives 0.6); filled stars show the value in the colour, the others are pale.
    /// </summary>
    public class Rating : CyvibexController
    {
        SunSprite[] stars;
        Color color;
        Vector2 size;
        float ratingValue;

        public Vector2 Size => size;

        /// <summary>The rating from 0 (no star) to 1 (all stars).</summary>
        public float RatingValue
        {
            get { return ratingValue; }
            set
            {
                ratingValue = Mathf.Clamp01(value);
                int filled = Mathf.RoundToInt(ratingValue * stars.Length);
                for (int i = 0; i < stars.Length; i++)
                    stars[i].Color = i < filled ? color : new Color(color.r, color.g, color.b, 0.25f);
            }
        }

        public static Rating Create(Transform parent, Vector2 size, Color color, int starsCount)
        {
            var go = new GameObject("Rating");
            go.transform.SetParent(parent, false);
            var rating = go.AddComponent<Rating>();
            rating.size = size;
            rating.color = color;
            rating.stars = new SunSprite[starsCount];
            float step = size.x / starsCount;
            float side = Mathf.Min(step * 0.9f, size.y);
            for (int i = 0; i < starsCount; i++)
            {
                var star = SunSprite.CreateSpriteFromCollection("star_" + i, go.transform, Vector2.one * side, "FrameCollection", "starIcon", true, false);
                star.transform.localPosition = new Vector3(-size.x / 2 + step * (i + 0.5f), 0, 0);
                var btn = star.gameObject.AddComponent<ButtonS>();
                btn.Id = i;
                btn.SubscribeOnButtonClick((int id) => rating.RatingValue = (id + 1f) / starsCount);
                rating.stars[i] = star;
            }
            rating.RatingValue = 0;
            return rating;
        }
    }
}
