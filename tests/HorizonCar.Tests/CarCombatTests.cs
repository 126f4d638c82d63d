using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HorizonCar;
using Landfall.TABS;
using UnityEngine;
using Xunit;

// Cars in battle: ramming and the car-versus-car knockout, the AI autopilot, death, audio, icons.
public class CarCombatTests : GameTest
{
    public CarCombatTests(GameFixture game) : base(game) { }

    static CarRig Rig(int n) => CarRig.Of(UnitAt(n));

    // Places the units, then runs frames until every car has converted (models may still be building), 1.5 s at least.
    void Placed(params string[] places)
    {
        Run(places);
        Host.Run(1.5f);
        for (int i = 0; i < 300 && Script.Units().Any(u => u.GetComponentInChildren<CarRig>() != null && !u.GetComponentInChildren<CarRig>().Converted); i++) Host.Step(1f / 60f);
    }

    // Steps frames (at most `seconds`) until unit n is first hurt, then three more (physics steps apply the pushes);
    // returns the velocities of its free bodies.
    static List<Vector3> VelocitiesAfterHit(int n, float seconds)
    {
        Unit u = UnitAt(n);
        float health = u.data.healthHandler.health;
        for (float t = 0f; t < seconds && u.data.healthHandler.health >= health; t += 1f / 60f) Host.Step(1f / 60f);
        Host.Run(0.05f);
        return u.GetComponentsInChildren<Rigidbody>().Where(r => !r.isKinematic).Select(r => r.velocity).ToList();
    }

    [Fact]
    public void RammingAnEnemyAboveTheRamSpeedHurtsAndLaunchesIt()
    {
        Placed("place 迈凯伦 0 0", "place Knight 0 40 blue"); Run("battle", "possess 0");
        Host.SetKey(KeyCode.W, true);
        List<Vector3> launch = VelocitiesAfterHit(1, 4f);
        string audio = Run("audio");
        Host.SetKey(KeyCode.W, false);

        Assert.True(Rig(0).Driving);
        Assert.True(UnitAt(1).data.Dead, "the knight survived: " + Health(1) + Run("status"));
        // Thrown ahead and up at the hit: 0.55 of the impact speed plus 3 m/s, and 0.12 of it plus 1.5 m/s.
        Assert.True(launch.Count(v => v.z > 8f && v.y > 2f) >= 3, "the knight was not thrown: " + string.Join(" ", launch));
        Assert.Contains("HZD_Crash", audio);
    }

    [Fact]
    public void ASlowTouchOrATeammateInThePathIsNotRammed()
    {
        // A red knight straight ahead, then a blue one just ahead touched at a crawl.
        Placed("place 迈凯伦 0 0", "place Knight 0 12"); Run("battle", "possess 0", "hold W 3");
        Assert.True(Pos(0).z > 16f, "the car did not pass the teammate: " + Pos(0));
        Assert.Equal(400f, Health(1));

        Run("placement");
        GameWorld.ClearUnits();
        Placed("place 迈凯伦 0 0", "place Knight 0 3.4 blue"); Run("battle", "possess 0", "hold W 0.6", "wait 0.5");
        Assert.True(Pos(0).z > 1.2f && Rig(0).CurrentSpeed < 5f, "the car did not creep into the knight: " + Pos(0));
        Assert.Equal(400f, Health(1));
    }

    [Fact]
    public void ALightCarDrivenIntoAHeavyTruckIsKnockedBackAndBothAreHurt()
    {
        Placed("place 迈凯伦 0 0", "place 大运 0 30 blue"); Run("battle", "possess 0", "hold W 2.5");

        // The 10 t truck keeps its line (forward, towards where the car came from); the 900 kg car is thrown back.
        Assert.True(Rig(0).CurrentSpeed < -5f, "the car was not knocked back: " + Rig(0).CurrentSpeed);
        Assert.True(Rig(1).CurrentSpeed > 5f, "the truck lost its line: " + Rig(1).CurrentSpeed);
        Assert.True(Pos(0).z < 10f, "the car pushed through the truck: " + Pos(0));
        Assert.True(Health(0) < 2600f && Health(1) < 6400f);
        // The striker takes 55% of what it deals.
        Assert.True(6400f - Health(1) < 2600f - Health(0));
    }

    [Fact]
    public void AnUndrivenCarInBattleDrivesAtTheNearestEnemy()
    {
        // A blue car with red knights at 18 m to its right and 40 m to its left.
        Placed("place 迈凯伦 0 0 blue", "place Knight 18 0", "place Knight -40 0"); Run("battle", "wait 1");
        Assert.False(Rig(0).Driving);
        Assert.True(Rig(0).AutoDriving);
        Assert.Contains("HZD_EngineLoop", Run("audio"));
        Run("wait 2");
        Assert.True(Pos(0).x > 5f, "the car did not head for the near knight: " + Pos(0));
        Assert.True(Health(1) < 400f, "the near knight was not hit: " + Health(1));
        Assert.Equal(400f, Health(2));
    }

    [Fact]
    public void NoCarMovesBeforeTheBattleNorWithOnlyTeammatesAround()
    {
        Run("place 迈凯伦 0 0", "place Knight 0 20 blue", "wait 2");
        Assert.True(Pos(0).z < 0.2f && Mathf.Abs(Rig(0).CurrentSpeed) < 0.01f);

        Run("placement");
        GameWorld.ClearUnits();
        Placed("place 迈凯伦 0 0", "place Knight 10 0"); Run("battle", "wait 1.5");
        Assert.True(Pos(0).magnitude < 1f && Mathf.Abs(Rig(0).CurrentSpeed) < 0.01f, "the car moved with no enemy: " + Pos(0));
    }

    [Fact]
    public void TheAiTruckHonksAtATargetAhead()
    {
        Placed("place 大运 0 0", "place Knight 0 45 blue"); Run("battle", "wait 1.2");
        AudioSource horn = Playing("HZD_TruckHornSynth");
        Assert.NotNull(horn);
        Assert.True(horn.volume > 0.3f);
        Assert.True(Rig(0).CurrentSpeed > 4f);
    }

    [Fact]
    public void ADestroyedCarBlastsAndBreaksIntoPieces()
    {
        Placed("place 迈凯伦 0 0"); Run("battle");
        var before = new HashSet<Explosion>(UnityEngine.Object.FindObjectsOfType<Explosion>());
        Run("damage 0 99999", "wait 0.3");

        Assert.True(Logged("Car destroyed"));
        Assert.True(Logged("Wreck torn apart into 5 pieces"));
        Explosion blast = UnityEngine.Object.FindObjectsOfType<Explosion>().FirstOrDefault(e => !before.Contains(e));
        Assert.NotNull(blast);
        Assert.EndsWith("(Clone)", blast.gameObject.name);
        Assert.True(Vector3.Distance(blast.transform.position, new Vector3(0f, 1f, 0f)) < 1.5f);

        // Four wheels and a body panel fly free; the body mesh is hidden.
        List<Rigidbody> debris = UnityEngine.Object.FindObjectsOfType<Rigidbody>()
            .Where(r => (r.name == "HZD_Panel" || r.name == "HZD_WheelPivot") && r.transform.parent == null).ToList();
        Assert.Equal(5, debris.Count);
        Assert.All(debris, r => Assert.True(!r.isKinematic && Vector3.Distance(r.position, Pos(0)) > 0.5f));
        Assert.False(Part(0, "HZD_CarVisual").gameObject.activeSelf);
        Assert.False(Rig(0).AutoDriving);
    }

    [Fact]
    public void ADrivenCarThatDiesPutsItsDriverOut()
    {
        Placed("place 迈凯伦 0 0", "place Knight 2.5 0"); Run("battle", "possess 1", "press E");
        Assert.True(Logged("Drive begin with driver"));
        Unit knight = UnitAt(1);
        Assert.NotNull(knight.transform.parent);

        Run("damage 0 99999", "wait 0.5");
        CameraAbilityPossess cap = UnityEngine.Object.FindObjectOfType<CameraAbilityPossess>();
        Assert.True(Logged("Drive end"));
        Assert.False(Rig(0).Driving);
        Assert.NotEqual(UnitAt(0), cap.currentUnit);
        Assert.Null(knight.transform.parent);
        Assert.All(knight.GetComponentsInChildren<Renderer>(true), r => Assert.True(r.enabled));
        Assert.True(Vector3.Distance(knight.data.mainRig.position, Pos(0)) > 1f);
    }

    [Fact]
    public void EnginePitchFollowsTheRevsAndEHoldsTheTruckHorn()
    {
        Placed("place 迈凯伦 0 0", "place 大运 12 0"); Run("battle", "possess 0", "wait 0.5");
        AudioSource engine = Playing("HZD_EngineLoop");
        Assert.NotNull(engine);
        float idle = engine.pitch;
        Assert.Equal(0f, engine.spatialBlend);   // the driven car is heard flat
        Run("hold W 1.5");
        Assert.True(engine.pitch > idle + 0.4f, "pitch " + idle + " -> " + engine.pitch);
        Assert.True(engine.volume > 0.2f);

        Run("possess 1", "wait 0.3");
        Assert.Equal(1f, engine.spatialBlend);   // left alone it is placed in 3D
        Assert.Null(Playing("HZD_TruckHornSynth"));
        Host.SetKey(KeyCode.E, true);
        Run("wait 0.4");
        AudioSource horn = Playing("HZD_TruckHornSynth");
        Assert.NotNull(horn);
        Assert.True(horn.volume > 0.9f);
        Assert.True(Rig(1).Driving);              // E in a car is the horn, not a way out
        Host.SetKey(KeyCode.E, false);
        Run("wait 0.4");
        Assert.False(horn.isPlaying);
        Assert.NotNull(Playing("HZD_OffroadLoop"));
    }

    // The recordings are read once, when the plug-in starts, so the example runs on a game folder holding them.
    [Fact]
    public void RecordedEngineAndHornFilesInTheGameFolderReplaceTheSynthesisedClips()
    {
        string output = RunExample("place 迈凯伦 0 0\nplace 大运 10 0\nwait 1.5\nbattle\npossess 1\nhold E 0.5\naudio\npossess 0\nwait 0.2\naudio\n",
            ("mclaren_engine.mp3", 40), ("dayun_horn.mp3", 20));
        Assert.Contains("Real engine clip loaded: 1.0s", output);
        Assert.Contains("Truck horn clip loaded: 0.52s", output);
        Assert.DoesNotContain("sound not found, using synth: " + Path.Combine("game", "mclaren_engine.mp3"), output);
        string afterHorn = output.Substring(output.IndexOf("> hold E 0.5"));
        Assert.Contains("HZD_TruckHorn vol=", afterHorn);
        Assert.DoesNotContain("HZD_TruckHornSynth", afterHorn);
        Assert.Contains("HZD_RealEngine vol=", output.Substring(output.LastIndexOf("> audio")));
        Assert.DoesNotContain("HZD_EngineLoop", afterHorn);
    }

    [Fact]
    public void EachCarIconIsAPixelDrawingInItsPaint()
    {
        var blueprints = ModdingForDummies.Utilities.database.GetUnitBlueprints().ToList();
        var masks = new Dictionary<string, bool[]>();
        foreach (CarProfile p in CarContent.Profiles)
        {
            Sprite icon = blueprints.First(b => b.Entity.Name == p.UnitName).Entity.SpriteIcon;
            Assert.Equal("HZD_Icon_" + p.Key, icon.name);
            Texture2D tex = icon.texture;
            Assert.Equal(128, tex.width);
            Color[] px = tex.GetPixels();
            masks[p.Key] = px.Select(c => c.a > 0.85f).ToArray();

            // The paint shows (the 大运 paints only its cab), and the wheels sit in the lower half (row 0 is the bottom).
            Color paint = p.BodyColor.r + p.BodyColor.g + p.BodyColor.b < 0.42f ? new Color(0.17f, 0.18f, 0.22f) : p.BodyColor;
            int painted = px.Count(c => Mathf.Abs(c.r - paint.r) < 0.01f && Mathf.Abs(c.g - paint.g) < 0.01f && Mathf.Abs(c.b - paint.b) < 0.01f);
            Assert.True(painted > 400, p.Key + " paint pixels: " + painted);
            int tyreLow = 0, tyreHigh = 0;
            for (int i = 0; i < px.Length; i++)
                if (px[i].a > 0.99f && px[i].r < 0.06f && px[i].g < 0.06f && px[i].b < 0.07f) { if (i / 128 < 64) tyreLow++; else tyreHigh++; }
            Assert.True(tyreLow > 100 && tyreHigh == 0, p.Key + " tyres low/high: " + tyreLow + "/" + tyreHigh);
        }
        // Shapes by body style: the three generic supercars share a silhouette, the truck, G63 and AMG differ from it.
        Assert.Equal(masks["mclaren"], masks["f8"]);
        Assert.NotEqual(masks["mclaren"], masks["dayun"]);
        Assert.NotEqual(masks["mclaren"], masks["g63"]);
        Assert.NotEqual(masks["dayun"], masks["g63"]);

        Sprite faction = CarContent.Faction.internalObject.Entity.SpriteIcon;
        Assert.Equal("HZD_CarIcon", faction.name);
        Assert.True(faction.texture.GetPixels().Count(c => c.a > 0.5f) > 1000);
    }
}
