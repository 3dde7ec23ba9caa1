/*
 * Runs an in-game check of the stock Torch item in the offline Airport scene and reports PASS or
 * FAIL text. Start checks the scene preconditions, marks the result PENDING and runs Run through
 * Observe. Run spawns a Torch, picks it up, equips it, lights it, snuffs it, relights it, throws
 * it, disables and re-enables it, and then drains its fuel. At each stage it checks the model,
 * emission, light, particles, fuel and audio. Any failed Check throws, Observe records the error
 * text, and Run's finally block restores the inventory, camera and look state and destroys the
 * spawned objects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Animations.Rigging;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace PeakFortnite.Runtime
{
    internal static class LabTorchCheck
    {
        /// <summary>
        /// Null until the first Start; "PENDING" while a run is in progress; afterwards it holds
        /// the PASS or FAIL text that Probe returns.
        /// </summary>
        private static string _result;

        internal static string Start(MonoBehaviour owner)
        {
            LabAudioSilence.Validate();
            // Refuses to start a second overlapping run, a networked session, a scene with no
            // local character, any scene other than Airport, or a null graphics device, because
            // the captures need a real renderer.
            if (_result == "PENDING" || !PhotonNetwork.OfflineMode ||
                Character.localCharacter == null || SceneManager.GetActiveScene().name != "Airport" ||
                SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
            {
                throw new InvalidOperationException("Use the private muted graphics Airport.");
            }

            _result = "PENDING";
            // Run() only builds the iterator here, so none of its body executes until Observe
            // first calls MoveNext on the coroutine.
            owner.StartCoroutine(Observe(Run()));
            return "STARTED original Torch art and native light, fuel, grip and throw";
        }

        /// <summary>
        /// Returns the FAIL text only when Start has never been called.
        /// </summary>
        internal static string Probe() => _result ?? "FAIL Torch check was not started";

        /// <summary>
        /// Steps run by hand instead of letting Unity nest it, so that an exception from any step
        /// can be caught and stored in _result. A coroutine cannot yield from inside a try that has
        /// a catch.
        /// </summary>
        private static IEnumerator Observe(IEnumerator run)
        {
            IEnumerator current = run;
            try
            {
                while (true)
                {
                    bool moved;
                    bool failed = false;
                    try { moved = current.MoveNext(); }
                    catch (Exception error)
                    {
                        // The whole exception text, stack included, becomes the probe result;
                        // after a FAIL there is no PASS text.
                        _result = "FAIL native Torch: " + error;
                        moved = false;
                        failed = true;
                    }
                    if (failed) yield break;
                    if (!moved)
                    {
                        // When a nested enumerator finishes, stepping goes back to run itself, not
                        // to any enumerator in between.
                        if (current == run) yield break;
                        (current as IDisposable)?.Dispose();
                        current = run;
                        continue;
                    }
                    // CustomYieldInstruction types such as WaitForSecondsRealtime are IEnumerators
                    // too. They are passed up to Unity so its scheduler times them, and are not
                    // stepped here.
                    if (current.Current is IEnumerator nested && !(nested is CustomYieldInstruction))
                    {
                        current = nested;
                        continue;
                    }
                    yield return current.Current;
                }
            }
            finally
            {
                // Disposing run executes Run's finally block when the iterator is suspended inside
                // its try. This is how slot, camera and spawned objects are restored after a
                // failure or after the coroutine is stopped.
                if (current != run) (current as IDisposable)?.Dispose();
                (run as IDisposable)?.Dispose();
            }
        }

        /// <summary>
        /// Every assertion in this class throws through here. Observe turns the message into the
        /// FAIL result.
        /// </summary>
        private static void Check(bool value, string message)
        {
            if (!value) throw new InvalidOperationException(message);
        }

        /// <summary>
        /// Confirms the replacement presentation is the item's main renderer and visible, while the
        /// stock mesh under "Torch/Cube" stays hidden. It also checks the id and that the item
        /// state matches the held flag. It returns the presentation for later palm, capture and
        /// light checks.
        /// </summary>
        private static TorchPresentation CheckSurface(Item item, Lantern native, bool held)
        {
            TorchPresentation view = item.GetComponent<TorchPresentation>();
            MeshRenderer source = item.transform.Find("Torch/Cube")?.GetComponent<MeshRenderer>();
            Check(view != null && source != null && source.forceRenderingOff &&
                view.Surface.sharedMesh.name == "Handheld_Torch_Gadget_Handheld_Torch_LOD0" &&
                view.Surface == item.mainRenderer && view.Surface.enabled &&
                !view.Surface.forceRenderingOff && item.itemID == 109 &&
                item.itemState == (held ? ItemState.Held : ItemState.Ground),
                "The stock Torch did not show the original source model in the native item state.");
            Material material = view.Surface.sharedMaterial;
            // Each of the four material slots must hold a Texture2D that is exactly 1024 by 1024;
            // a missing slot fails as well.
            Check(new[] { "_BaseMap", "_BumpMap", "_SpecGlossMap", "_EmissionMap" }.All(key =>
                    material.GetTexture(key) is Texture2D texture &&
                    texture.width == 1024 && texture.height == 1024),
                "One of the four original 1024² Torch textures is missing.");
            // The wick must sit within 1 cm of the native fire particle and within 3 cm of the
            // native light, so the replacement head lines up with the stock effects.
            float wickGap = Vector3.Distance(view.WickPosition, native.fireParticle.transform.position);
            Check(wickGap < 0.01f && Vector3.Distance(view.WickPosition, native.lanternLight.transform.position) < 0.03f,
                $"The original Torch head is detached from its native fire or light ({wickGap:F4} m).");
            // Every collider must resolve back to this same Item. If there are no colliders at
            // all, the check fails.
            Check(item.colliders.Length > 0 && item.colliders.All(collider => Item.TryGetItemFromCollider(collider, out Item owner) && owner == item),
                "The native Torch lost pickup or collision registration.");
            return view;
        }

        /// <summary>
        /// Reads the private lastTimePlayed field by reflection. The checks compare it before and
        /// after a step: an unchanged value means the stock sound did not play during that step.
        /// </summary>
        private static float NativePlayTime(SFX_Instance sound) =>
            (float)AccessTools.Field(typeof(SFX_Instance), "lastTimePlayed").GetValue(sound);

        /// <summary>
        /// Requires exactly one AudioSource for the playback. It must be playing, past sample zero,
        /// looping as requested, routed to a mixer group, and using a clip that belongs to the
        /// playback's action. The playback must also be anchored to the given transform.
        /// </summary>
        private static AudioSource CheckVoice(FortniteCuePlayer.CuePlayback playback, Transform anchor, bool loop)
        {
            AudioSource[] sources = FortniteCuePlayer.PlaybackSources(playback);
            Check(playback?.Active == true && playback.Anchor == anchor && sources.Length == 1 &&
                sources[0].isPlaying && sources[0].timeSamples > 0 && sources[0].loop == loop &&
                sources[0].outputAudioMixerGroup != null &&
                FortniteCuePlayer.WaveNamesForAction(playback.Action).Contains(sources[0].clip.name),
                $"Original Torch {(loop ? "fire loop" : "ignition")} was not playing and following its native origin.");
            return sources[0];
        }

        private static bool Lit(Lantern native) => native.GetData<BoolItemData>(DataEntryKey.Lit).Value;
        private static float Fuel(Lantern native) => native.GetData<FloatItemData>(DataEntryKey.Fuel).Value;

        private static void CheckLight(Item item, Lantern native, bool lit)
        {
            // The expected emission is the ember colour while lit and black while unlit. It is
            // read from the renderer's property block, not from the material.
            Color expected = lit ? TorchPresentation.EmberColor : Color.black;
            MaterialPropertyBlock values = new MaterialPropertyBlock();
            item.mainRenderer.GetPropertyBlock(values);
            Color glow = values.GetColor("_EmissionColor");
            // Lit data, light object, particle emission and glow must all agree. Any one of them
            // being out of step fails the check.
            Check(Lit(native) == lit && native.lanternLight.gameObject.activeSelf == lit &&
                native.fireParticle.isEmitting == lit && Vector4.Distance(expected, glow) < 0.001f,
                $"Native Torch state and source emissive diverged (lit={Lit(native)}, light={native.lanternLight.gameObject.activeSelf}, particles={native.fireParticle.isEmitting}, glow={glow}).");
        }

        private static IEnumerator Cast(Item item, Lantern native, bool expectLit)
        {
            // The timing window below assumes this half-second use time, so a changed item value
            // fails before the cast starts.
            Check(Mathf.Approximately(item.usingTimePrimary, 0.5f),
                "Stock Torch use must take half a second.");
            item.StartUsePrimary();
            float started = Time.unscaledTime;
            float nativeSeconds = 0f;
            float frame = 0f;
            // Holds the use input frame by frame until the lit state flips, or until 2 real
            // seconds pass as a guard.
            while (Lit(native) != expectLit && Time.unscaledTime < started + 2f)
            {
                // Counts scaled frame time, because the item's use timer runs in game time, not
                // real time.
                frame = Time.deltaTime;
                nativeSeconds += frame;
                item.ContinueUsePrimary();
                yield return null;
            }
            item.CancelUsePrimary();
            // The upper bound allows for the final frame overshooting. At 60 fps, frame is about
            // 0.0167, so totals from 0.49 to about 0.527 s pass.
            Check(Lit(native) == expectLit && nativeSeconds >= 0.49f &&
                nativeSeconds <= 0.51f + frame,
                $"Native Torch did not {(expectLit ? "light" : "extinguish")} on its half-second cast ({nativeSeconds:F3} in-game s).");
            // Waits a little real time before comparing visuals, so the light, particles and
            // emission have caught up with the new lit state.
            yield return new WaitForSecondsRealtime(0.12f);
            CheckLight(item, native, expectLit);
        }

        /// <summary>
        /// Takes a point 0.095 along the wrist's up axis and moves it into the torch surface's
        /// local space. It then measures the distance from the surface's local Y axis, scaled by
        /// 0.9. For example, a local x of 0.1 and z of 0.05 gives 0.112 × 0.9 ≈ 0.101.
        /// </summary>
        private static float PalmGap(Transform wrist, TorchPresentation view)
        {
            Vector3 local = view.Surface.transform.InverseTransformPoint(
                wrist.TransformPoint(Vector3.up * 0.095f));
            return new Vector2(local.x, local.z).magnitude * 0.9f;
        }

        private static string CaptureScout(Character scout, Camera camera, TorchPresentation view,
            out int pixels)
        {
            Vector3 originalPosition = camera.transform.position;
            Quaternion originalRotation = camera.transform.rotation;
            // Flattens the camera's forward onto the ground plane so that the scout shot is level
            // and does not depend on the current pitch.
            Vector3 forward = Vector3.ProjectOnPlane(camera.transform.forward, Vector3.up).normalized;
            Vector3 right = Vector3.Cross(Vector3.up, forward);
            Vector3 chest = scout.Head - Vector3.up * 0.25f;
            // Aims 62% of the way from a point 0.25 m below the head toward the torch's bounds
            // centre. The camera is placed 1.9 m ahead, 0.65 m to the right and 0.12 m up from
            // that point.
            Vector3 target = Vector3.Lerp(chest, view.Surface.bounds.center, 0.62f);
            Vector3 position = target + forward * 1.9f + right * 0.65f + Vector3.up * 0.12f;
            try
            {
                camera.transform.SetPositionAndRotation(position, Quaternion.LookRotation(target - position, Vector3.up));
                // Keeps the body revealed only for the capture. Disposal happens before the
                // finally block puts the camera back.
                using (ToolCameraRig.RevealBodyForCamera(scout))
                {
                    pixels = LabHeldViewAudit.CaptureVisiblePixels(camera, "torch-held-scout", new[]
                        { view.Surface }, view.Surface.bounds, out string scoutImage, out _);
                    return scoutImage;
                }
            }
            finally { camera.transform.SetPositionAndRotation(originalPosition, originalRotation); }
        }

        private static IEnumerator Run()
        {
            Character scout = Character.localCharacter;
            CharacterItems inventory = scout.refs.items;
            Optionable<byte> oldSlot = inventory.currentSelectedSlot;
            // Only slots with an id below 3 are considered, and the first empty one is used. The
            // check stops at once when none is free.
            ItemSlot slot = scout.player.itemSlots.FirstOrDefault(candidate => candidate.itemSlotID < 3 && candidate.IsEmpty());
            Check(slot != null, "Torch check needs one free native item slot.");
            Vector2 oldLook = scout.data.lookValues;
            bool oldThird = ToolCameraRig.ThirdPersonEnabled;
            // Records the Torch presentations that already exist, so the thrown instance can later
            // be told apart from them.
            var known = UnityEngine.Object.FindObjectsByType<TorchPresentation>(FindObjectsSortMode.None).ToHashSet();
            GameObject pickup = null;
            GameObject alternate = null;
            Item held = null;
            bool ownsSlot = false;
            try
            {
                // Empties the hands, forces first person, releases the tool rig and zeroes the
                // look angles. The palm and capture measurements then start from a known pose.
                // Each of these is restored in the finally block.
                inventory.EquipSlot(Optionable<byte>.None);
                ToolCameraRig.ThirdPersonEnabled = false;
                ToolCameraRig.Release();
                scout.data.lookValues = Vector2.zero;
                Camera camera = MainCamera.instance.GetComponent<Camera>();
                float deadline = Time.unscaledTime + 7f;
                // Waits up to 7 real seconds for the scout to be grounded, not warping, and
                // averaging under 0.4 m/s, since 0.4 squared is 0.16.
                while ((!scout.data.isGrounded || scout.warping || scout.data.avarageVelocity.sqrMagnitude > 0.16f) &&
                    Time.unscaledTime < deadline) yield return null;
                Check(scout.data.isGrounded && !MainCameraMovement.IsSpectating,
                    "The offscreen Scout did not settle on the Airport apron.");
                Vector3 spawn = scout.Center + Vector3.forward * 0.65f + Vector3.up * 0.15f;
                pickup = PhotonNetwork.Instantiate("0_Items/Torch", spawn, Quaternion.identity, 0);
                // A Lantern is spawned only to show that the Torch replacement does not attach to
                // it. It is destroyed and nulled at once, so the finally block does not destroy it
                // again.
                alternate = PhotonNetwork.Instantiate("0_Items/Lantern",
                    scout.Center + Vector3.up * 2f, Quaternion.identity, 0);
                yield return null;
                Check(alternate.GetComponent<Item>().itemID == 42 &&
                    alternate.GetComponent<TorchPresentation>() == null,
                    "The replacement leaked into the stock Lantern.");
                PhotonNetwork.Destroy(alternate);
                alternate = null;
                Item item = pickup.GetComponent<Item>();
                Lantern native = pickup.GetComponent<Lantern>();
                // Gives the new item fresh instance data under a new Guid before its baseline fuel
                // and lit state are read.
                item.photonView.RPC("SetItemInstanceDataRPC", RpcTarget.All,
                    new ItemInstanceData(Guid.NewGuid()));
                CheckSurface(item, native, false);
                CheckLight(item, native, false);
                // Baseline: 40 starting fuel, nearly full current fuel, gravity enabled,
                // throwable, and usable with both hands.
                Check(Mathf.Approximately(native.startingFuel, 40f) && Fuel(native) > 39.9f &&
                    item.rig.useGravity && item.UIData.canThrow && !item.rightHandOnly,
                    $"Native Torch baseline differs (starting fuel {native.startingFuel:F2}, fuel {Fuel(native):F2}, gravity {item.rig.useGravity}, throw {item.UIData.canThrow}, right-hand-only {item.rightHandOnly}).");
                item.RequestPickup(scout.refs.view);
                // ownsSlot only becomes true if the pickup actually filled the slot. The finally
                // block then empties only a slot this run occupied.
                ownsSlot = !slot.IsEmpty();
                Check(ownsSlot, "Native pickup did not store the Torch.");
                if (pickup == null) pickup = null;
                inventory.EquipSlot(Optionable<byte>.Some(slot.itemSlotID));
                // Waits half a real second so the equip and hand IK settle before the palms are
                // measured.
                yield return new WaitForSecondsRealtime(0.5f);
                held = scout.data.currentItem;
                Check(held != null && held.itemID == 109, "The stock Torch did not equip.");
                // Lantern and presentation are read again from the item now held, not from the
                // pickup that was spawned.
                native = held.GetComponent<Lantern>();
                TorchPresentation source = CheckSurface(held, native, true);
                float leftGap = PalmGap(scout.refs.ikLeft.data.tip, source);
                float rightGap = PalmGap(scout.refs.ikRight.data.tip, source);
                Check(leftGap < 0.14f && rightGap < 0.14f,
                    $"The source shaft is outside the rendered palms ({leftGap:F3}/{rightGap:F3} m).");
                int firstPixels = LabHeldViewAudit.CaptureVisiblePixels(camera, "torch-held-first",
                    new[] { source.Surface }, source.Surface.bounds, out string firstImage, out _);
                int scoutPixels;
                string scoutImage = CaptureScout(scout, camera, source, out scoutPixels);
                // Both the first-person and the scout capture need more than 500 visible pixels.
                // The tool rig must also be inactive again after the scout capture.
                Check(firstPixels > 500 && scoutPixels > 500 && !ToolCameraRig.IsActive,
                    $"The source Torch was not visible in both views ({firstPixels}/{scoutPixels} pixels). {firstImage} {scoutImage}");
                // Records play times of the stock light sound and the use-feedback sound before
                // lighting. The check then confirms that neither played again alongside the
                // replacement audio.
                float stockLightPlayed = NativePlayTime(native.lightSFX);
                SFX_Instance castFeedback = held.GetComponent<ItemUseFeedback>().sfxUsed;
                float stockFeedbackPlayed = NativePlayTime(castFeedback);
                yield return Cast(held, native, true);
                TorchAudio audio = held.GetComponent<TorchAudio>();
                // Each of the two actions must have 4 source waves. The stock fire loop component
                // must be disabled.
                Check(audio != null && !audio.StockLoop.enabled &&
                    FortniteCuePlayer.ValidateAction("TorchIgnition") == 4 &&
                    FortniteCuePlayer.ValidateAction("TorchFireLoop") == 4,
                    "The original Torch audio adapter or one of its eight source waves is missing.");
                AudioSource ignition = CheckVoice(audio.Ignition, audio.StockLoop.transform, false);
                AudioSource loop = CheckVoice(audio.Loop, audio.StockLoop.transform, true);
                string ignitionWave = ignition.clip.name;
                string loopWave = loop.clip.name;
                // The new fire loop must fade in over 0.5 s. Both stock sounds must keep their
                // earlier play times, and the stock loop must be silent.
                Check(Math.Abs(audio.Loop.FadeInEnds - audio.Loop.FadeInStarted - 0.5) < 0.001 &&
                    NativePlayTime(native.lightSFX) == stockLightPlayed &&
                    NativePlayTime(castFeedback) == stockFeedbackPlayed && !audio.StockLoop.isPlaying,
                    "Original Torch ignition was duplicated or the authored fade target differs.");
                LabSceneCapture.Run(camera, "torch-held-lit");
                string litImage = LabSceneCapture.LastPath;
                float burnStart = Fuel(native);
                // Scaled-time wait. Fuel must fall by more than 0.2 over 0.35 s, so fuel is being
                // spent while lit.
                yield return new WaitForSeconds(0.35f);
                Check(Fuel(native) < burnStart - 0.2f, "The stock Torch did not burn fuel while lit.");
                float stockSnuffPlayed = NativePlayTime(native.snuffSFX);
                // Keeps the loop playback, because snuffing clears audio.Loop but this fading
                // instance still has to be checked afterwards.
                FortniteCuePlayer.CuePlayback fading = audio.Loop;
                yield return Cast(held, native, false);
                // Snuffing must clear both playbacks and advance the stock snuff sound's play
                // time. It must also start a 0.5 s fade-out on the old loop.
                Check(audio.Ignition == null && audio.Loop == null &&
                    NativePlayTime(native.snuffSFX) > stockSnuffPlayed &&
                    Math.Abs(fading.FadeEnds - fading.FadeStarted - 0.5) < 0.001,
                    "Native Torch snuff was lost or its source audio did not stop/fade.");
                float snuffed = Fuel(native);
                yield return new WaitForSeconds(0.15f);
                Check(Mathf.Abs(Fuel(native) - snuffed) < 0.01f, "The extinguished stock Torch continued burning fuel.");
                // The 0.12 s settle inside Cast, plus 0.15 s and 0.45 s here, puts the check
                // beyond the 0.5 s fade before requiring the loop to have ended.
                yield return new WaitForSecondsRealtime(0.45f);
                Check(!fading.Active, "The extinguished Torch source loop survived its half-second fade.");
                yield return Cast(held, native, true);
                float beforeThrow = Fuel(native);
                FortniteCuePlayer.CuePlayback heldLoop = audio.Loop;
                // Captures the slot's instance data before the drop, because the drop empties the
                // slot. The same data is reused later to push the fuel change.
                ItemInstanceData transferredData = slot.data;
                Vector3 target = scout.Center + Vector3.forward * 2f + Vector3.up * 1.5f;
                inventory.photonView.RPC("DropItemRpc", RpcTarget.All, 0.35f, slot.itemSlotID,
                    target, Vector3.zero, held.transform.rotation, transferredData, false);
                // Single fails the run if no new grounded Torch exists, or if more than one does.
                TorchPresentation thrown = UnityEngine.Object.FindObjectsByType<TorchPresentation>(FindObjectsSortMode.None)
                    .Single(view => view != source && !known.Contains(view) &&
                        view.GetComponent<Item>().itemState == ItemState.Ground);
                // pickup now refers to the thrown instance, so the finally block destroys this
                // object.
                pickup = thrown.gameObject;
                Item thrownItem = thrown.GetComponent<Item>();
                Lantern thrownLantern = thrown.GetComponent<Lantern>();
                // The slot must be empty afterwards. The body must fall under gravity with more
                // than 1 m/s of speed along world forward, and at least one collider must be
                // enabled.
                Check(slot.IsEmpty() && thrownItem.rig.useGravity &&
                    Vector3.Dot(thrownItem.rig.linearVelocity, Vector3.forward) > 1.0f &&
                    thrownItem.colliders.Any(collider => collider.enabled),
                    "Charged Torch throw lost inventory removal, native force, gravity or collision.");
                yield return new WaitForSeconds(0.15f);
                CheckSurface(thrownItem, thrownLantern, false);
                CheckLight(thrownItem, thrownLantern, true);
                float afterThrow = Fuel(thrownLantern);
                // Fuel must have dropped during the throw, but by less than 2, which shows the lit
                // fuel state carried over rather than reset.
                Check(afterThrow < beforeThrow && afterThrow > beforeThrow - 2f,
                    "The native Torch throw did not carry the lit fuel state.");
                TorchAudio thrownAudio = thrownItem.GetComponent<TorchAudio>();
                // The thrown torch must keep the same loop playback object as the held one, so the
                // fire loop plays on without restarting.
                Check(thrownAudio.Loop == heldLoop && !thrownAudio.StockLoop.enabled,
                    "Charged throw restarted or duplicated its source fire loop.");
                CheckVoice(thrownAudio.Loop, thrownAudio.StockLoop.transform, true);
                // Gain follows MotionSpeed clamped to 0.6–1.5, and pitch follows it clamped to
                // 0.95–1.1. For example, a MotionSpeed of 2.0 gives gain 1.5 and pitch 1.1.
                Check(Mathf.Abs(thrownAudio.Loop.ModulationGain -
                        Mathf.Clamp(thrownAudio.MotionSpeed, 0.6f, 1.5f)) < 0.0001f &&
                    Mathf.Abs(thrownAudio.Loop.ModulationPitch -
                        Mathf.Clamp(thrownAudio.MotionSpeed, 0.95f, 1.1f)) < 0.0001f,
                    "The original loop’s motion modulation did not follow the thrown rigidbody.");
                // Deactivation must stop and clear the playback right away, within the same frame
                // and without waiting.
                pickup.SetActive(false);
                Check(!heldLoop.Active && thrownAudio.Loop == null && thrownAudio.Ignition == null,
                    "Disabling a native lit Torch left original playback active.");
                pickup.SetActive(true);
                // After re-enabling, the torch must be lit again with a new loop playback, not the
                // held one, and without an ignition cue.
                yield return new WaitForSecondsRealtime(0.18f);
                CheckLight(thrownItem, thrownLantern, true);
                FortniteCuePlayer.CuePlayback resumed = thrownAudio.Loop;
                CheckVoice(resumed, thrownAudio.StockLoop.transform, true);
                Check(thrownAudio.Ignition == null && resumed != heldLoop &&
                    !thrownAudio.StockLoop.enabled,
                    "Re-enabling a lit Torch replayed ignition or left stock fireplace active.");
                // Sets fuel to 0.12 and pushes the instance data through the RPC. The native fuel
                // burn then reaches zero within the following 0.3 s wait.
                thrownLantern.GetData<FloatItemData>(DataEntryKey.Fuel).Value = 0.12f;
                thrownItem.photonView.RPC("SetItemInstanceDataRPC", RpcTarget.All, transferredData);
                yield return new WaitForSeconds(0.3f);
                CheckLight(thrownItem, thrownLantern, false);
                // Fuel must reach exactly zero. Exhaustion must clear the loop and give the last
                // playback the same 0.5 s fade as a manual snuff.
                Check(Fuel(thrownLantern) == 0f && thrownAudio.Loop == null &&
                    Math.Abs(resumed.FadeEnds - resumed.FadeStarted - 0.5) < 0.001,
                    "Native fuel exhaustion did not snuff the original source fire loop.");
                yield return new WaitForSecondsRealtime(0.55f);
                Check(!resumed.Active, "Depleted Torch playback survived its source fade.");
                // Runs the audio-silence validation from Start again, now at the end of the run,
                // before the PASS text is written.
                LabAudioSilence.Validate();
                _result = $"PASS native Torch: id {(ushort)109}, four 1024² maps, palm-axis gaps {leftGap:F3}/{rightGap:F3} m, " +
                    $"first/scout pixels {firstPixels}/{scoutPixels}, native wick, half-second toggle, retained light and fire particles, " +
                    $"fuel {beforeThrow:F2} to {afterThrow:F2} s on charged throw, inventory and collision, genuine {ignitionWave}/{loopWave}, " +
                    "continuous throw loop, disable/re-enable without ignition and fuel exhaustion. " + firstImage + " " + scoutImage + " " + litImage;
            }
            finally
            {
                // Releases a use input that is still held if a cast was interrupted by a failure.
                if (held != null && held.isUsingPrimary) held.CancelUsePrimary();
                // After a successful throw the slot is already empty, so this only applies when
                // the run stopped while still holding the Torch.
                if (ownsSlot && !slot.IsEmpty()) scout.player.EmptySlot(Optionable<byte>.Some(slot.itemSlotID), true);
                inventory.EquipSlot(oldSlot);
                ToolCameraRig.ThirdPersonEnabled = oldThird;
                scout.data.lookValues = oldLook;
                // Unity's overloaded null test treats destroyed objects as null, so an object that
                // has already been removed is not destroyed again.
                if (pickup != null) PhotonNetwork.Destroy(pickup);
                if (alternate != null) PhotonNetwork.Destroy(alternate);
            }
        }
    }
}
