/*
 * Sends this mod's own Photon events and handles the ones it receives. Each send helper raises one
 * reliable event with a fixed code, but only when a room exists. OnEvent, which Register
 * subscribes, unpacks the content by code and passes it to GoldNugget, LevelModifier, Chaos or
 * Imposter on the receiving client. Most events go to the other clients. The imposter role goes to
 * a single actor, and imposter status goes to the master client. Senders and OnEvent must agree on
 * each code's payload shape.
 */
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace TaxmansOrders
{
    // Photon-händelser mellan värden och klienterna. I singleplayer skickas ingenting.
    internal static class QuestNetwork
    {
        /// <summary>
        /// Each code has a fixed payload: the nugget and status events carry an object array, the
        /// modifier event an int, the role event nothing, and the explosion event a Vector3.
        /// </summary>
        private const byte NuggetEvent = 141;
        private const byte ModifierEvent = 142;
        private const byte ImposterRoleEvent = 143;
        private const byte ImposterStatusEvent = 144;
        private const byte ExplosionEvent = 145;

        internal static void Register()
        {
            // Removed first, so a second Register never leaves the handler subscribed twice.
            PhotonNetwork.NetworkingClient.EventReceived -= OnEvent;
            PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
        }

        /// <summary>
        /// Element 0 is the view id and element 1 the reward, the order in which OnEvent reads
        /// them.
        /// </summary>
        internal static void SendNugget(int viewId, int reward) => Send(NuggetEvent, new object[] { viewId, reward }, ReceiverGroup.Others);

        /// <summary>
        /// Receivers send kind 3 to Chaos and cast any other value to LevelModifier.Kind.
        /// </summary>
        internal static void SendModifier(int kind) => Send(ModifierEvent, kind, ReceiverGroup.Others);

        internal static void SendExplosion(Vector3 position) => Send(ExplosionEvent, position, ReceiverGroup.Others);

        // Only the chosen player's client learns the role.
        internal static void SendImposterRole(PlayerAvatar player)
        {
            if (!SemiFunc.IsMultiplayer()) return;
            PhotonNetwork.RaiseEvent(ImposterRoleEvent, null,
                new RaiseEventOptions { TargetActors = new[] { player.photonView.Owner.ActorNumber } }, SendOptions.SendReliable);
        }

        // The host keeps the score; on the host itself it is reported directly.
        internal static void SendImposterStatus(int done, bool boom)
        {
            if (SemiFunc.IsMasterClientOrSingleplayer()) Imposter.Report(done, boom);
            else Send(ImposterStatusEvent, new object[] { done, boom }, ReceiverGroup.MasterClient);
        }

        private static void Send(byte code, object content, ReceiverGroup receivers)
        {
            if (!SemiFunc.IsMultiplayer()) return;
            PhotonNetwork.RaiseEvent(code, content, new RaiseEventOptions { Receivers = receivers }, SendOptions.SendReliable);
        }

        private static void OnEvent(EventData data)
        {
            // Codes not listed here, such as Photon's own or other mods' events, fall through and
            // are ignored.
            switch (data.Code)
            {
                case NuggetEvent:
                    // This must be the two-element array built by SendNugget, since both elements
                    // are cast straight to int.
                    object[] nugget = (object[])data.CustomData;
                    // An unknown view (0) is ignored.
                    PhotonView view = (int)nugget[0] != 0 ? PhotonView.Find((int)nugget[0]) : null;
                    if (view != null) GoldNugget.Setup(view.gameObject, (int)nugget[1], false);
                    break;

                case ModifierEvent:
                    int kind = (int)data.CustomData;
                    // For example, 3 runs Chaos.Apply, while 1 runs
                    // LevelModifier.Apply((LevelModifier.Kind)1).
                    if (kind == 3) Chaos.Apply();
                    else LevelModifier.Apply((LevelModifier.Kind)kind);
                    break;

                case ImposterRoleEvent:
                    Imposter.BecomeImposter();
                    break;

                case ImposterStatusEvent:
                    object[] status = (object[])data.CustomData;
                    // Only the master client receives this event, because SendImposterStatus sends
                    // to ReceiverGroup.MasterClient. On the master itself the status is reported
                    // directly, without an event.
                    Imposter.Report((int)status[0], (bool)status[1]);
                    break;

                case ExplosionEvent:
                    Imposter.Explosion((Vector3)data.CustomData);
                    break;
            }
        }
    }
}
