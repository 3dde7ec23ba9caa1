/*
 * Builds a small stair scene in a fresh offline batch session and checks the builder's wall
 * preview and edit targeting around it. It moves the local character's ragdoll and the camera over
 * a grid of positions and pitches, and calls the controller's private preview step through
 * reflection. For each pose it throws if the previewed wall plane or the logical edit hit lies
 * behind the player. Each run covers three ramp edit variants, with and without the front wall,
 * and hides or shows the ramp visual to pair flat and on-stair runs. Counters feed a final
 * coverage check, and the finally block puts back the camera, ragdoll, tool state and the original
 * world.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using PeakFortnite.Core;

namespace PeakFortnite.Runtime
{
    internal static class LabStairWallCheck
    {
        internal static string Run(BuildSession session, BuilderController controller)
        {
            LabAudioSilence.Validate();
            Character character = Character.localCharacter;
            // The throw happens before any state is changed, so nothing needs restoring if these
            // conditions fail: batch mode, offline Photon, a local character, an initialized
            // session, an inactive controller and an empty world.
            if (!Application.isBatchMode || !Photon.Pun.PhotonNetwork.OfflineMode || character == null ||
                !session.Initialized || controller.Active || session.World.Pieces.Count != 0) {
                throw new InvalidOperationException("Use a fresh isolated native offline session");
            }
            Transform cameraTrans = MainCamera.instance.transform;
            MainCameraMovement movement = cameraTrans.GetComponent<MainCameraMovement>();
            // Ragdoll bodies, their start positions, the character center, the camera pose, the
            // third-person flag and the world snapshot are all captured here so the finally block
            // can restore them.
            Rigidbody[] bodies = character.refs.ragdoll.GetComponentsInChildren<Rigidbody>(true);
            Vector3[] startBodies = bodies.Select(b => b.position).ToArray();
            Vector3 center = character.Center;
            Pose cameraStart = new Pose(cameraTrans.position, cameraTrans.rotation);
            bool wasThird = ToolCameraRig.ThirdPersonEnabled;
            WorldSnapshot restore = session.World.Snapshot();
            // Reads and calls private controller members by name, so the GetValue and Invoke calls
            // below work only if these lookups find members with these exact names.
            FieldInfo candidateField = AccessTools.Field(typeof(BuilderController), "_candidate");
            MethodInfo preview = AccessTools.Method(typeof(BuilderController), "UpdatePreview");
            FieldInfo validField = AccessTools.Field(typeof(BuilderController), "_valid");
            int samples = 0, rearEdits = 0, stairEdits = 0, rearHits = 0, photos = 0;
            int closeBuilds = 0, rejectedEdits = 0, rejectedFallbacks = 0;
            List<string> photoHashes = new List<string>();
            GridCell stair = new GridCell(180, 650, 180);
            Vector3 stairBase = session.Origin + PieceVisuals.CellPosition(stair);
            // Treated as one cell's edge length: depth and lateral are fractions of it, and it
            // moves rotation 2 and 3 wall planes to the far edge of the cell.
            float run = 5.12f;
            try
            {
                controller.SetActive(true);
                ToolCameraRig.ThirdPersonEnabled = true;
                // Each tuple gives a ramp mask and edit code. Poses per pass are 6 depths × 2
                // laterals × 3 rises × 5 pitches = 180, so samples end at 3 × 2 scenarios × 2
                // stair states × 180 = 2160.
                foreach ((int source,int code) in new[]{(5,129),(13,1665),(15,1697)}) {
                for (int scenario = 0; scenario < 2; scenario++)
                {
                    bool frontPresent = scenario == 0;
                    var pieces = new List<BuildPiece>();
                    // Ids come from list order, so the pieces are 1 floor, 2 ramp, 3 wall at
                    // rotation 3, 4 wall at Z+1 and 5 wall at rotation 0, and later code relies on
                    // these ids.
                    void add(GridCell at, PieceKind kind, int rotation, BuildMaterial material, int mask = -1, int code = 0)
                    {
                        PieceSpec spec = new PieceSpec(at, kind, rotation, material, mask, true) { EditCode = code };
                        pieces.Add(new BuildPiece { Id = pieces.Count + 1, OwnerId = session.Network.LocalActor,
                            Health = BuildRules.MaxHealth(spec), MaxHealth = BuildRules.MaxHealth(spec), Spec = spec });
                    }
                    add(stair, PieceKind.Floor, 0, BuildMaterial.Wood);
                    add(stair, PieceKind.Ramp, 0, BuildMaterial.Brick, source, code);
                    add(stair, PieceKind.Wall, 3, BuildMaterial.Wood);
                    add(new GridCell(stair.X, stair.Y, stair.Z + 1), PieceKind.Wall, 0, BuildMaterial.Wood);
                    add(stair, PieceKind.Wall, 0, BuildMaterial.Wood);
                    // In the second scenario piece 4 is filtered out, which leaves the front slot
                    // at Z+1 empty. NextId stays 6 either way.
                    WorldSnapshot scene = new WorldSnapshot { Now = restore.Now, NextId = pieces.Count + 1,
                        Pieces = pieces.Where(p => frontPresent || p.Id != 4).ToArray(), Inventories = restore.Inventories };
                    if (!session.World.ApplySnapshot(scene, out string failed)) throw new InvalidOperationException(failed);
                    session.Reconcile();
                    // Colliders have to match the newly applied pieces before any raycast or
                    // preview runs.
                    Physics.SyncTransforms();
                    // Visuals are keyed by piece id, and id 2 is the Ramp added second; toggling it
                    // gives the paired flat and on-stair runs over one scene.
                    GameObject stairVisual = session.Visuals[2];
                    foreach (bool onStair in new[]{false,true})
                    {
                        stairVisual.SetActive(onStair);
                        Physics.SyncTransforms();
                        foreach (float depth in new[]{.12f,.30f,.49f,.51f,.70f,.88f}) foreach (float lateral in new[]{.65f,.82f})
                        foreach (float rise in new[]{0,.35f,.70f}) foreach (float pitch in new[]{-25f,-10f,0,10f,25f}) {
                            // For example, depth .49, lateral .82 and rise 0 give stairBase +
                            // (4.198, 1, 2.509).
                            Vector3 target = stairBase + new Vector3(run*lateral,1+rise,run*depth);
                            // Every body is moved by the same offset, so the pose is kept and the
                            // character center lands on the target.
                            for (int i=0;i<bodies.Length;i++) { bodies[i].position = startBodies[i] + target - center; bodies[i].transform.position = bodies[i].position; }
                            // The order matters: sync physics, reset and tick the rig, place the
                            // camera at the head with the pitch, let the rig adjust, then run the
                            // preview so it reads the final camera.
                            Physics.SyncTransforms(); ToolCameraRig.Release(); ToolCameraRig.Tick(true,false);
                            Vector3 eye = character.Head; cameraTrans.SetPositionAndRotation(eye, Quaternion.Euler(pitch,0,0));
                            ToolCameraRig.AfterVanillaCamera(movement); preview.Invoke(controller,null);
                            PieceSpec value = (PieceSpec)candidateField.GetValue(controller);
                            if (value == null || value.Kind != PieceKind.Wall) throw new InvalidOperationException("Stair-lane wall preview disappeared");
                            Vector3 wallPlane = session.Origin + PieceVisuals.CellPosition(value.Cell);
                            if (value.Rotation == 2) wallPlane.z += run;
                            if (value.Rotation == 3) wallPlane.x += run;
                            // Rotation 0 gives +Z, 1 gives +X, 2 gives -Z and 3 gives -X. A
                            // negative dot product means the plane is behind the center, and 2 mm
                            // of tolerance is allowed.
                            Vector3 normal = Quaternion.Euler(0, value.Rotation*90f, 0) * Vector3.forward;
                            if (Vector3.Dot(wallPlane - character.Center, normal) < -.002f)
                                throw new InvalidOperationException($"Wall preview behind player: stair={onStair}, edit={code}, depth={depth}, rise={rise}, pitch={pitch}, cell={value.Cell}");
                            samples++;
                            // With the front slot empty and the camera level, the near wall's
                            // placeability is worked out separately from the controller and
                            // compared with what it previewed.
                            if (!frontPresent && pitch == 0f)
                            {
                                GridCell newCell = new GridCell(stair.X, stair.Y, stair.Z+1);
                                PieceSpec created = new PieceSpec(newCell, PieceKind.Wall, 0, value.Material, -1, false);
                                int actor = session.Network.LocalActor;
                                session.ResolveTerrainSupport(created);
                                bool valid = session.World.CanPlace(actor, created, out _) &&
                                    BuildAimQuery.PlacementInRange(created, session.Origin, session.Reach, character.Head) &&
                                    session.PlacementClear(created, actor);
                                bool validPreview = (bool)validField.GetValue(controller);
                                // If the wall is placeable, the preview must pick exactly that
                                // cell and mark it valid. If it is not, the preview must not show
                                // it as valid, and choosing some other cell counts as a fallback.
                                if (valid)
                                {
                                    if (value.Cell != newCell || !validPreview)
                                        throw new InvalidOperationException($"Placeable near wall skipped beside stair: edit={code}, stair={onStair}, depth={depth}, lateral={lateral}, rise={rise}, preview={value.Cell}, valid={validPreview}");
                                    closeBuilds++;
                                }
                                else
                                {
                                    if (value.Cell == newCell && validPreview)
                                        throw new InvalidOperationException($"Unavailable near wall appeared placeable: edit={code}, stair={onStair}, depth={depth}, lateral={lateral}, rise={rise}");
                                    rejectedEdits++;
                                    if (value.Cell != newCell) rejectedFallbacks++;
                                }
                            }
                            // Rear hits from the raw physics ray are only counted for the report
                            // and do not fail the check.
                            Ray shoulder = new Ray(cameraTrans.position, cameraTrans.forward);
                            if (BuildAimQuery.Physical(shoulder, null, 12f, out RaycastHit hit) &&
                                Vector3.Dot(hit.point - character.Head, Vector3.forward) < -.002f) rearHits++;
                            // The ramp is left out of the logical ray when its visual is hidden,
                            // which keeps the ray in line with what is shown. A hit behind the
                            // head throws, and hits on pieces 4 and 2 count as opposite-wall and
                            // stair selections.
                            if (BuildAimQuery.Logical(session.World.Pieces.Values.Where(p => onStair || p.Id != 2), session.Origin,
                                12f, shoulder, character, out BuildPiece rayPiece, out Vector3 rayPoint)) {
                                if (Vector3.Dot(rayPoint - character.Head, Vector3.forward) < -.002f)
                                    throw new InvalidOperationException("Stair-lane edit target remained behind the character");
                                if (rayPiece.Id == 4) rearEdits++;
                                if (rayPiece.Id == 2) stairEdits++;
                            }
                            // Only one pose in the first edit variant with no front wall matches,
                            // once flat and once on-stair, so exactly two photos are expected.
                            if (!frontPresent && code == 129 && depth == .49f && lateral == .82f && rise == 0 && pitch == 0) {
                                controller.UpdatePose();
                                photoHashes.Add((onStair?"STAIR ":"FLAT ") + LabSceneCapture.Run(null,null));
                                photos++;
                            }
                        }
                    }
                }
                }
                // Every counter that proves a branch ran must be nonzero, and there must be
                // exactly two photos. Otherwise the sweep is reported as incomplete even if no
                // pose failed.
                if (rearEdits == 0 || stairEdits == 0 || photos != 2 ||
                    closeBuilds == 0 || rejectedEdits == 0 || rejectedFallbacks == 0)
                    throw new InvalidOperationException($"Stair-lane coverage incomplete: opposite walls={rearEdits}, solid stairs={stairEdits}, photos={photos}, placeable near={closeBuilds}, unavailable near={rejectedEdits}, farther fallbacks={rejectedFallbacks}");
                return $"PASS native stair-lane preview/edit matrix: {samples} real controller samples; {rearEdits} opposite-wall and {stairEdits} solid-stair edit selections; zero rear wall planes or rear edit anchors; raw shoulder ray rear hits={rearHits}; all {closeBuilds} placeable near faces selected in level views, {rejectedEdits} unavailable near faces, {rejectedFallbacks} farther previews. Three source stair edits, six tile depths, two lateral positions, three heights, five pitches, existing/empty front slots, paired flat/stair X/Z controls. Photo layout approximation; Fortnite threshold parity unverified.\n" + string.Join("\n", photoHashes);
            }
            finally
            {
                // The restore runs whether the sweep passes or throws. The world snapshot is
                // applied last and then reconciled and synced, so visuals and colliders match the
                // restored pieces.
                controller.StowTools();
                ToolCameraRig.ThirdPersonEnabled = wasThird;
                for (int i=0;i<bodies.Length;i++) { bodies[i].position = startBodies[i]; bodies[i].transform.position = startBodies[i]; }
                cameraTrans.SetPositionAndRotation(cameraStart.position, cameraStart.rotation);
                if (!session.World.ApplySnapshot(restore, out string failed)) throw new InvalidOperationException(failed);
                session.Reconcile(); Physics.SyncTransforms();
            }
        }
    }
}
