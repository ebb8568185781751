using System;
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Client-side ball: interpolates host snapshots INTERP_DELAY behind local time and predicts local
/// kicks until the next snapshot arrives.
/// </summary>
public class BallSyncClient : MonoBehaviour
{
    private Rigidbody rb;
    private Queue<Snapshot> buffer = new Queue<Snapshot>();

    // Interpolation delay: the client renders slightly in the past so that
    // it usually has two snapshots to interpolate between.
    private const float INTERP_DELAY = 0.033f;
    private const float HARD_SNAP_THRESHOLD = 8.0f;
    private const float FAST_CATCHUP_THRESHOLD = 1.0f;
    private const float MAX_CATCHUP_LERP = 40.0f;
    private const float MIN_CATCHUP_LERP = 15.0f;
    private const float VEL_LERP = 20.0f;
    private const float CLIENT_COLLIDER_RADIUS_MULTIPLIER = 1.35f;
    /// <summary>
    /// Extra trigger at 1.35 times the ball's sphere radius (0.3 fallback, giving 0.405), so player
    /// contact is entered before the solid colliders touch.
    /// </summary>
    private SphereCollider ghostTrigger;

    // Prediction
    private bool isPredicting = false;
    private Vector3 predictedVel = Vector3.zero;
    private float predictionAge = 0f;
    private const float PREDICTION_BLEND_OUT = 0.25f;
    private float lastKickTime = 0f;
    private const float KICK_COOLDOWN = 0.1f;
    public float Desync { get; private set; }
    void Awake()
    {
        rb = BRC_Football.ballRb;
        if (rb == null) Debug.LogError("[BallSyncClient] ballRb is null on Awake.");
        else Debug.Log("[BallSyncClient] Initialized.");
        SetupGhostCollider();
    }

    void SetupGhostCollider()
    {
        if (rb == null) return;
        // Read before AddComponent, so it returns the existing collider and not the new trigger.
        var visualCol = GetComponent<SphereCollider>();
        float radius = visualCol != null ? visualCol.radius : 0.3f;
        ghostTrigger = gameObject.AddComponent<SphereCollider>();
        ghostTrigger.radius = radius * CLIENT_COLLIDER_RADIUS_MULTIPLIER;
        ghostTrigger.isTrigger = true;
        Debug.Log($"[BallSyncClient] Ghost trigger radius={ghostTrigger.radius:F3}");
    }

    public void OnBinary(string name, byte[] data)
    {
        if (name != "BRCBallDelta") return;
        // Deltas apply on top of the newest snapshot. With an empty buffer the base is the body's
        // own state, so omitted fields keep the ball where it is.
        var baseState = buffer.Count > 0 ? SnapshotToState(PeekLast()) : new BallState { pos = rb.position, rot = rb.rotation, vel = rb.velocity };
        var serverState = BallNetCodec.DecodeDelta(data, baseState);
        buffer.Enqueue(new Snapshot {
            pos = serverState.pos,
            rot = serverState.rot,
            vel = serverState.vel,
            receivedTime = Time.time
        });
        while (buffer.Count > 30) buffer.Dequeue();
        // Any snapshot ends prediction, including one sent before the host saw the kick.
        if (isPredicting)
        {
            // New snapshot arrived while predicting — stop predicting
            isPredicting = false;
            predictionAge = 0f;
        }
    }


    public Vector3 GetTargetPos()
    {
        // Vector3.zero doubles as "nothing received yet".
        if (buffer.Count == 0) return Vector3.zero;
        return PeekLast().pos;
    }

    void FixedUpdate()
    {
        if (rb == null || FootballNet.IsHost) return;
        if (buffer.Count < 1) return;

        // Target time is in the past by INTERP_DELAY
        // This gives us a stable recent history to interpolate between
        float targetTime = Time.time - INTERP_DELAY;

        // Drop old snapshots but always keep at least 2 for interpolation
        // ONLY drop if we have 3+ (so we always have at least 2 to interp between), and only while
        // the next one is no newer than targetTime, so the oldest two bracket it
        while (buffer.Count > 2 && buffer.ElementAt(1).receivedTime <= targetTime)
            buffer.Dequeue();

        Vector3 newPos;
        Quaternion newRot;
        Vector3 newVel;

        if (buffer.Count >= 2)
        {
            // Interpolate between the two oldest snapshots
            var snaps = buffer.ToArray();
            var snapA = snaps[0]; // older
            var snapB = snaps[1]; // newer

            float span = snapB.receivedTime - snapA.receivedTime;
            // Equal arrival times give span 0; t = 1 then takes the newer snapshot.
            float t = span > 0f
                ? (targetTime - snapA.receivedTime) / span
                : 1f;

            // If t > 1 we've run out of buffer — extrapolate from the newer snapshot
            if (t > 1.0f)
            {
                // Extrapolation is capped at 0.2 s, so at 10 m/s the ball runs at most 2 m past
                // the last snapshot.
                float timeSinceB = Mathf.Clamp(targetTime - snapB.receivedTime, 0f, 0.2f);
                newPos = snapB.pos + snapB.vel * timeSinceB;
                newRot = snapB.rot;
                newVel = snapB.vel;
                if (snapB.vel.y > 0.1f || snapB.pos.y > 1.0f)
                    newPos += 0.5f * Physics.gravity * timeSinceB * timeSinceB;
            }
            else
            {
                t = Mathf.Clamp01(t);
                newPos = Vector3.Lerp(snapA.pos, snapB.pos, t);
                newRot = Quaternion.Slerp(snapA.rot, snapB.rot, t);
                newVel = Vector3.Lerp(snapA.vel, snapB.vel, t);
            }
        }
        else
        {
            // Only one snapshot available — extrapolate forward
            var snap = PeekLast();
            float timeSinceSnap = Mathf.Clamp(targetTime - snap.receivedTime, 0f, 0.2f);
            newPos = snap.pos + snap.vel * timeSinceSnap;
            newRot = snap.rot;
            newVel = snap.vel;

            if (snap.vel.y > 0.1f || snap.pos.y > 1.0f)
                newPos += 0.5f * Physics.gravity * timeSinceSnap * timeSinceSnap;
        }

        // Prediction blend — smoothly hand off from predicted vel to host vel
        // isPredicting is set when a local kick is detected and cleared when
        // a fresh snapshot arrives
        if (isPredicting)
        {
            predictionAge += Time.fixedDeltaTime;
            // Blend falls from 1 to 0 over PREDICTION_BLEND_OUT; at predictionAge 0.125 s, half
            // the velocity is predicted.
            float blend = 1.0f - Mathf.Clamp01(predictionAge / PREDICTION_BLEND_OUT);
            newVel = Vector3.Lerp(newVel, predictedVel, blend);
        }

        float errorDist = Vector3.Distance(rb.position, newPos);
        Desync = errorDist;

        // Beyond 8 m the body is teleported; smaller errors are chased smoothly.
        if (errorDist > HARD_SNAP_THRESHOLD)
        {
            rb.position = newPos;
            rb.rotation = newRot;
            rb.velocity = newVel;
        }
        else
        {
            // Error 0 gives rate 15 and error of 1 m or more gives 40; at a 0.02 s step that moves
            // 30% to 80% of the gap per step.
            float normalized = Mathf.InverseLerp(0f, FAST_CATCHUP_THRESHOLD, errorDist);
            float catchupLerp = Mathf.Lerp(MIN_CATCHUP_LERP, MAX_CATCHUP_LERP, normalized);
            rb.MovePosition(Vector3.Lerp(rb.position, newPos, catchupLerp * Time.fixedDeltaTime));
            rb.MoveRotation(Quaternion.Slerp(rb.rotation, newRot, catchupLerp * Time.fixedDeltaTime));
            rb.velocity = Vector3.Lerp(rb.velocity, newVel, VEL_LERP * Time.fixedDeltaTime);
        }
    }

    private void PredictAndSendKick(Vector3 relativeVelocity, float multiplier)
    {
        Vector3 force = relativeVelocity * multiplier;
        if (rb != null)
        {
            rb.AddForce(force, ForceMode.VelocityChange);
            // The force reaches rb.velocity only at the next physics step, so it is added here.
            predictedVel = rb.velocity + force;
            isPredicting = true;
            predictionAge = 0f;
        }
        SendKick(force);
        // One timestamp serves both the collision and trigger paths, so a single contact sends at
        // most one kick per 0.1 s.
        lastKickTime = Time.time;
    }

    void OnCollisionEnter(Collision c)
    {
        if (FootballNet.IsHost) return;
        if (Time.time - lastKickTime < KICK_COOLDOWN) return;
        if (c.relativeVelocity.magnitude < 0.2f) return;
        // Players are recognised only by "player" or "character" in the object name.
        string hitName = c.gameObject.name.ToLower();
        bool isPlayer = hitName.Contains("player") || hitName.Contains("character");
        if (!isPlayer) return;
        Debug.Log($"[BallSyncClient] Collision: {c.gameObject.name} vel={c.relativeVelocity.magnitude:F2}");
        PredictAndSendKick(c.relativeVelocity, 0.25f);
    }

    void OnTriggerEnter(Collider other)
    {
        if (FootballNet.IsHost) return;
        if (rb == null) return;
        if (Time.time - lastKickTime < KICK_COOLDOWN) return;
        string otherName = other.gameObject.name.ToLower();
        bool isPlayer = otherName.Contains("player") || otherName.Contains("character");
        if (!isPlayer) return;
        Rigidbody otherRb = other.attachedRigidbody;
        if (otherRb == null) return;
        Vector3 relativeVelocity = otherRb.velocity - rb.velocity;
        if (relativeVelocity.magnitude < 0.5f) return;
        Debug.Log($"[BallSyncClient] Ghost trigger: {other.gameObject.name} relVel={relativeVelocity.magnitude:F2}");
        PredictAndSendKick(relativeVelocity, 0.25f);
    }

    public void SendKick(Vector3 force)
    {
        // Three floats in x, y, z order, in BitConverter's machine byte order; the receiver must
        // read the same layout.
        byte[] data = new byte[12];
        Buffer.BlockCopy(BitConverter.GetBytes(force.x), 0, data, 0, 4);
        Buffer.BlockCopy(BitConverter.GetBytes(force.y), 0, data, 4, 4);
        Buffer.BlockCopy(BitConverter.GetBytes(force.z), 0, data, 8, 4);
        ACNBridge.BroadcastBinary("BRCKick", data);
    }

    private Snapshot PeekLast()
    {
        Snapshot last = default;
        foreach (var s in buffer) last = s;
        return last;
    }

    private BallState SnapshotToState(Snapshot s)
    {
        return new BallState { pos = s.pos, rot = s.rot, vel = s.vel };
    }

    private struct Snapshot
    {
        public Vector3 pos;
        public Quaternion rot;
        public Vector3 vel;
        /// <summary>
        /// Local arrival time. BallState.time is never encoded, so interpolation runs on arrival
        /// spacing.
        /// </summary>
        public float receivedTime;
    }
}
