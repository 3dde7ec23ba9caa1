/*
 * Records a wooden wall or door placement as raw 960×540 RGB24 frames at 30 frames per second into
 * a .rgb file, with an optional CSV telemetry file and, in flash mode, a second effect stream.
 * Start checks that the scene is suitable, sets the shared status to PENDING and runs Record as a
 * coroutine wrapped by Observe, which turns any exception into a FAIL status; Probe reads that
 * status later. Record snapshots the world, places the piece at frame 15, and renders each frame
 * with a private camera that sees only layer 31. It pads skipped frames with repeats, validates
 * the counts, and then restores the camera, layers, world and player in nested finally blocks.
 * Door mode first moves the player's ragdoll onto a temporary platform through PrepareDoorFooting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using PeakFortnite.Core;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;

namespace PeakFortnite.Runtime
{
    // Records a native wood wall or door placement at 30 FPS and 540p for inspection.
    // The private world is restored afterwards.
    internal static class LabWallRecording
    {
        /// <summary>
        /// Shared status: null before any start, "PENDING" while a recording runs, then a PASS or
        /// FAIL report; Start refuses while it is PENDING, so only one recording runs at a time.
        /// </summary>
        private static string _result;

        /// <summary>
        /// Returns a STARTED message at once; the outcome is only known later through Probe.
        /// </summary>
        internal static string Start(MonoBehaviour owner, BuildSession session, bool measureRepair = false,
                                     bool compareFlash = false, bool recordDoor = false)
        {
            LabAudioSilence.Validate();
            // At most one mode may be chosen: repair with flash, or door with either of them, is
            // rejected.
            if ((measureRepair && compareFlash) || ((recordDoor) && (measureRepair || compareFlash)))
                throw new ArgumentException("Choose one wall recording mode");
            // The world must hold no pieces at all; the recorded piece is then looked up by the
            // snapshot's next id, and the final restore removes it again.
            if (_result == "PENDING" || !session.Initialized || !session.Network.IsAuthority ||
                !PhotonNetwork.OfflineMode || !BuilderController.PlayerReady() ||
                MainCamera.instance == null || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null ||
                session.World.Pieces.Count != 0)
                throw new InvalidOperationException("A fresh private offline scene with graphics is required");
            // Set before the coroutine starts, so a second Start in the same frame already sees
            // PENDING and throws.
            _result = "PENDING";
            owner.StartCoroutine(Observe(Record(session, measureRepair, compareFlash, recordDoor)));
            return recordDoor ? "STARTED instant-leaf native wooden door recording"
                : compareFlash ? "STARTED native wood wall flash comparison"
                : measureRepair ? "STARTED native wood wall damage and repair recording"
                : "STARTED steady native wood wall recording";
        }

        /// <summary>
        /// Returns the latest status text, or a FAIL line when Start was never called.
        /// </summary>
        internal static string Probe() => _result ?? "FAIL wall recording was not started";

        /// <summary>
        /// Steps the recording by hand, because C# does not allow yield return inside a try with a
        /// catch; an exception becomes the FAIL status and ends the coroutine.
        /// </summary>
        private static IEnumerator Observe(IEnumerator record)
        {
            // Disposing the inner iterator on exit runs any finally blocks in Record that are
            // still pending.
            using (record as IDisposable)
            {
                while (true)
                {
                    try { if (!record.MoveNext()) break; }
                    catch (Exception ex) { _result = "FAIL wall recording: " + ex.Message; break; }
                    // Passes on whatever Record yields, which is null once per frame.
                    yield return record.Current;
                }
            }
        }

        // Everything the capture changes is restored even when the recording or a command fails.
        private static IEnumerator Record(BuildSession session, bool measureRepair, bool compareFlash, bool recordDoor)
        {
            // The other modes record 195 frames, which is 6.5 seconds at 30 FPS.
            int frameCount = measureRepair ? 330 : 195; // 11 seconds; enough steady, repair and later-hit frames
            var world = session.World;
            // Taken before anything changes; the outer finally reapplies it to undo the placement
            // and every command.
            var snapshot = world.Snapshot();
            int actor = session.Network.LocalActor;
            float halfCell = 2.56f;

            // Door mode uses a fixed cell and spec instead of searching; the other modes ask
            // FindWall for a free slot and stop when none is found.
            var spec = recordDoor ? new PieceSpec(new GridCell(180, 40, 180), PieceKind.Wall, 0, BuildMaterial.Wood, 493, false)
                : LabBuildLifecycle.FindWall(session, true);
            if (spec == null) throw new InvalidOperationException("No clear, grounded wall slot");
            // The cell position plus (2.56, 0, 2.56) is the cell centre, and the rotated offset
            // moves to a point 1.92 up on one face; with rotation 1 the offset (0, 1.92, -2.56)
            // becomes (-2.56, 1.92, 0).
            Vector3 face = session.Origin + PieceVisuals.CellPosition(spec.Cell) +
                new Vector3(halfCell, 0f, halfCell) + Quaternion.Euler(0f, spec.Rotation * 90f, 0f) * new Vector3(0f, 1.92f, -halfCell);
            // The placed piece is expected to receive this id; every later lookup in world.Pieces
            // and session.Visuals uses it.
            int id = snapshot.NextId;

            string prefix = recordDoor ? "wood-door-instant-"
                : compareFlash ? "wood-wall-flash-baseline-"
                : measureRepair ? "wood-wall-repair-" : "wood-wall-steady-";
            // Millisecond UTC stamp; because the streams use FileMode.CreateNew, a clashing name
            // throws instead of overwriting an earlier recording.
            string timestamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff");
            // The .rgb file has no header; each frame is 960 × 540 × 3 = 1,555,200 bytes written
            // back to back.
            string path = Path.ChangeExtension(ChestValidationCapture.CapturePath(prefix + timestamp), ".rgb");
            string effectPath = compareFlash
                ? Path.ChangeExtension(ChestValidationCapture.CapturePath("wood-wall-flash-effect-" + timestamp), ".rgb") : null;
            // Sits next to the recording; the writer is only created in repair or door mode.
            string telemetryPath = Path.ChangeExtension(path, ".csv");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var flashStream = compareFlash ? new FileStream(effectPath, FileMode.CreateNew, FileAccess.Write, FileShare.None) : null)
            using (var telemetry = measureRepair || recordDoor ? new StreamWriter(telemetryPath, false) : null)
            {
                // Door rows are written in the door branch below; the other layout belongs to
                // WriteTelemetry and to the repeated-frame rows.
                telemetry?.WriteLine(recordDoor ? "frame,secondsFromPlacement,health,maximum,construction,framePhase,leafPhase,leafForming,completion,leafReady"
                    : "frame,worldTime,event,health,maximum,wood,construction,repair,repairBudget,repairDuration");
                // repairStep counts the commands issued so far (0 to 4); stepTime is the world
                // time of the last step or of completion; eventName labels only the next telemetry
                // row.
                int repairStep = 0;
                double stepTime = 0;
                string eventName = null;
                // Sends one command for the recorded piece and advances the step; a refused
                // request throws, which ends the recording through Observe.
                void CommandRepairStep(string operation, string label)
                {
                    if (!session.Request(new BuildCommand { Op = operation, PieceId = id }))
                        throw new InvalidOperationException("Authority did not queue " + label);
                    eventName = label;
                    repairStep++;
                    stepTime = world.Now;
                }
                // A null wall or a missing inventory leaves empty CSV fields through the
                // null-conditional reads, so rows written before placement still have ten columns.
                void WriteTelemetry(BuildPiece wall, int capturedFrame, string label)
                {
                    if (telemetry == null || recordDoor) return;
                    world.Inventories.TryGetValue(actor, out var inventory);
                    telemetry.WriteLine(FormattableString.Invariant(
                        $"{capturedFrame},{world.Now:F6},{label},{wall?.Health:F4},{wall?.MaxHealth:F0},{inventory?.Wood},{wall?.ConstructionProgress:F6},{wall?.RepairProgress(world.Now):F6},{wall?.RepairHealthBudget:F4},{wall?.RepairDuration:F6}"));
                }

                // Readback uses three bytes per pixel, which both the file layout and
                // CountBrighterPixels rely on.
                RenderTexture target = RenderTexture.GetTemporary(960, 540, 24, RenderTextureFormat.ARGB32);
                Texture2D pixels = new Texture2D(960, 540, TextureFormat.RGB24, false);
                // Sends the camera's render into the temporary target instead of the screen.
                var request = new RenderPipeline.StandardRequest { destination = target };
                GameObject cameraObj = new GameObject("Private wall recording camera");
                GameObject lightObj = new GameObject("Private wall recording light");
                // Frame indexes stay -1 until their event is seen; repeated counts padding frames
                // written because real time ran ahead.
                int written = 0, lastPlaced = -1, lastComplete = -1, repeated = 0;
                int changedFlashFrames = 0, brightestFrame = -1, brightestPixels = 0;
                int glitterFrames = 0, restoredFrame = -1, doorFormingFrames = 0, doorReadyFrames = 0;
                int doorCompletionFrames = 0;
                double completedAt = 0;
                byte[] previousFrame = null, previousEffectFrame = null;
                BuildSession.LabClockLease clock = null;
                bool placed = false;
                // Returns the undo action that the outer finally calls.
                Action restoreLighting = ChestValidationCapture.DisableEyeBlink();
                // Original layer of each object moved onto the capture layer; it is emptied after
                // every frame.
                Dictionary<GameObject, int> temporaryLayers = new Dictionary<GameObject, int>();
                Action positionCaptureFooting = null, restoreCaptureFooting = null;
                try
                {
                    // The restore action is kept for the innermost finally, so the player is put
                    // back even when the world restore throws.
                    if (recordDoor)
                        restoreCaptureFooting = PrepareDoorFooting(session, spec, actor, face, out positionCaptureFooting);
                    var camera = ChestValidationCapture.StudioCamera(cameraObj);
                    camera.clearFlags = CameraClearFlags.SolidColor;
                    camera.backgroundColor = new Color(0.035f, 0.045f, 0.06f, 1f);
                    // int.MinValue has only bit 31 set, so this camera and its light only see
                    // layer 31, where the piece's renderers are moved just before each capture.
                    camera.cullingMask = int.MinValue;
                    camera.orthographic = false;
                    camera.aspect = 16f / 9f;
                    camera.fieldOfView = 43f;
                    camera.useOcclusionCulling = false;
                    Quaternion rotation = Quaternion.Euler(0f, spec.Rotation * 90f, 0f);
                    // With rotation 0 the camera sits 1.8 to the side, 1 up and 7.7 out from the
                    // face point, and then turns to look at it.
                    Vector3 cameraOffset = rotation * new Vector3(1.8f, 1f, -7.7f);
                    camera.transform.position = face + cameraOffset; camera.transform.LookAt(face);
                    var light = lightObj.AddComponent<Light>(); light.type = LightType.Directional;
                    light.intensity = 1.3f; light.cullingMask = int.MinValue;
                    lightObj.transform.rotation = rotation * Quaternion.Euler(35f, 20f, 0f);
                    // This check throws before any frame is written; the finally blocks still
                    // release every object created so far.
                    if (!RenderPipeline.SupportsRenderRequest(camera, request))
                        throw new InvalidOperationException("Native PEAK offscreen recording is unavailable");
                    // Renders once into the target, reads it back into the CPU texture, and always
                    // restores whatever render texture was active before.
                    byte[] CaptureFrame()
                    {
                        var active = RenderTexture.active;
                        try { RenderPipeline.SubmitRenderRequest(camera, request);
                            RenderTexture.active = target; pixels.ReadPixels(new Rect(0, 0, 960, 540), 0, 0, false);
                            return pixels.GetRawTextureData();
                        } finally { RenderTexture.active = active; }
                    }
                    // In flash and door modes one frame is rendered and thrown away, and then the
                    // lab clock is taken, so each written frame is exactly 1/30 s of game time.
                    if (compareFlash || recordDoor) { CaptureFrame(); clock = session.AcquireLabClock(); }
                    double captureStarted = Time.realtimeSinceStartupAsDouble;
                    while (written < frameCount)
                    {
                        // The lab clock advances the game at the fixed export pace; otherwise frames follow real time.
                        int simulatedFrame = clock != null ? written : Math.Min(frameCount - 1, (int)((Time.realtimeSinceStartupAsDouble - captureStarted) * 30));
                        // For example, frame 45 samples the game at 1.5 s.
                        clock?.Sample(written / 30d);
                        // Placement waits for frame 15, which is 0.5 seconds at 30 FPS, so the
                        // capture starts with a clear aim. The check after the loop depends on this.
                        if (!placed && simulatedFrame >= 15) // 0.5 s of a static clear aim first
                        {
                            // In door mode the ragdoll is moved back onto the footing right before
                            // the place request.
                            positionCaptureFooting?.Invoke();
                            placed = session.Request(new BuildCommand { Op = "place", Spec = spec });
                            if (!placed) throw new InvalidOperationException("Authority did not queue the wood wall");
                            // With the clock, one fixed tick runs at once so the piece exists this
                            // frame; door mode then insists on it.
                            if (clock != null) session.FixedTick();
                            if (recordDoor && !world.Pieces.ContainsKey(id))
                                throw new InvalidOperationException("Authority did not place the recording door: " + session.Notice);
                        }
                        // Real time has not yet reached the next frame, so nothing is captured
                        // this update.
                        if (simulatedFrame < written) { yield return null; continue; }
                        // Fills skipped slots with the last frame so the file keeps one frame per
                        // 1/30 s; for example, with written 40 and simulatedFrame 43, frames 40–42
                        // repeat frame 39 and frame 43 is then captured.
                        if (previousFrame != null)
                        {
                            while (written < simulatedFrame)
                            {
                                stream.Write(previousFrame, 0, previousFrame.Length);
                                flashStream?.Write(previousEffectFrame, 0, previousEffectFrame.Length);
                                telemetry?.WriteLine($"{written.ToString(CultureInfo.InvariantCulture)},,repeated,,,,,,,");
                                repeated++; written++;
                            }
                        }
                        // lastPlaced is the first frame the piece exists; lastComplete is the
                        // first frame it is no longer constructing, and that frame also resets the
                        // repair timer.
                        if (world.Pieces.TryGetValue(id, out var wall))
                        {
                            if (lastPlaced < 0) lastPlaced = written;
                            if (!wall.IsConstructing && lastComplete < 0)
                            {
                                lastComplete = written; completedAt = world.Now; stepTime = world.Now;
                            }
                            // Each case waits for its own condition, so at most one command is
                            // sent per frame; after the second repair repairStep is 4, and no case
                            // matches any more.
                            if (measureRepair && lastComplete >= 0)
                            {
                                double elapsed = world.Now - stepTime;
                                switch (repairStep)
                                {
                                    case 0: if (elapsed >= 0.55) CommandRepairStep("damage", "first-hit"); break;
                                    case 1: if (wall.Health < wall.MaxHealth && elapsed >= 0.55) CommandRepairStep("repair", "first-repair"); break;
                                    // This fires once the active repair is at least half done,
                                    // hitting the wall during its repair.
                                    case 2: if (wall.IsRepairing && wall.RepairProgress(world.Now) >= 0.5) CommandRepairStep("damage", "hit-during-repair"); break;
                                    case 3: if (!wall.IsRepairing && wall.Health < wall.MaxHealth && elapsed >= 1.35) CommandRepairStep("repair", "second-repair"); break;
                                }
                            }
                        }
                        // wall is null before placement, which gives a row with only the frame and
                        // label filled in.
                        WriteTelemetry(wall, written, eventName);
                        // A label appears only on the frame where its command was sent.
                        eventName = null;
                        try
                        {
                            session.Visuals.TryGetValue(id, out var visual);
                            WallCompletionFlash flash = null;
                            if (visual != null)
                            {
                                // With the lab clock, visuals are driven by explicit samples:
                                // construction progress until completion, and then the flash and
                                // fall effects at the seconds elapsed since completion.
                                if (clock != null)
                                {
                                    var source = visual.GetComponent<SourceSectionVisuals>();
                                    if (lastComplete < 0) source?.SetConstruction(wall.ConstructionProgress);
                                    else if (source != null)
                                    {
                                        float elapsedCompletion = (float)(world.Now - completedAt);
                                        source.SampleCompletionFlashForCapture(elapsedCompletion);
                                        flash = source.CompletionFlash;
                                        // Records the first frame, at least 1 s after completion,
                                        // where the flash is gone and the renderer is back on the
                                        // static wood material.
                                        if (elapsedCompletion >= 1f && restoredFrame < 0 &&
                                            flash == null && visual.GetComponent<MeshRenderer>()?.sharedMaterial?.name == "Wood_lvl1_Static")
                                            restoredFrame = written;
                                        var fall = source.CompletionEffect;
                                        // Glitter frames need both the flash and a non-zero fall
                                        // to be active on the same frame.
                                        if (fall != null) { fall.SampleForCapture(elapsedCompletion); if (flash != null && fall.ActiveFall > 0) glitterFrames++; }
                                    }
                                    if (recordDoor)
                                    {
                                        var leaf = visual.GetComponent<BuildDoor>()?.LeafCollider;
                                        var leafRenderer = leaf?.GetComponent<MeshRenderer>();
                                        // Forming means the leaf still uses the construction
                                        // shader; ready needs an enabled mesh collider, an active
                                        // object, an enabled renderer, and the static door
                                        // material and mesh.
                                        bool leafForming = leafRenderer?.sharedMaterial?.shader?.name == "PeakFortnite/Construction/WoodWall";
                                        bool leafReady = leaf is MeshCollider collider && leaf.enabled && collider.sharedMesh != null &&
                                            leaf.gameObject.activeInHierarchy && leafRenderer != null && leafRenderer.enabled &&
                                            leafRenderer.sharedMaterial?.name == "Wood_lvl1_Door_Static" &&
                                            leaf.TryGetComponent(out MeshFilter leafMesh) && leafMesh.sharedMesh?.name == "PBW_W1_Door";
                                        bool hasCompletion = source?.CompletionEffect != null;
                                        if (leafForming) doorFormingFrames++;
                                        if (leafReady) doorReadyFrames++;
                                        if (hasCompletion) doorCompletionFrames++;
                                        // secondsFromPlacement example: written 75 with lastPlaced
                                        // 15 gives 2.000000.
                                        telemetry.WriteLine(FormattableString.Invariant($"{written},{(written - lastPlaced) / 30d:F6},{wall.Health:F4},{wall.MaxHealth:F0},{wall.ConstructionProgress:F6},{BuildPhase(visual.GetComponent<MeshRenderer>()):F4},{BuildPhase(leafRenderer):F4},{leafForming},{hasCompletion},{leafReady}"));
                                    }
                                }
                                // Every renderer under the visual moves to layer 31 so the camera
                                // sees it; the first original layer recorded for each object is
                                // the one restored.
                                foreach (var renderer in visual.GetComponentsInChildren<Renderer>())
                                {
                                    var go = renderer.gameObject;
                                    if (temporaryLayers.TryAdd(go, go.layer)) go.layer = 31;
                                }
                            }
                            // With a flash, the capture delegate is passed to the flash, and its
                            // result is the baseline frame kept in the main stream.
                            byte[] frameBytes = flash != null ? flash.CaptureBaseline(CaptureFrame) : CaptureFrame();
                            stream.Write(frameBytes, 0, frameBytes.Length);
                            previousFrame = frameBytes;
                            if (flashStream != null)
                            {
                                var effectBytes = frameBytes;
                                if (flash != null)
                                {
                                    // A second capture of the same frame shows the effect over the baseline;
                                    // many brighter pixels prove it is visible.
                                    effectBytes = CaptureFrame();
                                    // Compares the baseline and effect captures of the same game
                                    // frame.
                                    int changedPixels = CountBrighterPixels(frameBytes, effectBytes);
                                    if (changedPixels > 0) changedFlashFrames++;
                                    if (changedPixels > brightestPixels) { brightestPixels = changedPixels; brightestFrame = written; }
                                }
                                flashStream.Write(effectBytes, 0, effectBytes.Length);
                                previousEffectFrame = effectBytes;
                            }
                            // Only counted after both streams are written; a failed capture skips
                            // this, and the finally still resets layers.
                            written++;
                        }
                        finally
                        {
                            // Rendering must not leave the visual on the capture layer.
                            foreach (var item in temporaryLayers)
                                if (item.Key != null) item.Key.layer = item.Value;
                            temporaryLayers.Clear();
                        }
                        // Waits one update before the next frame.
                        yield return null;
                    }
                    // Placement must not come before frame 15, completion must come after
                    // placement, and at most 30 repeats (one second) are allowed.
                    if (lastPlaced < 15 || lastComplete <= lastPlaced || repeated > 30)
                    {
                        throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                            "Capture did not cover a full clear placement at 30 FPS (placed={0}, complete={1}, repeated={2})", lastPlaced, lastComplete, repeated));
                    }
                    if (measureRepair)
                    {
                        // All four commands must have been sent, and the piece must end at full
                        // health with no repair running.
                        if (repairStep != 4 || !world.Pieces.TryGetValue(id, out var measured) || measured.IsRepairing ||
                            measured.Health != measured.MaxHealth)
                        {
                            throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                                "Damage and repair recording stopped at step {0}/4; {1}", repairStep, session.Notice));
                        }
                    }
                    // Needs at least 4 changed frames, a peak of at least 100 brighter pixels
                    // after completion, 4 glitter frames and a restored material.
                    if (compareFlash && (changedFlashFrames < 4 || brightestPixels < 100 ||
                        brightestFrame <= lastComplete || glitterFrames < 4 || restoredFrame < 0))
                    {
                        throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                            "Flash comparison did not cover the visible effect and material restoration (changed={0}, brighter={1}, peak={2}, glitter={3}, restored={4})",
                            changedFlashFrames, brightestPixels, brightestFrame, glitterFrames, restoredFrame));
                    }
                    // Set before the door checks; if those throw, Observe replaces this with a
                    // FAIL.
                    _result = string.Format(CultureInfo.InvariantCulture,
                        "PASS native wall recording: {0} frames at {1} FPS, placement={2}, completion={3}, repeated frames={4}\nRECORDING {5}",
                        frameCount, 30, lastPlaced, lastComplete, repeated, path);
                    if (measureRepair) _result += "\nTELEMETRY " + telemetryPath;
                    if (recordDoor)
                    {
                        // With the clock, 120 frames is four seconds; the leaf must be ready on
                        // every frame from placement onward, for example 195 - 15 = 180 frames.
                        int frameBuild = lastComplete - lastPlaced;
                        if (doorReadyFrames != frameCount - lastPlaced || doorFormingFrames != 0 ||
                            frameBuild != 120 || doorCompletionFrames < 3 ||
                            repeated != 0)
                            throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                                "Door capture missed the immediate leaf or four-second frame build (ready={0}, forming={1}, frameBuild={2}, completion={3}, repeated={4})",
                                doorReadyFrames, doorFormingFrames, frameBuild, doorCompletionFrames, repeated));
                        _result += string.Format(CultureInfo.InvariantCulture,
                            "\nDOOR {0} forming frames and {1} completion frames; static leaf from placement; frame built in {2} frames\nTELEMETRY {3}", doorFormingFrames, doorCompletionFrames, frameBuild, telemetryPath);
                    }
                    if (compareFlash)
                        _result += string.Format(CultureInfo.InvariantCulture,
                            "\nRECORDING {0}\nFLASH same-frame changed={1}, brightest frame={2}, peak brighter pixels={3}, shared glitter frames={4}, original material restored frame={5}",
                            effectPath, changedFlashFrames, brightestFrame, brightestPixels, glitterFrames, restoredFrame);
                }
                finally
                {
                    try
                    {
                        // Release order: clock, lighting, layers, temporary objects, render
                        // target, then the world, and the player last in the inner finally.
                        clock?.Dispose();
                        restoreLighting();
                        foreach (var item in temporaryLayers)
                            if (item.Key != null) item.Key.layer = item.Value;
                        UnityEngine.Object.Destroy(cameraObj);
                        UnityEngine.Object.Destroy(lightObj);
                        UnityEngine.Object.Destroy(pixels);
                        RenderTexture.ReleaseTemporary(target);
                        // The world is only restored when the session still holds the world that
                        // was snapshotted.
                        if (ReferenceEquals(session.World, world))
                        {
                            // The restored world keeps the current time instead of going back to
                            // the start of the capture.
                            snapshot.Now = world.Now;
                            if (!world.ApplySnapshot(snapshot, out var reason))
                                throw new InvalidOperationException("Could not restore the private world: " + reason);
                            session.Reconcile();
                        }
                    }
                    finally
                    {
                        restoreCaptureFooting?.Invoke();
                    }
                }
            }
        }

        // A temporary floor holds the player beside the door slot; every ragdoll rigidbody is moved
        // there and put back afterwards.
        private static Action PrepareDoorFooting(BuildSession session, PieceSpec spec,
                                                 int actor, Vector3 face, out Action positionForPlacement)
        {
            // Saves the camera pose, the movement state, and the pose and velocities of every
            // ragdoll rigidbody, including inactive ones, so Restore can put them back.
            var character = Character.localCharacter;
            var camera = MainCamera.instance.transform;
            var cameraPose = new Pose(camera.position, camera.rotation);
            var movement = camera.GetComponent<MainCameraMovement>();
            bool movementEnabled = movement != null && movement.enabled;
            var bodies = Array.ConvertAll(character.refs.ragdoll.GetComponentsInChildren<Rigidbody>(true),
                body => (Body: body, Pose: new Pose(body.position, body.rotation), Velocity: body.linearVelocity,
                         Angular: body.angularVelocity));
            Vector3 slot = session.Origin + PieceVisuals.CellPosition(spec.Cell);
            float toDoor = 2.56f;
            // One offset shared by all bodies moves the ragdoll rigidly so the head lands at the
            // slot plus (2.56, 1.8, -2.25).
            Vector3 headOffset = slot + new Vector3(toDoor, 1.8f, -2.25f) - character.Head;
            // The footing uses the Map layer.
            var platform = new GameObject("Lab wooden door recording footing") { layer = LayerMask.NameToLayer("Map") };
            // Sets both the rigidbody and its transform, then syncs so physics queries see the new
            // positions at once; non-kinematic bodies get zero velocity or their saved velocity
            // back.
            void Move(Vector3 offset, bool restoreVelocity)
            {
                foreach (var row in bodies)
                    if (row.Body != null)
                    {
                        var position = row.Pose.position + offset;
                        row.Body.position = position; row.Body.rotation = row.Pose.rotation;
                        row.Body.transform.SetPositionAndRotation(position, row.Pose.rotation);
                        if (!row.Body.isKinematic)
                        {
                            row.Body.linearVelocity = restoreVelocity ? row.Velocity : Vector3.zero;
                            row.Body.angularVelocity = restoreVelocity ? row.Angular : Vector3.zero;
                        }
                    }
                Physics.SyncTransforms();
            }
            // Moving by zero with saved velocities returns each body to its saved pose; the
            // platform is destroyed immediately rather than at the end of the frame.
            void Restore()
            {
                if (camera != null) camera.SetPositionAndRotation(cameraPose.position, cameraPose.rotation);
                if (movement != null) movement.enabled = movementEnabled;
                if (platform != null) UnityEngine.Object.DestroyImmediate(platform);
                Move(Vector3.zero, true);
            }
            try
            {
                // An 8 × 0.5 × 8 box centred at the slot plus (2.56, -0.1, -1).
                platform.transform.position = slot + new Vector3(toDoor, -0.1f, -1f);
                platform.AddComponent<BoxCollider>().size = new Vector3(8f, 0.5f, 8f);
                Move(headOffset, false);
                if (movement != null) movement.enabled = false;
                // Camera movement is turned off so the main camera can stay at the head, looking
                // at the face point.
                camera.SetPositionAndRotation(character.Head, Quaternion.LookRotation(face - character.Head));
                // Checked after the move; any failure here runs Restore in the catch and then
                // rethrows.
                if (bodies.Length == 0 || !session.TerrainGrounded(spec) ||
                    !session.PlacementClear(spec, actor, 0))
                    throw new InvalidOperationException("No clear, grounded slot on the private door recording platform");
                // Reapplies the same move right before placement, in case the ragdoll has drifted
                // since.
                positionForPlacement = () => Move(headOffset, false);
                return Restore;
            }
            catch { Restore(); throw; }
        }

        /// <summary>
        /// Reads _BuildPhase from the renderer's property block, not from its material; a null
        /// renderer gives 0.
        /// </summary>
        private static float BuildPhase(MeshRenderer renderer)
        {
            if (renderer == null) return 0;
            var block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(block);
            return block.GetFloat("_BuildPhase");
        }

        /// <summary>
        /// Steps three bytes per RGB24 pixel; a pixel counts when its first channel rises by more
        /// than 4 and its second by more than 2, and the third channel is ignored. For example,
        /// (100, 100) to (105, 103) counts, but (104, 110) does not.
        /// </summary>
        private static int CountBrighterPixels(byte[] baseline, byte[] effect)
        {
            int count = 0;
            for (int offset = 0; offset < baseline.Length; offset += 3)
                if (effect[offset] > baseline[offset] + 4 && effect[offset + 1] > baseline[offset + 1] + 2) count++;
            return count;
        }
    }
}
