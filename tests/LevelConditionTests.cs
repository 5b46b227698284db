/*
 * Checks the three level conditions through the host's output and the scene's objects. Glass sets
 * fragility and durability on valuables only. Rubber gives every solid collider a bouncy material
 * and turns falls into rebounds with no breakage or damage. Chaos scales monster numbers by player
 * count, hands out three weapons, stops batteries draining and stops monsters dropping valuables.
 * A last test shows that draining and drops happen normally when no scenario is rolled.
 */
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace TaxmansOrders.Tests
{
    public class LevelConditionTests
    {
        /// <summary>
        /// Every impact detector in the scene, valuable or not, in no particular order.
        /// </summary>
        private static PhysGrabObjectImpactDetector[] Detectors() => Object.FindObjectsByType<PhysGrabObjectImpactDetector>(FindObjectsSortMode.None);

        [Fact]
        public void Glass_makes_every_valuable_fragile_and_leaves_other_objects_alone()
        {
            Play.Fresh(1);
            Plugin.TestForceQuest.Value = Plugin.QuestType.Glass;
            Assert.Contains("[Truck] TAXMAN'S ORDERS | Everything here is made of GLASS today.", Play.Lines("level", "wait 3"));
            Assert.Contains("dropped a valuable", Play.Lines("despawn", "wait 2.5"));
            // Comparing the pair lets one assertion fail if either value differs. Non-valuables
            // must keep 50/50.
            Assert.All(Detectors().Where(d => d.isValuable), d => Assert.Equal((100f, 15f), (d.fragility, d.durability)));
            Assert.All(Detectors().Where(d => !d.isValuable), d => Assert.Equal((50f, 50f), (d.fragility, d.durability)));
        }

        [Fact]
        public void Rubber_bounces_objects_and_players_and_nothing_breaks()
        {
            Play.Fresh(1);
            Plugin.TestForceQuest.Value = Plugin.QuestType.Rubber;
            Assert.Contains("Everything is RUBBER today.", Play.Lines("level", "wait 3"));
            // Triggers must end up with zero bounciness or no material, and every other collider
            // must have 0.95.
            Assert.All(Object.FindObjectsByType<Collider>(FindObjectsSortMode.None),
                c => Assert.Equal(c.isTrigger ? 0f : 0.95f, c.sharedMaterial == null ? 0f : c.sharedMaterial.bounciness));
            // The three falls trace the rebound. At 12 m/s the vertical speed becomes 10.2 (0.85
            // of 12), at 3 m/s it becomes 0, and at 50 m/s it stops at 30.
            string seen = Play.Lines("grab 1", "break 500", "tumble", "fall 12", "fall 3", "fall 50");
            Assert.DoesNotContain("breaks:", seen);
            Assert.Contains("lands at 12 m/s; vertical speed now 10.2 m/s.", seen);
            Assert.Contains("lands at 3 m/s; vertical speed now 0 m/s.", seen);
            Assert.Contains("lands at 50 m/s; vertical speed now 30 m/s.", seen);
            Assert.DoesNotContain("damage", seen);
        }

        [Fact]
        public void Chaos_brings_more_monsters_weapons_and_endless_ammo()
        {
            Play.Fresh(1);
            Plugin.TestForceQuest.Value = Plugin.QuestType.Chaos;
            string seen = Play.Lines("level", "wait 3");
            // The two counts are the base and the added monsters. The added count must be twice
            // the base, giving x3 in total for one player, and the multiplier shown rises to x5
            // for four players.
            Match chaos = Regex.Match(seen, @"TOTAL CHAOS: (\d+) \+ (\d+) monster \(x3 för 1 spelare, bland 7 typer\)");
            Assert.True(chaos.Success, seen);
            Assert.Equal(int.Parse(chaos.Groups[1].Value) * 2, int.Parse(chaos.Groups[2].Value));
            string weapons = Regex.Match(seen, "Vapen till Alva: (.*)\\.").Groups[1].Value;
            Assert.Equal(3, weapons.Split(", ").Length);
            Assert.DoesNotContain("Laser", weapons);
            Assert.DoesNotContain("Health", weapons);
            Assert.Contains("[Truck] TOTAL CHAOS | Every monster in the catalogue is here.", seen);
            seen = Play.Lines("shoot", "despawn");
            // In chaos, shooting must not produce the drained battery reading that appears outside
            // chaos.
            Assert.DoesNotContain("battery 65", seen);
            Assert.Contains("0 dropped a valuable.", seen);

            Play.Fresh(4);
            Plugin.TestForceQuest.Value = Plugin.QuestType.Chaos;
            Assert.Contains("(x5 för 4 spelare", Play.Lines("level"));
        }

        [Fact]
        public void Outside_chaos_batteries_drain_and_monsters_drop_valuables()
        {
            Play.Fresh(1);
            // A chance of 0 keeps every scenario away, so shooting and despawning show the normal
            // drain and drops.
            Plugin.QuestChance.Value = 0f;
            string seen = Play.Lines("level", "shoot", "despawn");
            Assert.Contains("battery 65 (3/4 bars).", seen);
            Assert.DoesNotContain(" 0 dropped a valuable.", seen);
        }
    }
}
