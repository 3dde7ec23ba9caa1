/*
 * Runs two batch-lab validations of runtime behaviour and reports each outcome as a PASS or
 * failure string. The finger check leases the local character's native skin through
 * ToolVisualGripRig. It steps each listed source finger clip, verifies that only proxy rotations
 * change and that the baked skin deforms, then requires that renderer bindings and every bone's
 * local transform are restored. The first-use sample is launched by Start as a coroutine wrapped
 * by Observe, and publishes its outcome through the shared static _result that Probe reads. Each
 * phase creates fixtures or issues build requests, times the dispatch and the frames or explicit
 * camera draws that follow, and finally rolls the world back to a snapshot taken at the start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using PeakFortnite.Core;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Animations.Rigging;

namespace PeakFortnite.Runtime
{
    /// <summary>
    /// Every failed check throws instead of returning failure text, so callers only ever receive
    /// PASS text from Run.
    /// </summary>
    internal static class LabFingerGripValidation
    {
        /// <summary>
        /// The bones array, root bone and per-bone local transforms captured before the try are the
        /// baseline that the finally block compares against. A throw from that block replaces any
        /// exception already in flight.
        /// </summary>
        internal static string Run()
        {
            // Backslashes are normalised before the suffix match, so the plugin-location test
            // behaves the same for both path separator styles.
            if (!Application.isBatchMode ||
                !typeof(LabFingerGripValidation).Assembly.Location.Replace('\\', '/')
                    .EndsWith("/peak-fortnite-building/lab/BepInEx/plugins/PeakFortnite.Building/PeakFortnite.Building.dll",
                              StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Finger validation requires the private batch lab");
            // Clip data must be loaded before Find and NativeNames are used below.
            SourceFingerPoses.ValidateLoaded();
            Character c = Character.localCharacter;
            // An active tool pose rig would already be driving the arms, so the isolated
            // measurement requires it to be off.
            if (c?.refs?.mainRenderer == null || ToolPoseRig.IsDriving)
                throw new InvalidOperationException("Stow tools before the isolated finger validation");
            SkinnedMeshRenderer skin = c.refs.mainRenderer;
            Transform[] original = skin.bones;
            Transform originalRoot = skin.rootBone;
            // Null entries and repeated transforms are dropped so each bone is snapshotted once;
            // the three arrays below stay index-aligned with bones.
            Transform[] bones = original.Where(t => t != null).Distinct().ToArray();
            Vector3[] localPositions = bones.Select(t => t.localPosition).ToArray();
            Quaternion[] localRotations = bones.Select(t => t.localRotation).ToArray();
            Vector3[] localScales = bones.Select(t => t.localScale).ToArray();

            // This reference measurement deliberately leases the native arms
            // before temporarily overwriting their local rotations; it is not a
            // claim that equipment visibility alone overrides animation.
            if (c.refs.ikLeft == null || c.refs.ikRight == null ||
                !ToolVisualGripRig.TryReferenceLengths(c, c.refs.ikLeft.data.root,
                                                        c.refs.ikLeft.data.mid, c.refs.ikLeft.data.tip,
                                                        out float leftUpper, out float leftLower) ||
                !ToolVisualGripRig.TryReferenceLengths(c, c.refs.ikRight.data.root,
                                                        c.refs.ikRight.data.mid, c.refs.ikRight.data.tip,
                                                        out float rightUpper, out float rightLower))
                throw new InvalidOperationException("Native reference arm chains unavailable");

            // Declared outside the try so the finally block can dispose the rig and destroy the
            // meshes even when a step throws partway.
            ToolVisualGripRig rig = null;
            Mesh closedSkin = null;
            Mesh posedSkin = null;
            int frames = 0;
            int changedWithSource = 0;
            float maxMetres = 0f;
            try
            {
                closedSkin = new Mesh();
                posedSkin = new Mesh();
                // This bake, taken before the rig exists, is the unposed reference that the final
                // vertex comparison measures against.
                skin.BakeMesh(closedSkin);
                if (!ToolVisualGripRig.TryCreate(c, c.refs.ikLeft, c.refs.ikRight,
                        leftUpper, leftLower, rightUpper, rightLower, out rig,
                        out string claim, false))
                    throw new InvalidOperationException("Cannot lease native render skin: " + claim);
                // After a successful lease the renderer's bones array holds proxies, and the code
                // addresses it with the same indices as original.
                Transform[] proxies = skin.bones;
                // FindIndex yields -1 for a finger name absent from the original bones, and a slot
                // whose proxy is still the original transform was never rebound; both cases abort.
                int[] fingerIndices = SourceFingerPoses.NativeNames
                    .Select(n => Array.FindIndex(original, t => t != null && t.name == n)).ToArray();
                if (fingerIndices.Any(i => i < 0) ||
                    fingerIndices.Any(i => proxies[i] == original[i]))
                    throw new InvalidOperationException("Finger proxy binding incomplete");
                // Proxy offsets and scales are recorded once so every sampled frame can prove that
                // finger posing changed rotations only.
                Vector3[] proxyPositions = fingerIndices.Select(i => proxies[i].localPosition).ToArray();
                Vector3[] proxyScales = fingerIndices.Select(i => proxies[i].localScale).ToArray();

                // Exercise lead-in/end, settled drawing pause, source loop, empty
                // bounce, and non-UI-facing two-handed/riflestock vertical-handle
                // grips through normal and crouch 120-fps juncture interpolation.
                // This only proves the skinning method before native artists export.
                string[] artistGrips = { "Blueprint_Equip", "BluePrint_Edit_ConfirmCheck",
                    "Melee_WideGrip_Equip_CMM", "M_Melee_TwoHanded", "Pickaxe_Jump_Relaxed",
                    "Crouch_TwoHanded_Melee_CMM", "Crouch_TwoHanded_Melee_CMF",
                    "Pose_Melee_TwoHanded_CMF",
                    "TwoHanded_Loop_Swing1_InMotion_120fps",
                    "TwoHanded_Loop_Swing2_InMotion_120fps",
                    "TwoHanded_Loop_Swing1_2Idle_InMotion_120fps",
                    "TwoHanded_Loop_Swing2_2Idle_InMotion_120fps",
                    "TwoHanded_Loop_Swing1_InMotionCrouch_120fps",
                    "TwoHanded_Loop_Swing2_InMotionCrouch_120fps",
                    "TwoHanded_Loop_Swing1_2Idle_InMotionCrouch",
                    "TwoHanded_Loop_Swing2_2Idle_InMotionCrouch",
                    "TwoHanded_Loop_Swing1_Bounce", "TwoHanded_Loop_Swing2_Bounce" };
                foreach (string name in artistGrips)
                {
                    // A missing clip fails the whole run instead of being skipped.
                    SourceFingerClip source = SourceFingerPoses.Find(name);
                    if (source == null)
                        throw new InvalidOperationException("Source finger clip missing: " + name);
                    // Half-frame steps exercise interpolation between keys: a 4-frame clip samples
                    // 0, 0.5, 1, 1.5, 2, 2.5 and 3, seven cases. Adding 0.5 is exact in float, so
                    // the last frame is reached, and a clip with zero frames samples nothing.
                    for (float frame = 0f; frame <= source.Frames - 1; frame += 0.5f)
                    {
                        if (!rig.ApplyFingersOnly(source, frame, out string status))
                            throw new InvalidOperationException(status);
                        // Each sample must report the expected joint count; otherwise the status
                        // text itself becomes the exception message.
                        if (!rig.FingerStatus.StartsWith("24 source finger joints;", StringComparison.Ordinal))
                            throw new InvalidOperationException(rig.FingerStatus);
                        for (int j = 0; j < fingerIndices.Length; j++)
                        {
                            Transform p = proxies[fingerIndices[j]];
                            Quaternion q = p.rotation;
                            // A unit quaternion dotted with itself gives 1, so NaN or a deviation
                            // above 0.0001 marks a broken rotation. Any change in local position
                            // or scale beyond Unity's approximate vector equality means posing
                            // moved segment offsets.
                            if (float.IsNaN(Quaternion.Dot(q, q)) || Mathf.Abs(Quaternion.Dot(q, q) - 1f) > 0.0001f ||
                                p.localPosition != proxyPositions[j] || p.localScale != proxyScales[j])
                                throw new InvalidOperationException("Finger pose changed segment offsets/scale or produced an invalid rotation");
                        }
                        // Counts sampled cases across all clips for the summary.
                        frames++;
                    }
                }
                // A known held grip is left applied before baking, so the deformation measured
                // below comes from that pose.
                if (!rig.ApplyFingersOnly(SourceFingerPoses.Find("M_Melee_TwoHanded"), 0f, out string held))
                    throw new InvalidOperationException(held);
                skin.BakeMesh(posedSkin);
                // An empty or mismatched vertex array means one of the bakes failed, and no
                // per-vertex comparison is possible.
                Vector3[] before = closedSkin.vertices, after = posedSkin.vertices;
                if (before.Length != after.Length || before.Length == 0)
                    throw new InvalidOperationException("Finger skin bake incomplete");
                for (int i = 0; i < before.Length; i++)
                {
                    // Vertex differences are in the renderer's local space; TransformVector
                    // applies its rotation and scale, so the magnitude is in world units.
                    float delta = skin.transform.TransformVector(before[i] - after[i]).magnitude;
                    // Finite deltas above 0.000001 count as deformed and feed the maximum; any NaN
                    // or infinity fails immediately.
                    if (!float.IsNaN(delta) && !float.IsInfinity(delta))
                    {
                        if (delta > 0.000001f) changedWithSource++;
                        maxMetres = Mathf.Max(maxMetres, delta);
                        continue;
                    }
                    throw new InvalidOperationException("Nonfinite posed skin");
                }
                // No changed vertex means the finger proxies never reached the rendered skin.
                if (changedWithSource == 0)
                    throw new InvalidOperationException("Source grip did not deform the actual native skin");
            }
            finally
            {
                // Disposing the rig is expected to hand the native bones back, and the checks
                // below verify that instead of assuming it.
                rig?.Dispose();
                if (closedSkin != null) UnityEngine.Object.DestroyImmediate(closedSkin);
                if (posedSkin != null) UnityEngine.Object.DestroyImmediate(posedSkin);
                // Restoration is checked by reference: the same root bone, and the same transforms
                // in the same order.
                if (skin == null || skin.rootBone != originalRoot || !skin.bones.SequenceEqual(original))
                    throw new InvalidOperationException("Native skin bindings were not restored");
                // Every deduplicated bone is compared against the pre-run snapshot using Unity's
                // approximate equality operators.
                for (int i = 0; i < bones.Length; i++)
                    if (bones[i] == null || bones[i].localPosition != localPositions[i] ||
                        bones[i].localRotation != localRotations[i] || bones[i].localScale != localScales[i])
                        throw new InvalidOperationException("Native bone pose changed");
            }
            // Reached only when every check passed and the finally block found the skeleton
            // restored.
            return "PASS native source finger retarget: " + frames +
                   " frame/interpolation cases; 24 joints; preserved offsets/scales; " +
                   changedWithSource + " skin vertices deformed; maxMetres=" +
                   maxMetres.ToString("F5") +
                   "; native bones unchanged and renderer restored; contact parity not asserted";
        }
    }
    /// <summary>
    /// Allows one asynchronous first-use sample per process; _result serves both as the started
    /// flag and as the published outcome.
    /// </summary>
    internal static class LabFirstUse
    {
        /// <summary>
        /// Null until a sample starts, then PENDING until Run or Observe replaces it with PASS or
        /// FAIL text.
        /// </summary>
        private static string _result;
        /// <summary>
        /// Preconditions are checked on every call, including one that only reports a pending
        /// preload. Once a sample has started, a further call throws because _result is set. The
        /// owner only hosts the coroutine.
        /// </summary>
        internal static string Start(MonoBehaviour owner, BuildSession session, bool cold,
                                     bool prepared, bool draw = false)
        {
            LabAudioSilence.Validate();
            // Requires an untouched, host-authoritative Airport session with a real graphics
            // device; being in an online room is refused unless offline mode is on.
            if (_result != null ||
                UnityEngine.SceneManagement.SceneManager.GetActiveScene().name != "Airport" ||
                SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null ||
                !BuilderController.PlayerReady() || !session.Initialized ||
                !session.Network.IsAuthority || session.World.Pieces.Count != 0 ||
                (session.Network.InRoom && !PhotonNetwork.OfflineMode))
                throw new InvalidOperationException("Use a fresh, muted, offline Airport with graphics");
            // A warm run without prepared assets leaves _result null, so the caller can preload
            // and call again.
            if (!cold && !prepared) return "PENDING preload";
            _result = "PENDING";
            // Run is wrapped so that an exception inside the coroutine becomes FAIL text instead
            // of ending the sample with _result stuck at PENDING.
            owner.StartCoroutine(Observe(Run(session, cold, draw)));
            return "STARTED first-use sample";
        }

        internal static string Probe() { return _result ?? "FAIL first-use sample was not started"; }

        /// <summary>
        /// Steps the inner enumerator by hand because a yield return cannot sit inside a try that
        /// has a catch. An exception from MoveNext records FAIL and ends the wrapper; a normal end
        /// leaves whatever result Run set.
        /// </summary>
        private static System.Collections.IEnumerator Observe(System.Collections.IEnumerator run)
        {
            // Disposing run executes any finally block still pending in Run if this wrapper is
            // disposed before the inner iterator finishes.
            try
            {
                while (true)
                {
                    try
                    {
                        if (!run.MoveNext()) break;
                    }
                    catch (Exception error)
                    {
                        _result = "FAIL first-use sample: " + error.Message;
                        break;
                    }
                    // Forwards each yielded wait so Unity schedules the inner coroutine as if it
                    // had been started directly.
                    yield return run.Current;
                }
            }
            finally
            {
                (run as IDisposable)?.Dispose();
            }
        }

        /// <summary>
        /// Counts completed renders of one target camera through the render pipeline's
        /// end-of-camera callback.
        /// </summary>
        private sealed class CameraProbe
        {
            public Camera camera;
            public int renders;

            /// <summary>
            /// Renders of other cameras are ignored, and the context argument is unused.
            /// </summary>
            internal void RecordCamera(UnityEngine.Rendering.ScriptableRenderContext _,
                                       Camera rendered)
            {
                if (rendered == camera)
                    renders++;
            }
        }

        /// <summary>
        /// Runs the phases in order on the live session. Fixtures are destroyed after each phase
        /// and again in finally, and the world is rolled back to the snapshot taken here.
        /// </summary>
        private static System.Collections.IEnumerator Run(BuildSession session, bool cold, bool draw)
        {
            CameraProbe probe = new CameraProbe();
            Camera camera = MainCamera.instance?.GetComponent<Camera>();
            if (camera is null) throw new InvalidOperationException("Native camera unavailable");
            probe.camera = camera;
            List<string> lines = new List<string>();

            BuildWorld originalWorld = session.World;
            // Taken before any phase; its NextId is also the id the placed wall is expected to
            // receive.
            WorldSnapshot originalSnapshot = originalWorld.Snapshot();
            List<GameObject> createdObjects = new List<GameObject>();
            // The wall slot is resolved once, so preview and placement use the same spec.
            PieceSpec wallSpec = LabBuildLifecycle.FindWall(session, false) ??
                throw new InvalidOperationException("No Airport wall fixture slot");
            RenderTexture renderTexture = null;
            Texture2D readback = null;
            Action restoreBlink = null;

            probe.renders = 0;
            // Subscribed just before the try and removed in finally, so the probe never outlives
            // the sample.
            UnityEngine.Rendering.RenderPipelineManager.endCameraRendering += probe.RecordCamera;
            try
            {
                // Draw mode uses a temporary 1280x720 target, a 2x2 readback texture and disabled
                // eye blinking, whose restore action runs in finally. Three untimed draws confirm
                // the request path works.
                if (draw)
                {
                    renderTexture = RenderTexture.GetTemporary(1280, 720, 24,
                        RenderTextureFormat.ARGB32);
                    readback = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    restoreBlink = ChestValidationCapture.DisableEyeBlink();
                    // Warmup submissions prove the native camera request is supported.
                    for (int i = 0; i < 3; i++)
                        Draw(probe.camera, renderTexture, readback);
                }

                // Draw mode samples only the two chest phases, while frame mode runs all five in
                // order, so wall placement follows its preview.
                string[] phases = draw ? new[] { "supply opening", "rare opening" } :
                    new[] { "idle", "wall preview", "wall placement", "supply opening", "rare opening" };
                foreach (string phase in phases)
                {
                    Luggage chest = null;
                    if (phase == "supply opening" || phase == "rare opening")
                    {
                        // A fresh fixture exercises the same one-time Actor.Awake and
                        // material capture as an RPC chest without replaying unrelated
                        // scene Awake methods or mutating a gameplay world.
                        GameObject fixture = new GameObject("Private first-use chest");
                        createdObjects.Add(fixture);
                        // Components are added while the object is inactive, so its Awake methods
                        // run once, on activation, with PhotonView, Animator, child cube and
                        // Luggage all present.
                        fixture.SetActive(false);
                        // Places the chest in view at viewport (0.54, 0.43), 3.6 units in front of
                        // the camera.
                        fixture.transform.position = probe.camera.ViewportToWorldPoint(new Vector3(.54f, .43f, 3.6f));
                        fixture.AddComponent<PhotonView>();
                        fixture.AddComponent<Animator>();
                        GameObject.CreatePrimitive(PrimitiveType.Cube).transform.SetParent(fixture.transform, false);
                        chest = fixture.AddComponent<Luggage>();
                        // The two chest phases differ only in this display name, yet each expects
                        // a different opening effect below.
                        chest.displayName = phase == "supply opening" ? "Explorer's Luggage" : "Big Luggage";
                        fixture.SetActive(true);
                        // The closed-state notification must attach a presentation with its closed
                        // view active; otherwise the fixture is rejected.
                        ChestReplacement.StateChanged(chest, false);
                        if (chest.GetComponent<ChestPresentation>()?.ClosedActive != true)
                            throw new InvalidOperationException("Chest fixture failed to attach");
                    }

                    yield return new WaitForSecondsRealtime(.75f); // Let asset attach settle; do not sample it.

                    // One unmeasured draw settles the closed scene, and the second provides the
                    // closed-draw time.
                    double closedDrawMs = 0d;
                    if (draw)
                    {
                        Draw(probe.camera, renderTexture, readback); // Settle before sampling.
                        closedDrawMs = Draw(probe.camera, renderTexture, readback);
                    }
                    // The render count and timestamp are taken just before the phase action, so
                    // the dispatch time covers only that action.
                    int renderedFrames = probe.renders;
                    long dispatchStart = System.Diagnostics.Stopwatch.GetTimestamp();

                    if (phase == "wall preview")
                    {
                        // Grounding is recomputed, and placement must be clear for the local actor
                        // before the preview is created. The preview is tracked so it is destroyed
                        // at the end of the phase.
                        wallSpec.Grounded = session.TerrainGrounded(wallSpec);
                        if (!wallSpec.Grounded ||
                            !session.PlacementClear(wallSpec, session.Network.LocalActor, 0))
                            throw new InvalidOperationException("Airport fixture wall is blocked: " + session.PlacementRejection);
                        createdObjects.Add(PieceVisuals.Create(new BuildPiece {
                            Id = -1, Spec = wallSpec }, session.Origin, true, true));
                    }
                    else if (phase == "wall placement")
                    {
                        // Placement goes through the normal request path; the commit is confirmed
                        // after timing by finding a visual under the snapshot's NextId.
                        if (!session.Request(new BuildCommand { Op = "place", Spec = wallSpec }))
                            throw new InvalidOperationException("Host rejected the wall request");
                    }
                    else if (phase == "supply opening" || phase == "rare opening")
                    {
                        // The non-public state field is set to Open by reflection; the open
                        // notification must then spawn the effect that phase expects.
                        HarmonyLib.AccessTools.Field(typeof(Luggage), "state").SetValue(chest, Luggage.LuggageState.Open);
                        ChestReplacement.StateChanged(chest, true);
                        var presentation = chest.GetComponent<ChestPresentation>();
                        if (phase == "supply opening") { if (presentation.OpeningBurst == null) throw new InvalidOperationException("Original opening effect did not spawn"); }
                        else if (presentation.RareRays == null) throw new InvalidOperationException("Original opening effect did not spawn");
                    }
                    double dispatchMs = Elapsed(dispatchStart);

                    if (draw)
                    {
                        // The first draw after opening captures any lazily loaded work and the
                        // repeat gives the steady cost. Nothing yields after the count was taken,
                        // so exactly two new renders means both submissions reached the camera.
                        double openingDrawMs = Draw(probe.camera, renderTexture, readback);
                        double repeatMs = Draw(probe.camera, renderTexture, readback);
                        if (probe.renders - renderedFrames != 2)
                            throw new InvalidOperationException("Native camera did not render both requested frames");
                        lines.Add(phase + ": dispatch=" + dispatchMs.ToString("F2") + " ms closedDraw=" +
                                  closedDrawMs.ToString("F2") + " ms firstOpenDraw=" + openingDrawMs.ToString("F2") +
                                  " ms repeatOpenDraw=" + repeatMs.ToString("F2") + " ms");
                    }
                    else
                    {
                        // Collects 30 consecutive frame times after the action; after sorting,
                        // index 15 is reported as the median and index 29 as the slowest frame.
                        float[] frames = new float[30];
                        for (int frame = 0; frame < frames.Length; frame++)
                        {
                            yield return null;
                            frames[frame] = Time.unscaledDeltaTime * 1000f;
                        }
                        Array.Sort(frames);
                        lines.Add(phase + ": dispatch=" + dispatchMs.ToString("F2") + " ms median=" +
                                  frames[15].ToString("F2") + " ms peak=" + frames[29].ToString("F2") +
                                  " ms cameraFrames=" + (probe.renders - renderedFrames));
                    }
                    // If assets began lazily on the phase's first frames, contact
                    // figures above still measure that real interruption.
                    if (phase == "wall placement" && !session.Visuals.ContainsKey(originalSnapshot.NextId))
                        throw new InvalidOperationException("Host did not commit wall: " + session.Notice);
                    // Fixtures are deactivated before the deferred Destroy so they stop rendering
                    // at once.
                    foreach (GameObject obj in createdObjects)
                        if (obj != null) { obj.SetActive(false); UnityEngine.Object.Destroy(obj); }
                    createdObjects.Clear();
                }
                string mode = draw ? "explicit 1280x720 native camera draws with readback" : "30 frame intervals per phase";
                _result = "PASS first-use sample (" + (cold ? "cold assets" : "preloaded assets") +
                          ", " + mode + ")\n" + string.Join("\n", lines.ToArray());
            }
            finally
            {
                // Cleanup runs whether the phases passed or threw: unsubscribe, restore blinking,
                // free the textures and destroy any remaining fixtures.
                UnityEngine.Rendering.RenderPipelineManager.endCameraRendering -= probe.RecordCamera;
                restoreBlink?.Invoke();
                if (readback != null) UnityEngine.Object.Destroy(readback);
                if (renderTexture != null) RenderTexture.ReleaseTemporary(renderTexture);
                foreach (GameObject obj in createdObjects)
                    if (obj != null) UnityEngine.Object.Destroy(obj);

                // Leave the same live world session that started the probe. This
                // avoids applying snapshots from a prior welcome to a newer world.
                originalSnapshot.Now = originalWorld.Now;
                // The snapshot's clock is first set to the world's current time so restoring does
                // not rewind Now; Reconcile runs only when the snapshot applied.
                if (originalWorld.ApplySnapshot(originalSnapshot, out _))
                    session.Reconcile();
            }
        }

        /// <summary>
        /// Submits one standard render request into target, then reads back a 2x2 block at its
        /// centre; the returned time spans both steps.
        /// </summary>
        private static double Draw(Camera camera, RenderTexture target, Texture2D readback)
        {
            var request = new UnityEngine.Rendering.RenderPipeline.StandardRequest { destination = target };
            if (!UnityEngine.Rendering.RenderPipeline.SupportsRenderRequest(camera, request))
                throw new InvalidOperationException("Native camera render request is unsupported");
            // The previously active render texture is restored in finally so later rendering is
            // not left targeting this texture.
            RenderTexture previous = RenderTexture.active;
            long start = System.Diagnostics.Stopwatch.GetTimestamp();
            try
            {
                UnityEngine.Rendering.RenderPipeline.SubmitRenderRequest(camera, request);
                RenderTexture.active = target;
                readback.ReadPixels(new Rect(target.width / 2, target.height / 2, 2f, 2f), 0, 0, false);
                return Elapsed(start);
            }
            finally { RenderTexture.active = previous; }
        }

        /// <summary>
        /// Converts Stopwatch ticks to milliseconds; with a 10 MHz frequency, 25,000 ticks gives
        /// 2.5 ms.
        /// </summary>
        private static double Elapsed(long start)
        {
            return (System.Diagnostics.Stopwatch.GetTimestamp() - start) * 1000.0 /
                   System.Diagnostics.Stopwatch.Frequency;
        }
    }
}
