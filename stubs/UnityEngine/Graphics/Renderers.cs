// Stand-in for the game engine's renderers (UnityEngine): keep materials, property blocks and settings, give real world bounds, draw nothing; see README.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MotionVectorGenerationMode { Camera = 0, Object = 1, ForceNoMotion = 2 }
    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }
    public enum LineAlignment { View = 0, TransformZ = 1 }

    public class Renderer : Component
    {
        Material[] _materials = Array.Empty<Material>();
        readonly Dictionary<int, MaterialPropertyBlock> _blocks = new();
        bool _instanced;
        Bounds? _localBoundsOverride;

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; } = MotionVectorGenerationMode.Object;
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public uint renderingLayerMask { get; set; } = 1;
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public Transform probeAnchor { get; set; }
        public GameObject lightProbeProxyVolumeOverride { get; set; }
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set { if (_materials.Length == 0) _materials = new Material[1]; else _materials = (Material[])_materials.Clone(); _materials[0] = value; _instanced = false; }
        }
        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set { _materials = value == null ? Array.Empty<Material>() : (Material[])value.Clone(); _instanced = false; } }
        public void GetSharedMaterials(List<Material> m) { m.Clear(); m.AddRange(_materials); }
        public void SetSharedMaterials(List<Material> materials) => sharedMaterials = materials?.ToArray();

        /// <summary>The first access copies the shared materials into instances owned by this renderer, as the engine does.</summary>
        public Material material { get { Instance(); return sharedMaterial; } set => sharedMaterial = value; }
        public Material[] materials { get { Instance(); return sharedMaterials; } set => sharedMaterials = value; }
        void Instance()
        {
            if (_instanced) return;
            for (int i = 0; i < _materials.Length; i++)
                if (_materials[i] != null) _materials[i] = new Material(_materials[i]) { name = _materials[i].name + " (Instance)" };
            _instanced = true;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) => SetPropertyBlock(properties, -1);
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null) { _blocks.Remove(materialIndex); return; }
            var copy = new MaterialPropertyBlock(); copy.Props.CopyFrom(properties.Props); _blocks[materialIndex] = copy;
        }
        public void GetPropertyBlock(MaterialPropertyBlock properties) => GetPropertyBlock(properties, -1);
        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (_blocks.TryGetValue(materialIndex, out var block)) properties.Props.CopyFrom(block.Props); else properties.Clear();
        }
        public bool HasPropertyBlock() => _blocks.Count > 0;

        /// <summary>Bounds in this renderer's local space (from its mesh or content).</summary>
        internal virtual Bounds ContentBounds => default;
        /// <summary>Matrix from the content's space to world space.</summary>
        internal virtual Matrix4x4 ContentToWorld => transform.localToWorldMatrix;

        public Bounds localBounds { get => _localBoundsOverride ?? ContentBounds; set => _localBoundsOverride = value; }
        public void ResetLocalBounds() => _localBoundsOverride = null;

        /// <summary>World-space axis-aligned box around the local bounds transformed by the world matrix.</summary>
        public Bounds bounds => TransformBounds(ContentToWorld, localBounds);

        internal static Bounds TransformBounds(Matrix4x4 m, Bounds local)
        {
            Vector3 c = m.MultiplyPoint3x4(local.center), e = local.extents;
            var ext = new Vector3(
                Math.Abs(m.m00) * e.x + Math.Abs(m.m01) * e.y + Math.Abs(m.m02) * e.z,
                Math.Abs(m.m10) * e.x + Math.Abs(m.m11) * e.y + Math.Abs(m.m12) * e.z,
                Math.Abs(m.m20) * e.x + Math.Abs(m.m21) * e.y + Math.Abs(m.m22) * e.z);
            return new Bounds(c, ext * 2f);
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds ContentBounds { get { var f = GetComponent<MeshFilter>(); return f != null && f.sharedMesh != null ? f.sharedMesh.bounds : default; } }
    }

    public sealed class MeshFilter : Component
    {
        Mesh _mesh;
        bool _instanced;
        public Mesh sharedMesh { get => _mesh; set { _mesh = value; _instanced = false; } }
        /// <summary>The first read copies a shared mesh into one owned by this filter, as the engine does.</summary>
        public Mesh mesh
        {
            get
            {
                if (!_instanced && _mesh != null) { var n = _mesh.name; _mesh = Object.Instantiate(_mesh); _mesh.name = n + " Instance"; }
                _instanced = true; return _mesh;
            }
            set { _mesh = value; _instanced = true; }
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        readonly List<float> _blendWeights = new();
        Transform[] _bones = Array.Empty<Transform>();
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get => (Transform[])_bones.Clone(); set => _bones = value == null ? Array.Empty<Transform>() : (Transform[])value.Clone(); }
        public Transform rootBone { get; set; }
        public SkinQuality quality { get; set; }
        public bool updateWhenOffscreen { get; set; }

        /// <summary>
        /// Bounds always come from the shared mesh's own bounds, and updateWhenOffscreen is only
        /// stored. In Unity, that flag makes the renderer recompute its bounds from the skinned
        /// pose.
        /// </summary>
        internal override Bounds ContentBounds => sharedMesh != null ? sharedMesh.bounds : default;
        internal override Matrix4x4 ContentToWorld => (rootBone != null ? rootBone : transform).localToWorldMatrix;

        public float GetBlendShapeWeight(int index) => index < _blendWeights.Count ? _blendWeights[index] : 0f;
        public void SetBlendShapeWeight(int index, float value)
        {
            if (sharedMesh == null || index < 0 || index >= sharedMesh.blendShapeCount) return;
            while (_blendWeights.Count <= index) _blendWeights.Add(0f);
            _blendWeights[index] = value;
        }

        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);
        /// <summary>Linear blend skinning of the shared mesh with the bones' current poses, into this renderer's space (unscaled unless useScale).</summary>
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            mesh.Clear();
            var source = sharedMesh;
            if (source == null) return;
            var vertices = source.vertices;
            var weights = source.boneWeights;
            var binds = source.bindposes;
            Matrix4x4 toLocal = useScale ? transform.worldToLocalMatrix : Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            if (weights.Length == vertices.Length && binds.Length > 0 && _bones.Length > 0)
            {
                var skin = new Matrix4x4[binds.Length];
                for (int b = 0; b < skin.Length; b++) skin[b] = b < _bones.Length && _bones[b] != null ? toLocal * _bones[b].localToWorldMatrix * binds[b] : toLocal * transform.localToWorldMatrix;
                for (int v = 0; v < vertices.Length; v++)
                {
                    var w = weights[v]; var p = vertices[v]; var r = Vector3.zero;
                    if (w.weight0 > 0) r += skin[w.boneIndex0].MultiplyPoint3x4(p) * w.weight0;
                    if (w.weight1 > 0) r += skin[w.boneIndex1].MultiplyPoint3x4(p) * w.weight1;
                    if (w.weight2 > 0) r += skin[w.boneIndex2].MultiplyPoint3x4(p) * w.weight2;
                    if (w.weight3 > 0) r += skin[w.boneIndex3].MultiplyPoint3x4(p) * w.weight3;
                    vertices[v] = r;
                }
            }
            else if (useScale)
                for (int v = 0; v < vertices.Length; v++) vertices[v] = Vector3.Scale(vertices[v], transform.lossyScale);
            mesh.vertices = vertices;
            // Normals, UVs and colors are copied from the shared mesh unchanged, and blend-shape
            // weights are not applied. Unity's BakeMesh also skins normals and tangents and
            // includes the current blend shapes.
            mesh.normals = source.normals; mesh.uv = source.uv; mesh.colors = source.colors;
            mesh.subMeshCount = source.subMeshCount;
            for (int s = 0; s < source.subMeshCount; s++) mesh.SetIndices(source.GetIndices(s), source.GetTopology(s), s, false, 0);
            mesh.RecalculateBounds();
        }
    }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] _positions = Array.Empty<Vector3>();
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public int numCornerVertices { get; set; }
        public int numCapVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int positionCount { get => _positions.Length; set => Array.Resize(ref _positions, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 position) => _positions[index] = position;
        public Vector3 GetPosition(int index) => _positions[index];
        public void SetPositions(Vector3[] positions) { for (int i = 0; i < positions.Length && i < _positions.Length; i++) _positions[i] = positions[i]; }

        internal override Matrix4x4 ContentToWorld => useWorldSpace ? Matrix4x4.identity : transform.localToWorldMatrix;
        internal override Bounds ContentBounds
        {
            get
            {
                if (_positions.Length == 0) return default;
                Vector3 min = _positions[0], max = _positions[0];
                foreach (var p in _positions) { min = Vector3.Min(min, p); max = Vector3.Max(max, p); }
                var b = new Bounds(); b.SetMinMax(min, max); b.Expand(widthMultiplier); return b;
            }
        }
    }

    /// <summary>
    /// Empty here, whereas Unity's LODGroup holds LOD levels and size and fade settings, and has
    /// methods such as SetLODs.
    /// </summary>
    public sealed class LODGroup : Component { }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1, BlendProbesAndSkybox = 2, Simple = 3 }
}
