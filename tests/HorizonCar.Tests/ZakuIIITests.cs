/*
 * Tests ZakuIIIRig through the GameTest harness: each test passes text commands to Run, then
 * checks the outcome through log lines, unit health, positions, GUI lines, playing sounds and the
 * rig's own state. Unit indices follow placement order, so after Board the mech is 0, its Knight
 * pilot is 1, and anything placed later comes next. Board runs its extra commands between those
 * two placements and boarding, so tests can add enemies or obstacles at known indices. Where
 * ZakuIIIProfile exposes a speed or scale, the tests read it from the profile rather than writing
 * the number out.
 */
using System.Linq;
using HorizonCar;
using Landfall.TABS;
using UnityEngine;
using Xunit;

// The drivable Zaku III, driven as example/zaku3.txt drives it.
public class ZakuIIITests : GameTest
{
    const string Zaku3 = "扎古III（可驾驶）";

    public ZakuIIITests(GameFixture game) : base(game) { }

    /// <summary>
    /// Looks up the rig on the unit at placement index n, so the same index scheme works for a
    /// pilot-less or enemy mech.
    /// </summary>
    static ZakuIIIRig Rig(int n) => ZakuIIIRig.Of(UnitAt(n));

    // A Zaku III at (0, 5) facing +z, a Knight beside it, the battle on and the Knight boarded with E.
    void Board(params string[] before)
    {
        Run("place " + Zaku3 + " 0 5", "place Knight 3 0");
        // Runs after the mech and Knight are placed but before the battle starts, so anything
        // placed here gets index 2 and up.
        Run(before);
        // The 1.5 s wait gives the placed unit time to convert before the battle arms it, and the
        // Knight is possessed before E so that E comes from the player's unit.
        Run("wait 1.5", "possess 1", "battle", "press E");
        // Every test that calls Board starts with the mech already driven, so a failed boarding
        // stops it here instead of at a later, more confusing assertion.
        Assert.True(Rig(0).Driving);
    }

    // --- one test a job ---

    [Fact]
    public void PlacingItConvertsTheUnitToTheBuiltModelPosedOnTheGroundUntilBattle()
    {
        // Checked in Game.Log before any command runs, so the meshes already exist before the
        // first placement.
        Assert.Contains(Game.Log, l => l.Contains("[Zaku3] meshes built: parts=17"));
        Run("place " + Zaku3 + " 0 5", "wait 1.5", "hold W 0.5");
        Assert.True(Logged("[Zaku3] skeleton ready (measured)"));
        Assert.True(Logged("[Zaku3] converted: "));
        ZakuIIIRig rig = Rig(0);
        Assert.True(rig.Converted);
        Assert.NotNull(Part(0, "G_part_body").GetComponent<MeshRenderer>());
        Assert.True(Part(0, "G_part_gun").gameObject.activeSelf);
        Assert.False(Part(0, "G_part_axe").gameObject.activeSelf);
        // Nine hit relays carry the colliders that still take hits after conversion.
        Assert.Equal(9, UnitAt(0).GetComponentsInChildren<ZakuIIIHitRelay>().Length);
        // The ragdoll's own parts are hidden and frozen on a kinematic body.
        Assert.True(UnitAt(0).data.mainRig.isKinematic);
        // Only colliders with a ZakuIIIHitRelay stay enabled, so hits land only on the built
        // model's parts.
        Assert.All(UnitAt(0).GetComponentsInChildren<Collider>().Where(c => c.GetComponent<ZakuIIIHitRelay>() == null), c => Assert.False(c.enabled));
        // Before battle it stands where it was placed, feet on the ground.
        Assert.Equal(new Vector3(0f, 0f, 5f), Pos(0));
        // A foot between 0.3 and 0.7 above y=0 shows the model stands on the floor rather than
        // sinking into it or floating above it.
        Assert.InRange(Part(0, "G_part_foot_L").position.y, 0.3f, 0.7f);
        Assert.False(Logged("armed for battle"));
    }

    [Fact]
    public void TheBattleArmsItOnTheGroundAndItPublishesItsNavGround()
    {
        Board("block -2 8 6 2 12");
        // Both the arming log and the ground height read y=2, which shows the mech was set on the
        // block's top rather than on the floor at y=0.
        Assert.True(Logged("[Zaku3] armed for battle at (0.00, 2.00, 5.00)"));
        Run("hold W 1");
        DataHandler d = UnitAt(0).data;
        Assert.True(d.isGrounded);
        Assert.Equal(2f, d.groundPosition.y, 2);
        // With 0 decimal places, the published ground z only has to match the mech's z to the
        // nearest whole unit.
        Assert.Equal(Pos(0).z, d.groundPosition.z, 0);
        // The mech starts at z=5, so passing z=7 means one second of W moved it more than 2 units
        // along the block.
        Assert.True(Pos(0).z > 7f);
    }

    [Fact]
    public void EBoardsItFromTheKnightNearbyAndELeavesItWithTheKnightBesideIt()
    {
        Board();
        Assert.True(Logged("[Zaku3] drive begin"));
        Unit knight = UnitAt(1);
        // The pilot is parented to the seat part, so it rides along with the mech's motion.
        Assert.Same(Part(0, "HZD_ZSeat"), knight.transform.parent);
        Assert.All(knight.GetComponentsInChildren<Renderer>(), r => Assert.False(r.enabled));
        Assert.Same(UnitAt(0), CarManager.Instance.CurrentPossessedUnit);
        // The camera offset is stored already scaled by K, so the test scales the raw offset the
        // same way.
        Assert.Equal(new Vector3(0.9f, 6.4f, -12.6f) * ZakuIIIProfile.K, UnitAt(0).GetComponentInChildren<PossesionCamera>().thirdPersonOffset);

        Run("press E");
        Assert.True(Logged("[Zaku3] drive end"));
        Assert.False(Rig(0).Driving);
        Assert.Null(knight.transform.parent);
        Assert.All(knight.GetComponentsInChildren<Renderer>(), r => Assert.True(r.enabled));
        // The Knight is set down 2.2K along x from the mech at x=0, checked to one decimal place.
        Assert.Equal(2.2f * ZakuIIIProfile.K, knight.transform.position.x, 1);
        Assert.Null(CarManager.Instance.CurrentPossessedUnit);
    }

    [Fact]
    public void WWalksADoubleTapRunsAndDTurnsIt()
    {
        Board();
        Run("hold W 1.5");
        // The 0.2 margin below WalkSpeed lets the speed still be creeping up after 1.5 s while
        // never going above the cap.
        Assert.InRange(Rig(0).CurrentSpeed, ZakuIIIProfile.WalkSpeed - 0.2f, ZakuIIIProfile.WalkSpeed);
        Assert.Contains("MODE WALK", Host.GuiLines);
        // A press followed at once by a hold makes the double tap; the wait before them keeps the
        // earlier hold apart from it.
        Run("wait 1", "press W", "hold W 2.5");
        Assert.InRange(Rig(0).CurrentSpeed, ZakuIIIProfile.RunSpeed - 0.2f, ZakuIIIProfile.RunSpeed);
        Assert.True(Pos(0).z > 20f);
        Run("hold D 1");
        float yaw = UnitAt(0).data.mainRig.rotation.eulerAngles.y;
        Assert.InRange(yaw, 30f, 90f);
        // The rig's Yaw must match the main rigidbody's euler yaw to one decimal, so the body
        // follows the rig's heading.
        Assert.Equal(yaw, Rig(0).Yaw, 1);
    }

    [Fact]
    public void SpaceJumpsTFliesAndLandsAndAWallStopsIt()
    {
        Board("block 0 25 30 20 2");
        Run("press Space", "wait 0.3");
        Assert.True(Logged("[Zaku3] boost jump"));
        Assert.True(Pos(0).y > 2f);
        Run("wait 2");
        Assert.True(Logged("[Zaku3] landing impact="));
        Assert.True(Rig(0).Grounded);

        // The trailing gui command refreshes Host.GuiLines for the MODE FLIGHT check below.
        Run("press T", "wait 2.5", "gui");
        Assert.True(Logged("[Zaku3] flight mode ON, hover="));
        // Hovering is checked as a band between 4 and 7 instead of a single height.
        Assert.InRange(Pos(0).y, 4f, 7f);
        Assert.Contains("MODE FLIGHT", Host.GuiLines);
        Run("press T", "wait 4");
        Assert.True(Logged("[Zaku3] flight landing initiated"));
        Assert.True(Logged("[Zaku3] flight landed"));
        Assert.Equal(0f, Pos(0).y, 2);

        Run("hold W 6");
        // The wall's near face is at z=24; the mech's radius is 0.85K.
        Assert.InRange(Pos(0).z, 20f, 24f - 0.8f * ZakuIIIProfile.K);
    }

    [Fact]
    public void TheRifleFiresTracersThatHitAUnitOrTheGround()
    {
        // The enemy mech is unit 2 and stands 25 units ahead of the mech at z=5.
        Board("place " + Zaku3 + " 0 30 blue");
        Run("look 0 -8");   // the player looks 8° down: the sight ray meets the enemy mech
        float before = Health(2);
        Run("wait 0.7"); // the camera turns with the mech 0.6 s after boarding
        // The 0.4 s after releasing fire lets tracers that are still flying reach the target
        // before health is read.
        Run("hold Mouse0 0.6", "wait 0.4");
        float lost = before - Health(2);
        Assert.True(lost >= 720f, "enemy lost " + lost);
        // The loss must be a whole number of 720 rounds, for example 1440 for two hits, so no
        // other damage source is mixed in.
        Assert.Equal(0f, lost % 720f, 1);

        // Turned away and looking 25° down, the rounds strike the ground in an impact flash.
        Run("hold D 0.8", "look 0 -17");
        Host.SetKey(KeyCode.Mouse0, true);
        bool flash = false;
        // Steps one frame at a time for at most 40 frames, about two thirds of a second, and stops
        // at the first frame that shows a hit flash.
        for (int i = 0; i < 40 && !flash; i++)
        {
            Host.Step(1f / 60f);
            flash = Find("ZAK_HitFlash") != null;
        }
        Host.SetKey(KeyCode.Mouse0, false);
        Assert.True(flash);
    }

    [Fact]
    public void TwoSwapsToTheAxeWhoseChopHitsAndZKicksAndXStomps()
    {
        Board();
        // The enemy Knight is unit 2, placed 6 units ahead of the mech; health below 0 means the
        // kick killed it.
        Run("place Knight 0 11 blue", "wait 0.1", "press Z", "wait 0.6");
        Assert.True(Health(2) < 0f);
        Run("place Knight 0 10 blue", "wait 0.1", "press X", "wait 1");
        Assert.True(Health(3) < 0f);
        Assert.NotNull(Playing("ZAK_V_stomp"));

        Run("gui");
        Assert.Contains("RF  LONG RIFLE  [2]", Host.GuiLines);
        Run("press Alpha2", "wait 0.6", "gui");
        Assert.True(Logged("[Zaku3] weapon swap -> axe"));
        Assert.Contains("AX  BATTLE AXE  [2]", Host.GuiLines);
        Assert.True(Part(0, "G_part_axe").gameObject.activeSelf);
        Assert.False(Part(0, "G_part_gun").gameObject.activeSelf);
        // Units 2 and 3 were the earlier Knights, so the Knight placed here is unit 4.
        Run("place Knight 0 10 blue", "wait 0.1", "press Mouse0", "wait 0.5");
        Assert.True(UnitAt(4).data.Dead);
    }

    [Fact]
    public void RightMousePunchesAnEnemyMechWhichDodgesAwayFromTheHit()
    {
        Board("place " + Zaku3 + " 0 10 blue");
        Vector3 before = Pos(2);
        Run("press Mouse1", "wait 0.4");
        // 304 is 380 × 0.8, the same product the Zaku II punch test writes out, so the enemy is
        // left at 38696 out of 39000.
        Assert.Equal(39000f - 304f, Health(2), 1);
        Assert.NotNull(Playing("ZAK_V_shot"));
        Run("wait 0.5");
        Assert.True(Rig(2).CurrentSpeed > 3f);
        // A sideways shift of more than 1 unit is what shows the enemy dodged rather than just
        // walked.
        Assert.True(Mathf.Abs(Pos(2).x - before.x) > 1f);
    }

    [Fact]
    public void QAndPSwitchTheLightsNAndMTiltTheHeadAndTheHudShowsIt()
    {
        Board();
        // Passing true also finds lights on inactive objects, so both eye lights are counted even
        // while they are off.
        Light[] eyes = UnitAt(0).GetComponentsInChildren<Light>(true);
        Assert.Equal(2, eyes.Length);
        Run("press Q", "gui");
        Assert.Contains("EYES ON  [Q]", Host.GuiLines);
        Assert.All(eyes, l => Assert.Equal(3.2f, l.intensity));
        Run("press P");
        Assert.False(Rig(0).LightsOn);
        Assert.All(eyes, l => Assert.Equal(0f, l.intensity));

        Run("hold N 0.6", "gui");
        // Accepts a readout of 29 or one starting with 3, such as 30 to 39, so the tilt reached
        // after 0.6 s may vary slightly.
        Assert.Contains(Host.GuiLines, l => l.StartsWith("HEAD DOWN 3") || l.StartsWith("HEAD DOWN 29"));
        Run("wait 1", "hold M 0.6", "gui");
        Assert.Contains(Host.GuiLines, l => l.StartsWith("HEAD UP 2"));
        foreach (string line in new[] { "AMX-011  ZAKU III", "ALT  0 m", "MODE WALK", "RF  LONG RIFLE  [2]",
                                        "[T] FLIGHT   [Z] STOMP   [LMB] FIRE / CHOP   [2] WEAPON", "WPN  LONG RIFLE", "READY" })
            Assert.Contains(line, Host.GuiLines);

        Run("press E", "gui");
        // After leaving the mech the HUD header is gone, so the HUD is drawn only while driving.
        Assert.DoesNotContain("AMX-011  ZAKU III", Host.GuiLines);
    }

    [Fact]
    public void AStompShakesTheCameraAndFirstPersonSeatsItInTheCockpit()
    {
        Board("place " + Zaku3 + " -20 5");   // a second mech, placed after it, must not undo its self-hide
        Transform cam = Camera.main.transform;
        Run("press X", "wait 0.5");
        float maxPitch = 0f;
        for (int i = 0; i < 10; i++)
        {
            Host.Step(1f / 60f);
            float x = cam.eulerAngles.x;
            // Euler x comes back in 0 to 360, so values past 180 are mapped to negative; 359.5
            // becomes −0.5 and counts as 0.5 of pitch.
            maxPitch = Mathf.Max(maxPitch, Mathf.Abs(x > 180f ? x - 360f : x));
        }
        Assert.True(maxPitch > 0.3f, "pitch " + maxPitch);
        // Looking down while it shakes turns the camera at once: the shake does not hold it at its earlier pose.
        Run("look 0 -20");
        // In Unity a positive euler x tilts the camera down, so a look of −20° reads as about 20.
        Assert.InRange(cam.eulerAngles.x, 15f, 25f);

        Run("view first", "wait 1");
        Assert.True(Part(0, "MechCockpit").gameObject.activeSelf);
        Assert.False(Part(0, "G_part_body").GetComponent<Renderer>().enabled);
        // In the cockpit the camera sits 7 to 11 up and just as far from the unit's origin, which
        // places it in the body and not behind it.
        Assert.InRange(cam.position.y, 7f, 11f);
        Assert.InRange(Vector3.Distance(cam.position, Pos(0)), 7f, 11f);
        Run("view third", "wait 0.1");
        Assert.False(Part(0, "MechCockpit").gameObject.activeSelf);
        Assert.True(Part(0, "G_part_body").GetComponent<Renderer>().enabled);
    }

    [Fact]
    public void WithoutAPilotItTargetsMovesToAndFightsAnEnemy()
    {
        // The status output o is kept so that a failed assertion shows the game's state.
        string o = Run("place " + Zaku3 + " 0 0", "place " + Zaku3 + " 0 60 blue", "wait 1.5", "battle", "wait 7", "status");
        Assert.True(Rig(0).AutoDriving, o + string.Join("\n", Logged()));
        Assert.True(Logged("[Zaku3] flight mode ON"));
        Assert.True(Vector3.Distance(Pos(0), Pos(1)) < 40f, o);
        // 39000 is the mech's starting health, as the punch test also assumes, so any lower value
        // means it took damage.
        Assert.True(Health(1) < 39000f, o);
    }

    [Fact]
    public void RunningIntoAnEnemyRamsItAndAHitMakesTheAiDodge()
    {
        Board();
        string o = Run("place Knight 0 30 blue", "press W", "hold W 2.5", "status");
        // Press W and then hold W runs, reaching at least RamMinSpeed before contact.
        Assert.True(Rig(0).CurrentSpeed >= ZakuIIIProfile.RamMinSpeed, o);
        Assert.True(Health(2) < 400f, o);

        // After the pilot leaves, unit 0 has no driver, and 100 damage has to make the AI react.
        Run("press E", "wait 0.5", "damage 0 100", "wait 0.1");
        Assert.NotNull(Playing("ZAK_V_shot"));
        Run("wait 0.4");
        Assert.True(Rig(0).CurrentSpeed > 1f);
    }

    [Fact]
    public void DeathPutsThePilotOutAndLeavesAWreckFaceDownOnTheGround()
    {
        Board();
        // 40000 damage is more than the 39000 starting health, so it destroys the mech in one
        // step.
        Run("damage 0 40000", "wait 4");
        Assert.True(Logged("[Zaku3] destroyed"));
        Assert.True(Logged("[Zaku3] drive end"));
        Assert.True(Logged("[Zaku3] wreck hit the deck at"));
        Assert.True(Logged("[Zaku3] wreck parked face-down on the deck"));
        Assert.Null(UnitAt(1).transform.parent);
        Assert.True(UnitAt(1).GetComponentsInChildren<Renderer>().All(r => r.enabled));
        Assert.NotSame(UnitAt(0), CarManager.Instance.CurrentPossessedUnit);
        // The wreck's forward direction points within 30° of straight down, which is what
        // face-down means here.
        Assert.True(Vector3.Angle(UnitAt(0).data.mainRig.rotation * Vector3.forward, Vector3.down) < 30f);
        Assert.InRange(Pos(0).y, 0f, 3f);
    }

    [Fact]
    public void DrivingPlaysTheLoopsStepsAndTheGameGunSoundThroughItsSoundPlayer()
    {
        Board();
        Run("hold W 1.5");
        Assert.NotNull(Playing("ZAK_servo"));
        Assert.NotNull(Playing("ZAK_jet"));
        Assert.NotNull(Playing("ZAK_step"));
        Run("hold Mouse0 0.3");
        Assert.NotNull(Playing("SoundPlayerShot"));
        Assert.False(Logged("SoundPlayer service not found"));
    }

    // The recordings are read once, when the plug-in starts, so the example runs on a game folder holding one.
    [Fact]
    public void ARecordingInTheGameFolderReplacesTheSynthLoopWhileDriving()
    {
        // RunExample runs the whole script as one newline-separated string, with the recording
        // file passed alongside it.
        string output = RunExample("place " + Zaku3 + " 0 5\nplace Knight 3 0\nwait 1.5\npossess 1\nbattle\npress E\nhold W 1\naudio\n", ("gnd_servo.mp3", 40));
        // Only the text after the last echoed audio command is checked, so earlier output cannot
        // match.
        string audio = output.Substring(output.LastIndexOf("> audio"));
        Assert.Contains("GND_file_servo vol=", audio);
        Assert.DoesNotContain("ZAK_servo", audio);
    }

    // --- the rules the jobs rest on ---

    [Fact]
    public void EDoesNotBoardAZakuOutOfReachOrDestroyed()
    {
        // The Knight at x=14 is too far away to board.
        Run("place " + Zaku3 + " 0 5", "place Knight 14 0", "wait 1.5", "possess 1", "battle", "press E");
        Assert.False(Rig(0).Driving);
        Assert.False(Logged("[Zaku3] drive begin"));
        // The destroyed mech is refused even with a fresh Knight, unit 2, standing as close as
        // Board puts one, and that Knight stays possessed.
        Run("damage 0 40000", "wait 0.5", "place Knight 3 0", "unpossess", "possess 2", "press E");
        Assert.False(Logged("[Zaku3] drive begin"));
        Assert.Same(UnitAt(2), CarManager.Instance.CurrentPossessedUnit);
    }

    [Fact]
    public void MeleeSparesTeammatesAndTLandsOrAbortsTheLanding()
    {
        // This Knight has no colour, so it is a teammate and has to keep its full 400 health.
        Board("place Knight 0 10");
        Run("press X", "wait 1");
        Assert.Equal(400f, Health(2));

        // The second T starts a landing and the third, 0.3 s later, cancels it, so the mech must
        // still be above 4.
        Run("press T", "wait 1.5", "press T", "wait 0.3", "press T", "wait 1");
        Assert.True(Logged("[Zaku3] flight landing aborted"));
        Assert.False(Logged("[Zaku3] flight landed"));
        Assert.True(Pos(0).y > 4f);
        // After the abort the mech is still flying, so one more T lands it.
        Run("press T", "wait 4");
        Assert.True(Logged("[Zaku3] flight landed"));
    }
}
