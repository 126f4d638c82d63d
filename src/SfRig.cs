/*
 * Holds the per-instance state of a walking mech rig: limb IK data, action timers, and handles for
 * weapons, wings, lasers and funnels. It also defines three self-running effect components. A
 * missile builds its own mesh, launches upward, then steers every frame toward a live DataHandler
 * or a fixed point. On impact or ground contact it calls back into the rig, then destroys itself
 * and detaches its trail. The flash and burst components need Run to be called first; each then
 * fades in Update and destroys its own GameObject when its life runs out. Shared static materials
 * and the cone mesh are built once, on first use.
 */
using System.Collections.Generic;
using System.Reflection;
using Landfall.TABS;
using UnityEngine;
using UnityEngine.Rendering;

namespace HorizonCar {
    public partial class StrikeFreedomRig : MonoBehaviour {
        /// <summary>
        /// Static, so one list is shared by every rig instance.
        /// </summary>
        public static readonly List<StrikeFreedomRig> All = new List<StrikeFreedomRig>();

        // ---------------- IK arrays ----------------
        Transform[] _upper = new Transform[2], _fore = new Transform[2], _hand = new Transform[2];
        Transform[] _thigh = new Transform[2], _shin = new Transform[2], _foot = new Transform[2];
        Vector3[] _hipOff = new Vector3[2], _shoulderOff = new Vector3[2], _elbowOff = new Vector3[2], _wristOff = new Vector3[2];
        Quaternion _pelvisRestRot = Quaternion.identity;
        LegData[] _leg = new LegData[2];
        ArmData[] _arm = new ArmData[2];
        FootState[] _footState = new FootState[2];
        /// <summary>
        /// Boost starts at the profile maximum, so a new rig begins with a full reserve.
        /// </summary>
        float _boost = StrikeFreedomProfile.BoostMax;
        bool _grounded = true;

        // ---------------- action state ----------------
        int _corpsePhase = -1;
        float _spinT = -1f;
        float _spinDir = 1f;
        readonly float[] _punchT = new float[2] { -1f, -1f }, _punchAimDip = new float[2];
        readonly bool[] _punchHook = new bool[2], _punchHit = new bool[2];
        float _stompT = -1f, _kickT = -1f;
        float _aiEngageAt = -1f;
        float _aiHitAt = -99f;
        float _aiShowAt = -9f;
        readonly bool[] _aiPress = new bool[2];
        readonly bool[] _aiHold = new bool[2];

        // ---------------- weapons ----------------
        readonly Transform[] _weaponGo = new Transform[2];
        readonly Vector3[] _muzzleLocal = new Vector3[2];
        readonly Transform[] _saberGo = new Transform[2];
        readonly Vector3[] _saberTipLocal = new Vector3[2];
        readonly float[] _armAim = new float[2];
        float _swingT = -1f;
        readonly float[] _saberT = new float[2] { -1f, -1f };
        readonly bool[] _saberHit = new bool[2];
        float _switchT = -1f;
        int _switchFrom = -1;
        readonly List<Vector3>[] _trailA = { new List<Vector3>(), new List<Vector3>() };
        readonly List<Vector3>[] _trailB = { new List<Vector3>(), new List<Vector3>() };
        float _poseLogT = 1f;
        float _lastWDownTime = -1f;
        Transform[] _nozzle = new Transform[JetNozzleCount];

        /// <summary>
        /// Each pair's x components are negatives of each other, so the second entry mirrors the
        /// first across the YZ plane.
        /// </summary>
        static readonly Vector3[] SfAimU = { new Vector3(0.2f, -0.3f, 0.93f), new Vector3(-0.2f, -0.3f, 0.93f) };
        static readonly Vector3[] SfAimF = { new Vector3(-0.03f, 0.05f, 0.998f), new Vector3(0.03f, 0.05f, 0.998f) };
        static readonly Vector3 CamDriveOffset = new Vector3(0.9f, 6.4f, -12.6f);
        /// <summary>
        /// One sign per entry of the two-entry arrays, used to mirror values between them.
        /// </summary>
        static readonly float[] SfWingSign = { 1f, -1f };
        static readonly Vector3 RamHalfRef = new Vector3(1.35f, 2.4f, 1.35f);

        float _funnelScale = 1f;
        /// <summary>
        /// Eight fixed points: four with positive x and four with negative x.
        /// </summary>
        static readonly Vector3[] SfFunnelTip = new Vector3[] {
            new Vector3(8.8698f, 0.9485f, 9.3427f), new Vector3(7.1638f, -2.0468f, 9.5922f),
            new Vector3(5.7409f, 5.884f, 7.9802f), new Vector3(3.6909f, -6.3595f, 8.5037f),
            new Vector3(-3.5973f, -5.9132f, 10.4906f), new Vector3(-4.1252f, 5.6743f, 8.4086f),
            new Vector3(-6.1517f, -2.4286f, 10.0923f), new Vector3(-7.2308f, 1.254f, 10.1594f)
	    }; static readonly float[] SfWebSeed = { -38f, -10f, 20f };
        /// <summary>
        /// Seven offsets evenly spaced in thirds from -1 to 1, symmetric about 0.
        /// </summary>
        static readonly float[] LwColOff = { -1f, -0.67f, -0.33f, 0f, 0.33f, 0.67f, 1f };
		  readonly Transform[] _wingStreak = new Transform[16];
		  readonly MeshRenderer[] _wingStreakMr = new MeshRenderer[16];
		  readonly Material[] _wingStreakMat = new Material[16];
		  readonly Mesh[] _wingWebMesh = new Mesh[30];
		  readonly Material[] _wingWebMat = new Material[30];
		  /// <summary>
		  /// Each web mesh has two UV arrays, an unchanged base copy and a working copy, so the
		  /// working UVs can be rebuilt from the base rather than drift.
		  /// </summary>
		  readonly Vector2[][] _wingWebBaseUv = new Vector2[30][];
		  readonly Vector2[][] _wingWebUv = new Vector2[30][];
		  readonly Color[] _wingWebCol = new Color[30];
                readonly float[] _lwGlowSet = new float[LightWingSets];
                readonly List<Material> _eyeMats = new List<Material>();
                Light[] _eyeLights = new Light[2];
		  readonly Transform[] _wingGO = new Transform[2];
		  readonly Vector3[] _wingBase = new Vector3[2];
        readonly List<MeshRenderer> _wingProcRenderers = new List<MeshRenderer>();
        int _wingState = -1;
        readonly bool[] _laserOn = new bool[2], _pressOn = new bool[2];
        readonly float[] _pressT = new float[2], _laserTick = new float[2]; readonly bool[] _chargeSnd = new bool[2];
        LineRenderer[] _laserCore = new LineRenderer[2], _laserGlow = new LineRenderer[2];
        Light[] _laserLamp = new Light[2];
        readonly float[] _laserBoomT = new float[2];

        readonly Transform[] _chargeOrb = new Transform[2];
        readonly MeshRenderer[] _chargeOrbMr = new MeshRenderer[2];
        readonly Light[] _chargeLamp = new Light[2];
        readonly Transform[] _funnelPod = new Transform[StrikeFreedomProfile.FunnelCount];
        readonly Transform[] _funnelOrb = new Transform[StrikeFreedomProfile.FunnelCount];
        readonly Material[] _funnelOrbMat = new Material[StrikeFreedomProfile.FunnelCount];
        readonly Light[] _funnelLamp = new Light[StrikeFreedomProfile.FunnelCount];
        readonly LineRenderer[] _funnelBeamG = new LineRenderer[StrikeFreedomProfile.FunnelCount],
                                 _funnelBeamC = new LineRenderer[StrikeFreedomProfile.FunnelCount];
        readonly Vector3[] _funnelFrom = new Vector3[StrikeFreedomProfile.FunnelCount];
        readonly Quaternion[] _funnelQLocal = new Quaternion[StrikeFreedomProfile.FunnelCount];
        readonly float[] _funnelTick = new float[StrikeFreedomProfile.FunnelCount];
        readonly float[] _funnelBoomT = new float[StrikeFreedomProfile.FunnelCount];

        /// <summary>
        /// Keyed by DataHandler, so each unit has at most one float entry at a time.
        /// </summary>
        private readonly Dictionary<DataHandler, float> _hitCd = new Dictionary<DataHandler, float>();
        /// <summary>
        /// Resolved once by reflection because the field is private to MouseLook; GetField returns
        /// null if no such instance field exists.
        /// </summary>
        static readonly FieldInfo MlPitchField = typeof(MouseLook).GetField("m_currentX", BindingFlags.NonPublic | BindingFlags.Instance);

        struct ArmData {
            public float LU, LF;
            public Vector3 UpperDir, ForeDir;
            public Quaternion UpperBindQ, ForeBindQ;
            public float OutSign;
        }

        /// <summary>
        /// Vector3 is a value type and cannot be null, so HasBlend and HasAirLocal record whether
        /// Blend and AirLocal currently hold a meaningful value.
        /// </summary>
        struct FootState {
            public bool Swinging;
            public Vector3 Plant, Prev, Next;
            public float SwingT;
            public Vector3 Blend;
            public bool HasBlend;
            public Vector3 AirLocal;
            public bool HasAirLocal;
            public float StompCd;
            public float PitchSmooth;
        }

        struct GroundInfo {
            public Vector3 Point;
            public Vector3 Normal;
        }

        enum IK { Fwd, Back, Left, Right }

        struct LegData {
            public float L1, L2;
            public Vector3 ThighDir, CalfDir;
            public Quaternion ThighBindQ, CalfBindQ;
            public float Splay, Sole, ToeFwd, HeelBack;
        }

        /// <summary>
        /// Records a transform's local position, rotation and scale, along with its rigidbodies,
        /// colliders and renderers; WasKinematic holds one flag per entry so those states can be
        /// put back later.
        /// </summary>
        struct SavedDriver {
            public Transform Root;
            public Vector3 LocalPos;
            public Quaternion LocalRot;
            public Vector3 LocalScale;
            public Rigidbody[] Rbs;
            public Collider[] Colliders;
            public Renderer[] Renderers;
            public bool[] WasKinematic;
        }
    }
    /// <summary>
    /// Init must run before the first Update, because the art, trail, launch velocity and rig
    /// callback are all set there.
    /// </summary>
    public class StrikeFreedomMissile : MonoBehaviour {
        StrikeFreedomRig _rig; Vector3 _target; Vector3 _vel; float _speed = 16f; DataHandler _homing;
        float _age; ParticleSystem _trail; Transform _flame; Vector3 _flameBase; float _flickerSeed;
        /// <summary>
        /// One generator is shared by all missiles, so missiles created in the same frame still
        /// draw different launch jitter and flicker seeds.
        /// </summary>
        static readonly System.Random _rng = new System.Random();
        float _kScale = 1f;
        static Material _bodyMat, _noseMat, _finMat, _flameMat;
        static Mesh _coneMesh;
        /// <summary>
        /// All four materials are created together, so checking only the body material is enough to
        /// skip the whole rebuild.
        /// </summary>
        static void EnsureMats() {
            if (_bodyMat != null) return;
            var sh = Shader.Find("Standard");
            _bodyMat = new Material(sh); _bodyMat.color = new Color(0.8f, 0.81f, 0.84f);
            _bodyMat.SetFloat("_Glossiness", 0.62f); _bodyMat.SetFloat("_Metallic", 0.25f);
            var trim = new Color(0.16f, 0.17f, 0.19f);
            _noseMat = new Material(sh); _noseMat.color = new Color(0.62f, 0.09f, 0.07f);
            _noseMat.SetFloat("_Glossiness", 0.55f);
            _finMat = new Material(sh); _finMat.color = trim;
            _finMat.SetFloat("_Glossiness", 0.45f); _finMat.SetFloat("_Metallic", 0.4f);
            _flameMat = new Material(sh);
            _flameMat.color = new Color(1f, 0.55f, 0.18f);
            _flameMat.EnableKeyword("_EMISSION");
            // Scaling the emission colour by 2.4 pushes it above 1 so the flame reads as glowing.
            _flameMat.SetColor("_EmissionColor", new Color(1f, 0.42f, 0.1f) * 2.4f);
        }
        /// <summary>
        /// Builds a 16-segment cone with its apex at (0,1,0) and a base of radius 0.5 at y=0. The
        /// mesh has 51 vertices: the apex, one side ring, and two caps of one centre plus 16 ring
        /// vertices each. It is cached after the first build.
        /// </summary>
        internal static Mesh ConeMesh {
            get {
                if (_coneMesh != null) return _coneMesh;
                var v = new List<Vector3>(); var u = new List<Vector2>(); var tris = new List<int>();
                v.Add(new Vector3(0f, 1f, 0f)); u.Add(new Vector2(0.5f, 1f));
                for (int k = 0; k < 16; k++) {
                    float a = k / 16f * Mathf.PI * 2f;
                    v.Add(new Vector3(0.5f * Mathf.Cos(a), 0f, 0.5f * Mathf.Sin(a)));
                    u.Add(new Vector2(k / 16f, 0f));
                }
                for (int k = 0; k < 16; k++) {
                    // The wrap makes the last segment close the ring: at k=15, i=16 and j=1.
                    int i = 1 + k, j = 1 + (k + 1) % 16;
                    tris.Add(0); tris.Add(j); tris.Add(i);
                }
                // The two base discs are wound in opposite directions, so the base shows from both
                // sides. They get their own ring vertices so RecalculateNormals does not blend cap
                // normals into the side normals.
                for (int f = 0; f < 2; f++) {
                    int c = v.Count; v.Add(Vector3.zero); u.Add(new Vector2(0.5f, 0.5f));
                    int r0 = v.Count;
                    for (int k = 0; k < 16; k++) {
                        float a = k / 16f * Mathf.PI * 2f;
                        v.Add(new Vector3(0.5f * Mathf.Cos(a), 0f, 0.5f * Mathf.Sin(a)));
                        u.Add(new Vector2(k / 16f, 0f));
                    }
                    for (int k = 0; k < 16; k++) {
                        int i = r0 + k, j = r0 + (k + 1) % 16;
                        if (f == 0) { tris.Add(c); tris.Add(i); tris.Add(j); }
                        else { tris.Add(c); tris.Add(j); tris.Add(i); }
                    }
                }
                var m = new Mesh { name = "GND_cone" };
                m.SetVertices(v);
                m.SetUVs(0, u);
                m.SetTriangles(tris, 0);
                m.RecalculateNormals(); m.RecalculateBounds();
                _coneMesh = m; return m;
            }
        }
        public void Init(StrikeFreedomRig rig, Vector3 target, Vector3 start, float k, DataHandler homing) {
            _rig = rig; _target = target; _homing = homing; _kScale = k;
            // Body size grows with k; for example, k=1 gives S=0.78.
            float S = 0.62f + 0.16f * k;
            EnsureMats();
            var art = new GameObject("art");
            art.transform.SetParent(transform, false);
            // A 90 degree turn about X maps local +Y onto +Z, so the Y-aligned primitives and cone
            // point along the missile's forward axis.
            art.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            var body = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            // Colliders are removed so the art cannot collide with anything; Object.Destroy takes
            // effect at the end of the frame.
            Object.Destroy(body.GetComponent<Collider>()); body.transform.SetParent(art.transform, false);
            // The cylinder primitive is two units tall, so a Y scale of 0.43*S places its ends at
            // plus and minus 0.43*S, where the nose and nozzle are attached.
            body.transform.localScale = new Vector3(0.085f * S, 0.43f * S, 0.085f * S);
            body.GetComponent<MeshRenderer>().sharedMaterial = _bodyMat;
            var nose = new GameObject("nose");
            nose.transform.SetParent(art.transform, false);
            nose.transform.localPosition = new Vector3(0f, 0.43f * S, 0f);
            nose.transform.localScale = new Vector3(0.085f * S, 0.3f * S, 0.085f * S);
            nose.AddComponent<MeshFilter>().sharedMesh = StrikeFreedomMissile.ConeMesh;
            nose.AddComponent<MeshRenderer>().sharedMaterial = _noseMat;
            var noz = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            Object.Destroy(noz.GetComponent<Collider>()); noz.transform.SetParent(art.transform, false);
            noz.transform.localPosition = new Vector3(0f, -0.43f * S, 0f);
            noz.transform.localScale = new Vector3(0.075f * S, 0.035f * S, 0.075f * S);
            noz.GetComponent<MeshRenderer>().sharedMaterial = _finMat;
            for (int f = 0; f < 4; f++) {                                    // 4 tail fins
                float ang = f * 90f * Mathf.Deg2Rad;
                var rad = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                var fin = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Object.Destroy(fin.GetComponent<Collider>()); fin.transform.SetParent(art.transform, false);
                fin.transform.localPosition = rad * (0.085f * S) + new Vector3(0f, -0.34f * S, 0f);
                // LookRotation aims each fin's local Z outward along its radius, so the 0.13*S Z
                // scale becomes the fin's outward depth.
                fin.transform.localRotation = Quaternion.LookRotation(rad, Vector3.up);
                fin.transform.localScale = new Vector3(0.03f * S, 0.2f * S, 0.13f * S);
                fin.GetComponent<MeshRenderer>().sharedMaterial = _finMat;
            }
            float flameLen = 0.46f * S;
            var flame = new GameObject("flame");
            flame.transform.SetParent(art.transform, false);
            // The cone's apex sits at local +1, so this offset puts the apex at the nozzle and the
            // base flameLen further back, making the flame widen toward the rear.
            flame.transform.localPosition = new Vector3(0f, -0.43f * S - flameLen, 0f);
            flame.transform.localScale = new Vector3(0.09f * S, flameLen, 0.09f * S);
            flame.AddComponent<MeshFilter>().sharedMesh = StrikeFreedomMissile.ConeMesh;
            flame.AddComponent<MeshRenderer>().sharedMaterial = _flameMat;
            _flame = flame.transform; _flameBase = flame.transform.localScale;
            // A random offset of 0 to 10 into the Perlin noise keeps missiles from flickering in
            // step.
            _flickerSeed = (float)(_rng.NextDouble() * 10.0);
            _trail = rig.NewMissileTrail(transform);

            // Forward is flattened to the ground plane. If it is nearly vertical, Vector3.back is
            // used instead so Normalize never works on a near-zero vector.
            var f0 = rig.transform.forward; f0.y = 0f;
            if (f0.sqrMagnitude < 0.01f) f0 = Vector3.back;
            f0.Normalize();
            // Homing missiles launch up and forward, non-homing ones up and backward, each with up
            // to 1.5 units of sideways jitter. Only the direction carries over, because Update
            // rescales the velocity to the current speed.
            _vel = homing != null
                ? Vector3.up * 11f + f0 * 5f + rig.transform.right * (float)((_rng.NextDouble() - 0.5) * 3.0)
                : Vector3.up * 11f - f0 * 4f + rig.transform.right * (float)((_rng.NextDouble() - 0.5) * 3.0);
            transform.rotation = Quaternion.LookRotation(_vel.normalized);
        }

        void Update() {
            // The 0.05 s cap limits how far a missile can jump after a long frame. Near-zero
            // steps, such as when time is paused, return early.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            if (dt <= 1e-5f) return;
            _age += dt;
            var home = _homing;
            // Homing only begins after 0.3 s. Until then, or if the target is gone or dead, the
            // missile steers toward the fixed _target point.
            bool ok = home != null && home.mainRig != null && !home.Dead && _age > 0.3f;
            // Speed starts at 16 and moves toward 40 when homing or 54 otherwise, at 32 per
            // second; reaching 40 from 16 takes 0.75 s.
            _speed = Mathf.MoveTowards(_speed, ok ? 40f : 54f, 32f * dt);
            var tgtPos = ok ? home.mainRig.position + Vector3.up * (0.55f * _kScale) : _target;
            var to = tgtPos - transform.position;
            float dist = to.magnitude;
            var dir = _vel.sqrMagnitude > 0.01f ? _vel.normalized : transform.forward;
            if (dist > 0.01f) {
                // Turn rate drops as distance grows. With k=1 and dist=11, the clamp gives 0.5 and
                // the rate is 290 degrees per second; at 22 units or more it is 150.
                float turn = ok ? Mathf.Lerp(430f, 150f, Mathf.Clamp01(dist / (22f * _kScale))) : 320f;
                // A magnitude delta of 0 keeps dir at unit length.
                dir = Vector3.RotateTowards(dir, to / dist, Mathf.Deg2Rad * turn * dt, 0f);
            }
            _vel = dir * _speed;
            // The droop is applied after scaling, so on the next frame it bends the direction
            // downward instead of adding to the speed.
            if (!ok) _vel.y -= 3.5f * dt;
            transform.position += _vel * dt;
            transform.rotation = Quaternion.LookRotation(dir);
            if (_flame != null) {
                float flick = 0.8f + 0.4f * Mathf.PerlinNoise(Time.time * 16f + _flickerSeed, 0.37f);
                _flame.localScale = new Vector3(_flameBase.x, _flameBase.y * flick, _flameBase.z * flick);
            }
            bool ground = false;
            // The ray only runs while descending. It starts 3 units up so it can still find ground
            // the missile has just dipped below. Triggers and colliders with a rigidbody are
            // ignored, so units are never treated as ground.
            if (dir.y < 0f && Physics.Raycast(transform.position + Vector3.up * 3f, Vector3.down, out var hitI, 300f, -1, QueryTriggerInteraction.Ignore) && hitI.collider.attachedRigidbody == null)
                if (transform.position.y <= hitI.point.y + 0.5f * _kScale) ground = true;
            // A homing hit is a proximity check scaled by k. A non-homing hit is either proximity
            // or dropping below the target's height after 0.4 s.
            bool hit = ok
                ? dist < 2.6f * _kScale
                : (dist < 2.4f || (transform.position.y <= _target.y + 0.25f && _age > 0.4f));
            // Reaching 7 s removes the missile without calling MissileImpact.
            if (hit || ground || _age > 7f) {
                if ((hit || ground) && _rig != null) _rig.MissileImpact(transform.position);
                Cleanup();
            }
        }
        void Cleanup() {
            // The trail is unparented, keeping its world position, so it can outlive the missile;
            // it stops emitting, clears its particles, and is destroyed 0.9 s later.
            if (_trail != null) {
                _trail.transform.SetParent(null, true);
                _trail.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                Object.Destroy(_trail.gameObject, 0.9f);
            }
            Object.Destroy(gameObject);
        }
    }

    /// <summary>
    /// Run must be called before the first Update; otherwise _light is null and the object destroys
    /// itself at once.
    /// </summary>
    public class StrikeFreedomMissileFlash : MonoBehaviour {
        const float Peak = 7f;
        Light _light; float _life, _maxLife;
        public void Run(float life, float range, Color color) {
            _life = _maxLife = life;
            _light = gameObject.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.range = range;
            _light.color = color;
            _light.intensity = Peak;
        }
        void Update() {
            if (_light == null) { Destroy(gameObject); return; }
            _life -= Time.deltaTime;
            if (_life <= 0f) { Destroy(gameObject); return; }
            float k = _life / _maxLife;
            // Intensity falls with the square of the remaining fraction; halfway through its life
            // it is 7*0.25 = 1.75.
            _light.intensity = Peak * k * k;
        }
    }
    /// <summary>
    /// Run creates an additive sphere and a point light; Update then grows the sphere while fading
    /// both, and the object destroys itself when its life ends.
    /// </summary>
    public class StrikeFreedomBurst : MonoBehaviour {
        const float StartScale = 0.22f;
        const float PeakIntensity = 7f;
        Material _mat; Transform _core; Light _light; Color _col;
        float _life, _maxLife, _peak;
        public void Run(float life, float peakScale, Color color) {
            _life = _maxLife = life; _peak = peakScale; _col = color;
            // The chain tries several additive shaders and falls back to Sprites/Default, since
            // Shader.Find returns null when a shader is not present.
            var sh = Shader.Find("Legacy Shaders/Particles/Additive")
                     ?? Shader.Find("Particles/Additive") ?? Shader.Find("Sprites/Default");
            _mat = new Material(sh);
            // Legacy particle shaders tint through _TintColor, while others use the main colour,
            // so both are set.
            if (_mat.HasProperty("_TintColor")) _mat.SetColor("_TintColor", color);
            _mat.color = color;
            var core = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Destroy(core.GetComponent<Collider>());
            core.name = "burst_core";
            core.transform.SetParent(transform, false);
            core.transform.localScale = Vector3.one * StartScale;
            var mr = core.GetComponent<MeshRenderer>();
            // Assigning mr.material gives the renderer this burst's own material, which OnDestroy
            // later frees.
            mr.material = _mat; mr.shadowCastingMode = ShadowCastingMode.Off;
            _core = core.transform;
            _light = gameObject.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.range = peakScale * 2.4f;
            _light.color = color;
            _light.intensity = PeakIntensity;
        }
        void Update() {
            _life -= Time.deltaTime;
            // If Run was never called, life is zero and the first Update destroys the object.
            if (_life <= 0f) { Destroy(gameObject); return; }
            float t = Mathf.Clamp01(1f - _life / _maxLife);              // 0 birth -> 1 death
            // This is an ease-out curve: at t=0.5 the scale is already 75% of the way from
            // StartScale to the peak.
            float grow = 1f - (1f - t) * (1f - t);                       // fast open, slow settle
            if (_core != null) _core.localScale = Vector3.one * Mathf.Lerp(StartScale, _peak, grow);
            if (_mat != null) {
                // Alpha follows (1-t) squared, so at t=0.5 it is 0.25.
                var c = _col; c.a = (1f - t) * (1f - t);
                if (_mat.HasProperty("_TintColor")) _mat.SetColor("_TintColor", c);
                _mat.color = c;
            }
            if (_light != null) { float k = 1f - t; _light.intensity = PeakIntensity * k * k; }
        }
        /// <summary>
        /// The material was created with new Material, so it must be destroyed explicitly or it
        /// outlives the burst.
        /// </summary>
        void OnDestroy() { if (_mat != null) Object.Destroy(_mat); }
    }

}
