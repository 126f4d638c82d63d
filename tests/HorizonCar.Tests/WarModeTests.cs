/*
 * Drives the war mode through its three keys. F1 names the player and toggles the panels, F2
 * checks the setup and starts the waves, and F3 ends the war. Each test replaces the mode
 * component with a fresh one after writing or deleting the score file, because the new component
 * reads that file when it starts. StartWar gives a named player, one red mech at index 0 and the
 * first wave after the countdown. Dispose, which xUnit calls after each test, ends any war still
 * marked running and leaves a fresh mode with no score file for the next test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HorizonCar;
using Landfall.TABS;
using Landfall.TABS.GameState;
using UnityEngine;
using Xunit;

// Gundam war mode (F1/F2/F3). Each test starts the mode afresh as the plug-in adds it (the mode reads the score
// file in Awake), so the name and the leaderboard come from the file the test leaves in the game folder.
public class WarModeTests : GameTest, IDisposable
{
    const string Mech = "独角兽高达（可驾驶）";
    /// <summary>
    /// The file holds one entry per line as a name, a tab and an integer score.
    /// </summary>
    string ScoreFile => Path.Combine(Game.GameDir, "gundam_war_scores.txt");

    public WarModeTests(GameFixture game) : base(game) { }

    // Ends a war still running and leaves a fresh mode (no name, panels hidden), as after a start.
    public void Dispose()
    {
        // A running war is ended with F3 first, so the next test starts in placement with no blue
        // wave left over.
        if (GundamWarMode.BlockWinner) Run("press F3", "wait 0.1");
        StartMode(null);
    }

    // "The next start": the plug-in's manager object gets a fresh GundamWarMode, as HorizonCarPlugin adds it.
    void StartMode(string scores)
    {
        // File.Delete does not throw when the file is absent, so a null score text always leaves
        // no file behind.
        if (scores == null) File.Delete(ScoreFile);
        else File.WriteAllText(ScoreFile, scores);
        GundamWarMode old = UnityEngine.Object.FindObjectOfType<GundamWarMode>();
        GameObject manager = old.gameObject;
        // DestroyImmediate removes the old component at once, so only the new one is left on the
        // manager object. The short run that follows lets the new one start and read the file.
        UnityEngine.Object.DestroyImmediate(old);
        manager.AddComponent<GundamWarMode>();
        Host.Run(0.05f);
    }

    static string Gui() => string.Join("\n", Host.GuiLines);
    static GameState State() => ServiceLocator.GetService<GameStateManager>().GameState;
    static List<Unit> Blue() => Script.Units().Where(u => u.Team == Team.Blue).ToList();

    // Name, a red mech, F2 and the countdown: the first wave is out.
    void StartWar(string name = "Amy")
    {
        StartMode(null);
        // The four-second wait outlasts the countdown, so the first wave has spawned when StartWar
        // returns.
        Run("press F1", "type " + name, "place " + Mech + " 0 0", "press F2", "wait 4");
    }

    [Fact]
    public void F1AsksForANameKeepsItSavesItAndThenTogglesThePanels()
    {
        StartMode(null);
        Run("press F1");
        Assert.Contains("高达战 · 请输入玩家名字", Gui());
        Run("type");
        Assert.Contains("名字不能为空", Gui());
        // An empty name is refused before anything is saved.
        Assert.False(File.Exists(ScoreFile));

        Run("type Amy");
        Assert.Contains("欢迎，Amy！积分：0", Gui());
        Assert.Contains("玩家：Amy", Gui());
        Assert.DoesNotContain("请输入玩家名字", Gui());
        // Confirming a new name with no saved points writes it at 0 straight away.
        Assert.Equal("Amy\t0\n", File.ReadAllText(ScoreFile));

        // Once a name is set, F1 toggles the player and leaderboard panels. The first press hides
        // them, and the next press brings them back without reopening the name prompt.
        Run("press F1", "wait 2.5");
        Assert.DoesNotContain("玩家：Amy", Gui());
        Assert.DoesNotContain("积分排行榜 TOP 10", Gui());
        Run("press F1");
        Assert.Contains("玩家：Amy", Gui());
        Assert.DoesNotContain("请输入玩家名字", Gui());
    }

    [Fact]
    public void CancelClosesTheNamePanelWithNoNameKept()
    {
        StartMode(null);
        Run("press F1", "click 取消");
        Assert.DoesNotContain("请输入玩家名字", Gui());
        // Run returns the command output. Clicking the button again is refused because it is no
        // longer drawn.
        Assert.Contains("refused: no button 取消 drawn", Run("click 取消"));
        Run("press F2");
        Assert.Contains("请先按 F1 取一个名字", Gui());
        Assert.False(File.Exists(ScoreFile));
    }

    [Fact]
    public void TheNextStartDrawsTheTopTenFromTheSavedFileAndTheNameInheritsItsPoints()
    {
        // Eleven entries P01 to P11 score 100 to 1100, followed by Bob and three malformed lines.
        string file = string.Concat(Enumerable.Range(1, 11).Select(i => "P" + i.ToString("00") + "\t" + i * 100 + "\n"))
            + "Bob\t1100\nno tab here\n\t50\nCy\tlots\n";
        StartMode(file);
        // Twelve entries load: the eleven P lines and Bob. The line without a tab, the line with
        // an empty name and the line with a non-numeric score are all dropped.
        Assert.True(Logged("[War] loaded 12 leaderboard entries"));

        Run("press F1", "type P05");
        List<string> gui = Host.GuiLines;
        Assert.Contains("积分：500", gui);
        Assert.Contains("欢迎，P05！积分：500", gui);
        int top = gui.IndexOf("积分排行榜 TOP 10");
        // Bob and P11 tie at 1100, and Bob is expected first even though P11 comes earlier in the
        // file.
        Assert.Equal(new[] { "1. Bob", "1100", "2. P11", "1100", "3. P10", "1000" }, gui.Skip(top + 1).Take(6));
        Assert.Contains("10. P03", gui);
        Assert.DoesNotContain("11. P02", gui);
        // P01 at 100 is twelfth, so it falls outside the top ten, and Cy never loaded at all.
        Assert.DoesNotContain(gui, l => l.Contains("P01") || l.Contains("Cy"));
        // The confirm rewrote the file: the bad lines are gone, the entries kept.
        string saved = File.ReadAllText(ScoreFile);
        Assert.Contains("P05\t500\n", saved);
        Assert.DoesNotContain("no tab", saved);
        // The rewrite keeps the same twelve lines, since P05 already had an entry.
        Assert.Equal(12, saved.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length);
    }

    [Fact]
    public void F2RefusesEachMissingConditionWithItsBanner()
    {
        StartMode(null);
        Run("place " + Mech + " 0 0", "press F2");
        Assert.Contains("请先按 F1 取一个名字", Gui());

        Run("press F1", "type Amy");
        // Campaign state is set for a single F2 press, and the finally block restores Sandbox even
        // if Run throws, so later tests are not left in campaign state.
        CampaignPlayerDataHolder.CurrentGameModeState = GameModeState.Campaign;
        try { Run("press F2"); }
        finally { CampaignPlayerDataHolder.CurrentGameModeState = GameModeState.Sandbox; }
        Assert.Contains("高达战只能在沙盒模式进行", Gui());

        Run("battle", "press F2");
        Assert.Contains("请在布阵阶段按 F2 开始高达战", Gui());
        // The game is returned to placement so that the remaining checks start from the placement
        // phase.
        Run("placement");

        // Clearing the units leaves only the blue Knight, so the red side has no mech.
        GameWorld.ClearUnits();
        Run("place Knight 3 0 blue", "press F2");
        Assert.Contains("玩家方（红方）还没有放置可驾驶机甲", Gui());

        // A red Knight next to the mech makes the player side more than mechs alone.
        Run("place Knight 0 0 red", "place " + Mech + " 5 0", "press F2");
        Assert.Contains("玩家方只能放置可驾驶机甲", Gui());
        Assert.False(GundamWarMode.BlockWinner);
        // None of the refusals starts the war, changes the game state or resolves blueprints.
        Assert.Equal(GameState.PlacementState, State());
        Assert.False(Logged("[War] blueprints"));
    }

    [Fact]
    public void F2PossessesTheRedMechEntersBattleAndCountsDown()
    {
        StartMode(null);
        Run("press F1", "type Amy", "place " + Mech + " 0 0", "press F2");
        Unit mech = UnitAt(0);
        Assert.Equal(GameState.BattleState, State());
        // F2 itself possesses the red mech.
        Assert.Same(mech, CarManager.Instance.CurrentPossessedUnit);
        Assert.True(GundamWarMode.BlockWinner);
        Assert.True(Logged("[War] layout units resolved: 1"));
        Assert.Contains("3 秒后第一波敌人", Gui());
        Run("wait 1");
        Assert.Contains("2 秒后第一波敌人", Gui());
        Assert.Contains("第 — 波 · 按 F3 结束", Gui());
        // During the countdown, no blue unit exists yet.
        Assert.Empty(Blue());
        Run("press F2");
        Assert.Contains("高达战正在进行，按 F3 结束战斗", Gui());
    }

    [Fact]
    public void AWaveWithAKillByThePossessedMechPaysItsPointsAndSavesThemWhileTheWinnerIsHeldBack()
    {
        StartWar();
        List<Unit> tanks = Blue();
        Assert.Equal(10, tanks.Count);
        Assert.Equal(10, Logged().Count(l => l.Contains("[War] wave 1 spawned 坦克 at")));
        // The tanks spawn on a ring between 15 and 21 from the origin, measured in the x–z plane.
        Assert.All(tanks, t => Assert.InRange(new Vector2(t.transform.position.x, t.transform.position.z).magnitude, 15f, 21f));
        Assert.Contains("第 1 / 9 波：10 辆坦克    剩余 10", Gui());

        // Every tank is left with a sliver of health; the mech's missile barrage lands the kills.
        foreach (Unit t in tanks) Run("damage " + Script.Units().IndexOf(t) + " 2490");
        Run("press R", "wait 3");
        Assert.True(Logged("[War] player kill registered on Tank"));
        // Tanks left alive are finished with the damage command. The test expects the wave to pay
        // its 100 points anyway, because one of its kills was the mech's.
        foreach (Unit t in tanks.Where(t => !t.data.Dead)) Run("damage " + Script.Units().IndexOf(t) + " 100");
        Run("wait 0.5");

        Assert.Contains("第 1 波清空，亲自击杀，获得 100 积分（总计 100）", Gui());
        Assert.Contains("积分：100", Host.GuiLines);
        // The new total is saved as soon as the wave pays out.
        Assert.Equal("Amy\t100\n", File.ReadAllText(ScoreFile));
        // The blue side is empty in battle, yet the game decided no winner.
        Assert.False(Logged("[Game] Battle over"));
        Assert.Equal(GameState.BattleState, State());
    }

    [Fact]
    public void NineWavesComeOneAfterAnotherAndWavesClearedWithoutThePlayerPayNothing()
    {
        StartWar();
        string[] firsts = { "坦克", "独角兽高达", "扎古II", "扎古III", "扎古II", "扎古II", "强袭自由高达", "强袭自由高达", "克苏鲁" };
        // Each wave's spawn log starts with the first name in this table, and the live blue count
        // must equal the matching number.
        int[] counts = { 10, 1, 1, 1, 2, 4, 1, 3, 1 };
        for (int wave = 0; wave < 9; wave++)
        {
            List<Unit> blue = Blue().Where(u => !u.data.Dead).ToList();
            Assert.Equal(counts[wave], blue.Count);
            Assert.True(Logged("[War] wave " + (wave + 1) + " spawned " + firsts[wave] + " at"));
            foreach (Unit u in blue) Run("damage " + Script.Units().IndexOf(u) + " 99999999");
            // Three and a half seconds lets the next wave spawn before the loop counts it. After
            // the ninth wave nothing follows, so half a second is enough for the final banner.
            Run(wave < 8 ? "wait 3.5" : "wait 0.5");
        }
        Assert.Contains("全部 9 波敌人已清除！全部由队友击杀，本波不计分 · 最终积分：0 · 按 F3 结束战斗", Gui());
        // Every kill came from the damage command, not the mech, so no wave paid and the file
        // stays at 0.
        Assert.Equal("Amy\t0\n", File.ReadAllText(ScoreFile));
        Assert.True(GundamWarMode.BlockWinner);
        Assert.False(Logged("[Game] Battle over"));
    }

    [Fact]
    public void F3EndsTheWarClearsTheWaveLeavesTheMechAndReturnsToPlacement()
    {
        StartWar();
        Assert.Equal(10, Blue().Count);
        Run("press F3", "wait 0.2");
        // F3 removes the whole wave, releases the possession, returns the game to placement and
        // clears BlockWinner.
        Assert.Empty(Blue());
        Assert.Null(CarManager.Instance.CurrentPossessedUnit);
        Assert.Equal(GameState.PlacementState, State());
        Assert.False(GundamWarMode.BlockWinner);
        Assert.Contains("高达战结束 · 最终积分：0 · 按 F2 再次挑战", Gui());
        Assert.Contains("F1 显示/隐藏界面    F2 开始高达战    F3 结束战斗", Gui());
        Assert.False(Logged("player kill registered"));

        // Once the war has ended, F3 only shows the notice that no war is running.
        Run("wait 3", "press F3");
        Assert.Contains("当前不在高达战中，按 F2 开始", Gui());
    }

    [Fact]
    public void TheWarEndsWhenEveryRedMechIsDead()
    {
        StartWar();
        // Unit 0 is the red mech, so this damage leaves the red side with no living mech.
        Run("damage 0 99999999", "wait 1");
        Assert.Contains("高达全灭，战斗结束 · 最终积分：0", Gui());
        // The game is still in battle one second after the loss. It returns to placement within
        // the next 1.5 s, without the game ever declaring a winner.
        Assert.Equal(GameState.BattleState, State());
        Run("wait 1.5");
        Assert.Equal(GameState.PlacementState, State());
        Assert.Contains("高达战结束 · 最终积分：0 · 按 F2 再次挑战", Gui());
        Assert.False(GundamWarMode.BlockWinner);
        Assert.False(Logged("[Game] Battle over"));
    }
}
