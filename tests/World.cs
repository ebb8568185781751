using System;
using System.IO;
using UnityEngine;
using Xunit;

// The plugin, the engine stand-in and the multiplayer client keep static state: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Loads the plugin through the example's Host with the console captured, so that a test can read
/// what the plugin logged since it loaded.
/// </summary>
public static class World
{
    private static readonly StringWriter console = new StringWriter();
    private static int mark;

    static World() { Console.SetOut(console); }

    public static string Log => console.ToString().Substring(mark);
    public static string WholeRunLog => console.ToString();

    public static BRC_Football Load(ushort localId = 1, bool withBall = true)
    {
        mark = console.GetStringBuilder().Length;
        return Host.Load(localId, withBall);
    }

    /// <summary>Local id 5 on a set-up pitch, then player 3 says hello and hosts.</summary>
    public static BRC_Football LoadAsClient()
    {
        BRC_Football plugin = Load(localId: 5);
        Host.StartMatch();
        Host.Send(3, "BRCHello", "3");
        Engine.Run(0.1f);
        return plugin;
    }

    public static int Deltas => Host.Sent("BRCBallDelta").Count;

    public static void Near(Vector3 expected, Vector3 actual)
    {
        Assert.True(Vector3.Distance(expected, actual) < 1e-3f, string.Format("expected {0}, got {1}", expected, actual));
    }
}
