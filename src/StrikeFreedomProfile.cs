/*
 * Holds the tuning values for the drivable unit in one static class: model file names, body size,
 * ground gait, boost, jumping, flight, boarding, wings, weapons, saber and the funnel attack
 * cycle. Plain values are compile-time constants. The values scaled by K are static readonly
 * fields, because K is a property and a const cannot call it. Those fields are computed once, in
 * declaration order, when the type is first initialized.
 */
using System;
using Unity.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace HorizonCar
{
    /// <summary>
    /// 强袭自由高达（可驾驶）· 战机参数 —— 单一事实来源。
    /// </summary>
    public static class StrikeFreedomProfile
    {
        public const string UnitName = "强袭自由高达（可驾驶）";
        public const int UnitId = 2026100911;

        public const float Health = 240000;
        public const int Cost = 290000;
        public const float DamageScale = 1.75f;

        //  模型运行时文件名
        public const string ObjFile = "strikefreedom.obj";              // OBJ+MTL 主体（运行时加载）
        public const string MtlFile = "strikefreedom.mtl";
        public const string RigFile = "strikefreedom_rigdef.json";      // 骨架
        public const string WingFile = "wing_expanded.sfwmesh";         // 翼模型
        public const string WingFunnelFile = "wing_funnel.sfwmesh";     // 光喷射飞翼

        //  身高
        public const float TargetHeight = 13f;

        //  地面移动 · 转向
        public const float RunRampTime = 1f;
        public const float TurnRatePivot = 94f;
        public const float TurnRateWalk = 52f;
        public const float TurnRateRun = 32f;
        public const float AirTurnRate = 28f;

        //  骨盆高度 · 腿长
        public const float HipHIdle = 2.87f;
        public const float HipHVaultMin = 2.94f;
        public const float HipHRun = 2.7f;
        public const float PelvisAirY = 3.02f;
        public const float LegReach = 3.143f;

        //  步态
        public const float StrideWalk = 1f;
        public const float StrideRun = 1.8f;
        public const float StepFreqMin = 0.3f;
        public const float StepFreqRun = 1.6f;
        public const float FootLiftWalk = 0.6f;
        public const float FootLiftRun = 0.9f;
        public const float StanceWidth = 1.66f;
        public const float ToeOut = 16f;
        public const float AirSplay = 0.35f;
        public const float AirDrop = 3.1f;
        public const float SwayAmp = 0.1f;

        //  推进剂 · 重力
        public const float BoostMax = 100f;
        public const float BoostJumpCost = 22f;
        public const float BoostAirDrain = 15f;
        public const float BoostRegen = 40f;
        public const float AirThrustUp = 13.5f;
        public const float Gravity = 19f;

        //  识别安全距缩放系数 K，速度/高度类参数均乘 K。
        public static float K
        {
            // K is returned from a getter, and the readonly fields below read it during static
            // initialization. Changing this one number therefore rescales all of them together.
            // For example, WalkSpeed = 2.2 × 1.8571428 ≈ 4.09 and RunSpeed = 6.6 × 1.8571428 ≈
            // 12.26.
            get { return 1.8571428f; }
        }
        /// <summary>
        /// Consts are copied into calling code at compile time. These readonly values are computed
        /// at run time, so a change to K reaches callers without rebuilding them.
        /// </summary>
        public static readonly float WalkSpeed = 2.2f * K;
        public static readonly float RunSpeed = 6.6f * K;
        public static readonly float ReverseSpeed = 1.8f * K;

        public static readonly float Accel = 4.2f * K;
        public static readonly float Decel = 6.2f * K;

        public static readonly float JumpHeight = 2.7f * K;
        /// <summary>
        /// Field initializers run top to bottom, so JumpHeight must stay above this line or JumpVel
        /// is computed from zero. With JumpHeight = 2.7 × K ≈ 5.014, 38 × 5.014 ≈ 190.5, which
        /// gives JumpVel ≈ 13.80. The 38 is a literal, not read from Gravity, so editing Gravity
        /// leaves JumpVel unchanged.
        /// </summary>
        public static readonly float JumpVel = Mathf.Sqrt(38f * (JumpHeight));
        public static readonly float AirDashAccel = 17f * K;
        public static readonly float AirMaxSpeed = 14f * K;

        //  飞行
        public static readonly float FlightHoverAlt = 3.4f * K;
        /// <summary>
        /// The scaled altitudes work out to about 6.31 for hover and 74.29 for the maximum.
        /// </summary>
        public static readonly float FlightMaxAlt = 40f * K;
        public static readonly float FlightCruiseSpeed = 22.5f * K;
        public static readonly float FlightBoostSpeed = 29f * K;
        public static readonly float FlightAccel = 46f * K;
        public static readonly float FlightBrake = 46f * K;
        /// <summary>
        /// The dash speed works out to about 141.1, against about 41.8 for cruise and 53.9 for
        /// boost.
        /// </summary>
        public static readonly float FlightDashSpeed = 76f * K;
        /// <summary>
        /// The turn, climb and descent rates, the aim pitch and the smoothing values are unscaled
        /// constants, so changing K leaves them as they are.
        /// </summary>
        public const float FlightTurnRate = 100f;
        public const float FlightTurnRateFast = 74f;
        public const float FlightClimbRate = 14f;
        public const float FlightDescentRate = 8f;
        public const float FlightAimPitchFull = 45f;
        public const float FlightAimPitchDead = 0.12f;
        public const float FlightAimPitchRate = 18f;
        public const float FlightSkimAlt = 1.2f;
        public const float FlightSmooth = 0.17f;
        public const float FlightLandSmooth = 0.22f;
        public const float FlightClimbDrain = 10f;
        public const float FlightRegen = 28f;
        public const float FlightSpinTime = 0.7f;
        public const float FlightSpinCost = 13f;

        //  光喷射
        public static readonly float FunnelBeamRange = 130f * K;

        //  登乘 · 冲撞
        public static readonly float EnterRadius = 6f * K;
        /// <summary>
        /// With K applied, the boarding radius is about 11.14 and the height is about 15.79. The
        /// minimum ram speed comes to about 8.36.
        /// </summary>
        public static readonly float EnterHeight = 8.5f * K;
        public static readonly float RamMinSpeed = 4.5f * K;

        //  背翼（展开 / 折叠）
        public const float WingLiftDeploy = 72f;                        // 展开 抬升角
        /// <summary>
        /// Each wing setting comes as a deploy and stow pair. Lift goes from 72 to -26, splay from
        /// 0 to 8 and blade length from 1 to 0, while the offset is 0 in both states.
        /// </summary>
        public const float WingLiftStow = -26f;                         // 折叠 抬升角
        public const float WingSplayDeploy = 0f;                        // 展开 张角
        public const float WingSplayStow = 8f;                          // 折叠 张角
        public const float WingOutDeploy = 0.0f;                        // 展开 后截距
        public const float WingOutStow = 0;                             // 折叠 后截距
        public const float WingBladeDeploy = 1.0f;                      // 展开 金膜长 ×1
        public const float WingBladeStow = 0.0f;                        // 折叠 金膜长
        public const float WingBladeFanStep = 32f;                      // 片间扇角
        public const float WingPodSplitDeploy = 48f;                    // 展开 喷口分离度
        public const float GunRaiseTime = 0.17f;
        public const float AimTwistDeg = 7f;
        public const float MeleePunchTime = 0.58f;
        public const float MeleeStompTime = 0.98f;
        public const float MeleeKickTime = 0.70f;
        public const float MeleeSwingTime = 0.72f;
        public const float GunRecoilTime = 0.3f;
        public const float GunCooldown = 0.20f;

        //  斩舰刀
        public const float SaberSwitchTime = 0.55f;
        public const float SaberSwingTime = 0.78f;
        public const float SaberDamage = 1400f;
        public const float SaberGripSlide = 0.34f;
        public const float SaberTrailFade = 0.24f;
        public const float SaberTrailBaseFrac = 0.11f;

        //  光喷射飞翼：展开 → 充能 → 发射 → 冷却
        public const int FunnelCount = 8;
        public const float FunnelRingRadius = 1.9f;
        public const float FunnelRingAlt = 1.5f;
        public const float FunnelRingBob = 0.26f;
        public const float FunnelSpinDeg = 21f;
        public const float FunnelDeployTime = 0.55f;
        public const float FunnelChargeTime = 0.7f;
        public const float FunnelFireTime = 1.3f;
        public const float FunnelDamage = 150f;
        public const float FunnelHitTick = 0.3f;
        public const float FunnelBoomEvery = 0.45f;
        public const float FunnelSpreadDeg = 3.2f;
        /// <summary>
        /// Added up in the header's order, one full cycle takes 0.55 + 0.7 + 1.3 + 3.6 = 6.15.
        /// </summary>
        public const float FunnelCooldown = 3.6f;
        public const float FunnelAutoPeriod = 2f;

        //  充能光起始点（充能进度比例）
        public const float ChargeGlowStart = 0.09f;
    }
}
