/*
 * Adds a global Lua table named SpeedPack to the game's MoonSharp script, reading the engine's
 * private script field by reflection. Update throttles Ensure to once per unscaled second, and
 * Ensure skips a script it has already handled, so a replaced script gets the table again. After
 * three caught exceptions it stops trying.
 */
using System;
using System.Reflection;
using HarmonyLib;
using MoonSharp.Interpreter;
using UnityEngine;

namespace PayloadSpeedPack 
{

internal static class LuaBridge
{
    public const int VERSION = 1;

    static Script registeredIn;
    static float nextCheck;
    static int failures;
    static readonly FieldInfo scriptField = AccessTools.Field(typeof(Lua.ScriptEngine), "script");

    public static void Update()
    {
        // Unscaled time keeps the checks running while the game's time scale is zero.
        if (Time.unscaledTime < nextCheck) return;
        nextCheck = Time.unscaledTime + 1f;
        Ensure();
    }

    public static void Ensure()
    {
        if (failures >= 3) return;  // gave up; see the log
        try
        {
            if (Lua.RavenscriptManager.instance == null) return;
            var engine = Lua.RavenscriptManager.engine;
            if (engine == null || scriptField == null) return;
            var script = scriptField.GetValue(engine) as Script;
            if (script == null || ReferenceEquals(script, registeredIn)) return;  // already done

            var t = new Table(script);
            t.Set("version", DynValue.NewNumber(VERSION));
            // Version is always set; the three tank callbacks appear only when this setting is on.
            if (Plugin.TankChecksInPlugin.Value)
            {
                t.Set("TankSpot",   DynValue.NewCallback(TankChecks.TankSpot,   "TankSpot"));
                t.Set("TankBox",    DynValue.NewCallback(TankChecks.TankBox,    "TankBox"));
                t.Set("TankBodies", DynValue.NewCallback(TankChecks.TankBodies, "TankBodies"));
            }
            script.Globals.Set("SpeedPack", DynValue.NewTable(t));
            // Recorded only after the global is set, so a throw before this leaves the script
            // unhandled for the next retry.
            registeredIn = script;
            Plugin.Log.LogInfo("[Lua] Added the SpeedPack table to the game's Lua (escort tank checks in C#: "
                + (Plugin.TankChecksInPlugin.Value ? "on" : "off") + ").");
        }
        catch (Exception e)
        {
            failures++;
            Plugin.Log.LogError("[Lua] Could not add the SpeedPack table to the game's Lua: " + e);
        }
    }
}

}
