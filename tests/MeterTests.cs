/*
 * Checks the performance meter: F8 toggles it on screen, it is logged once the plugin's nextLog
 * time passes, and Window.Report turns raw counts into per-frame figures.
 */
using System.Diagnostics;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace PayloadSpeedPack.Tests
{
    public class MeterTests
    {
        [Fact]
        public void F8ShowsTheMeter_AndItIsLoggedEveryLogEverySeconds()
        {
            Game.NewMatch();
            Program.Soldier("M0", 0, Vector3.zero);
            Program.Soldier("M1", 1, new Vector3(0, 0, 10));
            Assert.False(Plugin.MeterShown.Value);
            Program.Frame(KeyCode.F8);
            Assert.True(Plugin.MeterShown.Value);
            Program.Run(0.6f);
            Assert.Contains("Payload Speed Pack (F8 hides)\n30 fps (33.3 ms a frame)\nBots moving and aiming", Assert.Single(GUI.drawn));
            Assert.Contains("(all 1 pairs every 0.03 s)", GUI.drawn[0]);

            Plugin plugin = Object.FindObjectsOfType<Plugin>()[0];
            float nextLog = Traverse.Create(plugin).Field("nextLog").GetValue<float>();
            // Frames up to just before nextLog log nothing; 0.2 s more crosses it, and the log
            // joins the lines with a colon.
            string log = Game.Capture(() => { while (Time.unscaledTime < nextLog - 0.1f) Program.Frame(); });
            Assert.DoesNotContain("fps (", log);
            log = Game.Capture(() => Program.Run(0.2f));
            Assert.Contains("30 fps (33.3 ms a frame): Bots moving and aiming", log);

            Program.Frame(KeyCode.F8);
            Program.Frame();
            Assert.False(Plugin.MeterShown.Value);
            Assert.Empty(GUI.drawn);
        }

        [Fact]
        public void Report_FromKnownCounts()
        {
            long ms = Stopwatch.Frequency / 1000;
            // 10 frames in 0.5 s give 20 fps and 50.0 ms a frame; 20 ms of bots over 10 frames is
            // 2.00 ms; 100 pairs at 10 a frame take 10 frames, 0.50 s.
            var w = new Window { Frames = 10, Seconds = 0.5, Bots = 20 * ms, Scripts = 30 * ms, Pairs = 100, PerFrame = 10 };
            for (int i = 0; i < 8; i++) w.PerScript["script " + i] = (i + 1) * ms;
            string r = w.Report(false);
            Assert.StartsWith("20 fps (50.0 ms a frame)\nBots moving and aiming    2.00 ms\n", r);
            Assert.Contains("Bot eyesight              0.00 ms (all 100 pairs every 0.50 s)", r);
            // 50 less 2 for bots and 3 for scripts leaves 45.
            Assert.Contains("Everything else          45.00 ms", r);
            // The six largest script times appear; script 1, at 2 ms, does not.
            for (int i = 2; i < 8; i++) Assert.Contains("script " + i, r);
            Assert.DoesNotContain("script 1", r);
            Assert.DoesNotContain("fixes", r);

            w.Scripts = 1000 * ms;
            w.LandVehicleFixes = 20;
            w.SightErrors = 3;
            r = w.Report(true);
            // Scripts at 100 ms a frame exceed the 50 ms frame, and this line stops at zero.
            Assert.Contains("Everything else           0.00 ms", r);
            // 20 fixes over 10 frames read as 2; the 3 sight errors show as counted.
            Assert.Contains("Vehicle fixes: 2 old-style vehicles driven by bots, 0 plane errors caught", r);
            Assert.EndsWith("Bot fixes: 0 targeting checks by bots without a squad, 3 sight check errors skipped", r);
            // A window with no frames reports nothing.
            Assert.Equal("", new Window().Report(false));
        }
    }
}
