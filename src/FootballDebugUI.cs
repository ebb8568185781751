/*
 * Draws an on-screen debug readout on each GUI pass: the local football role and player ID, then
 * the ball's position and velocity.
 */
using UnityEngine;

public class FootballDebugUI : MonoBehaviour
{
    void OnGUI()
    {
        GUI.Label(
            new Rect(10, 10, 400, 25),
            $"Football Role: {(FootballNet.IsHost ? "HOST" : "CLIENT")} | PlayerID: {FootballNet.LocalId}"
        );

        // The ?. leaves the value blank instead of throwing while no ball exists.
        GUI.Label(
            new Rect(10, 30, 400, 25),
            $"Ball Pos: {BRC_Football.ball?.transform.position}"
        );

        GUI.Label(
            new Rect(10, 50, 400, 25),
            $"Ball Vel: {BRC_Football.ballRb?.velocity}"
        );
    }
}
