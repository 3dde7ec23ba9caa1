/*
 * Plays a one-shot supply-crate opening effect driven by a JSON catalog of keyframe tracks and
 * random ranges. PrepareProfile reads and validates the catalog once into static definitions. The
 * Warm methods expose model names and deferred material builders from those definitions. Play
 * creates a root object on the crate, spawns wall panels, wood chips, an impact flash, sprite
 * smoke, flash spikes and mesh smoke puffs under it, and poses them at time zero. Each LateUpdate
 * recomputes every piece from the seconds since Play rather than stepping stored state, and the
 * root destroys itself once no piece reports itself alive. Catalog values are in centimetres in a
 * source axis order that the code remaps to metres and Unity axes, and Release drops the static
 * caches so the next use reloads the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PeakFortnite.Runtime;
using UnityEngine;
using UnityEngine.Rendering;

namespace PeakFortnite.Runtime;

/// <summary>
/// Static fields hold the catalog and the shared materials used by every burst. Instance fields
/// hold the spawned objects and random draws of one playing burst.
/// </summary>
internal sealed class SupplyChestBurst : MonoBehaviour
{
    /// <summary>
    /// Keyframe track with evenly spaced frames, sampled by mapping an input time to a fractional
    /// frame index and interpolating linearly.
    /// </summary>
    private sealed class Track
    {
        /// <summary>
        /// Frames laid out back to back, EntryStride floats per frame.
        /// </summary>
        public float[] Values { get; set; }
        public int EntryStride { get; set; }
        /// <summary>
        /// Frames per unit of input time, applied after TimeBias is subtracted. A scale of zero
        /// pins sampling to the first frame.
        /// </summary>
        public float TimeScale { get; set; }
        public float TimeBias { get; set; }

        /// <summary>
        /// Requires between one and maximum whole frames of finite values and a non-negative scale.
        /// For example, stride 3 with maximum 32 accepts lengths 3, 6 and so on up to 96.
        /// </summary>
        internal bool Valid(int stride, int maximum = 32)
            => EntryStride == stride && Values != null && Values.Length >= stride && Values.Length <= stride * maximum &&
               Values.Length % stride == 0 && Values.All(ChestReplacement.Finite) &&
               ChestReplacement.Finite(TimeScale) && ChestReplacement.Finite(TimeBias) &&
               TimeScale >= 0;

        /// <summary>
        /// With Values [0, 10, 20, 30] at stride 1, TimeScale 3 and TimeBias 0, time 0.5 gives
        /// frame 1.5, so the result is 15. Times past the end clamp to the last frame (30), and a
        /// one-frame track returns its single value because frames is 0.
        /// </summary>
        internal float Sample(float time, int axis = 0)
        {
            var frames = Values.Length / EntryStride - 1;
            var frame = Mathf.Clamp((time - TimeBias) * TimeScale, 0, frames);
            var lower = Mathf.FloorToInt(frame);
            // Keeps the upper index in range when frame lands exactly on the last frame.
            var upper = Mathf.Min(lower + 1, frames);
            var a = Values[lower * EntryStride + axis];
            var b = Values[upper * EntryStride + axis];
            return Mathf.Lerp(a, b, frame - lower);
        }

        /// <summary>
        /// Reads axes 0 to 2, so the track must have stride 3 or more. Every caller validates such
        /// tracks with stride 3.
        /// </summary>
        internal Vector3 Vector(float time)
            => new(Sample(time), Sample(time, 1), Sample(time, 2));
    }

    /// <summary>
    /// One wall panel: a model, a lifetime, and position, scale and spin over that lifetime.
    /// </summary>
    private sealed class PanelDefinition
    {
        public string Name { get; set; }
        public string Model { get; set; }
        public float Lifetime { get; set; }
        public float[] InitialScale { get; set; }
        public float MaxDistance { get; set; }
        public float ScaleSwitchDistance { get; set; }
        public float[] AlternateScale { get; set; }
        public float[] InitialRotationTurns { get; set; }
        public float[] RotationTurnsPerSecond { get; set; }
        public Track LocationCm { get; set; }
        public Track ScaleOverLife { get; set; }

        private static bool VectorValid(float[] value)
            => value != null && value.Length == 3 && value.All(ChestReplacement.Finite);

        /// <summary>
        /// Lifetime must lie in (0, 1] seconds, and MaxDistance in [0, 120], where 0 means no
        /// distance limit (see InLod). An alternate scale also requires a switch distance strictly
        /// between 0 and MaxDistance. LocationCm is required, while ScaleOverLife is optional.
        /// </summary>
        internal bool Valid()
            => Model is "SM_SupplyDrop2_Wall1" or "SM_SupplyDrop2_Wall2" &&
               ChestReplacement.Finite(Lifetime) && Lifetime > 0 && Lifetime <= 1 &&
               VectorValid(InitialScale) && VectorValid(InitialRotationTurns) && VectorValid(RotationTurnsPerSecond) &&
               MaxDistance is >= 0 and <= 120 && (AlternateScale == null ||
               VectorValid(AlternateScale) && ScaleSwitchDistance > 0 && ScaleSwitchDistance < MaxDistance) &&
               (LocationCm?.Valid(3, 32) ?? false) && (ScaleOverLife == null || ScaleOverLife.Valid(3, 32));
    }

    /// <summary>
    /// Root of the JSON file. PrepareProfile accepts only Version 2.
    /// </summary>
    private sealed class Catalog
    {
        public int Version { get; set; }
        public PanelDefinition[] Panels { get; set; }
        public ChipDefinition[] Chips { get; set; }
        public FlashDefinition Flash { get; set; }
        public SmokeDefinition Smoke { get; set; }
        public SpikeDefinition Spikes { get; set; }
        public MeshSmokeDefinition[] MeshSmoke { get; set; }
    }

    /// <summary>
    /// Single impact flash mesh with size and fade tracks driven by normalised age, plus the
    /// colours and radius baked into its shared material.
    /// </summary>
    private sealed class FlashDefinition
    {
        public string Model { get; set; }
        public float Lifetime { get; set; }
        public float[] LocationCm { get; set; }
        public Initial Size { get; set; }
        public Initial RotationTurns { get; set; }
        public Track SizeOverLife { get; set; }
        public Track FadeOut { get; set; }
        public float RadiusCm { get; set; }
        public float EmissivePrescale { get; set; }
        public float CameraOffsetCm { get; set; }
        public float[] DarkRgb { get; set; }
        public float[] LightRgb { get; set; }

        private static bool VectorValid(float[] values)
            => values != null && values.Length == 3 && values.All(ChestReplacement.Finite);

        /// <summary>
        /// SizeOverLife is a 3-wide track and FadeOut is a 1-wide track. Size and RotationTurns may
        /// each be a fixed vector or a min/max pair.
        /// </summary>
        internal bool Valid()
            => Model == "SM_ImpactMesh" && ChestReplacement.Finite(Lifetime) && Lifetime > 0 && Lifetime <= 1 &&
               VectorValid(LocationCm) && (Size?.Valid(3) ?? false) && (RotationTurns?.Valid(3) ?? false) &&
               (SizeOverLife?.Valid(3) ?? false) && (FadeOut?.Valid(1) ?? false) &&
               ChestReplacement.Finite(CameraOffsetCm) && VectorValid(DarkRgb) && VectorValid(LightRgb) &&
               ChestReplacement.Finite(RadiusCm) && RadiusCm > 0 &&
               ChestReplacement.Finite(EmissivePrescale) && EmissivePrescale > 0;
    }

    /// <summary>
    /// Random start value: either exactly `stride` fixed floats, or a min block followed by a max
    /// block of `stride` floats each.
    /// </summary>
    private sealed class Initial
    {
        public float[] Values { get; set; }
        public bool Extreme { get; set; }

        /// <summary>
        /// Accepts only a length of stride or twice stride, so Sample never reads outside the
        /// array.
        /// </summary>
        internal bool Valid(int stride)
            => Values is { Length: var length } && (length == stride || length == stride * 2) && Values.All(ChestReplacement.Finite);

        /// <summary>
        /// With stride 1 and Values [0.5, 1.0], a blend of 0.25 gives 0.625. When Extreme is set,
        /// the blend is 0 or 1, so the result is one endpoint. A fixed value ignores the random
        /// source and draws nothing.
        /// </summary>
        internal float Sample(System.Random random, int stride, int axis = 0)
        {
            if (Values.Length == stride) return Values[axis];
            var blend = Extreme ? random.Next(2) : (float)random.NextDouble();
            return Mathf.Lerp(Values[axis], Values[axis + stride], blend);
        }

        /// <summary>
        /// Each axis draws its own blend, so the three components of a ranged value vary
        /// independently rather than along one line.
        /// </summary>
        internal Vector3 Vector(System.Random random)
            => new(Sample(random, 3), Sample(random, 3, 1), Sample(random, 3, 2));
    }

    /// <summary>
    /// One wood-chip emitter: burst keys decide how many chips spawn and when, and the Initial
    /// ranges give each chip its own kinematics.
    /// </summary>
    private sealed class ChipDefinition
    {
        public string Name { get; set; }
        public bool LocalSpace { get; set; }
        public bool WorldVelocity { get; set; }
        public float MaxDistance { get; set; }
        public BurstKey[] Bursts { get; set; }
        public Initial Lifetime { get; set; }
        public Initial LocationCm { get; set; }
        public float HemisphereRadiusCm { get; set; }
        public float HemisphereVelocityScale { get; set; }
        public Initial VelocityCm { get; set; }
        public Initial AccelerationCm { get; set; }
        public Initial Size { get; set; }
        public Initial RotationTurns { get; set; }
        public Initial RotationRate { get; set; }
        public Track Opacity { get; set; }
        public Track Shrink { get; set; }

        /// <summary>
        /// Accepts one or two bursts of 1 to 8 chips starting within 0.2 s. A CountLow of -1 means
        /// a fixed count; otherwise CountLow must lie in [0, Count]. Lifetimes must lie in (0,
        /// 1.3]. Each null check comes before the matching Values access, so the &amp;&amp;
        /// short-circuit prevents a null dereference.
        /// </summary>
        internal bool Valid()
            => Name is "ChipsLight" or "WoodChipsMesh" && MaxDistance is >= 0 and <= 120 &&
               Bursts is { Length: > 0 and <= 2 } && Bursts.All(k => k != null && k.Count is > 0 and <= 8 &&
               (k.CountLow == -1 || k.CountLow >= 0 && k.CountLow <= k.Count) &&
               ChestReplacement.Finite(k.Time) && k.Time >= 0 && k.Time <= 0.2f) &&
               (Lifetime?.Valid(1) ?? false) && Lifetime.Values.All(t => t > 0 && t <= 1.3f) &&
               (LocationCm?.Valid(3) ?? false) && (VelocityCm?.Valid(3) ?? false) && (AccelerationCm?.Valid(3) ?? false) &&
               (Size?.Valid(3) ?? false) && (RotationTurns?.Valid(3) ?? false) && (RotationRate?.Valid(3) ?? false) &&
               ChestReplacement.Finite(HemisphereRadiusCm) && HemisphereRadiusCm >= 0 && ChestReplacement.Finite(HemisphereVelocityScale) &&
               (Opacity?.Valid(1) ?? false) && (Shrink == null || Shrink.Valid(3));
    }

    /// <summary>
    /// Count is the chip count, or the upper end of an inclusive range when CountLow is not -1.
    /// Time is the delay in seconds after Play.
    /// </summary>
    private sealed class BurstKey
    {
        public int Count { get; set; }
        public int CountLow { get; set; }
        public float Time { get; set; }
    }

    /// <summary>
    /// Spawn-time state of one chip. Position and Velocity are in the root's local space when the
    /// definition is LocalSpace, and otherwise in world space.
    /// </summary>
    private sealed class Chip
    {
        internal ChipDefinition Definition;
        internal Transform Transform;
        internal Renderer Renderer;
        internal Vector3 Position, Velocity, Acceleration, Size, Rotation, RotationRate;
        internal Quaternion SpawnRotation;
        internal float Start, Lifetime;
    }

    private sealed class Panel
    {
        internal PanelDefinition Definition;
        internal Transform Transform;
        internal Vector3 InitialScale;
    }

    /// <summary>
    /// One mesh smoke puff group. Tone and Brightness are AnimationCurves built from the key arrays
    /// on first spawn.
    /// </summary>
    private sealed class MeshSmokeDefinition
    {
        public string Name { get; set; }
        public float MaxDistance { get; set; }
        public BurstKey Burst { get; set; }
        public Initial Lifetime { get; set; }
        public Initial Size { get; set; }
        public Track SizeOverLife { get; set; }
        public float[] OriginCm { get; set; }
        public float RadiusCm { get; set; }
        public float HeightCm { get; set; }
        public Initial VelocityScale { get; set; }
        public Initial VelocityCm { get; set; }
        public Initial AccelerationCm { get; set; }
        public float Drag { get; set; }
        public Initial Rotation { get; set; }
        public Initial RotationRate { get; set; }
        public Track Color { get; set; }
        public Track Alpha { get; set; }
        public Initial NoiseScale { get; set; }
        public float[][] ToneKeys { get; set; }
        public float NoiseDrift { get; set; }
        public float[][] BrightnessKeys { get; set; }
        public float Clip { get; set; }
        public float Prescale { get; set; }
        internal AnimationCurve Tone;
        internal AnimationCurve Brightness;

        /// <summary>
        /// Needs 2 to 8 keys, each [time, value, inTangent, outTangent] in Keyframe order, with
        /// strictly increasing times.
        /// </summary>
        private static bool KeysValid(float[][] keys)
            => keys is { Length: >= 2 and <= 8 } && keys.All(k => k != null && k.Length == 4 &&
               k.All(ChestReplacement.Finite)) && keys.Zip(keys.Skip(1), (a, b) => a[0] < b[0]).All(increasing => increasing);

        /// <summary>
        /// The burst must be a fixed count of 1 to 20 (CountLow -1) at time 0, because
        /// SpawnMeshSmoke spawns exactly Count puffs at once. SizeOverLife may hold up to 64
        /// frames.
        /// </summary>
        internal bool Valid()
            => Name is "SmokeOut" or "SmokeUP" && MaxDistance > 0 && MaxDistance <= 120 &&
               Burst is { Count: >= 1 and <= 20, CountLow: -1, Time: 0 } &&
               (Lifetime?.Valid(1) ?? false) && Lifetime.Values.All(t => t > 0 && t <= 1) &&
               (Size?.Valid(3) ?? false) && (SizeOverLife?.Valid(3, 64) ?? false) && OriginCm is { Length: 3 } && OriginCm.All(ChestReplacement.Finite) &&
               RadiusCm is > 0 and <= 1000 && HeightCm is >= 0 and <= 1000 &&
               (VelocityScale?.Valid(1) ?? false) && (VelocityCm?.Valid(3) ?? false) &&
               (AccelerationCm?.Valid(3) ?? false) && Drag is >= 0 and <= 10 &&
               (Rotation?.Valid(3) ?? false) && (RotationRate?.Valid(3) ?? false) &&
               (Color?.Valid(3) ?? false) && (Alpha?.Valid(1) ?? false) &&
               (NoiseScale?.Valid(1) ?? false) && NoiseScale.Values.All(v => v > 0) &&
               ChestReplacement.Finite(NoiseDrift) && KeysValid(ToneKeys) && KeysValid(BrightnessKeys) &&
               Clip > 0 && Clip <= 1 && Prescale is > 0 and <= 10;

        /// <summary>
        /// The ??= builds each curve once per definition object. The curves then stay cached until
        /// Release drops the definitions.
        /// </summary>
        internal void LoadCurves()
        {
            AnimationCurve Curve(float[][] keys)
                => new(keys.Select(k => new Keyframe(k[0], k[1], k[2], k[3])).ToArray());
            Tone ??= Curve(ToneKeys);
            Brightness ??= Curve(BrightnessKeys);
        }
    }

    /// <summary>
    /// Per-puff random draws. Origin and Velocity are in the root's local space.
    /// </summary>
    private sealed class MeshPuff
    {
        internal MeshSmokeDefinition Source;
        internal Transform Transform;
        internal Renderer Renderer;
        internal Vector3 Origin, Velocity, Acceleration, Size, Rotation, RotationRate;
        internal float Lifetime, NoiseScale;
    }

    /// <summary>
    /// Camera-facing sprite smoke. Palette holds 12 colours: four time-of-day anchors of three
    /// tones each, in the order UpdateSmoke indexes them.
    /// </summary>
    private sealed class SmokeDefinition
    {
        public BurstKey Burst { get; set; }
        public Initial Lifetime { get; set; }
        public Initial SizeXcm { get; set; }
        public float[][] SizeKeys { get; set; }
        public float[] OriginCm { get; set; }
        public float RadiusCm { get; set; }
        public float HeightCm { get; set; }
        public Initial VelocityScale { get; set; }
        public float[] AccelerationCm { get; set; }
        public Initial CameraOffsetCm { get; set; }
        public float[] ColorRgb { get; set; }
        public Initial InitialAlpha { get; set; }
        public Track AlphaOverLife { get; set; }
        public Track ErodeOverLife { get; set; }
        public float FramesPerSecond { get; set; }
        public float[] Shading { get; set; }
        public float Cell { get; set; }
        public float HighlightPower { get; set; }
        public float Prescale { get; set; }
        public float[][] Palette { get; set; }

        private static bool VectorValid(float[] values, int length)
            => values != null && values.Length == length && values.All(ChestReplacement.Finite);

        /// <summary>
        /// Unlike chips, CountLow must be at least 1, because SpawnSmoke passes it straight to
        /// random.Next as an inclusive lower bound. CameraOffsetCm must lie in [0, 100], and
        /// AlphaOverLife may hold up to 64 frames.
        /// </summary>
        internal bool Valid()
            => Burst is { Count: >= 1 and <= 8, CountLow: >= 1, Time: 0 } && Burst.CountLow <= Burst.Count &&
               (Lifetime?.Valid(1) ?? false) && Lifetime.Values.All(x => x > 0 && x <= 1) &&
               (SizeXcm?.Valid(1) ?? false) && SizeXcm.Values.All(x => x > 0 && x <= 1000) &&
               SizeKeys is { Length: 2 } && SizeKeys.All(k => VectorValid(k, 4)) && SizeKeys[1][0] > SizeKeys[0][0] &&
               VectorValid(OriginCm, 3) && VectorValid(AccelerationCm, 3) &&
               RadiusCm is > 0 and <= 1000 && HeightCm is >= 0 and <= 1000 &&
               (VelocityScale?.Valid(1) ?? false) && (CameraOffsetCm?.Valid(1) ?? false) &&
               CameraOffsetCm.Values.All(x => x >= 0 && x <= 100) && (InitialAlpha?.Valid(1) ?? false) &&
               (AlphaOverLife?.Valid(1, 64) ?? false) && (ErodeOverLife?.Valid(1) ?? false) &&
               FramesPerSecond is > 0 and <= 64 && VectorValid(ColorRgb, 3) && VectorValid(Shading, 4) &&
               Cell is >= 0 and <= 1 && HighlightPower is > 0 and <= 10 && Prescale is > 0 and <= 10 &&
               Palette is { Length: 12 } && Palette.All(tone => VectorValid(tone, 3));

        /// <summary>
        /// Builds a new curve on each call. PrepareSmokeAssets caches the first result.
        /// </summary>
        internal AnimationCurve SizeCurve()
            => new(SizeKeys.Select(k => new Keyframe(k[0], k[1], k[2], k[3])).ToArray());
    }

    /// <summary>
    /// Per-sprite draws. Width is in metres, Offset is the camera push in metres, and FirstFrame is
    /// the starting flipbook frame out of 64.
    /// </summary>
    private sealed class SmokeSprite
    {
        internal Transform Transform;
        internal MeshRenderer Renderer;
        internal Vector3 Origin, Velocity;
        internal float Lifetime, Width, Alpha, Offset, FirstFrame;
    }

    /// <summary>
    /// Short-lived flash streaks thrown outward from a sphere. Size and alpha follow two-key linear
    /// curves over normalised age.
    /// </summary>
    private sealed class SpikeDefinition
    {
        public BurstKey Burst { get; set; }
        public Initial Lifetime { get; set; }
        public float[] OriginCm { get; set; }
        public float RadiusCm { get; set; }
        public Initial VelocityScale { get; set; }
        public float[] SizeCm { get; set; }
        public float[][] SizeKeys { get; set; }
        public float[][] AlphaKeys { get; set; }
        public float Prescale { get; set; }

        private static bool VectorValid(float[] values, int length)
            => values != null && values.Length == length && values.All(ChestReplacement.Finite);

        /// <summary>
        /// Exactly two keys of [time, value], with the second time greater than the first, so
        /// InverseLerp never divides by zero.
        /// </summary>
        private static bool CurveValid(float[][] keys)
            => keys is { Length: 2 } && keys.All(k => VectorValid(k, 2)) && keys[1][0] > keys[0][0];

        internal bool Valid()
            => Burst is { Count: >= 1 and <= 12, CountLow: >= 1, Time: 0 } && Burst.CountLow <= Burst.Count &&
               (Lifetime?.Valid(1) ?? false) && Lifetime.Values.All(x => x > 0 && x <= 0.3f) &&
               VectorValid(OriginCm, 3) && RadiusCm is > 0 and <= 1000 &&
               (VelocityScale?.Valid(1) ?? false) && VectorValid(SizeCm, 2) &&
               SizeCm.All(x => x > 0 && x <= 1000) && CurveValid(SizeKeys) && CurveValid(AlphaKeys) &&
               Prescale is > 0 and <= 10;

        /// <summary>
        /// With keys [[0, 1], [0.5, 0]], age 0.25 returns 0.5. InverseLerp clamps, so ages outside
        /// the key range hold the end values.
        /// </summary>
        internal static float Sample(float[][] keys, float age)
            => Mathf.Lerp(keys[0][1], keys[1][1], Mathf.InverseLerp(keys[0][0], keys[1][0], age));
    }

    /// <summary>
    /// Origin and Velocity are stored in world space, so spikes ignore later movement of the crate.
    /// </summary>
    private sealed class FlashSpike
    {
        internal MeshRenderer Renderer;
        internal Vector3 Origin, Velocity;
        internal float Lifetime;
    }

    /// <summary>
    /// Property IDs are resolved once and shared by every burst's MaterialPropertyBlock writes.
    /// </summary>
    private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
    private static readonly int FlashFade = Shader.PropertyToID("_FlashFade");
    private static readonly int MeshSmokeParams = Shader.PropertyToID("_MeshSmokeParams");
    private static readonly int MeshSmokeColor = Shader.PropertyToID("_MeshSmokeColor");
    private static readonly int SmokeParams = Shader.PropertyToID("_SmokeParams");
    private static readonly int SmokeHighlight = Shader.PropertyToID("_SmokeHighlight");
    private static readonly int SmokeMid = Shader.PropertyToID("_SmokeMid");
    private static readonly int SmokeDark = Shader.PropertyToID("_SmokeDark");
    private static readonly int SpikeParams = Shader.PropertyToID("_SpikeParams");

    /// <summary>
    /// _definitions doubles as the "catalog loaded" flag that Play and both Warm methods check.
    /// </summary>
    private static PanelDefinition[] _definitions;
    private static ChipDefinition[] _chipDefinitions;
    private static Material _chipMaterial;
    private static FlashDefinition _flashDefinition;
    private static Material _flashMaterial;
    private static MeshSmokeDefinition[] _meshSmokeDefinitions;
    private static Material _meshSmokeMaterial;
    private static SmokeDefinition _smokeDefinition;
    private static Material _smokeMaterial;
    private static Mesh _spriteQuad;
    private static AnimationCurve _smokeSizeCurve;
    private static SpikeDefinition _spikeDefinition;
    private static Material _spikeMaterial;
    /// <summary>
    /// Set before parsing, so a failed load is not retried on every call until Release clears it.
    /// </summary>
    private static bool _loadAttempted;
    private Panel[] _panels;
    private readonly List<Chip> _chips = new(18);
    private List<MeshPuff> _meshPuffs;
    /// <summary>
    /// One block is reused for every renderer. Each writer either overwrites the keys it uses or
    /// clears the block around its loop.
    /// </summary>
    private MaterialPropertyBlock _properties;
    private Renderer _flashRenderer;
    private Transform _flashTransform;
    private Vector3 _flashOrigin;
    private Vector3 _flashScale;
    private Quaternion _flashRotation;
    /// <summary>
    /// Time.time at Play. LateUpdate subtracts it to get the elapsed seconds.
    /// </summary>
    private float _started;
    private SmokeSprite[] _smoke;
    private Vector3 _smokeWorldAcceleration;
    private FlashSpike[] _spikes;

    /// <summary>
    /// Loads the catalog at most once per Release cycle. Panels and chips are mandatory, while
    /// flash, smoke, spikes and mesh smoke are each optional and independent.
    /// </summary>
    internal static void PrepareProfile()
    {
        if (_loadAttempted) return;
        _loadAttempted = true;
        try
        {
            // The JSON sits in a "chests" folder beside the model root.
            var path = Path.Combine(FortniteModelLoader.ModelRoot, "..", "chests", "supply-burst.json");
            var catalog = Newtonsoft.Json.JsonConvert.DeserializeObject<Catalog>(File.ReadAllText(path));
            // Requires exactly 5 panels and 2 chip emitters with distinct names. Any failure
            // throws to the catch, which leaves _definitions null, so Play returns null and the
            // Warm methods yield nothing.
            if (catalog?.Version != 2 || catalog.Panels?.Length != 5 || catalog.Chips?.Length != 2 ||
                catalog.Panels.Any(panel => panel == null || !panel.Valid()) || catalog.Chips.Any(chip => chip == null || !chip.Valid()) ||
                catalog.Chips[0].Name == catalog.Chips[1].Name)
                throw new InvalidDataException("Invalid supply crate burst tracks");
            // Assigned only after every mandatory check passes, so a throw never leaves half-set
            // definitions.
            _definitions = catalog.Panels;
            _chipDefinitions = catalog.Chips;
            // An invalid optional section is logged and left null, so only that part of the effect
            // is skipped. An absent section is skipped without a warning.
            if (catalog.Flash?.Valid() ?? false) _flashDefinition = catalog.Flash;
            else if (catalog.Flash != null) Debug.LogWarning("Invalid supply crate flash tracks");
            if (catalog.Smoke?.Valid() ?? false) _smokeDefinition = catalog.Smoke;
            else if (catalog.Smoke != null) Debug.LogWarning("Invalid supply crate smoke tracks");
            if (catalog.Spikes?.Valid() ?? false) _spikeDefinition = catalog.Spikes;
            else if (catalog.Spikes != null) Debug.LogWarning("Invalid supply crate spike tracks");
            // Mesh smoke is used only as a pair of valid definitions with different names.
            if (catalog.MeshSmoke is { Length: 2 } && catalog.MeshSmoke.All(s => s?.Valid() ?? false) && catalog.MeshSmoke[0].Name != catalog.MeshSmoke[1].Name)
                _meshSmokeDefinitions = catalog.MeshSmoke;
            else if (catalog.MeshSmoke != null) Debug.LogWarning("Invalid supply crate mesh smoke tracks");
        }
        catch (Exception error)
        {
            Debug.LogWarning("Supply crate opening effect unavailable: " + error.Message);
        }
    }

    /// <summary>
    /// The names of pooled models a burst will instantiate, for warming ahead of time. The chip and
    /// smoke sphere names are fixed rather than read from the catalog.
    /// </summary>
    internal static System.Collections.Generic.IEnumerable<string> WarmModelNames()
    {
        // This is an iterator, so the load happens on the first MoveNext rather than when the
        // method is called.
        PrepareProfile();
        if (_definitions == null) yield break;
        foreach (var definition in _definitions) yield return definition.Model;
        yield return "S_Wood_Chip_01";
        if (_flashDefinition != null) yield return _flashDefinition.Model;
        if (_meshSmokeDefinitions != null) yield return "S_Smoke_Sphere";
    }

    /// <summary>
    /// Deferred steps that build each shared material ahead of a burst. Every step guards with ??=
    /// or a null check, so running a step twice or before a burst creates nothing extra.
    /// </summary>
    internal static System.Collections.Generic.IEnumerable<Action> WarmMaterials(ChestSourceDefinition entry)
    {
        PrepareProfile();
        if (_definitions == null) yield break;
        if (_flashDefinition != null)
            yield return () =>
            {
                // The flash material is built from the texture of the renderer on the instance
                // that ChestModelPool.Prepare returns.
                var instance = ChestModelPool.Prepare(_flashDefinition.Model, entry);
                if (instance != null) PrepareFlashMaterial(instance.GetComponentInChildren<Renderer>(true));
            };
        // Yielded even without smoke data, because PrepareSmokeAssets returns at once in that
        // case.
        yield return PrepareSmokeAssets;
        if (_spikeDefinition != null)
            yield return () =>
            {
                // Passes the width-to-height ratio of the spike sprite. Validation keeps both
                // sizes positive, so the division is defined.
                _spikeMaterial ??= ChestSourceMaterials.MakeSupplySpikes(
                    _spikeDefinition.SizeCm[0] / _spikeDefinition.SizeCm[1], _spikeDefinition.Prescale);
            };
        if (_meshSmokeDefinitions is { Length: > 0 })
            yield return () =>
            {
                // One material serves both mesh smoke definitions. Whichever ??= runs first, here
                // or in SpawnMeshSmoke, fixes its Clip and Prescale.
                _meshSmokeMaterial ??= ChestSourceMaterials.MakeSupplyMeshSmoke(
                    _meshSmokeDefinitions[0].Clip, _meshSmokeDefinitions[0].Prescale);
            };
    }

    /// <summary>
    /// Returns null when the catalog failed to load or a mandatory piece threw. Otherwise the
    /// returned component animates itself each LateUpdate until it destroys its object.
    /// </summary>
    internal static SupplyChestBurst Play(
        Transform source, Transform parent, ChestSourceDefinition entry,
        float? observerDistance = null)
    {
        PrepareProfile();
        if (_definitions == null) return null;
        var root = new GameObject("Fortnite supply crate opening burst");
        // The root copies source's local pose under parent, so it lands on the crate when source
        // is also a child of parent.
        root.transform.SetParent(parent, false);
        root.transform.localPosition = source.localPosition;
        root.transform.localRotation = source.localRotation;
        root.transform.localScale = source.localScale;
        try
        {
            var burst = root.AddComponent<SupplyChestBurst>();
            var camera = MainCamera.instance;
            // An explicit observerDistance wins. Without a camera the distance is 0, which passes
            // every LOD test, so all pieces spawn.
            var distance = observerDistance ?? (camera == null
                ? 0f : Vector3.Distance(camera.transform.position, source.position));
            // Each panel must pass its own LOD test, and the distance also chooses its scale set.
            burst._panels = _definitions.Where(definition => InLod(distance, definition.MaxDistance))
                .Select(definition => CreatePanel(definition, root.transform, entry, distance)).ToArray();
            // Chip and panel errors reach the catch below and discard the whole burst. Flash,
            // smoke, spikes and mesh smoke catch their own errors, log them, and leave only their
            // own part out.
            burst.SpawnChips(entry, distance);
            burst.SpawnFlash(entry);
            burst.SpawnSmoke();
            burst.SpawnSpikes();
            burst.SpawnMeshSmoke(entry, distance);
            // Created before SetElapsed, which writes per-renderer properties through it. Calling
            // SetElapsed(0) poses every piece now rather than waiting for the first LateUpdate.
            burst._properties = new MaterialPropertyBlock();
            burst._started = Time.time;
            burst.SetElapsed(0);
            return burst;
        }
        catch (Exception error)
        {
            // Deactivating first hides the root at once, because Destroy takes effect only at the
            // end of the frame.
            root.SetActive(false);
            Destroy(root);
            Debug.LogWarning("Supply crate opening effect unavailable: " + error.Message);
            return null;
        }
    }

    /// <summary>
    /// A maximum of 0 means no limit. Otherwise the test is strict, so with maximum 60 a distance
    /// of 59.9 passes and 60 fails.
    /// </summary>
    private static bool InLod(float distance, float maximum) => maximum == 0 || distance < maximum;

    /// <summary>
    /// Instantiates a pooled panel model under the root and records which scale set applies at this
    /// distance.
    /// </summary>
    private static Panel CreatePanel(PanelDefinition definition, Transform parent, ChestSourceDefinition entry, float distance)
    {
        var instance = ChestModelPool.Instantiate(definition.Model, parent, entry);
        instance.name = definition.Name;
        instance.GetComponentInChildren<Renderer>().shadowCastingMode = ShadowCastingMode.Off;
        // At or beyond the switch distance the alternate scale is used. With a switch at 30, a
        // distance of 45 picks AlternateScale.
        var scale = definition.AlternateScale != null && distance >= definition.ScaleSwitchDistance
            ? definition.AlternateScale : definition.InitialScale;
        return new Panel
        {
            Definition = definition,
            Transform = instance.transform,
            InitialScale = new Vector3(scale[0], scale[1], scale[2])
        };
    }

    /// <summary>
    /// Copies the material and switches the copy to alpha-blended transparency in the transparent
    /// queue, with no depth write and no culling, so both faces of a chip show. It uses the URP
    /// Lit-style property and keyword names.
    /// </summary>
    private static Material Transparent(Material source)
    {
        var material = new Material(source) { renderQueue = 3000 };
        material.SetFloat("_Surface", 1);
        material.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
        material.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
        material.SetInt("_SrcBlendAlpha", (int)BlendMode.One);
        material.SetInt("_DstBlendAlpha", (int)BlendMode.OneMinusSrcAlpha);
        material.SetInt("_ZWrite", 0);
        material.SetInt("_Cull", (int)CullMode.Off);
        material.SetOverrideTag("RenderType", "Transparent");
        material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        return material;
    }

    /// <summary>
    /// Spawns each in-LOD emitter's burst counts of chips. The early return avoids creating an
    /// empty folder when no emitter passes LOD.
    /// </summary>
    private void SpawnChips(ChestSourceDefinition entry, float distance)
    {
        if (!_chipDefinitions.Any(definition => InLod(distance, definition.MaxDistance))) return;
        var random = new System.Random();
        var folder = new GameObject("Wood chips").transform;
        folder.SetParent(transform, false);
        foreach (var definition in _chipDefinitions.Where(definition => InLod(distance, definition.MaxDistance)))
            foreach (var burst in definition.Bursts)
            {
                // CountLow -1 keeps the fixed Count. Otherwise the upper bound is inclusive:
                // CountLow 3 with Count 5 gives 3, 4 or 5 chips.
                var count = burst.CountLow < 0 ? burst.Count : random.Next(burst.CountLow, burst.Count + 1);
                for (var item = 0; item < count; item++)
                {
                    var instance = ChestModelPool.Instantiate("S_Wood_Chip_01", folder, entry);
                    instance.name = definition.Name;
                    var renderer = instance.GetComponentInChildren<Renderer>();
                    // Built from the first chip's material and shared by every chip of every
                    // burst. Release destroys it.
                    if (_chipMaterial == null)
                    {
                        _chipMaterial = Transparent(renderer.sharedMaterial);
                        _chipMaterial.SetFloat("_Smoothness", 0);
                    }
                    renderer.sharedMaterial = _chipMaterial;
                    renderer.shadowCastingMode = ShadowCastingMode.Off;
                    // The ranges are in source axes and centimetres. Direction maps (100, 0, 50)
                    // cm to (1, 0.5, 0) m.
                    var location = Direction(definition.LocationCm.Vector(random)) * 0.01f;
                    var velocity = Direction(definition.VelocityCm.Vector(random)) * 0.01f;
                    var acceleration = Direction(definition.AccelerationCm.Vector(random)) * 0.01f;
                    // A world-space velocity on a local-space chip is turned into local space
                    // here, so it can be integrated alongside the local position.
                    if (definition.WorldVelocity && definition.LocalSpace)
                        velocity = transform.InverseTransformVector(velocity);
                    // Rejection sampling picks a point in the upper half of the unit ball: a point
                    // in the box x, z in [-1, 1] and y in [0, 1] is kept only if it lies inside
                    // the ball. The point is then scaled to the radius, offsets the spawn, and
                    // adds outward velocity.
                    if (definition.HemisphereRadiusCm > 0)
                    {
                        Vector3 direction;
                        do direction = new Vector3(
                            (float)random.NextDouble() * 2 - 1,
                            (float)random.NextDouble(),
                            (float)random.NextDouble() * 2 - 1);
                        while (direction.sqrMagnitude > 1);
                        direction *= definition.HemisphereRadiusCm * 0.01f;
                        location += direction;
                        velocity += direction * definition.HemisphereVelocityScale;
                    }
                    // Local-space chips keep local coordinates. World-space chips are moved to
                    // world at spawn and keep SpawnRotation, so their frame stays fixed if the
                    // crate later moves.
                    _chips.Add(new Chip
                    {
                        Definition = definition,
                        Transform = instance.transform,
                        Renderer = renderer,
                        Start = burst.Time,
                        Lifetime = definition.Lifetime.Sample(random, 1),
                        Position = definition.LocalSpace ? location : transform.TransformPoint(location),
                        Velocity = definition.LocalSpace || definition.WorldVelocity ? velocity : transform.TransformVector(velocity),
                        Acceleration = definition.LocalSpace
                            ? transform.InverseTransformVector(acceleration)
                            : acceleration,
                        Size = Scale(definition.Size.Vector(random)),
                        Rotation = definition.RotationTurns.Vector(random),
                        RotationRate = definition.RotationRate.Vector(random),
                        SpawnRotation = transform.rotation
                    });
                }
            }
    }

    /// <summary>
    /// Maps source axes (x, y, z) to Unity (x, z, -y), so source z becomes up.
    /// </summary>
    private static Vector3 Direction(Vector3 source)
        => new(source.x, source.z, -source.y);
    /// <summary>
    /// The same y/z swap without the sign flip, because scale factors have no direction.
    /// </summary>
    private static Vector3 Scale(Vector3 source)
        => new(source.x, source.z, source.y);
    /// <summary>
    /// Turns become degrees (1 turn = 360). Quaternion products apply right to left, so the negated
    /// x turn about right comes first, then y about forward, then z about up. For example, (0, 0,
    /// 0.25) is a 90-degree yaw.
    /// </summary>
    private static Quaternion Orientation(Vector3 turns)
        => Quaternion.AngleAxis(turns.z * 360, Vector3.up) *
           Quaternion.AngleAxis(turns.y * 360, Vector3.forward) *
           Quaternion.AngleAxis(-turns.x * 360, Vector3.right);

    /// <summary>
    /// The flash origin and rotation are fixed in world space at spawn. Only its position moves
    /// later, toward the camera.
    /// </summary>
    private void SpawnFlash(ChestSourceDefinition entry)
    {
        var definition = _flashDefinition;
        if (definition == null) return;
        GameObject instance = null;
        try
        {
            instance = ChestModelPool.Instantiate(definition.Model, transform, entry);
            instance.name = "Impact flash";
            var renderer = instance.GetComponentInChildren<Renderer>();
            PrepareFlashMaterial(renderer);
            renderer.sharedMaterial = _flashMaterial;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            var random = new System.Random();
            _flashOrigin = transform.TransformPoint(Direction(new Vector3(
                definition.LocationCm[0], definition.LocationCm[1], definition.LocationCm[2])) * 0.01f);
            _flashRotation = transform.rotation * Orientation(definition.RotationTurns.Vector(random));
            _flashScale = Scale(definition.Size.Vector(random));
            _flashTransform = instance.transform;
            _flashRenderer = renderer;
        }
        catch (Exception error)
        {
            if (instance != null)
            {
                instance.SetActive(false);
                Destroy(instance);
            }
            Debug.LogWarning("Supply crate flash unavailable: " + error.Message);
        }
    }

    /// <summary>
    /// Builds the shared flash material once from the first renderer's base texture and the catalog
    /// colours, with the radius converted to metres.
    /// </summary>
    private static void PrepareFlashMaterial(Renderer renderer)
    {
        if (_flashMaterial != null) return;
        var definition = _flashDefinition;
        static Vector4 Rgb(float[] rgb) => new(rgb[0], rgb[1], rgb[2], 0);
        _flashMaterial = ChestSourceMaterials.MakeSupplyFlash(renderer.sharedMaterial.GetTexture("_BaseMap") as Texture2D,
            Rgb(definition.DarkRgb), Rgb(definition.LightRgb),
            definition.RadiusCm * 0.01f, definition.EmissivePrescale);
    }

    /// <summary>
    /// Returns whether the flash is still alive and hides it once its lifetime has passed. The
    /// tracks are sampled with normalised age from 0 to 1, not seconds.
    /// </summary>
    private bool UpdateFlash(float elapsed)
    {
        if (_flashTransform == null) return false;
        var definition = _flashDefinition;
        var active = elapsed < definition.Lifetime;
        _flashTransform.gameObject.SetActive(active);
        if (!active) return false;
        var age = Mathf.Clamp01(elapsed / definition.Lifetime);
        var origin = _flashOrigin;
        // Moves the flash CameraOffsetCm toward the current camera each frame. An offset of 50
        // moves it 0.5 m along the line to the camera.
        if (MainCamera.instance != null)
            origin += (MainCamera.instance.transform.position - origin).normalized *
                (definition.CameraOffsetCm * 0.01f);
        _flashTransform.SetPositionAndRotation(origin, _flashRotation);
        // The spawn size is multiplied by the size track per axis, after the same y/z swap used
        // for other scale values.
        _flashTransform.localScale = Vector3.Scale(_flashScale,
            Scale(definition.SizeOverLife.Vector(age)));
        // Clearing before and after keeps this renderer's block to the fade value alone.
        _properties.Clear();
        _properties.SetFloat(FlashFade, Mathf.Clamp01(definition.FadeOut.Sample(age)));
        _flashRenderer.SetPropertyBlock(_properties);
        _properties.Clear();
        return true;
    }

    /// <summary>
    /// Time.time is scaled game time, so pausing or slowing time pauses or slows the effect.
    /// </summary>
    private void LateUpdate() => SetElapsed(Time.time - _started);

    /// <summary>
    /// Poses every piece for a given number of seconds since Play and destroys the burst when none
    /// reports itself active. Panels and the flash use normalised age, while chip, smoke, spike and
    /// mesh smoke motion uses seconds.
    /// </summary>
    internal void SetElapsed(float elapsed)
    {
        var active = false;
        foreach (var panel in _panels)
        {
            var definition = panel.Definition;
            var stillActive = elapsed < definition.Lifetime;
            panel.Transform.gameObject.SetActive(stillActive);
            if (!stillActive) continue;
            active = true;
            // Lifetime is at most 1 s, so the age runs from 0 to 1 while the panel is visible.
            var age = elapsed / definition.Lifetime;
            var position = definition.LocationCm.Vector(age);
            // Applies the Direction axis swap and centimetre conversion inline.
            panel.Transform.localPosition = new Vector3(position.x, position.z, -position.y) * 0.01f;
            var scale = panel.InitialScale;
            // Multiplies per axis in source order before the y/z swap below.
            if (definition.ScaleOverLife != null) scale = Vector3.Scale(scale, definition.ScaleOverLife.Vector(age));
            panel.Transform.localScale = new Vector3(scale.x, scale.z, scale.y);
            var initial = definition.InitialRotationTurns;
            var rate = definition.RotationTurnsPerSecond;
            // Spin uses seconds, not normalised age: an initial 0 at 0.5 turns per second gives
            // 0.2 turns (72 degrees) at 0.4 s.
            panel.Transform.localRotation = Orientation(new Vector3(
                initial[0] + rate[0] * elapsed, initial[1] + rate[1] * elapsed, initial[2] + rate[2] * elapsed));
        }
        foreach (var chip in _chips)
        {
            // Age counts from the chip's burst time. A chip with Start 0.1 stays hidden while
            // elapsed is below 0.1 but still counts as active, because a negative age is below its
            // lifetime.
            var age = elapsed - chip.Start;
            var visible = age >= 0 && age < chip.Lifetime;
            chip.Transform.gameObject.SetActive(visible);
            active |= age < chip.Lifetime;
            if (!visible) continue;
            var normalized = age / chip.Lifetime;
            // Constant-acceleration motion: with velocity y 2, acceleration y -9.8 and age 0.2,
            // the height is 0.4 - 0.196 = 0.204 m.
            var position = chip.Position + chip.Velocity * age + chip.Acceleration * (0.5f * age * age);
            var rotation = Orientation(chip.Rotation + chip.RotationRate * age);
            if (chip.Definition.LocalSpace)
                chip.Transform.SetLocalPositionAndRotation(position, rotation);
            else
                chip.Transform.SetPositionAndRotation(position, chip.SpawnRotation * rotation);
            chip.Transform.localScale = chip.Definition.Shrink == null ? chip.Size
                : Vector3.Scale(chip.Size, Scale(chip.Definition.Shrink.Vector(normalized)));
            // Opacity is sampled with normalised age and only sets the alpha of the base colour.
            // Each chip overwrites the same key before applying the block.
            _properties.SetColor(BaseColor, new Color(1, 1, 1, chip.Definition.Opacity.Sample(normalized)));
            chip.Renderer.SetPropertyBlock(_properties);
        }
        // The |= on bools evaluates both sides, so every update still runs after something has
        // already reported active.
        active |= UpdateFlash(elapsed);
        active |= UpdateSmoke(elapsed);
        active |= UpdateSpikes(elapsed);
        active |= UpdateMeshSmoke(elapsed);
        if (!active) Stop();
    }

    /// <summary>
    /// Hides the object at once, because Destroy is deferred to the end of the frame.
    /// </summary>
    internal void Stop()
    {
        gameObject.SetActive(false);
        Destroy(gameObject);
    }

    /// <summary>
    /// Drops every static catalog and material reference and resets the load flag, so the next
    /// PrepareProfile reads the file again. The chip material and sprite quad are destroyed,
    /// because this class creates them itself.
    /// </summary>
    internal static void Release()
    {
        if (_chipMaterial != null) Destroy(_chipMaterial);
        _chipMaterial = null;
        _definitions = null;
        _chipDefinitions = null;
        _flashDefinition = null;
        _flashMaterial = null;
        ReleaseSprites();
        ReleaseMeshSmoke();
        _loadAttempted = false;
    }

    /// <summary>
    /// Each definition within its MaxDistance spawns exactly Burst.Count puffs. A failure removes
    /// the whole mesh smoke folder and leaves _meshPuffs null.
    /// </summary>
    private void SpawnMeshSmoke(ChestSourceDefinition entry, float distance)
    {
        // Here MaxDistance is always a strict limit with no zero-means-unlimited rule. Validation
        // keeps it positive.
        if (_meshSmokeDefinitions == null || !_meshSmokeDefinitions.Any(s => distance < s.MaxDistance)) return;
        GameObject folder = null;
        try
        {
            folder = new GameObject("Supply mesh smoke");
            folder.transform.SetParent(transform, false);
            var puffs = new List<MeshPuff>(25);
            var random = new System.Random();
            foreach (var definition in _meshSmokeDefinitions)
            {
                if (distance >= definition.MaxDistance) continue;
                definition.LoadCurves();
                _meshSmokeMaterial ??= ChestSourceMaterials.MakeSupplyMeshSmoke(definition.Clip, definition.Prescale);
                for (var item = 0; item < definition.Burst.Count; item++)
                {
                    var instance = ChestModelPool.Instantiate("S_Smoke_Sphere", folder.transform, entry);
                    instance.name = definition.Name;
                    var renderer = instance.GetComponentInChildren<Renderer>();
                    renderer.sharedMaterial = _meshSmokeMaterial;
                    renderer.shadowCastingMode = ShadowCastingMode.Off;
                    renderer.receiveShadows = false;
                    var angle = (float)random.NextDouble() * Mathf.PI * 2;
                    // Picks a point on a horizontal ring of RadiusCm, raised by up to half of
                    // HeightCm. The offset is built directly in Unity axes rather than through
                    // Direction.
                    var edgeOffset = new Vector3(
                        Mathf.Cos(angle) * definition.RadiusCm,
                        (float)random.NextDouble() * definition.HeightCm * 0.5f,
                        Mathf.Sin(angle) * definition.RadiusCm) * 0.01f;
                    var velocity = Direction(definition.VelocityCm.Vector(random)) * 0.01f;
                    var acceleration = Direction(definition.AccelerationCm.Vector(random)) * 0.01f;
                    puffs.Add(new MeshPuff
                    {
                        Source = definition,
                        Transform = instance.transform,
                        Renderer = renderer,
                        Origin = Direction(new Vector3(definition.OriginCm[0],
                            definition.OriginCm[1], definition.OriginCm[2])) * 0.01f + edgeOffset,
                        Velocity = velocity + edgeOffset * definition.VelocityScale.Sample(random, 1),
                        Acceleration = transform.InverseTransformVector(Vector3.Scale(acceleration, transform.lossyScale)),
                        Size = Scale(definition.Size.Vector(random)),
                        Rotation = definition.Rotation.Vector(random),
                        RotationRate = definition.RotationRate.Vector(random),
                        Lifetime = definition.Lifetime.Sample(random, 1),
                        NoiseScale = definition.NoiseScale.Sample(random, 1)
                    });
                }
            }
            _meshPuffs = puffs;
        }
        catch (Exception error)
        {
            if (folder != null)
            {
                folder.SetActive(false);
                Destroy(folder);
            }
            Debug.LogWarning("Supply crate mesh smoke unavailable: " + error.Message);
        }
    }

    /// <summary>
    /// Returns whether any puff is still alive. Position, scale and shader inputs are recomputed
    /// from elapsed seconds and normalised age.
    /// </summary>
    private bool UpdateMeshSmoke(float elapsed)
    {
        if (_meshPuffs == null) return false;
        var active = false;
        foreach (var puff in _meshPuffs)
        {
            var visible = elapsed < puff.Lifetime;
            puff.Transform.gameObject.SetActive(visible);
            if (!visible) continue;
            active = true;
            var age = Mathf.Clamp01(elapsed / puff.Lifetime);
            var definition = puff.Source;
            var linearTime = elapsed;
            var quadraticIntegral = 0.5f * linearTime * linearTime;
            // With drag k, linearTime is the integral of e^(-ks) and quadraticIntegral the
            // integral of that again. For k = 2 and t = 0.5 they are about 0.316 and 0.092,
            // compared with 0.5 and 0.125 without drag. The 0.001 threshold avoids dividing by a
            // near-zero drag.
            if (definition.Drag > 0.001f)
            {
                linearTime = (1 - Mathf.Exp(-definition.Drag * elapsed)) / definition.Drag;
                quadraticIntegral = (elapsed - linearTime) / definition.Drag;
            }
            puff.Transform.localPosition = puff.Origin +
                puff.Velocity * linearTime + puff.Acceleration * quadraticIntegral;
            // Clamps to zero so that a negative size track cannot mirror the mesh.
            puff.Transform.localScale = Vector3.Max(
                Vector3.zero, Vector3.Scale(puff.Size, Scale(definition.SizeOverLife.Vector(age))));
            puff.Transform.localRotation = Orientation(puff.Rotation + puff.RotationRate * elapsed);
            var color = definition.Color.Vector(age);
            _properties.SetVector(MeshSmokeColor, new Vector4(
                color.x, color.y, color.z, definition.Alpha.Sample(age)));
            // Shader inputs are packed as x noise scale, y tone curve, z noise drift and w
            // brightness curve.
            _properties.SetVector(MeshSmokeParams, new Vector4(
                puff.NoiseScale, definition.Tone.Evaluate(age), definition.NoiseDrift,
                definition.Brightness.Evaluate(age)));
            puff.Renderer.SetPropertyBlock(_properties);
        }
        _properties.Clear();
        return active;
    }

    /// <summary>
    /// Only drops the references. The next PrepareProfile and spawn rebuild them.
    /// </summary>
    private static void ReleaseMeshSmoke()
    {
        _meshSmokeDefinitions = null;
        _meshSmokeMaterial = null;
    }

    /// <summary>
    /// Builds the shared smoke material and size curve once. The ??= makes repeated calls from
    /// WarmMaterials and SpawnSmoke harmless.
    /// </summary>
    private static void PrepareSmokeAssets()
    {
        var definition = _smokeDefinition;
        if (definition == null) return;
        _smokeMaterial ??= ChestSourceMaterials.MakeSupplySmoke(
            new Vector4(definition.ColorRgb[0], definition.ColorRgb[1], definition.ColorRgb[2], 0),
            new Vector4(definition.Shading[0], definition.Shading[1], definition.Shading[2], definition.Shading[3]),
            new Vector4(definition.Cell, definition.HighlightPower, definition.Prescale, 0));
        _smokeSizeCurve ??= definition.SizeCurve();
    }

    /// <summary>
    /// Spawns an inclusive CountLow to Count number of sprites around a ring. A failure removes the
    /// sprite folder and leaves _smoke null.
    /// </summary>
    private void SpawnSmoke()
    {
        // Packs any three floats. The Vector4 converts implicitly to the Vector3 that Direction
        // takes, dropping w.
        static Vector4 Rgb(float[] v) => new(v[0], v[1], v[2], 0);
        var definition = _smokeDefinition;
        if (definition == null) return;
        GameObject folder = null;
        try
        {
            PrepareSmokeAssets();
            // Stored in world space and converted each frame in UpdateSmoke, so the pull keeps its
            // world direction if the crate turns.
            _smokeWorldAcceleration = Direction(Rgb(definition.AccelerationCm)) * 0.01f;
            folder = new GameObject("Supply smoke sprites");
            folder.transform.SetParent(transform, false);
            var random = new System.Random();
            var sprites = new SmokeSprite[random.Next(definition.Burst.CountLow, definition.Burst.Count + 1)];
            for (var item = 0; item < sprites.Length; item++)
            {
                var instance = CreateSprite("Smoke puff", folder.transform, _smokeMaterial);
                var angle = (float)random.NextDouble() * Mathf.PI * 2;
                // In source axes the ring lies in x and y with height in z. Direction turns this
                // into a horizontal ring (cos, h, -sin) with height up.
                var offset = Direction(new Vector3(
                    Mathf.Cos(angle) * definition.RadiusCm,
                    Mathf.Sin(angle) * definition.RadiusCm,
                    (float)random.NextDouble() * definition.HeightCm * 0.5f)) * 0.01f;
                sprites[item] = new SmokeSprite
                {
                    Transform = instance.transform,
                    Renderer = instance,
                    Origin = Direction(Rgb(definition.OriginCm)) * 0.01f + offset,
                    Velocity = offset * definition.VelocityScale.Sample(random, 1),
                    Lifetime = definition.Lifetime.Sample(random, 1),
                    Width = definition.SizeXcm.Sample(random, 1) * 0.01f,
                    Alpha = definition.InitialAlpha.Sample(random, 1),
                    Offset = definition.CameraOffsetCm.Sample(random, 1) * 0.01f,
                    FirstFrame = random.Next(64)
                };
            }
            _smoke = sprites;
        }
        catch (Exception error)
        {
            if (folder != null)
            {
                folder.SetActive(false);
                Destroy(folder);
            }
            Debug.LogWarning("Supply crate smoke unavailable: " + error.Message);
        }
    }

    /// <summary>
    /// Returns whether any sprite is alive, after tinting every sprite from a palette blended by
    /// the day-night clock.
    /// </summary>
    private bool UpdateSmoke(float elapsed)
    {
        if (_smoke == null) return false;
        var source = _smokeDefinition;
        var day = DayNightManager.instance;
        // Without a DayNightManager the time is noon with a 6-to-18 day.
        var time = day != null ? Mathf.Repeat(day.timeOfDay, 24) : 12;
        // Clamping the day start to [1, 11] and the day end to [13, 23] keeps every segment length
        // below at one hour or more, so no blend divides by zero.
        var dayStart = day != null ? Mathf.Clamp(day.dayStart, 1, 11) : 6;
        var dayEnd = day != null ? Mathf.Clamp(day.dayEnd, 13, 23) : 18;
        // Four segments: 3 is midnight to day start, 0 is day start to noon, 1 is noon to day end,
        // and 2 is day end to midnight. For example, with a 6-to-18 day, 9:00 gives segment 0 with
        // blend 0.5.
        var from = time < dayStart ? 3 : time < 12 ? 0 : time < dayEnd ? 1 : 2;
        var blend = from == 3 ? time / dayStart
            : from == 0 ? (time - dayStart) / (12 - dayStart)
            : from == 1 ? (time - 12) / (dayEnd - 12)
            : (time - dayEnd) / (24 - dayEnd);
        // Blends palette row from*3+tone toward the next segment's row, wrapping segment 3 back to
        // 0. At 3:00 on a 6-to-18 day this is halfway between rows 9 to 11 and rows 0 to 2.
        Vector4 Tone(int tone)
        {
            var a = source.Palette[from * 3 + tone];
            var b = source.Palette[((from + 1) % 4) * 3 + tone];
            return new Vector4(Mathf.Lerp(a[0], b[0], blend), Mathf.Lerp(a[1], b[1], blend), Mathf.Lerp(a[2], b[2], blend), 0);
        }
        var active = false;
        _properties.Clear();
        // The tones are set once per frame and stay in the block for every sprite, because it is
        // cleared only after the loop.
        _properties.SetVector(SmokeHighlight, Tone(0));
        _properties.SetVector(SmokeMid, Tone(1));
        _properties.SetVector(SmokeDark, Tone(2));
        var acceleration = transform.InverseTransformVector(_smokeWorldAcceleration);
        foreach (var sprite in _smoke)
        {
            var visible = elapsed < sprite.Lifetime;
            sprite.Transform.gameObject.SetActive(visible);
            if (!visible) continue;
            active = true;
            var age = Mathf.Clamp01(elapsed / sprite.Lifetime);
            sprite.Transform.localPosition = sprite.Origin +
                sprite.Velocity * elapsed + acceleration * (0.5f * elapsed * elapsed);
            sprite.Transform.localScale = Vector3.one * (sprite.Width * _smokeSizeCurve.Evaluate(age));
            // The flipbook has 64 frames: FirstFrame 60 at 32 frames per second and 0.25 s gives
            // frame 4.
            var frame = Mathf.Repeat(sprite.FirstFrame + elapsed * source.FramesPerSecond, 64);
            _properties.SetVector(SmokeParams, new Vector4(
                frame, sprite.Alpha * source.AlphaOverLife.Sample(age),
                source.ErodeOverLife.Sample(age), sprite.Offset));
            sprite.Renderer.SetPropertyBlock(_properties);
        }
        _properties.Clear();
        return active;
    }

    /// <summary>
    /// Creates a sprite object with the shared quad and the given material, without shadows. The
    /// 1x1 quad in the XY plane is built once and reused until ReleaseSprites destroys it.
    /// </summary>
    private static MeshRenderer CreateSprite(string name, Transform parent, Material material)
    {
        if (_spriteQuad == null)
        {
            var mesh = new Mesh { name = "Supply crate particle sprite" };
            mesh.vertices = new[]
            {
                new Vector3(-0.5f, -0.5f), new Vector3(0.5f, -0.5f),
                new Vector3(0.5f, 0.5f), new Vector3(-0.5f, 0.5f)
            };
            mesh.uv = new[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up };
            mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            _spriteQuad = mesh;
            // Set after the triangles, so it replaces the bounds computed from the vertices with a
            // 3-unit cube.
            _spriteQuad.bounds = new Bounds(Vector3.zero, new Vector3(3, 3, 3));
        }
        var instance = new GameObject(name);
        instance.transform.SetParent(parent, false);
        instance.AddComponent<MeshFilter>().sharedMesh = _spriteQuad;
        var renderer = instance.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        return renderer;
    }

    /// <summary>
    /// Destroys the quad mesh this class created and drops the smoke and spike definitions and
    /// materials.
    /// </summary>
    private static void ReleaseSprites()
    {
        if (_spriteQuad != null) Destroy(_spriteQuad);
        _spriteQuad = null;
        _smokeDefinition = null;
        _smokeMaterial = null;
        _smokeSizeCurve = null;
        _spikeDefinition = null;
        _spikeMaterial = null;
    }

    /// <summary>
    /// Spawns an inclusive CountLow to Count number of spikes on a sphere around the origin, each
    /// flying radially. A failure removes the spike folder and leaves _spikes null.
    /// </summary>
    private void SpawnSpikes()
    {
        var definition = _spikeDefinition;
        if (definition == null) return;
        GameObject folder = null;
        try
        {
            _spikeMaterial ??= ChestSourceMaterials.MakeSupplySpikes(
                definition.SizeCm[0] / definition.SizeCm[1], definition.Prescale);
            folder = new GameObject("Supply flash spikes");
            folder.transform.SetParent(transform, false);
            var random = new System.Random();
            var spikes = new FlashSpike[random.Next(
                definition.Burst.CountLow, definition.Burst.Count + 1)];
            var origin = Direction(new Vector3(
                definition.OriginCm[0], definition.OriginCm[1], definition.OriginCm[2])) * 0.01f;
            for (var item = 0; item < spikes.Length; item++)
            {
                // A uniform height in [-1, 1] and a uniform angle give directions spread evenly
                // over the sphere. The ring radius sqrt(1 - z^2) keeps each point on the unit
                // sphere.
                var z = (float)random.NextDouble() * 2 - 1;
                var angle = (float)random.NextDouble() * Mathf.PI * 2;
                var ring = Mathf.Sqrt(1 - z * z);
                var offset = new Vector3(
                    Mathf.Cos(angle) * ring, z, Mathf.Sin(angle) * ring)
                    * (definition.RadiusCm * 0.01f);
                spikes[item] = new FlashSpike
                {
                    Renderer = CreateSprite("Flash spike", folder.transform, _spikeMaterial),
                    Origin = transform.TransformPoint(origin + offset),
                    Velocity = transform.TransformVector(offset) * definition.VelocityScale.Sample(random, 1),
                    Lifetime = definition.Lifetime.Sample(random, 1)
                };
            }
            _spikes = spikes;
        }
        catch (Exception error)
        {
            if (folder != null)
            {
                folder.SetActive(false);
                Destroy(folder);
            }
            Debug.LogWarning("Supply crate flash spikes unavailable: " + error.Message);
        }
    }

    /// <summary>
    /// Returns whether any spike is alive. Spikes move in a straight line in world space, and their
    /// size and alpha follow the two-key curves over normalised age.
    /// </summary>
    private bool UpdateSpikes(float elapsed)
    {
        if (_spikes == null) return false;
        var definition = _spikeDefinition;
        var active = false;
        foreach (var spike in _spikes)
        {
            var visible = elapsed < spike.Lifetime;
            spike.Renderer.gameObject.SetActive(visible);
            if (!visible) continue;
            active = true;
            var age = Mathf.Clamp01(elapsed / spike.Lifetime);
            spike.Renderer.transform.position = spike.Origin + spike.Velocity * elapsed;
            // The height in metres is scaled by the size curve. The material holds the
            // width-to-height ratio, so one uniform scale serves both.
            spike.Renderer.transform.localScale = Vector3.one *
                (definition.SizeCm[1] * 0.01f * SpikeDefinition.Sample(definition.SizeKeys, age));
            var direction = spike.Velocity;
            // Passes the unnormalised world velocity as the streak direction, with the alpha curve
            // in w.
            _properties.SetVector(SpikeParams, new Vector4(
                direction.x, direction.y, direction.z,
                SpikeDefinition.Sample(definition.AlphaKeys, age)));
            spike.Renderer.SetPropertyBlock(_properties);
        }
        _properties.Clear();
        return active;
    }
}
