/*
 * Turns an ordinary wall into a construction effect: its mesh and material are swapped for a copy
 * that carries per-vertex section pivot data and for a material using a construction shader, and
 * build progress sets the shader's phase. TryCreate loads the shader once from an asset bundle,
 * builds or reuses the forming mesh and material in static caches, and returns an instance, or
 * null when the wall or shader is unsuitable. Apply swaps the renderer over on its first call and
 * then updates a property block on each call. Restore swaps the originals back. Release destroys
 * the cached copies and unloads the bundle so a later TryCreate loads again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace PeakFortnite.Runtime
{
    // Wall models opt in explicitly; unsupported meshes keep their ordinary
    // material so nothing can become invisible.
    internal sealed class WallForming
    {
        internal const string WoodModel = "PBW_W1_Solid";
        internal const string BrickModel = "PBW_B1_Solid";
        internal const string MetalModel = "PBW_M1_Solid";
        internal const string CenterWindowModel = "PBW_W1_WindowC";
        internal const string BrickCenterWindowModel = "PBW_B1_WindowC";
        internal const string MetalCenterWindowModel = "PBW_M1_WindowC";
        internal const string HalfWallModel = "PBW_W1_HalfWallS";
        internal const string DoorLeafModel = "PBW_W1_Door";
        internal const string BrickDoorLeafModel = "PBW_B1_Door";
        internal const string MetalDoorLeafModel = "PBW_M1_Door";
        internal const string CenterDoorModel = "PBW_W1_DoorC";
        private const string DoorWindowModel = "PBW_W1_DoorS";
        private const string SideDoorModel = "PBW_W1_DoorSide";
        private const string HalfWallDoorModel = "PBW_W1_HalfWallDoor";
        private const string SideHalfWallDoorModel = "PBW_W1_HalfWallDoorS";
        /// <summary>
        /// TryLoadShader rejects a shader from the bundle whose name differs from this one.
        /// </summary>
        internal const string ShaderName = "PeakFortnite/Construction/WoodWall";
        /// <summary>
        /// Looked up in an "assets" folder beside the assembly that holds this class.
        /// </summary>
        private const string BundleFile = "wood-wall-mask.bundle";

        /// <summary>
        /// Property IDs are resolved once and reused by every Apply call.
        /// </summary>
        private static readonly int PhaseProperty = Shader.PropertyToID("_BuildPhase");
        private static readonly int CenterYProperty = Shader.PropertyToID("_WallCenterY");
        private static readonly int MotionCenterProperty = Shader.PropertyToID("_MotionCenter");
        private static readonly int OrientationProperty = Shader.PropertyToID("_WallOrientation");
        private static readonly int BrickMotionProperty = Shader.PropertyToID("_BrickMotion");

        private static AssetBundle _bundle;
        private static Shader _shader;
        /// <summary>
        /// Makes loading one-shot: after a failed load, TryCreate keeps returning null until
        /// Release clears this flag.
        /// </summary>
        private static bool _attemptedLoad;
        /// <summary>
        /// Maps each source mesh to its forming copy, so walls sharing a source mesh share one
        /// copy; meshes built for an imported-model owner are never entered here.
        /// </summary>
        private static readonly Dictionary<Mesh, Mesh> Meshes = new Dictionary<Mesh, Mesh>();
        /// <summary>
        /// Keyed by the original material alone, so one forming material serves every model that
        /// uses that material.
        /// </summary>
        private static readonly Dictionary<Material, Material> Materials = new Dictionary<Material, Material>();

        private readonly MeshFilter _filter;
        private readonly MeshRenderer _renderer;
        private readonly MaterialPropertyBlock _properties = new MaterialPropertyBlock();
        private readonly Mesh _original;
        private readonly Mesh _forming;
        private readonly Material[] _originalMaterials;
        private readonly Material[] _formingMaterials;
        private readonly Vector4 _orientation;
        private readonly string _model;
        private readonly Vector2 _phaseRange;
        /// <summary>
        /// Null for door leaves; Apply and Restore then skip capturing and restoring the block.
        /// </summary>
        private readonly MaterialPropertyBlock _originalProperties;

        /// <summary>
        /// True from the first Apply until Restore.
        /// </summary>
        internal bool Active { get; private set; }

        private WallForming(MeshFilter filter, MeshRenderer renderer, Mesh forming,
            Material[] originals, Material[] materials,
            Quaternion orientation, string model, Vector2 phaseRange)
        {
            _filter = filter;
            _renderer = renderer;
            // Read while the filter still holds its original mesh, which holds because only Apply
            // swaps it.
            _original = filter.sharedMesh;
            _forming = forming;
            _originalMaterials = originals;
            _formingMaterials = materials;
            // Packed as x, y, z, w so Apply can pass it to the shader with SetVector.
            _orientation = new Vector4(orientation.x, orientation.y, orientation.z, orientation.w);
            _model = model;
            _phaseRange = phaseRange;
            // Door leaves do not capture their original property block; every
            // other model restores it after forming.
            if (!IsDoorLeaf(model))
                _originalProperties = new MaterialPropertyBlock();
        }

        // Each supported model publishes its phase range, valid only when its
        // section count matches the authored source; anything else gets none.
        private static Vector2 PhaseRange(SourceRigidSections source)
        {
            // A range is returned only when the section count matches exactly. For example, a wood
            // solid with 27 sections gets (5, 27), while one with 26 sections gets zero, and
            // Supports then reports false.
            switch (source.Model)
            {
                case WoodModel: return source.Sections.Length == 27 ? new Vector2(5f, 27f) : Vector2.zero;
                case BrickModel: return source.Sections.Length == 120 ? new Vector2(24f, 121f) : Vector2.zero;
                case MetalModel: return source.Sections.Length == 29 ? new Vector2(10f, 29f) : Vector2.zero;
                case CenterWindowModel: return source.Sections.Length == 37 ? new Vector2(9f, 37f) : Vector2.zero;
                case BrickCenterWindowModel:
                    return source.Sections.Length == 105 ? new Vector2(34f, 107f) : Vector2.zero;
                case MetalCenterWindowModel:
                    return source.Sections.Length == 25 ? new Vector2(12f, 25f) : Vector2.zero;
                case "PBW_B1_WindowSide":
                    return source.Sections.Length == 110 ? new Vector2(30f, 110f) : Vector2.zero;
                case "PBW_B1_Windows":
                    return source.Sections.Length == 103 ? new Vector2(35f, 103f) : Vector2.zero;
                case "PBW_B1_HalfWallS":
                    return source.Sections.Length == 59 ? new Vector2(19f, 59f) : Vector2.zero;
                case "PBW_B1_DoorC":
                    return source.Sections.Length == 106 ? new Vector2(18f, 106f) : Vector2.zero;
                case "PBW_B1_DoorS":
                    return source.Sections.Length == 111 ? new Vector2(28f, 111f) : Vector2.zero;
                case "PBW_B1_DoorSide":
                    return source.Sections.Length == 115 ? new Vector2(25f, 115f) : Vector2.zero;
                case "PBW_B1_HalfWallDoor":
                    return source.Sections.Length == 48 ? new Vector2(15f, 48f) : Vector2.zero;
                case "PBW_B1_HalfWallDoorS":
                    return source.Sections.Length == 45 ? new Vector2(17f, 45f) : Vector2.zero;
                case "PBW_M1_WindowSide":
                    return source.Sections.Length == 26 ? new Vector2(11f, 26f) : Vector2.zero;
                case "PBW_M1_Windows":
                    return source.Sections.Length == 26 ? new Vector2(14f, 26f) : Vector2.zero;
                case "PBW_M1_HalfWall":
                    return source.Sections.Length == 16 ? new Vector2(4f, 16f) : Vector2.zero;
                case "PBW_M1_DoorC":
                    return source.Sections.Length == 25 ? new Vector2(12f, 25f) : Vector2.zero;
                case "PBW_M1_DoorS":
                    return source.Sections.Length == 29 ? new Vector2(14f, 29f) : Vector2.zero;
                case "PBW_M1_DoorSide":
                    return source.Sections.Length == 30 ? new Vector2(11f, 30f) : Vector2.zero;
                case "PBW_M1_HalfWallDoor":
                    return source.Sections.Length == 18 ? new Vector2(8f, 18f) : Vector2.zero;
                case "PBW_M1_HalfWallDoorS":
                    return source.Sections.Length == 18 ? new Vector2(8f, 18f) : Vector2.zero;
                case HalfWallModel: return source.Sections.Length == 20 ? new Vector2(5f, 20f) : Vector2.zero;
                case "PBW_W1_WindowSide":
                    return source.Sections.Length == 36 ? new Vector2(12f, 36f) : Vector2.zero;
                case "PBW_W1_Windows":
                    return source.Sections.Length == 42 ? new Vector2(15f, 42f) : Vector2.zero;
                case CenterDoorModel: return source.Sections.Length == 30 ? new Vector2(12f, 30f) : Vector2.zero;
                case DoorWindowModel: return source.Sections.Length == 36 ? new Vector2(12f, 36f) : Vector2.zero;
                case SideDoorModel: return source.Sections.Length == 29 ? new Vector2(8f, 29f) : Vector2.zero;
                case HalfWallDoorModel: return source.Sections.Length == 18 ? new Vector2(9f, 18f) : Vector2.zero;
                case SideHalfWallDoorModel: return source.Sections.Length == 16 ? new Vector2(8f, 16f) : Vector2.zero;
                case DoorLeafModel: return source.Sections.Length == 10 ? new Vector2(0f, 10f) : Vector2.zero;
                case BrickDoorLeafModel:
                    return source.Sections.Length == 24 ? new Vector2(0f, 24f) : Vector2.zero;
                case MetalDoorLeafModel:
                    return source.Sections.Length == 20 ? new Vector2(0f, 20f) : Vector2.zero;
                default: return Vector2.zero;
            }
        }

        /// <summary>
        /// Door leaves start their range at 0 but end above 0, so they still count as supported.
        /// </summary>
        internal static bool Supports(SourceRigidSections source) { return PhaseRange(source).y > 0f; }
        internal static bool IsDoorLeaf(string model) { return model == DoorLeafModel || model == BrickDoorLeafModel || model == MetalDoorLeafModel; }
        internal static bool IsDoorFrame(string model)
        {
            return model == CenterDoorModel || model == DoorWindowModel ||
                model == SideDoorModel || model == HalfWallDoorModel ||
                model == SideHalfWallDoorModel;
        }

        // Half-wall models drive their completion separately.
        internal static bool UsesHalfWallCompletion(string model)
        {
            switch (model)
            {
                case HalfWallModel:
                case "PBW_B1_HalfWallS":
                case HalfWallDoorModel:
                case "PBW_B1_HalfWallDoor":
                case "PBW_M1_HalfWallDoor":
                case SideHalfWallDoorModel:
                case "PBW_B1_HalfWallDoorS":
                case "PBW_M1_HalfWallDoorS":
                case "PBW_M1_HalfWall":
                    return true;
                default:
                    return false;
            }
        }

        // Builds (or reuses) a copy of the mesh whose UV3 carries each vertex's
        // placed section pivot and UV5 its raw pivot and random value. Active
        // walls replace only their renderer mesh and materials; Restore puts
        // the originals back.
        internal static WallForming TryCreate(MeshFilter filter, SourceRigidSections source,
            Quaternion orientation, Func<int, Vector3> placedPivot,
            ImportedModelLifetime meshOwner = null, bool reflected = false)
        {
            // The first call here triggers the bundle load; later calls reuse its cached outcome.
            if (!TryLoadShader() || !filter.TryGetComponent(out MeshRenderer renderer))
                return null;
            Material[] originals = renderer.sharedMaterials;
            // Only walls with exactly one submesh and one material that has a _BaseMap texture
            // qualify; anything else returns null and keeps its ordinary look.
            if (originals.Length != filter.sharedMesh.subMeshCount
                || originals.Length != 1 || originals[0] == null
                || !originals[0].HasProperty("_BaseMap")
                || originals[0].GetTexture("_BaseMap") == null)
                return null;

            Mesh mesh = filter.sharedMesh;
            // A mesh owned by an imported model is not shared; it is destroyed
            // with its owner.
            if (meshOwner != null || !Meshes.TryGetValue(mesh, out Mesh forming))
            {
                // Both arrays are indexed by section Id, so Ids must run from 0 to Sections.Length
                // - 1, and VertexSections needs an entry for every vertex.
                var placedPivots = new Vector4[source.Sections.Length];
                var movement = new Vector4[source.Sections.Length];
                foreach (SourceRigidSection section in source.Sections)
                {
                    Vector3 rawPivot = new Vector3(section.Pivot[0], section.Pivot[1], section.Pivot[2]);
                    Vector3 placedOriginal = placedPivot(section.Id);
                    // The w component carries the first RawUV1 value of the section.
                    placedPivots[section.Id] = new Vector4(placedOriginal.x, placedOriginal.y,
                        placedOriginal.z, section.RawUV1[0]);
                    if (reflected)
                    {
                        // Reflected walls pass y and the negated z through ComplementPivotHash; z
                        // is negated again afterwards, so its sign is kept.
                        rawPivot.y = ComplementPivotHash(rawPivot.y);
                        rawPivot.z = -ComplementPivotHash(-rawPivot.z);
                    }
                    movement[section.Id] = new Vector4(rawPivot.x, rawPivot.y,
                        rawPivot.z, section.Random);
                }
                var uv3 = new Vector4[mesh.vertexCount];
                var uv5 = new Vector4[mesh.vertexCount];
                for (int i = 0; i < uv3.Length; i++)
                {
                    int section = source.VertexSections[i];
                    uv3[i] = placedPivots[section];
                    uv5[i] = movement[section];
                }
                // The source mesh is copied, so the original asset keeps its UVs and colors.
                forming = UnityEngine.Object.Instantiate(mesh);
                forming.name = source.Model + " forming geometry";
                forming.SetUVs(3, uv3);
                forming.SetUVs(5, uv5);
                if (reflected)
                {
                    // Green and blue vertex colors are inverted for reflected walls, for example g
                    // 0.2 becomes 0.8. A mesh without colors yields an empty array and stays
                    // without colors.
                    Color[] colors = mesh.colors;
                    for (int i = 0; i < colors.Length; i++)
                    {
                        colors[i].g = 1f - colors[i].g;
                        colors[i].b = 1f - colors[i].b;
                    }
                    forming.colors = colors;
                }
                // Placed positions can exceed the asset's local bounds.
                // Keep a finite, conservative cull volume on the receiving mesh.
                Bounds bounds = mesh.bounds;
                // Expand grows the size by 16 m horizontally and 25 m vertically, half on each
                // side. A 4 m wide wall therefore culls as a 20 m wide box, so the sections don't
                // pop out of view while they fly to their placed positions.
                bounds.Expand(new Vector3(16f, 25f, 16f));
                forming.bounds = bounds;
                if (meshOwner != null)
                    meshOwner.Owned.Add(forming);
                else
                    Meshes.Add(mesh, forming);
            }

            Material original = originals[0];
            // The cache key ignores the model, so a later model with the same material reuses the
            // material named after the first model.
            if (!Materials.TryGetValue(original, out Material formingMaterial))
            {
                formingMaterial = new Material(_shader) { name = source.Model + " forming material" };
                formingMaterial.SetTexture("_BaseMap", original.GetTexture("_BaseMap"));
                if (original.HasProperty("_BumpMap"))
                {
                    Texture normal = original.GetTexture("_BumpMap");
                    if (!(normal is null))
                        formingMaterial.SetTexture("_BumpMap", normal);
                }
                float smoothness = original.HasProperty("_Smoothness")
                    ? original.GetFloat("_Smoothness") : 0.22f;
                formingMaterial.SetFloat("_Smoothness", smoothness);
                formingMaterial.SetFloat("_ApplyMotion", 1f);
                formingMaterial.SetFloat("_GameplayLighting", 1f);
                Materials.Add(original, formingMaterial);
            }
            // Each instance gets its own one-element array, but the material inside it is shared.
            return new WallForming(filter, renderer, forming,
                originals, new[] { formingMaterial }, orientation, source.Model,
                PhaseRange(source));
        }

        private static float ComplementPivotHash(float metres)
        {
            // Works on the fraction of 100 × metres × 0.333333. For metres 0.5, hundredths is
            // 16.66665, the fraction is 0.66665, and 1 − 0.66665 = 0.33335, which divides back to
            // about 0.0100. A fraction of 0 gives 1, which is capped at 0.999999, or about 0.03.
            float hundredths = 100f * metres * 0.333333f;
            return Mathf.Min(1f - (hundredths - Mathf.Floor(hundredths)), 0.999999f) /
                0.333333f / 100f;
        }

        private float PhaseFor(float progress)
        {
            // Other models map progress linearly. For a brick solid with range (24, 121), progress
            // 0.5 gives 72.5. Mathf.Lerp clamps progress to 0..1.
            if (_model != WoodModel)
                return Mathf.Lerp(_phaseRange.x, _phaseRange.y, progress);
            // The wood wall spends the first quarter of progress on phases 5..9
            // and the remaining three quarters on phases 9..27.
            if (progress <= 0.25f)
                return Mathf.Lerp(5f, 9f, progress * 4f);
            // For example, progress 0.1 gives Lerp(5, 9, 0.4) = 6.6, and progress 0.5 gives 9 + 18
            // × 0.333 = 15.
            return Mathf.Lerp(9f, 27f, (progress - 0.25f) / 0.75f);
        }

        internal static bool IsCachedMesh(Mesh mesh)
        {
            // Scans the cached forming meshes linearly; meshes held by an imported-model owner are
            // not found here.
            return mesh != null && Meshes.ContainsValue(mesh);
        }

        internal void Apply(float progress)
        {
            if (!Active)
            {
                // The original block is captured before the swap, so Restore can put back what the
                // renderer had before forming began.
                if (_originalProperties != null)
                    _renderer.GetPropertyBlock(_originalProperties);
                _filter.sharedMesh = _forming;
                _renderer.sharedMaterials = _formingMaterials;
                Active = true;
            }
            // The current block is read first, so values that other code set on the renderer
            // survive this update.
            _renderer.GetPropertyBlock(_properties);
            _properties.SetFloat(PhaseProperty, PhaseFor(progress));
            _properties.SetFloat(CenterYProperty,
                _renderer.transform.TransformPoint(_original.bounds.center).y);
            _properties.SetVector(MotionCenterProperty,
                (Vector4)_original.bounds.center);
            _properties.SetVector(OrientationProperty, _orientation);
            // Brick models enable brick motion.
            _properties.SetFloat(BrickMotionProperty,
                _model.StartsWith("PBW_B1_", StringComparison.Ordinal) ? 1f : 0f);
            _renderer.SetPropertyBlock(_properties);
        }

        internal void Restore()
        {
            if (!Active)
                return;
            // The mesh is reverted only if the filter still holds the forming copy, so a mesh
            // assigned elsewhere meanwhile is left in place.
            if (_filter != null && _filter.sharedMesh == _forming)
                _filter.sharedMesh = _original;
            if (_renderer != null)
            {
                _renderer.sharedMaterials = _originalMaterials;
                if (_originalProperties != null)
                    _renderer.SetPropertyBlock(_originalProperties);
            }
            Active = false;
        }

        private static bool TryLoadShader()
        {
            // Later calls report the first attempt's outcome without touching the disk.
            if (_attemptedLoad)
                return _shader != null;
            _attemptedLoad = true;
            try
            {
                string directory = Path.GetDirectoryName(typeof(WallForming).Assembly.Location);
                string path = Path.Combine(directory, "assets", BundleFile);
                if (!File.Exists(path))
                    throw new FileNotFoundException(BundleFile);
                _bundle = AssetBundle.LoadFromFile(path);
                Shader shader = _bundle == null ? null
                    : _bundle.LoadAsset<Shader>("wall_construction_mask_lab");
                // The shader is refused if it is missing, unsupported on the current GPU, or
                // carries another name.
                if (shader == null || !shader.isSupported || shader.name != ShaderName)
                    throw new InvalidDataException("The wall construction shader is missing or unsupported");
                _shader = shader;
                return true;
            }
            catch (Exception exception)
            {
                // Unload(true) also unloads any assets already loaded from the bundle, so a failed
                // attempt leaves nothing behind.
                if (_bundle != null)
                    _bundle.Unload(true);
                _bundle = null;
                Debug.LogWarning("Wall forming shader unavailable: " + exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Destroys every cached forming mesh and material and clears both caches. Instances
        /// created earlier still reference these destroyed objects.
        /// </summary>
        internal static void Release()
        {
            foreach (Mesh mesh in Meshes.Values)
            {
                if (mesh != null)
                    UnityEngine.Object.Destroy(mesh);
            }
            foreach (Material material in Materials.Values)
            {
                if (material != null)
                    UnityEngine.Object.Destroy(material);
            }
            Meshes.Clear();
            Materials.Clear();
            if (_bundle != null)
                _bundle.Unload(false);
            _bundle = null;
            _shader = null;
            // Clearing the flag lets the next TryCreate load the bundle again.
            _attemptedLoad = false;
        }
    }
}
