/*
 * Runs in-engine regression checks on build aiming and edit targeting. Each check throws
 * InvalidOperationException on the first failed expectation, and a full pass returns a summary
 * string with counts. Each check spawns piece visuals through PieceVisuals.Create, calls
 * Physics.SyncTransforms so raycasts see the new colliders, then casts rays and compares
 * BuildAimQuery's logical selection, its physical raycast and CanEdit with each other and with
 * BuildAimGeometry intersections. Run covers the sampled surfaces, then the turning-stair wall
 * checks, then a comparison of full and index-bounded lookups in a large world. RunOverlaps
 * separately drives an EditSurface and a throwaway BuildWorld through overlapping pieces. Spawned
 * objects are torn down in finally blocks, mostly through DestroyFixture, followed by another
 * SyncTransforms.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using PeakFortnite.Core;
using UnityEngine;

namespace PeakFortnite.Runtime
{
    /// <summary>
    /// Fixtures for build aim and edit targeting.  They create temporary native
    /// meshes and authority pieces.
    /// </summary>
    internal static class BuildAimValidation
    {
        /// <summary>
        /// Surface sample in piece-local coordinates, with the cell's minimum corner at zero and
        /// before any rotation; the normal points to the side a ray should approach from.
        /// </summary>
        readonly struct Sample
        {
            internal readonly Vector3 Point;
            internal readonly Vector3 Normal;

            /// <summary>
            /// The normal is normalized here, so callers can pass unscaled directions such as the
            /// ramp's (0, Width, -Height).
            /// </summary>
            internal Sample(Vector3 point, Vector3 normal)
            {
                Point = point;
                Normal = normal.normalized;
            }
        }

        /// <summary>
        /// Every interior sample of every kind and rotation is aimed at from outside along its
        /// normal, with the piece's native visual present, and must select that piece and pass the
        /// host's edit check at the selected point. Destroying each fixture must leave its shared
        /// native collision mesh alive and unchanged. The turning-stair walls and the large-world
        /// lookup follow. It throws on the first failure.
        /// </summary>
        internal static string Run()
        {
            int checks = 0, samples = 0;
            // Shared check for every stage, and passed as an Action to the helper stages, so
            // checks counts assertions across all of them; the first false value throws and stops
            // every later fixture.
            void verify(bool value, string message)
            {
                checks++;
                if (!value) throw new InvalidOperationException("Build aim regression: " + message);
            }
            Vector3 origin = Vector3.up * 3584f;
            const float Cell = 5.12f;
            const float ReachMeters = 12f;
            // The XZ centre of a cell, (2.56, 0, 2.56); samples are turned about this point, not
            // about the cell corner.
            Vector3 reference = new Vector3(Cell, 0f, Cell) * 0.5f;
            foreach (PieceKind kind in new[] { PieceKind.Wall, PieceKind.Floor, PieceKind.Ramp, PieceKind.Roof })
            {
                for (int rotation = 0; rotation < 4; rotation++)
                {
                    string fixture = kind + " r" + rotation;
                    // Only this one piece is offered to Logical below, so the test is that each
                    // ray still finds it, not that it beats neighbours.
                    BuildPiece piece = new BuildPiece
                    {
                        Id = 847000 + (int)kind * 4 + rotation, OwnerId = 1, Health = 100, MaxHealth = 100,
                        Spec = new PieceSpec(new GridCell(), kind, rotation, BuildMaterial.Wood, -1, false),
                    };
                    // Samples are turned about the cell centre, as the piece is.
                    Quaternion angle = Quaternion.Euler(0f, rotation * 90f, 0f);
                    // Declared outside the try so the finally block can tear down whatever was
                    // created, and so the disposal check after it can read the snapshot.
                    GameObject visual = null;
                    MeshState state = null;
                    try
                    {
                        visual = PieceVisuals.Create(piece, origin, false, true);
                        Mesh native = visual.GetComponent<MeshCollider>().sharedMesh;
                        verify(native != null, fixture + " has no native collision");
                        // Mesh.vertices and Mesh.triangles return copies, so these arrays stay a
                        // fixed snapshot that the live mesh is compared with after disposal.
                        state = new MeshState { Mesh = native, Vertices = native.vertices, Triangles = native.triangles };
                        // Without this sync the collider created a moment ago would not be visible
                        // to the physics queries.
                        Physics.SyncTransforms();
                        foreach (Sample sample in Samples(kind))
                        {
                            // Turns the local sample about the cell centre and moves it to the
                            // origin; e.g. at rotation 1 a floor sample at (0.32, 0, 0.32) is
                            // (-2.24, 0, -2.24) from the centre, turns to (-2.24, 0, 2.24) and
                            // lands at (0.32, 0, 4.80) above the origin.
                            Vector3 point = origin + reference + angle * (sample.Point - reference);
                            // The eye sits 2 m out along the rotated normal, well inside the 12 m
                            // reach, so the ray meets the point head-on from the outer side.
                            Vector3 eye = point + angle * sample.Normal * 2f;
                            Ray ray = new Ray(eye, (point - eye).normalized);
                            // Logical must report a hit and it must be this piece; the anchor it
                            // returns is what the host check on the next call is given.
                            verify(BuildAimQuery.Logical(new[] { piece }, origin, ReachMeters, ray, null,
                                out BuildPiece selected, out Vector3 anchor) && selected.Id == piece.Id,
                                fixture + " lost its own surface at " + sample.Point);
                            // Passes the same eye and Logical's anchor, so selection and the
                            // host's edit check are tested against each other at one point.
                            verify(BuildAimQuery.CanEdit(piece.Spec, origin, ReachMeters, eye, anchor, piece.Id),
                                fixture + " host refused the selected anchor at " + sample.Point);
                            samples++;
                        }
                    }
                    finally
                    {
                        // Runs even when a verify throws, so a failing fixture's objects don't
                        // leak into later ones; the sync then drops the destroyed collider from
                        // queries.
                        DestroyFixture(visual);
                        Physics.SyncTransforms();
                    }
                    // A destroyed UnityEngine.Object compares equal to null, so this catches the
                    // shared collision mesh being destroyed as well as its vertex or triangle data
                    // changing.
                    verify(state.Mesh != null && state.Mesh.vertices.SequenceEqual(state.Vertices) &&
                        state.Mesh.triangles.SequenceEqual(state.Triangles),
                        fixture + " fixture disposal destroyed or changed shared native collision");
                }
            }
            // Both helper stages use the same verify, so their assertions are already in checks
            // when it is reported below.
            int wallSelections = ValidateWallAcrossTurningStair(origin, verify);
            string largeWorld = VerifyLargeWorldTargeting(verify);
            // On a pass samples is 928: per rotation 64 wall, 64 floor, 64 ramp and 40 roof
            // samples, times four rotations.
            return "PASS build aim: " + checks + " checks; " + samples + " surface samples over four kinds and rotations; "
                + wallSelections + " walls selected across turning stairs. " + largeWorld;
        }

        /// <summary>
        /// Compares an unbounded Logical scan with one that is also given the piece dictionary,
        /// over a thousand far-away filler pieces, and requires the same piece and exactly the same
        /// hit point from both; it then times both paths and only reports the medians, without
        /// asserting on them.
        /// </summary>
        private static string VerifyLargeWorldTargeting(Action<bool, string> verify)
        {
            Vector3 origin = Vector3.up * 4096f;
            const float Cell = 5.12f;
            const float ReachMeters = 12f;
            BuildPiece floor = new BuildPiece
                { Id = 1, Spec = new PieceSpec(new GridCell(), PieceKind.Floor, 0, BuildMaterial.Wood, -1, false) };
            BuildPiece ramp = new BuildPiece
                { Id = 2, Spec = new PieceSpec(new GridCell(), PieceKind.Ramp, 0, BuildMaterial.Metal, -1, false) };
            BuildPiece boundary = new BuildPiece
                { Id = 3, Spec = new PieceSpec(new GridCell(-2, 0, -1), PieceKind.Floor, 0, BuildMaterial.Brick, -1, false) };
            BuildPiece outside = new BuildPiece
                { Id = 4, Spec = new PieceSpec(new GridCell(50, 0, 50), PieceKind.Wall, 0, BuildMaterial.Wood, -1, false) };
            // Capacity 1004 is the thousand fillers plus first, second, boundary and outside.
            Dictionary<int, BuildPiece> index = new Dictionary<int, BuildPiece>(1004);
            // Drops straight down at mid-cell x and z = 6.67e-05; by the ramp slope Samples uses
            // (y = z * Height / Width) a rotation-0 ramp there is only about 5.0e-05 m above the
            // floor, so floor and ramp nearly tie.
            Ray nearTie = new Ray(origin + new Vector3(Cell * 0.5f, 1f, 6.67e-05f), Vector3.down);

            // Rebuilds the index with first added before the fillers and second after them; the
            // calls below swap floor and ramp, and each comparison expects the one added first to
            // win.
            void Populate(BuildPiece first, BuildPiece second)
            {
                index.Clear();
                index.Add(first.Id, first);
                for (int i = 0; i < 1000; i++)
                {
                    // Fillers land in cells x 60..84, y 0..7 and z 65..104 (i = 999 gives (84, 7,
                    // 104)), far from cell zero and from outside at (50, 0, 50); kind, rotation
                    // and material cycle with i.
                    BuildPiece filler = new BuildPiece
                    {
                        Id = 100 + i,
                        Spec = new PieceSpec(new GridCell((i % 25) + 60, i / 125, (i / 25) + 65),
                            (PieceKind)(i % 4), i % 4, (BuildMaterial)(i % 3), -1, false),
                    };
                    index.Add(filler.Id, filler);
                }
                index.Add(second.Id, second);
                index.Add(boundary.Id, boundary);
                index.Add(outside.Id, outside);
            }
            // Casts the same ray once without and once with the index as the trailing argument;
            // Vector3.Equals compares components exactly, unlike ==, so any drift in the hit point
            // fails.
            void Compare(Ray ray, int expectedId, string description)
            {
                bool full = BuildAimQuery.Logical(index.Values, origin, ReachMeters, ray, null, out BuildPiece fullHit,
                    out Vector3 fullPoint);
                bool bounded = BuildAimQuery.Logical(index.Values, origin, ReachMeters, ray, null, out BuildPiece boundedHit,
                    out Vector3 boundedPoint, null, index);
                verify(full && bounded && fullHit.Id == expectedId && boundedHit.Id == expectedId &&
                    fullPoint.Equals(boundedPoint), "large world targeting changed " + description);
            }
            // Timing only: each run turns Stopwatch ticks into milliseconds per query over 48
            // queries, e.g. a 24 ms batch gives 0.5 ms, and the middle of the three sorted runs is
            // returned as the median.
            double Measure(bool bounded)
            {
                const int Queries = 48;
                const int Runs = 3;
                double[] samples = new double[Runs];
                for (int run = 0; run < Runs; run++)
                {
                    long start = Stopwatch.GetTimestamp();
                    for (int i = 0; i < Queries; i++)
                        BuildAimQuery.Logical(index.Values, origin, ReachMeters, nearTie, null, out _,
                            out _, null, bounded ? index : null);
                    samples[run] = (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency / Queries;
                }
                Array.Sort(samples);
                return samples[Runs / 2];
            }

            Populate(floor, ramp);
            Compare(nearTie, floor.Id, "the original floor-first near tie");
            Populate(ramp, floor);
            Compare(nearTie, ramp.Id, "the original ramp-first near tie");
            // Starts on x = -5.12, a whole-cell line on the negative side, so both lookups must
            // settle the shared boundary on the floor at cell (-2, 0, -1).
            Compare(new Ray(origin + new Vector3(-Cell, 1f, -Cell * 0.5f), Vector3.down), boundary.Id,
                "the negative shared cell boundary");
            // A bare tagged box carrying outside's id, 2 m along a forward ray from 2 m above the
            // origin; outside's logical cell (50, 0, 50) is nowhere near it, so the bounded lookup
            // must still honour a physical hit its cells would not suggest.
            GameObject physical = new GameObject("Private physical hit outside its logical cell");
            try
            {
                Ray ray = new Ray(origin + Vector3.up * 2f, Vector3.forward);
                physical.transform.position = ray.GetPoint(2f);
                physical.AddComponent<BuildPieceTag>().PieceId = outside.Id;
                physical.AddComponent<BoxCollider>().size = Vector3.one * 0.25f;
                Physics.SyncTransforms();
                Compare(ray, outside.Id, "the physical hit outside its logical cell");
            }
            finally
            {
                // DestroyImmediate, not Destroy, so the box is gone before the sync and the timing
                // runs that follow.
                UnityEngine.Object.DestroyImmediate(physical);
                Physics.SyncTransforms();
            }
            // Measure runs after the last Populate, so both timings use the ramp-first index of
            // 1004 pieces.
            double scan = Measure(false), bounded = Measure(true);
            return string.Format("Large world ({0:N0} pieces): {1:F3} ms full scan, {2:F3} ms cell-bounded ",
                index.Count, scan, bounded) + "per native query, medians of three 48-query batches.";
        }

        /// <summary>
        /// Builds 48 fixtures: three kinds, four rotations, two sides, and centred or shoulder
        /// rays. Each places a receiver and a support behind it in a fresh BuildWorld, builds
        /// visuals from copies with fixed ids, and searches a grid of rays for two routes. One
        /// route hits the receiver physically; the other passes through its opening to the support.
        /// The solid route checks that the foreground blocks an edit of the rear piece. The opening
        /// route checks that selection does not depend on list order and agrees with CanEdit and
        /// the EditSurface grid, that one commit changes only the selected piece, and that the
        /// receiver is reselected once the rear visual is hidden.
        /// </summary>
        internal static string RunOverlaps(BuildSession session)
        {
            GridCell cell = new GridCell(402, 801, 403);
            Vector3 targetCenter = session.Origin + PieceVisuals.CellPosition(cell);
            const float Cell = 5.12f, Height = 3.84f;
            Vector3 semiReference = new Vector3(Cell, 0f, Cell) * 0.5f;
            int validFixtures = 0, selectedFixtures = 0, foregroundSelections = 0, reselectedFixtures = 0;
            int committedFixtures = 0;
            // One EditSurface serves every fixture; the using block disposes it whether all
            // fixtures pass or one throws.
            using (EditSurface grid = new EditSurface(session))
            {
                foreach ((PieceKind kind, int mask) in new[]
                {
                    (PieceKind.Wall, 495), (PieceKind.Floor, 7),
                    (PieceKind.Roof, 1),
                })
                {
                    for (int rotation = 0; rotation < 4; rotation++)
                    {
                        foreach (int side in new[] { -1, 1 })
                        {
                            foreach (bool shoulder in new[] { false, true })
                            {
                                Quaternion rot = Quaternion.Euler(0f, rotation * 90f, 0f);
                                bool roof = kind == PieceKind.Roof;
                                // Floors face up and the other kinds face the rotated forward
                                // axis; side picks which side of that normal the rays come from.
                                Vector3 normal = rot * (kind == PieceKind.Floor ? Vector3.up : Vector3.forward);
                                Vector3 otherSide = -side * normal;
                                PieceSpec receiverSpec = new PieceSpec(cell, kind, rotation, BuildMaterial.Wood, mask, false) { Grounded = true };
                                // Moves the support one cell away from the viewer's side, behind
                                // the receiver; e.g. a rotation 1 wall has normal about (1, 0, 0),
                                // so side 1 puts the support at cell.X - 1. A roof seen from side
                                // 1 keeps its support in its own cell.
                                Vector3 supportDirection = roof && side > 0 ? Vector3.zero : otherSide;
                                // RoundToInt turns the rotated unit axis, whose components carry
                                // small float error, into an exact -1, 0 or 1 cell step.
                                GridCell supportCell = new GridCell(cell.X + Mathf.RoundToInt(supportDirection.x),
                                    cell.Y + Mathf.RoundToInt(supportDirection.y),
                                    cell.Z + Mathf.RoundToInt(supportDirection.z));
                                PieceKind supportKind = kind == PieceKind.Floor ? PieceKind.Floor : PieceKind.Wall;
                                PieceSpec supportSpec = new PieceSpec(supportCell, supportKind, rotation, BuildMaterial.Wood, -1, false) { Grounded = true };
                                // A new world per fixture with support checks off, so both pieces
                                // place freely and the commit below cannot reach other fixtures.
                                BuildWorld fixtureWorld = new BuildWorld(new WorldOptions { RequireSupport = false });
                                bool receiverAccepted = fixtureWorld.TryPlace(1, receiverSpec, out BuildPiece receiver,
                                    out string receiverRejection);
                                bool supportAccepted = fixtureWorld.TryPlace(1, supportSpec, out BuildPiece support,
                                    out string supportRejection);
                                string fixture = kind + "/" + rotation + "/" + side + "/" + (shoulder ? "shoulder" : "center");
                                void verifyFixture(bool value, string message)
                                {
                                    if (!value) throw new InvalidOperationException("Edit overlap " + fixture + ": " + message);
                                }
                                verifyFixture(receiverAccepted && supportAccepted,
                                    "world setup failed (" + receiverRejection + ", " + supportRejection + ")");
                                // Visuals and logical queries use these renamed copies, while the
                                // commit below goes to the world's own receiver or support under
                                // its world id.
                                BuildPiece selectedFixture = receiver.Copy();
                                selectedFixture.Id = 846001;
                                BuildPiece supportFixture = support.Copy();
                                supportFixture.Id = 846002;
                                GameObject selectedVisual = null, supportVisual = null;
                                try
                                {
                                    selectedVisual = PieceVisuals.Create(selectedFixture, session.Origin, false, true);
                                    supportVisual = PieceVisuals.Create(supportFixture, session.Origin, false, true);
                                    Physics.SyncTransforms();
                                    bool openingWasValid = false, solidWasValid = false;
                                    // Scans up to 9 by 9 targets and stops once both routes are
                                    // found; the check after the loop fails the fixture if either
                                    // is missing.
                                    for (int across = 1; across < 10 && !(openingWasValid && solidWasValid); across++)
                                    for (int along = 1; along < 10 && !(openingWasValid && solidWasValid); along++)
                                    {
                                        // Roof targets lie on the mid-cell line at up to 0.45 of
                                        // the height, wall targets on the local z = 0 plane and
                                        // floor targets on y = 0, at tenth-of-cell steps.
                                        Vector3 target = roof
                                            ? new Vector3(along * Cell / 10f, Height * across / 20f, Cell * 0.5f)
                                            : kind == PieceKind.Wall ? new Vector3(along * Cell / 10f, Height * across / 10f, 0f)
                                            : new Vector3(along * Cell / 10f, 0f, across * Cell / 10f);
                                        Vector3 rotated = targetCenter + semiReference + rot * (target - semiReference);
                                        // The viewer stands 2.55 m out, or 3.584 m for roofs, on
                                        // the chosen side; a shoulder viewer steps another 2.6 m
                                        // out and 0.62 m sideways, so its ray arrives obliquely.
                                        Vector3 desired = rotated + normal * (side * (roof ? Cell * .7f : 2.55f));
                                        Vector3 origin = shoulder
                                            ? desired + normal * (side * 2.6f) + rot * Vector3.right * .62f
                                            : desired;
                                        Ray ray = new Ray(origin, (rotated - origin).normalized);
                                        // Targets the physical raycast misses are skipped without
                                        // failing.
                                        if (!BuildAimQuery.Physical(ray, null, session.Reach, out RaycastHit hit)) continue;
                                        // 0 when no BuildPieceTag is found above the hit collider,
                                        // which matches neither fixture id.
                                        int raySelected = hit.collider.GetComponentInParent<BuildPieceTag>()?.PieceId ?? 0;
                                        // Solid route: the first physical hit is the receiver.
                                        // With the support listed first, Logical must still pick
                                        // the receiver, and if the ray's line also meets the
                                        // support's logical shape, the host must refuse editing
                                        // the support at that far point.
                                        if (!solidWasValid && raySelected == selectedFixture.Id)
                                        {
                                            verifyFixture(BuildAimQuery.Logical(new[] { supportFixture, selectedFixture },
                                                session.Origin, session.Reach, ray, null, out BuildPiece solid, out _) &&
                                                solid.Id == selectedFixture.Id, "solid foreground lost its own edit target");
                                            if (BuildAimGeometry.Intersect(supportSpec, ToNumerics(session.Origin), Cell, Height,
                                                ToNumerics(origin), ToNumerics(ray.direction), out System.Numerics.Vector3 solidGap, out float solidDistance))
                                            {
                                                verifyFixture(!BuildAimQuery.CanEdit(supportSpec, session.Origin, session.Reach,
                                                    origin, new Vector3(solidGap.X, solidGap.Y, solidGap.Z), supportFixture.Id),
                                                    "foreground solid allowed an obstructed far edit");
                                            }
                                            solidWasValid = true;
                                            validFixtures++;
                                        }
                                        // Require the receiver to be strictly nearer than the physical hit
                                        // so a touching boundary tie is skipped.
                                        if (!openingWasValid && raySelected == supportFixture.Id &&
                                            BuildAimGeometry.Intersect(receiverSpec, ToNumerics(session.Origin), Cell,
                                            Height, ToNumerics(origin), ToNumerics(ray.direction), out System.Numerics.Vector3 openingGap,
                                            out float openingDistance) &&
                                            openingDistance + .025f < hit.distance &&
                                            BuildAimQuery.CanEdit(supportSpec, session.Origin, session.Reach,
                                                desired, hit.point, supportFixture.Id))
                                        {
                                            // Reached only when the receiver's logical surface
                                            // lies in front of a physical support hit and the host
                                            // accepts that support point. Either piece may win,
                                            // but the same one must win in both list orders.
                                            verifyFixture(BuildAimQuery.Logical(new[] { selectedFixture, supportFixture },
                                                session.Origin, session.Reach, ray, null, out BuildPiece selectedHit,
                                                out Vector3 selectionPoint), "both targets disappeared from a clear opening");
                                            verifyFixture(BuildAimQuery.Logical(new[] { supportFixture, selectedFixture },
                                                session.Origin, session.Reach, ray, null, out BuildPiece reversedHit,
                                                out _) && reversedHit.Id == selectedHit.Id,
                                                "changing iteration order changes the piece selected");
                                            // The host must accept the winner at the point Logical
                                            // returned, seen from the same viewer.
                                            verifyFixture(BuildAimQuery.CanEdit(selectedHit.Spec, session.Origin, session.Reach,
                                                desired, selectionPoint, selectedHit.Id),
                                                "selected target and host anchor disagree");
                                            // Opening the grid on the winner must adopt that
                                            // piece's current edit mask.
                                            grid.Begin(selectedHit);
                                            verifyFixture(grid.Active && grid.Mask == selectedHit.Spec.EditMask,
                                                "selected piece did not open its own grid");
                                            // Roof grids are probed with rays from the same viewer
                                            // at the cell centre raised to the upper and the lower
                                            // surface offset, and one accepting ray is enough;
                                            // other kinds reuse the opening ray.
                                            if (selectedHit.Spec.Kind == PieceKind.Roof)
                                            {
                                                bool projectableRoofSurface = false;
                                                foreach (bool lowerFace in new[] { false, true })
                                                {
                                                    float localY = EditGridProjection.SurfaceOffset(
                                                        PieceKind.Roof, lowerFace).Y;
                                                    Vector3 roofTarget = targetCenter + semiReference +
                                                        Vector3.up * localY;
                                                    projectableRoofSurface |= grid.TryGetCell(
                                                        new Ray(origin, (roofTarget - origin).normalized),
                                                        desired, out _);
                                                }
                                                verifyFixture(projectableRoofSurface,
                                                    "selected cone grid cannot be reached from the same viewpoint");
                                            }
                                            else
                                            {
                                                verifyFixture(grid.TryGetCell(ray, desired, out _),
                                                    "selected grid does not accept the aim through the opening");
                                            }
                                            // The finally block calls End again, which also covers
                                            // fixtures that throw between Begin and here.
                                            grid.End();
                                            selectedFixtures++;
                                            if (selectedHit.Id == selectedFixture.Id) foregroundSelections++;

                                            // Maps the winning copy back to the world piece it was
                                            // made from; the other world piece must stay as it
                                            // was.
                                            BuildPiece pieceToEdit = selectedHit.Id == selectedFixture.Id
                                                ? receiver : support;
                                            BuildPiece unchanged = selectedHit.Id == selectedFixture.Id
                                                ? support : receiver;
                                            // Snapshots taken before the commit: the other piece's
                                            // spec and the edited piece's geometry version.
                                            PieceSpec beforeUnchanged = unchanged.Spec.Copy();
                                            int beforeVersion = pieceToEdit.GeometryVersion;
                                            // A receiver winner gets the mask of a fresh same-kind
                                            // spec built with -1; a support winner gets 7 for
                                            // floors or 495 for walls, the values the receivers
                                            // were given.
                                            int complementMask = selectedHit.Id == selectedFixture.Id
                                                ? new PieceSpec(cell, kind, rotation, BuildMaterial.Wood, -1, false).EditMask
                                                : supportKind == PieceKind.Floor ? 7 : 495;
                                            PieceSpec candidate = pieceToEdit.Spec.Copy();
                                            candidate.EditMask = complementMask;
                                            verifyFixture(SourceBuildingAssets.TryResolve(candidate, out _),
                                                "fixture edit has no source definition");
                                            // Commits as owner 1; the check after it needs the new
                                            // mask, a geometry version exactly one higher, and the
                                            // other piece still matching its snapshot.
                                            verifyFixture(fixtureWorld.TryEdit(1, pieceToEdit.Id, complementMask, true,
                                                out string editRejection), "isolated authority commit rejected: " + editRejection);
                                            verifyFixture(pieceToEdit.Spec.EditMask == complementMask &&
                                                    pieceToEdit.GeometryVersion == beforeVersion + 1 &&
                                                    PieceGeometry.Matches(unchanged, beforeUnchanged, 0),
                                                "commit changed a different piece");
                                            committedFixtures++;

                                            // Hide the rear target, then require the foreground piece to be
                                            // reselected through its opening.
                                            supportVisual.SetActive(false);
                                            // Without the sync the deactivated support collider
                                            // could still answer the query below.
                                            Physics.SyncTransforms();
                                            verifyFixture(BuildAimQuery.Logical(new[] { selectedFixture }, session.Origin,
                                                session.Reach, ray, null, out BuildPiece reselected, out _) &&
                                                reselected.Id == selectedFixture.Id,
                                                "edited piece could not be reselected through its opening with the rear target absent");
                                            // Restored because the search may continue for a solid
                                            // route, which needs the support back in place.
                                            supportVisual.SetActive(true);
                                            Physics.SyncTransforms();
                                            openingWasValid = true;
                                            reselectedFixtures++;
                                        }
                                    }
                                    // On a pass each fixture adds exactly one to validFixtures,
                                    // selectedFixtures, reselectedFixtures and committedFixtures,
                                    // so all four report 48.
                                    verifyFixture(solidWasValid && openingWasValid,
                                        "fixture must find both an open and a solid route ("
                                        + "opening=" + openingWasValid + ", solid=" + solidWasValid + ")");
                                }
                                finally
                                {
                                    // Runs after a throw as well, so no grid stays open and no
                                    // visual survives into the next fixture.
                                    grid.End();
                                    DestroyFixture(selectedVisual);
                                    DestroyFixture(supportVisual);
                                    Physics.SyncTransforms();
                                }
                            }
                        }
                    }
                }

                return "PASS edit overlap matrix: " + selectedFixtures + " openings with two valid targets (" +
                    foregroundSelections + " foreground edit surfaces selected), " +
                    validFixtures + " real foreground controls, " + reselectedFixtures + " isolated reselects, " +
                    committedFixtures + " isolated authority commits; native meshes, four rotations, both sides, " +
                    "centered and shoulder rays";
            }
        }

        /// <summary>
        /// For three edited ramp routes and four rotations, stands a wall turned half a turn in the
        /// same cell and casts a 5 by 5 grid of forward rays from just inside the cell. A ray that
        /// physically hits the wall while the stair's logical shape lies strictly in front must
        /// select the wall in both list orders, with a host-accepted anchor. A ray that physically
        /// hits the stair must select the stair. Every route and rotation needs a wall case and the
        /// whole stage at least one stair case, so a pass returns 12.
        /// </summary>
        private static int ValidateWallAcrossTurningStair(Vector3 origin, Action<bool, string> verify)
        {
            int wallSelections = 0, stairSelections = 0;
            const float Cell = 5.12f, Height = 3.84f;
            const float ReachMeters = 12f;
            Vector3 reference = new Vector3(Cell, 0f, Cell) * 0.5f;
            (int key, int code)[] sourceRoutes =
            {
                (13, 1665),
                (14, 1224),
                (15, 1697),
            };
            foreach ((int key, int code) in sourceRoutes) for (int rotation = 0; rotation < 4; rotation++)
            {
                // The ids repeat each iteration; the finally block removes the previous visuals
                // before new ones are built.
                BuildPiece stair = new BuildPiece
                {
                    Id = 840000, OwnerId = 1, Health = 100, MaxHealth = 100,
                    Spec = new PieceSpec(new GridCell(), PieceKind.Ramp, rotation, BuildMaterial.Wood, key, false)
                    { EditCode = code },
                };
                // (rotation + 2) % 4 turns the wall half a turn against the stair; e.g. stair
                // rotation 3 gives wall rotation 1.
                BuildPiece wall = new BuildPiece
                {
                    Id = 840001, OwnerId = 1, Health = 100, MaxHealth = 100,
                    Spec = new PieceSpec(new GridCell(), PieceKind.Wall, ((rotation + 2) % 4),
                        BuildMaterial.Wood, -1, false),
                };
                GameObject stairVisual = null, wallVisual = null;
                try
                {
                    stairVisual = PieceVisuals.Create(stair, origin, false, true);
                    wallVisual = PieceVisuals.Create(wall, origin, false, true);
                    Physics.SyncTransforms();
                    Quaternion angle = Quaternion.Euler(0f, rotation * 90f, 0f);
                    bool accepted = false, staircaseHit = false;
                    foreach (float along in new[] { .15f, .3f, .5f, .7f, .85f })
                    foreach (float up in new[] { .25f, .4f, .55f, .7f, .85f })
                    {
                        // The viewer starts 0.12 of a cell in from the local z = 0 side, at the
                        // listed fractions along and up, and looks along the rotated forward axis
                        // across the cell.
                        Vector3 desired = origin + reference + angle * (new Vector3(Cell * along,
                            Height * up, Cell * .12f) - reference);
                        Ray ray = new Ray(desired, angle * Vector3.forward);
                        if (!BuildAimQuery.Physical(ray, null, ReachMeters, out RaycastHit hit)) continue;
                        int selected = hit.collider.GetComponentInParent<BuildPieceTag>()?.PieceId ?? 0;
                        // Takes at most one wall case per route and rotation; the 0.025 m margin
                        // skips rays where the stair's logical surface only touches the physical
                        // hit.
                        if (!accepted && selected == wall.Id && BuildAimGeometry.Intersect(stair.Spec, ToNumerics(origin), Cell, Height,
                            ToNumerics(desired), ToNumerics(ray.direction), out _, out float stairDistance) && stairDistance + .025f < hit.distance)
                        {
                            BuildPiece[] again = { stair, wall };
                            verify(BuildAimQuery.Logical(again, origin, ReachMeters, ray, null,
                                out BuildPiece selectedWall, out Vector3 wallAnchor) && selectedWall.Id == wall.Id,
                                "a visible wall across a turning stair wins over the absent straight slope");
                            verify(BuildAimQuery.Logical(new[] { wall, stair }, origin, ReachMeters, ray, null,
                                out BuildPiece reverse, out Vector3 reverseAnchor) && reverse.Id == wall.Id,
                                "turning stair cannot steal the wall in reverse enumeration order");
                            verify(BuildAimQuery.CanEdit(wall.Spec, origin, ReachMeters, desired, wallAnchor, wall.Id),
                                "host accepts the visible wall anchor across a turning stair");
                            accepted = true;
                            wallSelections++;
                        }
                        // Checked apart from the wall case: the first physical stair hit per route
                        // and rotation must also win logically.
                        if (!staircaseHit && selected == stair.Id)
                        {
                            verify(BuildAimQuery.Logical(new[] { wall, stair }, origin, ReachMeters,
                                ray, null, out BuildPiece selectedStair, out _) && selectedStair.Id == stair.Id,
                                "a real turning stair surface still takes the edit when it blocks the wall");
                            staircaseHit = true;
                            stairSelections++;
                        }
                    }
                    verify(accepted, "no clear opposite wall ray across source route " + code + " at rotation " + rotation);
                }
                finally { DestroyFixture(stairVisual); DestroyFixture(wallVisual); Physics.SyncTransforms(); }
            }
            // Required over the whole stage, not per route and rotation.
            verify(stairSelections > 0, "turning stair fixture must also exercise real foreground collision");
            return wallSelections;
        }

        /// <summary>
        /// Copies components for BuildAimGeometry, which takes System.Numerics vectors.
        /// </summary>
        private static System.Numerics.Vector3 ToNumerics(Vector3 value)
        {
            return new System.Numerics.Vector3(value.x, value.y, value.z);
        }

        /// <summary>
        /// Yields piece-local surface samples: 40 for a roof and 64 for each other kind.
        /// </summary>
        private static IEnumerable<Sample> Samples(PieceKind kind)
        {
            const float Width = 5.12f, Height = 3.84f;
            if (kind == PieceKind.Roof)
            {
                Vector3[] corners =
                {
                    Vector3.zero, new Vector3(Width, 0f, 0f),
                    new Vector3(Width, 0f, Width), new Vector3(0f, 0f, Width),
                };
                // The apex is centred at half the height; each base edge with the apex forms one
                // of four triangular faces.
                Vector3 topVertex = new Vector3(Width * 0.5f, Height * 0.5f, Width * 0.5f);
                for (int edge = 0; edge < 4; edge++)
                {
                    // Per face, alongSample 1..4 with rampSample 1..(5 - alongSample) yields 4 + 3
                    // + 2 + 1 = 10 samples; e.g. 1 and 4 weigh the edge and apex directions by 1/6
                    // and 4/6, 5/6 in total, so no sample reaches the face border.
                    Vector3 a = corners[edge], b = corners[(edge + 1) % 4];
                    // The cross product of the two edge vectors is the face normal; the flip makes
                    // it point upward, out of the roof.
                    Vector3 normal = Vector3.Cross(topVertex - a, b - a).normalized;
                    if (normal.y < 0f) normal = -normal;
                    // Stay strictly inside each roof face rather than on its
                    // shared boundaries.
                    for (int alongSample = 1; alongSample < 5; alongSample++)
                        for (int rampSample = 1; rampSample < 6 - alongSample; rampSample++)
                            yield return new Sample(a + (b - a) * (alongSample / 6f) +
                                (topVertex - a) * (rampSample / 6f), normal);
                }
                // Roofs end here; the other kinds fall through to the 8 by 8 grid.
                yield break;
            }
            for (int along = 0; along < 8; along++)
                for (int across = 0; across < 8; across++)
                {
                    // Cell-centred fractions from 1/16 to 15/16, so no sample lies on an edge.
                    float a = (along + 0.5f) / 8f, b = (across + 0.5f) / 8f;
                    if (kind == PieceKind.Wall)
                        yield return new Sample(new Vector3(a * Width, b * Height, 0f), Vector3.forward);
                    else if (kind == PieceKind.Floor)
                        yield return new Sample(new Vector3(a * Width, 0f, b * Width), Vector3.up);
                    else
                    {
                        // Ramp samples follow y = b * Height, z = b * Width; the normal (0, Width,
                        // -Height) has zero dot product with the slope direction (0, Height,
                        // Width), so it is perpendicular to the slope and points up and toward -z.
                        yield return new Sample(new Vector3(a * Width, b * Height, b * Width),
                            new Vector3(0f, Width, -Height));
                    }
                }
        }
        /// <summary>
        /// Detaches meshes before destroying them, so no collider or filter is left pointing at a
        /// destroyed mesh, then destroys the root at once so the following SyncTransforms no longer
        /// sees it.
        /// </summary>
        private static void DestroyFixture(GameObject root)
        {
            if (root == null) return;
            // Searches inactive children too; every object a lifetime lists in Owned is destroyed
            // and the list is emptied.
            foreach (var lifetime in root.GetComponentsInChildren<ImportedModelLifetime>(true))
            {
                foreach (var collider in lifetime.GetComponentsInChildren<MeshCollider>(true)) collider.sharedMesh = null;
                foreach (var filter in lifetime.GetComponentsInChildren<MeshFilter>(true)) filter.sharedMesh = null;
                foreach (UnityEngine.Object owned in lifetime.Owned) if (owned != null) UnityEngine.Object.DestroyImmediate(owned);
                lifetime.Owned.Clear();
            }
            // Only meshes listed by a lifetime component are destroyed here; any other mesh is
            // merely detached.
            PieceMeshLifetime native = root.GetComponent<PieceMeshLifetime>();
            if (native != null)
            {
                MeshCollider collider = root.GetComponent<MeshCollider>();
                if (collider != null) collider.sharedMesh = null;
                MeshFilter filter = root.GetComponent<MeshFilter>();
                if (filter != null) filter.sharedMesh = null;
                if (native.DisplayMesh != null) UnityEngine.Object.DestroyImmediate(native.DisplayMesh);
                // Display and collision can be the same mesh, so the collision mesh is destroyed
                // only when it is a different object.
                if (native.CollisionMesh != null && native.CollisionMesh != native.DisplayMesh)
                    UnityEngine.Object.DestroyImmediate(native.CollisionMesh);
                native.DisplayMesh = native.CollisionMesh = null;
            }
            UnityEngine.Object.DestroyImmediate(root);
        }
        /// <summary>
        /// Snapshot that Run compares against after disposing a fixture.
        /// </summary>
        sealed class MeshState
        {
            internal Mesh Mesh;
            internal Vector3[] Vertices;
            internal int[] Triangles;
        }
    }
}
