/*
 * Fills every empty inventory slot, plus the held temporary slot 250, with real networked pickups
 * in a batch-mode offline Airport session, then checks the tool HUD layout and that the fourth
 * item survives tool and edit switches. Start checks the preconditions, marks the result PENDING
 * and runs Run through Observe, which turns any thrown exception into a FAIL string that Probe
 * reports. Run's finally block stows tools, resets any demo construction, restores the camera,
 * destroys a leftover pickup, empties the slots it filled and re-equips the slot that was selected
 * before.
 */
using System.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Photon.Pun;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using PeakFortnite.Core;

namespace PeakFortnite.Runtime;

internal static class LabHotbarInventoryCheck
{
    /// <summary>
    /// Null before the first run, "PENDING" while one is in flight, then PASS or FAIL text; being
    /// static, it lets Start refuse a second run while one is pending.
    /// </summary>
    private static string? _result;
    internal static string Start(MonoBehaviour owner, BuildSession session, BuilderController controller)
    {
        LabAudioSilence.Validate();
        // A PENDING result blocks overlapping runs; every other clause requires a batch, offline,
        // player-ready session in the Airport scene.
        if (_result == "PENDING" || !Application.isBatchMode || !PhotonNetwork.OfflineMode || !BuilderController.PlayerReady() ||
            SceneManager.GetActiveScene().name != "Airport") throw new InvalidOperationException("Private offline Airport required");
        _result = "PENDING";
        owner.StartCoroutine(Observe(Run(session, controller)));
        return "STARTED native four-item hotbar check";
    }
    /// <summary>
    /// Until Start has been called this returns a FAIL string rather than null.
    /// </summary>
    internal static string Probe() => _result ?? "FAIL hotbar check not started";

    /// <summary>
    /// Steps the inner coroutine by hand so an exception from any step becomes a FAIL result;
    /// yielded values pass through unchanged, so the real-time waits still apply.
    /// </summary>
    private static IEnumerator Observe(IEnumerator run)
    {
        // Disposing the inner iterator on exit runs Run's pending finally blocks if Observe itself
        // is disposed before Run completes.
        try
        {
            while (true)
            {
                // Only MoveNext sits in the try/catch, because C# forbids yield return inside a
                // try block that has a catch clause.
                try { if (!run.MoveNext()) break; }
                catch (Exception exception) { _result = "FAIL native four-item hotbar: " + exception; break; }
                yield return run.Current;
            }
        }
        finally { (run as IDisposable)?.Dispose(); }
    }
    /// <summary>
    /// Projects the four world corners to screen space and returns their bounding box, so scaled or
    /// rotated elements still give an axis-aligned rectangle.
    /// </summary>
    private static Rect ScreenRect(RectTransform rect, Camera? camera)
    {
        var corners = new Vector3[4];
        rect.GetWorldCorners(corners);
        // Starting at +infinity and -infinity lets the first corner set both bounds.
        var min = Vector2.one * float.PositiveInfinity;
        var max = Vector2.one * float.NegativeInfinity;
        foreach (var corner in corners)
        {
            var screen = RectTransformUtility.WorldToScreenPoint(camera, corner);
            min = Vector2.Min(min, screen);
            max = Vector2.Max(max, screen);
        }
        return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
    }
    private static IEnumerator Run(BuildSession session, BuilderController controller)
    {
        var owner = Character.localCharacter;
        var items = owner.refs.items;
        var previous = items.currentSelectedSlot;
        var temporary = owner.player.GetItemSlot(250);
        if (!temporary.IsEmpty()) throw new InvalidOperationException("An empty native temporary slot is required");
        // Only slots that are empty now are filled and later cleared; slot 250 goes last so the
        // final pickup lands in the held slot.
        var storageSlots = owner.player.itemSlots.Where(slot => slot.IsEmpty()).Concat(new[] { temporary }).ToArray();
        GameObject? pickup = null;
        bool construction = false;
        var camera = MainCamera.instance.transform;
        // The camera pose is saved before the try so the finally block can undo the move made for
        // the edit step.
        var cameraPosition = camera.position; var cameraRotation = camera.rotation;
        try
        {
            int checks = 0;
            ushort fourth = 0; ItemInstanceData? data = null;
            // Compares slot 250's item id and data reference with the snapshot taken after the
            // layout checks, so a replaced instance fails even when its id matches; each call adds
            // one check.
            void KeepFourth(string label)
            {
                checks++;
                if (temporary.IsEmpty() || temporary.prefab.itemID != fourth || data != temporary.data)
                    throw new InvalidOperationException(label + ": fourth item or instance data lost");
            }
            // Measured with tools stowed and the canvas rebuilt, this position of the first tool
            // slot is the baseline for the shift checks.
            controller.StowTools(); controller.UpdateHud(); Canvas.ForceUpdateCanvases();
            var canvasTransform = GUIManager.instance.hudCanvas.transform.Find("Fortnite tools - native PEAK HUD");
            var firstSlot = canvasTransform.GetComponentsInChildren<RectTransform>().First(t => t.name.StartsWith("Native tool slot ", StringComparison.Ordinal) && t.GetComponent<InventoryItemUI>() != null);
            var unshiftedLeft = ScreenRect(firstSlot, null).xMin;
            // Only item assets outside any scene with these ids, sorted by id so the pickup order
            // is fixed.
            var pickupItems = Resources.FindObjectsOfTypeAll<Item>().Where(i => !i.gameObject.scene.IsValid() && i.itemID is 27 or 32 or 90).OrderBy(i => i.itemID).ToArray();
            if (pickupItems.Length != 3) throw new InvalidOperationException("Native test pickups unavailable");
            for (int index = 0; index < storageSlots.Length; ++index)
            {
                // With three empty slots, indices 0 to 2 take pickupItems[0] to [2] and index 3
                // (slot 250) takes pickupItems[0] again.
                var pickupItem = index == storageSlots.Length - 1 ? pickupItems[0] : pickupItems[index % pickupItems.Length];
                // Tracked so the finally block destroys the networked object if the pickup fails
                // before the slot is filled.
                pickup = PhotonNetwork.Instantiate("0_Items/" + pickupItem.name, owner.Center + Vector3.up, Quaternion.identity);
                yield return new WaitForSecondsRealtime(0.3f);
                pickup.GetComponent<Item>().RequestPickup(owner.refs.view);
                if (storageSlots[index].IsEmpty() || storageSlots[index].prefab.itemID != pickupItem.itemID)
                    throw new InvalidOperationException("Native pickup failed to fill expected slot " + storageSlots[index].itemSlotID);
                // Cleared once the item sits in its slot, so cleanup doesn't destroy a picked-up
                // item.
                pickup = null;
                yield return new WaitForSecondsRealtime(0.6f);
            }
            // After filling, no regular slot may be empty, and slot 250 must be both filled and
            // selected.
            if (owner.player.itemSlots.Any(s => s.IsEmpty()) || temporary.IsEmpty() || items.currentSelectedSlot.IsNone || items.currentSelectedSlot.Value != 250)
                throw new InvalidOperationException("Three filled inventory slots and the fourth held item are required");
            yield return new WaitForSecondsRealtime(0.7f);

            controller.UpdateHud(); Canvas.ForceUpdateCanvases();
            var gui = GUIManager.instance;
            if (!gui.temporaryItem.gameObject.activeInHierarchy || !gui.temporaryItem.icon.enabled)
                throw new InvalidOperationException("Native fourth-slot icon is not displayed");
            var activeToolSlots = gui.hudCanvas.transform.Find("Fortnite tools - native PEAK HUD").GetComponentsInChildren<RectTransform>().Where(t => t.name.StartsWith("Native tool slot ", StringComparison.Ordinal) && t.gameObject.activeInHierarchy).ToArray();
            if (activeToolSlots.Length != 2) throw new InvalidOperationException("Both persistent tool icons must be displayed");
            // Overlay canvases need a null camera for screen projection; other render modes use
            // the canvas's world camera.
            var toolUiCamera = gui.hudCanvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : gui.hudCanvas.worldCamera;
            var nativeUi = gui.items.Concat(new[] { gui.temporaryItem, gui.backpack }).Where(v => v != null).Distinct().ToArray();
            // The check count in the PASS text starts from this capture.
            checks = 0; LabSceneCapture.WithHud("native-ui");
            checks++;
            var nativeToolLeft = ScreenRect(firstSlot, toolUiCamera).xMin;
            // The tool group must move at least 5 pixels left of its baseline; a baseline xMin of
            // 800 needs a value below 795.
            if (nativeToolLeft >= unshiftedLeft - 5) throw new InvalidOperationException("Tool group did not shift left for the fourth item");
            string? capture = null;
            foreach (var tool in activeToolSlots)
            {
                var rectangle = ScreenRect(tool, toolUiCamera);
                foreach (var piece in nativeUi)
                {
                    checks++;
                    var other = ScreenRect(piece.rectTransform, toolUiCamera);
                    // Each active tool rectangle is tested against every native inventory,
                    // temporary and backpack rectangle, and the error embeds the capture path.
                    if (rectangle.Overlaps(other)) throw new InvalidOperationException($"{tool.name} {rectangle} overlaps native {piece.name} {other}; capture={LabSceneCapture.LastPath}");
                }
                checks++;
                if (rectangle.xMin < 0 || rectangle.yMin < 0 || rectangle.xMax > Screen.width || rectangle.yMax > Screen.height) throw new InvalidOperationException("Tool icon outside native screen");
            }
            capture = LabSceneCapture.LastPath;
            // Snapshot of the held item that each later KeepFourth call compares against.
            fourth = temporary.prefab.itemID; data = temporary.data;

            controller.SelectPickaxe();
            yield return new WaitForSecondsRealtime(0.5f);
            KeepFourth("pickaxe");
            // While the pickaxe is active the character must hold nothing.
            if (owner.data.currentItem != null) throw new InvalidOperationException("Native fourth item still held while pickaxe active");
            controller.StowTools();
            yield return new WaitForSecondsRealtime(0.7f);
            KeepFourth("pickaxe stow");
            checks++;
            // Stowing must re-equip the fourth item and reselect slot 250.
            if (owner.data.currentItem?.itemID != fourth ||
                items.currentSelectedSlot.IsNone || items.currentSelectedSlot.Value != 250) throw new InvalidOperationException("Fourth item not restored after pickaxe");

            // construction is set right after the walls are built, so the finally block resets
            // them even if a later step throws.
            LabBuildingDemo.Walls(session, controller); construction = true; controller.StowTools();
            yield return new WaitForSecondsRealtime(0.5f);
            var anchor = session.World.Pieces.Values.First(p => p.Spec.Kind == PieceKind.Floor && p.Spec.Material == BuildMaterial.Brick);
            var editPosition = session.Origin + PieceVisuals.CellPosition(anchor.Spec.Cell);
            // Keeps the brick floor cell's depth but uses the head's x and y, then puts the camera
            // 1.5 units toward -z facing +z.
            editPosition.x = owner.Head.x; editPosition.y = owner.Head.y;
            camera.SetPositionAndRotation(editPosition - Vector3.forward * 1.5f, Quaternion.identity);
            controller.LabBeginEdit();
            KeepFourth("edit entry");
            checks++;
            if (!controller.Editing || !controller.Active || owner.data.currentItem != null) throw new InvalidOperationException("Fourth-item edit did not switch to blueprint");
            controller.CancelEdit(true, false);
            yield return new WaitForSecondsRealtime(0.7f);
            KeepFourth("edit cancel");
            checks++;
            if (controller.Active ||
                owner.data.currentItem?.itemID != fourth || items.currentSelectedSlot.IsNone || items.currentSelectedSlot.Value != 250)
                throw new InvalidOperationException("Fourth item not restored after editing");

            // Instance ids of every loaded Item before selecting slot 0, so the dropped item can
            // be told apart as new.
            var prior = UnityEngine.Object.FindObjectsByType<Item>(FindObjectsSortMode.None).Select(i => i.GetInstanceID()).ToHashSet();
            var inventorySlot = new ToolInventorySlot();
            if (!inventorySlot.TryEnter(out var error)) throw new InvalidOperationException(error);
            inventorySlot.Restore(0);
            yield return new WaitForSecondsRealtime(0.7f);
            var newItems = UnityEngine.Object.FindObjectsByType<Item>(FindObjectsSortMode.None).Where(i => i.itemID == fourth && !prior.Contains(i.GetInstanceID())).ToArray();
            checks++;
            // Selecting native slot 0 must empty slot 250 and leave exactly one new Item with the
            // fourth item's id in the world.
            if (!temporary.IsEmpty() || items.currentSelectedSlot.IsNone || items.currentSelectedSlot.Value != 0 || newItems.Length != 1)
                throw new InvalidOperationException("Explicit native-slot selection did not preserve normal fourth-item dropping: empty=" +
                    temporary.IsEmpty() + " selected=" + items.currentSelectedSlot + " newItems=" + newItems.Length);
            // The dropped item is handed to pickup so the finally block destroys it.
            pickup = newItems[0].gameObject;
            controller.UpdateHud(); Canvas.ForceUpdateCanvases();
            checks++;
            var emptyToolLeft = ScreenRect(firstSlot, toolUiCamera).xMin;
            // After the fourth slot empties, the tool group must return to within 1 pixel of its
            // baseline.
            if (Mathf.Abs(emptyToolLeft - unshiftedLeft) > 1) throw new InvalidOperationException("Tool group did not return after the fourth slot emptied");
            _result = "PASS native four-item hotbar: " + checks + " checks; actual pickups fill all three inventory slots plus held temporary slot250; both tool icons shift left, remain on-screen and clear of native inventory/backpack/fourth slot, then return when empty; fourth item and its instance data survive pickaxe/edit entry and cancellation, native equip restores slot250; explicit native-slot selection still drops it normally; " + capture;
        }
        finally
        {
            controller.StowTools();
            if (construction) LabBuildingDemo.Reset(session);
            camera.SetPositionAndRotation(cameraPosition, cameraRotation);
            if (pickup != null) PhotonNetwork.Destroy(pickup);
            // Selection is cleared before the filled slots are emptied, and the selection saved at
            // the start is equipped last.
            items.EquipSlotRpc(-1, -1); items.currentSelectedSlot = Zorro.Core.Optionable<byte>.None;
            foreach (var slot in storageSlots) owner.player.EmptySlot(Zorro.Core.Optionable<byte>.Some(slot.itemSlotID), true);
            items.EquipSlot(previous);
        }
    }
}
