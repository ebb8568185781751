/*
 * Drives the football plugin through match events and checks what the host can observe: bound
 * settings, log lines, packets it sent, label texts and the ball's position and velocity. Each
 * test begins with Load, usually followed by Host.StartMatch. It then feeds events through
 * Host.Enter on a goal or kill zone, Host.Send for incoming packets or a pressed key, and moves
 * time with Engine.Step for one 1/60 s frame or Engine.Run for many. Goal resets, countdowns and
 * new games take several frames, so their assertions come only after enough time has run.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using static World;

/// <summary>Jobs 1 to 7: load, scene detection, pitch set-up, goal, win, ball reset, bounds.</summary>
public class MatchTests
{
    /// <summary>
    /// The spot a reset puts the ball at: 1.2 above the pitch centre, against 2.2 when the respawn
    /// marker is gone.
    /// </summary>
    private static Vector3 Home => Host.PitchCenter + Vector3.up * 1.2f;

    [Fact]
    public void LoadBindsSettingsAndHooksIn()
    {
        BRC_Football plugin = Load();
        // The defaults passed here differ from the expected values, so these checks pass only if
        // Bind returns the entry the plugin already bound (B, true and 5).
        Assert.Equal(KeyCode.B, plugin.Config.Bind("Keybinds", "ResetBall", KeyCode.None).Value);
        Assert.True(plugin.Config.Bind("General", "EnableFootball", false).Value);
        Assert.Equal(5, plugin.Config.Bind("General", "ScoreLimit", 0).Value);
        Assert.Contains("[BRC-Football] Loaded", Log);
        Assert.True(FootballNet.IsHost);

        // Player 2's hello is accepted before any scene is loaded.
        Host.Send(2, "BRCHello", "2");
        Assert.Contains((ushort)2, FootballNet.Players);
        SceneManager.LoadScene("Square");
        Assert.Contains("[BRC-Football] Scene loaded: Square", Log);
    }

    [Fact]
    public void SceneDetectionPollsForABallThatAppearsLate()
    {
        Load(withBall: false);
        SceneManager.LoadScene("Square");
        // No ball exists for six seconds, and the log appears within 0.6 s of one appearing, so
        // detection keeps polling rather than checking only once.
        Engine.Run(6f);
        Assert.DoesNotContain("Initializing", Log);

        new GameObject("Football(Clone)").AddComponent<SphereCollider>();
        Engine.Run(0.6f);
        Assert.Contains("[BRC-Football] Initializing...", Log);
    }

    [Fact]
    public void SceneDetectionGivesUpWithoutBallOrWhenDisabled()
    {
        Load(withBall: false);
        SceneManager.LoadScene("Square");
        // With no ball, giving up happens after 10.5 s but no later than 11.5 s.
        Engine.Run(10.5f);
        Assert.DoesNotContain("mod inactive", Log);
        Engine.Run(1f);
        Assert.Contains("[BRC-Football] No football found, mod inactive.", Log);

        BRC_Football plugin = Load();
        // With the mod disabled, the same message appears within 1.1 s even though a ball exists,
        // and no Rigidbody is added to it.
        plugin.Config.Bind("General", "EnableFootball", true).Value = false;
        SceneManager.LoadScene("Square");
        Engine.Run(1.1f);
        Assert.Contains("No football found, mod inactive.", Log);
        Assert.Null(Host.Ball.GetComponent<Rigidbody>());
    }

    [Fact]
    public void PitchIsSetUpAroundTheBall()
    {
        Load();
        Object.Destroy(Host.Ball.GetComponent<Collider>());
        Host.StartMatch();

        Rigidbody rb = Host.Ball.GetComponent<Rigidbody>();
        Assert.Same(rb, BRC_Football.ballRb);
        Assert.Equal(0.7f, rb.mass);
        Assert.Equal(0.3f, Host.Ball.GetComponent<SphereCollider>().radius);
        // Set-up lifts the ball 2 above the pitch centre, higher than the 1.2 a later reset uses.
        Near(Host.PitchCenter + Vector3.up * 2f, Host.Ball.transform.position);
        Assert.True(rb.useGravity);
        Assert.NotNull(Host.Ball.GetComponent<BallSyncHost>());
        Assert.Null(Host.Ball.GetComponent<BallSyncClient>());

        Assert.Equal(GoalTeam.Red, Host.RedGoal.GetComponent<GoalTriggerWatcher>().team);
        Assert.Equal(GoalTeam.Blue, Host.BlueGoal.GetComponent<GoalTriggerWatcher>().team);
        Assert.Equal("RED  0", Host.TextOf("GoalUI_GoalTrigger_Red"));
        Assert.Equal("BLUE  0", Host.TextOf("GoalUI_GoalTrigger_Blue"));
        // The board shows red's score in #ff5555 and blue's in #5599ff, with a second smaller line
        // giving the limit of 5 and the reset key B.
        Assert.Equal("<color=#ff5555>0</color>  -  <color=#5599ff>0</color>\n<size=16>First to 5 • B to reset</size>", Host.TextOf("ScoreUI"));
        Assert.Equal("ResetUI", GameObject.Find("ScoreUI").transform.parent.name);
        // The countdown label is built at set-up but starts hidden: FindObjectsOfType with true
        // finds it, while GameObject.Find skips inactive objects and gives null.
        Transform countdown = Object.FindObjectsOfType<Transform>(true).Single(t => t.name == "CountdownUI");
        Assert.Equal("Countdown", countdown.parent.name);
        Assert.Null(GameObject.Find("CountdownUI"));

        Assert.Equal("1", Host.Sent("BRCHello").Single());
        Collider edge = GameObject.Find("footballedges_north").GetComponent<Collider>();
        // Collisions between the player and the pitch edge are ignored, but the player still
        // collides with the goal.
        Assert.True(Physics.GetIgnoreCollision(edge, Host.Player.GetComponent<Collider>()));
        Assert.False(Physics.GetIgnoreCollision(Host.RedGoal.GetComponent<Collider>(), Host.Player.GetComponent<Collider>()));
    }

    [Fact]
    public void GoalScoresThenCountsDownAndUnlocks()
    {
        BRC_Football plugin = Load();
        Host.StartMatch();
        Host.Enter(Host.RedGoal);
        // The goal payload reads team;red score;blue score, so Red;1;0 here and Blue;0;1 for the
        // blue win below.
        Assert.Equal("Red;1;0", Host.Sent("BRCGoal").Single());
        Assert.Equal("RED  1", Host.TextOf("GoalUI_GoalTrigger_Red"));
        Assert.StartsWith("<color=#ff5555>1</color>", Host.TextOf("ScoreUI"));
        // One frame later the red goal's image has turned red, with r above 0.9.
        Engine.Step(1f / 60f);
        Assert.True(GameObject.Find("GoalUI_GoalTrigger_Red").GetComponentsInChildren<Image>()[0].color.r > 0.9f);

        // A second entry while the goal's reset runs scores nothing.
        Host.Enter(Host.RedGoal);
        Assert.Single(Host.Sent("BRCGoal"));

        // After 0.55 s the ball is back at the pitch centre, still held, and the countdown shows
        // 3.
        Engine.Run(0.55f);
        Near(Host.PitchCenter, Host.Ball.transform.position);
        Assert.Equal("3", Host.TextOf("CountdownUI"));
        Assert.True(plugin.resetting);

        // After four more seconds the countdown has sent 3, 2, 1 and then GO!, hidden its label
        // and freed the ball.
        Engine.Run(4f);
        Assert.Equal(new object[] { "3", "2", "1" }, Host.Sent("BRCCountdown"));
        Assert.Equal("GO!", Host.Sent("BRCCountdownEnd").Single());
        Assert.Null(GameObject.Find("CountdownUI"));
        Assert.False(plugin.resetting);
        Assert.False(BRC_Football.ballRb.isKinematic);

        // Once the countdown ends, goals score again and the count rises to 2.
        Host.Enter(Host.RedGoal);
        Assert.Equal("Red;2;0", Host.Sent("BRCGoal").Last());
    }

    [Fact]
    public void WinEndsTheGameUntilANewOneStarts()
    {
        BRC_Football plugin = Load();
        Host.StartMatch();
        // Lowering the limit to 1 after set-up makes the next goal win at once, so BRCGameOver is
        // sent and no BRCGoal.
        plugin.Config.Bind("General", "ScoreLimit", 5).Value = 1;

        Host.Enter(Host.BlueGoal);
        Assert.Equal("Blue;0;1", Host.Sent("BRCGameOver").Single());
        Assert.Empty(Host.Sent("BRCGoal"));
        Assert.StartsWith("BLUE WINS!\n<size=16>Press B to play again</size>", Host.TextOf("ScoreUI"));
        // A win starts no countdown, and goals count for nothing until a new game begins.
        Engine.Run(2f);
        Assert.Empty(Host.Sent("BRCCountdown"));
        Host.Enter(Host.RedGoal);
        Assert.Empty(Host.Sent("BRCGoal"));

        // A new-game request from client 7 resets both scores and places the ball at Home.
        Host.Send(7, "BRCRequestNewGame", "1");
        Engine.Run(0.5f);
        Assert.Single(Host.Sent("BRCNewGame"));
        Assert.StartsWith("<color=#ff5555>0</color>  -  <color=#5599ff>0</color>", Host.TextOf("ScoreUI"));
        Assert.Equal("BLUE  0", Host.TextOf("GoalUI_GoalTrigger_Blue"));
        Near(Home, Host.Ball.transform.position);

        Host.Enter(Host.BlueGoal);
        Assert.Equal(2, Host.Sent("BRCGameOver").Count);
        // After a second win, the reset key starts a new game too, leaving the ball out of reset
        // and colliding again.
        Engine.PressKey(KeyCode.B);
        Engine.Run(0.5f);
        Assert.Equal(2, Host.Sent("BRCNewGame").Count);
        Assert.False(plugin.resetting);
        Assert.True(BRC_Football.ballRb.detectCollisions);
    }

    [Fact]
    public void BallResetsByKeyKillZoneFallAndClientRequest()
    {
        BRC_Football plugin = Load();
        Host.StartMatch();
        Rigidbody rb = BRC_Football.ballRb;
        Assert.NotNull(Host.KillZone.GetComponent<BallKillTrigger>());

        // The ball starts off-centre and moving; one frame after B it is at Home with zero
        // velocity, and one BRCBallReset has been sent.
        Host.Ball.transform.position = Host.PitchCenter + new Vector3(1f, 0f, 1f);
        rb.velocity = new Vector3(3f, 0f, 0f);
        Engine.PressKey(KeyCode.B);
        Engine.Step(1f / 60f);
        Near(Home, Host.Ball.transform.position);
        Assert.Equal(Vector3.zero, rb.velocity);
        Assert.True(plugin.resetting);
        Assert.Single(Host.Sent("BRCBallReset"));
        // The reset hold clears within 0.3 s and the ball is no longer kinematic.
        Engine.Run(0.3f);
        Assert.False(plugin.resetting);
        Assert.False(rb.isKinematic);

        Host.Ball.transform.position = Host.KillZone.transform.position;
        Host.Enter(Host.KillZone);
        Near(Home, Host.Ball.transform.position);
        Engine.Run(0.3f);

        // A ball 100 below the pitch is sent back to Home within one frame.
        Host.Ball.transform.position = Host.PitchCenter + Vector3.up * -100f;
        Engine.Step(1f / 60f);
        Near(Home, Host.Ball.transform.position);
        Engine.Run(0.3f);

        Host.Ball.transform.position = Host.PitchCenter;
        // A client's reset request acts at once, with no frame step. With the key, the kill zone
        // and the fall, that makes four reset packets.
        Host.Send(7, "BRCRequestReset", "1");
        Near(Home, Host.Ball.transform.position);
        Assert.Equal(4, Host.Sent("BRCBallReset").Count);

        // Without a respawn marker, the ball goes back above the spot where it started.
        Load();
        Object.Destroy(GameObject.Find("BallRespawn"));
        Host.StartMatch();
        Host.Ball.transform.position = Host.KillZone.transform.position;
        Host.Enter(Host.KillZone);
        Near(Host.PitchCenter + Vector3.up * 2.2f, Host.Ball.transform.position);
    }

    [Theory]
    [InlineData(6.2f, 0f, 3f, 0f, 5f, 0f, -3f, 0f)]
    [InlineData(-7f, 0f, -1f, 0f, -5f, 0f, 1f, 0f)]
    [InlineData(0f, 12f, 0f, 2f, 0f, 11f, 0f, -2f)]
    [InlineData(1f, -8f, 0.5f, -1f, 1f, -6.5f, 0.5f, 1f)]
    public void HostKeepsTheBallInsideTheTurnedPitch(float x, float z, float vx, float vz, float cx, float cz, float cvx, float cvz)
    {
        Load();
        Host.StartMatch();
        // Pitch coordinates are turned into world space by Host.PitchRotation, so the bounds must
        // hold along the pitch's own axes.
        Host.Ball.transform.position = Host.PitchCenter + Host.PitchRotation * new Vector3(x, 2f, z);
        BRC_Football.ballRb.velocity = Host.PitchRotation * new Vector3(vx, 0f, vz);
        Engine.Step(1f / 60f);
        Near(Host.PitchCenter + Host.PitchRotation * new Vector3(cx, 2f, cz), Host.Ball.transform.position);
        Near(Host.PitchRotation * new Vector3(cvx, 0f, cvz), BRC_Football.ballRb.velocity);
    }
}
