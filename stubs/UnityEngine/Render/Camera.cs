// Stand-in for UnityEngine's Camera and Light (engine not available here): Camera.main by tag, real perspective
// projection (WorldToScreenPoint, ScreenPointToRay) over Screen's size; Light is a value holder.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Unity's Directional (1) and area light types are absent here.
    /// </summary>
    public enum LightType { Spot = 0, Point = 2 }
    public enum LightShadows { None = 0 }

    public sealed class Camera : Behaviour
    {
        static readonly List<Camera> _all = new List<Camera>();

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        /// <summary>
        /// Width and height always span the whole screen in this stub, with no viewport rect as
        /// Unity's camera has.
        /// </summary>
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        public float aspect => Screen.height > 0 ? (float)Screen.width / Screen.height : 1f;

        static bool Live(Camera c) => c != null && c.enabled && c.gameObject.activeInHierarchy;

        public static Camera main
        {
            get
            {
                foreach (Camera c in _all) if (Live(c) && c.gameObject.tag == "MainCamera") return c;
                return null;
            }
        }

        internal override void OnAttach() { base.OnAttach(); if (!_all.Contains(this)) _all.Add(this); }
        internal override void OnDetach() { _all.Remove(this); base.OnDetach(); }

        float Focal => 1f / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Transform t = transform;
            Vector3 v = Quaternion.Inverse(t.rotation) * (position - t.position);
            float f = Focal, z = v.z;
            float d = Mathf.Abs(z) < 1e-6f ? 1e-6f : z;
            float nx = v.x * f / aspect / d, ny = v.y * f / d;
            return new Vector3((nx + 1f) * 0.5f * pixelWidth, (ny + 1f) * 0.5f * pixelHeight, z);
        }

        public Ray ScreenPointToRay(Vector3 pos)
        {
            Transform t = transform;
            float f = Focal;
            float nx = pos.x / pixelWidth * 2f - 1f, ny = pos.y / pixelHeight * 2f - 1f;
            Vector3 local = new Vector3(nx * aspect / f, ny / f, 1f);
            Vector3 dir = (t.rotation * local).normalized;
            return new Ray(t.position + t.rotation * local * nearClipPlane, dir);
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public LightShadows shadows { get; set; } = LightShadows.None;
    }
}
