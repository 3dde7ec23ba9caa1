/*
 * Swaps the native Dynamite fuse and explosion sounds for tracked cue playback. Harmony patches on
 * three game methods store the current Dynamite in a thread-static field in Prefix and restore the
 * previous value in Finalizer. Their transpilers redirect the matching Object.Instantiate(T,
 * Vector3, Quaternion) calls to SpawnFuse or SpawnExplosion. Those check the stock prefab, start a
 * cue and instantiate under an inactive staging object so native audio can be disabled before the
 * copy activates. Any mismatch or failure falls back to the plain Instantiate.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using PeakFortnite.Core;
using UnityEngine;
using CuePlayback = PeakFortnite.Runtime.FortniteCuePlayer.CuePlayback;

namespace PeakFortnite.Runtime
{
    static class DynamiteAudio
    {
        internal const string HeldFuse = "DynamiteHeldFuse";
        internal const string ProjectileFuse = "DynamiteProjectileFuse";
        internal const string Warning = "DynamiteWarning";
        internal const string Explosion = "DynamiteExplosion";
        internal const float WarningSecondsRemaining = 1.25f;
        internal const float HeldFadeOutSeconds = 0.25f;

        /// <summary>
        /// Null means not yet validated; after the first check the result is cached for the process
        /// lifetime, failures included.
        /// </summary>
        static bool? _fuseAvailable, _warningAvailable, _explosionAvailable;

        /// <summary>
        /// Thread-static spawn context that only the patched methods set, holding the Dynamite
        /// whose method is running.
        /// </summary>
        [System.ThreadStatic] static Dynamite _spawning;

        /// <summary>
        /// Fails without playback when SFX_Player or its mixer group is missing, the cue is
        /// unavailable or PlayTracked fails. The volume is clamped to at least 0.00001, so a mix
        /// volume of 0 plays at 0.00001 and is then silenced with SetGain(0).
        /// </summary>
        internal static bool TryStart(string action, Vector3 position, out CuePlayback playback, bool loopOnly = false)
        {
            playback = null;
            if (SFX_Player.instance == null || SFX_Player.instance.defaultMixerGroup == null) return false;
            if (!Available(action)) return false;
            float volume = FortniteAudio.MixVolume;
            if (!FortniteCuePlayer.PlayTracked(action, position, Mathf.Max(0.00001f, volume), out playback, 0f, loopOnly)) return false;
            if (volume <= 0f) playback.SetGain(0f);
            return true;
        }

        static bool Available(string action)
        {
            switch (action)
            {
                // The expected wave counts are 3 for the warning, 13 for the explosion, and 5 and
                // 1 for the held and projectile fuse cues.
                case Warning:
                    return _warningAvailable ?? (_warningAvailable = Validate(Warning, 3)).Value;
                case Explosion:
                    return _explosionAvailable ?? (_explosionAvailable = Validate(Explosion, 13)).Value;
                default:
                    // Any other action checks both fuse cues together; && skips ProjectileFuse
                    // when HeldFuse fails, and either failure caches false.
                    return _fuseAvailable ?? (_fuseAvailable = Validate(HeldFuse, 5) && Validate(ProjectileFuse, 1)).Value;
            }
        }

        static bool Validate(string action, int waveCount)
        {
            // A cue counts as available only when its wave count matches exactly; exceptions are
            // logged and treated as unavailable.
            try { return FortniteCuePlayer.ValidateAction(action) == waveCount; }
            catch (System.Exception error) { Debug.LogWarning("Original Dynamite cue unavailable: " + action + ": " + error.Message); return false; }
        }

        static TrackNetworkedObject SpawnFuse(TrackNetworkedObject stock, Vector3 pos, Quaternion rotation)
        {
            DynamitePresentation presentation;
            // Falls back unless a Dynamite with DynamitePresentation is spawning and the stock
            // object is the smoke prefab with all three audio components.
            if (_spawning == null || !_spawning.TryGetComponent(out presentation)
                || stock.name != "VFX_DynamiteSmoke" || stock.GetComponent<SFX_PlayOneShot>() == null
                || stock.GetComponent<AudioLoop>() == null || stock.GetComponent<AudioSource>() == null)
                return Object.Instantiate(stock, pos, rotation);

            string action = _spawning.GetComponent<Item>().itemState == ItemState.Held ? HeldFuse : ProjectileFuse;
            FloatItemData fuse = _spawning.GetData<FloatItemData>(DataEntryKey.Fuel);
            // Resume only for a partly burnt held fuse; with startingFuseTime 5, a value of 3
            // resumes and 4.95 does not.
            bool resumeAudio = action == HeldFuse && fuse != null
                && fuse.Value > 0f && fuse.Value < _spawning.startingFuseTime - 0.1f;
            CuePlayback playback;
            if (!TryStart(action, pos, out playback, resumeAudio))
                return Object.Instantiate(stock, pos, rotation);

            // The copy is created under an inactive parent, so its components are not activated
            // until disabled and reparented.
            GameObject stage = new GameObject("Prepare native Dynamite fuse");
            stage.SetActive(false);
            TrackNetworkedObject instance = null;
            try
            {
                instance = Object.Instantiate(stock, pos, rotation, stage.transform);
                instance.GetComponent<SFX_PlayOneShot>().enabled = false;
                instance.GetComponent<AudioLoop>().enabled = false;
                MuteNativeSource(instance.GetComponent<AudioSource>());
                instance.gameObject.AddComponent<DynamiteFuseAudio>().Initialize(instance, action, playback);
                // Reparenting to null keeps the world pose and activates the instance outside the
                // stage.
                instance.transform.SetParent(null, true);
                return instance;
            }
            catch (System.Exception error)
            {
                // Stops the started cue so it does not keep playing after a failed substitution.
                playback.Stop();
                if (instance != null) Object.Destroy(instance.gameObject);
                Debug.LogWarning("Could not substitute original Dynamite fuse: " + error.Message);
                return Object.Instantiate(stock, pos, rotation);
            }
            finally { Object.Destroy(stage); }
        }

        static GameObject SpawnExplosion(GameObject stock, Vector3 pos, Quaternion rotation)
        {
            DynamitePresentation presentation;
            if (_spawning == null || !_spawning.TryGetComponent(out presentation))
                return Object.Instantiate(stock, pos, rotation);
            // Any fuse audio on the tracker is finished before the explosion, even if substitution
            // then falls back.
            TrackNetworkedObject tracked = _spawning.GetComponent<TrackableNetworkObject>()?.currentTracker;
            DynamiteFuseAudio handoff;
            if (tracked != null && tracked.TryGetComponent(out handoff)) handoff.Finish();
            if (stock.name != "VFX_DynamiteExplosion" || stock.GetComponent<SFX_PlayOneShot>() == null
                || !TryStart(Explosion, pos, out CuePlayback playback, false))
                return Object.Instantiate(stock, pos, rotation);

            GameObject stage = new GameObject("Prepare native Dynamite explosion");
            stage.SetActive(false);
            GameObject instance = null;
            try
            {
                instance = Object.Instantiate(stock, pos, rotation, stage.transform);
                SFX_PlayOneShot native = instance.GetComponent<SFX_PlayOneShot>();
                AudioSource[] voices = instance.GetComponentsInChildren<AudioSource>(true);
                native.enabled = false;
                foreach (AudioSource source in voices) MuteNativeSource(source);
                // Only in batch mode: records the playback and the count of the native one-shot
                // plus every child audio source.
                if (Application.isBatchMode) instance.AddComponent<DynamiteExplosionAudioProof>().Initialize(playback, 1 + voices.Length);
                instance.transform.SetParent(null, true);
                return instance;
            }
            catch (System.Exception error)
            {
                playback.Stop();
                if (instance != null) Object.Destroy(instance);
                Debug.LogWarning("Could not substitute original Dynamite explosion: " + error.Message);
                return Object.Instantiate(stock, pos, rotation);
            }
            finally { Object.Destroy(stage); }
        }

        static void MuteNativeSource(AudioSource source)
        {
            // Clearing playOnAwake, stopping, dropping the clip and disabling together keep the
            // source from sounding.
            source.playOnAwake = false;
            source.Stop();
            source.clip = null;
            source.enabled = false;
        }

        static System.Collections.Generic.IEnumerable<CodeInstruction> ReplaceSpawn(
            System.Collections.Generic.IEnumerable<CodeInstruction> input, System.Type type, string replacementName)
        {
            // Redirects only calls to Object.Instantiate whose return type is the given type and
            // whose parameters are exactly (type, Vector3, Quaternion); the replacements take the
            // same arguments.
            MethodInfo replacement = AccessTools.Method(typeof(DynamiteAudio), replacementName);
            foreach (CodeInstruction instruction in input)
            {
                MethodInfo call = instruction.operand as MethodInfo;
                if (call != null && call.DeclaringType == typeof(Object) && call.Name == "Instantiate"
                    && call.ReturnType == type && System.Linq.Enumerable.SequenceEqual(System.Linq.Enumerable.Select(call.GetParameters(), (ParameterInfo parameter) => parameter.ParameterType), new[] { type, typeof(Vector3), typeof(Quaternion) }))
                    instruction.operand = replacement;
                yield return instruction;
            }
        }

        /// <summary>
        /// Keeps the previous value so nested or re-entrant spawns restore it afterwards.
        /// </summary>
        static void BeginSpawn(Dynamite dynamite, out Dynamite previous) { previous = _spawning; _spawning = dynamite; }

        [HarmonyPatch(typeof(Dynamite), "EnableFlareVisuals")]
        static class NativeFuse
        {
            static void Prefix(Dynamite __instance, out Dynamite __state) { BeginSpawn(__instance, out __state); }
            /// <summary>
            /// Finalizer runs even when the original method throws, so the context never leaks.
            /// </summary>
            static void Finalizer(Dynamite __state) { _spawning = __state; }
            static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<CodeInstruction> input)
                => ReplaceSpawn(input, typeof(TrackNetworkedObject), nameof(SpawnFuse));
        }

        [HarmonyPatch(typeof(Dynamite), "RPC_Explode")]
        static class NativeExplosion
        {
            static void Prefix(Dynamite __instance, out Dynamite __state) { BeginSpawn(__instance, out __state); }
            static void Finalizer(Dynamite __state) { _spawning = __state; }
            static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<CodeInstruction> input)
                => ReplaceSpawn(input, typeof(GameObject), nameof(SpawnExplosion));
        }

        [HarmonyPatch(typeof(ItemCooking), "CookingExplodeImpl")]
        static class NativeCookingExplosion
        {
            /// <summary>
            /// If the component has no Dynamite, null is stored and both spawn methods fall back to
            /// plain Instantiate.
            /// </summary>
            static void Prefix(ItemCooking __instance, out Dynamite __state)
            { __instance.TryGetComponent(out Dynamite dynamite); BeginSpawn(dynamite, out __state); }
            static void Finalizer(Dynamite __state) { _spawning = __state; }
            static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<CodeInstruction> input)
                => ReplaceSpawn(input, typeof(GameObject), nameof(SpawnExplosion));
        }
    }
}
