// Stand-in for Unity's UnityEngine.Gradient, GradientColorKey and GradientAlphaKey (no engine here): real
// key interpolation.
using System;

namespace UnityEngine
{
    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        GradientColorKey[] colors = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] alphas = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            colors = (GradientColorKey[])colorKeys.Clone();
            alphas = (GradientAlphaKey[])alphaKeys.Clone();
            Array.Sort(colors, (a, b) => a.time.CompareTo(b.time));
            Array.Sort(alphas, (a, b) => a.time.CompareTo(b.time));
        }

        public Color Evaluate(float time)
        {
            Color c = Color.white;
            float a = 1f;
            if (colors.Length > 0)
            {
                int i = Segment(colors.Length, k => colors[k].time, time, out float f);
                c = Color.Lerp(colors[i].color, colors[Math.Min(i + 1, colors.Length - 1)].color, f);
            }
            if (alphas.Length > 0)
            {
                int i = Segment(alphas.Length, k => alphas[k].time, time, out float f);
                a = Mathf.Lerp(alphas[i].alpha, alphas[Math.Min(i + 1, alphas.Length - 1)].alpha, f);
            }
            c.a = a;
            return c;
        }

        // The key at or before time, and how far toward the next one.
        static int Segment(int count, Func<int, float> timeOf, float time, out float f)
        {
            f = 0f;
            if (time <= timeOf(0)) return 0;
            for (int i = 0; i < count - 1; i++)
            {
                float t0 = timeOf(i), t1 = timeOf(i + 1);
                if (time <= t1)
                {
                    f = t1 > t0 ? (time - t0) / (t1 - t0) : 1f;
                    return i;
                }
            }
            return count - 1;
        }
    }
}
