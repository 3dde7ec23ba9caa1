/*
 * Plays a short camera-facing glow effect on a character when a shield or health item finishes,
 * built from PNG textures and JSON profiles read from disk. The static Prepare methods build
 * shared meshes, mask textures and URP Unlit materials once and register each with an
 * ImportedModelLifetime owner; after an exception they mark themselves unavailable. Play then
 * spawns a child object under the character, and Initialize creates four flare quads, one decal
 * quad per RigMap entry and a point light. Before each camera renders, the sprites are positioned,
 * sized and tinted from curves sampled out of the profile. LateUpdate deactivates the object when
 * time runs out or the character dies, and OnDisable unhooks the render callback and destroys it.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Zorro.Settings;

#nullable disable

namespace PeakFortnite.Runtime
{
    /// <summary>
    /// Each instance is created by Play on a new child object of the character and destroys that
    /// object when disabled.
    /// </summary>
    internal sealed class HealingFinishEffect : MonoBehaviour
    {
        /// <summary>
        /// Static state is shared by every instance. PrepareShield builds the shield assets and
        /// PrepareHealth builds the health decal and profile, and the two flags record a failed
        /// build so it is not retried.
        /// </summary>
        private static Profile _shieldProfile;
        private static Profile _healthProfile;
        private static bool _unavailable, _healthUnavailable;
        /// <summary>
        /// _cross is assigned after the other three shield materials, so PrepareHealth and Play
        /// test for a non-null _cross to know the shield assets exist.
        /// </summary>
        private static Material _cross, _radial, _corona, _decal, _healthDecal;
        private static Mesh _quad;
        private static Texture2D _verticalGradient;

        private Profile _profile;
        private Character _scout;
        private Transform _torso;
        /// <summary>
        /// _flares holds cross, anamorphic glow, corona and distant glow in that order, and
        /// OnCamera indexes them by position. _decals and _decalAnchors run parallel to RigMap; an
        /// entry stays null when no matching body part exists, and OnCamera skips it.
        /// </summary>
        private Renderer[] _flares, _decals;
        private Transform[] _decalAnchors;
        /// <summary>
        /// Set only when the Head part is missing and the Neck part carries a ConfigurableJoint;
        /// the joint's anchor then stands in for the head decal position.
        /// </summary>
        private ConfigurableJoint _headJoint;
        private Light _light;
        private MaterialPropertyBlock _properties;
        /// <summary>
        /// Time.time at Initialize. Age and both profile durations are measured from it, so they
        /// follow scaled game time.
        /// </summary>
        private float _started;

        internal bool IsHealth { get; private set; }
        internal float Age => Time.time - _started;
        internal Renderer[] Flares => _flares;
        internal Renderer[] Decals => _decals;
        internal Light PointLight => _light;
        internal Transform Torso => _torso;

        /// <summary>
        /// Returns true unless the setting is explicitly OFF, and also when no GameHandler exists,
        /// so Play and LateUpdate treat a missing handler as photosensitive mode being on.
        /// </summary>
        internal static bool Photosensitive()
        {
            return GameHandler.Instance == null || GameHandler.Instance.SettingsHandler.GetSetting<PhotosensitiveSetting>().Value != OffOnMode.OFF;
        }

        internal static void PrepareShield()
        {
            // Returns at once when the assets are already built or an earlier build threw. A null
            // owner below returns without setting the flag, so that case is tried again on the
            // next call.
            if (_cross != null || _unavailable) return;
            try
            {
                ImportedModelLifetime owner = ChestModelPool.Prepare("Chug_Jug_Gadget")?.GetComponent<ImportedModelLifetime>();
                Shader shader = Shader.Find("Universal Render Pipeline/Unlit");
                if (owner == null) return;
                // Any throw from here on sets _unavailable in the catch, so a missing shader,
                // texture or profile disables the shield effect for as long as the static state
                // lives.
                if (shader == null || !shader.isSupported) throw new InvalidDataException("Stock URP Unlit shader is unavailable");

                Profile profile = ReadProfile("chug-jug-finish.json");
                Texture2D cross = ReadTexture(owner, "ChugJugFinish_T_Cross_Flare", 64, 64);
                Texture2D spikes = ReadTexture(owner, "ChugJugFinish_T_Flare_Spikeball", 64, 64);
                Texture2D coronaGradient = ReadTexture(owner, "ChugJugFinish_T_Halo_Corona_Gradient", 4, 128);
                _verticalGradient = ReadTexture(owner, "ChugJugFinish_T_Vert_Gradient_Soft", 4, 128);
                Texture2D grid = ReadTexture(owner, "ChugJugFinish_T_Slowfield_GridSquares_01", 64, 64);
                // Radial is a soft disc. Corona multiplies the spike texture by the gradient
                // looked up at radius r. Decal fades the grid texture toward the edge.
                Texture2D radial = Mask(owner, "Shield analytic radial", (u, v, r) => Mathf.SmoothStep(1f, 0f, r));
                Texture2D corona = Mask(owner, "Shield corona source masks", (u, v, r) => spikes.GetPixelBilinear(u, v).r *
                    coronaGradient.GetPixelBilinear(0.5f, r).grayscale);
                Texture2D decal = Mask(owner, "Shield transmitted source grid", (u, v, r) => grid.GetPixelBilinear(u, v).r * Mathf.SmoothStep(1f, 0f, r));

                // Builds a unit quad centred on the origin in the XY plane; Draw scales it to
                // centimetre sizes and OnCamera turns it to face the camera. UploadMeshData(true)
                // drops the CPU copy, so the mesh cannot be edited afterwards.
                _quad = new Mesh { name = "Chug Jug finish billboard" };
                _quad.vertices = new[] { new Vector3(-.5f, -.5f), new Vector3(.5f, -.5f), new Vector3(-.5f, .5f), new Vector3(.5f, .5f) };
                _quad.uv = new[] { Vector2.zero, Vector2.right, Vector2.up, Vector2.one };
                _quad.triangles = new[] { 0, 2, 1, 2, 3, 1 };
                _quad.UploadMeshData(true);
                owner.Owned.Add(_quad);
                // Flares use additive blending; the two decal materials use alpha blending.
                _radial = MakeMaterial(owner, shader, radial, true);
                _corona = MakeMaterial(owner, shader, corona, true);
                _decal = MakeMaterial(owner, shader, decal, false);
                _cross = MakeMaterial(owner, shader, cross, true);
                // The profile is stored only after every asset was built, so Play never sees a
                // shield profile without its materials.
                _shieldProfile = profile;
            }
            catch (Exception ex)
            {
                _unavailable = true;
                Debug.LogWarning("Original Chug Jug finish effects unavailable: " + ex.Message);
            }
        }

        internal static void PrepareHealth()
        {
            if (_healthDecal != null || _healthUnavailable) return;
            // The health variant reuses the shield quad, flare materials and shader, so it builds
            // those first and stops if they failed.
            PrepareShield();
            if (_cross == null) return;
            try
            {
                ImportedModelLifetime owner = ChestModelPool.Prepare("FNBR_First_Aid_Kit_Gadget_LOD0")?.GetComponent<ImportedModelLifetime>();
                if (owner == null) return;
                Profile profile = ReadProfile("med-kit-finish.json");
                // Only the health profile must carry RadialColor; the shield profile falls back to
                // FlashColor in RadialColor().
                if (profile.RadialColor?.Length != 3) throw new InvalidDataException("Med Kit radial flare tint unavailable");
                Texture2D noise = ReadTexture(owner, "MedKitFinish_T_NoisePack_01", 64, 64);
                // The noise only scales the soft disc between 25% and 100%, so it never removes
                // the disc entirely.
                Texture2D decal = Mask(owner, "Health particle source noise", (u, v, r) =>
                    Mathf.SmoothStep(1f, 0f, r) * Mathf.Lerp(.25f, 1f, noise.GetPixelBilinear(u, v).r));
                _healthDecal = MakeMaterial(owner, _cross.shader, decal, false);
                _healthProfile = profile;
            }
            catch (Exception ex)
            {
                _healthUnavailable = true;
                Debug.LogWarning("Original Med Kit finish effects unavailable: " + ex.Message);
            }
        }

        /// <summary>
        /// Checks the profile against fixed shapes the code indexes into. It needs eleven curves,
        /// one per Sample member; one decal per RigMap entry with a matching bone name; three-float
        /// colour arrays; and DecalSeconds no shorter than FlashSeconds, so decals outlive the
        /// flash. Any mismatch throws, and the Prepare catch turns that into the unavailable flag.
        /// </summary>
        private static Profile ReadProfile(string file)
        {
            Profile profile = BuildSerializer.Deserialize<Profile>(File.ReadAllText(Path.Combine(FortniteModelLoader.ModelRoot, file)));
            if (profile == null || profile.Version != 1 || profile.Curves?.Length != 11 || profile.Decals?.Length != RigMap.Length ||
                profile.FlashColor?.Length != 3 || profile.ShieldColor?.Length != 3 || profile.AnamorphicSizeCm?.Length != 2 ||
                profile.LightPositionCm?.Length != 3 || profile.FlashSeconds <= 0 || profile.DecalSeconds < profile.FlashSeconds)
                throw new InvalidDataException("Invalid healing finish profile " + file);
            foreach (Curve curve in profile.Curves)
                if (curve?.Samples == null || curve.Samples.Length < 2 || curve.InvRange <= 0) throw new InvalidDataException("Invalid healing finish curve " + file);
            for (int i = 0; i < profile.Decals.Length; i++)
                if (profile.Decals[i]?.Bone != RigMap[i].Name) throw new InvalidDataException("Invalid healing decal attachment " + file);
            return profile;
        }

        private static Texture2D ReadTexture(ImportedModelLifetime owner, string name, int width, int height)
        {
            // The 2x2 size is a placeholder that LoadImage replaces, and the final true makes the
            // texture linear. It is registered with the owner before loading, so it is owned even
            // if the checks below throw.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false, true)
            {
                name = name,
                wrapMode = TextureWrapMode.Clamp
            };
            owner.Owned.Add(texture);
            // Fails when the PNG cannot be decoded or its size differs from the expected one, e.g.
            // a 64x64 image found where 4x128 is required.
            if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(Path.Combine(FortniteModelLoader.ModelRoot, "textures", name + ".png"))) ||
                texture.width != width || texture.height != height)
                throw new InvalidDataException("Invalid shield texture " + name);
            return texture;
        }

        /// <summary>
        /// Fills a 64x64 white texture whose alpha is alpha(u, v, r) at each pixel centre, clamped
        /// to 0..1. Here r is the distance from the centre, doubled so the edge midpoints reach 1.
        /// For the radial mask, corner pixel (0,0) has u = v = 0.0078, r clamps to 1 and alpha is
        /// 0, while pixel (32,32) has r ≈ 0.022 and alpha ≈ 255.
        /// </summary>
        private static Texture2D Mask(ImportedModelLifetime owner, string name, Func<float, float, float, float> alpha)
        {
            Texture2D texture = new Texture2D(64, 64, TextureFormat.RGBA32, false, true) { name = name, wrapMode = TextureWrapMode.Clamp };
            owner.Owned.Add(texture);
            Color32[] pixels = new Color32[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    float u = (x + .5f) / 64f, v = (y + .5f) / 64f, r = Mathf.Clamp01(new Vector2(u - .5f, v - .5f).magnitude * 2f);
                    pixels[y * 64 + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(Mathf.Clamp01(alpha(u, v, r)) * 255f));
                }
            texture.SetPixels32(pixels);
            // Apply with true uploads to the GPU and drops the CPU copy, so generated masks cannot
            // be sampled later. The textures from ReadTexture stay readable, which is why the
            // lambdas and OnCamera can call GetPixelBilinear on them.
            texture.Apply(false, true);
            return texture;
        }

        private static Material MakeMaterial(ImportedModelLifetime owner, Shader shader, Texture2D mask, bool additive)
        {
            // Sets URP Unlit to transparent through its material properties: queue 3000,
            // transparent surface, source-alpha blending, no depth writes, and culling off so the
            // quad shows from either side. additive selects One as the destination factor,
            // otherwise OneMinusSrcAlpha.
            Material material = new Material(shader) { name = mask.name, renderQueue = 3000 };
            material.SetTexture("_BaseMap", mask);
            material.SetFloat("_Surface", 1f);
            material.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
            material.SetFloat("_DstBlend", additive ? (int)BlendMode.One : (int)BlendMode.OneMinusSrcAlpha);
            material.SetFloat("_ZWrite", 0f);
            material.SetFloat("_Cull", 0f);
            material.SetOverrideTag("RenderType", "Transparent");
            material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            owner.Owned.Add(material);
            return material;
        }

        /// <summary>
        /// Does nothing for a null or inactive character, in photosensitive mode, or without a
        /// Torso ragdoll part. It also returns quietly when the assets for the requested variant
        /// could not be built.
        /// </summary>
        internal static void Play(Character scout, bool health = false)
        {
            if (scout == null || !scout.gameObject.activeInHierarchy || Photosensitive() ||
                scout.refs.ragdoll?.partDict == null || !scout.refs.ragdoll.partDict.TryGetValue(BodypartType.Torso, out Bodypart torso)) return;
            if (health) PrepareHealth();
            else PrepareShield();
            Profile profile = health ? _healthProfile : _shieldProfile;
            if (_cross == null || profile == null || (health && _healthDecal == null)) return;
            GameObject root = new GameObject(health ? "NS_Consumable_Health_ItemUsed" : "NS_Consumable_Shield_ItemUsed");
            // Parented without keeping world position, so the effect moves with the character and
            // is destroyed along with it.
            root.transform.SetParent(scout.transform, false);
            HealingFinishEffect effect = root.AddComponent<HealingFinishEffect>();
            effect._profile = profile;
            effect.IsHealth = health;
            try { effect.Initialize(scout, torso.transform); }
            catch (Exception ex)
            {
                // Deactivating first runs OnDisable, which unhooks the camera callback if
                // Initialize got that far and destroys the object.
                root.SetActive(false);
                Destroy(root);
                Debug.LogWarning("Could not play the original healing finish: " + ex.Message);
            }
        }

        private void Initialize(Character scout, Transform torso)
        {
            _scout = scout;
            _torso = torso;
            _started = Time.time;
            _properties = new MaterialPropertyBlock();
            // Order matters: OnCamera addresses these four by index 0 to 3.
            _flares = new[] { Sprite("Cross", _cross), Sprite("Anamorphic glow", _radial), Sprite("Corona", _corona), Sprite("Distant glow", _radial) };
            _decals = new Renderer[RigMap.Length];
            _decalAnchors = new Transform[RigMap.Length];
            for (int i = 0; i < RigMap.Length; i++)
            {
                // A missing part skips its decal, except Head, which falls back to the Neck part
                // and keeps that part's joint for OnCamera.
                if (!scout.refs.ragdoll.partDict.TryGetValue(RigMap[i].Part, out Bodypart part))
                {
                    if (RigMap[i].Part != BodypartType.Head || !scout.refs.ragdoll.partDict.TryGetValue(BodypartType.Neck, out part)) continue;
                    part.TryGetComponent(out _headJoint);
                }
                _decalAnchors[i] = part.transform;
                _decals[i] = Sprite(RigMap[i].Name, IsHealth ? _healthDecal : _decal);
            }
            // The range converts centimetres to metres, and the light takes the shield colour at
            // full opacity, converted with .gamma.
            _light = new GameObject("Healing finish point light").AddComponent<Light>();
            _light.transform.SetParent(transform, false);
            _light.type = LightType.Point;
            _light.range = _profile.LightRadiusCm * .01f;
            _light.shadows = LightShadows.None;
            _light.color = ShieldColor(1f).gamma;
            RenderPipelineManager.beginCameraRendering += OnCamera;
            // The handler runs before every camera renders. Calling it once now with the main
            // camera places the sprites before the first render.
            if (MainCamera.instance != null) OnCamera(default, MainCamera.instance.GetComponent<Camera>());
        }

        /// <summary>
        /// Every sprite shares the static quad and material, so per-instance tint and UV offset
        /// come only through the property block set in Draw.
        /// </summary>
        private Renderer Sprite(string name, Material material)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = _quad;
            Renderer sprite = go.AddComponent<MeshRenderer>();
            sprite.sharedMaterial = material;
            sprite.shadowCastingMode = ShadowCastingMode.Off;
            sprite.receiveShadows = false;
            return sprite;
        }

        /// <summary>
        /// Scales RGB by gain and sets alpha directly. Callers pass arrays that ReadProfile or
        /// PrepareHealth already checked to hold three entries.
        /// </summary>
        private static Color ColorFrom(float[] rgb, float opacity, float gain = 1f) => new Color(rgb[0] * gain, rgb[1] * gain, rgb[2] * gain, opacity);
        private Color FlashColor(float opacity) => ColorFrom(_profile.FlashColor, opacity);
        private Color RadialColor(float opacity) => ColorFrom(_profile.RadialColor ?? _profile.FlashColor, opacity);
        private Color ShieldColor(float opacity) => ColorFrom(_profile.ShieldColor, opacity);
        /// <summary>
        /// Looks up the curve by the enum's integer value, which is why ReadProfile insists on
        /// exactly eleven curves.
        /// </summary>
        private float At(Sample sample, float age) => _profile.Curves[(int)sample].At(age);

        /// <summary>
        /// Runs for every camera each frame, so all sprites are re-aimed at whichever camera is
        /// about to render. Flares sample curves at age as a fraction of FlashSeconds, and decals
        /// at age as a fraction of DecalSeconds, so each curve spans 0..1 over its phase.
        /// </summary>
        private void OnCamera(ScriptableRenderContext context, Camera camera)
        {
            if (_torso == null || camera == null) return;
            float age = Age;
            Transform view = camera.transform;
            Quaternion facing = Quaternion.LookRotation(view.forward, view.up);
            bool visible = age < _profile.FlashSeconds;
            SetFlashVisible(visible);
            if (visible)
            {
                float t = age / _profile.FlashSeconds;
                Vector3 origin = TowardCamera(view, _torso.position, _profile.FlashCameraOffsetCm);
                Quaternion rotated = facing * Quaternion.Euler(0, 0, _profile.CrossRotationDegrees);
                float cross = _profile.CrossSizeCm * At(Sample.CrossScale, t);
                Draw(_flares[0], origin, rotated, cross, cross, FlashColor(_profile.CrossAlphaGain * At(Sample.CrossAlpha, t)));
                // The anamorphic glow is stretched to its two profile sizes, width then height.
                Draw(_flares[1], origin, facing, _profile.AnamorphicSizeCm[0], _profile.AnamorphicSizeCm[1], RadialColor(_profile.AnamorphicAlpha * At(Sample.AnamorphicAlpha, t)));
                float corona = _profile.CoronaSizeCm * At(Sample.CoronaScale, t);
                Draw(_flares[2], origin, facing, corona, corona, RadialColor(At(Sample.CoronaAlpha, t)), .04f * At(Sample.CoronaMaterialTime, t));
                float glow = _profile.DistantGlowSizeCm * At(Sample.DistantGlowScale, t);
                float centimeters = Vector3.Distance(view.position, _torso.position) * 100f;
                // Fades the distant glow in with camera distance: at half of DistantGlowNearFadeCm
                // the factor is 0.5, and at or beyond it the factor is 1.
                float nearFade = Mathf.SmoothStep(0f, 1f, centimeters / _profile.DistantGlowNearFadeCm);
                Draw(_flares[3], origin, facing, glow, glow, ShieldColor(nearFade * At(Sample.DistantGlowAlpha, t)));
                float[] cm = _profile.LightPositionCm;
                _light.transform.position = _torso.position + new Vector3(cm[1], cm[2], cm[0]) * .01f;
                _light.intensity = _profile.LightGain * At(Sample.LightBrightness, t) / 32f;
            }
            float decalAge = age / _profile.DecalSeconds;
            float pan = At(Sample.DecalPan, decalAge) * _profile.DecalMaterialProgressScale * _profile.DecalMaterialPanScale;
            // Shield decals pulse by reading the vertical gradient at the wrapped pan value, e.g.
            // pan 1.3 samples row 0.3. Health decals keep phase 1.
            float phase = IsHealth ? 1f : _verticalGradient.GetPixelBilinear(.5f, Mathf.Repeat(pan, 1f)).grayscale;
            Color mark = ColorFrom(_profile.ShieldColor, _profile.DecalAlpha * At(Sample.DecalAlpha, decalAge) * phase, _profile.DecalRgbGain);
            // Decal offsets are rotated by the torso's orientation, not each bone's, so every
            // offset shares one frame.
            Quaternion rigRotation = Quaternion.LookRotation(_torso.forward, _torso.up);
            for (int i = 0; i < _decals.Length; i++)
            {
                Transform anchor = _decalAnchors[i];
                if (anchor == null) continue;
                Vector3 offset = _profile.Decals[i].OffsetCm;
                Vector3 point = anchor.position;
                // When Head is missing, the anchor is the Neck part. The joint's anchor point is
                // used if present, otherwise a point 65% of the way from torso to neck.
                if (RigMap[i].Part == BodypartType.Head && !_scout.refs.ragdoll.partDict.ContainsKey(BodypartType.Head))
                    point = _headJoint != null ? _headJoint.transform.TransformPoint(_headJoint.anchor) : Vector3.Lerp(_torso.position, anchor.position, .65f);
                // Profile offsets are stored as (x forward, y right, z up) in centimetres; they
                // are swizzled to Unity's (x, y, z) = (y, z, x) and scaled to metres. The light
                // position above uses the same swizzle.
                Vector3 decalPosition = point + rigRotation * new Vector3(offset.y, offset.z, offset.x) * .01f;
                Draw(_decals[i], TowardCamera(view, decalPosition, _profile.DecalCameraOffsetCm), facing, _profile.DecalSizeCm, _profile.DecalSizeCm, mark, pan * .05f);
            }
        }

        /// <summary>
        /// Moves origin toward the camera by cm centimetres but stops 0.14 m short of it. With cm =
        /// 20 and the camera 1 m away, the point moves 0.2 m; at 0.25 m it moves 0.11 m; within
        /// 0.14 m it stays put.
        /// </summary>
        private static Vector3 TowardCamera(Transform view, Vector3 origin, float cm)
        {
            Vector3 toView = view.position - origin;
            float distance = Mathf.Min(cm * .01f, Mathf.Max(0f, toView.magnitude - .14f));
            return origin + toView.normalized * distance;
        }

        private void Draw(Renderer sprite, Vector3 position, Quaternion facing, float widthCm, float heightCm, Color color, float pan = 0f)
        {
            sprite.transform.SetPositionAndRotation(position, facing);
            Vector3 scale = transform.lossyScale;
            // Divides by the root's lossy scale so the quad's world size matches the requested
            // centimetres at any character scale; e.g. 40 cm under scale 2 gives a local scale of
            // 0.2.
            sprite.transform.localScale = new Vector3(widthCm * .01f / scale.x, heightCm * .01f / scale.y, 1f);
            _properties.SetVector(BaseColor, color);
            // Pan becomes the V offset of _BaseMap_ST, sliding the mask vertically. With clamped
            // wrapping, anything shifted past the edge repeats the border texel.
            _properties.SetVector(BaseMapST, new Vector4(1f, 1f, 0f, pan));
            sprite.SetPropertyBlock(_properties);
        }

        private void SetFlashVisible(bool visible)
        {
            // Only the light's state is compared, so the flares are assumed to match it; the early
            // return avoids touching renderers on every camera.
            if (_light.enabled == visible) return;
            _light.enabled = visible;
            foreach (Renderer flare in _flares) flare.enabled = visible;
        }

        private void LateUpdate()
        {
            float age = Age;
            // Ends the effect once decals expire, when the character or torso is gone, on death,
            // or when photosensitive mode turns on. Deactivation triggers OnDisable, which does
            // the cleanup.
            if (age >= _profile.DecalSeconds || _scout == null || _torso == null || _scout.data.dead || Photosensitive())
            {
                gameObject.SetActive(false);
                return;
            }
            // Hides flares even on frames where no camera callback runs.
            if (age >= _profile.FlashSeconds) SetFlashVisible(false);
        }

        private void OnDisable()
        {
            // Any disable, including deactivation of the character's object, unhooks the static
            // render event and destroys the effect, so a disabled effect never resumes.
            RenderPipelineManager.beginCameraRendering -= OnCamera;
            Destroy(gameObject);
        }

        /// <summary>
        /// Fields bind by name from the JSON profile; values with Cm and Seconds suffixes are in
        /// those units and converted where used.
        /// </summary>
        [Serializable] private sealed class Profile
        {
            public int Version;
            public float FlashSeconds, DecalSeconds, FlashCameraOffsetCm, DecalCameraOffsetCm, DecalSizeCm, DecalAlpha;
            public float DecalMaterialProgressScale, DecalMaterialPanScale;
            public float CrossSizeCm, CrossRotationDegrees, AnamorphicAlpha, CoronaSizeCm, DistantGlowSizeCm, DistantGlowNearFadeCm;
            public float LightRadiusCm, LightGain;
            /// <summary>
            /// These start at 1, the value that leaves cross alpha and decal colour unchanged.
            /// </summary>
            public float CrossAlphaGain = 1f, DecalRgbGain = 1f;
            public float[] FlashColor, RadialColor, ShieldColor, AnamorphicSizeCm, LightPositionCm;
            public Decal[] Decals;
            public Curve[] Curves;
        }

        [Serializable] private sealed class Decal
        {
            public string Bone;
            public Vector3 OffsetCm;
        }

        [Serializable] private sealed class Curve
        {
            /// <summary>
            /// InvRange is the reciprocal of the input span, so inputs run from Min to Min + 1 /
            /// InvRange.
            /// </summary>
            public float Min, InvRange = 1f;
            public float[] Samples = Array.Empty<float>();

            internal float At(float age)
            {
                // Maps age onto the sample array and interpolates linearly. With five samples, Min
                // 0 and InvRange 1, age 0.3 gives point 1.2, a blend 20% of the way from
                // Samples[1] to Samples[2]. Inputs outside the span clamp to the first or last
                // sample.
                float point = Mathf.Clamp01((age - Min) * InvRange) * (Samples.Length - 1);
                int segment = (int)point;
                return Mathf.Lerp(Samples[segment], Samples[Mathf.Min(segment + 1, Samples.Length - 1)], point - segment);
            }
        }

        /// <summary>
        /// Member order must match the Curves array in the profile, because At casts a member to
        /// its index.
        /// </summary>
        private enum Sample
        {
            DecalPan, DecalAlpha, LightBrightness, CrossAlpha, CrossScale, AnamorphicAlpha,
            CoronaScale, DistantGlowScale, CoronaMaterialTime, CoronaAlpha, DistantGlowAlpha
        }

        /// <summary>
        /// Each entry pairs a decal bone name, which ReadProfile requires at the same index in
        /// Decals, with the ragdoll part that anchors that decal.
        /// </summary>
        private static readonly (string Name, BodypartType Part)[] RigMap =
        {
            ("pelvis", BodypartType.Hip), ("Spine_02", BodypartType.Mid), ("upperarm_l", BodypartType.Arm_L),
            ("lowerarm_l", BodypartType.Arm_L_Lower), ("hand_l", BodypartType.Hand_L), ("upperarm_r", BodypartType.Arm_R),
            ("lowerarm_r", BodypartType.Arm_R_Lower), ("hand_r", BodypartType.Hand_R), ("neck_01", BodypartType.Head),
            ("head", BodypartType.Neck), ("thigh_l", BodypartType.Leg_L), ("calf_l", BodypartType.Leg_L_Lower),
            ("foot_l", BodypartType.Foot_L), ("thigh_r", BodypartType.Leg_R), ("calf_r", BodypartType.Leg_R_Lower),
            ("foot_r", BodypartType.Foot_R), ("spine_05", BodypartType.Torso)
        };
        /// <summary>
        /// Cached IDs for the URP Unlit tint and base-map scale/offset that Draw writes into the
        /// property block.
        /// </summary>
        private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
        private static readonly int BaseMapST = Shader.PropertyToID("_BaseMap_ST");
    }
}
