// Stand-in for the game engine's built-in primitive meshes (UnityEngine): CreatePrimitive gets a real mesh of the engine's size; see README.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class PrimitiveMeshes
    {
        static readonly Dictionary<PrimitiveType, Mesh> Cache = new();
        static Material _default;

#pragma warning disable CA2255
        [ModuleInitializer]
#pragma warning restore CA2255
        internal static void Hook() => PrimitiveFactory.AddVisuals += (go, type) =>
        {
            var filter = go.GetComponent<MeshFilter>();
            if (filter != null) filter.sharedMesh = Get(type);
            // The engine gives every primitive's renderer its one built-in default material.
            var renderer = go.GetComponent<MeshRenderer>();
            if (_default == null) _default = new Material(Shader.Find("Standard")) { name = "Default-Material", hideFlags = HideFlags.HideAndDontSave };
            if (renderer != null) renderer.sharedMaterial = _default;
        };

        internal static Mesh Get(PrimitiveType type)
        {
            if (Cache.TryGetValue(type, out var mesh) && mesh != null) return mesh;
            mesh = type switch
            {
                PrimitiveType.Cube => Cube(),
                PrimitiveType.Quad => Grid("Quad", 1f, 1, false),
                PrimitiveType.Plane => Grid("Plane", 10f, 10, true),
                PrimitiveType.Sphere => Round("Sphere", 0f),
                PrimitiveType.Capsule => Round("Capsule", 0.5f),
                _ => Cylinder(),
            };
            mesh.hideFlags = HideFlags.HideAndDontSave;
            Cache[type] = mesh;
            return mesh;
        }

        static Mesh Build(string name, List<Vector3> v, List<Vector3> n, List<Vector2> uv, List<int> t)
        {
            var mesh = new Mesh { name = name };
            mesh.SetVertices(v); mesh.SetNormals(n); mesh.SetUVs(0, uv); mesh.SetTriangles(t, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        static Mesh Cube()
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            Vector3[] normals = { Vector3.forward, Vector3.back, Vector3.up, Vector3.down, Vector3.right, Vector3.left };
            foreach (var normal in normals)
            {
                Vector3 u = Math.Abs(normal.y) > 0.5f ? Vector3.right : Vector3.up, w = Vector3.Cross(normal, u);
                int b = v.Count;
                for (int i = 0; i < 4; i++)
                {
                    float s = i == 0 || i == 3 ? -0.5f : 0.5f, r = i < 2 ? -0.5f : 0.5f;
                    v.Add(normal * 0.5f + w * s + u * r); n.Add(normal); uv.Add(new Vector2(s + 0.5f, r + 0.5f));
                }
                t.AddRange(new[] { b, b + 2, b + 1, b, b + 3, b + 2 });
            }
            return Build("Cube", v, n, uv, t);
        }

        /// <summary>Quad: 1x1 facing -z in the xy plane; Plane: 10x10 facing +y in the xz plane.</summary>
        static Mesh Grid(string name, float size, int cells, bool horizontal)
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            for (int y = 0; y <= cells; y++)
                for (int x = 0; x <= cells; x++)
                {
                    float a = (float)x / cells - 0.5f, b = (float)y / cells - 0.5f;
                    v.Add(horizontal ? new Vector3(-a * size, 0f, -b * size) : new Vector3(a * size, b * size, 0f));
                    n.Add(horizontal ? Vector3.up : Vector3.back); uv.Add(new Vector2(a + 0.5f, b + 0.5f));
                }
            for (int y = 0; y < cells; y++)
                for (int x = 0; x < cells; x++)
                {
                    int i = y * (cells + 1) + x, j = i + cells + 1;
                    if (horizontal) t.AddRange(new[] { i, i + 1, j, j, i + 1, j + 1 });
                    else t.AddRange(new[] { i, j, i + 1, i + 1, j, j + 1 });
                }
            return Build(name, v, n, uv, t);
        }

        /// <summary>Sphere of radius 0.5, or a capsule (radius 0.5, height 2) when half is 0.5.</summary>
        static Mesh Round(string name, float half)
        {
            const int rings = 16, segments = 24;
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            for (int r = 0; r <= rings; r++)
            {
                float phi = Mathf.PI * r / rings; float y = Mathf.Cos(phi), ring = Mathf.Sin(phi);
                float shift = half <= 0f ? 0f : (r <= rings / 2 ? half : -half);
                for (int s = 0; s <= segments; s++)
                {
                    float theta = 2f * Mathf.PI * s / segments;
                    var normal = new Vector3(ring * Mathf.Cos(theta), y, ring * Mathf.Sin(theta));
                    v.Add(normal * 0.5f + new Vector3(0f, shift, 0f)); n.Add(normal); uv.Add(new Vector2((float)s / segments, 1f - (float)r / rings));
                }
            }
            for (int r = 0; r < rings; r++)
                for (int s = 0; s < segments; s++)
                {
                    int i = r * (segments + 1) + s, j = i + segments + 1;
                    t.AddRange(new[] { i, i + 1, j, j, i + 1, j + 1 });
                }
            return Build(name, v, n, uv, t);
        }

        /// <summary>Cylinder of radius 0.5 and height 2 with caps.</summary>
        static Mesh Cylinder()
        {
            const int segments = 24;
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            for (int s = 0; s <= segments; s++)
            {
                float theta = 2f * Mathf.PI * s / segments; var normal = new Vector3(Mathf.Cos(theta), 0f, Mathf.Sin(theta));
                v.Add(normal * 0.5f + Vector3.down); n.Add(normal); uv.Add(new Vector2((float)s / segments, 0f));
                v.Add(normal * 0.5f + Vector3.up); n.Add(normal); uv.Add(new Vector2((float)s / segments, 1f));
            }
            for (int s = 0; s < segments; s++) { int i = s * 2; t.AddRange(new[] { i, i + 1, i + 2, i + 2, i + 1, i + 3 }); }
            foreach (float y in new[] { 1f, -1f })
            {
                int centre = v.Count; v.Add(new Vector3(0f, y, 0f)); n.Add(new Vector3(0f, y, 0f)); uv.Add(new Vector2(0.5f, 0.5f));
                for (int s = 0; s <= segments; s++)
                {
                    float theta = 2f * Mathf.PI * s / segments;
                    v.Add(new Vector3(Mathf.Cos(theta) * 0.5f, y, Mathf.Sin(theta) * 0.5f)); n.Add(new Vector3(0f, y, 0f)); uv.Add(new Vector2(Mathf.Cos(theta) * 0.5f + 0.5f, Mathf.Sin(theta) * 0.5f + 0.5f));
                }
                for (int s = 0; s < segments; s++)
                    if (y > 0) t.AddRange(new[] { centre, centre + s + 2, centre + s + 1 }); else t.AddRange(new[] { centre, centre + s + 1, centre + s + 2 });
            }
            return Build("Cylinder", v, n, uv, t);
        }
    }
}
