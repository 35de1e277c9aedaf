// Stand-in for Photon PUN (Photon.Pun, Photon.Realtime, ExitGames.Client.Photon): no server, only
// this client, offline or in a room. Events raised to all reach this client's callback targets at
// once; what goes to the other players is kept in PhotonNetwork.Sent; the host delivers events from
// other players with Deliver.
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public byte Code { get; set; }
        public object CustomData { get; set; }
        public int Sender { get; set; }
    }

    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };

        public bool Reliability { get; set; }
    }
}

namespace Photon.Realtime
{
    public interface IOnEventCallback
    {
        void OnEvent(EventData photonEvent);
    }

    public enum ReceiverGroup
    {
        Others = 0,
        All = 1
    }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers { get; set; }
    }

    public class Player
    {
        public Player(int actorNumber)
        {
            ActorNumber = actorNumber;
        }

        public int ActorNumber { get; }
    }

    public class Room
    {
        public Room(int masterClientId)
        {
            MasterClientId = masterClientId;
        }

        public int MasterClientId { get; }
    }
}

namespace Photon.Pun
{
    public class PhotonView : MonoBehaviour
    {
        public int OwnerActorNr { get; set; }
        public int ViewID { get; set; }
    }

    public static class PhotonNetwork
    {
        private static readonly List<IOnEventCallback> targets = new List<IOnEventCallback>();

        // Every event raised for the other players, in order.
        public static readonly List<EventData> Sent = new List<EventData>();

        public static Room CurrentRoom { get; private set; }
        public static Player LocalPlayer { get; private set; } = new Player(1);
        public static bool InRoom => CurrentRoom != null;
        public static bool IsMasterClient => InRoom && CurrentRoom.MasterClientId == LocalPlayer.ActorNumber;

        // The host's part: this client joins a room as `localActor`, `masterActor` being its master.
        public static void JoinRoom(int localActor, int masterActor)
        {
            LocalPlayer = new Player(localActor);
            CurrentRoom = new Room(masterActor);
        }

        public static void LeaveRoom() => CurrentRoom = null;

        public static void AddCallbackTarget(object target)
        {
            if (target is IOnEventCallback callback && !targets.Contains(callback))
            {
                targets.Add(callback);
            }
        }

        public static void RemoveCallbackTarget(object target) => targets.Remove(target as IOnEventCallback);

        // Offline nothing is sent.
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom)
            {
                return false;
            }
            EventData sent = new EventData { Code = eventCode, CustomData = eventContent, Sender = LocalPlayer.ActorNumber };
            Sent.Add(sent);
            if (raiseEventOptions.Receivers == ReceiverGroup.All)
            {
                Deliver(sent);
            }
            return true;
        }

        // The host's part: hands an event to every callback target; returns how many got it.
        public static int Deliver(EventData photonEvent)
        {
            List<IOnEventCallback> reached = new List<IOnEventCallback>(targets);
            foreach (IOnEventCallback target in reached)
            {
                target.OnEvent(photonEvent);
            }
            return reached.Count;
        }

        public static void Destroy(PhotonView targetView) => Object.Destroy(targetView.gameObject);
    }
}
