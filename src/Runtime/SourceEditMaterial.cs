/*
 * Loads a shader and a 256×256 texture from an asset bundle beside the assembly, checks them
 * against a JSON metadata file and pinned hashes, and builds depth-ignoring edit-overlay materials
 * from them. The bundle, shader, texture and metadata are static and shared. Each instance takes
 * at most one lease in EnsureAssets and returns it in Dispose, and the bundle is unloaded when the
 * last lease is returned. TryCreateMaterial loads on demand, and any error marks that instance as
 * failed. EvaluateRgb models the shader's color on the CPU for FallbackColor and for checking GPU
 * output.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using UnityEngine;

namespace PeakFortnite.Runtime;

internal sealed class SourceEditMaterial : IDisposable
{
    internal const string ShaderName = "PeakFortnite/SourceEditBlocksRgb";
    internal const string BundleFile = "fortnite-edit-material.bundle";
    internal const string MetadataFile = "source-edit-material.json";
    /// <summary>
    /// Expected value of the metadata's TextureSourceSHA256, compared ignoring case.
    /// </summary>
    internal const string TextureSHA256 = "E72A372D09F9EB54CE010FA5E5368099CB856217976BFA5F8A2827D6D7293C8C";
    private const string PixelSHA256 = "E97039662850AE1FAAA74AB67AD6D73754E686DF92C8AABF33B913E3E19043B7";
    private const string ShaderAsset = "source_edit_blocks_rgb"; private const string TextureAsset = "blueprinttest1";
    private static readonly int Blue = Shader.PropertyToID("_BlueColor");
    private static readonly int Selection = Shader.PropertyToID("_SelectionColor");
    private static readonly int IsX = Shader.PropertyToID("_IsX"); private static readonly int Blink = Shader.PropertyToID("_IsBlinkingSign");
    private static readonly int Opacity = Shader.PropertyToID("_OverlayOpacity");
    /// <summary>
    /// Default blue written to both materials and property blocks; EvaluateRgb also blends from it.
    /// </summary>
    private static readonly Vector4 NativeBlue = new(0.012932429f, 0.08963752f, 0.29f, 1f);
    /// <summary>
    /// Shared by all instances. They are set together only after every load check passes, and
    /// cleared together when _leases drops to zero.
    /// </summary>
    private static AssetBundle _bundle; private static Shader _shader; private static Texture2D _texture;
    private static Metadata _metadata; private static int _leases;
    /// <summary>
    /// _leased means this instance holds one of the counted leases. _failed never resets, and
    /// _failure keeps the message for Describe and the validators.
    /// </summary>
    private bool _leased, _failed, _disposed; private string _failure;

    /// <summary>
    /// Shape of the metadata JSON. EnsureAssets rejects the bundle unless the version, names, three
    /// hashes and the builder editor's major version match.
    /// </summary>
    [Serializable] private sealed class Metadata
    {
        public int Version; public string ShaderName, ShaderAsset, TextureAsset, TextureSourceSHA256, BundleSHA256,
            BuilderUnityVersion, TargetUnityVersion, NativePixelContainerSHA256, Fidelity;
        public bool NativeUnity6CompatibilityVerified, NativeCellStateMappingVerified, NativeUVMappingVerified;
    }

    internal bool TryCreateMaterial(int queue, out Material material)
    {
        // Once an instance is disposed or has failed, it never retries loading.
        material = null; if (_disposed || _failed) return false;
        try
        {
            EnsureAssets();
            // Each call returns a new Material that the caller must destroy; the shared shader and
            // texture are only referenced.
            material = new Material(_shader)
            {
                name = "Original Blocks RGB/depth flag; migrated edit opacity", renderQueue = queue
            };
            material.SetTexture("_MainTex", _texture);
            material.SetVector(Blue, NativeBlue); material.SetVector(Selection, Vector4.zero);
            material.SetFloat(IsX, 0f); material.SetFloat(Blink, 0f); material.SetFloat(Opacity, .36f);
            // Depth test Always, no depth writes and no culling make the overlay draw over other
            // geometry, from both sides, regardless of depth.
            material.SetFloat("_SourceMipBias", 0f); material.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
            material.SetInt("_ZWrite", 0); material.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            return true;
        }
        catch (Exception error)
        {
            // If setup threw after the material was created, the material is destroyed here, and
            // the instance is marked failed for good.
            if (material != null) UnityEngine.Object.Destroy(material);
            material = null; _failed = true; _failure = error.Message;
            Debug.LogWarning("Source edit RGB material unavailable; using source-color fallback. " + error.Message);
            return false;
        }
    }

    internal void EnsureAssets()
    {
        // A second call on the same instance neither reloads nor adds a lease.
        if (_leased) return;
        // When another instance has already loaded the shared assets, this one skips straight to
        // taking a lease.
        if (_bundle == null)
        {
            var directory = Path.Combine(Path.GetDirectoryName(typeof(SourceEditMaterial).Assembly.Location), "assets");
            var bundlePath = Path.Combine(directory, BundleFile);
            var metadataPath = Path.Combine(directory, MetadataFile);
            if (!File.Exists(bundlePath) || !File.Exists(metadataPath))
                throw new FileNotFoundException("Missing " + BundleFile + " or " + MetadataFile);
            // Size ceilings (32 MiB for the bundle, 64 KiB for the metadata) are checked before
            // either file is read.
            if (new FileInfo(bundlePath).Length > 32L * 1024 * 1024 ||
                new FileInfo(metadataPath).Length > 64L * 1024)
                throw new InvalidDataException("Unexpected edit material asset size");
            var metadata = BuildSerializer.Deserialize<Metadata>(File.ReadAllText(metadataPath));
            // The bundle file itself is hashed and compared with BundleSHA256, so a bundle whose
            // bytes differ from the recorded hash is refused.
            if (metadata == null || metadata.Version != 1 || metadata.ShaderName != ShaderName
                || metadata.ShaderAsset != ShaderAsset || metadata.TextureAsset != TextureAsset
                || !Same(metadata.TextureSourceSHA256, TextureSHA256) || !Same(metadata.NativePixelContainerSHA256, PixelSHA256)
                || !Same(metadata.BundleSHA256, HashFile(bundlePath)))
                throw new InvalidDataException("Edit material/source metadata mismatch");
            // Only the text before the first dot of each editor version is compared, so builder
            // and runtime must share a major version but not an exact one.
            if (string.IsNullOrEmpty(metadata.BuilderUnityVersion) ||
                metadata.BuilderUnityVersion.Split('.')[0] != Application.unityVersion.Split('.')[0])
                throw new InvalidDataException("Edit material bundle editor generation " +
                    metadata.BuilderUnityVersion + " differs from runtime " + Application.unityVersion +
                    "; rebuild with the matching Unity6 Editor");
            // Declared outside the try so the catch can unload a partly checked bundle, along with
            // its loaded assets, before rethrowing.
            AssetBundle bundle = null;
            try
            {
                bundle = AssetBundle.LoadFromFile(bundlePath);
                if (bundle == null) throw new InvalidDataException("Unity rejected the edit material bundle built with " + metadata.BuilderUnityVersion);
                var shader = bundle.LoadAsset<Shader>(ShaderAsset);
                var texture = bundle.LoadAsset<Texture2D>(TextureAsset);
                if (shader == null || shader.name != ShaderName || !shader.isSupported)
                    throw new InvalidDataException("Source edit RGB shader is unavailable/unsupported in Unity " + Application.unityVersion);
                if (texture == null || texture.width != 256 || texture.height != 256)
                    throw new InvalidDataException("Original BlueprintTest1 import unavailable");
                // The statics are published only here, after every check, so a failed load leaves
                // them null.
                _bundle = bundle; _shader = shader; _texture = texture; _metadata = metadata;
            }
            catch { if (bundle != null) bundle.Unload(true); throw; }
        }
        // Reached only when the shared assets are present, so _leases counts the instances that
        // may use them.
        _leases++; _leased = true;
    }

    /// <summary>
    /// Sets up a property block for one cell. The block is cleared first so earlier overrides do
    /// not carry over; solid or stair cells then get _IsX 0 and all others get 1.
    /// </summary>
    internal static void SetCellProperties(MaterialPropertyBlock block, bool solid, bool stair, float opacity)
    {
        block.Clear(); block.SetVector(Blue, NativeBlue); block.SetVector(Selection, Vector4.zero);
        block.SetFloat(IsX, solid || stair ? 0f : 1f); block.SetFloat(Blink, 0f); block.SetFloat(Opacity, opacity);
    }
    /// <summary>
    /// CPU color matching EvaluateRgb at zero red and no selection. Solid or stair cells get twice
    /// NativeBlue's RGB, other cells a gray of twice its weighted luminance, and the given opacity
    /// becomes alpha.
    /// </summary>
    internal static Color FallbackColor(bool solid, bool stair, float opacity)
    {
        var rgb = EvaluateRgb(0f, Vector4.zero, solid || stair ? 0f : 1f, 0f);
        return new Color(rgb.r, rgb.g, rgb.b, opacity);
    }

    /// <summary>
    /// Red is squared and moves each blue channel toward 0.5: red 1 gives (0.5, 0.5, 0.5), and red
    /// 0.5 moves a quarter of the way. isX plus blink, clamped to 1, blends toward the weighted
    /// gray. The result is doubled, mixed toward selection.xyz by selection.w, and negative
    /// channels are clamped to zero.
    /// </summary>
    private static Color EvaluateRgb(float red, Vector4 selection, float isX, float blink)
    {
        float unit = red * red;
        var blueLinear = new Vector3(NativeBlue.x + (.5f - NativeBlue.x) * unit,
            NativeBlue.y + (.5f - NativeBlue.y) * unit, NativeBlue.z + (.5f - NativeBlue.z) * unit);
        float luminance = Vector3.Dot(blueLinear, new Vector3(.212639f, .71516865f, .07219232f));
        var source = 2f * (blueLinear + (new Vector3(luminance, luminance, luminance) - blueLinear) * Mathf.Clamp01(isX + blink));
        var selected = source + ((Vector3)selection - source) * selection.w;
        return new Color(Mathf.Max(0f, selected.x), Mathf.Max(0f, selected.y), Mathf.Max(0f, selected.z), 1f);
    }

    internal string Describe()
    {
        // Without a lease, the result reports the stored failure message, or not-loaded if nothing
        // failed.
        if (!_leased) return "sourceBlocksRGB=false fallback=" + (_failure ?? "not-loaded");
        return "sourceBlocksRGB=true shader=" + ShaderName + " texture=BlueprintTest1/256 builder=" +
            _metadata.BuilderUnityVersion + " runtime=" + Application.unityVersion +
            " nativeDepthTestDisabled=true nativeDepthAlphaVerified=false nativeStateMappingVerified=false nativeUVMappingVerified=false";
    }

    /// <summary>
    /// Creates one material and checks that the shader, texture, depth test, depth write, cull mode
    /// and default colors were bound as TryCreateMaterial sets them. The finally destroys the
    /// material before the using lease is disposed at method exit.
    /// </summary>
    internal static string ValidateAssets()
    {
        using var lease = new SourceEditMaterial();
        if (!lease.TryCreateMaterial((int)UnityEngine.Rendering.RenderQueue.Transparent + 20, out var material))
            throw new InvalidOperationException(lease._failure ?? "Source edit bundle unavailable");
        try
        {
            if (material.shader != _shader || material.GetTexture("_MainTex") != _texture ||
                material.GetInt("_ZTest") != (int)UnityEngine.Rendering.CompareFunction.Always ||
                material.GetInt("_ZWrite") != 0 || material.GetInt("_Cull") != (int)UnityEngine.Rendering.CullMode.Off)
                throw new InvalidDataException("Source edit render-state binding mismatch");
            if (material.GetVector(Blue) != NativeBlue || material.GetVector(Selection) != Vector4.zero)
                throw new InvalidDataException("Native edit color defaults mismatch");
            return "PASS source edit RGB assets: " + lease.Describe() + " textureSHA256=" + TextureSHA256 + " GPU RGB output not checked by this asset check";
        }
        finally { UnityEngine.Object.DestroyImmediate(material); }
    }

    /// <summary>
    /// Renders six parameter cases through the shader into a 2×2 float render target and compares
    /// the read-back pixel with EvaluateRgb, allowing 0.003 per channel.
    /// </summary>
    internal static string ValidateRenderedRgb()
    {
        using var lease = new SourceEditMaterial();
        if (!lease.TryCreateMaterial((int)UnityEngine.Rendering.RenderQueue.Transparent + 20, out var material))
            throw new InvalidOperationException(lease._failure ?? "Source edit bundle unavailable");
        Texture2D red = null, output = null;
        RenderTexture target = null;
        var previous = RenderTexture.active;
        try
        {
            // Linear float textures keep the test values free of sRGB conversion and 8-bit
            // rounding.
            red = new Texture2D(1, 1, TextureFormat.RGBAFloat, false, true);
            output = new Texture2D(2, 2, TextureFormat.RGBAFloat, false, true);
            target = RenderTexture.GetTemporary(2, 2, 0, RenderTextureFormat.ARGBFloat,
                RenderTextureReadWrite.Linear);
            material.SetTexture("_MainTex", red);
            material.SetFloat(Opacity, 1f);
            // Each case packs red in x, _IsX in y, _IsBlinkingSign in z and the selection weight
            // in w; the selection color itself stays fixed at (0.3, 0.7, 0.2).
            var cases = new[] { new Vector4(0f,0,0,0), new Vector4(.5f,0,0,0), new Vector4(1,0,0,0),
                new Vector4(.25f,1,0,0), new Vector4(.25f,0,1,0), new Vector4(.25f,1,1,.75f) };
            int checks = 0;
            foreach (var value in cases)
            {
                var selection = new Vector4(.3f, .7f, .2f, value.w);
                // Apply uploads the changed pixel before the blit samples it.
                red.SetPixel(0, 0, new Color(value.x, 0f, 0f, 1f)); red.Apply(false);
                material.SetVector(Selection, selection); material.SetFloat(IsX, value.y); material.SetFloat(Blink, value.z);
                // Clears to transparent black so a pass that writes nothing cannot leave the
                // previous case's pixel in place.
                RenderTexture.active = target; GL.Clear(false, true, Color.clear);
                Graphics.Blit(red, target, material, 0);
                // ReadPixels reads from the active render texture, so the target is made active
                // again after the blit.
                RenderTexture.active = target; output.ReadPixels(new Rect(0, 0, 2, 2), 0, 0, false); output.Apply(false);
                var actual = output.GetPixel(1, 1);
                var expected = EvaluateRgb(value.x, selection, value.y, value.z);
                if (Mathf.Abs(actual.r - expected.r) > 3e-3f || Mathf.Abs(actual.g - expected.g) > 3e-3f ||
                    Mathf.Abs(actual.b - expected.b) > 3e-3f)
                    throw new InvalidOperationException("Source RGB GPU mismatch: " + actual + " expected " + expected);
                checks++;
            }
            return "PASS source edit RGB GPU: " + checks + " linear red/pattern/desaturation/selection cases; source texture unchanged; alpha/depth/state/UV parity remains unverified";
        }
        finally
        {
            // Restores the caller's active render texture and frees every temporary object even
            // when a case throws.
            RenderTexture.active = previous;
            if (target != null) RenderTexture.ReleaseTemporary(target);
            if (red != null) UnityEngine.Object.DestroyImmediate(red);
            if (output != null) UnityEngine.Object.DestroyImmediate(output);
            UnityEngine.Object.DestroyImmediate(material);
        }
    }

    public void Dispose()
    {
        // Repeated Dispose calls, or disposing an instance that never leased, leave the shared
        // count unchanged.
        if (_disposed) return; _disposed = true; if (!_leased) return; _leased = false;
        // The last returned lease clears the statics before unloading, and Unload(true) also
        // destroys the assets loaded from the bundle.
        if (--_leases == 0)
        {
            var bundle = _bundle; _bundle = null; _shader = null; _texture = null; _metadata = null;
            if (bundle != null) bundle.Unload(true);
        }
    }
    private static string HashFile(string path)
    {
        using var hash = SHA256.Create();
        using var stream = File.OpenRead(path);
        // Produces uppercase hex without separators; Same ignores case, so lowercase hashes in the
        // metadata also match.
        return BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "");
    }
    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
