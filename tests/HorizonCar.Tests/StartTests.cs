/*
 * Checks two start-up outcomes in the running game. First, it reads the content database's private
 * unit and faction tables by reflection to confirm that the plug-in's faction, its twelve
 * blueprints and its Harmony patch on Unit.Start are in place. Second, it feeds a script in which
 * three bad commands are each refused and the fourth still runs.
 */
using System.Collections;
using System.Reflection;
using HarmonyLib;
using Landfall.TABS;
using Xunit;

public class StartTests : GameTest
{
    public StartTests(GameFixture game) : base(game) { }

    [Fact]
    public void LoadingThePluginRegistersTheFactionItsUnitsAndThePatches()
    {
        LandfallContentDatabase db = ModdingForDummies.Utilities.database;
        // The tables are private instance fields, so reflection reads them. Both are keyed by
        // DatabaseID with -2 as the first part, and a key that is absent yields null, which fails
        // at the first member access below.
        var units = (IDictionary)typeof(LandfallContentDatabase).GetField("m_unitBlueprints", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(db);
        var factions = (IDictionary)typeof(LandfallContentDatabase).GetField("m_factions", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(db);
        var faction = (Faction)factions[new DatabaseID(-2, 2026100901)];
        Assert.Equal(HorizonCar.CarContent.FactionName, faction.Entity.Name);
        Assert.NotNull(faction.Entity.SpriteIcon);
        var ids = new[] { 2026100902, 2026100903, 2026100904, 2026100905, 2026100906, 2026100908, 2026100909, 2026100910,
                          2026100907, 2026100911, 2026103001, 2026103002 };
        foreach (int id in ids)
        {
            var bp = (UnitBlueprint)units[new DatabaseID(-2, id)];
            Assert.NotNull(bp.Entity.SpriteIcon);
            Assert.Contains(bp, faction.Units);
        }
        // Each of the twelve distinct IDs is a member, and the length is also twelve, so the
        // faction holds exactly these units and no others.
        Assert.Equal(12, faction.Units.Length);
        Patches start = Harmony.GetPatchInfo(AccessTools.Method(typeof(Unit), "Start"));
        // Owners lists the Harmony IDs that patched Unit.Start, so this ties the patch to the
        // plug-in's own Harmony instance.
        Assert.Contains("com.horizon.drivecar.harmony", start.Owners);
    }

    [Fact]
    public void AWrongCommandIsRefusedAndTheNextOneStillRuns()
    {
        // All five commands go to one Run call. The Knight can only show up in the status output
        // if none of the three refusals ended the script.
        string output = Run("place NoSuchUnit 0 0", "possess 7", "press NoSuchKey", "place Knight 0 0 blue", "status");
        Assert.Contains("refused: no unit named NoSuchUnit", output);
        Assert.Contains("refused: no unit 7", output);
        Assert.Contains("refused: no key NoSuchKey", output);
        Assert.Contains("0 Knight Blue", output);
    }
}
