/*
 * Runs a scripted wall-placement playtest in the Airport scene and checks the result once the host
 * has committed it. Run drives the real BuilderController through reflection. It moves the local
 * ragdoll and camera, searches grid lanes around the player for a ramp and wall fixture, and
 * asserts on each live preview. It then submits two wall placement requests and returns a PASS
 * report. VerifyCommit must be called after Run succeeds: it reads the expected pieces and restore
 * snapshot that Run left in static fields, checks both commits, then restores the world. Any
 * failed step throws InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using PeakFortnite.Core;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace PeakFortnite.Runtime
{
    internal static class LabAirportWallCheck
    {
        /// <summary>
        /// Handles to private BuilderController members, so the test can force a selection, refresh
        /// the preview on demand and read its candidate, validity and rejection reason; a renamed
        /// member breaks these at first use.
        /// </summary>
        private static readonly MethodInfo UpdatePreview = AccessTools.Method(typeof(BuilderController), "UpdatePreview");
        private static readonly FieldInfo Kind = AccessTools.Field(typeof(BuilderController), "_kind");
        private static readonly FieldInfo Material = AccessTools.Field(typeof(BuilderController), "_material");
        private static readonly FieldInfo ManualRotation = AccessTools.Field(typeof(BuilderController), "_rotation");
        private static readonly FieldInfo Candidate = AccessTools.Field(typeof(BuilderController), "_candidate");
        private static readonly FieldInfo PreviewObject = AccessTools.Field(typeof(BuilderController), "_preview");
        private static readonly FieldInfo Valid = AccessTools.Field(typeof(BuilderController), "_valid");
        private static readonly FieldInfo Rejection = AccessTools.Field(typeof(BuilderController), "_invalidReason");
        /// <summary>
        /// Seven depths, as fractions of one cell along +Z, sweeping forward to 0.72 and back
        /// again; the report's "seven forward/back samples" counts these.
        /// </summary>
        private static readonly float[] Positions = { 0.2f, 0.4f, 0.6f, 0.72f, 0.6f, 0.4f, 0.2f };
        /// <summary>
        /// State passed from a successful Run to VerifyCommit; _expectedId is the id the near wall
        /// should receive, and the far wall is expected at the next id.
        /// </summary>
        private static PieceSpec _expectedNear;
        private static PieceSpec _expectedFar;
        private static int _expectedId;
        private static WorldSnapshot _restoreSnapshot;

        /// <summary>
        /// Returns a PASS report or throws; on success the world keeps the fixture pieces and both
        /// submitted requests until VerifyCommit restores it.
        /// </summary>
        internal static string Run(BuildSession session, BuilderController controller)
        {
            LabAudioSilence.Validate();
            Character player = Character.localCharacter;
            // Requires an empty world on the host with the builder stowed, and rejects being
            // inside a room unless Photon is in offline mode.
            if (SceneManager.GetActiveScene().name != "Airport" || !session.Initialized || !session.Network.IsAuthority ||
                !BuilderController.PlayerReady() || session.World.Pieces.Count != 0 || controller.Active || controller.PickaxeEquipped ||
                session.Network.InRoom && !PhotonNetwork.OfflineMode)
                throw new InvalidOperationException("Airport wall playtest needs the fresh private offline scene and a ready player");

            Transform camera = MainCamera.instance.transform;
            MainCameraMovement cameraMovement = camera.GetComponent<MainCameraMovement>();
            // Includes inactive bodies so every ragdoll part moves together; Move shifts each one
            // by the same offset from start, keeping the pose's shape.
            Rigidbody[] rigs = player.refs.ragdoll.GetComponentsInChildren<Rigidbody>(true);
            if (cameraMovement == null || rigs.Length == 0) throw new InvalidOperationException("Native camera and ragdoll are required");
            Vector3 start = player.Center;
            Pose originalPose = new Pose(camera.position, camera.rotation);
            Vector3[] pose = rigs.Select(rig => rig.position).ToArray();
            Vector3 origin = session.Origin;
            Vector3 localStart = start - origin;
            // Floor, not truncation, keeps negative positions in the right cell: a local x of -0.1
            // cells gives -1, not 0.
            int baseX = Mathf.FloorToInt(localStart.x / PlacementMath.CellSize);
            int baseZ = Mathf.FloorToInt(localStart.z / PlacementMath.CellSize);
            int actor = session.Network.LocalActor;
            bool originalThird = ToolCameraRig.ThirdPersonEnabled;
            PieceKind originalKind = controller.SelectedKind;
            BuildMaterial originalMaterial = controller.SelectedMaterial;
            // Saved through the private field because the finally block writes it back the same
            // way.
            int originalRotation = (int)ManualRotation.GetValue(controller);
            List<string> rejected = new List<string>();
            List<string> noOverWall = new List<string>();
            // 49 ground-level cells, offsets -3..3 on X and Z around the player's cell, tried
            // nearest first by Manhattan distance; OrderBy is stable, so ties keep their x-then-z
            // order.
            GridCell[] lanes = Enumerable.Range(-3, 7)
                .SelectMany(x => Enumerable.Range(-3, 7), (x, z) => new { x, z })
                .OrderBy(a => Mathf.Abs(a.x) + Mathf.Abs(a.z))
                .Select(a => new GridCell(baseX + a.x, 0, baseZ + a.z))
                .ToArray();
            // Taken before any change, this snapshot is the target of every restore, whether a
            // lane is skipped, Run fails or VerifyCommit finishes.
            WorldSnapshot restore = session.World.Snapshot();
            // Cleared so a failed run leaves _expectedNear null, which makes the finally block
            // roll back the ragdoll and world.
            _expectedNear = null;
            _expectedFar = null;
            _restoreSnapshot = null;
            try
            {
                // The selection is forced before SetActive so the equipped builder previews a wood
                // wall at rotation 0.
                Kind.SetValue(controller, PieceKind.Wall);
                Material.SetValue(controller, BuildMaterial.Wood);
                ManualRotation.SetValue(controller, 0);
                controller.SetActive(true);
                if (!controller.Active) throw new InvalidOperationException("The real builder did not equip");
                ToolCameraRig.ThirdPersonEnabled = true;

                foreach (GridCell lane in lanes)
                {
                    // Each lane uses three fixture cells: a near wall one cell ahead in +Z, a far
                    // wall two ahead, and a ramp diagonally beside the near wall.
                    Vector3 basis = origin + PieceVisuals.CellPosition(lane);
                    PieceSpec nearWall = new PieceSpec(new GridCell(lane.X, 0, lane.Z + 1), PieceKind.Wall, 0, BuildMaterial.Wood, -1, true);
                    PieceSpec farWall = new PieceSpec(new GridCell(lane.X, 0, lane.Z + 2), PieceKind.Wall, 0, BuildMaterial.Wood, -1, true);
                    PieceSpec ramp = new PieceSpec(new GridCell(lane.X + 1, 0, lane.Z + 1), PieceKind.Ramp, 0, BuildMaterial.Wood, -1, true);
                    // Stand point half a cell along X from the lane's cell position, at the start
                    // height, and depth × CellSize along Z; depth 0.6 puts the player 60% of a
                    // cell forward.
                    Vector3 PointAt(float depth) => new Vector3(basis.x + 0.5f * PlacementMath.CellSize, start.y, basis.z + PlacementMath.CellSize * depth);

                    // Teleports the ragdoll and rebuilds the shoulder camera for that spot. The
                    // camera faces +Z with yaw 0, and a negative pitch tilts it upward.
                    // SyncTransforms makes later raycasts see the moved bodies.
                    void Move(Vector3 target, float pitch)
                    {
                        for (int i = 0; i < rigs.Length; i++)
                        {
                            Vector3 position = pose[i] + target - start;
                            rigs[i].position = position;
                            rigs[i].transform.position = position;
                        }
                        Physics.SyncTransforms();
                        ToolCameraRig.Release();
                        ToolCameraRig.Tick(active: true, editing: false);
                        camera.SetPositionAndRotation(player.Head, Quaternion.Euler(pitch, 0f, 0f));
                        ToolCameraRig.AfterVanillaCamera(cameraMovement);
                        if (!ToolCameraRig.IsActive) throw new InvalidOperationException("The native shoulder camera did not engage");
                    }

                    // A null result means the builder showed no preview. If UpdatePreview swapped
                    // its hologram object, the stale one is deactivated so captures show only the
                    // current preview.
                    PieceSpec CurrentPreview()
                    {
                        var oldHologram = (GameObject)PreviewObject.GetValue(controller);
                        UpdatePreview.Invoke(controller, null);
                        GameObject sourceHologram = (GameObject)PreviewObject.GetValue(controller);
                        if (oldHologram != null && oldHologram != sourceHologram) oldHologram.SetActive(false);
                        PieceSpec preview = (PieceSpec)Candidate.GetValue(controller);
                        if (preview != null && preview.Kind != PieceKind.Wall) throw new InvalidOperationException("The Airport wall fixture previewed " + preview.Kind);
                        return preview;
                    }

                    // Restores each renderer's own previous flag in the finally block, so
                    // renderers that were already hidden stay hidden even if the capture throws.
                    string Capture(string label)
                    {
                        // Top-level wall meshes intentionally occlude the local ragdoll; hide its own meshes only while reviewing the preview.
                        (Renderer renderer, bool wasHidden)[] hiddenRenderers = player.GetComponentsInChildren<Renderer>(true)
                            .Select(renderer => (renderer, renderer.forceRenderingOff))
                            .ToArray();
                        try
                        {
                            foreach (var (renderer, _) in hiddenRenderers) renderer.forceRenderingOff = true;
                            return LabSceneCapture.Run(null, label);
                        }
                        finally
                        {
                            foreach ((Renderer renderer, bool wasHidden) in hiddenRenderers) renderer.forceRenderingOff = wasHidden;
                        }
                    }

                    // A fixture cell qualifies only when it sits on terrain and is in placement
                    // reach from the head.
                    bool GroundedAndReachable(PieceSpec spec) => session.TerrainGrounded(spec) && BuildAimQuery.PlacementInRange(spec, origin, session.Reach, player.Head);

                    // Lane filter from 0.6 depth: all three fixture cells must be grounded,
                    // reachable and unoccupied, and terrain must lie within 2.5 m below the
                    // player.
                    Move(PointAt(0.6f), 0f);
                    if (!GroundedAndReachable(nearWall) ||
                        !GroundedAndReachable(farWall) ||
                        !GroundedAndReachable(ramp) ||
                        !Physics.Raycast(player.Center, Vector3.down, 2.5f, BuildSession.TerrainMask, QueryTriggerInteraction.Ignore) ||
                        !session.PlacementClear(nearWall, actor, 0) ||
                        !session.PlacementClear(farWall, actor, 0) ||
                        !session.PlacementClear(ramp, actor, 0)) continue;

                    // Original defect: two adjacent empty cells are both hit by the forward probe.
                    if (OriginalWall(camera, player, session) != farWall.Cell) continue;
                    // Only lanes where the probe picks the far cell at depth 0.6 and the near cell
                    // at depth 0.2 go on to the preview checks.
                    Move(PointAt(0.2f), 0f);
                    if (OriginalWall(camera, player, session) != nearWall.Cell) continue;

                    // The ramp goes straight into the world model rather than through a request.
                    // Reconcile then builds its visual, which must carry a mesh collider so the
                    // builder's raycasts can hit it.
                    if (!session.World.TryPlace(actor, ramp, out BuildPiece rampPiece, out string rampError))
                        throw new InvalidOperationException("Could not place fixture ramp: " + rampError);
                    session.Reconcile();
                    Physics.SyncTransforms();
                    if (!session.Visuals.TryGetValue(rampPiece.Id, out GameObject rampVisual) || rampVisual.GetComponent<MeshCollider>()?.sharedMesh == null)
                        throw new InvalidOperationException("The adjacent ramp did not receive its real source collider");
                    // Cleared per lane, although only the lane that passes reaches the report.
                    rejected.Clear();
                    // At every sampled depth the live preview must stay on the near cell and be
                    // valid; each entry pairs the probe's cell with the preview's cell.
                    foreach (float depth in Positions)
                    {
                        Move(PointAt(depth), 0f);
                        GridCell? wall = OriginalWall(camera, player, session);
                        PieceSpec candidate = CurrentPreview();
                        if (candidate == null || candidate.Cell != nearWall.Cell || !(bool)Valid.GetValue(controller))
                            throw new InvalidOperationException($"Airport wall jumped or was invalid beside the ramp at tile depth {depth:F2}: old={wall}, preview={candidate?.Cell}, reason={Rejection.GetValue(controller)}");
                        rejected.Add($"{depth:F2}: {wall} → {candidate.Cell}");
                    }

                    // Refreshes the preview at depth 0.6 and applies its pose before capturing the
                    // ground-level wall.
                    Move(PointAt(0.6f), 0f);
                    CurrentPreview();
                    controller.UpdatePose();
                    string preferredSilhouette = Capture("placement-lower-wall");
                    // A ground wall under the far column gives the upper far slot something to
                    // stand on.
                    PieceSpec farSupport = farWall.Copy();
                    if (!session.World.TryPlace(actor, farSupport, out _, out string supportError)) throw new InvalidOperationException("Could not add far support: " + supportError);
                    session.Reconcile();
                    Physics.SyncTransforms();
                    PieceSpec far = null;
                    float chosenRise = 0f;
                    int selectedOverPitch = 0;
                    // Tries 5 rises × 22 pitches (12..54° up in 2° steps), taking the first valid
                    // preview in the far column at Y 1 whose camera ray misses the near wall. The
                    // break exits both loops.
                    foreach (float rise in new[] { 0f, 0.35f, 0.7f, 1.05f, 1.4f })
                    {
                        for (int pitch = 12; pitch <= 54; pitch += 2)
                        {
                            Move(PointAt(0.6f) + Vector3.up * rise, -pitch);
                            PieceSpec candidate = CurrentPreview();
                            if (candidate != null && candidate.Cell.X == farWall.Cell.X && candidate.Cell.Z == farWall.Cell.Z && candidate.Cell.Y == 1 &&
                                (bool)Valid.GetValue(controller) &&
                                !BuildAimGeometry.Intersect(nearWall, Sys(origin), PlacementMath.CellSize, PlacementMath.WallHeight, Sys(camera.position), Sys(camera.forward), out _, out _))
                            { far = candidate; chosenRise = rise; selectedOverPitch = pitch; break; }
                        }
                        if (far != null) break;
                    }
                    // When no clear over-wall angle exists, the lane is recorded, its ramp and far
                    // support are rolled back, and the search moves on.
                    if (far == null)
                    {
                        noOverWall.Add($"{lane}: live near preview passed but no clear supported over-wall angle");
                        RestoreWorld(session, restore);
                        continue;
                    }
                    string arcSilhouette = Capture("placement-far-upper-wall");

                    // With a near ground wall as well, both upper slots are supported for the
                    // side-by-side sweep.
                    if (!session.World.TryPlace(actor, nearWall.Copy(), out _, out string nearError))
                        throw new InvalidOperationException("Could not add near support: " + nearError);
                    session.Reconcile();
                    Physics.SyncTransforms();
                    PieceSpec nearUpper = new PieceSpec(new GridCell(nearWall.Cell.X, 1, nearWall.Cell.Z), PieceKind.Wall, 0, BuildMaterial.Wood, -1, false);
                    PieceSpec farUpper = far.Copy();
                    List<string> coPresentSweep = new List<string>();
                    int nearCrossings = 0, handoffPitch = 0;
                    float handoffRise = 0f;
                    // 3 rises × 43 pitches (12..54° inclusive) give the 129 samples quoted in the
                    // report. Before each rise, both upper slots must be off terrain, placeable,
                    // empty and in reach.
                    foreach (float rise in new[] { 0f, 0.7f, 1.4f })
                    {
                        Move(PointAt(0.6f) + Vector3.up * rise, 0f);
                        foreach (PieceSpec support in new[] { nearUpper, farUpper })
                        {
                            string supportError2 = null;
                            // supportError2 remains null when an earlier condition decides the
                            // check, so the message may end empty.
                            if (session.TerrainGrounded(support) || !session.World.CanPlace(actor, support, out supportError2) || !session.PlacementClear(support, actor, 0) || !BuildAimQuery.PlacementInRange(support, origin, session.Reach, player.Head))
                                throw new InvalidOperationException($"Expected an empty, supported and reachable upper wall at {support.Cell}: {supportError2}");
                        }
                        List<int> nearAngles = new List<int>(), farAngles = new List<int>(), hiddenNearAngles = new List<int>();
                        for (int pitch = 12; pitch <= 54; pitch++)
                        {
                            Move(PointAt(0.6f) + Vector3.up * rise, -pitch);
                            PieceSpec candidate = CurrentPreview();
                            if (candidate == null || !(bool)Valid.GetValue(controller)) continue;
                            if (candidate.Cell == nearUpper.Cell) nearAngles.Add(pitch);
                            if (candidate.Cell == farUpper.Cell) farAngles.Add(pitch);

                            // This independent ray uses the reticle's ordinary non-player priority. If
                            // its first wall plane lies before the selected aim point, the near wall has
                            // visibly crossed before the nested solver accepts the valid far preview.
                            Ray aim = new Ray(camera.position, camera.forward);
                            Vector3 aimPoint;
                            // The aim point is the reticle's physical hit or, failing that, the
                            // free point; samples with neither are skipped.
                            if (BuildAimQuery.Physical(aim, player, session.Reach, out RaycastHit reticleHit)) aimPoint = reticleHit.point;
                            else if (!BuildAimQuery.TryFreePoint(aim, player, session.Reach, out aimPoint)) continue;
                            // Applies only when the preview is on the upper row and the near upper
                            // face is hit closer than the aim point. There, a far preview throws,
                            // and a near preview is counted. The first such rise and pitch are
                            // kept as the handoff pose.
                            if (candidate.Cell.Y == nearUpper.Cell.Y && BuildAimGeometry.Intersect(nearUpper, Sys(origin), PlacementMath.CellSize, PlacementMath.WallHeight, Sys(aim.origin), Sys(aim.direction), out _, out float nearDistanceWhenCopresent) &&
                                nearDistanceWhenCopresent < Vector3.Distance(aim.origin, aimPoint))
                            {
                                if (candidate.Cell == farUpper.Cell) throw new InvalidOperationException($"Preview skipped a clear adjacent upper wall at rise {rise:F2} m and pitch {pitch}°");
                                if (candidate.Cell == nearUpper.Cell)
                                {
                                    nearCrossings++;
                                    hiddenNearAngles.Add(pitch);
                                    if (handoffPitch == 0) { handoffRise = rise; handoffPitch = pitch; }
                                }
                            }
                        }
                        coPresentSweep.Add($"rise {rise:F2} m: near={DescribeAngles(nearAngles)}, far={DescribeAngles(farAngles)}, selected near face crossed before aim point={DescribeAngles(hiddenNearAngles)}");
                    }
                    if (nearCrossings == 0) throw new InvalidOperationException("Upper wall sweep did not exercise a reticle crossing the near face");

                    // Replays the first crossing pose, where the preview must again be the valid
                    // near upper wall.
                    Move(PointAt(0.6f) + Vector3.up * handoffRise, -handoffPitch);
                    PieceSpec hidden = CurrentPreview();
                    GridCell? hiddenCell = hidden == null ? null : (GridCell?)hidden.Cell;
                    if (hiddenCell != nearUpper.Cell || !(bool)Valid.GetValue(controller))
                        throw new InvalidOperationException("Adjacent upper wall was not the valid visible preview");
                    controller.UpdatePose();
                    string visibleSilhouette = Capture("placement-near-upper-wall");

                    // Read before any request, so VerifyCommit expects the near wall at this id
                    // and the far wall at the one after.
                    _expectedId = session.World.Snapshot().NextId;
                    // _expectedNear is set only after this request submits; the finally block uses
                    // it to decide whether to roll back.
                    if (!session.Request(session.CreatePlacementRequest(hidden)))
                        throw new InvalidOperationException("Normal wall placement request did not submit");
                    _expectedNear = hidden.Copy();
                    // Re-aims at the far pose found earlier before sending the far request.
                    Move(PointAt(0.6f) + Vector3.up * chosenRise, -selectedOverPitch);
                    if (!session.Request(session.CreatePlacementRequest(far)))
                        throw new InvalidOperationException("Intentional far wall placement request did not submit");
                    _expectedFar = far.Copy();
                    // Handing over the snapshot moves the world restore to VerifyCommit, after the
                    // commits have been checked.
                    _restoreSnapshot = restore;
                    return $"PASS Airport live preview: ramp {ramp.Cell}, seven forward/back samples stayed on {nearWall.Cell}; old snap alternated: {string.Join(" | ", rejected)}. " +
                        $"Aiming {selectedOverPitch}° up from {chosenRise:F2} m above the starting height selected supported far wall {far.Cell}. " +
                        "Submitted both preview walls through normal host placement.\n" +
                        $"PASS 129 upper wall samples with both slots supported, empty and in reach ({nearUpper.Cell} and {farUpper.Cell}). Angles in degrees up.\n" +
                        $"{nearCrossings} reticle crossings preferred the near wall. Both chosen upper slots were sent to authority.\n" + string.Join("\n", coPresentSweep) +
                        $"\n{preferredSilhouette}\n{visibleSilhouette}\n{arcSilhouette}";
                }
                // Reached only when all 49 lanes were skipped or lacked a clear over-wall angle.
                throw new InvalidOperationException("No clear Airport lane reproduced the old wall jump and the intentional far shot: " + string.Join(" | ", noOverWall));
            }
            finally
            {
                // Selection, camera mode and camera pose are always restored.
                controller.StowTools();
                Kind.SetValue(controller, originalKind);
                Material.SetValue(controller, originalMaterial);
                ManualRotation.SetValue(controller, originalRotation);
                ToolCameraRig.ThirdPersonEnabled = originalThird;
                camera.SetPositionAndRotation(originalPose.position, originalPose.rotation);
                // Ragdoll and world roll back only when no near request was submitted; otherwise
                // they stay put for the pending commit.
                if (_expectedNear == null)
                {
                    for (int i = 0; i < rigs.Length; i++)
                    {
                        rigs[i].position = pose[i];
                        rigs[i].transform.position = pose[i];
                    }
                    RestoreWorld(session, restore);
                }
            }
        }

        /// <summary>
        /// Each expected piece must exist at its id, match its spec and have a visual with a mesh
        /// collider. If Run never succeeded, the expected specs are null, so both checks fail and
        /// this throws.
        /// </summary>
        internal static string VerifyCommit(BuildSession session)
        {
            try
            {
                bool Match(int id, PieceSpec expected)
                {
                    if (expected == null || !session.World.Pieces.TryGetValue(id, out BuildPiece piece) || !PieceGeometry.Matches(piece, expected, 0) ||
                        !session.Visuals.TryGetValue(id, out GameObject visual)) return false;
                    return visual.GetComponent<MeshCollider>()?.sharedMesh != null;
                }
                // Match returns false for a null spec before any lookup, so a missing expectation
                // shows as false in the message.
                bool near = Match(_expectedId, _expectedNear), far = Match(_expectedId + 1, _expectedFar);
                if (!near || !far) throw new InvalidOperationException($"Airport wall commit near={near}, far={far}. {session.Notice}");
                return $"PASS Airport authoritative placement: near {_expectedNear.Cell} and far {_expectedFar.Cell} committed with source collision";
            }
            finally
            {
                // Restores at most once, then clears the snapshot, so a second call does not roll
                // back again.
                if (_restoreSnapshot != null)
                {
                    // Takes the world's current Now, so only the pieces return to the earlier
                    // state.
                    _restoreSnapshot.Now = session.World.Now;
                    RestoreWorld(session, _restoreSnapshot);
                    _restoreSnapshot = null;
                }
            }
        }

        /// <summary>
        /// Builds a cell from the forward probe alone, with no preview logic. It returns null when
        /// the probe hits a build piece, finds no point in reach, or the point maps to no wall cell
        /// at rotation 0.
        /// </summary>
        private static GridCell? OriginalWall(Transform camera, Character player, BuildSession session)
        {
            Ray ray = new Ray(camera.position, camera.forward);
            Vector3 point;
            if (BuildAimQuery.Physical(ray, player, session.Reach, out RaycastHit hit)) { if (hit.collider.GetComponentInParent<BuildPieceTag>() != null) return null; point = hit.point; }
            else if (!BuildAimQuery.TryFreePoint(ray, player, session.Reach, out point)) return null;
            return PlacementMath.TryWallCell(Sys(point), Sys(session.Origin), PlacementMath.CellSize, PlacementMath.WallHeight, 0, out GridCell cell) ? (GridCell?)cell : null;
        }

        /// <summary>
        /// Throws with the apply error, then rebuilds visuals and syncs physics so later queries
        /// see the restored pieces.
        /// </summary>
        private static void RestoreWorld(BuildSession session, WorldSnapshot before)
        {
            if (!session.World.ApplySnapshot(before, out string error)) throw new InvalidOperationException(error);
            session.Reconcile();
            Physics.SyncTransforms();
        }

        /// <summary>
        /// Lists matched pitches, e.g. [12, 13] gives "12,13", or "none" when empty.
        /// </summary>
        private static string DescribeAngles(List<int> angles) => angles.Count == 0 ? "none" : string.Join(",", angles);
        /// <summary>
        /// Converts to System.Numerics for the PlacementMath and BuildAimGeometry calls.
        /// </summary>
        private static System.Numerics.Vector3 Sys(Vector3 value) => new System.Numerics.Vector3(value.x, value.y, value.z);
    }
}
