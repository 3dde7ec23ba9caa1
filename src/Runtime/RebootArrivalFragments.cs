/*
 * Builds a fixed set of fragment meshes, CountPerMesh of each of three models, and animates them
 * as a function of elapsed seconds with no randomness after construction. The constructor draws
 * every fragment's direction, lifetime, drag, offset, speed, scale, spin and initial rotation from
 * one seeded generator. SetAge shows each fragment only within its lifetime after Start and moves
 * it along its direction by a drag-damped distance. FaceCamera, run after SetAge, shifts each
 * visible fragment from its stored Position toward or away from the camera.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

namespace PeakFortnite.Runtime;

internal sealed class RebootArrivalFragments
{
    [Serializable]
    internal sealed class Profile
    {
        public int CountPerMesh;
        public float Start, LifetimeMin, LifetimeSpan, CameraOffsetCm;
        public RebootArrivalRift.Curve Intensity, Alpha;
        public RebootArrivalRift.Curve[] Scale;

        /// <summary>
        /// Allows up to 16 fragments per model, 48 in all, each living at most 3 seconds.
        /// </summary>
        internal bool Valid => CountPerMesh is > 0 and <= 16 &&
            Start is >= 0 and < 1 &&
            LifetimeMin > 0 && LifetimeSpan >= 0 && LifetimeMin + LifetimeSpan <= 3 &&
            ChestReplacement.Finite(CameraOffsetCm) && Intensity?.Valid == true && Alpha?.Valid == true &&
            Scale?.Length == 3 && Scale.All(curve => curve?.Valid == true);
        /// <summary>
        /// Latest time a fragment can be visible, e.g. Start 0.2 with lifetimes 0.5 + 0.5 gives
        /// 1.2.
        /// </summary>
        internal float End => Start + LifetimeMin + LifetimeSpan;
    }

    private sealed class Fragment
    {
        internal Renderer Renderer;
        internal float Lifetime, Drag, MaterialRandom;
        internal Vector3 Offset, Velocity, Scale, Spin, Position;
        internal Quaternion Rotation;
    }

    private struct SpawnState
    {
        public System.Random Random;
    }

    internal static readonly string[] Models = { "SM_Geode_Frag_Tiny", "SM_Geode_Frag_Bits_2", "SM_Geode_Frag_Bits_3" };
    private static readonly int ParticleColor = Shader.PropertyToID("_ParticleColor");
    private static readonly int FragmentRandom = Shader.PropertyToID("_FragmentRandom");
    private static Material[] _materials;
    private readonly MaterialPropertyBlock _properties;
    private readonly Profile _source;
    private readonly Fragment[] _particles;

    internal GameObject Root { get; }

    /// <summary>
    /// Every draw advances the one generator held in state, so the order of Range calls fixes what
    /// a seed produces.
    /// </summary>
    private static float Range(float min, float span, ref SpawnState state) => min + (float)state.Random.NextDouble() * span;

    internal RebootArrivalFragments(Transform parent, Profile profile, int seed)
    {
        _source = profile;
        // Both fragment materials are built once and shared by every rift: one-sided for the tiny
        // chips, double-sided for the open bits.
        if (_materials == null || _materials[0] == null) _materials = ChestSourceMaterials.MakeRebootArrivalFragments();
        _properties = new MaterialPropertyBlock();
        Root = new GameObject("Frags1");
        Root.transform.SetParent(parent, false);
        var state = new SpawnState { Random = new System.Random(seed) };
        // Laid out model by model: with CountPerMesh 4, indices 0–3 use the first model, 4–7 the
        // second and 8–11 the third.
        _particles = new Fragment[Models.Length * profile.CountPerMesh];
        for (int index = 0; index < _particles.Length; index++)
        {
            int model = index / profile.CountPerMesh;
            Renderer renderer = ChestModelPool.Instantiate(Models[model], Root.transform).GetComponent<MeshRenderer>();
            renderer.sharedMaterial = _materials[model == 0 ? 0 : 1];
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.enabled = false;
            // Directions are uniform on the sphere; the draw order is fixed so a seed always
            // gives the same burst.
            float z = Range(-1f, 2f, ref state), angle = Range(0f, Mathf.PI * 2f, ref state);
            // ring is the radius of the circle at height z, e.g. z = 0.6 gives 0.8, so direction
            // always has length 1.
            float ring = Mathf.Sqrt(1f - z * z);
            var direction = new Vector3(ring * Mathf.Cos(angle), z, ring * Mathf.Sin(angle));
            // Offsets start 0.05–0.25 m out along the direction, speed is 1–3, drag 1.5–3, uniform
            // scale 0.75–1.25 and spin 90–360 degrees about the direction.
            _particles[index] = new Fragment
            {
                Renderer = renderer,
                Lifetime = Range(profile.LifetimeMin, profile.LifetimeSpan, ref state),
                Drag = Range(1.5f, 1.5f, ref state),
                MaterialRandom = Range(0f, 1f, ref state),
                Offset = direction * Range(.05f, .2f, ref state),
                Velocity = direction * Range(1f, 2f, ref state),
                Scale = Vector3.one * Range(.75f, .5f, ref state),
                Spin = direction * Range(90f, 270f, ref state),
                Rotation = Quaternion.Euler(Range(0f, 360f, ref state), Range(0f, 360f, ref state), Range(0f, 360f, ref state))
            };
        }
    }

    internal void SetAge(float seconds)
    {
        float elapsed = seconds - _source.Start;
        foreach (Fragment row in _particles)
        {
            Renderer renderer = row.Renderer;
            renderer.enabled = elapsed >= 0 && elapsed < row.Lifetime;
            if (!renderer.enabled) continue;
            // distance is the integral of exp(-drag·t), so travel approaches Velocity / Drag; with
            // drag 2 at elapsed 1 it is (1 - e^-2) / 2 ≈ 0.43.
            float age = elapsed / row.Lifetime, distance = (1 - Mathf.Exp(-row.Drag * elapsed)) / row.Drag;
            // Position is in world space from Root's world position, ignoring Root's rotation and
            // scale. It is stored so that FaceCamera can offset from it.
            row.Position = Root.transform.position + row.Offset + row.Velocity * distance;
            Transform transform = renderer.transform;
            transform.position = row.Position;
            // The spin angle eases toward Spin's magnitude in degrees with a one-second time
            // constant, applied before the fragment's initial rotation.
            transform.localRotation = Quaternion.AngleAxis(row.Spin.magnitude * (1 - Mathf.Exp(-elapsed)), row.Spin.normalized) * row.Rotation;
            transform.localScale = Vector3.Scale(row.Scale, new Vector3(_source.Scale[0].Sample(age), _source.Scale[2].Sample(age), _source.Scale[1].Sample(age)));
            // The colour is a grey at five times the Intensity curve, with alpha taken from the
            // Alpha curve.
            float value = 5 * _source.Intensity.Sample(age);
            _properties.SetVector(ParticleColor, new Vector4(value, value, value, _source.Alpha.Sample(age)));
            _properties.SetFloat(FragmentRandom, row.MaterialRandom);
            renderer.SetPropertyBlock(_properties);
        }
    }
    /// <summary>
    /// Starts from the stored Position each time, so repeated calls do not build up. The centimetre
    /// offset may be negative, which moves fragments away from the camera.
    /// </summary>
    internal void FaceCamera(Camera camera) { foreach (Fragment row in _particles) if (row.Renderer.enabled) row.Renderer.transform.position = row.Position + (camera.transform.position - row.Position).normalized * (_source.CameraOffsetCm * 0.01f); }
}
