/*
 * Runs an offline batch-mode check of a Slap Berry presentation attached to a native item and
 * reports the outcome as a PASS or FAIL string held in a static field. Start guards the
 * environment, marks the result as pending and runs Run inside Observe, which turns any exception
 * into a FAIL string; Probe reads that string. Run spawns native items, checks their ground,
 * cooked and held looks with CheckSurface, measures palm distance, and takes optional captures. It
 * then cancels one primary use, completes a second, and waits for stamina to expire into
 * drowsiness. Check is the one failure path: a false condition throws, which ends Run, and Run's
 * finally block restores the slot, camera, look, afflictions and statuses, and destroys the
 * spawned objects.
 */
using System;
using System.Collections;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Animations.Rigging;
using Peak.Afflictions;
using Photon.Pun;
using Zorro.Core;

namespace PeakFortnite.Runtime;

/// <summary>
/// Headless-only native proof of the Slap Berry's item identity, Object/ItemState presentation,
/// native pickup collider, cook tint, Cursed Luggage variant isolation, 3.00 second primary cast, original cue phase,
/// immediate hunger and Infinite Stamina/Drowsiness lifecycle, and cancellation before the bite.
/// </summary>
internal static class LabSlapBerryCheck
{
    /// <summary>
    /// Reads the private lastTimePlayed field of an SFX_Instance, so the run can show the stock use
    /// sound kept its timestamp through the completed cast.
    /// </summary>
    private static readonly AccessTools.FieldRef<SFX_Instance, float> LastPlayed = AccessTools.FieldRefAccess<SFX_Instance, float>("lastTimePlayed");
    /// <summary>
    /// Null before any run, "PENDING" while Run is in progress, then the PASS or FAIL text.
    /// </summary>
    private static string? _result;

    internal static string Start(MonoBehaviour owner)
    {
        // Audio silence is validated here before starting and again just before a PASS is written.
        LabAudioSilence.Validate();
        // The PENDING test rejects a second start while a run is active; a finished run, passed or
        // failed, can be started again.
        if (!Application.isBatchMode || !PhotonNetwork.OfflineMode || Character.localCharacter == null || _result == "PENDING")
        {
            throw new InvalidOperationException("The Slap Berry check requires private native offline PEAK.");
        }

        _result = "PENDING";
        owner.StartCoroutine(Observe(Run()));
        return "STARTED native Slap Berry presentation and Big Lollipop use";
    }

    /// <summary>
    /// Returns the latest status string without blocking, so a caller can poll it while the
    /// coroutine runs.
    /// </summary>
    internal static string Probe() => _result ?? "FAIL native Slap Berry check has not started";

    private static IEnumerator Observe(IEnumerator run)
    {
        // The using disposes Run when this loop ends or Observe itself is disposed, so a suspended
        // Run still executes its finally cleanup.
        using (run as IDisposable)
        {
            while (true)
            {
                // C# does not allow a yield inside a try that has a catch, so only MoveNext is
                // guarded and the yield sits after it; the caught exception text, stack included,
                // becomes the FAIL result.
                try
                {
                    if (!run.MoveNext()) break;
                }
                catch (Exception error)
                {
                    _result = "FAIL native Slap Berry: " + error;
                    break;
                }

                // Forwards whatever Run yielded, such as null or a realtime wait, so Unity applies
                // that wait to this outer coroutine.
                yield return run.Current;
            }
        }
    }

    private static void Check(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }

    /// <summary>
    /// Checks, in order: ID 44 and the expected state, the presentation's Surface being the item's
    /// main renderer, the loose cube being forced off, the Surface mesh, and at least two enabled
    /// colliders that map back to this item. It then checks the three texture maps and a uniform
    /// 1.2 scale, and returns the presentation for later steps.
    /// </summary>
    private static SlapBerryPresentation CheckSurface(Item item, ItemState state)
    {
        var presentation = item.GetComponent<SlapBerryPresentation>();
        // Transform.Find returns null for a missing child, so a missing cube throws a
        // NullReferenceException, which Observe reports as a FAIL.
        var loose = item.transform.Find("Lollipop/Cube").GetComponent<MeshRenderer>();
        Check(item.itemID == 44 && item.itemState == state && presentation != null && presentation.Surface == item.mainRenderer
            && loose.forceRenderingOff && presentation.Surface.GetComponent<MeshFilter>().sharedMesh.name == "SM_SpicyBerry"
            && item.colliders.Length > 1 && item.colliders.All(collider => collider.enabled && Item.TryGetItemFromCollider(collider, out var owner) && owner == item),
            $"Base presentation or native collider registration differs in {state}.");

        // The same shared material is read for every state, so the cooked tint must come from a
        // property block rather than this material.
        var material = presentation.Surface.sharedMaterial;
        var diffuse = material.GetTexture("_BaseMap");
        var normal = material.GetTexture("_BumpMap");
        var specular = material.GetTexture("_SpecGlossMap");
        Check(IsSourceMap(diffuse, "T_Gadget_Spicy_Berries_D") && IsSourceMap(normal, "T_SpicyBerry_N") && IsSourceMap(specular, "T_SpicyBerry_S"),
            $"Slap Berry {state} texture bindings differ: diffuse {DescribeMap(diffuse)}, normal {DescribeMap(normal)}, specular {DescribeMap(specular)}.");

        var scale = presentation.Surface.transform.localScale;
        // Compares squared distance, so 0.000001 allows about 0.001 of total deviation; for
        // example, 1.2 on two axes and 1.2005 on the third gives 2.5e-7 and passes.
        Check((scale - Vector3.one * 1.2f).sqrMagnitude < 0.000001f, $"Slap Berry {state} scale is {scale:F3}, expected uniformly {1.2f:F3}.");
        return presentation;
    }

    /// <summary>
    /// The name check is an ordinal prefix match, so an exact 512 by 512 texture whose name starts
    /// with the expected text passes whatever follows it.
    /// </summary>
    private static bool IsSourceMap(Texture? texture, string name) => texture != null && texture.width == 512 && texture.height == 512 && texture.name.StartsWith(name, StringComparison.Ordinal);

    private static string DescribeMap(Texture? texture) => texture == null ? "missing" : $"{texture.name} ({texture.width}x{texture.height})";

    private static string CaptureHeld(Character scout, SlapBerryPresentation view)
    {
        // With the Null graphics device no capture is possible, so both views are skipped and the
        // PASS report gets no pixel section.
        if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return "";
        var camera = MainCamera.instance.GetComponent<Camera>();
        int firstVisiblePixels = LabHeldViewAudit.CaptureVisiblePixels(camera, "slap-berry-held-first", new Renderer[] { view.Surface }, view.Surface.bounds, out string firstDiagnostics, out string captures);
        var position = camera.transform.position;
        var rotation = camera.transform.rotation;
        // The second view flattens the camera's forward onto the ground plane. It aims at a point
        // 62% of the way from 0.25 below the head to the fruit's centre, and places the camera 1.9
        // ahead of that point, 0.5 to the right and 0.12 up, looking back at it.
        var toward = Vector3.ProjectOnPlane(camera.transform.forward, Vector3.up).normalized;
        var right = Vector3.Cross(Vector3.up, toward);
        var target = Vector3.Lerp(scout.Head - Vector3.up * 0.25f, view.Surface.bounds.center, 0.62f);
        var held = target + toward * 1.9f + right * 0.5f + Vector3.up * 0.12f;
        try
        {
            camera.transform.SetPositionAndRotation(held, Quaternion.LookRotation(target - held, Vector3.up));
            // The disposable from RevealBodyForCamera is held only while the scout-facing capture
            // runs.
            using (ToolCameraRig.RevealBodyForCamera(scout))
            {
                int bodyVisiblePixels = LabHeldViewAudit.CaptureVisiblePixels(camera, "slap-berry-held-scout", new Renderer[] { view.Surface }, view.Surface.bounds, out string bodyDiagnostics, out captures);
                // Each view must show more than 150 visible pixels of the fruit's Surface.
                Check(firstVisiblePixels > 150 && bodyVisiblePixels > 150, $"The Slap Berry wasn't visible in both views ({firstVisiblePixels}/{bodyVisiblePixels} pixels). {firstDiagnostics} {bodyDiagnostics}");
                // Starts with a comma because this text is appended right after the palm gaps in
                // the PASS message.
                captures = $", visible pixels {firstVisiblePixels}/{bodyVisiblePixels}; {firstDiagnostics}; {bodyDiagnostics}";
            }
        }
        finally
        {
            // Restores the saved camera pose even when the visibility check throws.
            camera.transform.SetPositionAndRotation(position, rotation);
        }

        return captures;
    }

    private static float PalmGap(Character scout, SlapBerryPresentation view, bool left)
    {
        // Offsets the IK tip 0.095 along its local up axis to reach the palm, then measures to the
        // closest point on the Surface's world bounds; a palm inside those bounds gives 0.
        var palm = (left ? scout.refs.ikLeft.data.tip : scout.refs.ikRight.data.tip).TransformPoint(Vector3.up * 0.095f);
        return Vector3.Distance(palm, view.Surface.bounds.ClosestPoint(palm));
    }

    private static IEnumerator Run()
    {
        var check = new CheckState();
        var scout = Character.localCharacter;
        var items = scout.refs.items;
        var afflictions = scout.refs.afflictions;
        var originalSlot = items.currentSelectedSlot;
        var originalLook = scout.data.lookValues;
        var thirdPerson = ToolCameraRig.ThirdPersonEnabled;
        // Picks the first empty slot with an ID below 3; pickup, consumption and cleanup are all
        // judged by whether this slot is filled.
        var reserve = scout.player.itemSlots.FirstOrDefault(candidate => candidate.itemSlotID < 3 && candidate.IsEmpty());
        // Requiring no stamina or drowsiness affliction beforehand means any that appear later
        // come from the eat, and lets the finally block remove both without loss.
        Check(reserve != null && !afflictions.HasAfflictionType(Affliction.AfflictionType.InfiniteStamina, out _) && !afflictions.HasAfflictionType(Affliction.AfflictionType.AdjustDrowsyOverTime, out _), "Slap Berry check requires a free slot and no existing sugar rush.");
        var originalHunger = afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hunger);
        var originalDrowsy = afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Drowsy);
        GameObject? nativeFruit = null, nativeCooked = null, cursedVariant = null;
        Item? item = null;
        bool pickedUp = false;
        string palmReport = "";
        Action_RestoreHunger? hunger = null;
        Affliction_InfiniteStamina? stamina = null;
        Affliction_AdjustDrowsyOverTime? drowsiness = null;
        SFX_Instance? cue = null;
        float originalCueTime = 0, mouthAt = 0, biteAt = 0, held = 0;
        FortniteCuePlayer.CuePlayback? playback = null;

        try
        {
            // Starts from an empty hand, first-person view, a released camera rig and zero look
            // values; the finally block restores each of these.
            items.EquipSlot(Optionable<byte>.None);
            ToolCameraRig.ThirdPersonEnabled = false;
            ToolCameraRig.Release();
            scout.data.lookValues = Vector2.zero;
            // This spot receives the cooked copy and, afterwards, the Follypop variant.
            var cooked = scout.Center + Vector3.right * 4 + Vector3.up;
            Check(ItemDatabase.TryGetItem(44, out var itemPrefab), "Big Lollipop is missing from the native item catalogue.");
            // Checks that the networked spawn path resolves to the same prefab the item catalogue
            // returns for ID 44.
            var resource = "0_Items/" + itemPrefab.name;
            var prefab = Resources.Load<GameObject>(resource);
            Check(prefab != null && prefab.GetComponent<Item>() == itemPrefab, "Native Big Lollipop has no matching Photon resource: " + resource);
            nativeFruit = PhotonNetwork.Instantiate(resource, scout.Center + Vector3.forward * 0.65f + Vector3.up, Quaternion.identity);
            nativeCooked = PhotonNetwork.Instantiate(resource, cooked, Quaternion.identity);
            var luggage = Resources.Load<GameObject>("0_Items/LuggageCursed")?.GetComponent<LuggageCursed>();
            // The null-conditional chain turns a missing luggage prefab, spawn list or item into
            // null, which then fails the check below.
            var follypop = luggage?.spawns?.items.Select(entry => entry.prefab?.GetComponent<Item>()).FirstOrDefault(candidate => candidate != null && candidate.itemID == 59);
            Check(follypop != null, "Follypop is missing from the native Cursed Luggage spawn list.");
            UnityEngine.Debug.Log($"Slap Berry fixture prefabs: pickup and cooked via {resource}, variant via 0_Items/LuggageCursed -> {follypop.name}");
            // The variant is a plain local instance, so it is removed with Object.Destroy rather
            // than through Photon.
            cursedVariant = UnityEngine.Object.Instantiate(follypop.gameObject, cooked, Quaternion.identity);
            // Waits one frame so the spawned objects' components have initialised before they are
            // inspected.
            yield return null;

            Check(cursedVariant.GetComponent<Item>().itemID == 59 && cursedVariant.GetComponent<SlapBerryPresentation>() == null, "The original prop was attached to Follypop.");
            UnityEngine.Object.Destroy(cursedVariant);
            cursedVariant = null;

            var fruit = nativeFruit!.GetComponent<Item>();
            // Gives the ground fruit fresh instance data with a new Guid before its presentation
            // is checked.
            fruit.SetItemInstanceDataRPC(new ItemInstanceData(Guid.NewGuid()));
            var loose = CheckSurface(fruit, ItemState.Ground);
            Check(fruit.rig.useGravity, "Native pickup gravity changed.");
            var cooking = nativeCooked!.GetComponent<Item>();
            var data = new ItemInstanceData(Guid.NewGuid());
            // A cooked amount of 1 should yield timesCookedLocal 1 and a block colour equal to
            // GetCookColor(1), while the shared material keeps white.
            data.RegisterNewEntry<IntItemData>(DataEntryKey.CookedAmount).Value = 1;
            cooking.SetItemInstanceDataRPC(data);
            var cookedView = CheckSurface(cooking, ItemState.Ground);
            var tint = new MaterialPropertyBlock();
            cookedView.Surface.GetPropertyBlock(tint);
            Check(cooking.GetComponent<ItemCooking>().timesCookedLocal == 1 && tint.GetColor("_BaseColor") == ItemCooking.GetCookColor(1)
                && loose.Surface.sharedMaterial == cookedView.Surface.sharedMaterial
                && cookedView.Surface.sharedMaterial.GetColor("_BaseColor") == Color.white,
                "Native cooking or isolated cooked tint differs.");

            // Destroyed early and set to null so the finally block does not destroy it a second
            // time.
            PhotonNetwork.Destroy(nativeCooked);
            nativeCooked = null;
            fruit.RequestPickup(scout.refs.view);
            // pickedUp gates the slot-emptying step in finally.
            pickedUp = !reserve!.IsEmpty();
            Check(pickedUp, "Native pickup did not store Big Lollipop.");
            items.EquipSlot(Optionable<byte>.Some(reserve!.itemSlotID));
            // A realtime wait, so the 0.55 s for equipping does not depend on timeScale.
            yield return new WaitForSecondsRealtime(0.55f);

            item = scout.data.currentItem;
            var equipped = item;
            Check(equipped != null && !equipped.rightHandOnly && Mathf.Approximately(equipped.usingTimePrimary, 3f),
                "The equipped native lollipop brought different hands or cast time.");
            var view = CheckSurface(equipped!, ItemState.Held);
            var leftGap = PalmGap(scout, view, true);
            var rightGap = PalmGap(scout, view, false);
            // Both palms must be within 0.14 m of the fruit's bounds.
            Check(leftGap < 0.14f && rightGap < 0.14f,
                $"The visible fruit is clear of the palms ({leftGap:F3}/{rightGap:F3} m).");
            palmReport = CaptureHeld(scout, view);

            hunger = equipped!.GetComponent<Action_RestoreHunger>();
            // Takes the first InfiniteStamina affliction among actions applied on cast finish; its
            // drowsyAffliction supplies the expected follow-up rate.
            stamina = equipped.GetComponents<Action_ApplyAffliction>().Where(action => action.OnCastFinished).Select(action => action.affliction).OfType<Affliction_InfiniteStamina>().FirstOrDefault();
            drowsiness = stamina?.drowsyAffliction as Affliction_AdjustDrowsyOverTime;
            Check(hunger.OnCastFinished && Mathf.Approximately(hunger.restorationAmount, 0.05f) && stamina != null && stamina.totalTime > 0 && drowsiness != null && drowsiness.statusPerSecond > 0,
                "Stock lollipop hunger, stamina or delayed drowsiness differs.");
            cue = equipped.GetComponent<ItemUseFeedback>().sfxUsed;
            // Two is the wave count named in the failure message.
            Check(cue != null && FortniteCuePlayer.ValidateAction("SlapBerryEat") == 2, "The native comparator sound or original two waves are missing.");
            // Baseline for the stock cue timestamp; an unchanged value after eating means that cue
            // did not play.
            originalCueTime = LastPlayed(cue);

            // Setting hunger to 0.5 leaves room for the 0.05 restoration to show, for example 0.5
            // to 0.45.
            afflictions.SetStatus(CharacterAfflictions.STATUSTYPE.Hunger, 0.5f, true);
            // The first use is cancelled at once: it must start with every source at sample 0,
            // then leave no playback, a full slot and no infinite stamina.
            equipped.StartUsePrimary();
            playback = view.Playback;
            Check(playback != null && playback.Active && FortniteCuePlayer.PlaybackSources(playback).All(source => source.timeSamples == 0), "The original cue did not schedule at the correct phase.");
            equipped.CancelUsePrimary();
            Check(playback!.Stopped && !playback.Active && !reserve!.IsEmpty() && !scout.infiniteStam, "Cancelling before the bite left a voice or applied native consumption.");
            // Hunger after the cancel becomes the baseline for the eaten comparison.
            held = afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hunger);
            // For a 3 s cast this gives about 2.456 s; a bite is then accepted between about 2.356
            // s and 2.956 s.
            mouthAt = equipped.usingTimePrimary * 0.81863546f;

            // check.Mark sets the flag the wait loop polls; the finally block unsubscribes it
            // through item.
            equipped.OnPrimaryFinishedCast += check.Mark;
            equipped.StartUsePrimary();
            playback = view.Playback;
            Check(playback?.Anchor == equipped.transform, "The original sound did not follow the held fruit.");
            biteAt = 0;
            var startedAt = Time.realtimeSinceStartup;
            // The 7 s limit is more than twice the 3 s cast.
            var deadline = startedAt + 7f;
            while (equipped != null && !check.Done && Time.realtimeSinceStartup < deadline)
            {
                // Calling ContinueUsePrimary every frame keeps the cast progressing as if the
                // button were held.
                equipped.ContinueUsePrimary();
                // biteAt records the first frame where exactly two sources play past sample 0
                // through a mixer group, with both named clips present.
                if (biteAt == 0)
                {
                    var sources = FortniteCuePlayer.PlaybackSources(playback);
                    if (sources.Length == 2 && sources.All(source => source.isPlaying && source.timeSamples > 0 && source.outputAudioMixerGroup != null)
                        && sources.Any(source => source.clip.name == "Item_Durrable_Fruit_01") && sources.Any(source => source.clip.name == "new_health_get"))
                    {
                        biteAt = Time.realtimeSinceStartup - startedAt;
                    }
                }
                yield return null;
            }

            // One more frame passes before any status is read.
            yield return null;

            var eaten = afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Hunger);
            // The hunger drop must be within 0.027 of restorationAmount; with 0.05 that accepts
            // drops from 0.023 to 0.077, and 0.5 to 0.45 passes exactly.
            Check(check.Done && reserve!.IsEmpty() && scout.infiniteStam && Mathf.Abs(held - eaten - hunger.restorationAmount) <= 0.027f
                && biteAt >= mouthAt - 0.1f && biteAt <= mouthAt + 0.5f
                && LastPlayed(cue) == originalCueTime,
                $"Native cast, original bite ({biteAt:F3}s), hunger ({held:F3} to {eaten:F3}) or stamina differed.");
            Check(afflictions.HasAfflictionType(Affliction.AfflictionType.InfiniteStamina, out var immediate) && Mathf.Approximately(immediate.totalTime, stamina.totalTime), "Immediate native stamina or its duration differs.");

            // Waits up to the stamina duration plus 3 s of unscaled time for infinite stamina to
            // end.
            deadline = Time.unscaledTime + stamina.totalTime + 3f;
            while (scout.infiniteStam && Time.unscaledTime < deadline)
            {
                yield return null;
            }
            // After expiry, a drowsiness affliction must be present with the same per-second rate
            // the stock stamina affliction names.
            Check(!scout.infiniteStam && afflictions.HasAfflictionType(Affliction.AfflictionType.AdjustDrowsyOverTime, out var tapering)
                && tapering is Affliction_AdjustDrowsyOverTime dry && Mathf.Approximately(dry.statusPerSecond, drowsiness.statusPerSecond),
                "Native stamina did not expire into the original drowsiness.");
            LabAudioSilence.Validate();
            // The only place a PASS is written; any failed check ends the run before reaching
            // here.
            LabSlapBerryCheck._result = $"PASS native Slap Berry: Big Lollipop ID {(ushort)44}, 3.00 s cast, "
                + $"source bite {biteAt:F3} s and cancelled cleanly, no duplicate stock cue, {held - eaten:F3} hunger, "
                + $"{stamina.totalTime:F2} s native stamina followed by drowsiness; native pickup/colliders, cooking, and Follypop isolation; "
                + $"palm gaps {leftGap:F3}/{rightGap:F3} m{palmReport}.";
        }
        finally
        {
            // Runs on pass, on a thrown check, or on disposal, and cancels a use that is still in
            // progress.
            if (item != null)
            {
                item.OnPrimaryFinishedCast -= check.Mark;
                if (item.isUsingPrimary) item.CancelUsePrimary();
            }
            // Empties the slot only if this run filled it and it is still filled, as after a
            // failure before the bite.
            if (pickedUp && !reserve!.IsEmpty()) scout.player.EmptySlot(Optionable<byte>.Some(reserve.itemSlotID), true);
            items.EquipSlot(originalSlot);
            scout.data.lookValues = originalLook;
            ToolCameraRig.ThirdPersonEnabled = thirdPerson;
            // Removing both afflictions unconditionally is safe to repeat because the start
            // condition required that neither existed.
            afflictions.RemoveAffliction(Affliction.AfflictionType.InfiniteStamina);
            afflictions.RemoveAffliction(Affliction.AfflictionType.AdjustDrowsyOverTime);
            afflictions.SetStatus(CharacterAfflictions.STATUSTYPE.Hunger, originalHunger, true);
            afflictions.SetStatus(CharacterAfflictions.STATUSTYPE.Drowsy, originalDrowsy, true);
            // The null checks skip objects already destroyed and cleared earlier in the run.
            if (nativeFruit != null) PhotonNetwork.Destroy(nativeFruit);
            if (nativeCooked != null) PhotonNetwork.Destroy(nativeCooked);
            if (cursedVariant != null) UnityEngine.Object.Destroy(cursedVariant);
        }
    }

    /// <summary>
    /// Holds the finish flag in an object, so the event handler and the wait loop share it and the
    /// same handler can be unsubscribed in finally.
    /// </summary>
    private sealed class CheckState
    {
        public bool Done;

        internal void Mark() => Done = true;
    }
}
