/*
 * Swaps a chest's own colliders for collision shapes read from a JSON catalog, with one set for
 * the closed state and one for the opened state. Create picks out the chest's native surface
 * colliders and loads the catalog once into static state that every lease shares. It then looks up
 * the profile for the model and builds disabled colliders under tracked root objects on the closed
 * and opened models. Apply starts the lease: it hides the native colliders and enables the set
 * that matches the chest's state. Restore gives the native colliders back their captured enabled
 * flags, Dispose destroys the built roots before restoring, and Release clears the shared catalog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
namespace PeakFortnite.Runtime;
internal sealed class ChestCollisionLease : IDisposable
{
    /// <summary>
    /// A shape with a Size is a box placed by Center and a quaternion Rotation; a shape without one
    /// is a convex hull built from flat xyz Vertices triples and Triangles indices.
    /// </summary>
    private sealed class Shape
    {
        /// <summary>
        /// Caches the hull built by Hull. Newtonsoft only fills public members by default, so the
        /// JSON never sets this non-public field. Because the catalog is static, every lease that
        /// uses the profile shares this mesh until Release destroys it.
        /// </summary>
        internal Mesh Mesh;
        public float[] Center { get; set; }
        public float[] Size { get; set; }
        public float[] Rotation { get; set; }
        public float[] Vertices { get; set; }
        public int[] Triangles { get; set; }
    }
    private sealed class Profile
    {
        public Shape[] Shapes { get; set; }
    }
    private sealed class Catalog
    {
        public int Version { get; set; }
        public Dictionary<string, Profile> Profiles { get; set; }
    }
    private static Catalog _catalog;
    /// <summary>
    /// Set before the read is attempted, so a missing or broken file is not read again until
    /// Release resets it.
    /// </summary>
    private static bool _read;
    /// <summary>
    /// Each native collider paired with its enabled flag as it was at construction, which Restore
    /// puts back.
    /// </summary>
    private readonly (Collider Collider, bool Enabled)[] _native;
    private readonly List<GameObject> _roots = new();
    private Collider[] _closed;
    /// <summary>
    /// May be the same array as _closed, or empty when there is no opened model.
    /// </summary>
    private Collider[] _opened;
    /// <summary>
    /// True from Apply until Restore; KeepNativeHidden and IsClosedCollider do nothing useful while
    /// it is false.
    /// </summary>
    private bool _leased;
    private ChestCollisionLease(Collider[] colliders)
    {
        _native = colliders.Select(c => (c, c.enabled)).ToArray();
    }
    /// <summary>
    /// Counts as native only if it is a non-trigger collider, its nearest Luggage parent is this
    /// chest, its name is one of the four listed, and it is not under the chest's activateOnOpen
    /// object.
    /// </summary>
    internal static bool IsNativeSurface(Collider collider, Luggage chest)
    {
        var native = collider != null && !collider.isTrigger &&
            collider.GetComponentInParent<Luggage>(true) == chest &&
            collider.name is "Colliders" or "LidCollider" or "LidColliderOpen" or "luggage";
        return native && (chest.activateOnOpen == null ||
            !collider.transform.IsChildOf(chest.activateOnOpen.transform));
    }
    internal static ChestCollisionLease Create(Luggage chest, ChestSourceDefinition entry,
        GameObject closed, GameObject opened)
    {
        var colliders = chest.GetComponentsInChildren<Collider>(true)
            .Where(c => IsNativeSurface(c, chest)).ToArray();
        // All native colliders must share one layer, because the built roots copy the layer of
        // colliders[0].
        if (colliders.Length == 0 || colliders.Select(c => c.gameObject.layer).Distinct().Count() != 1) return null;
        if (!_read)
        {
            _read = true;
            try
            {
                var path = Path.Combine(FortniteModelLoader.ModelRoot, "..", "chests", "chest-collision.json");
                if (File.Exists(path)) _catalog = JsonConvert.DeserializeObject<Catalog>(File.ReadAllText(path));
            }
            catch (Exception error) { Debug.LogWarning("Source chest collision catalog unavailable: " + error.Message); }
        }
        // A null return here, for a wrong version or a model with no profile, leaves the chest on
        // its native geometry.
        if (_catalog?.Version != 1 || _catalog.Profiles == null ||
            !_catalog.Profiles.TryGetValue(entry.Model, out var profile)) return null;
        var lease = new ChestCollisionLease(colliders);
        try
        {
            lease._closed = lease.Build(closed.transform, colliders[0], profile);
            // Opened collision is chosen in this order: no opened model gives an empty set, the
            // same model shares the closed array, and Ancient reuses the closed profile. Otherwise
            // the OpenModel profile is used, or for Gold a mesh collider from the opened render
            // mesh when no Rigidbody is above the chest, or else the closed profile. Any other
            // kind throws.
            if (opened == null) lease._opened = Array.Empty<Collider>();
            else if (opened == closed) lease._opened = lease._closed;
            else if (entry.Kind == "Ancient") lease._opened = lease.Build(opened.transform, colliders[0], profile);
            else if (_catalog.Profiles.TryGetValue(entry.OpenModel, out var openProfile))
                lease._opened = lease.Build(opened.transform, colliders[0], openProfile);
            else if (entry.Kind == "Gold" && chest.GetComponentInParent<Rigidbody>() == null)
                lease._opened = lease.BuildGoldOpen(opened, colliders[0]);
            else if (entry.Kind == "Gold") lease._opened = lease.Build(opened.transform, colliders[0], profile);
            else throw new InvalidDataException("Opened source collision profile unavailable");
            return lease;
        }
        catch (Exception error) { lease.Dispose(); Debug.LogWarning("Source chest collision retained native geometry: " + error.Message); return null; }
    }
    private GameObject ShapeObject(Transform model, Collider native, Vector3 centre)
    {
        // The root starts inactive and is only activated by its caller once the collider is set up
        // and disabled.
        var root = new GameObject("Fortnite container collision") { layer = native.gameObject.layer };
        root.SetActive(false);
        root.transform.SetParent(model, false);
        root.transform.localPosition = centre;
        _roots.Add(root);
        return root;
    }
    private Collider[] Build(Transform model, Collider native, Profile profile)
    {
        // A profile needs between one and four shapes.
        if (profile?.Shapes is not { Length: >= 1 and <= 4 })
            throw new InvalidDataException("Invalid chest collision shape count");
        var result = new Collider[profile.Shapes.Length];
        for (var index = 0; index < result.Length; index++)
        {
            var shape = profile.Shapes[index];
            var root = ShapeObject(model, native, Vector(shape.Center));
            Collider typed;
            if (shape.Size != null)
            {
                var size = Vector(shape.Size);
                // The quaternion must be of unit length within 0.001 on its squared length:
                // (0,0,0,1) gives 1 and passes, while (0,0,0,0.9) gives 0.81 and throws.
                if (size.x <= 0f || size.y <= 0f || size.z <= 0f || shape.Rotation?.Length != 4 ||
                    shape.Rotation.Any(v => !ChestReplacement.Finite(v)) ||
                    Math.Abs(shape.Rotation.Sum(v => v * v) - 1f) > 0.001f)
                    throw new InvalidDataException("Invalid chest collision box");
                // Unity's constructor takes the components in x, y, z, w order.
                root.transform.localRotation = new Quaternion(shape.Rotation[0], shape.Rotation[1], shape.Rotation[2], shape.Rotation[3]);
                var box = root.AddComponent<BoxCollider>();
                box.size = size;
                typed = box;
            }
            else
            {
                var mesh = root.AddComponent<MeshCollider>();
                mesh.convex = true;
                mesh.sharedMesh = Hull(shape);
                typed = mesh;
            }
            typed.sharedMaterial = native.sharedMaterial;
            // Built colliders start disabled, so nothing collides with them until Apply.
            typed.enabled = false;
            root.SetActive(true);
            result[index] = typed;
        }
        return result;
    }

    /// <summary>
    /// Takes the first MeshFilter in the opened model, including inactive ones. The root is
    /// parented to that filter's transform at zero offset, so the non-convex collider lines up with
    /// the rendered mesh.
    /// </summary>
    private Collider[] BuildGoldOpen(GameObject model, Collider native)
    {
        var filter = model.GetComponentInChildren<MeshFilter>(true);
        if (filter == null || filter.sharedMesh == null) throw new InvalidDataException("Opened gold mesh unavailable");
        var root = ShapeObject(filter.transform, native, Vector3.zero);
        var mesh = root.AddComponent<MeshCollider>();
        mesh.sharedMesh = filter.sharedMesh;
        mesh.sharedMaterial = native.sharedMaterial;
        mesh.enabled = false;
        root.SetActive(true);
        return new Collider[] { mesh };
    }
    private static Mesh Hull(Shape shape)
    {
        if (shape.Mesh != null) return shape.Mesh;
        var coordinates = shape.Vertices;
        // Requires 4 to 64 vertices (12 to 192 floats) and 4 to 128 triangles (12 to 384 indices),
        // each a multiple of three. For example, 8 vertices means 24 floats, and every index must
        // then be between 0 and 7.
        if (coordinates == null || coordinates.Length is < 12 or > 192 ||
            coordinates.Length % 3 != 0 || coordinates.Any(v => !ChestReplacement.Finite(v)) ||
            shape.Triangles == null || shape.Triangles.Length is < 12 or > 384 ||
            shape.Triangles.Length % 3 != 0 ||
            shape.Triangles.Any(index => index < 0 || index >= coordinates.Length / 3))
            throw new InvalidDataException("Invalid source convex chest mesh");
        var positions = new Vector3[coordinates.Length / 3];
        for (var vertex = 0; vertex < positions.Length; vertex++)
            positions[vertex] = new Vector3(coordinates[vertex * 3], coordinates[vertex * 3 + 1], coordinates[vertex * 3 + 2]);
        shape.Mesh = new Mesh { name = "Fortnite container hull", vertices = positions, triangles = shape.Triangles };
        return shape.Mesh;
    }
    private static Vector3 Vector(float[] values)
    {
        // Needs exactly three finite values.
        if (values is not { Length: 3 } || values.Any(v => !ChestReplacement.Finite(v)))
            throw new InvalidDataException("Invalid source chest collision vector");
        return new Vector3(values[0], values[1], values[2]);
    }
    internal bool IsClosedCollider(Collider collider) => _leased && Array.IndexOf(_closed, collider) >= 0;
    /// <summary>
    /// Unlike IsClosedCollider, this answers whether or not the lease is applied.
    /// </summary>
    internal bool Owns(Collider collider) => Array.IndexOf(_closed, collider) >= 0 || Array.IndexOf(_opened, collider) >= 0;
    internal void Apply(bool useOpened, bool destroyed)
    {
        _leased = true;
        KeepNativeHidden();
        foreach (var collider in _closed)
            collider.enabled = !destroyed && (!useOpened || _closed == _opened);
        if (_closed != _opened)
            foreach (var collider in _opened) collider.enabled = !destroyed && useOpened;
    }
    /// <summary>
    /// Can be called again after Apply; it only writes to native colliders that have become enabled
    /// again.
    /// </summary>
    internal void KeepNativeHidden()
    {
        if (!_leased) return;
        foreach (var native in _native)
            if (native.Collider != null && native.Collider.enabled) native.Collider.enabled = false;
    }
    internal void Restore()
    {
        if (!_leased) return;
        _leased = false;
        foreach (var native in _native)
            if (native.Collider != null) native.Collider.enabled = native.Enabled;
    }
    public void Dispose()
    {
        foreach (var root in _roots)
            if (root != null) { root.SetActive(false); UnityEngine.Object.Destroy(root); }
        _roots.Clear();
        Restore();
    }
    /// <summary>
    /// Destroys the cached hull meshes and resets the catalog, so the next Create reads the file
    /// again.
    /// </summary>
    internal static void Release()
    {
        if (_catalog?.Profiles != null)
            foreach (var profile in _catalog.Profiles.Values)
                if (profile?.Shapes != null)
                    foreach (var shape in profile.Shapes)
                        if (shape?.Mesh != null) UnityEngine.Object.Destroy(shape.Mesh);
        _catalog = null;
        _read = false;
    }
}
