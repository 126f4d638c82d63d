/*
 * Turns a unit into a hand-driven car. Start waits for the unit's data and model builds; then
 * Convert strips the character's joints, parents its limbs kinematically under the main rigidbody,
 * hides its colliders and renderers, and builds the car's model, wheels, collider shell, seat,
 * audio and trailer under a new root. In battle, Update runs Simulate, where keys or AiControls
 * give input, forward speed and sideways slip integrate in the yaw frame, ground probes set height
 * and tilt, and a box sweep stops at walls. The pose is then written onto the kinematic rigidbody.
 * Overlap boxes and collision relays feed rams, and death scatters wheels and panels.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace HorizonCar
{
    /// <summary>
    /// The actual physics of the car, replacing TABS' brain over its chassis.
    ///
    /// A unit normally is a character assembled from joints and limb rigidbodies.
    /// At conversion every Joint is destroyed and every Rigidbody except the root
    /// goes kinematic, so the instant physics is handed over the whole body is one
    /// rigid lump that only this class moves. TABS' own input keeps landing on the
    /// old components, harmlessly, while this class reads keys directly.
    ///
    /// Driving is hand written on purpose rather than arcade lerp: throttle builds
    /// up and decays, top speed falls off near the chosen pace, lateral velocity is
    /// bled by grip, steering has a speed band and winds in over time. Those curves
    /// are what make it read as a car.
    /// </summary>
    [DefaultExecutionOrder(-200)]
    public class CarRig : MonoBehaviour
    {
        /// <summary>
        /// Registry of converted rigs. Convert adds a rig once conversion succeeds, OnEnable
        /// re-adds it only if it is converted and absent, and OnDisable removes it. Of scans this
        /// list to map a unit to its car.
        /// </summary>
        public static readonly List<CarRig> All = new List<CarRig>();

        /// <summary>
        /// Shared by every rig for downward ground rays. RaycastNonAlloc fills at most these 32
        /// slots, and TryGroundFrom reads only the first n it reports.
        /// </summary>
        static readonly RaycastHit[] _groundBuf = new RaycastHit[32];
        /// <summary>
        /// Shared hit buffer for SweepStatics' box casts, holding up to 16 hits per cast.
        /// </summary>
        static readonly RaycastHit[] _wallBuf = new RaycastHit[16];

        /// <summary>Returns the CarRig riding this unit, if any. Cheap linear scan
        /// instead of GetComponentInParent, which every caller had to pay.</summary>
        public static CarRig Of(Unit u)
        {
            if (u == null) return null;
            // A null unit returns null before the scan. Entries whose object has been destroyed
            // compare equal to null under Unity's overloaded operator and are skipped.
            for (int i = 0; i < All.Count; i++)
            {
                var c = All[i];
                if (c != null && c.Unit == u) return c;
            }
            return null;
        }
        public CarProfile Profile { get; private set; }
        public Unit Unit { get; private set; }
        public DataHandler Data { get; private set; }
        public bool Converted { get; private set; }
        public bool Driving { get; private set; }
        public Unit Driver { get; private set; }
        public float CurrentSpeed => _speed;
        public float Throttle { get; private set; }
        public float SlideAmount { get; private set; }
        public bool Handbraking => _handbrake;
        public bool Grounded => _grounded;
        public float Yaw => _yaw;
        public float RenderYaw => _yaw;
        /// <summary>
        /// Falls back to the GameObject's own position while _rb is still unassigned before
        /// conversion.
        /// </summary>
        public Vector3 CarPosition => _rb ? _rb.position : transform.position;

        // ---- state ----
        const float HitMinSpeed = 5f;
        const float CarRestitution = 0.45f;
        /// <summary>
        /// The unit's main rigidbody, taken over at conversion and kept kinematic while the car
        /// lives. Simulate writes its pose directly each frame, and OnCarDied makes it dynamic.
        /// </summary>
        Rigidbody _rb;
        PossesionCamera _possCam;
        Transform _carRoot;
        Transform _seat;
        /// <summary>
        /// The unit's facing and movement-direction objects. SettleOnTerrain and Simulate keep them
        /// at the car's position with a yaw-only rotation.
        /// </summary>
        Transform _charForward;
        Transform _groundedForward;
        /// <summary>
        /// The cab shell's collider boxes, kept so OnCarDied can move them to another layer once
        /// the car is wrecked.
        /// </summary>
        BoxCollider[] _carColliders;
        /// <summary>
        /// Everything the original character owned, collected at conversion. These are switched off
        /// before the car's own colliders and meshes exist, so the new shell and model are not
        /// affected.
        /// </summary>
        Collider[] _disabledColliders;
        Renderer[] _hiddenRenderers;
        Rigidbody[] _kinematicLimbs;
        CarEngineAudio _audio;
        /// <summary>
        /// Cab wheel views. The first entry's radius sets the spin angle all of them share, and
        /// each view's Front flag decides whether its pivot steers and how much dust it throws.
        /// </summary>
        List<WheelView> _wheels;
        Transform _visualRoot;
        /// <summary>
        /// Null unless a trailer was built. Simulate, UpdateTrailer and RamSweep branch on it, and
        /// while it exists the body sway is not applied.
        /// </summary>
        Transform _trailerPivot;
        List<WheelView> _trailerWheels;
        /// <summary>
        /// Kingpin position in car-root space; it is also the trailer pivot's local position.
        /// </summary>
        Vector3 _hitchLocal;
        /// <summary>
        /// Towing length: the horizontal distance UpdateTrailer keeps between the hitch and the
        /// trailer axle.
        /// </summary>
        float _trailerAxleDist;
        /// <summary>
        /// World-space trailer axle position carried between frames. Each frame the trailer heading
        /// is the line from it to the hitch.
        /// </summary>
        Vector3 _trailerAxlePos;
        /// <summary>
        /// Centre and half extents of the trailer's ram box in trailer-pivot space, set by
        /// AddTrailerShell and read by RamSweep.
        /// </summary>
        Vector3 _trailerRamLocal;
        Vector3 _trailerRamHalf;
        /// <summary>
        /// Largest trailer angle UpdateTrailer allows, in degrees either side of the cab's heading.
        /// </summary>
        const float MaxArticulation = 55f;

        bool _grounded = true;
        /// <summary>
        /// Heading in degrees about world up. _speed and _side below are the velocity in this
        /// heading's frame, forward and to the right, and WorldVelocity rebuilds the world vector
        /// from them.
        /// </summary>
        float _yaw;
        float _speed;
        /// <summary>
        /// Sideways slip. Tyre grip decays it exponentially on the ground, and a turn feeds it
        /// because the velocity is re-expressed in the turned frame.
        /// </summary>
        float _side;
        /// <summary>
        /// Smoothed steering input in [-1, 1], moved toward the pressed value by SteerWindSpeed per
        /// second.
        /// </summary>
        float _steerVis;
        /// <summary>
        /// Throttle build-up in [0, 1] that scales acceleration. It rises while the throttle is
        /// held and falls on release or handbrake.
        /// </summary>
        float _thrBuild;
        /// <summary>
        /// Current front-wheel angle in degrees: the smoothed steer times the speed-dependent lock.
        /// </summary>
        float _roadSteer;
        /// <summary>
        /// Accumulated wheel roll angle in degrees, which UpdateWheels keeps wrapped within ±72000.
        /// </summary>
        float _wheelSpin;
        bool _dead;

        /// <summary>
        /// Set on the first frame the game reports its battle state. Until then nothing drives, and
        /// AutoDriving stays false.
        /// </summary>
        bool _battleArmed;
        bool _handbrake;
        Landfall.TABS.GameState.GameStateManager _gsm;
        ParticleSystem _dust;
        Material _dustMat;
        /// <summary>
        /// Fractional dust particles owed from earlier frames, so low emission rates still emit
        /// over time.
        /// </summary>
        float _dustCarry;
        /// <summary>
        /// One soft round texture shared by every rig's dust material, built on first use.
        /// </summary>
        static Texture2D _softDot;

        // ---- AI ----
        SavedDriver _savedDriver;
        /// <summary>
        /// Nearest living enemy found by the last scan, refreshed every 0.45 s.
        /// </summary>
        DataHandler _aiTarget;
        /// <summary>
        /// Most AI fields below are absolute Time.time stamps: each state holds while Time.time is
        /// below its stamp.
        /// </summary>
        float _aiScanAt;
        float _aiDriftUntil;
        float _aiDriftReady;
        float _aiReverseUntil;
        float _aiFlankUntil;
        /// <summary>
        /// -1 or +1: the side the reverse and flank manoeuvres steer toward.
        /// </summary>
        float _aiFlankSide;
        float _aiStuckAt;
        /// <summary>
        /// Distance to the target at the previous stuck check, compared 0.5 s later to detect a car
        /// that is not closing.
        /// </summary>
        float _aiLastDist;
        float _aiHonkAt;

        // ---- lag / inertia ----
        float _yawRateSm;
        /// <summary>
        /// Difference between the wanted and smoothed turn rates, eased and clamped to ±40; it
        /// drives the visual body sway.
        /// </summary>
        float _yawLag;

        // ---- melee AI reach ----
        float _meleeThickness;
        /// <summary>
        /// Looked up once by PushMeleeReach. _ecsChecked records that the lookup happened, even if
        /// it found nothing.
        /// </summary>
        Unity.Entities.GameObjectEntity _ecsEntity;
        bool _ecsChecked;

        // ---- posture and elevation ----
        GroundInfo _ground;
        /// <summary>
        /// Car-local XZ offsets, one per wheel centre or four fallback corners, from which ground
        /// rays are cast.
        /// </summary>
        Vector3[] _probes;
        /// <summary>
        /// Body tilt in degrees, applied together with _yaw as the Euler pose. SampleGroundPose
        /// clamps measured values to ±MaxTiltDeg.
        /// </summary>
        float _pitch;
        float _roll;
        /// <summary>
        /// Vertical velocity while airborne.
        /// </summary>
        float _vy;
        /// <summary>
        /// Velocity of the spring-damper that tracks the rest height while grounded; a landing
        /// hands it the fall speed.
        /// </summary>
        float _suspVy;
        /// <summary>
        /// Remembered climb rate and the time it stays valid; a launch off a ramp crest uses it as
        /// the take-off speed.
        /// </summary>
        float _rampVy;
        float _rampTimer;
        /// <summary>
        /// Smoothed rate of change of the rest height, positive while the ground under the car
        /// rises.
        /// </summary>
        float _surfaceVySm;
        /// <summary>
        /// Rest height from the previous frame, used to turn height changes into a rate.
        /// </summary>
        float _lastRestY;
        bool _airborne;
        /// <summary>
        /// Until this Time.time a hit launch is in effect. The speed caps are relaxed, and for cars
        /// not driven by a player, Update skips the per-frame settle.
        /// </summary>
        float _launchedUntil;
        /// <summary>
        /// Ground rays start ProbeUp above each probe and run 3.1 down, so they see surfaces from
        /// 1.6 above to 1.5 below the car's origin height.
        /// </summary>
        const float ProbeUp = 1.6f;
        const float ProbeDown = 1.5f;
        /// <summary>
        /// Gravity for the hand-integrated vertical motion, about three times Unity's default.
        /// </summary>
        const float Gravity = 30f;
        const float MaxTiltDeg = 30f;
        const float LaunchMinSpeed = 6f;
        const float LaunchMinRate = 6.5f;
        const float LaunchMaxVy = 8.5f;
        const float RampWindow = 0.25f;
        /// <summary>
        /// Sweep hits whose normal has y above WallMaxNormalY count as ground. WallMinHeight and
        /// WallProbeRange shape the confirming ray, and hits more than WallDigMargin below ground
        /// height are ignored.
        /// </summary>
        const float WallMaxNormalY = 0.25f;
        const float WallMinHeight = 1.2f;
        const float WallProbeRange = 2.6f;
        const float WallDigMargin = 0.35f;
        /// <summary>
        /// Spring and damper of the suspension, integrated once per frame in Simulate.
        /// </summary>
        const float SuspStiffness = 250f;
        const float SuspDamp = 26f;
        /// <summary>
        /// Limits on the suspended height: at most MaxCompression below the rest height and
        /// ContactStretch above it.
        /// </summary>
        const float ContactStretch = 0.15f;
        const float MaxCompression = 0.32f;

        bool _ecsWarned;

        /// <summary>
        /// Seconds before thrown wheels and panels are destroyed.
        /// </summary>
        const float DebrisLife = 15f;

        // ---------------------------------------------------------------- API

        public void ApplyVelocityDelta(Vector3 dv)
        {
            // Adds a world-space velocity change, ignoring its vertical part. While the car is
            // alive, the change is folded into _speed and _side through the yaw frame. For
            // example, at yaw 0 with speed 10, a push of (2, 0, 0) leaves speed 10 and side 2.
            if (_rb == null) return;
            Vector3 flat = new Vector3(dv.x, 0f, dv.z);
            if (_dead)
            {
                // Once wrecked the rigidbody is dynamic, so the push goes to physics instead.
                if (!_rb.isKinematic) _rb.AddForce(flat, ForceMode.VelocityChange);
                return;
            }
            Quaternion rot = Quaternion.Euler(0f, _yaw, 0f);
            Vector3 vel = rot * new Vector3(_side, 0f, _speed) + flat;
            _speed = Vector3.Dot(vel, rot * Vector3.forward);
            _side = Vector3.Dot(vel, rot * Vector3.right);
        }

        /// <summary>
        /// Minimum impact speed for a ram: floored at 0.5, and 5 when no profile is set.
        /// </summary>
        float RamTriggerSpeed => Profile != null ? Mathf.Max(0.5f, Profile.RamMinSpeed) : 5f;

        public Vector3 WorldVelocity
        {
            get
            {
                // Horizontal only; the vertical velocity kept in _vy is not included.
                Quaternion rot = Quaternion.Euler(0f, _yaw, 0f);
                return rot * new Vector3(_side, 0f, _speed);
            }
        }

        // ---------------------------------------------------------------- startup

        IEnumerator Start()
        {
            // Runs as a coroutine. It waits for the unit's data and main rigidbody, then 1.1 s of
            // real time, then the model builds, and only then converts. Every wait uses unscaled
            // time.
            Unit = GetComponent<Unit>();
            // A unit whose blueprint has no profile is left untouched.
            Profile = CarContent.ProfileOf(Unit != null ? Unit.unitBlueprint : null);
            if (Profile == null)
            {
                CarLog.Error("CarRig on a unit without profile, aborting: " + (Unit != null ? Unit.name : "?"));
                yield break;
            }

            // Waits up to about 8 s of real time for the unit's data and main rigidbody to appear.
            float timeout = 8f;
            while (timeout > 0f && (Unit == null || Unit.data == null || Unit.data.mainRig == null))
            {
                timeout -= Time.unscaledDeltaTime;
                yield return null;
            }

            Data = Unit.data;
            if (Data == null || Data.mainRig == null)
            {
                CarLog.Error("Car unit missing data/mainRig, aborting conversion");
                yield break;
            }

            // Let TABS finish wiring the character first, then hand it physics.
            yield return new WaitForSecondsRealtime(1.1f);

            // The model has to be in hand before the body is cut out of existence.
            timeout = 30f;
            // Polls the model factory every 0.15 s of real time, calling PumpBuild on each pass,
            // until the cab build is ready or has failed. Convert handles either outcome.
            while (timeout > 0f && !CarModelFactory.IsReady(Profile) && !CarModelFactory.HasFailed(Profile))
            {
                CarModelFactory.PumpBuild(Profile);
                yield return new WaitForSecondsRealtime(0.15f);
            }
            CarModelFactory.PumpBuild(Profile);

            // The trailer build is waited for only when the profile names a trailer; if it is
            // still missing, Convert builds the truck without one.
            if (Profile.TrailerProfile != null)
            {
                // The trailer wait is bounded by 15 s of real time.
                timeout = 15f;
                while (timeout > 0f && !CarModelFactory.IsReady(Profile.TrailerProfile)
                       && !CarModelFactory.HasFailed(Profile.TrailerProfile))
                {
                    timeout -= Time.unscaledDeltaTime;
                    CarModelFactory.PumpBuild(Profile.TrailerProfile);
                    yield return new WaitForSecondsRealtime(0.15f);
                }
                CarModelFactory.PumpBuild(Profile.TrailerProfile);
            }

            // An exception leaves Converted false, so Update and HandleCollision keep returning
            // early, and the unit keeps whatever changes Convert made before it stopped.
            try { Convert(); }
            catch (Exception e) { CarLog.Error("Car conversion failed: " + e); }
        }

        /// <summary>
        /// True in battle while the car is alive and no player drives it. It selects AI input, the
        /// AI's higher ceiling and acceleration, and the audio restart in EndDrive.
        /// </summary>
        public bool AutoDriving => _battleArmed && !_dead && !Driving;

        /// <summary>
        /// Re-registers after a disable only once conversion is done; Contains keeps the list free
        /// of duplicates.
        /// </summary>
        void OnEnable() { if (Converted && !All.Contains(this)) All.Add(this); }
        void OnDisable() { All.Remove(this); }

        void Convert()
        {
            // A second call does nothing.
            if (Converted) return;
            _rb = Data.mainRig;

            // Camera offset for the undriven car; BeginDrive and EndDrive switch between this and
            // a farther one.
            _possCam = Unit.GetComponentInChildren<PossesionCamera>();
            if (_possCam != null)
                _possCam.thirdPersonOffset = new Vector3(0.7f, 1.5f, -4.2f);

            _charForward = Data.characterForwardObject;
            _groundedForward = Data.groundedMovementDirectionObject;

            int removed = 0;
            // Every joint in the hierarchy, inactive ones included, is destroyed. Unity carries
            // out the destruction at the end of the frame, so the count reflects requests.
            Joint[] joints = GetComponentsInChildren<Joint>(true);
            for (int i = 0; i < joints.Length; i++)
            {
                UnityEngine.Object.Destroy(joints[i]);
                removed++;
            }

            Rigidbody[] rbs = GetComponentsInChildren<Rigidbody>(true);
            List<Rigidbody> limbs = new List<Rigidbody>();
            for (int i = 0; i < rbs.Length; i++)
            {
                // Only the main rigidbody stays out of this loop, and it too is made kinematic
                // below.
                if (rbs[i] == _rb) continue;
                rbs[i].isKinematic = true;
                // Moving the torso must carry the whole rig or the body tears itself apart
                if (rbs[i].transform.parent != _rb.transform)
                    rbs[i].transform.SetParent(_rb.transform, true);
                limbs.Add(rbs[i]);
            }
            _kinematicLimbs = limbs.ToArray();

            // Removed here and again when the battle starts.
            foreach (var f in GetComponentsInChildren<SpawnFreezeBody>(true))
                UnityEngine.Object.Destroy(f);

            CarLog.Log("Car joints removed: " + removed + ", kinematic limbs: " + limbs.Count
                       + ", torsoPos=" + _rb.position + " groundHit="
                       + TryGroundFrom(_rb.position + Vector3.up * 1.4f, 4f, out _).ToString());

            // This runs before the car's own boxes and meshes are added, so only the character's
            // colliders and renderers are switched off.
            _disabledColliders = GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < _disabledColliders.Length; i++)
                _disabledColliders[i].enabled = false;

            _hiddenRenderers = GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < _hiddenRenderers.Length; i++)
                _hiddenRenderers[i].enabled = false;

            _rb.mass = Profile != null ? Mathf.Max(50f, Profile.Mass) : 900f;
            _rb.drag = 0f;
            _rb.angularDrag = 0f;
            _rb.useGravity = false;
            // Kinematic with gravity off: physics never moves the body, and Simulate places it by
            // hand each frame. With interpolation off, the rendered pose is exactly what Simulate
            // wrote.
            _rb.isKinematic = true;
            _rb.interpolation = RigidbodyInterpolation.None;
            _rb.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
            _rb.constraints = RigidbodyConstraints.None;
            _rb.maxAngularVelocity = 8f;

            // Common parent, at the main rigidbody's origin, for the model, seat, collider shell,
            // audio and trailer; its local yaw carries the body sway.
            _carRoot = new GameObject("HZD_CarRoot").transform;
            _carRoot.SetParent(_rb.transform, false);
            _carRoot.localPosition = Vector3.zero;
            _carRoot.localRotation = Quaternion.identity;
            _carRoot.localScale = Vector3.one;

            // When the build is missing or has no mesh, a cube is shown instead, and the probes
            // and shell use fixed sizes.
            CarBuild build = CarModelFactory.Get(Profile);
            if (build != null && build.Mesh != null)
            {
                GameObject vis = new GameObject("HZD_CarVisual");
                vis.transform.SetParent(_carRoot, false);
                // RideHeight is measured from the body origin, which is also where mesh
                // vertices sit on the XZ plane, so one offset centres the whole thing.
                vis.transform.localPosition = new Vector3(0f, -Profile.RideHeight, 0f);
                vis.transform.localRotation = Quaternion.identity;
                vis.transform.localScale = Vector3.one;
                _visualRoot = vis.transform;

                MeshFilter mf = vis.AddComponent<MeshFilter>();
                mf.sharedMesh = build.Mesh;
                MeshRenderer mr = vis.AddComponent<MeshRenderer>();
                mr.sharedMaterials = build.Materials;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                mr.receiveShadows = true;

                // Runs after _visualRoot is set, because the wheel pivots are parented to it and
                // share its ride-height offset.
                BuildWheelViews(build);
            }
            else
            {
                CarLog.Error("Car mesh not ready at conversion; placeholder box used");
                GameObject ph = GameObject.CreatePrimitive(PrimitiveType.Cube);
                ph.transform.SetParent(_carRoot, false);
                // A 0.9-tall cube centred 0.45 above -RideHeight sits with its base at ground
                // level. Its own collider is removed, so only the shell collides.
                ph.transform.localPosition = new Vector3(0f, -Profile.RideHeight + 0.45f, 0f);
                ph.transform.localScale = new Vector3(1.8f, 0.9f, 4.2f);
                UnityEngine.Object.Destroy(ph.GetComponent<Collider>());
            }

            // Called even without a build; BuildProbes then uses four fixed corner probes.
            BuildProbes(build);

            GameObject seatGo = new GameObject("HZD_Seat");
            seatGo.transform.SetParent(_carRoot, false);
            // Seat position in car-root space: a little left of centre, a little forward, and just
            // above the model's ground line.
            seatGo.transform.localPosition = new Vector3(-0.32f, 0.05f - Profile.RideHeight, 0.18f);
            _seat = seatGo.transform;

            // Shell boxes share the main rigidbody's layer. AddColliderShell also sets the ram box
            // used by RamSweep and SweepStatics.
            _carColliders = AddColliderShell(_carRoot, _rb.gameObject.layer, build);

            // The noise; entirely cosmetic
            _audio = _carRoot.gameObject.AddComponent<CarEngineAudio>();
            _audio.Init(this, Profile);

            // The heading starts from the unit's spawn yaw. If no ground answers, the body is set
            // level at that yaw.
            _yaw = _rb.rotation.eulerAngles.y;
            _steerVis = 0f;
            // See the car where it sits, on whatever the terrain actually does there
            if (!SettleOnTerrain(1f))
                _rb.rotation = Quaternion.Euler(0f, _yaw, 0f);

            // Lock the driving-facing transforms to the final pose.
            Quaternion upRot = _rb.rotation;
            // The pose after settling is copied to the facing objects, including any pitch and
            // roll the settle applied.
            Vector3 upPos = _rb.position;
            if (_charForward != null) { _charForward.rotation = upRot; _charForward.position = upPos; }
            if (_groundedForward != null) { _groundedForward.rotation = upRot; _groundedForward.position = upPos; }

            // OnCarDied runs when the unit's health handler reports death.
            if (Data.healthHandler != null)
                Data.healthHandler.AddDieAction(OnCarDied);

            // How far forward of the body the metal sticks, recorded before trailers
            // stretch the collider shell, so the AI measures melee reach against the
            // car's nose rather than the body's.
            _meleeThickness = Mathf.Max(0f,
                (build != null && build.Mesh != null ? Mathf.Max(3.2f, build.Mesh.bounds.size.z) : 3.8f) * 0.5f - 1.2f);

            // And a trailer behind it, when the profile names one.
            if (Profile.TrailerProfile != null)
            {
                // A trailer needs both the cab and trailer meshes; otherwise the truck carries on
                // without one.
                CarBuild tb = CarModelFactory.Get(Profile.TrailerProfile);
                if (tb != null && tb.Mesh != null && build != null)
                {
                    // Scaling both models by the cab's factor puts them in the car's space.
                    float s = build.ModelScale;
                    // Model-space centres of both meshes. Subtracting the cab's centre and scaling
                    // by s maps model coordinates into car-root space.
                    float cabCx = (build.ModelMin.x + build.ModelMax.x) * 0.5f;
                    float cabCz = (build.ModelMin.z + build.ModelMax.z) * 0.5f;
                    float trCx = (tb.ModelMin.x + tb.ModelMax.x) * 0.5f;
                    float trCz = (tb.ModelMin.z + tb.ModelMax.z) * 0.5f;

                    // The kingpin, relative to the cab's model centre
                    _hitchLocal = new Vector3(-cabCx * s, 0f, (Profile.HitchZ - cabCz) * s);
                    // Towing length in car units: for hitch -2.72 and axle -4.6, it is 1.88 model
                    // units times s.
                    _trailerAxleDist = Mathf.Abs((Profile.TrailerAxleZ - Profile.HitchZ) * s);

                    // This point is the whole coupling: everything below hangs off it
                    _trailerPivot = new GameObject("HZD_TrailerPivot").transform;
                    _trailerPivot.SetParent(_carRoot, false);
                    // The trailer pivot sits at the kingpin; UpdateTrailer yaws it locally to
                    // articulate the trailer.
                    _trailerPivot.localPosition = _hitchLocal;
                    _trailerPivot.localRotation = Quaternion.identity;
                    _trailerPivot.localScale = Vector3.one;

                    // Mesh centre minus kingpin together with pivot at the kingpin
                    // places it. A trailer drawn around its own centre never lines up.
                    Vector3 trVis = new Vector3((trCx - cabCx) * s - _hitchLocal.x,
                                                -Profile.RideHeight,
                                                (trCz - cabCz) * s - _hitchLocal.z);

                    GameObject tvis = new GameObject("HZD_TrailerVisual");
                    tvis.transform.SetParent(_trailerPivot, false);
                    // Offset from the kingpin to the trailer mesh placement, with the same
                    // -RideHeight drop as the cab.
                    tvis.transform.localPosition = trVis;
                    tvis.transform.localRotation = Quaternion.identity;
                    tvis.transform.localScale = Vector3.one;

                    MeshFilter tmf = tvis.AddComponent<MeshFilter>();
                    tmf.sharedMesh = tb.Mesh;
                    MeshRenderer tmr = tvis.AddComponent<MeshRenderer>();
                    tmr.sharedMaterials = tb.Materials;
                    tmr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                    tmr.receiveShadows = true;

                    // Its wheels spin with it, same as the cab's own wheel views.
                    _trailerWheels = new List<WheelView>(tb.Wheels.Count);
                    // One pivot and spin child per trailer wheel under the trailer visual, built
                    // the same way as BuildWheelViews.
                    foreach (var wb in tb.Wheels)
                    {
                        GameObject tpivot = new GameObject("HZD_TRWheelPivot");
                        tpivot.transform.SetParent(tvis.transform, false);
                        tpivot.transform.localPosition = wb.Center; tpivot.transform.localRotation = Quaternion.identity; tpivot.transform.localScale = Vector3.one;
                        GameObject tspin = new GameObject("HZD_TRWheelSpin");
                        tspin.transform.SetParent(tpivot.transform, false);
                        tspin.transform.localPosition = Vector3.zero; tspin.transform.localRotation = Quaternion.identity; tspin.transform.localScale = Vector3.one;
                        var wheelFilter = tspin.AddComponent<MeshFilter>(); wheelFilter.sharedMesh = wb.Mesh;
                        var wheelRenderer = tspin.AddComponent<MeshRenderer>();
                        wheelRenderer.sharedMaterials = new[] { wb.RimMaterial, wb.TyreMaterial };
                        wheelRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On; wheelRenderer.receiveShadows = true;
                        // Front stays false, so UpdateWheels rolls these wheels but never steers
                        // them.
                        _trailerWheels.Add(new WheelView { Pivot = tpivot.transform, Spin = tspin.transform, Radius = Mathf.Max(0.2f, wb.Radius), Front = false });
                    }

                    // And a shell of its own, so it strikes and is struck as itself
                    // rather than passing for the cab.
                    AddTrailerShell(tb, trVis);

                    // The axle starts straight behind the hitch along the pivot's forward; if that
                    // forward is flat zero, world +z is used.
                    Vector3 trFwd = _trailerPivot.forward; trFwd.y = 0f;
                    if (trFwd.sqrMagnitude < 0.0001f) trFwd = Vector3.forward;
                    _trailerAxlePos = _trailerPivot.position - trFwd.normalized * _trailerAxleDist;

                    // Melee reach must cover the longer vehicle
                    _meleeThickness = Mathf.Max(0f,
                        Mathf.Max(2.6f, build.Mesh.bounds.max.z) - 1.2f);

                    CarLog.Log("Articulated trailer: wheels=" + _trailerWheels.Count
                               + " kingpin z=" + _hitchLocal.z.ToString("F2")
                               + " axleDist=" + _trailerAxleDist.ToString("F2")
                               + " visZ=" + trVis.z.ToString("F2"));
                }
                else CarLog.Error("Trailer mesh not ready; 大运 stays a rigid truck");
            }

            // Set last, so a conversion that throws never counts as converted or enters All.
            Converted = true;
            All.Add(this);
            CarLog.Log("Car converted: " + Unit.name);
        }

        BoxCollider[] AddColliderShell(Transform parent, int layer, CarBuild build)
        {
            // Builds six boxes under parent: a chassis tub, a cabin and one box per corner wheel.
            // Fixed sizes apply when no mesh is built; otherwise the mesh bounds and wheel data
            // replace them.
            List<BoxCollider> cols = new List<BoxCollider>();
            float ride = Profile.RideHeight;

            float halfW = 0.93f;
            float roofH = 1.15f;
            float length = 3.8f;

            // Where the wheels and the metal around them actually are, taken from the
            // model, so the shell agrees with what is drawn and the bumper stops
            // clipping the rim.
            float track = 0.78f;
            float wheelR = 0.33f;
            float zFront = 1.25f;
            float zRear = -1.25f;
            // Length and roof height are floored at 3.2 and 0.9, so a tiny or flat mesh still gets
            // a usable shell.
            if (build != null && build.Mesh != null)
            {
                Bounds mb = build.Mesh.bounds;
                length = Mathf.Max(3.2f, mb.size.z);
                roofH = Mathf.Max(0.9f, mb.max.y);
                float aMax = 0f;
                float fz = float.MinValue, rz = float.MaxValue, biggest = 0f;
                // Collects the widest wheel offset, the frontmost front-wheel z, the rearmost
                // rear-wheel z and the largest radius.
                for (int i = 0; i < build.Wheels.Count; i++)
                {
                    var w = build.Wheels[i];
                    aMax = Mathf.Max(aMax, Mathf.Abs(w.Center.x));
                    if (w.Front) fz = Mathf.Max(fz, w.Center.z); else rz = Mathf.Min(rz, w.Center.z);
                    biggest = Mathf.Max(biggest, w.Radius);
                }
                // Each measured value replaces its default only when something was found: a track
                // above 0.1, a radius above 0.1, or at least one front or rear wheel.
                if (aMax > 0.1f) track = aMax;
                if (biggest > 0.1f) wheelR = biggest;
                if (fz > float.MinValue) zFront = fz;
                if (rz < float.MaxValue) zRear = rz;
                // Nearly the widest point, shaved a touch so a rim grazing a wall never clips
                halfW = Mathf.Clamp(Mathf.Min(mb.size.x * 0.5f, track + 0.2f), 0.7f, 1.15f);
            }

            // Chassis tub, low and wide; stops where the wheels start.
            float tubBottom = 0.16f;
            // The tub top is 62% of roof height, kept between 0.55 and 0.35 below the roof. For
            // example, roofH 1.3 gives 0.806, so the tub spans 0.16 to 0.806 above the ground
            // line.
            float tubTop = Mathf.Clamp(roofH * 0.62f, 0.55f, roofH - 0.35f);
            // The tub is full shell width and 0.12 shorter than the model; its y is measured from
            // the ground line at -ride.
            cols.Add(MakeBox(parent, layer, new Vector3(0f, -ride + (tubBottom + tubTop) * 0.5f, 0f),
                new Vector3(halfW * 2f, tubTop - tubBottom, length - 0.12f)));

            // Cabin, set back a little from the bonnet
            float roofBottom = roofH - 0.05f;
            // The cabin runs from the tub top, overlapping it by 0.04, up to 0.05 under the roof,
            // and is at least 0.3 tall; for roofH 1.3 that is 0.484.
            float roofHeight = Mathf.Max(0.3f, roofBottom - tubTop + 0.04f);
            // The cabin is 81% of the tub's width and 46% of the model length, centred 6% of the
            // length behind the middle.
            cols.Add(MakeBox(parent, layer, new Vector3(0f, -ride + roofBottom - roofHeight * 0.5f, -length * 0.06f),
                new Vector3(halfW * 1.62f, roofHeight, length * 0.46f)));

            // Wheels, rolled from the model's own read-off centres and radius
            float wheelCentreY = -ride + Mathf.Max(0.22f, wheelR * 0.9f);
            // Wheel boxes scale with the radius: r 0.35 gives a centre 0.315 above the ground
            // line, a height of 0.6125 and a length of 0.665, each 0.44 wide.
            float wheelH = Mathf.Max(0.5f, wheelR * 1.75f);
            float wheelLen = Mathf.Max(0.5f, wheelR * 1.9f);
            // One box per corner at ±track and at the front and rear axle z, however many wheels
            // the model has.
            cols.Add(MakeBox(parent, layer, new Vector3(-track, wheelCentreY, zRear), new Vector3(0.44f, wheelH, wheelLen)));
            cols.Add(MakeBox(parent, layer, new Vector3(track, wheelCentreY, zRear), new Vector3(0.44f, wheelH, wheelLen)));
            cols.Add(MakeBox(parent, layer, new Vector3(-track, wheelCentreY, zFront), new Vector3(0.44f, wheelH, wheelLen)));
            cols.Add(MakeBox(parent, layer, new Vector3(track, wheelCentreY, zFront), new Vector3(0.44f, wheelH, wheelLen)));

            // Ramming reach tracks the cab's roof and length so a charge along the body strikes as the body looks
            _ramHalfExtents = new Vector3(halfW + 0.03f, roofH * 0.45f, length * 0.5f + 0.05f);
            // The ram box centre is 45% of the roof height above the ground line, matching the
            // half height in _ramHalfExtents, so the box reaches from the ground line to 90% of
            // the roof height.
            _ramCenterY = -ride + roofH * 0.45f;

            CarLog.Log("[" + Profile.Key + "] collider shell: halfW=" + halfW.ToString("F2")
                       + " roofH=" + roofH.ToString("F2") + " len=" + length.ToString("F2")
                       + " track=" + (track * 2f).ToString("F2") + " wheelR=" + wheelR.ToString("F2")
                       + " axles F=" + zFront.ToString("F2") + " R=" + zRear.ToString("F2"));
            return cols.ToArray();
        }

        /// <summary>Blocks for a towed trailer: its deck and its wheels, hung off
        /// the trailer pivot; the cab keeps the shell built above.</summary>
        BoxCollider[] AddTrailerShell(CarBuild tb, Vector3 visLocal)
        {
            // Builds a deck box and one box per trailer wheel under the trailer pivot, so they
            // follow its articulation, and records the trailer's ram box.
            List<BoxCollider> cols = new List<BoxCollider>();
            float ride = Profile.RideHeight;
            Bounds tm = tb.Mesh.bounds;
            float halfW = Mathf.Clamp(tm.size.x * 0.5f, 0.7f, 1.15f);
            float length = Mathf.Max(3.2f, tm.size.z);

            // Everything follows the mesh's own read-off measurements, like the cab:
            // the deck top sits just under the mesh's highest vertex and the box
            // starts near the model bottom, so the wheels stand on the ground.
            float deckTop = visLocal.y + tm.max.y - 0.06f;
            // The deck box runs from the mesh bottom (at least 0.12) to 0.06 under the mesh top,
            // offset into pivot space by visLocal, and is at least 0.5 tall.
            float collBottom = visLocal.y + Mathf.Max(0.12f, tm.min.y);
            float boxHeight = Mathf.Max(0.5f, deckTop - collBottom);
            // The centre follows the mesh bounds' centre rather than the mesh origin, shifted by
            // visLocal.
            Vector3 box = new Vector3(visLocal.x + tm.center.x,
                                      (collBottom + deckTop) * 0.5f,
                                      visLocal.z + tm.center.z);
            cols.Add(MakeBox(_trailerPivot, _rb.gameObject.layer, box,
                new Vector3(halfW * 2f, boxHeight, length - 0.12f)));

            // Axle collider sized from the mesh's own wheels, the cab's formula.
            {
                // Unlike the cab's values, these only grow from their floors: any measured radius
                // above 0.33 replaces the default.
                float track = 0.78f, wheelR = 0.33f;
                for (int i = 0; i < tb.Wheels.Count; i++)
                {
                    var w = tb.Wheels[i];
                    track = Mathf.Max(track, Mathf.Abs(w.Center.x));
                    wheelR = Mathf.Max(wheelR, w.Radius);
                }
                float wheelCentreY = -ride + Mathf.Max(0.22f, wheelR * 0.9f);
                float wheelH = Mathf.Max(0.5f, wheelR * 1.75f);
                float wheelLen = Mathf.Max(0.5f, wheelR * 1.9f);
                // A box for every trailer wheel at its own centre, at the height the cab formula
                // gives.
                for (int i = 0; i < tb.Wheels.Count; i++)
                {
                    var w = tb.Wheels[i];
                    cols.Add(MakeBox(_trailerPivot, _rb.gameObject.layer,
                        new Vector3(visLocal.x + w.Center.x, wheelCentreY, visLocal.z + w.Center.z),
                        new Vector3(0.44f, wheelH, wheelLen)));
                }
            }

            // The ram box spans the deck box's height and the model length plus 0.05 at each end.
            _trailerRamHalf = new Vector3(halfW + 0.03f, boxHeight * 0.5f, length * 0.5f + 0.05f);
            _trailerRamLocal = box;

            CarLog.Log("[trailer] shell: halfW=" + halfW.ToString("F2") + " len=" + length.ToString("F2")
                       + " h=" + boxHeight.ToString("F2") + " boxes=" + cols.Count);
            return cols.ToArray();
        }

        void BuildWheelViews(CarBuild build)
        {
            // Each wheel gets a pivot at its centre under the visual root and a spin child holding
            // the mesh. The pivot yaws for steering, and the spin child rolls about local x.
            _wheels = new List<WheelView>(build.Wheels.Count);
            foreach (var wb in build.Wheels)
            {
                GameObject pivot = new GameObject("HZD_WheelPivot");
                pivot.transform.SetParent(_visualRoot, false);
                pivot.transform.localPosition = wb.Center;
                pivot.transform.localRotation = Quaternion.identity;
                pivot.transform.localScale = Vector3.one;

                GameObject spin = new GameObject("HZD_WheelSpin");
                spin.transform.SetParent(pivot.transform, false);
                spin.transform.localPosition = Vector3.zero;
                spin.transform.localRotation = Quaternion.identity;
                spin.transform.localScale = Vector3.one;

                MeshFilter mf = spin.AddComponent<MeshFilter>();
                mf.sharedMesh = wb.Mesh;
                MeshRenderer mr = spin.AddComponent<MeshRenderer>();
                mr.sharedMaterials = new[] { wb.RimMaterial, wb.TyreMaterial };
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                mr.receiveShadows = true;

                // Radius is floored at 0.2 because UpdateWheels divides by it.
                _wheels.Add(new WheelView
                {
                    Pivot = pivot.transform,
                    Spin = spin.transform,
                    Radius = Mathf.Max(0.2f, wb.Radius),
                    Front = wb.Front
                });
            }
            CarLog.Log("Wheel views created: " + _wheels.Count);
        }

        BoxCollider MakeBox(Transform parent, int layer, Vector3 localCenter, Vector3 size)
        {
            // Each box gets its own GameObject under parent, the given layer, and a CarHitRelay
            // that points back to this rig.
            GameObject go = new GameObject("HZD_Box");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localCenter;
            go.layer = layer;
            BoxCollider b = go.AddComponent<BoxCollider>();
            b.size = size;
            CarHitRelay relay = go.AddComponent<CarHitRelay>();
            relay.Rig = this;
            return b;
        }

        // ---------------------------------------------------------------- driving

        public void BeginDrive(Unit driver)
        {
            // Ignored before conversion or after death.
            if (!Converted || _dead) return;
            Driving = true;
            _steerVis = 0f;
            Driver = driver;
            _rb.drag = 0.05f;
            _rb.angularDrag = 5f;
            // Low, so the body settles rather than rolling over corners
            _rb.centerOfMass = new Vector3(0f, -0.25f, 0.05f);
            if (_possCam != null)
                _possCam.thirdPersonOffset = new Vector3(0.7f, 1.75f, -4.9f);
            // A null driver still drives; only seating is skipped.
            if (driver != null) SeatDriver(driver);
            if (_audio != null) _audio.Begin();
            _rb.WakeUp();
            CarLog.Log("Drive begin" + (driver != null ? " with driver" : ""));
        }

        public void EndDrive()
        {
            // Does nothing unless the car is driving or holding a seated driver.
            if (!Driving && Driver == null) return;
            // Unseats before clearing Driver, because UnseatDriver reads the car's pose and the
            // saved state.
            if (Driver != null) UnseatDriver();
            Driving = false;
            Driver = null;
            _rb.drag = 0.8f;
            _rb.angularDrag = 9f;
            _rb.centerOfMass = Vector3.zero;
            if (_possCam != null)
                _possCam.thirdPersonOffset = new Vector3(0.7f, 1.5f, -4.2f);
            if (_audio != null)
            {
                _audio.End();
                // Once Driving is cleared, AutoDriving can turn true, and the engine sound then
                // restarts for the AI.
                if (AutoDriving) _audio.Begin();
            }
            CarLog.Log("Drive end");
        }

        void SeatDriver(Unit d)
        {
            // Saves everything UnseatDriver needs, then freezes and hides the driver and parents
            // it to the seat.
            Transform t = d.transform;
            Rigidbody[] rbs = d.GetComponentsInChildren<Rigidbody>(true);
            _savedDriver = new SavedDriver
            {
                Root = t,
                Parent = t.parent,
                LocalPos = t.localPosition,
                LocalRot = t.localRotation,
                LocalScale = t.localScale,
                Rbs = rbs,
                Colliders = d.GetComponentsInChildren<Collider>(true),
                Renderers = d.GetComponentsInChildren<Renderer>(true),
                WasKinematic = new bool[rbs.Length]
            };
            for (int i = 0; i < _savedDriver.Rbs.Length; i++)
            {
                // Each rigidbody's earlier kinematic flag is kept so that unseating restores
                // exactly what was there.
                _savedDriver.WasKinematic[i] = _savedDriver.Rbs[i].isKinematic;
                _savedDriver.Rbs[i].isKinematic = true;
            }
            for (int i = 0; i < _savedDriver.Colliders.Length; i++)
                _savedDriver.Colliders[i].enabled = false;
            // The visuals stay off while seated
            for (int i = 0; i < _savedDriver.Renderers.Length; i++)
                _savedDriver.Renderers[i].enabled = false;

            // Parented without keeping the world pose, so the driver moves with the car.
            t.SetParent(_seat, false);
            t.localPosition = Vector3.zero;
            t.localRotation = Quaternion.identity;
            // A TABS unit stands around 2m tall while the dressed model sits near 1m,
            // left full size it spills past the hull and out the other side of the roof
            t.localScale = Vector3.one * 0.62f;
        }

        void UnseatDriver()
        {
            SavedDriver sd = _savedDriver;
            // A default SavedDriver has a null Root, so a second unseat does nothing.
            if (sd.Root == null) return;

            // Detached to the scene root, keeping its world pose, before it is placed.
            sd.Root.SetParent(null, true);

            // The drop point is 1.15 to the car's right. It sits on ground found within 3 below a
            // point 1.5 above it, or at the car's own height if none is found.
            Vector3 side = _carRoot.TransformDirection(new Vector3(1.15f, 0f, 0f));
            Vector3 target = _rb.position + side;
            if (TryGroundFrom(target + Vector3.up * 1.5f, 3f, out GroundInfo gi))
                target.y = gi.Point.y;
            else
                target.y = _rb.position.y;
            sd.Root.position = target;
            sd.Root.rotation = Quaternion.Euler(0f, _yaw, 0f);
            sd.Root.localScale = sd.LocalScale;

            for (int i = 0; i < sd.Rbs.Length; i++)
            {
                if (sd.Rbs[i] == null) continue;
                sd.Rbs[i].isKinematic = sd.WasKinematic[i];
                // A rigidbody's pose can differ from its transform after a teleport, so each one
                // takes its moved transform's pose and loses any velocity.
                sd.Rbs[i].position = sd.Rbs[i].transform.position;
                sd.Rbs[i].rotation = sd.Rbs[i].transform.rotation;
                sd.Rbs[i].velocity = Vector3.zero;
                sd.Rbs[i].angularVelocity = Vector3.zero;
            }
            for (int i = 0; i < sd.Colliders.Length; i++)
                if (sd.Colliders[i] != null) sd.Colliders[i].enabled = true;
            for (int i = 0; i < sd.Renderers.Length; i++)
                if (sd.Renderers[i] != null) sd.Renderers[i].enabled = true;

            // Cleared so the next SeatDriver starts fresh and a repeat unseat does nothing.
            _savedDriver = default;
        }

        // ---------------------------------------------------------------- AI driving

        void ScanAiTarget()
        {
            _aiTarget = null;
            // A sphere of radius 220 over all layers. Each collider is walked up to its
            // DataHandler, so a unit with many colliders is considered several times.
            Collider[] hits = Physics.OverlapSphere(_rb.position, 220f, ~0, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            for (int i = 0; i < hits.Length; i++)
            {
                DataHandler dh = hits[i].GetComponentInParent<DataHandler>();
                // Skips this car, the dead, and units without a main rigidbody; same-team units
                // are skipped next.
                if (dh == null || dh == Data || dh.Dead || dh.mainRig == null) continue;
                if (dh.team == Data.team) continue;
                float d = (dh.mainRig.position - _rb.position).sqrMagnitude;
                // Keeps the nearest unit by squared distance between main rigidbodies; with no
                // hits the target stays null.
                if (d < best) { best = d; _aiTarget = dh; }
            }
        }

        /// <summary>All automatic driving in one place so players and bosses are treated
        /// alike: cruise, chase, and back off when wedged.</summary>
        bool AiControls(ref float throttle, ref float steer, ref bool handbrake)
        {
            // Re-scans at most every 0.45 s.
            if (Time.time >= _aiScanAt)
            {
                _aiScanAt = Time.time + 0.45f;
                ScanAiTarget();
            }

            DataHandler tgt = _aiTarget;
            // Returning false makes Simulate treat the car as undriven, so it stops at 1.4 ×
            // BrakeDecel instead of coasting at CoastDecel.
            if (tgt == null || tgt.Dead || tgt.mainRig == null)
            {
                // No quarry, sit still rather than circle forever
                _aiTarget = null;
                return false;
            }

            Vector3 to = tgt.mainRig.position - _rb.position;
            to.y = 0f;
            float dist = to.magnitude;
            // Inside 1.2 m the AI also hands back control, and the car brakes to a stop.
            if (dist < 1.2f) return false;

            Vector3 fwd = Quaternion.Euler(0f, _yaw, 0f) * Vector3.forward;
            // Signed angle about up: positive when the target is to the right, matching the sign
            // of steer.
            float aim = Vector3.SignedAngle(fwd, to, Vector3.up);
            float aimAbs = Mathf.Abs(aim);
            float fwdSpeed = Mathf.Abs(_speed);

            // Wedged means it is there and we are not closing. Back off and swing round,
            // because a struck car just leans on the wall.
            if (Time.time >= _aiStuckAt)
            {
                // Stuck check every 0.5 s.
                _aiStuckAt = Time.time + 0.5f;
                bool stalled = fwdSpeed < 1.4f && dist < 6f;
                // Not closing means the distance changed by less than 0.5 m in 0.5 s, so under 1
                // m/s of closing, while slower than 2.4.
                bool notClosing = Mathf.Abs(dist - _aiLastDist) < 0.5f && fwdSpeed < 2.4f;
                if (notClosing || stalled)
                {
                    // Backs up for 1.4 s, then flanks for 1.2 s more. The flank side is random
                    // when the target is within 12° of dead ahead; otherwise it is the side the
                    // target lies on.
                    _aiReverseUntil = Time.time + 1.4f;
                    _aiFlankUntil = _aiReverseUntil + 1.2f;
                    // Around the quarry, not across it: strafing a target dead ahead
                    // just keeps crossing in front of it.
                    _aiFlankSide = aimAbs < 12f ? (UnityEngine.Random.value < 0.5f ? -1f : 1f) : Mathf.Sign(aim);
                }
                _aiLastDist = dist;
            }

            // Reverse phase: full reverse with three-quarter steer toward the flank side.
            if (Time.time < _aiReverseUntil)
            {
                throttle = -1f;
                steer = _aiFlankSide * 0.75f;
                return true;
            }
            if (Time.time < _aiFlankUntil)
            {
                // Pull round hard and drive past: aim beside the quarry, so the next
                // pass is a chase rather than more head-on.
                Vector3 around = to + Vector3.Cross(Vector3.up, to.normalized) * (_aiFlankSide * 6f);
                // Aims 6 m beside the target on the flank side; a 25° error gives full lock.
                steer = Mathf.Clamp(Vector3.SignedAngle(fwd, around, Vector3.up) / 25f, -1f, 1f);
                throttle = 1f;
                return true;
            }

            // A small drift mid-range when the quarry is off to the side.
            bool wantDrift = _grounded && fwdSpeed > 8f && dist > 5f && dist < 34f
                             && aimAbs > 15f;
            // High speed corners also slide, that is where a car really drifts
            bool corner = _grounded && fwdSpeed > 11f && aimAbs > 70f;
            // A drift starts only after the last one has ended and 1.4 s have passed since it
            // began; each drift lasts 0.55 s.
            if ((wantDrift || corner) && Time.time >= _aiDriftUntil && Time.time >= _aiDriftReady)
            {
                _aiDriftUntil = Time.time + 0.55f;
                _aiDriftReady = Time.time + 1.4f;
            }
            // During a drift the throttle stays 0, and Simulate's handbrake branch bleeds speed at
            // HandbrakeDecel.
            if (Time.time < _aiDriftUntil)
            {
                handbrake = true;
                steer = Mathf.Clamp(aim / 22f, -1f, 1f);
                return true;
            }

            // Plain chase: full throttle, with steering proportional to the aim; 12.5° off gives
            // half lock.
            steer = Mathf.Clamp(aim / 25f, -1f, 1f);
            throttle = 1f;

            // Honks only for a profile with a horn file, while moving faster than 4, with the
            // target within 70 and within 30° of ahead. Beyond 30 a longer burst plays and the
            // next honk waits longer; a random 0 to 0.8 s is added to the wait.
            if (Profile != null && Profile.HornFile != null && _audio != null
                && fwdSpeed > 4f && dist < 70f && aimAbs < 30f && Time.time >= _aiHonkAt)
            {
                bool burst = dist > 30f;
                _aiHonkAt = Time.time + (burst ? 2.2f : 1.1f) + UnityEngine.Random.value * 0.8f;
                _audio.Honk(burst ? 1.4f : 0.7f);
            }

            return true;
        }

        bool TryGround()
        {
            return TryGroundFrom(_rb.position + Vector3.up * 1.4f, 3.2f, out _ground);
        }

        bool TryGroundFrom(Vector3 origin, float dist, out GroundInfo info)
        {
            // Takes the nearest of up to 32 hits, skipping this car's hierarchy and any collider
            // under a DataHandler. It returns false with a default info when no hit remains.
            info = default;
            // Every layer
            int n = Physics.RaycastNonAlloc(origin, Vector3.down, _groundBuf, dist, ~0, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            // The car's own colliders and any unit are not ground.
            bool found = false;
            for (int i = 0; i < n; i++)
            {
                var h = _groundBuf[i];
                // The root comparison excludes the car's shell, limbs and seated driver in one
                // test.
                if (h.collider.transform.root == transform.root) continue;
                if (h.collider.GetComponentInParent<DataHandler>() != null) continue;
                if (h.distance < best) { best = h.distance; info = new GroundInfo { Point = h.point, Normal = h.normal }; found = true; }
            }
            return found;
        }

        Vector3 PoseUp()
        {
            // Tilted up vector. Its y scales RideHeight on slopes; 20° of pitch alone gives y ≈
            // 0.94.
            return Quaternion.Euler(_pitch, _yaw, _roll) * Vector3.up;
        }

        /// <summary>
        /// Wheelbase and track for the tilt maths, replaced by BuildProbes when the model has at
        /// least three wheels.
        /// </summary>
        float _probeWheelbase = 2.5f;
        float _probeTrack = 1.6f;

        void BuildProbes(CarBuild build)
        {
            // Sample at the real contact patches, and measure wheelbase and track
            // from them so pitch and roll come out of the car's own size.
            if (build != null && build.Wheels != null && build.Wheels.Count >= 3)
            {
                // One probe per wheel centre, with the height dropped.
                _probes = new Vector3[build.Wheels.Count];
                float zF = float.MinValue, zR = float.MaxValue, xMax = float.MinValue, xMin = float.MaxValue;
                for (int i = 0; i < build.Wheels.Count; i++)
                {
                    var w = build.Wheels[i];
                    _probes[i] = new Vector3(w.Center.x, 0f, w.Center.z);
                    zF = Mathf.Max(zF, w.Center.z);
                    zR = Mathf.Min(zR, w.Center.z);
                    xMax = Mathf.Max(xMax, w.Center.x);
                    xMin = Mathf.Min(xMin, w.Center.x);
                }
                // Wheelbase and track are floored at 1.2 and 0.9, because a smaller divisor gives
                // steeper tilt angles.
                _probeWheelbase = Mathf.Max(1.2f, zF - zR);
                _probeTrack = Mathf.Max(0.9f, xMax - xMin);
            }
            else
            {
                // Fallback probes at fixed corners, 1.56 wide and 2.5 long, which matches the
                // default wheelbase and roughly the default track.
                _probes = new[]
                {
                    new Vector3(-0.78f, 0f, 1.25f),
                    new Vector3( 0.78f, 0f, 1.25f),
                    new Vector3(-0.78f, 0f, -1.25f),
                    new Vector3( 0.78f, 0f, -1.25f)
                };
            }
        }

        bool SampleGroundPose(Vector3 pos, Quaternion yawRot, out float pitch, out float roll, out float meanY)
        {
            // On failure pitch and roll are 0 and meanY is the input height; callers check the
            // return value.
            pitch = 0f; roll = 0f; meanY = pos.y;
            if (_probes == null || _probes.Length == 0) return false;

            float front = 0f, rear = 0f, left = 0f, right = 0f;
            int nFront = 0, nRear = 0, nLeft = 0, nRight = 0, n = 0;
            float sumY = 0f, nx = 0f, nyS = 0f, nz = 0f;

            for (int i = 0; i < _probes.Length; i++)
            {
                Vector3 off = _probes[i];
                // Probe origins turn with yawRot only, so they are laid out flat whatever the
                // current tilt.
                Vector3 origin = pos + yawRot * off + Vector3.up * ProbeUp;

                if (TryGroundFrom(origin, 3.1f, out GroundInfo g))
                {
                    // Each axis is averaged over its own side of the car; an axis
                    // where only one side answered keeps its previous angle.
                    n++;
                    sumY += g.Point.y;
                    nx += g.Normal.x; nyS += g.Normal.y; nz += g.Normal.z;
                    // A probe at exactly z = 0 counts as front, and at exactly x = 0 as left.
                    if (off.z >= 0f) { front += g.Point.y; nFront++; } else { rear += g.Point.y; nRear++; }
                    if (off.x <= 0f) { left += g.Point.y; nLeft++; } else { right += g.Point.y; nRight++; }
                }
            }
            // With no probe hit there is no ground, and _ground keeps its previous value.
            if (n == 0) return false;
            meanY = sumY / n;
            // Pitch comes from the rear-minus-front height over the wheelbase. For example, a
            // front 0.5 higher over 2.5 gives about -11.3°, nose up.
            if (nFront > 0 && nRear > 0)
                pitch = Mathf.Clamp(Mathf.Atan2(rear / nRear - front / nFront, _probeWheelbase) * Mathf.Rad2Deg, -MaxTiltDeg, MaxTiltDeg);
            else
                pitch = _pitch;
            // Roll comes from the right-minus-left height over the track; a higher right side
            // gives positive roll.
            if (nLeft > 0 && nRight > 0)
                roll = Mathf.Clamp(Mathf.Atan2(right / nRight - left / nLeft, _probeTrack) * Mathf.Rad2Deg, -MaxTiltDeg, MaxTiltDeg);
            else
                roll = _roll;

            Vector3 avg = new Vector3(nx, nyS, nz);
            // Averaged normal. Straight up is used instead when the sum is near zero or the normal
            // tilts more than about 73° from vertical.
            Vector3 nrm = avg.sqrMagnitude > 0.001f ? avg.normalized : Vector3.up;
            if (nrm.y < 0.3f) nrm = Vector3.up;
            // Side effect: refreshes _ground, which SweepStatics, UpdateDust and PushNavGround
            // read for the ground height.
            _ground = new GroundInfo { Point = new Vector3(pos.x, meanY, pos.z), Normal = nrm };
            return true;
        }

        bool SettleOnTerrain(float blend)
        {
            // Places the car on the sampled ground, blending pitch, roll and height by blend (1
            // snaps, 0.4 eases), and clears all vertical motion.
            Quaternion yawRot = Quaternion.Euler(0f, _yaw, 0f);
            if (!SampleGroundPose(_rb.position, yawRot, out float pitch, out float roll, out float meanY))
                return false;
            _pitch = Mathf.Lerp(_pitch, pitch, blend);
            _roll = Mathf.Lerp(_roll, roll, blend);
            _vy = 0f;
            _suspVy = 0f;
            _surfaceVySm = 0f;
            _rampTimer = 0f;
            _airborne = false;
            Vector3 pos = _rb.position;
            // Uses the newly blended tilt to scale RideHeight.
            pos.y = Mathf.Lerp(pos.y, meanY + Profile.RideHeight * PoseUp().y, blend);
            _rb.position = pos;
            // Stores the full rest height even when only partly blended, so the next climb-rate
            // sample starts from the target.
            _lastRestY = meanY + Profile.RideHeight * PoseUp().y;
            _rb.rotation = Quaternion.Euler(_pitch, _yaw, _roll);
            _grounded = true;
            if (_charForward != null) { _charForward.rotation = yawRot; _charForward.position = pos; }
            if (_groundedForward != null) { _groundedForward.rotation = yawRot; _groundedForward.position = pos; }
            return true;
        }

        void Update()
        {
            // Nothing runs before conversion or after the car dies.
            if (!Converted || _dead) return;
            // Any car not driven by a player, including one the AI drives, is re-settled here
            // before Simulate, which zeroes its vertical state each frame. This is skipped only
            // during a hit launch, so only then can such a car stay airborne.
            if (!Driving && Time.time >= _launchedUntil)
            {
                SettleOnTerrain(0.4f);
                PushNavGround();
            }

            // The game's own battle state, not a bare time check
            if (_gsm == null)
            {
                // The service lookup is retried every frame until it succeeds; an exception counts
                // as not found.
                try { _gsm = ServiceLocator.GetService<Landfall.TABS.GameState.GameStateManager>(); } catch { _gsm = null; }
            }
            // Outside the battle state there is no input, simulation or ramming.
            if (_gsm == null || _gsm.GameState != Landfall.TABS.GameState.GameState.BattleState) return;

            // One-time setup on the first battle frame.
            if (!_battleArmed)
            {
                _battleArmed = true;
                // TABS force-freezes units on spawn, which left the car hanging in the
                // air or standing on end. Remove the freeze behaviours and settle.
                foreach (var f in GetComponentsInChildren<SpawnFreezeBody>(true))
                    UnityEngine.Object.Destroy(f);
                // Kinematic state and constraints are set again here, after the spawn freeze is
                // removed.
                _rb.isKinematic = true;
                _rb.constraints = RigidbodyConstraints.None;
                if (!SettleOnTerrain(1f))
                    _rb.rotation = Quaternion.Euler(0f, _yaw, 0f);
                // The engine sound starts whether or not a driver is seated.
                if (_audio != null)
                    _audio.Begin();

                // The melee code reads thickness off the GameObjectEntity, so the AI
                // only ever saw the body. Set it before the first AI pass of the round.
                PushMeleeReach();

                CarLog.Log("Car armed for battle, rbPos=" + _rb.position + " slopePitch=" + _pitch.ToString("F1") + " slopeRoll=" + _roll.ToString("F1") + " probes=" + (_probes != null ? _probes.Length : 0));
            }

            // Pushed every frame, not just at arming.
            PushMeleeReach();

            // Frame time is capped at 0.05 s, so below 20 fps the car moves slower than real time;
            // a frame with dt near 0 skips the step.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            if (dt <= 1e-5f) return;
            Simulate(dt);
            // Right after the simulation step, so anything reading the grounding
            // state this frame sees where the car is now.
            PushNavGround();
        }

        void PushNavGround()
        {
            // Passes the unit data, the body position and the latest sampled ground height and
            // normal to CarHooks.
            CarHooks.PushNavGround(Data, _rb.position, _ground.Point.y, _ground.Normal);
        }

        void PushMeleeReach()
        {
            // A thickness at or below 0.01 means there is nothing to publish; this also holds
            // permanently after a failed lookup.
            if (_meleeThickness <= 0.01f) return;
            if (!_ecsChecked)
            {
                _ecsChecked = true;
                try
                {
                    _ecsEntity = GetComponent<Unity.Entities.GameObjectEntity>();
                    if (_ecsEntity == null) _ecsEntity = GetComponentInParent<Unity.Entities.GameObjectEntity>();
                }
                catch { _ecsEntity = null; }
                if (_ecsEntity == null)
                {
                    CarLog.Warn("No GameObjectEntity on the car, melee AI reach not published");
                    // Zeroing the thickness makes every later call return at the first check.
                    _meleeThickness = 0f;
                    return;
                }
            }
            try
            {
                // Writes the thickness into the entity's attack-thickness component every frame; a
                // failure is logged once, and later calls keep trying silently.
                Unity.Entities.World.Active.GetOrCreateManager<Unity.Entities.EntityManager>()
                             .SetComponentData(_ecsEntity.Entity, new Landfall.TABS.AI.Components.AttackThickness { Value = _meleeThickness });
            }
            catch (Exception e)
            {
                if (!_ecsWarned)
                {
                    _ecsWarned = true;
                    CarLog.Error("PushMeleeReach failed: " + e.Message);
                }
            }
        }

        void Simulate(float dt)
        {
            // ---------------- input ----------------
            float throttle = 0f;
            // Inputs start at zero each frame; steer and throttle stay within [-1, 1].
            float steer = 0f;
            bool handbrake = false;
            // True when a player drives or the AI took control this frame; it decides between
            // coasting and stopping deceleration below.
            bool driveActive = Driving;

            if (Driving)
            {
                // Opposite keys cancel: forward and back together give 0.
                if (Key(InputKey.Forward)) throttle += 1f;
                if (Key(InputKey.Back)) throttle -= 1f;
                if (Key(InputKey.Left)) steer -= 1f;
                if (Key(InputKey.Right)) steer += 1f;
                // Space is the player's handbrake and E the horn.
                if (Input.GetKey(KeyCode.Space)) handbrake = true;
                if (_audio != null) _audio.SetHorn(Input.GetKey(KeyCode.E));
            }
            else if (AutoDriving)
            {
                driveActive = AiControls(ref throttle, ref steer, ref handbrake);
            }
            _handbrake = handbrake;

            // ---------------- longitudinal ----------------
            // throttleBuild ramps up while held and falls away after letting go,
            // so punchy presses don't launch the car and gentle taps still get it moving.
            if (_handbrake)
            {
                // The handbrake overrides the throttle: the build falls at 6 per second and speed
                // drops toward 0 at HandbrakeDecel.
                _thrBuild = Mathf.MoveTowards(_thrBuild, 0f, 6f * dt);
                _speed = Mathf.MoveTowards(_speed, 0f, Profile.HandbrakeDecel * dt);
            }
            else if (throttle > 0.5f)
            {
                // Pressing forward while rolling backward faster than 0.5 brakes first, without
                // building throttle.
                if (_speed < -0.5f)
                {
                    _speed = Mathf.MoveTowards(_speed, 0f, Profile.BrakeDecel * dt);
                }
                else
                {
                    // AI ceiling example: MaxForwardSpeed 42 with AiSpeedScale 1.6 gives 67.2,
                    // which the next line caps at 60.
                    float ceiling = Profile.MaxForwardSpeed * (AutoDriving ? Mathf.Max(1f, Profile.AiSpeedScale) : 1f);
                    // The AI's ceiling is capped a fixed margin above the player's top speed.
                    if (AutoDriving) ceiling = Mathf.Min(ceiling, Profile.MaxForwardSpeed + 18f);
                    // During a launch the ceiling sits at least 5 above the current speed, so the
                    // throttle cannot clip a hit's extra speed.
                    if (Time.time < _launchedUntil) ceiling = Mathf.Max(ceiling, Mathf.Abs(_speed) + 5f);
                    // The AI gets 40% more acceleration.
                    float accel = Profile.Accel * (AutoDriving ? 1.4f : 1f);
                    // The build reaches 1 after 1/ThrUpForward seconds, about 0.56 s at 1.8.
                    _thrBuild = Mathf.MoveTowards(_thrBuild, 1f, Profile.ThrUpForward * dt);
                    // Top speed rolls off near the limit, so it creeps up to it only after committing to
                    float pull = 1f - Profile.PullTaper * Mathf.Clamp01(_speed / ceiling);
                    _speed += accel * pull * _thrBuild * dt;
                    // Hard clamp to the ceiling after the step.
                    if (_speed > ceiling) _speed = ceiling;
                }
            }
            else if (throttle < -0.5f)
            {
                // Pressing back while rolling forward faster than 0.5 brakes; below that, the car
                // reverses.
                if (_speed > 0.5f)
                {
                    _speed = Mathf.MoveTowards(_speed, 0f, Profile.BrakeDecel * dt);
                }
                else
                {
                    // Reverse builds at ThrUpReverse and is clamped to MaxReverseSpeed.
                    _thrBuild = Mathf.MoveTowards(_thrBuild, 1f, Profile.ThrUpReverse * dt);
                    _speed -= Profile.ReverseAccel * _thrBuild * dt;
                    if (_speed < -Profile.MaxReverseSpeed) _speed = -Profile.MaxReverseSpeed;
                }
            }
            else
            {
                // Released: the build decays at ThrDown.
                _thrBuild = Mathf.MoveTowards(_thrBuild, 0f, Profile.ThrDown * dt);
                // With someone driving, coasting uses CoastDecel; an undriven car stops at 1.4 ×
                // BrakeDecel, which is 30.8 for BrakeDecel 22.
                float decel = driveActive ? Profile.CoastDecel : Profile.BrakeDecel * 1.4f;
                _speed = Mathf.MoveTowards(_speed, 0f, decel * dt);
            }
            // Exposes the raw input, not the built-up throttle.
            Throttle = throttle;

            // ---------------- steering ----------------
            _steerVis = Mathf.MoveTowards(_steerVis, steer, Profile.SteerWindSpeed * dt);
            // Lock changes with speed, from the low-speed angle to the high-speed one
            float speedN = Mathf.Clamp01(Mathf.Abs(_speed) / Profile.MaxForwardSpeed);
            // For example, half speed with locks of 32 and 5.5 gives 18.75°.
            float steerLock = Mathf.Lerp(Profile.SteerAngleLow, Profile.SteerAngleHigh, speedN);
            _roadSteer = _steerVis * steerLock;

            // Bicycle-model turn rate in degrees per second: speed × tan(angle) / wheelbase. At 20
            // with 5° on 2.65 it is about 38°/s, and reversing flips the sign.
            float rigYaw = (_speed * Mathf.Tan(_roadSteer * Mathf.Deg2Rad) / Profile.WheelBase) * Mathf.Rad2Deg;

            // Crawling, a tight steer pivots the rig in place instead of leaving it whipping past
            float pivotN = 1f - Mathf.Clamp01((Mathf.Abs(_speed) - 0.15f) / 2.5f);
            // Crawl pivot: pivotN is 1 up to 0.15 and 0 from 2.65, and the last factor fades the
            // pivot in from standstill over 0.8. At 0.5 with rate 60, full steer gives about
            // 32°/s.
            float pivotYaw = _steerVis * Profile.PivotYawRate * pivotN
                             * Mathf.Sign(_speed) * Mathf.Clamp01(Mathf.Abs(_speed) / 0.8f);

            // At full pivot the bicycle term keeps 15% of its weight.
            float yawRate = rigYaw * (1f - pivotN * 0.85f) + pivotYaw;

            // ---------------- drift ----------------
            // Grip is really lost above a modest pace
            float dN = Mathf.Clamp01((Mathf.Abs(_speed) - 2.5f) / (8f - 2.5f));
            // The handbrake turn needs speed above 2.5 and ground contact.
            if (_handbrake && dN > 0f && _grounded)
            {
                // Handbrake slide: the turn comes mostly from the drift, a little
                // less of it at top speed.
                float driftYaw = _steerVis * Profile.DriftYaw * dN * (1f - 0.3f * speedN);
                // For example, full steer above 8 at half speed with DriftYaw 92 adds 78.2°/s to
                // 30% of the normal rate.
                yawRate = yawRate * 0.3f + driftYaw;
            }

            float yawStep = yawRate * dt;
            if (Profile != null && Profile.YawInertia > 0.1f)
            {
                // The heading follows the wanted turn rate with some inertia, and the
                // body sways against the lag when there is no trailer behind it.
                _yawRateSm = Mathf.MoveTowards(_yawRateSm, yawRate, Profile.YawInertia * dt);
                yawStep = _yawRateSm * dt;
                // With YawInertia set, the smoothed rate is used for the step. For example,
                // wanting 60 while the smoothed rate is 30 targets a lag of 30.
                float lagTarget = Mathf.Clamp(yawRate - _yawRateSm, -40f, 40f);
                _yawLag = Mathf.Lerp(_yawLag, lagTarget, Mathf.Clamp01(dt * 7f));
                _yawLag = Mathf.Clamp(_yawLag, -40f, 40f);
                // Sway is a local yaw of the car root of -0.2 × lag × SwayScale degrees.
                if (_carRoot != null && _trailerPivot == null)
                    _carRoot.localRotation = Quaternion.Euler(0f, -_yawLag * 0.2f * Profile.SwayScale, 0f);
            }
            else
            {
                // Without inertia, the heading follows the wanted rate at once.
                _yawRateSm = yawRate;
            }

            float nextYaw = _yaw + yawStep;

            // Rotate the world velocity with the heading so the body keeps turning
            // instead of sliding straight while the nose swings
            float dyaw = yawStep * Mathf.Deg2Rad;
            // Re-expresses the unchanged world velocity in the turned frame: a turn of dyaw moves
            // speed × sin(dyaw) into negative side slip. For example, 20 at a 2° step leaves side
            // ≈ -0.70, which grip then bleeds away.
            float cT = Mathf.Cos(dyaw);
            float sT = Mathf.Sin(dyaw);
            float nv = _speed * cT + _side * sT;
            float ns = -_speed * sT + _side * cT;
            _speed = nv;
            _side = ns;
            _yaw = nextYaw;

            // ---------------- ground ----------------
            Vector3 pos = _rb.position;
            // Ground is sampled with the new heading.
            Quaternion yawRot = Quaternion.Euler(0f, _yaw, 0f);
            // Also refreshes _ground for the rest of the frame.
            bool hasGround = SampleGroundPose(pos, yawRot, out float srfPitch, out float srfRoll, out float meanSurf);

            // Horizontal speed including slip, used for the launch test.
            float pathLen = Mathf.Sqrt(_speed * _speed + _side * _side);

            // ---------------- elevation ----------------
            float y;
            // Airborne: tilt eases toward the ground at 6 per second, and gravity integrates _vy.
            if (_airborne)
            {
                // Settle orientation toward the terrain while flying so landings look natural
                if (hasGround)
                {
                    float tg = Mathf.Clamp01(dt * 6f);
                    _pitch = Mathf.Lerp(_pitch, srfPitch, tg);
                    _roll = Mathf.Lerp(_roll, srfRoll, tg);
                }
                _vy -= Gravity * dt;
                y = pos.y + _vy * dt;
                if (hasGround)
                {
                    float restY = meanSurf + Profile.RideHeight * PoseUp().y;
                    _lastRestY = restY;
                    // Lands only when falling and at or below the rest height; a fall faster than
                    // 5 plays a crash sound.
                    if (_vy <= 0f && y <= restY)
                    {
                        if (-_vy > 5f && _audio != null) _audio.Crash(-_vy);
                        // The fall speed goes to the suspension, so the body dips on landing.
                        _suspVy = _vy;
                        _vy = 0f;
                        y = restY;
                        _airborne = false;
                    }
                }
            }
            else if (!hasGround)
            {
                // No ground under the car: it falls, keeping any downward rate it
                // already had.
                _airborne = true;
                // Driving off an edge: only a downward surface rate carries over, so -3 starts the
                // fall at -3 - 30·dt; an upward rate is dropped.
                _rampTimer = 0f;
                _vy = Mathf.Min(0f, _surfaceVySm) - Gravity * dt;
                y = pos.y + _vy * dt;
            }
            else
            {
                // Grounded: tilt follows the surface at 9 per second.
                float tiltGrip = Mathf.Clamp01(dt * 9f);
                _pitch = Mathf.Lerp(_pitch, srfPitch, tiltGrip);
                _roll = Mathf.Lerp(_roll, srfRoll, tiltGrip);

                float restY = meanSurf + Profile.RideHeight * PoseUp().y;
                // Rest-height rate; for example, a 0.05 rise in 0.02 s is 2.5. The next line
                // smooths it at 10 per second.
                float surfaceVy = (restY - _lastRestY) / Mathf.Max(dt, 0.0001f);
                _surfaceVySm = Mathf.Lerp(_surfaceVySm, surfaceVy, Mathf.Clamp01(dt * 10f));
                float err = restY - pos.y;

                // Remember a quick climb for a short window, so a ramp whose floor
                // then drops away can throw the car with that climb rate.
                float climbRate = Mathf.Clamp(_surfaceVySm, 0f, LaunchMaxVy);
                // A climb faster than 1.5 m/s is remembered for RampWindow (0.25 s), capped at
                // LaunchMaxVy (8.5 m/s).
                if (climbRate > 1.5f)
                {
                    // The timer restarts on every fast-climbing frame and otherwise runs down.
                    _rampVy = climbRate;
                    _rampTimer = RampWindow;
                }
                else if (_rampTimer > 0f) _rampTimer -= dt;

                // Only hop once really moving and the floor has genuinely dropped away
                // right after a climb.
                if (pathLen > LaunchMinSpeed && _rampTimer > 0f && _surfaceVySm < -LaunchMinRate)
                {
                    // Launch: moving faster than 6, within 0.25 s of a climb, with the surface now
                    // dropping faster than 6.5; the take-off speed is the remembered climb.
                    _airborne = true;
                    _rampTimer = 0f;
                    _vy = Mathf.Max(0f, _rampVy) - Gravity * dt;
                    y = pos.y + _vy * dt;
                }
                else
                {
                    // Spring-damper toward the rest height; for example, 0.1 below rest with no
                    // velocity gives an upward acceleration of 25.
                    float force = err * SuspStiffness - _suspVy * SuspDamp;
                    _suspVy += force * dt;
                    // Asymmetric: squeeze into a dip further than the spring may stretch
                    // above contact.
                    y = Mathf.Clamp(pos.y + _suspVy * dt, restY - MaxCompression, restY + ContactStretch);
                }
                // Stored in both branches for the next frame's rate.
                _lastRestY = restY;

                float grip = _handbrake ? Profile.DriftGrip : Profile.TireGrip;
                // Grip decays slip exponentially: over 0.02 s, TireGrip 12 keeps about 79% and
                // DriftGrip 2.4 about 95%.
                _side *= Mathf.Exp(-grip * dt);
            }
            // Grounded only with ground below and the car not flying.
            _grounded = hasGround && !_airborne;
            SlideAmount = Mathf.Abs(_side);

            // Cap the total speed, except while a hit has launched the car.
            if (Time.time >= _launchedUntil)
            {
                // Total horizontal speed is scaled down to MaxForwardSpeed, keeping its direction;
                // 40 forward and 20 sideways with a cap of 42 scale by 0.94.
                float full = Mathf.Sqrt(_speed * _speed + _side * _side);
                if (full > Profile.MaxForwardSpeed)
                {
                    float sc = Profile.MaxForwardSpeed / full;
                    _speed *= sc;
                    _side *= sc;
                }
            }

            // ---------------- pose and horizontal sweep ----------------
            Vector3 fwd = yawRot * Vector3.forward;
            Vector3 rightV = yawRot * Vector3.right;
            Vector3 vel = fwd * _speed + rightV * _side;
            Quaternion rot = Quaternion.Euler(_pitch, _yaw, _roll);

            // Horizontal step only; the height comes from y above.
            Vector3 want = new Vector3(vel.x * dt, 0f, vel.z * dt);
            // The sweep can shorten the step and strip velocity into a wall, which changes _speed
            // and _side.
            Vector3 delta = SweepStatics(pos, want, rot, fwd, rightV);

            // Velocity is rebuilt after the sweep for the dust.
            vel = fwd * _speed + rightV * _side;
            Vector3 newPos = new Vector3(pos.x + delta.x, y, pos.z + delta.z);

            // Written straight to the transform, which the kinematic body follows.
            _rb.transform.SetPositionAndRotation(newPos, rot);

            // Runs after the cab has moved, so the trailer sees this frame's hitch position.
            UpdateTrailer();

            if (_charForward != null) { _charForward.rotation = yawRot; _charForward.position = newPos; }
            if (_groundedForward != null) { _groundedForward.rotation = yawRot; _groundedForward.position = newPos; }

            UpdateWheels(dt);
            UpdateDust(dt, vel, rightV);

            // A player-driven car keeps the manager's camera yaw in step.
            if (Driving && CarManager.Instance != null)
                CarManager.Instance.SyncCameraYaw(_yaw);

            // Rams are checked last, at the final pose.
            RamSweep(newPos, rot);
        }

        void UpdateTrailer()
        {
            // Runs only when a trailer was built.
            if (_trailerPivot == null) return;

            // The trailer axle trails the hitch; its heading is the line from the
            // axle to the hitch, clamped to the articulation limit.
            Vector3 hitchPos = _trailerPivot.position;

            // hitchPos holds the hitch's world position. The trailer points from its stored axle
            // toward the hitch, like a towed tractrix. Example: the hitch moves 1 m sideways with
            // the axle 4 m back → the trailer heading turns about 14°.
            Vector3 tFwd = hitchPos - _trailerAxlePos; tFwd.y = 0f;
            if (tFwd.sqrMagnitude < 1e-6f)
            {
                tFwd = _trailerPivot.forward; tFwd.y = 0f;
                if (tFwd.sqrMagnitude < 1e-6f) tFwd = Vector3.forward;
            }
            tFwd.Normalize();

            // Trailer yaw in degrees from its forward direction, using the same convention as
            // _yaw.
            float trYaw = Mathf.Atan2(tFwd.x, tFwd.z) * Mathf.Rad2Deg;
            // Articulation relative to the cab, in [-180, 180]. For example, cab at 0 and trailer
            // at 70 gives 70, which is clamped to 55 below.
            float artic = Mathf.DeltaAngle(_yaw, trYaw);
            if (artic > MaxArticulation || artic < -MaxArticulation)
            {
                artic = Mathf.Clamp(artic, -MaxArticulation, MaxArticulation);
                trYaw = _yaw + artic;
                tFwd = Quaternion.Euler(0f, trYaw, 0f) * Vector3.forward;
            }

            // The axle is re-placed exactly one towing length behind the hitch, so the trailer
            // length never drifts.
            _trailerAxlePos = hitchPos - tFwd * _trailerAxleDist;

            // A local yaw under the car root, so the trailer also tilts with the cab's pitch and
            // roll.
            _trailerPivot.localRotation = Quaternion.Euler(0f, artic, 0f);
        }

        void UpdateWheels(float dt)
        {
            if (_wheels == null || _wheels.Count == 0) return;

            // All cab wheels share one angle from the first wheel's radius; 10 over 0.02 s on r
            // 0.35 turns about 32.7°.
            float radius = _wheels[0].Radius;
            _wheelSpin += (_speed * dt) / radius * Mathf.Rad2Deg;
            // 72000 is 200 full turns, so wrapping causes no visible jump while keeping the float
            // small.
            if (_wheelSpin > 72000f) _wheelSpin -= 72000f;
            else if (_wheelSpin < -72000f) _wheelSpin += 72000f;

            Quaternion spinRot = Quaternion.Euler(_wheelSpin, 0f, 0f);
            // Front wheels show the steer angle only for a player driver; otherwise they point
            // straight.
            float frontSteer = Driving ? _roadSteer : 0f;

            // Casters, so the front rims visibly point into a turn
            for (int i = 0; i < _wheels.Count; i++)
            {
                WheelView w = _wheels[i];
                w.Spin.localRotation = spinRot;
                if (w.Front)
                    w.Pivot.localRotation = Quaternion.Euler(0f, frontSteer, 0f);
            }

            if (_trailerWheels != null && _trailerWheels.Count > 0)
            {
                // Scaled by the radius ratio, so trailer wheels roll at the same surface speed.
                Quaternion tSpin = Quaternion.Euler(_wheelSpin * _wheels[0].Radius / _trailerWheels[0].Radius, 0f, 0f);
                for (int i = 0; i < _trailerWheels.Count; i++)
                    _trailerWheels[i].Spin.localRotation = tSpin;
            }
        }

        // ---------------------------------------------------------------- wheel dust

        void UpdateDust(float dt, Vector3 vel, Vector3 rightV)
        {
            // Dust comes only from wheel views, and only while grounded.
            if (_wheels == null || _wheels.Count == 0) return;

            float fwdSpeed = Mathf.Abs(_speed);
            float side = Mathf.Abs(_side);

            int n = _wheels.Count;
            // Per-wheel emission weights, in particles per second.
            float[] w = new float[n];
            float tot = 0f;
            if (_grounded)
            {
                for (int i = 0; i < n; i++)
                {
                    bool rear = !_wheels[i].Front;
                    float wk = 0f;
                    // The first match wins: slip above 2, then handbrake above 3, then rear wheels
                    // above 7.5. For example, slip 4 at speed 10 gives 44 on a rear wheel and 16
                    // on a front one.
                    if (side > 2f)
                        wk = side * (rear ? 11f : 4f) * Mathf.Clamp01(fwdSpeed * 0.25f + 0.45f);
                    else if (_handbrake && fwdSpeed > 3f)
                        wk = fwdSpeed * (rear ? 6f : 2.2f);
                    else if (fwdSpeed > 7.5f && rear)
                        wk = (fwdSpeed - 7.5f) * 1.6f;
                    w[i] = wk;
                    tot += wk;
                }
            }

            // With no dust the carry is cleared, so a new burst does not start with leftovers.
            if (tot <= 0.01f) { _dustCarry = 0f; return; }
            // The emitter is built on first need.
            EnsureDust();

            // For example, 120 per second over 0.02 s adds 2.4: two particles now, with 0.4
            // carried.
            _dustCarry += tot * dt;
            const int cap = 10;
            // At most 10 per frame; any excess stays in the carry for later frames.
            int emit = Mathf.Min(cap, (int)_dustCarry);
            _dustCarry -= emit;
            if (emit <= 0) return;

            // Particles drift backward against the travel direction, or against the body's forward
            // when the car is almost still.
            Vector3 dir = vel.sqrMagnitude > 0.01f ? vel.normalized : _rb.transform.forward;
            float groundY = _ground.Point.y;
            for (int e = 0; e < emit; e++)
            {
                // Weighted pick: weights are subtracted until the remainder reaches zero.
                float r = UnityEngine.Random.value * tot;
                int idx = 0;
                for (int i = 0; i < n; i++)
                {
                    idx = i;
                    r -= w[i];
                    if (r <= 0f) break;
                }
                WheelView wv = _wheels[idx];
                Vector3 wp = wv.Pivot.position;
                // The emitter is moved to each wheel before it emits; world simulation space keeps
                // earlier particles where they were.
                _dust.transform.position = new Vector3(wp.x, groundY + 0.06f, wp.z);

                ParticleSystem.EmitParams ep = new ParticleSystem.EmitParams();
                bool rear = !wv.Front;
                // Backward 0.3 to 1.3, sideways up to ±0.7, and upward 0.35 to 0.95.
                ep.velocity = -dir * UnityEngine.Random.Range(0.3f, 1.3f)
                              + rightV * UnityEngine.Random.Range(-0.7f, 0.7f)
                              + Vector3.up * UnityEngine.Random.Range(0.35f, 0.95f);
                ep.startSize = UnityEngine.Random.Range(0.32f, rear ? 0.95f : 0.7f);
                ep.startLifetime = UnityEngine.Random.Range(0.8f, 1.8f);
                ep.startColor = new Color(0.66f, 0.58f, 0.42f, UnityEngine.Random.Range(0.28f, 0.46f));
                _dust.Emit(ep, 1);
            }
        }

        void EnsureDust()
        {
            // Built once per rig and parented to the main rigidbody.
            if (_dust != null) return;

            GameObject go = new GameObject("HZD_Dust");
            go.transform.SetParent(_rb.transform, false);

            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // Stopped here, with emission disabled below, so particles come only from UpdateDust's
            // manual Emit calls.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = ps.main;
            main.loop = false;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 500;
            main.startSpeed = 0f;
            main.duration = 5f;
            main.gravityModifier = 0.1f;

            ParticleSystem.EmissionModule em = ps.emission;
            em.enabled = false;

            ParticleSystem.VelocityOverLifetimeModule vol = ps.velocityOverLifetime;
            vol.enabled = true;
            vol.space = ParticleSystemSimulationSpace.World;
            // A slow rise of 0.15 per second in world space.
            vol.y = new ParticleSystem.MinMaxCurve(0.15f);

            ParticleSystem.LimitVelocityOverLifetimeModule lim = ps.limitVelocityOverLifetime;
            lim.enabled = true;
            // Particle speed above 1.4 is damped by 0.35, so the puffs slow and hang.
            lim.limit = new ParticleSystem.MinMaxCurve(1.4f);
            lim.dampen = 0.35f;

            ParticleSystem.NoiseModule noise = ps.noise;
            noise.enabled = true;
            noise.strength = new ParticleSystem.MinMaxCurve(0.22f);
            noise.frequency = 1.3f;

            ParticleSystem.SizeOverLifetimeModule sol = ps.sizeOverLifetime;
            sol.enabled = true;
            // Size grows from 35% at birth to full at 35% of life and to 125% at the end.
            AnimationCurve sc = new AnimationCurve();
            sc.AddKey(0f, 0.35f);
            sc.AddKey(0.35f, 1f);
            sc.AddKey(1f, 1.25f);
            sol.size = new ParticleSystem.MinMaxCurve(1f, sc);

            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient grad = new Gradient();
            // Alpha fades in by 22% of life, stays high, and fades out at the end; the colour is
            // constant.
            grad.SetKeys(
                new[] { new GradientColorKey(new Color(0.66f, 0.58f, 0.42f), 0f), new GradientColorKey(new Color(0.66f, 0.58f, 0.42f), 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.22f), new GradientAlphaKey(0.85f, 0.6f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(grad);

            // A static texture built once and shared by all rigs.
            if (_softDot == null)
            {
                Texture2D t = new Texture2D(64, 64, TextureFormat.RGBA32, true);
                t.wrapMode = TextureWrapMode.Clamp;
                Color[] c = new Color[64 * 64];
                for (int y = 0; y < 64; y++)
                {
                    for (int x = 0; x < 64; x++)
                    {
                        // Pixel centres are mapped to [-1, 1]. Alpha is 1 within radius 0.15 and
                        // falls smoothly to 0 at radius 1, leaving the corners clear.
                        float fx = (x + 0.5f) / 64f * 2f - 1f;
                        float fy = (y + 0.5f) / 64f * 2f - 1f;
                        float r = Mathf.Sqrt(fx * fx + fy * fy);
                        float a = Mathf.Clamp01(1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.15f, 1f, r)));
                        c[y * 64 + x] = new Color(1f, 1f, 1f, a);
                    }
                }
                t.SetPixels(c);
                t.Apply();
                _softDot = t;
            }

            // Switches the Standard shader to its fade mode at runtime: the mode value, alpha
            // blend factors, no depth write, matching keywords and the transparent queue.
            _dustMat = new Material(Shader.Find("Standard"));
            _dustMat.SetFloat("_Mode", 2f);
            _dustMat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            _dustMat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            _dustMat.SetInt("_ZWrite", 0);
            _dustMat.DisableKeyword("_ALPHATEST_ON");
            _dustMat.EnableKeyword("_ALPHABLEND_ON");
            _dustMat.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            _dustMat.renderQueue = 3000;
            _dustMat.SetTexture("_MainTex", _softDot);
            _dustMat.SetColor("_Color", new Color(0.82f, 0.76f, 0.62f, 1f));
            _dustMat.SetFloat("_Glossiness", 0f);

            ParticleSystemRenderer rend = go.GetComponent<ParticleSystemRenderer>();
            // Each rig has its own material; only the texture is shared.
            rend.material = _dustMat;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.receiveShadows = false;
            rend.renderMode = ParticleSystemRenderMode.Billboard;

            _dust = ps;
            CarLog.Log("Dust particle system ready for " + Profile.Key);
        }

        /// <summary>Box cast along the move and cancel any motion into a wall. Upward-facing normals are ground and skipped.</summary>
        Vector3 SweepStatics(Vector3 pos, Vector3 delta, Quaternion rot, Vector3 fwd, Vector3 rightV)
        {
            // A negligible move passes through unchanged.
            float len = delta.magnitude;
            if (len < 0.0001f) return delta;
            Vector3 dir = delta / len;

            // Casts from the ram box's centre with the box shrunk to 92%, 85% and 90% of its half
            // extents, reaching 0.05 beyond the move to catch contacts just ahead.
            Vector3 center = pos + rot * new Vector3(0f, _ramCenterY, 0f);
            Vector3 half = new Vector3(_ramHalfExtents.x * 0.92f, _ramHalfExtents.y * 0.85f, _ramHalfExtents.z * 0.9f);
            int n = Physics.BoxCastNonAlloc(center, half, dir, _wallBuf, rot, len + 0.05f, ~0, QueryTriggerInteraction.Ignore);

            float groundY = _ground.Point.y;

            // Take the closest genuine wall.
            float nearest = float.MaxValue;
            Vector3 hitN = Vector3.zero;
            bool hadWall = false;
            for (int i = 0; i < n; i++)
            {
                var h = _wallBuf[i];
                // The filters run in order: this car, units, dynamic rigidbodies, up-facing
                // normals, hits more than 0.35 below ground, flat-zero normals, and faces that do
                // not oppose the motion.
                if (h.collider.transform.root == transform.root) continue;
                if (h.collider.GetComponentInParent<DataHandler>() != null) continue;
                Rigidbody rb = h.rigidbody;
                if (rb != null && !rb.isKinematic) continue;
                if (h.normal.y > WallMaxNormalY) continue;
                if (h.point.y < groundY - WallDigMargin) continue;
                Vector3 hFlat = new Vector3(h.normal.x, 0f, h.normal.z);
                if (hFlat.sqrMagnitude < 1e-6f) continue;
                hFlat.Normalize();
                if (Vector3.Dot(dir, hFlat) > -0.01f) continue;
                // A wall blocks only if a ray cast 1.2 m above ground level, 0.6 m out from the
                // face and pointing back into it, hits something other than this car within 2.6 m.
                // Anything lower than that is driven over by the suspension instead.
                bool realWall = Physics.Raycast(new Vector3(h.point.x, groundY + WallMinHeight, h.point.z) + hFlat * 0.6f, -hFlat, out RaycastHit confirm, WallProbeRange, ~0, QueryTriggerInteraction.Ignore)
                                && confirm.collider.transform.root != transform.root;
                // A hit counts only when the confirming ray finds something other than this car.
                if (!realWall) continue;
                // The nearest genuine wall wins.
                if (h.distance < nearest) { nearest = h.distance; hitN = hFlat; hadWall = true; }
            }
            // With no wall, the full step is taken.
            if (!hadWall) return delta;

            // Contact within 0.05 m, where the approach stops, is touching. Only the velocity component into
            // the wall is removed, the step keeps its length along the wall, and the car is pushed
            // 0.08 m out. Example: 5 m/s into the wall and 3 m/s along it → 3 m/s along it.
            if (nearest <= 0.05f)
            {
                // Already touching: bleed only the inward velocity, never blanket-zero, and nudge out.
                Vector3 cur = fwd * _speed + rightV * _side;
                // Touching: a stopped car gets only the 0.08 push-out. Otherwise the step keeps
                // its length along the remaining velocity, plus the push-out.
                float spd = cur.magnitude;
                if (spd < 0.0001f) return hitN * 0.08f;
                float into = Vector3.Dot(cur, hitN);
                if (into < 0f) cur -= hitN * into;
                _speed = Vector3.Dot(cur, fwd);
                _side = Vector3.Dot(cur, rightV);
                return cur * (len / spd) + hitN * 0.08f;
            }

            // Approaching: the inward velocity is removed now, and the step stops 0.05 short of
            // the wall; a wall 0.3 away on a 0.5 step gives a move of 0.25.
            Vector3 curV = fwd * _speed + rightV * _side;
            float inward = Vector3.Dot(curV, hitN);
            if (inward < 0f)
            {
                curV -= hitN * inward;
                _speed = Vector3.Dot(curV, fwd);
                _side = Vector3.Dot(curV, rightV);
                // Only a real impact makes a crash sound, not a glancing scrape.
                if (-inward > 4f && _audio != null) _audio.Crash(-inward);
            }
            return dir * Mathf.Max(0f, nearest - 0.05f);
        }

        void RamSweep(Vector3 carPos, Quaternion carRot)
        {
            // Ramming counts travelling speed, because the nose crashes into things
            // while the heading still points away from them after a drift.
            float impactSpeed = Mathf.Sqrt(_speed * _speed + _side * _side);

            // Both boxes use the travelling speed, slip included.
            Vector3 centre = carPos + carRot * new Vector3(0f, _ramCenterY, 0f);
            RamBox(centre, _ramHalfExtents, carRot, impactSpeed);

            // The trailer has a hull of its own, so it rams as itself.
            if (_trailerPivot != null)
            {
                // The trailer box is placed through the pivot, so it follows the articulation.
                Vector3 trailerCentre = _trailerPivot.TransformPoint(_trailerRamLocal);
                RamBox(trailerCentre, _trailerRamHalf, _trailerPivot.rotation, impactSpeed);
            }
        }

        void RamBox(Vector3 center, Vector3 half, Quaternion rot, float impact)
        {
            // Every collider overlapping this frame; the 0.35 s per-target cooldown in ApplyRam
            // keeps repeated overlaps from stacking damage.
            Collider[] hits = Physics.OverlapBox(center, half, rot, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits.Length; i++)
            {
                Collider c = hits[i];
                // Own colliders and non-units are skipped.
                if (c.transform.root == transform.root) continue;
                DataHandler dh = c.GetComponentInParent<DataHandler>();
                if (dh == null) continue;
                // Two cars meeting is the knockout contest, not a one-sided ram
                CarRig hitCar = c.transform.root.GetComponentInChildren<CarRig>();
                if (hitCar != null)
                {
                    // Both cars run this, but only the one with the larger instance id calls
                    // CarContact, so only one side of a pair acts. Cars never receive ApplyRam
                    // from here.
                    if (hitCar != this && GetInstanceID() > hitCar.GetInstanceID())
                        CarContact(hitCar, dh);
                    continue;
                }

                // Below RamTriggerSpeed a unit is ignored.
                if (impact < RamTriggerSpeed) continue;
                // The contact point is the closest point of the victim's bounds to the box centre.
                Vector3 contact = c.bounds.ClosestPoint(center);
                ApplyRam(dh, impact, contact);
            }
        }

        static bool Key(InputKey k)
        {
            // WASD or arrow keys, read directly from Unity's input.
            switch (k)
            {
                case InputKey.Forward: return Input.GetKey(KeyCode.W) || Input.GetKey(KeyCode.UpArrow);
                case InputKey.Back: return Input.GetKey(KeyCode.S) || Input.GetKey(KeyCode.DownArrow);
                case InputKey.Left: return Input.GetKey(KeyCode.A) || Input.GetKey(KeyCode.LeftArrow);
                case InputKey.Right: return Input.GetKey(KeyCode.D) || Input.GetKey(KeyCode.RightArrow);
            }
            return false;
        }

        // ---------------------------------------------------------------- ramming

        readonly Dictionary<DataHandler, float> _hitCooldown = new Dictionary<DataHandler, float>();
        /// <summary>
        /// Defaults used until AddColliderShell sets them from the model.
        /// </summary>
        Vector3 _ramHalfExtents = new Vector3(0.95f, 0.5f, 2.15f);
        float _ramCenterY = -0.17f;

        public void HandleCollision(Collision c)
        {
            // Called by CarHitRelay; ignored before conversion and after death.
            if (!Converted || _dead) return;
            // The impact is the larger of the contact's relative speed and this car's forward
            // speed; a relative 3 while driving at 12 counts as 12.
            float impact = Mathf.Max(c.relativeVelocity.magnitude, Mathf.Abs(_speed));
            if (impact < RamTriggerSpeed) return;

            // Only colliders under a DataHandler are rammed.
            DataHandler dh = c.collider.GetComponentInParent<DataHandler>();
            if (dh == null) return;

            // The first contact point, or the other collider's bounds centre when none is
            // reported.
            Vector3 point = c.contacts.Length > 0 ? c.contacts[0].point : c.collider.bounds.center;
            ApplyRam(dh, impact, point);
        }

        void ApplyRam(DataHandler dh, float impact, Vector3 point)
        {
            // Ignores a missing target, this car itself and the dead.
            if (dh == null || dh == Data || dh.Dead) return;
            // A unit that is itself a car goes through CarContact instead, run only by the rig
            // with the larger instance id.
            CarRig otherCar = dh.transform.root.GetComponentInChildren<CarRig>();
            if (otherCar != null && otherCar != this)
            {
                // Knockout: car against car is handled as a contact, not a ram
                if (GetInstanceID() > otherCar.GetInstanceID())
                    CarContact(otherCar, dh);
                return;
            }
            // Allies are never damaged or thrown.
            if (dh.team == Data.team) return;

            float now = Time.time;
            // A 0.35 s cooldown per target, shared with CarContact through the same dictionary.
            if (_hitCooldown.TryGetValue(dh, out float last) && now - last < 0.35f) return;
            _hitCooldown[dh] = now;

            // Tuned from the car's own profile
            float dmgScale = Profile != null ? Mathf.Max(0.1f, Profile.RamDamageScale) : 1f;
            float launchScale = Profile != null ? Mathf.Max(0.1f, Profile.LaunchScale) : 1f;

            // Damage only counts past the minimum speed, scaled by how far past it
            float minimum = RamTriggerSpeed;
            // Damage is 80 plus 70 per unit of speed over the trigger, times the scale, capped at
            // 2600 × scale. For example, 15 with trigger 5 and scale 1 gives 780; the heavy preset
            // (trigger 2.2, scale 2.4) gives about 2342.
            float dmg = Mathf.Min(2600f * dmgScale, ((impact - minimum) * 70f + 80f) * dmgScale);

            // Flat direction from the car to the victim's main rigidbody, or to the contact point.
            Vector3 dir = dh.mainRig != null ? dh.mainRig.position - _rb.position : point - _rb.position;
            dir.y = 0f;
            // Coincident positions fall back to the car's forward.
            if (dir.sqrMagnitude < 0.01f) dir = _rb.transform.forward;
            dir.Normalize();

            if (dh.healthHandler != null)
            {
                // Exceptions from the damage call are swallowed, so the throw still happens.
                try { dh.healthHandler.TakeDamage(dmg, dir, Unit, default(DamageType)); }
                catch { }
            }

            if (_audio != null) _audio.Crash(impact);

            // Throw the victim clear so the impact reads: horizontal away, plus a lift.
            float push = Mathf.Min(24f, (impact * 0.55f + 3f) * launchScale);
            // Push and lift grow with the impact: 15 at scale 1 gives 11.25 and 3.3, while at
            // scale 3.2 both reach their caps of 24 and 10.
            float lift = Mathf.Min(10f, (impact * 0.12f + 1.5f) * launchScale);
            LaunchRagdoll(dh, dir, push, lift, launchScale);
        }

        static void LaunchRagdoll(DataHandler dh, Vector3 dir, float push, float lift, float spin)
        {
            // Every non-kinematic rig gets the same velocity change plus a random spin scaled by
            // the launch scale. Without a rig list, only the main rigidbody is pushed, without
            // spin.
            RigidbodyHolder holder = dh.allRigs;
            Rigidbody[] rigs = holder != null ? holder.AllRigs : null;
            if (rigs != null && rigs.Length > 0)
            {
                for (int i = 0; i < rigs.Length; i++)
                {
                    Rigidbody r = rigs[i];
                    if (r == null || r.isKinematic) continue;
                    r.AddForce(dir * push + Vector3.up * lift, ForceMode.VelocityChange);
                    r.angularVelocity += UnityEngine.Random.insideUnitSphere * (1.4f * spin);
                }
            }
            else if (dh.mainRig != null && !dh.mainRig.isKinematic)
            {
                dh.mainRig.AddForce(dir * push + Vector3.up * lift, ForceMode.VelocityChange);
            }
        }

        /// <summary>
        /// Sampled contacts between two car bodies are the knockout contest: heavier
        /// mass holds the line and the lighter car takes the push, which is what
        /// makes a bulldozer punt a pickup instead of both glancing off.
        /// </summary>
        void CarContact(CarRig other, DataHandler dh)
        {
            // Stops here if either car has no rigidbody yet.
            if (other == null || other == this || _rb == null || other._rb == null) return;

            // Flat direction from this car to the other.
            Vector3 dir = other.CarPosition - _rb.position;
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.0001f) dir = _rb.transform.forward;
            dir.Normalize();

            Quaternion yawRot = Quaternion.Euler(0f, _yaw, 0f);
            Vector3 vMine = yawRot * new Vector3(_side, 0f, _speed);
            Vector3 vTheirs = other.WorldVelocity;

            // Closing speed from the side that is actually driving into them.
            float closing = Vector3.Dot(vMine - vTheirs, dir);
            // Separating or barely touching cars exchange nothing.
            if (closing <= 0.05f) return;

            // Masses are floored at 1, with 900 used when there is no profile.
            float mMine = Mathf.Max(1f, Profile != null ? Profile.Mass : 900f);
            float mTheirs = Mathf.Max(1f, other.Profile != null ? other.Profile.Mass : 900f);
            float mSum = mMine + mTheirs;

            // Each side's share of the exchange is split by mass.
            const float angleBite = 1.45f;
            // impulseB slows this car and impulseA pushes the other; each side gets the other's
            // share of the total mass. For example, at 10000 against 900 and a closing speed of
            // 20, this car would lose 2.39 and the other would gain 26.6.
            float impulseB = closing * angleBite * (mTheirs / mSum);
            float impulseA = closing * angleBite * (mMine / mSum);

            // Mass this far out of balance is a wall, not a car, the punt stops.
            if (mTheirs >= mMine * 5f) impulseA = 0f;
            // At five times the mass the push-back is dropped; in the example above, this car
            // loses nothing.
            if (mMine >= mTheirs * 5f) impulseB = 0f;

            Vector3 kickB = dir * impulseB;
            Vector3 kickA = dir * impulseA;

            // This car's new velocity is split again into forward speed and slip.
            Vector3 newVMine = vMine - kickB;
            _speed = Vector3.Dot(newVMine, yawRot * Vector3.forward);
            _side = Vector3.Dot(newVMine, yawRot * Vector3.right);
            // The other car takes its kick through ApplyVelocityDelta, as a physics push if it is
            // already wrecked.
            other.ApplyVelocityDelta(kickA);

            // Crash sound only on a real impact, a glancing push is silent.
            if (_audio != null && closing > 3f) _audio.Crash(closing);

            // A kick of 5 or more throws that car into the air.
            LaunchFromHit(kickB.magnitude);
            other.LaunchFromHit(kickA.magnitude);

            // Damage goes only to a living enemy; the kicks above apply to allies too.
            if (dh == null || dh.Dead || other._dead) return;
            if (dh.team == Data.team) return;

            float now = Time.time;
            if (_hitCooldown.TryGetValue(dh, out float last) && now - last < 0.35f) return;
            _hitCooldown[dh] = now;

            // Damage grows with closing speed past 3: a closing speed of 20 gives 442, capped at
            // 700 from about 29.9. This car takes 55% of it, credited to the other car's unit.
            float dmg = Mathf.Clamp((closing - 3f) * 26f, 0f, 700f);
            if (dmg <= 0f) return;
            try
            {
                if (dh.healthHandler != null) dh.healthHandler.TakeDamage(dmg, dir, Unit, default(DamageType));
                if (Data.healthHandler != null)
                    Data.healthHandler.TakeDamage(dmg * 0.55f, -dir, other.Unit, default(DamageType));
            }
            catch { }
        }

        /// <summary>A hit in the air is what makes cars read as throwing the other
        /// one off rather than coasting through it.</summary>
        void LaunchFromHit(float dv)
        {
            // Kicks under 5 do nothing.
            if (_dead || dv < 5f) return;
            // Upward speed grows with the kick, capped at 14: a kick of 8 gives 4.6, and 26.6
            // reaches the cap. It only ever raises _vy.
            float spring = Mathf.Min(14f, (dv - 4f) * 1.15f);
            if (spring > _vy)
            {
                _vy = spring;
                _airborne = true;
                _grounded = false;
                _rampTimer = 0f;
            }
            // The suspension must not land on top of the kick and cancel it
            _launchedUntil = Mathf.Max(_launchedUntil, Time.time + 1.6f);
        }

        void OnCarDied()
        {
            // Runs once, from the health handler's die action.
            if (_dead) return;
            _dead = true;
            CarLog.Log("Car destroyed");

            // The blast is spawned just above the body.
            CarHooks.SpawnBlast(_rb.position + Vector3.up * 0.35f, 1.8f);
            // Breaks the car apart before the rigidbody turns dynamic, using its current pose.
            BreakApart();

            for (int i = 0; i < _carColliders.Length; i++)
                if (_carColliders[i] != null)
                    _carColliders[i].gameObject.layer = 9;

            // The body becomes an ordinary physics object, with gravity on and kinematic off. It
            // keeps 30% of its forward speed and gets at least 0.6 upward.
            _rb.isKinematic = false;
            _rb.useGravity = true;
            _rb.constraints = RigidbodyConstraints.None;
            _rb.drag = 0.4f;
            _rb.angularDrag = 0.4f;
            _rb.velocity = _rb.transform.forward * (_speed * 0.3f) + Vector3.up * Mathf.Max(0.6f, _vy);
            _rb.angularVelocity = new Vector3(UnityEngine.Random.Range(-1.6f, 1.6f), UnityEngine.Random.Range(-1.2f, 1.2f), UnityEngine.Random.Range(-1.6f, 1.6f));
            _rb.WakeUp();

            // A player-driven wreck notifies the manager and then ejects the driver.
            if (Driving)
            {
                CarManager mgr = CarManager.Instance;
                if (mgr != null) mgr.OnCarDied(this);
                EndDrive();
            }
        }

        void BreakApart()
        {
            // Wheels and panels fly out from the body's current position.
            Vector3 centre = _rb.position;
            Vector3 fwd = _rb.transform.forward;
            int pieces = 0;

            // Wheels fly off as proper wheels and bounce rather than sliding flat
            if (_wheels != null)
            for (int i = 0; i < _wheels.Count; i++)
            {
                WheelView w = _wheels[i];
                if (w == null || w.Pivot == null) continue;

                GameObject go = w.Pivot.gameObject;
                // Each wheel pivot, with its spinning mesh child, is detached and given a 12 kg
                // body and a sphere collider at 95% of the radius.
                go.transform.SetParent(null, true);

                Rigidbody r = go.AddComponent<Rigidbody>();
                r.mass = 12f;
                r.drag = 0.05f;
                r.angularDrag = 0.05f;
                r.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;

                SphereCollider sc = go.AddComponent<SphereCollider>();
                sc.radius = w.Radius * 0.95f;

                // Outward is flat from the centre, or the body's right when a wheel sits at the
                // centre.
                Vector3 outward = go.transform.position - centre;
                outward.y = 0f;
                if (outward.sqrMagnitude < 0.01f) outward = _rb.transform.right;
                outward.Normalize();

                // Outward 5 to 9, along the body -1.5 to 3, upward 3.5 to 6.5, spinning about the
                // axle.
                r.velocity = outward * UnityEngine.Random.Range(5f, 9f) + fwd * UnityEngine.Random.Range(-1.5f, 3f) + Vector3.up * UnityEngine.Random.Range(3.5f, 6.5f);
                r.angularVelocity = _rb.transform.right * UnityEngine.Random.Range(-14f, 14f) + UnityEngine.Random.insideUnitSphere * 4f;
                r.WakeUp();

                UnityEngine.Object.Destroy(go, DebrisLife);
                pieces++;
            }

            // The body is one mesh, not a set of parts, so cut it into its submeshes,
            // one flying panel each.
            Transform vis = _visualRoot;
            // The intact body mesh is split by submesh into panels.
            MeshFilter vmf = vis != null ? vis.GetComponent<MeshFilter>() : null;
            MeshRenderer vmr = vis != null ? vis.GetComponent<MeshRenderer>() : null;
            Mesh carMesh = vmf != null ? vmf.sharedMesh : null;

            if (carMesh != null && vmr != null)
            {
                Material[] slots = vmr.sharedMaterials;
                int subs = carMesh.subMeshCount;
                int[][] submesh = new int[subs][];
                for (int s = 0; s < subs; s++)
                {
                    int[] t = carMesh.GetTriangles(s);
                    // Submeshes with fewer than 24 indices (8 triangles) are skipped.
                    if (t != null && t.Length >= 24) submesh[s] = t;
                }

                List<Vector3> all = new List<Vector3>(carMesh.vertexCount);
                List<Vector3> aln = new List<Vector3>(carMesh.vertexCount);
                carMesh.GetVertices(all);
                carMesh.GetNormals(aln);
                // Normals are copied only when there is one per vertex; otherwise each panel
                // recalculates them.
                bool haveLit = aln.Count == all.Count;

                Quaternion vq = vis.rotation;
                Vector3 vs = vis.lossyScale;

                for (int s = 0; s < subs; s++)
                {
                    if (submesh[s] == null) continue;
                    // The material comes from the submesh's slot, else the first slot, else
                    // SpawnPanel's default.
                    Material mat = s < slots.Length ? slots[s] : (slots.Length > 0 ? slots[0] : null);
                    if (SpawnPanel(all, aln, haveLit, submesh[s], mat, vis, vq, vs, centre, fwd)) pieces++;
                }
            }
            // The intact model is hidden once the pieces exist.
            if (vis != null) vis.gameObject.SetActive(false);

            CarLog.Log("Wreck torn apart into " + pieces + " pieces");
        }

        static bool SpawnPanel(List<Vector3> verts, List<Vector3> norms, bool hasN, int[] tris, Material mat,
                               Transform vis, Quaternion rot, Vector3 scl, Vector3 center, Vector3 fwd)
        {
            // Without a material, a fresh Standard one is used.
            if (mat == null) mat = new Material(Shader.Find("Standard"));

            // Nothing can be assumed about how a panel's triangles sit inside the
            // shared buffer. Measure the used range, copy only that, and rebase.
            int first = int.MaxValue;
            int last = int.MinValue;
            for (int i = 0; i < tris.Length; i++)
            {
                if (tris[i] < first) first = tris[i];
                if (tris[i] > last) last = tris[i];
            }
            // Copies only the contiguous vertex range the triangles use; for example, indices 100
            // to 199 copy 100 vertices and rebase the indices to 0 to 99.
            int count = last - first + 1;
            // An empty or out-of-range index set produces no panel.
            if (first < 0 || last >= verts.Count || count <= 0) return false;

            Vector3[] v = new Vector3[count];
            verts.CopyTo(first, v, 0, count);

            int[] t = new int[tris.Length];
            for (int i = 0; i < tris.Length; i++) t[i] = tris[i] - first;

            Mesh pm = new Mesh();
            pm.name = "HZD_Panel";
            pm.SetVertices(v);
            pm.SetTriangles(t, 0);
            // Normals come from the same range, so they stay aligned with the copied vertices.
            if (hasN)
            {
                Vector3[] n = new Vector3[count];
                norms.CopyTo(first, n, 0, count);
                pm.SetNormals(n);
            }
            else pm.RecalculateNormals();
            pm.RecalculateBounds();

            // Pivot at its own centre, so the panel tumbles about itself
            Vector3 ctr = pm.bounds.center;
            // Vertices are recentred on the bounds centre, so the panel spins about its own
            // middle.
            Vector3[] nv = new Vector3[count];
            for (int i = 0; i < count; i++) nv[i] = v[i] - ctr;
            pm.SetVertices(nv);
            Vector3 ext = pm.bounds.size;
            pm.RecalculateBounds();

            GameObject go = new GameObject("HZD_Panel");
            go.transform.SetParent(null, false);
            // Panels came out of model space, so they have to be put back through
            // the chassis transform or they detonate at world origin.
            go.transform.position = vis.TransformPoint(ctr);
            go.transform.rotation = rot;
            go.transform.localScale = scl;

            MeshFilter mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = pm;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterials = new[] { mat };
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            mr.receiveShadows = true;

            BoxCollider bc = go.AddComponent<BoxCollider>();
            // The box collider is no thinner than 0.06 on any axis.
            bc.size = new Vector3(Mathf.Max(0.06f, ext.x), Mathf.Max(0.06f, ext.y), Mathf.Max(0.06f, ext.z));

            Rigidbody rb = go.AddComponent<Rigidbody>();
            // Mass is the bounds volume × 260, clamped to 2 to 30; a 1 × 0.5 × 0.2 panel weighs 26
            // kg.
            rb.mass = Mathf.Clamp(ext.x * ext.y * ext.z * 260f, 2f, 30f);
            rb.drag = 0.05f;
            rb.angularDrag = 0.05f;

            // Each panel flies out from the wreck's centre, kept mostly level.
            Vector3 outward = go.transform.position - center;
            // Mostly horizontal: the vertical offset is made positive and cut to 40%.
            outward.y = Mathf.Abs(outward.y) * 0.4f;
            if (outward.sqrMagnitude < 0.01f) outward = fwd;
            outward.Normalize();

            // Outward 4 to 9, plus 3 to 7 upward and a random tumble.
            rb.velocity = outward * UnityEngine.Random.Range(4f, 9f) + Vector3.up * UnityEngine.Random.Range(3f, 7f);
            rb.angularVelocity = UnityEngine.Random.insideUnitSphere * 10f;
            rb.WakeUp();

            UnityEngine.Object.Destroy(go, DebrisLife);
            return true;
        }

        // ---------------------------------------------------------------- types

        sealed class WheelView
        {
            /// <summary>
            /// Pivot yaws for steering; Spin, its child, rolls about local x.
            /// </summary>
            public Transform Pivot;
            public Transform Spin;
            public float Radius;
            /// <summary>
            /// Decides steering and the dust weighting; trailer wheels never have it set.
            /// </summary>
            public bool Front;
        }

        struct GroundInfo
        {
            /// <summary>
            /// A hit point and surface normal, except that SampleGroundPose stores the mean height
            /// and averaged normal here.
            /// </summary>
            public Vector3 Point;
            public Vector3 Normal;
        }

        enum InputKey
        {
            Forward,
            Back,
            Left,
            Right
        }

        struct SavedDriver
        {
            /// <summary>
            /// Null when no driver is seated; UnseatDriver tests this.
            /// </summary>
            public Transform Root;
            public Transform Parent;
            public Vector3 LocalPos;
            public Quaternion LocalRot;
            public Vector3 LocalScale;
            public Rigidbody[] Rbs;
            public Collider[] Colliders;
            public Renderer[] Renderers;
            /// <summary>
            /// Parallel to Rbs.
            /// </summary>
            public bool[] WasKinematic;
        }
    }
}
