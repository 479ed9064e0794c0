using System;
using Cyvibex.Utils;
using DG.Tweening;
using UnityEngine;

namespace Cyvibex.TaskScripts.FillBlanksWithImages
{
    /// <summary>
    /// The diamond with the score that pops up over a filled blank: hidden until Show, which grows it,
    /// holds it for the time and shrinks it away again.
    /// </summary>
    public class FBScoreDiamond : MonoBehaviour
    {
        public SunSprite bg;
        ISunText scoreText;

        public void Init(Vector2 size, int score)
        {
            bg = SunSprite.CreateSpriteFromCollection("ScoreDiamond", transform, size, "FrameCollection", "circleR40", false, false, 0.5f);
            bg.Color = new Color(1f, 1f, 1f, 0.9f);
            var diamond = SunSprite.CreateSpriteFromTexture("Diamond", bg.transform, Vector2.one * size.y * 0.8f, "Textures/diamond_100");
            diamond.transform.localPosition = new Vector3(-size.x / 2 + size.y * 0.5f, 0, -0.1f);
            scoreText = UTextCreate.CreateUiTextGO(bg.gameObject, "Score");
            scoreText.TextContainerSize = new Vector2(size.x - size.y, size.y);
            scoreText.FontSize(size.y * 0.7f);
            scoreText.color = Color.black;
            scoreText.transf.localPosition = new Vector3(size.y * 0.5f, 0, -0.1f);
            SetScore(score);
            bg.transform.localScale = Vector3.zero;
        }

        void SetScore(int score)
        {
            scoreText.text = "+" + score;
        }

        /// <summary>Shows the score for the time (seconds), then hides it and calls back.</summary>
        public void Show(float duration, int score, Action onComplete = null)
        {
            SetScore(score);
            bg.transform.DOKill();
            DOTween.Sequence()
                .Append(bg.transform.DOScale(Vector3.one, 0.25f).SetEase(Ease.OutBack))
                .AppendInterval(duration)
                .Append(bg.transform.DOScale(Vector3.zero, 0.2f))
                .OnComplete(() => onComplete?.Invoke());
        }
    }
}
