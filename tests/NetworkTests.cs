/*
 * Plays scenarios in multi-player rooms and uses Host.PlayAs to switch whose output is captured.
 * This checks that the host's chosen scenario reaches the clients and that a client's imposter
 * actions reach the host. A second test checks that registering the network handler twice still
 * handles an event once.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Photon.Pun;
using Xunit;

namespace TaxmansOrders.Tests
{
    public class NetworkTests
    {
        [Fact]
        public void Host_scenarios_reach_the_clients_and_the_imposter_reaches_the_host()
        {
            // The host's gold nugget becomes the client's, heavy until enough hands.
            Play.Fresh(4);
            Play.Only(Plugin.QuestType.GoldNugget);
            Play.Lines("level");
            Host.PlayAs(2);
            // In a four-player room two hands are too few, so the nugget stays at mass 400 until a
            // third player grabs it and it can head for the truck.
            string client = Play.Lines("level", "grab 2", "truck", "grab 3", "truck");
            Assert.Contains("[Item] Gold $", client);
            Assert.Contains("too heavy! 2/3 players", client);
            Assert.Contains("won't move: mass 400", client);
            Assert.Contains("to the TRUCK!", client);

            // A host's glass level is glass on the client.
            Play.Fresh(4);
            Plugin.TestForceQuest.Value = Plugin.QuestType.Glass;
            Play.Lines("level");
            Host.PlayAs(3);
            Assert.Contains("Nivåvillkor: Glass.", Play.Lines("level"));
            Assert.Equal(Plugin.GlassFragility.Value, UnityEngine.Object.FindAnyObjectByType<ValuableObject>().GetComponent<PhysGrabObjectImpactDetector>().fragility);

            // The imposter picked among the remote players learns it on their own client alone.
            Play.Fresh(4);
            Play.Only(Plugin.QuestType.Imposter);
            string name = "Alva";
            // The imposter is random, so levels are rerolled, up to 30 times, until it is someone
            // other than the first player.
            for (int i = 0; i < 30 && name == "Alva"; i++)
            {
                QuestSelection.Recent.Clear();
                name = Regex.Match(Play.Lines("level"), "imposter är (\\w+)").Groups[1].Value;
            }
            // PlayerList is zero-based while actor numbers start at 1, hence the +1. The check
            // that follows demands a remote player rather than actor 1.
            int actor = GameDirector.instance.PlayerList.FindIndex(p => p.playerName == name) + 1;
            Assert.True(actor > 1);
            // Exactly one kept entry may exist, and it must be for the chosen imposter's actor.
            Assert.Equal(new[] { actor }, PhotonNetwork.Kept.Select(k => k.actor).ToArray());
            Host.PlayAs(actor);
            Assert.Contains("Du är impostern.", Play.Lines("wait 0.1"));

            // Saying the word: the explosion reaches the others, the result the host.
            Play.Lines("chat imposter");
            // After the word is said on the imposter's client, exactly one kept entry must be for
            // another player: actor 3 when the imposter is 2, otherwise actor 2.
            Assert.Single(PhotonNetwork.Kept, k => k.actor == (actor == 2 ? 3 : 2));
            Host.PlayAs(1);
            string host = Play.Lines("wait 0.1", "extract", "wait 10");
            Assert.Contains("[Effect]", host);
            Assert.Contains("IMPOSTER REVEALED | It was " + name + " all along. Failed the secret mission and went BOOM.", host);
        }

        [Fact]
        public void Register_twice_handles_an_event_once()
        {
            Play.Fresh(2);
            Plugin.TestForceQuest.Value = Plugin.QuestType.Rubber;
            Play.Lines("level");
            QuestNetwork.Register();
            QuestNetwork.Register();
            Host.PlayAs(2);
            // Two Register calls must not double the handling, so the condition line appears only
            // once.
            Assert.Equal(1, Play.Count(Play.Lines("wait 0.1"), "Nivåvillkor: Rubber."));
        }
    }
}
