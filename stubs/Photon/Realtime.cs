// Stand-in for the networking library's client, room and player types (Photon.Realtime, ExitGames.Client.Photon): one local player; no server.
using System;
using System.Collections.Generic;

namespace ExitGames.Client.Photon
{
    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };

        public bool Reliability;
    }

    /// <summary>A raised event as its listeners receive it.</summary>
    public class EventData
    {
        public byte Code { get; set; }
        public object CustomData { get; set; }
        public int Sender { get; set; }
    }
}

namespace Photon.Realtime
{
    using ExitGames.Client.Photon;

    public enum ClientState
    {
        PeerCreated,
        ConnectedToNameServer,
        ConnectedToMasterServer,
        Joined,
        Disconnected,
    }

    public enum ReceiverGroup : byte
    {
        Others = 0,
        All = 1,
        MasterClient = 2,
    }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
        /// <summary>When set, only these actors receive the event and Receivers is ignored.</summary>
        public int[] TargetActors;
    }

    public class Player
    {
        internal Player(int actorNumber, bool isLocal)
        {
            ActorNumber = actorNumber;
            IsLocal = isLocal;
        }

        public int ActorNumber { get; internal set; }
        public bool IsLocal { get; }
        public bool IsMasterClient => Photon.Pun.PhotonNetwork.CurrentRoom is Room room && room.Players.ContainsKey(ActorNumber)
            && room.MasterClientId == ActorNumber;
    }

    public class Room
    {
        internal Room(string name) => Name = name;

        public string Name { get; }
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        public int MasterClientId { get; internal set; }
    }

    /// <summary>The client: its connection state, local player, current room and event listeners.</summary>
    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;

        public ClientState State { get; internal set; } = ClientState.PeerCreated;
        internal Player LocalPlayer { get; } = new Player(-1, true);
        internal Room CurrentRoom { get; set; }

        internal void Deliver(EventData data) => EventReceived?.Invoke(data);
    }
}
