using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Lua;
using UnityEngine;

namespace PayloadSpeedPack
{
    [BepInPlugin(GUID, NAME, VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "com.dalnenia.payloadspeedpack";
        public const string NAME = "Payload Speed Pack";
        public const string VERSION = "0.4.0";
        internal static BepInEx.Logging.ManualLogSource Log;

        // ---- Config ----
        internal static ConfigEntry<bool> FixVehicleDriving;   // cars and tanks: drive them, don't fly them
        internal static ConfigEntry<bool> FixSquadless;        // bots with no squad don't break the whole map
        internal static ConfigEntry<bool> GuardSightLoop;      // a bad soldier pair doesn't stop the sight check
        internal static ConfigEntry<bool> CoverInPlugin;        // Bots Take Cover runs in the plugin (same settings, faster)
        internal static ConfigEntry<bool> TankChecksInPlugin;    // Payload's tank checks run in the plugin (same checks, faster)
        internal static ConfigEntry<bool> TimedEyesight;       // bots see each other on a timer, not every 42 frames
        internal static ConfigEntry<float> EyesightRound;      // seconds for one full round of sight checks
        internal static ConfigEntry<int> EyesightMaxPerFrame;  // never do more than this in one frame
        internal static ConfigEntry<KeyCode> MeterKey;
        internal static ConfigEntry<bool> MeterShown;
        internal static ConfigEntry<float> LogEvery;

        // ---- Lifecycle ----
        private string meterText;
        private float nextDisplay, nextLog;
        private GUIStyle style;

        private void Awake()
        {
            Log = Logger;
            FixVehicleDriving = Config.Bind("Vehicles", "FixOldVehicleDriving", true,
                "Bots driving old-style tanks and cars use the game's car/tank driving code instead of the plane code (which throws errors).");
            FixSquadless = Config.Bind("Bots", "FixBotsWithoutSquad", true,
                "Bots that were never put in a squad (made or spawned by a script) no longer break the game's targeting for every bot on the map.");
            CoverInPlugin = Config.Bind("Cover", "RunInPlugin", true,
                "The Bots Take Cover mutator hands its work to the plugin (same settings, much faster). Off: the mutator does it itself.");
            TankChecksInPlugin = Config.Bind("Tanks", "ChecksInPlugin", true,
                "Payload's escort tanks do their ground and room checks in the plugin (the same checks, much faster). Off: the script does them itself. (Read when the game starts.)");
            GuardSightLoop = Config.Bind("Bots", "GuardSightLoop", true,
                "If an error happens in the game's sight check, skip that one pair of soldiers instead of the check stopping there every frame.");
            TimedEyesight = Config.Bind("Eyesight", "TimedEyesight", true,
                "Bots re-check who they can see on a timer instead of once every 42 frames (never slower than the game's own).");
            EyesightRound = Config.Bind("Eyesight", "RoundSeconds", 0.5f,
                "Seconds for one full round of 'who can see whom' checks.");
            EyesightMaxPerFrame = Config.Bind("Eyesight", "MaxChecksPerFrame", 400,
                "Most sight checks in one frame (the game's own limit is 200).");
            MeterKey = Config.Bind("Meter", "ToggleKey", KeyCode.F8, "Key that shows or hides the frame meter.");
            MeterShown = Config.Bind("Meter", "ShownAtStart", false, "Show the frame meter when the game starts.");
            LogEvery = Config.Bind("Meter", "LogEverySeconds", 60f, "Write the meter to the BepInEx log this often (0 = never).");

            Harmony harmony = new Harmony(GUID);
            Patch(harmony, typeof(VehicleInputFix), "vehicle fix");
            Patch(harmony, typeof(SightTimer), "eyesight timer");
            Patch(harmony, typeof(SquadlessFix), "bots without a squad");
            Patch(harmony, typeof(SightLoopGuard), "sight check guard");
            Patch(harmony, typeof(CoverScriptWatch), "cover: finding the Bots Take Cover script");
            Patch(harmony, typeof(CoverDeathWatch), "cover: counting deaths");
            // The meter: timing of the game's own work.
            Patch(harmony, typeof(TimeBotUpdate), "meter: bots");
            Patch(harmony, typeof(TimeBotDecisions), "meter: bot decisions");
            Patch(harmony, typeof(TimeSoldierUpdate), "meter: soldiers");
            Patch(harmony, typeof(TimeSoldierLateUpdate), "meter: soldiers (late)");
            Patch(harmony, typeof(TimeScriptUpdate), "meter: scripts");
            Patch(harmony, typeof(TimeScriptLateUpdate), "meter: scripts (late)");
            Patch(harmony, typeof(TimeScriptFixedUpdate), "meter: scripts (physics)");

            GameObject obj = new GameObject("PayloadSpeedPack");
            UnityEngine.Object.DontDestroyOnLoad(obj);
            Log.LogInfo("Payload Speed Pack " + VERSION + " loaded. Press " + MeterKey.Value + " in a match for the frame meter.");
        }

        private static void Patch(Harmony harmony, Type type, string label)
        {
            try
            {
                // Each patch class is applied on its own, so one failing patch does not stop the
                // others.
                harmony.CreateClassProcessor(type).Patch();
                Log.LogInfo("Patched: " + label);
            }
            catch (Exception e)
            {
                Log.LogError("Could not patch " + label + ": " + e);
            }
        }

        private void Update()
        {
            // EndFrame runs first. It folds in everything counted since the last call and zeroes
            // it, so the cover time below lands in the next frame's numbers.
            Meter.EndFrame(Time.unscaledDeltaTime);
            CoverHost.Update();
            LuaBridge.Update();
            if (Input.GetKeyDown(MeterKey.Value)) MeterShown.Value = !MeterShown.Value;
            float t = Time.unscaledTime;
            if (t >= nextDisplay)
            {
                nextDisplay = t + 0.5f;
                meterText = Meter.Display.Report(false);
                // The screen window starts over after each report, so it always shows about the
                // last half second.
                Meter.Display.Reset();
            }
            if (LogEvery.Value > 0 && t >= nextLog)
            {
                // The first pass (nextLog still 0) only resets. The first log line then covers a
                // full LogEvery period instead of the time since loading.
                if (nextLog > 0 && Meter.Logged.Frames > 0) Log.LogInfo(Meter.Logged.Report(true));
                Meter.Logged.Reset();
                nextLog = t + LogEvery.Value;
            }
        }

        private void OnGUI()
        {
            if (!MeterShown.Value || string.IsNullOrEmpty(meterText)) return;
            // Built on first use inside OnGUI, because GUI.skin can only be read there.
            if (style == null)
            {
                style = new GUIStyle(GUI.skin.box);
                style.alignment = TextAnchor.UpperLeft;
                style.fontSize = 13;
                style.padding = new RectOffset(8, 8, 6, 6);
            }
            string text = "Payload Speed Pack (" + MeterKey.Value + " hides)\n" + meterText;
            Vector2 size = style.CalcSize(new GUIContent(text));
            GUI.Box(new Rect(10, 70, size.x, size.y), text, style);
        }
    }

    // ---- The meter ----
    // Two ways of looking: what is on the screen right now (updates twice a second), and a run
    // that never resets until the log is written, so both use the same numbers.
    internal class Window
    {
        public int Frames;
        public double Seconds;
        public long Bots;        // the game's own update for every bot (decisions, aiming, animation)
        public long Decisions;   // the game's "ActorManager.UpdateAI": which bots think this frame
        public long Sight;       // bots working out who they can see (UpdateActorInteractions)
        public long Soldiers;    // soldiers: movement, squads, animation
        public long Scripts;     // mutator scripts (all of them)
        public Dictionary<string, long> PerScript = new Dictionary<string, long>();
        public int Pairs, PerFrame;                    // what the sight check does now
        public int LandVehicleFixes, PlaneErrors;      // the cars-and-tanks fixes
        public int SquadlessChecks, SightErrors;       // the bots-with-no-squad fixes

        public void Reset()
        {
            Frames = 0; Seconds = 0;
            Bots = Decisions = Sight = Soldiers = Scripts = 0;
            PerScript.Clear();
            LandVehicleFixes = PlaneErrors = SquadlessChecks = SightErrors = 0;
        }

        /// <summary>
        /// Total ticks to average milliseconds a frame. With a 10,000,000 Hz stopwatch, 3,000,000
        /// ticks over 30 frames is 300 ms / 30 = 10 ms.
        /// </summary>
        private double Ms(long ticks) { return Frames > 0 ? ticks * 1000.0 / Stopwatch.Frequency / Frames : 0; }

        public string Report(bool oneLine)
        {
            // An empty window gives "", which OnGUI takes as nothing to draw.
            if (Frames == 0 || Seconds <= 0) return "";
            double msPerFrame = Seconds * 1000.0 / Frames;
            double fps = Frames / Seconds;
            double bots = Ms(Bots), dec = Ms(Decisions), sight = Ms(Sight);
            double soldiers = Ms(Soldiers), scripts = Ms(Scripts);
            // Clamped so the remainder never shows below zero.
            double rest = Math.Max(0, msPerFrame - bots - dec - sight - soldiers - scripts);
            // Frames for a full round times frame length. 1200 pairs at 400 a frame is 3 frames;
            // at 16.7 ms that is 0.05 s.
            double allPairsEvery = PerFrame > 0 ? Math.Ceiling((double)Pairs / PerFrame) * msPerFrame / 1000.0 : 0;

            var sorted = new List<KeyValuePair<string, long>>(PerScript);
            sorted.Sort((a, b) => b.Value.CompareTo(a.Value));
            var sb = new StringBuilder();
            string sep = oneLine ? ", " : "\n";
            sb.AppendFormat("{0:0} fps ({1:0.0} ms a frame){2}", fps, msPerFrame, oneLine ? ": " : "\n");
            sb.AppendFormat("Bots moving and aiming   {0,5:0.00} ms{1}", bots, sep);
            sb.AppendFormat("Bot decisions            {0,5:0.00} ms{1}", dec, sep);
            sb.AppendFormat("Bot eyesight             {0,5:0.00} ms (all {2} pairs every {3:0.00} s){1}", sight, sep, Pairs, allPairsEvery);
            sb.AppendFormat("Soldiers (bodies)        {0,5:0.00} ms{1}", soldiers, sep);
            sb.AppendFormat("Mutator scripts          {0,5:0.00} ms{1}", scripts, sep);
            // Only the six costliest scripts are listed.
            for (int i = 0; i < sorted.Count && i < 6; i++)
                if (oneLine) sb.AppendFormat("[{0} {1:0.00}]{2}", sorted[i].Key, Ms(sorted[i].Value), sep);
                else sb.AppendFormat("   {0,-22}{1,5:0.00} ms\n", Short(sorted[i].Key), Ms(sorted[i].Value));
            sb.AppendFormat("Everything else          {0,5:0.00} ms (drawing, physics, sound){1}", rest, sep);
            if (LandVehicleFixes > 0 || PlaneErrors > 0)
                sb.AppendFormat("Vehicle fixes: {0:0} old-style vehicles driven by bots, {1} plane errors caught{2}",
                    LandVehicleFixes / Math.Max(1.0, Frames), PlaneErrors, sep);
            if (SquadlessChecks > 0 || SightErrors > 0)
                sb.AppendFormat("Bot fixes: {0} targeting checks by bots without a squad, {1} sight check errors skipped",
                    SquadlessChecks, SightErrors);
            // Drops the separator left after the last entry.
            return sb.ToString().TrimEnd(',', ' ', '\n');
        }

        /// <summary>
        /// 21 characters keep one space inside the 22-wide name column.
        /// </summary>
        private static string Short(string s) { return s.Length > 21 ? s.Substring(0, 21) : s; }
    }

    internal static class Meter
    {
        /// <summary>
        /// Counts for the frame in progress. EndFrame adds them into both windows and zeroes them.
        /// </summary>
        public static long Bots, Decisions, Sight, Soldiers, Scripts;
        public static readonly Dictionary<string, long> PerScript = new Dictionary<string, long>();
        public static int Pairs, PerFrame;
        public static int LandVehicleFixes, PlaneErrors, SquadlessChecks, SightErrors;
        public static readonly Window Display = new Window();
        public static readonly Window Logged = new Window();

        public static long BotStart, DecisionStart, SightStart, SoldierStart, SoldierLateStart;

        public static void AddScript(ScriptedBehaviour script, long ticks)
        {
            Scripts += ticks;
            string name = script.behaviour;
            if (string.IsNullOrEmpty(name)) name = script.source != null ? script.source.name : "script";
            long cur;
            PerScript.TryGetValue(name, out cur);
            PerScript[name] = cur + ticks;
        }

        public static void AddNamed(string name, long ticks)
        {
            // Plugin work is added to the script total as well, so it shows beside the mutator
            // scripts it replaces.
            Scripts += ticks;
            long cur;
            PerScript.TryGetValue(name, out cur);
            PerScript[name] = cur + ticks;
        }

        public static void EndFrame(float dt)
        {
            Add(Display, dt);
            Add(Logged, dt);
            // Pairs and PerFrame are not zeroed. They are copied, not summed, so they simply carry
            // the latest value.
            Scripts = Soldiers = Sight = Decisions = Bots = 0;
            PerScript.Clear();
            SightErrors = SquadlessChecks = PlaneErrors = LandVehicleFixes = 0;
        }

        private static void Add(Window w, float dt)
        {
            w.Frames++;
            w.Seconds += dt;
            w.Bots += Bots;
            w.Decisions += Decisions;
            w.Sight += Sight;
            w.Soldiers += Soldiers;
            w.Scripts += Scripts;
            long cur;
            foreach (KeyValuePair<string, long> kv in PerScript)
            {
                w.PerScript.TryGetValue(kv.Key, out cur);
                w.PerScript[kv.Key] = cur + kv.Value;
            }
            // Copied, not added: the window shows the current sight settings.
            w.Pairs = Pairs;
            w.PerFrame = PerFrame;
            w.LandVehicleFixes += LandVehicleFixes;
            w.PlaneErrors += PlaneErrors;
            w.SquadlessChecks += SquadlessChecks;
            w.SightErrors += SightErrors;
        }
    }

    // ---- Cars and tanks sent through the plane code ----
    // When the game asks a bot for plane input, real planes still get it; tanks and cars get the
    // game's car/tank input instead, any other vehicle is left standing, and an error thrown inside
    // is caught. Each vehicle is reported once.
    [HarmonyPatch(typeof(AiActorController), "GenerateAirplaneInput")]
    static class VehicleInputFix
    {
        /// <summary>
        /// Instance IDs already warned about, never cleared. 0 stands for "no vehicle".
        /// </summary>
        static HashSet<int> reported = new HashSet<int>();

        [HarmonyPrefix]
        static bool Prefix(AiActorController __instance, ref Vector4 __result, ref Vector2 ___carInput)
        {
            if (!Plugin.FixVehicleDriving.Value) return true;
            Actor actor = __instance.actor;
            Vehicle v = actor != null && actor.seat != null ? actor.seat.vehicle : null;
            // No vehicle: zero input and the game's method is skipped.
            if (v == null) { __result = Vector4.zero; return false; }
            // Planes: the game's own plane code runs.
            if (v is Airplane || v is Plane)
                return true;
            // Tanks and cars: give them car/tank input instead.
            if (v is Tank || v is Car)
            {
                // The car input goes straight into the controller's field. The plane input
                // returned is zero.
                ___carInput = __instance.GenerateCarInput();
                __result = Vector4.zero;
                Meter.LandVehicleFixes++;
                Report(v, actor, "is now driven with the car/tank code");
                return false;
            }
            // Any other vehicle: leave it alone rather than pick our own way.
            __result = Vector4.zero;
            Report(v, actor, "is a vehicle type the bots have no driving code for, so it is left standing");
            return false;
        }

        // An error inside the plane code is caught and reported.
        [HarmonyFinalizer]
        static Exception Finalizer(Exception __exception, AiActorController __instance, ref Vector4 __result)
        {
            // The finalizer runs after every call. Returning null swallows a caught error.
            if (__exception == null) return null;
            __result = Vector4.zero;
            Meter.PlaneErrors++;
            Actor actor = __instance != null ? __instance.actor : null;
            Vehicle v = actor != null && actor.seat != null ? actor.seat.vehicle : null;
            Report(v, actor, "threw an error in the plane code (caught): " + __exception.GetType().Name + ": " + __exception.Message);
            return null;
        }

        private static void Report(Vehicle vehicle, Actor actor, string what)
        {
            int id = vehicle != null ? vehicle.GetInstanceID() : 0;
            // Add is false for an ID already reported, so each vehicle warns once a run.
            if (!reported.Add(id)) return;
            string name = vehicle != null ? (string.IsNullOrEmpty(vehicle.name) ? vehicle.gameObject.name : vehicle.name) : "(no vehicle)";
            string type = vehicle != null ? vehicle.GetType().Name : "-";
            string bot = actor != null ? actor.name : "?";
            Plugin.Log.LogWarning("[Vehicles] '" + name + "' (" + type + ") driven by " + bot + " " + what + ".");
        }
    }

    // ---- Bots that were never put in a squad ----
    // The targeting check uses the bot's squad without checking it, so a bot without one gets a
    // stand-in squad for the length of the call; it is taken away again afterwards.
    [HarmonyPatch(typeof(AiActorController), "GetWeaponEffectivenessAgainstTarget")]
    static class SquadlessFix
    {
        static Squad standIn;
        static HashSet<int> reported = new HashSet<int>();

        [HarmonyPrefix]
        static void Prefix(AiActorController __instance)
        {
            if (!Plugin.FixSquadless.Value || __instance == null || __instance.squad != null) return;
            // Made without running Squad's constructor. The same one object is lent to every
            // squadless bot.
            if (standIn == null) standIn = (Squad)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(Squad));
            __instance.squad = standIn;
            Meter.SquadlessChecks++;
            Actor actor = __instance.actor;
            int id = actor != null ? actor.GetInstanceID() : 0;
            if (reported.Add(id))
                Plugin.Log.LogWarning("[Bots] " + (actor != null ? "'" + actor.name + "'" : "A bot") +
                    " is not in a squad (made or spawned by a script). The game's targeting would break on it, and then stop for every bot on the map; the plugin handles it.");
        }

        [HarmonyFinalizer]
        static Exception Finalizer(Exception __exception, AiActorController __instance)
        {
            if (standIn != null && __instance != null && __instance.squad == standIn)
                __instance.squad = null;
            return __exception;   // not swallowed: anything else wrong still shows up
        }
    }

    // ---- One bad soldier used to stop the whole sight check ----
    // An error in the sight check skips the pair it happened on; after three errors in a row the
    // check starts over from the beginning. The warning is written at most once a minute.
    [HarmonyPatch(typeof(ActorManager), "UpdateActorInteractions")]
    static class SightLoopGuard
    {
        static int errors;
        static int inARow;
        static float nextLog;

        [HarmonyFinalizer]
        static Exception Finalizer(Exception __exception, ref int ___interactionIteratorTeam0, ref int ___interactionIteratorTeam1)
        {
            // A clean pass ends the run of errors in a row.
            if (__exception == null) { inARow = 0; return null; }
            // Guard off: the error goes on to the game unchanged.
            if (!Plugin.GuardSightLoop.Value) return __exception;
            Meter.SightErrors++;
            errors++;
            inARow++;
            // Three errors in a row: both iterators go back to 0 and the check starts over.
            if (inARow >= 3) { ___interactionIteratorTeam0 = 0; ___interactionIteratorTeam1 = 0; inARow = 0; }
            else
            {
                // Moving the second team's iterator on one skips the pair that threw.
                ___interactionIteratorTeam1++;
            }
            if (Time.unscaledTime >= nextLog)
            {
                nextLog = Time.unscaledTime + 60f;
                Plugin.Log.LogWarning("[Bots] Caught an error in the game's sight check (" + errors +
                    " since the last message) and skipped that pair of soldiers, so the check goes on for everyone else: " +
                    __exception.GetType().Name + ": " + __exception.Message +
                    "\n" + __exception.StackTrace);
                // The count in the message covers everything since the last message.
                errors = 0;
            }
            return null;
        }
    }

    // ---- Who can see whom ----
    // The game re-checks every potential pair of soldiers in small slices, at a pace of one round
    // every 42 frames and at most 200 checks a frame. The plugin sets the checks per frame from a
    // timer instead, never fewer than the game's own pace needs and capped by the config.
    [HarmonyPatch(typeof(ActorManager), "UpdateActorInteractions")]
    static class SightTimer
    {
        [HarmonyPrefix]
        static void Prefix(ref int ___interactionUpdatesPerFrame, int[] ___nextActorIndexTeam)
        {
            Meter.SightStart = Stopwatch.GetTimestamp();
            // Without both team counts the sizes are left alone, but the timing still runs.
            if (___nextActorIndexTeam == null || ___nextActorIndexTeam.Length < 2) return;
            // Every soldier of one team against every soldier of the other.
            int pairs = ___nextActorIndexTeam[0] * ___nextActorIndexTeam[1];
            // The game's own pace. 6300 pairs / 42 = 150 a frame; 12600 / 42 = 300, capped to 200.
            int gameNeeds = Mathf.Min(Mathf.CeilToInt(pairs / 42f), 200);
            int perFrame = ___interactionUpdatesPerFrame;
            if (Plugin.TimedEyesight.Value && pairs > 0)
            {
                // Clamped so a long hitch or a near-zero frame does not give an extreme count.
                float dt = Mathf.Clamp(Time.unscaledDeltaTime, 0.001f, 0.25f);
                // seconds to get through all pairs = pairs * dt / perFrame  ->  choose perFrame
                int wantedForTimer = Mathf.CeilToInt(pairs * dt / Mathf.Max(0.1f, Plugin.EyesightRound.Value));
                // The upper bound is never below the game's pace, so a low MaxChecksPerFrame
                // cannot slow the check below the game's own rate.
                int chosen = Mathf.Clamp(Mathf.Max(wantedForTimer, gameNeeds), 1, Mathf.Max(gameNeeds, Plugin.EyesightMaxPerFrame.Value));
                // The timer never goes below the game's own count of checks per round: everyone is
                // still looked at at least as often as the game does.
                perFrame = ___interactionUpdatesPerFrame = chosen;
            }
            // Set even with the timer off. PerFrame is then the game's own value.
            Meter.Pairs = pairs;
            Meter.PerFrame = perFrame;
        }
        [HarmonyPostfix]
        static void Postfix() { Meter.Sight += Stopwatch.GetTimestamp() - Meter.SightStart; }
    }

    // ============================================================
    //  The meter: the same methods the game and the mutators spend their time in.
    // ============================================================
    [HarmonyPatch(typeof(AiActorController), "Update")]
    static class TimeBotUpdate
    {
        /// <summary>
        /// The start is one shared field, read back by the postfix.
        /// </summary>
        [HarmonyPrefix] static void Prefix() { Meter.BotStart = Stopwatch.GetTimestamp(); }
        [HarmonyPostfix] static void Postfix() { Meter.Bots += Stopwatch.GetTimestamp() - Meter.BotStart; }
    }

    [HarmonyPatch(typeof(ActorManager), "UpdateAI")]
    static class TimeBotDecisions
    {
        [HarmonyPrefix] static void Prefix() { Meter.DecisionStart = Stopwatch.GetTimestamp(); }
        [HarmonyPostfix] static void Postfix() { Meter.Decisions += Stopwatch.GetTimestamp() - Meter.DecisionStart; }
    }

    [HarmonyPatch(typeof(Actor), "Update")]
    static class TimeSoldierUpdate
    {
        [HarmonyPrefix] static void Prefix() { Meter.SoldierStart = Stopwatch.GetTimestamp(); }
        [HarmonyPostfix] static void Postfix() { Meter.Soldiers += Stopwatch.GetTimestamp() - Meter.SoldierStart; }
    }

    [HarmonyPatch(typeof(Actor), "LateUpdate")]
    static class TimeSoldierLateUpdate
    {
        [HarmonyPrefix] static void Prefix() { Meter.SoldierLateStart = Stopwatch.GetTimestamp(); }
        [HarmonyPostfix] static void Postfix() { Meter.Soldiers += Stopwatch.GetTimestamp() - Meter.SoldierLateStart; }
    }

    [HarmonyPatch(typeof(ScriptedBehaviour), "Update")]
    static class TimeScriptUpdate
    {
        /// <summary>
        /// __state carries each call's own start time from prefix to postfix.
        /// </summary>
        [HarmonyPrefix] static void Prefix(out long __state) { __state = Stopwatch.GetTimestamp(); }
        [HarmonyPostfix] static void Postfix(ScriptedBehaviour __instance, long __state)
        { Meter.AddScript(__instance, Stopwatch.GetTimestamp() - __state); }
    }

    [HarmonyPatch(typeof(ScriptedBehaviour), "LateUpdate")]
    static class TimeScriptLateUpdate
    {
        [HarmonyPrefix] static void Prefix(out long __state) { __state = Stopwatch.GetTimestamp(); }
        [HarmonyPostfix] static void Postfix(ScriptedBehaviour __instance, long __state)
        { Meter.AddScript(__instance, Stopwatch.GetTimestamp() - __state); }
    }

    [HarmonyPatch(typeof(ScriptedBehaviour), "FixedUpdate")]
    static class TimeScriptFixedUpdate
    {
        [HarmonyPrefix] static void Prefix(out long __state) { __state = Stopwatch.GetTimestamp(); }
        [HarmonyPostfix] static void Postfix(ScriptedBehaviour __instance, long __state)
        { Meter.AddScript(__instance, Stopwatch.GetTimestamp() - __state); }
    }
}
