// Stand-in for the game engine's immediate contact generation (UnityEngine.LowLevelPhysics): contacts from the collider shapes of the query stand-in; see README.
using System;
using Unity.Collections;

namespace UnityEngine.LowLevelPhysics
{
    // The geometry of one collider, as handed to ImmediatePhysics.
    public struct GeometryHolder
    {
        /// <summary>
        /// Wraps a collider whose shape is taken when contacts are generated, whereas the engine's
        /// GeometryHolder is built from a geometry value such as a box or sphere and holds no
        /// collider.
        /// </summary>
        internal Collider m_Collider;
        internal GeometryHolder(Collider collider) { m_Collider = collider; }
    }

    public struct ImmediateTransform
    {
        public Vector3 Position;
        public Quaternion Rotation;
    }

    public struct ImmediateContact
    {
        public Vector3 Point { get; set; }
        public Vector3 Normal { get; set; }
        public float Separation { get; set; }
    }

    public static class ImmediatePhysics
    {
        // One contact per pair whose shapes, placed at their poses, come within contactDistance.
        public static int GenerateContacts(NativeArray<GeometryHolder>.ReadOnly geom1, NativeArray<GeometryHolder>.ReadOnly geom2,
            NativeArray<ImmediateTransform>.ReadOnly xform1, NativeArray<ImmediateTransform>.ReadOnly xform2, int pairCount,
            NativeArray<ImmediateContact> outContacts, NativeArray<int> outContactCounts, float contactDistance = 0.01f)
        {
            int total = 0;
            for (int i = 0; i < pairCount; i++)
            {
                int found = 0;
                Collider a = geom1[i].m_Collider, b = geom2[i].m_Collider;
                if (a != null && b != null && total < outContacts.Length
                    && a.TryShapeAt(xform1[i].Position, xform1[i].Rotation, out var sa)
                    && b.TryShapeAt(xform2[i].Position, xform2[i].Rotation, out var sb))
                {
                    if (PhysicsShape.Penetration(sa, sb, out var dir, out var depth))
                    {
                        outContacts[total++] = new ImmediateContact { Point = sb.ClosestPoint(sa.center), Normal = dir, Separation = -depth };
                        found = 1;
                    }
                    else if (PhysicsShape.Overlap(Grow(sa, contactDistance), sb) || PhysicsShape.Overlap(sa, Grow(sb, contactDistance))
                             || PhysicsShape.MeshMesh(sa, sb, contactDistance, out _, out _))
                    {
                        Vector3 p = sb.ClosestPoint(sa.center);
                        Vector3 n = sa.center - p;
                        outContacts[total++] = new ImmediateContact { Point = p, Normal = n.sqrMagnitude > 1e-12f ? n.normalized : Vector3.up, Separation = 0f };
                        found = 1;
                    }
                }
                if (i < outContactCounts.Length) outContactCounts[i] = found;
            }
            return total;
        }

        static PhysicsShape Grow(PhysicsShape s, float d)
        {
            if (s.kind == PhysicsShape.Kind.Box) s.half += Vector3.one * d;
            else s.radius += d;
            return s;
        }
    }
}
