/*
 * Loads mesh models stored as JSON files under the plugin's assets/models folder and builds Unity
 * objects from them. TryData finds a file by name, parses it into the serializable Source* types,
 * checks its geometry and caches the result, including rejections. MakeMesh and MakeMaterials turn
 * that data into a Mesh and one material per submesh, and LoadTexture reads image files for those
 * materials. TryInstantiate ties these steps together into a GameObject with a node hierarchy and
 * a plain or skinned renderer. Every mesh, material and texture it creates is listed in an
 * ImportedModelLifetime, which destroys them when the root object is destroyed.
 */
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace PeakFortnite.Runtime;

[Serializable]
public sealed class SourceSubmesh
{
    public int MaterialIndex;
    /// <summary>
    /// Triangle index triples into the model's vertex list; MakeMesh sets them as one submesh, with
    /// a copy of this array.
    /// </summary>
    public int[] Indices = null!;
}

[Serializable]
public sealed class SourceMaterial
{
    public string Name = null!;
    /// <summary>
    /// Texture paths are relative to ModelRoot and use '/' separators; LoadTexture resolves them
    /// and returns null for a missing file.
    /// </summary>
    public string? BaseColorTexture;
    public string? NormalTexture;
    public string? EmissiveTexture;
    public string? MaskTexture;
}

[Serializable]
public sealed class SourceNode
{
    public string Name = null!;
    /// <summary>
    /// Translation and Scale are applied only when they hold exactly 3 values.
    /// </summary>
    public float[]? Translation;
    /// <summary>
    /// Rotation is applied only when it holds exactly 4 values, read in x, y, z, w order.
    /// </summary>
    public float[]? Rotation;
    public float[]? Scale;
    /// <summary>
    /// Indices into the Nodes array; TryInstantiate skips indices outside that array.
    /// </summary>
    public int[]? Children;
    public int Mesh = -1;
    public int Skin = -1;
}

[Serializable]
public sealed class SourceSkin
{
    /// <summary>
    /// Each joint is an index into the model's Nodes, giving the bone Transform at that position.
    /// </summary>
    public int[] Joints = null!;
    /// <summary>
    /// Holds 16 floats per joint in column-major order: float m goes to row m % 4, column m / 4.
    /// </summary>
    public float[] BindPoses = null!;
}
[Serializable]
public sealed class SourceUVSet { public int Channel; public float[] Values = null!; }

[Serializable]
public sealed class SourceModel
{
    public string Name = null!;
    /// <summary>
    /// Vertex positions as flat x, y, z triples; 9 floats give 3 vertices.
    /// </summary>
    public float[] Vertices = null!;
    /// <summary>
    /// Normals hold three floats per vertex and UV two; an array of any other length is ignored,
    /// not partly used.
    /// </summary>
    public float[]? Normals, UV;
    /// <summary>
    /// Tangents hold x, y, z, w per vertex and Colors hold r, g, b, a per vertex.
    /// </summary>
    public float[]? Tangents;
    public float[]? Colors;
    public int[] Indices = null!;
    public SourceSubmesh[]? Submeshes;
    public SourceMaterial[]? Materials;
    public SourceUVSet[]? UVSets;
    /// <summary>
    /// BoneIndices and BoneWeights hold four entries per vertex; skinning is set up only when both
    /// have exactly that length.
    /// </summary>
    public int[]? BoneIndices;
    public int[]? RemovableProjectileVertices;
    public float[]? BoneWeights;
    public SourceNode[]? Nodes;
    public SourceSkin[]? Skins;
}

internal sealed class ImportedModelLifetime : MonoBehaviour
{
    /// <summary>
    /// Holds every object created for one imported model, so that destroying the root object also
    /// frees its meshes, materials and textures.
    /// </summary>
    internal readonly System.Collections.Generic.List<UnityEngine.Object> Owned = new();
    private void OnDestroy()
    {
        foreach (var item in Owned) if (item != null) UnityEngine.Object.Destroy(item);
        Owned.Clear();
    }
}
public static class FortniteModelLoader
{
    /// <summary>
    /// Maps a file name with its ".model.json" part removed to the file's full path. Lookups ignore
    /// case, so names differing only in case share one entry.
    /// </summary>
    private static readonly Dictionary<string, string> Paths = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Caches parse results by name; a null value marks a model that was rejected, so its file is
    /// not read again.
    /// </summary>
    private static readonly Dictionary<string, SourceModel?> Models = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set before the folder scan runs, so the scan happens once; files added later are not found.
    /// </summary>
    private static bool _indexed;
    /// <summary>
    /// The assets/models folder beside the plugin assembly.
    /// </summary>
    public static string ModelRoot => Path.Combine(Path.GetDirectoryName(typeof(FortniteModelLoader).Assembly.Location)!, "assets", "models");
    public static bool TryData(string name, out SourceModel? model)
    {
        // A cached rejection returns false here without touching the file again.
        if (Models.TryGetValue(name, out model)) return model != null;
        if (!_indexed) { _indexed = true; if (Directory.Exists(ModelRoot)) foreach (var path in Directory.GetFiles(ModelRoot, "*.model.json", SearchOption.AllDirectories)) Paths[Path.GetFileName(path).Replace(".model.json", "")] = path; }
        // A name with no file is not cached, so every later call repeats this lookup and returns
        // false.
        if (!Paths.TryGetValue(name, out var jsonPath)) return false;
        using var sourceProfile = new LabIslandProfile.EditSample(LabIslandProfile.EditStep.ModelRead);
        try {
            // Files larger than 128 MiB are rejected before parsing.
            if (new FileInfo(jsonPath).Length > 128L * 1024L * 1024L) throw new InvalidDataException("Source model too large");
            model = BuildSerializer.DeserializeFile<SourceModel>(jsonPath);
            // A null model or null Vertices gives a count of 0, which fails the next check.
            var vertexCount = model?.Vertices?.Length / 3 ?? 0;
            // Requires 3 to 1,000,000 vertices, a whole number of xyz triples and a whole number
            // of index triples.
            if (vertexCount < 3 || vertexCount > 1000000 || model!.Vertices.Length % 3 != 0 || model.Indices == null || model.Indices.Length % 3 != 0) throw new InvalidDataException("Invalid source geometry arrays");
            // Every coordinate must be finite, with absolute value at most 10000.
            foreach (var value in model.Vertices) if (float.IsNaN(value) || float.IsInfinity(value) || Mathf.Abs(value) > 10000f) throw new InvalidDataException("Invalid source coordinate");
            foreach (var index in model.Indices) if (index < 0 || index >= vertexCount) throw new InvalidDataException("Invalid source index");
            Models[name] = model;
            return true;
        }
        catch (Exception exception) { Debug.LogWarning($"Source model {name} rejected: {exception.Message}"); Models[name] = null; model = null; return false; }
    }
    /// <summary>
    /// rotation counts quarter turns about Y around the point (2.56, 0, 2.56); mirror reflects x in
    /// 5.12 first, so x = 1 becomes 4.12.
    /// </summary>
    public static Mesh MakeMesh(SourceModel source, Vector3 offset, int rotation = 0, bool mirror = false)
    {
        var vertexCount = source.Vertices.Length / 3; var vertices = new Vector3[vertexCount]; var normals = new Vector3[vertexCount]; var uvs = new Vector2[vertexCount];
        var placement = Quaternion.Euler(0, rotation * 90, 0); var center = new Vector3(2.56f, 0, 2.56f);
        for (var i = 0; i < vertexCount; i++)
        {
            var point = new Vector3(source.Vertices[i * 3], source.Vertices[i * 3 + 1], source.Vertices[i * 3 + 2]) + offset;
            // Mirroring happens after the offset and before the rotation.
            if (mirror) point.x = 5.12f - point.x;
            vertices[i] = center + placement * (point - center);
            // Normals get the same reflection and rotation as the positions.
            if (source.Normals != null && source.Normals.Length == vertexCount * 3) { var n = new Vector3(source.Normals[i * 3], source.Normals[i * 3 + 1], source.Normals[i * 3 + 2]); if (mirror) n.x = -n.x; normals[i] = placement * n; }
            if (source.UV != null && source.UV.Length == vertexCount * 2) uvs[i] = new Vector2(source.UV[i * 2], source.UV[i * 2 + 1]);
        }
        // Meshes with more than 65535 vertices need 32-bit indices.
        var mesh = new Mesh { name = source.Name }; if (vertexCount > ushort.MaxValue) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        mesh.vertices = vertices; mesh.uv = uvs;
        foreach (var set in source.UVSets ?? Array.Empty<SourceUVSet>()) if (set.Channel is 1 or 2 && set.Values?.Length == vertexCount * 2)
                {
                    var values = set.Values;
                    // A channel 2 set is skipped when every pair is exactly (0, 1).
                    if (set.Channel == 2 && !HasThirdUv(values)) continue;
                    var coordinates = new Vector2[vertexCount]; for (var i = 0; i < vertexCount; i++) coordinates[i] = new Vector2(values[i * 2], values[i * 2 + 1]);
                    mesh.SetUVs(set.Channel, coordinates);
                }
        if (source.Normals != null && source.Normals.Length == vertexCount * 3) mesh.normals = normals;
        // With no submeshes, the model's Indices form a single submesh. MakeMaterials uses the
        // same count, so materials match submeshes one for one.
        var submeshes = source.Submeshes; mesh.subMeshCount = submeshes is { Length: > 0 } ? submeshes.Length : 1;
        for (var s = 0; s < mesh.subMeshCount; s++)
        {
            // The index array is cloned so that reversing the winding below does not change the
            // cached model.
            var triangles = (int[])(submeshes is { Length: > 0 } ? submeshes[s].Indices : source.Indices).Clone();
            // Mirroring flips triangle facing, so the second and third index of each triangle are
            // swapped to restore it.
            if (mirror) for (var i = 0; i < triangles.Length; i += 3) { (triangles[i + 1], triangles[i + 2]) = (triangles[i + 2], triangles[i + 1]); }
            mesh.SetTriangles(triangles, s);
        }
        // Normals are recalculated only after the triangles are set, since the calculation uses
        // them.
        if (source.Normals == null || source.Normals.Length != vertexCount * 3) mesh.RecalculateNormals();
        if (source.Tangents?.Length == vertexCount * 4)
        {
            var tangents = new Vector4[vertexCount];
            // Under mirroring, both the tangent's x and its w sign are negated, so the tangent
            // basis matches the reflected normals.
            for (var i = 0; i < vertexCount; i++) { var t = placement * new Vector3(source.Tangents[i * 4] * (mirror ? -1 : 1), source.Tangents[i * 4 + 1], source.Tangents[i * 4 + 2]); tangents[i] = new Vector4(t.x, t.y, t.z, source.Tangents[i * 4 + 3] * (mirror ? -1 : 1)); }
            mesh.tangents = tangents;
        }
        else if (source.UV?.Length == vertexCount * 2) mesh.RecalculateTangents();
        if (source.Colors?.Length == vertexCount * 4) { var colors = new Color[vertexCount]; for (var i = 0; i < vertexCount; i++) colors[i] = new Color(source.Colors[i * 4], source.Colors[i * 4 + 1], source.Colors[i * 4 + 2], source.Colors[i * 4 + 3]); mesh.colors = colors; }
        mesh.RecalculateBounds(); return mesh;
    }
    /// <summary>
    /// Returns false only when every UV pair is exactly (0, 1); the first pair that differs returns
    /// true.
    /// </summary>
    private static bool HasThirdUv(float[] values) { for (var i = 0; i < values.Length; i += 2) if (values[i] != 0 || values[i + 1] != 1) return true; return false; }
    public static Material[] MakeMaterials(SourceModel model, List<UnityEngine.Object> owned)
    {
        // An empty or missing Submeshes array gives one material, matching MakeMesh.
        var count = Math.Max(1, model.Submeshes?.Length ?? 1); var result = new Material[count];
        for (var s = 0; s < count; s++)
        {
            var materialIndex = model.Submeshes is { Length: > 0 } ? model.Submeshes[s].MaterialIndex : 0;
            // A material index outside the Materials array gives a null source, so the submesh
            // gets the fallback name and white look below.
            var source = model.Materials is { Length: > 0 } && materialIndex >= 0 && materialIndex < model.Materials.Length ? model.Materials[materialIndex] : null;
            if (source?.Name == "MI_Second_Chance_Screen") {
                // RebootScreen's shared material is not added to owned, so destroying this model
                // does not destroy it.
                result[s] = RebootScreen.SharedMaterial;
            } else
{
            // When ChestSourceMaterials supplies a material, that one is used and no new material
            // is created.
            if (ChestSourceMaterials.TrySurface(source, out var chestSurface)) { result[s] = chestSurface; continue; }
            // URP Lit is tried first and Standard second; the new material is added to owned at
            // once.
            var material = new Material(Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard")) { name = source?.Name ?? $"{model.Name} source material" }; owned.Add(material);
            var glass = source?.Name is "M_ZapZap_Glass_01_Inst" or "MI_MedMist_Glass" or "M_MedMist_Pickup_Material" or "MI_Gadget_EnergyDrink_Glass" or "M_ChugJugGlass";
            if (glass) {
                bool zap = source!.Name == "M_ZapZap_Glass_01_Inst", mist = source!.Name == "M_MedMist_Pickup_Material", energy = source!.Name == "MI_Gadget_EnergyDrink_Glass";
                var color = source!.Name == "M_ChugJugGlass" ? new Color(0f, .26f, .253291f, .65f) : energy ? new Color(.78f, .88f, 1f, .85f) : zap ? new Color(.070752f, .142152f, .235f, .4f) : mist ? new Color(.052174f, .6f, 0f, .4f) : new Color(0f, 0f, 0f, .16f);
                material.SetColor("_BaseColor", color); material.SetColor("_Color", color); material.SetFloat("_Metallic", energy ? .25f : zap ? .4f : .1f); material.SetFloat("_Smoothness", energy ? 1f : .88f);
                // These settings switch the material to alpha-blended transparency and turn off
                // depth writes.
                material.SetFloat("_Surface", 1); material.SetFloat("_SrcBlend", 5); material.SetFloat("_DstBlend", 10); material.SetFloat("_ZWrite", 0);
                if (!string.IsNullOrEmpty(source.BaseColorTexture)) {
                    // For the energy drink glass, texture alpha is remapped from 0–255 to 96–255;
                    // a = 128 gives lerp(96, 255, 0.502) ≈ 176.
                    var baseTexture = LoadTexture(source.BaseColorTexture!, owned); if (energy && baseTexture != null) { var glassPixels = baseTexture.GetPixels32(); for (var pixel = 0; pixel < glassPixels.Length; pixel++) glassPixels[pixel].a = (byte)Mathf.RoundToInt(Mathf.Lerp(96f, 255f, glassPixels[pixel].a / 255f)); baseTexture.SetPixels32(glassPixels); baseTexture.Apply(); } material.SetTexture("_BaseMap", baseTexture);
                }
                if (!string.IsNullOrEmpty(source.NormalTexture)) { material.SetTexture("_BumpMap", LoadTexture(source.NormalTexture!, owned, true)); material.SetFloat("_BumpScale", .1f); material.EnableKeyword("_NORMALMAP"); }
                material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT"); material.SetOverrideTag("RenderType", "Transparent"); material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
            } else
            {
                // The non-glass path sets properties only where the shader has them, so both URP
                // and Standard names work.
                if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", Color.white);
                if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
                if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", .22f);
                if (source != null && !string.IsNullOrEmpty(source.BaseColorTexture))
                {
                    var texture = LoadTexture(source.BaseColorTexture!, owned);
                    if (texture != null) { if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", texture); if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", texture); }
                }
                if (source != null && !string.IsNullOrEmpty(source.NormalTexture))
                {
                    var normal = LoadTexture(source.NormalTexture!, owned, true);
                    if (normal != null && material.HasProperty("_BumpMap")) { material.SetTexture("_BumpMap", normal); material.EnableKeyword("_NORMALMAP"); }
                }
                if (source != null && !string.IsNullOrEmpty(source.EmissiveTexture))
                {
                    var emission = LoadTexture(source.EmissiveTexture!, owned);
                    // Emission is enabled with a white color, so the emissive texture gives the
                    // glow color.
                    if (emission != null && material.HasProperty("_EmissionMap")) { material.SetTexture("_EmissionMap", emission); material.SetColor("_EmissionColor", Color.white); material.EnableKeyword("_EMISSION"); }
                }
            }
            result[s] = material;
            }
        }
        return result;
    }
    internal static Texture2D? LoadTexture(string relative, List<UnityEngine.Object> owned, bool linear = false)
    {
        // Relative paths use '/' and are resolved to a full path under ModelRoot.
        var path = Path.GetFullPath(Path.Combine(ModelRoot, relative.Replace('/', Path.DirectorySeparatorChar)));
        // Paths that resolve outside ModelRoot, such as ones using "..", and missing files both
        // return null.
        if (!path.StartsWith(Path.GetFullPath(ModelRoot) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !File.Exists(path)) return null;
        // The texture has mipmaps; linear is true for normal maps, so they are read without sRGB
        // conversion.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear) { name = Path.GetFileName(path), wrapMode = TextureWrapMode.Repeat };
        // An image that fails to decode is destroyed here and never added to owned.
        if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(path))) { UnityEngine.Object.Destroy(texture); return null; }
        owned.Add(texture); return texture;
    }
    public static bool TryInstantiate(string name, Transform parent, out GameObject? root)
    {
        root = null; if (!TryData(name, out var source)) return false;
        // The lifetime component is added before any asset is built, so the catch below can free
        // partial work by destroying root.
        root = new GameObject("Fortnite source " + name); root.transform.SetParent(parent, false); var owner = root.AddComponent<ImportedModelLifetime>();
        try
        {
            var mesh = MakeMesh(source!, Vector3.zero); owner.Owned.Add(mesh);
            // A model with no Nodes gets no child transforms.
            var nodeData = source!.Nodes; var nodes = nodeData != null ? new Transform[nodeData.Length] : Array.Empty<Transform>();
            for (var i = 0; i < nodes.Length; i++) {
                var node = new GameObject(nodeData![i].Name ?? "Source node " + i).transform;
                // All nodes are first parented to root; the second pass moves listed children
                // under their parents.
                node.SetParent(root.transform, false); nodes[i] = node;
                var translation = nodeData[i].Translation; var rotation = nodeData[i].Rotation; var scale = nodeData[i].Scale;
                if (translation != null && translation.Length == 3) node.localPosition = new Vector3(translation[0], translation[1], translation[2]);
                if (rotation != null && rotation.Length == 4) node.localRotation = new Quaternion(rotation[0], rotation[1], rotation[2], rotation[3]);
                if (scale != null && scale.Length == 3) node.localScale = new Vector3(scale[0], scale[1], scale[2]);
            }
            for (var i = 0; i < nodes.Length; i++)
            {
                var children = nodeData![i].Children ?? Array.Empty<int>();
                // SetParent with false keeps the local values set above, so each node's transform
                // stays relative to its new parent.
                foreach (var child in children) if (child >= 0 && child < nodes.Length) nodes[child].SetParent(nodes[i], false);
            }
            Renderer renderer;
            // The skinned path needs at least one skin plus bone indices and weights with four
            // entries per vertex; otherwise a plain MeshRenderer is used.
            if (source.Skins is { Length: > 0 } skins && source.BoneIndices?.Length == mesh.vertexCount * 4 && source.BoneWeights?.Length == mesh.vertexCount * 4)
            {
                // Only the first skin is used, and its first joint becomes the root bone.
                var skin = skins[0]; var bones = new Transform[skin.Joints.Length]; for (var i = 0; i < bones.Length; i++) bones[i] = nodes[skin.Joints[i]];
                var bindPoses = new Matrix4x4[bones.Length]; for (var i = 0; i < bindPoses.Length; i++) for (var m = 0; m < 16; m++) bindPoses[i][m % 4, m / 4] = skin.BindPoses[i * 16 + m];
                var weights = new BoneWeight[mesh.vertexCount]; for (var i = 0; i < weights.Length; i++) weights[i] = new BoneWeight { boneIndex0 = source.BoneIndices[i * 4], boneIndex1 = source.BoneIndices[i * 4 + 1], boneIndex2 = source.BoneIndices[i * 4 + 2], boneIndex3 = source.BoneIndices[i * 4 + 3], weight0 = source.BoneWeights[i * 4], weight1 = source.BoneWeights[i * 4 + 1], weight2 = source.BoneWeights[i * 4 + 2], weight3 = source.BoneWeights[i * 4 + 3] };
                mesh.bindposes = bindPoses; mesh.boneWeights = weights;
                // updateWhenOffscreen recomputes bounds as bones move, and localBounds starts from
                // the mesh bounds.
                var skinned = root.AddComponent<SkinnedMeshRenderer>(); skinned.sharedMesh = mesh; skinned.bones = bones; skinned.rootBone = bones[0]; skinned.updateWhenOffscreen = true; skinned.localBounds = mesh.bounds; renderer = skinned;
            }
            else { root.AddComponent<MeshFilter>().sharedMesh = mesh; renderer = root.AddComponent<MeshRenderer>(); }
            // Materials and textures are added to the same owned list as the mesh.
            renderer.sharedMaterials = MakeMaterials(source, owner.Owned);
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            return true;
        }
        catch (Exception exception) { Debug.LogWarning("Source tool import failed: " + exception.Message); UnityEngine.Object.Destroy(root); root = null; return false; }
    }
}
