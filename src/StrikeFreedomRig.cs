/*
 * Turns a physics-driven TABS unit into a code-driven mech that uses a built model. The Start
 * coroutine waits for the unit's data and the model factory, then calls Convert. Convert strips
 * the ragdoll joints, freezes and reparents the limbs, and hides the original colliders and
 * renderers. It then builds the skeleton, shell, particles and audio, snaps the rig to the ground
 * and registers it in the shared All list. Of, OnEnable and OnDisable read and maintain that list,
 * and OnDestroy tears down the spawned effect objects. The AI helpers pick the nearest enemy and
 * limit how often the armour-hit sound plays.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace HorizonCar
{
    [DefaultExecutionOrder(-200)]
    public partial class StrikeFreedomRig : MonoBehaviour
    {
        // ---- identity ------------------------------------------------------
        public static StrikeFreedomRig Of(Unit u)
        {
            // A null unit returns null at once. Otherwise Of scans All in order, skips destroyed
            // entries and returns the first rig bound to the unit, or null if none matches.
            if (u == null) return null;
            for (int k = 0; k < All.Count; k++)
                if (All[k] != null && All[k].Unit == u) return All[k];
            return null;
        }
        public Unit Unit { get; private set; }
        public DataHandler Data { get; private set; }
        /// <summary>
        /// Converted is set only at the very end of Convert, so it stays false after any abort or
        /// exception during conversion.
        /// </summary>
        public bool Converted { get; private set; }
        public bool Driving { get; private set; }
        // current driver, null when unoccupied.
        public Landfall.TABS.Unit Driver { get; private set; }
        public float CurrentSpeed => _speed;
        public float Throttle => _throttle;
        public bool Grounded => _grounded;
        public float VerticalSpeed => _vy;
        public bool Thrusting => _thrustOn;
        /// <summary>
        /// Boost01 is the boost reserve as a fraction of the profile maximum. For example, if
        /// BoostMax were 100 and _boost were 25, it would report 0.25.
        /// </summary>
        public float Boost01 => _boost / StrikeFreedomProfile.BoostMax;
        public float Yaw => _yaw;
        /// <summary>
        /// StrikeFreedomPosition falls back to the transform until Convert assigns _rb.
        /// </summary>
        public Vector3 StrikeFreedomPosition => _rb != null ? _rb.position : transform.position;
        /// <summary>
        /// AutoDriving is true only while a battle is armed, the rig is alive and no driver
        /// occupies it.
        /// </summary>
        public bool AutoDriving => _battleArmed && !_dead && !Driving;

        // ---- unit data -----------------------------------------------------
        private Rigidbody _rb;
        private PossesionCamera _possCam;
        private bool _cockpitOn;
        private Vector3 _possHomePos;
        private Quaternion _possHomeRot;
        private Transform[] _cockpitHide;
        private GameObject _cockpitGo;
        // ---- AI combat pursuit ---------------------------------------------
        private float _aiDiveUntil;
        private float _aiDiveNext;
        private float _aiBreakUntil;
        private MouseLook _ml;
        private Transform _charForward;
        private Transform _groundedForward;
        private Collider[] _disabledColliders;
        private Renderer[] _hiddenRenderers;
        private BoxCollider[] _shell;
        private Transform _root;
        private Transform _seat;
        private StrikeFreedomAudio _audio;
        private Transform _pelvis;
        private Transform _head;
        private Dictionary<string, Transform> _partGo;
        private Vector3 _neckOff;
        private float _hipRest;
        private float _hIdle, _hWalk, _hRun, _hAir;
        private float _yaw, _speed, _vy;
        private float _holdW;                   // hold-W timer for walk→run
        private float _throttle;
        private float _phase;
        private float _hipHSmooth, _speedNSmooth, _air01, _airSpeedSmooth;
        private float _legReach, _legSplayB, _soleB, _airSplayB, _airDropB, _airDropNow;
        private float _groundY;

        private bool _dead;
        private bool _battleArmed;
        private bool _thrustOn;
        private const float SwitchDuration = 0.55f;
        // ---- corpse sink state ----------------------------------------------
        private float _corpseVy;
        private Vector3 _corpsePos;
        private float _corpseT;
        private float _corpseFloor;
        private Quaternion _corpseFrom, _corpseTo, _corpseLand;

        // ---- flight-mode state ---------------------------------------------
        private bool _flightMode;
        private bool _flightExit;
        private float _hoverY, _diveAim01, _pitchBase, _flight01;
        private float _bankSmooth, _bankLag;
        private float _speedLine01;
        // ---- torso cosmetic wag ---------------------------------------------
        private float _torsLean, _torsLeanV;
        private float _torsTwist, _torsTwistV;
        private float _torsRoll, _torsRollV;
        private Vector3 _flightVel;
        private float _spinAngle;
        private float _spinLean01;
        // melee attack state
        private float _punchCd, _stompCd;
        private int _stompLeg;                   // 0=left 1=right foot
        private bool _stompHit;
        private float _kickCd;
        private int _kickLeg;
        private bool _kickHit;
        // ---- AI combat pursuit ---------------------------------------------
        private DataHandler _aiTarget;
        private float _aiScanAt;
        private bool _aiAirPhase;
        private float _armorSfxAt;
        private float _camSnapAt;
        private float _aiWaveSeed;
        private float _aiSpacePulse;
        private float _aiDodgeUntil;
        private float _aiDodgeReady;
        private float _aiDodgeSide;
        private float _aiDodgeSpace;
        private float _aiAttackAt;
        private int _aiSwing;
        private float _aiStuckAt, _aiLastDist, _aiReverseUntil;
        private float _aiFlightAt;
        private float _aiWeaponAt;
        private float _aiFunnelAt;
        private float _aiRocketAt;
        private float _aiFireUntil, _aiFireNext;
        // ---- AI melee bridge requests --------------------------------------
        private bool _aiReqKick, _aiReqStomp, _aiReqFlight, _aiReqBarrage;
        // ---- weapons -------------------------------------------------------
        private int _weapon;
        private Vector3 _aimBody;
        private float _aimW;
        private bool _hasAim;
        private Vector3 _aimPointW;
        private int _swingKind;
        private bool _swingHit;
        private float _swingCd;
        private int _combo;
        private float _comboT;
        private float _gunCd;
        private int _gunHand;
        private const int SaberTrailMax = 16;
        private Transform _trailGo;
        private Mesh _trailMesh;
        private MeshRenderer _trailMr;
        private float _trailDrain;
        private bool _prevWDown;
        private bool _runToggle;
        // ---- recoil / shake / kick ----------------------------------------
        private float _shakeT, _shakeDur, _shakeMag;
        private float _recKickT, _recKickDur, _recKickAmt;
        private float _hitMarkerT;
        private bool _shakeApplied;
        private Transform _shakeCam;
        private Vector3 _shakeLocalPos;
        private Quaternion _shakeLocalRot;
        private Vector3 _shakePos;
        private Quaternion _shakeRot = Quaternion.identity;
        private Landfall.TABS.GameState.GameStateManager _gsm;
        private float _prevSpace;
        // ---- particles -----------------------------------------------------
        private ParticleSystem _jets, _dust, _booms, _wind, _flash;
        private Material _jetMat, _dustMat, _boomMat, _windMat, _flashMat;
        private const int JetNozzleCount = 4;

        private float _jetCarry, _windCarry;
        private bool _dashOn;
        private float _dashCarry;

        // ---- camera --------------------------------------------------------
        private Vector3 _camBaseOffset;
        private float _camPull;
        private static Texture2D _softDot, _jetFlame;

        private const float LaserHoldTime = 0.24f;

        // ---- separation pods -----------------------------------------------
        private Transform _funnelRoot;
        private MeshRenderer[][] _funnelPodRend;
        private float _funnelPhase;
        private float _funnelT;
        private float _funnelTuck;
        private float _funnelCd;
        private float _funnelAutoT;

        private static Material _funnelBodyMat, _funnelNoseMat, _funnelFinMat;

        private float _streakGlow;

        private Transform _wingWebRoot;
        private float _wingWebGlow, _wingWebFlow;
        private static Texture2D _wingWebTex;

        private Transform _lwRoot;
        private Transform[] _lwBlade;
        private Mesh[] _lwMesh;
        private Material[] _lwMat;
        private Vector2[][] _lwBaseUv;
        private Vector2[][] _lwUv;
        private float[] _lwPhase;
        private float[] _lwAng;
        private byte[] _lwSet;
        private Light[] _lwLamp;
        private int _lwBuilt;
        private float _lwFlow;
        private static Texture2D _lwTex;
        private float[][] _lwGapDeg;
        private float[][] _lwGapDeg2;

        // per-Freedom missile cooldown
        private const float MissileCooldown = 16f;
        private float _missileCd;
        private const int MissileCount = 30;
        private Coroutine _barrageCo;

        private Transform _eyeL, _eyeR;

        private bool _lightsOn;
        private Transform _backpack;
        /// <summary>
        /// Both arrays are created with three empty slots. Each list inside must still be allocated
        /// before use.
        /// </summary>
        private System.Collections.Generic.List<UnityEngine.Transform>[] _wingBlade = new System.Collections.Generic.List<UnityEngine.Transform>[3];
        private System.Collections.Generic.List<float>[] _wingBladeAng = new System.Collections.Generic.List<float>[3];
        private float _wingSpread;
        private const int SfBladeCount = 4;
        private Transform _wingExpanded;
        private Material[] _wingExpandedMats;
        private bool _wingExpandedShown;
        private Transform _wingFunnel;
        private bool _wingFunnelShown;

        // ---- target lock HUD ------------------------------------------------
        private DataHandler _lockTarget;
        private float _lockScanT;
        private GUIStyle _hudText, _hudWarn, _hudTextR, _hudSmall;
        private SavedDriver _saved;

        private const float AimSightLift = 0.12f;
        private GroundInfo _ground;
        private float _placeGroundT;
        private bool _placementPoseStarted;
        private const float CamPullBack = 0.5f;   // metres
        private const float CamPullRise = 0.18f;
        private const float CamPullTime = 0.4f;
        private static GameObject _vanillaBoom;
        private static bool _vanillaBoomResolved;

        private const float SfFunnelHalfLen = 0.40f;
        private const float SfFunnelRad = 0.22f;
        private const float SfFunnelNose = 0.68f;

        private static Shader _sAdd, _sAlpha;
        private static bool _sAddTried, _sAlphaTried;

        private const int WingWebGaps = 6;
        private const int WingWebSlats = 5;

        private const float WingWebOpacity = 0.72f;
        private const float WingWebFlowSpeed = 0.55f;
        private const float WingWebScanR0 = 2.2f, WingWebScanR1 = 9.6f;

        private const int LwMaxPerSide = 7;
        private const int LwRows = 12, LwCols = 7;
        private const float LwFlowSpeed = 0.85f;
        private const float LwRoot = 1.4f, LwLen = 12.8f;
        private const float LwWidthRatio = 0.22f;
        private const float LwBow = 0.18f;
        private const int LightWingSets = 2;

        private void OnAiDamaged()
        {
            // Records when the last hit arrived so the AI code can react to it.
            _aiHitAt = Time.time;
            if (_audio != null && Time.time >= _armorSfxAt)
            {
                // Limits the impact sound to one play per 0.22 s. For hits at 0.00, 0.10 and 0.25
                // s, it plays at 0.00 and 0.25 only.
                _armorSfxAt = Time.time + 0.22f;
                _audio.PunchImpact();
            }
        }

        private static bool IsMech(DataHandler dh)
        {
            // The null-checked chain makes IsMech return false for a missing handler, unit or
            // blueprint instead of throwing.
            UnitBlueprint bp = dh != null && dh.unit != null ? dh.unit.unitBlueprint : null;
            return bp != null && CarContent.IsAnyMechBlueprint(bp);
        }

        // Keeps the current target unless a clearly closer enemy is found.
        private void ScanAiTarget()
        {
            DataHandler current = _aiTarget;
            // The current target's squared distance becomes float.MaxValue when the target is
            // gone, dead or has no main rig, so any enemy found will replace it.
            float currentDist = current != null && !current.Dead && current.mainRig != null
                ? (current.mainRig.position - _rb.position).sqrMagnitude
                : float.MaxValue;
            DataHandler best = null;
            float bestDist = float.MaxValue;
            // The 900 m second pass runs only if the 300 m pass found no valid enemy.
            for (int pass = 0; pass < 2 && best == null; pass++)
            {
                // A layer mask of -1 queries every layer, and triggers are ignored. A unit with
                // several colliders is seen several times, but each copy gives the same distance,
                // so the result does not change.
                foreach (Collider col in Physics.OverlapSphere(_rb.position, pass == 0 ? 300f : 900f, -1, QueryTriggerInteraction.Ignore))
                {
                    DataHandler dh = col.GetComponentInParent<DataHandler>();
                    // Skips the rig's own unit, dead units, units without a main rig and
                    // teammates.
                    if (dh == null || dh == Data || dh.Dead || dh.mainRig == null || dh.team == Data.team) continue;
                    float d = (dh.mainRig.position - _rb.position).sqrMagnitude;
                    if (d < bestDist)
                    {
                        bestDist = d;
                        best = dh;
                    }
                }
            }
            // The comparison uses squared distances, so the 1.7 factor means about 1.3 times in
            // real distance, and 810000 is 900 squared. With the current target at 100 m (10000),
            // a new one at 80 m (6400 × 1.7 = 10880) does not replace it, but one at 70 m (8330)
            // does. If nothing is found, the current target is kept only while it is within 900 m;
            // otherwise the result is null.
            _aiTarget = currentDist <= bestDist * 1.7f && currentDist < 810000f ? current : best;
        }

        private IEnumerator Start()
        {
            // The unit may not have its data and main rig yet, so they are polled below.
            Unit = GetComponent<Landfall.TABS.Unit>();
            float timeout = 8f;
            // Unscaled time keeps this wait running when the time scale is zero. It gives up after
            // about 8 s of real time.
            while (timeout > 0f)
            {
                timeout -= Time.unscaledDeltaTime;
                if (Unit != null && Unit.data != null && Unit.data.mainRig != null) break;
                yield return null;
            }
            Data = Unit != null ? Unit.data : null;
            // Aborting here leaves Converted false, so the rig never joins All.
            if (Data == null || Data.mainRig == null)
            {
                CarLog.Error("[StrikeFreedom] missing data/mainRig, aborting");
                yield break;
            }
            // A fixed 1.1 s real-time pause runs before the model factory is polled.
            yield return new WaitForSecondsRealtime(1.1f);
            timeout = 30f;
            // The loop pumps the shared model factory every 0.15 s of real time until it reports
            // ready or failed.
            while (timeout > 0f && !StrikeFreedomModelFactory.IsReady && !StrikeFreedomModelFactory.HasFailed)
            {
                StrikeFreedomModelFactory.PumpBuild();
                yield return new WaitForSecondsRealtime(0.15f);
            }
            // A final pump of the body factory and of both wing models runs just before Convert
            // reads their results.
            StrikeFreedomModelFactory.PumpBuild();
            StrikeFreedomWingModel.Open.PumpBuild();
            StrikeFreedomWingModel.Funnel.PumpBuild();
            try
            {
                // Convert throws when the build is not ready. That exception, and any other
                // conversion error, is logged here rather than rethrown.
                Convert();
            }
            catch (Exception ex)
            {
                CarLog.Error("[StrikeFreedom] conversion failed: " + ex);
            }
        }

        private void OnEnable()
        {
            // Re-registers only after conversion. The Contains check avoids a duplicate, because
            // Convert already adds the rig once.
            if (Converted && !All.Contains(this)) All.Add(this);
        }

        private void OnDisable()
        {
            All.Remove(this);
        }

        private void OnDestroy()
        {
            // Index h covers the two hands. Each hand's beam flags are cleared and its laser,
            // charge orb and lamp objects are destroyed.
            for (int h = 0; h < 2; h++)
            {
                _laserOn[h] = false;
                _pressOn[h] = false;
                _chargeSnd[h] = false;
                Kill(_laserGlow[h]); _laserGlow[h] = null;
                Kill(_laserCore[h]); _laserCore[h] = null;
                Kill(_laserLamp[h]); _laserLamp[h] = null;
                Kill(_chargeOrb[h]); _chargeOrb[h] = null;
                Kill(_chargeLamp[h]); _chargeLamp[h] = null;
                _chargeOrbMr[h] = null;
            }
            // Destroys each funnel's two beam objects and drops its references to the pod, orb and
            // lamp. The whole funnel hierarchy is then destroyed through _funnelRoot.
            for (int p = 0; p < StrikeFreedomProfile.FunnelCount; p++)
            {
                Kill(_funnelBeamG[p]); _funnelBeamG[p] = null;
                Kill(_funnelBeamC[p]); _funnelBeamC[p] = null;
                _funnelPod[p] = null;
                _funnelOrb[p] = null;
                _funnelLamp[p] = null;
            }
            if (_funnelRoot != null)
            {
                Destroy(_funnelRoot.gameObject);
                _funnelRoot = null;
            }
            Kill(_jets); _jets = null;
            Kill(_booms); _booms = null;
            Kill(_wind); _wind = null;
            Kill(_dust); _dust = null;
            Kill(_flash); _flash = null;
            Kill(_trailGo); _trailGo = null;
            _trailMesh = null;
            _trailMr = null;
            // Clears both trail point buffers for each of the two trails.
            _trailA[0].Clear();
            _trailB[0].Clear();
            _trailA[1].Clear();
            _trailB[1].Clear();
        }

        private static void Kill(Component c)
        {
            // Kill destroys the component's whole GameObject, not just the component.
            if (c != null) Destroy(c.gameObject);
        }

        // ==================================================================
        // BUILD
        // ==================================================================

        private void Convert()
        {
            // The guard makes repeat calls do nothing once conversion has finished.
            if (Converted) return;
            _rb = Data.mainRig;
            _possCam = Unit.GetComponentInChildren<PossesionCamera>();
            if (_possCam != null)
            {
                // Saves the camera's home pose and scales the driving offset by the profile factor
                // K.
                _possHomePos = _possCam.transform.localPosition;
                _possHomeRot = _possCam.transform.localRotation;
                _camBaseOffset = CamDriveOffset * StrikeFreedomProfile.K;
                _possCam.thirdPersonOffset = _camBaseOffset;
                _ml = _possCam.GetComponent<MouseLook>();
            }
            _charForward = Data.characterForwardObject;
            _groundedForward = Data.groundedMovementDirectionObject;

            // Removing every joint stops the ragdoll constraints from pulling the limbs once the
            // code moves the rig directly.
            foreach (Joint j in GetComponentsInChildren<Joint>(true))
                Destroy(j);

            Rigidbody[] bodies = GetComponentsInChildren<Rigidbody>(true);
            int limbs = 0;
            for (int k = 0; k < bodies.Length; k++)
            {
                // Every rigidbody except the main rig is made kinematic and reparented under it,
                // keeping its world pose, so it simply follows the main rig's transform.
                if (bodies[k] == _rb) continue;
                bodies[k].isKinematic = true;
                if (bodies[k].transform.parent != _rb.transform)
                    bodies[k].transform.SetParent(_rb.transform, true);
                limbs++;
            }
            foreach (SpawnFreezeBody sfb in GetComponentsInChildren<SpawnFreezeBody>(true))
                Destroy(sfb);
            CarLog.Log("[StrikeFreedom] joints removed, kinematic limbs: " + limbs);

            // The original colliders and renderers are disabled, not destroyed. Their arrays keep
            // references to them.
            _disabledColliders = GetComponentsInChildren<Collider>(true);
            for (int k = 0; k < _disabledColliders.Length; k++) _disabledColliders[k].enabled = false;
            _hiddenRenderers = GetComponentsInChildren<Renderer>(true);
            for (int k = 0; k < _hiddenRenderers.Length; k++) _hiddenRenderers[k].enabled = false;

            // The main rig becomes kinematic, with gravity and drag off. From here on its position
            // and rotation are set by code.
            _rb.mass = 3200f;
            _rb.drag = 0f;
            _rb.angularDrag = 0f;
            _rb.useGravity = false;
            _rb.isKinematic = true;
            _rb.interpolation = RigidbodyInterpolation.None;
            _rb.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
            _rb.constraints = RigidbodyConstraints.None;

            // Every built part hangs under this child of the main rig, at unit local scale.
            GameObject rootGo = new GameObject("HZD_StrikeFreedomRoot");
            rootGo.transform.SetParent(_rb.transform, false);
            rootGo.transform.localScale = Vector3.one;
            _root = rootGo.transform;
            CarLog.Log("[StrikeFreedom] rig scale: prefab=" + _rb.transform.lossyScale + " rig=" + _root.lossyScale);

            StrikeFreedomBuild sf = StrikeFreedomModelFactory.Get();
            // Thrown when the factory has no parts. Start catches it, and Converted stays false.
            if (sf == null || sf.Parts.Count == 0)
                throw new InvalidOperationException("StrikeFreedom build not ready");
            // The skeleton is built before the shell, and the shell is given the main rig's layer.
            BuildSkeleton(sf);
            BuildShell(_rb.gameObject.layer);
            EnsureJets();
            EnsureDust();
            // An audio failure is logged but does not stop conversion, so _audio may be null
            // afterwards.
            try
            {
                _audio = _root.gameObject.AddComponent<StrikeFreedomAudio>();
                _audio.Init(this);
                _audio.AttachFeet(_foot[0], _foot[1]);
            }
            catch (Exception ex)
            {
                CarLog.Error("[StrikeFreedom] audio init failed (continuing): " + ex);
            }

            _yaw = _rb.rotation.eulerAngles.y;
            GroundInfo g;
            // Probes from 2K above the rig over a distance of 8K. On a hit, it records the ground
            // height and drops the rig onto it; on a miss, the height is left unchanged.
            if (TryGroundFrom(_rb.position + Vector3.up * (2f * StrikeFreedomProfile.K), 8f * StrikeFreedomProfile.K, out g))
            {
                _groundY = g.Point.y;
                _rb.position = new Vector3(_rb.position.x, g.Point.y, _rb.position.z);
            }
            // The rotation is flattened to yaw only and copied to both movement direction objects
            // so they agree with the rig.
            Quaternion rot = Quaternion.Euler(0f, _yaw, 0f);
            _rb.rotation = rot;
            if (_charForward != null)
            {
                _charForward.rotation = rot;
                _charForward.position = _rb.position;
            }
            if (_groundedForward != null)
            {
                _groundedForward.rotation = rot;
                _groundedForward.position = _rb.position;
            }
            // Resetting the feet and running one 1/60 s animation step at zero speed poses the
            // model before the first frame.
            ResetFeet();
            Animate(1f / 60f, 0f, 0f, 0f, rot * Vector3.forward);

            GameObject seatGo = new GameObject("HZD_GSeat");
            seatGo.transform.SetParent(_root, false);
            // The seat sits 4.55 units up and 0.1 forward, scaled by K.
            seatGo.transform.localPosition = new Vector3(0f, 4.55f, 0.1f) * StrikeFreedomProfile.K;
            _seat = seatGo.transform;
            if (Data.healthHandler != null)
            {
                // Links the unit's death and damage events to this rig.
                Data.healthHandler.AddDieAction(new Action(OnDied));
                Data.healthHandler.AssignDamageAction(new Action(OnAiDamaged));
            }
            // These run last, so Of and OnEnable never see a partly built rig.
            Converted = true;
            All.Add(this);
            CarLog.Log("[StrikeFreedom] converted: " + Unit.name);
        }

        // Orthonormal frame looking along the bone with the hinge axis kept in-plane.
        private static Quaternion BoneFrame(Vector3 boneDir, Vector3 hingeAxis)
        {
            Vector3 fwd = boneDir.normalized;
            // Projecting the hinge axis onto the plane normal to the bone keeps the side axis
            // perpendicular. World right is the fallback when the hinge is parallel to the bone.
            // For a bone pointing down (0,-1,0) with hinge right, side is right and up is
            // Cross(down, right) = (0,0,1).
            Vector3 side = Vector3.ProjectOnPlane(hingeAxis, fwd);
            if (side.sqrMagnitude < 1e-08f) side = Vector3.ProjectOnPlane(Vector3.right, fwd);
            side.Normalize();
            Vector3 up = Vector3.Cross(fwd, side).normalized;
            return Quaternion.LookRotation(fwd, up);
        }

        private static Quaternion BindBoneFrame(Vector3 boneDir)
            => BoneFrame(boneDir, Vector3.right);

        private Quaternion MapBone(Quaternion bindQ, Vector3 targetDir, Quaternion baseRot)
            => MapBone(bindQ, targetDir, baseRot, Vector3.right);

        /// <summary>
        /// Carries the bind frame onto the target frame, inside baseRot. When bindQ is
        /// BindBoneFrame of the same direction and the hinge is right, the result is baseRot
        /// itself.
        /// </summary>
        private Quaternion MapBone(Quaternion bindQ, Vector3 targetDir, Quaternion baseRot, Vector3 hingeAxis)
            => baseRot * BoneFrame(targetDir, hingeAxis) * Quaternion.Inverse(bindQ);

        private void TrackWingRenderer(Transform t)
        {
            MeshRenderer mr = t.GetComponent<MeshRenderer>();
            // Each mesh renderer is added to the wing renderer list at most once. Transforms
            // without a MeshRenderer are ignored.
            if (mr != null && !_wingProcRenderers.Contains(mr)) _wingProcRenderers.Add(mr);
        }
    }
}
