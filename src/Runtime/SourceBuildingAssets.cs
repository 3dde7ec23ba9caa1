/*
 * Resolves building piece specs to catalog definitions and turns their source models into Unity
 * meshes and materials, caching what can be shared. Read loads the catalog and its support,
 * lifecycle and topology side files once, registering entries into the profile tables. Shared
 * meshes are keyed by model name, offset, rotation and mirror, and material arrays are shared per
 * model and by texture signature. Collision geometry and physics baking are done once per cached
 * mesh. TryRender and TryCollision return new meshes that the caller owns, while Release destroys
 * the cached and owned objects and lets the catalog be read again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Newtonsoft.Json.Linq;
using PeakFortnite.Core;
using UnityEngine;

namespace PeakFortnite.Runtime;

public static class SourceBuildingAssets
{
    /// <summary>
    /// Keyed by kind, material, mask and edit code; rotation is not part of the key.
    /// </summary>
    static readonly Dictionary<(int, int, int, int), SourceBuildDefinition> Definitions = new();
    static readonly Dictionary<string, Material[]> Materials = new();
    static readonly Dictionary<SourceModel, Material[]> ModelMaterials = new();
    static readonly List<UnityEngine.Object> Owned = new();
    static readonly Dictionary<(string, Vector3, int, bool), Mesh> SharedMeshes = new();
    /// <summary>
    /// Every mesh SharedMesh has built; membership marks a mesh as belonging to the cache.
    /// </summary>
    static readonly HashSet<Mesh> CachedMeshes = new();
    static readonly Dictionary<Mesh, CollisionGeometry> Geometry = new();
    /// <summary>
    /// Meshes already passed to Physics.BakeMesh, so each one is baked once.
    /// </summary>
    static readonly HashSet<Mesh> BakedCollision = new();
    static bool _read;

    /// <summary>
    /// Copies a mesh's vertices and triangles once and derives points along its base on demand.
    /// </summary>
    internal sealed class CollisionGeometry
    {
        internal readonly Vector3[] Vertices;
        internal readonly int[] Triangles;
        Vector3[] _groundSamples;
        internal CollisionGeometry(Mesh mesh)
        {
            Vertices = mesh.vertices;
            Triangles = mesh.triangles;
        }
        /// <summary>
        /// Collects points with y at or below 0.1: low vertices, midpoints of edges with both ends
        /// low, and centroids of triangles that are wholly low, deduplicated by exact value.
        /// Example: the triangle (0,0,0), (2,0,0), (0,1,0) adds only the midpoint (1,0,0) beyond
        /// its two low vertices. The i + 2 bound ignores a trailing partial triangle.
        /// </summary>
        internal Vector3[] GroundSamples()
        {
            if (_groundSamples != null) return _groundSamples;
            var set = new HashSet<Vector3>();
            foreach (var vertex in Vertices)
                if (vertex.y <= .1f)
                    set.Add(vertex);
            for (var i = 0; i + 2 < Triangles.Length; i += 3)
            {
                var a = Vertices[Triangles[i]];
                var b = Vertices[Triangles[i + 1]];
                var c = Vertices[Triangles[i + 2]];
                if (a.y <= .1f && b.y <= .1f) set.Add((a + b) * .5f);
                if (b.y <= .1f && c.y <= .1f) set.Add((b + c) * .5f);
                if (c.y <= .1f && a.y <= .1f) set.Add((c + a) * .5f);
                if (a.y <= .1f && b.y <= .1f && c.y <= .1f)
                    set.Add((a + b + c) / 3f);
            }
            // Kept, so later calls return the same array instance.
            return _groundSamples = set.ToArray();
        }
    }

    public static int Count { get { Read(); return Definitions.Count; } }
    public static void EnsureLoaded() => Read();
    public static IEnumerable<SourceBuildDefinition> All { get { Read(); return Definitions.Values; } }
    static (int Kind, int Material, int Mask, int Code) Key(int kind, int material, int mask, int code)
        => (kind, material, mask, code);
    /// <summary>
    /// Runs once until Release. _read is set first, so a missing file or a rejected catalog is not
    /// retried. Any exception from the catalog or its side files is logged and swallowed, and
    /// entries registered before the failure stay in place.
    /// </summary>
    static void Read()
    {
        if (_read) return;
        _read = true;
        var path = Path.Combine(FortniteModelLoader.ModelRoot, "building-catalog.json");
        if (!File.Exists(path)) return;
        try
        {
            var catalog = BuildSerializer.Deserialize<SourceBuildCatalog>(File.ReadAllText(path));
            if (catalog is not { Version: 1 } || catalog.Definitions == null)
                throw new InvalidDataException("Unsupported source building catalog");
            // Duplicate keys overwrite each other, so Definitions.Count can be smaller than the
            // file's array, and the lifecycle and topology files are checked against that smaller
            // count.
            foreach (var definition in catalog.Definitions)
                Definitions[Key(
                    definition.Kind,
                    definition.Material,
                    definition.Mask,
                    definition.EditCode)] = definition;
            var supportPath = Path.Combine(
                FortniteModelLoader.ModelRoot,
                "building-support.json");
            if (File.Exists(supportPath))
            {
                var support = BuildSerializer.Deserialize<SourceSupportCatalog>(
                    File.ReadAllText(supportPath));
                // The support file is optional, but one with the wrong version or scale makes Read
                // log a rejection; definitions already added stay.
                if (support is not { Version: 1 } || support.Scale != 192 ||
                    support.Definitions == null)
                    throw new InvalidDataException(
                        "Unsupported source support contacts");
                foreach (var contact in support.Definitions)
                    SourceSupportProfiles.Register(
                        (PieceKind)contact.Kind,
                        (BuildMaterial)contact.Material,
                        contact.Mask,
                        contact.EditCode,
                        contact.Segments);
            }
            ReadLifecycle();
            ReadTopologyCentres();
            Debug.Log($"Loaded {Definitions.Count} original Fortnite edit definitions from {catalog.SourceBuild}");
        }
        catch (Exception ex) { Debug.LogWarning($"Original building catalog rejected: {ex.Message}"); }
    }
    /// <summary>
    /// Every entry must have SourceIndex 12 and MirrorRotationInvariant true; anything else throws
    /// into Read's catch.
    /// </summary>
    static void ReadTopologyCentres()
    {
        var path = Path.Combine(FortniteModelLoader.ModelRoot, "building-topology-centres.json");
        if (!File.Exists(path)) return;
        var root = JObject.Parse(File.ReadAllText(path));
        if ((int?)root["Version"] != 1 ||
            root["Definitions"] is not JArray definitions ||
            definitions.Count != Definitions.Count)
            throw new InvalidDataException("Invalid native topology centre catalog");
        foreach (var token in definitions)
        {
            if ((int?)token["SourceIndex"] != 12 ||
                (bool?)token["MirrorRotationInvariant"] != true)
                throw new InvalidDataException("Unsupported native centre mapping");
            SourceTopologyCentres.Register(
                (PieceKind)(int)token["Kind"],
                (BuildMaterial)(int)token["Material"],
                (int)token["Mask"],
                (int)token["EditCode"],
                (bool)token["UpperCenter"],
                (bool)token["LowerCenter"]);
        }
    }
    static void ReadLifecycle()
    {
        // Missing keys and JSON nulls both become null, and three of the durations below then fall
        // back to 0.
        float? Optional(JToken value) => value == null || value.Type == JTokenType.Null ? null : (float)value;
        var path = Path.Combine(FortniteModelLoader.ModelRoot, "building-lifecycle.json");
        if (!File.Exists(path)) return;
        var root = JObject.Parse(File.ReadAllText(path));
        if ((int?)root["Version"] != 1 ||
            root["Definitions"] is not JArray definitions ||
            definitions.Count != Definitions.Count)
            throw new InvalidDataException("Unsupported source lifecycle catalog");
        foreach (var token in definitions)
        {
            // AnimatingSubObjects is read as a float and truncated, so 2.9 becomes 2.
            var profile = new SourceLifecycleProfile(
                (float)token["MaxHealth"],
                (float)token["BuildTime"],
                (float)token["RepairTime"],
                (int)token["NumFrameSubObjects"],
                (int)(float)token["AnimatingSubObjects"],
                Optional(token["InitialHealthFraction"]),
                Optional(token["DamagePauseSeconds"]),
                Optional(token["PlaceAnimDurationSeconds"]) ?? 0f,
                Optional(token["BreakAnimDurationSeconds"]) ?? 0f,
                Optional(token["DestructionDurationSeconds"]) ?? 0f,
                Optional(token["UnsupportedCollapseDelaySeconds"]));
            SourceLifecycleProfiles.Register(
                (PieceKind)(int)token["Kind"],
                (BuildMaterial)(int)token["Material"],
                (int)token["Mask"],
                (int)token["EditCode"],
                profile);
        }
    }
    public static bool TryResolve(PieceSpec spec, out SourceBuildDefinition definition)
    {
        Read();
        return Definitions.TryGetValue(Key(
            (int)spec.Kind,
            (int)spec.Material,
            spec.EditMask,
            spec.EditCode),
            out definition);
    }
    /// <summary>
    /// Builds a new unshared mesh on each call. Rotation combines spec and definition modulo 4, so
    /// 3 + 2 gives 1. Ramps sit at z 0 and other kinds at z 5.12.
    /// </summary>
    public static bool TryRender(PieceSpec spec, out Mesh mesh, out Material[] materials)
    {
        mesh = null; materials = null;
        if (!TryResolve(spec, out var definition) ||
            !FortniteModelLoader.TryData(definition.Model, out var source)) return false;
        var center = new Vector3(2.56f, 0f, spec.Kind == PieceKind.Ramp ? 0 : 5.12f);
        mesh = FortniteModelLoader.MakeMesh(source, center, (spec.Rotation + definition.Rotation) % 4, definition.Mirror);
        materials = SharedMaterials(source);
        return true;
    }

    /// <summary>
    /// Cached counterpart of TryRender; with loadMaterials false, materials stays null.
    /// </summary>
    internal static bool TrySharedRender(
        PieceSpec spec,
        out Mesh mesh,
        out Material[] materials,
        bool loadMaterials = true)
    {
        mesh = null; materials = null;
        if (!TryResolve(spec, out var definition) ||
            !FortniteModelLoader.TryData(definition.Model, out var source))
            return false;
        mesh = SharedMesh(
            definition.Model,
            source,
            RenderOffset(spec.Kind),
            (spec.Rotation + definition.Rotation) % 4,
            definition.Mirror);
        if (loadMaterials) materials = SharedMaterials(source);
        return true;
    }

    /// <summary>
    /// Shares a mesh for a model name and placement directly, without a catalog lookup.
    /// </summary>
    internal static bool TrySharedLodRender(
        string model,
        Vector3 offset,
        int rotation,
        bool mirror,
        out Mesh mesh,
        out Material[] materials)
    {
        mesh = null;
        materials = null;
        if (!FortniteModelLoader.TryData(model, out var source)) return false;
        mesh = SharedMesh(model, source, offset, rotation, mirror);
        materials = SharedMaterials(source);
        return true;
    }

    /// <summary>
    /// Prefers the definition's collision model at zero offset, falls back to the render model with
    /// the render offset, and returns false if neither loads. The resulting shared mesh is
    /// physics-baked the first time it is seen, inside an edit-profile sample.
    /// </summary>
    internal static bool TrySharedCollision(
        PieceSpec spec,
        out Mesh mesh)
    {
        mesh = null;
        if (!TryResolve(spec, out var definition)) return false;
        var rotation = (spec.Rotation + definition.Rotation) % 4;
        if (FortniteModelLoader.TryData(definition.Collision, out var source))
            mesh = SharedMesh(
                definition.Collision, source, Vector3.zero, rotation, definition.Mirror);
        else if (FortniteModelLoader.TryData(definition.Model, out source))
            mesh = SharedMesh(
                definition.Model,
                source,
                RenderOffset(spec.Kind),
                rotation,
                definition.Mirror);
        if (mesh == null) return false;
        if (!BakedCollision.Contains(mesh))
        {
            using var sample = new LabIslandProfile.EditSample(LabIslandProfile.EditStep.BakeCollision, true);
            Physics.BakeMesh(mesh.GetEntityId(), false);
            BakedCollision.Add(mesh);
        }
        return true;
    }

    static Vector3 RenderOffset(PieceKind kind) =>
        new Vector3(2.56f, 0f, kind == PieceKind.Ramp ? 0f : 5.12f);

    /// <summary>
    /// Returns the cached mesh for the key, or builds and records a new one; a destroyed Unity mesh
    /// compares equal to null and is rebuilt.
    /// </summary>
    static Mesh SharedMesh(
        string name,
        SourceModel source,
        Vector3 offset,
        int rotation,
        bool mirror)
    {
        var key = (name, offset, rotation, mirror);
        if (SharedMeshes.TryGetValue(key, out var mesh) && mesh != null)
            return mesh;
        mesh = FortniteModelLoader.MakeMesh(source, offset, rotation, mirror);
        SharedMeshes[key] = mesh;
        CachedMeshes.Add(mesh);
        return mesh;
    }

    internal static bool IsCachedMesh(Mesh mesh) => mesh != null && CachedMeshes.Contains(mesh);
    /// <summary>
    /// A cached mesh gets one geometry object reused across calls; any other mesh gets a fresh
    /// geometry each time.
    /// </summary>
    internal static CollisionGeometry ReadGeometry(Mesh mesh)
    {
        if (!IsCachedMesh(mesh)) return new(mesh);
        if (!Geometry.TryGetValue(mesh, out var geometry))
            Geometry.Add(mesh, geometry = new(mesh));
        return geometry;
    }
    /// <summary>
    /// First looks up the exact SourceModel. Otherwise it builds a signature from each submesh's
    /// material name and textures, or default for an out-of-range index, joined with |. Models with
    /// equal signatures share one array, and MakeMaterials receives the Owned list, whose entries
    /// Release destroys.
    /// </summary>
    internal static Material[] SharedMaterials(SourceModel source)
    {
        if (ModelMaterials.TryGetValue(source, out var byModel)) return byModel;
        var key = string.Join("|", (source.Submeshes ?? Array.Empty<SourceSubmesh>())
            .Select(s =>
            {
                var mat = source.Materials != null && s.MaterialIndex >= 0 &&
                          s.MaterialIndex < source.Materials.Length
                    ? source.Materials[s.MaterialIndex]
                    : null;
                return mat != null
                    ? $"{mat.Name}:{mat.BaseColorTexture}:{mat.NormalTexture}:{mat.EmissiveTexture}:{mat.MaskTexture}"
                    : "default";
            }));
        if (!Materials.TryGetValue(key, out var cached))
        {
            cached = FortniteModelLoader.MakeMaterials(source, Owned);
            Materials[key] = cached;
        }
        ModelMaterials[source] = cached;
        return cached;
    }
    /// <summary>
    /// Unshared, unbaked variant of TrySharedCollision whose mesh belongs to the caller.
    /// </summary>
    public static bool TryCollision(PieceSpec spec, out Mesh mesh)
    {
        mesh = null; if (!TryResolve(spec, out var definition)) return false;
        if (FortniteModelLoader.TryData(definition.Collision, out var source))
            mesh = FortniteModelLoader.MakeMesh(source, Vector3.zero,
                (spec.Rotation + definition.Rotation) % 4, definition.Mirror);
        else if (FortniteModelLoader.TryData(definition.Model, out source))
            mesh = FortniteModelLoader.MakeMesh(source,
                new Vector3(2.56f, 0f, spec.Kind == PieceKind.Ramp ? 0 : 5.12f),
                (spec.Rotation + definition.Rotation) % 4, definition.Mirror);
        else return false;
        return true;
    }
    /// <summary>
    /// Destroys cached meshes and owned objects, clears every cache and registered profile, and
    /// resets _read, so the next access reloads the catalog from disk. Meshes from TryRender or
    /// TryCollision are not tracked here.
    /// </summary>
    public static void Release()
    {
        BuildTerrainContact.Release();
        foreach (var mesh in CachedMeshes)
            if (mesh != null) UnityEngine.Object.Destroy(mesh);
        SharedMeshes.Clear();
        CachedMeshes.Clear();
        BakedCollision.Clear();
        Geometry.Clear();
        foreach (var owned in Owned)
            if (owned != null) UnityEngine.Object.Destroy(owned);
        Owned.Clear(); Materials.Clear(); ModelMaterials.Clear(); Definitions.Clear();
        SourceSupportProfiles.Clear();
        SourceLifecycleProfiles.Clear();
        SourceTopologyCentres.Clear();
        _read = false;
    }
}
