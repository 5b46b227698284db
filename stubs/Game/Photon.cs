// Stand-in for Photon PUN 2 (Photon.Pun, Photon.Realtime, ExitGames.Client.Photon), not Photon
// itself: a room on an in-process server. An event reaches this client's handlers when this client
// is among its receivers; events for other actors are kept until the host or a test plays as that
// actor. Actor 1 is the master client.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
    }

    public class EventData
    {
        public byte Code;
        public object CustomData;
    }
}

namespace Photon.Realtime
{
    public class Player
    {
        public int ActorNumber { get; }
        public Player(int actorNumber) { ActorNumber = actorNumber; }
    }

    public class Room
    {
        public int PlayerCount { get; }
        public Room(int playerCount) { PlayerCount = playerCount; }
    }

    public enum ReceiverGroup { Others, All, MasterClient }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
        public int[] TargetActors;
    }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;
        internal void Receive(EventData data) => EventReceived?.Invoke(data);
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        private const byte InstantiateEvent = 202;
        private static int lastViewId = 1000;
        // Events on the server, with the actor each is for.
        internal static readonly List<(int actor, EventData data)> Kept = new List<(int, EventData)>();

        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();
        public static Room CurrentRoom { get; internal set; }
        public static Player LocalPlayer { get; internal set; } = new Player(1);
        public static bool IsMasterClient => LocalPlayer.ActorNumber == 1;

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (CurrentRoom == null) return false;
            int me = LocalPlayer.ActorNumber;
            IEnumerable<int> actors = Enumerable.Range(1, CurrentRoom.PlayerCount);
            actors = raiseEventOptions.TargetActors ?? (raiseEventOptions.Receivers == ReceiverGroup.Others ? actors.Where(a => a != me)
                : raiseEventOptions.Receivers == ReceiverGroup.MasterClient ? new[] { 1 } : actors);
            foreach (int actor in actors)
                Kept.Add((actor, new EventData { Code = eventCode, CustomData = eventContent }));
            return true;
        }

        // The Resources prefab of that path, with a new ViewID; the other clients get their copy.
        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation)
        {
            GameObject prefab = Resources.Load<GameObject>(prefabName);
            if (prefab == null) return null;
            int viewId = ++lastViewId;
            RaiseEvent(InstantiateEvent, new object[] { prefabName, position, rotation, viewId }, new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
            return Spawn(prefab, position, rotation, viewId);
        }

        private static GameObject Spawn(GameObject prefab, Vector3 position, Quaternion rotation, int viewId)
        {
            GameObject spawned = UnityEngine.Object.Instantiate(prefab, position, rotation);
            PhotonView view = spawned.GetComponent<PhotonView>() ?? spawned.AddComponent<PhotonView>();
            view.ViewID = viewId;
            return spawned;
        }

        // Hands this client the events that the server keeps for it.
        internal static void Dispatch()
        {
            int me = LocalPlayer.ActorNumber;
            foreach ((int actor, EventData data) in Kept.Where(k => k.actor == me).ToList())
            {
                Kept.Remove((actor, data));
                if (data.Code != InstantiateEvent) { NetworkingClient.Receive(data); continue; }
                object[] spawn = (object[])data.CustomData;
                Spawn(Resources.Load<GameObject>((string)spawn[0]), (Vector3)spawn[1], (Quaternion)spawn[2], (int)spawn[3]);
            }
        }
    }

    public class PhotonView : MonoBehaviour
    {
        public int ViewID;
        public Player Owner;

        public static PhotonView Find(int viewID) => UnityEngine.Object.FindObjectsByType<PhotonView>(FindObjectsSortMode.None).FirstOrDefault(v => v.ViewID == viewID);
    }
}
