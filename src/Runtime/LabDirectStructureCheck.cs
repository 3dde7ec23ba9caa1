/*
 * Runs an in-game lab check in batch mode that drives the builder with synthetic keyboard state
 * and verifies that shape keys equip the blueprint directly from empty hands, the pickaxe and a
 * held native item. Start validates the environment, marks the result pending and launches Run
 * through Observe, which turns any thrown exception into a FAIL result, while Probe reports the
 * latest result text. Run snapshots the selected slot, the builder kind, the binding overrides,
 * the held keys and the simple-build setting, then runs a sequence of Press and Check steps. Its
 * finally block calls Restore to put those back whether the steps pass or throw.
 */
using System;
using System.Collections;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.SceneManagement;
using PeakFortnite.Core;
using Zorro.Core;

namespace PeakFortnite.Runtime;

internal static class LabDirectStructureCheck
{
    /// <summary>
    /// Null until a run starts, "PENDING" while one runs, then the PASS or FAIL text; a second
    /// Start is refused while it is pending.
    /// </summary>
    static string _result;

    internal static string Start(MonoBehaviour owner, BuildSession session, BuilderController controller)
    {
        LabAudioSilence.Validate();
        // An existing piece would break the final no-structure check, and the builder must not
        // already own input, so any of these conditions aborts before state changes.
        if (_result == "PENDING" || !Application.isBatchMode || !PhotonNetwork.OfflineMode ||
            SceneManager.GetActiveScene().name != "Airport" || !BuilderController.PlayerReady() ||
            !session.Initialized || !session.Network.IsAuthority || session.World.Pieces.Count != 0 ||
            controller.OwnsInput || Keyboard.current == null || !BuildBindings.EnsureRegistered())
            throw new InvalidOperationException("A fresh private offline Airport with stowed tools and a lab keyboard is required");
        _result = "PENDING";
        // Observe wraps Run so that an exception becomes a FAIL result instead of escaping into
        // the owner's coroutine runner.
        owner.StartCoroutine(Observe(Run(session, controller)));
        return "STARTED native direct shape selection";
    }

    /// <summary>
    /// Reports PENDING, PASS or FAIL text, or this failure if Start never ran.
    /// </summary>
    internal static string Probe() => _result ?? "FAIL direct shape selection was not started";

    static IEnumerator Observe(IEnumerator run)
    {
        // C# iterators implement IDisposable, so leaving this loop disposes Run and executes its
        // finally block and Restore.
        using var enumerator = (IDisposable)run;
        while (true)
        {
            // MoveNext sits in its own try because C# forbids a yield return inside a try that has
            // a catch clause.
            try { if (!run.MoveNext()) break; }
            catch (Exception error) { _result = "FAIL native direct shape selection: " + error.Message; break; }
            yield return run.Current;
        }
    }

    static IEnumerator Run(BuildSession session, BuilderController controller)
    {
        var checks = 0;

        var character = Character.localCharacter;
        var items = character.refs.items;
        var original = items.currentSelectedSlot;
        // Only slots below 3 qualify because the key, action and shape tables below have three
        // entries each.
        var empty = character.player.itemSlots.Where(slot => slot.IsEmpty() && slot.itemSlotID < 3).ToArray();
        if (empty.Length == 0 || !character.player.GetItemSlot(250).IsEmpty())
            throw new InvalidOperationException("Direct shape selection needs one free slot and no temporary item");
        var slot = empty[0];
        // The slot ID indexes all three tables; for example, slot 1 gives Digit2,
        // Fortnite_FloorAlternate and Floor.
        var alternate = new[] { Key.Digit1, Key.Digit2, Key.Digit3 }[slot.itemSlotID];
        var alternateAction = new[] { "Fortnite_WallAlternate", "Fortnite_FloorAlternate", "Fortnite_RampAlternate" }[slot.itemSlotID];
        var alternateShape = new[] { PieceKind.Wall, PieceKind.Floor, PieceKind.Ramp }[slot.itemSlotID];
        var nativeHotbar = CharacterInput.hotbarActions[slot.itemSlotID];
        // First throws if the hotbar action has no keyboard binding, and Observe reports that as a
        // FAIL.
        var nativeBinding = Enumerable.Range(0, nativeHotbar.bindings.Count)
            .First(index => nativeHotbar.bindings[index].path.StartsWith("<Keyboard>/", StringComparison.OrdinalIgnoreCase));
        // The private selected kind is read by reflection so Restore can write it back.
        var kindField = AccessTools.Field(typeof(BuilderController), "_kind");
        var originalKind = (PieceKind)kindField.GetValue(controller);
        var placementInput = (PlacementInputState)AccessTools.Field(typeof(BuilderController), "_placementInput").GetValue(controller);
        var keyboard = Keyboard.current;
        // Records the keys held right now so Restore can replay them after the synthetic events
        // have replaced the keyboard state.
        var keyboardState = new KeyboardState(keyboard.allKeys.Where(key => key.isPressed).Select(key => key.keyCode).ToArray());
        var actions = InputSystem.actions.FindActionMap("FortniteBuilding", true);
        var actionOverrides = actions.SaveBindingOverridesAsJson();
        var hotbarOverrides = nativeHotbar.SaveBindingOverridesAsJson();
        var simpleBuild = BuildBindings.SimpleBuildEnabled;
        // Lets Restore delete the preference again if it did not exist before the run.
        var hadSimpleBuildPreference = PlayerPrefs.HasKey("vellavan.peak.fortnitebuilding.simpleBuild");

        // Counts every check for the PASS message; on failure it appends the builder and slot
        // state to the error.
        void Check(bool condition, string message)
        {
            checks += 1;
            if (!condition) throw new InvalidOperationException(message + $". Blueprint={controller.Active}, pickaxe={controller.PickaxeEquipped}, " +
                $"selected={controller.SelectedKind}, native slot={items.currentSelectedSlot}, notice={session.Notice}");
        }
        // The queued state contains only the given keys, so Press() with no arguments releases
        // everything before the controller ticks.
        void Press(params Key[] keys)
        {
            InputSystem.QueueStateEvent(keyboard, new KeyboardState(keys));
            InputSystem.Update();
            controller.Tick();
        }
        // Releases after the check so the next press of the same key is a fresh edge.
        void Direct(Key key, PieceKind shape)
        {
            Press(key);
            Check(controller.Active && !controller.PickaxeEquipped && controller.SelectedKind == shape,
                $"{key} did not directly equip blueprint and select {shape}");
            Press();
        }

        GameObject pickup = null;
        try
        {
            BuildBindings.SimpleBuildEnabled = false;
            // Clearing overrides first means only the overrides set here apply: B toggles, K
            // places, and the native hotbar is pinned to the slot's digit, e.g. slot 2 gives
            // <Keyboard>/3, the same key as alternate.
            actions.RemoveAllBindingOverrides();
            BuildBindings.GetAction("Fortnite_ToggleBuild").ApplyBindingOverride("<Keyboard>/b");
            BuildBindings.GetAction("Fortnite_Place").ApplyBindingOverride("<Keyboard>/k");
            nativeHotbar.ApplyBindingOverride(nativeBinding, "<Keyboard>/" + (slot.itemSlotID + 1));

            items.EquipSlot(Optionable<byte>.None);
            // A real-time wait lets the native unequip finish before the empty-hand check.
            yield return new WaitForSecondsRealtime(0.3f);
            Check(character.data.currentItem == null, "The empty-hand setup did not stow native gear");
            foreach (var shortcut in new[] {
                    (Key.Z, PieceKind.Wall),
                    (Key.X, PieceKind.Floor),
                    (Key.C, PieceKind.Ramp),
                    (Key.V, PieceKind.Roof)
                })
            {
                Direct(shortcut.Item1, shortcut.Item2);
                // Stowing after each shortcut makes every shape key start from empty hands.
                controller.StowTools();
            }
            Press(alternate);
            // Outside building, the numeric alternate must register as held without opening the
            // blueprint.
            Check(!controller.Active && BuildBindings.Held(alternateAction), "Numeric alternate opened blueprint outside building");
            Press();
            Direct(Key.V, PieceKind.Roof);
            Press(alternate);
            Check(controller.Active && controller.SelectedKind == alternateShape, "Numeric alternate stopped choosing its shape while building");
            Press();
            controller.StowTools();
            controller.SelectPickaxe();
            Check(controller.PickaxeEquipped, "Test pickaxe did not equip");
            Press(Key.K);
            // K is still held from the pickaxe when C switches tools, so the builder must demand a
            // release before the held K can place.
            Press(Key.K, Key.C);
            Check(controller.Active && !controller.PickaxeEquipped && controller.SelectedKind == PieceKind.Ramp,
                "The ramp key did not take the hands from the pickaxe");
            Check(placementInput.RequiresRelease, "The previous tool's held placement key was not isolated");
            yield return new WaitForSecondsRealtime(0.12f);
            Press(Key.K);
            // Even after the wait and a fixed tick, the still-held K must not place a piece.
            session.FixedTick();
            Check(session.World.Pieces.Count == 0, "Direct shape selection reused the previous tool's held placement input");
            Press();
            Check(!placementInput.RequiresRelease, "Releasing the key did not arm subsequent placement");
            Press(Key.B);
            Check(!controller.Active && controller.PickaxeEquipped, "Toggling blueprint off did not return to the pickaxe");
            Press();
            controller.StowTools();
            yield return new WaitForSecondsRealtime(0.3f);

            // Searches loaded assets that belong to no scene, which selects prefabs rather than
            // live instances, by item ID.
            var prefab = Resources.FindObjectsOfTypeAll<Item>().FirstOrDefault(item => !item.gameObject.scene.IsValid() && item.itemID == 27);
            Check(prefab != null, "The native drink pickup prefab was unavailable");
            pickup = PhotonNetwork.Instantiate("0_Items/" + prefab.name, character.Center + Vector3.up, Quaternion.identity);
            yield return new WaitForSecondsRealtime(0.3f);
            var photonItem = pickup.GetComponent<Item>();
            photonItem.RequestPickup(character.refs.view);
            Check(!slot.IsEmpty() && slot.prefab.itemID == prefab.itemID, "The native pickup did not fill the test slot");
            // Cleared once the item is picked up, so Restore destroys the pickup only if an
            // earlier step failed.
            pickup = null;
            items.EquipSlot(Optionable<byte>.Some(slot.itemSlotID));
            yield return new WaitForSecondsRealtime(0.45f);
            Check(character.data.currentItem?.itemID == prefab.itemID, "The native item did not equip");
            // Keeps the slot's data reference so later checks can confirm the same instance
            // survives stow and restore.
            var nativeData = slot.data;

            // A live rebind of Ramp to U must make C inert and U select the ramp.
            BuildBindings.GetAction("Fortnite_Ramp").ApplyBindingOverride("<Keyboard>/u");
            Press(Key.C);
            Check(!controller.Active, "The old primary key still equipped blueprint after rebinding");
            Press();
            Direct(Key.U, PieceKind.Ramp);
            yield return new WaitForSecondsRealtime(0.3f);
            Check(character.data.currentItem == null && slot.data == nativeData,
                "Direct selection did not stow and retain the native item instance");
            controller.StowTools();
            yield return new WaitForSecondsRealtime(0.45f);
            Check(character.data.currentItem?.itemID == prefab.itemID && slot.data == nativeData,
                "Stowing blueprint did not restore the native item instance");

            controller.SelectPickaxe();
            Press();
            // With the pickaxe equipped, the digit goes to the native hotbar instead of the
            // builder.
            Press(alternate);
            Check(!controller.Active && !controller.PickaxeEquipped,
                "Numeric alternate superseded the native slot while the pickaxe was equipped");
            Press();
            yield return new WaitForSecondsRealtime(0.45f);
            Check(items.currentSelectedSlot.IsSome && items.currentSelectedSlot.Value == slot.itemSlotID &&
                character.data.currentItem?.itemID == prefab.itemID,
                "The native hotbar key did not return to the native item");

            BuildBindings.SimpleBuildEnabled = true;
            // With Simple Build on, neither the shape keys nor the alternate may open the
            // blueprint; only the B toggle may.
            foreach (var key in new[] { Key.Z, Key.X, Key.U, Key.V, alternate })
            {
                Press(key);
                Check(!controller.Active, key + " unexpectedly opened the Simple Build blueprint");
                Press();
            }
            Press(Key.B);
            Check(controller.Active, "The regular blueprint toggle did not open Simple Build");
            Press();
            // K was never pressed while placement was armed, so any piece here would come from
            // shape selection itself.
            Check(session.World.Pieces.Count == 0, "Selecting shapes created a structure");

            prefab = null;
            nativeData = null;
        }
        finally { Restore(); }
        // This is reached only after the finally block has already run Restore.
        _result = $"PASS native direct shape selection: {checks} checks. " +
            "Standard primary keys opened the blueprint from empty hands, pickaxe and native gear; live rebound worked; " +
            "numeric alternate returned to the native slot and still selected in the builder. Simple Build still used its own toggle and no structure was placed.";

        void Restore()
        {
            controller.StowTools();
            kindField.SetValue(controller, originalKind);
            if (pickup != null) PhotonNetwork.Destroy(pickup);
            // The equip is cleared before the test slot is emptied, and then the slot selected
            // before the run is re-equipped.
            items.EquipSlotRpc(-1, -1);
            items.currentSelectedSlot = Optionable<byte>.None;
            if (!slot.IsEmpty()) character.player.EmptySlot(Optionable<byte>.Some(slot.itemSlotID), true);
            items.EquipSlot(original);
            actions.Disable();
            actions.LoadBindingOverridesFromJson(actionOverrides);
            actions.Enable();
            nativeHotbar.LoadBindingOverridesFromJson(hotbarOverrides);
            BuildBindings.SimpleBuildEnabled = simpleBuild;
            if (!hadSimpleBuildPreference)
            {
                PlayerPrefs.DeleteKey("vellavan.peak.fortnitebuilding.simpleBuild");
                PlayerPrefs.Save();
            }
            // Replaying the snapshot leaves the keys that were held before the run in their
            // pressed state, instead of the released state left by the last Press.
            InputSystem.QueueStateEvent(keyboard, keyboardState);
            InputSystem.Update();
        }
    }
}
