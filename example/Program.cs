// Starts the plugin as the game would and plays a short match through it.
using System;
using System.Linq;
using UnityEngine;

/// <summary>
/// Player 2's hello comes in as a packet from id 2, like a second game instance joining.
/// </summary>
public static class Program
{
    public static void Main()
    {
        Host.Load(localId: 1);
        Host.StartMatch();

        Console.WriteLine("-- The ball enters the red goal --");
        Host.Enter(Host.RedGoal);
        // At the default 1/60 s per frame this is about 300 frames, so the plugin's timed steps
        // after the goal get to run.
        Engine.Run(5f);

        Console.WriteLine("-- The reset key is pressed --");
        Engine.PressKey(KeyCode.B);
        // The pressed key reads as down only in the first of these frames.
        Engine.Run(0.5f);

        Console.WriteLine("-- Player 2 joins --");
        Host.Send(2, "BRCHello", "2");
        Engine.Run(0.5f);

        Console.WriteLine("Score board: " + Host.TextOf("ScoreUI"));
        // Groups the names of every packet the host has sent and prints each name once with its
        // count, as name xN.
        Console.WriteLine("Packets sent: " + string.Join(", ", Host.SentNames().GroupBy(n => n).Select(g => g.Key + " x" + g.Count())));
    }
}
