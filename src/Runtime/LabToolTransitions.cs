/*
 * Runs a scripted in-game check of how the builder's blueprint and pickaxe behave across
 * crouching, jumping, swinging, editing and stowing. Start checks the scene and session, then
 * launches Run through Observe on the owner's coroutine. Run drives the local character by queuing
 * synthetic keyboard states, waits for character, combo and pose conditions, and asserts each one
 * with Expect. Observe turns any exception into a FAIL entry in the shared static _result, which
 * Probe returns at any time. Run's finally block restores the camera, bindings, keyboard and world
 * even when a check fails.
 */
using System;
using System.Collections;
using System.Linq;
using PeakFortnite.Core;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

namespace PeakFortnite.Runtime
{
    internal static class LabToolTransitions
    {
        /// <summary>
        /// Clip names are matched exactly against ToolPoseRig.ActiveClip by Ready.
        /// </summary>
        private const string BlueprintClip = "Blueprint_Equip";
        private const string PickaxeIdle = "M_Melee_TwoHanded";
        private const string PickaxeAir = "Pickaxe_Jump_Relaxed";
        private const string PickaxeCrouch = "Crouch_TwoHanded_Melee_CMM";
        /// <summary>
        /// Null until the first Start, "PENDING" while a run is in progress, then a PASS or FAIL
        /// message; Probe returns it unchanged.
        /// </summary>
        private static string? _result;

        /// <summary>
        /// Returns as soon as the coroutine is scheduled; the outcome arrives later through Probe.
        /// Any failed precondition throws before _result changes, so a rejected call leaves the
        /// previous result visible.
        /// </summary>
        internal static string Start(
            MonoBehaviour owner,
            BuildSession session,
            BuilderController controller)
        {
            // Runs before the guard, so anything it throws reaches the caller directly and _result
            // is untouched.
            LabAudioSilence.Validate();
            // The run needs a clean, local starting point: no run already pending, the Airport
            // scene, an initialized authoritative session with zero pieces, a keyboard, a main
            // camera, and either no room or Photon offline mode.
            if (_result == "PENDING" ||
                UnityEngine.SceneManagement.SceneManager.GetActiveScene().name != "Airport" ||
                !BuilderController.PlayerReady() || !session.Initialized ||
                !session.Network.IsAuthority || Keyboard.current == null ||
                MainCamera.instance == null || session.World.Pieces.Count != 0 ||
                (session.Network.InRoom &&
                 !Photon.Pun.PhotonNetwork.OfflineMode))
            {
                throw new InvalidOperationException(
                    "Tool transitions require an empty private Airport and a lab keyboard");
            }

            // Set before the coroutine starts, so a second Start during the run is rejected by the
            // guard above and Probe reports the run as pending.
            _result = "PENDING";
            // Run is wrapped so that its exceptions become a FAIL result instead of escaping into
            // Unity's coroutine scheduler.
            owner.StartCoroutine(Observe(Run(session, controller)));
            return "STARTED native tool transitions";
        }

        internal static string Probe() =>
            _result ?? "FAIL native tool transitions were not started";

        /// <summary>
        /// Steps the inner iterator by hand because C# forbids yield return inside a try block that
        /// has a catch clause. Only MoveNext sits in the try, and each value it produces is
        /// forwarded to Unity outside it. If Run's finally block throws while restoring the world,
        /// that exception also surfaces here and replaces an earlier PASS with FAIL.
        /// </summary>
        private static IEnumerator Observe(IEnumerator run)
        {
            // Compiler-generated iterators implement IDisposable, so the cast holds for Run.
            // Disposing the iterator runs any finally block it has not reached yet.
            using var _ = (IDisposable)run;
            while (true)
            {
                try
                {
                    if (!run.MoveNext())
                    {
                        break;
                    }
                }
                catch (Exception exception)
                {
                    _result = "FAIL native tool transitions: " + exception.Message;
                    break;
                }

                // Forwards WaitUntil and similar instructions so Unity still applies their waiting
                // behaviour.
                yield return run.Current;
            }
        }

        /// <summary>
        /// Captures everything it will change before touching it, then runs the steps in a fixed
        /// order. Each step relies on the tool state the previous step left behind.
        /// </summary>
        private static IEnumerator Run(
            BuildSession session,
            BuilderController controller)
        {
            var world = session.World;
            // Used in finally to put the world back. Its NextId also predicts the id of the wall
            // placed later, because the world starts with no pieces.
            var snapshot = world.Snapshot();
            var scout = Character.localCharacter;
            var combo = controller.PickaxeCombo;
            var camera = MainCamera.instance!.GetComponent<Camera>();
            var cameraMovement = camera.GetComponent<MainCameraMovement>();
            var restoreCamera = new Pose(
                camera.transform.position, camera.transform.rotation);
            var restoreCameraMovement = cameraMovement != null && cameraMovement.enabled;
            var restoreThirdPerson = ToolCameraRig.ThirdPersonEnabled;
            var restoreYaw = ToolCameraRig.LabOrbitYaw;
            var keyboard = Keyboard.current;
            // Records which keys were down at the start, so finally can queue the same keyboard
            // state back.
            var restoreKeyboard = new KeyboardState(keyboard.allKeys
                .Where(key => key.isPressed)
                .Select(key => key.keyCode)
                .ToArray());
            // Distinct removes duplicates if jump and crouch share a map, so each map is saved and
            // restored once. FindActionMap with true throws if the building map is absent.
            var actionMaps = new[]
                {
                    InputSystem.actions.FindActionMap("FortniteBuilding", true),
                    CharacterInput.action_jump.actionMap,
                    CharacterInput.action_crouch.actionMap
                }.Distinct().ToArray();
            // Index-aligned with actionMaps; finally reloads each map's JSON and removes overrides
            // added during the run.
            var restoreBindings = actionMaps
                .Select(map => map.SaveBindingOverridesAsJson())
                .ToArray();
            // Counts every Expect call, passed or not, and the total is reported in the PASS
            // message.
            var checks = 0;
            string? capture = null;

            // Throws on failure with the grounded, crouch and combo state plus the pose rig's
            // description. The exception travels up to Observe, which records it as FAIL.
            void Expect(bool condition, string message)
            {
                checks++;
                if (!condition)
                {
                    throw new InvalidOperationException(
                        $"{message}; ground={scout.data.isGrounded}, " +
                        $"crouch={scout.data.isCrouching}, " +
                        $"combo={combo.Phase}/{combo.Variant}/{combo.Sequence}; " +
                        ToolPoseRig.Describe());
                }
            }

            // Each call replaces the whole keyboard state, so any key not listed is released and
            // Key() releases every key. A negative timestamp makes the Input System use the
            // current time, and the event takes effect at the next input update.
            void Key(params Key[] keys) =>
                InputSystem.QueueStateEvent(
                    keyboard,
                    new KeyboardState(keys),
                    -1.0);

            bool Ready(string clip) => ToolPoseRig.ActiveClip == clip;
            // GameObject.Find returns only active objects, so a hidden view model counts as
            // absent.
            bool Model(string name) => GameObject.Find(name) != null;

            // Moves every ragdoll rigidbody by one fixed offset onto a temporary cube, jumps from
            // there with a descent capture, then puts the bodies back. The cube's centre is 1.4
            // below the shifted character centre and the cube is 0.5 thick, so its top lies 1.15
            // below that centre.
            IEnumerator JumpFromPlatform(string model)
            {
                var bodies = scout.refs.ragdoll.GetComponentsInChildren<Rigidbody>(true);
                // Positions and velocities are captured before moving, so finally can restore both
                // even if the jump fails.
                var poses = bodies
                    .Select(body => (body.position, body.linearVelocity))
                    .ToArray();
                var offset = new Vector3(55f, 18f, 40f);
                var platform = GameObject.CreatePrimitive(PrimitiveType.Cube);
                platform.name = "Lab tool jump platform";
                platform.layer = LayerMask.NameToLayer("Map");
                platform.transform.position = scout.Center + offset + Vector3.down * 1.4f;
                platform.transform.localScale = new Vector3(8f, 0.5f, 8f);
                try
                {
                    for (var i = 0; i < bodies.Length; i++)
                    {
                        // Both the rigidbody and its transform are moved. SyncTransforms below
                        // then makes physics queries see the new positions in this same frame.
                        bodies[i].position = poses[i].position + offset;
                        bodies[i].transform.position = bodies[i].position;
                        bodies[i].linearVelocity = Vector3.zero;
                    }

                    Physics.SyncTransforms();
                    ToolCameraRig.LabOrbitYaw = 125f;
                    // Realtime waits ignore Time.timeScale.
                    yield return new WaitForSecondsRealtime(0.5f);
                    // Iterated inline instead of yielded as a nested coroutine, so exceptions from
                    // Jump pass through this MoveNext, run this finally block, and reach Observe's
                    // catch.
                    var jumpRun = Jump(BlueprintClip, model, true);
                    using ((IDisposable)jumpRun)
                    {
                        while (jumpRun.MoveNext())
                        {
                            yield return jumpRun.Current;
                        }
                    }
                }
                finally
                {
                    for (var i = 0; i < bodies.Length; i++)
                    {
                        // A destroyed Unity object compares equal to null, so bodies removed
                        // during the jump are skipped.
                        if (bodies[i] != null)
                        {
                            bodies[i].position = poses[i].position;
                            bodies[i].transform.position = poses[i].position;
                            bodies[i].linearVelocity = poses[i].linearVelocity;
                        }
                    }

                    // Destroyed immediately so the following SyncTransforms no longer sees the
                    // cube.
                    UnityEngine.Object.DestroyImmediate(platform);
                    Physics.SyncTransforms();
                }
            }

            // Presses jump, waits to rise more than 0.15 above the start with the clip active,
            // then releases and tracks the peak. The loop stops on landing, on a 2 s real-time
            // deadline, or once the centre falls 0.1 below the peak. The 0.09 in the next check is
            // slightly looser, so a loop that ended by descending passes. For example, a peak of
            // 3.00 ends the loop at or below 2.90, and 2.90 < 2.91 passes.
            IEnumerator Jump(string clip, string model, bool captureDescent)
            {
                var initialHeight = scout.Center.y;
                Key(Keyboard.current.spaceKey.keyCode);
                yield return Wait(
                    () => !scout.data.isGrounded &&
                        scout.Center.y > initialHeight + 0.15f &&
                        Ready(clip),
                    2f);
                Expect(
                    !scout.data.isGrounded &&
                        scout.Center.y > initialHeight + 0.15f &&
                        Ready(clip) && Model(model),
                    $"Native jump did not keep {clip} and its visible tool during ascent");
                // Jump is released only after ascent is confirmed, so the key is held across the
                // take-off.
                Key();
                var peak = scout.Center.y;
                var deadline = Time.realtimeSinceStartupAsDouble + 2d;
                while (!scout.data.isGrounded && scout.Center.y > peak - 0.1f &&
                       Time.realtimeSinceStartupAsDouble < deadline)
                {
                    peak = Mathf.Max(peak, scout.Center.y);
                    yield return null;
                }

                Expect(
                    !scout.data.isGrounded && scout.Center.y < peak - 0.09f &&
                        Ready(clip) && Model(model),
                    $"Native jump lost {clip} or its visible tool on descent");
                // Only the platform jump asks for a capture; its text is appended to the PASS
                // message.
                if (captureDescent)
                {
                    capture = LabSceneCapture.Run(camera, "tool-blueprint-airborne");
                }

                // Landing counts only after sinceJump passes 0.3, so a grounded flag raised during
                // take-off is not taken as a landing.
                yield return Wait(
                    () => scout.data.isGrounded && scout.data.sinceJump > 0.3f,
                    2f);
                Expect(scout.data.isGrounded, "Native jump did not land");
            }

            try
            {
                // Starts with no tool held, so the build toggle below equips the blueprint from
                // nothing.
                controller.StowTools();
                ToolCameraRig.ThirdPersonEnabled = true;
                ToolCameraRig.LabOrbitYaw = 180f;
                // Binds each action to a fixed key so the synthetic keyboard states drive them
                // whatever the player's own bindings are; finally reverts these overrides.
                BuildBindings.GetAction("Fortnite_Pickaxe")
                    .ApplyBindingOverride("<Keyboard>/p");
                BuildBindings.GetAction("Fortnite_Swing")
                    .ApplyBindingOverride("<Keyboard>/j");
                BuildBindings.GetAction("Fortnite_Edit")
                    .ApplyBindingOverride("<Keyboard>/f");
                BuildBindings.GetAction("Fortnite_ToggleBuild")
                    .ApplyBindingOverride("<Keyboard>/b");
                CharacterInput.action_jump.ApplyBindingOverride("<Keyboard>/space");
                CharacterInput.action_crouch.ApplyBindingOverride("<Keyboard>/leftCtrl");

                yield return Wait(
                    () => scout.data.isGrounded && scout.data.sinceJump > 0.3f,
                    2f);
                Expect(
                    scout.data.isGrounded && !scout.data.isCrouching,
                    "The Scout must begin standing on native Airport ground");

                // The build toggle must open the builder with the blueprint and no pickaxe.
                Key(Keyboard.current.bKey.keyCode);
                yield return Wait(
                    () => controller.Active && Ready(BlueprintClip) &&
                        Model("Blueprint view model (local only)"),
                    2f);
                Expect(
                    controller.Active && !controller.PickaxeEquipped &&
                        Ready(BlueprintClip) &&
                        Model("Blueprint view model (local only)"),
                    "Builder did not equip its source blueprint");

                // Crouch must keep the blueprint clip and model and still yield a blueprint socket
                // pose.
                Key(Keyboard.current.leftCtrlKey.keyCode);
                yield return Wait(() => scout.data.isCrouching, 2f);
                Expect(
                    scout.data.isCrouching &&
                        Ready(BlueprintClip) &&
                        Model("Blueprint view model (local only)") &&
                        ToolPoseRig.TryBlueprintSocketPose(true, out _),
                    "Native crouch lost the blueprint or pencil source pose");
                Key();
                yield return Wait(() => !scout.data.isCrouching, 2f);
                Expect(
                    !scout.data.isCrouching && Ready(BlueprintClip) &&
                        Model("Blueprint view model (local only)"),
                    "Standing lost the blueprint");
                var platformJump = JumpFromPlatform("Blueprint view model (local only)");
                using ((IDisposable)platformJump)
                {
                    while (platformJump.MoveNext())
                    {
                        yield return platformJump.Current;
                    }
                }

                yield return Wait(() => scout.data.isGrounded, 2f);
                Expect(
                    Ready(BlueprintClip) &&
                        Model("Blueprint view model (local only)"),
                    "Blueprint was lost on landing");

                // Equipping the pickaxe must close the builder and remove the blueprint model in
                // the same change.
                Key(Keyboard.current.pKey.keyCode);
                yield return Wait(
                    () => controller.PickaxeEquipped &&
                        Ready("Melee_WideGrip_Equip_CMM"),
                    2f);
                Expect(
                    !controller.Active && controller.PickaxeEquipped &&
                        Ready("Melee_WideGrip_Equip_CMM") &&
                        !Model("Blueprint view model (local only)"),
                    "Pickaxe equip did not replace the builder's paper");
                Key();
                yield return Wait(() => Ready(PickaxeIdle), 2f);
                Expect(
                    Ready(PickaxeIdle) &&
                        Model("Original mountaineer pickaxe (local visual)"),
                    "Source equip did not reach standing pickaxe idle");
                // Same ascent and descent checks as the blueprint jump, with no capture.
                var pickaxeJump = Jump(
                    PickaxeAir,
                    "Original mountaineer pickaxe (local visual)",
                    false);
                using ((IDisposable)pickaxeJump)
                {
                    while (pickaxeJump.MoveNext())
                    {
                        yield return pickaxeJump.Current;
                    }
                }

                yield return Wait(() => Ready(PickaxeIdle), 2f);
                Expect(Ready(PickaxeIdle), "Landing did not recover the standing pickaxe pose");

                Key(Keyboard.current.leftCtrlKey.keyCode);
                yield return Wait(
                    () => scout.data.isCrouching && Ready(PickaxeCrouch),
                    2f);
                Expect(
                    scout.data.isCrouching && Ready(PickaxeCrouch),
                    "Native crouch did not select the authored pickaxe hold");
                // Ctrl is listed again with J because Key replaces the whole state, and leaving
                // Ctrl out would stand the character up mid-swing.
                Key(Keyboard.current.leftCtrlKey.keyCode, Keyboard.current.jKey.keyCode);
                yield return Wait(
                    () => combo.Swinging && Ready(
                        "TwoHanded_Loop_Swing1_InMotionCrouch_120fps"),
                    2f);
                Expect(
                    combo.Swinging && combo.Sequence == 1 &&
                        combo.Variant == 1 &&
                        Ready("TwoHanded_Loop_Swing1_InMotionCrouch_120fps"),
                    "First crouched swing did not use the source clip");
                Key(Keyboard.current.leftCtrlKey.keyCode);
                yield return Wait(
                    () => combo.Recovering &&
                        Ready("TwoHanded_Loop_Swing1_2Idle_InMotionCrouch"),
                    2f);
                Expect(
                    combo.Recovering &&
                        Ready("TwoHanded_Loop_Swing1_2Idle_InMotionCrouch"),
                    "First crouched swing lost its source recovery");
                // A second press during recovery must move to sequence 2 and variant 2.
                Key(
                    Keyboard.current.leftCtrlKey.keyCode,
                    Keyboard.current.jKey.keyCode);
                yield return Wait(
                    () => combo.Swinging && combo.Variant == 2 && Ready(
                        "TwoHanded_Loop_Swing2_InMotionCrouch_120fps"),
                    2f);
                Expect(
                    combo.Swinging && combo.Sequence == 2 && Ready(
                        "TwoHanded_Loop_Swing2_InMotionCrouch_120fps"),
                    "Recovery click did not select the second crouched swing");

                // Standing during swing 2 must switch to the standing clip while keeping the same
                // PhaseStarted, which shows the swing continued instead of restarting.
                var startedAt = combo.PhaseStarted;
                Key();
                yield return Wait(
                    () => !scout.data.isCrouching &&
                        Ready(
                            "TwoHanded_Loop_Swing2_InMotion_120fps"),
                    2f);
                Expect(
                    !scout.data.isCrouching && combo.Swinging &&
                        combo.Sequence == 2 &&
                        combo.PhaseStarted == startedAt &&
                        Ready(
                            "TwoHanded_Loop_Swing2_InMotion_120fps"),
                    "Standing restarted or lost the in-progress swing");
                yield return Wait(
                    () => combo.Phase == MeleePhase.Idle, 2f);
                Expect(
                    combo.Phase == MeleePhase.Idle,
                    "The second swing did not recover to idle");

                // Third-person and camera movement are turned off so that only LookAt positions
                // the camera for the aim queries below; finally restores both.
                ToolCameraRig.ThirdPersonEnabled = false;
                ToolCameraRig.Release();
                if (cameraMovement != null)
                {
                    cameraMovement.enabled = false;
                }
                // Expect throws if either the spec or the request fails, so wallSpec is non-null
                // after this check.
                var wallSpec = LabBuildLifecycle.FindWall(session, true);
                Expect(
                    wallSpec != null &&
                        session.Request(new BuildCommand { Op = "place", Spec = wallSpec }),
                    "Could not place the interruption target");
                var wallId = snapshot.NextId;
                // Construction gets 7 s instead of the 2 s default.
                yield return Wait(
                    () => world.Pieces.TryGetValue(wallId, out var placed) &&
                        !placed.IsConstructing,
                    7f);
                Expect(
                    world.Pieces.TryGetValue(wallId, out var wall) && !wall.IsConstructing,
                    "Interruption target did not finish");
                // Baseline for every later damage check.
                var health = wall.Health;
                // Aim centre: origin plus the cell position, plus (half, 0, half) to reach the
                // cell middle, plus (0, 1.92, -half) turned by the wall's rotation. With rotation
                // 0 that is (2.56, 1.92, 0) from the cell corner; with rotation 1 the offset turns
                // to (-2.56, 0, 0), giving (0, 1.92, 2.56).
                var half = 2.56f;
                var center = session.Origin +
                             PieceVisuals.CellPosition(wallSpec!.Cell) +
                             new Vector3(half, 0f, half) +
                             Quaternion.Euler(0f, wallSpec.Rotation * 90f, 0f) *
                             new Vector3(0f, 1.92f, -half);
                var wallCollider = session.Visuals[wallId].GetComponent<MeshCollider>();
                var mesh = wallCollider.sharedMesh;
                var vertices = mesh.vertices;
                var indices = mesh.triangles;
                // Takes the world-space centroid of every collider triangle, orders them by
                // distance from the aim centre, and picks the first that
                // HarvestTargets.ValidatePoint accepts within pickaxe reach on this collider.
                // First throws if none qualifies, which ends the run as FAIL.
                var hitPoint = Enumerable.Range(0, indices.Length / 3)
                    .Select(i =>
                        (vertices[indices[i * 3]] + vertices[indices[i * 3 + 1]] +
                         vertices[indices[i * 3 + 2]]) / 3f)
                    .Select(wallCollider.transform.TransformPoint)
                    .OrderBy(point => (point - center).sqrMagnitude)
                    .First(point => HarvestTargets.ValidatePoint(
                        scout.Head, point, PickaxeTool.Reach, out var hit) &&
                        hit.collider == wallCollider);

                void LookAt(Vector3 direction) =>
                    camera.transform.SetPositionAndRotation(
                        scout.Head, Quaternion.LookRotation(direction));

                // Drives one frame synchronously, with no yield. The combo is equipped 2 s in the
                // past and ticked at a time set back by the same constant the windup check below
                // uses, plus 0.02. F is then queued, InputSystem.Update applies it at once, and
                // the controller ticks and poses. The edit press and the swing state are therefore
                // evaluated in the same frame.
                void Tick()
                {
                    double now = Time.unscaledTime;
                    combo.Equip(now - 2d);
                    combo.Tick(now - 0.16025792f - 0.02, true, true);
                    Key(Keyboard.current.fKey.keyCode);
                    InputSystem.Update();
                    controller.Tick();
                    controller.UpdatePose();
                }

                // Looks almost straight up, where the logical aim query must find no structure, so
                // the edit press below is an invalid one.
                LookAt(new Vector3(0f, 1f, 0.1f));
                Expect(
                    !BuildAimQuery.Logical(
                        session,
                        new Ray(scout.Head, camera.transform.forward),
                        scout,
                        out _,
                        out _),
                    "Invalid edit control still aims at a structure");
                // A rejected edit must leave the pickaxe equipped and swing 1 running.
                Tick();
                Expect(
                    !controller.Editing && controller.PickaxeEquipped &&
                        combo.Swinging && combo.Sequence == 1,
                    "Invalid edit cancelled a valid active swing");
                // F stays down until released here, because the state queued inside Tick persists.
                Key();
                yield return Wait(() => combo.Phase == MeleePhase.Idle, 2f);
                Expect(
                    combo.Phase == MeleePhase.Idle && wall.Health == health,
                    "The invalid edit test changed the target wall");

                LookAt(hitPoint - scout.Head);
                Expect(
                    BuildAimQuery.Logical(
                        session,
                        new Ray(scout.Head, hitPoint - scout.Head),
                        scout,
                        out var wallHit,
                        out _) && wallHit.Id == wallId,
                    "Interruption target did not accept logical edit aim");
                // A valid edit must take over in the same Tick: editing on, pickaxe off, combo
                // phase 0, and the pickaxe model gone.
                Tick();
                Expect(
                    controller.Editing && !controller.PickaxeEquipped &&
                        combo.Phase == 0 &&
                        GameObject.Find(
                            "Original mountaineer pickaxe (local visual)") == null,
                    "A successful edit did not take ownership on the contact frame");
                Key();
                // Lets a physics step pass before health is compared, so damage from the cancelled
                // swing would show up if any were still sent.
                yield return new WaitForFixedUpdate();
                yield return Wait(
                    () => Ready(BlueprintClip) &&
                        Model("Blueprint view model (local only)"),
                    2f);
                Expect(
                    Ready(BlueprintClip) &&
                        Model("Blueprint view model (local only)") &&
                        wall.Health == health,
                    "Edit mode did not hold the blueprint or allowed cancelled contact damage");
                // Closing edit mode must return a pickaxe at idle with sequence reset to 0.
                Key(Keyboard.current.bKey.keyCode);
                yield return Wait(() => !controller.Active && controller.PickaxeEquipped, 2f);
                Key();
                yield return Wait(() => combo.Phase == MeleePhase.Idle, 2f);
                Expect(
                    !controller.Active && controller.PickaxeEquipped &&
                        combo.Phase == MeleePhase.Idle && combo.Sequence == 0 &&
                        !Model("Blueprint view model (local only)"),
                    "Closing the edit did not restore a clean pickaxe equip");
                // The swing must still be in windup, younger than the constant, before the stow
                // press.
                Key(Keyboard.current.jKey.keyCode);
                yield return Wait(() => combo.Swinging, 2f);
                Expect(
                    combo.Swinging &&
                        combo.Age(Time.unscaledTime) < 0.16025792f,
                    "Stow test did not reach windup before contact");
                Key(Keyboard.current.pKey.keyCode);
                yield return Wait(
                    () => !controller.OwnsInput && !ToolPoseRig.IsDriving,
                    2f);
                Expect(
                    !controller.OwnsInput && !ToolPoseRig.IsDriving &&
                        !Model("Original mountaineer pickaxe (local visual)") &&
                        combo.Phase == MeleePhase.Unequipped,
                    "Stowing did not release the model, swing and source rig");
                Key();
                // Health is rechecked after a further 0.5333 real seconds, so delayed damage from
                // the stowed windup would be caught.
                yield return new WaitForSecondsRealtime(0.5333f);
                Expect(wall.Health == health, "Stowed windup sent delayed damage");
                Key(Keyboard.current.pKey.keyCode);
                yield return Wait(() => controller.PickaxeEquipped, 2f);
                Key();
                yield return Wait(() => combo.Phase == MeleePhase.Idle, 2f);
                Expect(
                    combo.Phase == MeleePhase.Idle && combo.Sequence == 0,
                    "The fresh pickaxe did not reach idle");
                // Press and release are both queued before one update, so the single
                // InputSystem.Update below sees a press that is not held.
                Key(Keyboard.current.jKey.keyCode);
                Key();
                // Never split the source one-frame press into two fixed ticks.
                InputSystem.Update();
                Expect(
                    BuildBindings.Pressed("Fortnite_Swing") &&
                        !BuildBindings.Held("Fortnite_Swing"),
                    "The lab did not sample a press and release in one input update");
                // The controller reads that same sample, so the one-update tap alone must start
                // swing 1.
                controller.Tick();
                Expect(
                    combo.Swinging && combo.Sequence == 1 &&
                        combo.Variant == 1,
                    "The short tap did not start swing one");
                yield return Wait(() => controller.ContactMarked, 2f);
                Expect(
                    controller.ContactMarked,
                    "The short tap did not reach ordinary contact");
                // Stow, reselect, tick and pose all run in one frame. The fresh equip must not
                // carry over the contact marker from the tap.
                controller.StowTools();
                controller.SelectPickaxe();
                controller.Tick();
                controller.UpdatePose();
                Expect(
                    controller.PickaxeEquipped && combo.Phase == MeleePhase.Equip &&
                        combo.Sequence == 0 && !controller.ContactMarked,
                    "A fresh equip revived the previous contact marker");
                // Health must fall by exactly 75: one contact, not zero or two.
                yield return Wait(() => wall.Health < health, 2f);
                Expect(
                    wall.Health == health - 75f,
                    "The short tap did not send exactly one ordinary contact");

                // A null capture concatenates as an empty string.
                _result =
                    $"PASS native tool transitions: {checks} checks. " +
                    "Blueprint/pencil and pickaxe remained held across native crouch, " +
                    "jump ascent, descent and landing. Crouched swings alternated through " +
                    "recovery and standing preserved swing progress. Successful edit and stow cancelled " +
                    "pending contact, a rejected edit preserved the swing, and a short tap hit "
                    + "once without leaking its marker into the next equip.\n" +
                    capture;
            }
            finally
            {
                // Runs on success and failure alike. Tools and rig are released first, then camera
                // and yaw, then binding overrides, then the starting keyboard state, which
                // InputSystem.Update applies immediately.
                controller.StowTools();
                ToolPoseRig.Release();
                session.ResetWeakSpots();
                ToolCameraRig.ThirdPersonEnabled = restoreThirdPerson;
                ToolCameraRig.LabOrbitYaw = restoreYaw;
                if (cameraMovement != null)
                {
                    cameraMovement.enabled = restoreCameraMovement;
                }

                camera.transform.SetPositionAndRotation(restoreCamera.position, restoreCamera.rotation);
                for (var i = 0; i < actionMaps.Length; i++)
                {
                    actionMaps[i].LoadBindingOverridesFromJson(restoreBindings[i], true);
                }

                InputSystem.QueueStateEvent(keyboard, restoreKeyboard, -1.0);
                InputSystem.Update();
                // The snapshot is stamped with the live world's current time, so restoring pieces
                // does not carry the world clock back to the start of the run.
                snapshot.Now = world.Now;
                if (!world.ApplySnapshot(snapshot, out var error))
                {
                    // An exception here escapes Run, and Observe records it as FAIL even if PASS
                    // was already set.
                    throw new InvalidOperationException("Could not restore the private world: " + error);
                }

                session.Reconcile();
            }
        }

        /// <summary>
        /// Waits for the test with a timeout and an empty timeout action. After a timeout the
        /// coroutine simply continues, and the Expect that follows reports the failure.
        /// </summary>
        internal static WaitUntil Wait(Func<bool> test, float seconds = 2f) =>
            new WaitUntil(test, TimeSpan.FromSeconds(seconds), () => { });
    }
}
