// Stand-in for the ModdingForDummies modding library (not available here): Mod.CreateFaction, ModFaction.NewUnit and
// ModUnit write into the game stand-in's database (ModUnit only the stats Spawn uses; it keeps the others itself);
// Utilities forwards to Landfall.TABS.VanillaContent.
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using Landfall.TABS;

namespace ModdingForDummies
{
    public class Mod
    {
        public static bool DEV_MODE;

        public static TABSSimp.ModFaction CreateFaction(string name, Sprite icon)
        {
            Faction f = new Faction { name = name };
            f.Entity.Name = name;
            f.Entity.SpriteIcon = icon;
            VanillaContent.AddFaction(f);
            return new TABSSimp.ModFaction(f);
        }
    }

    public static class Utilities
    {
        public static string rootPath;

        public static LandfallContentDatabase database
        {
            get { return VanillaContent.Database; }
        }

        public static DM.ContentDatabase fullDatabase
        {
            get { return VanillaContent.FullDatabase; }
        }

        public static Explosion[] explosions
        {
            get { return VanillaContent.Explosions; }
        }

        public static UnitBlueprint GetUnit(string name)
        {
            if (database == null) return null;
            foreach (UnitBlueprint bp in database.GetUnitBlueprints())
                if (bp != null && bp.Entity != null && bp.Entity.Name == name) return bp;
            foreach (UnitBlueprint bp in database.GetUnitBlueprints())
                if (bp != null && bp.name == name) return bp;
            return null;
        }

        public static Color HexColor(string hex)
        {
            string h = (hex ?? "").TrimStart('#');
            if (h.Length != 6 && h.Length != 8) return Color.white;
            uint v;
            if (!uint.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v)) return Color.white;
            if (h.Length == 6) v = (v << 8) | 0xFF;
            return new Color((v >> 24 & 0xFF) / 255f, (v >> 16 & 0xFF) / 255f, (v >> 8 & 0xFF) / 255f, (v & 0xFF) / 255f);
        }
    }
}

namespace ModdingForDummies.AssetManagement
{
    public static class AssetImporter
    {
        public static void Initialize()
        {
        }
    }
}

namespace ModdingForDummies.TABSSimp
{
    public class ModFaction
    {
        public Faction internalObject;

        internal ModFaction(Faction faction)
        {
            internalObject = faction;
        }

        public bool Visible { get; set; }

        public Sprite Icon
        {
            get { return internalObject.Entity.SpriteIcon; }
            set { internalObject.Entity.SpriteIcon = value; }
        }

        public void ColorInternal(int index, Color color, float unused)
        {
        }

        // A new blueprint (shaped like baseUnit, else a plain humanoid) named exactly `name`, added to this faction.
        public ModUnit NewUnit(string name, UnitBlueprint baseUnit)
        {
            UnitBlueprint bp = new UnitBlueprint(name, baseUnit != null ? baseUnit.layout : UnitBlueprint.BodyLayout.Humanoid);
            VanillaContent.AddUnit(bp);
            List<UnitBlueprint> units = new List<UnitBlueprint>(internalObject.Units ?? new UnitBlueprint[0]);
            units.Add(bp);
            internalObject.Units = units.ToArray();
            return new ModUnit(bp);
        }
    }

    public class ModUnit
    {
        public UnitBlueprint internalObject;

        internal ModUnit(UnitBlueprint bp)
        {
            internalObject = bp;
        }

        public float Health
        {
            get { return internalObject.health; }
            set { internalObject.health = value; }
        }

        public int Cost { get; set; }

        public float Mass
        {
            get { return internalObject.massMultiplier; }
            set { internalObject.massMultiplier = value; }
        }

        public float Size
        {
            get { return internalObject.sizeMultiplier; }
            set { internalObject.sizeMultiplier = value; }
        }

        public float Balance { get; set; }

        public float BalanceStrength { get; set; }

        public float Speed
        {
            get { return internalObject.movementSpeedMultiplier; }
            set { internalObject.movementSpeedMultiplier = value; }
        }

        public float TurnSpeed
        {
            get { return internalObject.turnSpeed; }
            set { internalObject.turnSpeed = value; }
        }

        public float Priority { get; set; }

        public Sprite Icon
        {
            get { return internalObject.Entity.SpriteIcon; }
            set { internalObject.Entity.SpriteIcon = value; }
        }
    }
}
