// Stand-in for the game engine's ParticleSystem and ParticleSystemRenderer (UnityEngine): keeps settings and a particle list that ages and moves each frame; draws nothing; see README.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemCullingMode { Automatic = 0, PauseAndCatchup = 1, Pause = 2, AlwaysSimulate = 3 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
    public enum ParticleSystemStopAction { None = 0, Disable = 1, Destroy = 2, Callback = 3 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, Edge = 12 }
    public enum ParticleSystemAnimationTimeMode { Lifetime = 0, Speed = 1, FPS = 2 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemRenderSpace { View = 0, World = 1, Local = 2, Facing = 3, Velocity = 4 }
    public enum ParticleSystemMeshDistribution { UniformRandom = 0, NonUniformRandom = 1 }
    public enum ParticleSystemVertexStream { Position = 0, Normal = 1, Tangent = 2, Color = 3, UV = 4 }
    internal enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        static readonly List<ParticleSystem> Live = new();
        static bool s_Hooked;

        [Serializable]
        public struct MinMaxCurve
        {
            internal ParticleSystemCurveMode mode;
            internal float constantMin, constantMax, curveMultiplier;
            internal AnimationCurve curve;
            public MinMaxCurve(float constant) { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; curveMultiplier = 1f; curve = null; }
            public MinMaxCurve(float min, float max) { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; curveMultiplier = 1f; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { mode = ParticleSystemCurveMode.Curve; constantMin = constantMax = 0f; curveMultiplier = multiplier; this.curve = curve; }
            public float constant { get => constantMax; set => constantMax = value; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
            /// <summary>Value at a normalized time for a random blend 0..1 (as the engine evaluates it).</summary>
            public float Evaluate(float time, float lerpFactor = 0f) => mode switch
            {
                ParticleSystemCurveMode.Constant => constantMax,
                ParticleSystemCurveMode.TwoConstants => constantMin + (constantMax - constantMin) * lerpFactor,
                _ => curve != null ? curve.Evaluate(time) * curveMultiplier : curveMultiplier,
            };
        }

        [Serializable]
        public struct MinMaxGradient
        {
            internal Gradient gradient;
            internal Color color;
            public MinMaxGradient(Color color) { this.color = color; gradient = null; }
            public MinMaxGradient(Gradient gradient) { this.gradient = gradient; color = Color.white; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        [Serializable]
        public sealed class MainModule
        {
            /// <summary>
            /// playOnAwake is only stored in this stub, and nothing starts the system when it is
            /// created. The engine starts playback on awake when this flag is true; here a system
            /// stays stopped until Play, Simulate or Emit is called.
            /// </summary>
            public bool playOnAwake = true;
            public bool loop = true;
            public float duration = 5f;
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemCullingMode cullingMode;
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            public ParticleSystemStopAction stopAction;
            public int maxParticles = 1000;
            public MinMaxCurve startLifetime = 5f;
            public MinMaxCurve startSize = 1f;
            public MinMaxCurve startSpeed = 5f;
            public MinMaxCurve startRotation, startRotationX, startRotationY, startRotationZ;
            public MinMaxCurve gravityModifier;
            public MinMaxGradient startColor = Color.white;
            public bool startSize3D, startRotation3D;
        }

        /// <summary>
        /// Only an enabled flag exists here, and this stub never spawns particles on its own while
        /// playing. The engine's emission module also holds rates and bursts that create particles
        /// every frame; here particles appear only through Emit or SetParticles.
        /// </summary>
        [Serializable] public sealed class EmissionModule { public bool enabled = true; }

        [Serializable]
        public sealed class ShapeModule
        {
            public bool enabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public Vector3 scale = Vector3.one;
            public float randomDirectionAmount;
        }

        [Serializable]
        public sealed class TextureSheetAnimationModule
        {
            public bool enabled;
            public int numTilesX = 1, numTilesY = 1;
            public ParticleSystemAnimationTimeMode timeMode;
            public float fps = 30f;
            public MinMaxCurve frameOverTime, startFrame;
        }

        /// <summary>
        /// The size, colour and rotation-over-lifetime modules, and the texture sheet module above,
        /// are stored but never read by Advance. The engine applies them to live particles each
        /// frame.
        /// </summary>
        [Serializable] public sealed class SizeOverLifetimeModule { public bool enabled; public MinMaxCurve size = 1f; }
        [Serializable] public sealed class ColorOverLifetimeModule { public bool enabled; public MinMaxGradient color = Color.white; }
        [Serializable] public sealed class VelocityOverLifetimeModule { public bool enabled; public ParticleSystemSimulationSpace space; public MinMaxCurve x, y, z; }
        [Serializable] public sealed class RotationOverLifetimeModule { public bool enabled; public bool separateAxes; public MinMaxCurve x, y, z; }
        [Serializable] public sealed class LimitVelocityOverLifetimeModule { public bool enabled; public MinMaxCurve limit = 1f; public float dampen; }

        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public Vector3 rotation3D { get; set; }
            public float rotation { get => rotation3D.z; set => rotation3D = new Vector3(0f, 0f, value); }
            public Vector3 angularVelocity3D { get; set; }
            public float startLifetime { get; set; }
            public float remainingLifetime { get; set; }
            public Vector3 startSize3D { get; set; }
            public float startSize { get => startSize3D.x; set => startSize3D = new Vector3(value, value, value); }
            public Color32 startColor { get; set; }
            internal int MeshIndex;
        }

        public struct EmitParams
        {
            internal bool m_Position, m_Velocity, m_Size, m_Size3D, m_Lifetime, m_Color, m_Rotation3D, m_Angular3D, m_MeshIndex;
            Vector3 _position, _velocity, _size3D, _rotation3D, _angular3D; float _size, _lifetime; Color32 _color; int _meshIndex;
            public int meshIndex { get => _meshIndex; set { _meshIndex = value; m_MeshIndex = true; } }
            public Vector3 position { get => _position; set { _position = value; m_Position = true; } }
            public Vector3 velocity { get => _velocity; set { _velocity = value; m_Velocity = true; } }
            public float startSize { get => _size; set { _size = value; m_Size = true; } }
            public Vector3 startSize3D { get => _size3D; set { _size3D = value; m_Size3D = true; } }
            public float startLifetime { get => _lifetime; set { _lifetime = value; m_Lifetime = true; } }
            public Color32 startColor { get => _color; set { _color = value; m_Color = true; } }
            public Vector3 rotation3D { get => _rotation3D; set { _rotation3D = value; m_Rotation3D = true; } }
            public Vector3 angularVelocity3D { get => _angular3D; set { _angular3D = value; m_Angular3D = true; } }
        }

        readonly List<Particle> _particles = new();
        readonly System.Random _random = new();
        bool _playing, _emitting, _paused, _started;

        public MainModule main { get; } = new MainModule();
        public EmissionModule emission { get; } = new EmissionModule();
        public ShapeModule shape { get; } = new ShapeModule();
        public TextureSheetAnimationModule textureSheetAnimation { get; } = new TextureSheetAnimationModule();
        public SizeOverLifetimeModule sizeOverLifetime { get; } = new SizeOverLifetimeModule();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new ColorOverLifetimeModule();
        public VelocityOverLifetimeModule velocityOverLifetime { get; } = new VelocityOverLifetimeModule();
        public RotationOverLifetimeModule rotationOverLifetime { get; } = new RotationOverLifetimeModule();
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime { get; } = new LimitVelocityOverLifetimeModule();

        public ParticleSystem()
        {
            lock (Live)
            {
                Live.Add(this);
                if (!s_Hooked) { s_Hooked = true; PlayerLoop.rendering += TickAll; }
            }
        }

        public int particleCount => _particles.Count;
        /// <summary>Playing until stopped and empty (a paused system counts as playing, as in the engine).</summary>
        public bool isPlaying => _playing;
        public bool isEmitting => _playing && _emitting && !_paused;
        public float time { get; set; }

        IEnumerable<ParticleSystem> Systems(bool withChildren)
        {
            if (!withChildren) { yield return this; yield break; }
            foreach (var ps in GetComponentsInChildren<ParticleSystem>(true)) yield return ps;
        }

        public void Play() => Play(true);
        public void Play(bool withChildren) { foreach (var ps in Systems(withChildren)) { ps._playing = true; ps._emitting = true; ps._paused = false; ps._started = true; } }
        public void Pause() => Pause(true);
        public void Pause(bool withChildren) { foreach (var ps in Systems(withChildren)) if (ps._playing) ps._paused = true; }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var ps in Systems(withChildren))
            {
                ps._emitting = false; ps._paused = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) { ps._particles.Clear(); ps.time = 0f; }
                if (ps._particles.Count == 0) ps._playing = false;
            }
        }
        public void Clear() => Clear(true);
        public void Clear(bool withChildren) { foreach (var ps in Systems(withChildren)) ps._particles.Clear(); }

        /// <summary>Advances the simulation by t seconds (restart clears first); the system is left paused, as the engine does.</summary>
        public void Simulate(float t) => Simulate(t, true, true, true);
        public void Simulate(float t, bool withChildren) => Simulate(t, withChildren, true, true);
        public void Simulate(float t, bool withChildren, bool restart) => Simulate(t, withChildren, restart, true);
        /// <summary>
        /// The fixedTimeStep argument is ignored here, so the whole of t is applied in one Advance
        /// call; the engine can instead step the simulation in fixed intervals when that flag is
        /// true.
        /// </summary>
        public void Simulate(float t, bool withChildren, bool restart, bool fixedTimeStep)
        {
            foreach (var ps in Systems(withChildren))
            {
                if (restart) { ps._particles.Clear(); ps.time = 0f; }
                ps._playing = true; ps._paused = true; ps._started = true;
                ps.Advance(t);
            }
        }

        float Rand() => (float)_random.NextDouble();

        Vector3 EmitterPosition => main.simulationSpace == ParticleSystemSimulationSpace.World ? transform.position : Vector3.zero;
        Vector3 EmitterDirection => main.simulationSpace == ParticleSystemSimulationSpace.World ? transform.forward : Vector3.forward;

        Particle NewParticle()
        {
            float life = main.startLifetime.Evaluate(0f, Rand()), size = main.startSize.Evaluate(0f, Rand()), speed = main.startSpeed.Evaluate(0f, Rand());
            Vector3 offset = Vector3.zero, direction = EmitterDirection;
            // Only the Box shape moves the spawn point off the emitter and bends the direction
            // here. In the engine, Cone (the default shape), Sphere and the other shapes also
            // spread spawn positions and directions. In this stub those shapes all emit from the
            // emitter's origin along its forward axis.
            if (shape.enabled && shape.shapeType == ParticleSystemShapeType.Box)
            {
                var local = Vector3.Scale(shape.scale, new Vector3(Rand() - 0.5f, Rand() - 0.5f, Rand() - 0.5f));
                offset = main.simulationSpace == ParticleSystemSimulationSpace.World ? transform.rotation * local : local;
                if (shape.randomDirectionAmount > 0f) direction = Vector3.Slerp(direction, Random.onUnitSphere, shape.randomDirectionAmount).normalized;
            }
            return new Particle
            {
                position = EmitterPosition + offset,
                velocity = direction * speed,
                startLifetime = life,
                remainingLifetime = life,
                startSize = size,
                startColor = main.startColor.color,
                rotation3D = main.startRotation3D
                    ? new Vector3(main.startRotationX.Evaluate(0f, Rand()), main.startRotationY.Evaluate(0f, Rand()), main.startRotationZ.Evaluate(0f, Rand())) * Mathf.Rad2Deg
                    : new Vector3(0f, 0f, main.startRotation.Evaluate(0f, Rand()) * Mathf.Rad2Deg),
            };
        }

        public void Emit(int count)
        {
            for (int i = 0; i < count && _particles.Count < main.maxParticles; i++) _particles.Add(NewParticle());
            if (count > 0) { _playing = true; _started = true; }
        }

        public void Emit(EmitParams emitParams, int count)
        {
            for (int i = 0; i < count && _particles.Count < main.maxParticles; i++)
            {
                var p = NewParticle();
                if (emitParams.m_Position) p.position = emitParams.position;
                if (emitParams.m_Velocity) p.velocity = emitParams.velocity;
                if (emitParams.m_Size) p.startSize = emitParams.startSize;
                if (emitParams.m_Size3D) p.startSize3D = emitParams.startSize3D;
                if (emitParams.m_Lifetime) { p.startLifetime = emitParams.startLifetime; p.remainingLifetime = emitParams.startLifetime; }
                if (emitParams.m_Color) p.startColor = emitParams.startColor;
                if (emitParams.m_Rotation3D) p.rotation3D = emitParams.rotation3D;
                if (emitParams.m_Angular3D) p.angularVelocity3D = emitParams.angularVelocity3D;
                if (emitParams.m_MeshIndex) p.MeshIndex = emitParams.meshIndex;
                _particles.Add(p);
            }
            if (count > 0) { _playing = true; _started = true; }
        }

        /// <summary>
        /// This method is internal in the stub, while the engine's GetParticles is public. Code
        /// outside this assembly therefore cannot read particles back here.
        /// </summary>
        internal int GetParticles(Particle[] particles, int size, int offset = 0)
        {
            int n = Math.Max(0, Math.Min(size, _particles.Count - offset));
            for (int i = 0; i < n; i++) particles[i] = _particles[offset + i];
            return n;
        }

        public void SetParticles(Particle[] particles) => SetParticles(particles, particles.Length, 0);
        public void SetParticles(Particle[] particles, int size, int offset = 0)
        {
            _particles.Clear();
            for (int i = 0; i < size && _particles.Count < main.maxParticles; i++) _particles.Add(particles[offset + i]);
        }

        static void TickAll()
        {
            ParticleSystem[] systems;
            lock (Live) { Live.RemoveAll(ps => ps.m_Destroyed); systems = Live.ToArray(); }
            float dt = Time.deltaTime;
            foreach (var ps in systems)
            {
                if (ps.m_Destroyed || ps.gameObject == null || !ps.gameObject.activeInHierarchy || !ps._playing || ps._paused) continue;
                ps.Advance(dt);
            }
        }

        /// <summary>Ages particles, removes the dead, applies gravity and velocity; a stopped or finished non-looping system stops once empty.</summary>
        void Advance(float dt)
        {
            if (dt <= 0f) return;
            time += dt;
            Vector3 gravity = Physics.gravity;
            for (int i = _particles.Count - 1; i >= 0; i--)
            {
                var p = _particles[i];
                p.remainingLifetime -= dt;
                if (p.remainingLifetime <= 0f) { _particles.RemoveAt(i); continue; }
                p.velocity += gravity * main.gravityModifier.Evaluate(0f, 0.5f) * dt;
                // Velocity over lifetime is always evaluated at time 0 with no random blend, and
                // its space setting is ignored. The engine evaluates it over each particle's
                // normalized age.
                var extra = velocityOverLifetime.enabled ? new Vector3(velocityOverLifetime.x.Evaluate(0f), velocityOverLifetime.y.Evaluate(0f), velocityOverLifetime.z.Evaluate(0f)) : Vector3.zero;
                if (limitVelocityOverLifetime.enabled)
                {
                    float limit = limitVelocityOverLifetime.limit.Evaluate(1f - p.remainingLifetime / Math.Max(1e-6f, p.startLifetime));
                    if (p.velocity.magnitude > limit) p.velocity = Vector3.Lerp(p.velocity, p.velocity.normalized * limit, limitVelocityOverLifetime.dampen);
                }
                p.position += (p.velocity + extra) * dt;
                p.rotation3D += p.angularVelocity3D * dt;
                _particles[i] = p;
            }
            if (!main.loop && time >= main.duration) _emitting = false;
            if (!_emitting && _particles.Count == 0 && _started)
            {
                _playing = false; _started = false;
                if (main.stopAction == ParticleSystemStopAction.Destroy) Object.Destroy(gameObject);
                else if (main.stopAction == ParticleSystemStopAction.Disable) gameObject.SetActive(false);
            }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        Mesh[] _meshes = Array.Empty<Mesh>();
        float[] _weights = Array.Empty<float>();
        readonly List<ParticleSystemVertexStream> _streams = new() { ParticleSystemVertexStream.Position, ParticleSystemVertexStream.Normal, ParticleSystemVertexStream.Color, ParticleSystemVertexStream.UV };

        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; }
        public Vector3 pivot { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
        public bool enableGPUInstancing { get; set; } = true;
        public ParticleSystemMeshDistribution meshDistribution { get; set; }
        public Mesh mesh { get => _meshes.Length > 0 ? _meshes[0] : null; set => _meshes = value == null ? Array.Empty<Mesh>() : new[] { value }; }
        public void SetMeshes(Mesh[] meshes) => _meshes = meshes == null ? Array.Empty<Mesh>() : (Mesh[])meshes.Clone();
        public void SetMeshWeightings(float[] weightings) => _weights = weightings == null ? Array.Empty<float>() : (float[])weightings.Clone();
        public void SetActiveVertexStreams(List<ParticleSystemVertexStream> streams) { _streams.Clear(); _streams.AddRange(streams); }

        /// <summary>Bounds around the live particles (world-space particles are measured in world space).</summary>
        internal override Matrix4x4 ContentToWorld
        {
            get { var ps = GetComponent<ParticleSystem>(); return ps != null && ps.main.simulationSpace == ParticleSystemSimulationSpace.World ? Matrix4x4.identity : transform.localToWorldMatrix; }
        }
        internal override Bounds ContentBounds
        {
            get
            {
                var ps = GetComponent<ParticleSystem>();
                if (ps == null || ps.particleCount == 0) return default;
                var all = new ParticleSystem.Particle[ps.particleCount]; ps.GetParticles(all, all.Length);
                var b = new Bounds(all[0].position, Vector3.zero);
                foreach (var p in all) b.Encapsulate(new Bounds(p.position, p.startSize3D));
                return b;
            }
        }
    }
}
