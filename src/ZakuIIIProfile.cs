/*
 * Holds the tuning constants for the drivable Zaku III unit and a small component that forwards
 * collisions to its rig. Values built from K, which is TargetHeight / 7 or about 1.643, are static
 * readonly and scale with the model height, while const values are used as written.
 * ZakuIIIHitRelay hands each collision to Rig when that field is set.
 */
using UnityEngine;

namespace HorizonCar
{
    public static class ZakuIIIProfile
    {
        public const string UnitName = "扎古III（可驾驶）";
        public const int UnitId = 2026103002;

        public const float Health = 39000f;
        public const int Cost = 90000;

        public const string ObjFile = "zak3.obj";
        public const string MtlFile = "zak3.mtl";
        public const string RigFile = "zak3_rigdef.json";

        /// <summary>
        /// Build divides this by the rigdef height to get the mesh scale, so the model ends up this
        /// tall in world units.
        /// </summary>
        public const float TargetHeight = 11.5f;
        public static float K { get { return TargetHeight / 7.0f; } }

        /// <summary>
        /// These must be static readonly because they call the K property, which a const can't do.
        /// WalkSpeed is 2.1 × 1.643 ≈ 3.45 and RunSpeed ≈ 9.53.
        /// </summary>
        public static readonly float WalkSpeed = 2.1f * K;
        public static readonly float RunSpeed = 5.8f * K;
        public static readonly float ReverseSpeed = 1.7f * K;
        public static readonly float Accel = 4.0f * K;
        public static readonly float Decel = 6.0f * K;
        public const float RunRampTime = 1.1f;
        public const float TurnRatePivot = 84f;
        public const float TurnRateWalk = 48f;
        public const float TurnRateRun = 28f;
        public const float AirTurnRate = 26f;
        public static readonly float JumpHeight = 2.6f * K;
        /// <summary>
        /// This is v = sqrt(2gh) with g = Gravity, so jumps reach JumpHeight. JumpHeight is about
        /// 4.27, which gives about 12.74. Static fields initialize in textual order, so this line
        /// must stay below JumpHeight.
        /// </summary>
        public static readonly float JumpVel = Mathf.Sqrt(2f * Gravity * JumpHeight);
        /// <summary>
        /// With K ≈ 1.643, AirDashAccel is about 24.64 and AirMaxSpeed about 19.71.
        /// </summary>
        public static readonly float AirDashAccel = 15.0f * K;
        public static readonly float AirMaxSpeed = 12.0f * K;

        /// <summary>
        /// Hip heights, leg reach, stride and foot lift are const and are not multiplied by K.
        /// </summary>
        public const float HipHIdle = 3.095f;
        public const float HipHVaultMin = 2.94f;
        public const float HipHRun = 2.72f;
        public const float PelvisAirY = 3.02f;
        public const float LegReach = 3.143f;
        public const float StrideWalk = 0.9f;
        public const float StrideRun = 1.45f;
        public const float StepFreqMin = 0.30f;
        public const float StepFreqRun = 1.40f;
        public const float FootLiftWalk = 0.55f;
        public const float FootLiftRun = 0.85f;
        public const float StanceWidth = 1.0f;
        public const float ToeOut = 9.0f;
        public const float AirSplay = 0.35f;
        public const float AirDrop = 3.1f;
        public const float SwayAmp = 0.10f;

        /// <summary>
        /// A full gauge of 100 covers four jump costs of 24 before regeneration.
        /// </summary>
        public const float BoostMax = 100f;
        public const float BoostJumpCost = 24f;
        public const float BoostAirDrain = 17f;
        public const float BoostRegen = 36f;
        public const float AirThrustUp = 13f;

        /// <summary>
        /// Const and not scaled by K, yet JumpVel above depends on it.
        /// </summary>
        public const float Gravity = 19f;

        /// <summary>
        /// With K ≈ 1.643, hover altitude is about 5.59 and the altitude ceiling about 59.14.
        /// </summary>
        public static readonly float FlightHoverAlt = 3.4f * K;
        public static readonly float FlightMaxAlt = 36f * K;
        public static readonly float FlightCruiseSpeed = 16f * K;
        public static readonly float FlightBoostSpeed = 27f * K;
        public static readonly float FlightAccel = 34f * K;
        public static readonly float FlightBrake = 40f * K;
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

        public const float MeleePunchTime = 0.60f;
        public const float MeleeStompTime = 1.00f;
        public const float MeleeKickTime = 0.72f;

        public const float GunCadence = 0.12f;
        /// <summary>
        /// Against Health 39000, rounds between these damage values take 33 to 44 hits.
        /// </summary>
        public const float GunDamageMin = 900f;
        public const float GunDamageMax = 1200f;
        public const float GunSpeed = 115f;
        public const float GunLife = 1.6f;
        public const float GunRange = 190f;
        public const float GunSpread = 1.1f;
        public const float GunRecoil = 7f;
        public const float GunRecoilDamp = 9f;
        public const float WeaponSwitchTime = 0.45f;
        public const float AxeSwingTime = 0.65f;
        public const float AxeDamage = 900f;
        public const float AxeReach = 2.4f;
        public const float HeadPitchDown = 30f;
        public const float HeadPitchUp = 24f;
        public const float HeadPitchRate = 65f;
        public const float HeadPitchReturn = 45f;

        /// <summary>
        /// With K ≈ 1.643, EnterRadius is about 9.86, EnterHeight about 13.96 and RamMinSpeed about
        /// 7.39.
        /// </summary>
        public static readonly float EnterRadius = 6f * K;
        public static readonly float EnterHeight = 8.5f * K;
        public static readonly float RamMinSpeed = 4.5f * K;
    }

    /// <summary>
    /// Unity calls OnCollisionEnter on this object's scripts; the relay forwards each call to Rig
    /// and ignores collisions while Rig is unset.
    /// </summary>
    public class ZakuIIIHitRelay : MonoBehaviour
    {
        public ZakuIIIRig Rig;
        void OnCollisionEnter(Collision c)
        {
            if (Rig != null) Rig.HandleCollision(c);
        }
    }
}
