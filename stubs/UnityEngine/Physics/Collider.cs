// Stand-in for UnityEngine's Collider family (engine not available here): Collider, BoxCollider, SphereCollider,
// CapsuleCollider. Each registers with Physics while attached and gives its world shape to queries.
namespace UnityEngine
{
    public class Collider : Component, IPhysicsSlot
    {
        int IPhysicsSlot.PhysIndex { get; set; } = -1;
        internal int _physId;
        PhysicMaterial _material;

        internal bool _enabled = true, _isTrigger;
        public bool enabled { get => _enabled; set => _enabled = value; }
        public bool isTrigger { get => _isTrigger; set => _isTrigger = value; }
        public PhysicMaterial sharedMaterial { get => _material; set => _material = value; }

        public Rigidbody attachedRigidbody
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    Rigidbody rb = t.GetComponent<Rigidbody>();
                    if (!ReferenceEquals(rb, null) && rb != null) return rb;
                }
                return null;
            }
        }

        public Bounds bounds
        {
            get
            {
                // The enabled flag is not consulted here, so a disabled collider still reports its
                // world box; Unity gives an empty box for a disabled collider.
                if (!GetShape(out PhysShape s)) return new Bounds(transform.position, Vector3.zero);
                return new Bounds((s.min + s.max) * 0.5f, s.max - s.min);
            }
        }

        // World shape, cached while the transform matrix and the shape parameters stay the same.
        internal PhysShape _shape;
        Matrix4x4 _shapeMatrix;
        bool _shapeValid;
        internal void ShapeChanged() { _shapeValid = false; }

        internal bool GetShape(out PhysShape s)
        {
            if (!UpdateShape()) { s = default(PhysShape); return false; }
            s = _shape;
            return true;
        }

        // Refreshes _shape (world shape) if the transform or the parameters changed.
        internal bool UpdateShape()
        {
            Matrix4x4 m = _go._transform.localToWorldMatrix;
            if (_shapeValid && m.m03 == _shapeMatrix.m03 && m.m13 == _shapeMatrix.m13 && m.m23 == _shapeMatrix.m23
                && SameMatrix(ref m, ref _shapeMatrix)) return true;
            if (!BuildShape(ref m, out _shape)) { _shapeValid = false; return false; }
            _shapeMatrix = m; _shapeValid = true;
            return true;
        }

        internal virtual bool BuildShape(ref Matrix4x4 m, out PhysShape s) { s = default(PhysShape); return false; }

        static bool SameMatrix(ref Matrix4x4 a, ref Matrix4x4 b)
        {
            return a.m03 == b.m03 && a.m13 == b.m13 && a.m23 == b.m23 && a.m00 == b.m00 && a.m10 == b.m10 && a.m20 == b.m20
                && a.m01 == b.m01 && a.m11 == b.m11 && a.m21 == b.m21 && a.m02 == b.m02 && a.m12 == b.m12 && a.m22 == b.m22;
        }

        internal static Vector3 MulPoint(ref Matrix4x4 m, Vector3 p)
            => new Vector3(m.m00 * p.x + m.m01 * p.y + m.m02 * p.z + m.m03, m.m10 * p.x + m.m11 * p.y + m.m12 * p.z + m.m13, m.m20 * p.x + m.m21 * p.y + m.m22 * p.z + m.m23);

        // Unit axes and scales from the matrix columns.
        internal static void Axes(ref Matrix4x4 m, out Vector3 ax, out Vector3 ay, out Vector3 az, out Vector3 scale)
        {
            ax = new Vector3(m.m00, m.m10, m.m20); ay = new Vector3(m.m01, m.m11, m.m21); az = new Vector3(m.m02, m.m12, m.m22);
            float sx = ax.magnitude, sy = ay.magnitude, sz = az.magnitude;
            ax = sx > 1e-9f ? ax / sx : Vector3.right; ay = sy > 1e-9f ? ay / sy : Vector3.up; az = sz > 1e-9f ? az / sz : Vector3.forward;
            scale = new Vector3(sx, sy, sz);
        }

        internal static PhysShape BoxFrom(ref Matrix4x4 m, Vector3 localCenter, Vector3 localHalf)
        {
            Axes(ref m, out Vector3 ax, out Vector3 ay, out Vector3 az, out Vector3 sc);
            var s = new PhysShape { kind = PhysShape.Box, a = MulPoint(ref m, localCenter), ax = ax, ay = ay, az = az,
                h = new Vector3(Mathf.Abs(localHalf.x * sc.x), Mathf.Abs(localHalf.y * sc.y), Mathf.Abs(localHalf.z * sc.z)) };
            s.b = s.a;
            s.FinishAabb();
            return s;
        }

        internal static float MaxAbs(Vector3 v) => Mathf.Max(Mathf.Abs(v.x), Mathf.Max(Mathf.Abs(v.y), Mathf.Abs(v.z)));

        internal override void OnAttach() { base.OnAttach(); Physics.Register(this); }
        internal override void OnDetach() { Physics.Unregister(this); base.OnDetach(); }
    }

    public class BoxCollider : Collider
    {
        Vector3 _size = Vector3.one;
        public Vector3 size { get => _size; set { _size = value; ShapeChanged(); } }

        internal override bool BuildShape(ref Matrix4x4 m, out PhysShape s)
        {
            // The box is always centred on the transform origin; Unity's BoxCollider has a
            // settable center offset that this stub lacks.
            s = BoxFrom(ref m, Vector3.zero, _size * 0.5f);
            return true;
        }
    }

    public class SphereCollider : Collider
    {
        float _radius = 0.5f;
        public float radius { get => _radius; set { _radius = value; ShapeChanged(); } }

        internal override bool BuildShape(ref Matrix4x4 m, out PhysShape s)
        {
            Axes(ref m, out _, out _, out _, out Vector3 sc);
            // The sphere is always centred on the transform origin, with no center offset as
            // Unity's SphereCollider has.
            s = PhysShape.MakeSphere(MulPoint(ref m, Vector3.zero), Mathf.Abs(_radius) * MaxAbs(sc));
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        float _radius = 0.5f, _height = 2f;
        int _direction = 1;
        public float radius { get => _radius; set { _radius = value; ShapeChanged(); } }
        public float height { get => _height; set { _height = value; ShapeChanged(); } }
        public int direction { get => _direction; set { _direction = value; ShapeChanged(); } }

        internal override bool BuildShape(ref Matrix4x4 m, out PhysShape s)
        {
            Axes(ref m, out Vector3 ux, out Vector3 uy, out Vector3 uz, out Vector3 sc);
            float ax, r1, r2;
            Vector3 u;
            if (_direction == 0) { ax = sc.x; r1 = sc.y; r2 = sc.z; u = ux; }
            else if (_direction == 2) { ax = sc.z; r1 = sc.x; r2 = sc.y; u = uz; }
            else { ax = sc.y; r1 = sc.x; r2 = sc.z; u = uy; }
            float r = Mathf.Abs(_radius) * Mathf.Max(r1, r2);
            float half = Mathf.Max(0f, Mathf.Abs(_height * ax) * 0.5f - r);
            // The capsule is always centred on the transform origin, with no center offset as
            // Unity's CapsuleCollider has.
            Vector3 c = MulPoint(ref m, Vector3.zero);
            s = PhysShape.MakeCapsule(c - u * half, c + u * half, r);
            return true;
        }
    }
}
