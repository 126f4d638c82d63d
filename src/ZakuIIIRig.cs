/*
 * Turns an existing game unit into a mech that script code drives. Start waits for the unit's data
 * and the part build; Convert then strips the unit's joints, colliders and renderers, makes its
 * main rigidbody kinematic, assembles named mesh parts under a new root and adds a box hit shell.
 * In battle, Update runs Simulate each frame, which reads the seated driver's keys or AiControls,
 * moves the body on foot, in jumps or in flight, advances weapon and melee timers and calls
 * Animate. Before battle only the placement pose runs, and after death only the wreck.
 * DefaultExecutionOrder(-200) makes its Update and LateUpdate run before scripts with default
 * order.
 */
using Landfall.TABS;
using Landfall.TABS.GameState;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using Random = UnityEngine.Random;

namespace HorizonCar
{
    [DefaultExecutionOrder(-200)]
    public partial class ZakuIIIRig : MonoBehaviour
    {
        // Every converted rig that is currently enabled.
        public static readonly List<ZakuIIIRig> All = new List<ZakuIIIRig>();
        /// <summary>
        /// A non-public instance field of the mouse-look component, looked up once by name through
        /// reflection. BeginDrive zeroes it only when the lookup found it.
        /// </summary>
        private static readonly FieldInfo MlPitchField =
            typeof(Landfall.TABS.MouseLook).GetField("m_currentX", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Half extents of the ram box before multiplication by K.
        /// </summary>
        private static readonly Vector3 RamHalfRef = new Vector3(1.35f, 2.4f, 1.35f);

        /// <summary>
        /// Linear search of All for the rig on a unit; returns null for a null unit or when none
        /// matches.
        /// </summary>
        public static ZakuIIIRig Of(Unit u)
        {
            if (u == null)
            {
                return null;
            }
            for (int i = 0; i < All.Count; i++)
            {
                if (All[i] != null && All[i].Unit == u)
                {
                    return All[i];
                }
            }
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
        /// Boost as a fraction of BoostMax.
        /// </summary>
        public float Boost01 { get { return _boost / ZakuIIIProfile.BoostMax; } }
        public float Yaw { get { return _yaw; } }
        /// <summary>
        /// Before conversion there is no rigidbody yet, so the transform's position is used.
        /// </summary>
        public Vector3 ZakuPosition { get { return _rb != null ? _rb.position : transform.position; } }
        /// <summary>
        /// True while armed for battle, alive and without a driver; this is the case in which
        /// AiControls drives.
        /// </summary>
        public bool AutoDriving { get { return _battleArmed && !_dead && !Driving; } }

        /// <summary>
        /// The unit's main rigidbody, made kinematic and moved by hand.
        /// </summary>
        private Rigidbody _rb;
        private PossesionCamera _possCam;
        /// <summary>
        /// The camera's local pose at conversion, handed to MechCockpit.Track so it can be
        /// restored.
        /// </summary>
        private Vector3 _possHomePos;
        private Quaternion _possHomeRot;
        private bool _cockpitOn;
        private Transform[] _cockpitHide;
        private GameObject _cockpitGo;
        /// <summary>
        /// Part transforms per side: index 0 is built from the _L parts and index 1 from the _R
        /// parts.
        /// </summary>
        private Transform[] _upper = new Transform[2];
        private Transform[] _fore = new Transform[2];
        private Transform[] _hand = new Transform[2];
        private Transform[] _thigh = new Transform[2];
        private Transform[] _shin = new Transform[2];
        private Transform[] _foot = new Transform[2];
        /// <summary>
        /// Offsets from the pelvis pivot, measured from the build's pivots.
        /// </summary>
        private Vector3[] _hipOff = new Vector3[2];
        private Vector3[] _shoulderOff = new Vector3[2];
        private Vector3[] _elbowOff = new Vector3[2];
        private Vector3[] _wristOff = new Vector3[2];
        private Quaternion _pelvisRestRot = Quaternion.identity;
        private LegData[] _leg = new LegData[2];
        private ArmData[] _arm = new ArmData[2];
        /// <summary>
        /// Per-foot memory for Animate. It is a struct array, so entries are copied out, changed
        /// and stored back.
        /// </summary>
        private FootState[] _footState = new FootState[2];

        /// <summary>
        /// AI dive and break windows and the earliest next dive, all in Time.time.
        /// </summary>
        private float _aiDiveUntil;
        private float _aiDiveNext;
        private float _aiBreakUntil;
        private Landfall.TABS.MouseLook _ml;
        private Transform _charForward;
        private Transform _groundedForward;

        private Collider[] _disabledColliders;
        private Renderer[] _hiddenRenderers;
        private BoxCollider[] _shell;
        private Transform _root;
        private Transform _seat;
        private ZakuIIIAudio _audio;

        private Transform _pelvis;
        private Transform _head;
        private float _headAim;
        /// <summary>
        /// Part transforms by part name, filled by MakePart.
        /// </summary>
        private Dictionary<string, Transform> _partGo;
        private Vector3 _neckOff;
        private float _hipRest;

        /// <summary>
        /// Hip heights above the body origin for idle, walk, run and air, computed in
        /// BuildSkeleton.
        /// </summary>
        private float _hIdle;
        private float _hWalk;
        private float _hRun;
        private float _hAir;

        /// <summary>
        /// Heading in degrees about world up; the body rotation is rebuilt from it each frame.
        /// </summary>
        private float _yaw;
        /// <summary>
        /// Signed forward speed. In flight it is the flight velocity projected on the travel
        /// direction.
        /// </summary>
        private float _speed;
        /// <summary>
        /// Vertical speed for jumps and falls; in flight it is also SmoothDamp's velocity.
        /// </summary>
        private float _vy;
        /// <summary>
        /// Boost reserve spent by jumps, thrust, climbs and spins. It refills on the ground and in
        /// flight when space is not held.
        /// </summary>
        private float _boost = ZakuIIIProfile.BoostMax;
        private bool _grounded = true;
        private float _holdW;
        private float _throttle;
        /// <summary>
        /// Gait phase in radians, advanced by Animate.
        /// </summary>
        private float _phase;

        private float _hipHSmooth;
        private float _speedNSmooth;
        private float _air01;
        private float _airSpeedSmooth;
        /// <summary>
        /// The mean thigh-plus-shin length of the two legs.
        /// </summary>
        private float _legReach;
        private float _legSplayB;
        private float _soleB;
        private float _airSplayB;
        private float _airDropB;

        /// <summary>
        /// The last ground height under the body, used by dust, stomps and the corpse floor.
        /// </summary>
        private float _groundY;
        private bool _dead;
        /// <summary>
        /// −1 while alive, 0 while falling, 1 while settling and 2 once parked.
        /// </summary>
        private int _corpsePhase = -1;
        private float _corpseVy;
        private Vector3 _corpsePos;
        private float _corpseT;
        private float _corpseFloor;
        private Quaternion _corpseFrom;
        private Quaternion _corpseTo;
        private Quaternion _corpseLand;
        /// <summary>
        /// Set on the first battle frame. It enables AI driving and footstep effects.
        /// </summary>
        private bool _battleArmed;
        private bool _thrustOn;

        // --- flight mode ---
        private bool _flightMode;
        /// <summary>
        /// Set while flight mode is descending to land.
        /// </summary>
        private bool _flightExit;
        /// <summary>
        /// Target altitude that flight eases toward.
        /// </summary>
        private float _hoverY;
        private float _flight01;
        private float _bankSmooth;
        private float _bankLag;
        private float _torsLean;
        private float _torsLeanV;
        private float _torsTwist;
        private float _torsTwistV;
        private float _torsRoll;
        private float _torsRollV;
        private Vector3 _flightVel;
        /// <summary>
        /// Barrel-roll timer: −1 when idle, otherwise 0..1; the angle is derived from it on each
        /// flight step.
        /// </summary>
        private float _spinT = -1f;
        private float _spinDir = 1f;
        private float _spinAngle;
        private float _spinLean01;

        // --- melee ---
        private readonly float[] _punchT = new float[] { -1f, -1f };
        private readonly bool[] _punchHook = new bool[2];
        private readonly bool[] _punchHit = new bool[2];
        /// <summary>
        /// Downward strike angle per arm, 0..42°, set when a punch starts.
        /// </summary>
        private readonly float[] _punchAimDip = new float[2];
        private float _punchCd;
        /// <summary>
        /// The melee timers _punchT, _stompT and _kickT are −1 when idle and run 0..1 while active,
        /// scaled by their profile durations.
        /// </summary>
        private float _stompT = -1f;
        private float _stompCd;
        private int _stompLeg;
        private bool _stompHit;
        private float _kickT = -1f;
        private float _kickCd;
        private int _kickLeg;
        private bool _kickHit;

        // --- AI brain ---
        private DataHandler _aiTarget;
        /// <summary>
        /// The Time.time at which the next target scan is allowed.
        /// </summary>
        private float _aiScanAt;
        /// <summary>
        /// When the current target was first engaged; −1 when there is none.
        /// </summary>
        private float _aiEngageAt = -1f;
        private bool _aiAirPhase;
        /// <summary>
        /// Time of the last damage taken; −99 means none is pending.
        /// </summary>
        private float _aiHitAt = -99f;
        private float _armorSfxAt;
        private float _camSnapAt;
        private float _aiDodgeUntil;
        private float _aiDodgeReady;
        private float _aiDodgeSide;
        private float _aiDodgeSpace;
        private float _aiAttackAt;
        private int _aiSwing;
        private float _aiStuckAt;
        private float _aiLastDist;
        private float _aiReverseUntil;
        private float _aiFlightAt;
        private float _aiWeaponAt;
        private float _aiShowAt = -9f;
        private float _aiWaveSeed;
        private float _aiSpacePulse;
        /// <summary>
        /// One-frame requests from AiControls, acted on and cleared in Simulate.
        /// </summary>
        private bool _aiReqPunchL, _aiReqPunchR, _aiReqKick, _aiReqStomp, _aiReqFlight;

        // --- input / camera ---
        private bool _prevWDown;
        /// <summary>
        /// Running, toggled by a double tap of forward and cleared by reverse.
        /// </summary>
        private bool _runToggle;
        /// <summary>
        /// Time of the last forward press. It is set to −1 after a double tap, so a third tap
        /// starts over.
        /// </summary>
        private float _lastWDownTime = -1f;
        private float _shakeT;
        private float _shakeDur;
        private float _shakeMag;
        private bool _shakeApplied;
        private Transform _shakeCam;
        private Vector3 _shakeLocalPos;
        private Quaternion _shakeLocalRot;
        private Vector3 _shakePos;
        private GameStateManager _gsm;
        /// <summary>
        /// Space as 0/1 last frame, used to find press edges.
        /// </summary>
        private float _prevSpace;

        // --- effects ---
        private ParticleSystem _jets;
        private ParticleSystem _dust;
        private ParticleSystem _booms;
        private ParticleSystem _wind;
        private Material _jetMat;
        private Material _dustMat;
        private Material _boomMat;
        private Material _windMat;
        /// <summary>
        /// Size of the nozzle array and the bound of every nozzle loop.
        /// </summary>
        private const int JetNozzleCount = 4;
        private Transform[] _nozzle = new Transform[JetNozzleCount];
        /// <summary>
        /// Fractional particle counts carried between frames.
        /// </summary>
        private float _jetCarry;
        private float _windCarry;
        /// <summary>
        /// One soft dot texture shared by every rig.
        /// </summary>
        private static Texture2D _softDot;

        // --- weapon state ---
        private Transform _gunGo;
        private Transform _axeGo;
        private Transform _muzzle;
        private Transform _axeTip;
        /// <summary>
        /// Index of the weapon arm, the one with negative OutSign.
        /// </summary>
        private int _wSide;
        private bool _gunOn = true;
        /// <summary>
        /// Weapon swap timer: −1 when idle, otherwise 0..1, with the weapons flipping at 0.5.
        /// </summary>
        private float _switchT = -1f;
        private bool _switchSwapped;
        private float _gunCd;
        private float _recoil;
        private float _gunPitchSmooth;
        /// <summary>
        /// Rifle raise from 0 to 1; a shot needs at least 0.55.
        /// </summary>
        private float _gunRaise;
        /// <summary>
        /// Seconds the rifle stays raised after the trigger is released.
        /// </summary>
        private float _gunRaiseHold;
        private float _axeT = -1f;
        private bool _axeHit;
        private float _axeCd;
        /// <summary>
        /// The world direction the barrel aims, refreshed by every UpdateWeapon.
        /// </summary>
        private Vector3 _aimDir = Vector3.forward;
        private Transform _eyeL;
        private Transform _eyeR;
        private readonly List<Material> _eyeMats = new List<Material>();
        private Light[] _eyeLights = new Light[2];
        /// <summary>
        /// The nearest enemy while driving, and the AI target otherwise.
        /// </summary>
        private DataHandler _lockTarget;
        private float _lockScanT;
        private float _hitMarkerT;
        /// <summary>
        /// The last Time.time each unit was damaged, for ApplyHit's 0.3 s cooldown.
        /// </summary>
        private readonly Dictionary<DataHandler, float> _hitCd = new Dictionary<DataHandler, float>();

        /// <summary>
        /// The seated driver's state before seating, empty when there is none.
        /// </summary>
        private SavedDriver _saved;
        private GroundInfo _ground;
        /// <summary>
        /// Countdown to the next placement ground probe.
        /// </summary>
        private float _placeGroundT;
        private bool _placementPoseStarted;

        /// <summary>
        /// LU and LF are the shoulder-to-elbow and elbow-to-wrist pivot distances. The bind frames
        /// map the part meshes onto target directions. OutSign is +1 when the shoulder's x is at or
        /// above 0, otherwise −1.
        /// </summary>
        private struct ArmData
        {
            public float LU;
            public float LF;
            public Vector3 UpperDir;
            public Vector3 ForeDir;
            public Quaternion UpperBindQ;
            public Quaternion ForeBindQ;
            public float OutSign;
        }

        /// <summary>
        /// Per-foot state: swing flag, the start Blend for stand, stomp and kick with its flag, the
        /// stomp cooldown, the last pitch, and the airborne offset in torso space.
        /// </summary>
        private struct FootState
        {
            public bool Swinging;
            public Vector3 Plant;
            public Vector3 Prev;
            public Vector3 Next;
            public float SwingT;
            public Vector3 Blend;
            public bool HasBlend;
            public float StompCd;
            public float PitchSmooth;
            public Vector3 AirLocal;
            public bool HasAirLocal;
        }

        private struct GroundInfo
        {
            public Vector3 Point;
            public Vector3 Normal;
        }

        /// <summary>
        /// Movement directions that Key maps to keys.
        /// </summary>
        private enum IK
        {
            Fwd = 0,
            Back = 1,
            Left = 2,
            Right = 3,
        }

        /// <summary>
        /// L1 and L2 are the hip-to-knee and knee-to-ankle pivot distances, and Splay is the hip
        /// pivot's x. Sole, ToeFwd and HeelBack measure the foot below, ahead of and behind its
        /// pivot.
        /// </summary>
        private struct LegData
        {
            public float L1;
            public float L2;
            public Vector3 ThighDir;
            public Vector3 CalfDir;
            public Quaternion ThighBindQ;
            public Quaternion CalfBindQ;
            public float Splay;
            public float Sole;
            public float ToeFwd;
            public float HeelBack;
        }

        /// <summary>
        /// Everything SeatDriver changes on the driver, so UnseatDriver can put it back.
        /// </summary>
        private struct SavedDriver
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

        private void OnAiDamaged()
        {
            // Stamps the hit time for AiControls' dodge and plays an armour clank at most every
            // 0.22 s.
            _aiHitAt = Time.time;
            if (_audio != null && Time.time >= _armorSfxAt)
            {
                _armorSfxAt = Time.time + 0.22f;
                _audio.PunchImpact();
            }
        }

        private static bool IsMech(DataHandler dh)
        {
            // True when the unit's blueprint passes CarContent.IsAnyMechBlueprint; AiControls
            // enters its air phase sooner against such targets.
            UnitBlueprint b = dh != null && dh.unit != null ? dh.unit.unitBlueprint : null;
            return b != null && CarContent.IsAnyMechBlueprint(b);
        }

        private void ScanAiTarget()
        {
            // The current target's squared distance, or the maximum when it is gone or dead.
            DataHandler best = _aiTarget;
            float bestSq = best != null && !best.Dead && best.mainRig != null
                ? (best.mainRig.position - _rb.position).sqrMagnitude
                : float.MaxValue;
            DataHandler far = null;
            float farSq = float.MaxValue;
            // Nearest enemy within 240 m; failing that, anybody within 900 m.
            for (int pass = 0; pass < 2 && far == null; pass++)
            {
                // The second pass, with radius 900, runs only when the first found no enemy.
                float radius = pass == 0 ? 240f : 900f;
                Collider[] cols = Physics.OverlapSphere(
                    _rb.position, radius, ~0, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < cols.Length; i++)
                {
                    DataHandler dh = cols[i].GetComponentInParent<DataHandler>();
                    if (dh == null || dh == Data || dh.Dead || dh.mainRig == null
                        || dh.team == Data.team)
                    {
                        continue;
                    }
                    float sq = (dh.mainRig.position - _rb.position).sqrMagnitude;
                    if (sq < farSq)
                    {
                        farSq = sq;
                        far = dh;
                    }
                }
            }
            // The current target is kept when its squared distance is at most 1.7 times the
            // nearest one's, about 1.3 times the distance, and it is within 900 (810000 is 900
            // squared). Example: current at 100 and nearest at 80 give 10000 ≤ 10880, so the
            // current one stays.
            _aiTarget = best != null && bestSq <= farSq * 1.7f && bestSq < 810000f ? best : far;
        }

        private System.Collections.IEnumerator Start()
        {
            Unit = GetComponent<Unit>();
            // Coroutine that waits up to 8 s of real time for the unit's data and main rigidbody,
            // and aborts with an error if they never appear.
            float timeout = 8f;
            while (timeout > 0f)
            {
                timeout -= Time.unscaledDeltaTime;
                if (Unit != null && Unit.data != null && Unit.data.mainRig != null)
                {
                    break;
                }
                yield return null;
            }
            Data = Unit != null ? Unit.data : null;
            if (Data == null || Data.mainRig == null)
            {
                CarLog.Error("[Zaku3] missing data/mainRig, aborting");
                yield break;
            }
            // Let the original unit finish its own setup first, then wait for the
            // model build. Unscaled so the waits do not freeze behind the pause menu.
            yield return new WaitForSecondsRealtime(1.1f);
            // Pumps the model build every 0.15 s for up to 30 s until it reports ready or failed,
            // then once more. An exception from Convert, including the one for an empty build, is
            // logged and leaves the rig unconverted, so Update then does nothing.
            timeout = 30f;
            while (timeout > 0f && !ZakuIIIModelFactory.IsReady && !ZakuIIIModelFactory.HasFailed)
            {
                ZakuIIIModelFactory.PumpBuild();
                yield return new WaitForSecondsRealtime(0.15f);
            }
            ZakuIIIModelFactory.PumpBuild();
            try
            {
                Convert();
            }
            catch (System.Exception e)
            {
                CarLog.Error("[Zaku3] conversion failed: " + e);
            }
        }

        private void OnEnable()
        {
            // Re-adds the rig after a disable. The first add happens in Convert, and the Contains
            // check prevents duplicates.
            if (Converted && !All.Contains(this))
            {
                All.Add(this);
            }
        }

        private void OnDisable()
        {
            All.Remove(this);
        }

        private void Convert()
        {
            if (Converted)
            {
                return;
            }
            _rb = Data.mainRig;

            _possCam = Unit.GetComponentInChildren<PossesionCamera>();
            if (_possCam != null)
            {
                _possHomePos = _possCam.transform.localPosition;
                _possHomeRot = _possCam.transform.localRotation;
                // Sets the third-person camera offset and finds the mouse-look component. The home
                // pose kept above is what the cockpit tracker restores.
                _possCam.thirdPersonOffset = new Vector3(0.9f, 6.4f, -12.6f) * ZakuIIIProfile.K;
                _ml = _possCam.GetComponent<Landfall.TABS.MouseLook>();
            }
            _charForward = Data.characterForwardObject;
            _groundedForward = Data.groundedMovementDirectionObject;

            // Joints and spawn-freeze components are destroyed. The other rigidbodies become
            // kinematic and are reparented under the main body, keeping their world pose, so they
            // move with it.
            Joint[] joints = GetComponentsInChildren<Joint>(true);
            for (int i = 0; i < joints.Length; i++)
            {
                Destroy(joints[i]);
            }
            Rigidbody[] rbs = GetComponentsInChildren<Rigidbody>(true);
            int kinematic = 0;
            for (int i = 0; i < rbs.Length; i++)
            {
                if (rbs[i] == _rb)
                {
                    continue;
                }
                rbs[i].isKinematic = true;
                if (rbs[i].transform.parent != _rb.transform)
                {
                    rbs[i].transform.SetParent(_rb.transform, true);
                }
                kinematic++;
            }
            Landfall.TABS.SpawnFreezeBody[] freezes = GetComponentsInChildren<Landfall.TABS.SpawnFreezeBody>(true);
            for (int i = 0; i < freezes.Length; i++)
            {
                Destroy(freezes[i]);
            }
            CarLog.Log("[Zaku3] joints removed, kinematic limbs: " + kinematic);
            // Disables every collider and renderer present now. The shell and the parts are
            // created afterwards, so they stay enabled.
            _disabledColliders = GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < _disabledColliders.Length; i++)
            {
                _disabledColliders[i].enabled = false;
            }
            _hiddenRenderers = GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < _hiddenRenderers.Length; i++)
            {
                _hiddenRenderers[i].enabled = false;
            }

            // The main body is kinematic with no gravity; Simulate sets its position and rotation
            // directly every frame.
            _rb.mass = 3200f;
            _rb.drag = 0f;
            _rb.angularDrag = 0f;
            _rb.useGravity = false;
            _rb.isKinematic = true;
            _rb.interpolation = RigidbodyInterpolation.None;
            _rb.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
            _rb.constraints = RigidbodyConstraints.None;

            GameObject rootGo = new GameObject("HZD_ZakuRoot");
            rootGo.transform.SetParent(_rb.transform, false);
            rootGo.transform.localScale = Vector3.one;
            _root = rootGo.transform;

            // Throws when the build has no parts; Start catches and logs it.
            ZakuBuild build = ZakuIIIModelFactory.Get();
            if (build == null || build.Parts.Count == 0)
            {
                throw new System.InvalidOperationException("gundam build not ready");
            }
            BuildSkeleton(build);
            // The shell boxes take the body's layer.
            BuildShell(_rb.gameObject.layer);
            EnsureJets();
            EnsureDust();

            // An audio failure is logged, and conversion continues without sound.
            try
            {
                _audio = _root.gameObject.AddComponent<ZakuIIIAudio>();
                _audio.Init(this);
                _audio.AttachFeet(_foot[0], _foot[1]);
            }
            catch (System.Exception e)
            {
                CarLog.Error("[Zaku3] audio init failed (continuing): " + e);
            }

            _yaw = _rb.rotation.eulerAngles.y;
            ZakuIIIRig.GroundInfo g;
            // Snaps to ground found within 8·K below a point 2·K above the body, and keeps only
            // the yaw of the current rotation.
            if (TryGroundFrom(_rb.position + Vector3.up * (2f * ZakuIIIProfile.K), 8f * ZakuIIIProfile.K, out g))
            {
                _groundY = g.Point.y;
                _rb.position = new Vector3(_rb.position.x, g.Point.y, _rb.position.z);
            }
            Quaternion rotQ = Quaternion.Euler(0f, _yaw, 0f);
            _rb.rotation = rotQ;
            // The game's forward marker objects are aligned with the body, as Simulate does every
            // frame.
            if (_charForward != null)
            {
                _charForward.rotation = rotQ;
                _charForward.position = _rb.position;
            }
            if (_groundedForward != null)
            {
                _groundedForward.rotation = rotQ;
                _groundedForward.position = _rb.position;
            }
            ResetFeet();
            // Poses once at a 60 fps step so the parts are in place before the first Update.
            Animate(1f / 60f, 0f, 0f, 0f, rotQ * Vector3.forward);

            GameObject seatGo = new GameObject("HZD_ZSeat");
            seatGo.transform.SetParent(_root, false);
            seatGo.transform.localPosition = new Vector3(0f, 4.55f, 0.1f) * ZakuIIIProfile.K;
            _seat = seatGo.transform;

            // The death and damage callbacks are registered once, here.
            if (Data.healthHandler != null)
            {
                Data.healthHandler.AddDieAction(OnDied);
                Data.healthHandler.AssignDamageAction(OnAiDamaged);
            }

            // Converted is set only after every step has succeeded.
            Converted = true;
            All.Add(this);
            CarLog.Log("[Zaku3] converted: " + Unit.name);
        }

        // Orthonormal frame looking along a bone direction, with the up axis
        // taken perpendicular to the hinge axis so a bend keeps its plane.
        private static Quaternion BoneFrame(Vector3 boneDir, Vector3 hingeAxis)
        {
            // Forward is the bone. The hinge axis, with its component along the bone removed,
            // becomes the frame's local X, because LookRotation's right is up × forward, which
            // equals dev. A hinge parallel to the bone falls back to world right.
            Vector3 z = boneDir.normalized;
            Vector3 dev = Vector3.ProjectOnPlane(hingeAxis, z);
            if (dev.sqrMagnitude < 1e-8f)
            {
                dev = Vector3.ProjectOnPlane(Vector3.right, z);
            }
            dev.Normalize();
            Vector3 y = Vector3.Cross(z, dev).normalized;
            return Quaternion.LookRotation(z, y);
        }

        // Bind-pose frame of a bone about the default hinge axis (local X).
        private static Quaternion BindBoneFrame(Vector3 boneDir)
        {
            return BoneFrame(boneDir, Vector3.right);
        }

        // Turns a bind-pose mesh onto a target direction in baseRot space.
        private Quaternion MapBone(Quaternion bindQ, Vector3 targetDir, Quaternion baseRot)
        {
            return MapBone(bindQ, targetDir, baseRot, Vector3.right);
        }

        private Quaternion MapBone(Quaternion bindQ, Vector3 targetDir, Quaternion baseRot, Vector3 hingeAxis)
        {
            // The rotation that carries the bind frame onto the frame for targetDir, expressed in
            // baseRot's space. Parts are built with identity rotation, so the result turns the
            // mesh until its bind bone direction points along targetDir. With targetDir equal to
            // the bind direction, the default hinge and an identity base, it is the identity.
            return baseRot * BoneFrame(targetDir, hingeAxis) * Quaternion.Inverse(bindQ);
        }

        private void BuildSkeleton(ZakuBuild b)
        {
            // Creates a renderer object for a named part at its pivot under the root, sharing the
            // build's mesh and materials. A missing part logs a warning and returns null.
            Transform MakePart(string name)
            {
                ZakuPart part;
                if (!b.Parts.TryGetValue(name, out part))
                {
                    CarLog.Warn("[Zaku3] part missing in OBJ: " + name);
                    return null;
                }
                GameObject go = new GameObject("G_part_" + name);
                go.transform.SetParent(_root, false);
                Vector3 pivot;
                if (!b.Pivots.TryGetValue(name, out pivot))
                {
                    pivot = Vector3.zero;
                }
                go.transform.localPosition = pivot;
                go.transform.localRotation = Quaternion.identity;
                go.AddComponent<MeshFilter>().sharedMesh = part.Mesh;
                MeshRenderer mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterials = part.Materials;
                mr.shadowCastingMode = ShadowCastingMode.On;
                mr.receiveShadows = true;
                _partGo[name] = go.transform;
                return go.transform;
            }

            // Returns the named pivot, or the origin when it is absent.
            Vector3 Piv(string key)
            {
                Vector3 value;
                if (!b.Pivots.TryGetValue(key, out value))
                {
                    return Vector3.zero;
                }
                return value;
            }

            _partGo = new Dictionary<string, Transform>(System.StringComparer.Ordinal);
            _pelvis = MakePart("body");
            _head = MakePart("head");
            Vector3 pelvisPos = Piv("pelvis");
            Vector3 neckPos = Piv("neck");
            // The head hangs from the pelvis at the neck offset, so it follows the pelvis pose.
            _neckOff = neckPos - pelvisPos;
            _head.SetParent(_pelvis, false);
            _head.localPosition = _neckOff;
            _head.localRotation = Quaternion.identity;
            _cockpitGo = MechCockpitInterior.Build(_root, _pelvis, _neckOff,
                new Color(1.0f, 0.52f, 0.20f));

            for (int s = 0; s < 2; s++)
            {
                string suffix = s == 0 ? "_L" : "_R";
                _thigh[s] = MakePart("thigh" + suffix);
                _shin[s] = MakePart("shin" + suffix);
                _foot[s] = MakePart("foot" + suffix);
                _upper[s] = MakePart("upper" + suffix);
                _fore[s] = MakePart("fore" + suffix);
                _hand[s] = MakePart("hand" + suffix);

                Vector3 hip = Piv("hip" + suffix);
                Vector3 knee = Piv("knee" + suffix);
                Vector3 ankle = Piv("ankle" + suffix);
                Vector3 shoulder = Piv("shoulder" + suffix);
                Vector3 elbow = Piv("elbow" + suffix);
                Vector3 wrist = Piv("wrist" + suffix);

                // Foot sizes start from fixed values and are replaced from the foot mesh bounds
                // when a mesh is present. Sole is the depth below the pivot, at least 0.08·K; toe
                // and heel never shrink below their defaults.
                float sole = 0.20f * ZakuIIIProfile.K;
                float toeFwd = 0.50f * ZakuIIIProfile.K;
                float heelBack = 0.35f * ZakuIIIProfile.K;
                Transform foot = _foot[s];
                if (foot != null)
                {
                    MeshFilter footFilter = foot.GetComponent<MeshFilter>();
                    if (footFilter != null && footFilter.sharedMesh != null)
                    {
                        float minSole = 0.08f * ZakuIIIProfile.K;
                        sole = Mathf.Max(minSole, -footFilter.sharedMesh.bounds.min.y);
                        toeFwd = Mathf.Max(toeFwd, footFilter.sharedMesh.bounds.max.z);
                        heelBack = Mathf.Max(heelBack, -footFilter.sharedMesh.bounds.min.z);
                    }
                }

                // Bind directions run from pivot to pivot, and the bind frames use the default
                // hinge.
                Vector3 thighDir = (knee - hip).normalized;
                Vector3 calfDir = (ankle - knee).normalized;
                Vector3 upperDir = (elbow - shoulder).normalized;
                Vector3 foreDir = (wrist - elbow).normalized;
                _leg[s] = new LegData
                {
                    L1 = Vector3.Distance(hip, knee),
                    L2 = Vector3.Distance(knee, ankle),
                    ThighDir = thighDir,
                    CalfDir = calfDir,
                    ThighBindQ = BindBoneFrame(thighDir),
                    CalfBindQ = BindBoneFrame(calfDir),
                    Splay = Mathf.Sign(hip.x) * Mathf.Abs(hip.x) * 1.0f,
                    Sole = sole,
                    ToeFwd = toeFwd,
                    HeelBack = heelBack,
                };
                // Offsets that Animate uses to place the hips and shoulders relative to the
                // pelvis.
                _hipOff[s] = hip - pelvisPos;
                _shoulderOff[s] = shoulder - pelvisPos;
                _elbowOff[s] = elbow - shoulder;
                _wristOff[s] = wrist - elbow;
                _arm[s] = new ArmData
                {
                    LU = Vector3.Distance(shoulder, elbow),
                    LF = Vector3.Distance(elbow, wrist),
                    UpperDir = upperDir, ForeDir = foreDir,
                    UpperBindQ = BindBoneFrame(upperDir), ForeBindQ = BindBoneFrame(foreDir),
                    OutSign = shoulder.x >= 0f ? 1f : -1f,
                };
                CarLog.Log("[Zaku3] leg " + (s == 0 ? "L" : "R")
                           + " L1=" + _leg[s].L1.ToString("F3") + " L2=" + _leg[s].L2.ToString("F3")
                           + " sole=" + sole.ToString("F3") + " splay=" + _leg[s].Splay.ToString("F3"));
            }

            float k = ZakuIIIProfile.K;
            _hipRest = Piv("hip_L").y;
            // Leg reach is the mean total leg length; splay and sole are mean magnitudes over both
            // legs.
            float legL = (_leg[0].L1 + _leg[0].L2 + _leg[1].L1 + _leg[1].L2) * 0.5f;
            _legReach = legL;
            _legSplayB = (Mathf.Abs(_leg[0].Splay) + Mathf.Abs(_leg[1].Splay)) * 0.5f;
            _soleB = (_leg[0].Sole + _leg[1].Sole) * 0.5f;

            float walkDy = ZakuIIIProfile.StrideWalk * k;
            float runDy = ZakuIIIProfile.StrideRun * k;
            // Each gait uses a slightly shorter reach, 0.02, 0.055 and 0.09 times K shorter, and
            // walk and run also subtract a stride-length horizontal offset. Hip height = sole +
            // √(reach² − offsets²), with the square root floored at 0.2. Example: idle reach 2.98,
            // splay 0.5 and sole 0.2 give 0.2 + √8.63 ≈ 3.14.
            float idleReach = legL - 0.02f * k;
            float walkReach = legL - 0.055f * k;
            float runReach = legL - 0.09f * k;
            _hIdle = _soleB + Mathf.Sqrt(Mathf.Max(0.04f, idleReach * idleReach - _legSplayB * _legSplayB));
            _hWalk = _soleB + Mathf.Sqrt(Mathf.Max(0.04f, walkReach * walkReach - _legSplayB * _legSplayB - walkDy * walkDy));
            _hRun = _soleB + Mathf.Sqrt(Mathf.Max(0.04f, runReach * runReach - _legSplayB * _legSplayB - runDy * runDy));
            // In the air the feet hang at the air splay, and _airDropB is the drop that uses the
            // full idle reach.
            _airSplayB = ZakuIIIProfile.AirSplay * k;
            _airDropB = Mathf.Sqrt(Mathf.Max(0.04f, idleReach * idleReach - _airSplayB * _airSplayB));
            _hAir = _soleB + _airDropB;
            _hipHSmooth = _hIdle;
            CarLog.Log("[Zaku3] skeleton ready (measured): L=" + legL.ToString("F3")
                       + " splay=" + _legSplayB.ToString("F3")
                       + " sole=" + _soleB.ToString("F3")
                       + " hIdle=" + _hIdle.ToString("F3") + " hWalk=" + _hWalk.ToString("F3")
                       + " hRun=" + _hRun.ToString("F3") + " hAir=" + _hAir.ToString("F3"));

            Transform packTf = MakePart("backpack");
            if (packTf != null)
            {
                packTf.SetParent(_pelvis, false);
                packTf.localPosition = Piv("backpack") - pelvisPos;
                packTf.localRotation = Quaternion.identity;
            }

            // The weapons go to the arm on the negative-OutSign side.
            _wSide = ArmOnSide(-1f);

            _gunGo = MakePart("gun");
            _axeGo = MakePart("axe");
            Quaternion gunAlign = Quaternion.identity;
            Quaternion axeAlign = Quaternion.identity;
            // Gun and axe sit at the weapon hand's origin with no extra turn. The muzzle and the
            // axe tip are placed at their pivot offsets from the grips.
            if (_gunGo != null && _hand[_wSide] != null)
            {
                _gunGo.SetParent(_hand[_wSide], false);
                _gunGo.localPosition = Vector3.zero;
                _gunGo.localRotation = gunAlign;
                GameObject muzzle = new GameObject("ZAK_Muzzle");
                muzzle.transform.SetParent(_gunGo, false);
                muzzle.transform.localPosition = Piv("muzzle") - Piv("gun_grip");
                muzzle.transform.localRotation = Quaternion.identity;
                _muzzle = muzzle.transform;
            }
            if (_axeGo != null && _hand[_wSide] != null)
            {
                _axeGo.SetParent(_hand[_wSide], false);
                _axeGo.localPosition = Vector3.zero;
                _axeGo.localRotation = axeAlign;
                GameObject tip = new GameObject("ZAK_AxeTip");
                tip.transform.SetParent(_axeGo, false);
                tip.transform.localPosition = Piv("axe_tip") - Piv("axe_grip");
                tip.transform.localRotation = Quaternion.identity;
                _axeTip = tip.transform;
            }
            // Shows only the active weapon; the rifle is out at the start.
            ApplyWeaponVisuals();
            CarLog.Log("[Zaku3] weapon parts: gun=" + (_gunGo != null) + " axe=" + (_axeGo != null)
                       + " side=" + _wSide + " muzzleOff=" + (Piv("muzzle") - Piv("gun_grip")).ToString("F2"));
            Vector3 eyePos;
            // Eye anchors are made only when the build has an eye_L pivot.
            if (b.Pivots.TryGetValue("eye_L", out eyePos))
            {
                _eyeL = MakeEyeAnchor("eye_L", b.Pivots["eye_L"], 0);
                _eyeR = MakeEyeAnchor("eye_R", b.Pivots["eye_R"], 1);
            }
            CollectEyeMaterials();
            // Eyes and the red glow start switched off.
            _lightsOn = false;
            ApplyLights(false);
        }

        private Transform MakeEyeAnchor(string name, Vector3 pos, int idx)
        {
            // A spot light 0.12·K ahead of the eye pivot, pitched 11° down and turned −3° for
            // index 0 and +3° for index 1. Its intensity stays 0 until ApplyLights.
            const float eyeZ = 0.12f;
            GameObject go = new GameObject(name);
            go.transform.SetParent(_root, false);
            go.transform.localPosition = pos + new Vector3(0f, 0f, eyeZ) * ZakuIIIProfile.K;
            Light light = go.AddComponent<Light>();
            light.type = LightType.Spot;
            light.color = new Color(0.72f, 1f, 0.78f);
            light.range = 11f * ZakuIIIProfile.K;
            light.spotAngle = 50f;
            light.intensity = 0f;
            go.transform.localRotation = Quaternion.Euler(11f, idx == 0 ? -3f : 3f, 0f);
            _eyeLights[idx] = light;
            return go.transform;
        }

        private void CollectEyeMaterials()
        {
            // Head materials whose main texture is at least 1% green in the sample get an emission
            // mask built from their own green pixels, starting black. Renderer.materials gives
            // this renderer its own material instances, so the edits stay on this head.
            _eyeMats.Clear();
            if (_head == null)
            {
                return;
            }
            MeshRenderer mr = _head.GetComponent<MeshRenderer>();
            if (mr == null)
            {
                return;
            }
            Material[] mats = mr.materials;
            int found = 0;
            foreach (Material mat in mats)
            {
                if (mat == null)
                {
                    continue;
                }
                Texture2D diff = mat.HasProperty("_MainTex") ? mat.GetTexture("_MainTex") as Texture2D : null;
                if (diff == null || TextureGreenFraction(diff) < 0.01f)
                {
                    continue;
                }
                Texture2D mask = BuildEyeGlowMask(diff);
                if (mask == null)
                {
                    continue;
                }
                mat.EnableKeyword("_EMISSION");
                mat.SetTexture("_EmissionMap", mask);
                mat.SetColor("_EmissionColor", Color.black);
                _eyeMats.Add(mat);
                found++;
            }
            CarLog.Log("[Zaku3] eye (green) materials: " + found);
        }

        // Emission mask for the eyes: a pixel counts as eye only when it is
        // clearly green (g dominating r and b); everything else stays black.
        private static Texture2D BuildEyeGlowMask(Texture2D tex)
        {
            // GetPixels32 needs a readable texture. Any failure returns null, and the material is
            // then skipped.
            try
            {
                int w = tex.width, h = tex.height;
                Color32[] src = tex.GetPixels32();
                Color32[] dst = new Color32[src.Length];
                for (int i = 0; i < src.Length; i++)
                {
                    Color32 p = src[i];
                    // Example pixel (60, 150, 70): 150 > 105, 150 > 96, 150 > 98 and 150 > 130, so
                    // it glows as (30, 150, 35).
                    bool green = p.g > 105 && p.g > p.r * 1.6f && p.g > p.b * 1.4f
                                 && (p.g > 130 || p.g - p.r > 45);
                    dst[i] = green
                        ? new Color32((byte)Mathf.Min(255, p.r / 2), p.g, (byte)Mathf.Min(255, p.b / 2), 255)
                        : new Color32(0, 0, 0, 255);
                }
                Texture2D mask = new Texture2D(w, h, TextureFormat.RGBA32, false);
                mask.SetPixels32(dst);
                mask.Apply(true);
                mask.wrapMode = TextureWrapMode.Clamp;
                return mask;
            }
            catch
            {
                return null;
            }
        }

        private static float TextureGreenFraction(Texture2D tex)
        {
            try
            {
                int w = tex.width, h = tex.height;
                // Samples a grid of about 24 by 24 pixels, skipping nearly transparent ones, with
                // stricter thresholds than the mask uses. A 512-wide texture is sampled every 21
                // pixels.
                int stepX = Mathf.Max(1, w / 24);
                int stepY = Mathf.Max(1, h / 24);
                long total = 0, greenish = 0;
                Color32[] px = tex.GetPixels32();
                for (int y = 0; y < h; y += stepY)
                {
                    for (int x = 0; x < w; x += stepX)
                    {
                        Color32 c = px[y * w + x];
                        if (c.a < 20)
                        {
                            continue;
                        }
                        total++;
                        if (c.g > 120 && c.g > c.r * 1.8f && c.g > c.b * 1.5f)
                        {
                            greenish++;
                        }
                    }
                }
                // Returns 0 when every sample was transparent; a read failure also gives 0.
                return total == 0 ? 0f : (float)greenish / total;
            }
            catch
            {
                return 0f;
            }
        }

        private void ApplyLights(bool on)
        {
            // One switch for the eye emission, the red body emission and the eye spot lights.
            _lightsOn = on;
            Color eyeCol = on ? new Color(2.6f, 2.6f, 2.6f) : Color.black;
            for (int i = 0; i < _eyeMats.Count; i++)
            {
                _eyeMats[i].SetColor("_EmissionColor", eyeCol);
            }
            // Body-red emission follows the same switch.
            Color redCol = on ? new Color(1.25f, 0.06f, 0.03f) * 2.4f : Color.black;
            // Affects every material in the model factory's red list.
            for (int i = 0; i < ZakuIIIModelFactory.RedMaterials.Count; i++)
            {
                Material red = ZakuIIIModelFactory.RedMaterials[i];
                if (red == null)
                {
                    continue;
                }
                red.EnableKeyword("_EMISSION");
                red.SetColor("_EmissionColor", redCol);
            }
            for (int i = 0; i < _eyeLights.Length; i++)
            {
                if (_eyeLights[i] != null)
                {
                    _eyeLights[i].intensity = on ? 3.2f : 0f;
                }
            }
        }

        public bool LightsOn { get { return _lightsOn; } }

        public void SetLights(bool on)
        {
            ApplyLights(on);
        }

        private bool _lightsOn;

        // --- weapons ---

        public bool RifleOut { get { return _gunOn; } }

        private void StartWeaponSwitch()
        {
            // Ignored while a swap is running. A swap cancels any chop and holds the rifle back at
            // least 0.2 s, and the weapon itself flips halfway through, in UpdateWeapon.
            if (_switchT >= 0f)
            {
                return;
            }
            _switchT = 0f;
            _switchSwapped = false;
            _axeT = -1f;
            _gunCd = Mathf.Max(_gunCd, 0.20f);
            if (_audio != null)
            {
                _audio.WeaponSwap();
            }
            CarLog.Log("[Zaku3] weapon swap -> " + (_gunOn ? "axe" : "rifle"));
        }

        private void ApplyWeaponVisuals()
        {
            if (_gunGo != null)
            {
                _gunGo.gameObject.SetActive(_gunOn);
            }
            if (_axeGo != null)
            {
                _axeGo.gameObject.SetActive(!_gunOn);
            }
        }

        private void TryFireGun()
        {
            // Fires only outside a swap, off cooldown, with a muzzle, while alive and with the
            // rifle at least 55% raised. From fully lowered that takes about 0.15 s at the raise
            // rate of 3.6 per second.
            if (_switchT >= 0f || _gunCd > 0f || _muzzle == null || _dead
                || _gunRaise < 0.55f)
            {
                return;
            }
            _gunCd = ZakuIIIProfile.GunCadence;
            Vector3 origin = _muzzle.position;
            Vector3 dir = _aimDir;
            if (dir.sqrMagnitude < 0.0001f)
            {
                dir = fwdFlat();
            }
            // Random pitch and yaw of up to ±GunSpread degrees.
            float spread = ZakuIIIProfile.GunSpread;
            dir = Quaternion.Euler(Random.Range(-spread, spread), Random.Range(-spread, spread), 0f) * dir;
            SpawnTracer(origin, dir);
            MuzzleFlash(origin, dir);
            // Recoil adds up with each shot to at most 24. UpdateWeapon decays it, and Animate
            // tips the body and the weapon arm by it.
            _recoil = Mathf.Min(24f, _recoil + ZakuIIIProfile.GunRecoil);
            Shake(0.10f, 0.05f);
            if (_audio != null)
            {
                _audio.GunShot();
            }
        }

        private void SpawnTracer(Vector3 origin, Vector3 dir)
        {
            GameObject go = new GameObject("ZAK_Tracer");
            go.transform.position = origin;
            go.transform.rotation = Quaternion.LookRotation(dir);
            // The shot's flight is handed to a separate object that gets this rig, the origin,
            // direction, speed, life and range.
            go.AddComponent<ZakuIIITracer>().Init(this, origin, dir, ZakuIIIProfile.GunSpeed, ZakuIIIProfile.GunLife, ZakuIIIProfile.GunRange);
        }

        // Called by the tracer when it connects.
        public void TracerHit(DataHandler dh, Vector3 at)
        {
            if (dh == null)
            {
                return;
            }
            // Random damage in the profile's range with a light push (3, lift 0.12).
            ApplyHit(dh, at, Random.Range(ZakuIIIProfile.GunDamageMin, ZakuIIIProfile.GunDamageMax), 3f, 0.12f);
            CarHooks.SpawnVisualBlast(at, 0.7f);
        }

        private void MuzzleFlash(Vector3 at, Vector3 dir)
        {
            // Sparks down the barrel.
            if (_booms == null)
            {
                EnsureBooms();
            }
            // Six short sparks along the shot plus a brief flash object.
            for (int i = 0; i < 6; i++)
            {
                ParticleSystem.EmitParams p = new ParticleSystem.EmitParams();
                p.position = at;
                p.velocity = dir * Random.Range(3f, 7f) + Random.insideUnitSphere * 1.1f;
                p.startSize = Random.Range(0.5f, 0.95f) * ZakuIIIProfile.K;
                p.startLifetime = Random.Range(0.05f, 0.13f);
                p.startColor = new Color(1f, 0.95f, 0.55f, 1f);
                _booms.Emit(p, 1);
            }
            GameObject fl = new GameObject("ZAK_MFlash");
            fl.transform.position = at;
            fl.AddComponent<ZakuIIITracerFlash>().Run(0.08f, 3.4f * ZakuIIIProfile.K, new Color(1f, 0.88f, 0.4f));
        }

        public void RoundImpact(Vector3 at, Vector3 normal)
        {
            if (_booms == null)
            {
                EnsureBooms();
            }
            float k = ZakuIIIProfile.K;
            // Eight sparks thrown along the surface normal, which falls back to up when
            // degenerate, plus a little dust and a flash just off the surface.
            Vector3 n = normal.sqrMagnitude > 0.01f ? normal.normalized : Vector3.up;
            for (int i = 0; i < 8; i++)
            {
                ParticleSystem.EmitParams p = new ParticleSystem.EmitParams();
                p.position = at + n * (0.06f * k) + Random.insideUnitSphere * (0.12f * k);
                p.velocity = (n * Random.Range(1.2f, 4.2f) + Random.insideUnitSphere * 1.3f) * k;
                p.startSize = Random.Range(0.5f, 1.05f) * k;
                p.startLifetime = Random.Range(0.22f, 0.44f);
                p.startColor = new Color(1f, 0.82f, 0.42f, 1f);
                _booms.Emit(p, 1);
            }
            EmitDust(at + n * (0.15f * k), 5f, 1.0f * k);
            GameObject fl = new GameObject("ZAK_HitFlash");
            fl.transform.position = at + n * (0.3f * k);
            fl.AddComponent<ZakuIIITracerFlash>().Run(0.15f, 3f * k, new Color(1f, 0.66f, 0.26f));
        }

        private void StartAxe()
        {
            // A chop needs the axe out, no swap, no chop running and its 0.16 s cooldown over. The
            // cooldown starts when the swing starts.
            if (_switchT >= 0f || _gunOn || _axeT >= 0f || _axeCd > 0f)
            {
                return;
            }
            _axeT = 0f;
            _axeHit = false;
            _axeCd = 0.16f;
            if (_audio != null)
            {
                _audio.AxeSwing();
            }
        }

        private void AxeImpact()
        {
            float k = ZakuIIIProfile.K;
            // Uses the axe tip pivot, or 1.6·K ahead of the weapon hand when the tip is missing.
            Vector3 tip = _axeTip != null ? _axeTip.position
                : (_hand[_wSide] != null ? _hand[_wSide].position : _rb.position) + fwdFlat() * (1.6f * k);
            Collider[] cols = Physics.OverlapSphere(tip, ZakuIIIProfile.AxeReach * k, ~0, QueryTriggerInteraction.Ignore);
            bool any = false;
            for (int i = 0; i < cols.Length; i++)
            {
                Collider c = cols[i];
                if (c.transform.root == transform.root)
                {
                    continue;
                }
                DataHandler dh = c.GetComponentInParent<DataHandler>();
                if (dh == null)
                {
                    continue;
                }
                ApplyHit(dh, tip, ZakuIIIProfile.AxeDamage, 11f * k * 0.55f, 0.5f);
                any = true;
            }
            // In flight a missed swing gets a second, lower sweep.
            if (!any && _flightMode)
            {
                // In flight, a second sphere 1.8·K lower is tried when the first found nobody.
                Vector3 low = tip - Vector3.up * (1.8f * k);
                Collider[] lowCols = Physics.OverlapSphere(low, ZakuIIIProfile.AxeReach * k, ~0, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < lowCols.Length; i++)
                {
                    Collider c = lowCols[i];
                    if (c.transform.root == transform.root)
                    {
                        continue;
                    }
                    DataHandler dh = c.GetComponentInParent<DataHandler>();
                    if (dh == null)
                    {
                        continue;
                    }
                    ApplyHit(dh, low, ZakuIIIProfile.AxeDamage, 11f * k * 0.55f, 0.5f);
                    any = true;
                }
            }
            // Shake, dust and a blast happen only on a hit; the hit sound plays anyway.
            if (any)
            {
                Shake(0.2f, 0.24f);
                EmitDust(new Vector3(tip.x, _groundY + 0.1f * k, tip.z), 10f, 1.4f * k);
                CarHooks.SpawnVisualBlast(tip, 1.35f);
            }
            if (_audio != null)
            {
                _audio.AxeHit();
            }
        }

        // Aims the barrel (at the sight point when driving, at the locked
        // target otherwise), raises the rifle while firing and runs weapon
        // swaps, shots and axe swings.
        private void UpdateWeapon(float dt)
        {
            // Where the barrel should point.
            if (Driving && Camera.main != null)
            {
                // When driving, the aim goes through the on-screen sight. GUI y grows downward, so
                // it is flipped into screen y. The nearest hit within 600 that is not part of this
                // rig becomes the aim point, otherwise a point 250 ahead.
                Ray ray = Camera.main.ScreenPointToRay(new Vector3(Screen.width * 0.5f,
                    Screen.height - SightGuiY(), 0f));
                RaycastHit[] hits = Physics.RaycastAll(ray, 600f, ~0, QueryTriggerInteraction.Ignore);
                float best = float.MaxValue;
                Vector3 aimPoint = ray.origin + ray.direction * 250f;
                for (int i = 0; i < hits.Length; i++)
                {
                    RaycastHit h = hits[i];
                    if (h.collider == null || h.collider.transform.root == transform.root)
                    {
                        continue;
                    }
                    if (h.distance < best)
                    {
                        best = h.distance;
                        aimPoint = h.point;
                    }
                }
                Vector3 origin = _muzzle != null ? _muzzle.position : _rb.position;
                Vector3 toPoint = aimPoint - origin;
                _aimDir = toPoint.sqrMagnitude > 0.01f ? toPoint.normalized : fwdFlat();
            }
            else if (_lockTarget != null && !_lockTarget.Dead && _lockTarget.mainRig != null)
            {
                Vector3 origin = _muzzle != null ? _muzzle.position : _rb.position;
                // Without a driver the barrel leads the lock target, aiming 1.2·K above its
                // rigidbody.
                Vector3 toEnemy = LeadPoint(_lockTarget, origin, 1.2f * ZakuIIIProfile.K, ZakuIIIProfile.GunSpeed) - origin;
                _aimDir = toEnemy.sqrMagnitude > 0.01f ? toEnemy.normalized : fwdFlat();
            }
            else
            {
                _aimDir = fwdFlat();
            }

            bool trigger = false;
            if (_gunOn && _switchT < 0f)
            {
                if (Driving)
                {
                    trigger = Input.GetMouseButton(0);
                }
                else if (AutoDriving && _aiTarget != null && _aiTarget.mainRig != null)
                {
                    float d = Vector3.Distance(_aiTarget.mainRig.position, _rb.position);
                    // AI trigger range is closer than 161.5 and farther than 4·K. This only raises
                    // the rifle; firing below also needs the flat aim within 45° of the heading.
                    trigger = d < 161.5f && d > 4f * ZakuIIIProfile.K;
                }
            }
            // The rifle stays up while firing plus a short hold after.
            if (trigger)
            {
                // Any trigger frame keeps the rifle up for 0.7 s. Raising and lowering run at 3.6
                // per second.
                _gunRaiseHold = 0.7f;
            }
            else
            {
                _gunRaiseHold = Mathf.Max(0f, _gunRaiseHold - dt);
            }
            _gunRaise = Mathf.MoveTowards(_gunRaise, trigger || _gunRaiseHold > 0f ? 1f : 0f, dt * 3.6f);

            // Swap progress: the weapon flips and its visuals change at 0.5, and the swap ends at
            // 1.
            if (_switchT >= 0f)
            {
                _switchT += dt / ZakuIIIProfile.WeaponSwitchTime;
                if (!_switchSwapped && _switchT >= 0.5f)
                {
                    _switchSwapped = true;
                    _gunOn = !_gunOn;
                    ApplyWeaponVisuals();
                }
                if (_switchT >= 1f)
                {
                    _switchT = -1f;
                }
            }
            if (_gunCd > 0f)
            {
                _gunCd -= dt;
            }
            if (_hitMarkerT > 0f)
            {
                _hitMarkerT -= dt;
            }
            if (_axeCd > 0f)
            {
                _axeCd -= dt;
            }
            // Recoil returns to 0 at GunRecoilDamp per second.
            _recoil = Mathf.MoveTowards(_recoil, 0f, ZakuIIIProfile.GunRecoilDamp * dt);

            if (Driving)
            {
                if (Input.GetKeyDown(KeyCode.Alpha2) || Input.GetKeyDown(KeyCode.Keypad2))
                {
                    StartWeaponSwitch();
                }
                // Input is taken only outside a swap and a chop. Holding the button fires the
                // rifle, and a press starts a chop.
                if (_switchT < 0f && _axeT < 0f)
                {
                    if (_gunOn)
                    {
                        if (Input.GetMouseButton(0))
                        {
                            TryFireGun();
                        }
                    }
                    else if (Input.GetMouseButtonDown(0))
                    {
                        StartAxe();
                    }
                }
            }
            else if (AutoDriving)
            {
                DataHandler ai = _aiTarget;
                // 999 stands for no target and lies outside every range below.
                float dist = ai != null && ai.mainRig != null ? Vector3.Distance(ai.mainRig.position, _rb.position) : 999f;
                if (_switchT < 0f && _axeT < 0f)
                {
                    if (_gunOn)
                    {
                        // Fires only when the flat aim is within 45° of the body's heading.
                        Vector3 flat = new Vector3(_aimDir.x, 0f, _aimDir.z);
                        float aim = flat.sqrMagnitude > 0.0001f
                            ? Vector3.Angle(fwdFlat(), flat) : 0f;
                        if (dist < 171f && dist > 4f * ZakuIIIProfile.K && aim < 45f)
                        {
                            TryFireGun();
                        }
                    }
                    else if (dist < 6f * ZakuIIIProfile.K)
                    {
                        StartAxe();
                    }
                }
            }
            // The chop timer advances here, and its damage lands once, at 0.5.
            if (_axeT >= 0f)
            {
                _axeT += dt / ZakuIIIProfile.AxeSwingTime;
                if (!_axeHit && _axeT >= 0.50f)
                {
                    _axeHit = true;
                    AxeImpact();
                }
                if (_axeT >= 1f)
                {
                    _axeT = -1f;
                }
            }
        }

        // First-order intercept: where the target will be when a round fired
        // from here at the given speed arrives.
        private static Vector3 LeadPoint(DataHandler target, Vector3 from, float upOffset, float speed)
        {
            Vector3 aim = target.mainRig.position + Vector3.up * upOffset;
            Rigidbody rb = target.mainRig.GetComponent<Rigidbody>();
            if (rb == null)
            {
                rb = target.mainRig.GetComponentInParent<Rigidbody>();
            }
            if (rb == null)
            {
                return aim;
            }
            // Flight time is distance over speed, with speed at least 1, capped at 1.2 s; the
            // target's velocity times that time is added. Example: a target 100 away at speed 200
            // gives 0.5 s, so a target moving 10 per second is led by 5.
            float flight = Mathf.Clamp((aim - from).magnitude / Mathf.Max(1f, speed), 0f, 1.2f);
            return aim + rb.velocity * flight;
        }

        // ---- sparks / dust ----

        private void EnsureBooms()
        {
            // Spark system for muzzle flashes and impacts, built once.
            if (_booms != null)
            {
                return;
            }
            GameObject go = new GameObject("HZD_ZBooms");
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule m = ps.main;
            m.loop = false;
            m.playOnAwake = false;
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            m.maxParticles = 1200;
            m.startSpeed = 0f;
            m.duration = 4f;
            ParticleSystem.EmissionModule em = ps.emission;
            em.enabled = false;
            ParticleSystem.SizeOverLifetimeModule soLt = ps.sizeOverLifetime;
            soLt.enabled = true;
            AnimationCurve sizeCurve = new AnimationCurve();
            sizeCurve.AddKey(0f, 1f);
            sizeCurve.AddKey(0.6f, 0.7f);
            sizeCurve.AddKey(1f, 0f);
            soLt.size = new ParticleSystem.MinMaxCurve(1f, sizeCurve);
            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            g.SetKeys(
                new GradientColorKey[]
                {
                    new GradientColorKey(new Color(1f, 0.92f, 0.55f), 0f),
                    new GradientColorKey(new Color(1f, 0.45f, 0.10f), 0.45f),
                    new GradientColorKey(new Color(0.30f, 0.08f, 0.02f), 1f),
                },
                new GradientAlphaKey[]
                {
                    new GradientAlphaKey(1f, 0f),
                    new GradientAlphaKey(0f, 1f),
                });
            col.color = g;
            ParticleSystemRenderer pr = go.GetComponent<ParticleSystemRenderer>();
            // Uses the shared soft dot when present, otherwise a freshly made one.
            _boomMat = BuildParticleMaterial(true, _softDot ?? MakeSoftDot());
            pr.material = _boomMat;
            pr.renderMode = ParticleSystemRenderMode.Billboard;
            _booms = ps;
        }

        // Round soft white dot used as the particle texture.
        private static Texture2D MakeSoftDot()
        {
            const int res = 64;
            Texture2D tex = new Texture2D(res, res, TextureFormat.RGBA32, false);
            // Alpha is 1 at the centre and falls linearly to 0 at the inscribed circle, shaped by
            // a smoothstep; the texture has no mipmaps.
            float r = (res - 1) * 0.5f;
            for (int y = 0; y < res; y++)
            {
                for (int x = 0; x < res; x++)
                {
                    float d = Mathf.Sqrt((x - r) * (x - r) + (y - r) * (y - r)) / r;
                    float a = Mathf.Clamp01(1f - d);
                    a = a * a * (3f - 2f * a); // smoothstep falloff
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            }
            tex.Apply();
            return tex;
        }

        private BoxCollider MakeBox(Transform parent, int layer, Vector3 center, Vector3 size)
        {
            // A box collider on the given layer at a local centre, linked back to this rig through
            // the relay component's Rig field.
            GameObject go = new GameObject("HZD_ZBox");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = center;
            go.layer = layer;
            BoxCollider bc = go.AddComponent<BoxCollider>();
            bc.size = size;
            ZakuIIIHitRelay relay = go.AddComponent<ZakuIIIHitRelay>();
            relay.Rig = this;
            return bc;
        }

        // Hit shell: chest, waist, head, both legs, both feet and both shoulders.
        private void BuildShell(int layer)
        {
            // Fixed boxes in root space times K. They turn with the body's heading but do not
            // follow the animated limbs.
            float k = ZakuIIIProfile.K;
            List<BoxCollider> boxes = new List<BoxCollider>
            {
                MakeBox(_root, layer, new Vector3(0f, 4.55f, 0f) * k, new Vector3(2.05f, 2.30f, 1.25f) * k),
                MakeBox(_root, layer, new Vector3(0f, 2.95f, 0f) * k, new Vector3(1.70f, 1.25f, 1.15f) * k),
                MakeBox(_root, layer, new Vector3(0f, 6.25f, 0.06f) * k, new Vector3(0.95f, 0.95f, 0.95f) * k),
                MakeBox(_root, layer, new Vector3(-0.55f, 1.55f, 0f) * k, new Vector3(0.75f, 2.40f, 0.95f) * k),
                MakeBox(_root, layer, new Vector3(0.55f, 1.55f, 0f) * k, new Vector3(0.75f, 2.40f, 0.95f) * k),
                MakeBox(_root, layer, new Vector3(-0.92f, 0.16f, 0.28f) * k, new Vector3(1.00f, 0.32f, 1.55f) * k),
                MakeBox(_root, layer, new Vector3(0.92f, 0.16f, 0.28f) * k, new Vector3(1.00f, 0.32f, 1.55f) * k),
                MakeBox(_root, layer, new Vector3(-1.45f, 4.55f, 0f) * k, new Vector3(1.05f, 0.70f, 1.00f) * k),
                MakeBox(_root, layer, new Vector3(1.45f, 4.55f, 0f) * k, new Vector3(1.05f, 0.70f, 1.00f) * k),
            };
            _shell = boxes.ToArray();
        }

        // ---------------------------------------------------------- driving

        public void BeginDrive(Unit driver)
        {
            // No-op unless converted, alive and not already driven.
            if (!Converted || _dead || Driving)
            {
                return;
            }
            // Pending AI requests are dropped so the driver does not inherit a queued attack.
            _aiReqPunchL = _aiReqPunchR = _aiReqKick = _aiReqStomp = _aiReqFlight = false;
            Driving = true;
            Driver = driver;
            if (_possCam != null)
            {
                _possCam.thirdPersonOffset = new Vector3(0.9f, 6.4f, -12.6f) * ZakuIIIProfile.K;
            }
            // Zeroes the mouse-look field found by reflection.
            if (_ml != null && MlPitchField != null)
            {
                MlPitchField.SetValue(_ml, 0f);
            }
            // In flight the camera yaw is forced to the heading now and again 0.4 s later;
            // Simulate performs the second snap.
            if (_flightMode && CarManager.Instance != null)
            {
                CarManager.Instance.ForceCameraYaw(_yaw);
                _camSnapAt = Time.unscaledTime + 0.4f;
            }
            if (driver != null)
            {
                SeatDriver(driver);
            }
            if (_audio != null)
            {
                _audio.Begin();
            }
            _rb.WakeUp();
            CarLog.Log("[Zaku3] drive begin");
        }

        public void EndDrive()
        {
            // Runs on death as well as on exit.
            if (!Driving && Driver == null)
            {
                return;
            }
            // The shake is cleared and undone at once. Flight, landing and spin are cut off, so an
            // airborne body carries on under the jump and fall rules.
            _shakeDur = 0f;
            _shakeMag = 0f;
            RevertShake();
            _flightMode = false;
            _flightExit = false;
            _spinT = -1f;
            _spinAngle = 0f;
            _spinLean01 = 0f;
            _flightVel = Vector3.zero;
            if (Driver != null)
            {
                UnseatDriver();
            }
            Driving = false;
            Driver = null;
            // Turns the cockpit view off and returns the camera to its home pose.
            MechCockpit.Track(_possCam, _pelvis, _neckOff, false, false, ref _cockpitOn,
                _possHomePos, _possHomeRot, null, _cockpitGo);
            if (_audio != null)
            {
                _audio.End();
            }
            CarLog.Log("[Zaku3] drive end");
        }

        private Transform[] CockpitHideRoots()
        {
            // A cached array holding the pelvis, passed to the cockpit tracker.
            if (_cockpitHide == null)
            {
                _cockpitHide = new Transform[] { _pelvis };
            }
            return _cockpitHide;
        }

        private void SeatDriver(Unit d)
        {
            Transform root = d.transform;
            // Records the driver's local pose, rigidbody kinematic flags, colliders and renderers.
            // It then freezes and hides the driver and parents it at the seat with unit scale, so
            // it rides along without physics.
            Rigidbody[] rbs = d.GetComponentsInChildren<Rigidbody>(true);
            _saved = new SavedDriver
            {
                Root = root,
                LocalPos = root.localPosition,
                LocalRot = root.localRotation,
                LocalScale = root.localScale,
                Rbs = rbs,
                Colliders = d.GetComponentsInChildren<Collider>(true),
                Renderers = d.GetComponentsInChildren<Renderer>(true),
                WasKinematic = new bool[rbs.Length],
            };
            for (int i = 0; i < rbs.Length; i++)
            {
                _saved.WasKinematic[i] = rbs[i].isKinematic;
                rbs[i].isKinematic = true;
                rbs[i].velocity = Vector3.zero;
                rbs[i].angularVelocity = Vector3.zero;
            }
            for (int i = 0; i < _saved.Colliders.Length; i++)
            {
                if (_saved.Colliders[i] != null)
                {
                    _saved.Colliders[i].enabled = false;
                }
            }
            for (int i = 0; i < _saved.Renderers.Length; i++)
            {
                if (_saved.Renderers[i] != null)
                {
                    _saved.Renderers[i].enabled = false;
                }
            }
            root.SetParent(_seat, false);
            root.localPosition = Vector3.zero;
            root.localRotation = Quaternion.identity;
            root.localScale = Vector3.one;
        }

        private void UnseatDriver()
        {
            SavedDriver sd = _saved;
            // Does nothing when no driver is recorded.
            if (sd.Root == null)
            {
                return;
            }
            sd.Root.SetParent(null, true);
            // Drops the driver 2.2·K to the rig's right, on the ground when a probe finds it,
            // facing the rig's heading.
            Vector3 side = _root.TransformDirection(Vector3.right) * (2.2f * ZakuIIIProfile.K);
            Vector3 drop = _rb.position + side;
            GroundInfo g;
            if (TryGroundFrom(drop + Vector3.up * 2f, 8f * ZakuIIIProfile.K, out g))
            {
                drop = new Vector3(drop.x, g.Point.y, drop.z);
            }
            sd.Root.position = drop;
            sd.Root.rotation = Quaternion.Euler(0f, _yaw, 0f);
            sd.Root.localScale = sd.LocalScale;
            for (int i = 0; i < sd.Rbs.Length; i++)
            {
                if (sd.Rbs[i] == null)
                {
                    continue;
                }
                sd.Rbs[i].isKinematic = sd.WasKinematic[i];
                // Each rigidbody is synced to its transform's new pose and its velocities are
                // zeroed, after its saved kinematic flag is restored.
                sd.Rbs[i].position = sd.Rbs[i].transform.position;
                sd.Rbs[i].rotation = sd.Rbs[i].transform.rotation;
                sd.Rbs[i].velocity = Vector3.zero;
                sd.Rbs[i].angularVelocity = Vector3.zero;
            }
            for (int i = 0; i < sd.Colliders.Length; i++)
            {
                if (sd.Colliders[i] != null)
                {
                    sd.Colliders[i].enabled = true;
                }
            }
            for (int i = 0; i < sd.Renderers.Length; i++)
            {
                if (sd.Renderers[i] != null)
                {
                    sd.Renderers[i].enabled = true;
                }
            }
            // Clears the record so a second unseat does nothing.
            _saved = default(SavedDriver);
        }

        private void ScanLockTarget()
        {
            // Picks the nearest living enemy within 260, or none.
            _lockTarget = null;
            Collider[] cols = Physics.OverlapSphere(_rb.position, 260f, ~0, QueryTriggerInteraction.Ignore);
            float bestSq = float.MaxValue;
            for (int i = 0; i < cols.Length; i++)
            {
                DataHandler dh = cols[i].GetComponentInParent<DataHandler>();
                if (dh == null || dh == Data || dh.Dead || dh.mainRig == null || dh.team == Data.team)
                {
                    continue;
                }
                float sq = (dh.mainRig.position - _rb.position).sqrMagnitude;
                if (sq < bestSq)
                {
                    bestSq = sq;
                    _lockTarget = dh;
                }
            }
        }

        // Screen-space (GUI) height of the sight: screen centre in first person,
        // otherwise just above the head on screen.
        private float SightGuiY()
        {
            // In first person the sight is at the middle of the screen.
            if (CarManager.FirstPersonView)
            {
                return Screen.height * 0.5f;
            }
            Camera cam = Camera.main;
            if (cam != null && _head != null)
            {
                Vector3 sp = cam.WorldToScreenPoint(_head.position);
                if (sp.z > 0f)
                {
                    // In third person the sight sits 5.5% of screen height above the head's screen
                    // point, kept between 12% and 78% from the top. A head behind the camera falls
                    // back to 68%.
                    return Mathf.Clamp(Screen.height - sp.y - Screen.height * 0.055f,
                        Screen.height * 0.12f, Screen.height * 0.78f);
                }
            }
            return Screen.height * 0.68f;
        }

        private void OnGUI()
        {
            if (!Driving)
            {
                return;
            }
            // Height above the last ground height, never below 0.
            float alt = Mathf.Max(0f, _rb.position.y - _groundY);
            string mode = _flightMode ? (_flightExit ? "LANDING" : "FLIGHT")
                : !_grounded ? "AIR"
                : _runToggle && _throttle > 0.5f ? "RUN" : "WALK";
            MechHudState hud = new MechHudState();
            hud.Accent = new Color(0.82f, 0.83f, 0.82f, 0.88f);
            hud.Dim = new Color(0.82f, 0.83f, 0.82f, 0.32f);
            hud.Warn = new Color(1f, 1f, 1f, 1f);
            hud.Title = "AMX-011  ZAKU III";
            // Speed in km/h, taking the speed as metres per second.
            hud.SpeedKmh = Mathf.Abs(_speed) * 3.6f;
            hud.Lines = new string[]
            {
                "ALT  " + alt.ToString("F0") + " m",
                "MODE " + mode,
                "EYES " + (_lightsOn ? "ON" : "OFF") + "  [Q]",
                (_switchT >= 0f ? "SWAPPING WEAPON" : _gunOn ? "RF  LONG RIFLE" : "AX  BATTLE AXE") + "  [2]",
            };
            hud.Hints = new string[]
            {
                _flightMode
                    ? "[T] LAND   [SPC] BURN/SPIN   [CTRL] DIVE   [2] WEAPON"
                    : "[T] FLIGHT   [Z] STOMP   [LMB] FIRE / CHOP   [2] WEAPON",
                _headAim > 0.5f ? "HEAD DOWN " + _headAim.ToString("F0") + "°  [N]/[M]"
                    : _headAim < -0.5f ? "HEAD UP " + (-_headAim).ToString("F0") + "°  [N]/[M]"
                    : "HEAD LEVEL  [N]/[M]",
            };
            hud.WeaponName = _gunOn ? "LONG RIFLE" : "BATTLE AXE";
            hud.WeaponStatus = _switchT >= 0f ? "SWAPPING"
                : _gunOn ? (_gunCd > 0f ? "CYCLING" : "READY")
                : (_axeT >= 0f ? "CHOP" : "READY");
            hud.WeaponHint = "2 SWAP   LMB " + (_gunOn ? "FIRE" : "CHOP");
            // During a swap the bar counts down. With the rifle it shows cooldown recovery, and
            // with the axe it is −1.
            hud.Bar01 = _switchT >= 0f ? 1f - _switchT
                : _gunOn ? 1f - Mathf.Clamp01(_gunCd / ZakuIIIProfile.GunCadence) : -1f;
            hud.BarHot = _switchT < 0f;
            hud.Boost01 = Boost01;
            hud.Lock = _lockTarget;
            hud.SightY = SightGuiY();
            hud.SightWarn = _flightMode;
            hud.HitMarker = _hitMarkerT;
            MechHud.Draw(hud);
        }

        // Nearest static ground below origin; falls back to the nearest
        // rigidbody surface when there is none.
        private bool TryGroundFrom(Vector3 origin, float dist, out GroundInfo info)
        {
            // Static colliders, those without an attached rigidbody, win over rigidbody surfaces
            // at any distance. Within each kind the nearest hit wins, and this rig's own colliders
            // are ignored.
            info = default(GroundInfo);
            RaycastHit[] hits = Physics.RaycastAll(origin, Vector3.down, dist, ~0, QueryTriggerInteraction.Ignore);
            float bestStatic = float.MaxValue;
            float bestBody = float.MaxValue;
            GroundInfo staticHit = default(GroundInfo);
            GroundInfo bodyHit = default(GroundInfo);
            bool hasStatic = false;
            bool hasBody = false;
            for (int i = 0; i < hits.Length; i++)
            {
                RaycastHit h = hits[i];
                if (h.collider.transform.root == transform.root)
                {
                    continue;
                }
                GroundInfo gi = new GroundInfo { Point = h.point, Normal = h.normal };
                if (h.collider.attachedRigidbody == null)
                {
                    if (h.distance < bestStatic)
                    {
                        bestStatic = h.distance;
                        staticHit = gi;
                        hasStatic = true;
                    }
                }
                else if (h.distance < bestBody)
                {
                    bestBody = h.distance;
                    bodyHit = gi;
                    hasBody = true;
                }
            }
            if (hasStatic)
            {
                info = staticHit;
                return true;
            }
            if (hasBody)
            {
                info = bodyHit;
                return true;
            }
            return false;
        }

        // Nearest static surface only.
        private bool TryDeckFrom(Vector3 origin, float dist, out GroundInfo info)
        {
            info = default(GroundInfo);
            RaycastHit[] hits = Physics.RaycastAll(origin, Vector3.down, dist, ~0, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            bool found = false;
            for (int i = 0; i < hits.Length; i++)
            {
                RaycastHit h = hits[i];
                // Skips this rig's own colliders and anything on a rigidbody.
                if (h.collider.transform.root == transform.root || h.collider.attachedRigidbody != null)
                {
                    continue;
                }
                if (h.distance < best)
                {
                    best = h.distance;
                    info = new GroundInfo { Point = h.point, Normal = h.normal };
                    found = true;
                }
            }
            return found;
        }

        private void Update()
        {
            // Per frame: nothing before conversion; after death only the wreck; outside the battle
            // state only the placement pose on unscaled time; on the first battle frame, arming;
            // then input, Simulate, the cockpit camera and the target lock.
            if (!Converted)
            {
                return;
            }
            if (_dead)
            {
                CorpseStep(Mathf.Min(Time.deltaTime, 0.05f));
                return;
            }
            // When the unit's data reports death before OnDied has run, it runs here and the wreck
            // then steps.
            if (Data != null && Data.Dead)
            {
                OnDied();
                CorpseStep(Mathf.Min(Time.deltaTime, 0.05f));
                return;
            }
            // The game state service is looked up on each frame until it is found, and lookup
            // exceptions are ignored.
            if (_gsm == null)
            {
                try
                {
                    _gsm = ServiceLocator.GetService<GameStateManager>();
                }
                catch
                {
                }
            }
            if (_gsm == null || _gsm.GameState != Landfall.TABS.GameState.GameState.BattleState)
            {
                PlacementPose(Time.unscaledDeltaTime);
                return;
            }
            if (!_battleArmed)
            {
                // On the first battle frame: remove spawn freezes again, snap to the ground and
                // restart the gait.
                _battleArmed = true;
                Landfall.TABS.SpawnFreezeBody[] freezes = GetComponentsInChildren<Landfall.TABS.SpawnFreezeBody>(true);
                for (int i = 0; i < freezes.Length; i++)
                {
                    Destroy(freezes[i]);
                }
                _rb.isKinematic = true;
                if (TryGroundFrom(_rb.position + Vector3.up * (2f * ZakuIIIProfile.K), 8f * ZakuIIIProfile.K, out _ground))
                {
                    _groundY = _ground.Point.y;
                    Vector3 p = _rb.position;
                    _rb.position = new Vector3(p.x, _ground.Point.y, p.z);
                }
                ResetFeet();
                CarLog.Log("[Zaku3] armed for battle at " + _rb.position);
            }
            // Reports the body's position and ground height every battle frame.
            CarHooks.PushNavGround(Data, _rb.position, _groundY, Vector3.up);
            // Frame time is capped at 0.05 s, and near-zero frames, such as those of a paused
            // game, skip the simulation.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            if (dt <= 1e-5f)
            {
                return;
            }
            if (Driving && Input.GetKeyDown(KeyCode.Q))
            {
                ApplyLights(!_lightsOn);
            }
            if (Driving)
            {
                // N tips the head down toward HeadPitchDown and M tips it up toward HeadPitchUp;
                // with neither held it returns to level. Without a driver the aim is 0.
                float look = (Input.GetKey(KeyCode.N) ? 1f : 0f) - (Input.GetKey(KeyCode.M) ? 1f : 0f);
                if (look > 0f)
                {
                    _headAim = Mathf.Min(ZakuIIIProfile.HeadPitchDown, _headAim + ZakuIIIProfile.HeadPitchRate * dt);
                }
                else if (look < 0f)
                {
                    _headAim = Mathf.Max(-ZakuIIIProfile.HeadPitchUp, _headAim - ZakuIIIProfile.HeadPitchRate * dt);
                }
                else
                {
                    _headAim = Mathf.MoveTowards(_headAim, 0f, ZakuIIIProfile.HeadPitchReturn * dt);
                }
            }
            else
            {
                _headAim = 0f;
            }
            // Simulate runs before the cockpit tracker so the camera follows this frame's pelvis.
            Simulate(dt);
            MechCockpit.Track(_possCam, _pelvis, _neckOff, Driving, CarManager.FirstPersonView, ref _cockpitOn,
                _possHomePos, _possHomeRot, CockpitHideRoots(), _cockpitGo);
            if (Driving)
            {
                // While driving, the lock target is refreshed every 0.2 s.
                _lockScanT -= dt;
                if (_lockScanT <= 0f)
                {
                    _lockScanT = 0.2f;
                    ScanLockTarget();
                }
            }
            else
            {
                _lockTarget = AutoDriving ? _aiTarget : null;
            }
        }

        private static bool Key(IK k)
        {
            // WASD or the arrow keys.
            switch (k)
            {
                case IK.Fwd:
                    return Input.GetKey(KeyCode.W) || Input.GetKey(KeyCode.UpArrow);
                case IK.Back:
                    return Input.GetKey(KeyCode.S) || Input.GetKey(KeyCode.DownArrow);
                case IK.Left:
                    return Input.GetKey(KeyCode.A) || Input.GetKey(KeyCode.LeftArrow);
                case IK.Right:
                    return Input.GetKey(KeyCode.D) || Input.GetKey(KeyCode.RightArrow);
                default:
                    return false;
            }
        }

        private void AiControls(ref float throttle, ref float steer, ref bool space)
        {
            // Fills throttle, steer and space for this frame and raises one-shot requests. The
            // order is: target scan, dodge, target check, phase and flight decisions, steering,
            // unsticking, per-mode throttle and altitude, weapon choice, then attack.
            float now = Time.time;
            // The seed is drawn once; 0 means not chosen yet.
            if (_aiWaveSeed == 0f)
            {
                _aiWaveSeed = Random.Range(0f, 6.28f);
            }
            // Starts the rig's audio if it is disabled.
            if (_audio != null && !_audio.enabled)
            {
                _audio.Begin();
            }
            // The target is scanned again every 0.4 s.
            if (now >= _aiScanAt)
            {
                _aiScanAt = now + 0.4f;
                ScanAiTarget();
            }
            // Freshly hit: dodge sideways away from the attacker.
            if (now >= _aiDodgeReady && now - _aiHitAt < 0.4f)
            {
                // A dodge starts within 0.4 s of a hit, at most once every 2.6 s. It gives 0.9 s
                // of full throttle steered toward one side of the attacker, with space held for
                // the first 0.25 s.
                _aiHitAt = -99f;
                _aiDodgeUntil = now + 0.9f;
                _aiDodgeReady = now + 2.6f;
                _aiDodgeSpace = now + 0.25f;
                Vector3 threat = _aiTarget != null && _aiTarget.mainRig != null
                    ? _aiTarget.mainRig.position : _rb.position + fwdFlat();
                Vector3 away = _rb.position - threat;
                away.y = 0f;
                if (away.sqrMagnitude < 1f)
                {
                    away = -fwdFlat();
                }
                // Side is the perpendicular to the away vector, and its signed angle from the
                // heading picks the steer. A side within 4° of straight ahead is picked at random.
                Vector3 side = Vector3.Cross(Vector3.up, away.normalized);
                float sideAngle = Vector3.SignedAngle(fwdFlat(), side, Vector3.up);
                _aiDodgeSide = Mathf.Abs(sideAngle) < 4f
                    ? (Random.value < 0.5f ? -1f : 1f)
                    : Mathf.Sign(sideAngle);
            }
            if (now < _aiDodgeUntil)
            {
                _runToggle = true;
                throttle = 1f;
                steer = _aiDodgeSide;
                space = now < _aiDodgeSpace;
                return;
            }
            DataHandler target = _aiTarget;
            // With no valid target the engagement resets, and throttle and steer stay as they came
            // in.
            if (target == null || target.Dead || target.mainRig == null)
            {
                _aiTarget = null;
                _aiEngageAt = -1f;
                _aiAirPhase = false;
                return;
            }
            if (_aiEngageAt < 0f)
            {
                _aiEngageAt = now;
            }
            // After 6 s against a target that passes IsMech, and 9 s otherwise, the fight moves to
            // the air phase for good.
            if (!_aiAirPhase && now - _aiEngageAt > (IsMech(target) ? 6f : 9f))
            {
                _aiAirPhase = true;
            }
            Vector3 to = target.mainRig.position - _rb.position;
            float dist = to.magnitude;
            Vector3 flat = new Vector3(to.x, 0f, to.z);
            Vector3 facing = Quaternion.Euler(0f, _yaw, 0f) * Vector3.forward;
            float bearing = flat.sqrMagnitude > 0.0001f ? Vector3.SignedAngle(facing, flat, Vector3.up) : 0f;
            float absBearing = Mathf.Abs(bearing);
            float k = ZakuIIIProfile.K;

            // Flight requests are rate-limited by _aiFlightAt. In the air phase the rig takes off.
            // Otherwise it takes off for a target 9·K above or farther than 75, and it lands when
            // flying within 26 of a target less than 4·K above with a static deck below.
            if (now >= _aiFlightAt)
            {
                if (_aiAirPhase)
                {
                    if (!_flightMode && !_flightExit)
                    {
                        _aiReqFlight = true;
                        _aiFlightAt = now + 4f;
                    }
                }
                else if (!_flightMode)
                {
                    if (to.y > 9f * k || dist > 75f)
                    {
                        _aiReqFlight = true;
                        _aiFlightAt = now + 4f;
                    }
                }
                else if (!_flightExit && dist < 26f && to.y < 4f * k && DeckUnderMe())
                {
                    _aiReqFlight = true;
                    _aiFlightAt = now + 5f;
                }
            }

            // Steering has a 5° dead zone and reaches full lock at 20° of bearing.
            steer = absBearing < 5f ? 0f : Mathf.Clamp(bearing / 20f, -1f, 1f);

            // Not closing in: back off for a moment.
            if (now >= _aiStuckAt)
            {
                // Every 0.6 s, when the distance changed by less than 1, speed is under 1.5 and
                // the target is between 6·K and 30 away, the rig backs up for 1.3 s turning away.
                _aiStuckAt = now + 0.6f;
                if (Mathf.Abs(dist - _aiLastDist) < 1f && Mathf.Abs(_speed) < 1.5f && dist > 6f * k && dist < 30f)
                {
                    _aiReverseUntil = now + 1.3f;
                }
                _aiLastDist = dist;
            }
            if (now < _aiReverseUntil)
            {
                throttle = -1f;
                steer = -Mathf.Sign(bearing);
                return;
            }

            // Attack reach in air-phase flight is within 3.6·K horizontally, 9·K vertically and
            // 55° of bearing; otherwise it is within 2.7·K and 45°.
            bool inReach = _aiAirPhase && _flightMode
                ? flat.magnitude < 3.6f * k && Mathf.Abs(to.y) < 9f * k && absBearing < 55f
                : dist < 2.7f * k && absBearing < 45f;
            bool far = dist > 30f * k;
            bool mid = dist > 22f * k;
            bool diving = _aiAirPhase && now < _aiDiveUntil;
            bool breaking = !diving && _aiAirPhase && now < _aiBreakUntil;
            // In air-phase flight beyond 16·K, a dive lasts 4 s and is followed by 1.5 s of
            // breaking away. The next dive may start 12 + 5·seed s later, up to about 43 s.
            if (!diving && !breaking && _aiAirPhase && _flightMode && dist > 16f * k
                && now > _aiDiveNext && now > _aiBreakUntil)
            {
                _aiDiveUntil = now + 4f;
                _aiBreakUntil = now + 5.5f;
                _aiDiveNext = now + 12f + _aiWaveSeed * 5f;
                diving = true;
            }

            if (_flightMode)
            {
                _runToggle = true;
                if (_aiAirPhase)
                {
                    // Close in, the course weaves ±12° on a slow sine that fades as the bearing
                    // grows to 34°. Breaking turns hard away from the target.
                    float weave = far || mid || diving || breaking
                        ? 0f
                        : Mathf.Sin(now * 0.85f + _aiWaveSeed * 6.283f) * 12f * (1f - Mathf.Clamp01(absBearing / 34f));
                    steer = Mathf.Clamp((bearing + weave) / 18f, -1f, 1f);
                    if (breaking)
                    {
                        steer = bearing >= 0f ? -1f : 1f;
                    }
                    // Throttle is full while diving and 0.7 while breaking. Facing more than 30°
                    // off gives almost none, and mid-range more than 12° off gives 0.15. Otherwise
                    // it is full until 4·K away and then half.
                    throttle = diving || breaking ? (breaking ? 0.7f : 1f)
                        : absBearing > 30f ? 0.06f
                        : mid && absBearing > 12f ? 0.15f
                        : dist > 4f * k ? 1f : 0.5f;
                    float low = _groundY + 10f * k;
                    float high = _groundY + 26f * k;
                    float targetY = target.mainRig.position.y;
                    float ceiling = _groundY + ZakuIIIProfile.FlightMaxAlt - 0.5f * k;
                    bool targetHigh = targetY > _groundY + 27f * k;
                    if (targetHigh)
                    {
                        high = Mathf.Min(targetY + 1.2f * k, ceiling);
                    }
                    // Cruise altitude cycles every 20 s between 10·K and 26·K above the ground,
                    // rising for 70% of the cycle and falling for 30%. A high target lifts the top
                    // of the range, up to the flight ceiling.
                    float wave = Mathf.Repeat(now * 0.05f + _aiWaveSeed, 1f);
                    float waveH = wave < 0.7f
                        ? Mathf.SmoothStep(0f, 1f, wave / 0.7f)
                        : Mathf.SmoothStep(0f, 1f, (1f - wave) / 0.3f);
                    float wantY = low + waveH * (high - low);
                    float cruise = diving || far && !breaking ? 0f : Mathf.Clamp01((dist - 14f * k) / (12f * k));
                    float floorY = _groundY + 2.6f * k;
                    wantY = Mathf.Lerp(Mathf.Clamp(targetY, floorY, high), wantY, cruise);
                    if (targetHigh)
                    {
                        wantY = Mathf.Max(wantY, Mathf.Min(targetY, ceiling));
                    }
                    _hoverY = Mathf.MoveTowards(_hoverY, wantY,
                        (targetHigh ? 16f : cruise < 0.55f ? 24f : 10f) * Time.deltaTime);
                    if (now >= _aiShowAt && dist < 16f * k && _boost >= 22f)
                    {
                        _aiShowAt = now + Random.Range(3.4f, 6.2f);
                        _aiSpacePulse = now + 0.1f;
                    }
                    space = now < _aiSpacePulse;
                }
                else
                {
                    throttle = absBearing > 40f ? 0f : dist > 9f * k ? 1f : 0f;
                    if (!_flightExit)
                    {
                        float low = _groundY + 9f * k;
                        float high = _groundY + 18f * k;
                        float targetY = target.mainRig.position.y;
                        if (targetY > high)
                        {
                            high = Mathf.Min(targetY + 1.2f * k, _groundY + ZakuIIIProfile.FlightMaxAlt - 0.5f * k);
                        }
                        _hoverY = Mathf.MoveTowards(_hoverY, Mathf.Clamp(targetY + 1f * k, low, high),
                            (targetY > high - 1f * k ? 12f : 8f) * Time.deltaTime);
                        space = false;
                    }
                }
            }
            else
            {
                _runToggle = true;
                if (absBearing > 32f)
                {
                    throttle = 0f;
                }
                else
                {
                    throttle = dist > 2.2f * k ? 1f : 0f;
                }
            }

            if (now >= _aiWeaponAt && _switchT < 0f)
            {
                bool wantAxe = diving || !breaking && (_gunOn ? dist < 5f * k : dist < 7.5f * k);
                if (wantAxe != !_gunOn)
                {
                    StartWeaponSwitch();
                    _aiWeaponAt = now + ZakuIIIProfile.WeaponSwitchTime + 0.5f;
                }
                else
                {
                    _aiWeaponAt = now + 0.4f;
                }
            }

            if (inReach && now >= _aiAttackAt)
            {
                _aiAttackAt = now + 0.5f;
                bool onFoot = _grounded && !_flightMode;
                _aiSwing = (_aiSwing + 1) % 4;
                if (_flightMode && !_gunOn)
                {
                    StartAxe();
                    return;
                }
                if (onFoot && _aiSwing == 3 && _stompCd <= 0f && _kickT < 0f)
                {
                    _aiReqStomp = true;
                    return;
                }
                if (onFoot && _aiSwing == 2 && _kickCd <= 0f && _stompT < 0f)
                {
                    _aiReqKick = true;
                    return;
                }
                if (_aiSwing == 0)
                {
                    _aiReqPunchL = true;
                    return;
                }
                _aiReqPunchR = true;
            }
        }

        private void Simulate(float dt)
        {
            float throttle = 0f;
            float steer = 0f;
            bool space = Driving && Input.GetKey(KeyCode.Space);
            if (Driving)
            {
                if (Key(IK.Fwd))
                {
                    throttle++;
                }
                if (Key(IK.Back))
                {
                    throttle--;
                }
                if (Key(IK.Left))
                {
                    steer--;
                }
                if (Key(IK.Right))
                {
                    steer++;
                }
            }
            else if (AutoDriving)
            {
                bool aiSpace = false;
                AiControls(ref throttle, ref steer, ref aiSpace);
                space = aiSpace;
            }
            else
            {
                _aiReqPunchL = _aiReqPunchR = _aiReqKick = _aiReqStomp = _aiReqFlight = false;
            }
            _throttle = throttle;

            // Double-tap forward toggles run.
            bool wDown = throttle > 0.5f;
            if (wDown && !_prevWDown)
            {
                if (Time.time - _lastWDownTime < 0.38f)
                {
                    _runToggle = !_runToggle;
                    _lastWDownTime = -1f;
                }
                else
                {
                    _lastWDownTime = Time.time;
                }
            }
            _prevWDown = wDown;
            if (throttle < -0.5f)
            {
                _runToggle = false;
            }

            float targetSpeed;
            if (throttle > 0.5f)
            {
                targetSpeed = _runToggle ? ZakuIIIProfile.RunSpeed : ZakuIIIProfile.WalkSpeed;
            }
            else if (throttle < -0.5f)
            {
                targetSpeed = -ZakuIIIProfile.ReverseSpeed;
            }
            else
            {
                targetSpeed = 0f;
            }
            _speed = Mathf.MoveTowards(_speed, targetSpeed,
                (Mathf.Abs(targetSpeed) > Mathf.Abs(_speed) ? ZakuIIIProfile.Accel : ZakuIIIProfile.Decel) * dt);
            float speedN = Mathf.Clamp01(Mathf.Abs(_speed) / ZakuIIIProfile.RunSpeed);

            float turnMul = AutoDriving ? 1.5f : 1f;
            float turnRate;
            if (_flightMode)
            {
                turnRate = Mathf.Lerp(ZakuIIIProfile.FlightTurnRate, ZakuIIIProfile.FlightTurnRateFast, speedN) * turnMul;
            }
            else if (!_grounded)
            {
                turnRate = ZakuIIIProfile.AirTurnRate * turnMul;
            }
            else if (Mathf.Abs(_speed) < 0.15f)
            {
                turnRate = ZakuIIIProfile.TurnRatePivot * (AutoDriving ? 2.2f : 1f);
            }
            else
            {
                turnRate = Mathf.Lerp(ZakuIIIProfile.TurnRateWalk, ZakuIIIProfile.TurnRateRun, speedN) * turnMul;
            }
            if (_grounded && !_flightMode && Mathf.Abs(_speed) >= 0.15f)
            {
                turnRate *= 1f - 0.35f * Mathf.Abs(Mathf.Sin(_phase));
            }
            _yaw += steer * turnRate * dt;

            if ((Driving && Input.GetKeyDown(KeyCode.T)) || _aiReqFlight)
            {
                _aiReqFlight = false;
                ToggleFlight();
            }

            Vector3 pos = _rb.position;
            float probeUp = 1.6f * ZakuIIIProfile.K;
            float probeLen = 5.6f * ZakuIIIProfile.K;
            bool groundHit = TryGroundFrom(new Vector3(pos.x, pos.y + probeUp, pos.z), probeLen, out _ground);
            float groundY = groundHit ? _ground.Point.y : pos.y;
            bool spaceEdge = space && _prevSpace <= 0f;
            _prevSpace = space ? 1f : 0f;
            _thrustOn = false;

            if (_flightMode)
            {
                FlightStep(dt, groundHit, groundY, space, spaceEdge, throttle, steer, ref pos);
            }
            else
            {
                if (_grounded)
                {
                    if (spaceEdge && _boost >= ZakuIIIProfile.BoostJumpCost)
                    {
                        _vy = ZakuIIIProfile.JumpVel;
                        _boost -= ZakuIIIProfile.BoostJumpCost;
                        _grounded = false;
                        BurstJets();
                        CarLog.Log("[Zaku3] boost jump");
                    }
                }
                if (_grounded && groundHit)
                {
                    _groundY = groundY;
                    _vy = 0f;
                    pos.y = Mathf.Lerp(pos.y, groundY, Mathf.Clamp01(dt * 18f));
                    _boost = Mathf.Min(ZakuIIIProfile.BoostMax, _boost + ZakuIIIProfile.BoostRegen * dt);
                }
                else
                {
                    if (space && _boost > 0.5f)
                    {
                        _thrustOn = true;
                        _vy += ZakuIIIProfile.AirThrustUp * dt;
                        if (_vy > ZakuIIIProfile.JumpVel * 0.95f)
                        {
                            _vy = ZakuIIIProfile.JumpVel * 0.95f;
                        }
                        if (throttle > 0.5f)
                        {
                            _speed = Mathf.MoveTowards(_speed, ZakuIIIProfile.AirMaxSpeed, ZakuIIIProfile.AirDashAccel * dt);
                        }
                        _boost = Mathf.Max(0f, _boost - ZakuIIIProfile.BoostAirDrain * dt);
                    }
                    _vy -= ZakuIIIProfile.Gravity * dt;
                    pos.y += _vy * dt;
                    if (groundHit && pos.y <= groundY + 0.02f && _vy <= 0f)
                    {
                        float impact = -_vy;
                        pos.y = groundY;
                        _vy = 0f;
                        _grounded = true;
                        _groundY = groundY;
                        Landing(impact);
                    }
                    else
                    {
                        _grounded = false;
                    }
                }
            }

            bool meleeOk = Driving && _grounded && !_flightMode
                           || AutoDriving && (_grounded && !_flightMode || _flightMode);
            UpdateWeapon(dt);
            if (meleeOk)
            {
                if ((Driving && Input.GetKeyDown(KeyCode.Z)) || _aiReqKick)
                {
                    if (_grounded)
                    {
                        StartKick();
                    }
                }
                if ((Driving && Input.GetKeyDown(KeyCode.X)) || _aiReqStomp)
                {
                    if (_grounded)
                    {
                        StartStomp();
                    }
                }
                if ((Driving && Input.GetMouseButtonDown(1)) || _aiReqPunchL || _aiReqPunchR)
                {
                    StartPunch(false);
                }
            }
            _aiReqPunchL = _aiReqPunchR = _aiReqKick = _aiReqStomp = false;

            if (_punchCd > 0f)
            {
                _punchCd -= dt;
            }
            if (_stompCd > 0f)
            {
                _stompCd -= dt;
            }
            if (_kickCd > 0f)
            {
                _kickCd -= dt;
            }
            for (int s = 0; s < 2; s++)
            {
                if (_punchT[s] < 0f)
                {
                    continue;
                }
                _punchT[s] += dt / ZakuIIIProfile.MeleePunchTime;
                if (!_punchHit[s] && _punchT[s] >= 0.46f)
                {
                    _punchHit[s] = true;
                    PunchImpact(s);
                }
                if (_punchT[s] >= 1f)
                {
                    _punchT[s] = -1f;
                }
            }
            if (_stompT >= 0f)
            {
                if (!_grounded)
                {
                    _stompT = -1f;
                }
                else
                {
                    _stompT += dt / ZakuIIIProfile.MeleeStompTime;
                    if (_stompT < 0.56f)
                    {
                        _speed = Mathf.MoveTowards(_speed, 0f, ZakuIIIProfile.Decel * 1.6f * dt);
                    }
                    if (!_stompHit && _stompT >= 0.56f)
                    {
                        _stompHit = true;
                        StompImpact();
                    }
                    if (_stompT >= 1f)
                    {
                        _stompT = -1f;
                    }
                }
            }
            if (_kickT >= 0f)
            {
                if (!_grounded)
                {
                    _kickT = -1f;
                }
                else
                {
                    _kickT += dt / ZakuIIIProfile.MeleeKickTime;
                    if (_kickT < 0.5f)
                    {
                        _speed = Mathf.MoveTowards(_speed, 0f, ZakuIIIProfile.Decel * dt);
                    }
                    if (!_kickHit && _kickT >= 0.42f)
                    {
                        _kickHit = true;
                        KickImpact();
                    }
                    if (_kickT >= 1f)
                    {
                        _kickT = -1f;
                    }
                }
            }

            Quaternion rot = Quaternion.Euler(0f, _yaw, 0f);
            Vector3 fwd = rot * Vector3.forward;
            Vector3 next = _flightMode ? pos + _flightVel * dt : pos + fwd * (_speed * dt);
            Vector3 wanted = next;
            next = CarHooks.ClampMove(_rb.transform, pos, next, 0.85f * ZakuIIIProfile.K, 3.2f * ZakuIIIProfile.K);
            if ((next - wanted).sqrMagnitude > 0.02f)
            {
                _speed *= 0.35f;
                _flightVel *= 0.55f;
            }
            _rb.transform.SetPositionAndRotation(next, rot);
            if (_charForward != null)
            {
                _charForward.rotation = rot;
                _charForward.position = next;
            }
            if (_groundedForward != null)
            {
                _groundedForward.rotation = rot;
                _groundedForward.position = next;
            }
            Animate(dt, speedN, throttle, steer, fwd);
            UpdateJets(dt);
            UpdateWind(dt);
            if (Driving && _flightMode && _camSnapAt > 0f && Time.unscaledTime >= _camSnapAt)
            {
                _camSnapAt = 0f;
                if (CarManager.Instance != null)
                {
                    CarManager.Instance.ForceCameraYaw(_yaw);
                }
            }
            if (Driving && !_flightMode && CarManager.Instance != null)
            {
                CarManager.Instance.SyncCameraYaw(_yaw);
            }
            if (Mathf.Abs(_speed) >= ZakuIIIProfile.RamMinSpeed)
            {
                RamSweep(next, rot);
            }
        }

        private void ToggleFlight()
        {
            if (!_flightMode)
            {
                _flightMode = true;
                _flightExit = false;
                _spinT = -1f;
                _spinAngle = 0f;
                _spinLean01 = 0f;
                _flightVel = Vector3.zero;
                _hoverY = (_grounded ? _groundY : _rb.position.y) + ZakuIIIProfile.FlightHoverAlt;
                _grounded = false;
                _vy = Mathf.Max(_vy, 0f);
                _thrustOn = true;
                BurstJets();
                Shake(0.22f, 0.16f);
                CarLog.Log("[Zaku3] flight mode ON, hover=" + _hoverY.ToString("F1"));
                return;
            }
            if (_flightExit)
            {
                _flightExit = false;
                _hoverY = Mathf.Max(_hoverY, _rb.position.y + 1.5f * ZakuIIIProfile.K);
                BurstJets();
                CarLog.Log("[Zaku3] flight landing aborted");
                return;
            }
            _flightExit = true;
            CarLog.Log("[Zaku3] flight landing initiated");
        }

        private void FlightStep(float dt, bool groundHit, float gy, bool space, bool spaceEdge,
            float throttle, float steer, ref Vector3 pos)
        {
            float k = ZakuIIIProfile.K;
            _grounded = false;
            _thrustOn = true;
            bool burn = space && !_flightExit && _boost > 0.5f;
            if (!_flightExit)
            {
                if (burn)
                {
                    _hoverY += ZakuIIIProfile.FlightClimbRate * dt;
                }
                if (Driving && (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)))
                {
                    _hoverY -= 13f * dt;
                }
            }
            else
            {
                _hoverY -= ZakuIIIProfile.FlightDescentRate * dt;
            }
            if (groundHit)
            {
                _hoverY = Mathf.Clamp(_hoverY,
                    _flightExit ? gy : gy + ZakuIIIProfile.FlightHoverAlt * 0.6f,
                    gy + ZakuIIIProfile.FlightMaxAlt);
            }
            else
            {
                float floor = _groundY + 3.2f * k;
                if (_hoverY < floor)
                {
                    _hoverY = floor;
                }
                if (pos.y < floor)
                {
                    pos.y = floor;
                    _vy = Mathf.Max(_vy, 0f);
                }
            }
            pos.y = Mathf.SmoothDamp(pos.y, _hoverY, ref _vy,
                _flightExit ? ZakuIIIProfile.FlightLandSmooth : ZakuIIIProfile.FlightSmooth, _flightExit ? 10.125f : 28.6f, dt);

            if (_flightExit && groundHit && pos.y <= gy + 1.15f * k && Mathf.Abs(_vy) < 8f)
            {
                float impact = Mathf.Max(Mathf.Abs(_vy), 4.5f);
                pos.y = gy;
                _vy = 0f;
                _groundY = gy;
                _flightMode = false;
                _flightExit = false;
                _spinT = -1f;
                _spinAngle = 0f;
                _spinLean01 = 0f;
                _grounded = true;
                _speed = 0f;
                _flightVel = Vector3.zero;
                Landing(impact);
                Shake(0.25f, 0.22f);
                CarLog.Log("[Zaku3] flight landed");
            }

            // Barrel roll on a fresh space press.
            _spinAngle = 0f;
            if (spaceEdge && !_flightExit && _spinT < 0f && _boost >= ZakuIIIProfile.FlightSpinCost)
            {
                _spinT = 0f;
                _spinDir = Mathf.Abs(steer) > 0.1f ? -Mathf.Sign(steer) : -1f;
                _boost -= ZakuIIIProfile.FlightSpinCost;
                BurstJets();
            }
            if (_spinT >= 0f)
            {
                _spinT += dt / ZakuIIIProfile.FlightSpinTime;
                if (_spinT >= 1f)
                {
                    _spinT = -1f;
                    _spinAngle = 0f;
                }
                else
                {
                    _spinAngle = _spinDir * 360f * Mathf.SmoothStep(0f, 1f, _spinT);
                }
            }

            if (burn)
            {
                _boost = Mathf.Max(0f, _boost - ZakuIIIProfile.FlightClimbDrain * dt);
            }
            else if (!space)
            {
                _boost = Mathf.Min(ZakuIIIProfile.BoostMax, _boost + ZakuIIIProfile.FlightRegen * dt);
            }

            Vector3 dir = Quaternion.Euler(0f, _yaw, 0f) * Vector3.forward;
            if (throttle > 0.5f && Driving && Camera.main != null)
            {
                Vector3 camFwd = Camera.main.transform.forward;
                camFwd.y = 0f;
                if (camFwd.sqrMagnitude > 0.0001f)
                {
                    dir = camFwd.normalized;
                    if (!_flightExit)
                    {
                        _yaw = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
                    }
                }
            }
            float cruise = burn ? ZakuIIIProfile.FlightBoostSpeed : ZakuIIIProfile.FlightCruiseSpeed;
            float wantSpeed = throttle > 0.5f ? cruise
                : throttle < -0.5f ? -ZakuIIIProfile.FlightCruiseSpeed * 0.6f : 0f;
            if (_flightExit)
            {
                wantSpeed *= 0.5f;
            }
            Vector3 targetVel = dir * wantSpeed;
            float rate = Mathf.Abs(wantSpeed) > _flightVel.magnitude || Vector3.Dot(targetVel, _flightVel) < 0f
                ? ZakuIIIProfile.FlightAccel
                : ZakuIIIProfile.FlightBrake;
            _flightVel = Vector3.MoveTowards(_flightVel, targetVel, rate * dt);
            _speed = Vector3.Dot(_flightVel, dir);
        }
    }
}
