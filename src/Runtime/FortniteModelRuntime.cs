/*
 * Builds and drives three visual parts of a reboot van revival using Unity and Harmony. The first
 * is a set of camera-facing flash sprites, with optional rift effects, played as an interaction
 * closes. The second is an umbrella that opens by itself and limits a revived character's fall
 * speed until landing. The third is a logo hologram shown as a looping idle layer or a short
 * startup pop. The flash and the hologram each read a JSON profile from an audio folder beside the
 * model root, check it, and cache a shared material in static fields that later instances reuse. A
 * Harmony postfix on revival attaches the glide, which waits for the native warp and removes
 * itself when the character lands, dies, passes out, times out or warps again.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering;

namespace PeakFortnite.Runtime
{
    /// <summary>
    /// Camera-facing flash sprites shown while a Reboot Van interaction closes,
    /// together with the optional closing rift effects.
    /// </summary>
    internal sealed class RebootClosingFlash : MonoBehaviour
    {
        /// <summary>
        /// Shared by every flash instance. The first successful Create fills all three together,
        /// and a non-null _material is what marks the cache as loaded.
        /// </summary>
        private static Profile _profile; private static Material _material; private static Mesh _quad;
        /// <summary>
        /// Reused for each sprite: every layer overwrites both properties before pushing the block
        /// to its renderer, so no values carry over between layers.
        /// </summary>
        private readonly MaterialPropertyBlock _properties = new MaterialPropertyBlock();
        private static readonly int ParticleColor = Shader.PropertyToID("_ParticleColor");
        internal static readonly int Flicker = Shader.PropertyToID("_Flicker");
        /// <summary>
        /// _effectsChecked makes the lookup for rift effects happen once, on the first SetElapsed
        /// that gets past its early return. _sourceAge is the scaled age that FaceCamera reuses to
        /// size line-flash layers.
        /// </summary>
        private Renderer[] _sprites; private bool _effectsChecked; private float _sourceAge;
        /// <summary>
        /// Number of layers left visible by the last SetElapsed.
        /// </summary>
        internal int ActiveCount { get; private set; }
        internal Renderer[] SpriteLayers { get { return _sprites; } }
        internal RebootClosingEffects Effects { get; private set; }

        /// <summary>
        /// One sprite layer of the profile, with sizes in centimetres that are converted to metres
        /// by 0.01 where used. SizeSamples is required only when UsesLineFlash is false, because
        /// line-flash layers take their size from the profile-wide LineFlashScale curve.
        /// </summary>
        [Serializable] private sealed class Layer
        {
            public string Name; public float Lifetime, WidthCm, HeightCm, CameraOffsetCm, FlickerAgeRange, FlickerFrequency;
            public bool FaceCameraPlane, UsesLineFlash;
            public float[] Color, SizeSamples, FlickerFloorSamples; public float[][] ColorSamples;
        }
        /// <summary>
        /// Create accepts only version 4 with exactly three layers, so _sprites always has three
        /// entries matching Layers by index.
        /// </summary>
        [Serializable] private sealed class Profile
        {
            public int Version; public bool TextureSrgb; public float HeightCm, LineFlashSeconds, LodDistanceCm;
            public float[] LineFlashScale, LodScale; public Layer[] Layers;
        }

        /// <summary>
        /// Passes only values that ChestReplacement.Finite accepts and that are strictly above
        /// zero, so zero sizes or lifetimes are rejected.
        /// </summary>
        private static bool Positive(float value) { return ChestReplacement.Finite(value) && value > 0f; }
        /// <summary>
        /// A colour needs exactly four accepted, non-negative components in the RGBA order that
        /// ReadColor indexes.
        /// </summary>
        private static bool ValidColor(float[] color)
        {
            return color != null && color.Length == 4 && color.All(value => ChestReplacement.Finite(value) && value >= 0f);
        }
        /// <summary>
        /// At least two samples, so Sample always has two points to interpolate between.
        /// </summary>
        private static bool ValidScale(float[] scale)
        {
            return scale != null && scale.Length >= 2 && scale.All(value => ChestReplacement.Finite(value) && value >= 0f);
        }

        /// <summary>
        /// Loads and checks the profile and the shared flare assets on first use. It then builds an
        /// inactive object raised HeightCm above the parent, with one quad renderer per layer in
        /// layer order. A failed check throws before any object exists and leaves the cache empty,
        /// so the next call tries again. If building the children throws, the partly built object
        /// is destroyed and the exception is rethrown.
        /// </summary>
        internal static RebootClosingFlash Create(Transform parent)
        {
            if (_material == null)
            {
                Profile profile = BuildSerializer.Deserialize<Profile>(
                    File.ReadAllText(Path.Combine(FortniteModelLoader.ModelRoot, "..", "audio", "reboot-closing-flash.json")));
                // Any single failing check rejects the whole profile. Flicker floor samples must
                // also stay at or below 1.
                if (profile == null || profile.Version != 4 || !Positive(profile.HeightCm) ||
                    !Positive(profile.LineFlashSeconds) || !Positive(profile.LodDistanceCm) ||
                    !ValidScale(profile.LineFlashScale) || !ValidScale(profile.LodScale) || profile.Layers?.Length != 3 ||
                    profile.Layers.Any(layer => layer == null || string.IsNullOrEmpty(layer.Name) || !Positive(layer.Lifetime) ||
                        !Positive(layer.WidthCm) || !Positive(layer.HeightCm) || !ChestReplacement.Finite(layer.CameraOffsetCm) ||
                        !ValidColor(layer.Color) || layer.ColorSamples == null || layer.ColorSamples.Length < 2 ||
                        !layer.ColorSamples.All(ValidColor) || !Positive(layer.FlickerAgeRange) || !Positive(layer.FlickerFrequency) ||
                        !ValidScale(layer.FlickerFloorSamples) || layer.FlickerFloorSamples.Any(value => value > 1f) ||
                            (!layer.UsesLineFlash && !ValidScale(layer.SizeSamples))))
                    throw new InvalidDataException("Unsupported source closing flash profile");
                // Item1 becomes the shared material and Item2 the quad mesh. Every layer uses
                // both, and both are later passed on to the rift effects.
                var assets = ChestSourceMaterials.RebootFlare(profile.TextureSrgb);
                _material = assets.Item1; _quad = assets.Item2; _profile = profile;
            }
            var go = new GameObject("Reboot Van closing flash");
            // The object starts inactive. SetElapsed activates it only while a layer or the rift
            // is visible, and activation is what subscribes FaceCamera through OnEnable.
            go.SetActive(false); go.transform.SetParent(parent, false);
            // Centimetres to metres: a HeightCm of 150 places the flash 1.5 m above the parent.
            go.transform.localPosition = Vector3.up * (_profile.HeightCm * 0.01f);
            try
            {
                var flash = go.AddComponent<RebootClosingFlash>();
                flash._sprites = new Renderer[_profile.Layers.Length];
                for (int i = 0; i < flash._sprites.Length; i++)
                {
                    var child = new GameObject(_profile.Layers[i].Name);
                    child.transform.SetParent(go.transform, false);
                    child.AddComponent<MeshFilter>().sharedMesh = _quad;
                    var renderer = child.AddComponent<MeshRenderer>();
                    renderer.sharedMaterial = _material;
                    renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = false;
                    flash._sprites[i] = renderer;
                }
                return flash;
            }
            catch { Destroy(go); throw; }
        }

        private static Color ReadColor(float[] rgba) { return new Color(rgba[0], rgba[1], rgba[2], rgba[3]); }
        /// <summary>
        /// Piecewise-linear lookup over evenly spaced samples. The fraction is clamped to 0..1 and
        /// scaled by the last index. For a three-sample curve at fraction 0.75, t is 1.5, so the
        /// result lies halfway between curve[1] and curve[2]. At fraction 1 the upper index is
        /// clamped to the last sample.
        /// </summary>
        private static float Sample(float[] curve, float fraction)
        {
            float t = Mathf.Clamp01(fraction) * (curve.Length - 1);
            int i = (int)t;
            return Mathf.Lerp(curve[i], curve[Math.Min(i + 1, curve.Length - 1)], t - i);
        }
        /// <summary>
        /// Size multiplier for line-flash layers: the time curve sampled over LineFlashSeconds,
        /// multiplied by the distance curve sampled over LodDistanceCm. With a LodDistanceCm of
        /// 1000, a camera 5 m away samples the distance curve at 0.5. SetElapsed passes a distance
        /// of 0, so the first distance sample applies until FaceCamera rescales with the real
        /// distance.
        /// </summary>
        internal static float LineFlashScale(float sourceAge, float cameraDistanceMetres)
        {
            return Sample(_profile.LineFlashScale, sourceAge / _profile.LineFlashSeconds) *
                Sample(_profile.LodScale, cameraDistanceMetres * 100f / _profile.LodDistanceCm);
        }
        private static void SetSpriteScale(Renderer sprite, Layer layer, float scale)
        {
            // Converts centimetres to metres: a WidthCm of 200 at scale 0.5 gives a width of 1 m.
            sprite.transform.localScale = new Vector3(layer.WidthCm * scale * 0.01f, layer.HeightCm * scale * 0.01f, 1f);
        }
        /// <summary>
        /// Drives every layer and the rift effects from interaction time. A negative seconds value
        /// hides all sprites, and castElapsed is used only in that case, to drive the rift alone. A
        /// call with both values negative on an inactive object returns at once, so the effects are
        /// not created before they are needed.
        /// </summary>
        internal void SetElapsed(float seconds, float interactionDuration, float castElapsed = -1f)
        {
            if (seconds < 0f && castElapsed < 0f && !gameObject.activeSelf) return;
            // Effects are created lazily and only once. A null result leaves the flash running
            // without a rift.
            if (!_effectsChecked) { _effectsChecked = true; Effects = RebootClosingEffects.Create(transform, _quad, _material); }
            // Rescales real time into the profile's time base. With an interactionDuration of 5,
            // speedScale is 2, so 1.5 s gives a _sourceAge of 3.
            float speedScale = 10f / interactionDuration;
            _sourceAge = seconds * speedScale;
            ActiveCount = 0;
            for (int i = 0; i < _sprites.Length; i++)
            {
                var layer = _profile.Layers[i]; var sprite = _sprites[i];
                // A layer shows only while the scaled age lies in [0, Lifetime), so layers with
                // shorter lifetimes drop out first.
                sprite.enabled = _sourceAge >= 0f && _sourceAge < layer.Lifetime;
                if (!sprite.enabled) continue;
                ActiveCount++;
                float age = _sourceAge / layer.Lifetime;
                // Interpolates across ColorSamples without clamping. The lifetime check keeps age
                // below 1, so colorIndex never passes the last index. With three samples at age
                // 0.6, colorAge is 1.2, giving a colour 20% of the way from sample 1 to sample 2.
                float colorAge = age * (layer.ColorSamples.Length - 1);
                int colorIndex = (int)colorAge;
                Color dynamicColor = Color.LerpUnclamped(ReadColor(layer.ColorSamples[colorIndex]),
                    ReadColor(layer.ColorSamples[Math.Min(colorIndex + 1, layer.ColorSamples.Length - 1)]), colorAge - colorIndex);
                SetSpriteScale(sprite, layer, layer.UsesLineFlash ? LineFlashScale(_sourceAge, 0f) : Sample(layer.SizeSamples, age));
                // The final tint is the layer's base colour multiplied component by component with
                // the animated colour.
                _properties.SetVector(ParticleColor, ReadColor(layer.Color) * dynamicColor);
                // The flicker floor is read over the first FlickerAgeRange of the normalised age.
                // Beyond that, Sample clamps to the last value. The frequency is passed unchanged
                // in the second component.
                float floor = Sample(layer.FlickerFloorSamples, age / layer.FlickerAgeRange);
                _properties.SetVector(Flicker, new Vector4(floor, layer.FlickerFrequency, 0f, 0f));
                sprite.SetPropertyBlock(_properties);
            }
            bool rift = false;
            if (Effects != null)
            {
                // Once seconds is non-negative, the rift runs on past Effects.Burst by the same
                // scaled age. During the cast, castElapsed is mapped so that the full interaction
                // would reach Burst, but it is capped 0.001 below it. Otherwise -1 hides the rift.
                // For example, with Burst 2, duration 4 and castElapsed 1, the rift age is 0.5.
                float effectAge = seconds >= 0f ? Effects.Burst + _sourceAge
                    : castElapsed >= 0f ? Mathf.Min(Effects.Burst - 0.001f, castElapsed * (Effects.Burst / interactionDuration)) : -1f;
                rift = effectAge >= 0f && effectAge < Effects.Duration;
                // SetTime runs while the rift is visible, or once more with -1 while the object is
                // still active, to hide it. An inactive object with no rift skips the call.
                if (rift || gameObject.activeSelf) Effects.SetTime(rift ? effectAge : -1f, speedScale);
            }
            bool active = ActiveCount > 0 || rift;
            // Activation follows visibility, and switching it also subscribes or unsubscribes
            // FaceCamera.
            if (gameObject.activeSelf != active) gameObject.SetActive(active);
        }
        /// <summary>
        /// Runs before each camera renders, so every camera sees the sprites turned toward itself.
        /// Each visible sprite is moved CameraOffsetCm along the line toward the camera. It is then
        /// oriented either toward the camera's position or parallel to the camera's view plane.
        /// Line-flash layers are resized here using the real camera distance.
        /// </summary>
        private void FaceCamera(ScriptableRenderContext context, Camera camera)
        {
            if (Effects != null) Effects.FaceCamera(camera);
            Vector3 delta = camera.transform.position - transform.position;
            float cameraDistanceMetres = delta.magnitude;
            Vector3 direction = delta.normalized;
            // When the camera sits on the flash, the normalised delta is zero, so the direction
            // falls back to the reverse of the camera's forward axis.
            if (direction.sqrMagnitude < 0.01f) direction = -camera.transform.forward;
            for (int i = 0; i < _sprites.Length; i++)
            {
                if (!_sprites[i].enabled) continue;
                var layer = _profile.Layers[i];
                if (layer.UsesLineFlash) SetSpriteScale(_sprites[i], layer, LineFlashScale(_sourceAge, cameraDistanceMetres));
                Vector3 normal = layer.FaceCameraPlane ? -camera.transform.forward : direction;
                _sprites[i].transform.SetPositionAndRotation(transform.position + direction * (layer.CameraOffsetCm * 0.01f),
                    Quaternion.LookRotation(normal, camera.transform.up));
            }
        }
        private void OnEnable() { RenderPipelineManager.beginCameraRendering += FaceCamera; }
        private void OnDisable() { RenderPipelineManager.beginCameraRendering -= FaceCamera; }
        /// <summary>
        /// Effects are released only on destroy. The deactivation done by SetElapsed keeps them for
        /// the next use.
        /// </summary>
        private void OnDestroy() { if (Effects != null) Effects.Release(); }
    }

    /// <summary>
    /// Opens an umbrella automatically after a Reboot Van revival and holds
    /// the fall speed down until the character lands.
    /// </summary>
    [DefaultExecutionOrder(30000)]
    internal sealed class RebootGlide : MonoBehaviour
    {
        /// <summary>
        /// Readable progress label. Each exit path writes its own reason before destroying the
        /// component.
        /// </summary>
        internal string State { get; private set; } = "waiting for native warp";

        /// <summary>
        /// Before any native warp of a character, calls Stop on its pawn teleport and arrival rift
        /// and removes its glide. Disabling the glide first makes OnDisable hide the canopy and
        /// release the slot at once, before the deferred Destroy runs.
        /// </summary>
        [HarmonyPatch(typeof(Character), "WarpPlayer")]
        private static class CancelOtherWarp
        {
            private static void Prefix(Character __instance)
            {
                if (__instance.TryGetComponent<RebootPawnTeleport>(out var pawnTeleport)) pawnTeleport.Stop();
                var rift = __instance.GetComponent<RebootArrivalRift>();
                if (rift != null) rift.Stop();
                var glide = __instance.GetComponent<RebootGlide>();
                if (glide == null) return;
                glide.State = "native warp replaced"; glide.enabled = false; Destroy(glide);
            }
        }

        [HarmonyPatch(typeof(Character), "PlayPoofVFX")]
        private static class ClearVanSmoke
        {
            // Stops the poof effect of this revival's warp. Only a poof at the
            // arrival position of an active glide is cleared, so other poofs keep
            // their native presentation.
            private static void Postfix(Character __instance, Vector3 pos)
            {
                // The threshold is a squared distance, so only a poof within 1 cm of the arrival
                // point counts. The poof is stopped together with its children.
                if (__instance.warping && __instance.TryGetComponent<RebootGlide>(out var glide) &&
                    glide.isActiveAndEnabled && (pos - glide._arrival).sqrMagnitude <= 0.0001f)
                    __instance.refs.poof.Stop(true);
            }
        }

        /// <summary>
        /// After a revival, attaches a new glide, but only for a non-negative statue segment whose
        /// position a van matches. Any existing glide is disabled and destroyed first, so each
        /// character runs only one. If Begin throws, the partly set-up component is removed and the
        /// failure is only logged, which leaves the revival itself untouched.
        /// </summary>
        [HarmonyPatch(typeof(Character), "RPCA_ReviveAtPosition")]
        private static class AutoDeploy
        {
            private static void Postfix(Character __instance, Vector3 position, int statueSegment)
            {
                if (statueSegment < 0) return;
                RebootVanPresentation van = RebootVanPresentation.FindArrivalVan(position, statueSegment);
                if (van == null) return;
                var previous = __instance.GetComponent<RebootGlide>();
                if (previous != null) { previous.enabled = false; Destroy(previous); }
                RebootGlide glide = null;
                try
                { glide = __instance.gameObject.AddComponent<RebootGlide>(); glide.Begin(__instance, position, van); }
                catch (Exception e)
                {
                    if (glide != null) Destroy(glide);
                    Debug.LogWarning("Automatic reboot umbrella unavailable: " + e.Message);
                }
            }
        }

        private Character _character;
        private RebootVanPresentation _van;
        private GameObject _canopy;
        private Item _parasol;
        /// <summary>
        /// Revival position. It is matched against the poof position, checked against the character
        /// in LateUpdate, and handed to the arrival rift.
        /// </summary>
        private Vector3 _arrival;
        private float _started;
        /// <summary>
        /// timeLastWarped as recorded at Begin. A different value in LateUpdate shows that a newer
        /// warp has started.
        /// </summary>
        private float _previousWarpTime;
        /// <summary>
        /// Horizontal drag copied from the native parasol, already checked to lie in (0, 1].
        /// </summary>
        private float _xzDrag;
        /// <summary>
        /// _airborne records that the character has left the ground since arrival, so landing is
        /// detected only after a fall. _slotOccupied tracks whether the parasol slot claim has
        /// succeeded.
        /// </summary>
        private bool _arrived, _airborne, _slotOccupied;
        /// <summary>
        /// True only while the canopy exists and is active. Deploy activates it and OnDisable hides
        /// it.
        /// </summary>
        internal bool Deployed { get { return _canopy != null && _canopy.activeSelf; } }
        internal Renderer Surface { get { return _canopy == null ? null : _canopy.GetComponent<Renderer>(); } }

        // Largest downward speed kept while gliding. AppliedPhysicsFrames counts
        // the physics frames in which the limit was applied.
        internal const float SourceFallSpeed = 5f;
        internal int AppliedPhysicsFrames { get; private set; }

        /// <summary>
        /// Searches every loaded Parasol, including inactive assets, for one named exactly
        /// "Parasol". It requires both extra drags to lie in (0, 1] and throws otherwise, so Begin
        /// fails before it creates anything.
        /// </summary>
        internal static Parasol NativeParasol()
        {
            Parasol parasol = Resources.FindObjectsOfTypeAll<Parasol>().FirstOrDefault(p => p.name == "Parasol");
            if (parasol == null || parasol.extraYDrag <= 0f || parasol.extraYDrag > 1f ||
                parasol.extraXZDrag <= 0f || parasol.extraXZDrag > 1f)
                throw new InvalidOperationException("Native automatic parasol physics unavailable");
            return parasol;
        }

        /// <summary>
        /// Looks up the parasol first, so a missing one throws before the canopy exists. It then
        /// records the character, van, arrival and start time, builds the hidden canopy under the
        /// character, and subscribes to WarpCompleted. Deploy later runs from whichever comes
        /// first: that event or the warp check in LateUpdate.
        /// </summary>
        private void Begin(Character character, Vector3 arrival, RebootVanPresentation van)
        {
            var parasol = NativeParasol();
            _character = character; _van = van; _arrival = arrival; _started = Time.unscaledTime;
            _previousWarpTime = character.timeLastWarped; _xzDrag = parasol.extraXZDrag;
            _parasol = parasol.GetComponent<Item>();
            _canopy = ChestModelPool.Instantiate("VictoryUmbrella_Open", character.transform);
            _canopy.name = "Automatically deployed Victory Umbrella"; _canopy.SetActive(false);
            _character.WarpCompleted += WarpFinished;
        }

        private void WarpFinished(Character character)
        {
            // Ignores events for other characters and for a glide that is disabled.
            if (!isActiveAndEnabled || character != _character) return;
            Deploy();
        }

        /// <summary>
        /// Runs once. It unsubscribes from WarpCompleted and sets _arrived, which stops LateUpdate
        /// from calling it again. Teleport and rift failures are only logged and do not stop the
        /// glide. The rift plays only when the van grants the claim. If the slot claim fails here,
        /// FixedUpdate retries it every physics frame.
        /// </summary>
        private void Deploy()
        {
            _character.WarpCompleted -= WarpFinished;
            _arrived = true; State = "deployed"; _canopy.SetActive(true);
            try { RebootPawnTeleport.Play(_character); }
            catch (Exception e) { Debug.LogWarning("Reboot pawn teleport unavailable: " + e.Message); }
            if (_van != null && _van.TryClaimArrivalRift())
                try { RebootArrivalRift.Play(_character, _arrival); }
                catch (Exception e) { Debug.LogWarning("Reboot arrival rift unavailable: " + e.Message); }
            _slotOccupied = RebootParasolSlot.TryOccupy(_character, _parasol);
        }

        private void FixedUpdate()
        {
            // A missing character, death or full pass-out ends the glide at any stage.
            if (_character == null || _character.data == null || _character.data.dead ||
                _character.data.fullyPassedOut) { State = "revival interrupted"; Destroy(this); return; }
            if (!_arrived)
            {
                // Before arrival, gives up after 10 s of unscaled time if the warp never
                // completes.
                if (Time.unscaledTime - _started > 10f) { State = "native warp timed out"; Destroy(this); }
                return;
            }
            // Landing ends the glide only once the character has been airborne since arrival and
            // is no longer warping, so arriving on the ground does not end it immediately.
            if (!_character.data.isGrounded) _airborne = true;
            else if (_airborne && !_character.warping) { State = "landed"; Destroy(this); return; }
            if (!_slotOccupied) _slotOccupied = RebootParasolSlot.TryOccupy(_character, _parasol);
            // Forces are applied only to the local character, and only while it is in the air.
            if (!_character.IsLocal || _character.data.isGrounded) return;
            _character.refs.movement.ApplyParasolDrag(1f, _xzDrag, false);
            float delta = Time.fixedDeltaTime;
            foreach (Bodypart part in _character.refs.ragdoll.partList)
            {
                Rigidbody body = part.Rig;
                if (body == null || body.isKinematic) continue;
                // Predicts each body's vertical speed after this step from the forces already
                // queued plus gravity. If it would fall faster than SourceFallSpeed, an upward
                // force supplies exactly the missing change. For example, with mass 2, step 0.02
                // and a predicted -6, the force is 2 × 1 / 0.02 = 100, which brings the speed to
                // -5. Kinematic bodies are skipped.
                float acceleration = body.GetAccumulatedForce(delta).y / body.mass +
                    (body.useGravity ? UnityEngine.Physics.gravity.y : 0f);
                float predicted = body.linearVelocity.y + acceleration * delta;
                if (predicted < -SourceFallSpeed)
                    body.AddForce(Vector3.up * ((-SourceFallSpeed - predicted) * body.mass / delta), ForceMode.Force);
            }
            AppliedPhysicsFrames++;
        }

        /// <summary>
        /// A second path into Deploy, besides WarpCompleted. It requires a warp newer than the one
        /// recorded at Begin and a character centre within 1 m of the arrival, since the squared
        /// distance limit is 1.
        /// </summary>
        private void LateUpdate()
        {
            if (_character == null) return;
            if (!_arrived && _character.warping && !_character.data.dead &&
                !_character.data.fullyPassedOut && _character.timeLastWarped != _previousWarpTime &&
                (_character.Center - _arrival).sqrMagnitude <= 1f) Deploy();
            if (!Deployed) return;
            Mesh mesh = _canopy.GetComponent<MeshFilter>().sharedMesh;
            // Places the canopy so the lowest point of its mesh sits at the head. Only the
            // character's yaw is applied, so the canopy stays upright.
            _canopy.transform.SetPositionAndRotation(
                _character.Head - Vector3.up * mesh.bounds.min.y,
                Quaternion.Euler(0f, _character.transform.eulerAngles.y, 0f));
        }

        /// <summary>
        /// Releases the slot only after arrival, because the slot is first claimed in Deploy.
        /// </summary>
        private void OnDisable()
        {
            if (_character != null) _character.WarpCompleted -= WarpFinished;
            if (_canopy != null) _canopy.SetActive(false);
            if (_arrived) RebootParasolSlot.Release(_character);
        }
        /// <summary>
        /// Destroying an enabled component runs OnDisable first, so the slot is released before the
        /// canopy is destroyed here.
        /// </summary>
        private void OnDestroy()
        {
            if (_character != null) _character.WarpCompleted -= WarpFinished;
            if (_canopy != null) Destroy(_canopy);
        }
    }

    /// <summary>
    /// The original Reboot Van logo hologram, shown either as a looping idle
    /// layer or as a short startup pop.
    /// </summary>
    internal sealed class RebootHologram : MonoBehaviour
    {
        /// <summary>
        /// Converts a source-space vector to Unity axes. Direction swaps Y and Z and negates the
        /// new Z, while Scale only swaps them. For (1, 2, 3), Direction is (1, 3, -2) and Scale is
        /// (1, 3, 2).
        /// </summary>
        [Serializable] private sealed class SourceVector
        {
            public float X, Y, Z;
            internal Vector3 Direction { get { return new Vector3(X, Z, -Y); } }
            internal Vector3 Scale { get { return new Vector3(X, Z, Y); } }
        }
        [Serializable] private sealed class SourceRotation { public float Pitch, Yaw, Roll; }
        [Serializable] private sealed class StartupProfile
        {
            public float Lifetime; public SourceVector VelocityCmPerSecond;
            public float[] AlphaValues, ScaleValues, DynamicDefaults; public SourceRotation MeshRotation;
        }
        [Serializable] private sealed class Profile
        {
            public int Version; public float[] MaterialConstants, ControlTimes, ControlValues;
            public float Lifetime, InitialDelay, GameTimeDefault, InteractDurationDefault, DynamicY;
            public SourceVector Position, ComponentPosition, ComponentScale; public SourceRotation MeshRotation; public StartupProfile Startup;
        }

        /// <summary>
        /// Static cache shared by all holograms. Prepare sets both together after every check has
        /// passed.
        /// </summary>
        private static Profile _profile;
        private static Material _material;
        private readonly MaterialPropertyBlock _properties = new MaterialPropertyBlock();
        private Renderer _surface;
        private Transform _logo;
        /// <summary>
        /// Selects the one-shot pop path in SetAge instead of the looping idle path.
        /// </summary>
        private bool _startup;
        private float _started;
        /// <summary>
        /// These start from the profile defaults and are replaced by SetInteraction. Only the idle
        /// path sends them to the shader.
        /// </summary>
        private float _gameTime;
        private float _interactDuration;

        internal Renderer Surface { get { return _surface; } }
        internal float Opacity { get; private set; }
        internal float ControlWeight { get; private set; }

        /// <summary>
        /// Loads and checks the profile, makes sure the logo mesh can be prepared, and builds the
        /// material. It stores the cache only after all of this succeeds, so a throw leaves the
        /// cache empty for another try. Create calls it every time, and after the first success it
        /// returns at once. The checks fix the curve and constant lengths that SetAge and Create
        /// index directly.
        /// </summary>
        internal static void Prepare()
        {
            if (_material != null) return;
            Profile profile = BuildSerializer.Deserialize<Profile>(
                File.ReadAllText(Path.Combine(FortniteModelLoader.ModelRoot, "..", "audio", "reboot-hologram.json")));
            if (profile.Version != 2 || profile.Lifetime != 5f || profile.InitialDelay != 0.2f ||
                profile.MaterialConstants?.Length != 40 || profile.ControlTimes?.Length != 2 || profile.ControlValues?.Length != 11 ||
                profile.Position == null || profile.ComponentPosition == null || profile.ComponentScale == null ||
                profile.MeshRotation == null || profile.InteractDurationDefault <= 0f ||
                profile.Startup == null || profile.Startup.Lifetime != 0.2f || profile.Startup.VelocityCmPerSecond == null ||
                    profile.Startup.MeshRotation == null || profile.Startup.DynamicDefaults?.Length != 4 ||
                    profile.Startup.DynamicDefaults.Any(v => v != 1f) || !ValidCurve(profile.Startup.AlphaValues, 10) ||
                    !ValidCurve(profile.Startup.ScaleValues, 10) || !ValidCurve(profile.ControlValues, 11))
                throw new InvalidDataException("Unsupported source reboot hologram layer");
            if (ChestModelPool.Prepare("SM_SCMachine_Logo3D_Z") == null)
                throw new InvalidDataException("Original reboot logo mesh unavailable");
            Material material = ChestSourceMaterials.MakeRebootHologram(profile.MaterialConstants);
            // The material must expose _HoloParticleColor, which SetAge writes on every call.
            if (!material.HasProperty("_HoloParticleColor"))
                throw new InvalidDataException("Rebuild the hologram bundle with separate particle color and material control inputs");
            _material = material; _profile = profile;
        }

        /// <summary>
        /// Requires the exact length and every value inside [0, 1].
        /// </summary>
        private static bool ValidCurve(float[] values, int count)
        {
            return values != null && values.Length == count &&
                values.All(v => ChestReplacement.Finite(v) && v >= 0f && v <= 1f);
        }

        /// <summary>
        /// Same linear lookup as the flash curves. With ten values at 0.5, value is 4.5, so the
        /// result lies halfway between samples 4 and 5.
        /// </summary>
        private static float Sample(float[] values, float normalized)
        {
            float value = Mathf.Clamp01(normalized) * (values.Length - 1);
            int low = Mathf.FloorToInt(value), high = Mathf.Min(low + 1, values.Length - 1);
            return Mathf.Lerp(values[low], values[high], value - low);
        }

        /// <summary>
        /// Builds an owner object at the component offset and scale, with the pooled logo mesh as a
        /// child at the profile position. The startup flag picks the name and the pop rotation. Any
        /// failure destroys the owner and rethrows. The final SetAge(0) gives the first frame valid
        /// shader values.
        /// </summary>
        internal static RebootHologram Create(Transform parent, bool startup = false)
        {
            Prepare();
            var owner = new GameObject(startup ? "Original Reboot Van startup logo" : "Original Reboot Van idle logo");
            owner.transform.SetParent(parent, false);
            owner.transform.localPosition = _profile.ComponentPosition.Direction * 0.01f;
            owner.transform.localScale = _profile.ComponentScale.Scale;
            var holo = owner.AddComponent<RebootHologram>();
            holo._startup = startup;
            holo._gameTime = _profile.GameTimeDefault;
            holo._interactDuration = _profile.InteractDurationDefault;
            try
            {
                GameObject instance = ChestModelPool.Instantiate("SM_SCMachine_Logo3D_Z", owner.transform);
                holo._logo = instance.transform;
                instance.transform.localPosition = _profile.Position.Direction * 0.01f;
                holo._surface = instance.GetComponent<Renderer>();
                holo._surface.sharedMaterial = _material;
                holo._surface.shadowCastingMode = ShadowCastingMode.Off;
                holo._surface.receiveShadows = false;
                SourceRotation meshRotation = startup ? _profile.Startup.MeshRotation : _profile.MeshRotation;
                // Yaw about Y, pitch about Z and negated roll about X are combined. The result
                // goes to the shader as a quaternion in the property block, not onto the
                // transform.
                var rotation = Quaternion.AngleAxis(meshRotation.Yaw, Vector3.up) *
                    Quaternion.AngleAxis(meshRotation.Pitch, Vector3.forward) * Quaternion.AngleAxis(-meshRotation.Roll, Vector3.right);
                holo._properties.SetVector("_HoloMeshRotation", new Vector4(rotation.x, rotation.y, rotation.z, rotation.w));
                Bounds source = instance.GetComponent<MeshFilter>().sharedMesh.bounds;
                // Local bounds become a cube around the origin that covers the mesh bounds plus a
                // margin from two material constants, converted from centimetres. For example, a
                // centre of length 0.1, extents of length 0.5 and constants 20 and -10 give a
                // radius of 0.9 and a cube side of 1.8.
                float haloCull = (_profile.MaterialConstants[6] + Mathf.Abs(_profile.MaterialConstants[10])) * 0.01f;
                float worldRadius = source.center.magnitude + source.extents.magnitude + haloCull;
                holo._surface.localBounds = new Bounds(Vector3.zero, Vector3.one * (worldRadius * 2f));
                holo._started = Time.time;
                holo.SetAge(0f);
                return holo;
            }
            catch { Destroy(owner); throw; }
        }

        /// <summary>
        /// Sets visibility, opacity, control weight and shader inputs for an age in seconds.
        /// LateUpdate passes the time since creation. A non-finite age hides the surface and zeroes
        /// both outputs.
        /// </summary>
        internal void SetAge(float elapsed)
        {
            if (_surface == null) return;
            if (!ChestReplacement.Finite(elapsed))
            {
                _surface.enabled = false; Opacity = ControlWeight = 0f; return;
            }
            if (_startup)
            {
                StartupProfile pop = _profile.Startup;
                // The pop shows only during [0, Lifetime). With a lifetime of 0.2, an elapsed time
                // of 0.1 samples both curves at 0.5 and moves the logo by the velocity times 0.1
                // s, converted from centimetres to metres.
                bool active = elapsed >= 0f && elapsed < pop.Lifetime;
                float age = Mathf.Clamp(elapsed, 0f, pop.Lifetime);
                float fraction = age / pop.Lifetime;
                Opacity = active ? Sample(pop.AlphaValues, fraction) : 0f;
                ControlWeight = 1f;
                _logo.localPosition = pop.VelocityCmPerSecond.Direction * (age * 0.01f);
                float scale = Sample(pop.ScaleValues, fraction);
                _logo.localScale = Vector3.one * scale;
                _surface.enabled = active && scale > 0f && Opacity > 0f;
                float[] d = pop.DynamicDefaults;
                _properties.SetVector("_HoloDynamic", new Vector4(d[0], d[1], d[2], d[3]));
            }
            else
            {
                // Hidden during InitialDelay, after which the phase repeats every Lifetime. The
                // control curve covers the part of each cycle between the two ControlTimes, and
                // InverseLerp holds it flat outside that part. With lifetime 5 and delay 0.2, an
                // elapsed time of 2.7 gives a phase of 0.5.
                float localAge = elapsed - _profile.InitialDelay;
                _surface.enabled = localAge >= 0f;
                float phase = localAge < 0f ? 0f : (localAge % _profile.Lifetime) / _profile.Lifetime;
                float range = Mathf.InverseLerp(_profile.ControlTimes[0], _profile.ControlTimes[1], phase);
                ControlWeight = Sample(_profile.ControlValues, range);
                Opacity = localAge >= 0f ? 1f : 0f;
                _properties.SetVector("_HoloDynamic", new Vector4(ControlWeight, _profile.DynamicY, _gameTime, _interactDuration));
            }
            // Opacity travels in the alpha of the particle colour. Both paths take _HoloTime from
            // scene time.
            _properties.SetColor("_HoloParticleColor", new Color(1f, 1f, 1f, Opacity));
            _properties.SetFloat("_HoloTime", Time.time);
            _surface.SetPropertyBlock(_properties);
        }

        /// <summary>
        /// Age follows Time.time, so it stops when the time scale is zero.
        /// </summary>
        private void LateUpdate() { SetAge(Time.time - _started); }
        /// <summary>
        /// Ignores non-finite values and non-positive durations, which keeps the last accepted
        /// pair.
        /// </summary>
        internal void SetInteraction(float started, float duration)
        {
            if (!ChestReplacement.Finite(started) || !ChestReplacement.Finite(duration) || duration <= 0f) return;
            _gameTime = started; _interactDuration = duration;
        }
        /// <summary>
        /// LateUpdate stops while disabled, so the next enable brings these values back through
        /// SetAge.
        /// </summary>
        private void OnDisable()
        {
            if (_surface != null) _surface.enabled = false;
            Opacity = ControlWeight = 0f;
        }
    }
}
