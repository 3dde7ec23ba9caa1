/*
 * Plays a timed closing effect from a JSON profile that is loaded once and shared by every
 * instance. Each profile track becomes a point light, a quad or a model renderer, created on first
 * use, and its pose, color and shader values are interpolated from fixed-width sample rows. A
 * fixed set of smoke billboards drifts inward after the burst time, and a separate ember batch
 * simulates all embers on one dynamic mesh. Callers get an instance from Create, call SetTime to
 * place everything in root-local space, then FaceCamera to orient surfaces and to suppress drawing
 * when scene textures are unavailable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace PeakFortnite.Runtime
{
    internal sealed class RebootClosingEffects
    {
        /// <summary>
        /// Kind must parse as a Kind member; Values holds rows of Stride floats, one row per
        /// SampleStep seconds from Start (column layout at Stride).
        /// </summary>
        [Serializable] internal sealed class Track { public string Kind; public float Start; public float Duration; public float[] Values; }
        /// <summary>
        /// Deserialized from the profile JSON; Create rejects it unless Valid holds.
        /// </summary>
        [Serializable] internal sealed class Profile
        {
            public int Version;
            public int SmokeCount;
            public float Burst;
            public float Duration;
            public float SampleStep;
            public float SmokeSizeCm;
            public float SmokeInwardCmPerSecond;
            public float[] EmberBirths;
            public float[] SmokeLifetime;
            public float[][] SmokeTint;
            public float[][] SmokeColor;
            public RebootArrivalRift.Curve EmberAttraction;
            public RebootArrivalRift.Curve EmberSize;
            public RebootArrivalRift.Curve EmberSpeedSize;
            public RebootArrivalRift.Curve EmberDistanceSize;
            public RebootArrivalRift.Curve SmokeSize;
            public RebootArrivalRift.Curve SmokeFrame;
            public RebootArrivalRift.Curve SmokeEmission;
            public Track[] Tracks;
            /// <summary>
            /// A track needs at least one whole row: 38 values give two rows, while 20 values fail
            /// because 20 % 19 is 1. A track may end up to 0.001 s past Duration.
            /// RebootClosingEmbers.SetTime binary-searches EmberBirths, so the births are expected
            /// in ascending order.
            /// </summary>
            internal bool Valid => Version == 1 && Burst is > 0f and < 15f && Duration > Burst && Duration <= 20f && SampleStep is > 0f and <= 1f / 10f &&
                                   Tracks?.Length is > 0 and <= 200 &&
                                   Tracks.All(track => Enum.TryParse(track.Kind, out Kind _) && track.Start >= 0f && track.Duration > 0f && track.Start + track.Duration <= Duration + 0.001f &&
                                                       (track.Values?.Length ?? 0) >= 19 && track.Values.Length % 19 == 0 && track.Values.All(ChestReplacement.Finite)) &&
                                   EmberBirths?.Length is > 0 and <= 6000 && EmberBirths.All(value => value >= 0f && value <= Duration) &&
                                   (SmokeCount is > 0 and <= 24) && SmokeSizeCm > 0f && SmokeInwardCmPerSecond > 0f &&
                                   SmokeLifetime?.Length == 2 && SmokeLifetime[0] > 0f && SmokeLifetime[1] >= SmokeLifetime[0] &&
                                   SmokeTint?.Length == 2 && SmokeColor?.Length >= 2 &&
                                   Enumerable.Concat(SmokeTint ?? Array.Empty<float[]>(), SmokeColor ?? Array.Empty<float[]>()).All(v => v != null && v.Length == 4 && v.All(ChestReplacement.Finite)) &&
                                   (EmberAttraction?.Valid ?? false) && (EmberSize?.Valid ?? false) && (EmberSpeedSize?.Valid ?? false) && (EmberDistanceSize?.Valid ?? false) &&
                                   (SmokeSize?.Valid ?? false) && (SmokeFrame?.Valid ?? false) && (SmokeEmission?.Valid ?? false);
        }
        /// <summary>
        /// Light tracks become point lights; other kinds become renderers in Apply.
        /// </summary>
        private enum Kind { Corona, CrossFlare, Glow, Light, CrackSpline, ElectricArcsResidual, FloatingFrags, Rift, ShockWave, SmokeInhale }
        private sealed class Particle
        {
            /// <summary>
            /// Renderer and Light stay null until Apply first needs them; LocalPosition and
            /// CameraOffset are kept so FaceCamera can rebuild the world position each frame.
            /// </summary>
            internal readonly Track Track; internal readonly Kind Kind; internal Renderer Renderer; internal Light Light; internal Vector3 LocalPosition; internal float CameraOffset;
            /// <summary>
            /// Parse cannot fail for a profile that passed Valid, which already checked TryParse.
            /// </summary>
            internal Particle(Track track) { Track = track; Kind = Enum.Parse<Kind>(track.Kind); }
        }
        private sealed class Smoke
        {
            /// <summary>
            /// Direction, Lifetime, Roll and Tint are fixed at construction; only LocalPosition and
            /// the renderer change over time.
            /// </summary>
            internal Renderer Renderer; internal Vector3 Direction; internal Vector3 LocalPosition; internal Vector4 Tint; internal float Lifetime; internal float Roll;
        }
        /// <summary>
        /// Row columns: 0–2 position, 3–6 rotation quaternion, 7–9 scale, 10–13 color, 14–17
        /// kind-specific extra, 18 camera offset.
        /// </summary>
        private const int Stride = 19;
        /// <summary>
        /// Shared by all instances; a destroyed material compares equal to null under Unity's
        /// equality, so MaterialFor then rebuilds it.
        /// </summary>
        private static readonly Dictionary<Kind, Material> Materials = new();
        /// <summary>
        /// Set by the first successful Create and never reloaded; every instance member assumes it
        /// is present.
        /// </summary>
        private static Profile _profile;
        /// <summary>
        /// Created when the first smoke becomes active, then shared across instances.
        /// </summary>
        private static Material[] _smokeMaterials;
        private readonly Transform _root;
        private readonly Mesh _quad;
        private readonly Particle[] _particles;
        private readonly Smoke[] _smoke;
        private readonly Material _flare;
        private readonly RebootClosingEmbers _embers;
        /// <summary>
        /// One block is reused for every renderer, so each use starts with Clear to drop values
        /// left by another kind.
        /// </summary>
        private readonly MaterialPropertyBlock _properties = new();
        internal float Burst => _profile.Burst;
        internal float Duration => _profile.Duration;
        internal GameObject Root => _root.gameObject;
        /// <summary>
        /// The last time passed to SetTime.
        /// </summary>
        internal float Age { get; private set; }
        internal int ActiveEmbers => _embers.ActiveCount;
        internal int ActiveSmoke => _smoke.Count(smoke => smoke.Renderer != null && smoke.Renderer.enabled);
        internal int ActiveLights => _particles.Count(particle => particle.Light != null && particle.Light.enabled);
        /// <summary>
        /// Matches the track's Kind string exactly and returns only renderers enabled by the last
        /// SetTime.
        /// </summary>
        internal Renderer[] ActiveSurfaces(string kind) => _particles.Where(particle => particle.Track.Kind == kind && particle.Renderer != null && particle.Renderer.enabled).Select(particle => particle.Renderer).ToArray();

        /// <summary>
        /// Returns null when the profile file is missing and throws when it fails validation; once
        /// a profile is cached, later calls skip the file entirely.
        /// </summary>
        internal static RebootClosingEffects Create(Transform parent, Mesh quad, Material flare)
        {
            if (_profile == null)
            {
                string path = Path.Combine(FortniteModelLoader.ModelRoot, "..", "chests", "reboot-closing-effects.json");
                if (!File.Exists(path)) return null;
                Profile candidate = BuildSerializer.Deserialize<Profile>(File.ReadAllText(path));
                // The null-conditional also covers a null deserialization result.
                if (candidate?.Valid != true) throw new InvalidDataException("Unsupported Reboot Van closing effect profile");
                _profile = candidate;
            }
            return new RebootClosingEffects(parent, quad, flare);
        }

        private RebootClosingEffects(Transform parent, Mesh quad, Material flare)
        {
            _quad = quad;
            _flare = flare;
            _root = new GameObject("Reboot Van closing emitters").transform;
            // Passing false keeps the new root at the parent's origin with identity local rotation
            // and scale.
            _root.SetParent(parent, false);
            _particles = _profile.Tracks.Select(track => new Particle(track)).ToArray();
            _embers = new RebootClosingEmbers(_root, _profile, flare);
            // A fixed seed gives every instance, on every run, the same smoke layout.
            System.Random rng = new(68421);
            _smoke = new Smoke[_profile.SmokeCount];
            for (int i = 0; i < _smoke.Length; i++)
            {
                // The angle is uniform in [0, 2π), so Direction is a unit vector in the XZ plane.
                float angle = (float)rng.NextDouble() * Mathf.PI * 2f;
                _smoke[i] = new Smoke
                {
                    Direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)),
                    Lifetime = Mathf.Lerp(_profile.SmokeLifetime[0], _profile.SmokeLifetime[1], (float)rng.NextDouble()),
                    Roll = (float)rng.NextDouble() * 360f,
                    Tint = Vector4.Lerp(ReadColor(_profile.SmokeTint[0]), ReadColor(_profile.SmokeTint[1]), (float)rng.NextDouble())
                };
            }
        }

        /// <summary>
        /// Reads exactly four floats; Valid guarantees each tint and color entry has length 4.
        /// </summary>
        private static Vector4 ReadColor(float[] values) => new(values[0], values[1], values[2], values[3]);

        private Renderer MakeSurface(string name, string model, Material material)
        {
            // The model's root object is expected to carry a MeshRenderer, since GetComponent is
            // called on it below.
            GameObject child = model == null ? new GameObject(name) : ChestModelPool.Instantiate(model, _root);
            child.name = name;
            if (model == null)
            {
                child.transform.SetParent(_root, false);
                child.AddComponent<MeshFilter>().sharedMesh = _quad;
                child.AddComponent<MeshRenderer>();
            }
            Renderer renderer = child.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return renderer;
        }

        /// <summary>
        /// Glow returns the flare material passed in rather than a new one; kinds without a case
        /// throw.
        /// </summary>
        private Material MaterialFor(Kind kind)
        {
            if (Materials.TryGetValue(kind, out Material cached) && cached != null) return cached;
            Material made = kind switch
            {
                Kind.Corona => ChestSourceMaterials.MakeRebootArrivalCorona(_flare.GetTexture("_FlareMask"), true, new Vector4(15f, 2f, 6f, 1.68f)),
                Kind.CrossFlare => ChestSourceMaterials.MakeRareCrossFlare(new Vector4(0.11326413f, 0.08797201f, 0.24479167f, 1f), new Vector4(1.68f, 1.5f, 0.3f, 0f), true),
                Kind.Glow => _flare,
                Kind.CrackSpline => ChestSourceMaterials.MakeRebootArrivalSpline(true),
                Kind.ElectricArcsResidual => ChestSourceMaterials.MakeRebootArrivalArc(true, 2f, 1.68f, true),
                Kind.FloatingFrags => ChestSourceMaterials.MakeRebootClosingGlass(false),
                Kind.Rift => ChestSourceMaterials.MakeRebootClosingGlass(true),
                Kind.ShockWave => ChestSourceMaterials.MakeRebootArrivalShockWave(false),
                _ => throw new InvalidOperationException("Closing renderer missing a material")
            };
            Materials[kind] = made;
            return made;
        }

        /// <summary>
        /// Time outside [Start, Start + Duration) disables the light or renderer and leaves it for
        /// reuse.
        /// </summary>
        private void Apply(Particle particle, float seconds)
        {
            Track track = particle.Track;
            float local = seconds - track.Start;
            if (local < 0f || local >= track.Duration)
            {
                if (particle.Renderer != null) particle.Renderer.enabled = false;
                if (particle.Light != null) particle.Light.enabled = false;
                return;
            }
            // Example: SampleStep 0.05, local 0.12, 95 values (5 rows) gives sample 2.4, row 2,
            // first 38, second 57, blend 0.4. Past the last row, sample clamps to 4 and first and
            // second both become 76, so the final row holds.
            float sample = Mathf.Min(local / _profile.SampleStep, track.Values.Length / Stride - 1);
            int row = (int)sample, first = row * Stride, second = Math.Min(first + Stride, track.Values.Length - Stride);
            float Value(int index) => Mathf.LerpUnclamped(track.Values[first + index], track.Values[second + index], sample - row);
            particle.LocalPosition = new Vector3(Value(0), Value(1), Value(2));
            Vector3 scale = new(Value(7), Value(8), Value(9));
            Vector4 color = new(Value(10), Value(11), Value(12), Value(13));
            // Light tracks return early and never get a renderer: range comes from scale.x
            // (minimum 0.01), intensity from color alpha, and the light is disabled at zero alpha.
            if (particle.Kind == Kind.Light)
            {
                if (particle.Light == null)
                {
                    GameObject child = new("Corona light");
                    child.transform.SetParent(_root, false);
                    particle.Light = child.AddComponent<Light>();
                    particle.Light.type = LightType.Point;
                    particle.Light.shadows = LightShadows.None;
                }
                particle.Light.transform.localPosition = particle.LocalPosition;
                particle.Light.range = Mathf.Max(0.01f, scale.x);
                // The sampled color is converted from linear to gamma space before being assigned.
                particle.Light.color = new Color(color.x, color.y, color.z, 1f).gamma;
                particle.Light.intensity = color.w;
                particle.Light.enabled = color.w > 0f;
                return;
            }
            if (particle.Renderer == null)
            {
                // Kinds without a listed model (Corona, CrossFlare, Glow) fall through to null and
                // become plain quads.
                string asset = particle.Kind switch { Kind.CrackSpline => "SM_Geode_Odd_Spline", Kind.ElectricArcsResidual => "Sm_EnemySpawn_Lightning_Husk_01", Kind.FloatingFrags => "SM_Geode_Floating_Frags", Kind.Rift => "SM_Shard_Portal", Kind.ShockWave => "SM_Plasma_Mesh", _ => null };
                particle.Renderer = MakeSurface(track.Kind, asset, MaterialFor(particle.Kind));
                // Widen the crack bounds so the curved mesh is not culled while only its
                // centre is off screen.
                if (particle.Kind == Kind.CrackSpline)
                {
                    Bounds wideBounds = particle.Renderer.localBounds;
                    wideBounds.Expand(3.0f);
                    particle.Renderer.localBounds = wideBounds;
                }
            }
            // Stored for FaceCamera, which pushes the surface this far toward the camera.
            particle.CameraOffset = Value(18);
            Transform t = particle.Renderer.transform;
            t.localPosition = particle.LocalPosition;
            t.localScale = scale;
            // Lerping quaternion components separately does not keep unit length, hence the
            // normalize.
            t.localRotation = new Quaternion(Value(3), Value(4), Value(5), Value(6)).normalized;
            Vector4 extra = new(Value(14), Value(15), Value(16), Value(17));
            _properties.Clear();
            _properties.SetVector("_ParticleColor", color);
            switch (particle.Kind)
            {
                case Kind.Corona: _properties.SetVector("_CoronaDynamics", extra); break;
                case Kind.CrossFlare: _properties.SetVector("_ParticleSize", new Vector4(scale.x, scale.y, 0f, 0f)); break;
                // The center is read after localPosition is set, but before FaceCamera moves the
                // surface toward the camera.
                case Kind.CrackSpline: _properties.SetVector("_SplineDynamics", extra); _properties.SetVector("_SplineCenter", t.position); break;
                case Kind.ElectricArcsResidual:
                    // Aim the arc mesh's X axis at the sampled endpoint instead of changing
                    // its cross-section.
                    Vector3 residual = new(extra.y, extra.z, extra.w);
                    // Aims only when the residual is longer than 0.1: (0.05, 0.05, 0.05) has
                    // squared length 0.0075 and leaves the sampled rotation unchanged.
                    if (residual.sqrMagnitude > 0.01f) t.localRotation = Quaternion.FromToRotation(Vector3.right, residual) * t.localRotation;
                    // The last component is the track's progress, from 0 up to but excluding 1.
                    _properties.SetVector("_ArcDynamics", new Vector4(2f, extra.x, 1f, local / track.Duration));
                    break;
                case Kind.FloatingFrags: case Kind.Rift: _properties.SetVector("_GlassDynamics", extra); break;
                case Kind.ShockWave: _properties.SetFloat("_RefractionStrength", color.w); break;
            }
            particle.Renderer.SetPropertyBlock(_properties);
            // A scale of length 0.001 or less hides any kind; other kinds also need positive
            // alpha.
            particle.Renderer.enabled = scale.sqrMagnitude > 0.000001f && (particle.Kind == Kind.ShockWave || color.w > 0f);
        }

        /// <summary>
        /// Particles and smoke are derived purely from seconds, so time may jump or rewind; rate
        /// only scales ember lifetimes and the ember search window.
        /// </summary>
        internal void SetTime(float seconds, float rate)
        {
            Age = seconds;
            foreach (Particle particle in _particles) Apply(particle, seconds);
            _embers.SetTime(seconds, rate);
            // Example: Burst 2 and seconds 2.5 give smokeStart 0.5, so a smoke with Lifetime 1.2
            // is active at k ≈ 0.417.
            float smokeStart = seconds - Burst;
            foreach (Smoke smoke in _smoke)
            {
                bool active = smokeStart >= 0f && smokeStart < smoke.Lifetime;
                if (active && smoke.Renderer == null)
                {
                    // Rebuilt if never made or if the first material was destroyed.
                    if (_smokeMaterials == null || _smokeMaterials[0] == null) _smokeMaterials = ChestSourceMaterials.MakeRebootClosingSmoke();
                    smoke.Renderer = MakeSurface("SmokeInhale", null, _smokeMaterials[0]);
                    // MakeSurface set only slot 0; the full array replaces it.
                    smoke.Renderer.sharedMaterials = _smokeMaterials;
                }
                // Smoke that has never been active has no renderer to toggle.
                if (smoke.Renderer == null) continue;
                smoke.Renderer.enabled = active;
                if (!active) continue;
                float k = smokeStart / smoke.Lifetime;
                // Starts one unit out along Direction and moves inward by the cm/s rate converted
                // to metres. Example: 50 cm/s for 0.5 s gives 0.75. The value is not clamped, so
                // travel past one metre continues beyond the centre.
                smoke.LocalPosition = smoke.Direction * (1.0f - smokeStart * _profile.SmokeInwardCmPerSecond * 0.01f);
                // SmokeSizeCm is converted to metres and shaped by the size curve over normalized
                // lifetime.
                smoke.Renderer.transform.localScale = Vector3.one * (_profile.SmokeSizeCm * 0.01f * _profile.SmokeSize.Sample(k));
                // SmokeColor stops are spaced evenly over the lifetime. Example: 3 stops and k
                // 0.75 give phase 1.5, a halfway blend of stops 1 and 2. Math.Min keeps the upper
                // index in range.
                float phase = k * (_profile.SmokeColor.Length - 1);
                int colorIndex = (int)phase;
                Vector4 colorTint = Vector4.Lerp(ReadColor(_profile.SmokeColor[colorIndex]), ReadColor(_profile.SmokeColor[Math.Min(colorIndex + 1, _profile.SmokeColor.Length - 1)]), phase - colorIndex);
                _properties.Clear();
                // The per-smoke tint and the lifetime color multiply component-wise.
                _properties.SetVector("_ParticleColor", Vector4.Scale(smoke.Tint, colorTint));
                _properties.SetVector("_SmokeDynamics", new Vector4(_profile.SmokeFrame.Sample(k), _profile.SmokeEmission.Sample(k), 0f, 0f));
                smoke.Renderer.SetPropertyBlock(_properties);
            }
        }

        /// <summary>
        /// Call after SetTime: it overwrites the world position and rotation of every enabled
        /// surface, and does nothing while the root is inactive.
        /// </summary>
        internal void FaceCamera(Camera camera)
        {
            if (!_root.gameObject.activeInHierarchy) return;
            Transform cameraTransform = camera.transform;
            bool hasSourceTextures = RebootRefractionCamera.RequireSceneTextures(camera, true);
            foreach (Particle particle in _particles)
            {
                Renderer surface = particle.Renderer;
                if (surface == null || !surface.enabled) continue;
                // Without the scene textures only the arcs are drawn.
                surface.forceRenderingOff = !hasSourceTextures && particle.Kind != Kind.ElectricArcsResidual;
                // Recomputed from the stored local position each call, so repeated calls do not
                // accumulate the camera offset.
                Vector3 center = _root.TransformPoint(particle.LocalPosition);
                Vector3 away = cameraTransform.position - center;
                // If the camera sits on the centre, the reversed camera forward is used so
                // LookRotation gets a non-zero direction.
                if (away.sqrMagnitude < 0.0001f) away = -cameraTransform.forward;
                Vector3 outward = away.normalized * particle.CameraOffset;
                Transform t = surface.transform;
                t.position = center + outward;
                switch (particle.Kind)
                {
                    // Corona and CrossFlare face the camera position; Glow faces along the view
                    // axis, parallel to the screen.
                    case Kind.Corona: case Kind.CrossFlare: t.rotation = Quaternion.LookRotation(away, cameraTransform.up); break;
                    case Kind.Glow: t.rotation = Quaternion.LookRotation(-cameraTransform.forward, cameraTransform.up); break;
                    // Rift aims along the view axis and ShockWave toward the camera position; both
                    // then get an extra −90° turn about Y. Kinds not listed keep the rotation set
                    // in Apply.
                    case Kind.Rift: case Kind.ShockWave:
                        Vector3 surfaceAim = particle.Kind == Kind.Rift ? -cameraTransform.forward : away;
                        t.rotation = Quaternion.LookRotation(surfaceAim, cameraTransform.up) * Quaternion.Euler(0f, -90f, 0f); break;
                    default: break;
                }
            }
            foreach (Smoke smoke in _smoke)
            {
                if (smoke.Renderer == null || !smoke.Renderer.enabled) continue;
                smoke.Renderer.forceRenderingOff = !hasSourceTextures;
                // Smoke is screen-parallel and spun about its facing axis by its fixed Roll.
                smoke.Renderer.transform.SetPositionAndRotation(_root.TransformPoint(smoke.LocalPosition), Quaternion.LookRotation(-cameraTransform.forward, cameraTransform.up) * Quaternion.AngleAxis(smoke.Roll, Vector3.forward));
            }
            _embers.Surface.forceRenderingOff = !hasSourceTextures;
        }

        /// <summary>
        /// Only the ember mesh is destroyed; the root hierarchy and the cached materials are not
        /// touched.
        /// </summary>
        internal void Release() => _embers.Release();
    }

    // Embers are simulated at 60 Hz. All live rectangles share one indexed mesh,
    // avoiding per-ember hierarchies and Renderer updates.
    internal sealed class RebootClosingEmbers
    {
        /// <summary>
        /// Origin and InitialVelocity allow a restart when time rewinds; Simulated counts how many
        /// seconds have been integrated so far.
        /// </summary>
        private struct Ember
        {
            internal Vector3 Origin, InitialVelocity, Position, Velocity;
            internal float Born, Lifetime, Width, Height, Random, Simulated;
        }
        private const float Step = 1f / 60f;
        /// <summary>
        /// Each ember's four vertices share one position and differ only in this UV, so the mesh
        /// itself gives a quad no extent.
        /// </summary>
        private static readonly Vector2[] Corners = { new(0, 0), new(1, 0), new(1, 1), new(0, 1) };
        /// <summary>
        /// Shared by all batches.
        /// </summary>
        private static Material _material;
        private readonly RebootClosingEffects.Profile _profile;
        private readonly Ember[] _particles;
        private readonly Mesh _mesh;
        private readonly int[] _indices;
        private readonly List<Vector3> _positions = new();
        private readonly List<Vector2> _uv = new();
        private readonly List<Vector4> _sprite = new();
        private readonly List<Color> _colors = new();
        internal Renderer Surface { get; }
        /// <summary>
        /// Four vertices per live ember.
        /// </summary>
        internal int ActiveCount => _positions.Count / 4;

        /// <summary>
        /// The renderer starts disabled and is enabled only when SetTime finds live embers.
        /// </summary>
        internal RebootClosingEmbers(Transform parent, RebootClosingEffects.Profile profile, Material flare)
        {
            _profile = profile;
            if (_material == null) _material = ChestSourceMaterials.MakeRebootArrivalSparks(flare);
            GameObject holder = new("Embers");
            holder.transform.SetParent(parent, false);
            _mesh = new Mesh { name = "Reboot Van closing ember batch" };
            _mesh.MarkDynamic();
            holder.AddComponent<MeshFilter>().sharedMesh = _mesh;
            MeshRenderer renderer = holder.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = _material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.enabled = false;
            Surface = renderer;
            // The fixed seed makes ember placement the same on every run.
            System.Random rng = new(30899);
            _particles = new Ember[profile.EmberBirths.Length];
            _indices = new int[_particles.Length * 6];
            for (int i = 0; i < _particles.Length; i++)
            {
                // A uniform z in [-1, 1) and a uniform azimuth give a uniform direction on the
                // sphere; the radius ranges from 1.5 to 2.1.
                float z = (float)rng.NextDouble() * 2f - 1f, azimuth = (float)rng.NextDouble() * Mathf.PI * 2f;
                float xy = Mathf.Sqrt(1f - z * z);
                Vector3 origin = new Vector3(xy * Mathf.Cos(azimuth), z, xy * Mathf.Sin(azimuth)) * (1.5f + 0.6f * (float)rng.NextDouble());
                // The initial velocity points outward at up to a tenth of the origin vector per
                // second.
                Vector3 velocity = origin * (0.1f * (float)rng.NextDouble());
                _particles[i] = new Ember
                {
                    Born = profile.EmberBirths[i], Lifetime = 0.3f + 0.2f * (float)rng.NextDouble(),
                    Width = 1.2f + 1.2f * (float)rng.NextDouble(), Height = 1.2f + 1.2f * (float)rng.NextDouble(),
                    Random = (float)rng.NextDouble(), Origin = origin, Position = origin, InitialVelocity = velocity, Velocity = velocity
                };
                // Each index group forms two triangles, (0,1,2) and (0,2,3), over its own four
                // vertices. Live embers are appended in order, so the nth live ember always uses
                // vertices 4n..4n+3, and a prefix of this fixed buffer fits any live set.
                int vertex = 4 * i, index = 6 * i;
                _indices[index] = vertex; _indices[index + 1] = vertex + 1; _indices[index + 2] = vertex + 2;
                _indices[index + 3] = vertex; _indices[index + 4] = vertex + 2; _indices[index + 5] = vertex + 3;
            }
        }

        /// <summary>
        /// Lifetimes are at most 0.5 s times rate. Example: at seconds 3 and rate 1, the search
        /// starts at births ≥ 2.5, since an ember born at 2.4 would already be 0.6 s old.
        /// </summary>
        internal void SetTime(float seconds, float rate)
        {
            _positions.Clear(); _uv.Clear(); _sprite.Clear(); _colors.Clear();
            int first = Array.BinarySearch(_profile.EmberBirths, seconds - 0.5f * rate);
            // A negative result is the complement of the insertion point.
            if (first < 0) first = ~first;
            for (int i = first; i < _particles.Length; i++)
            {
                ref Ember particle = ref _particles[i];
                float local = seconds - particle.Born;
                // Births ascend, so the first unborn ember ends the scan.
                if (local < 0f) break;
                float curve = local / (particle.Lifetime * rate);
                if (curve >= 1f) continue;
                // Time moved backwards, so the ember restarts from its initial state and is
                // re-integrated.
                if (local < particle.Simulated) { particle.Simulated = 0f; particle.Position = particle.Origin; particle.Velocity = particle.InitialVelocity; }
                // Fixed 60 Hz steps; integration stops once the ember is within 0.005 of the
                // centre.
                while (particle.Simulated + Step <= local && particle.Position.sqrMagnitude >= 0.000025f)
                {
                    particle.Simulated += Step;
                    float distanceMeters = particle.Position.magnitude;
                    // Pull equals the birth-time curve value times (distance in cm)^0.4 times
                    // 0.01. Example: 1.5 m gives 150^0.4 ≈ 7.42, so a pull of about 0.074 times
                    // the curve value.
                    float attraction = _profile.EmberAttraction.Sample(particle.Born) * Mathf.Pow(distanceMeters * 100f, 0.4f) * 0.01f;
                    // Dividing by 1 + 1/60 scales velocity by 60/61 each step.
                    particle.Velocity = (particle.Velocity - particle.Position.normalized * attraction * Step) / 1.0166667f;
                    particle.Position += particle.Velocity * Step;
                }
                float speed = particle.Velocity.magnitude;
                // Embers that reached the centre are dropped.
                if (particle.Position.sqrMagnitude < 0.000025f) continue;
                // The ratio grows from 3 to 20 as |vertical speed| rises to 7.5; for example, 3.75
                // gives 11.5.
                float verticalRatio = 3.0f + 17.0f * Mathf.Clamp01(Mathf.Abs(particle.Velocity.y) / 7.5f);
                float meshScale = 0.015f * _profile.EmberSize.Sample(curve)
                                  * _profile.EmberSpeedSize.Sample(Mathf.Clamp01(speed / 7.5f))
                                  * _profile.EmberDistanceSize.Sample(0f);
                // Stored in UV1: x is the width-based size, z the per-ember random value, w the
                // stretched aspect.
                Vector4 extra = new(particle.Width * meshScale, 0f, particle.Random, verticalRatio * particle.Height / particle.Width);
                // One constant color with components above 1 is used for every ember.
                Color tint = new Color(4.16504f, 24.7513f, 25f);
                foreach (Vector2 corner in Corners)
                {
                    _positions.Add(particle.Position); _uv.Add(corner); _sprite.Add(extra); _colors.Add(tint);
                }
            }
            // With no live embers the renderer is disabled and the mesh keeps its last contents.
            Surface.enabled = ActiveCount > 0;
            if (!Surface.enabled) return;
            // Clear comes first so the smaller new vertex list never conflicts with indices from a
            // larger previous frame.
            _mesh.Clear();
            _mesh.SetVertices(_positions); _mesh.SetUVs(0, _uv); _mesh.SetUVs(1, _sprite); _mesh.SetColors(_colors);
            _mesh.SetTriangles(_indices, 0, ActiveCount * 6, 0, true);
            Bounds bounds = _mesh.bounds;
            // Bounds computed from the ember centres miss the quads drawn around them, so they are
            // widened by 1 on each side.
            bounds.Expand(2f);
            _mesh.bounds = bounds;
        }

        /// <summary>
        /// The shared static material is not destroyed.
        /// </summary>
        internal void Release() => UnityEngine.Object.Destroy(_mesh);
    }
}
