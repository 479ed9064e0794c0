/*
 * Builds and animates a score reward badge: a tilted diamond in a colored border, a "+score"
 * label, a sparkle and an optional text panel. Later it credits the score and animates the badge
 * away. Create sets the score before _Create builds the label. _Create lays out sprites under the
 * border, moves the panel onto the badge's own transform, and runs one DOTween entry sequence that
 * ends by calling onCreate. AddScoreAndHide credits the score through AddScore, then Hide plays
 * the exit.
 */
using UnityEngine;
using DG.Tweening;
using Cyvibex.Utils;
using Cyvibex.Common;

namespace Cyvibex.Handlers
{
    public class DiamondReward : CyvibexController
    {
        static readonly float borderWidth = 3.5f * CyvibexController.padding;
        static readonly Vector2 size = new Vector2(100, 100);
        static float _angle = 20.5f;
        /// <summary>
        /// Slide direction for the panel: x 1, y sin(-10.25°) ≈ -0.178, which is half the tilt
        /// angle below horizontal.
        /// </summary>
        static Vector3 _dir = new Vector3(1f, Mathf.Sin(-(_angle / 2f) * Mathf.PI / 180f), 0);

        SunSprite diamond;
        SunSprite borderDiamond;
        SunSprite textPanel;
        Tween animTw;
        int score;

        public static DiamondReward Create (Transform pTrfm, Vector3 lPos, int score, string rewardText = "", System.Action onCreate = null)
        {
            var star = new GameObject("RewardDiamond").AddComponent<DiamondReward>();
            star.transform.SetParent(pTrfm);
            star.transform.localPosition = lPos;
            star.score = score;
            star._Create(star.transform, rewardText, onCreate);
            return star;
        }

        void _Create (Transform pTrfm, string rewardText, System.Action onCreate)
        {
            // IndexOf is called on the text, so it must be non-null. A line break lowers the badge
            // by 10 units and makes the panel taller.
            var isTwoRows = rewardText.IndexOf("\n") >= 0;
            if (isTwoRows)
            {
                pTrfm.localPosition += new Vector3(0, -size.y * 0.1f, 0);
            }
            borderDiamond = SunSprite.CreateSpriteFromTexture("BorderDiamond", pTrfm, size + Vector2.one * borderWidth, "Textures/CyvibexDiamond_Border");
            diamond = SunSprite.CreateSpriteFromTexture("Diamond", borderDiamond.transform, size, "Textures/diamond_100");
            var diamondBlink = SunSprite.CreateSpriteFromTexture("DiamondBlink", diamond.transform, size / 3f, "Textures/starBlink");
            diamondBlink.transform.localPosition = new Vector3(-22.07f * size.x / 100f, 16.51f * size.y / 100f, -1);
            diamondBlink.transform.localScale = nearZeroVector;
            borderDiamond.Color = ColorUtils.cyvibexColors[CyvibexColors.ResultStarBorder];

            diamond.transform.localPosition = new Vector3(0, 0, -0.1f);

            borderDiamond.transform.eulerAngles = new Vector3(0, 0, -_angle);

            if (!string.IsNullOrEmpty(rewardText))
            {
                textPanel = SunSprite.CreateSpriteFromCollection("RewardPanel", borderDiamond.transform, new Vector2(2f * size.x, (isTwoRows ? 0.75f : 0.65f) * size.y), "FrameCollection", "circleR40", false, false, 0.5f, 0.4f, TaskScripts.Common.TaskUtils.Anchor.MiddleCenter, false);
                textPanel.Color = borderDiamond.Color;
                var txtContSize = (safeAspect > 0.66 ? 0.4f : 0.5f) * ScreenWidth;
                var txt = UTextCreate.CreateUiTextGO(textPanel.gameObject, "RewardText");
                txt.transf.localPosition = new Vector3(0, 0, -0.1f);
                txt.color = ColorUtils.cyvibexColors[CyvibexColors.TextInverse];
                txt.alignment = TextAnchor.MiddleCenter;
                txt.lineSpacing = 0.88f;
                txt.TextContainerSize = new Vector2(txtContSize, textPanel.Size.y);
                txt.FontSize(40, 10);
                txt.text = rewardText;
                // Shrinks the panel to fit the text. For a preferred width of 300 and a cap of
                // 432, the panel becomes 300 plus two paddings wide.
                textPanel.Size = new Vector2(Mathf.Min(txt.preferredWidth, txtContSize) + 2 * padding, textPanel.Size.y);
                var panelHighilight = SunSprite.CreateSpriteFromCollection("PanelHighlight", textPanel.transform, textPanel.Size - new Vector2(padding, padding), "FrameCollection", "circleR40", false, false, 0.5f, 0.3f, TaskScripts.Common.TaskUtils.Anchor.MiddleCenter, false);
                panelHighilight.transform.localPosition = new Vector3(0, 0,-0.05f);
                var mesh = panelHighilight.GetComponent<MeshFilter>().mesh;
                var v = mesh.vertices;
                var colors = new Color[v.Length];
                // Colors each vertex by its local x. Color.Lerp clamps t to 0..1, so vertices at x
                // ≤ 0 take the first color and those at x ≥ 1 the second.
                for (int i = 0; i < v.Length; i++)
                {
                    colors[i] = Color.Lerp(ColorUtils.HexToColor("#8BBCB0", ""), ColorUtils.HexToColor("#06A2D6", ""),
                        v[i].x);
                }
            
                mesh.colors = colors;

                // Sets the panel's height above the border's center, offset along the tilt by x =
                // -h·sin(20.5°) ≈ -0.35h. With one row and padding p, h = 50 + 1.75p + 47.45 -
                // 3.5p = 97.45 - 1.75p.
                var h = borderDiamond.Size.y / 2 + (0.73f * textPanel.Size.y) - borderWidth;
                var x = -h * Mathf.Sin(_angle * Mathf.PI / 180f);
                textPanel.transform.localPosition = new Vector3(x, h, 0);
                // Measures the gap from the text's right end plus two paddings to world x =
                // ScreenWidth/2. If the gap is zero or negative, the border, still carrying the
                // panel, shifts left by that amount.
                var textOffset = (ScreenWidth / 2) - (textPanel.transform.position.x + txt.preferredWidth / 2 + 2 * padding);
                if (textOffset <= 0)
                {
                    borderDiamond.transform.localPosition += new Vector3(textOffset, 0, 0);
                }
            }

            var txtSc = UTextCreate.CreateUiTextGO(diamond.gameObject, "ScoreText");
            txtSc.color = ColorUtils.HexToColor("1C334B", "");
            txtSc.alignment = TextAnchor.LowerRight;
            txtSc.TextContainerSize = size;
            txtSc.FontSize(40);
            txtSc.text = "+" + score;
            txtSc.transf.localPosition = new Vector3(-11.1f * size.x / 100f, -11.2f * size.y / 100f, -0.05f);

            borderDiamond.transform.eulerAngles = new Vector3(0, 0, -27.5f);

            if (textPanel != null)
            {
                // This must come before the border shrinks below. SetParent keeps the panel's
                // world placement, so it no longer scales with the border's entry and exit tweens.
                textPanel.transform.SetParent(pTrfm);
            }
            borderDiamond.transform.localScale = nearZeroVector;
            // Timeline: the border bounces in over 0–0.3 s, firing onCreate when there is no
            // panel, and the panel slides in over 0.15–0.45 s, firing onCreate otherwise. The
            // sparkle ends a shrink with the bonus sound at 0.8 s, then grows to 2, shrinks, and
            // turns for 8 s.
            var seq = DOTween.Sequence();
            seq.Append(borderDiamond.transform.DOScale(Vector3.one, 0.3f).SetEase(Ease.OutBounce).
                OnComplete(() =>
                {
                    if (textPanel == null)
                    {
                        onCreate?.Invoke();
                    }
                }));
            if (textPanel != null)
            {
                var move = textPanel.transform.localPosition;
                // The panel starts one screen width back along the slide direction, up and left of
                // its target, and moves back to it.
                textPanel.transform.localPosition -= _dir * ScreenWidth;
                seq.Insert(0.15f, textPanel.transform.DOLocalMove(move, 0.3f).SetEase(Ease.OutSine).
                OnComplete(() =>
                {
                    onCreate?.Invoke();
                }));
            }
            seq.Insert(0.4f, diamondBlink.transform.DOScale(nearZeroVector, 0.4f).OnComplete(() =>
            {
                soundControl.PlayNewAudioOnce(soundControl.bonusEarned);
            }));
            seq.Insert(0.8f, diamondBlink.transform.DOScale(2f, 0.35f).SetEase(Ease.OutSine).
                OnComplete(() =>
                {
                    diamondBlink.transform.DOScale(nearZeroVector, 0.35f);
                }));
            seq.Insert(0.8f, diamondBlink.transform.DORotate(new Vector3(0, 0, 180f), 8f, RotateMode.Fast));
        }

        public static void AddScore(int itemScore, bool isFlyShow = false, Vector3 pos = default(Vector3))
        {
            var position = pos;

            Scores.currLangScores.CurrentLangTotalAdditionalScore += itemScore;
            TaskScripts.Common.DiamondScorePanel.Instance.AddAdditionalScore(itemScore);

            if (isFlyShow)
            {
                // Only positive values get an explicit plus; negatives already print with a minus,
                // and zero shows as 0.
                ScoreFly.Show(objectsTrf, (itemScore > 0 ? "+" : "") + itemScore, position, height: -1f, Color.yellow);
            }
        }

        /// <summary>
        /// Scales the base 100×100 size by the badge transform's x scale. It leaves out the border
        /// width and the border's own animated scale.
        /// </summary>
        public Vector2 Size { get { return size * borderDiamond.transform.parent.localScale.x; } }

        public void AddScoreAndHide (System.Action callback = null)
        {
            if (score > 0)
            {
                AddScore(score, true, diamond.transform.position);
                score = 0;
            }
            Hide(callback);
        }

        void Hide (System.Action callback = null)
        {
            var seq = DOTween.Sequence();
            if (textPanel != null)
            {
                // The exit target is one screen width forward from the starting position. The
                // panel first backs off three paddings, then flies out.
                var pos = textPanel.transform.localPosition + _dir * ScreenWidth;
                seq.Append(textPanel.transform.DOLocalMove(textPanel.transform.localPosition - _dir * 3f * padding, 0.17f).SetEase(Ease.OutSine).
                    OnComplete(() =>
                    {
                        textPanel.transform.DOLocalMove(pos, 0.3f).SetEase(Ease.OutSine);
                    }));
            }

            seq.Insert(textPanel != null ? 0.15f : 0f, borderDiamond.transform.DOScale(nearZeroVector, 0.3f).SetEase(Ease.OutSine));


            // The panel's fly-out runs outside the sequence. The callback can therefore fire at
            // 0.45 s, while that move, running 0.17–0.47 s, is still going.
            seq.OnComplete(() =>
            {
                callback?.Invoke();
            });
        }
    }
}
