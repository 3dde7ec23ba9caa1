/*
 * Gives two foraged fruit items an eating cue plus inventory pickup and drop cues, and holds two
 * self-checks for the mod's audio. A component added in Item.Awake follows the item's primary-use
 * events. It starts the eating cue while the item is held, lets the cue run out when the cast
 * finishes, and stops it on cancel, disable or any non-held state; the native completion sound is
 * held back for that cast. Drop audio takes two steps: DropItemRpc records a qualifying drop only
 * for the length of that call, and SetItemInstanceDataRPC on the newly placed ground item confirms
 * the drop and plays the cue. AudioRoutingValidation and AudioStackValidation exercise real
 * sources at near-zero volume and throw on the first failed check.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using PeakFortnite.Core;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering.Universal;
namespace PeakFortnite.Runtime
{
    internal sealed class ForagedFruitEatingAudio : MonoBehaviour
    {
        internal const ushort RedCrispberryId = 4;
        internal const string RedCrispberryPrefab = "Apple Berry Red";
        internal const ushort YellowBerrynanaId = 12;
        internal const string YellowBerrynanaPrefab = "Berrynana Yellow";
        internal const float BiteDelay = 0.38220608f;
        internal const string InventoryPickupCue = "ForagedFruitPickup";
        internal const string InventoryDropCue = "ForagedFruitDrop";
        /// <summary>
        /// The pending drop exists only while DropItemRpc runs: its Prefix sets it and its
        /// Finalizer restores the earlier value, so confirmation must happen inside that call.
        /// </summary>
        [ThreadStatic] private static (Guid guid, ushort itemID, int viewID) _pendingDrop;
        private Item _item;
        internal FortniteCuePlayer.CuePlayback Playback { get; private set; }
        /// <summary>
        /// The most recent inventory cue playbacks. Each successful play overwrites them, and they
        /// are never cleared here.
        /// </summary>
        internal static FortniteCuePlayer.CuePlayback LastInventoryPickup { get; private set; }
        internal static FortniteCuePlayer.CuePlayback LastInventoryDrop { get; private set; }
        private static bool IsForagedFruit(Item item)
        {
            if (item == null) return false;
            // The ID and the name must match the same pair. ID 4 named "Apple Berry Red(Clone)"
            // passes, while ID 4 named "Berrynana Yellow", or any other ID, gives false.
            var prefab = item.itemID == RedCrispberryId ? RedCrispberryPrefab
                : item.itemID == YellowBerrynanaId ? YellowBerrynanaPrefab : null;
            return prefab != null && (item.name == prefab || item.name == prefab + "(Clone)");
        }
        private void Initialize(Item item)
        {
            // Called once, right after AddComponent; OnDestroy unsubscribes the same three
            // handlers.
            _item = item;
            item.OnPrimaryStarted += Begin;
            item.OnPrimaryCancelled += Cancel;
            item.OnPrimaryFinishedCast += Finish;
        }
        private void Begin()
        {
            // Stopping first keeps a repeated primary start from layering two bite cues.
            Cancel();
            // The cue starts only while the item is held. It is attached to this transform so it
            // follows the fruit, and BiteDelay is passed as the trailing PlayTracked argument.
            if (_item.itemState == ItemState.Held
                && FortniteCuePlayer.PlayTracked("CoconutEat", transform.position,
                    FortniteAudio.MixVolume, out var playback, BiteDelay))
            { Playback = playback; Playback.Attach(transform); }
        }
        /// <summary>
        /// A finished cast drops the reference without stopping the cue, so the cue plays out. A
        /// later Cancel then has nothing to stop.
        /// </summary>
        private void Finish() { Playback = null; }
        private void Cancel() { Playback?.Stop(); Playback = null; }
        private void OnDisable() { Cancel(); }
        private void OnDestroy()
        {
            // _item is null when Initialize never ran, so there are no handlers to remove.
            if (_item == null) return;
            _item.OnPrimaryStarted -= Begin;
            _item.OnPrimaryCancelled -= Cancel;
            _item.OnPrimaryFinishedCast -= Finish;
        }
        private static bool TryPlayInventory(string action, Vector3 position,
            out FortniteCuePlayer.CuePlayback playback)
        {
            playback = null;
            // Without the SFX player or its default mixer group, no cue is attempted and false is
            // returned.
            if (SFX_Player.instance == null || SFX_Player.instance.defaultMixerGroup == null) return false;
            try
            {
                return FortniteCuePlayer.PlayTracked(action, position,
                    FortniteAudio.MixVolume, out playback);
            }
            catch (Exception exception)
            {
                // Failures are logged and reported as false, so the patched native method carries
                // on normally.
                Debug.LogWarning($"Original fruit inventory cue unavailable for {action}: {exception.Message}");
                return false;
            }
        }


        // Plays the fruit inventory cue when a local pickup of a foraged fruit is accepted.
        [HarmonyPatch(typeof(CharacterItems), "OnPickupAccepted")]
        private static class AcceptedPickup
        {
            /// <summary>
            /// ___character is the patched CharacterItems instance's private character field; only
            /// the local character triggers the cue.
            /// </summary>
            private static void Prefix(byte slotID, Character ___character)
            {
                if (___character == null || !___character.IsLocal) return;
                // The fruit is identified by the slot's prefab. The cue plays at the character's
                // center before the native pickup handling runs.
                if (IsForagedFruit(___character.player?.GetItemSlot(slotID)?.prefab)
                    && TryPlayInventory(InventoryPickupCue, ___character.Center, out var playback))
                    LastInventoryPickup = playback;
            }
        }

        // Only an uncharged, uncached drop of the held fruit by the local master
        // client is remembered until the host places the item in the world.
        [HarmonyPatch(typeof(CharacterItems), "DropItemRpc")]
        private static class NativeDrop
        {
            private static void Prefix(Character ___character, float throwCharge, byte slotID,
                ItemInstanceData itemInstanceData, bool cacheToDroppedItems,
                out (Guid guid, ushort itemID, int viewID) __state)
            {
                // The outer pending value is saved for the Finalizer and then cleared, so a
                // rejected drop cannot inherit an earlier record.
                __state = _pendingDrop; _pendingDrop = default;
                // The instance GUID is the key matched later, so a drop whose GUID is empty could
                // never be confirmed and is ignored here.
                if (___character == null || !___character.IsLocal || !PhotonNetwork.IsMasterClient
                    || throwCharge != 0f || cacheToDroppedItems || itemInstanceData == null
                    || itemInstanceData.guid == Guid.Empty) return;
                var held = ___character.data.currentItem;
                var slot = ___character.player?.GetItemSlot(slotID);
                // The held item, the slot and the instance data must all carry the same GUID and
                // item ID, so only the fruit actually in hand is recorded.
                if (!IsForagedFruit(held) || held.itemState != ItemState.Held || held.photonView == null
                    || held.data?.guid != itemInstanceData.guid || slot?.data?.guid != itemInstanceData.guid
                    || slot.prefab == null || slot.prefab.itemID != held.itemID) return;
                // The held item's view ID is stored so the confirming Postfix can require a
                // different, newly placed object.
                _pendingDrop = (itemInstanceData.guid, held.itemID, held.photonView.ViewID);
            }
            /// <summary>
            /// Runs even if DropItemRpc throws, returning the field to its state before this call.
            /// </summary>
            private static void Finalizer((Guid guid, ushort itemID, int viewID) __state) { _pendingDrop = __state; }
        }

        // The native host confirms that the item is actually placed in the world.
        [HarmonyPatch(typeof(Item), "SetItemInstanceDataRPC")]
        private static class ConfirmGroundDrop
        {
            private static void Postfix(Item __instance, ItemInstanceData instanceData)
            {
                var pending = _pendingDrop;
                // The ground item must match the GUID and item ID, be a foraged fruit in Ground
                // state, and have a view ID other than the held one. Otherwise the pending drop
                // remains for a later call within the same drop.
                if (pending.guid == Guid.Empty || instanceData?.guid != pending.guid
                    || !IsForagedFruit(__instance) || __instance.itemID != pending.itemID
                    || __instance.itemState != ItemState.Ground || __instance.photonView == null
                    || __instance.photonView.ViewID == pending.viewID) return;
                // Cleared before playing, so a repeated RPC within one drop plays the cue only
                // once.
                _pendingDrop = default;
                if (TryPlayInventory(InventoryDropCue, __instance.Center(), out var playback))
                    LastInventoryDrop = playback;
            }
        }

        // Every foraged fruit gets its eating audio as it wakes.
        [HarmonyPatch(typeof(Item), "Awake")]
        private static class Install
        {
            private static void Postfix(Item __instance)
            {
                // Only matching fruit gets the component. Initialize must follow AddComponent at
                // once, because that is where the event handlers are subscribed.
                if (IsForagedFruit(__instance)) __instance.gameObject.AddComponent<ForagedFruitEatingAudio>().Initialize(__instance);
            }
        }

        // Cancel the eating cue once the item is no longer held.
        [HarmonyPatch(typeof(Item), "SetState")]
        private static class LeaveHands
        {
            private static void Postfix(Item __instance)
            {
                // Any state other than Held stops a cue that is still running.
                if (__instance.itemState != ItemState.Held && __instance.TryGetComponent<ForagedFruitEatingAudio>(out var owner)) owner.Cancel();
            }
        }

        // While the eating cue plays, the native use sound is held back from the completion.
        [HarmonyPatch(typeof(Item), "FinishCastPrimary")]
        private static class ReplaceNativeCompletionSound
        {
            private static void Prefix(Item __instance, out (ItemUseFeedback feedback, SFX_Instance sound) __state)
            {
                __state = default;
                // The Prefix runs before the original body, so Playback is still as Begin left it.
                // Only when a cue is running is the native sfxUsed stashed and cleared.
                if (__instance.TryGetComponent<ForagedFruitEatingAudio>(out var owner)
                    && owner.Playback != null && __instance.TryGetComponent<ItemUseFeedback>(out var feedback))
                { __state = (feedback, feedback.sfxUsed); feedback.sfxUsed = null; }
            }

            private static void Postfix((ItemUseFeedback feedback, SFX_Instance sound) __state)
            {
                // Puts the stashed sound back after the original method, so later uses of the item
                // keep their native completion sound.
                if (__state.feedback != null) __state.feedback.sfxUsed = __state.sound;
            }
        }
    }
    // Checks that edit, construction and legacy sources all play through
    // PEAK's native SFX mixer group.
    internal static class AudioRoutingValidation
    {
        /// <summary>
        /// Returns a PASS summary, or throws InvalidOperationException naming the first failed
        /// check. Either way, the finally block restores volume and stops the sources and groups it
        /// created.
        /// </summary>
        internal static string Run()
        {
            var sfx = SFX_Player.instance;
            var group = sfx != null ? sfx.defaultMixerGroup : null;
            // These preconditions fail before any state changes, so nothing needs restoring.
            if (group == null) throw new InvalidOperationException("Audio routing fixture requires the native SFX mixer group");
            if (FortniteConstructionAudio.ActiveGroups != 0)
                throw new InvalidOperationException("Audio routing fixture requires no active construction audio");

            var checks = 0;
            // Counts every check performed; the summary reports the total on a full pass.
            void Check(bool pass, string note) { checks++; if (!pass) throw new InvalidOperationException("Audio routing: " + note); }
            void Routed(AudioSource source, string note)
            {
                Check(source != null && source.outputAudioMixerGroup == group, note);
            }

            var originalVolume = FortniteAudio.MixVolume;
            // The legacy source is a private static field read by reflection. It may be null
            // before first use, and if it is already playing the fixture refuses to run.
            var legacySource = typeof(FortniteAudio).GetField("_source",
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
                ?.GetValue(null) as AudioSource;
            if (legacySource != null && legacySource.isPlaying)
                throw new InvalidOperationException("Routing fixture requires idle legacy source");
            AudioSource legacyAfter = null;
            var originalPitch = legacySource != null ? legacySource.pitch : 1f;
            var playbacks = new List<FortniteCuePlayer.CuePlayback>();
            try
            {
                // A near-zero mix volume keeps every test cue practically inaudible while sources
                // are still created and routed.
                FortniteAudio.MixVolume = 0.00001f;

                Check(!PeakAudioRouting.TryRouteSfx(null), "null source is safe to retry");

                // The edit cue creates one native source routed to the SFX group.
                Check(FortniteCuePlayer.PlayTracked("EditCell", null, 0.00001f, out var edit),
                    "edit cue creates a source");
                playbacks.Add(edit);
                var editSources = FortniteCuePlayer.PlaybackSources(edit);
                Check(editSources.Length == 1, "edit cue has one original source");
                Routed(editSources[0], "edit cue uses the exact native SFX group");

                var center = MainCamera.instance != null
                    ? MainCamera.instance.transform.position : Vector3.zero;
                // Begin with zero elapsed time creates the loop group. PlayStart on the same id
                // then refreshes that group and adds its start cue.
                Check(FortniteConstructionAudio.Begin(960001, BuildMaterial.Wood, center, 0f),
                    "construction loop creates a source");
                var loop = FortniteConstructionAudio.LoopSource(960001);
                Routed(loop, "construction loop uses the exact native SFX group");

                Check(FortniteConstructionAudio.PlayStart(960001,
                        BuildMaterial.Wood, center, 0.5f),
                    "construction start creates a source");
                var start = FortniteConstructionAudio.StartPlayback(960001);
                playbacks.Add(start);
                var startSources = FortniteCuePlayer.PlaybackSources(start);
                Check(startSources.Length == 1, "construction start has one source");
                Routed(startSources[0], "construction start uses the exact native SFX group");

                Check(loop.clip != null, "original loop wave is available for the legacy path");
                // The legacy path is played with the loop clip's name, and its source is read
                // again afterwards because it may exist only after this call.
                FortniteAudio.Play(loop.clip.name, 0.00001f);
                Routed(legacyAfter = typeof(FortniteAudio).GetField("_source",
                        System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
                    ?.GetValue(null) as AudioSource, "legacy one-shot uses the exact native SFX group");
                return $"PASS PEAK audio routing: {checks} checks; actual edit, construction start, construction loop and legacy sources share the native SFX/UI mixer group; no PEAK settings changed";
            }
            finally
            {
                // The legacy source is stopped and its pitch restored to the value captured before
                // the test.
                if (legacyAfter != null) { legacyAfter.Stop(); legacyAfter.pitch = originalPitch; }
                FortniteConstructionAudio.End(960001);
                foreach (var playback in playbacks) playback?.Stop();
                FortniteAudio.MixVolume = originalVolume;
            }
        }
    }
    // Checks how construction start and loop groups are admitted, ducked,
    // evicted and cleaned up.
    internal static class AudioStackValidation
    {
        internal static string Run()
        {
            if (FortniteConstructionAudio.ActiveGroups != 0)
                throw new InvalidOperationException("Stack fixture requires no active construction audio");
            var volume = FortniteAudio.MixVolume;
            var checks = 0;
            void Check(bool pass, string text) { checks++; if (!pass) throw new InvalidOperationException("Audio stacking: " + text); }
            var starts = new List<FortniteCuePlayer.CuePlayback>();
            try
            {
                FortniteAudio.MixVolume = 0.00001f;
                Check(FortniteConstructionAudio.GroupLimit == 8, "recovered platform-scaled desktop group count");
                var center = MainCamera.instance != null ? MainCamera.instance.transform.position : Vector3.zero;
                var forward = MainCamera.instance != null ? MainCamera.instance.transform.forward : Vector3.forward;
                // Eight groups placed 0.2 m to 1.6 m ahead of the camera fill the budget in order
                // of increasing distance; materials cycle through values 0, 1 and 2.
                for (var i = 0; i < 8; i++)
                {
                    var id = 950000 + i;
                    var material = (BuildMaterial)(i % 3);
                    var position = center + forward * (0.2f + i * 0.2f);
                    // With an elapsed time of 1, the loop starts part-way into its clip whenever
                    // the catalog delay is shorter. The timeSamples check below relies on this.
                    Check(FortniteConstructionAudio.Begin(id, material, position, 1f), "loop admitted within source group budget");
                    Check(FortniteConstructionAudio.PlayStart(id, material, position, 0.5f), "one source start in the same piece group");
                    var loop = FortniteConstructionAudio.LoopSource(id);
                    var start = FortniteConstructionAudio.StartPlayback(id);
                    starts.Add(start);
                    Check(loop != null && loop.loop && loop.timeSamples > 0 && loop.spatialBlend == 1f, "full-wave spatial loop resumes elapsed phase");
                    Check(start != null && FortniteCuePlayer.PlaybackSources(start).Length == 1, "one source start voice");
                    // A second Begin for the same id must refresh and keep the same AudioSource,
                    // and a second PlayStart must be refused with the start playback unchanged.
                    Check(FortniteConstructionAudio.Begin(id, material, position, 1f) && loop == FortniteConstructionAudio.LoopSource(id), "reconcile refresh reuses loop source");
                    Check(!FortniteConstructionAudio.PlayStart(id, material, position, 0.5f) && start == FortniteConstructionAudio.StartPlayback(id), "duplicate placement notification cannot layer start cue");
                    Check(FortniteConstructionAudio.ActiveGroups == i + 1, "one shared start-loop group per piece");
                }
                // Group 950000 was ducked once by each of the seven later additions, so its factor
                // is 0.8^7, about 0.2097.
                Check(Mathf.Abs(FortniteConstructionAudio.GroupDuck(950000) - Mathf.Pow(0.8f, 7)) < 0.00001f, "recovered duck factor compounds on older groups");
                Check(Mathf.Abs(starts[0].Gain - FortniteConstructionAudio.GroupDuck(950000)) < 0.00001f, "start and loop share ducking");
                // A ninth group 100 m away is farther than every admitted group, so Admit rejects
                // it and the count stays at 8.
                Check(!FortniteConstructionAudio.Begin(950100, BuildMaterial.Wood, center + forward * 100f, 1f) && FortniteConstructionAudio.ActiveGroups == 8, "distant ninth group cannot stack above budget");
                var evicted = starts[7];
                // At 0.05 m the new group is nearer than the farthest one (950007 at 1.6 m), which
                // is evicted along with its start playback.
                Check(FortniteConstructionAudio.Begin(950101, BuildMaterial.Wood, center + forward * 0.05f, 1f), "nearer group replaces farthest");
                Check(FortniteConstructionAudio.ActiveGroups == 8 && FortniteConstructionAudio.LoopSource(950007) == null && evicted.Stopped && evicted.ActiveVoices == 0, "eviction stops both start and loop immediately");

                var firstLoop = FortniteConstructionAudio.LoopSource(950000);
                // Twenty rejected attempts must not evict or rebuild anything, so the nearest loop
                // keeps its AudioSource.
                for (var retry = 0; retry < 20; retry++)
                    Check(!FortniteConstructionAudio.Begin(950100, BuildMaterial.Wood, center + forward * 100f, 1f), "repeated rejected group stays silent");
                Check(firstLoop == FortniteConstructionAudio.LoopSource(950000), "overflow retries do not churn retained voices");

                FortniteConstructionAudio.End(950000);
                Check(FortniteConstructionAudio.ActiveGroups == 7 && starts[0].Stopped, "piece completion/destruction stops its whole group");
                // Ending the same id twice checks that Remove ignores an id it does not know.
                FortniteConstructionAudio.End(950000);
                Check(FortniteConstructionAudio.ActiveGroups == 7, "duplicate end is harmless");
                FortniteConstructionAudio.StopAll();
                Check(FortniteConstructionAudio.ActiveGroups == 0, "scene/reset cleanup clears groups");
                foreach (var start in starts) Check(start.ActiveVoices == 0, "cleanup leaves no detached construction start");
                return $"PASS construction stacking: {checks} checks; desktop8 shared start+loop groups, source0.8 ducking, refresh/start dedup, nearest admission, phase resume and coupled cleanup; admission/envelope defaults remain migrated";
            }
            finally
            {
                // Cleanup runs on pass and failure alike, and restores the mix volume captured at
                // entry.
                FortniteConstructionAudio.StopAll();
                foreach (var start in starts) start?.Stop();
                FortniteAudio.MixVolume = volume;
            }
        }
    }
}
