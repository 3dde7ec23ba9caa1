/*
 * Answers aim questions for a building system. Given a view ray and a character's head, it finds
 * the nearest solid physics hit, picks the nearest logical piece from a piece collection, resolves
 * a free placement point, and decides whether a piece may be edited from a head position. Unity
 * vectors are converted to System.Numerics for BuildAimGeometry and PlacementMath through N, and
 * converted back through U. Every raycast goes through ReadSolidHits, which fills one static hit
 * buffer, so a hit array is valid only until the next query. Collider filtering is done in
 * Ignored. Logical combines the reticle's physical hit with a geometric intersection per piece,
 * and each candidate must pass Clear.
 */
using System.Collections.Generic;
using PeakFortnite.Core;
using UnityEngine;
using UnityEngine.Pool;

namespace PeakFortnite.Runtime
{
    // Directional aim queries against scene physics and the logical piece map.
    internal static class BuildAimQuery
    {
        internal const float PreferredPlacementDistance = 6f;
        /// <summary>
        /// Added to reach in most distance checks here. For example, a reach of 4 accepts distances
        /// up to 4.25.
        /// </summary>
        internal const float ReachTolerance = 0.25f;
        /// <summary>
        /// Compared with the head-to-surface distance directly, with no reach tolerance added.
        /// </summary>
        internal const float EditCancelDistance = 9.3f;
        /// <summary>
        /// In CanReachSolidPiece, this is how far the check ray extends past the target point, and
        /// how far the first hit may land from that point.
        /// </summary>
        const float SolidContactTolerance = 0.075f;
        internal const int SolidHitBufferCapacity = 32;
        /// <summary>
        /// Shared by all queries. When it fills, ReadSolidHits switches to an allocating
        /// RaycastAll.
        /// </summary>
        static readonly RaycastHit[] SolidHits = new RaycastHit[SolidHitBufferCapacity];

        internal static bool PlacementInRange(PieceSpec spec,
            Vector3 gridOrigin, float reach, Vector3 head)
        {
            // Rejects a non-finite head, a non-finite reach or a non-positive reach before
            // measuring the distance from the head to the piece's surface.
            return Finite(head) && Finite(reach) && reach > 0f
                && BuildAimGeometry.DistanceToSurface(spec, N(gridOrigin),
                    5.12f, 3.84f, N(head))
                    <= reach + ReachTolerance;
        }

        internal static bool WithinEditCancelDistance(PieceSpec spec,
            Vector3 gridOrigin, Vector3 head)
        {
            // CanEdit calls this only after checking that its inputs are finite.
            return BuildAimGeometry.DistanceToSurface(spec, N(gridOrigin),
                5.12f, 3.84f, N(head))
                <= EditCancelDistance;
        }

        internal static bool TryFreePoint(Ray ray, Character character,
            float reach, out Vector3 point)
        {
            // Without a character, the ray origin is used as the head position.
            return TryFreePoint(ray, character != null ? character.Head : ray.origin,
                reach, out point);
        }

        internal static bool TryFreePoint(Ray ray, Vector3 head, float reach,
            out Vector3 point)
        {
            // Leaves point at default when PlacementMath cannot resolve an aim point.
            point = default;
            if (!PlacementMath.TryFreeAimPoint(N(ray.origin), N(ray.direction),
                N(head), PreferredPlacementDistance, reach, out var resolved))
                return false;
            point = U(resolved);
            return true;
        }

        internal static float CameraReach(Ray ray, Character character, float reach)
        {
            // Extends reach by the camera-to-head distance so a ray cast from the camera can reach
            // as far as the head can. For example, reach 4 with the camera 2 units from the head
            // gives 6.25.
            return reach + (character != null ? Vector3.Distance(
                ray.origin, character.Head) : 0f) + ReachTolerance;
        }

        static System.Numerics.Vector3 N(Vector3 v)
        { return new System.Numerics.Vector3(v.x, v.y, v.z); }
        static Vector3 U(System.Numerics.Vector3 v) { return new Vector3(v.X, v.Y, v.Z); }

        internal static bool Ignored(Collider collider, Character character,
            int ownPiece = 0)
        {
            // Triggers and missing colliders never block or count as hits.
            if (collider == null || collider.isTrigger) return true;
            var piece = collider.GetComponentInParent<BuildPieceTag>();
            // Preview pieces are always skipped. The piece with ID ownPiece is skipped only when
            // ownPiece is positive, so the default of 0 disables that test.
            if (piece != null
                && (piece.Preview || (ownPiece > 0 && piece.PieceId == ownPiece)))
                return true;
            if (character == null) return false;
            // Colliders of the querying character itself are skipped.
            if (collider.GetComponentInParent<Character>() == character) return true;
            // Ignore only the item already held in this hand.
            var held = character.data?.currentItem;
            return held != null && collider.GetComponentInParent<Item>() == held;
        }

        internal static bool Physical(Ray ray, Character character, float reach,
            out RaycastHit result)
        {
            result = default;
            // A non-finite head is rejected here because ForwardRay and the distance trimming both
            // depend on it.
            if (!ValidRay(ray) || !Finite(reach) || reach <= 0f
                || (character != null && !Finite(character.Head)))
                return false;
            // With a character, the ray origin is moved by ForwardRay before casting, and the
            // direction is kept.
            if (character != null && !ForwardRay(ray, character.Head, out ray))
                return false;
            return PhysicalForward(ray, character, reach, out result);
        }

        static bool PhysicalForward(Ray ray, Character character, float reach,
            out RaycastHit result)
        {
            // Casts out to camera reach, then rejects a hit that lies beyond the head's reach. The
            // result is reset to default so callers see no hit.
            if (!FirstSolidHit(ray, CameraReach(ray, character, reach),
                    character, out result))
                return false;
            if (character != null && Vector3.Distance(character.Head,
                result.point) > reach + ReachTolerance) { result = default; return false; }
            return true;
        }

        internal static bool CanReachSolidPiece(Character character, int pieceId,
            float reach, Vector3 point)
        {
            // Checks whether a straight line from the head to point first strikes piece pieceId at
            // that point, with nothing else in front of it.
            if (character == null || pieceId <= 0 || !Finite(reach) || reach <= 0f
                || !Finite(point))
                return false;
            var head = character.Head;
            if (!Finite(head)) return false;
            var toPoint = point - head; float distance = toPoint.magnitude;
            // Written as a negation so that NaN also fails. A point on the head itself has no
            // direction to cast along.
            if (!(distance > 1e-5f) || distance > reach + ReachTolerance) return false;
            // Extends slightly past the point so its own surface is hit, but never past the
            // tolerant reach. For example, distance 3 and reach 4 give min(3.075, 4.25) = 3.075.
            float limit = Mathf.Min(distance + SolidContactTolerance,
                reach + ReachTolerance);
            if (!FirstSolidHit(new Ray(head, toPoint / distance), limit,
                    character, out var hit))
                return false;
            // A collider with no tag yields null, which never equals pieceId.
            return hit.collider.GetComponentInParent<BuildPieceTag>()?.PieceId == pieceId
                && (hit.point - point).sqrMagnitude
                    <= SolidContactTolerance * SolidContactTolerance;
        }

        // Enumerate all hits so the nearest non-ignored collider wins.
        static bool FirstSolidHit(Ray ray, float distance,
            Character character, out RaycastHit result)
        {
            // RaycastNonAlloc does not return hits sorted by distance, hence the search for the
            // minimum.
            result = default; float best = float.PositiveInfinity;
            int count = ReadSolidHits(ray, distance, out var hits);
            for (int i = 0; i < count; i++) { var h = hits[i];
                // Uses >= so that on equal distances the earlier hit in the buffer is kept.
                if (Ignored(h.collider, character) || h.distance >= best) continue;
                best = h.distance; result = h;
            }
            return result.collider != null;
        }

        internal static bool Clear(Ray ray, float distance, Character character,
            int ownPiece)
        {
            if (!ValidRay(ray) || !Finite(distance) || distance < 0f) return false;
            // The cast stops 0.025 short so the target surface at the end of the segment does not
            // block itself. For example, distance 3 casts to 2.975, and anything under 0.025 casts
            // to 0.
            int count = ReadSolidHits(ray, Mathf.Max(0f, distance - .025f),
                out var hits);
            for (int i = 0; i < count; i++)
                if (!Ignored(hits[i].collider, character, ownPiece)) return false;
            return true;
        }

        static int ReadSolidHits(Ray ray, float distance, out RaycastHit[] hits)
        {
            hits = SolidHits; int count = Physics.RaycastNonAlloc(ray,
                hits, distance, ~0, QueryTriggerInteraction.Ignore);
            // A buffer filled to capacity may have dropped hits, so the ray is cast again with
            // RaycastAll, whose array replaces hits.
            if (count < hits.Length) return count;
            hits = Physics.RaycastAll(ray, distance, ~0,
                QueryTriggerInteraction.Ignore); return hits.Length;
        }

        internal static bool Logical(BuildSession session, Ray ray, Character character,
            out BuildPiece selected, out Vector3 point, RaycastHit? reticleHit = null)
        {
            var pieces = session.World.Pieces;
            // Passing the dictionary as an index enables the wall lookup by ID and the cell
            // bounding in the main overload.
            return Logical(pieces.Values, session.Origin, session.Reach, ray,
                character, out selected, out point, reticleHit, pieces);
        }

        internal static bool Logical(IEnumerable<BuildPiece> pieces,
            Vector3 gridOrigin, float reach, Ray ray,
            Character character, out BuildPiece selected, out Vector3 point,
            RaycastHit? reticleHit = null,
            IReadOnlyDictionary<int, BuildPiece> pieceIndex = null)
        {
            selected = null; point = default;
            // A non-finite head is rejected because ForwardRay, the reach trimming and the stair
            // test all use it.
            if (pieces == null || !Finite(gridOrigin) || !ValidRay(ray)
                || !Finite(reach) || reach <= 0f
                || (character != null && !Finite(character.Head)))
                return false;
            if (character != null && !ForwardRay(ray, character.Head, out ray)) return false;
            float camReach = CameraReach(ray, character, reach);
            var hit = reticleHit ?? default(RaycastHit);
            // When the caller supplies a reticle hit, it counts as physical exactly when it has a
            // collider, and no reach trimming is applied to it here.
            var physical = reticleHit != null ? hit.collider != null
                : PhysicalForward(ray, character, reach, out hit);
            var tag = physical ? hit.collider.GetComponentInParent<BuildPieceTag>() : null;
            // Records whether the reticle hit a wall piece. This uses the index when one is given,
            // and a linear HasWall scan otherwise.
            bool wallScene = tag != null && (pieceIndex != null
                ? pieceIndex.TryGetValue(tag.PieceId, out var taggedPiece)
                  && taggedPiece?.Spec?.Kind == PieceKind.Wall
                : HasWall(pieces, tag.PieceId));
            bool logicalBounds = false;
            var minCell = default(Vector3Int);
            var maxCell = default(Vector3Int);
            // Large indexed worlds bound the candidate cells to the ray first.
            bool boundedLogical = pieceIndex != null
                && pieceIndex.Count >= 64
                && TryLogicalCellRange(ray, gridOrigin, camReach,
                    out minCell, out maxCell);
            var origin = N(gridOrigin);
            var direction = N(ray.direction);
            var rayOrigin = N(ray.origin);
            foreach (var piece in pieces)
            {
                if (piece?.Spec == null) continue;
                // The piece under the reticle wins; equal distances prefer the
                // lower ID.
                if (tag != null && tag.PieceId == piece.Id && hit.distance <= camReach
                    && (selected == null || Mathf.Abs(hit.distance - camReach) >= 0.0001f
                        || piece.Id < selected.Id))
                {
                    selected = piece; point = hit.point; camReach = hit.distance;
                }
                if (boundedLogical)
                {
                    var cell = piece.Spec.Cell;
                    if (cell.X < minCell.x || cell.X > maxCell.x
                        || cell.Y < minCell.y || cell.Y > maxCell.y
                        || cell.Z < minCell.z || cell.Z > maxCell.z)
                        continue;
                }
                // Intersect uses the same cell extents as TryLogicalCellRange. Candidates beyond
                // the current best distance are skipped.
                if (!BuildAimGeometry.Intersect(piece.Spec, origin,
                    5.12f, 3.84f, rayOrigin,
                    direction, out var localPoint, out float t)
                    || t > camReach) continue;
                // A turning stair around the eye must not hide the wall the
                // reticle hit behind it.
                if (wallScene && t < hit.distance
                    && IsTurningStairAt(piece.Spec, gridOrigin,
                        character != null ? character.Head : ray.origin))
                    continue;
                var worldPoint = U(localPoint);
                // The intersection must lie within the tolerant reach of the head, not just within
                // camera reach.
                if (character != null
                    && Vector3.Distance(character.Head, worldPoint) > reach + ReachTolerance)
                    continue;
                // The piece's own colliders are ignored, so only other geometry in front of the
                // intersection rejects it.
                if (!Clear(ray, t, character, piece.Id)) continue;
                // Equal distances keep the lower ID.
                if (selected == null || !(Mathf.Abs(t - camReach) < 0.0001f
                    && piece.Id > selected.Id))
                { selected = piece; point = worldPoint; camReach = t; }
            }
            return selected != null;
        }

        static bool TryLogicalCellRange(Ray ray, Vector3 gridOrigin,
            float distance, out Vector3Int minCell, out Vector3Int maxCell)
        {
            minCell = maxCell = default;
            // Rejects distances outside (0, 64], directions whose squared length is not within
            // 0.01 of 1, and coordinates larger than 1048576 in magnitude. The caller then tests
            // every piece.
            if (!(distance > 0f && distance <= 64f)
                || Mathf.Abs(ray.direction.sqrMagnitude - 1f) > .01f
                || Mathf.Abs(ray.origin.x) > 1048576f
                || Mathf.Abs(ray.origin.y) > 1048576f
                || Mathf.Abs(ray.origin.z) > 1048576f
                || Mathf.Abs(gridOrigin.x) > 1048576f
                || Mathf.Abs(gridOrigin.y) > 1048576f
                || Mathf.Abs(gridOrigin.z) > 1048576f)
                return false;
            // The ray segment's bounding box is taken in grid-local coordinates. Distance is
            // measured along a unit direction, so the end point lies that far from the start.
            var originLocal = ray.origin - gridOrigin;
            var endLocal = originLocal + ray.direction * distance;
            var localMin = Vector3.Min(originLocal, endLocal);
            var localMax = Vector3.Max(originLocal, endLocal);
            // One extra cell on each side covers pieces overlapping a neighbour.
            minCell = new Vector3Int(
                Mathf.FloorToInt(localMin.x / 5.12f) - 1,
                Mathf.FloorToInt(localMin.y / 3.84f) - 1,
                Mathf.FloorToInt(localMin.z / 5.12f) - 1);
            maxCell = new Vector3Int(
                Mathf.FloorToInt(localMax.x / 5.12f) + 1,
                Mathf.FloorToInt(localMax.y / 3.84f) + 1,
                Mathf.FloorToInt(localMax.z / 5.12f) + 1);
            return true;
        }

        static bool HasWall(IEnumerable<BuildPiece> pieces, int id)
        {
            // Linear scan used when Logical has no index.
            foreach (var piece in pieces)
                if (piece?.Id == id && piece.Spec?.Kind == PieceKind.Wall) return true;
            return false;
        }

        static bool IsTurningStairAt(PieceSpec spec,
            Vector3 gridOrigin, Vector3 eye)
        {
            // Only ramps with a non-zero edit code can qualify.
            if (spec.Kind != PieceKind.Ramp || spec.EditCode == 0) return false;
            var local = eye - gridOrigin - PieceVisuals.CellPosition(spec.Cell);
            // The eye must lie inside the piece's cell box. The box is closed at its lower faces
            // and open at its upper faces.
            if (local.x < 0f || local.x >= 5.12f
                || local.z < 0f || local.z >= 5.12f
                || local.y < 0f || local.y >= 3.84f) return false;
            // The final test compares the resolved source pattern with two specific names.
            return SourceBuildingAssets.TryResolve(spec, out var source)
                && (source.SourcePattern == "EMP_Stair_StairT"
                    || source.SourcePattern == "EMP_Stair_StairR");
        }

        internal static bool CanEdit(PieceSpec spec, int pieceId,
            Vector3 gridOrigin, float reach, Character character, Vector3 point)
        { return CanEdit(spec, gridOrigin, reach, character, point, pieceId); }

        internal static bool CanEdit(PieceSpec spec,
            Vector3 gridOrigin, float reach,
            Character character, Vector3 point, int pieceId)
        {
            // Without a character this returns false.
            return character != null && CanEdit(spec, gridOrigin, reach,
                character.Head, point, pieceId, character);
        }

        internal static bool CanEdit(PieceSpec spec,
            Vector3 gridOrigin, float reach, Vector3 head, Vector3 point,
            int pieceId, Character character = null)
        {
            // Checks run in this order: finite inputs, head-to-point distance within the tolerant
            // reach, edit cancel distance, contact with the surface, and finally an unobstructed
            // line.
            if (pieceId <= 0 || !Finite(gridOrigin) || !Finite(head) || !Finite(point)
                || !Finite(reach) || reach <= 0f)
                return false;
            var toPoint = point - head; float distance = toPoint.magnitude;
            if (!Finite(distance) || distance < 1e-6f
                || distance > reach + ReachTolerance) return false;
            // Uses the distance to the piece surface, not to the aimed point.
            if (!WithinEditCancelDistance(spec, gridOrigin, head)) return false;
            var ray = new Ray(head, toPoint / distance);
            // Exact authored contact wins; render meshes are only a fallback.
            if (!BuildAimGeometry.ContainsSurface(spec, N(gridOrigin),
                    5.12f, 3.84f, N(point), .06f)
                && !OnCurrentMeshSurface(pieceId, point, .06f)) return false;
            // The line of sight is tested all the way to the point, ignoring the piece's own
            // colliders.
            return Clear(ray, distance, character, pieceId);
        }

        static bool OnCurrentMeshSurface(int pieceId, Vector3 point,
            float tolerance)
        {
            // Nearby overlaps first.
            foreach (var found in Physics.OverlapSphere(point,
                tolerance + .05f, ~0, QueryTriggerInteraction.Ignore))
                if (MatchesMeshSurface(found, pieceId, point, tolerance))
                    return true;
            // Fall back to every tagged piece, after a cheap bounds rejection.
            foreach (var tag in Object.FindObjectsByType<BuildPieceTag>(
                FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                // Only non-preview tags of the requested piece are considered.
                if (tag.Preview || tag.PieceId != pieceId) continue;
                foreach (var candidate in tag.GetComponentsInChildren<MeshCollider>(false))
                {
                    var bounds = candidate.bounds;
                    // Bounds.Expand grows the total size, so each side grows by tolerance + 0.001.
                    // For example, 0.061 per side with a tolerance of 0.06.
                    bounds.Expand(tolerance * 2f + .002f);
                    if (bounds.Contains(point)
                        && MatchesMeshSurface(candidate, pieceId, point, tolerance))
                        return true;
                }
            }
            return false;
        }

        static bool MatchesMeshSurface(Collider candidate, int pieceId,
            Vector3 point, float tolerance)
        {
            // Only enabled, non-trigger mesh colliders that have a mesh are tested.
            if (!(candidate is MeshCollider mesh) || !mesh.enabled
                || mesh.isTrigger || mesh.sharedMesh == null) return false;
            var tag = mesh.GetComponentInParent<BuildPieceTag>();
            if (tag == null || tag.Preview || tag.PieceId != pieceId)
                return false;
            var shared = mesh.sharedMesh;
            // Vertex data can be read only from a readable mesh, so an unreadable mesh never
            // matches.
            if (!shared.isReadable) return false;
            // The pooled lists return to their pools when these using declarations are disposed at
            // the end of the method.
            using var _ = CollectionPool<List<Vector3>, Vector3>.Get(out var localVertices);
            using var __ = CollectionPool<List<int>, int>.Get(out var indices);
            shared.GetVertices(localVertices);
            var local = mesh.transform.localToWorldMatrix;
            // Vertices are moved into world space in place, so triangle distances compare directly
            // with the world-space point.
            for (int i = 0; i < localVertices.Count; i++) localVertices[i] = local.MultiplyPoint3x4(localVertices[i]);
            var query = N(point);
            for (int submesh = 0; submesh < shared.subMeshCount; submesh++)
            {
                shared.GetTriangles(indices, submesh);
                // Stepping by three while i + 2 < Count skips any trailing incomplete triangle.
                for (int i = 0; i + 2 < indices.Count; i += 3)
                    if (BuildAimGeometry.TriangleDistance(query,
                            N(localVertices[indices[i]]),
                            N(localVertices[indices[i + 1]]),
                            N(localVertices[indices[i + 2]]))
                        <= tolerance) return true;
            }
            return false;
        }

        internal static string AnchorDiagnostic(PieceSpec spec, Vector3 gridOrigin,
            float reach, Vector3 head, Vector3 point, int pieceId)
        {
            // Reports the same tests as CanEdit, each evaluated separately so every outcome is
            // shown, without the reach and edit cancel checks.
            if (!Finite(head) || !Finite(point)) return "nonfinite head/point";
            var delta = point - head; float d = delta.magnitude;
            bool logical = BuildAimGeometry.ContainsSurface(spec, N(gridOrigin),
                5.12f, 3.84f, N(point), .06f);
            bool mesh = OnCurrentMeshSurface(pieceId, point, .06f);
            // Clear runs with no character, so only preview pieces, triggers and the piece itself
            // are ignored.
            bool clear = d > 1e-6f && Clear(new Ray(head, delta / d), d, null, pieceId);
            // The "R" format with the invariant culture prints a round-trippable distance with the
            // same decimal separator on every machine.
            return "distance=" + d.ToString("R", System.Globalization.CultureInfo.InvariantCulture)
                + " logical=" + logical + " native=" + mesh
                + " clear=" + clear + " reach=" + reach;
        }

        static bool ValidRay(Ray ray)
        { return Finite(ray.origin) && Finite(ray.direction)
                && ray.direction.sqrMagnitude > 1e-10f; }

        internal static bool ForwardRay(Ray ray, Vector3 head, out Ray forward)
        {
            forward = default;
            // Only the origin is changed. The direction stays as given.
            if (!PlacementMath.TryForwardRayOrigin(N(ray.origin), N(ray.direction),
                N(head), out var o)) return false;
            forward = new Ray(U(o), ray.direction); return true;
        }
        static bool Finite(float value)
        { return !float.IsNaN(value) && !float.IsInfinity(value); }
        static bool Finite(Vector3 value)
        { return Finite(value.x) && Finite(value.y) && Finite(value.z); }

        // Places a floor's collision top just above the given ground height.
        internal static float GroundOrigin(float groundHeight)
        {
            // Borrows the collision mesh of a wooden floor at the default cell. owns tells whether
            // this call must destroy the mesh.
            var mesh = PieceVisuals.BorrowCollision(new PieceSpec(default, PieceKind.Floor,
                0, BuildMaterial.Wood, -1, false), out bool owns);
            try
            {
                // Offsets the origin so the mesh top sits 0.02 above the ground. For example,
                // ground 10 with a mesh top at 0.2 gives 9.82.
                return groundHeight + 0.02f - mesh.bounds.max.y;
            }
            finally { if (owns) Object.Destroy(mesh); }
        }
    }
}
