// The start: does BepInEx's part (adds the [BepInPlugin] class from PayloadSpeedPack.dll to a new
// GameObject, so its Awake runs) and the game's part (small matches, run frame by frame in the
// game's order), and prints the log and what the plugin shows.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using Lua;
using UnityEngine;
using Object = UnityEngine.Object;

public static class Program
{
    public const float Dt = 1f / 30f;
    static readonly List<GameObject> made = new List<GameObject>();

    public static void Main()
    {
        // The plugin is loaded once, before any match, and the matches then run in turn on the
        // same plugin instance, so anything it keeps carries from one match to the next.
        LoadPlugin();
        BotFixesAndMeter();
        Cover();
        TankChecks();
    }

    // ---- BepInEx's part and the game's ----
    public static void LoadPlugin()
    {
        // Takes the first type in the assembly that carries BepInPlugin; First throws if none
        // does, so the run stops before any match.
        Type plugin = Assembly.Load("PayloadSpeedPack").GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
        // The GameObject is active from its constructor, so AddComponent wakes the plugin at once:
        // its constructor builds Logger from the attribute's Name, then its Awake runs.
        new GameObject("BepInEx_Manager").AddComponent(plugin);
    }

    // One frame: Time advanced, the keys down, then each message to the live behaviours.
    public static void Frame(params KeyCode[] keys)
    {
        // Time is moved on before any message is sent, so every behaviour's Update in this frame
        // sees the same, already advanced Time.time.
        Time.deltaTime = Time.unscaledDeltaTime = Dt;
        Time.time += Dt;
        Time.unscaledTime += Dt;
        // The pressed keys are replaced, not added to, so a key passed to one Frame call reads as
        // down only in that frame: Frame(KeyCode.F8) followed by Frame() gives GetKeyDown(F8) true
        // once.
        Input.keysDown.Clear();
        Input.keysDown.UnionWith(keys);
        // Cleared here, so after Frame returns GUI.drawn holds only what OnGUI drew during this
        // frame.
        GUI.drawn.Clear();
        // The GameObjects are fetched again for each message, so one made or destroyed during
        // Update is already seen, or skipped, by LateUpdate and OnGUI of the same frame; inactive
        // ones get nothing.
        foreach (string message in new[] { "FixedUpdate", "Update", "LateUpdate", "OnGUI" })
            foreach (GameObject go in Object.FindObjectsOfType<GameObject>()) go.SendMessage(message);
    }

    /// <summary>
    /// Frames are counted by rounding seconds / Dt, not by summing time: Run(2) is 60 frames,
    /// Run(0.6f) is 18, Run(1.1f) is 33 and Run(60) is 1800.
    /// </summary>
    public static void Run(float seconds) { for (int i = 0; i < Math.Round(seconds / Dt); i++) Frame(); }
    /// <summary>
    /// Stops once done() is true or after 300 frames, 10 s of game time; it does not report which,
    /// so the prints that follow show whatever state was reached.
    /// </summary>
    public static void Until(Func<bool> done) { for (int i = 0; i < 300 && !done(); i++) Frame(); }

    // A new match: what the last one made is gone, and the game's actor manager and Lua start.
    public static void NewMatch()
    {
        // Destroy marks each component destroyed as well, so references kept from the last match
        // now compare equal to null; the plugin's manager GameObject is not in this list and
        // outlives every match.
        foreach (GameObject go in made) Object.Destroy(go);
        made.Clear();
        // Soldier registers with ActorManager.instance, so NewMatch has to run before the first
        // Soldier of a match.
        Make("ActorManager").AddComponent<ActorManager>();
        Make("RavenscriptManager").AddComponent<RavenscriptManager>();
    }

    public static GameObject Make(string name)
    {
        GameObject go = new GameObject(name);
        made.Add(go);
        return go;
    }

    /// <summary>
    /// Center and size are in world units and pitch turns the box about the x axis; layer goes to
    /// the GameObject so layer masks in physics queries can pick the box out, as with the tanks on
    /// layer 12.
    /// </summary>
    public static BoxCollider Box(string name, Vector3 center, Vector3 size, int layer = 0, float pitch = 0)
    {
        GameObject go = Make(name);
        go.layer = layer;
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.center = center;
        box.size = size;
        box.rotation = Quaternion.Euler(pitch, 0, 0);
        return box;
    }

    /// <summary>
    /// The controller gets a back-reference to its actor; with squad false its squad stays null,
    /// which is how the Loner case is built.
    /// </summary>
    public static Actor Soldier(string name, int team, Vector3 position, bool squad = true)
    {
        GameObject go = Make(name);
        Actor a = go.AddComponent<Actor>();
        a.team = team;
        a.position = position;
        a.controller = go.AddComponent<AiActorController>();
        a.controller.actor = a;
        if (squad) a.controller.squad = new Squad();
        ActorManager.instance.Register(a);
        return a;
    }

    /// <summary>
    /// The vehicle's Rigidbody starts at the driver's position, and body false leaves v.body null;
    /// the Seat ties driver to vehicle, which is why the matches read positions through
    /// driver.seat.vehicle.
    /// </summary>
    public static T Drive<T>(Actor driver, bool body = true) where T : Vehicle
    {
        T v = Make(driver.name + "'s " + typeof(T).Name).AddComponent<T>();
        if (body) { v.body = v.gameObject.AddComponent<Rigidbody>(); v.body.position = driver.position; }
        driver.seat = new Seat { vehicle = v };
        return v;
    }

    // A script as a prefab has it: set up while its GameObject is inactive, then woken.
    public static ScriptedBehaviour Script(string name, string behaviour, string source = null, params Rigidbody[] targets)
    {
        GameObject go = Make(name);
        // Adding a component to an inactive GameObject does not wake it, so behaviour, source and
        // targets are all set before Awake runs at SetActive(true); with no source, as for
        // CoverMutator, sb.source stays unset.
        go.SetActive(false);
        ScriptedBehaviour sb = go.AddComponent<ScriptedBehaviour>();
        sb.behaviour = behaviour;
        if (source != null) sb.source = new TextAsset { name = behaviour, text = source };
        sb.targets = targets;
        go.SetActive(true);
        return sb;
    }

    static void Say(string what) { Console.WriteLine("\n== " + what + " =="); }

    static void Show(params Actor[] actors)
    {
        foreach (Actor a in actors)
        {
            AiActorController c = a.controller;
            Console.WriteLine("   " + a.name + " (team " + a.team + ") at " + a.position + (c.crouch ? ", crouched" : ", standing")
                + (c.holdFire ? ", holding fire" : ", firing") + ", speed x" + c.speedMultiplier.ToString("0.00"));
        }
    }

    // ---- The matches ----
    static void BotFixesAndMeter()
    {
        Say("Bots in vehicles, a bot without a squad, a bad soldier, timed eyesight");
        NewMatch();
        Actor tank = Soldier("Tom", 0, new Vector3(0, 0, 0)), car = Soldier("Cat", 0, new Vector3(5, 0, 0));
        Actor pilot = Soldier("Pia", 0, new Vector3(10, 0, 0)), other = Soldier("Hal", 0, new Vector3(15, 0, 0));
        for (int i = 0; i < 3; i++) Soldier("Red " + i, 0, new Vector3(i * 3, 0, -20));
        tank.controller.destination = car.controller.destination = new Vector3(0, 0, 40);
        Drive<Tank>(tank); Drive<Car>(car); Drive<Airplane>(pilot); Drive<Vehicle>(other);
        Actor loner = Soldier("Loner", 1, new Vector3(0, 0, 60), squad: false);
        for (int i = 0; i < 5; i++) Soldier("Blue " + i, 1, new Vector3(i * 3, 0, 80));
        // Ghost is registered with the actor manager and destroyed at once, so the manager is left
        // holding an actor that compares equal to null.
        Object.Destroy(Soldier("Ghost", 1, new Vector3(0, 0, 90)).gameObject);
        // A Lua behaviour whose Update runs a 100-step loop each frame, so scripts have work to do
        // during the match.
        Script("Scoreboard", "Scoreboard", "local S = { score = 0 }\nfunction S:Update() for i = 1, 100 do self.score = self.score + i end end\nreturn S");
        Run(2);
        Console.WriteLine("Tom's tank is at " + tank.seat.vehicle.body.position + ", Cat's car at " + car.seat.vehicle.body.position
            + ", Hal's vehicle at " + other.seat.vehicle.body.position + "; Pia's plane input " + pilot.controller.airplaneInput);
        Console.WriteLine("Sight checks a frame: " + HarmonyLib.Traverse.Create(ActorManager.instance).Field("interactionUpdatesPerFrame").GetValue<int>()
            + " (the game's own pace: 2, for 49 pairs)");
        Console.WriteLine("Loner targets " + (loner.controller.target != null ? loner.controller.target.name : "nobody")
            + ", and its squad is " + (loner.controller.squad == null ? "null" : "set") + " again.");

        Say("Frame meter: F8, then " + 60 + " s of play, then F8 again");
        // F8 is down only in this one frame; 18 more frames follow, and the first box drawn in the
        // last of them is printed, if any.
        Frame(KeyCode.F8);
        Run(0.6f);
        Console.WriteLine(GUI.drawn.Count > 0 ? "On screen: " + GUI.drawn[0] : "Nothing on screen.");
        Run(60);
        // A second F8, then one plain frame, so the print shows a frame drawn after the toggle.
        Frame(KeyCode.F8);
        Frame();
        Console.WriteLine(GUI.drawn.Count > 0 ? "On screen: " + GUI.drawn[0] : "F8 again: nothing on screen.");
    }

    static void Cover()
    {
        Say("Bots Take Cover, run by the plugin");
        NewMatch();
        Box("Wall", new Vector3(500, 1.5f, 0), new Vector3(10, 3, 1));
        Actor ann = Soldier("Ann", 0, new Vector3(508, 0, -3)), ben = Soldier("Ben", 0, new Vector3(506, 0, -6));
        Actor cal = Soldier("Cal", 1, new Vector3(500, 0, 12));
        Box("Fence", new Vector3(601, 1.5f, 0), new Vector3(1, 3, 20));
        Actor dee = Soldier("Dee", 1, new Vector3(612, 0, 0)), eve = Soldier("Eve", 1, new Vector3(606, 0, 0));
        // The GameObject's name carries the script's settings as a |-separated string; Until then
        // waits up to 300 frames for the name to start with CoverTaken|.
        ScriptedBehaviour sb = Script("CoverHandoff|1|100|12|3|150|1|0|1|0|25|0|0|0|0|0|0|8|-1", "CoverMutator");
        Until(() => sb.gameObject.name.StartsWith("CoverTaken|"));
        Console.WriteLine("The script's name: " + sb.gameObject.name);
        Run(0.2f);
        Console.WriteLine("Running for cover:");
        Show(ann, ben, cal);
        Until(() => ann.controller.crouch);
        Console.WriteLine("Ann behind the wall:");
        Show(ann, ben, cal);
        Until(() => !ann.controller.crouch);
        Console.WriteLine("Ann after holding 3 s, given back:");
        Show(ann);
        Until(() => ann.controller.crouch);
        // Settings are changed mid-match by renaming the GameObject; 33 frames pass before the
        // next print.
        sb.gameObject.name = "CoverHandoff|1|100|12|3|150|1|2|1|0|25|0|0|0|0|0|0|8|-1";
        Run(1.1f);
        Console.WriteLine("Changed tag (team 1 only), now " + sb.gameObject.name + ":");
        Show(ann, ben, cal);
        dee.Die(null, false);
        Run(1.5f);
        Console.WriteLine("Dee died; Eve, her teammate, is alarmed:");
        Show(eve);
        // With enabled false, isActiveAndEnabled is false, so SendMessage no longer calls the
        // script's Update or other messages.
        sb.enabled = false;
        Run(1.1f);
        Console.WriteLine("Script disabled: everyone given back:");
        Show(ann, ben, cal, eve);
    }

    /// <summary>
    /// Update does its checks once: it returns early until the SpeedPack global exists, then sets
    /// self.done; self.targets are the Rigidbodies passed to Script, and spot fills TankSpot's
    /// other arguments with fixed values.
    /// </summary>
    const string PayloadLua = @"
local P = {}
local function show(name, ...)
  local out = {}
  for i, v in ipairs({...}) do out[i] = type(v) == 'number' and string.format('%.2f', v) or tostring(v) end
  print('   ' .. name .. ': ' .. table.concat(out, ', '))
end
local function spot(name, x, z, tank)
  show(name, SpeedPack.TankSpot(x, z, 0, 8, 1.5, 2.5, 2.5, 0.3, 30, 0.2, tank, false, 0, 0, 0, 0, false))
end
function P:Update()
  if self.done or not SpeedPack then return end
  self.done = true
  show('SpeedPack.version', SpeedPack.version)
  show('TankBodies(two tanks)', SpeedPack.TankBodies(self.targets[1], self.targets[2]))
  spot('TankSpot on flat ground', 1000, 0)
  spot('TankSpot next to the wall', 1008.1, 0)
  spot('TankSpot off the map', 1200, 0)
  spot('TankSpot on the slope', 1000, 30)
  spot('TankSpot on the step', 1000, 60)
  spot('TankSpot where the first tank stands, as itself', 1000, 120, self.targets[1])
  show('TankSpot over the cart', SpeedPack.TankSpot(1000, 90, 0, 8, 0.5, 1, 2.5, 0.3, 30, 0.2, nil, true, 1000, 1, 90, 0, true))
  show('TankBox around the wall', SpeedPack.TankBox(1010, 1, 0, 1, 1, 1, 0, 0, 0, nil, false, 0, 0))
  show('TankBox in the open', SpeedPack.TankBox(1000, 1.5, 10, 1, 1, 1, 0, 45, 0, nil, false, 0, 0))
end
return P";

    static void TankChecks()
    {
        Say("Payload's Lua: the SpeedPack table");
        NewMatch();
        // PayloadMap runs first so every collider exists before the script wakes, and its two tank
        // Rigidbodies become self.targets in the Lua.
        Script("Payload", "Payload", PayloadLua, PayloadMap());
        Run(1.1f);
    }

    // Flat ground, a wall, a slope, a step, the cart with a crate on its deck, and two tanks.
    public static Rigidbody[] PayloadMap()
    {
        // Centre y -0.5 with height 1 puts the ground's top at y = 0, spanning x 950 to 1050 and z
        // -50 to 150.
        Box("Ground", new Vector3(1000, -0.5f, 50), new Vector3(100, 1, 200));
        // The wall spans x 1009.5 to 1010.5, so the point at x 1008.1 probed in the Lua lies 1.4
        // from its face.
        Box("Wall", new Vector3(1010, 1.5f, 0), new Vector3(1, 3, 10));
        Box("Slope", new Vector3(1000, 0, 30), new Vector3(10, 1, 10), pitch: 40);
        Box("Step", new Vector3(1000, 0.25f, 60), new Vector3(1, 0.5f, 1));
        // The cart's top is at y = 1; the crate, centre 1.5 and height 1, runs from y 1 to 2,
        // standing on the deck.
        Box("Cart", new Vector3(1000, 0.5f, 90), new Vector3(1.6f, 1, 2.6f));
        Box("Crate on the cart", new Vector3(1000, 1.5f, 90), new Vector3(0.5f, 1, 0.5f));
        var tanks = new List<Rigidbody>();
        foreach (float x in new[] { 1000f, 1020f })
        {
            // Each hull sits on layer 12 at z 120 with centre y 1 and height 2, so it rests on the
            // ground from y 0 to 2.
            BoxCollider hull = Box("Tank", new Vector3(x, 1, 120), new Vector3(3, 2, 5), layer: 12);
            Rigidbody body = hull.gameObject.AddComponent<Rigidbody>();
            // The body's position is the hull's centre: (1000, 1, 120) and (1020, 1, 120).
            body.position = hull.center;
            tanks.Add(body);
        }
        return tanks.ToArray();
    }
}
