/*
 * Replaces the rocket pack's native fuse sound with a six-voice charge cue for packs lying on the
 * ground or worn by a character. When a ground rocket pack starts, one static preparation tied to
 * the plugin instance and the active scene loads the cue's waves one per frame. The RocketLight
 * transpiler routes the native litSFX.SetActive(true) call through ActivateFuseAudio.
 * ActivateFuseAudio consumes that preparation, or loads the cue synchronously, then plays it and
 * records which pack owns the fuse. LateUpdate stops the charge after 3 s or once ownership fails,
 * and RocketFire or RocketExtinguish stop it earlier.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.SceneManagement;
using Debug = UnityEngine.Debug;

namespace PeakFortnite.Runtime;

internal sealed class RocketpackChargeAudio : MonoBehaviour
{
    internal const string ChargeCue = "RocketpackFuse";
    /// <summary>
    /// Shared by all instances. It is read through CurrentPreparation, which hides it once it is
    /// stale.
    /// </summary>
    private static ChargePreparation? _preparation;

    private const int ChargeVoiceCount = 6;

    private Peak.RocketFX? _effect;
    private Rocketpack? _ground;
    private Character? _wearer;
    private Guid _wornGuid;
    private float _expires;

    /// <summary>
    /// A preparation counts only while its plugin instance is still the live one and the active
    /// scene is unchanged. Otherwise callers see null and a new preparation can be queued.
    /// </summary>
    private static ChargePreparation? CurrentPreparation =>
        _preparation is null
            || _preparation.Owner == null
            || _preparation.Owner != Plugin.Instance
            || (SceneHandle)_preparation.Scene != SceneManager.GetActiveScene().handle
            ? null : _preparation;
    /// <summary>
    /// Diagnostic figures from the current preparation, or zero when none is valid.
    /// </summary>
    internal static int PreparedChargeWaves => CurrentPreparation?.LoadedWaves ?? 0;
    internal static double PreparedChargeSlowestLoadMs => CurrentPreparation?.SlowestLoadMs ?? 0;
    internal static int PreparedChargeSlowestLoadCollections => CurrentPreparation?.CollectionsDuringSlowestLoad ?? 0;
    internal FortniteCuePlayer.CuePlayback? Charge { get; private set; }

    private void Awake() => _effect = GetComponent<Peak.RocketFX>();

    private static void QueuePreparation()
    {
        var owner = Plugin.Instance;
        // At most one valid preparation exists at a time; other ground packs starting in the same
        // scene reuse it.
        if (owner == null || !owner.isActiveAndEnabled || FortniteAudio.MixVolume <= 0
            || CurrentPreparation != null) return;
        var preparation = new ChargePreparation(owner, (int)SceneManager.GetActiveScene().handle);
        _preparation = preparation;
        // Runs on the plugin object rather than on a rocket, so no rocket's lifetime ends it.
        owner.StartCoroutine(PrepareOneCharge(preparation));
    }

    // Loads one wave per frame.
    private static IEnumerator PrepareOneCharge(ChargePreparation preparation)
    {
        while (true)
        {
            yield return null;
            // Stops once this preparation has been consumed by BeginCharge, replaced, or gone
            // stale.
            if (!ReferenceEquals(CurrentPreparation, preparation)) break;
            bool loaded;
            try
            {
                // The first frame only creates the prepared cue; wave loading begins on the next
                // frame.
                if (preparation.Cue == null)
                {
                    preparation.Cue = FortniteCuePlayer.PrepareFinite(ChargeCue);
                    if (preparation.Cue == null) break;
                    continue;
                }
                // Collections are counted only while LabAudioSilence.Active. Otherwise -1 marks
                // them as unmeasured and 0 is recorded.
                int initialCollections = LabAudioSilence.Active
                    ? GC.CollectionCount(0) : -1;
                long started = Stopwatch.GetTimestamp();
                loaded = preparation.Cue.LoadNextWave();
                if (loaded)
                {
                    preparation.LoadedWaves++;
                    // Converts Stopwatch ticks to milliseconds. Only the slowest single wave load
                    // is kept, along with the collections seen during it.
                    double milliseconds = (Stopwatch.GetTimestamp() - started)
                        * 1000d / Stopwatch.Frequency;
                    if (milliseconds > preparation.SlowestLoadMs)
                    {
                        preparation.SlowestLoadMs = milliseconds;
                        preparation.CollectionsDuringSlowestLoad = initialCollections < 0
                            ? 0 : GC.CollectionCount(0) - initialCollections;
                    }
                }
            }
            catch (Exception error)
            {
                Debug.LogWarning($"Original Rocket Ram charge preparation unavailable: {error.Message}");
                break;
            }
            // Running out of waves at exactly six is success, and the preparation stays shared for
            // BeginCharge. Any other count abandons it.
            if (!loaded && preparation.LoadedWaves == ChargeVoiceCount) yield break;
            if (!loaded || preparation.LoadedWaves > ChargeVoiceCount) break;
        }
        // Cleared only if it is still the shared one, so a newer preparation queued meanwhile
        // survives.
        if (ReferenceEquals(_preparation, preparation)) _preparation = null;
    }

    private static bool IsGroundFuse(Peak.RocketFX effect, Rocketpack ground)
    {
        return ground != null
            && ground.isActiveAndEnabled
            && ground.rocketFX == effect
            && ground.lit
            && ground.backpack != null
            && ground.backpack.isActiveAndEnabled
            && ground.backpack.itemState == ItemState.Ground;
    }

    private static Guid WornFuseGuid(Peak.RocketFX effect, Character wearer)
    {
        // An empty guid means this effect is not a lit, not-yet-active rocket on this wearer.
        if (wearer == null
            || !wearer.isActiveAndEnabled
            || wearer.refs.backpackHandler?.rocketpackVisuals?.rocketFX != effect
            || wearer.refs.movement?.rocketLit != true
            || wearer.refs.movement.rocketActive)
            return Guid.Empty;
        var slot = wearer.player?.backpackSlot;
        var items = wearer.refs.items;
        // Also refuses when the selected item slot is the backpack slot itself.
        if (slot?.backpackType != BackpackSlot.BackpackType.Rocketpack
            || items == null
            || (items.currentSelectedSlot.IsSome
                && items.currentSelectedSlot.Value == slot.itemSlotID))
            return Guid.Empty;
        // The slot's item guid lets OwnsCharge notice if a different pack occupies the slot later.
        return slot.data?.guid ?? Guid.Empty;
    }

    private bool OwnsCharge()
    {
        if (_effect == null || !_effect.isActiveAndEnabled) return false;
        // A ground pack is rechecked directly. Otherwise the wearer must still yield the same
        // non-empty guid that was recorded when the charge began.
        return _ground != null
            ? IsGroundFuse(_effect, _ground)
            : WornFuseGuid(_effect, _wearer!) == _wornGuid
              && _wornGuid != Guid.Empty;
    }

    private bool KeepCharge()
    {
        if (Charge is null) return false;
        // A charge lasts at most 3 s and only while ownership holds; LateUpdate runs this check
        // every frame.
        if (Time.time < _expires && OwnsCharge()) return true;
        StopCharge();
        return false;
    }

    private bool BeginCharge(Rocketpack? ground, Character? wearer, Guid wornGuid)
    {
        FortniteCuePlayer.CuePlayback? playback = null;
        try
        {
            var preparation = CurrentPreparation;
            // Cleared before use, so each preparation feeds one charge only, even if playback then
            // fails.
            _preparation = null;
            var cue = preparation?.Cue ?? FortniteCuePlayer.PrepareFinite(ChargeCue);
            int loaded = preparation?.LoadedWaves ?? 0;
            while (cue?.LoadNextWave() == true) loaded++;
            // Anything but six loaded waves and six active voices is failure. The playback is
            // stopped and the native sound takes over. A null cue leaves the count at 0, so cue is
            // never dereferenced.
            if (loaded != ChargeVoiceCount
                || !cue!.TryPlay(transform.position, FortniteAudio.MixVolume, out playback)
                || playback!.ActiveVoices != ChargeVoiceCount)
            {
                playback?.Stop();
                return false;
            }
            playback.Attach(transform);
            _ground = ground;
            _wearer = wearer;
            _wornGuid = wornGuid;
            _expires = Time.time + 3;
            Charge = playback;
            return true;
        }
        catch (Exception error)
        {
            playback?.Stop();
            Debug.LogWarning($"Original Rocket Ram charge unavailable: {error.Message}");
            return false;
        }
    }

    private void StopCharge()
    {
        Charge?.Stop();
        Charge = null;
        _ground = null;
        _wearer = null;
        _wornGuid = Guid.Empty;
    }

    private void LateUpdate() => KeepCharge();
    private void OnDisable() => StopCharge();

    private static bool TryReplace(Peak.RocketFX effect, float normalizedTime)
    {
        if (effect.TryGetComponent<RocketpackChargeAudio>(out var existing)
            && existing.KeepCharge()) return true;
        // New charges start only on a call with normalizedTime exactly 0, while the native fuse
        // sound is off and the mixer exists. Later calls only keep an existing charge alive.
        if (normalizedTime != 0 || effect.litSFX.activeSelf || !effect.isActiveAndEnabled
            || FortniteAudio.MixVolume <= 0 || SFX_Player.instance == null
            || SFX_Player.instance.defaultMixerGroup == null) return false;

        // A Rocketpack parent means a ground pack; otherwise the fuse must belong to the character
        // wearing it.
        var ground = effect.GetComponentInParent<Rocketpack>();
        Character? wearer = null;
        var wornGuid = Guid.Empty;
        if (ground != null)
        {
            if (!IsGroundFuse(effect, ground)) return false;
        }
        else
        {
            wearer = effect.GetComponentInParent<Character>();
            wornGuid = WornFuseGuid(effect, wearer);
            if (wornGuid == Guid.Empty) return false;
        }
        if (existing == null)
            existing = effect.gameObject.AddComponent<RocketpackChargeAudio>();
        // A disabled component would never run LateUpdate to end the charge, so it is not used.
        return existing.isActiveAndEnabled && existing.BeginCharge(ground, wearer, wornGuid);
    }

    /// <summary>
    /// Owner and Scene decide whether the preparation is still valid; the counters feed the
    /// diagnostic properties.
    /// </summary>
    private sealed class ChargePreparation
    {
        internal readonly Plugin Owner;
        internal readonly int Scene;
        internal FortniteCuePlayer.PreparedCue? Cue;
        internal int LoadedWaves;
        internal double SlowestLoadMs;
        internal int CollectionsDuringSlowestLoad;

        internal ChargePreparation(Plugin owner, int scene)
        {
            Owner = owner;
            Scene = scene;
        }
    }

    [HarmonyPatch(typeof(Backpack), "Start")]
    private static class NativeGroundPack
    {
        private static void Postfix(Backpack __instance)
        {
            // Queues a preparation only for a rocket pack that starts on the ground and is linked
            // to its RocketFX.
            if (__instance.backpackType == BackpackSlot.BackpackType.Rocketpack
                && __instance.itemState == ItemState.Ground
                && __instance.TryGetComponent<Rocketpack>(out var ground)
                && ground.backpack == __instance && ground.rocketFX != null)
                QueuePreparation();
        }
    }

    [HarmonyPatch(typeof(Peak.RocketFX), "RocketLight")]
    private static class NativeLight
    {
        private static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
            System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
        {
            var code = new System.Collections.Generic.List<CodeInstruction>(instructions);
            var sound = AccessTools.Field(typeof(Peak.RocketFX), nameof(Peak.RocketFX.litSFX));
            var setActive = AccessTools.Method(typeof(GameObject), nameof(GameObject.SetActive),
                new[] { typeof(bool) });
            var replacement = AccessTools.Method(typeof(RocketpackChargeAudio),
                nameof(ActivateFuseAudio));
            // Requires exactly one litSFX load, preceded by ldarg.0 and followed by ldc.i4.1 and
            // SetActive(bool). Otherwise the method is left unchanged.
            int fieldLoad = code.FindIndex(item =>
                item.opcode == OpCodes.Ldfld && Equals(item.operand, sound));
            if (sound is null || setActive is null || replacement is null
                || fieldLoad < 1 || fieldLoad + 2 >= code.Count
                || code.Count(item =>
                    item.opcode == OpCodes.Ldfld && Equals(item.operand, sound)) != 1
                || code[fieldLoad - 1].opcode != OpCodes.Ldarg_0
                || code[fieldLoad + 1].opcode != OpCodes.Ldc_I4_1
                || !code[fieldLoad + 2].Calls(setActive))
            {
                Debug.LogWarning("RocketFX fuse audio call changed. Using native fuse audio.");
                return code;
            }
            // The field load becomes a no-op and true is replaced by RocketLight's first argument.
            // This leaves the instance and normalizedTime on the stack for the static call to
            // ActivateFuseAudio.
            code[fieldLoad].opcode = OpCodes.Nop;
            code[fieldLoad].operand = null;
            code[fieldLoad + 1].opcode = OpCodes.Ldarg_1;
            code[fieldLoad + 1].operand = null;
            code[fieldLoad + 2].opcode = OpCodes.Call;
            code[fieldLoad + 2].operand = replacement;
            return code;
        }
    }

    private static void ActivateFuseAudio(Peak.RocketFX effect, float normalizedTime)
    {
        // If the charge cue is not taken, the native fuse sound is switched on as the unpatched
        // code did.
        if (!TryReplace(effect, normalizedTime))
            effect.litSFX.SetActive(true);
    }

    [HarmonyPatch]
    private static class NativeFuseEnd
    {
        private static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Peak.RocketFX), "RocketFire");
            yield return AccessTools.Method(typeof(Peak.RocketFX), "RocketExtinguish");
        }

        /// <summary>
        /// Stops the charge before the rocket fires or goes out.
        /// </summary>
        private static void Prefix(Peak.RocketFX __instance)
        {
            if (__instance.TryGetComponent<RocketpackChargeAudio>(out var active))
                active.StopCharge();
        }
    }
}
