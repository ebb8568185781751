// Stand-in for the Unity engine's physics types. There is no simulation: a body moves only when
// it is told to, a force changes its velocity at the next physics step (after FixedUpdate), and a
// contact is delivered by the host's side through GameObject.SendMessage.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode { Impulse, VelocityChange }
    public enum CollisionDetectionMode { Discrete, ContinuousDynamic }
    public enum RigidbodyInterpolation { None, Interpolate }

    public class Rigidbody : Component
    {
        public float mass = 1f;
        public Vector3 velocity;
        public Vector3 angularVelocity;
        private Vector3 pendingVelocity;
        public bool isKinematic;
        public bool useGravity = true;
        public bool detectCollisions = true;
        public CollisionDetectionMode collisionDetectionMode;
        public RigidbodyInterpolation interpolation;

        public Vector3 position { get { return transform.position; } set { transform.position = value; } }
        public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }

        public void AddForce(Vector3 force, ForceMode mode)
        {
            pendingVelocity += mode == ForceMode.Impulse ? force / mass : force;
        }

        internal void ApplyForces()
        {
            velocity += pendingVelocity;
            pendingVelocity = Vector3.zero;
        }

        public void MovePosition(Vector3 p) { position = p; }
        public void MoveRotation(Quaternion r) { rotation = r; }
    }

    public class Collider : Component
    {
        public bool isTrigger;
        public Rigidbody attachedRigidbody => GetComponent<Rigidbody>();
    }

    public class SphereCollider : Collider
    {
        public float radius = 0.5f;
    }

    public class Collision
    {
        public Collision(Vector3 relativeVelocity, GameObject gameObject)
        {
            this.relativeVelocity = relativeVelocity;
            this.gameObject = gameObject;
        }

        public Vector3 relativeVelocity { get; }
        public GameObject gameObject { get; }
    }

    public static class Physics
    {
        internal static readonly HashSet<(Collider, Collider)> ignored = new HashSet<(Collider, Collider)>();
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);

        // Transforms are the only truth here, so there is nothing to push.
        public static void SyncTransforms() { }

        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true)
        {
            if (ignore) { ignored.Add((a, b)); ignored.Add((b, a)); }
            else { ignored.Remove((a, b)); ignored.Remove((b, a)); }
        }

        public static bool GetIgnoreCollision(Collider a, Collider b) => ignored.Contains((a, b));
    }
}
