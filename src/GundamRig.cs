/*
 * Turns a spawned unit into a large walking and flying mech that it moves itself rather than
 * through physics. Start waits for the unit's data and the model factory, then Convert removes the
 * ragdoll's joints, colliders and renderers and builds mesh parts, a box-collider shell, audio and
 * particle systems under the main rigidbody. Each battle frame, Update gets inputs from the keys
 * or from AiControls and passes them to Simulate. Simulate works out speed, yaw, jumps, hover
 * flight and melee timers, moves the kinematic body through CarHooks.ClampMove, and calls Animate
 * to place the pelvis, IK legs and arms. Every kind of damage goes through ApplyHit, which has a
 * per-target cooldown. On death, CorpseStep replaces simulation with a scripted fall onto the
 * ground.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Landfall.TABS;
using UnityEngine;
using UnityEngine.Rendering;

namespace HorizonCar
{
    /// <summary>
    /// Drives a giant mech built from procedural OBJ parts parented under the spawned unit's main rigidbody.
    /// Forward kinematics driven from the pelvis, two-bone IK legs that keep each foot planted during the stance phase.
    /// Animations are procedural trig cycles.
    /// Movement is clamped by CarHooks.ClampMove; ramming, melee, missiles and landings deal damage.
    /// Boost jump with Space, hover flight toggled with T.
    /// </summary>
    [DefaultExecutionOrder(-200)]
    public class GundamRig : MonoBehaviour
    {
        /// <summary>
        /// Registry of converted rigs. Convert adds an entry only after it has fully succeeded, and
        /// OnDisable removes it, so Of never returns a half-built rig. Of skips null entries.
        /// </summary>
        public static readonly List<GundamRig> All = new List<GundamRig>();
        private Rigidbody _rb;
        /// <summary>
        /// Possession camera found under the unit. Its local pose at conversion is saved in
        /// _possHomePos and _possHomeRot and handed to MechCockpit.Track each frame, along with the
        /// pelvis and neck offset.
        /// </summary>
        private PossesionCamera _possCam;
        private bool _cockpitOn;
        private Vector3 _possHomePos;
        private Quaternion _possHomeRot;
        private Transform[] _cockpitHide;
        private GameObject _cockpitGo;
        /// <summary>
        /// MlPitchField reads a non-public MouseLook field through reflection. GetField yields null
        /// when no such field exists, and BeginDrive checks for that before writing 0 to reset the
        /// look pitch at the start of a drive.
        /// </summary>
        private MouseLook _ml; private static readonly FieldInfo MlPitchField = typeof(MouseLook).GetField("m_currentX", BindingFlags.Instance | BindingFlags.NonPublic);
        private Transform _charForward;
        private Transform _groundedForward;
        /// <summary>
        /// Every collider of the original unit, found in Convert and switched off there, so only
        /// the new shell boxes take hits from the rig's body.
        /// </summary>
        private Collider[] _disabledColliders;
        /// <summary>
        /// Every renderer of the original unit, hidden in Convert so only the mesh parts built from
        /// the model are drawn.
        /// </summary>
        private Renderer[] _hiddenRenderers;
        private Transform _pelvis;
        private Transform _head;
        private float _headAim;
        /// <summary>
        /// Built part transforms keyed by part name with ordinal comparison. MakePart fills it as
        /// it creates each part.
        /// </summary>
        private Dictionary<string, Transform> _partGo;
        /// <summary>
        /// Neck pivot minus pelvis pivot. It is the head's local position under the pelvis, and
        /// Animate and the cockpit tracking both reuse it.
        /// </summary>
        private Vector3 _neckOff;
        /// <summary>
        /// Linear search of All by unit. It returns null for a null unit, or for a unit whose rig
        /// never finished converting or is disabled.
        /// </summary>
        public static GundamRig Of(Unit u)
        {
            if (u == null) return null;
            for (int i = 0; i < All.Count; i++) if (All[i] != null && All[i].Unit == u) return All[i];
            return null;
        }
        public Unit Unit { get; private set; }
        public DataHandler Data { get; private set; }
        public bool Converted { get; private set; }
        public bool Driving { get; private set; }
        public Unit Driver { get; private set; }
        public float CurrentSpeed { get { return _speed; } }
        public float Throttle { get { return _throttle; } }
        public bool Grounded { get { return _grounded; } }
        public float VerticalSpeed { get { return _vy; } }
        public bool Thrusting { get { return _thrustOn; } }
        /// <summary>
        /// Boost as a 0..1 fraction of the pool for the HUD. For example, half the pool left gives
        /// 0.5.
        /// </summary>
        public float Boost01 { get { return _boost / GundamProfile.BoostMax; } }
        public float Yaw { get { return _yaw; } }
        public Vector3 GundamPosition { get { return _rb != null ? _rb.position : transform.position; } }
        /// <summary>
        /// True once the battle has started, while the rig is alive and no player is driving. In
        /// that state Simulate takes its throttle, steer and Space from AiControls, and the lock
        /// target mirrors the AI target.
        /// </summary>
        public bool AutoDriving { get { return _battleArmed && !_dead && !Driving; } }
        /// <summary>
        /// Registered as the health handler's damage action in Convert. It stamps _aiHitAt, which
        /// AiControls reads to start a dodge if the hit is under 0.4 s old. It plays the armor
        /// sound at most once per 0.22 s, however many hits arrive.
        /// </summary>
        private void OnAiDamaged()
        {
            _aiHitAt = Time.time;
            if (_audio != null && Time.time >= _armorSfxAt)
            {
                _armorSfxAt = Time.time + 0.22f;
                _audio.PunchImpact();
            }
        }
        /// <summary>
        /// Per-side part transforms. Index 0 holds the part with suffix _L and index 1 the part
        /// with suffix _R, as BuildSkeleton creates them. A part missing from the model leaves its
        /// slot null.
        /// </summary>
        private Transform[] _upper = new Transform[2];
        private Transform[] _fore = new Transform[2];
        private Transform[] _hand = new Transform[2];
        private Transform[] _thigh = new Transform[2];
        private Transform[] _shin = new Transform[2];
        private Transform[] _foot = new Transform[2];
        /// <summary>
        /// Offsets measured from the model pivots. Hips and shoulders are relative to the pelvis
        /// pivot, elbows to shoulders and wrists to elbows, so they can be rotated by the posed
        /// pelvis each frame.
        /// </summary>
        private Vector3[] _hipOff = new Vector3[2];
        private Vector3[] _shoulderOff = new Vector3[2];
        private Vector3[] _elbowOff = new Vector3[2];
        private Vector3[] _wristOff = new Vector3[2];
        private Quaternion _pelvisRestRot = Quaternion.identity;
        private LegData[] _leg = new LegData[2];
        private ArmData[] _arm = new ArmData[2];
        private float _hipRest;
        /// <summary>
        /// Rest measurements of one leg. L1 and L2 are the thigh and shin lengths, the two bone
        /// directions come with their bind frames, and Splay is the hip pivot's x, whose sign gives
        /// the side. Sole, ToeFwd and HeelBack come from the foot mesh and lift a pitched foot so
        /// its tip stays above ground.
        /// </summary>
        struct LegData
        {
            public float L1, L2;
            public Vector3 ThighDir, CalfDir;
            public Quaternion ThighBindQ, CalfBindQ;
            public float Splay;
            public float Sole;
            public float ToeFwd, HeelBack;
        }
        /// <summary>
        /// Rest measurements of one arm. LU and LF are the upper-arm and forearm lengths. OutSign
        /// is +1 when the shoulder pivot has x &gt;= 0 and -1 otherwise, and it sets the direction
        /// of that arm's splay, punch twist and head turn.
        /// </summary>
        struct ArmData
        {
            public float LU, LF;
            public Vector3 UpperDir, ForeDir;
            public Quaternion UpperBindQ, ForeBindQ;
            public float OutSign;
        }
        /// <summary>
        /// Pelvis heights above the ground for idle, walking, running and airborne poses.
        /// BuildSkeleton derives them from leg reach, splay and stride, and Animate picks or clamps
        /// against them.
        /// </summary>
        private float _hIdle, _hWalk, _hRun, _hAir;
        private float _yaw;
        private float _speed;
        private float _vy;
        private float _throttle;
        /// <summary>
        /// Boost pool, starting full. Jumps, air thrust, flight climb and spins spend it. It
        /// refills at BoostRegen while standing on the ground, and at FlightRegen on flight frames
        /// without Space.
        /// </summary>
        private float _boost = GundamProfile.BoostMax;
        private bool _grounded = true;
        /// <summary>
        /// Gait angle in radians. It advances 2π per step cycle while stepping, and the leg at
        /// index 1 runs half a cycle (π) ahead of the leg at index 0.
        /// </summary>
        private float _phase;
        private float _hipHSmooth;
        private float _speedNSmooth;
        private float _air01;
        private float _airSpeedSmooth;
        private float _legReach;
        private float _legSplayB;
        private float _soleB;
        private float _airSplayB;
        private float _airDropB;
        private float _groundY;
        private bool _dead;
        private bool _battleArmed;
        private bool _thrustOn;
        /// <summary>
        /// Corpse state used by CorpseStep: -1 while alive, 0 falling, 1 settling face-down, 2
        /// parked and finished.
        /// </summary>
        private int _corpsePhase = -1;
        private float _corpseVy;
        private Vector3 _corpsePos;
        private float _corpseT;
        private float _corpseFloor;
        private Quaternion _corpseFrom, _corpseTo, _corpseLand;
        private bool _flightMode;
        private bool _flightExit;
        private float _hoverY;
        /// <summary>
        /// Normalized barrel-roll progress from 0 to 1, or -1 when no roll is running.
        /// </summary>
        private float _spinT = -1f;
        private float _spinDir = 1f;
        private float _flight01;
        private float _bankSmooth;
        private float _bankLag;
        private float _torsLean, _torsLeanV;
        private float _torsTwist, _torsTwistV;
        private float _torsRoll, _torsRollV;
        private Vector3 _flightVel;
        private float _spinAngle;
        private float _spinLean01;
        private float _punchCd;
        /// <summary>
        /// The melee timers share one scheme. The Cd value counts down in seconds, the T value is
        /// normalized progress from 0 to 1, and -1 means idle. The Leg value picks which foot
        /// performs the move.
        /// </summary>
        private float _stompCd, _stompT = -1f;
        private int _stompLeg;
        private bool _stompHit;
        private float _kickCd, _kickT = -1f;
        private int _kickLeg;
        private bool _kickHit;
        /// <summary>
        /// Per-arm punch state: progress (-1 when idle), hook or straight, whether the damage was
        /// already dealt, and an extra downward aim toward a low locked target.
        /// </summary>
        private readonly float[] _punchT = new float[] { -1f, -1f };
        private readonly bool[] _punchHook = new bool[2];
        private readonly bool[] _punchHit = new bool[2];
        private readonly float[] _punchAimDip = new float[2];
        private DataHandler _aiTarget;
        private float _aiScanAt;
        private float _aiEngageAt = -1f;
        private bool _aiAirPhase;
        private float _armorSfxAt;
        private float _camSnapAt;
        private float _aiWaveSeed;
        private float _aiSpacePulse;
        private float _aiShowAt = -9f;
        /// <summary>
        /// Dodge timing in Time.time. The fields hold when the current dodge ends, when the next
        /// may start, the steer side used, and until when Space is held during it.
        /// </summary>
        private float _aiDodgeUntil, _aiDodgeReady, _aiDodgeSide, _aiDodgeSpace;
        private float _aiHitAt = -99f;
        private float _aiAttackAt;
        private int _aiSwing;
        private float _aiStuckAt;
        private float _aiLastDist;
        private float _aiReverseUntil;
        private float _aiFlightAt;
        /// <summary>
        /// One-shot requests that AiControls sets and Simulate consumes in the same frame. They let
        /// the AI go through exactly the same code as the keys.
        /// </summary>
        private bool _aiReqPunchL, _aiReqPunchR, _aiReqKick, _aiReqStomp, _aiReqFlight;
        /// <summary>
        /// Forward double-tap detection. The previous frame's pressed state and the time of the
        /// last press let Simulate flip _runToggle when a second press comes within 0.38 s.
        /// </summary>
        private bool _prevWDown;
        private float _lastWDownTime = -1f;
        private bool _runToggle;
        /// <summary>
        /// Camera shake state. LateUpdate stores the camera's local pose and the offset it added,
        /// so RevertShake can take exactly that offset back off the next frame.
        /// </summary>
        private float _shakeT;
        private float _shakeDur;
        private float _shakeMag;
        private bool _shakeApplied;
        private Transform _shakeCam;
        private Vector3 _shakeLocalPos;
        private Quaternion _shakeLocalRot;
        private Vector3 _shakePos;
        private Quaternion _shakeRot = Quaternion.identity;
        private Transform[] _nozzle = new Transform[JetNozzleCount];
        private Landfall.TABS.GameState.GameStateManager _gsm;
        private float _prevSpace;
        private ParticleSystem _jets, _dust, _booms, _wind;
        private Material _jetMat, _dustMat, _boomMat, _windMat;
        /// <summary>
        /// There are four nozzles. Indexes 0 and 1 are the outer pair, at x ±0.565, and get larger
        /// bursts. Indexes 2 and 3 are the inner pair, at x ±0.28.
        /// </summary>
        private const int JetNozzleCount = 4;
        /// <summary>
        /// Fractional particle counts carried from frame to frame, so the emission rate stays the
        /// same at any frame rate.
        /// </summary>
        private float _jetCarry;
        private float _windCarry;
        /// <summary>
        /// Soft round sprite shared by the particle materials. EnsureSoftDot creates it once.
        /// </summary>
        private static Texture2D _softDot;
        /// <summary>
        /// A barrage is 30 rockets. The 16 s cooldown starts when a barrage begins, not when it
        /// ends.
        /// </summary>
        private const int MissileCount = 30;
        private const float MissileCooldown = 16f;
        private float _missileCd;
        private Coroutine _barrageCo;
        private Transform _eyeL, _eyeR;
        private readonly List<Material> _eyeMats = new List<Material>();
        private Light[] _eyeLights = new Light[2];
        private bool _lightsOn;
        /// <summary>
        /// Nearest living enemy. While a player drives, it is refreshed from within 260 units every
        /// 0.2 s; otherwise it copies the AI target. Punches aim at it, each rocket receives it,
        /// and the HUD shows it.
        /// </summary>
        private DataHandler _lockTarget;
        private float _lockScanT;
        /// <summary>
        /// Seconds left to show the HUD hit marker. ApplyHit sets it to 0.24 and Update counts it
        /// down.
        /// </summary>
        private float _hitMarkerT;
        public bool LightsOn { get { return _lightsOn; } }
        public void SetLights(bool on) { ApplyLights(on); }

        /// <summary>
        /// Coroutine that waits up to 8 s of unscaled time for the unit's main rigidbody. It then
        /// pauses 1.1 s and polls the model factory for up to 30 s before converting. If Convert
        /// throws, the error is logged and Converted stays false, so Update returns at once for
        /// this rig.
        /// </summary>
        private IEnumerator Start()
        {
            Unit = GetComponent<Unit>();
            float timeout = 8f;
            while (timeout > 0f)
            {
                // Unscaled time keeps this wait moving even when the time scale is zero.
                timeout -= Time.unscaledDeltaTime;
                if (Unit != null && Unit.data != null && Unit.data.mainRig != null) break;
                yield return null;
            }
            Data = Unit != null ? Unit.data : null;
            if (Data == null || Data.mainRig == null)
            {
                CarLog.Error("[Gundam] missing data/mainRig, aborting");
                yield break;
            }
            yield return new WaitForSecondsRealtime(1.1f);
            timeout = 30f;
            while (timeout > 0f && !GundamModelFactory.IsReady && !GundamModelFactory.HasFailed)
            {
                // PumpBuild is called on every poll. The timeout drops by 0.15 per wait, so the
                // budget is 200 polls rather than measured time.
                GundamModelFactory.PumpBuild();
                timeout -= 0.15f;
                yield return new WaitForSecondsRealtime(0.15f);
            }
            // One last pump after the loop, whether it ended because the build was ready, had
            // failed, or ran out of time.
            GundamModelFactory.PumpBuild();
            try
            {
                Convert();
            }
            catch (Exception e)
            {
                CarLog.Error("[Gundam] conversion failed: " + e);
            }
        }

        private void OnEnable()
        {
            // Re-registers the rig after it is disabled and enabled again, but only once it has
            // converted. Convert adds the first entry itself.
            if (Converted && !All.Contains(this)) All.Add(this);
        }

        private void OnDisable()
        {
            All.Remove(this);
        }

        /// <summary>
        /// Replaces the ragdoll with the mech body. Joints are destroyed before the limbs are
        /// frozen and reparented, so nothing still links them. The original colliders and renderers
        /// are switched off before the new parts and shell appear. The skeleton must exist before
        /// audio attaches to the feet, before ground snapping, and before the first Animate call
        /// places every part.
        /// </summary>
        private void Convert()
        {
            if (Converted) return;
            _rb = Data.mainRig;
            _possCam = Unit.GetComponentInChildren<PossesionCamera>();
            if (_possCam != null)
            {
                _possHomePos = _possCam.transform.localPosition;
                _possHomeRot = _possCam.transform.localRotation;
                // Third-person offset for the mech's size, scaled by GundamProfile.K. BeginDrive
                // sets the same value again.
                _possCam.thirdPersonOffset = new Vector3(0.9f, 6.4f, -12.6f) * GundamProfile.K;
                _ml = _possCam.GetComponent<MouseLook>();
            }
            _charForward = Data.characterForwardObject;
            _groundedForward = Data.groundedMovementDirectionObject;
            // Destroying every joint first means the ragdoll limbs no longer pull on each other
            // once they become kinematic children of the main rigidbody.
            Joint[] joints = GetComponentsInChildren<Joint>(true);
            for (int i = 0; i < joints.Length; i++) Destroy(joints[i]);
            Rigidbody[] limbs = GetComponentsInChildren<Rigidbody>(true);
            int frozen = 0;
            for (int i = 0; i < limbs.Length; i++)
            {
                if (limbs[i] == _rb) continue;
                limbs[i].isKinematic = true;
                // Limbs are moved under the main rigidbody while keeping their world pose, so they
                // travel with it when Simulate sets its transform.
                if (limbs[i].transform.parent != _rb.transform) limbs[i].transform.SetParent(_rb.transform, true);
                frozen++;
            }
            SpawnFreezeBody[] freeze = GetComponentsInChildren<SpawnFreezeBody>(true);
            for (int i = 0; i < freeze.Length; i++) Destroy(freeze[i]);
            CarLog.Log("[Gundam] joints removed, kinematic limbs: " + frozen);
            _disabledColliders = GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < _disabledColliders.Length; i++) _disabledColliders[i].enabled = false;
            _hiddenRenderers = GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < _hiddenRenderers.Length; i++) _hiddenRenderers[i].enabled = false;
            _rb.mass = 3200f;
            _rb.drag = 0f;
            _rb.angularDrag = 0f;
            _rb.useGravity = false;
            // The main body is kinematic and has no gravity. From here on, Simulate and CorpseStep
            // produce all of its movement by writing its position and rotation directly.
            _rb.isKinematic = true;
            _rb.interpolation = RigidbodyInterpolation.None;
            _rb.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
            _rb.constraints = RigidbodyConstraints.None;
            GameObject rootGo = new GameObject("HZD_GundamRoot");
            rootGo.transform.SetParent(_rb.transform, false);
            rootGo.transform.localScale = Vector3.one;
            _root = rootGo.transform;
            GundamBuild build = GundamModelFactory.Get();
            // With no parts there is nothing to build. The throw reaches Start's catch and is
            // logged there.
            if (build == null || build.Parts.Count == 0) throw new InvalidOperationException("gundam build not ready");
            BuildSkeleton(build);
            BuildShell(_rb.gameObject.layer);
            EnsureJets();
            EnsureDust();
            try
            {
                _audio = _root.gameObject.AddComponent<GundamAudio>();
                _audio.Init(this);
                _audio.AttachFeet(_foot[0], _foot[1]);
            }
            catch (Exception e)
            {
                CarLog.Error("[Gundam] audio init failed (continuing): " + e);
            }
            _yaw = _rb.rotation.eulerAngles.y;
            GroundInfo g;
            // The ray starts 2K above the body and is 8K long, so it finds ground up to 6K below
            // the body's current height and snaps the body onto it.
            if (TryGroundFrom(_rb.position + Vector3.up * (2f * GundamProfile.K), 8f * GundamProfile.K, out g))
            {
                _groundY = g.Point.y;
                _rb.position = new Vector3(_rb.position.x, g.Point.y, _rb.position.z);
            }
            Quaternion rot = Quaternion.Euler(0f, _yaw, 0f);
            _rb.rotation = rot;
            if (_charForward != null) { _charForward.rotation = rot; _charForward.position = _rb.position; }
            if (_groundedForward != null) { _groundedForward.rotation = rot; _groundedForward.position = _rb.position; }
            ResetFeet();
            // One animation step at 60 Hz with zero speed and no input, so every part has a pose
            // before the first frame is drawn.
            Animate(1f / 60f, 0f, 0f, 0f, rot * Vector3.forward);
            GameObject seat = new GameObject("HZD_GSeat");
            seat.transform.SetParent(_root, false);
            // Seat point in root space. SeatDriver parents a driver's transform here for the
            // length of a drive.
            seat.transform.localPosition = new Vector3(0f, 4.55f, 0.1f) * GundamProfile.K;
            _seat = seat.transform;
            if (Data.healthHandler != null)
            {
                // OnDied runs when the unit dies, and OnAiDamaged runs on each damage event.
                Data.healthHandler.AddDieAction(OnDied);
                Data.healthHandler.AssignDamageAction(OnAiDamaged);
            }
            // Converted is set only at the end, so a throw in any earlier step leaves the rig
            // unregistered and inactive.
            Converted = true;
            All.Add(this);
            CarLog.Log("[Gundam] converted: " + Unit.name);
        }

        /// <summary>
        /// Creates the mesh parts, attaches the head to the pelvis, and measures legs and arms from
        /// named pivots. It then derives the pelvis heights Animate uses. All parts except the head
        /// sit directly under the root, so Animate sets their world poses itself each frame instead
        /// of relying on a bone chain.
        /// </summary>
        private void BuildSkeleton(GundamBuild b)
        {
            // Creates one mesh object for a named part, placed at its pivot with identity rotation
            // and shadows on. If the model lacks the part, it logs a warning and returns null.
            Transform MakePart(string name)
            {
                GundamPart part;
                if (!b.Parts.TryGetValue(name, out part))
                {
                    CarLog.Warn("[Gundam] part missing in OBJ: " + name);
                    return null;
                }
                GameObject go = new GameObject("G_part_" + name);
                go.transform.SetParent(_root, false);
                Vector3 piv;
                if (!b.Pivots.TryGetValue(name, out piv)) piv = Vector3.zero;
                go.transform.localPosition = piv;
                go.transform.localRotation = Quaternion.identity;
                go.AddComponent<MeshFilter>().sharedMesh = part.Mesh;
                MeshRenderer mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterials = part.Materials;
                mr.shadowCastingMode = ShadowCastingMode.On;
                mr.receiveShadows = true;
                _partGo[name] = go.transform;
                return go.transform;
            }
            // A missing pivot reads as the zero vector.
            Vector3 Piv(string key)
            {
                Vector3 v;
                if (!b.Pivots.TryGetValue(key, out v)) return Vector3.zero;
                return v;
            }
            _partGo = new Dictionary<string, Transform>(StringComparer.Ordinal);
            _pelvis = MakePart("body");
            _head = MakePart("head");
            Vector3 pelvisPiv = Piv("pelvis");
            Vector3 neckPiv = Piv("neck");
            _neckOff = neckPiv - pelvisPiv;
            // The head is parented to the pelvis, so it follows the pelvis and only needs a local
            // rotation from Animate.
            _head.SetParent(_pelvis, false);
            _head.localPosition = _neckOff;
            _head.localRotation = Quaternion.identity;
            _cockpitGo = MechCockpitInterior.Build(_root, _pelvis, _neckOff, new Color(0.42f, 0.8f, 1f));
            for (int i = 0; i < 2; i++)
            {
                string sfx = i == 0 ? "_L" : "_R";
                _thigh[i] = MakePart("thigh" + sfx);
                _shin[i] = MakePart("shin" + sfx);
                _foot[i] = MakePart("foot" + sfx);
                _upper[i] = MakePart("upper" + sfx);
                _fore[i] = MakePart("fore" + sfx);
                _hand[i] = MakePart("hand" + sfx);
                Vector3 hip = Piv("hip" + sfx);
                Vector3 knee = Piv("knee" + sfx);
                Vector3 ankle = Piv("ankle" + sfx);
                Vector3 shoulder = Piv("shoulder" + sfx);
                Vector3 elbow = Piv("elbow" + sfx);
                Vector3 wrist = Piv("wrist" + sfx);
                // Sole depth, toe length and heel length as K-scaled defaults, used when the foot
                // has no mesh.
                float sole = 0.2f * GundamProfile.K;
                float toeFwd = 0.5f * GundamProfile.K;
                float heelBack = 0.35f * GundamProfile.K;
                Transform footT = _foot[i];
                if (footT != null)
                {
                    MeshFilter mf = footT.GetComponent<MeshFilter>();
                    if (mf != null && mf.sharedMesh != null)
                    {
                        Bounds fb = mf.sharedMesh.bounds;
                        // Foot mesh bounds override the defaults. The sole is the depth below the
                        // pivot, at least 0.08K. Toe and heel are never shorter than their
                        // defaults. For example, a bounds min.y of -0.3K gives a sole of 0.3K.
                        sole = Mathf.Max(0.08f * GundamProfile.K, -fb.min.y);
                        toeFwd = Mathf.Max(toeFwd, fb.max.z);
                        heelBack = Mathf.Max(heelBack, -fb.min.z);
                    }
                }
                Vector3 thighDir = (knee - hip).normalized;
                Vector3 calfDir = (ankle - knee).normalized;
                Vector3 upperDir = (elbow - shoulder).normalized;
                Vector3 foreDir = (wrist - elbow).normalized;
                // Splay stores the hip pivot's x, so its sign tells which side the leg is on. The
                // bind frames use world right as the hinge, which matches SolveLeg's grounded
                // hinge, so a leg in its rest direction maps back to its rest rotation.
                _leg[i] = new LegData
                {
                    L1 = Vector3.Distance(hip, knee), L2 = Vector3.Distance(knee, ankle),
                    ThighDir = thighDir, CalfDir = calfDir,
                    ThighBindQ = BindBoneFrame(thighDir), CalfBindQ = BindBoneFrame(calfDir),
                    Splay = hip.x, Sole = sole, ToeFwd = toeFwd, HeelBack = heelBack
                };
                _hipOff[i] = hip - pelvisPiv;
                _shoulderOff[i] = shoulder - pelvisPiv;
                _elbowOff[i] = elbow - shoulder;
                _wristOff[i] = wrist - elbow;
                _arm[i] = new ArmData
                {
                    LU = Vector3.Distance(shoulder, elbow), LF = Vector3.Distance(elbow, wrist),
                    UpperDir = upperDir, ForeDir = foreDir,
                    UpperBindQ = BindBoneFrame(upperDir), ForeBindQ = BindBoneFrame(foreDir),
                    OutSign = shoulder.x >= 0f ? 1f : -1f
                };
                CarLog.Log("[Gundam] leg " + (i == 0 ? "L" : "R") + " L1=" + _leg[i].L1.ToString("F3") + " L2=" + _leg[i].L2.ToString("F3")
                    + " sole=" + sole.ToString("F3") + " splay=" + _leg[i].Splay.ToString("F3"));
            }
            float k = GundamProfile.K;
            _hipRest = Piv("hip_L").y;
            // Mean full length of both legs, used as the largest hip-to-ankle distance when
            // placing the pelvis.
            float reach = (_leg[0].L1 + _leg[0].L2 + _leg[1].L1 + _leg[1].L2) * 0.5f;
            _legReach = reach;
            _legSplayB = (Mathf.Abs(_leg[0].Splay) + Mathf.Abs(_leg[1].Splay)) * 0.5f;
            _soleB = (_leg[0].Sole + _leg[1].Sole) * 0.5f;
            float walkStride = GundamProfile.StrideWalk * k;
            float runStride = GundamProfile.StrideRun * k;
            // Legs are kept a little short of full reach, and shorter as speed rises, so the IK
            // never has to straighten a knee completely.
            float idleLeg = reach - 0.02f * k;
            float walkLeg = reach - 0.055f * k;
            float runLeg = reach - 0.09f * k;
            // Each pelvis height is the vertical side of a right triangle. The shortened leg is
            // the hypotenuse, and the other sides are splay and, when moving, stride. For example,
            // leg 3, splay 0.5 and stride 1 give sqrt(9−0.25−1) = 2.78, plus the sole depth. The
            // 0.04 floor keeps the square root real if the other sides ever exceed the leg.
            _hIdle = _soleB + Mathf.Sqrt(Mathf.Max(0.04f, idleLeg * idleLeg - _legSplayB * _legSplayB));
            _hWalk = _soleB + Mathf.Sqrt(Mathf.Max(0.04f, walkLeg * walkLeg - _legSplayB * _legSplayB - walkStride * walkStride));
            _hRun = _soleB + Mathf.Sqrt(Mathf.Max(0.04f, runLeg * runLeg - _legSplayB * _legSplayB - runStride * runStride));
            _airSplayB = GundamProfile.AirSplay * k;
            // In the air the feet hang outward by AirSplay, and the drop is whatever height the
            // idle leg length leaves after that splay.
            _airDropB = Mathf.Sqrt(Mathf.Max(0.04f, idleLeg * idleLeg - _airSplayB * _airSplayB));
            _hAir = _soleB + _airDropB;
            _hipHSmooth = _hIdle;
            CarLog.Log("[Gundam] skeleton ready (measured): L=" + reach.ToString("F3") + " splay=" + _legSplayB.ToString("F3")
                + " sole=" + _soleB.ToString("F3") + " hIdle=" + _hIdle.ToString("F3") + " hWalk=" + _hWalk.ToString("F3")
                + " hRun=" + _hRun.ToString("F3") + " hAir=" + _hAir.ToString("F3"));
            Vector3 eyePiv;
            // The eye spotlights are created only when the model has an eye_L pivot.
            if (b.Pivots.TryGetValue("eye_L", out eyePiv))
            {
                _eyeL = MakeEyeAnchor("eye_L", eyePiv, 0);
                _eyeR = MakeEyeAnchor("eye_R", b.Pivots["eye_R"], 1);
            }
            // Eye materials are collected before the lights are set, so ApplyLights(false) also
            // writes black emission to them.
            CollectEyeMaterials();
            _lightsOn = false;
            ApplyLights(false);
        }

        /// <summary>
        /// Spot light placed 0.12K in front of an eye pivot, tilted 11 degrees down and 3 degrees
        /// outward on its side. It is stored by index and starts at zero intensity.
        /// </summary>
        private Transform MakeEyeAnchor(string name, Vector3 pos, int idx)
        {
            GameObject g = new GameObject(name);
            g.transform.SetParent(_root, false);
            g.transform.localPosition = pos + new Vector3(0f, 0f, 0.12f) * GundamProfile.K;
            Light l = g.AddComponent<Light>();
            l.type = LightType.Spot;
            l.color = new Color(0.72f, 1f, 0.78f);
            l.range = 11f * GundamProfile.K;
            l.spotAngle = 50f;
            l.intensity = 0f;
            g.transform.localRotation = Quaternion.Euler(11f, idx == 0 ? -3f : 3f, 0f);
            _eyeLights[idx] = l;
            return g.transform;
        }

        /// <summary>
        /// Finds the head materials whose main texture is at least 1% strongly green on a sampled
        /// grid, and gives each an emission map that keeps only its green pixels. Emission starts
        /// black, so only ApplyLights decides whether the eyes glow. Renderer.materials hands back
        /// per-renderer material instances, which are the ones changed here.
        /// </summary>
        private void CollectEyeMaterials()
        {
            _eyeMats.Clear();
            if (_head == null) return;
            MeshRenderer mr = _head.GetComponent<MeshRenderer>();
            if (mr == null) return;
            Material[] mats = mr.materials;
            int found = 0;
            for (int i = 0; i < mats.Length; i++)
            {
                Material m = mats[i];
                if (m == null) continue;
                Texture2D tex = m.HasProperty("_MainTex") ? m.GetTexture("_MainTex") as Texture2D : null;
                if (tex == null) continue;
                if (TextureGreenFraction(tex) < 0.01f) continue;
                Texture2D mask = BuildEyeGlowMask(tex);
                if (mask == null) continue;
                m.EnableKeyword("_EMISSION");
                m.SetTexture("_EmissionMap", mask);
                m.SetColor("_EmissionColor", Color.black);
                _eyeMats.Add(m);
                found++;
            }
            CarLog.Log("[Gundam] eye (green) materials: " + found);
        }

        /// <summary>
        /// Builds an opaque mask texture the same size as the source. Reading the pixels needs a
        /// readable texture; any exception yields null, and the caller then skips that material.
        /// </summary>
        private static Texture2D BuildEyeGlowMask(Texture2D tex)
        {
            try
            {
                // Keep only green pixels; everything else becomes black (no emission).
                int w = tex.width, h = tex.height;
                Color32[] src = tex.GetPixels32();
                Color32[] dst = new Color32[src.Length];
                for (int i = 0; i < src.Length; i++)
                {
                    Color32 p = src[i];
                    // A looser test than TextureGreenFraction. Green must exceed 105 and outweigh
                    // red by 1.6 times and blue by 1.4 times, and then be either over 130 or more
                    // than 45 above red. For example, (60, 120, 70) passes: 120 is above 96 and
                    // 98, and 120 − 60 = 60.
                    bool green = p.g > 105 && p.g > p.r * 1.6f && p.g > p.b * 1.4f;
                    if (green && (p.g > 130 || (p.g - p.r) > 45))
                    {
                        // A kept pixel keeps its green and halves its red and blue, which makes
                        // the glow greener than the texture itself.
                        dst[i] = new Color32((byte)Mathf.Min(255, p.r / 2), p.g,
                                             (byte)Mathf.Min(255, p.b / 2), 255);
                    }
                    else dst[i] = new Color32(0, 0, 0, 255);
                }
                Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, false);
                t.SetPixels32(dst);
                t.Apply(true);
                // Clamp mode stops the mask from wrapping at the UV edges.
                t.wrapMode = TextureWrapMode.Clamp;
                return t;
            }
            catch { return null; }
        }

        /// <summary>
        /// Samples roughly a 24 by 24 grid, so a 512-wide texture steps every 21 pixels. Pixels
        /// with alpha under 20 are skipped. It returns the share of the rest that is strongly
        /// green, and any read failure counts as no green.
        /// </summary>
        private static float TextureGreenFraction(Texture2D tex)
        {
            try
            {
                int w = tex.width, h = tex.height;
                int sx = Mathf.Max(1, w / 24), sy = Mathf.Max(1, h / 24);
                long green = 0, total = 0;
                Color32[] px = tex.GetPixels32();
                for (int y = 0; y < h; y += sy)
                    for (int x = 0; x < w; x += sx)
                    {
                        Color32 p = px[y * w + x];
                        if (p.a < 20) continue;
                        total++;
                        if (p.g > 120 && p.g > p.r * 1.8f && p.g > p.b * 1.5f) green++;
                    }
                return total == 0 ? 0f : green / (float)total;
            }
            catch { return 0f; }
        }

        /// <summary>
        /// Switches eye emission, the factory's red materials and both eye spotlights together, and
        /// records the new state for the HUD and the Q toggle.
        /// </summary>
        private void ApplyLights(bool on)
        {
            _lightsOn = on;
            // Emission colours above 1 give HDR brightness. Off is written as black rather than by
            // disabling the emission keyword, so switching back on needs no keyword change.
            Color eye = on ? new Color(2.6f, 2.6f, 2.6f) : Color.black;
            for (int i = 0; i < _eyeMats.Count; i++) _eyeMats[i].SetColor("_EmissionColor", eye);
            Color red = on ? new Color(1.25f, 0.06f, 0.03f) * 2.4f : Color.black;
            for (int i = 0; i < GundamModelFactory.RedMaterials.Count; i++)
            {
                Material m = GundamModelFactory.RedMaterials[i];
                if (m == null) continue;
                m.EnableKeyword("_EMISSION");
                m.SetColor("_EmissionColor", red);
            }
            for (int i = 0; i < _eyeLights.Length; i++)
                if (_eyeLights[i] != null)
                    _eyeLights[i].intensity = on ? 3.2f : 0f;

        }
        /// <summary>
        /// Seconds until the next barrage, never below zero, used by the HUD and the AI.
        /// </summary>
        public float MissileReadyIn { get { return Mathf.Max(0f, _missileCd); } }

        /// <summary>
        /// Ignored while the cooldown is running. Otherwise it starts the cooldown immediately and
        /// fires the volleys from a coroutine it keeps, so OnDied can stop it.
        /// </summary>
        private void StartBarrage()
        {
            if (_missileCd > 0f) return;
            _missileCd = MissileCooldown;
            _barrageCo = StartCoroutine(BarrageRoutine());
            CarLog.Log("[Gundam] missile barrage: " + MissileCount + " rockets");
        }

        /// <summary>
        /// Six volleys of five rockets, 0.09 s apart. Indexes 0 to 29 cover all 30 launch slots,
        /// and the whole barrage lasts about 0.54 s of scaled time. A driven mech gets a small
        /// shake per volley.
        /// </summary>
        private IEnumerator BarrageRoutine()
        {
            WaitForSeconds wait = new WaitForSeconds(0.09f);
            for (int i = 0; i < 6; i++)
            {
                for (int k = 0; k < 5; k++)
                {
                    int idx = i * 5 + k;
                    LaunchOne(idx);
                }
                if (Driving) Shake(0.18f, 0.12f);
                yield return wait;
            }
            _barrageCo = null;
        }

        /// <summary>
        /// Spawns one rocket from a back-mounted grid and hands it a ground point ahead of the mech
        /// plus the current lock target. idx mod 8 picks the slot: even slots on the left, odd on
        /// the right, rising 0.24K every two slots. For example, idx 13 gives slot 5: x +0.42K, y
        /// 4.05K + 2·0.24K = 4.53K, z −0.62K.
        /// </summary>
        private void LaunchOne(int idx)
        {
            float k = GundamProfile.K;
            int row = idx % 8;
            float sx = ((row % 2) == 0 ? -0.42f : 0.42f) * k;
            float sy = (4.05f + (row / 2) * 0.24f) * k;
            float sz = -0.62f * k;
            Vector3 origin = _root.TransformPoint(sx, sy, sz);
            Vector3 fwd = _root.forward;
            Vector3 right = _root.right;
            // Heading and side vectors are flattened so a tilted root does not send the aim point
            // into the air or the ground.
            fwd.y = 0f; fwd.Normalize();
            right.y = 0f; right.Normalize();
            Vector3 self = _rb.position;
            // The impact point is 22 to 46 units ahead, times a factor that grows with K, then
            // scattered up to 10 units sideways and 6 along the heading.
            float dist = UnityEngine.Random.Range(22f, 46f) * (0.72f + 0.16f * k);
            Vector3 aim = self + fwd * dist + right * UnityEngine.Random.Range(-10f, 10f) + fwd * UnityEngine.Random.Range(-6f, 6f);
            Vector3 terminal;
            // If no static surface lies under the aim point, the rocket targets that point at the
            // last known ground height.
            if (!ProbeGroundStatic(aim, _groundY, out terminal)) terminal = new Vector3(aim.x, _groundY, aim.z);
            GameObject go = new GameObject("GND_Missile");
            go.transform.position = origin;
            GundamMissile m = go.AddComponent<GundamMissile>();
            m.Init(this, terminal, origin, k, _lockTarget);
        }

        /// <summary>
        /// Casts down from 120 above the point over 260 units. RaycastAll returns hits unordered,
        /// so they are sorted by distance. The first hit whose collider has no attached rigidbody
        /// wins, so units and other bodies are passed over in favour of static ground.
        /// </summary>
        private static bool ProbeGroundStatic(Vector3 xz, float fallbackY, out Vector3 hit)
        {
            RaycastHit[] hits = Physics.RaycastAll(new Vector3(xz.x, xz.y + 120f, xz.z), Vector3.down, 260f, ~0,
                QueryTriggerInteraction.Ignore);
            System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            for (int i = 0; i < hits.Length; i++)
            {
                if (hits[i].collider.attachedRigidbody == null)
                {
                    hit = hits[i].point; return true;
                }
            }
            hit = new Vector3(xz.x, fallbackY, xz.z);
            return false;
        }

        /// <summary>
        /// Builds a world-space fire trail under the rocket's transform. Particles drift backward
        /// in the trail's local z and fade from yellow to dark red within 0.7 s. It shares the
        /// additive boom material, creating it first if no barrage effect has made it yet.
        /// </summary>
        public ParticleSystem NewMissileTrail(Transform parent)
        {
            GameObject go = new GameObject("GND_MTrail");
            go.transform.SetParent(parent, false);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // Stopped and cleared right after creation, so the main-module settings can be applied
            // before the first Play.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startSpeed = 0.5f;
            main.startLifetime = 0.7f;
            main.startSize = 0.36f;
            main.maxParticles = 160;
            var em = ps.emission;
            em.enabled = true;
            em.rateOverTime = 85f;
            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.Local;
            vel.z = new ParticleSystem.MinMaxCurve(-1.4f, -0.3f);
            var size = ps.sizeOverLifetime;
            size.enabled = true;
            AnimationCurve sc = new AnimationCurve();
            sc.AddKey(0f, 1f); sc.AddKey(0.7f, 0.6f); sc.AddKey(1f, 0f);
            size.size = new ParticleSystem.MinMaxCurve(1f, sc);
            var col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            g.SetKeys(
                new GradientColorKey[] { new GradientColorKey(new Color(1f, 0.85f, 0.4f), 0f), new GradientColorKey(new Color(1f, 0.42f, 0.08f), 0.5f), new GradientColorKey(new Color(0.35f, 0.08f, 0.02f), 1f) },
                new GradientAlphaKey[] { new GradientAlphaKey(0.9f, 0f), new GradientAlphaKey(0f, 1f) });
            col.color = g;
            ParticleSystemRenderer r = ps.GetComponent<ParticleSystemRenderer>();
            if (_boomMat == null) _boomMat = BuildParticleMaterial(true, _softDot ?? MakeSoftDot());
            r.material = _boomMat;
            r.renderMode = ParticleSystemRenderMode.Billboard;
            ps.Play(true);
            return ps;
        }

        /// <summary>
        /// Effects first (sparks, dust, a short flash of light), then splash damage to every unit
        /// within 4.2·sqrt(K). ApplyHit rejects self, dead and same-team units. Its 0.3 s
        /// per-target cooldown means a unit caught in several blasts of the same barrage is damaged
        /// at most once per 0.3 s.
        /// </summary>
        public void MissileImpact(Vector3 pos)
        {
            float k = GundamProfile.K;
            EnsureBooms();
            for (int i = 0; i < 26; i++)
            {
                ParticleSystem.EmitParams ep = default;
                ep.position = pos + UnityEngine.Random.insideUnitSphere * 0.25f * k;
                Vector3 up = UnityEngine.Random.insideUnitSphere;
                // The upward part of each spark's direction is forced to between 0.25 and 1.15
                // before normalizing, so no spark flies downward into the ground.
                up.y = Mathf.Abs(up.y) * 0.9f + 0.25f;
                ep.velocity = up.normalized * UnityEngine.Random.Range(4f, 11f) * Mathf.Sqrt(k);
                ep.startSize = UnityEngine.Random.Range(0.9f, 1.9f) * Mathf.Sqrt(k);
                ep.startLifetime = UnityEngine.Random.Range(0.45f, 0.85f);
                ep.startColor = (Color32)Color.Lerp(new Color(1f, 0.95f, 0.6f), new Color(1f, 0.35f, 0.05f), UnityEngine.Random.value);
                _booms.Emit(ep, 1);
            }
            EmitDust(pos, 16f, 2.3f * k);
            GameObject flash = new GameObject("GND_MFlash");
            flash.transform.position = pos + Vector3.up * 0.6f;
            flash.AddComponent<GundamMissileFlash>().Run(0.35f, 9f * k, new Color(1f, 0.65f, 0.3f));
            float splash = 4.2f * Mathf.Sqrt(k);
            // OverlapSphere reports colliders, not units, so a unit with many colliders reaches
            // ApplyHit several times. The cooldown there reduces that to a single hit.
            Collider[] cs = Physics.OverlapSphere(pos, splash, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < cs.Length; i++)
            {
                DataHandler dh = cs[i].GetComponentInParent<DataHandler>();
                if (dh == null) continue;
                ApplyHit(dh, pos, 200f, 10f + 3f * k, 0.6f);
            }
            if (Driving)
            {
                float d = Vector3.Distance(_rb.position, pos);
                // Shake strength falls with distance: 0.4 at the mech down to 0.12 at 40 units or
                // more. For example, 20 units away gives 0.26.
                Shake(0.30f, Mathf.Lerp(0.4f, 0.12f, Mathf.Clamp01(d / 40f)));
                if (_audio != null) _audio.Boom(d);
            }
            else if (_audio != null) _audio.Boom(Vector3.Distance(_rb.position, pos));
        }

        /// <summary>
        /// Creates the explosion particle system the first time it is needed. Emission is off, so
        /// particles appear only through MissileImpact's explicit Emit calls.
        /// </summary>
        private void EnsureBooms()
        {
            if (_booms != null) return;
            GameObject go = new GameObject("HZD_GBooms");
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = false;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 1200;
            main.startSpeed = 0f;
            main.duration = 4f;
            var em = ps.emission;
            em.enabled = false;
            var size = ps.sizeOverLifetime;
            size.enabled = true;
            AnimationCurve sc = new AnimationCurve();
            sc.AddKey(0f, 1f); sc.AddKey(0.6f, 0.7f); sc.AddKey(1f, 0f);
            size.size = new ParticleSystem.MinMaxCurve(1f, sc);
            var col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            g.SetKeys(
                new GradientColorKey[] { new GradientColorKey(new Color(1f, 0.92f, 0.55f), 0f), new GradientColorKey(new Color(1f, 0.45f, 0.1f), 0.45f), new GradientColorKey(new Color(0.3f, 0.08f, 0.02f), 1f) },
                new GradientAlphaKey[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
            col.color = g;
            ParticleSystemRenderer r = ps.GetComponent<ParticleSystemRenderer>();
            _boomMat = BuildParticleMaterial(true, _softDot ?? MakeSoftDot());
            r.material = _boomMat;
            r.renderMode = ParticleSystemRenderMode.Billboard;
            _booms = ps;
        }

        /// <summary>
        /// 64-pixel sprite with a radial alpha falloff. It is used only for the boom material, and
        /// only while _softDot is still null.
        /// </summary>
        private static Texture2D MakeSoftDot()
        {
            int s = 64;
            Texture2D t = new Texture2D(s, s, TextureFormat.RGBA32, false);
            float cst = (s - 1) * 0.5f;
            for (int y = 0; y < s; y++)
                for (int x = 0; x < s; x++)
                {
                    float r = Mathf.Sqrt((x - cst) * (x - cst) + (y - cst) * (y - cst)) / cst;
                    float a = Mathf.Clamp01(1f - r);
                    // a·a·(3 − 2a) is smoothstep, which softens the otherwise linear edge of the
                    // dot.
                    a = a * a * (3f - 2f * a);
                    t.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            t.Apply();
            return t;
        }

        /// <summary>
        /// Creates one shell collider on the given layer and adds a GundamHitRelay whose Rig field
        /// points back at this component.
        /// </summary>
        private BoxCollider MakeBox(Transform parent, int layer, Vector3 center, Vector3 size)
        {
            GameObject g = new GameObject("HZD_GBox");
            g.transform.SetParent(parent, false);
            g.transform.localPosition = center;
            g.layer = layer;
            BoxCollider bc = g.AddComponent<BoxCollider>();
            bc.size = size;
            g.AddComponent<GundamHitRelay>().Rig = this;
            return bc;
        }

        /// <summary>
        /// Box hit volumes in root space, all scaled by K. From the placements: a chest block at
        /// 4.55K, a waist block, a head block at 6.25K, two legs, two flat feet at ground level,
        /// and two shoulder blocks at ±1.45K. The array is kept so OnDied can move the boxes to
        /// another layer.
        /// </summary>
        private void BuildShell(int layer)
        {
            float k = GundamProfile.K;
            List<BoxCollider> shell = new List<BoxCollider>();
            shell.Add(MakeBox(_root, layer, new Vector3(0f, 4.55f, 0f) * k, new Vector3(2.05f, 2.3f, 1.25f) * k));
            shell.Add(MakeBox(_root, layer, new Vector3(0f, 2.95f, 0f) * k, new Vector3(1.7f, 1.25f, 1.15f) * k));
            shell.Add(MakeBox(_root, layer, new Vector3(0f, 6.25f, 0.06f) * k, new Vector3(0.95f, 0.95f, 0.95f) * k));
            shell.Add(MakeBox(_root, layer, new Vector3(-0.55f, 1.55f, 0f) * k, new Vector3(0.75f, 2.4f, 0.95f) * k));
            shell.Add(MakeBox(_root, layer, new Vector3(0.55f, 1.55f, 0f) * k, new Vector3(0.75f, 2.4f, 0.95f) * k));
            shell.Add(MakeBox(_root, layer, new Vector3(-0.92f, 0.16f, 0.28f) * k, new Vector3(1.0f, 0.32f, 1.55f) * k));
            shell.Add(MakeBox(_root, layer, new Vector3(0.92f, 0.16f, 0.28f) * k, new Vector3(1.0f, 0.32f, 1.55f) * k));
            shell.Add(MakeBox(_root, layer, new Vector3(-1.45f, 4.55f, 0f) * k, new Vector3(1.05f, 0.70f, 1.0f) * k));
            shell.Add(MakeBox(_root, layer, new Vector3(1.45f, 4.55f, 0f) * k, new Vector3(1.05f, 0.70f, 1.0f) * k));
            _shell = shell.ToArray();
        }

        private BoxCollider[] _shell;
        private Transform _root, _seat;
        private GundamAudio _audio;

        /// <summary>
        /// Hands control to a player. It clears any pending AI requests, resets the camera offset
        /// and look pitch, and parents the driver into the seat. It is refused when the rig is not
        /// converted, is dead, or is already being driven. In flight the camera yaw is forced now,
        /// and again 0.4 s later through _camSnapAt.
        /// </summary>
        public void BeginDrive(Unit driver)
        {
            if (!Converted || _dead || Driving) return;
            _aiReqPunchL = _aiReqPunchR = _aiReqKick = _aiReqStomp = _aiReqFlight = false;
            Driving = true;
            Driver = driver;
            if (_possCam != null) _possCam.thirdPersonOffset = new Vector3(0.9f, 6.4f, -12.6f) * GundamProfile.K;
            if (_ml != null && MlPitchField != null) MlPitchField.SetValue(_ml, 0f);
            if (_flightMode && CarManager.Instance != null) { CarManager.Instance.ForceCameraYaw(_yaw); _camSnapAt = Time.unscaledTime + 0.4f; }
            if (driver != null) SeatDriver(driver);
            if (_audio != null) _audio.Begin();
            _rb.WakeUp();
            CarLog.Log("[Gundam] drive begin");
        }

        /// <summary>
        /// Reverses what BeginDrive and flight set up: shake, flight and landing state, spin,
        /// flight velocity and seat. It then hands MechCockpit.Track a not-driving state with the
        /// saved camera pose. OnDied also calls it, so it returns early when there is neither a
        /// drive nor a driver.
        /// </summary>
        public void EndDrive()
        {
            if (!Driving && Driver == null) return;
            _shakeDur = 0f; _shakeMag = 0f;
            RevertShake();
            _flightMode = false;
            _flightExit = false;
            _spinT = -1f; _spinAngle = 0f; _spinLean01 = 0f; _flightVel = Vector3.zero;
            if (Driver != null) UnseatDriver();
            Driving = false;
            Driver = null;
            MechCockpit.Track(_possCam, _pelvis, _neckOff, false, false, ref _cockpitOn, _possHomePos, _possHomeRot, null, _cockpitGo);
            if (_audio != null) _audio.End();
            CarLog.Log("[Gundam] drive end");
        }

        /// <summary>
        /// The pelvis is the only root passed as hidden for cockpit view. The array is built once
        /// and reused.
        /// </summary>
        private Transform[] CockpitHideRoots()
        {
            if (_cockpitHide == null) _cockpitHide = new Transform[] { _pelvis };
            return _cockpitHide;
        }

        /// <summary>
        /// Snapshot of the driver's parent-relative pose, bodies, colliders, renderers and original
        /// kinematic flags, taken in SeatDriver and used by UnseatDriver.
        /// </summary>
        private SavedDriver _saved;
        struct SavedDriver
        {
            public Transform Root;
            public Vector3 LocalPos;
            public Quaternion LocalRot;
            public Vector3 LocalScale;
            public Rigidbody[] Rbs;
            public Collider[] Colliders;
            public Renderer[] Renderers;
            public bool[] WasKinematic;
        }

        /// <summary>
        /// Freezes the driver. It records each rigidbody's kinematic flag and then makes it
        /// kinematic with zero velocity, switches off the driver's collisions and drawing, and
        /// parents the driver to the seat at identity pose and unit scale so it rides along with
        /// the mech.
        /// </summary>
        private void SeatDriver(Unit d)
        {
            Transform tr = d.transform;
            Rigidbody[] rbs = d.GetComponentsInChildren<Rigidbody>(true);
            _saved = new SavedDriver
            {
                Root = tr, LocalPos = tr.localPosition, LocalRot = tr.localRotation, LocalScale = tr.localScale,
                Rbs = rbs, Colliders = d.GetComponentsInChildren<Collider>(true),
                Renderers = d.GetComponentsInChildren<Renderer>(true), WasKinematic = new bool[rbs.Length]
            };
            for (int i = 0; i < rbs.Length; i++)
            {
                _saved.WasKinematic[i] = rbs[i].isKinematic;
                rbs[i].isKinematic = true;
                rbs[i].velocity = Vector3.zero;
                rbs[i].angularVelocity = Vector3.zero;
            }
            for (int i = 0; i < _saved.Colliders.Length; i++) if (_saved.Colliders[i] != null) _saved.Colliders[i].enabled = false;
            for (int i = 0; i < _saved.Renderers.Length; i++) if (_saved.Renderers[i] != null) _saved.Renderers[i].enabled = false;
            tr.SetParent(_seat, false);
            tr.localPosition = Vector3.zero;
            tr.localRotation = Quaternion.identity;
            tr.localScale = Vector3.one;
        }

        /// <summary>
        /// Places the driver 2.2K to the mech's right, on ground when a ray finds it, facing the
        /// mech's yaw. The saved flags are then restored. Each rigidbody's position and rotation
        /// are copied from its transform, so the physics pose matches the moved hierarchy before
        /// the bodies become dynamic again.
        /// </summary>
        private void UnseatDriver()
        {
            SavedDriver s = _saved;
            if (s.Root == null) return;
            // The driver is detached keeping its world pose and then moved. Only the scale comes
            // back from the snapshot; position and rotation are set fresh.
            s.Root.SetParent(null, true);
            Vector3 side = _root.TransformDirection(Vector3.right) * (2.2f * GundamProfile.K);
            Vector3 at = _rb.position + side;
            GroundInfo g;
            if (TryGroundFrom(at + Vector3.up * 2f, 8f * GundamProfile.K, out g))
                at = new Vector3(at.x, g.Point.y, at.z);
            s.Root.position = at;
            s.Root.rotation = Quaternion.Euler(0f, _yaw, 0f);
            s.Root.localScale = s.LocalScale;
            for (int i = 0; i < s.Rbs.Length; i++)
            {
                if (s.Rbs[i] == null) continue;
                s.Rbs[i].isKinematic = s.WasKinematic[i];
                s.Rbs[i].position = s.Rbs[i].transform.position;
                s.Rbs[i].rotation = s.Rbs[i].transform.rotation;
                s.Rbs[i].velocity = Vector3.zero;
                s.Rbs[i].angularVelocity = Vector3.zero;
            }
            for (int i = 0; i < s.Colliders.Length; i++) if (s.Colliders[i] != null) s.Colliders[i].enabled = true;
            for (int i = 0; i < s.Renderers.Length; i++) if (s.Renderers[i] != null) s.Renderers[i].enabled = true;
            _saved = default(SavedDriver);
        }

        /// <summary>
        /// Nearest living enemy with a main rigidbody within 260 units, compared by squared
        /// distance. The lock is null when there is none.
        /// </summary>
        private void ScanLockTarget()
        {
            _lockTarget = null;
            Collider[] cs = Physics.OverlapSphere(_rb.position, 260f, ~0, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            for (int i = 0; i < cs.Length; i++)
            {
                DataHandler dh = cs[i].GetComponentInParent<DataHandler>();
                if (dh == null || dh == Data || dh.Dead || dh.mainRig == null || dh.team == Data.team) continue;
                float d = (dh.mainRig.position - _rb.position).sqrMagnitude;
                if (d < best) { best = d; _lockTarget = dh; }
            }
        }

        /// <summary>
        /// Vertical position of the HUD sight in GUI coordinates, which count from the top. It sits
        /// 5.5% of screen height above the head's projection and is clamped to 12..78% of the
        /// height. When the head is behind the camera it falls back to 68%.
        /// </summary>
        private float SightGuiY()
        {
            Camera cam = Camera.main;
            if (cam != null && _head != null)
            {
                Vector3 v = cam.WorldToScreenPoint(_head.position);
                if (v.z > 0f) return Mathf.Clamp(Screen.height - v.y - Screen.height * 0.055f, Screen.height * 0.12f, Screen.height * 0.78f);
            }
            return Screen.height * 0.68f;
        }

        /// <summary>
        /// Builds the HUD state on each GUI event while driven, then draws it. Speed is shown as
        /// |speed|·3.6. The missile bar fills as the cooldown runs out; for example, 4 s left of 16
        /// shows 0.75.
        /// </summary>
        private void OnGUI()
        {
            if (!Driving) return;
            float alt = Mathf.Max(0f, _rb.position.y - _groundY);
            float cd = MissileReadyIn;
            MechHudState s = new MechHudState();
            s.Accent = new Color(1f, 0.30f, 0.34f, 0.88f); s.Dim = new Color(1f, 0.30f, 0.34f, 0.34f); s.Warn = new Color(1f, 0.62f, 0.62f, 1f);
            s.Title = "RX-0  UNICORN GUNDAM";
            s.SpeedKmh = Mathf.Abs(_speed) * 3.6f;
            // The mode line picks, in order: landing or flight, then air, then run (run toggle set
            // with forward held), then walk.
            s.Lines = new string[] {
                "ALT  " + alt.ToString("F0") + " m",
                "MODE " + (_flightMode ? (_flightExit ? "LANDING" : "FLIGHT") : (!_grounded ? "AIR" : (_runToggle && _throttle > 0.5f ? "RUN" : "WALK"))),
                "EYES " + (_lightsOn ? "ON" : "OFF") + "  [Q]",
                cd > 0.05f ? "MSL  " + cd.ToString("0.0") + " s" : "MSL  READY [R]"
            };
            s.Hints = new string[] {
                _flightMode ? "[T] LAND   [SPC] BURN/SPIN   [CTRL] DIVE   [R] MISSILES" : "[T] FLIGHT   [Z] STOMP   [LMB] STRAIGHT   [RMB] HOOK   [R] MISSILES",
                _headAim > 0.5f ? "HEAD DOWN " + _headAim.ToString("F0") + "°  [N]/[M]" : (_headAim < -0.5f ? "HEAD UP " + (-_headAim).ToString("F0") + "°  [N]/[M]" : "HEAD LEVEL  [N]/[M]")
            };
            s.WeaponName = "MISSILE"; s.WeaponStatus = cd > 0.05f ? "RELOAD  " + cd.ToString("0.0") + " s" : "READY [R]";
            s.WeaponHint = "LMB STRAIGHT   RMB HOOK";
            s.Bar01 = 1f - Mathf.Clamp01(cd / MissileCooldown); s.BarHot = cd <= 0.05f;
            s.Boost01 = Boost01;
            s.Lock = _lockTarget; s.SightY = SightGuiY(); s.SightWarn = _flightMode; s.HitMarker = _hitMarkerT;
            MechHud.Draw(s);
        }

        struct GroundInfo { public Vector3 Point; public Vector3 Normal; }

        /// <summary>
        /// Casts down through every hit, skipping colliders that share this rig's root. It prefers
        /// the nearest collider without a rigidbody. Only when no such static hit exists does it
        /// fall back to the nearest rigidbody collider, such as another unit. It returns false when
        /// nothing but the rig itself was hit.
        /// </summary>
        private bool TryGroundFrom(Vector3 origin, float dist, out GroundInfo info)
        {
            info = default(GroundInfo);
            RaycastHit[] hits = Physics.RaycastAll(origin, Vector3.down, dist, ~0, QueryTriggerInteraction.Ignore);
            float bestSolid = float.MaxValue, bestAny = float.MaxValue;
            GroundInfo solid = default(GroundInfo), any = default(GroundInfo);
            bool hasSolid = false, hasAny = false;
            for (int i = 0; i < hits.Length; i++)
            {
                RaycastHit h = hits[i];
                if (h.collider.transform.root == transform.root) continue;
                GroundInfo gi = new GroundInfo { Point = h.point, Normal = h.normal };
                if (h.collider.attachedRigidbody == null)
                {
                    if (h.distance < bestSolid) { bestSolid = h.distance; solid = gi; hasSolid = true; }
                }
                else if (h.distance < bestAny) { bestAny = h.distance; any = gi; hasAny = true; }
            }
            if (hasSolid) { info = solid; return true; }
            if (hasAny) { info = any; return true; }
            return false;
        }

        /// <summary>
        /// Works like TryGroundFrom, except that only colliders without a rigidbody count, so the
        /// result is never another unit's body.
        /// </summary>
        private bool TryDeckFrom(Vector3 origin, float dist, out GroundInfo info)
        {
            info = default(GroundInfo);
            RaycastHit[] hits = Physics.RaycastAll(origin, Vector3.down, dist, ~0, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            bool found = false;
            for (int i = 0; i < hits.Length; i++)
            {
                RaycastHit h = hits[i];
                if (h.collider.transform.root == transform.root) continue;
                if (h.collider.attachedRigidbody != null) continue;
                if (h.distance < best) { best = h.distance; info = new GroundInfo { Point = h.point, Normal = h.normal }; found = true; }
            }
            return found;
        }

        private GroundInfo _ground;
        private float _placeGroundT;
        private bool _placementPoseStarted;

        /// <summary>
        /// Per-frame driver. Death is checked first, so the corpse keeps falling in any game state.
        /// Outside battle state only the placement pose runs, on unscaled time. The first battle
        /// frame arms the rig and snaps it to the ground; after that the frame runs in order: input
        /// toggles, simulation, cockpit tracking, then target locking.
        /// </summary>
        private void Update()
        {
            if (!Converted) return;
            if (_dead) { CorpseStep(Mathf.Min(Time.deltaTime, 0.05f)); return; }
            // Death is also detected through Data.Dead. OnDied guards itself, so it runs only once
            // even if the die action fired too.
            if (Data != null && Data.Dead) { OnDied(); CorpseStep(Mathf.Min(Time.deltaTime, 0.05f)); return; }
            // The game state manager is looked up lazily. An exception from the lookup is
            // swallowed and the lookup is retried next frame.
            if (_gsm == null) { try { _gsm = ServiceLocator.GetService<Landfall.TABS.GameState.GameStateManager>(); } catch { } }
            if (_gsm == null || _gsm.GameState != Landfall.TABS.GameState.GameState.BattleState) { PlacementPose(Time.unscaledDeltaTime); return; }
            // Arming happens once, on the first battle frame. Freeze components are destroyed
            // again, the body is kept kinematic and snapped to ground, and the gait restarts from
            // the current foot positions.
            if (!_battleArmed)
            {
                _battleArmed = true;
                MonoBehaviour[] rel = GetComponentsInChildren<SpawnFreezeBody>(true);
                for (int i = 0; i < rel.Length; i++) Destroy(rel[i]);
                _rb.isKinematic = true;
                if (TryGroundFrom(_rb.position + Vector3.up * (2f * GundamProfile.K), 8f * GundamProfile.K, out _ground))
                {
                    _groundY = _ground.Point.y;
                    Vector3 p = _rb.position;
                    _rb.position = new Vector3(p.x, _ground.Point.y, p.z);
                }
                ResetFeet();
                CarLog.Log("[Gundam] armed for battle at " + _rb.position);
            }
            // Reports the body position and ground height through CarHooks on every battle frame.
            CarHooks.PushNavGround(Data, _rb.position, _groundY, Vector3.up);
            // The step is capped at 0.05 s, so one long frame advances at most 50 ms of
            // simulation. A near-zero step, as when time is stopped, skips the rest of the frame.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            if (dt <= 1e-5f) return;
            if (Driving && Input.GetKeyDown(KeyCode.Q)) ApplyLights(!_lightsOn);
            if (_missileCd > 0f) _missileCd -= dt;
            if (_hitMarkerT > 0f) _hitMarkerT -= dt;
            if (Driving && Input.GetKeyDown(KeyCode.R)) StartBarrage();
            if (Driving)
            {
                // N tilts the head down and M tilts it up, at HeadPitchRate per second within the
                // profile limits. With neither key held it eases back to level, and without a
                // driver it is level at once.
                float want = (Input.GetKey(KeyCode.N) ? 1f : 0f) - (Input.GetKey(KeyCode.M) ? 1f : 0f);
                if (want > 0f) _headAim = Mathf.Min(GundamProfile.HeadPitchDown, _headAim + GundamProfile.HeadPitchRate * dt);
                else if (want < 0f) _headAim = Mathf.Max(-GundamProfile.HeadPitchUp, _headAim - GundamProfile.HeadPitchRate * dt);
                else _headAim = Mathf.MoveTowards(_headAim, 0f, GundamProfile.HeadPitchReturn * dt);
            }
            else _headAim = 0f;
            Simulate(dt);
            // Runs after Simulate, so the cockpit view follows this frame's pelvis pose.
            MechCockpit.Track(_possCam, _pelvis, _neckOff, Driving, CarManager.FirstPersonView, ref _cockpitOn, _possHomePos, _possHomeRot, CockpitHideRoots(), _cockpitGo);
            if (Driving)
            {
                _lockScanT -= dt;
                if (_lockScanT <= 0f) { _lockScanT = 0.2f; ScanLockTarget(); }
            }
            else _lockTarget = AutoDriving ? _aiTarget : null;
        }

        /// <summary>
        /// Movement directions read by Key. Each maps to a letter key and the matching arrow key.
        /// </summary>
        private enum IK { Fwd = 0, Back = 1, Left = 2, Right = 3 }

        private static bool Key(IK k)
        {
            switch (k)
            {
                case IK.Fwd: return Input.GetKey(KeyCode.W) || Input.GetKey(KeyCode.UpArrow);
                case IK.Back: return Input.GetKey(KeyCode.S) || Input.GetKey(KeyCode.DownArrow);
                case IK.Left: return Input.GetKey(KeyCode.A) || Input.GetKey(KeyCode.LeftArrow);
                case IK.Right: return Input.GetKey(KeyCode.D) || Input.GetKey(KeyCode.RightArrow);
            }
            return false;
        }
        /// <summary>
        /// Finds the nearest enemy within 240 units, widening to 900 only when none is found in the
        /// first pass. The current target is kept unless the new one is clearly nearer: its squared
        /// distance must be at most 1.7 times the best (about 1.3 times in plain distance) and
        /// under 810000 (900 squared). For example, current at 30 and best at 25: 900 ≤ 625·1.7 =
        /// 1062.5, so the current target stays.
        /// </summary>
        private void ScanAiTarget()
        {
            DataHandler keep = _aiTarget;
            float keepD = (keep != null && !keep.Dead && keep.mainRig != null) ? (keep.mainRig.position - _rb.position).sqrMagnitude : float.MaxValue;
            DataHandler best = null; float bestD = float.MaxValue;
            for (int pass = 0; pass < 2 && best == null; pass++)
            {
                float r = pass == 0 ? 240f : 900f;
                Collider[] cs = Physics.OverlapSphere(_rb.position, r, ~0, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < cs.Length; i++)
                {
                    DataHandler dh = cs[i].GetComponentInParent<DataHandler>();
                    if (dh == null || dh == Data || dh.Dead || dh.mainRig == null || dh.team == Data.team) continue;
                    float d = (dh.mainRig.position - _rb.position).sqrMagnitude;
                    if (d < bestD) { bestD = d; best = dh; }
                }
            }
            // When no new candidate is found, bestD stays at MaxValue, so the current target stays
            // as long as it is alive and within 900.
            _aiTarget = (keepD <= bestD * 1.7f && keepD < 810000f) ? keep : best;
        }

        /// <summary>
        /// True when the unit's blueprint counts as a mech blueprint for CarContent. AiControls
        /// then starts its air phase after 6 s instead of 9 s.
        /// </summary>
        private static bool IsMech(DataHandler dh)
        {
            Landfall.TABS.UnitBlueprint bp = (dh != null && dh.unit != null) ? dh.unit.unitBlueprint : null;
            return bp != null && CarContent.IsAnyMechBlueprint(bp);
        }

        /// <summary>
        /// Produces the same throttle, steer and Space inputs a player would, plus one-shot melee
        /// and flight requests. Precedence: a dodge after a recent hit overrides everything; a
        /// missing target clears the engagement; a stuck check may force reversing; after that come
        /// flight or ground steering, missile launch, and the melee choice.
        /// </summary>
        private void AiControls(ref float throttle, ref float steer, ref bool space)
        {
            float t = Time.time;
            // Random seed for weaving and hover timing, so several AI mechs do not move in step.
            // Zero means it has not been set yet.
            if (_aiWaveSeed == 0f) _aiWaveSeed = UnityEngine.Random.Range(0f, 6.28f);
            if (_audio != null && !_audio.enabled) _audio.Begin();
            if (t >= _aiScanAt) { _aiScanAt = t + 0.4f; ScanAiTarget(); }
            // A hit less than 0.4 s old, with a dodge available, starts a 0.9 s sidestep at full
            // throttle, with Space held for the first 0.25 s. No new dodge can start for 2.6 s.
            if (t >= _aiDodgeReady && (t - _aiHitAt) < 0.4f)
            {
                _aiHitAt = -99f;
                _aiDodgeUntil = t + 0.9f;
                _aiDodgeReady = t + 2.6f;
                _aiDodgeSpace = t + 0.25f;
                Vector3 from = _aiTarget != null && _aiTarget.mainRig != null ? _aiTarget.mainRig.position : _rb.position + fwdFlat();
                Vector3 away = (_rb.position - from); away.y = 0f;
                if (away.sqrMagnitude < 1f) away = -fwdFlat();
                // perp lies at right angles to the line from the threat. aimO is the turn needed
                // to face it, and its sign picks the steer side. When that turn is under 4
                // degrees, the side is chosen at random.
                Vector3 perp = Vector3.Cross(Vector3.up, away.normalized);
                float aimO = Vector3.SignedAngle(fwdFlat(), perp, Vector3.up);
                _aiDodgeSide = Mathf.Abs(aimO) < 4f ? (UnityEngine.Random.value < 0.5f ? -1f : 1f) : Mathf.Sign(aimO);
            }
            if (t < _aiDodgeUntil)
            {
                _runToggle = true;
                throttle = 1f;
                steer = _aiDodgeSide;
                space = t < _aiDodgeSpace;
                return;
            }
            DataHandler tgt = _aiTarget;
            if (tgt == null || tgt.Dead || tgt.mainRig == null)
            {
                _aiTarget = null; _aiEngageAt = -1f; _aiAirPhase = false;
                return;
            }
            if (_aiEngageAt < 0f) _aiEngageAt = t;
            if (!_aiAirPhase)
            {
                float engaged = t - _aiEngageAt;
                // After 6 s engaged with a mech, or 9 s with anything else, the AI moves to its
                // air phase. It stays there until the target is lost.
                if (engaged > (IsMech(tgt) ? 6f : 9f)) _aiAirPhase = true;
            }
            Vector3 diff = tgt.mainRig.position - _rb.position;
            float dist = diff.magnitude;
            Vector3 flat = new Vector3(diff.x, 0f, diff.z);
            Vector3 fwd = Quaternion.Euler(0f, _yaw, 0f) * Vector3.forward;
            float ang = flat.sqrMagnitude > 0.0001f ? Vector3.SignedAngle(fwd, flat, Vector3.up) : 0f;
            float angAbs = Mathf.Abs(ang);
            float k = GundamProfile.K;
            // Flight toggles happen at most every 4 or 5 s. In the air phase the AI takes off
            // whenever grounded. Otherwise it takes off for targets more than 9K above it or
            // farther than 75, and lands when the target is within 26, less than 4K above, and
            // static ground lies below.
            if (t >= _aiFlightAt)
            {
                if (_aiAirPhase)
                {
                    if (!_flightMode && !_flightExit) { _aiReqFlight = true; _aiFlightAt = t + 4f; }
                }
                else if (!_flightMode)
                {
                    if (diff.y > 9f * k || dist > 75f) { _aiReqFlight = true; _aiFlightAt = t + 4f; }
                }
                else if (!_flightExit && dist < 26f && diff.y < 4f * k && DeckUnderMe())
                { _aiReqFlight = true; _aiFlightAt = t + 5f; }
            }
            // Proportional steering with a 5-degree dead zone and full lock at 20 degrees. For
            // example, a target 10 degrees off gives steer 0.5.
            steer = angAbs < 5f ? 0f : Mathf.Clamp(ang / 20f, -1f, 1f);
            // Every 0.6 s: if the distance changed by less than 1 while barely moving and the
            // target is between 6K and 30 away, the AI backs up for 1.3 s, steering away from the
            // target's side.
            if (t >= _aiStuckAt)
            {
                _aiStuckAt = t + 0.6f;
                if (Mathf.Abs(dist - _aiLastDist) < 1f && Mathf.Abs(_speed) < 1.5f && dist > 6f * k && dist < 30f)
                    _aiReverseUntil = t + 1.3f;
                _aiLastDist = dist;
            }
            if (t < _aiReverseUntil)
            {
                throttle = -1f;
                steer = -Mathf.Sign(ang);
                return;
            }
            // close is melee range: within 2.7K and within 45 degrees of the heading. far and mid
            // are the ranges beyond 30K and 22K, used for throttle and hover choices.
            bool close = dist < 2.7f * k && angAbs < 45f;
            bool far = dist > 30f * k;
            bool mid = dist > 22f * k;
            if (_flightMode)
            {
                _runToggle = true;
                if (_aiAirPhase)
                {
                    // At close range the AI weaves by up to 12 degrees, less as the bearing error
                    // grows. At mid or far range there is no weave.
                    float dodge = (far || mid) ? 0f : Mathf.Sin(t * 0.85f + _aiWaveSeed * 6.283f) * 12f * (1f - Mathf.Clamp01(angAbs / 30f));
                    steer = Mathf.Clamp((ang + dodge) / 18f, -1f, 1f);
                    // Throttle almost stops while turning more than 30 degrees, crawls at mid
                    // range while turning more than 12, and drops to 0.45 within 3.2K to avoid
                    // overshooting.
                    throttle = angAbs > 30f ? 0.06f : ((mid && angAbs > 12f) ? 0.15f : (dist > 3.2f * k ? 1f : 0.45f));
                    if (!_flightExit)
                    {
                        float lo = _groundY + 10f * k;
                        float hi = _groundY + 26f * k;
                        float tgtY = tgt.mainRig.position.y;
                        // Hover band is 10K to 26K above ground. For a target more than 27K up
                        // ("belly"), the top moves to just above it, and the hover target is held
                        // at least at the target's height. Both stay 0.5K under the flight
                        // ceiling.
                        float ceil = _groundY + GundamProfile.FlightMaxAlt - 0.5f * k;
                        bool belly = tgtY > _groundY + 27f * k;
                        if (belly) hi = Mathf.Min(tgtY + 1.2f * k, ceil);
                        // Loiter cycle with a 20 s period. For 70% of it the height eases up to
                        // the top of the band, and for the remaining 30% back down. For example,
                        // ph 0.35 gives loiter 0.5.
                        float ph = Mathf.Repeat(t * 0.05f + _aiWaveSeed, 1f);
                        float loiter = ph < 0.7f ? Mathf.SmoothStep(0f, 1f, ph / 0.7f) : Mathf.SmoothStep(0f, 1f, (1f - ph) / 0.3f);
                        float aHover = lo + loiter * (hi - lo);
                        // blend is 0 when far or within 14K, so the hover follows the target's
                        // height clamped to the band. It reaches 1 at 26K, where the loiter height
                        // takes over.
                        float blend = far ? 0f : Mathf.Clamp01((dist - 14f * k) / (12f * k));
                        aHover = Mathf.Lerp(Mathf.Clamp(tgtY, lo, hi), aHover, blend);
                        if (belly) aHover = Mathf.Max(aHover, Mathf.Min(tgtY, ceil));
                        _hoverY = Mathf.MoveTowards(_hoverY, aHover, (belly ? 16f : 10f) * Time.deltaTime);
                        // Within 16K, with at least 22 boost, a 0.1 s Space pulse is sent every
                        // 3.4 to 6.2 s. In FlightStep that press starts a spin.
                        if (t >= _aiShowAt && dist < 16f * k && _boost >= 22f)
                        {
                            _aiShowAt = t + UnityEngine.Random.Range(3.4f, 6.2f);
                            _aiSpacePulse = t + 0.1f;
                        }
                        space = t < _aiSpacePulse;
                    }
                    else space = false;
                }
                else
                {
                    // Outside the air phase the flying AI moves forward only while facing within
                    // 40 degrees and farther than 9K. It hovers 1K above the target, clamped to
                    // 9K..18K over ground, with the top raised for a higher target.
                    throttle = (angAbs > 40f) ? 0f : (dist > 9f * k ? 1f : 0f);
                    if (!_flightExit)
                    {
                        float hoverLo = _groundY + 9f * k;
                        float hoverHi = _groundY + 18f * k;
                        float tgtY = tgt.mainRig.position.y;
                        if (tgtY > hoverHi) hoverHi = Mathf.Min(tgtY + 1.2f * k, _groundY + GundamProfile.FlightMaxAlt - 0.5f * k);
                        float desired = Mathf.Clamp(tgtY + 1f * k, hoverLo, hoverHi);
                        _hoverY = Mathf.MoveTowards(_hoverY, desired, (tgtY > hoverHi - 1f * k ? 12f : 8f) * Time.deltaTime);
                        space = false;
                    }
                }
            }
            else
            {
                // On foot the AI runs whenever it faces within 32 degrees and is farther than
                // 2.2K, and stands otherwise.
                _runToggle = true;
                if (angAbs > 32f) throttle = 0f;
                else throttle = dist > 2.2f * k ? 1f : 0f;
            }
            // Rockets launch when out of melee range, between 18 and 120 away, facing within 30
            // degrees, and off cooldown.
            if (!close && MissileReadyIn <= 0f && dist > 18f && dist < 120f && angAbs < 30f) StartBarrage();
            if (close)
            {
                // Every 0.5 s, one move from a four-step cycle. Step 3 is a stomp and step 2 a
                // kick when grounded and free to do them; step 0 is a left punch, and every other
                // case is a right punch.
                if (t >= _aiAttackAt)
                {
                    _aiAttackAt = t + 0.5f;
                    bool canStomp = _grounded && !_flightMode;
                    _aiSwing = (_aiSwing + 1) % 4;
                    if (canStomp && _aiSwing == 3 && _stompCd <= 0f && _kickT < 0f) { _aiReqStomp = true; }
                    else if (canStomp && _aiSwing == 2 && _kickCd <= 0f && _stompT < 0f) { _aiReqKick = true; }
                    else if (_aiSwing == 0) _aiReqPunchL = true;
                    else _aiReqPunchR = true;
                }
            }
        }

        /// <summary>
        /// One control step. It reads inputs, updates speed, run toggle and yaw, and then advances
        /// either flight or walking and jumping vertical motion. Next it steps the melee timers and
        /// their hits, moves the body through ClampMove, and poses it. The transform is written
        /// before Animate, so the pose is built around this frame's position.
        /// </summary>
        private void Simulate(float dt)
        {
            float throttle = 0f, steer = 0f;
            bool space = Driving && Input.GetKey(KeyCode.Space);
            if (Driving)
            {
                if (Key(IK.Fwd)) throttle += 1f;
                if (Key(IK.Back)) throttle -= 1f;
                if (Key(IK.Left)) steer -= 1f;
                if (Key(IK.Right)) steer += 1f;
            }
            else if (AutoDriving)
            {
                bool aiSpace = false;
                AiControls(ref throttle, ref steer, ref aiSpace);
                space = aiSpace;
            }
            else { _aiReqPunchL = _aiReqPunchR = _aiReqKick = _aiReqStomp = _aiReqFlight = false; }
            _throttle = throttle;
            bool wDown = throttle > 0.5f;
            // On the frame forward goes down, two presses within 0.38 s flip run. Resetting
            // _lastWDownTime means a third quick press starts a new pair instead of flipping back.
            // Holding reverse always turns run off.
            if (wDown && !_prevWDown)
            {
                if (Time.time - _lastWDownTime < 0.38f)
                {
                    _runToggle = !_runToggle;
                    _lastWDownTime = -1f;
                }
                else _lastWDownTime = Time.time;
            }
            _prevWDown = wDown;
            if (throttle < -0.5f) _runToggle = false;
            float targetSpeed;
            if (throttle > 0.5f) targetSpeed = _runToggle ? GundamProfile.RunSpeed : GundamProfile.WalkSpeed;
            else if (throttle < -0.5f) targetSpeed = -GundamProfile.ReverseSpeed;
            else targetSpeed = 0f;
            // Accel is used when the speed grows in magnitude, Decel when it shrinks or reverses.
            // For example, going from 4 toward −2 uses Decel, because |−2| < 4.
            float rate = Mathf.Abs(targetSpeed) > Mathf.Abs(_speed) ? GundamProfile.Accel : GundamProfile.Decel;
            _speed = Mathf.MoveTowards(_speed, targetSpeed, rate * dt);
            float speedN = Mathf.Clamp01(Mathf.Abs(_speed) / GundamProfile.RunSpeed);
            float maxTurn;
            // The turn rate depends on the mode. The AI turns 1.5 times faster, or 2.2 times
            // faster when pivoting in place.
            float bdiv = AutoDriving ? 1.5f : 1f;
            if (_flightMode) maxTurn = Mathf.Lerp(GundamProfile.FlightTurnRate, GundamProfile.FlightTurnRateFast, speedN) * bdiv;
            else if (!_grounded) maxTurn = GundamProfile.AirTurnRate * bdiv;
            else if (Mathf.Abs(_speed) < 0.15f) maxTurn = GundamProfile.TurnRatePivot * (AutoDriving ? 2.2f : 1f);
            else maxTurn = Mathf.Lerp(GundamProfile.TurnRateWalk, GundamProfile.TurnRateRun, speedN) * bdiv;
            // While walking, the turn rate dips by up to 35% at the peaks of the stride's sine, so
            // turns come in steps.
            if (_grounded && !_flightMode && Mathf.Abs(_speed) >= 0.15f) maxTurn *= 1f - 0.35f * Mathf.Abs(Mathf.Sin(_phase));
            _yaw += steer * maxTurn * dt;
            // T, or an AI request, toggles flight. The request flag is cleared first so it acts
            // only once.
            if ((Driving && Input.GetKeyDown(KeyCode.T)) || _aiReqFlight) { _aiReqFlight = false; ToggleFlight(); }
            Vector3 pos = _rb.position;
            float footProbe = 1.6f * GundamProfile.K;
            float footRange = 5.6f * GundamProfile.K;
            // Ground is probed from 1.6K above the body over 5.6K, so down to 4K below it. Without
            // a hit, the body's own height is used in its place.
            bool gHit = TryGroundFrom(new Vector3(pos.x, pos.y + footProbe, pos.z), footRange, out _ground);
            float gy = gHit ? _ground.Point.y : pos.y;
            // spaceEdge is true only on the first frame Space is held, so jumps and spins trigger
            // once per press.
            bool spaceEdge = space && _prevSpace <= 0f;
            _prevSpace = space ? 1f : 0f;
            _thrustOn = false;
            if (_flightMode) FlightStep(dt, gHit, gy, space, spaceEdge, throttle, steer, ref pos);
            else
            {
                // A jump needs ground and enough boost. It clears _grounded at once, so the
                // airborne branch below already moves the body this frame.
                if (_grounded && spaceEdge && _boost >= GundamProfile.BoostJumpCost)
                {
                    _vy = GundamProfile.JumpVel;
                    _boost -= GundamProfile.BoostJumpCost;
                    _grounded = false;
                    BurstJets();
                    CarLog.Log("[Gundam] boost jump");
                }
                if (_grounded && gHit)
                {
                    _groundY = gy;
                    _vy = 0f;
                    // Height eases toward the ground at about 18 per second instead of snapping,
                    // so small steps do not jolt the body.
                    pos.y = Mathf.Lerp(pos.y, gy, Mathf.Clamp01(dt * 18f));
                    _boost = Mathf.Min(GundamProfile.BoostMax, _boost + GundamProfile.BoostRegen * dt);
                }
                else
                {
                    // Holding Space in the air thrusts upward, capped at 95% of jump speed, and
                    // dashes forward if forward is held, draining boost as it goes.
                    if (space && _boost > 0.5f)
                    {
                        _thrustOn = true;
                        _vy += GundamProfile.AirThrustUp * dt;
                        if (_vy > GundamProfile.JumpVel * 0.95f) _vy = GundamProfile.JumpVel * 0.95f;
                        if (throttle > 0.5f) _speed = Mathf.MoveTowards(_speed, GundamProfile.AirMaxSpeed, GundamProfile.AirDashAccel * dt);
                        _boost = Mathf.Max(0f, _boost - GundamProfile.BoostAirDrain * dt);
                    }
                    _vy -= GundamProfile.Gravity * dt;
                    pos.y += _vy * dt;
                    // Landing needs a ground hit, the body at or below it, and downward motion.
                    // The downward speed becomes the impact passed to Landing.
                    if (gHit && pos.y <= gy + 0.02f && _vy <= 0f)
                    {
                        float impact = -_vy;
                        pos.y = gy;
                        _vy = 0f;
                        _grounded = true;
                        _groundY = gy;
                        Landing(impact);
                    }
                    else _grounded = false;
                }
            }
            bool meleeInput = (Driving && _grounded && !_flightMode);
            // The AI may also punch while flying. Kicks and stomps still need ground.
            bool meleeAi = (AutoDriving && ((_grounded && !_flightMode) || _flightMode));
            if (meleeInput || meleeAi)
            {
                if ((Driving && Input.GetKeyDown(KeyCode.Z)) || _aiReqKick) { if (_grounded) StartKick(); }
                if ((Driving && Input.GetKeyDown(KeyCode.X)) || _aiReqStomp) { if (_grounded) StartStomp(); }
                if ((Driving && Input.GetMouseButtonDown(0)) || _aiReqPunchL) StartPunch(false);
                if ((Driving && Input.GetMouseButtonDown(1)) || _aiReqPunchR) StartPunch(true);
            }
            _aiReqPunchL = _aiReqPunchR = _aiReqKick = _aiReqStomp = false;
            if (_punchCd > 0f) _punchCd -= dt;
            if (_stompCd > 0f) _stompCd -= dt;
            if (_kickCd > 0f) _kickCd -= dt;
            for (int s = 0; s < 2; s++)
            {
                if (_punchT[s] < 0f) continue;
                // Progress is divided by the move's duration, so the punch lands at 46% of
                // MeleePunchTime, whatever that is.
                _punchT[s] += dt / GundamProfile.MeleePunchTime;
                if (!_punchHit[s] && _punchT[s] >= 0.46f)
                {
                    _punchHit[s] = true;
                    PunchImpact(s);
                }
                if (_punchT[s] >= 1f) _punchT[s] = -1f;
            }
            if (_stompT >= 0f)
            {
                // Leaving the ground cancels a stomp or kick at once.
                if (!_grounded) { _stompT = -1f; }
                else
                {
                    _stompT += dt / GundamProfile.MeleeStompTime;
                    // The mech brakes during the wind-up, before the hit point at 56%.
                    if (_stompT < 0.56f) _speed = Mathf.MoveTowards(_speed, 0f, GundamProfile.Decel * 1.6f * dt);
                    if (!_stompHit && _stompT >= 0.56f)
                    {
                        _stompHit = true;
                        StompImpact();
                    }
                    if (_stompT >= 1f) _stompT = -1f;
                }
            }
            if (_kickT >= 0f)
            {
                if (!_grounded) { _kickT = -1f; }
                else
                {
                    _kickT += dt / GundamProfile.MeleeKickTime;
                    if (_kickT < 0.5f) _speed = Mathf.MoveTowards(_speed, 0f, GundamProfile.Decel * 1.0f * dt);
                    if (!_kickHit && _kickT >= 0.42f)
                    {
                        _kickHit = true;
                        KickImpact();
                    }
                    if (_kickT >= 1f) _kickT = -1f;
                }
            }
            Quaternion rot = Quaternion.Euler(0f, _yaw, 0f);
            Vector3 fwd = rot * Vector3.forward;
            // In flight the flight velocity moves the body; on foot it moves along the heading at
            // _speed.
            Vector3 next = _flightMode ? pos + _flightVel * dt : pos + fwd * (_speed * dt);
            Vector3 skipNext = next;
            next = CarHooks.ClampMove(_rb.transform, pos, next, 0.85f * GundamProfile.K, 3.2f * GundamProfile.K);
            // If ClampMove changed the step by more than about 0.14 (0.02 squared), the mech ran
            // into something. Ground speed then keeps 35% and flight velocity 55%.
            if ((next - skipNext).sqrMagnitude > 0.02f) { _speed *= 0.35f; _flightVel *= 0.55f; }
            // The body is kinematic, so its transform is set directly. The two forward helper
            // objects copy the same pose.
            _rb.transform.SetPositionAndRotation(next, rot);
            if (_charForward != null) { _charForward.rotation = rot; _charForward.position = next; }
            if (_groundedForward != null) { _groundedForward.rotation = rot; _groundedForward.position = next; }
            Animate(dt, speedN, throttle, steer, fwd);
            UpdateJets(dt);
            UpdateWind(dt);
            // Second camera snap, requested by BeginDrive when a drive starts in flight.
            if (Driving && _flightMode && _camSnapAt > 0f && Time.unscaledTime >= _camSnapAt)
            {
                _camSnapAt = 0f;
                if (CarManager.Instance != null) CarManager.Instance.ForceCameraYaw(_yaw);
            }
            if (Driving && !_flightMode && CarManager.Instance != null) CarManager.Instance.SyncCameraYaw(_yaw);
            // Ramming damage is checked every frame while speed is at or above RamMinSpeed.
            if (Mathf.Abs(_speed) >= GundamProfile.RamMinSpeed) RamSweep(next, rot);
        }

        /// <summary>
        /// Three-way toggle. From walking it takes off, with a hover target FlightHoverAlt above
        /// the ground (or above the body when airborne). During flight it starts a landing. During
        /// a landing it cancels it and raises the hover target to at least 1.5K above the current
        /// height, so the mech climbs away.
        /// </summary>
        private void ToggleFlight()
        {
            if (!_flightMode)
            {
                _flightMode = true;
                _flightExit = false;
                _spinT = -1f; _spinAngle = 0f; _spinLean01 = 0f;
                _flightVel = Vector3.zero;
                _hoverY = (_grounded ? _groundY : _rb.position.y) + GundamProfile.FlightHoverAlt;
                _grounded = false;
                _vy = Mathf.Max(_vy, 0f);
                _thrustOn = true;
                BurstJets();
                Shake(0.22f, 0.16f);
                CarLog.Log("[Gundam] flight mode ON, hover=" + _hoverY.ToString("F1"));
            }
            else if (_flightExit)
            {
                _flightExit = false;
                _hoverY = Mathf.Max(_hoverY, _rb.position.y + 1.5f * GundamProfile.K);
                BurstJets();
                CarLog.Log("[Gundam] flight landing aborted");
            }
            else
            {
                _flightExit = true;
                CarLog.Log("[Gundam] flight landing initiated");
            }
        }

        /// <summary>
        /// Vertical motion follows _hoverY through SmoothDamp, with _vy as the damping velocity;
        /// _flightVel carries horizontal motion. Space raises the target height and Ctrl lowers it.
        /// During landing the target sinks at FlightDescentRate until the body is close and slow
        /// enough to touch down.
        /// </summary>
        private void FlightStep(float dt, bool groundHit, float gy, bool space, bool spaceEdge,
            float throttle, float steer, ref Vector3 pos)
        {
            float k = GundamProfile.K;
            _grounded = false;
            _thrustOn = true;
            bool boosting = space && !_flightExit && _boost > 0.5f;
            if (!_flightExit)
            {
                if (boosting) _hoverY += GundamProfile.FlightClimbRate * dt;
                if (Driving && (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))) _hoverY -= GundamProfile.FlightClimbRate * dt;
            }
            else _hoverY -= GundamProfile.FlightDescentRate * dt;
            // Over ground, the hover target stays between 0.6 of the hover altitude above it (or
            // the ground itself while landing) and the flight ceiling. With no ground found, it
            // stays at least 3.2K above the last known ground, and the body is pushed up there as
            // well.
            if (groundHit) _hoverY = Mathf.Clamp(_hoverY, _flightExit ? gy : (gy + GundamProfile.FlightHoverAlt * 0.6f), gy + GundamProfile.FlightMaxAlt);
            else { float dry = _groundY + 3.2f * k; if (_hoverY < dry) _hoverY = dry; if (pos.y < dry) { pos.y = dry; _vy = Mathf.Max(_vy, 0f); } }
            // Landing uses the landing smoothing time and a lower top vertical speed, 10.125
            // instead of 28.6.
            pos.y = Mathf.SmoothDamp(pos.y, _hoverY, ref _vy, _flightExit ? GundamProfile.FlightLandSmooth : GundamProfile.FlightSmooth, _flightExit ? 10.125f : 28.6f, dt);
            // Touchdown within 1.15K of the ground while moving under 8 vertically. The impact is
            // at least 4.5, which is above Landing's 3.5 threshold, so a flight landing always
            // deals its ground stomp.
            if (_flightExit && groundHit && pos.y <= gy + 1.15f * k && Mathf.Abs(_vy) < 8f)
            {
                float impact = Mathf.Max(Mathf.Abs(_vy), 4.5f);
                pos.y = gy;
                _vy = 0f;
                _groundY = gy;
                _flightMode = false;
                _flightExit = false;
                _spinT = -1f; _spinAngle = 0f; _spinLean01 = 0f;
                _grounded = true;
                _speed = 0f;
                _flightVel = Vector3.zero;
                Landing(impact);
                Shake(0.25f, 0.22f);
                CarLog.Log("[Gundam] flight landed");
            }
            _spinAngle = 0f;
            // A Space press starts a barrel roll against the steer direction (−1 when not
            // steering), costing FlightSpinCost boost. Only one roll runs at a time.
            if (spaceEdge && !_flightExit && _spinT < 0f && _boost >= GundamProfile.FlightSpinCost)
            {
                _spinT = 0f;
                _spinDir = Mathf.Abs(steer) > 0.1f ? -Mathf.Sign(steer) : -1f;
                _boost -= GundamProfile.FlightSpinCost;
                BurstJets();
            }
            if (_spinT >= 0f)
            {
                // The roll angle follows smoothstep from 0 to 360 degrees over FlightSpinTime. For
                // example, halfway through it is at 180.
                _spinT += dt / GundamProfile.FlightSpinTime;
                if (_spinT >= 1f) { _spinT = -1f; _spinAngle = 0f; }
                else _spinAngle = _spinDir * 360f * Mathf.SmoothStep(0f, 1f, _spinT);
            }
            // Climbing drains boost, and any flight frame without Space refills it. Holding Space
            // with too little boost does neither.
            if (boosting) _boost = Mathf.Max(0f, _boost - GundamProfile.FlightClimbDrain * dt);
            else if (!space) _boost = Mathf.Min(GundamProfile.BoostMax, _boost + GundamProfile.FlightRegen * dt);
            Vector3 want = Quaternion.Euler(0f, _yaw, 0f) * Vector3.forward;
            // A driven mech flying forward turns to the camera's flattened heading. During a
            // landing it moves that way but keeps its yaw.
            if (throttle > 0.5f && Driving && Camera.main != null)
            {
                Vector3 camFwd = Camera.main.transform.forward; camFwd.y = 0f;
                if (camFwd.sqrMagnitude > 0.0001f) { want = camFwd.normalized; if (!_flightExit) _yaw = Mathf.Atan2(want.x, want.z) * Mathf.Rad2Deg; }
            }
            float cruise = boosting ? GundamProfile.FlightBoostSpeed : GundamProfile.FlightCruiseSpeed;
            float targetSpeed = throttle > 0.5f ? cruise : (throttle < -0.5f ? -GundamProfile.FlightCruiseSpeed * 0.6f : 0f);
            if (_flightExit) targetSpeed *= 0.5f;
            Vector3 targetVel = want * targetSpeed;
            // The faster rate applies when speeding up or reversing direction, and the brake rate
            // otherwise.
            float velRate = Mathf.Abs(targetSpeed) > _flightVel.magnitude || Vector3.Dot(targetVel, _flightVel) < 0f ? GundamProfile.FlightAccel : GundamProfile.FlightBrake;
            _flightVel = Vector3.MoveTowards(_flightVel, targetVel, velRate * dt);
            // _speed becomes the forward part of the flight velocity, which the HUD, ram check and
            // animation read.
            _speed = Vector3.Dot(_flightVel, want);
        }

        /// <summary>
        /// Per-foot animation memory across frames. It holds swing state for detecting foot
        /// strikes, a blend position for easing into idle or melee poses, the footfall damage
        /// cooldown, smoothed pitch, and the foot offset in the pelvis frame while airborne.
        /// </summary>
        struct FootState
        {
            public bool Swinging;
            public Vector3 Plant;
            public Vector3 Prev, Next;
            public float SwingT;
            public Vector3 Blend;
            public bool HasBlend;
            public float StompCd;
            public float PitchSmooth;
            public Vector3 AirLocal;     // foot position in the pelvis frame while airborne
            public bool HasAirLocal;
        }
        private FootState[] _footState = new FootState[2];

        /// <summary>
        /// Restarts the gait and clears swing and blend state, so the next Animate eases the feet
        /// from where they currently are.
        /// </summary>
        private void ResetFeet()
        {
            _phase = 0f;
            for (int i = 0; i < 2; i++)
            {
                FootState z = _footState[i];
                z.Swinging = false;
                z.HasBlend = false;
                z.StompCd = 0f;
                _footState[i] = z;
            }
        }

        /// <summary>
        /// Idle pose outside battle. Ground is probed again every 0.25 s. Animate runs with
        /// grounded forced on, no thrust and zero speed, and the real values are put back
        /// afterwards so battle simulation sees them unchanged.
        /// </summary>
        private void PlacementPose(float dt)
        {
            dt = Mathf.Clamp(dt, 0.008f, 0.05f);
            _placeGroundT -= dt;
            if (_placeGroundT <= 0f)
            {
                _placeGroundT = 0.25f;
                float k0 = GundamProfile.K;
                GroundInfo gi;
                if (TryGroundFrom(_rb.position + Vector3.up * (2f * k0), 8f * k0, out gi)) _groundY = gi.Point.y;
            }
            if (!_placementPoseStarted) { _placementPoseStarted = true; _hipHSmooth = _hIdle; _speedNSmooth = 0f; _phase = 0f; ResetFeet(); }
            bool g0 = _grounded;
            bool th0 = _thrustOn;
            float s0 = _speed;
            _grounded = true; _thrustOn = false; _speed = 0f;
            Animate(dt, 0f, 0f, 0f, _rb.transform.forward);
            _grounded = g0;
            _thrustOn = th0;
            _speed = s0;
        }

        /// <summary>
        /// Poses the whole mech by hand. Speed is smoothed into a step frequency and stride; air,
        /// flight, bank and torso springs are updated and melee torso motion added. Each foot gets
        /// a target (stomp, kick, air, idle or walk cycle), the pelvis rises until planted legs can
        /// reach, then legs are solved by IK and arms by direct angles. The pelvis must be placed
        /// before legs and arms, which read it.
        /// </summary>
        private void Animate(float dt, float speedN, float throttle, float steer, Vector3 fwd)
        {
            bool hasSpeed = Mathf.Abs(_speed) > 0.2f && _grounded;
            float k = GundamProfile.K;
            float spT = hasSpeed ? Mathf.Clamp01(speedN) : 0f;
            // Smoothed speed rises at 0.9 per second and falls at 1.6, so the gait winds down
            // faster than it winds up.
            _speedNSmooth = Mathf.MoveTowards(_speedNSmooth, spT, dt * (spT > _speedNSmooth ? 0.9f : 1.6f));
            float sp = _speedNSmooth;
            float strideRatio, freqHz;
            if (sp > 0.01f)
            {
                strideRatio = Mathf.Lerp(GundamProfile.StrideWalk, GundamProfile.StrideRun, sp);
                float absVfwd = Mathf.Abs(_speed) / k;
                // Step frequency is the one at which each cycle covers two strides. For example, a
                // speed of 6/K with stride 1.5 gives 2 Hz. After the frequency is clamped, the
                // stride is widened so the feet still keep pace with ground speed.
                freqHz = absVfwd / (2f * strideRatio);
                freqHz = Mathf.Clamp(freqHz, GundamProfile.StepFreqMin, GundamProfile.StepFreqRun);
                strideRatio = Mathf.Max(strideRatio, absVfwd / (2f * freqHz));
            }
            else
            {
                strideRatio = GundamProfile.StrideWalk;
                freqHz = 0f;
            }
            bool stepping = freqHz > 0f;
            if (stepping) _phase += Mathf.PI * 2f * freqHz * dt;
            // The phase is reduced modulo 2π only after 100 cycles, to keep float precision
            // without changing the gait.
            if (_phase > Mathf.PI * 200f) _phase %= (Mathf.PI * 2f);
            float airT = _grounded ? 0f : 1f;
            // Air blend target: 1 in flight or while thrusting aloft, 0.35 while simply falling, 0
            // on the ground.
            float airTarget = _flightMode ? 1f : ((_thrustOn && !_grounded) ? 1f : (!_grounded ? 0.35f : 0f));
            _air01 = Mathf.MoveTowards(_air01, airTarget, dt * 3.2f);
            _flight01 = Mathf.MoveTowards(_flight01, _flightMode ? 1f : 0f, dt * 2.6f);
            float vN = Mathf.Clamp01(Mathf.Abs(_speed) / GundamProfile.FlightCruiseSpeed);
            _airSpeedSmooth = Mathf.MoveTowards(_airSpeedSmooth, Mathf.Clamp01(Mathf.Abs(_speed) / GundamProfile.RunSpeed), dt * 3f);
            float aG = stepping ? 0f : 0.012f * Mathf.Sin(Time.time * 1.7f) * k;
            float breathe = _grounded ? (stepping ? GundamProfile.SwayAmp * sp * Mathf.Sin(_phase) : 0.010f * Mathf.Sin(Time.time * 0.9f)) : 0f;
            Quaternion rot = Quaternion.Euler(0f, _yaw, 0f);
            float pitch = stepping ? Mathf.Lerp(2.5f, 9f, sp) : 0f;
            float airPitch = _air01 * (12f + 12f * _airSpeedSmooth) + _flight01 * (3f + 28f * vN);
            float spinLean = _spinT >= 0f ? 1f : 0f;
            _spinLean01 = Mathf.MoveTowards(_spinLean01, spinLean, dt * (spinLean > 0.5f ? 6f : 3.5f));
            // During a spin the torso pitches forward to between 52 and 74 degrees, depending on
            // speed.
            if (_spinLean01 > 0.001f) airPitch = Mathf.Lerp(airPitch, Mathf.Max(airPitch, Mathf.Lerp(52f, 74f, vN)), _spinLean01);
            float airYaw = _air01 * (steer * 5f + 1.6f * Mathf.Sin(Time.time * 1.7f));
            // _bankSmooth is the target bank and _bankLag trails it. Their difference swings the
            // airborne legs outward in turns.
            _bankSmooth = Mathf.MoveTowards(_bankSmooth, -steer * (16f + 6f * vN) * _flight01, dt * 70f);
            _bankLag = Mathf.MoveTowards(_bankLag, _bankSmooth, dt * 26f);
            float punchT = 0f, punchTwist = 0f, punchLunge = 0f;
            for (int _s = 0; _s < 2; _s++)
            {
                float _pt = _punchT[_s];
                if (_pt < 0f) continue;
                // Punch torso timeline per arm. It draws back up to 30%, holds from 30% to 64%,
                // extends from 46% to 62% with a peak near 54%, and returns after 64%.
                float _w = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((_pt - 0.30f) / 0.15f));
                float _strike = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((_pt - 0.64f) / 0.36f));
                float _retract = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_pt / 0.30f)) * (1f - _w);
                float _hold = _w * (1f - _strike);
                float _lunge = Mathf.Clamp01((_pt - 0.46f) / 0.16f);
                float _ext = _pt > 0.46f ? Mathf.Sin(_lunge * Mathf.PI) * (1f - 0.35f * _lunge) : 0f;
                punchTwist += _arm[_s].OutSign * (14f * _retract - 25f * _hold - 7f * _ext);
                punchT += 11f * _hold - 4f * _retract + 4f * _ext;
                punchLunge += 0.06f * k * _ext;
            }
            if (_stompT >= 0f)
            {
                // Stomp timeline: wind-up to 38%, slam from 40% to 56%, settle from 58%.
                float wind = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_stompT / 0.38f));
                float slam = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((_stompT - 0.40f) / 0.16f));
                float settle = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((_stompT - 0.58f) / 0.42f));
                float close = slam * (1f - settle);
                punchT += 10f * close - 3f * wind * (1f - slam);
                punchLunge += 0.2f * k * close;
            }
            if (_kickT >= 0f)
            {
                // Kick timeline: chamber to 22%, snap from 22% to 42%, settle from 56%.
                float cock = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_kickT / 0.22f));
                float snap = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((_kickT - 0.22f) / 0.20f));
                float settle = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((_kickT - 0.56f) / 0.44f));
                float close = snap * (1f - settle);
                punchT += -8f * cock + 5f * close;
                punchTwist += -9f * snap * (1f - settle);
                punchLunge += 0.05f * k * close;
            }
            float vfFlight = _flight01 * steer * 5f;
            float torsPitchT = pitch + airPitch + punchT;
            float torsTwistT = (stepping ? 2.4f * sp * Mathf.Sin(_phase) : 0f) + punchTwist + vfFlight;
            float torsRollT = (_grounded ? steer * sp * 2.6f : steer * 2.5f) + airYaw + _bankSmooth
                + (stepping ? 2.6f * sp * Mathf.Sin(_phase) : 0f);
            // The springs get only lean, twist and roll without the punch terms. Melee offsets are
            // added after the springs, so strikes follow the timeline exactly.
            Spring(ref _torsLean, ref _torsLeanV, pitch + airPitch, dt, 3f);
            Spring(ref _torsTwist, ref _torsTwistV, (stepping ? 2.4f * sp * Mathf.Sin(_phase) : 0f) + vfFlight, dt, 2.8f);
            Spring(ref _torsRoll, ref _torsRollV, (_grounded ? steer * sp * 2.6f : steer * 2.5f) + airYaw + _bankSmooth
                + (stepping ? 2.6f * sp * Mathf.Sin(_phase) : 0f), dt, 3.2f);
            torsPitchT = _torsLean + punchT;
            torsTwistT = _torsTwist + punchTwist;
            torsRollT = _torsRoll;
            Quaternion pelvisHuman = rot * Quaternion.Euler(torsPitchT, torsTwistT, torsRollT);
            // pelvisHold has no pitch. Flight blends toward it, so the hips stay upright while
            // flying.
            Quaternion pelvisHold = rot * Quaternion.Euler(0f, torsTwistT, torsRollT);
            if (_spinAngle != 0f)
            {
                // The spin rotates both pelvis frames about the heading axis.
                Quaternion spin = Quaternion.AngleAxis(_spinAngle, rot * Vector3.forward);
                pelvisHuman = spin * pelvisHuman;
                pelvisHold = spin * pelvisHold;
            }
            float pblend = Mathf.Clamp01(_flight01);
            Quaternion pelvis = Quaternion.Slerp(pelvisHuman, pelvisHold, pblend);
            // pelvisDelta and pelvisInv express the pelvis tilt relative to the yaw-only frame.
            // Airborne legs use them for hinge and foot attitude, so the feet follow the body.
            Quaternion pelvisDelta = pelvis * Quaternion.Inverse(rot);
            Quaternion pelvisInv = Quaternion.Inverse(rot) * pelvis;
            Vector3 axRight = rot * Vector3.right;
            Vector3 root = new Vector3(_rb.position.x, 0f, _rb.position.z);
            // Swing height grows with speed: the walk-to-run lift value, times up to 1.35 at full
            // speed.
            float stance = Mathf.Lerp(GundamProfile.FootLiftWalk, GundamProfile.FootLiftRun, sp) * (1f + sp * 0.35f);
            Vector3[] plants = new Vector3[2];
            float[] pitchT = new float[2];
            Vector3[] planted = new Vector3[2];
            bool[] plantedAny = new bool[2];
            float[] plantedY = new float[2];
            for (int i = 0; i < 2; i++)
            {
                FootState f = _footState[i];
                f.StompCd -= dt;
                if (_grounded) f.HasAirLocal = false;
                Vector3 plant;
                float plantPitch = 0f;
                float plantSplay = _leg[i].Splay;
                bool isPlantedNow = false;
                // Stomping foot: it rises up to 1.6K while moving 0.9K forward, slams down 2.2K
                // ahead, then settles 85% of the way back to its rest anchor. It counts as planted
                // only once the slam passes 0.55.
                if (_grounded && _stompT >= 0f && i == _stompLeg)
                {
                    float wind = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_stompT / 0.38f));
                    float slam = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((_stompT - 0.40f) / 0.16f));
                    float settle = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((_stompT - 0.58f) / 0.42f));
                    Vector3 anchorS = root + axRight * plantSplay;
                    Vector3 land = Vector3.Lerp(anchorS, anchorS + fwd.normalized * (0.9f * k), wind);
                    land = Vector3.Lerp(land, anchorS + fwd.normalized * (2.2f * k), slam);
                    land = Vector3.Lerp(land, anchorS, settle * 0.85f);
                    float ground = GroundYAt(land, _groundY);
                    Vector3 p = new Vector3(land.x, ground + _leg[i].Sole + 1.6f * k * wind * (1f - slam), land.z);
                    // Eases from where the foot was when the stomp started over the first 18%, so
                    // the foot does not pop.
                    if (f.HasBlend)
                    {
                        float fA = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_stompT / 0.18f));
                        p = Vector3.Lerp(f.Blend, p, fA);
                        if (fA >= 1f) f.HasBlend = false;
                    }
                    plant = p;
                    plantPitch = Mathf.Lerp(9f, 0f, slam);
                    f.Swinging = false;
                    if (slam > 0.55f) { isPlantedNow = true; planted[i] = land; plantedY[i] = p.y; }
                }
                else if (_grounded && _kickT >= 0f && i == _kickLeg)
                {
                    float cock = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_kickT / 0.22f));
                    float snap = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((_kickT - 0.22f) / 0.20f));
                    float settle = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((_kickT - 0.56f) / 0.44f));
                    Vector3 anchorK = root + axRight * plantSplay;
                    Vector3 fk = fwd.normalized;
                    Vector3 land = Vector3.Lerp(anchorK, anchorK + fk * (0.55f * k), cock);
                    land = Vector3.Lerp(land, anchorK + fk * (2.3f * k), snap);
                    land = Vector3.Lerp(land, anchorK, settle * 0.90f);
                    float ground = GroundYAt(land, _groundY);
                    // Kick lift peaks at 1.35K when chambered, holds 1.05K at full snap, and
                    // returns to zero as it settles.
                    float lift = (1.35f * cock * (1f - snap) + 1.05f * snap) * (1f - settle);
                    Vector3 p = new Vector3(land.x, ground + _leg[i].Sole + lift, land.z);
                    if (f.HasBlend)
                    {
                        float fA = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_kickT / 0.20f));
                        p = Vector3.Lerp(f.Blend, p, fA);
                        if (fA >= 1f) f.HasBlend = false;
                    }
                    plant = p;
                    // The toe tips down 8 degrees while chambering and up to 18 degrees on the
                    // snap, easing off by 70% in the settle.
                    plantPitch = Mathf.Lerp(-8f * cock * (1f - snap), 18f * snap, snap) * (1f - settle * 0.7f);
                    f.Swinging = false;
                }
                else if (airT > 0.1f)
                {
                    float jig = Mathf.Sin(Time.time * 2.3f + i * 2.7f);
                    // Airborne foot: its target is in the pelvis frame below the hip, out by the
                    // air splay, behind by fore, and shifted by bank and steer. On the first air
                    // frame the foot's current offset is captured, so the leg eases into the air
                    // pose.
                    Vector3 hipW = _rb.position + rot * new Vector3(breathe * k, _hipHSmooth + aG, 0f) + pelvisHuman * _hipOff[i];
                    float side = Mathf.Sign(_leg[i].Splay) * _airSplayB * (1f + 0.4f * _flight01);
                    float fore = (_air01 * (0.3f + 0.34f * _airSpeedSmooth + 0.06f * jig) + _flight01 * (0.08f + 0.24f * vN)) * k;
                    float drop = _airDropB * (1f - 0.22f * _air01) + 0.03f * _air01 * jig * k;
                    float bankD = Mathf.Clamp(_bankSmooth - _bankLag, -16f, 16f);
                    float steerC = Mathf.Clamp(steer * 1.5f, -1f, 1f);
                    float sideSign = Mathf.Sign(_leg[i].Splay);
                    side += -(_bankLag * 0.02f + bankD * 0.034f) * k;
                    fore += -steerC * sideSign * (0.1f + 0.16f * vN) * _flight01 * k;
                    float reach = _legReach - 0.006f * k;
                    // The drop is capped so the hip-to-foot distance never exceeds reach. For
                    // example, reach 3, side 1 and fore 1 cap the drop at sqrt(7) = 2.65.
                    drop = Mathf.Min(drop, Mathf.Sqrt(Mathf.Max(0.04f, reach * reach - side * side - fore * fore)));
                    Vector3 want = new Vector3(side, -drop, -fore);
                    if (!f.HasAirLocal) { f.AirLocal = Quaternion.Inverse(pelvis) * (_foot[i].position - hipW); f.HasAirLocal = true; }
                    f.AirLocal = Vector3.Lerp(f.AirLocal, want, Mathf.Clamp01(dt * (8f + 36f * _spinLean01)));
                    plant = hipW + pelvis * f.AirLocal;
                    plantPitch = Mathf.Lerp(f.PitchSmooth, 4f + 12f * _air01 + 5f * _flight01, Mathf.Clamp01(dt * 8f));
                    f.Swinging = false;
                }
                else if (!stepping)
                {
                    float bob = 0.010f * Mathf.Sin(Time.time * 1.7f + i) * k;
                    Vector3 anchor = root + axRight * plantSplay;
                    Vector3 target = new Vector3(anchor.x, GroundYAt(anchor, _groundY) + _leg[i].Sole + bob, anchor.z);
                    if (!f.HasBlend) { f.Blend = _foot[i].position; f.HasBlend = true; }
                    f.Blend = Vector3.Lerp(f.Blend, target, Mathf.Clamp01(dt * 8f));
                    plant = f.Blend;
                    plantPitch = Mathf.Lerp(f.PitchSmooth, 0f, Mathf.Clamp01(dt * 8f));
                    f.Swinging = false;
                    isPlantedNow = true; planted[i] = anchor; plantedY[i] = target.y;
                }
                else
                {
                    // Walk cycle: the foot at index 1 is half a cycle ahead. Stance lasts while
                    // sin(phase) ≥ lift, where lift runs from −0.35 at a walk to 0 at a run, so
                    // walking keeps each foot down for more than half the cycle.
                    float phase = _phase + (i == 1 ? Mathf.PI : 0f);
                    phase %= (Mathf.PI * 2f);
                    if (phase < 0f) phase += Mathf.PI * 2f;
                    float lift = Mathf.Lerp(-0.35f, 0f, sp);
                    bool swingPhase = Mathf.Sin(phase) < lift;
                    float longitude, height = 0f;
                    if (!swingPhase)
                    {
                        // In stance the foot's offset goes from front to back with cos(phase), so
                        // it stays on the ground as the body passes over it. Pitch rolls from heel
                        // (−7) to toe (14).
                        longitude = strideRatio * Mathf.Cos(phase);
                        float swept = Mathf.InverseLerp(Mathf.Sqrt(1f - lift * lift), -Mathf.Sqrt(1f - lift * lift), Mathf.Cos(phase));
                        swept = Mathf.Clamp01(swept);
                        plantPitch = Mathf.SmoothStep(-7f, 14f, swept);
                    }
                    else
                    {
                        // The swing runs from phase π − asin(lift) to 2π + asin(lift). u maps that
                        // span to 0..1; the foot moves back to front with smoothstep and rises in
                        // a half-sine arc of height stance.
                        float phaseSwing = Mathf.PI - Mathf.Asin(lift);
                        float onset = Mathf.PI * 2f + Mathf.Asin(lift);
                        float sy = Mathf.Sqrt(1f - lift * lift);
                        float u = Mathf.Clamp01((phase - phaseSwing) / (onset - phaseSwing));
                        float us = Mathf.SmoothStep(0f, 1f, u);
                        longitude = Mathf.Lerp(-sy * strideRatio, sy * strideRatio, us);
                        height = Mathf.Sin(u * Mathf.PI) * stance;
                        plantPitch = Mathf.Lerp(12f, -7f, Mathf.SmoothStep(0f, 1f, u));
                    }
                    Vector3 anchor = root + fwd.normalized * (longitude * k) + axRight * plantSplay;
                    float ground = GroundYAt(anchor, _groundY);
                    plant = new Vector3(anchor.x, ground + _leg[i].Sole + height * k, anchor.z);
                    if (!swingPhase)
                    {
                        float pa = plantPitch * Mathf.Deg2Rad;
                        // A pitched stance foot is raised by toe or heel length times sin(pitch),
                        // so its tip stays above ground. For example, a toe of 0.5 at 14 degrees
                        // raises it by 0.12.
                        float disp = plantPitch > 0f ? _leg[i].ToeFwd * Mathf.Sin(pa) : _leg[i].HeelBack * Mathf.Sin(-pa);
                        plant.y += disp;
                        isPlantedNow = true;
                        planted[i] = anchor;
                        plantedY[i] = plant.y;
                    }
                    // A swing that ends in stance is a foot strike, which triggers sound, dust and
                    // possibly footfall damage.
                    if (f.Swinging && !swingPhase) OnFootStrike(i, sp);
                    f.Swinging = swingPhase;
                    f.HasBlend = false;
                }
                f.PitchSmooth = plantPitch;
                _footState[i] = f;
                plants[i] = plant;
                pitchT[i] = plantPitch;
                plantedAny[i] = isPlantedNow;
            }
            float hipTarget;
            if (airT > 0.1f) hipTarget = _hAir;
            else if (!stepping) hipTarget = _hIdle;
            else
            {
                // While walking, the pelvis rises as high as any planted leg needs, where the
                // leg's vertical reach is sqrt(reach² − horizontal²). It is then clamped between
                // run height minus 0.35K and idle height plus 0.45K. With no planted foot the
                // previous height stays.
                float legLR = _legReach - 0.012f * k;
                Vector3 hipNowRoot = _rb.position + rot * new Vector3(breathe * k, 0f, 0f);
                hipTarget = float.MinValue;
                int n = 0;
                for (int i = 0; i < 2; i++)
                {
                    if (!plantedAny[i]) continue;
                    Vector3 hipW = pelvisHuman * _hipOff[i];
                    float xzR = Mathf.Sqrt(Mathf.Max(0f, (hipNowRoot.x + hipW.x - planted[i].x) * (hipNowRoot.x + hipW.x - planted[i].x)
                        + (hipNowRoot.z + hipW.z - planted[i].z) * (hipNowRoot.z + hipW.z - planted[i].z)));
                    float need = plantedY[i] - _rb.position.y - hipW.y + Mathf.Sqrt(Mathf.Max(0.04f, legLR * legLR - xzR * xzR));
                    if (need > hipTarget) hipTarget = need;
                    n++;
                }
                if (n == 0) hipTarget = _hipHSmooth;
                hipTarget = Mathf.Clamp(hipTarget, _hRun - 0.35f * k, _hIdle + 0.45f * k);
            }
            // Pelvis height eases at 20 per second. The punch lunge lowers it, and a small sine
            // bob moves it while idle.
            _hipHSmooth = Mathf.Lerp(_hipHSmooth, hipTarget, Mathf.Clamp01(dt * 20f));
            Vector3 pelvisPos = _rb.position + rot * new Vector3(breathe * k, _hipHSmooth + aG - punchLunge, 0f);
            _pelvis.SetPositionAndRotation(pelvisPos, pelvisHuman);
            if (_head != null)
            {
                float hpx = 0f;
                float hpitch = 0f;
                for (int _s = 0; _s < 2; _s++)
                {
                    float _pt = _punchT[_s];
                    if (_pt < 0f) continue;
                    // The head turns 9 degrees toward the punching arm's side for most of the
                    // punch, and tips up by up to 3.2 degrees during the extension. The N and M
                    // aim is added on top.
                    float _a = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((_pt - 0.20f) / 0.20f)) * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((1f - _pt) / 0.22f));
                    hpx += _arm[_s].OutSign * 9f * _a;
                    float _ex = Mathf.Clamp01((_pt - 0.46f) / 0.16f);
                    if (_pt > 0.46f) hpitch -= Mathf.Sin(_ex * Mathf.PI) * 3.2f;
                }
                _head.localPosition = _neckOff;
                _head.localRotation = Quaternion.Euler(hpitch + _headAim, hpx, 0f);
            }
            for (int i = 0; i < 2; i++)
            {
                Vector3 hipW = pelvisPos + pelvisHuman * _hipOff[i];
                bool legAir = airT > 0.1f;
                // In the air, the knee hinge and foot attitude follow the pelvis tilt. On the
                // ground they stay in the upright root frame.
                SolveLeg(i, plants[i], hipW, pitchT[i], legAir ? pelvisInv * Vector3.right : Vector3.right, legAir ? pelvisDelta : Quaternion.identity);
            }
            float armPitch0 = Mathf.Lerp(14f, 34f, sp);
            float armPitch1 = stepping ? Mathf.Lerp(28f, 52f, sp) : 18f;
            if (!_grounded)
            {
                armPitch1 = 36f - 8f * _air01 - 7f * _flight01;
            }
            for (int s = 0; s < 2; s++)
            {
                ArmData ad = _arm[s];
                // Arms swing against the legs: the arm with positive OutSign is shifted by π.
                float relAngle = _phase + (ad.OutSign > 0f ? Mathf.PI : 0f);
                float air0, fly0, flyA, flyP;
                if (!_grounded)
                {
                    float jig = 2.4f * Mathf.Sin(Time.time * 2.6f + s * 2.4f);
                    air0 = _air01 * (24f + 14f * _airSpeedSmooth + jig) + _flight01 * (9f + 9f * vN);
                }
                else if (stepping) air0 = armPitch0 * sp * Mathf.Sin(relAngle);
                else air0 = 2.2f * Mathf.Sin(Time.time * 1.3f + s);
                // The forearm lags the upper arm by 2π·frequency·0.22 in phase, which is a 0.22 s
                // delay.
                fly0 = (stepping ? (6.2831855f * Mathf.Max(freqHz, GundamProfile.StepFreqMin)) * 0.22f : 0f);
                flyA = stepping ? armPitch0 * 0.55f * sp * Mathf.Sin(relAngle - fly0) : 0f;
                flyP = air0 + flyA - armPitch1 * (stepping ? 1f : 0.9f);
                Quaternion splay = Quaternion.AngleAxis(ad.OutSign * (7f + 11f * _air01 + 5f * _flight01), Vector3.forward);
                Vector3 shldDir = splay * Quaternion.AngleAxis(air0, Vector3.right) * Vector3.down;
                Vector3 foreDir = splay * Quaternion.AngleAxis(flyP, Vector3.right) * Vector3.down;
                if (_punchT[s] >= 0f)
                {
                    float te = _punchT[s];
                    // The punch arm pose blends in over the first 10% and out over the last 16%.
                    // The strike curve rises from 30% to 45% with an ease-in exponent of 1.7.
                    float winding = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(te / 0.10f)) * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((1f - te) / 0.16f));
                    float strike = Mathf.Pow(Mathf.Clamp01((te - 0.30f) / 0.15f), 1.7f);
                    float settle = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((te - 0.64f) / 0.36f));
                    float close = strike * (1f - settle);
                    float aimPitch;
                    float aimElbow;
                    float aimSplay;
                    if (_punchHook[s])
                    {
                        aimPitch = Mathf.Lerp(-4f, -58f, close);
                        aimElbow = Mathf.Lerp(-148f, -126f, close);
                        aimSplay = ad.OutSign * Mathf.Lerp(10f, 1f, close);
                    }
                    else
                    {
                        aimPitch = Mathf.Lerp(7f, -85f, close);
                        aimElbow = Mathf.Lerp(-150f, -88f, close);
                        aimSplay = ad.OutSign * Mathf.Lerp(9f, -6f, close);
                    }
                    // The aim dip angles the punch downward toward a low target, by up to the 42
                    // degrees StartPunch allows.
                    aimPitch += _punchAimDip[s] * close;
                    Quaternion splayA = Quaternion.AngleAxis(aimSplay, Vector3.forward);
                    Vector3 shldAim = splayA * Quaternion.AngleAxis(aimPitch, Vector3.right) * Vector3.down;
                    Vector3 foreAim = splayA * Quaternion.AngleAxis(aimElbow, Vector3.right) * Vector3.down;
                    shldDir = Vector3.Slerp(shldDir, shldAim, winding);
                    foreDir = Vector3.Slerp(foreDir, foreAim, winding);
                }
                // Forward kinematics: the shoulder comes from the posed pelvis, and the elbow and
                // wrist lie along the chosen directions at the rest lengths. The hand copies the
                // forearm's rotation.
                Vector3 shldPos = _pelvis.TransformPoint(_shoulderOff[s]);
                Vector3 elbowPos = shldPos + pelvisHuman * shldDir * ad.LU;
                Vector3 wristPos = elbowPos + pelvisHuman * foreDir * ad.LF;
                if (_upper[s] != null) _upper[s].SetPositionAndRotation(shldPos, MapBone(ad.UpperBindQ, shldDir, pelvisHuman));
                if (_fore[s] != null) _fore[s].SetPositionAndRotation(elbowPos, MapBone(ad.ForeBindQ, foreDir, pelvisHuman));
                if (_hand[s] != null) _hand[s].SetPositionAndRotation(wristPos, _fore[s] != null ? _fore[s].rotation : pelvisHuman);
            }
        }

        /// <summary>
        /// Rotation whose forward axis is the bone. Its right axis is the hinge axis projected at
        /// right angles to the bone, so the roll about the bone is fixed. When the hinge lies along
        /// the bone, world right is used instead.
        /// </summary>
        private static Quaternion BoneFrame(Vector3 boneDir, Vector3 hingeAxis)
        {
            Vector3 zc = boneDir.normalized;
            Vector3 xc = Vector3.ProjectOnPlane(hingeAxis, zc);
            if (xc.sqrMagnitude < 1e-8f) xc = Vector3.ProjectOnPlane(Vector3.right, zc);
            xc.Normalize();
            Vector3 yc = Vector3.Cross(zc, xc).normalized;
            return Quaternion.LookRotation(zc, yc);
        }

        private static Quaternion BindBoneFrame(Vector3 boneDir)
        {
            return BoneFrame(boneDir, Vector3.right);
        }

        /// <summary>
        /// Rotation that carries a part from its bind frame to a frame along targetDir in baseRot's
        /// space. With the default hinge, an unchanged direction yields baseRot.
        /// </summary>
        private Quaternion MapBone(Quaternion bindQ, Vector3 targetDir, Quaternion baseRot)
        {
            return MapBone(bindQ, targetDir, baseRot, Vector3.right);
        }

        private Quaternion MapBone(Quaternion bindQ, Vector3 targetDir, Quaternion baseRot, Vector3 hingeAxis)
        {
            return baseRot * BoneFrame(targetDir, hingeAxis) * Quaternion.Inverse(bindQ);
        }

        /// <summary>
        /// Ground height under a point, cast from 2.2K above the body's height over 8K. The
        /// fallback is returned when nothing is found.
        /// </summary>
        private float GroundYAt(Vector3 xz, float fallback)
        {
            float k = GundamProfile.K;
            Vector3 top = new Vector3(xz.x, _rb.position.y + 2.2f * k, xz.z);
            GroundInfo g;
            if (TryGroundFrom(top, 8f * k, out g)) return g.Point.y;
            return fallback;
        }

        /// <summary>
        /// True when a static surface lies within flight-ceiling range below. The AI lands only
        /// when this holds.
        /// </summary>
        private bool DeckUnderMe()
        {
            float k = GundamProfile.K;
            Vector3 top = _rb.position + Vector3.up * (2f * k);
            GroundInfo g;
            // Ray length is FlightMaxAlt + 16K.
            return TryDeckFrom(top, GundamProfile.FlightMaxAlt + 16f * k, out g);
        }

        /// <summary>
        /// Two-bone IK in root space. The hip-to-target distance is clamped into the reachable
        /// range, the thigh is turned away from the target line by the law-of-cosines angle about
        /// local x, and the shin points from knee to target. For example, thigh and shin of 1 with
        /// distance 1.414: cos = (1+2−1)/(2·1.414) = 0.707, so the thigh is 45 degrees off the
        /// line.
        /// </summary>
        private void SolveLeg(int s, Vector3 targetWorld, Vector3 hipWorld, float footPitchDeg, Vector3 hingeAxis, Quaternion footAttitude)
        {
            LegData L = _leg[s];
            Vector3 hipL = _root.InverseTransformPoint(hipWorld);
            Vector3 tgtL = _root.InverseTransformPoint(targetWorld);
            Vector3 diff = tgtL - hipL;
            float d0 = diff.magnitude;
            float d = Mathf.Clamp(d0, Mathf.Abs(L.L1 - L.L2) + 0.001f, (L.L1 + L.L2) - 0.001f);
            Vector3 dir = (d0 > 0.00001f) ? diff / d0 : Vector3.down;
            float cos = Mathf.Clamp((L.L1 * L.L1 + d * d - L.L2 * L.L2) / (2f * L.L1 * d), -1f, 1f);
            // The angle's sign decides on which side of the hip-target line the knee bends.
            Quaternion qT = Quaternion.AngleAxis(-(Mathf.Acos(cos) * Mathf.Rad2Deg), Vector3.right);
            Vector3 thighDirL = qT * dir;
            Vector3 kneeL = hipL + (thighDirL * L.L1);
            Vector3 calfDirL = (tgtL - kneeL).normalized;
            Vector3 kneeW = _root.TransformPoint(kneeL);
            Quaternion rootRot = _root.rotation;
            // The foot turns outward by ToeOut on its splay side, and then pitches by the
            // requested angle.
            Quaternion footRot = Quaternion.AngleAxis(Mathf.Sign(L.Splay) * GundamProfile.ToeOut, Vector3.up) * rootRot * Quaternion.AngleAxis(footPitchDeg, Vector3.right);
            _thigh[s].SetPositionAndRotation(hipWorld, MapBone(L.ThighBindQ, thighDirL, rootRot, hingeAxis));
            _shin[s].SetPositionAndRotation(kneeW, MapBone(L.CalfBindQ, calfDirL, rootRot, hingeAxis));
            _foot[s].SetPositionAndRotation(targetWorld, footAttitude * footRot);
        }

        /// <summary>
        /// Footfall effects happen only while driven or after arming. Dust grows with speed. Above
        /// 45% speed a strike also damages a box around the foot, at most once per 0.35 s per foot,
        /// and shakes the camera.
        /// </summary>
        private void OnFootStrike(int s, float speedN)
        {
            if (!Driving && !_battleArmed) return;
            float k = GundamProfile.K;
            bool isL = s == 0;
            if (_audio != null) _audio.Footstep(isL, speedN);
            Vector3 f = _foot[s].position;
            EmitDust(new Vector3(f.x, _groundY + 0.08f * k, f.z), Mathf.Lerp(12f, 26f, speedN), (1.0f + speedN * 1.1f) * k);
            if (speedN < 0.45f || _footState[s].StompCd > 0f) return;
            FootState fs = _footState[s];
            fs.StompCd = 0.35f;
            _footState[s] = fs;
            Vector3 half = new Vector3(1f, 0.45f, 1.25f) * k;
            StompBox(f, half, 40f + speedN * 120f, (5f + speedN * 5f) * k * 0.7f);
            Shake(Mathf.Lerp(0.1f, 0.16f, speedN), Mathf.Lerp(0.12f, 0.28f, speedN));
        }

        /// <summary>
        /// Spring toward target at frequency hz with critical damping (2ω), stepped by
        /// semi-implicit Euler. The step is capped at 0.05 s.
        /// </summary>
        private static void Spring(ref float value, ref float vel, float target, float dt, float hz)
        {
            if (dt <= 0f) return;
            dt = Mathf.Min(dt, 0.05f);
            float w = 2f * Mathf.PI * hz;
            float acc = -(w * w) * (value - target) - 2f * w * vel;
            vel = vel + acc * dt;
            value = value + vel * dt;
        }

        /// <summary>
        /// Applies only to a driven mech. Overlapping shakes merge: the duration is extended only
        /// if the new shake outlasts what remains, and the magnitude takes the larger value. For
        /// example, 0.1 s into a 0.3 s shake, a new 0.3 s shake moves the end to 0.4 s.
        /// </summary>
        public void Shake(float duration, float magnitude)
        {
            if (!Driving) return;
            if (_shakeDur <= 0f) _shakeT = 0f;
            if (duration > (_shakeDur - _shakeT)) _shakeDur = _shakeT + duration;
            _shakeMag = Mathf.Max(_shakeMag, magnitude);
        }

        private void RevertShake()
        {
            if (!_shakeApplied) return;
            if (_shakeCam != null)
            {
                // Only a pose the camera has not moved since is restored, so its fresh pose is kept.
                if (_shakeCam.localPosition == _shakeLocalPos + _shakeLocalRot * _shakePos) _shakeCam.localPosition = _shakeLocalPos;
                if (_shakeCam.localRotation == _shakeLocalRot * _shakeRot) _shakeCam.localRotation = _shakeLocalRot;
            }
            _shakeApplied = false;
        }

        /// <summary>
        /// First takes off last frame's offset. While a shake runs, it records the camera's current
        /// local pose and adds a Perlin-noise offset and tilt that fade quadratically; halfway
        /// through, the amplitude is a quarter. The shake ends once its elapsed time reaches its
        /// duration.
        /// </summary>
        private void LateUpdate()
        {
            RevertShake();
            if (_shakeDur <= 0f) return;
            Camera cam = Camera.main != null ? Camera.main : null;
            Transform tr = cam != null ? cam.transform : null;
            if (tr == null) return;
            _shakeCam = tr;
            _shakeLocalPos = tr.localPosition;
            _shakeLocalRot = tr.localRotation;
            _shakeT += Time.unscaledDeltaTime;
            float prog = Mathf.Clamp01(1f - _shakeT / _shakeDur);
            float amp = _shakeMag * prog * prog;
            _shakePos = new Vector3(Mathf.PerlinNoise(_shakeT * 31f, 0f) - 0.5f,
                                    Mathf.PerlinNoise(0f, _shakeT * 37f) - 0.5f,
                                    Mathf.PerlinNoise(_shakeT * 23f, 7f) - 0.5f) * 2f * amp;
            _shakeRot = Quaternion.Euler(
                (Mathf.PerlinNoise(_shakeT * 41f, 3f) - 0.5f) * amp * 22f,
                (Mathf.PerlinNoise(9f, _shakeT * 43f) - 0.5f) * amp * 14f,
                0f);
            tr.localPosition = _shakeLocalPos + _shakeLocalRot * _shakePos;
            tr.localRotation = _shakeLocalRot * _shakeRot;
            _shakeApplied = true;
            if (_shakeT >= _shakeDur) { _shakeDur = 0f; _shakeMag = 0f; }
        }

        /// <summary>
        /// Sound and dust at three points. An impact above 3.5 also deals a box stomp whose damage
        /// and knockback grow with impact relative to jump speed. For example, impact equal to
        /// JumpVel gives 720 damage.
        /// </summary>
        private void Landing(float impact)
        {
            if (_audio != null) _audio.Land(Mathf.Clamp01(impact / GundamProfile.JumpVel));
            float k = GundamProfile.K;
            Vector3 p = _rb.position;
            for (int i = -1; i <= 1; i++)
                EmitDust(new Vector3(p.x + i * 0.9f * k, _groundY + 0.1f * k, p.z + 0.3f * k * i), 22f, 2.2f * k);
            float str = Mathf.Clamp01(impact / GundamProfile.JumpVel);
            if (impact > 3.5f)
            {
                Vector3 half = new Vector3(3.1f, 0.9f, 3.1f) * k;
                StompBox(new Vector3(p.x, _groundY + 0.3f * k, p.z), half, 220f + str * 500f, (8f + str * 9f) * k * 0.7f);
            }
            CarLog.Log("[Gundam] landing impact=" + impact.ToString("F1"));
        }

        /// <summary>
        /// Axis-aligned box. Colliders that share the rig's root are skipped.
        /// </summary>
        private void StompBox(Vector3 center, Vector3 half, float damage, float knock)
        {
            Collider[] cs = Physics.OverlapBox(center, half, Quaternion.identity, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < cs.Length; i++)
            {
                if (cs[i].transform.root == transform.root) continue;
                DataHandler dh = cs[i].GetComponentInParent<DataHandler>();
                if (dh == null) continue;
                ApplyHit(dh, center, damage, knock, 0.55f);
            }
        }

        private static readonly Vector3 RamHalfRef = new Vector3(1.35f, 2.4f, 1.35f);

        /// <summary>
        /// Box around the body, centred 2.6K up and turned with the heading. Damage is 55 per unit
        /// of speed above the ram minimum, plus 40. Knockback is 0.9 times speed, at most 16.
        /// </summary>
        private void RamSweep(Vector3 pos, Quaternion rot)
        {
            float k = GundamProfile.K;
            Vector3 c = pos + rot * new Vector3(0f, 2.6f * k, 0f);
            Vector3 half = RamHalfRef * k;
            Collider[] cs = Physics.OverlapBox(c, half, rot, ~0, QueryTriggerInteraction.Ignore);
            float spd = Mathf.Abs(_speed);
            for (int i = 0; i < cs.Length; i++)
            {
                Collider col = cs[i];
                if (col.transform.root == transform.root) continue;
                DataHandler dh = col.GetComponentInParent<DataHandler>();
                if (dh == null) continue;
                ApplyHit(dh, c, (spd - GundamProfile.RamMinSpeed) * 55f + 40f, Mathf.Min(16f, spd * 0.9f), 0.3f);
            }
        }

        /// <summary>
        /// Collision damage uses the larger of the contact speed and the mech's own speed. For
        /// example, 5 above RamMinSpeed gives 5·45 + 30 = 255.
        /// </summary>
        public void HandleCollision(Collision c)
        {
            if (!Converted || _dead) return;
            float rel = Mathf.Max(c.relativeVelocity.magnitude, Mathf.Abs(_speed));
            if (rel < GundamProfile.RamMinSpeed) return;
            DataHandler dh = c.collider.GetComponentInParent<DataHandler>();
            if (dh == null) return;
            Vector3 at = c.contacts.Length > 0 ? c.contacts[0].point : c.collider.bounds.center;
            ApplyHit(dh, at, (rel - GundamProfile.RamMinSpeed) * 45f + 30f, rel * 0.8f, 0.3f);
        }

        private Dictionary<DataHandler, float> _hitCd = new Dictionary<DataHandler, float>();
        /// <summary>
        /// The single damage path. It skips self, dead and same-team units, then enforces a 0.3 s
        /// per-target cooldown. Knockback points horizontally away from the mech. Damage is capped
        /// at 900 and scaled by 0.8, so a 620 stomp deals 496. Force is a velocity change applied
        /// only to non-kinematic bodies.
        /// </summary>
        private void ApplyHit(DataHandler dh, Vector3 fromPoint, float damage, float knock, float up)
        {
            if (dh == null || dh == Data || dh.Dead) return;
            if (dh.team == Data.team) return;
            // The hit marker is set before the cooldown check, so it shows even when the cooldown
            // blocks the damage.
            _hitMarkerT = 0.24f;
            float now = Time.time;
            float last;
            if (_hitCd.TryGetValue(dh, out last) && now - last < 0.3f) return;
            _hitCd[dh] = now;
            Vector3 dir = ((dh.mainRig != null ? dh.mainRig.position : fromPoint) - _rb.position);
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.01f) dir = _rb.transform.forward;
            dir.Normalize();
            if (dh.healthHandler != null)
                dh.healthHandler.TakeDamage(Mathf.Min(900f, damage) * 0.8f, dir, Unit, DamageType.SelfDamage);
            Rigidbody trb = dh.mainRig;
            if (trb != null && !trb.isKinematic) trb.AddForce(dir * knock + Vector3.up * up * knock, ForceMode.VelocityChange);
        }

        /// <summary>
        /// A hook uses the arm with negative OutSign and a straight uses the one with positive
        /// OutSign. Both are blocked by the shared 0.2 s cooldown or a running stomp, and an arm
        /// mid-punch cannot start again before 95%.
        /// </summary>
        private void StartPunch(bool hook)
        {
            if (_punchCd > 0f || _stompT >= 0f) return;
            int s = ArmOnSide(hook ? -1f : 1f);
            if (_punchT[s] >= 0f && _punchT[s] < 0.95f) return;
            _punchHook[s] = hook;
            _punchT[s] = 0f;
            _punchHit[s] = false;
            _punchCd = 0.2f;
            _punchAimDip[s] = 0f;
            DataHandler tgt = _lockTarget;
            if (tgt != null && !tgt.Dead && tgt.mainRig != null)
            {
                Vector3 shl = _upper[s] != null ? _upper[s].position : _rb.position;
                Vector3 to = tgt.mainRig.position - shl;
                Vector3 flat = new Vector3(to.x, 0f, to.z);
                float hd = flat.magnitude;
                // A locked target 0.2 to 12K away horizontally and below the shoulder angles the
                // punch down by its angle of depression, up to 42 degrees. For example, 3 down and
                // 3 across gives 45, which is clamped to 42.
                if (hd > 0.2f && hd < 12f * GundamProfile.K)
                {
                    float down = -Mathf.Atan2(to.y, hd) * Mathf.Rad2Deg;
                    _punchAimDip[s] = Mathf.Clamp(down, 0f, 42f);
                }
            }
        }

        /// <summary>
        /// Uses the leg on the positive-x side. The foot's current position is saved as the blend
        /// start, so Animate eases from it. Punches in progress block it.
        /// </summary>
        private void StartStomp()
        {
            if (_stompCd > 0f || _stompT >= 0f) return;
            if (_punchT[0] >= 0f || _punchT[1] >= 0f) return;
            _stompLeg = LegOnSide(1f);
            _stompT = 0f;
            _stompHit = false;
            _stompCd = 0.9f;
            FootState f = _footState[_stompLeg];
            f.Blend = _foot[_stompLeg] != null ? _foot[_stompLeg].position : _rb.position;
            f.HasBlend = true;
            _footState[_stompLeg] = f;
        }

        /// <summary>
        /// Uses the leg on the negative-x side, with a 1.1 s cooldown. It is blocked by a running
        /// stomp or punch and saves the foot position as the blend start.
        /// </summary>
        private void StartKick()
        {
            if (_kickCd > 0f || _kickT >= 0f) return;
            if (_stompT >= 0f) return;
            if (_punchT[0] >= 0f || _punchT[1] >= 0f) return;
            _kickLeg = LegOnSide(-1f);
            _kickT = 0f;
            _kickHit = false;
            _kickCd = 1.1f;
            FootState f = _footState[_kickLeg];
            f.Blend = _foot[_kickLeg] != null ? _foot[_kickLeg].position : _rb.position;
            f.HasBlend = true;
            _footState[_kickLeg] = f;
        }

        /// <summary>
        /// Index of the arm whose OutSign matches the sign. The fallback applies only when both
        /// arms are on the same side.
        /// </summary>
        private int ArmOnSide(float sign)
        {
            for (int i = 0; i < 2; i++) if (_arm[i].OutSign * sign > 0f) return i;
            return sign > 0f ? 1 : 0;
        }
        /// <summary>
        /// Index of the leg whose hip offset lies on the requested side, or 0 when neither does.
        /// </summary>
        private int LegOnSide(float sign)
        {
            for (int i = 0; i < 2; i++) if (_hipOff[i].x * sign > 0f) return i;
            return 0;
        }

        /// <summary>
        /// Sphere of 1.35K at the hand, moved down by up to 0.6K in proportion to the aim dip.
        /// Hooks hit harder and lift more. Shake and sound play only when something was hit.
        /// </summary>
        private void PunchImpact(int s)
        {
            float k = GundamProfile.K;
            Vector3 h = _hand[s] != null ? _hand[s].position : _root.TransformPoint(new Vector3(0.7f * k, 2.2f * k, 1.6f * k));
            float dmg = _punchHook[s] ? 460f : 380f;
            float kn = (_punchHook[s] ? 15f : 12f) * k * 0.55f;
            float up = _punchHook[s] ? 0.85f : 0.55f;
            Vector3 cen = h + Vector3.down * (0.6f * k) * (_punchAimDip[s] / 42f);
            Collider[] cs = Physics.OverlapSphere(cen, 1.35f * k, ~0, QueryTriggerInteraction.Ignore);
            bool hitAny = false;
            for (int i = 0; i < cs.Length; i++)
            {
                Collider c = cs[i];
                if (c.transform.root == transform.root) continue;
                DataHandler dh = c.GetComponentInParent<DataHandler>();
                if (dh == null) continue;
                ApplyHit(dh, cen, dmg, kn, up);
                hitAny = true;
            }
            if (hitAny) { Shake(0.18f, 0.22f); if (_audio != null) _audio.PunchImpact(); }
        }

        /// <summary>
        /// Box of 2.4K half-width at the stomping foot, with dust at three points, shake and sound.
        /// </summary>
        private void StompImpact()
        {
            float k = GundamProfile.K;
            Vector3 foot = _foot[_stompLeg] != null ? _foot[_stompLeg].position : _rb.position;
            Vector3 c = new Vector3(foot.x, _groundY + 0.3f * k, foot.z);
            Vector3 half = new Vector3(2.4f, 0.9f, 2.4f) * k;
            StompBox(c, half, 620f, 14f * k * 0.6f);
            for (int i = -1; i <= 1; i++)
                EmitDust(new Vector3(c.x + i * 1.2f * k, _groundY + 0.12f * k, c.z + i * 0.6f * k), 26f, 2.6f * k);
            Shake(0.35f, 0.32f);
            if (_audio != null) _audio.StompImpact();
        }

        /// <summary>
        /// Sphere 0.4K ahead of the kicking foot. The shake needs a hit, but the kick sound always
        /// plays.
        /// </summary>
        private void KickImpact()
        {
            float k = GundamProfile.K;
            Vector3 fwd = fwdFlat();
            Vector3 cen = (_foot[_kickLeg] != null ? _foot[_kickLeg].position : _rb.position) + fwd * (0.4f * k) + Vector3.up * (0.1f * k);
            Collider[] cs = Physics.OverlapSphere(cen, 1.5f * k, ~0, QueryTriggerInteraction.Ignore);
            bool hitAny = false;
            for (int i = 0; i < cs.Length; i++)
            {
                Collider c = cs[i];
                if (c.transform.root == transform.root) continue;
                DataHandler dh = c.GetComponentInParent<DataHandler>();
                if (dh == null) continue;
                ApplyHit(dh, cen, 520f, 16f * k * 0.55f, 0.42f);
                hitAny = true;
            }
            if (hitAny) Shake(0.22f, 0.24f);
            if (_audio != null) _audio.KickImpact();
        }

        /// <summary>
        /// Heading without its vertical part. When the body faces straight up or down it falls back
        /// to world forward.
        /// </summary>
        private Vector3 fwdFlat()
        {
            Vector3 f = _rb.transform.forward;
            f.y = 0f;
            if (f.sqrMagnitude > 0.0001f) return f.normalized;
            return Vector3.forward;
        }

        /// <summary>
        /// Creates nozzle anchors under the root, plus one shared world-space particle system
        /// outside the rig hierarchy. UpdateJets moves that system to nozzle 0 while thrusting.
        /// </summary>
        private void EnsureJets()
        {
            float[] sx = { -0.565f, 0.565f, -0.28f, 0.28f };
            float[] sy = { 5.25f, 5.25f, 5.01f, 5.01f };
            float[] sz = { -1.175f, -1.175f, -1.23f, -1.23f };
            for (int i = 0; i < 4; i++)
            {
                GameObject ng = new GameObject("HZD_GNozzle" + i);
                ng.transform.SetParent(_root, false);
                ng.transform.localPosition = new Vector3(sx[i], sy[i], sz[i]) * GundamProfile.K;
                _nozzle[i] = ng.transform;
            }
            GameObject go = new GameObject("HZD_GJets");
            go.transform.SetParent(null);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = false;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 1600;
            main.startSpeed = 0f;
            main.duration = 4f;
            var em = ps.emission;
            em.enabled = false;
            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;
            var size = ps.sizeOverLifetime;
            size.enabled = true;
            AnimationCurve sc = new AnimationCurve();
            sc.AddKey(0f, 0.74f); sc.AddKey(0.18f, 1f); sc.AddKey(1f, 0.05f);
            size.size = new ParticleSystem.MinMaxCurve(1f, sc);
            var col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            g.SetKeys(
                new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(new Color(0.55f, 0.85f, 1f), 0.16f), new GradientColorKey(new Color(0.18f, 0.55f, 1f), 0.5f), new GradientColorKey(new Color(0.05f, 0.22f, 0.85f), 1f) },
                new GradientAlphaKey[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.1f), new GradientAlphaKey(1f, 0.55f), new GradientAlphaKey(0f, 1f) });
            col.color = g;
            EnsureSoftDot();
            _jetMat = BuildParticleMaterial(true, _softDot);
            ParticleSystemRenderer r = ps.GetComponent<ParticleSystemRenderer>();
            r.material = _jetMat;
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.shadowCastingMode = ShadowCastingMode.Off;
            _jets = ps;
        }

        /// <summary>
        /// One-off burst: 30 particles from each outer nozzle and 16 from each inner one, longer
        /// and larger at the outer pair.
        /// </summary>
        private void BurstJets()
        {
            EnsureJetsExists();
            for (int i = 0; i < JetNozzleCount; i++)
            {
                Vector3 origin = _nozzle[i].position;
                int count = i < 2 ? 30 : 16;
                float len = i < 2 ? 2.6f : 1.9f;
                float size = i < 2 ? 1.15f : 0.75f;
                float sx = (i % 2 == 0) ? -1f : 1f;
                for (int k = 0; k < count; k++) EmitJet(origin, len, size, sx);
            }
        }

        private void EnsureJetsExists() { if (_jets == null) EnsureJets(); }

        /// <summary>
        /// Velocity points backward in root space, spread outward on the nozzle's side and slightly
        /// downward. Speed scales with length and sqrt(K).
        /// </summary>
        private void EmitJet(Vector3 origin, float len, float size, float side)
        {
            ParticleSystem.EmitParams ep = default;
            ep.position = origin;
            Vector3 dir = _root.TransformDirection(new Vector3(side * UnityEngine.Random.Range(0.1f, 0.38f) + UnityEngine.Random.Range(-0.06f, 0.06f),
                UnityEngine.Random.Range(-0.36f, -0.04f), -1f).normalized);
            ep.velocity = dir * UnityEngine.Random.Range(9f, 16f) * (len * 0.5f) * Mathf.Sqrt(GundamProfile.K);
            ep.startSize = UnityEngine.Random.Range(size * 0.85f, size * 1.7f) * GundamProfile.K;
            ep.startLifetime = UnityEngine.Random.Range(0.26f, 0.58f) * Mathf.Sqrt(GundamProfile.K);
            ep.startColor = (Color32)new Color(0.92f, 0.97f, 1f, 1f);
            _jets.Emit(ep, 1);
        }

        /// <summary>
        /// 150 emission rounds per second while thrusting, each emitting from all four nozzles,
        /// capped at 8 rounds per frame. The carry keeps the fractions; for example, at 60 fps the
        /// 2.5 rounds per frame alternate between 2 and 3.
        /// </summary>
        private void UpdateJets(float dt)
        {
            if (!_thrustOn) return;
            _jets.transform.position = _nozzle[0].position;
            _jetCarry += 150f * dt;
            int n = Mathf.Min(8, (int)_jetCarry);
            _jetCarry -= n;
            for (int j = 0; j < n; j++)
            {
                for (int i = 0; i < JetNozzleCount; i++)
                    EmitJet(_nozzle[i].position, i < 2 ? 2.4f : 1.8f,
                        i < 2 ? 1f : 0.68f, (i % 2 == 0) ? -1f : 1f);
            }
        }

        /// <summary>
        /// Created on first use. It uses an alpha-blended material, where the jets and booms are
        /// additive.
        /// </summary>
        private void EnsureWind()
        {
            if (_wind != null) return;
            GameObject go = new GameObject("HZD_GWind");
            go.transform.SetParent(null);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = false;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 700;
            main.startSpeed = 0f;
            main.duration = 4f;
            var em = ps.emission;
            em.enabled = false;
            var size = ps.sizeOverLifetime;
            size.enabled = true;
            AnimationCurve sc = new AnimationCurve();
            sc.AddKey(0f, 0.25f); sc.AddKey(0.35f, 1f); sc.AddKey(1f, 0.15f);
            size.size = new ParticleSystem.MinMaxCurve(1f, sc);
            var col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            g.SetKeys(
                new GradientColorKey[] { new GradientColorKey(new Color(0.86f, 0.95f, 1f), 0f), new GradientColorKey(new Color(0.95f, 0.99f, 1f), 1f) },
                new GradientAlphaKey[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.85f, 0.25f), new GradientAlphaKey(0.55f, 0.7f), new GradientAlphaKey(0f, 1f) });
            col.color = g;
            EnsureSoftDot();
            _windMat = BuildParticleMaterial(false, _softDot);
            ParticleSystemRenderer r = ps.GetComponent<ParticleSystemRenderer>();
            r.material = _windMat;
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.shadowCastingMode = ShadowCastingMode.Off;
            _wind = ps;
        }

        /// <summary>
        /// Speed streaks only while airborne, stronger in fast flight. The rate runs from 12 to 58
        /// per second, at most 9 per frame, and nothing is emitted below a speed of 0.5.
        /// </summary>
        private void UpdateWind(float dt)
        {
            float vAbs = Mathf.Abs(_speed);
            float tFast = Mathf.Clamp01((vAbs - GundamProfile.WalkSpeed * 1.2f) / (GundamProfile.FlightCruiseSpeed * 0.9f));
            float amt = _grounded ? 0f : Mathf.Max(_airSpeedSmooth * 0.7f, _flightMode ? 0.35f + 0.65f * tFast : 0f);
            if (amt <= 0.03f) return;
            EnsureWind();
            float speed = vAbs > 0.1f ? vAbs : (_flightVel.magnitude > 0.1f ? _flightVel.magnitude : 0f);
            if (speed < 0.5f) return;
            _windCarry += (12f + 46f * amt) * dt;
            int n = Mathf.Min(9, (int)_windCarry);
            _windCarry -= n;
            Quaternion rot = Quaternion.Euler(0f, _yaw, 0f);
            for (int j = 0; j < n; j++) EmitWind(rot, amt, speed);
        }

        private void EmitWind(Quaternion rot, float amt, float speed)
        {
            float k = GundamProfile.K;
            // Streaks blow against the flight velocity when there is one, otherwise against the
            // heading.
            Vector3 heading = _flightVel.magnitude > 0.3f ? _flightVel.normalized : (rot * Vector3.forward);
            ParticleSystem.EmitParams ep = default;
            Vector3 center = _rb != null ? _rb.position : transform.position;
            Vector3 lo = new Vector3(UnityEngine.Random.Range(-1f, 1f) * 1.9f,
                UnityEngine.Random.Range(-2.6f, 2.6f) + 3.1f,
                UnityEngine.Random.Range(-1.3f, 1.3f)) * k;
            ep.position = center + rot * lo;
            ep.velocity = (-heading) * UnityEngine.Random.Range(0.85f, 1.35f) * speed
                + Vector3.up * UnityEngine.Random.Range(-0.6f, 0.6f) * k;
            ep.startSize = UnityEngine.Random.Range(0.42f, 1.05f) * k;
            ep.startLifetime = UnityEngine.Random.Range(0.28f, 0.55f);
            ep.startColor = (Color32)new Color(1f, 1f, 1f, Mathf.Clamp01(0.30f + 0.35f * amt));
            _wind.Emit(ep, 1);
        }

        /// <summary>
        /// Always creates a new system. EmitDust calls it only when _dust is missing.
        /// </summary>
        private void EnsureDust()
        {
            GameObject go = new GameObject("HZD_GDust");
            go.transform.SetParent(null);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = false;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 400;
            main.startSpeed = 0f;
            var em = ps.emission;
            em.enabled = false;
            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;
            vel.y = new ParticleSystem.MinMaxCurve(0.25f);
            var noise = ps.noise;
            noise.enabled = true;
            noise.strength = new ParticleSystem.MinMaxCurve(0.25f);
            var size = ps.sizeOverLifetime;
            size.enabled = true;
            AnimationCurve sc = new AnimationCurve();
            sc.AddKey(0f, 0.4f); sc.AddKey(1f, 1.3f);
            size.size = new ParticleSystem.MinMaxCurve(1f, sc);
            var col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            g.SetKeys(new GradientColorKey[] { new GradientColorKey(new Color(0.66f, 0.58f, 0.44f), 0f) }, new GradientAlphaKey[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.9f, 0.25f), new GradientAlphaKey(0f, 1f) });
            col.color = g;
            EnsureSoftDot();
            _dustMat = BuildParticleMaterial(false, _softDot);
            ParticleSystemRenderer r = ps.GetComponent<ParticleSystemRenderer>();
            r.material = _dustMat;
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.shadowCastingMode = ShadowCastingMode.Off;
            _dust = ps;
        }

        /// <summary>
        /// Creates the shared sprite once: full alpha inside radius 0.08, smoothstep falloff to
        /// zero at the edge, then a mix of a² and a that steepens the curve.
        /// </summary>
        private void EnsureSoftDot()
        {
            if (_softDot != null) return;
            int size = 64;
            Texture2D t = new Texture2D(size, size, TextureFormat.RGBA32, true);
            t.wrapMode = TextureWrapMode.Clamp;
            Color[] px = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float u = ((x + 0.5f) / size) * 2f - 1f;
                    float v = ((y + 0.5f) / size) * 2f - 1f;
                    float r = Mathf.Sqrt(u * u + v * v);
                    float a = Mathf.Clamp01(1.0f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.08f, 1.0f, r)));
                    px[y * size + x] = new Color(1f, 1f, 1f, a * a * 0.85f + a * 0.15f);
                }
            }
            t.SetPixels(px);
            t.Apply();
            _softDot = t;
        }

        private static UnityEngine.Shader _sAdd, _sAlpha;
        private static bool _sAddTried, _sAlphaTried;
        /// <summary>
        /// Prefers a shader already used by a loaded particle renderer whose name matches the blend
        /// mode, skipping premultiplied ones. Otherwise it tries the listed shader names in order.
        /// The result, even null, is cached per mode, so the search runs at most once for each.
        /// </summary>
        private static Shader PickParticleShader(bool additive)
        {
            if (additive && _sAddTried) return _sAdd;
            if (!additive && _sAlphaTried) return _sAlpha;
            Shader pick = null;
            try
            {
                ParticleSystemRenderer[] rs = Resources.FindObjectsOfTypeAll<ParticleSystemRenderer>();
                for (int i = 0; i < rs.Length; i++)
                {
                    Material mm = rs[i].sharedMaterial;
                    if (mm == null || mm.shader == null) continue;
                    string nm = mm.shader.name ?? "";
                    if (nm.IndexOf("Particle", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    if (nm.IndexOf("Premultiply", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    if (additive ? nm.IndexOf("Additive", StringComparison.OrdinalIgnoreCase) >= 0
                                 : (nm.IndexOf("Alpha", StringComparison.OrdinalIgnoreCase) >= 0 && nm.IndexOf("Additive", StringComparison.OrdinalIgnoreCase) < 0))
                    { pick = mm.shader; break; }
                }
            }
            catch { }
            string[] cand = additive
                ? new string[] { "Particles/Additive (Soft)", "Particles/Additive", "Mobile/Particles/Additive", "Legacy Shaders/Particles/Additive", "Particles/Standard Unlit" }
                : new string[] { "Particles/Alpha Blended", "Mobile/Particles/Alpha Blended", "Legacy Shaders/Particles/Alpha Blended", "Particles/Standard Unlit", "Sprites/Default" };
            if (pick == null)
                for (int i = 0; i < cand.Length; i++) { Shader s = Shader.Find(cand[i]); if (s != null) { pick = s; break; } }
            if (additive) { _sAdd = pick; _sAddTried = true; }
            else { _sAlpha = pick; _sAlphaTried = true; }
            CarLog.Log("[Gundam] particle shader (" + (additive ? "add" : "alpha") + "): " + (pick != null ? pick.name : "none -> Standard fallback"));
            return pick;
        }

        /// <summary>
        /// When no particle shader exists, it uses Standard in fade mode with blend factors for
        /// additive or alpha, depth writes off, and a grey emission for additive. The texture and
        /// white tint go to whichever property names the shader has. Queue 3000 is the transparent
        /// queue.
        /// </summary>
        private static Material BuildParticleMaterial(bool additive, Texture2D dot)
        {
            Shader sh = PickParticleShader(additive);
            Material m;
            if (sh != null) m = new Material(sh);
            else
            {
                m = new Material(Shader.Find("Standard"));
                m.SetFloat("_Mode", 2f);
                m.SetInt("_SrcBlend", additive ? (int)BlendMode.One : (int)BlendMode.SrcAlpha);
                m.SetInt("_DstBlend", additive ? (int)BlendMode.One : (int)BlendMode.OneMinusSrcAlpha);
                m.SetInt("_ZWrite", 0);
                m.DisableKeyword("_ALPHATEST_ON");
                m.EnableKeyword("_ALPHABLEND_ON");
                m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                m.SetFloat("_Glossiness", 0f);
                if (additive && m.HasProperty("_EmissionColor"))
                {
                    m.EnableKeyword("_EMISSION");
                    m.SetColor("_EmissionColor", new Color(0.55f, 0.55f, 0.55f));
                }
            }
            if (dot != null)
            {
                if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", dot);
                if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", dot);
            }
            if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", Color.white);
            m.renderQueue = 3000;
            return m;
        }

        /// <summary>
        /// Emits count particles around the origin. They drift back against the heading, scatter
        /// sideways and rise, with speed and life scaled by sqrt(K).
        /// </summary>
        private void EmitDust(Vector3 origin, float count, float size)
        {
            if (_dust == null) EnsureDust();
            int n = Mathf.RoundToInt(count);
            Vector3 f = _root.forward;
            float k = GundamProfile.K;
            for (int i = 0; i < n; i++)
            {
                ParticleSystem.EmitParams ep = default;
                ep.position = origin + (UnityEngine.Random.insideUnitSphere * 0.2f * k);
                ep.velocity = (-f * UnityEngine.Random.Range(0.2f, 1.2f) + _root.TransformDirection(Vector3.right) * UnityEngine.Random.Range(-1f, 1f) + Vector3.up * UnityEngine.Random.Range(0.4f, 1.4f)) * Mathf.Sqrt(k);
                ep.startSize = UnityEngine.Random.Range(size * 0.5f, size * 1.2f);
                ep.startLifetime = UnityEngine.Random.Range(0.7f, 1.6f) * Mathf.Sqrt(k);
                ep.startColor = (Color32)new Color(0.66f, 0.58f, 0.44f, UnityEngine.Random.Range(0.3f, 0.5f));
                _dust.Emit(ep, 1);
            }
        }

        /// <summary>
        /// Runs only once. It stops the barrage, moves the shell boxes to layer 9, freezes the body
        /// and sets up the fall toward a face-down rotation with a random sideways tilt of 5 to 13
        /// degrees either way. If a player was driving, the manager is told and the driver is put
        /// out.
        /// </summary>
        private void OnDied()
        {
            if (_dead) return;
            _dead = true;
            CarLog.Log("[Gundam] destroyed");
            if (_barrageCo != null) { StopCoroutine(_barrageCo); _barrageCo = null; }
            if (_shell != null)
                for (int i = 0; i < _shell.Length; i++)
                    if (_shell[i] != null) _shell[i].gameObject.layer = 9;
            _rb.isKinematic = true;
            _rb.useGravity = false;
            _rb.velocity = Vector3.zero;
            _rb.angularVelocity = Vector3.zero;
            _corpsePhase = 0; _corpseVy = -1.5f;
            _corpsePos = _rb.position;
            _corpseFloor = _groundY;
            _corpseT = 0f;
            _corpseFrom = _rb.rotation;
            float yaw = _rb.rotation.eulerAngles.y;
            float flop = UnityEngine.Random.Range(5f, 13f) * (UnityEngine.Random.value < 0.5f ? -1f : 1f);
            _corpseTo = Quaternion.Euler(0f, yaw, 0f) * Quaternion.Euler(90f, 0f, flop);
            CarHooks.SpawnBlast(_rb.position + Vector3.up * (2.2f * GundamProfile.K), 2.4f);
            if (_audio != null) _audio.Boom(0f);
            if (Driving)
            {
                if (CarManager.Instance != null) CarManager.Instance.OnGundamDied(this);
                EndDrive();
            }
        }

        /// <summary>
        /// Phase 0 falls under 21 per second squared while rotating toward face-down over 0.75 s.
        /// At 0.2K above the floor it emits dust and moves to phase 1, which settles to 0.02K over
        /// 0.4 s and then parks the wreck. The floor is re-probed every step from 4K above over
        /// 140K, so it follows moving ground.
        /// </summary>
        private void CorpseStep(float dt)
        {
            if (_corpsePhase >= 2 || _rb == null) return;
            if (dt <= 0f) return;
            float k = GundamProfile.K;
            GroundInfo g;
            if (TryDeckFrom(_corpsePos + Vector3.up * (4f * k), 140f * k, out g))
                _corpseFloor = g.Point.y;
            if (_corpsePhase == 0)
            {
                _corpseVy -= 21f * dt;
                _corpsePos.y += _corpseVy * dt;
                _rb.position = _corpsePos;
                _corpseT = Mathf.Clamp01(_corpseT + dt / 0.75f);
                _rb.rotation = Quaternion.Slerp(_corpseFrom, _corpseTo, Mathf.SmoothStep(0f, 1f, _corpseT));
                if (_corpsePos.y <= _corpseFloor + 0.2f * k)
                {
                    _corpsePos.y = _corpseFloor + 0.2f * k;
                    _rb.position = _corpsePos;
                    _corpseLand = _rb.rotation;
                    _corpseT = 0f;
                    _corpsePhase = 1;
                    for (int i = -1; i <= 1; i++)
                        EmitDust(new Vector3(_corpsePos.x + i * 1.4f * k, _corpseFloor + 0.1f * k, _corpsePos.z + i * 0.6f * k), 24f, 2.6f * k);
                    if (_audio != null) _audio.Land(1f);
                    CarLog.Log("[Gundam] wreck hit the deck at " + _corpsePos);
                }
            }
            else
            {
                _corpseT = Mathf.Min(1f, _corpseT + dt / 0.4f);
                float a = Mathf.SmoothStep(0f, 1f, _corpseT);
                _rb.rotation = Quaternion.Slerp(_corpseLand, _corpseTo, a);
                Vector3 p = _corpsePos;
                p.y = Mathf.Lerp(_corpsePos.y, _corpseFloor + 0.02f * k, a);
                _rb.position = p;
                if (_corpseT >= 1f) { ParkCorpseOnDeck(); _corpsePhase = 2; CarLog.Log("[Gundam] wreck parked face-down on the deck"); }
            }
        }

        /// <summary>
        /// Shifts the wreck so the bottom of the pelvis mesh bounds rests exactly on the floor. It
        /// is skipped when the renderer is missing or its bounds are empty.
        /// </summary>
        private void ParkCorpseOnDeck()
        {
            if (_root == null || _pelvis == null) return;
            MeshRenderer mr = _pelvis.GetComponent<MeshRenderer>();
            if (mr == null) return;
            Bounds b = mr.bounds;
            if (b.size.sqrMagnitude < 0.000001f) return;
            float dy = _corpseFloor - b.min.y;
            Vector3 p = _rb.position;
            p.y += dy;
            _rb.position = p;
            _corpsePos = p;
            CarLog.Log("[Gundam] wreck seat " + dy.ToString("F2"));
        }
    }
}
