/*
 * Renders recovered Balloon pop effects offscreen in a batch lab and checks that each one shows up
 * in the captured pixels. Run loads the ember tracks, replays them into a paused Unity particle
 * system at chosen ages and counts pixels that differ between a capture with the effect hidden and
 * one with it shown. It then runs the Burst_2 mesh flash, AirStreaks, Burst_Ring and latex checks
 * and joins their PASS lines. Every check renders only layer 31 with its own disabled camera,
 * sends the capture to a temporary 640x360 target and restores the active render texture
 * afterwards. The first failure throws and ends the whole run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace PeakFortnite.Runtime
{
    internal static class LabBalloonEmbers
    {
        /// <summary>
        /// Shape of the ember poses JSON. Run accepts it only with version 1, 12 floats per record,
        /// a 5 ms step and exactly 29 tracks.
        /// </summary>
        [Serializable] private sealed class Profile
        {
            public int Version;
            public int Stride;
            public float Step;
            /// <summary>
            /// One track per ember particle, played in order by ChangedAt.
            /// </summary>
            public Track[] Particles;
        }
        /// <summary>
        /// Recorded motion of one ember particle.
        /// </summary>
        [Serializable] private sealed class Track
        {
            /// <summary>
            /// Age in seconds after which the particle is left out of the capture. Run accepts
            /// 0.125 to 0.35 s.
            /// </summary>
            public float Lifetime;
            /// <summary>
            /// Records of 12 floats, one record every Step seconds: position 0-2, size 3-4,
            /// velocity 5-7, colour 8-10 divided by 25, alpha 11. At least two records are
            /// required.
            /// </summary>
            public float[] Samples;
        }

        /// <summary>
        /// Runs every Balloon check against the files under bridge and returns the joined PASS
        /// lines. Any failed validation or pixel check throws, and later checks are then not run.
        /// </summary>
        internal static string Run(string bridge)
        {
            // Both lab guards run before anything is loaded or rendered.
            LabAudioSilence.Validate();
            LabQuicksaveIsolation.Verify();
            // Needs a batch-mode player with a real graphics device, because every check reads
            // rendered pixels back.
            if (!Application.isBatchMode || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
                throw new InvalidOperationException("Balloon ember draw requires the private graphics-capable lab.");
            // Folder holding every Balloon fixture. The burst, air, ring and latex checks read
            // their files from it.
            string probe = Path.Combine(bridge, "balloon-ember-probe");
            Profile profile = BuildSerializer.Deserialize<Profile>(File.ReadAllText(Path.Combine(bridge, "balloon-ember-probe", "BalloonPop_Embers.poses.json")));
            // Rejects the whole profile if any track is malformed. Because each sample count must
            // be a multiple of 12 and at least 24, every track has at least two whole records to
            // blend between.
            if (profile == null || profile.Version != 1 || profile.Stride != 12 || profile.Step != 0.005f || profile.Particles?.Length != 29 ||
                profile.Particles.Any(track => track?.Samples == null || !ChestReplacement.Finite(track.Lifetime) || track.Lifetime < 0.125f || track.Lifetime > 0.35f ||
                track.Samples.Length < 24 || track.Samples.Length % 12 != 0 || track.Samples.Any(value => !ChestReplacement.Finite(value))))
                throw new InvalidDataException("Invalid recovered Balloon ember samples.");
            // Layer 31 matches the camera's culling mask below, so only these objects reach the
            // capture. The far-off position keeps them apart from the other checks' objects.
            GameObject root = new GameObject("Private source Balloon ember draw") { layer = 31 };
            GameObject cameraObject = new GameObject("Private source Balloon ember camera");
            // These start as null so the finally block can skip anything that was never created.
            Texture2D map = null;
            Material material = null;
            Texture2D pixels = null;
            RenderTexture target = null;
            // Remembered here because reading pixels back changes RenderTexture.active.
            RenderTexture restoreTarget = RenderTexture.active;
            try
            {
                root.transform.position = new Vector3(5000f, 5000f, 5000f);
                Camera camera = cameraObject.AddComponent<Camera>();
                // Kept disabled so the camera renders only when CountChangedPixels submits a
                // request.
                camera.enabled = false;
                // Sits 1 m in front of the particle root, looking along +Z, which is also why the
                // far clip plane can be as short as 4 m.
                camera.transform.SetPositionAndRotation(root.transform.position + Vector3.back, Quaternion.identity);
                camera.fieldOfView = 56f;
                camera.aspect = 16f / 9f;
                camera.nearClipPlane = .01f;
                camera.farClipPlane = 4f;
                // int.MinValue sets only bit 31, so the camera draws only layer 31.
                camera.cullingMask = int.MinValue;
                camera.backgroundColor = Color.black;
                camera.clearFlags = CameraClearFlags.SolidColor;
                // HDR and MSAA are off so both captures go straight into the 8-bit ARGB32 target
                // and can be compared pixel by pixel.
                camera.allowHDR = false;
                camera.allowMSAA = false;
                target = RenderTexture.GetTemporary(640, 360, 24, RenderTextureFormat.ARGB32);
                pixels = new Texture2D(640, 360, TextureFormat.RGB24, false);
                RenderPipeline.StandardRequest request = new RenderPipeline.StandardRequest { destination = target };
                // Checked before any particles are set up, so an unsupported pipeline fails early.
                if (!RenderPipeline.SupportsRenderRequest(camera, request)) throw new InvalidOperationException("The native renderer rejected the Balloon ember capture.");

                ParticleSystem system = root.AddComponent<ParticleSystem>();
                // Clears any particles from Awake so that only the particles written by
                // SetParticles are drawn.
                system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                ParticleSystem.MainModule main = system.main;
                main.playOnAwake = false;
                main.loop = false;
                // Local space with no emission, no shape and zero start speed means Unity moves
                // nothing; every position comes from the tracks.
                main.simulationSpace = ParticleSystemSimulationSpace.Local;
                main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
                // One slot per track, because at most 29 particles are alive at the same time.
                main.maxParticles = profile.Particles.Length;
                main.startSize3D = true;
                main.startSpeed = 0f;
                ParticleSystem.EmissionModule emission = system.emission;
                emission.enabled = false;
                ParticleSystem.ShapeModule shape = system.shape;
                shape.enabled = false;
                Shader shader = Shader.Find("Universal Render Pipeline/Particles/Unlit");
                if (shader == null || !shader.isSupported) throw new InvalidOperationException("The source ember host shader is unavailable.");
                map = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                // LoadImage resizes the 2x2 placeholder to the PNG's own size, and the checks that
                // follow require exactly 32 by 64.
                if (!ImageConversion.LoadImage(map, File.ReadAllBytes(Path.Combine(bridge, "balloon-ember-probe", "BalloonPop_Ember.png")), true) || map.width != 32 || map.height != 64)
                    throw new InvalidDataException("The original 32 by 64 spark texture is missing.");
                map.wrapMode = TextureWrapMode.Clamp;
                // Queue 3000 puts the embers in the transparent pass.
                material = new Material(shader) { name = "Source Balloon ember diagnostic", renderQueue = 3000 };
                material.SetTexture("_BaseMap", map);
                // The tracks store colour divided by 25 so it fits the 0-1 range of the particle's
                // Color32 start colour. Multiplying the base colour by 25 brings back the full
                // value, for example a stored 0.8 draws at 20.
                material.SetColor("_BaseColor", new Color(25f, 25f, 25f, 1f));
                material.SetFloat("_Surface", 1f);
                // SrcAlpha with One gives additive blending over the black clear colour, so embers
                // only add light.
                material.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
                material.SetFloat("_DstBlend", (float)BlendMode.One);
                // Depth writes and culling are off so overlapping billboards do not hide each
                // other.
                material.SetFloat("_ZWrite", 0f);
                material.SetFloat("_Cull", 0f);
                material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                material.SetOverrideTag("RenderType", "Transparent");
                ParticleSystemRenderer renderer = system.GetComponent<ParticleSystemRenderer>();
                renderer.renderMode = ParticleSystemRenderMode.Billboard;
                renderer.alignment = ParticleSystemRenderSpace.Facing;
                renderer.sharedMaterial = material;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                // Play then Pause leaves the system paused, so the particles written by
                // SetParticles stay where they are placed and are not simulated further.
                system.Play();
                system.Pause();
                ParticleSystem.Particle[] particles = new ParticleSystem.Particle[profile.Particles.Length];
                // Writes every track that is still alive at age into the particle buffer, then
                // returns how many pixels it changes. Example: age 0.0125 s with step 0.005 gives
                // normalized 2.5, so records 2 and 3 are blended at 0.5. Indices past the last
                // record are clamped, so the final record is held.
                int ChangedAt(float age)
                {
                    int particleCount = 0;
                    foreach (Track track in profile.Particles)
                    {
                        // Expired tracks are skipped, so particleCount counts only live ones and
                        // SetParticles shows nothing else.
                        if (age >= track.Lifetime) continue;
                        float normalized = age / profile.Step;
                        int first = Mathf.Min((int)normalized, track.Samples.Length / profile.Stride - 1);
                        int second = Mathf.Min(first + 1, track.Samples.Length / profile.Stride - 1), offset = first * profile.Stride, next = second * profile.Stride;
                        float amount = normalized - first;
                        // Blends one field of the track between the two chosen records.
                        float Value(int field) => Mathf.Lerp(track.Samples[offset + field], track.Samples[next + field], amount);
                        Vector3 velocity = new Vector3(Value(5), Value(6), Value(7));
                        particles[particleCount++] = new ParticleSystem.Particle
                        {
                            position = new Vector3(Value(0), Value(1), Value(2)),
                            velocity = velocity,
                            startSize3D = new Vector3(Value(3), Value(4), 1f),
                            rotation = Mathf.Atan2(Vector3.Dot(velocity, camera.transform.right), Vector3.Dot(velocity, camera.transform.up)) * Mathf.Rad2Deg,
                            startColor = new Color(Value(8) / 25f, Value(9) / 25f, Value(10) / 25f, Value(11)),
                            startLifetime = 1f,
                            remainingLifetime = 1f
                        };
                    }
                    system.SetParticles(particles, particleCount);
                    // Threshold 16 on the largest per-channel difference ignores small rendering
                    // noise.
                    return CountChangedPixels(camera, request, target, pixels, renderer, true, 16, out _);
                }
                int spawn = ChangedAt(0f), later = ChangedAt(.1f);
                // No ember pixels may show at spawn, and at least 40 must show at 100 ms.
                if (spawn != 0 || later < 40)
                    throw new InvalidOperationException($"Source ember pixels at spawn/100 ms were {spawn}/{later}.");

                // Hides the embers before the other checks run. Their cameras also draw layer 31,
                // and Destroy is delayed, so the embers would otherwise still be drawable.
                renderer.forceRenderingOff = true;
                string burst = RunBurst(probe), air = RunAir(probe), ring = RunRing(probe), latex = RunLatex(probe);
                return "PASS isolated source Balloon embers: original 32x64 spark and 29 cooked CPU tracks; " +
                    $"{spawn} changed pixels at spawn and {later} at 100 ms in same-frame hidden/visible 640x360 captures. " +
                    "White User.Balloon Color is bound before offline sampling. Unity supplies billboard rasterization and exposure." +
                    Environment.NewLine + burst + Environment.NewLine + air + Environment.NewLine + ring + Environment.NewLine + latex;
            }
            finally
            {
                // Restores the active render target first, then releases what was created; Destroy
                // on Unity objects is delayed until the end of the frame.
                RenderTexture.active = restoreTarget;
                if (target != null) RenderTexture.ReleaseTemporary(target);
                if (pixels != null) UnityEngine.Object.Destroy(pixels);
                if (material != null) UnityEngine.Object.Destroy(material);
                if (map != null) UnityEngine.Object.Destroy(map);
                UnityEngine.Object.Destroy(root);
                UnityEngine.Object.Destroy(cameraObject);
            }
        }
        /// <summary>
        /// Renders the same frame twice, first with renderer hidden and then with it shown only if
        /// renderLayer is set. It counts pixels whose largest RGB difference is above threshold and
        /// returns the largest difference in maximum. With renderLayer false both renders hide the
        /// renderer, so the count is 0.
        /// </summary>
        private static int CountChangedPixels(Camera camera, RenderPipeline.StandardRequest request, RenderTexture target, Texture2D pixels, Renderer renderer, bool renderLayer, int threshold, out int maximum)
        {
            // Renders into target, then copies it into the readable pixels texture. Because
            // ReadPixels reads from RenderTexture.active, the active target has to be set first.
            Color32[] Read()
            {
                RenderPipeline.SubmitRenderRequest(camera, request);
                RenderTexture.active = target;
                pixels.ReadPixels(new Rect(0, 0, target.width, target.height), 0, 0, false);
                pixels.Apply(false);
                return pixels.GetPixels32();
            }
            renderer.forceRenderingOff = true;
            Color32[] hidden = Read();
            renderer.forceRenderingOff = !renderLayer;
            Color32[] visible = Read();
            int changed = 0;
            maximum = 0;
            for (int index = 0; index < visible.Length; index++)
            {
                // Uses the largest of the three channel differences, so a change in a single
                // channel is enough to count.
                int delta = Math.Max(Math.Abs(visible[index].r - hidden[index].r), Math.Max(Math.Abs(visible[index].g - hidden[index].g), Math.Abs(visible[index].b - hidden[index].b)));
                maximum = Math.Max(maximum, delta);
                if (delta > threshold) changed++;
            }
            return changed;
        }
        /// <summary>
        /// Profile for the Burst_2 flash. Samples holds records of 11 floats every Step seconds:
        /// offset 0-2, scale 3-5, fade 6, radius 7 and camera offset 10.
        /// </summary>
        [Serializable] private sealed class BurstProfile { public int Version, Stride; public float Step, Lifetime, SourceColorAlpha, EmissivePrescale; public string Emitter, Model, Material; public int[] QualityCounts; public float[] DarkRgb, LightRgb, Samples; }
        /// <summary>
        /// Replays the Burst_2 impact mesh with its supply-flash material at fixed ages and checks
        /// the pixels it changes. Returns one PASS line, or throws.
        /// </summary>
        private static string RunBurst(string data)
        {
            BurstProfile profile = BuildSerializer.Deserialize<BurstProfile>(
                File.ReadAllText(Path.Combine(data, "BalloonPop_Burst.poses.json")));
            // Checks for a colour given as three finite floats.
            bool ColorValid(float[] value) => value != null && value.Length == 3 && value.All(ChestReplacement.Finite);
            // A minimum of 231 samples means at least 21 records, which at 5 ms steps covers ages
            // 0 to 100 ms. The lifetime range also keeps the 50 ms probe inside the effect's life.
            if (profile == null || profile.Version != 1 || profile.Stride != 11 || profile.Step != .005f ||
                profile.Emitter != "Burst_2" || profile.Model != "SM_ImpactMesh" || profile.Material != "M_HitImpactDefault" ||
                profile.QualityCounts?.Length != 5 || profile.QualityCounts.Any(count => count != 1) ||
                !ChestReplacement.Finite(profile.Lifetime) || profile.Lifetime <= .1f || profile.Lifetime > .3f || profile.SourceColorAlpha != 0f ||
                !ColorValid(profile.DarkRgb) || !ColorValid(profile.LightRgb) || !ChestReplacement.Finite(profile.EmissivePrescale) || profile.EmissivePrescale != 1.68f ||
                profile.Samples == null || profile.Samples.Length < 231 || profile.Samples.Length % 11 != 0 || profile.Samples.Any(value => !ChestReplacement.Finite(value)))
                throw new InvalidDataException("Invalid recovered Balloon Burst_2 samples.");
            // Widens an RGB triple to a Vector4 with w set to 0, as the material factory takes it.
            Vector4 Rgb(float[] value) => new Vector4(value[0], value[1], value[2], 0f);
            // The model has to carry exactly one material, with the same name and base texture as
            // the profile.
            if (!FortniteModelLoader.TryData(profile.Model, out SourceModel source) || source.Materials?.Length != 1 ||
                source.Materials[0].Name != profile.Material || source.Materials[0].BaseColorTexture != "textures/T_HitImpact.png")
                throw new InvalidDataException("Original Balloon impact mesh/material binding is unavailable.");

            GameObject root = new GameObject("Private source Balloon Burst_2 draw") { layer = 31 };
            GameObject cameraObject = new GameObject("Private source Balloon Burst_2 camera");
            // Collects the textures that LoadTexture creates so the finally block can destroy
            // them.
            List<UnityEngine.Object> assets = new List<UnityEngine.Object>();
            Mesh mesh = null; Material material = null; RenderTexture target = null; Texture2D pixels = null;
            RenderTexture restoreTarget = RenderTexture.active;
            // Returns the callback that turns eye blink back on, which the finally block calls.
            var restoreBlink = ChestValidationCapture.DisableEyeBlink();
            try
            {
                Vector3 origin = new Vector3(6000f, 6000f, 6000f);
                root.transform.position = origin;
                Camera camera = ChestValidationCapture.StudioCamera(cameraObject);
                // The camera sits 2 m in front of the origin, with the far plane at 10 m.
                camera.transform.SetPositionAndRotation(origin + Vector3.back * 2f, Quaternion.identity);
                camera.fieldOfView = 56f; camera.aspect = 16f / 9f;
                camera.nearClipPlane = .01f; camera.farClipPlane = 10f;
                camera.cullingMask = int.MinValue; camera.backgroundColor = Color.black;
                camera.clearFlags = CameraClearFlags.SolidColor; camera.allowHDR = false; camera.allowMSAA = false;
                camera.useOcclusionCulling = false;
                target = RenderTexture.GetTemporary(640, 360, 24, RenderTextureFormat.ARGB32);
                pixels = new Texture2D(640, 360, TextureFormat.RGB24, false);
                RenderPipeline.StandardRequest request = new RenderPipeline.StandardRequest { destination = target };
                if (!RenderPipeline.SupportsRenderRequest(camera, request)) throw new InvalidOperationException("The native renderer rejected the Balloon Burst_2 capture.");
                // Builds the mesh from the loaded source model with no offset.
                mesh = FortniteModelLoader.MakeMesh(source, Vector3.zero, 0, false);
                root.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer renderer = root.AddComponent<MeshRenderer>();
                material = ChestSourceMaterials.MakeSupplyFlash(
                    FortniteModelLoader.LoadTexture(source.Materials[0].BaseColorTexture, assets, false),
                    Rgb(profile.DarkRgb), Rgb(profile.LightRgb), .5f, profile.EmissivePrescale);
                renderer.sharedMaterial = material;
                renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = false;
                MaterialPropertyBlock properties = new MaterialPropertyBlock();
                // Places and scales the mesh from the records around age, then returns the changed
                // pixel count. Past Lifetime, renderLayer is false, so the count is 0 by
                // construction.
                int ChangedAt(float age)
                {
                    // Number of whole records. For example, 231 floats at stride 11 gives 21
                    // records, so ages past 100 ms stay on the last record.
                    int samples = profile.Samples.Length / profile.Stride;
                    float normalized = age / profile.Step;
                    int first = Mathf.Min((int)normalized, samples - 1), second = Mathf.Min(first + 1, samples - 1);
                    int firstOffset = first * profile.Stride, secondOffset = second * profile.Stride;
                    float amount = normalized - first;
                    float Value(int offset) => Mathf.Lerp(profile.Samples[firstOffset + offset], profile.Samples[secondOffset + offset], amount);
                    Vector3 rendered = origin + new Vector3(Value(0), Value(1), Value(2));
                    // Moves the mesh Value(10) metres from its sampled point toward the camera.
                    root.transform.position = rendered + (camera.transform.position - rendered).normalized * Value(10);
                    root.transform.localScale = new Vector3(Value(3), Value(4), Value(5));
                    properties.SetFloat("_FlashFade", Value(6));
                    // The radius is stored 100 times larger than the material expects, so it is
                    // scaled by 0.01.
                    properties.SetFloat("_FlashRadius", Value(7) * .01f);
                    // Per-renderer properties update the fade and radius without changing the
                    // shared material.
                    renderer.SetPropertyBlock(properties);
                    return CountChangedPixels(camera, request, target, pixels, renderer, age < profile.Lifetime, 16, out _);
                }
                // The 100 ms value is reported but not checked; the check is that spawn and
                // after-life counts are 0 and the 50 ms count is at least 40.
                int spawn = ChangedAt(0f), half = ChangedAt(.05f), later = ChangedAt(.1f), ended = ChangedAt(profile.Lifetime + .005f);
                if (spawn != 0 || half < 40 || ended != 0)
                    throw new InvalidOperationException($"Source Burst_2 pixels at spawn/50/100 ms/after life were {spawn}/{half}/{later}/{ended}.");
                return "PASS isolated source Balloon Burst_2: original SM_ImpactMesh, T_HitImpact and M_HitImpactDefault pass; " +
                    $"{spawn}/{half}/{later}/{ended} changed pixels at spawn/50/100 ms/after life in same-frame hidden/visible 640x360 captures; " +
                    $"source lifetime {profile.Lifetime:F6} s, one particle at all five qualities. " +
                    "Authored scale, camera offset and dynamic fade/radius are sampled at 5 ms; source alpha zero is preserved and ignored by its material. Unity supplies depth, exposure and rasterization. Production Balloon burst is unchanged.";
            }
            finally
            {
                // Turns eye blink back on before anything else is cleaned up, even if the check
                // failed.
                restoreBlink();
                RenderTexture.active = restoreTarget;
                if (target != null) RenderTexture.ReleaseTemporary(target);
                if (pixels != null) UnityEngine.Object.Destroy(pixels);
                if (material != null) UnityEngine.Object.Destroy(material);
                if (mesh != null) UnityEngine.Object.Destroy(mesh);
                foreach (UnityEngine.Object asset in assets)
                    if (asset != null) UnityEngine.Object.Destroy(asset);
                UnityEngine.Object.Destroy(root);
                UnityEngine.Object.Destroy(cameraObject);
            }
        }
        /// <summary>
        /// One sprite fixture shared by the AirStreaks, Burst_Ring and latex checks. Each check
        /// reads only the fields it needs.
        /// </summary>
        [Serializable] private sealed class Sample
        {
            /// <summary>
            /// Width and Height give the size of the raw half-float image that DrawSourceSprite
            /// loads.
            /// </summary>
            public int Version, Width, Height, SourceAtlasTile, SourceCount;
            public float Age, Lifetime, CameraOffset, AtlasPhase, SpriteRotation;
            /// <summary>
            /// RawSHA256 is the lowercase hex SHA-256 that the raw image bytes must match.
            /// </summary>
            public string MapHash, RawSHA256, Facing;
            public float[] Position, Size, Velocity;
            public int[] SourceQualityCounts;
            public bool SourceColorAndPrescaleBaked, CameraAndDepthExcluded, DepthFogExposureExcluded,
                MaterialDefaultsLighting, NearFogExposureExcluded;
        }
        /// <summary>
        /// True only when values has exactly size entries and all of them are finite.
        /// </summary>
        private static bool ValidVector(float[] values, int size)
        {
            return values != null && values.Length == size && values.All(ChestReplacement.Finite);
        }
        /// <summary>
        /// Checks the fields every sprite needs. Age must equal the expected age exactly, and
        /// lifetime must be greater than age and at most maximumLifetime. Position needs 3 values
        /// and size needs 2, each size above 0 and at most 3.
        /// </summary>
        private static void ValidateSprite(Sample sample, int width, int height, float age, float maximumLifetime = .4f)
        {
            if (sample == null || sample.Version != 1 || sample.Width != width || sample.Height != height || sample.Age != age ||
                !ChestReplacement.Finite(sample.Lifetime) || sample.Lifetime <= age || sample.Lifetime > maximumLifetime ||
                !sample.SourceColorAndPrescaleBaked || !ValidVector(sample.Position, 3) || !ValidVector(sample.Size, 2) ||
                sample.Size.Any(value => value <= 0f || value > 3f)) throw new InvalidDataException("Invalid recovered Balloon sprite sample.");
        }
        /// <summary>
        /// Draws one AirStreaks particle at 100 ms from its baked material sample and returns its
        /// PASS line.
        /// </summary>
        private static string RunAir(string path)
        {
            Sample sample = BuildSerializer.Deserialize<Sample>(File.ReadAllText(Path.Combine(path, "AirStreaks_100ms.json")));
            ValidateSprite(sample, 64, 128, .1f);
            if (sample.MapHash != "137ACC1C60FB1A33" || sample.SourceAtlasTile != 3 || sample.SourceCount != 12 || !sample.CameraAndDepthExcluded ||
                !ValidVector(sample.Velocity, 3)) throw new InvalidDataException("Invalid recovered AirStreaks material sample.");
            Vector3 position = new Vector3(sample.Position[0], sample.Position[1], sample.Position[2]);
            // Screen direction of travel: only the x and y of velocity are used, so the z
            // component does not tilt it.
            Vector3 right = new Vector3(sample.Velocity[0], sample.Velocity[1], 0f).normalized;
            // A velocity with no x or y normalizes to the zero vector, which fails this check.
            if (right.sqrMagnitude < .5f) throw new InvalidDataException("AirStreaks velocity does not define the sampled screen alignment.");
            // Moves the drawn centre half the sprite height along the direction of travel.
            Vector3 spriteCenter = position + right * (sample.Size[1] * .5f);
            // Smallest possible depth to any part of the sprite: the 5 m view distance minus the
            // sprite's diagonal. For example, a size of 0.3 by 0.4 gives 5 - 0.5 = 4.5 m.
            float viewDistance = 5f - new Vector2(sample.Size[0], sample.Size[1]).magnitude;
            if (viewDistance <= .1f * 25.6f) throw new InvalidOperationException("The AirStreaks fixture did not neutralize the source camera fade.");
            // The rotation measures the angle of travel from the screen's up axis in degrees, as
            // the embers do.
            string result = DrawSourceSprite(path, sample, "air-p0-t0.100.rgba-half", "AirStreaks", spriteCenter, 5f, Mathf.Atan2(right.x, right.y) * Mathf.Rad2Deg, ParticleSystemRenderSpace.Facing);
            return "PASS isolated source Balloon AirStreaks: one original particle at 100 ms, four original maps baked into linear RGBAHalf; " +
                result + ". Camera view 5 m, conservative nearest depth " + viewDistance.ToString("F3") + " m: source camera/depth fades are neutral. " +
                "Source world-time phase is zero at spawn. Unity supplies billboard rasterization and exposure.";
        }
        /// <summary>
        /// Draws one Burst_Ring particle at 50 ms facing the camera plane, then adds the depth fade
        /// measurement.
        /// </summary>
        private static string RunRing(string path)
        {
            Sample sample = BuildSerializer.Deserialize<Sample>(File.ReadAllText(Path.Combine(path, "BurstRing_50ms.json")));
            ValidateSprite(sample, 128, 128, .05f);
            // The ring has to be square, carry a 0.5 m camera offset, and be active only at the
            // two highest quality levels.
            if (sample.MapHash != "DE2EB6D51B2602E1" || !sample.DepthFogExposureExcluded || sample.CameraOffset != .5f || sample.Facing != "FaceCameraPlane" ||
                sample.SourceQualityCounts == null || !sample.SourceQualityCounts.SequenceEqual(new[] { 0, 0, 0, 1, 1 }) || sample.Size[0] != sample.Size[1])
                throw new InvalidDataException("Invalid recovered Burst_Ring material sample.");
            Vector3 position = new Vector3(sample.Position[0], sample.Position[1], sample.Position[2]);
            // Moving the camera closer by CameraOffset gives a 4.5 m view. The trailing 0.5 turns
            // on TestRingDepthFade with a 0.5 m fade distance.
            string result = DrawSourceSprite(path, sample, "ring-t0.050.rgba-half", "Burst_Ring", position, 5f - sample.CameraOffset, 0f, ParticleSystemRenderSpace.View, .5f);
            return "PASS isolated source Balloon Burst_Ring: original 50 ms camera-plane sprite, 50 cm offset and polar green-mask material baked into linear RGBAHalf; " +
                result + ". Source alpha above one shapes the mask before saturation. " +
                "Source scene depth fade spans 50 cm. The sample uses the shader fallback for unbound dynamic channels. Unity supplies rasterization and exposure.";
        }
        /// <summary>
        /// Draws one latex fragment at 100 ms from its baked sample, with the sample's own
        /// rotation. Lifetimes up to 1.3 s are allowed.
        /// </summary>
        private static string RunLatex(string path)
        {
            Sample sample = BuildSerializer.Deserialize<Sample>(File.ReadAllText(Path.Combine(path, "Latex_100ms.json")));
            ValidateSprite(sample, 128, 128, .1f, 1.3f);
            // The atlas phase has to lie in [0, 36), and the per-quality counts have to match
            // exactly.
            if (sample.MapHash != "E5CCA6E30F95BB03" || !sample.MaterialDefaultsLighting || !sample.NearFogExposureExcluded ||
                !ChestReplacement.Finite(sample.SpriteRotation) || !ChestReplacement.Finite(sample.AtlasPhase) || sample.AtlasPhase < 0f || sample.AtlasPhase >= 36f ||
                sample.SourceQualityCounts == null || !sample.SourceQualityCounts.SequenceEqual(new[] { 4, 8, 16, 33, 33 }))
                throw new InvalidDataException("Invalid recovered Balloon latex material sample.");
            Vector3 position = new Vector3(sample.Position[0], sample.Position[1], sample.Position[2]);
            // Nearest possible depth at the 1.5 m view, found the same way as for AirStreaks.
            float viewDistance = 1.5f - new Vector2(sample.Size[0], sample.Size[1]).magnitude;
            if (viewDistance <= .64f) throw new InvalidOperationException("The Balloon latex fixture did not neutralize the source camera fade.");
            string result = DrawSourceSprite(path, sample, "latex-p0-t0.100.rgba-half", "Balloon_Peices001", position, 1.5f, sample.SpriteRotation, ParticleSystemRenderSpace.Facing);
            return "PASS isolated source Balloon latex: original normal and blue-channel opacity maps sampled with a six-by-six atlas; " +
                result + ". Source age 100 ms, atlas phase " + sample.AtlasPhase.ToString("F6") + ", view 1.5 m, nearest depth at least " + viewDistance.ToString("F3") + " m. " +
                "The sample uses serialized day and sun defaults, a neutral camera fade and adapted curl motion. Unity supplies billboarding and exposure.";
        }
        /// <summary>
        /// Loads a raw RGBAHalf image into a texture, draws it as one paused billboard particle and
        /// checks that it changes at least 40 pixels with a peak difference of at least 5. When
        /// depthFade is positive, the depth fade test result is appended. Returns the result text,
        /// or throws.
        /// </summary>
        private static string DrawSourceSprite(string path, Sample sample, string filename, string emitter, Vector3 center, float cameraDistance, float rotation, ParticleSystemRenderSpace facing, float depthFade = 0f)
        {
            // The byte count must be Width times Height times 8 (four 2-byte half channels), and
            // the hash must match. For example, 128 by 128 needs 131072 bytes.
            byte[] rgba = File.ReadAllBytes(Path.Combine(path, filename));
            using (System.Security.Cryptography.SHA256 sha256 = System.Security.Cryptography.SHA256.Create())
                if (rgba.Length != sample.Width * sample.Height * 8 ||
                    BitConverter.ToString(sha256.ComputeHash(rgba)).Replace("-", "").ToLowerInvariant() != sample.RawSHA256)
                    throw new InvalidDataException(emitter + " HDR material sample changed.");
            GameObject root = new GameObject("Private source Balloon " + emitter + " draw") { layer = 31 };
            GameObject cameraObject = new GameObject("Private source Balloon " + emitter + " camera");
            Material material = null; Texture2D map = null; Texture2D pixels = null; RenderTexture target = null;
            RenderTexture restoreTarget = RenderTexture.active; var restoreBlink = ChestValidationCapture.DisableEyeBlink();
            try
            {
                root.transform.position = new Vector3(7000f, 7000f, 7000f);
                Camera camera = ChestValidationCapture.StudioCamera(cameraObject);
                // The camera looks along +Z at the world centre of the sprite from cameraDistance
                // away.
                camera.transform.SetPositionAndRotation(root.transform.position + center + Vector3.back * cameraDistance, Quaternion.identity);
                camera.fieldOfView = 56f; camera.aspect = 16f / 9f;
                camera.nearClipPlane = .01f; camera.farClipPlane = 20f;
                camera.cullingMask = int.MinValue; camera.backgroundColor = Color.black;
                camera.clearFlags = CameraClearFlags.SolidColor; camera.allowHDR = false; camera.allowMSAA = false;
                camera.useOcclusionCulling = false;
                ParticleSystem system = root.AddComponent<ParticleSystem>();
                system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                ParticleSystem.MainModule main = system.main;
                main.playOnAwake = false; main.loop = false;
                main.simulationSpace = ParticleSystemSimulationSpace.Local;
                main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
                // A single slot is enough, because exactly one particle is written below.
                main.maxParticles = 1; main.startSize3D = true; main.startSpeed = 0f;
                ParticleSystem.EmissionModule emission = system.emission; emission.enabled = false;
                ParticleSystem.ShapeModule shape = system.shape; shape.enabled = false;
                // The final true makes the texture linear, so the baked HDR values are used
                // without sRGB conversion.
                map = new Texture2D(sample.Width, sample.Height, TextureFormat.RGBAHalf, false, true)
                {
                    name = emitter + " source HDR at " + sample.Age.ToString("F3") + " s"
                };
                map.wrapMode = TextureWrapMode.Clamp; map.filterMode = FilterMode.Bilinear;
                // Reverses the row order, because Unity's raw texture data starts at the bottom
                // row. With 128 rows, file row 0 becomes texture row 127.
                byte[] flipped = new byte[rgba.Length];
                int rowBytes = sample.Width * 8;
                for (int row = 0; row < sample.Height; row++)
                    Buffer.BlockCopy(rgba, row * rowBytes, flipped, (sample.Height - 1 - row) * rowBytes, rowBytes);
                // The second Apply argument frees the CPU copy; the flipped bytes are kept for
                // TestRingDepthFade.
                map.LoadRawTextureData(flipped); map.Apply(false, true);
                Shader shader = Shader.Find("Universal Render Pipeline/Particles/Unlit");
                if (shader == null || !shader.isSupported) throw new InvalidOperationException("The source " + emitter + " host shader is unavailable.");
                material = new Material(shader) { name = "Recovered " + emitter + " active material diagnostic", renderQueue = 3000 };
                material.SetTexture("_BaseMap", map);
                material.SetColor("_BaseColor", Color.white);
                material.SetFloat("_Surface", 1f);
                material.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
                // Standard alpha blending is used here, not the additive blend used for the
                // embers.
                material.SetFloat("_DstBlend", (float)BlendMode.OneMinusSrcAlpha);
                material.SetFloat("_ZWrite", 0f); material.SetFloat("_Cull", 0f);
                // Soft particle and camera fades are turned off because these effects are already
                // baked into the sample.
                material.SetFloat("_SoftParticlesEnabled", 0f); material.SetFloat("_CameraFadingEnabled", 0f);
                material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                material.SetOverrideTag("RenderType", "Transparent");
                ParticleSystemRenderer renderer = system.GetComponent<ParticleSystemRenderer>();
                renderer.renderMode = ParticleSystemRenderMode.Billboard;
                renderer.alignment = facing;
                renderer.sharedMaterial = material; renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = false;
                system.Play(); system.Pause();
                // A white start colour leaves the baked texture colour unchanged.
                system.SetParticles(new[] { new ParticleSystem.Particle {
                        position = center, startSize3D = new Vector3(sample.Size[0], sample.Size[1], 1f),
                        rotation = rotation, startColor = Color.white, startLifetime = 1f, remainingLifetime = 1f
                    } }, 1);
                target = RenderTexture.GetTemporary(640, 360, 24, RenderTextureFormat.ARGB32);
                pixels = new Texture2D(640, 360, TextureFormat.RGB24, false);
                RenderPipeline.StandardRequest request = new RenderPipeline.StandardRequest { destination = target };
                if (!RenderPipeline.SupportsRenderRequest(camera, request))
                    throw new InvalidOperationException("The native renderer rejected the " + emitter + " capture.");
                // A threshold of 3 is lower than the ember check's 16, so faint pixels of the
                // baked material still count.
                int changed = CountChangedPixels(camera, request, target, pixels, renderer, true, 3, out int peak);
                if (changed < 40 || peak < 5) throw new InvalidOperationException("Recovered " + emitter + " changed only " +
                    changed + " pixels with peak delta " + peak + ".");
                string result = changed + " changed pixels above delta 3 and peak delta " + peak + " in same-frame hidden/visible 640x360 captures";
                if (depthFade > 0f)
                    result += TestRingDepthFade(camera, request, target, pixels, renderer, root.transform.TransformPoint(center), sample, flipped, 31, depthFade);
                return result;
            }
            finally
            {
                restoreBlink();
                RenderTexture.active = restoreTarget;
                if (target != null) RenderTexture.ReleaseTemporary(target);
                if (pixels != null) UnityEngine.Object.Destroy(pixels);
                if (map != null) UnityEngine.Object.Destroy(map);
                if (material != null) UnityEngine.Object.Destroy(material);
                UnityEngine.Object.Destroy(root); UnityEngine.Object.Destroy(cameraObject);
            }
        }
        /// <summary>
        /// Measures how the ring glow fades near an opaque surface behind it. A black quad that
        /// writes depth is placed at three gaps behind a ring quad, and the peak ring difference at
        /// each gap is compared with the peak when the ring is drawn with no surface behind it.
        /// Returns text to append, or throws.
        /// </summary>
        private static string TestRingDepthFade(Camera camera, RenderPipeline.StandardRequest request, RenderTexture target, Texture2D pixels, Renderer particleRenderer, Vector3 center, Sample sample, byte[] rgba, int layer, float distance)
        {
            Shader flatShader = Shader.Find("Universal Render Pipeline/Unlit");
            if (flatShader == null || !flatShader.isSupported) throw new InvalidOperationException("The opaque depth control shader is unavailable.");
            Material ringMaterial = ChestSourceMaterials.MakeRareRadialGlow(new Vector4(1f, .01f, distance, 0f), 0f);
            // Hides the particle sprite so only the ring quad changes between the hidden and shown
            // captures.
            ringMaterial.name = "Source ring depth equation control"; particleRenderer.forceRenderingOff = true;
            GameObject surface = GameObject.CreatePrimitive(PrimitiveType.Quad), ring = GameObject.CreatePrimitive(PrimitiveType.Quad);
            Material black = new Material(flatShader) { name = "Balloon ring depth control" };
            // One-channel half-float mask, filled from the alpha channel of the baked image.
            Texture2D mask = new Texture2D(sample.Width, sample.Height, TextureFormat.RHalf, false, true) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            try
            {
                // Scaled 6 times, the surface fills the whole view behind the ring; it is drawn in
                // both captures, so only the ring shows up in the difference.
                surface.layer = layer; surface.transform.localScale = Vector3.one * 6f;
                black.SetColor("_BaseColor", Color.black); black.SetFloat("_Cull", 0f); black.SetFloat("_ZWrite", 1f);
                surface.GetComponent<Renderer>().sharedMaterial = black;
                byte[] maskHalves = new byte[sample.Width * sample.Height * 2];
                // Copies bytes 6 and 7 of each 8-byte pixel, which hold the alpha half-float
                // value.
                for (int index = 0; index < maskHalves.Length / 2; index++) { maskHalves[index * 2] = rgba[index * 8 + 6]; maskHalves[index * 2 + 1] = rgba[index * 8 + 7]; }
                mask.LoadRawTextureData(maskHalves); mask.Apply(false, true);
                ring.layer = layer; ring.transform.position = center;
                Renderer ringRenderer = ring.GetComponent<Renderer>();
                // Puts the surface gap metres behind the ring along the view direction and returns
                // the largest channel difference. A threshold of 0 makes every difference count.
                int PeakAt(float gap)
                {
                    surface.transform.position = center + camera.transform.forward * gap;
                    CountChangedPixels(camera, request, target, pixels, ringRenderer, true, 0, out int changedPeak);
                    return changedPeak; // Aggregate changed count is not the depth peak.
                }
                ringRenderer.sharedMaterial = ringMaterial;
                ringMaterial.SetTexture("_FlareMask", mask);
                ringMaterial.SetVector("_FlareDark", Vector4.one);
                ringMaterial.SetVector("_ParticleSize", new Vector4(sample.Size[0], sample.Size[1], 0f, 0f));
                ringMaterial.SetVector("_ParticleColor", new Vector4(1.68f, 1.68f, 1.68f, 1f));
                surface.SetActive(false);
                // The open peak is taken with the surface turned off, so it is the ring's
                // brightness without any depth fade.
                CountChangedPixels(camera, request, target, pixels, ringRenderer, true, 0, out int open);
                surface.SetActive(true);
                // With a distance of 0.5 the gaps are 0.6, 0.25 and 0.025 m. The first is beyond
                // the fade distance, so it should match the open peak.
                int black0 = PeakAt(distance + .1f), black1 = PeakAt(distance * .5f), black2 = PeakAt(distance * .05f);
                // Converts the 8-bit peaks to linear light and divides by the far peak. If the far
                // peak is 0, both ratios are 0 and the check below fails.
                float peak0 = Mathf.GammaToLinearSpace(black0 / 255f), linear1 = peak0 > 0f ? Mathf.GammaToLinearSpace(black1 / 255f) / peak0 : 0f, linear2 = peak0 > 0f ? Mathf.GammaToLinearSpace(black2 / 255f) / peak0 : 0f;
                // Expects a linear fade with the gap: about 0.5 at half the distance and about
                // 0.05 at a twentieth, each within 0.04 or 0.02.
                if (open < 5 || Math.Abs(black0 - open) > 3 || linear1 < .46f || linear1 > .54f || linear2 < .03f || linear2 > .07f)
                    throw new InvalidOperationException("The sprite depth fade measured peak " + black0 + "/" + black1 + "/" + black2 + ", open " + open + ", linear ratios " + linear1.ToString("F3") + "/" + linear2.ToString("F3") + ".");
                return ", with existing depth-pass peaks " + black0 + "/" + black1 + "/" + black2 +
                    " at 60/25/2.5 cm over black, half/near linear ratios " + linear1.ToString("F3") + "/" + linear2.ToString("F3");
            }
            finally
            {
                // The quads are turned off before Destroy, which is delayed, so they cannot appear
                // in any later capture in the same frame.
                surface.SetActive(false); ring.SetActive(false); UnityEngine.Object.Destroy(surface);
                UnityEngine.Object.Destroy(ring); UnityEngine.Object.Destroy(black); UnityEngine.Object.Destroy(ringMaterial);
                UnityEngine.Object.Destroy(mask);
            }
        }
    }
}
