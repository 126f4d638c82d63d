// Stand-in for the game's content database (game not available here): DatabaseID keys, the database entity of
// blueprints and factions, LandfallContentDatabase with its private lookups, DM's AssetLoader, and
// VanillaContent, the stand-in-only start that fills them with a few vanilla units and the explosion prefabs.
using System.Collections.Generic;
using UnityEngine;

namespace Landfall.TABS
{
    public struct DatabaseID
    {
        public int m_modID;
        public int m_ID;

        public DatabaseID(int modID, int id) { m_modID = modID; m_ID = id; }

        public bool Equals(DatabaseID other) { return m_modID == other.m_modID && m_ID == other.m_ID; }
        public override bool Equals(object obj) { return obj is DatabaseID && Equals((DatabaseID)obj); }
        public override int GetHashCode() { return m_modID * 397 ^ m_ID; }
    }

    public class DatabaseEntity
    {
        public string Name = "";
        public DatabaseID GUID;
        public Sprite SpriteIcon;
    }

    public class Faction : Object
    {
        public DatabaseEntity Entity = new DatabaseEntity();
        public UnitBlueprint[] Units = new UnitBlueprint[0];
    }

    public class LandfallContentDatabase
    {
        Dictionary<DatabaseID, UnitBlueprint> m_unitBlueprints = new Dictionary<DatabaseID, UnitBlueprint>();
        Dictionary<DatabaseID, Faction> m_factions = new Dictionary<DatabaseID, Faction>();

        public IEnumerable<UnitBlueprint> GetUnitBlueprints() { return new List<UnitBlueprint>(m_unitBlueprints.Values); }

        internal void Add(UnitBlueprint bp) { m_unitBlueprints[bp.Entity.GUID] = bp; }
        internal void Add(Faction f) { m_factions[f.Entity.GUID] = f; }
    }

    public static class VanillaContent
    {
        public static LandfallContentDatabase Database;
        public static DM.ContentDatabase FullDatabase;
        public static Explosion[] Explosions;
        static int _nextId = 1000;
        static UnitBlueprint _knight;

        // Fills the database once (again if a host reset destroyed its blueprints) and remakes lost explosion prefabs.
        public static void Install()
        {
            if (Database == null || _knight == null)
            {
                Database = new LandfallContentDatabase();
                FullDatabase = new DM.ContentDatabase();
                var knight = _knight = AddUnit(new UnitBlueprint("Knight", UnitBlueprint.BodyLayout.Humanoid)
                    { health = 400f, attackDamage = 60f, attackRange = 1.3f, movementSpeedMultiplier = 1f });
                var tank = AddUnit(new UnitBlueprint("Tank", UnitBlueprint.BodyLayout.Vehicle)
                    { health = 2500f, massMultiplier = 20f, attackDamage = 120f, attackRange = 12f, movementSpeedMultiplier = 0.6f });
                var cthulhu = AddUnit(new UnitBlueprint("Cthulhu", UnitBlueprint.BodyLayout.Humanoid)
                    { health = 60000f, sizeMultiplier = 4f, massMultiplier = 50f, attackDamage = 900f, attackRange = 3f, movementSpeedMultiplier = 0.8f });
                var medieval = new Faction { name = "Medieval", Units = new[] { knight } };
                medieval.Entity.Name = "Medieval";
                AddFaction(medieval);
                var secret = new Faction { name = "Secret", Units = new[] { tank, cthulhu } };
                secret.Entity.Name = "Secret";
                AddFaction(secret);
            }
            bool missing = Explosions == null;
            if (!missing)
                foreach (Explosion e in Explosions)
                    if (e == null) missing = true;
            if (missing)
                Explosions = new[]
                {
                    Explosion.MakeTemplate("Explosion_Rocket", 4f, 250f, 12f),
                    Explosion.MakeTemplate("Explosion_Bomb", 6f, 400f, 16f)
                };
            UnitBatchDriver.Ensure();
        }

        // Gives the blueprint a fresh GUID and registers it in the unit lookup and the asset loader.
        public static UnitBlueprint AddUnit(UnitBlueprint bp)
        {
            if (Database == null) Install();
            if (bp.Entity == null) bp.Entity = new DatabaseEntity { Name = bp.name };
            bp.Entity.GUID = new DatabaseID(-1, _nextId++);
            Database.Add(bp);
            FullDatabase.AssetLoader.Add(bp.Entity.GUID, bp);
            return bp;
        }

        public static Faction AddFaction(Faction f)
        {
            if (Database == null) Install();
            if (f.Entity == null) f.Entity = new DatabaseEntity { Name = f.name };
            f.Entity.GUID = new DatabaseID(-1, _nextId++);
            Database.Add(f);
            FullDatabase.AssetLoader.Add(f.Entity.GUID, f);
            return f;
        }
    }
}

namespace DM
{
    public class AssetLoader
    {
        Dictionary<Landfall.TABS.DatabaseID, Object> m_nonStreamableAssets = new Dictionary<Landfall.TABS.DatabaseID, Object>();

        internal void Add(Landfall.TABS.DatabaseID id, Object asset) { m_nonStreamableAssets[id] = asset; }
    }

    public class ContentDatabase
    {
        public AssetLoader AssetLoader { get; } = new AssetLoader();
    }
}
