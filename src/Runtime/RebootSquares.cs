/*
 * Draws a small particle effect as one dynamic mesh of quads, and recomputes every particle each
 * frame from elapsed time alone, without keeping simulation state between frames. Prepare loads
 * and validates a JSON profile once and builds the material that all instances share. Create
 * places a component under a parent for either the startup layer or the pedestal layer and
 * allocates a fixed number of quad slots. SetAge, called from Create and then from LateUpdate,
 * derives each particle's spawn time, lifetime, motion, size and colour from its spawn index
 * through a hash. It then writes them into the vertex arrays and updates the bounds and renderer
 * visibility.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Rendering;

namespace PeakFortnite.Runtime;

internal sealed class RebootSquares : MonoBehaviour
{
    /// <summary>
    /// Direction maps source (X, Y, Z) to Unity (X, Z, -Y), while Scale swaps the same axes without
    /// negating, so a scale stays positive.
    /// </summary>
    [Serializable] private sealed class V
    {
        public float X; public float Y; public float Z;
        internal Vector3 Direction => new Vector3(X, Z, -Y);
        internal Vector3 Scale => new Vector3(X, Z, Y);
    }
    [Serializable] private sealed class Range { public float Min; public float Max; }
    [Serializable] private sealed class Sizes { public V Min; public V Max; }
    [Serializable] private sealed class Rgba { public float R; public float G; public float B; public float A; }
    [Serializable] private sealed class Layer
    {
        /// <summary>
        /// RadiusCm, HeightCm, VelocityCm and SizeCm are centimetres, scaled by 0.01 in SetAge;
        /// Duration above zero switches SetAge to its whole-ring mode, and zero gives endless
        /// emission through a sliding window.
        /// </summary>
        public int Burst; public float Rate, Duration, Drag, RadiusCm, HeightCm; public bool Ring;
        public Range Lifetime; public Range VelocityCm; public Sizes SizeCm; public Rgba Color;
        public float[] Alpha; public V[] SizeScale;
    }
    [Serializable] private sealed class Profile
    {
        public int Version; public Layer Startup, Pedestal;
        public V StartupPosition, StartupScale, PedestalPosition, PedestalScale;
    }
    /// <summary>
    /// Shared by every instance; a non-null _material marks the profile as loaded, and it is
    /// assigned only after validation passes.
    /// </summary>
    private static Profile _profile;
    private static Material _material;
    private Layer _layer;
    private Mesh _mesh;
    private MeshRenderer _surface;
    /// <summary>
    /// Each array holds four entries per slot, so slot s owns vertices s*4 to s*4+3.
    /// </summary>
    private Vector3[] _positions;
    private Vector2[] _uv, _sizes;
    private Color[] _colors;
    private float _started;

    internal Renderer Surface => _surface;
    internal int ActiveCount { get; private set; }
    internal int Capacity { get; private set; }

    /// <summary>
    /// Throws InvalidDataException on a wrong version, a missing pose or a layer that fails Valid,
    /// which leaves both statics unset so a later call retries.
    /// </summary>
    internal static void Prepare()
    {
        if (_material != null)
        {
            return;
        }

        string text = File.ReadAllText(Path.Combine(FortniteModelLoader.ModelRoot, "..", "audio", "reboot-squares.json"));
        Profile parsed = BuildSerializer.Deserialize<Profile>(text);
        if (parsed?.Version != 1 || !Valid(parsed.Startup) || !Valid(parsed.Pedestal) ||
            parsed.StartupPosition == null || parsed.StartupScale == null ||
            parsed.PedestalPosition == null || parsed.PedestalScale == null)
        {
            throw new InvalidDataException("Unsupported original reboot squares");
        }

        _material = ChestSourceMaterials.MakeRebootSquares();
        _profile = parsed;
    }
    /// <summary>
    /// Rate above zero and Lifetime.Min above zero keep the divisions by Rate and by life in SetAge
    /// finite; Alpha needs at least two keys and SizeScale at least one for the curve lookups.
    /// </summary>
    private static bool Valid(Layer p) => p != null && p.Burst >= 0 && p.Burst <= 100 &&
        p.Rate > 0f && p.Rate <= 200f && p.Duration >= 0f && p.Drag >= 0f &&
        p.Lifetime?.Min > 0f && p.Lifetime.Max >= p.Lifetime.Min && p.Lifetime.Max <= 10f &&
        p.VelocityCm != null && p.SizeCm?.Min != null && p.SizeCm.Max != null && p.Color != null &&
        p.SizeScale?.Length > 0 && p.Alpha?.Length > 1 && p.Alpha.All(a => ChestReplacement.Finite(a) && a is >= 0f and <= 1f);

    internal static RebootSquares Create(Transform parent, bool startup)
    {
        Prepare();
        var marker = new GameObject(startup ? "Original Reboot Van startup squares" : "Original Reboot Van pedestal squares");
        marker.transform.SetParent(parent, false);
        // The fixed structure poses are authored in Reboot Van-local Fortnite centimeters.
        // Do not use the live model's inherited scale; use the original composed values.
        marker.transform.localPosition = (startup ? _profile.StartupPosition : _profile.PedestalPosition).Direction * 0.01f;
        marker.transform.localScale = (startup ? _profile.StartupScale : _profile.PedestalScale).Scale;
        try
        {
            var squares = marker.AddComponent<RebootSquares>();
            squares._layer = startup ? _profile.Startup : _profile.Pedestal;
            // Continuous Pedestal squares overlap, so an age window cannot recover a unique
            // spawn index. Keep a persistent ring bounded by their simultaneous lifetime.
            squares.Capacity = squares._layer.Duration > 0f
                ? squares._layer.Burst + Mathf.FloorToInt(squares._layer.Rate * squares._layer.Duration)
                : Mathf.CeilToInt(squares._layer.Lifetime.Max * squares._layer.Rate);
            int vertexCount = squares.Capacity * 4;
            squares._positions = new Vector3[vertexCount];
            squares._uv = new Vector2[vertexCount]; squares._sizes = new Vector2[vertexCount]; squares._colors = new Color[vertexCount];
            int[] triangles = new int[squares.Capacity * 6];
            // Each quad is two triangles (0,1,2) and (0,2,3) over corners with uv (0,0), (1,0),
            // (1,1), (0,1); these never change after creation.
            for (int p = 0; p < squares.Capacity; p++)
            {
                int vertex = p * 4, triangle = p * 6;
                squares._uv[vertex] = Vector2.zero; squares._uv[vertex + 1] = Vector2.right;
                squares._uv[vertex + 2] = Vector2.one; squares._uv[vertex + 3] = Vector2.up;
                triangles[triangle] = vertex; triangles[triangle + 1] = vertex + 1; triangles[triangle + 2] = vertex + 2;
                triangles[triangle + 3] = vertex; triangles[triangle + 4] = vertex + 2; triangles[triangle + 5] = vertex + 3;
            }
            squares._mesh = new Mesh { name = marker.name + " / bounded quads" };
            squares._mesh.MarkDynamic();
            // Vertices are assigned before triangles so that the indices are checked against a
            // mesh that already has enough vertices.
            squares._mesh.vertices = squares._positions; squares._mesh.uv = squares._uv; squares._mesh.triangles = triangles;
            marker.AddComponent<MeshFilter>().sharedMesh = squares._mesh;
            squares._surface = marker.AddComponent<MeshRenderer>();
            squares._surface.sharedMaterial = _material;
            squares._surface.shadowCastingMode = ShadowCastingMode.Off;
            squares._surface.receiveShadows = false;
            squares._started = Time.time;
            // Fills positions, sizes, colours and bounds before the first frame renders.
            squares.SetAge(0f);
            return squares;
        }
        catch
        {
            // Removes the half-built object before rethrowing, so a failed setup leaves nothing
            // under the parent.
            Destroy(marker);
            throw;
        }
    }

    /// <summary>
    /// Hashes the spawn index with a channel number and keeps 24 bits, giving a value in [0, 1);
    /// the same pair yields the same value every frame, so a particle's traits stay fixed. Channels
    /// 1 to 7 each drive one trait.
    /// </summary>
    private static float Random01(int particle, uint channel)
    {
        uint x = unchecked((uint)particle * 747796405u + channel * 2891336453u + 277803737u);
        x = unchecked(((x >> 16) ^ x) * 0x85ebca77u);
        return (((x >> 13) ^ x) & 0xffffff) / 16777216f;
    }

    /// <summary>
    /// Reads evenly spaced keys piecewise-linearly: with three keys and age 0.75, slot is 1.5, so
    /// the result is halfway between keys 1 and 2. At age 1, the right index is clamped to the last
    /// key.
    /// </summary>
    private static float Sample(float[] values, float age)
    {
        float slot = Mathf.Clamp01(age) * (values.Length - 1);
        int left = (int)slot;
        return Mathf.Lerp(values[left], values[Math.Min(left + 1, values.Length - 1)], slot - left);
    }

    /// <summary>
    /// Same lookup as Sample over the X and Y of each key; Z is not used.
    /// </summary>
    private Vector2 SizeScale(float age)
    {
        V[] values = _layer.SizeScale;
        float slot = Mathf.Clamp01(age) * (values.Length - 1);
        int left = (int)slot, right = Math.Min(left + 1, values.Length - 1);
        return Vector2.Lerp(new Vector2(values[left].X, values[left].Y), new Vector2(values[right].X, values[right].Y), slot - left);
    }

    internal void SetAge(float elapsed)
    {
        if (!ChestReplacement.Finite(elapsed) || elapsed < 0f)
        {
            _surface.enabled = false;
            ActiveCount = 0;
            return;
        }
        bool continuous = _layer.Duration > 0f;
        // Once a Duration layer has fully expired and is already hidden, the mesh is left
        // untouched instead of rewritten.
        if (continuous && elapsed >= _layer.Duration + _layer.Lifetime.Max && ActiveCount == 0 && !_surface.enabled)
        {
            return;
        }
        // A one-shot layer keeps a sliding window of the last Capacity spawn indices; e.g. Rate 20
        // and no burst at 1.5 s gives latest 29, and with Capacity 20 the window starts at 10. A continuous
        // layer always walks the whole ring from 0.
        int latest = continuous ? Capacity - 1 : _layer.Burst + Mathf.FloorToInt(elapsed * _layer.Rate) - 1;
        int first = continuous ? 0 : Math.Max(0, latest - Capacity + 1);
        ActiveCount = 0;
        var bounds = new Bounds(Vector3.zero, Vector3.zero);
        for (int slot = 0; slot < Capacity; slot++)
        {
            int n = first + slot;
            // Burst indices start at 0 s; later ones follow at 1/Rate intervals, so with Burst 5
            // and Rate 10, index 5 starts at 0.1 s.
            float start = n < _layer.Burst ? 0f : (n - _layer.Burst + 1f) / _layer.Rate;
            float age = elapsed - start;
            float life = Mathf.Lerp(_layer.Lifetime.Min, _layer.Lifetime.Max, Random01(n, 1));
            // Inactive slots are still written, with alpha 0, and are left out of the bounds.
            bool active = n <= latest && age >= 0f && age < life;
            float t = Mathf.Clamp01(age / life);
            float azimuth = Random01(n, 2) * Mathf.PI * 2f;
            var direction = new Vector3(Mathf.Cos(azimuth), 0f, Mathf.Sin(azimuth)) * (_layer.RadiusCm * 0.01f);
            // Ring keeps particles on the circle; otherwise the square root spreads them evenly
            // over the disc's area, and height varies within plus or minus HeightCm/2.
            if (!_layer.Ring)
            {
                direction *= Mathf.Sqrt(Random01(n, 3));
                direction.y = (Random01(n, 4) - .5f) * _layer.HeightCm * 0.01f;
            }
            float speed = Mathf.Lerp(_layer.VelocityCm.Min, _layer.VelocityCm.Max, Random01(n, 5)) * .01f;
            // Distance travelled under speed decaying as exp(-Drag*age): with Drag 2 and age 1,
            // the multiplier is (1 - 0.135) / 2 ≈ 0.43. Clamping age keeps slots that have not yet
            // spawned from moving down.
            float drift = _layer.Drag > 0f ? (1f - (float)Math.Exp(-_layer.Drag * Math.Max(0f, age))) / _layer.Drag : Math.Max(0f, age);
            direction.y += speed * drift;
            var size = Vector2.Scale(new Vector2(
                Mathf.Lerp(_layer.SizeCm.Min.X, _layer.SizeCm.Max.X, Random01(n, 6)),
                Mathf.Lerp(_layer.SizeCm.Min.Y, _layer.SizeCm.Max.Y, Random01(n, 7))) * 0.01f,
                SizeScale(t));
            var color = new Color(_layer.Color.R, _layer.Color.G, _layer.Color.B, active ? _layer.Color.A * Sample(_layer.Alpha, t) : 0f);
            // All four corners share one position and size, so the mesh quad has no area; only uv
            // and the uv2 size distinguish the corners for the material.
            for (int v = 0; v < 4; v++)
            {
                int index = slot * 4 + v;
                _positions[index] = direction;
                _sizes[index] = size;
                _colors[index] = color;
            }
            if (active)
            {
                // The first active particle replaces the zero bounds, so the origin is not forced
                // into them; with none active, the renderer is switched off below.
                float radius = Mathf.Max(size.x, size.y) * 0.5f;
                var active_bounds = new Bounds(direction, Vector3.one * radius * 2f);
                if (ActiveCount++ == 0) bounds = active_bounds;
                else bounds.Encapsulate(active_bounds);
            }
        }
        _mesh.vertices = _positions; _mesh.uv2 = _sizes; _mesh.colors = _colors; _mesh.bounds = bounds;
        _surface.enabled = ActiveCount > 0;
    }

    private void LateUpdate()
    {
        // Time is measured from Create, so re-enabling after OnDisable resumes at the full elapsed
        // time.
        SetAge(Time.time - _started);
    }

    private void OnDisable()
    {
        if (_surface != null)
        {
            _surface.enabled = false;
        }
        ActiveCount = 0;
    }

    private void OnDestroy()
    {
        // The mesh belongs to this instance and is destroyed here; the shared static material is
        // kept.
        if (_mesh != null)
        {
            Destroy(_mesh);
        }
    }
}
