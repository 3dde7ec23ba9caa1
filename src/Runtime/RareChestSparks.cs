/*
 * Draws the 30 sparks of RareSparkSimulation as one dynamic mesh with one four-vertex quad per
 * spark. Create loads the shared simulation and material once; a failure disables sparks until
 * Release. Initialize spawns every particle from fresh random seeds and the parent's pose
 * converted into the simulation's axes and units. SetElapsed steps the simulation in sub-steps of
 * at most 1/30 s, up to 1.5 s. RefreshMesh then copies each particle's centre, velocity (into
 * normals), size (into uv2) and colour into all four of its vertices, so the corners of a quad
 * differ only in their UV.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace PeakFortnite.Runtime;

internal sealed class RareChestSparks : MonoBehaviour
{
    private const int Count = 30;
    /// <summary>
    /// Splits long frames so no integration step exceeds 1/30 s. For example, a 0.1 s jump runs as
    /// three steps.
    /// </summary>
    private const float MaxStep = 1f / 30;
    private static RareSparkSimulation _simulation;
    private static bool _failed;
    /// <summary>
    /// Shared across all instances so each chest opening draws different seeds.
    /// </summary>
    private static readonly System.Random Seeds = new();
    private readonly RareSparkSimulation.Particle[] _particles = new RareSparkSimulation.Particle[Count];
    /// <summary>
    /// Per-vertex buffers, four entries per spark, reused on every refresh instead of being
    /// reallocated.
    /// </summary>
    private readonly Vector3[] _centres = new Vector3[Count * 4];
    private readonly Vector3[] _velocities = new Vector3[Count * 4];
    private readonly Vector2[] _sizes = new Vector2[Count * 4];
    private readonly Color[] _colors = new Color[Count * 4];
    private Mesh _mesh;
    private MeshRenderer _renderer;
    private Vector3 _origin;
    private Vector3 _fieldOffset;
    private uint _dragSeed;
    private float _started;
    private float _elapsed;

    internal int ActiveCount { get; private set; }

    /// <summary>
    /// The simulation is built only once. A missing or malformed file throws here, and Create turns
    /// that into _failed.
    /// </summary>
    internal static void PrepareAssets()
    {
        string directory = Path.Combine(FortniteModelLoader.ModelRoot, "..", "chests");
        _simulation ??= new RareSparkSimulation(directory);
        ChestSourceMaterials.RareSparkMaterial();
    }

    internal static RareChestSparks Create(Transform parent)
    {
        if (_failed)
            return null;
        GameObject go = null;
        try
        {
            PrepareAssets();
            Material material = ChestSourceMaterials.RareSparkMaterial();
            go = new GameObject("Rare chest curl sparks");
            go.transform.SetParent(parent, false);
            // Vertices are world-axis offsets from the parent's position, so world rotation is
            // reset to identity to keep the parent from rotating them.
            go.transform.rotation = Quaternion.identity;
            RareChestSparks sparks = go.AddComponent<RareChestSparks>();
            sparks.Initialize(parent, material);
            return sparks;
        }
        catch (Exception error)
        {
            _failed = true;
            if (go != null)
                UnityEngine.Object.Destroy(go);
            Debug.LogWarning("Rare chest sparks unavailable: " + error.Message);
            return null;
        }
    }

    private void Initialize(Transform source, Material material)
    {
        _mesh = new Mesh { name = "Rare chest velocity-aligned sparks" };
        _mesh.MarkDynamic();
        Vector2[] uv = new Vector2[Count * 4];
        int[] triangles = new int[Count * 6];
        Vector2[] corners = {
            Vector2.zero, Vector2.right, Vector2.one, Vector2.up
        };
        int[] corner = { 0, 1, 2, 0, 2, 3 };
        _origin = source.position;
        _started = Time.time;
        // Kept to 16 bits because Advance shifts this seed left by 16 before hashing.
        _dragSeed = (uint)Seeds.Next(65536);
        _fieldOffset = RareSparkSimulation.FieldOffset((uint)Seeds.Next());
        uint frameSeed = (uint)Seeds.Next();
        // The pose is converted into simulation axes. The origin is multiplied by 100 because
        // simulation units are hundredths of a metre, the inverse of RareSparkSimulation.Metres.
        Vector3 sourceOrigin = RareSparkSimulation.SourceAxes(_origin) * 100;
        Vector3 sourceRight = RareSparkSimulation.SourceAxes(source.right);
        Vector3 sourceForward = RareSparkSimulation.SourceAxes(-source.forward);
        Vector3 sourceUp = RareSparkSimulation.SourceAxes(source.up);
        for (int i = 0; i < Count; i++)
        {
            _particles[i] = RareSparkSimulation.Spawn(i, frameSeed, sourceOrigin,
                sourceRight, sourceForward, sourceUp);
            // UVs and triangle indices never change after this; only the per-vertex attributes are
            // rewritten later.
            for (int j = 0; j < 4; j++)
                uv[i * 4 + j] = corners[j];
            for (int j = 0; j < 6; j++)
                triangles[i * 6 + j] = i * 4 + corner[j];
        }
        // Vertices must be assigned before triangles, or Unity rejects indices beyond the vertex
        // count. The values are placeholders until RefreshMesh.
        _mesh.vertices = _centres;
        _mesh.uv = uv;
        _mesh.triangles = triangles;
        gameObject.AddComponent<MeshFilter>().sharedMesh = _mesh;
        _renderer = gameObject.AddComponent<MeshRenderer>();
        _renderer.sharedMaterial = material;
        _renderer.shadowCastingMode = ShadowCastingMode.Off;
        _renderer.receiveShadows = false;
        RefreshMesh();
    }

    /// <summary>
    /// Ignores time that does not move past the last simulated moment, and does nothing once every
    /// spark is dead. Each sub-step uses the simulation time at its own start, _started + _elapsed.
    /// </summary>
    internal void SetElapsed(float elapsed)
    {
        if (elapsed <= _elapsed || ActiveCount == 0)
            return;
        elapsed = Mathf.Min(elapsed, 1.5f);
        while (_elapsed < elapsed)
        {
            float dt = Mathf.Min(elapsed - _elapsed, MaxStep);
            for (int i = 0; i < Count; i++)
                _simulation.Advance(ref _particles[i], dt, _started + _elapsed, _fieldOffset, i, _dragSeed);
            _elapsed += dt;
        }
        RefreshMesh();
    }

    private void RefreshMesh()
    {
        // Dead sparks still get zero size and a clear colour written, so their quads collapse.
        // Bounds enclose only the live centres, widened by the largest live quad size.
        ActiveCount = 0;
        Bounds bounds = default;
        float extent = 0;
        for (int i = 0; i < Count; i++)
        {
            RareSparkSimulation.Particle particle = _particles[i];
            Vector3 centre = RareSparkSimulation.Metres(particle.Position) - _origin;
            Vector3 velocity = RareSparkSimulation.Metres(particle.Velocity);
            Vector2 size = particle.Alive ? _simulation.Size(particle) : Vector2.zero;
            Color color = particle.Alive ? _simulation.ColorAt(particle) : Color.clear;
            for (int j = i * 4; j < (i + 1) * 4; j++)
            {
                _centres[j] = centre;
                _velocities[j] = velocity;
                _sizes[j] = size;
                _colors[j] = color;
            }
            if (!particle.Alive)
                continue;
            if (ActiveCount++ == 0)
                bounds = new Bounds(centre, Vector3.zero);
            else
                bounds.Encapsulate(centre);
            extent = Mathf.Max(extent, size.magnitude);
        }
        // With no live sparks the renderer is hidden and the mesh is left as it was. SetElapsed
        // also stops once ActiveCount is zero.
        _renderer.enabled = ActiveCount > 0;
        if (ActiveCount == 0)
            return;
        _mesh.vertices = _centres;
        _mesh.normals = _velocities;
        _mesh.uv2 = _sizes;
        _mesh.colors = _colors;
        bounds.Expand(extent);
        _mesh.bounds = bounds;
    }

    /// <summary>
    /// The mesh is created per instance, so it is destroyed with its component.
    /// </summary>
    private void OnDestroy()
    {
        if (_mesh != null)
            UnityEngine.Object.Destroy(_mesh);
    }

    /// <summary>
    /// Existing spark objects keep running; only the shared simulation and the failure flag reset.
    /// </summary>
    internal static void Release()
    {
        _simulation = null;
        _failed = false;
    }
}
