/*
 * Loads a JSON catalog and one shared mesh once, builds a tinted material per emitter, then spawns
 * a burst of mesh particles under a root object and simulates them each physics step until the
 * catalog lifetime runs out. The catalog, mesh and material dictionary are static and shared by
 * every burst. Play must run PrepareAssets before Spawn reads them, and Release destroys and
 * clears them so the next PrepareAssets reloads. Advance scales every particle by a size-over-life
 * track and spins it. While it still has collisions left, Advance also integrates its velocity
 * with exponential drag and raycasts against terrain to bounce it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

namespace PeakFortnite.Runtime
{
    /// <summary>
    /// Sits on the burst root. Each instance owns its particle list and age, while the catalog,
    /// mesh and materials are static and shared by all bursts.
    /// </summary>
    internal sealed class LlamaConfettiBurst : MonoBehaviour
    {
        /// <summary>
        /// Vector fields are flat float arrays. Colors use three floats. Ranges read by
        /// RandomVector use six (min x, y, z, then max x, y, z). SphereVelocity uses two (min,
        /// max).
        /// </summary>
        private sealed class Catalog
        {
            public int Version { get; set; }
            public string Model { get; set; }
            public Surface Material { get; set; }
            public Emitter[] Emitters { get; set; }
            public float Lifetime { get; set; }
            public float RadiusCm { get; set; }
            public float Drag { get; set; }
            public int MaxCollisions { get; set; }
            public float[] SphereVelocity { get; set; }
            public float[] VelocityCm { get; set; }
            public float[] AccelerationCm { get; set; }
            public float[] RotationTurns { get; set; }
            public float[] RotationRate { get; set; }
            public float[] Damping { get; set; }
            public float[] InitialSize { get; set; }
            public SizeTrack SizeOverLife { get; set; }
        }

        private sealed class Surface
        {
            public float Metallic { get; set; }
            public float Roughness { get; set; }
            public float NormalSize { get; set; }
            public float[] Color { get; set; }
        }

        private sealed class Emitter
        {
            public string Name { get; set; }
            public int Min { get; set; }
            public int Max { get; set; }
            public float[] Color { get; set; }
        }

        /// <summary>
        /// Values holds keyframes of three floats each. TimeBias and TimeScale map the normalized
        /// age to a fractional keyframe index.
        /// </summary>
        private sealed class SizeTrack
        {
            public float[] Values { get; set; }
            public float TimeScale { get; set; }
            public float TimeBias { get; set; }
        }

        /// <summary>
        /// Size is the base scale that the track multiplies each step, Rotation accumulates Euler
        /// degrees, and Collisions counts bounces.
        /// </summary>
        private sealed class Particle
        {
            public Transform Transform;
            public Vector3 Velocity, Acceleration, Rotation, RotationRate, Damping, Size;
            public int Collisions;
        }

        /// <summary>
        /// Assigned only after the catalog passes validation, and reset to null by Release.
        /// </summary>
        private static Catalog _source;
        private static Mesh _mesh;
        /// <summary>
        /// Keyed by emitter name with ordinal comparison, so emitters sharing a name reuse the
        /// first material built for it.
        /// </summary>
        private static readonly Dictionary<string, Material> Materials =
            new(StringComparer.Ordinal);
        private readonly List<Particle> _particles = new(96);
        private float _age;

        /// <summary>
        /// The file and mesh are loaded only while _source is null, but the material loop runs on
        /// every call and fills in any names still missing. A version other than 1, an emitter
        /// count other than three, a non-positive lifetime or unavailable model data throws.
        /// _source is set last, so a failed load leaves it null and the next call retries.
        /// </summary>
        internal static void PrepareAssets()
        {
            if (_source == null)
            {
                var text = File.ReadAllText(Path.Combine(FortniteModelLoader.ModelRoot,
                    "..", "chests", "llama-burst.json"));
                var profile = JsonConvert.DeserializeObject<Catalog>(text);
                if (profile?.Version != 1 || profile.Emitters?.Length != 3 ||
                    profile.Lifetime <= 0 || !FortniteModelLoader.TryData(profile.Model, out var source))
                    throw new InvalidDataException("Invalid llama mesh confetti catalog");
                _mesh = FortniteModelLoader.MakeMesh(source, Vector3.zero, 0, false);
                _source = profile;
            }
            foreach (var emitter in _source.Emitters)
            {
                if (Materials.ContainsKey(emitter.Name)) continue;
                // The tint is the component-wise product of the emitter and base colors, e.g. (1,
                // .5, .5) × (.8, .8, 1) gives (.8, .4, .5).
                var multiplier = Vector3.Scale(Vector(emitter.Color), Vector(_source.Material.Color));
                Materials.Add(emitter.Name, ChestSourceMaterials.MakeConfetti(
                    new(multiplier.x, multiplier.y, multiplier.z), _source.Material.Metallic,
                    _source.Material.Roughness, _source.Material.NormalSize));
            }
        }

        /// <summary>
        /// The root starts inactive, so the component's FixedUpdate cannot run before Spawn fills
        /// the particle list. On any exception the root and any children are destroyed, a warning
        /// is logged and null is returned, so callers must handle null.
        /// </summary>
        internal static LlamaConfettiBurst Play(Transform source, Transform parent)
        {
            var root = new GameObject("Fortnite llama mesh confetti");
            root.SetActive(false);
            root.transform.SetParent(parent, false);
            root.transform.SetPositionAndRotation(source.position, source.rotation);
            try
            {
                PrepareAssets();
                var burst = root.AddComponent<LlamaConfettiBurst>();
                burst.Spawn(source);
                root.SetActive(true);
                return burst;
            }
            catch (Exception e)
            {
                Destroy(root);
                Debug.LogWarning($"Llama mesh confetti unavailable: {e.Message}");
                return null;
            }
        }

        private void Spawn(Transform source)
        {
            var random = new System.Random();
            foreach (var emitter in _source.Emitters)
            {
                var material = Materials[emitter.Name];
                // Each emitter's count must lie in 1..33 with Max ≥ Min. Next's upper bound is
                // exclusive, hence the +1 that makes Max reachable.
                if (emitter.Min < 1 || emitter.Max < emitter.Min || emitter.Max > 33)
                    throw new InvalidDataException("Invalid llama burst count");
                var total = random.Next(emitter.Min, emitter.Max + 1);
                for (var i = 0; i < total; i++)
                {
                    var child = new GameObject(emitter.Name);
                    child.transform.SetParent(transform, false);
                    child.AddComponent<MeshFilter>().sharedMesh = _mesh;
                    var renderer = child.AddComponent<MeshRenderer>();
                    renderer.sharedMaterial = material;
                    renderer.shadowCastingMode =
                        UnityEngine.Rendering.ShadowCastingMode.Off;
                    // A uniform point in the unit ball, scaled from centimetres to metres;
                    // RadiusCm 20 gives offsets up to 0.2 m.
                    var sphere = Sphere(random) * (_source.RadiusCm * .01f);
                    // Sampled turns are multiplied by 360 to give Euler degrees.
                    var localRotation = Direction(RandomVector(random,
                        _source.RotationTurns)) * 360;
                    var localSize = Size(RandomVector(random, _source.InitialSize));
                    // Offsets and rotations are applied through the source rotation, so
                    // catalog-space values follow the source's orientation.
                    child.transform.SetPositionAndRotation(
                        source.position + source.rotation * sphere,
                        source.rotation * Quaternion.Euler(localRotation));
                    child.transform.localScale = localSize;
                    // Velocity is a random directional speed (cm converted to m) plus an outward
                    // term. That term is the sphere offset times a factor drawn between
                    // SphereVelocity[0] and [1], so particles born farther out start faster.
                    // Acceleration is not rotated by the source. Damping uses Size's axis swap
                    // because it is a per-axis multiplier with no sign flip.
                    _particles.Add(new()
                    {
                        Transform = child.transform,
                        Size = localSize,
                        Rotation = localRotation,
                        Velocity = source.rotation * (
                            Direction(RandomVector(random, _source.VelocityCm)) * .01f +
                            sphere * Sample(random, _source.SphereVelocity[0], _source.SphereVelocity[1])),
                        Acceleration = Direction(RandomVector(random, _source.AccelerationCm)) * .01f,
                        RotationRate = Direction(RandomVector(random,
                            _source.RotationRate)) * 360,
                        Damping = Size(RandomVector(random, _source.Damping))
                    });
                }
            }
        }

        /// <summary>
        /// Driven by the fixed timestep; Advance is internal so other code can also step it.
        /// </summary>
        private void FixedUpdate() => Advance(Time.fixedDeltaTime);

        internal void Advance(float seconds)
        {
            _age += seconds;
            // Once age reaches Lifetime the whole root is deactivated and destroyed and no
            // particle is updated.
            if (_age >= _source.Lifetime) { gameObject.SetActive(false); Destroy(gameObject); return; }
            var track = _source.SizeOverLife;
            // Example: 12 floats give 4 keys. At half of the lifetime with bias 0 and scale 3 the
            // position is 1.5, so the scale lies halfway between keys 1 and 2. Integer division
            // ignores trailing floats.
            var position = Mathf.Clamp((_age / _source.Lifetime - track.TimeBias) *
                track.TimeScale, 0, track.Values.Length / 3 - 1);
            var low = Mathf.FloorToInt(position);
            var scale = Vector3.Lerp(Vector(track.Values, low * 3),
                Vector(track.Values, Math.Min(low + 1, track.Values.Length / 3 - 1) * 3), position - low);
            // exp(-Drag·dt) keeps the decay consistent across step sizes; Drag 2 at dt 0.02 gives
            // about 0.96 per step.
            var drag = Mathf.Exp(-_source.Drag * seconds);
            foreach (var particle in _particles)
            {
                var tr = particle.Transform;
                // Scale and spin keep updating after a particle stops moving.
                tr.localScale = Vector3.Scale(particle.Size, Size(scale));
                particle.Rotation += particle.RotationRate * seconds;
                // Rotation is relative to the root's current rotation.
                tr.rotation = transform.rotation * Quaternion.Euler(particle.Rotation);
                // After MaxCollisions bounces the particle stays where it is.
                if (particle.Collisions >= _source.MaxCollisions) continue;
                particle.Velocity = (particle.Velocity + particle.Acceleration * seconds) * drag;
                var movement = particle.Velocity * seconds;
                // Casts along this step's movement, for its length, against the terrain mask and
                // ignoring triggers.
                if (Physics.Raycast(tr.position, movement.normalized, out var hit,
                    movement.magnitude, BuildSession.TerrainMask, QueryTriggerInteraction.Ignore))
                {
                    // The particle is lifted 1 mm off the surface along the normal so the next ray
                    // does not start inside it. The rest of this step's movement is dropped, and
                    // the reflected velocity is scaled per axis by Damping.
                    tr.position = hit.point + hit.normal * .001f;
                    particle.Velocity = Vector3.Scale(
                        Vector3.Reflect(particle.Velocity, hit.normal), particle.Damping);
                    particle.Collisions += 1;
                }
                else tr.position += movement;
            }
        }

        /// <summary>
        /// Rejection sampling: cube points outside the unit ball are redrawn, and about 52% of
        /// draws are kept.
        /// </summary>
        private static Vector3 Sphere(System.Random random)
        {
            Vector3 v;
            do v = new(Sample(random, -1, 1), Sample(random, -1, 1), Sample(random, -1, 1));
            while (v.sqrMagnitude > 1);
            return v;
        }
        private static Vector3 Vector(float[] v, int offset = 0) => new(v[offset], v[offset + 1], v[offset + 2]);
        /// <summary>
        /// Reorders (x, y, z) into (x, z, -y) for directional catalog vectors.
        /// </summary>
        private static Vector3 Direction(Vector3 ue) => new(ue.x, ue.z, -ue.y);
        /// <summary>
        /// Swaps y and z without negation, for scales and per-axis multipliers.
        /// </summary>
        private static Vector3 Size(Vector3 ue) => new(ue.x, ue.z, ue.y);
        /// <summary>
        /// Each axis is sampled independently between v[i] and v[i + 3].
        /// </summary>
        private static Vector3 RandomVector(System.Random random, float[] v) =>
            new(Sample(random, v[0], v[3]), Sample(random, v[1], v[4]), Sample(random, v[2], v[5]));
        private static float Sample(System.Random random, float a, float b) =>
            Mathf.Lerp(a, b, (float)random.NextDouble());

        /// <summary>
        /// Destroys the shared mesh and materials and clears all static state, so the next
        /// PrepareAssets loads from scratch.
        /// </summary>
        internal static void Release()
        {
            if (_mesh != null) Destroy(_mesh);
            foreach (var material in Materials.Values)
                if (material != null) Destroy(material);
            _mesh = null; _source = null; Materials.Clear();
        }
    }
}
