using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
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
        var clock = Stopwatch.StartNew();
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
    int _logStart;

    protected GameTest(GameFixture game)
    {
        Game = game;
        GameWorld.ClearUnits();
        foreach (BoxCollider b in UnityEngine.Object.FindObjectsOfType<BoxCollider>())
            if (b.gameObject.name == "Block") UnityEngine.Object.DestroyImmediate(b.gameObject);
        foreach (KeyCode k in Enum.GetValues(typeof(KeyCode))) Host.SetKey(k, false);
        Host.PointMouse(new Vector2(Screen.width / 2f, Screen.height / 2f));
        // Each test starts from the same view: third person, looking north and level.
        Run("view third");
        foreach (string f in new[] { "m_currentX", "m_currentY" })
            typeof(MouseLook).GetField(f, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(UnityEngine.Object.FindObjectOfType<MouseLook>(), 0f);
        Host.Run(0.1f);
        lock (game.Log) _logStart = game.Log.Count;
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

    // Unit n's part, hidden ones too, and any object in the scene, by name; null if there is none.
    protected static Transform Part(int n, string name) =>
        UnitAt(n).GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);

    protected static Transform Find(string name) =>
        UnityEngine.Object.FindObjectsOfType<Transform>(true).FirstOrDefault(t => t.name == name);

    // A playing audio source whose object or clip has that name; null if none plays.
    protected static AudioSource Playing(string sourceOrClip) =>
        UnityEngine.Object.FindObjectsOfType<AudioSource>().FirstOrDefault(s => s.isPlaying &&
            (s.name == sourceOrClip || (s.clip != null && s.clip.name == sourceOrClip)));

    // Runs the example in a process of its own on a fresh game folder holding silent MP3 recordings (file name and
    // frame count), which the plug-in reads only when it starts, and on a copy of the plug-in folder (whose log file
    // the shared game is writing); returns what it printed.
    protected static string RunExample(string script, params (string file, int frames)[] mp3s)
    {
        string root = Path.Combine(Path.GetTempPath(), "horizoncar-run-" + Guid.NewGuid().ToString("N"));
        string bin = Path.Combine(root, "bin"), game = Path.Combine(root, "game");
        Directory.CreateDirectory(bin);
        Directory.CreateDirectory(game);
        try
        {
            foreach (string f in Directory.GetFiles(AppContext.BaseDirectory))
                File.Copy(f, Path.Combine(bin, Path.GetFileName(f)));
            // MPEG-1 Layer III at 44.1 kHz mono 128 kbit/s: 417-byte frames of a header, zero side info and no data.
            foreach (var (file, frames) in mp3s)
            {
                var bytes = new byte[417 * frames];
                for (int i = 0; i < bytes.Length; i += 417) { bytes[i] = 0xFF; bytes[i + 1] = 0xFB; bytes[i + 2] = 0x90; bytes[i + 3] = 0xC0; }
                File.WriteAllBytes(Path.Combine(game, file), bytes);
            }
            var psi = new ProcessStartInfo("dotnet", "\"" + Path.Combine(bin, "example.dll") + "\"")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false, WorkingDirectory = game
            };
            psi.Environment["HORIZONCAR_GAME_DIR"] = game;
            using (Process p = Process.Start(psi))
            {
                p.StandardInput.Write(script);
                p.StandardInput.Close();
                string output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(60000));
                Assert.True(p.ExitCode == 0, output);
                return output;
            }
        }
        finally { try { Directory.Delete(root, true); } catch { } }
    }
}
