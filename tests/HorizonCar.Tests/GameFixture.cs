using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Landfall.TABS;
using UnityEngine;
using Xunit;

// One started game for all tests (the plug-in keeps static state): the same start as the example.
public class GameFixture
{
    public readonly List<string> Log = new List<string>();
    public readonly StringWriter Output = new StringWriter();
    public readonly Script Script;
    public readonly string GameDir = Path.Combine(Path.GetTempPath(), "horizoncar-tests-" + Guid.NewGuid().ToString("N"));

    // The log lines of every model build; the models parse on worker threads, so the start waits for them.
    public static readonly string[] ModelsBuilt =
    {
        "[mclaren] mesh built", "[taycan] mesh built", "[amg] mesh built", "[f8] mesh built", "[tesla] mesh built",
        "[g63] mesh built", "[huracan] mesh built", "[dayun] mesh built", "[dayun_trailer] OBJ parse finished",
        "[Gundam] meshes built", "[StrikeFreedom] meshes built", "[Zaku] meshes built", "[Zaku3] meshes built",
        "expanded wing parsed", "funnel wing parsed", "Bound possession controller",
    };

    public GameFixture()
    {
        Directory.CreateDirectory(GameDir);
        Environment.SetEnvironmentVariable("HORIZONCAR_GAME_DIR", GameDir);
        Application.logMessageReceived += (msg, trace, type) => { lock (Log) Log.Add(msg); };
        Script = new Script(Output);
        Script.Start();
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (clock.Elapsed.TotalSeconds < 60 && !ModelsBuilt.All(m => { lock (Log) return Log.Any(l => l.Contains(m)); }))
        {
            Host.Step(1f / 60f);
            System.Threading.Thread.Sleep(2);
        }
        while (Time.frameCount < 600) Host.Step(1f / 60f);   // every run's tests start on the same frame
    }
}

[CollectionDefinition("game")]
public class GameCollection : ICollectionFixture<GameFixture> { }

[Collection("game")]
public abstract class GameTest
{
    protected readonly GameFixture Game;
    int _logStart, _outStart;

    protected GameTest(GameFixture game)
    {
        Game = game;
        GameWorld.ClearUnits();
        foreach (BoxCollider b in UnityEngine.Object.FindObjectsOfType<BoxCollider>())
            if (b.gameObject.name == "Block") UnityEngine.Object.DestroyImmediate(b.gameObject);
        foreach (KeyCode k in Enum.GetValues(typeof(KeyCode))) Host.SetKey(k, false);
        Host.PointMouse(new Vector2(Screen.width / 2f, Screen.height / 2f));
        Host.Run(0.1f);
        lock (game.Log) _logStart = game.Log.Count;
        _outStart = game.Output.GetStringBuilder().Length;
    }

    // Runs script lines as the example does and returns what they printed.
    protected string Run(params string[] lines)
    {
        int start = Game.Output.GetStringBuilder().Length;
        foreach (string l in lines) Game.Script.Run(l);
        return Game.Output.GetStringBuilder().ToString(start, Game.Output.GetStringBuilder().Length - start);
    }

    // The log lines since this test started.
    protected List<string> Logged() { lock (Game.Log) return Game.Log.Skip(_logStart).ToList(); }

    protected bool Logged(string part) => Logged().Any(l => l.Contains(part));

    protected static Unit UnitAt(int n) => Script.Units()[n];

    protected static Vector3 Pos(int n) => UnitAt(n).data.mainRig.position;

    protected static float Health(int n) => UnitAt(n).data.healthHandler.health;
}
