/*
 * Creates, matches and relocates short-lived weak-spot targets on build pieces or tree faces. A
 * spot stores a point, a unit normal, an absolute expiry time and a level, plus either a piece id
 * with its geometry version or a tree key, and later hits are tested against it with a
 * distance-and-angle check. Next and NextTree build two in-plane axes from the hit normal and walk
 * a fixed table of 2D offsets from a random starting index. Each guessed point is re-traced and
 * aim-checked before it is used. Next returns the first candidate that passes, while NextTree
 * scores every passing candidate and keeps the best.
 */
using UnityEngine;

namespace PeakFortnite.Runtime
{
    /// <summary>Weak-spot target on one build piece or tree face.</summary>
    internal sealed class BuildWeakSpot
    {
        /// <summary>
        /// Hits within this distance count as the same spot, and Next skips candidates this close
        /// to the current hit or to a live previous spot.
        /// </summary>
        internal const float Radius = 0.3f;
        /// <summary>
        /// Seconds added to now to get Expires; WeakSpotPresentation also destroys a marker after
        /// this many seconds.
        /// </summary>
        internal const float Lifetime = 30f;
        /// <summary>
        /// Tree spots made by NextTree store 0 here and in GeometryVersion, so only MatchesTree is
        /// meaningful for them.
        /// </summary>
        internal readonly int PieceId;
        internal readonly int GeometryVersion;
        internal readonly string TreeKey;
        internal readonly int Level;
        internal readonly Vector3 Point;
        internal readonly Vector3 Normal;
        /// <summary>
        /// Absolute time in the same clock as the now arguments; a spot is live only while now is
        /// strictly less than this.
        /// </summary>
        internal readonly float Expires;
        internal BuildWeakSpot(int pieceId, int geometryVersion,
            Vector3 point, Vector3 normal, float expires, int level,
            string treeKey = null)
        {
            PieceId = pieceId;
            GeometryVersion = geometryVersion;
            Point = point;
            Normal = normal;
            Expires = expires;
            Level = level;
            TreeKey = treeKey;
        }
        /// <summary>
        /// A change in the piece's GeometryVersion invalidates the spot even when the id and time
        /// still fit.
        /// </summary>
        internal bool IsCurrentFor(PeakFortnite.Core.BuildPiece piece, float now)
        {
            return piece.Id == PieceId
                && piece.GeometryVersion == GeometryVersion
                && now < Expires;
        }
        /// <summary>
        /// Requires the piece to be the same, unchanged and unexpired, and the hit to land on the
        /// same patch of surface.
        /// </summary>
        internal bool Matches(PeakFortnite.Core.BuildPiece piece,
            HarvestHit hit, float now)
        {
            return IsCurrentFor(piece, now) && SameSurface(hit, Point, Normal);
        }

        /// <summary>Checks a saved tree target against one later tree hit.</summary>
        internal bool MatchesTree(string key, HarvestHit hit, float now)
        {
            return TreeKey == key && now < Expires
                && SameSurface(hit, Point, Normal);
        }
        internal static bool SameSurface(HarvestHit hit,
            Vector3 point, Vector3 normal)
        {
            // The 0.3 literal matches Radius. For unit normals, 0.35 allows about 69 degrees
            // between them. Example: a hit 0.2 away (0.04 <= 0.09) on a face tilted 60 degrees
            // (dot 0.5) matches.
            return (hit.point - point).sqrMagnitude <= 0.3f * 0.3f
                && Vector3.Dot(hit.normal, normal) >= 0.35f;
        }

        /// <summary>Finds the best reachable tree face spot without changing the current target.</summary>
        internal static BuildWeakSpot NextTree(string key, Character character,
            HarvestHit hit, BuildWeakSpot previous, float reach,
            float now, int level)
        {
            var from = character.Head;
            var faceNormal = hit.normal.normalized;
            // The axis is horizontal and in the face plane. It is zero when the normal points
            // straight up or down, and then no tree spot is produced.
            var axis = Vector3.Cross(Vector3.up, faceNormal).normalized;
            if (axis.sqrMagnitude < 0.5f) return null;
            // Because faceNormal and axis are unit and perpendicular, axis2 is the unit up
            // direction in the face plane; offsets use x along axis and y along axis2.
            var axis2 = Vector3.Cross(faceNormal, axis);
            // Every candidate is scored, so the random start only decides ties, because an equal
            // score never replaces an earlier one.
            int first = UnityEngine.Random.Range(0, TreeOffsets.Length);
            BuildWeakSpot best = null;
            float bestScore = float.NegativeInfinity;
            for (int offset = 0; offset < TreeOffsets.Length; offset++)
            {
                var shift = TreeOffsets[(first + offset) % TreeOffsets.Length];
                var guessedPoint = hit.point + axis * shift.x + axis2 * shift.y;
                HarvestHit candidate;
                // The guessed point is only a probe; the traced candidate supplies the point and
                // normal used from here on.
                if (!HarvestTargets.ValidatePoint(from, guessedPoint, reach,
                    out candidate)) continue;
                if (!SameTree(candidate, key)) continue;
                if (Vector3.Dot(candidate.normal, faceNormal) < 0.35f) continue;
                if (Vector3.Distance(candidate.point, from) > reach) continue;
                // Equals Radius squared. A flat-face offset such as (0.28, 0.29) lies about 0.40
                // from the hit, so it passes this check.
                const float cellSizeSquared = 0.3f * 0.3f;
                if ((candidate.point - hit.point).sqrMagnitude <= cellSizeSquared)
                    continue;
                // The previous spot is avoided only when it is on the same tree; unlike Next, its
                // expiry is not checked.
                if (previous?.TreeKey == key
                    && (candidate.point - previous.Point).sqrMagnitude
                        <= cellSizeSquared) continue;
                float score;
                if (!TreeMarkerReachable(character, key, candidate.point,
                    candidate.normal, reach, out score)) continue;
                // Strictly greater wins, so the first candidate in the rotated order keeps a tie.
                if (score <= bestScore) continue;
                bestScore = score;
                // Piece id and geometry version are 0 because tree spots are matched by key.
                best = new BuildWeakSpot(0, 0, candidate.point,
                    candidate.normal.normalized, now + Lifetime, level, key);
            }
            // Null when no offset survives all checks.
            return best;
        }

        /// <summary>The aim from the shoulder and the camera must both reach the spot.</summary>
        internal static bool TreeMarkerReachable(Character character,
            string key, Vector3 point, Vector3 normal, float reach, out float score)
        {
            // Score stays 0 on every failing path.
            score = 0f;
            var from = character.Head;
            bool local = character == Character.localCharacter;
            var camera = local && MainCamera.instance != null
                ? MainCamera.instance.GetComponent<Camera>() : null;
            // Aims 4 cm behind the surface along the normal so the ray reaches the face instead of
            // stopping short of it.
            var target = point - normal * 0.04f;
            // A local first-person view shoots from the camera, or from the head if there is none;
            // third person and remote characters use the predicted shoulder pose, and remote ones
            // pass a null camera.
            var shoulder = local && !ToolCameraRig.ThirdPersonEnabled
                ? new Pose(camera != null ? camera.transform.position : from,
                    Quaternion.identity)
                : ToolCameraRig.PredictShoulderAim(
                    character, from, target, camera);
            var direction = (target - shoulder.position).normalized;
            float incidence = Vector3.Dot(normal, -direction);
            // Rejects grazing aims: incidence is the cosine between the normal and the reversed
            // ray, so 0.38 allows about 68 degrees.
            if (incidence < 0.38f) return false;
            if (ToolCameraRig.ScoutOccludes(
                    character, shoulder.position, point)) return false;
            HarvestHit projectileHit;
            if (!PickaxeTool.TryAimFromView(
                    new Ray(shoulder.position, direction),
                    from, reach, out projectileHit)) return false;
            // The shoulder ray must actually land on this tree and within the spot's radius and
            // angle.
            if (!SameTree(projectileHit, key)
                || !SameSurface(projectileHit, point, normal)) return false;
            var viewForward = camera != null
                ? camera.transform.forward : character.data.lookDirection;
            var projectileStart = camera != null
                ? camera.transform.position : shoulder.position;
            var targetDirection = (target - projectileStart).normalized;
            float alignment = Vector3.Dot(viewForward, targetDirection);
            // A cosine of 0.8 keeps the target within about 37 degrees of the view direction.
            if (alignment < 0.8f) return false;
            // Centering outweighs facing. Example: alignment 0.95 and incidence 0.7 give 2.85 +
            // 0.7 = 3.55.
            score = alignment * 3f + incidence;
            if (camera != null)
            {
                var view = camera.WorldToViewportPoint(point);
                // The point must be in front of the camera and inside the inner band of the
                // screen, 10 to 90 percent across and 12 to 88 percent up.
                if (view.z <= 0f || view.x < 0.1f || view.x > 0.9f
                    || view.y < 0.12f || view.y > 0.88f)
                    return false;
                HarvestHit visibleHit;
                // With a camera, the spot must also be reachable along a second ray from the
                // camera position, not only from the shoulder.
                if (ToolCameraRig.ScoutOccludes(
                        character, projectileStart, point)) return false;
                if (!PickaxeTool.TryAimFromView(
                        new Ray(projectileStart, targetDirection),
                        from, reach, out visibleHit)
                    || !SameTree(visibleHit, key)
                    || !SameSurface(visibleHit, point, normal))
                    return false;
            }
            return true;
        }

        /// <summary>Finds a nearby off-center spot on the same face of the piece.</summary>
        internal static BuildWeakSpot Next(PeakFortnite.Core.BuildPiece piece,
            Character character, HarvestHit hit, BuildWeakSpot previous,
            float reach, float now, int level)
        {
            var from = character.Head;
            var camera = character == Character.localCharacter
                && MainCamera.instance != null
                ? MainCamera.instance.GetComponent<Camera>() : null;
            // Aim checks run only for the local character with an active camera; otherwise
            // candidates are only traced from the head.
            bool alignToAim = camera != null && camera.isActiveAndEnabled;
            var aim = alignToAim ? camera.transform.position : from;
            var normal = hit.normal.normalized;
            // A zero normal stays zero after normalizing, so a degenerate hit yields no spot.
            if (normal.sqrMagnitude < 0.5f) return null;
            // On floors and ceilings the up cross product vanishes, so forward is used instead;
            // unlike NextTree, such faces still get spots.
            var axis = Vector3.Cross(Vector3.up, normal);
            if (axis.sqrMagnitude < 0.01f)
                axis = Vector3.Cross(Vector3.forward, normal);
            axis.Normalize();
            var axis2 = Vector3.Cross(normal, axis);
            // A previous spot is avoided only while it is still current for this same piece.
            bool avoidPrevious = previous?.IsCurrentFor(piece, now) == true;
            int first = UnityEngine.Random.Range(0, Offsets.Length);
            for (int offset = 0; offset < Offsets.Length; offset++)
            {
                var shift = Offsets[(first + offset) % Offsets.Length];
                var guessedPoint = hit.point + axis * shift.x + axis2 * shift.y;
                HarvestHit candidate;
                // Candidates without a collider are skipped because the piece tag is looked up
                // through it.
                if (!HarvestTargets.ValidatePoint(from, guessedPoint,
                    reach, out candidate) || candidate.collider == null) continue;
                var tag = candidate.collider.GetComponentInParent<BuildPieceTag>();
                // A missing tag gives null, which never equals piece.Id, so surfaces outside any
                // tagged piece are skipped.
                if (tag?.PieceId != piece.Id) continue;
                if (Vector3.Dot(candidate.normal, normal) < 0.35f) continue;
                if ((candidate.point - hit.point).sqrMagnitude
                    <= Radius * Radius) continue;
                if (avoidPrevious && (candidate.point - previous.Point).sqrMagnitude
                    <= Radius * Radius) continue;
                if (alignToAim)
                {
                    HarvestHit centralHit;
                    if (ToolCameraRig.ScoutOccludes(
                            character, aim, candidate.point)) continue;
                    // The ray aims 4 cm inside the candidate and must return the same target and
                    // surface, so spots hidden from the camera are dropped.
                    if (!PickaxeTool.TryAimFromView(
                            new Ray(aim, candidate.point
                                - candidate.normal * 0.04f - aim),
                            from, reach, out centralHit)) continue;
                    if (!HarvestTargets.SameTarget(candidate, centralHit)
                        || !SameSurface(centralHit, candidate.point,
                            candidate.normal)) continue;
                }
                // Returns the first candidate that passes; TreeKey stays null for piece spots.
                return new BuildWeakSpot(piece.Id, piece.GeometryVersion,
                    candidate.point, candidate.normal.normalized,
                    now + Lifetime, level);
            }
            return null;
        }
        /// <summary>
        /// Offset lengths range from about 0.60 to 0.70, all beyond Radius, so on a flat face the
        /// near-hit check does not reject them.
        /// </summary>
        private static readonly Vector2[] Offsets =
        {
            new Vector2(.56f, .26f), new Vector2(-.58f, .23f),
            new Vector2(.45f, -.42f), new Vector2(-.48f, -.36f),
            new Vector2(.03f, .62f), new Vector2(-.08f, -.59f),
            new Vector2(.70f, 0f), new Vector2(-.70f, 0f)
        };

        /// <summary>Candidate spot offsets around a tree hit.</summary>
        private static readonly Vector2[] TreeOffsets =
        {
            new Vector2(.28f, .29f), new Vector2(-.28f, .29f),
            new Vector2(.28f, -.29f), new Vector2(-.28f, -.29f),
            new Vector2(.04f, .39f), new Vector2(-.04f, -.39f),
            new Vector2(.05f, .58f), new Vector2(-.05f, -.58f),
            new Vector2(.39f, 0f), new Vector2(-.39f, 0f),
            new Vector2(.43f, .29f), new Vector2(-.43f, .29f),
            new Vector2(.43f, -.29f), new Vector2(-.43f, -.29f),
            new Vector2(.16f, .72f), new Vector2(-.16f, .72f),
            new Vector2(.16f, -.72f), new Vector2(-.16f, -.72f)
        };
        /// <summary>
        /// False when the hit cannot be identified as a tree or belongs to a different key.
        /// </summary>
        private static bool SameTree(HarvestHit hit, string treeKey)
        {
            HarvestTreePresentation.Target target;
            return HarvestTreePresentation.TryIdentify(hit, out target)
                && target.Key == treeKey;
        }
    }
}
