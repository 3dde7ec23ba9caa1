/*
 * Gives a single-material wall renderer a one-second emissive flash by swapping in a private copy
 * of its material and restoring the original afterwards. TryPlay accepts only the listed materials
 * on the URP Lit shader. With a start delay, the copy is made on the first Sample at age 0 or
 * later. Update and SampleForCapture return false once the flash is over or the renderer's
 * material was changed elsewhere. Dispose puts the original back if the copy is still in place,
 * then destroys the copy.
 */
using System;
using UnityEngine;

namespace PeakFortnite.Runtime;

/// <summary>Plays the normal build-completion flash without sharing the source material.</summary>
internal sealed class WallCompletionFlash : IDisposable
{
    /// <summary>
    /// Scales the curve, so its peak of about 2.0 becomes about 0.70 times FullHealthColor.
    /// </summary>
    private const float EmissiveFlashIntensity = 0.35f;

    private static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");
    private static readonly Vector4 FullHealthColor = new(1.67f, 0.36f, 0.06f, 0f);

    /// <summary>
    /// Keyframe times in seconds for Values; Strength interpolates linearly between neighbours and
    /// gives zero outside (0, 1).
    /// </summary>
    private static readonly float[] Times =
    [
        0f, 0.17288639f, 0.23777404f, 0.3218306f, 0.45550773f, 0.5544094f, 1f
    ];
    private static readonly float[] Values = [0f, 0.08795177f, 0.31456214f, 1.9993232f, 0.21356605f, 0.08028346f, 0f];

    private readonly MeshRenderer _renderer;
    private readonly Material _original;
    /// <summary>
    /// Includes the delay, so ages stay negative until the flash is due.
    /// </summary>
    private readonly float _started;
    private Material _material;
    private bool _captureClock, _disposed;

    private WallCompletionFlash(MeshRenderer renderer, Material original, float startDelay)
    {
        _renderer = renderer;
        _original = original;
        _started = Time.time + startDelay;
        if (startDelay == 0f) ActivateMaterial();
    }

    private void ActivateMaterial()
    {
        _material = new Material(_original)
        {
            name = _original.name + " completion flash"
        };
        _material.EnableKeyword("_EMISSION");
        // Emission starts at zero, so the swap alone changes nothing until Sample sets a strength.
        _material.SetVector(EmissionColor, Vector4.zero);
        _renderer.sharedMaterial = _material;
    }

    internal float Age => Time.time - _started;

    internal static WallCompletionFlash TryPlay(MeshRenderer renderer, float startDelay)
    {
        if (renderer == null || renderer.sharedMaterials.Length != 1) return null;
        Material source = renderer.sharedMaterial;
        if (source == null || source.name is not
            ("Wood_lvl1_Static" or "Brick_lvl1_Static_INST" or "Metal_lvl1_Static_INST") ||
            source.shader.name != "Universal Render Pipeline/Lit" || !source.HasProperty(EmissionColor)) return null;
        return new(renderer, source, startDelay);
    }

    private static float Strength(float age)
    {
        // At age 0.3 the segment runs from 0.238 to 0.322, about 74% along, giving 0.315 + 0.74 *
        // 1.685, about 1.56.
        if (!(age > 0f && age < Times[^1])) return 0f;
        for (int i = 1; i < Times.Length; i++) if (age <= Times[i])
                return Mathf.Lerp(Values[i - 1], Values[i], Mathf.InverseLerp(Times[i - 1], Times[i], age));
        return 0f;
    }

    /// <summary>
    /// In capture mode Update keeps the flash alive without touching it and leaves the age to
    /// SampleForCapture.
    /// </summary>
    internal bool Update(float now) => _captureClock || Sample(now - _started);

    internal bool SampleForCapture(float age)
    {
        _captureClock = true;
        return Sample(age);
    }

    private bool Sample(float age)
    {
        // False tells the caller the flash is finished or can no longer run.
        if (_disposed || age >= Times[^1] || _renderer == null) return false;
        if (_material == null)
        {
            // The material was replaced elsewhere during the delay, so the flash is dropped.
            if (_renderer.sharedMaterial != _original) return false;
            // Hold the original material until the flash starts.
            if (age < 0f) return true;
            ActivateMaterial();
        }
        if (_renderer.sharedMaterial != _material) return false;
        _material.SetVector(EmissionColor, FullHealthColor * (Strength(age) * EmissiveFlashIntensity));
        return true;
    }

    internal T CaptureBaseline<T>(Func<T> capture)
    {
        // Lets the callback see the original material, then puts the copy back only if nothing
        // else changed it meanwhile and the flash is not disposed.
        if (_material == null || _renderer == null || _renderer.sharedMaterial != _material) return capture();
        _renderer.sharedMaterial = _original;
        try { return capture(); }
        finally { if (_renderer != null && !_disposed && _renderer.sharedMaterial == _original) _renderer.sharedMaterial = _material; }
    }

    public void Dispose()
    {
        // Repeat calls return at once.
        if (_disposed) return;
        _disposed = true;
        if (_material != null)
        {
            if (_renderer != null && _renderer.sharedMaterial == _material) _renderer.sharedMaterial = _original;
            UnityEngine.Object.Destroy(_material);
        }
    }
}
