/*
 * Checks plugin loading: the config file ends up holding all 26 settings, with defaults written
 * for those absent and the pre-written MaxReward read back. It then checks that a battery drained
 * while chaos is applied still reads 100 once chaos is reset.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace TaxmansOrders.Tests
{
    public class LoadTests
    {
        [Fact]
        public void Plugin_loads_writes_every_setting_reads_the_written_one_and_patches_the_game()
        {
            Play.Fresh(1);
            string cfg = File.ReadAllText(Play.Config);
            Assert.Equal(26, cfg.Split('\n').Count(l => l.Contains(" = ") && !l.StartsWith("#")));
            Assert.Contains("ChancePerScenario = 0.1", cfg);
            Assert.Contains("TestForceQuest = None", cfg);
            Assert.Contains("MaxReward = 150000", cfg);
            Assert.Equal(150000, Plugin.NuggetMaxReward.Value);

            Play.Lines("level");
            ItemBattery battery = Object.FindAnyObjectByType<ItemBattery>();
            Chaos.Apply();
            battery.Drain(50f);
            Chaos.Reset();
            Assert.Equal(100f, battery.batteryLife);
        }
    }
}
