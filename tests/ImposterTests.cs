/*
 * Drives imposter rounds through host commands and checks the printed output. The first player is
 * told the role, a secret mission arrives after a delay, the test carries out whichever mission
 * was drawn, and extraction reveals the imposter. Other tests cover the forbidden-word matcher,
 * mission length growing with completed levels up to a cap, no kill mission in a one-player room,
 * and a stall mission that fails on early extraction with exactly one explosion.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace TaxmansOrders.Tests
{
    public class ImposterTests
    {
        /// <summary>
        /// Pulls the mission name out of the announcement; when no mission line appeared it yields
        /// an empty string, which the switch below sends to its default branch.
        /// </summary>
        private static string Mission(string seen) => Regex.Match(seen, @"Imposter-uppdrag: (\w+)\.").Groups[1].Value;

        [Fact]
        public void Imposter_gets_the_role_completes_the_mission_and_is_revealed()
        {
            Play.Fresh(2);
            Plugin.TestForceQuest.Value = Plugin.QuestType.Imposter;
            string seen = Play.Lines("level", "wait 1");
            Assert.Contains("Du är impostern.", seen);
            Assert.Contains("[Screen] IMPOSTER | Mission received in 00:15 | Never say the word.", seen);
            seen = Play.Lines("wait 15");
            string mission = Mission(seen);
            Assert.Contains("[Screen] IMPOSTER MISSION  01:00 | ", seen);
            // Each branch does what its mission asks: kill another player, break a grabbed object
            // with a large impact, summon monsters and wait, or, for any other mission, outlast
            // the 60-second timer.
            string done = mission switch
            {
                "Kill" => Play.Lines("kill Bosse"),
                "Destroy" => Play.Lines("grab 1", "break 5000"),
                "Monsters" => Play.Lines("monsters", "wait 11"),
                _ => Play.Lines("wait 61"),
            };
            Assert.Contains("Imposter-uppdrag klart: " + mission + " (1 totalt).", done);
            Assert.Contains("[Screen] IMPOSTER | Mission complete. You're safe. Act natural.", done);
            Assert.Contains("[Truck] IMPOSTER REVEALED | It was Alva all along. Completed the secret mission and nobody noticed.",
                Play.Lines("extract", "wait 8"));
        }

        [Fact]
        public void Forbidden_word_hits_and_misses()
        {
            // The hits include spaced letters, a zero for the o, stretched endings and a synonym.
            // The misses only share fragments with the word or are empty, so the matcher must not
            // fire on substrings.
            foreach (string hit in new[] { "imposter", "i m p 0 s t e r", "impostore", "traitor", "you are the IMPOSTEUURRR..?", "impo ster" })
                Assert.True(ForbiddenWord.Matches(hit), hit);
            foreach (string miss in new[] { "important", "post", "", "impossible", "postman", "I'm posting the map" })
                Assert.False(ForbiddenWord.Matches(miss), miss);
        }

        [Fact]
        public void Mission_options_and_timings_follow_the_level()
        {
            Play.Fresh(1);
            Play.Only(Plugin.QuestType.Imposter);
            Plugin.ImposterFirstMissionSeconds.Value = 2f;
            Plugin.ImposterMissionSeconds.Value = 100f;
            Plugin.ImposterMissionSecondsPerLevel.Value = 20f;
            Plugin.ImposterMissionSecondsMax.Value = 130f;
            // Each pass plays one more level, so the expected length grows with levelsCompleted.
            // For example, 1 level gives min(100 + 20, 130) = 120 s, printed as 02:00, and 2
            // levels gives 140, capped to 130, printed as 02:10.
            for (int i = 0; i < 4; i++)
            {
                // Clearing the history lets the imposter be picked level after level despite the
                // no-repeat rule.
                QuestSelection.Recent.Clear();
                string seen = Play.Lines("level", "wait 2.5");
                Assert.Contains("Mission received in 00:02", seen);
                Assert.NotEqual("Kill", Mission(seen));
                int seconds = (int)UnityEngine.Mathf.Min(100f + 20f * RunManager.instance.levelsCompleted, 130f);
                Assert.Contains("IMPOSTER MISSION  " + (seconds / 60).ToString("00") + ":" + (seconds % 60).ToString("00"), seen);
            }

            QuestSelection.Recent.Clear();
            // Extracting before the 2-second first mission arrives ends the missions, so none is
            // ever announced.
            string early = Play.Lines("level", "extract", "wait 3");
            Assert.Contains("No more missions. Act natural.", early);
            Assert.DoesNotContain("Imposter-uppdrag:", early);
        }

        [Fact]
        public void Stall_fails_on_an_early_extraction_and_the_imposter_explodes_once()
        {
            Play.Fresh(1);
            Play.Only(Plugin.QuestType.Imposter);
            Plugin.ImposterFirstMissionSeconds.Value = 1f;
            string mission = "";
            // The mission is random, so up to 40 levels are replayed until the stall mission comes
            // up.
            for (int i = 0; i < 40 && mission != "Stall"; i++)
            {
                QuestSelection.Recent.Clear();
                mission = Mission(Play.Lines("level", "wait 1.5"));
            }
            Assert.Equal("Stall", mission);
            // Saying the word after an early stall extraction gives two reasons to explode, and
            // the count below requires that only one explosion happens.
            string seen = Play.Lines("extract", "chat imposter", "wait 2");
            Assert.Contains("Impostern exploderar: they finished too early.", seen);
            Assert.Equal(1, Play.Count(seen, "Impostern exploderar"));
            Assert.Contains("[Player] Alva died.", seen);
        }
    }
}
