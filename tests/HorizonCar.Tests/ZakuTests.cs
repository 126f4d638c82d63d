/*
 * Tests ZakuRig and the parts its comment lists through the same GameTest command harness: a test
 * places units, runs the battle and inputs as text commands, then checks log lines, health,
 * positions, GUI text, lights and playing sounds. Board places the mech at the origin with its
 * pilot 4 units behind, starts the battle and boards with E, so the mech is unit 0, the pilot unit
 * 1, and later placements are 2 and up. Board returns the command output, but unlike the Zaku III
 * helper it asserts nothing, so tests check boarding themselves where they need to. Several
 * expected numbers are written out with the arithmetic behind them.
 */
using System.Collections.Generic;
using System.Linq;
using HorizonCar;
using Landfall.TABS;
using UnityEngine;
using Xunit;

// Zaku II (扎古II（可驾驶）): ZakuRig, ZakuModelFactory, ZakuAudio, ZakuTracer, ZakuProfile.
public class ZakuTests : GameTest
{
    const string Zaku = "扎古II（可驾驶）";

    public ZakuTests(GameFixture game) : base(game) { }

    /// <summary>
    /// Looks up the rig on the unit at placement index n.
    /// </summary>
    static ZakuRig Rig(int n) => ZakuRig.Of(UnitAt(n));

    // Zaku 0 at the origin facing +z, its pilot 1 behind it, in battle and boarded.
    string Board() => Run("place " + Zaku + " 0 0", "place Knight 0 -4", "wait 2.5", "battle", "possess 1", "press E");

    /// <summary>
    /// The main rigidbody's euler yaw is in 0 to 360, so a left turn reads near 276 rather than −84
    /// unless it is mapped with DeltaAngle.
    /// </summary>
    static float Yaw(int n) => UnitAt(n).data.mainRig.rotation.eulerAngles.y;

    [Fact]
    public void PlacingTheUnitConvertsItFromTheModelAndPosesItForPlacement()
    {
        string all = string.Join("\n", Game.Log);
        // Read from the whole Game.Log before any placement, since parsing and mesh building
        // happen before the first command.
        Assert.Contains("[Zaku] rigdef parsed: 20 pivots, height=7", all);
        Assert.Contains("[Zaku] OBJ parse finished: objects=17", all);
        Assert.Contains("[Zaku] meshes built: parts=17 scale=1.64286", all);

        Run("place " + Zaku + " 0 0", "wait 2.5");
        // Six limbs have their joints swapped for kinematic movement after conversion.
        Assert.True(Logged("[Zaku] joints removed, kinematic limbs: 6"));
        // The gun hangs along the forearm: its muzzle lies below the grip in the model.
        Assert.True(Logged("[Zaku] weapon parts: gun=True axe=True side=1 muzzleOff=(0.00, -2.63, 0.00)"));
        Assert.True(Logged("[Zaku] converted: " + Zaku));
        // Any log line containing "failed" fails the test, which covers every conversion step at
        // once.
        Assert.False(Logged("failed"));
        ZakuRig rig = Rig(0);
        Assert.True(rig.Converted);
        Assert.True(Part(0, "G_part_body").gameObject.activeInHierarchy);
        // Placement pose: the unit stands on the ground, its feet on the deck, no battle logic runs.
        Assert.InRange(Pos(0).y, -0.05f, 0.05f);
        Assert.InRange(Part(0, "G_part_foot_L").position.y, 0.3f, 1.2f);
        Assert.False(Logged("[Zaku] armed for battle"));
        Assert.False(rig.AutoDriving);
    }

    [Fact]
    public void BattleArmsItAndPublishesItsNavGround()
    {
        Run("place " + Zaku + " 3 7", "wait 2.5", "battle", "wait 0.2");
        // The arming log reports the placement point exactly, so arming does not move the unit.
        Assert.True(Logged("[Zaku] armed for battle at (3.00, 0.00, 7.00)"));
        DataHandler d = UnitAt(0).data;
        Assert.True(d.isGrounded);
        Assert.InRange(d.groundPosition.y, -0.05f, 0.05f);
        Assert.Equal(3f, d.groundPosition.x, 1);
        // On flat ground the published normal has to be exactly straight up.
        Assert.Equal(Vector3.up, d.groundNormal);
        // With no pilot, the AI takes over as soon as the battle starts.
        Assert.True(Rig(0).AutoDriving);
    }

    [Fact]
    public void EBoardsTheZakuNearThePilotAndELeavesIt()
    {
        Board();
        Assert.True(Logged("[Zaku] drive begin"));
        Assert.True(Rig(0).Driving);
        // The pilot rides in the seat, high in the body.
        Assert.InRange(Pos(1).y, 6f, 11f);

        Run("press E", "wait 0.5");
        Assert.True(Logged("[Zaku] drive end"));
        Assert.False(Rig(0).Driving);
        Vector3 pilot = Pos(1);
        // The pilot ends up back at standing height, 0.5 to 2 up, instead of staying at the seat.
        Assert.InRange(pilot.y, 0.5f, 2f);
        Assert.InRange(pilot.x, 2.5f, 5f);   // put out on the right
    }

    [Fact]
    public void EOutOfReachBoardsNothingAndEOutsideBattleNothing()
    {
        Run("place " + Zaku + " 0 0", "place Knight 0 -30", "wait 2.5", "possess 1", "press E");
        Assert.False(Logged("[Zaku] drive begin"));   // placement: E is not handled
        Run("battle", "press E");
        Assert.False(Logged("[Zaku] drive begin"));   // 30 away: beyond the enter radius of 9.9
        Assert.False(Rig(0).Driving);
    }

    [Fact]
    public void WWalksADoubleTapRunsSReversesAndAWallStopsIt()
    {
        Board();
        Run("hold W 1.5");
        float walkZ = Pos(0).z;
        Assert.InRange(walkZ, 2f, 6f);
        Assert.InRange(Rig(0).CurrentSpeed, 3.2f, 3.5f);          // walk speed 3.45

        // The wall is placed ahead before the run starts; press W followed by the key held through
        // Host.Run makes the double tap.
        Run("block 0 30 30 20 2", "press W");
        Host.SetKey(KeyCode.W, true);
        Host.Run(2f);
        // The GUI must say MODE RUN while the key is still held.
        Assert.Contains("MODE RUN", Host.GuiLines);
        Assert.InRange(Rig(0).CurrentSpeed, 9.3f, 9.6f);          // run speed 9.53
        Run("hold W 3");
        Assert.InRange(Pos(0).z, 20f, 29f);   // stopped by the wall at 29

        // Backing up drops the run: the next W walks.
        Run("hold S 1", "hold W 2");
        Assert.InRange(Rig(0).CurrentSpeed, 3.2f, 3.5f);
    }

    [Fact]
    public void ATurnsLeftAndDTurnsRight()
    {
        Board();
        Run("hold D 1");
        float right = Yaw(0);
        Assert.InRange(right, 70f, 95f);                           // 84°/s on the spot
        Run("hold A 2");
        // Holding A for 2 s at about 84°/s from about 84° ends near −84°, which DeltaAngle keeps
        // in the −95 to −70 band.
        Assert.InRange(Mathf.DeltaAngle(0f, Yaw(0)), -95f, -70f);
    }

    [Fact]
    public void SpaceJumpsThrustsAndLands()
    {
        Board();
        Run("press Space", "hold Space 1");
        Assert.True(Logged("[Zaku] boost jump"));
        float high = Pos(0).y;
        Assert.InRange(high, 3f, 12f);
        // The GUI text is split into lines, trimmed and given the same two-space prefix as the
        // expected value, so Contains needs an exact whole line.
        Assert.Contains("  MODE AIR", Run("gui").Replace("\r", "").Split('\n').Select(l => "  " + l.Trim()));
        Run("wait 3");
        Assert.True(Logged("[Zaku] landing impact="));
        Assert.InRange(Pos(0).y, -0.05f, 0.05f);
    }

    [Fact]
    public void TFliesSpaceClimbsAndTLandsIt()
    {
        Board();
        Run("press T", "hold Space 1.5");
        // The logged hover height 5.6 is matched exactly as text.
        Assert.True(Logged("[Zaku] flight mode ON, hover=5.6"));
        Assert.Contains("  MODE FLIGHT", Run("gui").Replace("\r", "").Split('\n').Select(l => "  " + l.Trim()));
        // Holding Space for 1.5 s in flight climbs to somewhere between 10 and 60.
        Assert.InRange(Pos(0).y, 10f, 60f);
        Run("press T", "wait 5");
        Assert.True(Logged("[Zaku] flight landing initiated"));
        Assert.True(Logged("[Zaku] flight landed"));
        Assert.InRange(Pos(0).y, -0.05f, 0.05f);
    }

    [Fact]
    public void TracersHitAUnitFor720AndTheGunPlaysTheGamesSound()
    {
        // Two Zakus flown by the AI open fire on each other; the first damage is one round.
        Run("place " + Zaku + " 0 0", "place " + Zaku + " 0 60 blue", "wait 2.5", "battle");
        string audio = null;
        // Polls every 0.1 s for up to 4 s until unit 1 loses health, and grabs the audio report
        // the first time a tracer exists so the gun sound is caught while it plays.
        for (int i = 0; i < 40 && Health(1) == 38000f; i++)
        {
            Run("wait 0.1");
            if (audio == null && Object.FindObjectsOfType<ZakuTracer>().Length > 0) audio = Run("audio");
        }
        // Exactly one round: 38000 − 720 = 37280.
        Assert.Equal(38000f - 720f, Health(1));
        Assert.Contains("SoundPlayerShot", audio);
        Assert.False(Logged("[Zaku] SoundPlayer service not found"));
    }

    [Fact]
    public void TracersThatHitNoUnitSparkOnTheWallAndBurnOut()
    {
        Board();
        Run("block 0 30 30 20 2");
        Host.SetKey(KeyCode.Mouse0, true);
        bool spark = false;
        // Steps 60 frames, one second; spark is ORed so a flash seen on any frame counts even if
        // it is gone by the end.
        for (int i = 0; i < 60; i++) { Host.Step(1f / 60f); spark |= Find("ZAK_HitFlash") != null; }
        Host.SetKey(KeyCode.Mouse0, false);
        Assert.True(spark, "no impact on the wall");
        Run("wait 2");
        // Two seconds after firing stops, every tracer has been removed.
        Assert.Empty(Object.FindObjectsOfType<ZakuTracer>());
        // The mech's own tracers must not hurt it.
        Assert.Equal(38000f, Health(0));
    }

    [Fact]
    public void TheAxeKillsAnEnemyInReachAndSparesATeammate()
    {
        // Unit 2 is the blue Knight 6 ahead; unit 3 is the red Knight, which the later comment
        // treats as a teammate.
        Run("place " + Zaku + " 0 0", "place Knight 0 -4", "place Knight 0 6 blue", "place Knight 1.5 3 red", "wait 2.5",
            "battle", "possess 1", "press E", "press Alpha2", "wait 0.5", "press Mouse0", "wait 0.8");
        Assert.True(Logged("[Zaku] weapon swap -> axe"));
        Assert.True(UnitAt(2).data.Dead);
        // 400 − 720 = −320, so at most −320 means at least one axe blow landed.
        Assert.True(Health(2) <= 400f - 720f);   // 720 from the axe
        Assert.False(UnitAt(3).data.Dead);                        // the teammate in reach is spared (the knight's blows aside)
    }

    [Fact]
    public void KickAndStompHurtEnemiesInReach()
    {
        // Knights walk up to the Zaku and are kicked and stomped.
        Board();
        // The 1.8 s wait lets the blue Knight walk into kick range before Z.
        Run("place Knight 0 9 blue", "wait 1.8", "press Z", "wait 1");
        // 400 − 416 = −16, so the kick dealt exactly 416.
        Assert.Equal(400f - 416f, Health(2));
        Run("place Knight 0 9 blue", "wait 1.8", "press X", "wait 1.5");
        Assert.True(Health(3) < 400f, "stomp");
        Assert.NotNull(Playing("ZAK_V_stomp"));
    }

    [Fact]
    public void TheRightMousePunchHitsAnEnemyMechInReach()
    {
        // The straight punch lands at shoulder height (fist about 6 up, impact sphere 2.2 round it): it meets a mech
        // standing close, while a Knight stays below its reach (the kick and stomp are for those).
        Run("place " + Zaku + " 0 0", "place Knight 0 -4", "place " + Zaku + " 0 7 blue", "wait 2.5",
            "battle", "possess 1", "press E", "press Mouse1", "wait 0.4");
        // 38000 − 380 × 0.8 = 37696.
        Assert.Equal(38000f - 380f * 0.8f, Health(2));
    }

    [Fact]
    public void PitchedDownThePlayersSightPutsTheTracersOnAKnightAhead()
    {
        // The sight sits just above the Zaku's head on the screen, on the camera's line (1.5 right of the Zaku):
        // looking down 18° brings it onto the ground where the knight walks in, and one round kills it.
        Board();
        // The Knight is placed at x=1.5, on the camera's line, so the sight lines up on it once
        // the view is pitched 18° down.
        Run("place Knight 1.5 30 blue", "look 0 -18", "wait 0.2", "hold Mouse0 1.5");
        Assert.True(UnitAt(2).data.Dead);
        // The health must be exactly 400 − 720 = −320, so one round killed it and no more landed.
        Assert.Equal(400f - 720f, Health(2));
    }

    [Fact]
    public void QAndPSwitchTheEyeLightsAndTheHudShowsTheDrive()
    {
        Board();
        string gui = Run("gui");
        Assert.Contains("MS-06FZ  ZAKU II FZ", gui);
        Assert.Contains("MODE WALK", gui);
        Assert.Contains("EYES OFF  [Q]", gui);
        Assert.Contains("WPN  MACHINE GUN", gui);
        // Single requires exactly one light named eye_L, and its intensity starts at 0 with the
        // eyes off.
        Assert.Equal(0f, Object.FindObjectsOfType<Light>().Where(l => l.name == "eye_L").Single().intensity);

        Run("press Q");
        Assert.True(Rig(0).LightsOn);
        Assert.Contains("EYES ON  [Q]", Run("gui"));
        Assert.Equal(3.2f, Object.FindObjectsOfType<Light>().Where(l => l.name == "eye_L").Single().intensity);
        Run("press P");
        Assert.False(Rig(0).LightsOn);
        Assert.Equal(0f, Object.FindObjectsOfType<Light>().Where(l => l.name == "eye_R").Single().intensity);

        Run("press E");
        Assert.DoesNotContain("ZAKU II FZ", Run("gui"));
    }

    [Fact]
    public void FiringShakesTheCameraAndTheShakeDiesAway()
    {
        Board();
        Run("wait 0.5");
        Transform cam = Camera.main.transform;
        // Records the camera's local rotation over 8 frames of 1/60 s.
        List<Quaternion> Sample()
        {
            var r = new List<Quaternion>();
            for (int i = 0; i < 8; i++) { Host.Step(1f / 60f); r.Add(cam.localRotation); }
            return r;
        }
        Host.SetKey(KeyCode.Mouse0, true);
        Host.Run(0.4f);
        List<Quaternion> firing = Sample();
        Host.SetKey(KeyCode.Mouse0, false);
        Host.Run(1f);
        List<Quaternion> still = Sample();
        // Compares only the x and y quaternion parts, enough to show pitch and yaw shake.
        static float Diff(Quaternion a, Quaternion b) => Mathf.Abs(a.x - b.x) + Mathf.Abs(a.y - b.y);
        // At least one sample while firing has to move by more than 3e-4 from the first.
        Assert.True(firing.Skip(1).Any(q => Diff(q, firing[0]) > 3e-4f), "no shake while firing");
        // One second after firing stops, every sample stays within 1e-5 of the first, so the shake
        // has settled.
        Assert.True(still.All(q => Diff(q, still[0]) < 1e-5f), "shake did not die away");
    }

    [Fact]
    public void FirstPersonPutsTheCameraInTheCockpit()
    {
        // First-person view is set before boarding, so it applies as soon as the pilot gets in.
        Run("view first");
        Board();
        Run("wait 0.2");
        Assert.True(Part(0, "MechCockpit").gameObject.activeInHierarchy);
        Vector3 cam = Camera.main.transform.position;
        Assert.InRange(cam.y, 6f, 11f);                       // at the seat, in the upper body
        // The mech is at the origin, so a horizontal distance under 2 puts the camera inside it.
        Assert.InRange(new Vector2(cam.x, cam.z).magnitude, 0f, 2f);
        // The body mesh is hidden so it does not block the cockpit view.
        Assert.False(Part(0, "G_part_body").GetComponent<MeshRenderer>().enabled);

        Run("press E", "wait 0.2");
        Assert.False(Part(0, "MechCockpit").gameObject.activeInHierarchy);
        Assert.True(Part(0, "G_part_body").GetComponent<MeshRenderer>().enabled);
    }

    [Fact]
    public void AnUndrivenArmedZakuHuntsAndShootsAnEnemy()
    {
        // The blue mech starts at z=0 and the red one at z=−70, 70 apart.
        Run("place " + Zaku + " 0 0 blue", "place " + Zaku + " 0 -70 red", "wait 2.5", "battle", "wait 3");
        // Both are flown by the AI: they close in and their tracers hurt each other.
        Assert.InRange(Pos(0).z, -60f, -3f);
        Assert.True(Health(1) < 38000f);
        Assert.True(Health(0) < 38000f);
        Assert.NotNull(Playing("SoundPlayerShot"));
    }

    [Fact]
    public void MeleeKeysDoNotMakeAnUndrivenZakuStrike()
    {
        // Z is pressed while the Knight is possessed but before any E, so the mech stays
        // AI-driven.
        Run("place " + Zaku + " 0 0", "place Knight 0 -4", "wait 2.5", "battle", "possess 1", "press Z", "wait 0.5");
        Assert.True(Rig(0).AutoDriving);
        Assert.Null(Playing("ZAK_V_shot"));
    }

    [Fact]
    public void AnAiZakuWithNoEnemyStaysPut()
    {
        // The Knight has no colour, so the mech has no enemy to chase.
        Run("place " + Zaku + " 0 0", "place Knight 5 5", "wait 2.5", "battle", "wait 2");
        Assert.Equal(0f, Pos(0).z, 1);
        Assert.Empty(Object.FindObjectsOfType<ZakuTracer>());
        Assert.Equal(400f, Health(1));
    }

    [Fact]
    public void RunningIntoAnEnemyRamsIt()
    {
        Board();
        Run("press W", "hold W 1.5", "place Knight 0 25 blue", "hold W 2");
        float h = Health(2);
        // The formula gives 155.5 × 0.8 = 124.4 damage, leaving 275.6; the band allows for the
        // speed at impact.
        Assert.InRange(h, -200f, 300f);                           // (9.5 - 7.4) * 55 + 40, times 0.8
    }

    [Fact]
    public void AHitMakesTheAiDodge()
    {
        // 500 damage to a pilot-less mech has to set off a boost jump and move it more than 2
        // units sideways.
        Run("place " + Zaku + " 0 0", "wait 2.5", "battle", "wait 0.5", "damage 0 500", "wait 1");
        Assert.True(Logged("[Zaku] boost jump"));
        Vector3 p = Pos(0);
        Assert.True(new Vector2(p.x, p.z).magnitude > 2f, "did not move");
    }

    [Fact]
    public void DeathLeavesAFaceDownWreckAndPutsThePilotOut()
    {
        Board();
        // 40000 is more than the 38000 starting health, so it destroys the mech.
        Run("damage 0 40000", "wait 3");
        Assert.True(Logged("[Zaku] destroyed"));
        Assert.True(Logged("[Zaku] drive end"));
        Assert.True(Logged("[Zaku] wreck hit the deck at"));
        Assert.True(Logged("[Zaku] wreck parked face-down on the deck"));
        // The possess ability no longer holds a unit once the wreck puts its pilot out.
        Assert.Null(Object.FindObjectOfType<CameraAbilityPossess>().currentUnit);
        Assert.False(Rig(0).Driving);
        Assert.False(UnitAt(1).data.Dead);
        Assert.InRange(Pos(1).y, 0.5f, 2f);
        // Face down: the body's up now lies flat.
        Assert.InRange(Mathf.Abs(Vector3.Dot(UnitAt(0).data.mainRig.rotation * Vector3.up, Vector3.up)), 0f, 0.3f);
        Assert.InRange(Pos(0).y, 0f, 3f);
    }

    [Fact]
    public void DrivingPlaysTheServoAndJetLoopsThatFollowTheMotion()
    {
        Board();
        Assert.True(Playing("ZAK_jet").loop);
        float idle = Playing("ZAK_servo").pitch;
        Host.SetKey(KeyCode.W, true);
        Host.Run(1.5f);
        // The servo pitch rises by more than 0.3 over 1.5 s of walking.
        Assert.True(Playing("ZAK_servo").pitch > idle + 0.3f, "servo pitch does not follow the speed");
        Host.SetKey(KeyCode.W, false);
        float jetIdle = Playing("ZAK_jet").volume;
        Run("press Space", "hold Space 0.5");
        // The jet volume rises by more than 0.05 while Space thrusts.
        Assert.True(Playing("ZAK_jet").volume > jetIdle + 0.05f, "jet does not follow the thrust");
    }
}
