/*
 * Spawns short-lived arc meshes at precomputed birth times and animates them as a pure function of
 * elapsed seconds. BirthTimes turns a profile's burst and rate curve into a sorted list of times.
 * The constructor takes that list and a seed, and SetAge walks through it, reusing disabled
 * renderers from a pool. Each arc draws its random offset, velocity, scale, color, phase and band
 * scale once at spawn, while per-frame values come from profile curves sampled at normalized age.
 * The material is static and built from the first instance's profile, so later instances reuse it
 * whatever their own texture and exposure settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

namespace PeakFortnite.Runtime;

internal sealed class RebootArrivalArcs
{
    [Serializable]
    internal sealed class Profile
    {
        public float EmitterDuration, BurstTime, RateMultiplier;
        public float LifetimeMin, LifetimeSpan, RadiusCm, DepthCm, RadialSpeed;
        public float BaseScale, PhaseMin, BandScaleMin, BandScaleSpan;
        public float ChannelScale, ExposurePrescale;
        public int BurstCount;
        public bool TextureSrgb;
        public float[] ScaleSpan, ColorBase, ColorSpan;
        public RebootArrivalRift.Curve Rate, BandOffset, ColorScale;
        public RebootArrivalRift.Curve[] Scale;

        /// <summary>
        /// Keeps the emitter within 2 seconds with the burst inside it, each lifetime within 1
        /// second, every array and curve set at length three, and rate curve values at most 1, so
        /// one 1 ms integration step yields at most 50 × 0.001 = 0.05 births.
        /// </summary>
        internal bool Valid => EmitterDuration > 0 && EmitterDuration <= 2 &&
            BurstTime >= 0 && BurstTime < EmitterDuration && BurstCount is > 0 and <= 10 &&
            RateMultiplier is > 0 and <= 50 && LifetimeMin > 0 && LifetimeSpan >= 0 && LifetimeMin + LifetimeSpan <= 1 &&
            Positive(RadiusCm) && Positive(DepthCm) && Positive(RadialSpeed) &&
            Positive(BaseScale) && Positive(PhaseMin) && Positive(BandScaleMin) && Positive(BandScaleSpan) &&
            Positive(ChannelScale) && Positive(ExposurePrescale) &&
            ScaleSpan?.Length == 3 && ColorBase?.Length == 3 && ColorSpan?.Length == 3 &&
            ScaleSpan.All(Positive) && ColorBase.All(ChestReplacement.Finite) && ColorSpan.All(ChestReplacement.Finite) &&
            Scale?.Length == 3 && Scale.All(curve => curve?.Valid == true) && Rate?.Valid == true &&
            Rate.Values.All(value => value <= 1) && BandOffset?.ValidSamples == true && ColorScale?.Valid == true;
        /// <summary>
        /// Latest time an arc can still be alive: a birth near EmitterDuration plus the longest
        /// lifetime, e.g. 1 + 0.2 + 0.3 = 1.5 seconds.
        /// </summary>
        internal float Duration => EmitterDuration + LifetimeMin + LifetimeSpan;

        private static bool Positive(float value) => ChestReplacement.Finite(value) && value > 0;
    }

    private sealed class Arc
    {
        internal Renderer Renderer;
        internal float Born, Lifetime, Phase, BandScale;
        internal Vector3 Offset, Velocity, Scale;
        internal Color Color;
    }

    private const string Model = "Sm_EnemySpawn_Lightning_Husk_01";
    private static readonly int ParticleColor = Shader.PropertyToID("_ParticleColor");
    private static readonly int ArcDynamics = Shader.PropertyToID("_ArcDynamics");
    private static Material _material;

    private readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();
    private readonly List<Arc> _pool = new List<Arc>();
    private readonly Profile _source;
    private readonly System.Random _random;
    /// <summary>
    /// Sorted ascending and consumed strictly in order by SetAge, with SpawnedCount as the cursor;
    /// because the cursor only moves forward, calling SetAge with an earlier time does not unspawn
    /// arcs.
    /// </summary>
    private readonly float[] _births;

    internal GameObject Root { get; }
    internal int SpawnedCount { get; private set; }

    internal RebootArrivalArcs(Transform parent, Profile source, float[] births, int seed)
    {
        _source = source;
        _births = births;
        _random = new System.Random(seed);
        if (_material == null) _material = ChestSourceMaterials.MakeRebootArrivalArc(source.TextureSrgb, source.ChannelScale, source.ExposurePrescale);
        // Spawn instantiates from the pool by this model name, so the constructor fails here
        // rather than later when the mesh cannot be prepared.
        if (ChestModelPool.Prepare(Model) == null) throw new InvalidOperationException("Original arrival arc mesh unavailable");
        Root = new GameObject("ElectricArcsResidual");
        Root.transform.SetParent(parent, false);
    }

    internal static float[] BirthTimes(Profile source) => BirthTimes(source.EmitterDuration, source.BurstTime,
        source.BurstCount, source.RateMultiplier, source.Rate);

    /// <summary>
    /// The burst adds burstCount copies of one time, then the rate curve, sampled at normalized
    /// time 0 to 1, is integrated by trapezoids over ceil(duration × 1000) steps. Each time the
    /// running count crosses a whole number, a birth is placed by linear interpolation inside that
    /// step. Example: duration 1, constant curve 1 and multiplier 50 give rate 0.05 per step, so
    /// remaining reaches 0.95 after 19 steps and step 20 emits 0.001 × (19 + 0.05 / 0.05) = 0.02,
    /// then about every 0.02 s after that.
    /// </summary>
    internal static float[] BirthTimes(float duration, float burst, int burstCount, float rateMultiplier, RebootArrivalRift.Curve rateCurve)
    {
        var result = new List<float>();
        for (int index = 0; index < burstCount; index++) result.Add(burst);
        int steps = Mathf.CeilToInt(duration * 1000f);
        float delta = duration / steps, remaining = 0, previous = rateCurve.Sample(0), current;
        for (int step = 1; step <= steps; step++, previous = current)
        {
            current = rateCurve.Sample((float)step / steps);
            float rate = (previous + current) * 0.5f * delta * rateMultiplier;
            // (1 - remaining) / rate is the fraction of this step at which the count reaches the
            // next whole number; the loop allows more than one crossing in a step.
            while (remaining + rate >= 1) { result.Add(delta * (step - 1 + (1 - remaining) / rate)); remaining--; }
            remaining += rate;
        }
        // Burst times were added first, so sorting merges them into the stream, as SetAge
        // requires.
        result.Sort();
        return result.ToArray();
    }

    private float Random01() => (float)_random.NextDouble();

    /// <summary>
    /// Reuses the first disabled pooled arc or instantiates a new one. Every call then takes
    /// exactly thirteen random draws in a fixed order, so a seed gives the same sequence of arcs
    /// whether or not a renderer was reused.
    /// </summary>
    private Arc Spawn(float born)
    {
        Arc row = _pool.Find(entry => !entry.Renderer.enabled);
        if (row == null)
        {
            var renderer = ChestModelPool.Instantiate(Model, Root.transform).GetComponent<MeshRenderer>();
            renderer.sharedMaterial = _material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            row = new Arc { Renderer = renderer };
            _pool.Add(row);
        }
        row.Born = born;
        row.Lifetime = _source.LifetimeMin + Random01() * _source.LifetimeSpan;
        // The square root of a uniform value spreads points evenly over the disc's area; 0.01
        // converts centimetres to metres.
        float radius = Mathf.Sqrt(Random01()) * _source.RadiusCm * 0.01f, angle = Random01() * Mathf.PI * 2;
        var radial = new Vector3(Mathf.Cos(angle), 0, -Mathf.Sin(angle)) * radius;
        row.Offset = radial + Vector3.up * ((Random01() - 0.5f) * _source.DepthCm * 0.01f);
        row.Velocity = radial * _source.RadialSpeed;
        row.Renderer.transform.localRotation = Quaternion.AngleAxis(Random01() * 360, Vector3.right);
        // The profile's second and third span components go to Z and Y here, and SetAge samples
        // the Scale curves in the same swapped order.
        row.Scale = new Vector3(_source.BaseScale + Random01() * _source.ScaleSpan[0],
            _source.BaseScale + Random01() * _source.ScaleSpan[2], _source.BaseScale + Random01() * _source.ScaleSpan[1]);
        row.Color = new Color(_source.ColorBase[0] + Random01() * _source.ColorSpan[0],
            _source.ColorBase[1] + Random01() * _source.ColorSpan[1], _source.ColorBase[2] + Random01() * _source.ColorSpan[2], 1);
        // Phase falls in [PhaseMin, PhaseMin + 1).
        row.Phase = _source.PhaseMin + Random01();
        row.BandScale = _source.BandScaleMin + Random01() * _source.BandScaleSpan;
        return row;
    }

    /// <summary>
    /// Expires finished arcs before spawning due births, so renderers freed in this call can be
    /// reused at once. The last pass then updates only enabled arcs.
    /// </summary>
    internal void SetAge(float seconds)
    {
        foreach (Arc row in _pool) if (row.Renderer.enabled && seconds - row.Born >= row.Lifetime) row.Renderer.enabled = false;
        while (SpawnedCount < _births.Length && _births[SpawnedCount] <= seconds)
        {
            Arc row = Spawn(_births[SpawnedCount++]);
            // An arc born and already dead between two calls stays disabled but still uses its
            // random draws, which keeps the sequence aligned.
            row.Renderer.enabled = seconds - row.Born < row.Lifetime;
        }
        foreach (Arc row in _pool)
        {
            if (!row.Renderer.enabled) continue;
            // time runs from 0 at birth toward 1 at death and is the x value for every curve
            // below.
            float age = seconds - row.Born; var time = age / row.Lifetime;
            Transform transform = row.Renderer.transform;
            transform.localPosition = row.Offset + row.Velocity * age;
            transform.localScale = Vector3.Scale(row.Scale, new Vector3(_source.Scale[0].Sample(time), _source.Scale[2].Sample(time), _source.Scale[1].Sample(time)));
            float intensity = _source.ColorScale.Sample(time);
            _block.SetVector(ParticleColor, new Vector4(row.Color.r * intensity, row.Color.g * intensity, row.Color.b * intensity, 1));
            // The one shared block is fully rewritten for each arc before it is applied: phase,
            // band offset curve, band scale and normalized age.
            _block.SetVector(ArcDynamics, new Vector4(row.Phase, _source.BandOffset.Sample(time), row.BandScale, time));
            row.Renderer.SetPropertyBlock(_block);
        }
    }
}
