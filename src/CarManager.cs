/*
 * Binds the game's camera possession controller and uses it to move the player from the unit they
 * control into the nearest car or mech, then forwards the start and end of driving to that
 * vehicle's rig. Update does the per-frame work: it advances model builds and rebinds the
 * controller. It also hides or restores the possession UI, retries a stalled drive start, and
 * handles the P, E and F keys during battle. _pendingDriver carries the previously controlled unit
 * from the E handler to the OnPossessEnter callback. OnPossessExit ends every active drive and
 * lowers the camera, and OnGUI draws a speed HUD or an enter prompt from the same nearest-vehicle
 * searches.
 */
using System.Reflection;
using ModdingForDummies;
using UnityEngine;
using Landfall.TABS;
using Landfall.TABS.GameState;

namespace HorizonCar
{
    /// <summary>
    /// 车辆全局管理器。
    /// 1) 用 TABS 原生的 CameraAbilityPossess 进入/退出车辆驾驶。
    /// 2) 把当前上车的车辆/高达/强袭/扎古的驾驶状态转发给各自的 Rig。
    /// 上车目标 = 距离当前操控单位最近的那一辆/那一台。
    /// </summary>
    public class CarManager : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake; the static FirstPersonView reads the bound controller through it, and
        /// a later instance would overwrite it.
        /// </summary>
        public static CarManager Instance { get; private set; }

        /// <summary>
        /// Horizontal reach for cars, in world units: NearestCar only accepts cars strictly closer
        /// than 3.9, and NormalizedDist divides by it so cars and mechs compare as fractions of
        /// their own radius.
        /// </summary>
        private const float EnterRadius = 3.9f;
        /// <summary>
        /// Largest vertical gap allowed between the car position and the player's main rig; a car
        /// 2.7 above or below is skipped.
        /// </summary>
        private const float EnterHeight = 2.6f;

        private CameraAbilityPossess _cap;
        private MouseLook _mouseLook;                               // 镜头 (驾驶时让镜头跟随车辆)
        private CameraAbilityPossessUI _possUi;                    // 认领/驾驶 UI
        /// <summary>
        /// Set only when TickPossessUi itself switched the UI off, so restoring never touches a UI
        /// the game hid on its own.
        /// </summary>
        private bool _hidPossUi;                                   // true = UI 被我们隐藏，驾驶时保持隐藏
        /// <summary>
        /// Reflection handle on MouseLook's private yaw field; both camera-yaw setters return early
        /// when it could not be resolved.
        /// </summary>
        private static readonly FieldInfo MouseCurrentY =
            typeof(MouseLook).GetField("m_currentY", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Counts down in unscaled time; at zero Update calls FindCap and resets it to 0.75
        /// seconds.
        /// </summary>
        private float _rebindTimer;
        /// <summary>
        /// The unit the player controlled before pressing E; it is handed to BeginDrive and cleared
        /// once a drive starts, and while it is set RetryDriveIfPending does nothing.
        /// </summary>
        private Unit _pendingDriver;

        private GameStateManager _gsm;                              // 仅在战斗进行中处理驾驶输入

        private GUIStyle _titleStyle, _hintStyle;
        private Font _font;                                         // 系统 CJK 字体，避免中文乱码
        private Texture2D _bg;

        /// <summary>
        /// Throttles car model building to one pump pass every 0.25 unscaled seconds.
        /// </summary>
        private float _pumpTimer;
        /// <summary>
        /// Makes the prebuilt-mesh diagnostic below run only on the first pump pass.
        /// </summary>
        private bool _pumpedOnce;

        /// <summary>
        /// False when no manager exists, no controller is bound, or the controller is in any camera
        /// mode other than first person.
        /// </summary>
        public static bool FirstPersonView =>
            Instance != null && Instance._cap != null && Instance._cap.cameraMode == CameraAbilityPossess.CameraMode.FirstPerson;

        /// <summary>
        /// Publishes the instance, then starts the car audio, horn clip and mech sound loads from
        /// the mod root, passing this component to each loader.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            CarAudioFactory.BeginLoad(Utilities.rootPath, this);
            CarAudioFactory.BeginLoadHorn(Utilities.rootPath, "dayun_horn.mp3", this);
            GundamSoundBank.BeginLoad(Utilities.rootPath, this);
        }

        /// <summary>
        /// Asks the OS for the first available font of the three at size 18; if that throws, _font
        /// stays null and EnsureStyles keeps the skin's default fonts.
        /// </summary>
        private void Start()
        {
            // 系统中文字体（OS 字体无需自定义 AssetBundle）
            try { _font = Font.CreateDynamicFontFromOSFont(new[] { "Microsoft YaHei", "SimHei", "Arial" }, 18); }
            catch { _font = null; }
        }

        /// <summary>
        /// Only a controller different from the bound one resets the cached MouseLook and UI and
        /// registers the enter and exit callbacks, so the call every 0.75 seconds does not register
        /// them twice on the same controller; when none is found, _cap is left unchanged.
        /// </summary>
        private CameraAbilityPossess FindCap()
        {
            var cap = FindObjectOfType<CameraAbilityPossess>();
            if (cap != null && cap != _cap)
            {
                _cap = cap;
                _mouseLook = cap.GetComponent<MouseLook>();
                // The cached UI belonged to the old controller; TickPossessUi looks it up again on
                // the new one.
                _possUi = null;   // 释放旧 UI 引用，下次重新查找
                _hidPossUi = false;
                cap.AddOnPossessEnterAction(OnPossessEnter);
                cap.AddOnPossessExitAction(OnPossessExit);
                CarLog.Log("Bound possession controller");
            }
            return cap;
        }

        /// <summary>
        /// Handles only mech rigs, not cars. Example: while a Gundam is driven and the UI is
        /// active, the UI is hidden and _hidPossUi set; after exit the flag is cleared, the UI is
        /// reactivated and its animation plays in or out to match UIActive.
        /// </summary>
        private void TickPossessUi()
        {
            if (_possUi == null)
            {
                _possUi = _cap.GetComponent<CameraAbilityPossessUI>();
                if (_possUi == null) return;
            }
            // Without a UI object there is nothing to toggle.
            if (_possUi.UI == null) return;

            // 判断当前是否在驾驶高达/强袭/扎古
            var gundamRig = _cap.currentUnit != null ? GundamRig.Of(_cap.currentUnit) : null;
            var strikeRig = _cap.currentUnit != null ? StrikeFreedomRig.Of(_cap.currentUnit) : null;
            var zakuRig = _cap.currentUnit != null ? ZakuRig.Of(_cap.currentUnit) : null;
            var zakuRigIII = _cap.currentUnit != null ? ZakuIIIRig.Of(_cap.currentUnit) : null;
            bool isDriving = (gundamRig != null && gundamRig.Driving) ||
                             (strikeRig != null && strikeRig.Driving) ||
                             (zakuRig != null && zakuRig.Driving) ||
                             (zakuRigIII != null && zakuRigIII.Driving);

            // The UI is hidden only if it is active; if it was already off, the flag stays false
            // and nothing is restored later.
            if (isDriving)
            {
                // 进入驾驶：隐藏 UI，并标记必须保持隐藏
                if (_possUi.UI.activeSelf)
                {
                    _possUi.UI.SetActive(false);
                    _hidPossUi = true;
                }
                return;
            }

            // 退出驾驶：若 UI 曾被我们隐藏，恢复它
            if (!_hidPossUi) return;
            // Cleared before the checks below, so a restore is attempted at most once per hide.
            _hidPossUi = false;
            if (_possUi.UI.activeSelf) return; // 游戏自己重新打开了，不干预
            _possUi.UI.SetActive(true);
            // Replays the UI's animation so its shown or hidden look follows UIActive after the
            // forced SetActive.
            var anim = _possUi.UI.GetComponent<CodeAnimation>();
            if (anim != null)
            {
                if (_possUi.UIActive) anim.PlayIn();
                else anim.PlayOut();
            }
        }

        /// <summary>
        /// Unscaled time of the last drive start; -999 lets SyncCameraYaw's 0.6-second guard pass
        /// from the beginning.
        /// </summary>
        private float _driveStartedAt = -999f;        // 上车的瞬间时间戳

        /// <summary>
        /// Registered as the controller's enter callback. It tries the rig kinds in a fixed order
        /// (car, Gundam, Strike Freedom, Zaku, Zaku III) and calls BeginDrive with the pending
        /// driver on the first rig found.
        /// </summary>
        private void OnPossessEnter()
        {
            if (_cap == null || _cap.currentUnit == null) return;
            var unit = _cap.currentUnit;
            bool driving = false;

            var rig = CarRig.Of(unit);
            if (rig != null)
            {
                rig.BeginDrive(_pendingDriver);
                driving = rig.Driving;
            }
            else
            {
                var gundamRig = GundamRig.Of(unit);
                if (gundamRig != null)
                {
                    gundamRig.BeginDrive(_pendingDriver);
                    driving = gundamRig.Driving;
                }
                else
                {
                    var strikeRig = StrikeFreedomRig.Of(unit);
                    if (strikeRig != null)
                    {
                        strikeRig.BeginDrive(_pendingDriver);
                        driving = strikeRig.Driving;
                    }
                    else
                    {
                        var zakuRig = ZakuRig.Of(unit);
                        if (zakuRig != null)
                        {
                            zakuRig.BeginDrive(_pendingDriver);
                            driving = zakuRig.Driving;
                        }
                        else
                        {
                            var zakuRigIII = ZakuIIIRig.Of(unit);
                            if (zakuRigIII != null)
                            {
                                zakuRigIII.BeginDrive(_pendingDriver);
                                driving = zakuRigIII.Driving;
                            }
                        }
                    }
                }
            }
            // If no rig matched, or BeginDrive left the rig not driving, the pending driver and
            // start time are left as they were.
            if (!driving) return;

            _pendingDriver = null;
            _driveStartedAt = Time.unscaledTime;
        }

        /// <summary>
        /// Registered as the controller's exit callback. It ends the drive on every rig of every
        /// kind whose Driving flag is set, not only the one just left. camAt holds the position of
        /// the last such rig in loop order.
        /// </summary>
        private void OnPossessExit()
        {
            // 记下驾驶中载具的位置 → 作为下车后镜头高度的基准。
            bool any = false;
            Vector3 camAt = Vector3.zero;

            for (int i = 0; i < CarRig.All.Count; i++)
            {
                var c = CarRig.All[i];
                if (c != null && c.Driving)
                {
                    any = true;
                    camAt = c.CarPosition;
                    c.EndDrive();
                }
            }
            for (int i = 0; i < GundamRig.All.Count; i++)
            {
                var g = GundamRig.All[i];
                if (g != null && g.Driving)
                {
                    any = true;
                    camAt = g.GundamPosition;
                    g.EndDrive();
                }
            }
            for (int i = 0; i < StrikeFreedomRig.All.Count; i++)
            {
                var s = StrikeFreedomRig.All[i];
                if (s != null && s.Driving)
                {
                    any = true;
                    camAt = s.StrikeFreedomPosition;
                    s.EndDrive();
                }
            }
            for (int i = 0; i < ZakuRig.All.Count; i++)
            {
                var z = ZakuRig.All[i];
                if (z != null && z.Driving)
                {
                    any = true;
                    camAt = z.ZakuPosition;
                    z.EndDrive();
                }
            }
            for (int i = 0; i < ZakuIIIRig.All.Count; i++)
            {
                var z = ZakuIIIRig.All[i];
                if (z != null && z.Driving)
                {
                    any = true;
                    camAt = z.ZakuPosition;
                    z.EndDrive();
                }
            }

            // The camera is adjusted only when some vehicle was actually being driven.
            if (any) StartCoroutine(CameraExitSettle(camAt));
        }

        /// <summary>
        /// Waits until the end of the frame, then lowers the camera to 3.2 above the vehicle.
        /// Example: vehicle at y 10 gives a target of 13.2, so a camera at 20 drops to 13.2, while
        /// a camera at 13.5 is left alone because it is only 0.3 above the target.
        /// </summary>
        private System.Collections.IEnumerator CameraExitSettle(Vector3 at)
        {
            yield return new WaitForEndOfFrame();
            // A unit possessed in the meantime owns the camera now, so its position is not
            // touched.
            if (_cap == null || _cap.currentUnit != null) yield break;   // 已切到别的单位

            var camTrans = _cap.transform;
            var p = camTrans.position;
            float targetY = at.y + 3.2f;
            if (p.y - targetY < 0.5f) yield break;                       // 已够低，不动
            camTrans.position = new Vector3(p.x, targetY, p.z);
            CarLog.Log("[Gundam] dismount cam lowered " + p.y.ToString("F1") + " -> " + targetY.ToString("F1"));
        }

        /// <summary>
        /// Model pumping and rebinding run first; everything after needs a bound controller.
        /// </summary>
        private void Update()
        {
            // 每 0.25 秒推进车辆模型构建；高达/强袭/扎古每帧推进
            _pumpTimer -= Time.unscaledDeltaTime;
            if (_pumpTimer <= 0f)
            {
                _pumpTimer = 0.25f;
                foreach (var p in CarContent.Profiles)
                {
                    // Finished or failed profiles are skipped, so each car stops being pumped once
                    // its build ends.
                    if (CarModelFactory.IsReady(p) || CarModelFactory.HasFailed(p)) continue;
                    CarModelFactory.PumpBuild(p);
                }

                // 一次性诊断：打印每款车 mesh 的真实尺寸/子网格数（看模型是否烤进去了）
                if (!_pumpedOnce)
                {
                    foreach (var p in CarContent.Profiles)
                    {
                        // A profile whose build is not ready yet returns null and is not logged;
                        // _pumpedOnce is set anyway, so the diagnostic does not repeat.
                        var bld = CarModelFactory.Get(p);
                        if (bld != null)
                            CarLog.Log("Prebuilt car mesh [" + p.Key + "]: bounds=" + bld.Mesh.bounds.size +
                                       " submeshes=" + bld.Materials.Length);
                    }
                    _pumpedOnce = true;
                }
            }
            // Mech model builds are pumped every frame without the 0.25-second throttle.
            GundamModelFactory.PumpBuild();
            StrikeFreedomModelFactory.PumpBuild();
            ZakuModelFactory.PumpBuild();
            ZakuIIIModelFactory.PumpBuild();

            // 重绑 CameraAbilityPossess（场景切换 / Swap world 后会换一个）
            _rebindTimer -= Time.unscaledDeltaTime;
            // Rebinds at once when nothing is bound, otherwise every 0.75 seconds, to pick up a
            // controller replaced by a scene change.
            if (_cap == null || _rebindTimer <= 0f)
            {
                _rebindTimer = 0.75f;
                FindCap();
            }
            if (_cap == null) return;

            TickPossessUi();
            // Runs every frame before key handling, including outside battle.
            RetryDriveIfPending();

            // P：开/关所有高达/强袭/扎古的灯
            if (Input.GetKeyDown(KeyCode.P) &&
                (GundamRig.All.Count > 0 || StrikeFreedomRig.All.Count > 0 || ZakuRig.All.Count > 0 || ZakuIIIRig.All.Count > 0))
            {
                // The new state is the inverse of the first rig found in the order Gundam, Strike
                // Freedom, Zaku, Zaku III, and it is applied to all of them. Example: if the first
                // Gundam is lit and the others are dark, every light goes off.
                bool on = GundamRig.All.Count > 0
                    ? !GundamRig.All[0].LightsOn
                    : StrikeFreedomRig.All.Count > 0
                        ? !StrikeFreedomRig.All[0].LightsOn
                        : ZakuRig.All.Count > 0
                            ? !ZakuRig.All[0].LightsOn
                            : !ZakuIIIRig.All[0].LightsOn;
                for (int i = 0; i < GundamRig.All.Count; i++)
                    GundamRig.All[i].SetLights(on);
                for (int i = 0; i < StrikeFreedomRig.All.Count; i++)
                    StrikeFreedomRig.All[i].SetLights(on);
                for (int i = 0; i < ZakuRig.All.Count; i++)
                    ZakuRig.All[i].SetLights(on);
                for (int i = 0; i < ZakuIIIRig.All.Count; i++)
                    ZakuIIIRig.All[i].SetLights(on);
            }

            // E / F：上 / 下车 —— 只在战斗进行中处理，避免菜单按 E 误触
            if (_gsm == null) _gsm = ServiceLocator.GetService<GameStateManager>();
            // Only the E/F handling is restricted to BattleState; the P toggle above also works in
            // menus.
            if (_gsm == null || _gsm.GameState != GameState.BattleState) return;
            bool eDown = Input.GetKeyDown(KeyCode.E);
            bool fDown = Input.GetKeyDown(KeyCode.F);
            if (!eDown && !fDown) return;

            // Exit keys differ by kind: F leaves a car and E leaves a mech. Either way the method
            // returns, so a key pressed inside a vehicle never starts a new entry.
            var unit = _cap.currentUnit;
            if (unit == null) return;

            var rig = CarRig.Of(unit);
            var gundamRig = GundamRig.Of(unit);
            var strikeRig = StrikeFreedomRig.Of(unit);
            var zakuRig = ZakuRig.Of(unit);
            var zakuRigIII = ZakuIIIRig.Of(unit);
            if (rig != null)
            {
                // GetKeyDown returns the same value as fDown within this frame.
                if (Input.GetKeyDown(KeyCode.F)) _cap.ExitUnit();     // 下车
                return;
            }
            if (gundamRig != null || strikeRig != null || zakuRig != null || zakuRigIII != null)
            {
                if (Input.GetKeyDown(KeyCode.E)) _cap.ExitUnit();     // 下车
                return;
            }

            // E → 上车（离哪个最近）
            if (!eDown) return;
            // Each search already applies its own radius and height limits, so null means none of
            // that kind is in reach.
            var carRig = NearestCar(unit);
            var gundam = NearestGundam(unit);
            var strike = NearestStrikeFreedom(unit);
            var zaku = NearestZaku(unit);
            var zakuIII = NearestZakuIII(unit);
            Unit target = null;
            // Candidates compete on normalized distance. The car uses < while the mechs use <=, so
            // on a tie the later kind wins. Example: a car at 1.95 of 3.9 and a Gundam at half its
            // radius both score 0.5, and the Gundam is chosen.
            float best = float.MaxValue;
            if (carRig != null)
            {
                float d = NormalizedDist(carRig.CarPosition, unit, EnterRadius);
                if (d < best) { best = d; target = carRig.Unit; }
            }
            if (gundam != null)
            {
                float d = NormalizedDist(gundam.GundamPosition, unit, GundamProfile.EnterRadius);
                if (d <= best) { best = d; target = gundam.Unit; }
            }
            if (strike != null)
            {
                float d = NormalizedDist(strike.StrikeFreedomPosition, unit, StrikeFreedomProfile.EnterRadius);
                if (d <= best) { best = d; target = strike.Unit; }
            }
            if (zaku != null)
            {
                float d = NormalizedDist(zaku.ZakuPosition, unit, ZakuProfile.EnterRadius);
                if (d <= best) { best = d; target = zaku.Unit; }
            }
            if (zakuIII != null)
            {
                float d = NormalizedDist(zakuIII.ZakuPosition, unit, ZakuIIIProfile.EnterRadius);
                if (d <= best) { best = d; target = zakuIII.Unit; }
            }
            if (target != null)
            {
                // Recorded before the switch so that OnPossessEnter can pass the old unit to the
                // new rig's BeginDrive.
                _pendingDriver = unit;
                _cap.ExitUnit();
                _cap.EnterUnit(target);
            }
        }

        /// <summary>
        /// Horizontal distance, with the vehicle's height replaced by the driver's, divided by the
        /// kind's radius. Example: a vehicle 3 east and 2 up with radius 6 gives 3 / 6 = 0.5. It
        /// returns 1 when the driver has no main rig.
        /// </summary>
        private static float NormalizedDist(Vector3 cp, Unit driver, float radius)
        {
            if (driver == null || driver.data == null || driver.data.mainRig == null) return 1f;
            var op = driver.data.mainRig.position;
            var flatC = new Vector3(cp.x, op.y, cp.z);
            return Vector3.Distance(flatC, new Vector3(op.x, op.y, op.z)) / radius;
        }

        /// <summary>当前操控单位附近最近的、活着的那辆车。</summary>
        private CarRig NearestCar(Unit driver)
        {
            // bestDist starts at the enter radius, so only cars strictly inside it qualify. Null,
            // unconverted, data-less or dead cars are skipped. Example: a car 3.0 away
            // horizontally and 1.0 higher is picked, while one exactly 3.9 away is not.
            if (driver == null || driver.data == null || driver.data.mainRig == null) return null;
            var op = driver.data.mainRig.position;
            CarRig best = null;
            float bestDist = EnterRadius;
            for (int i = 0; i < CarRig.All.Count; i++)
            {
                var c = CarRig.All[i];
                if (c == null || !c.Converted || c.Data == null || c.Data.Dead) continue;
                var cp = c.CarPosition;
                if (Mathf.Abs(cp.y - op.y) > EnterHeight) continue;
                float dist = Vector3.Distance(new Vector3(cp.x, op.y, cp.z), new Vector3(op.x, op.y, op.z));
                if (dist < bestDist) { bestDist = dist; best = c; }
            }
            return best;
        }

        /// <summary>车辆死亡时调用：若玩家正驾驶它，立即下车。</summary>
        public void OnCarDied(CarRig rig)
        {
            // Exits only if the dead car is the unit currently controlled; rig is dereferenced, so
            // it must not be null.
            if (_cap == null) return;
            if (_cap.currentUnit != rig.Unit) return;
            _cap.ExitUnit();
        }

        /// <summary>当前被操控的单位，没有时为 null。</summary>
        public Unit CurrentPossessedUnit => _cap != null ? _cap.currentUnit : null;

        /// <summary>强行进入并操控指定单位；已在操控它时直接返回 true。</summary>
        /// <returns>已进入 → true。</returns>
        public bool ForceEnterMech(Unit mech)
        {
            // Clears the pending driver, so OnPossessEnter passes null to BeginDrive and
            // RetryDriveIfPending may also start the drive later.
            if (mech == null) return false;
            if (_cap == null) FindCap();
            if (_cap == null) return false;
            _pendingDriver = null;
            // Leaves any other unit first; if the mech is already controlled, it reports success
            // without re-entering.
            if (_cap.currentUnit != null && _cap.currentUnit != mech) _cap.ExitUnit();
            if (_cap.currentUnit == mech) return true;
            _cap.EnterUnit(mech);
            // Success is judged only by whether the controller now reports the mech as its current
            // unit.
            return _cap.currentUnit == mech;
        }

        /// <summary>对称于 ForceEnterMech()：若当前正操控某个单位，无条件退出。</summary>
        public void ForceExitUnit()
        {
            // Does nothing when no controller is bound or nothing is possessed.
            if (_cap != null && _cap.currentUnit != null) _cap.ExitUnit();
        }

        /// <summary>当前操控的载具已构建完成但尚未进入驾驶时，补一次 BeginDrive。</summary>
        private void RetryDriveIfPending()
        {
            // Skipped while a pending driver waits for its hand-off. Mech kinds are checked before
            // the car here, the reverse of OnPossessEnter's order, and only the first rig found is
            // considered.
            if (_pendingDriver != null) return;

            var unit = _cap.currentUnit;
            if (unit == null) return;

            var gundam = GundamRig.Of(unit);
            if (gundam != null)
            {
                // Starts the drive only for a converted, living rig that is not already driving,
                // passing no driver.
                if (gundam.Converted && !gundam.Driving && gundam.Data != null && !gundam.Data.Dead)
                    gundam.BeginDrive(null);
                return;
            }
            var strike = StrikeFreedomRig.Of(unit);
            if (strike != null)
            {
                if (strike.Converted && !strike.Driving && strike.Data != null && !strike.Data.Dead)
                    strike.BeginDrive(null);
                return;
            }
            var zaku = ZakuRig.Of(unit);
            if (zaku != null)
            {
                if (zaku.Converted && !zaku.Driving && zaku.Data != null && !zaku.Data.Dead)
                    zaku.BeginDrive(null);
                return;
            }
            var zakuIII = ZakuIIIRig.Of(unit);
            if (zakuIII != null)
            {
                if (zakuIII.Converted && !zakuIII.Driving && zakuIII.Data != null && !zakuIII.Data.Dead)
                    zakuIII.BeginDrive(null);
                return;
            }
            var car = CarRig.Of(unit);
            if (car != null)
            {
                // The car is considered only when the unit has none of the four mech rigs.
                if (car.Converted && !car.Driving && car.Data != null && !car.Data.Dead)
                    car.BeginDrive(null);
            }
        }

        /// <summary>当前操控单位附近最近的、活着的那台高达。</summary>
        private GundamRig NearestGundam(Unit driver)
        {
            // Same search as NearestCar, using the Gundam profile's radius and height limits.
            if (driver == null || driver.data == null || driver.data.mainRig == null) return null;
            var op = driver.data.mainRig.position;
            GundamRig best = null;
            float bestDist = GundamProfile.EnterRadius;
            for (int i = 0; i < GundamRig.All.Count; i++)
            {
                var g = GundamRig.All[i];
                if (g == null || !g.Converted || g.Data == null || g.Data.Dead) continue;
                var gp = g.GundamPosition;
                if (Mathf.Abs(gp.y - op.y) > GundamProfile.EnterHeight) continue;
                float dist = Vector3.Distance(new Vector3(gp.x, op.y, gp.z), new Vector3(op.x, op.y, op.z));
                if (dist < bestDist) { bestDist = dist; best = g; }
            }
            return best;
        }

        /// <summary>高达死亡时调用：若玩家正驾驶它，立即下车。</summary>
        public void OnGundamDied(GundamRig rig)
        {
            // Exits only when the dead Gundam is the unit currently possessed.
            if (_cap == null) return;
            if (_cap.currentUnit != rig.Unit) return;
            _cap.ExitUnit();
        }

        /// <summary>当前操控单位附近最近的、活着的那台强袭。</summary>
        private StrikeFreedomRig NearestStrikeFreedom(Unit driver)
        {
            // Same search as NearestCar, using the Strike Freedom profile's limits.
            if (driver == null || driver.data == null || driver.data.mainRig == null) return null;
            var op = driver.data.mainRig.position;
            StrikeFreedomRig best = null;
            float bestDist = StrikeFreedomProfile.EnterRadius;
            for (int i = 0; i < StrikeFreedomRig.All.Count; i++)
            {
                var s = StrikeFreedomRig.All[i];
                if (s == null || !s.Converted || s.Data == null || s.Data.Dead) continue;
                var sp = s.StrikeFreedomPosition;
                if (Mathf.Abs(sp.y - op.y) > StrikeFreedomProfile.EnterHeight) continue;
                float dist = Vector3.Distance(new Vector3(sp.x, op.y, sp.z), new Vector3(op.x, op.y, op.z));
                if (dist < bestDist) { bestDist = dist; best = s; }
            }
            return best;
        }

        /// <summary>强袭死亡时调用：若玩家正驾驶它，立即下车。</summary>
        public void OnStrikeFreedomDied(StrikeFreedomRig rig)
        {
            // Exits only when the dead Strike Freedom is the unit currently possessed.
            if (_cap == null) return;
            if (_cap.currentUnit != rig.Unit) return;
            _cap.ExitUnit();
        }

        /// <summary>当前操控单位附近最近的、活着的那台扎古。</summary>
        private ZakuRig NearestZaku(Unit driver)
        {
            // Same search as NearestCar, using the Zaku profile's limits.
            if (driver == null || driver.data == null || driver.data.mainRig == null) return null;
            var op = driver.data.mainRig.position;
            ZakuRig best = null;
            float bestDist = ZakuProfile.EnterRadius;
            for (int i = 0; i < ZakuRig.All.Count; i++)
            {
                var z = ZakuRig.All[i];
                if (z == null || !z.Converted || z.Data == null || z.Data.Dead) continue;
                var zp = z.ZakuPosition;
                if (Mathf.Abs(zp.y - op.y) > ZakuProfile.EnterHeight) continue;
                float dist = Vector3.Distance(new Vector3(zp.x, op.y, zp.z), new Vector3(op.x, op.y, op.z));
                if (dist < bestDist) { bestDist = dist; best = z; }
            }
            return best;
        }

        /// <summary>扎古死亡时调用：若玩家正驾驶它，立即下车。</summary>
        public void OnZakuDied(ZakuRig rig)
        {
            // Exits only when the dead Zaku is the unit currently possessed.
            if (_cap == null) return;
            if (_cap.currentUnit != rig.Unit) return;
            _cap.ExitUnit();
        }

        /// <summary>扎古III死亡时调用：若玩家正驾驶它，立即下车。</summary>
        public void OnZakuDied(ZakuIIIRig rig)
        {
            // Overload of OnZakuDied for Zaku III rigs, with the same possession check.
            if (_cap == null) return;
            if (_cap.currentUnit != rig.Unit) return;
            _cap.ExitUnit();
        }

        /// <summary>当前操控单位附近最近的、活着的那台扎古III。</summary>
        private ZakuIIIRig NearestZakuIII(Unit driver)
        {
            // Same search as NearestCar, using the Zaku III profile's limits.
            if (driver == null || driver.data == null || driver.data.mainRig == null) return null;
            var op = driver.data.mainRig.position;
            ZakuIIIRig best = null;
            float bestDist = ZakuIIIProfile.EnterRadius;
            for (int i = 0; i < ZakuIIIRig.All.Count; i++)
            {
                var z = ZakuIIIRig.All[i];
                if (z == null || !z.Converted || z.Data == null || z.Data.Dead) continue;
                var zp = z.ZakuPosition;
                if (Mathf.Abs(zp.y - op.y) > ZakuIIIProfile.EnterHeight) continue;
                float dist = Vector3.Distance(new Vector3(zp.x, op.y, zp.z), new Vector3(op.x, op.y, op.z));
                if (dist < bestDist) { bestDist = dist; best = z; }
            }
            return best;
        }

        /// <summary>把车辆朝向拷给跟随镜头。</summary>
        public void SyncCameraYaw(float carYaw)
        {
            // Writes the yaw into MouseLook's private field by reflection. Example: with a drive
            // started at 10.0 seconds, calls at 10.5 are ignored and calls from 10.6 on are
            // applied.
            if (_cap == null || _mouseLook == null || MouseCurrentY == null) return;
            // 上车后 0.6 秒内不同步，避免刚上车时镜头跳变。
            if (Time.unscaledTime - _driveStartedAt < 0.6f) return;
            MouseCurrentY.SetValue(_mouseLook, carYaw);
        }

        /// <summary>立即把镜头朝向设为指定值。</summary>
        public void ForceCameraYaw(float yaw)
        {
            // Unlike SyncCameraYaw, this applies the yaw at once with no post-entry delay.
            if (_cap == null || _mouseLook == null || MouseCurrentY == null) return;
            MouseCurrentY.SetValue(_mouseLook, yaw);
        }

        /// <summary>
        /// Built on the first OnGUI call, since GUI.skin is only usable inside OnGUI. The
        /// background is one black pixel at 55% alpha that DrawTexture stretches over each box.
        /// </summary>
        private void EnsureStyles()
        {
            if (_titleStyle != null) return;
            var f = _font;
            _bg = new Texture2D(1, 1);
            _bg.SetPixel(0, 0, new Color(0f, 0f, 0f, 0.55f));
            _bg.Apply();
            _titleStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 22, fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter,
                normal = { textColor = new Color(1f, 0.55f, 0.15f) },
            };
            _hintStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 16, alignment = TextAnchor.MiddleCenter,
                normal = { textColor = Color.white },
            };
            // The OS font is applied only when Start managed to create one.
            if (f != null) { _titleStyle.font = f; _hintStyle.font = f; }
        }

        /// <summary>
        /// Relies on the GameStateManager cached by Update, so nothing is drawn until Update has
        /// found it.
        /// </summary>
        private void OnGUI()
        {
            if (_cap == null) return;
            if (_gsm == null || _gsm.GameState != GameState.BattleState) return;
            EnsureStyles();

            // 当前驾驶中：底部速度/按键提示
            var unit = _cap.currentUnit;
            if (unit == null) return;

            var rig = CarRig.Of(unit);
            if (rig != null && rig.Driving)
            {
                float w = 480f, h = 76f;
                var box = new Rect((Screen.width - w) / 2f, Screen.height - h - 26f, w, h);
                GUI.DrawTexture(box, _bg);

                // Combines forward speed and slide as vector components and converts per-second
                // units to km/h. Example: 10 and 3 give sqrt(109) ≈ 10.44, times 3.6 ≈ 37.6, shown
                // as 38.
                int kmh = Mathf.RoundToInt(Mathf.Sqrt(rig.CurrentSpeed * rig.CurrentSpeed + rig.SlideAmount * rig.SlideAmount) * 3.6f);
                string carName = rig.Profile != null ? rig.Profile.HudName : "汽车";
                // The drift tag appears once the slide exceeds 2.5.
                string slide = rig.SlideAmount > 2.5f ? "    漂移!" : "";
                // The E horn hint is shown only when the profile names a horn file.
                string keys = rig.Profile != null && rig.Profile.HornFile != null
                    ? "W/S 前进后退    A/D 转向    空格 手刹漂移    E 喇叭    F 下车"
                    : "W/S 前进后退    A/D 转向    空格 手刹漂移    F 下车";

                GUI.Label(new Rect(box.x, box.y + 6f, w, 30f), carName + "    " + kmh + " km/h" + slide, _titleStyle);
                GUI.Label(new Rect(box.x, box.y + 40f, w, 28f), keys, _hintStyle);
                return;
            }

            // 驾驶高达 / 强袭 / 扎古 时不上车
            var gundamRig = GundamRig.Of(unit);
            var strikeRig = StrikeFreedomRig.Of(unit);
            var zakuRig = ZakuRig.Of(unit);
            var zakuRigIII = ZakuIIIRig.Of(unit);
            // No enter prompt is drawn while a mech is being driven.
            if (gundamRig != null && gundamRig.Driving) return;
            if (strikeRig != null && strikeRig.Driving) return;
            if (zakuRig != null && zakuRig.Driving) return;
            if (zakuRigIII != null && zakuRigIII.Driving) return;

            // 附近可上车的载具
            var carTarget = NearestCar(unit);
            var gundamTarget = NearestGundam(unit);
            var strikeTarget = NearestStrikeFreedom(unit);
            var zakuTarget = NearestZaku(unit);
            var zakuTargetIII = NearestZakuIII(unit);

            // The same searches as the E handler decide whether any enter prompt is drawn.
            if (gundamTarget != null || strikeTarget != null || zakuTarget != null || zakuTargetIII != null || carTarget != null)
            {
                float w = 260f, h = 40f;
                var box = new Rect((Screen.width - w) / 2f, Screen.height * 0.62f, w, h);
                GUI.DrawTexture(box, _bg);
                // The mech prompt wins whenever any mech is in reach, even if E would pick a
                // nearer car.
                GUI.Label(box,
                    gundamTarget != null || strikeTarget != null || zakuTarget != null || zakuTargetIII != null
                        ? "按 E 驾驶高达（P 开关灯）"
                        : "按 E 上车驾驶",
                    _hintStyle);
            }
        }
    }
}
