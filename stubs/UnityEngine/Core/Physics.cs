// Stand-in for the game engine's physics queries (UnityEngine.Physics): answered from enabled colliders on active objects as their world shapes (boxes, spheres, capsules, mesh triangles); no simulation; see README.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct RaycastHit
    {
        internal Vector3 m_Point, m_Normal, m_Barycentric;
        internal float m_Distance;
        internal int m_TriangleIndex;
        internal Collider m_Collider;
        public Vector3 point { get => m_Point; set => m_Point = value; }
        public Vector3 normal { get => m_Normal; set => m_Normal = value; }
        public float distance { get => m_Distance; set => m_Distance = value; }
        public Vector3 barycentricCoordinate { get => m_Barycentric; set => m_Barycentric = value; }
        public Collider collider => m_Collider;
        /// <summary>
        /// Always gives the collider's own transform, even when the collider has an attached
        /// rigidbody; Unity gives the rigidbody's transform in that case.
        /// </summary>
        public Transform transform => m_Collider != null ? m_Collider.transform : null;
        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;
        /// <summary>
        /// These settings are only stored: nothing here simulates, so they change no query result.
        /// </summary>
        public static Vector3 gravity { get; set; } = new(0f, -9.81f, 0f);
        public static float defaultContactOffset { get; set; } = 0.01f;
        public static bool autoSyncTransforms { get; set; }
        /// <summary>
        /// These are constants, so code cannot switch them as it can Unity's settable
        /// Physics.queriesHitTriggers and Physics.queriesHitBackfaces. As a result, UseGlobal
        /// always includes triggers, and mesh ray casts never hit back faces.
        /// </summary>
        internal const bool queriesHitTriggers = true, queriesHitBackfaces = false;

        /// <summary>
        /// Ignored pairs and layers are only recorded and read back; no query consults them. In
        /// Unity they stop contacts between those colliders during simulation, which this stub does
        /// not run.
        /// </summary>
        static readonly HashSet<(int, int)> s_IgnoredPairs = new();
        static readonly bool[,] s_IgnoredLayers = new bool[32, 32];

        // Transforms are read live by every query, so there is nothing to sync.
        public static void SyncTransforms() { }

        public static void IgnoreCollision(Collider collider1, Collider collider2) => IgnoreCollision(collider1, collider2, true);
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore)
        {
            if (collider1 == null || collider2 == null) return;
            var key = PairKey(collider1, collider2);
            if (ignore) s_IgnoredPairs.Add(key); else s_IgnoredPairs.Remove(key);
        }
        public static bool GetIgnoreCollision(Collider collider1, Collider collider2)
            => collider1 != null && collider2 != null && s_IgnoredPairs.Contains(PairKey(collider1, collider2));
        static (int, int) PairKey(Collider a, Collider b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }
        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true) { s_IgnoredLayers[layer1, layer2] = ignore; s_IgnoredLayers[layer2, layer1] = ignore; }
        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => s_IgnoredLayers[layer1 & 31, layer2 & 31];

        // Meshes need no cooking here: mesh colliders read their mesh when queried.
        public static void BakeMesh(EntityId meshID, bool convex) { }
        public static void BakeMesh(int meshID, bool convex) { }

        // ---- candidate colliders ---------------------------------------------------------------
        internal static IEnumerable<(Collider c, PhysicsShape s)> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            foreach (var c in Collider.All())
            {
                if (!c.enabled || c.isTrigger && !triggers) continue;
                var g = c.gameObject;
                if (g == null || !g.activeInHierarchy || (layerMask & (1 << g.layer)) == 0) continue;
                if (!InDefaultPhysicsScene(g)) continue;
                if (!c.TryWorldShape(out var s)) continue;
                yield return (c, s);
            }
        }
        static bool InDefaultPhysicsScene(GameObject g)
        {
            var d = g.scene.Data;
            return d == null || (d.PhysicsMode & LocalPhysicsMode.Physics3D) == 0;
        }

        // ---- rays ------------------------------------------------------------------------------
        static List<RaycastHit> RayHits(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1e-12f) return hits;
            Vector3 d = direction.normalized;
            foreach (var (c, s) in Candidates(layerMask, q))
                if (s.Cast(origin, d, maxDistance, out var h)) { h.m_Collider = c; hits.Add(h); }
            // Hits are sorted nearest first. The All variants therefore come back in order, and
            // the NonAlloc variants keep the nearest hits when the buffer is short. Unity
            // guarantees no order for these results.
            hits.Sort((a, b) => a.m_Distance.CompareTo(b.m_Distance));
            return hits;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = RayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }
        public static bool Raycast(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => RayHits(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => RayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        static int Fill<T>(List<T> hits, T[] results)
        {
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(RayHits(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction), results);
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(RayHits(origin, direction, maxDistance, layerMask, queryTriggerInteraction), results);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Linecast(start, end, out _, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 d = end - start;
            return Raycast(start, d, out hitInfo, d.magnitude, layerMask, queryTriggerInteraction);
        }

        // ---- sweeps -----------------------------------------------------------------------------
        static List<RaycastHit> SweepHits(PhysicsShape query, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1e-12f) return hits;
            Vector3 d = direction.normalized;
            foreach (var (c, s) in Candidates(layerMask, q))
                if (PhysicsShape.Sweep(query, d, maxDistance, s, out var h)) { h.m_Collider = c; hits.Add(h); }
            hits.Sort((a, b) => a.m_Distance.CompareTo(b.m_Distance));
            return hits;
        }
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(SweepHits(PhysicsShape.Sphere(origin, radius), direction, maxDistance, layerMask, queryTriggerInteraction), results);
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => SweepHits(PhysicsShape.Sphere(origin, radius), direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        public static RaycastHit[] BoxCastAll(Vector3 center, Vector3 halfExtents, Vector3 direction, Quaternion orientation = default, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => SweepHits(PhysicsShape.Box(center, Fix(orientation), halfExtents), direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        public static RaycastHit[] CapsuleCastAll(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => SweepHits(PhysicsShape.Capsule(point1, point2, radius), direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        // ---- overlaps --------------------------------------------------------------------------
        static List<Collider> Overlapping(PhysicsShape query, int layerMask, QueryTriggerInteraction q)
        {
            var r = new List<Collider>();
            foreach (var (c, s) in Candidates(layerMask, q))
                if (PhysicsShape.Overlap(query, s)) r.Add(c);
            return r;
        }
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlapping(PhysicsShape.Sphere(position, radius), layerMask, queryTriggerInteraction).ToArray();
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlapping(PhysicsShape.Box(center, Fix(orientation), halfExtents), layerMask, queryTriggerInteraction).ToArray();
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation = default, int mask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Overlapping(PhysicsShape.Box(center, Fix(orientation), halfExtents), mask, queryTriggerInteraction), results);
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlapping(PhysicsShape.Capsule(point0, point1, radius), layerMask, queryTriggerInteraction).ToArray();
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layermask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlapping(PhysicsShape.Box(center, Fix(orientation), halfExtents), layermask, queryTriggerInteraction).Count > 0;
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layermask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlapping(PhysicsShape.Capsule(start, end, radius), layermask, queryTriggerInteraction).Count > 0;
        static Quaternion Fix(Quaternion q) => q.x == 0f && q.y == 0f && q.z == 0f && q.w == 0f ? Quaternion.identity : q;

        // ---- penetration / closest point -------------------------------------------------------
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero; distance = 0f;
            if (colliderA == null || colliderB == null) return false;
            if (!colliderA.TryShapeAt(positionA, rotationA, out var a) || !colliderB.TryShapeAt(positionB, rotationB, out var b)) return false;
            return PhysicsShape.Penetration(a, b, out direction, out distance);
        }
        public static Vector3 ClosestPoint(Vector3 point, Collider collider, Vector3 position, Quaternion rotation)
            => collider != null && collider.TryShapeAt(position, rotation, out var s) ? s.ClosestPoint(point) : point;
    }
}
