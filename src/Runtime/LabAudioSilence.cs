using System;
using HarmonyLib;
using System.IO;
using UnityEngine;

namespace PeakFortnite.Runtime;

// A local batch proof does not own the player's operating-system or Peak audio settings.
// This instance-local listener volume is set later than every Peak camera update and does
// not persist, read, alter, or disable save/settings, output-device, music, or SFX state.
[DefaultExecutionOrder(32000)]
internal sealed class LabAudioSilence : MonoBehaviour
{
    internal static bool Active { get; private set; }
    private float _previous;
    private bool _quitting;

    internal static void Arm(GameObject owner)
    {
        // Muting is armed only in batch mode, only when this assembly loads from the lab plugin
        // path, and never when --peak-lab-audio is passed.
        if (!Application.isBatchMode || !string.Equals(
            Path.GetFullPath(typeof(LabAudioSilence).Assembly.Location),
            "E:\\Games\\Modding\\peak-fortnite-building\\lab\\BepInEx\\plugins\\PeakFortnite.Building\\PeakFortnite.Building.dll",
            StringComparison.OrdinalIgnoreCase) ||
            Array.Exists(Environment.GetCommandLineArgs(), a => a == "--peak-lab-audio")) return;
        owner.AddComponent<LabAudioSilence>()._previous = AudioListener.volume;
        Active = true;
        // Mute at once rather than waiting for the first camera update.
        Enforce();
    }

    internal static void Enforce()
    {
        if (Active) AudioListener.volume = 0;
    }

    private void LateUpdate() => Enforce();
    private void OnApplicationQuit() { _quitting = true; }
    private void OnDestroy()
    {
        Active = false;
        // On application quit the previous volume is not written back; only a destroy during a
        // running session restores it, and that uses the volume read when the component was armed.
        if (!_quitting) AudioListener.volume = _previous;
    }

    internal static string Validate()
    {
        // Fails if the listener volume was changed after the latest enforcement.
        if (!Active || AudioListener.volume != 0)
            throw new InvalidOperationException("Private batch audio output mute is not active");
        return "PASS private batch audio: listener volume=0; playback not paused; no saved settings or system audio changes";
    }
}

[HarmonyPatch(typeof(MainCamera), "Update")]
internal static class LabAudioSilenceAfterNativeCamera
{
    /// <summary>
    /// Reapplies the mute after each MainCamera update, in addition to the late per-frame
    /// enforcement.
    /// </summary>
    private static void Postfix() => LabAudioSilence.Enforce();
}
