// Stand-in for DOTween's DG.Tweening.ShortcutExtensions: the DO* methods on Transform, Material and
// SpriteRenderer, and DOKill/DOComplete/DOPause/DOPlay on any component (by target).
using System;
using DG.Tweening.Core;
using UnityEngine;

namespace DG.Tweening
{
    public static class ShortcutExtensions
    {
        // ---- by target ----
        public static int DOKill(this Component target, bool complete = false) => DOTween.Kill(target, complete);

        /// <summary>
        /// withCallbacks is ignored here, as in DOTween.Complete in this stub. In DOTween it
        /// decides whether the inner callbacks of sequences fire.
        /// </summary>
        public static int DOComplete(this Component target, bool withCallbacks = false) => DOTween.Complete(target, withCallbacks);

        public static int DOPause(this Component target)
        {
            int n = 0;
            foreach (Tween t in TweenManager.Matching(target)) if (t.playing) { t.playing = false; n++; }
            return n;
        }

        public static int DOPlay(this Component target)
        {
            int n = 0;
            foreach (Tween t in TweenManager.Matching(target)) if (!t.playing && !t.completed) { t.playing = true; n++; }
            return n;
        }

        // ---- Transform: move ----
        public static Tweener DOMove(this Transform target, Vector3 endValue, float duration, bool snapping = false)
            => Vec3(target, () => target.position, v => target.position = v, s => endValue, duration, snapping);

        public static Tweener DOMoveX(this Transform target, float endValue, float duration, bool snapping = false)
            => Axis(target, () => target.position.x, x => { Vector3 p = target.position; p.x = x; target.position = p; }, endValue, duration, snapping);

        public static Tweener DOMoveY(this Transform target, float endValue, float duration, bool snapping = false)
            => Axis(target, () => target.position.y, y => { Vector3 p = target.position; p.y = y; target.position = p; }, endValue, duration, snapping);

        public static Tweener DOLocalMove(this Transform target, Vector3 endValue, float duration, bool snapping = false)
            => Vec3(target, () => target.localPosition, v => target.localPosition = v, s => endValue, duration, snapping);

        public static Tweener DOLocalMoveX(this Transform target, float endValue, float duration, bool snapping = false)
            => Axis(target, () => target.localPosition.x, x => { Vector3 p = target.localPosition; p.x = x; target.localPosition = p; }, endValue, duration, snapping);

        public static Tweener DOLocalMoveY(this Transform target, float endValue, float duration, bool snapping = false)
            => Axis(target, () => target.localPosition.y, y => { Vector3 p = target.localPosition; p.y = y; target.localPosition = p; }, endValue, duration, snapping);

        // ---- Transform: scale ----
        public static Tweener DOScale(this Transform target, Vector3 endValue, float duration)
            => Vec3(target, () => target.localScale, v => target.localScale = v, s => endValue, duration, false);

        public static Tweener DOScale(this Transform target, float endValue, float duration)
            => DOScale(target, new Vector3(endValue, endValue, endValue), duration);

        public static Tweener DOScaleX(this Transform target, float endValue, float duration)
            => Axis(target, () => target.localScale.x, x => { Vector3 s = target.localScale; s.x = x; target.localScale = s; }, endValue, duration, false);

        public static Tweener DOScaleY(this Transform target, float endValue, float duration)
            => Axis(target, () => target.localScale.y, y => { Vector3 s = target.localScale; s.y = y; target.localScale = s; }, endValue, duration, false);

        // ---- Transform: rotate (Euler angles, each axis the short way) ----
        public static Tweener DORotate(this Transform target, Vector3 endValue, float duration, RotateMode mode = RotateMode.Fast)
            => Vec3(target, () => target.eulerAngles, v => target.eulerAngles = v, s => ShortWay(s, endValue), duration, false);

        public static Tweener DOLocalRotate(this Transform target, Vector3 endValue, float duration, RotateMode mode = RotateMode.Fast)
            => Vec3(target, () => target.localEulerAngles, v => target.localEulerAngles = v, s => ShortWay(s, endValue), duration, false);

        // ---- Transform: shake and punch (end back at the start value) ----
        public static Tweener DOShakePosition(this Transform target, float duration, float strength = 1f, int vibrato = 10)
            => Offset(target, () => target.localPosition, v => target.localPosition = v,
                Shake(new Vector3(strength, strength, strength), duration, vibrato, true), duration);

        public static Tweener DOShakeRotation(this Transform target, float duration, float strength = 90f, int vibrato = 10,
            float randomness = 90f, bool fadeOut = true)
            => DOShakeRotation(target, duration, new Vector3(strength, strength, strength), vibrato, randomness, fadeOut);

        /// <summary>
        /// randomness is ignored. Each point of the shake is an independent random offset within
        /// strength on each axis, while DOTween uses randomness to vary the direction of the shake.
        /// </summary>
        public static Tweener DOShakeRotation(this Transform target, float duration, Vector3 strength, int vibrato = 10,
            float randomness = 90f, bool fadeOut = true)
            => Offset(target, () => target.localEulerAngles, v => target.localEulerAngles = v,
                Shake(strength, duration, vibrato, fadeOut), duration);

        /// <summary>
        /// randomness is ignored here as well, unlike in DOTween, which uses it to vary the shake
        /// direction.
        /// </summary>
        public static Tweener DOShakeScale(this Transform target, float duration, float strength = 1f, int vibrato = 10,
            float randomness = 90f, bool fadeOut = true)
            => Offset(target, () => target.localScale, v => target.localScale = v,
                Shake(new Vector3(strength, strength, strength), duration, vibrato, fadeOut), duration);

        public static Tweener DOPunchScale(this Transform target, Vector3 punch, float duration, int vibrato = 10, float elasticity = 1f)
            => Offset(target, () => target.localScale, v => target.localScale = v, Punch(punch, vibrato, elasticity), duration);

        public static Tweener DOPunchRotation(this Transform target, Vector3 punch, float duration, int vibrato = 10, float elasticity = 1f)
            => Offset(target, () => target.localEulerAngles, v => target.localEulerAngles = v, Punch(punch, vibrato, elasticity), duration);

        // ---- colour ----
        public static Tweener DOFade(this Material target, float endValue, float duration)
            => Axis(target, () => target.color.a, a => { Color c = target.color; c.a = a; target.color = c; }, endValue, duration, false);

        public static Tweener DOFade(this SpriteRenderer target, float endValue, float duration)
            => Axis(target, () => target.color.a, a => { Color c = target.color; c.a = a; target.color = c; }, endValue, duration, false);

        // ---- helpers ----
        static Tweener Vec3(object target, DOGetter<Vector3> get, DOSetter<Vector3> set, Func<Vector3, Vector3> end, float duration, bool snapping)
        {
            var t = new ValueTweener<Vector3>(get, set, end, duration, Lerps.Vec3, snapping ? Lerps.Round : (Func<Vector3, Vector3>)null);
            t.target = target;
            return t;
        }

        static Tweener Axis(object target, DOGetter<float> get, DOSetter<float> set, float endValue, float duration, bool snapping)
        {
            var t = new ValueTweener<float>(get, set, s => endValue, duration, Lerps.Float, snapping ? Lerps.Round : (Func<float, float>)null);
            t.target = target;
            return t;
        }

        static Tweener Offset(object target, DOGetter<Vector3> get, DOSetter<Vector3> set, Func<float, Vector3> offset, float duration)
        {
            var t = new OffsetTweener(get, set, offset, duration);
            t.target = target;
            return t;
        }

        static Vector3 ShortWay(Vector3 from, Vector3 to)
            => new Vector3(from.x + Delta(from.x, to.x), from.y + Delta(from.y, to.y), from.z + Delta(from.z, to.z));

        static float Delta(float from, float to)
        {
            float d = (to - from) % 360f;
            if (d > 180f) d -= 360f;
            else if (d < -180f) d += 360f;
            return d;
        }

        static readonly System.Random rnd = new System.Random();

        // Random points (vibrato per second) joined by straight lines, zero at both ends, fading out if asked.
        static Func<float, Vector3> Shake(Vector3 strength, float duration, int vibrato, bool fadeOut)
        {
            int n = Math.Max(2, (int)Math.Round(vibrato * duration));
            var pts = new Vector3[n + 1];
            for (int i = 1; i < n; i++)
            {
                float k = fadeOut ? 1f - (float)i / n : 1f;
                pts[i] = new Vector3(strength.x * k * R(), strength.y * k * R(), strength.z * k * R());
            }
            return f =>
            {
                float x = f * n;
                int i = Math.Min((int)x, n - 1);
                return Lerps.Vec3(pts[i], pts[i + 1], x - i);
            };
        }

        static float R() => (float)(rnd.NextDouble() * 2.0 - 1.0);

        // A dying swing around the start: out by punch, back by punch * elasticity, vibrato swings.
        static Func<float, Vector3> Punch(Vector3 punch, int vibrato, float elasticity)
        {
            int swings = Math.Max(1, vibrato);
            return f =>
            {
                float s = MathF.Sin(f * MathF.PI * swings);
                float k = (1f - f) * (s < 0f ? s * Math.Clamp(elasticity, 0f, 1f) : s);
                return new Vector3(punch.x * k, punch.y * k, punch.z * k);
            };
        }
    }
}
