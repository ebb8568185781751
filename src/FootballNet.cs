/*
 * Decides whether the local player acts as football host and looks up player positions.
 * RecalculateHost compares LocalId against the shared Players list and TemporaryHostId, and Init
 * and SetTemporaryHost both rerun it. IsHost therefore reflects Players only as of the last
 * recalculation.
 */
using System.Collections.Generic;
using UnityEngine;

public static class FootballNet
{
    public static bool IsHost = false;
    public static ushort LocalId => ACNBridge.LocalId;
    public static List<ushort> Players = new List<ushort>();
    public static ushort TemporaryHostId = 0;

    public static void Init()
    {
        RecalculateHost();
    }

    // ---------------------------------------------------------
    // HOST DETECTION
    // ---------------------------------------------------------
    public static void RecalculateHost()
    {
        // With no known players, the local client hosts alone.
        if (Players.Count == 0)
        {
            IsHost = true;
            return;
        }

        // Seeding with LocalId counts the local ID even when Players lacks it; e.g. Local=5 and
        // Players={7,3} gives lowest 3, so the client is not host unless TemporaryHostId is 5.
        ushort lowest = LocalId;

        foreach (var p in Players) if (p < lowest) lowest = p;

        // Host = lowest ID, or the temporary host
        IsHost = (LocalId == lowest) || (TemporaryHostId == LocalId);

        Debug.Log($"[FootballNet] Host recalculated. Local={LocalId} Lowest={lowest} TempHost={TemporaryHostId}");
    }

    // ---------------------------------------------------------
    // TEMPORARY HOST SELECTION
    // ---------------------------------------------------------
    public static void SetTemporaryHost(ushort playerId)
    {
        TemporaryHostId = playerId;
        RecalculateHost();
    }

    // ---------------------------------------------------------
    // GET PLAYER POSITION FOR PROXIMITY CHECKS
    // ---------------------------------------------------------
    public static Vector3 GetHostPosition()
    {
        if (IsHost)
            return ACNBridge.GetPlayerPosition(LocalId);
        // Non-hosts fall back to the ball's position, or Vector3.zero when no ball exists.
        return BRC_Football.ball?.transform.position ?? Vector3.zero;
    }
    public static Vector3 GetPlayerPosition(ushort playerId)
    {
        return ACNBridge.GetPlayerPosition(playerId);
    }
}
