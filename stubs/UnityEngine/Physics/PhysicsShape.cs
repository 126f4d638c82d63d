// Stand-in helper for UnityEngine's physics (engine not available here): world-space collision shapes
// (sphere = point core + radius, capsule = segment core + radius, box = oriented box) and their geometry tests.
namespace UnityEngine
{
    internal struct PhysShape
    {
        public const int Sphere = 0, Capsule = 1, Box = 2;
        public int kind;
        public Vector3 a, b;          // core point / segment ends (box: a = centre)
        public Vector3 ax, ay, az;    // box axes (unit)
        public Vector3 h;             // box half extents
        public float r;               // core radius
        public Vector3 min, max;      // world AABB

        public static PhysShape MakeSphere(Vector3 c, float r)
        {
            var s = new PhysShape { kind = Sphere, a = c, b = c, r = r };
            s.FinishAabb();
            return s;
        }

        public static PhysShape MakeCapsule(Vector3 p0, Vector3 p1, float r)
        {
            var s = new PhysShape { kind = Capsule, a = p0, b = p1, r = r };
            s.FinishAabb();
            return s;
        }

        public static PhysShape MakeBox(Vector3 c, Quaternion q, Vector3 half)
        {
            var s = new PhysShape { kind = Box, a = c, b = c, h = new Vector3(Mathf.Abs(half.x), Mathf.Abs(half.y), Mathf.Abs(half.z)) };
            s.ax = q * Vector3.right; s.ay = q * Vector3.up; s.az = q * Vector3.forward;
            s.FinishAabb();
            return s;
        }

        public void FinishAabb()
        {
            if (kind == Box)
            {
                Vector3 e = new Vector3(
                    Mathf.Abs(ax.x) * h.x + Mathf.Abs(ay.x) * h.y + Mathf.Abs(az.x) * h.z,
                    Mathf.Abs(ax.y) * h.x + Mathf.Abs(ay.y) * h.y + Mathf.Abs(az.y) * h.z,
                    Mathf.Abs(ax.z) * h.x + Mathf.Abs(ay.z) * h.y + Mathf.Abs(az.z) * h.z);
                min = a - e; max = a + e;
            }
            else
            {
                Vector3 rr = new Vector3(r, r, r);
                min = Vector3.Min(a, b) - rr; max = Vector3.Max(a, b) + rr;
            }
        }

        public void Translate(Vector3 d) { a += d; b += d; min += d; max += d; }

        public Vector3 Center => kind == Box ? a : (a + b) * 0.5f;

        public bool AabbOverlaps(in PhysShape o, float margin)
        {
            return min.x <= o.max.x + margin && max.x >= o.min.x - margin && min.y <= o.max.y + margin && max.y >= o.min.y - margin
                && min.z <= o.max.z + margin && max.z >= o.min.z - margin;
        }

        // ---- box helpers
        public Vector3 ToLocal(Vector3 p) { Vector3 d = p - a; return new Vector3(Vector3.Dot(d, ax), Vector3.Dot(d, ay), Vector3.Dot(d, az)); }
        public Vector3 ToWorld(Vector3 l) => a + ax * l.x + ay * l.y + az * l.z;

        public Vector3 BoxClosest(Vector3 p)
        {
            Vector3 l = ToLocal(p);
            l.x = Mathf.Clamp(l.x, -h.x, h.x); l.y = Mathf.Clamp(l.y, -h.y, h.y); l.z = Mathf.Clamp(l.z, -h.z, h.z);
            return ToWorld(l);
        }

        public bool BoxContains(Vector3 p, float tol)
        {
            Vector3 l = ToLocal(p);
            return Mathf.Abs(l.x) <= h.x + tol && Mathf.Abs(l.y) <= h.y + tol && Mathf.Abs(l.z) <= h.z + tol;
        }

        // Outward face normal of the box at (or nearest to) a surface point.
        public Vector3 BoxFaceNormal(Vector3 p)
        {
            Vector3 l = ToLocal(p);
            float fx = Mathf.Abs(l.x) / Mathf.Max(h.x, 1e-6f), fy = Mathf.Abs(l.y) / Mathf.Max(h.y, 1e-6f), fz = Mathf.Abs(l.z) / Mathf.Max(h.z, 1e-6f);
            if (fx >= fy && fx >= fz) return l.x >= 0f ? ax : -ax;
            if (fy >= fz) return l.y >= 0f ? ay : -ay;
            return l.z >= 0f ? az : -az;
        }

        // Exit direction and depth for a point inside the box.
        public void BoxExit(Vector3 p, out Vector3 n, out float depth)
        {
            Vector3 l = ToLocal(p);
            float px = h.x - Mathf.Abs(l.x), py = h.y - Mathf.Abs(l.y), pz = h.z - Mathf.Abs(l.z);
            if (px <= py && px <= pz) { n = l.x >= 0f ? ax : -ax; depth = px; }
            else if (py <= pz) { n = l.y >= 0f ? ay : -ay; depth = py; }
            else { n = l.z >= 0f ? az : -az; depth = pz; }
        }

        public Vector3 Corner(int i) => a + ax * ((i & 1) != 0 ? h.x : -h.x) + ay * ((i & 2) != 0 ? h.y : -h.y) + az * ((i & 4) != 0 ? h.z : -h.z);

        public Vector3 Axis(int i) => i == 0 ? ax : (i == 1 ? ay : az);
        public float Half(int i) => i == 0 ? h.x : (i == 1 ? h.y : h.z);

        public float ProjRadius(Vector3 n) => h.x * Mathf.Abs(Vector3.Dot(ax, n)) + h.y * Mathf.Abs(Vector3.Dot(ay, n)) + h.z * Mathf.Abs(Vector3.Dot(az, n));

        // Closest point on the box to the segment p0-p1 (convex distance → ternary search).
        public void BoxSegClosest(Vector3 p0, Vector3 p1, out Vector3 onSeg, out Vector3 onBox)
        {
            if ((p1 - p0).sqrMagnitude < 1e-10f) { onSeg = p0; onBox = BoxClosest(p0); return; }
            float lo = 0f, hi = 1f;
            for (int it = 0; it < 28; it++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                Vector3 q1 = p0 + (p1 - p0) * m1, q2 = p0 + (p1 - p0) * m2;
                if ((q1 - BoxClosest(q1)).sqrMagnitude <= (q2 - BoxClosest(q2)).sqrMagnitude) hi = m2; else lo = m1;
            }
            onSeg = p0 + (p1 - p0) * ((lo + hi) * 0.5f);
            onBox = BoxClosest(onSeg);
        }
    }

    internal static class PhysGeo
    {
        public static Vector3 SegClosest(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float l2 = ab.sqrMagnitude;
            if (l2 < 1e-12f) return a;
            float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / l2);
            return a + ab * t;
        }

        public static void SegSeg(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 c1, out Vector3 c2)
        {
            Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r);
            float s, t;
            if (a <= 1e-12f && e <= 1e-12f) { c1 = p1; c2 = p2; return; }
            if (a <= 1e-12f) { s = 0f; t = Mathf.Clamp01(f / e); }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e <= 1e-12f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                else
                {
                    float b = Vector3.Dot(d1, d2), denom = a * e - b * b;
                    s = denom > 1e-12f ? Mathf.Clamp01((b * f - c * e) / denom) : 0f;
                    t = (b * s + f) / e;
                    if (t < 0f) { t = 0f; s = Mathf.Clamp01(-c / a); }
                    else if (t > 1f) { t = 1f; s = Mathf.Clamp01((b - c) / a); }
                }
            }
            c1 = p1 + d1 * s; c2 = p2 + d2 * t;
        }

        // Closest points between the cores of two shapes (at least one not a box, or both boxes via SAT fallback).
        // Returns false for box-box (use Sat).
        public static bool CoreClosest(in PhysShape A, in PhysShape B, out Vector3 pa, out Vector3 pb)
        {
            if (A.kind != PhysShape.Box && B.kind != PhysShape.Box) { SegSeg(A.a, A.b, B.a, B.b, out pa, out pb); return true; }
            if (A.kind == PhysShape.Box && B.kind == PhysShape.Box) { pa = A.a; pb = B.a; return false; }
            if (B.kind == PhysShape.Box) { B.BoxSegClosest(A.a, A.b, out pa, out pb); return true; }
            A.BoxSegClosest(B.a, B.b, out pb, out pa); return true;
        }

        static readonly Vector3[] _axes = new Vector3[15];

        // The 15 candidate separating axes of two boxes (each box's 3 axes and their cross products) into _axes.
        static int BoxAxes(in PhysShape A, in PhysShape B)
        {
            int n = 0;
            for (int i = 0; i < 3; i++) _axes[n++] = A.Axis(i);
            for (int i = 0; i < 3; i++) _axes[n++] = B.Axis(i);
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++) _axes[n++] = Vector3.Cross(A.Axis(i), B.Axis(j));
            return n;
        }

        // SAT between two boxes. Returns the smallest overlap (negative = separated by that gap along the best
        // separating axis) and the axis oriented from B towards A.
        public static float Sat(in PhysShape A, in PhysShape B, out Vector3 nBA)
        {
            Vector3[] axes = _axes;
            int n = BoxAxes(A, B);
            Vector3 d = A.a - B.a;
            float best = float.MaxValue; nBA = Vector3.up;
            float worstGap = float.MinValue; Vector3 gapAxis = Vector3.up; bool separated = false;
            for (int k = 0; k < n; k++)
            {
                Vector3 L = axes[k];
                float m2 = L.sqrMagnitude;
                if (m2 < 1e-8f) continue;
                if (k >= 6) L = L / Mathf.Sqrt(m2);
                float dist = Vector3.Dot(d, L);
                float ov = A.ProjRadius(L) + B.ProjRadius(L) - Mathf.Abs(dist);
                if (ov < 0f)
                {
                    separated = true;
                    if (-ov > worstGap) { worstGap = -ov; gapAxis = dist >= 0f ? L : -L; }
                    continue;
                }
                float score = k >= 6 ? ov * 1.05f + 0.002f : ov;
                if (score < best) { best = score; nBA = dist >= 0f ? L : -L; }
            }
            if (separated) { nBA = gapAxis; return -worstGap; }
            // return the true overlap for the chosen axis
            return A.ProjRadius(nBA) + B.ProjRadius(nBA) - Mathf.Abs(Vector3.Dot(d, nBA));
        }

        public static bool Overlaps(in PhysShape A, in PhysShape B)
        {
            if (!A.AabbOverlaps(B, 0f)) return false;
            if (A.kind == PhysShape.Box && B.kind == PhysShape.Box) return Sat(A, B, out _) >= 0f;
            CoreClosest(A, B, out Vector3 pa, out Vector3 pb);
            float rr = A.r + B.r;
            return (pa - pb).sqrMagnitude <= rr * rr;
        }

        // Contact of A against B: normal points from B to A (the way to push A out), depth > 0 when touching.
        public static bool Contact(in PhysShape A, in PhysShape B, out Vector3 n, out float depth, out Vector3 point)
        {
            n = Vector3.up; depth = 0f; point = A.Center;
            if (A.kind == PhysShape.Box && B.kind == PhysShape.Box)
            {
                depth = Sat(A, B, out n);
                if (depth < 0f) return false;
                Vector3 sum = Vector3.zero; int cnt = 0;
                for (int i = 0; i < 8; i++) { Vector3 c = A.Corner(i); if (B.BoxContains(c, 0.01f)) { sum += c; cnt++; } }
                for (int i = 0; i < 8; i++) { Vector3 c = B.Corner(i); if (A.BoxContains(c, 0.01f)) { sum += c; cnt++; } }
                point = cnt > 0 ? sum / cnt : (B.BoxClosest(A.a) + A.BoxClosest(B.a)) * 0.5f;
                return true;
            }
            CoreClosest(A, B, out Vector3 pa, out Vector3 pb);
            Vector3 diff = pa - pb;
            float d = diff.magnitude, rr = A.r + B.r;
            if (d > 1e-5f)
            {
                if (d > rr) return false;
                n = diff / d; depth = rr - d; point = pb + n * B.r;
                if (A.kind == PhysShape.Box) point = pa;
                return true;
            }
            // cores touch or a core point lies inside a box
            if (B.kind == PhysShape.Box) { B.BoxExit(pa, out n, out float e); depth = e + A.r; point = pa; return true; }
            if (A.kind == PhysShape.Box) { A.BoxExit(pb, out Vector3 m, out float e); n = -m; depth = e + B.r; point = pb; return true; }
            Vector3 ca = A.Center, cb = B.Center;
            n = (ca - cb).sqrMagnitude > 1e-10f ? (ca - cb).normalized : Vector3.up;
            depth = rr; point = pa;
            return true;
        }

        // Ray against a shape; no hit when the origin is inside (as convex colliders behave).
        public static bool Ray(in PhysShape S, Vector3 o, Vector3 d, float maxDist, out float t, out Vector3 normal)
        {
            t = 0f; normal = Vector3.up;
            if (S.kind == PhysShape.Box)
            {
                Vector3 lo = S.ToLocal(o);
                Vector3 ld = new Vector3(Vector3.Dot(d, S.ax), Vector3.Dot(d, S.ay), Vector3.Dot(d, S.az));
                float tmin = float.MinValue, tmax = float.MaxValue; int axis = -1; float sign = 1f;
                for (int i = 0; i < 3; i++)
                {
                    float oi = i == 0 ? lo.x : (i == 1 ? lo.y : lo.z), di = i == 0 ? ld.x : (i == 1 ? ld.y : ld.z), hi = S.Half(i);
                    if (Mathf.Abs(di) < 1e-9f) { if (oi < -hi || oi > hi) return false; continue; }
                    float t1 = (-hi - oi) / di, t2 = (hi - oi) / di;
                    float s = -1f;
                    if (t1 > t2) { float tmp = t1; t1 = t2; t2 = tmp; s = 1f; }
                    if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
                    if (t2 < tmax) tmax = t2;
                    if (tmin > tmax) return false;
                }
                if (axis < 0 || tmin < 0f || tmin > maxDist) return false;
                t = tmin; normal = S.Axis(axis) * sign;
                return true;
            }
            // capsule / sphere: inside check, then sphere caps and cylinder
            if ((o - SegClosest(o, S.a, S.b)).sqrMagnitude < S.r * S.r) return false;
            float best = float.MaxValue; Vector3 bestN = Vector3.up;
            SphereHit(S.a, S.r, o, d, ref best, ref bestN);
            if (S.kind == PhysShape.Capsule)
            {
                SphereHit(S.b, S.r, o, d, ref best, ref bestN);
                Vector3 axv = S.b - S.a; float len = axv.magnitude;
                if (len > 1e-6f)
                {
                    Vector3 u = axv / len;
                    Vector3 w = o - S.a;
                    Vector3 dp = d - u * Vector3.Dot(d, u), wp = w - u * Vector3.Dot(w, u);
                    float qa = dp.sqrMagnitude, qb = 2f * Vector3.Dot(dp, wp), qc = wp.sqrMagnitude - S.r * S.r;
                    float disc = qb * qb - 4f * qa * qc;
                    if (qa > 1e-12f && disc >= 0f)
                    {
                        float tt = (-qb - Mathf.Sqrt(disc)) / (2f * qa);
                        if (tt >= 0f && tt < best)
                        {
                            Vector3 p = o + d * tt;
                            float proj = Vector3.Dot(p - S.a, u);
                            if (proj >= 0f && proj <= len) { best = tt; Vector3 c = S.a + u * proj; bestN = (p - c).normalized; }
                        }
                    }
                }
            }
            if (best > maxDist) return false;
            t = best; normal = bestN;
            return true;
        }

        static void SphereHit(Vector3 c, float r, Vector3 o, Vector3 d, ref float best, ref Vector3 bestN)
        {
            Vector3 m = o - c;
            float b = Vector3.Dot(m, d), cc = m.sqrMagnitude - r * r;
            if (cc > 0f && b > 0f) return;
            float disc = b * b - cc;
            if (disc < 0f) return;
            float t = -b - Mathf.Sqrt(disc);
            if (t < 0f) t = 0f;
            if (t < best) { best = t; bestN = ((o + d * t) - c).normalized; }
        }

        // Sweep shape Q along unit direction d against S. Returns first-contact distance, the contact point and the
        // normal of S there (pointing towards Q). Initially overlapping: distance 0, point zero, normal -d.
        public static bool Sweep(in PhysShape Q, Vector3 d, float maxDist, in PhysShape S, out float dist, out Vector3 point, out Vector3 normal)
        {
            dist = 0f; point = Vector3.zero; normal = -d;
            if (Overlaps(Q, S)) return true;
            if (Q.kind == PhysShape.Box && S.kind == PhysShape.Box) return SweepBoxBox(Q, d, maxDist, S, out dist, out point, out normal);
            PhysShape M = Q;
            float t = 0f;
            for (int it = 0; it < 40; it++)
            {
                CoreClosest(M, S, out Vector3 pq, out Vector3 ps);
                Vector3 diff = pq - ps;
                float cd = diff.magnitude;
                float gap = cd - M.r - S.r;
                Vector3 n = cd > 1e-6f ? diff / cd : -d;
                if (gap <= 1e-4f)
                {
                    dist = t;
                    normal = n;
                    point = S.kind == PhysShape.Box ? ps : ps + n * S.r;
                    if (S.kind == PhysShape.Box) normal = cd > 1e-6f ? n : S.BoxFaceNormal(ps);
                    return true;
                }
                float approach = -Vector3.Dot(d, n);
                if (approach <= 1e-5f) return false;
                t += gap / approach;
                if (t > maxDist) return false;
                M.Translate(d * (gap / approach));
            }
            return false;
        }

        static bool SweepBoxBox(in PhysShape Q, Vector3 d, float maxDist, in PhysShape S, out float dist, out Vector3 point, out Vector3 normal)
        {
            dist = 0f; point = Vector3.zero; normal = -d;
            Vector3[] axes = _axes;
            int n = BoxAxes(Q, S);
            float tEnter = 0f, tExit = maxDist; Vector3 enterAxis = -d;
            for (int k = 0; k < n; k++)
            {
                Vector3 L = axes[k];
                float m2 = L.sqrMagnitude;
                if (m2 < 1e-8f) continue;
                if (k >= 6) L = L / Mathf.Sqrt(m2);
                float sep = Vector3.Dot(Q.a - S.a, L);
                if (sep < 0f) { L = -L; sep = -sep; }
                float rsum = Q.ProjRadius(L) + S.ProjRadius(L);
                float vel = Vector3.Dot(d, L); // rate of change of sep
                // overlapping along L while |sep + vel t| <= rsum
                float lo, hi;
                if (Mathf.Abs(vel) < 1e-9f)
                {
                    if (sep > rsum) return false;
                    continue;
                }
                float t1 = (-rsum - sep) / vel, t2 = (rsum - sep) / vel;
                if (t1 > t2) { lo = t2; hi = t1; } else { lo = t1; hi = t2; }
                if (lo > tEnter) { tEnter = lo; enterAxis = L; }
                if (hi < tExit) tExit = hi;
                if (tEnter > tExit) return false;
            }
            if (tEnter > maxDist || tEnter > tExit) return false;
            dist = tEnter;
            normal = enterAxis;
            PhysShape M = Q; M.Translate(d * tEnter);
            Vector3 sum = Vector3.zero; int cnt = 0;
            for (int i = 0; i < 8; i++) { Vector3 c = M.Corner(i); if (S.BoxContains(c, 0.01f)) { sum += c; cnt++; } }
            for (int i = 0; i < 8; i++) { Vector3 c = S.Corner(i); if (M.BoxContains(c, 0.01f)) { sum += c; cnt++; } }
            point = cnt > 0 ? sum / cnt : S.BoxClosest(M.a);
            return true;
        }
    }
}
