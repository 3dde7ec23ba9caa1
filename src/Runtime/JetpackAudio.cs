/*
 * Plays replacement start, stop and fuel-out sounds for a worn jetpack by patching the character
 * movement jetpack RPC. The Harmony prefix notes whether fuel is arriving while the jetpack is
 * still inactive. The postfix adds a JetpackAudio component to the jetpack when a live boost first
 * appears and passes each later call to Observe. Observe plays the start and fuel-out cues, and
 * LateUpdate plays the stop cue when thrust ends with fuel left. Clear resets everything whenever
 * the wearer, jetpack or backpack instance changes, or when the component is disabled.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PeakFortnite.Runtime;
/// <summary>Lightweight item-owned replacement voices over the original Jetpack start/stop/empty cues.</summary>
internal sealed class JetpackAudio : MonoBehaviour
{
    internal const string BoostStartCue = "JetpackBoostStart";
    internal const string BoostStopCue = "JetpackBoostStop";
    internal const string FuelOutCue = "JetpackFuelOut";
    /// <summary>
    /// Harmony field reference to the jetpack's private _active flag, read before and after the RPC
    /// to detect state changes.
    /// </summary>
    private static readonly AccessTools.FieldRef<Peak.Jetpack, bool> ReadActive =
        AccessTools.FieldRefAccess<Peak.Jetpack, bool>("_active");
    private Character _wearer;
    private Peak.Jetpack _jetpack;
    private ItemInstanceData _instance;
    /// <summary>
    /// Set by active thrust with fuel; both the fuel-out and stop cues require it, so neither plays
    /// without a preceding boost.
    /// </summary>
    private bool _hadThrust;
    /// <summary>
    /// Kept so Clear can stop every fuel-out voice; finished ones are pruned before each new one is
    /// added.
    /// </summary>
    private readonly List<FortniteCuePlayer.CuePlayback> _depletionVoices = new();
    internal FortniteCuePlayer.CuePlayback BoostStart { get; private set; }
    internal FortniteCuePlayer.CuePlayback BoostStop { get; private set; }
    internal FortniteCuePlayer.CuePlayback FuelOut { get; private set; }
    private bool StartStopActive => (BoostStart?.Active ?? false) || (BoostStop?.Active ?? false);

    [HarmonyPatch(typeof(CharacterMovement), "JetpackRPC")]
    private static class NativeThrust
    {
        private static void Prefix(Character ___character, float fuel, out (Peak.Jetpack jetpack, ItemInstanceData instance, bool wasInactive) __state)
        {
            if (!TryGetWornJetpack(___character, out var jetpack, out var instance))
            { __state = default; return; }
            // Computed before the original RPC runs, so for fuel 0.5 with _active false this is
            // true and marks a starting boost.
            __state = (jetpack, instance, fuel > 0f && !ReadActive(jetpack));
        }
        private static void Postfix(Character ___character, float fuel, (Peak.Jetpack jetpack, ItemInstanceData instance, bool wasInactive) __state)
        {
            var (jetpack, instance, wasInactive) = __state;
            if (jetpack == null) return;
            JetpackAudio audio;
            if (!jetpack.TryGetComponent(out audio))
            {
                // A component is only created for a live boost, so fuel-out or inactive calls on a
                // jetpack without one stay silent.
                if (fuel <= 0f || !ReadActive(jetpack)) return;
                audio = jetpack.gameObject.AddComponent<JetpackAudio>();
            }
            if (audio.isActiveAndEnabled) audio.Observe(___character, jetpack, instance, fuel, wasInactive);
        }
    }

    private static bool TryGetWornJetpack(Character wearer, out Peak.Jetpack jetpack, out ItemInstanceData instance)
    {
        jetpack = null; instance = null;
        if (wearer == null || !wearer.isActiveAndEnabled || wearer.data == null || wearer.data.dead ||
            wearer.data.fullyPassedOut) return false;
        var backpack = wearer.player?.backpackSlot;
        var items = wearer.refs.items;
        if (backpack == null || backpack.backpackType != BackpackSlot.BackpackType.Jetpack ||
            backpack.data == null || items == null || (items.currentSelectedSlot.IsSome &&
                items.currentSelectedSlot.Value == 3)) return false;
        jetpack = wearer.refs.backpackHandler?.jetpack;
        if (jetpack == null || !jetpack.isActiveAndEnabled) return false;
        instance = backpack.data;
        return true;
    }
    private bool SameInstance(ItemInstanceData instance)
        => ReferenceEquals(instance, _instance)
           || (_instance != null && _instance.guid != Guid.Empty && _instance.guid == instance.guid);

    private void Observe(Character wearer, Peak.Jetpack jetpack, ItemInstanceData instance, float fuel, bool start)
    {
        if (!SameInstance(instance)) { Clear(); _wearer = wearer; _jetpack = jetpack; _instance = instance; }
        if (fuel > 0f)
        {
            if (!ReadActive(jetpack)) return;
            _hadThrust = true;
            // The start cue is skipped while a start or stop voice still plays, avoiding overlap
            // on rapid toggles.
            if (start && !StartStopActive) BoostStart = PlayAttached(BoostStartCue);
        }
        else if (fuel == 0f && _hadThrust)
        {
            _hadThrust = false;
            if (!ReadActive(jetpack)) return;
            _depletionVoices.RemoveAll(voice => !voice.Active);
            FuelOut = PlayAttached(FuelOutCue);
            if (FuelOut != null) _depletionVoices.Add(FuelOut);
        }
    }
    private FortniteCuePlayer.CuePlayback PlayAttached(string action)
    {
        var part = _wearer.refs.hip;
        // Voices follow the hip transform; without a hip nothing plays.
        if (part == null) return null; FortniteCuePlayer.CuePlayback voice = null;
        try
        {
            var transform = part.transform;
            if (!FortniteCuePlayer.PlayTracked(action, transform.position, FortniteAudio.MixVolume,
                out voice)) return null;
            voice.Attach(transform); return voice;
        }
        catch (Exception exception)
        {
            // A voice created before the failure is stopped so no detached sound keeps playing.
            voice?.Stop(); UnityEngine.Debug.LogWarning("Original Jetpack cue unavailable: " + exception.Message);
            return null;
        }
    }
    private void LateUpdate()
    {
        if (_instance == null) return;
        if (!TryGetWornJetpack(_wearer, out var jetpack, out var instance) || jetpack != _jetpack ||
            !SameInstance(instance)) { Clear(); return; }
        // The stop cue fires once, in the first frame where _active is false after thrust was
        // seen.
        if (!_hadThrust || ReadActive(jetpack)) return;
        _hadThrust = false;
        // Requires fuel remaining above zero, since running dry is handled by the fuel-out cue.
        if (!StartStopActive && instance.TryGetDataEntry(DataEntryKey.FuelInventory, out FloatItemData fuel) &&
            fuel.Value > 0f) BoostStop = PlayAttached(BoostStopCue);
    }
    private void Clear()
    {
        BoostStart?.Stop();
        BoostStop?.Stop();
        foreach (var voice in _depletionVoices) voice.Stop();
        _depletionVoices.Clear();
        BoostStart = BoostStop = FuelOut = null;
        _hadThrust = false; _wearer = null; _jetpack = null; _instance = null;
    }
    private void OnDisable() => Clear();
}
