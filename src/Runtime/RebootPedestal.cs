/*
 * Builds a pedestal effect from up to two overlapping glow quads and a point light, all timed from
 * the moment Create runs. Prepare loads and checks a JSON profile once and builds the shared
 * material; Create calls it and then builds the object, mesh and light under a parent. Each
 * LateUpdate passes the seconds since creation to SetAge. SetAge works out which of the two buffer
 * slots hold a live glow, writes their colours and sizes into the mesh, and recolours the light
 * from a second curve.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace PeakFortnite.Runtime;

internal sealed class RebootPedestal : MonoBehaviour
{
    /// <summary>
    /// Direction swaps Y and Z and negates the new Z, so (1, 2, 3) becomes (1, 3, -2). Scale swaps
    /// Y and Z without negating.
    /// </summary>
    [Serializable] private sealed class V { public float X, Y, Z; internal Vector3 Direction => new(X, Z, -Y); internal Vector3 Scale => new(X, Z, Y); }
    [Serializable] private sealed class Rgba { public float R, G, B, A; internal Color Value => new(R, G, B, A); }
    [Serializable] private sealed class Profile { public int Version; public float GlowInterval, AdapterLifetimeSeconds, AdapterLightIntervalSeconds, LightRadiusCm, LightRadiusScale; public V ComponentPosition, ComponentScale, LightPositionCm, GlowSizeCm; public Rgba GlowColor; public Rgba[] GlowCurve, LightCurve; public float[] MaterialConstants; }
    /// <summary>
    /// Static and shared by every pedestal. It is assigned together with _material only after the
    /// profile passes every check in Prepare.
    /// </summary>
    private static Profile _profile;
    private static Material _material;
    /// <summary>
    /// Eight vertices, four per glow slot. This code never writes the positions, so every vertex
    /// stays at the local origin, and per-slot data is carried by the colours and the second UV
    /// set.
    /// </summary>
    private readonly Vector3[] _positions = new Vector3[8];
    private readonly Vector2[] _sizes = new Vector2[8];
    private readonly Color[] _colors = new Color[8];
    private Mesh _mesh;
    private MeshRenderer _surface;
    private Light _light;
    private float _started;
    internal Renderer Surface => _surface;
    internal Light PointLight => _light;
    internal int LiveGlowCount { get; private set; }
    internal static void Prepare()
    {
        if (_material != null) return;
        Profile profile = BuildSerializer.Deserialize<Profile>(File.ReadAllText(Path.Combine(FortniteModelLoader.ModelRoot, "..", "audio", "reboot-pedestal.json")));
        // A lifetime of at most twice GlowInterval means no more than two emissions can be alive
        // at once, which the two-slot loop in SetAge relies on. Both curves need 41 keys, and the
        // material takes eight groups of four constants.
        if (profile == null || profile.Version != 1 || profile.GlowInterval != .9f || profile.AdapterLifetimeSeconds <= 0 || profile.AdapterLifetimeSeconds > profile.GlowInterval * 2 || profile.AdapterLightIntervalSeconds <= 0 || profile.ComponentPosition == null || profile.ComponentScale == null || profile.LightPositionCm == null || profile.GlowSizeCm == null || profile.GlowColor == null || profile.GlowCurve?.Length != 41 || profile.LightCurve?.Length != 41 || profile.MaterialConstants?.Length != 8 * 4) throw new InvalidDataException("Unsupported original reboot pedestal profile");
        _material = ChestSourceMaterials.MakeRebootPedestal(profile.MaterialConstants);
        _profile = profile;
    }
    internal static RebootPedestal Create(Transform parent)
    {
        Prepare();
        GameObject root = new("Original Reboot Van pedestal flare and light");
        root.transform.SetParent(parent, false);
        // The profile stores centimetres, and multiplying by 0.01 gives metres.
        root.transform.localPosition = _profile.ComponentPosition.Direction * .01f;
        root.transform.localScale = _profile.ComponentScale.Scale;
        // If any step fails, the partly built root is destroyed before the exception is rethrown,
        // so no orphan object stays under the parent.
        try
        {
            RebootPedestal pedestal = root.AddComponent<RebootPedestal>();
            pedestal._mesh = new Mesh { name = "Reboot pedestal / bounded two-flare buffer" };
            pedestal._mesh.MarkDynamic();
            pedestal._mesh.vertices = pedestal._positions;
            pedestal._mesh.uv = new[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up, Vector2.zero, Vector2.right, Vector2.one, Vector2.up };
            // Indices 0-1-2 and 0-2-3 make the first quad from vertices 0 to 3, and the second
            // quad uses 4 to 7 the same way.
            pedestal._mesh.triangles = new[] { 0, 1, 2, 0, 2, 3, 4, 5, 6, 4, 6, 7 };
            // The bounds are set by hand because all eight positions sit at the origin. This gives
            // a fixed box 3.6 units on each side around the pivot.
            pedestal._mesh.bounds = new(Vector3.zero, Vector3.one * 3.6f);
            root.AddComponent<MeshFilter>().sharedMesh = pedestal._mesh;
            pedestal._surface = root.AddComponent<MeshRenderer>();
            pedestal._surface.sharedMaterial = _material;
            pedestal._surface.shadowCastingMode = ShadowCastingMode.Off;
            pedestal._surface.receiveShadows = false;
            GameObject lightObject = new("Original pedestal point light / Unity falloff");
            lightObject.transform.SetParent(root.transform, false);
            lightObject.transform.localPosition = _profile.LightPositionCm.Direction * .01f;
            pedestal._light = lightObject.AddComponent<Light>();
            pedestal._light.type = LightType.Point;
            // For example, a radius of 500 cm with a scale of 1.2 gives a range of 6 units.
            pedestal._light.range = _profile.LightRadiusCm * _profile.LightRadiusScale * .01f;
            pedestal._light.intensity = 1;
            pedestal._light.shadows = LightShadows.None;
            pedestal._started = Time.time;
            // Calling SetAge(0) here fills the colours and uv2 before the first render, instead of
            // waiting for LateUpdate.
            pedestal.SetAge(0);
            return pedestal;
        }
        catch
        {
            Destroy(root);
            throw;
        }
    }
    private static Color Sample(Rgba[] values, float normalized)
    {
        // With 41 keys, a normalized value of 0.51 gives at = 20.4, which blends key 20 toward key
        // 21 by 0.4. The clamp and Math.Min keep both indices within 0 to 40.
        float at = Mathf.Clamp01(normalized) * (values.Length - 1);
        int a = (int)at;
        return Color.LerpUnclamped(values[a].Value, values[Math.Min(a + 1, values.Length - 1)].Value, at - a);
    }
    internal void SetAge(float elapsed)
    {
        // A non-finite or negative age hides both the flare and the light and reports no live
        // glows.
        if (!ChestReplacement.Finite(elapsed) || elapsed < 0) { _surface.enabled = false; _light.enabled = false; LiveGlowCount = 0; return; }
        // For example, with an interval of 0.9 and elapsed 2.0, current is 2. Slot 0 then holds
        // emission 1 at age 1.1, and slot 1 holds emission 2 at age 0.2.
        int current = Mathf.FloorToInt(elapsed / _profile.GlowInterval);
        LiveGlowCount = 0;
        bool anyVisible = false;
        for (int slot = 0; slot < 2; slot++)
        {
            int emission = current - 1 + slot;
            float age = elapsed - emission * _profile.GlowInterval;
            // Emission -1, which appears in slot 0 during the first interval, is never live.
            bool live = emission >= 0 && age >= 0 && age < _profile.AdapterLifetimeSeconds;
            Color color = _profile.GlowColor.Value * Sample(_profile.GlowCurve, age / _profile.AdapterLifetimeSeconds);
            // A dead slot is still written, with zero alpha, so a stale colour from an earlier
            // frame cannot stay visible.
            if (!live) color.a = 0; else LiveGlowCount++;
            anyVisible |= color.a > 0;
            for (int vertex = 0; vertex < 4; vertex++)
            {
                _colors[slot * 4 + vertex] = color;
                _sizes[slot * 4 + vertex] = new Vector2(_profile.GlowSizeCm.X, _profile.GlowSizeCm.Y) * .01f;
            }
        }
        _mesh.colors = _colors;
        _mesh.uv2 = _sizes;
        // The renderer is turned off whenever both slots are fully transparent.
        _surface.enabled = anyVisible;
        // The light phase is the remainder of elapsed by the light interval, divided by the glow
        // lifetime and clamped inside Sample.
        Color light = Sample(_profile.LightCurve, elapsed % _profile.AdapterLightIntervalSeconds / _profile.AdapterLifetimeSeconds);
        _light.color = new Color(light.r, light.g, light.b, 1);
        _light.enabled = true;
    }
    private void LateUpdate() => SetAge(Time.time - _started);
    /// <summary>
    /// Turning the component off hides both parts; once it is enabled again, the next LateUpdate
    /// brings back whatever is visible.
    /// </summary>
    private void OnDisable() { if (_surface != null) _surface.enabled = false; if (_light != null) _light.enabled = false; LiveGlowCount = 0; }
    /// <summary>
    /// Each pedestal creates and owns its mesh, so it destroys the mesh here. The shared static
    /// material is left alone.
    /// </summary>
    private void OnDestroy() { if (_mesh != null) Destroy(_mesh); }
}
