// Stand-in for UnityEngine.Transform (engine not available here): local pose stored, world pose computed through cached TRS matrices.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        internal Vector3 _lp;
        internal Quaternion _lr = Quaternion.identity;
        internal Vector3 _ls = Vector3.one;
        internal Transform _parent;
        internal List<Transform> _children = new List<Transform>();
        // World cache: valid while !_dirty; a dirty transform has only dirty descendants.
        bool _dirty = true, _invDirty = true;
        Matrix4x4 _l2w, _w2l;
        Quaternion _wr;

        public bool hasChanged { get; set; }
        internal void ResetCache() { _dirty = true; _invDirty = true; }

        void Invalidate()
        {
            hasChanged = true;
            if (_dirty) return;
            _dirty = true; _invDirty = true;
            var ch = _children;
            for (int i = 0; i < ch.Count; i++) ch[i].Invalidate();
        }
        void Refresh()
        {
            if (!_dirty) return;
            var local = Matrix4x4.TRS(_lp, _lr, _ls);
            if (_parent == null) { _l2w = local; _wr = _lr; }
            else
            {
                _parent.Refresh();
                _l2w = MulAffine(ref _parent._l2w, ref local);
                _wr = _parent._wr * _lr;
            }
            _dirty = false; _invDirty = true;
        }

        public Matrix4x4 localToWorldMatrix { get { Refresh(); return _l2w; } }
        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                Refresh();
                if (_invDirty) { _w2l = InverseAffine(ref _l2w); _invDirty = false; }
                return _w2l;
            }
        }

        public Vector3 localPosition { get { return _lp; } set { _lp = value; Invalidate(); } }
        public Quaternion localRotation { get { return _lr; } set { _lr = Norm(value); Invalidate(); } }
        public Vector3 localScale { get { return _ls; } set { _ls = value; Invalidate(); } }
        /// <summary>
        /// Read-only here, unlike Unity, where setting localEulerAngles (and eulerAngles below)
        /// rotates the transform.
        /// </summary>
        public Vector3 localEulerAngles { get { return _lr.eulerAngles; } }

        public Vector3 position
        {
            get { Refresh(); return new Vector3(_l2w.m03, _l2w.m13, _l2w.m23); }
            set { _lp = _parent == null ? value : _parent.InverseTransformPoint(value); Invalidate(); }
        }
        public Quaternion rotation
        {
            get { Refresh(); return _wr; }
            set { _lr = Norm(_parent == null ? value : Quaternion.Inverse(_parent.rotation) * value); Invalidate(); }
        }
        public Vector3 eulerAngles { get { return rotation.eulerAngles; } }
        public Vector3 lossyScale
        {
            get
            {
                Refresh();
                var inv = Quaternion.Inverse(_wr);
                return new Vector3((inv * _l2w.MultiplyVector(Vector3.right)).x,
                                   (inv * _l2w.MultiplyVector(Vector3.up)).y,
                                   (inv * _l2w.MultiplyVector(Vector3.forward)).z);
            }
        }

        /// <summary>
        /// Only forward and right are offered, both read-only; Unity also has up and lets scripts
        /// set all three.
        /// </summary>
        public Vector3 forward { get { return rotation * Vector3.forward; } }
        public Vector3 right { get { return rotation * Vector3.right; } }

        // Affine (last row 0 0 0 1) product and inverse, written out for speed.
        static Matrix4x4 MulAffine(ref Matrix4x4 a, ref Matrix4x4 b)
        {
            Matrix4x4 r;
            r.m00 = a.m00 * b.m00 + a.m01 * b.m10 + a.m02 * b.m20; r.m01 = a.m00 * b.m01 + a.m01 * b.m11 + a.m02 * b.m21;
            r.m02 = a.m00 * b.m02 + a.m01 * b.m12 + a.m02 * b.m22; r.m03 = a.m00 * b.m03 + a.m01 * b.m13 + a.m02 * b.m23 + a.m03;
            r.m10 = a.m10 * b.m00 + a.m11 * b.m10 + a.m12 * b.m20; r.m11 = a.m10 * b.m01 + a.m11 * b.m11 + a.m12 * b.m21;
            r.m12 = a.m10 * b.m02 + a.m11 * b.m12 + a.m12 * b.m22; r.m13 = a.m10 * b.m03 + a.m11 * b.m13 + a.m12 * b.m23 + a.m13;
            r.m20 = a.m20 * b.m00 + a.m21 * b.m10 + a.m22 * b.m20; r.m21 = a.m20 * b.m01 + a.m21 * b.m11 + a.m22 * b.m21;
            r.m22 = a.m20 * b.m02 + a.m21 * b.m12 + a.m22 * b.m22; r.m23 = a.m20 * b.m03 + a.m21 * b.m13 + a.m22 * b.m23 + a.m23;
            r.m30 = 0f; r.m31 = 0f; r.m32 = 0f; r.m33 = 1f;
            return r;
        }
        static Matrix4x4 InverseAffine(ref Matrix4x4 m)
        {
            float c00 = m.m11 * m.m22 - m.m12 * m.m21, c01 = m.m02 * m.m21 - m.m01 * m.m22, c02 = m.m01 * m.m12 - m.m02 * m.m11;
            float c10 = m.m12 * m.m20 - m.m10 * m.m22, c11 = m.m00 * m.m22 - m.m02 * m.m20, c12 = m.m02 * m.m10 - m.m00 * m.m12;
            float c20 = m.m10 * m.m21 - m.m11 * m.m20, c21 = m.m01 * m.m20 - m.m00 * m.m21, c22 = m.m00 * m.m11 - m.m01 * m.m10;
            float det = m.m00 * c00 + m.m01 * c10 + m.m02 * c20;
            Matrix4x4 r;
            if (Math.Abs(det) < 1e-30f) { r = Matrix4x4.zero; return r; }
            float k = 1f / det;
            r.m00 = c00 * k; r.m01 = c01 * k; r.m02 = c02 * k;
            r.m10 = c10 * k; r.m11 = c11 * k; r.m12 = c12 * k;
            r.m20 = c20 * k; r.m21 = c21 * k; r.m22 = c22 * k;
            r.m03 = -(r.m00 * m.m03 + r.m01 * m.m13 + r.m02 * m.m23);
            r.m13 = -(r.m10 * m.m03 + r.m11 * m.m13 + r.m12 * m.m23);
            r.m23 = -(r.m20 * m.m03 + r.m21 * m.m13 + r.m22 * m.m23);
            r.m30 = 0f; r.m31 = 0f; r.m32 = 0f; r.m33 = 1f;
            return r;
        }

        static Quaternion Norm(Quaternion q)
        {
            float m = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
            if (m < 1e-12f) return Quaternion.identity;
            if (Math.Abs(m - 1f) < 1e-5f) return q;
            float s = 1f / (float)Math.Sqrt(m);
            return new Quaternion(q.x * s, q.y * s, q.z * s, q.w * s);
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.rotation = rotation;
            this.position = position;
        }

        // ---- hierarchy ----
        public Transform parent { get { return _parent; } }
        public void SetParent(Transform p) { SetParent(p, true); }
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == _parent) return;
            if (p != null && p.IsChildOf(this)) { Debug.LogError("SetParent: cannot parent a transform to its own child."); return; }
            Vector3 wp = default(Vector3), ws = default(Vector3); Quaternion wr = default(Quaternion);
            if (worldPositionStays) { wp = position; wr = rotation; ws = lossyScale; }
            if (_parent != null) _parent._children.Remove(this);
            _parent = p;
            if (p != null) p._children.Add(this);
            _dirty = false; Invalidate();
            if (worldPositionStays)
            {
                rotation = wr; position = wp;
                if (p == null) _ls = ws;
                else
                {
                    var ps = p.lossyScale;
                    _ls = new Vector3(ps.x != 0 ? ws.x / ps.x : 0, ps.y != 0 ? ws.y / ps.y : 0, ps.z != 0 ? ws.z / ps.z : 0);
                }
                Invalidate();
            }
            if (_go != null) Host.RefreshActive(_go);
        }
        public Transform root { get { var t = this; while (t._parent != null) t = t._parent; return t; } }
        public bool IsChildOf(Transform p)
        {
            if ((object)p == null) return false;
            for (var t = this; t != null; t = t._parent) if ((object)t == (object)p) return true;
            return false;
        }
        public Transform Find(string n)
        {
            if (n == null) return null;
            var t = this;
            foreach (var part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform hit = null;
                if (part == "..") hit = t._parent;
                else foreach (var c in t._children) if (c._go.name == part) { hit = c; break; }
                if (hit == null) return null;
                t = hit;
            }
            return t;
        }

        // ---- space conversion ----
        public Vector3 TransformPoint(Vector3 p) { Refresh(); return _l2w.MultiplyPoint3x4(p); }
        public Vector3 TransformPoint(float x, float y, float z) { return TransformPoint(new Vector3(x, y, z)); }
        public Vector3 TransformDirection(Vector3 d) { return rotation * d; }
        public Vector3 InverseTransformPoint(Vector3 p) { return worldToLocalMatrix.MultiplyPoint3x4(p); }
    }
}
