/*
 * Deterministic motion and appearance of rare chest sparks, in simulation axes and hundredths of a
 * metre. The constructor loads a 32×32×32 vector field of half floats and a table of float curves
 * from two binary files. Spawn derives each particle's lifetime, size, position and velocity from
 * hashes of its index and a frame seed. Advance ages the particle and pushes it through the tiled
 * field, which scrolls with time, with per-particle drag. Size and ColorAt read the curve table at
 * the particle's normalised age; SourceAxes and Metres convert to and from Unity space.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using UnityEngine;

namespace PeakFortnite.Runtime;

internal sealed class RareSparkSimulation
{
    internal const int Count = 30;
    private const int FieldWidth = 32;
    private const float FieldForce = 694.576f;

    private readonly Vector3[] _field;
    private readonly float[] _curves;

    internal RareSparkSimulation(string directory)
    {
        byte[] field = File.ReadAllBytes(Path.Combine(directory, "rare-sparks-field.rgba-half"));
        byte[] curves = File.ReadAllBytes(Path.Combine(directory, "rare-sparks-curves.f32"));
        // The field needs 32³ texels × 8 bytes (four halves each) = 262144 bytes. The curves need
        // 386 floats = 1544 bytes: 128 height samples, then 53 RGBA colour samples from index 128
        // to 339, then 46 opacity samples from index 340.
        if (field.Length != FieldWidth * FieldWidth * FieldWidth * 8 || curves.Length != (340 + 46) * 4)
            throw new InvalidDataException("Invalid rare chest spark field or lookup tables");
        _field = new Vector3[field.Length / 8];
        _curves = new float[curves.Length / 4];
        for (int v = 0; v < _field.Length; v++)
        {
            int o = v * 8;
            // Only the first three halves of each texel are used; the fourth is skipped.
            _field[v] = new Vector3(H(field, o), H(field, o + 2), H(field, o + 4));
        }

        for (int i = 0; i < _curves.Length; i++)
            _curves[i] = BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32LittleEndian(curves.AsSpan(i * 4, 4)));
    }

    /// <summary>
    /// Maps Unity (x, y, z) to (x, −z, y). Metres applies the inverse and divides by 100, so Unity
    /// up (0,1,0) becomes simulation (0,0,1).
    /// </summary>
    internal static Vector3 SourceAxes(Vector3 unity)
        => new(unity.x, -unity.z, unity.y);

    internal static Vector3 Metres(Vector3 source)
        => new Vector3(source.x, source.z, -source.y) * (1f / 100);

    /// <summary>
    /// Mix is one linear congruential step. Unit keeps the top 24 bits as a fraction in [0,1); for
    /// example, 0xFFFFFFFF gives 16777215/16777216.
    /// </summary>
    private static uint Mix(uint value) => value * 1664525 + 1013904223;
    private static float Unit(uint value) => (value >> 8) * (1f / 16777216);

    /// <summary>
    /// Chained multiply-adds of both seeds and a per-property lane constant give an independent
    /// value for each property. extra is a second output, used here for the base height.
    /// </summary>
    private static uint SpawnRandom(uint seedX, uint seedY, uint lane, out uint extra)
    {
        uint x = seedX * seedX + lane;
        uint y = seedY * x + seedX;
        uint s0 = x * y + seedY;
        uint s1 = y * s0 + seedX;
        uint s2 = y * s1 + x;
        extra = s0 * s2 + y;
        return s2;
    }

    internal static Particle Spawn(int index, uint frameSeed, Vector3 origin, Vector3 forward,
        Vector3 right, Vector3 up)
    {
        uint particleSeed = Mix((uint)index);
        uint currentSeed = Mix(frameSeed);
        // Ranges: lifetime 0.2–1.5 s, width 0.3–1, base height 2–4, radius 0–10 (the cube root
        // spreads points evenly through the ball), speed 400–1500.
        float lifetime = .2f + Unit(SpawnRandom(particleSeed, currentSeed, 1008910648, out uint _))
            * (1.5f - .2f);
        float width = .3f + Unit(SpawnRandom(particleSeed, currentSeed, 1007246123, out uint randomA))
            * (1 - .3f);
        float baseHeight = 2f + Unit(randomA) * (4 - 2f);
        float radius = 10f * Mathf.Pow(Unit(SpawnRandom(particleSeed, currentSeed, 1005581598, out uint _)), .333333f);
        float cosElevation = Unit(SpawnRandom(particleSeed, currentSeed, 1003917073, out uint _)) - 4.371139e-08f;
        float azimuth = Unit(SpawnRandom(particleSeed, currentSeed, 1002252548, out uint _)) * 6.2831845f;
        float speed = 400 + Unit(SpawnRandom(particleSeed, currentSeed, 1000588023, out uint _)) * (1500f - 400);
        float absElevation = Mathf.Abs(cosElevation);
        // Polynomial approximation of acos: cosElevation 0 gives about π/2 and 1 gives 0. Because
        // the input is almost never negative, directions stay in the hemisphere around up.
        float elevation = (((-.0187293f * absElevation + .074261f) * absElevation - .2121144f) * absElevation
            + 1.5707288f) * Mathf.Sqrt(1 - absElevation);
        if (cosElevation < 0)
            elevation = Mathf.PI - elevation;
        float sine = Mathf.Sin(elevation);
        Vector3 offset = radius * (forward * (sine * Mathf.Cos(azimuth)) + right * (sine * Mathf.Sin(azimuth))
            + up * Mathf.Cos(elevation));
        // The spawn point sits 30 units along the simulation's z from the origin, plus the random
        // offset. The velocity points away from a point 30 units along up, and Vector3.Scale
        // weights it per component rather than rotating it.
        Vector3 source = origin + Vector3.forward * 30 + offset;
        Vector3 direction = source - (origin + up * 30);
        return new Particle {
            Position = source,
            Velocity = Vector3.Scale(direction.normalized * speed, forward * .5f + right + up * .4f),
            Lifetime = lifetime,
            Width = width,
            BaseHeight = baseHeight,
        };
    }

    /// <summary>
    /// Scales a single hashed fraction, so every offset lies on one line. Each spark set samples a
    /// different region of the field.
    /// </summary>
    internal static Vector3 FieldOffset(uint seed)
    {
        uint hash = Mix(seed);
        uint x = hash * 1017233273 + 1032213998;
        uint y = 1017233273 * x + hash;
        uint z = x * y + 1017233273;
        return Unit(y * z + x) * new Vector3(2662.4f, 512f, 1515.52f);
    }

    /// <summary>
    /// A particle that dies during this step is aged but not moved.
    /// </summary>
    internal void Advance(ref Particle particle, float dt, float time, Vector3 offset, int index, uint seed)
    {
        if (!particle.Alive)
            return;
        particle.Age += dt;
        if (!particle.Alive)
            return;

        // For example, position plus offset at 0 and time 0 gives uv (0.5, 0.5, 0). SampleField
        // turns that into (15.5, 15.5, −0.5), and its z-floor of −1 wraps to slice 31.
        Vector3 uv = ((particle.Position + offset) * .012f
            - Vector3.forward * (time * 2)) * (1f / 8);
        uv += new Vector3(.5f, .5f, 0);
        Vector3 force = SampleField(uv) * FieldForce;
        // The index and seed never change for a particle, so each one keeps a constant drag in
        // [8,12).
        uint particleSeed = Mix((uint)index);
        uint currentSeed = Mix(seed << 16 | 1);
        particleSeed += 3975695361 * currentSeed;
        uint s0 = currentSeed * particleSeed + 3975695361;
        currentSeed += particleSeed * s0;
        float drag = 8f + Unit(s0 * currentSeed + particleSeed) * 4f;
        // Dividing by 1 + drag·dt stays stable for any step. For example, drag 9 with dt 1/30
        // divides the velocity by 1.3.
        particle.Velocity = (particle.Velocity + force * dt) / (1 + drag * dt);
        particle.Position += particle.Velocity * dt;
    }

    private Vector3 SampleField(Vector3 uv)
    {
        // The half-texel shift puts texel centres on whole numbers; the & 31 masks wrap both
        // negative and overflowing indices, which makes the field tile.
        Vector3 p = uv * FieldWidth - Vector3.one * .5f;
        int x = Mathf.FloorToInt(p.x), y = Mathf.FloorToInt(p.y), z = Mathf.FloorToInt(p.z);
        float fx = p.x - x;

        // Texels are stored with x fastest, then y, then z.
        Vector3 At(int i, int j, int k) => _field[((k & 31) * FieldWidth + (j & 31)) * FieldWidth + (i & 31)];
        Vector3 Row(int j, int k) => Vector3.LerpUnclamped(At(x, j, k), At(x + 1, j, k), fx);
        float fy = p.y - y, fz = p.z - z;
        return Vector3.LerpUnclamped(
            Vector3.LerpUnclamped(Row(y, z), Row(y + 1, z), fy),
            Vector3.LerpUnclamped(Row(y, z + 1), Row(y + 1, z + 1), fy), fz);
    }

    /// <summary>
    /// Width is fixed per particle, while height follows the 128-sample curve. The result is
    /// converted to metres.
    /// </summary>
    internal Vector2 Size(Particle particle)
    {
        float age = particle.Age / particle.Lifetime;
        return new Vector2(particle.Width, particle.BaseHeight * Curve(0, 128, 1, 0, age))
            * (1f / 100);
    }

    /// <summary>
    /// RGB comes from the 53-sample RGBA table scaled by 30, with blue reduced by 0.001 of green.
    /// Alpha comes from the 46-sample table.
    /// </summary>
    internal Color ColorAt(Particle particle)
    {
        float age = particle.Age / particle.Lifetime;
        float multiplier = 30 * Curve(128, 53, 4, 1, age);
        return new Color(30 * Curve(128, 53, 4, 0, age), multiplier,
            30 * Curve(128, 53, 4, 2, age) - .001f * multiplier,
            Curve(340, 46, 1, 0, age));
    }

    /// <summary>
    /// Age is clamped, and stride and channel let interleaved RGBA samples share the table. For
    /// example, with count 53 and age 0.5, position 26 reads sample 26 exactly.
    /// </summary>
    private float Curve(int offset, int count, int stride, int channel, float age)
    {
        float position = Mathf.Clamp01(age) * (count - 1);
        int index = (int)position;
        int next = Math.Min(index + 1, count - 1);
        return Mathf.LerpUnclamped(_curves[offset + stride * index + channel],
            _curves[offset + stride * next + channel], position - index);
    }

    private static float H(byte[] data, int offset)
        => Mathf.HalfToFloat(BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(offset, 2)));

    internal struct Particle
    {
        internal Vector3 Position;
        internal Vector3 Velocity;
        internal float Lifetime;
        internal float Age;
        internal float Width;
        internal float BaseHeight;
        /// <summary>
        /// A particle counts as dead once Age reaches Lifetime, and Advance never ages it further.
        /// </summary>
        internal bool Alive => Age < Lifetime;
    }
}
