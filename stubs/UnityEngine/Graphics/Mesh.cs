// Stand-in for the game engine's Mesh (UnityEngine): keeps vertices, attributes, submeshes and bounds in memory, uploads nothing; see README.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public struct BoneWeight
    {
        public float weight0, weight1, weight2, weight3;
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
    }

    public struct BoneWeight1
    {
        public float weight;
        public int boneIndex;
    }

    public sealed class Mesh : Object
    {
        /// <summary>One submesh; replaced, never changed in place, so cloned meshes never share edits.</summary>
        sealed class Sub { public int[] Indices = Array.Empty<int>(); public MeshTopology Topology; public int BaseVertex; }

        Vector3[] _vertices = Array.Empty<Vector3>();
        Vector3[] _normals = Array.Empty<Vector3>();
        Vector4[] _tangents = Array.Empty<Vector4>();
        Color[] _colors = Array.Empty<Color>();
        readonly Vector4[][] _uvs = new Vector4[8][];
        readonly int[] _uvDims = new int[8];
        List<Sub> _subs = new() { new Sub() };
        BoneWeight[] _boneWeights = Array.Empty<BoneWeight>();
        Matrix4x4[] _bindposes = Array.Empty<Matrix4x4>();
        internal readonly List<string> BlendShapeNames = new();
        bool _readable = true;

        public Mesh() { }

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public Bounds bounds { get; set; }
        public bool isReadable => _readable;
        public int vertexCount => _vertices.Length;
        public int vertexBufferCount => 1;
        public int blendShapeCount => BlendShapeNames.Count;
        public string GetBlendShapeName(int shapeIndex) => BlendShapeNames[shapeIndex];

        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set => SetVertices(value); }
        public Vector3[] normals { get => (Vector3[])_normals.Clone(); set => _normals = Copy(value); }
        public Vector4[] tangents { get => (Vector4[])_tangents.Clone(); set => _tangents = Copy(value); }
        public Color[] colors { get => (Color[])_colors.Clone(); set => _colors = Copy(value); }
        public Vector2[] uv { get => GetUv2(0); set => SetUVs(0, value); }
        public Vector2[] uv2 { get => GetUv2(1); set => SetUVs(1, value); }
        public Vector2[] uv3 { get => GetUv2(2); set => SetUVs(2, value); }
        public BoneWeight[] boneWeights { get => (BoneWeight[])_boneWeights.Clone(); set => _boneWeights = Copy(value); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])_bindposes.Clone(); set => _bindposes = Copy(value); }

        public int[] triangles
        {
            get { var all = new List<int>(); for (int s = 0; s < _subs.Count; s++) if (_subs[s].Topology == MeshTopology.Triangles) all.AddRange(GetIndices(s)); return all.ToArray(); }
            set { _subs = new List<Sub> { new Sub() }; SetTriangles(value, 0); }
        }

        public int subMeshCount
        {
            get => _subs.Count;
            set
            {
                if (value < 0) throw new ArgumentException("subMeshCount");
                while (_subs.Count > value) _subs.RemoveAt(_subs.Count - 1);
                while (_subs.Count < value) _subs.Add(new Sub());
            }
        }

        static T[] Copy<T>(T[] source) => source == null ? Array.Empty<T>() : (T[])source.Clone();
        static T[] Copy<T>(List<T> source, int start, int length) { var r = new T[length]; source.CopyTo(start, r, 0, length); return r; }
        Sub SubAt(int submesh) { if (submesh < 0 || submesh >= _subs.Count) throw new IndexOutOfRangeException("submesh " + submesh); return _subs[submesh]; }

        Vector2[] GetUv2(int channel)
        {
            var data = _uvs[channel];
            if (data == null) return Array.Empty<Vector2>();
            var r = new Vector2[data.Length]; for (int i = 0; i < r.Length; i++) r[i] = new Vector2(data[i].x, data[i].y); return r;
        }

        public void Clear() => Clear(true);
        public void Clear(bool keepVertexLayout)
        {
            _vertices = Array.Empty<Vector3>(); _normals = Array.Empty<Vector3>(); _tangents = Array.Empty<Vector4>(); _colors = Array.Empty<Color>();
            for (int i = 0; i < 8; i++) { _uvs[i] = null; if (!keepVertexLayout) _uvDims[i] = 0; }
            _subs = new List<Sub> { new Sub() }; _boneWeights = Array.Empty<BoneWeight>(); bounds = default;
        }

        public void MarkDynamic() { }
        /// <summary>
        /// Only the readable flag changes here, and vertex and index data stay in memory for every
        /// getter, whereas Unity frees the CPU copy so script reads of the mesh no longer work.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) _readable = false; }

        public void SetVertices(Vector3[] inVertices) { _vertices = Copy(inVertices); RecalculateBounds(); }
        public void SetVertices(List<Vector3> inVertices) { _vertices = inVertices == null ? Array.Empty<Vector3>() : inVertices.ToArray(); RecalculateBounds(); }
        public void SetVertices(Vector3[] inVertices, int start, int length, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        { _vertices = new Vector3[length]; Array.Copy(inVertices, start, _vertices, 0, length); if ((flags & MeshUpdateFlags.DontRecalculateBounds) == 0) RecalculateBounds(); }
        public void SetVertices(List<Vector3> inVertices, int start, int length, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        { _vertices = Copy(inVertices, start, length); if ((flags & MeshUpdateFlags.DontRecalculateBounds) == 0) RecalculateBounds(); }
        public void GetVertices(List<Vector3> vertices) { vertices.Clear(); vertices.AddRange(_vertices); }
        public void SetNormals(Vector3[] inNormals) => _normals = Copy(inNormals);
        public void SetNormals(List<Vector3> inNormals) => _normals = inNormals?.ToArray() ?? Array.Empty<Vector3>();
        public void SetNormals(Vector3[] inNormals, int start, int length, MeshUpdateFlags flags = MeshUpdateFlags.Default) { _normals = new Vector3[length]; Array.Copy(inNormals, start, _normals, 0, length); }
        public void SetNormals(List<Vector3> inNormals, int start, int length, MeshUpdateFlags flags = MeshUpdateFlags.Default) => _normals = Copy(inNormals, start, length);
        public void SetTangents(Vector4[] inTangents) => _tangents = Copy(inTangents);
        public void SetTangents(List<Vector4> inTangents) => _tangents = inTangents?.ToArray() ?? Array.Empty<Vector4>();
        public void SetTangents(Vector4[] inTangents, int start, int length, MeshUpdateFlags flags = MeshUpdateFlags.Default) { _tangents = new Vector4[length]; Array.Copy(inTangents, start, _tangents, 0, length); }
        public void SetTangents(List<Vector4> inTangents, int start, int length, MeshUpdateFlags flags = MeshUpdateFlags.Default) => _tangents = Copy(inTangents, start, length);
        public void SetColors(Color[] inColors) => _colors = Copy(inColors);
        public void SetColors(List<Color> inColors) => _colors = inColors?.ToArray() ?? Array.Empty<Color>();
        public void SetColors(List<Color32> inColors) { _colors = new Color[inColors?.Count ?? 0]; for (int i = 0; i < _colors.Length; i++) _colors[i] = inColors[i]; }

        void SetUv(int channel, int dim, int count, Func<int, Vector4> at)
        {
            if (channel < 0 || channel > 7) throw new ArgumentOutOfRangeException(nameof(channel));
            var data = new Vector4[count]; for (int i = 0; i < count; i++) data[i] = at(i);
            _uvs[channel] = count == 0 ? null : data; _uvDims[channel] = dim;
        }
        public void SetUVs(int channel, Vector2[] uvs) => SetUv(channel, 2, uvs?.Length ?? 0, i => uvs[i]);
        public void SetUVs(int channel, Vector3[] uvs) => SetUv(channel, 3, uvs?.Length ?? 0, i => uvs[i]);
        public void SetUVs(int channel, Vector4[] uvs) => SetUv(channel, 4, uvs?.Length ?? 0, i => uvs[i]);
        public void SetUVs(int channel, List<Vector2> uvs) => SetUv(channel, 2, uvs?.Count ?? 0, i => uvs[i]);
        public void SetUVs(int channel, List<Vector3> uvs) => SetUv(channel, 3, uvs?.Count ?? 0, i => uvs[i]);
        public void SetUVs(int channel, List<Vector4> uvs) => SetUv(channel, 4, uvs?.Count ?? 0, i => uvs[i]);

        public void SetTriangles(int[] triangles, int submesh) => SetTriangles(triangles, submesh, true, 0);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds) => SetTriangles(triangles, submesh, calculateBounds, 0);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds, int baseVertex) => SetIndices(triangles, MeshTopology.Triangles, submesh, calculateBounds, baseVertex);
        public void SetTriangles(int[] triangles, int trianglesStart, int trianglesLength, int submesh, bool calculateBounds = true, int baseVertex = 0)
            => SetTriangles(new ArraySegment<int>(triangles, trianglesStart, trianglesLength).ToArray(), submesh, calculateBounds, baseVertex);
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles?.ToArray(), submesh, true, 0);
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds) => SetTriangles(triangles?.ToArray(), submesh, calculateBounds, 0);
        internal void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds, int baseVertex)
        {
            SubAt(submesh);
            indices ??= Array.Empty<int>();
            foreach (var index in indices)
                if (index + baseVertex < 0 || index + baseVertex >= _vertices.Length)
                { Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices."); return; }
            _subs[submesh] = new Sub { Indices = (int[])indices.Clone(), Topology = topology, BaseVertex = baseVertex };
            if (calculateBounds) RecalculateBounds();
        }

        public int[] GetTriangles(int submesh) => SubAt(submesh).Topology == MeshTopology.Triangles ? GetIndices(submesh) : Array.Empty<int>();
        public void GetTriangles(List<int> triangles, int submesh) { triangles.Clear(); triangles.AddRange(GetTriangles(submesh)); }
        public int[] GetIndices(int submesh)
        {
            var sub = SubAt(submesh); var r = new int[sub.Indices.Length];
            for (int i = 0; i < r.Length; i++) r[i] = sub.Indices[i] + sub.BaseVertex;
            return r;
        }
        public void GetIndices(List<int> indices, int submesh) { indices.Clear(); indices.AddRange(GetIndices(submesh)); }
        public uint GetIndexCount(int submesh) => (uint)SubAt(submesh).Indices.Length;
        internal uint GetIndexStart(int submesh) { uint start = 0; for (int s = 0; s < submesh; s++) start += (uint)_subs[s].Indices.Length; SubAt(submesh); return start; }
        public MeshTopology GetTopology(int submesh) => SubAt(submesh).Topology;

        public SubMeshDescriptor GetSubMesh(int index)
        {
            var sub = SubAt(index);
            return new SubMeshDescriptor((int)GetIndexStart(index), sub.Indices.Length, sub.Topology) { baseVertex = sub.BaseVertex };
        }

        /// <summary>Flat index buffer of all submeshes (as the engine keeps it), in submesh order.</summary>
        internal int[] FlatIndices()
        {
            var all = new List<int>(); foreach (var s in _subs) all.AddRange(s.Indices); return all.ToArray();
        }

        /// <summary>Rebuilds the submeshes from a flat index buffer and descriptors (writable mesh data).</summary>
        internal void SetFromFlat(Vector3[] positions, int[] flat, SubMeshDescriptor[] descriptors, IndexFormat format, bool calculateBounds)
        {
            if (positions != null) _vertices = positions;
            indexFormat = format;
            _subs = new List<Sub>();
            foreach (var d in descriptors)
            {
                var indices = new int[d.indexCount]; Array.Copy(flat, d.indexStart, indices, 0, d.indexCount);
                _subs.Add(new Sub { Indices = indices, Topology = d.topology, BaseVertex = d.baseVertex });
            }
            if (_subs.Count == 0) _subs.Add(new Sub());
            if (calculateBounds) RecalculateBounds();
        }

        public void RecalculateBounds() => RecalculateBounds(MeshUpdateFlags.Default);
        public void RecalculateBounds(MeshUpdateFlags flags)
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            Vector3 min = _vertices[0], max = _vertices[0];
            foreach (var v in _vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            var b = new Bounds(); b.SetMinMax(min, max); bounds = b;
        }

        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            for (int s = 0; s < _subs.Count; s++)
            {
                if (_subs[s].Topology != MeshTopology.Triangles) continue;
                var idx = GetIndices(s);
                for (int i = 0; i + 2 < idx.Length; i += 3)
                {
                    var face = Vector3.Cross(_vertices[idx[i + 1]] - _vertices[idx[i]], _vertices[idx[i + 2]] - _vertices[idx[i]]);
                    n[idx[i]] += face; n[idx[i + 1]] += face; n[idx[i + 2]] += face;
                }
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            _normals = n;
        }

        public void RecalculateTangents()
        {
            int count = _vertices.Length;
            var tan = new Vector3[count]; var bit = new Vector3[count];
            var uv = _uvs[0];
            if (uv == null || uv.Length != count) { _tangents = new Vector4[count]; for (int i = 0; i < count; i++) _tangents[i] = new Vector4(1, 0, 0, 1); return; }
            for (int s = 0; s < _subs.Count; s++)
            {
                if (_subs[s].Topology != MeshTopology.Triangles) continue;
                var idx = GetIndices(s);
                for (int i = 0; i + 2 < idx.Length; i += 3)
                {
                    int a = idx[i], b = idx[i + 1], c = idx[i + 2];
                    Vector3 e1 = _vertices[b] - _vertices[a], e2 = _vertices[c] - _vertices[a];
                    float s1 = uv[b].x - uv[a].x, t1 = uv[b].y - uv[a].y, s2 = uv[c].x - uv[a].x, t2 = uv[c].y - uv[a].y;
                    float det = s1 * t2 - s2 * t1; if (Math.Abs(det) < 1e-12f) continue;
                    float r = 1f / det;
                    var sdir = (e1 * t2 - e2 * t1) * r; var tdir = (e2 * s1 - e1 * s2) * r;
                    tan[a] += sdir; tan[b] += sdir; tan[c] += sdir; bit[a] += tdir; bit[b] += tdir; bit[c] += tdir;
                }
            }
            _tangents = new Vector4[count];
            for (int i = 0; i < count; i++)
            {
                var normal = i < _normals.Length ? _normals[i] : Vector3.up;
                var t = tan[i] - normal * Vector3.Dot(normal, tan[i]);
                t = t.sqrMagnitude > 1e-12f ? t.normalized : Vector3.right;
                float w = Vector3.Dot(Vector3.Cross(normal, t), bit[i]) < 0f ? -1f : 1f;
                _tangents[i] = new Vector4(t.x, t.y, t.z, w);
            }
        }

        public NativeArray<byte> GetBonesPerVertex()
        {
            var r = new NativeArray<byte>(_boneWeights.Length, Allocator.Temp);
            for (int i = 0; i < _boneWeights.Length; i++)
            {
                var w = _boneWeights[i];
                r[i] = (byte)((w.weight0 > 0 ? 1 : 0) + (w.weight1 > 0 ? 1 : 0) + (w.weight2 > 0 ? 1 : 0) + (w.weight3 > 0 ? 1 : 0));
            }
            return r;
        }

        public NativeArray<BoneWeight1> GetAllBoneWeights()
        {
            var list = new List<BoneWeight1>();
            foreach (var w in _boneWeights)
            {
                if (w.weight0 > 0) list.Add(new BoneWeight1 { boneIndex = w.boneIndex0, weight = w.weight0 });
                if (w.weight1 > 0) list.Add(new BoneWeight1 { boneIndex = w.boneIndex1, weight = w.weight1 });
                if (w.weight2 > 0) list.Add(new BoneWeight1 { boneIndex = w.boneIndex2, weight = w.weight2 });
                if (w.weight3 > 0) list.Add(new BoneWeight1 { boneIndex = w.boneIndex3, weight = w.weight3 });
            }
            return new NativeArray<BoneWeight1>(list.ToArray(), Allocator.Temp);
        }

        public void SetBoneWeights(NativeArray<byte> bonesPerVertex, NativeArray<BoneWeight1> weights)
        {
            var result = new BoneWeight[bonesPerVertex.Length]; int read = 0;
            for (int v = 0; v < result.Length; v++)
            {
                var w = new BoneWeight();
                for (int n = 0; n < bonesPerVertex[v]; n++, read++)
                {
                    var bw = weights[read];
                    switch (n)
                    {
                        case 0: w.boneIndex0 = bw.boneIndex; w.weight0 = bw.weight; break;
                        case 1: w.boneIndex1 = bw.boneIndex; w.weight1 = bw.weight; break;
                        case 2: w.boneIndex2 = bw.boneIndex; w.weight2 = bw.weight; break;
                        case 3: w.boneIndex3 = bw.boneIndex; w.weight3 = bw.weight; break;
                    }
                }
                result[v] = w;
            }
            _boneWeights = result;
        }

        /// <summary>
        /// This always reports a single float3 position attribute, even when normals, tangents,
        /// colors, UVs or bone weights are set, whereas Unity lists every attribute the mesh
        /// carries.
        /// </summary>
        public VertexAttributeDescriptor[] GetVertexAttributes() => new[] { new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3, 0) };

        /// <summary>Index buffer as the engine would hold it (16- or 32-bit per indexFormat).</summary>
        public GraphicsBuffer GetIndexBuffer()
        {
            var flat = FlatIndices(); bool wide = indexFormat == IndexFormat.UInt32;
            var bytes = new byte[flat.Length * (wide ? 4 : 2)];
            for (int i = 0; i < flat.Length; i++)
                if (wide) BitConverter.TryWriteBytes(new Span<byte>(bytes, i * 4, 4), flat[i]);
                else BitConverter.TryWriteBytes(new Span<byte>(bytes, i * 2, 2), (ushort)flat[i]);
            return new GraphicsBuffer { Data = bytes };
        }

        /// <summary>Vertex stream 0: float3 positions (the only attribute GetVertexAttributes reports).</summary>
        public GraphicsBuffer GetVertexBuffer(int index)
        {
            if (index != 0) throw new ArgumentOutOfRangeException(nameof(index));
            var bytes = new byte[_vertices.Length * 12];
            for (int i = 0; i < _vertices.Length; i++)
            {
                BitConverter.TryWriteBytes(new Span<byte>(bytes, i * 12, 4), _vertices[i].x);
                BitConverter.TryWriteBytes(new Span<byte>(bytes, i * 12 + 4, 4), _vertices[i].y);
                BitConverter.TryWriteBytes(new Span<byte>(bytes, i * 12 + 8, 4), _vertices[i].z);
            }
            return new GraphicsBuffer { Data = bytes };
        }

        public static MeshDataArray AllocateWritableMeshData(int meshCount) => new MeshDataArray(meshCount);

        public static void ApplyAndDisposeWritableMeshData(MeshDataArray data, Mesh mesh, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            data.Apply(0, mesh, flags); data.Dispose();
        }

        /// <summary>Writable mesh data: vertex streams and index data kept as the arrays handed out, read back on apply.</summary>
        public struct MeshData
        {
            internal Writable W;
            public int vertexCount => W.VertexCount;
            public int subMeshCount { get => W.Subs.Count; set { while (W.Subs.Count > value) W.Subs.RemoveAt(W.Subs.Count - 1); while (W.Subs.Count < value) W.Subs.Add(default); } }
            public void SetVertexBufferParams(int vertexCount, params VertexAttributeDescriptor[] attributes)
            {
                W.VertexCount = vertexCount; W.Attributes = attributes;
                int streams = 0; foreach (var a in attributes) streams = Math.Max(streams, a.stream + 1);
                W.Streams = new Func<byte[]>[streams];
            }
            public NativeArray<T> GetVertexData<T>(int stream = 0) where T : struct
            {
                int size = W.VertexCount * W.Stride(stream) / Marshal.SizeOf<T>();
                var data = new NativeArray<T>(size, Allocator.Persistent);
                W.Streams[stream] = () => MemoryMarshal.AsBytes(data.ToArray().AsSpan()).ToArray();
                return data;
            }
            public void SetIndexBufferParams(int indexCount, IndexFormat format) { W.Format = format; W.IndexCount = indexCount; }
            public NativeArray<T> GetIndexData<T>() where T : struct
            {
                var data = new NativeArray<T>(W.IndexCount, Allocator.Persistent);
                W.Indices = () => MemoryMarshal.AsBytes(data.ToArray().AsSpan()).ToArray();
                return data;
            }
            /// <summary>
            /// The descriptor is stored exactly as given, with no index check and no submesh
            /// bounds, whereas Unity validates indices and computes submesh bounds unless the flags
            /// turn these off.
            /// </summary>
            public void SetSubMesh(int index, SubMeshDescriptor desc, MeshUpdateFlags flags = MeshUpdateFlags.Default) => W.Subs[index] = desc;
        }

        internal sealed class Writable
        {
            public int VertexCount, IndexCount; public VertexAttributeDescriptor[] Attributes = Array.Empty<VertexAttributeDescriptor>();
            public Func<byte[]>[] Streams = Array.Empty<Func<byte[]>>(); public Func<byte[]> Indices; public IndexFormat Format; public List<SubMeshDescriptor> Subs = new();
            public int Stride(int stream) { int s = 0; foreach (var a in Attributes) if (a.stream == stream) s += a.Size; return s; }
        }

        public struct MeshDataArray : IDisposable
        {
            readonly Writable[] _items;
            internal MeshDataArray(int count) { _items = new Writable[count]; for (int i = 0; i < count; i++) _items[i] = new Writable(); }
            public int Length => _items?.Length ?? 0;
            public MeshData this[int index] => new MeshData { W = _items[index] };
            /// <summary>
            /// Nothing is released here and the data stays usable, whereas in Unity disposing frees
            /// the writable mesh data and later use of it throws.
            /// </summary>
            public void Dispose() { }
            internal void Apply(int index, Mesh mesh, MeshUpdateFlags flags)
            {
                var w = _items[index];
                Vector3[] positions = null;
                var offsets = new int[w.Streams.Length];
                foreach (var a in w.Attributes)
                {
                    // Only a Float32 position with three or more components is read back, so
                    // normals, tangents, colors and UVs written through GetVertexData are dropped,
                    // whereas Unity applies every declared attribute; with no position stream the
                    // mesh gets zero vectors as vertices.
                    if (a.attribute == VertexAttribute.Position && a.format == VertexAttributeFormat.Float32 && a.dimension >= 3 && w.Streams[a.stream] != null)
                    {
                        var bytes = w.Streams[a.stream](); int stride = w.Stride(a.stream), offset = offsets[a.stream];
                        positions = new Vector3[w.VertexCount];
                        for (int v = 0; v < positions.Length; v++)
                            positions[v] = new Vector3(BitConverter.ToSingle(bytes, v * stride + offset), BitConverter.ToSingle(bytes, v * stride + offset + 4), BitConverter.ToSingle(bytes, v * stride + offset + 8));
                    }
                    offsets[a.stream] += a.Size;
                }
                bool wide = w.Format == IndexFormat.UInt32;
                var raw = w.Indices?.Invoke() ?? new byte[w.IndexCount * (wide ? 4 : 2)];
                var flat = new int[w.IndexCount];
                for (int i = 0; i < flat.Length; i++) flat[i] = wide ? BitConverter.ToInt32(raw, i * 4) : BitConverter.ToUInt16(raw, i * 2);
                mesh.SetFromFlat(positions ?? new Vector3[w.VertexCount], flat, w.Subs.ToArray(), w.Format, (flags & MeshUpdateFlags.DontRecalculateBounds) == 0);
            }
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }

    [Flags]
    public enum MeshUpdateFlags { Default = 0, DontValidateIndices = 1, DontResetBoneBounds = 2, DontNotifyMeshUsers = 4, DontRecalculateBounds = 8 }

    public enum VertexAttribute { Position = 0, Normal, Tangent, Color, TexCoord0, TexCoord1, TexCoord2, TexCoord3, TexCoord4, TexCoord5, TexCoord6, TexCoord7, BlendWeight, BlendIndices }

    public enum VertexAttributeFormat { Float32 = 0, Float16, UNorm8, SNorm8, UNorm16, SNorm16, UInt8, SInt8, UInt16, SInt16, UInt32, SInt32 }

    public struct VertexAttributeDescriptor
    {
        public VertexAttribute attribute { get; set; }
        public VertexAttributeFormat format { get; set; }
        public int dimension { get; set; }
        public int stream { get; set; }
        public VertexAttributeDescriptor(VertexAttribute attribute = VertexAttribute.Position, VertexAttributeFormat format = VertexAttributeFormat.Float32, int dimension = 3, int stream = 0)
        { this.attribute = attribute; this.format = format; this.dimension = dimension; this.stream = stream; }
        internal int Size => dimension * (format switch
        {
            VertexAttributeFormat.Float32 or VertexAttributeFormat.UInt32 or VertexAttributeFormat.SInt32 => 4,
            VertexAttributeFormat.Float16 or VertexAttributeFormat.UNorm16 or VertexAttributeFormat.SNorm16 or VertexAttributeFormat.UInt16 or VertexAttributeFormat.SInt16 => 2,
            _ => 1,
        });
    }

    public struct SubMeshDescriptor
    {
        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology = MeshTopology.Triangles)
        { this.indexStart = indexStart; this.indexCount = indexCount; this.topology = topology; baseVertex = 0; }
        public MeshTopology topology { get; set; }
        public int indexStart { get; set; }
        public int indexCount { get; set; }
        public int baseVertex { get; set; }
    }
}
