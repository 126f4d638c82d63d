/*
 * Holds the fixed tuning numbers for a drivable unit (movement, legs, boost, flight, melee, gun,
 * axe, head and boarding) and defines a small component that passes physics collisions on to a
 * ZakuRig. Distance and speed values are multiplied by K when the class is first initialized,
 * while turn rates, times, damage and boost amounts stay unscaled. The relay keeps no state of its
 * own beyond the Rig reference, which must be assigned before any collision is forwarded.
 */
using Sirenix.Serialization;
using HarmonyLib;
using Unity.Entities;
using UnityEngine;

namespace HorizonCar {
    /// <summary>
    /// The scaled fields are computed once by the static initializer in declaration order, while
    /// const values are copied into calling code at compile time, so callers in other assemblies
    /// must be rebuilt after a const changes.
    /// </summary>
    public static class ZakuProfile
    {
        public const string UnitName = "扎古II（可驾驶）";
        public const int UnitId = 2026103001;

        /// <summary>
        /// K is a property rather than a const, which is why every value multiplied by it has to be
        /// static readonly instead of const.
        /// </summary>
        public static float K => 1.6428572f;
        public const float Health = 38000f;
        public const int Cost = 90000;
        public const string ObjFile = "zaku.obj";
        public const string MtlFile = "zaku.mtl";
        public const string RigFile = "zaku_rigdef.json";
        public const float TargetHeight = 11.5f;
        /// <summary>
        /// Example: 2.1 × 1.6428572 ≈ 3.45, and RunSpeed below works out to 5.8 × 1.6428572 ≈ 9.53.
        /// </summary>
        public static readonly float WalkSpeed = (2.1f) * K;
        public static readonly float RunSpeed = (5.8f) * K;
        public const float RunRampTime = 1.1f;
        public static readonly float ReverseSpeed = (1.7f) * K;
        public static readonly float Accel = (4f) * K;
        public static readonly float Decel = (6f) * K;
        public const float TurnRatePivot = 84f;                // deg/s
        public const float TurnRateWalk = 48f;                 // deg/s
        public const float TurnRateRun = 28f;                  // deg/s
        public static readonly float JumpHeight = (2.6f) * K;
        /// <summary>
        /// Uses v = √(2gh) with 38 = 2 × Gravity, so a launch at this speed under Gravity peaks at
        /// JumpHeight: 2.6 × K ≈ 4.27, 38 × 4.27 ≈ 162.3, and √162.3 ≈ 12.74. The 38 does not
        /// follow Gravity, so changing one without the other breaks that match. This line must stay
        /// below JumpHeight, because static readonly fields initialize in textual order and would
        /// otherwise read JumpHeight as 0.
        /// </summary>
        public static readonly float JumpVel = Mathf.Sqrt(38f * JumpHeight);
        public const float AirTurnRate = 26f;
        public const float Gravity = 19f;

        // ----- Legs -----
        public const float HipHIdle = 3.095f;
        public const float HipHVaultMin = 2.94f;
        public const float HipHRun = 2.72f;
        public const float PelvisAirY = 3.02f;
        public const float LegReach = 3.143f;
        public const float StrideWalk = 0.9f;
        public const float StrideRun = 1.45f;
        public const float StepFreqMin = 0.3f;
        public const float StepFreqRun = 1.4f;
        public const float FootLiftWalk = 0.55f;
        public const float FootLiftRun = 0.85f;
        public const float StanceWidth = 1f;
        public const float ToeOut = 9f;
        public const float SwayAmp = 0.1f;

        // ----- BOOST -----
        public const float BoostMax = 100f;
        public const float BoostJumpCost = 24f;
        public static readonly float AirDashAccel = (15f) * K;
        public static readonly float AirMaxSpeed = (12f) * K;
        public const float BoostAirDrain = 17f;
        public const float BoostRegen = 36f;
        public const float AirThrustUp = 13f;
        public const float AirSplay = 0.35f;
        public const float AirDrop = 3.1f;

        // ----- Flight -----
        public const float FlightTurnRate = 92f;
        public const float FlightTurnRateFast = 66f;
        public const float FlightClimbRate = 13f;
        public const float FlightDescentRate = 7.5f;
        public const float FlightSmooth = 0.17f;
        public const float FlightLandSmooth = 0.22f;
        public const float FlightClimbDrain = 11f;
        public const float FlightRegen = 26f;
        public const float FlightSpinTime = 0.75f;
        public const float FlightSpinCost = 14f;
        public static readonly float FlightHoverAlt = (3.4f) * K;
        /// <summary>
        /// Scaled like the other distances: 36 × K ≈ 59.1, compared with a hover altitude of 3.4 ×
        /// K ≈ 5.59.
        /// </summary>
        public static readonly float FlightMaxAlt = (36f) * K;
        public static readonly float FlightCruiseSpeed = (16f) * K;
        public static readonly float FlightBoostSpeed = (27f) * K;
        public static readonly float FlightAccel = (34f) * K;
        public static readonly float FlightBrake = (40f) * K;

        // ----- Melee -----
        public const float MeleePunchTime = 0.6f;
        public const float MeleeStompTime = 1f;
        public const float MeleeKickTime = 0.72f;

        // ----- Gun -----
        public const float GunCadence = 0.12f;
        public const float GunDamageMin = 900f;
        public const float GunDamageMax = 1200f;
        public const float GunSpeed = 115f;
        public const float GunLife = 1.6f;
        public const float GunRange = 190f;
        public const float GunSpread = 1.1f;
        public const float GunRecoil = 7f;
        public const float GunRecoilDamp = 9f;
        public const float WeaponSwitchTime = 0.45f;

        // ----- Axe -----
        public const float AxeSwingTime = 0.65f;
        public const float AxeDamage = 900f;
        public const float AxeReach = 2.4f;

        // ----- Head -----
        public const float HeadPitchDown = 30f;
        public const float HeadPitchUp = 24f;
        public const float HeadPitchRate = 65f;
        public const float HeadPitchReturn = 45f;

        // ----- Boarding / ramming -----
        public static readonly float EnterRadius = (6f) * K;
        public static readonly float EnterHeight = (8.5f) * K;
        public static readonly float RamMinSpeed = (4.5f) * K;
    }

    /// <summary>
    /// Unity calls OnCollisionEnter on this GameObject when its collider starts touching another.
    /// The check drops collisions that arrive before Rig is set or after the rig's object is
    /// destroyed, since Unity's overloaded != treats a destroyed object as null.
    /// </summary>
    public class ZakuHitRelay : MonoBehaviour { public ZakuRig Rig; void OnCollisionEnter(Collision c) { if (Rig != null) Rig.HandleCollision(c); } }
}
