using System;
using System.IO;
using Xunit;

// The plugin's patches and config are process-wide: it is loaded once, and tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PayloadSpeedPack.Tests
{
    internal static class Game
    {
        // Loaded as BepInEx does, by the example; what it logged then.
        public static readonly string LoadLog = Capture(Program.LoadPlugin);

        // A new match, one frame in, once the last match's cover brain has stopped.
        public static void NewMatch()
        {
            // Makes sure the plugin is loaded before any match starts.
            Assert.NotNull(LoadLog);
            Program.NewMatch();
            // The do runs at least one frame, even when no cover brain was running.
            do Program.Frame(); while (CoverHost.Running);
        }

        // What is written to the console (the plugin's log) while the action runs.
        public static string Capture(Action action)
        {
            TextWriter old = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try { action(); }
            finally { Console.SetOut(old); }
            return log.ToString();
        }

        public static int Count(string text, string part)
        {
            int n = 0;
            // The search goes on from i + 1, so overlapping matches each count.
            for (int i = text.IndexOf(part, StringComparison.Ordinal); i >= 0; i = text.IndexOf(part, i + 1, StringComparison.Ordinal)) n++;
            return n;
        }
    }
}
