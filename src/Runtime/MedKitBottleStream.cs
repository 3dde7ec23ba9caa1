/*
 * Drives a camera-facing sprite stream from a bottle socket, timed by a normalized animation
 * progress. Prepare loads and validates a JSON profile and precomputes ascending particle birth
 * times. It also checks the atlas PNG against a stored SHA-256 hash, recolors it and builds a
 * transparent soft-particle material, all held in statics shared by every instance. A failure sets
 * a flag that stops later attempts. Create builds a hidden, inactive stream under a bottle. Follow
 * turns progress into a source age and counts spawned and live particles, and PrepareCameraMesh
 * rebuilds one quad per live particle before each camera renders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace PeakFortnite.Runtime
{
    internal sealed class MedKitBottleStream : MonoBehaviour
    {
        /// <summary>
        /// The atlas is 256 px square, cut into a 4×4 grid of 64 px cells, which is 0.25 in UV.
        /// </summary>
        private const int AtlasSize = 256;
        private const int AtlasColumns = 4;
        /// <summary>
        /// The birth schedule may not exceed this count; _sprites is sized by it.
        /// </summary>
        private const int Capacity = 8;
        /// <summary>
        /// Multiplied into the Alpha curve before clamping, so full opacity is never reached.
        /// </summary>
        private const float NaturalAlpha = 0.6f;
        /// <summary>
        /// The shader receives the reciprocal, 5, as its fade factor.
        /// </summary>
        private const float SoftDistance = 0.2f;
        private const string AssetName = "med-kit-bottle-stream";
        private static Profile _source;
        private static Material _material;
        /// <summary>
        /// Birth times in seconds measured from NotifyStart, in ascending order; loops break at the
        /// first unborn particle because of that order.
        /// </summary>
        private static float[] _births;
        /// <summary>
        /// Once set it is never cleared here, so Prepare stops retrying.
        /// </summary>
        private static bool _unavailable;
        private static readonly System.Random Variation = new System.Random();
        private Mesh _mesh;
        private MeshRenderer _renderer;
        private readonly List<Vector3> _vertices = new List<Vector3>(32);
        private readonly List<Vector2> _uv = new List<Vector2>(32);
        private readonly List<Color32> _colors = new List<Color32>(32);
        private readonly List<int> _indices = new List<int>(48);
        /// <summary>
        /// Per-birth sprite size and U/V flips, chosen when the stream activates.
        /// </summary>
        private readonly (float size, bool flipU, bool flipV)[] _sprites = new(float, bool, bool)[Capacity];

        /// <summary>
        /// -1 means stopped; Follow sets the age.
        /// </summary>
        internal float SourceAge { get; private set; } = -1;
        internal Renderer Surface => _renderer;
        internal Transform Nozzle => transform;
        internal int LiveCount { get; private set; }
        internal int SpawnedCount { get; private set; }

        private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        /// <summary>
        /// The age at which the last particle has died: last birth plus lifetime.
        /// </summary>
        private static float EndAge => _births[_births.Length - 1] + _source.Lifetime;

        [Serializable]
        private sealed class Curve
        {
            /// <summary>
            /// At maps (t - Min)·InvRange into 0..1, then interpolates evenly spaced samples. With
            /// Min 0, InvRange 2 and samples [0, 1, .5], t = .375 gives position 1.5 and the result
            /// .75.
            /// </summary>
            public float Min;
            public float InvRange;
            public float[] Samples;
            internal bool Valid => Finite(Min) && Finite(InvRange) && InvRange > 0 &&
                Samples?.Length >= 2 && Array.TrueForAll(Samples, Finite);
            internal float At(float t)
            {
                var position = Mathf.Clamp01((t - Min) * InvRange) * (Samples.Length - 1);
                var index = (int)position;
                return Mathf.Lerp(Samples[index], Samples[Mathf.Min(index + 1, Samples.Length - 1)],
                    position - index);
            }
        }

        [Serializable]
        private sealed class Curves
        {
            public Curve Spawn, Size, Progress, Alpha;
        }

        [Serializable]
        private sealed class Profile
        {
            public int Version;
            public float TrackSeconds, NotifyStart, NotifyEnd, Delay, Rate, Lifetime;
            public float SizeMinMetres, SizeMaxMetres, AccelerationMetres, CameraOffset;
            public float SocketPitchDegrees;
            public float[] SocketPosition;
            public string AtlasSHA256;
            public Curves Curves;
            /// <summary>
            /// Timing and size constants must match exact values, so any change to them rejects the
            /// profile. Only the socket, pitch, hash and curves can vary.
            /// </summary>
            internal bool Valid => Version == 1 && TrackSeconds == 10.6f &&
                NotifyStart == 1.8698727f && NotifyEnd == 2.7856863f && Delay == .25f &&
                Rate == 15 && Lifetime == .3f && SizeMinMetres == .35f && SizeMaxMetres == .55f &&
                AccelerationMetres == -2 && CameraOffset == .1f && SocketPosition?.Length == 3 &&
                Array.TrueForAll(SocketPosition, Finite) && Finite(SocketPitchDegrees) &&
                Curves?.Spawn?.Valid == true && Curves.Size?.Valid == true &&
                Curves.Progress?.Valid == true && Curves.Alpha?.Valid == true;
        }

        // SpawnPerUnitCurve integrates the independent fractional carries
        // through notify 1.87-2.79s without rounding each frame down.
        private static float[] Schedule(Profile profile)
        {
            var births = new List<float>(Capacity);
            var carry = 0f;
            var active = profile.NotifyEnd - profile.NotifyStart;
            // Walks 1/240 s steps from Delay to the notify window length. Each step expects the
            // trapezoid average of the Spawn curve times Rate times the step length. A flat curve
            // of 1 at Rate 15 gives .0625 per step, one birth every 16 steps.
            for (var start = profile.Delay; start < active; start += 1f / 240)
            {
                var end = Mathf.Min(active, start + 1f / 240);
                var expected = (profile.Curves.Spawn.At(start) + profile.Curves.Spawn.At(end)) *
                    .5f * profile.Rate * (end - start);
                if (carry + expected >= 1)
                {
                    // The birth falls inside the step, at the fraction of this step's count needed
                    // to reach 1. With carry .95 and expected .0625 it lands 0.8 through, and
                    // carry ends at .0125.
                    births.Add(Mathf.Lerp(start, end, (1 - carry) / expected));
                    carry -= 1;
                }
                carry += expected;
            }
            // Zero births or more than Capacity throws, which Prepare turns into the unavailable
            // state.
            if (births.Count < 1 || births.Count > Capacity)
                throw new InvalidDataException("Invalid Med Kit bottle birth count");
            return births.ToArray();
        }

        internal static void Prepare()
        {
            // Returns at once after success or after a recorded failure.
            if (_material != null || _unavailable) return;
            Texture2D atlas = null;
            Material material = null;
            try
            {
                var model = ChestModelPool.Prepare("FNBR_First_Aid_Kit_Gadget_LOD0");
                var lifetime = model?.GetComponent<ImportedModelLifetime>();
                // Without a prepared model carrying ImportedModelLifetime it returns without
                // setting _unavailable, so later calls retry.
                if (lifetime == null) return;
                var root = FortniteModelLoader.ModelRoot;
                var profile = BuildSerializer.Deserialize<Profile>(
                    File.ReadAllText(Path.Combine(root, "med-kit-bottle-stream.json")));
                if (profile?.Valid != true) throw new InvalidDataException("Invalid Paprika bottle emitter profile");
                var births = Schedule(profile);
                var shader = Shader.Find("Universal Render Pipeline/Particles/Unlit");
                if (shader == null || !shader.isSupported) throw new InvalidDataException("Med Kit bottle particle shader unavailable");
                var png = File.ReadAllBytes(Path.Combine(root, "med-kit-bottle-stream.png"));
                using (var sha = SHA256.Create())
                    if (BitConverter.ToString(sha.ComputeHash(png)).Replace("-", "").ToLowerInvariant() != profile.AtlasSHA256)
                        throw new InvalidDataException("Original Med Kit thickness and alpha atlas changed");
                // The final true marks the texture linear, so no sRGB conversion applies; there
                // are no mipmaps.
                atlas = new Texture2D(AtlasSize, AtlasSize, TextureFormat.RGBA32, false, true)
                {
                    name = "Paprika bottle thickness and alpha",
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear
                };
                if (!ImageConversion.LoadImage(atlas, png) ||
                    atlas.width != AtlasSize || atlas.height != AtlasSize)
                    throw new InvalidDataException("Invalid original Med Kit bottle atlas dimensions");
                // Red is read as a 0..1 value. Red is zeroed, green rises from 170 to 255 as that
                // value goes 0 to 1, blue interpolates between the two constants, and alpha is
                // kept.
                var pixels = atlas.GetPixels32();
                for (var i = 0; i < pixels.Length; i++)
                {
                    var alphaProgress = pixels[i].r / 255f;
                    pixels[i] = new Color32(0, (byte)Mathf.RoundToInt(170f * (1 + .5f * alphaProgress)),
                        (byte)Mathf.RoundToInt(255f * Mathf.Lerp(0.324658f,0.268398f,alphaProgress)),
                        pixels[i].a);
                }
                atlas.SetPixels32(pixels);
                // Passing true frees the CPU copy, so the pixels cannot be read back afterwards.
                atlas.Apply(false, true);
                material = new Material(shader)
                {
                    name = "Med Kit bottle stream",
                    renderQueue = (int)RenderQueue.Transparent
                };
                material.SetTexture("_BaseMap", atlas);
                // A green component above 1 boosts green further.
                material.SetColor("_BaseColor", new Color(1, 1.5f, 1, 1));
                material.SetFloat("_Surface", 1);
                material.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
                material.SetFloat("_DstBlend", (float)BlendMode.OneMinusSrcAlpha);
                material.SetFloat("_ZWrite", 0);
                material.SetFloat("_Cull", (float)CullMode.Off);
                material.SetFloat("_SoftParticlesEnabled", 1);
                material.SetVector("_SoftParticleFadeParams", new Vector4(0, 1 / SoftDistance, 0, 0));
                // Keywords and the render tag are set along with the float properties because the
                // properties alone do not switch the URP shader variant at runtime.
                material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                material.EnableKeyword("_SOFTPARTICLES_ON");
                material.SetOverrideTag("RenderType", "Transparent");
                // The atlas and material are handed to the model's Owned list before the statics
                // are published.
                lifetime.Owned.Add(atlas);
                lifetime.Owned.Add(material);
                _source = profile;
                _births = births;
                _material = material;
            }
            catch (Exception e)
            {
                if (atlas != null) Destroy(atlas);
                if (material != null) Destroy(material);
                _unavailable = true;
                Debug.LogWarning($"Original Med Kit bottle stream unavailable: {e.Message}");
            }
        }

        /// <summary>
        /// Progress is normalized over TrackSeconds. The window is [0, EndAge) in source age, and
        /// it is false whenever Prepare has not succeeded.
        /// </summary>
        internal static bool InWindow(float progress)
        {
            if (_material == null) return false;
            var age = progress * _source.TrackSeconds - _source.NotifyStart;
            return age >= 0 && age < EndAge;
        }

        /// <summary>
        /// Reads _source, so it requires a successful Prepare. The layer is copied from the bottle,
        /// and the socket pitch rotates about local Z.
        /// </summary>
        internal static MedKitBottleStream Create(Transform bottle)
        {
            var go = new GameObject("Paprika FX_Bottle") { layer = bottle.gameObject.layer };
            go.SetActive(false);
            go.transform.SetParent(bottle, false);
            var socket = _source.SocketPosition;
            go.transform.SetLocalPositionAndRotation(
                new(socket[0], socket[1], socket[2]),
                Quaternion.AngleAxis(_source.SocketPitchDegrees, Vector3.forward));
            var stream = go.AddComponent<MedKitBottleStream>();
            // Each instance owns a mesh, destroyed in OnDestroy; MarkDynamic because it is rebuilt
            // for every camera.
            stream._mesh = new Mesh { name = "Paprika bottle sprites" };
            stream._mesh.MarkDynamic();
            go.AddComponent<MeshFilter>().sharedMesh = stream._mesh;
            stream._renderer = go.AddComponent<MeshRenderer>();
            stream._renderer.sharedMaterial = _material;
            stream._renderer.shadowCastingMode = ShadowCastingMode.Off;
            stream._renderer.receiveShadows = false;
            stream._renderer.enabled = false;
            return stream;
        }

        internal void Follow(float progress)
        {
            SourceAge = progress * _source.TrackSeconds - _source.NotifyStart;
            if (SourceAge < 0) { Stop(); return; }
            // After a stream has run to EndAge and switched itself off, SpawnedCount stays
            // nonzero. Scrubbing back into the window then keeps it off until a negative age calls
            // Stop.
            if (SourceAge < EndAge && !gameObject.activeSelf)
            {
                // Freeze size and atlas cells when the first particle begins.
                if (SpawnedCount != 0) return;
                for (var i = 0; i < _births.Length; i++)
                    _sprites[i] = (Mathf.Lerp(_source.SizeMinMetres, _source.SizeMaxMetres,
                        (float)Variation.NextDouble()), Variation.Next(2) == 1, Variation.Next(2) == 1);
                gameObject.SetActive(true);
            }
            // Counts are recomputed from scratch on each call, so scrubbing backwards lowers them.
            SpawnedCount = 0; LiveCount = 0;
            foreach (var birth in _births)
            {
                var age = SourceAge - birth;
                if (age < 0) break;
                SpawnedCount += 1;
                if (age < _source.Lifetime) LiveCount += 1;
            }
            // Deactivating fires OnDisable, which unsubscribes from rendering and hides the
            // renderer.
            if (SourceAge >= EndAge && gameObject.activeSelf) gameObject.SetActive(false);
        }

        /// <summary>
        /// Runs from beginCameraRendering for every camera, building the quads from that camera's
        /// view. It hides the renderer when nothing is live or RequireSceneTextures returns false.
        /// </summary>
        internal void PrepareCameraMesh(Camera camera)
        {
            if (camera == null || !isActiveAndEnabled || LiveCount == 0 ||
                !RebootRefractionCamera.RequireSceneTextures(camera, false))
            {
                _renderer.enabled = false;
                return;
            }
            _vertices.Clear(); _uv.Clear(); _colors.Clear(); _indices.Clear();
            var view = camera.transform;
            var acceleration = Nozzle.up * _source.AccelerationMetres;
            // The stream axis is the acceleration projected onto the view plane. When that
            // projection is nearly zero (squared length ≤ 1e-4), it falls back to the camera's up.
            var streamAxis = Vector3.ProjectOnPlane(acceleration, view.forward);
            streamAxis = streamAxis.sqrMagnitude > 1e-4f ? streamAxis.normalized : view.up;
            var across = Vector3.Cross(streamAxis, view.forward);
            for (var i = 0; i < _births.Length; i++)
            {
                var age = SourceAge - _births[i];
                if (age < 0) break;
                if (age >= _source.Lifetime) continue;
                var progress = age / _source.Lifetime;
                // The blend grows with speed. With acceleration 2 and lifetime 0.3 it peaks at
                // .06, stretching width by up to 1.12× and length by up to 1.54×.
                var worldBlend = Mathf.Clamp01(acceleration.magnitude * age / 10);
                var size = _sprites[i].size * _source.Curves.Size.At(progress);
                var uThickness = size * .78f * .5f * (1 + 2 * worldBlend);
                var vThickness = size * 2.6f * .5f * (1 + 9 * worldBlend);
                // A ballistic path from the nozzle with no initial velocity, then pulled
                // CameraOffset metres toward the camera.
                var center = Nozzle.position + .5f * age * age * acceleration;
                center += (view.position - center).normalized * _source.CameraOffset;
                AddSprite(center, across * uThickness, streamAxis * vThickness, progress,
                    _sprites[i].flipU, _sprites[i].flipV);
            }
            _mesh.Clear();
            _mesh.SetVertices(_vertices);
            _mesh.SetUVs(0, _uv);
            _mesh.SetColors(_colors);
            _mesh.SetTriangles(_indices, 0, true);
            _renderer.enabled = _vertices.Count != 0;
        }

        private void AddSprite(Vector3 center, Vector3 right, Vector3 up, float progress, bool flipU, bool flipV)
        {
            // The Progress curve picks one of 16 frames row by row from the top left; a value of
            // .5 gives frame 8, column 0, third row down.
            var frame = Mathf.Clamp((int)(_source.Curves.Progress.At(progress) * AtlasColumns * AtlasColumns),
                0, AtlasColumns * AtlasColumns - 1);
            // A half-texel inset keeps bilinear sampling from bleeding in neighbouring cells.
            const float halfTexel = .5f / AtlasSize;
            var u0 = frame % AtlasColumns / (float)AtlasColumns + halfTexel;
            var v0 = (AtlasColumns - 1 - frame / AtlasColumns) / (float)AtlasColumns + halfTexel;
            var u1 = u0 + .25f - 2 * halfTexel;
            var v1 = v0 + .25f - 2 * halfTexel;
            if (flipU) (u0, u1) = (u1, u0);
            if (flipV) (v0, v1) = (v1, v0);
            var first = _vertices.Count;
            // The quad spans -0.5..0.5 across and -0.4..0.6 along up, so more of it extends along
            // the stream axis.
            var origin = center - .5f * right - .4f * up;
            // Vertices are converted to local space because the mesh is drawn with this transform.
            _vertices.Add(transform.InverseTransformPoint(origin));
            _vertices.Add(transform.InverseTransformPoint(origin + right));
            _vertices.Add(transform.InverseTransformPoint(origin + right + up));
            _vertices.Add(transform.InverseTransformPoint(origin + up));
            _uv.Add(new(u0, v0)); _uv.Add(new(u1, v0));
            _uv.Add(new(u1, v1)); _uv.Add(new(u0, v1));
            // Vertex color is white, with alpha from the Alpha curve times NaturalAlpha.
            var color = new Color32(255, 255, 255,
                (byte)Mathf.RoundToInt(255 * Mathf.Clamp01(NaturalAlpha * _source.Curves.Alpha.At(progress))));
            for (var i = 0; i < 4; i++) _colors.Add(color);
            // Two triangles per quad, sharing the first and third corners.
            _indices.Add(first); _indices.Add(first + 1); _indices.Add(first + 2);
            _indices.Add(first); _indices.Add(first + 2); _indices.Add(first + 3);
        }

        /// <summary>
        /// Resetting SpawnedCount lets the next Follow inside the window pick new sizes and flips.
        /// </summary>
        internal void Stop()
        {
            SourceAge = -1; SpawnedCount = LiveCount = 0;
            if (gameObject.activeSelf) gameObject.SetActive(false);
        }

        private void Render(ScriptableRenderContext context, Camera camera) => PrepareCameraMesh(camera);
        /// <summary>
        /// Only enabled streams subscribe, so inactive ones never rebuild meshes.
        /// </summary>
        private void OnEnable() => RenderPipelineManager.beginCameraRendering += Render;
        private void OnDisable()
        {
            RenderPipelineManager.beginCameraRendering -= Render;
            if (_renderer != null) _renderer.enabled = false;
        }
        private void OnDestroy()
        {
            // Only the per-instance mesh is destroyed; the shared material belongs to the model's
            // Owned list.
            if (_mesh != null) Destroy(_mesh);
        }
    }
}
