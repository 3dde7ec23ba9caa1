/*
 * Runs a batch-mode frame profile of ordinary gameplay in an empty offline Airport scene. Start
 * checks the scene and tool state, marks the shared result as pending and launches Run through
 * Observe, which turns any thrown exception into a FAIL result. Run samples an idle period, then
 * drives edit confirmation, ramp and floor placement and keyboard-driven tool swaps, all recorded
 * into one LabIslandProfile. Probe reads the shared result string: a FAIL message before any
 * start, "PENDING" while running, then PASS with the saved profile or FAIL.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.SceneManagement;

namespace PeakFortnite.Runtime
{
    /// <summary>An ordinary scene sampled while idle, editing and placing, followed by real tool swaps.</summary>
    internal static class LabGameplayProfile
    {
        /// <summary>
        /// Each pair is one blueprint swap plus one pickaxe swap, so 12 pairs mark 24 actions with
        /// at least 24 × 1.25 s = 30 s of waiting.
        /// </summary>
        const int SwapPairs = 12;
        static string _result;

        internal static string Start(MonoBehaviour owner, BuildSession session, BuilderController controller, string bridge)
        {
            LabAudioSilence.Validate();
            LabQuicksaveIsolation.Verify();
            // A "PENDING" result or an already active profile rejects a second overlapping run,
            // and a non-empty world or owned input would skew the baseline.
            if (_result == "PENDING" || LabIslandProfile.Active != null || !Application.isBatchMode
                || SceneManager.GetActiveScene().name != "Airport" || !PhotonNetwork.OfflineMode
                || !session.Network.IsAuthority || !session.Initialized || !BuilderController.PlayerReady()
                || session.World.Pieces.Count != 0 || controller.OwnsInput || Keyboard.current == null)
            {
                throw new InvalidOperationException(
                    "Start with an empty, muted offline Airport, lab keyboard and stowed tools");
            }
            // The output folder sits two levels above the bridge file, e.g. bridge
            // "/lab/tools/bridge.json" gives "/lab/private/test-results/current".
            string directory = Path.Combine(Directory.GetParent(Path.GetFullPath(bridge)).Parent.FullName,
                "private", "test-results", "current");
            // Set before the coroutine starts, so Probe reports pending rather than not started
            // from this call onward.
            _result = "PENDING";
            owner.StartCoroutine(Observe(Run(session, controller, directory)));
            // If no profile is active, concatenating null leaves only the header line.
            return "STARTED native ordinary gameplay frame profile\n" + LabIslandProfile.Active?.Describe(
                "workload=ordinary-gameplay");
        }

        internal static string Probe()
        {
            return _result ?? "FAIL native ordinary gameplay frame profile was not started";
        }

        static IEnumerator Observe(IEnumerator routine)
        {
            // Disposing the inner iterator runs its finally blocks, so the profile is disposed
            // even when this wrapper ends early.
            using ((IDisposable)routine)
                while (true)
                {
                    try
                    {
                        // Only MoveNext is guarded, because C# forbids yield return inside a try
                        // that has a catch clause.
                        if (!routine.MoveNext()) break;
                    }
                    catch (Exception exception)
                    {
                        _result = "FAIL native ordinary gameplay frame profile: " + exception;
                        break;
                    }
                    yield return routine.Current;
                }
        }

        static IEnumerator Run(BuildSession session, BuilderController controller, string directory)
        {
            LabIslandProfile profile = new LabIslandProfile();
            try
            {
                // The description is captured before sampling begins and is repeated in the PASS
                // result.
                string activeState = profile.Describe("workload=ordinary-gameplay");
                profile.Begin("idle");
                yield return new WaitForSecondsRealtime(20f);
                profile.End();
                // Nested routines are driven inline by forwarding each yielded value, so they run
                // on the same frames, and disposing them runs their cleanup if this run stops
                // midway.
                using (IDisposable routine = (IDisposable)LabEditConfirmation.RunGameplayProfile(session, controller, profile))
                {
                    IEnumerator steps = (IEnumerator)routine;
                    while (steps.MoveNext())
                        yield return steps.Current;
                }
                yield return new WaitForSecondsRealtime(2f);
                using (IDisposable routine = (IDisposable)LabRampFloorPlacement.RunGameplayProfile(session, controller, profile))
                {
                    IEnumerator steps = (IEnumerator)routine;
                    while (steps.MoveNext())
                        yield return steps.Current;
                }
                yield return new WaitForSecondsRealtime(2f);
                using (IDisposable routine = (IDisposable)MeasureSwaps(controller, profile))
                {
                    IEnumerator steps = (IEnumerator)routine;
                    while (steps.MoveNext())
                        yield return steps.Current;
                }
                LabAudioSilence.Validate();
                // Every stage must leave no pieces, no owned input and the same scene, or the run
                // fails instead of saving.
                if (session.World.Pieces.Count != 0 || controller.OwnsInput
                    || SceneManager.GetActiveScene().name != "Airport")
                {
                    throw new InvalidOperationException(
                        "The gameplay profile did not restore the offline Airport");
                }
                _result = "PASS native ordinary gameplay frame profile\n" + activeState + "\n" +
                    profile.Save(directory, "ordinary-gameplay-profile");
            }
            finally
            {
                // Runs on success, failure or a stopped coroutine.
                profile.Dispose();
            }
        }

        static IEnumerator MeasureSwaps(BuilderController controller, LabIslandProfile profile)
        {
            Keyboard keyboard = Keyboard.current;
            // Snapshot of keys already held, restored at the end so the keyboard returns to its
            // prior state.
            KeyboardState neutral = new KeyboardState(keyboard.allKeys.Where((KeyControl key) => key.isPressed)
                .Select((KeyControl key) => key.keyCode).ToArray());
            InputActionMap map = InputSystem.actions.FindActionMap("FortniteBuilding", true);
            // Saved overrides let the finally block undo the temporary B and P bindings.
            string bindings = map.SaveBindingOverridesAsJson();
            InputAction toggle = BuildBindings.GetAction("Fortnite_ToggleBuild");
            InputAction pickaxe = BuildBindings.GetAction("Fortnite_Pickaxe");
            // One realtime wait object is reused for every pause between swaps.
            WaitForSecondsRealtime wait = new WaitForSecondsRealtime(1.25f);
            try
            {
                toggle.ApplyBindingOverride("<Keyboard>/b");
                pickaxe.ApplyBindingOverride("<Keyboard>/p");
                profile.Begin("tool-swap");
                // Lets one frame pass after sampling starts, before the first key event.
                yield return null;
                for (int index = 0; index < SwapPairs; index++)
                {
                    profile.MarkGameplayAction(GameplayAction.BlueprintSwap);
                    InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.B));
                    // The timeout callback does nothing, so the check below is what turns a 3
                    // second timeout into a failure.
                    yield return new WaitUntil(() => controller.Active && !controller.PickaxeEquipped,
                        TimeSpan.FromSeconds(3), () => { });
                    if (!controller.Active || controller.PickaxeEquipped)
                        throw new InvalidOperationException("The native B action did not equip the blueprint");
                    // Releasing all keys lets the next queued press count as a fresh press.
                    InputSystem.QueueStateEvent(keyboard, default(KeyboardState));
                    yield return wait;
                    profile.MarkGameplayAction(GameplayAction.PickaxeSwap);
                    InputSystem.QueueStateEvent(keyboard, new KeyboardState(Key.P));
                    yield return new WaitUntil(() => !controller.Active && controller.PickaxeEquipped,
                        TimeSpan.FromSeconds(3), () => { });
                    if (controller.Active || !controller.PickaxeEquipped)
                        throw new InvalidOperationException("The native P action did not equip the pickaxe");
                    InputSystem.QueueStateEvent(keyboard, default(KeyboardState));
                    yield return wait;
                }
            }
            finally
            {
                profile.End();
                controller.StowTools();
                // The map is disabled while its overrides are reloaded, then re-enabled.
                map.Disable();
                InputActionRebindingExtensions.LoadBindingOverridesFromJson(map, bindings);
                map.Enable();
                InputSystem.QueueStateEvent(keyboard, neutral);
                // Processes the queued neutral state right away instead of on the next frame.
                InputSystem.Update();
            }
        }
    }
}
