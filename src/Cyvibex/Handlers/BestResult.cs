using System;
using DG.Tweening;
using Cyvibex.Utils;
using UnityEngine;

namespace Cyvibex.Handlers
{
    /// <summary>
    /// A counter plate of a task (a timer or a score) on a rounded background, with an optional line under
    /// it for the best result and an optional diamond beside the counter. The flags say which parts show
    /// and how the counter is drawn.
    /// </summary>
    public class BestResult : CyvibexController
    {
        [Flags]
        public enum Flag
        {
            /// <summary>The counter in its default colour.</summary>
            CounterDefault = 1,
            ShowBestResult = 2,
            ShowCounter = 4,
            /// <summary>The counter in the multiplier colour (yellow), e.g. while a bonus multiplier runs.</summary>
            CounterColorMultiply = 8,
            ShowDiamond = 16
        }

        const float counterHeight = 64f, bestHeight = 32f, width = 240f;
        static readonly Color multiplyColor = new Color(1f, 0.85f, 0.1f, 1f);

        SunSprite back, diamond;
        ISunText counter, best;
        Flag flags;
        Color counterColor = Color.white;
        Tweener countTw;

        /// <summary>A plate under the parent (the app's objects when null) with the counter and best-result texts.</summary>
        public static BestResult Init(string counterText, string bestResultText, Flag flags, Transform parent)
        {
            var go = new GameObject("BestResult");
            go.transform.SetParent(parent != null ? parent : objectsTrf, false);
            var br = go.AddComponent<BestResult>();
            br.back = SunSprite.CreateSpriteFromCollection("Back", go.transform, new Vector2(width, counterHeight), "FrameCollection", "circleR40",
                false, false, 0.5f);
            br.back.transform.localPosition = new Vector3(0f, 0f, 1f);
            br.back.Color = Color.clear;
            br.counter = UTextCreate.CreateUiTextGO(go, "Counter");
            br.counter.Init(new Vector2(width, counterHeight), 48, Color.white, counterText);
            br.best = UTextCreate.CreateUiTextGO(go, "BestResult");
            br.best.Init(new Vector2(width, bestHeight), 24, Color.white, bestResultText);
            br.diamond = SunSprite.CreateSpriteFromTexture("Diamond", go.transform, Vector2.one * counterHeight * 0.7f, "Textures/diamond_100");
            go.AddComponent<BoxCollider>();
            br.Flags = flags;
            return br;
        }

        public Flag Flags
        {
            get { return flags; }
            set { flags = value; Layout(); }
        }

        public string CounterText
        {
            get { return counter.text; }
            set { counter.text = value; Layout(); }
        }

        public string BestResultText
        {
            get { return best.text; }
            set { best.text = value; Layout(); }
        }

        public Color CounterColor
        {
            get { return counterColor; }
            set { counterColor = value; Layout(); }
        }

        public Color BestResultColor
        {
            get { return best.color; }
            set { best.color = value; }
        }

        public Color BackColor
        {
            get { return back.Color; }
            set { back.Color = value; }
        }

        /// <summary>The plate's size: the counter line, and the best-result line when it shows.</summary>
        public Vector2 Size => new Vector2(width, counterHeight + (Has(Flag.ShowBestResult) ? bestHeight : 0f));

        /// <summary>Counts the counter up (or down) from one number to the other over the duration, then calls back.</summary>
        public void IncreaseCounter(int from, int to, float duration, Action callback)
        {
            if (countTw != null) countTw.Kill();
            float value = from;
            CounterText = from.ToString();
            countTw = DOTween.To(() => value, v => { value = v; CounterText = Mathf.RoundToInt(v).ToString(); }, (float)to, duration).SetTarget(this)
                .OnComplete(() =>
                {
                    countTw = null;
                    if (callback != null) callback();
                });
        }

        bool Has(Flag f) { return (flags & f) != 0; }

        void Layout()
        {
            if (counter == null) return;
            bool showCounter = Has(Flag.ShowCounter) || Has(Flag.CounterDefault);
            counter.Visible = showCounter;
            counter.color = Has(Flag.CounterColorMultiply) ? multiplyColor : counterColor;
            best.Visible = Has(Flag.ShowBestResult) && !string.IsNullOrEmpty(best.text);
            var size = Size;
            // The counter on top, the best result under it; the diamond sits left of the counter's text.
            float top = size.y / 2f;
            counter.transf.localPosition = new Vector3(0f, top - counterHeight / 2f, 0f);
            best.transf.localPosition = new Vector3(0f, top - counterHeight - bestHeight / 2f, 0f);
            diamond.gameObject.SetActive(Has(Flag.ShowDiamond) && showCounter);
            diamond.transform.localPosition = new Vector3(-Mathf.Min(counter.preferredWidth, width) / 2f - counterHeight * 0.4f,
                counter.transf.localPosition.y, 0f);
            back.Size = size;
            var box = GetComponent<BoxCollider>();
            if (box != null) box.size = new Vector3(size.x, size.y, 1f);
        }

        void OnDestroy()
        {
            if (countTw != null) countTw.Kill();
        }
    }
}
