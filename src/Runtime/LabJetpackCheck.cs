/*
 * Runs a scripted lab test of the native Jetpack on the local Scout and reports the outcome as a
 * status string that Probe reads. Start checks the preconditions, marks the run PENDING and starts
 * the Run coroutine wrapped in Observe, which turns any exception into a FAIL result. Run
 * positions the ragdoll over a temporary platform, spawns and wears a Jetpack, and drives the jump
 * key through queued keyboard states. It checks the cue voices, the native loop, the emitters and
 * the fuel through a normal boost, a short boost, depletion, and a drop and re-wear. Its finally
 * block restores the keys, bindings, held slot, pose and world objects.
 */
using System;
using System.Collections;
using System.Linq;
using Newtonsoft.Json;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.SceneManagement;
namespace PeakFortnite.Runtime
{
    internal static class LabJetpackCheck
    {
        private const string Resource = "0_Items/Jetpack";
        /// <summary>
        /// Holds the last outcome: null before any start, "PENDING" while a run is active, then a
        /// PASS or FAIL message. The field is static, so one run is shared by every caller.
        /// </summary>
        private static string _result;
        internal static string Start(MonoBehaviour owner, BuilderController controller)
        {
            LabAudioSilence.Validate();
            // Refuses a second start while one is PENDING, and requires offline mode, the Airport
            // scene, a keyboard and an empty backpack slot; the run wears its own Jetpack into
            // that slot.
            if (_result == "PENDING" || !PhotonNetwork.OfflineMode || !BuilderController.PlayerReady()
                || SceneManager.GetActiveScene().name != "Airport" || Keyboard.current == null
                || !Character.localCharacter.player.backpackSlot.IsEmpty())
                throw new InvalidOperationException("Use the private muted Airport with a lab keyboard and an empty backpack slot.");
            // The result is set before the coroutine starts, so a Probe made straight after Start
            // reads PENDING rather than a stale result.
            _result = "PENDING"; owner.StartCoroutine(Observe(Run(controller)));
            return "STARTED native Jetpack boost, release, fuel-out and re-equip";
        }
        /// <summary>
        /// Before the first Start this reports a FAIL message instead of null.
        /// </summary>
        internal static string Probe() { return _result ?? "FAIL Jetpack check was not started"; }
        /// <summary>
        /// Steps the wrapped iterator by hand because C# does not allow yield return inside a try
        /// that has a catch. An exception thrown by a Check inside Run ends the loop with a FAIL
        /// result, and Run's own finally has already run as the exception left MoveNext.
        /// </summary>
        private static IEnumerator Observe(IEnumerator run) { using (run as IDisposable) { while (true) { try { if (!run.MoveNext()) break; } catch (Exception error) { _result = "FAIL native Jetpack: " + error; break; } yield return run.Current; } } }
        private static void Check(bool value, string message) { if (!value) throw new InvalidOperationException(message); }
        /// <summary>
        /// The timeout callback does nothing, so a condition that never turns true just resumes
        /// after the given seconds (3 by default). This is why each wait in Run is followed by a
        /// Check of the same state, which turns a timeout into a failure.
        /// </summary>
        private static WaitUntil Until(Func<bool> condition, double seconds = 3) { return new WaitUntil(condition, TimeSpan.FromSeconds(seconds), () => { }); }
        private static void CheckVoice(
            FortniteCuePlayer.CuePlayback playback, string action, string clip, Transform anchor)
        {
            // SingleOrDefault also throws if the playback has more than one source; that throw is
            // reported as a FAIL like any other.
            AudioSource source = FortniteCuePlayer.PlaybackSources(playback).SingleOrDefault();
            // Requires one live, non-looping voice that has advanced past sample 0. Its clip must
            // have the expected name and be stereo at 48 kHz, with pitch in 1 to 1.1 and full 3D
            // blend. It must be routed to the default SFX mixer group and anchored to the given
            // transform, so the sound follows the moving Scout.
            Check(playback?.Active == true && playback.Action == action && playback.Anchor == anchor
                && source != null && source.isPlaying && source.timeSamples > 0
                && source.clip.name == clip && source.clip.channels == 2
                && source.clip.frequency == 48_000 && !source.loop
                && source.pitch >= 1f && source.pitch <= 1.1f && source.spatialBlend == 1f
                && source.outputAudioMixerGroup == SFX_Player.instance.defaultMixerGroup,
                "Original Jetpack voice did not play from the moving Scout: " + action);
        }
        /// <summary>
        /// Holds the state the test shares between steps, plus the predicates that the Until waits
        /// poll.
        /// </summary>
        private sealed class Fixture
        {
            public Peak.Jetpack native; public BackpackSlot slot;
            public Keyboard keyboard; public Rigidbody[] bodies;
            /// <summary>
            /// Ragdoll poses saved once before the test, matched by index to bodies, so Place can
            /// reset the Scout and the finally block can restore the starting motion.
            /// </summary>
            public (Vector3 Position, Quaternion Rotation, Vector3 Velocity, Vector3 AngularVelocity)[] poses;
            /// <summary>
            /// Stays Guid.Empty until the worn Jetpack's id is read, so cleanup only empties the
            /// slot when it still holds that same instance.
            /// </summary>
            public Character scout; public Guid fixtureId = Guid.Empty;
            internal JetpackAudio Audio() { return native.GetComponent<JetpackAudio>(); }
            internal float Fuel()
            { return slot.data.TryGetDataEntry(DataEntryKey.Fuel, out FloatItemData fuel) ? fuel.Value : -1; }
            internal void PressJump(bool held)
            {
                // The queued state replaces the whole keyboard state, so pressing Space also
                // releases every other key, and default releases all keys.
                KeyboardState state = held
                    ? new KeyboardState(Key.Space) : default(KeyboardState);
                InputSystem.QueueStateEvent(keyboard, state);
            }
            internal void Place(Vector3 offset, bool restoreVelocity)
            {
                // Bodies that Unity reports as null are skipped, and the index keeps each body
                // paired with the pose captured for it.
                for (int i = 0; i < bodies.Length; i++)
                {
                    Rigidbody body = bodies[i];
                    if (body == null) continue;
                    var pose = poses[i];
                    // Position and rotation are set on both the rigidbody and its transform.
                    // SyncTransforms then lets physics queries see the moved colliders before the
                    // next simulation step.
                    body.position = pose.Position + offset; body.rotation = pose.Rotation;
                    body.transform.SetPositionAndRotation(body.position, pose.Rotation);
                    // With restoreVelocity false the Scout arrives at rest, which gives each trial
                    // the same grounded start. The finally block passes true to give back the
                    // captured motion.
                    body.linearVelocity = restoreVelocity ? pose.Velocity : Vector3.zero;
                    body.angularVelocity = restoreVelocity ? pose.AngularVelocity : Vector3.zero;
                }
                Physics.SyncTransforms();
            }
            internal bool ReadyGrounded()
            { return scout.data.isGrounded && scout.data.sinceJump >= 0.3f; }
            internal bool WearsJetpack() { return slot.backpackType == BackpackSlot.BackpackType.Jetpack; }
            internal bool Held() { return scout.data.currentItem is Backpack item && item.backpackType == BackpackSlot.BackpackType.Jetpack; }
            internal bool GroundedEmpty()
            { return scout.data.isGrounded && scout.data.sinceJump >= 0.3f && scout.data.currentItem == null; }
            internal bool Started() { return Audio()?.BoostStart?.Active == true; }
            internal bool NativeLoopStopped() { return native.jetpackLoop.isPlaying is false; }
            internal bool ReadyGroundedAgain()
            { return scout.data.isGrounded && scout.data.sinceJump >= 0.3f; }
            internal bool NativeParticlesStopped() { return native.jetpackParticles.isEmitting is false; }
            internal bool BoostReset() { return ReadyGrounded(); }
            internal bool ShortBoostSettled()
            { return ReadyGroundedAgain() && native.jetpackLoop.isPlaying is false; }
            internal bool Removed() { return slot.IsEmpty(); }
            internal bool SameDropped(Backpack item)
            { return item.data?.guid == fixtureId && item.itemState == ItemState.Ground; }
            internal bool Restored()
            { return slot.backpackType == BackpackSlot.BackpackType.Jetpack && slot.data.guid == fixtureId; }
        }
        private static IEnumerator Run(BuilderController controller)
        {
            Fixture fixture = new Fixture(); fixture.scout = Character.localCharacter;
            CharacterItems items = fixture.scout.refs.items;
            fixture.slot = fixture.scout.player.backpackSlot;
            Zorro.Core.Optionable<byte> originalSlot = items.currentSelectedSlot;
            fixture.native = fixture.scout.refs.backpackHandler.jetpack;
            BackpackOnBackVisuals visuals = fixture.scout.refs.backpackHandler.jetpackVisuals;
            fixture.keyboard = Keyboard.current;
            var jumpAction = CharacterInput.action_jump;
            // Saves the jump action map's binding overrides and the keys held now, so the finally
            // block can put both back after the test rebinds jump and overwrites the keyboard
            // state.
            string originalBindings = jumpAction.actionMap.SaveBindingOverridesAsJson();
            KeyboardState originalKeys = new KeyboardState(fixture.keyboard.allKeys
                .Where(key => key.isPressed).Select(key => key.keyCode).ToArray());
            fixture.bodies = fixture.scout.refs.ragdoll.GetComponentsInChildren<Rigidbody>(true);
            fixture.poses = fixture.bodies.Select(body => (body.position, body.rotation,
                body.linearVelocity, body.angularVelocity)).ToArray();
            // Fixed offset from the captured pose where every trial is placed; the platform is
            // built under it.
            Vector3 flightAnchor = new Vector3(55, 18, 40);
            GameObject footing = null; Backpack jetpack = null;
            try
            {
                // Checks the stock loop clip, both particle emitters and a non-empty ragdoll
                // before anything in the scene is changed.
                Check(fixture.native != null && fixture.native.jetpackLoop.clip?.name == "jetpack LOOP"
                    && fixture.native.jetpackLoop.loop && fixture.native.jetpackParticles != null
                    && fixture.native.jetpackParticles2 != null && fixture.bodies.Length > 0,
                    "The Scout does not have the stock Jetpack loop and paired emitters.");
                Check(FortniteCuePlayer.ValidateAction("JetpackBoostStart") == 1
                    && FortniteCuePlayer.ValidateAction("JetpackBoostStop") == 1
                    && FortniteCuePlayer.ValidateAction("JetpackFuelOut") == 1,
                    "The three original Jetpack cue graphs must each contain one source wave.");
                controller.StowTools();
                // Jump is bound to Space so that the queued Space states in PressJump drive it;
                // the first PressJump(false) clears any key already held.
                jumpAction.ApplyBindingOverride("<Keyboard>/space");
                fixture.PressJump(false);
                footing = new GameObject("Lab Jetpack footing") { layer = LayerMask.NameToLayer("Map") };
                // The platform sits 1.4 units below the offset Scout centre and takes the layer
                // named Map, so the placed Scout lands on it.
                footing.transform.position = fixture.scout.Center + flightAnchor + Vector3.down * 1.4f;
                footing.AddComponent<BoxCollider>().size = new Vector3(8, .5f, 8);
                fixture.Place(flightAnchor, false);
                yield return Until(fixture.ReadyGrounded);
                Check(fixture.scout.data.isGrounded, "Could not ground the Scout under the private open-air Jetpack lane.");
                // Spawned through Photon, which in offline mode creates the object locally, one
                // unit to the Scout's right.
                jetpack = PhotonNetwork.Instantiate(Resource, fixture.scout.Center + Vector3.right,
                    Quaternion.identity, 0).GetComponent<Backpack>();
                // Waits one frame so the spawned item's components are set up before they are
                // checked.
                yield return null;
                Check(jetpack != null && jetpack.backpackType == BackpackSlot.BackpackType.Jetpack
                    && jetpack.GetComponent<JetpackItem>()?.startingFuel == 100, "The native Jetpack item or initial fuel differs.");
                jetpack.Wear(fixture.scout);
                yield return Until(fixture.WearsJetpack);
                // The slot's guid names this Jetpack instance; the drop and re-wear steps later
                // use it to find the same item.
                fixture.fixtureId = fixture.slot.data.guid;
                Check(fixture.fixtureId != Guid.Empty && Mathf.Approximately(fixture.Fuel(), 100)
                    && fixture.Audio()?.BoostStart == null && fixture.Audio()?.BoostStop == null
                    && fixture.Audio()?.FuelOut == null, "Wearing the stock Jetpack did not grant 100 fuel silently.");
                items.EquipSlot(Zorro.Core.Optionable<byte>.Some(fixture.slot.itemSlotID));
                yield return Until(fixture.Held);
                Check(fixture.scout.data.currentItem is Backpack,
                    "Native slot 3 did not hold the Jetpack.");
                // Holds jump for 0.55 seconds while the Jetpack is in hand; fuel must stay at 100
                // and no cue may start, because boosting is only expected once it is back on the
                // Scout.
                fixture.PressJump(true);
                yield return new WaitForSecondsRealtime(.55f);
                fixture.PressJump(false);
                Check(Mathf.Approximately(fixture.Fuel(), 100) && fixture.Audio()?.BoostStart == null
                    && fixture.Audio()?.BoostStop == null && fixture.Audio()?.FuelOut == null,
                    "Holding the Jetpack in slot 3 started a boost or consumed fuel.");
                items.EquipSlot(Zorro.Core.Optionable<byte>.None);
                yield return Until(fixture.GroundedEmpty); Check(fixture.scout.data.isGrounded
                    && fixture.scout.data.currentItem == null,
                    "The Scout did not stow the Jetpack before flight.");
                // Ground height is taken before the boost, so the later check can require a rise
                // of more than 0.15.
                float groundY = fixture.scout.Center.y; fixture.PressJump(true);
                yield return Until(fixture.Started);
                JetpackAudio audio = fixture.Audio();
                FortniteCuePlayer.CuePlayback first = audio?.BoostStart;
                // The short delay gives the start voice time to advance past sample 0 before
                // CheckVoice inspects it.
                yield return new WaitForSecondsRealtime(.18f);
                CheckVoice(first, "JetpackBoostStart", "Jetpack_Start_01",
                    fixture.scout.refs.hip.transform);
                Check(fixture.native.jetpackLoop.isPlaying && fixture.native.jetpackParticles.isEmitting
                    && fixture.native.jetpackParticles2.isEmitting && fixture.Fuel() < 100 && fixture.Fuel() > 0
                    && fixture.scout.Center.y > groundY + .15f, "Original boost start must coexist with the native loop, thrust and fuel drain.");
                // The on-back visuals are switched on and off before the next check, which
                // requires that no stop or fuel-out cue appeared and the start cue was not
                // replaced.
                visuals.SetViewActive(true); visuals.SetViewActive(false);
                yield return Until(() => first.Active is false);
                float firstDrain = fixture.Fuel();
                Check(first.Active is false && firstDrain > 0 && audio.BoostStart == first
                    && audio.BoostStop == null && audio.FuelOut == null
                    && fixture.native.jetpackParticles.isEmitting,
                    "The native boost must continue after its start voice ends, with no endpoint replay.");
                // For 0.3 seconds after release the native loop and particles must still run with
                // no stop cue, so the stop cue waits for the native thrust to cut off instead of
                // the key release.
                fixture.PressJump(false); yield return new WaitForSecondsRealtime(.3f);
                Check(audio.BoostStop == null && audio.FuelOut == null
                    && fixture.native.jetpackLoop.isPlaying && fixture.native.jetpackParticles.isEmitting,
                    "Releasing Jump triggered an endpoint before native thrust stopped.");
                yield return Until(() => audio.BoostStop?.Active == true);
                FortniteCuePlayer.CuePlayback stop = audio.BoostStop;
                yield return new WaitForSecondsRealtime(.15f);
                CheckVoice(stop, "JetpackBoostStop", "Jetpack_Stop_01",
                    fixture.scout.refs.hip.transform);
                // Fuel may move by less than 2 between the end of the start voice and the stop, so
                // the stop belongs to the same fueled flight and is not a fuel-out.
                Check(fixture.native.jetpackParticles.isEmitting is false
                    && fixture.native.jetpackParticles2.isEmitting is false
                    && audio.FuelOut == null && Mathf.Abs(fixture.Fuel() - firstDrain) < 2,
                    "The stop cue must follow the native thrust cutoff on the same fueled Jetpack.");
                yield return Until(fixture.NativeLoopStopped);
                // After the native loop ends, the stop voice is still active and is still the same
                // playback, so one stop outlasts the loop tail.
                Check(fixture.native.jetpackLoop.isPlaying is false && stop.Active
                    && audio.BoostStop == stop,
                    "Normal release must play one stop cue and retain the stock loop tail.");
                // Checked in the same frame as the disable, with no wait, so the stop voice must
                // end immediately and release its sources.
                fixture.native.gameObject.SetActive(false);
                Check(stop.Active is false && FortniteCuePlayer.PlaybackSources(stop).Length == 0,
                    "Disabling the native Jetpack left the normal stop voice playing.");
                fixture.native.gameObject.SetActive(true);
                fixture.Place(flightAnchor, false); yield return Until(fixture.BoostReset);
                Check(fixture.scout.data.isGrounded && audio.BoostStart == null
                    && audio.BoostStop == null && audio.FuelOut == null,
                    "Enabling the fueled Jetpack replayed an endpoint.");
                // Short boost: the start must be a new playback, and the release while it is still
                // active must not add a stop cue now or after the start voice ends.
                fixture.PressJump(true); yield return Until(() => audio.BoostStart?.Active == true);
                FortniteCuePlayer.CuePlayback shortStart = audio.BoostStart;
                Check(shortStart?.Active == true && first != shortStart,
                    "The short native boost did not play a distinct start.");
                fixture.PressJump(false); yield return Until(fixture.NativeParticlesStopped);
                Check(fixture.native.jetpackParticles.isEmitting is false && shortStart.Active
                    && audio.BoostStop == null && audio.FuelOut == null,
                    "A short boost interrupted the active start voice or admitted an overlapping stop.");
                yield return Until(() => fixture.native.jetpackLoop.isPlaying is false && shortStart.Active is false);
                Check(fixture.native.jetpackLoop.isPlaying is false && shortStart.Active is false
                    && audio.BoostStop == null,
                    "The suppressed stop replayed once the start voice ended.");
                fixture.Place(flightAnchor, false); yield return Until(fixture.BoostReset);
                Check(fixture.scout.data.isGrounded,
                    "The Scout did not return to the starting footing before the depletion trial.");
                // The start left over from the short trial is excluded, so the wait only ends on a
                // new start.
                fixture.PressJump(true); yield return Until(() => audio.BoostStart?.Active == true && audio.BoostStart != shortStart);
                FortniteCuePlayer.CuePlayback otherStart = audio.BoostStart;
                Check(otherStart?.Active == true,
                    "The native depletion trial did not play a distinct start.");
                // Allows 9 seconds instead of 3 so the full 100 fuel can drain before the fuel-out
                // cue is required. The comparison needs fuel to be exactly 0.
                yield return Until(() => fixture.Fuel() == 0 && audio.FuelOut?.Active == true, 9);
                FortniteCuePlayer.CuePlayback fuelOut = audio.FuelOut;
                yield return new WaitForSecondsRealtime(.15f);
                CheckVoice(fuelOut, "JetpackFuelOut", "Jetpack_FuelOut_01",
                    fixture.scout.refs.hip.transform);
                // During the depleted hold the start must stay the same playback, no stop may
                // appear, and fuel must not refill.
                Check(fixture.Fuel() == 0 && audio.FuelOut == fuelOut && audio.BoostStart == otherStart && audio.BoostStop == null,
                    "The native depleted hold replayed a cue, admitted a normal stop or refilled fuel.");
                fixture.PressJump(false);
                fixture.native.gameObject.SetActive(false);
                Check(fuelOut.Active is false && FortniteCuePlayer.PlaybackSources(fuelOut).Length == 0,
                    "Disabling the native Jetpack left the attached fuel-out voice playing.");
                fixture.native.gameObject.SetActive(true);
                fixture.Place(flightAnchor, false);
                yield return Until(fixture.ShortBoostSettled);
                Check(fixture.scout.data.isGrounded && audio.BoostStart == null
                    && audio.BoostStop == null && audio.FuelOut == null,
                    "Enabling the depleted Jetpack replayed an endpoint.");
                // The drop RPC goes to all clients, which in offline mode means the local one, and
                // places the item one unit to the Scout's right.
                items.photonView.RPC("DropItemFromSlotRPC", RpcTarget.All,
                    fixture.slot.itemSlotID, fixture.scout.Center + Vector3.right);
                yield return Until(fixture.Removed);
                // Finds the dropped item by the saved guid in its ground state; if more than one
                // matches, SingleOrDefault throws and the run fails.
                jetpack = UnityEngine.Object.FindObjectsByType<Backpack>(FindObjectsSortMode.None)
                    .SingleOrDefault(fixture.SameDropped);
                Check(fixture.slot.IsEmpty() && jetpack != null && jetpack.GetFuel() == 0,
                    "Native drop did not preserve the depleted Jetpack instance.");
                jetpack.Wear(fixture.scout); yield return Until(fixture.Restored);
                Check(fixture.Fuel() == 0 && fixture.slot.data.guid == fixture.fixtureId,
                    "Re-wearing the same native Jetpack changed its fuel.");
                // Holds jump for 0.85 seconds on the dry Jetpack; no cue and no native loop may
                // start, and fuel must stay at 0.
                fixture.PressJump(true); yield return new WaitForSecondsRealtime(.85f);
                Check(fixture.Fuel() == 0 && audio.BoostStart == null
                    && audio.BoostStop == null && audio.FuelOut == null
                    && fixture.native.jetpackLoop.isPlaying is false,
                    "A dry native Jetpack re-equip or jump replayed source or stock boost audio.");
                _result = "PASS native Jetpack: original boost start, fueled stop and depletion, shared start/stop admission, stock loop/emitters and fuel, silent slot 3, disable and dry re-equip";
            }
            finally
            {
                // The original key state is queued back before the bindings are reloaded, so the
                // test's Space press does not stay held.
                InputSystem.QueueStateEvent(fixture.keyboard, originalKeys);
                jumpAction.actionMap.LoadBindingOverridesFromJson(originalBindings);
                // The worn Jetpack is removed only when the slot still holds the guid from this
                // run.
                if (fixture.fixtureId != Guid.Empty && fixture.slot.data?.guid == fixture.fixtureId)
                    fixture.scout.player.EmptySlot(Zorro.Core.Optionable<byte>.Some(fixture.slot.itemSlotID), true);
                // Unity's null check also skips an item that has already been destroyed, for
                // example when it was picked up again.
                if (jetpack != null) PhotonNetwork.Destroy(jetpack.gameObject);
                // The original held slot comes back before the pose; the pose is restored with its
                // captured velocities and no offset.
                items.EquipSlot(originalSlot); fixture.Place(Vector3.zero, true);
                if (footing != null) UnityEngine.Object.DestroyImmediate(footing);
            }
        }
    }
}
