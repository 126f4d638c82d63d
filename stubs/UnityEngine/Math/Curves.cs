// Stand-in for UnityEngine's AnimationCurve, Gradient, GradientColorKey and GradientAlphaKey (engine not available here):
// value holders for the particle modules, which nothing reads back.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Keys are kept sorted by time, and AddKey here inserts a second key at a time that already
    /// has one, whereas Unity adds nothing there and returns -1.
    /// </summary>
    public class AnimationCurve
    {
        readonly List<Vector2> _keys = new List<Vector2>();

        public int AddKey(float time, float value)
        {
            int i = _keys.FindIndex(k => k.x > time);
            if (i < 0) i = _keys.Count;
            _keys.Insert(i, new Vector2(time, value));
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
        GradientColorKey[] _colorKeys = new GradientColorKey[0];
        GradientAlphaKey[] _alphaKeys = new GradientAlphaKey[0];

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            _colorKeys = (GradientColorKey[])colorKeys.Clone();
            _alphaKeys = (GradientAlphaKey[])alphaKeys.Clone();
        }
    }
}
