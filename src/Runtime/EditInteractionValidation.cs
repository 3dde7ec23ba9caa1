/*
 * Self-test for edit grid cell picking: for each of four piece kinds in four rotations it opens an
 * EditSurface on a throwaway piece, fires rays at every grid cell from both sides, and checks
 * reach limits, a non-finite head, and blocking by a hidden cube collider. Any failed check throws
 * at once. The finally block tears down the surface and cube, then throws if the serialized world
 * snapshot or the session's origin, initialized flag or notice differ from their values at entry.
 */
using UnityEngine;
using PeakFortnite.Core;

namespace PeakFortnite.Runtime;

internal static class EditInteractionValidation
{
    internal static string Run(BuildSession session)
    {
        if (session == null) throw new System.ArgumentNullException(nameof(session));
        // Counters feed the summary string; checks counts every Verify call, including failing
        // ones.
        int checks = 0, visibleCases = 0, rampOriginalMisses = 0;
        void Verify(bool value, string message)
        {
            checks++;
            if (!value) throw new System.InvalidOperationException(
                "Edit grid interaction: " + message);
        }
        System.Numerics.Vector3 N(Vector3 value)
            => new System.Numerics.Vector3(value.x, value.y, value.z);
        // Captured before any edits so the finally block can compare the live world and session
        // against them.
        string snapshot = BuildSerializer.Serialize(session.World.Snapshot());
        var origin = session.Origin;
        bool initialized = session.Initialized;
        string notice = session.Notice;
        // Both start null so the finally block can skip cleanup if creating either one throws.
        GameObject occluder = null;
        EditSurface board = null;
        var pivot = new Vector3(2.56f, 0f, 2.56f);
        // Maps a piece-local point to world space by rotating it about the pivot, half the 5.12
        // footprint, then offsetting by the cell basis; with yaw 90° the local (5.12, 0, 0)
        // rotates about (2.56, 0, 2.56) to (2.56, 0, 0) before basis is added.
        Vector3 World(Vector3 local, Vector3 basis, Quaternion yaw)
            => basis + pivot + yaw * (local - pivot);
        try
        {
            // Small invisible cube, 0.15 units, left inactive until the blocking checks move it
            // between head and target; its tag id differs from the test piece's 998001.
            occluder = GameObject.CreatePrimitive(PrimitiveType.Cube);
            occluder.name = "Private edit grid occluder";
            occluder.GetComponent<MeshRenderer>().enabled = false;
            occluder.transform.localScale = Vector3.one * 0.15f;
            occluder.SetActive(false);
            var tag = occluder.AddComponent<BuildPieceTag>();
            tag.PieceId = 998002;
            board = new EditSurface(session);

            for (int kindIndex = 0; kindIndex < 4; kindIndex++)
            {
                for (int rotation = 0; rotation < 4; rotation++)
                {
                    // A throwaway piece far from the origin; editMask -1 and grounded false are
                    // passed straight to PieceSpec.
                    var spec = new PieceSpec(new GridCell(400, 800, 400),
                        (PieceKind)kindIndex, rotation,
                        BuildMaterial.Wood, editMask: -1, grounded: false);
                    var piece = new BuildPiece { Id = 998001, OwnerId = 1,
                        Spec = spec, Health = 150f, MaxHealth = 150f };
                    board.Begin(piece);
                    Vector3 basis = session.Origin
                        + PieceVisuals.CellPosition(spec.Cell);
                    Quaternion yaw = Quaternion.Euler(0f, 90f * rotation, 0f);
                    // Expresses the real camera position in the piece's unrotated local frame,
                    // inverse yaw about the pivot, so its sign picks the face to sample; without a
                    // camera a fixed local point in front of and above the piece is used.
                    Vector3 camera = MainCamera.instance
                        ? Quaternion.Inverse(yaw)
                            * (MainCamera.instance.transform.position - basis - pivot) + pivot
                        : new Vector3(0f, 4.84f, -1f);
                    bool front = spec.Kind == PieceKind.Wall ? camera.z >= 0f : camera.y >= 0f;
                    System.Numerics.Vector3 so = EditGridProjection.SurfaceOffset(spec.Kind, front);
                    var sampleOffset = new Vector3(so.X, so.Y, so.Z);

                    // Every locked visual cell, from either side.
                    int axis = spec.Kind == PieceKind.Wall ? 3 : 2;
                    for (int z = 0; z < axis; z++)
                        for (int x = 0; x < axis; x++)
                        {
                            foreach (int faceSide in new[] { -1, 1 })
                            {
                            Vector3 centre = World((spec.Kind == PieceKind.Wall
                                ? new Vector3((x + .5f) * 5.12f / axis,
                                    (z + .5f) * 3.84f / axis, 0f)
                                : new Vector3((x + .5f) * 5.12f / axis,
                                    0f, (z + .5f) * 5.12f / axis))
                                + sampleOffset, basis, yaw);
                            Vector3 normal = yaw * (spec.Kind == PieceKind.Wall
                                ? Vector3.forward : Vector3.up);
                            // The head sits 2 units out along the face normal on the chosen side,
                            // and the ray aims back at the cell centre.
                            Vector3 head = centre + normal * faceSide * 2f;
                            var visible = new Ray(head, centre - head);
                            Verify(board.TryGetCell(visible, head, out int cell)
                                && cell == x + z * axis,
                                "visible locked grid cell from either side: "
                                + spec.Kind + "/" + rotation + "/" + faceSide
                                + "/" + x + "/" + z);
                            visibleCases++;
                            }
                        }
                    // Target local (1.28, 0, 3.84) is column 0, row 1 of the 2x2 grid, so the
                    // expected cell is 0 + 1*2 = 2; the first check confirms the ray truly misses
                    // the sloped surface.
                    if (spec.Kind == PieceKind.Ramp)
                    {
                        // A ray through the original sloped surface still
                        // selects its flat stair cell.
                        Vector3 diagonalTarget = World(
                            new Vector3(1.28f, 0f, 3.84f)
                            + sampleOffset, basis, yaw);
                        Vector3 glideHead = World(new Vector3(1.28f, 0.9f, 6.12f),
                            basis, yaw);
                        var fixtureRay = new Ray(glideHead, diagonalTarget - glideHead);
                        Verify(!BuildAimGeometry.Intersect(spec, N(session.Origin),
                                5.12f, 3.84f,
                                N(fixtureRay.origin), N(fixtureRay.direction),
                                out _, out _),
                            "fixture ray must miss the original ramp surface");
                        Verify(board.TryGetCell(fixtureRay, glideHead, out int flatCell)
                            && flatCell == 2,
                            "flat stair drawer stays selectable when the original slope is missed");
                        rampOriginalMisses++;
                    }

                    // Aims at the wall's middle cell or cell 0 of the 2x2 grid, from 2 units
                    // outside the face.
                    Vector3 thru = World((kindIndex == 0
                        ? new Vector3(2.56f, 1.92f, 0f)
                        : new Vector3(1.28f, 0f, 1.28f)) + sampleOffset, basis, yaw);
                    Vector3 n = yaw * (kindIndex == 0 ? Vector3.forward : Vector3.up);
                    Vector3 outside = thru + n * 2f;
                    var near = new Ray(outside, thru - outside);

                    // The head is moved Reach + 1 beyond the start point, Reach + 3 from the
                    // target, so only the reach limit can reject it even though the ray itself
                    // hits.
                    Vector3 beyondReach = outside + n * (session.Reach + 1f);
                    Verify(!board.TryGetCell(near, beyondReach, out _),
                        "camera visibility cannot bypass character reach");
                    Verify(!board.TryGetCell(near, new Vector3(float.NaN, 0f, 0f), out _),
                        "nonfinite head rejected");

                    // Sits midway along the ray; SyncTransforms makes the moved, activated
                    // collider visible to physics queries immediately.
                    occluder.transform.position = (outside + thru) * .5f;
                    tag.PieceId = 998002;
                    tag.Preview = false;
                    occluder.GetComponent<Collider>().isTrigger = false;
                    occluder.SetActive(true);
                    Physics.SyncTransforms();
                    Verify(!board.TryGetCell(near, outside, out _),
                        "actual camera foreground blocks a drawn grid");
                    // The same collider is then re-tagged as the edited piece, then as a preview,
                    // then made a trigger; each of these must stop it blocking.
                    tag.PieceId = piece.Id;
                    Verify(board.TryGetCell(near, outside, out _),
                        "own retained geometry does not block its locked grid");
                    tag.PieceId = 998002; tag.Preview = true;
                    Verify(board.TryGetCell(near, outside, out _),
                        "preview colliders are ignored");
                    tag.Preview = false;
                    occluder.GetComponent<Collider>().isTrigger = true;
                    Verify(board.TryGetCell(near, outside, out _),
                        "trigger colliders do not block editing");
                    occluder.GetComponent<Collider>().isTrigger = false;

                    // The head is moved 3 units to the piece's right and the cube placed midway
                    // between it and the target, off the ray itself, so only a head-to-target
                    // check can catch it.
                    Vector3 sideCamera = outside
                        + yaw * Vector3.right * 3f;
                    occluder.transform.position = (sideCamera + thru) * .5f;
                    Physics.SyncTransforms();
                    Verify(!board.TryGetCell(near, sideCamera, out _),
                        "shoulder-camera clearance cannot bypass a solid on the head path");
                    // With the cube gone, the same offset head must pass.
                    occluder.SetActive(false);
                    Physics.SyncTransforms();
                    Verify(board.TryGetCell(near, sideCamera, out _),
                        "clear shoulder-camera and head paths stay selectable");
                    board.End();
                }
            }
            // Confirms the ramp branch ran once per rotation.
            Verify(rampOriginalMisses == 4,
                "all four ramp rotations exercise the original-slope miss regression");
            return "PASS active edit grid interaction: " + checks + " checks; "
                + visibleCases + " cell/view cases; "
                + rampOriginalMisses + " original-slope misses; camera/head reach and foreground, own-piece/preview/trigger filters; no world/player changes";
        }
        finally
        {
            board?.Dispose();
            // DestroyImmediate removes the cube now, and SyncTransforms drops its collider from
            // physics before the world snapshot is compared.
            if (occluder != null) Object.DestroyImmediate(occluder);
            Physics.SyncTransforms();
            Verify(BuildSerializer.Serialize(session.World.Snapshot()) == snapshot,
                "live world snapshot untouched");
            Verify(session.Origin == origin && session.Initialized == initialized
                && session.Notice == notice, "live session context untouched");
        }
    }
}
