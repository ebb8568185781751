/*
 * Runs the football plugin as one local player and feeds it other players' packets, then checks
 * who hosts, how the ball is streamed and followed, how kicks travel and how the client mirrors
 * the match. Each test starts from Load or LoadAsClient, injects packets with Host.Send or
 * Host.SendBinary, and advances time with Engine.Run or Engine.Step. It then reads what went out
 * through Host.Sent and Host.Client.Sent. Deltas is used as an index into the sent BRCBallDelta
 * list, so it counts those packets, and phases compare it before and after.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;
using static World;

/// <summary>Jobs 8 to 12: another player's packets come in through the multiplayer client.</summary>
public class MultiplayerTests
{
    /// <summary>
    /// Packs three floats into twelve bytes, x then y then z, each in BitConverter's machine byte
    /// order, which is the layout a kick payload is compared against.
    /// </summary>
    private static byte[] Floats(float x, float y, float z)
    {
        return BitConverter.GetBytes(x).Concat(BitConverter.GetBytes(y)).Concat(BitConverter.GetBytes(z)).ToArray();
    }

    [Fact]
    public void LowestIdHostsAndRolesSwapWithPresence()
    {
        // With local id 5 and then id 7 saying hello, the lowest id hosts, so 5 stays host.
        Load(localId: 5);
        Host.StartMatch();
        Host.Send(7, "BRCHello", "7");
        Engine.Run(0.1f);
        Assert.True(FootballNet.IsHost);

        // Id 3 is lower than 5, so the local player becomes a client: the ball trades its host
        // sync for a client sync, gravity goes off, and no delta goes out over half a second.
        Host.Send(3, "BRCHello", "3");
        Engine.Run(0.1f);
        Assert.False(FootballNet.IsHost);
        Assert.Null(Host.Ball.GetComponent<BallSyncHost>());
        Assert.NotNull(Host.Ball.GetComponent<BallSyncClient>());
        Assert.False(BRC_Football.ballRb.useGravity);
        int deltas = Deltas;
        Engine.Run(0.5f);
        Assert.Equal(deltas, Deltas);

        // While 3 is still present, 7 leaving changes nothing; SetTemporaryHost forces the role
        // and is set back to 0 before the real handover.
        Host.Send(7, "BRCBye", "7");
        Engine.Run(0.1f);
        Assert.False(FootballNet.IsHost);
        FootballNet.SetTemporaryHost(5);
        Assert.True(FootballNet.IsHost);
        FootballNet.SetTemporaryHost(0);

        // When 3 leaves, 5 is lowest again, and one 10 ms step is enough to restore host sync and
        // gravity and to send exactly a ball delta and then a score. That delta, decoded onto an
        // empty base, gives the ball's current position.
        int sent = Host.Client.Sent.Count;
        Host.Send(3, "BRCBye", "3");
        Engine.Run(0.01f);
        Assert.True(FootballNet.IsHost);
        Assert.NotNull(Host.Ball.GetComponent<BallSyncHost>());
        Assert.Null(Host.Ball.GetComponent<BallSyncClient>());
        Assert.True(BRC_Football.ballRb.useGravity);
        Assert.Equal(new[] { "BRCBallDelta", "BRCScore" }, Host.SentNames().Skip(sent));
        byte[] state = (byte[])Host.Sent("BRCBallDelta").Last();
        Near(Host.Ball.transform.position, BallNetCodec.DecodeDelta(state, default(BallState)).pos);

        Host.Send(3, "BRCHello", "3");
        Engine.Run(0.1f);
        Assert.False(FootballNet.IsHost);
        // A disconnect of 3 with no bye hands the role back just as a bye does.
        Host.Client.Disconnect(3);
        Engine.Run(0.1f);
        Assert.True(FootballNet.IsHost);
        Assert.NotNull(Host.Ball.GetComponent<BallSyncHost>());
    }

    [Fact]
    public void HostStreamsTheBallFasterWhenItMovesAndAtOnceOnAHit()
    {
        // Over 0.2 s in 5 ms steps a still ball yields 10 deltas, one per 20 ms.
        BRC_Football plugin = Load();
        Host.StartMatch();
        Rigidbody rb = BRC_Football.ballRb;
        int start = Deltas;
        Engine.Run(0.2f, 0.005f);
        int slow = Deltas - start;

        // At 6 m/s the waits halve: one 20 ms wait plus 18 of 10 ms fill 0.2 s, giving 19 deltas,
        // and the first carries the new velocity.
        rb.velocity = new Vector3(6f, 0f, 0f);
        start = Deltas;
        Engine.Run(0.2f, 0.005f);
        // The tick is chosen before each wait, so the first wait after the ball speeds up is still a slow one.
        Assert.Equal(10, slow);
        Assert.Equal(2 * slow - 1, Deltas - start);
        byte[] first = (byte[])Host.Sent("BRCBallDelta")[start];
        Near(rb.velocity, BallNetCodec.DecodeDelta(first, default(BallState)).vel);

        start = Deltas;
        // A hit from a non-player object sends nothing, while a player hit sends one delta at
        // once. After one physics step a collision of (0, 0, 10) has taken the velocity from (6,
        // 0, 0) to (6, 0, 2).
        Host.Ball.SendMessage("OnCollisionEnter", new Collision(new Vector3(0f, 0f, 10f), GameObject.Find("Wall") ?? new GameObject("Wall")));
        Assert.Equal(start, Deltas);
        Host.Ball.SendMessage("OnCollisionEnter", new Collision(new Vector3(0f, 0f, 10f), Host.Player));
        Assert.Equal(start + 1, Deltas);
        Engine.Step(0.02f);
        Near(new Vector3(6f, 0f, 2f), rb.velocity);

        // Pressing B starts a reset, and while it runs the host streams no deltas.
        Engine.PressKey(KeyCode.B);
        Engine.Step(0.005f);
        start = Deltas;
        Engine.Run(0.2f, 0.005f);
        Assert.True(plugin.resetting);
        Assert.Equal(start, Deltas);
    }

    [Fact]
    public void ClientBallChasesTheHostsStateAndSnapsWhenFarOff()
    {
        LoadAsClient();
        var client = Host.Ball.GetComponent<BallSyncClient>();
        BallNetCodec.Reset();
        // Sends one full state as host id 3 and then advances one 60 Hz frame.
        void Stream(Vector3 pos)
        {
            Host.SendBinary(3, "BRCBallDelta", BallNetCodec.EncodeDelta(new BallState { pos = pos, rot = Quaternion.identity }));
            Engine.Step(1f / 60f);
        }

        // The target is 2 m off. The loop runs at most 60 frames and stops early once Desync
        // reaches 1, and by then the ball must sit between 0.05 and 1 m from the target. Thirty
        // more frames bring Desync under 0.01.
        Vector3 near = Host.Ball.transform.position + new Vector3(2f, 0f, 0f);
        for (int i = 0; i < 60 && client.Desync < 1f; i++) Stream(near);
        Assert.InRange(Vector3.Distance(near, Host.Ball.transform.position), 0.05f, 1f);
        for (int i = 0; i < 30; i++) Stream(near);
        Assert.InRange(client.Desync, 0f, 0.01f);

        // A 20 m jump in the target drives Desync past 8 within 60 frames, and 30 more frames
        // settle the ball on the far point.
        Vector3 far = near + new Vector3(0f, 0f, 20f);
        for (int i = 0; i < 60 && client.Desync < 8f; i++) Stream(far);
        Assert.True(client.Desync > 8f);
        // The snap lands on the point rendered INTERP_DELAY back, between the last near and the
        // first far snapshot, and the chase covers the rest.
        Assert.InRange(Host.Ball.transform.position.z, near.z + 8f, far.z);
        for (int i = 0; i < 30; i++) Stream(far);
        Near(far, Host.Ball.transform.position);
    }

    [Fact]
    public void ClientKickIsPredictedAndSentAndTheHostAppliesIt()
    {
        LoadAsClient();
        BallNetCodec.Reset();
        // One still snapshot from host 3 gives the client a base state.
        Host.SendBinary(3, "BRCBallDelta", BallNetCodec.EncodeDelta(new BallState { pos = Host.Ball.transform.position, rot = Quaternion.identity }));
        // The same player hit delivered twice sends a single kick, (1, 0, 0) for a collision of
        // (4, 0, 0).
        var hit = new Collision(new Vector3(4f, 0f, 0f), Host.Player);
        Host.Ball.SendMessage("OnCollisionEnter", hit);
        Host.Ball.SendMessage("OnCollisionEnter", hit);
        Assert.Equal(Floats(1f, 0f, 0f), Host.Sent("BRCKick").Single());
        // Until the host answers, the prediction holds the kicked ball near the kick's velocity
        // against the host's snapshot of a still ball.
        Engine.Run(0.1f, 0.02f);
        Assert.InRange(BRC_Football.ballRb.velocity.x, 0.5f, 1.2f);

        // Reloaded as host, a kick from player 7 sends one delta at once, and after a step the
        // ball moves at the kick's (2, 1, 0).
        Load();
        Host.StartMatch();
        int start = Deltas;
        Host.SendBinary(7, "BRCKick", Floats(2f, 1f, 0f));
        Assert.Equal(start + 1, Deltas);
        Engine.Step(0.02f);
        Near(new Vector3(2f, 1f, 0f), BRC_Football.ballRb.velocity);

        // An 8-byte payload, a NaN and an infinity are all refused, so the velocity stays (2, 1,
        // 0).
        Host.SendBinary(7, "BRCKick", new byte[8]);
        Host.SendBinary(7, "BRCKick", Floats(float.NaN, 0f, 0f));
        Host.SendBinary(7, "BRCKick", Floats(0f, float.PositiveInfinity, 0f));
        Engine.Step(0.02f);
        Near(new Vector3(2f, 1f, 0f), BRC_Football.ballRb.velocity);
    }

    [Fact]
    public void ClientMirrorsTheHostsMatch()
    {
        LoadAsClient();
        // The score payload is red then blue, split on ';', and drawn in red and blue colour tags.
        Host.Send(3, "BRCScore", "3;2");
        Assert.StartsWith("<color=#ff5555>3</color>  -  <color=#5599ff>2</color>", Host.TextOf("ScoreUI"));
        Assert.Equal("RED  3", Host.TextOf("GoalUI_GoalTrigger_Red"));

        // The goal payload names the scorer and then both scores: the blue panel reads 3, its
        // first image is tinted blue, and the countdown shows 3.
        Host.Send(3, "BRCGoal", "Blue;3;3");
        Engine.Step(1f / 60f);
        Assert.Equal("BLUE  3", Host.TextOf("GoalUI_GoalTrigger_Blue"));
        Assert.True(GameObject.Find("GoalUI_GoalTrigger_Blue").GetComponentsInChildren<UnityEngine.UI.Image>()[0].color.b > 0.9f);
        Assert.Equal("3", Host.TextOf("CountdownUI"));
        // Countdown text follows the host's packets, the shown score updates when the countdown
        // ends, and over 4 s the client sends no countdown packet of its own.
        Host.Send(3, "BRCCountdown", "2");
        Assert.Equal("2", Host.TextOf("CountdownUI"));
        Host.Send(3, "BRCCountdownEnd", "GO!");
        Assert.StartsWith("<color=#ff5555>3</color>  -  <color=#5599ff>3</color>", Host.TextOf("ScoreUI"));
        Engine.Run(4f);
        Assert.Empty(Host.Sent("BRCCountdown"));

        // Entering a goal sends no goal packet, and the game-over payload sets the winner text and
        // the final red score.
        Host.Enter(Host.RedGoal);
        Assert.Empty(Host.Sent("BRCGoal"));
        Host.Send(3, "BRCGameOver", "Red;5;3");
        Assert.StartsWith("RED WINS!", Host.TextOf("ScoreUI"));
        Assert.Equal("RED  5", Host.TextOf("GoalUI_GoalTrigger_Red"));
        // B after game over asks the host for a new game exactly once.
        Engine.PressKey(KeyCode.B);
        Engine.Step(1f / 60f);
        Assert.Single(Host.Sent("BRCRequestNewGame"));

        // A new game zeroes both scores. A ball reset makes the ball kinematic for less than 0.5
        // s, and B during play sends one reset request.
        Host.Send(3, "BRCNewGame", "1");
        Assert.StartsWith("<color=#ff5555>0</color>  -  <color=#5599ff>0</color>", Host.TextOf("ScoreUI"));
        Assert.Equal("BLUE  0", Host.TextOf("GoalUI_GoalTrigger_Blue"));
        Engine.Run(0.5f);
        Host.Send(3, "BRCBallReset", "1");
        Assert.True(BRC_Football.ballRb.isKinematic);
        Engine.Run(0.5f);
        Assert.False(BRC_Football.ballRb.isKinematic);
        Engine.PressKey(KeyCode.B);
        Engine.Step(1f / 60f);
        Assert.Single(Host.Sent("BRCRequestReset"));
    }
}
