/*
 * Runs an offline, batch-mode lab check of wall placement against steep rock near the player. It
 * finds three wall slots: one with an air gap, one touching the rock face without footing, and one
 * standing on terrain footing. Each slot goes through a real placement request. Start checks the
 * scene, marks the shared _result as pending and runs Run inside Observe, which turns any thrown
 * exception into a FAIL result that Probe reports. Run snapshots the world and the character's
 * rigidbodies, moves the scout to each case and checks the host reply, collision and aim
 * occlusion. It restores the snapshot and the body poses at the end, whether the run passes or
 * fails.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PeakFortnite.Core;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PeakFortnite.Runtime;

/// <summary>
/// Exercises wall placement against real rock faces: a wall separated from the
/// rock by an air gap must be rejected, while walls touching the rock face or
/// standing on rock footing must be placed by the host with source collision.
/// </summary>
internal static class LabMountainsideSupportCheck
{
    /// <summary>
    /// Null until the first Start, "PENDING" while Run is active, then PASS or FAIL text written by
    /// Run or Observe.
    /// </summary>
    private static string? _result;
    /// <summary>
    /// A rock hit only counts when the absolute vertical part of its normal is below this value, so
    /// only near-vertical faces qualify.
    /// </summary>
    private const float SteepNormal = 0.25f;
    /// <summary>
    /// Sideways offsets along the wall width, centre first. FindCases samples rock hits with them
    /// and TryApproach samples standing spots with them.
    /// </summary>
    private static readonly float[] SideSamples = [0f, -1.55f, 1.55f];

    internal static string Start(MonoBehaviour owner, BuildSession session)
    {
        LabAudioSilence.Validate();
        // A second Start is refused only while a run is pending; a finished run can be started
        // again. The world must be empty, so the snapshot taken in Run holds no pieces to restore.
        if (_result == "PENDING" ||
            !Application.isBatchMode || !PhotonNetwork.OfflineMode || !session.Network.IsAuthority ||
            !session.Initialized || !BuilderController.PlayerReady() ||
            SceneManager.GetActiveScene().name == "Airport" || session.World.Pieces.Count != 0)
            throw new InvalidOperationException("An empty private offline island is required");

        // Set before the coroutine starts, so Probe reports pending from the same call onward.
        _result = "PENDING";
        owner.StartCoroutine(Observe(Run(session)));
        return "STARTED native mountainside support";
    }

    internal static string Probe() => _result ?? "FAIL native mountainside support was not started";

    private static IEnumerator Observe(IEnumerator run)
    {
        // Disposing the Run iterator when this loop ends lets Run's finally blocks execute if it
        // is left suspended.
        using ((IDisposable)run)
        {
            while (true)
            {
                try
                {
                    // Run is stepped by hand because C# forbids yield return inside a try that has
                    // a catch; only MoveNext sits in the try.
                    if (!run.MoveNext())
                        break;
                }
                catch (Exception error)
                {
                    // Any failed Expect or other exception ends the run here, so Run's PASS
                    // assignment is never reached.
                    _result = $"FAIL native mountainside support: {error.Message}";
                    break;
                }

                yield return run.Current;
            }
        }
    }

    private static IEnumerator Run(BuildSession session)
    {
        var world = session.World;
        // Taken before any placement; it is reapplied between cases and again in the finally
        // block.
        WorldSnapshot before = world.Snapshot();
        Character character = Character.localCharacter;
        Vector3 headBefore = character.Head;
        // Positions and velocities are stored in arrays parallel to bodies, so every PositionScout
        // call offsets from this original pose rather than from the last move.
        Rigidbody[] bodies = character.GetComponentsInChildren<Rigidbody>(true);
        var bodyPositions = bodies.Select(body => body.position).ToArray();
        var bodyVelocities = bodies.Select(body => body.linearVelocity).ToArray();
        int actor = session.Network.LocalActor;
        var replies = new Dictionary<int, BuildPlacementResult>();
        // Replies are stored by request id; a repeated id overwrites the earlier reply.
        void Receive(BuildPlacementResult reply) => replies[reply.RequestId] = reply;
        int checks = 0;
        // Counts every check, passing ones included, for the PASS summary, and adds the session
        // notice to any failure.
        void Expect(bool condition, string failure)
        {
            checks++;
            if (!condition) throw new InvalidOperationException($"{failure}; {session.Notice}");
        }

        // Item1 is the gap case, Item2 the side-contact case, Item3 the footing case, and Item4
        // the number of steep rock hits examined.
        var cases = FindCases(session, character.Center);
        Expect(
            cases.Item1 != null && cases.Item2 != null && cases.Item3 != null,
            $"Found {cases.Item4} steep terrain contacts near {character.Center}; " +
            $"gap={cases.Item1 != null}, side contact={cases.Item2 != null}, footing={cases.Item3 != null}");
        var notes = new List<string>();
        session.PlacementResultReceived += Receive;
        try
        {
            // Cases run in the order gap, side contact, footing; each needs the world cleared of
            // the previous case's piece.
            foreach (var rockWall in new[] { cases.Item1!, cases.Item2!, cases.Item3! })
            {
                var rock = rockWall.Rock;
                var wall = rockWall.Spec;
                // Clear the pieces left by the previous case.
                if (world.Pieces.Count != 0)
                {
                    // The snapshot takes the current world time, so restoring it carries the
                    // present time rather than the capture time.
                    before.Now = world.Now;
                    Expect(world.ApplySnapshot(before, out string cleared), $"Could not clear the previous rock case: {cleared}");
                    session.Reconcile();
                }

                // Move the scout onto the standing point that faces the rock.
                Vector3 scout = rockWall.StandingPoint + Vector3.up * 1.6f;
                // Every body is shifted by the same vector so the head lands on the target point;
                // the following check allows 0.15 m of error.
                PositionScout(bodies, bodyPositions, bodyVelocities, scout - headBefore);
                Expect(Vector3.Distance(character.Head, scout) < 0.15f,
                    "Scout did not reach the native rock approach");
                Expect(BuildAimQuery.PlacementInRange(wall, session.Origin, session.Reach, character.Head),
                    "Selected wall was outside native placement range");
                // Support flags are recomputed from the live world and must match what FindCases
                // found, and the player must not block the slot.
                session.ResolveTerrainSupport(wall);
                Expect(wall.Grounded == rockWall.Grounded && wall.TerrainFaceContact == rockWall.FaceContact &&
                    session.PlacementClear(wall, actor),
                    "Rock approach changed its terrain contact or player clearance");

                Vector3 view = character.Head;
                Vector3 toRock = rock.point - view;
                Ray viewRay = new(view, toRock.normalized);
                // A ray from the head toward the rock must stop on the same near-vertical
                // collider, and space 0.5 m past that hit must not be clear.
                Expect(BuildAimQuery.Physical(viewRay, character, session.Reach, out RaycastHit blocked) &&
                    blocked.collider == rock.collider && Mathf.Abs(blocked.normal.y) < 0.35f &&
                    !BuildAimQuery.Clear(viewRay, blocked.distance + 0.5f, character, 0),
                    "The real rock face did not occlude the reticle beyond its surface");

                // Wood is recorded so the check can confirm the gap case costs nothing and a
                // supported wall costs exactly PlacementCost.
                int woodBefore = world.EnsurePlayer(actor).Wood;
                // Send inverted support flags so the host has to resolve them itself.
                PieceSpec altered = wall.Copy();
                altered.Grounded = !rockWall.Grounded;
                altered.TerrainFaceContact = !rockWall.FaceContact;
                BuildCommand command = session.CreatePlacementRequest(altered);
                Expect(session.Request(command), "Could not send native wall placement request");
                // The reply must arrive within this single tick, otherwise the next Expect fails.
                session.FixedTick();
                Expect(replies.TryGetValue(command.RequestId, out var reply),
                    "Host did not acknowledge mountainside placement");

                // Same facing formula as FindCases; a positive offset means the rock lies on the
                // scout's side of the wall plane.
                Vector3 face = Quaternion.Euler(0f, wall.Rotation * 90f, 0f) * Vector3.back;
                float rockOffset = Vector3.Dot(rock.point - rockWall.WallCentre, face);
                string row =
                    $"{rock.collider.name} at {rock.point:F2}, normal={rock.normal:F2}, " +
                    $"wall={wall.Cell}/r{wall.Rotation}, rock offset from wall plane={rockOffset:F2} m toward scout";
                // A wall with neither footing nor face contact must be refused with a "needs
                // terrain" reason, leave no piece and keep the wood unchanged.
                if (!rockWall.Grounded && !rockWall.FaceContact)
                {
                    Expect(reply.PieceId == 0 && reply.Reason?.Contains("needs terrain") == true &&
                        world.Pieces.Count == 0 && world.EnsurePlayer(actor).Wood == woodBefore,
                        "A wall separated from the rock was accepted or consumed materials");
                    notes.Add($"Gap rejected: {row}");
                    continue;
                }

                // The stored spec must carry the resolved flags rather than the inverted ones that
                // were sent, at the same cell and rotation.
                Expect(reply.PieceId > 0 && world.Pieces.TryGetValue(reply.PieceId, out var piece) &&
                    piece.Spec.Grounded == rockWall.Grounded && piece.Spec.TerrainFaceContact == rockWall.FaceContact &&
                    piece.Spec.Cell.Equals(wall.Cell) && piece.Spec.Rotation == wall.Rotation &&
                    woodBefore - world.EnsurePlayer(actor).Wood == world.Options.PlacementCost,
                    "Host did not place the supported wall once at the requested slot");
                Expect(session.Visuals.TryGetValue(reply.PieceId, out var visual) && visual != null,
                    "The supported wall did not render");
                var collider = visual!.GetComponent<MeshCollider>();
                // When remote is set, the borrowed mesh belongs to this method and is destroyed
                // after the comparison.
                var borrowed = PieceVisuals.BorrowCollision(wall, out bool remote);
                try
                {
                    // The rendered wall must use the same mesh instance by reference, enabled and
                    // non-convex.
                    Expect(collider != null && collider.enabled && !collider.convex && collider.sharedMesh == borrowed,
                        "The supported wall lost its source collision");
                }
                finally
                {
                    if (remote) UnityEngine.Object.Destroy(borrowed);
                }

                if (rockWall.Grounded)
                {
                    notes.Add($"Wall footing accepted: {row}; foot contact={Describe(rockWall.Footing.collider)} at {rockWall.Footing.point:F2}, normal={rockWall.Footing.normal:F2}");
                }
                else
                {
                    notes.Add($"Wall anchored by rock contact without footing: {row}");
                    // Waits up to six seconds for construction to finish; the empty timeout
                    // callback leaves the check below to report a timeout.
                    yield return new WaitUntil(() => !world.Pieces[reply.PieceId].IsConstructing,
                        TimeSpan.FromSeconds(6), () => { });
                    Expect(!world.Pieces[reply.PieceId].IsConstructing, "The native wall did not finish before capture");
                    var capturedCamera = MainCamera.instance.GetComponent<Camera>();
                    // The camera pose is saved so the finally block can put it back after the
                    // capture.
                    var cameraPose = (capturedCamera.transform.position, capturedCamera.transform.rotation);
                    var target = rockWall.WallCentre + Vector3.up * 0.2f;
                    // Each renderer's earlier forceRenderingOff value is kept, so restoring brings
                    // back the original state rather than simply re-enabling it.
                    var hidden = character.GetComponentsInChildren<Renderer>(true)
                        .Select(renderer => (renderer, renderer.forceRenderingOff)).ToArray();
                    try
                    {
                        foreach (var (renderer, _) in hidden) renderer.forceRenderingOff = true;
                        // The capture looks from 0.8 m above the scout's head toward a point 0.2 m
                        // above the wall centre.
                        var viewpoint = view + Vector3.up * 0.8f;
                        capturedCamera.transform.SetPositionAndRotation(viewpoint, Quaternion.LookRotation(target - viewpoint));
                        notes.Add(LabSceneCapture.Run(capturedCamera, "mountainside-wall-face-contact"));
                    }
                    finally
                    {
                        foreach (var (renderer, previous) in hidden)
                            if (renderer != null) renderer.forceRenderingOff = previous;
                        capturedCamera.transform.SetPositionAndRotation(cameraPose.Item1, cameraPose.Item2);
                    }
                }
            }
            // Only reached after all three cases pass; the notes add one line per case.
            _result = $"PASS native mountainside support: {checks} checks; " +
                "terrain occluded aim, an air gap was rejected, and both a side-contact wall " +
                "and a wall with footing placed with source collision." +
                "\n" + string.Join("\n", notes);
        }
        finally
        {
            session.PlacementResultReceived -= Receive;
            // The snapshot is reapplied only if the session still holds the same world object. An
            // exception thrown here replaces any earlier failure message in Observe.
            if (ReferenceEquals(world, session.World))
            {
                before.Now = world.Now;
                if (!world.ApplySnapshot(before, out string failure))
                    throw new InvalidOperationException(failure);
                session.Reconcile();
            }
            // A zero offset puts the bodies back at their captured positions and restores their
            // captured velocities.
            PositionScout(bodies, bodyPositions, bodyVelocities, Vector3.zero);
        }
    }

    private static void PositionScout(
        Rigidbody[] bodies, Vector3[] positions, Vector3[] velocities, Vector3 offset)
    {
        for (int i = 0; i < bodies.Length; i++)
        {
            if (bodies[i] == null) continue;
            bodies[i].position = positions[i] + offset;
            bodies[i].transform.position = bodies[i].position;
            // Moved bodies are stopped so the scout stays on the standing point; a zero offset
            // restores the original motion.
            bodies[i].linearVelocity = offset == Vector3.zero ? velocities[i] : Vector3.zero;
        }

        // Syncing transforms lets the raycasts and head checks that follow see the new positions
        // at once.
        Physics.SyncTransforms();
    }

    /// <summary>
    /// One candidate wall slot with the rock hit that qualified it. Footing only holds a real hit
    /// when Grounded is true.
    /// </summary>
    private sealed class RockWall
    {
        internal PieceSpec Spec = null!;
        internal RaycastHit Rock, Footing;
        internal Vector3 WallCentre, StandingPoint;
        internal bool Grounded, FaceContact;
    }

    private static (RockWall?, RockWall?, RockWall?, int) FindCases(BuildSession session, Vector3 centre)
    {
        RockWall? sideContact = null, gap = null, footing = null;
        int candidates = 0;
        // Cell width and height used to turn the character centre into grid indices relative to
        // the session origin.
        float piece = 5.12f, height = 3.84f;
        Vector3 local = centre - session.Origin;
        int baseX = Mathf.FloorToInt(local.x / piece), baseY = Mathf.FloorToInt(local.y / height), baseZ = Mathf.FloorToInt(local.z / piece);
        // Searches square rings of columns outward up to 28 cells away; the check below keeps only
        // each ring's border, so ring 0 is one column and ring 1 is eight.
        for (int ring = 0; ring <= 28; ring++)
        {
            for (int x = -ring; x <= ring; x++) for (int z = -ring; z <= ring; z++)
            {
                if (Mathf.Max(Mathf.Abs(x), Mathf.Abs(z)) != ring) continue;
                var spot = session.Origin + PieceVisuals.CellPosition(new(baseX + x, baseY, baseZ + z)) +
                    new Vector3(piece / 2f, 0f, piece / 2f);
                // Casts down 102 m from 80 m above the column centre, so floors between 80 m above
                // and 22 m below the character's level are found.
                if (!Physics.Raycast(spot + Vector3.up * 80f, Vector3.down, out RaycastHit floor, 102f,
                    BuildSession.TerrainMask, QueryTriggerInteraction.Ignore)) continue;
                // Tries levels from three below to one above the floor's nearest level. For
                // example, a floor 9 m above the origin gives level 2 (9 / 3.84 ≈ 2.34), so levels
                // -1 to 3 are tried, four rotations each.
                int floorLevel = Mathf.RoundToInt((floor.point.y - session.Origin.y) / height);
                for (int level = floorLevel - 3; level <= floorLevel + 1; level++)
                    for (int rotation = 0; rotation < 4; rotation++)
                {
                    var wall = new PieceSpec(new(baseX + x, level, baseZ + z), PieceKind.Wall, rotation, BuildMaterial.Wood);
                    var face = Quaternion.Euler(0f, rotation * 90f, 0f) * Vector3.back;
                    var across = Vector3.Cross(Vector3.up, face);
                    // Mid-height of the level, moved half a cell along the facing direction to the
                    // cell edge where the wall plane lies.
                    var wallCentre = new Vector3(spot.x, session.Origin.y + (level + 0.5f) * height, spot.z) +
                        face * (piece / 2f);
                    foreach (float sideOffset in SideSamples)
                    {
                        // Starting 1.3 m in front of the wall plane and casting 2.6 m back covers
                        // rock within 1.3 m on either side of the plane.
                        var sample = wallCentre + across * sideOffset + face * 1.3f;
                        if (!Physics.Raycast(sample, -face, out RaycastHit rock, 2.6f,
                            BuildSession.TerrainMask, QueryTriggerInteraction.Ignore) ||
                            Mathf.Abs(rock.normal.y) >= SteepNormal || !IsRockFace(rock.collider) ||
                            Vector3.Dot(rock.normal, face) < 0.45f) continue;
                        candidates++;
                        if (!TryApproach(rock, face, across, out var stand)) continue;
                        bool grounded = BuildGrounding.TryGroundContact(wall, session.Origin, out var footingHit);
                        // Face contact is only tested when there is no footing, so a grounded slot
                        // never also counts as side contact.
                        bool faceContact = !grounded && BuildGrounding.TryTerrainFaceContact(wall, session.Origin);
                        // An unsupported wall only counts as a gap case when it stands clearly off a rock collider.
                        if (!grounded && !faceContact && (Mathf.Abs(Vector3.Dot(rock.point - wallCentre, face)) < 0.3f ||
                            !rock.collider.name.Contains("Rock", StringComparison.OrdinalIgnoreCase))) continue;
                        var found = new RockWall {
                            Spec = wall, Rock = rock, Footing = footingHit, WallCentre = wallCentre,
                            StandingPoint = stand, Grounded = grounded, FaceContact = faceContact };
                        // The first slot of each kind is kept, which comes from the nearest ring
                        // reached.
                        if (grounded) footing ??= found;
                        else if (faceContact) sideContact ??= found;
                        else gap ??= found;
                        // Stops as soon as all three kinds are found; otherwise the search
                        // finishes and may return nulls.
                        if (sideContact != null && gap != null && footing != null) return (gap, sideContact, footing, candidates);
                    }
                }
            }
        }
        return (gap, sideContact, footing, candidates);
    }

    /// <summary>
    /// Only non-convex mesh colliders with a mesh, no attached rigidbody and at least 3 m of height
    /// can pass.
    /// </summary>
    private static bool IsRockFace(Collider collider)
    {
        // Classify by the mesh asset name first, then by the transform hierarchy.
        if (collider is not MeshCollider mesh || mesh.sharedMesh == null || mesh.convex ||
            collider.attachedRigidbody != null || collider.bounds.size.y < 3f)
            return false;
        // Case-insensitive substring match on any of the three words.
        bool Rocky(string name) => name.IndexOf("rock", StringComparison.OrdinalIgnoreCase) >= 0 ||
            name.IndexOf("cliff", StringComparison.OrdinalIgnoreCase) >= 0 ||
            name.IndexOf("boulder", StringComparison.OrdinalIgnoreCase) >= 0;
        if (Rocky(mesh.sharedMesh.name)) return true;
        for (Transform t = collider.transform; t != null; t = t.parent)
            if (Rocky(t.name)) return true;
        return false;
    }

    /// <summary>
    /// Adds the mesh asset name when there is one, since collider and mesh names may differ.
    /// </summary>
    private static string Describe(Collider collider) => collider is MeshCollider mesh && mesh.sharedMesh != null
        ? $"{collider.name} [{mesh.sharedMesh.name}]"
        : collider.name;

    /// <summary>
    /// Looks for walkable ground 4 m out from the rock hit along the outward direction, trying each
    /// side offset in order, and returns the first spot whose eye point can see the rock.
    /// </summary>
    private static bool TryApproach(RaycastHit rock, Vector3 outward, Vector3 across, out Vector3 stand)
    {
        stand = default;
        foreach (float sideOffset in SideSamples)
        {
            // Casts down 5.5 m from 1.5 m above the candidate spot; ground whose normal's vertical
            // part is below 0.65 is too steep to stand on.
            if (!Physics.Raycast(rock.point + outward * 4f + across * sideOffset + Vector3.up * 1.5f,
                Vector3.down, out RaycastHit floor, 5.5f, BuildSession.TerrainMask, QueryTriggerInteraction.Ignore) ||
                floor.normal.y < 0.65f) continue;
            // Luggage is never used as a standing surface.
            if (floor.collider.GetComponentInParent<Luggage>() != null) continue;
            var eye = floor.point + Vector3.up * 1.6f;
            // From 1.6 m above the spot, the line to the rock must hit the same collider within
            // 0.35 m of the original hit point, so the rock is in view and not blocked.
            if (Physics.Raycast(new Ray(eye, (rock.point - eye).normalized), out RaycastHit wall,
                Vector3.Distance(eye, rock.point) + 0.1f, BuildSession.TerrainMask, QueryTriggerInteraction.Ignore) &&
                wall.collider == rock.collider && Vector3.Distance(wall.point, rock.point) <= 0.35f)
            {
                stand = floor.point;
                return true;
            }
        }

        return false;
    }
}
