// Stand-in for DOTween's DG.Tweening.Tween / Tweener: a timed change driven by the frame loop
// (game time), with delay, loops, ease, callbacks, pause/play, complete and kill.
namespace DG.Tweening
{
    public abstract class Tween
    {
        internal object target;
        internal float duration;          // one loop, seconds
        internal float delay;
        internal int loops = 1;           // -1: forever
        internal LoopType loopType = LoopType.Restart;
        internal Ease ease;
        internal float? overshoot;
        internal bool active = true;      // false once killed
        internal bool playing = true;
        internal bool started;            // start values taken
        internal bool completed;
        internal Sequence owner;          // set when the tween is a part of a sequence
        internal float delayElapsed;
        internal float position;          // time since the delay ended
        internal TweenCallback onComplete, onKill;

        internal Tween(float duration)
        {
            this.duration = duration < 0f ? 0f : duration;
            TweenManager.Add(this);
        }

        // Length after the delay (all loops); infinite when looping forever.
        internal float Length => loops < 0 ? float.PositiveInfinity : duration * loops;

        internal abstract void Startup();
        // eased: 0..1 progress inside the loop (already reversed for yoyo), loop: the loop index.
        internal abstract void Render(float eased, int loop);

        internal bool TargetGone => target is UnityEngine.Object o && o == null;

        void EnsureStarted()
        {
            if (started) return;
            started = true;
            Startup();
        }

        internal void RenderAt(float pos)
        {
            int loop;
            float frac;
            int count = loops < 0 ? int.MaxValue : loops;
            if (duration <= 0f || pos >= Length)
            {
                loop = loops < 0 ? 0 : count - 1;
                frac = 1f;
            }
            else
            {
                loop = (int)(pos / duration);
                if (loop >= count) loop = count - 1;
                frac = (pos - loop * duration) / duration;
                if (frac > 1f) frac = 1f;
            }
            if (loopType == LoopType.Yoyo && (loop & 1) == 1) frac = 1f - frac;
            Render(EaseCurves.Evaluate(ease, frac, EaseCurves.Overshoot(overshoot)), loopType == LoopType.Incremental ? loop : 0);
        }

        // One frame for a tween that runs on its own.
        internal void Advance(float dt)
        {
            if (!active || !playing || completed) return;
            if (TargetGone) { KillQuietly(); return; }
            if (delayElapsed < delay)
            {
                delayElapsed += dt;
                if (delayElapsed < delay) return;
                dt = delayElapsed - delay;
                delayElapsed = delay;
            }
            EnsureStarted();
            position += dt;
            RenderAt(position);
            if (position >= Length) Finish();
        }

        // Called by the owning sequence: local = time since the tween's place on the sequence's timeline.
        internal void GotoInSequence(float local)
        {
            if (!active) return;
            if (TargetGone) { active = false; return; }
            float p = local - delay;
            if (p < 0f)
            {
                if (started) { completed = false; RenderAt(0f); }
                return;
            }
            EnsureStarted();
            if (p >= Length)
            {
                RenderAt(Length);
                if (!completed) { completed = true; onComplete?.Invoke(); }
            }
            else
            {
                completed = false;
                RenderAt(p);
            }
        }

        void Finish()
        {
            completed = true;
            playing = false;
            onComplete?.Invoke();
            if (owner == null) Kill(false);
        }

        internal void DoComplete()
        {
            if (!active || completed || loops < 0 || owner != null) return;
            delayElapsed = delay;
            EnsureStarted();
            position = Length;
            RenderAt(position);
            Finish();
        }

        internal virtual void Kill(bool complete)
        {
            if (!active) return;
            if (complete) DoComplete();
            if (!active) return;
            active = false;
            playing = false;
            TweenManager.Remove(this);
            onKill?.Invoke();
        }

        internal void KillQuietly()
        {
            active = false;
            playing = false;
            TweenManager.Remove(this);
        }
    }

    public abstract class Tweener : Tween
    {
        internal Tweener(float duration) : base(duration) { ease = Ease.OutQuad; }
    }
}
