// Stand-in for UnityEngine's Physics (engine not available here): the collider/body registry, scene queries
// (raycasts, box/capsule casts, overlaps) against enabled colliders on active objects, and settings.
// Physics.Simulate lives in PhysicsSimulate.cs.
using System.Collections.Generic;

namespace UnityEngine
{
    // The slot of a collider, body or joint in its Physics list (-1: not listed).
    internal interface IPhysicsSlot { int PhysIndex { get; set; } }

    public static partial class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;

        static readonly List<Collider> _colliders = new List<Collider>();
        static readonly List<Rigidbody> _bodies = new List<Rigidbody>();
        static readonly List<Joint> _joints = new List<Joint>();
        static int _nextId;

        // ---------------- registry: a collider, body or joint keeps its slot in its list; removal moves the last one in
        internal static void Register(Collider c) { if (Add(_colliders, c)) c._physId = ++_nextId; }
        internal static void Register(Rigidbody b) { if (Add(_bodies, b)) b._physId = ++_nextId; }
        internal static void Register(Joint j) => Add(_joints, j);
        internal static void Unregister(Collider c) => Remove(_colliders, c);
        internal static void Unregister(Rigidbody b) => Remove(_bodies, b);
        internal static void Unregister(Joint j) => Remove(_joints, j);

        static bool Add<T>(List<T> list, T x) where T : class, IPhysicsSlot
        {
            if (x.PhysIndex >= 0 && x.PhysIndex < list.Count && ReferenceEquals(list[x.PhysIndex], x)) return false;
            x.PhysIndex = list.Count; list.Add(x);
            return true;
        }

        static void Remove<T>(List<T> list, T x) where T : class, IPhysicsSlot
        {
            int i = x.PhysIndex;
            if (i < 0 || i >= list.Count || !ReferenceEquals(list[i], x)) return;
            int last = list.Count - 1;
            list[i] = list[last]; list[i].PhysIndex = i; list.RemoveAt(last);
            x.PhysIndex = -1;
        }

        static void Prune()
        {
            for (int i = _colliders.Count - 1; i >= 0; i--) if (_colliders[i] == null) Unregister(_colliders[i]);
            for (int i = _bodies.Count - 1; i >= 0; i--) if (_bodies[i] == null) Unregister(_bodies[i]);
            for (int i = _joints.Count - 1; i >= 0; i--) if (_joints[i] == null) Unregister(_joints[i]);
        }

        static long PairKey(int a, int b) => a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;

        // ---------------- query plumbing
        static bool Passes(Collider c, int mask, QueryTriggerInteraction qti)
        {
            if (!c._enabled || c._destroyed) return false;
            GameObject go = c._go;
            if (ReferenceEquals(go, null) || !go._activeInHierarchy || (mask & (1 << (go.layer & 31))) == 0) return false;
            return !c._isTrigger || qti == QueryTriggerInteraction.Collide || (qti == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
        }

        static readonly List<RaycastHit> _hits = new List<RaycastHit>();
        static readonly List<Collider> _found = new List<Collider>();

        /// <summary>
        /// Distances beyond 1e6, including the infinite default, are capped at 1e6 in this stub, so
        /// a collider farther than that along the ray or sweep is never hit; in Unity the default
        /// maxDistance reaches any distance.
        /// </summary>
        static float ClampDist(float d) => float.IsInfinity(d) || d > 1e6f ? 1e6f : d;

        static bool RayAabb(Vector3 o, Vector3 d, float maxDist, in PhysShape s)
        {
            float tmin = 0f, tmax = maxDist;
            for (int i = 0; i < 3; i++)
            {
                float oi = i == 0 ? o.x : (i == 1 ? o.y : o.z), di = i == 0 ? d.x : (i == 1 ? d.y : d.z);
                float lo = i == 0 ? s.min.x : (i == 1 ? s.min.y : s.min.z), hi = i == 0 ? s.max.x : (i == 1 ? s.max.y : s.max.z);
                if (Mathf.Abs(di) < 1e-12f) { if (oi < lo || oi > hi) return false; continue; }
                float t1 = (lo - oi) / di, t2 = (hi - oi) / di;
                if (t1 > t2) { float tmp = t1; t1 = t2; t2 = tmp; }
                if (t1 > tmin) tmin = t1;
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            return true;
        }

        // All ray hits into _hits (one per collider). Returns the index of the nearest, or -1.
        static int RayQuery(Vector3 origin, Vector3 direction, float maxDistance, int mask, QueryTriggerInteraction qti)
        {
            _hits.Clear();
            float len = direction.magnitude;
            if (len < 1e-12f || maxDistance < 0f || float.IsNaN(len)) return -1;
            Vector3 d = direction / len;
            float maxD = ClampDist(maxDistance);
            int best = -1; float bestT = float.MaxValue;
            for (int i = 0; i < _colliders.Count; i++)
            {
                Collider c = _colliders[i];
                if (!Passes(c, mask, qti) || !c.UpdateShape() || !RayAabb(origin, d, maxD, c._shape)) continue;
                ref PhysShape s = ref c._shape;
                if (!PhysGeo.Ray(s, origin, d, maxD, out float t, out Vector3 n)) continue;
                var h = new RaycastHit { point = origin + d * t, normal = n, distance = t };
                h._collider = c;
                if (t < bestT) { bestT = t; best = _hits.Count; }
                _hits.Add(h);
            }
            return best;
        }

        static int SweepQuery(in PhysShape q, Vector3 direction, float maxDistance, int mask, QueryTriggerInteraction qti)
        {
            _hits.Clear();
            float len = direction.magnitude;
            if (len < 1e-12f || maxDistance < 0f || float.IsNaN(len)) return -1;
            Vector3 d = direction / len;
            float maxD = ClampDist(maxDistance);
            PhysShape swept = q; swept.Translate(d * maxD);
            Vector3 smin = Vector3.Min(q.min, swept.min), smax = Vector3.Max(q.max, swept.max);
            int best = -1; float bestT = float.MaxValue;
            for (int i = 0; i < _colliders.Count; i++)
            {
                Collider c = _colliders[i];
                if (!Passes(c, mask, qti) || !c.UpdateShape()) continue;
                ref PhysShape s = ref c._shape;
                if (s.min.x > smax.x || s.max.x < smin.x || s.min.y > smax.y || s.max.y < smin.y || s.min.z > smax.z || s.max.z < smin.z) continue;
                if (!PhysGeo.Sweep(q, d, maxD, s, out float t, out Vector3 p, out Vector3 n)) continue;
                var h = new RaycastHit { point = p, normal = n, distance = t };
                h._collider = c;
                if (t < bestT) { bestT = t; best = _hits.Count; }
                _hits.Add(h);
            }
            return best;
        }

        static void OverlapQuery(in PhysShape q, int mask, QueryTriggerInteraction qti)
        {
            _found.Clear();
            for (int i = 0; i < _colliders.Count; i++)
            {
                Collider c = _colliders[i];
                if (!Passes(c, mask, qti) || !c.UpdateShape()) continue;
                ref PhysShape s = ref c._shape;
                if (s.min.x > q.max.x || s.max.x < q.min.x || s.min.y > q.max.y || s.max.y < q.min.y || s.min.z > q.max.z || s.max.z < q.min.z) continue;
                if (PhysGeo.Overlaps(q, s)) _found.Add(c);
            }
        }

        static bool Single(int best, out RaycastHit hitInfo)
        {
            hitInfo = best >= 0 ? _hits[best] : default(RaycastHit);
            _hits.Clear();
            return best >= 0;
        }

        static RaycastHit[] AllHits() { RaycastHit[] a = _hits.ToArray(); _hits.Clear(); return a; }

        static int CopyHits(RaycastHit[] results)
        {
            int n = results == null ? 0 : System.Math.Min(results.Length, _hits.Count);
            for (int i = 0; i < n; i++) results[i] = _hits[i];
            _hits.Clear();
            return n;
        }

        static Collider[] AllFound() { Collider[] a = _found.ToArray(); _found.Clear(); return a; }

        static PhysShape CapsuleQuery(Vector3 p0, Vector3 p1, float r) => PhysShape.MakeCapsule(p0, p1, Mathf.Abs(r));
        static PhysShape BoxQuery(Vector3 c, Vector3 half, Quaternion q) => PhysShape.MakeBox(c, q, half);

        // ---------------- Raycast
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Single(RayQuery(origin, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        { RayQuery(origin, direction, maxDistance, layerMask, queryTriggerInteraction); return AllHits(); }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        { RayQuery(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction); return AllHits(); }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        { RayQuery(origin, direction, maxDistance, layerMask, queryTriggerInteraction); return CopyHits(results); }

        // ---------------- BoxCast
        public static int BoxCastNonAlloc(Vector3 center, Vector3 halfExtents, Vector3 direction, RaycastHit[] results, Quaternion orientation, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        { SweepQuery(BoxQuery(center, halfExtents, orientation), direction, maxDistance, layerMask, queryTriggerInteraction); return CopyHits(results); }

        // ---------------- CapsuleCast
        public static RaycastHit[] CapsuleCastAll(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        { SweepQuery(CapsuleQuery(point1, point2, radius), direction, maxDistance, layerMask, queryTriggerInteraction); return AllHits(); }

        // ---------------- Overlaps
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        { OverlapQuery(PhysShape.MakeSphere(position, Mathf.Abs(radius)), layerMask, queryTriggerInteraction); return AllFound(); }

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        { OverlapQuery(BoxQuery(center, halfExtents, orientation), layerMask, queryTriggerInteraction); return AllFound(); }
    }
}
