/*
 * Runs a batch-mode lab check that places level-1 Roof pieces at one fixed grid cell beside the
 * local character, then checks how the build authority places, refuses and lifts the player, and
 * what happens to collisions. The outcome is a PASS or FAIL string that callers read through
 * Probe. Start checks the preconditions, marks the result PENDING and runs Run on the owner
 * through Observe, which turns any exception from Run into a FAIL string. Run moves the character
 * through a Harmony postfix on CharacterInput.Sample (Walk). Walk reads the static _walker,
 * _destination and _walking fields, which last for one run. Run snapshots the world, the ragdoll
 * bodies and the input first, and its finally block restores all of them whether the run passes or
 * fails.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PeakFortnite.Core;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace PeakFortnite.Runtime;

/// <summary>
/// Holds its state in statics, so only one run can be active: Start refuses while _result is
/// "PENDING".
/// </summary>
internal static class LabConePlacementCheck
{
    /// <summary>
    /// Harmony id for creating the patch instance and for unpatching only this class's postfix in
    /// Run's finally block.
    /// </summary>
    private const string PatchId = "peakfortnite.lab.coneplacement";
    /// <summary>
    /// Character whose input Walk overrides. It is null outside a run, which makes Walk return at
    /// once.
    /// </summary>
    private static Character _walker;
    /// <summary>
    /// Walk target in world space. Only x and z matter, because Walk projects the route onto the
    /// horizontal plane.
    /// </summary>
    private static Vector3 _destination;
    /// <summary>
    /// While false, Walk still clears the walker's sampled input but does not steer. It is true
    /// only during the scripted walk-out and climb phases.
    /// </summary>
    private static bool _walking;
    /// <summary>
    /// Null means never started, "PENDING" means a run is active, and any other value is the final
    /// PASS or FAIL text.
    /// </summary>
    private static string _result;

    /// <summary>
    /// Placement mode runs the three-material shallow placement rounds and no deep egress.
    /// </summary>
    internal static string Start(MonoBehaviour owner, BuildSession session, BuilderController controller)
        => Start(owner, session, controller, false);

    /// <summary>
    /// Egress mode runs only the deep-overlap egress scenario, and the material list becomes empty.
    /// </summary>
    internal static string StartEgress(MonoBehaviour owner, BuildSession session, BuilderController controller)
        => Start(owner, session, controller, true);

    private static string Start(MonoBehaviour owner, BuildSession session, BuilderController controller,
        bool egress)
    {
        // Runs before the precondition checks, so it applies even when the start is then refused.
        LabAudioSilence.Validate();
        // Requires no active run, batch mode, active quicksave isolation, the Airport scene, an
        // initialized authority session with no pieces, and a ready player. Because && binds
        // tighter than ||, a room only blocks the start when offline mode is off.
        if (_result == "PENDING" || !Application.isBatchMode || !LabQuicksaveIsolation.Active
            || SceneManager.GetActiveScene().name != "Airport" || session == null || !session.Initialized
            || !session.Network.IsAuthority || session.World.Pieces.Count != 0
            || session.Network.InRoom && !PhotonNetwork.OfflineMode || !BuilderController.PlayerReady())
            throw new InvalidOperationException(
                "Cone placement needs a fresh, isolated offline Airport authority.");

        // Reads the session's private command queue by reflection. The `as` cast yields null if
        // the field holds some other type, and the ?. yields null if the field is missing.
        var queue = AccessTools.Field(typeof(BuildSession), "_commandQueue")
            ?.GetValue(session) as FixedCommandQueue;
        // The queue must start empty because Submit checks that its count goes from 0 to 1 and
        // back to 0 for each request.
        if (queue == null || queue.Count != 0)
            throw new InvalidOperationException("Cone placement needs an empty native command queue.");

        // Set before the coroutine starts, so Probe reports PENDING at once and a second Start
        // throws.
        _result = "PENDING";
        // The coroutine runs on the owner, and PENDING stays until Run finishes or throws.
        owner.StartCoroutine(Observe(Run(session, controller, queue, egress), egress));
        return egress ? "STARTED native cone egress" : "STARTED native cone placement";
    }

    /// <summary>
    /// Before any Start, reports a FAIL instead of returning null.
    /// </summary>
    internal static string Probe() => _result ?? "FAIL native cone placement was not started";

    /// <summary>
    /// Steps Run by hand because C# cannot put `yield return` inside a try block that has a catch
    /// clause. Only MoveNext sits in the try, and the yield comes after it.
    /// </summary>
    private static IEnumerator Observe(IEnumerator run, bool egress)
    {
        // Iterators declared as IEnumerator also implement IDisposable. Disposing the inner
        // iterator when Observe ends, or is itself disposed, runs any finally block Run is
        // suspended inside.
        using var _ = (IDisposable)run;
        while (true)
        {
            try
            {
                // A false MoveNext means Run completed, and Run has already written its PASS
                // string.
                if (!run.MoveNext()) break;
            }
            catch (Exception error)
            {
                // Check failures carry their evidence list in the message. Run's finally has
                // already run by this point, so if the restore itself threw, that restore message
                // becomes the result.
                _result = (egress ? "FAIL native cone egress: " : "FAIL native cone placement: ")
                          + error.Message;
                break;
            }

            // Passes Run's yielded WaitForFixedUpdate to Unity, so each step of Run waits one
            // physics step.
            yield return run.Current;
        }
    }

    /// <summary>
    /// Harmony postfix on Sample: __instance is the patched input and __0 is Sample's first
    /// argument. It acts only when that argument is true and the input belongs to _walker, and it
    /// clears every sampled button and axis so the character stays still apart from scripted
    /// walking.
    /// </summary>
    private static void Walk(CharacterInput __instance, bool __0)
    {
        if (!__0 || _walker == null || __instance != _walker.input) return;
        __instance.lookInput = Vector2.zero;
        __instance.movementInput = Vector2.zero;
        __instance.sprintIsPressed = __instance.sprintWasPressed = false;
        __instance.sprintToggleIsPressed = __instance.sprintToggleWasPressed = false;
        __instance.crouchIsPressed = __instance.crouchWasPressed = __instance.crouchToggleWasPressed = false;
        __instance.jumpIsPressed = __instance.jumpWasPressed = false;
        // When not walking, the cleared input holds the character still.
        if (!_walking) return;
        // Horizontal route from the torso center to the destination, with height removed.
        var route = Vector3.ProjectOnPlane(_destination - _walker.Center, Vector3.up);
        // Stops within 0.15 m of the destination. The squared compare (0.0225) avoids a square
        // root.
        if (route.sqrMagnitude <= 0.15f * 0.15f) return;
        // Yaw is Atan2(x, z) in degrees: a route along +x gives 90, along -x gives -90 and along
        // +z gives 0. Pitch is held at 0, and the forward input below then moves along this yaw.
        _walker.data.lookValues = new Vector2(Mathf.Atan2(route.x, route.z) * Mathf.Rad2Deg, 0f);
        __instance.movementInput = Vector2.up;
    }

    /// <summary>
    /// Prepares the fixture and settles the character on it. It then runs DeepEgress (egress mode)
    /// or the per-material placement rounds, and always restores everything in finally. The PASS
    /// string is written only when no Check throws.
    /// </summary>
    private static IEnumerator Run(BuildSession session, BuilderController controller,
        FixedCommandQueue queue, bool egress)
    {
        var world = session.World;
        // Restored in the finally block through ApplySnapshot, so pieces, resources and options
        // changed by the checks are undone.
        var snapshot = world.Snapshot();
        // Saved so that the temporary cost of 10 can be put back afterwards.
        var placementCost = world.Options.PlacementCost;
        var actor = session.Network.LocalActor;
        var scout = Character.localCharacter;
        var savedLook = scout.data.lookValues;
        var savedMove = scout.input.movementInput;
        var savedView = scout.input.lookInput;
        // Includes inactive children. The four arrays below are parallel to rigs by index and are
        // replayed in finally to restore the ragdoll exactly.
        var rigs = scout.refs.ragdoll.GetComponentsInChildren<Rigidbody>(true);
        var rigPositions = rigs.Select(rig => rig.position).ToArray();
        var rigRotations = rigs.Select(rig => rig.rotation).ToArray();
        var rigVelocities = rigs.Select(rig => rig.linearVelocity).ToArray();
        var rigSpins = rigs.Select(rig => rig.angularVelocity).ToArray();
        Harmony patch = new(PatchId);
        // Sample is resolved by reflection here and patched inside the try, so the finally can
        // unpatch that same method.
        var sample = AccessTools.Method(typeof(CharacterInput), nameof(CharacterInput.Sample));
        // One reused instance; each yield of it waits a single physics step.
        var step = new WaitForFixedUpdate();
        var observed = new List<BuildPlacementResult>();
        var evidence = new List<string>();
        GameObject pavement = null, ceiling = null;
        // requestId is the id of the latest submitted request. checks counts every Check call, and
        // its total appears in the PASS text.
        int requestId = 0, checks = 0;
        // Lets the finally unpatch only when Patch succeeded.
        var patched = false;

        // Keeps only replies for the current request, so late or unrelated results do not reach
        // observed.
        void OnResult(BuildPlacementResult reply) { if (reply.RequestId == requestId) observed.Add(reply); }

        // Throws with the evidence gathered so far appended. Observe then reports that message as
        // FAIL, after Run's finally has restored the world.
        void Check(bool ok, string detail)
        {
            checks++;
            if (!ok) throw new InvalidOperationException(detail + " " + string.Join(" ", evidence));
        }

        // Casts 3 m down from 0.25 m above the torso center against terrain, ignoring triggers. It
        // is true only when the first hit is this hull, so standing on the pavement or on any
        // other collider gives false.
        bool OnCone(MeshCollider hull)
            => Physics.Raycast(scout.Center + Vector3.up * 0.25f, Vector3.down, out var hit, 3f,
                   BuildSession.TerrainMask, QueryTriggerInteraction.Ignore)
               && hit.collider == hull;

        // Sends one request through the normal authority path. The queue must go from 0 to 1 on
        // Request and back to 0 after one FixedTick, with exactly one matching reply; for example,
        // two replies for the same id fail the second Check.
        void Submit(PieceSpec spec)
        {
            var request = session.CreatePlacementRequest(spec);
            requestId = request.RequestId;
            // Cleared before the request so the count reflects only this submission.
            observed.Clear();
            Check(queue.Count == 0 && session.Request(request) && queue.Count == 1,
                "One real cone command must enter native authority ingress.");
            session.FixedTick();
            Check(queue.Count == 0 && observed.Count == 1,
                $"The authority did not handle cone request {requestId} once.");
        }

        try
        {
            controller.StowTools();
            // Fixed cost that the material rounds check as an exact debit of 10.
            world.Options.PlacementCost = 10;
            // Subscribed before the first Submit and removed again in the finally.
            session.PlacementResultReceived += OnResult;
            patch.Patch(sample, postfix: new HarmonyMethod(
                AccessTools.Method(typeof(LabConePlacementCheck), nameof(Walk))));
            patched = true;
            // From here on, Walk overrides this character's input; _walking false keeps it
            // standing still.
            _walker = scout;
            _walking = false;
            // Uses real time, so the 3 s limit does not depend on the game's time scale.
            var settleBy = Time.realtimeSinceStartupAsDouble + 3d;
            while (!scout.data.isGrounded && Time.realtimeSinceStartupAsDouble < settleBy)
                yield return step;
            Check(scout.data.isGrounded && !scout.warping,
                "The native Scout did not settle before sampling the cone stance.");

            // The target cell is offset by 3 on X and 4 on Z from the anchor. basis is that cell's
            // world position, and every later tile coordinate is measured from it.
            var anchor = new GridCell(202, 40, 180);
            var cell = new GridCell(anchor.X + 3, anchor.Y, anchor.Z + 4);
            var basis = session.Origin + PieceVisuals.CellPosition(cell);
            var anchorBasis = session.Origin + PieceVisuals.CellPosition(anchor);
            // Temporary pavement that the character must be seen standing on; the finally block
            // destroys it.
            pavement = new GameObject("Lab cone placement pavement")
            {
                layer = LayerMask.NameToLayer("Map")
            };
            pavement.transform.position = anchorBasis + new Vector3(12.8f, -0.1f, 20.48f);
            var pad = pavement.AddComponent<BoxCollider>();
            pad.size = new Vector3(35.84f, 0.5f, 51.2f);

            // start is the wanted head position. Adding the center-minus-head offset turns it into
            // the torso-center position handed to the warp RPC.
            var start = basis + new Vector3(0.12f, 2.05f, 3.51f);
            var targetCenter = start + scout.Center - scout.Head;
            scout.data.lookValues = new Vector2(90f, 0f);
            // Pushes the new pavement collider into the physics scene before the warp lands on it.
            Physics.SyncTransforms();
            scout.photonView.RPC("WarpPlayerRPC", RpcTarget.All, targetCenter, false);
            var warped = Time.realtimeSinceStartupAsDouble + 6d;
            // At least one physics step passes before warping is polled, then it waits up to 6 s
            // for the warp to end, followed by 8 more steps.
            yield return step;
            while (scout.warping && Time.realtimeSinceStartupAsDouble < warped) yield return step;
            Check(!scout.warping, "The native no-effect warp to cone pavement did not finish.");
            for (var resolve = 0; resolve < 8; resolve++) yield return step;

            // Needs 4 consecutive settled steps within 2 s, and any unsettled step resets the
            // count to 0. Settled means grounded, not crouching, at least 0.95 ragdoll control,
            // average speed under 0.4 m/s (0.16 squared) and a head move of 0.02 m or less.
            var quiet = 0;
            var previous = scout.Head;
            var settle = Time.realtimeSinceStartupAsDouble + 2d;
            while (quiet < 4 && Time.realtimeSinceStartupAsDouble < settle)
            {
                yield return step;
                var settled = scout.data.isGrounded && !scout.data.isCrouching
                              && scout.data.currentRagdollControll >= 0.95f
                              && scout.data.avarageVelocity.sqrMagnitude < 0.16f
                              && Vector3.Distance(previous, scout.Head) <= 0.02f;
                quiet = settled ? quiet + 1 : 0;
                previous = scout.Head;
            }

            // Declared before the local functions so that Pose and DeepEgress capture it. Both
            // later reassign it to a newly settled stance.
            Vector3 standingHead = default;

            string Describe(bool hit, RaycastHit probe)
                => hit ? $"{probe.collider.name} at {probe.point - basis:F3}" : "none";

            // The near probe (2.1 m) must hit the pavement collider. The 20 m raycast only feeds
            // the failure message.
            var ray = new Ray(scout.Head, Vector3.down);
            var groundNear = BuildAimQuery.Physical(ray, scout, 2.1f,
                out var contact);
            var contactFar = Physics.Raycast(ray, out var farContact, 20f,
                BuildSession.TerrainMask, QueryTriggerInteraction.Ignore);
            Check(quiet >= 4 && groundNear && contact.collider == pad,
                $"The eastward Scout did not settle on fixture pavement. Grounded={scout.data.isGrounded}, quiet={quiet}, "
                + $"start head={start - basis:F3}, final head={scout.Head - basis:F3}, torso={scout.Center - basis:F3}, "
                + "near contact=" + Describe(groundNear, contact) + ", expanded contact=" + Describe(contactFar, farContact) + ".");
            // This synced pose becomes the reference that Pose shifts sideways. It is replaced
            // whenever a settled stance is accepted.
            Physics.SyncTransforms();
            var standingPositions = rigs.Select(rig => rig.position).ToArray();
            var standingRotations = rigs.Select(rig => rig.rotation).ToArray();
            standingHead = scout.Head;
            // Splits the body shapes into feet (Foot_L and Foot_R) and everything else, for the
            // separate foot and body depth limits.
            var shapes = LabSimpleBuildCheck.ConeBodyColliders(scout).ToArray();
            var feet = shapes.Where(shape => IsFoot(shape.Type)).Select(shape => shape.Collider).ToArray();
            var body = shapes.Where(shape => !IsFoot(shape.Type)).Select(shape => shape.Collider).ToArray();
            Check(feet.Length > 0, "No native foot shapes are available.");
            evidence.Add(FormattableString.Invariant(
                $"Eastward pose, head above grid={standingHead.y - basis.y:F3} m, head across={standingHead.z - basis.z:F3} m, yaw={scout.data.lookValues.x:F1} degrees."));

            // Teleports the whole ragdoll sideways so the head lands at tile (x, z) relative to
            // basis, keeping the standing heights and rotations and zeroing velocities. Example:
            // standingHead.x = basis.x + 0.5 and tile.x = 0.12 move every rig by -0.38 on x. Both
            // the rigidbody and the transform are set and then synced, so queries see the pose
            // without a physics step.
            void Pose(Vector2 tile)
            {
                scout.data.lookValues = new Vector2(90f, 0f);
                var horizontal = new Vector3(basis.x + tile.x - standingHead.x, 0f,
                    basis.z + tile.y - standingHead.z);
                for (var index = 0; index < rigs.Length; index++)
                {
                    var position = standingPositions[index] + horizontal;
                    rigs[index].position = position;
                    rigs[index].rotation = standingRotations[index];
                    rigs[index].transform.SetPositionAndRotation(position, standingRotations[index]);
                    rigs[index].linearVelocity = Vector3.zero;
                    rigs[index].angularVelocity = Vector3.zero;
                }
                Physics.SyncTransforms();
            }

            // An iterator whose yields Run forwards one by one. It finds a settled stance with hip
            // and legs inside the cone and torso and head clear, then confirms the authority
            // refuses it. After that it runs a forced solid control, then a direct insertion with
            // collision pairs ignored, a scripted walk-out, pair restoration, completion and a
            // climb back on.
            IEnumerable DeepEgress()
            {
                var spec = new PieceSpec(cell, PieceKind.Roof, 1, BuildMaterial.Wood);
                world.GrantResources(actor, BuildMaterial.Wood, 20);
                session.ResolveTerrainSupport(spec);
                Check(spec.Grounded && world.CanPlace(actor, spec, out _),
                    "Deep egress needs the same empty, supported Wood cone slot.");
                Check(SourceBuildingAssets.TrySharedCollision(spec, out var source),
                    "Deep egress needs the original Wood cone collision.");
                // Lower means Hip, Leg_L and Leg_R; upper means Torso and Head. Feet belong to
                // neither group.
                var lower = shapes.Where(shape => shape.Type is BodypartType.Hip
                    or BodypartType.Leg_L or BodypartType.Leg_R).Select(shape => shape.Collider)
                    .ToArray();
                var upper = shapes.Where(shape => shape.Type is BodypartType.Torso or BodypartType.Head)
                    .Select(shape => shape.Collider).ToArray();
                Check(lower.Length > 0 && upper.Length > 0,
                    "Deep egress needs native thigh/hip and head/torso shapes.");
                Vector2 deep = default;
                var contacts = "";
                var lowerDepth = 0f;
                var upperDepth = 0f;
                var calibrated = false;
                // Tries up to eight poses, first forward 3.51 then 2.51, each crossing 1.12, 0.98,
                // 0.84 and 1.28, and stops at the first one accepted.
                foreach (var forward in new[] { 3.51f, 2.51f })
                {
                    foreach (var across in new[] { 1.12f, 0.98f, 0.84f, 1.28f })
                    {
                        Pose(new Vector2(across, forward));
                        var lastHead = scout.Head;
                        var steady = 0;
                        // Up to 12 physics steps, needing 4 consecutive steps that are grounded,
                        // not crouching and with at most 0.018 m of head motion.
                        for (var frame = 0; frame < 12 && steady < 4; frame++)
                        {
                            yield return step;
                            var still = scout.data.isGrounded
                                        && !scout.data.isCrouching
                                        && Vector3.Distance(lastHead, scout.Head) <= 0.018f;
                            steady = still ? steady + 1 : 0;
                            lastHead = scout.Head;
                        }

                        // Skips a pose that never settled or whose head drifted more than 0.22 m
                        // from the requested tile on either axis.
                        if (steady < 4 || Mathf.Abs(scout.Head.x - basis.x - across) > 0.22f
                            || Mathf.Abs(scout.Head.z - basis.z - forward) > 0.22f) continue;

                        GameObject probeRoot = null;
                        try
                        {
                            // Builds a probe collider from the source mesh at basis. The finally
                            // releases it even if a depth call throws.
                            var query = PlacementFootAssist.CreateQuery(source, basis, out probeRoot);
                            lowerDepth = Depth(lower, query);
                            upperDepth = Depth(upper, query);
                            contacts = LabSimpleBuildCheck.DescribeConePenetration(scout, query);
                        }
                        finally { PlacementFootAssist.ReleaseQuery(probeRoot, true); }

                        // Accepts a pose only if lower depth is above 0.015 and at most 0.16,
                        // upper depth is at most 0.004, and the preview refuses. For example,
                        // lower 0.05, upper 0.0 and a refusing preview is accepted.
                        if (lowerDepth <= 0.015f || lowerDepth > 0.16f || upperDepth > 0.004f
                            || session.PlacementClear(spec, actor)) continue;
                        // The accepted stance becomes the new reference for later Pose calls,
                        // including Pose(deep).
                        standingPositions = rigs.Select(rig => rig.position).ToArray();
                        standingRotations = rigs.Select(rig => rig.rotation).ToArray();
                        standingHead = scout.Head;
                        deep = new Vector2(standingHead.x - basis.x, standingHead.z - basis.z);
                        calibrated = true;
                        break;
                    }

                    if (calibrated) break;
                }
                Check(calibrated, $"No settled near-side thigh/hip overlap with a clear head/torso. Last lower/upper={lowerDepth:F4}/{upperDepth:F4} m. {contacts}");
                // The preview's refusal text, which the authority's reply must then match exactly.
                var refusal = session.PlacementRejection;
                var woodBefore = world.EnsurePlayer(actor).Wood;
                var serialBefore = PlacementFootAssist.AppliedSerial;
                Submit(spec);
                var refused = observed.Single();
                // The authority must refuse with the preview's reason, create no piece, leave wood
                // unchanged and apply no foot correction.
                Check(refused.PieceId == 0 && refused.Reason == refusal
                        && world.Pieces.Count == 0
                        && world.EnsurePlayer(actor).Wood == woodBefore
                        && PlacementFootAssist.AppliedSerial == serialBefore,
                    "The unmodified authority must refuse the measured deep placement without a debit or correction.");
                evidence.Add($"Actual deep stance {deep:F3}, head above grid={standingHead.y - basis.y:F3} m, "
                    + $"thigh/hip depth={lowerDepth:F4} m, head/torso depth={upperDepth:F4} m. Contacts={contacts}. "
                    + "Native placement confirmed rejected, " + refusal + ". Zero debit or lift.");

                // Builds a solid visual of the same spec outside the world, with an id the world
                // did not assign. It records six steps of head drift and rise against that
                // ordinary hull, plus the depth left afterwards.
                GameObject solidControl = null;
                var controlHead = scout.Head;
                var controlDrift = 0f;
                var controlRise = 0f;
                var postControl = 0f;
                try
                {
                    var solidMaximum = BuildRules.MaxHealth(spec);
                    solidControl = PieceVisuals.Create(new BuildPiece
                    {
                        Id = int.MaxValue - 41, OwnerId = actor, Spec = spec,
                        Health = solidMaximum, MaxHealth = solidMaximum
                    }, session.Origin, false, true);
                    var solidHull = solidControl.GetComponent<MeshCollider>();
                    Check(solidHull is not null && solidHull.enabled && !solidHull.isTrigger
                            && !solidHull.convex && solidHull.sharedMesh == source,
                        "The forced solid control must use the one unchanged source MeshCollider.");
                    Physics.SyncTransforms();
                    for (var frame = 0; frame < 6; frame++)
                    {
                        yield return step;
                        var drift = scout.Head - controlHead;
                        controlDrift = Mathf.Max(controlDrift, drift.magnitude);
                        controlRise = Mathf.Max(controlRise, drift.y);
                    }
                    Physics.SyncTransforms();
                    postControl = Depth(shapes.Select(shape => shape.Collider), solidHull);
                }
                finally
                {
                    if (solidControl != null)
                    {
                        // Deactivated and then destroyed at once, so its collider is gone before
                        // the experimental insertion starts.
                        solidControl.SetActive(false);
                        Object.DestroyImmediate(solidControl);
                    }
                }
                evidence.Add($"Forced ordinary solid insertion control, six steps, peak head motion={controlDrift:F4} m, "
                    + $"peak vertical rise={controlRise:F4} m, residual={postControl:F4} m. Control root retired before next insertion.");

                // Puts the ragdoll back on the calibrated deep stance after the control steps may
                // have moved it.
                Pose(deep);
                // Places directly in the world, bypassing the request path. The Reconcile call is
                // what the next line relies on to find the piece's visual in session.Visuals.
                Check(world.TryPlace(actor, spec, out var trialPiece, out var refusalReason),
                    "Could not insert the isolated experimental cone into the fixture world. " + refusalReason);
                session.Reconcile();
                var trialVisual = session.Visuals[trialPiece.Id];
                var trialHull = trialVisual.GetComponent<MeshCollider>();
                var installedPairs = new List<Collider>();
                var pairsReleased = false;
                // The time the exemption begins, reported later as how long the pairs stayed
                // ignored.
                var exemptedAt = Time.realtimeSinceStartupAsDouble;
                try
                {
                    Check(trialHull is not null && trialHull.enabled && !trialHull.isTrigger
                            && !trialHull.convex && trialHull.sharedMesh == source,
                        "The isolated insertion must retain the same one solid source hull.");
                    Physics.SyncTransforms();
                    // The inserted hull must overlap the lower body within 0.006 m of the
                    // calibrated depth, so that control and experiment start alike.
                    var experimentFootDepth = Depth(lower, trialHull);
                    Check(Mathf.Abs(experimentFootDepth - lowerDepth) <= 0.006f,
                        $"The solid and experimental controls must start in the same overlap. Baseline={lowerDepth:F4}, experiment={experimentFootDepth:F4}.");

                    // Only pairs not already ignored are recorded. Restoring later therefore never
                    // clears an exemption that existed before.
                    foreach (var shape in shapes)
                    {
                        var collider = shape.Collider;
                        if (!Physics.GetIgnoreCollision(collider, trialHull))
                        {
                            Physics.IgnoreCollision(collider, trialHull, true);
                            installedPairs.Add(collider);
                        }
                    }
                    Check(installedPairs.Count > 0 && installedPairs.All(pair =>
                            Physics.GetIgnoreCollision(pair, trialHull)),
                        "Only the fixture Scout's original colliders may receive the temporary pair exemption.");

                    var inserted = scout.Head;
                    var maximumAcrossMotion = 0f;
                    var maximumInsertionRise = 0f;
                    for (var frame = 0; frame < 6; frame++)
                    {
                        yield return step;
                        var drift = scout.Head - inserted;
                        maximumAcrossMotion = Mathf.Max(maximumAcrossMotion, drift.magnitude);
                        maximumInsertionRise = Mathf.Max(maximumInsertionRise, drift.y);
                    }
                    Physics.SyncTransforms();
                    evidence.Add($"Forced diagnostic insertion with {installedPairs.Count} owner pairs, six stationary steps, "
                        + $"peak head motion={maximumAcrossMotion:F4} m, rise={maximumInsertionRise:F4} m, contacts={LabSimpleBuildCheck.DescribeConePenetration(scout, trialHull)}.");

                    // Walks along -x to 1.6 m past basis while keeping the current z.
                    _destination = new Vector3(basis.x - 1.6f, 0f, scout.Center.z);
                    _walking = true;
                    var clearFrames = 0;
                    var exitBy = Time.realtimeSinceStartupAsDouble + 5d;
                    // Exit needs 3 consecutive steps within 5 s where every shape's bounds end at
                    // least 0.03 m before the hull's minimum x and the total depth is at most
                    // 0.004 m.
                    while (clearFrames < 3 && Time.realtimeSinceStartupAsDouble < exitBy)
                    {
                        yield return step;
                        Physics.SyncTransforms();
                        var exited = shapes.All(shape =>
                                         shape.Collider.bounds.max.x < trialHull.bounds.min.x - 0.03f)
                                     && Depth(shapes.Select(shape => shape.Collider), trialHull) <= 0.004f;
                        clearFrames = exited ? clearFrames + 1 : 0;
                    }
                    _walking = false;
                    scout.input.movementInput = Vector2.zero;
                    Check(clearFrames >= 3,
                        "Native input did not walk the entire Scout clear of the cone before restoring pairs.");

                    // pairsReleased is set right after restoring, so the finally does not touch
                    // the pairs again even if a later Check fails.
                    foreach (var pair in installedPairs)
                        Physics.IgnoreCollision(pair, trialHull, false);
                    pairsReleased = true;
                    var cleared = Time.realtimeSinceStartupAsDouble - exemptedAt;
                    Check(installedPairs.All(pair => !Physics.GetIgnoreCollision(pair, trialHull)),
                        "Owner pairs must return to normal collision after three genuinely clear steps.");
                    evidence.Add($"Native exit cleared the full hull, torso local X={scout.Center.x - basis.x:F3} m. "
                        + $"Restored pair collision after {cleared:F3} s, three outside physics steps.");

                    // Waits at least 5 s, or the construction time plus 3 s when that is longer. A
                    // 4 s build gives 7 s.
                    var finishBy = Time.realtimeSinceStartupAsDouble
                                   + Math.Max(5f, trialPiece.ConstructionDuration + 3f);
                    while (trialPiece.IsConstructing && Time.realtimeSinceStartupAsDouble < finishBy)
                        yield return step;
                    Check(!trialPiece.IsConstructing && Mathf.Approximately(trialPiece.Health, trialPiece.MaxHealth)
                            && !OnCone(trialHull),
                        "The Scout must remain off the solid cone until completion.");

                    var trialOutsideY = scout.Center.y;
                    _destination = new Vector3(basis.x + 1.1f, 0f, scout.Center.z);
                    _walking = true;
                    exitBy = Time.realtimeSinceStartupAsDouble + 4d;
                    // Walks toward +x until the downward ray hits this hull and the torso has
                    // risen at least 0.1 m above its standing height outside, or 4 s pass.
                    while ((!OnCone(trialHull) || scout.Center.y < trialOutsideY + 0.1f)
                           && Time.realtimeSinceStartupAsDouble < exitBy) yield return step;
                    _walking = false;
                    scout.input.movementInput = Vector2.zero;
                    Check(OnCone(trialHull) && scout.Center.y >= trialOutsideY + 0.1f
                            && trialHull.enabled && trialHull.sharedMesh == source
                            && installedPairs.All(pair => !Physics.GetIgnoreCollision(pair, trialHull)),
                        "Native re-entry must climb the completed, original solid cone after pair restoration.");
                    evidence.Add($"Native re-entry climbed the completed original hull by {scout.Center.y - trialOutsideY:F3} m. "
                        + "No pair exemption remained. Isolated diagnostic insertion, not a Fortnite mechanism.");
                }
                finally
                {
                    // On failure before the pairs were restored, this restores them and disables
                    // the hull. It also removes the trial piece if it is still in the world, so
                    // the world is empty again.
                    _walking = false;
                    scout.input.movementInput = Vector2.zero;
                    if (trialHull != null && !pairsReleased)
                    {
                        foreach (var pair in installedPairs)
                        {
                            if (pair != null)
                                Physics.IgnoreCollision(pair, trialHull, false);
                        }
                        trialHull.enabled = false;
                    }
                    if (world.Pieces.ContainsKey(trialPiece.Id))
                        world.TryRemove(actor, trialPiece.Id, out _);
                    session.Reconcile();
                }
                // && binds tighter than ||: the world must be empty, and the hull is either gone
                // or both disabled and free of every recorded exemption.
                Check(world.Pieces.Count == 0 && (trialHull == null || !trialHull.enabled
                        && installedPairs.All(pair => !Physics.GetIgnoreCollision(pair, trialHull))),
                    "Experimental cone collision and pairs must be retired before world restoration.");
                evidence.Add("Deferred visual cleanup left no fixture collision or pair exception.");
            }

            if (egress)
            {
                foreach (var phase in DeepEgress()) yield return phase;
            }

            // In egress mode the list is empty, so the material rounds are skipped.
            var materials = egress ? Array.Empty<BuildMaterial>()
                : new[] { BuildMaterial.Wood, BuildMaterial.Brick, BuildMaterial.Metal };
            foreach (var material in materials)
            {
                var spec = new PieceSpec(cell, PieceKind.Roof, 1, material);
                // Grants 40 per material, which covers the 10 debited by the placement.
                world.GrantResources(actor, material, 40);
                session.ResolveTerrainSupport(spec);
                Check(spec.Grounded && world.CanPlace(actor, spec, out _),
                    $"The full {material} cone must be supported and empty.");
                Check(SourceBuildingAssets.TrySharedCollision(spec, out var source),
                    $"Missing source {material} cone collision.");

                Vector2 selected = default;
                var selectedLift = 0f; var selectedFoot = 0f; var selectedBody = 0f;
                var selectedPenetration = "";
                var eligible = false;
                // Counters that explain a failed sweep: total samples, and how many were too
                // shallow, had a body overlap, were refused by the solver, or fell outside the
                // lift band.
                int samples = 0, shallow = 0, crowded = 0, solverRefused = 0, outOfBand = 0;
                var measuredFoot = 0f;
                var measuredBody = 0f;
                var solverReasons = new Dictionary<string, int>();
                GameObject experimentQueryRoot = null;
                try
                {
                    var experimentQuery = PlacementFootAssist.CreateQuery(source, basis,
                        out experimentQueryRoot);
                    // Each forward row sweeps across from -0.08 in 0.02 steps for 25 samples (up
                    // to 0.40), at most 100 poses in all, and stops at the first eligible one.
                    // Depths are read straight after Pose, with no physics step.
                    foreach (var forward in new[] { 3.51f, 2.51f, 1.75f, 3.9f })
                    {
                        for (var sampleIndex = 0; sampleIndex < 25 && !eligible; sampleIndex++)
                        {
                            var candidate = new Vector2(-0.08f + sampleIndex * 0.02f, forward);
                            Pose(candidate);
                            var footDepth = Depth(feet, experimentQuery);
                            var bodyDepth = Depth(body, experimentQuery);
                            samples++;
                            measuredFoot = Mathf.Max(measuredFoot, footDepth);
                            measuredBody = Mathf.Max(measuredBody, bodyDepth);
                            // Classified in order: foot depth at most 0.008 is too shallow, body
                            // depth above 0.004 is crowded, then solver refusal, then a lift
                            // outside (0.012, 0.25]. Example: foot 0.02, body 0.001 and lift 0.03
                            // is selected.
                            if (footDepth <= 0.008f)
                            {
                                shallow++;
                            }
                            else if (bodyDepth > 0.004f)
                            {
                                crowded++;
                            }
                            else if (!LabSimpleBuildCheck.ProbeCurrentConeLift(scout, experimentQuery,
                                         out var lift, out var reason))
                            {
                                solverRefused++;
                                // Tallies the solver's reasons for the failure message, counting a
                                // null reason under the empty string.
                                solverReasons.TryGetValue(reason ?? "", out var count);
                                solverReasons[reason ?? ""] = count + 1;
                            }
                            else if (lift <= 0.012f || lift > 0.25f)
                            {
                                outOfBand++;
                            }
                            else
                            {
                                selected = candidate;
                                selectedLift = lift;
                                selectedFoot = footDepth;
                                // Body depth with every shape raised by the planned lift, to show
                                // the overlap left after an ideal correction.
                                selectedBody = Depth(shapes.Select(shape => shape.Collider), experimentQuery, lift);
                                selectedPenetration = LabSimpleBuildCheck.DescribeConePenetration(scout, experimentQuery);
                                eligible = true;
                            }
                        }

                        if (eligible) break;
                    }
                }
                finally { PlacementFootAssist.ReleaseQuery(experimentQueryRoot, true); }
                Check(eligible, $"No shallow eligible {material} stance in {samples} measured edge samples. "
                    + $"Too shallow={shallow}, body={crowded}, solver={solverRefused}, lift-band={outOfBand}. "
                    + FormattableString.Invariant($"Deepest foot/body={measuredFoot:F4}/{measuredBody:F4} m. ")
                    + string.Join(", ", solverReasons.Select(pair => $"{pair.Key} ({pair.Value})")));
                // Checks the candidate again after real physics steps. Offsets 0, ±0.04, ±0.08 and
                // 0.12 are tried, clamped to [-0.08, 0.4]; for example, 0.38 + 0.04 becomes 0.40.
                var originalEdge = selected;
                var settledEligible = false;
                var retainedMove = 0f;
                var eligibility = "";
                foreach (var offset in new[] { 0f, 0.04f, -0.04f, 0.08f, -0.08f, 0.12f })
                {
                    var localEdge = new Vector2(Mathf.Clamp(
                        originalEdge.x + offset, -0.08f, 0.4f), originalEdge.y);
                    Pose(localEdge);
                    var settledHead = scout.Head;
                    var previousHead = settledHead;
                    var stationary = 0;
                    // Up to 8 steps, stopping early at 4 stationary ones. The pose is rejected if
                    // it never settled or the head ended more than 0.15 m from where it was
                    // placed.
                    for (var frame = 0; frame < 8; frame++)
                    {
                        yield return step;
                        var motion = Vector3.Distance(previousHead, scout.Head);
                        var stable = scout.data.isGrounded && !scout.data.isCrouching
                                     && motion <= 0.018f;
                        stationary = stable ? stationary + 1 : 0;
                        previousHead = scout.Head;
                        if (stationary == 4) break;
                    }

                    retainedMove = Vector3.Distance(settledHead, scout.Head);
                    if (stationary < 4 || retainedMove > 0.15f)
                    {
                        eligibility = $"dry pose moved {retainedMove:F4} m"; continue;
                    }

                    GameObject candidateControlRoot = null;
                    try
                    {
                        var settledControl = PlacementFootAssist.CreateQuery(source, basis,
                            out candidateControlRoot);
                        selectedFoot = Depth(feet, settledControl);
                        var retainedBody = Depth(body, settledControl);
                        // Measures again on the settled pose with the same foot and body limits as
                        // the sweep.
                        if (selectedFoot <= 0.008f || retainedBody > 0.004f)
                        {
                            eligibility = $"settled foot/body depth={selectedFoot:F4}/{retainedBody:F4} m";
                            continue;
                        }

                        // The solver's refusal reason is written into eligibility, so the final
                        // failure message shows the last reason.
                        if (!LabSimpleBuildCheck.ProbeCurrentConeLift(scout, settledControl,
                                out selectedLift, out eligibility)
                            || selectedLift <= 0.012f || selectedLift > 0.25f) continue;

                        selectedBody = Depth(shapes.Select(shape => shape.Collider), settledControl, selectedLift);
                        selectedPenetration = LabSimpleBuildCheck.DescribeConePenetration(scout, settledControl);
                        // The settled pose replaces the reference stance, and selected becomes its
                        // real head position relative to basis.
                        standingPositions = rigs.Select(rig => rig.position).ToArray();
                        standingRotations = rigs.Select(rig => rig.rotation).ToArray();
                        standingHead = scout.Head;
                        selected = new Vector2(standingHead.x - basis.x, standingHead.z - basis.z);
                        settledEligible = true;
                        break;
                    }
                    finally { PlacementFootAssist.ReleaseQuery(candidateControlRoot, true); }
                }
                Check(settledEligible, $"{material} shallow candidate {originalEdge:F3} did not remain eligible after native standing. {eligibility}");
                evidence.Add(FormattableString.Invariant($"{material} settled edge={selected:F3}, head={scout.Head - basis:F3}, dry motion={retainedMove:F4} m, planned lift={selectedLift:F4} m, geometry after ideal lift={selectedBody:F4} m. ")
                    + "Initial contacts=" + selectedPenetration + ".");
                // The preview must also pass before submitting, and a failure includes the
                // preview's reason.
                Check(scout.data.isGrounded && session.PlacementClear(spec, actor),
                    $"{material} shallow authority preflight refused at {selected:F3}. {session.PlacementRejection}");

                var points = world.EnsurePlayer(actor).Get(material);
                var pieces = world.Pieces.Count;
                var appliedSerial = PlacementFootAssist.AppliedSerial;
                // The lowest foot body height is the baseline that each later phase measures foot
                // rise from.
                var feetY = feet.Min(foot => foot.attachedRigidbody.position.y);
                var beforeHead = scout.Head;
                var beforeTorso = scout.Center;
                Submit(spec);
                var result = observed.Single();
                // The commit must give a real piece id in the canonical slot, owned by this actor
                // with matching geometry, add exactly one piece and debit exactly 10.
                Check(result.PieceId > 0 && result.Slot == PlacementInputState.CanonicalSlot(spec)
                    && world.Pieces.TryGetValue(result.PieceId, out var piece) && piece.OwnerId == actor
                    && PieceGeometry.Matches(piece, spec, 0)
                    && world.Pieces.Count == pieces + 1 && points - world.EnsurePlayer(actor).Get(material) == 10,
                    $"{material} shallow placement did not commit exactly once for 10. {result.Reason}");
                var visual = session.Visuals[result.PieceId];
                var hull = visual.GetComponent<MeshCollider>();
                Check(hull is not null && hull.enabled && !hull.isTrigger && !hull.convex && hull.sharedMesh == source,
                    $"{material} placement did not retain its source collider.");
                // Exactly one foot correction must have been recorded, covering this visual's
                // root, with a lift within 0.015 m of the planned one.
                Check(PlacementFootAssist.AppliedSerial == appliedSerial + 1
                    && PlacementFootAssist.LastAppliedRootIds.Contains(visual.GetInstanceID())
                    && Mathf.Abs(PlacementFootAssist.LastAppliedLift - selectedLift) < 0.015f,
                    $"{material} did not record exactly one native correction, expected {selectedLift:F4} m.");
                var applied = PlacementFootAssist.LastAppliedLift;
                const int frames = 12;
                var phases = new List<string>(frames + 1);
                var nativeFootRise = 0f;
                // Records one diagnostic line per physics step and keeps the highest foot rise
                // above the feetY baseline.
                void Phase(int frame)
                {
                    Physics.SyncTransforms();
                    var footRise = feet.Min(foot => foot.attachedRigidbody.position.y) - feetY;
                    nativeFootRise = Mathf.Max(nativeFootRise, footRise);
                    phases.Add(FormattableString.Invariant($"physics {frame} head={scout.Head - beforeHead:F4}, torso={scout.Center - beforeTorso:F4}, foot rise={footRise:F4} m, grounded={scout.data.isGrounded}, cone under torso={OnCone(hull)}, movement={scout.input.movementInput:F3}. ")
                        + "Contacts=" + LabSimpleBuildCheck.DescribeConePenetration(scout, hull) + ".");
                }
                // Measured before any physics step, so the correction must already be visible:
                // foot rise within 0.006 m of the planned lift and residual overlap at most 0.006
                // m.
                Phase(0);
                var immediate = Depth(shapes.Select(shape => shape.Collider), hull);
                Check(Mathf.Abs(nativeFootRise - selectedLift) <= 0.006f && immediate <= 0.006f,
                    $"{material} immediate foot rise={nativeFootRise:F4} m, expected={selectedLift:F4} m, residual={immediate:F4} m.");
                for (var frame = 1; frame <= frames; frame++)
                {
                    yield return step;
                    Phase(frame);
                }
                var residual = Depth(shapes.Select(shape => shape.Collider), hull);
                // No body shape may ignore the hull, so the result must come from lifting the
                // player and not from a collision exemption.
                var ignoredCone = shapes.Where(shape => Physics.GetIgnoreCollision(shape.Collider, hull))
                    .Select(shape => shape.Type.ToString()).ToArray();
                var diagnostics = string.Join(" ", phases);
                Debug.Log($"Cone correction {material}, applied={applied:F4} m, ignored={string.Join(",", ignoredCone)}. " + diagnostics);
                Check(residual <= 0.006f && nativeFootRise > 0.004f && ignoredCone.Length == 0,
                    $"{material} settled residual={residual:F4} m, peak native foot rise={nativeFootRise:F4} m, "
                    + $"applied={applied:F4} m, ignored pairs={ignoredCone.Length} ({string.Join(", ", ignoredCone)}). "
                    + diagnostics);

                // Walks along -x until the torso center is at least 0.65 m past basis, with a 3 s
                // limit.
                _destination = new Vector3(basis.x - 1.2f, 0f, scout.Center.z);
                _walking = true;
                var walkBy = Time.realtimeSinceStartupAsDouble + 3d;
                while (scout.Center.x > basis.x - 0.65f && Time.realtimeSinceStartupAsDouble < walkBy)
                    yield return step;
                Check(scout.Center.x <= basis.x - 0.65f && !OnCone(hull),
                    $"{material} Scout did not walk clear of the cone.");
                _walking = false;
                scout.input.movementInput = Vector2.zero;

                // Read again from the world for the construction wait; the limit is at least 5 s
                // or the construction time plus 3 s.
                var pieceRecord = world.Pieces[result.PieceId];
                var completeBy = Time.realtimeSinceStartupAsDouble + Math.Max(5f, pieceRecord.ConstructionDuration + 3f);
                while (pieceRecord.IsConstructing && Time.realtimeSinceStartupAsDouble < completeBy)
                    yield return step;
                Check(!pieceRecord.IsConstructing && Mathf.Approximately(pieceRecord.Health, pieceRecord.MaxHealth)
                    && hull.enabled && hull.sharedMesh == source
                    && scout.Center.x < basis.x
                    && !OnCone(hull),
                    $"{material} cone did not complete with the Scout off its original collider.");

                // Same climb test as the egress trial, and it also requires no body shape to
                // ignore the hull.
                var outsideY = scout.Center.y;
                _destination = new Vector3(basis.x + 1f, 0f, scout.Center.z);
                _walking = true;
                walkBy = Time.realtimeSinceStartupAsDouble + 4d;
                while ((!OnCone(hull) || scout.Center.y < outsideY + 0.1f)
                       && Time.realtimeSinceStartupAsDouble < walkBy) yield return step;
                _walking = false;
                scout.input.movementInput = Vector2.zero;
                var climbed = OnCone(hull) && scout.Center.y >= outsideY + 0.1f
                              && hull.enabled && hull.sharedMesh == source
                              && shapes.All(shape => !Physics.GetIgnoreCollision(shape.Collider, hull));
                Check(climbed, $"{material} re-entry did not climb the same solid source cone. "
                    + $"Tile x={scout.Center.x - basis.x:F3}, rise={scout.Center.y - outsideY:F3}, contact={OnCone(hull)}.");
                evidence.Add(FormattableString.Invariant(
                    $"{material} x/z={selected:F3}, initial foot depth={selectedFoot:F4} m, lift={applied:F4} m, physical rise={nativeFootRise:F4} m, residual={residual:F4} m, completed-cone re-entry rise={scout.Center.y - outsideY:F3} m, one debit=10, original hull solid."));

                // Removing the piece frees the slot for the refusal scenarios and for the next
                // material.
                Check(world.TryRemove(actor, result.PieceId, out _),
                    $"Could not remove the {material} cone.");
                session.Reconcile();

                // Both the preview and the authority must refuse with the same reason, and the
                // authority must leave the piece count, the material points and the correction
                // serial unchanged.
                void Refuse(string scenario, string reason)
                {
                    Check(!session.PlacementClear(spec, actor) && session.PlacementRejection == reason,
                        scenario + " must fail preview for " + reason + ". " + session.PlacementRejection);
                    var pointsBefore = world.EnsurePlayer(actor).Get(material);
                    var piecesBefore = world.Pieces.Count;
                    var serialBefore = PlacementFootAssist.AppliedSerial;
                    Submit(spec);
                    var reply = observed.Single();
                    Check(reply.PieceId == 0 && reply.Reason == reason
                            && world.Pieces.Count == piecesBefore
                            && world.EnsurePlayer(actor).Get(material) == pointsBefore
                            && PlacementFootAssist.AppliedSerial == serialBefore,
                        scenario + " must reject at authority without placement, debit, or lift. " + reply.Reason);
                    evidence.Add(scenario + " refused: " + reason + ". Zero debit or lift.");
                }

                // Wood only: steps deeper across the same forward row and accepts only the two
                // player-blocking reasons. Any other refusal keeps the search going.
                if (material == BuildMaterial.Wood)
                {
                    var blockedProbed = false;
                    var blockedReason = "";
                    foreach (var deeper in new[] { 1.12f, 1.35f, 1.6f, 1.9f, 2.15f })
                    {
                        Pose(new Vector2(deeper, selected.y));
                        if (!session.PlacementClear(spec, actor))
                        {
                            blockedReason = session.PlacementRejection;
                            if (blockedReason is "A player blocks this piece" or "A player is inside this piece")
                            {
                                blockedProbed = true;
                                break;
                            }
                        }
                    }
                    Check(blockedProbed,
                        "The native cone needs a deeper body-blocked control. " + blockedReason);
                    Refuse("Deeper cone", blockedReason);
                    // Returns to the settled shallow pose, which must pass the preview again
                    // before the ceiling is added.
                    Pose(selected);
                    Check(scout.data.isGrounded && session.PlacementClear(spec, actor),
                        "The same shallow pose must be clear of all obstacles before adding headroom control.");
                    // The ceiling's bottom face sits at bodyTop + min(0.015, lift / 4); the 0.1 m
                    // box is centered 0.05 m higher. Since every accepted lift is above 0.012,
                    // that face is below bodyTop + lift, so a body raised by the full lift would
                    // overlap it. Example: lift 0.04 puts it 0.01 above bodyTop.
                    var bodyTop = shapes.Max(shape => shape.Collider.bounds.max.y);
                    ceiling = new GameObject("Lab cone headroom ceiling") { layer = PieceVisuals.CollisionLayer() };
                    ceiling.transform.position = new Vector3(scout.Head.x,
                        bodyTop + Mathf.Min(0.015f, selectedLift * 0.25f) + 0.05f,
                        scout.Head.z);
                    ceiling.AddComponent<BoxCollider>().size = new Vector3(1.8f, 0.1f, 1.8f);
                    Physics.SyncTransforms();
                    Refuse("Blocked cone headroom", "There is no headroom for this piece");
                    // Nulled after destroying it so the outer finally does not destroy it a second
                    // time.
                    Object.DestroyImmediate(ceiling);
                    ceiling = null;
                }
            }
        }
        finally
        {
            // Restore order: stop Walk, unpatch, unsubscribe, clear the queue, restore the cost,
            // then the world. An exception thrown here replaces any failure already raised.
            _walker = null;
            _walking = false;
            if (patched) patch.Unpatch(sample, HarmonyPatchType.Postfix, PatchId);
            session.PlacementResultReceived -= OnResult;
            queue.Clear();
            world.Options.PlacementCost = placementCost;
            // Sets the snapshot's time to the current world time, so applying it does not move the
            // world clock back.
            snapshot.Now = world.Now;
            if (!world.ApplySnapshot(snapshot, out var restore))
                throw new InvalidOperationException("Could not restore the native cone world. " + restore);
            // Rebuilds visuals to match the restored world before the fixtures and the character
            // are reset.
            session.Reconcile();
            if (ceiling != null) Object.DestroyImmediate(ceiling);
            if (pavement != null) Object.DestroyImmediate(pavement);
            scout.data.lookValues = savedLook;
            scout.input.movementInput = savedMove;
            scout.input.lookInput = savedView;
            for (var index = 0; index < rigs.Length; index++)
                if (rigs[index] != null)
                {
                    rigs[index].position = rigPositions[index];
                    rigs[index].rotation = rigRotations[index];
                    rigs[index].transform.SetPositionAndRotation(rigPositions[index], rigRotations[index]);
                    rigs[index].linearVelocity = rigVelocities[index];
                    rigs[index].angularVelocity = rigSpins[index];
                }
            Physics.SyncTransforms();
        }

        // Reached only when every Check passed, because any throw ends the iterator before this
        // line.
        _result = $"PASS native cone {(egress ? "egress" : "placement")}: {checks} checks. " + string.Join(" ", evidence);
    }

    /// <summary>
    /// Returns the deepest penetration of the box, sphere and capsule shapes into target and skips
    /// any other collider type. Each pose comes from the rigidbody's position and rotation rather
    /// than its transform, so Pose changes count even before transforms update. raise tests the
    /// pose shifted up, such as after a planned lift, and the result is 0 when nothing overlaps or
    /// shapes is empty.
    /// </summary>
    private static float Depth(IEnumerable<Collider> shapes, Collider target,
        float raise = 0f)
    {
        var deepest = 0f;
        foreach (var shape in shapes)
        {
            if (shape is not (BoxCollider or SphereCollider or CapsuleCollider)) continue;
            var body = shape.attachedRigidbody;
            // Rotation from the transform's frame into the rigidbody's frame. It carries the
            // shape's offset from its body into the rigidbody's pose.
            var relative = body.rotation * Quaternion.Inverse(body.transform.rotation);
            var position = body.position + relative *
                (shape.transform.position - body.transform.position);
            var rotation = relative * shape.transform.rotation;
            // On overlap, distance is how far the shapes must separate; only the largest distance
            // is kept.
            if (Physics.ComputePenetration(shape, position + Vector3.up * raise, rotation,
                    target, target.transform.position, target.transform.rotation,
                    out _, out var distance))
                deepest = Mathf.Max(deepest, distance);
        }

        return deepest;
    }

    /// <summary>
    /// Used to split foot shapes from the rest of the body for the separate depth limits.
    /// </summary>
    internal static bool IsFoot(BodypartType part)
        => part is BodypartType.Foot_L or BodypartType.Foot_R;
}
