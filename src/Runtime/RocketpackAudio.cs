/*
 * Replaces the rocket pack's native flight sound with three tracked cues (launch, flight, wind)
 * attached to the RocketFX object. When the fuse is lit, a postfix starts a coroutine that
 * pre-loads the cues' waves one per frame and keeps them only until the expected fire time plus a
 * margin. The RocketFire transpiler reroutes the native fireSFX.SetActive(true) call to
 * ActivateFireAudio. ActivateFireAudio plays the cues and switches the native object on instead
 * whenever playback fails. Extinguishing fades the cues out, and disabling the component stops
 * them at once.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace PeakFortnite.Runtime;

internal sealed class RocketpackAudio : MonoBehaviour
{
    internal const string LaunchCue = "RocketpackLaunch";
    internal const string FlightCue = "RocketpackFlight";
    internal const string FlightWindCue = "RocketpackFlightWind";

    /// <summary>
    /// Set only after all three cues started with their expected voice counts; it stops BeginFlight
    /// from restarting and the fuse patch from preparing again.
    /// </summary>
    private bool _firing;
    private Coroutine? _preparing;
    /// <summary>
    /// Cues pre-loaded by PrepareFlight. Any slot may be null, and then PlayAttached loads and
    /// plays that cue directly.
    /// </summary>
    private (
        FortniteCuePlayer.PreparedCue? Launch,
        FortniteCuePlayer.PreparedCue? Flight,
        FortniteCuePlayer.PreparedCue? FlightWind) _prepared;
    internal FortniteCuePlayer.CuePlayback? Launch { get; private set; }
    internal FortniteCuePlayer.CuePlayback? Flight { get; private set; }
    internal FortniteCuePlayer.CuePlayback? FlightWind { get; private set; }

    private bool BeginFlight()
    {
        if (_firing) return true;
        // Copied first because Stop clears _prepared through CancelPreparation.
        var prepared = _prepared;
        Stop();
        try
        {
            Launch = PlayAttached(LaunchCue, 3, prepared.Launch);
            Flight = PlayAttached(FlightCue, 1, prepared.Flight);
            FlightWind = PlayAttached(FlightWindCue, 1, prepared.FlightWind);
            // All three must play. A partial set is torn down by the Stop below, so the caller
            // enables the native sound instead.
            _firing = Launch != null && Flight != null && FlightWind != null;
            if (_firing) return true;
        }
        catch (Exception error) { Debug.LogWarning($"Original Rocket Ram playback unavailable: {error.Message}"); }
        Stop();
        return false;
    }

    private IEnumerator PrepareFlight(float normalizedFuse)
    {
        // Keeps the prepared cues until the fuse should have run out, plus 0.35 s. A fuse at 0.5
        // gives 3 × 0.5 + 0.35 = 1.85 s from now; at 1 or above it is only 0.35 s.
        float expires = Time.time + 3f * (1f - Mathf.Clamp01(normalizedFuse)) + 0.35f;
        yield return null;
        _prepared = (
            FortniteCuePlayer.PrepareFinite(LaunchCue),
            FortniteCuePlayer.PrepareFinite(FlightCue),
            FortniteCuePlayer.PrepareFinite(FlightWindCue));
        foreach (var cue in new[] { _prepared.Launch, _prepared.Flight, _prepared.FlightWind })
            while (cue?.LoadNextWave() == true) yield return null;
        yield return new WaitForSeconds(Mathf.Max(0f, expires - Time.time));
        _preparing = null;
        // Expired preparations are discarded, so a later BeginFlight loads and plays each cue on
        // demand.
        _prepared = default;
    }

    private FortniteCuePlayer.CuePlayback? PlayAttached(
        string cue,
        int expectedVoices,
        FortniteCuePlayer.PreparedCue? prepared)
    {
        if (!(prepared is not null
                ? prepared.TryPlay(transform.position, FortniteAudio.MixVolume, out var playback)
                : FortniteCuePlayer.PlayTracked(
                    cue, transform.position, FortniteAudio.MixVolume, out playback)))
            return null;
        // A voice count other than the expected one (3 for launch, 1 for the others) counts as
        // failure, and the playback is stopped rather than left half-built.
        if (playback!.ActiveVoices != expectedVoices)
        {
            playback.Stop();
            return null;
        }

        playback.Attach(transform);
        return playback;
    }

    private void EndFlight()
    {
        CancelPreparation();
        // The fades leave the playback references set; only Stop clears them.
        if (!_firing) return;
        _firing = false;
        Launch?.FadeOut(0.9f);
        Flight?.FadeOut(1.3f);
        FlightWind?.FadeOut(1.3f);
    }

    private void CancelPreparation()
    {
        if (_preparing != null) StopCoroutine(_preparing);
        _preparing = null;
        _prepared = default;
    }

    private void Stop()
    {
        CancelPreparation();
        _firing = false;
        Launch?.Stop();
        Flight?.Stop();
        FlightWind?.Stop();
        Launch = Flight = FlightWind = null;
    }

    private void OnDisable() => Stop();

    private static bool CanPlay(Peak.RocketFX owner)
    {
        return owner.isActiveAndEnabled
            && FortniteAudio.MixVolume > 0f
            && SFX_Player.instance != null
            && SFX_Player.instance.defaultMixerGroup != null;
    }

    private static RocketpackAudio Attach(Peak.RocketFX owner)
    {
        return owner.TryGetComponent<RocketpackAudio>(out var audio)
            ? audio
            : owner.gameObject.AddComponent<RocketpackAudio>();
    }

    private static void ActivateFireAudio(Peak.RocketFX owner, bool active)
    {
        // Only the enabling call tries the replacement. When it fails, control falls through so
        // the native object is switched on as before.
        if (active && CanPlay(owner))
        {
            if (Attach(owner).BeginFlight()) return;
        }
        else if (owner.TryGetComponent<RocketpackAudio>(out var audio))
            audio.Stop();
        owner.fireSFX.SetActive(active);
    }

    [HarmonyPatch(typeof(Peak.RocketFX), "RocketLight")]
    private static class NativeFuse
    {
        private static void Postfix(Peak.RocketFX __instance, float normalizedTime)
        {
            if (!CanPlay(__instance)) return;
            var audio = Attach(__instance);
            // Repeated fuse calls start at most one coroutine, and none once flight audio plays.
            if (audio._preparing != null || audio._firing) return;
            audio._preparing = audio.StartCoroutine(audio.PrepareFlight(normalizedTime));
        }
    }

    [HarmonyPatch(typeof(Peak.RocketFX), "RocketFire")]
    private static class NativeThrust
    {
        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            var nativeSound = AccessTools.Field(typeof(Peak.RocketFX), nameof(Peak.RocketFX.fireSFX));
            var setActive = AccessTools.Method(typeof(GameObject), nameof(GameObject.SetActive));
            // Expects ldarg.0, ldfld fireSFX, ldc.i4.1, call SetActive, anchored on the first load
            // of that field.
            int fieldLoad = code.FindIndex(item =>
                item.opcode == System.Reflection.Emit.OpCodes.Ldfld
                && Equals(item.operand, nativeSound));
            if (fieldLoad < 1
                || fieldLoad + 2 >= code.Count
                || code[fieldLoad - 1].opcode != System.Reflection.Emit.OpCodes.Ldarg_0
                || code[fieldLoad + 1].opcode != System.Reflection.Emit.OpCodes.Ldc_I4_1
                || !code[fieldLoad + 2].Calls(setActive))
            {
                Debug.LogWarning("RocketFX fire audio call changed. Using native flight audio.");
                return code;
            }

            // With the field load gone, the instance and true stay on the stack, matching
            // ActivateFireAudio(owner, active), so the SetActive call becomes a static call to it.
            code[fieldLoad].opcode = System.Reflection.Emit.OpCodes.Nop;
            code[fieldLoad].operand = null;
            code[fieldLoad + 2].opcode = System.Reflection.Emit.OpCodes.Call;
            code[fieldLoad + 2].operand =
                AccessTools.Method(typeof(RocketpackAudio), nameof(ActivateFireAudio));
            return code;
        }
    }

    [HarmonyPatch(typeof(Peak.RocketFX), "RocketExtinguish")]
    private static class NativeThrustEnd
    {
        private static void Postfix(Peak.RocketFX __instance)
        {
            if (__instance.TryGetComponent<RocketpackAudio>(out var audio)) audio.EndFlight();
        }
    }
}
