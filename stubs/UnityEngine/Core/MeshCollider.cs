// Stand-in for the game engine's MeshCollider (UnityEngine): queries meet the mesh triangles (a convex one is also solid); see README.
using System;

namespace UnityEngine
{
    public class MeshCollider : Collider
    {
        Mesh m_Mesh;
        public Mesh sharedMesh { get => m_Mesh; set { m_Mesh = value; m_CacheMesh = null; } }
        public bool convex { get; set; }

        // Triangles are read from the mesh when its vertex count, bounds or index count change.
        Mesh m_CacheMesh; int m_CacheCount; Bounds m_CacheBounds; long m_CacheIndices;
        Vector3[] m_Verts; int[] m_Tris;
        void Refresh()
        {
            var m = m_Mesh;
            long indices = 0;
            for (int s = 0; s < m.subMeshCount; s++) indices += m.GetIndexCount(s);
            if (ReferenceEquals(m, m_CacheMesh) && m.vertexCount == m_CacheCount && m.bounds == m_CacheBounds && indices == m_CacheIndices) return;
            m_CacheMesh = m; m_CacheCount = m.vertexCount; m_CacheBounds = m.bounds; m_CacheIndices = indices;
            m_Verts = m.vertices;
            m_Tris = m.triangles;
        }

        internal override bool TryShapeAt(Vector3 position, Quaternion rotation, out PhysicsShape shape)
        {
            shape = default;
            if (m_Mesh == null) return false;
            Refresh();
            Vector3 s = Scale;
            Bounds b = m_Mesh.bounds;
            shape = ScaledBox(position, rotation, s, b.center, b.size);
            if (m_Tris != null && m_Tris.Length >= 3)
            {
                shape.verts = m_Verts;
                shape.tris = m_Tris;
                shape.toWorld = Matrix4x4.TRS(position, rotation, s);
                shape.toLocal = shape.toWorld.inverse;
                shape.convex = convex;
            }
            return true;
        }
    }
}
