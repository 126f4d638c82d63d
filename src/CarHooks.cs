using System;
using HarmonyLib;
using Landfall.TABS;
using ModdingForDummies;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace HorizonCar
{
    // Shared helpers for the mod's vehicle rigs and the Harmony patches below.
    public static class CarHooks
    {
        // --- Convert-owners gate ----------------------------------------------
        // A unit counts as converted when it owns a converted CarRig.
        internal static bool IsConvertedCar(DataHandler data)
        {
            if (data == null || data.unit == null) return false;
            var rig = CarRig.Of(data.unit);
            return rig != null && rig.Converted;
        }

        // Gundam family: units driven by a converted GundamRig.
        internal static bool IsConvertedGundam(DataHandler data)
        {
            if (data == null || data.unit == null) return false;
            var rig = GundamRig.Of(data.unit);
            return rig != null && rig.Converted;
        }

        internal static bool IsConvertedStrikeFreedom(DataHandler data)
        {
            if (data == null || data.unit == null) return false;
            var rig = StrikeFreedomRig.Of(data.unit);
            return rig != null && rig.Converted;
        }

        internal static bool IsConvertedZaku(DataHandler data)
        {
            if (data == null || data.unit == null) return false;
            var rig = ZakuRig.Of(data.unit);
            return rig != null && rig.Converted;
        }

        internal static bool IsConvertedZakuIII(DataHandler data)
        {
            if (data == null || data.unit == null) return false;
            var rig = ZakuIIIRig.Of(data.unit);
            return rig != null && rig.Converted;
        }

        // Every mod-owned drive rig (cars + the Gundam family).
        internal static bool IsConvertedRig(DataHandler data)
        {
            // These checks run in this order and stop at the first converted rig.
            return IsConvertedCar(data) || IsConvertedGundam(data)
                || IsConvertedStrikeFreedom(data) || IsConvertedZaku(data)
                || IsConvertedZakuIII(data);
        }

        // Publish the rig's ground contact on the DataHandler:
        //   - groundPosition: the rig's XZ at the given ground height
        //   - groundNormal:   the surface normal (up when degenerate)
        //   - isGrounded:     always set to true
        internal static void PushNavGround(
            DataHandler data, Vector3 position, float groundY, Vector3 normal)
        {
            if (data == null) return;
            data.groundPosition = new Vector3(position.x, groundY, position.z);
            // A normal whose squared length is 0.01 or less counts as degenerate.
            data.groundNormal = normal.sqrMagnitude > 0.01f ? normal.normalized : Vector3.up;
            data.isGrounded = true;
        }

        // --- Cars vs the world (buildings, walls, rocks — everything) ---------
        // A capsule sweep along the planned move. Hits on the car's own parts, on units,
        // on obstacles backed by a dynamic body, and on floors, slopes and roofs are
        // ignored. Only the remaining solid walls stop a car.
        private const int CarHullLayerMask = -1; // all layers

        // Horizontal translation only; Y is taken from the target so grounding/air logic
        // stays the rig's call.
        internal static Vector3 ClampMove(Transform self, Vector3 from, Vector3 to, float radius, float height)
        {
            // Vertical motion is left out of the sweep, and a purely vertical move returns the
            // target untouched.
            Vector3 step = new Vector3(to.x - from.x, 0f, to.z - from.z);
            float stepLen = step.magnitude;
            if (stepLen < 0.0001f)
            {
                return to;
            }
            Vector3 dir = step / stepLen;

            // The bottom sphere's centre sits 0.9 radius above the base. The top one sits at the
            // hull height or at 1.2 radius, whichever is higher.
            Vector3 castStart = from + Vector3.up * (radius * 0.9f);
            Vector3 castEnd = from + Vector3.up * Mathf.Max(radius * 1.2f, height);
            // Past the nose by enough that a wall a frame away is already "swept".
            float reach = stepLen + radius * 0.35f;

            RaycastHit[] hits = Physics.CapsuleCastAll(
                castStart, castEnd, radius, dir, reach, CarHullLayerMask, QueryTriggerInteraction.Ignore);

            float best = float.MaxValue;
            Vector3 bestNormal = Vector3.zero;
            for (int i = 0; i < hits.Length; i++)
            {
                var h = hits[i];
                if (h.collider == null) continue;
                Transform ct = h.collider.transform;
                // A collider is skipped when it lies inside this car's hierarchy or is one of its
                // ancestors.
                if (self != null && (ct.IsChildOf(self) || self.IsChildOf(ct))) continue; // our own parts
                Rigidbody body = h.collider.attachedRigidbody;
                // Dynamic props must stay pushable.
                if (body != null && !body.isKinematic) continue;
                // Any collider under a Unit is ignored, and that includes other cars.
                if (ct.GetComponentInParent<Unit>() != null) continue;
                // A normal with |y| above 0.55 belongs to a surface tilted less than about 57
                // degrees from level. Only steeper faces count as walls.
                if (h.normal.y > 0.55f || h.normal.y < -0.55f) continue; // floor/slope/roof
                // Colliders that already overlap at the cast start report distance 0 and are
                // skipped.
                if (h.distance <= 0f) continue; // start-in-solid noise
                if (h.distance < best)
                {
                    best = h.distance;
                    bestNormal = h.normal;
                }
            }

            // The cast reaches past the step, so a wall found only in that extra margin does not
            // stop this move.
            if (best > stepLen + 0.02f)
            {
                return to;
            }

            // The car stops 0.22 short of the hit and never backs up. For example, a wall at 0.6
            // along a 1.0 step allows 0.38 of travel.
            float travel = Mathf.Max(0f, best - 0.22f);
            Vector3 stop = from + dir * travel;

            Vector3 wallNormal = new Vector3(bestNormal.x, 0f, bestNormal.z);
            if (wallNormal.sqrMagnitude < 0.0001f)
            {
                return new Vector3(stop.x, to.y, stop.z);
            }
            wallNormal.Normalize();

            // Slide the remaining horizontal intent along the wall instead of dead-stopping.
            Vector3 remainder = step - Vector3.Dot(step, wallNormal) * wallNormal;
            // Only the wall-parallel part of the full step is kept, at 85%. A step (1,0,1) against
            // a wall facing -X slides 0.85 along Z, while a head-on step slides nothing.
            Vector3 adjusted = stop + remainder * 0.85f;
            return new Vector3(adjusted.x, to.y, adjusted.z);
        }

        // --- Local blast visual -----------------------------------------------
        // SpawnBlast instantiates a vanilla explosion prefab (preferring one named like a
        // rocket), activates it and plays its ParticleSystems explicitly.
        private static GameObject _rocketBoom;
        private static bool _rocketBoomResolved;

        // Shared prefab resolve for SpawnBlast / SpawnVisualBlast, cached after the first call.
        internal static GameObject ResolveRocketBoom()
        {
            if (_rocketBoomResolved)
            {
                return _rocketBoom;
            }
            // The flag is set before the lookup, so a failed lookup is cached as null and never
            // retried.
            _rocketBoomResolved = true;
            var explosions = Utilities.explosions;
            if (explosions == null || explosions.Length == 0)
            {
                CarLog.Warn("[Boom] no vanilla explosions in the database");
                return null;
            }
            // Prefer a prefab named like the rocket over the generic blast.
            string[] tags = { "rocket", "bazooka", "rpg", "launcher", "grenade", "bomb", "barrel" };
            // Tags are tried in priority order across the whole list. Any "rocket" prefab wins
            // over every "bazooka" one, whatever the array order.
            for (int t = 0; t < tags.Length && _rocketBoom == null; t++)
            {
                for (int i = 0; i < explosions.Length; i++)
                {
                    var e = explosions[i];
                    if (e == null || e.gameObject == null)
                    {
                        continue;
                    }
                    string n = e.gameObject.name.ToLowerInvariant();
                    if (n.Contains(tags[t]))
                    {
                        _rocketBoom = e.gameObject;
                        break;
                    }
                }
            }
            // With no tag match, the first entry is used. If that entry is null, the result stays
            // null.
            if (_rocketBoom == null && explosions[0] != null)
            {
                _rocketBoom = explosions[0].gameObject;
            }
            CarLog.Log("[Boom] rocket explosion = "
                + (_rocketBoom != null ? _rocketBoom.name : "none"));
            return _rocketBoom;
        }

        internal static void SpawnBlast(Vector3 at, float scale)
        {
            GameObject prefab = ResolveRocketBoom();
            if (prefab == null)
            {
                return;
            }
            GameObject go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
            // Full blasts are never scaled below 1, while SpawnVisualBlast allows down to 0.25.
            go.transform.localScale = Vector3.one * Mathf.Max(1f, scale);
            go.SetActive(true); // prefab assets can ship disabled
            var ps = go.GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < ps.Length; i++)
            {
                // Each system is cleared before Play, so every instance starts from an empty
                // emitter.
                ps[i].Clear(true);
                ps[i].Play(true);
            }
            UnityEngine.Object.Destroy(go, 8f);
        }

        // Visual-only blast: the prefab's Explosion modules are disabled before it is
        // activated, so only its particles play.
        internal static void SpawnVisualBlast(Vector3 at, float scale)
        {
            GameObject prefab = ResolveRocketBoom();
            if (prefab == null)
            {
                return;
            }
            GameObject go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
            go.transform.localScale = Vector3.one * Mathf.Max(0.25f, scale);
            var mods = go.GetComponentsInChildren<Explosion>(true);
            for (int i = 0; i < mods.Length; i++)
            {
                mods[i].enabled = false;
            }
            go.SetActive(true);
            var ps = go.GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < ps.Length; i++)
            {
                ps[i].Clear(true);
                ps[i].Play(true);
            }
            UnityEngine.Object.Destroy(go, 3f);
        }
    }

    [HarmonyPatch(typeof(RigidbodyHolder), "Start")]
    public static class CarHolderStartPatch
    {
        public static void Prefix(RigidbodyHolder __instance)
        {
            // This falls back to the parent Unit when data or data.unit is null.
            Unit unit = __instance.data != null && __instance.data.unit != null
                ? __instance.data.unit
                : __instance.GetComponentInParent<Unit>();
            // Random rigidbody sizing would throw every part apart on attach.
            if (unit != null && (CarContent.IsCarBlueprint(unit.unitBlueprint)
                || CarContent.IsGundamBlueprint(unit.unitBlueprint)
                || CarContent.IsStrikeFreedomBlueprint(unit.unitBlueprint)
                || CarContent.IsZakuBlueprint(unit.unitBlueprint)
                || CarContent.IsZakuIIIBlueprint(unit.unitBlueprint)))
            {
                __instance.randomizeRigidbodySizes = false;
            }
        }
    }

    [HarmonyPatch(typeof(Unit), "Start")]
    public static class CarUnitStartPatch
    {
        public static void Postfix(Unit __instance)
        {
            UnitBlueprint bp = __instance.unitBlueprint;
            // Robot blueprints are tested before the car test, and at most one rig type is added.
            // A rig of that type that is already present is kept.
            if (CarContent.IsGundamBlueprint(bp))
            {
                if (__instance.GetComponent<GundamRig>() == null)
                {
                    __instance.gameObject.AddComponent<GundamRig>();
                }
            }
            else if (CarContent.IsStrikeFreedomBlueprint(bp))
            {
                if (__instance.GetComponent<StrikeFreedomRig>() == null)
                {
                    __instance.gameObject.AddComponent<StrikeFreedomRig>();
                }
            }
            else if (CarContent.IsZakuBlueprint(bp))
            {
                if (__instance.GetComponent<ZakuRig>() == null)
                {
                    __instance.gameObject.AddComponent<ZakuRig>();
                }
            }
            else if (CarContent.IsZakuIIIBlueprint(bp))
            {
                if (__instance.GetComponent<ZakuIIIRig>() == null)
                {
                    __instance.gameObject.AddComponent<ZakuIIIRig>();
                }
            }
            else if (CarContent.IsCarBlueprint(bp))
            {
                if (__instance.GetComponent<CarRig>() == null)
                {
                    __instance.gameObject.AddComponent<CarRig>();
                }
            }
        }
    }

    // Mod-owned drive rigs: CarRig (cars), GundamRig (Gundam), and the per-model rigs for
    // Strike Freedom, Zaku, and Zaku III. MovementHandler, Balance and the DataHandler
    // batched updates are skipped for converted units — those rigs own their movement.
    [HarmonyPatch(typeof(MovementHandler), "BatchedFixedUpdate")]
    public static class CarMovementPatch
    {
        /// <summary>
        /// Returning false makes Harmony skip the original, so converted units lose the vanilla
        /// movement step.
        /// </summary>
        public static bool Prefix(MovementHandler __instance)
        {
            return !CarHooks.IsConvertedRig(__instance.data);
        }
    }

    [HarmonyPatch(typeof(Balance), "BatchedUpdate")]
    public static class CarBalancePatch
    {
        public static bool Prefix(Balance __instance)
        {
            // Walk up to find which rig owns this Balance.
            Unit unit = __instance.GetComponentInParent<Unit>();
            var car = CarRig.Of(unit);
            var gundam = GundamRig.Of(unit);
            var sf = StrikeFreedomRig.Of(unit);
            var za = ZakuRig.Of(unit);
            var za3 = ZakuIIIRig.Of(unit);
            // The original runs only when no rig on the unit is converted.
            return (car == null || !car.Converted)
                && (gundam == null || !gundam.Converted)
                && (sf == null || !sf.Converted)
                && (za == null || !za.Converted)
                && (za3 == null || !za3.Converted);
        }
    }

    [HarmonyPatch(typeof(DataHandler), "BatchedUpdate")]
    public static class CarDataUpdatePatch
    {
        public static bool Prefix(DataHandler __instance)
        {
            // This uses the same gate as the movement patch. Converted units get neither
            // DataHandler batched update, so their ground fields are left to PushNavGround.
            return !CarHooks.IsConvertedRig(__instance);
        }
    }

    [HarmonyPatch(typeof(DataHandler), "BatchedFixedUpdate")]
    public static class CarDataFixedPatch
    {
        public static bool Prefix(DataHandler __instance)
        {
            return !CarHooks.IsConvertedRig(__instance);
        }
    }
}
