// Stand-in for DOTween's DG.Tweening.Core: the getter/setter delegates of DOTween.To, and the value tweener
// (reads the start value when it starts, writes eased values, ends on the exact end value).
using System;

namespace DG.Tweening.Core
{
    public delegate T DOGetter<out T>();
    public delegate void DOSetter<in T>(T pNewValue);

    internal sealed class ValueTweener<T> : Tweener
    {
        readonly DOGetter<T> getter;
        readonly DOSetter<T> setter;
        readonly Func<T, T> endFromStart;        // end value, given the start value
        readonly Func<T, T, float, T> lerp;      // unclamped
        readonly Func<T, T> snap;                // optional rounding
        T start, end;

        internal ValueTweener(DOGetter<T> getter, DOSetter<T> setter, Func<T, T> endFromStart, float duration,
            Func<T, T, float, T> lerp, Func<T, T> snap = null) : base(duration)
        {
            this.getter = getter;
            this.setter = setter;
            this.endFromStart = endFromStart;
            this.lerp = lerp;
            this.snap = snap;
        }

        internal override void Startup()
        {
            start = getter();
            end = endFromStart(start);
        }

        internal override void Render(float eased, int loop)
        {
            T v;
            if (loop == 0 && eased >= 1f) v = end;
            else if (loop == 0 && eased <= 0f) v = start;
            else v = lerp(start, end, loop + eased);
            if (snap != null) v = snap(v);
            setter(v);
        }
    }

    // Shakes and punches: start value plus an offset that is zero at both ends.
    internal sealed class OffsetTweener : Tweener
    {
        readonly DOGetter<UnityEngine.Vector3> getter;
        readonly DOSetter<UnityEngine.Vector3> setter;
        readonly Func<float, UnityEngine.Vector3> offset;
        UnityEngine.Vector3 start;

        internal OffsetTweener(DOGetter<UnityEngine.Vector3> getter, DOSetter<UnityEngine.Vector3> setter,
            Func<float, UnityEngine.Vector3> offset, float duration) : base(duration)
        {
            this.getter = getter;
            this.setter = setter;
            this.offset = offset;
            ease = Ease.Linear;
        }

        internal override void Startup() { start = getter(); }

        internal override void Render(float eased, int loop)
        {
            if (eased <= 0f || eased >= 1f) { setter(start); return; }
            UnityEngine.Vector3 o = offset(eased);
            setter(new UnityEngine.Vector3(start.x + o.x, start.y + o.y, start.z + o.z));
        }
    }
}
