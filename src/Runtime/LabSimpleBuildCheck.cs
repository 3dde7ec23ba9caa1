/*
 * Runs a batch-mode lab check that drives the real builder through rebound keyboard input in a
 * private offline Airport scene. It verifies Simple Build and Standard Build placement against the
 * authoritative world. Start checks preconditions, marks the result pending and schedules Run
 * through Observe, which turns any thrown exception into a FAIL result that Probe reports. Run
 * captures the player pose, camera, bindings, preference, keyboard state, placement cost and world
 * snapshot, then walks the Fixture scenarios in a fixed order, and restores everything in one
 * finally block. Fixture holds the shared state: reflected controller fields, reply counters,
 * saved body positions and per-scenario (Passed, Evidence) records that Run asserts at the end.
 */
using HarmonyLib;
using PeakFortnite.Core;
using Photon.Pun;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace PeakFortnite.Runtime;

internal static partial class LabSimpleBuildCheck
{
    /// <summary>
    /// Null until Start succeeds, "PENDING" while Run is in flight, then a PASS string from Run or
    /// a FAIL string from Observe. The guard in Start rejects a second start while it is "PENDING",
    /// so only one run can be active at a time.
    /// </summary>
    private static string _result;
    internal static string Start(MonoBehaviour owner, BuildSession session, BuilderController controller)
    {
        LabAudioSilence.Validate();
        // Every condition must hold: no run pending, batch mode, the Airport scene, a ready
        // player, an initialized authoritative session, tools stowed (the controller not owning
        // input), a keyboard and main camera, an empty world, registered bindings, and either no
        // room or Photon offline mode. Any failure throws before _result changes, so Probe keeps
        // reporting the previous outcome.
        if (_result == "PENDING" || !Application.isBatchMode || SceneManager.GetActiveScene().name != "Airport" ||
            !BuilderController.PlayerReady() || !session.Initialized || !session.Network.IsAuthority ||
            controller.OwnsInput || Keyboard.current == null || MainCamera.instance == null ||
            session.World.Pieces.Count != 0 || !BuildBindings.EnsureRegistered() ||
            (session.Network.InRoom && !PhotonNetwork.OfflineMode))
        {
            throw new InvalidOperationException("A fresh private offline Airport with stowed tools and a lab keyboard is required");
        }
        // Set before the coroutine is scheduled, so a repeated Start in the same frame already
        // fails the guard.
        _result = "PENDING";
        // Returns at once. The outcome is only visible later through Probe, after the coroutine
        // finishes or fails.
        owner.StartCoroutine(Observe(Run(session, controller)));
        return "STARTED native Simple Build";
    }

    /// <summary>
    /// Returns the live status string. Polling it before Start returns a FAIL message rather than
    /// null.
    /// </summary>
    internal static string Probe() => _result ?? "FAIL native Simple Build was not started";
    /// <summary>
    /// Steps the inner iterator by hand because C# does not allow yield return inside a try block
    /// that has a catch clause. Only MoveNext is guarded. On an exception the message becomes the
    /// FAIL result and the loop stops. Run's finally block has already executed while the exception
    /// left the iterator.
    /// </summary>
    private static IEnumerator Observe(IEnumerator run)
    {
        // C# iterator objects implement IDisposable. Disposing one that is still suspended inside
        // a try runs its pending finally blocks, which here means Run's restoration.
        using ((IDisposable)run)
            while (true)
            {
                try { if (!run.MoveNext()) break; }
                catch (Exception error) { _result = "FAIL native Simple Build: " + error.Message; break; }
                // Forwards Run's yielded value (null, WaitForFixedUpdate or
                // WaitForSecondsRealtime) so Unity still honours the nested waits.
                yield return run.Current;
            }
    }

    /// <summary>
    /// Freezes every given rigidbody with FreezeAll for the lifetime of a using block, then puts
    /// back each body's own constraints on Dispose.
    /// </summary>
    private sealed class FixedWallPose : IDisposable
    {
        private readonly Rigidbody[] _bodies;
        private readonly RigidbodyConstraints[] _constraints;
        internal FixedWallPose(Rigidbody[] bodies)
        {
            _bodies = bodies;
            // Captured before the loop below overwrites them, and index-aligned with _bodies so
            // Dispose can pair them back up.
            _constraints = bodies.Select(body => body.constraints).ToArray();
            foreach (var body in bodies)
                body.constraints = RigidbodyConstraints.FreezeAll;
        }
        public void Dispose()
        {
            // Unity's overloaded null check also skips bodies destroyed while the pose was held,
            // so restoring never touches a dead object.
            for (int i = 0; i < _bodies.Length; i++)
                if (_bodies[i] != null) _bodies[i].constraints = _constraints[i];
        }
    }

    /// <summary>
    /// BuildAimGeometry takes System.Numerics vectors, so Unity points are copied component by
    /// component.
    /// </summary>
    internal static System.Numerics.Vector3 ToNumerics(Vector3 point) => new(point.x, point.y, point.z);

    /// <summary>
    /// Lazily yields the solid body colliders of the local character's ragdoll, tagged with their
    /// part type. A collider is kept only if it is enabled, active in the hierarchy and not a
    /// trigger, and if its attached rigidbody is that part's own Rig. The HashSet drops any
    /// collider reached twice. Each enumeration re-reads the current scene.
    /// </summary>
    internal static IEnumerable<(BodypartType Type, Collider Collider)> ConeBodyColliders(Character player)
    {
        var seen = new HashSet<Collider>();
        foreach (var part in player.refs.ragdoll.partList)
        {
            // Missing parts, parts without a rigidbody and both hands are excluded from every
            // measurement built on this sequence.
            if (part == null || part.Rig == null || part.partType == BodypartType.Hand) continue;
            // The search includes inactive children and then filters them out. The
            // attachedRigidbody test keeps the colliders of a nested child part out of its
            // parent's list, because those are attached to the child's own Rig.
            foreach (var collider in part.GetComponentsInChildren<Collider>(true))
                if (collider.enabled && collider.gameObject.activeInHierarchy && !collider.isTrigger &&
                    collider.attachedRigidbody == part.Rig && seen.Add(collider))
                    yield return (part.partType, collider);
        }
    }

    /// <summary>
    /// Reports how deep each primitive body collider overlaps the given cone mesh, as "Type=depth m
    /// (up y)", or "none measured" when nothing overlaps. The result is only used as evidence text
    /// in logs and failure messages.
    /// </summary>
    internal static string DescribeConePenetration(Character player, MeshCollider cone)
    {
        var evidence = new List<string>();
        foreach (var (type, collider) in ConeBodyColliders(player))
        {
            // Physics.ComputePenetration needs one side to be a primitive or convex mesh. The cone
            // is an arbitrary MeshCollider, so the body side must be a box, sphere or capsule.
            if (!(collider is BoxCollider or SphereCollider or CapsuleCollider)) continue;
            var body = collider.attachedRigidbody;
            // The rigidbody's simulated pose can differ from its transform until transforms sync.
            // This delta rotates the collider's transform-relative offset into the body's current
            // frame. With identical rotations it is identity, and position reduces to
            // body.position plus the collider's offset from the body transform.
            var rotationDelta = body.rotation * Quaternion.Inverse(body.transform.rotation);
            var position = body.position + rotationDelta * (collider.transform.position - body.transform.position);
            var rotation = rotationDelta * collider.transform.rotation;
            if (Physics.ComputePenetration(collider, position, rotation, cone,
                    cone.transform.position, cone.transform.rotation,
                    out var direction, out float depth))
                evidence.Add(FormattableString.Invariant($"{type}={depth:F4} m (up {direction.y:F2})"));
        }
        return evidence.Count == 0 ? "none measured" : string.Join(", ", evidence);
    }

    /// <summary>
    /// Sorts the body colliders into feet, knees and everything else, and marks the stance invalid
    /// while the character is passed out, fully passed out, kinematic or climbing. It also gathers
    /// every collider of the held item, including inactive ones.
    /// PlacementFootAssist.ValidateFixture then decides whether a lift would be allowed and returns
    /// the proposed lift and its reason.
    /// </summary>
    internal static bool ProbeCurrentConeLift(
        Character player, MeshCollider cone, out float lift, out string reason)
    {
        var feet = new List<Collider>();
        var knees = new List<Collider>();
        var remaining = new List<Collider>();
        // The switch expression chooses the destination list, and Add appends the collider to it,
        // so each collider lands in exactly one bucket.
        foreach (var (type, collider) in ConeBodyColliders(player))
            (type switch
            {
                BodypartType.Foot_L or BodypartType.Foot_R => feet,
                BodypartType.Knee_L or BodypartType.Knee_R => knees,
                _ => remaining
            }).Add(collider);
        var data = player.data;
        bool valid = !data.passedOut && !data.fullyPassedOut &&
            !data.isKinecmatic && !data.isClimbingAnything;
        // With nothing in hand, an empty array is passed rather than null.
        var held = data.currentItem != null
            ? data.currentItem.GetComponentsInChildren<Collider>(true)
            : Array.Empty<Collider>();
        return PlacementFootAssist.ValidateFixture(
            cone, feet.ToArray(), knees.ToArray(), remaining.ToArray(),
            true, valid, held, out lift, out reason);
    }

    /// <summary>
    /// Drives the whole check as a coroutine. It captures every piece of state it will disturb,
    /// runs the scenarios in order, asserts the collected lane results, and restores state in
    /// finally. The PASS summary is written only when the try block completes without throwing.
    /// </summary>
    private static IEnumerator Run(BuildSession session, BuilderController controller)
    {
        // The remaining Fixture fields are filled below, before any scenario reads them.
        var lab = new Fixture { controller = controller, session = session };
        lab.player = Character.localCharacter;
        // Positions and velocities are saved index-aligned with bodies. SetView offsets bodies
        // from these saved positions, and the finally writes them back.
        lab.bodies = lab.player.refs.ragdoll.GetComponentsInChildren<Rigidbody>(true);
        lab.bodyPositions = lab.bodies.Select(body => body.position).ToArray();
        var bodyVelocities = lab.bodies.Select(body => body.linearVelocity).ToArray();
        // The head position at capture time. SetView moves all bodies by the difference between a
        // requested head and this point.
        lab.headBefore = lab.player.Head;
        lab.camera = MainCamera.instance.transform;
        var movement = lab.camera.GetComponent<MainCameraMovement>();
        var cameraPose = new Pose(lab.camera.position, lab.camera.rotation);
        bool wasMovementEnabled = movement != null && movement.enabled;
        bool wasThirdPerson = ToolCameraRig.ThirdPersonEnabled;
        lab.keyboard = Keyboard.current;
        // Records which keys are down now, so the finally can queue this exact state back and
        // leave no lab key held.
        var keyboardState = new KeyboardState(lab.keyboard.allKeys
            .Where(key => key.isPressed).Select(key => key.keyCode).ToArray());
        // Throws if the action map is absent. Its overrides are saved as JSON here so the finally
        // can undo every rebind applied below, including those made inside the lanes.
        var actionMap = InputSystem.actions.FindActionMap("FortniteBuilding", true);
        string savedBindings = actionMap.SaveBindingOverridesAsJson();
        bool previousSimpleBuild = BuildBindings.SimpleBuildEnabled;
        // The finally deletes this preference only when it did not exist before the run. An
        // existing value is left to the SimpleBuildEnabled restore.
        bool preferenceExisted = PlayerPrefs.HasKey("vellavan.peak.fortnitebuilding.simpleBuild");
        lab.world = session.World;
        // The world is restored from this snapshot at the end. Its Now is first advanced to the
        // current clock, so restoring pieces does not rewind world time.
        var saved = lab.world.Snapshot();
        lab.actor = session.Network.LocalActor;
        // Reflection into private BuilderController fields. If a field name no longer matches, the
        // FieldInfo is null and the first GetValue throws, which Observe reports as a FAIL.
        lab.candidateField = AccessTools.Field(typeof(BuilderController), "_candidate");
        lab.editingIdField = AccessTools.Field(typeof(BuilderController), "_editingId");
        lab.previewField = AccessTools.Field(typeof(BuilderController), "_preview");
        lab.materialField = AccessTools.Field(typeof(BuilderController), "_material");
        var selectedMaterial = controller.SelectedMaterial;
        // MaterialFallback may raise a zero cost, so the original value is restored in finally.
        int savedPlacementCost = lab.world.Options.PlacementCost;
        // Declared outside the try so the finally can destroy it even when setup fails part way.
        GameObject footing = null;
        try
        {
            lab.Assert(lab.bodies.Length != 0 && movement != null, "Native ragdoll or camera is unavailable");
            // Pure selection checks that need no input. Each pair straddles a boundary by 0.01
            // degree. For example, 52.5 selects Floor with a cone while 52.49 selects Ramp without
            // one, and -30 selects Floor with a cone while -30.01 selects Ramp with rotation
            // offset 2. An 8-degree aim therefore falls in the ramp band, and -24 falls in the
            // floor-with-cone band.
            foreach (var (pitch, kind, rotation, cone) in new (float, PieceKind, int, bool)[]
            {
                (52.5f, PieceKind.Floor, 0, true), (52.49f, PieceKind.Ramp, 0, false),
                (3f, PieceKind.Ramp, 0, false), (2.99f, PieceKind.Floor, 0, false),
                (-15f, PieceKind.Floor, 0, false), (-15.01f, PieceKind.Floor, 0, true),
                (-30f, PieceKind.Floor, 0, true), (-30.01f, PieceKind.Ramp, 2, true),
                (-70f, PieceKind.Ramp, 2, true), (-70.01f, PieceKind.Floor, 0, true)
            })
            {
                lab.Assert(SimpleBuildProfile.TrySelect(pitch, out var selection) && selection.Primary == kind &&
                    selection.PrimaryRotationOffset == rotation && selection.TriesCone == cone,
                    "The authored pitch boundary failed at " + pitch.ToString());
            }
            // The lab positions the camera itself from here on. The component's earlier enabled
            // state and the third-person flag are restored in finally.
            movement.enabled = false;
            ToolCameraRig.ThirdPersonEnabled = false;
            ToolCameraRig.Release();
            BuildBindings.SimpleBuildEnabled = true;
            // Fixed keys the lab presses directly: K traversal, L Simple wall, J normal place, F6
            // edit, F7 pickaxe, M normal material, V Simple material. Lanes add F8 to F11 later.
            // All of these overrides are undone by reloading the saved JSON.
            BuildBindings.GetAction("Fortnite_SimpleTraversal").ApplyBindingOverride("<Keyboard>/k");
            BuildBindings.GetAction("Fortnite_SimpleWall").ApplyBindingOverride("<Keyboard>/l");
            BuildBindings.GetAction("Fortnite_Place").ApplyBindingOverride("<Keyboard>/j");
            BuildBindings.GetAction("Fortnite_Edit").ApplyBindingOverride("<Keyboard>/f6");
            BuildBindings.GetAction("Fortnite_Pickaxe").ApplyBindingOverride("<Keyboard>/f7");
            BuildBindings.GetAction("Fortnite_Material").ApplyBindingOverride("<Keyboard>/m");
            BuildBindings.GetAction("Fortnite_SimpleMaterial").ApplyBindingOverride("<Keyboard>/v");
            // Counts host replies for every scenario. Removed first in finally so restoring the
            // world cannot change the counters.
            session.PlacementResultReceived += lab.OnPlacementResult;
            // Three cells in one row, four cells apart along X, used for the ramp, floor and cone,
            // and wall placements.
            var rampCell = new GridCell(180, 40, 180);
            var floorCell = new GridCell(184, 40, 180);
            var wallCell = new GridCell(188, 40, 180);
            // A box on the Map layer centred half a cell into floorCell. It is 61.44 m wide (12
            // cells) and 20.48 m deep (4 cells), so it spans cells 178 to 190 in X and 178 to 182
            // in Z, with its top 0.15 m above the cells' base height.
            footing = new GameObject("Lab Simple Build footing") { layer = LayerMask.NameToLayer("Map") };
            footing.transform.position = session.Origin + PieceVisuals.CellPosition(floorCell) + new Vector3(2.56f, -0.1f, 0);
            footing.AddComponent<BoxCollider>().size = new Vector3(61.44f, 0.5f, 20.48f);

            // The pose is set before equipping, so the builder's first preview is computed from
            // the 8-degree ramp-band aim.
            lab.WitnessAim(rampCell, 8);
            controller.SetActive(true);
            lab.Assert(controller.Active, "The real builder did not equip");
            // Tops each material up to four placement costs. With cost 10 and 25 wood, 15 wood is
            // granted. A zero or negative shortfall grants nothing.
            var balance = lab.world.EnsurePlayer(lab.actor);
            foreach (var material in new[] { BuildMaterial.Wood, BuildMaterial.Brick, BuildMaterial.Metal })
            {
                int missing = 4 * lab.world.Options.PlacementCost - balance.Get(material);
                if (missing > 0) lab.world.GrantResources(lab.actor, material, missing);
            }
            // J is held, released, then released again after a frame and one FixedTick, which
            // gives any queued command time to reach the host. The world must stay empty with no
            // reply, proving normal Place submits nothing while Simple Build is on.
            lab.Press(Key.J);
            lab.Assert(BuildBindings.Held("Fortnite_Place"), "The rebound normal place key did not activate");
            lab.Press();
            yield return null;
            lab.Press();
            session.FixedTick();
            lab.Assert(lab.world.Pieces.Count == 0 && lab.replies == 0,
                "Normal Place submitted a command while Simple Build was active");
            // M must activate its action yet leave the selected material unchanged in Simple
            // Build.
            var standardMaterial = controller.SelectedMaterial;
            lab.Press(Key.M);
            lab.Assert(BuildBindings.Held("Fortnite_Material") && controller.SelectedMaterial == standardMaterial,
                "Normal Change Material did not stay inactive in Simple Build");
            lab.Press();
            // Each V press must advance the material by one, modulo 3, starting from the value
            // captured above. Step 3 returns to the start. The preview must stay a ramp because
            // the 8-degree aim is unchanged.
            for (int step = 1; step <= 3; step++)
            {
                lab.Press(Key.V);
                lab.Assert(BuildBindings.Held("Fortnite_SimpleMaterial") &&
                    (int)controller.SelectedMaterial == ((int)standardMaterial + step) % 3 &&
                    controller.SelectedKind == PieceKind.Ramp,
                    "Simple Build did not cycle material without altering the ramp preview");
                lab.Press();
            }
            // ExactPlacement returns a sequence whose waits are forwarded, so its frame and
            // deadline loops run inside this coroutine.
            foreach (var _ in lab.ExactPlacement(
                PieceKind.Ramp, rampCell, 8, Key.K, "Fortnite_SimpleTraversal")) yield return _;
            // Floor at 24 degrees down, with K kept held after the placement so the next step can
            // test continued holding.
            foreach (var _ in lab.ExactPlacement(
                PieceKind.Floor, floorCell, -24, Key.K,
                "Fortnite_SimpleTraversal", true)) yield return _;
            // After the floor lands, K stays held for a further 0.2 s and then one more tick. The
            // preview must switch to a valid Roof (the cone) while the piece count and reply count
            // stay unchanged. A fresh press after release then places that cone in the same cell.
            int heldConeCount = lab.world.Pieces.Count;
            int heldConeReplies = lab.replies;
            yield return new WaitForSecondsRealtime(0.2f);
            lab.Press(Key.K);
            session.FixedTick();
            lab.Assert(controller.SelectedKind == PieceKind.Roof && controller.PlacementValid &&
                lab.world.Pieces.Count == heldConeCount && lab.replies == heldConeReplies,
                "Holding through floor placement should preview a cone without placing it");
            lab.Press();
            foreach (var _ in lab.ExactPlacement(
                PieceKind.Roof, floorCell, -24, Key.K,
                "Fortnite_SimpleTraversal")) yield return _;
            // A wall is placed with the secondary L key while aiming at 8 degrees, which is inside
            // the ramp band.
            foreach (var _ in lab.ExactPlacement(
                PieceKind.Wall, wallCell, 8, Key.L,
                "Fortnite_SimpleWall")) yield return _;
            foreach (var _ in lab.FarWallLane()) yield return _;
            foreach (var _ in lab.PavementLane()) yield return _;
            // MaterialFallback builds balances from cost and cost-1, so a cost of zero would make
            // every material affordable. The finally puts the saved cost back.
            if (lab.world.Options.PlacementCost == 0)
                lab.world.Options.PlacementCost = 10;
            foreach (var _ in lab.MaterialFallback(false, new GridCell(181, 40, 180))) yield return _;
            foreach (var _ in lab.MaterialFallback(true, new GridCell(185, 40, 180))) yield return _;
            // Lane methods record (Passed, Evidence) instead of asserting on the spot, so every
            // lane runs and these checks attach the full evidence set when one fails.
            lab.Assert(lab.ceilingContacts && lab.ceilingLayers,
                $"High shoulder aim must keep the source ceiling contact and floor layer. " +
                $"Contacts={lab.ceilingContacts}, layers={lab.ceilingLayers}. " + lab.ceilingAimEvidence);
            lab.Assert(lab.farAimFloor.All(sample => sample.Passed),
                "The 33 m wall aim must keep the floor on the adjacent ground-level cell. " +
                string.Join(" ", lab.farAimFloor.Select(sample => sample.Evidence)));
            lab.Assert(lab.rampCrest[0].Passed && lab.rampCrest[1].Passed,
                "Creative rejected the ramp extension from the original stance in both modes. " +
                lab.rampCrest[0].Evidence + " " + lab.rampCrest[1].Evidence);
            lab.Assert(lab.diagonalPavement.All(sample => sample.Passed),
                "The modeled 301-degree pavement aim should select the observed adjacent cell and block the repeat. " +
                string.Join(" ", lab.diagonalPavement.Select(sample => sample.Evidence)));
            lab.Assert(lab.pavementCutoff.All(sample => sample.Passed),
                "PEAK changed its near-edge pavement placement across the physical reach cutoff. " +
                string.Join(" ", lab.pavementCutoff.Select(sample => sample.Evidence)) + " " + lab.pavementVoid);
            lab.Assert(lab.supportedCeiling.All(sample => sample.Passed) &&
                lab.unsupportedCeiling.All(sample => sample.Passed),
                "The Creative 70-degree placed floor and 54-degree preview share the supported cell directly overhead. " +
                string.Join(" ", lab.supportedCeiling.Select(sample => sample.Evidence)) + " " +
                string.Join(" ", lab.unsupportedCeiling.Select(sample => sample.Evidence)) + " " +
                lab.preferredUpperCeilingEvidence);
            // Exactly 15 range samples are required, all passing. Only the failing samples'
            // evidence is attached to the message.
            lab.Assert(lab.fixedWallRange.Count == 15 &&
                lab.fixedWallRange.All(sample => sample.Passed),
                "The fixed witness wall should match the 11, 8 and 5 m selections and retain the diagonal witness after clipping. " +
                string.Join(" ", lab.fixedWallRange.Where(sample => !sample.Passed).Select(sample => sample.Evidence)));
        }
        finally
        {
            // Restoration order matters: stop counting replies, stow tools, reset the private
            // material field directly, release the camera rig, then reposition the camera and
            // bodies. All of this happens before the world snapshot is reapplied.
            session.PlacementResultReceived -= lab.OnPlacementResult;
            controller.StowTools();
            lab.materialField.SetValue(controller, selectedMaterial);
            lab.world.Options.PlacementCost = savedPlacementCost;
            ToolCameraRig.Release();
            ToolCameraRig.ThirdPersonEnabled = wasThirdPerson;
            lab.camera.SetPositionAndRotation(cameraPose.position, cameraPose.rotation);
            if (movement != null) movement.enabled = wasMovementEnabled;
            // Both the rigidbody and its transform are written, so the pose holds even before the
            // next physics sync.
            for (int i = 0; i < lab.bodies.Length; i++)
            {
                lab.bodies[i].position = lab.bodyPositions[i];
                lab.bodies[i].transform.position = lab.bodyPositions[i];
                lab.bodies[i].linearVelocity = bodyVelocities[i];
            }
            // Destroyed immediately rather than at end of frame, so the final
            // Physics.SyncTransforms and any later query no longer see the lab footings.
            if (footing != null) Object.DestroyImmediate(footing);
            if (lab.laneFooting != null) Object.DestroyImmediate(lab.laneFooting);
            if (lab.floorLaneFooting != null) Object.DestroyImmediate(lab.floorLaneFooting);
            // The map is disabled while the saved overrides are reloaded, then enabled again.
            actionMap.Disable();
            actionMap.LoadBindingOverridesFromJson(savedBindings);
            actionMap.Enable();
            BuildBindings.SimpleBuildEnabled = previousSimpleBuild;
            if (!preferenceExisted)
            {
                PlayerPrefs.DeleteKey("vellavan.peak.fortnitebuilding.simpleBuild");
                PlayerPrefs.Save();
            }
            // Queues the keyboard state captured at start, with a time of -1, and processes it at
            // once. Keys held before the run read as held again, and every lab key reads as
            // released.
            InputSystem.QueueStateEvent(lab.keyboard, keyboardState, -1);
            InputSystem.Update();
            // Ends construction audio for every current piece before the snapshot replaces the
            // piece set.
            foreach (int id in lab.world.Pieces.Keys) FortniteConstructionAudio.End(id);
            saved.Now = lab.world.Now;
            // Throwing from finally replaces any exception already in flight. Observe then reports
            // the restore failure.
            if (!lab.world.ApplySnapshot(saved, out string restoreError))
                throw new InvalidOperationException("Could not restore the private world: " + restoreError);
            // Reconcile rebuilds the session's view of the restored world, and SyncTransforms
            // pushes the restored body poses into physics.
            session.Reconcile();
            Physics.SyncTransforms();
        }
        // Reached only when every assertion passed, because each failure throws past this line.
        // The reported check count includes every Assert made, in the lanes as well as in Run.
        _result = string.Format("PASS native Simple Build: {0} checks. ", lab.checks) +
            "Authored pitch boundaries; rebound traversal placed a ramp, a floor and a cone on a fresh press; " +
            "rebound secondary placed a wall while aiming at the ramp band; Simple Build material cycled independently. " +
            "Normal Place completed no request. Host acknowledgements, material debits, source colliders and fixture restoration verified. " +
            "Both modes switched to the next affordable material while held, continued placing, and kept the selection when all balances were too low. " +
            FormattableString.Invariant($"Standard aimed at {lab.laneAimDistances[0]:F2} m and placed at {lab.lanePlacementDistances[0]:F2} m. ") +
            FormattableString.Invariant($"Simple aimed at {lab.laneAimDistances[1]:F2} m and placed at {lab.lanePlacementDistances[1]:F2} m. ") +
            string.Join(" ", lab.farAimFloor.Select(sample => sample.Evidence)) + " " +
            lab.ceilingAimEvidence + string.Join(" ", lab.supportedCeiling.Select(sample => sample.Evidence)) + " " +
            string.Join(" ", lab.unsupportedCeiling.Select(sample => sample.Evidence)) + " " +
            lab.preferredUpperCeilingEvidence + " " +
            string.Join(" ", lab.fixedWallRange.Select(sample => sample.Evidence)) + " " +
            string.Join(" ", lab.conePlacementEvidence) + " " +
            FormattableString.Invariant($"Pavement floor lane. Standard aimed at {lab.floorAimDistances[0]:F2} m and chose a floor with nearest edge at {lab.floorPlacementDistances[0]:F2} m. ") +
            FormattableString.Invariant($"Simple aimed at {lab.floorAimDistances[1]:F2} m and chose a floor with nearest edge at {lab.floorPlacementDistances[1]:F2} m. ") +
            FormattableString.Invariant($"Bare pavement beside the wall edge. Standard aim {lab.bareFloorAimDistances[0]:F2} m selected an edge at {lab.bareFloorPlacementDistances[0]:F2} m. Simple aim {lab.bareFloorAimDistances[1]:F2} m selected an edge at {lab.bareFloorPlacementDistances[1]:F2} m. ") +
            "Both modes declined a second placement at each occupied adjacent floor. " +
            "The 11 m bare pavement control chose the adjacent floor. " +
            FormattableString.Invariant($"Open cardinal pavement. Standard aimed at {lab.openPavementAimDistances[0, 0]:F2}/{lab.openPavementAimDistances[0, 1]:F2} m; Simple aimed at {lab.openPavementAimDistances[1, 0]:F2}/{lab.openPavementAimDistances[1, 1]:F2} m. ") +
            "Both chose the adjacent floor at both markers and placed it once at 15 m. " +
            "Standard previews put a ramp and cone in the same bare cell. At the Standard 15 m marker, the held Floor blueprint acquired its occupied slot through Edit and the HUD while the ray hit pavement. The pickaxe cleared that focus at the same aim and restored it on direct floor contact. " +
            "At the Standard street aim the ramp preview and cone placement shared the adjacent floor, and the occupied cone blocked the ramp. " +
            lab.rampCrest[0].Evidence + " " + lab.rampCrest[1].Evidence + " " +
            string.Join(" ", lab.pavementCutoff.Select(sample => sample.Evidence)) + " " + lab.pavementVoid + " " +
            string.Join(" ", lab.diagonalPavement.Select(sample => sample.Evidence)) + " " +
            FormattableString.Invariant($"About 6 m aim over the adjacent floor placed the near wall at {lab.supportedNearWallDistances[0]:F2} m in Standard and {lab.supportedNearWallDistances[1]:F2} m in Simple Build. ") +
            "Both modes declined a second placement through an arch occupying the near slot. " +
            FormattableString.Invariant($"From the adjacent floor and the same marked aim, both reached the outer wall at {lab.supportedCloseWallDistances[0]:F2} m in Standard and {lab.supportedCloseWallDistances[1]:F2} m in Simple Build.");
    }

    private sealed partial class Fixture
    {
        /// <summary>
        /// The most recent host reply. replies counts every reply since Run subscribed, and
        /// scenarios compare it before and after a press.
        /// </summary>
        internal BuildPlacementResult reply;
        internal int replies;
        /// <summary>
        /// Incremented by every Assert call whether or not it passes, and reported in the PASS
        /// line.
        /// </summary>
        internal int checks;
        /// <summary>
        /// Filled by ConeStances. Assert appends these lines to any failure message, so cone
        /// measurements travel with unrelated failures too.
        /// </summary>
        internal List<string> conePlacementEvidence = new();
        internal BuilderController controller;
        internal BuildSession session;
        internal Keyboard keyboard;
        internal Rigidbody[] bodies;
        internal Vector3[] bodyPositions;
        internal Vector3 headBefore;
        internal Transform camera;
        internal Character player;
        internal BuildWorld world;
        internal int actor;
        /// <summary>
        /// Handles to private BuilderController fields, read for the current candidate, preview
        /// object and edit target, and written to force the selected material.
        /// </summary>
        internal FieldInfo candidateField;
        internal FieldInfo previewField;
        internal FieldInfo materialField;
        internal FieldInfo editingIdField;
        /// <summary>
        /// Created by FarWallLane and PavementLane respectively, and destroyed by Run's finally.
        /// </summary>
        internal GameObject laneFooting;
        internal GameObject floorLaneFooting;
        /// <summary>
        /// Two-element arrays in this class are indexed 0 for Standard Build and 1 for Simple
        /// Build.
        /// </summary>
        internal (bool Passed, string Evidence)[] farAimFloor = new (bool, string)[2];
        internal float[] laneAimDistances = new float[2];
        internal float[] lanePlacementDistances = new float[2];
        internal List<(bool Passed, string Evidence)> fixedWallRange = new();
        /// <summary>
        /// Both start true and are ANDed once per pitch in CeilingAim, so a single failing pitch
        /// clears them.
        /// </summary>
        internal bool ceilingContacts = true;
        internal bool ceilingLayers = true;
        internal string ceilingAimEvidence = "";
        /// <summary>
        /// One entry per OpenCeiling case, in the order 70 Standard, 70 Simple, 54 Standard, 54
        /// Simple.
        /// </summary>
        internal (bool Passed, string Evidence)[] supportedCeiling = new (bool, string)[4];
        internal (bool Passed, string Evidence)[] unsupportedCeiling = new (bool, string)[4];
        internal string preferredUpperCeilingEvidence = "";
        internal float[] supportedNearWallDistances = new float[2];
        internal float[] supportedCloseWallDistances = new float[2];
        internal float[] floorAimDistances = new float[2];
        internal float[] floorPlacementDistances = new float[2];
        internal float[] bareFloorAimDistances = new float[2];
        internal float[] bareFloorPlacementDistances = new float[2];
        internal (bool Passed, string Evidence)[] diagonalPavement = new (bool, string)[2];
        /// <summary>
        /// Indexed (simple ? 2 : 0) + attempt, where attempt 0 is inside reach and attempt 1 is
        /// outside it.
        /// </summary>
        internal (bool Passed, string Evidence)[] pavementCutoff = new (bool, string)[4];
        internal string pavementVoid = "";
        internal (bool Passed, string Evidence)[] rampCrest = new (bool, string)[2];
        /// <summary>
        /// Indexed [mode, marker], with mode 0 for Standard and 1 for Simple.
        /// </summary>
        internal float[,] openPavementAimDistances = new float[2, 2];

        internal void OnPlacementResult(BuildPlacementResult result)
        {
            reply = result;
            replies++;
        }

        /// <summary>
        /// Counts the check, and on failure throws with the detail plus the selected kind, preview
        /// reason, host notice, last reply id and reason, and any cone evidence. The exception ends
        /// Run and becomes the FAIL result.
        /// </summary>
        internal void Assert(bool condition, string detail)
        {
            checks++;
            if (condition) return;
            var conePenetration = conePlacementEvidence.Count == 0
                ? "" : "\n" + string.Join("\n", conePlacementEvidence);
            throw new InvalidOperationException(detail + string.Format(
                ". Selected={0}, preview={1}, ", controller.SelectedKind, controller.PlacementReason) + string.Format(
                "host={0}, reply={1}/{2}", session.Notice, reply?.PieceId, reply?.Reason) + conePenetration);
        }

        /// <summary>
        /// Replaces the whole keyboard state with exactly the listed keys, so Press() with no
        /// arguments releases everything. InputSystem.Update applies the event now, and Tick lets
        /// the builder react in the same frame without waiting for Unity's update.
        /// </summary>
        internal void Press(params Key[] pressed)
        {
            InputSystem.QueueStateEvent(keyboard, new KeyboardState(pressed));
            InputSystem.Update();
            controller.Tick();
        }

        /// <summary>
        /// Moves every ragdoll body by head - headBefore from its saved position and zeroes its
        /// velocity. For example, saved head (0,1.8,0) and target (10,1.8,0) shift every body +10 m
        /// in X. The camera then goes to the resulting head, plus the view-rotated shoulder offset
        /// when requested. SyncTransforms makes raycasts see the new poses immediately.
        /// </summary>
        internal void SetView(Vector3 head, Quaternion view, bool useShoulder = false)
        {
            for (int i = 0; i < bodies.Length; i++)
            {
                bodies[i].position = bodyPositions[i] + head - headBefore;
                bodies[i].transform.position = bodies[i].position;
                bodies[i].linearVelocity = Vector3.zero;
            }
            // Without the shoulder flag the camera sits exactly at the head, so rays start from
            // the eye line.
            var cameraOffset = useShoulder ? view * ToolCameraRig.ShoulderOffset : Vector3.zero;
            camera.SetPositionAndRotation(player.Head + cameraOffset, view);
            Physics.SyncTransforms();
        }

        /// <summary>
        /// Reproduces a clipped shoulder camera. The view uses -pitch, so a positive pitch looks
        /// up, and heading 0 faces +Z while 270 faces -X. The camera is pushed from a point 0.08 m
        /// above the head along the shoulder offset, only as far as FindSafeDistance allows. The
        /// returned ray starts at that clipped position.
        /// </summary>
        internal Ray FixedAim(Vector3 head, float heading, float pitch)
        {
            var view = Quaternion.Euler(-pitch, heading, 0);
            SetView(head, view);
            var eye = player.Head + Vector3.up * 0.08f;
            var cameraOffset = view * ToolCameraRig.ShoulderOffset;
            var cameraDirection = cameraOffset.normalized;
            // CollisionRadius is private to ToolCameraRig, so it is invoked by reflection with the
            // main camera as its only argument.
            var clipMethod = AccessTools.Method(typeof(ToolCameraRig), "CollisionRadius");
            float clipRadius = (float)clipMethod.Invoke(null, new object[]
            {
                camera.GetComponent<Camera>()
            });
            float clipDistance = ToolCameraRig.FindSafeDistance(
                eye, clipRadius, cameraDirection, cameraOffset.magnitude, player);
            camera.position = eye + cameraDirection * clipDistance;
            return new Ray(camera.position, camera.forward);
        }

        /// <summary>
        /// Places the head half a cell into the cell in X, 1.8 m up and 2.25 m before its low-Z
        /// edge, facing +Z. A positive pitch looks up.
        /// </summary>
        internal void WitnessAim(GridCell cell, float pitch)
        {
            var basis = session.Origin + PieceVisuals.CellPosition(cell);
            SetView(basis + new Vector3(2.56f, 1.8f, -2.25f),
                Quaternion.Euler(-pitch, 0, 0));
        }

        /// <summary>
        /// Not an iterator itself: WitnessAim runs as soon as this is called, before the returned
        /// sequence is enumerated.
        /// </summary>
        internal IEnumerable ExactPlacement(
            PieceKind kind, GridCell approach, float pitch,
            Key key, string action, bool keepHeld = false)
        {
            WitnessAim(approach, pitch);
            return ExactPlacementFromAim(
                kind, key, action, $"at pitch {pitch}", keepHeld);
        }

        /// <summary>
        /// Performs one real placement through input and the host. It releases all keys, records
        /// the next id, piece count, reply count and selected-material balance, then presses the
        /// key. It checks the action and preview, waits up to one real second for exactly one
        /// reply, and verifies the committed piece, its owner, geometry, debit and collider.
        /// </summary>
        internal IEnumerable ExactPlacementFromAim(
            PieceKind kind, Key key, string action, string scenario,
            bool keepHeld = false, GridCell? expectedCell = null,
            int expectedRotation = 0)
        {
            Press();
            int nextId = world.Snapshot().NextId;
            int count = world.Pieces.Count;
            int repliesBefore = replies;
            int resources = world.EnsurePlayer(actor).Get(controller.SelectedMaterial);
            Press(key);
            // Any action other than normal Place must not also trigger Place, so the Simple Build
            // keys stay separate from the normal place binding.
            Assert(BuildBindings.Held(action) && (action == "Fortnite_Place" || !BuildBindings.Held("Fortnite_Place")),
                "The rebound placement key did not activate the expected action " + scenario);
            // The candidate is copied at press time. That copy is what the host's slot, geometry
            // and debit are compared against after later ticks.
            var expected = (candidateField.GetValue(controller) as PieceSpec)?.Copy();
            var preview = previewField.GetValue(controller) as GameObject;
            Assert(controller.PlacementValid && expected?.Kind == kind &&
                preview != null && preview.activeInHierarchy &&
                preview.GetComponent<BuildPieceTag>() is { Preview: true } &&
                preview.GetComponent<MeshFilter>()?.sharedMesh != null,
                $"Expected a valid source {kind} preview {scenario}; candidate={expected?.Kind}/{expected?.Cell}");
            // When a cell is given, the rotation must match expectedRotation too, which defaults
            // to 0.
            if (expectedCell.HasValue)
                Assert(expected.Cell == expectedCell.Value && expected.Rotation == expectedRotation,
                    $"The reticle chose {expected.Cell}/{expected.Rotation}, expected {expectedCell.Value}/{expectedRotation} {scenario}");
            // The press itself must not add a piece. Placement happens only through the queued
            // request acknowledged in the loop below.
            Assert(world.Pieces.Count == count, "The key press bypassed the placement queue");
            if (!keepHeld)
            {
                Press();
                Assert(!BuildBindings.Held(action), "The rebound Simple Build key did not release");
            }
            // One real second. On timeout the loop exits and the exactly-one-reply assertion below
            // fails with the usual detail.
            double deadline = Time.realtimeSinceStartupAsDouble + 1;
            do
            {
                yield return null;
                // With keepHeld the key is re-pressed each frame so the action stays held through
                // the host round trip.
                if (keepHeld) Press(key);
                else Press();
                session.FixedTick();
            }
            while (replies == repliesBefore && Time.realtimeSinceStartupAsDouble < deadline);
            // Exactly one new reply carrying a request id, the id that was next before the press,
            // and the canonical slot of the copied candidate.
            Assert(replies == repliesBefore + 1 && reply?.RequestId > 0 &&
                reply.PieceId == nextId &&
                reply.Slot == PlacementInputState.CanonicalSlot(expected),
                $"The host did not acknowledge exactly one {kind} in the preview slot");
            Assert(world.Pieces.TryGetValue(nextId, out var placed) && placed.OwnerId == actor &&
                PieceGeometry.Matches(placed, expected, 0) && world.Pieces.Count == count + 1 &&
                world.EnsurePlayer(actor).Get(expected.Material) == resources - world.Options.PlacementCost,
                $"The host did not commit and charge exactly one matching {kind}");
            Assert(session.Visuals.TryGetValue(nextId, out var visual) &&
                visual.GetComponent<MeshCollider>() is { enabled: true, sharedMesh: not null },
                $"The new {kind} did not receive its source collision");
        }

        /// <summary>
        /// Adds a piece straight into the world, bypassing input and the network, after resolving
        /// its terrain support. Timed construction is switched off for this one placement and
        /// restored in finally, even when the Assert throws. Returns the new piece id.
        /// </summary>
        internal int PlaceSeeded(GridCell cell, PieceKind kind, int rotation,
                                 BuildMaterial material, int editMask = -1)
        {
            var seed = new PieceSpec(cell, kind, rotation, material, editMask);
            session.ResolveTerrainSupport(seed);
            bool wasTimedConstruction = world.Options.TimedConstruction;
            world.Options.TimedConstruction = false;
            try
            {
                bool placed = world.TryPlace(actor, seed, out var piece, out string placementReason);
                Assert(placed, $"Could not seed {kind} at {cell} in the placement lane. {placementReason}");
                return piece.Id;
            }
            finally
            {
                world.Options.TimedConstruction = wasTimedConstruction;
            }
        }

        /// <summary>
        /// Builds a pavement box, rebinds F8 and F9, and tops up 14 placement costs. Then, for each
        /// mode, it seeds a standing floor, a side wall and a far wall, and checks that a level aim
        /// at the far wall previews and commits the adjacent floor. Next it checks that a lateral
        /// wall makes the same aim place the upper floor, and places the near wall. The ceiling and
        /// fixed-wall fixtures follow.
        /// </summary>
        internal IEnumerable FarWallLane()
        {
            var lane = new GridCell(202, 40, 180);
            var laneOrigin = session.Origin + PieceVisuals.CellPosition(lane);
            laneFooting = new GameObject("Lab far-wall placement lane") { layer = LayerMask.NameToLayer("Map") };
            // The box is 35.84 by 51.2 m, centred 12.8 m and 20.48 m from the lane origin. It
            // covers cells lane.X-1 to lane.X+5 and lane.Z-1 to lane.Z+8, which includes both mode
            // columns and the far walls.
            laneFooting.transform.position = laneOrigin + new Vector3(12.799999f, -0.1f, 20.48f);
            laneFooting.AddComponent<BoxCollider>().size = new Vector3(35.84f, 0.5f, 51.199997f);
            Physics.SyncTransforms();
            BuildBindings.GetAction("Fortnite_Wall").ApplyBindingOverride("<Keyboard>/f8");
            BuildBindings.GetAction("Fortnite_Floor").ApplyBindingOverride("<Keyboard>/f9");
            var material = controller.SelectedMaterial;
            int missing = 14 * world.Options.PlacementCost - world.EnsurePlayer(actor).Get(material);
            if (missing > 0) world.GrantResources(actor, material, missing);
            foreach (bool simple in new[] { false, true })
            {
                int index = simple ? 1 : 0;
                string scenario = simple ? "in Simple Build" : "in Standard Build";
                // Standard uses column 202 and Simple column 206, so the two modes never share
                // pieces.
                var stand = new GridCell(lane.X + index * 4, lane.Y, lane.Z);
                var near = new GridCell(stand.X, stand.Y, stand.Z + 1);
                // Seven cells ahead is 35.84 m. Less the 2.87 m head offset into the standing
                // cell, that gives about 32.97 m, matching the 33 m reticle check below.
                var far = new GridCell(stand.X, stand.Y, stand.Z + 7);
                int floorId = PlaceSeeded(stand, PieceKind.Floor, 0, material);
                int sideId = PlaceSeeded(stand, PieceKind.Wall, 1, material);
                int farId = PlaceSeeded(far, PieceKind.Wall, 0, material);
                session.Reconcile();
                // The builder is stowed and re-equipped around each mode change, so equipping
                // happens under the new mode.
                controller.SetActive(false);
                BuildBindings.SimpleBuildEnabled = simple;
                controller.SetActive(true);
                var basis = session.Origin + PieceVisuals.CellPosition(stand);
                var head = basis + new Vector3(2.56f, 1.8f, 2.87f);
                SetView(head, Quaternion.identity, true);
                // Standard needs the explicit floor action. In Simple a level aim falls between
                // the 2.99 and -15 degree boundaries, which select Floor without a cone.
                if (!simple) Press(Key.F9);
                Press();
                var ray = new Ray(camera.position, camera.forward);
                bool distant = BuildAimQuery.Physical(ray, player, 40, out var distantHit);
                float aimDistance = distant ? Vector3.Distance(player.Head, distantHit.point) : 0;
                Assert(distant && distantHit.collider.GetComponentInParent<BuildPieceTag>()?.PieceId == farId &&
                    Mathf.Abs(aimDistance - 33) < 0.5f,
                    "The reticle did not hit the far lane wall about 33 m ahead " + scenario);
                // Nothing may be hit within reach, so the preview is produced by the out-of-reach
                // path rather than by a surface contact.
                bool blocked = BuildAimQuery.Physical(ray, player, session.Reach, out var blocker);
                Assert(!blocked, "The far lane wall unexpectedly lay inside the placement ray reach " + scenario);
                // A 2.1 m downward ray from the head must land on the seeded floor, confirming the
                // pose really stands on it.
                Assert(BuildAimQuery.Physical(new Ray(player.Head, Vector3.down), player, 2.1f, out var ground) &&
                    ground.collider.GetComponentInParent<BuildPieceTag>()?.PieceId == floorId,
                    "The far-aim floor fixture must start on the original floor " + scenario);
                var expectedFloor = new PieceSpec(near, PieceKind.Floor, 0, material, -1);
                session.ResolveTerrainSupport(expectedFloor);
                bool supported = world.CanPlace(actor, expectedFloor, out string supportReason);
                var floorPreview = candidateField.GetValue(controller) as PieceSpec;
                bool floorValid = controller.PlacementValid;
                string floorReason = controller.PlacementReason;
                string floorEvidence =
                    FormattableString.Invariant($"Far-wall floor {scenario}: aim={aimDistance:F2} m, ") +
                    string.Format("target={0}, in-reach blocker={1}, expected={2}, ", farId, blocker.collider?.name ?? "none", near) +
                    string.Format("expected supported={0}, expected reason={1}, ", supported, supportReason ?? "none") +
                    string.Format("preview={0}/{1}, preview layer={2}, ", floorPreview?.Cell, floorPreview?.Rotation, floorPreview?.Cell.Y) +
                    string.Format("valid={0}, reason={1}.", floorValid, floorReason ?? "none");
                Debug.Log(floorEvidence);
                int placedFloorId = 0;
                bool committedAdjacent = false;
                // The floor is placed only if the preview is a valid floor. Otherwise
                // committedAdjacent stays false and this mode's farAimFloor entry fails at the
                // end.
                if (floorValid && floorPreview?.Kind == PieceKind.Floor)
                {
                    // NextId read before placing is the id the host assigns to the new piece. The
                    // same pattern is used throughout.
                    placedFloorId = world.Snapshot().NextId;
                    foreach (var _ in ExactPlacementFromAim(
                        PieceKind.Floor, simple ? Key.K : Key.J,
                        simple ? "Fortnite_SimpleTraversal" : "Fortnite_Place",
                        "aiming at the far lane wall " + scenario)) yield return _;
                    var placed = world.Pieces[placedFloorId];
                    committedAdjacent = PieceGeometry.Same(placed.Spec, expectedFloor);
                    floorEvidence += $" Host placed ID={placedFloorId} at {placed.Spec.Cell}.";
                    Assert(world.TryRemove(actor, placedFloorId, out _), "Could not clear the far-aim floor " + scenario);
                    session.Reconcile();
                }
                // A wall on the near cell is expected to support a floor one layer above it. It
                // must not touch the 33 m ray, which the next check confirms within 5 cm.
                int lateralWallId = PlaceSeeded(near, PieceKind.Wall, 1, material);
                session.Reconcile();
                SetView(head, Quaternion.identity, true);
                var supportedRay = new Ray(camera.position, camera.forward);
                Assert(!BuildAimQuery.Physical(supportedRay, player, session.Reach, out _) &&
                    BuildAimQuery.Physical(supportedRay, player, 40, out var supportedHit) &&
                    supportedHit.collider == distantHit.collider &&
                    Vector3.Distance(supportedHit.point, distantHit.point) < 0.05f,
                    "The lateral support changed the far-wall contact " + scenario);
                var upperFloor = new PieceSpec(new GridCell(near.X, near.Y + 1, near.Z), PieceKind.Floor, 0, material, -1);
                session.ResolveTerrainSupport(upperFloor);
                // Neither grounded nor touching terrain, so the floor's placeability comes from
                // the lateral wall alone.
                Assert(!upperFloor.Grounded && !upperFloor.TerrainFaceContact && world.CanPlace(actor, upperFloor, out _),
                    "The upper floor must be supported by the lateral wall " + scenario);
                int upperId = world.Snapshot().NextId;
                foreach (var _ in ExactPlacementFromAim(
                    PieceKind.Floor, simple ? Key.K : Key.J,
                    simple ? "Fortnite_SimpleTraversal" : "Fortnite_Place",
                    "at the same far aim with an upper support " + scenario, false, upperFloor.Cell)) yield return _;
                floorEvidence += $" With lateral support, the same aim placed upper floor ID={upperId} at {upperFloor.Cell}.";
                Assert(world.TryRemove(actor, upperId, out _) && world.TryRemove(actor, lateralWallId, out _),
                    "Could not clear the supported far-aim floor control " + scenario);
                session.Reconcile();
                // Passes only when the world supports the adjacent floor, the preview was valid
                // and in that exact slot, and the host committed that same slot.
                farAimFloor[index] = (supported && floorValid && PieceGeometry.Same(floorPreview, expectedFloor) &&
                    committedAdjacent, floorEvidence);
                SetView(head, Quaternion.identity, true);
                var wallRay = new Ray(camera.position, camera.forward);
                Assert(BuildAimQuery.Physical(wallRay, player, 40, out var wallHit) &&
                    wallHit.collider == distantHit.collider &&
                    Vector3.Distance(wallHit.point, distantHit.point) < 0.05f,
                    "The floor observation changed the 33 m wall aim " + scenario);
                if (!simple)
                {
                    Press(Key.F8);
                    Assert(controller.SelectedKind == PieceKind.Wall, "The standard wall action did not select the wall");
                }
                var nearOrigin = session.Origin + PieceVisuals.CellPosition(near);
                laneAimDistances[index] = aimDistance;
                // The near cell starts one cell ahead, so its origin lies 5.12 - 2.87 = 2.25 m in
                // front of the head along Z, which this assertion confirms.
                lanePlacementDistances[index] = nearOrigin.z - player.Head.z;
                Assert(Mathf.Abs(lanePlacementDistances[index] - 2.25f) < 0.05f,
                    "The standing floor's front edge was not 2.25 m ahead " + scenario);
                foreach (var _ in ExactPlacementFromAim(
                    PieceKind.Wall, simple ? Key.L : Key.J,
                    simple ? "Fortnite_SimpleWall" : "Fortnite_Place", scenario, false, near)) yield return _;
                // The near wall uses rotation 0 by default. The seeded floor, side wall and far
                // wall must all still exist afterwards.
                Assert(world.Pieces.ContainsKey(floorId) && world.Pieces.ContainsKey(sideId) && world.Pieces.ContainsKey(farId),
                    "Near wall placement displaced one of the lane structures " + scenario);
            }
            // Both fixtures sit four cells into the lane, between and beside the two mode columns,
            // on the same pavement box.
            var ceilingStand = new GridCell(lane.X + 2, lane.Y, lane.Z + 4);
            CeilingAim(ceilingStand);
            var pavement = laneFooting.GetComponent<BoxCollider>();
            foreach (var _ in OpenCeiling(ceilingStand, pavement)) yield return _;
            var wallCell = new GridCell(lane.X + 4, lane.Y, lane.Z + 4);
            foreach (var _ in FixedWallRange(wallCell, pavement)) yield return _;
        }

        /// <summary>
        /// Passes the grid cell size of 5.12 m horizontally and 3.84 m per layer, the same
        /// dimensions CellAt uses.
        /// </summary>
        internal float SurfaceDistance(PieceSpec spec, Vector3 point) =>
            BuildAimGeometry.DistanceToSurface(spec, ToNumerics(session.Origin), 5.12f, 3.84f, ToNumerics(point));

        /// <summary>
        /// Measures a Standard Build cone, a Roof with rotation 1 in the cell one -X of the wall
        /// cell, from several settled stances. For each inside distance and across shift, the
        /// character is dropped, allowed to settle, aimed at the mark on the wall, and checked for
        /// an empty supported slot. The overlap and lift probes are logged, and for pressable
        /// stances at zero shift a real J press is made and 12 physics steps are sampled.
        /// </summary>
        internal IEnumerable ConeStances(GridCell wallCell, int wallId, BoxCollider pavement, Vector3 mark, float lateralStance)
        {
            var basis = session.Origin + PieceVisuals.CellPosition(wallCell);
            var expected = new PieceSpec(new GridCell(wallCell.X - 1, wallCell.Y, wallCell.Z),
                PieceKind.Roof, 1, BuildMaterial.Wood, -1);
            var feet = player.refs.ragdoll.partList
                .Where(part => part != null && part.Rig != null &&
                    part.partType is BodypartType.Foot_L or BodypartType.Foot_R)
                .Select(part => part.Rig).ToArray();
            Assert(feet.Length == 2, "The cone fixture needs both real Scout feet");
            var optic = camera.GetComponent<Camera>();
            var previousLook = player.data.lookValues;
            var fixedUpdate = new WaitForFixedUpdate();
            try
            {
                // lookValues are overridden for the whole loop and restored in finally, even when
                // an assertion throws.
                player.data.lookValues = new Vector2(90, 0);
                var stances = new (float Inside, bool Press)[]
                {
                    (0.12f, true), (1.12f, true), (0.3f, false), (0.55f, false), (0.8f, false)
                };
                foreach (float acrossShift in new[] { 0f, -1f })
                {
                    foreach (var (inside, pressable) in stances)
                    {
                        // Separation is measured back from the cone cell's +X edge. For example,
                        // inside 0.12 gives 5.00 m and inside 1.12 gives 4.00 m.
                        float separation = 5.12f - inside;
                        float across = lateralStance + acrossShift;
                        bool press = pressable && acrossShift == 0;
                        controller.SetActive(false);
                        BuildBindings.SimpleBuildEnabled = false;
                        materialField.SetValue(controller, BuildMaterial.Wood);
                        Press();
                        SetView(basis + new Vector3(-separation, 2.05f, across), Quaternion.Euler(0, 90, 0));
                        // Eight physics steps run unconditionally before stillness is measured, so
                        // the drop onto the pavement has started.
                        for (int frame = 0; frame < 8; frame++)
                            yield return fixedUpdate;
                        int quietFrames = 0;
                        double settleDeadline = Time.realtimeSinceStartupAsDouble + 2;
                        var previousHead = player.Head;
                        while (quietFrames < 4 && Time.realtimeSinceStartupAsDouble < settleDeadline)
                        {
                            yield return fixedUpdate;
                            var currentHead = player.Head;
                            // Quiet means grounded, average speed below 0.4 m/s (0.16 squared) and
                            // the head moving at most 2 cm per step. Four quiet steps in a row are
                            // needed within two real seconds.
                            bool quiet = player.data.isGrounded && player.data.avarageVelocity.sqrMagnitude < 0.16f &&
                                Vector3.Distance(previousHead, currentHead) <= 0.02f;
                            quietFrames = quiet ? quietFrames + 1 : 0;
                            previousHead = currentHead;
                        }
                        Physics.SyncTransforms();
                        float actualSeparation = basis.x - player.Head.x;
                        Assert(quietFrames >= 4 && Mathf.Abs(actualSeparation - separation) < 0.45f &&
                            BuildAimQuery.Physical(new Ray(player.Head, Vector3.down), player, 2.1f, out var ground) &&
                            ground.collider == pavement,
                            string.Format("Cone {0} m setup with across shift {1:F2} m must settle on the matched pavement; ", separation, acrossShift) +
                            string.Format("grounded={0}, quiet frames={1}, actual separation={2:F3} m.", player.data.isGrounded, quietFrames, actualSeparation));
                        controller.SetActive(true);
                        var aimedCamera = ToolCameraRig.PredictShoulderAim(player, player.Head, mark, optic);
                        camera.SetPositionAndRotation(aimedCamera.position, aimedCamera.rotation);
                        Press(Key.F11);
                        Press();
                        var forward = camera.forward;
                        // Yaw comes from Atan2 of X over Z, wrapped to 0..360, and pitch from asin
                        // of the forward Y component, positive up. Both are used only for log
                        // text.
                        float yaw = Mathf.Repeat(Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg, 360);
                        float pitch = Mathf.Asin(forward.y) * Mathf.Rad2Deg;
                        bool aimed = BuildAimQuery.Physical(new Ray(camera.position, forward), player, session.Reach, out var aim);
                        Assert(aimed && aim.collider.GetComponentInParent<BuildPieceTag>()?.PieceId == wallId &&
                            Vector3.Distance(aim.point, mark) < 0.35f,
                            string.Format("The settled {0:F2} m cone stance with across shift {1:F2} m must still aim at the witness plank; ", separation, acrossShift) +
                            string.Format("yaw={0:F2}, pitch={1:F2}, contact={2}.", yaw, pitch, aim.point));
                        session.ResolveTerrainSupport(expected);
                        Assert(!world.IsPlacementSlotOccupied(expected) && world.CanPlace(actor, expected, out _),
                            string.Format("The {0} m cone test needs the same supported empty slot", separation));
                        var preview = (candidateField.GetValue(controller) as PieceSpec)?.Copy();
                        string previewSlot = PlacementInputState.CanonicalSlot(preview);
                        string previewReason = controller.PlacementReason;
                        bool previewValid = controller.PlacementValid;
                        // The probe uses the controller's preview when it is a Roof, and otherwise
                        // the expected slot, so the measurements still run when the preview
                        // differs.
                        var probe = preview != null && preview.Kind == PieceKind.Roof ? preview : expected;
                        // When ownsCollision is set the borrowed mesh was created for this call
                        // and is destroyed after use. The query object is released in finally
                        // either way.
                        var collision = PieceVisuals.BorrowCollision(probe, out bool ownsCollision);
                        GameObject query = null;
                        string touching;
                        bool clearance;
                        string clearanceReason;
                        bool liftAllowed;
                        float lift;
                        string solver;
                        try
                        {
                            clearance = session.PlacementClear(probe, actor, 0);
                            clearanceReason = session.PlacementRejection;
                            var queryCollider = PlacementFootAssist.CreateQuery(collision,
                                session.Origin + PieceVisuals.CellPosition(probe.Cell), out query);
                            touching = DescribeConePenetration(player, queryCollider);
                            liftAllowed = ProbeCurrentConeLift(player, queryCollider, out lift, out solver);
                        }
                        finally
                        {
                            PlacementFootAssist.ReleaseQuery(query, true);
                            if (ownsCollision) Object.Destroy(collision);
                        }
                        // The cone cell's +X edge, which the head, feet and inside distances are
                        // reported relative to.
                        float wallPlane = basis.x - 5.12f;
                        string solve = FormattableString.Invariant(
                            $"Settled cone lift solve, nominal inside={inside:F2} m, across shift={acrossShift:F2} m, head inside={player.Head.x - wallPlane:F3} m, feet inside={feet[0].position.x - wallPlane:F3}/{feet[1].position.x - wallPlane:F3} m, head across={player.Head.z - basis.z:F3} m, yaw={yaw:F2}, pitch={pitch:F2}, witness error={Vector3.Distance(aim.point, mark):F3} m, allowed={liftAllowed}, proposed lift={lift:F4} m, configured cap={PlacementFootAssist.MaximumLift:F2} m. ") +
                            string.Format("slot={0}, strict={1}/{2}, ", PlacementInputState.CanonicalSlot(probe), clearance, clearanceReason) +
                            string.Format("overlap={0}, solver={1}, native press={2}.", touching, solver, press);
                        Debug.Log(solve);
                        conePlacementEvidence.Add(solve);
                        if (press)
                        {
                            var beforeHead = player.Head;
                            var beforeFeet = feet.Select(foot => foot.position).ToArray();
                            int beforeReplies = replies;
                            int beforeCount = world.Pieces.Count;
                            int beforeBalance = world.EnsurePlayer(actor).Get(BuildMaterial.Wood);
                            // The change in AppliedSerial over the 12 steps shows how many lifts
                            // were applied after the press.
                            long beforeLift = PlacementFootAssist.AppliedSerial;
                            int id = world.Snapshot().NextId;
                            Press(Key.J);
                            Assert(BuildBindings.Pressed("Fortnite_Place"), "The cone fixture must send a fresh Standard Place press");
                            string pressedSlot = PlacementInputState.CanonicalSlot(candidateField.GetValue(controller) as PieceSpec);
                            bool pressedValid = controller.PlacementValid;
                            Press();
                            session.FixedTick();
                            float peakHeadRise = 0;
                            float peakCameraRise = 0;
                            float peakFootRise = 0;
                            var shoulder = aimedCamera;
                            // Each step re-predicts the shoulder pose aimed at the mark, and
                            // tracks the highest rise of the head, feet and camera since the
                            // press.
                            for (int frame = 0; frame < 12; frame++)
                            {
                                yield return fixedUpdate;
                                Press();
                                session.FixedTick();
                                shoulder = ToolCameraRig.PredictShoulderAim(player, player.Head, mark, optic);
                                camera.SetPositionAndRotation(shoulder.position, shoulder.rotation);
                                peakHeadRise = Mathf.Max(peakHeadRise, player.Head.y - beforeHead.y);
                                peakCameraRise = Mathf.Max(peakCameraRise, shoulder.position.y - aimedCamera.position.y);
                                for (int i = 0; i < feet.Length; i++)
                                    peakFootRise = Mathf.Max(peakFootRise, feet[i].position.y - beforeFeet[i].y);
                            }
                            int replyCount = replies - beforeReplies;
                            int debit = beforeBalance - world.EnsurePlayer(actor).Get(BuildMaterial.Wood);
                            world.Pieces.TryGetValue(id, out var placed);
                            string hostSlot = PlacementInputState.CanonicalSlot(placed?.Spec);
                            string after = "no piece";
                            if (placed != null && session.Visuals.TryGetValue(id, out var visual))
                            {
                                var cone = visual.GetComponent<MeshCollider>();
                                if (cone is not null)
                                {
                                    Physics.SyncTransforms();
                                    after = DescribeConePenetration(player, cone);
                                }
                            }
                            string evidence =
                                FormattableString.Invariant($"Settled own cone, Creative {separation} m, head-to-wall plane={actualSeparation:F3} m, head-to-hit={Vector3.Distance(beforeHead, aim.point):F3} m, ") +
                                string.Format("expected={0}, preview={1}/{2}/{3}, ", PlacementInputState.CanonicalSlot(expected), previewSlot ?? "none", previewValid, previewReason ?? "none") +
                                string.Format("preflight={0}/{1}, overlap={2}, press={3}/{4}, ", clearance, clearanceReason, touching, pressedSlot ?? "none", pressedValid) +
                                string.Format("replies={0}, id={1}, ", replyCount, replyCount != 0 ? (reply?.PieceId ?? 0) : 0) +
                                string.Format("host={0}/{1}, pieces={2}, debit={3}, ", hostSlot ?? "none",
                                    replyCount != 0 ? (reply?.Reason ?? "accepted") : "none", world.Pieces.Count - beforeCount, debit) +
                                FormattableString.Invariant($"head delta={player.Head - beforeHead:F4}, foot deltas={feet[0].position - beforeFeet[0]:F4}/{feet[1].position - beforeFeet[1]:F4}, ") +
                                FormattableString.Invariant($"predicted shoulder camera delta={shoulder.position - aimedCamera.position:F4}, peak Y head/foot/camera={peakHeadRise:F4}/{peakFootRise:F4}/{peakCameraRise:F4} m, ") +
                                string.Format("lift serial delta={0}, penetration after 12 physics steps={1}.", PlacementFootAssist.AppliedSerial - beforeLift, after);
                            Debug.Log(evidence);
                            conePlacementEvidence.Add(evidence);
                            // The cone is removed so the next stance again finds the same empty
                            // slot.
                            if (placed != null)
                            {
                                Assert(world.TryRemove(actor, id, out _), string.Format("Could not remove the {0} m cone probe piece", separation));
                                session.Reconcile();
                                Physics.SyncTransforms();
                            }
                        }
                    }
                }
            }
            finally
            {
                player.data.lookValues = previousLook;
            }
        }

        /// <summary>
        /// Seeds a side wall and the completed ceiling floor above it, then checks four steep
        /// upward Standard aims of 83 to 90 degrees. The raw shoulder ray must hit the underside
        /// first, the physical query must keep that contact, and the preview must target the
        /// occupied ceiling slot. Afterwards the pieces are removed and an 85-degree aim at open
        /// sky must preview a floor two layers up.
        /// </summary>
        internal void CeilingAim(GridCell stand)
        {
            var material = controller.SelectedMaterial;
            int missing = 3 * world.Options.PlacementCost - world.EnsurePlayer(actor).Get(material);
            if (missing > 0) world.GrantResources(actor, material, missing);
            int wallId = PlaceSeeded(stand, PieceKind.Wall, 1, material);
            var ceilingCell = new GridCell(stand.X, stand.Y + 1, stand.Z);
            int ceilingId = PlaceSeeded(ceilingCell, PieceKind.Floor, 0, material);
            session.Reconcile();
            var ceiling = world.Pieces[ceilingId];
            var underside = session.Visuals[ceilingId].GetComponent<MeshCollider>();
            Assert(underside is { enabled: true, sharedMesh: not null } && !ceiling.Spec.Grounded &&
                !ceiling.Spec.TerrainFaceContact && !ceiling.IsConstructing && !ceiling.IsCollapsePending,
                "The upward-aim fixture needs a completed source ceiling supported by its side wall");
            controller.SetActive(false);
            BuildBindings.SimpleBuildEnabled = false;
            controller.SetActive(true);
            var head = session.Origin + PieceVisuals.CellPosition(stand) + new Vector3(2.56f, 1.8f, 2.56f);
            // Every aim here faces +Z from the same head, so the pitch is the only variable.
            Ray Aim(float pitch) => FixedAim(head, 0, pitch);
            Aim(83);
            Press(Key.F9);
            Press();
            Assert(BuildAimQuery.PlacementInRange(ceiling.Spec, session.Origin, session.Reach, player.Head),
                "The ceiling must be within the normal placement limit");
            foreach (float pitch in new[] { 83f, 85f, 89f, 90f })
            {
                var ray = Aim(pitch);
                bool underneath = underside.Raycast(ray, out var undersideHit, session.Reach) && undersideHit.normal.y < -0.9f;
                // All layers, triggers ignored, and colliders that BuildAimQuery ignores for this
                // player removed. The nearest remaining hit must be the underside.
                var nearest = Physics.RaycastAll(ray, session.Reach, -1, QueryTriggerInteraction.Ignore)
                    .Where(sample => !BuildAimQuery.Ignored(sample.collider, player, 0))
                    .OrderBy(sample => sample.distance)
                    .FirstOrDefault();
                Assert(underneath && nearest.collider == underside &&
                    Vector3.Distance(undersideHit.point, player.Head) < session.Reach,
                    string.Format("The raw shoulder ray must hit the underside before clipping at {0:F0} degrees up", pitch));
                // The clipped ray only appears in the evidence. Contact is judged by the physical
                // query, which must land within 3 cm of the raw underside hit.
                bool clipped = BuildAimQuery.ForwardRay(ray, player.Head, out var clippedRay);
                bool contact = BuildAimQuery.Physical(ray, player, session.Reach, out var contactHit) &&
                    contactHit.collider == underside && Vector3.Distance(contactHit.point, undersideHit.point) < 0.03f;
                ceilingContacts &= contact;
                Press();
                var preview = candidateField.GetValue(controller) as PieceSpec;
                // The occupied reason is compared as an exact string, so any change to its wording
                // fails this check.
                bool layer = preview != null && preview.Kind == PieceKind.Floor && preview.Cell == ceilingCell &&
                    !controller.PlacementValid && controller.PlacementReason == "A piece already occupies this slot.";
                ceilingLayers &= layer;
                string evidence =
                    FormattableString.Invariant($"Ceiling aim {pitch:F0} degrees up: underside={undersideHit.point.y - player.Head.y:F2} m above head, clipped start={clippedRay.origin.y - player.Head.y:F2} m, ") +
                    string.Format("clip resolved={0}, physical ceiling={1}, preview={2}, ", clipped, contact, preview?.Cell) +
                    string.Format("expected={0}, reason={1}.", ceilingCell, controller.PlacementReason ?? "none");
                ceilingAimEvidence = ceilingAimEvidence + evidence + " ";
                Debug.Log(evidence);
            }
            Assert(world.TryRemove(actor, ceilingId, out _) && world.TryRemove(actor, wallId, out _),
                "Could not clear the upward-aim fixture");
            session.Reconcile();
            var openRay = Aim(85);
            Assert(!BuildAimQuery.Physical(openRay, player, session.Reach, out _), "The cleared 85-degree reticle must see open sky");
            Press();
            var openPreview = candidateField.GetValue(controller) as PieceSpec;
            // With the ceiling gone, free aim keeps its floor layer two above the stand.
            var openCell = new GridCell(stand.X, stand.Y + 2, stand.Z);
            Assert(openPreview != null && openPreview.Kind == PieceKind.Floor && openPreview.Cell == openCell,
                $"Genuine open sky must preserve its free-aim floor layer; preview={openPreview?.Cell}");
        }

        /// <summary>
        /// A lone wall supports only the first-storey floor. At 70 and 54 degrees up, both modes
        /// must place that supported floor for a debit of one placement cost. A stacked wall shifts the preview to
        /// the two-storey floor. With no walls at all, every case must preview an invalid
        /// second-storey floor and send nothing.
        /// </summary>
        internal IEnumerable OpenCeiling(GridCell stand, BoxCollider pavement)
        {
            var cases = new (float Pitch, bool Simple)[] { (70, false), (70, true), (54, false), (54, true) };
            var previousMaterial = controller.SelectedMaterial;
            // Six wood costs: one for each of the four cases plus the two seeded walls.
            int missing = 6 * world.Options.PlacementCost - world.EnsurePlayer(actor).Get(BuildMaterial.Wood);
            if (missing > 0) world.GrantResources(actor, BuildMaterial.Wood, missing);
            int supportId = PlaceSeeded(stand, PieceKind.Wall, 2, BuildMaterial.Wood);
            session.Reconcile();
            var ceilingCell = new GridCell(stand.X, stand.Y + 1, stand.Z);
            var expectedFloor = new PieceSpec(ceilingCell, PieceKind.Floor, 3, BuildMaterial.Wood, -1);
            session.ResolveTerrainSupport(expectedFloor);
            bool canPlace = world.CanPlace(actor, expectedFloor, out string supportReason);
            Assert(!expectedFloor.Grounded && !expectedFloor.TerrainFaceContact && canPlace,
                "The sole wall must support the empty overhead floor independently of pavement. " + supportReason);
            var unsupportedFloor = new PieceSpec(new GridCell(stand.X, stand.Y + 2, stand.Z),
                PieceKind.Floor, 3, BuildMaterial.Wood, -1);
            session.ResolveTerrainSupport(unsupportedFloor);
            Assert(!world.CanPlace(actor, unsupportedFloor, out _),
                "The sole ground-level wall must leave the two-storey floor unsupported");
            // The head is 3.25 m into the cell and faces heading 270 (-X), so the upward ray runs
            // parallel to the rotation-2 support wall.
            var head = session.Origin + PieceVisuals.CellPosition(stand) + new Vector3(3.25f, 1.8f, 2.56f);
            for (int index = 0; index < cases.Length; index++)
            {
                var (pitch, simple) = cases[index];
                string mode = simple ? "Simple Build" : "Standard Build";
                controller.SetActive(false);
                BuildBindings.SimpleBuildEnabled = simple;
                materialField.SetValue(controller, BuildMaterial.Wood);
                controller.SetActive(true);
                var ray = FixedAim(head, 270, pitch);
                Assert(BuildAimQuery.Physical(new Ray(player.Head, Vector3.down), player, 2.1f, out var ground) &&
                    ground.collider == pavement && !world.IsPlacementSlotOccupied(expectedFloor),
                    string.Format("The {0:F0}-degree lane must start on bare pavement under its empty ceiling in {1}", pitch, mode));
                Assert(!BuildAimQuery.Physical(ray, player, session.Reach, out _),
                    "The uphill shoulder ray must pass parallel to the sole support wall into open sky in " + mode);
                if (!simple) Press(Key.F9);
                Press();
                var preview = (candidateField.GetValue(controller) as PieceSpec)?.Copy();
                bool valid = controller.PlacementValid;
                string previewReason = controller.PlacementReason;
                string evidence =
                    FormattableString.Invariant($"Open supported ceiling {mode}. Heading={270f:F0} degrees, pitch={pitch:F0} degrees, wall plane={2.56f:F2} m, ") +
                    string.Format("expected={0}, preview={1}/{2}/{3}, valid={4}, reason={5}.",
                        ceilingCell, preview?.Kind, preview?.Cell, preview?.Rotation, valid, previewReason ?? "none");
                int beforeReplies = replies;
                int beforeBalance = world.EnsurePlayer(actor).Get(BuildMaterial.Wood);
                int beforeCount = world.Pieces.Count;
                int id = world.Snapshot().NextId;
                var key = simple ? Key.K : Key.J;
                string action = simple ? "Fortnite_SimpleTraversal" : "Fortnite_Place";
                // A valid preview goes through a full placement. An invalid one must send nothing:
                // press, release, wait a frame and tick, with no piece, reply or debit.
                if (valid && preview != null)
                {
                    foreach (var _ in ExactPlacementFromAim(
                        preview.Kind, key, action, "under the open supported ceiling in " + mode)) yield return _;
                }
                else
                {
                    Press(key);
                    Assert(BuildBindings.Held(action), "The ceiling placement input did not activate in " + mode);
                    Press();
                    yield return null;
                    Press();
                    session.FixedTick();
                    Assert(world.Pieces.Count == beforeCount && replies == beforeReplies &&
                        world.EnsurePlayer(actor).Get(BuildMaterial.Wood) == beforeBalance,
                        "An invalid ceiling preview submitted a placement in " + mode);
                }
                int debit = beforeBalance - world.EnsurePlayer(actor).Get(BuildMaterial.Wood);
                bool placed = world.Pieces.TryGetValue(id, out var piece);
                // Passes only when the preview and the committed piece are both the floor in
                // ceilingCell and exactly one placement cost was debited.
                bool passed = valid && preview?.Kind == PieceKind.Floor && preview.Cell == ceilingCell &&
                    placed && piece.Spec.Kind == PieceKind.Floor && piece.Spec.Cell == ceilingCell && debit == world.Options.PlacementCost;
                evidence += string.Format(" Replies={0}, placed={1}/{2}, debit={3}.",
                    replies - beforeReplies, piece?.Spec.Kind, piece?.Spec.Cell, debit);
                Debug.Log(evidence);
                supportedCeiling[index] = (passed, evidence);
                if (placed)
                {
                    Assert(world.TryRemove(actor, id, out _), "Could not remove the ceiling placed in " + mode);
                    session.Reconcile();
                }
            }
            // A second wall stacked on the first makes the two-storey floor placeable, and the
            // same 70-degree Standard aim must now preview it.
            int upperWallId = PlaceSeeded(ceilingCell, PieceKind.Wall, 2, BuildMaterial.Wood);
            session.Reconcile();
            Assert(world.CanPlace(actor, unsupportedFloor, out string upperReason),
                "The stacked wall must support the original two-storey target. " + upperReason);
            controller.SetActive(false);
            BuildBindings.SimpleBuildEnabled = false;
            controller.SetActive(true);
            var stackedRay = FixedAim(head, 270, 70);
            Assert(!BuildAimQuery.Physical(stackedRay, player, session.Reach, out _),
                "The stacked wall must leave the original uphill ray clear");
            Press(Key.F9);
            Press();
            var upperPreview = candidateField.GetValue(controller) as PieceSpec;
            preferredUpperCeilingEvidence =
                string.Format("Stacked-wall control: preview={0}/{1}, ", upperPreview?.Kind, upperPreview?.Cell) +
                string.Format("expected={0}, valid={1}.", unsupportedFloor.Cell, controller.PlacementValid);
            Assert(controller.PlacementValid && upperPreview != null && upperPreview.Kind == PieceKind.Floor &&
                upperPreview.Cell == unsupportedFloor.Cell, preferredUpperCeilingEvidence);
            Assert(world.TryRemove(actor, upperWallId, out _) && world.TryRemove(actor, supportId, out _),
                "Could not clear the open supported ceiling walls");
            session.Reconcile();
            // With both walls removed, every case must preview an invalid floor two layers up and
            // cause no piece, reply or debit. At 70 degrees the preview must be exactly the
            // original two-storey cell.
            for (int index = 0; index < cases.Length; index++)
            {
                var (pitch, simple) = cases[index];
                string mode = simple ? "Simple Build" : "Standard Build";
                controller.SetActive(false);
                BuildBindings.SimpleBuildEnabled = simple;
                controller.SetActive(true);
                FixedAim(head, 270, pitch);
                if (!simple) Press(Key.F9);
                Press();
                int beforeReplies = replies;
                int beforeBalance = world.EnsurePlayer(actor).Get(BuildMaterial.Wood);
                int beforeCount = world.Pieces.Count;
                Press(simple ? Key.K : Key.J);
                var preview = candidateField.GetValue(controller) as PieceSpec;
                bool valid = controller.PlacementValid;
                string previewReason = controller.PlacementReason;
                Press();
                yield return null;
                session.FixedTick();
                int debit = beforeBalance - world.EnsurePlayer(actor).Get(BuildMaterial.Wood);
                bool passed = !valid && preview?.Kind == PieceKind.Floor && preview.Cell.Y == stand.Y + 2 &&
                    (pitch != 70 || preview.Cell == unsupportedFloor.Cell) &&
                    world.Pieces.Count == beforeCount && replies == beforeReplies && debit == 0;
                string evidence =
                    string.Format("Open ceiling without wall {0}, pitch={1:F0} degrees, ", mode, pitch) +
                    string.Format("preview={0}/{1}, valid={2}, reason={3}, ", preview?.Kind, preview?.Cell, valid, previewReason ?? "none") +
                    string.Format("replies={0}, debit={1}.", replies - beforeReplies, debit);
                Debug.Log(evidence);
                unsupportedCeiling[index] = (passed, evidence);
            }
            // The material is forced back through the private field, without a selection cycle.
            materialField.SetValue(controller, previousMaterial);
        }

        /// <summary>
        /// Works from a standing cell whose -X neighbour holds the just-placed floor. It first
        /// places the near wall in that neighbour cell at rotation 3 from a marked 6 m floor
        /// contact. That wall is then swapped for an edited wall that must reject a second press.
        /// Finally, from a closer pose on the adjacent floor, it places the far wall and records
        /// both distances.
        /// </summary>
        internal IEnumerable SupportedWall(GridCell stand, int floorId, bool simple, BuildMaterial material)
        {
            var nearCell = new GridCell(stand.X - 1, stand.Y, stand.Z);
            var farCell = new GridCell(stand.X - 2, stand.Y, stand.Z);
            var nearWall = new PieceSpec(nearCell, PieceKind.Wall, 3, material, -1);
            var farWall = new PieceSpec(farCell, PieceKind.Wall, 3, material, -1);
            var basis = session.Origin + PieceVisuals.CellPosition(stand);
            // Facing -X, the view maps the shoulder offset's X component onto +Z. Subtracting it
            // here puts the camera on the cell's 2.56 m centre line.
            float across = 2.56f - ToolCameraRig.ShoulderOffset.x;
            var head = basis + new Vector3(1.1f, 1.8f, across);
            var view = Quaternion.Euler(18.4f, 270, 0);
            var key = simple ? Key.L : Key.J;
            string action = simple ? "Fortnite_SimpleWall" : "Fortnite_Place";
            string mode = simple ? "Simple Build" : "Standard Build";
            // Asserts that the camera ray within reach hits the given floor and returns that
            // contact point.
            Vector3 FloorContact()
            {
                bool onFloor = BuildAimQuery.Physical(new Ray(camera.position, camera.forward), player, session.Reach, out var hit) &&
                    hit.collider.GetComponentInParent<BuildPieceTag>()?.PieceId == floorId;
                Assert(onFloor, "Expected the same completed source floor under the reticle in " + mode);
                return hit.point;
            }
            if (!simple)
            {
                Press(Key.F8);
                Assert(controller.SelectedKind == PieceKind.Wall, "The standard wall action did not select the wall over the adjacent floor");
            }
            SetView(head, view, true);
            var mark = FloorContact();
            float aim = Vector3.Distance(player.Head, mark);
            // basis.x - 5.12 is the adjacent floor's outer -X edge. The mark must lie from 0 to
            // 1.15 m inside that edge.
            float edgeOffset = mark.x - (basis.x - 5.12f);
            Assert(Mathf.Abs(aim - 6) < 0.6f && edgeOffset >= 0 && edgeOffset <= 1.15f &&
                !world.IsPlacementSlotOccupied(nearWall) && !world.IsPlacementSlotOccupied(farWall),
                string.Format("Expected a 6 m aim by the floor's outer edge and two empty wall slots in {0}; aim={1:F2} m, edge offset={2:F2} m", mode, aim, edgeOffset));
            int nearId = world.Snapshot().NextId;
            foreach (var _ in ExactPlacementFromAim(
                PieceKind.Wall, key, action, "aiming over the adjacent floor in " + mode, false, nearCell, 3)) yield return _;
            float nearDistance = player.Head.x - basis.x;
            Assert(Mathf.Abs(nearDistance - 1.1f) < 0.05f && !world.IsPlacementSlotOccupied(farWall),
                "The first press did not leave only the 1.10 m wall plane occupied in " + mode);
            Assert(world.TryRemove(actor, nearId, out _), "Could not replace the near wall with the occupied-slot fixture");
            // The near slot is re-seeded as a wall with an edit mask, and the same press must then
            // report the slot occupied.
            int archId = PlaceSeeded(nearCell, PieceKind.Wall, 3, material, 457);
            session.Reconcile();
            SetView(head, view, true);
            Assert(Vector3.Distance(mark, FloorContact()) < 0.25f, "The arch changed the marked floor contact in " + mode);
            int count = world.Pieces.Count;
            int repliesBefore = replies;
            int balance = world.EnsurePlayer(actor).Get(material);
            Press(key);
            var occupiedPreview = candidateField.GetValue(controller) as PieceSpec;
            Assert(BuildBindings.Held(action) && !controller.PlacementValid && occupiedPreview != null &&
                occupiedPreview.Kind == PieceKind.Wall && occupiedPreview.Cell == nearCell && occupiedPreview.Rotation == 3 &&
                controller.PlacementReason == "A piece already occupies this slot.",
                "The occupied near wall slot did not reject the input in " + mode);
            Press();
            yield return null;
            session.FixedTick();
            Assert(world.Pieces.Count == count && replies == repliesBefore &&
                world.EnsurePlayer(actor).Get(material) == balance && !world.IsPlacementSlotOccupied(farWall),
                "The occupied near slot triggered a far placement, host reply or material debit in " + mode);
            var closer = basis + new Vector3(-2.12f, 1.8f, across);
            float run = closer.x - mark.x;
            float rise = closer.y - mark.y;
            // The first term is the pitch of the head-to-mark line. The asin term corrects for the
            // camera sitting shoulderOffset.y above that line, so the shoulder ray still meets the
            // mark. For example, run 4 m, rise 1.8 m and offset 0.3 m give 24.2° + 3.9° ≈ 28.2°
            // down.
            float pitch = (Mathf.Atan2(rise, run) +
                Mathf.Asin(ToolCameraRig.ShoulderOffset.y / new Vector2(run, rise).magnitude)) * Mathf.Rad2Deg;
            SetView(closer, Quaternion.Euler(pitch, 270, 0), true);
            Assert(Vector3.Distance(mark, FloorContact()) < 0.25f, "The closer pose did not keep the original floor contact in " + mode);
            float closeHeadX = player.Head.x;
            int closeId = world.Snapshot().NextId;
            foreach (var _ in ExactPlacementFromAim(
                PieceKind.Wall, key, action, "from the adjacent floor in " + mode, false, farCell, 3)) yield return _;
            // The far wall sits in stand.X-2, so its cell's +X edge is basis.x - 5.12. With the
            // head at basis.x - 2.12 the distance is -2.12 + 5.12 = 3.00 m.
            var outerEdge = session.Origin + PieceVisuals.CellPosition(world.Pieces[closeId].Spec.Cell) + Vector3.right * 5.12f;
            float closeDistance = closeHeadX - outerEdge.x;
            Assert(Mathf.Abs(closeDistance - 3) < 0.05f && world.Pieces.ContainsKey(archId) && world.Pieces.ContainsKey(floorId),
                "The closer press did not place the 3 m wall or displaced the existing structure in " + mode);
            int index = simple ? 1 : 0;
            supportedNearWallDistances[index] = nearDistance;
            supportedCloseWallDistances[index] = closeDistance;
        }

        /// <summary>
        /// Builds a pavement box, rebinds F9 to F11, runs the diagonal checks in both modes, and
        /// tops up 21 costs. Then five floor scenarios each get their own row, followed by open
        /// pavement, ramp crest and reach-cutoff fixtures on the interleaved rows.
        /// </summary>
        internal IEnumerable PavementLane()
        {
            var lane = new GridCell(222, 40, 180);
            var laneOrigin = session.Origin + PieceVisuals.CellPosition(lane);
            floorLaneFooting = new GameObject("Lab pavement placement lane") { layer = LayerMask.NameToLayer("Map") };
            // The box is 25.6 by 56.32 m with its top 0.1 m below the lane's base height. It spans
            // from 19.2 m before to 6.4 m past the lane origin in X, and lane.Z-1 to lane.Z+10 in
            // Z.
            floorLaneFooting.transform.position = laneOrigin + new Vector3(-6.3999996f, -0.35f, 23.039999f);
            var pavement = floorLaneFooting.AddComponent<BoxCollider>();
            pavement.size = new Vector3(25.599998f, 0.5f, 56.32f);
            Physics.SyncTransforms();
            BuildBindings.GetAction("Fortnite_Floor").ApplyBindingOverride("<Keyboard>/f9");
            BuildBindings.GetAction("Fortnite_Ramp").ApplyBindingOverride("<Keyboard>/f10");
            BuildBindings.GetAction("Fortnite_Roof").ApplyBindingOverride("<Keyboard>/f11");
            var diagonal = new GridCell(lane.X - 1, lane.Y, lane.Z - 1);
            foreach (var _ in DiagonalPavement(diagonal, pavement, false)) yield return _;
            foreach (var _ in DiagonalPavement(diagonal, pavement, true)) yield return _;
            var material = controller.SelectedMaterial;
            int missing = 21 * world.Options.PlacementCost - world.EnsurePlayer(actor).Get(material);
            if (missing > 0) world.GrantResources(actor, material, missing);
            // The Z offsets 0, 2, 4, 6 and 8 keep each scenario in its own row. The later fixtures
            // use the odd offsets 1, 3, 5, 7 and 9, so no fixture reuses another's cells.
            foreach (var (simple, onFloor, besideWall, offset) in new (bool Simple, bool OnFloor, bool BesideWall, int Offset)[]
            {
                (false, true, false, 0), (true, true, false, 4), (true, false, false, 2),
                (false, false, true, 6), (true, false, true, 8)
            })
            {
                int index = simple ? 1 : 0;
                string mode = simple ? "Simple Build" : "Standard Build";
                string scenario = besideWall ? "from bare terrain beside the wall at a 9 m aim in " + mode
                    : !onFloor ? "from bare terrain at an 11 m aim in " + mode
                    : "over the pavement in " + mode;
                var stand = new GridCell(lane.X, lane.Y, lane.Z + offset);
                var far = new GridCell(stand.X - 2, stand.Y, stand.Z);
                var expected = new GridCell(stand.X - 1, stand.Y, stand.Z);
                int floorId = onFloor ? PlaceSeeded(stand, PieceKind.Floor, 0, material) : 0;
                // Beside-wall scenarios put a rotation-3 wall on the neighbour cell one row
                // further in Z. The others put a rotation-0 wall on the standing cell.
                int sideId = besideWall
                    ? PlaceSeeded(new GridCell(stand.X - 1, stand.Y, stand.Z + 1), PieceKind.Wall, 3, material)
                    : PlaceSeeded(stand, PieceKind.Wall, 0, material);
                session.Reconcile();
                controller.SetActive(false);
                BuildBindings.SimpleBuildEnabled = simple;
                controller.SetActive(true);
                var basis = session.Origin + PieceVisuals.CellPosition(stand);
                float pitch = besideWall ? 13.4f : 11f;
                var head = basis + new Vector3(2.25f, 1.8f, besideWall ? 4.47f : 2.56f);
                var view = Quaternion.Euler(pitch, besideWall ? 266 : 270, 0);
                SetView(head, view, true);
                Assert(BuildAimQuery.Physical(new Ray(player.Head, Vector3.down), player, 2.1f, out var ground) &&
                    (onFloor
                        ? ground.collider.GetComponentInParent<BuildPieceTag>()?.PieceId == floorId
                        : ground.collider == pavement),
                    "The wrong surface was directly below the Scout " + scenario);
                if (!simple)
                {
                    Press(Key.F9);
                    Assert(controller.SelectedKind == PieceKind.Floor, "The standard floor action did not select the floor");
                }
                else
                {
                    // A positive Euler pitch looks down, so the selector is given -pitch. At -11
                    // the aim falls between 2.99 and -15, which selects Floor with no cone.
                    Assert(SimpleBuildProfile.TrySelect(-pitch, out var selection) && selection.Primary == PieceKind.Floor &&
                        !selection.TriesCone, "The measured pavement ray must use the shallow Simple Build floor band");
                }
                bool hit = BuildAimQuery.Physical(new Ray(camera.position, camera.forward), player, session.Reach, out var aimHit);
                float aimDistance = hit ? Vector3.Distance(player.Head, aimHit.point) : 0;
                float expectedDistance = besideWall ? 9 : 11;
                Assert(hit && aimHit.collider == pavement && Mathf.Abs(aimDistance - expectedDistance) < 0.4f,
                    string.Format("Expected pavement at {0:F0} m, found {1:F2} m on {2} {3}", expectedDistance, aimDistance, aimHit.collider?.name, scenario));
                if (besideWall)
                    Assert(aimHit.point.x < basis.x - 5.12f, "The 9 m aim must reach past the outer edge of the adjacent floor " + scenario);
                int nextId = world.Snapshot().NextId;
                var placeKey = simple ? Key.K : Key.J;
                string placeAction = simple ? "Fortnite_SimpleTraversal" : "Fortnite_Place";
                foreach (var _ in ExactPlacementFromAim(
                    PieceKind.Floor, placeKey, placeAction, scenario, false, expected, 3)) yield return _;
                var placedOrigin = session.Origin + PieceVisuals.CellPosition(world.Pieces[nextId].Spec.Cell);
                // Distance from the head to the placed floor's +X edge. The head is 2.25 m into
                // the standing cell and the floor sits in stand.X-1, so the expected value is 2.25
                // m.
                float placementDistance = player.Head.x - (placedOrigin.x + 5.12f);
                Assert(Mathf.Abs(placementDistance - 2.25f) < 0.25f &&
                    (!onFloor || world.Pieces.ContainsKey(floorId)) && world.Pieces.ContainsKey(sideId),
                    "The placement distance changed unexpectedly or the placement displaced existing pieces " + scenario);
                if (onFloor)
                {
                    floorAimDistances[index] = aimDistance;
                    floorPlacementDistances[index] = placementDistance;
                }
                if (besideWall)
                {
                    bareFloorAimDistances[index] = aimDistance;
                    bareFloorPlacementDistances[index] = placementDistance;
                }
                // The same aim is repeated. The occupied adjacent slot must reject with the exact
                // occupied reason, and the far slot two cells away must remain empty.
                SetView(head, view, true);
                Assert(BuildAimQuery.Physical(new Ray(camera.position, camera.forward), player, session.Reach, out var repeatHit) &&
                    repeatHit.collider == pavement, "The near floor blocked the shallow pavement ray");
                int count = world.Pieces.Count;
                int repliesBefore = replies;
                int materials = world.EnsurePlayer(actor).Get(material);
                Press(placeKey);
                var repeat = candidateField.GetValue(controller) as PieceSpec;
                Assert(BuildBindings.Held(placeAction) && !controller.PlacementValid && repeat != null &&
                    repeat.Kind == PieceKind.Floor && repeat.Cell == expected &&
                    controller.PlacementReason == "A piece already occupies this slot.",
                    "The occupied adjacent floor must reject a second placement " + scenario);
                Press();
                yield return null;
                session.FixedTick();
                Assert(world.Pieces.Count == count && replies == repliesBefore &&
                    world.EnsurePlayer(actor).Get(material) == materials &&
                    !world.IsPlacementSlotOccupied(new PieceSpec(far, PieceKind.Floor, 3, material, -1)),
                    "A second placement reached the host or occupied the far slot " + scenario);
                // Only scenarios that started on a seeded floor continue into the supported wall
                // checks, using the floor just placed.
                if (onFloor)
                    foreach (var _ in SupportedWall(stand, nextId, simple, material)) yield return _;
                // Standard only: the ramp preview must sit in the adjacent cell, a cone is placed
                // there, and the ramp must then be refused with no request or debit.
                if (besideWall && !simple)
                {
                    SetView(head, view, true);
                    Press(Key.F10);
                    var ramp = candidateField.GetValue(controller) as PieceSpec;
                    Assert(controller.PlacementValid && ramp != null && ramp.Kind == PieceKind.Ramp && ramp.Cell == expected,
                        "The ramp preview must sit over the adjacent floor at the same street aim");
                    Press(Key.F11);
                    foreach (var _ in ExactPlacementFromAim(
                        PieceKind.Roof, Key.J, "Fortnite_Place", "over the adjacent street floor", false, expected, 3)) yield return _;
                    SetView(head, view, true);
                    count = world.Pieces.Count;
                    repliesBefore = replies;
                    materials = world.EnsurePlayer(actor).Get(material);
                    Press(Key.F10);
                    Press(Key.J);
                    ramp = candidateField.GetValue(controller) as PieceSpec;
                    Assert(!controller.PlacementValid && ramp != null && ramp.Kind == PieceKind.Ramp && ramp.Cell == expected &&
                        controller.PlacementReason == "A piece already occupies this slot.",
                        "An occupied cone must block the ramp preview at that same slot");
                    Press();
                    yield return null;
                    session.FixedTick();
                    Assert(world.Pieces.Count == count && replies == repliesBefore &&
                        world.EnsurePlayer(actor).Get(material) == materials,
                        "The ramp press went past the occupied cone or spent materials");
                }
            }
            foreach (var _ in OpenPavement(new GridCell(lane.X, lane.Y, lane.Z + 1), pavement, material, false)) yield return _;
            foreach (var _ in OpenPavement(new GridCell(lane.X, lane.Y, lane.Z + 3), pavement, material, true)) yield return _;
            foreach (var _ in RampCrest(new GridCell(lane.X - 1, lane.Y, lane.Z + 5), material, false)) yield return _;
            foreach (var _ in RampCrest(new GridCell(lane.X - 1, lane.Y, lane.Z + 7), material, true)) yield return _;
            var edge = new GridCell(lane.X - 1, lane.Y, lane.Z + 9);
            foreach (var _ in PavementCutoff(edge, pavement, false)) yield return _;
            foreach (var _ in PavementCutoff(edge, pavement, true)) yield return _;
        }

        /// <summary>
        /// X and Z floor to 5.12 m cells, and Y rounds to 3.84 m layers. For example, local (10.3,
        /// 3.7, -0.5) becomes (2, 1, -1).
        /// </summary>
        internal GridCell CellAt(Vector3 point)
        {
            var local = point - session.Origin;
            return new GridCell(Mathf.FloorToInt(local.x / 5.12f), Mathf.RoundToInt(local.y / 3.84f),
                Mathf.FloorToInt(local.z / 5.12f));
        }

        /// <summary>
        /// Stands on bare pavement and derives a pitch whose head-to-pavement distance is 0.15 m
        /// inside or 0.15 m beyond the extended limit of Reach + 0.25. A fresh press in each case
        /// must place exactly the adjacent floor once, debiting only the selected material. Simple
        /// mode then adds a control that aims over empty space.
        /// </summary>
        internal IEnumerable PavementCutoff(GridCell stand, BoxCollider pavement, bool simple)
        {
            var material = controller.SelectedMaterial;
            var basis = session.Origin + PieceVisuals.CellPosition(stand);
            var shoulderOffset = ToolCameraRig.ShoulderOffset;
            // Facing -X, subtracting the shoulder offset's X component puts the camera on the
            // cell's 2.56 m centre line, as in SupportedWall.
            var head = basis + new Vector3(0.4f, 1.8f, 2.56f - shoulderOffset.x);
            var expected = new PieceSpec(new GridCell(stand.X - 1, stand.Y, stand.Z), PieceKind.Floor, 3, material, -1);
            var farFloor = new PieceSpec(new GridCell(stand.X - 2, stand.Y, stand.Z), PieceKind.Floor, 3, material, -1);
            var inventory = world.EnsurePlayer(actor);
            int missing = 3 * world.Options.PlacementCost - inventory.Get(material);
            if (missing > 0) world.GrantResources(actor, material, missing);
            float reach = session.Reach + 0.25f;
            float floorHeight = head.y - pavement.bounds.max.y;
            string mode = simple ? "Simple Build" : "Standard Build";
            var key = simple ? Key.K : Key.J;
            string action = simple ? "Fortnite_SimpleTraversal" : "Fortnite_Place";
            for (int attempt = 0; attempt < 2; attempt++)
            {
                bool insideReach = attempt == 0;
                float cutoff = reach + (insideReach ? -0.15f : 0.15f);
                // The horizontal run that gives a straight head-to-hit distance equal to cutoff,
                // after removing the vertical drop and the sideways shoulder offset. For example,
                // cutoff 6, drop 2 and offset 0.5 give sqrt(36 - 4 - 0.25) ≈ 5.63 m.
                float planarRange = Mathf.Sqrt(cutoff * cutoff -
                    floorHeight * floorHeight - shoulderOffset.x * shoulderOffset.x);
                float pitch = (Mathf.Atan2(floorHeight, planarRange) +
                    Mathf.Asin(shoulderOffset.y / new Vector2(planarRange, floorHeight).magnitude)) *
                    Mathf.Rad2Deg;
                string measurement = mode + (insideReach ? " inside reach" : " outside reach");
                controller.SetActive(false);
                BuildBindings.SimpleBuildEnabled = simple;
                controller.SetActive(true);
                SetView(head, Quaternion.Euler(pitch, 270, 0), true);
                if (!simple) Press(Key.F9);
                Press();
                Assert(Vector3.Distance(head, player.Head) < 0.05f &&
                    BuildAimQuery.Physical(new Ray(player.Head, Vector3.down), player, 2.1f, out var ground) &&
                    ground.collider == pavement && !world.IsPlacementSlotOccupied(expected) &&
                    !world.IsPlacementSlotOccupied(farFloor) && session.TerrainGrounded(expected) &&
                    session.TerrainGrounded(farFloor),
                    "The cutoff needs the same bare stance and two supported empty slots in " + measurement);
                var ray = new Ray(camera.position, camera.forward);
                bool measured = BuildAimQuery.Physical(ray, player, reach + 2, out var measuredHit);
                float pavementDistance = measured ? Vector3.Distance(player.Head, measuredHit.point) : 0;
                bool physical = BuildAimQuery.Physical(ray, player, session.Reach, out var reachHit);
                Assert(measured && measuredHit.collider == pavement && Mathf.Abs(pavementDistance - cutoff) < 0.07f &&
                    physical == insideReach && (!physical || reachHit.collider == pavement),
                    string.Format("Expected the same pavement around the physical cutoff in {0}; measured={1:F2}, cutoff={2:F2}, hit={3}",
                        measurement, pavementDistance, reach, physical));
                int nextId = world.Snapshot().NextId;
                int count = world.Pieces.Count;
                int repliesBefore = replies;
                // Balances are captured as a tuple, and tuple equality then requires the selected
                // material to drop by exactly the cost and the other two by zero.
                var balances = (inventory.Wood, inventory.Brick, inventory.Metal);
                Press(key);
                Assert(BuildBindings.Pressed(action) && BuildBindings.Held(action),
                    "The cutoff needs a fresh native floor press in " + measurement);
                var preview = candidateField.GetValue(controller) as PieceSpec;
                bool valid = controller.PlacementValid;
                string reason = controller.PlacementReason;
                Press();
                double deadline = Time.realtimeSinceStartupAsDouble + 1;
                // Waits for a reply only while the preview was valid. An invalid preview leaves
                // after one frame and tick.
                do
                {
                    yield return null;
                    session.FixedTick();
                }
                while (valid && replies == repliesBefore && Time.realtimeSinceStartupAsDouble < deadline);
                int replyCount = replies - repliesBefore;
                int hostId = replyCount == 0 ? 0 : (reply?.PieceId ?? 0);
                string hostReason = replyCount != 0 ? reply?.Reason : null;
                int nextAfter = world.Snapshot().NextId;
                int added = world.Pieces.Count - count;
                var debits = (balances.Wood - inventory.Wood, balances.Brick - inventory.Brick, balances.Metal - inventory.Metal);
                int cost = world.Options.PlacementCost;
                var expectedDebits = (material == BuildMaterial.Wood ? cost : 0,
                    material == BuildMaterial.Brick ? cost : 0,
                    material == BuildMaterial.Metal ? cost : 0);
                world.Pieces.TryGetValue(nextId, out var placed);
                bool passed = valid && PieceGeometry.Same(preview, expected) && placed != null &&
                    placed.OwnerId == actor && PieceGeometry.Same(placed.Spec, expected) &&
                    hostId == nextId && replyCount == 1 && added == 1 && nextAfter == nextId + 1 &&
                    debits == expectedDebits;
                string evidence =
                    FormattableString.Invariant($"PEAK pavement cutoff {measurement}: pitch={pitch:F2} deg down, pavement={pavementDistance:F2} m, limit={reach:F2} m, ") +
                    string.Format("physical={0}, adjacent={1}, preview={2}/{3}/{4}, valid={5}, ",
                        physical, expected.Cell, preview?.Cell, preview?.Rotation, preview?.Material, valid) +
                    string.Format("reason={0}, host ID={1}, host slot={2}, host reason={3}, ",
                        reason ?? "none", hostId, placed?.Spec.Cell, hostReason ?? "none") +
                    string.Format("pieces={0}, replies={1}, next ID={2}->{3}, debits (wood, brick, metal)={4}.",
                        added, replyCount, nextId, nextAfter, debits);
                pavementCutoff[(simple ? 2 : 0) + attempt] = (passed, evidence);
                Debug.Log(evidence);
                if (placed != null)
                {
                    Assert(world.TryRemove(actor, placed.Id, out _), "Could not clear the cutoff attempt in " + measurement);
                    session.Reconcile();
                    Physics.SyncTransforms();
                }
            }
            // Simple only: the head is 9.84 m into the cell facing +X, 10 degrees down. It is
            // still over pavement, since the box ends 6.4 m past the lane origin. The preview cell
            // stand.X+3 begins 10.24 m past it, so the preview must be that ungrounded, invalid
            // rotation-1 floor with no reticle hit.
            if (simple)
            {
                var voidHead = basis + new Vector3(9.84f, 1.8f, 2.56f + shoulderOffset.x);
                SetView(voidHead, Quaternion.Euler(10, 90, 0), true);
                Press();
                var voidRay = new Ray(camera.position, camera.forward);
                bool standing = BuildAimQuery.Physical(new Ray(player.Head, Vector3.down), player, 2.1f, out var voidGround) &&
                    voidGround.collider == pavement;
                bool reticle = BuildAimQuery.Physical(voidRay, player, reach + 2, out _);
                var voidPreview = candidateField.GetValue(controller) as PieceSpec;
                bool grounded = voidPreview != null && session.TerrainGrounded(voidPreview);
                pavementVoid =
                    string.Format("PEAK pavement void control: standing on pavement={0}, reticle hit={1}, ", standing, reticle) +
                    string.Format("preview={0}/{1}, terrain grounding={2}, valid={3}, ",
                        voidPreview?.Cell, voidPreview?.Rotation, grounded, controller.PlacementValid) +
                    "reason=" + (controller.PlacementReason ?? "none") + ".";
                Debug.Log(pavementVoid);
                var voidCell = new GridCell(stand.X + 3, stand.Y, stand.Z);
                Assert(standing && !reticle && voidPreview != null && voidPreview.Kind == PieceKind.Floor &&
                    voidPreview.Cell == voidCell && voidPreview.Rotation == 1 && !grounded && !controller.PlacementValid,
                    "Free aim over the void must keep its unsupported slot. " + pavementVoid);
            }
        }

        /// <summary>
        /// Uses the floor from the last placement reply. From the far view, Standard Build's held
        /// floor blueprint must preview that occupied slot and show Edit while the ray touches only
        /// pavement, and F6 must open it. With the pickaxe the same aim clears the focus and F6
        /// edits nothing. Aiming directly at the floor restores the target and the Edit. The edit
        /// mask and code must end unchanged, and the blueprint is re-equipped.
        /// </summary>
        internal void OccupiedFloorEdit(GridCell expected, Vector3 head, Quaternion farView, BoxCollider pavement)
        {
            Assert(reply != null && world.Pieces.TryGetValue(reply.PieceId, out var owned) && owned.OwnerId == actor &&
                owned.Spec.Kind == PieceKind.Floor && owned.Spec.Cell == expected,
                "The occupied-floor edit fixture needs the locally owned floor from the last placement reply");
            var floor = world.Pieces[reply.PieceId];
            int editMask = floor.Spec.EditMask;
            int editCode = floor.Spec.EditCode;
            // Must match the HUD prompt string exactly, including the two spaces.
            string editPrompt = BuildBindings.Label("Fortnite_Edit") + "  Edit";
            SetView(head, farView, true);
            Press();
            var farRay = new Ray(camera.position, camera.forward);
            var blueprint = candidateField.GetValue(controller) as PieceSpec;
            Assert(!BuildBindings.SimpleBuildEnabled && controller.Active && controller.SelectedKind == PieceKind.Floor &&
                blueprint != null && blueprint.Kind == PieceKind.Floor && blueprint.Cell == expected &&
                !controller.PlacementValid && world.IsPlacementSlotOccupied(blueprint),
                "Standard Build's held Floor blueprint must preview the exact occupied floor slot");
            Assert(BuildAimQuery.Physical(farRay, player, 20, out var pavementHit) && pavementHit.collider == pavement &&
                Mathf.Abs(Vector3.Distance(player.Head, pavementHit.point) - 15) < 0.25f &&
                !BuildAimQuery.Logical(session, farRay, player, out _, out _, null),
                "The 15 m reticle must hit only pavement and miss the floor's physical and virtual edit surfaces");
            // Item1 of the HUD state is the focused piece id and Item3 is the prompt text. Both
            // are compared after an explicit HUD update.
            controller.UpdateHud();
            Assert(controller.TargetHudState.Item1 == floor.Id && controller.TargetHudState.Item3 == editPrompt,
                "The off-reticle floor blueprint should show Edit for its occupied slot");
            Press(Key.F6);
            Assert(BuildBindings.Held("Fortnite_Edit") && controller.Editing &&
                (int)editingIdField.GetValue(controller) == floor.Id,
                "The real Edit action should open the occupied floor under blueprint focus");
            Press();
            controller.CancelEdit(true, false);
            Press(Key.F7);
            Press();
            SetView(head, farView, true);
            Assert(controller.PickaxeEquipped && !controller.Active &&
                !BuildAimQuery.Logical(session, new Ray(camera.position, camera.forward), player, out _, out _, null),
                "The pickaxe control must keep the same off-reticle aim with the blueprint stowed");
            controller.UpdateHud();
            Assert(controller.TargetHudState.Item1 == 0 && controller.TargetHudState.Item3 == "",
                "Replacing the blueprint with the pickaxe at the 15 m marker should clear Edit focus");
            Press(Key.F6);
            Assert(BuildBindings.Held("Fortnite_Edit") && !controller.Editing && controller.PickaxeEquipped,
                "The real Edit action must leave the pickaxe equipped without an acquired floor");
            Press();
            var floorCenter = session.Origin + PieceVisuals.CellPosition(expected) + new Vector3(2.56f, 0, 2.56f);
            // Looks straight at the floor's centre so the physical and logical targets both
            // resolve to it.
            camera.rotation = Quaternion.LookRotation(floorCenter - camera.position, Vector3.up);
            var directRay = new Ray(camera.position, camera.forward);
            Assert(controller.PhysicalTargetId(out var directHit) == floor.Id &&
                BuildAimQuery.Logical(session, directRay, player, out var target, out _, directHit) &&
                target.Id == floor.Id,
                "Lowering the same pickaxe reticle onto the floor should produce the actual physical edit target");
            controller.UpdateHud();
            Assert(controller.TargetHudState.Item1 == floor.Id && controller.TargetHudState.Item3 == editPrompt,
                "The directly sighted floor must retain its pickaxe Edit prompt");
            Press(Key.F6);
            Assert(BuildBindings.Held("Fortnite_Edit") && controller.Editing &&
                (int)editingIdField.GetValue(controller) == floor.Id,
                "The directly sighted floor must still open through the real Edit action");
            Press();
            controller.CancelEdit(true, false);
            // Opening and cancelling an edit must not change the floor's edit mask or edit code.
            Assert(floor.Spec.EditMask == editMask && floor.Spec.EditCode == editCode,
                "Opening and cancelling the test edits must leave the floor geometry unchanged");
            controller.StowTools();
            SetView(head, farView, true);
            controller.SetActive(true);
            Press();
        }

        /// <summary>
        /// Sets the standard material and the one after next to exactly one cost. The next one also
        /// gets one cost in Standard but cost-1 in Simple. So the held fallback is next in Standard
        /// and the one after next in Simple. The first wall uses the standard material and holding
        /// places a second wall in the fallback. On release, Standard has one material left to
        /// select, while Simple has none affordable and keeps its fallback.
        /// </summary>
        internal IEnumerable MaterialFallback(bool simple, GridCell start)
        {
            int cost = world.Options.PlacementCost;
            string mode = simple ? "Simple Build" : "Standard Build";
            var key = simple ? Key.L : Key.J;
            var standard = controller.SelectedMaterial;
            var next = (BuildMaterial)(((int)standard + 1) % 3);
            var afterNext = (BuildMaterial)(((int)standard + 2) % 3);
            var fallback = simple ? afterNext : next;
            var balances = new int[3];
            // With cost 10 and starting index 0, Standard balances are [10,10,10] and Simple
            // balances are [10,9,10].
            balances[(int)standard] = balances[(int)afterNext] = cost;
            balances[(int)next] = simple ? cost - 1 : cost;
            var resources = world.EnsurePlayer(actor);
            resources.Wood = balances[0];
            resources.Brick = balances[1];
            resources.Metal = balances[2];
            controller.SetActive(false);
            BuildBindings.SimpleBuildEnabled = simple;
            controller.SetActive(true);
            if (!simple) Press(Key.F8);
            // The key stays held after the first wall so the fallback is chosen during the same
            // hold.
            foreach (var _ in ExactPlacement(
                PieceKind.Wall, start, 8, key,
                simple ? "Fortnite_SimpleWall" : "Fortnite_Place", true)) yield return _;
            Assert(world.Pieces[reply.PieceId].Spec.Material == standard &&
                resources.Get(standard) == 0,
                "The first wall must consume the equipped material in " + mode);
            WitnessAim(new GridCell(start.X + 1, start.Y, start.Z), 8);
            Press(key);
            var fallbackSpec = (candidateField.GetValue(controller) as PieceSpec)?.Copy();
            var preview = previewField.GetValue(controller) as GameObject;
            Assert(controller.SelectedMaterial == fallback && controller.PlacementValid &&
                fallbackSpec?.Material == fallback && preview is not null &&
                preview.GetComponent<BuildPieceTag>()?.Material == fallback,
                "The held placement must preview the next affordable material in " + mode);
            // Only in Standard, and only when scene capture is enabled, the HUD is refreshed and
            // captured at the fallback moment.
            if (!simple && LabSceneCapture.ShowChanges)
            {
                controller.UpdateHud();
                LabSceneCapture.WithHud("material-fallback");
            }
            int repliesAtFallback = replies;
            double fallbackDeadline = Time.realtimeSinceStartupAsDouble + 1;
            // Each pass ticks first and stops as soon as a reply arrives. Otherwise it waits a
            // frame and re-presses the key, for at most one real second.
            do
            {
                session.FixedTick();
                if (replies != repliesAtFallback) break;
                yield return null;
                Press(key);
            }
            while (Time.realtimeSinceStartupAsDouble < fallbackDeadline);
            Assert(replies == repliesAtFallback + 1 &&
                world.Pieces.TryGetValue(reply.PieceId, out var secondPlaced) &&
                PieceGeometry.Matches(secondPlaced, fallbackSpec, 0) &&
                resources.Get(fallback) == 0,
                "Continuing to hold must place and debit the replacement material once in " + mode);
            Press();
            // After two placements, Standard still has the one after next at full cost. In Simple
            // every balance is below the cost, so the selection stays on the fallback.
            var remaining = simple ? fallback : afterNext;
            Assert(controller.SelectedMaterial == remaining,
                "Releasing after the second placement must select any remaining affordable material in " + mode);
            // Every balance at cost-1 means nothing is affordable. The preview must fail with "Not
            // enough" plus the material in lower case, and the selection must not move.
            resources.Wood = resources.Brick = resources.Metal = cost - 1;
            WitnessAim(new GridCell(start.X + 2, start.Y, start.Z), 8);
            Press();
            Assert(controller.SelectedMaterial == remaining && !controller.PlacementValid &&
                controller.PlacementReason == "Not enough " + remaining.ToString().ToLowerInvariant() + ".",
                "When no material can pay the cost, the selection must remain in " + mode);
        }
    }
}
