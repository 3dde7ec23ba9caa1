// Stand-in for the game engine's colliders, rigidbody and joints (UnityEngine): shapes for the query stand-in; bodies keep their values, nothing is simulated; see README.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum RigidbodyInterpolation { None = 0, Interpolate = 1, Extrapolate = 2 }
    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64,
        FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126
    }

    public class PhysicsMaterial : Object
    {
        public PhysicsMaterial() { }
    }

    public struct ContactPoint
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
    }

    public class Collider : Component
    {
        static readonly List<Collider> s_All = new();
        static bool s_Prune;
        public Collider() { s_All.Add(this); }
        internal static List<Collider> All()
        {
            if (s_Prune) { s_All.RemoveAll(c => c.m_Destroyed); s_Prune = false; }
            var list = new List<Collider>(s_All.Count);
            foreach (var c in s_All) if (!c.m_Destroyed) list.Add(c); else s_Prune = true;
            return list;
        }

        bool m_Enabled = true;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isTrigger { get; set; }
        public float contactOffset { get; set; } = 0.01f;
        public PhysicsMaterial sharedMaterial { get; set; }
        public Rigidbody attachedRigidbody => m_GameObject?.GetComponentInParent<Rigidbody>(true);
        public LowLevelPhysics.GeometryHolder GeometryHolder => new(this);

        // World shape of this collider when its transform is at position/rotation (scale from the transform).
        internal virtual bool TryShapeAt(Vector3 position, Quaternion rotation, out PhysicsShape shape) { shape = default; return false; }
        internal bool TryWorldShape(out PhysicsShape shape)
        {
            var t = transform;
            return TryShapeAt(t.position, t.rotation, out shape);
        }
        internal Vector3 Scale => transform.lossyScale;
        static Vector3 Abs(Vector3 v) => new(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));
        internal static float MaxAbs(Vector3 v) => Math.Max(Math.Abs(v.x), Math.Max(Math.Abs(v.y), Math.Abs(v.z)));
        internal static PhysicsShape ScaledBox(Vector3 position, Quaternion rotation, Vector3 scale, Vector3 center, Vector3 size)
            => PhysicsShape.Box(position + rotation * Vector3.Scale(center, scale), rotation, Abs(Vector3.Scale(size, scale)) * 0.5f);

        public Bounds bounds => enabled && m_GameObject != null && m_GameObject.activeInHierarchy && TryWorldShape(out var s) ? s.Aabb : new Bounds(Vector3.zero, Vector3.zero);
        public Vector3 ClosestPoint(Vector3 position) => TryWorldShape(out var s) ? s.ClosestPoint(position) : position;
        public Vector3 ClosestPointOnBounds(Vector3 position) => bounds.ClosestPoint(position);
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!enabled || m_GameObject == null || !m_GameObject.activeInHierarchy || !TryWorldShape(out var s)) return false;
            if (!s.Cast(ray.origin, ray.direction, maxDistance, out hitInfo)) return false;
            hitInfo.m_Collider = this;
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override bool TryShapeAt(Vector3 position, Quaternion rotation, out PhysicsShape shape)
        {
            shape = ScaledBox(position, rotation, Scale, center, size);
            return true;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override bool TryShapeAt(Vector3 position, Quaternion rotation, out PhysicsShape shape)
        {
            Vector3 s = Scale;
            shape = PhysicsShape.Sphere(position + rotation * Vector3.Scale(center, s), radius * MaxAbs(s));
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        // Axis of the capsule: 0 = X, 1 = Y, 2 = Z.
        public int direction { get; set; } = 1;
        internal override bool TryShapeAt(Vector3 position, Quaternion rotation, out PhysicsShape shape)
        {
            Vector3 s = Scale;
            int ax = Math.Clamp(direction, 0, 2);
            float along = Math.Abs(s[ax]);
            float across = 0f;
            for (int i = 0; i < 3; i++) if (i != ax) across = Math.Max(across, Math.Abs(s[i]));
            float r = radius * across;
            float halfCore = Math.Max(0f, height * along * 0.5f - r);
            Vector3 axis = Vector3.zero; axis[ax] = 1f;
            Vector3 c = position + rotation * Vector3.Scale(center, s);
            Vector3 a = rotation * axis * halfCore;
            shape = PhysicsShape.Capsule(c - a, c + a, r);
            return true;
        }
    }

    /// <summary>
    /// This collider has no shape here, so its bounds stay empty and raycasts never hit it, unlike
    /// a terrain collider in Unity.
    /// </summary>
    public class TerrainCollider : Collider { }

    public class Rigidbody : Component
    {
        static readonly List<Rigidbody> s_All = new();
        public Rigidbody() { s_All.Add(this); }
        // End of a physics step: accumulated forces are spent.
        internal static void EndStep()
        {
            s_All.RemoveAll(b => b.m_Destroyed);
            foreach (var b in s_All) b.m_AccumulatedForce = Vector3.zero;
        }
        Vector3 m_AccumulatedForce;
        /// <summary>
        /// Setting position or rotation writes the transform at once here; in Unity, setting
        /// Rigidbody.position moves the body, and the transform follows only after the next physics
        /// step.
        /// </summary>
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// Velocity is only stored here: nothing moves the body by it or applies gravity, as
        /// Unity's simulation does.
        /// </summary>
        public Vector3 linearVelocity { get; set; }
        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public bool detectCollisions { get; set; } = true;
        public RigidbodyConstraints constraints { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        bool m_Sleeping;
        public void WakeUp() => m_Sleeping = false;

        // Impulses change the velocity at once; forces accumulate until the end of the physics step (read by GetAccumulatedForce).
        public void AddForce(Vector3 force) => AddForce(force, ForceMode.Force);
        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (isKinematic) return;
            m_Sleeping = false;
            switch (mode)
            {
                case ForceMode.Force: m_AccumulatedForce += force; break;
                case ForceMode.Acceleration: m_AccumulatedForce += force * mass; break;
                case ForceMode.Impulse: linearVelocity += mass > 0f ? force / mass : Vector3.zero; break;
                case ForceMode.VelocityChange: linearVelocity += force; break;
            }
        }
        public Vector3 GetAccumulatedForce() => m_AccumulatedForce;
        public Vector3 GetAccumulatedForce(float step) => m_AccumulatedForce;
    }

    /// <summary>
    /// Joints here only hold their values and constrain no bodies, unlike Unity joints.
    /// </summary>
    public class Joint : Component
    {
        public Vector3 anchor { get; set; }
    }
    public class ConfigurableJoint : Joint { }

    public class Collision
    {
        internal ContactPoint[] m_Contacts = Array.Empty<ContactPoint>();
        public int contactCount => m_Contacts.Length;
        public ContactPoint GetContact(int index) => m_Contacts[index];
        public Collider collider { get; internal set; }
        /// <summary>
        /// This is always the collider's own object here; Unity returns the object of the
        /// collider's attached Rigidbody when there is one.
        /// </summary>
        public GameObject gameObject => collider != null ? collider.gameObject : null;
        public Vector3 relativeVelocity { get; internal set; }
    }
}
