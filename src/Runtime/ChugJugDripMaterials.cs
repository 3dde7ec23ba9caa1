/*
 * Bakes three 64×64 source textures (mask, normal and reflection) into one half-float RGBA atlas
 * of eight tiles, one tile per random bin. Builds two transparent URP particle materials that
 * share the atlas and differ only in tint. Prepare checks each PNG against a SHA-256 digest, bakes
 * and uploads the atlas, hands atlas and materials to the supplied lifetime object, and caches the
 * materials in Blue and Green. A failure latches the class as unavailable, so later calls return
 * false without retrying. Uv maps a drop's random value and quad corner to coordinates inside the
 * matching tile.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.Rendering;

namespace PeakFortnite.Runtime;

internal static class ChugJugDripMaterials
{
    /// <summary>
    /// Each 64-pixel source becomes a 66-pixel tile with a one-pixel border copied from its edge,
    /// and eight tiles sit side by side, so the atlas is 528 by 66 pixels.
    /// </summary>
    private const int SourceSize = 64, RandomBins = 8, TileSize = SourceSize + 2, AtlasWidth = TileSize * RandomBins;
    /// <summary>
    /// Configure passes the reciprocal of this, 20, as the soft-particle fade parameter.
    /// </summary>
    private const float SoftDepth = .05f;
    /// <summary>
    /// BakePixel divides baked alpha by this value and the drip renderer multiplies opacity by it
    /// at draw time, so the two uses must stay in step.
    /// </summary>
    internal const float OpacityScale = 3.2f;
    internal static Material Blue { get; private set; }
    internal static Material Green { get; private set; }
    /// <summary>
    /// Static and never reset, so one failure disables the materials for the rest of the process.
    /// </summary>
    private static bool _unavailable;
    /// <summary>
    /// Returns true once both materials exist. On success, assets.Owned receives the atlas and both
    /// materials.
    /// </summary>
    internal static bool Prepare(ImportedModelLifetime assets)
    {
        // Unity's object truthiness treats destroyed materials as missing, so a pair destroyed
        // through its owner is rebuilt on the next call.
        if (Blue && Green) return true;
        if (!assets || _unavailable) return false;
        Texture2D atlas = null; Material blue = null, green = null;
        try
        {
            Shader particleShader = Shader.Find("Universal Render Pipeline/Particles/Unlit");
            // Throwing here sends the failure through the shared cleanup and sets the unavailable
            // flag.
            if (!particleShader || !particleShader.isSupported) throw new InvalidDataException("Chug Jug drip particle shader unavailable");
            string root = FortniteModelLoader.ModelRoot;
            // Each read throws on a digest mismatch, a decode failure or a size other than 64×64,
            // so Bake only ever sees full-size inputs.
            Color32[] mask = ReadOriginal(root, "chug-jug-drips-mask.png", "be1b78081963c5cdf69672309c3ae3f5d2d2108b56e899e75fa6a5a76b8c7641"),
                normal = ReadOriginal(root, "chug-jug-drips-normal.png", "3917454f8f8cc8271ea22853687823f0fc133405c05b65ed24192f737a8f6a2f"),
                reflection = ReadOriginal(root, "chug-jug-drips-reflection.png", "1248edfc7f1b9c701003542b32538ca926f2da9323ad3cdca6ff0c9e18a2ab1a");
            ushort[] bakedPixels = Bake(mask, normal, reflection);
            atlas = new Texture2D(AtlasWidth, TileSize, TextureFormat.RGBAHalf, false, true){name = "Chug Jug fixed-day drip atlas", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear};
            // RGBAHalf stores four 16-bit values per pixel, which matches Bake's array of 528 × 66
            // × 4 = 139392 entries.
            atlas.SetPixelData(bakedPixels, 0, 0);
            // Passing true for the second argument releases the CPU-side copy after upload.
            atlas.Apply(false, true);
            blue = new Material(particleShader){name = "Chug Jug blue drips"};
            green = new Material(particleShader){name = "Chug Jug green drips"};
            // The tint becomes _BaseColor, which the shader multiplies with the baked atlas
            // colour.
            Configure(blue, atlas, new Vector4(0f, 1.795278f, 4f, 1f));
            Configure(green, atlas, new Vector4(0f, 4f, 1.266668f, 1f));
            assets.Owned.Add(atlas); assets.Owned.Add(blue); assets.Owned.Add(green);
            // The materials are published only after every step has succeeded, so callers never
            // see a half-built pair.
            Blue = blue; Green = green;
            return true;
        }
        catch (Exception ex)
        {
            // Destroys whatever was created before the exception.
            if (blue) UnityEngine.Object.Destroy(blue);
            if (green) UnityEngine.Object.Destroy(green);
            if (atlas) UnityEngine.Object.Destroy(atlas);
            _unavailable = true; Debug.LogWarning("Original Chug Jug drip materials unavailable: " + ex.Message);
            return false;
        }
    }
    /// <summary>
    /// For example, random 0.3 gives bin floor(2.4) = 2, and the bottom-left corner maps to u =
    /// (132 + 1.5) / 528 ≈ 0.253 and v = 1.5 / 66 ≈ 0.023. Values outside [0,1) clamp to bin 0 or
    /// bin 7.
    /// </summary>
    internal static Vector2 Uv(float random, bool right, bool top)
    {
        int bin = Mathf.Clamp(Mathf.FloorToInt(random * RandomBins), 0, RandomBins - 1);
        // Keep both axes inside each tile's one-pixel seam.
        return new Vector2(bin * TileSize + (right ? TileSize - 1.5f : 1.5f), (top ? TileSize - 1.5f : 1.5f)) / new Vector2(AtlasWidth, TileSize);
    }
    /// <summary>
    /// A missing file makes ReadAllBytes throw, and the digest is compared as lowercase hex without
    /// dashes.
    /// </summary>
    private static Color32[] ReadOriginal(string folder, string fileName, string expectedHash)
    {
        byte[] data = File.ReadAllBytes(Path.Combine(folder, fileName));
        using (SHA256 sha = SHA256.Create())
            if (BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant() != expectedHash)
                throw new InvalidDataException("Original Chug Jug drip texture changed: " + fileName);
        // The texture is created as linear, so the bytes are read without sRGB conversion; Bake
        // does its own conversion through a lookup table.
        Texture2D source = new Texture2D(SourceSize, SourceSize, TextureFormat.RGBA32, false, true);
        // The finally block destroys the temporary texture even when the size check throws.
        try { if (!ImageConversion.LoadImage(source, data) || source.width != SourceSize || source.height != SourceSize) throw new InvalidDataException("Invalid Chug Jug drip texture dimensions: " + fileName); return source.GetPixels32(); }
        finally { UnityEngine.Object.Destroy(source); }
    }
    // Bake HDR values. Reflection inputs are sRGB textures, so convert them to linear first.
    private static ushort[] Bake(Color32[] mask, Color32[] normal, Color32[] reflection)
    {
        // The 256-entry table converts 8-bit sRGB values, and it serves the reflection RGB and the
        // mask's blue channel.
        float[] linear = new float[256];
        for (int b = 0; b < 256; b++) linear[b] = Mathf.GammaToLinearSpace(b / 255f);
        Vector3[] reflected = new Vector3[reflection.Length];
        for (int i = 0; i < reflection.Length; i++)
        {
            Color32 c = reflection[i];
            reflected[i] = new Vector3(linear[c.r], linear[c.g], linear[c.b]);
        }
        ushort[] pixels = new ushort[AtlasWidth * TileSize * 4];
        for (int bin = 0; bin < RandomBins; bin++)
        {
            // Each tile bakes the reflection lookup offset by its bin centre, for example 0.0625
            // for bin 0 and 0.9375 for bin 7.
            float random = (bin + .5f) / RandomBins;
            for (int y = 0; y < TileSize; y++)
            {
                // Clamping y - 1 makes tile rows 0 and 65 repeat source rows 0 and 63, which forms
                // the border seam.
                int sy = Mathf.Clamp(y - 1, 0, SourceSize - 1);
                for (int x = 0; x < TileSize; x++)
                {
                    int sx = Mathf.Clamp(x - 1, 0, SourceSize - 1), source = sy * SourceSize + sx;
                    // The atlas is stored row by row, so bin 2 at x 0 and y 1 lands at ((1 × 528)
                    // + 132 + 0) × 4 = 2640.
                    int target = ((y * AtlasWidth) + bin * TileSize + x) * 4;
                    BakePixel(pixels, target, mask[source], normal[source], reflected, linear, random);
                }
            }
        }
        return pixels;
    }
    /// <summary>
    /// Writes the baked colour scaled by the reconstructed normal z, and the opacity from the
    /// mask's alpha and blue channels plus the sampled red, divided by OpacityScale.
    /// </summary>
    private static void BakePixel(ushort[] pixels, int target, Color32 mask, Color32 normal, Vector3[] reflection, float[] linear, float random)
    {
        // A red value of 255 gives nx = 1. Clamping 1 − nx² − ny² at zero keeps the square root
        // defined when the encoded XY lies outside the unit circle.
        float nx = normal.r / 127.5f - 1f, ny = normal.g / 127.5f - 1f, nz = Mathf.Sqrt(Mathf.Max(0f, 1f - nx * nx - ny * ny));
        // Averaging with (0,0,1) halves the tilt. A flat normal stays (0,0,1), reflects
        // Vector3.back to (0,0,1), and so samples at exactly (random, random).
        Vector3 tangentNormal = new Vector3(nx * .5f, ny * .5f, nz * .5f + .5f).normalized;
        Vector3 viewReflection = Vector3.Reflect(Vector3.back, tangentNormal);
        Vector3 sample = SampleReflection(reflection, random + viewReflection.x, random + viewReflection.y);
        Vector3 reflected = (sample + new Vector3(.1f, .1f, .1f)) * (2f * nz * 1.68f);
        float opacity = nz * (mask.a / 255f) * (linear[mask.b] + 2f * (sample.x + .1f));
        pixels[target] = Mathf.FloatToHalf(reflected.x);
        pixels[target + 1] = Mathf.FloatToHalf(reflected.y);
        pixels[target + 2] = Mathf.FloatToHalf(reflected.z);
        pixels[target + 3] = Mathf.FloatToHalf(opacity / OpacityScale);
    }
    /// <summary>
    /// Samples bilinearly with wraparound on both axes. V is flipped before indexing, and the −0.5
    /// aligns the sample with texel centres.
    /// </summary>
    private static Vector3 SampleReflection(Vector3[] pixels, float sourceU, float sourceV)
    {
        float x = Mathf.Repeat(sourceU, 1f) * SourceSize - .5f, y = Mathf.Repeat(1f - sourceV, 1f) * SourceSize - .5f;
        // For example, u = 0 gives x = −0.5 and x0 = −1, which wraps to column 63 and blends it
        // half-and-half with column 0.
        int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y), x1 = WrapIndex(x0), x2 = WrapIndex(x0 + 1), y1 = WrapIndex(y0) * SourceSize, y2 = WrapIndex(y0 + 1) * SourceSize;
        Vector3 top = Vector3.Lerp(pixels[y1 + x1], pixels[y1 + x2], x - x0), bottom = Vector3.Lerp(pixels[y2 + x1], pixels[y2 + x2], x - x0);
        return Vector3.Lerp(top, bottom, y - y0);
    }
    /// <summary>
    /// This wraps correctly for any index down to −64, and callers pass at least −1.
    /// </summary>
    private static int WrapIndex(int index) { return (index + SourceSize) % SourceSize; }
    /// <summary>
    /// Sets the URP particle properties for alpha-blended transparency, no depth write, both faces
    /// drawn and soft particles on.
    /// </summary>
    private static void Configure(Material material, Texture2D atlas, Vector4 tint)
    {
        material.SetTexture("_BaseMap", atlas);
        material.SetVector("_BaseColor", tint);
        material.SetFloat("_Surface", 1f); // Transparent.
        material.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
        material.SetFloat("_DstBlend", (float)BlendMode.OneMinusSrcAlpha);
        material.SetFloat("_SrcBlendAlpha", (float)BlendMode.One);
        material.SetFloat("_DstBlendAlpha", (float)BlendMode.OneMinusSrcAlpha);
        material.SetFloat("_ZWrite", 0f); material.SetFloat("_Cull", (float)CullMode.Off);
        material.SetFloat("_SoftParticlesEnabled", 1f);
        // Only the y component is set, to 1 / SoftDepth = 20.
        material.SetVector("_SoftParticleFadeParams", new Vector4(0f, 1f / SoftDepth, 0f, 0f));
        material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT"); material.EnableKeyword("_SOFTPARTICLES_ON");
        material.SetOverrideTag("RenderType", "Transparent"); material.renderQueue = (int)RenderQueue.Transparent;
    }
}
