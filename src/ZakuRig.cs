/*
 * Turns a spawned unit into a hand-driven walking mech. After the unit's data and the model
 * factory's build are ready, it removes joints, freezes and hides the original body, and builds a
 * part hierarchy from the factory's meshes and pivots. From then on it moves the kinematic main
 * rigidbody itself each frame. Update picks one of three paths: a placement pose before battle, a
 * corpse fall after death, or Simulate. Simulate reads keys from a driver or calls AiControls,
 * integrates walking, jumping or flight, runs weapon and melee timers, and calls Animate to pose
 * pelvis, head, IK legs and arms. Every attack ends in ApplyHit, while particle effects and camera
 * shake are layered on top.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Landfall.TABS;
using Landfall.TABS.GameState;
using UnityEngine;
using UnityEngine.Audio;

namespace HorizonCar
{
    /// <summary>
    /// Order -200 makes Unity run this component's Update and LateUpdate ahead of scripts left at
    /// the default order 0.
    /// </summary>
    [DefaultExecutionOrder(-200)]
    public class ZakuRig : MonoBehaviour
    {
        /// <summary>
        /// Measured arm geometry for one side. BuildSkeleton fills it once from the model's
        /// shoulder, elbow and wrist pivots, and Animate reads it each frame when posing that arm.
        /// </summary>
        private struct ArmData
        {
            /// <summary>
            /// Upper-arm and forearm lengths, the pivot distances shoulder to elbow and elbow to
            /// wrist. Animate lays the elbow and wrist out along the wanted directions at exactly
            /// these lengths.
            /// </summary>
            public float LU, LF;
            /// <summary>
            /// Unit directions of the two segments in the model's rest pose, taken from the pivot
            /// differences.
            /// </summary>
            public Vector3 UpperDir, ForeDir;
            /// <summary>
            /// Rest-pose bone frames from BindBoneFrame. MapBone divides them out so a part's rest
            /// direction is turned onto the posed one.
            /// </summary>
            public Quaternion UpperBindQ, ForeBindQ;
            /// <summary>
            /// +1 when the shoulder pivot's x is zero or positive, else -1. It mirrors punch, axe
            /// and tilt angles for the two sides, and ArmOnSide uses it to find an arm by side.
            /// </summary>
            public float OutSign;
        }

        /// <summary>
        /// Per-foot animation state. Animate and the attack starters copy the struct out of
        /// _footState, edit the copy and write it back; a change that is not written back is lost.
        /// </summary>
        private struct FootState
        {
            /// <summary>
            /// True while the foot is in the lifted part of the gait cycle. Animate calls
            /// OnFootStrike on the frame this turns from true to false.
            /// </summary>
            public bool Swinging;
            public Vector3 Plant, Prev, Next;
            public float SwingT;
            /// <summary>
            /// Smoothed foot position used while standing still, and the start point a stomp or
            /// kick blends away from. HasBlend says whether it holds a value yet.
            /// </summary>
            public Vector3 Blend;
            public bool HasBlend;
            /// <summary>
            /// Per-foot countdown in seconds. OnFootStrike deals footstep damage only when it has
            /// run out, and then sets it to 0.35.
            /// </summary>
            public float StompCd;
            /// <summary>
            /// Last frame's foot pitch in degrees, the start value the standing and airborne
            /// branches ease from.
            /// </summary>
            public float PitchSmooth;
            /// <summary>
            /// Foot offset from the hip in the airborne body frame. The first airborne frame
            /// captures it from where the foot already is, so legs glide into the tuck instead of
            /// jumping there. Being grounded clears HasAirLocal.
            /// </summary>
            public Vector3 AirLocal;
            public bool HasAirLocal;
        }

        /// <summary>
        /// One downward probe result: where the ray hit and the surface normal there.
        /// </summary>
        private struct GroundInfo
        {
            public Vector3 Point, Normal;
        }

        /// <summary>
        /// Direction keys that Key maps to keyboard input.
        /// </summary>
        private enum IK { Fwd, Back, Left, Right }

        /// <summary>
        /// Measured leg geometry for one side, filled in BuildSkeleton from the hip, knee and ankle
        /// pivots and the foot mesh bounds.
        /// </summary>
        private struct LegData
        {
            /// <summary>
            /// Thigh and calf lengths. SolveLeg keeps the hip-to-foot distance between their
            /// difference and their sum, each with a 0.001 margin.
            /// </summary>
            public float L1, L2;
            /// <summary>
            /// Rest-pose thigh and calf directions and their bone frames, used by MapBone the same
            /// way as for the arms.
            /// </summary>
            public Vector3 ThighDir, CalfDir;
            public Quaternion ThighBindQ, CalfBindQ;
            /// <summary>
            /// Works out to the hip pivot's x. Feet are placed this far to the side of the body
            /// centre along the heading's right axis, and its sign picks the toe-out direction in
            /// SolveLeg.
            /// </summary>
            public float Splay;
            /// <summary>
            /// Depth of the foot mesh below its pivot, at least 0.08 times ZakuProfile.K. It is
            /// added on top of the ground height so the sole, not the pivot, meets the ground.
            /// </summary>
            public float Sole;
            /// <summary>
            /// How far the foot mesh reaches ahead of and behind its pivot, never below 0.5 and
            /// 0.35 times ZakuProfile.K. These lift a pitched foot and place the toe and heel
            /// ground probes.
            /// </summary>
            public float ToeFwd, HeelBack;
        }

        /// <summary>
        /// Everything SeatDriver changes on the driver unit, kept so UnseatDriver can put it back.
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
            /// <summary>
            /// Lines up index for index with Rbs.
            /// </summary>
            public bool[] WasKinematic;
        }

        /// <summary>
        /// The unit's main rigidbody. Convert makes it kinematic, so every move is a direct write
        /// of its position and rotation.
        /// </summary>
        private Rigidbody _rb;
        private PossesionCamera _possCam;
        private bool _cockpitOn;
        /// <summary>
        /// Local pose of the possession camera captured in Convert. It is handed to
        /// MechCockpit.Track each frame as the home pose.
        /// </summary>
        private Vector3 _possHomePos;
        private Quaternion _possHomeRot;
        private Transform[] _cockpitHide;
        private GameObject _cockpitGo;
        private MouseLook _ml;
        private Transform _charForward;
        private Transform _groundedForward;
        /// <summary>
        /// Colliders and renderers of the original body, switched off in Convert. Only the built
        /// parts then show, and only the shell boxes collide.
        /// </summary>
        private Collider[] _disabledColliders;
        private Renderer[] _hiddenRenderers;
        /// <summary>
        /// Hit boxes built by BuildShell; OnDied moves them to layer 9.
        /// </summary>
        private BoxCollider[] _shell;
        private Transform _root;
        /// <summary>
        /// Anchor inside the body that a seated driver is parented to.
        /// </summary>
        private Transform _seat;
        private ZakuAudio _audio;
        private Transform _pelvis;
        private Transform _head;
        /// <summary>
        /// Head pitch in degrees, added in Animate. Positive tilts the head down, as the HUD reads
        /// it, and the N and M keys keep it between -HeadPitchUp and HeadPitchDown.
        /// </summary>
        private float _headAim;
        /// <summary>
        /// Built part transforms keyed by model part name, compared ordinally.
        /// </summary>
        private Dictionary<string, Transform> _partGo;
        /// <summary>
        /// Neck pivot minus pelvis pivot. It is the head's local position under the pelvis and is
        /// also passed to the cockpit code.
        /// </summary>
        private Vector3 _neckOff;
        private float _hipRest;
        /// <summary>
        /// Pelvis heights above the body origin for standing, walking, running and airborne stance,
        /// worked out once in BuildSkeleton.
        /// </summary>
        private float _hIdle, _hWalk, _hRun, _hAir;
        /// <summary>
        /// Heading in degrees about world up. Every body, camera and forward-object rotation is
        /// built from it.
        /// </summary>
        private float _yaw;
        /// <summary>
        /// Signed forward speed along the heading. In flight, FlightStep sets it to the flight
        /// velocity's component along the travel direction.
        /// </summary>
        private float _speed;
        /// <summary>
        /// Vertical velocity. In flight it also serves as the SmoothDamp velocity state for
        /// altitude.
        /// </summary>
        private float _vy;
        private float _holdW;
        private float _throttle;
        /// <summary>
        /// Gait phase in radians. The left foot uses it as is and the right foot half a cycle
        /// later.
        /// </summary>
        private float _phase;
        /// <summary>
        /// Pelvis height actually used, eased toward the target height each frame.
        /// </summary>
        private float _hipHSmooth;
        private float _speedNSmooth;
        /// <summary>
        /// 0..1 weight of airborne posing: 1 in flight or while thrusting in the air, 0.35 when
        /// just falling, 0 on the ground.
        /// </summary>
        private float _air01;
        private float _airSpeedSmooth;
        /// <summary>
        /// Mean full leg length over both legs, the reach budget for stance heights and airborne
        /// foot placement.
        /// </summary>
        private float _legReach;
        /// <summary>
        /// Mean hip splay and mean sole depth, then the sideways spread and downward drop used for
        /// feet while airborne.
        /// </summary>
        private float _legSplayB;
        private float _soleB;
        private float _airSplayB;
        private float _airDropB;
        /// <summary>
        /// Ground height from the latest successful probe. It is the floor for dust, flight limits,
        /// the corpse fall and foot probe fallbacks.
        /// </summary>
        private float _groundY;
        private bool _dead;
        /// <summary>
        /// Set on the first battle-state Update. AutoDriving and footstep effects depend on it.
        /// </summary>
        private bool _battleArmed;
        private bool _thrustOn;
        /// <summary>
        /// Corpse fall state for OnDied and CorpseStep. It holds vertical speed, position, a settle
        /// timer and the floor height. It also holds three rotations: the death pose, the final
        /// face-down pose and the pose at touchdown.
        /// </summary>
        private float _corpseVy;
        private Vector3 _corpsePos;
        private float _corpseT;
        private float _corpseFloor;
        private Quaternion _corpseFrom, _corpseTo, _corpseLand;
        /// <summary>
        /// Flight mode, and whether a landing descent is running inside it.
        /// </summary>
        private bool _flightMode;
        private bool _flightExit;
        /// <summary>
        /// Target altitude that FlightStep eases toward.
        /// </summary>
        private float _hoverY;
        private float _flight01;
        /// <summary>
        /// Flight bank angle and a slower copy of it. Their difference swings the airborne legs
        /// outward in Animate.
        /// </summary>
        private float _bankSmooth, _bankLag;
        /// <summary>
        /// Value and velocity pairs for the torso lean, twist and roll springs.
        /// </summary>
        private float _torsLean, _torsLeanV, _torsTwist, _torsTwistV, _torsRoll, _torsRollV;
        /// <summary>
        /// World velocity while flying; Simulate moves by it instead of _speed in flight.
        /// </summary>
        private Vector3 _flightVel;
        /// <summary>
        /// Current barrel-roll angle in degrees, and the 0..1 weight of the extra forward lean
        /// during a roll.
        /// </summary>
        private float _spinAngle;
        private float _spinLean01;
        private float _punchCd;
        private float _stompCd;
        private int _stompLeg;
        private bool _stompHit;
        private float _kickCd;
        private int _kickLeg;
        private bool _kickHit;
        /// <summary>
        /// Unscaled time for a second camera yaw snap after boarding in flight; 0 means none is
        /// pending.
        /// </summary>
        private float _camSnapAt;
        /// <summary>
        /// AI timers as Time.time stamps, plus the dodge steering side.
        /// </summary>
        private float _aiDodgeUntil, _aiDodgeReady, _aiDodgeSide, _aiDodgeSpace;
        private float _aiAttackAt;
        private int _aiSwing;
        private float _aiStuckAt, _aiLastDist, _aiReverseUntil;
        private float _aiFlightAt;
        private float _aiWeaponAt;
        private float _aiWaveSeed;
        private float _aiSpacePulse;
        /// <summary>
        /// One-frame attack and flight requests set by AiControls and cleared by Simulate once
        /// read.
        /// </summary>
        private bool _aiReqPunchL, _aiReqPunchR, _aiReqKick, _aiReqStomp, _aiReqFlight;
        /// <summary>
        /// Whether throttle was forward last frame, and the run/walk toggle that a double tap
        /// flips.
        /// </summary>
        private bool _prevWDown;
        private bool _runToggle;
        /// <summary>
        /// Camera shake clock, length and strength, and what LateUpdate applied, so RevertShake can
        /// undo it.
        /// </summary>
        private float _shakeT, _shakeDur, _shakeMag;
        private bool _shakeApplied;
        private Transform _shakeCam;
        private Vector3 _shakeLocalPos;
        private Quaternion _shakeLocalRot;
        private Vector3 _shakePos;
        private GameStateManager _gsm;
        /// <summary>
        /// 1 when space was held last frame, else 0, used to find its press edge.
        /// </summary>
        private float _prevSpace;
        private ParticleSystem _jets, _dust, _booms, _wind;
        private Material _jetMat, _dustMat, _boomMat, _windMat;
        private const int JetNozzleCount = 4;
        /// <summary>
        /// Fractional particle counts carried between frames, so emission rates hold at any frame
        /// rate.
        /// </summary>
        private float _jetCarry;
        private float _windCarry;
        /// <summary>
        /// Soft round sprite shared by every rig's particle materials.
        /// </summary>
        private static Texture2D _softDot;
        private Transform _gunGo, _axeGo, _muzzle, _axeTip;
        /// <summary>
        /// Index of the arm that holds the gun and axe.
        /// </summary>
        private int _wSide;
        /// <summary>
        /// Seconds until the gun may fire again.
        /// </summary>
        private float _gunCd;
        /// <summary>
        /// Whether the current weapon swap has already flipped the weapon at its halfway point.
        /// </summary>
        private bool _switchSwapped;
        /// <summary>
        /// Recoil in degrees. Each shot adds to it, it is capped at 24, and it decays in
        /// UpdateWeapon.
        /// </summary>
        private float _recoil;
        private float _gunPitchSmooth;
        /// <summary>
        /// 0..1 raise of the gun arm, and the seconds the arm stays raised after the trigger is let
        /// go.
        /// </summary>
        private float _gunRaise;
        private float _gunRaiseHold;
        private bool _axeHit;
        private float _axeCd;
        private Transform _eyeL, _eyeR;
        private bool _lightsOn;
        /// <summary>
        /// Locked enemy shown on the HUD and used for lead aiming and punch aim.
        /// </summary>
        private DataHandler _lockTarget;
        private float _lockScanT;
        private float _hitMarkerT;
        private SavedDriver _saved;
        private GroundInfo _ground;
        /// <summary>
        /// Countdown to the next ground probe in the placement pose.
        /// </summary>
        private float _placeGroundT;
        private bool _placementPoseStarted;
        /// <summary>
        /// Spot lights created by MakeEyeAnchor, one per eye.
        /// </summary>
        private Light[] _eyeLights = new Light[2];

        /// <summary>
        /// Every converted, enabled rig. Convert adds it the first time, OnEnable re-adds it and
        /// OnDisable removes it.
        /// </summary>
        public static readonly List<ZakuRig> All = new List<ZakuRig>();
        /// <summary>
        /// MouseLook's private m_currentX, found by reflection. It is null when the field is
        /// absent, and BeginDrive then skips zeroing it.
        /// </summary>
        private static readonly FieldInfo MlPitchField = typeof(MouseLook).GetField("m_currentX", BindingFlags.NonPublic | BindingFlags.Instance);
        /// <summary>
        /// Half extents of the ram box before multiplying by ZakuProfile.K.
        /// </summary>
        private static readonly Vector3 RamHalfRef = new Vector3(1.35f, 2.4f, 1.35f);

        /// <summary>
        /// Linear search of All. Returns null for a null unit or when no rig belongs to it.
        /// </summary>
        public static ZakuRig Of(Unit u)
        {
            if (u == null) return null;
            for (int i = 0; i < All.Count; i++)
                if (All[i] != null && All[i].Unit == u) return All[i];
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
        /// Current boost as a fraction of ZakuProfile.BoostMax; _boost starts at that maximum.
        /// </summary>
        public float Boost01 { get { return _boost / ZakuProfile.BoostMax; } }
        public float Yaw { get { return _yaw; } }

        /// <summary>
        /// Before Convert sets _rb this falls back to the component's own transform.
        /// </summary>
        public Vector3 ZakuPosition => _rb != null ? _rb.position : transform.position;

        /// <summary>
        /// An armed, living rig with no player at the controls runs on AiControls.
        /// </summary>
        public bool AutoDriving => _battleArmed && !_dead && !Driving;

        /// <summary>
        /// -99 puts the last hit far in the past, so no dodge fires before the first real hit.
        /// </summary>
        [NonSerialized] private float _aiHitAt = -99f;
        private float _armorSfxAt;

        /// <summary>
        /// Registered as the health handler's damage action in Convert. It stamps the hit time that
        /// AiControls checks for a dodge, and plays an impact sound at most once every 0.22
        /// seconds.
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
        /// True when the unit's blueprint is one CarContent counts as a mech. A null handler, unit
        /// or blueprint gives false.
        /// </summary>
        private static bool IsMech(DataHandler dh)
        {
            var bp = dh != null && dh.unit != null ? dh.unit.unitBlueprint : null;
            return bp != null && CarContent.IsAnyMechBlueprint(bp);
        }

        /// <summary>
        /// Current AI target, next rescan time, and whether the AI has moved to its airborne attack
        /// phase.
        /// </summary>
        [NonSerialized] private DataHandler _aiTarget;
        [NonSerialized] private float _aiScanAt;
        [NonSerialized] private bool _aiAirPhase;
        /// <summary>
        /// Picks the nearest living enemy, searching 240 units first and 900 only if that finds
        /// nobody. It keeps the current target unless the new one is clearly closer, comparing
        /// squared distances. With the current target at 1000 and the best at 650, 1000 &lt;= 1105
        /// keeps the current one. A best of 500 gives a limit of 850 and replaces it.
        /// </summary>
        private void ScanAiTarget()
        {
            var cur = _aiTarget;
            // A dead, missing or rigless current target gets the largest float as its distance, so
            // it loses.
            float curD = cur != null && !cur.Dead && cur.mainRig != null
                ? (cur.mainRig.position - _rb.position).sqrMagnitude : float.MaxValue;
            DataHandler best = null;
            float bestD = float.MaxValue;
            for (int pass = 0; pass < 2 && best == null; pass++)
            {
                // ~0 tests every layer; trigger colliders are skipped.
                var cols = Physics.OverlapSphere(_rb.position, pass == 0 ? 240f : 900f, ~0, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < cols.Length; i++)
                {
                    var dh = cols[i].GetComponentInParent<DataHandler>();
                    // Skips colliders of this unit, dead units, units without a main rig, and
                    // teammates.
                    if (dh == null || dh == Data || dh.Dead || dh.mainRig == null || dh.team == Data.team) continue;
                    float d = (dh.mainRig.position - _rb.position).sqrMagnitude;
                    if (d < bestD) { bestD = d; best = dh; }
                }
            }
            // The current target is also dropped once its squared distance reaches 810000, which
            // is 900 units. best stays null when nobody was found.
            _aiTarget = curD <= bestD * 1.7f && curD < 810000f ? cur : best;
        }

        /// <summary>
        /// Coroutine that waits on unscaled time, up to 8 seconds, for the unit's data and main
        /// rig, then 1.1 seconds more. It then calls ZakuModelFactory.PumpBuild every 0.15 seconds
        /// until the factory reports ready or failed, and converts. Missing data logs and stops. A
        /// throwing Convert is logged and leaves Converted false, so Update stays idle.
        /// </summary>
        private System.Collections.IEnumerator Start()
        {
            Unit = GetComponent<Unit>();
            float timeout = 8f;
            while (timeout > 0f)
            {
                timeout -= Time.unscaledDeltaTime;
                if (Unit != null && Unit.data != null && Unit.data.mainRig != null) break;
                yield return null;
            }
            Data = Unit != null ? Unit.data : null;
            if (Data == null || Data.mainRig == null) { CarLog.Error("[Zaku] missing data/mainRig, aborting"); yield break; }

            yield return new WaitForSecondsRealtime(1.1f);
            timeout = 30f;
            while (timeout > 0f && !ZakuModelFactory.IsReady && !ZakuModelFactory.HasFailed) { ZakuModelFactory.PumpBuild(); yield return new WaitForSecondsRealtime(0.15f); }
            ZakuModelFactory.PumpBuild();

            try { Convert(); }
            catch (Exception e) { CarLog.Error("[Zaku] conversion failed: " + e); }
        }

        /// <summary>
        /// Only re-registers after conversion. Before that, Convert does the first add, and the
        /// Contains check stops duplicates.
        /// </summary>
        private void OnEnable()
        {
            if (Converted && !All.Contains(this)) All.Add(this);
        }

        private void OnDisable()
        {
            All.Remove(this);
        }

        /// <summary>
        /// Turns the unit into the mech, once, and the order matters. The rig is frozen and the old
        /// body hidden before parts are built under a new root. The skeleton must exist before the
        /// shell, jets and audio that use its parts. The body is snapped to ground and posed once
        /// before the seat and death hooks are added and the rig is listed.
        /// </summary>
        private void Convert()
        {
            if (Converted) return;
            _rb = Data.mainRig;
            _possCam = Unit.GetComponentInChildren<PossesionCamera>();
            if (_possCam != null)
            {
                // Stores the camera's local pose so the cockpit code can be given it when the
                // driver leaves.
                _possHomePos = _possCam.transform.localPosition;
                _possHomeRot = _possCam.transform.localRotation;
                // Third-person offset, multiplied by ZakuProfile.K; BeginDrive sets the same value
                // again.
                _possCam.thirdPersonOffset = new Vector3(0.9f, 6.4f, -12.6f) * ZakuProfile.K;
                _ml = _possCam.GetComponent<MouseLook>();
            }
            _charForward = Data.characterForwardObject;
            _groundedForward = Data.groundedMovementDirectionObject;

            // Removing every joint and making the other rigidbodies kinematic children of the main
            // rig stops the original limb bodies from moving on their own. They now just ride
            // along with the main rig.
            foreach (var j in GetComponentsInChildren<Joint>(true)) Destroy(j);
            var rbs = GetComponentsInChildren<Rigidbody>(true); int kin = 0;
            for (int i = 0; i < rbs.Length; i++)
            {
                if (rbs[i] == _rb) continue;
                rbs[i].isKinematic = true;
                if (rbs[i].transform.parent != _rb.transform) rbs[i].transform.SetParent(_rb.transform, true);
                kin++;
            }
            // SpawnFreezeBody components are removed here and again on the first battle frame.
            foreach (var s in GetComponentsInChildren<SpawnFreezeBody>(true)) Destroy(s);
            CarLog.Log("[Zaku] joints removed, kinematic limbs: " + kin);
            // The old body's colliders and renderers are switched off, not destroyed, and kept in
            // fields.
            _disabledColliders = GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < _disabledColliders.Length; i++) _disabledColliders[i].enabled = false;
            _hiddenRenderers = GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < _hiddenRenderers.Length; i++) _hiddenRenderers[i].enabled = false;

            // Kinematic with gravity off, so physics never moves the body. Simulate sets its
            // position and rotation directly each frame.
            _rb.mass = 3200f; _rb.drag = 0f; _rb.angularDrag = 0f;
            _rb.useGravity = false; _rb.isKinematic = true;
            _rb.interpolation = RigidbodyInterpolation.None;
            _rb.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
            _rb.constraints = RigidbodyConstraints.None;

            // New root under the main rig with an identity local pose. Every built part, the shell
            // and the nozzles hang from it, so they move and turn with the rig.
            var root = new GameObject("HZD_ZakuRoot");
            root.transform.SetParent(_rb.transform, false);
            root.transform.localScale = Vector3.one;
            _root = root.transform;

            var build = ZakuModelFactory.Get();
            // Throws when the model factory has no parts; Start catches this and the rig stays
            // unconverted.
            if (build == null || build.Parts.Count == 0) throw new InvalidOperationException("gundam build not ready");
            BuildSkeleton(build);
            BuildShell(_rb.gameObject.layer);
            EnsureJets();
            EnsureDust();

            try
            {
                // An audio failure is logged and conversion goes on.
                _audio = _root.gameObject.AddComponent<ZakuAudio>();
                _audio.Init(this);
                _audio.AttachFeet(_foot[0], _foot[1]);
            }
            catch (Exception ae) { CarLog.Error("[Zaku] audio init failed (continuing): " + ae); }

            // The heading starts from the rig's current yaw; its pitch and roll are dropped when
            // the rotation is rebuilt below.
            _yaw = _rb.rotation.eulerAngles.y;
            GroundInfo g;
            // Probes from 2 times ZakuProfile.K above, down 8 times ZakuProfile.K. If ground is
            // found, the body drops onto it.
            if (TryGroundFrom(_rb.position + Vector3.up * (2f * ZakuProfile.K), 8f * ZakuProfile.K, out g))
            {
                _groundY = g.Point.y;
                _rb.position = new Vector3(_rb.position.x, g.Point.y, _rb.position.z);
            }
            var rot = Quaternion.Euler(0f, _yaw, 0f);
            _rb.rotation = rot;
            if (_charForward != null) { _charForward.rotation = rot; _charForward.position = _rb.position; }
            if (_groundedForward != null) { _groundedForward.rotation = rot; _groundedForward.position = _rb.position; }
            // Clears gait state and runs one Animate step of 1/60 s at rest, so the parts start in
            // a standing pose instead of at their pivots.
            ResetFeet();
            Animate(0.0166666675f, 0f, 0f, 0f, rot * Vector3.forward);

            var seat = new GameObject("HZD_ZSeat");
            seat.transform.SetParent(_root, false);
            // The seat sits at the same height as the torso shell box.
            seat.transform.localPosition = new Vector3(0f, 4.55f, 0.1f) * ZakuProfile.K;
            _seat = seat.transform;

            if (Data.healthHandler != null)
            {
                // OnDied and OnAiDamaged become the health handler's death and damage callbacks.
                Data.healthHandler.AddDieAction(OnDied);
                Data.healthHandler.AssignDamageAction(OnAiDamaged);
            }
            Converted = true;
            // Registered last, so Of never returns a half-built rig.
            All.Add(this);
            CarLog.Log("[Zaku] converted: " + Unit.name);
        }

        /// <summary>
        /// Builds a rotation whose forward is the bone direction and whose up is perpendicular to
        /// both the bone and the hinge axis. It uses the hinge projected off the bone as the side
        /// vector, or world right if the hinge is parallel to the bone. For a bone pointing down
        /// with hinge +X, side is +X and up = cross(down, +X) = +Z. The result therefore looks down
        /// with up facing forward.
        /// </summary>
        private static Quaternion BoneFrame(Vector3 boneDir, Vector3 hingeAxis)
        {
            Vector3 fwd = boneDir.normalized;
            Vector3 side = Vector3.ProjectOnPlane(hingeAxis, fwd);
            if (side.sqrMagnitude < 1e-8f) side = Vector3.ProjectOnPlane(Vector3.right, fwd);
            side.Normalize();
            Vector3 up = Vector3.Cross(fwd, side).normalized;
            return Quaternion.LookRotation(fwd, up);
        }

        /// <summary>
        /// Rest-pose frame: BoneFrame with the X axis as hinge, matching what Animate uses for
        /// limbs by default.
        /// </summary>
        private static Quaternion BindBoneFrame(Vector3 boneDir)
        {
            return BoneFrame(boneDir, Vector3.right);
        }

        private Quaternion MapBone(Quaternion bindQ, Vector3 targetDir, Quaternion baseRot)
        {
            return MapBone(bindQ, targetDir, baseRot, Vector3.right);
        }

        /// <summary>
        /// Rotation that takes a part from its rest pose to pointing along targetDir.
        /// inverse(bindQ) removes the rest frame, the target frame aims it, and baseRot carries the
        /// result from the body frame into world space. Parts are built with identity rotation, so
        /// their rest directions share the frame targetDir is given in.
        /// </summary>
        private Quaternion MapBone(Quaternion bindQ, Vector3 targetDir, Quaternion baseRot, Vector3 hingeAxis)
        {
            return baseRot * BoneFrame(targetDir, hingeAxis) * Quaternion.Inverse(bindQ);
        }

        /// <summary>
        /// Builds every part from the factory's meshes and pivots under _root and nests the head
        /// and backpack under the pelvis. It measures limb lengths and foot size, and works out
        /// stance heights. It mounts the weapons on the weapon hand, then sets up the eye lights
        /// and glow materials.
        /// </summary>
        private void BuildSkeleton(ZakuBuild b)
        {
            // Creates one part at its pivot with its mesh and materials, and records it in
            // _partGo. A name the build lacks logs a warning and gives null.
            Transform MakePart(string name)
            {
                ZakuPart p;
                if (!b.Parts.TryGetValue(name, out p)) { CarLog.Warn("[Zaku] part missing in OBJ: " + name); return null; }
                GameObject go = new GameObject("G_part_" + name);
                go.transform.SetParent(_root, false);
                Vector3 pv;
                if (!b.Pivots.TryGetValue(name, out pv)) pv = Vector3.zero;
                go.transform.localPosition = pv;
                go.transform.localRotation = Quaternion.identity;
                var mf = go.AddComponent<MeshFilter>();
                mf.sharedMesh = p.Mesh;
                var mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterials = p.Materials;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                mr.receiveShadows = true;
                _partGo[name] = go.transform;
                return go.transform;
            }

            // Pivot lookup that yields zero for a missing key.
            Vector3 Piv(string key) { Vector3 v; return b.Pivots.TryGetValue(key, out v) ? v : Vector3.zero; }

            _partGo = new Dictionary<string, Transform>(StringComparer.Ordinal);
            _pelvis = MakePart("body");
            _head = MakePart("head");

            // The head becomes a child of the pelvis at the neck offset, so it follows every torso
            // turn and lean.
            Vector3 pelvisP = Piv("pelvis");
            {
                Vector3 neckP = Piv("neck");
                _neckOff = neckP - pelvisP;
                _head.SetParent(_pelvis, false);
                _head.localPosition = _neckOff;
                _head.localRotation = Quaternion.identity;
                _cockpitGo = MechCockpitInterior.Build(_root, _pelvis, _neckOff, new Color(1f, 0.66f, 0.22f));
            }

            // Index 0 is the "_L" side and index 1 the "_R" side in every limb array.
            for (int s = 0; s < 2; s++)
            {
                string sfx = s == 0 ? "_L" : "_R";
                _thigh[s] = MakePart("thigh" + sfx);
                _shin[s] = MakePart("shin" + sfx);
                _foot[s] = MakePart("foot" + sfx);
                _upper[s] = MakePart("upper" + sfx);
                _fore[s] = MakePart("fore" + sfx);
                _hand[s] = MakePart("hand" + sfx);

                Vector3 hp = Piv("hip" + sfx), kp = Piv("knee" + sfx), ap = Piv("ankle" + sfx);
                Vector3 shp = Piv("shoulder" + sfx), elp = Piv("elbow" + sfx), wp = Piv("wrist" + sfx);

                // Default foot sizes. A foot mesh with bounds replaces sole with its depth below
                // the pivot, at least 0.08 times ZakuProfile.K, and can only enlarge toe and heel
                // reach.
                float sole = 0.2f * ZakuProfile.K;
                float toeFwd = 0.5f * ZakuProfile.K;
                float heelBack = 0.35f * ZakuProfile.K;
                Transform ft = _foot[s];
                if (ft != null)
                {
                    var footMf = ft.GetComponent<MeshFilter>();
                    if (footMf != null && footMf.sharedMesh != null)
                    {
                        float minFoot = 0.08f * ZakuProfile.K;
                        sole = Mathf.Max(minFoot, -footMf.sharedMesh.bounds.min.y);
                        toeFwd = Mathf.Max(toeFwd, footMf.sharedMesh.bounds.max.z);
                        heelBack = Mathf.Max(heelBack, -footMf.sharedMesh.bounds.min.z);
                    }
                }

                // Bone directions come from the rest-pose pivot differences, so the rest frames
                // match how the meshes sit.
                Vector3 thighVec = kp - hp, calfVec = ap - kp;
                Vector3 thighDir = thighVec.normalized, calfDir = calfVec.normalized;
                Vector3 upperVec = elp - shp, foreVec = wp - elp;
                Vector3 upperDir = upperVec.normalized, foreDir = foreVec.normalized;

                _leg[s] = new LegData
                {
                    L1 = Vector3.Distance(hp, kp), L2 = Vector3.Distance(kp, ap),
                    ThighDir = thighDir, CalfDir = calfDir,
                    ThighBindQ = BindBoneFrame(thighDir), CalfBindQ = BindBoneFrame(calfDir),
                    Splay = Mathf.Sign(hp.x) * Mathf.Abs(hp.x) * 1.0f,
                    Sole = sole, ToeFwd = toeFwd, HeelBack = heelBack
                };
                // Hip and shoulder offsets from the pelvis pivot. Animate turns them by the torso
                // rotation to find hips and shoulders each frame.
                _hipOff[s] = hp - pelvisP;
                _shoulderOff[s] = shp - pelvisP;
                _elbowOff[s] = elp - shp;
                _wristOff[s] = wp - elp;
                _arm[s] = new ArmData
                {
                    LU = Vector3.Distance(shp, elp), LF = Vector3.Distance(elp, wp),
                    UpperDir = upperDir, ForeDir = foreDir,
                    UpperBindQ = BindBoneFrame(upperDir), ForeBindQ = BindBoneFrame(foreDir),
                    OutSign = shp.x >= 0f ? 1f : -1f
                };
                CarLog.Log("[Zaku] leg " + (s == 0 ? "L" : "R") + " L1=" + _leg[s].L1.ToString("F3") + " L2=" + _leg[s].L2.ToString("F3")
                    + " sole=" + sole.ToString("F3") + " splay=" + _leg[s].Splay.ToString("F3"));
            }

            float k = ZakuProfile.K;
            _hipRest = Piv("hip_L").y;
            _legReach = (_leg[0].L1 + _leg[0].L2 + _leg[1].L1 + _leg[1].L2) * 0.5f;
            _legSplayB = (Mathf.Abs(_leg[0].Splay) + Mathf.Abs(_leg[1].Splay)) * 0.5f;
            _soleB = (_leg[0].Sole + _leg[1].Sole) * 0.5f;

            float stepBWalk = ZakuProfile.StrideWalk * k;
            float stepBRun = ZakuProfile.StrideRun * k;
            // The leg is held a little short of its full reach so the knee keeps a bend. The
            // pelvis then sits sole + sqrt(reach² − splay² − stride²) up, with 0.04 flooring the
            // root. Say K is 1, reach 4, splay 0.6 and StrideWalk 1. The walk reach of 3.945 gives
            // sqrt(15.563 − 0.36 − 1) ≈ 3.77 above the sole.
            float reachIdle = _legReach - 0.02f * k;
            float reachWalk = _legReach - 0.055f * k;
            float reachRun = _legReach - 0.09f * k;
            _hIdle = _soleB + Mathf.Sqrt(Mathf.Max(0.04f, reachIdle * reachIdle - _legSplayB * _legSplayB));
            _hWalk = _soleB + Mathf.Sqrt(Mathf.Max(0.04f, reachWalk * reachWalk - _legSplayB * _legSplayB - stepBWalk * stepBWalk));
            _hRun  = _soleB + Mathf.Sqrt(Mathf.Max(0.04f, reachRun  * reachRun  - _legSplayB * _legSplayB - stepBRun * stepBRun));
            // Airborne stance ignores stride and spreads the feet by AirSplay instead.
            _airSplayB = ZakuProfile.AirSplay * k;
            _airDropB = Mathf.Sqrt(Mathf.Max(0.04f, reachIdle * reachIdle - _airSplayB * _airSplayB));
            _hAir = _soleB + _airDropB;
            // Pelvis height starts at the standing height, so the first frames neither drop nor
            // lift the body.
            _hipHSmooth = _hIdle;
            CarLog.Log("[Zaku] skeleton ready (measured): L=" + _legReach.ToString("F3") + " splay=" + _legSplayB.ToString("F3")
                + " sole=" + _soleB.ToString("F3") + " hIdle=" + _hIdle.ToString("F3")
                + " hWalk=" + _hWalk.ToString("F3") + " hRun=" + _hRun.ToString("F3")
                + " hAir=" + _hAir.ToString("F3"));

            // The backpack hangs from the pelvis at its pivot offset, so it follows torso motion.
            Transform back = MakePart("backpack");
            if (back != null) { back.SetParent(_pelvis, false); back.localPosition = Piv("backpack") - pelvisP; back.localRotation = Quaternion.identity; }

            // Weapons go on the arm whose shoulder is on the negative-x side, or index 0 if none
            // is.
            _wSide = ArmOnSide(-1f);
            _gunGo = MakePart("gun");
            _axeGo = MakePart("axe");
            // The gun is turned -90° about its hand's up axis; the axe keeps the hand's rotation.
            Quaternion gunWristRot = Quaternion.AngleAxis(-90f, Vector3.up);
            Quaternion axeWristRot = Quaternion.identity;
            if (_gunGo != null && _hand[_wSide] != null)
            {
                _gunGo.SetParent(_hand[_wSide], false);
                _gunGo.localPosition = Vector3.zero;
                _gunGo.localRotation = gunWristRot;
                GameObject muzzle = new GameObject("ZAK_Muzzle");
                muzzle.transform.SetParent(_gunGo, false);
                // The gun's origin sits on the hand, and the muzzle marker sits at the muzzle
                // pivot's offset from the gun_grip pivot. The axe tip below works the same way
                // with axe_grip.
                muzzle.transform.localPosition = Piv("muzzle") - Piv("gun_grip");
                muzzle.transform.localRotation = Quaternion.identity;
                _muzzle = muzzle.transform;
            }
            if (_axeGo != null && _hand[_wSide] != null)
            {
                _axeGo.SetParent(_hand[_wSide], false);
                _axeGo.localPosition = Vector3.zero;
                _axeGo.localRotation = axeWristRot;
                GameObject tip = new GameObject("ZAK_AxeTip");
                tip.transform.SetParent(_axeGo, false);
                tip.transform.localPosition = Piv("axe_tip") - Piv("axe_grip");
                tip.transform.localRotation = Quaternion.identity;
                _axeTip = tip.transform;
            }
            // Shows the gun and hides the axe, since _gunOn starts true.
            ApplyWeaponVisuals();
            CarLog.Log("[Zaku] weapon parts: gun=" + (_gunGo != null) + " axe=" + (_axeGo != null)
                + " side=" + _wSide + " muzzleOff=" + (Piv("muzzle") - Piv("gun_grip")).ToString("F2"));

            Vector3 eyeLP;
            // Eye anchors are only made when the build has an eye_L pivot.
            if (b.Pivots.TryGetValue("eye_L", out eyeLP))
            {
                _eyeL = MakeEyeAnchor("eye_L", b.Pivots["eye_L"], 0);
                _eyeR = MakeEyeAnchor("eye_R", b.Pivots["eye_R"], 1);
            }
            // Glow materials and lights start dark; the Q key toggles them through ApplyLights.
            CollectEyeMaterials();
            _lightsOn = false;
            ApplyLights(false);
        }

        /// <summary>
        /// Adds a spot light at an eye pivot, pushed 0.12 times ZakuProfile.K forward and tilted
        /// 11° downward. The two lights are turned 3° apart in opposite directions. Intensity stays
        /// zero until ApplyLights turns it up.
        /// </summary>
        private Transform MakeEyeAnchor(string name, Vector3 pos, int idx)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(_root, false);
            go.transform.localPosition = pos + new Vector3(0f, 0f, 0.12f) * ZakuProfile.K;
            Light l = go.AddComponent<Light>();
            l.type = LightType.Spot;
            l.color = new Color(0.72f, 1f, 0.78f);
            l.range = 11f * ZakuProfile.K;
            l.spotAngle = 50f;
            l.intensity = 0f;
            go.transform.localRotation = Quaternion.Euler(11f, (idx == 0 ? -3f : 3f), 0f);
            _eyeLights[idx] = l;
            return go.transform;
        }

        /// <summary>
        /// Finds the head's materials whose main texture is at least 1% clearly green. Each gets a
        /// glow mask as its emission map, with black emission, so they stay dark until ApplyLights.
        /// Renderer.materials hands back per-renderer copies, so only this head's materials change.
        /// </summary>
        private void CollectEyeMaterials()
        {
            _eyeMats.Clear();
            if (_head == null) return;
            MeshRenderer mr = _head.GetComponent<MeshRenderer>();
            if (mr == null) return;
            Material[] mats = mr.materials;
            int made = 0;
            foreach (var m in mats)
            {
                if (m == null) continue;
                Texture2D tex = m.HasProperty("_MainTex") ? m.GetTexture("_MainTex") as Texture2D : null;
                if (tex == null) continue;
                // The cheap sampled test runs first, so full-size masks are only built for
                // textures that have any green.
                if (TextureGreenFraction(tex) < 0.01f) continue;
                Texture2D glow = BuildEyeGlowMask(tex);
                if (glow == null) continue;
                m.EnableKeyword("_EMISSION");
                m.SetTexture("_EmissionMap", glow);
                m.SetColor("_EmissionColor", Color.black);
                _eyeMats.Add(m);
                made++;
            }
            CarLog.Log("[Zaku] eye (green) materials: " + made);
        }

        /// <summary>
        /// Emission mask: strongly green pixels keep their green and half their red and blue, and
        /// all others turn black. (60,140,70) passes (140 is above 105, 96 and 98, and above 130)
        /// and becomes (30,140,35). (90,120,80) fails because 120 is not above 1.6 × 90 = 144. Any
        /// exception, such as a texture whose pixels cannot be read, gives null.
        /// </summary>
        private static Texture2D BuildEyeGlowMask(Texture2D tex)
        {
            try
            {
                int w = tex.width, h = tex.height;
                Color32[] px = tex.GetPixels32();
                Color32[] gl = new Color32[px.Length];
                for (int i = 0; i < px.Length; i++)
                {
                    Color32 c = px[i];
                    bool green = c.g > 105 && c.g > c.r * 1.6f && c.g > c.b * 1.4f;
                    if (green && (c.g > 130 || (c.g - c.r) > 45))
                        gl[i] = new Color32((byte)Mathf.Min(255, c.r / 2), c.g, (byte)Mathf.Min(255, c.b / 2), 255);
                    else gl[i] = new Color32(0, 0, 0, 255);
                }
                // The mask is a new uncompressed texture of the same size with clamped edges.
                Texture2D m = new Texture2D(w, h, TextureFormat.RGBA32, false);
                m.SetPixels32(gl);
                m.Apply(true);
                m.wrapMode = TextureWrapMode.Clamp;
                return m;
            }
            catch { return null; }
        }

        /// <summary>
        /// Share of opaque sampled pixels that are green, on a grid of about 24 steps each way. A
        /// 512-pixel-wide texture steps by 21 and samples 25 columns. Pixels with alpha under 20
        /// are skipped, and the thresholds are stricter than the mask's. Any failure or an
        /// all-transparent sample gives 0.
        /// </summary>
        private static float TextureGreenFraction(Texture2D tex)
        {
            try
            {
                int w = tex.width, h = tex.height;
                int stepX = Mathf.Max(1, w / 24), stepY = Mathf.Max(1, h / 24);
                long green = 0, total = 0;
                Color32[] px = tex.GetPixels32();
                for (int y = 0; y < h; y += stepY)
                {
                    for (int x = 0; x < w; x += stepX)
                    {
                        Color32 c = px[y * w + x];
                        if (c.a < 20) continue;
                        total++;
                        if (c.g > 120 && c.g > c.r * 1.8f && c.g > c.b * 1.5f) green++;
                    }
                }
                return total == 0 ? 0f : (float)green / total;
            }
            catch { return 0f; }
        }

        /// <summary>
        /// Switches the head glow, the factory's red materials and both eye lights together. On
        /// sets a bright white emission that the green-only mask tints. Off sets every emission to
        /// black and the lights to zero.
        /// </summary>
        private void ApplyLights(bool on)
        {
            _lightsOn = on;
            Color c = on ? new Color(2.6f, 2.6f, 2.6f) : Color.black;
            for (int i = 0; i < _eyeMats.Count; i++)
            {
                _eyeMats[i].SetColor("_EmissionColor", c);
            }
            Color r = on ? new Color(1.25f, 0.06f, 0.03f) * 2.4f : Color.black;
            var reds = ZakuModelFactory.RedMaterials;
            for (int i = 0; i < reds.Count; i++)
            {
                Material m = reds[i];
                if (m == null) continue;
                m.EnableKeyword("_EMISSION");
                m.SetColor("_EmissionColor", r);
            }
            for (int i = 0; i < _eyeLights.Length; i++)
            {
                if (_eyeLights[i] != null) _eyeLights[i].intensity = on ? 3.2f : 0f;
            }
        }

        public bool LightsOn => _lightsOn;

        public void SetLights(bool on) { ApplyLights(on); }

        public bool RifleOut => _gunOn;

        /// <summary>
        /// Starts a weapon swap unless one is already running. It cancels an axe swing and holds
        /// the gun cooldown at 0.2 s or more. UpdateWeapon flips the weapon at the halfway point of
        /// WeaponSwitchTime and ends the swap at the full time.
        /// </summary>
        private void StartWeaponSwitch()
        {
            if (_switchT >= 0f) return;
            _switchT = 0f; _switchSwapped = false;
            _axeT = -1f;
            _gunCd = Mathf.Max(_gunCd, 0.2f);
            if (_audio != null) _audio.WeaponSwap();
            // _gunOn has not flipped yet, so the log names the weapon being switched to.
            CarLog.Log("[Zaku] weapon swap -> " + (_gunOn ? "axe" : "rifle"));
        }

        private void ApplyWeaponVisuals()
        {
            if (_gunGo != null) _gunGo.gameObject.SetActive(_gunOn);
            if (_axeGo != null) _axeGo.gameObject.SetActive(!_gunOn);
        }

        /// <summary>
        /// Fires one round only when no swap runs, the cooldown is over, the muzzle exists and the
        /// rig is alive. The gun arm must also be at least 55% raised. The aim is then turned by
        /// random angles up to GunSpread about the world X and Y axes.
        /// </summary>
        private void TryFireGun()
        {
            if (_switchT >= 0f || _gunCd > 0f || _muzzle == null || _dead) return;
            if (_gunRaise < 0.55f) return;
            float spread = ZakuProfile.GunSpread;
            Vector3 from = _muzzle.position;
            // Falls back to the flat facing direction when no aim is set.
            Vector3 dir = _aimDir.sqrMagnitude < 1e-4f ? fwdFlat() : _aimDir;
            dir = Quaternion.Euler(UnityEngine.Random.Range(-spread, spread), UnityEngine.Random.Range(-spread, spread), 0f) * dir;
            SpawnTracer(from, dir);
            MuzzleFlash(from, dir);
            // Each shot adds GunRecoil degrees of recoil, never past 24.
            _recoil = Mathf.Min(24f, _recoil + ZakuProfile.GunRecoil);
            Shake(0.1f, 0.05f);
            _gunCd = ZakuProfile.GunCadence;
            if (_audio != null) _audio.GunShot();
        }

        /// <summary>
        /// Spawns a standalone tracer object facing the shot; ZakuTracer receives this rig along
        /// with speed, life and range.
        /// </summary>
        private void SpawnTracer(Vector3 origin, Vector3 dir)
        {
            GameObject go = new GameObject("ZAK_Tracer");
            go.transform.position = origin;
            go.transform.rotation = Quaternion.LookRotation(dir);
            ZakuTracer t = go.AddComponent<ZakuTracer>();
            t.Init(this, origin, dir, ZakuProfile.GunSpeed, ZakuProfile.GunLife, ZakuProfile.GunRange);
        }

        /// <summary>
        /// Applies a round's hit: random damage between GunDamageMin and GunDamageMax, knock 3 and
        /// upward share 0.12, then a small visual blast. A null handler does nothing.
        /// </summary>
        public void TracerHit(DataHandler dh, Vector3 at)
        {
            if (dh == null) return;
            ApplyHit(dh, at, UnityEngine.Random.Range(ZakuProfile.GunDamageMin, ZakuProfile.GunDamageMax), 3f, 0.12f);
            CarHooks.SpawnVisualBlast(at, 0.7f);
        }

        /// <summary>
        /// Six short-lived world-space sparks along the shot plus a brief flash object. The spark
        /// system is created on first use.
        /// </summary>
        private void MuzzleFlash(Vector3 at, Vector3 dir)
        {
            if (_booms == null) EnsureBooms();
            for (int k = 0; k < 6; k++)
            {
                var ep = new ParticleSystem.EmitParams();
                ep.position = at;
                ep.velocity = dir * UnityEngine.Random.Range(3f, 7f) + UnityEngine.Random.insideUnitSphere * 1.1f;
                ep.startSize = UnityEngine.Random.Range(0.5f, 0.95f) * ZakuProfile.K;
                ep.startLifetime = UnityEngine.Random.Range(0.05f, 0.13f);
                ep.startColor = new Color(1f, 0.95f, 0.55f, 1f);
                _booms.Emit(ep, 1);
            }
            GameObject flash = new GameObject("ZAK_MFlash");
            flash.transform.position = at;
            var cmp = flash.AddComponent<ZakuTracerFlash>();
            cmp.Run(0.08f, 3.4f * ZakuProfile.K, new Color(1f, 0.88f, 0.4f));
        }

        /// <summary>
        /// Eight sparks thrown out along the surface normal, or world up when the normal is near
        /// zero. A dust puff follows, then a flash slightly off the surface.
        /// </summary>
        public void RoundImpact(Vector3 at, Vector3 normal)
        {
            if (_booms == null) EnsureBooms();
            float k = ZakuProfile.K;
            Vector3 n = normal.sqrMagnitude > 0.01f ? normal.normalized : Vector3.up;
            for (int j = 0; j < 8; j++)
            {
                var ep = new ParticleSystem.EmitParams();
                ep.position = at + n * (0.06f * k) + UnityEngine.Random.insideUnitSphere * (0.12f * k);
                ep.velocity = (n * UnityEngine.Random.Range(1.2f, 4.2f) + UnityEngine.Random.insideUnitSphere * 1.3f) * k;
                ep.startSize = UnityEngine.Random.Range(0.5f, 1.05f) * k;
                ep.startLifetime = UnityEngine.Random.Range(0.22f, 0.44f);
                ep.startColor = new Color(1f, 0.82f, 0.42f, 1f);
                _booms.Emit(ep, 1);
            }
            EmitDust(at + n * (0.15f * k), 5f, 1f * k);
            GameObject flash = new GameObject("ZAK_HitFlash");
            flash.transform.position = at + n * (0.3f * k);
            var cmp = flash.AddComponent<ZakuTracerFlash>();
            cmp.Run(0.15f, 3f * k, new Color(1f, 0.66f, 0.26f));
        }

        /// <summary>
        /// Starts an axe chop only in axe mode, with no swap, no chop running and the 0.16 s
        /// cooldown over. UpdateWeapon calls AxeImpact once at the chop's halfway point.
        /// </summary>
        private void StartAxe()
        {
            if (_switchT >= 0f || _gunOn || _axeT >= 0f || _axeCd > 0f) return;
            _axeT = 0f; _axeHit = false; _axeCd = 0.16f;
            if (_audio != null) _audio.AxeSwing();
        }

        /// <summary>
        /// Hits everything in a sphere of AxeReach times ZakuProfile.K around the axe tip. Without
        /// a tip it uses a point 1.6 times K ahead of the weapon hand, or of the body. In flight a
        /// miss tries again 1.8 times K lower. Several colliders of one unit take one hit only,
        /// because ApplyHit ignores repeats within 0.3 s.
        /// </summary>
        private void AxeImpact()
        {
            float k = ZakuProfile.K;
            Vector3 tipPos = _axeTip != null ? _axeTip.position : (_hand[_wSide] != null ? _hand[_wSide].position : _rb.position) + fwdFlat() * (1.6f * k);
            Collider[] cols = Physics.OverlapSphere(tipPos, ZakuProfile.AxeReach * k, ~0, QueryTriggerInteraction.Ignore);
            bool any = false;
            for (int i = 0; i < cols.Length; i++)
            {
                var c = cols[i];
                // Colliders under this rig's own root are skipped, so its shell is never hit.
                if (c.transform.root == transform.root) continue;
                DataHandler dh = c.GetComponentInParent<DataHandler>();
                if (dh == null) continue;
                ApplyHit(dh, tipPos, ZakuProfile.AxeDamage, 11f * k * 0.55f, 0.5f);
                any = true;
            }
            if (!any && _flightMode)
            {
                Vector3 low = tipPos - Vector3.up * (1.8f * k);
                Collider[] lowCols = Physics.OverlapSphere(low, ZakuProfile.AxeReach * k, ~0, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < lowCols.Length; i++)
                {
                    var c = lowCols[i];
                    if (c.transform.root == transform.root) continue;
                    DataHandler dh = c.GetComponentInParent<DataHandler>();
                    if (dh == null) continue;
                    ApplyHit(dh, low, ZakuProfile.AxeDamage, 11f * k * 0.55f, 0.5f);
                    any = true;
                }
            }
            if (any)
            {
                Shake(0.2f, 0.24f);
                // Dust goes at ground height under the tip.
                EmitDust(new Vector3(tipPos.x, _groundY + 0.1f * k, tipPos.z), 10f, 1.4f * k);
                CarHooks.SpawnVisualBlast(tipPos, 1.35f);
            }
            // The hit sound plays whether or not anything was struck.
            if (_audio != null) _audio.AxeHit();
        }

        /// <summary>
        /// Per-arm punch state: progress (−1 idle, 0..1 running), hook flag, whether the hit was
        /// dealt, and downward aim in degrees.
        /// </summary>
        [NonSerialized] private readonly float[] _punchT = { -1f, -1f };
        [NonSerialized] private readonly bool[] _punchHook = new bool[2];
        [NonSerialized] private readonly bool[] _punchHit = new bool[2];
        [NonSerialized] private readonly float[] _punchAimDip = new float[2];
        /// <summary>
        /// Stomp and kick progress, −1 when idle.
        /// </summary>
        private float _stompT = -1f;
        private float _kickT = -1f;

        /// <summary>
        /// AI engagement start (−1 before any), dive and break windows, next dive time and next
        /// roll show time.
        /// </summary>
        [NonSerialized] private float _aiEngageAt = -1f, _aiDiveUntil, _aiDiveNext, _aiBreakUntil, _aiShowAt = -9f;
        /// <summary>
        /// Time of the last forward press edge for the run double tap; −1 means none is pending.
        /// </summary>
        private float _lastWDownTime = -1f;

        private Quaternion _shakeRot = Quaternion.identity;

        /// <summary>
        /// Four jet nozzle anchors created in EnsureJets.
        /// </summary>
        [NonSerialized] private Transform[] _nozzle = new Transform[JetNozzleCount];

        /// <summary>
        /// The rig starts with the gun out.
        /// </summary>
        [NonSerialized] private bool _gunOn = true;
        /// <summary>
        /// Swap and axe progress, −1 when idle.
        /// </summary>
        [NonSerialized] private float _switchT = -1f;
        [NonSerialized] private float _axeT = -1f;
        /// <summary>
        /// World direction the gun aims, refreshed each frame in UpdateWeapon.
        /// </summary>
        [NonSerialized] private Vector3 _aimDir = Vector3.forward;

        [NonSerialized] private readonly List<Material> _eyeMats = new List<Material>();
        /// <summary>
        /// Time of the last hit on each target, for ApplyHit's 0.3 s gate.
        /// </summary>
        [NonSerialized] private readonly Dictionary<DataHandler, float> _hitCd = new Dictionary<DataHandler, float>();

        /// <summary>
        /// Each frame, in order: aim, gun arm raise, swap and cooldown timers, trigger input from
        /// the driver or the AI, then the axe timeline.
        /// </summary>
        private void UpdateWeapon(float dt)
        {
            if (Driving && Camera.main != null)
            {
                // Casts through the HUD sight. SightGuiY is measured from the top of the screen,
                // while ScreenPointToRay counts from the bottom, hence the flip.
                Ray ray = Camera.main.ScreenPointToRay(new Vector3(Screen.width * 0.5f, Screen.height - SightGuiY(), 0f));
                // Takes the nearest hit within 600 that is not part of this rig; with none, the
                // aim point is 250 along the ray.
                RaycastHit[] hits = Physics.RaycastAll(ray, 600f, ~0, QueryTriggerInteraction.Ignore);
                float best = float.MaxValue;
                Vector3 hitPt = ray.origin + ray.direction * 250f;
                for (int i = 0; i < hits.Length; i++)
                {
                    var h = hits[i];
                    if (h.collider == null || h.collider.transform.root == transform.root) continue;
                    if (h.distance < best) { best = h.distance; hitPt = h.point; }
                }
                Vector3 from = _muzzle != null ? _muzzle.position : _rb.position;
                Vector3 toAim = hitPt - from;
                _aimDir = toAim.sqrMagnitude > 0.01f ? toAim.normalized : fwdFlat();
            }
            else if (_lockTarget != null && !_lockTarget.Dead && _lockTarget.mainRig != null)
            {
                Vector3 from = _muzzle != null ? _muzzle.position : _rb.position;
                // A locked target without a driver is aimed at a lead point 1.2 times
                // ZakuProfile.K above its rig, at round speed.
                Vector3 toAim = LeadPoint(_lockTarget, from, 1.2f * ZakuProfile.K, ZakuProfile.GunSpeed) - from;
                _aimDir = toAim.sqrMagnitude > 0.01f ? toAim.normalized : fwdFlat();
            }
            else
            {
                _aimDir = fwdFlat();
            }

            // The arm raises while the driver holds the left button, or for the AI while the
            // target is between 4 times K and 161.5 away. It stays up 0.7 s after that. At 3.6 per
            // second the raise goes from 0 to 1 in about 0.28 s and reaches the 0.55 firing
            // threshold after about 0.15 s.
            bool wantRaised = false;
            if (_gunOn && _switchT < 0f)
            {
                if (Driving) wantRaised = Input.GetMouseButton(0);
                else if (AutoDriving && _aiTarget != null && _aiTarget.mainRig != null)
                {
                    float tdist = Vector3.Distance(_aiTarget.mainRig.position, _rb.position);
                    wantRaised = tdist < 161.5f && tdist > 4f * ZakuProfile.K;
                }
            }
            if (wantRaised) _gunRaiseHold = 0.7f;
            else _gunRaiseHold = Mathf.Max(0f, _gunRaiseHold - dt);
            float raiseTarget = (wantRaised || _gunRaiseHold > 0f) ? 1f : 0f;
            _gunRaise = Mathf.MoveTowards(_gunRaise, raiseTarget, dt * 3.6f);

            // Swap timeline: progress grows by dt over WeaponSwitchTime. At 0.5 the weapon flips
            // and the models swap; at 1 the swap ends.
            if (_switchT >= 0f) { _switchT += dt / ZakuProfile.WeaponSwitchTime; if (!_switchSwapped && _switchT >= 0.5f) { _switchSwapped = true; _gunOn = !_gunOn; ApplyWeaponVisuals(); } if (_switchT >= 1f) _switchT = -1f; }
            if (_gunCd > 0f) _gunCd -= dt;
            if (_hitMarkerT > 0f) _hitMarkerT -= dt;
            if (_axeCd > 0f) _axeCd -= dt;
            _recoil = Mathf.MoveTowards(_recoil, 0f, ZakuProfile.GunRecoilDamp * dt);

            // Driver input: the 2 key swaps. When neither a swap nor a chop runs, holding the left
            // button fires the gun, or a press starts a chop with the axe.
            if (Driving)
            {
                if (Input.GetKeyDown(KeyCode.Alpha2) || Input.GetKeyDown(KeyCode.Keypad2)) StartWeaponSwitch();
                if (_switchT < 0f && _axeT < 0f)
                {
                    if (_gunOn) { if (Input.GetMouseButton(0)) TryFireGun(); }
                    else if (Input.GetMouseButtonDown(0)) StartAxe();
                }
            }
            else if (AutoDriving)
            {
                // The AI fires when the target is between 4 times K and 171 away and the aim is
                // within 45° of the flat facing. With the axe it chops inside 6 times K. A missing
                // target counts as 999 away.
                var tgt = _aiTarget;
                float d = (tgt != null && tgt.mainRig != null) ? Vector3.Distance(tgt.mainRig.position, _rb.position) : 999f;
                if (_switchT < 0f && _axeT < 0f)
                {
                    if (_gunOn)
                    {
                        Vector3 flat = new Vector3(_aimDir.x, 0f, _aimDir.z);
                        float ang = flat.sqrMagnitude > 1e-4f ? Vector3.Angle(fwdFlat(), flat) : 0f;
                        if (d < 171f && d > 4f * ZakuProfile.K && ang < 45f) TryFireGun();
                    }
                    else if (d < 6f * ZakuProfile.K) StartAxe();
                }
            }

            // Axe timeline: AxeImpact runs once at the halfway point and the swing ends at 1.
            if (_axeT >= 0f)
            {
                _axeT += dt / ZakuProfile.AxeSwingTime;
                if (!_axeHit && _axeT >= 0.5f) { _axeHit = true; AxeImpact(); }
                if (_axeT >= 1f) _axeT = -1f;
            }
        }

        /// <summary>
        /// Linear lead: the aim point moves ahead by the target's velocity times the flight time.
        /// Flight time is distance over speed (speed at least 1), capped at 1.2 s. At 100 away with
        /// speed 200 the lead time is 0.5 s, so a target moving 10 per second is led by 5. Without
        /// a rigidbody no lead is added.
        /// </summary>
        private static Vector3 LeadPoint(DataHandler target, Vector3 from, float upOffset, float speed)
        {
            Vector3 pos = target.mainRig.position + Vector3.up * upOffset;
            Rigidbody rb = target.mainRig.GetComponent<Rigidbody>();
            if (rb == null) rb = target.mainRig.GetComponentInParent<Rigidbody>();
            if (rb == null) return pos;
            float t = Mathf.Clamp((pos - from).magnitude / Mathf.Max(1f, speed), 0f, 1.2f);
            return pos + rb.velocity * t;
        }

        /// <summary>
        /// World-space spark system, driven only through Emit since emission is off. Particles
        /// shrink to nothing and fade from pale yellow through orange to dark red, drawn
        /// additively. It is built once and reused.
        /// </summary>
        private void EnsureBooms()
        {
            if (_booms != null) return;
            GameObject go = new GameObject("HZD_ZBooms");
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main; main.loop = false; main.playOnAwake = false; main.simulationSpace = ParticleSystemSimulationSpace.World; main.maxParticles = 1200;
            main.startSpeed = 0f;
            main.duration = 4f;
            var emission = ps.emission; emission.enabled = false;
            var sz = ps.sizeOverLifetime; sz.enabled = true;
            AnimationCurve acs = new AnimationCurve();
            acs.AddKey(0f, 1f); acs.AddKey(0.6f, 0.7f); acs.AddKey(1f, 0f);
            sz.size = new ParticleSystem.MinMaxCurve(1f, acs);
            var col = ps.colorOverLifetime; col.enabled = true;
            Gradient cg = new Gradient();
            cg.SetKeys(new GradientColorKey[]
            {
                new GradientColorKey(new Color(1f, 0.92f, 0.55f), 0f),
                new GradientColorKey(new Color(1f, 0.45f, 0.1f), 0.45f),
                new GradientColorKey(new Color(0.3f, 0.08f, 0.02f), 1f)
            }, new GradientAlphaKey[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
            col.color = cg;
            var r = ps.GetComponent<ParticleSystemRenderer>();
            _boomMat = BuildParticleMaterial(true, _softDot != null ? _softDot : MakeSoftDot());
            r.material = _boomMat;
            r.renderMode = ParticleSystemRenderMode.Billboard;
            _booms = ps;
        }

        /// <summary>
        /// 64×64 white sprite whose alpha falls from 1 at the centre to 0 at the edge on a
        /// smoothstep curve.
        /// </summary>
        private static Texture2D MakeSoftDot()
        {
            int n = 64;
            Texture2D t = new Texture2D(n, n, TextureFormat.RGBA32, false);
            float c = (n - 1) * 0.5f;
            for (int y = 0; y < n; y++) for (int x = 0; x < n; x++)
                {
                    float r = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c)) / c;
                    float a = Mathf.Clamp01(1f - r); a = a * a * (3f - 2f * a);
                    t.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            t.Apply();
            return t;
        }

        /// <summary>
        /// One hit box under parent on the given layer; its ZakuHitRelay points back at this rig.
        /// </summary>
        private BoxCollider MakeBox(Transform parent, int layer, Vector3 center, Vector3 size)
        {
            var go = new GameObject("HZD_ZBox"); go.transform.SetParent(parent, false);
            go.transform.localPosition = center; go.layer = layer;
            var box = go.AddComponent<BoxCollider>(); box.size = size;
            go.AddComponent<ZakuHitRelay>().Rig = this;
            return box;
        }

        /// <summary>
        /// Nine fixed boxes under _root on the rig's layer: torso, pelvis, head, two legs, two feet
        /// and two arms. They follow the body's position and heading but not the animated limbs.
        /// </summary>
        private void BuildShell(int layer)
        {
            float k = ZakuProfile.K;
            var list = new List<BoxCollider>();
            // torso, pelvis, head
            list.Add(MakeBox(_root, layer, new Vector3(0f, 4.55f, 0f) * k, new Vector3(2.05f, 2.30f, 1.25f) * k));
            list.Add(MakeBox(_root, layer, new Vector3(0f, 2.95f, 0f) * k, new Vector3(1.70f, 1.25f, 1.15f) * k));
            list.Add(MakeBox(_root, layer, new Vector3(0f, 6.25f, 0.06f) * k, new Vector3(0.95f, 0.95f, 0.95f) * k));
            // legs
            list.Add(MakeBox(_root, layer, new Vector3(-0.55f, 1.55f, 0f) * k, new Vector3(0.75f, 2.40f, 0.95f) * k));
            list.Add(MakeBox(_root, layer, new Vector3(0.55f, 1.55f, 0f) * k, new Vector3(0.75f, 2.40f, 0.95f) * k));
            list.Add(MakeBox(_root, layer, new Vector3(-0.92f, 0.16f, 0.28f) * k, new Vector3(1.00f, 0.32f, 1.55f) * k));
            list.Add(MakeBox(_root, layer, new Vector3(0.92f, 0.16f, 0.28f) * k, new Vector3(1.00f, 0.32f, 1.55f) * k));
            // arms
            list.Add(MakeBox(_root, layer, new Vector3(-1.45f, 4.55f, 0f) * k, new Vector3(1.05f, 0.7f, 1f) * k));
            list.Add(MakeBox(_root, layer, new Vector3(1.45f, 4.55f, 0f) * k, new Vector3(1.05f, 0.7f, 1f) * k));
            _shell = list.ToArray();
        }

        /// <summary>
        /// Hands control to a player. It is ignored before conversion, after death, or while
        /// already driven. Pending AI requests are dropped so they do not fire under the player.
        /// When boarding in flight, the camera yaw is snapped now and again 0.4 s later through
        /// _camSnapAt.
        /// </summary>
        public void BeginDrive(Unit driver)
        {
            if (!Converted || _dead || Driving) return;
            _aiReqPunchL = _aiReqPunchR = _aiReqKick = _aiReqStomp = _aiReqFlight = false;
            Driving = true;
            Driver = driver;

            if (_possCam != null) _possCam.thirdPersonOffset = new Vector3(0.9f, 6.4f, -12.6f) * ZakuProfile.K;

            // Zeroes the private MouseLook field when reflection found it.
            if (_ml != null && MlPitchField != null) MlPitchField.SetValue(_ml, 0f);
            if (_flightMode && CarManager.Instance != null)
            {
                CarManager.Instance.ForceCameraYaw(_yaw);
                _camSnapAt = Time.unscaledTime + 0.4f;
            }

            if (driver != null)
            {
                // A null driver still gets Driving set, just without seating.
                SeatDriver(driver);
            }
            if (_audio != null) _audio.Begin();
            _rb.WakeUp();
            CarLog.Log("[Zaku] drive begin");
        }

        /// <summary>
        /// Gives control back and does nothing when neither driving nor holding a driver. It stops
        /// and undoes camera shake and leaves flight without the landing sequence. It also cancels
        /// any roll, unseats the driver, calls MechCockpit.Track with driving off and the home
        /// pose, and stops driving audio.
        /// </summary>
        public void EndDrive()
        {
            if (!Driving && Driver == null) return;
            _shakeDur = 0f; _shakeMag = 0f; RevertShake();
            _flightMode = false; _flightExit = false;
            _spinT = -1f; _spinAngle = 0f; _spinLean01 = 0f; _flightVel = Vector3.zero;
            if (Driver != null) UnseatDriver();
            Driving = false; Driver = null;
            MechCockpit.Track(_possCam, _pelvis, _neckOff, false, false, ref _cockpitOn, _possHomePos, _possHomeRot, null, _cockpitGo);
            if (_audio != null) _audio.End();
            CarLog.Log("[Zaku] drive end");
        }

        /// <summary>
        /// Roots handed to MechCockpit.Track, built once: only the pelvis, which also parents the
        /// head and backpack.
        /// </summary>
        private Transform[] CockpitHideRoots()
        {
            if (_cockpitHide == null) _cockpitHide = new Transform[] { _pelvis };
            return _cockpitHide;
        }

        /// <summary>
        /// Records the driver's local pose, rigidbody kinematic flags, colliders and renderers. It
        /// then freezes the driver's bodies and switches off its colliders and renderers. Finally
        /// it parents the driver to the seat at zero offset and unit scale.
        /// </summary>
        private void SeatDriver(Unit d)
        {
            Transform t = d.transform;
            var rbs = d.GetComponentsInChildren<Rigidbody>(true);
            _saved = new SavedDriver
            {
                Root = t,
                LocalPos = t.localPosition,
                LocalRot = t.localRotation,
                LocalScale = t.localScale,
                Rbs = rbs,
                Colliders = d.GetComponentsInChildren<Collider>(true),
                Renderers = d.GetComponentsInChildren<Renderer>(true),
                WasKinematic = new bool[rbs.Length]
            };
            for (int i = 0; i < rbs.Length; i++)
            {
                _saved.WasKinematic[i] = rbs[i].isKinematic;
                rbs[i].isKinematic = true;
                rbs[i].velocity = Vector3.zero; rbs[i].angularVelocity = Vector3.zero;
            }
            for (int i = 0; i < _saved.Colliders.Length; i++) if (_saved.Colliders[i] != null) _saved.Colliders[i].enabled = false;
            for (int i = 0; i < _saved.Renderers.Length; i++) if (_saved.Renderers[i] != null) _saved.Renderers[i].enabled = false;
            t.SetParent(_seat, false);
            t.localPosition = Vector3.zero;
            t.localRotation = Quaternion.identity;
            t.localScale = Vector3.one;
        }

        /// <summary>
        /// Reverses SeatDriver, and does nothing when no driver was saved. The driver is detached
        /// keeping its world pose, then set 2.2 times K to the mech's right. It is dropped onto
        /// ground if any lies within 8 times K below a point 2 above, and turned to the mech's
        /// heading. Its kinematic flags, colliders and renderers come back with zero velocity.
        /// </summary>
        private void UnseatDriver()
        {
            SavedDriver s = _saved;
            if (s.Root == null) return;
            s.Root.SetParent(null, true);
            Vector3 side = _root.TransformDirection(Vector3.right) * (2.2f * ZakuProfile.K);
            Vector3 eject = _rb.position + side;
            GroundInfo g;
            if (TryGroundFrom(eject + Vector3.up * 2f, 8f * ZakuProfile.K, out g))
                eject = new Vector3(eject.x, g.Point.y, eject.z);
            s.Root.position = eject;
            s.Root.rotation = Quaternion.Euler(0f, _yaw, 0f);
            s.Root.localScale = s.LocalScale;
            for (int i = 0; i < s.Rbs.Length; i++)
            {
                if (s.Rbs[i] == null) continue;
                s.Rbs[i].isKinematic = s.WasKinematic[i];
                // The rigidbody pose is copied from the moved transform so physics starts where
                // the transform now is.
                s.Rbs[i].position = s.Rbs[i].transform.position;
                s.Rbs[i].rotation = s.Rbs[i].transform.rotation;
                s.Rbs[i].velocity = Vector3.zero; s.Rbs[i].angularVelocity = Vector3.zero;
            }
            for (int i = 0; i < s.Colliders.Length; i++) if (s.Colliders[i] != null) s.Colliders[i].enabled = true;
            for (int i = 0; i < s.Renderers.Length; i++) if (s.Renderers[i] != null) s.Renderers[i].enabled = true;
            _saved = default(SavedDriver);
        }

        /// <summary>
        /// Nearest living enemy within 260, or null; Update calls this every 0.2 s while driven.
        /// </summary>
        private void ScanLockTarget()
        {
            _lockTarget = null;
            var cols = Physics.OverlapSphere(_rb.position, 260f, ~0, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            for (int i = 0; i < cols.Length; i++)
            {
                var dh = cols[i].GetComponentInParent<DataHandler>();
                if (dh == null || dh == Data || dh.Dead || dh.mainRig == null || dh.team == Data.team) continue;
                float d = (dh.mainRig.position - _rb.position).sqrMagnitude;
                if (d < best) { best = d; _lockTarget = dh; }
            }
        }

        /// <summary>
        /// Sight height in GUI coordinates, which count down from the top. First person uses the
        /// screen centre. Otherwise it sits 5.5% of the screen above the head's projected point,
        /// clamped to 12%..78%, or at 68% if the head is behind the camera. On a 1000-pixel screen
        /// with the head at 700 from the bottom, the result is 300 − 55 = 245.
        /// </summary>
        private float SightGuiY()
        {
            if (CarManager.FirstPersonView) return Screen.height * 0.5f;
            Camera cam = Camera.main;
            if (cam != null && _head != null)
            {
                Vector3 s = cam.WorldToScreenPoint(_head.position);
                if (s.z > 0f)
                {
                    float headGuiY = Screen.height - s.y;
                    float guiY = headGuiY - Screen.height * 0.055f;
                    return Mathf.Clamp(guiY, Screen.height * 0.12f, Screen.height * 0.78f);
                }
            }
            return Screen.height * 0.68f;
        }

        /// <summary>
        /// Fills a MechHudState from the current state and draws it, only while driven.
        /// </summary>
        private void OnGUI()
        {
            if (!Driving) return;
            // Altitude above the last probed ground, never negative.
            float alt = Mathf.Max(0f, _rb.position.y - _groundY);
            // Mode names in priority order: flight or landing, then airborne, then run (toggle on
            // and forward held), else walk.
            string mode = _flightMode ? (_flightExit ? "LANDING" : "FLIGHT")
                : (!_grounded ? "AIR" : (_runToggle && _throttle > 0.5f ? "RUN" : "WALK"));

            var s = new MechHudState();
            s.Accent = new Color(0.35f, 1f, 0.65f, 0.88f);
            s.Dim = new Color(0.35f, 1f, 0.65f, 0.32f);
            s.Warn = new Color(0.72f, 1f, 0.86f, 1f);
            s.Title = "MS-06FZ  ZAKU II FZ";
            // Multiplying by 3.6 turns units per second into the per-hour figure the HUD shows.
            s.SpeedKmh = Mathf.Abs(_speed) * 3.6f;
            s.Lines = new string[] { "ALT  " + alt.ToString("F0") + " m", "MODE " + mode,
                "EYES " + (_lightsOn ? "ON" : "OFF") + "  [Q]",
                (_switchT >= 0f ? "SWAPPING WEAPON" : (_gunOn ? "MG  MACHINE GUN" : "AX  BATTLE AXE")) + "  [2]" };
            s.Hints = new string[] { _flightMode ? "[T] LAND   [SPC] BURN/SPIN   [CTRL] DIVE   [2] WEAPON" : "[T] FLIGHT   [Z] STOMP   [LMB] FIRE / CHOP   [2] WEAPON",
                _headAim > 0.5f ? "HEAD DOWN " + _headAim.ToString("F0") + "°  [N]/[M]" : (_headAim < -0.5f ? "HEAD UP " + (-_headAim).ToString("F0") + "°  [N]/[M]" : "HEAD LEVEL  [N]/[M]") };

            s.WeaponName = _gunOn ? "MACHINE GUN" : "BATTLE AXE";
            s.WeaponStatus = _switchT >= 0f ? "SWAPPING" : (_gunOn ? (_gunCd > 0f ? "CYCLING" : "READY") : (_axeT >= 0f ? "CHOP" : "READY"));
            s.WeaponHint = "2 SWAP   LMB " + (_gunOn ? "FIRE" : "CHOP");
            // Bar value: what remains of a swap, the gun's cooldown progress, or −1 with the axe
            // out.
            s.Bar01 = _switchT >= 0f ? (1f - _switchT) : (_gunOn ? (1f - Mathf.Clamp01(_gunCd / ZakuProfile.GunCadence)) : -1f);
            s.BarHot = _switchT < 0f;
            s.Boost01 = Boost01;
            s.Lock = _lockTarget;
            s.SightY = SightGuiY();
            s.SightWarn = _flightMode;
            s.HitMarker = _hitMarkerT;
            MechHud.Draw(s);
        }

        /// <summary>
        /// Casts straight down, ignoring the rig's own colliders. It returns the nearest hit on a
        /// collider without a rigidbody, and only when there is none, the nearest hit on one with a
        /// rigidbody. A rigidbody box 1 below, resting on terrain 3 below, yields the terrain.
        /// Returns false when nothing is hit.
        /// </summary>
        private bool TryGroundFrom(Vector3 origin, float dist, out GroundInfo info)
        {
            info = default(GroundInfo);
            var hits = Physics.RaycastAll(origin, Vector3.down, dist, ~0, QueryTriggerInteraction.Ignore);
            float bestTerrain = float.MaxValue, bestProp = float.MaxValue;
            GroundInfo terr = default(GroundInfo), prop = default(GroundInfo);
            bool hasTerr = false, hasProp = false;
            for (int i = 0; i < hits.Length; i++)
            {
                var h = hits[i];
                if (h.collider.transform.root == transform.root) continue;
                GroundInfo g = new GroundInfo { Point = h.point, Normal = h.normal };
                if (h.collider.attachedRigidbody == null)
                {
                    if (h.distance < bestTerrain) { bestTerrain = h.distance; terr = g; hasTerr = true; }
                }
                else if (h.distance < bestProp)
                {
                    bestProp = h.distance; prop = g; hasProp = true;
                }
            }
            if (hasTerr) { info = terr; return true; }
            if (hasProp) { info = prop; return true; }
            return false;
        }

        /// <summary>
        /// Like TryGroundFrom, but only colliders without a rigidbody count, so a moving body is
        /// never taken for the floor.
        /// </summary>
        private bool TryDeckFrom(Vector3 origin, float dist, out GroundInfo info)
        {
            info = default(GroundInfo);
            var hits = Physics.RaycastAll(origin, Vector3.down, dist, ~0, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            bool has = false;
            for (int i = 0; i < hits.Length; i++)
            {
                var h = hits[i];
                if (h.collider.transform.root == transform.root) continue;
                if (h.collider.attachedRigidbody != null) continue;
                if (h.distance < best) { best = h.distance; info = new GroundInfo { Point = h.point, Normal = h.normal }; has = true; }
            }
            return has;
        }

        /// <summary>
        /// Per-frame driver. Dead rigs only run the corpse fall, and a unit that died without
        /// OnDied having run gets it now. Outside the battle state the rig holds a placement pose
        /// on unscaled time. The first battle frame arms it and snaps it to ground. After that,
        /// each frame pushes ground data to navigation, reads the head keys, simulates, places the
        /// cockpit camera and keeps the lock target fresh.
        /// </summary>
        private void Update()
        {
            if (!Converted) return;
            if (_dead) { CorpseStep(Mathf.Min(Time.deltaTime, 0.05f)); return; }
            if (Data != null && Data.Dead) { OnDied(); CorpseStep(Mathf.Min(Time.deltaTime, 0.05f)); return; }
            // The state manager is looked up until found; a throwing lookup just tries again next
            // frame.
            if (_gsm == null) { try { _gsm = ServiceLocator.GetService<GameStateManager>(); } catch { } }
            if (_gsm == null || _gsm.GameState != GameState.BattleState) { PlacementPose(Time.unscaledDeltaTime); return; }
            if (!_battleArmed)
            {
                _battleArmed = true;
                foreach (var s in GetComponentsInChildren<SpawnFreezeBody>(true)) Destroy(s);
                _rb.isKinematic = true;
                GroundInfo g0;
                // Same probe as Convert: from 2 times K above, up to 8 times K down.
                if (TryGroundFrom(_rb.position + Vector3.up * (2f * ZakuProfile.K), 8f * ZakuProfile.K, out g0)) { _groundY = g0.Point.y; _rb.position = new Vector3(_rb.position.x, g0.Point.y, _rb.position.z); }
                ResetFeet();
                CarLog.Log("[Zaku] armed for battle at " + _rb.position);
            }
            CarHooks.PushNavGround(Data, _rb.position, _groundY, Vector3.up);
            // Frame time is capped at 0.05 s, so one long frame moves and animates the rig by at
            // most that much. A zero step, as when paused, skips the frame.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            if (dt <= 1e-5f) return;

            if (Driving && Input.GetKeyDown(KeyCode.Q)) ApplyLights(!_lightsOn);
            if (Driving)
            {
                // N tilts the head down at HeadPitchRate and M tilts it up. With neither held it
                // eases back to level at HeadPitchReturn; without a driver it stays level.
                float hd = (Input.GetKey(KeyCode.N) ? 1f : 0f) - (Input.GetKey(KeyCode.M) ? 1f : 0f);
                if (hd > 0f) _headAim = Mathf.Min(ZakuProfile.HeadPitchDown, _headAim + ZakuProfile.HeadPitchRate * dt);
                else if (hd < 0f) _headAim = Mathf.Max(-ZakuProfile.HeadPitchUp, _headAim - ZakuProfile.HeadPitchRate * dt);
                else _headAim = Mathf.MoveTowards(_headAim, 0f, ZakuProfile.HeadPitchReturn * dt);
            }
            else _headAim = 0f;
            Simulate(dt);
            // Camera tracking runs after Simulate, so it reads the new pelvis pose.
            MechCockpit.Track(_possCam, _pelvis, _neckOff, Driving, CarManager.FirstPersonView, ref _cockpitOn, _possHomePos, _possHomeRot, CockpitHideRoots(), _cockpitGo);
            if (Driving)
            {
                // The driver's lock is rescanned every 0.2 s; the AI shows its own target as the
                // lock.
                _lockScanT -= dt;
                if (_lockScanT <= 0f) { _lockScanT = 0.2f; ScanLockTarget(); }
            }
            else _lockTarget = AutoDriving ? _aiTarget : null;
        }

        /// <summary>
        /// WASD or the arrow keys for each direction.
        /// </summary>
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
        /// Fills throttle, steer and space the way a player would, in steps that can each end the
        /// frame early. It rescans every 0.4 s, dodges after a hit, idles without a target, then
        /// enters the airborne phase after 6 s against mechs (9 s otherwise). It then requests
        /// flight changes, steers, backs out when stuck, picks throttle and altitude, chooses a
        /// weapon and queues attacks.
        /// </summary>
        private void AiControls(ref float throttle, ref float steer, ref bool space)
        {
            float now = Time.time;
            // Random per-rig phase for weaves, altitude waves and dive timing, drawn on the first
            // call.
            if (_aiWaveSeed == 0f) _aiWaveSeed = UnityEngine.Random.Range(0f, 6.28f);
            // Starts audio if it is disabled, since BeginDrive, which starts it for a driver, is
            // not called on this path.
            if (_audio != null && !_audio.enabled) _audio.Begin();

            if (now >= _aiScanAt) { _aiScanAt = now + 0.4f; ScanAiTarget(); }

            // A hit within the last 0.4 s, with the 2.6 s dodge cooldown over, starts a 0.9 s
            // dodge that jumps for its first 0.25 s. The side is perpendicular to the line from
            // the target. If that side lies within 4° of straight ahead, a coin flip picks
            // instead. The hit stamp is cleared, so one hit gives one dodge.
            if (now >= _aiDodgeReady && now - _aiHitAt < 0.4f)
            {
                _aiHitAt = -99f;
                _aiDodgeUntil = now + 0.9f;
                _aiDodgeReady = now + 2.6f;
                _aiDodgeSpace = now + 0.25f;
                Vector3 pt = _aiTarget != null && _aiTarget.mainRig != null ? _aiTarget.mainRig.position : _rb.position + fwdFlat();
                Vector3 inc = _rb.position - pt; inc.y = 0f;
                if (inc.sqrMagnitude < 1f) inc = -fwdFlat();
                Vector3 right = Vector3.Cross(Vector3.up, inc.normalized);
                float rel = Vector3.SignedAngle(fwdFlat(), right, Vector3.up);
                _aiDodgeSide = Mathf.Abs(rel) < 4f
                    ? (UnityEngine.Random.value < 0.5f ? -1f : 1f)
                    : Mathf.Sign(rel);
            }
            // While dodging, the AI runs flat out and holds the dodge steer.
            if (now < _aiDodgeUntil)
            {
                _runToggle = true;
                throttle = 1f;
                steer = _aiDodgeSide;
                space = now < _aiDodgeSpace;
                return;
            }

            var target = _aiTarget;
            // Losing the target resets engagement, so the next target starts on the ground phase.
            // Inputs stay zero this frame.
            if (target == null || target.Dead || target.mainRig == null)
            {
                _aiTarget = null; _aiEngageAt = -1f; _aiAirPhase = false; return;
            }
            if (_aiEngageAt < 0f) _aiEngageAt = now;
            // Once set, the airborne phase lasts until the target is lost.
            if (!_aiAirPhase && now - _aiEngageAt > (IsMech(target) ? 6f : 9f)) _aiAirPhase = true;

            Vector3 to = target.mainRig.position - _rb.position;
            float dist = to.magnitude;
            Vector3 flat = new Vector3(to.x, 0f, to.z);
            Vector3 fwd = Quaternion.Euler(0f, _yaw, 0f) * Vector3.forward;
            float ang = flat.sqrMagnitude > 1e-4f ? Vector3.SignedAngle(fwd, flat, Vector3.up) : 0f;
            float angAbs = Mathf.Abs(ang);
            float k = ZakuProfile.K;

            // Flight requests, each followed by 4 or 5 s without another. In the airborne phase
            // the AI takes off if neither flying nor landing. On the ground phase it takes off
            // when the target is 9 times K above or over 75 away. Flying outside the airborne
            // phase, it starts landing once the target is under 26 away, less than 4 times K
            // above, and static ground is within reach below.
            if (now >= _aiFlightAt)
            {
                if (_aiAirPhase)
                {
                    if (!_flightMode && !_flightExit) { _aiReqFlight = true; _aiFlightAt = now + 4f; }
                }
                else if (!_flightMode)
                {
                    if (to.y > 9f * k || dist > 75f) { _aiReqFlight = true; _aiFlightAt = now + 4f; }
                }
                else if (!_flightExit && dist < 26f && to.y < 4f * k && DeckUnderMe()) { _aiReqFlight = true; _aiFlightAt = now + 5f; }
            }

            // 5° dead zone, full steer at 20°: a target 10° to the right gives 0.5.
            steer = angAbs < 5f ? 0f : Mathf.Clamp(ang / 20f, -1f, 1f);

            // Every 0.6 s the AI checks for being stuck: the distance changed by under 1 and speed
            // is below 1.5 while the target is 6 times K to 30 away. If so it reverses for 1.3 s,
            // steering against the target's side.
            if (now >= _aiStuckAt)
            {
                _aiStuckAt = now + 0.6f;
                if (Mathf.Abs(dist - _aiLastDist) < 1f && Mathf.Abs(_speed) < 1.5f && dist > 6f * k && dist < 30f) _aiReverseUntil = now + 1.3f;
                _aiLastDist = dist;
            }
            if (now < _aiReverseUntil) { throttle = -1f; steer = -Mathf.Sign(ang); return; }

            // Melee reach when flying in the airborne phase: within 3.6 times K horizontally, 9
            // times K vertically and 55°. Otherwise: within 2.7 times K and 45°.
            bool inReach = _aiAirPhase && _flightMode
                ? (new Vector3(to.x, 0f, to.z).magnitude < 3.6f * k && Mathf.Abs(to.y) < 9f * k && angAbs < 55f)
                : (dist < 2.7f * k && angAbs < 45f);

            bool farLeg = dist > 30f * k;
            bool midLeg = dist > 22f * k;
            // A break only counts when no dive is running.
            bool brkDip = _aiAirPhase && now < _aiDiveUntil;
            bool brkBreak = !brkDip && (_aiAirPhase && now < _aiBreakUntil);

            // Starts a dive cycle when flying in the airborne phase more than 16 times K away. It
            // dives for 4 s and breaks until 5.5 s. The next cycle comes 12 s later plus up to
            // about 31 s more from the seed.
            if (!brkDip && !brkBreak && _aiAirPhase && _flightMode && dist > 16f * k && now > _aiDiveNext && now > _aiBreakUntil)
            {
                _aiDiveUntil = now + 4.0f;
                _aiBreakUntil = now + 5.5f;
                _aiDiveNext = now + 12f + _aiWaveSeed * 5f;
                brkDip = true;
            }

            if (_flightMode)
            {
                _runToggle = true;
                if (_aiAirPhase)
                {
                    // Close in and off the dive, a slow sine adds up to 12° of weave to the steer.
                    // The weave fades out as the target moves 34° off the nose.
                    bool dense = farLeg || midLeg || brkDip || brkBreak;
                    float legW = dense ? 0f
                        : Mathf.Sin(now * 0.85f + _aiWaveSeed * 6.283f) * 12f * (1f - Mathf.Clamp01(angAbs / 34f));
                    steer = Mathf.Clamp((ang + legW) / 18f, -1f, 1f);
                    // During a break the AI turns hard away from the target's side.
                    if (brkBreak) steer = ang >= 0f ? -1f : 1f;
                    // Throttle is 1 while diving and 0.7 while breaking. Otherwise it is near zero
                    // when the target is over 30° off (or over 12° at mid range), full beyond 4
                    // times K, and half inside that.
                    throttle = brkDip || brkBreak ? (brkBreak ? 0.7f : 1f)
                        : (angAbs > 30f ? 0.06f : (midLeg && angAbs > 12f ? 0.15f : (dist > 4f * k ? 1f : 0.5f)));
                    // Altitude plan: a 20 s wave rises smoothly from 10 to 26 times K above ground
                    // over 70% of the cycle and falls back over the rest. A high target raises the
                    // top to just above it, under the ceiling. As distance drops from 26 to 14
                    // times K the plan blends to the target's height, clamped between 2.6 times K
                    // and the top. At 20 times K the blend is 0.5. During a dive, or when far and
                    // not breaking, the plan follows the target's height entirely.
                    float ceil = _groundY + 10f * k;
                    float dive = _groundY + 26f * k;
                    float tgtY = target.mainRig.position.y;
                    float maxAlt = _groundY + ZakuProfile.FlightMaxAlt - 0.5f * k;
                    bool highTarget = tgtY > _groundY + 27f * k;
                    if (highTarget) dive = Mathf.Min(tgtY + 1.2f * k, maxAlt);
                    float phase = Mathf.Repeat(now * 0.05f + _aiWaveSeed, 1f);
                    float tri = phase < 0.7f ? Mathf.SmoothStep(0f, 1f, phase / 0.7f) : Mathf.SmoothStep(0f, 1f, (1f - phase) / 0.3f);
                    float wantY = ceil + tri * (dive - ceil);
                    float chaseW = brkDip || (farLeg && !brkBreak) ? 0f
                        : Mathf.Clamp01((dist - 14f * k) / (12f * k));
                    float land = _groundY + 2.6f * k;
                    wantY = Mathf.Lerp(Mathf.Clamp(tgtY, land, dive), wantY, chaseW);
                    if (highTarget) wantY = Mathf.Max(wantY, Mathf.Min(tgtY, maxAlt));
                    // The hover target moves 16 per second for a high target, 24 when mostly
                    // following the target's height, else 10.
                    _hoverY = Mathf.MoveTowards(_hoverY, wantY, (highTarget ? 16f : chaseW < 0.55f ? 24f : 10f) * Time.deltaTime);
                    // Near the target with at least 22 boost, space is pulsed for 0.1 s every 3.4
                    // to 6.2 s. FlightStep turns that press edge into a barrel roll.
                    if (now >= _aiShowAt && dist < 16f * k && _boost >= 22f)
                    {
                        _aiShowAt = now + UnityEngine.Random.Range(3.4f, 6.2f);
                        _aiSpacePulse = now + 0.1f;
                    }
                    space = now < _aiSpacePulse;
                }
                else
                {
                    // Flying outside the airborne phase: throttle only when within 40° and beyond
                    // 9 times K. Unless landing, altitude tracks the target's height plus 1 times
                    // K, kept 9 to 18 times K above ground unless the target is higher.
                    throttle = angAbs > 40f ? 0f : (dist > 9f * k ? 1f : 0f);
                    if (!_flightExit)
                    {
                        float land = _groundY + 9f * k;
                        float ceil = _groundY + 18f * k;
                        float tgtY = target.mainRig.position.y;
                        if (tgtY > ceil) ceil = Mathf.Min(tgtY + 1.2f * k, _groundY + ZakuProfile.FlightMaxAlt - 0.5f * k);
                        _hoverY = Mathf.MoveTowards(_hoverY, Mathf.Clamp(tgtY + 1f * k, land, ceil), (tgtY > ceil - 1f * k ? 12f : 8f) * Time.deltaTime);
                        space = false;
                    }
                }
            }
            else
            {
                // On the ground the AI runs toward the target when within 32° and beyond 2.2 times
                // K.
                _runToggle = true;
                if (angAbs > 32f) throttle = 0f;
                else throttle = dist > 2.2f * k ? 1f : 0f;
            }

            // Weapon choice every 0.4 s. The axe is wanted when diving, or when close, never
            // during a break. Closeness is 5 times K to switch from the gun and 7.5 times K to
            // keep the axe, so the choice does not flip back and forth at one distance. A started
            // swap blocks the next choice until the swap has finished plus 0.5 s.
            if (now >= _aiWeaponAt && _switchT < 0f)
            {
                bool wantAxe = brkDip || (!brkBreak && (_gunOn ? dist < 5f * k : dist < 7.5f * k));
                if (wantAxe != !_gunOn) { StartWeaponSwitch(); _aiWeaponAt = now + ZakuProfile.WeaponSwitchTime + 0.5f; }
                else _aiWeaponAt = now + 0.4f;
            }

            // Attacks at most every 0.5 s on a four-step counter. Flying with the axe, it chops.
            // On the ground, step 3 stomps and step 2 kicks when ready, step 0 punches left, and
            // anything else punches right. Starting from 0 the order is right punch, kick, stomp,
            // left punch.
            if (inReach && now >= _aiAttackAt)
            {
                _aiAttackAt = now + 0.5f;
                bool gr = _grounded && !_flightMode;
                _aiSwing = (_aiSwing + 1) % 4;
                if (_flightMode && !_gunOn) { StartAxe(); return; }
                if (gr && _aiSwing == 3 && _stompCd <= 0f && _kickT < 0f) { _aiReqStomp = true; return; }
                if (gr && _aiSwing == 2 && _kickCd <= 0f && _stompT < 0f) { _aiReqKick = true; return; }
                if (_aiSwing == 0) { _aiReqPunchL = true; return; }
                _aiReqPunchR = true;
            }
        }

        /// <summary>
        /// One battle frame. It reads input or the AI, updates the run toggle and speed, turns,
        /// handles flight toggles and probes the ground. It integrates height by flight or by
        /// walking physics, then runs weapon and melee timers. It moves with a collision clamp and
        /// writes the transform and forward objects. Finally it poses, emits effects, syncs the
        /// camera and checks ramming.
        /// </summary>
        private void Simulate(float dt)
        {
            float throttle = 0f, steer = 0f;
            // Space is read only from a driver; the AI path replaces it.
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
            else
            {
                _aiReqPunchL = _aiReqPunchR = _aiReqKick = _aiReqStomp = _aiReqFlight = false;
            }
            _throttle = throttle;
            // W double-tap (on key-down edge): switch between RUN and WALK
            {
                bool wDown = throttle > 0.5f;
                if (wDown && !_prevWDown)
                {
                    // Two press edges within 0.38 s flip the toggle. The stamp then resets, so a
                    // third tap starts a new pair. Backing up turns running off.
                    if (Time.time - _lastWDownTime < 0.38f) { _runToggle = !_runToggle; _lastWDownTime = -1f; }
                    else _lastWDownTime = Time.time;
                }
                _prevWDown = wDown;
                if (throttle < -0.5f) _runToggle = false;
            }
            // Forward picks RunSpeed or WalkSpeed, and back gives −ReverseSpeed. Speed changes at
            // Accel when its size grows and Decel when it shrinks.
            float tgtSpeed = throttle > 0.5f
                ? (_runToggle ? ZakuProfile.RunSpeed : ZakuProfile.WalkSpeed)
                : (throttle < -0.5f ? -ZakuProfile.ReverseSpeed : 0f);
            _speed = Mathf.MoveTowards(_speed, tgtSpeed, (Mathf.Abs(tgtSpeed) > Mathf.Abs(_speed) ? ZakuProfile.Accel : ZakuProfile.Decel) * dt);
            // 0..1 speed relative to RunSpeed, which drives the turn rate and the gait.
            float speedN = Mathf.Clamp01(Mathf.Abs(_speed) / ZakuProfile.RunSpeed);

            // Turn rate by state: flight blends slow to fast with speed, the air uses AirTurnRate,
            // near standstill uses TurnRatePivot, and walking blends walk to run. The AI turns 1.5
            // times faster, or 2.2 times when pivoting.
            float turnSens = AutoDriving ? 1.5f : 1.0f;
            float turn;
            if (_flightMode) turn = Mathf.Lerp(ZakuProfile.FlightTurnRate, ZakuProfile.FlightTurnRateFast, speedN) * turnSens;
            else if (!_grounded) turn = ZakuProfile.AirTurnRate * turnSens;
            else if (Mathf.Abs(_speed) < 0.15f) turn = ZakuProfile.TurnRatePivot * (AutoDriving ? 2.2f : 1f);
            else turn = Mathf.Lerp(ZakuProfile.TurnRateWalk, ZakuProfile.TurnRateRun, speedN) * turnSens;
            // Walking turns lose up to 35% mid-stride, where |sin(phase)| peaks.
            if (_grounded && !_flightMode && Mathf.Abs(_speed) >= 0.15f)
                turn *= 1f - 0.35f * Mathf.Abs(Mathf.Sin(_phase));
            _yaw += steer * turn * dt;

            // T or an AI request toggles flight: take off, start landing, or abort a landing.
            if ((Driving && Input.GetKeyDown(KeyCode.T)) || _aiReqFlight) { _aiReqFlight = false; ToggleFlight(); }

            Vector3 pos0 = _rb.position;
            // The probe starts 1.6 times K above the body and reaches 5.6 times K, finding ground
            // up to 4 times K below. Without a hit, the current height is used instead.
            float probeUp = 1.6f * ZakuProfile.K;
            float probeLen = 5.6f * ZakuProfile.K;
            bool groundHit = TryGroundFrom(new Vector3(pos0.x, pos0.y + probeUp, pos0.z), probeLen, out _ground);
            float gy = groundHit ? _ground.Point.y : pos0.y;

            // Press edge of space, found from the previous frame's flag.
            bool spaceEdge = space && _prevSpace <= 0f;
            _prevSpace = space ? 1f : 0f;
            // Thrust starts off each frame; flight or air thrust turns it back on.
            _thrustOn = false;

            if (_flightMode)
                FlightStep(dt, groundHit, gy, space, spaceEdge, throttle, steer, ref pos0);
            else
            {
            // A space press on the ground with enough boost jumps at JumpVel and spends
            // BoostJumpCost.
            if (_grounded && spaceEdge && _boost >= ZakuProfile.BoostJumpCost)
            {
                _vy = ZakuProfile.JumpVel; _boost -= ZakuProfile.BoostJumpCost; _grounded = false;
                BurstJets();
                CarLog.Log("[Zaku] boost jump");
            }
            // Grounded with ground found, height eases toward it at 18 per second and boost
            // recharges. Grounded without a hit falls to the air branch and becomes airborne.
            if (_grounded && groundHit) { _groundY = gy; _vy = 0f; pos0.y = Mathf.Lerp(pos0.y, gy, Mathf.Clamp01(dt * 18f)); _boost = Mathf.Min(ZakuProfile.BoostMax, _boost + ZakuProfile.BoostRegen * dt); }
            else
            {
                // Holding space in the air with boost climbs at AirThrustUp, up to 95% of JumpVel.
                // It also dashes toward AirMaxSpeed if forward is held, and drains boost.
                if (space && _boost > 0.5f)
                { _thrustOn = true; _vy += ZakuProfile.AirThrustUp * dt; if (_vy > ZakuProfile.JumpVel * 0.95f) _vy = ZakuProfile.JumpVel * 0.95f; if (throttle > 0.5f) _speed = Mathf.MoveTowards(_speed, ZakuProfile.AirMaxSpeed, ZakuProfile.AirDashAccel * dt); _boost = Mathf.Max(0f, _boost - ZakuProfile.BoostAirDrain * dt); }
                _vy -= ZakuProfile.Gravity * dt; pos0.y += _vy * dt;
                // Lands only when falling or still and at most 0.02 above the probed ground. The
                // impact is the downward speed.
                if (groundHit && pos0.y <= gy + 0.02f && _vy <= 0f)
                {
                    float impact = -_vy; pos0.y = gy; _vy = 0f; _grounded = true; _groundY = gy;
                    Landing(impact);
                }
                else _grounded = false;
            }
            }

            // attacks (ground, or in flight when auto-driving)
            bool canStrike = (Driving && _grounded && !_flightMode) || (AutoDriving && ((_grounded && !_flightMode) || _flightMode));
            // Weapon logic runs every frame whatever the strike gate says, so the gun and axe also
            // work in the air.
            UpdateWeapon(dt);
            if (canStrike)
            {
                // Z kicks, X stomps and the right button punches; kicks and stomps also need
                // ground. All AI attack requests are dropped after this, used or not.
                if ((Driving && Input.GetKeyDown(KeyCode.Z)) || _aiReqKick) { if (_grounded) StartKick(); }
                if ((Driving && Input.GetKeyDown(KeyCode.X)) || _aiReqStomp) { if (_grounded) StartStomp(); }
                if ((Driving && Input.GetMouseButtonDown(1)) || _aiReqPunchL || _aiReqPunchR) StartPunch(false);
            }
            _aiReqPunchL = _aiReqPunchR = _aiReqKick = _aiReqStomp = false;
            if (_punchCd > 0f) _punchCd -= dt;
            if (_stompCd > 0f) _stompCd -= dt;
            if (_kickCd > 0f) _kickCd -= dt;
            // Punch timelines: each arm's hit lands once at 46%, and the punch ends at 1.
            for (int s = 0; s < 2; s++)
            {
                if (_punchT[s] < 0f) continue;
                _punchT[s] += dt / ZakuProfile.MeleePunchTime;
                if (!_punchHit[s] && _punchT[s] >= 0.46f) { _punchHit[s] = true; PunchImpact(s); }
                if (_punchT[s] >= 1f) _punchT[s] = -1f;
            }
            // A stomp is cancelled when the rig leaves the ground. It brakes until its hit at 56%
            // of MeleeStompTime.
            if (_stompT >= 0f)
            {
                if (!_grounded) _stompT = -1f;
                else
                {
                _stompT += dt / ZakuProfile.MeleeStompTime;
                if (_stompT < 0.56f) _speed = Mathf.MoveTowards(_speed, 0f, ZakuProfile.Decel * 1.6f * dt);
                if (!_stompHit && _stompT >= 0.56f) { _stompHit = true; StompImpact(); }
                if (_stompT >= 1f) _stompT = -1f;
                }
            }
            // A kick is cancelled in the air, brakes during its first half and hits at 42%.
            if (_kickT >= 0f)
            {
                if (!_grounded) _kickT = -1f;
                else
                {
                _kickT += dt / ZakuProfile.MeleeKickTime;
                if (_kickT < 0.5f) _speed = Mathf.MoveTowards(_speed, 0f, ZakuProfile.Decel * dt);
                if (!_kickHit && _kickT >= 0.42f) { _kickHit = true; KickImpact(); }
                if (_kickT >= 1f) _kickT = -1f;
                }
            }

            Quaternion rot = Quaternion.Euler(0f, _yaw, 0f);
            Vector3 fwd = rot * Vector3.forward;
            Vector3 newPos;
            // Flight moves by the flight velocity; walking moves along the heading by the signed
            // speed.
            if (_flightMode) newPos = pos0 + _flightVel * dt;
            else newPos = pos0 + fwd * (_speed * dt);
            {
                // When CarHooks.ClampMove returns a position more than about 0.14 (squared 0.02)
                // from the wanted one, the move counts as blocked. Speed then drops to 35% and
                // flight velocity to 55%.
                Vector3 clamped = CarHooks.ClampMove(_rb.transform, pos0, newPos, 0.85f * ZakuProfile.K, 3.2f * ZakuProfile.K);
                if ((clamped - newPos).sqrMagnitude > 0.02f) { _speed *= 0.35f; _flightVel *= 0.55f; }
                newPos = clamped;
            }
            // The body is kinematic, so the transform is written directly.
            _rb.transform.SetPositionAndRotation(newPos, rot);
            // The character and grounded forward objects are kept at the body's position and
            // heading.
            if (_charForward != null) { _charForward.rotation = rot; _charForward.position = newPos; }
            if (_groundedForward != null) { _groundedForward.rotation = rot; _groundedForward.position = newPos; }

            Animate(dt, speedN, throttle, steer, fwd);
            UpdateJets(dt);
            UpdateWind(dt);
            // Delayed second camera snap after boarding in flight.
            if (Driving && _flightMode && _camSnapAt > 0f && Time.unscaledTime >= _camSnapAt)
            {
                _camSnapAt = 0f;
                if (CarManager.Instance != null) CarManager.Instance.ForceCameraYaw(_yaw);
            }
            // Walking keeps the camera's yaw synced to the heading every frame.
            if (Driving && !_flightMode && CarManager.Instance != null) CarManager.Instance.SyncCameraYaw(_yaw);
            // Ramming is checked only at RamMinSpeed or faster.
            if (Mathf.Abs(_speed) >= ZakuProfile.RamMinSpeed) RamSweep(newPos, rot);
        }

        /// <summary>
        /// Three-way flight switch. On the ground or falling, it takes off with a hover target
        /// FlightHoverAlt above the ground height or the current height. In flight it starts a
        /// landing. During a landing it aborts, holding at least 1.5 times K above the current
        /// height.
        /// </summary>
        private void ToggleFlight()
        {
            if (!_flightMode)
            {
                _flightMode = true; _flightExit = false;
                _spinT = -1f; _spinAngle = 0f; _spinLean01 = 0f; _flightVel = Vector3.zero;
                _hoverY = (_grounded ? _groundY : _rb.position.y) + ZakuProfile.FlightHoverAlt;
                // Vertical speed is kept non-negative because FlightStep feeds it to SmoothDamp.
                _grounded = false; _vy = Mathf.Max(_vy, 0f);
                _thrustOn = true; BurstJets();
                Shake(0.22f, 0.16f);
                CarLog.Log("[Zaku] flight mode ON, hover=" + _hoverY.ToString("F1"));
            }
            else
            {
                if (_flightExit)
                {
                    _flightExit = false;
                    _hoverY = Mathf.Max(_hoverY, _rb.position.y + 1.5f * ZakuProfile.K);
                    BurstJets();
                    CarLog.Log("[Zaku] flight landing aborted");
                }
                else { _flightExit = true; CarLog.Log("[Zaku] flight landing initiated"); }
            }
        }

        /// <summary>
        /// Flight for one frame. Altitude follows _hoverY through SmoothDamp, with _vy as its
        /// velocity. Boost raises the target, Ctrl lowers it for a driver, and a landing lowers it
        /// steadily until touchdown. Space presses start barrel rolls, and horizontal flight
        /// velocity eases toward throttle times cruise or boost speed.
        /// </summary>
        private void FlightStep(float dt, bool groundHit, float gy, bool space, bool spaceEdge, float throttle, float steer, ref Vector3 pos)
        {
            float k = ZakuProfile.K;
            _grounded = false; _thrustOn = true;
            bool boosting = space && !_flightExit && _boost > 0.5f;

            if (!_flightExit)
            {
                if (boosting) _hoverY += ZakuProfile.FlightClimbRate * dt;
                if (Driving && (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))) _hoverY -= 13f * dt;
            }
            else _hoverY -= ZakuProfile.FlightDescentRate * dt;

            // With ground below, the target stays between 60% of FlightHoverAlt above it and
            // FlightMaxAlt above it; while landing the lower bound is the ground itself. When the
            // probe finds nothing, as above its 4 times K reach, only a floor 3.2 times K above
            // the last ground height applies.
            if (groundHit) _hoverY = Mathf.Clamp(_hoverY, _flightExit ? gy : gy + ZakuProfile.FlightHoverAlt * 0.6f, gy + ZakuProfile.FlightMaxAlt);
            else
            {
                float floor = _groundY + 3.2f * k;
                if (_hoverY < floor) _hoverY = floor;
                if (pos.y < floor) { pos.y = floor; _vy = Mathf.Max(_vy, 0f); }
            }
            // Landing uses FlightLandSmooth with a top speed of 10.125; otherwise FlightSmooth and
            // 28.6.
            pos.y = Mathf.SmoothDamp(pos.y, _hoverY, ref _vy, _flightExit ? ZakuProfile.FlightLandSmooth : ZakuProfile.FlightSmooth, _flightExit ? 10.125f : 28.6f, dt);

            // Touchdown needs landing mode, ground within 1.15 times K and vertical speed under 8.
            // If faster, it keeps sinking and tries again next frame.
            if (_flightExit && groundHit && pos.y <= gy + 1.15f * k)
            {
                if (Mathf.Abs(_vy) < 8f)
                {
                // Impact is at least 4.5, above Landing's 3.5 threshold, so a flight landing
                // always throws a damage box.
                float impact = Mathf.Max(Mathf.Abs(_vy), 4.5f);
                pos.y = gy; _vy = 0f;
                _groundY = gy;
                _flightMode = false; _flightExit = false;
                _spinT = -1f; _spinAngle = 0f; _spinLean01 = 0f;
                _grounded = true;
                _speed = 0f; _flightVel = Vector3.zero;
                Landing(impact);
                Shake(0.25f, 0.22f);
                CarLog.Log("[Zaku] flight landed");
                }
            }

            _spinAngle = 0f;
            // A roll starts on a space press when not landing, no roll is running and boost covers
            // FlightSpinCost. It turns against the steer, or in direction −1 with no steer.
            if (spaceEdge && !_flightExit && _spinT < 0f && _boost >= ZakuProfile.FlightSpinCost)
            {
                _spinT = 0f;
                _spinDir = Mathf.Abs(steer) > 0.1f ? -Mathf.Sign(steer) : -1f;
                _boost -= ZakuProfile.FlightSpinCost;
                BurstJets();
            }
            if (_spinT >= 0f)
            {
                // The roll angle goes from 0 to 360° on a smoothstep over FlightSpinTime, then
                // resets.
                _spinT += dt / ZakuProfile.FlightSpinTime;
                if (_spinT >= 1f) { _spinT = -1f; _spinAngle = 0f; }
                else _spinAngle = _spinDir * 360f * Mathf.SmoothStep(0f, 1f, _spinT);
            }

            // Boost drains while climbing on boost and recharges only while space is released.
            if (boosting) _boost = Mathf.Max(0f, _boost - ZakuProfile.FlightClimbDrain * dt);
            else if (!space) _boost = Mathf.Min(ZakuProfile.BoostMax, _boost + ZakuProfile.FlightRegen * dt);

            Vector3 travelDir = Quaternion.Euler(0f, _yaw, 0f) * Vector3.forward;
            // With forward held, a driver flies along the camera's flat forward, and the heading
            // turns to match except during a landing.
            if (throttle > 0.5f && Driving && Camera.main != null)
            {
                Vector3 wish = Camera.main.transform.forward; wish.y = 0f;
                if (wish.sqrMagnitude > 1e-4f) { travelDir = wish.normalized; if (!_flightExit) _yaw = Mathf.Atan2(travelDir.x, travelDir.z) * Mathf.Rad2Deg; }
            }
            // Target speed is cruise, or boost speed when climbing on boost. Reverse is 60% of
            // cruise backward, and either is halved while landing.
            float cruise = boosting ? ZakuProfile.FlightBoostSpeed : ZakuProfile.FlightCruiseSpeed;
            float fwdSp = throttle > 0.5f ? cruise : (throttle < -0.5f ? -ZakuProfile.FlightCruiseSpeed * 0.6f : 0f);
            if (_flightExit) fwdSp *= 0.5f;
            Vector3 targetVel = travelDir * fwdSp;
            // FlightAccel applies when speeding up or reversing, FlightBrake when slowing.
            float acc = (Mathf.Abs(fwdSp) > _flightVel.magnitude || Vector3.Dot(targetVel, _flightVel) < 0f) ? ZakuProfile.FlightAccel : ZakuProfile.FlightBrake;
            _flightVel = Vector3.MoveTowards(_flightVel, targetVel, acc * dt);
            // _speed becomes the flight velocity along the travel direction, for gait, turn rate,
            // wind and ram checks.
            _speed = Vector3.Dot(_flightVel, travelDir);
        }

        /// <summary>
        /// Puts the gait at phase 0 and clears each foot's swing, blend and footstep cooldown.
        /// </summary>
        private void ResetFeet()
        {
            _phase = 0f;
            for (int s = 0; s < 2; s++) { FootState fs = _footState[s]; fs.Swinging = false; fs.HasBlend = false; fs.StompCd = 0f; _footState[s] = fs; }
        }

        /// <summary>
        /// Before battle, holds a standing pose on unscaled time with dt kept to 0.008..0.05 s.
        /// Ground is re-probed every 0.25 s, and the first call resets height, speed blend and
        /// gait. Grounded, thrust and speed are forced for the Animate call and restored after, so
        /// the simulation state is unchanged.
        /// </summary>
        private void PlacementPose(float dt)
        {
            dt = Mathf.Clamp(dt, 0.008f, 0.05f);
            _placeGroundT -= dt;
            if (_placeGroundT <= 0f)
            {
                _placeGroundT = 0.25f;
                float k = ZakuProfile.K;
                GroundInfo g;
                if (TryGroundFrom(_rb.position + Vector3.up * (2f * k), 8f * k, out g))
                    _groundY = g.Point.y;
            }
            if (!_placementPoseStarted)
            {
                _placementPoseStarted = true;
                _hipHSmooth = _hIdle;
                _speedNSmooth = 0f;
                _phase = 0f;
                ResetFeet();
            }
            bool wasGrounded = _grounded, wasThrust = _thrustOn; float wasSpeed = _speed;
            _grounded = true; _thrustOn = false; _speed = 0f;
            Animate(dt, 0f, 0f, 0f, _rb.transform.forward);
            _grounded = wasGrounded; _thrustOn = wasThrust; _speed = wasSpeed;
        }

        /// <summary>
        /// Poses every part for the frame. It smooths speed into stride and step rate, advances the
        /// gait phase and blends air and flight weights. It sums torso lean, twist and roll from
        /// gait, air, banking, rolls and attacks. Then it places each foot, sets pelvis height from
        /// the planted feet, and poses the head, the legs by IK and the arms by direction.
        /// </summary>
        private void Animate(float dt, float speedN, float throttle, float steer, Vector3 fwd)
        {
            bool moving = Mathf.Abs(_speed) > 0.2f && _grounded;
            float k = ZakuProfile.K;

            float speedTarget = moving ? Mathf.Clamp01(speedN) : 0f;
            // Gait speed rises at 0.9 per second and falls at 1.6, so steps build up slowly and
            // settle faster.
            _speedNSmooth = Mathf.MoveTowards(_speedNSmooth, speedTarget, dt * (speedTarget > _speedNSmooth ? 0.9f : 1.6f));
            float sN = _speedNSmooth;

            // Stride blends from StrideWalk to StrideRun. Step rate is speed over two strides,
            // clamped, and the stride grows when the rate hits its cap. Say the strides are 1 and
            // 2, gait speed is 0.5, and speed over K is 6. Then stride is 1.5 and rate 2; with a
            // cap of 1.8 the stride becomes 6/3.6 ≈ 1.67.
            float step, freq;
            if (sN > 0.01f)
            {
                step = Mathf.Lerp(ZakuProfile.StrideWalk, ZakuProfile.StrideRun, sN);
                float spdK = Mathf.Abs(_speed) / k;
                freq = spdK / (2f * step);
                freq = Mathf.Clamp(freq, ZakuProfile.StepFreqMin, ZakuProfile.StepFreqRun);
                step = Mathf.Max(step, spdK / (2f * freq));
            }
            else
            {
                step = ZakuProfile.StrideWalk;
                freq = 0f;
            }
            bool cycling = freq > 0f;
            if (cycling) _phase += 2f * Mathf.PI * freq * dt;
            // 628.31854 is 100 turns of 2π. Wrapping there keeps the phase small without changing
            // its sine or cosine.
            if (_phase > 628.31854f) _phase %= 2f * Mathf.PI;

            // Air weight target: full in flight or while thrusting in the air, 0.35 when just
            // falling.
            float airTarget = _flightMode ? 1f
                : (_thrustOn && !_grounded ? 1f : (!_grounded ? 0.35f : 0f));
            _air01 = Mathf.MoveTowards(_air01, airTarget, dt * 3.2f);
            _flight01 = Mathf.MoveTowards(_flight01, _flightMode ? 1f : 0f, dt * 2.6f);
            float flightSpeed = Mathf.Clamp01(Mathf.Abs(_speed) / ZakuProfile.FlightCruiseSpeed);
            _airSpeedSmooth = Mathf.MoveTowards(_airSpeedSmooth, Mathf.Clamp01(Mathf.Abs(_speed) / ZakuProfile.RunSpeed), dt * 3f);

            // The idle bob applies only when not walking. Walking sways with the stride, and
            // standing drifts slowly.
            float bob = cycling ? 0f : 0.012f * Mathf.Sin(Time.time * 1.7f) * k;
            float sway = _grounded ? (cycling ? ZakuProfile.SwayAmp * sN * Mathf.Sin(_phase) : 0.01f * Mathf.Sin(Time.time * 0.9f)) : 0f;

            Quaternion yawRot = Quaternion.Euler(0f, _yaw, 0f);
            // Forward lean is 2.5° to 9° when walking, plus up to 24° from air weight and up to
            // 31° from flight speed. A barrel roll pushes it toward 52° to 74°.
            float torsoPitch = cycling ? Mathf.Lerp(2.5f, 9.0f, sN) : 0f;
            float airPitch = _air01 * (12f + 12f * _airSpeedSmooth) + _flight01 * (3f + 28f * flightSpeed);
            float spinWant = _spinT >= 0f ? 1f : 0f;
            _spinLean01 = Mathf.MoveTowards(_spinLean01, spinWant, dt * (spinWant > 0.5f ? 6f : 3.5f));
            if (_spinLean01 > 0.001f) airPitch = Mathf.Lerp(airPitch, Mathf.Max(airPitch, Mathf.Lerp(52f, 74f, flightSpeed)), _spinLean01);
            float airRoll = _air01 * (steer * 5f + 1.6f * Mathf.Sin(Time.time * 1.7f));
            // Bank aims at −steer times 16° to 22°, in flight only, moving 70° per second. The lag
            // copy follows at 26° per second.
            _bankSmooth = Mathf.MoveTowards(_bankSmooth, -steer * (16f + 6f * flightSpeed) * _flight01, dt * 70f);
            _bankLag = Mathf.MoveTowards(_bankLag, _bankSmooth, dt * 26f);

            // Attack contributions to torso pitch (guardCounter), twist (guardTwist) and a pelvis
            // drop (punchRoll), built from each move's wind, strike and recovery curves.
            float guardCounter = 0f, guardTwist = 0f, punchRoll = 0f;
            for (int s = 0; s < 2; s++)
            {
                float pt = _punchT[s];
                if (pt < 0f) continue;
                // Punch: wind-up over the first 30%, strike from 30% to 45%, return from 64%, and
                // a short twist pulse after the 46% impact. Twist is mirrored by the arm's side.
                float pin = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((pt - 0.30f) / 0.15f));
                float pOut = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((pt - 0.64f) / 0.36f));
                float pWind = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(pt / 0.30f)) * (1f - pin);
                float pStrike = pin * (1f - pOut);
                float pTwk = Mathf.Clamp01((pt - 0.46f) / 0.16f);
                float pTws = pt > 0.46f ? Mathf.Sin(pTwk * Mathf.PI) * (1f - 0.35f * pTwk) : 0f;
                guardTwist += _arm[s].OutSign * (14f * pWind - 25f * pStrike - 7f * pTws);
                guardCounter += 11f * pStrike - 4f * pWind + 4f * pTws;
                punchRoll += 0.06f * ZakuProfile.K * pTws;
            }

            // Stomp: wind-up to 38%, slam from 40% to 56%, recovery from 58%. The slam leans the
            // torso forward and drops the pelvis by up to 0.2 times K.
            if (_stompT >= 0f)
            {
                float wind = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_stompT / 0.38f));
                float slam = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((_stompT - 0.40f) / 0.16f));
                float rec = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((_stompT - 0.58f) / 0.42f));
                float slamP = slam * (1f - rec);
                guardCounter += 10f * slamP - 3f * wind * (1f - slam);
                punchRoll += 0.20f * ZakuProfile.K * slamP;
            }

            // Kick: wind-up to 22%, strike from 22% to 42%, recovery from 56%.
            if (_kickT >= 0f)
            {
                float wind = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_kickT / 0.22f));
                float strike = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((_kickT - 0.22f) / 0.20f));
                float rec = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((_kickT - 0.56f) / 0.44f));
                float strikeP = strike * (1f - rec);
                guardCounter += -8f * wind + 5f * strikeP;
                guardTwist += -9f * strike * (1f - rec);
                punchRoll += 0.05f * ZakuProfile.K * strikeP;
            }

            // Axe: wind-up to 30%, chop from 30% to 50% on an eased power curve, recovery from 50%
            // to 64%, then follow-through to the end.
            if (_axeT >= 0f)
            {
                float wind = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_axeT / 0.30f));
                float chop = Mathf.Pow(Mathf.Clamp01((_axeT - 0.30f) / 0.20f), 1.55f);
                float rec = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((_axeT - 0.50f) / 0.14f));
                float follow = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((_axeT - 0.64f) / 0.36f));
                float chopP = chop * (1f - follow);
                guardTwist += _arm[_wSide].OutSign * (16f * wind - 30f * chopP - 8f * rec * (1f - follow));
                guardCounter += -14f * wind + 24f * chopP + 6f * rec * (1f - follow);
                punchRoll += 0.04f * ZakuProfile.K * wind + 0.14f * ZakuProfile.K * chopP;
            }
            // Recoil tips the torso back.
            guardCounter -= 0.3f * _recoil;

            float flightTurn = _flight01 * steer * 5f;
            float totalPitch = torsoPitch + airPitch + guardCounter;
            float totalYaw = (cycling ? 2.4f * sN * Mathf.Sin(_phase) : 0f) + guardTwist + flightTurn;
            float totalRoll = (_grounded ? steer * sN * 2.6f : steer * 2.5f) + airRoll + _bankSmooth + (cycling ? 2.6f * sN * Mathf.Sin(_phase) : 0f);

            // Critically damped springs smooth the gait, air and bank parts of lean (3 Hz), twist
            // (2.8 Hz) and roll (3.2 Hz).
            Spring(ref _torsLean, ref _torsLeanV, torsoPitch + airPitch, dt, 3f);
            Spring(ref _torsTwist, ref _torsTwistV, (cycling ? 2.4f * sN * Mathf.Sin(_phase) : 0f) + flightTurn, dt, 2.8f);
            Spring(ref _torsRoll, ref _torsRollV, (_grounded ? steer * sN * 2.6f : steer * 2.5f) + airRoll + _bankSmooth + (cycling ? 2.6f * sN * Mathf.Sin(_phase) : 0f), dt, 3.2f);

            // Final angles: the sprung body motion plus the attack offsets added unsprung, so
            // strikes turn the torso at once.
            totalPitch = _torsLean + guardCounter;
            totalYaw = _torsTwist + guardTwist;
            totalRoll = _torsRoll;

            // localRot is the full torso rotation, and rotBase drops its pitch. A barrel roll
            // spins both about the heading.
            Quaternion localRot = yawRot * Quaternion.Euler(totalPitch, totalYaw, totalRoll);
            Quaternion rotBase = yawRot * Quaternion.Euler(0f, totalYaw, totalRoll);
            if (_spinAngle != 0f) { Quaternion flip = Quaternion.AngleAxis(_spinAngle, yawRot * Vector3.forward); localRot = flip * localRot; rotBase = flip * rotBase; }
            // actualRot loses its pitch in step with _flight01. It shapes only the airborne legs
            // (foot offsets, knee hinge and foot tilt); the pelvis keeps localRot.
            float bendK = Mathf.Clamp01(_flight01);
            Quaternion actualRot = Quaternion.Slerp(localRot, rotBase, bendK);
            // netTiltQ is the body tilt in world terms; noTiltFull is the same tilt in the heading
            // frame.
            Quaternion netTiltQ = actualRot * Quaternion.Inverse(yawRot);
            Quaternion noTiltFull = Quaternion.Inverse(yawRot) * actualRot;
            // Right axis of the heading, and the body position flattened to y = 0 as the base for
            // foot points.
            Vector3 pelWorld = yawRot * Vector3.right;
            Vector3 pos = new Vector3(_rb.position.x, 0f, _rb.position.z);

            // Foot lift during a swing grows from FootLiftWalk to FootLiftRun, and by up to 35%
            // more with speed.
            float swingLift = Mathf.Lerp(ZakuProfile.FootLiftWalk, ZakuProfile.FootLiftRun, sN) * (1f + sN * 0.35f);

            // Per-foot results: target, pitch, ground point under the hip, whether it supports the
            // pelvis, and its height.
            Vector3[] footTgt = new Vector3[2];
            float[] footPitch = new float[2];
            Vector3[] footHip = new Vector3[2];
            bool[] footValid = new bool[2];
            float[] footYLift = new float[2];
            // Each foot takes the first branch that applies: stomping leg, kicking leg, airborne,
            // standing, walking.
            for (int s = 0; s < 2; s++)
            {
                FootState fs = _footState[s];
                // Footstep cooldown ticks down here, whatever branch runs.
                fs.StompCd -= dt;
                if (_grounded) fs.HasAirLocal = false;
                Vector3 tgt;
                float pitch;
                float hipSplay = _leg[s].Splay;
                bool valid = false;

                // Stomp foot: it moves 0.9 times K forward and 1.6 times K up in the wind-up, 2.2
                // times K forward and down in the slam, and 85% of the way back in recovery. The
                // first 18% blends from where the foot was. It props the pelvis only once the slam
                // is past 55%.
                if (_grounded && _stompT >= 0f && s == _stompLeg)
                {
                    float wind = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_stompT / 0.38f));
                    float slam = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((_stompT - 0.40f) / 0.16f));
                    float rec = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((_stompT - 0.58f) / 0.42f));
                    Vector3 footBase = pos + pelWorld * hipSplay;
                    Vector3 plnt = Vector3.Lerp(footBase, footBase + fwd.normalized * (0.9f * k), wind);
                    plnt = Vector3.Lerp(plnt, footBase + fwd.normalized * (2.2f * k), slam);
                    plnt = Vector3.Lerp(plnt, footBase, rec * 0.85f);
                    float gy = FootGroundY(plnt, fwd, s, _groundY);
                    Vector3 raw = new Vector3(plnt.x, gy + _leg[s].Sole + 1.6f * k * wind * (1f - slam), plnt.z);
                    if (fs.HasBlend)
                    {
                        float bw = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_stompT / 0.18f));
                        raw = Vector3.Lerp(fs.Blend, raw, bw);
                        if (bw >= 1f) fs.HasBlend = false;
                    }
                    tgt = raw;
                    pitch = Mathf.Lerp(9f, 0f, slam);
                    fs.Swinging = false;
                    if (slam > 0.55f) { valid = true; footHip[s] = plnt; footYLift[s] = raw.y; }
                }
                else if (_grounded && _kickT >= 0f && s == _kickLeg)
                {
                    // Kick foot: it moves 0.55 times K forward and 1.35 up in the wind-up, out to
                    // 2.3 times K at height 1.05 in the strike, and 90% back as the lift fades.
                    // Pitch tips the toe down in the wind-up and up to 18° in the strike. It never
                    // props the pelvis.
                    float wind = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_kickT / 0.22f));
                    float strike = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((_kickT - 0.22f) / 0.2f));
                    float rec = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((_kickT - 0.56f) / 0.44f));
                    Vector3 footBase = pos + pelWorld * hipSplay;
                    Vector3 fDir = fwd.normalized;
                    Vector3 plnt = Vector3.Lerp(footBase, footBase + fDir * (0.55f * k), wind);
                    plnt = Vector3.Lerp(plnt, footBase + fDir * (2.3f * k), strike);
                    plnt = Vector3.Lerp(plnt, footBase, rec * 0.9f);
                    float gy = FootGroundY(plnt, fwd, s, _groundY);
                    float lift = 1.35f * wind * (1f - strike) + 1.05f * strike;
                    float hFac = (1f - rec);
                    Vector3 raw = new Vector3(plnt.x, gy + _leg[s].Sole + lift * hFac, plnt.z);
                    if (fs.HasBlend)
                    {
                        float bw = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_kickT / 0.20f));
                        raw = Vector3.Lerp(fs.Blend, raw, bw);
                        if (bw >= 1f) fs.HasBlend = false;
                    }
                    tgt = raw;
                    pitch = Mathf.Lerp(-8f * wind * (1f - strike), 18f * strike, strike) * (1f - rec * 0.7f);
                    fs.Swinging = false;
                }
                else if (!_grounded)
                {
                    // Airborne foot: an offset from the hip in the airborne body frame. It is
                    // spread sideways (40% wider in flight), trails back with air and flight
                    // speed, and hangs down by the air drop. Banking swings the legs out and
                    // steering staggers them fore and aft.
                    float pulse = Mathf.Sin(Time.time * 2.3f + s * 2.7f);
                    Vector3 origin = _rb.position + yawRot * new Vector3(sway * k, _hipHSmooth + bob, 0f) + localRot * _hipOff[s];

                    float splay = Mathf.Sign(_leg[s].Splay) * _airSplayB * (1f + 0.4f * _flight01);
                    float dz = (_air01 * (0.30f + 0.34f * _airSpeedSmooth + 0.06f * pulse)
                        + _flight01 * (0.08f + 0.24f * flightSpeed)) * k;
                    float dy = _airDropB * (1f - 0.22f * _air01) + 0.030f * _air01 * pulse * k;

                    float wb = Mathf.Clamp(_bankSmooth - _bankLag, -16f, 16f);
                    float wi = Mathf.Clamp(steer * 1.5f, -1f, 1f);
                    float side = Mathf.Sign(_leg[s].Splay);
                    splay += -(_bankLag * 0.020f + wb * 0.034f) * k;
                    dz += -wi * side * (0.10f + 0.16f * flightSpeed) * _flight01 * k;

                    // The drop is capped so the offset stays inside leg reach minus 0.006 times K.
                    // With reach 4, splay 0.8 and trail 1, dy is at most sqrt(16 − 0.64 − 1) ≈
                    // 3.79.
                    float reachC = (_legReach - 0.006f * k);
                    float splayC = splay;
                    float dzC = dz;
                    float maxDy = Mathf.Sqrt(Mathf.Max(0.04f, reachC * reachC - splayC * splayC - dzC * dzC));
                    dy = Mathf.Min(dy, maxDy);

                    Vector3 offWorld = new Vector3(splay, -dy, -dz);
                    if (!fs.HasAirLocal)
                    {
                        fs.AirLocal = Quaternion.Inverse(actualRot) * (_foot[s].position - origin);
                        fs.HasAirLocal = true;
                    }
                    // The foot eases from its captured offset at 8 per second, rising to 44 during
                    // a roll.
                    float tuckRate = dt * (8f + 36f * _spinLean01);
                    fs.AirLocal = Vector3.Lerp(fs.AirLocal, offWorld, Mathf.Clamp01(tuckRate));
                    tgt = origin + actualRot * fs.AirLocal;

                    pitch = Mathf.Lerp(fs.PitchSmooth, 4f + 12f * _air01 + 5f * _flight01, Mathf.Clamp01(dt * 8f));
                    fs.Swinging = false;
                }
                else if (!cycling)
                {
                    // Standing foot: it eases at 8 per second from its current position to the
                    // stance point beside the hip, with a faint wiggle, and props the pelvis.
                    float standWig = 0.010f * Mathf.Sin(Time.time * 1.7f + s) * k;
                    Vector3 footBase = pos + pelWorld * hipSplay;
                    Vector3 raw = new Vector3(footBase.x, FootGroundY(footBase, fwd, s, _groundY) + _leg[s].Sole + standWig, footBase.z);
                    if (!fs.HasBlend) { fs.Blend = _foot[s].position; fs.HasBlend = true; }
                    fs.Blend = Vector3.Lerp(fs.Blend, raw, Mathf.Clamp01(dt * 8f));
                    tgt = fs.Blend;
                    pitch = Mathf.Lerp(fs.PitchSmooth, 0f, Mathf.Clamp01(dt * 8f));
                    fs.Swinging = false;
                    valid = true; footHip[s] = footBase; footYLift[s] = raw.y;
                }
                else
                {
                    // Gait: the right foot runs half a cycle behind the left. A foot swings while
                    // sin(phase) is below zLift, which rises from −0.35 at slow speed to 0 at full
                    // speed, so slow walking keeps feet planted longer. At −0.35 the swing runs
                    // from π + 0.358 to 2π − 0.358, about 39% of the cycle.
                    float ph = _phase + (s == 1 ? Mathf.PI : 0f);
                    ph %= 2f * Mathf.PI;
                    if (ph < 0f) ph += 2f * Mathf.PI;

                    float zLift = Mathf.Lerp(-0.35f, 0f, sN);
                    bool swing = Mathf.Sin(ph) < zLift;

                    float zContact; float lift = 0f;
                    if (!swing)
                    {
                        // Stance: the foot slides from the front (+step·r) to the back under the
                        // moving body, its pitch going from −7° to 14°.
                        zContact = step * Mathf.Cos(ph);
                        float t = Mathf.InverseLerp(Mathf.Sqrt(1f - zLift * zLift), -Mathf.Sqrt(1f - zLift * zLift), Mathf.Cos(ph));
                        t = Mathf.Clamp01(t);
                        pitch = Mathf.SmoothStep(-7f, 14f, t);
                    }
                    else
                    {
                        // Swing: the foot travels from back to front between a0 and a1 on a
                        // smoothstep. It is lifted by sin(tπ) times the swing lift while its pitch
                        // eases from 12° to −7°.
                        float a0 = Mathf.PI - Mathf.Asin(zLift);
                        float a1 = 2f * Mathf.PI + Mathf.Asin(zLift);
                        float r = Mathf.Sqrt(1f - zLift * zLift);
                        float t = Mathf.Clamp01((ph - a0) / (a1 - a0));
                        float sm = Mathf.SmoothStep(0f, 1f, t);
                        zContact = Mathf.Lerp(-r * step, r * step, sm);
                        lift = Mathf.Sin(t * Mathf.PI) * swingLift;
                        pitch = Mathf.Lerp(12f, -7f, Mathf.SmoothStep(0f, 1f, t));
                    }

                    Vector3 footBase = pos + fwd.normalized * (zContact * k) + pelWorld * hipSplay;
                    float gy = FootGroundY(footBase, fwd, s, _groundY);
                    Vector3 raw = new Vector3(footBase.x, gy + _leg[s].Sole + lift * k, footBase.z);

                    // A pitched planted foot is raised by its toe or heel reach times the sine of
                    // the pitch, so that end stays on the ground.
                    if (!swing)
                    {
                        float theta = pitch * Mathf.Deg2Rad;
                        float tipReach = pitch > 0f ? _leg[s].ToeFwd * Mathf.Sin(theta) : _leg[s].HeelBack * Mathf.Sin(-theta);
                        raw.y += tipReach;
                        valid = true; footHip[s] = footBase; footYLift[s] = raw.y;
                    }
                    tgt = raw;

                    // The frame the swing ends is the foot strike.
                    if (fs.Swinging && !swing) OnFootStrike(s, sN);
                    fs.Swinging = swing;
                    fs.HasBlend = false;
                }

                fs.PitchSmooth = pitch;
                _footState[s] = fs;
                footTgt[s] = tgt; footPitch[s] = pitch; footValid[s] = valid;
            }

            // pelvis height from the planted feet
            float targetHY;
            // Pelvis height: airborne and standing use their fixed heights. Walking takes, for
            // each supporting foot, the highest pelvis that keeps the hip within reach, and uses
            // the larger of the two. This is clamped to _hRun − 0.35 times K .. _hIdle + 0.45
            // times K. A foot at 0.2, hip 0.5 below the pelvis, reach 4 and 1 across give 0.2 +
            // 0.5 + sqrt(15) ≈ 4.57.
            if (!_grounded)
            {
                targetHY = _hAir;
            }
            else if (!cycling)
            {
                targetHY = _hIdle;
            }
            else
            {
                float reachLift = _legReach - 0.012f * k;
                Vector3 pelWorldXZ = _rb.position + yawRot * new Vector3(sway * k, 0f, 0f);
                float best = float.MinValue;
                int cnt = 0;
                for (int s = 0; s < 2; s++)
                {
                    if (!footValid[s]) continue;
                    Vector3 off = localRot * _hipOff[s];
                    float dxs = (pelWorldXZ.x + off.x) - footHip[s].x, dzs = (pelWorldXZ.z + off.z) - footHip[s].z;
                    float dPlanar = Mathf.Sqrt(Mathf.Max(0f, dxs * dxs + dzs * dzs));
                    float v = footYLift[s] - _rb.position.y - off.y + Mathf.Sqrt(Mathf.Max(0.04f, reachLift * reachLift - dPlanar * dPlanar));
                    if (v > best) best = v;
                    cnt++;
                }
                targetHY = cnt > 0 ? best : _hipHSmooth;
                targetHY = Mathf.Clamp(targetHY, _hRun - 0.35f * k, _hIdle + 0.45f * k);
            }
            // Eased at 20 per second; the pelvis also drops by the attack amount.
            _hipHSmooth = Mathf.Lerp(_hipHSmooth, targetHY, Mathf.Clamp01(dt * 20f));
            Vector3 pelvisPos = _rb.position + yawRot * new Vector3(sway * k, _hipHSmooth + bob - punchRoll, 0f);
            _pelvis.SetPositionAndRotation(pelvisPos, localRot);

            if (_head != null)
            {
                // The head turns 9° toward a punching arm's side and dips its chin after impact,
                // on top of the driver's head pitch.
                float guardHead = 0f, punchChin = 0f;
                for (int gs = 0; gs < 2; gs++)
                {
                    float pt = _punchT[gs];
                    if (pt < 0f) continue;
                    float env = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((pt - 0.2f) / 0.2f)) * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((1f - pt) / 0.22f));
                    guardHead += _arm[gs].OutSign * 9f * env;
                    float pTwk = Mathf.Clamp01((pt - 0.46f) / 0.16f);
                    if (pt > 0.46f) punchChin -= Mathf.Sin(pTwk * Mathf.PI) * 3.2f;
                }
                _head.localPosition = _neckOff;
                _head.localRotation = Quaternion.Euler(punchChin + _headAim, guardHead, 0f);
            }

            // Airborne legs bend about the torso's tilted right axis and their feet take the body
            // tilt. Grounded legs use the root's X axis and level feet.
            for (int s = 0; s < 2; s++)
            {
                Vector3 hip = pelvisPos + localRot * _hipOff[s];
                bool airborne = !_grounded;
                SolveLeg(s, footTgt[s], hip, footPitch[s],
                    airborne ? noTiltFull * Vector3.right : Vector3.right,
                    airborne ? netTiltQ : Quaternion.identity);
            }

            // Arm swing scales: swing 14° to 34° with speed, and forearm bend of 18° standing, 28°
            // to 52° walking, or 36° minus air and flight weight in the air.
            float hookAngle = Mathf.Lerp(14f, 34f, sN);
            float counterAngle = cycling ? Mathf.Lerp(28f, 52f, sN) : 18f;
            if (!_grounded) counterAngle = 36f - 8f * _air01 - 7f * _flight01;
            for (int s = 0; s < 2; s++)
            {
                ArmData arm = _arm[s];
                // Each arm swings opposite the leg on its side.
                float legPhaseArm = _phase + (arm.OutSign > 0f ? Mathf.PI : 0f);
                float swing, armLead;

                if (!_grounded)
                {
                    float flare = 2.4f * Mathf.Sin(Time.time * 2.6f + s * 2.4f);
                    swing = _air01 * (24f + 14f * _airSpeedSmooth + flare)
                        + _flight01 * (9f + 9f * flightSpeed);
                }
                else if (cycling)
                {
                    swing = hookAngle * sN * Mathf.Sin(legPhaseArm);
                }
                else
                {
                    swing = 2.2f * Mathf.Sin(Time.time * 1.3f + s);
                }
                // The forearm lags the upper arm by 0.22 s of gait.
                armLead = cycling ? 0.22f * (2f * Mathf.PI * Mathf.Max(freq, ZakuProfile.StepFreqMin)) : 0f;
                float counter = cycling ? hookAngle * 0.55f * sN * Mathf.Sin(legPhaseArm - armLead) : 0f;
                float forePitch = swing + counter - counterAngle * (cycling ? 1.0f : 0.9f);

                // Arm directions are down vectors pitched about X in the torso frame, tilted
                // outward by 7° to 23°. Negative pitch swings forward, and −90° points straight
                // ahead.
                Quaternion styleTilt = Quaternion.AngleAxis(arm.OutSign * (7f + 11f * _air01 + 5f * _flight01), Vector3.forward);
                Vector3 upWant = styleTilt * Quaternion.AngleAxis(swing, Vector3.right) * Vector3.down;
                Vector3 foreWant = styleTilt * Quaternion.AngleAxis(forePitch, Vector3.right) * Vector3.down;

                // The punch pose blends in over the first 10% and out over the last 16%. Extension
                // follows a power curve from 30% to 45% and retracts from 64%. Straight and hook
                // punches use different angle pairs, and positive aim dip turns the arm down
                // toward a low target.
                if (_punchT[s] >= 0f)
                {
                    float pt = _punchT[s];
                    float aw = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(pt / 0.10f)) * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((1f - pt) / 0.16f));
                    float se = Mathf.Pow(Mathf.Clamp01((pt - 0.3f) / 0.15f), 1.7f);
                    float fb = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((pt - 0.64f) / 0.36f));
                    float xs = se * (1f - fb);
                    float swP, fnP, orP;
                    if (_punchHook[s])
                    {
                        swP = Mathf.Lerp(-4f, -58f, xs);
                        fnP = Mathf.Lerp(-148f, -126f, xs);
                        orP = _arm[s].OutSign * Mathf.Lerp(10f, 1f, xs);
                    }
                    else
                    {
                        swP = Mathf.Lerp(7f, -85f, xs);
                        fnP = Mathf.Lerp(-150f, -88f, xs);
                        orP = _arm[s].OutSign * Mathf.Lerp(9f, -6f, xs);
                    }
                    swP += _punchAimDip[s] * xs;
                    Quaternion punchTilt = Quaternion.AngleAxis(orP, Vector3.forward);
                    upWant = Vector3.Slerp(upWant, punchTilt * Quaternion.AngleAxis(swP, Vector3.right) * Vector3.down, aw);
                    foreWant = Vector3.Slerp(foreWant, punchTilt * Quaternion.AngleAxis(fnP, Vector3.right) * Vector3.down, aw);
                }

                // The weapon arm replaces its walk swing entirely.
                if (s == _wSide)
                {
                    Vector3 aimLocal = Quaternion.Inverse(localRot) * _aimDir;
                    float gUpperPitch, gForePitch;
                    Quaternion gTilt;
                    float gTiltAngle = arm.OutSign * 4f;
                    if (_gunOn)
                    {
                        // Aim pitch from the aim in the torso frame. Straight ahead (0, 0, 1)
                        // gives −atan2(1, 0) = −90°, the forward-pointing pose. It is clamped to
                        // −160..15 and turns at most 240° per second.
                        float ap = aimLocal.sqrMagnitude > 1e-6f
                            ? -Mathf.Atan2(aimLocal.z, -aimLocal.y) * Mathf.Rad2Deg : -90f;
                        ap = Mathf.Clamp(ap, -160f, 15f);
                        _gunPitchSmooth = Mathf.MoveTowards(_gunPitchSmooth, ap, dt * 240f);

                        // The raise blends from a hanging pose to the aim, and recoil lifts both
                        // segments.
                        float raise = Mathf.SmoothStep(0f, 1f, _gunRaise);
                        float upFin = _gunPitchSmooth - _recoil;
                        float fnFin = _gunPitchSmooth - _recoil * 0.85f;
                        gUpperPitch = Mathf.Lerp(3f, upFin, raise);
                        gForePitch = Mathf.Lerp(-9f, fnFin, raise);
                        gTiltAngle = arm.OutSign * Mathf.Lerp(12f, 4f, raise);
                    }
                    else
                    {
                        // Axe pose: guard, wind-up, chop, recovery and follow-through angles are
                        // applied as successive blends, each weighted by its own phase, so the
                        // pose passes through them in order.
                        float wind = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_axeT / 0.30f));
                        float chop = Mathf.Pow(Mathf.Clamp01((_axeT - 0.30f) / 0.20f), 1.55f);
                        float rec = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((_axeT - 0.50f) / 0.14f));
                        float follow = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((_axeT - 0.64f) / 0.36f));
                        const float axGuardP = 6f, axGuardR = -14f;
                        const float axWindUpP = 148f, axWindUpR = -136f;
                        const float axChopP = -118f, axChopR = -8f;
                        const float axRecoverP = -94f, axRecoverR = -44f;
                        const float axFollowP = 6f, axFollowR = -14f;
                        gUpperPitch = axGuardP; gForePitch = axGuardR;
                        gUpperPitch = Mathf.Lerp(gUpperPitch, axWindUpP, wind);
                        gForePitch  = Mathf.Lerp(gForePitch,  axWindUpR,  wind);
                        gTiltAngle = Mathf.Lerp(gTiltAngle, arm.OutSign * 26f, wind);
                        gUpperPitch = Mathf.Lerp(gUpperPitch, axChopP,    chop);
                        gForePitch  = Mathf.Lerp(gForePitch,  axChopR,    chop);
                        gTiltAngle = Mathf.Lerp(gTiltAngle, arm.OutSign * -18f, chop);
                        gUpperPitch = Mathf.Lerp(gUpperPitch, axRecoverP, rec);
                        gForePitch  = Mathf.Lerp(gForePitch,  axRecoverR, rec);
                        gTiltAngle = Mathf.Lerp(gTiltAngle, arm.OutSign * -4f, rec);
                        gUpperPitch = Mathf.Lerp(gUpperPitch, axFollowP, follow);
                        gForePitch  = Mathf.Lerp(gForePitch,  axFollowR, follow);
                        gTiltAngle = Mathf.Lerp(gTiltAngle, arm.OutSign * 4f, follow);
                    }
                    gTilt = Quaternion.AngleAxis(gTiltAngle, Vector3.forward);
                    upWant = gTilt * Quaternion.AngleAxis(gUpperPitch, Vector3.right) * Vector3.down;
                    foreWant = gTilt * Quaternion.AngleAxis(gForePitch, Vector3.right) * Vector3.down;

                    // During a swap the arm dips toward a lowered pose, deepest (85%) at the
                    // halfway point where the weapons change.
                    if (_switchT >= 0f)
                    {
                        float sw = Mathf.Sin(Mathf.Clamp01(_switchT) * Mathf.PI);
                        upWant = Vector3.Slerp(upWant, gTilt * Quaternion.AngleAxis(30f, Vector3.right) * Vector3.down, sw * 0.85f);
                        foreWant = Vector3.Slerp(foreWant, gTilt * Quaternion.AngleAxis(-26f, Vector3.right) * Vector3.down, sw * 0.85f);
                    }
                }

                // Forward chain: the shoulder comes from the posed pelvis, then the elbow and
                // wrist are laid out along the wanted directions, turned into world space.
                Vector3 shp = _pelvis.TransformPoint(_shoulderOff[s]);
                Vector3 elb = shp + localRot * upWant * arm.LU;
                Vector3 wst = elb + localRot * foreWant * arm.LF;

                if (_upper[s] != null) _upper[s].SetPositionAndRotation(shp, MapBone(arm.UpperBindQ, upWant, localRot));
                if (_fore[s] != null) _fore[s].SetPositionAndRotation(elb, MapBone(arm.ForeBindQ, foreWant, localRot));
                if (_hand[s] != null)
                {
                    // The hand copies the forearm. During a chop it twists up to 24° about the
                    // torso's up axis.
                    Quaternion handRot = _fore[s] != null ? _fore[s].rotation : localRot;
                    if (s == _wSide && !_gunOn && _axeT >= 0f)
                    {
                        float sw = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((_axeT - 0.34f) / 0.26f)) * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((1f - _axeT) / 0.28f));
                        handRot = Quaternion.AngleAxis(arm.OutSign * 24f * sw, localRot * Vector3.up) * handRot;
                    }
                    _hand[s].SetPositionAndRotation(wst, handRot);
                    // The idle axe is held at a fixed angle to _root (−90° about up), whatever the
                    // hand does, but not during a chop or swap.
                    if (s == _wSide && _axeGo != null && _axeT < 0f && _switchT < 0f && _axeGo.gameObject.activeInHierarchy)
                        _axeGo.localRotation = Quaternion.Inverse(_hand[s].rotation) * _root.rotation * Quaternion.AngleAxis(-90f, Vector3.up);
                }
            }
        }

        /// <summary>
        /// Ground height below a point, probing from 3 times K above the body to 6 times K below
        /// it. Returns the fallback when nothing is hit.
        /// </summary>
        private float GroundYAt(Vector3 xz, float fallback)
        {
            float k = ZakuProfile.K;
            Vector3 o = new Vector3(xz.x, _rb.position.y + 3f * k, xz.z);
            GroundInfo g;
            if (TryGroundFrom(o, 9f * k, out g)) return g.Point.y;
            return fallback;
        }

        /// <summary>
        /// True when a static surface lies within FlightMaxAlt plus 16 times K below a point 2
        /// times K above the body.
        /// </summary>
        private bool DeckUnderMe()
        {
            float k = ZakuProfile.K;
            Vector3 o = _rb.position + Vector3.up * (2f * k);
            GroundInfo g;
            return TryDeckFrom(o, ZakuProfile.FlightMaxAlt + 16f * k, out g);
        }

        /// <summary>
        /// Foot ground height from three probes: the centre, and 90% of the toe and heel reach
        /// ahead and behind. The highest wins unless it is more than 1.2 times K above the centre,
        /// in which case the centre is used, so a tall edge beside the foot does not hoist it. Each
        /// call casts three rays.
        /// </summary>
        private float FootGroundY(Vector3 xz, Vector3 fwd, int s, float fallback)
        {
            float k = ZakuProfile.K;
            float gCenter = GroundYAt(xz, fallback);
            Vector3 f = new Vector3(fwd.x, 0f, fwd.z);
            if (f.sqrMagnitude < 1e-4f) return gCenter;
            f.Normalize();
            float toe = GroundYAt(xz + f * (_leg[s].ToeFwd * 0.9f), gCenter);
            float heel = GroundYAt(xz - f * (_leg[s].HeelBack * 0.9f), Mathf.Max(gCenter, toe));
            float gBest = Mathf.Max(gCenter, Mathf.Max(toe, heel));
            if (gBest - gCenter > 1.2f * k) return gCenter;
            return gBest;
        }

        /// <summary>
        /// Two-bone leg IK in _root's space. The hip-to-target distance is clamped to what the leg
        /// can reach, and the law of cosines gives the thigh's angle off that line. Turning the
        /// line about X by minus that angle puts the knee forward. With both segments 2 and
        /// distance 3: cos = (4 + 9 − 4)/(2·2·3) = 0.75, about 41.4°.
        /// </summary>
        private void SolveLeg(int s, Vector3 targetWorld, Vector3 hipWorld, float footPitchDeg, Vector3 hingeAxis, Quaternion footAttitude)
        {
            LegData leg = _leg[s];
            Vector3 hipL = _root.InverseTransformPoint(hipWorld);
            Vector3 tgtL = _root.InverseTransformPoint(targetWorld);
            Vector3 d = tgtL - hipL;
            float L = d.magnitude;
            float maxL = leg.L1 + leg.L2 - 0.001f;
            float minL = Mathf.Abs(leg.L1 - leg.L2) + 0.001f;
            float eff = Mathf.Clamp(L, minL, maxL);
            // A zero-length leg points straight down.
            Vector3 dn = L > 1e-5f ? d / L : Vector3.down;
            float cosKnee = Mathf.Clamp((leg.L1 * leg.L1 + eff * eff - leg.L2 * leg.L2) / (2f * leg.L1 * eff), -1f, 1f);
            Vector3 tLocal = Quaternion.AngleAxis(-(Mathf.Acos(cosKnee) * Mathf.Rad2Deg), Vector3.right) * dn;

            Vector3 kneeLocal = hipL + tLocal * leg.L1;
            Vector3 calfNow = (tgtL - kneeLocal).normalized;

            Vector3 kneeW = _root.TransformPoint(kneeLocal);
            Quaternion parentRot = _root.rotation;
            // Foot rotation: toed out by ToeOut° to its side, then the body heading, then the foot
            // pitch. The airborne tilt is applied in front of all three.
            Quaternion footRot = Quaternion.AngleAxis(Mathf.Sign(leg.Splay) * ZakuProfile.ToeOut, Vector3.up) * parentRot * Quaternion.AngleAxis(footPitchDeg, Vector3.right);
            _thigh[s].SetPositionAndRotation(hipWorld, MapBone(leg.ThighBindQ, tLocal, parentRot, hingeAxis));
            _shin[s].SetPositionAndRotation(kneeW, MapBone(leg.CalfBindQ, calfNow, parentRot, hingeAxis));
            // The foot sits on the target itself.
            _foot[s].SetPositionAndRotation(targetWorld, footAttitude * footRot);
        }

        /// <summary>
        /// Does nothing unless the rig is driven or armed for battle. Sound and dust grow with
        /// speed. Above 45% speed, and at most every 0.35 s per foot, it also hits a box around the
        /// foot and shakes the camera; at full speed the damage is 160.
        /// </summary>
        private void OnFootStrike(int s, float speedN)
        {
            if (!Driving && !_battleArmed) return;

            float k = ZakuProfile.K;
            bool left = s == 0;
            if (_audio != null) _audio.Footstep(left, speedN);
            Vector3 fp = _foot[s].position;
            EmitDust(new Vector3(fp.x, _groundY + 0.08f * k, fp.z), Mathf.Lerp(12f, 26f, speedN), (1f + speedN * 1.1f) * k);

            if (speedN < 0.45f || _footState[s].StompCd > 0f) return;
            FootState fs = _footState[s];
            fs.StompCd = 0.35f;
            _footState[s] = fs;
            StompBox(fp, new Vector3(1.0f, 0.45f, 1.25f) * k, 40f + speedN * 120f, (5f + speedN * 5f) * k * 0.7f);
            Shake(Mathf.Lerp(0.10f, 0.16f, speedN), Mathf.Lerp(0.12f, 0.28f, speedN));
        }

        /// <summary>
        /// Critically damped spring (damping 2ω) stepped by semi-implicit Euler; at 3 Hz, ω is
        /// about 18.85. dt is capped at 0.05 s, and zero or negative dt changes nothing.
        /// </summary>
        private static void Spring(ref float value, ref float vel, float target, float dt, float hz)
        {
            if (dt <= 0f) return;
            dt = Mathf.Min(dt, 0.05f);
            float w = 2f * Mathf.PI * hz;
            vel += (-(w * w) * (value - target) - 2f * w * vel) * dt;
            value += vel * dt;
        }

        public void Shake(float duration, float magnitude)
        {
            // Only a driving player's camera shakes. A new shake extends the end time if it
            // outlasts the rest of the current one, and the stronger magnitude is kept. A shake
            // that starts with none running starts its clock from zero.
            if (!Driving) return;
            if (_shakeDur <= 0f) _shakeT = 0f;
            // With a shake at 0.1 s of 0.3, a new 0.15 s shake (shorter than the 0.2 left) keeps
            // the end, while a 0.4 s shake moves it to 0.5.
            if (duration > _shakeDur - _shakeT) _shakeDur = _shakeT + duration;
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
        /// Undoes last frame's offset, then takes the camera's current local pose as the base. It
        /// adds Perlin offsets that fade with the square of the remaining time, measured on
        /// unscaled time. Per unit of magnitude the rotation reaches about ±11° of pitch and ±7° of
        /// yaw. When time runs out the shake is cleared.
        /// </summary>
        private void LateUpdate()
        {
            RevertShake();
            if (_shakeDur <= 0f) return;
            Transform cam = Camera.main != null ? Camera.main.transform : null;
            if (cam == null) return;
            _shakeCam = cam;
            _shakeLocalPos = cam.localPosition;
            _shakeLocalRot = cam.localRotation;
            _shakeT += Time.unscaledDeltaTime;
            float u = Mathf.Clamp01(1f - _shakeT / _shakeDur);
            float falloff = _shakeMag * u * u;
            _shakePos = new Vector3(
                (Mathf.PerlinNoise(_shakeT * 31f, 0f) - 0.5f) * 2f,
                (Mathf.PerlinNoise(0f, _shakeT * 37f) - 0.5f) * 2f,
                (Mathf.PerlinNoise(_shakeT * 23f, 7f) - 0.5f) * 2f) * falloff;
            _shakeRot = Quaternion.Euler(
                (Mathf.PerlinNoise(_shakeT * 41f, 3f) - 0.5f) * falloff * 22f,
                (Mathf.PerlinNoise(9f, _shakeT * 43f) - 0.5f) * falloff * 14f,
                0f);
            cam.localPosition = _shakeLocalPos + _shakeLocalRot * _shakePos;
            cam.localRotation = _shakeLocalRot * _shakeRot;
            _shakeApplied = true;
            if (_shakeT >= _shakeDur) { _shakeDur = 0f; _shakeMag = 0f; }
        }

        /// <summary>
        /// Landing plays a sound scaled by impact over JumpVel and throws three dust puffs. Above
        /// 3.5 impact it also hits a ground box of half size 3.1 times K; an impact equal to
        /// JumpVel gives 720 damage.
        /// </summary>
        private void Landing(float impact)
        {
            if (_audio != null) _audio.Land(Mathf.Clamp01(impact / ZakuProfile.JumpVel));
            float k = ZakuProfile.K;
            Vector3 pos = _rb.position;
            for (int i = -1; i <= 1; i++)
                EmitDust(new Vector3(pos.x + i * 0.9f * k, _groundY + 0.1f * k, pos.z + 0.3f * k * i), 22f, 2.2f * k);
            float sn = Mathf.Clamp01(impact / ZakuProfile.JumpVel);
            if (impact > 3.5f)
                StompBox(new Vector3(pos.x, _groundY + 0.3f * k, pos.z), new Vector3(3.1f, 0.9f, 3.1f) * k, 220f + sn * 500f, (8f + sn * 9f) * k * 0.7f);
            CarLog.Log("[Zaku] landing impact=" + impact.ToString("F1"));
        }

        /// <summary>
        /// Axis-aligned box hit with upward share 0.55, skipping the rig's own colliders; ApplyHit
        /// keeps one hit per target per 0.3 s.
        /// </summary>
        private void StompBox(Vector3 center, Vector3 half, float damage, float knock)
        {
            var cols = Physics.OverlapBox(center, half, Quaternion.identity, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < cols.Length; i++)
            {
                var c = cols[i];
                if (c.transform.root == transform.root) continue;
                DataHandler dh = c.GetComponentInParent<DataHandler>();
                if (dh == null) continue;
                ApplyHit(dh, center, damage, knock, 0.55f);
            }
        }

        /// <summary>
        /// Box around the body turned with the heading, centred 2.6 times K up. Damage is 55 per
        /// unit of speed above RamMinSpeed plus 40, and knock is 0.9 times speed, up to 16. It runs
        /// every fast frame, and ApplyHit limits it to one hit per target every 0.3 s.
        /// </summary>
        private void RamSweep(Vector3 pos, Quaternion rot)
        {
            float k = ZakuProfile.K;
            Vector3 extents = RamHalfRef * k;
            Vector3 center = pos + rot * new Vector3(0f, 2.6f * k, 0f);
            var cols = Physics.OverlapBox(center, extents, rot, ~0, QueryTriggerInteraction.Ignore);
            float relSpeed = Mathf.Abs(_speed);
            for (int i = 0; i < cols.Length; i++)
            {
                var c = cols[i];
                if (c.transform.root == transform.root) continue;
                DataHandler dh = c.GetComponentInParent<DataHandler>();
                if (dh == null) continue;
                ApplyHit(dh, center, (relSpeed - ZakuProfile.RamMinSpeed) * 55f + 40f, Mathf.Min(16f, relSpeed * 0.9f), 0.30f);
            }
        }

        /// <summary>
        /// Collision hit using the larger of the contact's relative speed and the rig's own speed.
        /// It needs RamMinSpeed or above and a DataHandler on the other side. Damage is 45 per unit
        /// above the threshold plus 30.
        /// </summary>
        public void HandleCollision(Collision c)
        {
            if (!Converted || _dead) return;
            float relSpeed = Mathf.Max(c.relativeVelocity.magnitude, Mathf.Abs(_speed));
            if (relSpeed < ZakuProfile.RamMinSpeed) return;
            DataHandler dh = c.collider.GetComponentInParent<DataHandler>();
            if (dh == null) return;
            Vector3 pt = c.contacts.Length > 0 ? c.contacts[0].point : c.collider.bounds.center;
            ApplyHit(dh, pt, (relSpeed - ZakuProfile.RamMinSpeed) * 45f + 30f, relSpeed * 0.8f, 0.30f);
        }

        /// <summary>
        /// Shared hit path for every attack. It ignores null, self, dead and same-team targets, and
        /// keeps at most one hit per target every 0.3 s. Damage is capped at 900 and scaled by 0.8
        /// (at most 720), along the flat line from the rig. A non-kinematic target rig gets a
        /// velocity change of knock sideways and up times knock upward: knock 10 and up 0.5 give 10
        /// and 5.
        /// </summary>
        private void ApplyHit(DataHandler dh, Vector3 fromPoint, float damage, float knock, float up)
        {
            if (dh == null || dh == Data || dh.Dead) return;
            if (dh.team == Data.team) return;
            // The marker is set before the cooldown check, so repeats within 0.3 s still show it.
            _hitMarkerT = 0.24f;
            float now = Time.time;
            float last;
            if (_hitCd.TryGetValue(dh, out last) && now - last < 0.3f) return;
            _hitCd[dh] = now;

            Vector3 zp = _rb.position;
            Vector3 dir = (dh.mainRig != null ? dh.mainRig.position : fromPoint) - zp;
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.01f) dir = _rb.transform.forward;
            dir.Normalize();

            float dmg = Mathf.Min(900f, damage) * 0.8f;
            if (dh.healthHandler != null) dh.healthHandler.TakeDamage(dmg, dir, Unit, DamageType.Impact);
            Rigidbody trb = dh.mainRig;
            if (trb != null && !trb.isKinematic)
                trb.AddForce(dir * knock + Vector3.up * up * knock, ForceMode.VelocityChange);
        }

        /// <summary>
        /// Starts a punch unless on the 0.2 s cooldown or stomping. A hook uses the negative-x arm
        /// and a straight punch the other, and an arm mid-punch restarts only after 95%. A locked
        /// target within 12 times K across sets a downward aim of 0..42°. A target 3 below at 6
        /// across gives about 26.6°.
        /// </summary>
        private void StartPunch(bool hook)
        {
            if (_punchCd > 0f || _stompT >= 0f) return;
            int s = ArmOnSide(hook ? -1f : 1f);
            if (_punchT[s] >= 0f && _punchT[s] < 0.95f) return;
            _punchHook[s] = hook;
            _punchT[s] = 0f; _punchHit[s] = false; _punchCd = 0.2f;
            _punchAimDip[s] = 0f;
            var t = _lockTarget;
            if (t != null && !t.Dead && t.mainRig != null)
            {
                Vector3 from = _upper[s] != null ? _upper[s].position : _rb.position;
                Vector3 d = t.mainRig.position - from;
                Vector3 flat = new Vector3(d.x, 0f, d.z);
                float dist = flat.magnitude;
                if (dist > 0.2f && dist < 12f * ZakuProfile.K)
                    _punchAimDip[s] = Mathf.Clamp(-Mathf.Atan2(d.y, dist) * Mathf.Rad2Deg, 0f, 42f);
            }
        }

        /// <summary>
        /// Stomp with the positive-x leg, not during a stomp or a punch, with a 0.9 s cooldown. The
        /// foot blends from where it stands.
        /// </summary>
        private void StartStomp()
        {
            if (_stompCd > 0f || _stompT >= 0f) return;
            if (_punchT[0] >= 0f || _punchT[1] >= 0f) return;
            _stompLeg = LegOnSide(1f);
            _stompT = 0f; _stompHit = false; _stompCd = 0.9f;
            FootState fs = _footState[_stompLeg];
            fs.Blend = _foot[_stompLeg] != null ? _foot[_stompLeg].position : _rb.position;
            fs.HasBlend = true;
            _footState[_stompLeg] = fs;
        }

        /// <summary>
        /// Kick with the negative-x leg, blocked while either arm punches, with a 1.1 s cooldown.
        /// The foot blends from where it stands.
        /// </summary>
        private void StartKick()
        {
            if (_kickCd > 0f || _kickT >= 0f) return;
            // no kick while a stomp is running
            if (_stompT >= 0f) return;
            if (_punchT[0] >= 0f || _punchT[1] >= 0f) return;
            _kickLeg = LegOnSide(-1f);
            _kickT = 0f; _kickHit = false; _kickCd = 1.1f;
            FootState fs = _footState[_kickLeg];
            fs.Blend = _foot[_kickLeg] != null ? _foot[_kickLeg].position : _rb.position;
            fs.HasBlend = true;
            _footState[_kickLeg] = fs;
        }

        /// <summary>
        /// First arm on the asked side; if none is, index 1 for positive and 0 for negative.
        /// </summary>
        private int ArmOnSide(float sign)
        {
            for (int i = 0; i < 2; i++) if (_arm[i].OutSign * sign > 0f) return i;
            return sign > 0f ? 1 : 0;
        }

        /// <summary>
        /// First leg whose hip offset lies on the asked side, else 0.
        /// </summary>
        private int LegOnSide(float sign)
        {
            for (int i = 0; i < 2; i++) if (_hipOff[i].x * sign > 0f) return i;
            return 0;
        }

        /// <summary>
        /// Sphere of 1.35 times K at the fist, pushed down by up to 0.6 times K as the aim dip
        /// reaches 42°. Hooks hit harder (460 against 380) and lift more. Shake and sound happen
        /// only on contact.
        /// </summary>
        private void PunchImpact(int s)
        {
            float k = ZakuProfile.K;
            Vector3 fist = _hand[s] != null ? _hand[s].position : _root.TransformPoint(new Vector3(0.7f * k, 2.2f * k, 1.6f * k));
            float dmg = _punchHook[s] ? 460f : 380f;
            float knock = (_punchHook[s] ? 15f : 12f) * k * 0.55f;
            float up = _punchHook[s] ? 0.85f : 0.55f;
            Vector3 impactPt = fist + Vector3.down * (0.6f * k) * (_punchAimDip[s] / 42f);
            var cols = Physics.OverlapSphere(impactPt, 1.35f * k, ~0, QueryTriggerInteraction.Ignore);
            bool any = false;
            for (int i = 0; i < cols.Length; i++)
            {
                var c = cols[i];
                if (c.transform.root == transform.root) continue;
                DataHandler dh = c.GetComponentInParent<DataHandler>();
                if (dh == null) continue;
                ApplyHit(dh, impactPt, dmg, knock, up);
                any = true;
            }
            if (any)
            {
                Shake(0.18f, 0.22f);
                if (_audio != null) _audio.PunchImpact();
            }
        }

        /// <summary>
        /// Ground box of half size 2.4 times K under the stomping foot for 620 damage. Dust, shake
        /// and sound happen whether or not anything is hit.
        /// </summary>
        private void StompImpact()
        {
            float k = ZakuProfile.K;
            Vector3 footPos = _foot[_stompLeg] != null ? _foot[_stompLeg].position : _rb.position;
            Vector3 center = new Vector3(footPos.x, _groundY + 0.3f * k, footPos.z);
            StompBox(center, new Vector3(2.4f, 0.9f, 2.4f) * k, 620f, 14f * k * 0.6f);
            for (int i = -1; i <= 1; i++)
                EmitDust(new Vector3(center.x + i * 1.2f * k, _groundY + 0.12f * k, center.z + i * 0.6f * k), 26f, 2.6f * k);
            Shake(0.35f, 0.32f);
            if (_audio != null) _audio.StompImpact();
        }

        /// <summary>
        /// Sphere of 1.5 times K just ahead of the kicking foot for 520 damage. Shake happens on
        /// contact; sound plays either way.
        /// </summary>
        private void KickImpact()
        {
            float k = ZakuProfile.K;
            Vector3 foot = _foot[_kickLeg] != null ? _foot[_kickLeg].position : _rb.position;
            Vector3 p = foot + fwdFlat() * (0.4f * k) + Vector3.up * (0.1f * k);
            var cols = Physics.OverlapSphere(p, 1.5f * k, ~0, QueryTriggerInteraction.Ignore);
            bool any = false;
            for (int i = 0; i < cols.Length; i++)
            {
                var c = cols[i];
                if (c.transform.root == transform.root) continue;
                DataHandler dh = c.GetComponentInParent<DataHandler>();
                if (dh == null) continue;
                ApplyHit(dh, p, 520f, 16f * k * 0.55f, 0.42f);
                any = true;
            }
            if (any) Shake(0.22f, 0.24f);
            if (_audio != null) _audio.KickImpact();
        }

        /// <summary>
        /// Flat facing of the body, or world forward when it points straight up or down.
        /// </summary>
        private Vector3 fwdFlat()
        {
            Vector3 f = _rb.transform.forward; f.y = 0f;
            return f.sqrMagnitude > 1e-4f ? f.normalized : Vector3.forward;
        }

        /// <summary>
        /// Four nozzles behind the back under _root: 0 and 1 outer and higher, 2 and 3 inner and
        /// lower, even indices on the −x side. One unparented world-space particle system has
        /// emission off, so particles come only from EmitJet. They grow then shrink, and fade in
        /// and out from pale yellow to deep red.
        /// </summary>
        private void EnsureJets()
        {
            float[] nx = { -0.565f, 0.565f, -0.280f, 0.280f };
            float[] ny = { 5.25f, 5.25f, 5.01f, 5.01f };
            float[] nz = { -1.175f, -1.175f, -1.230f, -1.230f };
            for (int i = 0; i < JetNozzleCount; i++)
            {
                var n = new GameObject("HZD_ZNozzle" + i);
                n.transform.SetParent(_root, false);
                n.transform.localPosition = new Vector3(nx[i], ny[i], nz[i]) * ZakuProfile.K;
                _nozzle[i] = n.transform;
            }

            var go = new GameObject("HZD_ZJets");
            go.transform.SetParent(null);
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main; main.loop = false; main.playOnAwake = false; main.simulationSpace = ParticleSystemSimulationSpace.World; main.maxParticles = 1600;
            main.startSpeed = 0f;
            main.duration = 4f;
            var emission = ps.emission; emission.enabled = false;

            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;

            var sz = ps.sizeOverLifetime; sz.enabled = true;
            AnimationCurve ac = new AnimationCurve();
            ac.AddKey(0f, 0.58f); ac.AddKey(0.18f, 0.85f); ac.AddKey(1f, 0.04f);
            sz.size = new ParticleSystem.MinMaxCurve(1f, ac);
            var col = ps.colorOverLifetime; col.enabled = true;
            Gradient g = new Gradient();
            g.SetKeys(new GradientColorKey[] {
                new GradientColorKey(new Color(1f, 0.94f, 0.70f), 0f),
                new GradientColorKey(new Color(1f, 0.52f, 0.16f), 0.16f),
                new GradientColorKey(new Color(0.92f, 0.14f, 0.05f), 0.5f),
                new GradientColorKey(new Color(0.4f, 0.03f, 0.01f), 1f) },
                new GradientAlphaKey[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.10f), new GradientAlphaKey(1f, 0.55f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(g);
            EnsureSoftDot();
            _jetMat = BuildParticleMaterial(true, _softDot);
            var psr = ps.GetComponent<ParticleSystemRenderer>();
            psr.material = _jetMat;
            psr.renderMode = ParticleSystemRenderMode.Billboard;
            psr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _jets = ps;
        }

        /// <summary>
        /// One-off burst: 20 particles from each outer nozzle and 12 from each inner, 64 in all.
        /// </summary>
        private void BurstJets()
        {
            EnsureJetsExists();
            for (int n = 0; n < JetNozzleCount; n++)
            {
                Vector3 origin = _nozzle[n].position;
                int burst = n < 2 ? 20 : 12;
                float len = n < 2 ? 1.8f : 1.35f;
                float size = n < 2 ? 0.85f : 0.55f;
                float side = n % 2 == 0 ? -1f : 1f;
                for (int i = 0; i < burst; i++)
                    EmitJet(origin, len, size, side);
            }
        }

        private void EnsureJetsExists()
        {
            if (_jets == null) EnsureJets();
        }

        /// <summary>
        /// One particle from a nozzle, aimed back along the body with a push outward on its side
        /// and slightly down. Speed and life scale with the square root of ZakuProfile.K, size with
        /// it directly.
        /// </summary>
        private void EmitJet(Vector3 origin, float len, float size, float side)
        {
            var ep = new ParticleSystem.EmitParams();
            ep.position = origin;
            Vector3 dir = _root.TransformDirection(new Vector3(
                side * UnityEngine.Random.Range(0.10f, 0.38f) + UnityEngine.Random.Range(-0.06f, 0.06f),
                UnityEngine.Random.Range(-0.36f, -0.04f), -1f).normalized);
            ep.velocity = dir * UnityEngine.Random.Range(9f, 16f) * (len * 0.5f) * Mathf.Sqrt(ZakuProfile.K);
            ep.startSize = UnityEngine.Random.Range(size * 0.85f, size * 1.7f) * ZakuProfile.K;
            ep.startLifetime = UnityEngine.Random.Range(0.26f, 0.58f) * Mathf.Sqrt(ZakuProfile.K);
            ep.startColor = new Color(1f, 0.90f, 0.72f, 1f);
            _jets.Emit(ep, 1);
        }

        /// <summary>
        /// While thrusting: 110 emission steps per second, carried fractionally and at most 6 per
        /// frame, each step one particle per nozzle. At 60 fps a frame gets 1 or 2 steps. Moving
        /// the system to nozzle 0 does not move particles already emitted in world space.
        /// </summary>
        private void UpdateJets(float dt)
        {
            if (!_thrustOn) return;
            _jets.transform.position = _nozzle[0].position;
            _jetCarry += 110f * dt;
            int n = Mathf.Min(6, (int)_jetCarry);
            _jetCarry -= n;
            for (int i = 0; i < n; i++)
                for (int k = 0; k < JetNozzleCount; k++)
                    EmitJet(_nozzle[k].position, k < 2 ? 1.7f : 1.3f, k < 2 ? 0.75f : 0.52f, k % 2 == 0 ? -1f : 1f);
        }

        /// <summary>
        /// Wind streak system, created on first need and alpha blended. Particles swell then shrink
        /// and fade in, hold, then fade out.
        /// </summary>
        private void EnsureWind()
        {
            if (_wind != null) return;
            var go = new GameObject("HZD_ZWind");
            go.transform.SetParent(null);
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main; main.loop = false; main.playOnAwake = false; main.simulationSpace = ParticleSystemSimulationSpace.World; main.maxParticles = 700;
            main.startSpeed = 0f;
            main.duration = 4f;
            var emission = ps.emission; emission.enabled = false;
            var sz = ps.sizeOverLifetime; sz.enabled = true;
            AnimationCurve ac = new AnimationCurve();
            ac.AddKey(0f, 0.25f); ac.AddKey(0.35f, 1f); ac.AddKey(1f, 0.15f);
            sz.size = new ParticleSystem.MinMaxCurve(1f, ac);
            var col = ps.colorOverLifetime; col.enabled = true;
            Gradient g = new Gradient();
            g.SetKeys(new GradientColorKey[] { new GradientColorKey(new Color(0.86f, 0.95f, 1f), 0f), new GradientColorKey(new Color(0.95f, 0.99f, 1f), 1f) },
                new GradientAlphaKey[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.85f, 0.25f), new GradientAlphaKey(0.55f, 0.7f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(g);
            EnsureSoftDot();
            _windMat = BuildParticleMaterial(false, _softDot);
            var psr = ps.GetComponent<ParticleSystemRenderer>();
            psr.material = _windMat;
            psr.renderMode = ParticleSystemRenderMode.Billboard;
            psr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _wind = ps;
        }

        /// <summary>
        /// Wind streaks appear only off the ground. The amount is the larger of 70% of the air
        /// speed blend and, in flight, 0.35 plus 0.65 of a gate. The gate opens as speed passes 1.2
        /// times WalkSpeed, over a span of 0.9 times FlightCruiseSpeed. With WalkSpeed 5 and cruise
        /// 40, speed 30 gives a gate of 24/36 ≈ 0.67 and an amount of 0.78. The rate is 12 + 46
        /// times the amount per second, up to 9 per frame.
        /// </summary>
        private void UpdateWind(float dt)
        {
            float spd = Mathf.Abs(_speed);
            float runGate = Mathf.Clamp01((spd - ZakuProfile.WalkSpeed * 1.2f) / (ZakuProfile.FlightCruiseSpeed * 0.9f));
            float fly01 = _grounded ? 0f : Mathf.Max(_airSpeedSmooth * 0.7f, _flightMode ? 0.35f + 0.65f * runGate : 0f);
            if (fly01 <= 0.03f) return;
            EnsureWind();
            float speedRef = spd > 0.1f ? spd : (_flightVel.magnitude > 0.1f ? _flightVel.magnitude : 0f);
            if (speedRef < 0.5f) return;
            _windCarry += (12f + 46f * fly01) * dt;
            int n = Mathf.Min(9, (int)_windCarry);
            _windCarry -= n;
            Quaternion yr = Quaternion.Euler(0f, _yaw, 0f);
            for (int i = 0; i < n; i++)
                EmitWind(yr, fly01, speedRef);
        }

        /// <summary>
        /// A streak is spawned in a box around the body (±1.9 times K across, 0.5 to 5.7 times K
        /// up, ±1.3 times K along). It is blown backward against the travel direction at 0.85 to
        /// 1.35 times the speed.
        /// </summary>
        private void EmitWind(Quaternion rot, float amt, float speed)
        {
            float k = ZakuProfile.K;
            Vector3 streamDir = _flightVel.magnitude > 0.3f ? _flightVel.normalized : rot * Vector3.forward;
            var ep = new ParticleSystem.EmitParams();
            Vector3 basePos = _rb != null ? _rb.position : transform.position;
            Vector3 rel = new Vector3(
                UnityEngine.Random.Range(-1f, 1f) * 1.9f,
                UnityEngine.Random.Range(-2.6f, 2.6f) + 3.1f,
                UnityEngine.Random.Range(-1.3f, 1.3f)) * k;
            ep.position = basePos + rot * rel;
            ep.velocity = -streamDir * UnityEngine.Random.Range(0.85f, 1.35f) * speed
                + Vector3.up * UnityEngine.Random.Range(-0.6f, 0.6f) * k;
            ep.startSize = UnityEngine.Random.Range(0.42f, 1.05f) * k;
            ep.startLifetime = UnityEngine.Random.Range(0.28f, 0.55f);
            ep.startColor = new Color(1f, 1f, 1f, Mathf.Clamp01(0.3f + 0.35f * amt));
            _wind.Emit(ep, 1);
        }

        /// <summary>
        /// Dust system: particles rise at 0.25, wander with noise, grow from 0.4 to 1.3, and fade
        /// in then out. Convert calls this once, and EmitDust calls it again if the system is
        /// missing.
        /// </summary>
        private void EnsureDust()
        {
            var go = new GameObject("HZD_ZDust");
            go.transform.SetParent(null);
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main; main.loop = false; main.playOnAwake = false; main.simulationSpace = ParticleSystemSimulationSpace.World; main.maxParticles = 400;
            main.startSpeed = 0f;
            var emission = ps.emission; emission.enabled = false;
            var vel = ps.velocityOverLifetime; vel.enabled = true; vel.space = ParticleSystemSimulationSpace.World;
            vel.y = new ParticleSystem.MinMaxCurve(0.25f);
            var noise = ps.noise; noise.enabled = true; noise.strength = new ParticleSystem.MinMaxCurve(0.25f);
            var sz = ps.sizeOverLifetime; sz.enabled = true;
            AnimationCurve ac = new AnimationCurve(); ac.AddKey(0f, 0.40f); ac.AddKey(1f, 1.30f);
            sz.size = new ParticleSystem.MinMaxCurve(1f, ac);
            var col = ps.colorOverLifetime; col.enabled = true;
            Gradient g = new Gradient();
            g.SetKeys(new GradientColorKey[] { new GradientColorKey(new Color(0.66f, 0.58f, 0.44f), 0f) },
                new GradientAlphaKey[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.9f, 0.25f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(g);
            EnsureSoftDot();
            _dustMat = BuildParticleMaterial(false, _softDot);
            var psr = ps.GetComponent<ParticleSystemRenderer>();
            psr.material = _dustMat;
            psr.renderMode = ParticleSystemRenderMode.Billboard;
            psr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _dust = ps;
        }

        /// <summary>
        /// Builds the shared sprite once. Alpha is full inside 8% of the radius and falls smoothly
        /// to zero at the edge. It is reshaped by a²·0.85 + a·0.15, mipmapped, with clamped edges.
        /// </summary>
        private void EnsureSoftDot()
        {
            if (_softDot != null) return;
            const int n = 64;
            var t = new Texture2D(n, n, TextureFormat.RGBA32, true);
            t.wrapMode = TextureWrapMode.Clamp;
            Color[] px = new Color[n * n];
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    float u = (x + 0.5f) / n * 2f - 1f, v = (y + 0.5f) / n * 2f - 1f;
                    float r = Mathf.Sqrt(u * u + v * v);
                    float a = Mathf.Clamp01(1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.08f, 1f, r)));
                    px[y * n + x] = new Color(1f, 1f, 1f, a * a * 0.85f + a * 0.15f);
                }
            }
            t.SetPixels(px);
            t.Apply();
            _softDot = t;
        }

        /// <summary>
        /// Cached particle shaders, and whether each search has run, so a failed search is not
        /// repeated.
        /// </summary>
        private static Shader _sAdd, _sAlpha;
        private static bool _sAddTried, _sAlphaTried;

        /// <summary>
        /// First looks through loaded particle renderers for a shader named with "Particle" and
        /// without "Premultiply". For additive it wants one naming "Additive"; otherwise one naming
        /// "Alpha" but not "Additive". Failing that, it tries the listed built-in names with
        /// Shader.Find. The result is cached even when null.
        /// </summary>
        private static Shader PickParticleShader(bool additive)
        {
            if (additive ? _sAddTried : _sAlphaTried)
                return additive ? _sAdd : _sAlpha;
            Shader result = additive ? _sAdd : _sAlpha;
            try
            {
                var renderers = Resources.FindObjectsOfTypeAll<ParticleSystemRenderer>();
                for (int i = 0; i < renderers.Length; i++)
                {
                    var m = renderers[i].sharedMaterial;
                    if (m == null || m.shader == null) continue;
                    string n = m.shader.name ?? "";
                    if (n.IndexOf("Particle", StringComparison.OrdinalIgnoreCase) < 0
                        || n.IndexOf("Premultiply", StringComparison.OrdinalIgnoreCase) >= 0)
                        continue;
                    if (additive ? n.IndexOf("Additive", StringComparison.OrdinalIgnoreCase) >= 0
                                 : n.IndexOf("Alpha", StringComparison.OrdinalIgnoreCase) >= 0
                                   && n.IndexOf("Additive", StringComparison.OrdinalIgnoreCase) < 0)
                    { result = m.shader; break; }
                }
            }
            catch { }
            string[] candidates = additive
                ? new[] { "Particles/Additive (Soft)", "Particles/Additive",
                          "Mobile/Particles/Additive", "Legacy Shaders/Particles/Additive", "Particles/Standard Unlit" }
                : new[] { "Particles/Alpha Blended",
                          "Mobile/Particles/Alpha Blended", "Legacy Shaders/Particles/Alpha Blended", "Particles/Standard Unlit", "Sprites/Default" };
            if (result == null)
                for (int i = 0; i < candidates.Length; i++)
                {
                    var sh = Shader.Find(candidates[i]);
                    if (sh != null) { result = sh; break; }
                }
            if (additive) { _sAdd = result; _sAddTried = true; } else { _sAlpha = result; _sAlphaTried = true; }
            CarLog.Log("[Zaku] particle shader (" + (additive ? "add" : "alpha") + "): "
                + (result != null ? result.name : "none -> Standard fallback"));
            return result;
        }

        /// <summary>
        /// Particle material from the picked shader. With none, it uses Standard with blending set
        /// by hand: One/One for additive, SrcAlpha/OneMinusSrcAlpha otherwise, no depth writes. The
        /// sprite goes on _MainTex or _BaseMap, whichever exists. The tint is white, and it draws
        /// in the transparent queue.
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
                m.SetInt("_SrcBlend", additive ? (int)UnityEngine.Rendering.BlendMode.One : (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                m.SetInt("_DstBlend", additive ? (int)UnityEngine.Rendering.BlendMode.One : (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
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
            m.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
            return m;
        }

        /// <summary>
        /// Emits round(count) dust particles near the origin. They are kicked backward relative to
        /// the body's facing, sideways at random and upward. Speed and life scale with the square
        /// root of ZakuProfile.K.
        /// </summary>
        private void EmitDust(Vector3 origin, float count, float size)
        {
            if (_dust == null) EnsureDust();
            int n = Mathf.RoundToInt(count);
            Vector3 fwd = _root.forward, right = _root.TransformDirection(Vector3.right);
            float k = ZakuProfile.K;
            for (int i = 0; i < n; i++)
            {
                var ep = new ParticleSystem.EmitParams();
                ep.position = origin + UnityEngine.Random.insideUnitSphere * 0.2f * k;
                ep.velocity = (-fwd * UnityEngine.Random.Range(0.2f, 1.2f) + right * UnityEngine.Random.Range(-1f, 1f) + Vector3.up * UnityEngine.Random.Range(0.4f, 1.4f)) * Mathf.Sqrt(k);
                ep.startSize = UnityEngine.Random.Range(size * 0.5f, size * 1.2f);
                ep.startLifetime = UnityEngine.Random.Range(0.7f, 1.6f) * Mathf.Sqrt(k);
                ep.startColor = new Color(0.66f, 0.58f, 0.44f, UnityEngine.Random.Range(0.3f, 0.5f));
                _dust.Emit(ep, 1);
            }
        }

        /// <summary>
        /// Death handler, runs once. The shell goes to layer 9 and the body is frozen. The corpse
        /// fall starts from the current pose toward face-down on the heading, with a random 5–13°
        /// roll either way. A blast and sound play, and a driven rig tells CarManager and ends the
        /// drive.
        /// </summary>
        private void OnDied()
        {
            if (_dead) return;
            _dead = true;
            CarLog.Log("[Zaku] destroyed");
            if (_shell != null) for (int i = 0; i < _shell.Length; i++) if (_shell[i] != null) _shell[i].gameObject.layer = 9;
            _rb.isKinematic = true; _rb.useGravity = false;
            _rb.velocity = Vector3.zero; _rb.angularVelocity = Vector3.zero;

            _corpsePhase = 0;
            _corpseVy = -1.5f;
            _corpsePos = _rb.position;
            _corpseFloor = _groundY;
            _corpseT = 0f;
            _corpseFrom = _rb.rotation;
            float yaw = _rb.rotation.eulerAngles.y;
            float roll = UnityEngine.Random.Range(5f, 13f) * (UnityEngine.Random.value < 0.5f ? -1f : 1f);
            // A 90° pitch about the heading's right axis lays the body face-down.
            _corpseTo = Quaternion.Euler(0f, yaw, 0f) * Quaternion.Euler(90f, 0f, roll);

            CarHooks.SpawnBlast(_rb.position + Vector3.up * (2.2f * ZakuProfile.K), 2.4f);
            if (_audio != null) _audio.Boom(0f);
            if (Driving)
            {
                if (CarManager.Instance != null) CarManager.Instance.OnZakuDied(this);
                EndDrive();
            }
        }

        /// <summary>
        /// Corpse motion, with the floor re-probed from static surfaces up to 140 times K below on
        /// each step. Phase 0 falls from −1.5 under 21 per second squared while tipping over 0.75
        /// s. At 0.2 times K above the floor it kicks dust and moves to phase 1, which settles onto
        /// the floor while finishing the tip over 0.4 s. The body is then parked, and phase 2 stops
        /// all updates.
        /// </summary>
        private void CorpseStep(float dt)
        {
            if (_corpsePhase >= 2 || _rb == null) return;
            if (dt <= 0f) return;
            float k = ZakuProfile.K;
            GroundInfo g;
            if (TryDeckFrom(_corpsePos + Vector3.up * (4f * k), 140f * k, out g)) _corpseFloor = g.Point.y;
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
                    CarLog.Log("[Zaku] wreck hit the deck at " + _corpsePos);
                }
            }
            else
            {
                _corpseT = Mathf.Min(1f, _corpseT + dt / 0.40f);
                float a = Mathf.SmoothStep(0f, 1f, _corpseT);
                _rb.rotation = Quaternion.Slerp(_corpseLand, _corpseTo, a);
                Vector3 p = _corpsePos;
                p.y = Mathf.Lerp(_corpsePos.y, _corpseFloor + 0.02f * k, a);
                _rb.position = p;
                if (_corpseT >= 1f)
                {
                    ParkCorpseOnDeck();
                    _corpsePhase = 2;
                    CarLog.Log("[Zaku] wreck parked face-down on the deck");
                }
            }
        }

        /// <summary>
        /// Moves the body up or down so the bottom of the pelvis mesh's world bounds sits on the
        /// floor. Skipped without a renderer or with empty bounds.
        /// </summary>
        private void ParkCorpseOnDeck()
        {
            if (_root == null || _pelvis == null) return;
            var mr = _pelvis.GetComponent<MeshRenderer>();
            if (mr == null) return;
            Bounds b = mr.bounds;
            if (b.size.sqrMagnitude < 1e-6f) return;
            float shift = _corpseFloor - b.min.y;
            Vector3 p = _rb.position; p.y += shift; _rb.position = p;
            _corpsePos = p;
            CarLog.Log("[Zaku] wreck seat " + shift.ToString("F2"));
        }

        /// <summary>
        /// Limb parts per side: index 0 from the "_L" parts, 1 from "_R".
        /// </summary>
        [NonSerialized] private Transform[] _upper = new Transform[2], _fore = new Transform[2], _hand = new Transform[2];
        [NonSerialized] private Transform[] _thigh = new Transform[2], _shin = new Transform[2], _foot = new Transform[2];
        /// <summary>
        /// Hip and shoulder offsets are from the pelvis pivot; elbow and wrist offsets are from the
        /// joint above.
        /// </summary>
        [NonSerialized] private Vector3[] _hipOff = new Vector3[2], _shoulderOff = new Vector3[2], _elbowOff = new Vector3[2], _wristOff = new Vector3[2];
        [NonSerialized] private Quaternion _pelvisRestRot = Quaternion.identity;
        [NonSerialized] private LegData[] _leg = new LegData[2];
        [NonSerialized] private ArmData[] _arm = new ArmData[2];
        [NonSerialized] private FootState[] _footState = new FootState[2];

        /// <summary>
        /// Boost starts full.
        /// </summary>
        private float _boost = ZakuProfile.BoostMax;
        /// <summary>
        /// The rig starts grounded.
        /// </summary>
        private bool _grounded = true;
        /// <summary>
        /// −1 while alive, 0 falling, 1 settling, 2 parked.
        /// </summary>
        private int _corpsePhase = -1;
        /// <summary>
        /// Roll progress (−1 idle) and direction (±1).
        /// </summary>
        private float _spinT = -1f, _spinDir = 1f;
    }
}
