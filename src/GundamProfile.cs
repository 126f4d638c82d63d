/*
 * Fixed tuning values for a drivable mech: identity and asset file names, body and gait geometry,
 * jump and boost budget, flight, melee timings and head-pitch limits. Speeds and distances below
 * are raw numbers multiplied by K once, when the static class is first initialized. GundamHitRelay
 * forwards physics collisions from the GameObject it sits on to a GundamRig.
 */
using UnityEngine;

namespace HorizonCar
{
    /// <summary>独角兽高达（RX-0，可驾驶）的规格参数。</summary>
    public static class GundamProfile
    {
        public const string UnitName = "独角兽高达（可驾驶）";
        public const int UnitId = 2026100907;
        public const float Health = 108000f;
        public const int Cost = 300000;
        public const string ObjFile = "gundam.obj";
        public const string MtlFile = "gundam.mtl";
        public const string RigFile = "gundam_rigdef.json";

        /// <summary>目标身高（rig 绝对单位）。</summary>
        public const float TargetHeight = 13f;
        /// <summary>奔跑渐变时间（幅度/频率）。</summary>
        public const float RunRampTime = 1.3f;

        /// <summary>全身调头转向率（原地 / 步行 / 奔跑）与空中转向率（°/s）。</summary>
        public const float TurnRatePivot = 82f, TurnRateWalk = 46f, TurnRateRun = 26f, AirTurnRate = 24f;

        /// <summary>静止站姿时 hip→髋中心 竖距。</summary>
        public const float HipHIdle = 3.095f;
        /// <summary>蹦跳中触地那帧的 hipH。</summary>
        public const float HipHVaultMin = 2.94f;
        /// <summary>奔跑姿态 hipH。</summary>
        public const float HipHRun = 2.72f;
        /// <summary>腾空中骨盆基准 y。</summary>
        public const float PelvisAirY = 3.02f;

        /// <summary>髋中心到足底竖直距离。</summary>
        public const float LegReach = 3.143f;
        public const float StrideWalk = 0.9f;
        public const float StrideRun = 1.45f;
        public const float StepFreqMin = 0.3f;
        public const float StepFreqRun = 1.4f;
        public const float FootLiftWalk = 0.55f;
        public const float FootLiftRun = 0.85f;
        public const float StanceWidth = 1f;
        /// <summary>足掌外展角（°）。</summary>
        public const float ToeOut = 9f;

        // 蹦跳/飞行体态
        public const float AirSplay = 0.35f;
        public const float AirDrop = 3.1f;
        public const float SwayAmp = 0.1f;

        // BOOST（推进剂）
        public const float BoostMax = 100f;
        public const float BoostJumpCost = 24f;
        public const float BoostAirDrain = 17f;
        public const float BoostRegen = 36f;
        public const float AirThrustUp = 13f;
        public const float Gravity = 19f;

        // 飞行
        public const float FlightTurnRate = 92f, FlightTurnRateFast = 66f;
        public const float FlightClimbRate = 13f, FlightDescentRate = 7.5f;
        public const float FlightSmooth = 0.17f, FlightLandSmooth = 0.22f;
        public const float FlightClimbDrain = 11f, FlightRegen = 26f;
        public const float FlightSpinTime = 0.75f, FlightSpinCost = 14f;

        // 近战（按下即触发）
        public const float MeleePunchTime = 0.6f, MeleeStompTime = 1.0f, MeleeKickTime = 0.72f;

        // 头部动态俯仰
        public const float HeadPitchDown = 30f;   // 下压上限（°，绝对值）
        public const float HeadPitchUp = 24f;     // 仰起上限（°）
        public const float HeadPitchRate = 65f;   // 接近速度（°/s）
        public const float HeadPitchReturn = 45f; // 返回速度（°/s）

        /// <summary>模型缩放 = TargetHeight / rig 绝对身高。</summary>
        public static float K
        {
            get
            {
                // K returns a fixed number rather than computing TargetHeight divided by anything,
                // so editing TargetHeight does not change K or any value scaled by it. The value
                // equals 13 / 7.
                return 1.8571428f;
            }
        }

        // 速度/尺度（K 量纲）
        public static readonly float WalkSpeed = 1.9f * K;
        public static readonly float RunSpeed = 5.3f * K;
        public static readonly float ReverseSpeed = 1.5f * K;
        public static readonly float Accel = 3.4f * K;
        public static readonly float Decel = 5.5f * K;
        public static readonly float JumpHeight = 2.6f * K;
        /// <summary>
        /// This is the launch speed that reaches JumpHeight under constant Gravity: sqrt(2 × 19 ×
        /// 4.829) ≈ 13.55. Static initializers run in textual order, so JumpHeight must stay
        /// declared above this line. If it moved below, JumpHeight would still be 0 here and
        /// JumpVel would become 0.
        /// </summary>
        public static readonly float JumpVel = Mathf.Sqrt(2f * Gravity * JumpHeight);
        public static readonly float AirDashAccel = 15f * K;
        public static readonly float AirMaxSpeed = 12f * K;
        public static readonly float FlightHoverAlt = 3.4f * K;
        public static readonly float FlightMaxAlt = 36f * K;
        public static readonly float FlightCruiseSpeed = 16f * K;
        public static readonly float FlightBoostSpeed = 27f * K;
        public static readonly float FlightAccel = 34f * K;
        public static readonly float FlightBrake = 40f * K;
        public static readonly float EnterRadius = 6f * K;
        public static readonly float EnterHeight = 8.5f * K;
        public static readonly float RamMinSpeed = 4.5f * K;
    }

    /// <summary>绑在高达 Root 上的碰撞转发器：把 OnCollisionEnter 转给 GundamRig 判定撞击。</summary>
    public class GundamHitRelay : MonoBehaviour
    {
        /// <summary>
        /// Rig must be assigned, in code or in the inspector, for any collision to be forwarded.
        /// </summary>
        public GundamRig Rig;
        /// <summary>
        /// When Rig is null, the collision is dropped silently rather than throwing.
        /// </summary>
        private void OnCollisionEnter(Collision c) { if (Rig != null) Rig.HandleCollision(c); }
    }
}
