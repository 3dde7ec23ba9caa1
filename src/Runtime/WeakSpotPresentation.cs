/*
 * Spawns and animates either a weak-spot marker or a short impact burst at a surface point. Show
 * places a body object just off the surface, adds child MeshRenderers for each layer from meshes
 * and materials that Prepare builds once and shares, and then calls Animate so the first frame is
 * already posed. Update redraws every layer from unscaled age and destroys the object after its
 * lifetime. Per-layer tint, alpha, mode and mask go through one reused MaterialPropertyBlock.
 * While enabled, it asks for scene textures on any camera that renders it, and Release destroys
 * the shared assets so the next Show rebuilds them.
 */
using System;
using System.IO;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace PeakFortnite.Runtime
{
    /// <summary>Layered weak-spot marker and hit burst sprite.</summary>
    internal sealed class WeakSpotPresentation : MonoBehaviour
    {
        private static readonly string[] Names =
        {
            "Sm_Weakpoint_Ring_01", "Sm_Weakpoint_Ring_02",
            "Sm_Weakpoint_Crosshair_01", "Sm_Weakpoint_Dot_01",
            "S_Impact", "SM_ImpactMesh"
        };
        /// <summary>
        /// Indexed in parallel with Names. Show uses indices 4, 5 and 0 for impacts and 0 to 3 for
        /// markers.
        /// </summary>
        private static readonly Mesh[] Meshes = new Mesh[Names.Length];
        /// <summary>
        /// A non-null _material also means Prepare has finished.
        /// </summary>
        private static Material _material, _background;
        /// <summary>
        /// A 0.55-unit square quad in the local YZ plane, used for the marker background and the
        /// impact glow bits.
        /// </summary>
        private static Mesh _disk;
        /// <summary>
        /// Components above 1 are HDR tint intensities.
        /// </summary>
        private static readonly Color Blue = new Color(.09f, .40f, 2f, 1f);
        private static readonly Color Cyan = new Color(.105f, .636f, 3f, 1f);
        private static readonly Color Ring = new Color(.07f, .60f, 1.2f);
        private static readonly Color OuterRing = new Color(.09f, .39f, .85f);
        private static readonly Color Red = new Color(2.6f, .065f, .038f);
        private static readonly int Tint = Shader.PropertyToID("_Tint");
        private static readonly int Mask = Shader.PropertyToID("_Mask");
        private static readonly int Mode = Shader.PropertyToID("_Mode");
        private static readonly int Tile = Shader.PropertyToID("_Tile");
        private static readonly int FaceCamera = Shader.PropertyToID("_FaceCamera");
        private static readonly int Roll = Shader.PropertyToID("_Roll");
        /// <summary>
        /// Shared by every layer and cleared before each use, so values set for one layer do not
        /// carry into the next.
        /// </summary>
        private readonly MaterialPropertyBlock _properties =
            new MaterialPropertyBlock();
        /// <summary>
        /// Marker slots are 0 to 3 for the ring, crosshair and dot meshes, 4 and 6 for the starter
        /// rings and 5 for the background disk; impacts use slots 0 to 3.
        /// </summary>
        private readonly MeshRenderer[] _layers = new MeshRenderer[7];
        private GlowBit[] _bits;
        private float _born;
        /// <summary>
        /// Selects the burst animation, the 0.6 s lifetime and the non-camera-facing mode.
        /// </summary>
        private bool _impact;
        /// <summary>
        /// Relocated markers skip the starter rings and draw a smaller background.
        /// </summary>
        private bool _relocated;

        /// <summary>Creates one marker or a tool impact without colliders.</summary>
        internal static WeakSpotPresentation Show(Vector3 point, Vector3 normal,
            bool impact = false, bool relocated = false)
        {
            // Returns null when the meshes or the material cannot be built.
            if (!Prepare()) return null;
            var body = new GameObject(impact
                ? "Fortnite weak spot hit" : "Fortnite weak spot marker");
            // LookRotation falls back to forward as up when the normal is nearly vertical.
            // Together with the 90 degree yaw, this makes local +X point along the surface normal.
            var pose = Quaternion.LookRotation(-normal,
                Mathf.Abs(normal.y) > .97f ? Vector3.forward : Vector3.up)
                * Quaternion.Euler(0f, 90f, 0f);
            // Lifts the body 2.5 cm off the surface along the normal.
            body.transform.SetPositionAndRotation(point + normal * .025f, pose);
            var presentation = body.AddComponent<WeakSpotPresentation>();
            presentation._impact = impact;
            presentation._relocated = relocated;
            presentation._born = Time.unscaledTime;
            if (impact)
            {
                // The impact uses the impact sprite twice, then the impact mesh, then the first
                // ring.
                presentation.Layer(0, 4);
                presentation.Layer(1, 4);
                presentation.Layer(2, 5);
                presentation.Layer(3, 0);
                presentation.StartBits();
            }
            else
            {
                presentation.Layer(0, 0);
                presentation.Layer(1, 1);
                presentation.Layer(2, 2);
                presentation.Layer(3, 3);
                if (!relocated)
                {
                    presentation.Layer(4, 1);
                    presentation.Layer(6, 1);
                }
                // The background disk uses the transmittance material and sorting order -1, below
                // every mesh layer.
                presentation.Layer(5, _disk, _background, -1);
            }
            // Poses every layer before the first Update, so no frame shows default property
            // values.
            presentation.Animate(0f);
            return presentation;
        }

        /// <summary>Loads the marker meshes and builds the shared materials once.</summary>
        private static bool Prepare()
        {
            if (_material != null) return true;
            for (int i = 0; i < Names.Length; i++)
                if (Meshes[i] == null)
                {
                    SourceModel data;
                    // On failure, meshes already loaded stay cached and a later call retries only
                    // the missing ones.
                    if (!FortniteModelLoader.TryData(Names[i], out data)) return false;
                    Meshes[i] = FortniteModelLoader.MakeMesh(data, Vector3.zero);
                }
            // If the material fails, the meshes stay loaded and the next call tries the material
            // again.
            try { _material = ChestSourceMaterials.MakeWeakSpot(); }
            catch (InvalidDataException) { return false; }
            // One step earlier in the render queue, so the background is drawn before the marker
            // layers.
            _background = new Material(_material)
            {
                name = "Fortnite weak spot transmittance",
                renderQueue = _material.renderQueue - 1
            };
            // DstColor and Zero form a multiply blend, so the sprite's color scales whatever is
            // already behind it.
            _background.SetFloat("_SrcBlend", (float)UnityEngine.Rendering
                .BlendMode.DstColor);
            _background.SetFloat("_DstBlend", (float)UnityEngine.Rendering
                .BlendMode.Zero);
            // Faces along local X, which Show aligns with the surface normal.
            var mesh = new Mesh { name = "Weak spot background sprite" };
            mesh.vertices = new[]
            {
                new Vector3(0f, -.275f, -.275f), new Vector3(0f, -.275f, .275f),
                new Vector3(0f, .275f, .275f), new Vector3(0f, .275f, -.275f)
            };
            mesh.uv = new[]
            {
                new Vector2(0f, 0f), new Vector2(1f, 0f),
                new Vector2(1f, 1f), new Vector2(0f, 1f)
            };
            mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            _disk = mesh;
            // Passing true drops the CPU copy, so the mesh is no longer readable from script.
            _disk.UploadMeshData(true);
            return true;
        }
        /// <summary>
        /// The slot number doubles as the sorting order, so higher slots draw later.
        /// </summary>
        private void Layer(int slot, int mesh)
        {
            Layer(slot, Meshes[mesh], _material, slot);
        }
        private void Layer(int slot, Mesh mesh, Material material, int order)
        {
            _layers[slot] = CreateLayer(mesh, material, order);
        }
        private MeshRenderer CreateLayer(Mesh mesh, Material material, int order)
        {
            var child = new GameObject(mesh.name);
            // With worldPositionStays false, the child starts at the body's pose and AnimateLayer
            // then sets its local transform.
            child.transform.SetParent(transform, false);
            child.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = child.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.sortingOrder = order;
            return renderer;
        }

        /// <summary>Number of glow bits of an impact.</summary>
        internal int GlowBitCount { get { return _bits?.Length ?? 0; } }

        private void StartBits()
        {
            // Draws 4 to 20 bits, since Next's upper bound is exclusive.
            var random = new System.Random();
            float Range(float from, float to)
            {
                return Mathf.Lerp(from, to, (float)random.NextDouble());
            }
            _bits = new GlowBit[random.Next(4, 21)];
            for (int i = 0; i < _bits.Length; i++)
            {
                // Bits share the disk and sorting order 6; mode 4 with a random tile from 0 to 3
                // selects a chunk of the WeakSpotChunks mask.
                var renderer = CreateLayer(_disk, _material, 6);
                _properties.Clear();
                _properties.SetFloat(Mode, 4f);
                _properties.SetFloat(Tile, (float)random.Next(4));
                _properties.SetTexture(Mask,
                    ChestSourceMaterials.WeakSpotChunks);
                _properties.SetColor(Tint,
                    new Color(.75f, 1.17f, 6f, 1f));
                renderer.SetPropertyBlock(_properties);
                _bits[i] = new GlowBit
                {
                    Renderer = renderer,
                    Velocity = new Vector3(Range(-1f, 1f), Range(.6f, 7f),
                        Range(-1f, 1f)),
                    Life = Range(.3f, .6f),
                    Size = Range(.04f, .06f)
                };
            }
        }
        private void AnimateLayer(int slot, Vector3 size, float roll,
            Color color, float alpha, int mode = 0)
        {
            var renderer = _layers[slot];
            if (renderer == null) return;
            // Linear fades go negative once they end, so anything at or below 0.001 is hidden and
            // gets no property update.
            renderer.enabled = alpha > .001f;
            if (!renderer.enabled) return;
            renderer.transform.localScale = size;
            // Pushes each slot 1.5 mm further out along the normal, so higher slots sit in front.
            renderer.transform.localPosition = Vector3.right * (slot * .0015f);
            // Roll turns the layer about local X, that is, about the surface normal.
            renderer.transform.localRotation = Quaternion.Euler(roll, 0f, 0f);
            _properties.Clear();
            color.a = alpha;
            _properties.SetColor(Tint, color);
            _properties.SetFloat(Mode, mode);
            _properties.SetFloat(FaceCamera, _impact ? 0f : 1f);
            _properties.SetFloat(Roll, roll * Mathf.Deg2Rad);
            if (mode == 1 || mode == 2)
            {
                _properties.SetTexture(Mask,
                    ChestSourceMaterials.WeakSpotImpactMask(mode == 2));
            }
            renderer.SetPropertyBlock(_properties);
        }
        private void Animate(float age)
        {
            if (_impact)
            {
                // Each burst layer fades linearly and disappears at 0.15, 0.12, 0.135 and 0.2 s.
                // Example: at 0.05 s, layer 2 has alpha 0.7 * (1 - 0.37) = 0.44.
                AnimateLayer(0, Vector3.one * .1f, 0f,
                    new Color(3f, 4f, 8f), 1f - age / .15f, 1);
                AnimateLayer(1, new Vector3(.6f, .3f, .05f), 55f,
                    new Color(2f, 3f, 7f), 1f - age / .12f, 1);
                AnimateLayer(2, new Vector3(2f, 4f, 4f), 0f,
                    new Color(1.4f, 2f, 6f), .7f * (1f - age / .135f), 2);
                AnimateLayer(3, Vector3.one * 5f, 0f, Cyan,
                    .65f * (1f - age / .2f));
                foreach (var mote in _bits)
                {
                    var transform = mote.Renderer.transform;
                    mote.Renderer.enabled = age < mote.Life;
                    if (!mote.Renderer.enabled) continue;
                    // Bits follow a ballistic path from the body in world space; 7.5 * age squared
                    // is half of a gravity of 15.
                    transform.position = this.transform.position
                        + mote.Velocity * age
                        - Vector3.up * (7.5f * age * age);
                    // The disk is 0.55 wide, so dividing by 0.55 makes a bit Size units wide, and
                    // it shrinks to zero at the end of its Life.
                    transform.localScale = Vector3.one
                        * (mote.Size / .55f) * (1f - age / mote.Life);
                }
                return;
            }
            // The inner and outer rings spin in opposite directions at different rates.
            AnimateLayer(0, Vector3.one * 1.3f, -144f * age, Ring, .96f);
            AnimateLayer(1, Vector3.one * 1.5f, 117f * age, OuterRing, .22f);
            // Eight half-second pings run from 1 s to 5 s. Fade rises over 45 ms and falls between
            // 0.18 and 0.3. Example: ping 0.24 gives 1 * (1 - 0.5), so alpha 0.325.
            float ping = PulseAge(age, 1f, 8);
            float fade = Mathf.Clamp01(ping / .045f)
                * (1f - Mathf.InverseLerp(.18f, .3f, ping));
            AnimateLayer(2, Vector3.one * 1.5f, 0f, Red, .65f * fade);
            // The core pulses 59 times starting at 0.3 s. Its alpha is 1 only during the first
            // 0.3 s of each 0.5 s pulse.
            float core = PulseAge(age, .3f, 59);
            // Within a pulse the core shrinks from 0.75 to 0.525; outside the pulse window core is
            // 0.5, so its alpha is 0.
            AnimateLayer(3, Vector3.one * .75f * Mathf.Lerp(1f, .7f, core / .3f),
                0f, Red, core < .3f ? 1f : 0f, 5);
            if (!_relocated)
            {
                AnimateStarterRing(4, age);
                // The second starter ring runs 1/6 s behind the first; before that its clamped
                // life is 0, so it stays hidden.
                AnimateStarterRing(6, age - 1f / 6f);
            }
            // The background keeps a constant 0.42 alpha and is smaller on relocated markers.
            AnimateLayer(5, Vector3.one * (_relocated ? 1f : 1.5f), 0f,
                new Color(.19f, .27f, .36f), .42f, 3);
        }
        /// <summary>
        /// Returns the position within the current 0.5 s pulse, or 0.5 outside the window, which
        /// every caller treats as off. Example: age 1.7 with delay 1 gives 0.2.
        /// </summary>
        private static float PulseAge(float age, float delay, int count)
        {
            float pulseAge = age - delay;
            if (pulseAge < 0f || pulseAge >= count * .5f) return .5f;
            return Mathf.Repeat(pulseAge, .5f);
        }
        private void AnimateStarterRing(int slot, float age)
        {
            // Over 0.26 s, scale falls from 1.6 to 1.2 in the first half and to 1.0 in the second.
            // Alpha ramps up in the first fifth and falls to 0 at the end; at life 0.2 it is 0.8 *
            // 0.65 = 0.52.
            float life = Mathf.Clamp01(age / .26f);
            float scale = life < .5f
                ? Mathf.Lerp(1.6f, 1.2f, life * 2f)
                : Mathf.Lerp(1.2f, 1f, life * 2f - 1f);
            float alpha = Mathf.Clamp01(life * 5f) * (1f - life);
            AnimateLayer(slot, Vector3.one * 2.3f * scale, 45f * age,
                Blue, .65f * alpha);
        }
        private void Update()
        {
            float age = Time.unscaledTime - _born;
            // The 0.6 s impact lifetime equals the longest possible glow-bit Life.
            if (age >= (_impact ? .6f : BuildWeakSpot.Lifetime))
            {
                Destroy(gameObject);
                return;
            }
            Animate(age);
        }
        private void OnEnable()
        {
            // Paired with OnDisable, so a destroyed presentation stops receiving camera callbacks.
            RenderPipelineManager.beginCameraRendering += RequireDepth;
        }
        private void OnDisable()
        {
            RenderPipelineManager.beginCameraRendering -= RequireDepth;
        }
        private void RequireDepth(ScriptableRenderContext context, Camera camera)
        {
            // Requests scene textures when the camera's culling mask includes the body's layer or
            // the layer of any created child.
            if ((camera.cullingMask & (1 << gameObject.layer)) != 0 || Array.Exists(
                _layers, layer => layer != null && (camera.cullingMask
                    & (1 << layer.gameObject.layer)) != 0))
                RebootRefractionCamera.RequireSceneTextures(camera, false);
        }
        /// <summary>
        /// Nulling _material makes the next Prepare rebuild all shared meshes and materials.
        /// </summary>
        internal static void Release()
        {
            for (int i = 0; i < Meshes.Length; i++)
            {
                if (Meshes[i] != null) Destroy(Meshes[i]);
                Meshes[i] = null;
            }
            if (_background != null) Destroy(_background);
            if (_disk != null) Destroy(_disk);
            _background = null;
            _disk = null;
            _material = null;
        }
        /// <summary>
        /// Velocity is in world units per second and Life is in seconds from the impact's birth.
        /// </summary>
        private struct GlowBit
        {
            internal MeshRenderer Renderer;
            internal Vector3 Velocity;
            internal float Life;
            internal float Size;
        }
    }
}
