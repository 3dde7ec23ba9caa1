/*
 * Runs an automated lab check of ramp and floor placement through the real builder controller, in
 * an empty offline batch-mode session. Start checks its preconditions, sets the shared result to
 * "PENDING" and runs Run inside Observe, which turns any thrown exception into a FAIL result that
 * Probe later reports. RunGameplayProfile returns the same Run with a profile attached, for timed
 * gameplay input; it does not use Observe. Run moves the ragdoll, adds tilted colliders, drives
 * keyboard state and the camera, checks the controller's private candidate and ghost by
 * reflection, then commits pieces and verifies the authority's reply. Its finally block restores
 * the camera, bodies, bindings, keyboard and world snapshot.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.Rendering;
using PeakFortnite.Core;
namespace PeakFortnite.Runtime
{
    internal static class LabRampFloorPlacement
    {
        /// <summary>
        /// Reflection handles on BuilderController's private candidate spec and preview ghost, read
        /// by the local Preview function to compare what the controller would place against the
        /// expected cell.
        /// </summary>
        static readonly FieldInfo Candidate = AccessTools.Field(typeof(BuilderController), "_candidate");
        static readonly FieldInfo Preview = AccessTools.Field(typeof(BuilderController), "_preview");
        /// <summary>
        /// Shared status: null before any Start, "PENDING" while a lab run is active, then a PASS
        /// line from Run or a FAIL line from Observe. Profiled runs never set it.
        /// </summary>
        static string _result;

        internal static string Start(MonoBehaviour owner, BuildSession session, BuilderController controller)
        {
            LabAudioSilence.Validate();
            // The "PENDING" check rejects a second start while a run is active, but a finished run
            // (PASS or FAIL) may start again. Because && binds tighter than ||, the last clause
            // fails only when the session is in a room and not in offline mode.
            if (_result == "PENDING" || !Application.isBatchMode
                || UnityEngine.SceneManagement.SceneManager.GetActiveScene().name != "Airport"
                || !BuilderController.PlayerReady() || !session.Initialized || !session.Network.IsAuthority
                || controller.OwnsInput || Keyboard.current == null || MainCamera.instance == null
                || session.World.Pieces.Count != 0 || session.Network.InRoom && !Photon.Pun.PhotonNetwork.OfflineMode)
                throw new InvalidOperationException("A fresh private offline Airport with a ready player and lab keyboard is required");
            // Set before the coroutine starts, so that Probe reports the run as pending and an
            // overlapping Start throws.
            _result = "PENDING";
            owner.StartCoroutine(Observe(Run(session, controller)));
            return "STARTED native ramp and floor placement";
        }

        internal static string Probe() { return _result ?? "FAIL ramp and floor placement was not started"; }

        /// <summary>
        /// Steps the inner iterator by hand because a yield cannot sit inside a try that has a
        /// catch. An exception from MoveNext becomes the FAIL result and ends the loop instead of
        /// escaping into Unity's coroutine runner.
        /// </summary>
        static IEnumerator Observe(IEnumerator run)
        {
            using ((IDisposable)run)
            {
                while (true)
                {
                    try { if (!run.MoveNext()) break; }
                    catch (Exception exception) { _result = "FAIL native ramp and floor placement: " + exception.Message; break; }
                    // Forwards each nested yield value to Unity, so the frame waits inside Run and
                    // Commit still take effect.
                    yield return run.Current;
                }
            }
        }

        /// <summary>
        /// This is not an iterator, so its checks run at call time rather than on the first
        /// MoveNext. Unlike Start, it skips the scene and pending checks but requires a profile.
        /// Exceptions from the returned Run reach the caller directly.
        /// </summary>
        internal static IEnumerator RunGameplayProfile(BuildSession session, BuilderController controller, LabIslandProfile profile)
        {
            LabAudioSilence.Validate();
            if (profile == null || !Application.isBatchMode || !BuilderController.PlayerReady() || !session.Initialized
                || !session.Network.IsAuthority || controller.OwnsInput || Keyboard.current == null
                || MainCamera.instance == null || session.World.Pieces.Count != 0 || session.Network.InRoom && !Photon.Pun.PhotonNetwork.OfflineMode)
                throw new InvalidOperationException("Ramp and floor profiling requires an empty private offline building session with stowed tools and a lab keyboard");
            return Run(session, controller, profile);
        }

        /// <summary>
        /// With a null profile it runs 4 samples, one per heading, with four reticle checks per
        /// ramp and synchronous ticks. With a profile it runs 8 samples, all at heading 0, with two
        /// reticle checks and input sampled by real frames.
        /// </summary>
        static IEnumerator Run(BuildSession session, BuilderController controller, LabIslandProfile profile = null)
        {
            var keyboard = Keyboard.current;
            var player = Character.localCharacter;
            // Every ragdoll body's position and velocity is captured so the finally block can put
            // the player back exactly.
            var bodies = player.refs.ragdoll.GetComponentsInChildren<Rigidbody>(true);
            var positions = bodies.Select(body => body.position).ToArray();
            var velocities = bodies.Select(body => body.linearVelocity).ToArray();
            var startHead = player.Head;
            var camera = MainCamera.instance.transform;
            var cameraMovement = camera.GetComponent<MainCameraMovement>();
            var poseBefore = new Pose(camera.position, camera.rotation);
            bool cameraMovementEnabled = cameraMovement != null && cameraMovement.enabled, thirdPerson = ToolCameraRig.ThirdPersonEnabled;
            // Records which keys are held now, so the same keyboard state can be queued again on
            // exit.
            var keyboardState = new KeyboardState(keyboard.allKeys.Where(key => key.isPressed).Select(key => key.keyCode).ToArray());
            var building = InputSystem.actions.FindActionMap("FortniteBuilding", true);
            // Saved before the U/J/K overrides are applied, and reloaded in the finally block.
            string overrides = building.SaveBindingOverridesAsJson();
            var world = session.World;
            var before = world.Snapshot();
            int actor = session.Network.LocalActor;
            var basis = Vector3.zero;
            var orientation = Quaternion.identity;
            // The point that Voxel rotates local offsets around when applying a heading.
            var pivot = new Vector3(2.56f, 0f, 2.56f);
            string shot = "";
            int samples = profile == null ? 4 : 8;
            var hill = new GameObject[samples];
            BuildPlacementResult reply = null;
            string replyNotice = null;
            int replyCount = 0;
            int profiledPieceId = 0;
            GameplayAction appliedAction = 0;
            int checks = 0;
            // Handler for PlacementResultReceived. It keeps the latest reply, the session notice
            // at that moment and a running count. When the reply's piece id matches the profiled
            // id, it marks the applied action and clears the id, which is the signal Commit's
            // profile branch checks.
            void Acknowledged(BuildPlacementResult result)
            {
                reply = result; replyNotice = session.Notice; replyCount++;
                if (profiledPieceId != 0 && result.PieceId == profiledPieceId)
                {
                    profile.MarkGameplayAction(appliedAction);
                    profiledPieceId = 0;
                }
            }
            // Counts every check for the PASS summary. On failure the message adds the
            // controller's selection and placement reason, the host notice and the last reply.
            void Require(bool condition, string detail)
            {
                checks++;
                if (!condition) throw new InvalidOperationException(
                    string.Format("{0}. Selection={1}; preview={2}; ", detail, controller.SelectedKind, controller.PlacementReason)
                    + string.Format("host={0}; reply={1}/{2}; reply notice={3}", session.Notice, reply?.PieceId, reply?.Reason, replyNotice));
            }
            // Queues a full keyboard state in which only the given keys are down, processes it,
            // then ticks the controller at once. An empty array releases every key.
            void Press(Key[] pressed)
            {
                InputSystem.QueueStateEvent(keyboard, new KeyboardState(pressed));
                InputSystem.Update();
                controller.Tick();
            }
            // Shifts every body by the same offset so the starting head lands on target. For
            // example, a start head at (0,2,0) and a target of (10,3,0) move each body by
            // (10,1,0). SyncTransforms makes the following raycasts see the new positions.
            void Locate(Vector3 target)
            {
                for (int body = 0; body < bodies.Length; body++)
                {
                    bodies[body].position = positions[body] + target - startHead;
                    bodies[body].transform.position = bodies[body].position;
                    bodies[body].linearVelocity = Vector3.zero;
                }
                Physics.SyncTransforms();
            }
            // Over five passes it points the camera from the current camera position toward the
            // point, then lets the rig apply its shoulder offset. This lets the look direction
            // settle to where the shoulder camera actually ends up.
            void Present(Vector3 point)
            {
                var head = player.Head;
                for (int frame = 0; frame < 5; frame++)
                {
                    ToolCameraRig.Release();
                    ToolCameraRig.Tick(true, false);
                    camera.SetPositionAndRotation(player.Head, Quaternion.LookRotation(point - head));
                    ToolCameraRig.AfterVanillaCamera(cameraMovement);
                    head = camera.position;
                }
                Require(ToolCameraRig.IsActive, "Native shoulder camera did not engage");
            }
            // Maps ramp-local coordinates to world space by rotating them about the pivot and
            // adding the ramp cell's position. At heading 1 (90° yaw), local (2.56, y, 0) becomes
            // basis + (0, y, 2.56).
            Vector3 Voxel(float x, float y, float z) { return basis + (pivot + orientation * (new Vector3(x, y, z) - pivot)); }
            RaycastHit Strand(float z)
            {
                // The ray starts 5.84 up and travels 6.84 down, so it reaches local y = -1. It is
                // limited to terrain layers and ignores triggers.
                Require(Physics.Raycast(Voxel(2.4575999f, 5.84f, z), Vector3.down, out var contact, 6.84f, BuildSession.TerrainMask, QueryTriggerInteraction.Ignore),
                    "No physical surface below sample " + z);
                return contact;
            }
            Ray CameraRay() { return new Ray(camera.position, camera.forward); }
            // The selected kind, the candidate's kind and its cell must all match. The ghost must
            // then be valid, active, tagged as a preview, meshed and within 1 cm of the expected
            // cell's world position. It returns candidate.Copy() rather than the controller's live
            // field.
            PieceSpec Preview(PieceKind kind, GridCell expected)
            {
                var candidate = (PieceSpec)Candidate.GetValue(controller);
                var ghost = (GameObject)LabRampFloorPlacement.Preview.GetValue(controller);
                Require(controller.SelectedKind == kind && candidate?.Kind == kind && candidate.Cell == expected,
                    string.Format("Expected {0} at {1}, selected {2} at {3}", kind, expected, candidate?.Kind, candidate?.Cell));
                var tag = controller.PlacementValid && ghost != null && ghost.activeInHierarchy
                    ? ghost.GetComponent<BuildPieceTag>() : null;
                Require(tag != null && tag.Preview && ghost.GetComponent<MeshFilter>().sharedMesh != null
                    && Vector3.Distance(ghost.transform.position, session.Origin + PieceVisuals.CellPosition(expected)) < .01f,
                    "The real controller did not render a valid ghost at " + expected);
                return candidate.Copy();
            }
            // An IEnumerable so the caller can forward its frame waits. The next id, piece count,
            // reply count and material balance are read before any input, so the checks afterward
            // can demand exactly one new piece and one debit.
            IEnumerable Commit(PieceSpec expected, Vector3 target, bool grounded)
            {
                int nextId = world.Snapshot().NextId, startingCount = world.Pieces.Count, startingReplies = replyCount;
                int resources = world.EnsurePlayer(actor).Get(expected.Material);
                Present(target);
                if (profile == null)
                {
                    // Lab mode: K down, confirm Place is held, release, wait at least 5 ms of
                    // unscaled time, aim again, tick once more, then run one physics tick of the
                    // session synchronously.
                    Press(new[] { Key.K });
                    Require(BuildBindings.Held("Fortnite_Place"), "The lab keyboard did not activate Place");
                    Press(Array.Empty<Key>());
                    double eligible = Time.unscaledTimeAsDouble + .005;
                    do { yield return null; } while (Time.unscaledTimeAsDouble < eligible);
                    Present(target);
                    Press(Array.Empty<Key>());
                    session.FixedTick();
                }
                else
                {
                    bool ramp = expected.Kind == PieceKind.Ramp;
                    profile.Begin("ramp-floor");
                    try
                    {
                        yield return null;
                        // Always waits the full second of real time after the first frame, even if
                        // the reply arrives sooner.
                        double eligible = Time.realtimeSinceStartupAsDouble + 1d;
                        // Armed before the key-down, so a reply in any later frame is matched by
                        // Acknowledged.
                        profiledPieceId = nextId;
                        appliedAction = ramp ? GameplayAction.RampApplied : GameplayAction.FloorApplied;
                        // Each state change yields one frame, so the game's own update samples
                        // Place down and then Place up.
                        InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.K)); yield return null;
                        Require(BuildBindings.Held("Fortnite_Place"), "The native frame did not sample Place down");
                        profile.MarkGameplayAction(ramp ? GameplayAction.RampTap : GameplayAction.FloorTap);
                        InputSystem.QueueStateEvent(keyboard, default(KeyboardState)); yield return null;
                        Require(!BuildBindings.Held("Fortnite_Place"), "The native frame did not sample Place up");
                        while (Time.realtimeSinceStartupAsDouble < eligible) yield return null;
                        Require(profiledPieceId == 0, "The natural physics step did not acknowledge the placement");
                    }
                    finally
                    {
                        // Runs even when a check throws, so a late reply cannot mark an action for
                        // a piece that is no longer being profiled.
                        profiledPieceId = 0;
                        profile.End();
                    }
                }
                // The material must drop by exactly the placement cost. For example, 50 drops to
                // 40 when PlacementCost is 10.
                Require(world.Pieces.TryGetValue(nextId, out var committed) && committed.OwnerId == actor
                    && PieceGeometry.Matches(committed, expected, 0) && committed.Spec.Grounded == grounded
                    && world.Pieces.Count == startingCount + 1 && world.EnsurePlayer(actor).Get(expected.Material) == resources - world.Options.PlacementCost,
                    "Authority did not commit and debit exactly one piece matching the preview " + expected.Cell);
                // Exactly one new reply for this commit, with a positive request id, the new
                // piece's id and the preview's canonical slot.
                Require(replyCount == startingReplies + 1 && reply?.RequestId > 0 && reply.PieceId == nextId
                    && reply.Slot == PlacementInputState.CanonicalSlot(expected), "Host acknowledgement did not match the preview slot");
                Require(replyNotice == "Placed " + expected.Kind, "The matched builder acknowledgement did not report the placed shape");
                Require(session.Visuals.TryGetValue(nextId, out var visual)
                    && visual.GetComponent<MeshCollider>() is { enabled: true, sharedMesh: not null },
                    "The committed piece did not get source collision");
                // Makes the new collider visible to later raycasts, such as the floor reticle
                // aiming at this ramp.
                Physics.SyncTransforms();
            }

            try
            {
                Require(bodies.Length != 0 && cameraMovement != null, "Native camera or ragdoll is unavailable");
                // Disabled so that only Present and the tool rig move the camera during the run.
                cameraMovement.enabled = false;
                BuildBindings.GetAction("Fortnite_Ramp").ApplyBindingOverride("<Keyboard>/u");
                BuildBindings.GetAction("Fortnite_Floor").ApplyBindingOverride("<Keyboard>/j");
                BuildBindings.GetAction("Fortnite_Place").ApplyBindingOverride("<Keyboard>/k");
                session.PlacementResultReceived += Acknowledged;
                ToolCameraRig.ThirdPersonEnabled = true;
                controller.SetActive(true);
                Require(controller.Active, "The real builder did not equip");

                for (int sample = 0; sample < samples; sample++)
                {
                    // Ramp cells are spaced 4 apart in X. Sample 2 uses X = 188.
                    var rampCell = new GridCell(180 + sample * 4, 40, 180);
                    var above = new GridCell(rampCell.X, rampCell.Y + 1, rampCell.Z);
                    int heading = profile == null ? sample : 0;
                    orientation = Quaternion.Euler(0, heading * 90, 0);
                    var forward = orientation * Vector3.forward;
                    // The landing cell is one step forward and one level up from the ramp cell. At
                    // heading 1, forward rounds to (1, 0, 0), so its X is rampCell.X + 1.
                    var cell = new GridCell(rampCell.X + Mathf.RoundToInt(forward.x), rampCell.Y + 1, rampCell.Z + Mathf.RoundToInt(forward.z));
                    basis = session.Origin + PieceVisuals.CellPosition(rampCell);

                    // A thin box tilted 8° on the Map layer forms the approach. The Strand checks
                    // require that their rays hit exactly this collider.
                    hill[sample] = new GameObject("Lab ramp approach terrain") { layer = LayerMask.NameToLayer("Map") };
                    var slope = orientation * Quaternion.Euler(-8f, 0f, 0f);
                    // Drops the box 0.2, half its 0.4 thickness, along its tilted up axis, so its
                    // top face passes through the local point.
                    hill[sample].transform.SetPositionAndRotation(Voxel(2.56f, -.15f, -1f) - slope * Vector3.up * .2f, slope);
                    var collider = hill[sample].AddComponent<BoxCollider>();
                    collider.size = new Vector3(6.144f, .4f, 5.8f);
                    Locate(Voxel(2.4575999f, 1.7f, -.85f));
                    var high = Strand(-1.7f);
                    var low = Strand(1.024f);
                    // The sample at local z 1.024 must lie more than 0.3 higher than the one at
                    // -1.7, with a tilted normal (y below 0.995). This confirms the aim point is
                    // on real uneven ground.
                    Require(high.collider == collider && low.collider == collider && low.point.y - high.point.y > .3f
                        && low.normal.y < .995f, "The approach samples did not span the uneven terrain");
                    var point = low.point;

                    Present(point);
                    Require(BuildAimQuery.Physical(CameraRay(), player, session.Reach, out var reticle) && reticle.collider == collider,
                        "The ramp reticle did not physically hit the sloped terrain");
                    // U selects the ramp. The ghost must sit in rampCell with its rotation equal
                    // to the heading and be grounded.
                    Press(new[] { Key.U });
                    var ramp = Preview(PieceKind.Ramp, rampCell);
                    Require(ramp.Rotation == heading && ramp.Grounded, "Expected a forward ramp with native ground support at heading " + heading);
                    Press(Array.Empty<Key>());
                    foreach (var item in Commit(ramp, point, true)) yield return item;

                    Locate(Voxel(2.4575999f, 4.3008f, -.85f));
                    // Taken from the reply, which is the commit's acknowledgement that was just
                    // checked.
                    int rampId = reply.PieceId;
                    (float fraction, GridCell expected)[] contact = profile == null
                        ? new[] { (.26f, rampCell), (.44f, rampCell), (.56f, above), (.78f, above) } : new[] { (.26f, rampCell), (.78f, above) };
                    foreach (var (fraction, expected) in contact)
                    {
                        var target = Strand(5.12f * fraction);
                        Present(target.point);
                        Require(BuildAimQuery.Physical(CameraRay(), player, session.Reach, out var onRamp)
                            && onRamp.collider.GetComponentInParent<BuildPieceTag>()?.PieceId == rampId
                            && (onRamp.point.y - basis.y > 1.92f) == (expected == above),
                            "The floor reticle did not hit the intended half of the source ramp");
                        Press(new[] { Key.J });
                        Preview(PieceKind.Floor, expected);
                        Press(Array.Empty<Key>());
                    }

                    // Standing near the ramp's top, the player aims at open air ahead. With no
                    // physical hit, the controller must still offer a floor in the landing cell.
                    Locate(Voxel(2.4575999f, 4.79f, 3.2256f));
                    var sky = Voxel(2.4575999f, 4.3599997f, 7.2703996f);
                    Present(sky);
                    Require(!BuildAimQuery.Physical(CameraRay(), player, session.Reach, out _), "A solid blocked the reticle in the open-air landing lane");
                    Press(Array.Empty<Key>());
                    var floor = Preview(PieceKind.Floor, cell);
                    // The landing is not grounded, so the commit is accepted only with the ramp as
                    // support.
                    Require(!floor.Grounded && world.Options.RequireSupport, "The upper landing must rely on the ramp for structural support");
                    // Only the first lab sample on a real graphics device captures an image.
                    // Player renderers are hidden for the capture, and each one's earlier flag is
                    // restored afterward.
                    if (profile == null && sample == 0 && SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null)
                    {
                        var visibility = player.GetComponentsInChildren<Renderer>(true).Select(renderer => (renderer, renderer.forceRenderingOff)).ToArray();
                        try { foreach (var renderer in visibility) renderer.renderer.forceRenderingOff = true; shot = "\n" + LabSceneCapture.Run(null, "placement-ramp-floor-slope"); }
                        finally { foreach (var renderer in visibility) renderer.renderer.forceRenderingOff = renderer.forceRenderingOff; }
                    }
                    foreach (var item in Commit(floor, sky, false)) yield return item;
                }
                // Only lab runs write PASS. Profiled runs leave the shared result untouched.
                if (profile == null)
                    _result = "PASS native ramp and floor placement: " + checks + " checks. Four cardinal headings on an 8° controlled slope, "
                        + "16 low/high ramp-to-floor reticle samples around the contact boundary, and four ramps and four supported landing floors. " +
                        "Real keyboard actions, shoulder-camera ghosts, authoritative acknowledgements, exact material debits and source colliders verified." + shot;
            }
            finally
            {
                // Undoes every setup step, whether the run passed or threw. An exception thrown
                // here replaces any exception already propagating.
                session.PlacementResultReceived -= Acknowledged;
                controller.StowTools();
                ToolCameraRig.Release(); ToolCameraRig.ThirdPersonEnabled = thirdPerson;
                camera.SetPositionAndRotation(poseBefore.position, poseBefore.rotation);
                if (cameraMovement != null) cameraMovement.enabled = cameraMovementEnabled;
                for (int body = 0; body < bodies.Length; body++)
                {
                    bodies[body].position = positions[body]; bodies[body].transform.position = positions[body]; bodies[body].linearVelocity = velocities[body];
                }
                foreach (var mound in hill) if (mound != null) UnityEngine.Object.DestroyImmediate(mound);
                // The map is disabled before its saved overrides are reloaded, then enabled again.
                building.Disable(); building.LoadBindingOverridesFromJson(overrides); building.Enable();
                InputSystem.QueueStateEvent(keyboard, keyboardState); InputSystem.Update();
                // Keeps the current world clock instead of rewinding it to the snapshot's time.
                before.Now = world.Now;
                if (!world.ApplySnapshot(before, out var restored)) throw new InvalidOperationException("Could not restore the private world: " + restored);
                // Reconcile follows the restore, and SyncTransforms then makes the physics scene
                // match the restored world.
                session.Reconcile(); Physics.SyncTransforms();
            }
        }
    }
}
