/*
 * Runs an in-game lab self-test of overlapping sound cues and publishes the outcome as a text
 * result. Start checks that the session is an empty, private, offline lab, then runs Run as a
 * coroutine on the plugin through Observe, which turns any exception into a FAIL result. Run saves
 * the camera, input bindings, keyboard, ragdoll, mix volume and world snapshot. It then drives
 * real key presses and direct cue calls through equip-source reuse, door low-pass cutoffs, two
 * overlapping construction groups, edit and swing eviction, completion and removal, and a scene
 * switch. Its outer finally restores every saved value whether the checks pass or not. Probe reads
 * the stored result.
 */
using System;
using System.Collections;
using System.Linq;
using PeakFortnite.Core;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace PeakFortnite.Runtime;
internal static class LabAudioOverlapCheck
{
    /// <summary>
    /// Null until Start runs, "PENDING" while the coroutine runs, then a PASS or FAIL line. If the
    /// coroutine ends without setting either, the value stays "PENDING" and Start refuses to run
    /// again.
    /// </summary>
    private static string? _result;

    /// <summary>
    /// Cue action names whose runner voices must be idle before the run; the final cleanup clears
    /// every one of them.
    /// </summary>
    private static readonly string[] Actions =
        { "PickaxeEquip", "PickaxeSwing", "PickaxeImpactMetal", "BlueprintEquip", "EditEnter", "EditCell", "EditCancel", "WeakSpotSpawn", "BuildDestroyWood", "BuildDestroyMetal" };

    /// <summary>
    /// Returns as soon as the coroutine is queued; the real outcome arrives later through Probe. A
    /// rejected start throws instead of writing a FAIL result, so an earlier result is kept.
    /// </summary>
    internal static string Start(Plugin owner, BuildSession session)
    {
        LabAudioSilence.Validate();
        // An empty world is required because Run assumes the two fixture walls receive the
        // snapshot's NextId and the id after it. Zero active groups is required because a later
        // check expects exactly two construction groups.
        if (_result == "PENDING" || SceneManager.GetActiveScene().name != "Airport" ||
            !BuilderController.PlayerReady() || !session.Initialized || !session.Network.IsAuthority ||
            !PhotonNetwork.OfflineMode || Keyboard.current is null || MainCamera.instance == null ||
            session.World.Pieces.Count != 0 || FortniteConstructionAudio.ActiveGroups != 0)
        {
            throw new InvalidOperationException(
                "Audio overlap needs an empty private offline Airport and a lab keyboard");
        }
        _result = "PENDING";
        owner.StartCoroutine(Observe(Run(session, owner.Controller)));
        return "STARTED native audio overlap";
    }

    internal static string Probe() => _result ?? "FAIL native audio overlap was not started";

    /// <summary>
    /// Steps the inner iterator by hand because C# does not allow yield return inside a try block
    /// that has a catch clause. MoveNext is therefore guarded alone, and each yielded value, such
    /// as a WaitUntil, is forwarded to Unity unchanged. An exception ends the loop after recording
    /// its message as the FAIL result.
    /// </summary>
    private static IEnumerator Observe(IEnumerator run)
    {
        using (run as IDisposable)
        {
            while (true)
            {
                try
                {
                    if (!run.MoveNext()) break;
                }
                catch (Exception ex)
                {
                    _result = "FAIL native audio overlap: " + ex.Message;
                    break;
                }
                yield return run.Current;
            }
        }
    }

    /// <summary>
    /// Every value captured before the first Check is something the test later changes; the outer
    /// finally puts each one back.
    /// </summary>
    private static IEnumerator Run(BuildSession session, BuilderController controller)
    {
        var world = session.World;
        // Restored at the end, which removes the fixture walls and leaves the world as it was
        // found.
        var snapshot = world.Snapshot();
        var localActor = session.Network.LocalActor;
        // nextId becomes the wood wall and metalId the metal wall; the later TryGetValue checks
        // confirm that the ids were assigned in that order.
        var nextId = snapshot.NextId;
        var metalId = nextId + 1;
        // Every voice must route to this mixer group; Voice compares against it, and a null group
        // fails the first check.
        var group = SFX_Player.instance?.defaultMixerGroup;
        var camera = MainCamera.instance.transform;
        var cameraMovement = camera.GetComponent<MainCameraMovement>();
        var cameraPose = new Pose(camera.position, camera.rotation);
        var movementEnabled = cameraMovement != null && cameraMovement.enabled;
        var toolEnabled = ToolCameraRig.ThirdPersonEnabled;
        var edits = controller.EditConfirmation;
        var mixVolume = FortniteAudio.MixVolume;
        var player = Character.localCharacter;
        // Includes inactive children. Positions and velocities are kept by index so the same array
        // order can restore them.
        var privateBodies = player.refs.ragdoll.GetComponentsInChildren<Rigidbody>(true);
        var bodyPositions = privateBodies.Select(body => body.position).ToArray();
        var bodyVelocities = privateBodies.Select(body => body.linearVelocity).ToArray();
        var head = player.Head;
        GameObject? groundObject = null;
        var keyboard = Keyboard.current;
        // Only keys held at start are recorded, so the final state event restores exactly those
        // keys.
        var keyboardState = new KeyboardState(keyboard.allKeys.Where(key => key.isPressed)
            .Select(key => key.keyCode).ToArray());
        var bindings = InputSystem.actions.FindActionMap("FortniteBuilding", true);
        var bindingOverrides = bindings.SaveBindingOverridesAsJson();
        // May be null until some cue creates the runner; it is looked up again wherever it is
        // needed.
        var runner = Object.FindFirstObjectByType<FortniteCuePlayer.CueRunner>();
        var checks = 0;
        var swingRestaged = false;

        // Each call is counted for the PASS text. A failure throws with the session notice
        // attached, which Observe records as FAIL.
        void Check(bool condition, string detail)
        {
            checks++;
            if (!condition) throw new InvalidOperationException($"{detail}; {session.Notice}");
        }
        // Queues a complete keyboard state that holds only the given keys, so Press() with no
        // arguments releases everything. For example, Press(Key.P) then Press() gives one press
        // and one release. InputSystem.Update applies the state before controller.Tick reads the
        // actions.
        void Press(params Key[] pressed)
        {
            InputSystem.QueueStateEvent(keyboard, new KeyboardState(pressed));
            InputSystem.Update();
            controller.Tick();
        }
        // Aim queries read the camera, so the camera is moved to the player's head and pointed at
        // the target.
        void Aim(Vector3 point)
        {
            var eye = player.Head;
            camera.SetPositionAndRotation(eye, Quaternion.LookRotation(point - eye));
        }
        // Cell corner plus half a tile on x and z reaches the cell center, then the offset is
        // turned by whole quarter turns. Rotation 0 leaves it 2.56 toward -z; rotation 1 (90°)
        // turns it to 2.56 toward -x.
        Vector3 SeedCenter(PieceSpec spec)
        {
            const float HalfTile = 2.56f;
            return session.Origin + PieceVisuals.CellPosition(spec.Cell) +
                new Vector3(HalfTile, 0f, HalfTile) +
                Quaternion.Euler(0f, spec.Rotation * 90f, 0f) *
                    new Vector3(0f, 1.92f, -HalfTile);
        }
        // The predicates get stricter in steps: Voice means a clip routed to the group; Live adds
        // playing, unmuted and audible; Spatial adds a fully 3D loop past sample 0; Advancing is
        // Live past sample 0. Each starts with Voice, so a null or destroyed source is simply
        // false.
        bool Voice(AudioSource? source) => source != null && source.clip != null &&
            source.outputAudioMixerGroup == group;
        bool Live(AudioSource? source) => Voice(source) &&
            source!.isPlaying && !source.mute && source.volume > 0f;
        bool Spatial(AudioSource? source) => Live(source) && source!.loop &&
            source.spatialBlend == 1f && source.timeSamples > 0;
        bool Advancing(AudioSource? source) => Live(source) && source!.timeSamples > 0;
        // Destroyed sources compare equal to null under Unity's rules and are printed as released,
        // not dereferenced.
        string Diagnostics(AudioSource[] sources) => sources.Length == 0 ? "no voices" :
            string.Join(", ", sources.Select(source => source == null ? "released" :
                $"{source.clip?.name}: sample={source.timeSamples}, playing={source.isPlaying}, " +
                $"gain={source.volume:F4}, routed={Voice(source)}"));

        // Covers the two cached equip sources: the blueprint source carries a low-pass filter and
        // the pickaxe source is dry. Each must be reused with a fresh schedule, must not be shared
        // with overlapping or stale playback, and must be destroyed when the runner clears.
        IEnumerable SourceReuse()
        {
            FortniteCuePlayer.CuePlayback? firstBlueprint = null;
            FortniteCuePlayer.CuePlayback? reusedBlueprint = null;
            FortniteCuePlayer.CuePlayback? overlappingBlueprint = null;
            FortniteCuePlayer.CuePlayback? seedPickaxe = null;
            FortniteCuePlayer.CuePlayback? deferredPickaxe = null;
            AudioSource? filtered = null;
            AudioSource? dry = null;
            try
            {
                // The trailing 5f delays the start, so the source must still sit at sample 0.
                Check(FortniteCuePlayer.PlayTracked("BlueprintEquip", camera.position, 0.175f, out firstBlueprint, 5f),
                    "The filtered blueprint source did not admit its first cue");
                filtered = FortniteCuePlayer.PlaybackSources(firstBlueprint).Single();
                var filter = filtered.GetComponent<AudioLowPassFilter>();
                Check(Voice(filtered) && !filtered.loop && filter != null && filtered.timeSamples == 0,
                    "The first blueprint voice needs its native filter, route and scheduled start");
                firstBlueprint.Stop();
                Check(!firstBlueprint.Active && filtered != null && filtered.clip == null && !filtered.isPlaying,
                    "Stopping the scheduled blueprint cue did not release its source to idle");
                // Deliberately detuned so the next check can confirm that reuse resets the cutoff
                // to 20000 Hz within 1 Hz.
                filter.cutoffFrequency = 500f;
                Check(FortniteCuePlayer.PlayTracked("BlueprintEquip", camera.position, 0.175f, out reusedBlueprint, 5f) &&
                    FortniteCuePlayer.PlaybackSources(reusedBlueprint).Single() == filtered && Voice(filtered) &&
                    filtered!.GetComponent<AudioLowPassFilter>() == filter &&
                    Mathf.Abs(filter.cutoffFrequency - 20000f) < 1f && filtered.timeSamples == 0,
                    "Blueprint did not reuse and initialize its filtered source before playback");
                // Requested while the reused cue is still scheduled, so it must receive a second
                // filtered source, not the cached one.
                Check(FortniteCuePlayer.PlayTracked("BlueprintEquip", camera.position, 0.175f, out overlappingBlueprint, 5f),
                    "A second scheduled blueprint cue did not admit");
                var overlapping = FortniteCuePlayer.PlaybackSources(overlappingBlueprint).Single();
                Check(overlapping != filtered && Voice(overlapping) &&
                    overlapping.GetComponent<AudioLowPassFilter>() != null && reusedBlueprint.Active &&
                    overlappingBlueprint.Active,
                    "Overlapping blueprint cues must have independent filtered sources");
                overlappingBlueprint.Stop();
                Check(!overlappingBlueprint.Active && reusedBlueprint.Active && Voice(filtered) &&
                    filtered!.timeSamples == 0,
                    "Stopping an overlapping cue changed the retained blueprint schedule");
                // No delay argument here, so this playback can complete on its own within the
                // two-second wait below.
                Check(FortniteCuePlayer.PlayTracked("PickaxeEquip", camera.position, 0.175f, out seedPickaxe),
                    "The dry pickaxe source did not admit its first cue");
                dry = FortniteCuePlayer.PlaybackSources(seedPickaxe).Single();
                Check(dry != filtered && Voice(dry) && !dry.loop && dry.GetComponent<AudioLowPassFilter>() == null,
                    "Pickaxe equip borrowed a filtered source");
                // After a natural end, Stopped must stay false; that is how a completed cue
                // differs from an explicitly stopped one.
                yield return WaitFor(() => !seedPickaxe!.Active, 2f);
                Check(!seedPickaxe.Active && !seedPickaxe.Stopped && dry != null && dry.clip == null && !dry.isPlaying,
                    "Naturally completed pickaxe playback did not leave an idle dry source");
                // The 0.05 s is subtracted as slack for a slightly early start: with dspTime at
                // 10.0, the later check needs dspTime of at least 10.35.
                var deferredStart = AudioSettings.dspTime + 0.4f - 0.05f;
                // A null position makes the voice follow the player, which is checked as being
                // within 0.01 of the head.
                Check(FortniteCuePlayer.PlayTracked("PickaxeEquip", null, 0.175f, out deferredPickaxe, 0.4f) &&
                    FortniteCuePlayer.PlaybackSources(deferredPickaxe).Single() == dry && Voice(dry) &&
                    dry!.GetComponent<AudioLowPassFilter>() == null && dry.timeSamples == 0 &&
                    Vector3.Distance(dry.transform.position, player.Head) < 0.01f,
                    "Pickaxe equip did not reuse the dry source with its own deferred start and player follow");
                var volume = dry!.volume;
                var clip = dry.clip;
                // seedPickaxe has finished and its source now belongs to deferredPickaxe. Zeroing
                // its gain and stopping it must leave the new playback's clip, volume and schedule
                // untouched.
                seedPickaxe.SetGain(0f);
                seedPickaxe.Stop();
                Check(seedPickaxe.Stopped && deferredPickaxe.Active && reusedBlueprint.Active && dry.clip == clip &&
                    Mathf.Approximately(dry.volume, volume) && dry.timeSamples == 0,
                    "The stale pickaxe handle changed or stopped a new playback");
                yield return WaitFor(() => dry != null && dry.timeSamples > 0, 1.5f);
                Check(Live(dry) && dry!.timeSamples > 0 && AudioSettings.dspTime >= deferredStart,
                    "A reused dry source did not start on its new schedule");
            }
            finally
            {
                firstBlueprint?.Stop();
                reusedBlueprint?.Stop();
                overlappingBlueprint?.Stop();
                seedPickaxe?.Stop();
                deferredPickaxe?.Stop();
            }
            // The runner exists by now because cues have played, so a lookup replaces a null
            // captured earlier.
            runner ??= Object.FindFirstObjectByType<FortniteCuePlayer.CueRunner>();
            runner.Clear();
            // After one frame the cleared cached sources must compare as null, meaning they were
            // destroyed and not just idled.
            yield return null;
            Check(filtered == null && dry == null, "Cue runner cleanup left cached equip sources alive");
        }

        // These checks run before any state is changed, so a failure here needs no restore and
        // skips the outer finally.
        Check(group != null && !AudioListener.pause, "Native SFX route and advancing audio clock are required");
        // A missing runner counts as idle, since no voices can exist yet.
        Check(runner == null || Actions.All(action => runner.ActionSources(action).Length == 0),
            "Tool cue voices must be idle before the overlap fixture");
        try
        {
            // Third-person view and camera movement are turned off so that the camera pose set by
            // Aim is not overwritten between ticks.
            controller.StowTools();
            ToolCameraRig.ThirdPersonEnabled = false;
            ToolCameraRig.Release();
            if (cameraMovement != null) cameraMovement.enabled = false;
            // No automatic edit confirmation, so the edit steps below stay open until cancelled.
            controller.EditConfirmation = AutoConfirmEdits.None;
            FortniteAudio.MixVolume = 0.35f;
            // Binds each tool action to a fixed key so Press can drive it; the saved JSON
            // overrides undo this at the end.
            BuildBindings.GetAction("Fortnite_Pickaxe").ApplyBindingOverride("<Keyboard>/p");
            BuildBindings.GetAction("Fortnite_Swing").ApplyBindingOverride("<Keyboard>/j");
            BuildBindings.GetAction("Fortnite_Edit").ApplyBindingOverride("<Keyboard>/f");
            BuildBindings.GetAction("Fortnite_EditSelect").ApplyBindingOverride("<Keyboard>/k");
            BuildBindings.GetAction("Fortnite_CancelEdit").ApplyBindingOverride("<Keyboard>/l");

            // Forwards each step of the nested iterator (null or WaitUntil) to this coroutine.
            foreach (var step in SourceReuse()) yield return step;

            // Door cues follow the original distance-to-cutoff curve.
            var occlusionCues = new[]
            {
                (6f, 20000f), (8f, 20000f), (12f, 7952.707f), (16f, 3162.278f), (20f, 1257.433f), (24f, 500f),
            };
            // Each door cue plays at each distance along the camera's right axis, and the cutoff
            // must match within 1 Hz; for example, at 12 m it must read about 7952.7 Hz.
            foreach (var (name, clipName) in new[] { ("DoorOpen", "door_constructed_open_stereo_03"),
                ("DoorClose", "door_constructed_close_stereo_05") })
            {
                foreach (var (distance, expectedCutoff) in occlusionCues)
                {
                    var position = camera.position + Vector3.right * distance;
                    Check(FortniteCuePlayer.PlayTracked(name, position, 0.175f, out var doorCue),
                        $"The original {name} cue did not start at {distance:F0} m");
                    try
                    {
                        var value = FortniteCuePlayer.PlaybackSources(doorCue).SingleOrDefault();
                        var filter = value == null ? null : value.GetComponent<AudioLowPassFilter>();
                        Check(Voice(value) && value!.clip.name == clipName && filter != null &&
                            Mathf.Abs(filter.cutoffFrequency - expectedCutoff) < 1f,
                            $"{name} at {distance:F0} m should use {expectedCutoff:F0} Hz, observed {filter?.cutoffFrequency:F1} Hz");
                    }
                    finally
                    {
                        // Stopping in finally releases the voice even when the cutoff check fails;
                        // the release itself is then checked.
                        doorCue?.Stop();
                    }
                    Check(!doorCue.Active && FortniteCuePlayer.PlaybackSources(doorCue).Length == 0,
                        $"{name} left its voice after release");
                }
            }

            // A temporary floor on the Map layer sits under the test cell. Its center is 0.2 below
            // the anchor and it is 0.4 tall, so its top face is level with the anchor.
            var validationCell = new GridCell(176, 37, 176);
            var validationAnchor = session.Origin + PieceVisuals.CellPosition(validationCell);
            groundObject = new GameObject("Lab audio overlap ground") { layer = LayerMask.NameToLayer("Map") };
            groundObject.transform.position = validationAnchor + new Vector3(2.56f, -0.2f, 2.56f);
            groundObject.AddComponent<BoxCollider>().size = new Vector3(6.12f, 0.4f, 6.12f);
            // One shared offset moves the whole ragdoll, keeping its pose, so that the head ends
            // 1.75 above the cell center.
            var bodyOffset = validationAnchor + new Vector3(2.56f, 1.75f, 2.56f) - head;
            for (var i = 0; i < privateBodies.Length; i++)
            {
                privateBodies[i].position = bodyPositions[i] + bodyOffset;
                privateBodies[i].gameObject.transform.position = privateBodies[i].position;
                privateBodies[i].linearVelocity = Vector3.zero;
            }
            // Pushes the moved transforms into physics so reach and raycast queries see the new
            // pose straight away.
            Physics.SyncTransforms();

            // Same cell, rotation 0 for wood and 1 for metal, so the two walls occupy different
            // edges and can build at the same time.
            var woodSpec = new PieceSpec(validationCell, PieceKind.Wall, 0, BuildMaterial.Wood, -1, false);
            var woodCenter = SeedCenter(woodSpec);
            var metalSpec = new PieceSpec(validationCell, PieceKind.Wall, 1, BuildMaterial.Metal, -1, false);
            Check(privateBodies.Length != 0 && BuildAimQuery.CanEdit(woodSpec, nextId, session.Origin,
                session.Reach, player, woodCenter), "Controlled wall center is not in editable reach");
            Aim(woodCenter);

            // The request only queues; FixedTick runs the host step that creates the piece and
            // starts construction.
            Check(session.Request(session.CreatePlacementRequest(woodSpec)), "Wood placement request was not queued");
            session.FixedTick();
            Check(world.Pieces.TryGetValue(nextId, out var wood) && wood.IsConstructing, "Host did not start wood construction");
            var woodStart = FortniteConstructionAudio.StartPlayback(nextId);
            var woodSources = FortniteCuePlayer.PlaybackSources(woodStart);
            var woodLoop = FortniteConstructionAudio.LoopSource(nextId);
            Check(woodSources.Length == 1 && Live(woodSources[0]) &&
                woodSources[0].spatialBlend == 1f && woodSources[0].clip.name.StartsWith(
                    "Fort_Construction_Done_Wood_", StringComparison.Ordinal),
                "Wood construction start did not use its spatial source wave");
            // The loop is scheduled after the start cue, so it must still be at sample 0.
            Check(Voice(woodLoop) && woodLoop!.timeSamples == 0 && woodLoop.loop,
                "Wood loop must wait at the start of its source wave");

            Check(session.Request(session.CreatePlacementRequest(metalSpec)), "Metal placement request was not queued");
            session.FixedTick();
            Check(world.Pieces.TryGetValue(metalId, out var metal) && metal.IsConstructing,
                "Host did not start metal construction");
            var metalStart = FortniteConstructionAudio.StartPlayback(metalId);
            var metalSources = FortniteCuePlayer.PlaybackSources(metalStart);
            var metalLoop = FortniteConstructionAudio.LoopSource(metalId);
            Check(metalSources.Length == 1 && Live(metalSources[0]) &&
                metalSources[0].spatialBlend == 1f && metalSources[0].clip.name.StartsWith(
                    "Fort_Construction_Done_Metal_", StringComparison.Ordinal),
                "Metal construction start did not use its spatial source wave");
            Check(Voice(metalLoop) && metalLoop!.clip.name == "metal_level_const_level_01_A" &&
                woodLoop!.clip.name.StartsWith("wood_lev_01_construction_loop_", StringComparison.Ordinal),
                "Construction loops did not retain their respective material waves");
            // Ducking rule: with two groups active, the older wood group's gain drops to 0.8 while
            // the newer metal group stays at 1.
            Check(FortniteConstructionAudio.ActiveGroups == 2 &&
                Mathf.Abs(woodStart.Gain - 0.8f) < 0.0001f && Mathf.Abs(metalStart.Gain - 1f) < 0.0001f,
                "Second construction group did not duck only the older group");
            runner = Object.FindFirstObjectByType<FortniteCuePlayer.CueRunner>();
            Check(runner != null, "Original cue runner was not created");
            // Looks for a real strike point: triangle centroids of the metal collider in world
            // space, sorted by distance to the wall center. The first that is valid from the head
            // within pickaxe reach and hits this collider wins. default (the zero vector) means
            // none was found.
            var metalCollider = session.Visuals[metalId].GetComponent<MeshCollider>();
            var metalMesh = metalCollider.sharedMesh;
            var metalVertices = metalMesh.vertices;
            var metalIndices = metalMesh.triangles;
            var metalContact = Enumerable.Range(0, metalIndices.Length / 3).Select(i =>
                (metalVertices[metalIndices[i * 3]] + metalVertices[metalIndices[i * 3 + 1]] +
                 metalVertices[metalIndices[i * 3 + 2]]) / 3f)
                .Select(v => metalCollider.transform.TransformPoint(v))
                .OrderBy(point => (point - SeedCenter(metalSpec)).sqrMagnitude)
                .FirstOrDefault(point => HarvestTargets.ValidatePoint(player.Head, point, PickaxeTool.Reach, out var seed) &&
                    seed.collider == metalCollider);
            Check(metalContact != default, "No reachable source triangle on the metal wall");
            Aim(metalContact);
            // Press then release; the wait allows the equip to settle while both construction
            // loops keep advancing.
            Press(Key.P);
            Check(controller.PickaxeEquipped, "Bound pickaxe action did not equip");
            Press();
            yield return WaitFor(() => controller.PickaxeCombo.Phase == MeleePhase.Idle && Spatial(woodLoop) &&
                Spatial(metalLoop));
            Check(controller.PickaxeCombo.Phase == MeleePhase.Idle && Spatial(woodLoop) && Spatial(metalLoop),
                "Both source construction loops must advance while the pickaxe equips");
            Press(Key.J);
            Check(controller.PickaxeCombo.Swinging, "Bound swing did not start");
            Press();
            var swing = Array.Empty<AudioSource>();
            var swingTailEnd = 0d;
            // Polls until some swing voice is live, then predicts when its longest remaining wave
            // ends. For example, 22050 samples left of a 44100 Hz clip at pitch 1 ends 0.5 s after
            // now.
            yield return WaitFor(() =>
            {
                swing = runner.ActionSources("PickaxeSwing");
                var live = swing.Where(Live).ToArray();
                if (live.Length == 0) return false;
                swingTailEnd = AudioSettings.dspTime + live.Max(source =>
                    (source.clip.samples - source.timeSamples) / ((double)source.clip.frequency * source.pitch));
                return true;
            });
            Check(swing.Length != 0 && swing.All(Voice) && swing.Any(Live) &&
                swing.All(source => source.clip.name.StartsWith("Fire_Axe_Swing_", StringComparison.Ordinal)),
                $"Bound swing did not play its routed original wave: {Diagnostics(swing)}");
            // The weak spot moving to the metal wall shows that the strike registered; Sequence 1
            // means this was the first strike of the combo.
            if (session.LocalWeakSpot?.PieceId != metalId)
                yield return WaitFor(() => session.LocalWeakSpot?.PieceId == metalId);
            Check(session.LocalWeakSpot?.PieceId == metalId && metal.IsConstructing &&
                controller.PickaxeCombo.Sequence == 1,
                "The real pickaxe strike did not reach the constructing metal wall");
            var impacts = runner.ActionSources("PickaxeImpactMetal");
            // Each impact voice must be anchored within 0.3 m of the struck point, not attached to
            // the player.
            Check(impacts.Length != 0 && impacts.All(Voice) && impacts.Any(Live) &&
                impacts.All(source => Vector3.Distance(source.transform.position, metalContact) < 0.3f),
                "Metal contact did not start its routed, world-anchored cue");
            // If the swing has already finished, it must not have ended early. The remaining
            // predicted tail may exceed zero by at most one DSP buffer; for example, 1024 samples
            // at 48000 Hz is about 0.021 s. A fresh swing is then played so the overlap check
            // below still has a live swing.
            if (!swing.Any(Live))
            {
                var tail = swingTailEnd - AudioSettings.dspTime;
                AudioSettings.GetDSPBufferSize(out var samples, out var _);
                var bufferDuration = samples / (double)AudioSettings.outputSampleRate;
                Check(tail <= bufferDuration,
                    $"Bound swing ended {tail:F3}s before its expected DSP tail: " +
                    $"{Diagnostics(swing)}");
                runner.ClearAction("PickaxeSwing");
                Check(FortniteCuePlayer.PlayTracked("PickaxeSwing", null, 0.175f, out var restagedSwing),
                    "Could not restage the original swing for the overlap check");
                swing = FortniteCuePlayer.PlaybackSources(restagedSwing);
                swingRestaged = true;
            }

            // F opens editing on the wood wall and K paints tile 4, the center, clearing bit 4 of
            // the wall's edit mask.
            Aim(woodCenter);
            Press(Key.F);
            Check(controller.Editing && !controller.PickaxeEquipped, "Real edit entry did not take over the blueprint");
            Press(Key.K);
            Check(controller.EditHoverCell == 4 && controller.EditedMask == (wood.Spec.EditMask & ~(1 << 4)),
                "Real edit selection did not paint the center tile");
            // K stays held across both presses, so the second press must not add another cell
            // voice.
            Press(Key.K);
            var editCell = runner.ActionSources("EditCell");
            Check(editCell.Length == 1 && Live(editCell[0]) && editCell[0].spatialBlend == 0f &&
                editCell[0].clip.name == "fort_ui_new_sample_21a", "Held same tile must play one original UI cue");
            Press(Key.L);
            Check(!controller.Editing && controller.PickaxeEquipped, "Bound cancellation did not restore the pickaxe");

            var editEnter = runner.ActionSources("EditEnter");
            var editCancel = runner.ActionSources("EditCancel");
            Check(editEnter.Length == 1 && editCancel.Length == 1 && editEnter.Concat(editCancel)
                .All(source => Live(source) && source.spatialBlend == 0f),
                "Entry and cancel must keep their separate nonspatial voices");
            // Every group must be sounding together at this point: both construction starts and
            // loops, the UI edit voices, the swing and the impact.
            Check(Spatial(woodLoop) && Spatial(metalLoop) && swing.Any(Live) && impacts.Any(Live) &&
                woodStart.Active && metalStart.Active && Live(woodSources[0]) && Live(metalSources[0]),
                "Construction starts/loops, UI edit, swing and contact must overlap on native sources");
            // Two more open and cancel cycles make three of each. The check expects two voices per
            // action, so the first entry and cancel voices are the ones stopped, and the cell
            // voice must survive.
            for (var i = 0; i < 2; i++)
            {
                Press(Key.F);
                Check(controller.Editing, "Edit did not reopen");
                Press(Key.L);
                Check(!controller.Editing, "Reopened edit did not cancel");
            }
            Check(!editEnter[0].isPlaying && !editCancel[0].isPlaying &&
                runner.ActionSources("EditEnter").Length == 2 && runner.ActionSources("EditCancel").Length == 2 &&
                Live(editCell[0]),
                "Each edit action must evict its own oldest voice and retain the other actions");
            // Together with the existing swing this makes four, so the oldest swing's waves must
            // all stop while the newest three stay active.
            var swingConcurrency = new FortniteCuePlayer.CuePlayback[3];
            for (var i = 0; i < swingConcurrency.Length; i++)
                Check(FortniteCuePlayer.PlayTracked("PickaxeSwing", null, 0.175f, out swingConcurrency[i]),
                    "Swing concurrency stimulus did not play");
            Check(swing.All(source => source == null || !source.isPlaying) &&
                swingConcurrency.All(playback => playback.Active),
                "Fourth swing must evict every wave of the oldest swing and keep the newest three");
            Check(Live(editCell[0]) && impacts.Any(Live) && Spatial(woodLoop) && Spatial(metalLoop) &&
                Mathf.Abs(woodStart.Gain - 0.8f) < 0.0001f && Mathf.Abs(metalStart.Gain - 1f) < 0.0001f,
                "Edit or swing eviction stopped or ducked another group");

            Press();
            controller.StowTools();
            // Waits up to 6 s so the next edit voice starts shortly before the wood wall
            // completes.
            yield return WaitFor(() => wood.ConstructionProgress >= 0.9f, 6f);
            Check(wood.IsConstructing && metal.IsConstructing, "Could not stage an edit tail across wood completion");
            Aim(woodCenter);
            var priorEditVoices = runner.ActionSources("EditEnter");
            Press(Key.F);
            // The new entry voice is the one not present before the press.
            var editTail = runner.ActionSources("EditEnter").SingleOrDefault(source => !priorEditVoices.Contains(source));
            Check(controller.Editing && Live(editTail), "Edit tail did not start before completion");
            Press();
            yield return WaitFor(() => !wood.IsConstructing);
            Check(!wood.IsConstructing && FortniteConstructionAudio.LoopSource(nextId) == null &&
                (woodLoop == null || !woodLoop.isPlaying) && !woodStart.Active,
                "Wood completion must release its construction group");
            Check(Spatial(metalLoop) && Live(editTail) && FortniteConstructionAudio.ActiveGroups == 1,
                "Wood completion must preserve the other material loop and live edit tail");
            // Removes the metal wall straight from the world, and Reconcile passes the removal on
            // to the audio side.
            Check(world.TryRemove(localActor, metalId, out var removeError),
                "Could not remove the unfinished metal fixture wall: " + removeError);
            session.Reconcile();
            Check(FortniteConstructionAudio.ActiveGroups == 0 && FortniteConstructionAudio.LoopSource(metalId) == null &&
                (metalLoop == null || !metalLoop.isPlaying) && !metalStart.Active && Live(editTail),
                "Metal removal must release its construction group while the edit tail plays");
            // The listener must still be muted and unpaused, as the lab requires from start to
            // finish.
            Check(AudioListener.volume == 0f && !AudioListener.pause, "Private output mute changed during playback");
            // Cleared so that the zero-voice check after the scene switch starts from a known
            // state.
            runner.ClearAction("EditEnter");

            FortniteCuePlayer.CuePlayback? replacedTail = null;
            FortniteCuePlayer.CuePlayback? delayedTail = null;
            FortniteCuePlayer.CuePlayback? activeTail = null;
            var labScene = SceneManager.GetActiveScene();
            var transitionScene = default(Scene);
            // Ids past both fixture walls, used for construction groups that have no world piece.
            var oldWoodId = metalId + 1;
            var oldMetalId = metalId + 2;
            try
            {
                var transitionPoint = camera.position + camera.forward * 0.5f;
                Check(FortniteConstructionAudio.Begin(oldWoodId, BuildMaterial.Wood, transitionPoint, 1f),
                    "Old scene construction group could not start");
                var oldLoop = FortniteConstructionAudio.LoopSource(oldWoodId);
                yield return WaitFor(() => Spatial(oldLoop), 1f);
                Check(Spatial(oldLoop), "Old scene construction loop did not advance");
                // One edit cue starts at once and one is delayed by 5 s, so the switch meets both
                // an advancing wave and a scheduled one.
                Check(FortniteCuePlayer.PlayTracked("EditEnter", null, 0.175f, out replacedTail),
                    "Immediate edit tail did not schedule");
                Check(FortniteCuePlayer.PlayTracked("EditEnter", null, 0.175f, out delayedTail, 5f),
                    "Delayed edit tail did not schedule");
                var oldSources = FortniteCuePlayer.PlaybackSources(replacedTail);
                var delayedSources = FortniteCuePlayer.PlaybackSources(delayedTail);
                yield return WaitFor(() => oldSources.Any(Advancing), 1f);
                Check(oldSources.Any(Advancing) && delayedTail.Active && delayedSources.Length != 0 &&
                    delayedSources.All(source => source.timeSamples == 0),
                    "Scene transition must begin with both advancing and still-delayed cue waves");
                // Five repair starts are admitted and a sixth must be refused, so the cap is full
                // when the scene switches.
                for (var i = 0; i < 5; i++)
                    Check(FortniteCuePlayer.PlayRepairStart(player.Head), "Old scene repair capacity could not be filled");
                Check(!FortniteCuePlayer.PlayRepairStart(player.Head), "Old scene did not reach the repair admission cap");
                Check(FortniteConstructionAudio.PlayStart(oldWoodId, BuildMaterial.Wood, transitionPoint, 0.5f) &&
                    FortniteConstructionAudio.Begin(oldMetalId, BuildMaterial.Metal, transitionPoint, 0f),
                    "Old scene construction start and delayed loop could not schedule");
                var activeStart = FortniteConstructionAudio.StartPlayback(oldWoodId);
                var scheduledLoop = FortniteConstructionAudio.LoopSource(oldMetalId);
                Check(Spatial(oldLoop) && activeStart != null && activeStart.Active &&
                    Voice(scheduledLoop) && scheduledLoop!.timeSamples == 0 &&
                    FortniteConstructionAudio.ActiveGroups == 2,
                    "Scene transition must begin with both advancing and scheduled construction loops");

                // Activating an empty scene must stop every old-scene group, loop, scheduled wave
                // and edit voice, and must reset repair admission.
                transitionScene = SceneManager.CreateScene("Lab source cue transition");
                Check(SceneManager.SetActiveScene(transitionScene), "Could not activate the empty cue transition scene");
                Check(FortniteConstructionAudio.ActiveGroups == 0 && !activeStart!.Active &&
                          (oldLoop == null || !oldLoop.isPlaying) && (scheduledLoop == null || !scheduledLoop.isPlaying),
                    "An old-scene construction group or scheduled loop survived scene activation");
                // oldWoodId is reused on purpose; the new scene must create a new loop source, not
                // pick up the old one.
                Check(FortniteConstructionAudio.PlayStart(oldWoodId, BuildMaterial.Wood, transitionPoint, 0.5f) &&
                          FortniteConstructionAudio.ActiveGroups == 1 &&
                          FortniteConstructionAudio.StartPlayback(oldWoodId) is { Active: true } &&
                          Voice(FortniteConstructionAudio.LoopSource(oldWoodId)) &&
                          FortniteConstructionAudio.LoopSource(oldWoodId) != oldLoop,
                    "The new scene must start a fresh construction group even when the piece ID is reused");
                Check(!replacedTail.Active && !delayedTail.Active &&
                          oldSources.Concat(delayedSources).All(source => source == null || !source.isPlaying) &&
                          runner.ActionSources("EditEnter").Length == 0,
                    "An old-scene edit voice or delayed wave survived activation of the next scene");
                Check(FortniteCuePlayer.RepairStartSources().Length == 0 &&
                          FortniteCuePlayer.PlayRepairStart(player.Head) &&
                          FortniteCuePlayer.RepairStartSources().Length == 1,
                    "Old-scene voices blocked or contaminated the next scene's repair admission");
                Check(FortniteCuePlayer.PlayTracked("EditEnter", null, 0.175f, out activeTail) &&
                          activeTail.Active && FortniteCuePlayer.PlaybackSources(activeTail).All(Voice),
                    "The destination scene could not play a fresh routed edit cue");
            }
            finally
            {
                // Always reactivates the lab scene and unloads the transition scene, then ends the
                // extra groups and stops the handles, even after a failed check.
                if (transitionScene.IsValid())
                {
                    SceneManager.SetActiveScene(labScene);
                    SceneManager.UnloadSceneAsync(transitionScene);
                }
                FortniteConstructionAudio.End(oldWoodId);
                FortniteConstructionAudio.End(oldMetalId);
                replacedTail?.Stop();
                delayedTail?.Stop();
                activeTail?.Stop();
                FortniteCuePlayer.StopRepairStarts();
            }

            // Reached only when every check has passed; the count includes the checks inside
            // SourceReuse.
            _result = $"PASS native audio overlap: {checks} checks. Real placement, edit and pickaxe inputs overlapped two construction " +
                "groups, UI edit voices, swing and metal impact on PEAK's SFX mixer. Edit and swing eviction stayed independent, and " +
                "completion/removal released only the affected construction group. Active and scheduled cues and construction loops " +
                "stopped on scene activation, and the destination scene could immediately play edit, repair, and construction cues. " +
                "Both wood-door cues verified the logarithmic low-pass cutoff at 6, 8, 12, 16, 20 and 24 m. Filtered blueprint and " +
                "dry pickaxe sources reused independently with fresh schedules, routing and cleanup.";
            if (swingRestaged)
                _result += " The bound swing was verified live before authority contact, and the overlap used a fresh cue " +
                    "after its close wave elapsed.";
        }
        finally
        {
            // Restores everything saved at the start, in this order, whether the run passed or
            // threw.
            controller.StowTools();
            session.ResetWeakSpots();
            controller.EditConfirmation = edits;
            ToolCameraRig.ThirdPersonEnabled = toolEnabled;
            camera.SetPositionAndRotation(cameraPose.position, cameraPose.rotation);
            if (cameraMovement != null) cameraMovement.enabled = movementEnabled;
            for (var i = 0; i < privateBodies.Length; i++)
            {
                // Skips bodies destroyed during the run, since they cannot be restored.
                if (privateBodies[i] == null) continue;
                privateBodies[i].position = bodyPositions[i];
                privateBodies[i].gameObject.transform.position = bodyPositions[i];
                privateBodies[i].linearVelocity = bodyVelocities[i];
            }
            if (groundObject != null) Object.DestroyImmediate(groundObject);
            Physics.SyncTransforms();
            // The map is disabled while the saved overrides are loaded, then enabled again.
            bindings.Disable();
            bindings.LoadBindingOverridesFromJson(bindingOverrides, true);
            bindings.Enable();
            InputSystem.QueueStateEvent(keyboard, keyboardState, -1);
            InputSystem.Update();
            try
            {
                // Keeps the world's current time so the restore does not rewind the clock. A
                // failed restore throws, and Observe then replaces an earlier PASS with FAIL.
                snapshot.Now = world.Now;
                if (!world.ApplySnapshot(snapshot, out var restoreError))
                    throw new InvalidOperationException("Could not restore the private world: " + restoreError);
                session.Reconcile();
            }
            finally
            {
                // Runs even if the restore throws: it ends both fixture groups, stops destruction
                // audio, clears every listed action voice and restores the mix volume.
                FortniteConstructionAudio.End(nextId);
                FortniteConstructionAudio.End(metalId);
                FortniteDestructionAudio.StopAll();
                runner ??= Object.FindFirstObjectByType<FortniteCuePlayer.CueRunner>();
                if (runner != null) foreach (var action in Actions) runner.ClearAction(action);
                FortniteAudio.MixVolume = mixVolume;
            }
        }
    }

    /// <summary>
    /// Waits in real time. When the timeout passes, the empty callback lets the coroutine continue,
    /// and the Check that follows reports the failure. The default is 2 seconds.
    /// </summary>
    internal static WaitUntil WaitFor(Func<bool> predicate, float seconds = 2f) =>
        new(predicate, TimeSpan.FromSeconds(seconds), () => { }, WaitTimeoutMode.Realtime);
}
