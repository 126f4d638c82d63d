using System;
using System.IO;
using System.Text;
using System.Threading;
using UnityEngine;
using Object = UnityEngine.Object;

namespace HorizonCar
{
    /// <summary>
    /// A glowing round fired by the Strike Freedom rig. It travels in a straight line, ray-checks
    /// its motion each frame, and bursts on the first unit or surface it meets, on the ground, or
    /// when its life runs out.
    /// </summary>
    public class StrikeFreedomBolt : MonoBehaviour
    {
        /// <summary>
        /// Places and aims the round, then builds its look: a stretched core, a wider halo,
        /// a short trail and a point light, all scaled by <paramref name="k"/>.
        /// </summary>
        public void Init(StrikeFreedomRig rig, Vector3 dir, Vector3 from, float k)
        {
            _rig = rig;
            _k   = k;
            // A zero direction would give LookRotation nothing to aim along, so forward is used
            // instead.
            Vector3 d = dir.sqrMagnitude > 0.00001f ? dir.normalized : Vector3.forward;
            transform.position = from;
            transform.rotation = Quaternion.LookRotation(d, Vector3.up);
            // Speed falls as k grows: 150 * 1.857 / k, so the default k of 1.857 gives 150 units
            // per second and k = 3.714 gives 75.
            _vel = d * (150f / k * 1.857f);

            var core = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // The colliders are removed so the round's own spheres never show up in its raycasts.
            Object.Destroy(core.GetComponent<Collider>());
            core.name = "bolt_core";
            core.transform.SetParent(transform, false);
            core.transform.localScale = new Vector3(0.19f, 0.19f, 1.35f) * k; // lateral core to flight axis, axis stretched
            var cr = core.GetComponent<MeshRenderer>();
            cr.material = GlowMat(new Color(0.72f, 1.00f, 0.60f));
            cr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            var halo = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Object.Destroy(halo.GetComponent<Collider>());
            halo.name = "bolt_halo";
            halo.transform.SetParent(transform, false);
            halo.transform.localScale = new Vector3(0.55f, 0.55f, 2.1f) * k; // lateral glow to flight axis, axis stretched
            var hr = halo.GetComponent<MeshRenderer>();
            hr.material = GlowMat(new Color(0.24f, 0.95f, 0.32f));
            hr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            var wake = gameObject.AddComponent<TrailRenderer>();
            wake.material = GlowMat(new Color(0.30f, 1.00f, 0.42f, 0.9f));
            wake.time = 0.3f;
            // `k` keeps the trail scaled with the bolt.
            wake.minVertexDistance = 0.05f * k;
            wake.startWidth = 0.62f * k;
            wake.endWidth   = 0f;
            wake.numCapVertices = 2;
            wake.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            wake.receiveShadows    = false;
            wake.autodestruct      = false;   // the trail lives until the round destroys its GameObject
            var grad = new Gradient();
            grad.SetKeys(
                new[]{ new GradientColorKey(new Color(0.58f, 1.00f, 0.62f), 0f),
                       new GradientColorKey(new Color(0.16f, 0.92f, 0.34f), 1f) },
                new[]{ new GradientAlphaKey(0.95f, 0f), new GradientAlphaKey(0.5f, 0.45f), new GradientAlphaKey(0f, 1f) });
            wake.colorGradient = grad;

            var glow = gameObject.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = new Color(0.38f, 1.00f, 0.45f);
            glow.range = 16f * k;
            glow.intensity = 2.6f;
        }

        /// <summary>An additive particle material tinted <paramref name="c"/>, falling back to the sprite shader.</summary>
        private static Material GlowMat(Color c)
        {
            var m = new Material(Shader.Find("Legacy Shaders/Particles/Additive")
                              ?? Shader.Find("Particles/Additive")
                              ?? Shader.Find("Sprites/Default"));
            // The legacy particle shaders tint through _TintColor, while the sprite fallback uses
            // the main color.
            if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", c);
            m.color = c;
            return m;
        }

        /// <summary>
        /// Moves the round along its flight line, ray-checking the whole step ahead so a fast round
        /// cannot pass through a body between frames.
        /// </summary>
        private void Update()
        {
            // Destroy only takes effect at the end of the frame. The flag stops further movement
            // until then.
            if (_done) return;
            // A frame hitch would otherwise throw the ray far ahead; cap the step.
            float frame = Mathf.Min(Time.deltaTime, 0.05f);
            // Life drains by the capped step too, so it measures flight time rather than wall
            // time. At the default speed, 1.8 s covers about 270 units.
            _life  -= frame;

            Vector3 step = _vel.normalized;
            float   dist = _vel.magnitude * frame;

            // The ray reaches 0.6 * _k past this frame's step, so the round bursts slightly before
            // reaching a body.
            RaycastHit[] hits = Physics.RaycastAll(transform.position, step, dist + 0.6f * _k, ~0, QueryTriggerInteraction.Ignore);
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (var h in hits)
            {
                // The shooter travels with the round; its own hull is never a valid target.
                if (_rig != null && h.collider.transform.root == _rig.transform.root) continue;
                var dh = h.collider.GetComponentInParent<DataHandler>();
                // A dead unit still stops the round, but it bursts without dealing damage.
                if (dh != null && !dh.Dead)
                {
                    // At the default k the fourth argument is 11 * 1.857 * 0.5 ≈ 10.2.
                    if (_rig != null) _rig.ApplyHit(dh, h.point, 700f, 11f * _k * 0.5f, 0.25f);
                    Detonate(h.point, true);
                    return;
                }
                Detonate(h.point, false);
                return;
            }

            float gy = GroundBelow(transform.position);
            // Values above -9000 mean GroundBelow found ground. The round bursts within 0.3 * _k
            // of it.
            if (gy > -9000f && transform.position.y <= gy + 0.3f * _k)
            {
                Detonate(new Vector3(transform.position.x, gy, transform.position.z), false);
                return;
            }

            transform.position += step * dist;
            if (_life <= 0f) Detonate(transform.position, false);
        }

        /// <summary>
        /// The highest upward-facing non-unit surface a downward ray finds under <paramref name="p"/>,
        /// or -9999 when there is none.
        /// </summary>
        private static float GroundBelow(Vector3 p)
        {
            // The ray starts 4 units above p and runs 8, so only surfaces within 4 units above or
            // below p count.
            var hits = Physics.RaycastAll(new Vector3(p.x, p.y + 4f, p.z), Vector3.down, 8f, ~0, QueryTriggerInteraction.Ignore);
            float best = -9999f;
            for (int i = 0; i < hits.Length; ++i)
            {
                // Vehicles are skipped so that a roof is never taken for ground.
                if (hits[i].collider.GetComponentInParent<DataHandler>() != null) continue;
                // A normal y below 0.4 means a slope steeper than about 66°, which is treated as
                // wall, not ground.
                if (hits[i].normal.y < 0.4f) continue;
                if (hits[i].point.y > best) best = hits[i].point.y;
            }
            return best;
        }

        /// <summary>
        /// Ends the round once: the rig plays the burst if present, otherwise a plain flash is spawned.
        /// </summary>
        private void Detonate(Vector3 at, bool unitHit)
        {
            // This guard makes a second call in the same frame do nothing, so only one burst
            // plays.
            if (_done) return;
            _done = true;
            if (_rig != null) _rig.BoltBurst(at, _k, unitHit);
            else
            {
                var go = new GameObject("HZD_BoltFlash");
                go.transform.position = at;
                go.AddComponent<StrikeFreedomBurst>().Run(0.36f, 4.4f * _k, new Color(1.00f, 0.62f, 0.22f));
            }
            Object.Destroy(gameObject);
        }

        private StrikeFreedomRig _rig;
        private Vector3 _vel;
        private float   _life = 1.8f;
        private float   _k    = 1.857f;
        private bool    _done;
    }

    /// <summary>
    /// One wing model, parsed from an SFWM file on a background thread and turned into a
    /// multi-submesh <see cref="Mesh"/> on the main thread.
    /// </summary>
    internal sealed class StrikeFreedomWingModel
    {
        internal static readonly StrikeFreedomWingModel Open = new StrikeFreedomWingModel("expanded wing");
        internal static readonly StrikeFreedomWingModel Funnel = new StrikeFreedomWingModel("funnel wing");

        private StrikeFreedomWingModel(string label) { _label = label; }

        internal bool HasFailed { get { return _failed; } }
        internal bool IsReady   { get { return _mesh != null; } }
        internal Mesh Shared    { get { return _mesh; } }
        internal Part[] Split   { get { return _parts; } }

        internal void StartLoad(string path)
        {
            // Later calls are ignored even after a failure, so a model loads at most once.
            if (_started) return;
            _started = true;
            // Errors are caught inside the thread and recorded as a failure rather than left
            // unhandled.
            var t = new Thread(() => {
                try { Parse(path); }
                catch (Exception e) { Fail(e); }
            });
            t.IsBackground = true;
            t.Start();
        }

        private void Fail(Exception e)
        {
            _failed = true;
            CarLog.Error("[StrikeFreedom] " + _label + " load failed: " + e);
        }

        /// <summary>One material group: its name and its range in the index buffer.</summary>
        internal sealed class Part
        {
            public string Material;
            public int    IndexStart;
            public int    IndexCount;
        }

        private sealed class Payload
        {
            public float[] Pos;
            public float[] Uv;
            public float[] Nrm;
            public int[]   Idx;
            public Part[]  Parts;
        }

        private void Parse(string path)
        {
            if (!File.Exists(path))
            {
                CarLog.Warn("[StrikeFreedom] " + _label + " not found: " + path);
                _failed = true;
                return;
            }
            byte[] b = File.ReadAllBytes(path);
            // The 20 bytes are the four magic bytes plus four int32 header fields.
            if (b.Length < 20 || b[0] != (byte)'S' || b[1] != (byte)'F' || b[2] != (byte)'W' || b[3] != (byte)'M')
            {
                CarLog.Warn("[StrikeFreedom] " + _label + " header mismatch, ignoring: " + path);
                _failed = true;
                return;
            }
            int o = 4;
            int ver  = BitConverter.ToInt32(b, o); o += 4;   // layout is little-endian, and so is where this is compiled
            int verts = BitConverter.ToInt32(b, o); o += 4;
            int idxN  = BitConverter.ToInt32(b, o); o += 4;
            int subs  = BitConverter.ToInt32(b, o); o += 4;
            // Each vertex takes 32 bytes (12 position, 8 UV, 12 normal), each index 4, and each
            // group at least 8 for its length and count fields. For example, 100 vertices, 300
            // indices and 2 groups need 20 + 3200 + 1200 + 16 = 4436 bytes.
            int need = 20 + verts * 32 + idxN * 4 + subs * 8;
            if (ver != 1 || verts <= 0 || idxN <= 0 || subs <= 0 || b.Length < need)
            {
                CarLog.Warn("[StrikeFreedom] " + _label + " header invalid: v" + ver + " verts=" + verts + " idx=" + idxN + " sub=" + subs + " bytes=" + b.Length + " wanted=" + need);
                _failed = true;
                return;
            }

            var pay = new Payload();
            pay.Pos = new float[verts * 3];
            pay.Uv  = new float[verts * 2];
            pay.Nrm = new float[verts * 3];
            pay.Idx = new int[idxN];
            // Sections are planar, not interleaved: all positions, then UVs, normals and indices.
            Buffer.BlockCopy(b, o, pay.Pos, 0, verts * 12); o += verts * 12;
            Buffer.BlockCopy(b, o, pay.Uv , 0, verts * 8);  o += verts * 8;
            Buffer.BlockCopy(b, o, pay.Nrm, 0, verts * 12); o += verts * 12;
            Buffer.BlockCopy(b, o, pay.Idx, 0, idxN * 4);   o += idxN * 4;
            pay.Parts = new Part[subs];
            int ci = 0;
            for (int i = 0; i < subs; ++i)
            {
                // A group record is an int32 name length, the ASCII name, then an int32 index
                // count. A name or count running past the end throws, and the thread's catch turns
                // that into a failure.
                int nl = BitConverter.ToInt32(b, o); o += 4;
                string mat = Encoding.ASCII.GetString(b, o, nl); o += nl;
                int cnt = BitConverter.ToInt32(b, o); o += 4;
                // Groups take consecutive index ranges in file order, so each start is the running
                // total of earlier counts.
                pay.Parts[i] = new Part { Material = mat, IndexStart = ci, IndexCount = cnt };
                ci += cnt;
            }
            // The groups must cover the index buffer exactly, neither short nor past its end.
            if (ci != idxN)
            {
                CarLog.Warn("[StrikeFreedom] " + _label + " submeshes cover " + ci + " indices but the header says " + idxN);
                _failed = true;
                return;
            }
            // The payload is published only after every check passes, so PumpBuild never sees
            // half-parsed data.
            lock (Lock) { _parsed = pay; }
            CarLog.Log("[StrikeFreedom] " + _label + " parsed: verts=" + verts + " tris=" + (idxN / 3) + " groups=" + subs);
        }

        /// <summary>
        /// Builds the mesh from the parsed data; must run on the main thread, which
        /// <see cref="StrikeFreedomRig"/> does. Returns true once the mesh exists.
        /// </summary>
        internal bool PumpBuild()
        {
            // Once failed, this returns false on every call and never retries.
            if (_mesh != null || _failed) return _mesh != null;
            Payload pay;
            lock (Lock) { pay = _parsed; }
            if (pay == null) return false;
            try
            {
                int n = pay.Pos.Length / 3;
                var v = new Vector3[n];
                for (int i = 0; i < n; ++i) v[i] = new Vector3(pay.Pos[i * 3], pay.Pos[i * 3 + 1], pay.Pos[i * 3 + 2]);
                var u = new Vector2[n];
                for (int i = 0; i < n; ++i) u[i] = new Vector2(pay.Uv[i * 2], pay.Uv[i * 2 + 1]);
                var nm = new Vector3[n];
                for (int i = 0; i < n; ++i) nm[i] = new Vector3(pay.Nrm[i * 3], pay.Nrm[i * 3 + 1], pay.Nrm[i * 3 + 2]);

                var mesh = new Mesh { name = "strikefreedom_" + _label.Replace(' ', '_') };
                // 32-bit indices let meshes above 65535 vertices index correctly.
                mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                mesh.SetVertices(v);
                mesh.SetUVs(0, u);
                mesh.SetNormals(nm);
                // The submesh count must be set before any SetTriangles call names a submesh
                // index.
                mesh.subMeshCount = pay.Parts.Length;
                for (int i = 0; i < pay.Parts.Length; ++i)
                {
                    var tri = new int[pay.Parts[i].IndexCount];
                    Array.Copy(pay.Idx, pay.Parts[i].IndexStart, tri, 0, tri.Length);
                    // Bounds are computed once after all groups instead of once per group.
                    mesh.SetTriangles(tri, i, false);
                }
                mesh.RecalculateBounds();
                // The parts are set before the mesh, so once IsReady is true, Split is filled.
                _parts = pay.Parts;
                _mesh  = mesh;
                CarLog.Log("[StrikeFreedom] " + _label + " mesh built: " + n + " verts, " + (pay.Idx.Length / 3) + " tris, " + mesh.subMeshCount + " submesh");
            }
            catch (Exception e)
            {
                // A build error also marks the model failed, so later pumps stop trying.
                Fail(e);
            }
            return _mesh != null;
        }

        private readonly string _label;
        private readonly object Lock = new object();
        private Payload _parsed;
        private Mesh    _mesh;
        private Part[]  _parts;
        private bool    _started;
        private bool    _failed;
    }
}
