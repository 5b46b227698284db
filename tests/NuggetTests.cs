/*
 * Checks the gold nugget scenario from roll to payout. The reward comes from the haul goal,
 * rounded to whole thousands, clamped, and left out of haulGoalMax. The nugget spawns at the path
 * point farthest from the origin and only moves with enough hands and no cart. Extraction refuses
 * it, and it pays into the run currency in thousands, less any damage.
 */
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace TaxmansOrders.Tests
{
    public class NuggetTests
    {
        /// <summary>
        /// Reads the dollar reward from the announcement. int.Parse throws when the line is
        /// missing, which fails the test.
        /// </summary>
        private static int Reward(string seen) => int.Parse(Regex.Match(seen, @"guldklump värd \$(\d+)").Groups[1].Value);

        [Fact]
        public void Gold_nugget_spawns_far_away_is_carried_to_the_truck_and_pays_out()
        {
            Play.Fresh(1);
            Plugin.TestForceQuest.Value = Plugin.QuestType.GoldNugget;
            int currency = SemiFunc.StatGetRunCurrency();
            string seen = Play.Lines("level", "wait 3");
            int goal = RoundDirector.instance.haulGoal, reward = Reward(seen);
            // The default reward is five times the haul goal, rounded to whole thousands and kept
            // within 25000..150000. For example, a goal of 12345 gives 61.725, rounded to 62, so
            // 62000.
            Assert.Equal(Mathf.Clamp(Mathf.RoundToInt(goal * 5 / 1000f) * 1000, 25000, 150000), reward);
            Assert.Contains("[Truck] TAXMAN'S ORDERS: pure GOLD deep in here, worth $" + reward / 1000 + "K.", seen);
            // The summed original value of all valuables, minus the reward, must equal
            // haulGoalMax.
            Assert.Equal(Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None).Sum(v => (int)v.dollarValueOriginal) - reward,
                RoundDirector.instance.haulGoalMax);
            // The spawn point is the level path point farthest from the world origin, raised 0.6
            // units.
            Vector3 farthest = LevelGenerator.Instance.LevelPathPoints.OrderBy(p => Vector3.Distance(p.transform.position, Vector3.zero)).Last().transform.position;
            Assert.Contains("vid " + (farthest + Vector3.up * 0.6f), seen);

            seen = Play.Lines("grab 1", "truck", "wait 4");
            Assert.Contains("[Item] Gold $" + reward / 1000 + "K - to the TRUCK!", seen);
            Assert.Contains("is in the truck.", seen);
            // Run currency counts thousands, so the reward arrives as reward / 1000.
            Assert.Equal(currency + reward / 1000, SemiFunc.StatGetRunCurrency());
            Assert.Contains("[Effect] A bright flash.", seen);
            Assert.Contains("ORDER COMPLETE | The gold made it! +$" + reward / 1000 + "K for the shop. Not a scratch.", seen);
        }

        [Fact]
        public void Reward_is_whole_thousands_within_the_limits()
        {
            Play.Fresh(1);
            Plugin.TestForceQuest.Value = Plugin.QuestType.GoldNugget;
            Plugin.NuggetMinReward.Value = 0;
            Plugin.NuggetRewardMultiplier.Value = 0.77f;
            int reward = Reward(Play.Lines("level"));
            Assert.Equal(0, reward % 1000);
            // With multiplier 0.77 and no minimum, rounding to the nearest thousand moves the
            // reward at most 500 from goal * 0.77.
            Assert.InRange(reward, RoundDirector.instance.haulGoal * 0.77f - 500, RoundDirector.instance.haulGoal * 0.77f + 500);

            Plugin.NuggetMinReward.Value = 25000;
            // With the minimum set above the maximum, the expected reward is the minimum, 25000.
            Plugin.NuggetMaxReward.Value = 10000;
            Assert.Equal(25000, Reward(Play.Lines("level")));
            Plugin.NuggetMaxReward.Value = 12000;
            Plugin.NuggetMinReward.Value = 1000;
            Plugin.NuggetRewardMultiplier.Value = 100f;
            // A multiplier of 100 pushes the raw reward far past the 12000 maximum.
            Assert.Equal(12000, Reward(Play.Lines("level")));
        }

        [Fact]
        public void Too_few_hands_or_a_cart_keep_it_heavy()
        {
            Play.Fresh(4);
            Play.Only(Plugin.QuestType.GoldNugget);
            Play.Lines("level");
            // Two of three needed hands, and later three hands with a cart, both leave the nugget
            // unmoved, so the mass line must appear twice.
            string seen = Play.Lines("grab 2", "truck", "grab 3", "cart", "truck");
            Assert.Contains("[Item] Gold $", seen);
            Assert.Contains("too heavy! 2/3 players", seen);
            Assert.Equal(2, Play.Count(seen, "won't move: mass 400"));
            Assert.Contains("is in the truck.", Play.Lines("cart", "truck"));
        }

        [Fact]
        public void Broken_before_the_truck_fails_and_damage_comes_off_the_payout()
        {
            Play.Fresh(1);
            Plugin.TestForceQuest.Value = Plugin.QuestType.GoldNugget;
            int reward = Reward(Play.Lines("level"));
            // Breaking a quarter of the reward must leave 75%. For example, a 40000 reward takes a
            // 10000 break and pays round(40000 * 0.75 / 1000) = 30K.
            string seen = Play.Lines("grab 1", "break " + reward / 4, "truck", "wait 8");
            Assert.Contains("ORDER COMPLETE | The gold made it! +$" + Mathf.RoundToInt(reward * 0.75f / 1000f) + "K for the shop. (75% left", seen);
            Assert.DoesNotContain("ORDER FAILED", seen);

            Play.Lines("level");
            // A break larger than any reward destroys the gold before it reaches the truck.
            seen = Play.Lines("grab 1", "break 999999", "wait 8");
            Assert.Contains("ORDER FAILED | You broke the gold.", seen);
            Assert.DoesNotContain("ORDER COMPLETE", seen);
        }

        [Fact]
        public void Extraction_refuses_the_gold_and_reminds_at_most_every_30_seconds()
        {
            Play.Fresh(1);
            Plugin.TestForceQuest.Value = Plugin.QuestType.GoldNugget;
            Play.Lines("level", "wait 31");
            // Two hauls 5 seconds apart are each refused but bring only one reminder. After
            // another 31 seconds a haul reminds again.
            string seen = Play.Lines("grab 1", "haul", "wait 5", "haul", "wait 5");
            Assert.Equal(2, Play.Count(seen, "is not taken by the extraction."));
            Assert.Equal(1, Play.Count(seen, "The gold doesn't go in the extraction. TRUCK."));
            // Refused gold must never enter the haul list.
            Assert.Empty(RoundDirector.instance.dollarHaulList);
            Assert.Contains("The gold doesn't go in the extraction.", Play.Lines("wait 31", "haul", "wait 5"));
        }
    }
}
