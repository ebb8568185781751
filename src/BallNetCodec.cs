/*
 * Packs ball position, rotation and velocity into a change mask plus only the changed floats,
 * measured against the last state sent, and applies such packets onto a base state. lastSent is
 * shared static state that EncodeDelta updates on every call and Reset clears, so deltas only make
 * sense when applied in sending order.
 */
using System;
using UnityEngine;

public static class BallNetCodec
{
    public static BallState lastSent;

    public static void Reset()
    {
        lastSent = default(BallState);
    }

    public static byte[] EncodeDelta(BallState s)
    {
        ushort mask = 0;
        // Two mask bytes plus room for all ten floats; the full 42-byte array is returned whatever
        // the mask.
        byte[] b = new byte[40 + 2];
        int offset = 2;

        // A group is written whole when any component differs; bits 0–2 are position, 3–6
        // rotation, 7–9 velocity, in that order.
        if (s.pos != lastSent.pos)
        {
            Write(s.pos.x, 0);
            Write(s.pos.y, 1);
            Write(s.pos.z, 2);
        }

        if (s.rot != lastSent.rot)
        {
            Write(s.rot.x, 3);
            Write(s.rot.y, 4);
            Write(s.rot.z, 5);
            Write(s.rot.w, 6);
        }

        if (s.vel != lastSent.vel)
        {
            Write(s.vel.x, 7);
            Write(s.vel.y, 8);
            Write(s.vel.z, 9);
        }

        // Mask is stored low byte first. Example: only velocity changed gives mask 0x0380, so
        // bytes 0x80 0x03 followed by the three velocity floats.
        b[0] = (byte)mask;
        b[1] = (byte)(mask >> 8);
        lastSent = s;
        return b;

        void Write(float f, int bit)
        {
            mask |= (ushort)(1 << bit);
            Buffer.BlockCopy(BitConverter.GetBytes(f), 0, b, offset, 4);
            offset += 4;
        }
    }

    public static BallState DecodeDelta(byte[] data, BallState baseState)
    {
        if (data == null || data.Length < 2)
            return baseState;

        int mask = data[0] | (data[1] << 8);
        int offset = 2;

        int fields = 0;
        for (int bit = 0; bit < 10; bit++)
            if ((mask & (1 << bit)) != 0) fields++;
        // Counts set bits among the ten used and returns the base unchanged when the packet is too
        // short for that many floats.
        if (data.Length < offset + fields * 4)
            return baseState;

        // Fields are read in mask bit order, matching EncodeDelta's write order; fields whose bit
        // is clear keep the base values.
        if ((mask & 0b00000001) != 0) baseState.pos.x = Read();
        if ((mask & 0b00000010) != 0) baseState.pos.y = Read();
        if ((mask & 0b00000100) != 0) baseState.pos.z = Read();
        if ((mask & 0b00001000) != 0) baseState.rot.x = Read();
        if ((mask & 0b00010000) != 0) baseState.rot.y = Read();
        if ((mask & 0b00100000) != 0) baseState.rot.z = Read();
        if ((mask & 0b01000000) != 0) baseState.rot.w = Read();
        if ((mask & 0b10000000) != 0) baseState.vel.x = Read();
        if ((mask & 0b100000000) != 0) baseState.vel.y = Read();
        if ((mask & 0b1000000000) != 0) baseState.vel.z = Read();

        return baseState;

        float Read()
        {
            float f = BitConverter.ToSingle(data, offset);
            offset += 4;
            return f;
        }
    }
}
