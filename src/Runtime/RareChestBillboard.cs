/*
 * Builds and animates camera-facing quads for the rare chest opening, in two kinds: a cross flare
 * and a radial glow, told apart by whether the profile's Hardness is positive. Create validates a
 * Profile, builds one shared material per kind and one shared quad mesh on first use, and parents
 * a renderer above the given transform. A failure marks that kind as failed, so later Create calls
 * return null until Release clears the flag. Each frame, SetElapsed turns elapsed time into a 0..1
 * age and writes size and colour through a per-instance MaterialPropertyBlock, sampled from the
 * profile's curves. Release drops the shared mesh and material references.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace PeakFortnite.Runtime;

internal sealed class RareChestBillboard
{
    internal sealed class Profile
    {
        public float Lifetime { get; set; }
        public float Height { get; set; }
        public float CameraOffset { get; set; }
        public float[] Size { get; set; }
        public float[] Rgb { get; set; }
        public float[] ScaleCurve { get; set; }
        public float[] OpacityCurve { get; set; }
        public float[] DarkRgb { get; set; }
        public bool TextureSrgb { get; set; }
        public float Prescale { get; set; }
        public float NearFade { get; set; }
        public float DepthFade { get; set; }
        public float Hardness { get; set; }

        /// <summary>
        /// True only for a non-null array of exactly the given length whose every element passes
        /// ChestReplacement.Finite.
        /// </summary>
        private static bool Finite(float[] values, int length) => values != null
            && values.Length == length && values.All(ChestReplacement.Finite);

        /// <summary>
        /// Shared ranges are checked first. A nonzero Hardness selects the glow layout: Hardness in
        /// (0,10), a 2-point scale curve, a 51-point opacity curve and no near fade. A negative
        /// Hardness therefore fails. Zero selects the flare layout, which needs DarkRgb, 91- and
        /// 83-point curves and NearFade in (0,5).
        /// </summary>
        internal bool Valid()
        {
            if (!(Lifetime > 0 && Lifetime < 0.6f && Height >= 0 && Height < 1
                && CameraOffset is >= 0 and <= 2 && Finite(Size, 2) && Size.All(x => x > 0 && x < 5)
                && Finite(Rgb, 3) && Prescale > 0 && Prescale < 10 && DepthFade > 0 && DepthFade < 1))
                return false;
            if (Hardness != 0)
                return Hardness > 0 && Hardness < 10 && Finite(ScaleCurve, 2) && Finite(OpacityCurve, 51) && NearFade == 0;
            return Finite(DarkRgb, 3) && Finite(ScaleCurve, 91) && Finite(OpacityCurve, 83) && NearFade > 0 && NearFade < 5;
        }
    }

    private static readonly int SizeId = Shader.PropertyToID("_ParticleSize");
    private static readonly int ColorId = Shader.PropertyToID("_ParticleColor");
    private static Mesh _quad;
    private static Material _crossMaterial;
    private static Material _glowMaterial;
    private static bool _crossFailed;
    private static bool _glowFailed;

    private readonly Profile _profile;
    private readonly MaterialPropertyBlock _properties = new();

    internal MeshRenderer Renderer { get; }

    private RareChestBillboard(MeshRenderer renderer, Profile profile)
    {
        Renderer = renderer;
        _profile = profile;
    }

    internal static RareChestBillboard Create(Transform parent, Profile profile, bool radialGlow = false)
    {
        // A kind that failed once is not retried, so no exception or warning repeats on every
        // chest.
        if (profile == null || (radialGlow ? _glowFailed : _crossFailed))
            return null;
        GameObject go = null;
        try
        {
            // Requiring radialGlow to equal Hardness > 0 stops a flare profile from being built as
            // a glow, and the reverse.
            if (!profile.Valid() || radialGlow != profile.Hardness > 0)
                throw new ArgumentException("Invalid source rare billboard profile");
            Vector4 shape = new Vector4(profile.Prescale, profile.NearFade, profile.DepthFade,
                profile.CameraOffset);
            // Each kind's material is built from the first profile that reaches this line and is
            // then reused. Later profiles change only the per-renderer property block, not DarkRgb
            // or the shape vector.
            Material material = radialGlow
                ? _glowMaterial ?? (_glowMaterial = ChestSourceMaterials.MakeRareRadialGlow(shape, profile.Hardness))
                : _crossMaterial ?? (_crossMaterial = ChestSourceMaterials.MakeRareCrossFlare(
                    new Vector4(profile.DarkRgb[0], profile.DarkRgb[1], profile.DarkRgb[2], 0), shape, profile.TextureSrgb));
            // The mesh is a unit square centred on the origin with 0..1 UVs. UploadMeshData(true)
            // releases its CPU copy, so it cannot be read or edited afterwards.
            if (_quad == null)
            {
                _quad = new Mesh { name = "Rare chest billboard quad" };
                _quad.vertices = new[] { new Vector3(-.5f, -.5f), new Vector3(.5f, -.5f),
                    new Vector3(.5f, .5f), new Vector3(-.5f, .5f) };
                _quad.uv = new[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up };
                _quad.triangles = new[] { 0, 1, 2, 0, 2, 3 };
                _quad.UploadMeshData(true);
            }
            go = new GameObject(radialGlow ? "Rare chest radial glow" : "Rare chest cross flare");
            go.transform.SetParent(parent, false);
            // The position is set in world space after parenting, so Height always lifts the quad
            // straight up in world space, whatever the parent's rotation.
            go.transform.position = parent.position + Vector3.up * profile.Height;
            go.AddComponent<MeshFilter>().sharedMesh = _quad;
            MeshRenderer renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // Half the diagonal of Size, times the largest scale factor. For example, Size (1,1)
            // with a scale peak of 2 gives 0.707 × 2 ≈ 1.41. The bounds cube extends that far plus
            // CameraOffset in every direction, so culling does not depend on the 1×1 mesh.
            float extent = new Vector2(profile.Size[0], profile.Size[1]).magnitude * .5f
                * profile.ScaleCurve.Max();
            renderer.localBounds = new Bounds(Vector3.zero, Vector3.one * 2 * (profile.CameraOffset + extent));
            return new RareChestBillboard(renderer, profile);
        }
        catch (Exception error)
        {
            // Marks only the kind that failed and destroys the half-built object, so a broken glow
            // still leaves the flare usable.
            if (radialGlow)
                _glowFailed = true;
            else
                _crossFailed = true;
            if (go != null)
                UnityEngine.Object.Destroy(go);
            Debug.LogWarning("Rare chest billboard unavailable: " + error.Message);
            return null;
        }
    }

    internal void SetElapsed(float elapsed)
    {
        // For example, with Lifetime 0.4 and elapsed 0.1 the age is 0.25. At elapsed ≥ 0.4 the
        // renderer is hidden and no properties are written.
        float age = Mathf.Clamp01(elapsed / _profile.Lifetime);
        Renderer.enabled = age < 1;
        if (!Renderer.enabled)
            return;
        float size = Sample(_profile.ScaleCurve, age);
        _properties.SetVector(SizeId, new Vector4(_profile.Size[0] * size, _profile.Size[1] * size, 0, 0));
        _properties.SetVector(ColorId, new Vector4(_profile.Rgb[0], _profile.Rgb[1], _profile.Rgb[2],
            Sample(_profile.OpacityCurve, age)));
        Renderer.SetPropertyBlock(_properties);
    }

    /// <summary>
    /// Linear interpolation over evenly spaced samples. With 51 samples and age 0.25, position =
    /// 12.5, which blends samples 12 and 13 equally. The Math.Min keeps the second index in range
    /// when age is 1.
    /// </summary>
    private static float Sample(float[] curve, float age)
    {
        float position = age * (curve.Length - 1);
        int index = (int)position;
        return Mathf.Lerp(curve[index], curve[Math.Min(index + 1, curve.Length - 1)], position - index);
    }

    /// <summary>
    /// Only the mesh is destroyed here; the materials are just dereferenced. Clearing both flags
    /// lets the next Create try again.
    /// </summary>
    internal static void Release()
    {
        if (_quad != null)
            UnityEngine.Object.Destroy(_quad);
        _quad = null;
        _glowMaterial = null;
        _crossMaterial = null;
        _crossFailed = _glowFailed = false;
    }
}
