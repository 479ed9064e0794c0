// Stand-in for DOTween's DG.Tweening.DOTween static class and its tween manager: keeps the playing tweens
// and advances them once a frame from UnityEngine.EngineLoop.OnFrame by Time.deltaTime.
using System;
using System.Collections.Generic;
using DG.Tweening.Core;
using UnityEngine;

namespace DG.Tweening
{
    public static class DOTween
    {
        public static Tweener To(DOGetter<float> getter, DOSetter<float> setter, float endValue, float duration)
            => new ValueTweener<float>(getter, setter, s => endValue, duration, Lerps.Float);

        public static Tweener To(DOGetter<Vector2> getter, DOSetter<Vector2> setter, Vector2 endValue, float duration)
            => new ValueTweener<Vector2>(getter, setter, s => endValue, duration, Lerps.Vec2);

        public static Tweener To(DOGetter<Color> getter, DOSetter<Color> setter, Color endValue, float duration)
            => new ValueTweener<Color>(getter, setter, s => endValue, duration, Lerps.Col);

        public static Sequence Sequence() => new Sequence();

        public static bool IsTweening(object targetOrId, bool alsoCheckIfIsPlaying = false)
        {
            foreach (Tween t in TweenManager.Matching(targetOrId))
                if (!alsoCheckIfIsPlaying || t.playing) return true;
            return false;
        }

        /// <summary>
        /// Tweens are matched only by their target, because this stub has no tween ids. DOTween
        /// also matches a tween whose id, set with SetId, equals the argument.
        /// </summary>
        public static int Kill(object targetOrId, bool complete = false)
        {
            int n = 0;
            foreach (Tween t in TweenManager.Matching(targetOrId)) { t.Kill(complete); n++; }
            return n;
        }

        /// <summary>
        /// withCallbacks is ignored here. In DOTween it decides whether the inner callbacks of a
        /// completed sequence fire. Tweens that loop forever are skipped and not counted.
        /// </summary>
        public static int Complete(object targetOrId, bool withCallbacks = false)
        {
            int n = 0;
            foreach (Tween t in TweenManager.Matching(targetOrId))
                if (t.loops >= 0) { t.DoComplete(); n++; }
            return n;
        }
    }

    internal static class TweenManager
    {
        static readonly List<Tween> running = new List<Tween>();
        static bool hooked;

        internal static void Add(Tween t)
        {
            if (!hooked) { hooked = true; EngineLoop.OnFrame += Update; EngineLoop.OnReset += Clear; }
            running.Add(t);
        }

        internal static void Remove(Tween t) => running.Remove(t);

        // EngineLoop.Reset: every tween is dropped without its callbacks.
        static void Clear()
        {
            foreach (Tween t in running.ToArray()) t.KillQuietly();
            running.Clear();
        }

        // Active top-level tweens whose target is the given object (a snapshot, safe to kill while walking it).
        internal static List<Tween> Matching(object target)
        {
            var list = new List<Tween>();
            if (target == null) return list;
            foreach (Tween t in running)
                if (t.active && t.target != null && (ReferenceEquals(t.target, target) || t.target.Equals(target)))
                    list.Add(t);
            return list;
        }

        static void Update()
        {
            float dt = Time.deltaTime;
            Tween[] now = running.ToArray();
            foreach (Tween t in now)
            {
                if (!t.active || t.owner != null) continue;
                try { t.Advance(dt); }
                catch (Exception e)
                {
                    // like DOTween's safe mode: a tween whose target or callback fails is dropped, the loop goes on
                    t.KillQuietly();
                    Debug.LogWarning("DOTween: a tween was killed after an error: " + e);
                }
            }
        }
    }

    internal static class Lerps
    {
        internal static float Float(float a, float b, float t) => a + (b - a) * t;
        internal static Vector2 Vec2(Vector2 a, Vector2 b, float t) => new Vector2(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t);
        internal static Vector3 Vec3(Vector3 a, Vector3 b, float t)
            => new Vector3(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t);
        internal static Color Col(Color a, Color b, float t)
            => new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        internal static float Round(float v) => MathF.Round(v);
        internal static Vector3 Round(Vector3 v) => new Vector3(MathF.Round(v.x), MathF.Round(v.y), MathF.Round(v.z));
    }
}
