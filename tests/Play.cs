/*
 * Test harness around the host. The static constructor makes a fresh working directory with a
 * config that pins one setting, starts the host once, and snapshots every plugin setting. Fresh
 * restores that snapshot, clears the scenario history and sets the room size. Only narrows the
 * roll to one scenario. Lines captures the console output of host commands as the text the tests
 * search.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using TaxmansOrders;
using Xunit;

// The game's state is static: one test at a time, the plugin loaded once per run.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TaxmansOrders.Tests
{
    // Plays the host's commands and returns what a player would have seen.
    internal static class Play
    {
        internal static readonly string Config;
        private static readonly ConfigEntryBase[] entries;
        private static readonly object[] loaded;

        static Play()
        {
            // A new temp directory for each run means no config from an earlier run is ever read.
            string dir = Path.Combine(Path.GetTempPath(), "taxmansorders-" + Guid.NewGuid().ToString("N"));
            Config = Path.Combine(dir, "BepInEx", "config", "obridor.taxmansorders.cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(Config));
            // Only MaxReward is written beforehand, and LoadTests checks that it is read back and
            // that the other settings get written.
            File.WriteAllText(Config, "[Gold Nugget]\nMaxReward = 150000\n");
            // Relative paths now resolve inside the temp directory that holds the BepInEx config
            // folder.
            Directory.SetCurrentDirectory(dir);
            // Output from starting the host is captured and thrown away.
            Lines(() => Host.Start(1));
            // The settings are taken from Plugin's static non-public fields, and OfType drops
            // every field that is not a config entry.
            entries = typeof(Plugin).GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
                .Select(f => f.GetValue(null)).OfType<ConfigEntryBase>().ToArray();
            // Snapshot taken after Start, so it includes MaxReward as read from the file.
            loaded = entries.Select(e => e.BoxedValue).ToArray();
        }

        // The settings as loaded, no scenario history, and a room of that many players.
        internal static void Fresh(int players)
        {
            // Restores by index, which relies on entries and loaded keeping the same order.
            for (int i = 0; i < entries.Length; i++) entries[i].BoxedValue = loaded[i];
            QuestSelection.Recent.Clear();
            Host.Players(players);
        }

        // Chance 1 with only that scenario allowed.
        internal static void Only(Plugin.QuestType type)
        {
            Plugin.QuestChance.Value = 1f;
            // A minimum of 99 players keeps each player-gated scenario out of the roll in every
            // room the tests build.
            Plugin.NuggetMinPlayers.Value = type == Plugin.QuestType.GoldNugget ? 1 : 99;
            Plugin.ImposterMinPlayers.Value = type == Plugin.QuestType.Imposter ? 1 : 99;
            Plugin.GlassEnabled.Value = type == Plugin.QuestType.Glass;
            Plugin.RubberEnabled.Value = type == Plugin.QuestType.Rubber;
            Plugin.ChaosEnabled.Value = type == Plugin.QuestType.Chaos;
        }

        internal static string Lines(params string[] lines) => Lines(() => { foreach (string line in lines) Host.Run(line); });

        internal static string Lines(Action play)
        {
            TextWriter console = Console.Out;
            StringWriter seen = new StringWriter();
            Console.SetOut(seen);
            // The finally block restores the console even when a command throws, so later output
            // is not swallowed.
            try { play(); }
            finally { Console.SetOut(console); }
            return seen.ToString();
        }

        /// <summary>
        /// Counts non-overlapping occurrences as the number of split pieces minus one. An empty
        /// text gives 0.
        /// </summary>
        internal static int Count(string text, string part) => text.Split(part).Length - 1;

    }
}
