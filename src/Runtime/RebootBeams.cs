/*
 * Drives the reboot van's idle beam particles from a JSON profile, as a three-quad mesh whose
 * contents are recomputed every frame from elapsed time alone. Prepare loads and strictly checks
 * the profile once and builds the shared material. Create calls Prepare, attaches a component with
 * a fixed vertex and index layout, and LateUpdate then passes SetAge the time since creation.
 * Per-burst randomness comes from a stateless hash of the burst cycle, so any age can be evaluated
 * directly without stepping through earlier frames.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace PeakFortnite.Runtime;

/// <summary>
/// Idle beam particles for the reboot van. Recurring bursts from a validated profile are sampled
/// phase-aligned as three bounded quads, with alpha taken from 18 linearly interpolated samples.
/// </summary>
internal sealed class RebootBeams : MonoBehaviour
{
    /// <summary>
    /// Maps profile axes to Unity: X stays, Z becomes up, and Y is negated into Unity z. Callers
    /// multiply by 0.01 to turn centimetres into metres.
    /// </summary>
    [Serializable] private sealed class V { public float X, Y, Z; internal Vector3 Unity => new(X, Z, -Y); }
    [Serializable] private sealed class Range { public float Min, Max; }
    [Serializable] private sealed class SizeRange { public V Min, Max; }

    [Serializable] private sealed class Rgba { public float R, G, B, A; }
    [Serializable] private sealed class Profile
    {
        public bool RuntimeReady;
        public int Version, AtlasFrame;
        public float BurstInterval, BurstTime, CameraOffsetCm;
        public Range Lifetime;
        public SizeRange SizeCm;
        public V[] PositionCm;
        public V VelocityCmPerSecond, ComponentPosition, ComponentScale;
        public Rgba Color;
        public float[] AlphaSamples;
    }

    private static Profile _profile;
    private static Material _material;
    private Mesh _mesh;
    private MeshRenderer _surface;
    private float _started;
    internal Renderer Surface => _surface;
    /// <summary>
    /// Becomes true only after Prepare has accepted a profile and built the material.
    /// </summary>
    internal static bool Ready => _material != null;
    internal int ActiveCount { get; private set; }
    /// <summary>
    /// Three particles with four vertices each. The 18 indices give each quad two triangles.
    /// </summary>
    private readonly Vector3[] _positions = new Vector3[12];
    private readonly Vector2[] _uv = new Vector2[12];
    private readonly Vector2[] _size = new Vector2[12];
    private readonly Color[] _colors = new Color[12];
    private readonly int[] _indices = new int[18];

    internal static void Prepare()
    {
        // The material doubles as the loaded flag and is set only after the checks pass. So a
        // rejected or not-ready profile is read from disk again on the next call.
        if (_material != null) return;
        var profile = BuildSerializer.Deserialize<Profile>(File.ReadAllText(Path.Combine(
            FortniteModelLoader.ModelRoot, "..", "audio", "reboot-beams.json")));
        // A missing or not-ready profile leaves Ready false, so Create returns null instead of
        // throwing.
        if (profile?.RuntimeReady != true) return;
        // Pins exact values, because the three-slot window in SetAge depends on the 0.3 s interval
        // and the 0.5 to 0.8 s lifetime. The alpha table must hold 18 finite entries in [0,1].
        if (profile.Version != 1 || profile.BurstInterval != .3f
            || profile.BurstTime != 0f || profile.AtlasFrame != 0
            || profile.Lifetime?.Min != .5f || profile.Lifetime.Max != .8f
            || profile.SizeCm?.Min == null || profile.SizeCm.Max == null
            || profile.PositionCm?.Length != 2 || profile.VelocityCmPerSecond == null
            || profile.ComponentPosition is null || profile.ComponentScale is null
            || profile.Color is null || profile.CameraOffsetCm != 35f
            || profile.AlphaSamples?.Length != 18
            || profile.AlphaSamples.Any(v => !ChestReplacement.Finite(v) || v < 0f || v > 1f))
            throw new InvalidDataException("Unsupported source idle beam profile");
        _material = ChestSourceMaterials.MakeRebootBeams();
        _profile = profile;
    }

    internal static RebootBeams Create(Transform parent)
    {
        Prepare();
        if (!Ready) return null;
        var go = new GameObject("Original Reboot Van idle beams");
        go.transform.SetParent(parent, false);
        go.transform.localPosition = _profile.ComponentPosition.Unity * .01f;
        // Swaps Y and Z to match the axis order of V.Unity, without its sign flip.
        go.transform.localScale = new Vector3(_profile.ComponentScale.X, _profile.ComponentScale.Z, _profile.ComponentScale.Y);
        try
        {
            var beams = go.AddComponent<RebootBeams>();
            beams._mesh = new Mesh { name = "HoloBeams_LW bounded three-particle buffer" };
            beams._mesh.MarkDynamic();
            go.AddComponent<MeshFilter>().sharedMesh = beams._mesh;
            beams._surface = go.AddComponent<MeshRenderer>();
            beams._surface.sharedMaterial = _material;
            beams._surface.shadowCastingMode = ShadowCastingMode.Off;
            beams._surface.receiveShadows = false;
            for (var particle = 0; particle < 3; particle++)
            {
                var vertex = particle * 4; var triangle = particle * 6;
                beams._uv[vertex] = Vector2.zero; beams._uv[vertex + 1] = Vector2.right;
                beams._uv[vertex + 2] = Vector2.one; beams._uv[vertex + 3] = Vector2.up;
                beams._indices[triangle] = vertex; beams._indices[triangle + 1] = vertex + 1; beams._indices[triangle + 2] = vertex + 2;
                beams._indices[triangle + 3] = vertex; beams._indices[triangle + 4] = vertex + 2; beams._indices[triangle + 5] = vertex + 3;
            }
            // Topology and UVs are set once. SetAge later replaces only positions, uv2 and colors.
            beams._mesh.vertices = beams._positions; beams._mesh.uv = beams._uv; beams._mesh.triangles = beams._indices;
            // The bounds are fixed because every vertex of a quad sits on the particle centre, so
            // computed bounds would miss the quads' real extent.
            beams._mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 7f);
            beams._started = Time.time;
            beams.SetAge(0f);
            return beams;
        }
        catch { Object.Destroy(go); throw; }
    }

    private static float Random01(int particle, uint channel)
    {
        // Stateless integer hash of burst cycle and channel.
        var x = unchecked(particle * 747796405 + (int)channel * -1403630843 + 277803737);
        // Mixes the bits with shifts and multiplies. The low 24 bits divided by 2^24 give a value
        // in [0,1). The same cycle and channel always give the same value, so a burst keeps its
        // lifetime, size and start point on every frame.
        var h = unchecked((x ^ (x >>> 16)) * -2048144777);
        return ((uint)((h ^ (h >>> 13)) & 0xffffff)) / 16777216f;
    }
    internal static float Alpha(float normalized)
    {
        // Maps 0 to 1 onto 17 gaps between samples. For example, 0.5 gives 8.5, an even blend of
        // samples 8 and 9. An input of 1 gives low = 17, and the Math.Min keeps the second index
        // on the last sample.
        var sample = Mathf.Clamp01(normalized) * (_profile.AlphaSamples.Length - 1);
        var low = (int)sample;
        return Mathf.Lerp(_profile.AlphaSamples[low], _profile.AlphaSamples[Math.Min(_profile.AlphaSamples.Length - 1, low + 1)], sample - low);
    }
    internal void SetAge(float elapsed)
    {
        // NaN, infinite or negative ages hide the beams.
        if (!ChestReplacement.Finite(elapsed) || elapsed < 0f) { _surface.enabled = false; ActiveCount = 0; return; }
        var currentCycle = Mathf.FloorToInt(elapsed / _profile.BurstInterval);
        ActiveCount = 0;
        for (var slot = 0; slot < 3; slot++)
        {
            // The current and two previous burst cycles cover the longest particle lifetime.
            var cycle = currentCycle - 2 + slot;
            // For example, elapsed 1.0 s gives currentCycle 3, so the slots hold cycles 1, 2 and
            // 3, aged 0.7, 0.4 and 0.1 s. Cycle 1 is live only if its hashed lifetime exceeds 0.7.
            var age = elapsed - cycle * _profile.BurstInterval;
            var lifetime = Mathf.Lerp(_profile.Lifetime.Min, _profile.Lifetime.Max, Random01(cycle, 1));
            // Inactive slots still get vertices, with alpha zero, because the index buffer always
            // draws all three quads. The cycle >= 0 test drops the slots that fall before the
            // start.
            var active = cycle >= 0 && age >= 0f && age < lifetime;
            if (active) ActiveCount++;
            var min = _profile.SizeCm.Min; var max = _profile.SizeCm.Max;
            // Channels 2 and 3 pick width and height separately within SizeCm. The size is
            // converted to metres and passed through uv2.
            var scale = new Vector2(Mathf.Lerp(min.X, max.X, Random01(cycle, 2)), Mathf.Lerp(min.Y, max.Y, Random01(cycle, 3))) * .01f;
            // The start point is picked on the segment between the two PositionCm points, then
            // drifts at constant velocity for the particle's age.
            var position = Vector3.Lerp(_profile.PositionCm[0].Unity, _profile.PositionCm[1].Unity, Random01(cycle, 4)) * .01f
                + _profile.VelocityCmPerSecond.Unity * (age * .01f);
            var tint = _profile.Color;
            for (var vertex = 0; vertex < 4; vertex++)
            {
                _positions[slot * 4 + vertex] = position; _size[slot * 4 + vertex] = scale;
                _colors[slot * 4 + vertex] = new Color(tint.R, tint.G, tint.B, active
                    ? tint.A * Alpha(age / lifetime) : 0f);
            }
        }
        _mesh.vertices = _positions; _mesh.uv2 = _size; _mesh.colors = _colors;
        _surface.enabled = ActiveCount > 0;
    }
    private void LateUpdate() => SetAge(Time.time - _started);
    private void OnDisable() { if (_surface != null) _surface.enabled = false; ActiveCount = 0; }
    private void OnDestroy() { if (_mesh != null) Object.Destroy(_mesh); }
}
