/*
 * Registers the mod's faction and units with the game's content database and tells which spawned
 * blueprint belongs to which driveable profile. The static constructor builds the car profile list
 * once and attaches the trailer profile to the entry whose Key is "dayun". Build then creates the
 * faction, one unit per car profile and four mech units. It moves each unit, and finally the
 * faction, onto fixed DatabaseIDs by editing private dictionaries through reflection. Every lookup
 * compares the blueprint's entity name with the registered unit names, so those names must stay
 * unique and identical between Build and the checks.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using DM;
using Landfall.TABS;
using ModdingForDummies;
using ModdingForDummies.TABSSimp;
using UnityEngine;

namespace HorizonCar
{
    public static class CarContent
    {
        public const string FactionName = "地平线驾驶汽车";
        /// <summary>
        /// Used as the faction's fixed database id in Build's final re-key step.
        /// </summary>
        public const int FactionId = 2026100901;

        /// <summary>
        /// Null until Build runs.
        /// </summary>
        public static ModFaction Faction;

        // 大运拖车：单独的载具+炮台，挂在大运卡车上使用（不是可建造单位）。
        public static readonly CarProfile DaYunTrailer;

        /// <summary>
        /// Holds only the eight buildable car profiles; the trailer is kept out, so ProfileOf and
        /// ProfileByName never return it.
        /// </summary>
        static readonly List<CarProfile> _profiles;

        /// <summary>
        /// Runs once, before the first use of any member, so the trailer is attached before Build
        /// or any lookup reads the list.
        /// </summary>
        static CarContent()
        {
            // Created first because the loop below stores it on the matching profile.
            DaYunTrailer = CarProfile.DaYunTrailer();

            _profiles = new List<CarProfile>
            {
                CarProfile.McLaren(),
                CarProfile.Taycan(),
                CarProfile.Amg(),
                CarProfile.F8(),
                CarProfile.Tesla(),
                CarProfile.G63(),
                CarProfile.HuracanEvo(),
                CarProfile.DaYun()
            };
            // 只有大运能挂拖车：把拖车挂到对应的载体档案上
            for (int i = 0; i < _profiles.Count; i++)
                if (_profiles[i].Key == "dayun") _profiles[i].TrailerProfile = DaYunTrailer;
        }

        /// <summary>Unit / car profiles only (excludes the trailer turret).</summary>
        public static IList<CarProfile> Profiles => _profiles;

        /// <summary>
        /// Order matters: each unit is re-keyed right after it is created, and the faction is
        /// re-keyed only after all units exist.
        /// </summary>
        public static void Build()
        {
            // Clears Mod.DEV_MODE before any content is created.
            new CarModBoot().Boot();

            Faction = Mod.CreateFaction(FactionName, null);
            Faction.Visible = true;
            Faction.ColorInternal(0, Utilities.HexColor("#FF7A1A"), 0f);
            Faction.Icon = CarIcon.Make();

            // Collects ids across cars and mechs. A duplicate is only logged and the unit is still
            // registered; because ReKeyUnit assigns by indexer, the later unit then replaces the
            // earlier one under that id.
            var seen = new HashSet<int>();

            foreach (CarProfile p in _profiles)
            {
                // fail loud on id collisions or the wrong car spawns when another
                // unit shares the id
                if (!seen.Add(p.UnitId))
                    CarLog.Error("DUPLICATE unit id " + p.UnitId + " (" + p.UnitName
                        + "): another unit already owns it, placing this one will spawn the wrong unit");

                ModUnit unit = Faction.NewUnit(p.UnitName, null);
                unit.Health = p.Health;
                unit.Cost = p.Cost;
                // Mass, size, balance, speed and priority are the same fixed values for every car
                // unit; only name, health, cost and icon come from the profile.
                unit.Mass = 9f;
                unit.Size = 1f;
                unit.Balance = 10f;
                unit.BalanceStrength = 10f;
                unit.Speed = 0f;
                unit.TurnSpeed = 0f;
                unit.Priority = 5f;
                // per-car emblem
                unit.Icon = CarIcon.MakeCar(p);

                // Replaces the generated id with (mod id -2, UnitId) in both lookups.
                ReKeyUnit(unit.internalObject, MakeId(p.UnitId));
                CarLog.Log("Unit registered: " + p.UnitName + " id=" + p.UnitId);
            }

            // 可驾驶的独角兽高达
            if (!seen.Add(GundamProfile.UnitId))
                CarLog.Error("DUPLICATE unit id " + GundamProfile.UnitId + " (独角兽高达（可驾驶）): another unit already owns it, placing this one will spawn the wrong unit");
            // The mech units repeat the car registration using their own static profile classes.
            // The names passed here are the exact strings the matching Is...Blueprint checks
            // compare, so both must change together.
            var unicorn = Faction.NewUnit("独角兽高达（可驾驶）", null);
            unicorn.Health = GundamProfile.Health;
            unicorn.Cost = GundamProfile.Cost;
            unicorn.Mass = 9f;
            unicorn.Size = 1f;
            unicorn.Balance = 10f;
            unicorn.BalanceStrength = 10f;
            unicorn.Speed = 0f;
            unicorn.TurnSpeed = 0f;
            unicorn.Priority = 5f;
            unicorn.Icon = CarIcon.MakeGundam();
            ReKeyUnit(unicorn.internalObject, MakeId(GundamProfile.UnitId));
            CarLog.Log("Unit registered: 独角兽高达（可驾驶） id=" + GundamProfile.UnitId);

            // Strike Freedom — driveable
            if (!seen.Add(StrikeFreedomProfile.UnitId))
                CarLog.Error("DUPLICATE unit id " + StrikeFreedomProfile.UnitId + " (强袭自由高达（可驾驶）): another unit already owns it, placing this one will spawn the wrong unit");
            var strikeFreedom = Faction.NewUnit("强袭自由高达（可驾驶）", null);
            strikeFreedom.Health = StrikeFreedomProfile.Health;
            strikeFreedom.Cost = StrikeFreedomProfile.Cost;
            strikeFreedom.Mass = 9f;
            strikeFreedom.Size = 1f;
            strikeFreedom.Balance = 10f;
            strikeFreedom.BalanceStrength = 10f;
            strikeFreedom.Speed = 0f;
            strikeFreedom.TurnSpeed = 0f;
            strikeFreedom.Priority = 5f;
            strikeFreedom.Icon = CarIcon.MakeStrikeFreedom();
            ReKeyUnit(strikeFreedom.internalObject, MakeId(StrikeFreedomProfile.UnitId));
            CarLog.Log("Unit registered: 强袭自由高达（可驾驶） id=" + StrikeFreedomProfile.UnitId);

            // Zaku II — driveable
            if (!seen.Add(ZakuProfile.UnitId))
                CarLog.Error("DUPLICATE unit id " + ZakuProfile.UnitId + " (扎古II（可驾驶）): another unit already owns it, placing this one will spawn the wrong unit");
            var zakuII = Faction.NewUnit("扎古II（可驾驶）", null);
            zakuII.Health = ZakuProfile.Health;
            zakuII.Cost = ZakuProfile.Cost;
            zakuII.Mass = 9f;
            zakuII.Size = 1f;
            zakuII.Balance = 10f;
            zakuII.BalanceStrength = 10f;
            zakuII.Speed = 0f;
            zakuII.TurnSpeed = 0f;
            zakuII.Priority = 5f;
            zakuII.Icon = CarIcon.MakeZaku();
            ReKeyUnit(zakuII.internalObject, MakeId(ZakuProfile.UnitId));
            CarLog.Log("Unit registered: 扎古II（可驾驶） id=" + ZakuProfile.UnitId);

            // Zaku III — driveable
            if (!seen.Add(ZakuIIIProfile.UnitId))
                CarLog.Error("DUPLICATE unit id " + ZakuIIIProfile.UnitId + " (扎古III（可驾驶）): another unit already owns it, placing this one will spawn the wrong unit");
            var zakuIII = Faction.NewUnit("扎古III（可驾驶）", null);
            zakuIII.Health = ZakuIIIProfile.Health;    // a bit sturdier than ZakuII (bigger mech)
            zakuIII.Cost = ZakuIIIProfile.Cost;
            // Mass 10 makes this the only unit in the faction heavier than 9.
            zakuIII.Mass = 10f;
            zakuIII.Size = 1f;
            zakuIII.Balance = 10f;
            zakuIII.BalanceStrength = 10f;
            zakuIII.Speed = 0f;
            zakuIII.TurnSpeed = 0f;
            zakuIII.Priority = 5f;
            zakuIII.Icon = CarIcon.MakeZakuIII();
            ReKeyUnit(zakuIII.internalObject, MakeId(ZakuIIIProfile.UnitId));
            CarLog.Log("Unit registered: 扎古III（可驾驶） id=" + ZakuIIIProfile.UnitId);

            // Runs last, after every unit, and uses the faction's own fixed id.
            ReKeyFaction(Faction.internalObject, MakeId(FactionId));
            // The logged count is the car profiles plus the four hand-registered mechs.
            CarLog.Log("Faction registered with " + _profiles.Count + " car units + 4 mechs: " + FactionName);
        }

        /// <summary>Is this shell the driveable unicorn Gundam? (drive-input gate)</summary>
        public static bool IsGundamBlueprint(UnitBlueprint bp)
        {
            // Exact name match; a null blueprint or entity yields false instead of throwing.
            return bp != null && bp.Entity != null
                && bp.Entity.Name == "独角兽高达（可驾驶）";
        }

        /// <summary>Is this shell the driveable Strike Freedom? (drive-input gate)</summary>
        public static bool IsStrikeFreedomBlueprint(UnitBlueprint bp)
        {
            return bp != null && bp.Entity != null
                && bp.Entity.Name == "强袭自由高达（可驾驶）";
        }

        /// <summary>Is this shell the driveable Zaku II? (drive-input gate)</summary>
        public static bool IsZakuBlueprint(UnitBlueprint bp)
        {
            return bp != null && bp.Entity != null
                && bp.Entity.Name == "扎古II（可驾驶）";
        }

        /// <summary>Is this shell the driveable Zaku III? (drive-input gate)</summary>
        public static bool IsZakuIIIBlueprint(UnitBlueprint bp)
        {
            return bp != null && bp.Entity != null
                && bp.Entity.Name == "扎古III（可驾驶）";
        }

        /// <summary>Is this shell any driveable mech (SF / ZakuII / ZakuIII / unicorn)?</summary>
        public static bool IsAnyMechBlueprint(UnitBlueprint bp)
        {
            // True for any of the four mech names; cars are covered separately by IsCarBlueprint.
            return IsGundamBlueprint(bp) || IsStrikeFreedomBlueprint(bp)
                || IsZakuBlueprint(bp) || IsZakuIIIBlueprint(bp);
        }

        /// <summary>Is this shell one of our driveable cars?</summary>
        public static bool IsCarBlueprint(UnitBlueprint bp)
        {
            return ProfileOf(bp) != null;
        }

        public static CarProfile ProfileOf(UnitBlueprint bp)
        {
            // Linear scan over the eight profiles; the first profile whose UnitName equals the
            // entity name wins.
            if (bp == null || bp.Entity == null) return null;
            string name = bp.Entity.Name;
            for (int i = 0; i < _profiles.Count; i++)
                if (_profiles[i].UnitName == name) return _profiles[i];
            return null;
        }

        /// <summary>Resolve a car profile by its UnitName (e.g. on trailer attach).</summary>
        public static CarProfile ProfileByName(string name)
        {
            // Same scan without a blueprint; returns null when no profile matches.
            for (int i = 0; i < _profiles.Count; i++)
                if (_profiles[i].UnitName == name) return _profiles[i];
            return null;
        }

        static DatabaseID MakeId(int id)
        {
            // Every id this file assigns uses mod id -2, so only m_ID tells units and the faction
            // apart.
            return new DatabaseID { m_modID = -2, m_ID = id };
        }

        static Dictionary<DatabaseID, UnityEngine.Object> NonStreamable()
        {
            // Reads a private field by reflection on each call; if the field is absent, GetField
            // returns null and the GetValue call throws.
            return (Dictionary<DatabaseID, UnityEngine.Object>)typeof(AssetLoader)
                .GetField("m_nonStreamableAssets", BindingFlags.Instance | BindingFlags.NonPublic)
                .GetValue(Utilities.fullDatabase.AssetLoader);
        }

        static Dictionary<DatabaseID, UnitBlueprint> UnitDict()
        {
            // Fetches the database's private unit dictionary the same way.
            return (Dictionary<DatabaseID, UnitBlueprint>)typeof(LandfallContentDatabase)
                .GetField("m_unitBlueprints", BindingFlags.Instance | BindingFlags.NonPublic)
                .GetValue(Utilities.database);
        }

        static Dictionary<DatabaseID, Landfall.TABS.Faction> FactionDict()
        {
            // Fetches the database's private faction dictionary the same way.
            return (Dictionary<DatabaseID, Landfall.TABS.Faction>)typeof(LandfallContentDatabase)
                .GetField("m_factions", BindingFlags.Instance | BindingFlags.NonPublic)
                .GetValue(Utilities.database);
        }

        /// <summary>Move a unit to a fixed id in the database lookups.</summary>
        static void ReKeyUnit(UnitBlueprint unit, DatabaseID id)
        {
            // The old key is captured before the GUID changes, since both dictionaries are keyed
            // by it.
            DatabaseID old = unit.Entity.GUID;
            var units = UnitDict();
            var assets = NonStreamable();
            units.Remove(old);
            assets.Remove(old);
            // Removal happens first so no stale entry stays under the old id; the indexer
            // assignments then overwrite anything already stored at the new id.
            unit.Entity.GUID = id;
            units[id] = unit;
            assets[id] = unit;
        }

        /// <summary>Move the faction to a fixed id in the database lookups.</summary>
        static void ReKeyFaction(Landfall.TABS.Faction faction, DatabaseID id)
        {
            // Same steps as ReKeyUnit, applied to the faction dictionary.
            DatabaseID old = faction.Entity.GUID;
            var factions = FactionDict();
            var assets = NonStreamable();
            factions.Remove(old);
            assets.Remove(old);
            faction.Entity.GUID = id;
            factions[id] = faction;
            assets[id] = faction;
        }

        /// <summary>
        /// Instantiated in Build only to run Boot.
        /// </summary>
        class CarModBoot : Mod
        {
            public void Boot()
            {
                // never force Dev mode
                Mod.DEV_MODE = false;
            }
        }
    }
}
