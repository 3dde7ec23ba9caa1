using PeakFortnite.Core;
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.InputSystem;

namespace PeakFortnite.Runtime;

internal static partial class LabSimpleBuildCheck
{
    private sealed partial class Fixture
    {
        /// <summary>
        /// Releases the key that was pressed and gives the host up to one second of real time to
        /// reply, ticking the session each frame because it only handles commands on ticks.
        /// </summary>
        internal IEnumerable AwaitReply(int repliesBefore)
        {
            Press();
            double deadline = Time.realtimeSinceStartupAsDouble + 1;
            do
            {
                yield return null;
                session.FixedTick();
            }
            while (replies == repliesBefore && Time.realtimeSinceStartupAsDouble < deadline);
        }

        /// <summary>
        /// A witness wall on the lane is read from 11, 8 and 5 m: three straight aims at pitches 0
        /// and ±5 degrees from the bare head, and two diagonal aims 10 degrees either side through
        /// the clipped shoulder camera. Each of the 15 samples must reach that wall at its
        /// distance. The settled cone stances then run against the same wall.
        /// </summary>
        internal IEnumerable FixedWallRange(GridCell wallCell, BoxCollider pavement)
        {
            int missing = 3 * world.Options.PlacementCost - world.EnsurePlayer(actor).Get(BuildMaterial.Wood);
            if (missing > 0) world.GrantResources(actor, BuildMaterial.Wood, missing);
            // Rotation 1 puts the wall on the cell's west edge, facing the stances on -X.
            int wallId = PlaceSeeded(wallCell, PieceKind.Wall, 1, BuildMaterial.Wood);
            session.Reconcile();
            var basis = session.Origin + PieceVisuals.CellPosition(wallCell);
            var mark = Vector3.zero;
            controller.SetActive(false);
            BuildBindings.SimpleBuildEnabled = false;
            controller.SetActive(true);
            using (new FixedWallPose(bodies))
            {
                foreach (float distance in new[] { 11f, 8f, 5f })
                {
                    var head = basis + new Vector3(-distance, 1.8f, 2.56f);
                    foreach (var (heading, pitch, clipped) in new (float, float, bool)[]
                        { (90, 0, false), (90, 5, false), (90, -5, false), (80, 0, true), (100, 0, true) })
                    {
                        Ray ray;
                        if (clipped) ray = FixedAim(head, heading, pitch);
                        else
                        {
                            SetView(head, Quaternion.Euler(-pitch, heading, 0));
                            ray = new Ray(camera.position, camera.forward);
                        }
                        Press();
                        bool hit = BuildAimQuery.Physical(ray, player, 40, out var wallHit);
                        // The straight-line distance to the wall plane grows with the aim angle,
                        // so the reading is compared along the horizontal plane toward the wall.
                        float reading = hit ? wallHit.point.x - player.Head.x : 0;
                        bool passed = hit && wallHit.collider.GetComponentInParent<BuildPieceTag>()?.PieceId == wallId &&
                            Mathf.Abs(reading - distance) < 0.5f;
                        if (passed && !clipped && pitch == 0 && distance == 5f) mark = wallHit.point;
                        var preview = candidateField.GetValue(controller) as PieceSpec;
                        string evidence = FormattableString.Invariant(
                            $"Fixed witness wall {distance:F0} m, heading={heading:F0}, pitch={pitch:F0}, clipped={clipped}, reading={reading:F2} m, ") +
                            string.Format("hit={0}, preview={1}/{2}/{3}, valid={4}.", hit ? wallHit.collider.name : "none",
                                preview?.Kind, preview?.Cell, preview?.Rotation, controller.PlacementValid);
                        fixedWallRange.Add((passed, evidence));
                    }
                    yield return null;
                }
            }
            Assert(mark != Vector3.zero, "The 5 m witness aim did not mark the fixed wall");
            foreach (var _ in ConeStances(wallCell, wallId, pavement, mark, 2.56f)) yield return _;
            Assert(world.TryRemove(actor, wallId, out _), "Could not clear the fixed witness wall");
            session.Reconcile();
        }

        /// <summary>
        /// From the diagonal stance a shallow 301-degree aim lands on pavement west of the cell;
        /// the preview must be the adjacent floor on -X, one press must place it and a second
        /// press at the same aim must be blocked by the occupied slot.
        /// </summary>
        internal IEnumerable DiagonalPavement(GridCell stand, BoxCollider pavement, bool simple)
        {
            int index = simple ? 1 : 0;
            string mode = simple ? "Simple Build" : "Standard Build";
            var material = controller.SelectedMaterial;
            int missing = 2 * world.Options.PlacementCost - world.EnsurePlayer(actor).Get(material);
            if (missing > 0) world.GrantResources(actor, material, missing);
            var expected = new PieceSpec(new GridCell(stand.X - 1, stand.Y, stand.Z), PieceKind.Floor, 3, material, -1);
            var key = simple ? Key.K : Key.J;
            string action = simple ? "Fortnite_SimpleTraversal" : "Fortnite_Place";
            controller.SetActive(false);
            BuildBindings.SimpleBuildEnabled = simple;
            controller.SetActive(true);
            var head = session.Origin + PieceVisuals.CellPosition(stand) + new Vector3(2.56f, 1.8f, 2.56f);
            var view = Quaternion.Euler(11, 301, 0);
            SetView(head, view, true);
            if (!simple) Press(Key.F9);
            Press();
            bool aimed = BuildAimQuery.Physical(new Ray(camera.position, camera.forward), player, session.Reach, out var aim);
            Assert(BuildAimQuery.Physical(new Ray(player.Head, Vector3.down), player, 2.1f, out var ground) &&
                ground.collider == pavement && !world.IsPlacementSlotOccupied(expected),
                "The diagonal stance must start on bare pavement beside an empty floor slot in " + mode);
            int nextId = world.Snapshot().NextId;
            int before = replies;
            Press(key);
            var preview = (candidateField.GetValue(controller) as PieceSpec)?.Copy();
            bool valid = controller.PlacementValid;
            foreach (var _ in AwaitReply(before)) yield return _;
            bool placed = world.Pieces.TryGetValue(nextId, out var piece) && PieceGeometry.Same(piece.Spec, expected);
            SetView(head, view, true);
            int repeatReplies = replies, count = world.Pieces.Count;
            Press(key);
            bool blocked = !controller.PlacementValid && controller.PlacementReason == "A piece already occupies this slot.";
            foreach (var _ in AwaitReply(repeatReplies)) yield return _;
            blocked &= replies == repeatReplies && world.Pieces.Count == count;
            string evidence = string.Format("Diagonal pavement {0}: aim cell={1}, expected={2}, preview={3}/{4}/{5}, ",
                    mode, aimed ? CellAt(aim.point).ToString() : "none", expected.Cell, preview?.Kind, preview?.Cell, valid) +
                string.Format("placed={0}, repeat blocked={1}.", placed, blocked);
            Debug.Log(evidence);
            diagonalPavement[index] = (valid && PieceGeometry.Same(preview, expected) && placed && blocked, evidence);
            if (piece != null)
            {
                Assert(world.TryRemove(actor, piece.Id, out _), "Could not clear the diagonal pavement floor in " + mode);
                session.Reconcile();
            }
        }

        /// <summary>
        /// Open pavement due west, read at an 11 m and a 15 m marker: both must preview the
        /// adjacent floor, and the 15 m marker places it once. Standard also previews a ramp and a
        /// cone in that bare cell, then checks Edit focus on the occupied floor.
        /// </summary>
        internal IEnumerable OpenPavement(GridCell stand, BoxCollider pavement, BuildMaterial material, bool simple)
        {
            int mode = simple ? 1 : 0;
            string label = simple ? "Simple Build" : "Standard Build";
            int missing = 2 * world.Options.PlacementCost - world.EnsurePlayer(actor).Get(material);
            if (missing > 0) world.GrantResources(actor, material, missing);
            var expected = new GridCell(stand.X - 1, stand.Y, stand.Z);
            var shoulderOffset = ToolCameraRig.ShoulderOffset;
            var head = session.Origin + PieceVisuals.CellPosition(stand) + new Vector3(2.25f, 1.8f, 2.56f - shoulderOffset.x);
            float floorHeight = head.y - pavement.bounds.max.y;
            var key = simple ? Key.K : Key.J;
            string action = simple ? "Fortnite_SimpleTraversal" : "Fortnite_Place";
            controller.SetActive(false);
            BuildBindings.SimpleBuildEnabled = simple;
            controller.SetActive(true);
            float[] markers = { 11f, 15f };
            for (int marker = 0; marker < markers.Length; marker++)
            {
                // The pitch puts the shoulder ray on the pavement at the marker distance from the
                // head, as in the reach cutoff lane.
                float planar = Mathf.Sqrt(markers[marker] * markers[marker] - floorHeight * floorHeight - shoulderOffset.x * shoulderOffset.x);
                float pitch = (Mathf.Atan2(floorHeight, planar) +
                    Mathf.Asin(shoulderOffset.y / new Vector2(planar, floorHeight).magnitude)) * Mathf.Rad2Deg;
                var view = Quaternion.Euler(pitch, 270, 0);
                SetView(head, view, true);
                if (!simple) Press(Key.F9);
                Press();
                bool hit = BuildAimQuery.Physical(new Ray(camera.position, camera.forward), player, 20, out var aim);
                openPavementAimDistances[mode, marker] = hit ? Vector3.Distance(player.Head, aim.point) : 0;
                Assert(hit && aim.collider == pavement && Mathf.Abs(openPavementAimDistances[mode, marker] - markers[marker]) < 0.4f,
                    string.Format("Expected open pavement at {0:F0} m in {1}, found {2:F2} m", markers[marker], label, openPavementAimDistances[mode, marker]));
                var preview = candidateField.GetValue(controller) as PieceSpec;
                Assert(controller.PlacementValid && preview != null && preview.Kind == PieceKind.Floor && preview.Cell == expected,
                    string.Format("The {0:F0} m marker did not preview the adjacent floor in {1}; preview={2}/{3}", markers[marker], label, preview?.Kind, preview?.Cell));
                if (!simple && marker == 0)
                {
                    Press(Key.F10);
                    var ramp = candidateField.GetValue(controller) as PieceSpec;
                    Press(Key.F11);
                    var cone = candidateField.GetValue(controller) as PieceSpec;
                    Assert(ramp?.Kind == PieceKind.Ramp && ramp.Cell == expected && cone?.Kind == PieceKind.Roof && cone.Cell == expected,
                        "Standard previews must put a ramp and a cone in the same bare cell");
                    Press(Key.F9);
                    Press();
                }
                if (marker != markers.Length - 1) continue;
                int nextId = world.Snapshot().NextId;
                foreach (var _ in ExactPlacementFromAim(
                    PieceKind.Floor, key, action, "at the 15 m open pavement marker in " + label, false, expected, 3)) yield return _;
                if (!simple) OccupiedFloorEdit(expected, head, view, pavement);
                controller.StowTools();
                Assert(world.TryRemove(actor, nextId, out _), "Could not clear the open pavement floor in " + label);
                session.Reconcile();
            }
        }

        /// <summary>
        /// Standing on the crest of a seeded ramp and looking further up its slope, the next ramp
        /// must be previewed one cell on and one storey up, and one press must place it.
        /// </summary>
        internal IEnumerable RampCrest(GridCell stand, BuildMaterial material, bool simple)
        {
            int index = simple ? 1 : 0;
            string mode = simple ? "Simple Build" : "Standard Build";
            int missing = 2 * world.Options.PlacementCost - world.EnsurePlayer(actor).Get(material);
            if (missing > 0) world.GrantResources(actor, material, missing);
            int rampId = PlaceSeeded(stand, PieceKind.Ramp, 3, material);
            session.Reconcile();
            var basis = session.Origin + PieceVisuals.CellPosition(stand);
            var slope = session.Visuals[rampId].GetComponent<MeshCollider>();
            // The crest is the higher of the two ends along X, found on the ramp's own collision.
            float Height(float x) => slope.Raycast(new Ray(basis + new Vector3(x, 6, 2.56f), Vector3.down), out var top, 12) ? top.point.y : float.NegativeInfinity;
            bool west = Height(0.6f) > Height(4.52f);
            var extension = new GridCell(stand.X + (west ? -1 : 1), stand.Y + 1, stand.Z);
            var head = new Vector3(basis.x + (west ? 0.9f : 4.22f), Mathf.Max(Height(0.9f), Height(4.22f)) + 1.8f, basis.z + 2.56f);
            controller.SetActive(false);
            BuildBindings.SimpleBuildEnabled = simple;
            controller.SetActive(true);
            // Fifteen degrees up lies in Simple Build's ramp band.
            SetView(head, Quaternion.Euler(-15, west ? 270 : 90, 0), true);
            if (!simple) Press(Key.F10);
            Press();
            var key = simple ? Key.K : Key.J;
            int nextId = world.Snapshot().NextId, before = replies;
            Press(key);
            var preview = (candidateField.GetValue(controller) as PieceSpec)?.Copy();
            bool valid = controller.PlacementValid;
            string reason = controller.PlacementReason;
            foreach (var _ in AwaitReply(before)) yield return _;
            bool placed = world.Pieces.TryGetValue(nextId, out var piece) && piece.Spec.Kind == PieceKind.Ramp &&
                piece.Spec.Cell == extension;
            string evidence = string.Format("Ramp crest {0}: crest {1}, expected={2}, preview={3}/{4}/{5}, valid={6}, reason={7}, ",
                    mode, west ? "west" : "east", extension, preview?.Kind, preview?.Cell, preview?.Rotation, valid, reason ?? "none") +
                string.Format("replies={0}, placed={1}.", replies - before, placed);
            Debug.Log(evidence);
            rampCrest[index] = (valid && preview?.Kind == PieceKind.Ramp && preview.Cell == extension && placed &&
                replies == before + 1, evidence);
            if (piece != null) Assert(world.TryRemove(actor, piece.Id, out _), "Could not clear the ramp extension in " + mode);
            Assert(world.TryRemove(actor, rampId, out _), "Could not clear the seeded crest ramp in " + mode);
            session.Reconcile();
        }
    }
}
