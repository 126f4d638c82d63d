/*
 * Drives the drivable Strike Freedom through the game host with text commands, held keys and fixed
 * 60 Hz steps, then checks log lines, HUD text, positions, speeds and health. Most tests start
 * with Board, which places the mech at index 0 and a red Knight at index 1, enters battle and
 * possesses the Knight so that E makes it climb aboard. Units placed later take indices 2, 3 and
 * onward in placement order, which is why Health and Pos use those numbers. Rig reads the mech's
 * StrikeFreedomRig component afresh on each call.
 */
using System.Linq;
using HorizonCar;
using Landfall.TABS;
using UnityEngine;
using Xunit;

// Strike Freedom: each job driven as example/strikefreedom.txt drives it.
public class StrikeFreedomTests : GameTest
{
    const string Sf = "强袭自由高达（可驾驶）";

    public StrikeFreedomTests(GameFixture game) : base(game) { }

    /// <summary>
    /// Unit 0 is always the Strike Freedom, because every test places it first.
    /// </summary>
    static StrikeFreedomRig Rig() => StrikeFreedomRig.Of(UnitAt(0));

    // Strike Freedom at (0, 5) and a red Knight beside it; battle; the Knight boards it with E.
    void Board(params string[] more)
    {
        // The three-second wait lets the placed mech finish converting before battle starts.
        // Possessing unit 1 puts the player in the Knight, and E is what asks to board.
        Run("place " + Sf + " 0 5", "place Knight 3 0", "wait 3", "battle", "possess 1", "press E");
        Run(more);
    }

    // Holds several keys at once for the given seconds (the example holds one at a time).
    static void HoldKeys(float seconds, params KeyCode[] keys)
    {
        foreach (KeyCode k in keys) Host.SetKey(k, true);
        Host.Run(seconds);
        foreach (KeyCode k in keys) Host.SetKey(k, false);
        // One extra 60 Hz step after release lets the game see the key-up before the test reads
        // any state.
        Host.Step(1f / 60f);
    }

    [Fact]
    public void PlacingItConvertsItWithItsWingsAndHoldsThePlacementPose()
    {
        Run("place " + Sf + " 0 5", "wait 3", "wait 1");
        Assert.True(Logged("[StrikeFreedom] converted: " + Sf));
        Assert.True(Logged("open wing group materials: right_wing + mini_bim found"));
        Assert.True(Rig().Converted);
        Assert.NotNull(Find("HZD_StrikeFreedomRoot"));
        // Exactly two wing hubs are expected. GetComponentsInChildren(true) also counts inactive
        // ones, so hidden wings still count.
        Assert.True(UnitAt(0).GetComponentsInChildren<Transform>(true).Count(t => t.name.StartsWith("G_wingHub_wing_")) == 2);
        Assert.True(UnitAt(0).data.mainRig.isKinematic);
        // Within 0.1 of (0, 0, 5) means the placement pose holds at the spot it was placed, and
        // the kinematic body keeps it from drifting.
        Assert.True(Vector3.Distance(new Vector3(0f, 0f, 5f), Pos(0)) < 0.1f);
        Assert.True(Rig().Grounded);
        Assert.False(Logged("armed for battle"));
    }

    [Fact]
    public void BattleArmsItAndPublishesTheNavGround()
    {
        Run("place " + Sf + " 0 5", "place Knight 3 0", "wait 3", "battle");
        // The y value may print as negative zero, so both spellings of the log line are accepted.
        Assert.True(Logged("[StrikeFreedom] armed for battle at (0.00, -0.00, 5.00)") || Logged("[StrikeFreedom] armed for battle at (0.00, 0.00, 5.00)"));
        Run("possess 1", "press E", "hold W 1");
        DataHandler d = UnitAt(0).data;
        Assert.True(d.isGrounded);
        // One second of walking forward from z 5 must carry the mech past z 7, and the published
        // ground point must follow it to within 0.5 along z.
        Assert.True(Mathf.Abs(d.groundPosition.z - Pos(0).z) < 0.5f && Pos(0).z > 7f);
        // The precision argument rounds both values to one decimal place, so any ground height
        // that rounds to 0.0 passes.
        Assert.Equal(0f, d.groundPosition.y, 1);
    }

    [Fact]
    public void AKnightBoardsWithEAndLeavesWithE()
    {
        Board();
        Assert.True(Logged("[StrikeFreedom] drive begin"));
        Assert.True(Rig().Driving);
        Assert.Same(UnitAt(1), Rig().Driver);
        Assert.True(Pos(1).y > 6f);                       // seated high in the chest
        Assert.Contains("ZGMF-X20A  STRIKE FREEDOM", Host.GuiLines);
        Run("press E", "wait 0.5");
        Assert.True(Logged("[StrikeFreedom] drive end"));
        Assert.False(Rig().Driving);
        // The pilot is put down on the ground, below 2, and more than 3 units away from the mech's
        // position.
        Assert.True(Pos(1).y < 2f && Vector3.Distance(Pos(1), Pos(0)) > 3f);   // put down beside it
        Assert.DoesNotContain("ZGMF-X20A  STRIKE FREEDOM", Host.GuiLines);
    }

    [Fact]
    public void BoardingNeedsTheKnightNearIt()
    {
        // At x 40 the Knight is far from the mech at (0, 5), so E must not start a drive.
        Run("place " + Sf + " 0 5", "place Knight 40 0", "wait 3", "battle", "possess 1", "press E");
        Assert.False(Logged("drive begin"));
        Assert.False(Rig().Driving);
    }

    [Fact]
    public void ItWalksRunsTurnsBoostJumpsHoversAndLands()
    {
        Board("hold W 1");
        // A single-press hold of one second only reaches walking speed.
        Assert.InRange(Rig().CurrentSpeed, 3.5f, 4.2f);   // walk 4.09
        // This press and the hold that follows form the double tap that switches to running.
        Run("press W");
        HoldKeys(1.5f, KeyCode.W);
        Assert.InRange(Rig().CurrentSpeed, 11f, 12.4f);   // double tap: run 12.26
        Host.SetKey(KeyCode.W, true);
        // W is held again for one frame so that the HUD is read while the run input is live.
        Host.Step(1f / 60f);
        Assert.Contains("MODE RUN", Host.GuiLines);
        Host.SetKey(KeyCode.W, false);
        float yaw = Rig().Yaw;
        Run("hold A 1");
        // DeltaAngle handles wrap-around. For example, a yaw of 350 turning to 20 counts as 30°,
        // not 330°.
        Assert.True(Mathf.Abs(Mathf.DeltaAngle(yaw, Rig().Yaw)) > 25f);
        Run("press Space", "wait 0.3");
        Assert.True(Logged("[StrikeFreedom] boost jump"));
        // Jump height is read 0.3 s after the press.
        Assert.True(Pos(0).y > 2f);
        Run("hold Space 1");
        float hover = Pos(0).y;
        Assert.True(hover > 5f);
        // Three seconds with no input lets the mech fall, log the landing and come to rest below
        // 0.1.
        Run("wait 3");
        Assert.True(Logged("[StrikeFreedom] landing impact="));
        Assert.True(Rig().Grounded);
        Assert.True(Pos(0).y < 0.1f);
    }

    [Fact]
    public void AWallStopsTheWalk()
    {
        // Walking for three seconds at about 4 per second from z 5 would carry the mech well past
        // 13 unless the blocked wall stops it.
        Board("block 0 14 10 6 1", "hold W 3");
        Assert.True(Pos(0).z < 13f);
    }

    [Fact]
    public void ItFliesClimbsCruisesDashesAndLandsWithItsWingsSpread()
    {
        // T toggles flight, and 1.5 s gives it time to rise to its hover height.
        Board("press T", "wait 1.5");
        Assert.True(Logged("[StrikeFreedom] flight mode ON, hover="));
        Assert.InRange(Pos(0).y, 5.5f, 7f);                // hover 3.4 K
        Assert.Contains("MODE FLIGHT", Host.GuiLines);
        Assert.True(Part(0, "G_wingExpanded").gameObject.activeInHierarchy);
        Run("hold Space 1");
        Assert.True(Pos(0).y > 15f);                       // climb
        Run("hold W 1");
        Assert.InRange(Rig().CurrentSpeed, 38f, 42f);      // cruise 41.8
        // Both keys must be down together for the dash, which the one-key hold command cannot do.
        HoldKeys(1.2f, KeyCode.LeftShift, KeyCode.W);
        Assert.True(Rig().CurrentSpeed > 100f);            // dash 141
        Run("hold LeftControl 1");
        // Three T presses in turn start a landing, cancel it, and start it again. The five-second
        // wait then lets the last one finish.
        Run("press T");
        Assert.True(Logged("[StrikeFreedom] flight landing initiated"));
        Run("press T");
        Assert.True(Logged("[StrikeFreedom] flight landing aborted"));
        Run("press T", "wait 5");
        Assert.True(Logged("[StrikeFreedom] flight landed"));
        Assert.True(Rig().Grounded);
        Assert.Contains("MODE WALK", Host.GuiLines);
    }

    [Fact]
    public void ARifleTapFiresABolt()
    {
        // The Cthulhu is placed blue at index 2. A single short press is treated as a tap, which
        // fires one bolt.
        Board("place Cthulhu 1.5 30 blue", "wait 0.2", "press Mouse0");
        Host.Run(0.2f);
        Assert.NotEmpty(Object.FindObjectsOfType<StrikeFreedomBolt>());
        Assert.Equal(60000f, Health(2));                  // still in flight
        Run("wait 0.3");
        // 700 × 1.75 = 1225, so the Cthulhu must be at or below 58775. By then the bolt has also
        // been removed.
        Assert.True(Health(2) <= 60000f - 700f * 1.75f);
        Assert.Empty(Object.FindObjectsOfType<StrikeFreedomBolt>());
    }

    [Fact]
    public void ABoltStepCrossingAnEnemyAndAWallBehindItHitsTheEnemy()
    {
        Run("place " + Sf + " 0 5", "block 1.5 31.5 8 12 0.4", "place Cthulhu 1.5 30 blue", "wait 3");
        // The bolt is spawned directly, without a driver. It starts 2.2 short of the Cthulhu at z
        // 30, with the block's wall at z 31.5 just behind it, so one step of travel can cross
        // both.
        new GameObject("HZD_Bolt").AddComponent<StrikeFreedomBolt>().Init(Rig(), Vector3.forward, new Vector3(1.5f, 5f, 27.8f), StrikeFreedomProfile.K);
        Run("wait 0.2");
        // No Knight was placed here, so the Cthulhu is unit 1.
        Assert.True(Health(1) <= 60000f - 700f * 1.75f);   // the direct hit, not the blast at the wall
    }

    [Fact]
    public void HoldingTheTriggerChargesAndFiresTheLaser()
    {
        // Looking down 4° puts the beam through the Cthulhu's body rather than grazing its top.
        Board("place Cthulhu 0 40 blue", "wait 0.2", "look 0 -4");
        Host.SetKey(KeyCode.Mouse0, true);
        // At 0.15 s into the hold, a charge object already exists. After a further 0.6 s, the
        // laser loop sound and the beam's core line are both live.
        Host.Run(0.15f);
        Assert.NotNull(Find("HZD_Charge0"));              // charging
        Host.Run(0.6f);
        Assert.NotNull(Playing("GND_laser_loop"));
        Assert.Contains(Object.FindObjectsOfType<LineRenderer>(), l => l.name == "HZD_LaserCore0" && l.enabled);
        Host.SetKey(KeyCode.Mouse0, false);
        Run("wait 0.2");
        Assert.True(Health(2) < 60000f);
        Assert.Empty(Object.FindObjectsOfType<StrikeFreedomBolt>());   // a hold fires no bolt
        Assert.DoesNotContain(Object.FindObjectsOfType<LineRenderer>(), l => l.name == "HZD_LaserCore0" && l.enabled);
    }

    [Fact]
    public void SabersCutAndKickAndStompHit()
    {
        Board("press Alpha2");
        Assert.True(Logged("[StrikeFreedom] weapon -> SABER"));
        Assert.Contains("WPN  SABER", Host.GuiLines);
        Run("wait 0.5", "place Cthulhu 0 13 blue", "press Mouse0", "wait 0.8");   // a cut waits out the draw
        // The cut alone is min(900, 1400) × 1.75 = 1575, which is already more than the 1500
        // required.
        Assert.True(Health(2) < 60000f - 1500f);          // min(900, 1400) x 1.75 and the blast
        Run("place Knight -1 9 blue", "press Z", "wait 0.8");
        // Knights start at 400 health, so anything lower means the kick landed.
        Assert.True(Health(3) < 400f);
        Run("place Knight 1 8 blue", "press X", "wait 1.1");
        Assert.True(Health(4) < 400f);
        Assert.NotNull(Playing("GND_V_stomp"));
        Run("press Alpha1");
        Assert.True(Logged("[StrikeFreedom] weapon -> RIFLE"));
    }

    [Fact]
    public void MissilesFlyWithFAndTheDragoonsGoOutFireAndComeBackWithR()
    {
        Board("place Knight 0 40 blue", "press F");
        Assert.True(Logged("[StrikeFreedom] missile barrage: 30 rockets"));
        Run("wait 2.5");
        Assert.True(Health(2) < 400f);
        Run("press F");   // 16 s cooldown
        // The second F press, 2.5 s after the first, falls inside the cooldown, so only one
        // barrage line is logged.
        Assert.Single(Logged(), l => l.Contains("missile barrage"));
        Run("press R", "wait 0.5");
        Assert.Contains("DRAGOON OUT [R] = FIRE", Host.GuiLines);
        // The renderer array is captured while the pods are out and checked again after the
        // recall, so the same renderers must later be hidden. The charge effect is left out of
        // both checks.
        MeshRenderer[] pods = Find("HZD_Funnels").GetComponentsInChildren<MeshRenderer>().Where(r => r.name != "funnel_charge").ToArray();
        Assert.NotEmpty(pods);
        Assert.All(pods, r => Assert.True(r.enabled));   // the pods show while they are out
        Run("press R", "wait 0.5");
        Assert.True(Logged("[StrikeFreedom] DRAGOON volley"));
        Assert.Contains("DRAGOON FIRING", Host.GuiLines);
        // After the volley runs for two seconds, R recalls the pods. One second later the HUD
        // shows them as ready again.
        Run("wait 2", "press R", "wait 1");
        Assert.Contains("DRAGOON READY [R]", Host.GuiLines);
        Assert.All(pods, r => Assert.False(r.enabled));  // and hide once recalled
    }

    [Fact]
    public void EyesLightWithQAndPAndTheHudAndCameraFollowTheDriver()
    {
        Board();
        Assert.Contains("EYES OFF  [Q]", Host.GuiLines);
        Run("press Q");
        Assert.True(Rig().LightsOn);
        Assert.Contains("EYES ON  [Q]", Host.GuiLines);
        Run("press P");
        Assert.False(Rig().LightsOn);
        Assert.Contains("WPN  RIFLE", Host.GuiLines);
        Assert.Contains("MODE WALK", Host.GuiLines);
        Assert.Contains("DRAGOON READY [R]", Host.GuiLines);

        // The local offset is sampled before the shot, so any shake moves the camera away from it.
        Vector3 home = Camera.main.transform.localPosition;
        Run("press Mouse0");
        Host.Run(0.2f);
        Assert.NotEqual(home, Camera.main.transform.localPosition);   // recoil shake

        // The mech faces along +z, so the third-person camera sits more than 10 behind it.
        Assert.True(Camera.main.transform.position.z < Pos(0).z - 10f);   // third person: behind it
        Run("view first", "wait 0.2");
        Transform cockpit = Part(0, "MechCockpit");
        Assert.True(cockpit.gameObject.activeInHierarchy);
        Assert.True(Vector3.Distance(Camera.main.transform.position, cockpit.position) < 0.5f);   // from the seat
        Run("view third", "wait 0.2");
        // activeSelf is checked rather than activeInHierarchy, so the cockpit object itself must
        // be switched off, not just hidden through a parent.
        Assert.False(cockpit.gameObject.activeSelf);
    }

    [Fact]
    public void AnUndrivenArmedStrikeFreedomFightsOnItsOwn()
    {
        // No one possesses or boards anything, so the flight, the barrage and the Knight's death
        // all come from the mech acting alone within five seconds.
        Run("place " + Sf + " 0 5", "place Knight 0 60 blue", "wait 3", "battle", "wait 5");
        Assert.True(Logged("[StrikeFreedom] flight mode ON"));
        Assert.True(Logged("[StrikeFreedom] missile barrage: 30 rockets"));
        Assert.True(UnitAt(1).data.Dead);
        Assert.False(Rig().Driving);
    }

    [Fact]
    public void NothingFightsInPlacement()
    {
        // Without the battle command the game stays in placement, so the Knight keeps its full
        // 400.
        Run("place " + Sf + " 0 5", "place Knight 0 60 blue", "wait 5");
        Assert.False(Logged("flight mode ON"));
        Assert.Equal(400f, Health(1));
    }

    [Fact]
    public void RunningIntoAnEnemyRamsItAndAHitRingsTheArmour()
    {
        // A short walk, a pause, and then a tap followed by a hold gives the double tap that
        // starts the run toward the blue Knight at z 30.
        Board("place Knight 0 30 blue", "hold W 0.1", "wait 0.1", "press W", "hold W 2.2");
        Assert.True(Health(2) < 400f);
        // Damage dealt to the mech itself must start the armour hit sound.
        Run("wait 0.3", "damage 0 1000");
        Assert.NotNull(Playing("GND_V_shot"));
    }

    [Fact]
    public void RammingAFriendDoesNotHurtIt()
    {
        // The red Knight is on the player's team. Reaching past z 13 shows the mech ran up to it,
        // yet the Knight keeps all 400 health.
        Board("place Knight 0 18 red", "hold W 0.1", "wait 0.1", "press W", "hold W 2.2");
        Assert.True(Pos(0).z > 13f);                       // it ran up to the friend
        Assert.Equal(400f, Health(2));
    }

    [Fact]
    public void WhenItDiesThePilotIsPutOutAndTheWreckFallsFaceDown()
    {
        Board("damage 0 300000");
        Assert.True(Logged("[StrikeFreedom] destroyed"));
        Assert.True(Logged("[StrikeFreedom] drive end"));
        // The pilot survives being put out and lands below a height of 2.
        Assert.False(UnitAt(1).data.Dead);
        Assert.True(Pos(1).y < 2f);
        Run("wait 4");
        Assert.True(Logged("[StrikeFreedom] wreck hit the deck at"));
        Assert.True(Logged("[StrikeFreedom] wreck parked face-down on the deck"));
        Assert.True(Find("HZD_StrikeFreedomRoot").forward.y < -0.7f);   // pitched 90° nose down
        Run("press E");                                    // a wreck cannot be boarded again
        // The only drive-begin line is the one from Board, so E on the wreck started no second
        // drive.
        Assert.Single(Logged(), l => l.Contains("drive begin"));
    }

    [Fact]
    public void ItsSynthVoicesFollowTheWalkAndTheThrust()
    {
        Board();
        Assert.NotNull(Playing("GND_servo"));
        AudioSource servo = Playing("GND_V_servo"), jet = Playing("GND_jet");
        // The servo volume is sampled while the mech is idle. After a one-second walk, W is
        // pressed again so the mech is still moving when the volume is read.
        float idle = servo.volume;
        HoldKeys(1f, KeyCode.W);
        Host.SetKey(KeyCode.W, true);
        Host.Run(0.2f);
        Assert.True(servo.volume > idle);                  // louder with speed
        Host.SetKey(KeyCode.W, false);
        Run("press Space");
        // Space is pressed and then held for 0.3 s so that the thrust is still on when the jet
        // volume is read.
        Host.SetKey(KeyCode.Space, true);
        Host.Run(0.3f);
        Assert.True(jet.volume > 0.3f);                    // thrust
        Host.SetKey(KeyCode.Space, false);
    }
}
