/*
 * Holds two helpers for a screen effect. RebootRefractionCamera uses reflection to switch a URP
 * camera's opaque-colour and depth texture options on, and it restores the saved values once that
 * camera finishes rendering. RebootScreen loads a JSON profile once and checks that
 * SourceScreenUniforms, evaluated over the profile defaults, reproduces the stored constants. Each
 * frame it reads the owner's RespawnChest and the local player's held interaction to pick a phase.
 * On a phase or timing change it re-evaluates fifteen uniform vectors into a property block;
 * otherwise only the clock value changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

namespace PeakFortnite.Runtime;

internal static class RebootRefractionCamera
{
    /// <summary>
    /// Every reflected member is null when the URP assembly is not loaded, and RequireSceneTextures
    /// then returns false.
    /// </summary>
    private static readonly Type CameraDataType = Type.GetType("UnityEngine.Rendering.Universal.UniversalAdditionalCameraData, Unity.RenderPipelines.Universal.Runtime");
    private static readonly PropertyInfo ColorOption = CameraDataType?.GetProperty("requiresColorOption");
    private static readonly PropertyInfo DepthOption = CameraDataType?.GetProperty("requiresDepthOption");
    private static readonly object On = ColorOption == null ? null : Enum.Parse(ColorOption.PropertyType, "On");
    /// <summary>
    /// Holds the original option values per camera until Restore puts them back after that camera's
    /// next render.
    /// </summary>
    private static readonly Dictionary<Camera, (Component Data, object Color, object Depth)> SavedOptions = new();
    internal static bool RequireSceneTextures(Camera camera, bool opaqueColor = true)
    {
        // The camera was already switched this frame. The colour option is forced on again in case
        // a later caller needs it, and no second entry is stored.
        if (SavedOptions.TryGetValue(camera, out var saved))
        {
            if (opaqueColor && saved.Data != null) ColorOption.SetValue(saved.Data, On);
            return saved.Data != null;
        }
        if (ColorOption?.CanWrite != true || DepthOption?.CanWrite != true) return false;
        Component data = camera.GetComponent(CameraDataType);
        if (data == null) return false;
        object originalColor = ColorOption.GetValue(data), originalDepth = DepthOption.GetValue(data);
        // Both options are already on, so nothing is changed and nothing is saved for restoring.
        if (Equals(originalDepth, On) && (!opaqueColor || Equals(originalColor, On))) return true;
        if (opaqueColor) ColorOption.SetValue(data, On);
        DepthOption.SetValue(data, On);
        // The handler is subscribed only when the first entry is added and removed when the last
        // entry is restored, so Restore is attached once at most.
        if (SavedOptions.Count == 0) RenderPipelineManager.endCameraRendering += Restore;
        SavedOptions.Add(camera, (data, originalColor, originalDepth));
        return true;
    }
    private static void Restore(ScriptableRenderContext context, Camera camera)
    {
        // Cameras this class never changed render too, and they are ignored here.
        if (!SavedOptions.Remove(camera, out var saved))
        {
            return;
        }
        if (saved.Data != null)
        {
            ColorOption.SetValue(saved.Data, saved.Color);
            DepthOption.SetValue(saved.Data, saved.Depth);
        }
        if (SavedOptions.Count == 0) RenderPipelineManager.endCameraRendering -= Restore;
    }
}

/// <summary>
/// An execution order of 650 runs this LateUpdate after scripts with the default order of 0.
/// </summary>
[DefaultExecutionOrder(650)]
internal sealed class RebootScreen : MonoBehaviour
{
    [Serializable] private sealed class Parameter { public string Name; public float[] Values; }
    [Serializable] private sealed class Profile { public int Version; public string ShaderMap; public Parameter[] Parameters; public float[] DefaultConstants; public float CompletionSeconds; }
    internal enum ScreenPhase { Idle, Casting, Completing, Spent }

    private static Profile _profile;
    private static Material _material;
    private static Vector4[] _defaults;
    /// <summary>
    /// Fifteen shader properties, _R0 to _R14, each take one Vector4 from the sixty-float uniform
    /// buffer.
    /// </summary>
    private static readonly int[] UniformIds = Enumerable.Range(0, 15).Select(i => Shader.PropertyToID("_R" + i)).ToArray();
    private readonly float[] _uniforms = new float[60];
    private readonly MaterialPropertyBlock _block = new();
    private RebootVanPresentation _owner;
    private RespawnChest _native;
    private Renderer _surface;
    private int[] _slots;
    private Vector4[] _parameters;
    /// <summary>
    /// Negative infinity means no spent transition has been seen yet. A screen created already
    /// spent therefore gets clock minus this value, which is positive infinity, and goes straight
    /// to Spent instead of Completing.
    /// </summary>
    private float _completedAt = float.NegativeInfinity;
    private bool _wasSpent, _casting, _applied;
    private float _castStarted, _castDuration, _appliedStart, _appliedDuration;
    internal ScreenPhase Phase { get; private set; }
    internal Renderer Surface => _surface;
    internal int SlotCount => _slots.Length;
    internal float SourceTime { get; private set; }
    internal static void Prepare()
    {
        if (_material != null) return;
        Profile p = BuildSerializer.Deserialize<Profile>(File.ReadAllText(Path.Combine(FortniteModelLoader.ModelRoot, "..", "audio", "reboot-screen.json")));
        // The parameter list must match SourceScreenUniforms.Names in count and in order, because
        // uniforms are evaluated by array position.
        if (p == null || p.Version != 1 || p.ShaderMap != "A782F3140F5AF61C000000000000000000000000" || p.DefaultConstants?.Length != 60 || p.Parameters?.Length != SourceScreenUniforms.Names.Length || p.CompletionSeconds != 2 || !p.Parameters.Select(v => v.Name).SequenceEqual(SourceScreenUniforms.Names)) throw new InvalidDataException("Original screen profile/generated uniforms do not match");
        Vector4[] defaults = new Vector4[p.Parameters.Length];
        for (int i = 0; i < defaults.Length; i++)
        {
            float[] values = p.Parameters[i].Values;
            // A parameter may give one to four components. Components it leaves out stay zero in
            // the Vector4.
            if (values == null || values.Length is < 1 or > 4 || values.Any(v => !ChestReplacement.Finite(v))) throw new InvalidDataException("Invalid original screen numeric parameter");
            for (int j = 0; j < values.Length; j++) defaults[i][j] = values[j];
        }
        float[] uniforms = new float[60];
        SourceScreenUniforms.Evaluate(defaults, uniforms);
        // The tolerance is relative for large values and absolute for small ones. For example, a
        // uniform of 250 allows a difference of 0.025, and a uniform of 0.3 allows 0.0001.
        for (int i = 0; i < uniforms.Length; i++) if (!ChestReplacement.Finite(uniforms[i]) || Mathf.Abs(uniforms[i] - p.DefaultConstants[i]) > Mathf.Max(1, Mathf.Abs(uniforms[i])) * .0001f) throw new InvalidDataException("Compiled screen uniform expression differs from recovered data");
        _material = ChestSourceMaterials.MakeRebootScreen(uniforms);
        _defaults = defaults;
        _profile = p;
    }
    internal static Material SharedMaterial { get { Prepare(); return _material; } }
    internal static RebootScreen Create(RebootVanPresentation owner, Renderer surface)
    {
        Prepare();
        RebootScreen screen = surface.gameObject.AddComponent<RebootScreen>();
        screen._owner = owner; screen._native = owner == null ? null : owner.GetComponent<RespawnChest>(); screen._surface = surface;
        // Only slots whose shader matches the screen shader get the property block, so other
        // materials on the same renderer are not touched.
        screen._slots = surface.sharedMaterials.Select((m, i) => new { m, i }).Where(v => v.m != null && v.m.shader.name == "PeakFortnite/RebootScreenURP").Select(v => v.i).ToArray();
        // The component is removed before throwing, so a failed Create leaves no half-set
        // component on the surface.
        if (screen._slots.Length == 0) { Destroy(screen); throw new InvalidDataException("Original reboot screen material slot missing"); }
        // Each screen gets its own copy so per-instance overrides never change the shared
        // defaults.
        screen._parameters = (Vector4[])_defaults.Clone();
        screen._wasSpent = screen._native != null && screen._native.IsSpent;
        // The initial phase follows the chest's current state, and the duration of 4 matches the
        // fallback used in LateUpdate.
        screen.Apply(screen._wasSpent ? ScreenPhase.Spent : ScreenPhase.Idle, Time.time, 0, 4);
        return screen;
    }
    private void ParameterValue(string name, float value)
    {
        int p = Array.IndexOf(SourceScreenUniforms.Names, name);
        if (p < 0) throw new InvalidDataException("Original screen parameter missing: " + name);
        // Only the x component is overwritten, and the remaining components keep their default
        // values.
        Vector4 v = _parameters[p]; v.x = value; _parameters[p] = v;
    }
    internal void Apply(ScreenPhase phase, float clock, float started, float duration)
    {
        if (!ChestReplacement.Finite(clock) || !ChestReplacement.Finite(started) || !ChestReplacement.Finite(duration) || duration <= 0) throw new ArgumentException("Screen clock and cast duration must be finite/positive");
        // Evaluating the expressions only runs when the phase, start time or duration changes. A
        // frame where only the clock moves skips straight to updating _SourceTime.
        if (!_applied || phase != Phase || started != _appliedStart || duration != _appliedDuration)
        {
            // Parameters are reset to the defaults first, so overrides from an earlier phase
            // cannot carry over.
            Array.Copy(_defaults, _parameters, _defaults.Length);
            ParameterValue("Cooldown", 0);
            ParameterValue("Spawning", phase == ScreenPhase.Completing ? 1 : 0);
            ParameterValue("InteractTime", phase is ScreenPhase.Casting or ScreenPhase.Completing ? started : 0);
            ParameterValue("InteractDuration", duration);
            ParameterValue("Multiplier", phase == ScreenPhase.Casting ? 1 : 0);
            ParameterValue("BaseTime", 0);
            ParameterValue("NewMultiWeight", 0);
            ParameterValue("ScreenBrightness", phase == ScreenPhase.Spent ? 0 : 1);
            SourceScreenUniforms.Evaluate(_parameters, _uniforms);
            for (int i = 0; i < 15; i++)
            {
                int o = i * 4;
                if (!ChestReplacement.Finite(_uniforms[o]) || !ChestReplacement.Finite(_uniforms[o + 1]) || !ChestReplacement.Finite(_uniforms[o + 2]) || !ChestReplacement.Finite(_uniforms[o + 3])) throw new InvalidDataException("Non-finite original screen expression");
                _block.SetVector(UniformIds[i], new Vector4(_uniforms[o], _uniforms[o + 1], _uniforms[o + 2], _uniforms[o + 3]));
            }
            Phase = phase; _appliedStart = started; _appliedDuration = duration; _applied = true;
        }
        SourceTime = clock;
        _block.SetFloat("_SourceTime", clock);
        // The same block goes to every matching slot, so all of them show the same state.
        foreach (int slot in _slots) _surface.SetPropertyBlock(_block, slot);
    }
    private void LateUpdate()
    {
        if (_owner == null || _native == null) return;
        bool spent = _native.IsSpent;
        Interaction interaction = Interaction.instance;
        Character local = Character.localCharacter;
        // Casting counts only when the local player holds this exact chest's interaction and is
        // neither dead nor passed out.
        bool cast = !spent && interaction != null && ReferenceEquals(interaction.currentHeldInteractible, _native) && local != null && !local.data.dead && !local.data.passedOut;
        // When timeToOpen is non-finite or not positive, the cast duration falls back to 4
        // seconds.
        Observe(Time.time, spent, cast, interaction != null ? interaction.currentInteractableHeldTime : 0, ChestReplacement.Finite(_native.timeToOpen) && _native.timeToOpen > 0 ? _native.timeToOpen : 4);
    }
    internal void Observe(float clock, bool spent, bool cast, float held, float duration)
    {
        // The rising edge of spent marks the moment completion starts, which times the Completing
        // phase.
        if (spent && !_wasSpent) _completedAt = clock;
        _wasSpent = spent; cast &= !spent;
        // On a new cast the start time is back-dated by the time already held. For example, clock
        // 10, held 1.5 and duration 4 give a start of 8.5.
        if (cast && !_casting) { _castDuration = duration; _castStarted = clock - Mathf.Clamp(held, 0, _castDuration); _owner?.IdleLogo?.SetInteraction(_castStarted, _castDuration); }
        // When a cast ends without the chest being spent, the start is cleared. When it ends
        // because the chest became spent, the start is kept so Completing still has the
        // interaction time.
        if (!cast && _casting) { _owner?.IdleLogo?.SetInteraction(0, _castDuration); if (!spent) _castStarted = 0; }
        _casting = cast;
        // A spent screen stays in Completing for CompletionSeconds (the profile check requires 2)
        // after _completedAt, and then settles into Spent.
        ScreenPhase phase = spent ? clock - _completedAt < _profile.CompletionSeconds ? ScreenPhase.Completing : ScreenPhase.Spent : cast ? ScreenPhase.Casting : ScreenPhase.Idle;
        // The duration captured at cast start wins over the live value, so a changing timeToOpen
        // cannot rescale a cast already running.
        float useDuration = _castDuration > 0 ? _castDuration : duration;
        Apply(phase, clock, _castStarted, useDuration);
        // The flash gets -1 for both completion and held time when those states do not apply.
        float completion = spent && !float.IsNegativeInfinity(_completedAt) ? clock - _completedAt : -1;
        float flash = cast ? Mathf.Clamp(held, 0, useDuration) : -1;
        _owner?.ClosingFlash?.SetElapsed(completion, useDuration, flash);
    }
}
