/*
 * Builds Unity materials, textures and one quad mesh for chest, pickup and effect visuals. Shaders
 * come from an asset bundle next to the plugin assembly, and PNG files come from under the model
 * loader's root. EnsureAvailable loads the bundle and its shaders. Most factories call it first,
 * check their own shader, create a material, record it in Shared and bind textures that
 * SurfaceTexture decodes from disk. TrySurface turns source material records into
 * specular-workflow materials, converting pixels on the CPU and caching them by name. The two
 * Validate methods render one-pixel probes and compare the shader output with fixed expected
 * values. Release destroys everything in Shared and clears the cached state so a later
 * EnsureAvailable loads again.
 */
using BepInEx;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;
using Zorro.Core;
using Zorro.Core.CLI;
namespace PeakFortnite.Runtime {
/// <summary>
/// Static holder for every shader, material and texture it creates; most objects live until Release
/// rather than being freed one by one.
/// </summary>
internal static class ChestSourceMaterials {
    /// <summary>
    /// Cache of converted surface materials keyed by the source material name with ordinal
    /// comparison, so each name is built at most once between Release calls.
    /// </summary>
    private static readonly Dictionary<string, Material> Surfaces = new Dictionary<string, Material>(StringComparer.Ordinal);
    /// <summary>
    /// Maps each material built by the main TrySurface path to the raw mask texture it was made
    /// from; IsSourceSurface uses membership here to recognise those materials.
    /// </summary>
    private static readonly Dictionary<Material, Texture2D> SourceMasks = new Dictionary<Material, Texture2D>();
    /// <summary>
    /// Every object registered here is destroyed by Release; factories add their material before
    /// binding textures, so a later throw from SurfaceTexture still leaves the material tracked.
    /// </summary>
    private static readonly List<UnityEngine.Object> Shared = new List<UnityEngine.Object>();
    private static AssetBundle _bundle;
    /// <summary>
    /// Shaders loaded from the bundle; only _glow, _surface and _probe are required, and the rest
    /// may stay null and are checked by the factory that uses them.
    /// </summary>
    private static Shader _glow, _surface, _probe, _styx, _confetti, _supplyFlash, _supplySmoke, _supplySpikes, _supplyMeshSmoke, _rareRays, _rareCrossFlare, _rareSparks;
    /// <summary>
    /// Lazily created singletons returned by RareSparkMaterial and RebootFlare.
    /// </summary>
    private static Material _rareSparkMaterial, _rebootFlareMaterial;
    private static Mesh _rebootFlareQuad;
    /// <summary>
    /// _confettiNormal is cached by MakeConfetti; the three weak-spot textures are filled by
    /// MakeWeakSpot and read through WeakSpotImpactMask and WeakSpotChunks.
    /// </summary>
    private static Texture2D _confettiNormal, _weakSpotCore, _weakSpotFlash, _weakSpotChunks;

    /// <summary>
    /// Loads the bundle and all shaders unless the three required shaders are already loaded, so
    /// repeated calls are cheap and a call after Release reloads everything.
    /// </summary>
    internal static void EnsureAvailable() {
        // The early return checks only the required shaders, so an optional shader that failed to
        // load is not retried here; its factory throws instead.
        if (_glow != null && _surface != null && _probe != null) return;
        // The bundle path is resolved from the plugin assembly's own folder, not from the model
        // root that SurfaceTexture uses.
        var path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(ChestSourceMaterials).Assembly.Location), "assets", "chests", "chest-material.bundle");
        if (!System.IO.File.Exists(path)) throw new System.IO.InvalidDataException("Chest glow bundle unavailable");
        _bundle = AssetBundle.LoadFromFile(path);
        // Each lookup guards against a null bundle, so a failed LoadFromFile leaves every shader
        // null and the check below reports it.
        _glow = _bundle != null ? _bundle.LoadAsset<Shader>("chest_glow") : null;
        _surface = _bundle != null ? _bundle.LoadAsset<Shader>("chest_surface") : null;
        _probe = _bundle != null ? _bundle.LoadAsset<Shader>("chest_input_probe") : null;
        _styx = _bundle != null ? _bundle.LoadAsset<Shader>("chest_styx") : null;
        _confetti = _bundle != null ? _bundle.LoadAsset<Shader>("chest_confetti") : null;
        _supplyFlash = _bundle != null ? _bundle.LoadAsset<Shader>("supply_impact_flash") : null;
        _supplySmoke = _bundle != null ? _bundle.LoadAsset<Shader>("supply_smoke") : null;
        _supplySpikes = _bundle != null ? _bundle.LoadAsset<Shader>("supply_flash_spikes") : null;
        _supplyMeshSmoke = _bundle != null ? _bundle.LoadAsset<Shader>("supply_mesh_smoke") : null;
        _rareRays = _bundle != null ? _bundle.LoadAsset<Shader>("rare_chest_rays") : null;
        _rareCrossFlare = _bundle != null ? _bundle.LoadAsset<Shader>("rare_chest_cross_flare") : null;
        _rareSparks = _bundle != null ? _bundle.LoadAsset<Shader>("rare_chest_sparks") : null;
        // A missing or unsupported required shader unloads everything loaded so far before
        // throwing, so the next call starts again from a clean state.
        if (_glow == null || !_glow.isSupported || _surface == null || !_surface.isSupported || _probe == null || !_probe.isSupported) {
            Release();
            throw new System.IO.InvalidDataException("Chest material shaders unsupported");
        }
    }

    /// <summary>
    /// Builds the impact flash material around a texture the caller supplies; the texture must
    /// carry the exact name checked below, or the call throws.
    /// </summary>
    internal static Material MakeSupplyFlash(Texture2D image, Vector4 dark, Vector4 light, float radius, float prescale) {
        EnsureAvailable();
        if (image == null || image.name != "T_HitImpact.png") throw new System.IO.InvalidDataException("Original impact flash texture unavailable");
        if (_supplyFlash == null || !_supplyFlash.isSupported) throw new System.IO.InvalidDataException("Supply impact flash shader unavailable");
        // The wrap modes are set on the caller's texture itself, so other users of that texture
        // see Repeat on U and Clamp on V as well.
        image.wrapModeU = TextureWrapMode.Repeat;
        image.wrapModeV = TextureWrapMode.Clamp;
        var material = new Material(_supplyFlash) { name = "M_HitImpactDefault / Unity particle pass" };
        Shared.Add(material);
        material.SetTexture("_MainTex", image);
        material.SetVector("_DarkRgb", dark);
        material.SetVector("_LightRgb", light);
        material.SetFloat("_FlashRadius", radius);
        material.SetFloat("_FlashPrescale", prescale);
        return material;
    }

    /// <summary>
    /// Requires exactly 60 floats, which become 15 four-component vectors _R0 to _R14, as in the
    /// loop further down.
    /// </summary>
    internal static Material MakeRebootScreen(float[] constants) {
        EnsureAvailable();
        var shader = _bundle.LoadAsset<Shader>("reboot_screen");
        if (shader == null || !shader.isSupported || constants == null || constants.Length != 60) throw new System.IO.InvalidDataException("Original reboot screen shader/profile unavailable");
        Material material = new Material(shader) { name = "MI_Second_Chance_Screen / recovered expressions with Unity lighting" };
        Shared.Add(material);
        // The two arrays are parallel: uniforms[t] receives the texture loaded from assets[t].
        string[] uniforms = { "_ScreenScan", "_ScreenBattery", "_ScreenLogo", "_ScreenSpinner" }, assets = { "T_TV_Scanlines", "T_Reboot_Battery_FX", "T_Reboot_Logo_FX", "T_Loading_Spinner" };
        for (int t = 0; t < uniforms.Length; t++) {
            // The extracted FX atlases are stored with opposite V from the original material UV space.
            var texture = SurfaceTexture("textures/" + assets[t] + ".png", linear: true);
            var pixels = texture.GetPixels32();
            // Swaps row y with row height-1-y for the lower half of the rows; with height 4, rows
            // 0 and 3 swap, then rows 1 and 2, and with an odd height the middle row stays put.
            for (int y = 0; y < texture.height / 2; y++) {
                int top = (texture.height - 1 - y) * texture.width, bottom = y * texture.width;
                for (int x = 0; x < texture.width; x++) (pixels[bottom + x], pixels[top + x]) = (pixels[top + x], pixels[bottom + x]);
            }
            // The flipped pixels are written back and uploaded with Apply before binding; without
            // Apply the GPU copy would keep the unflipped image.
            texture.SetPixels32(pixels);
            texture.Apply();
            material.SetTexture(uniforms[t], texture);
        }
        // Packs four consecutive floats per vector; for r = 2, _R2 gets constants[8] through
        // constants[11].
        for (int r = 0; r < 15; r++) material.SetVector("_R" + r, new Vector4(constants[r * 4], constants[r * 4 + 1], constants[r * 4 + 2], constants[r * 4 + 3]));
        material.SetFloat("_Smoothness", 0.5f); material.SetFloat("_BumpScale", 0); material.SetColor("_SpecColor", new Color(0.04f, 0.04f, 0.04f));
        return material;
    }

    /// <summary>
    /// Returns a shared material and quad pair, created on the first call and reused afterwards;
    /// textureSrgb only affects the first call, because later calls return the cached pair.
    /// </summary>
    internal static (Material material, Mesh quad) RebootFlare(bool textureSrgb) {
        EnsureAvailable();
        if (_rebootFlareMaterial != null && _rebootFlareQuad != null) return (_rebootFlareMaterial, _rebootFlareQuad);
        var shader = _bundle.LoadAsset<Shader>("reboot_hot_center_flare");
        if (shader == null || !shader.isSupported) throw new System.IO.InvalidDataException("Original reboot flare shader unavailable");
        // The second SurfaceTexture argument means linear, so textureSrgb true loads the mask with
        // sRGB sampling.
        var mask = SurfaceTexture("textures/T_Flare_Spikeball.png", !textureSrgb); mask.wrapMode = TextureWrapMode.Clamp;
        var material = new Material(shader) { name = "M_Particle_Flare_HotCenter_Flicker / recovered desktop expressions" };
        material.SetTexture("_FlareMask", mask); Shared.Add(material);
        // A unit square centred on the origin in the XY plane, with UVs running from (0,0) to
        // (1,1) across its corners and two triangles sharing the 0–2 diagonal.
        var quad = new Mesh { name = "Reboot flare sprite", vertices = new[] { new Vector3(-0.5f, -0.5f), new Vector3(0.5f, -0.5f), new Vector3(0.5f, 0.5f), new Vector3(-0.5f, 0.5f) }, uv = new[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up }, triangles = new[] { 0, 1, 2, 0, 2, 3 } };
        Shared.Add(quad);
        return (_rebootFlareMaterial = material, _rebootFlareQuad = quad);
    }

    /// <summary>
    /// Picks between a flipbook smoke texture, loaded as linear, and a flare texture, loaded as
    /// sRGB; each call builds a new material and a new texture.
    /// </summary>
    internal static Material MakeRareOpeningSprite(bool flipbook) {
        EnsureAvailable();
        var shader = _bundle.LoadAsset<Shader>("rare_chest_tail");
        if (shader == null || !shader.isSupported) throw new System.IO.InvalidDataException("Rare chest opening sprite shader unavailable");
        var texture = SurfaceTexture("textures/" + (flipbook ? "T_Inky_Smoke_SubUV_8x8" : "T_Flare3") + ".png", flipbook);
        texture.wrapMode = TextureWrapMode.Clamp;
        var material = new Material(shader) { name = flipbook ? "MI_MagicSUV" : "M_Flare" };
        material.SetTexture("_MainTex", texture); Shared.Add(material);
        return material;
    }

    /// <summary>
    /// The darken variant binds no textures; only the dust variant sets _Dust and loads the five
    /// mist, cloud, displacement, sand and noise textures.
    /// </summary>
    internal static Material MakeUnderworldOpeningSprite(bool dust) {
        EnsureAvailable();
        var shader = _bundle.LoadAsset<Shader>("underworld_chest_opening");
        if (shader == null || !shader.isSupported) throw new System.IO.InvalidDataException("Underworld chest opening sprite shader unavailable");
        Material m = new Material(shader) { name = dust ? "M_SunRoseChest_FlowDustPuff" : "M_Darken_Gradient_Inst" };
        Shared.Add(m);
        if (dust) {
            m.SetFloat("_Dust", 1);
            var mist = SurfaceTexture("textures/T_FallingMist_8x8_01.png", true); mist.wrapMode = TextureWrapMode.Clamp;
            m.SetTexture("_Mist", mist); m.SetTexture("_Clouds", SurfaceTexture("textures/T_Inky_Smoke_Tile2.png", false));
            m.SetTexture("_Displacement", SurfaceTexture("textures/T_PerlinRGB_Displacement.png", true)); m.SetTexture("_Sand", SurfaceTexture("textures/T_SandDust_Dots_Small.png", false));
            m.SetTexture("_Noise", SurfaceTexture("textures/Simple_Perlin_M.png", true));
        }
        return m;
    }

    /// <summary>
    /// The caller supplies the flare mask directly; only the halo gradient is loaded here, and
    /// gradientSrgb decides its colour space.
    /// </summary>
    internal static Material MakeRebootArrivalCorona(Texture mask, bool gradientSrgb, Vector4 parameters) {
        EnsureAvailable();
        var shader = _bundle.LoadAsset<Shader>("reboot_arrival_corona");
        if (shader == null || !shader.isSupported) throw new System.IO.InvalidDataException("Arrival corona shader unavailable");
        var gradient = SurfaceTexture("textures/T_Halo_Corona_Gradient.png", !gradientSrgb);
        Material material = new Material(shader) { name = "M_Flare_Halo_Corona_HighDepth_Inst / recovered desktop expressions" };
        material.SetTexture("_FlareMask", mask); material.SetTexture("_HaloGradient", gradient); material.SetVector("_CoronaMaterial", parameters);
        Shared.Add(material);
        return material;
    }

    /// <summary>
    /// The sphere mask follows maskSrgb, while the sphere normal map is always loaded as linear
    /// data.
    /// </summary>
    internal static Material MakeRebootArrivalShockWave(bool maskSrgb) {
        EnsureAvailable();
        var shader = _bundle.LoadAsset<Shader>("reboot_arrival_shockwave");
        if (shader == null || !shader.isSupported) throw new System.IO.InvalidDataException("Arrival shockwave shader unavailable");
        Material material = new Material(shader) { name = "M_ShockWave_Refract / URP opaque refraction" };
        Shared.Add(material);
        material.SetTexture("_SphereMask", SurfaceTexture("textures/T_Sphere_A.png", !maskSrgb));
        material.SetTexture("_SphereNormal", SurfaceTexture("textures/T_Sphere_N.png", true));
        return material;
    }

    /// <summary>
    /// closing selects both the material name and the ring texture; channelScale and exposure go
    /// into the x and y of _ArcMaterial, and z and w are zero.
    /// </summary>
    internal static Material MakeRebootArrivalArc(bool textureSrgb, float channelScale, float exposure, bool closing = false) {
        EnsureAvailable();
        var shader = _bundle.LoadAsset<Shader>("reboot_arrival_arc");
        if (shader == null || !shader.isSupported) throw new System.IO.InvalidDataException("Arrival arc shader unavailable");
        var material = new Material(shader) { name = closing ? "M_Lightning_Plasma_Soft_Inst" : "M_EnemySpawn_Lightning_Husk_01_Inst / recovered desktop expressions" };
        Shared.Add(material);
        material.SetTexture("_RingMask", SurfaceTexture(closing ? "textures/T_Lightning_Plasma_Soft.png" : "textures/T_AMR_MuzzleRing_01.png", !textureSrgb));
        material.SetVector("_ArcMaterial", new Vector4(channelScale, exposure, 0f, 0f));
        return material;
    }

    /// <summary>
    /// Returns two materials that share one set of textures: index 0 is the exterior and index 1
    /// the interior.
    /// </summary>
    internal static Material[] MakeRebootArrivalPortal() {
        EnsureAvailable();
        var shader = _bundle.LoadAsset<Shader>("reboot_arrival_portal");
        // The skylight comes from the bundle rather than from disk, so it is one shared object,
        // and the wrap modes set below also apply to the fragment and closing-glass materials that
        // use it.
        var sky = _bundle.LoadAsset<Texture2D>("reboot_arrival_portal_skylight");
        if (shader == null || !shader.isSupported || sky == null) throw new System.IO.InvalidDataException("Arrival portal shader or source skylight unavailable");
        var cracks = SurfaceTexture("textures/T_Glass_Cracks_M.png", false);
        var mask = SurfaceTexture("textures/T_Glass_Cracks_Mask.png", false);
        var normal = SurfaceTexture("textures/T_Glass_Cracks_N.png", true);
        var clouds = SurfaceTexture("textures/T_Inky_Smoke_Tile_Chromatic.png", false);
        var halo = SurfaceTexture("textures/T_Halo_Corona_Gradient.png", false);
        // Local factory that captures the textures loaded above, so both materials reference the
        // same texture objects.
        Material Make(bool interior) {
            // Render queue 2450 is Unity's alpha-test range and 3000 its transparent range, so the
            // interior is queued before the exterior.
            Material material = new Material(shader) { name = interior ? "M_Geode_Radial_Warp_Mask" : "M_Geode_Radial_Warp", renderQueue = interior ? 2450 : 3000 };
            material.SetTexture("_Cracks", cracks); material.SetTexture("_CrackMask", mask); material.SetTexture("_CrackNormal", normal);
            material.SetTexture("_Clouds", clouds); material.SetTexture("_Skylight", sky); material.SetTexture("_HaloGradient", halo);
            // The interior writes depth and sets _DstBlend to 0; the exterior uses 10, and 0 and
            // 10 match Unity's BlendMode.Zero and BlendMode.OneMinusSrcAlpha values.
            material.SetFloat("_Interior", interior ? 1f : 0f); material.SetFloat("_DepthWrite", interior ? 1f : 0f); material.SetFloat("_DstBlend", interior ? 0f : 10f);
            Shared.Add(material); return material;
        }
        // Wrap modes are set before Make runs, and since textures are references, the binding
        // order would not change the result anyway.
        mask.wrapModeV = TextureWrapMode.Clamp; sky.wrapModeU = TextureWrapMode.Repeat; sky.wrapModeV = TextureWrapMode.Clamp;
        return new[] { Make(false), Make(true) };
    }

    /// <summary>
    /// Only the closing variant overrides _SplineSettings; the default variant keeps whatever value
    /// the shader declares.
    /// </summary>
    internal static Material MakeRebootArrivalSpline(bool closing = false) {
        EnsureAvailable();
        var shader = _bundle.LoadAsset<Shader>("reboot_arrival_spline");
        if (shader == null || !shader.isSupported) throw new System.IO.InvalidDataException("Arrival crack spline shader unavailable");
        var cracks = SurfaceTexture("textures/T_Vert_Electric_Cracks.png", false);
        var turbulence = SurfaceTexture("textures/T_Turbulence_Seamless.png", false);
        var turbulenceNormal = SurfaceTexture("textures/T_Turbulence_Seamless_N.png", true);
        var rainbow = SurfaceTexture("textures/T_Grad_Rainbow.png", false);
        Material material = new Material(shader) { name = closing ? "M_Geode_Test_Spline_Oddity_Inst" : "M_Geode_Test_Spline" };
        material.SetTexture("_Cracks", cracks);
        material.SetTexture("_Turbulence", turbulence);
        material.SetTexture("_TurbulenceNormal", turbulenceNormal);
        material.SetTexture("_Rainbow", rainbow);
        if (closing) material.SetVector("_SplineSettings", new Vector4(5f, 2f, 1f, 0f));
        Shared.Add(material);
        return material;
    }

    /// <summary>
    /// Index 0 is the one-sided material and index 1 the two-sided one; both share the crack,
    /// normal and skylight textures.
    /// </summary>
    internal static Material[] MakeRebootArrivalFragments() {
        EnsureAvailable();
        var shader = _bundle.LoadAsset<Shader>("reboot_arrival_fragment");
        var sky = _bundle.LoadAsset<Texture2D>("reboot_arrival_portal_skylight");
        if (shader == null || !shader.isSupported || sky == null) throw new System.IO.InvalidDataException("Arrival fragment shader or source skylight unavailable");
        var cracks = SurfaceTexture("textures/T_Glass_Cracks_M.png", false); var normal = SurfaceTexture("textures/T_Glass_Cracks_N.png", true);
        Material Make(bool oneSided) {
            Material material = new Material(shader) { name = oneSided ? "M_Geode_Frag_Bit_OneSided_Inst" : "M_Geode_Frag_Bit" };
            // _Cull 2 and 0 match Unity's CullMode.Back and CullMode.Off values.
            material.SetFloat("_Cull", oneSided ? 2 : 0); material.SetTexture("_Cracks", cracks); material.SetTexture("_CrackNormal", normal); material.SetTexture("_Skylight", sky);
            Shared.Add(material); return material;
        }
        sky.wrapModeU = TextureWrapMode.Repeat; sky.wrapModeV = TextureWrapMode.Clamp;
        return new[] { Make(true), Make(false) };
    }

    /// <summary>
    /// Copies all properties of an existing flare material, such as the one from RebootFlare, and
    /// only turns on _SparkBatch. It neither calls EnsureAvailable nor loads anything.
    /// </summary>
    internal static Material MakeRebootArrivalSparks(Material flare) {
        var material = new Material(flare) { name = "M_Particle_Flare_HotCenter_Flicker_GPU_Inst" };
        material.SetFloat("_SparkBatch", 1f); Shared.Add(material);
        return material;
    }

    /// <summary>
    /// portal selects the name, _Portal and _Cull (2 or 0); each call loads new crack and cloud
    /// textures.
    /// </summary>
    internal static Material MakeRebootClosingGlass(bool portal) {
        EnsureAvailable();
        var shader = _bundle.LoadAsset<Shader>("reboot_closing_glass");
        var sky = _bundle.LoadAsset<Texture2D>("reboot_arrival_portal_skylight");
        if (shader == null || !shader.isSupported || sky == null) throw new System.IO.InvalidDataException("Closing glass shader or source skylight unavailable");
        Material material = new Material(shader) { name = portal ? "M_Shard_Portal" : "M_Geode_Floating_Frags" };
        Shared.Add(material);
        material.SetTexture("_Cracks", SurfaceTexture("textures/T_Glass_Cracks_M.png", false));
        material.SetTexture("_CrackNormal", SurfaceTexture("textures/T_Glass_Cracks_N.png", true));
        material.SetTexture("_Clouds", SurfaceTexture("textures/T_Inky_Smoke_Tile_Chromatic_Closing.png", false));
        sky.wrapModeU = TextureWrapMode.Repeat; sky.wrapModeV = TextureWrapMode.Clamp;
        material.SetTexture("_Skylight", sky);
        material.SetFloat("_Portal", portal ? 1f : 0f); material.SetFloat("_Cull", portal ? 2f : 0f);
        return material;
    }

    /// <summary>
    /// Loads four atlas textures once and shares them between a lit material at index 0 and an
    /// unlit one at index 1, which differ only in name and _Lit.
    /// </summary>
    internal static Material[] MakeRebootClosingSmoke() {
        EnsureAvailable();
        var shader = _bundle.LoadAsset<Shader>("reboot_closing_smoke");
        if (shader == null || !shader.isSupported) throw new System.IO.InvalidDataException("Closing smoke shader unavailable");
        var shadow = SurfaceTexture("textures/RT4x4_1_Tex.png", true); var normal = SurfaceTexture("textures/RT4x4_3_Tex.png", true);
        var opacity = SurfaceTexture("textures/RT4x4_4_Tex.png", true); var emission = SurfaceTexture("textures/RT4x4_5_Tex.png", true);
        Material Make(bool lit) {
            Material material = new Material(shader) { name = lit ? "MI_SmokeV2_Lit_Emissive_Particle_Color" : "MI_SmokeV2_Unlit_Emissive_Particle_Color" };
            Shared.Add(material);
            material.SetTexture("_ShadowAtlas", shadow); material.SetTexture("_NormalAtlas", normal);
            material.SetTexture("_OpacityAtlas", opacity); material.SetTexture("_EmissionAtlas", emission);
            material.SetFloat("_Lit", lit ? 1f : 0f);
            return material;
        }
        return new[] { Make(true), Make(false) };
    }

    /// <summary>
    /// Requires exactly 32 floats, which are packed into eight vectors _P0 to _P7, four floats
    /// each.
    /// </summary>
    internal static Material MakeRebootPedestal(float[] constants) {
        EnsureAvailable();
        var shader = _bundle.LoadAsset<Shader>("reboot_pedestal");
        if (shader == null || !shader.isSupported || constants == null || constants.Length != 32) throw new System.IO.InvalidDataException("Original reboot pedestal shader/profile unavailable");
        Material material = new Material(shader) { name = "M_Corona_Flare_Sprite_Soft_Inst / recovered desktop expressions" };
        Shared.Add(material);
        material.SetTexture("_MainTex", SurfaceTexture("textures/T_Flare_Soft.png", true));
        material.SetTexture("_Gradient", SurfaceTexture("textures/T_Halo_Corona_Gradient.png", true));
        for (int i = 0; i < 8; i++) material.SetVector("_P" + i, new Vector4(constants[i * 4], constants[i * 4 + 1], constants[i * 4 + 2], constants[i * 4 + 3]));
        return material;
    }

    internal static Material MakeRebootTeleportDissolve() {
        EnsureAvailable();
        var shader = _bundle.LoadAsset<Shader>("reboot_teleport_dissolve");
        if (shader == null || !shader.isSupported) throw new System.IO.InvalidDataException("Reboot teleport dissolve shader unavailable");
        Material material = new Material(shader) { name = "CharacterDeRezShader / PEAK dissolve" };
        Shared.Add(material);
        material.SetTexture("_DissolveGrid", SurfaceTexture("textures/T_Slowfield_GridSquares_01.png", true));
        material.SetTexture("_DissolveNoise", SurfaceTexture("textures/Noise32x322_nearestNeighboor.png", true));
        return material;
    }

    internal static Material MakeRebootSquares() {
        EnsureAvailable();
        var shader = _bundle.LoadAsset<Shader>("reboot_squares");
        if (shader == null || !shader.isSupported) throw new System.IO.InvalidDataException("Original reboot square shader unavailable");
        Material material = new Material(shader) { name = "M_RoundedSquare / recovered desktop expressions" };
        Shared.Add(material);
        return material;
    }

    /// <summary>
    /// Besides building the material, this replaces the three static weak-spot textures with
    /// freshly loaded ones on every call.
    /// </summary>
    internal static Material MakeWeakSpot() {
        EnsureAvailable();
        var shader = _bundle.LoadAsset<Shader>("weak_spot");
        if (shader == null || !shader.isSupported) throw new System.IO.InvalidDataException("Weak spot shader unavailable");
        Material material = new Material(shader) { name = "Fortnite weak spot layers" };
        Shared.Add(material);
        material.SetTexture("_Noise", SurfaceTexture("textures/T_Atlas_DigitalNoise_01.png", true));
        material.SetTexture("_Grain", SurfaceTexture("textures/64x64Noise.png", true));
        _weakSpotCore = SurfaceTexture("textures/T_Impact.png", false);
        _weakSpotFlash = SurfaceTexture("textures/WeakSpot_T_HitImpact.png", false);
        _weakSpotChunks = SurfaceTexture("textures/T_Chunks_2x2_D.png", false);
        return material;
    }

    /// <summary>
    /// Returns null until MakeWeakSpot has run; flash picks the flash mask, otherwise the core
    /// mask.
    /// </summary>
    internal static Texture2D WeakSpotImpactMask(bool flash) { return flash ? _weakSpotFlash : _weakSpotCore; }
    internal static Texture2D WeakSpotChunks { get { return _weakSpotChunks; } }

    /// <summary>
    /// falling selects the sprite texture and the _Falling flag; the tornado texture is shared by
    /// both variants.
    /// </summary>
    internal static Material MakeWallCompletion(bool falling) {
        EnsureAvailable();
        var shader = _bundle.LoadAsset<Shader>("wood_wall_completion");
        if (shader == null || !shader.isSupported) throw new System.IO.InvalidDataException("Wood wall completion shader unavailable");
        Material material = new Material(shader) { name = falling ? "M_Wall_Glitter" : "M_Wall_Sparkle2" };
        Shared.Add(material);
        material.SetTexture("_Sprite", SurfaceTexture(falling ? "textures/T_Wall_Glitter.png" : "textures/T_Wall_Sparkle2.png", false));
        material.SetTexture("_Tornado", SurfaceTexture("textures/T_Tornado_Tile.png", false));
        material.SetFloat("_Falling", falling ? 1f : 0f);
        return material;
    }

    internal static Material MakeRebootBeams() {
        EnsureAvailable();
        var shader = _bundle.LoadAsset<Shader>("reboot_beams");
        if (shader == null || !shader.isSupported) throw new System.IO.InvalidDataException("Original reboot beam shader unavailable");
        Material material = new Material(shader) { name = "MI_Flare_LightShafts_Soft_CamaeraFade / Unity translation" };
        Shared.Add(material);
        // Clamp keeps the light-shaft texture from tiling across the sprite's edges.
        var texture = SurfaceTexture("textures/T_Flare_LightShafts.png", true); texture.wrapMode = TextureWrapMode.Clamp;
        material.SetTexture("_MainTex", texture);
        return material;
    }

    /// <summary>
    /// Requires exactly 40 floats, which are packed into ten vectors _H0 to _H9.
    /// </summary>
    internal static Material MakeRebootHologram(float[] constants) {
        EnsureAvailable();
        var shader = _bundle.LoadAsset<Shader>("reboot_hologram");
        if (shader == null || !shader.isSupported || constants == null || constants.Length != 40) throw new System.IO.InvalidDataException("Original reboot hologram shader/profile unavailable");
        Material material = new Material(shader) { name = "MI_SecondChance_Logo3D_Holo / recovered desktop expressions" };
        Shared.Add(material);
        material.SetTexture("_MainTex", SurfaceTexture("textures/T_Reboot_Logo_FX.png", true));
        material.SetTexture("_ScanTex", SurfaceTexture("textures/T_ScanLine_Analog.png", true));
        for (int i = 0; i < 10; i++) material.SetVector("_H" + i, new Vector4(constants[i * 4], constants[i * 4 + 1], constants[i * 4 + 2], constants[i * 4 + 3]));
        return material;
    }

    /// <summary>
    /// Loads the normal map once and reuses it. Unlike most factories here, the material is not
    /// added to Shared, so Release does not destroy it.
    /// </summary>
    internal static Material MakeConfetti(Color tint, float metallic, float roughness, float normalSize) {
        EnsureAvailable();
        if (_confetti == null || !_confetti.isSupported) throw new System.IO.InvalidDataException("Llama confetti shader unavailable");
        if (_confettiNormal == null) _confettiNormal = SurfaceTexture("textures/T_SwirlNoise_N.png", true);
        Material material = new Material(_confetti) { name = "Fortnite llama confetti / Unity lighting" };
        material.SetColor("_BaseColor", tint);
        material.SetFloat("_Metallic", metallic);
        // Roughness is turned into smoothness: roughness 0.3 becomes 0.7.
        material.SetFloat("_Smoothness", 1f - roughness);
        material.SetTexture("_BumpMap", _confettiNormal);
        // The tiling is applied to _BaseMap even though only _BumpMap receives a texture here.
        material.SetTextureScale("_BaseMap", Vector2.one * normalSize);
        return material;
    }

    internal static Material MakeSupplySmoke(Vector4 color, Vector4 shading, Vector4 tones) {
        EnsureAvailable();
        if (_supplySmoke == null || !_supplySmoke.isSupported) throw new System.IO.InvalidDataException("Supply smoke shader unavailable");
        // Both 8x8 flipbook atlases are loaded as linear and clamped so that frames at the atlas
        // edge do not wrap into the opposite side.
        var color8 = SurfaceTexture("textures/T_SmokePoof_8x8_01.png", true); var normal8 = SurfaceTexture("textures/T_SmokePoof_8x8_Normal_01.png", true);
        color8.wrapMode = normal8.wrapMode = TextureWrapMode.Clamp;
        Material material = new Material(_supplySmoke) { name = "M_Smoke_Destruction_Cheap_01_Inst / Unity particle pass" };
        Shared.Add(material);
        material.SetTexture("_SmokeAtlas", color8);
        material.SetTexture("_NormalAtlas", normal8);
        material.SetVector("_SmokeColor", color);
        material.SetVector("_SmokeShading", shading);
        material.SetVector("_SmokeTones", tones);
        return material;
    }

    /// <summary>
    /// widthRatio and prescale are packed into the x and y of _SpikeShape, and z and w are zero.
    /// </summary>
    internal static Material MakeSupplySpikes(float widthRatio, float prescale) {
        EnsureAvailable();
        if (_supplySpikes == null || !_supplySpikes.isSupported) throw new System.IO.InvalidDataException("Supply flash spike shader unavailable");
        var spike = SurfaceTexture("textures/T_Flash_Spike_01.png", false);
        spike.wrapMode = TextureWrapMode.Clamp;
        Material material = new Material(_supplySpikes) { name = "M_Flash_Spike_01 / Unity particle pass" };
        Shared.Add(material);
        material.SetTexture("_SpikeTex", spike);
        material.SetVector("_SpikeShape", new Vector4(widthRatio, prescale, 0f, 0f));
        return material;
    }

    internal static Material MakeSupplyMeshSmoke(float clip, float prescale) {
        EnsureAvailable();
        if (_supplyMeshSmoke == null || !_supplyMeshSmoke.isSupported) throw new System.IO.InvalidDataException("Supply mesh smoke shader unavailable");
        var normal = SurfaceTexture("textures/Cloud_normals.png", true);
        Material material = new Material(_supplyMeshSmoke) { name = "M_Fire_Color / Unity particle pass" };
        Shared.Add(material);
        material.SetTexture("_CloudNormals", normal);
        material.SetFloat("_MeshSmokeClip", clip);
        material.SetFloat("_MeshSmokePrescale", prescale);
        return material;
    }

    /// <summary>
    /// The five vectors are passed through unchanged, and prescale and desat share one vector in x
    /// and y.
    /// </summary>
    internal static Material MakeRareRays(Vector4 first, Vector4 second, Vector4 boost, Vector4 sampling, Vector4 centerHue, float prescale, float desat) {
        EnsureAvailable();
        if (_rareRays == null || !_rareRays.isSupported) throw new System.IO.InvalidDataException("Rare chest ray shader unavailable");
        var lines = SurfaceTexture("textures/T_InTheZone_LightRays_01.png", false);
        var noise = SurfaceTexture("textures/T_NoisePack_01.png", false);
        Material material = new Material(_rareRays) { name = "MI_Disco_Lightrays_LootRare / Unity particle pass" };
        Shared.Add(material);
        material.SetTexture("_Lines", lines);
        material.SetTexture("_Noise", noise);
        material.SetVector("_RayColor1", first);
        material.SetVector("_RayColor2", second);
        material.SetVector("_RayBoost", boost);
        material.SetVector("_RaySampling", sampling);
        material.SetVector("_RayCenterHue", centerHue);
        material.SetVector("_RayPrescaleDesat", new Vector4(prescale, desat, 0f, 0f));
        return material;
    }

    /// <summary>
    /// textureSrgb true loads the cross mask with sRGB sampling, because the second SurfaceTexture
    /// argument means linear.
    /// </summary>
    internal static Material MakeRareCrossFlare(Vector4 dark, Vector4 settings, bool textureSrgb) {
        EnsureAvailable();
        if (_rareCrossFlare == null || !_rareCrossFlare.isSupported) throw new System.IO.InvalidDataException("Rare chest cross flare shader unavailable");
        var cross = SurfaceTexture("textures/T_Cross_Flare.png", !textureSrgb);
        Material material = new Material(_rareCrossFlare) { name = "M_Sharp_Cross_Flare / Unity particle pass" };
        Shared.Add(material);
        material.SetTexture("_FlareMask", cross);
        material.SetVector("_FlareDark", dark);
        material.SetVector("_FlareSettings", settings);
        return material;
    }

    /// <summary>
    /// Reuses the cross-flare shader without binding a flare mask, setting only the settings vector
    /// and _RadialHardness.
    /// </summary>
    internal static Material MakeRareRadialGlow(Vector4 settings, float hardness) {
        EnsureAvailable();
        if (_rareCrossFlare == null || !_rareCrossFlare.isSupported) throw new System.IO.InvalidDataException("Rare chest radial glow shader unavailable");
        Material material = new Material(_rareCrossFlare) { name = "MI_LifeDrain_Glow_Translucent / Unity particle pass" };
        Shared.Add(material);
        material.SetVector("_FlareSettings", settings);
        material.SetFloat("_RadialHardness", hardness);
        return material;
    }

    /// <summary>
    /// Returns a single material created on the first call and reused until Release clears the
    /// field.
    /// </summary>
    internal static Material RareSparkMaterial() {
        EnsureAvailable();
        if (_rareSparks == null || !_rareSparks.isSupported) throw new System.IO.InvalidDataException("Rare chest spark shader unavailable");
        if (_rareSparkMaterial == null) {
            _rareSparkMaterial = new Material(_rareSparks) { name = "DefaultSpriteMaterial / Unity particle pass" };
            Shared.Add(_rareSparkMaterial);
        }
        return _rareSparkMaterial;
    }


    /// <summary>
    /// Maps a source material record to a surface material. Only names on the allow-list below are
    /// handled; the rest return false with a null material. The Styx name goes to its own builder,
    /// and every other accepted name is built once, then served from Surfaces.
    /// </summary>
    internal static bool TrySurface(SourceMaterial source, out Material material) {
        // A null source falls through, because source?.Name is null, and is rejected by the
        // allow-list check below.
        material = null; if (source?.Name == "MI_Interactable_RiverStyx") return TryStyxSurface(source, out material);
        bool supply = source?.Name == "M_Dead_Drop_Balloon_Athena" || source?.Name == "M_Dead_Drop_Objective_Athena";
        bool medical = source?.Name == "M_ChugJug" || source?.Name == "MI_FNBR_FirstAidKit" || source?.Name == "MI_MedKit_Inst" || source?.Name == "Bandages_Mark_II";
        bool energy = source?.Name == "MI_Whole_Coconut" || source?.Name == "MI_Whole_Coconut_NoShine";
        bool utility = source?.Name == "Gadget_Balloon_Pickup" || source?.Name == "Flotation_Balloon";
        // Names that are not listed here and are not in the supply, medical, energy or utility
        // groups get false, without touching the bundle.
        if (source == null || (source.Name != "MI_Chest_Mark_III" && source.Name != "MI_Rare_Chest_Mark_II" && source.Name != "Lama_Pinata_InGame" && source.Name != "MI_Mesh_SupplyDropCrate" && source.Name != "MI_GrapplingHook" && source.Name != "MI_MedMist" && source.Name != "MI_VinderTech_Umbrella_2" && source.Name != "MI_Gadget_EnergyDrink" && source.Name != "Firework_Flare_Gun" && source.Name != "MI_Apollo_Campfire" && source.Name != "MI_WildWest_WoodPile_EnvCampfire" && source.Name != "MI_Reboot_Van_Redux_Base" && source.Name != "MI_Reboot_Van_Redux_Parts" && source.Name != "M_SecondChance_Card_Pickup" && source.Name != "MI_TNT_Bundle" && source.Name != "MI_HandheldTorch" && source.Name != "MI_SpicyBerry" && !supply && !medical && !energy && !utility)) return false;
        EnsureAvailable();
        if (Surfaces.TryGetValue(source.Name, out material)) return true;
        // The colour texture is loaded with sRGB sampling, while the normal and mask textures are
        // loaded as linear data.
        var diffuse = SurfaceTexture(source.BaseColorTexture, false);
        var normal = SurfaceTexture(source.NormalTexture, true);
        var mask = SurfaceTexture(source.MaskTexture, true);
        var baseMap = diffuse;
        var specularMap = mask;
        // Supply balloon materials skip the CPU conversion and bind the raw diffuse and mask
        // directly as base and specular maps.
        if (!supply) ConvertSurfaceInputs(diffuse, mask, out baseMap, out specularMap);
        material = new Material(_surface) { name = source.Name + " original SMR textures / Unity BRDF" };
        Shared.Add(material);
        material.SetTexture("_BaseMap", baseMap); material.SetTexture("_BumpMap", normal); material.SetTexture("_SpecGlossMap", specularMap);
        material.SetColor("_BaseColor", Color.white); material.SetColor("_SpecColor", Color.white);
        // In URP's Lit conventions, _WorkflowMode 0 selects the specular workflow and
        // _SmoothnessTextureChannel 0 reads smoothness from the spec map's alpha, which
        // ConvertSurfaceInputs fills with 1 minus roughness; _Smoothness 1 leaves that value
        // unscaled.
        material.SetFloat("_WorkflowMode", 0); material.SetFloat("_Smoothness", 1); material.SetFloat("_SmoothnessTextureChannel", 0);
        material.EnableKeyword("_SPECULAR_SETUP"); material.EnableKeyword("_METALLICSPECGLOSSMAP"); material.EnableKeyword("_NORMALMAP");
        // The raw mask is recorded even when converted maps were bound, so IsSourceSurface can
        // recognise this material later.
        material.DisableKeyword("_SMOOTHNESS_TEXTURE_ALBEDO_CHANNEL_A"); SourceMasks.Add(material, mask);
        // Trilinear filtering and anisotropy 4 are set on the material's three textures, which for
        // converted materials are the new RGBA half-float maps.
        if (medical) foreach (var texture in new[] { baseMap, normal, specularMap }) { texture.filterMode = FilterMode.Trilinear; texture.anisoLevel = 4; }
        // _Cull 0 matches Unity's CullMode.Off, so supply balloons render both faces.
        if (supply) { material.SetFloat("_Cull", 0f); material.EnableKeyword("_PEAK_SUPPLY_BALLOON"); }
        // This binds an emission map without enabling _EMISSION, unlike the branches below;
        // SurfaceTexture throws if EmissiveTexture is empty.
        if (source.Name == "M_Dead_Drop_Objective_Athena") {
            material.SetTexture("_EmissionMap", SurfaceTexture(source.EmissiveTexture, false));
            material.SetColor("_EmissionColor", Color.white);
        }
        // This branch is skipped when no emissive path is given, so this material may have no
        // emission.
        if (source.Name == "M_ChugJug" && !string.IsNullOrWhiteSpace(source.EmissiveTexture)) {
            material.SetTexture("_EmissionMap", SurfaceTexture(source.EmissiveTexture, false));
            material.SetColor("_EmissionColor", Color.white);
            material.EnableKeyword("_EMISSION");
        }
        if (source.Name == "MI_MedMist") {
            material.SetTexture("_EmissionMap", SurfaceTexture(source.EmissiveTexture, false));
            material.SetColor("_EmissionColor", new Color(0.052174f, 3f, 0f));
            material.EnableKeyword("_EMISSION");
        }
        // Both van materials share the emissive setup and differ only in the white intensity
        // multiplier.
        if (source.Name == "MI_Reboot_Van_Redux_Base" || source.Name == "MI_Reboot_Van_Redux_Parts") {
            material.SetTexture("_EmissionMap", SurfaceTexture(source.EmissiveTexture, false));
            material.SetColor("_EmissionColor", Color.white * (source.Name == "MI_Reboot_Van_Redux_Base" ? 0.463542f : 2f));
            material.EnableKeyword("_EMISSION");
        }
        if (source.Name == "M_SecondChance_Card_Pickup") {
            material.SetTexture("_EmissionMap", SurfaceTexture(source.EmissiveTexture, false));
            material.SetColor("_EmissionColor", new Color(0.9044218f, 7.6018815f, 8f));
            material.EnableKeyword("_EMISSION");
        }
        if (source.Name == "MI_HandheldTorch") {
            material.SetTexture("_EmissionMap", SurfaceTexture(source.EmissiveTexture, false));
            material.SetColor("_EmissionColor", TorchPresentation.EmberColor);
            material.EnableKeyword("_EMISSION");
        }
        // If any emission branch above throws, the material stays in Shared but never reaches this
        // cache, so the next call builds it again.
        Surfaces.Add(source.Name, material); return true;
    }

    /// <summary>
    /// Builds the Styx material from the source record plus two extra files next to the model root,
    /// a JSON parameter set and a raw LUT, and caches it under the source name.
    /// </summary>
    private static bool TryStyxSurface(SourceMaterial source, out Material material) {
        // Channel selectors must be exactly four floats, and anything else throws instead of being
        // padded.
        Vector4 ToVector(float[] values) {
            if (values == null || values.Length != 4) throw new System.IO.InvalidDataException("River Styx material channel selector is invalid");
            return new Vector4(values[0], values[1], values[2], values[3]);
        }
        EnsureAvailable(); material = null;
        // A missing Styx shader is a soft failure here, returning false, while missing or
        // malformed data files throw.
        if (_styx == null || !_styx.isSupported) return false;
        if (Surfaces.TryGetValue(source.Name, out material)) return true;
        var root = System.IO.Path.Combine(FortniteModelLoader.ModelRoot, "..", "chests");
        var settings = JsonConvert.DeserializeObject<StyxParameters>(System.IO.File.ReadAllText(System.IO.Path.Combine(root, "styx-surface.json")));
        var lut = System.IO.File.ReadAllBytes(System.IO.Path.Combine(root, "styx-metal-curve.rgba-half"));
        // 128 bytes is exactly 16 RGBAHalf texels of 8 bytes each, the size of the 16x1 curve
        // texture created next.
        if (lut.Length != 128 || settings == null) throw new System.IO.InvalidDataException("River Styx surface data is incomplete");
        // The curve is created linear, without mipmaps and clamped, so the raw half-float values
        // are sampled as stored.
        var curve = new Texture2D(16, 1, TextureFormat.RGBAHalf, false, true) { name = "AluminumReflectance_Weak", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
        Shared.Add(curve); curve.LoadRawTextureData(lut); curve.Apply();
        material = new Material(_styx) { name = "River Styx original inputs / Unity reflectance" };
        Shared.Add(material); material.SetTexture("_StyxMetalLut", curve);
        // MaskIsSrgb is negated because the second SurfaceTexture argument means linear.
        material.SetTexture("_StyxMask", SurfaceTexture(settings.MaskTexture, !settings.MaskIsSrgb));
        material.SetTexture("_StyxSrm", SurfaceTexture(source.MaskTexture, true));
        material.SetTexture("_BaseMap", SurfaceTexture(source.BaseColorTexture, false));
        material.SetTexture("_BumpMap", SurfaceTexture(source.NormalTexture, true));
        material.SetTexture("_EmissionMap", SurfaceTexture(source.EmissiveTexture, false));
        material.SetVector("_StyxMetalMaskChannel", ToVector(settings.MetalChannel));
        material.SetVector("_StyxCurveChannel", ToVector(settings.CurveChannel));
        material.SetFloat("_StyxMetalIntensity", settings.MetalIntensity);
        material.EnableKeyword("_EMISSION");
        Surfaces.Add(source.Name, material);
        return true;
    }

    /// <summary>
    /// True only for materials built by the main TrySurface path that still use the surface shader
    /// and still have a spec map bound; Styx materials never match.
    /// </summary>
    internal static bool IsSourceSurface(Material material) { return material != null && SourceMasks.ContainsKey(material) && material.shader == _surface && material.GetTexture("_SpecGlossMap") != null; }

    /// <summary>
    /// Converts an sRGB diffuse and a mask, read as R = specular level, G = metallic, B =
    /// roughness, into two linear RGBA half-float maps for the specular workflow. Base colour is
    /// rescaled to URP's energy convention, and specular holds the F0 colour with smoothness in
    /// alpha.
    /// </summary>
    private static void ConvertSurfaceInputs(Texture2D diffuse, Texture2D mask, out Texture2D baseMap, out Texture2D specularMap) {
        // When the sizes match, mask pixels are read by index; otherwise the mask is sampled
        // bilinearly at each diffuse texel's centre.
        bool mapped = diffuse.width == mask.width && diffuse.height == mask.height;
        var baseColors = diffuse.GetPixels32();
        var maskColors = mask.GetPixels32();
        var linearBaseBytes = new ushort[baseColors.Length * 4];
        var specularBytes = new ushort[baseColors.Length * 4];
        // A 256-entry lookup turns each 8-bit sRGB channel into linear space once, so the
        // per-pixel loop avoids repeated pow calls.
        var sourceToLinear = new float[256];
        for (int i = 0; i < 256; i++) sourceToLinear[i] = Mathf.GammaToLinearSpace(i / 255f);
        for (int i = 0; i < baseColors.Length; i++) {
            // For index i the texel is x = i % width, y = i / width; with width 4, i = 6 is x 2, y
            // 1, sampled at UV (2.5/4, 1.5/height).
            Color maskValue = mapped ? maskColors[i] :
                mask.GetPixelBilinear((i % diffuse.width + .5f) / diffuse.width, (i / diffuse.width + .5f) / diffuse.height);
            // Mask channels are read as R = specular level, G = metallic, B = roughness. The
            // non-metal F0 is 0.08 × R, so R = 0.5 gives 0.04. specularR/G/B are the F0 colour,
            // which lerps from that grey to the linear base colour by metallic. With G = 0 and R =
            // 0.5, F0 is 0.04 on every channel.
            float metallic = maskValue.g, dielectricF0 = 0.08f * maskValue.r, invMetallic = 1f - metallic;
            float specularR = dielectricF0 * invMetallic + sourceToLinear[baseColors[i].r] * metallic;
            float specularG = dielectricF0 * invMetallic + sourceToLinear[baseColors[i].g] * metallic;
            float specularB = dielectricF0 * invMetallic + sourceToLinear[baseColors[i].b] * metallic;
            // One minus the largest F0 channel is the energy left for diffuse after specular
            // reflection.
            float reflectivity = 1f - Mathf.Max(specularR, Mathf.Max(specularG, specularB));
            // Dividing by reflectivity compensates for URP reducing diffuse by that amount. With R
            // 0.5, metallic 0.5 and a white base, F0 is 0.02 + 0.5 = 0.52, reflectivity 0.48, and
            // scale 0.5 / 0.48 ≈ 1.04. Full metal, or F0 of 1, gives scale 0 and a black base.
            float scale = reflectivity > 0f ? invMetallic / reflectivity : 0f;
            linearBaseBytes[i * 4] = Mathf.FloatToHalf(sourceToLinear[baseColors[i].r] * scale);
            linearBaseBytes[i * 4 + 1] = Mathf.FloatToHalf(sourceToLinear[baseColors[i].g] * scale);
            linearBaseBytes[i * 4 + 2] = Mathf.FloatToHalf(sourceToLinear[baseColors[i].b] * scale);
            // Base alpha is always 1; the mask's blue channel only reaches the specular map.
            linearBaseBytes[i * 4 + 3] = Mathf.FloatToHalf(1f);
            specularBytes[i * 4] = Mathf.FloatToHalf(specularR);
            specularBytes[i * 4 + 1] = Mathf.FloatToHalf(specularG);
            specularBytes[i * 4 + 2] = Mathf.FloatToHalf(specularB);
            // Smoothness is stored as one minus roughness, so roughness 0.8 becomes 0.2.
            specularBytes[i * 4 + 3] = Mathf.FloatToHalf(1f - maskValue.b);
        }
        // The maps are created linear with mipmaps, because the values were already linearised
        // above and must not be converted again on sampling.
        baseMap = new Texture2D(diffuse.width, diffuse.height, TextureFormat.RGBAHalf, true, true) { name = diffuse.name + " source diffuse / URP energy convention" };
        specularMap = new Texture2D(diffuse.width, diffuse.height, TextureFormat.RGBAHalf, true, true) { name = mask.name + " source F0 + smoothness" };
        Shared.Add(baseMap); Shared.Add(specularMap);
        // SetPixelData fills mip level 0 from the ushort half-float array, and Apply with
        // updateMipmaps generates the rest of the chain.
        baseMap.SetPixelData(linearBaseBytes, 0); baseMap.Apply(updateMipmaps: true);
        specularMap.SetPixelData(specularBytes, 0); specularMap.Apply(updateMipmaps: true);
    }

    /// <summary>
    /// Loads a PNG below the model root into a new mip-mapped, repeating texture, tracked in
    /// Shared. Each call decodes the file again and returns a new texture, even for a path already
    /// loaded.
    /// </summary>
    private static Texture2D SurfaceTexture(string relative, bool linear) {
        // An empty or blank path throws, so a record with no texture binding fails instead of
        // yielding an empty texture.
        if (string.IsNullOrWhiteSpace(relative)) throw new System.IO.InvalidDataException("Original chest material binding missing");
        var root = Path.GetFullPath(FortniteModelLoader.ModelRoot) + Path.DirectorySeparatorChar;
        // Forward slashes in the relative path are turned into the platform separator before
        // resolving, so stored paths work on any OS.
        var path = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        // A path that resolves outside the model root, such as one with '..' segments, is rejected
        // like a missing file, and the prefix test ignores case.
        if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !File.Exists(path)) throw new System.IO.InvalidDataException("Original chest surface texture unavailable");
        // The 2x2 size is a placeholder, because LoadImage resizes the texture to the decoded
        // image's dimensions.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear) { name = Path.GetFileNameWithoutExtension(path), wrapMode = TextureWrapMode.Repeat };
        Shared.Add(texture); if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(path))) throw new System.IO.InvalidDataException("Chest source texture decoding failed");
        return texture;
    }

    /// <summary>
    /// Renders a known surface colour through probe pass 0 with five mask values and compares each
    /// result with the expected F0 lerp and smoothness. It returns a summary string or throws on
    /// the first mismatch.
    /// </summary>
    internal static string ValidateInputGpu() {
        EnsureAvailable();
        // The active render target is saved so the finally block can restore it after ReadPixels
        // changes it.
        var old = RenderTexture.active; RenderTexture target = null; Texture2D surface = null, mask = null, readback = null; Material probe = null;
        int checks = 0;
        try {
            // One-pixel float targets and linear textures let the shader's output be compared
            // directly without sRGB or 8-bit rounding.
            target = RenderTexture.GetTemporary(1, 1, 0, RenderTextureFormat.ARGBFloat, RenderTextureReadWrite.Linear);
            surface = new Texture2D(1, 1, TextureFormat.RGBAFloat, false, true);
            mask = new Texture2D(1, 1, TextureFormat.RGBAFloat, false, true);
            readback = new Texture2D(1, 1, TextureFormat.RGBAFloat, false, true);
            probe = new Material(_probe); probe.SetTexture("_SourceMask", mask);
            Color[] cases = {
                new Color(.6f, 0f, .8f, 1f), new Color(.6f, 1f, .2f, 1f), new Color(.2f, .5f, .4f, 1f),
                new Color(0f, 0f, 1f, 1f), new Color(1f, 0f, 0f, 1f)
            };
            foreach (var value in cases) {
                // The surface colour is the same for every case, so only the mask changes between
                // iterations.
                var color = new Color(.7f, .35f, .12f, 1f);
                surface.SetPixel(0, 0, color); surface.Apply();
                mask.SetPixel(0, 0, value); mask.Apply();
                // The surface texture becomes the blit source and the probe material reads the
                // mask through _SourceMask.
                Graphics.Blit(surface, target, probe, 0);
                RenderTexture.active = target; readback.ReadPixels(new Rect(0, 0, 1, 1), 0, 0); readback.Apply();
                var actual = readback.GetPixel(0, 0);
                // For mask (.6, 0, .8) the expected colour is grey .048 with alpha .2, and for
                // (.6, 1, .2) it is the surface colour (.7, .35, .12) with alpha .8.
                var expected = Color.Lerp(new Color(.08f * value.r, .08f * value.r, .08f * value.r, 1), color, value.g);
                expected.a = 1f - value.b;
                // Each channel may differ by at most 0.0001 from the expected value.
                if (Mathf.Abs(actual.r - expected.r) > 0.0001f || Mathf.Abs(actual.g - expected.g) > 0.0001f ||
                    Mathf.Abs(actual.b - expected.b) > 0.0001f || Mathf.Abs(actual.a - expected.a) > 0.0001f)
                    throw new System.InvalidOperationException("Chest material GPU source channel mapping differs from CPU oracle");
                checks++;
            }
            return "PASS chest material GPU inputs: " + checks + " source R-specular/G-metallic/B-roughness cases; linear mask; Unity BRDF remains migrated";
        } finally {
            RenderTexture.active = old;
            if (target != null) RenderTexture.ReleaseTemporary(target);
            foreach (var value in new UnityEngine.Object[] { surface, mask, readback, probe }) if (value != null) UnityEngine.Object.DestroyImmediate(value);
        }
    }

    /// <summary>
    /// Checks the probe's StyxInput pass against four fixed input pairs and expected red values,
    /// using the given curve texture as the LUT. It relies on an earlier EnsureAvailable having
    /// loaded _probe.
    /// </summary>
    internal static void ValidateStyxGpu(Texture2D curve) {
        var old = RenderTexture.active;
        var target = RenderTexture.GetTemporary(1, 1, 0, RenderTextureFormat.ARGBFloat, RenderTextureReadWrite.Linear);
        var readback = new Texture2D(1, 1, TextureFormat.RGBAFloat, false, true);
        Material probe = new Material(_probe);
        try {
            probe.SetTexture("_StyxMetalLut", curve);
            // FindPass returns -1 when the shader has no pass with that name, which is reported as
            // a missing pass.
            int pass = probe.FindPass("StyxInput");
            if (pass < 0) throw new System.InvalidOperationException("River Styx GPU probe pass is missing");
            foreach (var probeCase in new[] { (Signed: -.2f, Angle: 1f, Expected: .11000977f), (Signed: .5f, Angle: .5f, Expected: .6928711f),
                (Signed: 1f, Angle: 1f, Expected: 1f), (Signed: .25f, Angle: 0f, Expected: .6f) }) {
                float signed = probeCase.Signed, angle = probeCase.Angle, expected = probeCase.Expected;
                probe.SetVector("_StyxProbeInputs", new Vector4(signed, angle, 0f, 0f));
                // The blit source is a white texture because the pass reads its inputs from
                // _StyxProbeInputs, not from the source.
                Graphics.Blit(Texture2D.whiteTexture, target, probe, pass);
                RenderTexture.active = target; readback.ReadPixels(new Rect(0, 0, 1, 1), 0, 0); readback.Apply();
                // Only the red channel is compared, with a tolerance of 0.0002.
                if (Mathf.Abs(readback.GetPixel(0, 0).r - expected) > .0002f) throw new System.InvalidOperationException("River Styx GPU reflectance differs from the original atlas sample");
            }
        } finally {
            RenderTexture.active = old;
            RenderTexture.ReleaseTemporary(target);
            UnityEngine.Object.DestroyImmediate(readback);
            UnityEngine.Object.DestroyImmediate(probe);
        }
    }


    /// <summary>
    /// Deserialised from the Styx JSON file; MetalChannel and CurveChannel must each hold four
    /// floats, as ToVector enforces.
    /// </summary>
    [Serializable]
    private sealed class StyxParameters {
        public float[] MetalChannel { get; set; }
        public float[] CurveChannel { get; set; }
        public float MetalIntensity { get; set; }
        public string MaskTexture { get; set; }
        public bool MaskIsSrgb { get; set; }
    }
    /// <summary>
    /// Replaces every material on the model's renderer with a glow-shader copy, registered with the
    /// model's ImportedModelLifetime rather than Shared, so Release does not free them.
    /// </summary>
    internal static void ApplyGlow(GameObject model, float[] sourceTint) {
        EnsureAvailable();
        // The model must carry both an ImportedModelLifetime and a Renderer, because both are used
        // without null checks.
        var owner = model.GetComponent<ImportedModelLifetime>();
        var renderer = model.GetComponent<Renderer>();
        var originals = renderer.sharedMaterials;
        var materials = new Material[originals.Length];
        for (int i = 0; i < materials.Length; i++) {
            var material = new Material(_glow) { name = originals[i].name + " original texture / migrated blend" };
            owner.Owned.Add(material);
            // Only the two corona and scattered-sprite materials get the spikeball texture; every
            // other slot gets no texture and a clear tint.
            var textureName = originals[i].name == "M_Cherst_Corona_Combined" || originals[i].name == "M_Chest_ScatteredSprites" ? "T_Flare_Spikeball" : null;
            // sourceTint needs at least four entries and is converted from gamma to linear before
            // use.
            var tint = new Color(sourceTint[0], sourceTint[1], sourceTint[2], sourceTint[3]).linear;
            if (textureName == null) tint = Color.clear;
            else {
                var texturePath = Path.Combine(FortniteModelLoader.ModelRoot, "textures", textureName + ".png");
                if (!File.Exists(texturePath)) throw new System.IO.InvalidDataException("Original chest glow texture missing");
                // The glow texture is loaded from disk for each matching slot, not shared, and
                // each copy is owned by the model.
                var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = textureName, wrapMode = TextureWrapMode.Clamp };
                owner.Owned.Add(texture);
                if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(texturePath))) throw new System.IO.InvalidDataException("Chest glow texture failed decoding");
                material.SetTexture("_MainTex", texture);
            }
            material.SetColor("_Tint", tint);
            // The corona material samples UV channel 0, and every other slot samples channel 1.
            material.SetFloat("_UVChannel", originals[i].name == "M_Cherst_Corona_Combined" ? 0 : 1);
            materials[i] = material;
        }
        renderer.sharedMaterials = materials;
        // Shadows are turned off on both the casting and receiving side.
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
    }

    /// <summary>
    /// Clears both caches and destroys every tracked object. It also nulls the shader and singleton
    /// fields, so the next EnsureAvailable or factory call rebuilds them.
    /// </summary>
    internal static void Release() {
        SourceMasks.Clear(); Surfaces.Clear();
        // Destroy is deferred, so the objects go away at the end of the frame rather than at once.
        foreach (UnityEngine.Object value in Shared) if (value != null) UnityEngine.Object.Destroy(value);
        Shared.Clear();
        _rareSparks = null; _rareCrossFlare = null; _rareRays = null; _supplyMeshSmoke = null; _supplySpikes = null; _supplySmoke = null; _supplyFlash = null; _confetti = null; _styx = null; _probe = null; _surface = null; _glow = null;
        _rebootFlareMaterial = null; _rareSparkMaterial = null; _rebootFlareQuad = null; _confettiNormal = null;
        // Unload(false) releases the bundle while leaving assets already loaded from it alive.
        if (_bundle != null) _bundle.Unload(false); _bundle = null;
    }
}
}
