// Stand-in for DOTween's DG.Tweening.Sequence: tweens placed on one timeline (Append/Join/Insert/AppendInterval)
// and played as one tween.
using System.Collections.Generic;

namespace DG.Tweening
{
    public sealed class Sequence : Tween
    {
        readonly List<KeyValuePair<float, Tween>> parts = new List<KeyValuePair<float, Tween>>();
        float lastInsertAt;

        internal Sequence() : base(0f) { ease = Ease.Linear; }

        // A sequence takes new parts only before it starts playing (like DOTween); otherwise the tween plays on its own.
        internal bool CanTake(Tween t)
        {
            if (t == null || t == this || !t.active || t.owner != null || t.started) return false;
            if (!active || started)
            {
                UnityEngine.Debug.LogWarning("DOTween: a tween can't be added to a sequence that is playing or killed; it plays on its own");
                return false;
            }
            return true;
        }

        internal void Place(float at, Tween t)
        {
            t.owner = this;
            t.playing = true;
            if (t.loops < 0) t.loops = 1;
            TweenManager.Remove(t);
            parts.Add(new KeyValuePair<float, Tween>(at, t));
            lastInsertAt = at;
            float end = at + t.delay + t.Length;
            if (end > duration) duration = end;
        }

        internal float LastInsertAt => lastInsertAt;

        internal override void Startup() { }

        internal override void Render(float eased, int loop)
        {
            float time = eased >= 1f ? float.PositiveInfinity : eased * duration;   // the end: every part at its end
            for (int i = 0; i < parts.Count; i++)
                parts[i].Value.GotoInSequence(time - parts[i].Key);
        }

        internal override void Kill(bool complete)
        {
            if (!active) return;
            base.Kill(complete);
            for (int i = 0; i < parts.Count; i++)
                parts[i].Value.Kill(false);
        }
    }
}
