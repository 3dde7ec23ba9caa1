/*
 * Replaces the audio of a balloon's burst effect with a tracked cue chosen by how the balloon
 * popped. Harmony transpilers send the TiedBalloon.Pop calls in FixedUpdate and in the collision
 * handler through Expire or Puncture. Those record a Reason for the balloon in a weak table, then
 * pop it. CharacterBalloons.RemoveBalloon puts the balloon being removed in a thread-static field,
 * and its burst Instantiate call is redirected to Spawn. Spawn uses the recorded reason once,
 * plays the cue and returns a burst clone whose own audio components are disabled; without a
 * reason the stock prefab is instantiated unchanged.
 */
using System;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using Zorro.Settings;
using Object = UnityEngine.Object;
namespace PeakFortnite.Runtime
{
    // A locally owned balloon that pops by expiry or puncture plays its own
    // cue for that reason, and the native burst's audio is silenced when it does.
    internal sealed class BalloonPopPresentation : MonoBehaviour
    {
        /// <summary>
        /// Action names given to the cue player; Prepare checks both before any substitution is
        /// attempted.
        /// </summary>
        internal const string ExpiryCue = "BalloonPop";
        internal const string PunctureCue = "BalloonPuncture";
        /// <summary>
        /// _read makes Prepare's check run once per process; _audioAvailable stays false if the
        /// check throws or either result differs from the expected value.
        /// </summary>
        private static bool _read, _audioAvailable;
        /// <summary>
        /// The balloon currently inside RemoveBalloon on this thread. Remove.Prefix sets it and its
        /// Finalizer restores the previous value, so nested removals unwind correctly.
        /// </summary>
        [ThreadStatic] private static TiedBalloon _removing;
        /// <summary>
        /// Balloons are held weakly, so a recorded reason never keeps a destroyed balloon alive. An
        /// entry lives from NativePop until Spawn removes it.
        /// </summary>
        private static readonly ConditionalWeakTable<TiedBalloon, Reason> Reasons =
            new ConditionalWeakTable<TiedBalloon, Reason>();
        /// <summary>
        /// Time.time when the batch-mode copy was attached; Age counts from here and is clamped at
        /// zero.
        /// </summary>
        private float _started;
        /// <summary>
        /// Cue, Playback and StockVoices are set only on the batch-mode component added in Spawn.
        /// They record which cue replaced how many disabled stock audio components.
        /// </summary>
        internal string Cue { get; private set; }
        internal Vector3 Center => transform.position;
        internal float Age => Mathf.Max(0f, Time.time - _started);
        internal int StockVoices { get; private set; }
        internal FortniteCuePlayer.CuePlayback Playback { get; private set; }

        private sealed class Reason
        {
            internal readonly string Cue;
            internal readonly Vector3 AudioPosition;
            internal Reason(string cue, TiedBalloonPresentation view)
            {
                Cue = cue;
                // Single throws when the skeleton has no bone of that name or several. NativePop
                // catches this, and the balloon then pops with stock audio.
                var aim = view.Surface.bones.Single(b => b.name == "balloon_aim");
                // The cue position is a fixed offset along the bone's local up axis, so it follows
                // the balloon's pose and scale at the moment of popping.
                AudioPosition = aim.TransformPoint(Vector3.up * 0.35551703f);
            }
        }

        internal static void Prepare()
        {
            if (_read) return;
            _read = true;
            // Both actions must report their expected values. An exception leaves audio
            // unavailable and is only logged.
            try { _audioAvailable = FortniteCuePlayer.ValidateAction(ExpiryCue) == 5
                && FortniteCuePlayer.ValidateAction(PunctureCue) == 3; }
            catch (Exception exception) { Debug.LogWarning($"Original Fortnite Balloon pop audio unavailable: {exception.Message}"); }
        }
        internal void HideForCapture(bool hide)
        {
            // The true argument includes inactive children. forceRenderingOff hides the burst
            // without disabling any of its components.
            foreach (var renderer in GetComponentsInChildren<Renderer>(true)) renderer.forceRenderingOff = hide;
        }

        /// <summary>
        /// Matches the parameters and return type of Object.Instantiate(GameObject, Vector3,
        /// Quaternion), because the RemoveBalloon transpiler swaps only the call's target.
        /// </summary>
        private static GameObject Spawn(GameObject stock, Vector3 position, Quaternion rotation)
        {
            var balloon = _removing;
            // Outside RemoveBalloon, or for a balloon with no recorded reason, this behaves
            // exactly like the stock call.
            if (balloon == null || !Reasons.TryGetValue(balloon, out var reason))
                return Object.Instantiate(stock, position, rotation);

            // The stored reason is used once. Only the burst's native audio
            // is disabled; its other effects stay.
            Reasons.Remove(balloon);
            Prepare();
            // The reason is already used up at this point. If audio is unavailable or the cue
            // fails to start, this pop falls back to the stock burst with its own sound.
            if (!_audioAvailable || !FortniteCuePlayer.PlayTracked(
                    reason.Cue, reason.AudioPosition, FortniteAudio.MixVolume, out var playback))
                return Object.Instantiate(stock, position, rotation);

            // Instantiating under an inactive parent keeps the clone's components from waking, so
            // its audio can be disabled before it ever becomes active.
            var holder = new GameObject("Prepare native Balloon burst"); holder.SetActive(false);
            try
            {
                var clone = Object.Instantiate(stock, position, rotation, holder.transform);
                var oneShots = clone.GetComponentsInChildren<SFX_PlayOneShot>(true);
                var sources = clone.GetComponentsInChildren<AudioSource>(true);
                foreach (var behaviour in oneShots) behaviour.enabled = false;
                foreach (var source in sources) source.enabled = false;
                // Only in batch mode is an inspection component attached. It exposes the cue, the
                // playback and the count of silenced stock components, and removes itself after
                // 1.6 seconds.
                if (Application.isBatchMode)
                {
                    var owner = clone.AddComponent<BalloonPopPresentation>();
                    owner.Cue = reason.Cue; owner.Playback = playback;
                    owner.StockVoices = oneShots.Length + sources.Length;
                    owner._started = Time.time;
                    Destroy(owner, 1.6f);
                }
                // Detaching keeps the world position and rotation and makes the clone active in
                // the scene before the holder is destroyed.
                clone.transform.SetParent(null, true);
                return clone;
            }
            catch (Exception exception)
            {
                // Stops the cue that already started, so a failed substitution never plays both
                // sounds. Any partial clone is destroyed together with the holder.
                playback.Stop();
                Debug.LogWarning($"Could not substitute original Balloon pop audio: {exception.Message}");
                return Object.Instantiate(stock, position, rotation);
            }
            finally { Object.Destroy(holder); }
        }

        private static void Expire(TiedBalloon balloon)
        {
            NativePop(balloon, ExpiryCue);
        }
        private static void Puncture(TiedBalloon balloon)
        {
            NativePop(balloon, PunctureCue);
        }
        private static void NativePop(TiedBalloon balloon, string cue)
        {
            try
            {
                // A reason is recorded only for a balloon this client owns that has a
                // TiedBalloonPresentation, and only while the photosensitive setting is off.
                // Otherwise the pop keeps its stock audio.
                if (balloon.photonView.IsMine
                    && balloon.TryGetComponent(out TiedBalloonPresentation view)
                    && GameHandler.Instance != null
                    && GameHandler.Instance.SettingsHandler.GetSetting<PhotosensitiveSetting>().Value
                        == OffOnMode.OFF)
                    Reasons.GetValue(balloon, _ => new Reason(cue, view));
            }
            catch (Exception exception)
            {
                Debug.LogWarning($"Could not read original Balloon pop pose: {exception.Message}");
            }
            // Pop always runs, even when recording the reason failed.
            balloon.Pop();
        }
        private static System.Collections.Generic.IEnumerable<CodeInstruction> Identify(
            System.Collections.Generic.IEnumerable<CodeInstruction> input, string method)
        {
            var pop = AccessTools.Method(typeof(TiedBalloon), "Pop");
            var replacement = AccessTools.Method(typeof(BalloonPopPresentation), method);
            foreach (var instruction in input)
            {
                // Turning the instance call into a static call works because the balloon already
                // on the evaluation stack becomes the single argument of Expire or Puncture.
                if (instruction.Calls(pop))
                { instruction.opcode = OpCodes.Call; instruction.operand = replacement; }
                yield return instruction;
            }
        }
        [HarmonyPatch(typeof(TiedBalloon), "FixedUpdate")]
        private static class Expiry
        {
            private static System.Collections.Generic.IEnumerable<CodeInstruction>
                Transpiler(System.Collections.Generic.IEnumerable<CodeInstruction> input) => Identify(input, nameof(Expire));
        }
        [HarmonyPatch(typeof(TiedBalloonCollision), "OnCollisionEnter")]
        private static class CollisionPop
        {
            private static System.Collections.Generic.IEnumerable<CodeInstruction>
                Transpiler(System.Collections.Generic.IEnumerable<CodeInstruction> input) => Identify(input, nameof(Puncture));
        }
        [HarmonyPatch(typeof(CharacterBalloons), "RemoveBalloon")]
        private static class Remove
        {
            /// <summary>
            /// __0 is RemoveBalloon's first argument. The previous value goes into __state, so the
            /// Finalizer restores it even for a nested or throwing call.
            /// </summary>
            private static void Prefix(TiedBalloon __0, out TiedBalloon __state)
            { __state = _removing; _removing = __0; }
            private static void Finalizer(TiedBalloon __state) { _removing = __state; }
            private static System.Collections.Generic.IEnumerable<CodeInstruction>
                Transpiler(System.Collections.Generic.IEnumerable<CodeInstruction> input)
            {
                var replacement = AccessTools.Method(typeof(BalloonPopPresentation), nameof(Spawn));
                foreach (var instruction in input)
                {
                    // Only the Instantiate call that returns GameObject and takes a GameObject, a
                    // position and a rotation is redirected; other calls in RemoveBalloon keep
                    // their targets.
                    if (instruction.operand is System.Reflection.MethodInfo method
                        && method.DeclaringType == typeof(Object)
                        && method.Name == nameof(Object.Instantiate)
                        && method.ReturnType == typeof(GameObject)
                        && method.GetParameters().Select(p => p.ParameterType).SequenceEqual(new[]
                            { typeof(GameObject), typeof(Vector3), typeof(Quaternion) }))
                        instruction.operand = replacement;
                    yield return instruction;
                }
            }
        }
    }
}
