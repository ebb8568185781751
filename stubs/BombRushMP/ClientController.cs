// Stand-in for the multiplayer mod's client API. The host's side plays the server: it hands in
// packets from other players (Receive), raises disconnects, and reads back what was sent.
using System;
using System.Collections.Generic;
using BombRushMP.Common.Networking;

namespace BombRushMP.Common.Networking
{
    public interface IMessage
    {
        enum SendModes { ReliableOrdered }
    }
}

namespace BombRushMP.Plugin
{
    public class MPPlayer
    {
        public Reptile.Player Player;
    }

    /// <summary>A packet the client sent; Target is null for a broadcast.</summary>
    public class SentPacket
    {
        public byte[] Data;
        public string Id;
        public ushort? Target;
        public IMessage.SendModes Mode;
    }

    public class ClientController
    {
        private static readonly Dictionary<string, Action<ushort, byte[]>> handlers = new Dictionary<string, Action<ushort, byte[]>>();

        public static ClientController Instance { get; private set; }
        public static event Action<ushort> PlayerDisconnected;

        public ClientController(ushort localId)
        {
            LocalID = localId;
            Instance = this;
        }

        public ushort LocalID { get; }
        public Dictionary<ushort, MPPlayer> Players { get; } = new Dictionary<ushort, MPPlayer>();
        public List<SentPacket> Sent { get; } = new List<SentPacket>();

        public static void RegisterCustomPacketHandler(string id, Action<ushort, byte[]> handler) { handlers[id] = handler; }
        public static void UnregisterCustomPacketHandler(string id) { handlers.Remove(id); }

        public void BroadcastCustomPacket(byte[] data, string id, IMessage.SendModes mode)
        {
            Sent.Add(new SentPacket { Data = data, Id = id, Mode = mode });
        }

        public void SendCustomPacketToPlayer(byte[] data, string id, ushort target, IMessage.SendModes mode)
        {
            Sent.Add(new SentPacket { Data = data, Id = id, Target = target, Mode = mode });
        }

        /// <summary>Delivers a packet from another player to the handler registered for its id.</summary>
        public void Receive(ushort sender, string id, byte[] data)
        {
            if (handlers.TryGetValue(id, out var handler)) handler(sender, data);
        }

        public void Disconnect(ushort playerId)
        {
            Players.Remove(playerId);
            PlayerDisconnected?.Invoke(playerId);
        }
    }
}
