/*
 * Plays a short burst of camera-facing smoke sprites at a socket on a held item, driven by a JSON
 * profile that is loaded and checked once. Prepare must succeed before Play does anything. It
 * builds the shared quad and material and stores the profile in static fields that every instance
 * reads. Each instance spawns its sprites hidden, gives each puff random motion and timing, and
 * poses, scales and tints them per camera in a render-pipeline callback. LateUpdate ends the
 * instance once the last puff can have faded or the patch transform is gone.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Rendering;

namespace PeakFortnite.Runtime
{
    // Data-driven converted Niagara port of FN Med Kit Gadget's changing poof.
    internal sealed class MedKitPatchPoof : MonoBehaviour
    {
        /// <summary>
        /// Piecewise-linear lookup over evenly spaced samples. With Min 0, InvRange 1 and five
        /// samples, t = 0.3 maps to position 1.2, giving 20% of the way from Samples[1] to
        /// Samples[2]. Out-of-range t clamps to the first or last sample, and Samples needs at
        /// least one entry.
        /// </summary>
        [Serializable]
        private sealed class Curve
        {
            public float Min;
            public float InvRange = 1;
            public float[] Samples;

            internal float At(float t)
            {
                float source = Mathf.Clamp01((t - Min) * InvRange) * (Samples.Length - 1);
                int first = (int)source;
                return Mathf.Lerp(Samples[first], Samples[Mathf.Min(first + 1, Samples.Length - 1)], source - first);
            }
        }

        [Serializable]
        private sealed class Profile
        {
            public int Version;
            public int SpawnCount;
            public float StartProgress, EndProgress;
            public float SocketYaw;
            public float Duration, Rate;
            public float LifetimeMin, LifetimeMax;
            public float SizeMinCm, SizeMaxCm, SizeGain;
            public float RotationSpeedDegrees, Drag, AccelerationCmPerSecond2;
            public float[] ParticleColor;
            public Curve Alpha, Size, SizeChoice, Spin;
        }

        private static readonly int ParticleColorId = Shader.PropertyToID("_ParticleColor");
        private static readonly int Dynamics = Shader.PropertyToID("_SmokeDynamics");
        /// <summary>
        /// One shared random source for all puffs, so every Play gets a different scatter.
        /// </summary>
        private static readonly System.Random Variation = new System.Random();
        private static Profile _source;
        private static Material _smoke;
        private static Mesh _quad;
        /// <summary>
        /// Set only after a failed attempt, so a bad profile or asset is not retried on every call.
        /// </summary>
        private static bool _unavailable;

        private sealed class Puff
        {
            internal Renderer Sprite;
            internal float Delay, Lifetime, Size, Angle, Spin, Alpha;
            internal Vector3 Velocity;
        }

        private Puff[] _puffs;
        private Transform _patch;
        private MaterialPropertyBlock _properties;
        private float _started;
        internal float Age => Time.time - _started;
        internal Renderer[] Surfaces { get; private set; }
        internal Transform Patch => _patch;

        internal static void Prepare()
        {
            if (_smoke != null || _unavailable) return;
            try
            {
                GameObject root = ChestModelPool.Prepare("FNBR_First_Aid_Kit_Gadget_LOD0");
                ImportedModelLifetime lifetime = root?.GetComponent<ImportedModelLifetime>();
                // Returns without setting _unavailable, so a later Prepare call can try again once
                // the model is available.
                if (lifetime == null) return;
                Profile profile = BuildSerializer.Deserialize<Profile>(File.ReadAllText(Path.Combine(FortniteModelLoader.ModelRoot, "med-kit-patch-poof.json")));
                // The spawn count must match Duration × Rate to within 0.01, because each puff's
                // delay is its index over Rate. This makes the last puff start at Duration, which
                // LateUpdate relies on. The four curves need two or more samples for At to
                // interpolate.
                if (profile == null || profile.Version != 1 || profile.SpawnCount < 1 || profile.SpawnCount > 32
                    || profile.Rate <= 0 || profile.Duration <= 0 || Mathf.Abs(profile.SpawnCount - profile.Duration * profile.Rate) > 0.01f
                    || profile.StartProgress <= 0 || profile.EndProgress <= profile.StartProgress || profile.EndProgress >= 1
                    || profile.LifetimeMin <= 0 || profile.LifetimeMax < profile.LifetimeMin || profile.Drag <= 0
                    || profile.ParticleColor?.Length != 4 || !(profile.Alpha?.Samples?.Length >= 2)
                    || !(profile.Size?.Samples?.Length >= 2) || !(profile.SizeChoice?.Samples?.Length >= 2)
                    || !(profile.Spin?.Samples?.Length >= 2)) throw new InvalidDataException("Invalid original Med Kit patch particle profile");
                var quad = new Mesh { name = "Med Kit Janus smoke sprite" };
                quad.vertices = new[] { new Vector3(-.5f, -.5f), new Vector3(.5f, -.5f), new Vector3(.5f, .5f), new Vector3(-.5f, .5f) };
                quad.uv = new[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up };
                quad.triangles = new[] { 0, 1, 2, 0, 2, 3 };
                _quad = quad;
                // Uploading with true drops the CPU copy of the mesh, so it cannot be edited after
                // this.
                _quad.UploadMeshData(true);
                lifetime.Owned.Add(_quad);
                _smoke = ChestSourceMaterials.MakeRebootClosingSmoke()[0];
                // Assigned last, so InNotify only reports a window once every shared resource
                // exists.
                _source = profile;
            }
            catch (Exception e) { _unavailable = true; Debug.LogWarning("Original Med Kit patch smoke unavailable: " + e.Message); }
        }

        /// <summary>
        /// True only within the half-open progress window [StartProgress, EndProgress).
        /// </summary>
        internal static bool InNotify(float progress) { return _source != null && progress >= _source.StartProgress && progress < _source.EndProgress; }

        internal static MedKitPatchPoof Play(Transform patch, Transform item)
        {
            if (_smoke == null || patch == null || item == null) return null;
            var go = new GameObject("NS_Consumable_MedKit_Poof_Converted");
            go.transform.SetParent(item, false);
            var poof = go.AddComponent<MedKitPatchPoof>();
            poof.Initialize(patch);
            return poof;
        }

        private static float Unit() { return (float)Variation.NextDouble(); }
        private static float Range(float min, float max) { return Mathf.Lerp(min, max, Unit()); }

        private void Initialize(Transform patch)
        {
            _patch = patch;
            _started = Time.time;
            _properties = new MaterialPropertyBlock();
            _puffs = new Puff[_source.SpawnCount];
            Surfaces = new Renderer[_puffs.Length];
            for (int index = 0; index < _puffs.Length; index++)
            {
                var go = new GameObject("Patch smoke sprite");
                go.transform.SetParent(transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = _quad;
                MeshRenderer sprite = go.AddComponent<MeshRenderer>();
                sprite.sharedMaterial = _smoke;
                sprite.shadowCastingMode = ShadowCastingMode.Off;
                sprite.receiveShadows = false;
                sprite.enabled = false;
                // About one puff in nine takes the circular-edge branch (plane < 2/9 out of a 0–2
                // range). It gets a square-root radial spread and is pushed fully up or down. The
                // others get a uniform vertical spread.
                float yaw = Unit() * Mathf.PI * 2, plane = Unit() * 2;
                bool circularEdge = plane < 2.0f / 9.0f;
                float distribution = circularEdge ? Mathf.Sqrt(Unit()) : 1;
                float stack = circularEdge ? (Unit() < 0.5f ? 0 : 1) : Unit();
                // The vertical part ranges from −4.5 to +4.5 before scaling. For example, stack 1
                // at speed 25 gives 4.5 × 25 × 0.01 = 1.125 upward. The 0.01 turns centimetres
                // into metres.
                Vector3 velocity = new Vector3(0, 9 * (stack - 0.5f), -2 * Mathf.Sin(yaw) * distribution) * Range(20, 30) * 0.01f;
                // Delays run from 1/Rate up to SpawnCount/Rate, so nothing shows at the instant of
                // Play. Size lerps from max toward min by the SizeChoice curve, then converts from
                // centimetres.
                _puffs[index] = new Puff {
                    Sprite = sprite, Delay = (index + 1) / _source.Rate, Lifetime = Range(_source.LifetimeMin, _source.LifetimeMax),
                    Velocity = velocity, Size = Mathf.Lerp(_source.SizeMaxCm, _source.SizeMinCm, _source.SizeChoice.At(Unit())) * 0.01f,
                    Angle = Range(0, 360), Spin = Range(-1, 1) * _source.RotationSpeedDegrees, Alpha = Range(0.75f, 1)
                };
                Surfaces[index] = sprite;
            }
            ReadSocket();
            // Drawing is driven per camera, not per frame, so the billboard faces each camera that
            // renders. OnDisable removes the handler.
            RenderPipelineManager.beginCameraRendering += OnCamera;
        }

        private void ReadSocket()
        {
            // Puts the emitter on the patch and turns it by SocketYaw about the patch's local up
            // axis.
            transform.SetPositionAndRotation(_patch.position, _patch.rotation * Quaternion.AngleAxis(_source.SocketYaw, Vector3.up));
        }

        /// <summary>
        /// The object is parented to the item, so between refreshes it keeps its last offset from
        /// the item.
        /// </summary>
        internal void FollowNotify(bool active) { if (active && _patch != null) ReadSocket(); }
        /// <summary>
        /// Duration + LifetimeMax bounds the latest moment any puff can still be alive: the last
        /// delay is about Duration, and no lifetime exceeds LifetimeMax.
        /// </summary>
        private void LateUpdate() { if (_patch == null || Age >= _source.Duration + _source.LifetimeMax) Stop(); }

        private void OnCamera(ScriptableRenderContext context, Camera camera)
        {
            if (_puffs == null || camera == null) return;
            Transform viewTransform = camera.transform;
            Quaternion viewRotation = Quaternion.LookRotation(viewTransform.forward, viewTransform.up);
            // When this returns false, every sprite is hidden for this camera.
            bool sceneIntact = RebootRefractionCamera.RequireSceneTextures(camera, false);
            // Acceleration divided by drag is the terminal velocity under linear drag.
            Vector3 acceleration = Vector3.up * (_source.AccelerationCmPerSecond2 * 0.01f / _source.Drag);
            float[] color = _source.ParticleColor;
            float age = Age;
            foreach (Puff puff in _puffs)
            {
                float localAge = age - puff.Delay;
                bool active = sceneIntact && localAge >= 0 && localAge < puff.Lifetime;
                puff.Sprite.enabled = active;
                if (active)
                {
                    float progress = localAge / puff.Lifetime, curveTime = localAge;
                    // This is the closed form of motion with linear drag. Position is terminal
                    // velocity × t, plus (v0 − terminal) × (1 − e^(−drag·t)) / drag. Velocity
                    // therefore eases from the spawn velocity toward the terminal velocity.
                    Vector3 local = acceleration * curveTime + (puff.Velocity - acceleration) * ((1 - Mathf.Exp(-curveTime * _source.Drag)) / _source.Drag);
                    Vector3 position = transform.position + transform.rotation * local;
                    // The sprite starts from the camera's rotation so it faces the viewer, then
                    // spins about its view axis. The extra angle grows with age, scaled by the
                    // Spin curve.
                    Quaternion rotation = viewRotation * Quaternion.AngleAxis(puff.Angle + puff.Spin * curveTime * _source.Spin.At(progress), Vector3.forward);
                    puff.Sprite.transform.SetPositionAndRotation(position, rotation);
                    float size = puff.Size * _source.SizeGain * _source.Size.At(progress);
                    // Dividing by the parent's x scale keeps the world size at the computed
                    // metres, assuming the hierarchy scales uniformly.
                    puff.Sprite.transform.localScale = Vector3.one * (size / transform.lossyScale.x);
                    _properties.SetVector(ParticleColorId, new Vector4(color[0], color[1], color[2], color[3] * puff.Alpha * _source.Alpha.At(progress)));
                    _properties.SetVector(Dynamics, new Vector4(progress, 0, 0, 0));
                    puff.Sprite.SetPropertyBlock(_properties);
                }
            }
        }

        internal void Stop()
        {
            // Deactivating first runs OnDisable at once, removing the camera handler before the
            // deferred Destroy.
            gameObject.SetActive(false);
            Destroy(gameObject);
        }

        private void OnDisable() { RenderPipelineManager.beginCameraRendering -= OnCamera; }
    }
}
