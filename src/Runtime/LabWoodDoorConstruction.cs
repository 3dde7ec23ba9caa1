/*
 * Runs a scripted in-game check of how a wooden wall with a center door is built, damaged,
 * destroyed and edited, and reports the outcome as text. Start checks that the session is a fresh
 * offline Airport scene with this client as authority, then launches Run as a coroutine wrapped by
 * Observe. Run moves the local ragdoll and camera next to a fixed grid cell and places pieces
 * through the session's command path. It then steps through four scenarios, checking the world
 * model, visuals, colliders and material state after each step. The shared _result string starts
 * as "PENDING", becomes a "FAIL" message when a check throws, or collects one "PASS" line per
 * scenario, and Probe reads it.
 */
namespace PeakFortnite.Runtime;

using PeakFortnite.Core;
using Photon.Pun;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

internal static class LabWoodDoorConstruction
{
    /// <summary>
    /// Edit mask for the center-door wall, used for the directly placed door pieces and as the
    /// target mask of the later edit request.
    /// </summary>
    internal const int CenterDoorMask = 0b111101101;

    /// <summary>
    /// Shared outcome text. It is null before any start, "PENDING" while a run is active, then a
    /// FAIL or PASS report that Probe returns.
    /// </summary>
    private static string _result;

    /// <summary>
    /// Refuses to start unless the active scene is "Airport", the player and main camera exist, and
    /// the session is initialized with local authority and no pieces. It also refuses while a run
    /// is pending and while in a Photon room that is not in offline mode. On any of these it throws
    /// instead of returning a message. On success the coroutine runs on the caller's MonoBehaviour,
    /// so it stops if that behaviour is destroyed.
    /// </summary>
    internal static string Start(MonoBehaviour owner, BuildSession session)
    {
        LabAudioSilence.Validate();
        // The room test reads as InRoom && !OfflineMode, so being in a room is only accepted in
        // offline mode.
        if (_result == "PENDING" || SceneManager.GetActiveScene().name != "Airport" ||
            !BuilderController.PlayerReady() || MainCamera.instance == null ||
            !session.Initialized || !session.Network.IsAuthority ||
            session.World.Pieces.Count != 0 ||
            session.Network.InRoom && !PhotonNetwork.OfflineMode)
            throw new InvalidOperationException(
                "A fresh private offline Airport is required");
        // Set before the coroutine starts so a second Start call made during the run hits the
        // "PENDING" guard.
        _result = "PENDING";
        // Run is wrapped by Observe so that an exception thrown between yields becomes a FAIL
        // result instead of leaving _result at "PENDING".
        owner.StartCoroutine(Observe(Run(session)));
        return "STARTED native wooden door construction";
    }

    /// <summary>
    /// Returns the last outcome. The fallback text appears only when Start has never succeeded in
    /// this process.
    /// </summary>
    internal static string Probe() =>
        _result ?? "FAIL wooden door construction was not started";

    /// <summary>
    /// Steps the inner iterator by hand so the exception from MoveNext can be caught. A try block
    /// that contains a catch cannot hold a yield return, which is why the step and the yield are
    /// separated.
    /// </summary>
    private static System.Collections.IEnumerator Observe(
        System.Collections.IEnumerator run)
    {
        // The outer finally disposes the inner iterator on every way out of this loop, which runs
        // any pending finally block in Run, including RestoreFixture.
        try
        {
            while (true)
            {
                bool next;
                // Only MoveNext is guarded. An exception thrown by Unity while it handles the
                // yielded wait object is not caught here.
                try { next = run.MoveNext(); }
                catch (Exception exception)
                {
                    _result = "FAIL wooden door construction: " + exception.Message;
                    break;
                }
                // A normal end of Run leaves _result as whatever Run last wrote, which is the PASS
                // report.
                if (!next) break;
                yield return run.Current;
            }
        }
        finally { (run as IDisposable)?.Dispose(); }
    }

    /// <summary>
    /// The whole sequence sits in one try block whose finally calls RestoreFixture, so any failed
    /// Check still puts back the world, camera, ragdoll and footing. Every Check increments checks,
    /// and the counters sampled between scenarios split the total into one figure per PASS line.
    /// </summary>
    private static System.Collections.IEnumerator Run(BuildSession session)
    {
        var checks = 0;
        var world = session.World;
        // Snapshot of the empty world taken before anything is placed. It is applied again between
        // scenarios and at the end.
        var original = world.Snapshot();
        var character = Character.localCharacter;
        // All ragdoll rigidbodies, including inactive ones. Their start poses and velocities are
        // stored index by index, so Offset can move and later restore each body.
        var bodies = character.refs.ragdoll
            .GetComponentsInChildren<Rigidbody>(true);
        var originalPoses = bodies.Select(
            body => new Pose(body.position, body.rotation)).ToArray();
        var originalVelocities = bodies.Select(
            body => (body.linearVelocity, body.angularVelocity)).ToArray();
        var originalHead = character.Head;
        var camera = MainCamera.instance.transform;
        var originalCamera = new Pose(camera.position, camera.rotation);
        var movement = camera.GetComponent<MainCameraMovement>();
        // Remembers whether camera movement was enabled. The camera is posed by hand during the
        // run, and RestoreFixture puts this flag back.
        var wasMovementEnabled = movement != null && movement.enabled;
        // Declared here so RestoreFixture can destroy the footing even when a failure happens
        // right after it is created.
        GameObject footing = null;

        // Throws on the first false condition. The session's Notice is appended to the message,
        // and Observe copies that message into _result.
        void Check(bool condition, string failure)
        {
            checks++;
            if (!condition)
                throw new InvalidOperationException(failure + "; " + session.Notice);
        }

        // Always starts from the stored original pose, not the current one. Repeated calls
        // therefore land the ragdoll in the same place instead of adding shifts together. With
        // shift zero and restoreVelocity true it undoes the move exactly.
        void Offset(Vector3 shift, bool restoreVelocity = false)
        {
            for (var index = 0; index < bodies.Length; index++)
            {
                var body = bodies[index];
                if (body == null) continue;
                var pose = originalPoses[index];
                var position = pose.position + shift;
                body.position = position;
                body.rotation = pose.rotation;
                body.transform.SetPositionAndRotation(
                    position, pose.rotation);
                // Velocities are only written to non-kinematic bodies. Zeroing them stops the
                // moved ragdoll from carrying momentum into the test.
                if (!body.isKinematic)
                {
                    body.linearVelocity = restoreVelocity ?
                        originalVelocities[index].linearVelocity : Vector3.zero;
                    body.angularVelocity = restoreVelocity ?
                        originalVelocities[index].angularVelocity : Vector3.zero;
                }
            }
            // Pushes the new transforms into the physics scene so the raycasts and placement
            // queries right after this see the moved bodies.
            Physics.SyncTransforms();
        }

        // Teardown in two layers. The world reset comes first and may throw. The inner finally
        // still restores the camera pose, the movement flag, the footing and the ragdoll.
        void RestoreFixture()
        {
            try
            {
                // Weak spots are reset before the snapshot is applied. Reconcile only runs when
                // ApplySnapshot reports success.
                session.ResetWeakSpots();
                // Stamps the saved snapshot with the current world time before applying it, so the
                // clock value it carries is the present one rather than the one captured at the
                // start.
                original.Now = world.Now;
                if (world.ApplySnapshot(original, out var restoreError))
                    session.Reconcile();
            }
            finally
            {
                if (camera != null)
                    camera.SetPositionAndRotation(
                        originalCamera.position, originalCamera.rotation);
                if (movement != null) movement.enabled = wasMovementEnabled;
                if (footing != null)
                    UnityEngine.Object.DestroyImmediate(footing);
                // Returns every body to its original pose and velocity, which brings the player
                // back to where the run began.
                Offset(Vector3.zero, true);
            }
        }

        // The first placement is expected to receive the snapshot's NextId, because the world
        // started with no pieces.
        var doorId = original.NextId;
        // Check counting starts here. beforeDamageChecks later records the count for the first
        // scenario.
        checks = 0;
        var cell = new GridCell(180, 40, 180);
        var spec = new PieceSpec(
            cell, PieceKind.Wall, 0, BuildMaterial.Wood, CenterDoorMask);
        // World position of the fixed test cell. session.Origin is added to the grid-relative
        // position from PieceVisuals.
        var cellWorld = session.Origin + PieceVisuals.CellPosition(cell);
        var wallCenter = 2.56f;
        // Target minus original head. Adding this same vector to every stored body pose translates
        // the ragdoll rigidly, so the original head lands at cellWorld + (2.56, 1.8, -2.25), on
        // the wall's center line and 2.25 units to its -z side.
        var offset = cellWorld + new Vector3(wallCenter, 1.8f, -2.25f) - originalHead;
        try
        {
            // A temporary 8 × 0.5 × 8 box collider on the Map layer, centered 0.1 below the cell
            // and 1 unit toward -z. It spans z from -5 to 3 around the cell, which covers the head
            // target at -2.25.
            footing = new GameObject("Lab wooden door footing")
            {
                layer = LayerMask.NameToLayer("Map")
            };
            footing.transform.position =
                cellWorld + new Vector3(wallCenter, -0.1f, -1f);
            footing.AddComponent<BoxCollider>().size = new Vector3(8f, .5f, 8f);
            // Moves the ragdoll before movement is disabled and the camera is posed, so the camera
            // can start from the new head position.
            Offset(offset);
            // Camera movement is switched off so it does not overwrite the camera pose set by hand
            // below. The first scenario's stills and camera state rely on that pose.
            if (movement != null) movement.enabled = false;
            var head = character.Head;
            var observer = cellWorld +
                           new Vector3(wallCenter, 1.92f, 0f);
            // Points the camera from the head at the wall center, 1.92 above the cell. The same
            // observer point is passed later as the edit request position.
            camera.SetPositionAndRotation(
                head, Quaternion.LookRotation(observer - head));

            // Preconditions for a fair test: the ragdoll has bodies, the spec counts as grounded,
            // and the placement is clear for the local actor.
            Check(bodies.Length != 0 && session.TerrainGrounded(spec) &&
                  session.PlacementClear(spec, session.Network.LocalActor, 0),
                  "Could not prepare isolated ground and a clear center-door wall");

            // Placement goes through Request and FixedTick like a normal build, not by writing
            // into the world directly.
            Check(session.Request(new BuildCommand { Op = "place", Spec = spec }),
                  "Authority did not queue the pre-edited wall placement");
            // One fixed tick is expected to apply the queued command, since the checks right after
            // it run without waiting.
            session.FixedTick();
            Check(world.Pieces.ContainsKey(doorId) &&
                  session.Visuals.ContainsKey(doorId),
                  "Authority did not place the edited wall");
            var piece = world.Pieces[doorId];
            var visual = session.Visuals[doorId];
            var sections = visual.GetComponent<SourceSectionVisuals>();
            var door = visual.GetComponent<BuildDoor>();
            var frameFilter = visual.GetComponent<MeshFilter>();
            var frameRenderer = visual.GetComponent<MeshRenderer>();
            var frame = visual.GetComponent<MeshCollider>();
            // Confirms that placing the door mask directly starts construction below full health,
            // with a 4-second duration, the door-frame model with 30 sections, and a BuildDoor
            // whose leaf has a MeshCollider.
            Check(piece.IsConstructing && piece.Health < piece.MaxHealth &&
                  Mathf.Approximately(piece.ConstructionDuration, 4f) &&
                  piece.Spec.EditMask == CenterDoorMask &&
                  sections != null &&
                  sections.ModelName == "PBW_W1_DoorC" &&
                  sections.SectionCount == 30 &&
                  door != null && door.SourceModel == "PBW_W1_Door" &&
                  door.LeafCollider is MeshCollider,
                  "Fresh placement did not attach the source door frame and hinged leaf");
            var leaf = (MeshCollider)door.LeafCollider;
            var leafFilter = leaf.GetComponent<MeshFilter>();
            var leafRenderer = leaf.GetComponent<MeshRenderer>();
            // The collision meshes and render meshes are captured now. Later checks compare by
            // reference to prove nothing swapped them during construction, hits or opening.
            var originalLeafCollision = leaf.sharedMesh;
            var originalFrameCollision = frame.sharedMesh;
            var originalLeafMesh = leafFilter.sharedMesh;
            var originalFrameMesh = frameFilter.sharedMesh;
            var hinge = door.HingeWorldPosition;

            // Rotation 0 gives an identity rotation, so the normal is +z. The probe ray starts 2
            // units along +z from the leaf's center and points back along -z.
            var rotation = Quaternion.Euler(
                0, spec.Rotation * 90, 0);
            var normal = rotation * Vector3.forward;
            // The probe ray is limited to 4 units, so it crosses the wall plane once and no
            // farther.
            var openingPoint = leaf.bounds.center + normal * 2f;
            var opening = new Ray(openingPoint, -normal);
            var properties = new MaterialPropertyBlock();
            // Reads _BuildPhase from the renderer's property block. One block instance is reused
            // for every read.
            float BuildPhase(MeshRenderer renderer)
            {
                renderer.GetPropertyBlock(properties);
                return properties.GetFloat("_BuildPhase");
            }
            // Checks that the closed door still blocks the opening through the original collider:
            // the door is closed, both colliders are enabled with their original meshes, and the
            // hinge has not moved by 1 mm or more. The probe ray must miss the frame and hit the
            // leaf, meaning the opening is filled only by the leaf.
            bool LiveCollision() => !door.IsOpen &&
                leaf.enabled && frame.enabled &&
                leaf.sharedMesh == originalLeafCollision &&
                frame.sharedMesh == originalFrameCollision &&
                Vector3.Distance(hinge, door.HingeWorldPosition) < 0.001f &&
                !frame.Raycast(opening, out _, 4f) &&
                leaf.Raycast(opening, out _, 4f);
            // Syncs transforms so the collider raycasts inside LiveCollision see the freshly
            // spawned visuals.
            Physics.SyncTransforms();
            var phaseAtPlacement = BuildPhase(frameRenderer);
            // During wall forming the leaf must already show its final static mesh and textures.
            // Render meshes must differ from collision meshes, and collision must be live from the
            // first tick.
            Check(sections.UsesWallForming &&
                  ShowsStaticLeaf(leafFilter, leafRenderer, originalLeafMesh) &&
                  leafRenderer.sharedMaterial.GetTexture("_BaseMap")?.name == "T_PBW_W1_Door_D.png" &&
                  leafRenderer.sharedMaterial.GetTexture("_BumpMap")?.name == "T_PBW_W1_N.png" &&
                  originalLeafMesh != originalLeafCollision &&
                  originalFrameMesh != originalFrameCollision &&
                  LiveCollision(),
                  "The accepted placement must show the full source leaf with live collision while the frame begins forming");
            Check(phaseAtPlacement >= 12f && phaseAtPlacement < 17.4f &&
                  sections.ConstructionProgress < .30f,
                  "The frame must enter its forming range at placement");
            // Frame bounds grown by 1.2 on each axis give some margin for the offscreen stills.
            var frameBounds = frame.bounds;
            frameBounds.Expand(new Vector3(1.2f, 1.2f, 1.2f));
            // Viewing direction for the stills, rotated with the piece. With rotation 0 it is
            // (0.2, 0.18, -1).
            var normalCamera = rotation * new Vector3(0.2f, .18f, -1);
            // Every WaitUntil here has a timeout and an empty timeout action. The wait ends when
            // the condition holds or time runs out, and the Check that follows decides success.
            yield return new WaitUntil(
                () => sections.ConstructionProgress >= .38f,
                TimeSpan.FromSeconds(3), () => { });
            var phaseAfterPlacement = BuildPhase(frameRenderer);
            Check(piece.IsConstructing && sections.UsesWallForming &&
                  phaseAfterPlacement > phaseAtPlacement &&
                  ShowsStaticLeaf(leafFilter, leafRenderer, originalLeafMesh) &&
                  frameFilter.sharedMesh == originalFrameMesh &&
                  LiveCollision(),
                  "The frame must continue forming around the visible source leaf and live collision");
            // captures counts successful stills, one for each call to Capture that produced
            // output.
            var captures = Capture(visual, frameBounds, normalCamera, "forming");
            // Waits for construction and wall forming to both end, allowing two seconds beyond the
            // piece's construction duration.
            yield return new WaitUntil(() => !piece.IsConstructing &&
                                                     !sections.UsesWallForming,
                                       TimeSpan.FromSeconds(piece.ConstructionDuration + 2), () => { });
            var completion = sections.CompletionEffect;
            Check(!piece.IsConstructing && piece.Health == piece.MaxHealth &&
                  !sections.UsesWallForming && !sections.HasConstructionGhost &&
                  sections.CompletionFlash == null &&
                  ShowsStaticLeaf(leafFilter, leafRenderer, originalLeafMesh) &&
                  frameFilter.sharedMesh != originalFrameMesh &&
                  frameFilter.sharedMesh.name == sections.ModelName &&
                  frameRenderer.sharedMaterial.shader.name !=
                      "PeakFortnite/Construction/WoodWall" &&
                  LiveCollision(),
                  "Completion did not restore the static frame around the original closed leaf and hinge collision");
            // The completion effect is read before the wait. The later null checks rely on that
            // reference becoming null when Unity destroys the effect.
            Check(completion != null && completion.BurstSpawnCount == 20 &&
                  completion.FallSpawnCount == 50 &&
                  completion.ActiveBurst > 0 && completion.ActiveFall > 0,
                  "The door frame did not emit its source solid-wall completion particles");
            // Gives the particles about 0.08 s to appear before the optional completion still.
            // That still is skipped if the burst has already died.
            yield return new WaitUntil(
                () => completion == null || completion.Age >= .08f,
                TimeSpan.FromSeconds(.5), () => { });
            if (completion != null && completion.ActiveBurst > 0)
                captures += Capture(visual, frameBounds, normalCamera, "completion");
            yield return new WaitUntil(() => completion == null,
                                       TimeSpan.FromSeconds(3), () => { });
            Check(completion == null && LiveCollision(),
                  "The completion particles did not retire over the static door");
            captures += Capture(visual, frameBounds, normalCamera, "finished");

            // Opens the door away from the probe point, then checks it swung on the same hinge and
            // leaf collider. The leaf must no longer block the ray.
            var direction = door.OpeningDirectionFor(openingPoint);
            door.ApplyState(true, direction, true);
            Physics.SyncTransforms();
            Check(door.IsOpen && door.OpenDirection == direction &&
                  leaf.sharedMesh == originalLeafCollision &&
                  Vector3.Distance(hinge, door.HingeWorldPosition) < 0.001f &&
                  !leaf.Raycast(opening, out _, 4f),
                  "The completed leaf did not swing clear on its original hinge and collider");
            // Closing must bring back the exact collision state LiveCollision checks for.
            door.ApplyState(false, direction, true);
            Physics.SyncTransforms();
            Check(LiveCollision(),
                  "Closing the completed door did not restore the original opening collision");

            // Marks the end of the first scenario. The damage and destroy counts are taken as
            // differences from here.
            var beforeDamageChecks = checks;
            // Resets to the empty world, again stamped with the current time, so the next
            // placement starts on a clear cell.
            original.Now = world.Now;
            Check(world.ApplySnapshot(original, out var resetError), "Could not reset the undamaged door fixture: " + resetError);
            session.Reconcile();
            // visual turns null only once Unity destroys the old door object, so this waits for
            // the reset to reach the visuals.
            yield return new WaitUntil(() => visual == null, TimeSpan.FromSeconds(5), () => { });
            Check(visual == null && world.Pieces.Count == 0,
                  "The undamaged door fixture did not retire before the damage test");
            // The ID is read from a fresh snapshot. After the reset the next ID may differ from
            // the first door's.
            var damagedId = world.Snapshot().NextId;
            // Puts the ragdoll back at the test spot before each placement, because physics may
            // have moved it during the waits.
            Offset(offset);
            Check(session.Request(new BuildCommand { Op = "place", Spec = spec.Copy() }),
                  "Authority did not queue the damage fixture placement");
            session.FixedTick();
            yield return new WaitUntil(() => session.Visuals.ContainsKey(damagedId),
                                       TimeSpan.FromSeconds(2), () => { });
            Check(world.Pieces.TryGetValue(damagedId, out var damagedPiece) &&
                  session.Visuals.ContainsKey(damagedId),
                  "Authority did not place the second center-door wall");
            var damagedVisual = session.Visuals[damagedId];
            var damagedSections = damagedVisual.GetComponent<SourceSectionVisuals>();
            var damagedDoor = damagedVisual.GetComponent<BuildDoor>();
            var damagedFrame = damagedVisual.GetComponent<MeshCollider>();
            Check(damagedPiece.IsConstructing && damagedSections != null &&
                  damagedFrame != null && damagedDoor?.LeafCollider is MeshCollider,
                  "Damage fixture did not start with its original frame and hinged leaf");
            var damagedLeaf = (MeshCollider)damagedDoor.LeafCollider;
            var damagedLeafFilter = damagedLeaf.GetComponent<MeshFilter>();
            var damagedLeafRenderer = damagedLeaf.GetComponent<MeshRenderer>();
            var damagedLeafCollision = damagedLeaf.sharedMesh;
            var damagedFrameCollision = damagedFrame.sharedMesh;
            var damagedHinge = damagedDoor.HingeWorldPosition;
            var started = damagedPiece.ConstructionStartedAt;
            var duration = damagedPiece.ConstructionDuration;
            // True while the hit has not restarted or stretched the build clock, and while the
            // visual progress stays within 0.025 of the piece's own progress.
            bool CaptureFrameTiming() =>
                damagedPiece.ConstructionStartedAt == started &&
                damagedPiece.ConstructionDuration == duration &&
                Mathf.Abs(
                    damagedSections.ConstructionProgress -
                    damagedPiece.ConstructionProgress) < .025f;
            // Same test as LiveCollision, applied to the second door's own meshes and hinge.
            bool DamagedCollision() => !damagedDoor.IsOpen &&
                damagedLeaf.enabled && damagedFrame.enabled &&
                damagedLeaf.sharedMesh == damagedLeafCollision &&
                damagedFrame.sharedMesh == damagedFrameCollision &&
                Vector3.Distance(damagedDoor.HingeWorldPosition, damagedHinge) < 0.001f &&
                !damagedFrame.Raycast(opening, out _, 4f) &&
                damagedLeaf.Raycast(opening, out _, 4f);
            // Lets construction reach at least 38% before the hit. The Check below accepts visual
            // progress from 36% up to but not including 60%.
            yield return new WaitUntil(() => damagedPiece.ConstructionProgress >= .38f,
                                       TimeSpan.FromSeconds(3), () => { });
            var midMesh = damagedLeafFilter.sharedMesh;
            var beforeProgress = damagedSections.ConstructionProgress;
            var beforeHitHealth = damagedPiece.Health;
            Check(damagedPiece.IsConstructing && damagedSections.UsesWallForming &&
                  beforeProgress >= .36f && beforeProgress < .60f &&
                  ShowsStaticLeaf(damagedLeafFilter, damagedLeafRenderer, midMesh) &&
                  CaptureFrameTiming() &&
                  DamagedCollision(),
                  "The damage fixture must have its full leaf and live collision while the frame is forming");
            // Re-aligns the ragdoll right before aiming, so the eye position used for the
            // visibility and reach checks is the known test position.
            Offset(offset);
            var eye = character.Head;
            // The pickaxe reach is clamped to between 2 and 12 units before it is used as the hit
            // range.
            var reach = Mathf.Clamp(PickaxeTool.Reach, 2f, 12f);
            Check(damagedDoor.TryVisibleInteractionPoint(
                      eye, reach, out var damagePoint, character) &&
                  damagePoint != Vector3.zero,
                  "Could not find a reachable point on the damaged fixture leaf");
            // The hit is only sent if a validated ray from the eye reaches the leaf collider
            // itself, and the command uses that ray's hit point.
            Check(HarvestTargets.ValidatePoint(eye, damagePoint, reach, out var hit) &&
                  hit.collider == damagedLeaf &&
                  session.Request(new BuildCommand {
                      Op = "damage", PieceId = damagedId, Point = hit.point }),
                  "Authority did not queue the ordinary hit at the visible leaf");
            session.FixedTick();
            yield return new WaitUntil(
                () => damagedPiece.Health < beforeHitHealth,
                TimeSpan.FromSeconds(2), () => { });
            var afterHitHealth = damagedPiece.Health;
            // Health the piece would have without the hit. For example, with a MaxHealth of 200, a
            // budget of 190 and 100 granted, builtHealth is 110, so health must read 35 to pass
            // the 75 deficit test.
            var builtHealth = damagedPiece.MaxHealth -
                              damagedPiece.ConstructionHealthBudget +
                              damagedPiece.ConstructionHealthGranted;
            var hitProgress = damagedSections.ConstructionProgress;
            Check(world.Pieces.ContainsKey(damagedId) &&
                  damagedPiece.IsConstructing &&
                  Mathf.Abs(builtHealth - afterHitHealth - 75) < .002f,
                  "The ordinary hit did not leave an exact 75 HP deficit during the original construction");
            // After the hit the wall-forming effect must be off, yet the leaf mesh, build clock
            // and collision stay as they were.
            Check(!damagedSections.UsesWallForming &&
                  ShowsStaticLeaf(damagedLeafFilter, damagedLeafRenderer, midMesh) &&
                  hitProgress >= beforeProgress && hitProgress < 1 && CaptureFrameTiming() &&
                  DamagedCollision(),
                  "The hit changed the static leaf, build clock or original collision");
            yield return new WaitUntil(
                () => damagedPiece.ConstructionProgress >= .75f,
                TimeSpan.FromSeconds(3), () => { });
            var revealedProgress = damagedSections.ConstructionProgress;
            Check(damagedPiece.IsConstructing &&
                  ShowsStaticLeaf(damagedLeafFilter, damagedLeafRenderer, midMesh) &&
                  revealedProgress > hitProgress && revealedProgress < 1 &&
                  CaptureFrameTiming() && DamagedCollision(),
                  "The damaged frame must continue building around the full source leaf");
            // Allows one second beyond the build duration for construction to finish. The final
            // Check expects the 75-point deficit to remain at full progress.
            yield return new WaitUntil(
                () => !damagedPiece.IsConstructing,
                TimeSpan.FromSeconds(duration + 1), () => { });
            Check(world.Pieces.ContainsKey(damagedId) &&
                  !damagedPiece.IsConstructing &&
                  damagedPiece.ConstructionProgress == 1 &&
                  Mathf.Abs(damagedPiece.Health -
                            (damagedPiece.MaxHealth - 75)) < .002f &&
                  ShowsStaticLeaf(damagedLeafFilter, damagedLeafRenderer, midMesh) &&
                  DamagedCollision() &&
                  !damagedSections.HasConstructionGhost &&
                  damagedSections.CompletionFlash == null,
                  "The frame did not finish with the original static leaf, live collision and the remaining HP deficit");
            // Check count of the damage scenario only. The remove checks after it are counted with
            // the destroy scenario.
            var damageChecks = checks - beforeDamageChecks;

            // Removes the finished wall directly through the world as the local actor, then
            // reconciles. The leaf must hide at once while the frame's break effect keeps the
            // visual alive.
            Check(world.TryRemove(session.Network.LocalActor, damagedId,
                                  out var removeError),
                  "Could not remove the completed damage fixture: " + removeError);
            session.Reconcile();
            // damagedVisual must still exist at this point, which shows that the break plays out
            // over time before the object is destroyed.
            Check(damagedVisual != null && damagedSections.Destroying &&
                  !damagedLeafRenderer.gameObject.activeInHierarchy,
                  "The completed wooden leaf should retire while its frame breaks");
            yield return new WaitUntil(() => damagedVisual == null,
                                       TimeSpan.FromSeconds(5), () => { });
            Check(damagedVisual == null,
                  "The completed damage fixture did not finish breaking");

            // Third fixture: a forming wall that gets two hits, the second of which must remove it
            // while it is still under construction.
            var fatalId = world.Snapshot().NextId;
            Offset(offset);
            Check(session.Request(new BuildCommand { Op = "place", Spec = spec.Copy() }),
                  "Authority did not queue the fatal-hit fixture");
            session.FixedTick();
            yield return new WaitUntil(() => session.Visuals.ContainsKey(fatalId),
                                       TimeSpan.FromSeconds(2), () => { });
            Check(world.Pieces.TryGetValue(fatalId, out var fatalPiece) &&
                  session.Visuals.ContainsKey(fatalId),
                  "Authority did not place the fatal-hit fixture");
            var fatalVisual = session.Visuals[fatalId];
            var fatalSections = fatalVisual.GetComponent<SourceSectionVisuals>();
            var fatalDoor = fatalVisual.GetComponent<BuildDoor>();
            var fatalFrame = fatalVisual.GetComponent<MeshCollider>();
            var fatalLeaf = fatalDoor.LeafCollider;
            var fatalRenderer = fatalLeaf.GetComponent<MeshRenderer>();
            var fatalFilter = fatalLeaf.GetComponent<MeshFilter>();
            var fatalMesh = fatalFilter.sharedMesh;
            // Like the damage fixture, the first hit lands only after 38% construction progress.
            yield return new WaitUntil(() => fatalPiece.ConstructionProgress >= .38f,
                                       TimeSpan.FromSeconds(3), () => { });
            Offset(offset);
            var fatalReady = fatalDoor.TryVisibleInteractionPoint(
                character.Head, reach, out var fatalPoint, character);
            Check(fatalPiece.IsConstructing && fatalSections.UsesWallForming &&
                  fatalLeaf.enabled &&
                  ShowsStaticLeaf(fatalFilter, fatalRenderer, fatalMesh) && fatalReady &&
                  HarvestTargets.ValidatePoint(
                      character.Head, fatalPoint, reach, out var fatalTarget) &&
                  fatalTarget.collider == fatalLeaf,
                  "The fatal-hit fixture must have a full source leaf on the validated reticle ray while the frame forms");
            Check(session.Request(new BuildCommand {
                      Op = "damage", PieceId = fatalId, Point = fatalPoint }),
                  "Authority did not queue the hit before destruction");
            session.FixedTick();
            // The first hit is counted as landed once health falls below 75. A further 0.44 s of
            // real time then passes before progress is sampled.
            yield return new WaitUntil(
                () => fatalPiece.Health < 75f,
                TimeSpan.FromSeconds(2), () => { });
            // Real-time wait, so it does not depend on Time.timeScale.
            yield return new WaitForSecondsRealtime(.44f);
            var beforeFatalProgress = fatalSections.ConstructionProgress;
            Check(world.Pieces.ContainsKey(fatalId) && fatalPiece.IsConstructing &&
                  fatalPiece.Health > 0 && fatalPiece.Health < 75 &&
                  beforeFatalProgress > 0 && beforeFatalProgress < 1 &&
                  fatalLeaf.enabled &&
                  ShowsStaticLeaf(fatalFilter, fatalRenderer, fatalMesh),
                  "The first hit must leave the full leaf attached to a still-forming frame for the fatal hit");
            // The aim is re-validated before the second hit, and the command uses the new hit
            // point instead of the old one.
            Offset(offset);
            Check(fatalDoor.TryVisibleInteractionPoint(
                      character.Head, reach, out fatalPoint, character) &&
                  HarvestTargets.ValidatePoint(
                      character.Head, fatalPoint, reach, out fatalTarget) &&
                  fatalTarget.collider == fatalLeaf &&
                  session.Request(new BuildCommand {
                      Op = "damage", PieceId = fatalId, Point = fatalTarget.point }),
                  "Authority did not queue the fatal hit at a freshly validated leaf contact");
            session.FixedTick();
            // The piece and its visual entry must be gone right after the tick. Meanwhile the
            // visual object stays, still destroying, with both colliders and the leaf off and the
            // frame renderer on.
            Check(!world.Pieces.ContainsKey(fatalId) &&
                  !session.Visuals.ContainsKey(fatalId) && fatalVisual != null &&
                  fatalSections.Destroying && !fatalSections.FinishedDestroying &&
                  !fatalSections.HasConstructionGhost &&
                  !fatalFrame.enabled && !fatalLeaf.enabled &&
                  !fatalRenderer.gameObject.activeInHierarchy &&
                  fatalVisual.GetComponent<MeshRenderer>().enabled,
                  "The fatal hit did not retire the wooden leaf and original collision while leaving the frame's breakup active");
            yield return new WaitUntil(() => fatalVisual == null,
                                       TimeSpan.FromSeconds(5), () => { });
            // The leaf renderer must be destroyed along with the frame object, which shows the
            // leaf belongs to that hierarchy.
            Check(fatalVisual == null && fatalRenderer == null,
                  "The destroyed frame and leaf did not release together");
            // Destroy count covers the remove and fatal-hit checks: everything since the damage
            // scenario's count was taken.
            var destroyChecks = checks - beforeDamageChecks - damageChecks;

            // The edit scenario's count is taken as the difference from this mark.
            var editChecks = checks;
            var editId = world.Snapshot().NextId;
            // A solid wall built from the wall's full mask. It is edited to the door mask while
            // still forming, to test that the edit keeps the build clock.
            var fullWallSpec = new PieceSpec(
                cell, PieceKind.Wall, 0, BuildMaterial.Wood,
                BuildRules.FullMask(PieceKind.Wall));
            Offset(offset);
            Check(session.Request(new BuildCommand {
                      Op = "place", Spec = fullWallSpec }),
                  "Authority did not queue the solid wall for the door edit");
            session.FixedTick();
            yield return new WaitUntil(() => session.Visuals.ContainsKey(editId),
                                       TimeSpan.FromSeconds(2), () => { });
            Check(world.Pieces.TryGetValue(editId, out var editPiece) &&
                  session.Visuals.ContainsKey(editId),
                  "Authority did not place the solid wall for the door edit");
            // The edit is sent after at least 12% progress, while GeometryVersion is still 0.
            yield return new WaitUntil(() => editPiece.ConstructionProgress >= .12f,
                                       TimeSpan.FromSeconds(2), () => { });
            Check(editPiece.IsConstructing && editPiece.GeometryVersion == 0,
                  "The solid wall must still be forming before it is edited");
            var beforeEditStarted = editPiece.ConstructionStartedAt;
            var editDuration = editPiece.ConstructionDuration;
            Offset(offset);
            // The edit request is based on the piece's current spec and geometry version, with the
            // door mask as target. The observer point is passed as the request position.
            Check(session.Request(session.CreateEditRequest(
                      editId, editPiece.Spec, editPiece.GeometryVersion,
                      CenterDoorMask, 0, observer)),
                  "Authority did not queue the center-door edit");
            session.FixedTick();
            // A committed edit raises GeometryVersion from 0 to 1 within the single tick.
            Check(editPiece.GeometryVersion == 1 &&
                  editPiece.Spec.EditMask == CenterDoorMask,
                  "Authority did not commit the center-door edit");
            var editedVisual = session.Visuals[editId];
            var editedSections = editedVisual.GetComponent<SourceSectionVisuals>();
            var editedDoor = editedVisual.GetComponent<BuildDoor>();
            var editedFrame = editedVisual.GetComponent<MeshCollider>();
            var editedLeaf = editedDoor?.LeafCollider;
            var editedLeafRenderer = editedLeaf?.GetComponent<MeshRenderer>();
            var editedLeafFilter = editedLeaf?.GetComponent<MeshFilter>();
            Physics.SyncTransforms();
            // The edited piece must keep the original start time and duration, so the edit does
            // not restart construction.
            Check(editPiece.IsConstructing &&
                  editPiece.Health < editPiece.MaxHealth &&
                  editedSections != null &&
                  editedSections.ModelName == "PBW_W1_DoorC" &&
                  editedSections.UsesWallForming &&
                  editPiece.ConstructionStartedAt == beforeEditStarted &&
                  editPiece.ConstructionDuration == editDuration,
                  "The edited frame must continue on the original wall's build and health clock");
            var editPhaseAtAcceptance = BuildPhase(
                editedVisual.GetComponent<MeshRenderer>());
            // The editable references are null-guarded because an edit that produced no door would
            // otherwise throw here instead of failing the Check. The leaf must be the static door
            // mesh and must block the probe ray.
            Check(editedDoor != null && !editedDoor.IsOpen &&
                  editedLeaf is MeshCollider && editedLeaf.enabled &&
                  editedLeafRenderer != null && editedLeafRenderer.enabled &&
                  editedLeafRenderer.sharedMaterial.name ==
                      "Wood_lvl1_Door_Static" &&
                  editedLeafFilter != null &&
                  editedLeafFilter.sharedMesh.name == "PBW_W1_Door" &&
                  !editedFrame.Raycast(opening, out _, 4f) &&
                  editedLeaf.Raycast(opening, out _, 4f),
                  "The first edited frame must have a fully formed leaf and working collision in the opening");
            yield return new WaitUntil(
                () => editedSections.ConstructionProgress >= .38f,
                TimeSpan.FromSeconds(3), () => { });
            var editPhaseAfterAcceptance = BuildPhase(
                editedVisual.GetComponent<MeshRenderer>());
            Check(editPiece.IsConstructing &&
                  editedSections.UsesWallForming &&
                  editPhaseAfterAcceptance > editPhaseAtAcceptance &&
                  editedLeafRenderer.sharedMaterial.name ==
                      "Wood_lvl1_Door_Static",
                  "The edited leaf must stay formed as the frame continues building");
            // Assigning _result here ends the PENDING state. Each line that follows reports one
            // scenario with its own check count.
            LabWoodDoorConstruction._result = string.Format(
                "PASS native wooden door construction: {0} checks; " +
                "frame phase {1:F2} to {2:F2}; ",
                beforeDamageChecks, phaseAtPlacement, phaseAfterPlacement) + string.Format(
                "full leaf at placement acceptance with live hinge collision; " +
                "frame completion and open/close; {0} offscreen stills",
                captures);
            // Invariant formatting keeps the decimal and percent output independent of the current
            // culture. P0 shows 0.38 as 38%.
            LabWoodDoorConstruction._result += FormattableString.Invariant(
                $"\nPASS native damaged wooden door formation: {damageChecks} checks; 75 HP hit at {beforeProgress:P0} construction; full leaf through {hitProgress:P0} and {revealedProgress:P0} construction; impact left {afterHitHealth:F2} HP; completed at {damagedPiece.Health:F2}/{damagedPiece.MaxHealth:F0} HP on the original {duration:F2} s clock with original hinge and collision");
            LabWoodDoorConstruction._result += FormattableString.Invariant(
                $"\nPASS native wooden door destruction: {destroyChecks} checks; completed leaf retired before frame breakup and a fatal hit at {beforeFatalProgress:P0} construction retired the full leaf and both colliders while the frame broke");
            LabWoodDoorConstruction._result += FormattableString.Invariant(
                $"\nPASS native wooden door edit reveal: {checks - editChecks} checks; fully formed leaf on edit acceptance; frame phase {editPhaseAtAcceptance:F2} to {editPhaseAfterAcceptance:F2} on the original {editDuration:F2} s clock");
        }
        finally { RestoreFixture(); }
    }

    /// <summary>
    /// Returns 1 when ChestValidationCapture.Run reports output greater than zero, otherwise 0.
    /// That lets the caller count stills by adding the results.
    /// </summary>
    private static int Capture(
        GameObject root, Bounds bounds, Vector3 direction, string phase)
    {
        // Distinct keeps each GameObject once even when it carries several renderers, so its
        // original layer is saved and restored only once.
        var originals = root.GetComponentsInChildren<Renderer>()
            .Select(renderer => renderer.gameObject).Distinct()
            .Select(obj => (obj, obj.layer)).ToArray();
        try
        {
            // Every rendering object under root is moved to layer 31 during the capture.
            foreach (var item in originals) item.obj.layer = 31;
            return ChestValidationCapture.Run(
                root, "wood-door-final-" + phase, direction, 3, 960, 1500, 1.8f,
                Int32.MinValue, bounds) > 0 ? 1 : 0;
        }
        finally
        {
            // Original layers are restored in a finally block, so a throwing capture does not
            // leave the door on layer 31.
            foreach (var item in originals) item.obj.layer = item.layer;
        }
    }

    /// <summary>
    /// True only when the filter still holds the given mesh instance, that mesh is named
    /// "PBW_W1_Door", and the renderer is enabled and active in the hierarchy with the
    /// "Wood_lvl1_Door_Static" material.
    /// </summary>
    internal static bool ShowsStaticLeaf(
        MeshFilter filter, MeshRenderer renderer, Mesh mesh) =>
        filter.sharedMesh == mesh && mesh.name == "PBW_W1_Door" &&
        renderer.enabled &&
        renderer.gameObject.activeInHierarchy &&
        renderer.sharedMaterial.name == "Wood_lvl1_Door_Static";
}
