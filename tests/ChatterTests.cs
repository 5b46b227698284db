/*
 * Checks that, with the settings as loaded, the taxman's truck lines stay hidden while player chat
 * and the order banner still show, and that switching the setting off brings the taxman's line
 * back.
 */
using Xunit;

namespace TaxmansOrders.Tests
{
    public class ChatterTests
    {
        [Fact]
        public void Taxman_chatter_hides_while_the_setting_is_on()
        {
            Play.Fresh(1);
            Plugin.TestForceQuest.Value = Plugin.QuestType.Rubber;
            string seen = Play.Lines("level", "chat hello", "wait 4");
            Assert.DoesNotContain("[Truck] Taxman:", seen);
            Assert.Contains("[Truck] Alva: hello", seen);
            Assert.Contains("[Truck] TAXMAN'S ORDERS |", seen);

            Plugin.HideTaxmanChatter.Value = false;
            Assert.Contains("[Truck] Taxman: Another day, another debt.", Play.Lines("level"));
        }
    }
}
