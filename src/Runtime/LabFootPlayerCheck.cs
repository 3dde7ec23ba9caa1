/*
 * Runs two disposable lab checks in the offline Airport scene that test how placement-driven foot
 * correction treats the real local player's ragdoll. The single-fixture path works in three steps.
 * Begin measures the foot colliders, times repeated clearance queries, spawns a floor piece whose
 * top sits 35 mm above the lowest foot, and queues the foot assist for it. Probe, called after a
 * physics step, compares the assist's serial, lift and timing against the baseline that Begin
 * stored in static fields, and Clear destroys the piece. The nested BatchCheck snapshots the world
 * and ragdoll, submits a floor and a ramp request into one pending command batch, reads their
 * replies in Probe, and restores everything in its own Clear.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using PeakFortnite.Core;
using UnityEngine;
using Photon.Pun;
using UnityEngine.SceneManagement;

namespace PeakFortnite.Runtime;

/// <summary>
/// One-shot native Airport check for baked-floor correction with a real player.
/// It avoids walking: the standing ragdoll is moved through its own joints, the
/// real foot primitives are tested against an authored source floor, and the
/// placement-owned pose path must apply exactly one bounded correction.  The
/// fixture is disposable and never edits Main's save world.
/// </summary>
internal static class LabFootPlayerCheck
{
    /// <summary>
    /// Piece object spawned by Begin; while it is null, Probe refuses to run.
    /// </summary>
    private static GameObject _root;
    /// <summary>
    /// Character centre at scheduling time; Probe requires the body's Y to have risen by more than
    /// 1 cm since then.
    /// </summary>
    private static Vector3 _before;
    /// <summary>
    /// World Y of the fixture floor's top, equal to the lowest foot bound plus 0.035 at scheduling.
    /// </summary>
    private static float _top;
    private static Character _character;
    /// <summary>
    /// Real time at scheduling; Probe only passes more than 0.1 s later.
    /// </summary>
    private static double _started;
    /// <summary>
    /// Physics time at scheduling; the applied correction must carry a later fixed time.
    /// </summary>
    private static double _startFixedTime;
    /// <summary>
    /// Value of PlacementFootAssist.AppliedSerial at scheduling; Probe needs a larger serial to
    /// count a new correction.
    /// </summary>
    private static long _startSerial;
    /// <summary>
    /// Instance id looked up in PlacementFootAssist.LastAppliedRootIds to tie a correction to this
    /// fixture.
    /// </summary>
    private static int _rootId;
    /// <summary>
    /// Number of foot colliders seen at scheduling; Probe fails if a different number is found
    /// later.
    /// </summary>
    private static int _feetCount;
    /// <summary>
    /// Deepest foot overlap with the fixture at scheduling; the test needs it to exceed 4 mm.
    /// </summary>
    private static float _initialPenetration;
    /// <summary>
    /// Collider identity and mesh size captured at scheduling, so Probe can detect a replaced
    /// collider or a rebuilt mesh.
    /// </summary>
    private static MeshCollider _sourceCollider;
    private static Mesh _sourceMesh;
    private static int _sourceVertices;
    private static int _sourceTriangleIndices;

    /// <summary>
    /// Lazily yields the solid primitive colliders of both feet. It keeps only enabled, active,
    /// non-trigger capsule, sphere or box colliders whose attached rigidbody is that foot part's
    /// own Rig, so colliders on other bodies and mesh colliders are skipped. Each foreach runs the
    /// scan again, so the results reflect the current state. BatchCheck reuses it.
    /// </summary>
    private static IEnumerable<Collider> Feet(Character ch)
    {
        foreach (var part in ch.refs.ragdoll.partList)
        {
            // Because && binds tighter than ||, this skips null parts and any part that is neither
            // the left nor the right foot.
            if (part == null || part.partType != BodypartType.Foot_L && part.partType != BodypartType.Foot_R) continue;
            foreach (var c in part.GetComponentsInChildren<Collider>(true))
                if (c.enabled && c.gameObject.activeInHierarchy && !c.isTrigger && c.attachedRigidbody == part.Rig &&
                    (c is CapsuleCollider || c is SphereCollider || c is BoxCollider))
                    yield return c;
        }
    }

    /// <summary>
    /// Validates the scene and the player, then builds and schedules the fixture. It returns a FAIL
    /// string for preflight or penetration shortfalls and throws for precondition failures;
    /// whatever happens, nothing is left active on failure.
    /// </summary>
    internal static string Begin(BuildSession session, BuilderController controller)
    {
        // Starts from a clean state; Clear also tears down any active batch fixture.
        Clear();
        var active = SceneManager.GetActiveScene();
        var ch = Character.localCharacter;
        // Requires an initialized session and a conscious local character with a ragdoll, and
        // rejects a networked room unless Photon offline mode is on.
        if (active.name != "Airport" || !session.Initialized ||
            ch?.refs?.ragdoll == null || !ch.data.fullyConscious ||
            session.Network.InRoom && !PhotonNetwork.OfflineMode)
            throw new InvalidOperationException("Offline Airport with conscious local character required");
        // The squared-speed limit 0.0225 corresponds to an average speed of 0.15 m/s.
        if (!ch.data.isGrounded || ch.data.isJumping || ch.data.chargingJump ||
            ch.data.isClimbingAnything || ch.data.avarageVelocity.sqrMagnitude > .0225f)
            throw new InvalidOperationException("Stand still on the Airport ground before the native foot test");

        controller.StowTools();
        // Pushes pending transform changes into physics so the collider bounds read below are
        // current.
        Physics.SyncTransforms();
        float lowest = float.PositiveInfinity;
        int feet = 0;
        foreach (var c in Feet(ch))
        {
            lowest = Mathf.Min(lowest, c.bounds.min.y);
            feet++;
        }
        // lowest stays infinite only when no feet were found, so both checks guard the same empty
        // case.
        if (feet == 0 || float.IsInfinity(lowest))
            throw new InvalidOperationException("Native foot colliders unavailable");

        // The spec uses the default cell and is only used to build a mesh and run assist checks;
        // it is never placed in the build world.
        var spec = new PieceSpec(default, PieceKind.Floor, 0, BuildMaterial.Wood);
        var visual = PieceVisuals.BuildMesh(spec);
        Vector3 origin = ch.Center - new Vector3(2.56f, 0, 2.56f);
        // Solves the origin so the mesh top lands 0.035 above the lowest foot. For example, lowest
        // = 1.000 and bounds.max.y = 0.2 give origin.y = 0.835 and a top of 1.035, which
        // guarantees the feet start inside the floor.
        origin.y = lowest + .035f - visual.bounds.max.y;
        string measured;
        try
        {
            // A preflight refusal returns a FAIL string instead of throwing; the finally still
            // destroys the temporary mesh.
            if (!PlacementFootAssist.CanPlace(spec, origin, visual, out var feetReason, 0, true))
                return "FAIL native foot preflight: " + feetReason;
            _top = origin.y + visual.bounds.max.y;
            // Timing runs before the fixture exists, so it measures queries against the player
            // alone.
            measured = MeasureRepeatedClearance(spec, origin, visual);
        }
        finally { UnityEngine.Object.Destroy(visual); }
        try
        {
            // Baselines are captured before the piece is created and queued, so Probe only credits
            // corrections made after this point.
            _before = ch.Center;
            _character = ch;
            _started = Time.realtimeSinceStartupAsDouble;
            _startFixedTime = Time.fixedTimeAsDouble;
            _startSerial = PlacementFootAssist.AppliedSerial;
            // The piece object is created directly through PieceVisuals and is not added to
            // session.World, which keeps the saved world untouched.
            _root = PieceVisuals.Create(new BuildPiece
            {
                Id = int.MaxValue - 20,
                OwnerId = session.Network.LocalActor,
                Spec = spec,
                Health = 140,
                MaxHealth = 140
            }, origin, false, true);
            _rootId = _root.GetInstanceID();
            _sourceCollider = _root.GetComponent<MeshCollider>();
            // Probe compares against this exact collider and mesh, so the fixture cannot proceed
            // without them.
            if (_sourceCollider == null || _sourceCollider.sharedMesh == null)
                throw new InvalidOperationException("Native foot fixture collision is unavailable");
            _sourceMesh = _sourceCollider.sharedMesh;
            _sourceVertices = _sourceMesh.vertexCount;
            _sourceTriangleIndices = _sourceMesh.triangles.Length;
            // Syncs transforms so the new collider's pose is visible to ComputePenetration.
            Physics.SyncTransforms();
            foreach (var c in Feet(ch))
            {
                _feetCount++;
                if (Physics.ComputePenetration(c, c.transform.position, c.transform.rotation,
                        _sourceCollider, _sourceCollider.transform.position, _sourceCollider.transform.rotation,
                        out _, out float depth))
                    _initialPenetration = Mathf.Max(_initialPenetration, depth);
            }
            // A fixture that does not bury a foot by more than 4 mm cannot show a correction, so
            // it is removed and reported instead of queued.
            if (_feetCount == 0 || _initialPenetration <= 0.004f)
            {
                string failure = "FAIL native foot fixture needs real initial primitive penetration above 4mm; depth=" +
                    _initialPenetration.ToString("F4") + "m";
                Clear();
                return failure;
            }
            // The correction happens later through the session's queue, so its result can only be
            // read by Probe.
            session.QueuePlacementFootAssist(_root);
            return "Scheduled real-ragdoll source-floor correction; active foot colliders=" + _feetCount +
                "; initialDepth=" + _initialPenetration.ToString("F4") + "m; startSerial=" + _startSerial +
                ". Run footplayerprobe after a physics step, then footplayerclear.\n" + measured;
        }
        catch
        {
            // Any exception after spawning removes the fixture before the exception is rethrown.
            Clear();
            throw;
        }
    }

    /// <summary>
    /// Runs 3 batches of 16 CanPlace calls, alternating the real origin (even i) with a copy
    /// shifted 0.25 right (odd i). The last argument is atOrigin, so each call expects acceptance
    /// exactly on even indices; odd ones must be refused with the player-block reason. Each batch's
    /// cost per query is ticks × 1000 / Frequency / 16 ms. After sorting, samples[1] is the median
    /// of the three, and the text reports 48 checks.
    /// </summary>
    private static string MeasureRepeatedClearance(PieceSpec spec, Vector3 origin, Mesh mesh)
    {
        var offsetOrigin = origin + Vector3.right * .25f;
        var samples = new double[3];
        for (int sample = 0; sample < samples.Length; sample++)
        {
            long clock = Stopwatch.GetTimestamp();
            for (int i = 0; i < 16; i++)
            {
                bool atOrigin = (i & 1) == 0;
                bool ok = PlacementFootAssist.CanPlace(spec, atOrigin ? origin : offsetOrigin, mesh, out string reason, 0, atOrigin);
                // Throws on any result that differs from the expected one, and also when a refusal
                // carries a different reason text.
                if (ok != atOrigin || (!ok && reason != "A player blocks this piece"))
                    throw new InvalidOperationException("Repeated native floor clearance changed: " + reason);
            }
            samples[sample] = (Stopwatch.GetTimestamp() - clock) * 1000d / Stopwatch.Frequency / 16d;
        }
        Array.Sort(samples);
        return "PASS repeated native foot clearance: " + (16 * samples.Length) + " accepted/blocked checks; " +
               samples[1].ToString("F3") + " ms per query, median of three batches";
    }

    /// <summary>
    /// Verifies the queued correction after at least one physics step. It returns PASS or FAIL with
    /// every measured value, and throws only when no fixture exists or its collider is gone.
    /// </summary>
    internal static string Probe()
    {
        if (_root == null || _character == null) throw new InvalidOperationException("Start footplayer first");

        Physics.SyncTransforms();
        float lowestFootY = float.PositiveInfinity;
        float maxPenetration = 0;
        int probedFeet = 0;
        var source = _root.GetComponent<MeshCollider>();
        // Holds only if the same collider is still enabled, solid and non-convex, with the same
        // mesh at the same vertex and index counts recorded by Begin.
        bool sourceRetained = source == _sourceCollider && source != null && source.enabled && !source.isTrigger &&
            !source.convex && source.sharedMesh == _sourceMesh && _sourceMesh != null &&
            _sourceMesh.vertexCount == _sourceVertices && _sourceMesh.triangles.Length == _sourceTriangleIndices;
        // Only a missing collider throws; other changes just make sourceRetained false.
        if (source == null)
            throw new InvalidOperationException("Native foot fixture lost its source collider; clear it now");

        foreach (var c in Feet(_character))
        {
            probedFeet++;
            lowestFootY = Mathf.Min(lowestFootY, c.bounds.min.y);
            // Penetration is measured at the current transform poses after SyncTransforms.
            if (Physics.ComputePenetration(
                    c, c.transform.position, c.transform.rotation,
                    source, source.transform.position, source.transform.rotation,
                    out _, out float depth))
                maxPenetration = Mathf.Max(maxPenetration, depth);
        }

        float bodyDelta = _character.Center.y - _before.y;
        bool pendingApplied = false;
        // Confirms that this fixture's id appears among the roots of the latest applied
        // correction.
        foreach (int rootId in PlacementFootAssist.LastAppliedRootIds)
            if (rootId == _rootId) { pendingApplied = true; break; }
        // Counts as applied only if the serial advanced, this root was included, the lift exceeded
        // 4 mm and the correction happened at a later physics time than scheduling.
        bool applied = PlacementFootAssist.AppliedSerial > _startSerial && pendingApplied &&
                       PlacementFootAssist.LastAppliedLift > .004f &&
                       PlacementFootAssist.LastAppliedFixedTime > _startFixedTime;
        // Requires physics time to be more than half a step past the correction. For example, a
        // 0.02 s step applied at 10.00 needs a fixed time above 10.01.
        bool afterPhysics = applied && Time.fixedTimeAsDouble >
            PlacementFootAssist.LastAppliedFixedTime + Time.fixedDeltaTime * .5;
        // PASS also needs: the body risen over 1 cm, remaining foot depth at most 6 mm, the lowest
        // foot no more than 1 cm below the floor top, and an unchanged foot count.
        bool ok = Time.realtimeSinceStartupAsDouble > _started + .1 && _initialPenetration > .004f &&
                  applied && afterPhysics && sourceRetained && probedFeet == _feetCount && probedFeet > 0 &&
                  bodyDelta > .01f && maxPenetration <= .006f && lowestFootY >= _top - .01f;
        return (ok ? "PASS" : "FAIL") + " native queued foot correction: applied=" + applied +
               " afterPhysics=" + afterPhysics + " serial=" + PlacementFootAssist.AppliedSerial +
               " commandLift=" + PlacementFootAssist.LastAppliedLift.ToString("F4") +
               "m bodyDelta=" + bodyDelta.ToString("F4") + "m footGap=" + (lowestFootY - _top).ToString("F4") +
               "m depth=" + maxPenetration.ToString("F4") +
               "m initialDepth=" + _initialPenetration.ToString("F4") +
               "m sourceRetained=" + sourceRetained + ". Clear fixture now.";
    }

    /// <summary>
    /// Ends both fixtures and resets the single-fixture state; it is safe to call when nothing is
    /// active.
    /// </summary>
    internal static string Clear()
    {
        BatchCheck.Clear();
        if (_root != null)
        {
            // Object.Destroy is deferred to the end of the frame, so colliders are disabled first
            // to drop them from physics queries at once.
            foreach (var collider in _root.GetComponentsInChildren<Collider>(true))
                collider.enabled = false;
            UnityEngine.Object.Destroy(_root);
        }
        _root = null;
        _character = null;
        _sourceCollider = null;
        _sourceMesh = null;
        _rootId = 0;
        _feetCount = 0;
        _initialPenetration = 0;
        _sourceVertices = 0;
        _sourceTriangleIndices = 0;
        _startSerial = 0;
        _startFixedTime = 0;
        return "Native foot fixture removed; saved build world unchanged";
    }

    internal static string BeginBatch(BuildSession session, BuilderController controller)
    {
        // Removes any single-fixture and batch state before the batch starts.
        Clear();
        return BatchCheck.Begin(session, controller);
    }

    /// <summary>
    /// expectSafe selects which outcome counts as PASS: the safe rejection or the reproduced
    /// baseline.
    /// </summary>
    internal static string ProbeBatch(bool expectSafe = false) => BatchCheck.Probe(expectSafe);

    /// <summary>
    /// Batch fixture state kept in static fields from Begin until Clear; a non-null _snapshot marks
    /// it active and lets Clear restore the world.
    /// </summary>
    private static class BatchCheck
    {
        private static BuildSession _session;
        /// <summary>
        /// Session's private command queue, read by reflection, so Clear can empty pending
        /// commands.
        /// </summary>
        private static FixedCommandQueue _queue;
        private static WorldSnapshot _snapshot;
        private static Character _player;
        /// <summary>
        /// Ragdoll bodies and their original poses and velocities, saved index by index so Clear
        /// can put the player back.
        /// </summary>
        private static Rigidbody[] _bodies;
        private static Vector3[] _positions;
        private static Vector3[] _velocities;
        private static Vector3[] _angularVelocities;
        private static Quaternion[] _rotations;
        private static GameObject _footing;
        /// <summary>
        /// Replies to the two submitted request ids, in arrival order.
        /// </summary>
        private static readonly List<BuildPlacementResult> Replies = new();
        private static int _originalCost;
        /// <summary>
        /// Local wood after top-up and before submission; Probe derives the debit from it.
        /// </summary>
        private static int _balance;
        private static int _floorRequest;
        private static int _rampRequest;
        private static int _floorVertices;
        private static int _floorIndices;
        private static double _issuedFixed;
        private static long _serial;
        /// <summary>
        /// Lift the floor-only validation planned, reported in the scheduling text.
        /// </summary>
        private static float _plannedLift;
        private static string _combinedReason;

        /// <summary>
        /// Builds the batch scenario: it positions the ragdoll, brackets the ramp clearance, adds
        /// footing and submits both requests. Once _snapshot is set, any failure restores state
        /// through Clear.
        /// </summary>
        internal static string Begin(BuildSession session, BuilderController controller)
        {
            var scene = SceneManager.GetActiveScene();
            // Refuses unless this is an isolated, batch-mode, offline Airport authority with an
            // empty build world, no other lab check active, and a conscious local character.
            if (!Application.isBatchMode || !LabQuicksaveIsolation.Active || !PhotonNetwork.OfflineMode ||
                scene.name != "Airport" ||
                session == null || !session.Initialized || !session.Network.IsAuthority ||
                session.World.Pieces.Count != 0 || LabPhysicsCommandCheck.Active || LabPlacementFifoCheck.Active ||
                Character.localCharacter?.refs?.ragdoll == null || !Character.localCharacter.data.fullyConscious)
                throw new InvalidOperationException("The foot batch fixture requires a fresh isolated offline Airport authority.");
            // Reads the private queue by reflection; a missing field or a different type yields
            // null, and a non-empty queue also refuses.
            var field = typeof(BuildSession).GetField("_commandQueue",
                BindingFlags.Instance | BindingFlags.NonPublic);
            var queue = field?.GetValue(session) as FixedCommandQueue;
            if (queue == null || queue.Count != 0) throw new InvalidOperationException("Let existing native commands drain before the foot batch fixture.");

            _session = session;
            _queue = queue;
            // The world and ragdoll are captured before anything is changed, so Clear can always
            // restore them.
            _snapshot = session.World.Snapshot();
            _originalCost = session.World.Options.PlacementCost;
            _player = Character.localCharacter;
            _bodies = _player.refs.ragdoll.GetComponentsInChildren<Rigidbody>(true);
            _positions = new Vector3[_bodies.Length];
            _rotations = new Quaternion[_bodies.Length];
            _velocities = new Vector3[_bodies.Length];
            _angularVelocities = new Vector3[_bodies.Length];
            for (int i = 0; i < _bodies.Length; i++)
            {
                _positions[i] = _bodies[i].position;
                _rotations[i] = _bodies[i].rotation;
                _velocities[i] = _bodies[i].linearVelocity;
                _angularVelocities[i] = _bodies[i].angularVelocity;
            }

            // Declared outside the try so the finally can release whatever was created before a
            // failure.
            MeshCollider floorProbe = null, rampProbe = null;
            GameObject floorProbeObject = null, rampProbeObject = null;
            Mesh floorOwned = null, rampOwned = null;
            bool floorPooled = false, rampPooled = false;
            try
            {
                controller.StowTools();
                // A cost of 10 makes the pair cost 20, which matches the wood top-up below.
                session.World.Options.PlacementCost = 10;
                int local = session.Network.LocalActor;
                var cell = new GridCell(180, 40, 180);
                var floorSpec = new PieceSpec(cell, PieceKind.Floor, 0, BuildMaterial.Wood);
                var rampSpec = new PieceSpec(cell, PieceKind.Ramp, 0, BuildMaterial.Wood);
                var origin = session.Origin + PieceVisuals.CellPosition(cell);
                // The out flag decides whether the finally destroys the borrowed mesh.
                floorOwned = PieceVisuals.BorrowCollision(floorSpec, out floorPooled);
                rampOwned = PieceVisuals.BorrowCollision(rampSpec, out rampPooled);
                // Recorded so Probe can tell whether the placed floor still uses a mesh of the
                // same size.
                _floorVertices = floorOwned.vertexCount;
                _floorIndices = floorOwned.triangles.Length;
                floorProbe = PlacementFootAssist.CreateQuery(floorOwned, origin, out floorProbeObject);
                rampProbe = PlacementFootAssist.CreateQuery(rampOwned, origin, out rampProbeObject);
                // The ramp query stays off during the floor-only validation.
                rampProbe.enabled = false;

                float lowest = float.PositiveInfinity;
                foreach (var foot in LabFootPlayerCheck.Feet(_player))
                    lowest = Mathf.Min(lowest, foot.bounds.min.y);
                if (float.IsInfinity(lowest)) throw new InvalidOperationException("Native foot colliders are unavailable.");
                var head = _player.Head;
                // A target sole height 0.035 below the floor top, so the feet start buried in the
                // floor.
                float requested = origin.y + floorOwned.bounds.max.y - .035f;
                // Moves the ragdoll so the head sits at origin.x + 2.56, origin.z, and the lowest
                // foot sits at the requested height.
                var offset = new Vector3(origin.x + 2.56f - head.x, requested - lowest, origin.z - head.z);
                Collider[] feet, calves, rest;
                // Places every body at its saved pose plus the offset plus localZ along world
                // forward, writing both rigidbody and transform and zeroing velocities. Each call
                // starts from the saved pose, so calls never accumulate.
                void Position(float localZ)
                {
                    for (int i = 0; i < _bodies.Length; i++)
                    {
                        if (_bodies[i] == null) continue;
                        var target = _positions[i] + offset + Vector3.forward * localZ;
                        _bodies[i].position = target;
                        _bodies[i].transform.position = target;
                        _bodies[i].linearVelocity = Vector3.zero;
                        _bodies[i].angularVelocity = Vector3.zero;
                    }
                    Physics.SyncTransforms();
                }
                // Moves the player and reports whether the enabled ramp query alone passes
                // validation.
                bool RampClear(float localZ)
                {
                    Position(localZ);
                    return PlacementFootAssist.ValidateFixture(rampProbe, feet, calves, rest, false, true, (Collider[])null, out _, out _);
                }

                Position(4.096f);
                // Splits the ragdoll colliders into feet, calves and rest for ValidateFixture.
                Body(out feet, out calves, out rest);
                // The floor must need a lift above 4 mm at z = 4.096, otherwise the scenario tests
                // nothing.
                if (!PlacementFootAssist.ValidateFixture(floorProbe, feet, calves, rest, true, true, (Collider[])null, out _plannedLift, out string floorReason) || _plannedLift <= .004f)
                    throw new InvalidOperationException("Native floor must need a safe foot correction: " + floorReason);
                floorProbe.enabled = false;
                rampProbe.enabled = true;
                // The bisection needs z = 0.2 to fail and z = 4.92 to pass before it starts.
                float unsafeZ = .2f, clearZ = 4.92f;
                if (RampClear(unsafeZ) || !RampClear(clearZ))
                    throw new InvalidOperationException("The actual Scout/source ramp does not bracket a strict-clear underside.");
                // Fifteen halvings shrink the 4.72 m bracket to about 0.00014 m, while clearZ
                // always stays a position that passed.
                for (int i = 0; i < 15; i++)
                {
                    float midpoint = (unsafeZ + clearZ) * .5f;
                    if (RampClear(midpoint)) clearZ = midpoint; else unsafeZ = midpoint;
                }
                // At the just-clear position with both queries enabled, the combined floor
                // correction must be refused; its reason is kept for the report.
                Position(clearZ);
                floorProbe.enabled = true;
                Physics.SyncTransforms();
                if (PlacementFootAssist.ValidateFixture(new[] { floorProbe, rampProbe }, feet, calves, rest, true, true,
                        (Collider[])null, 0, out _, out _combinedReason))
                    throw new InvalidOperationException("The just-clear native ramp did not block the combined floor correction.");

                // Released here and nulled, so the finally does not release them again.
                PlacementFootAssist.ReleaseQuery(floorProbeObject, true);
                floorProbeObject = null;
                PlacementFootAssist.ReleaseQuery(rampProbeObject, true);
                rampProbeObject = null;
                _footing = new GameObject("Lab foot batch footing") { layer = LayerMask.NameToLayer("Map") };
                // The 0.2-high box is centred 0.1 below the requested height, so its top is
                // exactly at the sole height, with the box centred under the player.
                _footing.transform.position = origin + new Vector3(2.56f, requested - origin.y - .1f, 2.56f);
                _footing.AddComponent<BoxCollider>().size = new Vector3(6.12f, .2f, 6.12f);
                Physics.SyncTransforms();
                session.ResolveTerrainSupport(floorSpec);
                session.ResolveTerrainSupport(rampSpec);
                // Grants only the shortfall up to 20 wood; Max stops a negative grant when the
                // player already has enough.
                session.World.GrantResources(local, BuildMaterial.Wood,
                    Mathf.Max(0, 20 - session.World.EnsurePlayer(local).Wood));
                // A copy of the world that tests each piece alone without changing the session's
                // world.
                var oracle = new BuildWorld(session.World.Options);
                oracle.ApplySnapshot(session.World.Snapshot(), out _);
                if (!floorSpec.Grounded || !rampSpec.Grounded || !session.PlacementClear(floorSpec, local) ||
                    !session.PlacementClear(rampSpec, local) || !oracle.TryPlace(local, floorSpec, out _, out _) ||
                    !oracle.TryPlace(local, rampSpec, out _, out _))
                    throw new InvalidOperationException("The native grounded floor/ramp pair must pass separately before submission.");

                _balance = session.World.EnsurePlayer(local).Wood;
                var floorRequest = session.CreatePlacementRequest(floorSpec);
                var rampRequest = session.CreatePlacementRequest(rampSpec);
                _floorRequest = floorRequest.RequestId;
                _rampRequest = rampRequest.RequestId;
                Replies.Clear();
                // Subscribed only after the requests exist; Clear unsubscribes.
                session.PlacementResultReceived += OnReply;
                _issuedFixed = Time.fixedTimeAsDouble;
                _serial = PlacementFootAssist.AppliedSerial;
                int revision = session.World.Revision;
                // Both requests must sit in the queue with no revision change and no wood spent,
                // showing that neither was committed early.
                if (!session.Request(floorRequest) || !session.Request(rampRequest) ||
                    queue.Count != 2 || session.World.Revision != revision || session.World.EnsurePlayer(local).Wood != _balance)
                    throw new InvalidOperationException("Both native host commands must enter the same pending batch without an early commit.");
                return $"Scheduled native foot batch; two real requests, cost 10 each, source floor needs {_plannedLift:F4} m; " +
                    $"ramp strict-clear at local z={clearZ:F5} m, combined solve refused: {_combinedReason}. " +
                    "Run footbatchprobe after the next native physics step, then footplayerclear.";
            }
            catch
            {
                // Clear can restore here because _snapshot was already set above.
                Clear();
                throw;
            }
            finally
            {
                // Runs on success too: it releases any query still held and destroys borrowed
                // meshes whose flag was set.
                PlacementFootAssist.ReleaseQuery(floorProbeObject, true);
                PlacementFootAssist.ReleaseQuery(rampProbeObject, true);
                if (floorPooled && floorOwned != null) UnityEngine.Object.Destroy(floorOwned);
                if (rampPooled && rampOwned != null) UnityEngine.Object.Destroy(rampOwned);
            }
        }

        /// <summary>
        /// Sorts the colliders of every non-torso part with a Rig into foot, knee and other lists.
        /// It accepts any collider type, unlike Feet, and Contains prevents duplicates.
        /// </summary>
        private static void Body(out Collider[] feet, out Collider[] calves, out Collider[] rest)
        {
            var footList = new List<Collider>();
            var calfList = new List<Collider>();
            var restList = new List<Collider>();
            foreach (var part in _player.refs.ragdoll.partList)
            {
                if (part == null || part.partType == BodypartType.Torso || part.Rig == null) continue;
                var list = part.partType == BodypartType.Foot_L || part.partType == BodypartType.Foot_R ? footList :
                    part.partType == BodypartType.Knee_L || part.partType == BodypartType.Knee_R ? calfList : restList;
                foreach (var c in part.GetComponentsInChildren<Collider>(true))
                    if (c.enabled && c.gameObject.activeInHierarchy && !c.isTrigger && c.attachedRigidbody == part.Rig &&
                        !list.Contains(c))
                        list.Add(c);
            }
            feet = footList.ToArray();
            calves = calfList.ToArray();
            rest = restList.ToArray();
        }

        /// <summary>
        /// Ignores replies to any other requests.
        /// </summary>
        private static void OnReply(BuildPlacementResult reply)
        {
            if (reply.RequestId == _floorRequest || reply.RequestId == _rampRequest) Replies.Add(reply);
        }

        /// <summary>
        /// Reads the batch outcome; with several replies to one id, the last one wins.
        /// </summary>
        internal static string Probe(bool expectSafe)
        {
            if (_snapshot == null) throw new InvalidOperationException("Start footbatch first.");
            BuildPlacementResult floorReply = null, rampReply = null;
            foreach (var reply in Replies)
            {
                if (reply.RequestId == _floorRequest) floorReply = reply;
                if (reply.RequestId == _rampRequest) rampReply = reply;
            }
            // Positive when wood was spent since submission; for example, 20 before and 10 now
            // gives a debit of 10.
            int debit = _balance - _session.World.EnsurePlayer(_session.Network.LocalActor).Wood;
            long serialDelta = PlacementFootAssist.AppliedSerial - _serial;
            bool later = Time.fixedTimeAsDouble > _issuedFixed;
            // The placed floor's collider must be solid and non-convex, with the vertex and index
            // counts of the borrowed collision mesh.
            bool retained = floorReply?.PieceId > 0 && _session.Visuals.TryGetValue(floorReply.PieceId, out var visual) &&
                visual.GetComponent<MeshCollider>() is MeshCollider mesh && mesh.enabled && !mesh.isTrigger && !mesh.convex &&
                mesh.sharedMesh != null && mesh.sharedMesh.vertexCount == _floorVertices &&
                mesh.sharedMesh.triangles.Length == _floorIndices;
            float floorDepth = 0;
            if (floorReply?.PieceId > 0 && _session.Visuals.TryGetValue(floorReply.PieceId, out var floorObject) &&
                floorObject.GetComponent<MeshCollider>() is MeshCollider floorMesh)
                foreach (var c in LabFootPlayerCheck.Feet(_player))
                {
                    // Uses the rigidbody pose rather than the transform: deltaRotation maps the
                    // transform rotation onto the body rotation, and the collider offset is
                    // rotated by it, so poses not yet synced to transforms still count.
                    var body = c.attachedRigidbody;
                    var deltaRotation = body == null ? Quaternion.identity : body.rotation *
                        Quaternion.Inverse(body.transform.rotation);
                    var visualPosition = body == null ? c.transform.position :
                        body.position + deltaRotation * (c.transform.position - body.transform.position);
                    var visualRotation = deltaRotation * c.transform.rotation;
                    if (Physics.ComputePenetration(c, visualPosition, visualRotation, floorMesh,
                            floorMesh.transform.position, floorMesh.transform.rotation, out _, out float depth))
                        floorDepth = Mathf.Max(floorDepth, depth);
                }
            // Baseline: both pieces placed, 20 wood spent, no foot lift applied, and the floor
            // collider retained.
            bool baseline = later && Replies.Count == 2 && floorReply?.PieceId > 0 && rampReply?.PieceId > 0 &&
                _session.World.Pieces.Count == 2 && debit == 20 && serialDelta == 0 && retained;
            // Safe rejection: floor placed, ramp refused with id 0, one piece, 10 spent, exactly
            // one lift, and feet at most 6 mm into the floor.
            bool safeRejection = later && Replies.Count == 2 && floorReply?.PieceId > 0 && rampReply?.PieceId == 0 &&
                _session.World.Pieces.Count == 1 && debit == 10 && serialDelta == 1 && retained && floorDepth <= .006f;
            bool ok = expectSafe ? safeRejection : baseline;
            return (ok ? "PASS" : "FAIL") + $" native foot batch {(expectSafe ? "safe rejection" : "baseline gap reproduced")}: " +
                $"floor={floorReply?.PieceId}/{floorReply?.Reason}, ramp={rampReply?.PieceId}/{rampReply?.Reason}, replies={Replies.Count}, " +
                $"pieces={_session.World.Pieces.Count}, debit={debit}, lift serial delta={serialDelta}, " +
                $"planned lift={_plannedLift:F4} m, observed foot depth={floorDepth:F4} m, later physics={later}, source retained={retained}, " +
                $"notice={_session.Notice}. Run footplayerclear.";
        }

        /// <summary>
        /// Does nothing when no batch is active. It unsubscribes and empties the queue before
        /// restoring the snapshot, so pending commands cannot commit afterwards.
        /// </summary>
        internal static void Clear()
        {
            if (_snapshot == null) return;
            _session.PlacementResultReceived -= OnReply;
            _queue.Clear();
            try
            {
                // Carries the current world time into the snapshot before applying it.
                _snapshot.Now = _session.World.Now;
                _session.World.Options.PlacementCost = _originalCost;
                if (!_session.World.ApplySnapshot(_snapshot, out var reason))
                    throw new InvalidOperationException("Could not restore foot batch world: " + reason);
                _session.Reconcile();
            }
            finally
            {
                if (_footing != null)
                {
                    // Destroy is deferred, so disabling the colliders removes the footing from
                    // physics immediately.
                    foreach (var collider in _footing.GetComponents<Collider>()) collider.enabled = false;
                    UnityEngine.Object.Destroy(_footing);
                }
                // Puts every surviving body back at its saved pose and velocity.
                for (int i = 0; i < _bodies.Length; i++)
                    if (_bodies[i] != null)
                    {
                        _bodies[i].position = _positions[i];
                        _bodies[i].rotation = _rotations[i];
                        _bodies[i].transform.SetPositionAndRotation(_positions[i], _rotations[i]);
                        _bodies[i].linearVelocity = _velocities[i];
                        _bodies[i].angularVelocity = _angularVelocities[i];
                    }
                Physics.SyncTransforms();
                // Nulling _snapshot marks the batch inactive for the next Begin, Probe or Clear.
                _snapshot = null;
                _session = null;
                _queue = null;
                _player = null;
                _footing = null;
                _bodies = null;
                _positions = null;
                _rotations = null;
                _velocities = null;
                _angularVelocities = null;
                Replies.Clear();
            }
        }
    }
}
