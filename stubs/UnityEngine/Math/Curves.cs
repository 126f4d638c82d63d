// Stand-in for UnityEngine's AnimationCurve, Gradient, GradientColorKey and GradientAlphaKey (engine not available here):
// value holders for the particle modules, which nothing reads back.
using System.Collections.Generic;

namespace UnityEngine
{
    public class AnimationCurve
    {
        readonly List<Vector2> m_Keys = new List<Vector2>();

        public int AddKey(float time, float value)
        {
            int i = m_Keys.FindIndex(k => k.x > time);
            if (i < 0) i = m_Keys.Count;
            m_Keys.Insert(i, new Vector2(time, value));
            return i;
        }
    }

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
        GradientColorKey[] m_ColorKeys = new GradientColorKey[0];
        GradientAlphaKey[] m_AlphaKeys = new GradientAlphaKey[0];

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            m_ColorKeys = (GradientColorKey[])colorKeys.Clone();
            m_AlphaKeys = (GradientAlphaKey[])alphaKeys.Clone();
        }
    }
}
