/*
 * Bundles what one drivable vehicle needs into a plain data object: asset and material names for
 * its model, paint, and the numbers CarRig reads for driving, grip, ramming, mass, honking and
 * trailer placement. Each static factory starts from a fresh instance, where the field
 * initialisers supply defaults, and overrides only what differs. Any field a factory leaves alone
 * keeps its initialiser value; for example, only one preset sets YawInertia, so the others turn
 * without heading inertia. CarHitRelay is the small component CarRig puts on each of its collider
 * boxes to pass collisions back to the rig.
 */
using UnityEngine;

namespace HorizonCar
{
    /// <summary>车型规格。</summary>
    public sealed class CarProfile
    {
        /// <summary>
        /// Short identifier; CarRig only prints it in its log lines.
        /// </summary>
        public string Key;
        public string UnitName;                        // XML unit name
        public string HudName;                         // 显示名
        public string ObjFile, MtlFile;

        /// <summary>
        /// Starts as an empty array rather than null, so code walking it needs no null check;
        /// presets that repaint more materials replace it.
        /// </summary>
        public string[] BodyAlso = new string[0];          // 额外刷车漆的材质名

        // Unit / 载具参数
        public int UnitId;
        public int Cost;                               // 售价
        public float Health;
        public float Scale;

        // 网格
        public string WheelPrefix, TyrePrefix;
        public string RimMatName, TyreMatName, BodyMatName;
        public bool CombinedWheel;

        // 车漆色 / 金属度 / 光滑度
        public Color BodyColor = new Color(0.93f, 0.93f, 0.93f);
        public float BodyMetallic = 0.15f, BodySmoothness = 0.72f;

        public bool MissingKd;
        /// <summary>
        /// Rate, in degrees per second per second, at which CarRig lets the heading's turn rate
        /// catch up with the wanted rate. At or below 0.1 the turn rate follows instantly. With
        /// 105, reaching a 40°/s turn from straight takes about 0.38 s.
        /// </summary>
        public float YawInertia;
        /// <summary>
        /// Height of the body origin above the mean ground-probe height on level ground. CarRig
        /// scales it by the tilted pose's up.y on slopes and lowers the visual model by the same
        /// amount; 0.62 at a 20° pitch gives about 0.58.
        /// </summary>
        public float RideHeight = 0.62f;
        /// <summary>
        /// Multiplies the visual body sway that CarRig derives from the yaw lag. It has an effect
        /// only when YawInertia exceeds 0.1 and no trailer is attached, and the default 0 disables
        /// it.
        /// </summary>
        public float SwayScale;
        /// <summary>
        /// Speeds are in units per second. MaxForwardSpeed is also the cap on total horizontal
        /// speed outside a hit launch, and the speed at which the steering lock reaches
        /// SteerAngleHigh.
        /// </summary>
        public float MaxForwardSpeed = 42f, MaxReverseSpeed = 6.5f;
        /// <summary>
        /// Accel and ReverseAccel are scaled by the throttle build-up. BrakeDecel applies when the
        /// input opposes motion, and times 1.4 when nothing is driving. CoastDecel applies when a
        /// driver or the AI releases the throttle.
        /// </summary>
        public float Accel = 10.5f, ReverseAccel = 6.5f, BrakeDecel = 22f, CoastDecel = 2.1f;
        /// <summary>
        /// Divisor in the bicycle-model turn rate: at 20 units/s and 5° of wheel angle, 2.65 gives
        /// about 38°/s, while 7.4 gives about 14°/s.
        /// </summary>
        public float WheelBase = 2.65f;
        /// <summary>
        /// Steering lock is interpolated from SteerAngleLow at rest to SteerAngleHigh at
        /// MaxForwardSpeed. SteerWindSpeed is how far the steering input moves toward the pressed
        /// value per second, so 3.4 reaches full lock from centre in about 0.3 s.
        /// </summary>
        public float SteerAngleLow = 32f, SteerAngleHigh = 5.5f, SteerWindSpeed = 3.4f;
        /// <summary>
        /// Turn rate in degrees per second used when crawling below about 2.65 units/s. There a
        /// steer pivots the body instead of following the bicycle model.
        /// </summary>
        public float PivotYawRate = 60f;
        /// <summary>
        /// ThrUpForward and ThrUpReverse set how fast the 0-to-1 throttle build rises per second,
        /// and ThrDown how fast it decays on release. PullTaper is the share of acceleration lost
        /// at the speed ceiling: 0.45 leaves 55% of Accel there and about 78% at half the ceiling.
        /// </summary>
        public float ThrUpForward = 1.8f, ThrUpReverse = 1.4f, ThrDown = 3.5f, PullTaper = 0.45f;

        // ── 撞击反应 ──
        public float RamDamageScale = 1f, LaunchScale = 1f;
        /// <summary>
        /// Speed below which CarRig ignores a ram on a unit. It is floored at 0.5, and damage grows
        /// with how far the impact exceeds it. RamDamageScale and LaunchScale above are floored at
        /// 0.1.
        /// </summary>
        public float RamMinSpeed = 5f;
        // ── AI 跟车 ──
        public float AiSpeedScale = 1.6f;
        // ── 质量 kg ──
        public float Mass = 900f;
        // ── 喇叭 ──
        public string HornFile;
        public float HornVolume = 0.85f;
        // ── 拖车 ──
        public CarProfile TrailerProfile;
        /// <summary>
        /// Hitch and trailer-axle positions along z in the cab model's own units. CarRig measures
        /// both from the cab model's centre and multiplies them by its model scale; the distance
        /// between them becomes the trailer's towing length.
        /// </summary>
        public float HitchZ;                           // 挂接点 z
        public float TrailerAxleZ;                     // 挂车车轴 z
        public float FrontAxleZ;
        public bool Electric, Offroad;                 // 电车/越野

        // 轮胎抓地 / 漂移
        public float TireGrip = 12f, DriftGrip = 2.4f, DriftYaw = 92f, HandbrakeDecel = 13f;

        /// <summary>
        /// Lowers Accel from the default 10.5 to 8; every driving value it does not set keeps the
        /// field initialisers.
        /// </summary>
        public static CarProfile McLaren()
        {
            var p = new CarProfile();
            p.Key = "mclaren"; p.UnitName = "迈凯伦600LT"; p.HudName = "迈凯伦 600LT";
            p.ObjFile = "maikailun.obj"; p.MtlFile = "maikailun.mtl";
            p.UnitId = 2026100902; p.Cost = 1600; p.Health = 2600f; p.Scale = 1.08f;
            p.WheelPrefix = "rcc600lt_wheel."; p.TyrePrefix = "rcc600lt_tyre.";
            p.RimMatName = "rcc600lt_wheel"; p.TyreMatName = "rcc600lt_tyre";
            p.BodyMatName = "material_0";
            p.BodyColor = new Color(0.93f, 0.93f, 0.93f); p.BodyMetallic = 0.15f; p.BodySmoothness = 0.72f;
            p.Accel = 8f;
            p.Electric = false;
            return p;
        }
        /// <summary>
        /// Fast throttle response: ThrUpForward 6 reaches full build in about 0.17 s, and
        /// CoastDecel 5 slows the car markedly on release.
        /// </summary>
        public static CarProfile Taycan()
        {
            var p = new CarProfile();
            p.Key = "taycan"; p.UnitName = "保时捷Taycan"; p.HudName = "保时捷 Taycan（纯电）";
            p.ObjFile = "taycan.obj"; p.MtlFile = "taycan.mtl";
            p.UnitId = 2026100903; p.Cost = 2600; p.Health = 2800f; p.Scale = 0.765f;
            p.WheelPrefix = "taycan_wheel."; p.TyrePrefix = "taycan_tyre.";
            p.RimMatName = "taycan_rim"; p.TyreMatName = "taycan_tyre"; p.BodyMatName = "PORLQW";
            p.BodyColor = new Color(0.95f, 0.95f, 0.96f); p.BodyMetallic = 0.10f; p.BodySmoothness = 0.92f;
            p.RideHeight = 0.62f;
            p.MaxForwardSpeed = 27.8f; p.MaxReverseSpeed = 7.5f;
            p.Accel = 11.5f; p.ReverseAccel = 7f; p.BrakeDecel = 32f; p.CoastDecel = 5f;
            p.WheelBase = 2.50f;
            p.SteerAngleLow = 30f; p.SteerAngleHigh = 2.4f; p.SteerWindSpeed = 4.6f;
            p.PivotYawRate = 60f;
            p.ThrUpForward = 6f; p.ThrUpReverse = 3f; p.ThrDown = 4.5f; p.PullTaper = 0.15f;
            p.Electric = true;
            return p;
        }

        /// <summary>
        /// BodyAlso lists two further materials that take the paint together with the main body
        /// material.
        /// </summary>
        public static CarProfile Amg()
        {
            var p = new CarProfile();
            p.Key = "amg"; p.UnitName = "AMG GT4"; p.HudName = "AMG GT4（燃油）";
            p.ObjFile = "amg.obj"; p.MtlFile = "amg.mtl";
            p.UnitId = 2026100904; p.Cost = 3200; p.Health = 3000f; p.Scale = 0.92f;
            p.WheelPrefix = "amg_wheel."; p.TyrePrefix = "amg_tyre.";
            p.RimMatName = "amg_rim"; p.TyreMatName = "amg_tyre";
            p.BodyMatName = "livery"; p.BodyAlso = new[] { "EXT_bump", "material_23" };
            p.BodyColor = new Color(0.95f, 0.95f, 0.94f); p.BodyMetallic = 0.30f; p.BodySmoothness = 0.55f;
            p.RideHeight = 0.62f;
            p.MaxForwardSpeed = 36.1f; p.MaxReverseSpeed = 7f;
            p.Accel = 9.5f; p.ReverseAccel = 6.5f; p.BrakeDecel = 34f; p.CoastDecel = 2.1f;
            p.WheelBase = 2.64f;
            p.SteerAngleLow = 30f; p.SteerAngleHigh = 2.8f; p.SteerWindSpeed = 5.5f;
            p.PivotYawRate = 60f;
            p.ThrUpForward = 4.5f; p.ThrUpReverse = 3f; p.ThrDown = 4f; p.PullTaper = 0.3f;
            p.Electric = false;
            return p;
        }

        /// <summary>
        /// The only preset that sets CombinedWheel; it also repaints one extra material through
        /// BodyAlso.
        /// </summary>
        public static CarProfile F8()
        {
            var p = new CarProfile();
            p.Key = "f8"; p.UnitName = "法拉利F8"; p.HudName = "法拉利 F8（燃油）";
            p.ObjFile = "f8.obj"; p.MtlFile = "f8.mtl";
            p.UnitId = 2026100905; p.Cost = 4200; p.Health = 3200f; p.Scale = 0.92f;
            p.WheelPrefix = "f8_wheel."; p.TyrePrefix = "f8_tyre.";
            p.RimMatName = "Ferrari_F8TributoRewardRecycled_2020_Wheel1A_3D_3DWheel1A_Material";
            p.TyreMatName = "f8_tyre";
            p.CombinedWheel = true;
            p.BodyMatName = "Ferrari_F8TributoRewardRecycled_2020Paint_Material";
            p.BodyAlso = new[] { "Ferrari_F8TributoRewardRecycled_2020Coloured_Material" };
            p.BodyColor = new Color(0.784f, 0f, 0f); p.BodyMetallic = 0.16f; p.BodySmoothness = 0.96f;
            p.RideHeight = 0.62f;
            p.MaxForwardSpeed = 44.4f; p.MaxReverseSpeed = 8f;
            p.Accel = 11f; p.ReverseAccel = 7f; p.BrakeDecel = 36f; p.CoastDecel = 2.1f;
            p.WheelBase = 2.59f;
            p.SteerAngleLow = 29f; p.SteerAngleHigh = 2.2f; p.SteerWindSpeed = 6.2f;
            p.PivotYawRate = 60f;
            p.ThrUpForward = 5.2f; p.ThrUpReverse = 3.2f; p.ThrDown = 4.2f; p.PullTaper = 0.28f;
            p.Electric = false;
            return p;
        }
        /// <summary>
        /// Has the highest Accel of the presets (19) and the longest wheelbase apart from the 7.4
        /// one, which lowers its turn rate at equal speed and steer.
        /// </summary>
        public static CarProfile Tesla()
        {
            var p = new CarProfile();
            p.Key = "tesla"; p.UnitName = "特斯拉roadster（井芹加仁菜HO）";
            p.HudName = "特斯拉 Roadster（井芹加仁菜HO · 纯电）";
            p.ObjFile = "tesla.obj"; p.MtlFile = "tesla.mtl";
            p.UnitId = 2026100906; p.Cost = 5200; p.Health = 3000f; p.Scale = 1f;
            p.WheelPrefix = "tesla_wheel."; p.TyrePrefix = "tesla_tyre.";
            p.RimMatName = "tesla_rim"; p.TyreMatName = "tesla_tyre";
            p.BodyMatName = "car_main_paint";
            p.BodyColor = new Color(0.96f, 0.96f, 0.97f); p.BodyMetallic = 0.10f; p.BodySmoothness = 0.90f;
            p.RideHeight = 0.62f;
            p.MaxForwardSpeed = 33.3f; p.MaxReverseSpeed = 8f;
            p.Accel = 19f; p.ReverseAccel = 8.5f; p.BrakeDecel = 34f; p.CoastDecel = 5f;
            p.WheelBase = 2.92f;
            p.SteerAngleLow = 30f; p.SteerAngleHigh = 2.4f; p.SteerWindSpeed = 4.8f;
            p.PivotYawRate = 60f;
            p.ThrUpForward = 6f; p.ThrUpReverse = 3f; p.ThrDown = 4.5f; p.PullTaper = 0.1f;
            p.Electric = true;
            return p;
        }

        /// <summary>
        /// Has the highest RideHeight (0.72), the lowest PivotYawRate (45) and less TireGrip than
        /// the default; it sets MissingKd and Offroad.
        /// </summary>
        public static CarProfile G63()
        {
            var p = new CarProfile();
            p.Key = "g63"; p.UnitName = "奔驰AMG G63"; p.HudName = "奔驰 AMG G63（越野 · 燃油）";
            p.ObjFile = "g63.obj"; p.MtlFile = "g63.mtl";
            p.UnitId = 2026100909; p.Cost = 3000; p.Health = 3600f; p.Scale = 1f;
            p.WheelPrefix = "g63_wheel."; p.TyrePrefix = "g63_tyre.";
            p.RimMatName = "g63_rim"; p.TyreMatName = "g63_tyre";
            p.BodyMatName = "MMercedesAMG_G63SUVRewardRecycled_2020Paint_Material1";
            p.BodyColor = new Color(0.05f, 0.05f, 0.055f); p.BodyMetallic = 0.28f; p.BodySmoothness = 0.86f;
            p.RideHeight = 0.72f;
            p.MaxForwardSpeed = 36.5f; p.MaxReverseSpeed = 7f;
            p.Accel = 12f; p.ReverseAccel = 6f; p.BrakeDecel = 27f; p.CoastDecel = 2.1f;
            p.WheelBase = 2.58f;
            p.SteerAngleLow = 30f; p.SteerAngleHigh = 3.4f; p.SteerWindSpeed = 3f;
            p.PivotYawRate = 45f;
            p.ThrUpForward = 3.2f; p.ThrUpReverse = 2.4f; p.ThrDown = 3f; p.PullTaper = 0.55f;
            p.TireGrip = 10.5f; p.DriftGrip = 2.6f; p.DriftYaw = 78f; p.HandbrakeDecel = 12f;
            p.MissingKd = true;
            p.Offroad = true;
            return p;
        }
        /// <summary>
        /// Sits lower than the default (RideHeight 0.58) and grips a little more (TireGrip 12.5).
        /// </summary>
        public static CarProfile HuracanEvo()
        {
            var p = new CarProfile();
            p.Key = "huracan"; p.UnitName = "兰博基尼Huracan EVO"; p.HudName = "兰博基尼 Huracan EVO（燃油）";
            p.ObjFile = "huracan.obj"; p.MtlFile = "huracan.mtl";
            p.UnitId = 2026100908; p.Cost = 4500; p.Health = 3000f; p.Scale = 0.929f;
            p.WheelPrefix = "huracan_wheel."; p.TyrePrefix = "huracan_tyre.";
            p.RimMatName = "huracan_rim"; p.TyreMatName = "huracan_tyre";
            p.BodyMatName = "Lamborghini_HuracanEvoCoupe_2019RegionA";
            p.BodyColor = new Color(0.30f, 0.76f, 0.04f); p.BodyMetallic = 0.18f; p.BodySmoothness = 0.92f;
            p.RideHeight = 0.58f;
            p.MaxForwardSpeed = 42.8f; p.MaxReverseSpeed = 8f;
            p.Accel = 12.2f; p.ReverseAccel = 7f; p.BrakeDecel = 36f; p.CoastDecel = 2.1f;
            p.WheelBase = 2.42f;
            p.SteerAngleLow = 30f; p.SteerAngleHigh = 2.3f; p.SteerWindSpeed = 6f;
            p.PivotYawRate = 60f;
            p.ThrUpForward = 5f; p.ThrUpReverse = 3.2f; p.ThrDown = 4.2f; p.PullTaper = 0.3f;
            p.TireGrip = 12.5f; p.DriftGrip = 2.3f; p.DriftYaw = 82f; p.HandbrakeDecel = 13f;
            p.MissingKd = true;
            p.Electric = false;
            return p;
        }

        /// <summary>
        /// Heavy preset. Mass 10000 against the default 900 wins the mass split in CarRig's
        /// car-on-car contacts, and at five times the other car's mass or more it takes no push
        /// back. Its low RamMinSpeed and high damage and launch scales make even slow rams hurt.
        /// YawInertia 105 is the only delayed heading among the presets, while SwayScale stays 0,
        /// so there is no body sway. HitchZ and TrailerAxleZ place a towed trailer.
        /// </summary>
        public static CarProfile DaYun()
        {
            var p = new CarProfile();
            p.Key = "dayun"; p.UnitName = "大运"; p.HudName = "大运（重卡 · 柴油）";
            p.ObjFile = "dayun.obj"; p.MtlFile = "dayun.mtl";
            p.UnitId = 2026100910; p.Cost = 3000; p.Health = 6400f; p.Scale = 1.9f;
            p.WheelPrefix = "dayun_wheel."; p.TyrePrefix = "dayun_tyre.";
            p.RimMatName = "dayun_rim"; p.TyreMatName = "dayun_tyre";
            p.BodyMatName = "M_0136_Charcoal";
            p.BodyColor = new Color(0.62f, 0.05f, 0.04f); p.BodyMetallic = 0.18f; p.BodySmoothness = 0.55f;
            p.RideHeight = 0.52f;
            p.MaxForwardSpeed = 23.9f;
            p.MaxReverseSpeed = 4.5f;
            p.Accel = 6.8f; p.ReverseAccel = 4.2f; p.BrakeDecel = 18f; p.CoastDecel = 1.0f;
            p.WheelBase = 7.4f;
            p.SteerAngleLow = 34f; p.SteerAngleHigh = 4.5f; p.SteerWindSpeed = 2.8f;
            p.PivotYawRate = 75f;
            p.ThrUpForward = 2.2f; p.ThrUpReverse = 1.8f; p.ThrDown = 3f; p.PullTaper = 0.5f;
            p.RamDamageScale = 2.4f; p.LaunchScale = 3.2f; p.RamMinSpeed = 2.2f;
            p.Mass = 10000f;
            p.YawInertia = 105f;
            p.TireGrip = 10f; p.DriftGrip = 2f; p.DriftYaw = 62f; p.HandbrakeDecel = 10f;
            p.AiSpeedScale = 1.5f;
            p.SwayScale = 0f;
            p.HitchZ = -2.72f;
            p.TrailerAxleZ = -4.6f;
            p.FrontAxleZ = 0.5f;
            p.Offroad = true;
            p.HornFile = "dayun_horn.mp3"; p.HornVolume = 1f;
            return p;
        }
        /// <summary>
        /// Sets only model and paint fields: driving, mass and ram values all stay at their
        /// defaults. It reuses the heavy preset's material file and paint.
        /// </summary>
        public static CarProfile DaYunTrailer()
        {
            var p = new CarProfile();
            p.Key = "dayun_trailer"; p.UnitName = "大运挂车"; p.ObjFile = "dayun_trailer.obj"; p.MtlFile = "dayun.mtl";
            p.Scale = 1.9f;
            p.WheelPrefix = "dayun_trwheel."; p.TyrePrefix = "dayun_trtyre.";
            p.RimMatName = "dayun_rim"; p.TyreMatName = "dayun_tyre";
            p.BodyMatName = "M_0136_Charcoal";
            p.BodyColor = new Color(0.62f, 0.05f, 0.04f); p.BodyMetallic = 0.18f; p.BodySmoothness = 0.55f;
            return p;
        }
    }

    /// <summary>
    /// Forwards collision events to the owning CarRig.
    /// </summary>
    public class CarHitRelay : MonoBehaviour
    {
        /// <summary>
        /// Set by CarRig when it creates each collider box; while it is null, collisions on this
        /// object are dropped.
        /// </summary>
        public CarRig Rig;
        /// <summary>
        /// Unity calls this on first contact. The rig then also ignores the collision before
        /// conversion, after death, below its ram trigger speed, or when the other collider has no
        /// DataHandler above it.
        /// </summary>
        void OnCollisionEnter(Collision c) { if (Rig != null) Rig.HandleCollision(c); }
    }

}
