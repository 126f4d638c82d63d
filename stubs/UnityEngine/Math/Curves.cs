// Stand-in for UnityEngine's AnimationCurve, Keyframe, Gradient, GradientColorKey, GradientAlphaKey and GradientMode
// (engine not available here): curves evaluate as cubic Hermite splines between keys (clamped outside),
// AddKey(time, value) gives smooth automatic tangents; gradients blend (or step) their colour and alpha keys.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Keyframe
    {
        float m_Time, m_Value, m_InTangent, m_OutTangent;
        internal bool auto;

        public Keyframe(float time, float value) { m_Time = time; m_Value = value; m_InTangent = 0f; m_OutTangent = 0f; auto = false; }
        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            m_Time = time; m_Value = value; m_InTangent = inTangent; m_OutTangent = outTangent; auto = false;
        }

        public float time { get => m_Time; set => m_Time = value; }
        public float value { get => m_Value; set => m_Value = value; }
        public float inTangent { get => m_InTangent; set => m_InTangent = value; }
        public float outTangent { get => m_OutTangent; set => m_OutTangent = value; }
    }

    public class AnimationCurve
    {
        readonly List<Keyframe> m_Keys = new List<Keyframe>();

        public AnimationCurve() { }
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }

        public Keyframe[] keys
        {
            get => m_Keys.ToArray();
            set
            {
                m_Keys.Clear();
                if (value != null) m_Keys.AddRange(value);
                m_Keys.Sort((a, b) => a.time.CompareTo(b.time));
            }
        }
        public int length => m_Keys.Count;
        public Keyframe this[int index] => m_Keys[index];

        public int AddKey(float time, float value)
        {
            var k = new Keyframe(time, value) { auto = true };
            int i = AddKey(k);
            if (i >= 0) SmoothAutoTangents();
            return i;
        }

        public int AddKey(Keyframe key)
        {
            int i = 0;
            while (i < m_Keys.Count && m_Keys[i].time < key.time) i++;
            if (i < m_Keys.Count && m_Keys[i].time == key.time) return -1;
            m_Keys.Insert(i, key);
            return i;
        }

        // Automatic tangents: the mean of the neighbouring slopes, flattened at local extremes (no overshoot);
        // end keys take the slope toward their neighbour.
        void SmoothAutoTangents()
        {
            int n = m_Keys.Count;
            for (int i = 0; i < n; i++)
            {
                Keyframe k = m_Keys[i];
                if (!k.auto) continue;
                float t;
                if (n < 2) t = 0f;
                else if (i == 0) t = Slope(m_Keys[0], m_Keys[1]);
                else if (i == n - 1) t = Slope(m_Keys[n - 2], m_Keys[n - 1]);
                else
                {
                    float s0 = Slope(m_Keys[i - 1], k), s1 = Slope(k, m_Keys[i + 1]);
                    t = s0 * s1 <= 0f ? 0f : (s0 + s1) * 0.5f;
                }
                k.inTangent = t; k.outTangent = t;
                m_Keys[i] = k;
            }
        }

        static float Slope(Keyframe a, Keyframe b) => b.time > a.time ? (b.value - a.value) / (b.time - a.time) : 0f;

        public float Evaluate(float time)
        {
            int n = m_Keys.Count;
            if (n == 0) return 0f;
            if (time <= m_Keys[0].time) return m_Keys[0].value;
            if (time >= m_Keys[n - 1].time) return m_Keys[n - 1].value;
            int i = 1;
            while (m_Keys[i].time < time) i++;
            Keyframe a = m_Keys[i - 1], b = m_Keys[i];
            float dt = b.time - a.time;
            if (dt <= 0f || float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
            float s = (time - a.time) / dt, s2 = s * s, s3 = s2 * s;
            return (2f * s3 - 3f * s2 + 1f) * a.value + (s3 - 2f * s2 + s) * dt * a.outTangent
                 + (-2f * s3 + 3f * s2) * b.value + (s3 - s2) * dt * b.inTangent;
        }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
            float t = (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, t), new Keyframe(timeEnd, valueEnd, t, 0f));
        }

        public static AnimationCurve Constant(float timeStart, float timeEnd, float value) => Linear(timeStart, value, timeEnd, value);
    }

    public enum GradientMode { Blend = 0, Fixed = 1 }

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
        GradientColorKey[] m_Color = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] m_Alpha = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientMode mode { get; set; }

        public GradientColorKey[] colorKeys
        {
            get => (GradientColorKey[])m_Color.Clone();
            set { m_Color = (GradientColorKey[])value.Clone(); Array.Sort(m_Color, (a, b) => a.time.CompareTo(b.time)); }
        }

        public GradientAlphaKey[] alphaKeys
        {
            get => (GradientAlphaKey[])m_Alpha.Clone();
            set { m_Alpha = (GradientAlphaKey[])value.Clone(); Array.Sort(m_Alpha, (a, b) => a.time.CompareTo(b.time)); }
        }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        public Color Evaluate(float time)
        {
            Color c = Sample(m_Color.Length, i => m_Color[i].time, i => (Vector4)m_Color[i].color, time, Color.white);
            Vector4 a = Sample(m_Alpha.Length, i => m_Alpha[i].time, i => new Vector4(m_Alpha[i].alpha, 0f, 0f, 0f), time, Vector4.one);
            c.a = a.x;
            return c;
        }

        Vector4 Sample(int n, Func<int, float> timeOf, Func<int, Vector4> valueOf, float t, Vector4 empty)
        {
            if (n == 0) return empty;
            t = Mathf.Clamp01(t);
            if (t <= timeOf(0)) return valueOf(0);
            for (int i = 1; i < n; i++)
            {
                if (t > timeOf(i)) continue;
                if (mode == GradientMode.Fixed) return valueOf(i);
                float t0 = timeOf(i - 1), t1 = timeOf(i);
                float f = t1 > t0 ? (t - t0) / (t1 - t0) : 1f;
                return Vector4.Lerp(valueOf(i - 1), valueOf(i), f);
            }
            return valueOf(n - 1);
        }
    }
}
