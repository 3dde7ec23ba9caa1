/*
 * Runs a coroutine-driven audit of the stock bandage item in an offline batch-mode session and
 * publishes a PASS or FAIL string that Probe returns. Start checks the session, marks the result
 * pending and runs Run inside Observe, which turns any thrown exception into a FAIL result. Run
 * picks up and equips a spawned item, tests secondary and primary use against animation, audio and
 * injury state, runs CheckCompletionFallback twice with the mix volume switched at opposite
 * points, then cooks a fresh ground item and compares materials. A temporary Harmony prefix counts
 * completion plays that match _stockCompletion, and ForceCaptureCamera keeps the carry camera
 * ticking while _cameraOverride is set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace PeakFortnite.Runtime;

/// <summary>
/// Offline audit of the original PEAK Bandages flow through its shipped
/// prefab, item identity, skinned meshes, pickup, equip, secondary and
/// primary-use animation, stock completion sound, self treatment and
/// native cooking.
/// </summary>
internal static class LabBandagesCheck
{
    /// <summary>
    /// Start refuses to begin while _result holds this value, so only one audit can run at a time,
    /// and Probe reports it while the audit is in progress.
    /// </summary>
    private const string Pending = "PENDING";
    /// <summary>
    /// Harmony id used both to create the patcher and to unpatch, so the final Unpatch removes only
    /// patches registered under this id.
    /// </summary>
    private const string StockObserver = "peakfortnite.lab.bandages-stock-completion";
    /// <summary>
    /// Accessor for the private lastTimePlayed field; a value later than one sampled before a cast
    /// shows the stock sound really played, independently of the call counter.
    /// </summary>
    private static readonly AccessTools.FieldRef<SFX_Instance, float> LastPlayed =
        AccessTools.FieldRefAccess<SFX_Instance, float>("lastTimePlayed");
    /// <summary>
    /// Stays null until the first Start, which makes Probe return its not-started failure text.
    /// </summary>
    private static string _result;
    private static bool _cameraOverride;
    /// <summary>
    /// The instance and origin the PlaySFX observer must match, plus a play counter; it is reset to
    /// default outside each trial, so plays made between trials are never counted.
    /// </summary>
    private static (SFX_Instance Instance, Transform Origin, int Calls) _stockCompletion;

    /// <summary>
    /// Prefix on the camera rig's Tick that forces its active argument to true while
    /// _cameraOverride is set, so the third-person carry camera keeps running for the captures.
    /// </summary>
    [HarmonyPatch(typeof(ToolCameraRig), nameof(ToolCameraRig.Tick))]
    private static class ForceCaptureCamera
    {
        private static void Prefix(ref bool active)
        {
            if (_cameraOverride) active = true;
        }
    }

    /// <summary>
    /// Throws without touching _result unless the game is in batch mode with offline Photon, has a
    /// local character and no audit is pending; otherwise it returns at once and the outcome is
    /// read later through Probe.
    /// </summary>
    internal static string Start(MonoBehaviour owner)
    {
        LabAudioSilence.Validate();
        if (!Application.isBatchMode || !PhotonNetwork.OfflineMode ||
            Character.localCharacter == null || _result == Pending)
            throw new InvalidOperationException(
                "Use private offline PEAK with graphics for the Bandages audit");
        // Set before the coroutine is started, so a second Start made before the first step runs
        // is already rejected.
        _result = Pending;
        owner.StartCoroutine(Observe(Run()));
        return "STARTED native Bandages audit";
    }

    internal static string Probe() => _result ?? "FAIL Bandages audit has not started";

    /// <summary>
    /// Steps the inner iterator by hand because C# forbids yield return inside a try that has a
    /// catch; only MoveNext sits in the try, and any exception, including a failed Check, ends the
    /// coroutine with a FAIL message holding the full exception text.
    /// </summary>
    private static IEnumerator Observe(IEnumerator run)
    {
        // The finally disposes the inner iterator even when the owner stops this coroutine early,
        // which runs Run's own finally blocks and restores the patched and modified state.
        try
        {
            while (true)
            {
                try
                {
                    if (!run.MoveNext())
                        yield break;
                }
                catch (Exception exception)
                {
                    _result = "FAIL native Bandages: " + exception;
                    yield break;
                }
                yield return run.Current;
            }
        }
        finally
        {
            (run as IDisposable)?.Dispose();
        }
    }

    /// <summary>
    /// Harmony prefix using positional parameter names, where __0 and __2 are PlaySFX's first
    /// (SFX_Instance) and third (Transform) arguments; it counts only when both match the pair
    /// stored for the current trial.
    /// </summary>
    private static void ObserveStockCompletion(SFX_Instance __0, Transform __2)
    {
        if (ReferenceEquals(_stockCompletion.Instance, __0) &&
            _stockCompletion.Origin == __2)
            ++_stockCompletion.Calls;
    }

    /// <summary>
    /// Re-yielded by Run as one trial. With admittedAtStart true the cast starts at mix 1 and
    /// switches to 0 once progress reaches 0.43; with false it starts at 0 and switches to 1. Both
    /// cases must end with exactly one stock completion play, and check is Run's Check, so counts
    /// accumulate and failures propagate out through Run.
    /// </summary>
    private static IEnumerable<object> CheckCompletionFallback(Character character, ItemSlot slot, ushort itemId,
        float expectedRecovery, bool admittedAtStart, Action<bool, string> check)
    {
        bool completed = false;
        void Complete() => completed = true;

        CharacterAfflictions afflictions = character.refs.afflictions;
        GameObject ground = PhotonNetwork.Instantiate("0_Items/Bandages",
            character.Center + Vector3.up, Quaternion.identity);
        float originalMix = FortniteAudio.MixVolume;
        string mixExperiment = admittedAtStart ? "disabled source mix mid-cast" : "enabled mix after an unadmitted start";
        Item bandages = null;
        bool stored = false;
        try
        {
            // The previous trial's completed cast should have consumed its item and freed the same
            // slot.
            check(slot.IsEmpty(), "The previous Bandages trial left its native slot occupied.");
            yield return null;

            ground.GetComponent<Item>().RequestPickup(character.refs.view);
            // stored reflects what actually landed in the slot, so the finally block empties the
            // slot only when this trial filled it.
            stored = slot.prefab?.itemID == itemId;
            check(stored, "Native fallback pickup did not store the Bandages.");
            // Cleared after pickup so the finally block does not destroy the picked-up object a
            // second time.
            ground = null;

            character.refs.items.EquipSlot(Zorro.Core.Optionable<byte>.Some(slot.itemSlotID));
            // A realtime wait of 0.45 s leaves time for the equip before currentItem is read.
            yield return new WaitForSecondsRealtime(0.45f);
            bandages = character.data.currentItem;
            BandagePresentation bandagePresentation = bandages != null ? bandages.GetComponent<BandagePresentation>() : null;
            ItemUseFeedback feedback = bandages != null ? bandages.GetComponent<ItemUseFeedback>() : null;
            SFX_Instance source = feedback?.sfxUsed;
            check(bandages != null && bandages.itemID == itemId &&
                  bandagePresentation != null && source != null && character.refs.carryPosRef != null,
                "Native fallback equip did not preserve the original Bandages completion sound.");
            // Sampled before the cast so the final check can require a later play time.
            float sourceLastPlayed = LastPlayed(source);
            _stockCompletion = (source, character.refs.carryPosRef, 0);
            // Injury is set to 0.6 so recovery is measurable: an expected recovery of 0.3 should
            // leave 0.3, while 0.8 clamps to 0.
            afflictions.SetStatus(CharacterAfflictions.STATUSTYPE.Injury, 0.6f, true);
            bandages.OnPrimaryFinishedCast += Complete;

            // Mix 1 admits the source cue at cast start and mix 0 withholds it; the check below
            // expects the playback's Active flag and ReplacesNativeCompletion both to equal
            // admittedAtStart.
            FortniteAudio.MixVolume = admittedAtStart ? 1f : 0f;
            bandages.StartUsePrimary();
            var usePlayback = bandagePresentation.UsePlayback;
            check(bandages.isUsingPrimary && (usePlayback?.Active ?? false) == admittedAtStart &&
                  bandagePresentation.ReplacesNativeCompletion == admittedAtStart &&
                  feedback.sfxUsed == source,
                "Bandages did not preserve stock identity and expected source admission for " + mixExperiment + ".");
            bool mixSwitched = false;
            // Deadline is the item's cast time plus 5 s of slack; the loop also ends on completion
            // or if the item is destroyed.
            float primaryDeadline = Time.unscaledTime + bandages.usingTimePrimary + 5f;
            while (bandages != null && !completed && Time.unscaledTime < primaryDeadline)
            {
                // At 0.43 progress the mix flips once; at that point the source must no longer
                // replace the native completion and no stock play may have been counted yet.
                if (!mixSwitched && bandages.castProgress >= 0.43f)
                {
                    FortniteAudio.MixVolume = admittedAtStart ? 0f : 1f;
                    mixSwitched = true;
                    check(!bandagePresentation.ReplacesNativeCompletion && feedback.sfxUsed == source &&
                          _stockCompletion.Calls == 0,
                        "Bandages selected stock too early or lost it after " + mixExperiment + ".");
                }
                // The cast advances only while ContinueUsePrimary is called once per frame.
                bandages.ContinueUsePrimary();
                yield return null;
            }
            // Injury must land within 0.025 of max(0, 0.6 − expectedRecovery), and the slot must
            // be empty because the finished cast consumes the item.
            check(mixSwitched && completed && slot.IsEmpty() &&
                  Mathf.Abs(afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury) -
                            Mathf.Max(0f, 0.6f - expectedRecovery)) <= 0.025f,
                "Bandages did not finish native treatment and consume the item after " + mixExperiment + ".");
            // Exactly one counted play and an advanced lastTimePlayed together confirm the
            // fallback played the stock sound once and only once.
            check(_stockCompletion.Calls == 1 && LastPlayed(source) > sourceLastPlayed &&
                  (usePlayback == null || !usePlayback.Active),
                $"Bandages did not play exactly one original stock completion after {mixExperiment} (calls {_stockCompletion.Calls}).");
        }
        finally
        {
            // Runs on success or failure: clears the observer target, restores the mix, detaches
            // the completion handler, cancels any cast still in progress and removes leftovers.
            _stockCompletion = default;
            FortniteAudio.MixVolume = originalMix;
            if (bandages != null)
            {
                bandages.OnPrimaryFinishedCast -= Complete;
                if (bandages.isUsingPrimary) bandages.CancelUsePrimary();
            }
            if (ground != null) PhotonNetwork.Destroy(ground);
            if (stored && !slot.IsEmpty())
                character.player.EmptySlot(Zorro.Core.Optionable<byte>.Some(slot.itemSlotID), true);
        }
    }

    /// <summary>
    /// Each Check call increments checks whether it passes or fails, including calls made inside
    /// the fallback trials, so the PASS text reports the total number evaluated.
    /// </summary>
    private static IEnumerator Run()
    {
        int checks = 0;
        bool completed = false;
        var shots = new List<string>();
        void Check(bool condition, string message)
        {
            ++checks;
            if (!condition) throw new InvalidOperationException(message);
        }
        void HeldCompletion() => completed = true;
        // Each capture's saved path is collected for the final PASS message.
        void Capture(string label)
        {
            LabSceneCapture.Run(null, "bandages-" + label);
            shots.Add(LabSceneCapture.LastPath);
        }

        Character character = Character.localCharacter;
        Zorro.Core.Optionable<byte> originalSlot = character.refs.items.currentSelectedSlot;
        // Takes the first empty slot whose id is below 3; if none exists, the Check below fails.
        ItemSlot slot = character.player.itemSlots.FirstOrDefault(
            s => s.itemSlotID < 3 && s.IsEmpty());
        Check(slot != null, "An empty native ordinary inventory slot is required");
        // Single requires exactly one Item named Bandages outside any valid scene, which selects
        // the prefab asset rather than spawned copies; zero or several matches throw and become a
        // FAIL.
        Item prefabTemplate = Resources.FindObjectsOfTypeAll<Item>().Single(
            item => !item.gameObject.scene.IsValid() && item.name == "Bandages");
        bool originalCamera = ToolCameraRig.ThirdPersonEnabled;
        float originalYaw = ToolCameraRig.LabOrbitYaw;
        CharacterAfflictions afflictions = character.refs.afflictions;
        float originalStatus = afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury);
        float originalMix = FortniteAudio.MixVolume;
        // Only the patcher is created here; patching happens inside the try, so the finally
        // Unpatch always runs after it.
        var harmony = new Harmony(StockObserver);
        // Selects the exact six-parameter PlaySFX overload whose arguments the observer reads by
        // position.
        var playSfx = AccessTools.Method(typeof(SFX_Player), nameof(SFX_Player.PlaySFX),
            new[]
            {
                typeof(SFX_Instance), typeof(Vector3), typeof(Transform),
                typeof(SFX_Settings), typeof(float), typeof(bool)
            });
        GameObject ground = null;
        Item heldItem = null;
        bool stored = false;

        try
        {
            // Installed as a prefix, so every call is counted before the sound logic runs.
            harmony.Patch(playSfx, new HarmonyMethod(
                AccessTools.Method(typeof(LabBandagesCheck), nameof(ObserveStockCompletion))));
            // Mix 1 admits the source cue for the secondary trial and both primary trials in this
            // method.
            FortniteAudio.MixVolume = 1f;
            ground = PhotonNetwork.Instantiate("0_Items/Bandages",
                character.Center + Vector3.up, Quaternion.identity);
            // One frame passes after the spawn before the item's components are read.
            yield return null;
            Item groundItem = ground.GetComponent<Item>();
            BandagePresentation groundPresentation = ground.GetComponent<BandagePresentation>();
            Check(groundPresentation != null && groundPresentation.Surface is MeshRenderer &&
                  ((MeshRenderer)groundPresentation.Surface).GetComponent<MeshFilter>().sharedMesh.name == "SM_Bandages_Mark_II",
                "The current Mark II pickup model is unavailable");
            // Every collider must resolve back to this same item, otherwise pickup registration is
            // considered changed.
            Check(groundItem.mainRenderer == groundPresentation.Surface &&
                  groundItem.colliders.Length > 0 && groundItem.colliders.All(collider =>
                      Item.TryGetItemFromCollider(collider, out var found) && found == groundItem),
                "The native Bandages pickup registration has changed");
            Check(FortniteCuePlayer.ValidateAction("BandagePickup") == 2 &&
                  FortniteCuePlayer.ValidateAction("BandageApply") == 1,
                "The original Bandages sound graphs are incomplete");
            groundItem.RequestPickup(character.refs.view);
            // stored becomes true only after the slot is seen filled, and ground is cleared
            // because the spawned object has been picked up.
            Check(!slot.IsEmpty(), "Native pickup did not fill the test slot");
            stored = true;
            ground = null;
            yield return null;

            character.refs.items.EquipSlot(Zorro.Core.Optionable<byte>.Some(slot.itemSlotID));
            yield return new WaitForSecondsRealtime(0.45f);
            heldItem = character.data.currentItem;
            BandagePresentation heldPresentation = heldItem != null ? heldItem.GetComponent<BandagePresentation>() : null;
            Check(heldItem != null && heldItem.itemID == prefabTemplate.itemID &&
                  heldPresentation?.Surface is SkinnedMeshRenderer,
                "Native equip did not select the skinned Bandages");
            var rendererMesh = (SkinnedMeshRenderer)heldPresentation.Surface;
            // The held prop must be the skinned mesh with 13 bones, act as the item's main
            // renderer and be active.
            Check(rendererMesh.sharedMesh.name == "FNBR_Bandages_Gadget" &&
                  rendererMesh.bones.Length == 13 &&
                  heldItem.mainRenderer == rendererMesh && rendererMesh.gameObject.activeInHierarchy,
                "Native equip did not show the original Bandages prop rig");
            // Teammate use must be allowed, and every flag and the cast time must equal the
            // prefab's values.
            Check(heldItem.canUseOnFriend && heldItem.canUseOnFriend == prefabTemplate.canUseOnFriend &&
                  heldItem.mustUseOnFriend == prefabTemplate.mustUseOnFriend &&
                  heldItem.rightHandOnly == prefabTemplate.rightHandOnly &&
                  Mathf.Approximately(heldItem.usingTimePrimary, prefabTemplate.usingTimePrimary),
                "Native Bandages treatment timing or teammate-targeting flags changed");
            // Only injury actions applied when the cast finishes count; negative amounts are
            // treatment, so −0.2 and −0.1 give an expected treatment of 0.3.
            var actions = heldItem.GetComponents<Action_ModifyStatus>().Where(
                action => action.OnCastFinished &&
                          action.statusType == CharacterAfflictions.STATUSTYPE.Injury).ToArray();
            Check(actions.Any(action => action.changeAmount < 0f),
                "Native Bandages injury treatment is missing");
            float expectedTreatment = actions.Where(action => action.changeAmount < 0f)
                .Sum(action => -action.changeAmount);
            // The wrap-roll bone's rest position is the reference for detecting animation movement
            // and its reset after cancelling.
            var bandageWrapRoll = rendererMesh.bones.Single(bone => bone.name == "bandageWrapROLL");
            var wrapRollRestPosition = bandageWrapRoll.localPosition;
            var heldFeedback = heldItem.GetComponent<ItemUseFeedback>();
            var heldSource = heldFeedback?.sfxUsed;
            Check(heldSource != null && character.refs.carryPosRef != null,
                "The original Bandages stock completion sound is missing.");
            // The first capture is taken in first person with the rig released.
            ToolCameraRig.Release();
            ToolCameraRig.ThirdPersonEnabled = false;
            yield return null;

            // Secondary use admits the source cue without touching the stock
            // primary completion; cancelling it must stop the cue.
            Capture("held-first");
            // Secondary use must start the source cue while leaving primary completion and the
            // stock sound binding untouched.
            heldItem.StartUseSecondary();
            var secondaryPlayback = heldPresentation.UsePlayback;
            Check(heldItem.isUsingSecondary && secondaryPlayback?.Active == true &&
                  !heldPresentation.ReplacesNativeCompletion && heldFeedback.sfxUsed == heldSource,
                "Secondary use touched the original primary completion or did not admit its source cue.");
            heldItem.CancelUseSecondary();
            Check(secondaryPlayback.Stopped && !secondaryPlayback.Active && !heldItem.isUsingSecondary,
                "Cancelling secondary treatment left the source cue active");

            // The ordinary use branch supplies a physical third-person gesture;
            // cancellation must stop the source instead of leaving it emitting.
            ToolCameraRig.ThirdPersonEnabled = true;
            // The fixed orbit yaw and the camera override give the third-person captures a steady
            // view.
            ToolCameraRig.LabOrbitYaw = 225f;
            _cameraOverride = true;
            yield return new WaitForSecondsRealtime(0.35f);
            Check(ToolCameraRig.IsActive, "The native third-person carry camera did not engage");
            Capture("held-third");
            afflictions.SetStatus(CharacterAfflictions.STATUSTYPE.Injury, 0.6f, true);
            heldItem.StartUsePrimary();
            var usePlayback = heldPresentation.UsePlayback;
            float deadline = Time.unscaledTime + heldItem.usingTimePrimary + 5f;
            // Drives the cast only until progress reaches 0.43, deliberately short of completion.
            while (heldItem != null && heldItem.castProgress < 0.43f && Time.unscaledTime < deadline)
            {
                heldItem.ContinueUsePrimary();
                yield return null;
            }
            // A bone displacement over 0.005 shows the wrap animation is playing.
            Check(heldItem != null && heldItem.castProgress >= 0.43f &&
                  Vector3.Distance(bandageWrapRoll.localPosition, wrapRollRestPosition) > 0.005f,
                "The Bandages prop failed to advance into the wrap animation");
            // At least one voice must be playing, past sample zero and routed into an audio mixer
            // group.
            Check((usePlayback?.Active ?? false) &&
                  FortniteCuePlayer.PlaybackSources(usePlayback).Any(voice =>
                      voice.isPlaying && voice.timeSamples > 0 && voice.outputAudioMixerGroup != null),
                "The original Bandages apply cue did not advance in PEAK's mixer");
            // Injury still within 0.02 of 0.6 shows treatment is applied only when the cast
            // finishes.
            Check(Mathf.Abs(afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury) - 0.6f) <= 0.02f,
                "Bandages healed before the stock primary cast completed");
            Capture("wrap-third");
            // Cancelling must stop the cue and return the bone to within 0.001 of its rest
            // position.
            heldItem.CancelUsePrimary();
            Check(usePlayback.Stopped && !usePlayback.Active && !heldPresentation.ReplacesNativeCompletion &&
                  heldFeedback.sfxUsed == heldSource &&
                  Vector3.Distance(bandageWrapRoll.localPosition, wrapRollRestPosition) < 0.001f,
                "Cancelling the primary cast did not restore the idle prop and stop the cue");

            // In this admitted run the source cue replaces the native completion, so the observer
            // must count zero stock plays and lastTimePlayed must stay unchanged.
            float sourceLastPlayed = LastPlayed(heldSource);
            _stockCompletion = (heldSource, character.refs.carryPosRef, 0);
            heldItem.OnPrimaryFinishedCast += HeldCompletion;
            heldItem.StartUsePrimary();
            var completionPlayback = heldPresentation.UsePlayback;
            Check((completionPlayback?.Active ?? false) && heldPresentation.ReplacesNativeCompletion &&
                  heldFeedback.sfxUsed == heldSource,
                "The positive source cast did not retain the stock sound binding.");
            deadline = Time.unscaledTime + heldItem.usingTimePrimary + 5f;
            while (heldItem != null && !completed && Time.unscaledTime < deadline)
            {
                heldItem.ContinueUsePrimary();
                yield return null;
            }
            Check(completed, "Native Bandages did not finish its timed primary cast");
            // One more frame passes before the slot is checked for consumption.
            yield return null;
            Check(slot.IsEmpty(), "Completed Bandages remained in the native inventory slot");
            float injuryAfter = afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury);
            Check(Mathf.Abs(injuryAfter -
                            Mathf.Max(0f, 0.6f - expectedTreatment)) <= 0.025f,
                "Completed Bandages did not apply the stock injury recovery");
            Check(completionPlayback != null && (completionPlayback.Stopped || !completionPlayback.Active),
                "Completed Bandages left its use audio active");
            Check(_stockCompletion.Calls == 0 && LastPlayed(heldSource) == sourceLastPlayed,
                "Positive source audio duplicated the stock Bandages completion.");

            // Fallback path: a fresh native item whose source mix is disabled
            // mid-cast, or enabled only after an unadmitted start, must keep
            // the stock cue and play it exactly once.
            foreach (object step in CheckCompletionFallback(
                         character, slot, prefabTemplate.itemID, expectedTreatment, true, Check))
                yield return step;
            // Second fallback trial, starting with the source unadmitted.
            foreach (object step in CheckCompletionFallback(
                         character, slot, prefabTemplate.itemID, expectedTreatment, false, Check))
                yield return step;

            // Cooking fixture: create a normal networked ground item and verify
            // that the native first cook tints its bodies without changing maps.
            ground = PhotonNetwork.Instantiate("0_Items/Bandages",
                character.Center + Vector3.up, Quaternion.identity);
            // Waits for a physics step before reading the ground item's components.
            yield return new WaitForFixedUpdate();
            Item cookedItem = ground.GetComponent<Item>();
            ItemCooking cookedGround = ground.GetComponent<ItemCooking>();
            var cookedRenderers = ground.GetComponent<BandagePresentation>().CookingSurfaces;
            Renderer[] cookedBodies = { cookedRenderers.Item1, cookedRenderers.Item2 };
            Material[] cookedBefore = cookedBodies.Select(body => body.sharedMaterial).ToArray();
            // Single expects exactly one renderer with rendering forced off that uses the named
            // material; its _Tint is compared after cooking.
            MeshRenderer cookedInk = ground.GetComponentsInChildren<MeshRenderer>().Single(
                renderer => renderer.forceRenderingOff && renderer.sharedMaterial.name == "M_Bandages");
            Material cookedInkBefore = cookedInk.sharedMaterial;
            Color cookedInkOriginal = cookedInkBefore.GetColor("_Tint");
            // The fixture must start uncooked, on the ground, with a cooked amount of zero.
            Check(cookedGround != null && cookedGround.canBeCooked &&
                  cookedGround.timesCookedLocal == 0 &&
                  cookedItem.itemState == ItemState.Ground &&
                  cookedItem.GetData<IntItemData>(DataEntryKey.CookedAmount).Value == 0,
                "The cooking fixture requires fresh native ground Bandages");
            // Waits up to 2 s for the local cook count to change after FinishCooking.
            cookedGround.FinishCooking();
            deadline = Time.unscaledTime + 2f;
            while (ground != null && cookedGround.timesCookedLocal == 0 && Time.unscaledTime < deadline)
                yield return null;
            Check(ground != null && cookedGround.timesCookedLocal == 1 &&
                  cookedItem.GetData<IntItemData>(DataEntryKey.CookedAmount).Value == 1 &&
                  slot.IsEmpty(),
                "The native first cook changed the Bandages lifecycle or inventory");
            // Each body must receive a new material instance that keeps the original base and bump
            // maps and whose base color equals the level-1 cook color, while the original material
            // stays white.
            var tint = ItemCooking.GetCookColor(1);
            for (int i = 0; i < cookedBodies.Length; ++i)
            {
                var beforeMaterial = cookedBefore[i];
                var cookedMaterial = cookedBodies[i].sharedMaterial;
                var baseMap = beforeMaterial.GetTexture("_BaseMap");
                var bumpMap = beforeMaterial.GetTexture("_BumpMap");
                Check(cookedMaterial != beforeMaterial && baseMap != null &&
                      bumpMap != null && cookedMaterial.GetTexture("_BaseMap") == baseMap &&
                      cookedMaterial.GetTexture("_BumpMap") == bumpMap &&
                      Vector4.Distance(cookedMaterial.GetColor("_BaseColor"), tint) < 0.001f &&
                      Vector4.Distance(beforeMaterial.GetColor("_BaseColor"), Color.white) < 0.001f,
                    "Native cook tint or original maps did not reach " + cookedBodies[i].name);
            }
            // Color multiplication is per component, so the ink's new tint must equal its original
            // tint times the cook color, while the previous material keeps its original tint.
            Check(Vector4.Distance(cookedInk.sharedMaterial.GetColor("_Tint"),
                      cookedInkOriginal * tint) < 0.001f &&
                  Vector4.Distance(cookedInkBefore.GetColor("_Tint"),
                      cookedInkOriginal) < 0.001f,
                "The same cook did not preserve the native Bandages material tint and shared default");

            // Reached only when every Check passed; the message carries the check count, the final
            // injury value and all capture paths.
            _result = $"PASS native Bandages: {checks} checks, stock self treatment " +
                      $".600 to {injuryAfter:F3}, " +
                      "native inventory consumed the bandages, teammate targeting flags retained, " +
                      "secondary cue cancellation verified, zero stock completion when source admitted, " +
                      "one original stock completion with mid-cast disable or no admitted source, native " +
                      "cooking tinted the held and ground bodies without changing their maps; captures " +
                      string.Join(" | ", shots);
        }
        finally
        {
            // Cleanup runs whatever the outcome: it removes this id's patch, resets the observer
            // target and the mix, and cancels any use still in progress.
            harmony.Unpatch(playSfx, HarmonyPatchType.All, StockObserver);
            _stockCompletion = default;
            FortniteAudio.MixVolume = originalMix;
            if (heldItem != null)
            {
                heldItem.OnPrimaryFinishedCast -= HeldCompletion;
                if (heldItem.isUsingPrimary) heldItem.CancelUsePrimary();
                if (heldItem.isUsingSecondary) heldItem.CancelUseSecondary();
            }
            // Restores the starting injury, destroys any remaining ground item, empties a slot
            // this audit filled, re-equips the original slot and restores the camera settings.
            afflictions.SetStatus(CharacterAfflictions.STATUSTYPE.Injury, originalStatus, true);
            if (ground != null) PhotonNetwork.Destroy(ground);
            if (stored && !slot.IsEmpty())
                character.player.EmptySlot(Zorro.Core.Optionable<byte>.Some(slot.itemSlotID), true);
            character.refs.items.EquipSlot(originalSlot);
            _cameraOverride = false;
            ToolCameraRig.Release();
            ToolCameraRig.ThirdPersonEnabled = originalCamera;
            ToolCameraRig.LabOrbitYaw = originalYaw;
            LabAudioSilence.Validate();
        }
    }
}
