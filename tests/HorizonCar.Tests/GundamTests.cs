/*
 * Drives the mech through the shared game's script lines and checks each of its jobs through
 * GundamRig state, GundamProfile constants, log lines, unit health, playing audio sources, the
 * HUD's GUI lines and part transforms. Board builds the common start: mech as unit 0 at (0, 5), a
 * pilot knight as unit 1 at (4, 5), any extra units from index 2, then battle, possession of the
 * pilot and E to board. WaitFor polls the game in 0.05 s steps for effects whose timing varies.
 * Vec lets Assert.Equal compare positions within a distance.
 */
using System;
using System.Linq;
using HorizonCar;
using Landfall.TABS;
using UnityEngine;
using Xunit;

// Unicorn Gundam (独角兽高达（可驾驶）): every job driven as the example drives it.
public class GundamTests : GameTest
{
    /// <summary>
    /// The placement line is reused, and with " 0 5" replaced it places a second mech at (20, 5).
    /// </summary>
    const string G = "place 独角兽高达（可驾驶） 0 5";

    public GundamTests(GameFixture game) : base(game) { }

    static GundamRig Rig(int n) => GundamRig.Of(UnitAt(n));

    // The gundam at (0,5) converted, a red Knight beside it as pilot (unit 1), battle, boarded with E.
    string Board(params string[] more)
    {
        // The 1.3 s wait lets the mech convert before extra units are placed; those are placed
        // before battle so they take part in it.
        string o = Run(G, "place Knight 4 5", "wait 1.3");
        o += Run(more);
        return o + Run("battle", "possess 1", "press E");
    }

    // Runs frames until the condition holds, at most the given seconds.
    bool WaitFor(Func<bool> done, float seconds)
    {
        // Each step advances 0.05 s, so 3 s allows up to 60 steps; the final check at the end
        // still counts a condition met on the last step.
        for (float t = 0f; t < seconds; t += 0.05f)
        {
            if (done()) return true;
            Run("wait 0.05");
        }
        return done();
    }

    // ---------------------------------------------------------------- one test a job

    [Fact]
    public void PlacingItBuildsTheModelConvertsTheUnitAndStandsItInItsPlacementPose()
    {
        Run(G, "wait 1.3");
        // The model is built once when the shared game starts, so this searches the whole log
        // rather than the lines since the test began.
        Assert.Contains(Game.Log, l => l.Contains("[Gundam] meshes built: parts=14"));
        Assert.True(Logged("[Gundam] converted: 独角兽高达（可驾驶）"));
        Assert.True(Rig(0).Converted);
        // The original body is hidden and intangible; the mech's parts stand on the ground.
        Assert.All(Part(0, "Torso").GetComponentsInChildren<Collider>().Where(c => c.name.EndsWith("Shape")), c => Assert.False(c.enabled));
        Assert.Equal(14, UnitAt(0).GetComponentsInChildren<MeshRenderer>().Count(r => r.name.StartsWith("G_part_") && r.enabled));
        Run("wait 2");
        // After 2 s standing, the body is 5–6 m up, the feet 0.4–0.7 m and the head 10–12 m, while
        // the rigidbody stays at (0, 0, 5).
        Assert.InRange(Part(0, "G_part_body").position.y, 5f, 6f);
        Assert.InRange(Part(0, "G_part_foot_L").position.y, 0.4f, 0.7f);
        Assert.InRange(Part(0, "G_part_foot_R").position.y, 0.4f, 0.7f);
        Assert.InRange(Part(0, "G_part_head").position.y, 10f, 12f);
        Assert.Equal(new Vector3(0f, 0f, 5f), Pos(0), new Vec(0.05f));
        Assert.False(Logged("[Gundam] armed"));
    }

    [Fact]
    public void BattleArmsItAndItPublishesItsNavGroundAsItMoves()
    {
        Board();
        // Either form is accepted because a zero y may print as −0.00.
        Assert.True(Logged("[Gundam] armed for battle at (0.00, 0.00, 5.00)") || Logged("[Gundam] armed for battle at (0.00, -0.00, 5.00)"));
        Run("hold W 1.5");
        DataHandler d = UnitAt(0).data;
        Assert.True(Pos(0).z > 8f);
        // The published ground point follows the mech's x and z at y = 0, within 0.1.
        Assert.Equal(new Vector3(Pos(0).x, 0f, Pos(0).z), d.groundPosition, new Vec(0.1f));
        Assert.True(d.isGrounded);
    }

    [Fact]
    public void ENearItBoardsFromTheKnightAndELeavesSettingThePilotDown()
    {
        Board();
        Assert.True(Logged("[Gundam] drive begin"));
        Assert.True(Rig(0).Driving);
        Assert.Same(UnitAt(1), Rig(0).Driver);
        // Boarding parents the pilot under the mech's seat and hides all of its renderers,
        // inactive ones included.
        Assert.Equal("HZD_GSeat", UnitAt(1).transform.parent.name);
        Assert.All(UnitAt(1).GetComponentsInChildren<Renderer>(true), r => Assert.False(r.enabled));
        Run("press E");
        Assert.True(Logged("[Gundam] drive end"));
        Assert.False(Rig(0).Driving);
        Assert.Null(UnitAt(1).transform.parent);
        Assert.All(UnitAt(1).GetComponentsInChildren<Renderer>(true), r => Assert.True(r.enabled));
        // 2.2K to the mech's right, on the ground.
        Vector3 p = UnitAt(1).transform.position;
        // The distance is checked to one decimal, and x > 3 puts the pilot on the +x side.
        Assert.Equal(2.2f * GundamProfile.K, Vector3.Distance(new Vector3(p.x, 0f, p.z), Pos(0)), 1);
        Assert.InRange(p.y, -0.1f, 0.1f);
        Assert.True(p.x > 3f);
    }

    [Fact]
    public void WWalksADoubleTapRunsATurnsAndAWallStopsIt()
    {
        Board();
        Run("hold W 1.5");
        // Walking settles within −0.2..+0.1 of WalkSpeed; a double tap on W then holding it
        // reaches RunSpeed within 1.
        Assert.InRange(Rig(0).CurrentSpeed, GundamProfile.WalkSpeed - 0.2f, GundamProfile.WalkSpeed + 0.1f);
        Run("press W", "press W", "hold W 1.5");
        Assert.InRange(Rig(0).CurrentSpeed, GundamProfile.RunSpeed - 1f, GundamProfile.RunSpeed + 0.1f);
        // After S, holding A for 1 s leaves the yaw between −90° and −60°.
        Run("hold S 1", "hold A 1");
        Assert.InRange(Rig(0).Yaw, -90f, -60f);
        // A wall ahead, 8 m away: walking on stops short of it.
        Run("hold D 1");
        float z = Pos(0).z;
        // The wall is 2 deep with its centre 8 m ahead, so its near face is 7 m ahead; the mech
        // must stop at least 4 m on and no closer than 0.8 K to that face, with 0.4 of slack. The
        // invariant culture keeps a dot as the decimal separator in the script line.
        Run("block 0 " + (z + 8f).ToString(System.Globalization.CultureInfo.InvariantCulture) + " 20 10 2", "hold W 5");
        Assert.InRange(Pos(0).z, z + 4f, z + 7f - 0.8f * GundamProfile.K + 0.4f);
    }

    [Fact]
    public void SpaceBoostJumpsThrustHoldsItUpAndTheLandingHurtsWhatIsBelow()
    {
        // The tank stands beside the mech, clear of its body, inside the landing's shock box.
        Board("place Tank -5 5 blue");
        // One press of Space jumps and leaves the mech airborne; holding it for 1 s thrusts it
        // above 5 m with the boost meter at 0.4–0.65.
        Run("press Space");
        Assert.True(Logged("[Gundam] boost jump"));
        Assert.False(Rig(0).Grounded);
        Run("hold Space 1");
        Assert.True(Pos(0).y > 5f);
        Assert.InRange(Rig(0).Boost01, 0.4f, 0.65f);
        // The tank still has its full 2500 while the mech is up.
        Assert.Equal(2500f, Health(2));
        Assert.True(WaitFor(() => Rig(0).Grounded, 3f));
        string line = Logged().First(l => l.Contains("[Gundam] landing impact="));
        // The impact speed is the text after '=' in the landing line.
        float impact = float.Parse(line.Substring(line.IndexOf('=') + 1), System.Globalization.CultureInfo.InvariantCulture);
        Run("wait 0.1");
        // Landing damage is (220 + 500 × clamp01(impact / JumpVel)) × 0.8: an impact of half
        // JumpVel gives 470 × 0.8 = 376, leaving 2124.
        Assert.Equal(2500f - (220f + 500f * Mathf.Clamp01(impact / GundamProfile.JumpVel)) * 0.8f, Health(2), 0);
    }

    [Fact]
    public void TTakesOffLandsAndAbortsSpaceClimbsCtrlDescendsAndWFliesAlongTheCamera()
    {
        Board();
        // The mech first turns left, then T takes off to hover at 6.3 within half a metre.
        Run("hold A 1", "press T", "wait 1.5");
        Assert.True(Logged("[Gundam] flight mode ON, hover=6.3"));
        Assert.InRange(Pos(0).y, 5.8f, 6.8f);
        // Holding Space must climb past 12 m, and half a second of LeftControl must drop it by
        // more than 2 m.
        Run("hold Space 1");
        float high = Pos(0).y;
        Assert.True(high > 12f);
        Run("hold LeftControl 0.5");
        Assert.True(Pos(0).y < high - 2f);
        // The camera follows the mech's heading: W flies that way (left, after turning left).
        Vector3 camFwd = Camera.main.transform.forward;
        Vector3 before = Pos(0);
        Run("hold W 1.5");
        Vector3 moved = Pos(0) - before;
        // Heights are zeroed so only the horizontal heading is compared: over 20 m moved, within
        // 10° of the camera's forward, and westward after the left turn.
        moved.y = 0f; camFwd.y = 0f;
        Assert.True(moved.magnitude > 20f);
        Assert.True(Vector3.Angle(moved, camFwd) < 10f);
        Assert.True(moved.x < -10f);
        // A second T during the landing aborts it; T again with 6 s to spare sets the mech down at
        // y ≈ 0.
        Run("press T", "press T");
        Assert.True(Logged("[Gundam] flight landing initiated"));
        Assert.True(Logged("[Gundam] flight landing aborted"));
        Run("press T", "wait 6");
        Assert.True(Logged("[Gundam] flight landed"));
        Assert.True(Rig(0).Grounded);
        Assert.InRange(Pos(0).y, -0.05f, 0.05f);
    }

    [Fact]
    public void ZKicksXStompsAndTheMouseButtonsPunchWhatIsInReach()
    {
        // A tank low in front for the kick, Cthulhu (tall) for the punches, knights at the feet for the stomp.
        Board("place Tank 0 10 blue");
        // The tank 5 m ahead takes the kick: 520 × 0.8 = 416, leaving 2084.
        Run("press Z");
        Assert.True(WaitFor(() => Health(2) < 2500f, 1f));
        Assert.NotNull(Playing("GND_V_shot"));
        Run("wait 0.5");
        Assert.Equal(2500f - 520f * 0.8f, Health(2), 1);
        GameWorld.ClearUnits();
        // A punch takes 380 × 0.8 = 304 from Cthulhu's 60000, leaving 59696.
        Board("place Cthulhu 0 10.5 blue");
        Run("press Mouse0", "wait 0.6");
        Assert.Equal(60000f - 380f * 0.8f, Health(2), 1);
        GameWorld.ClearUnits();
        // Knights at (0, 9) and (3, 10) both die from one stomp.
        Board("place Knight 0 9 blue", "place Knight 3 10 blue");
        Run("wait 1", "press X", "wait 1");
        Assert.True(UnitAt(2).data.Dead);
        Assert.True(UnitAt(3).data.Dead);
        Assert.NotNull(Playing("GND_V_stompLand"));
    }

    [Fact]
    public void RFiresThirtyHomingMissilesThatHurtAndCoolDownForSixteenSecondsOnTheHud()
    {
        // The enemy sits 45° off the mech's heading, out of the AI's barrage cone, so only R fires.
        Board("place Tank -40 45 blue");
        // R launches 30 missile objects at once, and within 3 s at least two hits of 160 each
        // land.
        Run("press R", "wait 0.5");
        Assert.True(Logged("[Gundam] missile barrage: 30 rockets"));
        Assert.Equal(30, UnityEngine.Object.FindObjectsOfType<GundamMissile>().Length);
        Run("wait 3");
        Assert.True(Health(2) <= 2500f - 2 * 160f);
        // About 3.5 s into the 16 s cooldown, the HUD reads 12.x.
        Assert.Contains(Host.GuiLines, l => l.StartsWith("MSL  12."));
        // R pressed during the cooldown fires nothing, so exactly one barrage line is logged.
        Run("press R");
        Assert.Single(Logged(), l => l.Contains("missile barrage"));
        // After 16.5 s in all, the HUD reads ready and every missile is gone.
        Run("wait 13");
        Assert.Contains("MSL  READY [R]", Host.GuiLines);
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<GundamMissile>());
    }

    [Fact]
    public void TheNearestEnemyIsLockedQAndPSwitchTheLightsNAndMPitchTheHead()
    {
        // Units: 0 the mech, 1 the pilot, 2 and 3 the tanks, 4 a second mech at (20, 5).
        Board("place Tank -50 45 blue", "place Tank -30 35 blue", G.Replace(" 0 5", " 20 5"), "wait 1.3");
        Run("wait 0.3");
        Assert.Contains("TGT 53m", Host.GuiLines);   // the nearer tank, 53 m ahead of the camera (the other is 63 m)
        Run("press Q");
        Assert.True(Rig(0).LightsOn);
        Assert.Contains("EYES ON  [Q]", Host.GuiLines);
        // With the lights on, the first red material's emission is no longer black.
        Assert.NotEqual(Color.black, GundamModelFactory.RedMaterials[0].GetColor("_EmissionColor"));
        // P switches the lights of both mechs at once: off, then on again.
        Run("press P");
        Assert.False(Rig(0).LightsOn);
        Assert.False(Rig(4).LightsOn);
        Run("press P");
        Assert.True(Rig(0).LightsOn && Rig(4).LightsOn);
        Run("press P");
        // The head's pitch before N is the reference; one second on N pitches it 29° from there,
        // checked to a whole degree.
        float level = Part(0, "G_part_head").localEulerAngles.x;
        Run("hold N 1");
        Assert.Equal(29f, Mathf.DeltaAngle(level, Part(0, "G_part_head").localEulerAngles.x), 0);
        // 30° at most; the frame after the release it eases back by 0.75°.
        Assert.Contains("HEAD DOWN 29°  [N]/[M]", Host.GuiLines);
        // 1.2 s on M tilts the head up past level, and a second with neither key returns it to
        // level.
        Run("hold M 1.2");
        Assert.Contains(Host.GuiLines, l => l.StartsWith("HEAD UP 2"));
        Run("wait 1");
        Assert.Contains("HEAD LEVEL  [N]/[M]", Host.GuiLines);
    }

    [Fact]
    public void TheHudShowsWhileDrivingAndFirstPersonSeatsTheCameraInTheCockpit()
    {
        // The mech's HUD is absent while the pilot is on foot and appears once it is boarded.
        Run(G, "place Knight 4 5", "wait 1.3", "battle", "possess 1", "wait 0.1");
        Assert.DoesNotContain("RX-0  UNICORN GUNDAM", Host.GuiLines);
        Run("press E", "hold W 1");
        Assert.Contains("RX-0  UNICORN GUNDAM", Host.GuiLines);
        Assert.Contains("MODE WALK", Host.GuiLines);
        Assert.Contains("ALT  0 m", Host.GuiLines);
        Assert.Contains(Host.GuiLines, l => l.StartsWith("SPD  1") || l.StartsWith("SPD  9"));
        Assert.Contains("MSL  READY [R]", Host.GuiLines);
        // First person activates the cockpit object, puts the camera on it within 0.05 and hides
        // the body renderer; third person reverses both.
        Run("view first", "wait 0.1");
        Transform cockpit = Part(0, "MechCockpit");
        Assert.True(cockpit.gameObject.activeSelf);
        Assert.Equal(cockpit.position, Camera.main.transform.position, new Vec(0.05f));
        Assert.False(Part(0, "G_part_body").GetComponent<Renderer>().enabled);
        Run("view third", "wait 0.1");
        Assert.False(cockpit.gameObject.activeSelf);
        Assert.True(Part(0, "G_part_body").GetComponent<Renderer>().enabled);
        // Leaving the mech removes its HUD.
        Run("press E", "wait 0.1");
        Assert.DoesNotContain("RX-0  UNICORN GUNDAM", Host.GuiLines);
    }

    [Fact]
    public void AnUndrivenGundamInBattleHuntsAnEnemyFiresMissilesAndFlies()
    {
        // With a tank 80 m ahead and nobody driving, 4 s of battle must see a barrage, damage to
        // the tank, travel beyond z = 40, flight and the servo sound.
        Run(G, "place Tank 0 85 blue", "wait 1.3", "battle", "wait 4");
        Assert.True(Logged("[Gundam] missile barrage: 30 rockets"));
        Assert.True(Health(1) < 2500f);
        Assert.True(Pos(0).z > 40f);
        Assert.True(Logged("[Gundam] flight mode ON"));
        Assert.NotNull(Playing("GND_servo"));
    }

    [Fact]
    public void AnUndrivenGundamFightsAnEnemyInReachInMelee()
    {
        // The enemy knight is possessed, so it stands still and does not strike back.
        Run(G, "place Knight 0 9.5 blue", "wait 1.3", "possess 1", "battle", "wait 2.5");
        // The knight 4.5 m ahead dies to melee alone: no barrage is fired, and the mech stays
        // under AI control.
        Assert.True(UnitAt(1).data.Dead);
        Assert.False(Logged("missile barrage"));
        Assert.True(Rig(0).AutoDriving);
    }

    [Fact]
    public void MeleeKeysDoNotMakeAnUndrivenGundamStrike()
    {
        // The player walks the knight beside it; no enemy is about, so the AI stands idle.
        Run(G, "place Knight 4 5", "wait 1.3", "battle", "possess 1", "press Z", "wait 0.4");
        Assert.True(Rig(0).AutoDriving);
        Assert.Null(Playing("GND_V_shot"));
    }

    [Fact]
    public void DamageSoundsTheArmourAndDeathDropsTheWreckFaceDownAndPutsThePilotOut()
    {
        Board();
        // Non-lethal damage plays the armour hit sound.
        Run("damage 0 1000");
        Assert.NotNull(Playing("GND_V_shot"));
        // The mech takes off, then lethal damage in flight destroys it, ends the drive, drops the
        // pilot out and leaves nobody possessed.
        Run("press T", "wait 1.5", "damage 0 200000");
        Assert.True(Logged("[Gundam] destroyed"));
        Assert.True(Logged("[Gundam] drive end"));
        Assert.False(Rig(0).Driving);
        Assert.Null(UnitAt(1).transform.parent);
        Assert.Null(UnityEngine.Object.FindObjectOfType<CameraAbilityPossess>().currentUnit);
        Run("wait 3");
        Assert.True(Logged("[Gundam] wreck hit the deck at"));
        Assert.True(Logged("[Gundam] wreck parked face-down on the deck"));
        // Pitched 90° face down, its belly on the ground.
        Assert.Equal(90f, UnitAt(0).data.mainRig.rotation.eulerAngles.x, 0);
        // The body's lowest point lies within 5 cm of the ground.
        Assert.InRange(Part(0, "G_part_body").GetComponent<MeshRenderer>().bounds.min.y, -0.05f, 0.05f);
        // E near the wreck, then E again from the re-possessed knight, must not board it: only one
        // drive begin is logged in the whole test.
        Run("press E", "possess 1", "press E");
        Assert.Single(Logged(), l => l.Contains("drive begin"));
    }

    [Fact]
    public void ServoJetFootstepsLandingBoomPunchAndKickSoundWhileDriving()
    {
        // Cthulhu stands within reach of the punch that follows.
        Board("place Cthulhu 0 10.5 blue");
        Run("hold W 0.8");
        Assert.NotNull(Playing("GND_servo"));
        Assert.NotNull(Playing("GND_step"));
        Assert.True(Playing("GND_V_servo").volume > 0.05f);
        Run("press Mouse0", "wait 0.35");
        Assert.NotNull(Playing("GND_V_shot"));
        // Thrust raises the jet volume above 0.3; after the landing, R brings a boom sound within
        // 2 s.
        Run("hold Space 0.4");
        Assert.True(Playing("GND_V_jet").volume > 0.3f);
        Assert.True(WaitFor(() => Logged("[Gundam] landing impact="), 3f));
        Assert.NotNull(Playing("GND_land"));
        Run("press R");
        Assert.True(WaitFor(() => Playing("GND_V_boom") != null, 2f));
        // The shared game's folder holds no sound files, so the fallback line is logged once at
        // start, which is why the whole log is searched.
        Assert.Contains(Game.Log, l => l.Contains("[Gundam] sound missing, synth fallback: ") && l.Contains("gnd_servo.mp3"));
    }

    // ---------------------------------------------------------------- rules and error paths

    [Fact]
    public void EBoardsOnlyInBattleAndWithinReachAndNotADeadGundam()
    {
        // E is refused before battle, then from a knight 18 m away, then at a dead mech; no drive
        // ever begins.
        Run(G, "place Knight 4 5", "place Knight 18 5", "wait 1.3", "possess 1", "press E");
        Assert.False(Rig(0).Driving);
        Run("battle", "possess 2", "press E");
        Assert.False(Rig(0).Driving);
        Run("damage 0 200000", "possess 1", "press E");
        Assert.False(Rig(0).Driving);
        Assert.False(Logged("drive begin"));
    }

    [Fact]
    public void PossessingTheGundamItselfDrivesItWithoutAPilot()
    {
        // Possessing the mech itself drives it with a null driver, and E ends that drive.
        Run(G, "wait 1.3", "battle", "possess 0");
        Assert.True(Rig(0).Driving);
        Assert.Null(Rig(0).Driver);
        Run("press E");
        Assert.False(Rig(0).Driving);
        Assert.True(Logged("[Gundam] drive end"));
    }

    [Fact]
    public void MeleeKeysDoNothingInFlight()
    {
        // Hovering low, its fists would reach the tall Cthulhu.
        Board("place Cthulhu 0 10.5 blue");
        // Hovering low after T and LeftControl, no melee key harms Cthulhu, which keeps its full
        // 60000.
        Run("press T", "hold LeftControl 1", "press Z", "press X", "press Mouse0", "press Mouse1", "wait 1");
        Assert.False(Rig(0).Grounded);
        Assert.Equal(60000f, Health(2));
    }

    [Fact]
    public void BeforeBattleNoKeyMovesOrArmsIt()
    {
        // Before battle, the movement, jump, flight and missile keys leave the mech at (0, 0, 5)
        // and log none of those actions.
        Run(G, "wait 1.3", "possess 0", "hold W 1", "press Space", "press T", "press R", "wait 0.5");
        Assert.Equal(new Vector3(0f, 0f, 5f), Pos(0), new Vec(0.05f));
        Assert.False(Logged("[Gundam] boost jump"));
        Assert.False(Logged("[Gundam] flight"));
        Assert.False(Logged("[Gundam] missile"));
    }

    /// <summary>
    /// Equality within a distance is not transitive, so every vector hashes to 0 and Equals alone
    /// decides.
    /// </summary>
    sealed class Vec : System.Collections.Generic.IEqualityComparer<Vector3>
    {
        readonly float _tol;
        public Vec(float tol) { _tol = tol; }
        public bool Equals(Vector3 a, Vector3 b) => Vector3.Distance(a, b) <= _tol;
        public int GetHashCode(Vector3 v) => 0;
    }
}
