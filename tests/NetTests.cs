/*
 * Checks the ball delta codec bit by bit and the way the packet bridge handles other players'
 * packets. The codec keeps the last encoded state, so Reset comes first. The bridge test hooks
 * both event streams, feeds in valid, own and malformed packets, and always unhooks in finally so
 * the handlers do not leak into other tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BombRushMP.Plugin;
using UnityEngine;
using Xunit;

/// <summary>Jobs 13 and 14: the packet layer and the delta codec.</summary>
public class NetTests
{
    [Fact]
    public void CodecSendsOnlyChangedVectors()
    {
        // After Reset there is no previous state, so the first encode sets all ten mask bits,
        // which fits three floats of pos, four of rot and three of vel.
        BallNetCodec.Reset();
        var s = new BallState { pos = new Vector3(1f, 2f, 3f), rot = Quaternion.Euler(0f, 30f, 0f), vel = new Vector3(4f, 0f, 0f) };
        byte[] first = BallNetCodec.EncodeDelta(s);
        Assert.Equal(0x03FF, first[0] | first[1] << 8);

        // Only x changed, yet all three pos bits are set, so a changed vector goes out whole; the
        // floats follow the two-byte little-endian mask, with x at offset 2.
        s.pos = new Vector3(5f, 2f, 3f);
        byte[] delta = BallNetCodec.EncodeDelta(s);
        Assert.Equal(0x0007, delta[0] | delta[1] << 8);
        Assert.Equal(5f, BitConverter.ToSingle(delta, 2));

        // Decoding onto a base that already holds rot and vel restores the full state.
        BallState decoded = BallNetCodec.DecodeDelta(delta, new BallState { rot = s.rot, vel = s.vel });
        Assert.Equal(s.pos, decoded.pos);
        Assert.Equal(s.vel, decoded.vel);
        Assert.True(decoded.rot == s.rot);

        // A mask that promises more floats than the data holds leaves the base as it is.
        var basis = new BallState { pos = Vector3.one };
        // Mask 0x07 asks for 12 bytes of floats but only 4 follow, and a single byte does not even
        // hold the mask.
        Assert.Equal(Vector3.one, BallNetCodec.DecodeDelta(new byte[] { 0x07, 0x00, 1, 2, 3, 4 }, basis).pos);
        Assert.Equal(Vector3.one, BallNetCodec.DecodeDelta(new byte[] { 0x07 }, basis).pos);
    }

    [Fact]
    public void BridgeDeliversOtherPlayersPacketsAndDropsBadOnes()
    {
        // With local id 1, packets from id 2 arrive at full length, including 300 characters of
        // text, while a packet from id 1 itself is dropped.
        World.Load(localId: 1);
        var got = new List<string>();
        Action<string, string, ushort> onEvent = (name, payload, sender) => got.Add(name + ":" + payload.Length + ":" + sender);
        Action<string, byte[], ushort> onBinary = (name, payload, sender) => got.Add(name + ":" + payload.Length + ":" + sender);
        ACNBridge.OnEvent += onEvent;
        ACNBridge.OnBinary += onBinary;
        try
        {
            Host.Send(2, "Text", new string('x', 300));
            Host.SendBinary(2, "Bytes", new byte[] { 1, 2, 3 });
            Host.Send(1, "Own", "x");

            ClientController c = Host.Client;
            // Built packets: text cut short by two bytes or down to three, a binary length of 1000
            // with only 4 bytes behind it, a negative length, and a string length prefix with five
            // continuation bytes. None of them reaches a handler, and the truncation is logged.
            byte[] text = Host.Encode("Cut", false, w => w.Write("hello"));
            c.Receive(2, Host.Channel, text.Take(text.Length - 2).ToArray());
            c.Receive(2, Host.Channel, text.Take(3).ToArray());
            c.Receive(2, Host.Channel, Host.Encode("Long", true, w => { w.Write(1000); w.Write(new byte[4]); }));
            c.Receive(2, Host.Channel, Host.Encode("Negative", true, w => w.Write(-1)));
            c.Receive(2, Host.Channel, Host.Encode("Prefix", false, w => w.Write(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x01 })));
        }
        finally
        {
            ACNBridge.OnEvent -= onEvent;
            ACNBridge.OnBinary -= onBinary;
        }
        Assert.Equal(new[] { "Text:300:2", "Bytes:3:2" }, got);
        Assert.Contains("Truncated packet from 2 ignored.", World.Log);

        // SendToPlayer records the target id, while BroadcastBinary leaves the target null.
        ACNBridge.SendToPlayer(7, "BRCScore", "1;2");
        Assert.Equal((ushort?)7, Host.Client.Sent.Last().Target);
        Assert.Equal("1;2", Host.Sent("BRCScore").Last());
        ACNBridge.BroadcastBinary("Bytes", new byte[] { 9 });
        Assert.Null(Host.Client.Sent.Last().Target);
        Assert.Equal(new byte[] { 9 }, Host.Sent("Bytes").Last());

        // Player 4 exists with no position and 9 does not exist, and both read as zero; id 1 and
        // the host position both resolve to the local player.
        Host.Client.Players[4] = new MPPlayer();
        Assert.Equal(Host.Player.transform.position, ACNBridge.GetPlayerPosition(1));
        Assert.Equal(Host.Player.transform.position, FootballNet.GetHostPosition());
        Assert.Equal(Vector3.zero, ACNBridge.GetPlayerPosition(4));
        Assert.Equal(Vector3.zero, ACNBridge.GetPlayerPosition(9));
    }
}
