/*
 * Checks the debug views, the client's handling of a delta where nothing changed, and teardown
 * when the plugin's object is destroyed. Each test loads a fresh world, acts through Host and
 * Engine, and reads on-screen labels, object text and sent packets.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using static World;

/// <summary>Job 15, the client's first delta on a still ball, and job 16.</summary>
public class PartsTests
{
    [Fact]
    public void DebugViewsShowRoleAndBallAndFaceTheCamera()
    {
        // Before a match the ball labels are empty, the role line shows HOST for the single player
        // id 1, and the run log records that the multiplayer assembly and client type were found.
        Load();
        Engine.Step(1f / 60f);
        Assert.Equal(new[] { "Football Role: HOST | PlayerID: 1", "Ball Pos: ", "Ball Vel: " }, Engine.Labels);
        Assert.Contains("[ACN-TRACE] BombRushMP Assembly FOUND", WholeRunLog);
        Assert.Contains("[NET TYPE] BombRushMP.Plugin.ClientController", WholeRunLog);

        Host.StartMatch();
        Assert.Equal("Ball Pos: " + Host.Ball.transform.position, Engine.Labels[1]);
        Assert.Equal(RenderMode.ScreenSpaceOverlay, GameObject.Find("DebugUI").GetComponent<Canvas>().renderMode);
        Assert.StartsWith("ROLE: HOST\nPlayers: 0\nLocalID: 1\nBallY: 36.00\n", Host.TextOf("DebugUI"));

        // Goal panels float 2.5 units above their goal, and, like the score text, their forward
        // axis points straight away from the camera.
        Transform panel = GameObject.Find("GoalUI_GoalTrigger_Red").transform;
        Near(Host.RedGoal.transform.position + Vector3.up * 2.5f, panel.position);
        foreach (Transform t in new[] { panel, GameObject.Find("ScoreUI").transform })
        {
            Vector3 toCamera = (Camera.main.transform.position - t.position).normalized;
            Near(-toCamera, t.rotation * Vector3.forward);
        }
    }

    [Fact]
    public void FirstDeltaOnAStillBallLeavesTheClientBallInPlace()
    {
        LoadAsClient();
        Vector3 before = Host.Ball.transform.position;
        var still = new BallState { pos = before, rot = BRC_Football.ballRb.rotation };
        // Reset followed by one encode primes the codec, so a second encode of the same state
        // carries no changed vectors, and thirty of these must leave the ball where it was.
        BallNetCodec.Reset();
        BallNetCodec.EncodeDelta(still);
        byte[] nothingChanged = BallNetCodec.EncodeDelta(still);
        for (int i = 0; i < 30; i++)
        {
            Host.SendBinary(3, "BRCBallDelta", nothingChanged);
            Engine.Step(1f / 60f);
        }
        Near(before, Host.Ball.transform.position);
    }

    [Fact]
    public void UnloadAnnouncesLeavingAndClearsUp()
    {
        Load();
        Host.StartMatch();
        // Destroying the plugin sends one bye carrying local id 1 and removes the ball, the score,
        // goal and debug UI, and the bridge handlers.
        Object.Destroy(Host.Plugin.gameObject);
        Engine.Step(1f / 60f);
        Assert.Equal("1", Host.Sent("BRCBye").Single());
        Assert.Null(BRC_Football.ball);
        Assert.Null(GameObject.Find("ScoreUI"));
        Assert.Null(GameObject.Find("GoalUI_GoalTrigger_Red"));
        Assert.Null(GameObject.Find("DebugUI"));
        Assert.Null(ACNBridge.OnEvent);

        // After that, a hello from a new player and a scene load send nothing further.
        int sent = Host.Client.Sent.Count;
        Host.Send(2, "BRCHello", "2");
        UnityEngine.SceneManagement.SceneManager.LoadScene("Square");
        Engine.Run(4f);
        Assert.Equal(sent, Host.Client.Sent.Count);
    }
}
