/*
 * Checks, for every wall and ramp shape in three materials and four rotations, that a ray hit on
 * the shape's collision mesh chooses the right layer for a floor or roof placed against it. Each
 * pass places a grounded support in a fresh BuildWorld for placement rules and builds a separate
 * visual at a fixed origin for raycasts. It then probes one point below and one above mid-height
 * and compares the layer from PlacementMath.TryContactLayer with the support's layer, or the layer
 * above it. A plain floor-of-height formula is counted alongside and must disagree on every upper
 * roof probe.
 */
using System;
using PeakFortnite.Core;
using UnityEngine;

namespace PeakFortnite.Runtime
{
    internal static class PlacementContactValidation
    {
        internal static string Run()
        {
            // upperConeMismatches counts upper roof probes where the floor-of-height formula picks
            // a different layer from expectedY.
            int checks = 0, upperConeMismatches = 0;
            var origin = new Vector3(410, 2300, -310);
            // 2 kinds × 3 materials × 4 rotations gives 24 passes, and each pass can add at most
            // one mismatch.
            foreach (var kind in new[] { PieceKind.Wall, PieceKind.Ramp })
            foreach (var material in new[] { BuildMaterial.Wood, BuildMaterial.Brick, BuildMaterial.Metal })
            for (int rotation = 0; rotation < 4; rotation++)
            {
                var supportSpec = new PieceSpec(new GridCell(-2, -1, 3), kind, rotation, material);
                BuildWorld world;
                PieceSpec spec;
                string reason;
                GameObject piece;
                if (!SourceBuildingAssets.TryResolve(supportSpec, out _))
                    throw new Exception("Contact fixture requires original source shape");
                // A new world each pass keeps pieces from earlier passes from affecting CanPlace.
                world = new BuildWorld(null); spec = supportSpec.Copy(); spec.Grounded = true;
                if (!world.TryPlace(1, spec, out _, out reason)) throw new Exception("Contact support setup rejected: " + reason);
                piece = PieceVisuals.Create(new BuildPiece { Id = 2000000, OwnerId = 1, Spec = supportSpec, Health = 100, MaxHealth = 100 },
                                                            origin, false, true);
                try
                {
                    // Syncs the new visual's transform into physics so the Raycast below sees the
                    // collider in place without waiting for a physics step.
                    Physics.SyncTransforms();
                    var mesh = piece.GetComponent<MeshCollider>();
                    if (mesh == null) throw new Exception("Original contact collision unavailable");
                    // Returned hits are in native positions both just below and just
                    // above the midpoint, including points close to the outside slope.
                    foreach (float heightFactor in new[] { 0.25f, 0.75f })
                    {
                        // For a ramp the point lies on the slope: it rises 3.84 over a run of
                        // 5.12, so height factor 0.75 gives (2.56, 2.88, 3.84).
                        var localPoint = kind == PieceKind.Wall
                            ? new Vector3(2.56f, 3.84f * heightFactor, 0)
                            : new Vector3(2.56f, 3.84f * heightFactor, 5.12f * heightFactor);
                        // The ramp normal (0, 5.12, -3.84) is perpendicular to the slope direction
                        // (0, 3.84, 5.12), because 5.12·3.84 − 3.84·5.12 = 0.
                        var localOutside = kind == PieceKind.Wall ? Vector3.back
                            : new Vector3(0f, 5.12f, -3.84f).normalized;
                        var rotationValue = Quaternion.Euler(0f, rotation * 90, 0f);
                        // The source hulls use their own GameObject center, not cell center.
                        var sourceCenter = new Vector3(2.56f, 0f, 2.56f);
                        // Rotates about sourceCenter. With rotation 1 the wall point (2.56, 0.96,
                        // 0) becomes offset (0, 0.96, 2.56) from the piece position.
                        var point = piece.transform.position
                            + sourceCenter + rotationValue * (localPoint - sourceCenter);
                        var outside = rotationValue * localOutside;
                        // The ray starts 2 units outside and runs inward for 4 units, so the
                        // surface is found within 2 units on either side of the computed point.
                        if (!mesh.Raycast(new Ray(point + outside * 2f, -outside), out var hit, 4f))
                            throw new Exception("Original full contact ray missed: " + kind + " " + material + " " + rotation);
                        foreach (var requestedKind in new[] { PieceKind.Floor, PieceKind.Roof })
                        {
                            // Below mid-height the support's own layer is expected. Above it, the
                            // next layer up is expected.
                            int expectedY = supportSpec.Cell.Y + (heightFactor > 0.5f ? 1 : 0);
                            if (!PlacementMath.TryContactLayer(requestedKind, supportSpec,
                                                               N(hit.point), N(origin), 3.84f, out int y)
                                || y != expectedY)
                                throw new Exception("Source contact selected wrong lower/upper layer: "
                                                    + kind + " " + material + " " + rotation);
                            checks++;
                            if (heightFactor > 0.5f)
                            {
                                // An upper contact must also be accepted as a placement
                                // on the selected layer.
                                var upper = new PieceSpec(new GridCell(
                                    supportSpec.Cell.X, y, supportSpec.Cell.Z), requestedKind,
                                    rotation, material);
                                // Checks the chosen upper layer against the support placed in this
                                // world.
                                if (!world.CanPlace(1, upper, out string contactReason))
                                    throw new Exception("Upper source contact cannot attach: "
                                                        + kind + " -> " + requestedKind + ": " + contactReason);
                                checks++;
                            }
                            // Adding 0.04 to the height in layers before flooring shifts the
                            // boundary slightly below each layer line.
                            if (requestedKind == PieceKind.Roof && heightFactor > 0.5f
                                && Mathf.FloorToInt((hit.point.y - origin.y)
                                                    / 3.84f + .04f) != expectedY)
                                upperConeMismatches++;
                        }
                    }
                }
                finally { piece.SetActive(false); UnityEngine.Object.DestroyImmediate(piece); }
            }
            // The old upper-cone count is diagnostic only, and every one of its
            // 24 failures must be on the upper side.
            if (upperConeMismatches != 24)
                throw new Exception("Contact fixture did not reproduce all24 old upper-cone failures");
            // When every pass succeeds, checks is 24 × (2 + 4) = 144.
            return "PASS source-contact placement: checks=" + checks + " original wall/ramp hulls=24"
                   + " oldUpperConeMismatches=" + upperConeMismatches
                   + "; materials3/rotations4/low+high; public footage-backed half-height rule;"
                   + " exact midpoint, edited shapes and full native selection formula remain unverified";
        }

        /// <summary>
        /// Converts to System.Numerics because PlacementMath takes that vector type.
        /// </summary>
        private static System.Numerics.Vector3 N(Vector3 value)
        { return new System.Numerics.Vector3(value.x, value.y, value.z); }
    }
}
