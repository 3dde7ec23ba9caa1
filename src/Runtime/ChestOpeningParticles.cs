/*
 * Plays chest-opening bursts built from JSON tracks: a point light plus camera-facing quad sprites
 * whose position, size, colour, rotation and sub-image are sampled over time. Prepare loads and
 * validates one profile per variant once, builds the shared materials and quad mesh, and caches
 * the result. Create turns a profile into a light and one renderer per remaining track. SetElapsed
 * applies the tracks for a given time, and FaceCamera orients the sprites just before each camera
 * renders. Gold and Underworld bursts run themselves in LateUpdate until Duration passes, while a
 * Rare instance from CreateRare waits for its owner to call SetElapsed.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Zorro.Core;

namespace PeakFortnite.Runtime;

internal sealed class ChestOpeningParticles : MonoBehaviour
{
    /// <summary>
    /// Values index the Profiles and Attempted arrays, so their order must match those three slots.
    /// </summary>
    private enum Variant { Rare, Gold, Underworld }
    /// <summary>
    /// Selects the material, sorting order and per-sprite shader properties, and is derived from
    /// each track's emitter name in Particle.Kind.
    /// </summary>
    private enum SpriteKind { HotCenter, Flare, Radial, Flipbook, Darken, Dust }
    internal static readonly int SubImageId = Shader.PropertyToID("_SubImage");
    internal static readonly int ColorId = Shader.PropertyToID("_ParticleColor");
    private static readonly int SizeId = Shader.PropertyToID("_ParticleSize");
    private static readonly int ParametersId = Shader.PropertyToID("_SourceParameters");
    private static readonly int AgeId = Shader.PropertyToID("_SpriteAge");
    /// <summary>
    /// Deserialized layer file; Particles[0] is the point-light track and every later entry becomes
    /// a sprite.
    /// </summary>
    private sealed class Profile { public int Version { get; set; } public Particle[] Particles { get; set; } }
    private sealed class Particle
    {
        public string Emitter { get; set; }
        public float Lifetime { get; set; }
        public float Delay { get; set; }
        public float Height { get; set; }
        public float CameraOffset { get; set; }
        public float Radius { get; set; }
        public float[] Parameters { get; set; }
        /// <summary>
        /// Each row is stride-wide: 3 columns (RGB) for the light track, and 11 for sprites, namely
        /// position 0-2, size 3-4, colour 5-8, rotation 9 in degrees and sub-image 10.
        /// </summary>
        public float[][] Samples { get; set; }
        public bool Darken { get; set; }
        /// <summary>
        /// Unlisted emitter names fall through to Flipbook, including the light track's name;
        /// Darken only matters for FlareSmall.
        /// </summary>
        public SpriteKind Kind => Emitter switch
        {
            "Empty002" => SpriteKind.HotCenter,
            "FlareSmall" => Darken ? SpriteKind.Darken : SpriteKind.Flare,
            "Empty004" or "Glow" => SpriteKind.Radial,
            "Empty006" or "FlareBig" => SpriteKind.Flare,
            "NE_SandSmoke" => SpriteKind.Dust,
            _ => SpriteKind.Flipbook
        };
        /// <summary>
        /// Rejects a track unless its name matches the expected slot, every scalar is in range, and
        /// Parameters and all 129 sample rows are present, finite and of the given width.
        /// </summary>
        public bool Valid(string emitter, int stride) => Emitter == emitter
            && Lifetime is > 0f and <= 1.35f && Delay is >= 0f and <= .2f && Height is >= 0f and <= 1f
            && CameraOffset is >= 0f and <= 1.5f && Radius is >= 0f and <= 2.5f
            && Parameters?.Length == 4 && Parameters.All(ChestReplacement.Finite)
            && Samples?.Length == 129 && Samples.All(row => row != null && row.Length == stride && row.All(ChestReplacement.Finite));
    }
    /// <summary>
    /// Cached validated profile per variant; null when never prepared or when loading failed.
    /// </summary>
    private static readonly Profile[] Profiles = new Profile[3];
    /// <summary>
    /// Set before the first load, so a missing or invalid file is tried once and then keeps
    /// returning null until Release.
    /// </summary>
    private static readonly bool[] Attempted = new bool[3];
    /// <summary>
    /// Shared across all instances and variants; created in Prepare and dropped by Release.
    /// </summary>
    private static Material _hotCenter, _flare, _flipbook, _radial, _darken, _dust;
    private static Mesh _quad;
    /// <summary>
    /// Per-track runtime state; Position is the world centre computed in SetElapsed and read by
    /// FaceCamera.
    /// </summary>
    private sealed class Sprite { public Particle Particle; public MeshRenderer Renderer; public Vector3 Position; public float Rotation; public Vector2 Pivot; }
    private Sprite[] _sprites;
    private Profile _definition;
    /// <summary>
    /// Reused for every sprite each frame and cleared before each use so values never carry from
    /// one sprite to the next.
    /// </summary>
    private readonly MaterialPropertyBlock _properties = new();
    /// <summary>
    /// True for bursts from Play, which advance and destroy themselves; false for Rare instances
    /// driven by their owner.
    /// </summary>
    private bool _standalone;
    private float _started;
    internal Light PointLight { get; private set; }
    internal Renderer HotCenter => Surface(SpriteKind.HotCenter);
    internal Renderer Flare => Surface(SpriteKind.Flare);
    internal Renderer RadialGlow => Surface(SpriteKind.Radial);
    internal Renderer Darken => Surface(SpriteKind.Darken);
    internal Renderer Dust => Surface(SpriteKind.Dust);
    /// <summary>
    /// Returns the first sprite of that kind, or null when the variant has none, such as HotCenter
    /// in Underworld.
    /// </summary>
    private Renderer Surface(SpriteKind kind) => _sprites.FirstOrDefault(sprite => sprite.Particle.Kind == kind)?.Renderer;
    internal int ActiveFlipbooks { get; private set; }
    internal int ActiveDust { get; private set; }
    /// <summary>
    /// Follows the Rare layout, where sprites 0 and 1 are the hot centre and flare and the ten
    /// flipbooks follow, so index 0 to 9 maps to sprites 2 to 11.
    /// </summary>
    internal Renderer Flipbook(int index) => _sprites[index + 2].Renderer;
    internal float Duration { get; private set; }
    internal static void PrepareRare() => Prepare(Variant.Rare);
    internal static void PrepareGold() => Prepare(Variant.Gold);
    internal static void PrepareUnderworld() => Prepare(Variant.Underworld);
    /// <summary>
    /// Loads, validates and caches the profile for a variant, returning null on any failure; the
    /// expected emitter list fixes the track count and order, giving 13 tracks for Rare, 4 for Gold
    /// and 15 for Underworld.
    /// </summary>
    private static Profile Prepare(Variant variant)
    {
        int index = (int)variant;
        if (Attempted[index]) return Profiles[index];
        Attempted[index] = true;
        try
        {
            string[] expected = variant switch {
                Variant.Rare => new[] { "Empty" }.Concat(new[] { "Empty002", "Empty006" }).Concat(Enumerable.Repeat("Empty007", 10)).ToArray(),
                Variant.Gold => new[] { "Empty", "Empty002", "Empty004", "Empty006" },
                _ => new[] { "Light", "FlareSmall", "FlareSmall", "Glow", "FlareBig" }.Concat(Enumerable.Repeat("NE_SandSmoke", 10)).ToArray()
            };
            string name = variant.ToString().ToLowerInvariant() + "-opening-layers.json";
            // The file sits in a chests folder beside the model root, for example
            // gold-opening-layers.json.
            Profile profile = JsonConvert.DeserializeObject<Profile>(File.ReadAllText(Path.Combine(FortniteModelLoader.ModelRoot, "..", "chests", name)));
            Particle[] particles = profile?.Particles;
            // The light track uses stride 3 and the rest 11; the sub-image range check skips the
            // light track because it has only three columns, and Underworld requires the first
            // FlareSmall to be a plain flare and the second a darkening one.
            if (profile?.Version != 1 || particles?.Length != expected.Length
                || particles.Where((p, i) => p == null || !p.Valid(expected[i], i == 0 ? 3 : 11)).Any()
                || particles[0].Radius <= 0f
                || particles.Skip(1).Any(p => p.Kind == SpriteKind.Flipbook && p.Samples.Any(row => row[10] < 0f || row[10] > 63f))
                || variant == Variant.Underworld && (!particles[2].Darken || particles[1].Darken))
                throw new InvalidDataException("Invalid source chest opening tracks");
            (_hotCenter, _quad) = ChestSourceMaterials.RebootFlare(true);
            _flare ??= ChestSourceMaterials.MakeRareOpeningSprite(false);
            // Rare uses flipbooks and no radial glow; Gold and Underworld use the radial glow
            // instead.
            if (variant == Variant.Rare) _flipbook ??= ChestSourceMaterials.MakeRareOpeningSprite(true);
            else _radial ??= ChestSourceMaterials.MakeRareRadialGlow(new Vector4(1.68f, 0f, .2f, 1f), 1.338073f);
            if (variant == Variant.Underworld)
            {
                _darken ??= ChestSourceMaterials.MakeUnderworldOpeningSprite(false);
                _dust ??= ChestSourceMaterials.MakeUnderworldOpeningSprite(true);
            }
            Profiles[index] = profile;
        }
        catch (Exception ex)
        {
            // The failure is logged and swallowed; Profiles[index] stays null so callers skip the
            // effect.
            Debug.LogWarning("Chest opening layers unavailable: " + ex.Message);
        }
        return Profiles[index];
    }
    internal static ChestOpeningParticles PlayGold(Transform source) => Play(source, Variant.Gold);
    internal static ChestOpeningParticles PlayUnderworld(Transform source) => Play(source, Variant.Underworld);
    /// <summary>
    /// Builds a self-running burst at the source; Underworld ignores the source rotation and stays
    /// world-aligned.
    /// </summary>
    private static ChestOpeningParticles Play(Transform source, Variant variant)
    {
        Profile definition = Prepare(variant);
        if (definition == null) return null;
        GameObject root = new(variant + " chest opening burst");
        root.transform.SetPositionAndRotation(source.position, variant == Variant.Underworld ? Quaternion.identity : source.rotation);
        try
        {
            ChestOpeningParticles particles = Create(root, definition, variant);
            particles._standalone = true;
            particles._started = Time.time;
            // Applies frame zero at once so the renderers start with their correct enabled states
            // and properties rather than defaults.
            particles.SetElapsed(0f);
            return particles;
        }
        catch (Exception ex)
        {
            // Deactivating first hides the half-built object immediately, since Destroy only takes
            // effect at the end of the frame.
            root.SetActive(false);
            UnityEngine.Object.Destroy(root);
            Debug.LogWarning(variant + " chest opening burst unavailable: " + ex.Message);
            return null;
        }
    }
    /// <summary>
    /// Attaches a Rare instance to the caller's object; it does not advance itself, so the caller
    /// must call SetElapsed and Stop.
    /// </summary>
    internal static ChestOpeningParticles CreateRare(GameObject root)
    {
        Profile definition = Prepare(Variant.Rare);
        return definition == null ? null : Create(root, definition, Variant.Rare);
    }
    private static ChestOpeningParticles Create(GameObject root, Profile profile, Variant variant)
    {
        ChestOpeningParticles particles = root.AddComponent<ChestOpeningParticles>();
        particles._definition = profile;
        GameObject lightObject = new("Chest opening point light");
        lightObject.transform.SetParent(root.transform, false);
        // The light is raised by the light track's Height in world space.
        lightObject.transform.position = root.transform.position + Vector3.up * profile.Particles[0].Height;
        particles.PointLight = lightObject.AddComponent<Light>();
        particles.PointLight.type = LightType.Point;
        particles.PointLight.shadows = LightShadows.None;
        // Radius is validated to be positive, so the range is never zero.
        particles.PointLight.range = profile.Particles[0].Radius;
        particles._sprites = new Sprite[profile.Particles.Length - 1];
        for (int i = 0; i < particles._sprites.Length; i++)
        {
            Particle definition = profile.Particles[i + 1];
            GameObject spriteObject = new("Chest opening " + definition.Emitter);
            spriteObject.transform.SetParent(root.transform, false);
            spriteObject.AddComponent<MeshFilter>().sharedMesh = _quad;
            MeshRenderer renderer = spriteObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = definition.Kind switch {
                SpriteKind.HotCenter => _hotCenter,
                SpriteKind.Radial => _radial,
                SpriteKind.Flare => _flare,
                SpriteKind.Darken => _darken,
                SpriteKind.Dust => _dust,
                _ => _flipbook
            };
            // Underworld layering puts dust at the back, then flare, darkening and radial glow,
            // with everything else on top.
            if (variant == Variant.Underworld) renderer.sortingOrder = definition.Kind switch {
                SpriteKind.Dust => -5,
                SpriteKind.Flare => 10,
                SpriteKind.Darken => 13,
                SpriteKind.Radial => 15,
                _ => 20
            };
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            particles._sprites[i] = new Sprite
            {
                Particle = definition,
                Renderer = renderer,
                Pivot = definition.Kind == SpriteKind.Flare ? new Vector2(.01f, -.02f) : Vector2.zero
            };
            // Radial sprites keep unit scale and get their size through the property block, so the
            // bounds are widened to the largest sampled size plus the camera offset to keep the
            // renderer from being culled. For example, CameraOffset 0.5 and a largest size
            // magnitude of 2 give a cube of side 2*(0.5+1)=3.
            if (definition.Kind == SpriteKind.Radial)
                renderer.localBounds = new Bounds(Vector3.zero, Vector3.one * 2f * (definition.CameraOffset + definition.Samples.Max(row => new Vector2(row[3], row[4]).magnitude) * .5f));
        }
        // Latest end time over all tracks, the light included; a track with Delay 0.2 and Lifetime
        // 1.3 makes Duration at least 1.5.
        particles.Duration = profile.Particles.Max(p => p.Delay + p.Lifetime);
        return particles;
    }
    /// <summary>
    /// Poses the light and every sprite for a time in seconds since the burst began; tracks outside
    /// their window are disabled rather than clamped.
    /// </summary>
    internal void SetElapsed(float elapsed)
    {
        Particle point = _definition.Particles[0];
        // The light track ignores its Delay and always starts at zero.
        PointLight.enabled = elapsed < point.Lifetime;
        if (PointLight.enabled)
        {
            ReadSamples(point, elapsed, out float[] first, out float[] second, out float fraction);
            Vector3 color = Vector3.LerpUnclamped(new(first[0], first[1], first[2]), new(second[0], second[1], second[2]), fraction);
            float max = Mathf.Max(color.x, Mathf.Max(color.y, color.z));
            // The largest channel of the HDR sample sets the intensity, and the colour is
            // normalised to it: (2000, 1000, 0) gives intensity 0.2 and colour (1, 0.5, 0). A
            // black sample keeps the previous colour.
            PointLight.intensity = max * .0001f;
            if (max > 0f) PointLight.color = new Color(color.x / max, color.y / max, color.z / max);
        }
        ActiveFlipbooks = ActiveDust = 0;
        for (int spriteIndex = 0; spriteIndex < _sprites.Length; spriteIndex++)
        {
            Sprite sprite = _sprites[spriteIndex];
            Particle particle = sprite.Particle;
            float age = elapsed - particle.Delay;
            // The visible window is [Delay, Delay+Lifetime); Delay 0.1 and Lifetime 0.5 show the
            // sprite from 0.1 up to but not at 0.6.
            sprite.Renderer.enabled = age >= 0f && age < particle.Lifetime;
            if (!sprite.Renderer.enabled) continue;
            SpriteKind kind = particle.Kind;
            if (kind == SpriteKind.Flipbook) ActiveFlipbooks++;
            if (kind == SpriteKind.Dust) ActiveDust++;
            ReadSamples(particle, age, out float[] start, out float[] stop, out float lerp);
            // Sample offsets are added in world space to the root position, so the root's rotation
            // does not turn them.
            sprite.Position = transform.position + Vector3.LerpUnclamped(new(start[0], start[1], start[2]), new(stop[0], stop[1], stop[2]), lerp);
            float x = Mathf.LerpUnclamped(start[3], stop[3], lerp), y = Mathf.LerpUnclamped(start[4], stop[4], lerp);
            sprite.Rotation = Mathf.LerpUnclamped(start[9], stop[9], lerp);
            _properties.Clear();
            _properties.SetVector(ColorId, Vector4.LerpUnclamped(new(start[5], start[6], start[7], start[8]), new(stop[5], stop[6], stop[7], stop[8]), lerp));
            // Radial sprites are placed here; all other kinds are positioned in FaceCamera.
            if (kind == SpriteKind.Radial)
            {
                sprite.Renderer.transform.position = sprite.Position;
                _properties.SetVector(SizeId, new Vector4(x, y, 0f, 0f));
            }
            else sprite.Renderer.transform.localScale = new Vector3(x, y, 1f);
            if (kind == SpriteKind.HotCenter) _properties.SetVector(RebootClosingFlash.Flicker, new Vector4(1f, 1f, 0f, 0f));
            else if (kind is SpriteKind.Flare or SpriteKind.Flipbook or SpriteKind.Dust)
            {
                float[] p = particle.Parameters;
                _properties.SetVector(ParametersId, new Vector4(p[0], p[1], p[2], p[3]));
                if (kind == SpriteKind.Dust) _properties.SetFloat(AgeId, age / particle.Lifetime);
                else _properties.SetFloat(SubImageId, kind == SpriteKind.Flipbook ? Mathf.Floor(Mathf.LerpUnclamped(start[10], stop[10], lerp)) : -1f);
            }
            sprite.Renderer.SetPropertyBlock(_properties);
        }
    }
    /// <summary>
    /// Maps time onto the sample rows and returns the neighbouring pair and blend factor. At half
    /// of Lifetime, 0.5*129=64.5 gives rows 64 and 65 with fraction 0.5; at or past the end both
    /// rows clamp to 128 with fraction 0.
    /// </summary>
    private static void ReadSamples(Particle particle, float elapsed, out float[] a, out float[] b, out float fraction)
    {
        float timed = Mathf.Clamp(elapsed / particle.Lifetime * particle.Samples.Length, 0f, particle.Samples.Length - 1);
        int i = (int)timed;
        a = particle.Samples[i];
        b = particle.Samples[Math.Min(i + 1, particle.Samples.Length - 1)];
        fraction = timed - i;
    }
    /// <summary>
    /// Runs before each camera renders, so every camera sees the sprites facing it.
    /// </summary>
    private void FaceCamera(ScriptableRenderContext context, Camera camera)
    {
        if (_sprites == null) return;
        RebootRefractionCamera.RequireSceneTextures(camera, false);
        Quaternion rotation = camera.transform.rotation;
        foreach (Sprite sprite in _sprites) if (sprite.Renderer.enabled && sprite.Particle.Kind != SpriteKind.Radial)
        {
            Vector3 toCamera = (camera.transform.position - sprite.Position).normalized;
            // Uses the camera's own rotation so the quads lie in the view plane, then rolls them
            // by the sampled angle.
            Quaternion spriteRotation = rotation * Quaternion.AngleAxis(-sprite.Rotation, Vector3.forward);
            Vector3 local = Vector3.Scale(sprite.Pivot, sprite.Renderer.transform.localScale);
            // Each sprite is pulled toward the camera by CameraOffset and shifted by its rotated,
            // scaled pivot.
            sprite.Renderer.transform.SetPositionAndRotation(sprite.Position + toCamera * sprite.Particle.CameraOffset + spriteRotation * local, spriteRotation);
        }
    }
    /// <summary>
    /// Paired with OnDisable so a disabled or destroyed burst stops receiving camera callbacks.
    /// </summary>
    private void OnEnable() => RenderPipelineManager.beginCameraRendering += FaceCamera;
    private void OnDisable() => RenderPipelineManager.beginCameraRendering -= FaceCamera;
    private void LateUpdate()
    {
        if (!_standalone) return;
        float elapsed = Time.time - _started;
        if (elapsed >= Duration) Stop();
        else SetElapsed(elapsed);
    }
    internal void Stop()
    {
        // SetActive(false) runs OnDisable right away, unhooking FaceCamera and hiding the burst
        // before the deferred Destroy.
        gameObject.SetActive(false);
        UnityEngine.Object.Destroy(gameObject);
    }
    /// <summary>
    /// Forgets the cached profiles, attempts and materials so the next Prepare reloads the files
    /// and rebuilds the materials.
    /// </summary>
    internal static void Release()
    {
        Array.Clear(Profiles, 0, Profiles.Length);
        Array.Clear(Attempted, 0, Attempted.Length);
        _dust = _darken = _radial = _flipbook = _flare = _hotCenter = null;
        _quad = null;
    }
}
