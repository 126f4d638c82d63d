/*
 * Drives the car plug-in through the shared game's script lines (place, block, wait, battle,
 * possess, press and hold) and checks the outcome through unit positions, each car's CarRig state,
 * the log since the test began and the HUD's GUI lines. Units are numbered in placement order, so
 * in every test index 0 is the first unit placed. Host.SetKey holds a key down across the next
 * Run, which is how a test keeps W pressed while a turn key is held for a set time.
 */
using System.Linq;
using HorizonCar;
using Landfall.TABS;
using UnityEngine;
using Xunit;

// The cars: conversion, grounding and arming, boarding and leaving, player driving,
// walls, the 大运 trailer and the HUD, driven as the example drives them.
public class CarTests : GameTest
{
    public CarTests(GameFixture game) : base(game) { }

    /// <summary>
    /// The order matters: the conversion test places car i at x = 8i, so unit i is CarNames[i], and
    /// the last entry, unit 7, is the one whose mass is checked against its profile.
    /// </summary>
    static readonly string[] CarNames =
    {
        "迈凯伦600LT", "保时捷Taycan", "AMG GT4", "法拉利F8", "特斯拉roadster（井芹加仁菜HO）", "奔驰AMG G63",
        "兰博基尼Huracan EVO", "大运"
    };

    /// <summary>
    /// Looks up the car rig of unit n through CarRig.Of on that unit.
    /// </summary>
    static CarRig Rig(int n) => CarRig.Of(UnitAt(n));

    /// <summary>
    /// Counts parts of exactly that name anywhere under the unit, inactive ones included (the true
    /// argument), so hidden parts are counted too.
    /// </summary>
    static int Parts(Unit u, string name) => u.GetComponentsInChildren<Transform>(true).Count(t => t.name == name);

    // A car at (0, 0) facing +z, an enemy far beyond the AI's reach so the battle lasts, the car possessed.
    void DriveCar(string name, params string[] before)
    {
        Run("place " + name + " 0 0", "place Knight 0 300 blue");
        // Extra lines such as walls run after placement but before the 2.5 s wait, so the car
        // settles and converts with them already in place.
        Run(before);
        // Possessing unit 0 takes the car itself, so it drives with no pilot aboard.
        Run("wait 2.5", "battle", "possess 0");
        Assert.True(Rig(0).Driving);
    }

    [Fact]
    public void PlacingEachCarConvertsItIntoACarAndKeepsTheGamesMovementOff()
    {
        // Spacing by 8 puts the cars at x = 0, 8 … 56, clear of one another.
        for (int i = 0; i < CarNames.Length; i++) Run("place " + CarNames[i] + " " + (i * 8) + " 0");
        Run("wait 3");
        for (int i = 0; i < CarNames.Length; i++)
        {
            Unit u = UnitAt(i);
            Assert.True(Logged("Car converted: " + CarNames[i]), CarNames[i]);
            Assert.True(Rig(i).Converted);
            // Each car must have one visual, four wheel pivots and one seat exactly, plus at least
            // six collision boxes.
            Assert.Equal(1, Parts(u, "HZD_CarVisual"));
            Assert.Equal(4, Parts(u, "HZD_WheelPivot"));
            Assert.Equal(1, Parts(u, "HZD_Seat"));
            Assert.True(Parts(u, "HZD_Box") >= 6);
            // the unit's own body is hidden and out of the physics queries; only the shell collides
            Assert.DoesNotContain(u.GetComponentsInChildren<Collider>(), c => c.enabled && c.name != "HZD_Box" && !c.transform.IsChildOf(Rig(i).transform.Find("HZD_CarRoot")));
            // Random rigidbody sizing is off and the main rigidbody is kinematic, so the plug-in
            // alone positions the car.
            Assert.False(u.GetComponent<RigidbodyHolder>().randomizeRigidbodySizes);
            Assert.True(UnitAt(i).data.mainRig.isKinematic);
        }
        Assert.Equal(Rig(7).Profile.Mass, UnitAt(7).data.mainRig.mass);

        // possessed, the standing car only steers with A: the game's movement, which walks a possessed unit, is off
        Vector3 at = Pos(0);
        // A standing car possessed and held on A for 1 s must move under 0.1 m.
        Run("battle", "possess 0", "hold A 1");
        Assert.True((Pos(0) - at).magnitude < 0.1f, "moved " + at + " -> " + Pos(0));
    }

    [Fact]
    public void AnIdleCarSitsOnTheGroundPublishesItAndArmsForBattle()
    {
        Run("place 迈凯伦600LT 3 5", "place Knight 0 300 blue", "wait 2.5");
        // On flat ground the car's main rigidbody rests at y = 0.62, checked to two decimals, and
        // it is not armed before battle.
        Assert.Equal(0.62f, Pos(0).y, 2);
        Assert.False(Logged("Car armed for battle"));
        // ground raised under the idle car: it settles onto it and publishes it for the game's AI
        Run("block 3 5 8 0.3 8", "wait 1");
        Assert.Equal(0.92f, Pos(0).y, 2);
        DataHandler data = UnitAt(0).data;
        Assert.True((data.groundPosition - new Vector3(3f, 0.3f, 5f)).magnitude < 0.01f, "nav ground " + data.groundPosition);
        Assert.True(data.isGrounded);

        // Arming at battle must leave the settled height unchanged.
        Run("battle", "wait 0.5");
        Assert.True(Logged("Car armed for battle"));
        Assert.Equal(0.92f, Pos(0).y, 2);
    }

    [Fact]
    public void AWalkingUnitBoardsTheNearestCarWithEAndLeavesWithF()
    {
        // The knight at (2, 3) is about 2.8 m from the car at (0, 5) and about 9.2 m from the one
        // at (0, -6), so E boards unit 0 only.
        Run("place 迈凯伦600LT 0 5", "place 保时捷Taycan 0 -6", "place Knight 2 3", "place Knight 0 300 blue", "wait 2.5", "battle", "possess 2", "press E");
        Assert.True(Logged("Drive begin with driver"));
        Unit knight = UnitAt(2);
        Assert.True(Rig(0).Driving);
        Assert.False(Rig(1).Driving);
        Assert.Same(knight, Rig(0).Driver);
        Assert.Equal("HZD_Seat", knight.transform.parent.name);
        // Possession moves from the knight to the car it boarded.
        Assert.Same(UnitAt(0), Object.FindObjectOfType<CameraAbilityPossess>().currentUnit);

        Run("press F");
        Assert.True(Logged("Drive end"));
        Assert.False(Rig(0).Driving);
        Assert.Null(knight.transform.parent);
        Vector3 car = Pos(0), driver = knight.data.mainRig.position;
        // Leaving sets the driver down 0.8 to 2 m from the car on the ground plane, with every
        // collider re-enabled.
        Assert.InRange(new Vector2(driver.x - car.x, driver.z - car.z).magnitude, 0.8f, 2f);
        Assert.True(knight.GetComponentsInChildren<Collider>().All(c => c.enabled));
    }

    // A unit walks as one piece, root with body, so each vehicle's seat code sets it down beside the vehicle.
    [Fact]
    public void AKnightThatWalkedFarToACarAndThenToAZakuIsSetDownBesideEach()
    {
        // The knight walks 5 s north from (0, -10) to the car at (2.5, 9), boards with E and
        // leaves with F.
        Run("place 法拉利F8 2.5 9", "place 扎古II（可驾驶） -2 24", "place Knight 0 -10", "wait 2.5", "battle", "possess 2", "hold W 5");
        Assert.True(Pos(2).z > 5f, "walked " + Pos(2));
        Run("press E", "press F");
        Assert.True(Logged("Drive end"));
        Vector3 knight = Pos(2), car = Pos(0);
        Assert.InRange(new Vector2(knight.x - car.x, knight.z - car.z).magnitude, 0.8f, 2f);

        // Re-possessing the knight, it walks on to the mech at (-2, 24); that vehicle takes E both
        // to board and to leave, and sets its pilot down 2.5 to 5 m away.
        Run("possess 2", "hold W 3.5", "press E", "press E", "wait 0.5");
        Assert.True(Logged("[Zaku] drive end"));
        knight = Pos(2);
        Vector3 zaku = Pos(1);
        Assert.InRange(new Vector2(knight.x - zaku.x, knight.z - zaku.z).magnitude, 2.5f, 5f);
    }

    [Fact]
    public void EWithNoCarWithinReachDoesNothing()
    {
        // The knight stands 6 m from the car, which this test takes as beyond boarding reach.
        Run("place 迈凯伦600LT 0 5", "place Knight 0 -1", "place Knight 0 300 blue", "wait 2.5", "battle", "possess 1", "press E");
        Assert.False(Logged("Drive begin"));
        Assert.False(Rig(0).Driving);
        Assert.Same(UnitAt(1), Object.FindObjectOfType<CameraAbilityPossess>().currentUnit);
    }

    [Fact]
    public void ThePlayerDrivesForwardTurnsAndTheCameraFollowsTheCar()
    {
        DriveCar("迈凯伦600LT");
        // Two seconds on W must carry the car past z = 8 above 5 m/s while it keeps its 0.62 ride
        // height.
        Run("hold W 2");
        Assert.True(Pos(0).z > 8f, "moved " + Pos(0));
        Assert.True(Rig(0).CurrentSpeed > 5f);
        Assert.Equal(0.62f, Pos(0).y, 1);

        Host.SetKey(KeyCode.W, true);
        Run("hold LeftArrow 1");
        Host.SetKey(KeyCode.W, false);
        // Yaw is brought into −180..180, so a left turn reads negative; the camera's yaw must
        // match the car's to one decimal.
        float yaw = Mathf.DeltaAngle(0f, Rig(0).Yaw);
        Assert.InRange(yaw, -120f, -20f);
        Assert.True(Pos(0).x < -2f, "turned left " + Pos(0));
        Assert.Equal(0f, Mathf.DeltaAngle(Rig(0).Yaw, Camera.main.transform.eulerAngles.y), 1);

        // Three seconds on S brakes the car to a stop or into reverse.
        Run("hold S 3");
        Assert.True(Rig(0).CurrentSpeed <= 0f);
    }

    [Fact]
    public void TheHandbrakeDriftsAndTheSpeedIsCapped()
    {
        DriveCar("大运");
        // UpArrow accelerates as W does; after 7 s the speed is past 20 but never above the
        // profile's MaxForwardSpeed.
        Run("hold UpArrow 7");
        Assert.InRange(Rig(0).CurrentSpeed, 20f, Rig(0).Profile.MaxForwardSpeed + 0.01f);

        // Space held as the handbrake while steering right must build a sideways slide above 2.5.
        Host.SetKey(KeyCode.Space, true);
        Run("hold D 0.6");
        Host.SetKey(KeyCode.Space, false);
        Assert.True(Rig(0).SlideAmount > 2.5f, "slide " + Rig(0).SlideAmount);
    }

    [Fact]
    public void AWallStopsTheCarAndALowStepIsDrivenOver()
    {
        // The wall's near face is at z = 19.5 (centre 20, depth 1); the car must stop between 16
        // and that face with speed about 0.
        DriveCar("迈凯伦600LT", "block 0 20 10 3 1");
        Run("hold W 3");
        Assert.InRange(Pos(0).z, 16f, 19.5f);
        Assert.Equal(0f, Rig(0).CurrentSpeed, 1);

        GameWorld.ClearUnits();
        DriveCar("迈凯伦600LT", "block 0 12 10 0.3 4");
        float top = 0f;
        // Height is sampled every 0.15 s over 3 s; climbing the 0.3 step peaks near 0.62 + 0.3 =
        // 0.92, inside 0.75..1.2.
        for (int i = 0; i < 20; i++) { Run("hold W 0.15"); top = Mathf.Max(top, Pos(0).y); }
        Assert.True(Pos(0).z > 16f, "passed the step " + Pos(0));
        Assert.InRange(top, 0.75f, 1.2f);
    }

    [Fact]
    public void ACarSteeredIntoAWallStaysOnItsSideAndBacksAwayFromIt()
    {
        // The wall across z = 14 has its near face at 13.5; steering right into it with W held
        // must stop the car short of that face, and S must then back it off by over a metre.
        DriveCar("迈凯伦600LT", "block 0 14 60 3 1");
        Run("hold W 1.2");
        Host.SetKey(KeyCode.W, true);
        Run("hold D 0.5", "wait 2");
        Host.SetKey(KeyCode.W, false);
        Vector3 held = Pos(0);
        Assert.InRange(held.z, 9f, 13.5f);
        Run("hold S 1.5");
        Assert.True(Pos(0).z < held.z - 1f, "backed away " + held + " -> " + Pos(0));
    }

    [Fact]
    public void ACarDrivenIntoAWallAtAShallowAngleSlidesAlongIt()
    {
        // A long wall 1 wide at x = 4 has its near face at x = 3.5; after a brief right turn the
        // car must run along it with x between 1.5 and 2.5 and gain over 3 m of z in 1 s.
        DriveCar("迈凯伦600LT", "block 4 30 1 3 60");
        Run("hold W 1", "hold D 0.3", "hold W 1.5");
        Vector3 at = Pos(0);
        Run("hold W 1");
        Assert.InRange(Pos(0).x, 1.5f, 2.5f);
        Assert.True(Pos(0).z > at.z + 3f, "slid along the wall " + at + " -> " + Pos(0));
    }

    [Fact]
    public void TheDaYunTrailerFollowsTheTruckRoundATurn()
    {
        DriveCar("大运");
        // The truck logs a four-wheel articulated trailer and has at least two trailer wheel
        // pivots; the pivot's yaw stays 0 while driving straight.
        Assert.True(Logged("Articulated trailer: wheels=4"));
        Transform pivot = Part(0, "HZD_TrailerPivot");
        Assert.True(Parts(UnitAt(0), "HZD_TRWheelPivot") >= 2);

        Run("hold W 2");
        Assert.Equal(0f, Mathf.DeltaAngle(0f, pivot.eulerAngles.y), 0);
        Host.SetKey(KeyCode.W, true);
        Run("hold D 1.2");
        float cab = Rig(0).Yaw, trailer = pivot.eulerAngles.y;
        Assert.InRange(Mathf.DeltaAngle(0f, cab), 15f, 120f);
        // the trailer turns the same way but lags behind the cab, within the ±55° hitch
        Assert.InRange(Mathf.DeltaAngle(0f, trailer), 3f, Mathf.DeltaAngle(0f, cab) - 2f);
        // The 55.5 bound is the ±55° hitch plus half a degree of tolerance.
        Assert.InRange(Mathf.DeltaAngle(trailer, cab), 2f, 55.5f);
        Run("hold W 3");
        Host.SetKey(KeyCode.W, false);
        // Three more seconds straight must bring the trailer back within 8° of the cab.
        Assert.InRange(Mathf.Abs(Mathf.DeltaAngle(pivot.eulerAngles.y, Rig(0).Yaw)), 0f, 8f);
    }

    [Fact]
    public void TheHudShowsSpeedAndKeysWhileDrivingAndTheBoardHintOnFoot()
    {
        // Units: 0 the car at (0, 5), 1 the truck, 2 the knight, which starts within reach of the
        // car, 3 the enemy.
        Run("place 迈凯伦600LT 0 5", "place 大运 30 0", "place Knight 2 3", "place Knight 0 300 blue", "wait 2.5", "battle", "possess 2", "wait 0.1");
        Assert.Contains("按 E 上车驾驶", Host.GuiLines);

        Run("press E", "hold W 1");
        // The HUD speed combines forward speed and slide: for example 10 m/s forward with no slide
        // gives round(10 × 3.6) = 36 km/h.
        int kmh = Mathf.RoundToInt(Mathf.Sqrt(Rig(0).CurrentSpeed * Rig(0).CurrentSpeed + Rig(0).SlideAmount * Rig(0).SlideAmount) * 3.6f);
        Assert.True(kmh > 10);
        Assert.Contains("迈凯伦 600LT    " + kmh + " km/h", Host.GuiLines);
        Assert.Contains("W/S 前进后退    A/D 转向    空格 手刹漂移    F 下车", Host.GuiLines);
        Assert.DoesNotContain("按 E 上车驾驶", Host.GuiLines);

        // Possessing the standing truck itself shows 0 km/h and a keys line with one more E entry
        // than the car's.
        Run("possess 1", "wait 0.1");
        Assert.Contains("大运（重卡 · 柴油）    0 km/h", Host.GuiLines);
        Assert.Contains("W/S 前进后退    A/D 转向    空格 手刹漂移    E 喇叭    F 下车", Host.GuiLines);
    }
}
