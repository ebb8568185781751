/*
 * Carries named text or binary messages between players over one custom packet channel of the
 * multiplayer client, and keeps FootballNet's player list current when players drop. Senders build
 * packets with Encode or EncodeBinary and pass them to the client's broadcast or per-player send.
 * OnCustomPacket, registered by Init, parses incoming packets and raises OnEvent or OnBinary with
 * the sender's id. Init must run before any packet or disconnect is handled, and Shutdown removes
 * both hooks.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;
using BombRushMP.Plugin;
using BombRushMP.Common.Networking;
using static BombRushMP.Plugin.ClientController;

public static class ACNBridge
{
    /// <summary>
    /// Every packet sent or received here uses this single channel id; the name inside the packet
    /// tells message kinds apart.
    /// </summary>
    private const string PACKET_ID = "com.example.brcfootball";

    public static Action<string, string, ushort> OnEvent;
    public static Action<string, byte[], ushort> OnBinary;

    public static ushort LocalId
    {
        get { return ClientController.Instance?.LocalID ?? 0; }
    }

    public static void Init()
    {
        ClientController.RegisterCustomPacketHandler(
            PACKET_ID,
            OnCustomPacket
        );
        ClientController.PlayerDisconnected += OnPlayerDisconnected;

        Debug.Log("[ACNBridge] Initialized");
    }

    public static void Shutdown()
    {
        ClientController.UnregisterCustomPacketHandler(PACKET_ID);
        ClientController.PlayerDisconnected -= OnPlayerDisconnected;
    }

    public static void AnnouncePresence()
    {
        Broadcast("BRCHello", LocalId.ToString());
        Debug.Log("[ACNBridge] Announced presence.");
    }

    public static void AnnounceLeaving()
    {
        Broadcast("BRCBye", LocalId.ToString());
        Debug.Log("[ACNBridge] Announced leaving.");
    }

    private static ushort GetLowestKnownId()
    {
        // Starting from the local id makes the result the lowest of the local player and every id
        // in FootballNet.Players.
        ushort lowestId = LocalId;
        foreach (ushort p in FootballNet.Players)
            if (p < lowestId) lowestId = p;
        return lowestId;
    }

    private static void OnPlayerDisconnected(ushort playerId)
    {
        if (!FootballNet.Players.Contains(playerId))
            return;

        // Taken before the removal below, so the departing player still counts. Example: local id
        // 5 and known ids 2 and 7; when 2 leaves, oldHost is 2 and wasHost is true.
        ushort oldHost = GetLowestKnownId();
        bool wasHost = playerId == oldHost;

        FootballNet.Players.Remove(playerId);
        if (FootballNet.TemporaryHostId == playerId)
            FootballNet.TemporaryHostId = 0;
        FootballNet.RecalculateHost();

        Debug.Log($"[ACNBridge] Player {playerId} force-disconnected. WasHost={wasHost} NowHost={FootballNet.IsHost}");

        // Hand-off callbacks run only when the departed player held the lowest id; BRC_Football is
        // then told whether this client now holds the host role.
        if (wasHost && FootballNet.IsHost)
            BRC_Football.Instance?.OnBecomeHost();
        else if (wasHost && !FootballNet.IsHost)
            BRC_Football.Instance?.OnBecomeClient();
    }

    private static void OnCustomPacket(ushort sender, byte[] data)
    {
        if (sender == LocalId)
            return;

        if (data == null)
            return;

        using (MemoryStream s = new MemoryStream(data))
        using (BinaryReader br = new BinaryReader(s))
        {
            try
            {
                // Layout: ushort character count, the name's characters, a bool binary flag, then
                // either an Int32 length and raw bytes or a 7-bit length-prefixed UTF-8 string, as
                // Encode and EncodeBinary write them.
                ushort nameLen = br.ReadUInt16();
                string name = new string(br.ReadChars(nameLen));
                bool isBinary = br.ReadBoolean();

                if (isBinary)
                {
                    int payloadLen = br.ReadInt32();
                    // Negative lengths and lengths longer than the bytes left drop the packet
                    // rather than yield a short array.
                    if (payloadLen < 0 || payloadLen > s.Length - s.Position)
                        return;
                    byte[] payload = br.ReadBytes(payloadLen);
                    OnBinary?.Invoke(name, payload, sender);
                }
                else
                {
                    string payload = ReadLengthPrefixedString(br, s);
                    if (payload == null)
                        return;
                    OnEvent?.Invoke(name, payload, sender);
                }
            }
            catch (EndOfStreamException)
            {
                Debug.LogWarning($"[ACNBridge] Truncated packet from {sender} ignored.");
            }
        }
    }

    /// <summary>
    /// Reads the length the way BinaryWriter.Write(string) writes it: seven bits per byte, low
    /// group first, high bit set while more bytes follow. Example: bytes 0xAC 0x02 give 0x2C |
    /// (0x02 &lt;&lt; 7) = 44 + 256 = 300.
    /// </summary>
    private static string ReadLengthPrefixedString(BinaryReader br, MemoryStream s)
    {
        int len = 0;
        int shift = 0;
        byte b;
        do
        {
            // Five bytes that all carry the continuation bit exceed an Int32 prefix, so the string
            // is rejected.
            if (shift == 35) return null;
            b = br.ReadByte();
            len |= (b & 0x7F) << shift;
            shift += 7;
        } while ((b & 0x80) != 0);

        // A fifth byte can set the sign bit and make len negative; that and a length past the
        // remaining data both give null.
        if (len < 0 || len > s.Length - s.Position)
            return null;
        return Encoding.UTF8.GetString(br.ReadBytes(len));
    }

    // — Sending —

    public static void Broadcast(string name, string payload)
    {
        ClientController client = ClientController.Instance;
        if (client == null) return;

        byte[] data = Encode(name, payload);
        client.BroadcastCustomPacket(data, PACKET_ID, IMessage.SendModes.ReliableOrdered);
    }

    public static void BroadcastBinary(string name, byte[] payload)
    {
        ClientController client = ClientController.Instance;
        if (client == null) return;

        byte[] data = EncodeBinary(name, payload);
        client.BroadcastCustomPacket(data, PACKET_ID, IMessage.SendModes.ReliableOrdered);
    }

    public static void SendToPlayer(ushort target, string name, string payload)
    {
        ClientController client = ClientController.Instance;
        if (client == null) return;

        byte[] data = Encode(name, payload);
        client.SendCustomPacketToPlayer(data, PACKET_ID, target, IMessage.SendModes.ReliableOrdered);
    }

    // — Encoding —

    private static byte[] Encode(string name, string payload)
    {
        using (MemoryStream s = new MemoryStream())
        using (BinaryWriter w = new BinaryWriter(s))
        {
            w.Write((ushort)name.Length);
            w.Write(name.ToCharArray());
            w.Write(false);
            // BinaryWriter adds its own 7-bit length prefix here, which ReadLengthPrefixedString
            // decodes on receipt.
            w.Write(payload);
            return s.ToArray();
        }
    }

    private static byte[] EncodeBinary(string name, byte[] payload)
    {
        using (MemoryStream s = new MemoryStream())
        using (BinaryWriter w = new BinaryWriter(s))
        {
            w.Write((ushort)name.Length);
            w.Write(name.ToCharArray());
            w.Write(true);
            w.Write(payload.Length);
            w.Write(payload);
            return s.ToArray();
        }
    }

    // — Queries —

    public static Vector3 GetPlayerPosition(ushort playerId)
    {
        ClientController client = ClientController.Instance;
        if (client == null) return Vector3.zero;

        // Zero comes back with no client, an unknown id or a null Player, so it cannot be told
        // apart from a real origin position.
        if (client.Players.TryGetValue(playerId, out MPPlayer mpPlayer))
            return mpPlayer.Player != null ? mpPlayer.Player.transform.position : Vector3.zero;

        return Vector3.zero;
    }
}
