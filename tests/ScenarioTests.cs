/*
 * Checks scenario selection. A forced scenario reaches the truck screen, and Roll follows the
 * forced setting, the chance, each scenario's enabled flag and player minimum. Over 12 levels with
 * chance 1, no scenario may come back within the next two levels.
 */
using System.Collections.Generic;
using Xunit;

namespace TaxmansOrders.Tests
{
    public class ScenarioTests
    {
        [Fact]
        public void Forced_scenario_order_reaches_the_truck_screen()
        {
            Play.Fresh(1);
            Plugin.TestForceQuest.Value = Plugin.QuestType.Glass;
            string seen = Play.Lines("level", "wait 4");
            Assert.Contains("[Truck] TAXMAN'S ORDERS | Everything here is made of GLASS today.", seen);
        }

        /// <summary>
        /// Roll leaves its pick in Pending, which is read after each call. Only the room size
        /// changes between calls, and no level is played.
        /// </summary>
        private static List<Plugin.QuestType> Rolls(int players, int times)
        {
            Host.Players(players);
            List<Plugin.QuestType> rolled = new List<Plugin.QuestType>();
            for (int i = 0; i < times; i++)
            {
                QuestSelection.Roll();
                rolled.Add(QuestSelection.Pending);
            }
            return rolled;
        }

        [Fact]
        public void Roll_forced_chance_players_and_enabled()
        {
            Play.Fresh(1);
            Plugin.TestForceQuest.Value = Plugin.QuestType.Imposter;
            // The imposter is marked as started, which puts it in the recent history, yet forcing
            // must still pick it every time.
            QuestSelection.Started(Plugin.QuestType.Imposter);
            Assert.All(Rolls(1, 5), q => Assert.Equal(Plugin.QuestType.Imposter, q));

            Play.Fresh(1);
            Plugin.QuestChance.Value = 0f;
            Assert.All(Rolls(8, 50), q => Assert.Equal(Plugin.QuestType.None, q));

            Plugin.QuestChance.Value = 1f;
            Plugin.GlassEnabled.Value = false;
            // With chance 1, one player always gets some scenario, and eight players never get
            // glass once it is disabled.
            Assert.DoesNotContain(Plugin.QuestType.None, Rolls(1, 50));
            Assert.DoesNotContain(Plugin.QuestType.Glass, Rolls(8, 50));

            Plugin.RubberEnabled.Value = Plugin.ChaosEnabled.Value = false;
            // With only gold nugget and imposter left, two players qualify for neither, three for
            // the nugget only, and four also for the imposter.
            Assert.All(Rolls(2, 20), q => Assert.Equal(Plugin.QuestType.None, q));
            Assert.All(Rolls(3, 20), q => Assert.Equal(Plugin.QuestType.GoldNugget, q));
            Assert.Contains(Plugin.QuestType.Imposter, Rolls(4, 50));
        }

        [Fact]
        public void No_scenario_comes_back_within_three_levels_that_had_one()
        {
            Play.Fresh(4);
            Plugin.QuestChance.Value = 1f;
            List<string> started = new List<string>();
            for (int level = 0; level < 12; level++)
            {
                // Each level must start exactly one scenario, recognised by a marker in its
                // announcement.
                string seen = Play.Lines("level", "wait 0.2");
                foreach (string mark in new[] { "guldklump", "imposter är", "Nivåvillkor: Glass", "Nivåvillkor: Rubber", "TOTAL CHAOS:" })
                    if (seen.Contains(mark)) started.Add(mark);
                Assert.Equal(level + 1, started.Count);
            }
            // Neighbours and picks one level apart must differ, so a scenario returns on the third
            // level after at the earliest.
            for (int i = 1; i < started.Count; i++)
                Assert.NotEqual(started[i], started[i - 1]);
            for (int i = 2; i < started.Count; i++)
                Assert.NotEqual(started[i], started[i - 2]);
        }
    }
}
