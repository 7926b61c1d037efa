// Stand-in for Unity's physics. No physics engine: a Rigidbody integrates velocity from its
// forces and gravity in each step, without collisions; collision ignores are recorded and
// answered; raycasts test the colliders' bounds.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }

    [Flags]
    public enum RigidbodyConstraints { None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126 }

    public static class Physics
    {
        private static readonly HashSet<(int, int)> s_ignored = new HashSet<(int, int)>();
        internal static readonly List<Rigidbody> s_bodies = new List<Rigidbody>();

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        /// <summary>When off, only Simulate moves the bodies (a physics manager drives it).</summary>
        public static bool autoSimulation { get; set; } = true;
        public static int defaultSolverIterations { get; set; } = 6;
        public const int DefaultRaycastLayers = -5;

        static Physics()
        {
            Player.s_physicsStep = dt => { if (autoSimulation) Simulate(dt); };
        }

        private static (int, int) Key(Object a, Object b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }

        public static void IgnoreCollision(Collider collider1, Collider collider2) => IgnoreCollision(collider1, collider2, true);

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore)
        {
            if (collider1 == null || collider2 == null) return;
            if (ignore) s_ignored.Add(Key(collider1, collider2)); else s_ignored.Remove(Key(collider1, collider2));
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2)
            => collider1 != null && collider2 != null && s_ignored.Contains(Key(collider1, collider2));

        /// <summary>
        /// Empty here, since bodies move their Transform directly. Unity pushes pending Transform
        /// changes into its physics scene.
        /// </summary>
        public static void SyncTransforms() { }

        /// <summary>Advances every awake, non-kinematic body by step seconds.</summary>
        public static void Simulate(float step)
        {
            long start = System.Diagnostics.Stopwatch.GetTimestamp();
            foreach (Rigidbody rb in s_bodies.ToArray())
                if (rb && rb.gameObject.activeInHierarchy) rb.Integrate(step);
            Profiling.Recorder.Sample("Physics.Simulate", start);
        }

        public static RaycastHit[] RaycastAll(Ray ray) => RaycastAll(ray, float.PositiveInfinity, DefaultRaycastLayers);
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance) => RaycastAll(ray, maxDistance, DefaultRaycastLayers);

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask)
        {
            var hits = new List<RaycastHit>();
            foreach (Collider c in Object.FindObjectsOfType<Collider>())
                if ((layerMask & (1 << c.gameObject.layer)) != 0 && c.Raycast(ray, out RaycastHit hit, maxDistance)) hits.Add(hit);
            return hits.ToArray();
        }
    }

    public class Rigidbody : Component
    {
        private Vector3 m_Force;
        private float m_Mass = 1f;

        public Rigidbody() { Physics.s_bodies.Add(this); }

        public float mass { get => m_Mass; set => m_Mass = Mathf.Max(value, 1e-7f); }
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public int solverIterations { get; set; } = Physics.defaultSolverIterations;
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public RigidbodyConstraints constraints { get; set; }
        public Vector3 inertiaTensor { get; set; } = Vector3.one;
        public Quaternion inertiaTensorRotation { get; set; } = Quaternion.identity;

        public Vector3 position { get => transform.position; set => transform.position = value; }

        /// <summary>
        /// Empty, as the stub keeps no centre of mass. Unity recomputes it from the colliders.
        /// </summary>
        public void ResetCenterOfMass() { }
        /// <summary>
        /// Unity derives this from the colliders and the mass. Here each axis simply equals the
        /// mass, so mass 2 gives (2, 2, 2).
        /// </summary>
        public void ResetInertiaTensor() { inertiaTensor = Vector3.one * mass; inertiaTensorRotation = Quaternion.identity; }

        public void AddForce(Vector3 force) => AddForce(force, ForceMode.Force);

        public void AddForce(Vector3 force, ForceMode mode)
        {
            switch (mode)
            {
                case ForceMode.Force: m_Force += force; break;
                case ForceMode.Acceleration: m_Force += force * mass; break;
                case ForceMode.Impulse: velocity += force / mass; break;
                case ForceMode.VelocityChange: velocity += force; break;
            }
        }

        /// <summary>One explicit Euler step: forces and gravity change the velocity, drag damps it, the body moves.</summary>
        internal void Integrate(float dt)
        {
            if (isKinematic) { m_Force = Vector3.zero; return; }
            Vector3 acceleration = m_Force / mass + (useGravity ? Physics.gravity : Vector3.zero);
            velocity = (velocity + acceleration * dt) * (1f / (1f + drag * dt));
            angularVelocity = angularVelocity * (1f / (1f + angularDrag * dt));
            if ((constraints & RigidbodyConstraints.FreezePositionX) != 0) velocity = new Vector3(0f, velocity.y, velocity.z);
            if ((constraints & RigidbodyConstraints.FreezePositionY) != 0) velocity = new Vector3(velocity.x, 0f, velocity.z);
            if ((constraints & RigidbodyConstraints.FreezePositionZ) != 0) velocity = new Vector3(velocity.x, velocity.y, 0f);
            transform.position += velocity * dt;
            // Only setting all three FreezeRotation flags stops the spin here. A single one, such
            // as FreezeRotationY, which Unity applies to its own axis, does nothing.
            if (angularVelocity.sqrMagnitude > 0f && (constraints & RigidbodyConstraints.FreezeRotation) != RigidbodyConstraints.FreezeRotation)
                transform.rotation = Quaternion.AngleAxis(angularVelocity.magnitude * dt * Mathf.Rad2Deg, angularVelocity) * transform.rotation;
            m_Force = Vector3.zero;
        }

        internal override void OnDestroying() => Physics.s_bodies.Remove(this);
    }

    /// <summary>
    /// A joint only holds its settings: Integrate never reads them, so connected bodies move
    /// independently and no joint ever breaks, unlike Unity.
    /// </summary>
    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
        public float breakForce { get; set; } = float.PositiveInfinity;
    }

    public class FixedJoint : Joint { }
}
