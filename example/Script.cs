// The start: plays BepInEx (loads the plug-in from its folder) and the player (one command a line).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using Landfall.TABS;
using Landfall.TABS.GameState;
using UnityEngine;

public class Script
{
    /// <summary>
    /// Receives every echoed command, result and refusal.
    /// </summary>
    readonly TextWriter _out;

    public Script(TextWriter output) { _out = output; }

    // The game folder is the working folder unless HORIZONCAR_GAME_DIR names another.
    public void Start()
    {
        string root = Environment.GetEnvironmentVariable("HORIZONCAR_GAME_DIR");
        GameWorld.Start(string.IsNullOrEmpty(root) ? Directory.GetCurrentDirectory() : root);
        // Plug-in DLLs are looked for in the program's own output folder, and only after
        // GameWorld.Start has reset the host and registered the services.
        Chainloader.LoadPlugins(AppContext.BaseDirectory);
        // Lets one second of game time pass before the first script command runs.
        Host.Run(1f);
    }

    /// <summary>
    /// Runs each line until the reader returns null at end of input; only ArgumentException is
    /// caught per line, so any other exception ends the whole run.
    /// </summary>
    public void RunAll(TextReader input)
    {
        string line;
        while ((line = input.ReadLine()) != null) Run(line);
    }

    public void Run(string line)
    {
        // Everything from the first '#' on is a comment; for "wait 2  # settle" the words left are
        // "wait" and "2", and the echo is "> wait 2" with spacing normalised.
        int hash = line.IndexOf('#');
        string[] a = (hash >= 0 ? line.Substring(0, hash) : line).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        if (a.Length == 0) return;
        _out.WriteLine("> " + string.Join(" ", a));
        // Usage, parse and lookup errors in Do are raised as ArgumentException and reported as a
        // refused line, and the script goes on.
        try { Do(a); }
        catch (ArgumentException e) { _out.WriteLine("refused: " + e.Message); }
    }

    /// <summary>
    /// Dispatches on the first word; status, gui and audio only report and advance no time, while
    /// the other commands run at least one 1/60 s step after acting.
    /// </summary>
    void Do(string[] a)
    {
        var gsm = ServiceLocator.GetService<GameStateManager>();
        switch (a[0])
        {
            case "place":
            {
                int n = a.Length;
                Team team = Team.Red;
                // The team word is taken off only when place, a name word, x and z remain; "place
                // Shield Bearer 3 -2 blue" gives n = 5, name "Shield Bearer", x = 3, z = -2, team
                // Blue. Without a team word Red is used.
                if (n > 4 && (a[n - 1] == "red" || a[n - 1] == "blue")) { team = a[n - 1] == "red" ? Team.Red : Team.Blue; n--; }
                if (n < 4) throw new ArgumentException("usage: place <unit name> <x> <z> [red|blue]");
                string name = string.Join(" ", a, 1, n - 3);
                UnitBlueprint bp = FindBlueprint(name);
                Unit u = GameWorld.Place(bp, new Vector3(Num(a[n - 2]), 0f, Num(a[n - 1])), team);
                Host.Step(1f / 60f);
                // The printed number is the unit's index in Units(), the same index that possess,
                // damage and status take.
                _out.WriteLine("placed " + Units().IndexOf(u) + ": " + bp.Entity.Name + " " + team);
                break;
            }
            case "battle": gsm.EnterBattleState(); Host.Step(1f / 60f); break;
            // PlacementUI.Update respawns the layout only once the destroyed units are gone, so
            // several frames have to pass.
            case "placement": UnityEngine.Object.FindObjectOfType<PlacementUI>().EndBattle(); Host.Run(0.05f); break;
            case "possess": Camera().EnterUnit(UnitAt(a)); Host.Step(1f / 60f); break;
            case "unpossess": Camera().ExitUnit(); Host.Step(1f / 60f); break;
            // The key is down for one step and up for the next, so one frame sees it held and the
            // following one sees it released.
            case "press": { KeyCode k = Key(a); Host.SetKey(k, true); Host.Step(1f / 60f); Host.SetKey(k, false); Host.Step(1f / 60f); break; }
            case "hold": { KeyCode k = Key(a); Host.SetKey(k, true); Host.Run(Num(Arg(a, 2))); Host.SetKey(k, false); Host.Step(1f / 60f); break; }
            case "release": Host.SetKey(Key(a), false); Host.Step(1f / 60f); break;
            case "type": Host.Type(string.Join(" ", a.Skip(1))); Host.Step(1f / 60f); break;
            // The game's MouseLook turns a degree per pixel of mouse motion.
            case "look": Host.MoveMouse(Num(Arg(a, 1)), Num(Arg(a, 2))); Host.Step(1f / 60f); break;
            case "click":
            {
                string text = string.Join(" ", a.Skip(1));
                // A match has the searched text, which is never null, so a null text marks the
                // default returned when no drawn button matched.
                var button = Host.GuiButtons.FirstOrDefault(b => b.text == text);
                if (button.text == null) throw new ArgumentException("no button " + text + " drawn");
                // GUI rects count y down from the top while mouse positions count up from the
                // bottom; with Screen.height 600 and a centre at y = 100 the mouse goes to y =
                // 500.
                Host.PointMouse(new Vector2(button.rect.center.x, Screen.height - button.rect.center.y));
                Host.SetKey(KeyCode.Mouse0, true); Host.Step(1f / 60f); Host.SetKey(KeyCode.Mouse0, false); Host.Step(1f / 60f);
                break;
            }
            case "view":
                if (Arg(a, 1) != "first" && a[1] != "third") throw new ArgumentException("usage: view first|third");
                Camera().cameraMode = a[1] == "first" ? CameraAbilityPossess.CameraMode.FirstPerson : CameraAbilityPossess.CameraMode.ThirdPerson;
                Host.Step(1f / 60f);
                break;
            case "wait": Host.Run(Num(Arg(a, 1))); break;
            case "damage":
            {
                Unit u = UnitAt(a);
                u.data.healthHandler.TakeDamage(Num(Arg(a, 2)), Vector3.zero, null, DamageType.Default);
                Host.Step(1f / 60f);
                break;
            }
            case "block":
            {
                if (a.Length < 6) throw new ArgumentException("usage: block <x> <z> <w> <h> <d>");
                var go = new GameObject("Block");
                // Centred at half its height, the box stands on y = 0: "block 0 5 2 4 1" centres
                // it at (0, 2, 5) with size (2, 4, 1), spanning y 0 to 4.
                go.transform.position = new Vector3(Num(a[1]), Num(a[4]) / 2f, Num(a[2]));
                go.AddComponent<BoxCollider>().size = new Vector3(Num(a[3]), Num(a[4]), Num(a[5]));
                Host.Step(1f / 60f);
                break;
            }
            case "status":
            {
                List<Unit> units = Units();
                for (int i = 0; i < units.Count; i++) _out.WriteLine(Status(i, units[i]));
                break;
            }
            case "gui": foreach (string l in Host.GuiLines) _out.WriteLine("  " + l); break;
            case "audio":
                foreach (AudioSource s in UnityEngine.Object.FindObjectsOfType<AudioSource>().Where(s => s.isPlaying))
                    _out.WriteLine(string.Format(CultureInfo.InvariantCulture, "  {0} vol={1:F2} pitch={2:F2}{3}",
                        s.clip != null ? s.clip.name : "-", s.volume, s.pitch, s.loop ? " loop" : ""));
                break;
            default: throw new ArgumentException("unknown command: " + a[0]);
        }
    }

    /// <summary>
    /// Ordering by instance ID gives all commands the same numbering while the set of units is
    /// unchanged; indices can shift once units are created or destroyed.
    /// </summary>
    public static List<Unit> Units() =>
        UnityEngine.Object.FindObjectsOfType<Unit>().OrderBy(u => u.GetInstanceID()).ToList();

    static string Status(int i, Unit u)
    {
        DataHandler d = u.data;
        // The rig is the first MonoBehaviour whose type name ends in "Rig", read by reflection, so
        // no rig type is needed here at compile time.
        Component rig = u.GetComponents<MonoBehaviour>().FirstOrDefault(c => c.GetType().Name.EndsWith("Rig"));
        // Driving shows true only when a public Driving property returns the boolean true; a
        // missing property gives false, and a CurrentSpeed that is not a float prints as 0.
        bool driving = rig != null && Equals(Member(rig, "Driving"), true);
        object speed = rig != null ? Member(rig, "CurrentSpeed") : null;
        Vector3 p = d != null && d.mainRig != null ? d.mainRig.position : u.transform.position;
        return string.Format(CultureInfo.InvariantCulture, "  {0} {1} {2} pos={3} health={4:F0} dead={5} rig={6} driving={7} speed={8:F1}",
            i, u.unitBlueprint.Entity.Name, u.Team, p.ToString("F1"), d != null ? d.healthHandler.health : 0f, d != null && d.Dead,
            rig != null ? rig.GetType().Name : "-", driving, speed is float f ? f : 0f);
    }

    static object Member(object o, string name)
    {
        PropertyInfo p = o.GetType().GetProperty(name);
        return p != null ? p.GetValue(o) : null;
    }

    /// <summary>
    /// An exact, case-sensitive name wins; only then is the first blueprint whose name contains the
    /// text in any case taken, in database order.
    /// </summary>
    static UnitBlueprint FindBlueprint(string name)
    {
        var all = ModdingForDummies.Utilities.database.GetUnitBlueprints().ToList();
        var bp = all.FirstOrDefault(b => b.Entity.Name == name)
            ?? all.FirstOrDefault(b => b.Entity.Name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0);
        return bp ?? throw new ArgumentException("no unit named " + name);
    }

    static Unit UnitAt(string[] a)
    {
        List<Unit> units = Units();
        // The index is checked against the current Units() list, so "possess 3" with three units
        // is refused.
        if (!int.TryParse(Arg(a, 1), out int n) || n < 0 || n >= units.Count) throw new ArgumentException("no unit " + Arg(a, 1));
        return units[n];
    }

    static CameraAbilityPossess Camera() => UnityEngine.Object.FindObjectOfType<CameraAbilityPossess>();

    /// <summary>
    /// Case is ignored, so "w" and "W" both give KeyCode.W; Enum.TryParse also accepts a plain
    /// number.
    /// </summary>
    static KeyCode Key(string[] a) =>
        Enum.TryParse(Arg(a, 1), true, out KeyCode k) ? k : throw new ArgumentException("no key " + Arg(a, 1));

    /// <summary>
    /// The message names the command and the missing index, e.g. a bare "wait" gives "wait needs 1
    /// argument(s)".
    /// </summary>
    static string Arg(string[] a, int i) => i < a.Length ? a[i] : throw new ArgumentException(a[0] + " needs " + i + " argument(s)");

    /// <summary>
    /// Invariant culture fixes '.' as the decimal point whatever the machine's locale, so "1.5"
    /// parses and "1,5" is refused.
    /// </summary>
    static float Num(string s) =>
        float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : throw new ArgumentException("not a number: " + s);
}
