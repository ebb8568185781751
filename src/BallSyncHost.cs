using UnityEngine;
using System;
using System.Collections;

/// <summary>
/// Streams ball state. The loop runs on every peer but sends only while FootballNet.IsHost, so a
/// new host starts sending without a restart.
/// </summary>
public class BallSyncHost : MonoBehaviour
{
    private Rigidbody rb;
    private const float TICK_SLOW = 0.016f; // ~60Hz — fine for idle/slow ball
    private const float TICK_FAST = 0.008f; // ~120Hz — used when ball moving fast
    private const float FAST_SPEED_THRESHOLD = 5f;

    void Awake()
    {
        rb = BRC_Football.ballRb;
        if (rb == null)
            Debug.LogError("[BallSyncHost] ballRb is null on Awake.");
        else
            Debug.Log("[BallSyncHost] Initialized.");

        BallNetCodec.Reset();
        StartCoroutine(Loop());
    }

    IEnumerator Loop()
    {
        while (true)
        {
            // Adapt tick rate to ball speed
            float speed = rb != null ? rb.velocity.magnitude : 0f;
            // Speed is sampled before the wait. WaitForSeconds resolves no finer than one frame,
            // so the real send rate is capped by the frame rate.
            float tick = speed > FAST_SPEED_THRESHOLD ? TICK_FAST : TICK_SLOW;

            yield return new WaitForSeconds(tick);

            if (rb == null)
            {
                // The ball body may not exist yet, so it is looked up again on each tick.
                rb = BRC_Football.ballRb;
                continue;
            }
            if (!FootballNet.IsHost) continue;
            if (BRC_Football.Instance == null) continue;
            if (BRC_Football.Instance.resetting) continue;

            BroadcastState();
        }
    }

    public void BroadcastState()
    {
        if (rb == null) return;

        BallState state = new BallState
        {
            pos = rb.position,
            rot = rb.rotation,
            vel = rb.velocity,
            time = Time.time
        };

        ACNBridge.BroadcastBinary("BRCBallDelta", BallNetCodec.EncodeDelta(state));
    }

    // Called when a client kick is received
    // Applies force immediately and broadcasts updated state
    public void ApplyClientKick(Vector3 force)
    {
        if (rb == null) return;
        rb.AddForce(force, ForceMode.VelocityChange);
        // Broadcast right away
        BroadcastState();

        // Also broadcast again next frame to catch post-kick velocity
        StartCoroutine(BroadcastNextFrame());
    }

    IEnumerator BroadcastNextFrame()
    {
        yield return null; // wait one frame
        BroadcastState();
    }

    void OnCollisionEnter(Collision c)
    {
        if (!FootballNet.IsHost) return;
        if (rb == null) return;
        if (c.relativeVelocity.magnitude < 0.2f) return;
        string hitName = c.gameObject.name.ToLower();
        bool isPlayer = hitName.Contains("player") || hitName.Contains("character");
        if (!isPlayer) return;
        Debug.Log($"[BallSyncHost] Hit by: {c.gameObject.name} vel={c.relativeVelocity.magnitude:F2}");
        // The host answers a player hit with 0.2 times the relative velocity as an instant
        // velocity change.
        rb.AddForce(c.relativeVelocity * 0.2f, ForceMode.VelocityChange);
        // Host needs to broadcast immediately since clients are predicting
        // and waiting for this update to correct them
        BroadcastState();
        StartCoroutine(BroadcastNextFrame()); // catch post-impulse velocity too
    }
}
