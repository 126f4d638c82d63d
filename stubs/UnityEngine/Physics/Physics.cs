// Stand-in for UnityEngine's Physics (engine not available here): the collider/body registry, scene queries
// (raycasts, sphere/box/capsule casts, overlaps) against enabled colliders on active objects, and settings.
// Physics.Simulate lives in PhysicsSimulate.cs.
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;

        static readonly List<Collider> s_Colliders = new List<Collider>();
        static readonly List<Rigidbody> s_Bodies = new List<Rigidbody>();
        static readonly List<Joint> s_Joints = new List<Joint>();
        static int s_NextId;

        // ---------------- registry
        internal static void Register(Collider c)
        {
            if (c.physIndex >= 0 && c.physIndex < s_Colliders.Count && ReferenceEquals(s_Colliders[c.physIndex], c)) return;
            c.physIndex = s_Colliders.Count; c.physId = ++s_NextId; s_Colliders.Add(c);
        }

        internal static void Unregister(Collider c)
        {
            int i = c.physIndex;
            if (i < 0 || i >= s_Colliders.Count || !ReferenceEquals(s_Colliders[i], c)) return;
            int last = s_Colliders.Count - 1;
            s_Colliders[i] = s_Colliders[last]; s_Colliders[i].physIndex = i; s_Colliders.RemoveAt(last);
            c.physIndex = -1;
        }

        internal static void Register(Rigidbody b)
        {
            if (b.physIndex >= 0 && b.physIndex < s_Bodies.Count && ReferenceEquals(s_Bodies[b.physIndex], b)) return;
            b.physIndex = s_Bodies.Count; b.physId = ++s_NextId; s_Bodies.Add(b);
        }

        internal static void Unregister(Rigidbody b)
        {
            int i = b.physIndex;
            if (i < 0 || i >= s_Bodies.Count || !ReferenceEquals(s_Bodies[i], b)) return;
            int last = s_Bodies.Count - 1;
            s_Bodies[i] = s_Bodies[last]; s_Bodies[i].physIndex = i; s_Bodies.RemoveAt(last);
            b.physIndex = -1;
        }

        internal static void Register(Joint j)
        {
            if (j.physIndex >= 0 && j.physIndex < s_Joints.Count && ReferenceEquals(s_Joints[j.physIndex], j)) return;
            j.physIndex = s_Joints.Count; s_Joints.Add(j);
        }

        internal static void Unregister(Joint j)
        {
            int i = j.physIndex;
            if (i < 0 || i >= s_Joints.Count || !ReferenceEquals(s_Joints[i], j)) return;
            int last = s_Joints.Count - 1;
            s_Joints[i] = s_Joints[last]; s_Joints[i].physIndex = i; s_Joints.RemoveAt(last);
            j.physIndex = -1;
        }

        static void Prune()
        {
            for (int i = s_Colliders.Count - 1; i >= 0; i--) if (s_Colliders[i] == null) Unregister(s_Colliders[i]);
            for (int i = s_Bodies.Count - 1; i >= 0; i--) if (s_Bodies[i] == null) Unregister(s_Bodies[i]);
            for (int i = s_Joints.Count - 1; i >= 0; i--) if (s_Joints[i] == null) Unregister(s_Joints[i]);
        }

        static long PairKey(int a, int b) => a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;

        // ---------------- query plumbing
        static bool Passes(Collider c, int mask, QueryTriggerInteraction qti)
        {
            if (!c.m_Enabled || c.m_destroyed) return false;
            GameObject go = c.m_go;
            if (ReferenceEquals(go, null) || !go.m_activeInHierarchy || (mask & (1 << (go.layer & 31))) == 0) return false;
            return !c.m_IsTrigger || qti == QueryTriggerInteraction.Collide || (qti == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
        }

        static readonly List<RaycastHit> s_Hits = new List<RaycastHit>();
        static readonly List<Collider> s_Found = new List<Collider>();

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

        // All ray hits into s_Hits (one per collider). Returns the index of the nearest, or -1.
        static int RayQuery(Vector3 origin, Vector3 direction, float maxDistance, int mask, QueryTriggerInteraction qti)
        {
            s_Hits.Clear();
            float len = direction.magnitude;
            if (len < 1e-12f || maxDistance < 0f || float.IsNaN(len)) return -1;
            Vector3 d = direction / len;
            float maxD = ClampDist(maxDistance);
            int best = -1; float bestT = float.MaxValue;
            for (int i = 0; i < s_Colliders.Count; i++)
            {
                Collider c = s_Colliders[i];
                if (!Passes(c, mask, qti) || !c.UpdateShape() || !RayAabb(origin, d, maxD, c.m_Shape)) continue;
                ref PhysShape s = ref c.m_Shape;
                if (!c.RaycastShape(s, origin, d, maxD, out float t, out Vector3 n, out int tri)) continue;
                var h = new RaycastHit { point = origin + d * t, normal = n, distance = t };
                h.m_Collider = c;
                if (t < bestT) { bestT = t; best = s_Hits.Count; }
                s_Hits.Add(h);
            }
            return best;
        }

        static int SweepQuery(in PhysShape q, Vector3 direction, float maxDistance, int mask, QueryTriggerInteraction qti)
        {
            s_Hits.Clear();
            float len = direction.magnitude;
            if (len < 1e-12f || maxDistance < 0f || float.IsNaN(len)) return -1;
            Vector3 d = direction / len;
            float maxD = ClampDist(maxDistance);
            PhysShape swept = q; swept.Translate(d * maxD);
            Vector3 smin = Vector3.Min(q.min, swept.min), smax = Vector3.Max(q.max, swept.max);
            int best = -1; float bestT = float.MaxValue;
            for (int i = 0; i < s_Colliders.Count; i++)
            {
                Collider c = s_Colliders[i];
                if (!Passes(c, mask, qti) || !c.UpdateShape()) continue;
                ref PhysShape s = ref c.m_Shape;
                if (s.min.x > smax.x || s.max.x < smin.x || s.min.y > smax.y || s.max.y < smin.y || s.min.z > smax.z || s.max.z < smin.z) continue;
                if (!PhysGeo.Sweep(q, d, maxD, s, out float t, out Vector3 p, out Vector3 n)) continue;
                var h = new RaycastHit { point = p, normal = n, distance = t };
                h.m_Collider = c;
                if (t < bestT) { bestT = t; best = s_Hits.Count; }
                s_Hits.Add(h);
            }
            return best;
        }

        static void OverlapQuery(in PhysShape q, int mask, QueryTriggerInteraction qti)
        {
            s_Found.Clear();
            for (int i = 0; i < s_Colliders.Count; i++)
            {
                Collider c = s_Colliders[i];
                if (!Passes(c, mask, qti) || !c.UpdateShape()) continue;
                ref PhysShape s = ref c.m_Shape;
                if (s.min.x > q.max.x || s.max.x < q.min.x || s.min.y > q.max.y || s.max.y < q.min.y || s.min.z > q.max.z || s.max.z < q.min.z) continue;
                if (PhysGeo.Overlaps(q, s)) s_Found.Add(c);
            }
        }

        static bool Single(int best, out RaycastHit hitInfo)
        {
            hitInfo = best >= 0 ? s_Hits[best] : default(RaycastHit);
            s_Hits.Clear();
            return best >= 0;
        }

        static RaycastHit[] AllHits() { RaycastHit[] a = s_Hits.ToArray(); s_Hits.Clear(); return a; }

        static int CopyHits(RaycastHit[] results)
        {
            int n = results == null ? 0 : System.Math.Min(results.Length, s_Hits.Count);
            for (int i = 0; i < n; i++) results[i] = s_Hits[i];
            s_Hits.Clear();
            return n;
        }

        static Collider[] AllFound() { Collider[] a = s_Found.ToArray(); s_Found.Clear(); return a; }

        static PhysShape CapsuleQuery(Vector3 p0, Vector3 p1, float r) => PhysShape.MakeCapsule(p0, p1, Mathf.Abs(r));
        static PhysShape BoxQuery(Vector3 c, Vector3 half, Quaternion q) => PhysShape.MakeBox(c, q, half);

        // ---------------- Raycast
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Single(RayQuery(origin, direction, maxDistance, layerMask, queryTriggerInteraction), out _);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Single(RayQuery(origin, direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

        public static bool Raycast(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Single(RayQuery(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction), out _);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Single(RayQuery(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        { RayQuery(origin, direction, maxDistance, layerMask, queryTriggerInteraction); return AllHits(); }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        { RayQuery(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction); return AllHits(); }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        { RayQuery(origin, direction, maxDistance, layerMask, queryTriggerInteraction); return CopyHits(results); }

        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        { RayQuery(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction); return CopyHits(results); }

        // ---------------- SphereCast
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Single(SweepQuery(PhysShape.MakeSphere(origin, Mathf.Abs(radius)), direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

        public static bool SphereCast(Ray ray, float radius, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => SphereCast(ray.origin, radius, ray.direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => SphereCast(ray.origin, radius, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        { SweepQuery(PhysShape.MakeSphere(origin, Mathf.Abs(radius)), direction, maxDistance, layerMask, queryTriggerInteraction); return AllHits(); }

        public static RaycastHit[] SphereCastAll(Ray ray, float radius, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => SphereCastAll(ray.origin, radius, ray.direction, maxDistance, layerMask, queryTriggerInteraction);

        // ---------------- BoxCast
        public static bool BoxCast(Vector3 center, Vector3 halfExtents, Vector3 direction, out RaycastHit hitInfo, Quaternion orientation, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Single(SweepQuery(BoxQuery(center, halfExtents, orientation), direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

        public static bool BoxCast(Vector3 center, Vector3 halfExtents, Vector3 direction, out RaycastHit hitInfo)
            => BoxCast(center, halfExtents, direction, out hitInfo, Quaternion.identity);

        public static bool BoxCast(Vector3 center, Vector3 halfExtents, Vector3 direction, Quaternion orientation, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => BoxCast(center, halfExtents, direction, out _, orientation, maxDistance, layerMask, queryTriggerInteraction);

        public static bool BoxCast(Vector3 center, Vector3 halfExtents, Vector3 direction)
            => BoxCast(center, halfExtents, direction, out _, Quaternion.identity);

        public static int BoxCastNonAlloc(Vector3 center, Vector3 halfExtents, Vector3 direction, RaycastHit[] results, Quaternion orientation, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        { SweepQuery(BoxQuery(center, halfExtents, orientation), direction, maxDistance, layerMask, queryTriggerInteraction); return CopyHits(results); }

        public static int BoxCastNonAlloc(Vector3 center, Vector3 halfExtents, Vector3 direction, RaycastHit[] results)
            => BoxCastNonAlloc(center, halfExtents, direction, results, Quaternion.identity);

        // ---------------- CapsuleCast
        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Single(SweepQuery(CapsuleQuery(point1, point2, radius), direction, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => CapsuleCast(point1, point2, radius, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static RaycastHit[] CapsuleCastAll(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        { SweepQuery(CapsuleQuery(point1, point2, radius), direction, maxDistance, layerMask, queryTriggerInteraction); return AllHits(); }

        // ---------------- Overlaps
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        { OverlapQuery(PhysShape.MakeSphere(position, Mathf.Abs(radius)), layerMask, queryTriggerInteraction); return AllFound(); }

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        { OverlapQuery(BoxQuery(center, halfExtents, orientation), layerMask, queryTriggerInteraction); return AllFound(); }

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents) => OverlapBox(center, halfExtents, Quaternion.identity);

    }
}
