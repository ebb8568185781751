/*
 * Snapshot of a ball's position, rotation, velocity and a time value.
 */
using UnityEngine;

public struct BallState
{
    public Vector3 pos;
    public Quaternion rot;
    public Vector3 vel;
    public float time;
}
