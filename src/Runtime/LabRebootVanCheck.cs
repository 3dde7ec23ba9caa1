/*
 * Runs an in-game check of the Reboot Van. Start launches the Run coroutine inside Observe, and
 * Probe reports the result string that Run or Observe leaves in _result. Run clones the scene's
 * revival statue into a private replica beside a temporary floor and wall. It waits for the van to
 * fit, runs the screen and closing-flash checks, and then revives the dead local Scout through the
 * replica's own RespawnAllPlayersHere. While the arrival rift plays, each visible layer is
 * captured once. Each capture helper moves its subject to layer 31 and often renders an on/off
 * pair, counting changed pixels. Every capture helper restores layers, materials and flags in
 * finally. The Isolate overloads hide van and control renderers for other checks until disposed.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using Photon.Pun;
using UnityEngine;

namespace PeakFortnite.Runtime
{
    internal static partial class LabRebootVanCheck
    {
        /// <summary>
        /// Null until the first Start, then "PENDING" while a run is active, then a PASS string set
        /// by Run or a FAIL string set by Observe.
        /// </summary>
        private static string _result;
        /// <summary>
        /// Read by the SyntheticBiome prefix; true only around the reflective revival call in Run
        /// and reset again in Run's finally.
        /// </summary>
        private static bool _suppressSyntheticBiome;

        /// <summary>
        /// Refuses to start without a local character, outside Photon offline mode, or while a run
        /// is still PENDING. A finished run (PASS or FAIL) may be started again. The coroutine
        /// belongs to owner, so it stops if owner is destroyed or disabled.
        /// </summary>
        internal static string Start(MonoBehaviour owner)
        {
            LabAudioSilence.Validate();
            if (Character.localCharacter == null || !PhotonNetwork.OfflineMode || _result == "PENDING")
                throw new InvalidOperationException("Use the isolated offline island");
            _result = "PENDING";
            owner.StartCoroutine(Observe(Run()));
            return "STARTED native Reboot Van check";
        }

        /// <summary>
        /// Returns PENDING, PASS or FAIL text, or a FAIL message when Start was never called.
        /// </summary>
        internal static string Probe() => _result ?? "FAIL Reboot Van check was not started";

        /// <summary>
        /// C# forbids yield return inside a try that has a catch, so only MoveNext sits in the
        /// try/catch and the yield happens outside it. Any exception thrown by Run becomes the FAIL
        /// result instead of escaping to Unity's coroutine runner. A normal finish leaves whatever
        /// Run wrote.
        /// </summary>
        private static IEnumerator Observe(IEnumerator run)
        {
            try
            {
                while (true)
                {
                    try
                    {
                        // MoveNext returning false means Run finished; it has then already written
                        // PASS.
                        if (!run.MoveNext())
                            yield break;
                    }
                    catch (Exception exception)
                    {
                        _result = "FAIL Reboot Van: " + exception;
                        yield break;
                    }
                    // Forwards Run's yielded value, so Unity's waits such as null (one frame)
                    // still apply.
                    yield return run.Current;
                }
            }
            finally
            {
                (run as IDisposable)?.Dispose();
            }
        }

        /// <summary>
        /// Builds a van on a private replica of a native revival statue, checks its screen and
        /// closing flash, then revives the dead Scout through the native statue and captures each
        /// arrival layer and the pawn's emissive warp as it plays.
        /// </summary>
        private static IEnumerator Run()
        {
            // The Scout's current centre is kept so the finally block can warp the player back
            // after a revival.
            var scout = Character.localCharacter;
            var returnPosition = scout.Center;
            // The first RespawnChest that carries a RebootVanPresentation is used as the template;
            // any other chests are ignored.
            var native = UnityEngine.Object.FindObjectsByType<RespawnChest>(FindObjectsSortMode.None)
                .FirstOrDefault(chest => chest.GetComponent<RebootVanPresentation>() != null);
            if (native == null) throw new InvalidOperationException("No native revival statue in this scene");
            var testPosition = new Vector3(1040f, 2571f, 980f);
            // The inactive holder lets Instantiate create the replica without running its Awake or
            // OnEnable before Replica has cleared its Photon IDs.
            var holder = new GameObject("Private revival replica holder");
            holder.SetActive(false);
            GameObject replica = null, floor = null, wall = null;
            var captures = new System.Collections.Generic.List<string>();
            bool revived = false;
            try
            {
                // The floor carries the van's wheels; the wall is a control the captures hide.
                floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
                // The floor uses the "Map" layer so the van fitting treats it as terrain.
                floor.layer = LayerMask.NameToLayer("Map");
                floor.transform.position = testPosition + Vector3.down * 0.1f;
                floor.transform.localScale = new Vector3(16f, 0.2f, 16f);
                wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
                wall.transform.position = testPosition + Vector3.back * 8f + Vector3.up * 4f;
                wall.transform.localScale = new Vector3(16f, 8f, 0.2f);
                // Pushes the new primitives' transforms into physics at once, so queries made
                // during the van build this frame see the floor.
                Physics.SyncTransforms();
                replica = Replica(native, testPosition, holder.transform);
                var chest = replica.GetComponent<RespawnChest>();
                var van = replica.GetComponent<RebootVanPresentation>();
                if (van == null) throw new InvalidOperationException("The replica statue did not install a van");
                // Waits up to 5 real seconds, checked each frame, for the van to build a Surface
                // or to report that it kept the statue. Both the timeout and the kept-statue
                // outcome reach the throw below.
                float patience = Time.realtimeSinceStartup + 5f;
                while (van.Surface == null && !van.FitResult.StartsWith("native statue retained", StringComparison.Ordinal)
                    && Time.realtimeSinceStartup < patience) yield return null;
                if (van.Surface == null) throw new InvalidOperationException("The replica van was not built: " + van.FitResult);
                // Both checks get the floor and wall as controls; their text results go into the
                // PASS line.
                string screen = LabRebootScreenCheck.Run(van, floor, wall);
                string flash = LabRebootScreenCheck.CheckClosingFlash(van, floor, wall);

                // The native statue revives every dead player; the biome it would mark skipped is
                // suppressed for this synthetic revival only.
                scout.data.dead = true;
                _suppressSyntheticBiome = true;
                try
                {
                    // The method is private, so it is called by reflection. If it returns an
                    // IEnumerator, it is started on the van. StartCoroutine runs it at once up to
                    // its first yield, so the suppression flag covers the call and that first
                    // step.
                    object routine = HarmonyLib.AccessTools.Method(typeof(RespawnChest), "RespawnAllPlayersHere")
                        .Invoke(chest, Array.Empty<object>());
                    if (routine is IEnumerator step) van.StartCoroutine(step);
                    // Set only after the invocation succeeds; the finally block warps the Scout
                    // back only when this is true.
                    revived = true;
                }
                finally
                {
                    _suppressSyntheticBiome = false;
                }
                // The revival has 15 real seconds to add a RebootArrivalRift to the Scout;
                // otherwise the run fails.
                patience = Time.realtimeSinceStartup + 15f;
                RebootArrivalRift rift = null;
                while ((rift = scout.GetComponent<RebootArrivalRift>()) == null && Time.realtimeSinceStartup < patience)
                    yield return null;
                if (rift == null) throw new InvalidOperationException("The native revival did not play the arrival rift at the van");
                var pawn = scout.GetComponent<RebootPawnTeleport>();
                // Each layer is captured on the first frame it shows, while the rift plays.
                var taken = new System.Collections.Generic.HashSet<string>();
                // A layer name is captured only the first time it appears. A result of zero or
                // fewer pixels throws, and Observe turns that into FAIL.
                void Take(string name, Func<int> capture)
                {
                    if (!taken.Add(name)) return;
                    int pixels = capture();
                    captures.Add(name + " " + pixels);
                    if (pixels <= 0) throw new InvalidOperationException("Arrival " + name + " rendered no pixels");
                }
                patience = Time.realtimeSinceStartup + 6f;
                // Polls for up to 6 seconds. The rift is fetched again after each frame, so the
                // loop also ends as soon as the component is removed.
                while (rift != null && Time.realtimeSinceStartup < patience)
                {
                    foreach (var sprite in rift.Sprites)
                        if (sprite.enabled) Take(sprite.name, () => CaptureArrivalLayer(sprite));
                    var fragments = rift.Fragments?.Root.GetComponentsInChildren<Renderer>().Where(r => r.enabled).ToArray();
                    // All enabled fragment renderers are captured together once, under the single
                    // name "Frags1".
                    if (fragments?.Length > 0) Take("Frags1", () => CaptureArrivalFragments(rift.Fragments.Root, fragments));
                    if (rift.PointLight != null && rift.PointLight.intensity > 0f) Take("light", () => CaptureArrivalLight(rift.PointLight));
                    if (rift.ShockWave != null && rift.ShockWave.enabled) Take("ShockWave", () => CaptureShockWave(rift));
                    if (pawn != null && pawn.EmissiveSurface != null)
                        Take("emissive warp", () => CaptureEmissiveWarp(scout.refs.mainRenderer, null, pawn.EmissiveSurface));
                    yield return null;
                    rift = scout.GetComponent<RebootArrivalRift>();
                }
                // Requires the fragments, shock wave and light plus at least one more layer (a
                // sprite or the emissive warp). For example, a set of only {Frags1, ShockWave,
                // light} has count 3 and fails.
                if (!taken.Contains("Frags1") || !taken.Contains("ShockWave") || !taken.Contains("light") || taken.Count < 4)
                    throw new InvalidOperationException("The arrival did not show every layer: " + string.Join(", ", captures));
                _result = "PASS native Reboot Van: fit " + van.FitResult + "; " + screen + "; " + flash
                    + "; arrival pixels " + string.Join(", ", captures);
            }
            finally
            {
                // Cleanup runs on pass, on failure and on timeout. Object.Destroy is deferred to
                // the end of the frame.
                scout.data.dead = false;
                _suppressSyntheticBiome = false;
                scout.GetComponent<RebootArrivalRift>()?.Stop();
                // The Scout is warped back to the saved position over RPC only after a revival,
                // and only if no warp is already in progress.
                if (revived && !scout.warping) scout.photonView.RPC("WarpPlayerRPC", RpcTarget.All, returnPosition, false);
                if (replica != null) UnityEngine.Object.Destroy(replica);
                if (floor != null) UnityEngine.Object.Destroy(floor);
                if (wall != null) UnityEngine.Object.Destroy(wall);
                UnityEngine.Object.Destroy(holder);
            }
        }

        /// <summary>
        /// Clones the statue with a separate Photon identity, so RPCs on the copy do not reach the
        /// native statue.
        /// </summary>
        private static GameObject Replica(
            RespawnChest source,
            Vector3 position,
            Transform inactive)
        {
            var copy = UnityEngine.Object.Instantiate(
                source.gameObject,
                position,
                Quaternion.identity,
                inactive);
            // The copy is made inactive on its own before leaving the inactive holder, so
            // unparenting does not wake it early.
            copy.SetActive(false);
            var view = copy.GetComponent<PhotonView>();
            // Both IDs are cleared so the copy stops claiming the native statue's scene view ID
            // before it is activated.
            view.sceneViewId = 0;
            view.ViewID = 0;
            // Detaches to the scene root while keeping the world position passed to Instantiate.
            copy.transform.SetParent(null, true);
            copy.SetActive(true);
            // A fresh ID is required; on failure the half-made copy is destroyed before the throw.
            if (!PhotonNetwork.AllocateViewID(view))
            {
                UnityEngine.Object.Destroy(copy);
                throw new InvalidOperationException(
                    "Native revival replica did not receive a private RPC ID");
            }
            // Initialises the copy's spawn tracking when the chest reports that it has one.
            if (copy.GetComponent<RespawnChest>()
                .HasSpawnTracking(out var tracker))
                tracker.Init();
            return copy;
        }

        private static int CaptureArrivalLayer(
            Renderer sprite,
            Vector3? direction = null,
            string suffix = "")
        {
            // Layer 31 gives the captured object a layer of its own. The original layer comes back
            // in finally even if the capture throws.
            const int captureLayer = 31;
            var original = sprite.gameObject.layer;
            sprite.gameObject.layer = captureLayer;
            try
            {
                // The returned count is what Take checks for a positive pixel total. The default
                // direction applies when none is passed.
                return ChestValidationCapture.Run(
                    sprite.gameObject,
                    "Reboot-arrival-" + sprite.name + suffix,
                    direction ?? new Vector3(0.8f, 0.1f, -1f),
                    keyIntensity: 6f,
                    resolution: 1024,
                    minimumVisible: 100,
                    minimumDistance: 21f);
            }
            finally
            {
                sprite.gameObject.layer = original;
            }
        }

        private static int CaptureArrivalFragments(
            GameObject root,
            Renderer[] fragments)
        {
            const int captureLayer = 31;
            // The original layers are saved in an array parallel to fragments, so index i restores
            // fragment i.
            var original = fragments.Select(fragment => fragment.gameObject.layer)
                .ToArray();
            try
            {
                foreach (var fragment in fragments)
                    fragment.gameObject.layer = captureLayer;
                return ChestValidationCapture.Run(
                    root,
                    "Reboot-arrival-Frags1",
                    new Vector3(0.6f, 0.24f, -1f),
                    keyIntensity: 6f,
                    resolution: 1024,
                    minimumVisible: 100,
                    minimumDistance: 10f);
            }
            finally
            {
                for (var i = 0; i < fragments.Length; i++)
                    fragments[i].gameObject.layer = original[i];
            }
        }

        /// <summary>
        /// Measures the point light by how much it brightens a matte grey slab 1.7 units below it.
        /// The slab is captured lit and unlit with no key light, and pixels whose green rises by
        /// more than 8 are counted.
        /// </summary>
        private static int CaptureArrivalLight(Light light)
        {
            const int captureLayer = 31;
            var originalLayer = light.gameObject.layer;
            var originalMask = light.cullingMask;
            var originalIntensity = light.intensity;
            var subject = GameObject.CreatePrimitive(PrimitiveType.Cube);
            var material = new Material(Shader.Find(
                "Universal Render Pipeline/Lit"));
            var image = new Texture2D(2, 2, TextureFormat.RGB24, false);
            // The capture's own return value is ignored; the written image is decoded from
            // CapturePath so its pixels can be compared.
            Color32[] Capture(string label)
            {
                ChestValidationCapture.Run(
                    subject,
                    label,
                    new Vector3(0f, 0.8f, -1f),
                    keyIntensity: 0f,
                    resolution: 512,
                    minimumVisible: 0,
                    minimumDistance: 3f);
                if (!ImageConversion.LoadImage(
                        image,
                        File.ReadAllBytes(
                            ChestValidationCapture.CapturePath(label))))
                    throw new InvalidOperationException(
                        "Arrival light readback failed");
                return image.GetPixels32();
            }
            try
            {
                subject.layer = captureLayer;
                subject.transform.position = light.transform.position -
                                             Vector3.up * 1.7f;
                subject.transform.localScale = new Vector3(2f, 0.05f, 2f);
                material.SetColor("_BaseColor", new Color(
                    0.18f,
                    0.18f,
                    0.18f,
                    1f));
                material.SetFloat("_Smoothness", 0f);
                subject.GetComponent<Renderer>().sharedMaterial = material;
                light.gameObject.layer = captureLayer;
                // int.MinValue has only bit 31 set, so the light affects only the capture layer
                // during both shots.
                light.cullingMask = int.MinValue;
                var on = Capture("Reboot-arrival-light");
                light.intensity = 0f;
                var off = Capture("Reboot-arrival-light-control");
                // Byte channels are subtracted as ints, so a darker pixel gives a negative value
                // and is not counted. For example, green 120 lit against 100 unlit gives 20, which
                // is counted.
                return on.Zip(off, (a, b) => a.g - b.g)
                    .Count(difference => difference > 8);
            }
            finally
            {
                light.intensity = originalIntensity;
                light.cullingMask = originalMask;
                light.gameObject.layer = originalLayer;
                UnityEngine.Object.DestroyImmediate(image);
                UnityEngine.Object.DestroyImmediate(subject);
                UnityEngine.Object.DestroyImmediate(material);
            }
        }

        /// <summary>
        /// Measures the shock wave's refraction. A checkerboard quad is placed behind the rift and
        /// captured with refraction on and then with _RefractionStrength forced to 0, counting
        /// pixels whose red and blue shift.
        /// </summary>
        private static int CaptureShockWave(RebootArrivalRift rift)
        {
            const int captureLayer = 31;
            var renderer = rift.ShockWave;
            var originalLayer = renderer.gameObject.layer;
            // The renderer's current property block is saved so the finally block can restore it
            // after the override.
            var originalBlock = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(originalBlock);
            var background = GameObject.CreatePrimitive(PrimitiveType.Quad);
            var material = new Material(Shader.Find("Universal Render Pipeline/Unlit"));
            Texture2D pattern = new(64, 64, TextureFormat.RGBA32, false, true)
            {
                filterMode = FilterMode.Point
            };
            var image = new Texture2D(2, 2, TextureFormat.RGB24, false);
            try
            {
                // Addition binds before &, so the parity of (x/4 + y/4) picks the colour in
                // 4-pixel squares. For example, x=5, y=0 gives 1, which is odd, so that pixel is
                // orange. Point filtering keeps the square edges sharp.
                var colors = new Color32[64 * 64];
                for (var y = 0; y < 64; y++)
                    for (var x = 0; x < 64; x++)
                        colors[y * 64 + x] = ((x / 4 + y / 4 & 1) == 0)
                            ? new Color32(30, 70, 160, 255)
                            : new Color32(150, 70, 30, 255);
                pattern.SetPixels32(colors);
                pattern.Apply();
                material.SetTexture("_BaseMap", pattern);
                background.layer = captureLayer;
                background.GetComponent<Renderer>().sharedMaterial = material;
                var view = new Vector3(0f, -1f, -0.35f).normalized;
                Color32[] Capture(string label)
                {
                    ChestValidationCapture.Run(
                        background,
                        label,
                        view,
                        keyIntensity: 0f,
                        resolution: 512,
                        minimumVisible: 0,
                        minimumDistance: 1.8f);
                    if (!ImageConversion.LoadImage(
                            image,
                            File.ReadAllBytes(
                                ChestValidationCapture.CapturePath(label))))
                        throw new InvalidOperationException(
                            "ShockWave GPU readback failed");
                    return image.GetPixels32();
                }

                const float backgroundDepth = 25f;
                // The quad is at least 55 units wide, or 1.2 times the shock wave's width when
                // that is larger, so it fills the background.
                var diameter = Mathf.Max(55f, renderer.bounds.size.x * 1.2f);
                // The quad sits 25 units from the rift origin, opposite the view vector, and is
                // rotated to face along -view.
                background.transform.SetPositionAndRotation(
                    rift.Origin - view * backgroundDepth,
                    Quaternion.LookRotation(-view));
                background.transform.localScale =
                    Vector3.one * diameter;
                renderer.gameObject.layer = captureLayer;
                var on = Capture("Reboot-arrival-ShockWave");
                var disabled = new MaterialPropertyBlock();
                disabled.SetFloat("_RefractionStrength", 0f);
                renderer.SetPropertyBlock(disabled);
                var off = Capture("Reboot-arrival-ShockWave-control");
                // Refraction that moves a blue square onto an orange one, (30,160) to (150,30) in
                // red and blue, scores 120+130=250. Any score above 12 counts.
                return on.Zip(off, (a, b) => Math.Abs(a.r - b.r) + Math.Abs(a.b - b.b))
                    .Count(difference => difference > 12);
            }
            finally
            {
                renderer.SetPropertyBlock(originalBlock);
                renderer.gameObject.layer = originalLayer;
                UnityEngine.Object.DestroyImmediate(image);
                UnityEngine.Object.DestroyImmediate(pattern);
                UnityEngine.Object.DestroyImmediate(background);
                UnityEngine.Object.DestroyImmediate(material);
            }
        }

        /// <summary>
        /// Measures the emissive overlay on the pawn by capturing the body with overlays enabled
        /// and then disabled. Pixels where both green and blue rise by more than 5 are counted.
        /// _VertexGhost is zeroed during the capture, and all altered state is restored afterwards.
        /// </summary>
        private static int CaptureEmissiveWarp(
            Renderer body,
            Renderer head,
            Renderer overlay)
        {
            const int captureLayer = 31;
            var vertexGhost = Shader.PropertyToID("_VertexGhost");
            var subjects = new[] { body, head }
                .Where(renderer => renderer != null)
                .Distinct()
                .ToArray();
            // Overlays are child renderers of the subjects that share the overlay's shared
            // material.
            var overlays = subjects.SelectMany(
                    renderer => renderer.GetComponentsInChildren<Renderer>())
                .Where(renderer => renderer.sharedMaterial ==
                                   overlay.sharedMaterial)
                .Distinct()
                .ToArray();
            var renderers = subjects.Concat(overlays).ToArray();
            var layers = renderers.Select(renderer =>
                    (renderer.gameObject, renderer.gameObject.layer))
                .ToArray();
            // These are shared materials, so zeroing _VertexGhost affects every renderer that uses
            // them. The saved values are written back in finally.
            var materialGhosts = subjects
                .SelectMany(renderer => renderer.sharedMaterials)
                .Where(material => material != null &&
                                   material.HasProperty(vertexGhost))
                .Distinct()
                .Select(material => (material,
                    material.GetFloat(vertexGhost)))
                .ToArray();
            var overlaysEnabled = overlays
                .Select(renderer => renderer.enabled)
                .ToArray();
            var blocks =
                new System.Collections.Generic.List<(Renderer, int,
                    MaterialPropertyBlock)>();
            // The local Capture function reads bounds and direction when called; both are assigned
            // in the try block before the first call.
            Texture2D image = new(2, 2, TextureFormat.RGB24, false);
            Bounds bounds = default;
            Vector3 direction = default;
            Color32[] Capture(string label)
            {
                ChestValidationCapture.Run(
                    body.gameObject,
                    label,
                    direction,
                    keyIntensity: 3f,
                    resolution: 768,
                    minimumVisible: 200,
                    minimumDistance: 2f,
                    framingBounds: bounds);
                if (!ImageConversion.LoadImage(
                        image,
                        File.ReadAllBytes(
                            ChestValidationCapture.CapturePath(label))))
                    throw new InvalidOperationException(
                        "Cosmetic EmissiveWarp GPU readback failed");
                return image.GetPixels32();
            }
            try
            {
                foreach (var item in layers) item.Item1.layer = captureLayer;
                foreach (var item in materialGhosts)
                    item.material.SetFloat(vertexGhost, 0f);
                foreach (var renderer in overlays)
                    for (var materialIndex = 0;
                         materialIndex < renderer.sharedMaterials.Length;
                         materialIndex++)
                    {
                        // Two reads of the same slot give an untouched copy for restoring and a
                        // second copy to edit, so the override keeps the block's other values.
                        MaterialPropertyBlock original = new();
                        MaterialPropertyBlock aliased = new();
                        renderer.GetPropertyBlock(original, materialIndex);
                        renderer.GetPropertyBlock(aliased, materialIndex);
                        blocks.Add((renderer, materialIndex, original));
                        aliased.SetFloat(vertexGhost, 0f);
                        renderer.SetPropertyBlock(aliased, materialIndex);
                    }
                bounds = body.bounds;
                if (head != null) bounds.Encapsulate(head.bounds);
                // The view direction follows the root's rotation, so the camera angle stays the
                // same relative to the pawn's facing.
                direction = body.transform.root.rotation *
                    new Vector3(0.35f, 0.1f, 1f);
                var on = Capture("Reboot-pawn-emissive-warp");
                foreach (var overlayRenderer in overlays)
                    overlayRenderer.enabled = false;
                var off = Capture("Reboot-pawn-emissive-warp-control");
                return on.Zip(off, (a, b) => a.g - b.g > 5 && a.b - b.b > 5)
                    .Count(changed => changed);
            }
            finally
            {
                // Restores per-slot blocks, material values, layers and enabled flags in reverse
                // dependence on the earlier steps, even after a failed capture.
                foreach (var entry in blocks)
                    entry.Item1.SetPropertyBlock(entry.Item3, entry.Item2);
                foreach (var item in materialGhosts)
                    item.material.SetFloat(vertexGhost, item.Item2);
                foreach (var item in layers) item.gameObject.layer = item.layer;
                for (var i = 0; i < overlays.Length; i++)
                    overlays[i].enabled = overlaysEnabled[i];
                UnityEngine.Object.DestroyImmediate(image);
            }
        }

        private static Quaternion ToRotation(Vector4 value) =>
            new(value.x, value.y, value.z, value.w);

        /// <summary>
        /// Returns a handle that hides every van and control renderer except the subject until it
        /// is disposed; callers are expected to wrap captures in using.
        /// </summary>
        internal static IDisposable Isolate(
            RebootVanPresentation van,
            Renderer subject,
            params GameObject[] controls) =>
            new CaptureIsolation(van, subject, controls);

        internal static IDisposable Isolate(
            RebootVanPresentation van,
            Renderer[] subjects,
            params GameObject[] controls) =>
            new CaptureIsolation(van, subjects, controls);

        /// <summary>
        /// Hides renderers through forceRenderingOff rather than deactivating objects, and restores
        /// each renderer's prior flag on Dispose.
        /// </summary>
        private sealed class CaptureIsolation : IDisposable
        {
            private readonly Renderer[] _hidden;
            private readonly bool[] _before;

            internal CaptureIsolation(
                RebootVanPresentation van,
                Renderer subject,
                params GameObject[] controls)
                : this(van, new[] { subject }, controls) { }

            internal CaptureIsolation(
                RebootVanPresentation van,
                Renderer[] subjects,
                params GameObject[] controls)
            {
                // Includes inactive children, excludes the subjects, and removes duplicates, so a
                // renderer shared by the van and a control is recorded once.
                _hidden = van.GetComponentsInChildren<Renderer>(true)
                    .Concat(controls.SelectMany(c => c.GetComponentsInChildren<Renderer>(true)))
                    .Where(r => !subjects.Contains(r))
                    .Distinct()
                    .ToArray();
                _before = _hidden.Select(r => r.forceRenderingOff).ToArray();
                foreach (var r in _hidden) r.forceRenderingOff = true;
            }

            public void Dispose()
            {
                // Renderers destroyed in the meantime compare equal to null and are skipped.
                // Calling Dispose again only writes the same values back.
                for (var i = 0; i < _hidden.Length; i++)
                    if (_hidden[i] != null)
                        _hidden[i].forceRenderingOff = _before[i];
            }
        }
    }
}
