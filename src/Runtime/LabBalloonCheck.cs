/*
 * Runs an in-game regression of the single Balloon and the Balloon Bunch items in an offline,
 * batch-mode Airport scene, and reports a text verdict through one shared static result. Start
 * checks the environment, marks the result pending and launches Run inside Observe, which turns
 * any exception into a FAIL result; Probe returns that result. Run spawns each item, picks it up,
 * uses it and checks count, colors, attach audio, inflation against a sampled curve, shell
 * stretch, tethers and lift, then passes tied balloons to CheckPop for pop audio, visuals and the
 * photosensitive path. Finally blocks undo the check's changes to the scene and inventory.
 */
using HarmonyLib;
using Photon.Pun;
using System;
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;
using Zorro.Settings;

namespace PeakFortnite.Runtime;

/// <summary>
/// All state is static, and Start refuses to run while a check is pending, so one check runs at a
/// time per process.
/// </summary>
internal static class LabBalloonCheck
{
    /// <summary>
    /// Harmony field references return the private field by reference, so a call can read it or be
    /// assigned to, as PhotoMode(setting) = ... does in CheckPop.
    /// </summary>
    private static readonly AccessTools.FieldRef<CharacterBalloons, System.Collections.Generic.List<TiedBalloon>> Tied =
        AccessTools.FieldRefAccess<CharacterBalloons, System.Collections.Generic.List<TiedBalloon>>("tiedBalloons");
    private static readonly AccessTools.FieldRef<CharacterData, int> LowGrav =
        AccessTools.FieldRefAccess<CharacterData, int>("lowGravAmount");
    /// <summary>
    /// Born is the tied balloon's start time; CheckPop moves it far into the past to trigger the
    /// age-based pop.
    /// </summary>
    private static readonly AccessTools.FieldRef<TiedBalloon, float> Born =
        AccessTools.FieldRefAccess<TiedBalloon, float>("initialTime");
    /// <summary>
    /// Targets the auto-property backing field directly, so the photosensitive mode is set and
    /// restored without going through the property setter.
    /// </summary>
    private static readonly AccessTools.FieldRef<EnumSetting<OffOnMode>, OffOnMode> PhotoMode =
        AccessTools.FieldRefAccess<EnumSetting<OffOnMode>, OffOnMode>("<Value>k__BackingField");
    /// <summary>
    /// Sampled at 30 entries per second by SourceInflation; the 12 entries cover ages 0 to 11/30 s,
    /// and any later age reads as 1.
    /// </summary>
    private static readonly float[] ReportedSourceInflation = {
        0, 0, 0, 0, 0, 8.03e-06f, 0.00036773f, 0.00675194f,
        0.05965986f, 0.27938142f, 0.71916060f, 1
    };
    /// <summary>
    /// Null before Start, "PENDING" while a run is active, then a PASS or FAIL text.
    /// </summary>
    private static string _result;

    /// <summary>
    /// Returns at once; the verdict appears later through Probe. The run is a coroutine on owner,
    /// so it lasts only as long as owner keeps running coroutines.
    /// </summary>
    internal static string Start(MonoBehaviour owner)
    {
        // The audio check runs before anything else, so a failure there throws before the result
        // is set to pending.
        LabAudioSilence.Validate();
        if (_result == "PENDING" || !Application.isBatchMode || !PhotonNetwork.OfflineMode
            || Character.localCharacter == null
            || SceneManager.GetActiveScene().name != "Airport")
            throw new InvalidOperationException("The Balloon fixture needs the private native Airport.");
        // Set before the coroutine starts, so a second Start call during the run is rejected by
        // the check above.
        _result = "PENDING";
        owner.StartCoroutine(Observe(Run()));
        return "STARTED native single Balloon and Balloon Bunch regression";
    }

    internal static string Probe()
    {
        // A null result means Start never got past its checks.
        return _result ?? "FAIL native Balloon check was not started";
    }

    /// <summary>
    /// Steps the inner iterator by hand because C# cannot yield inside a try that has a catch;
    /// catching around MoveNext alone turns any failure in Run or CheckPop into a FAIL result
    /// instead of an error in Unity's coroutine runner. The using disposes run, which executes any
    /// finally blocks still pending in it.
    /// </summary>
    private static IEnumerator Observe(IEnumerator run)
    {
        using (run as IDisposable)
        {
            while (true)
            {
                bool advanced;
                try { advanced = run.MoveNext(); }
                catch (Exception error)
                {
                    _result = "FAIL native Balloon swap: " + error;
                    yield break;
                }
                if (!advanced) break;
                // Forwards each yielded wait (null, WaitForSecondsRealtime, WaitForEndOfFrame,
                // WaitForFixedUpdate) so Unity applies it exactly as if Run were the coroutine
                // itself.
                yield return run.Current;
            }
        }
    }

    /// <summary>
    /// Interpolates between neighbouring table entries. Example: age 0.31 s gives frame 9.3 and
    /// index 9, so the result is 30% of the way from entry 9 to entry 10. From index 11 on there is
    /// no next entry and the result is 1.
    /// </summary>
    private static float SourceInflation(float age)
    {
        var frame = age * 30;
        var index = Mathf.FloorToInt(frame);
        return index < ReportedSourceInflation.Length - 1
            ? Mathf.Lerp(ReportedSourceInflation[index], ReportedSourceInflation[index + 1], frame - index)
            : 1;
    }

    /// <summary>
    /// Bakes the skinned shell's current pose into a temporary mesh and returns the largest
    /// distance from the tether neck to any vertex of submesh 0. BakeMesh writes vertices in the
    /// renderer's local space, so the neck is converted into that space first. The loop compares
    /// squared lengths and takes one square root at the end. Run compares the value mid-inflation
    /// against the settled value, and the temporary mesh is destroyed even if baking throws.
    /// </summary>
    private static float ShellReach(TiedBalloonPresentation view)
    {
        var surface = view.Surface;
        var baked = new Mesh();
        try
        {
            surface.BakeMesh(baked);
            var vertices = baked.vertices;
            var fixedEnd = surface.transform.InverseTransformPoint(view.TetherNeck);
            var reach = 0f;
            foreach (var index in surface.sharedMesh.GetIndices(0))
                reach = Mathf.Max(reach, (vertices[index] - fixedEnd).sqrMagnitude);
            return Mathf.Sqrt(reach);
        }
        finally { UnityEngine.Object.Destroy(baked); }
    }

    /// <summary>
    /// Frames all deployed shells plus the scout's head and a point 0.4 m below its center. The
    /// camera sits on the horizontal main-camera direction, nudged 0.45 sideways and 0.12 up.
    /// Distance is 1.9 times the larger of bounds height and width, but at least 3 m: bounds 2 m
    /// tall give 3.8 m, 1 m tall give 3 m. The surfaces array must not be empty.
    /// </summary>
    private static string CaptureDeployed(Character scout, Renderer[] surfaces, Camera capture, string name)
    {
        var bounds = surfaces[0].bounds;
        foreach (var surface in surfaces.Skip(1)) bounds.Encapsulate(surface.bounds);
        bounds.Encapsulate(scout.Head);
        bounds.Encapsulate(scout.Center - Vector3.up * 0.4f);
        var focus = bounds.center;
        capture.fieldOfView = 46;
        var view = Vector3.ProjectOnPlane(MainCamera.instance.transform.forward, Vector3.up).normalized;
        var side = Vector3.Cross(Vector3.up, view);
        var position = focus + (view + side * 0.45f + Vector3.up * 0.12f).normalized * Mathf.Max(3, Mathf.Max(bounds.size.y, bounds.size.x) * 1.9f);
        capture.transform.SetPositionAndRotation(position, Quaternion.LookRotation(focus - position, Vector3.up));
        // The body is revealed only for the duration of this capture, because the using scope ends
        // right after it.
        using (ToolCameraRig.RevealBodyForCamera(scout)) LabSceneCapture.Run(capture, name);
        return LabSceneCapture.LastPath;
    }

    /// <summary>
    /// Counts pixels where any RGB channel differs by more than 16 of 255; alpha is ignored.
    /// Example: (100,100,100) against (110,120,100) differs by 20 on green and counts. LoadImage
    /// resizes the 2x2 textures to the file's size, and the loop walks the background image's pixel
    /// count. Both textures are destroyed even when decoding fails.
    /// </summary>
    private static int CompareBurst(string background, string burst)
    {
        var backgroundImage = new Texture2D(2, 2);
        var burstImage = new Texture2D(2, 2);
        try
        {
            if (!ImageConversion.LoadImage(backgroundImage, File.ReadAllBytes(background))
                || !ImageConversion.LoadImage(burstImage, File.ReadAllBytes(burst)))
                throw new InvalidDataException("Unable to compare the private burst frame pair.");
            var clean = backgroundImage.GetPixels32();
            var active = burstImage.GetPixels32();
            var changed = 0;
            for (var i = 0; i < clean.Length; i++)
            {
                var a = clean[i];
                var b = active[i];
                if (Math.Max(Math.Abs(a.r - b.r), Math.Max(Math.Abs(a.g - b.g), Math.Abs(a.b - b.b))) > 16)
                    changed++;
            }
            return changed;
        }
        finally
        {
            UnityEngine.Object.Destroy(backgroundImage);
            UnityEngine.Object.Destroy(burstImage);
        }
    }

    /// <summary>
    /// Pops one tied balloon, either by touching it with a cactus sphere or by ageing it so its
    /// timed expiry fires, with photosensitive mode set as requested. It waits for the balloon to
    /// be destroyed, then checks the pop presentation: none may exist in photosensitive mode.
    /// Otherwise there must be exactly one, with the matching cue, a playing routed voice, an
    /// optional image check, and its own expiry. One 2 s deadline covers all of these waits.
    /// </summary>
    private static IEnumerator CheckPop(TiedBalloon native, bool cactus, bool photosensitive,
        Camera capture, System.Collections.Generic.List<string> notes)
    {
        if (native == null)
            throw new InvalidOperationException("Expected an independent stock balloon for each pop reason.");
        var scout = Character.localCharacter;
        var setting = GameHandler.Instance.SettingsHandler.GetSetting<PhotosensitiveSetting>();
        var prior = PhotoMode(setting);
        GameObject obstruction = null;
        // The cue name for each pop path; the matching voice clip prefix is chosen further down.
        var wanted = cactus ? "BalloonPuncture" : "BalloonPop";
        try
        {
            PhotoMode(setting) = photosensitive ? OffOnMode.ON : OffOnMode.OFF;
            if (cactus)
            {
                var collider = native.GetComponentInChildren<TiedBalloonCollision>().GetComponent<Collider>();
                // Picks the first of the 32 layers that collides with the balloon collider's
                // layer, so the probe sphere can hit it; First throws if there is none.
                var layer = Enumerable.Range(0, 32).First(value => !Physics.GetIgnoreLayerCollision(collider.gameObject.layer, value));
                obstruction = new GameObject("Private native balloon cactus hit") { layer = layer };
                // The object stays inactive while its components are added and set up, so it
                // enters physics only once the sphere radius is in place.
                obstruction.SetActive(false);
                obstruction.transform.position = collider.bounds.center;
                var stickyFixture = obstruction.AddComponent<StickyCactus>();
                stickyFixture.enabled = false;
                var probe = obstruction.AddComponent<SphereCollider>();
                probe.radius = 0.07f;
                obstruction.SetActive(true);
                // Collisions with the scout's body and with every other tied balloon are ignored,
                // so the sphere can only hit the target balloon's collider, even inside a bunch.
                foreach (var body in scout.GetComponentsInChildren<Collider>())
                    Physics.IgnoreCollision(probe, body);
                foreach (var peer in Tied(scout.refs.balloons))
                    foreach (var peerCollider in peer.GetComponentsInChildren<Collider>())
                        if (peerCollider != collider)
                            Physics.IgnoreCollision(probe, peerCollider);
                // Wakes the body and pushes transform changes into physics so the new overlap is
                // seen on the next physics step.
                native.rb.WakeUp();
                Physics.SyncTransforms();
            }
            else Born(native) -= 10000;
            // This single deadline also bounds the voice, capture and expiry waits below, so all
            // of them together must finish within 2 s of the pop request.
            var deadline = Time.realtimeSinceStartup + 2;
            while (native != null && Time.realtimeSinceStartup < deadline) yield return null;
            if (native != null)
                throw new InvalidOperationException("Stock Balloon did not execute its " + wanted + " pop.");
            // Once the balloon is gone the sphere takes no further part in physics.
            if (obstruction != null) obstruction.SetActive(false);
            var effects = UnityEngine.Object.FindObjectsByType<BalloonPopPresentation>(FindObjectsSortMode.None);
            if (photosensitive)
            {
                if (effects.Length != 0)
                    throw new InvalidOperationException("Original pop replaced PEAK's photosensitive fallback: "
                        + string.Join(", ", effects.Select(pop => pop.Cue)) + ".");
                notes.Add("BALLOON_POP_NATIVE photosensitive expiry uses stock presentation.");
                yield break;
            }
            // SingleOrDefault throws when more than one presentation exists, and Observe reports
            // that as a failure.
            var effect = effects.SingleOrDefault();
            if (effect == null || effect.Cue != wanted)
                throw new InvalidOperationException("The real " + wanted + " path did not select the original pop sound.");
            AudioSource voice = null;
            while (effect != null && Time.realtimeSinceStartup < deadline)
            {
                // Polls each frame until one source is playing and has moved past sample 0, which
                // shows the sound has actually started.
                voice = FortniteCuePlayer.PlaybackSources(effect.Playback).SingleOrDefault(value => value.isPlaying && value.timeSamples > 0);
                if (voice != null) break;
                yield return null;
            }
            var expected = cactus ? "Balloon_ShotPop_" : "Balloon_Pop_";
            if (voice == null || voice.clip == null || !voice.clip.name.StartsWith(expected, StringComparison.Ordinal)
                || voice.outputAudioMixerGroup == null)
                throw new InvalidOperationException("No muted original " + wanted + " voice was routed for the stock pop.");
            // Waits until the effect is 0.095 s old, then places the camera 2.2 m from its center
            // along the horizontal view with a slight upward tilt. It captures once with the
            // effect hidden and once with it shown, and at least 80 changed pixels are required.
            if (capture != null)
            {
                while (effect != null && effect.Age < 0.095f && Time.realtimeSinceStartup < deadline) yield return null;
                if (effect == null) throw new InvalidOperationException("Original burst ended before capture.");
                var view = Vector3.ProjectOnPlane(MainCamera.instance.transform.forward, Vector3.up).normalized;
                var position = effect.Center + (view + Vector3.up * 0.10f).normalized * 2.2f;
                capture.fieldOfView = 56;
                capture.transform.SetPositionAndRotation(position, Quaternion.LookRotation(effect.Center - position));
                string background = null;
                effect.HideForCapture(true);
                try
                {
                    LabSceneCapture.Run(capture, "temporary-Balloon-pop-background");
                    background = LabSceneCapture.LastPath;
                }
                finally { effect.HideForCapture(false); }
                try
                {
                    LabSceneCapture.Run(capture, "fortnite-native-" + wanted);
                    var burst = LabSceneCapture.LastPath;
                    var changed = CompareBurst(background, burst);
                    if (changed < 80)
                        throw new InvalidOperationException(wanted
                            + " changed only " + changed + " pixels through the native camera, capture " + burst + ".");
                    notes.Add("BALLOON_POP_CAPTURE " + burst + " (" + changed
                        + " changed pixels at >16/255 channel difference)");
                }
                finally { if (background != null) File.Delete(background); }
            }
            notes.Add("BALLOON_POP_NATIVE " + wanted + " kept the stock burst and played "
                + voice.clip.name + "; disabled " + effect.StockVoices + " stock audio components.");
            while (effect != null && Time.realtimeSinceStartup < deadline) yield return null;
            if (effect != null) throw new InvalidOperationException("The original Balloon pop observation did not expire.");
        }
        finally
        {
            // The prior photosensitive value is restored even when a check fails.
            PhotoMode(setting) = prior;
            if (obstruction != null) UnityEngine.Object.Destroy(obstruction);
        }
    }

    /// <summary>
    /// Borrows a free slot among the first three and tests each item in turn, with all cleanup for
    /// an item in its finally block. priorTied records balloons already tied before the run, so
    /// they are never counted as deployed or popped by cleanup. Nested CheckPop iterators run
    /// inline, so their exceptions surface here and reach Observe.
    /// </summary>
    private static IEnumerator Run()
    {
        var scout = Character.localCharacter;
        var balloons = scout.refs.balloons;
        var inventory = scout.refs.items;
        var originalSlot = inventory.currentSelectedSlot;
        var slot = scout.player.itemSlots.FirstOrDefault(candidate => candidate.itemSlotID < 3 && candidate.IsEmpty())
            ?? throw new InvalidOperationException("The Scout needs one free native item slot.");
        var priorTied = Tied(balloons).Where(balloon => balloon != null).ToHashSet();
        var notes = new System.Collections.Generic.List<string>();
        // The attach cue must report exactly one source wave before any item is spawned.
        if (FortniteCuePlayer.ValidateAction("BalloonAttach") != 1)
            throw new InvalidOperationException("The original Balloon fastening cue is missing its source wave.");

        foreach (var name in new[] { "Balloon", "BalloonBunch" })
        {
            GameObject root = null;
            GameObject captureRoot = null;
            var ownsSlot = false;
            try
            {
                // Spawns 1 m up and 1 m forward of the scout's center, then waits 0.15 s of real
                // time.
                root = PhotonNetwork.Instantiate("0_Items/" + name,
                    scout.Center + Vector3.up + Vector3.forward, Quaternion.identity);
                yield return new WaitForSecondsRealtime(0.15f);
                var ground = root.GetComponent<Item>();
                var stock = root.GetComponent<Balloon>();
                // The ground item must use the presentation's pickup surface as its main renderer,
                // with that mesh, a source material and a local x scale of 1.25. Every collider
                // must resolve back to this item.
                if (ground.itemState != ItemState.Ground || !ground.TryGetComponent<BalloonPresentation>(out var presentation)
                    || presentation.PickupSurface != ground.mainRenderer
                    || !presentation.PickupSurface.gameObject.activeInHierarchy
                    || presentation.PickupSurface.GetComponent<MeshFilter>().sharedMesh.name
                        != "SK_Gadget_Balloon_Pickup"
                    || !ChestSourceMaterials.IsSourceSurface(presentation.PickupSurface.sharedMaterial)
                    || !Mathf.Approximately(presentation.PickupSurface.transform.localScale.x, 1.25f)
                    || !ground.colliders.All(body => Item.TryGetItemFromCollider(body, out var owner) && owner == ground))
                    throw new InvalidOperationException(name + " did not keep native pickup with the original bag and authored scale.");
                var id = ground.itemID;
                // A bunch must deploy color indices 0, 2 and 4; a single balloon must deploy its
                // own color index.
                var colors = stock.isBunch ? new[] { 0, 2, 4 } : new[] { stock.colorIndex };
                if (LabSceneCapture.ShowChanges && !stock.isBunch)
                    ChestValidationCapture.Run(presentation.PickupSurface.gameObject,
                        "balloon-source-pickup", new Vector3(1, 0.3f, 0.8f), 6, 640, 200);
                ground.RequestPickup(scout.refs.view);
                // A filled slot shows pickup worked, and ownsSlot tells cleanup that this check
                // must empty it.
                ownsSlot = !slot.IsEmpty();
                if (!ownsSlot) throw new InvalidOperationException(name + " did not pass native pickup.");
                // Cleared so cleanup does not destroy the ground object after pickup; the held
                // item becomes root once equipped.
                root = null;
                inventory.EquipSlot(Zorro.Core.Optionable<byte>.Some(slot.itemSlotID));
                yield return new WaitForSecondsRealtime(0.6f);
                var held = scout.data.currentItem;
                // The held item must keep its ID, hide the pickup surface, and render through a
                // separate main renderer that is not forced off.
                if (held == null || held.itemID != id || !held.TryGetComponent<BalloonPresentation>(out var heldView)
                    || heldView.PickupSurface.gameObject.activeSelf || held.mainRenderer == heldView.PickupSurface
                    || held.mainRenderer == null || held.mainRenderer.forceRenderingOff)
                    throw new InvalidOperationException(name + " did not retain the native held balloon and renderer.");
                root = held.gameObject;
                held.StartUsePrimary();
                // Allows twice the primary use time but at least 5 s; a 3 s use time gives 6 s.
                var cutoff = Time.realtimeSinceStartup + Mathf.Max(5, held.usingTimePrimary * 2);
                var attachAudible = false;
                var deployed = new TiedBalloon[0];
                while (Time.realtimeSinceStartup < cutoff)
                {
                    // Primary use is held only while the item is still in the slot.
                    if (!slot.IsEmpty() && held != null) held.ContinueUsePrimary();
                    deployed = Tied(balloons).Where(candidate => candidate != null && !priorTied.Contains(candidate)).ToArray();
                    if (!attachAudible && heldView.AttachPlayback != null)
                    {
                        var voices = FortniteCuePlayer.PlaybackSources(heldView.AttachPlayback);
                        // The attach cue counts as heard once exactly one source is playing past
                        // sample 0 and routed to a mixer group; after that it stays true.
                        attachAudible = voices.Length == 1
                            && voices[0].isPlaying && voices[0].timeSamples > 0
                            && voices[0].outputAudioMixerGroup != null;
                    }
                    if (slot.IsEmpty() && deployed.Length == colors.Length && attachAudible) break;
                    yield return null;
                }
                // Colors are compared as sorted lists, so a deployment of 4, 0, 2 matches the
                // expected 0, 2, 4.
                if (!slot.IsEmpty() || !attachAudible
                    || !deployed.Select(x => x.colorIndex).OrderBy(x => x).SequenceEqual(colors.OrderBy(x => x)))
                    throw new InvalidOperationException(name + " did not deploy the stock count and color IDs, consume natively, and play a single attach cue. "
                        + "deployed=" + deployed.Length + ", expected=" + colors.Length
                        + ", attach=" + attachAudible + ", consumed=" + slot.IsEmpty());

                var views = deployed.Select(tied => tied.GetComponent<TiedBalloonPresentation>()).ToArray();
                if (views.Any(view => view == null || !view.HasSourceDeploy))
                    throw new InvalidOperationException(name + " is missing its original deployment animation.");
                var surfaces = views.Select(view => (Renderer)view.Surface).ToArray();
                Camera capture = null;
                // A studio camera is created only when captures are enabled; otherwise capture
                // stays null and every image step is skipped.
                if (LabSceneCapture.ShowChanges)
                {
                    captureRoot = new GameObject("Private deployed Balloon camera");
                    capture = ChestValidationCapture.StudioCamera(captureRoot);
                }
                var deployFrames = 0;
                var minimumInflation = 1f;
                var midReach = 0f;
                var worstInflation = 0f;
                var worstFit = 0f;
                var deploymentDeadline = Time.realtimeSinceStartup + 3;
                // Samples once per frame, at the end of the frame, until every balloon's deploy
                // age reaches the threshold or 3 s pass. Each sample tracks the largest deviation
                // from SourceInflation, the smallest inflation seen, and the largest gap between
                // the shell's tether points and the stock rope ends.
                do
                {
                    yield return new WaitForEndOfFrame();
                    deployFrames++;
                    foreach (var (view, index) in views.Select((view, index) => (view, index)))
                    {
                        worstInflation = Mathf.Max(worstInflation,
                            Mathf.Abs(view.Inflation - SourceInflation(view.DeployAge)));
                        minimumInflation = Mathf.Min(minimumInflation, view.Inflation);
                        worstFit = Mathf.Max(new[] { worstFit,
                            Vector3.Distance(view.TetherRoot, deployed[index].end.position),
                            Vector3.Distance(view.TetherNeck, deployed[index].start.position) });
                    }
                    // Shell reach is recorded once, on the first frame where the first balloon's
                    // inflation lies strictly between 0.14 and 0.83.
                    if (midReach == 0)
                    {
                        var inflation = views[0].Inflation;
                        if (inflation > 0.14f && inflation < 0.83f)
                        {
                            midReach = ShellReach(views[0]);
                            if (capture != null)
                                notes.Add("BALLOON_INFLATING " + CaptureDeployed(scout, surfaces, capture,
                                    "inflating-fortnite-" + name));
                        }
                    }
                } while (views.Any(view => view.DeployAge < 0.66656667f)
                    && Time.realtimeSinceStartup < deploymentDeadline);
                var settledReach = ShellReach(views[0]);
                // Needs at least 5 samples, a start at or below 0.08 inflation, a curve error of
                // at most 0.008, every shell at exactly 1, and a mid reach strictly below 92% of
                // the settled reach. With a 1.0 m settled reach, mid reach must stay under 0.92 m.
                if (deployFrames < 5 || minimumInflation > 0.08f || midReach <= 0 || midReach >= settledReach * 0.92f || worstInflation > 0.008f
                    || views.Any(view => !Mathf.Approximately(view.Inflation, 1)))
                    throw new InvalidOperationException(name + " did not play the original stretch and inflation through the full montage. "
                        + "Frames=" + deployFrames + ", scale range=" + minimumInflation.ToString("F3") + "–"
                        + views[0].Inflation.ToString("F3") + ", reach=" + midReach.ToString("F3") + "/"
                        + settledReach.ToString("F3") + ", scale error=" + worstInflation.ToString("F4") + ".");
                // Each tied balloon must keep the stock rope and balloon renderers forced off, a
                // non-kinematic body and 14 rope joints. Its shell must use the expected mesh and
                // a source material.
                var block = new MaterialPropertyBlock();
                for (var index = 0; index < deployed.Length; index++)
                {
                    var tied = deployed[index];
                    if (!tied.TryGetComponent<TiedBalloonPresentation>(out var view) || view.RopeJoints != 14
                        || view.Surface.sharedMesh.name != "SK_Weapon_Flotation_Balloon"
                        || !tied.lr.forceRenderingOff || !tied.balloonRenderer.forceRenderingOff
                        || tied.rb == null || tied.rb.isKinematic
                        || !ChestSourceMaterials.IsSourceSurface(view.Surface.sharedMaterials[0]))
                        throw new InvalidOperationException(name + " did not deploy the original skin on the stock tether and physics.");
                    // Material slot 0 must carry the tint for the balloon's color index, and slot
                    // 1, the rope, must have an empty property block.
                    view.Surface.GetPropertyBlock(block, 0);
                    if (block.GetVector("_BaseColor") != view.Tint)
                        throw new InvalidOperationException("Deployed shell lost the source palette selected by the native color index.");
                    view.Surface.GetPropertyBlock(block, 1);
                    if (!block.isEmpty)
                        throw new InvalidOperationException("Shell tint leaked to the original rope slot.");
                    worstFit = Mathf.Max(new[] { worstFit,
                        Vector3.Distance(view.TetherRoot, tied.end.position),
                        Vector3.Distance(view.TetherNeck, tied.start.position) });
                }
                // A 12 mm limit applies to every endpoint gap seen during and after deployment.
                if (worstFit > 0.012f)
                    throw new InvalidOperationException("A source string drifted " + worstFit.ToString("F4") + " m away from a stock endpoint.");
                // lowGrav is an int, so the 0.01 test means at least one. In that case two
                // balloons are not counted: 3 balloons give 1, 1 balloon gives 0. Example without
                // low gravity: 1 balloon at a float amount of 0.2 gives 1 - 0.2 = 0.8. Only a
                // negative result gets the extra upward term subtracted, and the result must match
                // the movement value within 0.025.
                var lowGrav = LowGrav(scout.data);
                var visibleSupport = lowGrav > .01f
                    ? Mathf.Max(0, balloons.currentBalloonCount - 2)
                    : balloons.currentBalloonCount;
                var expectedLift = 1 - (balloons.balloonFloatAmount * visibleSupport
                    - balloons.lowGravFloatAmount * lowGrav);
                if (expectedLift < 0) expectedLift -= balloons.extraFloatUpwardMultiplier;
                if (Mathf.Abs(scout.refs.movement.balloonFloatMultiplier - expectedLift) > .025f)
                    throw new InvalidOperationException(name + " changed the stock lift calculation.");
                if (capture != null) notes.Add("BALLOON_CAPTURE " + CaptureDeployed(scout, surfaces, capture,
                    "deployed-fortnite-" + name));
                // The first balloon pops by expiry for a single balloon or by cactus for a bunch,
                // with capture. A bunch also checks its second balloon's expiry in photosensitive
                // mode, without capture.
                var popCheck = CheckPop(deployed[0], stock.isBunch, false, capture, notes);
                using (popCheck as IDisposable)
                    while (popCheck.MoveNext()) yield return popCheck.Current;
                if (stock.isBunch)
                {
                    popCheck = CheckPop(deployed[1], false, true, null, notes);
                    using (popCheck as IDisposable)
                        while (popCheck.MoveNext()) yield return popCheck.Current;
                }
                // Remaining balloons are popped by hand. After one frame and one physics step, no
                // balloon from this item may still be tied.
                foreach (var tied in deployed)
                    if (tied != null)
                        tied.Pop();
                yield return null;
                yield return new WaitForFixedUpdate();
                if (Tied(balloons).Any(candidate => candidate != null && !priorTied.Contains(candidate)))
                    throw new InvalidOperationException(name + " survived the native pop path or left a tether active.");
                notes.Add(name + ": " + colors.Length + " deployed, native colors "
                    + string.Join(",", colors) + ", lift multiplier " + expectedLift.ToString("F3")
                    + ", " + deployFrames + " native inflation samples, shell reach "
                    + midReach.ToString("F3") + "/" + settledReach.ToString("F3")
                    + " m, endpoint error ≤" + worstFit.ToString("F4") + " m.");
            }
            finally
            {
                // Runs whether the item passed or failed. It pops any new balloon, empties the
                // borrowed slot if it is still filled, reselects the original slot, and destroys
                // the networked root and the camera.
                foreach (var tied in Tied(balloons).Where(candidate => candidate != null && !priorTied.Contains(candidate)).ToArray())
                    tied.Pop();
                if (ownsSlot && !slot.IsEmpty())
                    scout.player.EmptySlot(Zorro.Core.Optionable<byte>.Some(slot.itemSlotID), true);
                inventory.EquipSlot(originalSlot);
                if (root != null) PhotonNetwork.Destroy(root);
                if (captureRoot != null) UnityEngine.Object.Destroy(captureRoot);
            }
        }

        // Runs the audio check again after both items. The PASS text is followed by the notes, one
        // per line.
        LabAudioSilence.Validate();
        _result = "PASS native Balloon swap: source pickup, stock held geometry, source 0.667 s inflation and tethers, palette, native lift, original attach audio, native expiry and cactus pop cues, visible stock effects, and photosensitive fallback.\n"
            + string.Join("\n", notes);
    }
}
