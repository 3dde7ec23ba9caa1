/*
 * Simulates and draws the liquid drips of a drinking animation as two world-space emitters, blue
 * and green, and rebuilds each emitter's camera-facing quad mesh on every camera render. Static
 * Prepare loads and validates a JSON profile and the shared materials once. Create then builds a
 * hidden child object under the held item with one Emitter per profile entry. The caller drives
 * Advance with animation progress and the rim's pose. Progress becomes seconds after
 * FittedStartProgress, and drops spawn at a fixed rate along the rim's path and integrate in
 * 1/60-second steps. Rendering is hooked to beginCameraRendering only while the component is
 * enabled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace PeakFortnite.Runtime;

internal sealed class ChugJugDrips : MonoBehaviour
{
    /// <summary>
    /// FittedStartProgress is the normalized progress where source time zero begins; for example,
    /// progress 0.5 maps to (0.5 − 0.30653757) × 16.933332 ≈ 3.276 s.
    /// </summary>
    private const float TrackSeconds = 16.933332f, NotifyStart = 4.2598248f, NotifyEnd = 14.529224f, FittedStartProgress = 0.30653757f;
    /// <summary>
    /// SourceStep is the largest integration substep. Profile lengths are in centimetres and are
    /// converted with MetresPerCentimetre.
    /// </summary>
    private const float SourceStep = 1f / 60f, MetresPerCentimetre = .01f;
    /// <summary>
    /// Evenly spaced samples over [Min, Min + 1/InverseRange], clamped at both ends. With Values
    /// {0,1,0}, Min 0 and InverseRange 1, At(0.25) gives source 0.5, a = 0, and the result 0.5.
    /// </summary>
    [Serializable] sealed class Curve
    {
        public float Min, InverseRange; public float[] Values;
        internal bool Valid => Finite(Min) && Finite(InverseRange) && InverseRange > 0f && Values?.Length >= 2 && Array.TrueForAll(Values, value => Finite(value) && value >= 0f);
        internal float At(float time)
        {
            float source = Mathf.Clamp01((time - Min) * InverseRange) * (Values.Length - 1);
            // Truncation acts as floor because source is already clamped non-negative, and the Min
            // call keeps a + 1 in range at the curve's end.
            int a = (int)source;
            return Mathf.Lerp(Values[a], Values[Mathf.Min(a + 1, Values.Length - 1)], source - a);
        }
    }
    [Serializable] sealed class EmitterProfile
    {
        /// <summary>
        /// RateIndices3to4 is used as drops per second.
        /// </summary>
        public string Name; public int RateIndices3to4;
        public Curve Alpha;
    }
    [Serializable] sealed class InitialProfile
    {
        public float[] LifetimeSeconds, WidthCm, HeightCm;
        /// <summary>
        /// Each array is a [min, max] pair; LifetimeSeconds[1] sizes emitter buffers and culls late
        /// spawns.
        /// </summary>
        internal bool Valid => Range(LifetimeSeconds, .1f, 1.5f) && Range(WidthCm, .1f, 3f) && Range(HeightCm, .1f, 3f);
    }
    [Serializable] sealed class VelocityProfile
    {
        /// <summary>
        /// Holds three velocity groups, each a three-component vector, and Advance reads their
        /// components in the order 1, 2, 0.
        /// </summary>
        public float[][] LocalMinCmPerSecond, LocalMaxCmPerSecond;
        internal bool Valid => LocalMinCmPerSecond?.Length == 3 && LocalMaxCmPerSecond?.Length == 3 && Array.TrueForAll(LocalMinCmPerSecond, VectorValues) && Array.TrueForAll(LocalMaxCmPerSecond, VectorValues);
    }
    [Serializable] sealed class SpriteProfile
    {
        public float SpeedLimitCmPerSecond; public float[] WidthScaleRange, HeightScaleRange;
        public Curve LifeScaleCurve;
        internal bool Valid => Finite(SpeedLimitCmPerSecond) && SpeedLimitCmPerSecond > 0f && Range(WidthScaleRange, 0f, 2f) && Range(HeightScaleRange, 0f, 16f) && (LifeScaleCurve?.Valid ?? false);
    }
    [Serializable] sealed class QualityProfile { public float Quality3to4AlphaGain; }
    [Serializable] sealed class Profile
    {
        public int Version; public float TrackSeconds, NotifyStartSeconds, NotifyEndSeconds, DistanceCullMetres;
        public bool DestroyAtNotifyEnd, WorldSpace;
        public EmitterProfile[] Emitters; public InitialProfile Initial; public VelocityProfile VelocityGroups;
        public SpriteProfile SpriteSize; public QualityProfile WindowsQuality; public float[] GravityMetresPerSecondSquared;
        public Curve Drag;
        /// <summary>
        /// The profile is accepted only if it matches the class constants and the expected emitter
        /// names and rates exactly; any mismatch rejects the whole file.
        /// </summary>
        internal bool Valid =>
            Version == 1 && TrackSeconds == ChugJugDrips.TrackSeconds && NotifyStartSeconds == NotifyStart && NotifyEndSeconds == NotifyEnd && DistanceCullMetres == 75f && DestroyAtNotifyEnd && WorldSpace &&
            Emitters?.Length == 2 && Emitters[0]?.Name == "DripsBlue" && Emitters[0].RateIndices3to4 == 30 && (Emitters[0].Alpha?.Valid ?? false) &&
            Emitters[1]?.Name == "DripsGreen" && Emitters[1].RateIndices3to4 == 20 && (Emitters[1].Alpha?.Valid ?? false) &&
            (Initial?.Valid ?? false) && (VelocityGroups?.Valid ?? false) && (SpriteSize?.Valid ?? false) && WindowsQuality?.Quality3to4AlphaGain == .1f && VectorValues(GravityMetresPerSecondSquared) && (Drag?.Valid ?? false);
    }
    /// <summary>
    /// Owns one emitter's drops, reusable mesh buffers and a child object whose renderer stays
    /// hidden until Draw produces vertices.
    /// </summary>
    private sealed class Emitter
    {
        private readonly EmitterProfile _profile;
        private readonly bool _green;
        private readonly List<Drop> _drops;
        private readonly List<Vector3> _vertices; private readonly List<Vector2> _uv; private readonly List<Color> _colors;
        private readonly List<int> _indices; private readonly Mesh _mesh;
        internal readonly MeshRenderer Surface;
        internal int Spawned { get; private set; }
        internal int Live => _drops.Count;
        internal int Rate => _profile.RateIndices3to4;
        internal Emitter(GameObject owner, EmitterProfile profile, Material material, bool green)
        {
            _profile = profile; _green = green;
            // At most Rate × the longest lifetime drops are alive at once; for example, rate 30
            // and 1.5 s gives 46. This reads the static _source, so Prepare must have succeeded.
            int capacity = Mathf.CeilToInt(Rate * _source.Initial.LifetimeSeconds[1]) + 1;
            _drops = new List<Drop>(capacity); _vertices = new List<Vector3>(capacity * 4); _uv = new List<Vector2>(capacity * 4);
            _colors = new List<Color>(capacity * 4); _indices = new List<int>(capacity * 6);
            GameObject target = new GameObject(profile.Name){layer = owner.layer}; target.transform.SetParent(owner.transform, false);
            _mesh = new Mesh{name = profile.Name + " world-space droplets"}; _mesh.MarkDynamic();
            target.AddComponent<MeshFilter>().sharedMesh = _mesh;
            Surface = target.AddComponent<MeshRenderer>(); Surface.sharedMaterial = material;
            Surface.shadowCastingMode = ShadowCastingMode.Off; Surface.receiveShadows = false; Surface.enabled = false;
        }
        internal void Advance(float elapsed, float previous, Vector3 lastRim, Vector3 rim, Quaternion lastDirection, Quaternion direction, Vector3 gravity)
        {
            // Iterates in reverse and removes by swapping in the last drop, so order is not kept,
            // and the moved drop has already been processed.
            for (int d = _drops.Count - 1; d >= 0; d--)
            {
                Drop drop = _drops[d];
                if (elapsed - drop.Birth >= drop.Life) { _drops[d] = _drops[_drops.Count - 1]; _drops.RemoveAt(_drops.Count - 1); continue; }
                // Drop is a struct, so the updated copy must be written back.
                Integrate(ref drop, elapsed, gravity); _drops[d] = drop;
            }
            // Drop n is born at (n + 1) / Rate; with rate 30 and elapsed 0.1, due is 3 and births
            // fall at 1/30, 2/30 and 3/30.
            int due = Mathf.FloorToInt(elapsed * Rate);
            while (Spawned < due)
            {
                int index = Spawned++;
                float birth = (index + 1f) / Rate, age = Mathf.Max(0f, elapsed - birth);
                // When a large jump skips ahead, drops that would already be dead are skipped but
                // still counted in Spawned.
                if (age >= _source.Initial.LifetimeSeconds[1]) continue;
                float life = Sample(_source.Initial.LifetimeSeconds);
                if (age >= life) continue;
                // Places the birth along the rim's path between the previous and current poses.
                float progress = Mathf.InverseLerp(previous, elapsed, birth);
                // Spawn index cycles through the three velocity groups.
                int group = index % 3; float[] lower = _source.VelocityGroups.LocalMinCmPerSecond[group], upper = _source.VelocityGroups.LocalMaxCmPerSecond[group];
                Vector3 local = new Vector3(Sample(lower[1], upper[1]), Sample(lower[2], upper[2]), Sample(lower[0], upper[0]));
                Drop drop = new Drop { Birth = birth, Position = Vector3.Lerp(lastRim, rim, progress),
                    Velocity = Quaternion.Slerp(lastDirection, direction, progress) * local * MetresPerCentimetre,
                    Life = life, Width = Sample(_source.Initial.WidthCm) * MetresPerCentimetre, Height = Sample(_source.Initial.HeightCm) * MetresPerCentimetre,
                    MaterialRandom = (float)Variation.NextDouble() };
                // Integrates from birth up to now, so drops born mid-frame catch up.
                Integrate(ref drop, elapsed, gravity);
                _drops.Add(drop);
            }
        }
        /// <summary>
        /// Each substep adds gravity, divides by 1 + drag × dt, then moves the drop. Age 0 to 0.04
        /// takes steps of 1/60, 1/60 and about 0.0067. Drag is sampled at normalized life.
        /// </summary>
        private static void Integrate(ref Drop drop, float elapsed, Vector3 gravity)
        {
            float target = Mathf.Max(0f, elapsed - drop.Birth);
            while (drop.Age < target)
            {
                float step = Mathf.Min(target, drop.Age + SourceStep), dt = step - drop.Age;
                float damping = _source.Drag.At(step / drop.Life);
                drop.Velocity = (drop.Velocity + gravity * dt) / (1f + damping * dt);
                drop.Position += drop.Velocity * dt; drop.Age = step;
            }
        }
        /// <summary>
        /// Builds quads in the holder's local space. Each quad's long axis follows the velocity
        /// projected onto the view plane, or the camera's up vector when that projection is nearly
        /// zero.
        /// </summary>
        internal void Draw(Camera camera, Matrix4x4 worldToLocal)
        {
            _vertices.Clear(); _uv.Clear(); _colors.Clear(); _indices.Clear();
            Transform view = camera.transform;
            foreach (Drop drop in _drops)
            {
                float progress = drop.Age / drop.Life;
                // Multiplying by OpacityScale undoes the division in BakePixel.
                float opacity = _profile.Alpha.At(progress) * _source.WindowsQuality.Quality3to4AlphaGain * ChugJugDripMaterials.OpacityScale;
                // This scales green opacity by a factor between 0.25 and 0.75.
                if (_green) opacity *= (drop.MaterialRandom + .5f) * .5f;
                if (opacity <= .0001f) continue;
                // The speed fraction picks the width and height scales; a drop at half the speed
                // limit gives 0.5.
                float speed = Mathf.Clamp01(drop.Velocity.magnitude / (_source.SpriteSize.SpeedLimitCmPerSecond * MetresPerCentimetre));
                float lifeScale = _source.SpriteSize.LifeScaleCurve.At(progress);
                float width = drop.Width * lifeScale * Mathf.Lerp(_source.SpriteSize.WidthScaleRange[0], _source.SpriteSize.WidthScaleRange[1], speed);
                float height = drop.Height * lifeScale * Mathf.Lerp(_source.SpriteSize.HeightScaleRange[0], _source.SpriteSize.HeightScaleRange[1], speed);
                Vector3 toward = view.forward, velocity = Vector3.ProjectOnPlane(drop.Velocity, toward);
                velocity = velocity.sqrMagnitude > .0001f ? velocity.normalized : view.up;
                Vector3 right = Vector3.Cross(velocity, toward);
                AddQuad(drop.Position, right * width, velocity * height, opacity, drop.MaterialRandom, worldToLocal);
            }
            // Passing true recalculates the mesh bounds, and the renderer is shown only when at
            // least one quad was added.
            _mesh.Clear(); _mesh.SetVertices(_vertices); _mesh.SetUVs(0, _uv); _mesh.SetColors(_colors); _mesh.SetTriangles(_indices, 0, true);
            Surface.enabled = _vertices.Count > 0;
        }
        private void AddQuad(Vector3 center, Vector3 right, Vector3 up, float opacity, float random, Matrix4x4 worldToLocal)
        {
            int first = _vertices.Count;
            // Starts from the corner at −right and −up, then winds the vertices counter-clockwise
            // in the right–up plane.
            Vector3 corner = center - (right + up) * .5f;
            _vertices.Add(worldToLocal.MultiplyPoint3x4(corner)); _vertices.Add(worldToLocal.MultiplyPoint3x4(corner + right));
            _vertices.Add(worldToLocal.MultiplyPoint3x4(corner + right + up)); _vertices.Add(worldToLocal.MultiplyPoint3x4(corner + up));
            _uv.Add(ChugJugDripMaterials.Uv(random, false, false)); _uv.Add(ChugJugDripMaterials.Uv(random, true, false));
            _uv.Add(ChugJugDripMaterials.Uv(random, true, true)); _uv.Add(ChugJugDripMaterials.Uv(random, false, true));
            Color color = new Color(1f, 1f, 1f, opacity);
            for (int i = 0; i < 4; i++) _colors.Add(color);
            _indices.Add(first); _indices.Add(first + 1); _indices.Add(first + 2); _indices.Add(first); _indices.Add(first + 2); _indices.Add(first + 3);
        }
        /// <summary>
        /// Resetting Spawned makes the next activation restart births from index zero.
        /// </summary>
        internal void Clear() { Spawned = 0; _drops.Clear(); Surface.enabled = false; }
        internal void DestroyMesh() { Destroy(_mesh); }
    }
    private struct Drop { public Vector3 Position, Velocity; public float Birth, Age, Life, Width, Height, MaterialRandom; }
    /// <summary>
    /// Shared by all instances for spawn sampling and tile choice.
    /// </summary>
    private static readonly System.Random Variation = new System.Random();
    /// <summary>
    /// Set once by a successful Prepare; while it is null, InWindow returns false.
    /// </summary>
    private static Profile _source;
    private static bool _unavailable;
    private Emitter _blue, _green; private Vector3 _rim, _gravity;
    private Quaternion _direction; private float _elapsed;
    internal Renderer BlueSurface => _blue.Surface;
    internal Renderer GreenSurface => _green.Surface;
    internal int BlueBirths => _blue.Spawned; internal int GreenBirths => _green.Spawned;
    internal int BlueLive => _blue.Live; internal int GreenLive => _green.Live;
    internal float ElapsedSourceSeconds => _elapsed;
    /// <summary>
    /// Stays true while the object is active or any drop or visible renderer remains.
    /// </summary>
    internal bool HasOutput => gameObject.activeSelf || BlueLive + GreenLive > 0 || BlueSurface.enabled || GreenSurface.enabled;
    /// <summary>
    /// Runs at most once to success, and a failure latches _unavailable.
    /// </summary>
    internal static void Prepare(ImportedModelLifetime assets)
    {
        if (_source != null || _unavailable || !assets) return;
        try
        {
            Profile profile = BuildSerializer.Deserialize<Profile>(File.ReadAllText(Path.Combine(FortniteModelLoader.ModelRoot, "chug-jug-drips.json")));
            if (profile?.Valid != true) throw new InvalidDataException("Invalid original Chug Jug drip profile");
            if (!ChugJugDripMaterials.Prepare(assets)) throw new InvalidDataException("Chug Jug drip materials unavailable");
            _source = profile;
        }
        catch (Exception ex) { _unavailable = true; Debug.LogWarning("Original Chug Jug drips unavailable: " + ex.Message); }
    }
    /// <summary>
    /// Covers progress from about 0.307 up to 14.529224 / 16.933332 ≈ 0.858.
    /// </summary>
    internal static bool InWindow(float progress) { return _source != null && progress >= FittedStartProgress && progress * TrackSeconds < NotifyEnd; }
    /// <summary>
    /// Requires a successful Prepare. The object starts inactive, so OnEnable does not subscribe to
    /// rendering before the first Advance.
    /// </summary>
    internal static ChugJugDrips Create(Transform held)
    {
        GameObject target = new GameObject("Ordinary Chug Jug drinking drips"){layer = held.gameObject.layer}; target.SetActive(false);
        target.transform.SetParent(held, false);
        ChugJugDrips drips = target.AddComponent<ChugJugDrips>();
        drips._blue = new Emitter(target, _source.Emitters[0], ChugJugDripMaterials.Blue, false);
        drips._green = new Emitter(target, _source.Emitters[1], ChugJugDripMaterials.Green, true);
        drips._gravity = new Vector3(_source.GravityMetresPerSecondSquared[0], _source.GravityMetresPerSecondSquared[1], _source.GravityMetresPerSecondSquared[2]);
        return drips;
    }
    internal void Advance(float progress, Vector3 rim, Quaternion direction)
    {
        // Reactivating takes the current pose as the previous one, so the first step does not
        // interpolate across a stale pose.
        if (!gameObject.activeSelf) { _elapsed = 0f; _rim = rim; _direction = direction; gameObject.SetActive(true); }
        // Progress before FittedStartProgress gives a negative target, which is below _elapsed and
        // therefore stops the effect.
        float target = (progress - FittedStartProgress) * TrackSeconds;
        // Time moving backwards stops the effect, and OnDisable then clears all drops.
        if (target < _elapsed) { Stop(); return; }
        if (target == _elapsed) return;
        _blue.Advance(target, _elapsed, _rim, rim, _direction, direction, _gravity);
        _green.Advance(target, _elapsed, _rim, rim, _direction, direction, _gravity);
        _elapsed = target; _rim = rim; _direction = direction;
    }
    internal void PrepareCameraMesh(Camera camera)
    {
        // Hides both surfaces when the component is disabled, the camera is missing, no drops are
        // live, the camera is more than the cull distance from the rim (compared as squares), or
        // RequireSceneTextures returns false.
        if (!isActiveAndEnabled || !camera || BlueLive + GreenLive <= 0 || (camera.transform.position - _rim).sqrMagnitude > _source.DistanceCullMetres * _source.DistanceCullMetres ||
            !RebootRefractionCamera.RequireSceneTextures(camera, false)) { BlueSurface.enabled = false; GreenSurface.enabled = false; return; }
        Matrix4x4 worldToLocal = transform.worldToLocalMatrix; _blue.Draw(camera, worldToLocal); _green.Draw(camera, worldToLocal);
    }
    /// <summary>
    /// Deactivation runs OnDisable, which unsubscribes from rendering and clears the emitters.
    /// </summary>
    internal void Stop() { if (gameObject.activeSelf) gameObject.SetActive(false); }
    private void Render(ScriptableRenderContext context, Camera camera) { PrepareCameraMesh(camera); }
    private void OnEnable() { RenderPipelineManager.beginCameraRendering += Render; }
    private void OnDisable() { RenderPipelineManager.beginCameraRendering -= Render; _blue?.Clear(); _green?.Clear(); _elapsed = 0f; }
    private void OnDestroy() { _blue?.DestroyMesh(); _green?.DestroyMesh(); }
    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    private static bool VectorValues(float[] values) => values != null && values.Length == 3 && Array.TrueForAll(values, Finite);
    /// <summary>
    /// Accepts exactly two finite values with min ≤ first ≤ second ≤ max.
    /// </summary>
    private static bool Range(float[] values, float min, float max) => values != null && values.Length == 2 && Finite(values[0]) && Finite(values[1]) && values[0] >= min && values[1] >= values[0] && values[1] <= max;
    private static float Sample(float[] range) { return Sample(range[0], range[1]); }
    /// <summary>
    /// Draws a uniform sample between min and max.
    /// </summary>
    private static float Sample(float min, float max) { return Mathf.Lerp(min, max, (float)Variation.NextDouble()); }
}
