using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Pool;

namespace PeakFortnite.Runtime
{
    public static partial class PlacementFootAssist
    {
        private const float HardMaximumLift = 0.45f;
        public static float MaximumLift { get; set; } = 0.45f;
        internal static long AppliedSerial { get; private set; }
        internal static float LastAppliedLift { get; private set; }
        internal static double LastAppliedFixedTime { get; private set; }
        internal static int[] LastAppliedRootIds { get; private set; } = Array.Empty<int>();
        private const float Skin = 0.004f;
        private const float PathStep = 0.02f;
        private const float MinimumUpNormal = 0.25f;
        private const int MaximumEvidenceRoots = 4096;

        private readonly struct BodyShape
        {
            internal readonly Collider Collider;
            internal readonly bool LowerLeg;
            internal readonly bool Foot;
            internal readonly bool Trunk;
            internal readonly Vector3 Position;
            internal readonly Vector3 Scale;
            internal readonly Quaternion Rotation;
            internal readonly Matrix4x4 Matrix;
            internal readonly Bounds Bounds;

            internal BodyShape(
                Collider collider,
                bool lower,
                bool foot,
                bool trunk = false)
            {
                Collider = collider;
                LowerLeg = lower;
                Foot = foot;
                Trunk = trunk;
                PlacementFootAssist.PhysicsPose(
                    collider,
                    out Position,
                    out Rotation,
                    out Matrix);
                Scale = collider.transform.lossyScale;
                Bounds = new Bounds();
                Bounds = PlacementFootAssist.BodyBounds(this);
            }
        }

        private sealed class SourceShape
        {
            internal readonly MeshCollider Collider;
            internal readonly Bounds Bounds;
            internal readonly Vector3[] Vertices;
            internal readonly int[] Triangles;
            private Vector3[] _worldVertices;
            private readonly bool _footOnly;

            internal Vector3[] WorldVertices
            {
                get
                {
                    if (_worldVertices != null) return _worldVertices;
                    _worldVertices = new Vector3[Vertices.Length];
                    for (var i = 0; i < Vertices.Length; i++)
                        _worldVertices[i] = Collider.transform.TransformPoint(Vertices[i]);
                    return _worldVertices;
                }
            }

            internal bool CanLift(in BodyShape shape)
                => _footOnly ? shape.Foot : shape.LowerLeg;

            internal SourceShape(MeshCollider collider, bool footOnly = false)
            {
                Collider = collider;
                Bounds = PlacementFootAssist.WorldBounds(collider);
                _footOnly = footOnly;
                var geometry = SourceBuildingAssets.ReadGeometry(collider.sharedMesh);
                Vertices = geometry.Vertices;
                Triangles = geometry.Triangles;
            }
        }

        public static bool CanPlace(
            PeakFortnite.Core.PieceSpec spec,
            Vector3 origin,
            Mesh sourceCollision,
            out string reason,
            int ignorePiece = 0,
            bool allowAssist = true)
            => CanPlace(
                spec,
                origin,
                sourceCollision,
                out reason,
                out var _,
                ignorePiece,
                allowAssist,
                false,
                null);

        internal static bool
        CanPlace(
            PeakFortnite.Core.PieceSpec spec,
            Vector3 origin,
            Mesh sourceCollision,
            out string reason,
            out bool coneCorrection,
            int ignorePiece,
            bool allowAssist,
            bool allowOwnCone,
            IReadOnlyCollection<GameObject> pendingFootAssists)
        {
            reason = "";
            coneCorrection = false;
            if (spec == null
                || sourceCollision == null
                || sourceCollision.vertexCount == 0
                || !Finite(origin))
                return Fail(out reason, "Placement collision is unavailable");
            var position = origin + PieceVisuals.CellPosition(spec.Cell);
            if (!Finite(position))
                return Fail(out reason, "Placement position is invalid");
            GameObject query = null;
            try
            {
                var bounds = sourceCollision.bounds;
                bounds.center += position;
                // The small expansion keeps pieces that only touch a body face-to-face counted as
                // touching for the broad check.
                bounds.Expand(0.002f);
                List<SourceShape> sources = null;
                // Roof sources may lift only a foot, never a lower leg; see SourceShape.CanLift.
                var cone = spec.Kind == PeakFortnite.Core.PieceKind.Roof;
                // Only an unedited roof with the full roof mask counts as a pure cone for the
                // under-slope check.
                var pureCone = cone
                    && spec.EditCode == 0
                    && spec.EditMask
                    == PeakFortnite.Core.BuildRules.FullMask(
                        PeakFortnite.Core.PieceKind.Roof);
                var hadCorrection = false;
                // Only floors may lift the local player; other kinds refuse on any
                // real overlap, unless the own-cone case applies.
                var assistable = allowAssist
                    && spec.Kind
                    is PeakFortnite.Core.PieceKind.Floor;
                foreach (var character in Character.AllCharacters)
                {
                    if (!Live(character))
                        continue;
                    using var body = ListPool<BodyShape>.Get(out var shapes);
                    CollectBody(character, shapes);
                    if (shapes.Count == 0)
                        continue;
                    var localCharacter = character == Character.localCharacter;
                    // With pending assists, the local body is also tested at its lifted height, so
                    // a piece that only meets the raised body still gets solved.
                    var localPreview = localCharacter
                        && pendingFootAssists?.Count > 0;
                    var previewLift = localPreview ? Limit() : 0f;
                    var touches = false;
                    var previewTouches = false;
                    foreach (var shape in shapes)
                    {
                        if (!PlacementFootAssist.ValidPose(shape))
                            return Fail(out reason,
                                "Player collision transform is invalid");
                        // Bounds tests here are a cheap filter; exact penetration is computed in
                        // Solve.
                        touches |= bounds.Intersects(shape.Bounds);
                        if (localPreview)
                            previewTouches |= bounds.Intersects(
                                LiftBounds(shape.Bounds, previewLift));
                    }
                    if (!touches && !previewTouches)
                        continue;
                    // The query collider is made lazily, only once some player's bounds reach the
                    // piece, and is shared by later characters.
                    if (sources == null)
                    {
                        var created = CreateQuery(
                            sourceCollision,
                            position,
                            out query);
                        sources = new List<SourceShape> {
                            new(created, cone)
                        };
                    }
                    var affected = CanMove(character);
                    var held = HeldColliders(character);
                    // The player may stand on their own cone only when steady on the ground:
                    // conscious, grounded and not jumping or charging a jump.
                    var ownCone = cone
                        && allowOwnCone
                        && localCharacter
                        && character.data.fullyConscious
                        && character.data.isGrounded
                        && !character.data.isJumping
                        && !character.data.chargingJump;
                    var assist = localCharacter && assistable || ownCone;
                    var lift = 0f;
                    // Solve runs only for real bounds overlap; a preview-only touch skips it, and
                    // lift stays 0.
                    if (touches
                        && !Solve(
                            shapes,
                            sources,
                            assist,
                            affected,
                            held,
                            ignorePiece,
                            out lift,
                            out reason))
                        return false;
                    if (pureCone
                        && touches
                        && HasPlayerUnderSlope(
                            shapes,
                            position,
                            lift))
                        return Fail(out reason,
                            "A player is under this cone");
                    // A lift within Skin is treated as no correction.
                    hadCorrection |= ownCone && lift > Skin;
                    if (!localPreview)
                        continue;
                    using var preview = ListPool<SourceShape>.Get(
                        out var previewSources);
                    CollectNearbySources(
                        shapes,
                        pendingFootAssists,
                        ignorePiece,
                        previewSources);
                    if (previewSources.Count == 0)
                        continue;
                    // When this piece itself lifts the player, it joins the preview sources so the
                    // combined lift is solved together with the pending pieces.
                    if (lift > Skin)
                        previewSources.Add(sources[0]);
                    if (!Solve(
                            shapes,
                            previewSources,
                            true,
                            affected,
                            held,
                            ignorePiece,
                            out _,
                            out reason))
                        return false;
                }
                coneCorrection = hadCorrection;
                return true;
            }
            catch (Exception)
            {
                return Fail(out reason,
                    "Placement clearance could not be checked");
            }
            finally
            {
                // Runs on every path, including early returns inside the loop, so the query object
                // never outlives the call.
                ReleaseQuery(query, false);
            }
        }

        /// <summary>
        /// Builds a hidden, unsaved non-convex mesh collider on the piece collision layer. The
        /// caller owns the returned GameObject and must pass it to ReleaseQuery.
        /// </summary>
        internal static MeshCollider CreateQuery(
            Mesh mesh,
            Vector3 position,
            out GameObject query)
        {
            query = new GameObject("Placement foot clearance query") {
                hideFlags = HideFlags.HideAndDontSave,
                layer = PieceVisuals.CollisionLayer()
            };
            try
            {
                query.transform.position = position;
                var created = query.AddComponent<MeshCollider>();
                // The collider stays disabled while its mesh and convex flag are set and is
                // enabled only once configured.
                created.enabled = false;
                created.sharedMesh = mesh;
                created.convex = false;
                created.enabled = true;
                // Without a sync, physics queries in this frame would still see the new collider
                // at its spawn pose.
                Physics.SyncTransforms();
                return created;
            }
            catch
            {
                // On failure the half-built object is released here, then the exception passes on;
                // query is still set for the caller.
                ReleaseQuery(query, false);
                throw;
            }
        }

        /// <summary>
        /// Colliders are disabled and the object deactivated first, because Destroy only takes
        /// effect at frame end and queries before that would still hit it.
        /// </summary>
        internal static void ReleaseQuery(GameObject query, bool immediate = false)
        {
            if (query == null) return;
            foreach (var collider in query
                .GetComponentsInChildren<Collider>(true))
                collider.enabled = false;
            query.SetActive(false);
            if (immediate) UnityEngine.Object.DestroyImmediate(query);
            else UnityEngine.Object.Destroy(query);
        }

        public static bool TryLiftLocal(
            GameObject newPieceRoot)
            => TryLiftLocal(new[] { newPieceRoot }, out _);

        public static bool TryLiftLocal(
            IEnumerable<GameObject> newPieceRoots)
            => TryLiftLocal(newPieceRoots, out _);

        public static bool
        TryLiftLocal(GameObject newPieceRoot, out string reason)
            => TryLiftLocal(new[] { newPieceRoot }, out reason);

        /// <summary>
        /// Lifts the local player by the solved amount when freshly placed roots overlap their
        /// feet. Returns false without a reason when there is nothing to do, or with a reason when
        /// the lift is refused.
        /// </summary>
        public static bool TryLiftLocal(
            IEnumerable<GameObject> newPieceRoots,
            out string reason)
        {
            reason = "";
            var local = Character.localCharacter;
            if (!Live(local)
                || local.refs?.ragdoll == null
                || newPieceRoots == null)
                return false;
            try
            {
                // Transforms of just-spawned pieces must reach physics before the penetration
                // tests.
                Physics.SyncTransforms();
                using var body = ListPool<BodyShape>.Get(out var shapes);
                CollectBody(local, shapes);
                if (shapes.Count == 0) return false;
                using var sources = ListPool<SourceShape>.Get(out var candidates);
                CollectNearbySources(
                    shapes,
                    newPieceRoots,
                    0,
                    candidates);
                if (candidates.Count == 0) return false;
                if (!Solve(
                    shapes,
                    candidates,
                    true,
                    CanMove(local),
                    HeldColliders(local),
                    0,
                    out var lift,
                    out reason)
                    || lift <= Skin)
                    return false;
                local.refs.ragdoll.MoveAllRigsInDirection(Vector3.up * lift);
                // Up to MaximumEvidenceRoots collider object ids are recorded. These are collider
                // GameObjects, which may not be the roots passed in.
                var ids = new int[Math.Min(
                    candidates.Count,
                    MaximumEvidenceRoots)];
                for (var i = 0; i < ids.Length; i++)
                    ids[i] = candidates[i].Collider.gameObject.GetInstanceID();
                LastAppliedRootIds = ids;
                LastAppliedLift = lift;
                LastAppliedFixedTime = Time.fixedTimeAsDouble;
                // The serial goes up once per applied lift, so observers can tell two lifts of
                // equal size apart.
                AppliedSerial++;
                return true;
            }
            catch (Exception)
            {
                return Fail(out reason,
                    "Foot clearance changed before the placement assist");
            }
        }

        /// <summary>
        /// Grows the bounds to cover the box at its original and raised heights, plus a 0.008
        /// margin. Example: height 1.8 centred at y 0.9, lift 0.45 gives y 0 to 2.25, then padded
        /// by 0.004 on each side.
        /// </summary>
        private static Bounds
        LiftBounds(Bounds bounds, float lift)
        {
            bounds.Encapsulate(new Bounds(
                bounds.center + Vector3.up * lift,
                bounds.size));
            bounds.Expand(0.008f);
            return bounds;
        }

        /// <summary>
        /// Adds non-preview, usable, non-convex mesh colliders from the roots whose world bounds
        /// reach the whole body swept up by Limit(). Each collider is added only once, and
        /// ignorePiece is skipped when positive.
        /// </summary>
        private static void CollectNearbySources(
            List<BodyShape> body,
            IEnumerable<GameObject> roots,
            int ignorePiece,
            List<SourceShape> sources)
        {
            // body must not be empty; callers check Count first.
            var body_bounds = body[0].Bounds;
            foreach (var shape in body) body_bounds.Encapsulate(shape.Bounds);
            body_bounds = LiftBounds(body_bounds, Limit());
            using var _ = HashSetPool<MeshCollider>.Get(out var seen);
            foreach (var root in roots)
            {
                if (root == null) continue;
                var collider = root.GetComponent<MeshCollider>();
                var tag = root.GetComponent<BuildPieceTag>();
                if (tag == null
                    || tag.Preview
                    || ignorePiece > 0 && tag.PieceId == ignorePiece
                    || !Usable(collider)
                    || collider.sharedMesh == null
                    || collider.convex
                    || !seen.Add(collider)
                    || !body_bounds.Intersects(WorldBounds(collider)))
                    continue;
                sources.Add(new(
                    collider,
                    tag.Kind == PeakFortnite.Core.PieceKind.Roof));
            }
        }

        /// <summary>
        /// Finds the smallest upward lift that frees every body shape from the sources. Returns
        /// true with lift 0 when nothing overlaps by more than Skin. Fails when a shape other than
        /// a liftable lower leg or foot overlaps, the player can't move, no foot is involved, or
        /// the lift exceeds Limit().
        /// </summary>
        private static bool Solve(
            List<BodyShape> body,
            List<SourceShape> sources,
            bool assistable,
            bool canMove,
            Collider[] held,
            int ignorePiece,
            out float lift,
            out string reason)
        {
            lift = 0f;
            reason = "";
            var needed = false;
            var feetCovered = false;
            var limit = Limit();
            foreach (var source in sources)
            {
                if (!ValidPose(source.Collider.transform))
                    return Fail(out reason,
                        "Structure transform is invalid");
                foreach (var shape in body)
                {
                    var bodyCollider = shape.Collider;
                    if (!PlacementFootAssist.ValidPose(shape))
                        return Fail(out reason,
                            "Player collision transform is invalid");
                    if (!OverlapsBounds(shape, Vector3.zero, source)) continue;
                    if (!Primitive(bodyCollider))
                        return Fail(out reason,
                            "Player collision shape is unsupported");
                    if (!Penetration(
                        shape,
                        Vector3.zero,
                        source.Collider,
                        out var sourceDirection,
                        out var sourceDepth))
                    {
                        // No penetration can still mean the shape is fully inside a closed mesh,
                        // since ComputePenetration with a non-convex mesh works on its surface.
                        if (Enclosed(shape, Vector3.zero, source))
                            return Fail(out reason,
                                "A player is inside this piece");
                        continue;
                    }
                    if (sourceDepth <= Skin) continue;
                    if (!assistable || !source.CanLift(shape))
                        return Fail(out reason,
                            "A player blocks this piece");
                    if (!canMove
                        || !UpwardEscape(
                            sourceDirection,
                            sourceDepth,
                            limit,
                            out var requiredLift))
                        return Fail(out reason,
                            "Jump higher to clear this piece");
                    needed = true;
                    feetCovered |= shape.Foot;
                    lift = Mathf.Max(lift, requiredLift);
                }
            }
            if (!needed) return true;
            // A knee alone may not be lifted; at least one foot must be among the shapes
            // overlapping.
            if (!feetCovered)
                return Fail(out reason,
                    "A player's lower leg blocks this piece");
            var solved = false;
            // Lifting can push one shape into a different face of a source, so penetration is
            // rechecked at the new height. Each pass adds the largest remaining need, for at most
            // 8 passes.
            for (var attempt = 0; attempt < 8; attempt++)
            {
                if (lift > limit || !Finite(lift))
                    return Fail(out reason,
                        "Jump higher to clear this piece");
                var increase = 0f;
                foreach (var source in sources)
                    foreach (var shape in body)
                    {
                        var bodyCollider = shape.Collider;
                        var offset = Vector3.up * lift;
                        if (!OverlapsBounds(shape, offset, source)) continue;
                        if (!Primitive(bodyCollider))
                            return Fail(out reason,
                                "Player collision shape is unsupported");
                        if (!Penetration(
                            shape,
                            offset,
                            source.Collider,
                            out var direction,
                            out var depth))
                        {
                            if (Enclosed(shape, offset, source))
                                return Fail(out reason,
                                    "A player is inside this piece");
                            continue;
                        }
                        if (depth <= Skin) continue;
                        // At this stage only the lift permission applies; assistable was already
                        // required in the first pass.
                        if (!source.CanLift(shape)
                            || !UpwardEscape(
                                direction,
                                depth,
                                limit,
                                out var required))
                            return Fail(out reason,
                                "A player blocks this piece");
                        increase = Mathf.Max(increase, required);
                    }
                if (increase <= Skin)
                {
                    solved = true;
                    break;
                }
                lift += increase;
            }
            if (!solved)
                return Fail(out reason,
                    "Jump higher to clear this piece");
            // Even when the lifted pose is clear of the sources, the path up must not pass through
            // other geometry.
            if (!PathClear(
                body,
                held,
                sources,
                ignorePiece,
                lift))
                return Fail(out reason,
                    "There is no headroom for this piece");
            return true;
        }

        /// <summary>
        /// Checks that each body shape can rise by lift without entering other colliders. Own body
        /// and held colliders, the sources, ignored pairs and the ignored piece are skipped. Source
        /// pieces are checked in PathStep increments, and may only be met by liftable shapes from
        /// below.
        /// </summary>
        private static bool PathClear(
            List<BodyShape> body,
            Collider[] held,
            List<SourceShape> sources,
            int ignorePiece,
            float lift)
        {
            using var ownPool = HashSetPool<Collider>.Get(out var own);
            foreach (var shape in body) own.Add(shape.Collider);
            foreach (var held_collider in held ?? Array.Empty<Collider>())
                if (held_collider != null) own.Add(held_collider);
            using var __ = HashSetPool<Collider>.Get(out var candidate_set);
            foreach (var source in sources) candidate_set.Add(source.Collider);
            foreach (var shape in body)
            {
                var bodyCollider = shape.Collider;
                // A non-primitive or invalid body shape cannot be checked, so the path is treated
                // as blocked.
                if (!Primitive(bodyCollider)
                    || !PlacementFootAssist.ValidPose(shape))
                    return false;
                foreach (var hit in Sweep(
                    shape,
                    lift + Skin))
                {
                    var collider = hit.collider;
                    if (IgnoreObstacle(
                        bodyCollider,
                        collider,
                        candidate_set,
                        own,
                        ignorePiece))
                        continue;
                    var overlaps = Penetration(
                        shape,
                        Vector3.zero,
                        collider,
                        out var direction,
                        out _);
                    // Any hit ahead of the start blocks. A hit at the start is allowed only when
                    // the shape already rests on it with a normal pointing up by more than
                    // MinimumUpNormal.
                    if (hit.distance > Skin
                        || overlaps && direction.y <= MinimumUpNormal)
                        return false;
                }
                {
                    var destination = shape.Bounds;
                    destination.Encapsulate(new Bounds(
                        destination.center + Vector3.up * lift,
                        destination.size));
                    destination.Expand(0.008f);
                    // Static overlaps back up the sweep, which misses colliders the shape already
                    // touches at its start.
                    var overlaps = Physics.OverlapBox(
                        destination.center,
                        destination.extents,
                        Quaternion.identity,
                        Physics.AllLayers,
                        QueryTriggerInteraction.Ignore);
                    foreach (var collider in overlaps)
                    {
                        if (IgnoreObstacle(
                            bodyCollider,
                            collider,
                            candidate_set,
                            own,
                            ignorePiece))
                            continue;
                        var candidate_overlaps = Penetration(
                            shape,
                            Vector3.zero,
                            collider,
                            out _,
                            out var candidate_depth);
                        // Sampled every PathStep up to lift; lift 0.1 tests offsets 0.02, 0.04 …
                        // 0.1. An obstacle touched at the start may only be pressed from below and
                        // not deepened by more than Skin.
                        var sampled_lift = Mathf.Min(PathStep, lift);
                        while (true)
                        {
                            var sampled_offset = Vector3.up * sampled_lift;
                            if (Penetration(
                                shape,
                                sampled_offset,
                                collider,
                                out var direction,
                                out var depth)
                                && depth > Skin
                                && (!candidate_overlaps
                                    || direction.y < MinimumUpNormal
                                    || depth > candidate_depth + Skin))
                                return false;
                            if (sampled_lift >= lift) break;
                            sampled_lift = Mathf.Min(
                                sampled_lift + PathStep,
                                lift);
                        }
                    }
                    foreach (var source in sources)
                    {
                        var sampled_lift = Mathf.Min(PathStep, lift);
                        while (true)
                        {
                            var sampled_offset = Vector3.up * sampled_lift;
                            if (OverlapsBounds(
                                shape,
                                sampled_offset,
                                source))
                            {
                                var touching = Penetration(
                                    shape,
                                    sampled_offset,
                                    source.Collider,
                                    out var direction,
                                    out var depth);
                                if (touching
                                    && depth > Skin
                                    && (!source.CanLift(shape)
                                        || direction.y < MinimumUpNormal))
                                    return false;
                                if (!touching
                                    && Enclosed(
                                        shape,
                                        sampled_offset,
                                        source))
                                    return false;
                            }
                            if (sampled_lift >= lift) break;
                            sampled_lift = Mathf.Min(
                                sampled_lift + PathStep,
                                lift);
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Runs Solve on given collider groups; feet count as lower leg and foot, calves as lower
        /// leg, and rest as neither.
        /// </summary>
        internal static bool ValidateFixture(
            MeshCollider candidate,
            Collider[] feet,
            Collider[] calves,
            Collider[] rest,
            bool assistable,
            bool canMove,
            Collider[] held,
            out float lift,
            out string reason)
            => ValidateFixture(
                new[] { candidate },
                feet,
                calves,
                rest,
                assistable,
                canMove,
                held,
                0,
                out lift,
                out reason);

        internal static bool ValidateFixture(
            MeshCollider[] candidates,
            Collider[] feet,
            Collider[] calves,
            Collider[] rest,
            bool assistable,
            bool canMove,
            Collider[] held,
            int ignorePiece,
            out float lift,
            out string reason)
        {
            var body = new List<BodyShape>();
            static void AddColliders(
                Collider[] colliders,
                bool lower,
                bool foot,
                ref List<BodyShape> body)
            {
                foreach (var collider in colliders ?? Array.Empty<Collider>())
                    if (Usable(collider))
                        body.Add(new BodyShape(
                            collider,
                            lower,
                            foot));
            }
            AddColliders(feet, true, true, ref body);
            AddColliders(calves, true, false, ref body);
            AddColliders(rest, false, false, ref body);
            var sources = new List<SourceShape>();
            foreach (var c in candidates)
                sources.Add(new(c));
            return Solve(
                body,
                sources,
                assistable,
                canMove,
                held,
                ignorePiece,
                out lift,
                out reason);
        }

        internal static Vector3 Abs(Vector3 v)
            => new(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z));

        private static Collider[] HeldColliders(Character character)
        {
            var item = character.data.currentItem;
            return item != null
                ? item.GetComponentsInChildren<Collider>(true)
                : Array.Empty<Collider>();
        }

        private static void CollectBody(
            Character character,
            List<BodyShape> body)
        {
            var ragdoll = character.refs?.ragdoll;
            if (ragdoll?.partList == null) return;
            using var _ = HashSetPool<Collider>.Get(out var seen);
            using var __ = ListPool<Collider>.Get(out var scratch);
            foreach (var part in ragdoll.partList)
            {
                if (part == null ||
                    part.partType == BodypartType.Old_Torso ||
                    part.Rig == null)
                    continue;
                var foot = part.partType
                    == BodypartType.Foot_L
                    || part.partType == BodypartType.Foot_R;
                var lowerLeg = foot
                    || part.partType == BodypartType.Knee_L
                    || part.partType == BodypartType.Knee_R;
                var trunk = part.partType
                    is BodypartType.Hip
                    or BodypartType.Torso;
                scratch.Clear();
                part.GetComponentsInChildren(true, scratch);
                foreach (var collider in scratch)
                {
                    if (!Usable(collider)
                        || collider.attachedRigidbody != part.Rig
                        || !seen.Add(collider)) continue;
                    body.Add(new BodyShape(
                        collider,
                        lowerLeg,
                        foot,
                        trunk));
                }
            }
        }

        /// <summary>
        /// Gives the pose physics holds for the collider. When a rigidbody's pose differs from its
        /// transform, as before a transform sync, the transform pose is moved by that difference.
        /// </summary>
        private static void PhysicsPose(
            Collider collider,
            out Vector3 position,
            out Quaternion rotation,
            out Matrix4x4 matrix)
        {
            var transform = collider.transform;
            position = transform.position;
            rotation = transform.rotation;
            matrix = transform.localToWorldMatrix;
            var body = collider.attachedRigidbody;
            if (body == null) return;
            var difference = body.rotation
                * Quaternion.Inverse(body.transform.rotation);
            var offset = body.position
                - difference * body.transform.position;
            position = offset + difference * position;
            rotation = difference * rotation;
            matrix = Matrix4x4.TRS(
                offset,
                difference,
                Vector3.one) * matrix;
        }

        private static bool IgnoreObstacle(
            Collider body,
            Collider obstacle,
            HashSet<Collider> candidates,
            HashSet<Collider> own,
            int ignorePiece)
            => !Usable(obstacle)
                || candidates.Contains(obstacle)
                || own.Contains(obstacle)
                || Physics.GetIgnoreLayerCollision(
                    body.gameObject.layer,
                    obstacle.gameObject.layer)
                || Physics.GetIgnoreCollision(body, obstacle)
                || (ignorePiece > 0
                    && obstacle.GetComponentInParent<BuildPieceTag>()
                        is { Preview: false } preserved
                    && preserved.PieceId == ignorePiece);

        private static bool Penetration(
            in BodyShape body,
            Vector3 offset,
            Collider obstacle,
            out Vector3 direction,
            out float depth)
        {
            PhysicsPose(
                obstacle,
                out var obstaclePosition,
                out var obstacleRotation,
                out _);
            var overlaps = Physics.ComputePenetration(
                body.Collider,
                body.Position + offset,
                body.Rotation,
                obstacle,
                obstaclePosition,
                obstacleRotation,
                out direction,
                out depth);
            if (overlaps
                && (!Finite(direction) || !Finite(depth)))
                throw new InvalidOperationException(
                    "Invalid penetration result");
            return overlaps;
        }

        /// <summary>
        /// Finds the vertical lift that clears a penetration along normal. Example: depth 0.1,
        /// normal.y 0.5 gives 0.1/0.5 + 0.004 = 0.204. Normals flatter than MinimumUpNormal can't
        /// be escaped upward.
        /// </summary>
        private static bool UpwardEscape(
            Vector3 normal,
            float depth,
            float limit,
            out float required)
        {
            required = 0f;
            if (!Finite(normal)
                || !Finite(depth)
                || normal.y < MinimumUpNormal
                || depth > limit
                || limit <= Skin) return false;
            required = depth / normal.y + Skin;
            return Finite(required) && required <= limit;
        }

        /// <summary>
        /// Catches a shape fully inside a mesh, where no surface is touched: either its centre is
        /// enclosed, or a mesh vertex lies strictly inside the shape.
        /// </summary>
        private static bool Enclosed(
            in BodyShape body,
            Vector3 offset,
            SourceShape source)
        {
            if (EnclosedCenter(body, offset, source)) return true;
            foreach (var vertex in source.WorldVertices)
                if (StrictlyInside(body, offset, vertex)) return true;
            return false;
        }

        /// <summary>
        /// Exact world box of the mesh's local bounds: all eight corners are transformed, so
        /// rotation and scale are handled.
        /// </summary>
        private static Bounds WorldBounds(MeshCollider collider)
        {
            var bounds = collider.sharedMesh.bounds;
            var result = new Bounds(
                collider.transform.TransformPoint(bounds.center),
                Vector3.zero);
            for (var x = -1; x <= 1; x += 2)
                for (var y = -1; y <= 1; y += 2)
                    for (var z = -1; z <= 1; z += 2)
                        result.Encapsulate(collider.transform.TransformPoint(
                            bounds.center + Vector3.Scale(
                                bounds.extents,
                                new Vector3(x, y, z))));
            return result;
        }

        private static bool Live(Character character)
            => character != null
                && character.data != null
                && !character.data.dead;

        private static bool CanMove(Character character)
            => !character.data.passedOut
                && !character.data.fullyPassedOut
                && !character.data.isKinecmatic
                && !character.data.isClimbingAnything;

        private static bool Usable(Collider collider)
            => collider != null
                && collider.enabled
                && !collider.isTrigger
                && collider.gameObject.activeInHierarchy;

        private static bool Primitive(Collider collider)
            => collider is CapsuleCollider
                or BoxCollider
                or SphereCollider;

        /// <summary>
        /// MaximumLift is public, so it is clamped to 0..HardMaximumLift; a non-finite value turns
        /// the assist off.
        /// </summary>
        private static float Limit()
        {
            if (!Finite(MaximumLift)) return 0f;
            return Mathf.Clamp(
                MaximumLift,
                0f,
                HardMaximumLift);
        }

        /// <summary>
        /// A near-zero or negative lossy scale is rejected, as physics queries on such a pose are
        /// not meaningful.
        /// </summary>
        private static bool
        ValidPose(Transform transform)
        {
            var scale = transform.lossyScale;
            var rotation = transform.rotation;
            return Finite(transform.position)
                && Finite(scale)
                && scale.x > 0.0001f
                && scale.y > 0.0001f
                && scale.z > 0.0001f
                && Finite(rotation.x)
                && Finite(rotation.y)
                && Finite(rotation.z)
                && Finite(rotation.w);
        }

        private static bool Finite(Vector3 v)
            => Finite(v.x) && Finite(v.y) && Finite(v.z);

        private static bool Finite(float v)
            => !float.IsNaN(v) && !float.IsInfinity(v);

        private static bool Fail(out string reason, string message)
        {
            reason = message;
            return false;
        }
    }
}
