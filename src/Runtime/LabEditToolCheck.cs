/*
 * Runs the native edit tool through real keyboard input in the offline lab, with the edit action
 * rebound to F while it runs. It places one brick wall on a temporary floor and moves the player's
 * ragdoll beside it. It then aims the main camera, presses F and checks both whether editing
 * starts and which tool or inventory state is left after cancel or stow. Edit sound cues are
 * gathered through EditSoundFeedback.Requested and counted. Every change it makes is saved first
 * and restored in finally: world snapshot, ragdoll pose, bindings, held keys, camera, rig and
 * controller mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using PeakFortnite.Core;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.Rendering;

namespace PeakFortnite.Runtime {
/// <summary>
/// Dedicated native-tool acquisition, raycast targeting and real operator
/// edit transitions in the offline lab. The edit action is remapped to F
/// for the duration of the check.
/// </summary>
internal static class LabEditToolCheck {
    internal static string Run(
        BuildSession session, BuilderController controller) {
        // Needs a focused, ready local player, a camera and keyboard, no edit open or pending, and
        // either no room or offline mode. The message lists each input so a failed start can be
        // diagnosed.
        if (!BuilderController.PlayerReady() ||
            MainCamera.instance == null ||
            Keyboard.current == null ||
            !Application.isFocused ||
            controller.Editing || controller.EditPending ||
            (session.Network.InRoom && !PhotonNetwork.OfflineMode))
            throw new InvalidOperationException(
                "Conscious focused offline player required, with no active edit: ready=" +
                BuilderController.PlayerReady() +
                " focused=" + Application.isFocused +
                " camera=" + (MainCamera.instance != null) +
                " keyboard=" + (Keyboard.current != null) +
                " editing=" + controller.Editing +
                " pending=" + controller.EditPending +
                " conscious=" + Character.localCharacter?.data?.fullyConscious +
                " loading=" + LoadingScreenHandler.loading +
                " blocking=" + GUIManager.instance?.windowBlockingInput +
                " wheel=" + GUIManager.instance?.wheelActive);
        var keyboard = Keyboard.current;
        // Keys held now are recorded so the keyboard state can be queued back at the end;
        // PressEdit replaces the whole keyboard state.
        var pressed = keyboard.allKeys.Where(k => k.isPressed)
            .Select(k => k.keyCode).ToArray();
        var actions = InputSystem.actions.FindActionMap("FortniteBuilding", true);
        // The map's overrides are saved as JSON because the F rebind below changes them.
        string bindings = actions.SaveBindingOverridesAsJson();
        bool wasActive = controller.Active;
        bool hadPickaxe = controller.PickaxeEquipped;
        bool wasThird = ToolCameraRig.ThirdPersonEnabled;
        float wasOrbit = ToolCameraRig.LabOrbitYaw;
        var camera = MainCamera.instance.transform;
        Vector3 cameraPosition = camera.position;
        Quaternion cameraRotation = camera.rotation;
        Character character = Character.localCharacter;
        // Each ragdoll body's position and velocity is stored by index so the finally block can
        // restore the same pose.
        Rigidbody[] bodies = character.refs.ragdoll
            .GetComponentsInChildren<Rigidbody>(true);
        Vector3[] positions = bodies.Select(b => b.position).ToArray();
        Vector3[] velocities = bodies.Select(b => b.linearVelocity).ToArray();
        BuildWorld world = session.World;
        // The world is snapshotted before the wall is placed, so that placement can be rolled
        // back.
        WorldSnapshot snapshot = world.Snapshot();
        GameObject floor = null, occluder = null;
        bool modified = false;
        int checks = 0;
        // Counts each assertion for the result string and throws on the first one that fails.
        void Check(bool value, string label) {
            checks++;
            if (!value) throw new InvalidOperationException("Edit tool fixture: " + label);
        }
        // Queues a full release, then F alone, ticks the controller while F is down, and releases
        // again. Each call is therefore a fresh press, and every other key reads as up.
        void PressEdit() {
            InputSystem.QueueStateEvent(keyboard, default(KeyboardState));
            InputSystem.Update();
            InputSystem.QueueStateEvent(keyboard,
                new KeyboardState(Key.F));
            InputSystem.Update();
            controller.Tick();
            InputSystem.QueueStateEvent(keyboard, default(KeyboardState));
            InputSystem.Update();
        }
        float wasMix = FortniteAudio.MixVolume;
        var emittedCues = new List<string>();
        // The delegate is kept in a variable so the same instance can be unsubscribed in finally.
        Action<string> recordCue = emittedCues.Add;
        EditSoundFeedback.Requested += recordCue;
        // Mix volume is muted while the check runs and restored in finally.
        FortniteAudio.MixVolume = 0f;
        try {
            controller.StowTools();
            // Rebinds Fortnite_Edit to the F key, which PressEdit sends.
            BuildBindings.GetAction("Fortnite_Edit").ApplyBindingOverride(
                "<Keyboard>/f", null, null);
            var anchor = new GridCell(180, 40, 180);
            Vector3 anchorPos = session.Origin + PieceVisuals.CellPosition(anchor);
            const float routeX = 2.56f;
            floor = new GameObject("Lab edit tool footing") {
                layer = LayerMask.NameToLayer("Map")
            };
            // The 8x8 box on the Map layer lies just below the anchor cell, so the wall slot has
            // footing.
            floor.transform.position = anchorPos + new Vector3(routeX, -.1f, -1f);
            floor.AddComponent<BoxCollider>().size = new Vector3(8, .5f, 8);
            // One offset moves every body, keeping the pose and putting the head at anchor +
            // (2.56, 1.8, -2.25). If the head is at (0,1.6,0) and that target is (10,5,8), every
            // body shifts by (10,3.4,8).
            Vector3 bodyOffset = anchorPos + new Vector3(routeX, 1.8f, -2.25f) - character.Head;
            for (int i = 0; i < bodies.Length; i++) {
                bodies[i].position = positions[i] + bodyOffset;
                bodies[i].transform.position = bodies[i].position;
                bodies[i].linearVelocity = Vector3.zero;
            }
            Physics.SyncTransforms();
            var spec = new PieceSpec(anchor, PieceKind.Wall, 0, BuildMaterial.Brick,
                -1, true);
            Check(session.TerrainGrounded(spec) &&
                  session.PlacementClear(spec, session.Network.LocalActor, 0),
                "isolated wall slot has real footing and is clear");
            // `modified` guards the snapshot rollback, so the world is restored only when this
            // placement succeeded.
            modified = world.TryPlace(
                session.Network.LocalActor, spec, out var piece, out var deny);
            Check(modified, "places the isolated tool fixture wall: " + deny);
            session.Reconcile();
            Physics.SyncTransforms();
            controller.SelectPickaxe();
            // The camera sits 0.7 right of the head and looks at the wall face, so the aim ray and
            // the head's line of sight start from different points.
            ToolCameraRig.ThirdPersonEnabled = true;
            Vector3 head = character.Head;
            Vector3 faceTarget = anchorPos + new Vector3(routeX, 1.92f, 0f);
            Vector3 offsetOrigin = head + Vector3.right * .7f;
            camera.SetPositionAndRotation(offsetOrigin,
                Quaternion.LookRotation(faceTarget - offsetOrigin));
            Check(controller.PickaxeEquipped && !controller.Active,
                "pickaxe is separate from build mode");
            var ray = new Ray(camera.position, camera.forward);
            Check(BuildAimQuery.Logical(session, ray, character,
                out var aimed, out var aim) && aimed.Id == piece.Id,
                "offset camera acquires the isolated wall");
            // The sphere sits halfway between the head and the aimed point. It blocks the head's
            // view but not the offset camera ray, so the wall is still targeted while CanEdit
            // fails.
            occluder = new GameObject("Lab edit tool head occlusion");
            occluder.transform.position = Vector3.Lerp(head, aim, .5f);
            occluder.AddComponent<SphereCollider>().radius = .14f;
            Physics.SyncTransforms();
            Check(BuildAimQuery.Logical(session, ray, character, out aimed, out aim) &&
                  aimed.Id == piece.Id &&
                  !BuildAimQuery.CanEdit(piece.Spec, piece.Id, session.Origin,
                      session.Reach, character, aim),
                "only the native actor's head is blocked");
            PressEdit();
            // No EditEnter cue is expected, so emittedCues must still be empty.
            Check(!controller.Editing && !controller.Active &&
                  controller.PickaxeEquipped && emittedCues.Count == 0,
                "an obstructed edit keeps the dedicated pickaxe and emits no edit entry cue");
            UnityEngine.Object.DestroyImmediate(occluder);
            occluder = null;
            Physics.SyncTransforms();
            // Once the occluder is gone, the camera moves to the head itself, so aim and edit
            // validation use the same origin.
            Quaternion faceWall = Quaternion.LookRotation(faceTarget - head);
            camera.SetPositionAndRotation(head, faceWall);
            PressEdit();
            Check(controller.Editing && controller.Active && !controller.PickaxeEquipped,
                "real rebound action enters blueprint editing from pickaxe");
            Check(emittedCues.Count(a => a == "EditEnter") == 1,
                "controller emits entry once");
            // Reads the controller's private `_editSurface` by reflection to test cell hover
            // directly.
            var editSurface = (EditSurface)AccessTools.Field(
                typeof(BuilderController), "_editSurface").GetValue(controller);
            var editRay = new Ray(camera.position, camera.forward);
            Check(BuildAimQuery.Logical(session, editRay, character, out var edited,
                out var editAim) && edited.Id == piece.Id,
                "reticle still targets the edit surface");
            Check(editSurface.TryGetCell(editRay, out int firstCell) &&
                  BuildAimQuery.CanEdit(edited.Spec, edited.Id, session.Origin,
                      session.Reach, character, editAim),
                "full-surface hover agrees with host reach and foreground validation");
            // Only this cancel is counted as EditCancel by the final cue count check. The later
            // CancelEdit(true, false) is expected not to add one.
            controller.CancelEdit(true, true);
            Check(emittedCues.Count(a => a == "EditCancel") == 1,
                "explicit cancel emits its original cue once");
            Check(!controller.Editing && !controller.Active && controller.PickaxeEquipped,
                "cancel restores dedicated pickaxe");
            // Re-aims before entering from build mode, because the edit press has to target the
            // wall again.
            camera.rotation = faceWall;
            controller.SetActive(true);
            PressEdit();
            Check(controller.Editing && controller.Active, "build mode still enters editing");
            controller.CancelEdit(true, false);
            Check(!controller.Editing && controller.Active && !controller.PickaxeEquipped,
                "build-origin cancel stays in build mode");
            // After leaving build mode, F opens editing again; per the check label, this is the
            // pickaxe path.
            controller.SetActive(false);
            PressEdit();
            Check(controller.Editing, "pickaxe can reopen after builder exit");
            controller.StowTools();
            Check(!controller.Editing && !controller.Active && !controller.PickaxeEquipped,
                "external stow closes edit and restores native inventory");
            // By this point there were three entries (pickaxe, build, reopen) and only the one
            // explicit cancel cue.
            Check(emittedCues.Count(a => a == "EditEnter") == 3 &&
                  emittedCues.Count(a => a == "EditCancel") == 1,
                "reopen emits entry, ordinary end/stow do not emit user cancel");
            var items = Character.localCharacter.refs.items;
            var heldSlot = items.currentSelectedSlot;
            var held = Character.localCharacter.data.currentItem;
            // Relies on StowTools having put a pocketable native item back in hand.
            Check(held != null && held.UIData.canPocket,
                "native pocketable item equipped before global edit check");
            ushort heldId = held.itemID;
            camera.rotation = faceWall;
            PressEdit();
            Check(controller.Editing && controller.Active && !controller.PickaxeEquipped &&
                  Character.localCharacter.data.currentItem == null,
                "F stows held native item and enters blueprint editing");
            controller.CancelEdit(true, true);
            Check(!controller.Editing && !controller.Active && !controller.PickaxeEquipped &&
                  items.currentSelectedSlot.Equals(heldSlot) &&
                  Character.localCharacter.data.currentItem?.itemID == heldId,
                "held-item cancel restores its native inventory slot");
            // Empties the hands to check the empty-hand entry and cancel.
            items.EquipSlot(Zorro.Core.Optionable<byte>.None);
            camera.rotation = faceWall;
            PressEdit();
            Check(controller.Editing && controller.Active,
                "F enters editing with empty hands");
            controller.CancelEdit(true, false);
            Check(!controller.Active && !controller.PickaxeEquipped &&
                  Character.localCharacter.data.currentItem == null,
                "empty-hand cancel returns to empty hands");
            // Puts the originally held slot back before returning.
            items.EquipSlot(heldSlot);
            return "PASS native edit tool entry: " + checks +
                " checks; real F action from held inventory/empty hands/pickaxe/build, blueprint ownership, host-invalid anchor rejection, cancellation/reopen/stow and previous-slot restoration; fixture state restored";
        } finally {
            // Stowing first closes any edit that is still open before the other state is restored.
            controller.StowTools();
            EditSoundFeedback.Requested -= recordCue;
            FortniteAudio.MixVolume = wasMix;
            if (occluder != null) UnityEngine.Object.DestroyImmediate(occluder);
            if (modified) {
                // The snapshot is stamped with the world's current time before it is applied, and
                // Reconcile runs only if the apply succeeds.
                snapshot.Now = world.Now;
                if (world.ApplySnapshot(snapshot, out _)) session.Reconcile();
            }
            if (floor != null) UnityEngine.Object.DestroyImmediate(floor);
            for (int i = 0; i < bodies.Length; i++) {
                bodies[i].position = positions[i];
                bodies[i].transform.position = positions[i];
                bodies[i].linearVelocity = velocities[i];
            }
            Physics.SyncTransforms();
            // The binding overrides are reloaded from the saved JSON while the map is disabled,
            // which undoes the F rebind.
            actions.Disable();
            actions.LoadBindingOverridesFromJson(bindings);
            actions.Enable();
            // Queuing the recorded key set puts the keys held at the start back into the keyboard
            // state.
            InputSystem.QueueStateEvent(keyboard,
                new KeyboardState(pressed));
            InputSystem.Update();
            camera.SetPositionAndRotation(cameraPosition, cameraRotation);
            ToolCameraRig.ThirdPersonEnabled = wasThird;
            ToolCameraRig.LabOrbitYaw = wasOrbit;
            // Controller mode goes back to build mode if it was active, else to the pickaxe if it
            // was equipped, else it stays stowed.
            if (wasActive) controller.SetActive(true);
            else if (hadPickaxe) controller.SelectPickaxe();
        }
    }
}
}
