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
            public Vector3 relVel, point;
            public bool trigger, exit;
        }

        static SimEntry[] _entries = new SimEntry[256];
        static int _entryCount;
        static int[] _order = new int[256];
        static readonly List<Rigidbody> _simBodies = new List<Rigidbody>();
        static readonly List<Rigidbody> _dynamic = new List<Rigidbody>();
        static readonly List<int> _depth = new List<int>();
        static Dictionary<long, PairState> _touching = new Dictionary<long, PairState>();
        static Dictionary<long, PairState> _touchingNext = new Dictionary<long, PairState>();
        static readonly HashSet<long> _jointPairs = new HashSet<long>();
        static readonly List<PendingEvent> _events = new List<PendingEvent>();

        const float ContactMargin = 0.01f;
        const float MaxKinematicSpeed = 150f;

        public static void Simulate(float step)
        {
            if (step <= 0f) return;
            Prune();
            float dt = step;

            // 1. bodies: forces, gravity, drag, integration
            _simBodies.Clear(); _dynamic.Clear();
            for (int i = 0; i < _bodies.Count; i++)
            {
                Rigidbody rb = _bodies[i];
                rb._simSlot = -1; rb._simFirstEntry = -1;
                if (!rb.gameObject.activeInHierarchy) { rb._hasLastPosition = false; continue; }
                rb._simSlot = _simBodies.Count; _simBodies.Add(rb);
                Vector3 pos = rb.transform.position;
                if (rb.isKinematic)
                {
                    rb._simDynamic = false;
                    rb._simVel = rb._hasLastPosition ? (pos - rb._lastPosition) / dt : Vector3.zero;
                    if (rb._simVel.sqrMagnitude > MaxKinematicSpeed * MaxKinematicSpeed) rb._simVel = Vector3.zero; // a teleport, not a move
                    rb._pendingForce = rb._pendingLinear = Vector3.zero;
                    continue;
                }
                rb._simDynamic = true;
                Vector3 v = rb._velocity + rb._pendingLinear + rb._pendingForce * dt;
                Vector3 w = rb._angularVelocity;
                rb._pendingForce = rb._pendingLinear = Vector3.zero;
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
                rb._velocity = v; rb._angularVelocity = w; rb._simVel = v;
                if (v.sqrMagnitude > 0f || wm > 0f) _dynamic.Add(rb);
            }
            // write poses parents first, from poses read before any write
            if (_dynamic.Count > 0)
            {
                _depth.Clear();
                for (int i = 0; i < _dynamic.Count; i++)
                {
                    int depth = 0;
                    for (Transform t = _dynamic[i].transform.parent; t != null; t = t.parent) depth++;
                    _depth.Add(depth);
                }
                var newPos = new Vector3[_dynamic.Count];
                var newRot = new Quaternion[_dynamic.Count];
                var order = new int[_dynamic.Count];
                for (int i = 0; i < _dynamic.Count; i++)
                {
                    Rigidbody rb = _dynamic[i];
                    Transform t = rb.transform;
                    newPos[i] = t.position + rb._velocity * dt;
                    Quaternion r = t.rotation;
                    Vector3 w = rb._angularVelocity;
                    float wm = w.magnitude;
                    if (wm > 1e-9f) r = Normalize(Quaternion.AngleAxis(wm * dt * Mathf.Rad2Deg, w / wm) * r);
                    newRot[i] = r;
                    order[i] = i;
                }
                System.Array.Sort(order, (x, y) => _depth[x].CompareTo(_depth[y]));
                for (int k = 0; k < order.Length; k++)
                {
                    int i = order[k];
                    Transform t = _dynamic[i].transform;
                    if (_dynamic[i]._angularVelocity.sqrMagnitude > 0f) t.rotation = newRot[i];
                    t.position = newPos[i];
                }
            }

            // 2. joints
            SolveJoints(dt);

            // 3. collider entries with world shapes
            _entryCount = 0;
            for (int i = 0; i < _colliders.Count; i++)
            {
                Collider c = _colliders[i];
                if (c == null || !c.enabled || !c.gameObject.activeInHierarchy) continue;
                Rigidbody rb = c.attachedRigidbody;
                if (rb != null && (rb._simSlot < 0 || !rb.detectCollisions)) continue;
                if (!c.GetShape(out PhysShape s)) continue;
                if (_entryCount == _entries.Length) System.Array.Resize(ref _entries, _entryCount * 2);
                ref SimEntry e = ref _entries[_entryCount];
                e.c = c; e.rb = rb; e.s = s; e.trigger = c.isTrigger; e.dynamic = rb != null && rb._simDynamic;
                e.next = -1;
                if (rb != null) { e.next = rb._simFirstEntry; rb._simFirstEntry = _entryCount; }
                _entryCount++;
            }
            if (_order.Length < _entryCount) _order = new int[_entries.Length];
            for (int i = 0; i < _entryCount; i++) _order[i] = i;
            System.Array.Sort(_order, 0, _entryCount, EntryMinXComparer.Instance);

            _jointPairs.Clear();
            for (int i = 0; i < _joints.Count; i++)
            {
                Joint j = _joints[i];
                if (j == null || j.enableCollision) continue;
                Rigidbody a = j.GetComponent<Rigidbody>(), b = j.connectedBody;
                if (a != null && b != null) _jointPairs.Add(PairKey(a._physId, b._physId));
            }

            // 4. sweep and prune, contacts, response
            _touchingNext.Clear();
            _events.Clear();
            for (int oi = 0; oi < _entryCount; oi++)
            {
                int i = _order[oi];
                for (int oj = oi + 1; oj < _entryCount; oj++)
                {
                    int j = _order[oj];
                    if (_entries[j].s.min.x > _entries[i].s.max.x + ContactMargin) break;
                    ProcessPair(i, j, dt);
                }
            }

            // 5. exits
            foreach (var kv in _touching)
            {
                if (_touchingNext.ContainsKey(kv.Key)) continue;
                PairState ps = kv.Value;
                _events.Add(new PendingEvent { a = ps.a, b = ps.b, trigger = ps.trigger, exit = true });
            }
            var swap = _touching; _touching = _touchingNext; _touchingNext = swap;

            // 6. kinematic velocity estimates for the next step
            for (int i = 0; i < _simBodies.Count; i++)
            {
                Rigidbody rb = _simBodies[i];
                rb._lastPosition = rb.transform.position; rb._hasLastPosition = true;
            }

            // 7. messages (after the step, so receivers may change the scene freely)
            if (_events.Count > 0)
            {
                PendingEvent[] evs = _events.ToArray();
                _events.Clear();
                for (int i = 0; i < evs.Length; i++) Dispatch(evs[i]);
            }
        }

        sealed class EntryMinXComparer : IComparer<int>
        {
            public static readonly EntryMinXComparer Instance = new EntryMinXComparer();
            public int Compare(int x, int y) => _entries[x].s.min.x.CompareTo(_entries[y].s.min.x);
        }

        static Quaternion Normalize(Quaternion q)
        {
            float n = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return n > 1e-9f ? new Quaternion(q.x / n, q.y / n, q.z / n, q.w / n) : Quaternion.identity;
        }

        /// <summary>
        /// Pairs are not filtered by layer in this stub, so every layer collides with every other;
        /// Unity skips pairs whose layers are unchecked in the layer collision matrix or set apart
        /// with Physics.IgnoreLayerCollision.
        /// </summary>
        static void ProcessPair(int i, int j, float dt)
        {
            ref SimEntry A = ref _entries[i];
            ref SimEntry B = ref _entries[j];
            if (A.rb == null && B.rb == null) return;
            if (A.rb != null && ReferenceEquals(A.rb, B.rb)) return;
            if (!A.s.AabbOverlaps(B.s, ContactMargin)) return;
            long key = PairKey(A.c._physId, B.c._physId);
            if (A.rb != null && B.rb != null && _jointPairs.Count > 0 && _jointPairs.Contains(PairKey(A.rb._physId, B.rb._physId))) return;
            // push the dynamic one as "A"
            if (!A.dynamic && B.dynamic) { int t = i; i = j; j = t; }
            ref SimEntry P = ref _entries[i];
            ref SimEntry Q = ref _entries[j];
            bool trigger = P.trigger || Q.trigger;
            if (trigger)
            {
                if (!PhysGeo.Overlaps(P.s, Q.s)) return;
                Touch(key, ref P, ref Q, true, Vector3.zero, P.s.Center);
                return;
            }
            if (!PhysGeo.Contact(P.s, Q.s, out Vector3 n, out float depth, out Vector3 point) || depth < -ContactMargin) return;
            Vector3 vp = P.rb != null ? P.rb._simVel : Vector3.zero;
            Vector3 vq = Q.rb != null ? Q.rb._simVel : Vector3.zero;
            // A kinematic body touching a static or kinematic collider still gets OnCollisionEnter
            // and OnCollisionExit in this stub, because Touch runs before the dynamic check; Unity
            // sends collision messages only when at least one of the two has a non-kinematic
            // Rigidbody.
            Touch(key, ref P, ref Q, false, vp - vq, point);
            if (!P.dynamic || depth <= 0f) return;
            Resolve(ref P, ref Q, n, depth);
        }

        static void Touch(long key, ref SimEntry P, ref SimEntry Q, bool trigger, Vector3 relVel, Vector3 point)
        {
            if (_touchingNext.ContainsKey(key)) return;
            var ps = new PairState { a = P.c, b = Q.c, trigger = trigger };
            _touchingNext[key] = ps;
            if (_touching.ContainsKey(key)) return;
            _events.Add(new PendingEvent { a = P.c, b = Q.c, ra = P.rb, rb = Q.rb, relVel = relVel, point = point, trigger = trigger });
        }

        static void Resolve(ref SimEntry P, ref SimEntry Q, Vector3 n, float depth)
        {
            Rigidbody a = P.rb, b = Q.dynamic ? Q.rb : null;
            float invA = 1f / a.mass, invB = b != null ? 1f / b.mass : 0f;
            float sum = invA + invB;
            Vector3 corrA = n * (depth * invA / sum);
            MoveBody(a, Freeze(a, corrA));
            if (b != null) MoveBody(b, Freeze(b, -n * (depth * invB / sum)));

            Vector3 vb = Q.rb != null ? Q.rb._simVel : Vector3.zero;
            Vector3 rel = a._velocity - vb;
            float vn = Vector3.Dot(rel, n);
            if (vn >= 0f) return;
            // The normal impulse only cancels the approach speed, so contacts never bounce in this
            // stub; the PhysicMaterial bounciness that Unity applies is not read.
            float jn = -vn / sum;
            a._velocity += n * (jn * invA);
            if (b != null) b._velocity -= n * (jn * invB);
            // friction on the tangential part
            float mu = Friction(P.c, Q.c);
            Vector3 rel2 = a._velocity - (b != null ? b._velocity : vb);
            Vector3 vt = rel2 - n * Vector3.Dot(rel2, n);
            float vtm = vt.magnitude;
            if (vtm > 1e-6f)
            {
                float drop = mu * (-vn) + 0.02f;
                Vector3 dv = vtm <= drop ? vt : vt * (drop / vtm);
                a._velocity -= dv * (invA / sum);
                if (b != null) b._velocity += dv * (invB / sum);
                else a._velocity -= dv * (invB / sum);
            }
            // Contacts never add spin in this stub: angular velocity is only damped by 5% per
            // resolved contact, while Unity turns off-centre contact impulses into torque.
            a._angularVelocity *= 0.95f;
            a._velocity = Freeze(a, a._velocity);
            a._simVel = a._velocity;
            if (b != null) { b._velocity = Freeze(b, b._velocity); b._simVel = b._velocity; }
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

        /// <summary>
        /// Only dynamicFriction is read and always averaged, with 0.6 when no material is set; this
        /// matches Unity's default material (0.6, Average combine), but staticFriction and the
        /// material's frictionCombine mode are ignored here.
        /// </summary>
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
            for (int e = rb._simFirstEntry; e >= 0; e = _entries[e].next) _entries[e].s.Translate(d);
        }

        static void SolveJoints(float dt)
        {
            if (_joints.Count == 0) return;
            for (int iter = 0; iter < 2; iter++)
            {
                for (int i = 0; i < _joints.Count; i++)
                {
                    Joint j = _joints[i];
                    if (j == null || !j.gameObject.activeInHierarchy) continue;
                    Rigidbody a = j.GetComponent<Rigidbody>();
                    if (a == null || a._simSlot < 0) continue;
                    Rigidbody b = j.connectedBody;
                    bool hasB = !ReferenceEquals(b, null);
                    if (hasB && (b == null || b._simSlot < 0)) continue;
                    Transform ta = a.transform, tb = hasB ? b.transform : null;
                    if (!j._configured)
                    {
                        Vector3 wa = ta.TransformPoint(j.anchor);
                        if (j.autoConfigureConnectedAnchor) j.SetConnectedAnchorAuto(hasB ? tb.InverseTransformPoint(wa) : wa);
                        j._relRotation = hasB ? Quaternion.Inverse(tb.rotation) * ta.rotation : ta.rotation;
                        j._configured = true;
                    }
                    bool aDyn = a._simDynamic, bDyn = hasB && b._simDynamic;
                    if (!aDyn && !bDyn) continue;
                    float wA = aDyn ? 1f / a.mass : 0f, wB = bDyn ? 1f / b.mass : 0f, sum = wA + wB;
                    if (j.LocksRotation)
                    {
                        Quaternion rb = hasB ? tb.rotation : Quaternion.identity;
                        if (aDyn) { ta.rotation = Normalize(rb * j._relRotation); a._angularVelocity = bDyn ? b._angularVelocity : Vector3.zero; }
                        else if (bDyn) tb.rotation = Normalize(ta.rotation * Quaternion.Inverse(j._relRotation));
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
                    Vector3 va = aDyn ? a._velocity : a._simVel, vb = hasB ? (bDyn ? b._velocity : b._simVel) : Vector3.zero;
                    Vector3 common = bDyn && aDyn ? (va * (1f / wA) + vb * (1f / wB)) / (1f / wA + 1f / wB) : (aDyn ? vb : va);
                    if (aDyn) { a._velocity = common; a._simVel = common; }
                    if (bDyn) { b._velocity = common; b._simVel = common; }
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
            // Only Enter and Exit messages are sent; Unity also sends OnTriggerStay and
            // OnCollisionStay on every step while a pair keeps touching, which this stub never
            // does.
            string name = e.exit ? "OnCollisionExit" : "OnCollisionEnter";
            Rigidbody ra = e.exit ? (e.a != null ? e.a.attachedRigidbody : null) : e.ra;
            Rigidbody rb = e.exit ? (e.b != null ? e.b.attachedRigidbody : null) : e.rb;
            if (e.a != null) SendTo(e.a, ra, name, MakeCollision(e.b, e.relVel, e.point, e.exit));
            if (e.b != null) SendTo(e.b, rb, name, MakeCollision(e.a, -e.relVel, e.point, e.exit));
        }

        static Collision MakeCollision(Collider other, Vector3 relVel, Vector3 point, bool exit)
        {
            var c = new Collision { _collider = other, _relativeVelocity = relVel };
            // Each Collision here carries a single contact with only its point set, leaving its
            // normal at the default; Unity fills its contacts with a normal and separation as
            // well.
            if (!exit) c._contacts = new[] { new ContactPoint { _point = point } };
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
