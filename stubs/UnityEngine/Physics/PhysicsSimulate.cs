// Stand-in for UnityEngine's physics step (engine not available here): Physics.Simulate integrates the
// non-kinematic bodies (forces, gravity, drag, angular motion, constraints), holds joints together, pushes bodies
// out of static/kinematic colliders and apart from each other, and sends OnCollisionEnter/Exit and
// OnTriggerEnter/Exit messages when colliders start or stop touching.
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Physics
    {
        struct SimEntry
        {
            public Collider c;
            public Rigidbody rb;      // null = static
            public PhysShape s;
            public int next;          // next entry of the same body
            public bool trigger, dynamic;
        }

        struct PairState { public Collider a, b; public bool trigger; }

        struct PendingEvent
        {
            public Collider a, b;
            public Rigidbody ra, rb;
            public Vector3 relVel, point, normal; // normal points from b to a
            public bool trigger, exit;
        }

        static SimEntry[] s_Entries = new SimEntry[256];
        static int s_EntryCount;
        static int[] s_Order = new int[256];
        static readonly List<Rigidbody> s_SimBodies = new List<Rigidbody>();
        static readonly List<Rigidbody> s_Dynamic = new List<Rigidbody>();
        static readonly List<int> s_Depth = new List<int>();
        static Dictionary<long, PairState> s_Touching = new Dictionary<long, PairState>();
        static Dictionary<long, PairState> s_TouchingNext = new Dictionary<long, PairState>();
        static readonly HashSet<long> s_JointPairs = new HashSet<long>();
        static readonly List<PendingEvent> s_Events = new List<PendingEvent>();

        const float ContactMargin = 0.01f;
        const float MaxKinematicSpeed = 150f;

        public static void Simulate(float step)
        {
            if (step <= 0f) return;
            Prune();
            float dt = step;

            // 1. bodies: forces, gravity, drag, integration
            s_SimBodies.Clear(); s_Dynamic.Clear();
            for (int i = 0; i < s_Bodies.Count; i++)
            {
                Rigidbody rb = s_Bodies[i];
                rb.simSlot = -1; rb.simFirstEntry = -1;
                if (!rb.gameObject.activeInHierarchy) { rb.hasLastPosition = false; continue; }
                rb.simSlot = s_SimBodies.Count; s_SimBodies.Add(rb);
                Vector3 pos = rb.transform.position;
                if (rb.isKinematic)
                {
                    rb.simDynamic = false;
                    rb.simVel = rb.hasLastPosition ? (pos - rb.lastPosition) / dt : Vector3.zero;
                    if (rb.simVel.sqrMagnitude > MaxKinematicSpeed * MaxKinematicSpeed) rb.simVel = Vector3.zero; // a teleport, not a move
                    rb.pendingForce = rb.pendingLinear = Vector3.zero;
                    continue;
                }
                rb.simDynamic = true;
                Vector3 v = rb.m_Velocity + rb.pendingLinear + rb.pendingForce * dt;
                Vector3 w = rb.m_AngularVelocity;
                rb.pendingForce = rb.pendingLinear = Vector3.zero;
                if (rb.useGravity) v += gravity * dt;
                v *= Mathf.Max(0f, 1f - rb.drag * dt);
                w *= Mathf.Max(0f, 1f - rb.angularDrag * dt);
                RigidbodyConstraints k = rb.constraints;
                if ((k & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0f;
                if ((k & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0f;
                if ((k & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0f;
                if ((k & RigidbodyConstraints.FreezeRotationX) != 0) w.x = 0f;
                if ((k & RigidbodyConstraints.FreezeRotationY) != 0) w.y = 0f;
                if ((k & RigidbodyConstraints.FreezeRotationZ) != 0) w.z = 0f;
                float wm = w.magnitude;
                if (wm > rb.maxAngularVelocity && wm > 0f) { w *= rb.maxAngularVelocity / wm; wm = rb.maxAngularVelocity; }
                rb.m_Velocity = v; rb.m_AngularVelocity = w; rb.simVel = v;
                if (v.sqrMagnitude > 0f || wm > 0f) s_Dynamic.Add(rb);
            }
            // write poses parents first, from poses read before any write
            if (s_Dynamic.Count > 0)
            {
                s_Depth.Clear();
                for (int i = 0; i < s_Dynamic.Count; i++)
                {
                    int depth = 0;
                    for (Transform t = s_Dynamic[i].transform.parent; t != null; t = t.parent) depth++;
                    s_Depth.Add(depth);
                }
                var newPos = new Vector3[s_Dynamic.Count];
                var newRot = new Quaternion[s_Dynamic.Count];
                var order = new int[s_Dynamic.Count];
                for (int i = 0; i < s_Dynamic.Count; i++)
                {
                    Rigidbody rb = s_Dynamic[i];
                    Transform t = rb.transform;
                    newPos[i] = t.position + rb.m_Velocity * dt;
                    Quaternion r = t.rotation;
                    Vector3 w = rb.m_AngularVelocity;
                    float wm = w.magnitude;
                    if (wm > 1e-9f) r = Normalize(Quaternion.AngleAxis(wm * dt * Mathf.Rad2Deg, w / wm) * r);
                    newRot[i] = r;
                    order[i] = i;
                }
                System.Array.Sort(order, (x, y) => s_Depth[x].CompareTo(s_Depth[y]));
                for (int k = 0; k < order.Length; k++)
                {
                    int i = order[k];
                    Transform t = s_Dynamic[i].transform;
                    if (s_Dynamic[i].m_AngularVelocity.sqrMagnitude > 0f) t.rotation = newRot[i];
                    t.position = newPos[i];
                }
            }

            // 2. joints
            SolveJoints(dt);

            // 3. collider entries with world shapes
            s_EntryCount = 0;
            for (int i = 0; i < s_Colliders.Count; i++)
            {
                Collider c = s_Colliders[i];
                if (c == null || !c.enabled || !c.gameObject.activeInHierarchy) continue;
                Rigidbody rb = c.attachedRigidbody;
                if (rb != null && (rb.simSlot < 0 || !rb.detectCollisions)) continue;
                if (!c.GetShape(out PhysShape s)) continue;
                if (s_EntryCount == s_Entries.Length) System.Array.Resize(ref s_Entries, s_EntryCount * 2);
                ref SimEntry e = ref s_Entries[s_EntryCount];
                e.c = c; e.rb = rb; e.s = s; e.trigger = c.isTrigger; e.dynamic = rb != null && rb.simDynamic;
                e.next = -1;
                if (rb != null) { e.next = rb.simFirstEntry; rb.simFirstEntry = s_EntryCount; }
                s_EntryCount++;
            }
            if (s_Order.Length < s_EntryCount) s_Order = new int[s_Entries.Length];
            for (int i = 0; i < s_EntryCount; i++) s_Order[i] = i;
            System.Array.Sort(s_Order, 0, s_EntryCount, EntryMinXComparer.Instance);

            s_JointPairs.Clear();
            for (int i = 0; i < s_Joints.Count; i++)
            {
                Joint j = s_Joints[i];
                if (j == null || j.enableCollision) continue;
                Rigidbody a = j.GetComponent<Rigidbody>(), b = j.connectedBody;
                if (a != null && b != null) s_JointPairs.Add(PairKey(a.physId, b.physId));
            }

            // 4. sweep and prune, contacts, response
            s_TouchingNext.Clear();
            s_Events.Clear();
            for (int oi = 0; oi < s_EntryCount; oi++)
            {
                int i = s_Order[oi];
                for (int oj = oi + 1; oj < s_EntryCount; oj++)
                {
                    int j = s_Order[oj];
                    if (s_Entries[j].s.min.x > s_Entries[i].s.max.x + ContactMargin) break;
                    ProcessPair(i, j, dt);
                }
            }

            // 5. exits
            foreach (var kv in s_Touching)
            {
                if (s_TouchingNext.ContainsKey(kv.Key)) continue;
                PairState ps = kv.Value;
                s_Events.Add(new PendingEvent { a = ps.a, b = ps.b, trigger = ps.trigger, exit = true, normal = Vector3.up });
            }
            var swap = s_Touching; s_Touching = s_TouchingNext; s_TouchingNext = swap;

            // 6. kinematic velocity estimates for the next step
            for (int i = 0; i < s_SimBodies.Count; i++)
            {
                Rigidbody rb = s_SimBodies[i];
                rb.lastPosition = rb.transform.position; rb.hasLastPosition = true;
            }

            // 7. messages (after the step, so receivers may change the scene freely)
            if (s_Events.Count > 0)
            {
                PendingEvent[] evs = s_Events.ToArray();
                s_Events.Clear();
                for (int i = 0; i < evs.Length; i++) Dispatch(evs[i]);
            }
        }

        sealed class EntryMinXComparer : IComparer<int>
        {
            public static readonly EntryMinXComparer Instance = new EntryMinXComparer();
            public int Compare(int x, int y) => s_Entries[x].s.min.x.CompareTo(s_Entries[y].s.min.x);
        }

        static Quaternion Normalize(Quaternion q)
        {
            float n = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return n > 1e-9f ? new Quaternion(q.x / n, q.y / n, q.z / n, q.w / n) : Quaternion.identity;
        }

        static void ProcessPair(int i, int j, float dt)
        {
            ref SimEntry A = ref s_Entries[i];
            ref SimEntry B = ref s_Entries[j];
            if (A.rb == null && B.rb == null) return;
            if (A.rb != null && ReferenceEquals(A.rb, B.rb)) return;
            if (!A.s.AabbOverlaps(B.s, ContactMargin)) return;
            long key = PairKey(A.c.physId, B.c.physId);
            if (A.rb != null && B.rb != null && s_JointPairs.Count > 0 && s_JointPairs.Contains(PairKey(A.rb.physId, B.rb.physId))) return;
            // push the dynamic one as "A"
            if (!A.dynamic && B.dynamic) { int t = i; i = j; j = t; }
            ref SimEntry P = ref s_Entries[i];
            ref SimEntry Q = ref s_Entries[j];
            bool trigger = P.trigger || Q.trigger;
            if (trigger)
            {
                if (!PhysGeo.Overlaps(P.s, Q.s)) return;
                Touch(key, ref P, ref Q, true, Vector3.zero, P.s.Center, Vector3.up);
                return;
            }
            if (!PhysGeo.Contact(P.s, Q.s, out Vector3 n, out float depth, out Vector3 point) || depth < -ContactMargin) return;
            Vector3 vp = P.rb != null ? P.rb.simVel : Vector3.zero;
            Vector3 vq = Q.rb != null ? Q.rb.simVel : Vector3.zero;
            Touch(key, ref P, ref Q, false, vp - vq, point, n);
            if (!P.dynamic || depth <= 0f) return;
            Resolve(ref P, ref Q, n, depth);
        }

        static void Touch(long key, ref SimEntry P, ref SimEntry Q, bool trigger, Vector3 relVel, Vector3 point, Vector3 n)
        {
            if (s_TouchingNext.ContainsKey(key)) return;
            var ps = new PairState { a = P.c, b = Q.c, trigger = trigger };
            s_TouchingNext[key] = ps;
            if (s_Touching.ContainsKey(key)) return;
            s_Events.Add(new PendingEvent { a = P.c, b = Q.c, ra = P.rb, rb = Q.rb, relVel = relVel, point = point, normal = n, trigger = trigger });
        }

        static void Resolve(ref SimEntry P, ref SimEntry Q, Vector3 n, float depth)
        {
            Rigidbody a = P.rb, b = Q.dynamic ? Q.rb : null;
            float invA = 1f / a.mass, invB = b != null ? 1f / b.mass : 0f;
            float sum = invA + invB;
            Vector3 corrA = n * (depth * invA / sum);
            MoveBody(a, Freeze(a, corrA));
            if (b != null) MoveBody(b, Freeze(b, -n * (depth * invB / sum)));

            Vector3 vb = Q.rb != null ? Q.rb.simVel : Vector3.zero;
            Vector3 rel = a.m_Velocity - vb;
            float vn = Vector3.Dot(rel, n);
            if (vn >= 0f) return;
            float jn = -vn / sum;
            a.m_Velocity += n * (jn * invA);
            if (b != null) b.m_Velocity -= n * (jn * invB);
            // friction on the tangential part
            float mu = Friction(P.c, Q.c);
            Vector3 rel2 = a.m_Velocity - (b != null ? b.m_Velocity : vb);
            Vector3 vt = rel2 - n * Vector3.Dot(rel2, n);
            float vtm = vt.magnitude;
            if (vtm > 1e-6f)
            {
                float drop = mu * (-vn) + 0.02f;
                Vector3 dv = vtm <= drop ? vt : vt * (drop / vtm);
                a.m_Velocity -= dv * (invA / sum);
                if (b != null) b.m_Velocity += dv * (invB / sum);
                else a.m_Velocity -= dv * (invB / sum);
            }
            a.m_AngularVelocity *= 0.95f;
            a.m_Velocity = Freeze(a, a.m_Velocity);
            a.simVel = a.m_Velocity;
            if (b != null) { b.m_Velocity = Freeze(b, b.m_Velocity); b.simVel = b.m_Velocity; }
        }

        static Vector3 Freeze(Rigidbody rb, Vector3 v)
        {
            RigidbodyConstraints k = rb.constraints;
            if ((k & RigidbodyConstraints.FreezePosition) == 0) return v;
            if ((k & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0f;
            if ((k & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0f;
            if ((k & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0f;
            return v;
        }

        static float Friction(Collider a, Collider b)
        {
            PhysicMaterial ma = a.sharedMaterial, mb = b.sharedMaterial;
            float fa = ma != null ? ma.dynamicFriction : 0.6f, fb = mb != null ? mb.dynamicFriction : 0.6f;
            return (fa + fb) * 0.5f;
        }

        static void MoveBody(Rigidbody rb, Vector3 d)
        {
            if (d.sqrMagnitude < 1e-14f) return;
            Transform t = rb.transform;
            t.position = t.position + d;
            for (int e = rb.simFirstEntry; e >= 0; e = s_Entries[e].next) s_Entries[e].s.Translate(d);
        }

        static void SolveJoints(float dt)
        {
            if (s_Joints.Count == 0) return;
            for (int iter = 0; iter < 2; iter++)
            {
                for (int i = 0; i < s_Joints.Count; i++)
                {
                    Joint j = s_Joints[i];
                    if (j == null || !j.gameObject.activeInHierarchy) continue;
                    Rigidbody a = j.GetComponent<Rigidbody>();
                    if (a == null || a.simSlot < 0) continue;
                    Rigidbody b = j.connectedBody;
                    bool hasB = !ReferenceEquals(b, null);
                    if (hasB && (b == null || b.simSlot < 0)) continue;
                    Transform ta = a.transform, tb = hasB ? b.transform : null;
                    if (!j.configured)
                    {
                        Vector3 wa = ta.TransformPoint(j.anchor);
                        if (j.autoConfigureConnectedAnchor) j.SetConnectedAnchorAuto(hasB ? tb.InverseTransformPoint(wa) : wa);
                        j.relRotation = hasB ? Quaternion.Inverse(tb.rotation) * ta.rotation : ta.rotation;
                        j.configured = true;
                    }
                    bool aDyn = a.simDynamic, bDyn = hasB && b.simDynamic;
                    if (!aDyn && !bDyn) continue;
                    float wA = aDyn ? 1f / a.mass : 0f, wB = bDyn ? 1f / b.mass : 0f, sum = wA + wB;
                    if (j.LocksRotation)
                    {
                        Quaternion rb = hasB ? tb.rotation : Quaternion.identity;
                        if (aDyn) { ta.rotation = Normalize(rb * j.relRotation); a.m_AngularVelocity = bDyn ? b.m_AngularVelocity : Vector3.zero; }
                        else if (bDyn) tb.rotation = Normalize(ta.rotation * Quaternion.Inverse(j.relRotation));
                    }
                    if (j.FreePosition) continue;
                    Vector3 pa = ta.TransformPoint(j.anchor);
                    Vector3 pb = hasB ? tb.TransformPoint(j.connectedAnchor) : j.connectedAnchor;
                    Vector3 err = pb - pa;
                    if (err.sqrMagnitude > 1e-12f)
                    {
                        if (aDyn) ta.position = ta.position + err * (wA / sum);
                        if (bDyn) tb.position = tb.position - err * (wB / sum);
                    }
                    // no relative drift of the linked points: mass-weighted common velocity
                    Vector3 va = aDyn ? a.m_Velocity : a.simVel, vb = hasB ? (bDyn ? b.m_Velocity : b.simVel) : Vector3.zero;
                    Vector3 common = bDyn && aDyn ? (va * (1f / wA) + vb * (1f / wB)) / (1f / wA + 1f / wB) : (aDyn ? vb : va);
                    if (aDyn) { a.m_Velocity = common; a.simVel = common; }
                    if (bDyn) { b.m_Velocity = common; b.simVel = common; }
                }
            }
        }

        static void Dispatch(in PendingEvent e)
        {
            if (e.trigger)
            {
                string msg = e.exit ? "OnTriggerExit" : "OnTriggerEnter";
                SendTo(e.a, e.a != null ? e.a.attachedRigidbody : null, msg, e.b);
                SendTo(e.b, e.b != null ? e.b.attachedRigidbody : null, msg, e.a);
                return;
            }
            string name = e.exit ? "OnCollisionExit" : "OnCollisionEnter";
            Rigidbody ra = e.exit ? (e.a != null ? e.a.attachedRigidbody : null) : e.ra;
            Rigidbody rb = e.exit ? (e.b != null ? e.b.attachedRigidbody : null) : e.rb;
            if (e.a != null) SendTo(e.a, ra, name, MakeCollision(e.b, rb, e.relVel, e.point, e.normal, e.exit));
            if (e.b != null) SendTo(e.b, rb, name, MakeCollision(e.a, ra, -e.relVel, e.point, -e.normal, e.exit));
        }

        static Collision MakeCollision(Collider other, Rigidbody otherBody, Vector3 relVel, Vector3 point, Vector3 normal, bool exit)
        {
            var c = new Collision { m_Collider = other, m_Rigidbody = otherBody != null ? otherBody : null, m_RelativeVelocity = relVel };
            if (!exit) c.m_Contacts = new[] { new ContactPoint { m_Point = point, m_Normal = normal } };
            return c;
        }

        static void SendTo(Collider c, Rigidbody body, string msg, object arg)
        {
            if (c == null || arg == null) return;
            GameObject go = c.gameObject;
            if (go == null) return;
            go.SendMessage(msg, arg, SendMessageOptions.DontRequireReceiver);
            if (body != null && body.gameObject != null && !ReferenceEquals(body.gameObject, go))
                body.gameObject.SendMessage(msg, arg, SendMessageOptions.DontRequireReceiver);
        }
    }
}
