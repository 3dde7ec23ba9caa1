/*
 * Runs an in-game lab check that fells a stock palm or willow with real pickaxe swings and then
 * takes a coconut through pickup, equip, crack and eat, reporting the outcome as a string. Start
 * checks its preconditions, sets the shared _result to "PENDING" and launches Run wrapped in
 * Observe on the owner's coroutine runner, while Probe reads _result at any time. Run fells the
 * tree and hands the coconut to CheckCoconutEquip; a failed step in either throws
 * InvalidOperationException, which Observe turns into a FAIL result. Both coroutines put back the
 * camera, tools, world, hunger, slot and spawned items in finally blocks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace PeakFortnite.Runtime;

internal static partial class LabPickaxeComparison
{
    /// <summary>
    /// Holds the one shared outcome: null before any start, "PENDING" while a run is in flight,
    /// then a PASS or FAIL line once Run finishes or throws.
    /// </summary>
    private static string _result;

    /// <summary>
    /// Throws rather than returning a failure, so precondition errors reach the caller at once
    /// instead of through Probe.
    /// </summary>
    internal static string Start(MonoBehaviour owner, BuildSession session, BuilderController controller,
        bool willow = false, bool coconutOnly = false)
    {
        LabAudioSilence.Validate();
        LabQuicksaveIsolation.Verify();
        var scene = SceneManager.GetActiveScene().name;
        // A pending run blocks a second start, and the world must hold no built pieces.
        if (_result == "PENDING"
            || !HarvestTreePresentation.IsIslandScene(scene)
            || !PhotonNetwork.OfflineMode || !session.Network.IsAuthority || !session.Initialized
            || !BuilderController.PlayerReady() || Keyboard.current == null || session.World.Pieces.Count > 0)
            throw new InvalidOperationException("Pickaxe comparison requires the private offline island and lab keyboard (scene: " + scene + ").");
        // Set before the coroutine begins, so an immediate Probe or a second Start already sees
        // the run as in flight.
        _result = "PENDING";
        owner.StartCoroutine(Observe(Run(owner, session, controller, willow, coconutOnly)));
        return "STARTED native island pickaxe comparison";
    }

    internal static string Probe() => _result ?? "FAIL native pickaxe comparison was not started";
    /// <summary>
    /// Steps the inner enumerator by hand because C# cannot yield inside a try that has a catch. An
    /// exception from MoveNext is recorded in _result and ends the loop, and the using disposes the
    /// iterator so Run's finally blocks still run if this coroutine is disposed early.
    /// </summary>
    private static IEnumerator Observe(IEnumerator run)
    {
        using ((IDisposable)run)
            while (true)
            {
                try
                {
                    if (!run.MoveNext())
                        break;
                }
                catch (Exception ex)
                {
                    _result = "FAIL native pickaxe comparison: " + ex;
                    break;
                }

                // Passes the inner yield instruction through so waits nested in Run still pause
                // Unity's scheduler.
                yield return run.Current;
            }
    }
    /// <summary>
    /// Fells one stock palm (or willow) with real pickaxe swings through the authoritative harvest
    /// path, then takes a released coconut through native pickup, equip, crack and eat. coconutOnly
    /// skips the felling and uses the nearest whole coconut; willows drop no coconuts.
    /// </summary>
    private static IEnumerator Run(MonoBehaviour owner, BuildSession session, BuilderController controller,
        bool willow, bool coconutOnly)
    {
        var scout = Character.localCharacter;
        var camera = MainCamera.instance.GetComponent<Camera>();
        // Captured so the finally block can put the camera back after the swing loop moves it.
        var cameraPose = new Pose(camera.transform.position, camera.transform.rotation);
        var world = session.World;
        // The snapshot lets the finally block stand the felled tree back up through Reconcile.
        var original = world.Snapshot();
        string felled = "none", capture = "none";
        Item coconut = null;
        // Returns the ground item nearest to the point that has a coconut presentation, is not an
        // edible half and lies within the radius, or null if none qualifies.
        Item GroundCoconut(Vector3 near, float radius) => Item.ALL_ITEMS.Where(item => item != null
                && item.itemState == ItemState.Ground && item.GetComponent<CoconutPresentation>() != null
                && !CoconutPresentation.IsEdibleHalf(item) && Vector3.Distance(item.transform.position, near) < radius)
            .OrderBy(item => Vector3.Distance(item.transform.position, near)).FirstOrDefault();
        try
        {
            if (!coconutOnly)
            {
                if (!LabPickaxeTree.TryFind(scout, willow, out var site) ||
                    !HarvestTreePresentation.TryIdentify(site.Hit, out var tree))
                    throw new InvalidOperationException("No stock " + (willow ? "willow" : "palm") + " trunk is within pickaxe reach of the scout.");
                controller.SelectPickaxe();
                yield return TimedWait(() => controller.PickaxeEquipped);
                // TimedWait gives up after three seconds without failing, so the equip has to be
                // checked again here.
                if (!controller.PickaxeEquipped) throw new InvalidOperationException("The native pickaxe did not equip.");
                // The view is held on the confirmed spot while the lab swing is held; every landed
                // swing is one authoritative harvest request against the tree.
                var deadline = Time.realtimeSinceStartup + 30f;
                // Each frame pins the camera to the site's rear pose before swinging; the loop
                // ends when the tree's health reaches zero or after 30 real seconds.
                while (world.RemainingTreeHealth(tree.Key) > 0 && Time.realtimeSinceStartup < deadline)
                {
                    camera.transform.SetPositionAndRotation(site.RearCamera.position, site.RearCamera.rotation);
                    controller.LabSwing();
                    yield return null;
                }
                // Checked again after the loop to tell a felled tree from a timeout.
                if (world.RemainingTreeHealth(tree.Key) > 0)
                    throw new InvalidOperationException("Pickaxe swings did not fell " + site.TreeName + " (health " + world.RemainingTreeHealth(tree.Key) + ").");
                felled = site.TreeName;
                controller.StowTools();
                if (!willow)
                {
                    // Released coconuts drop from their spawn spots beside the felled trunk.
                    var root = tree.Root.position;
                    // The lambda assigns coconut as a side effect; it waits up to three seconds
                    // for one within 15 units of the root whose rigidbody is no longer kinematic,
                    // and a null coconut after a timeout is caught below.
                    yield return TimedWait(() => (coconut = GroundCoconut(root, 15f)) != null && !coconut.rig.isKinematic);
                }
            }
            else coconut = GroundCoconut(scout.Center, 40f);
            if (!willow)
            {
                if (coconut == null) throw new InvalidOperationException("No whole stock coconut is available near the scout.");
                // A screenshot is taken only when a tree was felled in this run, and the callback
                // stores its path for the result line.
                var equip = CheckCoconutEquip(coconut, scout, camera, !coconutOnly, path => capture = path);
                // Driven by hand so its yields pass up through Run and its exceptions reach
                // Observe.
                using ((IDisposable)equip)
                    while (equip.MoveNext())
                        yield return equip.Current;
            }
            _result = "PASS native island pickaxe comparison: felled " + felled + ", coconut "
                + (willow ? "not applicable" : "picked up, equipped, cracked and eaten") + ", capture " + capture;
        }
        finally
        {
            // Runs on success, on an exception and on early disposal alike.
            controller.StowTools();
            camera.transform.SetPositionAndRotation(cameraPose.position, cameraPose.rotation);
            // The original world goes back only into the world it came from.
            if (world == session.World)
            {
                // Keeps the restored world at the current time instead of the time the snapshot
                // was taken.
                original.Now = world.Now;
                if (world.ApplySnapshot(original, out var error)) session.Reconcile();
                else Debug.LogWarning("Pickaxe comparison could not restore the world: " + error);
            }
        }
    }

    internal static UnityEngine.WaitUntil TimedWait(Func<bool> condition)
    {
        // The empty timeout handler means a timeout just resumes the coroutine, so every caller
        // must test the condition again.
        return new UnityEngine.WaitUntil(condition, TimeSpan.FromSeconds(3), delegate { });
    }

    /// <summary>
    /// Picks up the whole coconut into a free slot, checks the held prop, optionally captures it,
    /// drops it hard onto terrain to crack it, then picks up and eats a new half. slotOwned,
    /// equippedRoot and prior follow what the test holds, so the finally block can empty the slot,
    /// destroy the props and reset hunger whichever step fails.
    /// </summary>
    private static IEnumerator CheckCoconutEquip(Item coconut, Character scout, Camera camera, bool capture,
        Action<string> savedCapture)
    {
        var previousSlot = scout.refs.items.currentSelectedSlot;
        // Only slots with IDs below 3 are considered, and the first empty one is used.
        var slot = scout.player.itemSlots.FirstOrDefault(candidate => candidate.itemSlotID < 3 && candidate.IsEmpty());
        if (slot == null) throw new InvalidOperationException("Coconut pickup requires an empty native inventory slot.");
        var status = scout.refs.afflictions;
        var initialHunger = status.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hunger);
        GameObject equippedRoot = null;
        var slotOwned = false;
        // Items that exist before the test, used to tell apart the halves the crack spawns and to
        // limit cleanup to new items.
        var prior = Item.ALL_ITEMS.ToHashSet();
        var id = coconut.itemID;
        try
        {
            coconut.RequestPickup(scout.refs.view);
            // True only while the test's slot holds its item; the finally block empties the slot
            // only in that case.
            slotOwned = !slot.IsEmpty();
            if (!slotOwned) throw new InvalidOperationException("Fallen coconut could not be picked up through the native interaction.");
            scout.refs.items.EquipSlot(Optionable<byte>.Some(slot.itemSlotID));
            yield return new WaitForSecondsRealtime(0.7f);
            var equipped = scout.data.currentItem;
            // The held item must have the same item ID, use the presentation surface as its main
            // renderer and match the expected material prefix and scale.
            if (equipped == null || equipped.itemID != id || !equipped.TryGetComponent(out CoconutPresentation view)
                || equipped.mainRenderer != view.Surface
                || !view.Surface.sharedMaterial.name.StartsWith("MI_Whole_Coconut_NoShine", StringComparison.Ordinal)
                || !Mathf.Approximately(view.Surface.transform.localScale.x, 0.35f))
                throw new InvalidOperationException("Coconut did not return as the source held prop through native inventory equip.");
            equippedRoot = equipped.gameObject;
            if (capture)
            {
                var look = scout.data.lookValues;
                GameObject captureRoot = null;
                try
                {
                    // The look pitch is zeroed for the shot, keeping the yaw, and the finally
                    // block restores both.
                    scout.data.lookValues = new Vector2(look.x, 0);
                    yield return new WaitForSecondsRealtime(0.35f);
                    captureRoot = new GameObject("Private equipped coconut camera");
                    var studio = ChestValidationCapture.StudioCamera(captureRoot);
                    var eye = camera.transform.position;
                    var target = view.Surface.bounds.center - Vector3.up * 0.035f;
                    studio.fieldOfView = 58;
                    studio.transform.SetPositionAndRotation(eye, Quaternion.LookRotation(target - eye, Vector3.up));
                    LabSceneCapture.Run(studio, "held-coconut");
                    savedCapture(LabSceneCapture.LastPath);
                }
                finally
                {
                    scout.data.lookValues = look;
                    if (captureRoot != null) UnityEngine.Object.Destroy(captureRoot);
                }
            }
            var breakable = equipped.GetComponent<Breakable>();
            if (breakable == null || !breakable.breakOnCollision)
                throw new InvalidOperationException("The whole source coconut lost its native cracking behavior.");
            // Casts down up to 12 units onto terrain from a point 1.8 units to the camera's right
            // of the head and one unit up.
            if (!Physics.Raycast(scout.Head + camera.transform.right * 1.8f + Vector3.up, Vector3.down, out var ground, 12, HelperFunctions.terrainMapMask))
                throw new InvalidOperationException("The coconut test needs nearby stock terrain to crack a dropped fruit.");
            // Refreshed just before the drop, so only items spawned by the crack count as new.
            prior.UnionWith(Item.ALL_ITEMS);
            scout.refs.items.photonView.RPC("DropItemRpc", RpcTarget.All, 0f, slot.itemSlotID,
                ground.point + Vector3.up * 2f, Vector3.down * (breakable.minBreakVelocity + 3), Quaternion.identity, slot.data, false);
            // The dropped item no longer belongs to the slot or needs destroying as the held prop.
            slotOwned = false;
            equippedRoot = null;
            Item half = null;
            var crackDeadline = Time.realtimeSinceStartup + 3;
            // Polls each frame, for up to three seconds, for a new edible half lying on the
            // ground.
            while (half == null && Time.realtimeSinceStartup < crackDeadline)
            {
                half = Item.ALL_ITEMS.FirstOrDefault(item => item != null && !prior.Contains(item) && CoconutPresentation.IsEdibleHalf(item) && item.itemState == ItemState.Ground);
                if (half == null) yield return null;
            }
            if (half == null || !slot.IsEmpty())
                throw new InvalidOperationException("A native drop and terrain impact did not crack the whole fruit into edible halves.");
            var halfId = half.itemID;
            var eat = half.GetComponent<Action_RestoreHunger>();
            if (eat == null || !eat.OnCastFinished || eat.restorationAmount <= 0
                || !half.TryGetComponent(out CoconutPresentation halfView) || halfView.Surface != null)
                throw new InvalidOperationException("The stock edible half lost its nutrition, sound adapter, or separate visual.");
            // Half the restoration, capped at 0.05: 0.04 expects 0.02, so hunger must fall below
            // 0.58 from 0.6; 0.2 is capped at 0.05, so below 0.55.
            float expectedRecovery = Mathf.Min(0.05f, eat.restorationAmount * 0.5f);
            half.RequestPickup(scout.refs.view);
            slotOwned = !slot.IsEmpty();
            if (!slotOwned) throw new InvalidOperationException("Native pickup did not store the edible half.");
            scout.refs.items.EquipSlot(Optionable<byte>.Some(slot.itemSlotID));
            yield return new WaitForSecondsRealtime(0.7f);
            equipped = scout.data.currentItem;
            if (equipped == null || equipped.itemID != halfId || !equipped.TryGetComponent(out view))
                throw new InvalidOperationException("Native inventory did not equip the edible coconut half.");
            equippedRoot = equipped.gameObject;
            equipped.StartUsePrimary();
            var eating = view.EatPlayback;
            // Starting and then cancelling must leave the playback stopped and inactive and the
            // fruit still in the slot.
            equipped.CancelUsePrimary();
            if (eating == null || !eating.Stopped || eating.Active || slot.IsEmpty())
                throw new InvalidOperationException("A cancelled eat lost the fruit or left source audio scheduled.");
            // A fixed starting hunger makes the recovery measurable.
            status.SetStatus(CharacterAfflictions.STATUSTYPE.Hunger, 0.6f, true);
            equipped.StartUsePrimary();
            eating = view.EatPlayback;
            var audible = false;
            // Allows the longer of 5 seconds or twice the item's use time.
            var deadline = Time.realtimeSinceStartup + Mathf.Max(5, equipped.usingTimePrimary * 2);
            // Eating ends when the slot empties or the item is gone; ContinueUsePrimary is needed
            // on every frame to advance the use.
            while (!slot.IsEmpty() && equipped != null && Time.realtimeSinceStartup < deadline)
            {
                if (!audible && eating != null)
                    audible = FortniteCuePlayer.PlaybackSources(eating).Any(voice => voice.isPlaying && voice.timeSamples > 0
                        && voice.outputAudioMixerGroup != null);
                equipped.ContinueUsePrimary();
                yield return null;
            }
            if (!audible || !slot.IsEmpty() || status.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hunger) >= 0.6f - expectedRecovery)
                throw new InvalidOperationException("Coconut did not complete native consumption, restore nutrition and play the source audio.");
        }
        finally
        {
            // Puts hunger back to its value from before the test, whether it passed or failed.
            status.SetStatus(CharacterAfflictions.STATUSTYPE.Hunger, initialHunger, true);
            if (slotOwned && !slot.IsEmpty()) scout.player.EmptySlot(Optionable<byte>.Some(slot.itemSlotID), true);
            scout.refs.items.EquipSlot(previousSlot);
            if (equippedRoot != null) PhotonNetwork.Destroy(equippedRoot);
            // Copies the new coconuts and halves into an array before destroying them, so the
            // destroys do not run against the live query.
            foreach (var created in Item.ALL_ITEMS.Where(item => item != null && !prior.Contains(item) && (item.itemID == id || CoconutPresentation.IsEdibleHalf(item))).ToArray())
                if (created != null) PhotonNetwork.Destroy(created.gameObject);
        }
    }
}
