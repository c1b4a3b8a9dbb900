using System;
using System.Collections.Generic;
using Lua;
using UnityEngine;

namespace PayloadSpeedPack
{
    // Runs the Bots Take Cover mutator's work in the plugin: noticing when the mutator has handed
    // its settings to its script, and from then on doing its work there.
    internal static class CoverHost
    {
        // The script that carries the mutator's settings, and the brain doing the work.
        private static ScriptedBehaviour owner;
        private static CoverBrain brain;
        private static string lastName;
        private static float nextScan;
        private static readonly List<ScriptedBehaviour> scripts = new List<ScriptedBehaviour>();

        public static bool Running { get { return brain != null; } }

        // Called by CoverScriptWatch; hands the ScriptedBehaviour to the watch list.
        public static void Register(ScriptedBehaviour sb)
        {
            // Registration runs from every script's Awake, so most calls end at the name check
            // below.
            if (sb == null) return;
            string name = null;
            // Reading the source's name is guarded. When it fails or is empty, the behaviour name
            // is used instead.
            try { name = sb.source != null ? sb.source.name : null; } catch { }
            if (string.IsNullOrEmpty(name)) name = sb.behaviour;
            // Only these two script names are watched. Every other script is ignored.
            if (name != "CoverMutator" && name != "SoloCover") return;
            // Duplicates are skipped so one script is never scanned twice in a pass.
            if (!scripts.Contains(sb)) scripts.Add(sb);
        }

        // Once a second, looks for the settings the mutator hands to its script (its GameObject is
        // renamed to the handoff tag); every frame, lets the brain do its work.
        public static void Update()
        {
            // Unscaled time keeps the scan going at one a second even while game time is slowed or
            // paused.
            if (Time.unscaledTime >= nextScan)
            {
                nextScan = Time.unscaledTime + 1f;
                try { Scan(); } catch (Exception e) { Plugin.Log.LogError("[Cover] " + e); }
            }
            if (brain != null)
            {
                long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
                try { brain.Tick(Time.time); } catch (Exception e) { Plugin.Log.LogError("[Cover] " + e); }
                Meter.AddNamed("Bots Take Cover (plugin)", System.Diagnostics.Stopwatch.GetTimestamp() - t0);
            }
        }

        private static void Scan()
        {
            // The script is gone or disabled, or the plugin's toggle is off: stop at once.
            if (brain != null && (owner == null || !owner.isActiveAndEnabled || !Plugin.CoverInPlugin.Value))
            {
                Stop();
            }
            // Walks backwards so RemoveAt does not skip the entry after a destroyed script.
            for (int i = scripts.Count - 1; i >= 0; i--)
            {
                ScriptedBehaviour sb = scripts[i];
                if (sb == null) { scripts.RemoveAt(i); continue; }
                if (!Plugin.CoverInPlugin.Value || !sb.isActiveAndEnabled) continue;
                string name = sb.gameObject.name;
                if (!HandoffTag.IsTag(name)) continue;
                if (brain != null && owner == sb && name == lastName) continue;  // already applied
                HandoffTag tag = HandoffTag.Parse(name);
                if (tag == null) continue;
                // A different script took the handoff. The old brain is shut down first so only
                // one brain ever runs.
                if (brain == null || owner != sb)
                {
                    if (brain != null) Stop();
                    owner = sb;
                    brain = new CoverBrain(tag);
                }
                else
                {
                    brain.Apply(tag);
                }
                // Renaming the offer to the taken tag lets the script see the handoff was picked
                // up. lastName keeps the renamed form, so the next scan finds it already applied.
                if (name.StartsWith(HandoffTag.OFFER, StringComparison.Ordinal))
                {
                    name = HandoffTag.TAKEN + name.Substring(HandoffTag.OFFER.Length);
                    sb.gameObject.name = name;
                }
                lastName = name;
            }
        }

        private static void Stop()
        {
            try { if (brain != null) brain.Shutdown(); }
            catch (Exception e) { Plugin.Log.LogError("[Cover] stopping: " + e); }
            // Cleared together, so the next scan treats any tag as new.
            brain = null; owner = null; lastName = null;
        }

        // Called by the death patch.
        public static void OnActorDied(Actor actor, bool silent)
        {
            if (brain == null) return;
            // Errors from the brain are swallowed so they never reach the game's death code.
            try { brain.OnActorDied(actor, silent); } catch { }
        }
    }

    // Finds the script instance carrying the cover mutator's settings.
    [HarmonyLib.HarmonyPatch(typeof(Lua.ScriptedBehaviour), "Awake")]
    internal static class CoverScriptWatch
    {
        [HarmonyLib.HarmonyPostfix]
        private static void Postfix(ScriptedBehaviour __instance)
        {
            try { CoverHost.Register(__instance); } catch { }
        }
    }

    // Tells the cover brain about every actor that goes from alive to dead.
    [HarmonyLib.HarmonyPatch(typeof(Actor), "Die")]
    internal static class CoverDeathWatch
    {
        [HarmonyLib.HarmonyPrefix]
        private static void Prefix(Actor __instance, out bool __state)
        {
            // Only a live-to-dead change counts. Die on an actor that is already dead is not
            // reported.
            __state = __instance != null && !__instance.dead;
        }
        [HarmonyLib.HarmonyPostfix]
        private static void Postfix(Actor __instance, bool __state, bool isSilentKill)
        {
            if (__state && __instance != null && __instance.dead && CoverHost.Running)
                CoverHost.OnActorDied(__instance, isSilentKill);
        }
    }
}
