/*
 * Simulates a short burst of sparks on the CPU and uploads them each frame as one dynamic quad
 * mesh. The constructor draws every spark's birth time, lifetime, size and starting motion from
 * one seeded System.Random, and builds the index buffer for all of them up front. SetAge then
 * moves each live spark through a shared tiling vector field in fixed steps and rebuilds the
 * vertex lists. The field and the material are static, so they are loaded once and shared by all
 * instances. Each spark keeps its own simulated age and xorshift state, so SetAge has to be called
 * with times that never decrease.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace PeakFortnite.Runtime;

/// <summary>
/// CPU-simulated arrival spark burst. Particles are advected by a tiling curl vector field in fixed
/// 60 Hz steps and drawn as camera-facing quads in one dynamic mesh.
/// </summary>
internal sealed class RebootArrivalSparks
{
    internal Renderer Surface { get; }
    /// <summary>
    /// Each live spark adds exactly four vertices, so the vertex count divided by four is the
    /// number of sparks written by the last SetAge.
    /// </summary>
    internal int ActiveCount => _positions.Count / 4;
    /// <summary>
    /// Counts every spark created in the constructor, whether or not it is born yet or already
    /// expired.
    /// </summary>
    internal int ScheduledCount => _particles.Length;
    [Serializable]
    internal sealed class Profile
    {
        public int BurstCount;
        public float Duration;
        public float BurstTime;
        public float RateMultiplier;
        public float MinViewDistanceCm;
        public RebootArrivalRift.Curve Rate;
        public RebootArrivalRift.Curve FieldStrength;
        public RebootArrivalRift.Curve Alpha;
        public RebootArrivalRift.Curve Size;

        internal bool Valid
        {
            get
            {
                // Limits a burst to at most 120 sparks and an emission window of at most 0.2
                // seconds, with the burst inside that window and every rate value at or below 3. A
                // null curve fails through the ?.Valid == true checks.
                return BurstCount > 0 && BurstCount <= 120 && Duration > 0f && Duration <= .2f
                    && BurstTime >= 0f && BurstTime < Duration
                    && RateMultiplier > 0f && RateMultiplier <= 700f
                    && MinViewDistanceCm >= 0f && ChestReplacement.Finite(MinViewDistanceCm)
                    && Rate?.Valid == true && Rate.Values.All(value => value <= 3f)
                    && FieldStrength?.Valid == true && Alpha?.Valid == true && Size?.Valid == true;
            }
        }

        /// <summary>
        /// Sparks live at most 3 seconds (0.6 plus a span of up to 2.4), so three seconds past the
        /// emission window covers every lifetime.
        /// </summary>
        internal float End => Duration + 3f;
    }

    private const int FieldSize = 32;
    private const float Step = 1f / 60;
    /// <summary>
    /// Corner UVs in quad winding order. SetAge writes them in this order, so the precomputed
    /// triangles (0,1,2) and (0,2,3) form each quad.
    /// </summary>
    private static readonly Vector2[] Corners = { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
    /// <summary>
    /// Filled from disk by the first instance and shared by all later ones. It is indexed as x + 32
    /// * (y + 32 * z).
    /// </summary>
    private static Vector3[] _field;
    private static Material _material;
    private readonly Profile _source;
    private readonly Spark[] _particles;
    private readonly List<Vector3> _positions = new List<Vector3>();
    private readonly List<Vector2> _uv = new List<Vector2>();
    private readonly List<Vector4> _sprite = new List<Vector4>();
    private readonly List<Color> _colors = new List<Color>();
    private readonly Mesh _mesh;
    private readonly int[] _indices;

    private sealed class Spark
    {
        // Simulated is the particle-relative age already advanced in fixed 60 Hz Euler steps.
        internal float Born, Lifetime, Size, Seed, Rotation, Simulated;
        /// <summary>
        /// Seeded from Next(1, int.MaxValue), so it is never zero. A zero xorshift state would stay
        /// zero forever.
        /// </summary>
        internal uint RandomState;
        internal Vector3 Position, Velocity;
    }

    internal RebootArrivalSparks(Transform parent, Profile source, float[] births, Material flare, int seed)
    {
        _source = source;
        _field ??= ReadVectorField();
        if (_material == null) _material = ChestSourceMaterials.MakeRebootArrivalSparks(flare);
        var go = new GameObject("Sparklies");
        go.transform.SetParent(parent, false);
        _mesh = new Mesh { name = "Arrival spark batch" };
        _mesh.MarkDynamic();
        go.AddComponent<MeshFilter>().sharedMesh = _mesh;
        var mr = go.AddComponent<MeshRenderer>(); mr.sharedMaterial = _material;
        mr.shadowCastingMode = ShadowCastingMode.Off; mr.receiveShadows = false;
        Surface = mr;
        var random = new System.Random(seed);
        _particles = new Spark[births.Length];
        // Six indices per spark, for two triangles over its four vertices. They are built once
        // because SetAge always packs live sparks from vertex 0 upward.
        _indices = new int[births.Length * 6];
        for (int i = 0; i < births.Length; i++)
        {
            // Sphere samples: random direction, cube-root radius scaled into a shell.
            var z = Range01(ref random); var angle = Range(ref random, 0f, Mathf.PI * 2f);
            // With z in [0,1) and ring = sqrt(1 - z²), the direction has unit length and its y
            // component is -z. The cube root of a uniform value spreads radii evenly by volume.
            // The extra factor Range(.2, .6) gives 0.2 to 0.8, because Range takes a span.
            var ring = Mathf.Sqrt(1f - z * z);
            var position = new Vector3(ring * Mathf.Cos(angle), -z, -ring * Mathf.Sin(angle))
                * (Mathf.Pow(Range01(ref random), 1f / 3f) * Range(ref random, .2f, .6f));
            // Range takes a span, not a maximum, so Lifetime is 0.6 to 3.0 s and Size is 1 to 3.
            // The vertical start speed is -120 to -30, plus an outward term of up to 50 times the
            // start offset.
            _particles[i] = new Spark {
                Born = births[i], Lifetime = Range(ref random, .6f, 2.4f), Size = Range(ref random, 1f, 2f),
                Seed = Range01(ref random), Rotation = Range(ref random, 0f, 360f),
                RandomState = unchecked((uint)random.Next(1, int.MaxValue)), Position = position,
                Velocity = position * Range(ref random, 0f, 50f) + Vector3.up * Range(ref random, -120f, 90f)
            };
            var vertex = i * 4; var triangle = i * 6;
            _indices[triangle] = vertex; _indices[triangle + 1] = vertex + 1; _indices[triangle + 2] = vertex + 2;
            _indices[triangle + 3] = vertex; _indices[triangle + 4] = vertex + 2; _indices[triangle + 5] = vertex + 3;
        }
    }
    private static float Range01(ref System.Random random) => Range(ref random, 0f, 1f);
    /// <summary>
    /// Returns min plus a uniform fraction of span, so Range(r, .6f, 2.4f) lies in [0.6, 3.0).
    /// </summary>
    private static float Range(ref System.Random random, float min, float span) => min + (float)random.NextDouble() * span;
    private static Vector3[] ReadVectorField()
    {
        // Converted curl field bytes: 32^3 RGBA16F.
        var bytes = File.ReadAllBytes(Path.Combine(FortniteModelLoader.ModelRoot, "..", "chests", "rare-sparks-field.rgba-half"));
        var values = new Vector3[FieldSize * FieldSize * FieldSize];
        // Each texel is four half floats (8 bytes), so any other file size is rejected before
        // parsing.
        if (bytes.Length != values.Length * 8) throw new InvalidDataException("Invalid TilingCurl32 vector field");
        for (int i = 0; i < values.Length; i++)
        {
            var offset = i * 8;
            // Only the first three halves of each texel are kept, and the fourth is skipped.
            values[i] = new Vector3(Mathf.HalfToFloat(BitConverter.ToUInt16(bytes, offset)),
                Mathf.HalfToFloat(BitConverter.ToUInt16(bytes, offset + 2)),
                Mathf.HalfToFloat(BitConverter.ToUInt16(bytes, offset + 4)));
        }
        return values;
    }
    private static Vector3 SampleField(Vector3 uv)
    {
        // Masking with 31 wraps indices so the field tiles; for example, -1 maps to 31 and 32 maps
        // to 0.
        Vector3 At(int x, int y, int z) => _field[(x & 31) + FieldSize * ((y & 31) + FieldSize * (z & 31))];
        // Subtracting half a cell places samples on cell centres. For uv.x = 0, grid.x is -0.5, x0
        // is -1 (cell 31) and fx is 0.5, so the result blends cells 31 and 0 equally.
        var grid = uv * FieldSize - Vector3.one * .5f;
        var x0 = Mathf.FloorToInt(grid.x); var y0 = Mathf.FloorToInt(grid.y); var z0 = Mathf.FloorToInt(grid.z);
        var fx = grid.x - x0; var fy = grid.y - y0; var fz = grid.z - z0;
        return Vector3.Lerp(Vector3.Lerp(Vector3.Lerp(At(x0, y0, z0), At(x0 + 1, y0, z0), fx),
            Vector3.Lerp(At(x0, y0 + 1, z0), At(x0 + 1, y0 + 1, z0), fx), fy),
            Vector3.Lerp(Vector3.Lerp(At(x0, y0, z0 + 1), At(x0 + 1, y0, z0 + 1), fx),
                Vector3.Lerp(At(x0, y0 + 1, z0 + 1), At(x0 + 1, y0 + 1, z0 + 1), fx), fy), fz);
    }
    private static float Random01(Spark spark)
    {
        // A 13/17/5 xorshift step. The top 24 bits divided by 2^24 give a value in [0,1).
        var value = spark.RandomState; value ^= value << 13; value ^= value >> 17; value ^= value << 5;
        spark.RandomState = value; return (value >> 8) * (1f / 16777216f);
    }
    private void Advance(Spark spark, Vector3 origin, float elapsed)
    {
        // Takes whole 1/60 s steps only while the next one stays within elapsed. For example,
        // Simulated 0 and elapsed 0.04 gives two steps and leaves about 0.0067 s for the next
        // call. An elapsed below Simulated does nothing, so the spark never rewinds.
        while (spark.Simulated + Step <= elapsed)
        {
            spark.Simulated += Step;
            var world = origin + spark.Position; // Unity metres.
            // World axes are reordered and scaled by 100 into field space, plus an offset scaled
            // by a fresh random draw on each step. Each step uses three Random01 draws in a fixed
            // order, so reordering them changes every trajectory.
            var uv = (new Vector3(world.x, -world.z, world.y) * 100
                + new Vector3(2662.40f, 512, 1515.52f) * Random01(spark)) * 12.5f + new Vector3(500, 500, 0);
            var field = SampleField(uv / 1000);
            // Maps the field's axes back to world axes and scales the result by FieldStrength at
            // the spark's life fraction.
            var acceleration = new Vector3(field.x, field.z, -field.y) * (40f * _source.FieldStrength.Sample(spark.Simulated / spark.Lifetime));
            // Drag is applied by dividing by 1 + k * Step, with k drawn from 0.5 to 2.0 each step.
            // This shrinks the velocity without ever flipping its sign.
            spark.Velocity = (spark.Velocity + acceleration * Step) / (1f + (.5f + 1.5f * Random01(spark)) * Step);
            // Uses the velocity already updated this step.
            spark.Position += spark.Velocity * Step;
            // Spin rate is drawn each step from -360 to 360 degrees per second.
            spark.Rotation += (-360f + 720f * Random01(spark)) * Step;
        }
    }
    internal void SetAge(float seconds)
    {
        // The same lists are refilled on every call, so only this call's live sparks end up in the
        // mesh.
        _positions.Clear(); _uv.Clear(); _sprite.Clear(); _colors.Clear();
        var origin = Surface.transform.position;
        foreach (var spark in _particles)
        {
            var elapsed = seconds - spark.Born;
            // Stops at the first unborn spark, which relies on births being sorted ascending. A
            // spark listed after it with an earlier birth would not be drawn.
            if (elapsed < 0f) break;
            // Expired sparks are skipped without simulating them further.
            if (elapsed >= spark.Lifetime) continue;
            Advance(spark, origin, elapsed);
            var phase = elapsed / spark.Lifetime;
            // Packs scaled size, rotation in radians, the per-spark seed and 1 into UV channel 1.
            // All four vertices of the quad share this value.
            var sprite = new Vector4(spark.Size * _source.Size.Sample(phase), spark.Rotation * Mathf.Deg2Rad, spark.Seed, 1);
            var color = new Color(2.31771f, 4.96798f, 5f, _source.Alpha.Sample(phase));
            foreach (var corner in Corners)
            {
                _positions.Add(spark.Position); _uv.Add(corner); _sprite.Add(sprite); _colors.Add(color);
            }
        }
        // When no spark is live, the renderer is disabled and the old mesh contents are left
        // untouched.
        Surface.enabled = ActiveCount > 0;
        if (!Surface.enabled) return;
        _mesh.Clear();
        _mesh.SetVertices(_positions); _mesh.SetUVs(0, _uv); _mesh.SetUVs(1, _sprite); _mesh.SetColors(_colors);
        // Draws only the first ActiveCount * 6 indices. Because live sparks are packed in order,
        // quad k uses vertices 4k to 4k+3, exactly as the prebuilt indices expect.
        _mesh.SetTriangles(_indices, 0, ActiveCount * 6, 0, true);
        // All four vertices of a quad sit on the spark's centre, so the computed bounds cover only
        // the centres. The 12-unit margin keeps the full quads from being culled at the edges.
        var bounds = _mesh.bounds; bounds.Expand(12f); _mesh.bounds = bounds;
    }
    /// <summary>
    /// Only toggles rendering: the sparks are hidden when the given distance is below
    /// MinViewDistanceCm / 100. For example, 150 hides them closer than 1.5.
    /// </summary>
    internal void FaceCamera(float distance) => Surface.forceRenderingOff = distance < _source.MinViewDistanceCm * .01f;
    /// <summary>
    /// Destroys the mesh this instance created; the static field and material are kept.
    /// </summary>
    internal void Release() => Object.Destroy(_mesh);
}
